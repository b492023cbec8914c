/*
 * Encodes and checks the host's batch of poses for cosmetic child sprites of registered enemies,
 * as an 8-byte header followed by fixed 24-byte records. Build quantises only the clip speed
 * itself and masks the flags, so a Record's x and y must already be in the 1/16 form that
 * QuantizePosition produces. ValidateRange checks a whole packet, including that every child hash
 * names a registered child. ReadRecord then decodes one record at a time into a reusable Record.
 * ReadRecord and ValidateRange both accept a child hash only through TryGetChildName, so the
 * registry and the validator agree.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    // Host-owned poses of registered cosmetic enemy children.
    //
    // Explicit little-endian layout:
    //   0  uint32 "ETGM"
    //   4  byte   198 message
    //   5  byte   reserved = 0
    //   6  byte   count
    //   7  byte   revision
    //   8+ 24 B/record: u16 id; u32 childHash; u32 clipHash; u16 frame;
    //                   i16 x; i16 y; u32 seq; u8 flags; u8 pad; u16 fpsQ
    //
    // X and Y are signed world offsets from the carrier in 1/16 units.
    public static class EnemyChildPoseWire
    {
        /// <summary>
        /// Build writes this value at offset 0, and ValidateRange requires it there.
        /// </summary>
        private const uint Magic = 1296520261u; // "ETGM"

        public const byte Message = (byte)198;
        public const int HeaderSize = 8;
        public const int RecordSize = 24;
        public const int MaxRecords = 48;
        public const byte FlagVisible = 1;
        public const byte FlagEnabled = 2;
        /// <summary>
        /// These are the only flag bits that survive Build. Any other bit makes ReadRecord return
        /// false and ValidateRange reject the packet.
        /// </summary>
        public const byte KnownFlags = FlagVisible | FlagEnabled;
        public const int ReservedOffset = 5;
        public const int CountOffset = 6;
        public const int RevisionOffset = 7;
        /// <summary>
        /// Record offsets are relative to the record's start at HeaderSize + index * RecordSize.
        /// With the pad byte at 21 and the two-byte fps at 22, each record ends exactly at byte 24.
        /// </summary>
        public const int IdOffset = 0;
        public const int ChildHashOffset = 2;
        public const int ClipHashOffset = 6;
        public const int FrameOffset = 10;
        public const int PosXOffset = 12;
        public const int PosYOffset = 14;
        public const int SeqOffset = 16;
        public const int FlagsOffset = 20;
        public const int PadOffset = 21;
        public const int ClipFpsOffset = 22;

        public const float ClipFpsUnits = 1000f; // u16 fpsQ = round(fps * 1000)
        public const float PositionUnits = 16f;  // X/Y clamped to +-2000

        // Registered enemy GUIDs.
        public const string DynamiteGuid = "c0260c286c8d4538a697c5bf24976ccf";
        public const string DynaM80Guid = "5f15093e6f684f4fb09d3e7e697216b4";

        // Closed child-name registry.
        public const string VfxPath = "vfx";
        public const string SparkPath = "spark";

        /// <summary>
        /// Turns frames per second into thousandths, using Math.Round's default round-half-to-even
        /// rule. Zero, negative, NaN and infinite speeds become 0. Any positive speed becomes at
        /// least 1 and at most 65535: 12.5 fps gives 12500, 0.0003 fps gives 1, and 70 fps
        /// saturates at 65535.
        /// </summary>
        private static ushort QuantizeClipFps(float value)
        {
            if (!(value > 0f) || float.IsNaN(value) || float.IsInfinity(value))
            {
                return 0;
            }
            double q = Math.Round(value * 1000d);
            if (q < 1d)
            {
                q = 1d;
            }
            if (q > ushort.MaxValue)
            {
                q = ushort.MaxValue;
            }
            return (ushort)q;
        }

        /// <summary>
        /// 32-bit FNV-1a over the string's UTF-16 code units: each whole char value is XORed in
        /// before multiplying by the FNV prime, and the product wraps on overflow. Null and empty
        /// both give 0. Unlike the death-drop NameHash, a non-empty string that hashes to 0 is not
        /// remapped.
        /// </summary>
        public static uint HashText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }
            uint hash = 2166136261u;
            for (int i = 0; i < value.Length; i++)
            {
                hash ^= value[i];
                hash *= 16777619u;
            }
            return hash;
        }

        /// <summary>
        /// Uses ordinal comparison ignoring case, so a GUID written in upper case still matches
        /// either registered enemy. Null or empty is never registered.
        /// </summary>
        public static bool IsRegisteredGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid))
            {
                return false;
            }
            return string.Equals(guid, DynamiteGuid, StringComparison.OrdinalIgnoreCase)
                || string.Equals(guid, DynaM80Guid, StringComparison.OrdinalIgnoreCase);
        }

        // Host decides; the client never accepts an arbitrary sprite over the
        // wire.
        public static bool TryGetChildName(uint childHash, out string name)
        {
            // The hashes of both registry names are recomputed on every call. A hash that matches
            // neither leaves name null and returns false, which is how ReadRecord and
            // ValidateRange refuse unknown children.
            if (childHash == HashText(VfxPath))
            {
                name = VfxPath;
                return true;
            }
            if (childHash == HashText(SparkPath))
            {
                name = SparkPath;
                return true;
            }
            name = null;
            return false;
        }

        /// <summary>
        /// Scales by 16, rounds half to even, then clamps to ±32000, which is ±2000 world units.
        /// For example, 3.53 becomes 56 (3.5 after DequantizePosition), and 2500 clamps to 32000.
        /// </summary>
        public static short QuantizePosition(float value)
        {
            double q = Math.Round(value * PositionUnits);
            if (q > 32000d)
            {
                q = 32000d;
            }
            if (q < -32000d)
            {
                q = -32000d;
            }
            return (short)q;
        }

        /// <summary>
        /// Only undoes the scaling, so a clamped or rounded value comes back at 1/16 precision.
        /// </summary>
        public static float DequantizePosition(short value)
        {
            return value / PositionUnits;
        }

        /// <summary>
        /// Mutable decode target: ReadRecord overwrites every field, so one instance can be reused
        /// across records. x and y hold quantised 1/16 offsets, while clipFps holds plain frames
        /// per second and is quantised only inside Build.
        /// </summary>
        public sealed class Record
        {
            public ushort id;
            public uint childHash;
            public uint clipHash;
            public ushort frame;
            public short x;
            public short y;
            public uint seq;
            public byte flags;
            public float clipFps;
        }

        /// <summary>
        /// Encodes records[start] through records[start + count - 1] into a new buffer of 8 + 24 *
        /// count bytes: 3 records give 80 bytes, and the 48-record maximum gives 1160. Returns null
        /// for a null list, a count outside 1..48, a range past the end, or any null record in the
        /// range; in that last case no partial buffer is returned.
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
            byte[] data = new byte[HeaderSize + RecordSize * count];
            ProjectileWire.WriteUInt32(data, 0, Magic);
            data[4] = Message;
            data[ReservedOffset] = 0;
            // The count fits in a byte because it was capped at MaxRecords above.
            data[CountOffset] = (byte)count;
            data[RevisionOffset] = revision;
            for (int i = 0; i < count; i++)
            {
                int at = HeaderSize + i * RecordSize;
                Record record = records[start + i];
                if (record == null)
                {
                    return null;
                }
                ProjectileWire.WriteUInt16(data, at + IdOffset, record.id);
                ProjectileWire.WriteUInt32(data, at + ChildHashOffset, record.childHash);
                ProjectileWire.WriteUInt32(data, at + ClipHashOffset, record.clipHash);
                ProjectileWire.WriteUInt16(data, at + FrameOffset, record.frame);
                // The cast keeps the two's-complement bits, so -1 is stored as 0xFFFF and
                // ReadRecord's ToInt16 restores -1.
                ProjectileWire.WriteUInt16(data, at + PosXOffset, (ushort)record.x);
                ProjectileWire.WriteUInt16(data, at + PosYOffset, (ushort)record.y);
                ProjectileWire.WriteUInt32(data, at + SeqOffset, record.seq);
                // Unknown flag bits are dropped here rather than rejected, so Build's output
                // always passes the flag check in ValidateRange.
                data[at + FlagsOffset] = (byte)(record.flags & KnownFlags);
                data[at + PadOffset] = 0;
                ProjectileWire.WriteUInt16(data, at + ClipFpsOffset, QuantizeClipFps(record.clipFps));
            }
            return data;
        }

        /// <summary>
        /// Decodes record number index, counting from zero after the header, into target. Only the
        /// buffer length bounds index; the header's magic and count byte are not read here. target
        /// is filled before the result is decided, so after a false return caused by unknown flags,
        /// an unregistered child hash or a zero seq, its fields still hold the decoded values.
        /// </summary>
        public static bool ReadRecord(byte[] data, int index, Record target)
        {
            if (data == null || target == null || index < 0)
            {
                return false;
            }
            int at = HeaderSize + index * RecordSize;
            if (at + RecordSize > data.Length)
            {
                return false;
            }
            target.id = BitConverter.ToUInt16(data, at + IdOffset);
            target.childHash = BitConverter.ToUInt32(data, at + ChildHashOffset);
            target.clipHash = BitConverter.ToUInt32(data, at + ClipHashOffset);
            target.frame = BitConverter.ToUInt16(data, at + FrameOffset);
            target.x = BitConverter.ToInt16(data, at + PosXOffset);
            target.y = BitConverter.ToInt16(data, at + PosYOffset);
            target.seq = BitConverter.ToUInt32(data, at + SeqOffset);
            target.flags = data[at + FlagsOffset];
            // A stored 0 decodes to 0 fps, and 12500 decodes to 12.5.
            target.clipFps = BitConverter.ToUInt16(data, at + ClipFpsOffset) / ClipFpsUnits;
            return (target.flags & ~KnownFlags) == 0 && TryGetChildNameExists(target.childHash) && target.seq != 0;
        }

        private static bool TryGetChildNameExists(uint childHash)
        {
            string ignored;
            return TryGetChildName(childHash, out ignored);
        }

        public static bool Validate(byte[] data, byte revision)
        {
            // A null buffer is passed with length 0, so ValidateRange fails its size check.
            return ValidateRange(data, 0, data == null ? 0 : data.Length, revision);
        }

        /// <summary>
        /// Checks a packet of packetLength bytes starting at packetOffset inside a possibly larger
        /// buffer; record offsets are computed relative to the packet and shifted by packetOffset
        /// on every read. The length must equal the header plus exactly count records, so a count
        /// of 2 needs exactly 56 bytes.
        /// </summary>
        internal static bool ValidateRange(byte[] data, int packetOffset, int packetLength, byte revision)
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
            if (data[packetOffset + ReservedOffset] != 0)
            {
                return false;
            }
            int count = data[packetOffset + CountOffset];
            if (count <= 0 || count > MaxRecords)
            {
                return false;
            }
            if (data[packetOffset + RevisionOffset] != revision)
            {
                return false;
            }
            if (packetLength != HeaderSize + RecordSize * count)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                int at = HeaderSize + i * RecordSize;
                if ((data[packetOffset + at + FlagsOffset] & ~KnownFlags) != 0)
                {
                    return false;
                }
                if (data[packetOffset + at + PadOffset] != 0)
                {
                    return false;
                }
                // A zero hash, which is what HashText returns for an empty name, is refused before
                // the registry lookup.
                if (BitConverter.ToUInt32(data, packetOffset + at + ChildHashOffset) == 0)
                {
                    return false;
                }
                if (BitConverter.ToUInt32(data, packetOffset + at + SeqOffset) == 0)
                {
                    return false;
                }
                string ignored;
                if (!TryGetChildName(BitConverter.ToUInt32(data, packetOffset + at + ChildHashOffset), out ignored))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
