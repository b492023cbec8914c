/*
 * Builds and checks fixed 20-byte packets under message id 237. Each packet carries either a
 * player's attempt (slot, room key, generation, sequence) or a shared snapshot (sequence, room
 * count, multiplier). Bytes 0 to 3 hold a fixed magic value, byte 4 the message id, byte 5 the
 * slot, byte 6 the kind and byte 7 the revision. Bytes 8 to 19 hold three 4-byte fields whose
 * meaning depends on the kind. Receivers are expected to call Valid before ReadAttempt or
 * ReadSnapshot, because the two readers check nothing themselves.
 */
using System;

namespace EtgMultiplayer
{
    internal static class AdrenalineWire
    {
        public const byte Message = 237;
        public const byte AttemptKind = 0;
        public const byte SnapshotKind = 1;
        public const int Size = 20;

        public static byte[] BuildAttempt(byte revision, byte slot, AdrenalineAttempt attempt)
        {
            byte[] packet = new byte[Size];
            Array.Copy(BitConverter.GetBytes(1296520261u), packet, 4); packet[4] = Message; packet[5] = slot; packet[6] = AttemptKind; packet[7] = revision;
            Array.Copy(BitConverter.GetBytes(attempt.RoomKey), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(attempt.Generation), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(attempt.Sequence), 0, packet, 16, 4);
            return packet;
        }
        public static byte[] BuildSnapshot(byte revision, AdrenalineSnapshot snapshot)
        {
            byte[] packet = new byte[Size];
            // Byte 5 is left zero in snapshots, and ValidSlice rejects a snapshot whose slot byte
            // is anything else.
            Array.Copy(BitConverter.GetBytes(1296520261u), packet, 4); packet[4] = Message; packet[6] = SnapshotKind; packet[7] = revision;
            Array.Copy(BitConverter.GetBytes(snapshot.Sequence), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(snapshot.RoomCount), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(snapshot.Multiplier), 0, packet, 16, 4);
            return packet;
        }
        public static bool Valid(byte[] packet, byte revision)
        { return ValidSlice(new PacketSlice(packet), revision); }
        internal static bool ValidSlice(PacketSlice packet, byte revision)
        {
            if (packet.Length != Size || packet.ReadUInt32(0) != 1296520261u
                || packet[4] != Message || packet[7] != revision) return false;
            if (packet[6] == AttemptKind)
                return packet[5] >= 1 && packet[5] <= 3 && packet.ReadUInt32(12) != 0U && packet.ReadUInt32(16) != 0U;
            if (packet[6] != SnapshotKind || packet[5] != 0 || packet.ReadUInt32(8) == 0U) return false;
            int roomCount = packet.ReadInt32(12); float multiplier = packet.ReadSingle(16);
            // A room count of zero must pair with a multiplier of exactly 1, so a snapshot of 0
            // rooms at 1.5 is rejected while 3 rooms at 1.5 passes.
            return roomCount >= 0 && !float.IsNaN(multiplier) && !float.IsInfinity(multiplier) && multiplier >= 1f && (roomCount != 0 || multiplier == 1f);
        }
        public static AdrenalineAttempt ReadAttempt(byte[] packet)
        { return new AdrenalineAttempt { RoomKey = BitConverter.ToInt32(packet, 8), Generation = BitConverter.ToUInt32(packet, 12), Sequence = BitConverter.ToUInt32(packet, 16) }; }
        public static AdrenalineSnapshot ReadSnapshot(byte[] packet)
        { return new AdrenalineSnapshot { Sequence = BitConverter.ToUInt32(packet, 8), RoomCount = BitConverter.ToInt32(packet, 12), Multiplier = BitConverter.ToSingle(packet, 16) }; }
    }
}
