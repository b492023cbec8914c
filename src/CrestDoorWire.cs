/*
 * Encodes and validates fixed 40-byte crest-door packets in two forms: accepted events, written by
 * Build and read by TryRead, and slot-bound requests, written by BuildRequest and read by
 * TryReadRequest. Both use one layout: magic at 0, the byte 125 at 4, revision at 7, id, sequence,
 * X and Y as four-byte fields from 8 to 23, a status byte at 24, EnvironmentKind at 25, a slot
 * byte at 26 and zeros from 27 to 39. Readers refuse any byte that breaks this layout and then
 * check the decoded values. IsCompletePacket picks the reader from the status byte.
 */
using System;

namespace EtgMultiplayer
{
    /// <summary>
    /// Binary envelope for crest-door interactions: accepted events and slot-bound requests.
    /// </summary>
    public static class CrestDoorWire
    {
        public const byte EnvironmentKind = 11;
        /// <summary>
        /// Every packet, event or request, is exactly this many bytes, and readers refuse any other
        /// length.
        /// </summary>
        public const int Size = 40;
        public const byte RequestStatus = 7;
        public const int StatusOffset = 24;
        /// <summary>
        /// Byte 26 holds 1 in events and the sender's slot in requests; requests also carry the
        /// same slot at byte 5, which events leave at 0.
        /// </summary>
        public const int SlotOffset = 26;

        /// <summary>
        /// Writes an accepted event with status 5. Bytes 5, 6 and 27 to 39 stay zero from the array
        /// allocation, as TryRead requires. Values are not checked here, so an event with Id 0,
        /// Sequence 0 or a non-finite coordinate gives a packet that TryRead refuses.
        /// </summary>
        public static byte[] Build(uint magic, byte revision, CrestDoorEvent value)
        {
            byte[] packet = new byte[Size];
            Array.Copy(BitConverter.GetBytes(magic), packet, 4);
            packet[4] = 125;
            packet[7] = revision;
            Array.Copy(BitConverter.GetBytes(value.Id), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(value.Sequence), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(value.X), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(value.Y), 0, packet, 20, 4);
            packet[24] = 5;
            packet[25] = EnvironmentKind;
            packet[26] = 1;
            return packet;
        }

        public static bool TryRead(byte[] packet, uint magic, byte revision, out CrestDoorEvent value)
        {
            return TryReadSlice(new PacketSlice(packet), magic, revision, out value);
        }

        private static bool TryReadSlice(
            PacketSlice packet,
            uint magic,
            byte revision,
            out CrestDoorEvent value)
        {
            // The out value is zeroed first, so every false return leaves it at its default.
            value = default(CrestDoorEvent);
            if (packet.Length != Size ||
                packet.ReadUInt32(0) != magic ||
                packet[4] != 125 ||
                packet[5] != 0 ||
                packet[6] != 0 ||
                packet[7] != revision ||
                packet[StatusOffset] != 5 ||
                packet[25] != EnvironmentKind ||
                packet[SlotOffset] != 1)
            {
                return false;
            }
            // The trailing bytes 27 to 39 must all be zero, so a packet of the right length with
            // stray padding is refused.
            for (int i = 27; i < Size; i++)
            {
                if (packet[i] != 0) return false;
            }
            value.Id = packet.ReadInt32(8);
            value.Sequence = packet.ReadUInt32(12);
            value.X = packet.ReadSingle(16);
            value.Y = packet.ReadSingle(20);
            // Even when every byte matches, the packet is refused for a non-positive id, sequence
            // 0, or a NaN or infinite coordinate.
            return value.Id > 0 &&
                value.Sequence != 0 &&
                !float.IsNaN(value.X) && !float.IsInfinity(value.X) &&
                !float.IsNaN(value.Y) && !float.IsInfinity(value.Y);
        }

        /// <summary>
        /// Writes a request from one player slot. The slot is stored twice, at byte 5 and at
        /// SlotOffset, and TryReadRequest needs both to equal the expected sender. The slot is not
        /// range-checked here, while the reader only accepts 0 to 3.
        /// </summary>
        public static byte[] BuildRequest(
            uint magic,
            byte revision,
            byte slot,
            int id,
            uint txn,
            float x,
            float y)
        {
            byte[] packet = new byte[Size];
            Array.Copy(BitConverter.GetBytes(magic), packet, 4);
            packet[4] = 125;
            packet[5] = slot;
            packet[7] = revision;
            Array.Copy(BitConverter.GetBytes(id), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(txn), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(x), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(y), 0, packet, 20, 4);
            packet[StatusOffset] = RequestStatus;
            packet[25] = EnvironmentKind;
            packet[SlotOffset] = slot;
            return packet;
        }

        public static bool TryReadRequest(
            byte[] packet,
            uint magic,
            byte revision,
            byte senderSlot,
            out CrestDoorEvent value)
        {
            return TryReadRequestSlice(new PacketSlice(packet), magic, revision, senderSlot, out value);
        }

        private static bool TryReadRequestSlice(
            PacketSlice packet,
            uint magic,
            byte revision,
            byte senderSlot,
            out CrestDoorEvent value)
        {
            value = default(CrestDoorEvent);
            // senderSlot above 3 fails even when both slot bytes match it, so only slots 0 to 3
            // are ever accepted.
            if (packet.Length != Size ||
                packet.ReadUInt32(0) != magic ||
                packet[4] != 125 ||
                packet[5] != senderSlot ||
                packet[6] != 0 ||
                packet[7] != revision ||
                packet[StatusOffset] != RequestStatus ||
                packet[25] != EnvironmentKind ||
                packet[SlotOffset] != senderSlot ||
                senderSlot > 3)
            {
                return false;
            }
            for (int i = 27; i < Size; i++)
            {
                if (packet[i] != 0) return false;
            }
            value.Id = packet.ReadInt32(8);
            value.Sequence = packet.ReadUInt32(12);
            value.X = packet.ReadSingle(16);
            value.Y = packet.ReadSingle(20);
            return value.Id > 0 &&
                value.Sequence != 0 &&
                !float.IsNaN(value.X) && !float.IsInfinity(value.X) &&
                !float.IsNaN(value.Y) && !float.IsInfinity(value.Y);
        }

        /// <summary>
        /// True only for the same id at exactly equal coordinates with a newer sequence. The
        /// difference is taken modulo 2^32 and read as signed, so wraparound counts as newer:
        /// previous 4294967295 and next 1 give delta 2. Equal sequences give 0 and do not
        /// supersede. A gap of 2^31 or more reads as negative and counts as older.
        /// </summary>
        public static bool Supersedes(CrestDoorEvent previous, CrestDoorEvent next)
        {
            int delta = unchecked((int)(next.Sequence - previous.Sequence));
            return previous.Id == next.Id &&
                previous.X == next.X &&
                previous.Y == next.Y &&
                delta > 0;
        }

        public static bool IsCompletePacket(byte[] packet, uint magic, byte revision)
        {
            return IsCompletePacketSlice(new PacketSlice(packet), magic, revision);
        }

        internal static bool IsCompletePacketSlice(
            PacketSlice packet,
            uint magic,
            byte revision)
        {
            // A header check on size, magic, the marker byte and revision runs first, so the full
            // readers only see packets that pass it.
            if (packet.Length != Size ||
                packet.ReadUInt32(0) != magic ||
                packet[4] != 125 ||
                packet[7] != revision) return false;
            // A request is checked against the slot in its own byte 5. This tests that both slot
            // copies agree and lie in 0 to 3, not which peer sent it. Any other status goes to the
            // event reader, which only accepts status 5.
            if (packet[StatusOffset] == RequestStatus)
            {
                CrestDoorEvent request;
                return TryReadRequestSlice(packet, magic, revision, packet[5], out request);
            }
            CrestDoorEvent accepted;
            return TryReadSlice(packet, magic, revision, out accepted);
        }
    }
}
