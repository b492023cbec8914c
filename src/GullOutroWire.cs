/*
 * Splits one enemy's frame of up to 102 sprite parts into packets of at most 23 fixed 48-byte
 * records behind a 16-byte header, and rebuilds the frame on the receiving side. Encode runs each
 * packet through Valid, the same check the receiver applies, so it returns null instead of
 * producing a packet that would be refused. An Assembler buffers the chunks of its newest sequence
 * and returns a Frame only when every chunk has arrived, with duplicate part ids rejected across
 * chunks.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    public static class GullOutroWire
    {
        public const byte Message = 183;
        /// <summary>
        /// A full packet is 16 + 23 × 48 = 1120 bytes.
        /// </summary>
        public const int HeaderSize = 16;
        public const int RecordSize = 48;
        public const int PerPacket = 23;
        public const int MaxParts = 102;
        public const float SampleInterval = 0.05f;

        /// <summary>
        /// Finite here also means within ±10000, so a very large but real value fails validation.
        /// </summary>
        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value)
                && Math.Abs(value) <= 10000f;
        }

        public static byte[][] Encode(Frame frame, byte revision)
        {
            // A zero sequence or too many parts yields null. An empty part list still yields one
            // header-only packet with zero records.
            if (frame == null || frame.Sequence == 0
                || frame.Parts == null || frame.Parts.Length > MaxParts)
                return null;
            // Ceiling division: 50 parts give (50 + 22) / 23 = 3 chunks, holding 23, 23 and 4
            // records.
            int partCount = Math.Max(1, (frame.Parts.Length + PerPacket - 1) / PerPacket);
            byte[][] chunks = new byte[partCount][];
            HashSet<byte> ids = new HashSet<byte>();
            for (int chunk = 0; chunk < partCount; chunk++)
            {
                int records = Math.Min(PerPacket, frame.Parts.Length - chunk * PerPacket);
                byte[] packet = new byte[HeaderSize + records * RecordSize];
                Array.Copy(BitConverter.GetBytes(1296520261u), packet, 4);
                packet[4] = Message;
                packet[5] = (byte)frame.Parts.Length;
                packet[6] = (byte)records;
                packet[7] = revision;
                Array.Copy(BitConverter.GetBytes(frame.Sequence), 0, packet, 8, 4);
                // Only two bytes of the enemy are written, at 12 and 13; chunk index and chunk
                // count follow at 14 and 15.
                Array.Copy(BitConverter.GetBytes(frame.Enemy), 0, packet, 12, 2);
                packet[14] = (byte)chunk;
                packet[15] = (byte)partCount;
                for (int record = 0; record < records; record++)
                {
                    Part part = frame.Parts[chunk * PerPacket + record];
                    /// <summary>
                    /// The id set spans all chunks, so ids must be unique across the whole frame. A
                    /// null part or a repeated id aborts the encode.
                    /// </summary>
                    if (part == null || !ids.Add(part.Id))
                        return null;
                    int offset = HeaderSize + record * RecordSize;
                    packet[offset] = part.Id;
                    packet[offset + 1] = part.Flags;
                    Array.Copy(BitConverter.GetBytes(part.Sprite), 0, packet, offset + 2, 2);
                    Array.Copy(BitConverter.GetBytes(part.Collection), 0, packet, offset + 4, 4);
                    /// <summary>
                    /// The nine floats fill record offsets 8 to 40 in this order, and Accept reads
                    /// them back from the same offsets.
                    /// </summary>
                    float[] values =
                    {
                        part.X, part.Y, part.Z, part.Angle, part.ScaleX,
                        part.ScaleY, part.SpriteScaleX, part.SpriteScaleY, part.Height
                    };
                    for (int i = 0; i < values.Length; i++)
                        Array.Copy(BitConverter.GetBytes(values[i]), 0, packet, offset + 8 + i * 4, 4);
                    packet[offset + 44] = part.R;
                    packet[offset + 45] = part.G;
                    packet[offset + 46] = part.B;
                    packet[offset + 47] = part.A;
                }
                // Because this runs Valid, Encode fails on anything the receiver would refuse,
                // such as an id of MaxParts or more, flag bits above the low five, a zero
                // collection, or an out-of-range float.
                if (!Valid(packet, revision))
                    return null;
                chunks[chunk] = packet;
            }
            return chunks;
        }

        public static bool Valid(byte[] packet, byte revision)
        {
            return packet != null && ValidRange(packet, 0, packet.Length, revision);
        }

        internal static bool ValidRange(byte[] packet, int offset, int length, byte revision)
        {
            // Every count is tied to the total in byte 5. The chunk count in byte 15 must equal
            // the ceiling of that total by 23, the index in byte 14 must be below it, and the
            // record count in byte 6 must be what that index holds. For example, total 50 at index
            // 2 must carry min(23, 50 - 46) = 4 records.
            if (length < HeaderSize || length > 1164
                || BitConverter.ToUInt32(packet, offset) != 1296520261u
                || packet[offset + 4] != Message || packet[offset + 5] > MaxParts
                || packet[offset + 6] > PerPacket || packet[offset + 7] != revision
                || length != HeaderSize + packet[offset + 6] * RecordSize
                || BitConverter.ToUInt32(packet, offset + 8) == 0
                || packet[offset + 15] != Math.Max(1, (packet[offset + 5] + PerPacket - 1) / PerPacket)
                || packet[offset + 14] >= packet[offset + 15]
                || packet[offset + 6] != Math.Min(PerPacket, packet[offset + 5] - packet[offset + 14] * PerPacket))
            {
                return false;
            }
            int first = offset + HeaderSize;
            // Within one packet, ids must differ and be below MaxParts, the top three flag bits
            // (mask 0xe0) must be clear, the collection must be non-zero, and all nine floats must
            // pass Finite. Sprite and colour bytes are not checked.
            for (int i = first; i < offset + length; i += RecordSize)
            {
                byte id = packet[i];
                for (int j = first; j < i; j += RecordSize)
                    if (packet[j] == id)
                        return false;
                if (id >= MaxParts || (packet[i + 1] & 0xe0) != 0
                    || BitConverter.ToUInt32(packet, i + 4) == 0)
                {
                    return false;
                }
                for (int field = 8; field <= 40; field += 4)
                    if (!Finite(BitConverter.ToSingle(packet, i + field)))
                        return false;
            }
            return true;
        }

        /// <summary>
        /// One record. To pass Valid, Flags may use only its low five bits, Collection must be
        /// non-zero, and every float must be finite and within ±10000.
        /// </summary>
        public sealed class Part
        {
            public byte Id;
            public byte Flags;
            public ushort Sprite;
            public uint Collection;
            public float X;
            public float Y;
            public float Z;
            public float Angle;
            public float ScaleX;
            public float ScaleY;
            public float SpriteScaleX;
            public float SpriteScaleY;
            public float Height;
            public byte R;
            public byte G;
            public byte B;
            public byte A;
        }

        /// <summary>
        /// Encode needs a non-zero Sequence, no more than MaxParts parts, and no null or repeated
        /// Id.
        /// </summary>
        public sealed class Frame
        {
            public ushort Enemy;
            public uint Sequence;
            public Part[] Parts;
        }

        public sealed class Assembler
        {
            /// <summary>
            /// sequence is the frame being gathered, and applied is the last sequence returned as a
            /// complete Frame.
            /// </summary>
            uint sequence;
            uint applied;
            ushort enemy;
            int total;
            byte[][] chunks;

            public Frame Accept(byte[] packet, byte revision)
            {
                if (!Valid(packet, revision))
                    return null;
                uint packetSequence = BitConverter.ToUInt32(packet, 8);
                ushort packetEnemy = BitConverter.ToUInt16(packet, 12);
                // Once anything has been buffered, packets for a different enemy are dropped, so
                // one assembler follows a single enemy.
                if (chunks != null && enemy != packetEnemy)
                    return null;
                if (!BossChildrenWire.IsNewer(packetSequence, applied))
                    return null;
                // A newer sequence drops any partly gathered older frame and allocates fresh slots
                // sized by its chunk count.
                if (packetSequence != sequence)
                {
                    if (!BossChildrenWire.IsNewer(packetSequence, sequence))
                        return null;
                    enemy = packetEnemy;
                    sequence = packetSequence;
                    total = packet[5];
                    chunks = new byte[packet[15]][];
                }
                // Chunks of one sequence must agree on total and count, and a repeated index is
                // dropped so it never overwrites the first copy.
                if (total != packet[5] || chunks.Length != packet[15] || chunks[packet[14]] != null)
                    return null;
                // The stored chunk is a clone, so the caller can reuse its buffer afterwards.
                chunks[packet[14]] = (byte[])packet.Clone();
                // Nothing is returned until every slot is filled, so whichever chunk arrives last
                // triggers assembly.
                foreach (byte[] chunk in chunks)
                    if (chunk == null)
                        return null;
                Part[] parts = new Part[total];
                HashSet<byte> ids = new HashSet<byte>();
                int collected = 0;
                foreach (byte[] chunk in chunks)
                {
                    for (int record = 0; record < chunk[6]; record++)
                    {
                        int offset = HeaderSize + record * RecordSize;
                        /// <summary>
                        /// Valid checked ids only within each packet; this set catches a repeat
                        /// across chunks and fails the whole frame.
                        /// </summary>
                        if (!ids.Add(chunk[offset])) return null;
                        parts[collected++] = new Part
                        {
                            Id = chunk[offset],
                            Flags = chunk[offset + 1],
                            Sprite = BitConverter.ToUInt16(chunk, offset + 2),
                            Collection = BitConverter.ToUInt32(chunk, offset + 4),
                            X = BitConverter.ToSingle(chunk, offset + 8),
                            Y = BitConverter.ToSingle(chunk, offset + 12),
                            Z = BitConverter.ToSingle(chunk, offset + 16),
                            Angle = BitConverter.ToSingle(chunk, offset + 20),
                            ScaleX = BitConverter.ToSingle(chunk, offset + 24),
                            ScaleY = BitConverter.ToSingle(chunk, offset + 28),
                            SpriteScaleX = BitConverter.ToSingle(chunk, offset + 32),
                            SpriteScaleY = BitConverter.ToSingle(chunk, offset + 36),
                            Height = BitConverter.ToSingle(chunk, offset + 40),
                            R = chunk[offset + 44],
                            G = chunk[offset + 45],
                            B = chunk[offset + 46],
                            A = chunk[offset + 47]
                        };
                    }
                }
                // From here on, packets must pass BossChildrenWire.IsNewer against this sequence
                // to be considered.
                applied = packetSequence;
                return new Frame { Enemy = enemy, Sequence = packetSequence, Parts = parts };
            }
        }
    }
}
