using System;

namespace EtgMultiplayer
{
    /// <summary>
    /// Message 206: the host's Bullet King toadie events, a batch of 12-byte records after an
    /// 8-byte header (magic, message, zero byte, record count, revision). A record holds the enemy
    /// id (u16), kind (1 dropped scepter, 2 lost hat), flags (bit 0: a direction follows), the hat's
    /// direction in thousandths (two i16) and a nonzero sequence.
    /// </summary>
    public static class BulletKingToadieWire
    {
        public const byte Message = 206;
        public const int HeaderSize = 8;
        public const int RecordSize = 12;
        public const int MaxRecords = 16;
        public const byte KindScepter = 1;
        public const byte KindHat = 2;
        public const byte FlagDirection = 1;
        /// <summary>Direction components travel in thousandths, so a unit vector stays within ±1000.</summary>
        public const float DirectionUnits = 1000f;
        private const uint PacketMagic = 1296520261u;

        public sealed class Record
        {
            public ushort Id;
            public byte Kind;
            public byte Flags;
            public short DirectionX;
            public short DirectionY;
            public uint Sequence;
        }

        public sealed class Batch
        {
            public Record[] Records = new Record[0];
        }

        /// <summary>The normal and the angry toadie are the enemies these events apply to.</summary>
        public static bool IsRegisteredGuid(string guid)
        {
            return EnemySubPartsWire.IsToadieGuid(guid);
        }

        public static bool HasDirection(byte flags)
        {
            return (flags & FlagDirection) != 0;
        }

        /// <summary>Example: 0.7071 gives 707. Values are clamped to ±1000.</summary>
        public static short QuantizeDirection(float value)
        {
            if (float.IsNaN(value)) return 0;
            return (short)Math.Max(-DirectionUnits, Math.Min(DirectionUnits,
                (float)Math.Round((double)(value * DirectionUnits))));
        }

        static bool ValidRecord(ushort id, byte kind, byte flags, short x, short y, uint sequence)
        {
            if ((kind != KindScepter && kind != KindHat) || (flags & ~FlagDirection) != 0 || sequence == 0) return false;
            if (!HasDirection(flags)) return x == 0 && y == 0;
            return x >= -DirectionUnits && x <= DirectionUnits && y >= -DirectionUnits && y <= DirectionUnits;
        }

        /// <summary>Null when the batch is empty, too long or holds an invalid record.</summary>
        public static byte[] Encode(Batch batch, byte revision)
        {
            if (batch == null || batch.Records == null || batch.Records.Length < 1 ||
                batch.Records.Length > MaxRecords) return null;
            byte[] data = new byte[HeaderSize + RecordSize * batch.Records.Length];
            BitConverter.GetBytes(PacketMagic).CopyTo(data, 0);
            data[4] = Message;
            data[6] = (byte)batch.Records.Length;
            data[7] = revision;
            for (int i = 0; i < batch.Records.Length; i++)
            {
                Record r = batch.Records[i];
                if (r == null || !ValidRecord(r.Id, r.Kind, r.Flags, r.DirectionX, r.DirectionY, r.Sequence)) return null;
                int o = HeaderSize + i * RecordSize;
                BitConverter.GetBytes(r.Id).CopyTo(data, o);
                data[o + 2] = r.Kind;
                data[o + 3] = r.Flags;
                BitConverter.GetBytes(r.DirectionX).CopyTo(data, o + 4);
                BitConverter.GetBytes(r.DirectionY).CopyTo(data, o + 6);
                BitConverter.GetBytes(r.Sequence).CopyTo(data, o + 8);
            }
            return data;
        }

        public static bool Valid(byte[] data, byte revision)
        {
            return data != null && ValidRange(data, 0, data.Length, revision);
        }

        public static bool ValidRange(byte[] data, int offset, int length, byte revision)
        {
            if (data == null || offset < 0 || length < HeaderSize + RecordSize || data.Length - offset < length ||
                BitConverter.ToUInt32(data, offset) != PacketMagic || data[offset + 4] != Message ||
                data[offset + 5] != 0 || data[offset + 7] != revision) return false;
            int count = data[offset + 6];
            // The length must match the count exactly, so short packets and trailing bytes both fail.
            if (count < 1 || count > MaxRecords || length != HeaderSize + RecordSize * count) return false;
            for (int i = 0; i < count; i++)
            {
                int o = offset + HeaderSize + i * RecordSize;
                if (!ValidRecord(BitConverter.ToUInt16(data, o), data[o + 2], data[o + 3],
                        BitConverter.ToInt16(data, o + 4), BitConverter.ToInt16(data, o + 6),
                        BitConverter.ToUInt32(data, o + 8))) return false;
            }
            return true;
        }

        public static bool TryRead(byte[] data, byte revision, out Batch batch)
        {
            batch = null;
            if (!Valid(data, revision)) return false;
            Record[] records = new Record[data[6]];
            for (int i = 0; i < records.Length; i++)
            {
                int o = HeaderSize + i * RecordSize;
                records[i] = new Record
                {
                    Id = BitConverter.ToUInt16(data, o),
                    Kind = data[o + 2],
                    Flags = data[o + 3],
                    DirectionX = BitConverter.ToInt16(data, o + 4),
                    DirectionY = BitConverter.ToInt16(data, o + 6),
                    Sequence = BitConverter.ToUInt32(data, o + 8)
                };
            }
            batch = new Batch { Records = records };
            return true;
        }
    }
}
