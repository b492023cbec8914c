/*
 * Encodes and checks a fixed 52-byte room-lighting message. Its layout is a 32-bit constant, the
 * message byte, a flags byte, a zero byte, a revision byte, a nonzero sequence, two room
 * coordinates and eight floats. Encode packs the fields and returns the buffer only if ValidRange
 * accepts it, so any out-of-range input yields null.
 */
using System;

namespace EtgMultiplayer
{
    public static class RoomLightingWire
    {
        public const byte Message = 184;
        public const int Size = 4 + 1 + 1 + 1 + 1 + 4 + 4 + 4 + 8 * 4;
        public const byte Active = 1, Dark = 2, PlayerLight = 4;
        public const float LeaseSeconds = 2f;

        public static bool Valid(byte[] data, byte revision)
        {
            return data != null && ValidRange(data, 0, data.Length, revision);
        }

        internal static bool ValidRange(byte[] data, int offset, int length, byte revision)
        {
            // The length must equal Size exactly; longer or shorter ranges are refused.
            if (length != Size || BitConverter.ToUInt32(data, offset) != 0x4D475445u) return false;
            // Flags may use only the three defined bits, and Dark is only valid together with
            // Active.
            if (data[offset + 4] != Message || data[offset + 6] != 0 || data[offset + 7] != revision ||
                (data[offset + 5] & ~7) != 0 || ((data[offset + 5] & Dark) != 0 && (data[offset + 5] & Active) == 0) ||
                BitConverter.ToUInt32(data, offset + 8) == 0) return false;
            // i takes the values 12 and 16, checking roomX and roomY against the range 0 to 10000.
            for (int i = 12; i <= 16; i += 4)
            {
                int room = BitConverter.ToInt32(data, offset + i);
                if (room < 0 || room > 10000) return false;
            }
            for (int i = 0; i < 8; i++)
            {
                float value = BitConverter.ToSingle(data, offset + 20 + i * 4);
                // Per-slot ceilings: index 1 up to 128, index 2 up to 64, indices 4 to 7 up to 16,
                // and indices 0 and 3 up to 8. NaN, infinities and negative values all fail.
                float ceiling = i == 1 ? 128f : i == 2 ? 64f : i >= 4 ? 16f : 8f;
                if (float.IsNaN(value) || float.IsInfinity(value) || value < 0 || value > ceiling) return false;
            }
            return true;
        }

        public static byte[] Encode(byte revision, uint sequence, int roomX, int roomY, byte flags, float[] values)
        {
            if (values == null || values.Length != 8) return null;
            byte[] data = new byte[Size];
            Array.Copy(BitConverter.GetBytes(0x4D475445u), data, 4);
            data[4] = Message; data[5] = flags; data[7] = revision;
            Array.Copy(BitConverter.GetBytes(sequence), 0, data, 8, 4);
            Array.Copy(BitConverter.GetBytes(roomX), 0, data, 12, 4);
            Array.Copy(BitConverter.GetBytes(roomY), 0, data, 16, 4);
            // Copies the raw float bytes into positions 20 to 51, in the same machine byte order
            // that BitConverter.ToSingle reads back.
            Buffer.BlockCopy(values, 0, data, 20, values.Length * 4);
            return Valid(data, revision) ? data : null;
        }
    }
}
