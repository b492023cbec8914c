/*
 * Packs burn volumes for one owner slot into a packet. The packet has an 8-byte header (fixed
 * constant, message byte, record count, owner slot, revision) followed by 1 to 41 records of 28
 * bytes, so the largest is 8 + 28·41 = 1156 bytes. Build serializes a window of a record array.
 * Validate, ValidateRange and TryRead all delegate to TryReadRange, so the accept rules live in
 * that one method.
 */
using System;

namespace EtgMultiplayer
{
    public static class PlayerBurnBurstWire
    {
        public const byte Message = 215; // bounded burn volumes
        public const int HeaderSize = 8;
        public const int RecordSize = 28;
        public const int MaxRecords = 41;
        public const int MaxOwnerSlot = 3;
        /// <summary>
        /// One volume: a nonzero event ID plus min and max corners. Nothing checks that min is less
        /// than or equal to max.
        /// </summary>
        public struct Record
        {
            public uint eventId;
            public float minX, minY, minZ, maxX, maxY, maxZ;
        }
        public static bool Finite(float value)
        { return !float.IsNaN(value) && !float.IsInfinity(value); }
        /// <summary>
        /// A record is valid when its event ID is nonzero and all six coordinates are finite.
        /// </summary>
        public static bool ValidRecord(Record record)
        {
            return record.eventId != 0 &&
                Finite(record.minX) && Finite(record.minY) && Finite(record.minZ) &&
                Finite(record.maxX) && Finite(record.maxY) && Finite(record.maxZ);
        }
        /// <summary>
        /// Serializes records[start .. start+count-1]. Returns null when records is null, count is
        /// outside 1–41, the window leaves the array, or ownerSlot is above 3. Writing the bound as
        /// start &gt; Length - count cannot overflow the way start + count could. Example: start 3
        /// and count 2 over 5 records passes (3 ≤ 5 − 2) and yields 8 + 56 = 64 bytes.
        /// </summary>
        public static byte[] Build(byte ownerSlot, Record[] records, int start, int count, byte revision)
        {
            if (records == null || count <= 0 || count > MaxRecords ||
                start < 0 || start > records.Length - count || ownerSlot > MaxOwnerSlot)
                return null;
            byte[] packet = new byte[HeaderSize + RecordSize * count];
            Array.Copy(BitConverter.GetBytes(1296520261u), 0, packet, 0, 4);
            packet[4] = Message;
            packet[5] = (byte)count;
            packet[6] = ownerSlot;
            packet[7] = revision;
            for (int i = 0; i < count; i++)
            {
                Record record = records[start + i];
                // One invalid record discards the whole partial packet and returns null.
                if (!ValidRecord(record)) return null;
                int at = HeaderSize + i * RecordSize;
                Array.Copy(BitConverter.GetBytes(record.eventId), 0, packet, at, 4);
                Array.Copy(BitConverter.GetBytes(record.minX), 0, packet, at + 4, 4);
                Array.Copy(BitConverter.GetBytes(record.minY), 0, packet, at + 8, 4);
                Array.Copy(BitConverter.GetBytes(record.minZ), 0, packet, at + 12, 4);
                Array.Copy(BitConverter.GetBytes(record.maxX), 0, packet, at + 16, 4);
                Array.Copy(BitConverter.GetBytes(record.maxY), 0, packet, at + 20, 4);
                Array.Copy(BitConverter.GetBytes(record.maxZ), 0, packet, at + 24, 4);
            }
            return packet;
        }
        public static bool Validate(byte[] data, byte revision)
        {
            // A null array is passed with length 0, which fails the minimum-length test instead of
            // throwing.
            return ValidateRange(data, 0, data == null ? 0 : data.Length, revision);
        }

        /// <summary>
        /// Runs the full parse and throws the parsed output away, so it costs as much as TryRead.
        /// </summary>
        internal static bool ValidateRange(
            byte[] data, int packetOffset, int packetLength, byte revision)
        {
            byte owner;
            Record[] records;
            return TryReadRange(data, packetOffset, packetLength, revision, out owner, out records);
        }
        public static bool TryRead(byte[] data, byte revision, out byte ownerSlot, out Record[] records)
        { return TryReadRange(data, 0, data == null ? 0 : data.Length, revision, out ownerSlot, out records); }

        /// <summary>
        /// The caller must ensure that packetOffset + packetLength lies within data, because reads
        /// index data directly at packetOffset.
        /// </summary>
        static bool TryReadRange(
            byte[] data, int packetOffset, int packetLength,
            byte revision, out byte ownerSlot, out Record[] records)
        {
            ownerSlot = 0;
            records = null;
            // Requires room for the header plus at least one record (36 bytes) before reading
            // header fields. The owner slot must be 0–3.
            if (data == null || packetLength < HeaderSize + RecordSize ||
                BitConverter.ToUInt32(data, packetOffset) != 1296520261u ||
                data[packetOffset + 4] != Message || data[packetOffset + 7] != revision ||
                data[packetOffset + 6] > MaxOwnerSlot)
                return false;
            int count = data[packetOffset + 5];
            // The count byte must be 1–41 and must match the length exactly. Example: count 2
            // needs exactly 64 bytes.
            if (count < 1 || count > MaxRecords ||
                packetLength != HeaderSize + RecordSize * count)
                return false;
            Record[] read = new Record[count];
            for (int i = 0; i < count; i++)
            {
                // Record offsets are relative to the packet start and are added to packetOffset on
                // every read.
                int at = HeaderSize + i * RecordSize;
                Record record;
                record.eventId = BitConverter.ToUInt32(data, packetOffset + at);
                record.minX = BitConverter.ToSingle(data, packetOffset + at + 4);
                record.minY = BitConverter.ToSingle(data, packetOffset + at + 8);
                record.minZ = BitConverter.ToSingle(data, packetOffset + at + 12);
                record.maxX = BitConverter.ToSingle(data, packetOffset + at + 16);
                record.maxY = BitConverter.ToSingle(data, packetOffset + at + 20);
                record.maxZ = BitConverter.ToSingle(data, packetOffset + at + 24);
                if (!ValidRecord(record)) return false;
                read[i] = record;
            }
            // The outputs are set only on success; every failure leaves ownerSlot 0 and records
            // null.
            ownerSlot = data[packetOffset + 6];
            records = read;
            return true;
        }
    }
}
