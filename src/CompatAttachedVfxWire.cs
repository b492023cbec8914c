/*
 * Defines the fixed binary layout for attached-effect record packets, along with the checks shared
 * by the writer and the reader. A packet is an 8-byte header followed by 1 to 12 records of 96
 * bytes each. The header holds a 4-byte little-endian magic, the message byte, the record count,
 * the owner slot and the revision. Each record holds the source id, flags, key length, sequence,
 * four floats, 8 reserved zero bytes and a 64-byte zero-padded ASCII key. TryWritePacket and Build
 * serialize only records that pass ValidRecord. TryReadInto and TryRead decode only after Validate
 * has accepted the whole packet, and the writer emits the zeros the reader demands.
 */
using System;

namespace EtgMultiplayer
{
    // Versioned 0x3B metadata for attached trail ribbons only.
    public static class CompatAttachedVfxWire
    {
        /// <summary>
        /// Stored in header byte 4 and matched exactly on read.
        /// </summary>
        public const byte Message = 0x3B;
        public const int HeaderSize = 8;
        /// <summary>
        /// Equals KeyOffset 32 plus the 64-byte key field KeyMax.
        /// </summary>
        public const int RecordSize = 96;
        /// <summary>
        /// The key follows 24 bytes of fixed fields and 8 reserved bytes.
        /// </summary>
        public const int KeyOffset = 32;
        public const int KeyMin = 3;
        /// <summary>
        /// Also the width of the zero-padded key field in every record.
        /// </summary>
        public const int KeyMax = 64;
        /// <summary>
        /// Slots 0 to 3; the relay sizes its per-owner sequence arrays from this.
        /// </summary>
        public const int MaxOwnerSlot = 3;
        /// <summary>
        /// Together with InvalidWireItemId as an exclusive upper bound, the accepted source ids are
        /// 824 to 65534.
        /// </summary>
        public const int FirstExternalItemWireId = 824;
        public const int InvalidWireItemId = 65535;
        public const float MaxOffset = 64.0f;
        public const float MaxRotation = 360.0f;
        /// <summary>
        /// Small enough for the count to fit the single header byte; it also limits every packet to
        /// 8 + 96 * 12 = 1160 bytes.
        /// </summary>
        public const int MaxRecords = 12;
        public const byte FlagAlreadyMiddleCenter = 0x01;
        public const byte FlagUseHitbox = 0x02;
        public const byte FlagFlipX = 0x04;
        public const byte FlagFlipY = 0x08;
        /// <summary>
        /// Equals 0x0F; a flags byte with any higher bit set is rejected on both write and read.
        /// </summary>
        public const byte ValidFlagsMask = FlagAlreadyMiddleCenter |
                                          FlagUseHitbox |
                                          FlagFlipX |
                                          FlagFlipY;

        /// <summary>
        /// Written little-endian into the first four header bytes and compared on every read.
        /// </summary>
        private const uint PacketMagic = 1296520261u;

        /// <summary>
        /// In-memory form of one record; the owner slot is not stored per record but once in the
        /// packet header.
        /// </summary>
        public struct Record
        {
            public ushort sourceWireItemId;
            public byte flags;
            public uint eventSeq;
            public float offsetX;
            public float offsetY;
            public float offsetZ;
            public float rotationZ;
            public string effectKey;
        }

        public static bool IsFinite(float value)
        {
            // Rejects NaN and both infinities; these compare false against any bound, so they are
            // excluded explicitly first.
            return !Single.IsNaN(value) && !Single.IsInfinity(value);
        }

        public static bool IsValidOffset(float value)
        {
            // Inclusive range -64 to 64.
            return IsFinite(value) && value >= -MaxOffset && value <= MaxOffset;
        }

        public static bool IsValidRotation(float value)
        {
            // Inclusive range -360 to 360; values are not normalized.
            return IsFinite(value) &&
                   value >= -MaxRotation &&
                   value <= MaxRotation;
        }

        public static bool IsValidSourceWireItemId(int wireItemId)
        {
            return wireItemId >= FirstExternalItemWireId &&
                   wireItemId < InvalidWireItemId;
        }

        /// <summary>
        /// ASCII letters, digits, '.', '-' and '_'; the ':' separator is handled by the callers.
        /// </summary>
        private static bool IsKeyChar(char c)
        {
            return (c >= 'a' && c <= 'z') ||
                   (c >= 'A' && c <= 'Z') ||
                   (c >= '0' && c <= '9') ||
                   c == '.' ||
                   c == '-' ||
                   c == '_';
        }

        /// <summary>
        /// A key needs 3 to 64 characters and exactly one ':' that is neither first nor last. "a:b"
        /// is the shortest valid key; "ab" is too short, "a:b:c" fails at the second colon, and
        /// ":ab" fails the final check.
        /// </summary>
        public static bool IsValidEffectKey(string key)
        {
            if (key == null || key.Length < KeyMin || key.Length > KeyMax) {
                return false;
            }
            int namespaceSeparators = 0;
            for (int i = 0; i < key.Length; i++) {
                char c = key[i];
                if (c == ':') {
                    if (namespaceSeparators != 0) {
                        return false;
                    }
                    namespaceSeparators++;
                } else if (!IsKeyChar(c)) {
                    return false;
                }
            }
            return namespaceSeparators == 1 &&
                   key[0] != ':' &&
                   key[key.Length - 1] != ':';
        }

        /// <summary>
        /// Applies the same rules to raw bytes without building a string. Bytes of 128 and up widen
        /// to chars outside every IsKeyChar range, so they are rejected.
        /// </summary>
        private static bool IsValidEffectKeyBytes(
            byte[] data,
            int offset,
            int length)
        {
            if (length < KeyMin || length > KeyMax) {
                return false;
            }
            int namespaceSeparators = 0;
            for (int i = 0; i < length; i++) {
                byte b = data[offset + i];
                if (b == (byte)':') {
                    if (namespaceSeparators != 0) {
                        return false;
                    }
                    namespaceSeparators++;
                } else if (!IsKeyChar((char)b)) {
                    return false;
                }
            }
            return namespaceSeparators == 1 &&
                   data[offset] != (byte)':' &&
                   data[offset + length - 1] != (byte)':';
        }

        /// <summary>
        /// Serializer-side check for a single record; a zero eventSeq is invalid because the relay
        /// never assigns 0.
        /// </summary>
        public static bool ValidRecord(Record record)
        {
            if (!IsValidSourceWireItemId(record.sourceWireItemId) ||
                record.eventSeq == 0 ||
                (record.flags & ~ValidFlagsMask) != 0 ||
                !IsValidOffset(record.offsetX) ||
                !IsValidOffset(record.offsetY) ||
                !IsValidOffset(record.offsetZ) ||
                !IsValidRotation(record.rotationZ))
            {
                return false;
            }
            return IsValidEffectKey(record.effectKey);
        }

        /// <summary>
        /// All multi-byte fields are little-endian, regardless of the host byte order.
        /// </summary>
        private static void WriteUInt16(byte[] dst, int offset, ushort value)
        {
            dst[offset] = (byte)value;
            dst[offset + 1] = (byte)(value >> 8);
        }

        private static void WriteUInt32(byte[] dst, int offset, uint value)
        {
            dst[offset] = (byte)value;
            dst[offset + 1] = (byte)(value >> 8);
            dst[offset + 2] = (byte)(value >> 16);
            dst[offset + 3] = (byte)(value >> 24);
        }
        /// <summary>
        /// Both fields share offset 0, so writing one and reading the other reinterprets the IEEE
        /// 754 bit pattern without converting the value.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(
            System.Runtime.InteropServices.LayoutKind.Explicit)]
        private struct FloatIntUnion
        {
            [System.Runtime.InteropServices.FieldOffset(0)]
            public float FloatValue;
            [System.Runtime.InteropServices.FieldOffset(0)]
            public uint UIntValue;
        }

        private static void WriteSingle(byte[] dst, int offset, float value)
        {
            FloatIntUnion u = new FloatIntUnion();
            u.FloatValue = value;
            WriteUInt32(dst, offset, u.UIntValue);
        }

        private static ushort ReadUInt16(byte[] src, int offset)
        {
            return (ushort)(src[offset] |
                            (src[offset + 1] << 8));
        }

        private static uint ReadUInt32(byte[] src, int offset)
        {
            // Each byte is widened to uint before shifting, so the top byte's shift by 24 stays
            // unsigned.
            return (uint)src[offset] |
                   ((uint)src[offset + 1] << 8) |
                   ((uint)src[offset + 2] << 16) |
                   ((uint)src[offset + 3] << 24);
        }

        private static float ReadSingle(byte[] src, int offset)
        {
            FloatIntUnion u = new FloatIntUnion();
            u.UIntValue = ReadUInt32(src, offset);
            // Any bit pattern comes back as-is, including NaN; the offset and rotation validators
            // reject such values afterwards.
            return u.FloatValue;
        }

        /// <summary>
        /// Written as start &lt;= Length - count rather than start + count &lt;= Length, so a large
        /// start cannot overflow the sum.
        /// </summary>
        private static bool IsValidPayloadRange(
            int ownerSlot,
            Record[] records,
            int start,
            int count,
            int revision)
        {
            return records != null &&
                   count > 0 &&
                   count <= MaxRecords &&
                   start >= 0 &&
                   start <= (int)records.Length - count &&
                   ownerSlot >= 0 &&
                   ownerSlot <= MaxOwnerSlot &&
                   revision >= 0 &&
                   revision <= Byte.MaxValue;
        }

        /// <summary>
        /// Requires a destination of exactly the packet's length. The header is written before the
        /// records are checked, so a false return can leave the destination partly overwritten.
        /// </summary>
        public static bool TryWritePacket(
            byte ownerSlot,
            Record[] records,
            int start,
            int count,
            byte revision,
            byte[] destination)
        {
            if (!IsValidPayloadRange(ownerSlot, records, start, count, revision) ||
                destination == null) {
                return false;
            }
            int packetLength = HeaderSize + RecordSize * count;
            if (destination.Length != packetLength) {
                return false;
            }

            WriteUInt32(destination, 0, PacketMagic);
            destination[4] = Message;
            // The cast is lossless because IsValidPayloadRange limits count to 1 to 12.
            destination[5] = (byte)count;
            destination[6] = ownerSlot;
            destination[7] = revision;

            for (int i = 0; i < count; i++) {
                Record record = records[start + i];
                // Every record is rechecked here, so a caller cannot serialize a record that the
                // reader would later reject.
                if (!ValidRecord(record)) {
                    return false;
                }

                int offset = HeaderSize + i * RecordSize;
                WriteUInt16(destination, offset, record.sourceWireItemId);
                destination[offset + 2] = record.flags;
                // A valid key has 3 to 64 characters, so its length fits one byte.
                destination[offset + 3] = (byte)record.effectKey.Length;
                WriteUInt32(destination, offset + 4, record.eventSeq);
                WriteSingle(destination, offset + 8, record.offsetX);
                WriteSingle(destination, offset + 12, record.offsetY);
                WriteSingle(destination, offset + 16, record.offsetZ);
                WriteSingle(destination, offset + 20, record.rotationZ);
                // Zeroed explicitly because the relay reuses destination buffers, and
                // ValidateRange rejects a nonzero reserved byte.
                for (int reserved = 0; reserved < 8; reserved++) {
                    destination[offset + 24 + reserved] = 0;
                }

                int keyByteCount = record.effectKey.Length;
                for (int keyByte = 0; keyByte < keyByteCount; keyByte++) {
                    // Keys that pass IsValidEffectKey are pure ASCII, so narrowing each char to a
                    // byte loses nothing.
                    destination[offset + KeyOffset + keyByte] =
                        (byte)record.effectKey[keyByte];
                }
                // Pads the rest of the 64-byte field with zeros, which the reader requires after
                // keyLength.
                for (int keyByte = keyByteCount;
                     keyByte < KeyMax;
                     keyByte++) {
                    destination[offset + KeyOffset + keyByte] = 0;
                }
            }
            return true;
        }

        /// <summary>
        /// Allocating form of TryWritePacket; it returns null instead of false.
        /// </summary>
        public static byte[] Build(byte ownerSlot,
                                   Record[] records,
                                   int start,
                                   int count,
                                   byte revision)
        {
            if (!IsValidPayloadRange(ownerSlot, records, start, count, revision)) {
                return null;
            }
            byte[] packet = new byte[HeaderSize + RecordSize * count];
            if (!TryWritePacket(
                    ownerSlot,
                    records,
                    start,
                    count,
                    revision,
                    packet)) {
                return null;
            }
            return packet;
        }

        public static bool Validate(byte[] data, byte revision)
        {
            // Treats the whole array as one packet, so trailing bytes after the last record make
            // it invalid.
            return data != null && ValidateRange(data, 0, data.Length, revision);
        }

        internal static bool ValidateRange(byte[] data,
                                           int start,
                                           int packetLength,
                                           byte revision)
        {
            // The minimum length test runs first, so the fixed header reads at start through start
            // + 7 stay within one header and one record.
            if (data == null ||
                packetLength < HeaderSize + RecordSize ||
                ReadUInt32(data, start) != PacketMagic ||
                data[start + 4] != Message ||
                data[start + 7] != revision ||
                data[start + 6] > MaxOwnerSlot) {
                return false;
            }
            // The count byte sets the exact required length: 2 records need 8 + 96 * 2 = 200
            // bytes, and 199 or 201 fails.
            int count = data[start + 5];
            if (count < 1 || count > MaxRecords) {
                return false;
            }
            if (packetLength != HeaderSize + RecordSize * count) {
                return false;
            }

            for (int i = 0; i < count; i++) {
                int offset = HeaderSize + i * RecordSize;
                ushort sourceId =
                    ReadUInt16(data, start + offset);
                byte flags = data[start + offset + 2];
                int keyLength = data[start + offset + 3];
                uint eventSeq = ReadUInt32(
                    data, start + offset + 4);
                float offsetX = ReadSingle(
                    data, start + offset + 8);
                float offsetY = ReadSingle(
                    data, start + offset + 12);
                float offsetZ = ReadSingle(
                    data, start + offset + 16);
                float rotation = ReadSingle(
                    data, start + offset + 20);

                // The same field rules as ValidRecord, applied to the decoded values before any
                // record is built.
                if (!IsValidSourceWireItemId(sourceId) ||
                    (flags & ~ValidFlagsMask) != 0 ||
                    eventSeq == 0 ||
                    !IsValidOffset(offsetX) ||
                    !IsValidOffset(offsetY) ||
                    !IsValidOffset(offsetZ) ||
                    !IsValidRotation(rotation) ||
                    keyLength < KeyMin ||
                    keyLength > KeyMax) {
                    return false;
                }
                // Nonzero reserved bytes fail validation, so each byte pattern read back is the
                // same one TryWritePacket emits.
                for (int reserved = 0; reserved < 8; reserved++) {
                    if (data[start + offset + 24 + reserved] != 0) {
                        return false;
                    }
                }
                int keyOffset = start + offset + KeyOffset;
                // The key must satisfy IsValidEffectKey's rules within its declared length.
                if (!IsValidEffectKeyBytes(
                        data,
                        keyOffset,
                        keyLength)) {
                    return false;
                }
                // Padding after the key must be zero, which rules out hidden bytes in the unused
                // part of the field.
                for (int padding = keyLength; padding < KeyMax; padding++) {
                    if (data[keyOffset + padding] != 0) {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Fills caller-owned arrays, with no per-record array allocation when a resolver is given.
        /// Any failure leaves ownerSlot and recordCount at 0.
        /// </summary>
        public static bool TryReadInto(byte[] data,
                                       byte revision,
                                       out byte ownerSlot,
                                       Record[] destination,
                                       out int recordCount,
                                       ICompatAttachedVfxResolver resolver,
                                       object[] resolvedPrefabs)
        {
            ownerSlot = 0;
            recordCount = 0;
            if (!Validate(data, revision)) {
                return false;
            }
            // Read at fixed offset 5 because this path always validates from position 0; Validate
            // has already limited it to 1 to 12.
            int count = data[5];
            // A destination, or a non-null prefab array, shorter than the packet's count fails the
            // read before anything is written.
            if (destination == null || destination.Length < count ||
                (resolvedPrefabs != null && resolvedPrefabs.Length < count)) {
                return false;
            }

            for (int i = 0; i < count; i++) {
                int offset = HeaderSize + i * RecordSize;
                int keyLength = data[offset + 3];
                string key = null;
                object prefab = null;
                if (resolver != null) {
                    // The resolver's boolean result is ignored; key and prefab are whatever it
                    // outputs. The relay treats a null prefab or an empty key as unregistered.
                    resolver.TryResolveKeyBytes(
                        data,
                        offset + KeyOffset,
                        keyLength,
                        out key,
                        out prefab);
                } else {
                    // Without a resolver the validated ASCII bytes widen directly to chars, and
                    // the prefab stays null.
                    char[] keyChars = new char[keyLength];
                    for (int k = 0; k < keyLength; k++) {
                        keyChars[k] = (char)data[offset + KeyOffset + k];
                    }
                    key = new string(keyChars);
                }
                Record record = new Record();
                record.sourceWireItemId = ReadUInt16(data, offset);
                record.flags = data[offset + 2];
                record.eventSeq = ReadUInt32(data, offset + 4);
                record.offsetX = ReadSingle(data, offset + 8);
                record.offsetY = ReadSingle(data, offset + 12);
                record.offsetZ = ReadSingle(data, offset + 16);
                record.rotationZ = ReadSingle(data, offset + 20);
                record.effectKey = key;
                destination[i] = record;
                if (resolvedPrefabs != null) {
                    resolvedPrefabs[i] = prefab;
                }
            }
            // Set only after every record has been decoded.
            ownerSlot = data[6];
            recordCount = count;
            return true;
        }

        /// <summary>
        /// Validates first so that the count byte is known to be 1 to 12 before the exact-size
        /// array is allocated; it passes no resolver, so keys are built from the raw bytes.
        /// </summary>
        public static bool TryRead(byte[] data,
                                   byte revision,
                                   out byte ownerSlot,
                                   out Record[] records)
        {
            ownerSlot = 0;
            records = null;
            if (!Validate(data, revision)) {
                return false;
            }
            int count = data[5];

            Record[] parsed = new Record[count];
            int parsedCount;
            if (!TryReadInto(
                    data,
                    revision,
                    out ownerSlot,
                    parsed,
                    out parsedCount,
                    null,
                    null)) {
                return false;
            }
            records = parsed;
            return true;
        }
    }
}
