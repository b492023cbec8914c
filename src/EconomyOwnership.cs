using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Closed outcome of an authority read of one received income commit. Every
    /// covered, delayed, or failed branch credits nothing; these are distinct for
    /// bookkeeping and tests only — never a different credit path.
    /// </summary>
    public static class IncomeOutcome
    {
        /// <summary>
        /// Zero is Rejected, so a default-initialised outcome byte reads as Rejected; Name also
        /// maps any unlisted value to it.
        /// </summary>
        public const byte Rejected = 0;
        public const byte Covered = 1;
        public const byte Applied = 2;
        public const byte PendingNotReady = 3;
        public const byte ProtocolError = 4;
        public const byte RecoverRequired = 5;
        public const byte StaleBranch = 6;
        // Other names for two of the outcomes above: a commit held while the join is not ready,
        // and a same-commit report with another total.
        public const byte PendingOrphan = PendingNotReady;
        public const byte Corrupt = ProtocolError;

        public static string Name(byte outcome)
        {
            switch (outcome)
            {
                case Covered:
                    return "Covered";
                case Applied:
                    return "Applied";
                case PendingNotReady:
                    return "PendingNotReady";
                case ProtocolError:
                    return "ProtocolError";
                case RecoverRequired:
                    return "RecoverRequired";
                case StaleBranch:
                    return "StaleBranch";
                default:
                    return "Rejected";
            }
        }
    }

    /// <summary>
    /// Client-owned origin of one pickup (has no wire form and no manifest field).
    /// Source events are authority-global and monotonic; pickup Ordinal values are
    /// globally unique and never reused.
    /// </summary>
    public struct CoinOrigin : IEquatable<CoinOrigin>
    {
        /// <summary>
        /// Zero marks an invalid origin, and NextSourceEvent never hands it out.
        /// </summary>
        public ulong SourceEventId;
        public uint Ordinal;

        public CoinOrigin(ulong sourceEventId, uint ordinal)
        {
            SourceEventId = sourceEventId;
            Ordinal = ordinal;
        }

        public bool IsValid { get { return SourceEventId != 0UL; } }

        public bool Equals(CoinOrigin other)
        {
            return SourceEventId == other.SourceEventId && Ordinal == other.Ordinal;
        }

        public override bool Equals(object other)
        {
            return other is CoinOrigin && Equals((CoinOrigin)other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Unchecked so the multiply wraps instead of throwing. Only the low 32 bits of the
                // product survive the cast before the ordinal is mixed in.
                return (int)(SourceEventId * 2654435761UL) ^ (int)Ordinal * 40503;
            }
        }

        public override string ToString()
        {
            return "src=" + SourceEventId + "#" + Ordinal;
        }
    }

    /// <summary>
    /// One authority-committed income delta. EconomyIncome may carry it; no
    /// wallet, manifest, save, UI, or callback participates here.
    /// </summary>
    public struct IncomeCommit
    {
        public Guid BranchId;
        public ulong CommitSeq;
        public long CumulativeEarned;
        public ulong SourceEventId;
        public uint Ordinal;
        public uint CoinId;
        public uint ContentHash;
        public byte CollectorSlot;
        public uint TerminalRevision;

        public CoinOrigin Origin
        {
            get { return new CoinOrigin(SourceEventId, Ordinal); }
        }

        /// <summary>
        /// Only these four fields are checked; the origin fields are not.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return BranchId != Guid.Empty && CommitSeq != 0UL
                    && CumulativeEarned >= 0 && ContentHash != 0U;
            }
        }

        public override string ToString()
        {
            return "branch=" + WireSessionKey.ShortId(BranchId) + " commit=" + CommitSeq
                + " cumulative=" + CumulativeEarned + " coin=" + CoinId
                + " source=" + SourceEventId + " hash=" + ContentHash.ToString("X8");
        }
    }

    /// <summary>
    /// Applied, persisted, and pending income are separate counters AND separate
    /// wallet save revisions. In-memory ledger application never touches
    /// PlayerWallet or its save; only persistence advances the durable watermark.
    /// </summary>
    public sealed class WalletApplication
    {
        public Guid Participant;
        public Guid BranchId;
        public ulong InMemoryAppliedCommit;
        public long InMemoryAppliedEarned;
        public ulong DurableAppliedCommit;
        public long DurableAppliedEarned;
        public uint WalletRevision;
        /// <summary>
        /// Persist states as used here: 0 nothing requested, 1 save requested, 2 save in progress,
        /// 3 last attempt failed. Both 1 and 3 mean a save is still owed.
        /// </summary>
        public byte Persist;
        public Guid PendingBaselineId;
        public long DeltaSincePersist;

        /// <summary>
        /// Earned in memory but not yet covered by a completed save. Example: memory 150 and
        /// durable 100 give 50.
        /// </summary>
        public long OutstandingDurableDelta
        {
            get { return this.InMemoryAppliedEarned - this.DurableAppliedEarned; }
        }

        /// <summary>
        /// WalletRevision is bumped rather than zeroed, so a reset still reads as a new revision.
        /// PendingBaselineId keeps its value.
        /// </summary>
        public void Reset(Guid participant, Guid branchId)
        {
            this.Participant = participant;
            this.BranchId = branchId;
            this.InMemoryAppliedCommit = 0UL;
            this.InMemoryAppliedEarned = 0L;
            this.DurableAppliedCommit = 0UL;
            this.DurableAppliedEarned = 0L;
            this.WalletRevision = this.WalletRevision + 1;
            this.Persist = 0;
            this.DeltaSincePersist = 0L;
        }

        /// <summary>Accepted-manifest baseline: already a durable wallet fact,
        /// so all counters and both revisions advance together, no persist.</summary>
        public void AdoptBaseline(ulong commitSeq, long cumulativeEarned, Guid baselineId)
        {
            this.InMemoryAppliedCommit = commitSeq;
            this.InMemoryAppliedEarned = cumulativeEarned;
            this.DurableAppliedCommit = commitSeq;
            this.DurableAppliedEarned = cumulativeEarned;
            this.PendingBaselineId = baselineId;
            this.WalletRevision = this.WalletRevision + 1;
            this.Persist = 0;
            this.DeltaSincePersist = 0L;
        }

        /// <summary>
        /// Immediate-baseline restore: memory and pending-save revision move
        /// together so the coordinator immediately schedules a normal wallet
        /// save; the durable watermark stays behind until that save completes.
        /// A later live commit can advance memory independently of that save.
        /// </summary>
        public void AdoptPendingBaseline(ulong commitSeq, long cumulativeEarned, Guid baselineId)
        {
            this.InMemoryAppliedCommit = commitSeq;
            this.InMemoryAppliedEarned = cumulativeEarned;
            this.PendingBaselineId = baselineId;
            this.WalletRevision = this.WalletRevision + 1;
            this.Persist = 1;
            // Example: memory adopts 500 while durable is still 300, so 200 is owed to the pending
            // save.
            this.DeltaSincePersist =
                this.InMemoryAppliedEarned - this.DurableAppliedEarned;
        }

        /// <summary>
        /// Result of a completed wallet save. A save can capture the newest
        /// in-memory ledger state or an older snapshot while newer commits
        /// arrived afterward; durable advances only to what completed, and a
        /// persist is requested again for whatever remains outstanding.
        /// </summary>
        public void AdoptDurableWatermark(ulong commitSeq, long cumulativeEarned)
        {
            // Persist returns to 1 even when nothing is outstanding, and the revision always
            // moves.
            DurableAppliedCommit = commitSeq;
            DurableAppliedEarned = cumulativeEarned;
            DeltaSincePersist = InMemoryAppliedEarned - DurableAppliedEarned;
            Persist = 1;
            WalletRevision = WalletRevision + 1;
        }

        /// <summary>Persist started: counts now cover this attempt.</summary>
        public void MarkPersistStarted()
        {
            // Only a requested (1) or failed (3) state starts an attempt. A call while idle or
            // already in progress changes nothing.
            if (this.Persist == 1 || this.Persist == 3)
            {
                this.Persist = 2;
            }
        }

        /// <summary>Completion captured the exact current state.</summary>
        public void MarkPersistCompleted(ulong commitSeq, long cumulativeEarned)
        {
            // The caller's values become the durable mark; memory counters are not compared or
            // changed.
            this.DurableAppliedCommit = commitSeq;
            this.DurableAppliedEarned = cumulativeEarned;
            this.DeltaSincePersist = 0L;
            this.Persist = 0;
            this.WalletRevision = this.WalletRevision + 1;
        }

        /// <summary>Failure retries capture the latest state, never replaying a captured delta.</summary>
        public void MarkPersistFailed()
        {
            // Memory counters are untouched, so the retried save captures whatever memory holds at
            // that time.
            this.Persist = 3;
        }

        public string Describe()
        {
            return "participant=" + WireSessionKey.ShortId(Participant) + " mem="
                + InMemoryAppliedCommit + "/" + InMemoryAppliedEarned + " durable="
                + DurableAppliedCommit + "/" + DurableAppliedEarned + " rev="
                + WalletRevision + " persist=" + Persist + " outstanding="
                + OutstandingDurableDelta;
        }
    }

    /// <summary>The pure ledger applicator: durable/pending gating happens BEFORE this.</summary>
    public static class IncomeApplicator
    {
        /// <summary>
        /// Exact cumulative AppliedView discipline. Strictly-new credit only when
        /// cumulative strictly exceeds the view; duplicates, replays, and older
        /// commits return "covered" with Delta 0 and never credit. A cumulative
        /// read while pending(!ready) changes NOTHING. Equal cumulative advances
        /// the applied commit without moving the credit view (re-persist only).
        /// </summary>
        public static IncomeApplyResult Apply(WalletApplication wallet, IncomeCommit commit, bool ready)
        {
            IncomeApplyResult result = new IncomeApplyResult();
            result.Reason = string.Empty;
            if (wallet == null || !commit.IsValid)
            {
                result.Outcome = IncomeOutcome.Rejected;
                result.Reason = "invalid-commit";
                return result;
            }
            // A wallet with no branch yet accepts any branch.
            if (wallet.BranchId != Guid.Empty && !wallet.BranchId.Equals(commit.BranchId))
            {
                result.Outcome = IncomeOutcome.StaleBranch;
                result.Reason = "branch-mismatch";
                return result;
            }
            if (commit.CommitSeq == wallet.InMemoryAppliedCommit)
            {
                // A duplicate of the applied commit must carry the same total.
                // This same-commit check is the ONLY place such a conflict can
                // be detected — the commit-seq branch below returns Covered
                // before ever reading CumulativeEarned.
                if (commit.CumulativeEarned != wallet.InMemoryAppliedEarned)
                {
                    result.Outcome = IncomeOutcome.ProtocolError;
                    result.Reason = "same-commit-different-cumulative";
                    return result;
                }
                // Re-reports a save that is still owed (state 1 or 3) without changing the wallet.
                result.Outcome = IncomeOutcome.Covered;
                result.NeedsPersist =
                    wallet.Persist == 1 || wallet.Persist == 3;
                return result;
            }
            if (commit.CommitSeq < wallet.InMemoryAppliedCommit)
            {
                // Older/replayed commit: covered, no credit.
                result.Outcome = IncomeOutcome.Covered;
                result.NeedsPersist =
                    wallet.Persist == 1 || wallet.Persist == 3;
                result.Reason = "older-commit-covered";
                return result;
            }
            // A newer commit with a lower total cannot be applied as a delta, so the caller must
            // recover. This is checked before readiness, so a regression is reported even while
            // pending.
            if (commit.CumulativeEarned < wallet.InMemoryAppliedEarned)
            {
                result.Outcome = IncomeOutcome.RecoverRequired;
                result.Reason = "cumulative-regression";
                return result;
            }
            // Example: the view is commit 5 at 100, and commit 7 at 130 gives delta 30 and moves
            // the view to commit 7 at 130.
            long delta = commit.CumulativeEarned - wallet.InMemoryAppliedEarned;
            if (!ready)
            {
                // No coin/source/republish/ledger-mark/persist side effects at
                // all: the view, pending counters, joinBaseline, and per-claim
                // first-request state stay unchanged until the join is ready.
                result.Outcome = IncomeOutcome.PendingNotReady;
                result.Delta = 0L;
                result.Reason = "not-ready";
                return result;
            }
            // Equal total on a newer commit: the applied commit moves and the earned view does
            // not. DeltaSincePersist is reset to 0 while a save is still requested.
            if (delta == 0L)
            {
                wallet.InMemoryAppliedCommit = commit.CommitSeq;
                wallet.DeltaSincePersist = 0L;
                wallet.Persist = 1;
                result.Outcome = IncomeOutcome.Applied;
                result.Delta = 0L;
                result.NeedsPersist = true;
                return result;
            }
            wallet.InMemoryAppliedCommit = commit.CommitSeq;
            wallet.InMemoryAppliedEarned = commit.CumulativeEarned;
            // Accumulates across commits until a save completes. Commits of +30 and +20 before any
            // save leave 50.
            wallet.DeltaSincePersist += delta;
            wallet.Persist = 1;
            result.Outcome = IncomeOutcome.Applied;
            result.Delta = delta;
            result.NeedsPersist = true;
            return result;
        }
    }

    /// <summary>
    /// Host-only deterministic authority ledger. Commit order is fixed by the host
    /// single-threaded logical/visual owner; unauthorized clients are never
    /// credited, and authorized ones read a raw committed total. Source
    /// history is bounded FIFO and may only evict sources whose commit is
    /// behind the compaction cut; when the cut does not permit eviction the
    /// commit is refused and a baseline request is counted. The same
    /// Participant keeps its original cumulative on rejoin. At most four
    /// participants.
    /// </summary>
    public sealed class IncomeLedger
    {
        /// <summary>
        /// Both caps are hard. The fifth distinct participant is refused, and a new source at 4096
        /// held entries is refused unless eviction makes room.
        /// </summary>
        public const int MaxParticipants = 4;
        public const int SourceHistoryCapacity = 4096;

        public Guid BranchId;
        public ulong CommitSeq;
        public long TotalCommitted;
        public long CommitsPublished;
        public long DuplicateSourceEvents;
        public long SourceConflicts;
        public long SourceHistoryEvictions;
        public long HistoryHolds;
        public long BaselineRequests;
        public long ParticipantCapRejections;

        /// <summary>
        /// Highest commit seq the host compaction cut has caught up to. Only
        /// source commits at or behind this cut may ever be evicted at capacity.
        /// </summary>
        public ulong CutCommitSeq;

        private struct Entry
        {
            public Guid Participant;
            public long Cumulative;
            public bool Authorized;
            public ulong JoinCommit;
            public long JoinBaseline;
        }

        /// <summary>
        /// Linear scans over this list are bounded by MaxParticipants.
        /// </summary>
        private readonly List<Entry> entries = new List<Entry>();
        private readonly Dictionary<CoinOrigin, IncomeCommit> sourceHistory =
            new Dictionary<CoinOrigin, IncomeCommit>();
        /// <summary>
        /// Insertion order of the sourceHistory keys, kept alongside the dictionary.
        /// </summary>
        private readonly List<CoinOrigin> sourceOrder = new List<CoinOrigin>();
        /// <summary>
        /// Starts at 1 because source id 0 marks an invalid origin.
        /// </summary>
        public ulong NextSourceEventId = 1UL;

        public int Count { get { return entries.Count; } }

        public int SourceHistoryCount { get { return sourceHistory.Count; } }

        public ulong CurrentCommit { get { return CommitSeq; } }

        /// <summary>True when new unique sources are blocked by capacity.</summary>
        public bool AtSourceCapacity
        {
            get { return sourceHistory.Count >= SourceHistoryCapacity; }
        }

        /// <summary>Clears the committed view on shutdown/load.</summary>
        public void Reset(Guid branchId)
        {
            // Tallies such as CommitsPublished, conflicts and holds are not cleared.
            entries.Clear();
            sourceHistory.Clear();
            sourceOrder.Clear();
            BranchId = branchId;
            CommitSeq = 0UL;
            TotalCommitted = 0L;
            NextSourceEventId = 1UL;
            CutCommitSeq = 0UL;
        }

        public bool TryGet(Guid participant, out long cumulative, out bool authorized, out long joinBaseline)
        {
            for (int index = 0; index < entries.Count; index++)
            {
                if (entries[index].Participant == participant)
                {
                    cumulative = entries[index].Cumulative;
                    authorized = entries[index].Authorized;
                    joinBaseline = entries[index].JoinBaseline;
                    return true;
                }
            }
            cumulative = 0L;
            authorized = false;
            joinBaseline = 0L;
            return false;
        }

        /// <summary>
        /// Authorizes or rejoins a participant at the branch's current committed
        /// total. The same Participant keeps its cumulative on rejoin; a new
        /// Participant starts at the current total. Fails (returns false with
        /// zero outputs) when four participants would be exceeded.
        /// </summary>
        public bool AuthorizeJoiner(Guid participant, out long joinBaseline, out ulong joinCommit)
        {
            // The outputs are set before the search, so a rejoin also reports the current total
            // and commit.
            joinBaseline = TotalCommitted;
            joinCommit = CommitSeq;
            for (int index = 0; index < entries.Count; index++)
            {
                if (entries[index].Participant == participant)
                {
                    // A rejoin keeps the stored cumulative but takes a fresh join commit and
                    // baseline, is authorized again, and never counts against the cap.
                    entries[index] = BuildEntry(
                        participant, entries[index].Cumulative, true, joinCommit, joinBaseline);
                    return true;
                }
            }
            if (entries.Count >= MaxParticipants)
            {
                ParticipantCapRejections++;
                joinBaseline = 0L;
                joinCommit = 0UL;
                return false;
            }
            // A new participant starts at the current total. Example: with 300 committed,
            // cumulative and baseline both start at 300, and a later commit of 20 moves it to 320.
            entries.Add(BuildEntry(participant, joinBaseline, true, joinCommit, joinBaseline));
            return true;
        }

        /// <summary>
        /// Commits one authority income delta. Amount must be positive, source
        /// origin valid, and content hash nonzero. A source already present with
        /// equal content returns false ("duplicate"); a different hash/amount at
        /// the same origin counts as a conflict and returns false too. When
        /// history is at capacity, only sources whose commit is behind the
        /// compaction cut are evicted; otherwise the commit is refused
        /// (HistoryHolds). Cumulative increments only for authorized participants.
        /// </summary>
        public bool TryCommit(long amount, uint coinId, byte collectorSlot, CoinOrigin origin,
            uint contentHash, out IncomeCommit commit)
        {
            commit = new IncomeCommit();
            if (amount <= 0L || !origin.IsValid || contentHash == 0U)
            {
                return false;
            }
            IncomeCommit existing;
            // Any hit at this origin returns false. Matching content counts as a duplicate, and
            // differing content counts as a conflict. Nothing is committed in either case.
            if (sourceHistory.TryGetValue(origin, out existing))
            {
                if (existing.ContentHash != contentHash || existing.CumulativeEarned != TotalCommitted
                    || existing.CoinId != coinId)
                {
                    SourceConflicts++;
                }
                else
                {
                    DuplicateSourceEvents++;
                }
                return false;
            }
            // At capacity the commit is refused unless eviction frees room. A refusal counts once
            // as a hold and once as a baseline request, and no CommitSeq is consumed.
            if (AtSourceCapacity && !EvictBehindCut())
            {
                HistoryHolds++;
                BaselineRequests++;
                return false;
            }
            // Zero is skipped on wrap because IncomeCommit treats CommitSeq 0 as invalid.
            CommitSeq++;
            if (CommitSeq == 0UL)
            {
                CommitSeq = 1UL;
            }
            // The branch total grows even with no authorized participant, and each authorized
            // entry gets the same amount.
            TotalCommitted += amount;
            for (int index = 0; index < entries.Count; index++)
            {
                Entry authorizedEntry = entries[index];
                if (!authorizedEntry.Authorized)
                {
                    continue;
                }
                authorizedEntry.Cumulative += amount;
                entries[index] = authorizedEntry;
            }
            commit.BranchId = BranchId;
            commit.CommitSeq = CommitSeq;
            commit.CumulativeEarned = TotalCommitted;
            commit.CoinId = coinId;
            commit.CollectorSlot = collectorSlot;
            commit.SourceEventId = origin.SourceEventId;
            commit.Ordinal = origin.Ordinal;
            commit.ContentHash = contentHash;
            // The stored commit is the full published record that TryGetSourceCommit returns
            // later.
            sourceHistory[origin] = commit;
            sourceOrder.Add(origin);
            CommitsPublished++;
            return true;
        }

        public bool TryGetSourceCommit(CoinOrigin origin, out IncomeCommit commit)
        {
            return sourceHistory.TryGetValue(origin, out commit);
        }

        /// <summary>
        /// Host compaction cut. A commit-seq at or behind the cut is no longer
        /// needed for duplicate source detection. Advances the cut and evicts
        /// source history already behind it.
        /// </summary>
        public int CompactSourceHistory(ulong cutCommitSeq)
        {
            // The cut only moves forward. A cut equal to or below the current one evicts nothing
            // and returns 0.
            if (cutCommitSeq <= CutCommitSeq)
            {
                return 0;
            }
            CutCommitSeq = cutCommitSeq;
            int evicted = 0;
            // Walks backward because RemoveAt shifts later indices. Order keys with no history
            // entry are dropped as well. Example: a cut of 40 removes every stored commit with seq
            // 1 through 40.
            for (int index = sourceOrder.Count - 1; index >= 0; index--)
            {
                IncomeCommit stored;
                if (!sourceHistory.TryGetValue(sourceOrder[index], out stored))
                {
                    sourceOrder.RemoveAt(index);
                    continue;
                }
                if (stored.CommitSeq <= cutCommitSeq)
                {
                    sourceHistory.Remove(sourceOrder[index]);
                    sourceOrder.RemoveAt(index);
                    evicted++;
                }
            }
            return evicted;
        }

        /// <summary>Evicts only source commits behind the compaction cut; false when the cut cannot permit it.</summary>
        private bool EvictBehindCut()
        {
            if (CutCommitSeq == 0UL)
            {
                return false;
            }
            return CompactSourceHistory(CutCommitSeq) > 0;
        }

        public ulong NextSourceEvent()
        {
            // Returns the current id, then advances it, skipping 0 on wrap.
            ulong sourceEvent = NextSourceEventId;
            NextSourceEventId = NextSourceEventId + 1UL;
            if (NextSourceEventId == 0UL)
            {
                NextSourceEventId = 1UL;
            }
            return sourceEvent;
        }

        public void NoteDuplicateSourceEvent()
        {
            DuplicateSourceEvents++;
        }

        private static Entry BuildEntry(Guid participant, long cumulative, bool authorized,
            ulong joinCommit, long joinBaseline)
        {
            Entry built = new Entry();
            built.Participant = participant;
            built.Cumulative = cumulative;
            built.Authorized = authorized;
            built.JoinCommit = joinCommit;
            built.JoinBaseline = joinBaseline;
            return built;
        }
    }

    /// <summary>
    /// Ordered non-lossy pickup delivery for a grounded (or expired-outcome) coin,
    /// one per collected coin with stable slot + incarnation. Not a transport send
    /// and not a queue-full drop; retries with backoff until Acked or
    /// Applied/Needless.
    /// </summary>
    public sealed class PendingIncomeDelivery
    {
        public ulong CommitSeq;
        public long CumulativeEarned;
        public uint CoinId;
        public byte CollectorSlot;
        public byte Slot;
        /// <summary>
        /// Mutated by main-thread callers while other threads may read it,
        /// hence volatile. States: 0 BuildingNeedsRow,
        /// 1 BaselinePending, 2 MustAckNeedResolution, 3 Acked,
        /// 4 GroundedRetry, 5 FailPending, 6 ExpireRetry, 7 ExpiredApplied,
        /// 8 Needless.
        /// </summary>
        public volatile int State;
        public int Attempts;
        public float NextRetryAt;
        public Guid Incarnation;

        public PendingIncomeDelivery(ulong commitSeq, long cumulativeEarned, uint coinId,
            byte collectorSlot)
        {
            CommitSeq = commitSeq;
            CumulativeEarned = cumulativeEarned;
            CoinId = coinId;
            CollectorSlot = collectorSlot;
            // Attempts, NextRetryAt, Slot and Incarnation keep their defaults until the owner sets
            // them.
            State = 0;
        }
    }
}
