using System;

namespace EtgMultiplayer
{
    /// <summary>
    /// Hostile enemy render-state wire contract.
    ///
    /// Packet layout:
    ///
    /// [12-byte header]
    ///   [5]     reserved    must be zero
    ///   [6]     count       the record count (0-255)
    ///   [7]     revision    the enemy-render wire revision this snapshot encodes
    ///
    /// [repeated count records, 10 bytes each before optional presentation fields]
    ///   [0..1]  unit id            stable combat id
    ///   [2..3]  quantized x position
    ///   [4..5]  quantized y position
    ///   [6]     snap flags
    ///   [7]     animation clip
    ///   [8]     animation frame    255 when there is none
    ///   [9]     optional mask      bit 0 shadow, 1 height, 2 gun, 3 beam, 4 clip FPS, 5 time scale; bits 6-7 are zero
    /// [optional tails in ascending bit order]
    ///   [+0]    shadow sprite      255 is the default and is omitted
    ///   [+0..+1] quantized height  signed, 256 units per world unit
    ///   [+0..+3] gun pose
    ///   [+0]    beam held          0 or 1
    ///   [+0..+3] clip FPS          IEEE-754 float
    ///   [+0..+3] time scale        IEEE-754 float
    /// </summary>
    public static class EnemySnapWire
    {
        /// <summary>Fixed packet header preceding the records.</summary>
        public const int HeaderSize = 12;

        /// <summary>id(2) + x(2) + y(2) + flags + clip + frame + optMask.</summary>
        public const int BaseRecordSize = 10;

        /// <summary>Largest record (all six optional fields).</summary>
        public const int MaxRecordSize = 26;

        public const int LegacyRecordSize = 32;

        // optMask flag bits (ComputeOptMask sets exactly these when the value is non-default)
        public const byte OptShadowSprite = 1 << 0;
        public const byte OptHeight = 1 << 1;
        public const byte OptGunPose = 1 << 2;
        public const byte OptBeamHold = 1 << 3;
        public const byte OptClipFps = 1 << 4;
        public const byte OptTimeScale = 1 << 5;
        /// <summary>
        /// Bits 6 and 7 fall outside this mask. A record that sets either one cannot be sized, so
        /// readers reject it.
        /// </summary>
        public const byte OptDefinedMask = OptShadowSprite | OptHeight | OptGunPose | OptBeamHold | OptClipFps | OptTimeScale;

        /// <summary>
        /// An omitted shadow field decodes back to this value, so 255 never goes on the wire.
        /// </summary>
        public const byte DefaultShadowSprite = 255;
        public const float DefaultTimeScale = 1.0f;

        /// <summary>Quantized height scale: 256 units per world unit.</summary>
        public const float HeightQuantScale = 256.0f;

        // ---- height quantization ----

        /// <summary>Clamp the float BEFORE converting: a non-finite or out-of-range value
        /// would otherwise overflow the short cast.</summary>
        public static short QuantizeHeight(float height)
        {
            // A non-finite height quantizes to 0, so ComputeOptMask leaves the height field out
            // and the receiver reads 0.
            if (float.IsNaN(height) || float.IsInfinity(height)) return 0;
            // Example: 1.5 world units gives 384. The clamps below limit the range to about ±128
            // world units.
            float scaled = height * HeightQuantScale;
            if (scaled >= 32767f) return 32767;
            if (scaled <= -32768f) return -32768;
            // Math.Round rounds midpoints to even by default, so a scaled value of 0.5 gives 0 and
            // 1.5 gives 2.
            return (short)Math.Round(scaled);
        }

        /// <summary>
        /// Example: 384 gives 1.5. The resolution is 1/256 of a world unit.
        /// </summary>
        public static float DequantizeHeight(short qHeight) { return qHeight / HeightQuantScale; }

        // ---- optional-field mask ----

        /// <summary>Which optional mechanism fields are non-default. Unchanged fields are
        /// omitted entirely.</summary>
        public static byte ComputeOptMask(byte shadowSprite, float height, EnemyGunPose gunPose, byte beamHold, float clipFps, float timeScale)
        {
            byte mask = 0;
            if (shadowSprite != DefaultShadowSprite) mask |= OptShadowSprite;
            // This tests the quantized value, so a height that rounds to 0 (at most 1/512 world
            // unit) is left out instead of being sent as zero.
            if (QuantizeHeight(height) != 0) mask |= OptHeight;
            if (!gunPose.IsEmpty) mask |= OptGunPose;
            if (beamHold != 0) mask |= OptBeamHold;
            // The default clip FPS is 0. NaN fails every comparison, so non-finite values need
            // explicit checks. They are then sent, and the reader marks the record invalid.
            if (Math.Abs(clipFps) > 0.0001f || float.IsNaN(clipFps) || float.IsInfinity(clipFps)) mask |= OptClipFps;
            // Same rule as above, around the default time scale of 1.0.
            if (Math.Abs(timeScale - DefaultTimeScale) > 0.001f || float.IsNaN(timeScale) || float.IsInfinity(timeScale)) mask |= OptTimeScale;
            return mask;
        }

        /// <summary>Sum of optional-tail bytes implied by the mask (bit order is ascending,
        /// which is also the decode order — a future bit cannot shift an older field).</summary>
        public static int OptionalTailSize(byte optMask)
        {
            int size = 0;
            if ((optMask & OptShadowSprite) != 0) size += 1;
            if ((optMask & OptHeight) != 0) size += 2;
            // These 4 bytes must match what WriteCompact writes and what ReadCompact consumes.
            // Writer and reader both advance by 4.
            if ((optMask & OptGunPose) != 0) size += 4;
            if ((optMask & OptBeamHold) != 0) size += 1;
            if ((optMask & OptClipFps) != 0) size += 4;
            if ((optMask & OptTimeScale) != 0) size += 4;
            return size;
        }

        /// <summary>Wire bytes implied by an optMask: 10 + the optional tail.</summary>
        public static int RecordSize(byte optMask) { return BaseRecordSize + OptionalTailSize(optMask); }

        /// <summary>
        /// Example: a non-zero height plus a time scale of 2 gives 10 + 2 + 4 = 16. All six fields
        /// give 26 (MaxRecordSize).
        /// </summary>
        public static int RecordSizeFor(byte shadowSprite, float height, EnemyGunPose gunPose, byte beamHold, float clipFps, float timeScale)
        {
            return RecordSize(ComputeOptMask(shadowSprite, height, gunPose, beamHold, clipFps, timeScale));
        }

        /// <summary>
        /// Append a record at off. Returns the offset immediately after the record's
        /// last byte — the packer advances by this, never by a fixed record size.
        /// Nothing is ever written past what the implied optMask says.
        /// </summary>
        public static int WriteRecord(byte[] buf, int off, ushort id, short qx, short qy,
            byte snapFlags, byte clipIdx, byte frameIdx,
            byte shadowSprite, float height, EnemyGunPose gunPose, byte beamHold, float clipFps, float timeScale)
        {
            // The mask is derived from the values, so the mask byte and the tail written below
            // always agree. The caller must provide RecordSizeFor(...) bytes from off, because
            // nothing here checks bounds.
            byte optMask = ComputeOptMask(shadowSprite, height, gunPose, beamHold, clipFps, timeScale);
            ProjectileWire.WriteUInt16(buf, off, id);
            // Casting short to ushort keeps the bit pattern. The reader restores the sign with
            // ToInt16.
            ProjectileWire.WriteUInt16(buf, off + 2, (ushort)qx);
            ProjectileWire.WriteUInt16(buf, off + 4, (ushort)qy);
            buf[off + 6] = snapFlags;
            buf[off + 7] = clipIdx;
            buf[off + 8] = frameIdx;
            buf[off + 9] = optMask;
            // The tail order must match OptionalTailSize and TryReadRecord.
            int p = off + BaseRecordSize;
            if ((optMask & OptShadowSprite) != 0) buf[p++] = shadowSprite;
            if ((optMask & OptHeight) != 0)
            {
                short qh = QuantizeHeight(height);
                ProjectileWire.WriteUInt16(buf, p, (ushort)qh);
                p += 2;
            }
            if ((optMask & OptGunPose) != 0)
            {
                gunPose.WriteCompact(buf, p);
                p += 4;
            }
            if ((optMask & OptBeamHold) != 0) buf[p++] = beamHold;
            if ((optMask & OptClipFps) != 0)
            {
                ProjectileWire.WriteSingle(buf, p, clipFps);
                p += 4;
            }
            if ((optMask & OptTimeScale) != 0)
            {
                ProjectileWire.WriteSingle(buf, p, timeScale);
                p += 4;
            }
            return p;
        }

        /// <summary>
        /// Accepts only a packet with a zero reserved byte, the expected revision, and
        /// exactly `count` records whose implied lengths fill it to the end.
        /// </summary>
        public static bool IsCompletePacket(byte[] data, byte expectedRevision)
        {
            // A null array is rejected here rather than dereferenced.
            return data != null && IsCompleteRange(data, 0, data.Length, expectedRevision);
        }

        internal static bool IsCompleteRange(byte[] data, int offset, int length, byte expectedRevision)
        {
            if (length < HeaderSize) return false;
            // Header bytes 0-4 are not checked here.
            if (data[offset + 5] != 0 || data[offset + 7] != expectedRevision) return false;
            int count = data[offset + 6];
            int end = offset + length;
            int off = offset + HeaderSize;
            for (int i = 0; i < count; i++)
            {
                // The base record must fit before its mask byte at off+9 can be read. Comparing
                // against end - size keeps off + size from overflowing.
                if (off > end - BaseRecordSize) return false;
                byte mask = data[off + 9];
                if ((mask & ~OptDefinedMask) != 0) return false;
                int recordSize = BaseRecordSize + OptionalTailSize(mask);
                if (off > end - recordSize) return false;
                off += recordSize;
            }
            // Trailing bytes after the counted records reject the packet. A header-only packet
            // with count 0 is accepted.
            return off == end;
        }

        /// <summary>
        /// Read one record at off. `off` advances by the record's implied length
        /// (10 + optional tail per optMask). A false return with off unchanged means the
        /// record is truncated or carries undefined optMask bits; the receiver must then
        /// reject the whole packet.
        ///
        /// `recordValid` is false whenever a defined optional field carries a malformed
        /// value; `off` still advances past that record. `undefinedFlag` marks undefined
        /// optMask bits, an undefined gun-pose value or undefined beam-held bits.
        /// Missing optional fields take the wire defaults.
        /// </summary>
        public static bool TryReadRecord(byte[] data, int length, ref int off,
            out ushort id, out short qx, out short qy,
            out byte snapFlags, out byte clipIdx, out byte frameIdx,
            out byte shadowSprite, out float height, out EnemyGunPose gunPose,
            out bool beamHold, out float clipFps, out float timeScale, out bool recordValid, out bool undefinedFlag)
        {
            // Every out value gets its wire default before any return, so omitted optional fields
            // need no further assignment.
            id = 0; qx = 0; qy = 0; snapFlags = 0; clipIdx = 0; frameIdx = 255;
            shadowSprite = DefaultShadowSprite; height = 0f; gunPose = default(EnemyGunPose);
            beamHold = false; clipFps = 0f; timeScale = DefaultTimeScale;
            recordValid = false;
            undefinedFlag = false;
            // length is the caller's end of valid data and may be less than data.Length.
            if (data == null || off < 0 || off + BaseRecordSize > length) return false;
            byte optMask = data[off + 9];
            // Bits 6 and 7 are unassigned; any undefined bit invalidates the record shape.
            if ((optMask & ~OptDefinedMask) != 0)
            {
                undefinedFlag = true;
                return false;
            }
            int recordSize = BaseRecordSize + OptionalTailSize(optMask);
            // A truncated record returns false with off still unchanged.
            if (off + recordSize > length) return false;
            id = System.BitConverter.ToUInt16(data, off);
            qx = System.BitConverter.ToInt16(data, off + 2);
            qy = System.BitConverter.ToInt16(data, off + 4);
            snapFlags = data[off + 6];
            clipIdx = data[off + 7];
            frameIdx = data[off + 8];
            int p = off + BaseRecordSize;
            // off advances before the tail is parsed, so a malformed field still skips exactly one
            // record and keeps the next one aligned.
            off = off + recordSize;
            bool valid = true;
            if ((optMask & OptShadowSprite) != 0) shadowSprite = data[p++];
            if ((optMask & OptHeight) != 0)
            {
                short qh = System.BitConverter.ToInt16(data, p);
                height = DequantizeHeight(qh);
                p += 2;
            }
            if ((optMask & OptGunPose) != 0)
            {
                bool finite;
                if (!EnemyGunPose.ReadCompact(data, p, out gunPose, out finite))
                {
                    // A rejected pose with finite floats carries an undefined value.
                    if (finite) undefinedFlag = true;
                    valid = false;
                }
                // The pose is advanced past even when rejected, so later fields stay aligned.
                p += 4;
            }
            if ((optMask & OptBeamHold) != 0)
            {
                byte held = data[p++];
                // Only the documented boolean bit is valid; other bits are undefined.
                if ((held & 0xFE) != 0)
                {
                    undefinedFlag = true;
                    valid = false;
                }
                else beamHold = (held & 1) != 0;
            }
            if ((optMask & OptClipFps) != 0)
            {
                clipFps = ProjectileWire.ReadSingle(data, p);
                // A non-finite FPS invalidates the record but is not an undefined flag.
                if (float.IsNaN(clipFps) || float.IsInfinity(clipFps)) valid = false;
                p += 4;
            }
            if ((optMask & OptTimeScale) != 0)
            {
                timeScale = ProjectileWire.ReadSingle(data, p);
                // A zero time scale is accepted; a negative one is not.
                if (float.IsNaN(timeScale) || float.IsInfinity(timeScale) || timeScale < 0.0f) valid = false;
                p += 4;
            }
            // Returning true with recordValid false means the shape parsed, so the caller can drop
            // this record and keep reading.
            recordValid = valid;
            return true;
        }

        /// <summary>
        /// Dirty comparison: dirty if no position was published yet or the idle-refresh
        /// interval elapsed (force-resend), or if the position or any animation,
        /// height or presentation field changed. Floats are compared with small
        /// tolerances. The idle interval itself is supplied by the caller.
        /// </summary>
        public static bool ShouldMarkDirty(bool hasPublishedPosition, float now, float lastSentAt, float idleRefreshInterval,
            bool posMoved, bool prevMoved,
            byte snapFlags, byte prevFlags, byte clipIdx, byte prevClip,
            byte frameIdx, byte prevFrame,
            byte shadowSprite, byte prevShadow,
            byte beamHold, byte prevBeamHold,
            float height, float prevHeight,
            float clipFps, float prevClipFps,
            float timeScale, float prevTimeScale,
            EnemyGunPose gunPose, EnemyGunPose prevGunPose)
        {
            // Before the first publish this is always dirty, whatever lastSentAt holds.
            bool forceResend = !hasPublishedPosition || (now - lastSentAt) >= idleRefreshInterval;
            // Movement on this tick or the previous one marks the record dirty. The frame check
            // only compares "no frame" (255) against "some frame", so a change from one frame
            // index to another does not mark it dirty on its own.
            return forceResend
                || posMoved || prevMoved
                || snapFlags != prevFlags
                || clipIdx != prevClip
                || (frameIdx == 255) != (prevFrame == 255)
                || shadowSprite != prevShadow
                || beamHold != prevBeamHold
                || Math.Abs(height - prevHeight) > 0.001f
                || Math.Abs(clipFps - prevClipFps) > 0.01f
                || Math.Abs(timeScale - prevTimeScale) > 0.001f
                || gunPose.flags != prevGunPose.flags
                || gunPose.rotation != prevGunPose.rotation
                || gunPose.heightTier != prevGunPose.heightTier
                || gunPose.left != prevGunPose.left
                || gunPose.right != prevGunPose.right;
        }
    }
}
