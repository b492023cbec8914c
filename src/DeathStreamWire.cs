/*
 * Builds and checks enemy-death packets that end in a four-byte stream sequence, along with the
 * 12-byte acknowledgements that answer them. PayloadHash fingerprints a whole packet.
 */
using System;

namespace EtgMultiplayer {
// Stream-level sequencing and acknowledgements for enemy death packets.
public static class DeathStreamWire {
    public const byte MsgEnemyDeath = 26, MsgDeathAck = 164;
    public const int DeathHeaderSize = 8, DeathRecordSize = 14, StreamSeqSize = 4, AckSize = 12;

    public static void WriteStreamSeq(byte[] packet, uint seq) {
        if (packet == null || packet.Length < 4) return;
        // The sequence occupies the last four bytes, written low byte first whatever the host byte
        // order.
        int offset = packet.Length - 4;
        packet[offset] = (byte)seq; packet[offset + 1] = (byte)(seq >> 8);
        packet[offset + 2] = (byte)(seq >> 16); packet[offset + 3] = (byte)(seq >> 24);
    }

    public static uint ReadStreamSeq(byte[] packet) {
        // Packets shorter than 12 bytes read as 0, the same value as a real sequence 0.
        if (packet == null || packet.Length < AckSize) return 0;
        return BitConverter.ToUInt32(packet, packet.Length - 4);
    }

    public static uint PayloadHash(byte[] packet) {
        if (packet == null || packet.Length == 0) return 1;
        uint hash = 2166136261u;
        // This is 32-bit FNV-1a. A zero result is mapped to 1, as are null and empty input, so 0
        // never comes back.
        for (int i = 0; i < packet.Length; i++) hash = (hash ^ packet[i]) * 16777619u;
        return hash == 0 ? 1u : hash;
    }

    public static bool IsDeathPacket(byte[] data) {
        if (data == null || data.Length < AckSize) return false;
        if (BitConverter.ToUInt32(data, 0) != 1296520261u) return false;
        if (data[0x04] != MsgEnemyDeath) return false;
        int count = data[0x06];
        // Exact size check: three records need 8 + 42 + 4 = 54 bytes. The revision byte is not
        // examined here.
        return data.Length == DeathHeaderSize + DeathRecordSize * count + StreamSeqSize;
    }

    public static byte[] BuildAck(byte slot, uint terminal) {
        byte[] data = new byte[AckSize];
        Array.Copy(BitConverter.GetBytes(1296520261u), 0, data, 0, 4);
        // Byte 7 is always 0xFF, and IsAck compares that byte with the revision.
        data[4] = MsgDeathAck; data[5] = slot; data[6] = 0; data[7] = 0xFF;
        Array.Copy(BitConverter.GetBytes(terminal), 0, data, 8, 4);
        return data;
    }

    public static bool IsAck(byte[] data, byte revision) {
        return data != null && data.Length == AckSize && BitConverter.ToUInt32(data, 0) == 1296520261u
            && data[4] == MsgDeathAck && data[7] == revision;
    }

    public static bool ReadAck(byte[] data, byte revision, out byte slot, out uint terminal) {
        slot = 0; terminal = 0;
        if (!IsAck(data, revision)) return false;
        // slot and terminal stay 0 when the packet is not an ack.
        slot = data[5]; terminal = BitConverter.ToUInt32(data, 8);
        return true;
    }

    // Test helper: a structurally valid death packet carrying `recordCount` opaque records.
    public static byte[] DeathPacketForTest(uint seq, int recordCount) {
        // The count is clamped to 0..255 to fit the count byte; record bytes stay zero.
        if (recordCount < 0) recordCount = 0; if (recordCount > 255) recordCount = 255;
        byte[] data = new byte[DeathHeaderSize + DeathRecordSize * recordCount + StreamSeqSize];
        Array.Copy(BitConverter.GetBytes(1296520261u), 0, data, 0, 4);
        data[4] = MsgEnemyDeath; data[6] = (byte)recordCount; data[7] = 0xFF;
        WriteStreamSeq(data, seq);
        return data;
    }
}
}
