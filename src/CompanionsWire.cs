/*
 * Defines the binary layout of companion and orbital state packets and of ends packets listing
 * record keys, with shape checks that reject a packet before any record in it is used. A state
 * packet is a 26-byte header followed by up to 20 records. Each record is an 18-byte header plus
 * an optional definition whose meaning depends on its kind: an actor name, an orbital item id with
 * a variant, or a 12-byte hover pose. IsStateShape walks every record through the same reader used
 * for decoding, then rejects duplicate keys and trailing bytes. The write helpers quantise angles,
 * offsets and ids into the byte ranges the readers accept.
 */
using System;

namespace EtgMultiplayer
{
    // Binary companion/orbital state: record layout, shape checks and
    // definition decode.
    public static class CompanionsWire
    {
        public const byte MsgState = 158;
        public const byte MsgEnds = 159;
        public const int StateHeader = 26;
        public const int RecordHeaderSize = 18;
        public const int MaxStateBytes = 1164;
        public const int MaxRecords = 20;
        public const int ActorGuidMax = 40;
        public const int OrbitalVariantMax = 8;
        public const int EndsHeader = 20;
        public const byte MaxSlot = 3;
        public const byte KindActor = 1, KindOrbital = 2, KindOrbitalUpgrade = 3,
                          KindHover = 4;
        // Hover pose definition:
        // gunId u16 | spriteId u16 | aimDegrees u16 (182.04445 per degree) |
        // relX i16 | relY i16 (1/256 units) | creator index u8 | creator kind u8.
        public const int HoverPoseLength = 12;
        public const int HoverGunIdOffset = 0, HoverSpriteIdOffset = 2, HoverAimOffset = 4, HoverRelXOffset = 6, HoverRelYOffset = 8, HoverCreatorIndexOffset = 10, HoverCreatorKindOffset = 11;
        public const byte HoverCreatorKindWeapon = 0, HoverCreatorKindItem = 1;
        public const float HoverRelScale = 256f, HoverAimScale = 65536f / 360f;
        public const byte FlagHoverYFlip = 16;
        public const byte FlagDefinition = 0x1, FlagFlip = 0x2, FlagMoving = 0x4, FlagVisible = 0x8, FlagLuteBuff = 0x20;
        /// <summary>
        /// Allowed flags per kind: 0x2F for actor and orbital records (definition, flip, moving,
        /// visible, lute buff) and 0x19 for hover records (definition, visible, Y flip).
        /// </summary>
        const byte FlagKnown = 0x0F, FlagKnownHover = 0x19;

        // Reads one record. defLength excludes the record header; defOffset is
        // an absolute position in `data`. Returns false on truncation or a
        // corrupt field.
        public static bool TryReadRecord(byte[] data, int at, out int key, out byte flags, out byte kind, out int clip, out int frame, out int angle, out int defOffset, out int defLength, out int next)
        {
            return TryReadRecordSlice(new PacketSlice(data), at, out key, out flags, out kind, out clip, out frame, out angle, out defOffset, out defLength, out next);
        }

        /// <summary>
        /// Record layout: key i32 at 0, flags at 4, kind at 5, clip at 6, frame at 7, angle at 8,
        /// definition length at 9, world X float at 10, world Y float at 14. Every output is set
        /// first, so a false result leaves zeros and next equal to at.
        /// </summary>
        private static bool TryReadRecordSlice(PacketSlice data, int at, out int key, out byte flags, out byte kind, out int clip, out int frame, out int angle, out int defOffset, out int defLength, out int next)
        {
            key = 0; flags = 0; kind = 0; clip = 0; frame = 0; angle = 0;
            defOffset = 0; defLength = 0; next = at;
            // Written as a subtraction, so a large at cannot overflow the bound check.
            if (at < 0 || at > data.Length - RecordHeaderSize) return false;
            key = data.ReadInt32(at);
            flags = data[at + 4]; kind = data[at + 5];
            clip = data[at + 6]; frame = data[at + 7]; angle = data[at + 8]; defLength = data[at + 9];
            // The world coordinates are not returned, but a NaN or infinite one still rejects the
            // record.
            float wx = data.ReadSingle(at + HoverCreatorIndexOffset), wy = data.ReadSingle(at + 14);
            if (float.IsNaN(wx) || float.IsInfinity(wx) || float.IsNaN(wy) || float.IsInfinity(wy)) return false;
            if (kind != KindActor && kind != KindOrbital && kind != KindOrbitalUpgrade && kind != KindHover) return false;
            byte known = kind == KindHover ? FlagKnownHover : (byte)(FlagKnown | FlagLuteBuff);
            if ((flags & ~known) != 0) return false;
            if (defLength > data.Length - at - RecordHeaderSize) return false;
            bool hasDefinition = (flags & FlagDefinition) != 0;
            if (kind == KindHover)
            {
                // A hover record must carry exactly a 12-byte pose and leave clip, frame and angle
                // at zero.
                if (!hasDefinition || defLength != HoverPoseLength) return false;
                if (clip != 0 || frame != 0 || angle != 0) return false;
                int hover = at + RecordHeaderSize;
                if (data.ReadUInt16(hover + HoverGunIdOffset) == 0) return false;
                byte creator = data[hover + HoverCreatorKindOffset];
                if (creator != HoverCreatorKindWeapon && creator != HoverCreatorKindItem) return false;
                defOffset = hover; next = hover + HoverPoseLength;
                return true;
            }
            if (hasDefinition)
            {
                if (defLength <= 0) return false;
                if (kind == KindOrbital || kind == KindOrbitalUpgrade)
                {
                    // Item id plus up to 8 variant bytes, so 4 to 12 bytes.
                    if (defLength < 4 || defLength > 4 + OrbitalVariantMax) return false;
                    // Orbital/upgrade definitions carry a positive item id and
                    // an optional short printable variant.
                    if (data.ReadInt32(at + RecordHeaderSize) <= 0) return false;
                    for (int i = 4; i < defLength; i++) { byte c = data[at + RecordHeaderSize + i]; if (c < 0x20 || c > 0x7e) return false; }
                }
                else
                {
                    // Actor definitions are up to 40 printable ASCII bytes.
                    if (defLength > ActorGuidMax) return false;
                    for (int i = 0; i < defLength; i++) { byte c = data[at + RecordHeaderSize + i]; if (c < 0x20 || c > 0x7e) return false; }
                }
            }
            else if (defLength != 0) return false;
            if (at + RecordHeaderSize + defLength > data.Length) return false;
            defOffset = at + RecordHeaderSize;
            next = defOffset + defLength;
            return true;
        }

        public static int WriteRecord(byte[] data, int at, uint key, byte flags, byte kind,
            int clip, int frame, int angle, byte[] definition, int definitionLength,
            float worldX = 0f, float worldY = 0f)
        {
            // There are no bounds checks here, so the caller must size data for at + 18 +
            // definitionLength. The key keeps its bits through the int cast; clip, frame, angle
            // and the length byte keep only their low 8 bits.
            BitConverter.GetBytes((int)key).CopyTo(data, at);
            data[at + 4] = flags; data[at + 5] = kind;
            data[at + 6] = (byte)clip; data[at + 7] = (byte)frame; data[at + 8] = (byte)angle;
            data[at + 9] = (byte)definitionLength;
            BitConverter.GetBytes(worldX).CopyTo(data, at + HoverCreatorIndexOffset);
            BitConverter.GetBytes(worldY).CopyTo(data, at + 14);
            if (definitionLength > 0 && definition != null) Array.Copy(definition, 0, data, at + RecordHeaderSize, definitionLength);
            // Returns the offset at which the next record starts.
            return at + RecordHeaderSize + definitionLength;
        }

        // Orbital definition = 4-byte item id + an optional variant name.
        public static bool OrbitalDefinition(byte[] data, int defOffset, int defLength, out int itemId, out string variant)
        {
            itemId = 0; variant = "";
            if (data == null || defOffset < 0 || defLength < 4) return false;
            // Compared by subtraction, so defOffset + defLength never has to be computed.
            if (defOffset > data.Length - defLength) return false;
            itemId = BitConverter.ToInt32(data, defOffset);
            if (itemId <= 0) return false;
            int nameLen = defLength - 4;
            if (nameLen <= 0) return true;
            char[] chars = new char[nameLen];
            // Each byte becomes one char with the same code value.
            for (int i = 0; i < nameLen; i++) chars[i] = (char)data[defOffset + 4 + i];
            variant = new string(chars);
            return true;
        }

        public static void WriteHoverPose(byte[] definition, int gunId, int spriteId,
            float aimDegrees, float relX, float relY, byte creatorIndex, byte creatorKind)
        {
            if (definition == null || definition.Length < HoverPoseLength) return;
            // Ids are clamped to 0..65535 and stored low byte first.
            int g = gunId < 0 ? 0 : (gunId > 0xffff ? 0xffff : gunId);
            int s = spriteId < 0 ? 0 : (spriteId > 0xffff ? 0xffff : spriteId);
            definition[0] = (byte)(g & 0xff); definition[1] = (byte)(g >> 8);
            definition[2] = (byte)(s & 0xff); definition[3] = (byte)(s >> 8);
            // The % operator keeps the sign, so negative angles are shifted into [0, 360) first.
            // 90 degrees becomes 16384, and 359.999 rounds to 65536 and wraps to 0.
            float a = aimDegrees % 360f; if (a < 0f) a += 360f;
            int ai = (int)Math.Round(a * HoverAimScale, MidpointRounding.AwayFromZero);
            if (ai >= 0x10000) ai -= 0x10000; if (ai < 0) ai = 0;
            definition[4] = (byte)(ai & 0xff); definition[5] = (byte)(ai >> 8);
            short rx = QuantiseHoverRel(relX), ry = QuantiseHoverRel(relY);
            definition[6] = (byte)(rx & 0xff); definition[7] = (byte)((rx >> 8) & 0xff);
            definition[8] = (byte)(ry & 0xff); definition[9] = (byte)((ry >> 8) & 0xff);
            definition[HoverCreatorIndexOffset] = creatorIndex; definition[HoverCreatorKindOffset] = creatorKind;
        }

        private static short QuantiseHoverRel(float value)
        {
            // Saturate to the i16 range before packing.
            float x = value * HoverRelScale;
            // 1.5 units becomes 384; 200 units would be 51200 and saturates at 32767.
            if (x > 32767f) x = 32767f; if (x < -32768f) x = -32768f;
            return (short)Math.Round(x, MidpointRounding.AwayFromZero);
        }

        public static bool HoverPose(byte[] data, int defOffset, int defLength,
            out int gunId, out int spriteId, out float aimDegrees, out float relX, out float relY,
            out byte creatorIndex, out byte creatorKind)
        {
            gunId = 0; spriteId = 0; aimDegrees = 0f; relX = 0f; relY = 0f; creatorIndex = 0; creatorKind = HoverCreatorKindWeapon;
            if (data == null || defOffset < 0 || defLength != HoverPoseLength) return false;
            if (defOffset > data.Length - HoverPoseLength) return false;
            // Outputs are filled before the gun and creator checks, so they hold decoded values
            // even when false is returned.
            gunId = BitConverter.ToUInt16(data, defOffset);
            spriteId = BitConverter.ToUInt16(data, defOffset + 2);
            // Inverse of WriteHoverPose: a raw 16384 reads back as 90 degrees and a raw 384 as 1.5
            // units.
            aimDegrees = BitConverter.ToUInt16(data, defOffset + 4) / HoverAimScale;
            relX = BitConverter.ToInt16(data, defOffset + 6) / HoverRelScale;
            relY = BitConverter.ToInt16(data, defOffset + 8) / HoverRelScale;
            creatorIndex = data[defOffset + HoverCreatorIndexOffset];
            creatorKind = data[defOffset + HoverCreatorKindOffset];
            // gunId 0 is never a valid hover gun.
            if (gunId == 0) return false;
            return creatorKind == HoverCreatorKindWeapon || creatorKind == HoverCreatorKindItem;
        }

        // Cheap, allocation-free shape test of a state packet.
        public static bool IsStateShape(byte[] data, byte revision)
        {
            return IsStateShapeSlice(new PacketSlice(data), revision);
        }

        internal static bool IsStateShapeSlice(PacketSlice data, byte revision)
        {
            // Header fields checked: message at 4, slot at 5, record count at 6, revision at 7, a
            // positive int at 12, a non-zero u32 at 16 and zero bytes at 20 and 21.
            if (data.Length < StateHeader || data.Length > MaxStateBytes) return false;
            if (data[4] != MsgState || data[7] != revision) return false;
            // capability slot == writer's at 5
            if (data[5] > MaxSlot) return false;
            if (data[6] > MaxRecords) return false;
            if (data.ReadInt32(12) <= 0 || data.ReadUInt32(16) == 0) return false;
            if (data[20] != 0 || data[21] != 0) return false;
            int at = StateHeader;
            for (int i = 0; i < data[6]; i++)
            {
                int key, clip, frame, angle, def, defLen, next;
                byte flags, kind;
                if (!TryReadRecordSlice(data, at, out key, out flags, out kind, out clip, out frame, out angle, out def, out defLen, out next)) return false;
                if (key == 0) return false;
                // A well-formed packet never carries the same key twice.
                int scan = StateHeader;
                // Earlier records are re-walked through their stored length bytes, which already
                // passed the reader; 20 records need at most 190 key comparisons.
                for (int j = 0; j < i; j++) { if (data.ReadInt32(scan) == key) return false; scan += RecordHeaderSize + data[scan + 9]; }
                at = next;
            }
            // The last record must end exactly at the packet's end.
            return at == data.Length;
        }

        public static bool IsEndsShape(byte[] data, byte revision)
        {
            return IsEndsShapeSlice(new PacketSlice(data), revision);
        }

        internal static bool IsEndsShapeSlice(PacketSlice data, byte revision)
        {
            if (data.Length < EndsHeader) return false;
            if (data[4] != MsgEnds || data[7] != revision) return false;
            if (data[5] > MaxSlot) return false;
            if (data[6] > MaxRecords) return false;
            if (data.ReadInt32(12) <= 0 || data.ReadUInt32(16) == 0) return false;
            // A 20-byte header then one non-zero i32 key per record, so 3 keys need exactly 32
            // bytes.
            if (data.Length != EndsHeader + data[6] * 4) return false;
            for (int i = 0; i < data[6]; i++) if (data.ReadInt32(20 + i * 4) == 0) return false;
            return true;
        }

        public static byte AngleToByte(float degrees)
        {
            // 256 steps per turn, 1.40625 degrees each. 90 becomes 64, -90 becomes 270 and then
            // 192, and 359.5 rounds to 256 and wraps to 0.
            float d = degrees % 360f;
            if (d < 0f) d += 360f;
            // AwayFromZero, never ToEven.
            int v = (int)Math.Round(d * (256f / 360f), MidpointRounding.AwayFromZero);
            if (v >= 256) v -= 256;
            if (v < 0) v = 0;
            return (byte)v;
        }

        /// <summary>
        /// 64 reads back as 90 degrees.
        /// </summary>
        public static float AngleFromByte(byte value) { return value * (360f / 256f); }

        public static float ShortestAngleDelta(float from, float to)
        {
            // The % operator keeps the sign, giving a value in (-360, 360) that is then folded
            // into (-180, 180]. From 350 to 10 gives -340 and then 20, and a difference of exactly
            // -180 becomes 180.
            float d = (to - from) % 360f;
            if (d > 180f) d -= 360f;
            if (d <= -180f) d += 360f;
            return d;
        }
    }
}
