using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    /// <summary>
    /// Player stat packets. A report (message 148) carries one slot's values: magic, message,
    /// slot at 5, stat count at 6, revision at 7, then StatCount floats from 8. A snapshot
    /// (message 149) carries the host's table: magic, message, zero at 5, row count (0-4) at 6,
    /// revision at 7, table revision at 8, then rows of a slot byte, three zero bytes and
    /// StatCount floats. Every value is finite.
    /// </summary>
    internal static class PlayerStatsWire
    {
        internal const byte ReportMessage = 148;
        internal const byte SnapshotMessage = 149;
        internal const int StatCount = 21;
        internal const int HeaderSize = 8;
        internal const int ReportSize = HeaderSize + StatCount * 4;
        internal const int SnapshotHeaderSize = 12;
        internal const int RowSize = 4 + StatCount * 4;
        internal const int MaxRows = 4;
        private const uint PacketMagic = 1296520261u;

        /// <summary>
        /// The PlayerStats.StatType value carried at wire index i: the first StatCount stat types
        /// in order.
        /// </summary>
        internal static int StatIndexAt(int i)
        {
            return i;
        }

        internal static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// A non-finite value becomes 1, the neutral multiplier: such values only come from a
        /// multiplier divided by a zero modifier.
        /// </summary>
        internal static float Sanitize(float value)
        {
            return IsFinite(value) ? value : 1f;
        }

        internal static byte[] Build(uint magic, int slot, float[] values, byte revision)
        {
            if (slot < 0 || slot > 3 || values == null || values.Length < StatCount) return null;
            byte[] packet = new byte[ReportSize];
            BitConverter.GetBytes(magic).CopyTo(packet, 0);
            packet[4] = ReportMessage;
            packet[5] = (byte)slot;
            packet[6] = StatCount;
            packet[7] = revision;
            for (int i = 0; i < StatCount; i++)
                BitConverter.GetBytes(Sanitize(values[i])).CopyTo(packet, HeaderSize + i * 4);
            return packet;
        }

        internal static bool Validate(byte[] data, byte revision)
        {
            return data != null && ValidateRange(data, 0, data.Length, ReportMessage, revision);
        }

        internal static bool ValidateSnapshot(byte[] data, byte revision)
        {
            return data != null && ValidateRange(data, 0, data.Length, SnapshotMessage, revision);
        }

        /// <summary>Checks a report or a snapshot, as opcode names, lying at offset in data.</summary>
        internal static bool ValidateRange(byte[] data, int offset, int length, int opcode, byte revision)
        {
            if (data == null || offset < 0 || length < HeaderSize || data.Length - offset < length ||
                BitConverter.ToUInt32(data, offset) != PacketMagic || data[offset + 4] != opcode ||
                data[offset + 7] != revision) return false;
            if (opcode == ReportMessage)
            {
                if (length != ReportSize || data[offset + 5] > 3 || data[offset + 6] != StatCount) return false;
                return FiniteValues(data, offset + HeaderSize);
            }
            if (opcode != SnapshotMessage || length < SnapshotHeaderSize || data[offset + 5] != 0) return false;
            int count = data[offset + 6];
            if (count > MaxRows || length != SnapshotHeaderSize + count * RowSize) return false;
            int seen = 0;
            for (int row = 0; row < count; row++)
            {
                int o = offset + SnapshotHeaderSize + row * RowSize;
                int slot = data[o];
                if (slot > 3 || (seen & (1 << slot)) != 0 || data[o + 1] != 0 || data[o + 2] != 0 ||
                    data[o + 3] != 0 || !FiniteValues(data, o + 4)) return false;
                seen |= 1 << slot;
            }
            return true;
        }

        private static bool FiniteValues(byte[] data, int start)
        {
            for (int i = 0; i < StatCount; i++)
                if (!IsFinite(BitConverter.ToSingle(data, start + i * 4))) return false;
            return true;
        }

        internal static bool Read(byte[] packet, byte revision, out int slot, out float[] values)
        {
            slot = 0;
            values = null;
            if (!Validate(packet, revision)) return false;
            slot = packet[5];
            values = ReadValues(packet, HeaderSize);
            return true;
        }

        /// <summary>
        /// Writes the first count rows; null when count is out of 0-4, a slot is out of 0-3 or
        /// repeated, or a row is missing values.
        /// </summary>
        internal static byte[] BuildSnapshot(uint magic, uint tableRevision, byte revision,
            int[] slots, float[][] values, int count)
        {
            if (count < 0 || count > MaxRows || (count > 0 && (slots == null || values == null ||
                slots.Length < count || values.Length < count))) return null;
            byte[] packet = new byte[SnapshotHeaderSize + count * RowSize];
            BitConverter.GetBytes(magic).CopyTo(packet, 0);
            packet[4] = SnapshotMessage;
            packet[6] = (byte)count;
            packet[7] = revision;
            BitConverter.GetBytes(tableRevision).CopyTo(packet, 8);
            int seen = 0;
            for (int row = 0; row < count; row++)
            {
                int slot = slots[row];
                float[] rowValues = values[row];
                if (slot < 0 || slot > 3 || (seen & (1 << slot)) != 0 ||
                    rowValues == null || rowValues.Length < StatCount) return null;
                seen |= 1 << slot;
                int o = SnapshotHeaderSize + row * RowSize;
                packet[o] = (byte)slot;
                for (int i = 0; i < StatCount; i++)
                    BitConverter.GetBytes(Sanitize(rowValues[i])).CopyTo(packet, o + 4 + i * 4);
            }
            return packet;
        }

        /// <summary>Clears rows and fills it with the snapshot's slots and values.</summary>
        internal static bool ReadSnapshot(byte[] data, byte revision, out uint tableRevision,
            Dictionary<int, float[]> rows)
        {
            tableRevision = 0;
            if (rows == null || !ValidateSnapshot(data, revision)) return false;
            rows.Clear();
            tableRevision = BitConverter.ToUInt32(data, 8);
            int count = data[6];
            for (int row = 0; row < count; row++)
            {
                int o = SnapshotHeaderSize + row * RowSize;
                rows[data[o]] = ReadValues(data, o + 4);
            }
            return true;
        }

        private static float[] ReadValues(byte[] data, int start)
        {
            float[] values = new float[StatCount];
            for (int i = 0; i < StatCount; i++) values[i] = BitConverter.ToSingle(data, start + i * 4);
            return values;
        }
    }
}
