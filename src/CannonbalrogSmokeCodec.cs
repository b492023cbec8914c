/*
 * Turns a smoke frame into a byte array and back, with ValidFrame as the check both directions
 * share. TryEncode refuses an invalid frame before sizing anything. TryDecode parses into a fresh
 * Frame and then runs the same check, so decoding can only yield frames that could have been
 * encoded. The encoder computes the exact length up front and writes every field at a fixed
 * offset, and the decoder rejects any byte the encoder would have written differently, zero
 * padding included. The class holds no fields, so encode and decode calls share no state.
 */
using System;

namespace EtgMultiplayer {
    /// <summary>
    /// Encodes one Cannonbalrog smoke frame into the payload that CannonbalrogSmokeWire splits
    /// into chunks. Little-endian layout: a 24-byte header (tag, enemy id, flags with bit 0 ended,
    /// system count, sequence, total particle count, encoded length, four zero bytes); an ended
    /// frame is the header alone. Otherwise three 40-byte system headers follow (visible, a zero
    /// byte, particle count u16, position, euler and scale), then every system's particles at 36
    /// bytes each (position, size, rotation, start and remaining lifetime, RGBA, seed). The three
    /// full systems (5000 + 1000 + 5000 particles) give 24 + 120 + 396000 = 396144 bytes, the
    /// wire's length cap.
    /// </summary>
    public sealed class CannonbalrogSmokeCodec {
        /// <summary>
        /// TryDecode compares the first four bytes with this value before reading anything else.
        /// </summary>
        public const uint Tag = 0x53424331u;
        public const int HeaderSize = 24;
        public const int SystemHeaderSize = 40;
        public const int ParticleSize = 36;
        public const byte FlagEnded = 1;
        /// <summary>
        /// ValidFrame reports one of these through its out parameter; TryEncode and TryDecode
        /// discard it and only return false.
        /// </summary>
        public const int ReasonNone = 0, ReasonNull = 1, ReasonSequence = 2, ReasonSystems = 3,
            ReasonSystemMissing = 4, ReasonCount = 5, ReasonPose = 6, ReasonParticle = 7;

        /// <summary>
        /// Plain data holder; TryDecode always builds a new one, and TryEncode only reads it.
        /// </summary>
        public sealed class Frame {
            public ushort EnemyId;
            public uint Sequence;
            public bool Ended;
            /// <summary>One snapshot per system kind; null on an ended frame.</summary>
            public CannonbalrogSmokeSampler.SystemSnapshot[] Systems;
        }

        /// <summary>
        /// A frame is valid with a nonzero sequence and, unless ended, all three systems with
        /// counts within capacity, a finite pose, and particles as the sampler admits them: finite,
        /// size not negative, and 0 ≤ remaining ≤ start lifetime with a positive start lifetime.
        /// </summary>
        public static bool ValidFrame(Frame frame, out int reason) {
            reason = ReasonNone;
            if (frame == null) { reason = ReasonNull; return false; }
            // A zero sequence is never valid, on ended frames too.
            if (frame.Sequence == 0) { reason = ReasonSequence; return false; }
            // Systems is not looked at for an ended frame, so a leftover array there does not make
            // it invalid.
            if (frame.Ended) return true;
            if (frame.Systems == null || frame.Systems.Length != CannonbalrogSmokeResources.SystemCount) {
                reason = ReasonSystems; return false;
            }
            for (int kind = 0; kind < CannonbalrogSmokeResources.SystemCount; kind++) {
                CannonbalrogSmokeSampler.SystemSnapshot system = frame.Systems[kind];
                if (system == null || system.Particles == null) { reason = ReasonSystemMissing; return false; }
                // Count must fit both the kind's capacity and the Particles array, so the encoder
                // never reads past the array; slots after Count are ignored.
                if (system.Count < 0 || system.Count > CannonbalrogSmokeResources.Capacity(kind) ||
                    system.Count > system.Particles.Length) { reason = ReasonCount; return false; }
                if (!Finite(system.Position) || !Finite(system.Euler) || !Finite(system.Scale)) {
                    reason = ReasonPose; return false;
                }
                for (int i = 0; i < system.Count; i++) {
                    CannonbalrogSmokeSampler.Particle p = system.Particles[i];
                    // For example, start lifetime 2 with remaining 2.5 fails, and start lifetime 0
                    // fails even with remaining 0.
                    if (!Finite(p.Position) || !Finite(p.Size) || p.Size < 0f || !Finite(p.Rotation) ||
                        !Finite(p.StartLifetime) || p.StartLifetime <= 0f ||
                        !Finite(p.RemainingLifetime) || p.RemainingLifetime < 0f ||
                        p.RemainingLifetime > p.StartLifetime) { reason = ReasonParticle; return false; }
                }
            }
            return true;
        }

        /// <summary>A fresh array per call, since the sender keeps it while chunks are in flight.</summary>
        public bool TryEncode(Frame frame, out byte[] value) {
            value = null;
            int reason;
            if (!ValidFrame(frame, out reason)) return false;
            int particles = 0;
            if (!frame.Ended)
                for (int kind = 0; kind < CannonbalrogSmokeResources.SystemCount; kind++) particles += frame.Systems[kind].Count;
            // Example: counts 100, 20 and 0 give 24 + 3 × 40 + 120 × 36 = 4464 bytes.
            int length = frame.Ended ? HeaderSize
                : HeaderSize + CannonbalrogSmokeResources.SystemCount * SystemHeaderSize + particles * ParticleSize;
            // The new array starts zeroed, so bytes 20 to 23 and each system header's second byte
            // stay zero without explicit writes.
            byte[] data = new byte[length];
            Put(data, 0, BitConverter.GetBytes(Tag));
            Put(data, 4, BitConverter.GetBytes(frame.EnemyId));
            data[6] = frame.Ended ? FlagEnded : (byte)0;
            // An ended frame carries flag 1 with system count 0, the only pairing TryDecode
            // accepts for it.
            data[7] = frame.Ended ? (byte)0 : (byte)CannonbalrogSmokeResources.SystemCount;
            Put(data, 8, BitConverter.GetBytes(frame.Sequence));
            Put(data, 12, BitConverter.GetBytes(particles));
            // The particle total and the whole length are written so TryDecode can check the
            // payload size before reading any system.
            Put(data, 16, BitConverter.GetBytes(length));
            if (!frame.Ended) {
                // Particles start after all three system headers; at carries across kinds, so each
                // system's particles follow the previous system's in kind order.
                int at = HeaderSize + CannonbalrogSmokeResources.SystemCount * SystemHeaderSize;
                for (int kind = 0; kind < CannonbalrogSmokeResources.SystemCount; kind++) {
                    CannonbalrogSmokeSampler.SystemSnapshot system = frame.Systems[kind];
                    int o = HeaderSize + kind * SystemHeaderSize;
                    data[o] = system.Visible ? (byte)1 : (byte)0;
                    // Count was bounded by Capacity(kind) in ValidFrame, and TryDecode applies the
                    // same bound when reading it back.
                    Put(data, o + 2, BitConverter.GetBytes((ushort)system.Count));
                    PutVector(data, o + 4, system.Position);
                    PutVector(data, o + 16, system.Euler);
                    PutVector(data, o + 28, system.Scale);
                    for (int i = 0; i < system.Count; i++, at += ParticleSize) {
                        CannonbalrogSmokeSampler.Particle p = system.Particles[i];
                        PutVector(data, at, p.Position);
                        Put(data, at + 12, BitConverter.GetBytes(p.Size));
                        Put(data, at + 16, BitConverter.GetBytes(p.Rotation));
                        Put(data, at + 20, BitConverter.GetBytes(p.StartLifetime));
                        Put(data, at + 24, BitConverter.GetBytes(p.RemainingLifetime));
                        // The colour is stored as its four raw bytes in r, g, b, a order.
                        data[at + 28] = p.Color.r; data[at + 29] = p.Color.g;
                        data[at + 30] = p.Color.b; data[at + 31] = p.Color.a;
                        Put(data, at + 32, BitConverter.GetBytes(p.Seed));
                    }
                }
            }
            value = data;
            return true;
        }

        /// <summary>
        /// The inverse of TryEncode. Any length, count, padding or value that TryEncode could not
        /// have written gives false.
        /// </summary>
        public bool TryDecode(byte[] data, out Frame frame) {
            frame = null;
            // Header checks come first: null or short input, wrong tag, any flag bit besides
            // ended, a stored length that differs from the real array length, or nonzero padding
            // in bytes 20 to 23.
            if (data == null || data.Length < HeaderSize || BitConverter.ToUInt32(data, 0) != Tag ||
                (data[6] & ~FlagEnded) != 0 || BitConverter.ToInt32(data, 16) != data.Length ||
                data[20] != 0 || data[21] != 0 || data[22] != 0 || data[23] != 0) return false;
            Frame result = new Frame {
                EnemyId = BitConverter.ToUInt16(data, 4),
                Sequence = BitConverter.ToUInt32(data, 8),
                Ended = (data[6] & FlagEnded) != 0
            };
            // Read as a signed int, so a negative value can arrive here; the non-ended branch
            // rejects it.
            int particles = BitConverter.ToInt32(data, 12);
            if (result.Ended) {
                // An ended payload must be exactly the 24-byte header with zero system count and
                // zero particles.
                if (data[7] != 0 || particles != 0 || data.Length != HeaderSize) return false;
            } else {
                // The product is computed in long, so a huge particle count cannot wrap around and
                // match a small array length.
                if (data[7] != CannonbalrogSmokeResources.SystemCount || particles < 0 ||
                    data.Length != HeaderSize + CannonbalrogSmokeResources.SystemCount * SystemHeaderSize +
                        (long)particles * ParticleSize) return false;
                result.Systems = new CannonbalrogSmokeSampler.SystemSnapshot[CannonbalrogSmokeResources.SystemCount];
                int at = HeaderSize + CannonbalrogSmokeResources.SystemCount * SystemHeaderSize;
                int seen = 0;
                for (int kind = 0; kind < CannonbalrogSmokeResources.SystemCount; kind++) {
                    int o = HeaderSize + kind * SystemHeaderSize;
                    int count = BitConverter.ToUInt16(data, o + 2);
                    int capacity = CannonbalrogSmokeResources.Capacity(kind);
                    // Each system header needs a visible byte of 0 or 1, a zero pad byte and a
                    // count within capacity. The running total may not pass the header's particle
                    // count, which also keeps at inside the array.
                    if (data[o] > 1 || data[o + 1] != 0 || count > capacity || seen + count > particles) return false;
                    seen += count;
                    // Only the first count particle slots are filled below.
                    CannonbalrogSmokeSampler.SystemSnapshot system = new CannonbalrogSmokeSampler.SystemSnapshot(capacity);
                    system.Visible = data[o] == 1;
                    system.Count = count;
                    system.Position = GetVector(data, o + 4);
                    system.Euler = GetVector(data, o + 16);
                    system.Scale = GetVector(data, o + 28);
                    for (int i = 0; i < count; i++, at += ParticleSize) {
                        system.Particles[i] = new CannonbalrogSmokeSampler.Particle {
                            Position = GetVector(data, at),
                            Size = BitConverter.ToSingle(data, at + 12),
                            Rotation = BitConverter.ToSingle(data, at + 16),
                            StartLifetime = BitConverter.ToSingle(data, at + 20),
                            RemainingLifetime = BitConverter.ToSingle(data, at + 24),
                            Color = new UnityEngine.Color32(data[at + 28], data[at + 29], data[at + 30], data[at + 31]),
                            Seed = BitConverter.ToUInt32(data, at + 32)
                        };
                    }
                    result.Systems[kind] = system;
                }
                // The per-system counts must add up to exactly the header total; together with the
                // length check this means every byte has been read.
                if (seen != particles) return false;
            }
            int reason;
            // Structure alone does not catch NaN, infinities, bad lifetimes or a zero sequence, so
            // the decoded frame goes through the same validation as one about to be encoded.
            if (!ValidFrame(result, out reason)) return false;
            frame = result;
            return true;
        }

        static void Put(byte[] data, int at, byte[] value) { Buffer.BlockCopy(value, 0, data, at, value.Length); }

        static void PutVector(byte[] data, int at, UnityEngine.Vector3 value) {
            Put(data, at, BitConverter.GetBytes(value.x));
            Put(data, at + 4, BitConverter.GetBytes(value.y));
            Put(data, at + 8, BitConverter.GetBytes(value.z));
        }

        static UnityEngine.Vector3 GetVector(byte[] data, int at) {
            return new UnityEngine.Vector3(BitConverter.ToSingle(data, at), BitConverter.ToSingle(data, at + 4),
                BitConverter.ToSingle(data, at + 8));
        }

        /// <summary>
        /// Rejects NaN and both infinities; every float in a non-ended frame must pass this.
        /// </summary>
        static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        static bool Finite(UnityEngine.Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
    }
}
