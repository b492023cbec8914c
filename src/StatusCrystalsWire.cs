/*
 * Packs status crystal records into one fixed-size message and then checks and reads them back.
 * Build writes an 8-byte header followed by 74-byte records. The header holds the same four-byte
 * magic as trail chunks, the message id, the record count, a zero byte and the revision.
 * ValidateRange checks the header, the exact length and each record's enumerations, flags, floats
 * and rotation. Read then decodes one record by index but checks nothing itself, so callers
 * validate first.
 */
using System.IO;

namespace EtgMultiplayer
{
    public static class StatusCrystalsWire
    {
        public const byte Message = 222;
        /// <summary>
        /// MaxRecords follows from the 1164-byte limit: 8 + 74 × 15 = 1118 fits, while 16 records
        /// would need 1192.
        /// </summary>
        public const int HeaderSize = 8, RecordSize = 74, MaxRecords = 15;
        /// <summary>
        /// Bit flags packed into one byte; FlagMask is their union, 1 + 2 + 4 + 8 + 16 + 32 = 63.
        /// </summary>
        public const byte Visible = 1, FlipX = 2, FlipY = 4, RendererAttached = 8,
            Perpendicular = 16, Active = 32, FlagMask = 63;

        /// <summary>
        /// Field order matches the wire order used by Build and Read; the struct's own memory
        /// layout plays no part.
        /// </summary>
        public struct Record
        {
            public ushort enemyId;
            public StatusCrystalKind kind;
            public byte resource;
            public uint instance, sequence;
            public StatusCrystalPhase phase;
            public byte flags;
            public ushort spriteId;
            public uint hostFrame;
            public float positionX, positionY, positionZ, rotationX, rotationY,
                rotationZ, rotationW, scaleX, scaleY, scaleZ, height;
            public byte red, green, blue, alpha;
            public int sortingLayerId;
            public short sortingOrder;
        }

        /// <summary>
        /// Writes records[start] through records[start + count - 1]; count is stored as one byte,
        /// and Validate refuses 0 or more than 15.
        /// </summary>
        public static byte[] Build(System.Collections.Generic.IList<Record> records,
            int start, int count, byte revision)
        {
            // The capacity equals the exact packet size, so the stream never grows.
            using (var stream = new MemoryStream(8 + RecordSize * count))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(0x4D475445u);
                writer.Write(Message);
                writer.Write((byte)count);
                writer.Write((byte)0);
                writer.Write(revision);
                for (int index = start; index < start + count; index++)
                {
                    Record item = records[index];
                    writer.Write(item.enemyId);
                    writer.Write((byte)item.kind);
                    writer.Write(item.resource);
                    writer.Write(item.instance);
                    writer.Write(item.sequence);
                    writer.Write((byte)item.phase);
                    writer.Write(item.flags);
                    writer.Write(item.spriteId);
                    writer.Write(item.hostFrame);
                    writer.Write(item.positionX); writer.Write(item.positionY); writer.Write(item.positionZ);
                    writer.Write(item.rotationX); writer.Write(item.rotationY); writer.Write(item.rotationZ); writer.Write(item.rotationW);
                    writer.Write(item.scaleX); writer.Write(item.scaleY); writer.Write(item.scaleZ);
                    writer.Write(item.height);
                    writer.Write(item.red); writer.Write(item.green); writer.Write(item.blue); writer.Write(item.alpha);
                    writer.Write(item.sortingLayerId);
                    writer.Write(item.sortingOrder);
                }
                return stream.ToArray();
            }
        }
        public static bool Validate(byte[] data, byte revision)
        {
            return ValidateRange(data, 0, data == null ? 0 : data.Length, revision);
        }
        internal static bool ValidateRange(byte[] data, int packetOffset,
            int packetLength, byte revision)
        {
            // The 1164-byte ceiling is the same one the trail chunks use.
            if (data == null || packetLength < HeaderSize || packetLength > 1164) return false;
            if (System.BitConverter.ToUInt32(data, packetOffset) != 0x4D475445u ||
                data[packetOffset + 4] != Message || data[packetOffset + 6] != 0 ||
                data[packetOffset + 7] != revision) return false;
            int records = data[packetOffset + 5];
            // The length must equal the header plus whole records exactly, so trailing or missing
            // bytes fail.
            if (records < 1 || records > MaxRecords ||
                packetLength != HeaderSize + RecordSize * records) return false;
            for (int index = 0; index < records; index++)
            {
                int at = HeaderSize + RecordSize * index;
                // Offsets within a record: 2 is kind (1-2), 3 resource (0-2), 4 instance and 8
                // sequence (both nonzero), 12 phase (1-3), 13 flags within FlagMask.
                if (data[packetOffset + at + 2] < 1 ||
                    data[packetOffset + at + 2] > 2 ||
                    data[packetOffset + at + 3] > 2 ||
                    System.BitConverter.ToUInt32(data, packetOffset + at + 4) == 0 ||
                    System.BitConverter.ToUInt32(data, packetOffset + at + 8) == 0 ||
                    data[packetOffset + at + 12] < 1 || data[packetOffset + at + 12] > 3 ||
                    (data[packetOffset + at + 13] & ~FlagMask) != 0) return false;
                // 44 bytes of floats at the fixed transform/height offset:
                // position, rotation, scale, height.
                for (int cursor = 20; cursor <= 60; cursor += 4)
                {
                    float value = System.BitConverter.ToSingle(data, packetOffset + at + cursor);
                    if (float.IsNaN(value) || float.IsInfinity(value)) return false;
                }
                // Offsets 32-44 hold the rotation quaternion, whose squared length must lie
                // between 0.99 and 1.01. Example: (0, 0, 0, 1) gives 1.0, while an all-zero
                // rotation gives 0 and fails.
                float rx = System.BitConverter.ToSingle(data, packetOffset + at + 32);
                float ry = System.BitConverter.ToSingle(data, packetOffset + at + 36);
                float rz = System.BitConverter.ToSingle(data, packetOffset + at + 40);
                float rw = System.BitConverter.ToSingle(data, packetOffset + at + 44);
                float length = rx * rx + ry * ry + rz * rz + rw * rw;
                if (length < .99f || length > 1.01f) return false;
            }
            return true;
        }
        public static Record Read(byte[] data, int index)
        {
            // Offsets are relative to the start of data, not to an offset, so this reads packets
            // passed on their own, as Validate checks them. The enum bytes are cast without range
            // checks.
            using (var stream = new MemoryStream(data, HeaderSize + index * RecordSize, RecordSize, false))
            using (var reader = new BinaryReader(stream))
            {
                var record = new Record();
                record.enemyId = reader.ReadUInt16(); record.kind = (StatusCrystalKind)reader.ReadByte();
                record.resource = reader.ReadByte(); record.instance = reader.ReadUInt32();
                record.sequence = reader.ReadUInt32(); record.phase = (StatusCrystalPhase)reader.ReadByte();
                record.flags = reader.ReadByte(); record.spriteId = reader.ReadUInt16();
                record.hostFrame = reader.ReadUInt32();
                record.positionX = reader.ReadSingle(); record.positionY = reader.ReadSingle(); record.positionZ = reader.ReadSingle();
                record.rotationX = reader.ReadSingle(); record.rotationY = reader.ReadSingle(); record.rotationZ = reader.ReadSingle(); record.rotationW = reader.ReadSingle();
                record.scaleX = reader.ReadSingle(); record.scaleY = reader.ReadSingle(); record.scaleZ = reader.ReadSingle();
                record.height = reader.ReadSingle();
                record.red = reader.ReadByte(); record.green = reader.ReadByte(); record.blue = reader.ReadByte(); record.alpha = reader.ReadByte();
                record.sortingLayerId = reader.ReadInt32(); record.sortingOrder = reader.ReadInt16();
                return record;
            }
        }
    }
}
