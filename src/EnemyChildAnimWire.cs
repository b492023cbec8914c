/*
 * Encodes and decodes message 196, a fixed-size packet of up to 36 records carrying a child's
 * clip, frame, flags and quantized pose for enemies whose spawn GUID maps to a child path in
 * TryGetChildPath. A sender quantizes floats with the Quantize helpers, fills Record objects and
 * calls Build. A receiver checks the whole packet with Validate or ValidateRange, then calls
 * ReadRecord for each index and the Dequantize helpers. The offset constants fix both the header
 * and record layout, and Build, ReadRecord and ValidateRange must all agree on them. HashText
 * supplies a 32-bit string hash.
 */
using System.Collections.Generic;
using System;

namespace EtgMultiplayer
{
    /// <summary>
    /// Message 196: client-only child animation and pose records for registered enemy families
    /// (snake VFX child, boss top half).
    /// </summary>
    public static class EnemyChildAnimWire
    {
        /// <summary>
        /// Message id written at header byte 4; ValidateRange requires it there.
        /// </summary>
        public const byte Message = 196;
        /// <summary>
        /// Header layout: bytes 0-3 hold the ProjectileWire magic, 4 the message id, 5 the record
        /// count, 6 the revision and 7 a reserved zero.
        /// </summary>
        public const int HeaderSize = 8;
        /// <summary>
        /// Each record spans 32 bytes; the per-record offsets below end with the four-byte host
        /// time at bytes 28-31.
        /// </summary>
        public const int RecordSize = 32;
        /// <summary>
        /// Caps the count byte; the largest packet is 8 + 32 * 36 = 1160 bytes.
        /// </summary>
        public const int MaxRecords = 36;

        public const byte FlagClipValid = 1;
        public const byte FlagVisible = 2;
        public const byte FlagTransformValid = 4;

        /// <summary>
        /// Mask of the three defined flag bits (value 7). Build strips any other bits, and
        /// ReadRecord and ValidateRange reject them.
        /// </summary>
        public const byte KnownFlags = FlagClipValid | FlagVisible | FlagTransformValid;

        public const int CountOffset = 5;
        public const int RevisionOffset = 6;
        public const int ReservedOffset = 7;

        /// <summary>
        /// Offsets within a record, added to HeaderSize + index * RecordSize; byte 13 must be zero.
        /// </summary>
        public const int IdOffset = 0;
        public const int PathHashOffset = 2;
        public const int ClipHashOffset = 6;
        public const int ClipIndexOffset = 10;
        public const int FrameOffset = 11;
        public const int FlagsOffset = 12;
        public const int RecordReservedOffset = 13;
        public const int PosXOffset = 14;
        public const int PosYOffset = 16;
        public const int PosZOffset = 18;
        public const int RotZOffset = 20;
        public const int ScaleOffset = 22;
        public const int SeqOffset = 24;
        public const int HostUtcMsOffset = 28;

        /// <summary>
        /// Fixed-point factors: position in sixteenths of a unit, rotation in hundredths of a
        /// degree, scale in thousandths.
        /// </summary>
        public const float PositionUnits = 16f;
        public const float RotationUnits = 100f;
        public const float ScaleUnits = 1000f;

        public const string SnakeGuyGuid = "e861e59012954ab2b9b6977da85cb83c";
        public const string SnakeGuyChildPath = "vfx";

        public const string GuideBossGuid = "8d441ad4e9924d91b6070d5b3438d066";

        public const string GuideBossChildPath = "top half";

        /// <summary>
        /// FNV-1a style hash that folds in each UTF-16 code unit whole rather than byte by byte.
        /// Null gives 0, while an empty string gives the offset basis 2166136261.
        /// </summary>
        public static uint HashText(string text)
        {
            if (text == null)
            {
                return 0u;
            }

            const uint offset = 2166136261u;
            const uint prime = 16777619u;
            uint hash = offset;
            for (int index = 0; index < text.Length; index++)
            {
                hash ^= text[index];
                hash *= prime;
            }

            return hash;
        }

        /// <summary>
        /// Maps a spawn GUID, compared ordinally and ignoring case, to the child object path for
        /// its family. Null, empty or unknown GUIDs leave path null and return false.
        /// </summary>
        public static bool TryGetChildPath(string guid, out string path)
        {
            path = null;
            if (string.IsNullOrEmpty(guid))
            {
                return false;
            }

            if (string.Equals(guid, SnakeGuyGuid, StringComparison.OrdinalIgnoreCase))
            {
                path = SnakeGuyChildPath;
                return true;
            }

            if (string.Equals(guid, GuideBossGuid, StringComparison.OrdinalIgnoreCase))
            {
                path = GuideBossChildPath;
                return true;
            }

            return false;
        }

        /// <summary>Whether a spawn GUID belongs to a registered message-196 child family.</summary>
        public static bool IsRegisteredGuid(string guid)
        {
            string ignored;
            return TryGetChildPath(guid, out ignored);
        }

        /// <summary>
        /// Folds degrees into roughly -180..180. C# % keeps the sign of the dividend, so 270
        /// becomes -90 and -190 becomes 170; exactly 180 and -180 are left as they are.
        /// </summary>
        private static float WrapDegrees(float value)
        {
            float wrapped = value % 360f;
            if (wrapped > 180f)
            {
                wrapped -= 360f;
            }
            else if (wrapped < -180f)
            {
                wrapped += 360f;
            }

            return wrapped;
        }

        /// <summary>
        /// Rounds value * 16 with Math.Round's default banker's rounding, then clamps to ±32000
        /// before the short cast. For example, 2.5 gives 40, and 2500 gives 40000, which is clamped
        /// to 32000 and reads back as 2000.
        /// </summary>
        public static short QuantizePosition(float value)
        {
            return unchecked((short)Math.Max(
                -32000f,
                Math.Min(32000f, (float)Math.Round(value * PositionUnits))));
        }

        /// <summary>
        /// Wraps first, then stores hundredths of a degree within ±18000; 270 degrees becomes -90
        /// and is sent as -9000.
        /// </summary>
        public static short QuantizeRotationZ(float degrees)
        {
            return unchecked((short)Math.Max(
                -18000f,
                Math.Min(18000f, (float)Math.Round(WrapDegrees(degrees) * RotationUnits))));
        }

        /// <summary>
        /// Same clamp as position but in thousandths: 1.25 is sent as 1250, so the largest
        /// representable scale is 32.
        /// </summary>
        public static short QuantizeScale(float value)
        {
            return unchecked((short)Math.Max(
                -32000f,
                Math.Min(32000f, (float)Math.Round(value * ScaleUnits))));
        }

        /// <summary>
        /// Inverse of the quantizers, exact only to the step size; 40 reads back as 2.5.
        /// </summary>
        public static float DequantizePosition(short value)
        {
            return value / PositionUnits;
        }

        public static float DequantizeRotationZ(short value)
        {
            return value / RotationUnits;
        }

        public static float DequantizeScale(short value)
        {
            return value / ScaleUnits;
        }

        /// <summary>
        /// One record holding already-quantized values; x, y, z, rot and scale are the shorts
        /// produced by the Quantize helpers.
        /// </summary>
        public sealed class Record
        {
            public ushort id;
            public uint pathHash;
            public uint clipHash;
            public byte clipIndex;
            public byte frame;
            public byte flags;
            public short x;
            public short y;
            public short z;
            public short rot;
            public short scale;
            public uint seq;
            public uint hostUtcMs;
        }

        /// <summary>
        /// Returns null rather than a partial packet when records is null, count is outside 1..36,
        /// start..start+count runs past the list, or any record in that range is null. Example:
        /// start 2 and count 3 on a five-item list writes items 2-4 into a 104-byte packet.
        /// </summary>
        public static byte[] Build(byte revision, IList<Record> records, int start, int count)
        {
            if (records == null)
            {
                return null;
            }

            if (count <= 0 || count > MaxRecords)
            {
                return null;
            }

            if (start < 0 || start + count > records.Count)
            {
                return null;
            }

            byte[] bytes = new byte[HeaderSize + RecordSize * count];
            // The count fits in one byte because it was already capped at MaxRecords.
            ProjectileWire.WriteUInt32(bytes, 0, ProjectileWire.Magic);
            bytes[4] = Message;
            bytes[CountOffset] = (byte)count;
            bytes[RevisionOffset] = revision;
            bytes[ReservedOffset] = 0;
            for (int index = 0; index < count; index++)
            {
                int offset = HeaderSize + index * RecordSize;
                Record record = records[start + index];
                if (record == null)
                {
                    return null;
                }

                ProjectileWire.WriteUInt16(bytes, offset + IdOffset, record.id);
                ProjectileWire.WriteUInt32(bytes, offset + PathHashOffset, record.pathHash);
                ProjectileWire.WriteUInt32(bytes, offset + ClipHashOffset, record.clipHash);
                bytes[offset + ClipIndexOffset] = record.clipIndex;
                bytes[offset + FrameOffset] = record.frame;
                // Unknown flag bits are cleared so the packet passes the flag check in
                // ValidateRange.
                bytes[offset + FlagsOffset] = (byte)(record.flags & KnownFlags);
                bytes[offset + RecordReservedOffset] = 0;
                // Signed shorts are written as their unsigned bit pattern: -1 becomes 0xFFFF, and
                // ReadRecord's ToInt16 turns it back into -1.
                ProjectileWire.WriteUInt16(bytes, offset + PosXOffset, unchecked((ushort)record.x));
                ProjectileWire.WriteUInt16(bytes, offset + PosYOffset, unchecked((ushort)record.y));
                ProjectileWire.WriteUInt16(bytes, offset + PosZOffset, unchecked((ushort)record.z));
                ProjectileWire.WriteUInt16(bytes, offset + RotZOffset, unchecked((ushort)record.rot));
                ProjectileWire.WriteUInt16(bytes, offset + ScaleOffset, unchecked((ushort)record.scale));
                ProjectileWire.WriteUInt32(bytes, offset + SeqOffset, record.seq);
                ProjectileWire.WriteUInt32(bytes, offset + HostUtcMsOffset, record.hostUtcMs);
            }

            return bytes;
        }

        /// <summary>
        /// Reads record index counting from data[0] and does not check the header, so run Validate
        /// first. The bound check rejects index 2 of a 72-byte two-record packet, since 72 + 32
        /// &gt; 72. With unknown flags, target is still filled but the result is false.
        /// </summary>
        public static bool ReadRecord(byte[] data, int index, Record target)
        {
            if (data == null || target == null || index < 0)
            {
                return false;
            }

            int offset = HeaderSize + index * RecordSize;
            if (offset + RecordSize > data.Length)
            {
                return false;
            }

            // BitConverter reads multibyte values in the machine's byte order.
            target.id = BitConverter.ToUInt16(data, offset + IdOffset);
            target.pathHash = BitConverter.ToUInt32(data, offset + PathHashOffset);
            target.clipHash = BitConverter.ToUInt32(data, offset + ClipHashOffset);
            target.clipIndex = data[offset + ClipIndexOffset];
            target.frame = data[offset + FrameOffset];
            target.flags = data[offset + FlagsOffset];
            target.x = BitConverter.ToInt16(data, offset + PosXOffset);
            target.y = BitConverter.ToInt16(data, offset + PosYOffset);
            target.z = BitConverter.ToInt16(data, offset + PosZOffset);
            target.rot = BitConverter.ToInt16(data, offset + RotZOffset);
            target.scale = BitConverter.ToInt16(data, offset + ScaleOffset);
            target.seq = BitConverter.ToUInt32(data, offset + SeqOffset);
            target.hostUtcMs = BitConverter.ToUInt32(data, offset + HostUtcMsOffset);
            return (target.flags & ~KnownFlags) == 0;
        }

        /// <summary>
        /// Checks a packet that starts at data[0] and fills the whole array.
        /// </summary>
        public static bool Validate(byte[] data, byte revision)
        {
            return ValidateRange(data, 0, data == null ? 0 : data.Length, revision);
        }

        /// <summary>
        /// Checks the packet at data[packetOffset..packetOffset+packetLength). The header needs the
        /// magic, message id, matching revision, a zero reserved byte, count 1..36 and the exact
        /// length. Each record needs a zero reserved byte and no unknown flags. Field values such
        /// as seq or the hashes are not checked.
        /// </summary>
        internal static bool ValidateRange(byte[] data, int packetOffset, int packetLength, byte revision)
        {
            if (data == null || packetLength < HeaderSize)
            {
                return false;
            }

            if (BitConverter.ToUInt32(data, packetOffset) != ProjectileWire.Magic)
            {
                return false;
            }

            if (data[packetOffset + 4] != Message)
            {
                return false;
            }

            if (data[packetOffset + RevisionOffset] != revision)
            {
                return false;
            }

            if (data[packetOffset + 7] != 0)
            {
                return false;
            }

            int count = data[packetOffset + CountOffset];
            if (count <= 0 || count > MaxRecords)
            {
                return false;
            }

            // The length must be exact: a count of 2 needs exactly 72 bytes, so extra or missing
            // bytes fail.
            if (packetLength != HeaderSize + RecordSize * count)
            {
                return false;
            }

            for (int index = 0; index < count; index++)
            {
                int offset = HeaderSize + index * RecordSize;
                if (data[packetOffset + offset + RecordReservedOffset] != 0)
                {
                    return false;
                }

                if ((data[packetOffset + offset + FlagsOffset] & ~KnownFlags) != 0)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
