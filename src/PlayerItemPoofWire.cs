/*
 * Packs 1 to 24 item-poof records for one owner slot into a packet with an 8-byte header and
 * 48-byte records, and parses them back. Build and TryReadRange both run ValidRecord, so a record
 * is held to the same rules on both sides. Validate and ValidateRange run the full parse and
 * discard the result. Names are limited to ASCII identifiers, so each character maps to exactly
 * one byte in the 24-byte name slot.
 */
using System;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer
{
    public static class PlayerItemPoofWire
    {
        public struct Record { public uint itemId; public uint eventSeq; public float x; public float y; public float z; public string field; }
        public const byte Message = 216;
        /// <summary>
        /// Record layout: itemId at 0, eventSeq at 4, name length at 8, three zero bytes at 9 to
        /// 11, x, y, z at 12 to 23, and the name at 24 to 47.
        /// </summary>
        public const int HeaderSize = 8;
        public const int RecordSize = 48;
        public const int NameMax = 24;
        public const int MaxRecords = 24;
        public const int MaxOwnerSlot = 3;
        private const int NameOffset = 24;

        public static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Identifier rule: the first character must be a letter or underscore, and later ones may
        /// also be digits. Example: "_item2" passes, "2item" fails.
        /// </summary>
        private static bool IsNameChar(char value, bool first)
        {
            if (first)
            {
                return (value >= 'a' && value <= 'z')
                    || (value >= 'A' && value <= 'Z')
                    || value == '_';
            }
            return (value >= 'a' && value <= 'z')
                || (value >= 'A' && value <= 'Z')
                || (value >= '0' && value <= '9')
                || value == '_';
        }

        /// <summary>
        /// Each byte maps to a char from 0 to 255, so any byte outside ASCII letters, digits and
        /// underscore fails.
        /// </summary>
        private static bool IsNameByte(byte value, bool first)
        {
            return IsNameChar((char)value, first);
        }

        /// <summary>
        /// A record needs nonzero ids, finite coordinates, and a name of 1 to 24 identifier
        /// characters.
        /// </summary>
        public static bool ValidRecord(Record record)
        {
            if (record.itemId == 0 || record.eventSeq == 0) return false;
            if (!Finite(record.x) || !Finite(record.y) || !Finite(record.z)) return false;
            var name = record.field;
            if (string.IsNullOrEmpty(name) || name.Length > NameMax) return false;
            for (var i = 0; i < name.Length; i++)
            {
                if (!IsNameChar(name[i], i == 0)) return false;
            }
            return true;
        }

        /// <summary>
        /// Encodes records[start] through records[start + count - 1]. Returns null for bad
        /// arguments or for any invalid record in that range.
        /// </summary>
        public static byte[] Build(byte ownerSlot, Record[] records, int start, int count, byte revision)
        {
            if (records == null || count <= 0 || count > MaxRecords) return null;
            // Keeps the slice inside the array. Example: with 10 records and count 4, start may be
            // 0 to 6.
            if (start < 0 || start > records.Length - count) return null;
            if (ownerSlot > MaxOwnerSlot) return null;
            // Example: count 3 gives 8 + 3 × 48 = 152 bytes.
            var data = new byte[HeaderSize + RecordSize * count];
            Array.Copy(BitConverter.GetBytes(1296520261u), 0, data, 0, 4);
            data[4] = Message;
            data[5] = (byte)count;
            data[6] = ownerSlot;
            data[7] = revision;
            for (var r = 0; r < count; r++)
            {
                var record = records[start + r];
                // One bad record makes the whole packet fail, even partway through.
                if (!ValidRecord(record)) return null;
                var offset = HeaderSize + r * RecordSize;
                Array.Copy(BitConverter.GetBytes(record.itemId), 0, data, offset, 4);
                Array.Copy(BitConverter.GetBytes(record.eventSeq), 0, data, offset + 4, 4);
                data[offset + 8] = (byte)record.field.Length;
                data[offset + 9] = 0;
                data[offset + 10] = 0;
                data[offset + 11] = 0;
                Array.Copy(BitConverter.GetBytes(record.x), 0, data, offset + 12, 4);
                Array.Copy(BitConverter.GetBytes(record.y), 0, data, offset + 16, 4);
                Array.Copy(BitConverter.GetBytes(record.z), 0, data, offset + 20, 4);
                // Name bytes past the length stay zero from allocation, which TryReadRange
                // requires.
                for (var i = 0; i < record.field.Length; i++) data[offset + NameOffset + i] = (byte)record.field[i];
            }
            return data;
        }

        public static bool Validate(byte[] data, byte revision)
        {
            return ValidateRange(data, 0, data == null ? 0 : data.Length, revision);
        }

        internal static bool ValidateRange(byte[] data, int packetOffset, int packetLength, byte revision)
        {
            byte unused;
            Record[] unusedRecords;
            return TryReadRange(data, packetOffset, packetLength, revision, out unused, out unusedRecords);
        }

        public static bool TryRead(byte[] data, byte revision, out byte ownerSlot, out Record[] records)
        {
            return TryReadRange(
                data,
                0,
                data == null ? 0 : data.Length,
                revision,
                out ownerSlot,
                out records);
        }

        private static bool TryReadRange(
            byte[] data,
            int packetOffset,
            int packetLength,
            byte revision,
            out byte ownerSlot,
            out Record[] records)
        {
            ownerSlot = 0;
            records = null;
            // At least one full record must be present.
            if (data == null || packetLength < HeaderSize + RecordSize) return false;
            if (BitConverter.ToUInt32(data, packetOffset) != 1296520261u) return false;
            if (data[packetOffset + 4] != Message) return false;
            if (data[packetOffset + 7] != revision) return false;
            if (data[packetOffset + 6] > MaxOwnerSlot) return false;
            var count = (int)data[packetOffset + 5];
            if (count < 1 || count > MaxRecords) return false;
            // The length must match the count exactly, so trailing bytes are rejected.
            if (packetLength != HeaderSize + RecordSize * count) return false;
            var parsed = new Record[count];
            for (var r = 0; r < count; r++)
            {
                var offset = HeaderSize + r * RecordSize;
                // The three bytes after the name length must be zero.
                if (data[packetOffset + offset + 9] != 0) return false;
                if (data[packetOffset + offset + 10] != 0) return false;
                if (data[packetOffset + offset + 11] != 0) return false;
                var length = (int)data[packetOffset + offset + 8];
                if (length < 1 || length > NameMax) return false;
                var name = new char[length];
                for (var i = 0; i < length; i++)
                {
                    var nameByte = data[packetOffset + offset + NameOffset + i];
                    if (!IsNameByte(nameByte, i == 0)) return false;
                    name[i] = (char)nameByte;
                }
                // Zero padding after the name is required, so each record has only one valid byte
                // form.
                for (var i = length; i < NameMax; i++)
                {
                    if (data[packetOffset + offset + NameOffset + i] != 0) return false;
                }
                var record = new Record {
                    itemId = BitConverter.ToUInt32(data, packetOffset + offset),
                    eventSeq = BitConverter.ToUInt32(data, packetOffset + offset + 4),
                    x = BitConverter.ToSingle(data, packetOffset + offset + 12),
                    y = BitConverter.ToSingle(data, packetOffset + offset + 16),
                    z = BitConverter.ToSingle(data, packetOffset + offset + 20),
                    field = new string(name)
                };
                // Rechecks the nonzero ids and finite coordinates that the byte checks above do
                // not cover.
                if (!ValidRecord(record)) return false;
                parsed[r] = record;
            }
            // The out values are set only on success. On any failure the caller gets slot 0 and
            // null records.
            ownerSlot = data[packetOffset + 6];
            records = parsed;
            return true;
        }
    }
}
