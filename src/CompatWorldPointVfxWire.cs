using System;

namespace EtgMultiplayer
{
    // Versioned 0x3F records of world-anchored VFX, sibling of CompatAttachedVfxWire.
    public static class CompatWorldPointVfxWire
    {
        public const byte Message = 0x3F;
        public const int HeaderSize = 8;
        /// <summary>
        /// Per-record layout: eventSeq at 0, x, y, z and rotZ at 4 to 19, key length at 20, three
        /// reserved zero bytes at 21 to 23, key from 24. KeyOffset plus KeyMax gives 24 + 48 = 72.
        /// </summary>
        public const int RecordSize = 72;
        public const int KeyOffset = 24;
        public const int KeyMin = 3;
        public const int KeyMax = 48;
        public const int MaxOwnerSlot = 3;
        /// <summary>
        /// Caps a packet at 8 + 72 * 16 = 1160 bytes, the size of a full attached-VFX packet. The
        /// count travels in a single header byte.
        /// </summary>
        public const int MaxRecords = 16;
        public const float MaxCoordinate = 10000.0f;
        public const float MaxRotation = 360.0f;

        /// <summary>
        /// Written and checked as the first four bytes, little-endian. A mismatch rejects the
        /// packet before any other field is trusted.
        /// </summary>
        private const uint PacketMagic = 1296520261u;

        public struct Record
        {
            public uint eventSeq;
            public float x;
            public float y;
            public float z;
            public float rotZ;
            public string stableKey;
        }

        public static bool IsFinite(float value)
        {
            return !Single.IsNaN(value) && !Single.IsInfinity(value);
        }

        private static bool IsValidCoordinate(float value)
        {
            return IsFinite(value) && value >= -MaxCoordinate && value <= MaxCoordinate;
        }

        private static bool IsValidRotation(float value)
        {
            return IsFinite(value) && value >= -MaxRotation && value <= MaxRotation;
        }

        private static bool IsKeyChar(char c)
        {
            return (c >= 'a' && c <= 'z') ||
                   (c >= 'A' && c <= 'Z') ||
                   (c >= '0' && c <= '9') ||
                   c == '.' || c == '-' || c == '_' || c == '/';
        }

        /// <summary>
        /// A stable key has 3 to 48 characters with exactly one ':' that is neither first nor
        /// last. Every other character is an ASCII letter, digit, '.', '-', '_' or '/', so
        /// "vanilla:vfx/loot_default_item_poof" passes. Being ASCII lets the writer store each char
        /// as one byte.
        /// </summary>
        public static bool IsValidStableKey(string key)
        {
            if (key == null || key.Length < KeyMin || key.Length > KeyMax) return false;
            int separators = 0;
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                if (c == ':') separators++;
                else if (!IsKeyChar(c)) return false;
            }
            return separators == 1 && key[0] != ':' && key[key.Length - 1] != ':';
        }

        /// <summary>Byte-level twin of IsValidStableKey, run on the packet before any string is built.</summary>
        private static bool IsValidStableKeyBytes(byte[] data, int offset, int length)
        {
            if (length < KeyMin || length > KeyMax) return false;
            int separators = 0;
            for (int i = 0; i < length; i++)
            {
                byte b = data[offset + i];
                if (b == (byte)':') separators++;
                else if (!IsKeyChar((char)b)) return false;
            }
            return separators == 1 && data[offset] != (byte)':' && data[offset + length - 1] != (byte)':';
        }

        /// <summary>
        /// Must accept only what ValidateRange accepts. eventSeq 0 is never valid.
        /// </summary>
        public static bool ValidRecord(Record record)
        {
            return record.eventSeq != 0 &&
                   IsValidCoordinate(record.x) &&
                   IsValidCoordinate(record.y) &&
                   IsValidCoordinate(record.z) &&
                   IsValidRotation(record.rotZ) &&
                   IsValidStableKey(record.stableKey);
        }

        /// <summary>
        /// Null when the slot, range or revision is out of bounds or any record is invalid.
        /// </summary>
        public static byte[] Build(byte ownerSlot, Record[] records, int start, int count, byte revision)
        {
            if (records == null || count < 1 || count > MaxRecords || start < 0 ||
                start > records.Length - count || ownerSlot > MaxOwnerSlot) return null;
            byte[] packet = new byte[HeaderSize + RecordSize * count];
            BitConverter.GetBytes(PacketMagic).CopyTo(packet, 0);
            packet[4] = Message;
            packet[5] = (byte)count;
            packet[6] = ownerSlot;
            packet[7] = revision;
            for (int i = 0; i < count; i++)
            {
                Record record = records[start + i];
                if (!ValidRecord(record)) return null;
                int offset = HeaderSize + i * RecordSize;
                BitConverter.GetBytes(record.eventSeq).CopyTo(packet, offset);
                BitConverter.GetBytes(record.x).CopyTo(packet, offset + 4);
                BitConverter.GetBytes(record.y).CopyTo(packet, offset + 8);
                BitConverter.GetBytes(record.z).CopyTo(packet, offset + 12);
                BitConverter.GetBytes(record.rotZ).CopyTo(packet, offset + 16);
                // Fits one byte because ValidRecord caps the key at KeyMax characters. Reserved
                // bytes and key padding stay zero from the fresh array.
                packet[offset + 20] = (byte)record.stableKey.Length;
                for (int k = 0; k < record.stableKey.Length; k++)
                    packet[offset + KeyOffset + k] = (byte)record.stableKey[k];
            }
            return packet;
        }

        /// <summary>
        /// revision must equal header byte 7 exactly. Packets from another revision are rejected.
        /// </summary>
        public static bool Validate(byte[] data, byte revision)
        {
            return data != null && ValidateRange(data, 0, data.Length, revision);
        }

        internal static bool ValidateRange(byte[] data, int start, int packetLength, byte revision)
        {
            if (data == null || start < 0 || packetLength < HeaderSize + RecordSize ||
                data.Length - start < packetLength ||
                BitConverter.ToUInt32(data, start) != PacketMagic ||
                data[start + 4] != Message ||
                data[start + 6] > MaxOwnerSlot ||
                data[start + 7] != revision) return false;
            int count = data[start + 5];
            // The length must match exactly, so trailing bytes and a short last record both fail.
            if (count < 1 || count > MaxRecords || packetLength != HeaderSize + RecordSize * count) return false;
            for (int i = 0; i < count; i++)
            {
                int offset = start + HeaderSize + i * RecordSize;
                int keyLength = data[offset + 20];
                if (BitConverter.ToUInt32(data, offset) == 0 ||
                    !IsValidCoordinate(BitConverter.ToSingle(data, offset + 4)) ||
                    !IsValidCoordinate(BitConverter.ToSingle(data, offset + 8)) ||
                    !IsValidCoordinate(BitConverter.ToSingle(data, offset + 12)) ||
                    !IsValidRotation(BitConverter.ToSingle(data, offset + 16)) ||
                    data[offset + 21] != 0 || data[offset + 22] != 0 || data[offset + 23] != 0 ||
                    !IsValidStableKeyBytes(data, offset + KeyOffset, keyLength)) return false;
                // Zero padding after the key gives each record a single accepted encoding.
                for (int padding = keyLength; padding < KeyMax; padding++)
                    if (data[offset + KeyOffset + padding] != 0) return false;
            }
            return true;
        }

        /// <summary>
        /// Fills destination for indices 0 to count-1; the out values stay zero on false.
        /// </summary>
        public static bool TryReadInto(byte[] data, byte revision, Record[] destination,
                                       out byte ownerSlot, out int recordCount)
        {
            ownerSlot = 0;
            recordCount = 0;
            if (!Validate(data, revision)) return false;
            int count = data[5];
            if (destination == null || destination.Length < count) return false;
            for (int i = 0; i < count; i++)
            {
                int offset = HeaderSize + i * RecordSize;
                int keyLength = data[offset + 20];
                char[] key = new char[keyLength];
                for (int k = 0; k < keyLength; k++) key[k] = (char)data[offset + KeyOffset + k];
                destination[i] = new Record
                {
                    eventSeq = BitConverter.ToUInt32(data, offset),
                    x = BitConverter.ToSingle(data, offset + 4),
                    y = BitConverter.ToSingle(data, offset + 8),
                    z = BitConverter.ToSingle(data, offset + 12),
                    rotZ = BitConverter.ToSingle(data, offset + 16),
                    stableKey = new string(key)
                };
            }
            ownerSlot = data[6];
            recordCount = count;
            return true;
        }
    }
}
