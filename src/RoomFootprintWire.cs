/*
 * Writes and reads a 17-byte block at offset 74 of a packet: one presence byte followed by four
 * 32-bit coordinates, MinX, MinY, MaxX and MaxY. Write clears the block and fills it only for a
 * valid footprint. TryReadAt accepts either an all-zero block as absent, or a flagged block whose
 * coordinates pass the same Valid check.
 */
namespace EtgMultiplayer
{
    // Unpadded life footprint appended to owner-authored creation state. Flags
    // distinguish absence from an explicit empty rectangle.
    public static class RoomFootprintWire
    {
        public const int Offset = 74, Size = 17;
        private const int MaxPixel = 1048576, MaxSpan = 1024;
        /// <summary>
        /// Each coordinate must lie within plus or minus 1048576, max must not be below min, and
        /// each span must be under 1024. Spans are computed as long so the subtraction cannot
        /// overflow. For example, MinX 0 passes with MaxX 1023 and fails with 1024.
        /// </summary>
        public static bool Valid(RoomFootprint value) { return value.Present && value.MinX >= -MaxPixel && value.MinY >= -MaxPixel && value.MaxX <= MaxPixel && value.MaxY <= MaxPixel && value.MaxX >= value.MinX && value.MaxY >= value.MinY && (long)value.MaxX - value.MinX < MaxSpan && (long)value.MaxY - value.MinY < MaxSpan; }
        public static void Write(byte[] packet, RoomFootprint value)
        {
            System.Array.Clear(packet, Offset, Size); if (!Valid(value)) return; packet[Offset] = 1;
            ProjectileWire.WriteUInt32(packet, 75, (uint)value.MinX); ProjectileWire.WriteUInt32(packet, 79, (uint)value.MinY); ProjectileWire.WriteUInt32(packet, 83, (uint)value.MaxX); ProjectileWire.WriteUInt32(packet, 87, (uint)value.MaxY);
        }
        public static bool TryRead(byte[] packet, out RoomFootprint value) { return TryReadAt(packet, 0, packet == null ? 0 : packet.Length, out value); }
        internal static bool TryReadAt(byte[] packet, int offset, int length, out RoomFootprint value)
        {
            // 91 is Offset plus Size. Any presence byte other than 0 or 1 fails.
            value = new RoomFootprint(); if (length < 91) return false; int at = offset + Offset; if (packet[at] > 1) return false;
            // A zero presence byte followed by any nonzero byte is rejected, so a fully cleared
            // block is the only form of absence. It returns true with a default, not-present
            // value.
            if (packet[at] == 0) { for (int i = at + 1; i < at + Size; i++) if (packet[i] != 0) return false; return true; }
            RoomFootprint v = new RoomFootprint { Present = true, MinX = System.BitConverter.ToInt32(packet, at + 1), MinY = System.BitConverter.ToInt32(packet, at + 5), MaxX = System.BitConverter.ToInt32(packet, at + 9), MaxY = System.BitConverter.ToInt32(packet, at + 13) };
            if (!Valid(v)) return false; value = v; return true;
        }
        public static bool ValidPacket(byte[] packet) { RoomFootprint value; return TryRead(packet, out value); }
    }
}
