/*
 * Keeps the host's record of finished coin claims, so a claim id seen again gets back the stored
 * answer instead of being recorded a second time. CoinClaimResult carries one answer, whose
 * outcome byte is named by CoinClaimOutcome. CoinClaimRegistry stores results by claim id, with an
 * insertion-order list used for bulk removal. A claim id carries its requester's slot in its top
 * byte (see CoinClaimIdNamespace), so BindIncarnation can drop a slot's answers when that slot's
 * Guid changes. Answers whose ResultRevision is at or below the cut revision are removed by
 * CompactBehindCut, or by RecordOrAnswer once 1024 answers are held.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    // Outcome byte is intentionally wire-stable for ClaimResult.
    public static class CoinClaimOutcome
    {
        /// <summary>
        /// Zero means no outcome yet; IsTerminal treats every other value as final.
        /// </summary>
        public const byte None = 0, Accepted = 1, Rejected = 2, Expired = 3,
            Duplicate = 4, RejectedGone = 5, GoneCollected = 6, GoneExpired = 7;
        /// <summary>
        /// Every byte without a name here, including 0, prints as None.
        /// </summary>
        public static string Name(byte outcome) { switch (outcome) { case Accepted: return "Accepted"; case Rejected: return "Rejected"; case Expired: return "Expired"; case Duplicate: return "Duplicate"; case RejectedGone: return "RejectedGone"; case GoneCollected: return "GoneCollected"; case GoneExpired: return "GoneExpired"; default: return "None"; } }
    }

    public struct CoinClaimResult
    {
        public uint ClaimId, CoinId; public byte Outcome; public uint ResultRevision;
        public long Amount; public ulong CommitSeq; public long CumulativeEarned; public ulong SourceEventId; public uint Ordinal;
        /// <summary>
        /// The collector slot of a coin that the host grants to itself on its own touch (the host's slot).
        /// </summary>
        public const byte Granted = NetworkTopology.HostPlayer;
        /// <summary>
        /// Any nonzero byte counts as terminal, including bytes CoinClaimOutcome does not name, so
        /// RecordOrAnswer stores those too.
        /// </summary>
        public bool IsTerminal { get { return Outcome != CoinClaimOutcome.None; } }
        public override string ToString()
        {
            return "claim=" + ClaimId + " coin=" + CoinId + " result=" + CoinClaimOutcome.Name(Outcome) + " rev=" + ResultRevision + " amount=" + Amount + " commit=" + CommitSeq + " src=" + SourceEventId + "#" + Ordinal;
        }
    }

    // Durable host memory for terminal claim answers.
    public sealed class CoinClaimRegistry
    {
        /// <summary>
        /// Reaching this count makes RecordOrAnswer try an eviction behind the cut before storing.
        /// </summary>
        public const int Capacity = 1024;
        /// <summary>
        /// At most one answer per claim id; the first recorded answer is kept and never
        /// overwritten.
        /// </summary>
        private readonly Dictionary<uint, CoinClaimResult> results = new Dictionary<uint, CoinClaimResult>();
        private readonly Dictionary<byte, Guid> incarnations = new Dictionary<byte, Guid>();
        /// <summary>
        /// Claim ids in insertion order. The sweeps walk it backwards so RemoveAt does not shift
        /// entries not yet visited, and they drop ids already missing from results.
        /// </summary>
        private readonly List<uint> order = new List<uint>();
        /// <summary>
        /// Highest cut applied so far; while it is 0, a full registry cannot evict anything.
        /// </summary>
        public uint CutRevision;
        public long DuplicatesAnswered;
        public long Conflicts;
        public long CapacityHolds;
        public long BaselineRequests;
        public int Count { get { return results.Count; } }
        public bool AtCapacity { get { return results.Count >= Capacity; } }

        public void BindIncarnation(byte slot, Guid incarnation)
        {
            Guid existing;
            // Rebinding the same Guid does nothing. A first or different Guid removes every answer
            // whose id carries this slot before storing the Guid; for example, a new Guid for slot
            // 2 drops every id whose top byte is 2.
            if (incarnations.TryGetValue(slot, out existing) && existing == incarnation) return;
            for (int i = order.Count - 1; i >= 0; i--)
            {
                uint id = order[i];
                if (CoinClaimIdNamespace.SlotOf(id) != slot) continue;
                results.Remove(id); order.RemoveAt(i);
            }
            incarnations[slot] = incarnation;
        }

        public bool TryGet(uint claimId, out CoinClaimResult result) { return results.TryGetValue(claimId, out result); }

        public bool RecordOrAnswer(CoinClaimResult incoming, out CoinClaimResult answer, out bool duplicate)
        {
            answer = new CoinClaimResult(); duplicate = false;
            // Claim id 0 and non-terminal results are refused without touching any counter.
            if (incoming.ClaimId == 0 || !incoming.IsTerminal) return false;
            CoinClaimResult existing;
            if (results.TryGetValue(incoming.ClaimId, out existing))
            {
                duplicate = true; answer = existing;
                // A known id returns the stored answer with duplicate set. A different CoinId
                // under the same claim id counts as a conflict rather than a duplicate.
                if (existing.CoinId == incoming.CoinId) DuplicatesAnswered++; else Conflicts++;
                return false;
            }
            // When full, only answers behind CutRevision can make room, and one sweep may free
            // many of them. If none are freed, nothing is stored and both hold counters rise.
            if (AtCapacity && !EvictBehindCut()) { CapacityHolds++; BaselineRequests++; return false; }
            results[incoming.ClaimId] = incoming; order.Add(incoming.ClaimId);
            answer = incoming; return true;
        }

        public int CompactBehindCut(uint cutRevision)
        {
            // Only a strictly higher cut does any work. For example, with CutRevision 10 a call
            // with 10 returns 0, while a call with 12 removes every answer whose revision is 12 or
            // less.
            if (cutRevision <= CutRevision) return 0;
            CutRevision = cutRevision;
            int removed = 0;
            for (int i = order.Count - 1; i >= 0; i--)
            {
                CoinClaimResult r; if (!results.TryGetValue(order[i], out r)) { order.RemoveAt(i); continue; }
                if (r.ResultRevision <= cutRevision) { results.Remove(order[i]); order.RemoveAt(i); removed++; }
            }
            return removed;
        }

        private bool EvictBehindCut()
        {
            // Same sweep as CompactBehindCut, but at the current CutRevision; it reports whether
            // anything was freed.
            if (CutRevision == 0) return false;
            int removed = 0;
            for (int i = order.Count - 1; i >= 0; i--)
            {
                CoinClaimResult r; if (!results.TryGetValue(order[i], out r)) { order.RemoveAt(i); continue; }
                if (r.ResultRevision <= CutRevision) { results.Remove(order[i]); order.RemoveAt(i); removed++; }
            }
            return removed > 0;
        }

        /// <summary>
        /// The statistics counters are left as they are.
        /// </summary>
        public void Clear() { results.Clear(); order.Clear(); incarnations.Clear(); CutRevision = 0; }
        public string Describe() { return "claims=" + results.Count + " cut=" + CutRevision + " dup=" + DuplicatesAnswered + " conflicts=" + Conflicts + " holds=" + CapacityHolds; }
    }
}
