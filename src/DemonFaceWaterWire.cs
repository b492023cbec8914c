/*
 * Packs a demon face water teleport event, or a request for one, into a fixed 40-byte
 * enemy-channel packet and reads it back. Valid must pass before Read, which checks nothing
 * itself.
 */
namespace EtgMultiplayer {
using System;

/// <summary>Wire codec for demon face water events.</summary>
internal static class DemonFaceWaterWire {
    internal const byte EnvironmentKind = 15;
    internal const int Size = 40;
    internal static byte[] Build(DemonFaceWaterEvent value, byte revision) {
        var p = new byte[Size];
        Array.Copy(BitConverter.GetBytes(1296520261u), 0, p, 0, 4);
        // Byte 6 and bytes 26-39 are left zero, which ValidSlice requires.
        p[4] = (byte)ServerMessage.Enemy; p[5] = value.Slot; p[7] = revision;
        Array.Copy(BitConverter.GetBytes(value.Id), 0, p, 8, 4);
        Array.Copy(BitConverter.GetBytes(value.Sequence), 0, p, 12, 4);
        Array.Copy(BitConverter.GetBytes(value.X), 0, p, 16, 4);
        Array.Copy(BitConverter.GetBytes(value.Y), 0, p, 20, 4);
        // The subtype byte tells a request from a teleport, and byte 25 carries the water kind.
        p[24] = value.Request ? (byte)EnemyMessage.RequestTeleport : (byte)EnemyMessage.Teleport;
        p[25] = EnvironmentKind;
        return p;
    }
    internal static bool Valid(byte[] packet, byte revision) { return ValidSlice(new PacketSlice(packet), revision); }
    internal static bool ValidSlice(PacketSlice packet, byte revision) {
        // A request must carry a slot from 1 up to DaggerSourceKind.DragunRift, and any other
        // packet must be a Teleport with slot None. Id, read as signed, must be positive, and
        // Sequence must be nonzero.
        if (packet.Length != Size || packet.ReadUInt32(0) != 1296520261u || packet[(int)PacketField.MessageType] != (byte)ServerMessage.Enemy ||
            packet[(int)PacketField.Reserved] != 0 || packet[(int)PacketField.Revision] != revision || packet[25] != EnvironmentKind ||
            ((packet[24] == (byte)EnemyMessage.RequestTeleport ? packet[5] < 1 || packet[5] > (int)DaggerSourceKind.DragunRift :
              packet[24] != (byte)EnemyMessage.Teleport || packet[5] != (byte)DaggerSourceKind.None) ||
             packet.ReadInt32(8) <= 0 || packet.ReadUInt32(12) == 0)) return false;
        float x = packet.ReadSingle(16), y = packet.ReadSingle(20);
        if (float.IsNaN(x) || float.IsInfinity(x) || float.IsNaN(y) || float.IsInfinity(y)) return false;
        // Every byte past the kind byte must be zero, so stray trailing data is refused.
        for (int index = 26; index < Size; index++) if (packet[index] != 0) return false;
        return true;
    }
    internal static DemonFaceWaterEvent Read(byte[] packet) {
        return new DemonFaceWaterEvent { Id = BitConverter.ToInt32(packet, 8), Sequence = BitConverter.ToUInt32(packet, 12),
            X = BitConverter.ToSingle(packet, 16), Y = BitConverter.ToSingle(packet, 20), Slot = packet[5], Request = packet[24] == (byte)EnemyMessage.RequestTeleport };
    }
}
}
