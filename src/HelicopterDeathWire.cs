/*
 * Encodes and decodes message 247, a packet keyed by an enemy id that carries a nonzero sequence,
 * a position, angle, scale, height and visibility, followed by up to 16 records of kind frame,
 * shadow or effect. The header is 56 bytes long and starts with the same WireMagic as the heart
 * storage packets. Each record is 64 fixed bytes followed by a UTF-8 clip name, whose byte length
 * is stored in the record's byte 3. Encode runs ValidFrame before writing, and TryReadSlice
 * applies the same ValidFrameShape and ValidRecord rules while reading, so both ends enforce one
 * rule set. Valid and ValidSlice call TryReadSlice without a materialize buffer, which checks
 * every byte range but builds no Frame.
 */
using System;

namespace EtgMultiplayer
{
    public static class HelicopterDeathWire
    {
        public const byte Message = 247;
        /// <summary>
        /// These are the only three record kinds ValidRecord accepts, and each kind has its own
        /// allowed channel values below.
        /// </summary>
        public const byte FrameKind = 0, Shadow = 1, Effect = 2;
        public const byte ClipDeath = 1, ClipSink = 2;
        public const byte ShadowLocal = 1;
        public const byte EffectSmall = 1, EffectBig = 2;
        /// <summary>
        /// This is the only allowed frame flag, and a frame that sets it must carry zero records.
        /// </summary>
        public const byte EndFrame = 1;
        public const int HeaderSize = 56, RecordSize = 64, MaxRecords = 16;

        /// <summary>
        /// Holds the header values of one packet. Encode rejects a frame whose Records is null, and
        /// a successful TryRead always fills Records with an array of the packed count.
        /// </summary>
        public sealed class Frame
        {
            public ushort Enemy;
            public uint Sequence;
            /// <summary>
            /// Written to both byte 7 and byte 11. The reader rejects a packet whose two copies
            /// differ.
            /// </summary>
            public byte Flags;
            public float X, Y, Z, Angle, ScaleX, ScaleY, Height;
            public bool Visible;
            public uint StartedMs;
            public Record[] Records;
        }

        /// <summary>
        /// One record's 64-byte fixed part. The fields are written from record offset 12 onward,
        /// bytes 6-7 and 56-63 stay zero, and the clip bytes follow at offset 64.
        /// </summary>
        public struct Record
        {
            public byte kind, channel;
            public ushort source;
            public uint sequence;
            public float x, y, z, angle, scaleX, scaleY, height, age;
            public bool visible;
            /// <summary>
            /// A null clip is encoded as an empty string and read back as "".
            /// </summary>
            public string clip;
            public int frame;
            public float directionX, directionY;
        }

        public static byte[] Encode(Frame frame, byte revision)
        {
            // Returns null instead of throwing when the frame fails validation, a clip encodes to
            // more than 255 bytes, or the total size exceeds 1164 bytes. For example, two records
            // with clips "a" and "" give 56 + 65 + 64 = 185 bytes.
            if (!ValidFrame(frame)) return null;
            int size = HeaderSize;
            byte[][] clips = new byte[frame.Records.Length][];
            for (int i = 0; i < frame.Records.Length; i++)
            {
                string clip = frame.Records[i].clip ?? "";
                clips[i] = System.Text.Encoding.UTF8.GetBytes(clip);
                // The clip length is stored in one byte, so a UTF-8 form over 255 bytes cannot be
                // described. Multi-byte characters can push a clip of fewer than 255 chars past
                // this limit.
                if (clips[i].Length > 255) return null;
                size += RecordSize + clips[i].Length;
            }
            if (size > 1164) return null;
            byte[] data = new byte[size];
            Array.Copy(BitConverter.GetBytes(EtgMultiplayerHeartStorageWire.WireMagic), data, 4);
            data[4] = Message;
            data[5] = revision;
            data[6] = (byte)frame.Records.Length;
            data[7] = frame.Flags;
            Array.Copy(BitConverter.GetBytes(frame.Enemy), 0, data, 8, 2);
            data[10] = (byte)(frame.Visible ? 1 : 0);
            data[11] = frame.Flags;
            Array.Copy(BitConverter.GetBytes(frame.Sequence), 0, data, 12, 4);
            Array.Copy(BitConverter.GetBytes(frame.StartedMs), 0, data, 16, 4);
            WriteFloat(data, 20, frame.X);
            WriteFloat(data, 24, frame.Y);
            WriteFloat(data, 28, frame.Z);
            WriteFloat(data, 32, frame.Angle);
            WriteFloat(data, 36, frame.ScaleX);
            WriteFloat(data, 40, frame.ScaleY);
            WriteFloat(data, 44, frame.Height);
            // Records are packed back to back, so each one starts right after the previous
            // record's clip bytes.
            int offset = HeaderSize;
            for (int i = 0; i < frame.Records.Length; i++)
            {
                Record record = frame.Records[i];
                data[offset] = record.kind;
                data[offset + 1] = record.channel;
                data[offset + 2] = (byte)(record.visible ? 1 : 0);
                data[offset + 3] = (byte)clips[i].Length;
                Array.Copy(BitConverter.GetBytes(record.source), 0, data, offset + 4, 2);
                Array.Copy(BitConverter.GetBytes(record.sequence), 0, data, offset + 8, 4);
                WriteFloat(data, offset + 12, record.x);
                WriteFloat(data, offset + 16, record.y);
                WriteFloat(data, offset + 20, record.z);
                WriteFloat(data, offset + 24, record.angle);
                WriteFloat(data, offset + 28, record.scaleX);
                WriteFloat(data, offset + 32, record.scaleY);
                WriteFloat(data, offset + 36, record.height);
                WriteFloat(data, offset + 40, record.age);
                Array.Copy(BitConverter.GetBytes(record.frame), 0, data, offset + 44, 4);
                WriteFloat(data, offset + 48, record.directionX);
                WriteFloat(data, offset + 52, record.directionY);
                Array.Copy(clips[i], 0, data, offset + RecordSize, clips[i].Length);
                offset += RecordSize + clips[i].Length;
            }
            return data;
        }

        public static bool TryRead(byte[] data, byte revision, out Frame frame)
        {
            // The same array serves as both the slice and the materialize buffer, so clip strings
            // are decoded from the bytes the slice reads.
            return TryReadSlice(new PacketSlice(data), revision, data, out frame);
        }

        static bool TryReadSlice(PacketSlice data, byte revision, byte[] materialize, out Frame frame)
        {
            frame = null;
            // Header checks: the magic, the message id, the revision, a count of at most 16,
            // matching flag copies at bytes 7 and 11, and a nonzero sequence.
            if (data.Length < HeaderSize || data.ReadUInt32(0) != EtgMultiplayerHeartStorageWire.WireMagic || data[4] != Message
                || data[5] != revision || data[6] > MaxRecords || data[11] != data[7] || data.ReadUInt32(12) == 0)
                return false;
            int count = data[6];
            float x = data.ReadSingle(20), y = data.ReadSingle(24), z = data.ReadSingle(28), angle = data.ReadSingle(32),
                scaleX = data.ReadSingle(36), scaleY = data.ReadSingle(40), height = data.ReadSingle(44);
            if (!ValidFrameShape(data[7], count, x, y, z, angle, scaleX, scaleY, height))
                return false;
            // Without a materialize buffer nothing is allocated, and every check below still runs,
            // which is what ValidSlice relies on.
            Frame parsed = materialize == null ? null : new Frame
            {
                Enemy = data.ReadUInt16(8),
                Sequence = data.ReadUInt32(12),
                Flags = data[7],
                StartedMs = data.ReadUInt32(16),
                X = x, Y = y, Z = z, Angle = angle, ScaleX = scaleX, ScaleY = scaleY, Height = height,
                Visible = data[10] != 0,
                Records = new Record[count]
            };
            int offset = HeaderSize;
            for (int index = 0; index < count; index++)
            {
                // Both the fixed part and the clip are bounds-checked before they are read, so a
                // truncated packet returns false instead of throwing.
                if (offset + RecordSize > data.Length) return false;
                int clipBytes = data[offset + 3];
                if (offset + RecordSize + clipBytes > data.Length) return false;
                Record record = new Record
                {
                    kind = data[offset],
                    channel = data[offset + 1],
                    visible = data[offset + 2] != 0,
                    source = data.ReadUInt16(offset + 4),
                    sequence = data.ReadUInt32(offset + 8),
                    x = data.ReadSingle(offset + 12),
                    y = data.ReadSingle(offset + 16),
                    z = data.ReadSingle(offset + 20),
                    angle = data.ReadSingle(offset + 24),
                    scaleX = data.ReadSingle(offset + 28),
                    scaleY = data.ReadSingle(offset + 32),
                    height = data.ReadSingle(offset + 36),
                    age = data.ReadSingle(offset + 40),
                    frame = data.ReadInt32(offset + 44),
                    directionX = data.ReadSingle(offset + 48),
                    directionY = data.ReadSingle(offset + 52)
                };
                if (!ValidRecord(record)) return false;
                if (parsed != null)
                {
                    // The clip is decoded from materialize at the slice's offsets, so materialize
                    // must hold the same bytes the slice covers.
                    record.clip = clipBytes == 0 ? "" : System.Text.Encoding.UTF8.GetString(materialize, offset + RecordSize, clipBytes);
                    parsed.Records[index] = record;
                }
                offset += RecordSize + clipBytes;
            }
            // The records must end exactly at the packet end, so any trailing bytes reject the
            // packet.
            if (offset != data.Length) return false;
            frame = parsed;
            return true;
        }

        public static bool Valid(byte[] data, byte revision)
        {
            return ValidSlice(new PacketSlice(data), revision);
        }

        internal static bool ValidSlice(PacketSlice data, byte revision)
        {
            Frame parsed;
            // The out frame is always null here because no materialize buffer is given, so only
            // the return value matters.
            return TryReadSlice(data, revision, null, out parsed);
        }

        static bool ValidFrame(Frame frame)
        {
            // A frame needs a nonzero sequence and a non-null Records array, and every record must
            // pass ValidRecord.
            if (frame == null || frame.Sequence == 0 || frame.Records == null
                || !ValidFrameShape(frame.Flags, frame.Records.Length, frame.X, frame.Y, frame.Z, frame.Angle,
                    frame.ScaleX, frame.ScaleY, frame.Height))
                return false;
            for (int i = 0; i < frame.Records.Length; i++)
                if (!ValidRecord(frame.Records[i])) return false;
            return true;
        }

        static bool ValidFrameShape(byte flags, int count, float x, float y, float z, float angle,
            float scaleX, float scaleY, float height)
        {
            // For example, flags 1 with 0 records passes, flags 1 with 2 records fails, and flags
            // 2 fails in every case.
            return count <= MaxRecords && (flags & ~EndFrame) == 0 && ((flags & EndFrame) == 0 || count == 0)
                && Finite(x) && Finite(y) && Finite(z) && Finite(angle) && Finite(scaleX) && Finite(scaleY) && Finite(height);
        }

        static bool ValidRecord(Record record)
        {
            // The clip check counts chars, while Encode separately checks the encoded byte count
            // against the same 255 limit.
            if (record.kind > Effect || record.sequence == 0 || record.frame < 0
                || !Finite(record.x) || !Finite(record.y) || !Finite(record.z) || !Finite(record.angle)
                || !Finite(record.scaleX) || !Finite(record.scaleY) || !Finite(record.height)
                || !Finite(record.age) || !Finite(record.directionX) || !Finite(record.directionY)
                || (record.clip != null && record.clip.Length > 255)) return false;
            // A frame record may use ClipDeath or ClipSink, a shadow record only ShadowLocal, and
            // an effect record EffectSmall or EffectBig.
            if (record.kind == FrameKind) return record.channel == ClipDeath || record.channel == ClipSink;
            if (record.kind == Shadow) return record.channel == ShadowLocal;
            return record.channel == EffectSmall || record.channel == EffectBig;
        }

        static bool Finite(float value)
        {
            // Rejects NaN, infinities and any magnitude above 100000. For example, 1e6 fails.
            return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= 100000f;
        }

        static void WriteFloat(byte[] data, int at, float value)
        {
            // BitConverter writes the float in the machine's native byte order.
            Array.Copy(BitConverter.GetBytes(value), 0, data, at, 4);
        }
    }
}
