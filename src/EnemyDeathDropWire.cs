/*
 * Encodes, validates and decodes batches of host death-drop records, with kinds named helmet,
 * debris and spawn-bones. Each record is 32 bytes after an 8-byte header and carries launch force,
 * spawn offset, height, spin and host timing. The Quantize methods turn world floats into
 * fixed-point values that fit 16-bit fields, and the matching ...Of methods divide them back.
 * BuildBatch writes already-quantised Records, ValidRange checks the header, exact length, kind
 * range and a nonzero name hash per record, and TryRead decodes one record by index. Unlike the
 * child-pose message, the count sits at byte 5, the revision at 6 and the zero byte at 7.
 */
using System;

namespace EtgMultiplayer
{
    // Message 211: death-drop records from the host; the reserved header byte
    // stays zero.
    public static class EnemyDeathDropWire
    {
        private const uint Magic = 1296520261u; // "ETGM"

        public const byte Message = (byte)211;
        public const int HeaderSize = 8;
        public const int RecordSize = 32;
        public const int MaxRecords = 36;
        public const int PerDeathMax = 8;
        public const int ChunkMax = 8;
        public const int PendingMax = 128;
        public const float ForceUnits = 100f;   // +-320 m/s
        public const float SpawnUnits = 16f;    // +-2000 world px
        public const float HeightUnits = 1000f; // 0 through 60 m
        public const float SpinUnits = 100f;    // +-320 rad/s
        /// <summary>
        /// BuildBatch and ValidRange reject any kind with a bit above the two low bits, so values 0
        /// through 3 pass. KindMask equals 3, the same mask those methods use as a literal.
        /// </summary>
        public const byte KindHelmet = 0, KindDebris = 1, KindSpawnBones = 2,
            KindMask = 3;

        /// <summary>
        /// Mirrors the wire record field by field; signed fields hold quantised fixed-point values
        /// and are stored as raw 16-bit patterns. Byte offsets: id 0, kind 2, index 3, forceX 4,
        /// forceY 6, spawnX 8, spawnY 10, height 12, spin 14, forceZ 16, additionalHeightBoost 18,
        /// hostFrame 20, hostUtcMs 24, nameHash 28.
        /// </summary>
        public struct Record
        {
            public ushort id;
            public byte kind, index;
            public short forceX, forceY, spawnX, spawnY;
            public ushort height;
            public short spin, forceZ, additionalHeightBoost;
            public uint hostFrame, hostUtcMs, nameHash;
        }

        // Stable 32-bit FNV-1a. `0` means "identity omitted by the exporter" and
        // is rejected by the wire validator.
        public static uint NameHash(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }
            uint hash = 2166136261u;
            for (int i = 0; i < name.Length; i++)
            {
                hash ^= name[i];
                hash *= 16777619u;
            }
            // A non-empty name that hashes to exactly 0 is mapped to 1, so only null or empty
            // names produce the 0 that ValidRange rejects.
            return hash == 0 ? 1u : hash;
        }

        /// <summary>
        /// Converts to hundredths, rounds half to even and clamps to ±32000 (±320): 1.5 gives 150
        /// and 500 gives 32000. NaN gives 0, and the infinities hit the clamps.
        /// </summary>
        public static short QuantizeForce(float value)
        {
            if (float.IsNaN(value))
            {
                return 0;
            }
            double q = Math.Round(value * ForceUnits);
            if (q < -32000d)
            {
                q = -32000d;
            }
            if (q > 32000d)
            {
                q = 32000d;
            }
            return (short)q;
        }

        /// <summary>
        /// Converts to sixteenths of a world unit, clamped to ±32000 (±2000) in one branch: 10.25
        /// gives 164, and NaN gives 0.
        /// </summary>
        public static short QuantizeSpawn(float value)
        {
            if (float.IsNaN(value))
            {
                return 0;
            }
            double q = Math.Round(value * SpawnUnits);
            if (q < -32000d || q > 32000d)
            {
                q = q < 0 ? -32000d : 32000d;
            }
            return (short)q;
        }

        /// <summary>
        /// Converts to thousandths for a height between 0 and 60. NaN and negatives give 0,
        /// anything above 60 (including positive infinity) gives 60000, and 1.25 gives 1250. The
        /// inner clamps keep the rounded result within 0..60000.
        /// </summary>
        public static ushort QuantizeHeight(float value)
        {
            if (float.IsNaN(value) || value < 0f)
            {
                return 0;
            }
            if (value > 60f)
            {
                return 60000;
            }
            double q = Math.Round(value * HeightUnits);
            if (q < 0d)
            {
                q = 0d;
            }
            if (q > 60000d)
            {
                q = 60000d;
            }
            return (ushort)q;
        }

        // Additional height is stored signed; do not use the debris height
        // quantizer.
        public static short QuantizeAdditionalHeightBoost(float value)
        {
            if (float.IsNaN(value))
            {
                return 0;
            }
            // Converts to thousandths clamped to ±32000, so the boost range is ±32: -0.5 gives
            // -500. QuantizeHeight would turn that into 0 and can return up to 60000, which does
            // not fit this short field.
            double q = Math.Round(value * HeightUnits);
            if (q < -32000d || q > 32000d)
            {
                q = q < 0d ? -32000d : 32000d;
            }
            return (short)q;
        }

        /// <summary>
        /// Uses the same scheme as QuantizeForce: hundredths clamped to ±32000, with NaN giving 0.
        /// </summary>
        public static short QuantizeSpin(float value)
        {
            if (float.IsNaN(value))
            {
                return 0;
            }
            double q = Math.Round(value * SpinUnits);
            if (q < -32000d)
            {
                q = -32000d;
            }
            if (q > 32000d)
            {
                q = 32000d;
            }
            return (short)q;
        }

        /// <summary>
        /// The inverses divide by the same unit constants; for example, ForceOf(150) is 1.5 and
        /// HeightOf(1250) is 1.25.
        /// </summary>
        public static float ForceOf(short quantised) { return quantised / ForceUnits; }
        public static float SpawnOf(short quantised) { return quantised / SpawnUnits; }
        public static float HeightOf(ushort quantised) { return quantised / HeightUnits; }
        public static float AdditionalHeightBoostOf(short quantised)
        {
            return quantised / HeightUnits;
        }
        public static float SpinOf(short quantised) { return quantised / SpinUnits; }

        /// <summary>
        /// Arrays implement IList&lt;Record&gt;, so this forwards to BuildBatch unchanged.
        /// </summary>
        public static byte[] Build(byte revision, Record[] records, int start, int count)
        {
            return BuildBatch(revision, records, start, count);
        }

        /// <summary>Encode up to <see cref="MaxRecords"/> host records.</summary>
        internal static byte[] BuildBatch(byte revision, System.Collections.Generic.IList<Record> records,
            int start, int count)
        {
            if (records == null)
            {
                return null;
            }
            if (count <= 0 || count > MaxRecords)
            {
                return null;
            }
            // Written as start > Count - count rather than start + count > Count, so a very large
            // start cannot overflow into a sum that passes.
            if (start < 0 || start > records.Count - count)
            {
                return null;
            }
            // The size is 8 + 32 * count, from 40 bytes for one record to 1160 for the 36-record
            // maximum.
            byte[] data = new byte[HeaderSize + RecordSize * count];
            ProjectileWire.WriteUInt32(data, 0, Magic);
            data[4] = Message;
            // The header order here is count, revision, then a zero byte, and ValidRange reads the
            // same offsets.
            data[5] = (byte)count;
            data[6] = revision;
            data[7] = 0;
            for (int i = 0; i < count; i++)
            {
                Record r = records[start + i];
                // Any record with a kind above 3 aborts the whole batch with null. nameHash is
                // written as given, so a record with a zero hash still encodes, but the packet
                // then fails ValidRange.
                if ((r.kind & ~3) != 0)
                {
                    return null;
                }
                int off = HeaderSize + i * RecordSize;
                ProjectileWire.WriteUInt16(data, off, r.id);
                data[off + 2] = r.kind;
                data[off + 3] = r.index;
                // Casting to ushort stores the two's-complement bits, and TryRead's ToInt16
                // restores the sign.
                ProjectileWire.WriteUInt16(data, off + 4, (ushort)r.forceX);
                ProjectileWire.WriteUInt16(data, off + 6, (ushort)r.forceY);
                ProjectileWire.WriteUInt16(data, off + 8, (ushort)r.spawnX);
                ProjectileWire.WriteUInt16(data, off + 10, (ushort)r.spawnY);
                ProjectileWire.WriteUInt16(data, off + 12, r.height);
                ProjectileWire.WriteUInt16(data, off + 14, (ushort)r.spin);
                ProjectileWire.WriteUInt16(data, off + 16, (ushort)r.forceZ);
                ProjectileWire.WriteUInt16(data, off + 18, (ushort)r.additionalHeightBoost);
                ProjectileWire.WriteUInt32(data, off + 20, r.hostFrame);
                ProjectileWire.WriteUInt32(data, off + 24, r.hostUtcMs);
                ProjectileWire.WriteUInt32(data, off + 28, r.nameHash);
            }
            return data;
        }

        /// <summary>
        /// Decodes record number index into a struct; on any false return, record is the default
        /// value with every field zero. The buffer must hold at least one full record, and index
        /// must be below the count byte at offset 5. Magic, revision, kind and hash are not checked
        /// here; ValidRange checks those.
        /// </summary>
        public static bool TryRead(byte[] data, int index, out Record record)
        {
            record = new Record();
            if (data == null || index < 0)
            {
                return false;
            }
            if (data.Length < HeaderSize + RecordSize)
            {
                return false;
            }
            if (index >= data.Length || index >= data[5])
            {
                return false;
            }
            // For example, with count 3 in a 104-byte buffer, index 2 starts at 72 and ends at
            // 104, so it passes the length check.
            int off = HeaderSize + index * RecordSize;
            if (off + RecordSize > data.Length)
            {
                return false;
            }
            record.id = BitConverter.ToUInt16(data, off);
            record.kind = data[off + 2];
            record.index = data[off + 3];
            record.forceX = BitConverter.ToInt16(data, off + 4);
            record.forceY = BitConverter.ToInt16(data, off + 6);
            record.spawnX = BitConverter.ToInt16(data, off + 8);
            record.spawnY = BitConverter.ToInt16(data, off + 10);
            record.height = BitConverter.ToUInt16(data, off + 12);
            record.spin = BitConverter.ToInt16(data, off + 14);
            record.forceZ = BitConverter.ToInt16(data, off + 16);
            record.additionalHeightBoost = BitConverter.ToInt16(data, off + 18);
            record.hostFrame = BitConverter.ToUInt32(data, off + 20);
            record.hostUtcMs = BitConverter.ToUInt32(data, off + 24);
            record.nameHash = BitConverter.ToUInt32(data, off + 28);
            return true;
        }

        /// <summary>Validate the whole packet.</summary>
        public static bool Valid(byte[] data, byte revision)
        {
            // A null buffer is passed with length 0, so it fails the header-size check.
            return ValidRange(data, 0, data == null ? 0 : data.Length, revision);
        }

        /// <summary>
        /// Checks one packet of packetLength bytes at packetOffset within data. The length must
        /// equal 8 + 32 * count exactly, so a count of 2 needs 72 bytes. Per record, only the kind
        /// range and a nonzero nameHash are enforced; forces, heights and timestamps accept any bit
        /// pattern.
        /// </summary>
        internal static bool ValidRange(byte[] data, int packetOffset, int packetLength, byte revision)
        {
            if (data == null || packetLength < HeaderSize)
            {
                return false;
            }
            if (BitConverter.ToUInt32(data, packetOffset) != Magic)
            {
                return false;
            }
            if (data[packetOffset + 4] != Message)
            {
                return false;
            }
            if (data[packetOffset + 7] != 0)
            {
                return false;
            }
            int count = data[packetOffset + 5];
            if (count <= 0 || count > MaxRecords)
            {
                return false;
            }
            if (data[packetOffset + 6] != revision)
            {
                return false;
            }
            if (packetLength != HeaderSize + RecordSize * count)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                int off = HeaderSize + i * RecordSize;
                if ((data[packetOffset + off + 2] & ~3) != 0)
                {
                    return false;
                }
                if (BitConverter.ToUInt32(data, packetOffset + off + 28) == 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
