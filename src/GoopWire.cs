/*
 * Builds and checks the binary goop sync packets: op batches, state requests, definition tables,
 * the begin, chunk and end packets of a baseline snapshot, and the applied acknowledgement. Each
 * packet starts with the four magic bytes, a type byte at offset 4 and a revision byte at offset
 * 5, followed by little-endian fields at fixed offsets. Each Build method writes a layout that the
 * matching Validate or TryRead method checks field by field, failing at the first bad field with a
 * GoopWireError. Baseline chunks carry run-length cell records with an FNV-1a hash over the
 * payload, and per-part hashes fold into one aggregate for the end packet. The Range variants
 * check a packet in place at an offset inside a larger buffer.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EtgMultiplayer
{
    public static class GoopWire
    {
        /// <summary>
        /// Message type codes, stored at offset 4 of every packet; ValidateShape dispatches on this
        /// byte, and each validator rejects a packet whose type byte differs with BadType.
        /// </summary>
        public const byte MsgGoopOps = 72;
        public const byte MsgGoopRequest = 73;
        public const byte MsgGoopDefinitions = 76;
        public const byte MsgGoopBaselineBegin = 77;
        public const byte MsgGoopChunk = 78;
        public const byte MsgGoopBaselineEnd = 79;
        public const byte MsgGoopBaselineApplied = 134;

        /// <summary>
        /// Op kinds, stored at byte 22 of each op record. The validator rejects any kind above
        /// OpKindMax, and the IsCircleKind, IsLineKind and IsCellKind groups below decide which
        /// geometry rules apply to a record.
        /// </summary>
        public const byte OpCircle = 0;
        public const byte OpRing = 1;
        public const byte OpLine = 2;
        public const byte OpRect = 3;
        public const byte OpRemoveCircle = 4;
        public const byte OpIgniteCircle = 5;
        public const byte OpFreezeCircle = 6;
        public const byte OpElectrifyCircle = 7;
        public const byte OpIgniteLine = 8;
        public const byte OpFreezeLine = 9;
        public const byte OpElectrifyLine = 10;
        public const byte OpAddCell = 11;
        public const byte OpRemoveCell = 12;
        public const byte OpIgniteCell = 13;
        public const byte OpForceClearCell = 14;
        public const byte OpKindMax = 14;
        /// <summary>
        /// Written through EncodeSourceCause, so on the wire "no cause" is the word 0xFFFFFFFF.
        /// </summary>
        public const int SourceCauseNone = -1;
        /// <summary>
        /// Value of the last byte of an op record. The exact form, with or without the splash bit,
        /// means the cause word at record offset 18 is meaningful; legacy zero and any other value
        /// decode as no cause.
        /// </summary>
        public const byte CauseFormLegacy = 0x00;
        public const byte CauseFormExact = 0xA5;
        public const byte CauseFormSplashBit = 0x40;
        /// <summary>
        /// The cause form is the final byte of the 44-byte record, after the five floats that end
        /// at offset 42.
        /// </summary>
        public const int OpCauseFormOffset = 43;
        public const int SourceFrameCountCurrent = -1;
        /// <summary>
        /// Ops header: magic 0..3, type 4, revision 5, sequence 6..9, op count 10, flags 11, host
        /// tick 12..15.
        /// </summary>
        public const int OpsHeaderSize = 16;
        public const int OpsCountOffset = 10;
        public const int OpsFlagsOffset = 11;
        /// <summary>
        /// Op record: id 0..7, tick 8..11, remaining ticks 12..15, definition index 16..17, cause
        /// word 18..21, kind 22, five floats ax, ay, bx, by, cx at 23, 27, 31, 35 and 39, cause
        /// form 43.
        /// </summary>
        public const int OpRecordSize = 44;
        /// <summary>
        /// A full batch is 16 + 14 * 44 = 632 bytes; BuildOps and BuildSettleMarkers throw above
        /// this count and the validator reports TooManyOps.
        /// </summary>
        public const int MaxOpsPerMessage = 14;
        /// <summary>
        /// Request layout: magic, type, revision, floor 6..7, cut 8..11, want bits 12, reserved
        /// byte 13 that must be zero.
        /// </summary>
        public const int RequestSize = 14;
        /// <summary>
        /// Definitions header: magic, type, revision, then a 16-bit entry count at 6..7.
        /// </summary>
        public const int DefinitionsHeaderSize = 8;
        /// <summary>
        /// Each definition entry: index 0..1, name hash 2..5, content hash 6..13, name length 14,
        /// then that many UTF-8 name bytes.
        /// </summary>
        public const int DefinitionEntryFixed = 15;
        public const int MaxDefinitions = 64;
        public const int MaxDefinitionName = 64;
        /// <summary>
        /// Baseline begin: id 6..9, host tick 10..13, chunk count 14..15, definition hash 16..23,
        /// total decoded cells 24..27, op cut 28..35.
        /// </summary>
        public const int BaselineBeginSize = 36;
        /// <summary>
        /// Chunk header: baseline id 6, part index 10, part count 12, chunk X 14, chunk Y 18,
        /// revision 22, room id 26, cell count 30, payload length 32; the payload follows and a
        /// 4-byte FNV-1a hash of it ends the packet.
        /// </summary>
        public const int ChunkHeaderSize = 34;
        public const int ChunkHashSize = 4;
        /// <summary>
        /// Baseline end: baseline id 6..9 and aggregate hash 10..13.
        /// </summary>
        public const int BaselineEndSize = 14;
        /// <summary>
        /// Baseline applied: baseline id 6..9, floor 10..11, cell count 12..15, aggregate hash
        /// 16..19.
        /// </summary>
        public const int BaselineAppliedSize = 20;
        /// <summary>
        /// Cell record: definition index 0, state flags 1, strength 2, remaining life 3, fire timer
        /// 5, electrified time 7, freeze timer 9, source id 11, frame gooped 15, self-ignition
        /// timer 19, total on-fire time 21, fire outro flag 25. Each run in a payload is one count
        /// byte plus this record, 27 bytes.
        /// </summary>
        public const int CellRecordSize = 26;
        /// <summary>
        /// ReadChunk accepts part counts from 1 to this value, with the part index strictly below
        /// the count.
        /// </summary>
        public const int MaxChunkParts = 64;
        /// <summary>
        /// Caps the expanded cell count of one chunk: both the header's cell count and the running
        /// total of run lengths in ScanCells are held to it.
        /// </summary>
        public const int MaxDecodedCellsPerChunk = 4096;
        public const int TicksPerSecond = 50;
        public const int ChunkCells = 16;
        /// <summary>
        /// Zero remaining ticks is accepted only in replay-flagged op packets, which is how settle
        /// markers carry it.
        /// </summary>
        public const uint EternalRemainingTicks = 0xffffffff;
        public const uint MissingRemainingTicks = 0;
        /// <summary>
        /// Id zero is rejected by the begin and applied validators.
        /// </summary>
        public const uint BaselineNoId = 0;
        /// <summary>
        /// Only bit 0 of the ops flags byte is defined; the validator rejects any flags value above
        /// 1.
        /// </summary>
        public const byte OpsFlagReplay = 1;
        /// <summary>
        /// Request want bits; a request must set at least one of these three and no other bit.
        /// </summary>
        public const byte RequestWantReplay = 1;
        public const byte RequestWantBaseline = 2;
        public const byte RequestWantDefinitions = 4;

        /// <summary>
        /// Each thread gets its own scratch, and a thread-static field starts out null on every
        /// thread, so ValidateDefinitionsShape creates it on first use on that thread.
        /// </summary>
        [ThreadStatic]
        private static DefinitionShapeScratch definitionShapeScratch;

        /// <summary>
        /// Reinterprets the bits without a range check, so -1 becomes 0xFFFFFFFF and every other
        /// int maps to a distinct uint.
        /// </summary>
        public static uint EncodeSourceCause(int sourceCause)
        {
            return unchecked((uint)sourceCause);
        }

        /// <summary>
        /// Masks out the splash bit before comparing, so both 0xA5 and 0xE5 count as exact while
        /// legacy zero does not.
        /// </summary>
        public static bool CauseFormIsExact(byte form)
        {
            unchecked
            {
                return (form & ~CauseFormSplashBit) == CauseFormExact;
            }
        }

        // An unknown cause form decodes as no cause.
        public static uint DecodeSourceCauseWord(byte[] data, int at)
        {
            // The cause word sits at record offset 18; a non-exact form returns the encoded
            // no-cause word instead of reading it.
            if (!CauseFormIsExact(data[at + OpCauseFormOffset]))
            {
                return EncodeSourceCause(SourceCauseNone);
            }
            return ReadUInt32(data, at + 18);
        }

        /// <summary>
        /// The splash bit counts only on an exact form, so a stray 0x40 in an unknown form never
        /// suppresses splashes.
        /// </summary>
        public static bool DecodeSuppressSplashes(byte[] data, int at)
        {
            byte form = data[at + OpCauseFormOffset];
            return CauseFormIsExact(form) && (form & CauseFormSplashBit) != 0;
        }

        /// <summary>
        /// Null or shorter than four bytes counts as no magic rather than throwing.
        /// </summary>
        public static bool HasMagic(byte[] data)
        {
            return data != null
                && data.Length >= 4
                && data[0] == (byte)'E'
                && data[1] == (byte)'T'
                && data[2] == (byte)'G'
                && data[3] == (byte)'M';
        }

        public static void WriteMagic(byte[] target)
        {
            target[0] = (byte)'E';
            target[1] = (byte)'T';
            target[2] = (byte)'G';
            target[3] = (byte)'M';
        }

        /// <summary>
        /// FNV-1a over the given range with the standard 32-bit offset basis and prime. A result of
        /// zero is replaced by 1, so callers never see zero; an empty range returns the offset
        /// basis itself.
        /// </summary>
        public static uint Fnv1a(byte[] bytes, int offset, int length)
        {
            uint hash = 2166136261;
            for (int i = 0; i < length; i++)
            {
                hash = unchecked((hash ^ bytes[offset + i]) * 16777619u);
            }
            return hash == 0 ? 1u : hash;
        }

        /// <summary>
        /// Null and empty both hash to 1, matching the value the definitions shape check assigns to
        /// a name that decodes to no characters.
        /// </summary>
        public static uint StableStringHash(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 1;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            return Fnv1a(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Packs the name hash into the high 32 bits and the low 32 bits of the fingerprint below
        /// it; a name hash of 0x12345678 with fingerprint 0xAABBCCDD11223344 gives
        /// 0x1234567811223344.
        /// </summary>
        public static ulong DefinitionId(string name, ulong contentFingerprint)
        {
            return (((ulong)StableStringHash(name)) << 32)
                | (contentFingerprint & 0xffffffffUL);
        }

        /// <summary>
        /// Circle kinds store the radius in bx, so they share the circle radius check in both
        /// IsGeometryValid and the packet validator.
        /// </summary>
        public static bool IsCircleKind(byte kind)
        {
            return kind == OpCircle
                || kind == OpRemoveCircle
                || kind == OpIgniteCircle
                || kind == OpFreezeCircle
                || kind == OpElectrifyCircle;
        }

        /// <summary>
        /// Line kinds use ax, ay and bx, by as end points and cx as the capsule radius.
        /// </summary>
        public static bool IsLineKind(byte kind)
        {
            return kind == OpLine
                || kind == OpIgniteLine
                || kind == OpFreezeLine
                || kind == OpElectrifyLine;
        }

        /// <summary>
        /// Cell kinds address a single grid cell by whole-number coordinates in ax and ay.
        /// </summary>
        public static bool IsCellKind(byte kind)
        {
            return kind == OpAddCell
                || kind == OpRemoveCell
                || kind == OpIgniteCell
                || kind == OpForceClearCell;
        }

        /// <summary>
        /// Accepts only finite whole numbers within ±4096: 3.0 and -4096 pass, 3.5 fails the
        /// rounding comparison and 4097 fails the magnitude check.
        /// </summary>
        public static bool CellCoordinateInRange(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                return false;
            }
            if (value != (float)Math.Round(value))
            {
                return false;
            }
            double magnitude = Math.Abs((double)value);
            return magnitude <= 4096.0;
        }

        /// <summary>
        /// Strictly positive and at most 64, so zero, negative, NaN and infinite radii fail.
        /// </summary>
        public static bool RadiusInRange(float radius)
        {
            return !float.IsNaN(radius)
                && !float.IsInfinity(radius)
                && radius > 0f
                && radius <= 64f;
        }

        // Ring inner radius may be zero (a filled disc); the outer radius and
        // a line's capsule radius stay strictly positive.
        public static bool NonNegativeRadiusInRange(float radius)
        {
            return !float.IsNaN(radius)
                && !float.IsInfinity(radius)
                && radius >= 0f
                && radius <= 64f;
        }

        /// <summary>
        /// Both coordinates must be finite and within ±4096; the comparison is done in double after
        /// Math.Abs.
        /// </summary>
        public static bool PointInRange(float x, float y)
        {
            return !float.IsNaN(x)
                && !float.IsInfinity(x)
                && !float.IsNaN(y)
                && !float.IsInfinity(y)
                && Math.Abs((double)x) <= 4096.0
                && Math.Abs((double)y) <= 4096.0;
        }

        /// <summary>
        /// Needs both corners in range and a strictly positive width and height, so a degenerate or
        /// inverted rectangle with maxX &lt;= minX fails.
        /// </summary>
        public static bool RectInRange(float minX, float minY, float maxX, float maxY)
        {
            if (!PointInRange(minX, minY) || !PointInRange(maxX, maxY))
            {
                return false;
            }
            return maxX > minX && maxY > minY;
        }

        private static bool IsFiniteFloat(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        // All fields must be finite; kinds with geometry are bounds-checked,
        // the cell kinds pass.
        public static bool IsGeometryValid(byte op, float ax, float ay, float bx, float by, float cx)
        {
            // All five floats are checked before any kind rule, so a NaN in a field a kind ignores
            // still fails the op.
            if (!IsFiniteFloat(ax) || !IsFiniteFloat(ay) || !IsFiniteFloat(bx)
                || !IsFiniteFloat(by) || !IsFiniteFloat(cx))
            {
                return false;
            }
            // Circle radius is bx; ax and ay, the centre, get no range check here.
            if (IsCircleKind(op))
            {
                return RadiusInRange(bx);
            }
            // For a ring bx is the inner radius and by the outer; inner 0 with outer 2 passes,
            // inner 3 with outer 2 fails.
            if (op == OpRing)
            {
                return NonNegativeRadiusInRange(bx)
                    && RadiusInRange(by)
                    && by >= bx;
            }
            // Capsule radius in cx, both end points bounds-checked.
            if (IsLineKind(op))
            {
                return RadiusInRange(cx)
                    && PointInRange(ax, ay)
                    && PointInRange(bx, by);
            }
            // Rect checks its two corners; any other kind that reaches this line, including the
            // cell kinds, passes.
            return op != OpRect || RectInRange(ax, ay, bx, by);
        }

        /// <summary>
        /// Checks structure only and discards every decoded value; a packet shorter than five bytes
        /// has no type byte and fails at once.
        /// </summary>
        public static bool ValidateShape(byte[] data, byte revision)
        {
            if (data == null || data.Length < 5)
            {
                return false;
            }
            GoopWireError error;
            switch (data[4])
            {
                case MsgGoopOps:
                    return ValidateOps(data, revision, out error);
                case MsgGoopRequest:
                    return ValidateRequest(data, revision, out error);
                case MsgGoopDefinitions:
                    return ValidateDefinitionsShape(data, 0, data.Length, revision);
                case MsgGoopBaselineBegin:
                {
                    uint ignoredId, ignoredTick;
                    int ignoredChunks;
                    return ValidateBaselineBegin(
                        data, revision, out ignoredId, out ignoredTick, out ignoredChunks, out error);
                }
                case MsgGoopChunk:
                    return ValidateChunkShape(data, 0, data.Length, revision);
                case MsgGoopBaselineEnd:
                    // The length test comes first so the id and aggregate are read only from a
                    // 14-byte packet; they are then compared with themselves, so only magic, type
                    // and revision can fail after it.
                    return data.Length == BaselineEndSize && ValidateBaselineEnd(
                        data,
                        revision,
                        ReadUInt32(data, 6),
                        ReadUInt32(data, 10),
                        out error);
                case MsgGoopBaselineApplied:
                    uint ignoredApplied;
                    ushort ignoredFloor;
                    int ignoredCells;
                    uint ignoredHash;
                    return ValidateBaselineApplied(
                        data,
                        revision,
                        out ignoredApplied,
                        out ignoredFloor,
                        out ignoredCells,
                        out ignoredHash,
                        out error);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Writes the 26-byte cell record at offset; the caller must supply room for all of it, and
        /// the fire outro flag becomes 1 or 0.
        /// </summary>
        public static void EncodeCell(GoopCellRecord cell, byte[] target, int offset)
        {
            target[offset] = cell.definitionIndex;
            target[offset + 1] = cell.stateFlags;
            target[offset + 2] = cell.strength;
            WriteUInt16(target, offset + 3, cell.remainingLife);
            WriteUInt16(target, offset + 5, cell.fireTimer);
            WriteUInt16(target, offset + 7, cell.electrifiedTime);
            WriteUInt16(target, offset + 9, cell.freezeTimer);
            WriteInt32(target, offset + 11, cell.sourceId);
            WriteUInt32(target, offset + 15, cell.frameGooped);
            WriteUInt16(target, offset + 19, cell.selfIgnitionTimer);
            WriteSingle(target, offset + 21, cell.totalOnFireTime);
            target[offset + 25] = (byte)(cell.hasPlayedFireOutro ? 1 : 0);
        }

        /// <summary>
        /// Reverse of EncodeCell; any nonzero outro byte reads as true here, while ScanCells
        /// rejects values above 1.
        /// </summary>
        public static GoopCellRecord DecodeCell(byte[] source, int offset)
        {
            GoopCellRecord record = new GoopCellRecord();
            record.definitionIndex = source[offset];
            record.stateFlags = source[offset + 1];
            record.strength = source[offset + 2];
            record.remainingLife = ReadUInt16(source, offset + 3);
            record.fireTimer = ReadUInt16(source, offset + 5);
            record.electrifiedTime = ReadUInt16(source, offset + 7);
            record.freezeTimer = ReadUInt16(source, offset + 9);
            record.sourceId = ReadInt32(source, offset + 11);
            record.frameGooped = ReadUInt32(source, offset + 15);
            record.selfIgnitionTimer = ReadUInt16(source, offset + 19);
            record.totalOnFireTime = ReadSingle(source, offset + 21);
            record.hasPlayedFireOutro = source[offset + 25] != 0;
            return record;
        }

        /// <summary>
        /// Builds one run of 27 bytes, a count byte then the cell record; counts outside 1 to 255
        /// throw because the count must fit a nonzero byte.
        /// </summary>
        public static byte[] EncodeCellRun(GoopCellRecord cell, int count)
        {
            if (count <= 0 || count > 255)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            byte[] payload = new byte[27];
            payload[0] = (byte)count;
            EncodeCell(cell, payload, 1);
            return payload;
        }

        /// <summary>
        /// Decodes a raw run payload with no packet header or hash, returning the expanded list; on
        /// failure it may already hold the runs decoded before the bad one.
        /// </summary>
        public static bool TryDecodeCells(
            byte[] source,
            int offset,
            int length,
            out List<GoopCellRecord> cells,
            out GoopWireError error)
        {
            cells = new List<GoopCellRecord>();
            int dummy;
            int maxDefinition;
            return ScanCells(source, offset, length, cells,
                out dummy, out maxDefinition, out error);
        }

        /// <summary>
        /// Walks 27-byte runs from offset to offset + length, counting expanded cells and tracking
        /// the highest definition index. With a null list it only counts, which is how the chunk
        /// shape check uses it.
        /// </summary>
        private static bool ScanCells(
            byte[] source,
            int offset,
            int length,
            List<GoopCellRecord> cells,
            out int decoded,
            out int maxDefinition,
            out GoopWireError error)
        {
            decoded = 0;
            maxDefinition = -1;
            error = GoopWireError.None;
            // Comparing offset against source.Length - length keeps the sum from overflowing int;
            // zero length with a valid offset passes and yields zero cells.
            if (source == null || offset < 0 || length < 0 || offset > source.Length - length)
            {
                error = GoopWireError.TooShort;
                return false;
            }
            int end = offset + length;
            // Each step consumes one count byte and one cell record; a payload of 54 bytes holding
            // runs of 3 and 5 gives decoded = 8.
            for (int i = offset; i < end; i += 27)
            {
                // A leftover shorter than a full run, such as a 30-byte payload, fails as BadRle
                // rather than being ignored.
                if (i + 1 + CellRecordSize > end)
                {
                    error = GoopWireError.BadRle;
                    return false;
                }
                int count = source[i];
                // A zero-length run is rejected, so every run adds at least one cell.
                if (count == 0)
                {
                    error = GoopWireError.BadRle;
                    return false;
                }
                GoopCellRecord cell = DecodeCell(source, i + 1);
                // The outro byte must be exactly 0 or 1, and a negative on-fire time fails here;
                // NaN compares false here and is caught by the finite check that follows.
                if (cell.stateFlags != (byte)(cell.stateFlags & 0xff)
                    || source[i + CellRecordSize] > 1
                    || cell.totalOnFireTime < 0f)
                {
                    error = GoopWireError.BadCellState;
                    return false;
                }
                if (float.IsNaN(cell.totalOnFireTime) || float.IsInfinity(cell.totalOnFireTime))
                {
                    error = GoopWireError.NonFinite;
                    return false;
                }
                // Checked before adding, so a run that would take the total from 4000 past 4096
                // fails without appending any of its cells.
                if (decoded + count > MaxDecodedCellsPerChunk)
                {
                    error = GoopWireError.DecodedCapExceeded;
                    return false;
                }
                decoded += count;
                if (cell.definitionIndex > maxDefinition)
                {
                    maxDefinition = cell.definitionIndex;
                }
                // Appends count copies of the same record, expanding the run into individual
                // cells.
                if (cells != null)
                {
                    for (int run = 0; run < count; run++)
                    {
                        cells.Add(cell);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Hashes the expanded cells at 26 bytes each with no run counts, so the same cells give
        /// the same hash however they were grouped into runs; an empty list hashes zero bytes.
        /// </summary>
        public static uint HashCells(List<GoopCellRecord> cells)
        {
            byte[] bytes = new byte[cells.Count * CellRecordSize];
            for (int i = 0; i < cells.Count; i++)
            {
                EncodeCell(cells[i], bytes, i * CellRecordSize);
            }
            return Fnv1a(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Writes the 16-byte header and one 44-byte record per op; the caller must keep the list
        /// between 1 and 14 entries or it throws.
        /// </summary>
        public static byte[] BuildOps(
            List<GoopOpWire> ops,
            uint sequence,
            uint hostTick,
            bool replay,
            byte revision)
        {
            if (ops == null || ops.Count == 0 || ops.Count > MaxOpsPerMessage)
            {
                throw new ArgumentOutOfRangeException("ops");
            }
            // The count byte and the exact size here are what ValidateOpsRange requires, since it
            // rejects any length other than header plus count records.
            byte[] target = new byte[OpsHeaderSize + ops.Count * OpRecordSize];
            WriteMagic(target);
            target[4] = MsgGoopOps;
            target[5] = revision;
            WriteUInt32(target, 6, sequence);
            target[OpsCountOffset] = (byte)ops.Count;
            target[OpsFlagsOffset] = replay ? OpsFlagReplay : (byte)0;
            WriteUInt32(target, 12, hostTick);
            int at = OpsHeaderSize;
            for (int i = 0; i < ops.Count; i++)
            {
                GoopOpWire op = ops[i];
                WriteUInt64(target, at, op.opId);
                WriteUInt32(target, at + 8, op.tick);
                WriteUInt32(target, at + 12, op.remainingTicks);
                WriteUInt16(target, at + 16, op.definitionIndex);
                WriteUInt32(target, at + 18, op.sourceCauseId);
                // Always writes an exact cause form, so a decoder reads sourceCauseId back and
                // causeFormUnknown stays false.
                target[at + OpCauseFormOffset] = op.suppressSplashes
                    ? (byte)(CauseFormExact | CauseFormSplashBit)
                    : CauseFormExact;
                target[at + 22] = op.kind;
                WriteSingle(target, at + 23, op.ax);
                WriteSingle(target, at + 27, op.ay);
                WriteSingle(target, at + 31, op.bx);
                WriteSingle(target, at + 35, op.by);
                WriteSingle(target, at + 39, op.cx);
                at += OpRecordSize;
            }
            return target;
        }

        /// <summary>
        /// Same checks without a definition count, so definition indices are not bounded.
        /// </summary>
        public static bool ValidateOps(byte[] data, byte expectedRevision, out GoopWireError error)
        {
            return ValidateOps(data, expectedRevision, null, out error);
        }

        /// <summary>
        /// Builds a replay-flagged batch of count records with consecutive ids from firstId. Each
        /// record is a circle of radius 1 at the origin with zero remaining ticks and no cause,
        /// values that pass ValidateOpsRange only because the replay flag is set.
        /// </summary>
        public static byte[] BuildSettleMarkers(
            ulong firstId,
            int count,
            uint sequence,
            uint hostTick,
            byte revision)
        {
            if (count <= 0 || count > MaxOpsPerMessage)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            byte[] target = new byte[OpsHeaderSize + count * OpRecordSize];
            WriteMagic(target);
            target[4] = MsgGoopOps;
            target[5] = revision;
            WriteUInt32(target, 6, sequence);
            target[OpsCountOffset] = (byte)count;
            // The replay flag is required here: without it every record's zero remaining ticks
            // would fail with ZeroRemainingTicks.
            target[OpsFlagsOffset] = OpsFlagReplay;
            WriteUInt32(target, 12, hostTick);
            int at = OpsHeaderSize;
            for (int i = 0; i < count; i++)
            {
                WriteUInt64(target, at, firstId + (ulong)i);
                WriteUInt32(target, at + 8, hostTick);
                WriteUInt32(target, at + 12, MissingRemainingTicks);
                WriteUInt16(target, at + 16, 0);
                WriteUInt32(target, at + 18, EncodeSourceCause(SourceCauseNone));
                target[at + OpCauseFormOffset] = CauseFormExact;
                target[at + 22] = OpCircle;
                WriteSingle(target, at + 23, 0f);
                WriteSingle(target, at + 27, 0f);
                // bx is the circle radius, so 1 keeps the marker inside RadiusInRange.
                WriteSingle(target, at + 31, 1f);
                WriteSingle(target, at + 35, 0f);
                WriteSingle(target, at + 39, 0f);
                at += OpRecordSize;
            }
            return target;
        }

        public static bool ValidateOps(
            byte[] data,
            byte expectedRevision,
            int? definitionCount,
            out GoopWireError error)
        {
            // A null array becomes length zero and fails the length check before any read.
            return ValidateOpsRange(
                data, 0, data == null ? 0 : data.Length,
                expectedRevision, definitionCount, out error);
        }

        // Validates an ops packet in place at data[start..].
        internal static bool ValidateOpsRange(
            byte[] data, int start, int packetLength,
            byte expectedRevision, int? definitionCount, out GoopWireError error)
        {
            // Header checks run in order magic, type, revision, count, exact length, flags; then
            // each record is checked and the first failure returns.
            error = GoopWireError.None;
            // The caller must ensure start + packetLength lies within data; only packetLength is
            // checked against the layout.
            if (data == null || packetLength < OpsHeaderSize)
            {
                error = GoopWireError.TooShort;
                return false;
            }
            // "ETGM" read little-endian.
            if (ReadUInt32(data, start) != 1296520261u)
            {
                error = GoopWireError.BadMagic;
                return false;
            }
            if (data[start + 4] != MsgGoopOps)
            {
                error = GoopWireError.BadType;
                return false;
            }
            if (data[start + 5] != expectedRevision)
            {
                error = GoopWireError.BadRevision;
                return false;
            }
            int count = data[start + OpsCountOffset];
            if (count == 0)
            {
                error = GoopWireError.ZeroCount;
                return false;
            }
            if (count > MaxOpsPerMessage)
            {
                error = GoopWireError.TooManyOps;
                return false;
            }
            // Requires the exact length for the declared count, so two records declared with 100
            // bytes present fails as TrailingBytes, whether bytes are missing or extra.
            if (packetLength != OpsHeaderSize + count * OpRecordSize)
            {
                error = GoopWireError.TrailingBytes;
                return false;
            }
            if (data[start + OpsFlagsOffset] > 1)
            {
                error = GoopWireError.ReservedNotZero;
                return false;
            }
            for (int i = 0, at = OpsHeaderSize; i < count; i++, at += OpRecordSize)
            {
                byte kind = data[start + at + 22];
                if (kind > OpKindMax)
                {
                    error = GoopWireError.BadOpKind;
                    return false;
                }
                // With a definition count of 5, a record using definition index 5 or higher fails;
                // a null count skips this check.
                if (definitionCount.HasValue
                    && ReadUInt16(data, start + at + 16) >= definitionCount.Value)
                {
                    error = GoopWireError.UnknownDefinition;
                    return false;
                }
                // Zero remaining ticks is accepted only when the flags byte is exactly the replay
                // flag.
                if (ReadUInt32(data, start + at + 12) == 0
                    && data[start + OpsFlagsOffset] != OpsFlagReplay)
                {
                    error = GoopWireError.ZeroRemainingTicks;
                    return false;
                }
                // The five floats at 23, 27, 31, 35 and 39 must all be finite before any
                // kind-specific rule.
                for (int field = 0; field < 5; field++)
                {
                    float value = ReadSingle(data, start + at + 23 + field * 4);
                    if (float.IsNaN(value) || float.IsInfinity(value))
                    {
                        error = GoopWireError.NonFinite;
                        return false;
                    }
                }
                // Cell ops put whole-number coordinates in ax and ay and strength in bx; only
                // add-cell may carry a strength, from 0 to 1, and the other cell kinds need bx, by
                // and cx all zero.
                if (IsCellKind(kind))
                {
                    if (!CellCoordinateInRange(ReadSingle(data, start + at + 23))
                        || !CellCoordinateInRange(ReadSingle(data, start + at + 27)))
                    {
                        error = GoopWireError.AreaOutOfRange;
                        return false;
                    }
                    float strength = ReadSingle(data, start + at + 31);
                    if (kind == OpAddCell)
                    {
                        // Written as a negated range so a value outside 0..1 fails; the finite
                        // check above has already removed NaN.
                        if (!(strength >= 0f && strength <= 1f))
                        {
                            error = GoopWireError.RadiusOutOfRange;
                            return false;
                        }
                    }
                    else if (strength != 0f)
                    {
                        error = GoopWireError.RadiusOutOfRange;
                        return false;
                    }
                    if (ReadSingle(data, start + at + 35) != 0f
                        || ReadSingle(data, start + at + 39) != 0f)
                    {
                        error = GoopWireError.AreaOutOfRange;
                        return false;
                    }
                }
                else if (IsCircleKind(kind))
                {
                    // Circle kinds keep the radius in bx; the centre is only checked for being
                    // finite.
                    if (!RadiusInRange(ReadSingle(data, start + at + 31)))
                    {
                        error = GoopWireError.RadiusOutOfRange;
                        return false;
                    }
                }
                else if (kind == OpRing)
                {
                    // The inner radius may legitimately be 0 (a filled disc).
                    float inner = ReadSingle(data, start + at + 31);
                    float outer = ReadSingle(data, start + at + 35);
                    if (!NonNegativeRadiusInRange(inner)
                        || !RadiusInRange(outer)
                        || outer < inner)
                    {
                        error = GoopWireError.RadiusOutOfRange;
                        return false;
                    }
                }
                else if (IsLineKind(kind))
                {
                    // cx is the capsule radius.
                    if (!RadiusInRange(ReadSingle(data, start + at + 39)))
                    {
                        error = GoopWireError.RadiusOutOfRange;
                        return false;
                    }
                    if (!PointInRange(ReadSingle(data, start + at + 23),
                                      ReadSingle(data, start + at + 27))
                        || !PointInRange(ReadSingle(data, start + at + 31),
                                         ReadSingle(data, start + at + 35)))
                    {
                        error = GoopWireError.AreaOutOfRange;
                        return false;
                    }
                }
                else if (kind == OpRect)
                {
                    // Unlike the other kinds, rect reads all four of ax, ay, bx and by as corners
                    // and ignores cx.
                    if (!RectInRange(ReadSingle(data, start + at + 23),
                                     ReadSingle(data, start + at + 27),
                                     ReadSingle(data, start + at + 31),
                                     ReadSingle(data, start + at + 35)))
                    {
                        error = GoopWireError.AreaOutOfRange;
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Allocates a new list and defers to TryReadOpsInto.
        /// </summary>
        public static bool TryReadOps(
            byte[] data,
            byte expectedRevision,
            int? definitionCount,
            out uint sequence,
            out List<GoopOpWire> ops,
            out GoopWireError error)
        {
            ops = new List<GoopOpWire>();
            return TryReadOpsInto(
                data, expectedRevision, definitionCount, ops, out sequence, out error);
        }

        // Validates in place and decodes field-by-field into a caller-owned
        // list (cleared first).
        public static bool TryReadOpsInto(
            byte[] data,
            byte expectedRevision,
            int? definitionCount,
            List<GoopOpWire> ops,
            out uint sequence,
            out GoopWireError error)
        {
            // The list is cleared before validation, so on failure it is empty and sequence is 0;
            // the list must not be null.
            sequence = 0;
            ops.Clear();
            if (!ValidateOps(data, expectedRevision, definitionCount, out error))
            {
                return false;
            }
            // Reads at fixed offsets from zero; this path decodes only whole-array packets.
            sequence = ReadUInt32(data, 6);
            int count = data[OpsCountOffset];
            for (int i = 0, at = OpsHeaderSize; i < count; i++, at += OpRecordSize)
            {
                GoopOpWire op = new GoopOpWire();
                op.opId = ReadUInt64(data, at);
                op.tick = ReadUInt32(data, at + 8);
                op.remainingTicks = ReadUInt32(data, at + 12);
                op.definitionIndex = ReadUInt16(data, at + 16);
                // A legacy or unknown form yields the no-cause word 0xFFFFFFFF rather than the
                // stored cause bytes.
                op.sourceCauseId = DecodeSourceCauseWord(data, at);
                op.suppressSplashes = DecodeSuppressSplashes(data, at);
                // Legacy zero is not flagged unknown; any other non-exact byte, such as 0x12, is.
                op.causeFormUnknown = data[at + OpCauseFormOffset] != 0
                    && !CauseFormIsExact(data[at + OpCauseFormOffset]);
                op.kind = data[at + 22];
                op.ax = ReadSingle(data, at + 23);
                op.ay = ReadSingle(data, at + 27);
                op.bx = ReadSingle(data, at + 31);
                op.by = ReadSingle(data, at + 35);
                op.cx = ReadSingle(data, at + 39);
                ops.Add(op);
            }
            return true;
        }

        /// <summary>
        /// Writes the 20-byte acknowledgement; cells is stored as a signed 32-bit value, which the
        /// validator requires to be non-negative.
        /// </summary>
        public static byte[] BuildBaselineApplied(
            uint baselineId,
            ushort floor,
            int cells,
            uint aggregateHash,
            byte revision)
        {
            byte[] target = new byte[BaselineAppliedSize];
            WriteMagic(target);
            target[4] = MsgGoopBaselineApplied;
            target[5] = revision;
            WriteUInt32(target, 6, baselineId);
            WriteUInt16(target, 10, floor);
            WriteInt32(target, 12, cells);
            WriteUInt32(target, 16, aggregateHash);
            return target;
        }

        public static bool ValidateBaselineApplied(
            byte[] data,
            byte expectedRevision,
            out uint baselineId,
            out ushort floor,
            out int cells,
            out uint aggregateHash,
            out GoopWireError error)
        {
            // A null array becomes length zero and fails the length check before any read.
            return ValidateBaselineAppliedRange(
                data, 0, data == null ? 0 : data.Length, expectedRevision,
                out baselineId, out floor, out cells, out aggregateHash, out error);
        }

        internal static bool ValidateBaselineAppliedRange(
            byte[] data, int offset, int length, byte expectedRevision,
            out uint baselineId,
            out ushort floor,
            out int cells,
            out uint aggregateHash,
            out GoopWireError error)
        {
            baselineId = 0;
            floor = 0;
            cells = 0;
            aggregateHash = 0;
            error = GoopWireError.None;
            // An exact 20-byte length is required; a null array arrives with length zero and stops
            // here.
            if (length != BaselineAppliedSize)
            {
                error = GoopWireError.TooShort;
                return false;
            }
            if (ReadUInt32(data, offset) != 1296520261u)
            {
                error = GoopWireError.BadMagic;
                return false;
            }
            if (data[offset + 4] != MsgGoopBaselineApplied)
            {
                error = GoopWireError.BadType;
                return false;
            }
            if (data[offset + 5] != expectedRevision)
            {
                error = GoopWireError.BadRevision;
                return false;
            }
            baselineId = ReadUInt32(data, offset + 6);
            floor = ReadUInt16(data, offset + 10);
            cells = ReadInt32(data, offset + 12);
            aggregateHash = ReadUInt32(data, offset + 16);
            // Rejects a zero baseline id, floor zero or a negative cell count; the out values have
            // already been filled by then.
            if (baselineId == BaselineNoId || floor == 0 || cells < 0)
            {
                error = GoopWireError.BadRequest;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the 14-byte request with the reserved byte zeroed; want is written as given, and
        /// a zero floor or unknown want bits fail on validation.
        /// </summary>
        public static byte[] BuildRequest(ushort floor, uint cut, byte want, byte revision)
        {
            byte[] target = new byte[RequestSize];
            WriteMagic(target);
            target[4] = MsgGoopRequest;
            target[5] = revision;
            WriteUInt16(target, 6, floor);
            WriteUInt32(target, 8, cut);
            target[12] = want;
            target[13] = 0;
            return target;
        }

        public static bool ValidateRequest(byte[] data, byte expectedRevision, out GoopWireError error)
        {
            return ValidateRequestRange(
                data, 0, data == null ? 0 : data.Length, expectedRevision, out error);
        }

        /// <summary>
        /// Checks exact length, magic, type, revision, nonzero floor, zero reserved byte and want
        /// bits, in that order.
        /// </summary>
        internal static bool ValidateRequestRange(
            byte[] data, int start, int packetLength, byte expectedRevision,
            out GoopWireError error)
        {
            error = GoopWireError.None;
            if (data == null || packetLength != RequestSize)
            {
                error = GoopWireError.BadRequest;
                return false;
            }
            if (ReadUInt32(data, start) != 1296520261u)
            {
                error = GoopWireError.BadMagic;
                return false;
            }
            if (data[start + 4] != MsgGoopRequest)
            {
                error = GoopWireError.BadType;
                return false;
            }
            if (data[start + 5] != expectedRevision)
            {
                error = GoopWireError.BadRevision;
                return false;
            }
            if (ReadUInt16(data, start + 6) == 0)
            {
                error = GoopWireError.BadRequest;
                return false;
            }
            if (data[start + 13] != 0)
            {
                error = GoopWireError.ReservedNotZero;
                return false;
            }
            byte want = data[start + 12];
            // want must be nonzero and within bits 1, 2 and 4: 3, replay plus baseline, passes,
            // while 8 or 0 fail.
            if (want == 0 || (want & ~(RequestWantReplay | RequestWantBaseline | RequestWantDefinitions)) != 0)
            {
                error = GoopWireError.BadRequest;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Out values stay zero unless the whole request validates.
        /// </summary>
        public static bool TryReadRequest(
            byte[] data,
            byte expectedRevision,
            out ushort floor,
            out uint cut,
            out byte want,
            out GoopWireError error)
        {
            floor = 0;
            cut = 0;
            want = 0;
            if (!ValidateRequest(data, expectedRevision, out error))
            {
                return false;
            }
            floor = ReadUInt16(data, 6);
            cut = ReadUInt32(data, 8);
            want = data[12];
            return true;
        }

        /// <summary>
        /// Entry count must be 1 to 64 or it throws; each name length is written as a single byte,
        /// and the validators accept only 1 to 64 bytes.
        /// </summary>
        public static byte[] BuildDefinitions(
            List<GoopDefinitionWire> definitions,
            byte revision)
        {
            if (definitions == null || definitions.Count == 0 || definitions.Count > MaxDefinitions)
            {
                throw new ArgumentOutOfRangeException("definitions");
            }
            // First pass sizes the packet as the 8-byte header plus 15 fixed bytes and the name
            // length for each entry.
            int length = DefinitionsHeaderSize;
            for (int i = 0; i < definitions.Count; i++)
            {
                length += DefinitionEntryFixed + definitions[i].nameBytes.Length;
            }
            byte[] target = new byte[length];
            WriteMagic(target);
            target[4] = MsgGoopDefinitions;
            target[5] = revision;
            WriteUInt16(target, 6, (ushort)definitions.Count);
            int at = DefinitionsHeaderSize;
            for (int i = 0; i < definitions.Count; i++)
            {
                GoopDefinitionWire def = definitions[i];
                WriteUInt16(target, at, def.index);
                WriteUInt32(target, at + 2, def.nameHash);
                WriteUInt64(target, at + 6, def.contentHash);
                target[at + 14] = (byte)def.nameBytes.Length;
                // Names are copied as raw bytes; the stored nameHash is not recomputed here, so
                // the caller must supply a hash that matches the name.
                Array.Copy(def.nameBytes, 0, target, at + DefinitionEntryFixed, def.nameBytes.Length);
                at += DefinitionEntryFixed + def.nameBytes.Length;
            }
            return target;
        }

        /// <summary>
        /// Full decode of a definitions packet into a new list, allocating a string per name;
        /// ValidateDefinitionsShape applies the same rules without building the list.
        /// </summary>
        public static bool ValidateDefinitions(
            byte[] data,
            byte expectedRevision,
            out List<GoopDefinitionWire> definitions,
            out GoopWireError error)
        {
            definitions = new List<GoopDefinitionWire>();
            error = GoopWireError.None;
            if (data == null || data.Length < DefinitionsHeaderSize)
            {
                error = GoopWireError.TooShort;
                return false;
            }
            if (!HasMagic(data))
            {
                error = GoopWireError.BadMagic;
                return false;
            }
            if (data[4] != MsgGoopDefinitions)
            {
                error = GoopWireError.BadType;
                return false;
            }
            if (data[5] != expectedRevision)
            {
                error = GoopWireError.BadRevision;
                return false;
            }
            // The entry count must be 1 to 64 before any entry is read.
            int count = ReadUInt16(data, 6);
            if (count == 0 || count > MaxDefinitions)
            {
                error = GoopWireError.BadDefinitionCount;
                return false;
            }
            int at = DefinitionsHeaderSize;
            // indices catches a reused index; identities catches the same name with the same
            // content hash under two indices.
            HashSet<ushort> indices = new HashSet<ushort>();
            HashSet<KeyValuePair<string, ulong>> identities = new HashSet<KeyValuePair<string, ulong>>();
            for (int i = 0; i < count; i++)
            {
                // Each entry is bounds-checked twice, once for the fixed part and once more after
                // reading the name length.
                if (at + DefinitionEntryFixed > data.Length)
                {
                    error = GoopWireError.TooShort;
                    return false;
                }
                GoopDefinitionWire def = new GoopDefinitionWire();
                def.index = ReadUInt16(data, at);
                def.nameHash = ReadUInt32(data, at + 2);
                def.contentHash = ReadUInt64(data, at + 6);
                int length = data[at + 14];
                if (length == 0 || length > MaxDefinitionName)
                {
                    error = GoopWireError.BadDefinitionName;
                    return false;
                }
                if (at + DefinitionEntryFixed + length > data.Length)
                {
                    error = GoopWireError.TooShort;
                    return false;
                }
                def.nameBytes = new byte[length];
                Array.Copy(data, at + DefinitionEntryFixed, def.nameBytes, 0, length);
                // Decoding and rehashing through StableStringHash hashes the name after a UTF-8
                // round trip, so invalid byte sequences are compared in their replaced form, the
                // same form the shape check hashes.
                def.name = Encoding.UTF8.GetString(def.nameBytes);
                if (StableStringHash(def.name) != def.nameHash)
                {
                    error = GoopWireError.BadDefinitionName;
                    return false;
                }
                // A repeated index or a repeated name and content pair both report
                // BadDefinitionIndex.
                if (!indices.Add(def.index) || !identities.Add(new KeyValuePair<string, ulong>(def.name, def.contentHash)))
                {
                    error = GoopWireError.BadDefinitionIndex;
                    return false;
                }
                definitions.Add(def);
                at += DefinitionEntryFixed + length;
            }
            // Every byte must belong to an entry, so extra bytes after the last one fail.
            if (at != data.Length)
            {
                error = GoopWireError.TrailingBytes;
                return false;
            }
            return true;
        }

        // Shape check for a definitions packet: counts, name lengths, name
        // hashes over the normalized names, and no repeated index or identity.
        internal static bool ValidateDefinitionsShape(
            byte[] data,
            int offset,
            int length,
            byte revision)
        {
            // Header checks merged into one test; unlike the other validators this path returns
            // only true or false.
            if (length < DefinitionsHeaderSize
                || ReadUInt32(data, offset) != 1296520261u
                || data[offset + 4] != MsgGoopDefinitions
                || data[offset + 5] != revision)
            {
                return false;
            }
            int count = ReadUInt16(data, offset + 6);
            if (count == 0 || count > MaxDefinitions)
            {
                return false;
            }
            // Reuses this thread's scratch arrays in place of the lists and strings
            // ValidateDefinitions builds.
            DefinitionShapeScratch scratch = definitionShapeScratch;
            if (scratch == null)
            {
                scratch = definitionShapeScratch = new DefinitionShapeScratch();
            }
            int at = offset + DefinitionsHeaderSize;
            int limit = offset + length;
            for (int i = 0; i < count; i++)
            {
                // Written as at > limit - 15 so the bounds test cannot overflow int.
                if (at > limit - DefinitionEntryFixed)
                {
                    return false;
                }
                int nameLength = data[at + 14];
                int nameAt = at + DefinitionEntryFixed;
                if (nameLength == 0 || nameLength > MaxDefinitionName || nameAt > limit - nameLength)
                {
                    return false;
                }
                ushort index = ReadUInt16(data, at);
                ulong contentHash = ReadUInt64(data, at + 6);
                // Each entry's decoded name gets its own stride-wide slot, so earlier names stay
                // available for the duplicate check.
                int scratchAt = i * scratch.stride;
                // Decoding with flush set leaves no partial byte sequence carried into the next
                // name on this shared decoder.
                int charCount = scratch.decoder.GetChars(
                    data, nameAt, nameLength, scratch.names, scratchAt, true);
                // Re-encoding the decoded chars reproduces the bytes StableStringHash would hash
                // after Encoding.UTF8.GetString, so both validators agree on a name's hash.
                int normalizedLength = Encoding.UTF8.GetBytes(
                    scratch.names, scratchAt, charCount, scratch.normalized, 0);
                // Mirrors StableStringHash, which returns 1 for an empty string.
                uint nameHash = charCount == 0
                    ? 1u
                    : Fnv1a(scratch.normalized, 0, normalizedLength);
                if (nameHash != ReadUInt32(data, at + 2))
                {
                    return false;
                }
                // Quadratic over earlier entries, bounded by the 64-entry cap.
                for (int seen = 0; seen < i; seen++)
                {
                    if (scratch.indices[seen] == index)
                    {
                        return false;
                    }
                    // Names are compared only when content hash and decoded length both match,
                    // then char by char in the scratch buffer.
                    if (scratch.fingerprints[seen] == contentHash
                        && scratch.nameLengths[seen] == charCount)
                    {
                        int seenAt = seen * scratch.stride;
                        int same = 0;
                        while (same < charCount && scratch.names[seenAt + same] == scratch.names[scratchAt + same])
                        {
                            same++;
                        }
                        if (same == charCount)
                        {
                            return false;
                        }
                    }
                }
                // Recorded only after the entry passes, so later entries compare against accepted
                // entries only.
                scratch.indices[i] = index;
                scratch.fingerprints[i] = contentHash;
                scratch.nameLengths[i] = charCount;
                at = nameAt + nameLength;
            }
            // The last entry must end exactly at the packet's end; extra bytes fail.
            return at == limit;
        }

        /// <summary>
        /// Writes the 36-byte begin packet; chunkCount is narrowed to 16 bits and totalDecodedCells
        /// to 32 bits without checks, and opCut defaults to zero.
        /// </summary>
        public static byte[] BuildBaselineBegin(
            uint baselineId,
            uint hostTick,
            int chunkCount,
            ulong definitionHash,
            int totalDecodedCells,
            byte revision,
            ulong opCut = 0UL)
        {
            byte[] target = new byte[BaselineBeginSize];
            WriteMagic(target);
            target[4] = MsgGoopBaselineBegin;
            target[5] = revision;
            WriteUInt32(target, 6, baselineId);
            WriteUInt32(target, 10, hostTick);
            WriteUInt16(target, 14, (ushort)chunkCount);
            WriteUInt64(target, 16, definitionHash);
            WriteUInt32(target, 24, (uint)totalDecodedCells);
            WriteUInt64(target, 28, opCut);
            return target;
        }

        public static bool ValidateBaselineBegin(
            byte[] data,
            byte expectedRevision,
            out uint baselineId,
            out uint hostTick,
            out int chunkCount,
            out GoopWireError error)
        {
            // A null array becomes length zero and fails the length check before any read.
            return ValidateBaselineBeginRange(
                data, 0, data == null ? 0 : data.Length, expectedRevision,
                out baselineId, out hostTick, out chunkCount, out error);
        }

        internal static bool ValidateBaselineBeginRange(
            byte[] data, int start, int packetLength, byte expectedRevision,
            out uint baselineId,
            out uint hostTick,
            out int chunkCount,
            out GoopWireError error)
        {
            baselineId = 0;
            hostTick = 0;
            chunkCount = 0;
            error = GoopWireError.None;
            // An exact 36-byte length is required; a null array fails here as TooShort.
            if (data == null || packetLength != BaselineBeginSize)
            {
                error = GoopWireError.TooShort;
                return false;
            }
            if (ReadUInt32(data, start) != 1296520261u)
            {
                error = GoopWireError.BadMagic;
                return false;
            }
            if (data[start + 4] != MsgGoopBaselineBegin)
            {
                error = GoopWireError.BadType;
                return false;
            }
            if (data[start + 5] != expectedRevision)
            {
                error = GoopWireError.BadRevision;
                return false;
            }
            baselineId = ReadUInt32(data, start + 6);
            hostTick = ReadUInt32(data, start + 10);
            chunkCount = ReadUInt16(data, start + 14);
            uint totalDecodedCells = ReadUInt32(data, start + 24);
            ulong opCut = ReadUInt64(data, start + 28);
            // An all-ones op cut is rejected, reported with the same error as a bad baseline id.
            if (opCut == ulong.MaxValue)
            {
                error = GoopWireError.BadBaselineId;
                return false;
            }
            // Rejects id zero and a chunk count above 4096, the MaxDecodedCellsPerChunk constant.
            if (baselineId == BaselineNoId || chunkCount > MaxDecodedCellsPerChunk)
            {
                error = GoopWireError.BadBaselineId;
                return false;
            }
            // Chunk count and total cell count must be both zero or both nonzero, so zero chunks
            // with 10 cells fails; the total is capped at 262144.
            if ((chunkCount == 0) != (totalDecodedCells == 0)
                || totalDecodedCells > 262144)
            {
                error = GoopWireError.DecodedCapExceeded;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Frames a payload built from EncodeCellRun runs: header, payload, then the FNV-1a hash of
        /// the payload, which ReadChunk recomputes. cellCount and the payload length are narrowed
        /// to 16 bits without checks.
        /// </summary>
        public static byte[] BuildChunk(
            uint baselineId,
            ushort partIndex,
            ushort partCount,
            int chunkX,
            int chunkY,
            uint revision,
            int roomId,
            int cellCount,
            byte[] payload,
            byte protocolRevision)
        {
            byte[] target = new byte[ChunkHeaderSize + payload.Length + ChunkHashSize];
            WriteMagic(target);
            target[4] = MsgGoopChunk;
            target[5] = protocolRevision;
            WriteUInt32(target, 6, baselineId);
            WriteUInt16(target, 10, partIndex);
            WriteUInt16(target, 12, partCount);
            WriteInt32(target, 14, chunkX);
            WriteInt32(target, 18, chunkY);
            WriteUInt32(target, 22, revision);
            WriteInt32(target, 26, roomId);
            WriteUInt16(target, 30, (ushort)cellCount);
            WriteUInt16(target, 32, (ushort)payload.Length);
            Array.Copy(payload, 0, target, ChunkHeaderSize, payload.Length);
            WriteUInt32(target, ChunkHeaderSize + payload.Length, Fnv1a(payload, 0, payload.Length));
            return target;
        }

        // Shape validation over the whole packet, against the chunk's own
        // baseline id and without a definition count.
        internal static bool ValidateChunkShape(
            byte[] data, int offset, int length, byte revision)
        {
            // Ensures the header bytes, including the baseline id at offset 6, exist before that
            // id is read.
            if (length < ChunkHeaderSize + 4)
            {
                return false;
            }
            GoopChunkWire chunk;
            GoopWireError error;
            // Passing the packet's own baseline id means the stale check cannot fail; a zero
            // definition count and a null list skip the definition bound and the cell list.
            return ReadChunk(data, offset, length, revision, ReadUInt32(data, offset + 6),
                             0, null, out chunk, out error);
        }

        public static bool ValidateChunk(
            byte[] data,
            byte expectedRevision,
            uint expectedBaselineId,
            int definitionCount,
            out GoopChunkWire chunk,
            out List<GoopCellRecord> cells,
            out GoopWireError error)
        {
            // Starts from a new empty list, as ReadChunk requires; on failure the list may hold
            // the cells decoded before the error.
            cells = new List<GoopCellRecord>();
            return ReadChunk(
                data, 0, data == null ? 0 : data.Length, expectedRevision,
                expectedBaselineId, definitionCount, cells, out chunk, out error);
        }

        // Validates in place; `cells` is appended to and so must arrive
        // cleared by the caller.
        private static bool ReadChunk(
            byte[] data,
            int offset,
            int length,
            byte expectedRevision,
            uint expectedBaselineId,
            int definitionCount,
            List<GoopCellRecord> cells,
            out GoopChunkWire chunk,
            out GoopWireError error)
        {
            chunk = new GoopChunkWire();
            error = GoopWireError.None;
            // Minimum length is the header and hash with an empty payload; the cell count check
            // below still rejects a chunk with no cells.
            if (length < ChunkHeaderSize + ChunkHashSize)
            {
                error = GoopWireError.TooShort;
                return false;
            }
            if (ReadUInt32(data, offset) != 1296520261u)
            {
                error = GoopWireError.BadMagic;
                return false;
            }
            if (data[offset + 4] != MsgGoopChunk)
            {
                error = GoopWireError.BadType;
                return false;
            }
            if (data[offset + 5] != expectedRevision)
            {
                error = GoopWireError.BadRevision;
                return false;
            }
            chunk.baselineId = ReadUInt32(data, offset + 6);
            // The baseline id is checked before the part fields, so a packet from another baseline
            // reports StaleBaseline however malformed the rest is.
            if (chunk.baselineId != expectedBaselineId)
            {
                error = GoopWireError.StaleBaseline;
                return false;
            }
            chunk.partIndex = ReadUInt16(data, offset + 10);
            chunk.partCount = ReadUInt16(data, offset + 12);
            // With partCount 4, part indices 0 to 3 are accepted and 4 fails.
            if (chunk.partCount == 0 || chunk.partCount > MaxChunkParts
                || chunk.partIndex >= chunk.partCount)
            {
                error = GoopWireError.BadChunkPart;
                return false;
            }
            chunk.chunkX = ReadInt32(data, offset + 14);
            chunk.chunkY = ReadInt32(data, offset + 18);
            chunk.revision = ReadUInt32(data, offset + 22);
            chunk.roomId = ReadInt32(data, offset + 26);
            chunk.cellCount = ReadUInt16(data, offset + 30);
            int payloadLength = ReadUInt16(data, offset + 32);
            if (chunk.cellCount == 0 || chunk.cellCount > MaxDecodedCellsPerChunk)
            {
                error = GoopWireError.DecodedCapExceeded;
                return false;
            }
            // The declared payload length must account for every byte: a header saying 54 needs a
            // packet of exactly 34 + 54 + 4 = 92 bytes.
            if (length != ChunkHeaderSize + payloadLength + ChunkHashSize)
            {
                error = GoopWireError.TrailingBytes;
                return false;
            }
            int payloadAt = offset + ChunkHeaderSize;
            uint hash = ReadUInt32(data, payloadAt + payloadLength);
            // The hash is checked before any cell is decoded, so a corrupted payload fails as
            // HashMismatch without being parsed.
            if (Fnv1a(data, payloadAt, payloadLength) != hash)
            {
                error = GoopWireError.HashMismatch;
                return false;
            }
            int decoded;
            int maxDefinition;
            if (!ScanCells(data, payloadAt, payloadLength, cells,
                out decoded, out maxDefinition, out error))
            {
                return false;
            }
            // The expanded run total must equal the header's cell count; runs of 3 and 5 with a
            // header of 7 fail.
            if (decoded != chunk.cellCount)
            {
                error = GoopWireError.CellCountMismatch;
                return false;
            }
            // A definition count of zero skips this check; otherwise the highest cell definition
            // index must be below it.
            if (definitionCount > 0 && maxDefinition >= definitionCount)
            {
                error = GoopWireError.UnknownDefinition;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A wrong size or null returns 0, which a real aggregate never equals because Fnv1a never
        /// returns 0.
        /// </summary>
        public static uint ReadBaselineEndAggregate(byte[] data)
        {
            if (data == null || data.Length != BaselineEndSize)
            {
                return 0;
            }
            return ReadUInt32(data, 10);
        }

        /// <summary>
        /// Writes the 14-byte end packet carrying the aggregate from AggregateChunkHash.
        /// </summary>
        public static byte[] BuildBaselineEnd(
            uint baselineId,
            uint aggregateHash,
            byte revision)
        {
            byte[] target = new byte[BaselineEndSize];
            WriteMagic(target);
            target[4] = MsgGoopBaselineEnd;
            target[5] = revision;
            WriteUInt32(target, 6, baselineId);
            WriteUInt32(target, 10, aggregateHash);
            return target;
        }

        public static bool ValidateBaselineEnd(
            byte[] data,
            byte expectedRevision,
            uint expectedBaselineId,
            uint expectedAggregate,
            out GoopWireError error)
        {
            return ValidateBaselineEndRange(
                data, 0, data == null ? 0 : data.Length, expectedRevision,
                expectedBaselineId, expectedAggregate, out error);
        }

        /// <summary>
        /// Checks length, magic, type, revision, then the baseline id and aggregate against the
        /// expected values, in that order.
        /// </summary>
        internal static bool ValidateBaselineEndRange(
            byte[] data, int start, int packetLength, byte expectedRevision,
            uint expectedBaselineId,
            uint expectedAggregate,
            out GoopWireError error)
        {
            error = GoopWireError.None;
            if (data == null || packetLength != BaselineEndSize)
            {
                error = GoopWireError.TooShort;
                return false;
            }
            if (ReadUInt32(data, start) != 1296520261u)
            {
                error = GoopWireError.BadMagic;
                return false;
            }
            if (data[start + 4] != MsgGoopBaselineEnd)
            {
                error = GoopWireError.BadType;
                return false;
            }
            if (data[start + 5] != expectedRevision)
            {
                error = GoopWireError.BadRevision;
                return false;
            }
            if (ReadUInt32(data, start + 6) != expectedBaselineId)
            {
                error = GoopWireError.StaleBaseline;
                return false;
            }
            if (ReadUInt32(data, start + 10) != expectedAggregate)
            {
                error = GoopWireError.HashMismatch;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Packs each part into 20 bytes, chunk X and Y, part index and count, revision and payload
        /// hash, then hashes them all in list order, so the same parts in another order give a
        /// different aggregate; an empty list hashes zero bytes.
        /// </summary>
        public static uint AggregateChunkHash(List<GoopChunkHash> parts)
        {
            byte[] bytes = new byte[parts.Count * 20];
            for (int i = 0; i < parts.Count; i++)
            {
                WriteInt32(bytes, i * 20, parts[i].chunkX);
                WriteInt32(bytes, i * 20 + 4, parts[i].chunkY);
                WriteUInt16(bytes, i * 20 + 8, parts[i].partIndex);
                WriteUInt16(bytes, i * 20 + 10, parts[i].partCount);
                WriteUInt32(bytes, i * 20 + 12, parts[i].revision);
                WriteUInt32(bytes, i * 20 + 16, parts[i].payloadHash);
            }
            return Fnv1a(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Little-endian: the low byte goes first; ReadUInt16 reverses it.
        /// </summary>
        public static void WriteUInt16(byte[] target, int offset, ushort value)
        {
            target[offset] = (byte)(value & 0xff);
            target[offset + 1] = (byte)((value >> 8) & 0xff);
        }

        public static ushort ReadUInt16(byte[] source, int offset)
        {
            return (ushort)(source[offset] | (source[offset + 1] << 8));
        }

        public static void WriteUInt32(byte[] target, int offset, uint value)
        {
            target[offset] = unchecked((byte)(value & 0xffu));
            target[offset + 1] = unchecked((byte)((value >> 8) & 0xffu));
            target[offset + 2] = unchecked((byte)((value >> 16) & 0xffu));
            target[offset + 3] = unchecked((byte)((value >> 24) & 0xffu));
        }

        /// <summary>
        /// The byte at offset + 3 lands in the top bits; unchecked lets it set the sign bit of the
        /// int before the cast to uint.
        /// </summary>
        public static uint ReadUInt32(byte[] source, int offset)
        {
            return unchecked((uint)(source[offset]
                | (source[offset + 1] << 8)
                | (source[offset + 2] << 16)
                | (source[offset + 3] << 24)));
        }

        /// <summary>
        /// The low 32 bits are written first, so the whole 64-bit value is little-endian.
        /// </summary>
        public static void WriteUInt64(byte[] target, int offset, ulong value)
        {
            WriteUInt32(target, offset, (uint)(value & 0xffffffffUL));
            WriteUInt32(target, offset + 4, (uint)(value >> 32));
        }

        public static ulong ReadUInt64(byte[] source, int offset)
        {
            return ReadUInt32(source, offset) | (((ulong)ReadUInt32(source, offset + 4)) << 32);
        }

        /// <summary>
        /// Reinterprets the bits, so -1 is written as FF FF FF FF and read back as -1.
        /// </summary>
        public static void WriteInt32(byte[] target, int offset, int value)
        {
            WriteUInt32(target, offset, unchecked((uint)value));
        }

        public static int ReadInt32(byte[] source, int offset)
        {
            return unchecked((int)ReadUInt32(source, offset));
        }

        /// <summary>
        /// Byte order follows BitConverter, and ReadSingle reads it back the same way; the extra
        /// array is copied into place.
        /// </summary>
        public static void WriteSingle(byte[] target, int offset, float value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Array.Copy(bytes, 0, target, offset, 4);
        }

        public static float ReadSingle(byte[] source, int offset)
        {
            return BitConverter.ToSingle(source, offset);
        }

        /// <summary>
        /// Per-thread working storage for ValidateDefinitionsShape: a slot of decoded chars per
        /// entry, a buffer for the re-encoded name, and the index, content hash and char length of
        /// each accepted entry.
        /// </summary>
        private sealed class DefinitionShapeScratch
        {
            internal readonly char[] names;
            internal readonly byte[] normalized;
            /// <summary>
            /// Enough chars for any 64-byte UTF-8 name, so each entry's slot in names cannot
            /// overflow.
            /// </summary>
            internal readonly int stride = Encoding.UTF8.GetMaxCharCount(MaxDefinitionName);
            internal readonly Decoder decoder = Encoding.UTF8.GetDecoder();
            internal readonly int[] nameLengths = new int[MaxDefinitions];
            internal readonly ushort[] indices = new ushort[MaxDefinitions];
            internal readonly ulong[] fingerprints = new ulong[MaxDefinitions];

            /// <summary>
            /// names holds 64 slots of stride chars each, and normalized is large enough to
            /// re-encode a full slot.
            /// </summary>
            internal DefinitionShapeScratch()
            {
                names = new char[stride * MaxDefinitions];
                normalized = new byte[Encoding.UTF8.GetMaxByteCount(stride)];
            }
        }
    }
}
