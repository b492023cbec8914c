/*
 * Encodes a statue's trail frame into one or more wire chunks and reads single chunks back,
 * range-checking every field on both sides. Encode validates the frame and orders trails by Id. It
 * then packs 44-byte records, plus 12 bytes per point, into chunks of at most 1164 bytes and
 * writes the material table after the first chunk's records. Finally it trims each chunk to the
 * length ExactLength recomputes. TryReadChunk parses a header, its records and, on chunk 0, the
 * table; TryRead accepts only one-chunk frames and runs ValidFrame again. Replay keeps the newest
 * accepted frame per enemy, and Fresh judges how old it is.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EtgMultiplayer
{
    // Frames for a statue's cosmetic world-space trails.
    //
    // A frame holds up to four trail records and is split into packet-sized
    // chunks. The first or only chunk carries the material-name table. Every
    // chunk repeats the key { level, enemy, sequence, visible }.
    public static class StatueTrailWire
    {
        public const byte Message = 182, Variant = 1;
        /// <summary>
        /// HeaderSize covers the bytes NewChunk writes; RecordSize is the fixed part of a trail
        /// before its points. MaxPointBytes bounds the point data of a whole frame: 2400 / 12 = 200
        /// points, fewer than MaxTrails × MaxPoints = 256.
        /// </summary>
        public const int HeaderSize = 20, RecordSize = 44, MaxTrails = 4, LevelCount = 4,
            MaxPoints = 64, MaxPointBytes = 2400,
            MaxMaterials = 4, MaxMaterialBytes = 64,
            MaxCapVertices = 64;
        public const float MaxWorld = 10000f, MaxWidth = 100f, MaxWidthMultiplier = 16f, SampleInterval = 0.05f,
            StaleAfter = 0.35f, EndReplayFor = 0.75f;
        public const int MaxOwners = 32;
        /// <summary>
        /// Written as the first four bytes of every chunk and compared on read; the crystal packets
        /// use the same value.
        /// </summary>
        const uint Magic = 0x4D475445u;
        /// <summary>
        /// Upper bound for any chunk. The biggest node (44 + 64 × 12 = 812 bytes) and the biggest
        /// table (2 + 4 × (2 + 64) = 266 bytes) give 20 + 812 + 266 = 1098, so one node and the
        /// table always fit an empty first chunk.
        /// </summary>
        const int MaxPacket = 1164;
        // Host rejects every invalid source record independently. Receivers
        // reject the whole frame rather than publishing partial geometry.
        public sealed class Frame
        {
            public byte Level;
            public ushort Enemy;
            public uint Sequence;
            public bool Visible = true;
            public TrailNode[] Trails = new TrailNode[0];
            public string[] Materials = new string[0];
        }
        /// <summary>
        /// Keeps the latest accepted frame per enemy id, up to MaxOwners owners; nothing here ages
        /// entries out, so callers remove or clear them.
        /// </summary>
        public sealed class Replay
        {
            public sealed class Entry { public uint Sequence; public float At; public Frame Frame; }
            readonly Dictionary<ushort, Entry> entries = new Dictionary<ushort, Entry>();
            public int Count { get { return entries.Count; } }
            public IEnumerable<KeyValuePair<ushort, Entry>> Entries { get { return entries; } }
            public bool Accept(Frame frame, float now, bool tombstoned)
            {
                // A tombstoned owner, or a NaN or infinite clock value, refuses the frame before
                // any state changes.
                if (!ValidFrame(frame, 255, true) || tombstoned || !Finite(now, float.MaxValue)) return false;
                Entry active;
                if (entries.TryGetValue(frame.Enemy, out active))
                {
                    // Sequences compare by wrapping difference cast to int, so a newer sequence
                    // may be up to 2^31 - 1 ahead. Example: active 0xFFFFFFFF and incoming 2 give
                    // 3, accepted; an equal or older sequence gives 0 or less and is dropped.
                    if (unchecked((int)(frame.Sequence - active.Sequence)) <= 0) return false;
                    // The existing Entry object is updated in place, so a reference obtained
                    // earlier from TryGet sees the new frame.
                    active.Sequence = frame.Sequence;
                    active.At = now;
                    active.Frame = frame;
                    return true;
                }
                // The cap only blocks new enemies; enemies already present keep updating even when
                // all 32 slots are taken.
                if (entries.Count >= MaxOwners) return false;
                entries[frame.Enemy] = new Entry
                {
                    Sequence = frame.Sequence,
                    At = now,
                    Frame = frame
                };
                return true;
            }
            public bool TryGet(ushort enemy, out Entry entry)
            {
                return entries.TryGetValue(enemy, out entry);
            }
            public void Remove(ushort enemy) { entries.Remove(enemy); }
            public void Clear() { entries.Clear(); }
        }

        public sealed class TrailNode
        {
            public uint Id;
            public uint MaterialIndex;
            // Boolean v != 0; v > 1 is a decode failure.
            public bool Enabled = true;
            public float StartWidth, EndWidth, WidthMultiplier;
            public uint NumCornerVertices, NumCapVertices, Alignment, TextureMode;
            public float[] WorldPoints;
            public int PointCount
            {
                // Derived from the flat x,y,z array; a length not divisible by three truncates
                // here, and ValidNode rejects such arrays.
                get { return WorldPoints == null ? 0 : WorldPoints.Length / 3; }
            }
        }

        /// <summary>
        /// Rejects NaN and both infinities, then bounds the magnitude; passing float.MaxValue as
        /// the limit tests only finiteness.
        /// </summary>
        static bool Finite(float value, float limit) { return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= limit; }
        /// <summary>
        /// Wire size of one trail: the 44-byte fixed record plus three floats per point.
        /// </summary>
        static int NodeBytes(TrailNode node) { return RecordSize + node.PointCount * 12; }

        static int TableBytes(string[] materials)
        {
            // One count byte and one terminating zero, plus a two-byte length
            // and the UTF-8 bytes for each name.
            int bytes = 2;
            // A null table still costs the count byte and the terminator, matching WriteTable,
            // which writes count 0 and then the zero byte.
            if (materials == null) return bytes;
            for (int i = 0; i < materials.Length; i++)
            {
                string value = materials[i];
                // A null name counts as zero bytes, matching the empty entry WriteTable writes for
                // it.
                bytes += 2 + (value == null ? 0 : Encoding.UTF8.GetByteCount(value));
            }
            return bytes;
        }
        public static byte[][] Encode(Frame frame, byte revision)
        {
            // A frame ValidFrame rejects yields null; otherwise the result holds the chunks in
            // index order.
            if (!ValidFrame(frame, revision, true)) return null;
            var order = SortedOrder(frame.Trails);
            string[] materials = frame.Materials ?? new string[0];
            int tableBytes = TableBytes(materials);
            var packets = new List<byte[]>();
            // The chunk-count byte starts as 0 and is patched at the end, once the total number of
            // chunks is known.
            byte[] current = NewChunk(frame, revision, packets.Count, 0);
            int used = HeaderSize, declared = -1;
            for (int index = 0; index < order.Length; index++)
            {
                var node = frame.Trails[order[index]];
                var node_bytes = NodeBytes(node);
                // Only the first chunk reserves room for the material table, because the table is
                // written after that chunk's last record.
                int cap = packets.Count == 0 ? MaxPacket - tableBytes : MaxPacket;
                // Splits when the next node would overflow, but never leaves a chunk without
                // records. Example with two 812-byte nodes and a 2-byte table: 20 + 812 = 832,
                // then 832 + 812 = 1644 > 1162, so the second node opens chunk 1.
                if (used + node_bytes > cap && used > HeaderSize)
                {
                    // declared records where chunk 0's records end, which is where its table
                    // starts.
                    if (packets.Count == 0) declared = used;
                    packets.Add(current);
                    current = NewChunk(frame, revision, packets.Count, 0);
                    used = HeaderSize;
                }
                WriteNode(current, used, node); used += node_bytes;
            }
            // With a single chunk the table follows that chunk's last record; a frame with no
            // trails gets declared = 20.
            if (packets.Count == 0) declared = used;
            packets.Add(current);
            // The table goes into chunk 0's 1164-byte scratch buffer, where the reserved cap left
            // room for it.
            WriteTable(packets[0], declared, materials);
            var result = new byte[packets.Count][];
            for (int p = 0; p < packets.Count; p++)
            {
                var full = packets[p];
                // Chunks are built in full-size buffers; ExactLength repeats the split to learn
                // how many bytes of each to keep.
                int length = ExactLength(full, frame, revision, p);
                var packet = new byte[length];
                Array.Copy(full, packet, length);
                // Replaces the placeholder index and count written by NewChunk with the final
                // values.
                packet[16] = (byte)p; packet[17] = (byte)packets.Count;
                result[p] = packet;
            }
            return result;
        }
        static byte[] NewChunk(Frame frame, byte revision, int index, int count)
        {
            var packet = new byte[MaxPacket];
            Array.Copy(BitConverter.GetBytes(Magic), packet, 4);
            packet[4] = Message; packet[5] = Variant;
            // Bytes 6-7 carry the frame's total trail count, repeated in every chunk; the reader
            // compares it with the records it finds.
            Array.Copy(BitConverter.GetBytes((ushort)frame.Trails.Length), 0, packet, 6, 2);
            Array.Copy(BitConverter.GetBytes(frame.Sequence), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(frame.Enemy), 0, packet, 12, 2);
            packet[14] = frame.Level; packet[15] = (byte)(frame.Visible ? 1 : 0);
            // Byte 19 stays zero from allocation, and TryReadChunk rejects any chunk where it is
            // not zero.
            packet[16] = (byte)index; packet[17] = (byte)count; packet[18] = revision;
            return packet;
        }
        /// <summary>
        /// Layout from offset at: id, point count, material index, enabled as 0 or 1, start width,
        /// end width, multiplier, corner count, cap count, alignment, texture mode, then x,y,z per
        /// point from offset 44. ReadNode reads the same offsets.
        /// </summary>
        static void WriteNode(byte[] packet, int at, TrailNode node)
        {
            Array.Copy(BitConverter.GetBytes(node.Id), 0, packet, at, 4);
            Array.Copy(BitConverter.GetBytes((uint)node.PointCount), 0, packet, at + 4, 4);
            Array.Copy(BitConverter.GetBytes(node.MaterialIndex), 0, packet, at + 8, 4);
            Array.Copy(BitConverter.GetBytes(node.Enabled ? 1u : 0u), 0, packet, at + 12, 4);
            float[] floats = new float[] { node.StartWidth, node.EndWidth, node.WidthMultiplier };
            for (int i = 0; i < floats.Length; i++) Array.Copy(BitConverter.GetBytes(floats[i]), 0, packet, at + 16 + i * 4, 4);
            Array.Copy(BitConverter.GetBytes(node.NumCornerVertices), 0, packet, at + 28, 4);
            Array.Copy(BitConverter.GetBytes(node.NumCapVertices), 0, packet, at + 32, 4);
            Array.Copy(BitConverter.GetBytes(node.Alignment), 0, packet, at + 36, 4);
            Array.Copy(BitConverter.GetBytes(node.TextureMode), 0, packet, at + 40, 4);
            for (int i = 0; i < node.PointCount; i++)
            {
                int cursor = at + RecordSize + i * 12;
                Array.Copy(BitConverter.GetBytes(node.WorldPoints[i * 3]), 0, packet, cursor, 4);
                Array.Copy(BitConverter.GetBytes(node.WorldPoints[i * 3 + 1]), 0, packet, cursor + 4, 4);
                Array.Copy(BitConverter.GetBytes(node.WorldPoints[i * 3 + 2]), 0, packet, cursor + 8, 4);
            }
        }
        /// <summary>
        /// The table is a count byte, then per name a two-byte length and that many UTF-8 bytes,
        /// then one zero byte; ReadTable requires that byte to be the chunk's last.
        /// </summary>
        static void WriteTable(byte[] packet, int at, string[] materials)
        {
            int count = materials == null ? 0 : materials.Length;
            packet[at] = (byte)count;
            int cursor = at + 1;
            for (int i = 0; i < count; i++)
            {
                string value = materials[i];
                byte[] bytes = value == null ? new byte[0] : Encoding.UTF8.GetBytes(value);
                Array.Copy(BitConverter.GetBytes((ushort)bytes.Length), 0, packet, cursor, 2);
                Array.Copy(bytes, 0, packet, cursor + 2, bytes.Length);
                cursor += 2 + bytes.Length;
            }
            packet[cursor] = 0;
        }
        static int ExactLength(byte[] full, Frame frame, byte revision, int chunkIndex)
        {
            // Rebuild the same direct-to-1164 boundary plan to find this
            // chunk's length.
            int[] order = SortedOrder(frame.Trails);
            var sizes = new List<int>(); var counts = new List<int>();
            string[] materials = frame.Materials ?? new string[0];
            int tableBytes = TableBytes(materials);
            int used = HeaderSize, current = 0, currentCount = 0;
            for (int index = 0; index < order.Length; index++)
            {
                var node = frame.Trails[order[index]];
                // Uses the same cap and split rule as Encode; if one of them changes alone, the
                // kept length stops matching what Encode wrote.
                int size = NodeBytes(node), cap = current == 0 ? MaxPacket - tableBytes : MaxPacket;
                if (used + size > cap && used > HeaderSize)
                {
                    // Chunk 0's size includes the table it carries after its records.
                    sizes.Add(used + (current == 0 ? tableBytes : 0)); counts.Add(currentCount);
                    current++; used = HeaderSize; currentCount = 0;
                }
                used += size; currentCount++;
            }
            // The final chunk gets the table bytes only when it is also chunk 0.
            if (chunkIndex == 0) used += tableBytes;
            sizes.Add(used); counts.Add(currentCount);
            return sizes[chunkIndex];
        }
        /// <summary>
        /// Stable insertion sort of indices by trail Id that leaves the frame's array untouched;
        /// with at most four trails its quadratic cost is small.
        /// </summary>
        static int[] SortedOrder(TrailNode[] trails)
        {
            int[] order = new int[trails.Length];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            for (int i = 1; i < order.Length; i++)
            {
                int value = order[i]; uint id = trails[value].Id; int cursor = i - 1;
                while (cursor >= 0 && trails[order[cursor]].Id > id) { order[cursor + 1] = order[cursor]; cursor--; }
                order[cursor + 1] = value;
            }
            return order;
        }
        static bool ReadNode(byte[] data, int at, int end, bool materialize,
            out TrailNode node, out int consumed)
        {
            node = null; consumed = 0;
            if (end - at < RecordSize) return false;
            // The value at offset 4 is the point count written by WriteNode, held in id; the
            // record's own id is idValue. Checking it against 64 before computing size keeps size
            // at most 812.
            uint id = BitConverter.ToUInt32(data, at + 4);
            if (id > MaxPoints || BitConverter.ToUInt32(data, at + 12) > 1u) return false;
            int size = RecordSize + (int)id * 12;
            if (end - at < size) return false;
            uint idValue = BitConverter.ToUInt32(data, at);
            float start = BitConverter.ToSingle(data, at + 16);
            float stop = BitConverter.ToSingle(data, at + 20);
            float multiplier = BitConverter.ToSingle(data, at + 24);
            uint corners = BitConverter.ToUInt32(data, at + 28);
            uint caps = BitConverter.ToUInt32(data, at + 32);
            uint alignment = BitConverter.ToUInt32(data, at + 36);
            uint texture = BitConverter.ToUInt32(data, at + 40);
            if (!ValidNodeSettings(idValue, start, stop, multiplier, corners, caps,
                    alignment, texture)) return false;
            // With materialize false the record is only checked and nothing is allocated; the
            // material index is not checked here but in ValidFrame.
            TrailNode result = materialize ? new TrailNode
            {
                Id = idValue,
                MaterialIndex = BitConverter.ToUInt32(data, at + 8),
                Enabled = BitConverter.ToUInt32(data, at + 12) != 0,
                StartWidth = start,
                EndWidth = stop,
                WidthMultiplier = multiplier,
                NumCornerVertices = corners,
                NumCapVertices = caps,
                Alignment = alignment,
                TextureMode = texture,
                WorldPoints = new float[id * 3]
            } : null;
            for (int i = 0; i < (int)id; i++)
            {
                int cursor = at + RecordSize + i * 12;
                float x = BitConverter.ToSingle(data, cursor);
                float y = BitConverter.ToSingle(data, cursor + 4);
                float z = BitConverter.ToSingle(data, cursor + 8);
                // A single NaN, infinite or out-of-range (beyond ±10000) coordinate fails the
                // whole record.
                if (!Finite(x, MaxWorld) || !Finite(y, MaxWorld) || !Finite(z, MaxWorld)) return false;
                if (!materialize) continue;
                result.WorldPoints[i * 3] = x;
                result.WorldPoints[i * 3 + 1] = y;
                result.WorldPoints[i * 3 + 2] = z;
            }
            node = result; consumed = size;
            return true;
        }
        static bool ValidNodeSettings(uint id, float start, float end, float multiplier,
            uint corners, uint caps, uint alignment, uint texture)
        {
            // Both widths must lie within 0 to 100 and at least one must be positive; the
            // multiplier only needs an absolute value of at most 16, so negatives pass. Id 0 is
            // refused.
            if (id == 0 || !Finite(start, MaxWidth) || !Finite(end, MaxWidth) ||
                !Finite(multiplier, MaxWidthMultiplier) ||
                start < 0f || end < 0f || (start <= 0f && end <= 0f)) return false;
            // Corner and cap counts share the bound of 64; alignment allows 0-1 and texture mode
            // 0-3.
            return corners <= MaxCapVertices && caps <= MaxCapVertices &&
                   alignment <= 1u && texture <= 3u;
        }
        static bool ValidNode(TrailNode node)
        {
            // Applies ReadNode's checks to an in-memory node before encoding, plus the requirement
            // that the point array length is a multiple of three.
            if (node == null || node.WorldPoints == null ||
                node.WorldPoints.Length % 3 != 0 || node.PointCount > MaxPoints ||
                !ValidNodeSettings(node.Id, node.StartWidth, node.EndWidth,
                    node.WidthMultiplier, node.NumCornerVertices, node.NumCapVertices,
                    node.Alignment, node.TextureMode)) return false;
            for (int i = 0; i < node.PointCount; i++)
            {
                if (!Finite(node.WorldPoints[i * 3], MaxWorld) ||
                    !Finite(node.WorldPoints[i * 3 + 1], MaxWorld) ||
                    !Finite(node.WorldPoints[i * 3 + 2], MaxWorld)) return false;
            }
            return true;
        }
        static bool ReadTable(byte[] data, int at, int length, bool materialize,
            out string[] materials)
        {
            materials = null;
            // length is the exclusive end index in data, not a size; TryReadChunk passes its end.
            if (at < 0 || at + 1 > length) return false;
            int count = data[at];
            if (count > MaxMaterials) return false;
            string[] result = materialize ? new string[count] : null;
            int cursor = at + 1;
            for (int i = 0; i < count; i++)
            {
                if (cursor + 2 > length) return false;
                int byteCount = BitConverter.ToUInt16(data, cursor);
                cursor += 2;
                if (byteCount > MaxMaterialBytes || cursor + byteCount > length) return false;
                // Zero-length entries read back as empty strings, so a null name written by
                // WriteTable comes back as "".
                if (materialize)
                    result[i] = byteCount == 0
                        ? ""
                        : Encoding.UTF8.GetString(data, cursor, byteCount);
                cursor += byteCount;
            }
            // The terminator must be exactly the last byte, so any bytes after the table fail the
            // chunk.
            if (cursor + 1 != length || data[cursor] != 0) return false;
            materials = result;
            return true;
        }
        public static bool TryReadChunk(byte[] data, byte revision,
            out Frame frame, out byte index, out byte count, out string[] materials)
        {
            // A null array reaches the range check as length 0 and fails before any byte is read.
            return TryReadChunk(data, 0, data == null ? 0 : data.Length, revision, true,
                out frame, out index, out count, out materials);
        }
        internal static bool ValidChunkRange(byte[] data, int offset, int length, byte revision)
        {
            Frame ignored; byte chunk, chunks; string[] materials;
            // Checks a chunk embedded in a larger buffer at offset without building any objects.
            return TryReadChunk(data, offset, length, revision, false, out ignored,
                out chunk, out chunks, out materials);
        }
        static bool TryReadChunk(byte[] data, int offset, int length, byte revision,
            bool materialize, out Frame frame, out byte index, out byte count,
            out string[] materials)
        {
            frame = null; index = 0; count = 0; materials = null;
            if (length < HeaderSize || length > MaxPacket) return false;
            // Byte 14 is the level, which must be below LevelCount; byte 15 is the visible flag,
            // with only bit 0 allowed; byte 18 must equal the expected revision, and byte 19 must
            // be zero.
            if (BitConverter.ToUInt32(data, offset) != Magic || data[offset + 4] != Message ||
                data[offset + 5] != Variant || data[offset + 18] != revision || data[offset + 19] != 0 ||
                (data[offset + 15] & ~1) != 0 || data[offset + 14] >= LevelCount) return false;
            int declared = BitConverter.ToUInt16(data, offset + 6);
            if (declared > 4) return false;
            index = data[offset + 16]; count = data[offset + 17];
            // The count may not exceed the trail total, except that a frame with no trails still
            // needs one chunk; sequence 0 is refused, as in ValidFrame. Example: declared 3 allows
            // counts 1 to 3.
            if (count == 0 || count > Math.Max(1, declared) || index >= count ||
                BitConverter.ToUInt32(data, offset + 8) == 0) return false;
            int cursor = offset + HeaderSize, end = offset + length;
            List<TrailNode> nodes = materialize ? new List<TrailNode>() : null; int points = 0, emitted = 0;
            // Records are read until ReadNode fails; what follows must be the table on chunk 0 and
            // nothing at all on later chunks.
            while (cursor < end)
            {
                TrailNode node; int nodeBytes;
                if (!ReadNode(data, cursor, end, materialize, out node, out nodeBytes)) break;
                points += nodeBytes - RecordSize;
                // Point bytes are totalled within this chunk only.
                if (points > MaxPointBytes) return false;
                if (materialize) nodes.Add(node);
                emitted++; cursor += nodeBytes;
            }
            if (index == 0)
            {
                string[] read;
                if (!ReadTable(data, cursor, end, materialize, out read)) return false;
                materials = read;
            }
            else if (cursor != end) return false;
            // A single chunk must hold exactly the declared number of trails; in a frame of
            // several chunks, each chunk may hold fewer.
            if (emitted > declared || (count == 1 && emitted != declared)) return false;
            // The materials are returned separately and not set on the frame; TryRead attaches
            // them.
            if (materialize)
                frame = new Frame
                {
                    Level = data[offset + 14], Enemy = BitConverter.ToUInt16(data, offset + 12),
                    Sequence = BitConverter.ToUInt32(data, offset + 8),
                    Visible = (data[offset + 15] & 1) != 0, Trails = nodes.ToArray()
                };
            return true;
        }
        public static bool TryRead(byte[] data, byte revision, out Frame frame)
        {
            frame = null; byte index, count; string[] materials; Frame candidate;
            if (!TryReadChunk(data, revision, out candidate, out index, out count, out materials)) return false;
            // Frames of several chunks are refused here; only a complete single chunk yields a
            // frame.
            if (count != 1 || index != 0) return false;
            candidate.Materials = materials ?? new string[0];
            // This second validation checks the frame as a whole: ids must be unique and material
            // indices are measured against the table.
            if (!ValidFrame(candidate, revision, false)) return false;
            frame = candidate; return true;
        }
        public static bool Valid(byte[] data, byte revision)
        {
            Frame ignored;
            return TryRead(data, revision, out ignored);
        }
        public static bool ValidFrame(Frame frame, byte revision, bool authoring)
        {
            if (frame == null) return false;
            // Level must be below 4 and Sequence nonzero, the same rules the chunk reader applies
            // to the header.
            if (frame.Level >= LevelCount || frame.Sequence == 0) return false;
            int trailCount = frame.Trails == null ? 0 : frame.Trails.Length;
            if (trailCount > MaxTrails) return false;
            int materialCount = frame.Materials == null
                ? 0
                : frame.Materials.Length;
            if (materialCount > MaxMaterials) return false;
            int nativePoints = 0;
            for (int materialIndex = 0; materialIndex < materialCount;
                 materialIndex++)
            {
                string value = frame.Materials[materialIndex];
                if (value != null && Encoding.UTF8.GetByteCount(value) > MaxMaterialBytes)
                    return false;
            }
            // With no trails, only the table limits apply.
            if (trailCount == 0) return true;
            var ids = new HashSet<uint>();
            for (int trailIndex = 0; trailIndex < trailCount; trailIndex++)
            {
                var trail = frame.Trails[trailIndex];
                // Ids must be unique within a frame; HashSet.Add returns false on a repeat.
                if (!ValidNode(trail) || !ids.Add(trail.Id)) return false;
                if (trail.MaterialIndex > (uint)materialCount) return false;
                nativePoints += trail.PointCount * 12;
            }
            // This is the total over all trails: 2400 bytes is 200 points, so four full 64-point
            // trails are refused.
            if (nativePoints > MaxPointBytes) return false;
            return true;
        }
        public static bool Fresh(float at, float now)
        {
            // A timestamp in the future counts as stale. Example: with at 10.0, now 10.3 is fresh,
            // while now 10.4 is more than 0.35 later and is not.
            if (now < at) return false;
            return Finite(at, float.MaxValue) && Finite(now, float.MaxValue)
                && now - at <= StaleAfter;
        }
    }
}
