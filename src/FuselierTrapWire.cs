/*
 * Encodes one trap event as a 28-byte packet and decodes it back. ValidRecord is the single rule
 * set: Build refuses to encode a record that fails it, and TryReadSlice applies it again after
 * reading, so both directions agree on what a legal record is.
 */
using System;

namespace EtgMultiplayer
{
    // Spawn and destroy records name one ordinal; Clear is room-wide.
    public static class FuselierTrapWire
    {
        public const byte Message = 243;
        public const int HeaderSize = 8;
        public const int PacketSize = 28;

        public const byte KindSpawn = 1;
        public const byte KindDestroy = 2;
        public const byte KindClear = 3;
        public const byte KindSpawnPoof = 4;
        public const byte KindDestroyPoof = 5;

        /// <summary>
        /// After the 8-byte header, enemy sits at 8, ordinal at 10 and sequence at 12, followed by
        /// three floats at 16, 20 and 24.
        /// </summary>
        public struct Record
        {
            public byte kind;
            public ushort enemy;
            public ushort ordinal;
            public uint sequence;
            public float positionX;
            public float positionY;
            public float positionZ;
        }

        public static bool ValidRecord(Record record)
        {
            // Kinds 1 to 5 pass; kind 0 or 6 fails, and so does a zero sequence.
            if (record.kind < KindSpawn || record.kind > KindDestroyPoof
                || record.sequence == 0)
                return false;
            // A Clear record must carry ordinal 0, while every other kind needs a non-zero
            // ordinal. enemy is not range-checked.
            if (record.kind == KindClear) {
                if (record.ordinal != 0) return false;
            } else if (record.ordinal == 0) return false;
            return Finite(record.positionX) && Finite(record.positionY)
                && Finite(record.positionZ);
        }

        public static byte[] Build(byte revision, Record record)
        {
            // Returns null instead of a packet when the record is rejected, so callers must check
            // the result before sending.
            if (!ValidRecord(record)) return null;
            byte[] packet = new byte[PacketSize];
            Array.Copy(BitConverter.GetBytes(1296520261u), 0, packet, 0, 4);
            packet[4] = Message;
            packet[5] = record.kind;
            // Revision sits at byte 6 here, and byte 7 stays zero from allocation; the reader
            // requires both.
            packet[6] = revision;
            Array.Copy(BitConverter.GetBytes(record.enemy), 0, packet, 8, 2);
            Array.Copy(BitConverter.GetBytes(record.ordinal), 0, packet, 10, 2);
            Array.Copy(BitConverter.GetBytes(record.sequence), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(record.positionX), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(record.positionY), 0, packet, 20, 4);
            Array.Copy(BitConverter.GetBytes(record.positionZ), 0, packet, 24, 4);
            return packet;
        }

        public static bool TryRead(byte[] data, byte revision, out Record record)
        {
            return TryReadSlice(new PacketSlice(data), revision, out record);
        }

        private static bool TryReadSlice(PacketSlice data, byte revision,
            out Record record)
        {
            // Starting from a default record means a rejected packet never exposes partly decoded
            // fields.
            record = new Record();
            // Length must be exactly 28, and the header constant, message byte, revision and zero
            // padding are all checked before any field is decoded.
            if (data.Length != PacketSize
                || data.ReadUInt32(0) != 1296520261u
                || data[4] != Message || data[6] != revision || data[7] != 0)
                return false;
            Record decoded = new Record {
                kind = data[5],
                enemy = data.ReadUInt16(8),
                ordinal = data.ReadUInt16(10),
                sequence = data.ReadUInt32(12),
                positionX = data.ReadSingle(16),
                positionY = data.ReadSingle(20),
                positionZ = data.ReadSingle(24)
            };
            if (!ValidRecord(decoded)) return false;
            record = decoded;
            return true;
        }

        public static bool Valid(byte[] data, byte revision)
        {
            return ValidSlice(new PacketSlice(data), revision);
        }

        internal static bool ValidSlice(PacketSlice data, byte revision)
        {
            // The decoded record is discarded; only the accept or reject result is returned.
            Record ignored;
            return TryReadSlice(data, revision, out ignored);
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
