/*
 * Serializes a boss death scene, made of sprite, particle and clipped-sprite parts, into
 * fixed-layout packets. It checks incoming packets field by field and reassembles them into
 * frames. Encode first runs ValidFrame, then slices the parts into packets of 14 records of 80
 * bytes, or 4 records of 240 bytes when any part carries a MaterialState; WriteMaterial places
 * that state's 160-byte block after the base record. The receiver feeds each packet to an
 * Assembler for one enemy, which calls Valid and keeps copies until every index of one sequence
 * has arrived, then decodes them back into Part objects. Log text goes into the static
 * LastRejection, set by ValidFrame and Valid but not by ValidRange.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    public static class BashelliskDeathWire
    {
        /// <summary>
        /// Message tags byte 4 of every header, End is the only bit allowed in byte 5, and
        /// FlagRuntimePresentation (32) in a record's flags byte says bytes 52 to 63 hold sorting
        /// data rather than particle floats.
        /// </summary>
        public const byte Message = 185, End = 1, FlagRuntimePresentation = 32;
        public const byte KindSprite = 0, KindParticle = 1, KindClippedSprite = 2;
        public const string ParticleKeyPrefix = "particle/";
        /// <summary>
        /// A full plain packet is 20 + 14 * 80 = 1140 bytes; with at most 255 parts a frame needs
        /// at most 19 plain or 64 material packets, so packet index and count each fit in one byte.
        /// </summary>
        public const int HeaderSize = 20, RecordSize = 80, PerPacket = 14, MaxParts = 255;
        /// <summary>
        /// A material record is the 80-byte base record plus a 160-byte block of 24 header bytes
        /// and 34 four-byte floats, giving 20 + 4 * 240 = 980 bytes for a full material packet.
        /// </summary>
        public const int MaterialSize = 160, MaterialValues = 34, MaterialRecordSize = 240, MaterialPerPacket = 4;
        public const byte MaterialFormat = 1;

        /// <summary>
        /// Carrier for one material block; Values is readonly and sized at construction, so it has
        /// exactly MaterialValues slots.
        /// </summary>
        public sealed class MaterialState
        {
            public ushort MaterialId;
            public byte Kind, Layer;
            public int SortingLayer, SortingOrder, Queue;
            public ushort Keywords;
            public bool IgnoreTilt;
            public readonly float[] Values = new float[MaterialValues];
        }

        /// <summary>
        /// Header check shared by the object path and the byte path, so both accept the same
        /// headers.
        /// </summary>
        private static bool MaterialHeader(byte kind, byte layer, int order, int queue, ushort keywords)
        {
            // Kind 0 to 4, layer 0 to 31, order within the 16-bit signed range, queue -1 to 5000,
            // and no keyword bit above bit 9.
            if (kind > 4 || layer > 31 || order < short.MinValue || order > short.MaxValue || queue < -1 ||
                queue > 5000 || (keywords & unchecked((ushort)~((1 << 10) - 1))) != 0) return false;
            // Kind narrows the keyword bits: kinds 0 and 4 may use bits 0 to 7, kind 1 only bits 8
            // and 9, other kinds none; kind 1 with keywords 1 fails here.
            int valid = kind == KindSprite || kind == 4 ? (1 << 8) - 1 : kind == KindParticle ? 3 << 8 : 0;
            if ((keywords & (ushort)~valid) != 0) return false;
            // Bits form pairs (0-1, 2-3, up to 8-9) and at most one bit per pair may be set:
            // keywords 3 fails on the first pair, while 5 (bits 0 and 2) passes.
            for (int bit = 0; bit < 10; bit += 2) if ((keywords & (3 << bit)) == (3 << bit)) return false;
            return true;
        }

        /// <summary>
        /// Every value must be finite, and each slot the kind does not use must be exactly zero.
        /// </summary>
        private static bool MaterialValue(byte kind, int index, float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            bool image = index >= 4 && index < 8 && kind != KindSprite;
            bool mask = index >= 8 && index < 12 && kind != KindParticle;
            int texture = index - 12;
            // Slots 12 to 21 are texture slots: kind 0 may use all ten, kinds 1 and 4 the first
            // four, other kinds the first two; for kind 1, index 14 (texture 2) may be nonzero but
            // index 16 (texture 4) must be 0. Slots 22 to 25 are open to every kind.
            bool unused = index >= 12 && index < 22 && texture >= (kind == KindParticle || kind == 4 ? 4 : kind == KindSprite ? 10 : 2);
            bool specific = index >= 26 && kind != KindSprite;
            return (!image && !mask && !unused && !specific) || value == 0f;
        }

        /// <summary>
        /// Applies the byte reader's header and slot rules to an object; MaterialId, SortingLayer
        /// and IgnoreTilt are not constrained.
        /// </summary>
        public static bool ValidMaterial(MaterialState state)
        {
            if (state == null || !MaterialHeader(state.Kind, state.Layer, state.SortingOrder, state.Queue, state.Keywords)) return false;
            for (int i = 0; i < MaterialValues; i++) if (!MaterialValue(state.Kind, i, state.Values[i])) return false;
            return true;
        }

        private static bool MaterialRange(byte[] data, int offset)
        {
            // Subtracting on the length side avoids the int overflow that offset + MaterialSize
            // could hit, and a data array shorter than 160 bytes gives a negative bound, so every
            // offset fails.
            return data != null && offset >= 0 && offset <= data.Length - MaterialSize;
        }

        /// <summary>
        /// Byte order is fixed by shifts, so the block is little-endian whatever the host's
        /// endianness.
        /// </summary>
        private static void Material16(byte[] data, int at, ushort value)
        {
            data[at] = (byte)value;
            data[at + 1] = (byte)(value >> 8);
        }

        private static ushort Material16(byte[] data, int at)
        {
            return (ushort)(data[at] | (data[at + 1] << 8));
        }

        private static void Material32(byte[] data, int at, uint value)
        {
            data[at] = (byte)value;
            data[at + 1] = (byte)(value >> 8);
            data[at + 2] = (byte)(value >> 16);
            data[at + 3] = (byte)(value >> 24);
        }

        private static uint Material32(byte[] data, int at)
        {
            return (uint)(data[at] | (data[at + 1] << 8) | (data[at + 2] << 16) | (data[at + 3] << 24));
        }

        /// <summary>
        /// Overlays a uint and a float at one address so a float's exact bit pattern can pass
        /// through the little-endian helpers.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private struct MaterialBits
        {
            [System.Runtime.InteropServices.FieldOffset(0)] public uint U;
            [System.Runtime.InteropServices.FieldOffset(0)] public float F;
        }

        private static void MaterialFloat(byte[] data, int at, float value)
        {
            var bits = new MaterialBits { F = value };
            Material32(data, at, bits.U);
        }

        /// <summary>
        /// Returns exactly the bits written, so values round-trip unchanged; the validators also
        /// use it to read the base record's floats.
        /// </summary>
        private static float MaterialFloat(byte[] data, int at)
        {
            var bits = new MaterialBits { U = Material32(data, at) };
            return bits.F;
        }

        public static bool WriteMaterial(MaterialState state, byte[] data, int offset)
        {
            // Validation comes before any write, so a false result leaves data untouched.
            if (!MaterialRange(data, offset) || !ValidMaterial(state)) return false;
            // Block layout: 0-1 id, 2 kind, 3 layer, 4 sorting layer, 8 sorting order and 12 queue
            // (4 bytes each), 16-17 keywords, 18 tilt flag, 19-23 zero, then the 34 floats from
            // 24.
            Material16(data, offset, state.MaterialId);
            data[offset + 2] = state.Kind;
            data[offset + 3] = state.Layer;
            // Negative ints are stored as their two's-complement bits and cast back on read; queue
            // -1 becomes 0xFFFFFFFF.
            Material32(data, offset + 4, unchecked((uint)state.SortingLayer));
            Material32(data, offset + 8, unchecked((uint)state.SortingOrder));
            Material32(data, offset + 12, unchecked((uint)state.Queue));
            Material16(data, offset + 16, state.Keywords);
            data[offset + 18] = state.IgnoreTilt ? (byte)1 : (byte)0;
            // The byte validator rejects any nonzero byte from 19 to 23, so these must be cleared
            // even in a reused buffer.
            Array.Clear(data, offset + 19, 5);
            for (int i = 0; i < MaterialValues; i++) MaterialFloat(data, offset + 24 + i * 4, state.Values[i]);
            return true;
        }

        /* Reads only a complete, canonical 160-byte block. */
        public static bool ValidMaterial(byte[] data, int offset)
        {
            // On top of the object rules, byte 18 must be 0 or 1 and bytes 19 to 23 zero, exactly
            // what WriteMaterial writes.
            if (!MaterialRange(data, offset) || !MaterialHeader(data[offset + 2], data[offset + 3], unchecked((int)Material32(data, offset + 8)),
                unchecked((int)Material32(data, offset + 12)), Material16(data, offset + 16)) || data[offset + 18] > 1) return false;
            for (int i = 19; i < 24; i++) if (data[offset + i] != 0) return false;
            for (int i = 0; i < MaterialValues; i++) if (!MaterialValue(data[offset + 2], i, MaterialFloat(data, offset + 24 + i * 4))) return false;
            return true;
        }

        public static bool ReadMaterial(byte[] data, int offset, out MaterialState state)
        {
            // state is null on every false return, so the result must be checked before use.
            state = null;
            if (!ValidMaterial(data, offset)) return false;
            state = new MaterialState {
                MaterialId = Material16(data, offset),
                Kind = data[offset + 2],
                Layer = data[offset + 3],
                SortingLayer = unchecked((int)Material32(data, offset + 4)),
                SortingOrder = unchecked((int)Material32(data, offset + 8)),
                Queue = unchecked((int)Material32(data, offset + 12)),
                Keywords = Material16(data, offset + 16),
                IgnoreTilt = data[offset + 18] != 0
            };
            for (int i = 0; i < MaterialValues; i++) state.Values[i] = MaterialFloat(data, offset + 24 + i * 4);
            return true;
        }

        /// <summary>
        /// Which fields travel depends on Kind: particles carry Age, Seed, AngleX, AngleY and
        /// ScaleZ; other kinds carry SpriteScaleX, SpriteScaleY and, with HasPresentation, sorting
        /// data; only clipped sprites carry the clip edges. The defaults apply only to parts built
        /// locally, since decoding sets every field.
        /// </summary>
        public sealed class Part
        {
            public byte Kind; public ushort Id; public ushort Sprite; public byte Flags;
            public byte R = 255, G = 255, B = 255, A = 255; public uint Collection; public float X, Y, Z, Angle, ScaleX, ScaleY, SpriteScaleX, SpriteScaleY,
                Height, Age; public uint Seed; public float ScaleZ = 1, AngleX, AngleY, ClipLeft, ClipBottom, ClipRight = 1, ClipTop = 1;
            public bool HasPresentation, IgnoreTilt; public int SortingLayer; public short SortingOrder; public byte Layer;
            public MaterialState Material;
        }
        /// <summary>
        /// Sequence 0 is never valid, and an Ended frame must have an empty Parts array.
        /// </summary>
        public sealed class Frame { public ushort Enemy; public uint Sequence; public bool Ended; public Part[] Parts; }

        /* Rejects whole records with non-finite or out-of-range values. */
        private static bool Finite(float value)
        {
            // The bound is inclusive: 10000 passes, 10000.5 fails.
            return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= 10000f;
        }

        private static bool ValidIdentity(byte kind, byte flags, uint collection)
        {
            // Kind 0 to 2, flags 0 to 63 (the presentation bit plus the five low bits) and a
            // nonzero collection; flags 33 passes, 64 fails.
            return kind <= KindClippedSprite && flags <= (FlagRuntimePresentation | 31) && collection != 0;
        }

        private static bool ValidPose(byte kind, ushort sprite, float x, float y, float z, float angle, float scaleX, float scaleY,
            float localXOrAge, float localYOrSeed, float height)
        {
            if (!Finite(x) || !Finite(y) || !Finite(z) || !Finite(angle) || !Finite(scaleX) || !Finite(scaleY) || !Finite(localXOrAge) || !Finite(height)) return false;
            // For particles the seventh float is Age and must be non-negative, and sprite and
            // height must be zero. The eighth float goes unchecked because on the wire it holds
            // raw Seed bits, which need not form a finite float; other kinds need it finite as
            // SpriteScaleY.
            return kind == KindParticle ? sprite == 0 && localXOrAge >= 0f && height == 0f : Finite(localYOrSeed);
        }

        private static bool ValidExtension(byte kind, float value)
        {
            // Covers bytes 52 to 63 when no presentation data is present: particles may place any
            // bounded finite value there, other kinds must leave 0.
            return Finite(value) && (kind == KindParticle || value == 0f);
        }

        private static bool ValidClip(byte kind, float left, float bottom, float right, float top)
        {
            if (!Finite(left) || !Finite(bottom) || !Finite(right) || !Finite(top)) return false;
            // Non-clipped kinds must send four zero edges; clipped sprites need left <= right and
            // bottom <= top, and equal edges pass.
            return kind == KindClippedSprite ? left <= right && bottom <= top : left == 0f && bottom == 0f && right == 0f && top == 0f;
        }

        public static byte[][] Encode(Frame frame, byte revision)
        {
            // Returns null when ValidFrame fails. Thirty plain parts give packets of 14, 14 and 2
            // records, ten parts with any material give 4, 4 and 2, and an empty frame still gives
            // one 20-byte header-only packet.
            if (!ValidFrame(frame, out bool material)) return null; int recordSize = material ? MaterialRecordSize : RecordSize, limit = material ? MaterialPerPacket : PerPacket;
            int packets = Math.Max(1, (frame.Parts.Length + limit - 1) / limit);
            var result = new byte[packets][];
            for (int p = 0; p < packets; p++)
            {
                int count = Math.Min(limit, frame.Parts.Length - p * limit);
                // The new buffer is zeroed, supplying every reserved byte the validators require,
                // including the whole 160-byte tail of parts without a material.
                byte[] packet = new byte[HeaderSize + count * recordSize];
                // Header: 0-3 fixed magic, 4 message, 5 end flag, 6-7 total parts, 8-11 sequence,
                // 12-13 enemy, 14 packet index, 15 packet count, 16-17 records here, 18 revision,
                // 19 format.
                Array.Copy(BitConverter.GetBytes(1296520261u), packet, 4);
                packet[4] = Message; packet[5] = frame.Ended ? End : (byte)0;
                Array.Copy(BitConverter.GetBytes((ushort)frame.Parts.Length), 0, packet, 6, 2);
                Array.Copy(BitConverter.GetBytes(frame.Sequence), 0, packet, 8, 4);
                Array.Copy(BitConverter.GetBytes(frame.Enemy), 0, packet, 12, 2); packet[14] = (byte)p; packet[15] = (byte)packets;
                Array.Copy(BitConverter.GetBytes((ushort)count), 0, packet, 16, 2); packet[18] = revision;
                packet[19] = material ? MaterialFormat : (byte)0;
                for (int i = 0; i < count; i++)
                {
                    // Record: 0-1 id, 2 flags, 3 kind, 4-5 sprite, 6 material marker, 7 zero, 8-11
                    // collection, 12-47 nine floats, 48-51 colour, 52-63 particle or presentation
                    // data, 64-79 clip, then the material block at 80 in material frames.
                    Part r = frame.Parts[p * limit + i]; int o = HeaderSize + i * recordSize;
                    Array.Copy(BitConverter.GetBytes(r.Id), 0, packet, o, 2);
                    packet[o + 2] = r.Flags; packet[o + 3] = r.Kind;
                    Array.Copy(BitConverter.GetBytes(r.Sprite), 0, packet, o + 4, 2);
                    Array.Copy(BitConverter.GetBytes(r.Collection), 0, packet, o + 8, 4);
                    if (r.Material != null)
                    {
                        packet[o + 6] = MaterialFormat;
                        // The result can be ignored: ValidFrame already checked this state, and a
                        // non-null material means the frame uses 240-byte records, so the block
                        // fits.
                        WriteMaterial(r.Material, packet, o + RecordSize);
                    }
                    // For particles the seventh float is Age, and the eighth is written as 0 only
                    // to be overwritten by the Seed bits just below.
                    float[] values = { r.X, r.Y, r.Z, r.Angle, r.ScaleX, r.ScaleY, r.Kind == KindParticle ? r.Age : r.SpriteScaleX,
                        r.Kind == KindParticle ? 0f : r.SpriteScaleY, r.Height };
                    for (int k = 0; k < values.Length; k++) Array.Copy(BitConverter.GetBytes(values[k]), 0, packet, o + 12 + k * 4, 4);
                    if (r.Kind == KindParticle) Array.Copy(BitConverter.GetBytes(r.Seed), 0, packet, o + 40, 4);
                    packet[o + 48] = r.R; packet[o + 49] = r.G; packet[o + 50] = r.B; packet[o + 51] = r.A;
                    if (r.Kind == KindParticle)
                    {
                        Array.Copy(BitConverter.GetBytes(r.AngleX), 0, packet, o + 52, 4);
                        Array.Copy(BitConverter.GetBytes(r.AngleY), 0, packet, o + 56, 4);
                        Array.Copy(BitConverter.GetBytes(r.ScaleZ), 0, packet, o + 60, 4);
                    }
                    // Presentation data shares bytes 52 to 63 with the particle floats; the two
                    // branches never both run because one needs a particle and the other excludes
                    // it.
                    if (r.HasPresentation && r.Kind != KindParticle)
                    {
                        packet[o + 52] = 1; Array.Copy(BitConverter.GetBytes(r.SortingLayer), 0, packet, o + 56, 4);
                        Array.Copy(BitConverter.GetBytes(r.SortingOrder), 0, packet, o + 60, 2);
                        packet[o + 53] = r.Layer; packet[o + 62] = r.IgnoreTilt ? (byte)1 : (byte)0; // 54,55,63 reserved zero.
                    }
                    if (r.Kind == KindClippedSprite)
                    {
                        float[] clip = { r.ClipLeft, r.ClipBottom, r.ClipRight, r.ClipTop };
                        for (int k = 0; k < clip.Length; k++) Array.Copy(BitConverter.GetBytes(clip[k]), 0, packet, o + 64 + k * 4, 4);
                    }
                }
                result[p] = packet;
            }
            return result;
        }

        private static bool FrameReject(Part part, string rule)
        {
            // Stores which part broke which rule and returns false, so each check in ValidFrame is
            // one expression; a null part logs id, kind and sprite as -1.
            LastRejection = $"encode id={(part == null ? -1 : part.Id)} kind={(part == null ? -1 : part.Kind)} collection={(part == null ? 0u : part.Collection):X8} sprite={(part == null ? -1 : part.Sprite)} {rule}";
            return false;
        }

        internal static bool ValidFrame(Frame frame, out bool materials)
        {
            // Mirrors ValidCore's per-record rules on objects; materials reports whether any part
            // has a MaterialState, which switches the whole frame to 240-byte records.
            LastRejection = null; materials = false;
            // Frame-level failures such as 256 parts, sequence 0, or an ended frame with parts
            // leave LastRejection null.
            if (frame == null || frame.Sequence == 0 || frame.Parts == null || frame.Parts.Length > MaxParts || frame.Ended && frame.Parts.Length != 0) return false;
            var ids = new HashSet<ushort>();
            foreach (Part r in frame.Parts)
            {
                // The set spans the whole frame, so repeated ids are caught across future packet
                // boundaries too.
                if (r == null || !ids.Add(r.Id) || !ValidIdentity(r.Kind, r.Flags, r.Collection)) return FrameReject(r, "identity");
                bool particle = r.Kind == KindParticle;
                if (!ValidPose(r.Kind, r.Sprite, r.X, r.Y, r.Z, r.Angle, r.ScaleX, r.ScaleY, particle ? r.Age : r.SpriteScaleX,
                    r.SpriteScaleY, r.Height)) return FrameReject(r, "pose");
                if (particle && (!ValidExtension(r.Kind, r.AngleX) || !ValidExtension(r.Kind, r.AngleY) || !ValidExtension(r.Kind, r.ScaleZ))) return FrameReject(r, "particle-transform");
                // The flag must be set exactly when the part is a non-particle with
                // HasPresentation: a flagged particle, a flagged part without HasPresentation and
                // an unflagged sprite with HasPresentation all fail.
                if ((r.Flags & FlagRuntimePresentation) != 0 == (particle || !r.HasPresentation) || (!particle && r.HasPresentation && r.Layer > 31)) return FrameReject(r, "presentation");
                if (r.Kind == KindClippedSprite && !ValidClip(r.Kind, r.ClipLeft, r.ClipBottom, r.ClipRight, r.ClipTop)) return FrameReject(r, "clip");
                if (r.Material != null)
                {
                    // Materials are allowed only on non-particles, and one material anywhere
                    // switches the whole frame's format.
                    if (particle || !ValidMaterial(r.Material)) return FrameReject(r, $"material kind={r.Material.Kind} layer={r.Material.Layer} order={r.Material.SortingOrder} queue={r.Material.Queue} keywords={r.Material.Keywords}");
                    materials = true;
                }
            }
            return true;
        }

        // Diagnostics for logs.
        private static int rejectionPart = -1, rejectionKind = -1;
        public static string LastRejection { get; private set; }
        /// <summary>
        /// A null packet gives length 0 and fails the header check before any byte is read.
        /// </summary>
        public static bool Valid(byte[] packet, byte revision) { return ValidCore(packet, 0, packet == null ? 0 : packet.Length, revision, true); }
        /// <summary>
        /// Same checks without touching LastRejection or the static part fields.
        /// </summary>
        internal static bool ValidRange(byte[] packet, int offset, int length, byte revision) { return ValidCore(packet, offset, length, revision, false); }

        private static bool ValidCore(byte[] packet, int offset, int length, byte revision, bool diagnostic)
        {
            if (diagnostic) { LastRejection = null; rejectionPart = -1; }
            // Header: at least 20 bytes, the magic, the message tag, no bit but End in byte 5,
            // matching revision, format 0 or 1, and a nonzero sequence. With diagnostic false the
            // && short-circuits, so Reject is never called.
            if (length < HeaderSize || length > 1164 || BitConverter.ToUInt32(packet, offset) != 1296520261u ||
                packet[offset + 4] != Message || (packet[offset + 5] & ~End) != 0 || packet[offset + 18] != revision || packet[offset + 19] > MaterialFormat ||
                BitConverter.ToUInt32(packet, offset + 8) == 0) return diagnostic && Reject("header");
            bool material = packet[offset + 19] == MaterialFormat; int recordSize = material ? MaterialRecordSize : RecordSize,
                per = material ? MaterialPerPacket : PerPacket;
            int total = BitConverter.ToUInt16(packet, offset + 6), count = BitConverter.ToUInt16(packet, offset + 16);
            // Total at most 255, an ended packet empty, a material frame nonempty, the length
            // exactly header plus records, and the packet count and slice size Encode would
            // produce. Total 30 in plain format needs packet count 3, and index 2 must carry
            // min(14, 30 - 28) = 2 records, 180 bytes.
            if (total > MaxParts || count > per || ((packet[offset + 5] & End) != 0 && total != 0) ||
                material && total == 0 ||
                length != HeaderSize + count * recordSize || packet[offset + 15] != Math.Max(1, (total + per - 1) / per) ||
                packet[offset + 14] >= packet[offset + 15] || count != Math.Min(per, total - packet[offset + 14] * per)) return diagnostic && Reject("counts");
            int first = offset + HeaderSize;
            for (int i = 0; i < count; i++)
            {
                // Index and kind go into static fields so Reject can prefix them; header and count
                // rejections report part -1.
                int o = first + i * recordSize; byte kind = packet[o + 3]; if (diagnostic) { rejectionPart = i; rejectionKind = kind; }
                ushort sprite = BitConverter.ToUInt16(packet, o + 4), id = BitConverter.ToUInt16(packet, o);
                bool duplicate = false;
                // Only earlier records of this packet are compared; ids repeated across packets
                // are caught when the Assembler decodes the full frame.
                for (int j = first; j < o; j += recordSize)
                    if (BitConverter.ToUInt16(packet, j) == id) { duplicate = true; break; }
                // Byte 7 must be zero, and the material marker in byte 6 may be 1 only in
                // material-format packets.
                if (duplicate || packet[o + 7] != 0 ||
                    packet[o + 6] > (material ? MaterialFormat : (byte)0) ||
                    !ValidIdentity(kind, packet[o + 2], BitConverter.ToUInt32(packet, o + 8)))
                    return diagnostic ? Reject($"identity flags={packet[o + 2]} sprite={sprite} collection={BitConverter.ToUInt32(packet, o + 8):X8}") : false;
                // A marked record needs a non-particle kind and a canonical block at 80; an
                // unmarked record in a material packet must have all 160 tail bytes zero.
                if (material && packet[o + 6] == MaterialFormat)
                {
                    if (kind == KindParticle || !ValidMaterial(packet, o + RecordSize))
                        return diagnostic ? Reject($"material kind={kind} valid={ValidMaterial(packet, o + RecordSize)}") : false;
                }
                else if (material)
                    for (int reserved = RecordSize; reserved < MaterialRecordSize; reserved++)
                        if (packet[o + reserved] != 0) return diagnostic && Reject("material-reserved+" + reserved);
                // The float at 40 is passed even for particles; ValidPose ignores it there because
                // it holds the seed.
                if (!ValidPose(kind, sprite, MaterialFloat(packet, o + 12), MaterialFloat(packet, o + 16), MaterialFloat(packet, o + 20), MaterialFloat(packet, o + 24), MaterialFloat(packet, o + 28),
                    MaterialFloat(packet, o + 32), MaterialFloat(packet, o + 36), MaterialFloat(packet, o + 40),
                    MaterialFloat(packet, o + 44))) return diagnostic && Reject("pose");
                if ((packet[o + 2] & FlagRuntimePresentation) != 0 && kind == KindParticle) return diagnostic && Reject("presentation-on-particle");
                if ((packet[o + 2] & FlagRuntimePresentation) != 0)
                {
                    // Byte 52 must be 1, layer byte 53 at most 31, bytes 54, 55 and 63 zero, and
                    // tilt byte 62 0 or 1; the sorting layer at 56 and order at 60 are not
                    // range-checked.
                    if (packet[o + 52] != 1 || packet[o + 53] > 31 || packet[o + 54] != 0 || packet[o + 55] != 0 ||
                        packet[o + 62] > 1 || packet[o + 63] != 0)
                        return diagnostic ? Reject($"presentation-bytes 52={packet[o + 52]} 53={packet[o + 53]} 54={packet[o + 54]} 55={packet[o + 55]} 62={packet[o + 62]} 63={packet[o + 63]} 75={packet[o + 75]} 76={packet[o + 76]} sortingLayer={BitConverter.ToInt32(packet, o + 56)} order={BitConverter.ToInt16(packet, o + 60)}") : false;
                }
                else
                    for (int reserved = 52; reserved <= 60; reserved += 4)
                    {
                        // Without the flag the words at 52, 56 and 60 are particle floats: bounded
                        // and finite for particles, zero for every other kind.
                        float extension = BitConverter.ToSingle(packet, o + reserved);
                        if (!ValidExtension(kind, extension)) return diagnostic ? Reject($"pose52+{reserved}={extension}") : false;
                    }
                // Clip is checked for every kind, so non-clipped records must carry four zero
                // floats.
                if (!ValidClip(kind, MaterialFloat(packet, o + 64), MaterialFloat(packet, o + 68), MaterialFloat(packet, o + 72), MaterialFloat(packet, o + 76))) return diagnostic && Reject("clip");
            }
            return true;
        }
        /// <summary>
        /// Returns false so callers can write diagnostic &amp;&amp; Reject(...).
        /// </summary>
        private static bool Reject(string rule) { LastRejection = "part=" + rejectionPart + " kind=" + rejectionKind + " " + rule; return false; }

        /* A logical frame can span packets; it is accepted only once every packet has arrived.
           A conflicting packet marks the pending frame as rejected. */
        public sealed class Assembler
        {
            /// <summary>
            /// sequence is the frame being gathered, applied the last one delivered; total, format
            /// and chunks are fixed by the first packet of the pending sequence, and once ended is
            /// set every later packet is refused.
            /// </summary>
            private readonly ushort enemy;
            private uint sequence, applied;
            private int total; private byte format;
            private bool ended, rejected;
            private byte[][] chunks;

            public Assembler(ushort enemy) { this.enemy = enemy; }

            public Frame Accept(byte[] packet, byte revision)
            {
                // A Frame comes back only from the call that completes a sequence; packets must
                // pass Valid with the given revision and carry this enemy's id.
                if (ended || !Valid(packet, revision) || BitConverter.ToUInt16(packet, 12) != enemy) return null;
                uint seq = BitConverter.ToUInt32(packet, 8);
                // Sequences not newer than the last delivered one, as judged by
                // BossChildrenWire.IsNewer, are dropped.
                if (!BossChildrenWire.IsNewer(seq, applied)) return null;
                if (seq != sequence)
                {
                    // A different sequence replaces the pending one only if newer, so a late
                    // packet of an older frame cannot discard progress on a newer one.
                    if (!BossChildrenWire.IsNewer(seq, sequence)) return null;
                    sequence = seq;
                    total = BitConverter.ToUInt16(packet, 6);
                    format = packet[19];
                    rejected = false;
                    chunks = new byte[packet[15]][];
                }
                if (rejected) return null;
                // Every packet of a sequence must match the first on format, total and packet
                // count; a mismatch rejects the pending frame.
                if (format != packet[19] || total != BitConverter.ToUInt16(packet, 6) ||
                    chunks.Length != packet[15]) return RejectPending();
                // Valid keeps packet[14] below packet[15], which equals chunks.Length here. A
                // repeated index is ignored if byte-for-byte equal and rejects the frame
                // otherwise; the stored clone keeps later changes to the caller's buffer out.
                byte[] same = chunks[packet[14]];
                if (same != null)
                {
                    if (same.Length != packet.Length) return RejectPending();
                    for (int i = 0; i < same.Length; i++) if (same[i] != packet[i]) return RejectPending();
                    return null;
                } chunks[packet[14]] = (byte[])packet.Clone();
                // Chunks are decoded in index order, so parts come out in the sender's array
                // order.
                foreach (byte[] chunk in chunks) if (chunk == null) return null;
                Part[] all = new Part[total];
                var unique = new HashSet<ushort>();
                int at = 0;
                int size = format == MaterialFormat ? MaterialRecordSize : RecordSize;
                foreach (byte[] p in chunks)
                    for (int i = 0; i < BitConverter.ToUInt16(p, 16); i++)
                    {
                        int o = HeaderSize + i * size;
                        ushort id = BitConverter.ToUInt16(p, o);
                        if (!unique.Add(id)) return null; // Duplicate within one logical frame is malformed, not receiver overwrite.
                        MaterialState state = null;
                        // Valid already checked the marked block with the same rules ReadMaterial
                        // applies.
                        if (p[o + 6] != 0 && !ReadMaterial(p, o + RecordSize, out state)) return null;
                        // Fields are read as stored for every kind: for particles SpriteScaleX and
                        // SpriteScaleY also hold the Age and Seed bits; for presentation records
                        // AngleX, AngleY and ScaleZ hold the bytes also decoded as Layer,
                        // SortingLayer, SortingOrder and IgnoreTilt. Non-clipped parts decode with
                        // zero clip edges.
                        all[at++] = new Part {
                            Id = id, Kind = p[o + 3], Flags = p[o + 2], Material = state, Sprite = BitConverter.ToUInt16(p, o + 4), Collection = BitConverter.ToUInt32(p, o + 8),
                            X = BitConverter.ToSingle(p, o + 12), Y = BitConverter.ToSingle(p, o + 16), Z = BitConverter.ToSingle(p, o + 20), Angle = BitConverter.ToSingle(p, o + 24),
                            ScaleX = BitConverter.ToSingle(p, o + 28), ScaleY = BitConverter.ToSingle(p, o + 32), SpriteScaleX = BitConverter.ToSingle(p, o + 36),
                            SpriteScaleY = BitConverter.ToSingle(p, o + 40), Height = BitConverter.ToSingle(p, o + 44),
                            Age = p[o + 3] == KindParticle ? BitConverter.ToSingle(p, o + 36) : 0f, Seed = p[o + 3] == KindParticle ? BitConverter.ToUInt32(p, o + 40) : 0,
                            AngleX = BitConverter.ToSingle(p, o + 52), AngleY = BitConverter.ToSingle(p, o + 56), ScaleZ = BitConverter.ToSingle(p, o + 60),
                            ClipLeft = BitConverter.ToSingle(p, o + 64), ClipBottom = BitConverter.ToSingle(p, o + 68), ClipRight = BitConverter.ToSingle(p, o + 72), ClipTop = BitConverter.ToSingle(p, o + 76),
                            HasPresentation = (p[o + 2] & FlagRuntimePresentation) != 0,
                            SortingLayer = (p[o + 2] & FlagRuntimePresentation) != 0 ? BitConverter.ToInt32(p, o + 56) : 0,
                            SortingOrder = (p[o + 2] & FlagRuntimePresentation) != 0 ? BitConverter.ToInt16(p, o + 60) : (short)0,
                            IgnoreTilt = (p[o + 2] & FlagRuntimePresentation) != 0 && p[o + 62] != 0,
                            Layer = (p[o + 2] & FlagRuntimePresentation) != 0 ? p[o + 53] : (byte)0,
                            R = p[o + 48], G = p[o + 49], B = p[o + 50], A = p[o + 51]
                        };
                    }
                // An ended packet must have total 0, so it is the only packet of its frame, and
                // after it this assembler returns null for everything.
                applied = seq; ended = (packet[5] & End) != 0;
                return new Frame { Enemy = enemy, Sequence = seq, Ended = ended, Parts = all };
            }

            private Frame RejectPending()
            {
                // Later packets of this sequence return null until a newer sequence starts a fresh
                // frame.
                rejected = true; chunks = null;
                return null;
            }
        }
    }
}
