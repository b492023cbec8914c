/*
 * Records each coin's lifecycle by id for the authority. A record is either Live or terminal, and
 * it carries a revision taken from a counter that only moves forward. MarkTerminal and
 * MarkGrounded can allocate revisions locally. InstallTerminal and TryPrepareBaseline accept
 * revisions given to them and push the counter past them with AdvanceRevision. CompactBehindCut
 * drops terminals at or below a cut. A baseline is built on a separate copy and only takes effect
 * when the caller passes that copy to InstallPreparedBaseline. Once the counter reaches 0, no more
 * local revisions are handed out.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    // Bounded authority memory for settled/gone coin terminals.
    public sealed class CoinTerminalLedger
    {
        /// <summary>
        /// Live records count toward this cap too. New ids are refused once it is reached, but
        /// existing ids can still change.
        /// </summary>
        public const int Capacity = 4096;
        /// <summary>
        /// AuthoritativeTerminal marks a terminal set by InstallTerminal or a baseline; after that,
        /// only the same revision is accepted again for that coin.
        /// </summary>
        public struct Record { public uint CoinId; public byte State; public uint Revision; public ulong CommitSeq; public bool AuthoritativeTerminal; }
        public uint CutRevision;
        public long ExpiredCount;
        public long CollectedCount;
        public long DuplicateTerminals;
        public long CapacityHolds;
        public long BaselineRequests;
        /// <summary>
        /// True once the counter has reached 0, which AdvanceRevision sets after seeing
        /// uint.MaxValue; all local allocation then fails.
        /// </summary>
        public bool RevisionExhausted { get { return nextRevision == 0; } }

        // Coin revisions are a host-only namespace.
        internal static CoinTerminalLedger CreateNamespace()
        {
            // Allocation starts at 2 and the cut at 1, so revision 1 is never allocated here and
            // already lies behind the cut.
            return new CoinTerminalLedger { nextRevision = 2, CutRevision = 1 };
        }
        private readonly Dictionary<uint, Record> records = new Dictionary<uint, Record>();
        private readonly List<uint> order = new List<uint>();
        /// <summary>
        /// A plain instance starts at 1; 0 means exhausted.
        /// </summary>
        private uint nextRevision = 1;

        public int Count { get { return records.Count; } }
        public bool AtCapacity { get { return records.Count >= Capacity; } }

        public bool TryGet(uint coinId, out byte state, out uint revision)
        {
            Record r; if (records.TryGetValue(coinId, out r)) { state = r.State; revision = r.Revision; return true; }
            state = 0; revision = 0; return false;
        }

        public uint RevisionOf(uint coinId) { Record r; return records.TryGetValue(coinId, out r) ? r.Revision : 0u; }

        // Test/diagnostic enumeration.
        public List<KeyValuePair<uint, Record>> SnapshotRecords()
        {
            // Copies the entries, so the caller cannot change the ledger through the list.
            var o = new List<KeyValuePair<uint, Record>>(records.Count);
            foreach (var kv in records) o.Add(kv);
            return o;
        }

        public bool IsTerminal(uint coinId)
        {
            // Unknown coins and Live records both count as not terminal.
            Record r; return records.TryGetValue(coinId, out r) && r.State != CoinLifecycle.Live;
        }

        // A later terminal replaces a collect ground; first terminal otherwise wins.
        public bool MarkTerminal(uint coinId, byte state, ulong commitSeq)
        {
            // An existing terminal is kept whatever its state, and the attempt counts as a
            // duplicate. A Live record is promoted and gets a fresh local revision.
            Record existing;
            if (records.TryGetValue(coinId, out existing))
            {
                if (existing.State != CoinLifecycle.Live) { DuplicateTerminals++; return false; }
                if (!CanAllocateRevision()) return false;
                existing.State = state; existing.Revision = nextRevision++; existing.CommitSeq = commitSeq;
                records[coinId] = existing;
                // Every state other than Collected is tallied in ExpiredCount.
                if (state == CoinLifecycle.Collected) CollectedCount++; else ExpiredCount++;
                return true;
            }
            // A new coin is held back, not stored, while the ledger is full.
            if (AtCapacity) { CapacityHolds++; BaselineRequests++; return false; }
            if (!CanAllocateRevision()) return false;
            var r = new Record { CoinId = coinId, State = state, Revision = nextRevision++, CommitSeq = commitSeq };
            records[coinId] = r; order.Add(coinId);
            if (state == CoinLifecycle.Collected) CollectedCount++; else ExpiredCount++;
            return true;
        }

        // Preflights terminal capacity before destructive cleanup.
        public bool CanMarkTerminal(uint coinId)
        {
            // Coin id 0 and an exhausted counter are refused. Otherwise a new coin needs free
            // capacity, and a known coin must still be Live.
            if (coinId == 0 || nextRevision == 0) return false;
            Record existing;
            if (!records.TryGetValue(coinId, out existing)) return !AtCapacity;
            return existing.State == CoinLifecycle.Live;
        }

        public bool CanInstallTerminal(uint coinId, byte state, uint revision)
        {
            if (coinId == 0 || revision == 0 || (state != CoinLifecycle.Collected && state != CoinLifecycle.Expired)) return false;
            Record existing;
            if (!records.TryGetValue(coinId, out existing)) return !AtCapacity;
            // A Live record can only be replaced by a higher revision; for example, after
            // grounding at 7, installing at 7 fails and installing at 8 passes.
            if (existing.State == CoinLifecycle.Live) return revision > existing.Revision;
            // An existing terminal accepts only the same state, and if it is authoritative, only
            // the same revision as well.
            return existing.State == state && (!existing.AuthoritativeTerminal || existing.Revision == revision);
        }

        // Installs an authoritative wire terminal.
        public bool InstallTerminal(uint coinId, byte state, uint revision)
        {
            if (coinId == 0 || revision == 0 || (state != CoinLifecycle.Collected && state != CoinLifecycle.Expired)) return false;
            Record existing;
            bool known = records.TryGetValue(coinId, out existing);
            // Applies the same acceptance rules as CanInstallTerminal.
            if (known && existing.State == CoinLifecycle.Live && revision <= existing.Revision) return false;
            if (known && existing.State != CoinLifecycle.Live)
            {
                if (existing.State != state) return false;
                // Repeating an authoritative terminal with the same revision returns true without
                // writing. A local terminal of the same state falls through and is overwritten as
                // authoritative.
                if (existing.AuthoritativeTerminal) return existing.Revision == revision;
            }
            if (!known && AtCapacity) { CapacityHolds++; BaselineRequests++; return false; }
            // The counters rise only when a coin first becomes terminal, not when a terminal is
            // confirmed again.
            if (!known || existing.State == CoinLifecycle.Live)
            {
                if (state == CoinLifecycle.Collected) CollectedCount++; else ExpiredCount++;
            }
            // Writing into existing keeps its CommitSeq, so a new coin gets CommitSeq 0.
            existing.CoinId = coinId; existing.State = state; existing.Revision = revision; existing.AuthoritativeTerminal = true;
            records[coinId] = existing;
            if (!known) order.Add(coinId);
            // Moves the local counter past the installed revision so that later local revisions
            // stay above it.
            AdvanceRevision(revision);
            return true;
        }

        /// <summary>
        /// Exhaustion is reported through the same hold counters as a full ledger.
        /// </summary>
        private bool CanAllocateRevision() { if (nextRevision != 0) return true; CapacityHolds++; BaselineRequests++; return false; }
        /// <summary>
        /// The counter only moves forward. For example, with next at 5, revision 9 sets it to 10,
        /// revision 3 leaves it at 5, and uint.MaxValue sets it to 0.
        /// </summary>
        private void AdvanceRevision(uint revision) { if (nextRevision != 0 && revision >= nextRevision) nextRevision = revision == uint.MaxValue ? 0u : revision + 1u; }

        // Read/floor correction path only; never changes an already collected coin.
        public bool MarkGrounded(uint coinId, uint revision)
        {
            Record existing;
            // A known coin is never changed here; the result only says whether its revision
            // already covers the requested one.
            if (records.TryGetValue(coinId, out existing)) return existing.Revision >= revision;
            if (AtCapacity) { CapacityHolds++; BaselineRequests++; return false; }
            var r = new Record { CoinId = coinId, State = CoinLifecycle.Live };
            // Revision 0 asks for a fresh local revision. A nonzero revision is taken as given,
            // and the counter is advanced past it.
            if (revision == 0) { if (!CanAllocateRevision()) return false; r.Revision = nextRevision++; }
            else { r.Revision = revision; AdvanceRevision(revision); }
            records[coinId] = r; order.Add(coinId); return true;
        }

        // A full authoritative baseline can raise an already advertised frontier, never lower it.
        // No mutations or evictions occur until the whole previous+new page is proven bounded.
        public bool TryPrepareBaseline(List<Record> terminals, HashSet<uint> liveIds, uint cutRevision, uint? frontier, out CoinTerminalLedger prepared)
        {
            prepared = null;
            // Oversized input, or a cut above the frontier, is refused before any copying.
            if (terminals.Count > Capacity || liveIds.Count > Capacity || (frontier.HasValue && cutRevision > frontier.Value)) return false;
            var next = new CoinTerminalLedger();
            // All work happens on a full copy of this ledger, so any early false leaves this
            // instance untouched.
            next.InstallPreparedBaseline(this);
            var page = new Dictionary<uint, Record>();
            foreach (var terminal in terminals)
            {
                // Each entry needs a nonzero id and revision, a known state, and no revision above
                // the frontier; one bad entry fails the whole baseline.
                if (terminal.CoinId == 0 || terminal.Revision == 0
                    || (terminal.State != CoinLifecycle.Live && terminal.State != CoinLifecycle.Collected && terminal.State != CoinLifecycle.Expired)
                    || (frontier.HasValue && terminal.Revision > frontier.Value)) return false;
                Record duplicate;
                // A coin may appear more than once in the page only as an exact copy of the same
                // state and revision.
                if (page.TryGetValue(terminal.CoinId, out duplicate))
                {
                    if (duplicate.State == terminal.State && duplicate.Revision == terminal.Revision) continue;
                    return false;
                }
                page.Add(terminal.CoinId, terminal);
                Record existing;
                bool known = next.records.TryGetValue(terminal.CoinId, out existing);
                // A terminal entry must be newer than a Live record for the same coin.
                if (known && existing.State == CoinLifecycle.Live && terminal.State != CoinLifecycle.Live && terminal.Revision <= existing.Revision) return false;
                if (known && existing.State != CoinLifecycle.Live)
                {
                    // A Live entry never downgrades a known terminal; it is skipped.
                    if (terminal.State == CoinLifecycle.Live) continue;
                    // Terminal over terminal follows the InstallTerminal rule: same state, and
                    // same revision if the existing one is authoritative.
                    if (existing.State != terminal.State || (existing.AuthoritativeTerminal && existing.Revision != terminal.Revision)) return false;
                }
                if (terminal.State == CoinLifecycle.Live)
                {
                    // A Live entry for a known Live coin is skipped when the ledger is at least as
                    // new, and fails the baseline when the entry is newer.
                    if (known) { if (existing.Revision >= terminal.Revision) continue; return false; }
                }
                var installed = terminal; installed.AuthoritativeTerminal = terminal.State != CoinLifecycle.Live;
                // Known coins keep their local commit sequence.
                if (known) installed.CommitSeq = existing.CommitSeq;
                if (terminal.State != CoinLifecycle.Live && (!known || existing.State == CoinLifecycle.Live))
                {
                    if (terminal.State == CoinLifecycle.Collected) next.CollectedCount++; else next.ExpiredCount++;
                }
                next.records[terminal.CoinId] = installed;
                if (!known) next.order.Add(terminal.CoinId);
                next.AdvanceRevision(terminal.Revision);
            }
            // The cut can rise but never drops below the ledger's current cut.
            uint cut = Math.Max(next.CutRevision, cutRevision);
            for (int i = next.order.Count - 1; i >= 0; i--)
            {
                uint id = next.order[i]; var r = next.records[id];
                if (!liveIds.Contains(id))
                {
                    // Coins missing from liveIds are retired when they are terminals at or below
                    // the cut. Live records are retired only when a frontier is given and their
                    // revision is at or below both frontier and cut. For example, with cut 10 and
                    // frontier 12, a Live record at 9 is dropped and one at 11 stays.
                    bool retire = r.State == CoinLifecycle.Live ? (frontier.HasValue && r.Revision <= frontier.Value && r.Revision <= cut) : r.Revision <= cut;
                    if (retire) { next.records.Remove(id); next.order.RemoveAt(i); }
                }
            }
            // Size is checked only after retirement, so the copy may exceed Capacity while the
            // page is merged.
            if (next.Count > Capacity) return false;
            // Advancing past the cut keeps new local revisions above everything that was retired.
            next.CutRevision = cut; next.AdvanceRevision(cut);
            prepared = next;
            return true;
        }

        public void InstallPreparedBaseline(CoinTerminalLedger prepared)
        {
            // Replaces records, order, counter, cut and statistics with the prepared instance's
            // values, leaving that instance intact.
            if (ReferenceEquals(this, prepared)) return;
            records.Clear(); order.Clear();
            foreach (var kv in prepared.records) records.Add(kv.Key, kv.Value);
            order.AddRange(prepared.order);
            nextRevision = prepared.nextRevision; CutRevision = prepared.CutRevision;
            ExpiredCount = prepared.ExpiredCount; CollectedCount = prepared.CollectedCount;
            DuplicateTerminals = prepared.DuplicateTerminals; CapacityHolds = prepared.CapacityHolds; BaselineRequests = prepared.BaselineRequests;
        }

        public int CompactBehindCut(uint cutRevision)
        {
            // Unlike the claim registry, an equal cut still sweeps here. Live records are never
            // removed by this sweep.
            if (cutRevision < CutRevision) return 0;
            CutRevision = cutRevision;
            int removed = 0;
            for (int i = order.Count - 1; i >= 0; i--)
            {
                Record r; if (!records.TryGetValue(order[i], out r)) { order.RemoveAt(i); continue; }
                if (r.Revision <= cutRevision && r.State != CoinLifecycle.Live) { records.Remove(r.CoinId); order.RemoveAt(i); removed++; }
            }
            return removed;
        }

        /// <summary>
        /// The statistics counters survive Clear.
        /// </summary>
        public void Clear() { records.Clear(); order.Clear(); nextRevision = 1; CutRevision = 0; }
        public string Describe() { return "terminals=" + records.Count + " cut=" + CutRevision + " rev=" + nextRevision + " collected=" + CollectedCount + " expired=" + ExpiredCount + " dup=" + DuplicateTerminals + " holds=" + CapacityHolds; }
    }
}
