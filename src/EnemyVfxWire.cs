/*
 * Packs up to 32 enemy VFX records into one message and checks them on receipt. Build writes a
 * 12-byte header (magic value, message byte, record count, a zero byte, revision, nonzero
 * sequence) followed by fixed 36-byte records. ValidRange re-reads each record through
 * TryReadRange and applies the same ValidRecord rules that Build uses, while Count, ReadSequence
 * and TryRead pull fields out of a packet. HashName turns VFX names into the 32-bit name field,
 * and the chain helpers pack a depth of 0 to 7 into bits 4 to 6 of a record's flags.
 */
using System;

namespace EtgMultiplayer
{
    // Pure batched wire format for enemy cosmetic VFX play/stop/kill-all records.
    public static class EnemyVfxWire
    {
        public const byte Message = 209;
        public const int HeaderSize = 12;
        public const int RecordSize = 36;
        public const int MaxRecords = 32;
        /// <summary>
        /// Byte layout per record: id at 0-1, kind at 2, flags at 3, nameHash at 4, hostMillis at
        /// 8, then the position, normal and velocity X/Y floats at 12 through 32.
        /// </summary>
        public struct Record
        {
            public ushort id;
            public byte kind, flags;
            public uint nameHash, hostMillis;
            public float positionX, positionY, normalX, normalY,
                velocityX, velocityY;
        }
        public const byte Play = 1;
        public const byte Stop = 2;
        public const byte KillAll = 3;
        public const byte HasPosition = 1 << 0;
        public const byte HasNormal = 1 << 1;
        public const byte HasVelocity = 1 << 2;
        public const byte HasRootOffset = 1 << 3;
        public const byte FlagMask = HasPosition | HasNormal | HasVelocity | HasRootOffset;
        // Bits 4-6 carry a bounded nested chain depth.
        public const byte ChainMask = unchecked((byte)(0x07 << 4));
        public const int ChainShift = 4;
        public const int ChainMax = 7;
        /// <summary>
        /// Largest magnitude a present vector component may have: 100000.5 fails and -100000
        /// passes.
        /// </summary>
        public const float VectorBound = 100000f;

        public static uint HashName(string name)
        {
            // Null or empty gives 0, which ValidRecord requires for KillAll and forbids for Play
            // and Stop.
            if (string.IsNullOrEmpty(name)) return 0;
            unchecked
            {
                uint hash = 2166136261u;
                for (int i = 0; i < name.Length; i++)
                {
                    // XORs each UTF-16 char into the hash and then multiplies, with unchecked
                    // overflow wrapping modulo 2^32.
                    hash ^= name[i];
                    hash *= 16777619u;
                }
                // A real name that hashes to 0 is moved to 1, so 0 stays reserved for no name.
                return hash == 0 ? 1 : hash;
            }
        }
        public static int ChainDepth(byte flags)
        {
            // Example: flags 0x35 gives (0x35 & 0x70) >> 4 = 3.
            return (flags & ChainMask) >> ChainShift;
        }
        public static byte WithChainDepth(byte flags, int depth)
        {
            if (depth < 0 || depth > ChainMax)
                throw new ArgumentOutOfRangeException("depth");
            // Keeps the low semantic bits and replaces the chain bits: flags 0x05 with depth 3
            // gives 0x05 | 0x30 = 0x35. Depths outside 0 to 7 throw rather than spill into bit 7.
            return (byte)((flags & ~ChainMask) |
                (depth << ChainShift));
        }
        public static byte[] Build(
            Record[] records,
            int start,
            int count,
            uint sequence,
            byte revision)
        {
            // start + count is checked against the array length so every record in the slice
            // exists; a count above 32 is refused, matching the limit that ValidRange enforces.
            if (records == null || count <= 0 || count > MaxRecords ||
                start < 0 || start + count > records.Length || sequence == 0)
                return null;
            var data = new byte[HeaderSize + RecordSize * count];
            ProjectileWire.WriteUInt32(data, 0, 1296520261u);
            data[4] = Message;
            data[5] = (byte)count;
            data[6] = 0;
            data[7] = revision;
            ProjectileWire.WriteUInt32(data, 8, sequence);
            for (int index = 0; index < count; index++)
            {
                var item = records[start + index];
                // Records are validated while they are written; a single bad record makes the
                // whole call return null, and the partly filled buffer is discarded.
                if (!ValidRecord(item)) return null;
                int offset = HeaderSize + index * RecordSize;
                ProjectileWire.WriteUInt16(data, offset, item.id);
                data[offset + 2] = item.kind;
                data[offset + 3] = item.flags;
                ProjectileWire.WriteUInt32(
                    data, offset + 4, item.nameHash);
                ProjectileWire.WriteUInt32(
                    data, offset + 8, item.hostMillis);
                ProjectileWire.WriteSingle(
                    data, offset + 12, item.positionX);
                ProjectileWire.WriteSingle(
                    data, offset + 16, item.positionY);
                ProjectileWire.WriteSingle(
                    data, offset + 20, item.normalX);
                ProjectileWire.WriteSingle(
                    data, offset + 24, item.normalY);
                ProjectileWire.WriteSingle(
                    data, offset + 28, item.velocityX);
                ProjectileWire.WriteSingle(
                    data, offset + 32, item.velocityY);
            }
            return data;
        }
        public static bool Valid(byte[] data, byte revision)
        {
            return ValidRange(data, 0, data == null ? 0 : data.Length, revision);
        }
        internal static bool ValidRange(
            byte[] data,
            int packetOffset,
            int packetLength,
            byte revision)
        {
            // A packet needs at least one record, so the minimum length is 48 bytes.
            if (data == null || packetLength < HeaderSize + RecordSize ||
                BitConverter.ToUInt32(data, packetOffset) != 1296520261u ||
                data[packetOffset + 4] != Message ||
                data[packetOffset + 6] != 0 ||
                data[packetOffset + 7] != revision ||
                BitConverter.ToUInt32(data, packetOffset + 8) == 0) return false;
            int count = data[packetOffset + 5];
            // The size must be exact: a count of 3 needs 12 + 36 * 3 = 120 bytes, no more and no
            // less.
            if (count < 1 || count > MaxRecords ||
                packetLength != HeaderSize + RecordSize * count) return false;
            for (int i = 0; i < count; i++)
            {
                Record record;
                if (!TryReadRange(data, packetOffset, packetLength, i, out record) ||
                    !ValidRecord(record)) return false;
            }
            return true;
        }
        /// <summary>
        /// Count and ReadSequence read fixed offsets without checks and assume the packet has
        /// already passed Valid.
        /// </summary>
        public static int Count(byte[] data)
        {
            return data[5];
        }
        public static uint ReadSequence(byte[] data)
        {
            return BitConverter.ToUInt32(data, 8);
        }
        public static bool TryRead(byte[] data, int index, out Record record)
        {
            return TryReadRange(
                data,
                0,
                data == null ? 0 : data.Length,
                index,
                out record);
        }

        static bool TryReadRange(
            byte[] data,
            int packetOffset,
            int packetLength,
            int index,
            out Record record)
        {
            record = new Record();
            if (data == null || index < 0) return false;
            // Record i starts at 12 + 36 * i relative to the packet; for example, index 2 starts
            // at 84 and must end by byte 120.
            int offset = HeaderSize + index * RecordSize;
            if (offset + RecordSize > packetLength) return false;
            record.id = BitConverter.ToUInt16(data, packetOffset + offset);
            record.kind = data[packetOffset + offset + 2];
            record.flags = data[packetOffset + offset + 3];
            record.nameHash = BitConverter.ToUInt32(data, packetOffset + offset + 4);
            record.hostMillis = BitConverter.ToUInt32(data, packetOffset + offset + 8);
            record.positionX = BitConverter.ToSingle(data, packetOffset + offset + 12);
            record.positionY = BitConverter.ToSingle(data, packetOffset + offset + 16);
            record.normalX = BitConverter.ToSingle(data, packetOffset + offset + 20);
            record.normalY = BitConverter.ToSingle(data, packetOffset + offset + 24);
            record.velocityX = BitConverter.ToSingle(data, packetOffset + offset + 28);
            record.velocityY = BitConverter.ToSingle(data, packetOffset + offset + 32);
            return true;
        }
        public static bool ValidRecord(Record record)
        {
            // Only the four semantic flags and the chain bits may be set, so bit 7 fails every
            // record.
            if ((record.flags & ~(FlagMask | ChainMask)) != 0) return false;
            int semanticFlags = record.flags & FlagMask;
            // Kind 1 (Play) needs a name and may place itself by position or by root offset but
            // not both; kind 2 (Stop) needs a name and no semantic flags; kind 3 (KillAll) needs
            // neither; any other kind fails.
            if (record.kind == 1)
            {
                if (record.nameHash == 0) return false;
                if ((record.flags & HasPosition) != 0 &&
                    (record.flags & HasRootOffset) != 0)
                    return false;
            }
            else if (record.kind == 2)
            {
                if (semanticFlags != 0 || record.nameHash == 0) return false;
            }
            else if (record.kind == 3)
            {
                if (semanticFlags != 0 || record.nameHash != 0)
                    return false;
            }
            else
            {
                return false;
            }
            // Either position flag covers the same X/Y pair. An absent pair must be exactly +0 on
            // both axes, and a present pair must be finite and within VectorBound.
            byte positionMask = HasPosition | HasRootOffset;
            return Pair((record.flags & positionMask) != 0,
                record.positionX, record.positionY) &&
                Pair((record.flags & HasNormal) != 0,
                record.normalX, record.normalY) &&
                Pair((record.flags & HasVelocity) != 0,
                record.velocityX, record.velocityY);
        }
        static bool Pair(bool present, float x, float y)
        {
            if (!present) return Zero(x) && Zero(y);
            return Finite(x) && Finite(y);
        }
        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) &&
                Math.Abs(value) <= VectorBound;
        }
        static bool Zero(float value)
        {
            // Equality alone would also accept -0; 1 / -0 is negative infinity, so only +0 passes.
            return value == 0 &&
                float.IsPositiveInfinity(1.0f / value);
        }
    }
}
