/*
 * Encodes and decodes fixed-size packets of enemy sub-part render state: an 8-byte header (a
 * 32-bit packet magic, the Message byte, a zero reserved byte, the record count and a revision)
 * followed by 1 to 38 records of 30 bytes each. Callers fill Record fields with the Quantize
 * helpers, and Build lays them out at the offset constants. A receiver runs Validate over the
 * whole packet first and then ReadRecord per index, which also rejects a non-finite clip FPS. Part
 * bytes map to child path names through TryGetPartPath, and the GUID helpers test an enemy GUID
 * against the constants below.
 */
using System;

namespace EtgMultiplayer
{
    public static class EnemySubPartsWire
    {
        public const byte Message = 0xC3;
        /// <summary>
        /// Header bytes 0..3 hold the packet magic and byte 4 the Message byte; reserved, count and
        /// revision follow at their offset constants.
        /// </summary>
        public const int HeaderSize = 8;
        /// <summary>
        /// The record offsets below chain to 30 bytes: id 2, part 1, flags 1, clip key 4, frame 2,
        /// sprite id 2, x 2, y 2, angle 2, scale x 2, scale y 2, seq 4, clip FPS 4.
        /// </summary>
        public const int RecordSize = 30;
        /// <summary>
        /// Build and ValidateRange both limit count to 1..38, so the largest packet is 8 + 30 * 38
        /// = 1148 bytes.
        /// </summary>
        public const int MaxRecords = 38;
        public const byte FlagClipPresent = 1 << 0;
        public const byte FlagSpritePresent = 1 << 1;
        public const byte FlagPlaying = 1 << 2;
        public const byte FlagVisible = 1 << 3;
        /// <summary>
        /// Build masks flags to these four bits, and ReadRecord and ValidateRange reject any other
        /// bit.
        /// </summary>
        public const byte KnownFlags = (byte)(FlagClipPresent | FlagSpritePresent | FlagPlaying | FlagVisible);
        public const byte PartVfx = 0;
        public const byte PartShadow = 1;
        public const int ReservedOffset = 5;
        public const int CountOffset = 6;
        public const int RevisionOffset = 7;
        public const int IdOffset = 0;
        public const int PartOffset = IdOffset + 2;
        public const int FlagsOffset = PartOffset + 1;
        public const int ClipKeyOffset = FlagsOffset + 1;
        public const int FrameOffset = ClipKeyOffset + 4;
        public const int SpriteIdOffset = FrameOffset + 2;
        public const int PosXOffset = SpriteIdOffset + 2;
        public const int PosYOffset = PosXOffset + 2;
        public const int AngleOffset = PosYOffset + 2;
        public const int ScaleXOffset = AngleOffset + 2;
        public const int ScaleYOffset = ScaleXOffset + 2;
        public const int SeqOffset = ScaleYOffset + 2;
        public const int ClipFpsOffset = SeqOffset + 4;
        /// <summary>
        /// Fixed-point scales: a position of 3.3 becomes round(52.8) = 53 and reads back as 3.3125,
        /// and a scale of 1.25 becomes 1250.
        /// </summary>
        public const float PositionUnits = 16.0f;
        public const float RotationUnits = 16.0f;
        public const float ScaleUnits = 1000.0f;
        // The Tarnisher is the one registered enemy whose sub-parts are synced.
        public const string TarnisherGuid = "475c20c1fd474dfbad54954e7cba29c1";
        public const string VfxPath = "vfx";
        public const string ShadowPath = "shadow";
        // Toadie's scepter is a synced part; both the normal and the angry Toadie carry it.
        public const byte PartToadieScepter = 2;
        public const string ToadieScepterPath = "ToadieScepter";
        public const string ToadieGuid = "b5e699a0abb94666bda567ab23bd91c4";
        public const string AngryToadieGuid = "d4dd2b2bbda64cc9bcec534b4e920518";

        /// <summary>
        /// Written at offset 0 by Build and compared as the first four bytes by ValidateRange.
        /// </summary>
        private const uint PacketMagic = 1296520261u;

        public static uint Key(string value){ return BossChildrenWire.Key(value); }
        /// <summary>
        /// Only TarnisherGuid passes; the Toadie GUIDs are tested separately by IsToadieGuid, and
        /// null or empty input gives false.
        /// </summary>
        public static bool IsRegisteredGuid(string guid)
        {
            return !string.IsNullOrEmpty(guid) && string.Equals(guid, TarnisherGuid, StringComparison.Ordinal);
        }
        public static bool IsToadieGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return false;
            return string.Equals(guid, ToadieGuid, StringComparison.Ordinal)
                || string.Equals(guid, AngryToadieGuid, StringComparison.Ordinal);
        }
        /// <summary>
        /// Maps a part byte to the child path name for that part; any value other than the three
        /// defined parts gives false with a null path.
        /// </summary>
        public static bool TryGetPartPath(byte part, out string path)
        {
            path = null;
            if (part == PartVfx) { path = VfxPath; return true; }
            if (part == PartShadow) { path = ShadowPath; return true; }
            if (part == PartToadieScepter) { path = ToadieScepterPath; return true; }
            return false;
        }

        // C# % preserves the numerator sign; wrap to [-180,180] before the signed wire cast.
        private static float WrapDegrees(float value)
        {
            float wrapped = value % 360.0f;
            // Example: 370 gives 10, -190 gives 170 and 540 gives 180.
            if (wrapped > 180.0f) wrapped -= 360.0f;
            else if (wrapped < -180.0f) wrapped += 360.0f;
            return wrapped;
        }

        /// <summary>
        /// Rounds value * 16 to the nearest integer (Math.Round on a double sends halves to the
        /// even neighbour) and clamps to ±32000, so positions are limited to ±2000 world units;
        /// 12.03 gives round(192.48) = 192, read back as 12.0.
        /// </summary>
        public static short QuantizePosition(float value)
        {
            return (short)Math.Max(-32000f, Math.Min(32000f,
                (float)Math.Round((double)(value * PositionUnits))));
        }
        /// <summary>
        /// Since the input is wrapped first, the scaled value stays within ±2880 and the ±18000
        /// clamp does not bind; 200 degrees wraps to -160 and stores -2560.
        /// </summary>
        public static short QuantizeAngle(float degrees)
        {
            // Stored as a signed int16; 16 units give ~0.06 degree.
            return (short)Math.Max(-18000f, Math.Min(18000f,
                (float)Math.Round((double)(WrapDegrees(degrees) * RotationUnits))));
        }
        /// <summary>
        /// Unsigned: a negative scale is stored as 0 and anything above 65 is clamped to 65000; 0.5
        /// stores 500.
        /// </summary>
        public static ushort QuantizeScale(float value)
        {
            return (ushort)Math.Max(0f, Math.Min(65000f,
                (float)Math.Round((double)(value * ScaleUnits))));
        }
        public static float DequantizePosition(short value) { return value / PositionUnits; }
        public static float DequantizeAngle(short value) { return value / RotationUnits; }
        public static float DequantizeScale(ushort value) { return value / ScaleUnits; }

        /// <summary>
        /// Writes records[start .. start + count) into a new packet. Returns null when the list is
        /// null, count is outside 1..38, the range runs past the end of the list, or any record in
        /// the range is null, in which case the partly written packet is dropped.
        /// </summary>
        public static byte[] Build(byte revision, System.Collections.Generic.IList<EnemySubPartsWire.Record> records, int start, int count)
        {
            if (records == null) return null;
            if (count <= 0 || count > MaxRecords) return null;
            if (start < 0 || start + count > records.Count) return null;
            byte[] packet = new byte[HeaderSize + RecordSize * count];
            ProjectileWire.WriteUInt32(packet, 0, PacketMagic);
            packet[4] = Message;
            packet[ReservedOffset] = 0;
            // count is at most 38 here, so the byte cast cannot truncate.
            packet[CountOffset] = (byte)count;
            packet[RevisionOffset] = revision;
            for (int i = 0; i < count; i++)
            {
                int off = HeaderSize + i * RecordSize;
                Record r = records[start + i];
                if (r == null) return null;
                ProjectileWire.WriteUInt16(packet, off + IdOffset, r.id);
                packet[off + PartOffset] = r.part;
                packet[off + FlagsOffset] = (byte)(r.flags & KnownFlags);
                ProjectileWire.WriteUInt32(packet, off + ClipKeyOffset, r.clipKey);
                ProjectileWire.WriteUInt16(packet, off + FrameOffset, r.frame);
                ProjectileWire.WriteUInt16(packet, off + SpriteIdOffset, r.spriteId);
                // Signed quantized values are cast to ushort to keep their two's-complement bits;
                // ReadRecord reads them back with ToInt16.
                ProjectileWire.WriteUInt16(packet, off + PosXOffset, (ushort)r.x);
                ProjectileWire.WriteUInt16(packet, off + PosYOffset, (ushort)r.y);
                ProjectileWire.WriteUInt16(packet, off + AngleOffset, (ushort)r.angle);
                ProjectileWire.WriteUInt16(packet, off + ScaleXOffset, r.scaleX);
                ProjectileWire.WriteUInt16(packet, off + ScaleYOffset, r.scaleY);
                ProjectileWire.WriteUInt32(packet, off + SeqOffset, r.seq);
                ProjectileWire.WriteSingle(packet, off + ClipFpsOffset, r.clipFps);
            }
            return packet;
        }

        /// <summary>
        /// Reads the record at position index using the fixed 30-byte stride, without looking at
        /// the header magic or count, so callers rely on Validate for those. If the bytes run
        /// short, target is untouched; otherwise every field is overwritten before the checks, so a
        /// false result for a non-finite clip FPS, an unknown flag bit or an undefined part still
        /// leaves the rejected values in target.
        /// </summary>
        public static bool ReadRecord(byte[] data, int index, Record target)
        {
            if (data == null || target == null || index < 0) return false;
            int off = HeaderSize + index * RecordSize;
            if (off + RecordSize > data.Length) return false;
            target.id = BitConverter.ToUInt16(data, off + IdOffset);
            target.part = data[off + PartOffset];
            target.flags = data[off + FlagsOffset];
            target.clipKey = BitConverter.ToUInt32(data, off + ClipKeyOffset);
            target.frame = BitConverter.ToUInt16(data, off + FrameOffset);
            target.spriteId = BitConverter.ToUInt16(data, off + SpriteIdOffset);
            target.x = BitConverter.ToInt16(data, off + PosXOffset);
            target.y = BitConverter.ToInt16(data, off + PosYOffset);
            target.angle = BitConverter.ToInt16(data, off + AngleOffset);
            target.scaleX = BitConverter.ToUInt16(data, off + ScaleXOffset);
            target.scaleY = BitConverter.ToUInt16(data, off + ScaleYOffset);
            target.seq = BitConverter.ToUInt32(data, off + SeqOffset);
            target.clipFps = ProjectileWire.ReadSingle(data, off + ClipFpsOffset);
            return !float.IsNaN(target.clipFps) && !float.IsInfinity(target.clipFps)
                && (target.flags & ~KnownFlags) == 0
                && (target.part == PartVfx || target.part == PartShadow || target.part == PartToadieScepter);
        }

        public static bool Validate(byte[] data, byte revision)
        {
            // A null array is passed with length 0, which then fails the header-size check.
            return ValidateRange(data, 0, data == null ? 0 : data.Length, revision);
        }

        /// <summary>
        /// Checks a packet that starts at packetOffset inside a larger buffer. A count of zero is
        /// rejected, the length must equal the header plus exactly count records, and each record's
        /// part and flags are checked; clip FPS is left to ReadRecord.
        /// </summary>
        internal static bool ValidateRange(byte[] data, int packetOffset, int packetLength, byte revision)
        {
            if (data == null || packetLength < HeaderSize) return false;
            if (BitConverter.ToUInt32(data, packetOffset) != PacketMagic) return false;
            if (data[packetOffset + 4] != Message) return false;
            if (data[packetOffset + ReservedOffset] != 0) return false;
            int count = data[packetOffset + CountOffset];
            if (count <= 0 || count > MaxRecords) return false;
            if (data[packetOffset + RevisionOffset] != revision) return false;
            if (packetLength != HeaderSize + RecordSize * count) return false;
            for (int i = 0; i < count; i++)
            {
                // Record offsets are relative to the packet, so packetOffset is added when
                // indexing data.
                int off = HeaderSize + i * RecordSize;
                byte part = data[packetOffset + off + PartOffset];
                if (part != PartVfx
                    && part != PartShadow
                    && part != PartToadieScepter) return false;
                if ((data[packetOffset + off + FlagsOffset] & ~KnownFlags) != 0) return false;
            }
            return true;
        }

        /// <summary>
        /// One record's wire values in quantized form: x, y and angle in sixteenths, scales in
        /// thousandths, as produced by the Quantize helpers and filled by ReadRecord.
        /// </summary>
        public sealed class Record
        {
            public ushort id;
            public byte part;
            public byte flags;
            public uint clipKey;
            public ushort frame;
            public ushort spriteId;
            public short x;
            public short y;
            public short angle;
            public ushort scaleX;
            public ushort scaleY;
            public uint seq;
            public float clipFps;
        }
    }
}
