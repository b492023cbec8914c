/*
 * Splits a boss intro frame of up to 255 parts into packets, each a 20-byte header followed by at
 * most 17 fixed 64-byte records, and rebuilds frames on the receiving side. Encode fills the bytes
 * and then runs each packet through Valid. Any frame the receiver would reject therefore makes
 * Encode return null instead. Valid delegates to ValidRange, which checks the header against the
 * part total and applies per-kind rules on which slots must be zero, non-negative or finite. An
 * Assembler per enemy collects the packets of one sequence, clones them, and returns a Frame only
 * when all are present and no part id repeats.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    /// <summary>
    /// The boss intro is sent as numbered frames of parts, split across
    /// packets. The receiver buffers a whole frame, drops packets of any
    /// sequence that is not newer than the last applied one, and hands the
    /// frame on only once every packet of it has arrived.
    ///
    /// <para>
    /// Part kinds: 0 a sprite, 1 a particle (with age, seed and tilt),
    /// 2 an ambient screen composite, 3 a screen fade, 4 a spotlight.
    /// </para>
    /// </summary>
    public static class DragunIntroWire
    {
        /// <summary>
        /// Value of header byte 4; ValidRange rejects any packet whose byte 4 differs.
        /// </summary>
        public const byte Message = 187;

        /// <summary>
        /// Header layout: bytes 0-3 a fixed 32-bit tag, 4 the message byte, 5 flags, 6-7 total part
        /// count, 8-11 sequence, 12-13 enemy, 14 packet index, 15 packet count, 16-17 records in
        /// this packet, 18 revision, 19 zero.
        /// </summary>
        public const int HeaderSize = 20;
        /// <summary>
        /// Record layout: 0-1 id, 2 flags, 3 kind, 4-5 sprite, 6 layer, 7 zero, 8-11 collection,
        /// 12-47 nine floats from X to Height, 48-51 colour bytes, 52-63 particle tilt and depth
        /// scale.
        /// </summary>
        public const int RecordSize = 64;
        /// <summary>
        /// A full packet is 20 + 17 * 64 = 1108 bytes, the largest length ValidRange allows.
        /// </summary>
        public const int PerPacket = 17;
        /// <summary>
        /// 255 parts need at most ceil(255 / 17) = 15 packets, so the packet index and count both
        /// fit their single header bytes.
        /// </summary>
        public const int MaxParts = 255;
        /// <summary>
        /// The only flag bit allowed in header byte 5; a frame carrying it must have zero parts.
        /// </summary>
        public const byte End = 0x01;

        public const byte KindSprite = 0;
        public const byte KindParticle = 1;
        /// <summary>
        /// Stored in record byte 6 when a part has no draw layer; ValidRange accepts this value or
        /// one from 0 to 31.
        /// </summary>
        public const byte NoLayer = 0xff;
        public const byte KindAmbient = 2;
        public const byte KindFade = 3;
        public const byte KindSpotlight = 4;

        /// <summary>Sprite id of the whole-screen ambient quad.</summary>
        public const ushort ScreenAmbientId = 1;
        /// <summary>Sprite id of the screen fade.</summary>
        public const ushort ScreenFadeId = 2;

        public const string ParticleKeyPrefix = "particle/";

        /// <summary>
        /// True for a float that is neither NaN nor infinite and whose magnitude is at most 10000;
        /// both -10000 and 10000 pass.
        /// </summary>
        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= 10000f;
        }

        /// <summary>
        /// One drawable piece of the intro, mapped to a single 64-byte record; some kinds reuse
        /// slots, so not every field travels for every kind.
        /// </summary>
        public sealed class Part
        {
            public byte Kind;
            public ushort Id;
            public ushort Sprite;
            public byte Flags;
            public byte R, G, B, A;
            public uint Collection;
            /// <summary>
            /// Written to record offsets 12, 16, 20 and 24; for a spotlight the Angle at 24 must
            /// not be negative.
            /// </summary>
            public float X, Y, Z, Angle;
            public float ScaleX;
            public float ScaleY;
            /// <summary>
            /// For kind 1 these share slots 36 and 40 with the age and seed, so they are not sent
            /// as set; after decoding they hold the age and the seed's bits read as a float.
            /// </summary>
            public float SpriteScaleX;
            public float SpriteScaleY;
            /// <summary>
            /// Slot 44; it must be zero for particles, spotlights and screen composites.
            /// </summary>
            public float Height;
            /// <summary>Kind 1 only: the age of the particle's burst.</summary>
            public float Age;
            /// <summary>Kind 1 only: the host's per-part random seed.</summary>
            public uint Seed;

            /// <summary>Kind 1 only: the tilt angles and depth scale; other
            /// kinds send zeros.</summary>
            public float AngleX;
            public float AngleY;
            /// <summary>
            /// Decoded as 1 for every non-particle part, whose tail bytes are zero on the wire.
            /// </summary>
            public float ScaleZ = 1f;

            /// <summary>Draw layer, 0-31, or NoLayer.</summary>
            public byte Layer = NoLayer;
        }

        /// <summary>
        /// One numbered snapshot of the intro for one enemy; Sequence must be nonzero, and an Ended
        /// frame carries an empty Parts array.
        /// </summary>
        public sealed class Frame
        {
            public ushort Enemy;
            public uint Sequence;
            public bool Ended;
            public Part[] Parts;
        }

        /// <summary>
        /// Returns one byte array per packet, or null if the frame breaks a rule ValidRange
        /// enforces, repeats a part id, or holds a null part. Example: 40 parts give ceil(40 / 17)
        /// = 3 packets holding 17, 17 and 6 records, which are 1108, 1108 and 404 bytes long.
        /// </summary>
        public static byte[][] Encode(Frame frame, byte revision)
        {
            if (frame == null || frame.Sequence == 0 || frame.Parts == null ||
                frame.Parts.Length > MaxParts || (frame.Ended && frame.Parts.Length != 0)) return null;
            // Math.Max keeps an empty frame at one packet of 20 header bytes and no records, which
            // is how an ended frame travels.
            int packets = Math.Max(1, (frame.Parts.Length + PerPacket - 1) / PerPacket);
            byte[][] result = new byte[packets][];
            // Spans all packets, so an id repeated in a later packet also fails, matching the
            // Assembler's check across chunks.
            HashSet<ushort> ids = new HashSet<ushort>();
            for (int packet = 0; packet < packets; packet++)
            {
                int count = Math.Min(PerPacket, frame.Parts.Length - packet * PerPacket);
                byte[] bytes = new byte[HeaderSize + count * RecordSize];
                Array.Copy(BitConverter.GetBytes(1296520261u), bytes, 4);
                bytes[4] = Message;
                bytes[5] = frame.Ended ? End : (byte)0;
                Array.Copy(BitConverter.GetBytes((ushort)frame.Parts.Length), 0, bytes, 6, 2);
                Array.Copy(BitConverter.GetBytes(frame.Sequence), 0, bytes, 8, 4);
                Array.Copy(BitConverter.GetBytes(frame.Enemy), 0, bytes, 12, 2);
                bytes[14] = (byte)packet;
                bytes[15] = (byte)packets;
                Array.Copy(BitConverter.GetBytes((ushort)count), 0, bytes, 16, 2);
                // Byte 19 keeps its zero from allocation, which ValidRange requires.
                bytes[18] = revision;
                for (int i = 0; i < count; i++)
                {
                    Part part = frame.Parts[packet * PerPacket + i];
                    if (part == null || !ids.Add(part.Id)) return null;
                    int record = HeaderSize + i * RecordSize;
                    Array.Copy(BitConverter.GetBytes(part.Id), 0, bytes, record, 2);
                    bytes[record + 2] = part.Flags;
                    bytes[record + 3] = part.Kind;
                    Array.Copy(BitConverter.GetBytes(part.Sprite), 0, bytes, record + 4, 2);
                    Array.Copy(BitConverter.GetBytes(part.Collection), 0, bytes, record + 8, 4);
                    // Slot 36 carries the age for a particle, and slot 40 gets 0 here only to be
                    // overwritten with the seed below.
                    float[] values = { part.X, part.Y, part.Z, part.Angle, part.ScaleX, part.ScaleY,
                        part.Kind == KindParticle ? part.Age : part.SpriteScaleX,
                        part.Kind == KindParticle ? 0f : part.SpriteScaleY, part.Height };
                    for (int value = 0; value < values.Length; value++)
                        Array.Copy(BitConverter.GetBytes(values[value]), 0, bytes, record + 12 + value * 4, 4);
                    if (part.Kind == KindParticle)
                    {
                        // A particle's seed takes the sprite scale Y slot;
                        // its tilt fills the record's tail.
                        Array.Copy(BitConverter.GetBytes(part.Seed), 0, bytes, record + 40, 4);
                        Array.Copy(BitConverter.GetBytes(part.AngleX), 0, bytes, record + 52, 4);
                        Array.Copy(BitConverter.GetBytes(part.AngleY), 0, bytes, record + 56, 4);
                        Array.Copy(BitConverter.GetBytes(part.ScaleZ), 0, bytes, record + 60, 4);
                    }
                    // Layer and colour are written for every kind; the tail at 52-63 stays zeroed
                    // unless the part is a particle.
                    bytes[record + 6] = part.Layer;
                    bytes[record + 48] = part.R; bytes[record + 49] = part.G;
                    bytes[record + 50] = part.B; bytes[record + 51] = part.A;
                }
                // Running the receiver's check here catches non-finite or out-of-range floats, a
                // zero collection, bad flags and kind-specific slot rules before anything is sent.
                if (!Valid(bytes, revision)) return null;
                result[packet] = bytes;
            }
            return result;
        }

        public static bool Valid(byte[] packet, byte revision)
        {
            return packet != null && ValidRange(packet, 0, packet.Length, revision);
        }

        /// <summary>
        /// Checks one packet held at offset within a larger buffer, deriving what the header must
        /// say from the total. With 40 parts the packet count must be 3, and packet 2 must hold
        /// min(17, 40 - 34) = 6 records. Its length must then be 20 + 6 * 64 = 404.
        /// </summary>
        internal static bool ValidRange(byte[] packet, int offset, int length, byte revision)
        {
            if (length < HeaderSize || length > HeaderSize + PerPacket * RecordSize ||
                BitConverter.ToUInt32(packet, offset) != 1296520261u || packet[offset + 4] != Message ||
                (packet[offset + 5] & ~End) != 0 || packet[offset + 18] != revision || packet[offset + 19] != 0 ||
                BitConverter.ToUInt32(packet, offset + 8) == 0) return false;
            int total = BitConverter.ToUInt16(packet, offset + 6);
            int count = BitConverter.ToUInt16(packet, offset + 16);
            if (total > MaxParts || count > PerPacket || (((packet[offset + 5] & End) != 0) && total != 0) ||
                length != HeaderSize + count * RecordSize ||
                packet[offset + 15] != Math.Max(1, (total + PerPacket - 1) / PerPacket) || packet[offset + 14] >= packet[offset + 15] ||
                count != Math.Min(PerPacket, total - packet[offset + 14] * PerPacket)) return false;
            int start = offset + HeaderSize;
            for (int index = 0; index < count; index++)
            {
                int record = start + index * RecordSize;
                byte kind = packet[record + 3];
                if (kind != KindSprite && kind != KindParticle && kind != KindAmbient && kind != KindFade && kind != KindSpotlight) return false;
                ushort sprite = BitConverter.ToUInt16(packet, record + 4);
                ushort id = BitConverter.ToUInt16(packet, record);
                // Compares this id with every earlier record of the same packet; repeats across
                // packets are left to the Assembler.
                for (int previous = start; previous < record; previous += RecordSize)
                    if (BitConverter.ToUInt16(packet, previous) == id) return false;
                // Record flags may use only the low five bits, byte 7 must be zero, and the
                // collection must be nonzero for every kind.
                if ((packet[record + 2] & ~31) != 0 || (packet[record + 6] != NoLayer && packet[record + 6] > 31) ||
                    packet[record + 7] != 0 || BitConverter.ToUInt32(packet, record + 8) == 0) return false;
                // Particles need no sprite, an age at 36 that is finite and not negative, and zero
                // height.
                if (kind == KindParticle && (sprite != 0 || !Finite(BitConverter.ToSingle(packet, record + 36)) ||
                    BitConverter.ToSingle(packet, record + 36) < 0 ||
                    BitConverter.ToSingle(packet, record + 44) != 0)) return false;
                // Spotlights need no sprite, a non-negative Angle and ScaleX, and zeros in the
                // sprite scale Y and height slots.
                if (kind == KindSpotlight && (sprite != 0 || BitConverter.ToSingle(packet, record + 24) < 0 ||
                    BitConverter.ToSingle(packet, record + 28) < 0 || BitConverter.ToSingle(packet, record + 40) != 0 ||
                    BitConverter.ToSingle(packet, record + 44) != 0)) return false;
                if (kind == KindAmbient || kind == KindFade)
                {
                    // Screen composites carry no sprite and no height.
                    if (sprite != 0 || BitConverter.ToSingle(packet, record + 44) != 0) return false;
                    if (kind == KindAmbient && (BitConverter.ToSingle(packet, record + 28) != 0 ||
                        BitConverter.ToSingle(packet, record + 32) != 0)) return false;
                    if (kind == KindFade && (BitConverter.ToSingle(packet, record + 32) != 0 ||
                        BitConverter.ToSingle(packet, record + 36) != 0 ||
                        BitConverter.ToSingle(packet, record + 40) != 0)) return false;
                }
                // Checks the nine float slots at offsets 12 through 44 with Finite.
                for (int field = 12; field <= 44; field += 4)
                {
                    // A particle's seed sits at 40: raw bits, not a float.
                    if (kind == KindParticle && field == 40)
                        continue;
                    if (!Finite(BitConverter.ToSingle(packet, record + field)))
                        return false;
                }
                // Non-particle kinds are tested on raw bits, so a -0.0 in the tail fails even
                // though it equals zero as a float.
                for (int field = 52; field <= 60; field += 4)
                {
                    // A particle's tilt must be finite; every other kind sends zeros.
                    if (kind == KindParticle
                        ? !Finite(BitConverter.ToSingle(packet, record + field))
                        : BitConverter.ToUInt32(packet, record + field) != 0)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds frames for one enemy from packets that may arrive in any order. sequence is the
        /// frame being collected, applied is the last one returned, and chunks holds one cloned
        /// packet per index. Once a frame with the end flag is returned, every later call returns
        /// null.
        /// </summary>
        public sealed class Assembler
        {
            private readonly ushort enemy;
            private uint sequence;
            private uint applied;
            private int total;
            private bool ended;
            private byte[][] chunks;

            public Assembler(ushort enemy) { this.enemy = enemy; }

            /// <summary>
            /// Returns null until the packet that completes a frame arrives, then returns that
            /// frame.
            /// </summary>
            public Frame Accept(byte[] packet, byte revision)
            {
                if (ended || !Valid(packet, revision) || BitConverter.ToUInt16(packet, 12) != enemy) return null;
                uint sender = BitConverter.ToUInt32(packet, 8);
                // Drops packets of any sequence that BossChildrenWire.IsNewer does not rank after
                // the last returned one.
                if (!BossChildrenWire.IsNewer(sender, applied)) return null;
                // A newer sequence discards any half-collected frame; a packet older than the
                // frame being collected is dropped.
                if (sender != sequence)
                {
                    if (!BossChildrenWire.IsNewer(sender, sequence)) return null;
                    sequence = sender;
                    total = BitConverter.ToUInt16(packet, 6);
                    chunks = new byte[packet[15]][];
                }
                // For the packet that opened the buffer these match by construction; for later
                // packets they reject a header that disagrees with the first, or a repeated index.
                if (total != BitConverter.ToUInt16(packet, 6) || chunks.Length != packet[15] || chunks[packet[14]] != null) return null;

                // Cloned so the caller may reuse its buffer after Accept returns.
                chunks[packet[14]] = (byte[])packet.Clone();
                // A missing index means the frame is incomplete; the buffer is kept for the next
                // packet.
                foreach (byte[] chunk in chunks) if (chunk == null) return null;
                Part[] parts = new Part[total];
                HashSet<ushort> ids = new HashSet<ushort>();
                int index = 0;
                // Parts are laid out in packet index order, so the frame keeps the order Encode
                // used.
                foreach (byte[] chunk in chunks)
                {
                    for (int item = 0; item < BitConverter.ToUInt16(chunk, 16); item++)
                    {
                        int record = HeaderSize + item * RecordSize;
                        ushort id = BitConverter.ToUInt16(chunk, record);
                        // A repeated id rejects the whole frame, but every index stays filled, so
                        // further packets of this sequence fail the duplicate-index test until a
                        // newer sequence arrives.
                        if (!ids.Add(id)) return null;
                        parts[index++] = new Part
                        {
                            Id = id,
                            Kind = chunk[record + 3],
                            Flags = chunk[record + 2],
                            Sprite = BitConverter.ToUInt16(chunk, record + 4),
                            Collection = BitConverter.ToUInt32(chunk, record + 8),
                            X = BitConverter.ToSingle(chunk, record + 12),
                            Y = BitConverter.ToSingle(chunk, record + 16),
                            Z = BitConverter.ToSingle(chunk, record + 20),
                            Angle = BitConverter.ToSingle(chunk, record + 24),
                            ScaleX = BitConverter.ToSingle(chunk, record + 28),
                            ScaleY = BitConverter.ToSingle(chunk, record + 32),
                            SpriteScaleX = BitConverter.ToSingle(chunk, record + 36),
                            SpriteScaleY = BitConverter.ToSingle(chunk, record + 40),
                            Height = BitConverter.ToSingle(chunk, record + 44),
                            Age = chunk[record + 3] == KindParticle ? BitConverter.ToSingle(chunk, record + 36) : 0f,
                            // The seed rides past kind 1's age, in the sprite
                            // scale Y slot; no other kind reads it.
                            Seed = chunk[record + 3] == KindParticle ? BitConverter.ToUInt32(chunk, record + 40) : 0,
                            AngleX = BitConverter.ToSingle(chunk, record + 52),
                            AngleY = BitConverter.ToSingle(chunk, record + 56),
                            ScaleZ = chunk[record + 3] == KindParticle ? BitConverter.ToSingle(chunk, record + 60) : 1f,
                            R = chunk[record + 48], G = chunk[record + 49], B = chunk[record + 50], A = chunk[record + 51],
                            Layer = chunk[record + 6]
                        };
                    }
                }
                // applied advances only here, so a rejected or incomplete frame never moves it.
                applied = sender;
                // An ended frame has no parts and so a single packet, which makes the completing
                // packet's flag the frame's flag.
                ended = (packet[5] & End) != 0;
                return new Frame { Enemy = enemy, Sequence = sender, Ended = ended, Parts = parts };
            }
        }
    }
}
