/*
 * Builds and parses companion state and ends byte buffers so tests can produce wire data and read
 * it back without a running game. A state buffer has a 26-byte header followed by records of
 * varying length. In the header, byte 4 is a marker, bytes 5–7 hold the slot, record count and
 * revision, and Version and a constant sit at offsets 12 and 16. The records are written and read
 * through CompanionsWire. Because each record's length depends on its definition, the entry
 * readers reach an index by walking every earlier record from the header onward. An ends buffer
 * has a 20-byte header and then one 4-byte key per companion. The builders and readers pair up:
 * StateEntry and HoverStateEntry read what BuildStateForTest and BuildHoverStateForTest produce,
 * and EndsKey reads what BuildEndsForTest produces.
 */
namespace EtgMultiplayer
{
    public static class CompanionsForTest
    {
        /// <summary>
        /// Offset of the first record in a state buffer; both builders start writing here and both
        /// entry readers start walking here. The builders leave header bytes 0–3, 8–11 and 20–25
        /// zero.
        /// </summary>
        private const int HeaderLength = 26;
        /// <summary>
        /// Bytes counted for each record before its definition payload when the builders size the
        /// buffer.
        /// </summary>
        private const int FixedRecordLength = 18;
        /// <summary>
        /// Default hover definition length, used when no per-record length is given; only a
        /// definition of exactly this size gets a pose written into it.
        /// </summary>
        private const int HoverPoseLength = 12;
        private const int Version = 1;
        /// <summary>
        /// Bit in a record's flags saying definition bytes are present; StateEntry tests only this
        /// bit.
        /// </summary>
        private const byte FlagHasDefinition = 1;
        /// <summary>
        /// Record kinds: 1 carries guid text, 2 and 3 carry a 4-byte item id plus optional variant
        /// text, 4 carries a hover pose.
        /// </summary>
        private const byte KindPersistentGuid = 1;
        private const byte KindPickup = 2;
        private const byte KindShadowGun = 3;
        private const byte KindCompatHover = 4;

        /// <summary>
        /// Yields 0 for a null array, an out-of-range index or a null or empty string, so a missing
        /// variant adds no bytes; "ab" gives 2.
        /// </summary>
        private static int VariantLength(string[] variants, int index)
        {
            if (variants == null || index < 0 || index >= variants.Length)
                return 0;
            string v = variants[index];
            return string.IsNullOrEmpty(v) ? 0 : v.Length;
        }

        public static byte[] BuildStateForTest(
            int slot, byte revision, int count, uint[] keys, byte[] kinds,
            byte[] clips, byte[] frames, byte[] angles,
            bool[] withDefinition, string[] guids, int[] itemIds)
        {
            // Passing null variants means every pickup and shadow-gun definition is just its
            // 4-byte item id.
            return BuildStateForTest(slot, revision, count, keys, kinds,
                clips, frames, angles, withDefinition, guids, itemIds, null);
        }

        public static byte[] BuildStateForTest(
            int slot, byte revision, int count, uint[] keys, byte[] kinds,
            byte[] clips, byte[] frames, byte[] angles,
            bool[] withDefinition, string[] guids, int[] itemIds, string[] variants)
        {
            // The first pass only sizes the buffer and the second fills it, so both must add the
            // same bytes per kind. Example: count 2, record 0 is kind 1 with a 32-char guid,
            // record 1 is kind 2 with variant "ab"; capacity is 26 + (18+32) + (18+4+2) = 100.
            int capacity = HeaderLength;
            for (int i = 0; i < count; i++)
            {
                capacity += FixedRecordLength;
                if (withDefinition != null && withDefinition[i])
                {
                    // A kind-1 record with a null guid, or a flagged record of any kind outside
                    // 1–3, adds no definition bytes here.
                    if (kinds[i] == KindPersistentGuid && guids != null && guids[i] != null)
                        capacity += guids[i].Length;
                    else if (kinds[i] == KindPickup || kinds[i] == KindShadowGun)
                        capacity += 4 + VariantLength(variants, i);
                }
            }
            byte[] state = new byte[capacity];
            state[4] = 0x9E;
            state[5] = (byte)slot;
            // Count is stored in one byte, so counts above 255 wrap; keys, kinds, clips, frames
            // and angles need at least count entries, as do any non-null optional arrays.
            state[6] = (byte)count;
            state[7] = revision;
            // BitConverter writes in the machine's byte order; Version fills bytes 12–15 and the
            // constant 77 fills 16–19.
            System.BitConverter.GetBytes(Version).CopyTo(state, 12);
            System.BitConverter.GetBytes(77u).CopyTo(state, 16);
            int position = HeaderLength;
            for (int i = 0; i < count; i++)
            {
                bool hasDefinition = withDefinition != null && withDefinition[i];
                byte[] definition = null;
                int definitionLength = 0;
                if (hasDefinition)
                {
                    if (kinds[i] == KindPersistentGuid && guids != null && guids[i] != null)
                    {
                        // Each guid char is narrowed to one byte, so only chars below 256 survive;
                        // StateEntry widens each byte back into a char.
                        definitionLength = guids[i].Length;
                        definition = new byte[definitionLength];
                        for (int j = 0; j < definitionLength; j++)
                            definition[j] = (byte)guids[i][j];
                    }
                    else if (kinds[i] == KindPickup || kinds[i] == KindShadowGun)
                    {
                        int variantLength = VariantLength(variants, i);
                        definitionLength = 4 + variantLength;
                        definition = new byte[definitionLength];
                        // The item id fills the first 4 bytes, 0 when itemIds is null, and any
                        // variant chars follow one byte each.
                        System.BitConverter.GetBytes(itemIds != null ? itemIds[i] : 0).CopyTo(definition, 0);
                        if (variantLength > 0)
                            for (int j = 0; j < variantLength; j++)
                                definition[4 + j] = (byte)variants[i][j];
                    }
                }
                // The flag follows withDefinition alone, so a flagged record can still carry zero
                // definition bytes, as with a null guid or an unknown kind.
                byte flags = (byte)(hasDefinition ? 1 : 0);
                // WriteRecord returns the offset just past the record it wrote, which becomes
                // where the next record starts.
                position = CompanionsWire.WriteRecord(state, position, keys[i], flags, kinds[i],
                    clips[i], frames[i], angles[i], definition, definitionLength, 0f, 0f);
            }
            return state;
        }

        public static byte[] BuildHoverStateForTest(
            int slot, byte revision, uint[] keys, int[] gunIds, int[] spriteIds,
            float[] aims, float[] relXs, float[] relYs, byte[] creatorIndexes, byte[] creatorKinds,
            int[] clips, int[] frames, int[] angles, byte[] extraFlags,
            bool[] withDefinition, int[] definitionLengths)
        {
            // Count comes from keys; every other array is optional, and a null one makes each of
            // its values 0.
            int count = keys != null ? keys.Length : 0;
            int capacity = HeaderLength;
            for (int i = 0; i < count; i++)
            {
                // Example: two keys, the first flagged with default length, the second unflagged:
                // 26 + (18+12) + 18 = 74 bytes.
                capacity += FixedRecordLength;
                if (withDefinition != null && withDefinition[i])
                    capacity += definitionLengths != null ? definitionLengths[i] : HoverPoseLength;
            }
            byte[] state = new byte[capacity];
            state[4] = 0x9E;
            state[5] = (byte)slot;
            state[6] = (byte)count;
            state[7] = revision;
            System.BitConverter.GetBytes(Version).CopyTo(state, 12);
            System.BitConverter.GetBytes(77u).CopyTo(state, 16);
            int position = HeaderLength;
            for (int i = 0; i < count; i++)
            {
                bool hasDefinition = withDefinition != null && withDefinition[i];
                // definitionLengths overrides the 12-byte default per record; lengths other than
                // 12 produce an all-zero definition of that size.
                int definitionLength = hasDefinition
                    ? (definitionLengths != null ? definitionLengths[i] : HoverPoseLength)
                    : 0;
                byte[] definition = null;
                if (hasDefinition)
                {
                    definition = new byte[definitionLength];
                    // Only an exact 12-byte definition is filled by WriteHoverPose; any other
                    // length stays zeroed.
                    if (definitionLength == HoverPoseLength)
                    {
                        CompanionsWire.WriteHoverPose(definition, gunIds != null ? gunIds[i] : 0,
                            spriteIds != null ? spriteIds[i] : 0, aims != null ? aims[i] : 0f,
                            relXs != null ? relXs[i] : 0f, relYs != null ? relYs[i] : 0f,
                            creatorIndexes != null ? creatorIndexes[i] : (byte)0,
                            creatorKinds != null ? creatorKinds[i] : (byte)0);
                    }
                }
                byte flags = (byte)(hasDefinition ? FlagHasDefinition : 0);
                // extraFlags is ORed onto the computed flag, so it can add bits, including bit 1
                // on a record that carries no definition bytes.
                if (extraFlags != null)
                    flags |= extraFlags[i];
                // Every record is written with kind 4; clip, frame and angle default to 0 when
                // their arrays are null.
                position = CompanionsWire.WriteRecord(state, position, keys[i], flags,
                    KindCompatHover,
                    clips != null ? clips[i] : 0, frames != null ? frames[i] : 0, angles != null ? angles[i] : 0,
                    definition, definitionLength, 0f, 0f);
            }
            return state;
        }

        public static bool HoverStateEntry(
            byte[] state, int index, out uint key, out byte flags,
            out int gunId, out int spriteId, out float aimDegrees,
            out float relX, out float relY, out byte creatorIndex, out byte creatorKind)
        {
            key = 0u;
            flags = 0;
            gunId = 0;
            spriteId = 0;
            aimDegrees = 0f;
            relX = 0f;
            relY = 0f;
            creatorIndex = 0;
            creatorKind = 0;
            // All outputs are zeroed first, so a false result leaves defaults; the index is
            // checked against header byte 6, the stored count.
            if (state == null || index < 0 || index >= state[6]) return false;
            int position = HeaderLength;
            // Records vary in length, so each earlier record is read only to learn where the next
            // starts; a record TryReadRecord rejects before the target ends the walk with false.
            for (int i = 0; i <= index; i++)
            {
                int recordKey, definitionOffset, definitionLength, next;
                byte recordFlags, kind;
                int clip, frame, angle;
                if (!CompanionsWire.TryReadRecord(state, position, out recordKey, out recordFlags, out kind, out clip, out frame, out angle, out definitionOffset, out definitionLength, out next))
                    return false;
                if (i != index) { position = next; continue; }
                // Key and flags are filled from the target record even when the result below is
                // false because its kind is not 4 or its pose cannot be read.
                key = unchecked((uint)recordKey);
                flags = recordFlags;
                return kind == KindCompatHover &&
                    CompanionsWire.HoverPose(state, definitionOffset, definitionLength,
                        out gunId, out spriteId, out aimDegrees, out relX, out relY,
                        out creatorIndex, out creatorKind);
            }
            return false;
        }

        public static byte[] BuildEndsForTest(int slot, byte revision, uint[] keys)
        {
            // Example: 3 keys give 20 + 3*4 = 32 bytes, with keys at offsets 20, 24 and 28; keys
            // must not be null and its length is stored in one byte.
            byte[] ends = new byte[20 + keys.Length * 4];
            ends[4] = 0x9F;
            ends[5] = (byte)slot;
            ends[6] = (byte)keys.Length;
            ends[7] = revision;
            System.BitConverter.GetBytes(Version).CopyTo(ends, 12);
            System.BitConverter.GetBytes(77u).CopyTo(ends, 16);
            for (int i = 0; i < keys.Length; i++)
                System.BitConverter.GetBytes(unchecked((int)keys[i])).CopyTo(ends, 20 + i * 4);
            return ends;
        }

        public static int StateCount(byte[] state, byte revision)
        {
            // -1 when CompanionsWire.IsStateShape rejects the buffer for this revision; otherwise
            // the count byte. The entry readers do not make this shape check.
            if (!CompanionsWire.IsStateShape(state, revision)) return -1;
            return state[6];
        }

        public static bool StateEntry(byte[] state, int index, out uint key, out byte kind,
            out int clip, out int frame, out int angle, out string guid, out int itemId)
        {
            // The variant is read and discarded.
            string variant;
            return StateEntry(state, index, out key, out kind, out clip, out frame,
                out angle, out guid, out itemId, out variant);
        }

        public static bool StateEntry(byte[] state, int index, out uint key, out byte kind,
            out int clip, out int frame, out int angle, out string guid,
            out int itemId, out string variant)
        {
            key = 0;
            kind = 0;
            clip = 0;
            frame = 0;
            angle = 0;
            // String outputs default to the empty string, not null, when there is no definition or
            // the kind does not use them.
            guid = "";
            itemId = 0;
            variant = "";
            // Only null, a negative index or one at or beyond the stored count is rejected up
            // front; a malformed record met while walking also yields false.
            if (state == null || index < 0 || index >= state[6]) return false;
            int position = HeaderLength;
            for (int i = 0; i <= index; i++)
            {
                int rawKey, definitionOffset, definitionLength, next;
                byte flags, rawKind;
                int rawClip, rawFrame, rawAngle;
                if (!CompanionsWire.TryReadRecord(state, position, out rawKey, out flags, out rawKind, out rawClip, out rawFrame, out rawAngle, out definitionOffset, out definitionLength, out next))
                    return false;
                if (i == index)
                {
                    key = unchecked((uint)rawKey);
                    kind = rawKind;
                    clip = rawClip;
                    frame = rawFrame;
                    angle = rawAngle;
                    if ((flags & FlagHasDefinition) != 0)
                    {
                        // Kinds 2 and 3 decode through OrbitalDefinition into itemId and variant.
                        // Kind 4 fills no string here, since its pose is read by HoverStateEntry.
                        // Every other flagged kind, including unknown ones, is read as one char
                        // per byte into guid.
                        if (rawKind == KindPickup || rawKind == KindShadowGun)
                            CompanionsWire.OrbitalDefinition(state, definitionOffset, definitionLength, out itemId, out variant);
                        else if (rawKind != KindCompatHover)
                        {
                            char[] chars = new char[definitionLength];
                            for (int j = 0; j < definitionLength; j++)
                                chars[j] = (char)state[definitionOffset + j];
                            guid = new string(chars);
                        }
                    }
                    // Returns true for an unflagged record too, with only the fixed fields set.
                    return true;
                }
                position = next;
            }
            return false;
        }

        public static int EndsKey(byte[] ends, int index)
        {
            // Returns 0 for a null buffer or an out-of-range index, which looks the same as a
            // stored key of 0.
            if (ends == null || index < 0 || index >= ends[6]) return 0;
            // The key comes back as a signed int; cast it unchecked to uint to compare with what
            // BuildEndsForTest was given.
            return System.BitConverter.ToInt32(ends, 20 + index * 4);
        }
    }
}
