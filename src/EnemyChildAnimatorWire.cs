/*
 * Encodes and decodes message 210, which carries up to 26 records of clip, frame, flag and
 * quantized pose data for child slots 0-15 of an enemy, each needing a nonzero path hash and
 * sequence number. PathSegment and TryPathSegment build and parse escaped path text, and HashText
 * hashes it. The quantizers round away from zero and saturate to the short range, and IsNewer
 * compares sequence numbers across wraparound. Build and ValidRange apply the same ValidRecord
 * rules to every record. Record is a struct, so TryRead hands back an independent copy.
 */
using System;
using System.Globalization;

namespace EtgMultiplayer
{
    /// <summary>
    /// Message 210: descendant clip and pose records, up to sixteen slots per enemy.
    /// </summary>
    public static class EnemyChildAnimatorWire
    {
        public const byte Message = 210;
        public const int HeaderSize = 8;
        /// <summary>
        /// Record layout: id 0-1, slot 2, flags 3, path hash 4-7, clip hash 8-11, clip index 12-13,
        /// frame 14, generation 15, six shorts at 16-27, seq 28-31 and three floats at 32-43.
        /// </summary>
        public const int RecordSize = 44;
        /// <summary>
        /// The largest packet is 8 + 44 * 26 = 1152 bytes.
        /// </summary>
        public const int MaxRecords = 26;
        public const int MaxSlots = 16;
        /// <summary>
        /// Flag bits. ValidRecord checks only HasClip, Playing and HasTransform; the others pass
        /// through unchecked.
        /// </summary>
        public const byte HasClip = 1, Visible = 2, FlipX = 4, Playing = 8, HasTransform = 16;
        public const byte Dying = 32, Active = 64, EmissiveOverride = 128;
        /// <summary>
        /// Fixed-point factors: sixteenths of a unit, hundredths of a degree, thousandths of scale.
        /// </summary>
        public const float PositionScale = 16f, RotationScale = 100f, ScaleScale = 1000f;

        /// <summary>
        /// FNV-1a style hash over UTF-16 code units. Null and empty give 0, and a computed hash of
        /// 0 is moved to 1, so 0 only ever means no text; ValidRecord treats a zero path or clip
        /// hash as missing.
        /// </summary>
        public static uint HashText(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            uint hash = 2166136261u;
            for (int index = 0; index < text.Length; index++)
                unchecked { hash = (hash ^ text[index]) * 16777619u; }
            return hash == 0 ? 1u : hash;
        }

        /// <summary>Escaped name plus ordinal. Escaping emits no slash, so the segment
        /// never splits a path.</summary>
        public static string PathSegment(string name, int ordinal)
        {
            // Throws on a null name or a negative ordinal. EscapeDataString percent-encodes '/'
            // and '#', so the added '#' is the only one in the result: name "top half" with
            // ordinal 2 gives "top%20half#2".
            if (name == null || ordinal < 0) throw new ArgumentOutOfRangeException();
            return Uri.EscapeDataString(name) + "#" + ordinal.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Splits at the last '#', parses the ordinal as plain digits with no sign or spaces, and
        /// unescapes the name. The final round-trip comparison rejects any segment PathSegment
        /// would not produce, such as "a#02" or the unescaped "a b#1", so each name and ordinal
        /// pair has exactly one accepted spelling.
        /// </summary>
        public static bool TryPathSegment(string segment, out string name, out int ordinal)
        {
            name = null;
            ordinal = 0;
            if (segment == null) return false;
            int marker = segment.LastIndexOf('#');
            if (marker < 0 || !int.TryParse(segment.Substring(marker + 1), NumberStyles.None,
                CultureInfo.InvariantCulture, out ordinal) || ordinal < 0) return false;
            name = Uri.UnescapeDataString(segment.Substring(0, marker));
            return PathSegment(name, ordinal) == segment;
        }

        public static short QuantizePosition(float value) { return Clamp16(value * PositionScale); }
        public static float DequantizePosition(short value) { return value / PositionScale; }
        public static short QuantizeScale(float value) { return Clamp16(value * ScaleScale); }
        public static float DequantizeScale(short value) { return value / ScaleScale; }

        /// <summary>
        /// NaN or infinity becomes 0. Wrapping maps into (-180, 180]: 270 gives -90, and both 540
        /// and -540 give 180, which is sent as 18000.
        /// </summary>
        public static short QuantizeRotation(float degrees)
        {
            if (float.IsNaN(degrees) || float.IsInfinity(degrees)) return 0;
            float wrapped = degrees % 360f;
            if (wrapped > 180f) wrapped -= 360f;
            else if (wrapped <= -180f) wrapped += 360f;
            return Clamp16(wrapped * RotationScale);
        }

        public static float DequantizeRotation(short value) { return value / RotationScale; }

        /// <summary>
        /// Rounds half away from zero (0.5 to 1, -0.5 to -1), then saturates at -32768..32767. So
        /// 3000 units of position (48000) is sent as 32767, and NaN becomes 0.
        /// </summary>
        private static short Clamp16(float value)
        {
            if (float.IsNaN(value)) return 0;
            double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
            if (rounded > short.MaxValue) return short.MaxValue;
            if (rounded < short.MinValue) return short.MinValue;
            return (short)rounded;
        }

        /// <summary>
        /// Serial-number comparison on a wrapping counter: the unsigned difference, read as a
        /// signed int, must be positive. With current 4294967295 and candidate 1 the difference is
        /// 2, so 1 is newer. A candidate 2^31 ahead counts as older, and equal values are never
        /// newer.
        /// </summary>
        public static bool IsNewer(uint candidate, uint current)
        {
            return candidate != current && unchecked((int)(candidate - current)) > 0;
        }

        /// <summary>
        /// Build Message 210. Every record must be valid and carry a nonzero sequence.
        /// </summary>
        public static byte[] Build(Record[] records, int start, int count, byte revision)
        {
            // Null input, count outside 1..26, or start..start+count outside the array also give
            // null. The header gets the message id at 4, count at 5, revision at 6 and a zero at
            // 7.
            if (records == null || count <= 0 || count > MaxRecords || start < 0
                || start + count > records.Length) return null;
            byte[] bytes = new byte[HeaderSize + RecordSize * count];
            ProjectileWire.WriteUInt32(bytes, 0, ProjectileWire.Magic);
            bytes[4] = Message; bytes[5] = (byte)count; bytes[6] = revision; bytes[7] = 0;
            for (int index = 0; index < count; index++)
            {
                Record entry = records[start + index];
                if (!ValidRecord(entry)) return null;
                int offset = HeaderSize + index * RecordSize;
                ProjectileWire.WriteUInt16(bytes, offset, entry.id);
                bytes[offset + 2] = entry.slot; bytes[offset + 3] = entry.flags;
                ProjectileWire.WriteUInt32(bytes, offset + 4, entry.pathHash);
                ProjectileWire.WriteUInt32(bytes, offset + 8, entry.clipHash);
                ProjectileWire.WriteUInt16(bytes, offset + 12, entry.clipIndex);
                bytes[offset + 14] = entry.frame; bytes[offset + 15] = entry.generation;
                // Shorts go out as their unsigned bit pattern, so -1 is written as 0xFFFF.
                ProjectileWire.WriteUInt16(bytes, offset + 16, unchecked((ushort)entry.x));
                ProjectileWire.WriteUInt16(bytes, offset + 18, unchecked((ushort)entry.y));
                ProjectileWire.WriteUInt16(bytes, offset + 20, unchecked((ushort)entry.z));
                ProjectileWire.WriteUInt16(bytes, offset + 22, unchecked((ushort)entry.rotation));
                ProjectileWire.WriteUInt16(bytes, offset + 24, unchecked((ushort)entry.scaleX));
                ProjectileWire.WriteUInt16(bytes, offset + 26, unchecked((ushort)entry.scaleY));
                ProjectileWire.WriteUInt32(bytes, offset + 28, entry.seq);
                ProjectileWire.WriteSingle(bytes, offset + 32, entry.clipFps);
                ProjectileWire.WriteSingle(bytes, offset + 36, entry.height);
                ProjectileWire.WriteSingle(bytes, offset + 40, entry.emissivePower);
            }
            return bytes;
        }

        public static bool Valid(byte[] data, byte revision)
        {
            return ValidRange(data, 0, data == null ? 0 : data.Length, revision);
        }

        /// <summary>
        /// Checks the packet at data[packetOffset..packetOffset+packetLength). It needs at least 52
        /// bytes (header plus one record), the magic, message id, revision, a zero reserved byte,
        /// and count 1..26 with the exact length. Then every record is read and passed through
        /// ValidRecord.
        /// </summary>
        internal static bool ValidRange(byte[] data, int packetOffset, int packetLength, byte revision)
        {
            if (data == null || packetLength < 52 || BitConverter.ToUInt32(data, packetOffset) != ProjectileWire.Magic
                || data[packetOffset + 4] != Message || data[packetOffset + 6] != revision || data[packetOffset + 7] != 0) return false;
            int count = data[packetOffset + 5];
            if (count < 1 || count > MaxRecords || packetLength != HeaderSize + RecordSize * count) return false;
            for (int index = 0; index < count; index++)
            {
                Record entry;
                if (!TryReadRange(data, packetOffset, packetLength, index, out entry) || !ValidRecord(entry)) return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the count byte with no checks; it is meaningful only after Valid has succeeded on
        /// the same array.
        /// </summary>
        public static int Count(byte[] data) { return data[5]; }

        /// <summary>
        /// Value type: copies are independent, and TryRead returns a default record on failure.
        /// </summary>
        public struct Record
        {
            public ushort id; public byte slot, flags; public uint pathHash, clipHash;
            public ushort clipIndex; public byte frame, generation;
            public short x, y, z, rotation, scaleX, scaleY; public uint seq;
            public float clipFps, height, emissivePower;
        }

        public static bool TryRead(byte[] data, int index, out Record record)
        {
            return TryReadRange(data, 0, data == null ? 0 : data.Length, index, out record);
        }

        /// <summary>
        /// Bounds are checked against packetLength rather than the array, and offsets are relative
        /// to packetOffset; for example, index 1 needs a packetLength of at least 8 + 88 = 96.
        /// Field contents are not checked here.
        /// </summary>
        private static bool TryReadRange(byte[] data, int packetOffset, int packetLength,
                                         int index, out Record record)
        {
            record = new Record();
            if (data == null || index < 0) return false;
            int offset = HeaderSize + index * RecordSize;
            if (offset + RecordSize > packetLength) return false;
            record.id = BitConverter.ToUInt16(data, packetOffset + offset);
            record.slot = data[packetOffset + offset + 2]; record.flags = data[packetOffset + offset + 3];
            record.pathHash = BitConverter.ToUInt32(data, packetOffset + offset + 4);
            record.clipHash = BitConverter.ToUInt32(data, packetOffset + offset + 8);
            record.clipIndex = BitConverter.ToUInt16(data, packetOffset + offset + 12);
            record.frame = data[packetOffset + offset + 14]; record.generation = data[packetOffset + offset + 15];
            record.x = BitConverter.ToInt16(data, packetOffset + offset + 16);
            record.y = BitConverter.ToInt16(data, packetOffset + offset + 18);
            record.z = BitConverter.ToInt16(data, packetOffset + offset + 20);
            record.rotation = BitConverter.ToInt16(data, packetOffset + offset + 22);
            record.scaleX = BitConverter.ToInt16(data, packetOffset + offset + 24);
            record.scaleY = BitConverter.ToInt16(data, packetOffset + offset + 26);
            record.seq = BitConverter.ToUInt32(data, packetOffset + offset + 28);
            record.clipFps = ProjectileWire.ReadSingle(data, packetOffset + offset + 32);
            record.height = ProjectileWire.ReadSingle(data, packetOffset + offset + 36);
            record.emissivePower = ProjectileWire.ReadSingle(data, packetOffset + offset + 40);
            return true;
        }

        /// <summary>
        /// The three floats must be finite, slot below 16, and path hash and seq nonzero. With
        /// HasClip, the clip hash must be nonzero. Without it, clip hash, clip index, frame and fps
        /// must all be zero and Playing must be clear. Without HasTransform, all six pose shorts
        /// must be zero. Generation and the remaining flags are not checked.
        /// </summary>
        public static bool ValidRecord(Record record)
        {
            if (float.IsNaN(record.clipFps) || float.IsInfinity(record.clipFps)) return false;
            if (float.IsNaN(record.height) || float.IsInfinity(record.height) || float.IsNaN(record.emissivePower)
                || float.IsInfinity(record.emissivePower)) return false;
            if (record.slot >= MaxSlots || record.pathHash == 0 || record.seq == 0) return false;
            if ((record.flags & HasClip) != 0)
            {
                if (record.clipHash == 0) return false;
            }
            else if (record.clipHash != 0 || record.clipIndex != 0 || record.frame != 0
                || record.clipFps != 0 || (record.flags & Playing) != 0)
            {
                return false;
            }
            if ((record.flags & HasTransform) == 0 &&
                (record.x != 0 || record.y != 0 || record.z != 0 || record.rotation != 0 || record.scaleX != 0 || record.scaleY != 0))
                return false;
            return true;
        }
    }
}
