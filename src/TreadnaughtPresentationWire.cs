/*
 * Turns per-enemy presentation frames, made of particle entries and up to eight sprites, into a
 * fixed-layout byte packet and parses them back. ValidFrame is the shared gate: Encode runs it
 * before writing, TryReadRange runs it after the structural parse, and Replay.Accept runs it
 * before storing, so a frame that breaks its rules is never encoded, returned or kept. PathsHash
 * binds the particle list to a header checksum that ValidFrame recomputes. Replay keeps the newest
 * frame per enemy id by sequence number, and Fresh decides whether a stored time is still recent.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EtgMultiplayer
{
    public static class TreadnaughtPresentationWire
    {
        public const byte Message = 213;
        public const byte Flyer = 1;
        public const byte Pop = 2;
        /// <summary>
        /// Particle flags may use only these three low bits; ValidFrame rejects any other bit.
        /// </summary>
        public const byte Emission = 0x01;
        public const byte Render = 0x02;
        public const byte Active = 0x04;
        /// <summary>
        /// A particle record holds Path 4, Component 2, Flags 1, one zero pad byte and Resource 4;
        /// a sprite record is 49 bytes of fields plus three zero pad bytes.
        /// </summary>
        public const int HeaderSize = 24;
        public const int ParticleSize = 12;
        public const int SpriteSize = 52;
        /// <summary>
        /// Both counts are written as single header bytes, and these caps keep them well inside
        /// that range.
        /// </summary>
        public const int MaxParticles = 24;
        public const int MaxSprites = 8;
        public const int MaxOwners = 32;
        public const float SampleInterval = 0.05f;
        /// <summary>
        /// Used by Fresh as the largest age, in the caller's time units, that still counts as
        /// recent.
        /// </summary>
        public const float StaleAfter = 0.35f;

        public sealed class Particle
        {
            public uint Path;
            public ushort Component;
            public byte Flags;
            public uint Resource;
        }

        public sealed class Sprite
        {
            public uint Id;
            public uint Collection;
            public ushort Frame;
            public byte Kind;
            public byte Flags;
            public float X;
            public float Y;
            public float Z;
            public float Angle;
            /// <summary>
            /// Defaults give identity scale and opaque white tint when a sender leaves them unset.
            /// </summary>
            public float ScaleX = 1f;
            public float ScaleY = 1f;
            public float Height;
            public byte R = 255;
            public byte G = 255;
            public byte B = 255;
            public byte A = 255;
            public uint Material;
            public byte Layer;
        }

        public sealed class Frame
        {
            public ushort Enemy;
            public uint Sequence;
            public uint PathHash;
            /// <summary>
            /// Must equal Particles.Length, and PathHash must equal PathsHash(Particles), or
            /// ValidFrame rejects the frame.
            /// </summary>
            public ushort PathCount;
            public Particle[] Particles = new Particle[0];
            public Sprite[] Sprites = new Sprite[0];
        }

        /// <summary>FNV-1a key of a text; 0 only for empty text.</summary>
        public static uint Key(string text)
        {
            // Null and empty text both give 0.
            if (string.IsNullOrEmpty(text)) return 0u;
            uint value = 2166136261u;
            foreach (byte b in Encoding.UTF8.GetBytes(text)) value = (value ^ b) * 16777619u;
            // A real hash of 0 is moved to 1, so 0 stays reserved for empty text, and ValidFrame
            // treats 0 as missing for Path and Resource.
            return value == 0u ? 1u : value;
        }

        /// <summary>
        /// Path fills the high bits and Component the low 16, so each (Path, Component) pair gives
        /// a distinct value.
        /// </summary>
        private static ulong Identity(Particle part) { return ((ulong)part.Path << 16) | part.Component; }

        public static uint PathsHash(Particle[] parts)
        {
            if (parts == null) return 0u;
            List<Particle> ordered = new List<Particle>(parts);
            // A null entry yields 0, which ValidFrame never accepts as a PathHash.
            if (ordered.Contains(null)) return 0u;
            // Sorting by identity makes the hash independent of particle order, so the same set in
            // any order gives the same value.
            ordered.Sort((a, b) => Identity(a).CompareTo(Identity(b)));
            uint value = 2166136261u;
            foreach (Particle part in ordered)
                foreach (byte b in BitConverter.GetBytes(Identity(part)))
                    value = (value ^ b) * 16777619u;
            return value == 0u ? 1u : value;
        }

        /// <summary>
        /// Rejects NaN, infinities and any magnitude above the limit.
        /// </summary>
        private static bool Finite(float value, float limit) { return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= limit; }

        public static bool ValidFrame(Frame frame)
        {
            // Header-level checks run first; PathHash is recomputed from the particles, not
            // trusted as sent.
            if (frame == null || frame.Sequence == 0u || frame.Particles == null || frame.Sprites == null || frame.Particles.Length > MaxParticles || frame.Sprites.Length > MaxSprites || frame.PathCount != frame.Particles.Length || frame.PathHash == 0u || frame.PathHash != PathsHash(frame.Particles)) return false;
            HashSet<ulong> paths = new HashSet<ulong>();
            foreach (Particle part in frame.Particles)
                if (part == null || part.Path == 0u || part.Resource == 0u || part.Component > 23 || (part.Flags & ~0x07) != 0 || !paths.Add(Identity(part))) return false;
            HashSet<uint> ids = new HashSet<uint>();
            foreach (Sprite sprite in frame.Sprites)
            {
                // Sprite ids must be unique within a frame, Kind must be Flyer or Pop, flags fit
                // in four bits and each float stays finite within its own bound.
                if (sprite == null || !ids.Add(sprite.Id) || sprite.Collection == 0u || sprite.Material == 0u || sprite.Kind != Flyer && sprite.Kind != Pop || (sprite.Flags & ~0x0F) != 0 || sprite.Layer > 31 || !Finite(sprite.X, 10000f) || !Finite(sprite.Y, 10000f) || !Finite(sprite.Z, 10000f) || !Finite(sprite.Angle, 360f) || !Finite(sprite.ScaleX, 16f) || !Finite(sprite.ScaleY, 16f) || !Finite(sprite.Height, 128f)) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns null for a frame that fails ValidFrame; for example, 2 particles and 1 sprite
        /// give 24 + 2*12 + 52 = 100 bytes.
        /// </summary>
        public static byte[] Encode(Frame frame, byte revision)
        {
            if (!ValidFrame(frame)) return null;
            byte[] data = new byte[HeaderSize + ParticleSize * frame.Particles.Length + SpriteSize * frame.Sprites.Length];
            // Header bytes 5, 15, 22 and 23 are left zero because the reader requires them to be
            // zero.
            Put(data, 0, BitConverter.GetBytes(0x4D475445u)); data[4] = Message; data[6] = (byte)frame.Particles.Length; data[7] = revision;
            Put(data, 8, BitConverter.GetBytes(frame.Sequence)); Put(data, 12, BitConverter.GetBytes(frame.Enemy)); data[14] = (byte)frame.Sprites.Length;
            Put(data, 16, BitConverter.GetBytes(frame.PathHash)); Put(data, 20, BitConverter.GetBytes(frame.PathCount));
            int offset = HeaderSize;
            foreach (Particle part in frame.Particles)
            {
                Put(data, offset, BitConverter.GetBytes(part.Path)); Put(data, offset + 4, BitConverter.GetBytes(part.Component)); data[offset + 6] = part.Flags; Put(data, offset + 8, BitConverter.GetBytes(part.Resource));
                offset += ParticleSize;
            }
            foreach (Sprite sprite in frame.Sprites)
            {
                Put(data, offset, BitConverter.GetBytes(sprite.Id)); Put(data, offset + 4, BitConverter.GetBytes(sprite.Collection)); Put(data, offset + 8, BitConverter.GetBytes(sprite.Frame));
                data[offset + 10] = sprite.Kind; data[offset + 11] = sprite.Flags;
                float[] floats = { sprite.X, sprite.Y, sprite.Z, sprite.Angle, sprite.ScaleX, sprite.ScaleY, sprite.Height };
                // The seven floats fill bytes 12 to 39 of the sprite record, in the same order the
                // reader takes them.
                for (int index = 0; index < floats.Length; index++) Put(data, offset + 12 + index * 4, BitConverter.GetBytes(floats[index]));
                data[offset + 40] = sprite.R; data[offset + 41] = sprite.G; data[offset + 42] = sprite.B; data[offset + 43] = sprite.A;
                // Bytes 49 to 51 stay zero as padding, which TryReadRange checks.
                Put(data, offset + 44, BitConverter.GetBytes(sprite.Material)); data[offset + 48] = sprite.Layer;
                offset += SpriteSize;
            }
            return data;
        }
        private static void Put(byte[] data, int at, byte[] value) { Array.Copy(value, 0, data, at, value.Length); }

        public static bool TryRead(byte[] data, byte revision, out Frame frame) { return TryReadRange(data, 0, data == null ? 0 : data.Length, revision, out frame); }

        /// <summary>
        /// Parses a packet starting at packetOffset and returns true only when both the byte layout
        /// and ValidFrame pass; frame is null on any failure.
        /// </summary>
        private static bool TryReadRange(byte[] data, int packetOffset, int packetLength, byte revision, out Frame frame)
        {
            frame = null;
            // The length must match the header counts exactly, so trailing or missing bytes fail;
            // the revision byte must equal the caller's, so mismatched revisions never parse.
            if (data == null || packetLength < HeaderSize || BitConverter.ToUInt32(data, packetOffset) != 0x4D475445u || data[packetOffset + 4] != Message || data[packetOffset + 5] != 0 || data[packetOffset + 7] != revision || data[packetOffset + 15] != 0 || data[packetOffset + 22] != 0 || data[packetOffset + 23] != 0 || data[packetOffset + 6] > MaxParticles || data[packetOffset + 14] > MaxSprites || packetLength != HeaderSize + data[packetOffset + 6] * ParticleSize + data[packetOffset + 14] * SpriteSize) return false;
            Frame result = new Frame{Sequence = BitConverter.ToUInt32(data, packetOffset + 8), Enemy = BitConverter.ToUInt16(data, packetOffset + 12), PathHash = BitConverter.ToUInt32(data, packetOffset + 16), PathCount = BitConverter.ToUInt16(data, packetOffset + 20), Particles = new Particle[data[packetOffset + 6]], Sprites = new Sprite[data[packetOffset + 14]]};
            int offset = HeaderSize;
            for (int index = 0; index < result.Particles.Length; index++)
            {
                // The pad byte of each particle record must be zero.
                if (data[packetOffset + offset + 7] != 0) return false;
                result.Particles[index] = new Particle{Path = BitConverter.ToUInt32(data, packetOffset + offset), Component = BitConverter.ToUInt16(data, packetOffset + offset + 4), Flags = data[packetOffset + offset + 6], Resource = BitConverter.ToUInt32(data, packetOffset + offset + 8)};
                offset += ParticleSize;
            }
            for (int index = 0; index < result.Sprites.Length; index++)
            {
                if (data[packetOffset + offset + 49] != 0 || data[packetOffset + offset + 50] != 0 || data[packetOffset + offset + 51] != 0) return false;
                result.Sprites[index] = new Sprite{Id = BitConverter.ToUInt32(data, packetOffset + offset), Collection = BitConverter.ToUInt32(data, packetOffset + offset + 4), Frame = BitConverter.ToUInt16(data, packetOffset + offset + 8), Kind = data[packetOffset + offset + 10], Flags = data[packetOffset + offset + 11], X = BitConverter.ToSingle(data, packetOffset + offset + 12), Y = BitConverter.ToSingle(data, packetOffset + offset + 16), Z = BitConverter.ToSingle(data, packetOffset + offset + 20), Angle = BitConverter.ToSingle(data, packetOffset + offset + 24), ScaleX = BitConverter.ToSingle(data, packetOffset + offset + 28), ScaleY = BitConverter.ToSingle(data, packetOffset + offset + 32), Height = BitConverter.ToSingle(data, packetOffset + offset + 36), R = data[packetOffset + offset + 40], G = data[packetOffset + offset + 41], B = data[packetOffset + offset + 42], A = data[packetOffset + offset + 43], Material = BitConverter.ToUInt32(data, packetOffset + offset + 44), Layer = data[packetOffset + offset + 48]};
                offset += SpriteSize;
            }
            // Re-running ValidFrame applies the value rules, such as the recomputed PathHash and
            // float ranges, which the layout checks above do not cover.
            if (!ValidFrame(result)) return false;
            frame = result;
            return true;
        }
        public static bool Valid(byte[] data, byte revision) { return ValidRange(data, 0, data == null ? 0 : data.Length, revision); }
        /// <summary>
        /// Runs the full parse and discards the frame, so it costs as much as TryRead.
        /// </summary>
        internal static bool ValidRange(byte[] data, int packetOffset, int packetLength, byte revision) { return TryReadRange(data, packetOffset, packetLength, revision, out Frame ignored); }

        /// <summary>
        /// With at = 1.0, now = 1.3 is fresh, while now = 1.4 or now = 0.9 is not.
        /// </summary>
        public static bool Fresh(float at, float now) { return Finite(at, float.MaxValue) && Finite(now, float.MaxValue) && now >= at && now - at <= StaleAfter; }

        /// <summary>
        /// Holds the newest accepted frame for each enemy id, up to MaxOwners ids.
        /// </summary>
        public sealed class Replay
        {
            private readonly Dictionary<ushort, Entry> frames = new Dictionary<ushort, Entry>();
            public IEnumerable<KeyValuePair<ushort, Entry>> Entries { get { return frames; } }
            public sealed class Entry { public Frame Frame; public float At; }
            public bool Accept(Frame frame, float now, bool tombstoned)
            {
                // A tombstoned owner is refused even when the frame itself is valid.
                if (!ValidFrame(frame) || tombstoned || !Finite(now, float.MaxValue)) return false;
                // The signed difference handles wraparound: an existing 4294967295 followed by 1
                // gives 2 and is accepted, while an equal or older sequence, or a time earlier
                // than the stored one, is refused.
                if (frames.TryGetValue(frame.Enemy, out Entry existing)) { if ((int)(frame.Sequence - existing.Frame.Sequence) <= 0 || now < existing.At) return false; }
                else if (frames.Count >= MaxOwners) return false;
                // The frame is stored by reference, so later changes to it by the caller show up
                // here.
                frames[frame.Enemy] = new Entry { Frame = frame, At = now }; return true;
            }
            public void Remove(ushort id) { frames.Remove(id); }
            public void Clear() { frames.Clear(); }
        }
    }
}
