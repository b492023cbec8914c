/*
 * Builds, checks and reads a fixed 48-byte dust event packet: a 16-byte header followed by eight
 * floats. Read decodes without checking, so it should only see packets that passed Valid or
 * ValidRange.
 */
using System;

namespace EtgMultiplayer
{
    internal static class PlayerDustWire
    {
        internal const byte Message = 220;
        internal const int Size = 48;
        /// <summary>
        /// Bit flags stored in byte 13; the validator rejects any bit above the low four.
        /// </summary>
        internal const byte FlipX = 1 << 0, FlipY = 1 << 1, IgnorePools = 1 << 2, WaterColor = 1 << 3;

        internal static byte[] Build(PlayerDustEvent value, byte revision)
        {
            var data = new byte[Size];
            // BitConverter uses the machine's byte order. The validator reads with BitConverter
            // too, so both ends must share that order.
            Array.Copy(BitConverter.GetBytes(1296520261u), 0, data, 0, 4);
            // The kind enum is narrowed to a byte; the validator accepts only 1 to 18 in byte 6.
            data[4] = Message; data[5] = value.Slot; data[6] = (byte)value.Kind; data[7] = revision;
            Array.Copy(BitConverter.GetBytes(value.Sequence), 0, data, 8, 4);
            // Bytes 14 and 15 stay zero from allocation, and the validator requires that.
            data[12] = value.Character; data[13] = value.Flags;
            // The array order fixes the offsets: X at 16, Y 20, Z 24, Height 28, then Red, Green,
            // Blue and Alpha at 32 to 44.
            var values = new float[] { value.X, value.Y, value.Z, value.Height, value.Red, value.Green, value.Blue, value.Alpha };
            for (var i = 0; i < values.Length; i++) Array.Copy(BitConverter.GetBytes(values[i]), 0, data, 16 + i * 4, 4);
            return data;
        }

        internal static bool Valid(byte[] packet, byte revision)
            => ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision);

        internal static bool ValidRange(byte[] packet, int packetOffset, int packetLength, byte revision)
        {
            // Rejects the packet if any of these fail: exact length 48, slot at most 3, kind 1 to
            // 18, matching revision, nonzero sequence, character at most 10, and zero padding.
            if (packet == null || packetLength != Size || BitConverter.ToUInt32(packet, packetOffset) != 1296520261u || packet[packetOffset + 4] != Message ||
                packet[packetOffset + 5] > 3 || packet[packetOffset + 6] < 1 || packet[packetOffset + 6] > 18 || packet[packetOffset + 7] != revision ||
                BitConverter.ToUInt32(packet, packetOffset + 8) == 0 || packet[packetOffset + 12] > 10 || (packet[packetOffset + 13] & 0xF0) != 0 ||
                packet[packetOffset + 14] != 0 || packet[packetOffset + 15] != 0) return false;
            // All eight floats must be finite.
            for (var offset = 16; offset < Size; offset += 4)
            {
                var value = BitConverter.ToSingle(packet, packetOffset + offset);
                if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads from index 0 with no range or value checks.
        /// </summary>
        internal static PlayerDustEvent Read(byte[] packet)
            => new PlayerDustEvent {
                Slot = packet[5], Kind = (PlayerDustKind)packet[6], Sequence = BitConverter.ToUInt32(packet, 8),
                Character = packet[12], Flags = packet[13], X = BitConverter.ToSingle(packet, 16),
                Y = BitConverter.ToSingle(packet, 20), Z = BitConverter.ToSingle(packet, 24),
                Height = BitConverter.ToSingle(packet, 28), Red = BitConverter.ToSingle(packet, 32),
                Green = BitConverter.ToSingle(packet, 36), Blue = BitConverter.ToSingle(packet, 40), Alpha = BitConverter.ToSingle(packet, 44)
            };
    }
}
