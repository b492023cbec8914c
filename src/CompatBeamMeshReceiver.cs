/*
 * Reassembles beam mesh frames that arrive as chunk packets and hands each completed frame to an
 * optional render sink. Beams are keyed by sender slot and beam id. Each key has at most one frame
 * under assembly in pending, one older unfinished frame in superseded so late chunks of the
 * previous sequence can still complete, and the last committed frame in active. IngestPacket
 * drives all transitions, Tick expires stale entries, and EndBeam, RetireSlot and Clear tear state
 * down. Sequence checks use wraparound arithmetic, and byte counters cap memory held by unfinished
 * frames.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    internal sealed class CompatBeamMeshReceiver
    {
        /// <summary>
        /// May be null. Every call on it is guarded, so without a sink the receiver still tracks
        /// state.
        /// </summary>
        private readonly ICompatBeamRenderSink sink;
        private readonly Dictionary<ulong, PendingSlot> pending = new Dictionary<ulong, PendingSlot>();
        private readonly Dictionary<ulong, PendingSlot> superseded = new Dictionary<ulong, PendingSlot>();
        private readonly Dictionary<ulong, ActiveBeam> active = new Dictionary<ulong, ActiveBeam>();
        /// <summary>
        /// Keys closed by EndBeam. Later packets for them are accepted and ignored until RetireSlot
        /// or Clear removes the key.
        /// </summary>
        private readonly HashSet<ulong> ended = new HashSet<ulong>();
        /// <summary>
        /// For each key, the latest sequence whose chunks conflicted. Packets with that sequence or
        /// an older one are then dropped as stale.
        /// </summary>
        private readonly Dictionary<ulong, uint> rejectedSequences = new Dictionary<ulong, uint>();
        /// <summary>
        /// A reused key buffer, so that dictionaries are never modified while being enumerated and
        /// removal passes allocate nothing once the buffer has grown.
        /// </summary>
        private readonly List<ulong> scratchKeys = new List<ulong>(32);
        /// <summary>
        /// The bytes charged for frames in pending and in superseded. Every add, move and remove
        /// adjusts these counters so the 4 MiB cap sees the true total.
        /// </summary>
        private long pendingBytes;
        private long supersededBytes;

        internal long FramesCommitted { get; private set; }
        internal long FramesRejected { get; private set; }
        /// <summary>
        /// ConflictRejects also count toward FramesRejected. StaleDrops count packets that were
        /// well-formed but ignored as out of date.
        /// </summary>
        internal long ConflictRejects { get; private set; }
        internal long StaleDrops { get; private set; }
        internal int ActiveCount { get { return active.Count; } }
        internal int PendingCount { get { return pending.Count; } }
        internal int SupersededCount { get { return superseded.Count; } }
        internal long PendingBytesTotal { get { return pendingBytes + supersededBytes; } }

        internal CompatBeamMeshReceiver(ICompatBeamRenderSink renderSink)
        {
            sink = renderSink;
        }

        /// <summary>
        /// The slot fills the upper 32 bits and the id the lower 32, so RetireSlot can recover the
        /// slot with key &gt;&gt; 32. For example, slot 2 with id 5 gives 0x0000000200000005.
        /// </summary>
        internal static ulong MakeKey(int slot, uint id)
        {
            return ((ulong)(uint)slot << 32) | id;
        }

        /// <summary>
        /// Handles one packet. A false result means the packet or its frame was rejected, and
        /// FramesRejected has risen. True means the packet was well-formed, even if it was then
        /// ignored as stale, as a duplicate or for an ended beam. ownerSlot and beamId are set once
        /// the header decodes, and committed is true only when this packet completed a frame that
        /// became active.
        /// </summary>
        internal bool IngestPacket(byte[] packet, int length, uint expectedMagic,
            byte expectedRevision, int maxPeers, int localSlot,
            CompatPickupWireMap wireMap, float now,
            out int ownerSlot, out uint beamId, out bool committed)
        {
            ownerSlot = 0;
            beamId = 0;
            committed = false;

            CompatBeamMeshHeader header;
            if (!CompatBeamMeshCodec.TryDecodeHeader(packet, length, expectedMagic,
                expectedRevision, maxPeers, localSlot, wireMap, out header))
            {
                FramesRejected++;
                return false;
            }
            if (!CompatBeamMeshCodec.ValidateChunkVertices(packet, header.Count))
            {
                FramesRejected++;
                return false;
            }

            ownerSlot = header.Slot;
            beamId = header.Id;
            ulong key = MakeKey(header.Slot, header.Id);
            // Ended beams return before any state is created, so stray chunks cannot bring them
            // back.
            if (ended.Contains(key))
                return true;

            int totalVertices = header.TotalVertices;
            int start = header.StartVertex;
            int count = header.Count;
            int chunkIndex = start / 72;

            PendingSlot slot;
            PendingSlot oldSlot;
            PendingSlot targetSlot = null;
            pending.TryGetValue(key, out slot);
            superseded.TryGetValue(key, out oldSlot);
            bool targetIsSuperseded = false;
            // A packet belongs to an unfinished frame when its sequence matches the pending frame
            // or the superseded frame for this key.
            if (slot != null && slot.Header.Sequence == header.Sequence)
            {
                targetSlot = slot;
            }
            else if (oldSlot != null && oldSlot.Header.Sequence == header.Sequence)
            {
                targetSlot = oldSlot;
                targetIsSuperseded = true;
            }

            if (targetSlot != null)
            {
                // Chunks of one frame must agree on every render field. A mismatch discards that
                // frame and records its sequence, so the frame's remaining chunks are later
                // dropped as stale.
                if (!CompatBeamMeshCodec.SameFrameHeader(ref targetSlot.Header, ref header))
                {
                    ReleasePendingSlot(key, targetIsSuperseded);
                    RecordRejectedSequence(key, header.Sequence);
                    ConflictRejects++;
                    FramesRejected++;
                    return false;
                }
            }
            else
            {
                ActiveBeam existing;
                // The rest of this branch handles the first chunk of a sequence not yet being
                // assembled, and decides whether it is too old before allocating anything.
                bool hasActive = active.TryGetValue(key, out existing);
                // A different WireGunId, Kind or Part under the same key does not continue the
                // active beam, so such packets are dropped while that beam stays active.
                if (hasActive && !CompatBeamMeshCodec.SameBeamIdentity(
                    ref existing.Frame.Header, ref header))
                {
                    StaleDrops++;
                    return true;
                }

                uint rejectedSequence;
                // Casting the uint difference to int makes the comparison survive wraparound. With
                // a recorded 0xFFFFFFFF, an incoming 1 gives a difference of 2 and counts as
                // newer, while 0xFFFFFFFE gives -1 and is dropped.
                if (rejectedSequences.TryGetValue(key, out rejectedSequence) &&
                    unchecked((int)(header.Sequence - rejectedSequence)) <= 0)
                {
                    StaleDrops++;
                    return true;
                }

                // The newest unfinished sequence is the pending one when present. A chunk older
                // than it is stale, and an equal sequence cannot reach this point because it would
                // have matched above.
                uint storedSequence = slot != null ? slot.Header.Sequence :
                    oldSlot != null ? oldSlot.Header.Sequence : 0;
                if (storedSequence != 0 &&
                    unchecked((int)(header.Sequence - storedSequence)) < 0)
                {
                    StaleDrops++;
                    return true;
                }

                // The active frame's sequence is compared only when nothing is being assembled.
                // Otherwise the check against the unfinished sequence above applies, and the
                // active sequence is checked again at commit.
                if (slot == null && oldSlot == null && hasActive &&
                    unchecked((int)(header.Sequence - existing.Frame.Header.Sequence)) <= 0)
                {
                    StaleDrops++;
                    return true;
                }

                // Frames of at most 72 vertices fit in one packet and skip pending entirely. They
                // are decoded straight into the active frame, and any older unfinished frames for
                // the key are dropped because this newer frame replaces them.
                int chunkCount = CompatBeamMeshCodec.ChunkCount(totalVertices);
                if (chunkCount == 1)
                {
                    // At most 256 active beams are allowed. The cap only stops new keys and never
                    // blocks updates to an existing beam.
                    if (!hasActive && active.Count >= 256)
                    {
                        FramesRejected++;
                        return false;
                    }
                    if (slot != null)
                        ReleasePendingSlot(key, false);
                    if (oldSlot != null)
                        ReleasePendingSlot(key, true);
                    CommitDirectSingleChunk(key, existing, ref header, packet, count, now);
                    committed = true;
                    return true;
                }

                // Multi-chunk assembly is limited to 384 pending entries and to 4194304 bytes
                // across pending and superseded. Each vertex is charged 24 bytes, so a 148-vertex
                // frame costs 3552 bytes.
                if (pending.Count >= 384 ||
                    (!hasActive && active.Count >= 256))
                {
                    FramesRejected++;
                    return false;
                }
                int frameBytes = totalVertices * 24;
                if (pendingBytes + supersededBytes + frameBytes > 4194304L)
                {
                    FramesRejected++;
                    return false;
                }

                // Keeps at most one superseded frame per key. If only a superseded frame exists,
                // it first moves back to pending so that the step below treats it as current. If
                // both exist, the older superseded frame is discarded. Either way the most recent
                // earlier frame ends up superseded and the new frame takes pending.
                if (slot == null && oldSlot != null)
                {
                    superseded.Remove(key);
                    supersededBytes -= oldSlot.PendingBytes;
                    pending[key] = oldSlot;
                    pendingBytes += oldSlot.PendingBytes;
                    slot = oldSlot;
                    oldSlot = null;
                }
                else if (slot != null && oldSlot != null)
                {
                    superseded.Remove(key);
                    supersededBytes -= oldSlot.PendingBytes;
                }

                if (slot != null)
                {
                    pending.Remove(key);
                    pendingBytes -= slot.PendingBytes;
                    superseded[key] = slot;
                    supersededBytes += slot.PendingBytes;
                }

                // Fresh buffers for the new frame. On completion the vertex array is handed to the
                // active frame without copying.
                targetSlot = new PendingSlot();
                targetSlot.Header = header;
                targetSlot.Vertices = new CompatBeamVertex[totalVertices];
                targetSlot.ReceivedChunks = new bool[chunkCount];
                targetSlot.PendingBytes = frameBytes;
                targetSlot.PendingSince = now;
                pending[key] = targetSlot;
                pendingBytes += frameBytes;
            }

            targetSlot.LastPacket = now;
            // A repeated chunk is accepted only if its data matches what is stored. Differing
            // content is handled like a header conflict: the frame is discarded and its sequence
            // is recorded.
            if (targetSlot.ReceivedChunks[chunkIndex])
            {
                if (CompatBeamMeshCodec.SameChunkPayload(targetSlot.Vertices, start, packet, count))
                    return true;
                ReleasePendingSlot(key, targetIsSuperseded);
                RecordRejectedSequence(key, header.Sequence);
                ConflictRejects++;
                FramesRejected++;
                return false;
            }

            // On failure the frame is dropped, but unlike a conflict its sequence is not recorded.
            if (!CompatBeamMeshCodec.TryDecodeChunkVertices(
                packet, count, targetSlot.Vertices, start))
            {
                ReleasePendingSlot(key, targetIsSuperseded);
                FramesRejected++;
                return false;
            }
            targetSlot.ReceivedChunks[chunkIndex] = true;
            targetSlot.ReceivedCount++;
            // Duplicates return earlier, so ReceivedCount counts distinct chunks, and equality
            // with the chunk count means every chunk has arrived.
            if (targetSlot.ReceivedCount != targetSlot.ReceivedChunks.Length)
                return true;

            // Completing the superseded frame leaves the newer pending frame assembling.
            // Completing the pending frame also discards any superseded frame, because that frame
            // is older and could only be dropped as stale later.
            if (targetIsSuperseded)
            {
                superseded.Remove(key);
                supersededBytes -= targetSlot.PendingBytes;
            }
            else
            {
                pending.Remove(key);
                pendingBytes -= targetSlot.PendingBytes;
                if (oldSlot != null && oldSlot != targetSlot)
                {
                    superseded.Remove(key);
                    supersededBytes -= oldSlot.PendingBytes;
                }
            }

            ActiveBeam target;
            // Guards against replacing an active frame whose sequence is equal or newer; in that
            // case the completed frame is dropped as stale.
            if (active.TryGetValue(key, out target) &&
                unchecked((int)(targetSlot.Header.Sequence - target.Frame.Header.Sequence)) <= 0)
            {
                StaleDrops++;
                return true;
            }
            // The cap is checked again because it may have filled while this frame was being
            // assembled.
            if (target == null)
            {
                if (active.Count >= 256)
                {
                    FramesRejected++;
                    return false;
                }
                target = new ActiveBeam();
                active[key] = target;
            }
            // The frame object is reused across commits, and Vertices now points to the slot's
            // array, so the sink and anyone holding the frame from TryGetActiveFrame see the new
            // data. sink.Apply receives the previous render handle, and its return value is kept
            // for the next Apply or for Destroy.
            target.Frame.Header = targetSlot.Header;
            target.Frame.Vertices = targetSlot.Vertices;
            target.Frame.VertexCount = targetSlot.Header.TotalVertices;
            target.LastPacket = now;
            if (sink != null)
                target.RenderHandle = sink.Apply(target.RenderHandle, target.Frame);
            FramesCommitted++;
            committed = true;
            return true;
        }

        /// <summary>
        /// Reached only for frames of at most 72 vertices, so count equals the frame's total and
        /// the chunk starts at 0. IngestPacket has already validated the packet's records before
        /// this call.
        /// </summary>
        private void CommitDirectSingleChunk(ulong key, ActiveBeam target,
            ref CompatBeamMeshHeader header, byte[] packet, int count, float now)
        {
            if (target == null)
            {
                target = new ActiveBeam();
                active[key] = target;
            }
            // Reuse per-beam scratch rather than allocating an N-length array for every
            // active frame. Renderers must treat Vertices[0..VertexCount) as current.
            if (target.Frame.Vertices == null || target.Frame.Vertices.Length < count)
                target.Frame.Vertices = new CompatBeamVertex[count];
            // The array holds at least count entries and the records were validated, so this fills
            // entries 0 to count - 1.
            CompatBeamMeshCodec.TryDecodeChunkVertices(packet, count, target.Frame.Vertices, 0);
            target.Frame.Header = header;
            target.Frame.VertexCount = count;
            target.LastPacket = now;
            if (sink != null)
                target.RenderHandle = sink.Apply(target.RenderHandle, target.Frame);
            FramesCommitted++;
        }

        /// <summary>
        /// frame is the live object kept in active, not a copy, so later commits to the same beam
        /// change what the caller holds.
        /// </summary>
        internal bool TryGetActiveFrame(int slot, uint id, out CompatBeamMeshFrame frame)
        {
            ActiveBeam beam;
            if (active.TryGetValue(MakeKey(slot, id), out beam))
            {
                frame = beam.Frame;
                return true;
            }
            frame = null;
            return false;
        }

        /// <summary>
        /// Id 0 never passes header validation, so it is ignored. The key stays in ended so that
        /// late chunks for it are dropped. Any unfinished frames are freed, and the active frame is
        /// destroyed through the sink.
        /// </summary>
        internal void EndBeam(int slot, uint id)
        {
            if (id == 0)
                return;
            ulong key = MakeKey(slot, id);
            ended.Add(key);
            ReleasePendingSlot(key, false);
            ReleasePendingSlot(key, true);
            DestroyActive(key);
        }

        /// <summary>
        /// Unfinished frames expire 0.25 after PendingSince, when their first chunk arrived,
        /// however many chunks have come since. An active beam is destroyed once 1.25 passes since
        /// its last commit. Keys are gathered first because a dictionary cannot be changed while it
        /// is being enumerated.
        /// </summary>
        internal void Tick(float now)
        {
            if (pending.Count > 0)
            {
                scratchKeys.Clear();
                foreach (KeyValuePair<ulong, PendingSlot> p in pending)
                {
                    if (now - p.Value.PendingSince > 0.25f)
                        scratchKeys.Add(p.Key);
                }
                for (int i = 0; i < scratchKeys.Count; i++)
                    ReleasePendingSlot(scratchKeys[i], false);
            }
            if (superseded.Count > 0)
            {
                scratchKeys.Clear();
                foreach (KeyValuePair<ulong, PendingSlot> p in superseded)
                {
                    if (now - p.Value.PendingSince > 0.25f)
                        scratchKeys.Add(p.Key);
                }
                for (int i = 0; i < scratchKeys.Count; i++)
                    ReleasePendingSlot(scratchKeys[i], true);
            }
            if (active.Count > 0)
            {
                scratchKeys.Clear();
                foreach (KeyValuePair<ulong, ActiveBeam> p in active)
                {
                    if (now - p.Value.LastPacket > 1.25f)
                        scratchKeys.Add(p.Key);
                }
                for (int i = 0; i < scratchKeys.Count; i++)
                    DestroyActive(scratchKeys[i]);
            }
        }

        /// <summary>
        /// Drops all state for one peer slot, including ended and rejected records, so a new
        /// occupant of the slot starts fresh even with reused beam ids. The slot is read back from
        /// the upper half of each key.
        /// </summary>
        internal void RetireSlot(int slot)
        {
            if (pending.Count > 0)
            {
                scratchKeys.Clear();
                foreach (KeyValuePair<ulong, PendingSlot> p in pending)
                {
                    if ((int)(p.Key >> 32) == slot)
                        scratchKeys.Add(p.Key);
                }
                for (int i = 0; i < scratchKeys.Count; i++)
                    ReleasePendingSlot(scratchKeys[i], false);
            }
            if (superseded.Count > 0)
            {
                scratchKeys.Clear();
                foreach (KeyValuePair<ulong, PendingSlot> p in superseded)
                {
                    if ((int)(p.Key >> 32) == slot)
                        scratchKeys.Add(p.Key);
                }
                for (int i = 0; i < scratchKeys.Count; i++)
                    ReleasePendingSlot(scratchKeys[i], true);
            }
            if (rejectedSequences.Count > 0)
            {
                scratchKeys.Clear();
                foreach (KeyValuePair<ulong, uint> p in rejectedSequences)
                {
                    if ((int)(p.Key >> 32) == slot)
                        scratchKeys.Add(p.Key);
                }
                for (int i = 0; i < scratchKeys.Count; i++)
                    rejectedSequences.Remove(scratchKeys[i]);
            }
            if (ended.Count > 0)
            {
                scratchKeys.Clear();
                foreach (ulong key in ended)
                {
                    if ((int)(key >> 32) == slot)
                        scratchKeys.Add(key);
                }
                for (int i = 0; i < scratchKeys.Count; i++)
                    ended.Remove(scratchKeys[i]);
            }
            if (active.Count > 0)
            {
                scratchKeys.Clear();
                foreach (ulong key in active.Keys)
                {
                    if ((int)(key >> 32) == slot)
                        scratchKeys.Add(key);
                }
                for (int i = 0; i < scratchKeys.Count; i++)
                    DestroyActive(scratchKeys[i]);
            }
        }

        /// <summary>
        /// Only active beams hold render handles, so only they are torn down through the sink. The
        /// other collections are emptied, and both byte counters are reset to match.
        /// </summary>
        internal void Clear()
        {
            if (active.Count > 0)
            {
                scratchKeys.Clear();
                foreach (ulong key in active.Keys)
                    scratchKeys.Add(key);
                for (int i = 0; i < scratchKeys.Count; i++)
                    DestroyActive(scratchKeys[i]);
            }
            pending.Clear();
            superseded.Clear();
            ended.Clear();
            rejectedSequences.Clear();
            pendingBytes = 0;
            supersededBytes = 0;
        }

        /// <summary>
        /// Frees one unfinished frame from the chosen dictionary and subtracts its charge. An
        /// absent key is a no-op, so callers need not check first.
        /// </summary>
        private void ReleasePendingSlot(ulong key, bool isSuperseded)
        {
            PendingSlot slot;
            if (isSuperseded)
            {
                if (!superseded.TryGetValue(key, out slot))
                    return;
                supersededBytes -= slot.PendingBytes;
                superseded.Remove(key);
                return;
            }
            if (!pending.TryGetValue(key, out slot))
                return;
            pendingBytes -= slot.PendingBytes;
            pending.Remove(key);
        }

        /// <summary>
        /// Removes the entry before asking the sink to destroy its handle. A beam with a null
        /// handle, or a receiver without a sink, is simply forgotten.
        /// </summary>
        private void DestroyActive(ulong key)
        {
            ActiveBeam beam;
            if (!active.TryGetValue(key, out beam))
                return;
            active.Remove(key);
            if (sink != null && beam.RenderHandle != null)
                sink.Destroy(beam.RenderHandle);
        }

        /// <summary>
        /// A new key is recorded only while fewer than 256 are held. A key already present is
        /// always updated to its latest conflicting sequence.
        /// </summary>
        private void RecordRejectedSequence(ulong key, uint sequence)
        {
            if (rejectedSequences.Count < 256 || rejectedSequences.ContainsKey(key))
                rejectedSequences[key] = sequence;
        }

        /// <summary>
        /// One frame under assembly. Vertices is sized to the whole frame, ReceivedChunks has one
        /// flag per 72-vertex chunk, and PendingBytes is the charge added to the byte counters.
        /// </summary>
        private sealed class PendingSlot
        {
            public CompatBeamMeshHeader Header;
            public CompatBeamVertex[] Vertices;
            public bool[] ReceivedChunks;
            public int ReceivedCount;
            public int PendingBytes;
            public float PendingSince;
            public float LastPacket;
        }

        /// <summary>
        /// RenderHandle is whatever the sink returned from Apply. It is passed back on the next
        /// Apply and to Destroy.
        /// </summary>
        private sealed class ActiveBeam
        {
            public object RenderHandle;
            public float LastPacket;
            public CompatBeamMeshFrame Frame = new CompatBeamMeshFrame();
        }
    }
}
