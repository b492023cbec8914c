/*
 * Decides shrine use requests on the authority side and caches each verdict by transaction key, so
 * a resent message gets the same answer back. A Request reserves an unspent shrine for one
 * transaction. A later OutcomeRequest with the same key turns that reservation into a grant, and
 * the grant may mark the shrine spent for the floor. Cancel or Failure release the reservation
 * instead. Spent state, reservations and cached verdicts last only until ClearFloor. Per-shrine
 * use counts and the donation mask outlive floors and are carried through CaptureMeta and
 * RestoreMeta.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EtgMultiplayer {
// ----------- src/ShrineUseLedger.cs -----------
// Authoritative replicated shrine-use ledger: owner-slot first-claim-wins spend,
// one grant/spend per transaction, transaction-id dedupe, per-floor reset and
// shrine use counts carried through meta capture/restore.
//
// Beholster offerings are tracked per donation slot in a mask. Each granted
// offering bumps the donation revision; when every slot has offered, the
// session completes, the shrine is spent and the mask resets.
// Pure C#: no Unity references.
// ------------------------------------------------------------------------
public sealed class ShrineUseLedger {
    /// <summary>
    /// Caps both the cached verdicts per floor and the number of distinct shrines with use counts;
    /// once either is reached, new transactions are rejected.
    /// </summary>
    public const int MaxVerdicts = 4096;
    private readonly HashSet<int> spent = new HashSet<int>();
    private readonly Dictionary<int, int> spentOwner = new Dictionary<int, int>();
    /// <summary>
    /// Every decided transaction, keyed by shrine, slot, binding and txn, so a repeated message
    /// replays its stored decision instead of being decided again.
    /// </summary>
    private readonly Dictionary<ShrineTransactionKey, Transaction> verdicts =
        new Dictionary<ShrineTransactionKey, Transaction>();
    /// <summary>
    /// Shrine id to the transaction holding its reservation; at most one per shrine, which is what
    /// lets the first claim win.
    /// </summary>
    private readonly Dictionary<int, ShrineTransactionKey> reservations = new Dictionary<int, ShrineTransactionKey>();
    private readonly Dictionary<int, ShrineTransactionKey> spentTransactions = new Dictionary<int, ShrineTransactionKey>();
    /// <summary>
    /// High nibble of the completing grant's state flags (donation slot and completion bit), handed
    /// back later in Spent verdicts.
    /// </summary>
    private readonly Dictionary<int, byte> spentFlags = new Dictionary<int, byte>();
    private readonly Dictionary<int, int> uses = new Dictionary<int, int>();

    /// <summary>
    /// Bit n-1 is set once donation slot n (1..6) has offered in the current session; 63 means all
    /// six have.
    /// </summary>
    public byte beholsterDonationMask;
    /// <summary>
    /// Bumped on every offering grant; the completed revision copies it when a session fills the
    /// mask.
    /// </summary>
    public uint beholsterDonationRevision;
    public uint beholsterCompletedRevision;

    public long Grants, Spends, Duplicates, Rejects, FloorResets, Donations;

    private sealed class Transaction {
        public ShrineUseRequest request;
        public ShrineDecision decision;
        public ShrineOutcome outcome;
        public int cellX;
        public int cellY;
    }

    public static long KeyOf(int shrineId, uint txn) { return ((long)shrineId << 32) | txn; }

    public static ShrineTransactionKey KeyOf(ShrineUseRequest request) {
        return new ShrineTransactionKey(
            request.shrineId, request.requesterSlot, request.requesterBinding, request.txn);
    }

    // The committed spend for a shrine on the current floor, with its owner
    // transaction and stored state flags.
    public bool TrySpent(
        int shrineId, out ShrineTransactionKey key, out byte flags) {
        // Flags default to 0 when nothing is recorded; spentTransactions and spentFlags are
        // written together with the spent set, so they agree until ClearFloor.
        flags = 0;
        if (!spentTransactions.TryGetValue(shrineId, out key)) return false;
        spentFlags.TryGetValue(shrineId, out flags);
        return true;
    }
    public bool IsSpent(int shrineId) { return spent.Contains(shrineId); }
    public int OwnerOf(int shrineId) { int owner; return spentOwner.TryGetValue(shrineId, out owner) ? owner : -1; }
    public int UseCountOf(int shrineId) { int value; return uses.TryGetValue(shrineId, out value) ? value : 0; }
    public int SpentCount { get { return spent.Count; } }

    public void CopySpentIds(List<int> into) {
        if (into == null) return;
        foreach (int id in spent) into.Add(id);
    }

    public int TrackedShrines { get { return uses.Count; } }

    // Per-floor clear for spends, verdict de-dup and in-flight reservations.
    // Use counts persist per run.
    public void ClearFloor() {
        spent.Clear();
        spentOwner.Clear();
        verdicts.Clear();
        reservations.Clear();
        spentTransactions.Clear();
        spentFlags.Clear();
        // Cumulative counters such as Grants are not cleared here, only the floor reset count
        // grows.
        FloorResets++;
    }

    public void ResetRun() {
        ClearFloor();
        uses.Clear();
        // Leaves the donation revision at 0, whereas RestoreMeta restarts it at 1.
        beholsterDonationMask = 0;
        beholsterDonationRevision = 0;
        beholsterCompletedRevision = 0;
    }

    /// <summary>
    /// Known transaction keys are resolved against their cached entry; a new key may only open with
    /// Request or Cancel. The rejected template carries the current donation mask and revisions.
    /// </summary>
    public ShrineDecision Decide(ShrineUseRequest request) {
        ShrineDecision rejected = new ShrineDecision {
            verdict = ShrineVerdict.Rejected,
            donationMask = beholsterDonationMask,
            donationRevision = beholsterDonationRevision,
            donationCompletedRevision = beholsterCompletedRevision,
        };
        // Non-positive shrine ids and txn values 0 and uint.MaxValue are refused, as are slots
        // outside 0..3, a zero binding, and any OutcomeRelay.
        if (request.shrineId <= 0 || request.txn == 0 || request.txn == uint.MaxValue) return rejected;
        if (request.requesterSlot < 0 || request.requesterSlot >= 4
            || request.requesterBinding == 0 || request.kind == ShrineUseKind.OutcomeRelay) return rejected;
        ShrineTransactionKey transactionKey = KeyOf(request);
        Transaction cached;
        if (verdicts.TryGetValue(transactionKey, out cached)) {
            // A resent Request must match the original's gate, roll and donation slot to get the
            // cached answer; any difference is rejected rather than decided again.
            if (request.kind == ShrineUseKind.Request) {
                return request.gateFailed != cached.request.gateFailed
                    || request.hostRoll != cached.request.hostRoll
                    || request.donationSlot != cached.request.donationSlot
                    ? rejected : Duplicate(cached.decision);
            }
            if (request.kind == ShrineUseKind.Cancel) {
                // Cancel on a pending reservation frees it and caches a rejection, so a later
                // OutcomeRequest for this key is refused.
                if (cached.decision.verdict == ShrineVerdict.Reserved) {
                    reservations.Remove(request.shrineId);
                    cached.decision = rejected; return rejected;
                }
                return Duplicate(cached.decision);
            }
            if (request.kind == ShrineUseKind.Failure) {
                // Failure also frees the reservation but caches a Failed verdict, which later
                // repeats of this key replay.
                if (cached.decision.verdict == ShrineVerdict.Reserved) {
                    reservations.Remove(request.shrineId);
                    cached.decision = new ShrineDecision { verdict = ShrineVerdict.Failed,
                        donationMask = beholsterDonationMask };
                }
                return Duplicate(cached.decision);
            }
            if (request.kind != ShrineUseKind.OutcomeRequest) return rejected;
            // A repeated OutcomeRequest on a granted key counts as a duplicate only with identical
            // outcome and cell, so one grant is never applied twice with different results.
            if (cached.decision.verdict == ShrineVerdict.Granted) {
                return request.outcome != cached.outcome
                    || request.cellX != cached.cellX || request.cellY != cached.cellY
                    ? rejected : Duplicate(cached.decision);
            }
            // Only a reserved key can be granted. The outcome must be 0..3. A nonzero outcome
            // needs the original request to have set worldObjectBenefit or hostRoll, and outcome 0
            // must carry cell (0,0).
            if (cached.decision.verdict != ShrineVerdict.Reserved || (byte)request.outcome > 3
                || ((byte)request.outcome != 0 && !cached.request.worldObjectBenefit && !cached.request.hostRoll)
                || ((byte)request.outcome == 0 && (request.cellX != 0 || request.cellY != 0))) return rejected;
            var donationSlot = (byte)cached.request.donationSlot;
            if (donationSlot != 0) {
                // Slot 3 gives bit 1<<2 = 4. The mask and Donations change only on a slot's first
                // offering, but the revision bumps on every offering grant.
                var donationBit = (byte)(1 << (donationSlot - 1));
                if ((beholsterDonationMask & donationBit) == 0) { beholsterDonationMask |= donationBit; Donations++; }
                beholsterDonationRevision++; // one bump per offering decision
            }
            var granted = new ShrineDecision { verdict = ShrineVerdict.Granted,
                donationMask = beholsterDonationMask,
                donationRevision = beholsterDonationRevision,
                donationCompletedRevision = beholsterCompletedRevision,
                relay = request.outcome != ShrineOutcome.None,
                relayToAll = request.outcome != ShrineOutcome.None,
                stateFlags = ComposeStateFlags(request.outcome, request.outcome != ShrineOutcome.None, donationSlot) };
            // A non-reusable shrine is spent by its first grant; a reusable one only when a
            // donation grant fills all six mask bits.
            bool completedSession = !cached.request.reusable
                || (donationSlot != 0 && beholsterDonationMask == 63);
            if (completedSession) {
                // Bit 0x80 marks completion; the stored spent flags keep only the high nibble, so
                // later Spent verdicts show the slot and completion but not the outcome or relay
                // bits.
                granted.stateFlags |= 0x80;
                spent.Add(request.shrineId);
                spentOwner[request.shrineId] = request.requesterSlot;
                spentTransactions[request.shrineId] = transactionKey;
                spentFlags[request.shrineId] = (byte)(granted.stateFlags & 0xF0);
                if (donationSlot != 0 && beholsterDonationMask == 63) {
                    // Completing a donation session clears the mask and records the revision at
                    // which it finished, both in the ledger and in the returned decision.
                    beholsterDonationMask = granted.donationMask = 0;
                    granted.donationCompletedRevision = beholsterCompletedRevision = beholsterDonationRevision;
                }
            }
            // The grant frees the reservation, bumps the use count and stores outcome and cell so
            // later repeats can be compared against them.
            reservations.Remove(request.shrineId);
            NoteUse(request.shrineId);
            cached.outcome = request.outcome; cached.cellX = request.cellX; cached.cellY = request.cellY;
            cached.decision = granted; Grants++; return granted;
        }
        // Once the verdict cache or the shrine count is full, new transactions are refused. A
        // Failure or OutcomeRequest with no prior entry is rejected too.
        if (verdicts.Count >= MaxVerdicts
            || (uses.Count >= MaxVerdicts && !uses.ContainsKey(request.shrineId))
            || (request.kind != ShrineUseKind.Request && request.kind != ShrineUseKind.Cancel))
            return rejected;

        ShrineDecision decision = rejected;
        // Only a known, in-range Request that did not fail its gate and whose donation slot is
        // 0..6 can be reserved; slot 0 means no donation.
        if (request.kind == ShrineUseKind.Request && request.known && request.inRange && !request.gateFailed
            && request.donationSlot >= 0 && request.donationSlot <= 6) {
            // A donation slot that already offered this session is rejected until the session
            // completes and the mask clears.
            bool heldByRequester = request.donationSlot != 0
                && (beholsterDonationMask & (1 << (request.donationSlot - 1))) != 0;
            if (!heldByRequester) {
                // A spent shrine answers Spent with its stored flags. If another transaction
                // already holds the reservation, the decision stays rejected.
                if (spent.Contains(request.shrineId)) {
                    decision.verdict = ShrineVerdict.Spent;
                    decision.stateFlags = spentFlags[request.shrineId];
                    Spends++;
                } else if (!reservations.ContainsKey(request.shrineId)) {
                    decision.verdict = ShrineVerdict.Reserved;
                    reservations[request.shrineId] = transactionKey;
                }
            }
        }
        // Every new transaction is cached, rejected or not. A Cancel arriving before its Request
        // is therefore stored as a rejection, and a later Request with that key replays it.
        if (decision.verdict == ShrineVerdict.Rejected) Rejects++;
        verdicts.Add(transactionKey, new Transaction {
            request = request, decision = decision });
        return decision;
    }

    private ShrineDecision Duplicate(ShrineDecision decision) {
        decision.duplicate = true; Duplicates++; return decision;
    }

    /// <summary>
    /// Use counts saturate at 255 so they fit the byte stored by CaptureMeta.
    /// </summary>
    private int NoteUse(int shrineId) {
        int value;
        if (!uses.TryGetValue(shrineId, out value)) value = 0;
        if (value < 255) value++;
        uses[shrineId] = value; return value;
    }

    /// <summary>
    /// Bits 0-2 hold the outcome, bit 3 a pending relay, bits 4-6 the donation slot 1..6. Example:
    /// outcome 2, relay, slot 3 gives 2|8|0x30 = 0x3A; a completing grant adds 0x80 for 0xBA and
    /// stores 0xB0 as spent flags.
    /// </summary>
    public static byte ComposeStateFlags(ShrineOutcome outcome, bool relayPending, byte donationSlot) {
        byte flags = (byte)((byte)outcome & 7);
        if (relayPending) flags |= 8;
        if (donationSlot >= 1 && donationSlot <= 6)
            flags |= (byte)((donationSlot & 7) << 4);
        return flags;
    }

    // Meta persistence. Only shrines with positive use counts are worth
    // persisting; the beholster donation mask rides beside them.
    public ShrineMeta CaptureMeta() {
        // Revisions are not captured; only the mask and the positive use counts of positive shrine
        // ids are.
        ShrineMeta meta = new ShrineMeta();
        meta.beholsterDonationMask = beholsterDonationMask;
        foreach (KeyValuePair<int, int> entry in uses) {
            if (entry.Key > 0 && entry.Value > 0) meta.usesByShrine[entry.Key] = (byte)(entry.Value > 255 ? 255 : entry.Value);
        }
        return meta;
    }

    public void RestoreMeta(ShrineMeta meta) {
        // Clears floor and run state before loading; a null meta leaves the ledger empty with the
        // revision at 1.
        ClearFloor();
        uses.Clear();
        beholsterDonationMask = 0;
        beholsterDonationRevision = 1;
        beholsterCompletedRevision = 0;
        if (meta == null) return;
        beholsterDonationMask = meta.beholsterDonationMask;
        foreach (KeyValuePair<int, byte> entry in meta.usesByShrine) uses[entry.Key] = entry.Value;
    }

    /// <summary>
    /// One-line counter summary; don is the current mask and donN the count of first-time slot
    /// offerings.
    /// </summary>
    public string Describe() {
        StringBuilder builder = new StringBuilder();
        builder.Append("shrine=[grant=").Append(Grants).Append(":spent=").Append(Spends)
               .Append(":dup=").Append(Duplicates).Append(":rej=").Append(Rejects)
               .Append(":floorReset=").Append(FloorResets).Append(":tracked=").Append(uses.Count)
               .Append(":don=").Append(beholsterDonationMask).Append(":donN=").Append(Donations).Append(']');
        return builder.ToString();
    }
}

}
