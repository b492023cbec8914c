using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    // Header-free in-order transport for dense business commands. The public
    // transaction identity remains the source of truth; the ordinal orders this
    // exact channel and is not a second semantic sequence.
    public struct TransactionKey : IEquatable<TransactionKey>
    {
        // Role/resource data intentionally stays outside the key. The byte is
        // a stream selector rather than a claim that one value denotes one
        // authority or object kind.
        public Guid BranchId;
        /// <summary>
        /// BranchId is not checked by IsValid, so an empty branch still forms a valid key; the
        /// other three fields are checked.
        /// </summary>
        public Guid OriginIncarnation;
        public byte Domain;
        public ulong TxnId;

        public TransactionKey(Guid branchId, Guid originIncarnation, byte domain, ulong txnId)
        {
            BranchId = branchId;
            OriginIncarnation = originIncarnation;
            Domain = domain;
            TxnId = txnId;
        }

        /// <summary>
        /// Receive rejects a key that fails this as malformed: the incarnation must be non-empty,
        /// and Domain and TxnId must be nonzero.
        /// </summary>
        public bool IsValid { get { return OriginIncarnation != Guid.Empty && Domain != 0 && TxnId != 0; } }
        public bool Equals(TransactionKey other) { return BranchId.Equals(other.BranchId) && OriginIncarnation.Equals(other.OriginIncarnation) && Domain == other.Domain && TxnId == other.TxnId; }
        public override bool Equals(object obj) { return obj is TransactionKey && Equals((TransactionKey)obj); }
        public override int GetHashCode() { unchecked { int h = BranchId.GetHashCode(); h = h * 397 ^ OriginIncarnation.GetHashCode(); h = h * 397 ^ Domain; h = h * 397 ^ TxnId.GetHashCode(); return h; } }
        public override string ToString() { return "b" + WireSessionKey.ShortId(BranchId) + "/i" + WireSessionKey.ShortId(OriginIncarnation) + "/d" + Domain + "/t" + TxnId; }
    }

    /// <summary>
    /// Only Executed and Aborted are terminal. Indeterminate is not, so a slot in that state holds
    /// the terminal prefix.
    /// </summary>
    public static class TxnState
    {
        public const byte Unknown = 0;
        public const byte Pending = 1;
        public const byte Accepted = 2;
        public const byte Executing = 3;
        public const byte Executed = 4;
        public const byte Aborted = 5;
        public const byte Indeterminate = 6;
        public static bool IsTerminal(byte state) { return state == Executed || state == Aborted; }
        public static string Name(byte state) { switch (state) { case Pending: return "Pending"; case Accepted: return "Accepted"; case Executing: return "Executing"; case Executed: return "Executed"; case Aborted: return "Aborted"; case Indeterminate: return "Indeterminate"; default: return "Unknown"; } }
    }

    public static class ReceiveOutcome
    {
        public const byte RejectInvalid = 0;
        public const byte ProtocolError = 1;
        public const byte Duplicate = 2;
        public const byte CoveredNeedsBaseline = 3;
        public const byte AcceptedInOrder = 4;
        public const byte AcceptedOutOfOrder = 5;
        public const byte NeedBaseline = 6;
        public const byte Busy = 7;
        /// <summary>
        /// Any byte outside the defined values, including RejectInvalid itself, is named
        /// "RejectInvalid".
        /// </summary>
        public static string Name(byte outcome) { switch (outcome) { case ProtocolError: return "ProtocolError"; case Duplicate: return "Duplicate"; case CoveredNeedsBaseline: return "CoveredNeedsBaseline"; case AcceptedInOrder: return "AcceptedInOrder"; case AcceptedOutOfOrder: return "AcceptedOutOfOrder"; case NeedBaseline: return "NeedBaseline"; case Busy: return "Busy"; default: return "RejectInvalid"; } }
    }

    /// <summary>
    /// The blank callers' names for ReceiveOutcome: a request under the terminal prefix whose
    /// decision is gone is TooOld, one beyond the gap window OutsideWindow, a same-position or
    /// same-key conflict Evicted, a malformed one Aborted; QueueFull is Busy; Queued and Rebased
    /// are the in-order and out-of-order admissions.
    /// </summary>
    public static class TransactionOutcome
    {
        public const byte Duplicate = ReceiveOutcome.Duplicate;
        public const byte TooOld = ReceiveOutcome.CoveredNeedsBaseline;
        public const byte OutsideWindow = ReceiveOutcome.NeedBaseline;
        public const byte Evicted = ReceiveOutcome.ProtocolError;
        public const byte Aborted = ReceiveOutcome.RejectInvalid;
        public const byte QueueFull = ReceiveOutcome.Busy;
        public const byte Queued = ReceiveOutcome.AcceptedInOrder;
        public const byte Rebased = ReceiveOutcome.AcceptedOutOfOrder;
    }

    /// <summary>
    /// The death stream's names for ReceiveOutcome: Contiguous is in order, Future out of order,
    /// and a request beyond the gap window needs a checkpoint.
    /// </summary>
    public static class TransactionReceiveOutcome
    {
        public const byte Duplicate = ReceiveOutcome.Duplicate;
        public const byte AcceptedContiguous = ReceiveOutcome.AcceptedInOrder;
        public const byte AcceptedFuture = ReceiveOutcome.AcceptedOutOfOrder;
        public const byte RefusedCheckpointRequired = ReceiveOutcome.NeedBaseline;
    }

    /// <summary>
    /// The callers' names for TxnState: Free is a position never received (Unknown), Queued one
    /// admitted and waiting (Accepted).
    /// </summary>
    public static class TransactionState
    {
        public const byte Free = TxnState.Unknown;
        public const byte Queued = TxnState.Accepted;
        public const byte Executing = TxnState.Executing;
        public const byte Executed = TxnState.Executed;
    }

    /// <summary>
    /// The blank relay's name for a position never received (TxnState.Unknown).
    /// </summary>
    public static class ReliableReceiverState
    {
        public const byte Missing = TxnState.Unknown;
    }

    // The delivery sequence is deliberately operational and local to a receiver
    // epoch. It answers "have we already examined this ordered wire item"; it
    // is not copied into the transaction key or another node's identity space.
    public sealed class ReliableTransactionReceiver
    {
        /// <summary>
        /// A new sequence is admitted only while seq - terminalPrefix &lt; 256. With prefix 10,
        /// positions 10..265 are admissible and 266 gets NeedBaseline.
        /// </summary>
        public const int GapWindow = 256;
        /// <summary>
        /// At most this many terminal decisions are retained for matching retransmits below the
        /// prefix, evicted oldest first.
        /// </summary>
        public const int RecentResults = 256;
        /// <summary>
        /// This caps live slots independently of the gap window. Receive answers Busy once it is
        /// reached.
        /// </summary>
        public const int MaxTracked = GapWindow * 2;

        /// <summary>
        /// Positions at or above the prefix that are not yet swept out by Advance, keyed by
        /// delivery sequence.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ulong, Slot> slots = new System.Collections.Generic.Dictionary<ulong, Slot>();
        /// <summary>
        /// Retained terminal decisions, keyed by sequence. A retransmit below the prefix is judged
        /// only against these.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<ulong, Slot> decided = new System.Collections.Generic.Dictionary<ulong, Slot>();
        private readonly System.Collections.Generic.Dictionary<ulong, uint> decidedResult = new System.Collections.Generic.Dictionary<ulong, uint>();
        private readonly System.Collections.Generic.Queue<ulong> decidedOrder = new System.Collections.Generic.Queue<ulong>();
        /// <summary>
        /// Scratch list for Advance, because byKey cannot be modified while it is being enumerated.
        /// It is empty between calls.
        /// </summary>
        private readonly System.Collections.Generic.List<TransactionKey> compact = new System.Collections.Generic.List<TransactionKey>();
        /// <summary>
        /// Business identity index. Each record's Seq binds the key to the one delivery position
        /// that first admitted it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<TransactionKey, KeyRecord> byKey = new System.Collections.Generic.Dictionary<TransactionKey, KeyRecord>();
        /// <summary>
        /// The lowest sequence not yet closed. Every position below it is decided.
        /// </summary>
        private ulong terminalPrefix = 1;

        // Counters for the control surface. All are monotonic and contain
        // only local implementation state.
        public long AcceptedCount;
        public long DuplicateCount;
        public long StaleCoveredCount;
        public long ProtocolErrorCount;
        public long BusyCount;
        public long NeedBaselineCount;
        public long GapReorders;
        public long ExecutedCount;
        public long AbortedCount;
        public long IndeterminateCount;
        // Retained-record visibility. CompactedRecords counts compaction
        // work; MissingHeadAbandons counts positions closed because the head
        // was never received.
        public long CompactedRecords;
        public long MissingHeadAbandons;

        /// <summary>
        /// Zero becomes 1 because Receive treats sequence 0 as malformed. Existing slots and
        /// records are left as they are.
        /// </summary>
        public void SetBase(ulong baseSequence) { if (baseSequence == 0) baseSequence = 1; terminalPrefix = baseSequence; }
        // The delivery base is a wire convenience, not identity. A fresh local
        // epoch starts at 1.
        public ulong BaseSequence { get { return terminalPrefix; } }
        public ulong TerminalPrefix { get { return terminalPrefix; } }
        public bool IsFresh { get { return TerminalPrefix == 1 && slots.Count == 0 && byKey.Count == 0 && decidedOrder.Count == 0 && AcceptedCount == 0; } }
        public ulong NextToCommit { get { return terminalPrefix; } }
        public int TrackedCount { get { return slots.Count; } }
        public int BusinessRecordCount { get { return byKey.Count; } }
        public int RecentResultCount { get { return decidedOrder.Count; } }

        /// <summary>
        /// Counters are not reset here, so they stay monotonic across epochs.
        /// </summary>
        public void Clear()
        {
            slots.Clear();
            decided.Clear();
            decidedResult.Clear();
            decidedOrder.Clear();
            byKey.Clear();
            terminalPrefix = 1;
        }

        /// <summary>
        /// Live slots take precedence over retained decisions. Positions never seen or already
        /// evicted report Unknown.
        /// </summary>
        public byte StateOfSequence(ulong seq)
        {
            Slot slot;
            if (slots.TryGetValue(seq, out slot)) return slot.State;
            if (decided.TryGetValue(seq, out slot)) return slot.State;
            return TxnState.Unknown;
        }

        public bool TryGetBusinessState(TransactionKey key, out byte state)
        {
            KeyRecord record;
            if (byKey.TryGetValue(key, out record)) { state = record.State; return true; }
            state = TxnState.Unknown; return false;
        }

        // Delivery sequence n belongs to the issuer incarnation. It adds
        // neither ordering nor identity to the business fields.
        public TransactionReceiveResult Receive(ulong seq, TransactionKey key, uint payloadHash, float receivedAt, bool canAdmit = true)
        {
            TransactionReceiveResult r; r.Outcome = ReceiveOutcome.RejectInvalid; r.Seq = seq; r.State = TxnState.Unknown; r.Reason = "";
            // A zero sequence, a zero payload hash or an invalid key is refused before any table
            // is consulted.
            if (seq == 0 || payloadHash == 0 || !key.IsValid) { r.Reason = "malformed"; return r; }
            Slot slot;
            // Checks run in this order: covered prefix, live slot, business key, window, capacity.
            // A retransmit of something already known is therefore a Duplicate and never
            // NeedBaseline or Busy.
            if (seq < terminalPrefix)
            {
                // A retransmit that arrives below the terminal prefix either
                // matches the retained decision record or is stale enough that
                // we must not invent an execution verdict.
                if (decided.TryGetValue(seq, out slot) && slot.Key.IsValid)
                {
                    // Strictly bind a retained covered sequence to its full
                    // request identity. A foreign/reordered item at the same
                    // position is therefore a protocol error.
                    if (!slot.Key.Equals(key) || slot.PayloadHash != payloadHash)
                    {
                        r.Outcome = ReceiveOutcome.ProtocolError;
                        r.Reason = "same-terminal-seq-different-request";
                        ProtocolErrorCount++;
                        return r;
                    }
                    r.Outcome = ReceiveOutcome.Duplicate;
                    r.State = slot.State;
                    r.Reason = "covered-terminal-prefix";
                    DuplicateCount++;
                    return r;
                }
                // Do not reconstruct a decision for a covered row that is no
                // longer retained.
                r.Outcome = ReceiveOutcome.CoveredNeedsBaseline;
                r.Reason = "covered-request-identity-unavailable";
                StaleCoveredCount++;
                return r;
            }
            // The position is still live. It must carry the identical key and payload hash, or the
            // result is a protocol error.
            if (slots.TryGetValue(seq, out slot))
            {
                if (!slot.Key.Equals(key) || slot.PayloadHash != payloadHash)
                { r.Outcome = ReceiveOutcome.ProtocolError; r.State = slot.State; r.Reason = "same-seq-different-request"; ProtocolErrorCount++; return r; }
                r.Outcome = ReceiveOutcome.Duplicate; r.State = slot.State; r.Reason = "retransmit"; DuplicateCount++; return r;
            }
            KeyRecord existing;
            if (byKey.TryGetValue(key, out existing))
            {
                // A transport retry that mutates only an operational delivery
                // sequence is still a duplicate. If the same transaction
                // identity appears with different payload content, do not
                // create a new slot or ledger entry; report a protocol error.
                if (existing.PayloadHash != payloadHash)
                {
                    r.Outcome = ReceiveOutcome.ProtocolError;
                    r.State = existing.State;
                    r.Reason = "same-txn-different-payload";
                    ProtocolErrorCount++;
                    return r;
                }
                r.Outcome = ReceiveOutcome.Duplicate;
                r.State = existing.State;
                // The original delivery sequence is reported, so the caller refers to the position
                // that actually holds the transaction.
                r.Seq = existing.Seq;
                r.Reason = existing.Seq == seq ? "retransmit" : "same-txn-new-delivery-seq";
                DuplicateCount++;
                return r;
            }
            // A gap larger than the declared window is a fresh start or
            // desynchronization, not a place to allocate a speculative slot.
            // Keep this bound before capacity checks.
            if (seq == ulong.MaxValue || seq - terminalPrefix >= GapWindow)
            { r.Outcome = ReceiveOutcome.NeedBaseline; r.Reason = "beyond-gap-window"; NeedBaselineCount++; return r; }
            // canAdmit = false lets the caller apply its own back-pressure. The Reason tells that
            // apart from the tracked-slot cap.
            if (!canAdmit || slots.Count >= MaxTracked)
            { r.Outcome = ReceiveOutcome.Busy; r.Reason = canAdmit ? "tracked-capacity" : "caller-capacity"; BusyCount++; return r; }
            // The slot and the business record are written together, so a later lookup by either
            // sequence or key finds the same request.
            var nextSlot = new Slot(); nextSlot.State = TxnState.Accepted; nextSlot.PayloadHash = payloadHash; nextSlot.Key = key; nextSlot.ReceivedAt = receivedAt; slots[seq] = nextSlot;
            KeyRecord record; record.State = TxnState.Accepted; record.PayloadHash = payloadHash; record.Seq = seq; record.ResultHash = 0; byKey[key] = record;
            // An out-of-order item waits in its slot until the prefix reaches it through
            // TryDequeueReady.
            AcceptedCount++; bool inOrder = seq == terminalPrefix;
            if (inOrder) { r.Outcome = ReceiveOutcome.AcceptedInOrder; r.State = TxnState.Accepted; }
            else { r.Outcome = ReceiveOutcome.AcceptedOutOfOrder; r.State = TxnState.Accepted; if (seq > terminalPrefix) GapReorders++; }
            return r;
        }

        /// <summary>
        /// This only reports the head and does not consume it. Until the head leaves Accepted, the
        /// same head is returned again; it returns false once the head is Executing or
        /// Indeterminate.
        /// </summary>
        public bool TryDequeueReady(out ulong seq, out TransactionKey key)
        {
            seq = 0; key = default(TransactionKey);
            Slot slot;
            if (!slots.TryGetValue(terminalPrefix, out slot)) return false;
            if (slot.State != TxnState.Accepted) return false;
            seq = terminalPrefix; key = slot.Key; return true;
        }

        // Closes a never-received head position as aborted so that a lost
        // single-seq request does not stall ordering.
        public bool AbandonMissingHead(ulong seq, uint resultHash)
        {
            // This prevents seq + 1 from wrapping the prefix to 0.
            if (seq == ulong.MaxValue) return false;
            if (seq != terminalPrefix) return false;
            if (slots.ContainsKey(seq)) return false;
            // The recorded slot has a default, invalid key. A later retransmit of this position
            // therefore gets CoveredNeedsBaseline rather than Duplicate.
            RememberDecision(seq, new Slot { State = TxnState.Aborted }, resultHash);
            MissingHeadAbandons++;
            AbortedCount++;
            // Advance also sweeps any later positions that had already reached a terminal state.
            terminalPrefix = seq + 1; Advance(); return true;
        }

        /// <summary>
        /// This does nothing for an unknown, terminal or Indeterminate slot. Indeterminate may not
        /// fall back to Executing.
        /// </summary>
        public void MarkExecuting(ulong seq) { UpdateSlot(seq, TxnState.Executing, 0, false); }
        /// <summary>
        /// Counting and Advance happen only on a real transition, so a repeated Commit does
        /// nothing. Committing a non-head position records it but moves the prefix only once the
        /// head is terminal.
        /// </summary>
        public void Commit(ulong seq, uint resultHash) { if (!UpdateSlot(seq, TxnState.Executed, resultHash, true)) return; ExecutedCount++; Advance(); }
        public void Abort(ulong seq, uint resultHash) { if (!UpdateSlot(seq, TxnState.Aborted, resultHash, true)) return; AbortedCount++; Advance(); }
        public void MarkIndeterminate(ulong seq) {
            // Indeterminate is a non-terminal wait state, NOT a decided
            // outcome. Leave the slot at its held position so the last-known
            // state stays visible; do not advance the prefix and do not
            // remember it as a final decision, so a later answer can replace
            // the state.
            // Only UpdateSlot performs the single fresh-transition increment.
            if (!UpdateSlot(seq, TxnState.Indeterminate, 0, false)) return;
            IndeterminateCount++;
        }

        /// <summary>
        /// This scans every live slot, so its cost is linear in TrackedCount.
        /// </summary>
        public bool HasIndeterminate
        {
            get
            {
                foreach (KeyValuePair<ulong, Slot> kv in slots)
                    if (kv.Value.State == TxnState.Indeterminate) return true;
                return false;
            }
        }

        private bool UpdateSlot(ulong seq, byte state, uint resultHash, bool terminal)
        {
            Slot slot; if (!slots.TryGetValue(seq, out slot)) return false;
            // A terminal state is final, a same-state update is refused, and Indeterminate cannot
            // return to Executing.
            byte previous = slot.State; if (TxnState.IsTerminal(previous) || previous == state || (previous == TxnState.Indeterminate && state == TxnState.Executing)) return false;
            // The business record is updated only if it still points at this sequence.
            slot.State = state; slots[seq] = slot; KeyRecord record; if (byKey.TryGetValue(slot.Key, out record) && record.Seq == seq) { record.State = state; record.ResultHash = resultHash; byKey[slot.Key] = record; }
            if (terminal) RememberDecision(seq, slot, resultHash);
            return previous != TxnState.Unknown;
        }

        private void RememberDecision(ulong seq, Slot slot, uint resultHash) {
            decided[seq] = slot; decidedResult[seq] = resultHash; decidedOrder.Enqueue(seq);
            // FIFO eviction: the 257th decision drops the oldest. A retransmit of the dropped
            // position then gets CoveredNeedsBaseline.
            if (decidedOrder.Count > RecentResults) { ulong old = decidedOrder.Dequeue(); decided.Remove(old); decidedResult.Remove(old); }
        }

        private void Advance()
        {
            while (true)
            {
                // The prefix stops at the first missing or non-terminal position, so one
                // Indeterminate head blocks everything behind it.
                Slot slot; if (!slots.TryGetValue(terminalPrefix, out slot) || !TxnState.IsTerminal(slot.State)) break;
                slots.Remove(terminalPrefix); terminalPrefix++;
            }
            foreach (System.Collections.Generic.KeyValuePair<TransactionKey, KeyRecord> kv in byKey)
                if (TxnState.IsTerminal(kv.Value.State) && kv.Value.Seq < terminalPrefix) compact.Add(kv.Key);
            for (int i = 0; i < compact.Count; i++) byKey.Remove(compact[i]);
            // Expose the total records reclaimed to the control surface.
            CompactedRecords += compact.Count;
            compact.Clear();
        }

        /// <summary>
        /// 0 means both "no result hash" and "decision not retained".
        /// </summary>
        public uint ResultHashOf(ulong seq) { uint h; return decidedResult.TryGetValue(seq, out h) ? h : 0; }
        public string Describe() { return "prefix=" + terminalPrefix + " tracked=" + slots.Count + " business=" + byKey.Count + " accepted=" + AcceptedCount + " dup=" + DuplicateCount + " coveredStale=" + StaleCoveredCount + " protoErr=" + ProtocolErrorCount + " busy=" + BusyCount + " needBaseline=" + NeedBaselineCount + " reorders=" + GapReorders + " executed=" + ExecutedCount + " aborted=" + AbortedCount + " indeterminate=" + IndeterminateCount + " compacted=" + CompactedRecords; }

        private struct KeyRecord { public byte State; public uint PayloadHash; public ulong Seq; public uint ResultHash; }
        private struct Slot { public byte State; public uint PayloadHash; public TransactionKey Key; public float ReceivedAt; }
    }

    /// <summary>
    /// The outbox keeps enqueue order, and lookups by sequence are linear scans.
    /// </summary>
    public sealed class ReliableTransactionSender
    {
        private readonly System.Collections.Generic.List<Outgoing> outbox = new System.Collections.Generic.List<Outgoing>();
        private readonly System.Collections.Generic.Dictionary<TransactionKey, ulong> seqByKey = new System.Collections.Generic.Dictionary<TransactionKey, ulong>();
        /// <summary>
        /// Numbering starts at 1 because the receiver rejects sequence 0.
        /// </summary>
        private ulong nextSeq = 1;
        /// <summary>
        /// The backoff shift is capped at 5, so the longest retransmit delay is 32 × timeout.
        /// </summary>
        private const int MaxRetryBackoffShift = 5;
        public long EnqueuedCount;
        public long RetransmitCount;
        public long AckedCount;
        public long StaleKeyReenqueues;

        public int OutboxCount { get { return outbox.Count; } }
        public ulong NextDeliverySeq { get { return nextSeq; } }

        public void Clear() { outbox.Clear(); seqByKey.Clear(); nextSeq = 1; }

        public ulong Enqueue(TransactionKey key, uint payloadHash, float now)
        {
            ulong existing; int i;
            if (seqByKey.TryGetValue(key, out existing))
            {
                for (i = 0; i < outbox.Count; i++)
                {
                    if (outbox[i].Seq == existing)
                    {
                        // The same identity is still queued: keep its
                        // delivery position and refresh the payload hash.
                        Outgoing row = outbox[i];
                        if (row.PayloadHash != payloadHash)
                        {
                            row.PayloadHash = payloadHash;
                        }
                        outbox[i] = row;
                        return existing;
                    }
                }
                // The key is mapped but its row has left the outbox. The stale mapping is dropped
                // and a new delivery sequence is allocated.
                seqByKey.Remove(key);
                StaleKeyReenqueues++;
            }
            // A saturated namespace is not wrapped and never recycles ordinal
            // zero. The caller can close/reopen the actor namespace instead.
            if (nextSeq == 0) throw new InvalidOperationException("delivery sequence space exhausted; open a new namespace");
            // LastScheduledAt = now makes the first retransmit due one timeout after enqueue.
            var row2 = new Outgoing(); row2.Seq = nextSeq; row2.Key = key; row2.PayloadHash = payloadHash; row2.State = TxnState.Pending; row2.LastScheduledAt = now; row2.Sends = 0;
            outbox.Add(row2); seqByKey[key] = nextSeq; nextSeq++; EnqueuedCount++;
            return row2.Seq;
        }

        /// <summary>
        /// At most min(max, outSeqs.Length) sequences are written. A timeout of 0.5 s gives gaps of
        /// 0.5, 1, 2, 4, 8, then 16 s repeatedly. Sends are counted by MarkSent, not here.
        /// </summary>
        public int RetransmitsDue(float now, float timeoutSeconds, ulong[] outSeqs, int max)
        {
            int count = 0; int room = Math.Min(max, outSeqs.Length);
            for (int i = 0; i < outbox.Count && count < room; i++)
            {
                Outgoing row = outbox[i]; if (row.Accepted) continue;
                float delay = timeoutSeconds * (1 << row.RetryBackoffShift);
                if (now - row.LastScheduledAt < delay) continue;
                outSeqs[count++] = row.Seq; row.LastScheduledAt = now;
                if (row.RetryBackoffShift < MaxRetryBackoffShift) row.RetryBackoffShift++;
                outbox[i] = row;
            }
            return count;
        }
        /// <summary>
        /// The first send of a row is not counted as a retransmit.
        /// </summary>
        public void MarkSent(ulong seq) { for (int i = 0; i < outbox.Count; i++) if (outbox[i].Seq == seq) { Outgoing row = outbox[i]; if (row.Sends > 0) RetransmitCount++; row.Sends++; outbox[i] = row; return; } }
        /// <summary>
        /// A terminal ack removes the row and its key mapping. A non-terminal ack only stops
        /// retransmits and keeps the mapping, so re-enqueueing the same key reuses its sequence. An
        /// unknown sequence is ignored.
        /// </summary>
        public void Acknowledge(ulong seq, byte state)
        {
            for (int i = 0; i < outbox.Count; i++)
            {
                if (outbox[i].Seq != seq) continue;
                Outgoing row = outbox[i]; row.State = state;
                if (TxnState.IsTerminal(state)) { outbox.RemoveAt(i); seqByKey.Remove(row.Key); AckedCount++; }
                else { row.Accepted = true; outbox[i] = row; }
                return;
            }
        }
        public bool Contains(TransactionKey key) { return seqByKey.ContainsKey(key); }

        private struct Outgoing { public ulong Seq; public TransactionKey Key; public uint PayloadHash; public byte State; public float LastScheduledAt; public int RetryBackoffShift; public int Sends; public bool Accepted; }
    }
}
