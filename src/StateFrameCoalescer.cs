/*
 * Buffers small outbound state packets per peer and sends them once per frame, each send wrapped
 * in a 36-byte envelope. A send is either one raw packet or a multi-packet state frame. TryEnqueue
 * appends to a peer's slot and flushes early when the envelope fields change or the frame is full.
 * FlushFrame drains every slot through a batch sender or a single-send callback, then
 * EndFrameCounters rolls the per-frame counts. Those counts drive a rate cap that discards
 * non-realtime sends after a drop or after too many sends in one frame. Eight fixed slots are
 * reused across peers.
 */
using System;
using EtgMultiplayer;

namespace EtgMultiplayer {
// -----------------------------------------------------------------
// Plain C# outbound accumulator for MSG_STATE_FRAME (no Unity API).
// -----------------------------------------------------------------
internal sealed class StateFrameCoalescer {
    /// <summary>
    /// When all slots are in use, TryEnqueue refuses new peers.
    /// </summary>
    internal const int MaxTrackedPeers = 8;
    internal const int DefaultMaxUnreliablePacketsPerFlush = 16;
    /// <summary>
    /// Outer envelope: magic, opcode 15, scope, floor, epoch, 16-byte session id, origin binding,
    /// inner length and two reserved bytes.
    /// </summary>
    private const int EnvelopeHeaderLength = 36;

    // --- diagnostics counters ---
    public long SubPacketsBuffered;
    public long SubPacketsCoalescedTotal;
    public long CoalescedDatagramsSent;
    public long DirectRawDatagramsSent;
    public long EnvelopeBytesSaved;
    public long RateCapDrops;
    public long SdkDrops;
    public int LastFrameDroppedCount;

    /// <summary>
    /// Per-peer buffer and counters. SubCount and WritePos describe InnerBuffer, whose first 8
    /// bytes are left for the frame header written at flush; the envelope fields hold what every
    /// buffered sub-packet shares.
    /// </summary>
    private sealed class PeerSlot {
        public bool InUse;
        public PeerHandle Peer;
        public ushort Floor;
        public uint SessionEpoch;
        public Guid WireSessionId;
        public bool HasCachedSessionId;
        public uint OriginBindingId;
        public int SubCount;
        public int WritePos;
        public int FirstSubLength;
        /// <summary>
        /// Set when any buffered sub-packet is realtime state; such slots bypass the rate cap and
        /// do not count toward it.
        /// </summary>
        public bool HasRealtimeState;
        public int UnreliableSentThisFrame;
        public int UnreliableDroppedThisFrame;
        public int UnreliableDroppedLastFrame;
        public long UnreliableDroppedTotal;
        /// <summary>
        /// Set by a dropped or blocked non-realtime send; it caps further non-realtime flushes for
        /// this peer until the frame ends.
        /// </summary>
        public bool FrameDropTriggered;
        public readonly byte[] WireSessionIdBytes = new byte[16];
        public readonly byte[] InnerBuffer = new byte[StateFrameCoalesceWire.MaxInnerPayload];
        public readonly byte[] EnvelopeBuffer = new byte[EnvelopeHeaderLength + StateFrameCoalesceWire.MaxInnerPayload];
    }

    private static readonly TransportSendPolicy StatePolicy = new TransportSendPolicy {
        Channel = ChannelId.State, Delivery = DeliveryKind.UnreliableNoDelay,
    };

    private readonly PeerSlot[] slots = new PeerSlot[MaxTrackedPeers];
    /// <summary>
    /// Scratch arrays for FlushFrame's batch path, indexed in step with one another and cleared
    /// after each batch.
    /// </summary>
    private readonly SteamSocketSend[] flushBatch = new SteamSocketSend[MaxTrackedPeers];
    private readonly PeerSlot[] flushBatchSlots = new PeerSlot[MaxTrackedPeers];
    private readonly int[] flushBatchSubCounts = new int[MaxTrackedPeers];
    private int maxUnreliablePacketsPerFlush = DefaultMaxUnreliablePacketsPerFlush;

    internal StateFrameCoalescer()
        : this(DefaultMaxUnreliablePacketsPerFlush) { }

    internal StateFrameCoalescer(int maxUnreliablePerFlush) {
        // A negative limit becomes 0, which IsSlotRateCapped treats as no per-frame limit.
        maxUnreliablePacketsPerFlush = maxUnreliablePerFlush < 0 ? 0 : maxUnreliablePerFlush;
        for (var i = 0; i < MaxTrackedPeers; i++) {
            slots[i] = new PeerSlot();
        }
    }

    internal int MaxUnreliablePacketsPerFlush {
        get { return maxUnreliablePacketsPerFlush; }
        set { maxUnreliablePacketsPerFlush = value < 0 ? 0 : value; }
    }

    // Returns false when inner payload scheduling is not allowed by coalesce rules.
    internal bool TryEnqueue(PeerHandle peer, byte[] inner, int innerOffset, int innerLength,
                              ushort floor, uint sessionEpoch, Guid wireSessionId,
                              uint originBindingId, SliceSendCallback immediateFlushSend) {
        if (!peer.IsValid) return false;
        if (!StateFrameCoalesceWire.IsEligible(inner, innerOffset, innerLength)) return false;

        var slot = GetOrCreateSlot(peer);
        if (slot == null) return false;

        // All sub-packets in one frame share one envelope, so a different floor, epoch, session or
        // binding sends the buffered ones first.
        if (slot.SubCount > 0 && !MatchesEnvelope(slot, floor, sessionEpoch, wireSessionId, originBindingId)) {
            FlushSingleSlot(slot, immediateFlushSend);
        }

        var subLen = innerLength;
        var required = StateFrameCoalesceWire.LengthPrefixSize + subLen;
        // Flushes first when the slot holds 64 sub-packets or the prefix and body would pass 1164
        // bytes. A first sub-packet always fits, since eligible packets are under 576 bytes.
        if (slot.SubCount > 0 &&
            (slot.SubCount >= StateFrameCoalesceWire.MaxSubPackets
             || slot.WritePos + required > StateFrameCoalesceWire.MaxInnerPayload)) {
            FlushSingleSlot(slot, immediateFlushSend);
        }

        // The first sub-packet fixes the envelope fields, and its length is what the single-packet
        // send path copies.
        if (slot.SubCount == 0) {
            slot.Floor = floor;
            slot.SessionEpoch = sessionEpoch;
            SetSessionId(slot, wireSessionId);
            slot.OriginBindingId = originBindingId;
            slot.WritePos = StateFrameCoalesceWire.HeaderSize;
            slot.FirstSubLength = innerLength;
            slot.HasRealtimeState = false;
        }

        var wp = slot.WritePos;
        // Little-endian length prefix, matching what StateFrameCoalesceWire reads back; the opcode
        // sits at byte 4 of the inner packet.
        slot.InnerBuffer[wp] = (byte)(subLen & 0xFF);
        slot.InnerBuffer[wp + 1] = (byte)((subLen >> 8) & 0xFF);
        Buffer.BlockCopy(inner, innerOffset, slot.InnerBuffer, wp + StateFrameCoalesceWire.LengthPrefixSize, subLen);
        slot.WritePos = wp + required;
        slot.SubCount++;
        slot.HasRealtimeState |= EtgMultiplayerTransportPolicy.IsRealtimeState(inner[innerOffset + 4]);
        SubPacketsBuffered++;
        return true;
    }

    // End of sim-frame flush. Prefer batch submit when available; otherwise send one
    // single-slice callback per dirty peer state slot.
    internal void FlushFrame(SliceSendCallback singleSend, IReadySendBatch readyBatch,
                              BatchCompletionCallback batchCompletion) {
        // Rate-capped slots lose their buffered packets, which count as drops. Every other slot is
        // built into its own EnvelopeBuffer and reset at once. Without readyBatch each goes
        // through singleSend, and counts as Failed if singleSend is null.
        var envelopeCount = 0;
        for (var i = 0; i < MaxTrackedPeers; i++) {
            var slot = slots[i];
            if (!slot.InUse || slot.SubCount <= 0) continue;
            if (IsSlotRateCapped(slot)) {
                RecordSlotRateCapDrop(slot);
                slot.SubCount = 0;
                slot.WritePos = StateFrameCoalesceWire.HeaderSize;
                slot.FirstSubLength = 0;
                continue;
            }
            var subPacketCount = slot.SubCount;
            var datagramLen = BuildEnvelopedDatagram(slot);
            slot.SubCount = 0;
            slot.WritePos = StateFrameCoalesceWire.HeaderSize;
            slot.FirstSubLength = 0;
            if (readyBatch != null) {
                flushBatch[envelopeCount] = new SteamSocketSend {
                    Peer = slot.Peer, Policy = StatePolicy,
                    Buffer = slot.EnvelopeBuffer, Offset = 0, Count = datagramLen,
                };
                flushBatchSlots[envelopeCount] = slot;
                flushBatchSubCounts[envelopeCount] = subPacketCount;
                envelopeCount++;
            } else {
                var result = (singleSend != null)
                    ? singleSend(slot.Peer, StatePolicy, slot.EnvelopeBuffer, 0, datagramLen)
                    : SendResult.Failed;
                RecordFlushOutcome(slot, subPacketCount, datagramLen, result);
            }
        }

        if (envelopeCount > 0) {
            // A batch of one goes through singleSend when present; otherwise all collected
            // envelopes go through TrySendBatch and each entry's Result is recorded and reported
            // to batchCompletion.
            if (envelopeCount == 1 && singleSend != null) {
                var slot = flushBatchSlots[0];
                var datagramLen = flushBatch[0].Count;
                var subPacketCount = flushBatchSubCounts[0];
                var result = singleSend(slot.Peer, StatePolicy, slot.EnvelopeBuffer, 0, datagramLen);
                RecordFlushOutcome(slot, subPacketCount, datagramLen, result);
                flushBatch[0] = default(SteamSocketSend); // release byte[] ref eagerly.
                flushBatchSlots[0] = null;
            } else {
                try {
                    readyBatch.TrySendBatch(flushBatch, envelopeCount);
                    for (var i = 0; i < envelopeCount; i++) {
                        var slot = flushBatchSlots[i];
                        var datagramLen = flushBatch[i].Count;
                        var result = flushBatch[i].Result;
                        RecordFlushOutcome(slot, flushBatchSubCounts[i], datagramLen, result);
                        if (batchCompletion != null) {
                            batchCompletion(slot.Peer, StatePolicy, slot.EnvelopeBuffer, datagramLen, result);
                        }
                    }
                } finally {
                    // Clears the scratch entries even if sending throws, so no buffer or slot
                    // reference stays behind.
                    for (var i = 0; i < envelopeCount; i++) {
                        flushBatch[i] = default(SteamSocketSend);
                        flushBatchSlots[i] = null;
                    }
                }
            }
        }

        // Per-frame counters roll over only here, so immediate flushes between frames count toward
        // the same frame's cap.
        EndFrameCounters();
    }

    // Flush only this peer immediately.
    internal void FlushPeer(PeerHandle peer, SliceSendCallback singleSend) {
        // Runs the same cap and outcome tracking as a frame flush, but does not roll the per-frame
        // counters.
        var slot = FindSlot(peer);
        if (slot != null && slot.SubCount > 0) {
            FlushSingleSlot(slot, singleSend);
        }
    }

    internal void RemovePeer(PeerHandle peer) {
        // Frees the slot and discards buffered packets unsent; the cached session id bytes stay
        // and are reused only for an equal id.
        var slot = FindSlot(peer);
        if (slot == null) return;
        slot.InUse = false;
        slot.Peer = default(PeerHandle);
        slot.SubCount = 0;
        slot.WritePos = StateFrameCoalesceWire.HeaderSize;
        slot.FirstSubLength = 0;
        slot.UnreliableSentThisFrame = 0;
        slot.UnreliableDroppedThisFrame = 0;
        slot.UnreliableDroppedLastFrame = 0;
        slot.UnreliableDroppedTotal = 0L;
        slot.FrameDropTriggered = false;
    }

    /// <summary>
    /// Discards all pending packets; the long cumulative counters are kept and only
    /// LastFrameDroppedCount is reset.
    /// </summary>
    internal void Clear() {
        for (var i = 0; i < MaxTrackedPeers; i++) {
            var slot = slots[i];
            slot.InUse = false;
            slot.Peer = default(PeerHandle);
            slot.SubCount = 0;
            slot.WritePos = StateFrameCoalesceWire.HeaderSize;
            slot.FirstSubLength = 0;
            slot.UnreliableSentThisFrame = 0;
            slot.UnreliableDroppedThisFrame = 0;
            slot.UnreliableDroppedLastFrame = 0;
            slot.UnreliableDroppedTotal = 0L;
            slot.FrameDropTriggered = false;
        }
        LastFrameDroppedCount = 0;
    }

    internal int PendingSubPacketsFor(PeerHandle peer) {
        var slot = FindSlot(peer);
        return slot != null ? slot.SubCount : 0;
    }

    internal bool TryGetPeerDropStats(PeerHandle peer, out int lastFrameDrops, out long totalDrops) {
        var slot = FindSlot(peer);
        if (slot == null) {
            lastFrameDrops = 0;
            totalDrops = 0L;
            return false;
        }
        lastFrameDrops = slot.UnreliableDroppedLastFrame;
        totalDrops = slot.UnreliableDroppedTotal;
        return true;
    }

    private void FlushSingleSlot(PeerSlot slot, SliceSendCallback singleSend) {
        // Same steps as one FlushFrame iteration, always through singleSend.
        if (slot.SubCount <= 0) return;
        if (IsSlotRateCapped(slot)) {
            RecordSlotRateCapDrop(slot);
            slot.SubCount = 0;
            slot.WritePos = StateFrameCoalesceWire.HeaderSize;
            slot.FirstSubLength = 0;
            return;
        }
        var subPacketCount = slot.SubCount;
        var datagramLen = BuildEnvelopedDatagram(slot);
        slot.SubCount = 0;
        slot.WritePos = StateFrameCoalesceWire.HeaderSize;
        slot.FirstSubLength = 0;
        var result = singleSend != null
            ? singleSend(slot.Peer, StatePolicy, slot.EnvelopeBuffer, 0, datagramLen)
            : SendResult.Failed;
        RecordFlushOutcome(slot, subPacketCount, datagramLen, result);
    }

    private bool IsSlotRateCapped(PeerSlot slot) {
        // With the default limit 16, once 16 non-realtime datagrams were accepted this frame, the
        // next non-realtime flush is discarded; a slot holding any realtime state is never capped.
        return !slot.HasRealtimeState
            && (slot.FrameDropTriggered || (maxUnreliablePacketsPerFlush > 0
                && slot.UnreliableSentThisFrame >= maxUnreliablePacketsPerFlush));
    }

    private void RecordSlotRateCapDrop(PeerSlot slot) {
        slot.UnreliableDroppedThisFrame++;
        slot.UnreliableDroppedTotal++;
        RateCapDrops++;
    }

    private void RecordFlushOutcome(PeerSlot slot, int subCount, int datagramLen, SendResult result) {
        // Accepted and BufferConsumed count as sent; Dropped and WouldBlock count as drops and,
        // for non-realtime slots, trip the frame cap. Other results change no counter.
        if (result == SendResult.Accepted || result == SendResult.BufferConsumed) {
            if (!slot.HasRealtimeState) {
                slot.UnreliableSentThisFrame++;
            }
            if (subCount == 1) {
                DirectRawDatagramsSent++;
            } else {
                CoalescedDatagramsSent++;
                SubPacketsCoalescedTotal += subCount;
                // Savings versus one envelope per sub-packet: three sub-packets save 2*36 - 8 -
                // 3*2 = 58 bytes, two save 24.
                var saved = (subCount - 1) * EnvelopeHeaderLength - StateFrameCoalesceWire.HeaderSize
                            - subCount * StateFrameCoalesceWire.LengthPrefixSize;
                if (saved > 0) {
                    EnvelopeBytesSaved += saved;
                }
            }
        } else if (result == SendResult.Dropped || result == SendResult.WouldBlock) {
            if (!slot.HasRealtimeState) {
                slot.FrameDropTriggered = true;
            }
            slot.UnreliableDroppedThisFrame++;
            slot.UnreliableDroppedTotal++;
            SdkDrops++;
        }
    }

    private void EndFrameCounters() {
        // Moves this frame's drops into the last-frame value and zeroes per-frame state for in-use
        // slots; LastFrameDroppedCount sums them.
        var sumDropped = 0;
        for (var i = 0; i < MaxTrackedPeers; i++) {
            var slot = slots[i];
            if (!slot.InUse) continue;
            slot.UnreliableDroppedLastFrame = slot.UnreliableDroppedThisFrame;
            sumDropped += slot.UnreliableDroppedThisFrame;
            slot.UnreliableSentThisFrame = 0;
            slot.UnreliableDroppedThisFrame = 0;
            slot.FrameDropTriggered = false;
        }
        LastFrameDroppedCount = sumDropped;
    }

    // Single-sub sends the raw inner bytes right after the wire envelope.
    private static int BuildEnvelopedDatagram(PeerSlot slot) {
        int innerLen;
        if (slot.SubCount == 1) {
            // Copies from offset 10, past the unused frame header and the length prefix, so a lone
            // packet goes out without the frame layer.
            innerLen = slot.FirstSubLength;
            WriteEnvelopeHeaderZeroAlloc(slot.EnvelopeBuffer, 2, slot.Floor, slot.SessionEpoch,
                                          slot.WireSessionIdBytes, slot.OriginBindingId, innerLen);
            Buffer.BlockCopy(slot.InnerBuffer, StateFrameCoalesceWire.HeaderSize + StateFrameCoalesceWire.LengthPrefixSize,
                              slot.EnvelopeBuffer, EnvelopeHeaderLength, innerLen);
        } else {
            // WritePos already includes the 8-byte header, which is written now with the final
            // count.
            innerLen = slot.WritePos; // bytes assembled so far
            StateFrameCoalesceWire.WriteHeader(slot.InnerBuffer, 0, slot.SubCount);
            WriteEnvelopeHeaderZeroAlloc(slot.EnvelopeBuffer, 2, slot.Floor, slot.SessionEpoch,
                                          slot.WireSessionIdBytes, slot.OriginBindingId, innerLen);
            Buffer.BlockCopy(slot.InnerBuffer, 0, slot.EnvelopeBuffer, EnvelopeHeaderLength, innerLen);
        }
        return EnvelopeHeaderLength + innerLen;
    }

    private static void WriteEnvelopeHeaderZeroAlloc(byte[] packet, byte scope, ushort floor,
                                                      uint sessionEpoch, byte[] wireSessionIdBytes,
                                                      uint originBindingId, int innerLength) {
        // Multi-byte fields are little-endian; the 16-bit inner length covers the 1164-byte
        // maximum.
        packet[0] = (byte)'E'; packet[1] = (byte)'T'; packet[2] = (byte)'G'; packet[3] = (byte)'M';
        packet[4] = 15;
        packet[5] = scope;
        packet[6] = (byte)floor; packet[7] = (byte)(floor >> 8);
        packet[8] = (byte)sessionEpoch; packet[9] = (byte)(sessionEpoch >> 8);
        packet[10] = (byte)(sessionEpoch >> 16); packet[11] = (byte)(sessionEpoch >> 24);
        Buffer.BlockCopy(wireSessionIdBytes, 0, packet, 12, 16);
        packet[28] = (byte)originBindingId; packet[29] = (byte)(originBindingId >> 8);
        packet[30] = (byte)(originBindingId >> 16); packet[31] = (byte)(originBindingId >> 24);
        packet[32] = (byte)innerLength; packet[33] = (byte)(innerLength >> 8);
        packet[34] = 0; packet[35] = 0; // reserved
    }

    private static bool MatchesEnvelope(PeerSlot slot, ushort floor, uint sessionEpoch, Guid wireSessionId, uint originBindingId) {
        // Session ids compare by value.
        return slot.Floor == floor
               && slot.SessionEpoch == sessionEpoch
               && slot.OriginBindingId == originBindingId
               && slot.WireSessionId.Equals(wireSessionId);
    }

    private static void SetSessionId(PeerSlot slot, Guid wireSessionId) {
        // Skips the Guid-to-bytes conversion, which builds a new array, when the same id is
        // already cached.
        if (slot.HasCachedSessionId && slot.WireSessionId.Equals(wireSessionId)) {
            return;
        }
        slot.WireSessionId = wireSessionId;
        var bytes = wireSessionId.ToByteArray();
        Buffer.BlockCopy(bytes, 0, slot.WireSessionIdBytes, 0, 16);
        slot.HasCachedSessionId = true;
    }

    private PeerSlot FindSlot(PeerHandle peer) {
        // Peers match by id alone.
        var id = peer.id;
        for (var i = 0; i < MaxTrackedPeers; i++) {
            var slot = slots[i];
            if (slot.InUse && slot.Peer.id == id) return slot;
        }
        return null;
    }

    private PeerSlot GetOrCreateSlot(PeerHandle peer) {
        // Returns the peer's existing slot or claims the first free one with zeroed counters; null
        // when all eight are in use.
        var id = peer.id;
        PeerSlot free = null;
        for (var i = 0; i < MaxTrackedPeers; i++) {
            var slot = slots[i];
            if (slot.InUse) {
                if (slot.Peer.id == id) return slot;
            } else if (free == null) {
                free = slot;
            }
        }
        if (free != null) {
            free.InUse = true;
            free.Peer = peer;
            free.SubCount = 0;
            free.WritePos = StateFrameCoalesceWire.HeaderSize;
            free.FirstSubLength = 0;
            free.UnreliableSentThisFrame = 0;
            free.UnreliableDroppedThisFrame = 0;
            free.UnreliableDroppedLastFrame = 0;
            free.UnreliableDroppedTotal = 0L;
            free.FrameDropTriggered = false;
        }
        return free;
    }
    /// <summary>
    /// Both flush paths pass offset 0 and the full envelope length of the slot's EnvelopeBuffer.
    /// </summary>
    internal delegate SendResult SliceSendCallback(
        PeerHandle peer, TransportSendPolicy policy, byte[] buffer, int offset, int count);
    internal delegate void BatchCompletionCallback(
        PeerHandle peer, TransportSendPolicy policy, byte[] buffer, int count, SendResult result);
}
}
