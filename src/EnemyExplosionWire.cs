/*
 * Packs one enemy explosion visual event into a fixed 100-byte packet and filters incoming ones.
 * Encode and TryRead both run ValidFrame, so a frame that breaks any identity or pose rule is
 * never written or returned; ValidRange applies the same rules directly to the bytes without
 * building a Frame. Replay holds receiver-side state: it drops duplicates and sequences 2048 or
 * more behind the newest, lets End events close an earlier sequence, and refuses frames whose
 * estimated age exceeds 800 ms. Layout: header at 0..7, sequence at 8, target at 12, enemy GUID at
 * 16..31, component at 32, kind at 34, default-effect byte at 35, room at 36 and 40, eleven floats
 * from 44, created at 88, sent at 92, phase at 96.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    // Fixed-size explosion-visual event.
    public static class EnemyExplosionWire
    {
        private const uint Magic = 1296520261u; // "ETGM"

        public const byte Message = (byte)181;
        /// <summary>
        /// ValidIdentity rejects any kind byte above MechDeath.
        /// </summary>
        public const byte Pulse = 0, Blast = 1, ChainBlast = 2, Warning = 3, End = 4, MechDeath = 5;
        public const int Size = 100;
        /// <summary>
        /// Sequence distance, in wraparound arithmetic, at which Replay forgets and refuses
        /// sequences.
        /// </summary>
        public const int Window = 2048;
        public const uint MaxAgeMs = 800;
        /// <summary>
        /// Rejects NaN and both infinities; the bound is inclusive.
        /// </summary>
        private static bool Finite(float x, float bound)
        {
            return !float.IsNaN(x) && !float.IsInfinity(x) && Math.Abs(x) <= bound;
        }

        public static bool ValidFrame(Frame f)
        {
            return f != null && ValidIdentity(f.Kind, f.Sequence, f.Target, f.Enemy != Guid.Empty,
                f.Component, f.DefaultEffect, f.RoomX, f.RoomY, f.CreatedMs, f.SentMs) &&
                ValidPose(f.Kind, f.X, f.Y, f.Z, f.Angle, f.NormalX, f.NormalY, f.Fps,
                    f.Height, f.ScaleX, f.ScaleY, f.ScaleZ, f.PhaseSeconds);
        }

        /// <summary>
        /// Rules: kind at most 5. Pulse carries sequence 0; every other kind carries a nonzero
        /// sequence and a non-empty enemy. End, and only End, names a nonzero target. The default
        /// effect is allowed only on Blast or ChainBlast, and component must fit a byte. Room
        /// coordinates are taken as long, so Math.Abs cannot overflow on int.MinValue, and must lie
        /// within ±65536. Sent minus created, in unsigned wraparound, must be at most 10000:
        /// created 5000 with sent 5300 passes, while a sent time earlier than created wraps to a
        /// huge value and fails.
        /// </summary>
        private static bool ValidIdentity(byte kind, uint sequence, uint target, bool hasEnemy,
            ushort component, bool defaultEffect, int roomX, int roomY, uint created, uint sent)
        {
            if (kind > MechDeath ||
                !(kind == Pulse ? sequence == 0 : sequence != 0) ||
                (kind != Pulse && !hasEnemy) || component > 255 ||
                (kind == End ? target == 0 : target != 0) ||
                (defaultEffect && kind != Blast && kind != ChainBlast) ||
                Math.Abs((long)roomX) > 65536 || Math.Abs((long)roomY) > 65536 ||
                sent - created > 10000)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Positions and normals must lie within ±65536 and angle within ±360. fps must be
        /// 0..10000, and strictly positive for Warning. Height and each scale must lie within ±128
        /// (zero and negative scales pass), and phase must be finite and not negative.
        /// </summary>
        private static bool ValidPose(byte kind, float x, float y, float z, float angle,
            float normalX, float normalY, float fps, float height, float scaleX,
            float scaleY, float scaleZ, float phase)
        {
            return Finite(x, 65536) && Finite(y, 65536) && Finite(z, 65536) &&
                Finite(angle, 360) && Finite(normalX, 65536) && Finite(normalY, 65536) &&
                Finite(fps, 10000) && fps >= 0 && !(kind == Warning && fps <= 0) &&
                Finite(height, 128) && Finite(scaleX, 128) && Finite(scaleY, 128) &&
                Finite(scaleZ, 128) && Finite(phase, float.MaxValue) && phase >= 0;
        }

        /// <summary>
        /// Requires a length of exactly 100, the magic and message bytes, zero bytes at 5 and 6, a
        /// matching revision at 7, and a default-effect byte of 0 or 1.
        /// </summary>
        private static bool ValidHeader(byte[] b, int offset, int length, byte rev)
        {
            return length == Size && BitConverter.ToUInt32(b, offset) == Magic &&
                b[offset + 4] == Message && b[offset + 5] == 0 && b[offset + 6] == 0 &&
                b[offset + 7] == rev && b[offset + 35] <= 1;
        }

        public static byte[] Encode(Frame f, byte revision)
        {
            if (!ValidFrame(f))
            {
                return null;
            }
            // Bytes 5 and 6 stay zero from the fresh array. Fields are written with
            // BitConverter.GetBytes, so they use the running machine's byte order, which is also
            // the order TryRead and ValidRange read them in.
            var b = new byte[Size];
            Array.Copy(BitConverter.GetBytes(Magic), b, 4);
            b[4] = Message; b[7] = revision;
            Put(b, 8, f.Sequence); Put(b, 12, f.Target);
            // Guid.ToByteArray and the Guid(byte[]) constructor used in TryRead share the same
            // 16-byte order, so the enemy survives the round trip.
            Array.Copy(f.Enemy.ToByteArray(), 0, b, 16, 16);
            Array.Copy(BitConverter.GetBytes(f.Component), 0, b, 32, 2);
            b[34] = f.Kind; b[35] = f.DefaultEffect ? (byte)1 : (byte)0;
            Array.Copy(BitConverter.GetBytes(f.RoomX), 0, b, 36, 4);
            Array.Copy(BitConverter.GetBytes(f.RoomY), 0, b, 40, 4);
            // The eleven floats fill bytes 44 through 87 in this order, and TryRead and ValidRange
            // read the same offsets.
            var values = new[] { f.X, f.Y, f.Z, f.Angle, f.NormalX, f.NormalY, f.Fps, f.Height,
                f.ScaleX, f.ScaleY, f.ScaleZ };
            for (var i = 0; i < values.Length; i++)
            {
                Array.Copy(BitConverter.GetBytes(values[i]), 0, b, 44 + i * 4, 4);
            }
            Put(b, 88, f.CreatedMs); Put(b, 92, f.SentMs);
            Array.Copy(BitConverter.GetBytes(f.PhaseSeconds), 0, b, 96, 4);
            return b;
        }

        private static void Put(byte[] b, int at, uint v)
        {
            Array.Copy(BitConverter.GetBytes(v), 0, b, at, 4);
        }

        public static bool TryRead(byte[] b, byte revision, out Frame f)
        {
            f = null;
            if (b == null || !ValidHeader(b, 0, b.Length, revision))
            {
                return false;
            }
            var g = new byte[16];
            Array.Copy(b, 16, g, 0, 16);
            var r = new Frame { Sequence = BitConverter.ToUInt32(b, 8), Target = BitConverter.ToUInt32(b, 12),
                Enemy = new Guid(g), Component = BitConverter.ToUInt16(b, 32), Kind = b[34],
                DefaultEffect = b[35] != 0, RoomX = BitConverter.ToInt32(b, 36),
                RoomY = BitConverter.ToInt32(b, 40), X = BitConverter.ToSingle(b, 44),
                Y = BitConverter.ToSingle(b, 48), Z = BitConverter.ToSingle(b, 52),
                Angle = BitConverter.ToSingle(b, 56), NormalX = BitConverter.ToSingle(b, 60),
                NormalY = BitConverter.ToSingle(b, 64), Fps = BitConverter.ToSingle(b, 68),
                Height = BitConverter.ToSingle(b, 72), ScaleX = BitConverter.ToSingle(b, 76),
                ScaleY = BitConverter.ToSingle(b, 80), ScaleZ = BitConverter.ToSingle(b, 84),
                CreatedMs = BitConverter.ToUInt32(b, 88), SentMs = BitConverter.ToUInt32(b, 92),
                PhaseSeconds = BitConverter.ToSingle(b, 96) };
            // A frame that fails the checks leaves f null; the decoded frame is handed out only
            // after ValidFrame passes.
            if (!ValidFrame(r))
            {
                return false;
            }
            f = r;
            return true;
        }

        /// <summary>Whole-packet validation.</summary>
        public static bool Valid(byte[] data, byte revision)
        {
            return data != null && ValidRange(data, 0, data.Length, revision);
        }

        /// <summary>
        /// Enemy presence is tested as either eight-byte half of the GUID being nonzero, which
        /// matches Guid.Empty being all zero bytes.
        /// </summary>
        internal static bool ValidRange(byte[] data, int offset, int length, byte revision)
        {
            if (!ValidHeader(data, offset, length, revision))
            {
                return false;
            }
            byte kind = data[offset + 34];
            return ValidIdentity(kind, BitConverter.ToUInt32(data, offset + 8),
                BitConverter.ToUInt32(data, offset + 12),
                BitConverter.ToUInt64(data, offset + 16) != 0 || BitConverter.ToUInt64(data, offset + 24) != 0,
                BitConverter.ToUInt16(data, offset + 32), data[offset + 35] != 0,
                BitConverter.ToInt32(data, offset + 36), BitConverter.ToInt32(data, offset + 40),
                BitConverter.ToUInt32(data, offset + 88), BitConverter.ToUInt32(data, offset + 92))
                && ValidPose(kind, BitConverter.ToSingle(data, offset + 44), BitConverter.ToSingle(data, offset + 48),
                    BitConverter.ToSingle(data, offset + 52), BitConverter.ToSingle(data, offset + 56),
                    BitConverter.ToSingle(data, offset + 60), BitConverter.ToSingle(data, offset + 64),
                    BitConverter.ToSingle(data, offset + 68), BitConverter.ToSingle(data, offset + 72),
                    BitConverter.ToSingle(data, offset + 76), BitConverter.ToSingle(data, offset + 80),
                    BitConverter.ToSingle(data, offset + 84), BitConverter.ToSingle(data, offset + 96));
        }

        /// <summary>
        /// Scale defaults to 1, so a new frame has unit size and passes the scale bounds; every
        /// other field starts at zero.
        /// </summary>
        public sealed class Frame
        {
            public uint Sequence, Target, CreatedMs, SentMs;
            public System.Guid Enemy;
            public ushort Component;
            public byte Kind;
            public bool DefaultEffect;
            public int RoomX, RoomY;
            public float X, Y, Z, Angle, NormalX, NormalY, Fps, Height, PhaseSeconds;
            public float ScaleX = 1, ScaleY = 1, ScaleZ = 1;
        }

        /// <summary>Sequence ordering plus an 800 ms age limit.</summary>
        public sealed class Replay
        {
            /// <summary>
            /// Sequences taken within the window, used to detect duplicates.
            /// </summary>
            private readonly HashSet<uint> seen = new HashSet<uint>();
            /// <summary>
            /// Sequences named as targets by accepted End frames.
            /// </summary>
            private readonly HashSet<uint> closed = new HashSet<uint>();
            /// <summary>
            /// Newest sequence so far, compared by signed wraparound difference; hasHigh says
            /// whether it has been set yet.
            /// </summary>
            private uint high;
            private bool hasHigh, hasClock;
            /// <summary>
            /// Smallest observed local-minus-sent difference, used as the clock baseline once
            /// hasClock is set.
            /// </summary>
            private long offset;

            /// <summary>Sender-side age plus transit above the smallest observed
            /// clock offset.</summary>
            public uint Age(Frame f, uint localMs)
            {
                var raw = (long)(int)(localMs - f.SentMs);
                if (!hasClock || raw < offset)
                {
                    offset = raw;
                    hasClock = true;
                }
                var transit = Math.Max(0L, raw - offset);
                return (uint)Math.Min(uint.MaxValue, f.SentMs - f.CreatedMs + transit);
            }

            /// <summary>
            /// Age is computed, and the clock baseline updated, before the Pulse check, so Pulse
            /// frames feed the clock but are never accepted. With high 5000, sequence 2952 is 2048
            /// behind and refused, while 2953 passes the window test. A sequence is recorded in
            /// seen before the age test, so a repeat is refused even if the first copy was too old.
            /// </summary>
            public bool Accept(Frame f, uint localMs, out uint age)
            {
                age = 0;
                if (!EnemyExplosionWire.ValidFrame(f))
                {
                    return false;
                }
                age = Age(f, localMs);
                if (f.Kind == Pulse)
                {
                    return false;
                }
                if (hasHigh && (int)(f.Sequence - high) <= -Window)
                {
                    return false;
                }
                if (!seen.Add(f.Sequence))
                {
                    return false;
                }
                if (!hasHigh || (int)(f.Sequence - high) > 0)
                {
                    high = f.Sequence;
                    hasHigh = true;
                }
                var top = high;
                // Both sets are pruned against the possibly new high, so they keep only ids less
                // than 2048 behind it.
                seen.RemoveWhere(id => (int)(id - top) <= -Window);
                closed.RemoveWhere(id => (int)(id - top) <= -Window);
                // End frames are accepted regardless of age and close their target sequence; any
                // other frame needs an age of at most 800 and a sequence not closed by an earlier
                // End.
                if (f.Kind == End)
                {
                    closed.Add(f.Target);
                    return true;
                }
                return age <= MaxAgeMs && !closed.Contains(f.Sequence);
            }

            /// <summary>
            /// Resets to the initial state; the next frame sets a fresh high and clock baseline.
            /// </summary>
            public void Clear()
            {
                seen.Clear();
                closed.Clear();
                hasHigh = false;
                hasClock = false;
                high = 0;
                offset = 0;
            }
        }
    }
}
