/*
 * Converts a sampled Demon Wall death frame into a fixed-length little-endian datagram and back,
 * checking it at each step. Capture turns a sampler frame into a Frame, validating the seven parts
 * and asking the caller's callback for each present part's material key. Encode writes a 16-byte
 * header plus seven 92-byte records, or the header alone for an ended frame. ValidateRange checks
 * raw bytes in place, and ReadValidated decodes only bytes that have already passed that check. An
 * absent part is all-zero both in memory and on the wire, and both ValidPart and ValidateRange
 * enforce this.
 */
using UnityEngine;
using System;

namespace EtgMultiplayer
{
    // One Demon Wall death period. Fixed-size and independent of MTU: a datagram loss only means a later
    // sequence is needed. Sender materials are alias keys.
    public static class DemonWallDeathWire
    {
        public const byte Message = 190;
        /// <summary>
        /// FrameSize is HeaderSize plus PartCount records: 16 + 7 * 92 = 660, while an ended frame
        /// is just the 16-byte header.
        /// </summary>
        public const int HeaderSize = 16, RecordSize = 92, PartCount = 7, FrameSize = 660;

        /// <summary>
        /// Capture and ReadValidated leave Parts null when Ended, though ValidFrame also accepts an
        /// empty array there.
        /// </summary>
        public sealed class Frame
        {
            public ushort Enemy;
            public uint Sequence;
            public bool Ended;
            public Part[] Parts; // exactly PartCount when not Ended.
        }

        /// <summary>
        /// When Present is false every other field must be zero or false, because ValidPart rejects
        /// anything else, matching the all-zero record left on the wire.
        /// </summary>
        public struct Part
        {
            public bool Present, Visible, FlipX, FlipY, Perpendicular;
            public uint MaterialKey;
            public int SpriteId, Layer, SortingLayer, SortingOrder;
            public Vector3 Position, TransformScale, SpriteScale;
            public Quaternion Rotation;
            public Color Color;
            public float Height;
        }

        /// <summary>
        /// Overlays a uint and a float at offset 0 so a float's exact bit pattern can be written or
        /// read as an integer by the Float helpers.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private struct Bits
        {
            [System.Runtime.InteropServices.FieldOffset(0)] public uint U;
            [System.Runtime.InteropServices.FieldOffset(0)] public float F;
        }

        /// <summary>
        /// Returns false with a null frame on any rejection. SampledAt is only checked, not
        /// carried, and sequence 0 is refused because both validators treat it as invalid.
        /// </summary>
        public static bool Capture(ushort enemy, uint sequence, DemonWallDeathSampler.Frame sample,
            Func<int, DemonWallDeathSampler.SpriteState, uint> materialKey, out Frame frame)
        {
            frame = null;
            if (sample == null || sequence == 0 || !Finite(sample.SampledAt) || sample.SampledAt < 0f || sample.Parts.Length != PartCount) return false;
            Part[] parts = sample.Ended ? null : new Part[PartCount];
            for (int i = 0; i < PartCount; i++)
            {
                DemonWallDeathSampler.SpriteState s = sample.Parts[i];
                // An ended sample must have no part present or visible, and it produces no
                // records.
                if (sample.Ended)
                {
                    if (s.Present || s.Visible) return false;
                    continue;
                }
                // An absent part stays default in parts, but an absent part marked visible is
                // contradictory and rejects the whole frame.
                if (!s.Present)
                {
                    if (s.Visible) return false;
                    continue;
                }
                // Index 6 must come from the shadow collection and indices 0 to 5 from the boss
                // collection. The callback is only called after these checks pass.
                if (materialKey == null || s.Collection == null || s.Material == null ||
                    s.Collection.name != (i == 6 ? "Shadow_Collection" : "Boss_Demonwall_Collection")) return false;
                // The callback receives the part index and sprite state. If it returns 0,
                // ValidPart fails, since key 0 belongs only to absent parts.
                Part part = new Part { Present = true, Visible = s.Visible, FlipX = s.FlipX, FlipY = s.FlipY,
                    Perpendicular = s.Perpendicular, MaterialKey = materialKey(i, s), SpriteId = s.SpriteId,
                    Layer = s.Layer, SortingLayer = s.SortingLayer, SortingOrder = s.SortingOrder,
                    Position = s.Position, Rotation = s.Rotation, TransformScale = s.TransformScale,
                    SpriteScale = s.SpriteScale, Color = s.Color, Height = s.Height };
                // ValidPart also rejects a negative sprite id, a layer outside 0 to 31, and any
                // non-finite vector, rotation, colour or height component.
                if (!ValidPart(part)) return false;
                parts[i] = part;
            }
            frame = new Frame { Enemy = enemy, Sequence = sequence, Ended = sample.Ended, Parts = parts };
            return true;
        }

        // A valid frame has exactly PartCount parts.
        internal static bool ValidFrame(Frame frame)
        {
            // An ended frame needs null or empty Parts, and a live one needs exactly seven parts
            // that each pass ValidPart.
            if (frame == null || frame.Sequence == 0 || (frame.Ended
                ? frame.Parts != null && frame.Parts.Length != 0 : frame.Parts == null || frame.Parts.Length != PartCount)) return false;
            if (!frame.Ended) foreach (Part p in frame.Parts) if (!ValidPart(p)) return false;
            return true;
        }

        /// <summary>
        /// Returns null for a frame that ValidFrame rejects. Header layout: bytes 0-3 tag, 4
        /// message, 5 revision, 6 ended flag, 7 and 11 zero, 8-9 enemy, 10 part count, 12-15
        /// sequence. Absent parts are skipped by WritePart, so their records stay zero from the
        /// allocation.
        /// </summary>
        public static byte[] Encode(Frame frame, byte revision)
        {
            if (!ValidFrame(frame)) return null;
            byte[] data = new byte[frame.Ended ? HeaderSize : FrameSize];
            Put(data, 0, 0x4D475445u); data[4] = Message; data[5] = revision;
            data[6] = (byte)(frame.Ended ? 1 : 0); data[8] = (byte)frame.Enemy; data[9] = (byte)(frame.Enemy >> 8);
            data[10] = frame.Ended ? (byte)0 : (byte)PartCount; Put(data, 12, frame.Sequence);
            if (!frame.Ended) for (int i = 0; i < PartCount; i++) WritePart(data, HeaderSize + i * RecordSize, frame.Parts[i]);
            return data;
        }

        /// <summary>
        /// ValidateRange checks a frame at an offset inside a larger buffer. The caller must ensure
        /// offset plus length fits in data, since only length is compared.
        /// </summary>
        public static bool Validate(byte[] data, byte revision) { return data != null && ValidateRange(data, 0, data.Length, revision); }
        internal static bool ValidateRange(byte[] data, int offset, int length, byte revision)
        {
            // Header rules: bytes 7 and 11 must be zero, the ended byte must be 0 or 1, and the
            // sequence must be nonzero.
            if (length < HeaderSize || Get(data, offset) != 0x4D475445u || data[offset + 4] != Message || data[offset + 5] != revision || data[offset + 6] > 1 || data[offset + 7] != 0 || data[offset + 11] != 0 || Get(data, offset + 12) == 0) return false;
            // An ended frame is exactly the header, with a part count of 0.
            if (data[offset + 6] == 1) return length == HeaderSize && data[offset + 10] == 0;
            if (length != FrameSize || data[offset + 10] != PartCount) return false;
            // PartCount 7 * RecordSize 92.
            for (int i = 0; i < PartCount; i++)
            {
                int at = offset + HeaderSize + i * RecordSize;
                // A record whose present bit is clear must be zero in all 92 bytes, so any stray
                // flag or value in an absent slot rejects the datagram.
                if ((data[at] & 1) == 0) { for (int j = 0; j < RecordSize; j++) if (data[at + j] != 0) return false; continue; }
                // In a present record the flag byte is at most 31 because only five bits are
                // defined, the layer is at most 31, bytes 2-3 are zero, the sprite id is
                // nonnegative as a signed int, and the material key is nonzero. Sorting layer and
                // order are not range-checked.
                if (data[at] > 31 || data[at + 1] > 31 || data[at + 2] != 0 || data[at + 3] != 0 || (int)Get(data, at + 4) < 0 || Get(data, at + 8) == 0) return false;
                // Bytes 20 to 91 hold 18 floats: position 3, rotation 4, two scales 3 each, colour
                // 4 and height 1. Each must be finite; for example j = 88 checks the height.
                for (int j = 20; j < RecordSize; j += 4) if (!Finite(Float(data, at + j))) return false;
            }
            return true;
        }

        /// <summary>
        /// Decodes only after Validate succeeds, so ReadValidated never sees unchecked bytes. On
        /// failure the frame stays null.
        /// </summary>
        public static bool TryRead(byte[] data, byte revision, out Frame frame)
        {
            frame = null;
            if (!Validate(data, revision)) return false;
            frame = ReadValidated(data);
            return true;
        }
        /// <summary>
        /// Assumes the frame starts at index 0 and has already passed validation, and indexes with
        /// no further checks.
        /// </summary>
        internal static Frame ReadValidated(byte[] data)
        {
            bool ended = data[6] == 1;
            Part[] parts = ended ? null : new Part[PartCount];
            if (!ended) for (int i = 0; i < PartCount; i++) parts[i] = ReadPart(data, HeaderSize + i * RecordSize);
            return new Frame { Enemy = EnemyOf(data), Sequence = SequenceOf(data), Ended = ended, Parts = parts };
        }
        internal static ushort EnemyOf(byte[] data) { return (ushort)(data[8] | data[9] << 8); }
        internal static uint SequenceOf(byte[] data) { return Get(data, 12); }
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool Finite(Vector3 value) { return Finite(value.x) && Finite(value.y) && Finite(value.z); }
        private static bool ValidPart(Part p)
        {
            // Mirrors the wire rule that an absent record is entirely zero.
            if (!p.Present) return !p.Visible && !p.FlipX && !p.FlipY && !p.Perpendicular && p.MaterialKey == 0 && p.SpriteId == 0 && p.Layer == 0 && p.SortingLayer == 0 && p.SortingOrder == 0 && Zero(p.Position) && Zero(p.TransformScale) && Zero(p.SpriteScale) && p.Rotation.x == 0 && p.Rotation.y == 0 && p.Rotation.z == 0 && p.Rotation.w == 0 && p.Color.r == 0 && p.Color.g == 0 && p.Color.b == 0 && p.Color.a == 0 && p.Height == 0;
            // Sorting layer and order accept any value, while the layer must fit the 0 to 31 range
            // that ValidateRange also enforces.
            return p.MaterialKey != 0 && p.SpriteId >= 0 && p.Layer >= 0 && p.Layer <= 31 && Finite(p.Position) && Finite(p.TransformScale) && Finite(p.SpriteScale) && Finite(p.Rotation.x) && Finite(p.Rotation.y) && Finite(p.Rotation.z) && Finite(p.Rotation.w) && Finite(p.Color.r) && Finite(p.Color.g) && Finite(p.Color.b) && Finite(p.Color.a) && Finite(p.Height);
        }
        private static bool Zero(Vector3 v) { return v.x == 0 && v.y == 0 && v.z == 0; }
        private static void WritePart(byte[] data, int at, Part p)
        {
            if (!p.Present) return;
            // Flag bits are 1 present, 2 visible, 4 FlipX, 8 FlipY and 16 perpendicular. For
            // example, visible with FlipX gives 1|2|4 = 7.
            data[at] = (byte)(1 | (p.Visible ? 2 : 0) | (p.FlipX ? 4 : 0) | (p.FlipY ? 8 : 0) | (p.Perpendicular ? 16 : 0));
            // Writing the layer as one byte loses nothing because ValidPart limits it to 0 to 31,
            // and bytes 2-3 stay zero as validation requires.
            data[at + 1] = (byte)p.Layer; Put(data, at + 4, (uint)p.SpriteId); Put(data, at + 8, p.MaterialKey);
            Put(data, at + 12, (uint)p.SortingLayer); Put(data, at + 16, (uint)p.SortingOrder);
            Vector(data, at + 20, p.Position); Float(data, at + 32, p.Rotation.x); Float(data, at + 36, p.Rotation.y); Float(data, at + 40, p.Rotation.z); Float(data, at + 44, p.Rotation.w);
            Vector(data, at + 48, p.TransformScale); Vector(data, at + 60, p.SpriteScale); Float(data, at + 72, p.Color.r); Float(data, at + 76, p.Color.g); Float(data, at + 80, p.Color.b); Float(data, at + 84, p.Color.a); Float(data, at + 88, p.Height);
        }
        private static Part ReadPart(byte[] data, int at)
        {
            // Validation guarantees that a record with flag byte 0 is entirely zero, so the
            // default Part matches it exactly.
            if (data[at] == 0) return new Part();
            // Signed fields are reinterpreted from their uint bits, so a negative sorting order
            // round-trips unchanged.
            return new Part { Present = true, Visible = (data[at] & 2) != 0, FlipX = (data[at] & 4) != 0, FlipY = (data[at] & 8) != 0, Perpendicular = (data[at] & 16) != 0, Layer = data[at + 1], SpriteId = (int)Get(data, at + 4), MaterialKey = Get(data, at + 8), SortingLayer = (int)Get(data, at + 12), SortingOrder = (int)Get(data, at + 16), Position = Vector(data, at + 20), Rotation = new Quaternion(Float(data, at + 32), Float(data, at + 36), Float(data, at + 40), Float(data, at + 44)), TransformScale = Vector(data, at + 48), SpriteScale = Vector(data, at + 60), Color = new Color(Float(data, at + 72), Float(data, at + 76), Float(data, at + 80), Float(data, at + 84)), Height = Float(data, at + 88) };
        }
        /// <summary>
        /// Writes least significant byte first, independent of the machine's byte order.
        /// </summary>
        private static void Put(byte[] data, int at, uint value)
        { data[at] = (byte)value; data[at + 1] = (byte)(value >> 8); data[at + 2] = (byte)(value >> 16); data[at + 3] = (byte)(value >> 24); }
        private static uint Get(byte[] data, int at)
        { return (uint)(data[at] | data[at + 1] << 8 | data[at + 2] << 16 | data[at + 3] << 24); }
        /// <summary>
        /// Copies raw bits, so NaN or infinity come through unchanged, and the Finite checks catch
        /// them separately.
        /// </summary>
        private static float Float(byte[] data, int at) { Bits bits = new Bits(); bits.U = Get(data, at); return bits.F; }
        private static void Float(byte[] data, int at, float value) { Bits bits = new Bits(); bits.F = value; Put(data, at, bits.U); }
        private static Vector3 Vector(byte[] data, int at) { return new Vector3(Float(data, at), Float(data, at + 4), Float(data, at + 8)); }
        private static void Vector(byte[] data, int at, Vector3 value) { Float(data, at, value.x); Float(data, at + 4, value.y); Float(data, at + 8, value.z); }
    }
}
