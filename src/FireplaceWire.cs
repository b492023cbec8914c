/*
 * Packs and checks one fixed 40-byte fireplace record that travels in both directions. Build
 * writes fields at set offsets. TryRead accepts only that exact shape, with slot and flag rules
 * that depend on direction. Supersedes decides whether a decoded state replaces the one already
 * held.
 */
using System;

namespace EtgMultiplayer
{
    // Validated outside Unity so malformed wire state never reaches the dungeon.
    public static class FireplaceWire
    {
        public const byte EnvironmentKind = 9;
        public const byte Extinguished = 1;
        public const byte Flipped = 2;
        public const int Size = 40;

        public static byte[] Build(uint magic, byte revision, bool request,
            FireplaceEvent value)
        {
            byte[] packet = new byte[Size];
            Array.Copy(BitConverter.GetBytes(magic), packet, 4);
            // Bytes 6 and 27 to 39 stay zero from allocation, and TryRead rejects any other value
            // there.
            packet[4] = 125;
            packet[5] = value.Slot;
            packet[7] = revision;
            Array.Copy(BitConverter.GetBytes(value.Id), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(value.Sequence), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(value.X), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(value.Y), 0, packet, 20, 4);
            // The marker at byte 24 differs between requests and replies, so a reader expecting
            // one kind never accepts the other.
            packet[24] = request ? (byte)6 : (byte)5;
            packet[25] = EnvironmentKind;
            packet[26] = value.Flags;
            return packet;
        }

        public static bool TryRead(byte[] packet, uint magic, byte revision,
            bool request, out FireplaceEvent value)
        {
            value = new FireplaceEvent();
            // A request must name slot 1 to 3 with no flags. A reply must have slot 0 and flags of
            // at most Extinguished|Flipped, so 3 passes and 4 fails.
            if (packet == null || packet.Length != Size
                || BitConverter.ToUInt32(packet, 0) != magic
                || packet[4] != 125
                || packet[7] != revision || packet[6] != 0
                || packet[24] != (request ? 6 : 5)
                || packet[25] != EnvironmentKind
                || (request
                    ? (packet[5] < 1
                        || packet[5] > 3
                        || packet[26] != 0)
                    : (packet[5] != 0
                        || packet[26] > (Extinguished | Flipped))))
                return false;
            for (int i = 27; i < Size; i++) if (packet[i] != 0) return false;
            // Fields are filled before the final range check, so only a true result means value is
            // usable.
            value.Id = BitConverter.ToInt32(packet, 8);
            value.Sequence = BitConverter.ToUInt32(packet, 12);
            value.X = BitConverter.ToSingle(packet, 16);
            value.Y = BitConverter.ToSingle(packet, 20);
            value.Flags = packet[26];
            value.Slot = packet[5];
            return value.Id > 0 && value.Sequence != 0 && !float.IsNaN(value.X)
                && !float.IsInfinity(value.X) && !float.IsNaN(value.Y)
                && !float.IsInfinity(value.Y);
        }

        // Sequence is scoped to the stable server-issued ID. Flags are monotonic.
        public static bool Supersedes(FireplaceEvent previous, FireplaceEvent next)
        {
            // The unsigned difference cast to int allows wrap-around: previous 4294967295 and next
            // 1 differ by 2, which counts as newer. Flags may only gain bits: 1 to 3 passes, 1 to
            // 2 fails.
            return previous.Id == next.Id && previous.X == next.X
                && previous.Y == next.Y
                && (int)unchecked(next.Sequence - previous.Sequence) > 0
                && (next.Flags & previous.Flags) == previous.Flags;
        }
    }
}
