/*
 * Builds and checks health packets carrying id, current and maximum health, and a sequence for up
 * to 82 enemies. The 8-byte header holds a fixed 32-bit value, the message id, a mode (delta,
 * snapshot or spawn), the record count and the revision. Each 14-byte record follows at the
 * offsets given by the constants. Build copies from parallel lists, Validate checks a whole
 * packet, and ReadRecord reads one record by position.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    public static class EnemyHealthWire
    {
        public const byte Message = 194;
        public const byte ModeDelta = 0, ModeSnapshot = 1, ModeSpawn = 2;
        /// <summary>
        /// 82 records give 8 + 14 × 82 = 1156 bytes.
        /// </summary>
        public const int HeaderSize = 8, RecordSize = 14, MaxRecords = 82;
        public const int IdOffset = 0, CurrentOffset = 2, MaxOffset = 6, SeqOffset = 10;

        public static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// Any mode other than 1 or 2 is named "delta", including invalid values above 2.
        /// </summary>
        public static string ModeName(byte mode) { return mode == ModeSpawn ? "spawn" : mode == ModeSnapshot ? "snapshot" : "delta"; }

        public static byte[] Build(byte mode, byte revision, IList<ushort> ids,
            IList<float> current, IList<float> max, IList<uint> seq, int start, int count) {
            if (ids == null || current == null || max == null || seq == null) return null;
            if (mode > ModeSpawn || count <= 0 || count > MaxRecords) return null;
            // All four lists must hold at least start + count items and are read by the same
            // index, so entry i of each list belongs to one enemy.
            if (start < 0 || start + count > ids.Count || start + count > current.Count ||
                start + count > max.Count || start + count > seq.Count) return null;
            var data = new byte[HeaderSize + RecordSize * count];
            ProjectileWire.WriteUInt32(data, 0, 1296520261u);
            data[4] = Message; data[5] = mode; data[6] = (byte)count; data[7] = revision;
            for (int i = 0; i < count; i++) {
                int offset = HeaderSize + i * RecordSize; int source = start + i;
                ProjectileWire.WriteUInt16(data, offset, ids[source]);
                // The floats are not checked here; a NaN or infinite value is written and later
                // rejected by Validate and ReadRecord.
                ProjectileWire.WriteSingle(data, offset + CurrentOffset, current[source]);
                ProjectileWire.WriteSingle(data, offset + MaxOffset, max[source]);
                ProjectileWire.WriteUInt32(data, offset + SeqOffset, seq[source]);
            }
            return data;
        }

        public static bool ReadRecord(byte[] data, int index, out ushort id,
            out float current, out float max, out uint seq) {
            id = 0; current = 0; max = 0; seq = 0;
            if (data == null || index < 0) return false;
            // Only the buffer length bounds the index; the header, count and fixed value are
            // checked by Validate, not here.
            int offset = HeaderSize + index * RecordSize;
            if (offset + RecordSize > data.Length) return false;
            id = BitConverter.ToUInt16(data, offset);
            current = BitConverter.ToSingle(data, offset + CurrentOffset);
            max = BitConverter.ToSingle(data, offset + MaxOffset);
            seq = BitConverter.ToUInt32(data, offset + SeqOffset);
            // The out fields are still filled in when this returns false for a non-finite value.
            return Finite(current) && Finite(max);
        }

        public static bool Validate(byte[] data, byte revision) {
            if (data == null || data.Length < HeaderSize) return false;
            if (BitConverter.ToUInt32(data, 0) != 1296520261u) return false;
            if (data[4] != Message || data[7] != revision) return false;
            int mode = data[5]; if (mode > ModeSpawn) return false;
            int count = data[6]; if (count <= 0 || count > MaxRecords) return false;
            if (data.Length != HeaderSize + RecordSize * count) return false;
            for (int i = 0; i < count; i++) {
                int offset = HeaderSize + i * RecordSize;
                if (!Finite(BitConverter.ToSingle(data, offset + CurrentOffset))) return false;
                // Ids and sequences are not checked; only the two health floats must be finite.
                if (!Finite(BitConverter.ToSingle(data, offset + MaxOffset))) return false;
            }
            return true;
        }
    }
}
