/*
 * Tracks batches of member ids that share a uint group key and may be closed by a seal message
 * carrying the expected total. NoteMember and NoteSeal open groups or attach to them. DecideGroup
 * tells the caller whether to wait, keep preparing or commit. The per-member Note calls advance
 * each group's counters, and NoteGroupFinished removes the group and folds the result into the
 * statistics. All methods share the groups map, the member-to-group map, the opening order that
 * drives overflow eviction, and the running count of members held in pending.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer {
    internal sealed class BirthGroupLedger {
        internal enum MemberAction { Passthrough, Claim, Candidate, Late }
        internal enum SealAction { Accepted, RejectedTotal, RejectedStale, DuplicateIgnored, LateIgnored, RejectedInconsistent }
        internal enum GroupDecision { Absent, Passthrough, CommitSameFrame, ContinuePrepare, WaitMissing, WaitSeal, CommitPartial, CommitUnsealed, OverflowEvict, WaitOlder }
        /// <summary>
        /// Total stays 0 until a seal arrives, and Received counts claimed members. Prepared,
        /// Failed, Released and Committed record how far those members have progressed.
        /// </summary>
        private sealed class Group { internal uint Key; internal int Total; internal bool HasSeal, Done; internal float OpenedAt, SealAt; internal int Received, Prepared, Failed, Released, Committed; internal bool PartialCounted, UnsealedCounted; internal float LastCommitAt; internal readonly List<uint> MemberIds = new List<uint>(); }
        private readonly Dictionary<uint, Group> groups = new Dictionary<uint, Group>();
        /// <summary>
        /// Maps each member id to its group key. Entries go only on eviction or clear, so an id
        /// seen again after its group has finished is reported as Late.
        /// </summary>
        private readonly Dictionary<uint, uint> memberGroup = new Dictionary<uint, uint>();
        /// <summary>
        /// Keys in the order their groups opened; the front entry is evicted first when capacity
        /// runs out.
        /// </summary>
        private readonly List<uint> openOrder = new List<uint>();
        /// <summary>
        /// Both lists hold at most the 16 most recent keys, through RememberKey.
        /// </summary>
        private readonly List<uint> recentPassthroughKeys = new List<uint>();
        private readonly List<uint> recentFinishedKeys = new List<uint>();
        /// <summary>
        /// Accumulates across evictions until the caller drains it with the Copy, Drop, Clear or
        /// Replace methods.
        /// </summary>
        private readonly List<uint> evictedMemberIds = new List<uint>();
        /// <summary>
        /// lastSealKey of 0 means no seal has been accepted yet, which exempts the first seal from
        /// the staleness check. heldInPending counts claimed members not yet prepared or released.
        /// pendingEvictionKey keeps only the latest evicted key.
        /// </summary>
        private bool enabled = true, sealSupported; private uint lastSealKey; private int heldInPending; private uint pendingEvictionKey;
        internal int SealsAccepted { get; private set; }
        internal int SealsRejected { get; private set; }
        internal int DuplicateSeals { get; private set; }
        internal int LateSeals { get; private set; }
        internal int GroupsOpened { get; private set; }
        internal int CandidateGroupsOpened { get; private set; }
        internal int PassthroughMembers { get; private set; }
        internal int UnmatchedSourceMembers { get; private set; }
        internal int LateGroupMembers { get; private set; }
        internal int CommittedGroups { get; private set; }
        internal int CommittedMembers { get; private set; }
        internal int MissingMembers { get; private set; }
        internal int UnsealedGroups { get; private set; }
        internal int UnpreparedAtDeadline { get; private set; }
        internal int PrepareFailed { get; private set; }
        internal int ReleasedAfterDeadline { get; private set; }
        internal int TemplateDeferred { get; private set; }
        internal int CommitTombstoned { get; private set; }
        internal int SplitMembers { get; private set; }
        internal int SplitFrames { get; private set; }
        internal int ReorderedHolds { get; private set; }
        internal int ReorderedGroups { get; private set; }
        internal int OverflowEvictedGroups { get; private set; }
        internal int OverflowEvictedMembers { get; private set; }
        internal int ReleaseDuplicates { get; private set; }
        internal int OffModeMembers { get; private set; }
        internal BirthGroupLedger() {}
        internal BirthGroupLedger(bool enabled) { this.enabled = enabled; }
        internal bool Enabled { get { return enabled; } }
        internal bool SealSupported { get { return sealSupported; } }
        internal uint LastSealKey { get { return lastSealKey; } }
        internal int HeldInPendingCount { get { return heldInPending; } }
        internal int OpenGroupCount { get { return groups.Count; } }
        /// <summary>
        /// Disabling drops all open groups but keeps the statistics and the recent-key lists.
        /// </summary>
        internal void SetEnabled(bool value) { enabled = value; if (!value) ClearGroups(); }
        internal void Reset() { ClearGroups(); enabled = true; sealSupported = false; lastSealKey = 0; heldInPending = 0; pendingEvictionKey = 0; recentPassthroughKeys.Clear(); recentFinishedKeys.Clear(); SealsAccepted = SealsRejected = DuplicateSeals = LateSeals = GroupsOpened = CandidateGroupsOpened = PassthroughMembers = UnmatchedSourceMembers = LateGroupMembers = CommittedGroups = CommittedMembers = MissingMembers = UnsealedGroups = UnpreparedAtDeadline = PrepareFailed = ReleasedAfterDeadline = TemplateDeferred = CommitTombstoned = SplitMembers = SplitFrames = ReorderedHolds = ReorderedGroups = OverflowEvictedGroups = OverflowEvictedMembers = ReleaseDuplicates = OffModeMembers = 0; }
        private void ClearGroups() { groups.Clear(); memberGroup.Clear(); openOrder.Clear(); evictedMemberIds.Clear(); heldInPending = 0; pendingEvictionKey = 0; }
        /// <summary>
        /// Skips duplicates and trims from the front, so after 17 distinct keys the first one is
        /// gone.
        /// </summary>
        private static void RememberKey(List<uint> keys, uint key) { for (int i = 0; i < keys.Count; i++) if (keys[i] == key) return; keys.Add(key); while (keys.Count > 16) keys.RemoveAt(0); }
        private static bool ContainsKey(List<uint> keys, uint key) { for (int i = 0; i < keys.Count; i++) if (keys[i] == key) return true; return false; }
        /// <summary>
        /// Runs before a group is opened, so the count drops below 16 first. Held members are
        /// Received minus Prepared, Failed and Released. For example, 5 received with 2 prepared
        /// and 1 failed takes 2 off heldInPending, clamped at 0.
        /// </summary>
        private void EnsureGroupCapacity() { while (groups.Count >= 16 && openOrder.Count > 0) { uint oldest = openOrder[0]; openOrder.RemoveAt(0); Group group; if (!groups.TryGetValue(oldest, out group)) continue; groups.Remove(oldest); for (int i = 0; i < group.MemberIds.Count; i++) { memberGroup.Remove(group.MemberIds[i]); evictedMemberIds.Add(group.MemberIds[i]); } int held = group.Received - group.Prepared - group.Failed - group.Released; if (held > 0) heldInPending -= held; if (heldInPending < 0) heldInPending = 0; OverflowEvictedGroups++; OverflowEvictedMembers += group.Received; pendingEvictionKey = oldest; } }
        /// <summary>
        /// Returns the last evicted key once; later calls return 0 until another eviction.
        /// </summary>
        internal uint TakeEvictedGroupKey() { uint value = pendingEvictionKey; pendingEvictionKey = 0; return value; }
        internal void CopyEvictedMemberIds(List<uint> destination) { for (int i = 0; i < evictedMemberIds.Count; i++) destination.Add(evictedMemberIds[i]); }
        internal void ClearEvictedMemberIds() { evictedMemberIds.Clear(); }
        /// <summary>
        /// Removes from the front, so a caller that has handled the first count ids keeps the rest.
        /// </summary>
        internal void DropEvictedMemberIds(int count) { if (count <= 0) return; if (count >= evictedMemberIds.Count) evictedMemberIds.Clear(); else evictedMemberIds.RemoveRange(0, count); }
        internal void ReplaceEvictedMemberIds(List<uint> source) { evictedMemberIds.Clear(); evictedMemberIds.AddRange(source); }
        /// <summary>
        /// Checks run in order: a known id, an open group for the key, seal support, staleness,
        /// then a new candidate. A repeated id returns Claim without raising Received.
        /// </summary>
        internal MemberAction NoteMember(uint key, uint id, float now) {
            if (!enabled) { OffModeMembers++; return MemberAction.Passthrough; }
            uint existingKey; Group group;
            if (memberGroup.TryGetValue(id, out existingKey)) { if (!groups.TryGetValue(existingKey, out group)) return MemberAction.Late; if (group.Done) return MemberAction.Late; return MemberAction.Claim; }
            if (groups.TryGetValue(key, out group)) { if (group.Done) { LateGroupMembers++; return MemberAction.Late; } group.MemberIds.Add(id); group.Received++; memberGroup[id] = key; heldInPending++; return MemberAction.Claim; }
            // Until any seal has been seen, members pass through. Their key is remembered so a
            // seal arriving later for it is treated as late.
            if (!sealSupported) { RememberKey(recentPassthroughKeys, key); PassthroughMembers++; return MemberAction.Passthrough; }
            // Keys not newer than the last accepted seal, as judged by BirthGroupPolicy.IsNewer,
            // cannot start a group.
            if (!BirthGroupPolicy.IsNewer(key, lastSealKey)) { UnmatchedSourceMembers++; return MemberAction.Passthrough; }
            // Opens an unsealed candidate group with Total 0 and this member as its first.
            EnsureGroupCapacity(); group = new Group(); group.Key = key; group.Total = 0; group.OpenedAt = now; group.MemberIds.Add(id); group.Received = 1; groups[key] = group; memberGroup[id] = key; openOrder.Add(key); heldInPending++; GroupsOpened++; CandidateGroupsOpened++; return MemberAction.Candidate;
        }
        /// <summary>
        /// Check order matters, because the late and duplicate cases are judged before the total is
        /// range-checked.
        /// </summary>
        internal SealAction NoteSeal(uint key, int total, float now) {
            if (!enabled) { SealsRejected++; return SealAction.RejectedTotal; }
            // A seal for a key whose members already passed through still enables seal support and
            // can advance lastSealKey.
            if (ContainsKey(recentPassthroughKeys, key)) { LateSeals++; sealSupported = true; if (BirthGroupPolicy.IsNewer(key, lastSealKey)) lastSealKey = key; return SealAction.LateIgnored; }
            if (ContainsKey(recentFinishedKeys, key)) { DuplicateSeals++; return SealAction.DuplicateIgnored; }
            if (total < 1 || total > 512) { SealsRejected++; return SealAction.RejectedTotal; }
            Group group; bool exists = groups.TryGetValue(key, out group);
            if (exists && group.HasSeal) { DuplicateSeals++; return SealAction.DuplicateIgnored; }
            if (lastSealKey != 0 && !BirthGroupPolicy.IsNewer(key, lastSealKey)) { SealsRejected++; return SealAction.RejectedStale; }
            // A seal cannot claim fewer members than already arrived. For example, total 2 with 3
            // received is rejected as inconsistent.
            if (exists) { if (total < group.Received) { SealsRejected++; return SealAction.RejectedInconsistent; } group.HasSeal = true; group.Total = total; group.SealAt = now; }
            else { EnsureGroupCapacity(); group = new Group(); group.Key = key; group.Total = total; group.HasSeal = true; group.OpenedAt = now; group.SealAt = now; groups[key] = group; openOrder.Add(key); GroupsOpened++; }
            lastSealKey = key; sealSupported = true; SealsAccepted++; return SealAction.Accepted;
        }
        /// <summary>
        /// A group may wait up to 0.25 after opening. The 0.0001 slack lets an age of 0.2499 count
        /// as due, so a group opened at 1.0 is due at 1.2499.
        /// </summary>
        internal GroupDecision DecideGroup(uint key, float now) {
            Group group; if (!groups.TryGetValue(key, out group) || group.Done) return GroupDecision.Absent;
            // Clamps age to 0 when now is earlier than the opening time.
            float age = now - group.OpenedAt; if (age < 0f) age = 0f;
            // Holds this group while any open group with an older key opened less than 0.25 ago.
            // ReorderedHolds counts every such call.
            foreach (KeyValuePair<uint, Group> pair in groups) { Group other = pair.Value; if (other.Done || object.ReferenceEquals(other, group) || !BirthGroupPolicy.IsNewer(group.Key, other.Key)) continue; float otherAge = now - other.OpenedAt; if (otherAge < 0.25f) { ReorderedHolds++; return GroupDecision.WaitOlder; } }
            int complete = group.Prepared + group.Failed + group.Released;
            if (!group.HasSeal) return age + 0.0001f >= 0.25f ? GroupDecision.CommitUnsealed : GroupDecision.WaitSeal;
            // Once all sealed members have arrived, commit only after each one has an outcome.
            if (group.Received >= group.Total) return complete + group.Committed < group.Received ? GroupDecision.ContinuePrepare : GroupDecision.CommitSameFrame;
            return age + 0.0001f >= 0.25f ? GroupDecision.CommitPartial : GroupDecision.WaitMissing;
        }
        /// <summary>
        /// Updates are ignored once the group is gone, whether finished or evicted.
        /// </summary>
        internal void NotePrepared(uint key, uint id, float now) { Group group; if (!groups.TryGetValue(key, out group) || group.Done) return; group.Prepared++; if (heldInPending > 0) heldInPending--; }
        internal void NotePrepareFailed(uint key, uint id, float now) { Group group; if (!groups.TryGetValue(key, out group) || group.Done) return; group.Failed++; PrepareFailed++; }
        internal void NoteCommitTombstoned(uint key, uint id, float now) { Group group; if (!groups.TryGetValue(key, out group) || group.Done) return; group.Failed++; CommitTombstoned++; }
        /// <summary>
        /// Late or repeated releases for a missing group are counted, not applied.
        /// </summary>
        internal void NoteReleased(uint key, uint id, float now) { Group group; if (!groups.TryGetValue(key, out group) || group.Done) { ReleaseDuplicates++; return; } group.Released++; if (heldInPending > 0) heldInPending--; ReleasedAfterDeadline++; }
        internal void NoteTemplateDeferred(uint key, uint id, float now) { Group group; if (!groups.TryGetValue(key, out group) || group.Done) { ReleaseDuplicates++; return; } group.Released++; if (heldInPending > 0) heldInPending--; TemplateDeferred++; }
        /// <summary>
        /// SplitFrames counts commits more than 0.0005 after the previous one in the same group.
        /// SplitMembers counts each commit after the 128th.
        /// </summary>
        internal void NoteCommitted(uint key, uint id, float now) { Group group; if (!groups.TryGetValue(key, out group) || group.Done) return; if (group.Committed > 0 && now - group.LastCommitAt > 0.0005f) SplitFrames++; if (group.Committed >= 128) SplitMembers++; group.Committed++; group.LastCommitAt = now; CommittedMembers++; }
        /// <summary>
        /// Unsealed groups count toward UnsealedGroups, and sealed ones add Total minus Received to
        /// MissingMembers.
        /// </summary>
        internal void NoteGroupFinished(uint key) { Group group; if (!groups.TryGetValue(key, out group)) return; if (group.Done) return; group.Done = true; groups.Remove(key); openOrder.Remove(key); if (!group.HasSeal) { if (!group.UnsealedCounted) { group.UnsealedCounted = true; UnsealedGroups++; } } else { int missing = group.Total - group.Received; if (missing > 0 && !group.PartialCounted) { group.PartialCounted = true; MissingMembers += missing; } }
            // Members with no outcome, now including commits, add to UnpreparedAtDeadline.
            // ReorderedGroups rises once if an older-keyed group is still open.
            int held = group.Received - group.Prepared - group.Failed - group.Released - group.Committed; if (held > 0) UnpreparedAtDeadline += held; CommittedGroups++; foreach (KeyValuePair<uint, Group> pair in groups) { Group other = pair.Value; if (!other.Done && BirthGroupPolicy.IsNewer(key, other.Key)) { ReorderedGroups++; break; } }
            // Remembered so a second seal for this key is reported as a duplicate.
            RememberKey(recentFinishedKeys, key);
        }
        /// <summary>
        /// Reports false before the same 0.25 deadline DecideGroup uses, even if members are still
        /// outstanding.
        /// </summary>
        internal bool HasUnpreparedAtDeadline(uint key, float now, out int unpreparedCount) { unpreparedCount = 0; Group group; if (!groups.TryGetValue(key, out group)) return false; if (now - group.OpenedAt + 0.0001f < 0.25f) return false; unpreparedCount = group.Received - group.Prepared - group.Failed - group.Released - group.Committed; return unpreparedCount > 0; }
        internal bool TryDescribeGroup(uint key, out int received, out int prepared, out int total, out bool hasSeal) { Group group; if (!groups.TryGetValue(key, out group)) { received = prepared = total = 0; hasSeal = false; return false; } received = group.Received; prepared = group.Prepared; total = group.Total; hasSeal = group.HasSeal; return true; }
        /// <summary>
        /// Prepared members not yet committed or failed, never below 0.
        /// </summary>
        internal int GroupPreparedOutstanding(uint key) { Group group; if (!groups.TryGetValue(key, out group)) return 0; int held = group.Prepared - group.Committed - group.Failed; return held > 0 ? held : 0; }
        internal bool GroupReceivedComplete(uint key) { Group group; return groups.TryGetValue(key, out group) && group.HasSeal && group.Received >= group.Total; }
        internal int GroupReceivedCount(uint key) { Group group; return groups.TryGetValue(key, out group) ? group.Received : 0; }
        internal void CopyGroupMemberIds(uint key, List<uint> destination) { Group group; if (!groups.TryGetValue(key, out group)) return; for (int i = 0; i < group.MemberIds.Count; i++) destination.Add(group.MemberIds[i]); }
        internal int GroupPreparedCount(uint key) { Group group; return groups.TryGetValue(key, out group) ? group.Prepared : 0; }
        internal int GroupCommittedCount(uint key) { Group group; return groups.TryGetValue(key, out group) ? group.Committed : 0; }
        /// <summary>
        /// Yields keys in opening order, oldest first.
        /// </summary>
        internal void CopyOpenGroupKeys(List<uint> destination) { for (int i = 0; i < openOrder.Count; i++) { Group group; if (groups.TryGetValue(openOrder[i], out group) && !group.Done) destination.Add(openOrder[i]); } }
    }
}
