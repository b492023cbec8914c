/*
 * Carries one enemy laser frame per fixed 60-byte packet and keeps the newest frame per enemy for
 * drawing. Encode and TryRead map Frame fields to fixed offsets after an 8-byte header (a fixed
 * 32-bit value, the message id, flags, a zero byte and the revision). Both run ValidFields, as
 * does ValidRange for raw packets. Replay accepts only frames whose sequence is newer than the one
 * held for that enemy, capped at MaxTracked enemies. CanDraw decides whether a stored frame is
 * still fresh enough to show.
 */
using System;
using System.Collections.Generic;
namespace EtgMultiplayer {
    public static class EnemyLaserWire {
        /// <summary>
        /// Layout after the header: 8 sequence, 12 enemy id, 14 sprite id, 16 collection, 20-52
        /// nine floats (X, Y, Z, Angle, Length, Width, Height, ScaleX, ScaleY), 56-59 RGBA.
        /// </summary>
        public const byte MsgEnemyLaser = 176; public const int PacketSize = 60; public const byte Visible = 1, Green = 2, FlipX = 4, FlipY = 8, Perpendicular = 16;
        public const float SampleInterval = .05f, StaleAfter = .35f, EndReplayFor = .75f; public const int MaxTracked = 512;
        /// <summary>
        /// Width and scales default to 1 and color to opaque white, so a new Frame with only a
        /// nonzero sequence set passes ValidFields while not Visible.
        /// </summary>
        public sealed class Frame { public ushort EnemyId, SpriteId; public uint Sequence, Collection; public float X, Y, Z, Angle, Length, Height; public float Width = 1f, ScaleX = 1f, ScaleY = 1f; public byte R = 255, G = 255, B = 255, A = 255; public byte Flags; }
        /// <summary>
        /// Besides rejecting NaN and infinity, this bounds magnitude: the value must lie within
        /// ±limit.
        /// </summary>
        private static bool Finite(float value, float limit) { return !float.IsNaN(value) && !float.IsInfinity(value) && System.Math.Abs(value) <= limit; }
        public static bool ValidFrame(Frame frame) { return frame != null && ValidFields(frame.Sequence, frame.Flags, frame.Collection, frame.X, frame.Y, frame.Z, frame.Angle, frame.Length, frame.Width, frame.Height, frame.ScaleX, frame.ScaleY); }
        /// <summary>
        /// Visible frames need a nonzero collection. Length × width may not exceed 4096: length
        /// 2048 with width 2 passes, while width 3 (6144) fails.
        /// </summary>
        private static bool ValidFields(uint sequence, byte flags, uint collection, float x, float y, float z, float angle, float length, float width, float height, float scaleX, float scaleY) { return sequence != 0 && (flags & ~(Visible | Green | FlipX | FlipY | Perpendicular)) == 0 && ((flags & Visible) == 0 || collection != 0) && Finite(x, 128) && Finite(y, 128) && Finite(z, 128) && Finite(angle, 360) && Finite(length, 2048) && length >= 0 && Finite(width, 4) && width > 0 && length * width <= 4096f && Finite(height, 128) && Finite(scaleX, 16) && Finite(scaleY, 16); }
        /// <summary>
        /// The length must be exactly 60 and byte 6 must be zero.
        /// </summary>
        private static bool ValidHeader(byte[] data, int offset, int length, byte revision) { return length == PacketSize && BitConverter.ToUInt32(data, offset) == 1296520261u && data[offset + 4] == MsgEnemyLaser && data[offset + 6] == 0 && data[offset + 7] == revision; }
        public static byte[] Encode(Frame frame, byte revision) { if (!ValidFrame(frame)) return null; var data = new byte[PacketSize]; ProjectileWire.WriteUInt32(data, 0, 1296520261u); data[4] = MsgEnemyLaser; data[5] = frame.Flags; data[7] = revision; ProjectileWire.WriteUInt32(data, 8, frame.Sequence); ProjectileWire.WriteUInt16(data, 12, frame.EnemyId); ProjectileWire.WriteUInt16(data, 14, frame.SpriteId); ProjectileWire.WriteUInt32(data, 16, frame.Collection); ProjectileWire.WriteSingle(data, 20, frame.X); ProjectileWire.WriteSingle(data, 24, frame.Y); ProjectileWire.WriteSingle(data, 28, frame.Z); ProjectileWire.WriteSingle(data, 32, frame.Angle); ProjectileWire.WriteSingle(data, 36, frame.Length); ProjectileWire.WriteSingle(data, 40, frame.Width); ProjectileWire.WriteSingle(data, 44, frame.Height); ProjectileWire.WriteSingle(data, 48, frame.ScaleX); ProjectileWire.WriteSingle(data, 52, frame.ScaleY); data[56] = frame.R; data[57] = frame.G; data[58] = frame.B; data[59] = frame.A; return data; }
        /// <summary>
        /// The frame is fully read, then validated; on failure the out frame stays null.
        /// </summary>
        public static bool TryRead(byte[] data, byte revision, out Frame frame) { frame = null; if (data == null || !ValidHeader(data, 0, data.Length, revision)) return false; var result = new Frame { Flags = data[5], Sequence = BitConverter.ToUInt32(data, 8), EnemyId = BitConverter.ToUInt16(data, 12), SpriteId = BitConverter.ToUInt16(data, 14), Collection = BitConverter.ToUInt32(data, 16), X = BitConverter.ToSingle(data, 20), Y = BitConverter.ToSingle(data, 24), Z = BitConverter.ToSingle(data, 28), Angle = BitConverter.ToSingle(data, 32), Length = BitConverter.ToSingle(data, 36), Width = BitConverter.ToSingle(data, 40), Height = BitConverter.ToSingle(data, 44), ScaleX = BitConverter.ToSingle(data, 48), ScaleY = BitConverter.ToSingle(data, 52), R = data[56], G = data[57], B = data[58], A = data[59] }; if (!ValidFrame(result)) return false; frame = result; return true; }
        public static bool Valid(byte[] data, byte revision) { return data != null && ValidRange(data, 0, data.Length, revision); }
        internal static bool ValidRange(byte[] data, int offset, int length, byte revision) { return ValidHeader(data, offset, length, revision) && ValidFields(BitConverter.ToUInt32(data, offset + 8), data[offset + 5], BitConverter.ToUInt32(data, offset + 16), BitConverter.ToSingle(data, offset + 20), BitConverter.ToSingle(data, offset + 24), BitConverter.ToSingle(data, offset + 28), BitConverter.ToSingle(data, offset + 32), BitConverter.ToSingle(data, offset + 36), BitConverter.ToSingle(data, offset + 40), BitConverter.ToSingle(data, offset + 44), BitConverter.ToSingle(data, offset + 48), BitConverter.ToSingle(data, offset + 52)); }
        /// <summary>
        /// A frame is drawn only within 0.35 s after receipt; a now earlier than receivedAt also
        /// hides it.
        /// </summary>
        public static bool CanDraw(Frame frame, float receivedAt, float now, bool actorPresent, bool tombstoned, bool actorVisible) { return frame != null && actorPresent && !tombstoned && actorVisible && (frame.Flags & Visible) != 0 && !float.IsNaN(now) && !float.IsInfinity(now) && now >= receivedAt && now - receivedAt <= StaleAfter; }
        public sealed class Replay {
            public sealed class Entry { public Frame Frame; public uint Sequence; public float ReceivedAt; }
            private readonly Dictionary<ushort, Entry> frames = new Dictionary<ushort, Entry>();
            /// <summary>
            /// Exposes the live dictionary rather than a copy.
            /// </summary>
            public IEnumerable<KeyValuePair<ushort, Entry>> Entries { get { return frames; } }
            public int Count { get { return frames.Count; } }
            /// <summary>
            /// The sequence comparison wraps: with 0xFFFFFFFF held, a new 1 gives a difference of 2
            /// and is accepted, while equal or older sequences are dropped. The 512 cap blocks only
            /// new enemy ids; ones already held still update.
            /// </summary>
            public bool Accept(Frame frame, float now, bool tombstoned) { if (!ValidFrame(frame) || tombstoned || float.IsNaN(now) || float.IsInfinity(now)) return false; Entry previous; if (frames.TryGetValue(frame.EnemyId, out previous)) { if ((int)(frame.Sequence - previous.Sequence) <= 0) return false; } else if (frames.Count >= MaxTracked) return false; frames[frame.EnemyId] = new Entry { Frame = frame, Sequence = frame.Sequence, ReceivedAt = now }; return true; }
            public void Remove(ushort id) { frames.Remove(id); }
            public void Clear() { frames.Clear(); }
        }
    }
}
