/*
 * Reads native goop cells out of each DeadlyDeadlyGoopManager's own dictionary and converts them
 * to wire records. It runs the client's baseline install queue and then the last two install
 * stages: a cover pass over the claimed cells, and a report to the host followed by a release of
 * the claim. The queue is a list plus a parallel list of baseline ids with a head index; entries
 * before the head are already drained and are removed later in bulk. The cover pass reads at most
 * 512 cells per call and keeps its place in fields, so it spans several ticks until it sets stage
 * 5. On the host, the aggregate hash of each sent baseline is kept until the client's report is
 * compared against it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        // Native goop cell access and the client's baseline install queue (stages 3-5 of the
        // install: drain, cover, report) plus the host's record of the aggregates it sent.
        private readonly List<uint> goopBaselineInstallBaseline = new List<uint>();
        private readonly List<DeadlyDeadlyGoopManager> goopBaselineInstallManager = new List<DeadlyDeadlyGoopManager>();
        /// <summary>
        /// Host side, baseline id to aggregate hash. A new id is also appended to
        /// goopBaselineSentOrder; sending an id again only overwrites its hash.
        /// </summary>
        private readonly Dictionary<uint, uint> goopBaselineSentAggregates = new Dictionary<uint, uint>();
        // Cells an applied op created, by position; a replayed older op leaves them alone.
        private readonly Dictionary<IntVector2, GoopCellCreation> goopCellCreations = new Dictionary<IntVector2, GoopCellCreation>();
        /// <summary>
        /// A snapshot of the claim's managers taken when the cover stage starts; null means the
        /// stage has not started or has just finished. It lets the stage resume by index on the
        /// next tick.
        /// </summary>
        private List<DeadlyDeadlyGoopManager> goopBaselineCoverManagers;
        /// <summary>
        /// The current manager's claimed positions as a list; null means the next manager must be
        /// loaded.
        /// </summary>
        private List<IntVector2> goopBaselineCoverCells;
        /// <summary>
        /// Counts install samples during whose tick the generation-0 collection count rose.
        /// </summary>
        private long goopInstallGcTicks;
        /// <summary>
        /// Host counters for client reports received, matched and mismatched; they appear only in
        /// DescribeGoopBaseline.
        /// </summary>
        private long goopBaselineAppliedReports, goopBaselineAppliedMatches, goopBaselineAppliedMismatches;

        /// <summary>
        /// Entries before the head are drained but stay in the list until compaction. For example,
        /// Count 1500 and head 1024 give 476 still queued.
        /// </summary>
        private int GoopInstallQueued
        {
            get { return goopBaselineInstall.Count - goopBaselineInstallHead; }
        }

        /// <summary>
        /// Hands back the manager's live dictionary itself, or null for a null manager; every
        /// reader treats null as no cells.
        /// </summary>
        private static Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> GoopNativeCells(DeadlyDeadlyGoopManager manager)
        {
            return manager != null ? manager.m_goopedCells : null;
        }

        /// <summary>
        /// Returns false with a default cell when the dictionary is null, the position is absent or
        /// the stored entry is null. goopNativeReads is counted only on a successful read.
        /// </summary>
        private bool GoopNativeTryReadLight(Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> cells,
                                            IntVector2 position, out GoopNativeLightCell cell)
        {
            cell = default(GoopNativeLightCell);
            DeadlyDeadlyGoopManager.GoopPositionData data;
            if (cells == null || !cells.TryGetValue(position, out data) || data == null) return false;
            cell.occupied = true;
            goopNativeReads++;
            cell.isOnFire = data.IsOnFire; cell.isElectrified = data.IsElectrified; cell.isFrozen = data.IsFrozen;
            cell.eternal = data.eternal; cell.selfIgnites = data.selfIgnites;
            cell.hasFireIntro = data.HasPlayedFireIntro; cell.hasPlayedFireOutro = data.HasPlayedFireOutro;
            cell.lifespanOverridden = data.lifespanOverridden;
            cell.remainingLifespan = data.remainingLifespan; cell.remainingFireTimer = data.remainingFireTimer;
            cell.remainingElectrifiedTime = data.remainingElectrifiedTime; cell.remainingFreezeTimer = data.remainingFreezeTimer;
            cell.remainingTimeTilSelfIgnition = data.remainingTimeTilSelfIgnition;
            cell.totalOnFireTime = data.totalOnFireTime;
            cell.sourceId = data.lastSourceID;
            cell.frameGooped = (uint)data.frameGooped;
            cell.hasBeenFrozen = data.hasBeenFrozen;
            cell.unfrozeLastFrame = data.unfrozeLastFrame;
            return true;
        }

        /// <summary>The light reading's wire record, as GoopNativeToWire does for a full cell.</summary>
        private GoopCellRecord GoopNativeLightToWire(GoopNativeLightCell cell, ushort definitionIndex)
        {
            // Widens the light reading to a full cell field by field, so both kinds of reading are
            // encoded by the one GoopNativeToWire path. A field added to both structs must also be
            // copied here, or it is encoded with its default value.
            GoopNativeCell full = new GoopNativeCell
            {
                occupied = cell.occupied, isOnFire = cell.isOnFire, isElectrified = cell.isElectrified,
                isFrozen = cell.isFrozen, eternal = cell.eternal, selfIgnites = cell.selfIgnites,
                hasFireIntro = cell.hasFireIntro, hasPlayedFireOutro = cell.hasPlayedFireOutro,
                lifespanOverridden = cell.lifespanOverridden, remainingLifespan = cell.remainingLifespan,
                remainingFireTimer = cell.remainingFireTimer, remainingElectrifiedTime = cell.remainingElectrifiedTime,
                remainingFreezeTimer = cell.remainingFreezeTimer, remainingTimeTilSelfIgnition = cell.remainingTimeTilSelfIgnition,
                totalOnFireTime = cell.totalOnFireTime, sourceId = cell.sourceId, frameGooped = cell.frameGooped,
                hasBeenFrozen = cell.hasBeenFrozen, unfrozeLastFrame = cell.unfrozeLastFrame
            };
            return GoopNativeToWire(full, definitionIndex);
        }

        /// <summary>The fields an add may refresh on an existing cell, read before and after the
        /// add to tell whether it changed anything.</summary>
        private static bool GoopReadAddRefresh(DeadlyDeadlyGoopManager.GoopPositionData cell, out GoopNativeAddRefresh state)
        {
            // Assigned first so the out value is defined even when the cell is null.
            state = default(GoopNativeAddRefresh);
            if (cell == null) return false;
            state.remainingLifespan = cell.remainingLifespan;
            state.lifespanOverridden = cell.lifespanOverridden;
            state.hasPlayedFireOutro = cell.HasPlayedFireOutro;
            state.hasBeenFrozen = cell.hasBeenFrozen;
            state.sourceId = cell.lastSourceID;
            return true;
        }

        /// <summary>
        /// True only for a recorded creation strictly newer than opId. Recorded 7 with opId 5 gives
        /// true; opId 7 gives false, so the creating op itself is not blocked by its own record.
        /// </summary>
        private bool GoopHasNewerCellCreation(IntVector2 cell, ulong opId)
        {
            GoopCellCreation creation;
            return goopCellCreations.TryGetValue(cell, out creation) && creation.opId > opId;
        }

        private void EnqueueGoopInstall(IntVector2 position, GoopNativeCell native, uint baselineId)
        {
            goopBaselineInstall.Add(new KeyValuePair<IntVector2, GoopNativeCell>(position, native));
            goopBaselineInstallBaseline.Add(baselineId);
        }

        /// <summary>Removes queued cells of other (older) snapshots; returns how many.</summary>
        private int DropSupersededGoopInstall(uint baselineId)
        {
            // The loop runs from the end down to the head, so each RemoveAt shifts only entries it
            // has already visited. Drained entries below the head are never touched.
            CompactGoopInstallQueue();
            int dropped = 0;
            for (int i = goopBaselineInstall.Count - 1; i >= goopBaselineInstallHead; i--)
            {
                // An entry with no matching baseline id, or one tagged with the current id, is
                // kept.
                if (i >= goopBaselineInstallBaseline.Count || goopBaselineInstallBaseline[i] == baselineId) continue;
                goopBaselineInstall.RemoveAt(i);
                goopBaselineInstallBaseline.RemoveAt(i);
                dropped++;
            }
            return dropped;
        }

        /// <summary>Drops the drained prefix of the queue once it is empty or large.</summary>
        private void CompactGoopInstallQueue()
        {
            // Nothing has been drained, so there is nothing to drop.
            if (goopBaselineInstallHead == 0) return;
            // Compaction is skipped while undrained entries remain and the prefix is under 1024,
            // which avoids a list shift on every tick. Head 300 with Count 800 returns here; head
            // 800 with Count 800 clears the whole list and resets the head.
            if (goopBaselineInstallHead < goopBaselineInstall.Count && goopBaselineInstallHead < 1024) return;
            // Min keeps RemoveRange within bounds if the head has run past Count.
            int head = Math.Min(goopBaselineInstallHead, goopBaselineInstall.Count);
            goopBaselineInstall.RemoveRange(0, head);
            goopBaselineInstallBaseline.RemoveRange(0, Math.Min(head, goopBaselineInstallBaseline.Count));
            goopBaselineInstallHead = 0;
        }

        /// <summary>
        /// Callers compare this before and after a tick to get the gcDelta they record.
        /// </summary>
        private static int GoopBaselineGcCount()
        {
            return GC.CollectionCount(0);
        }

        /// <summary>One install tick: its time goes into a 0.25 ms histogram (128 buckets).</summary>
        private void GoopBaselineRecordInstallSample(float chunkMs, int frame, int batches, int drainCells, int reserved, int gcDelta)
        {
            // Each 0.25 ms is one bucket: 1.3 ms gives 5.2, so bucket 5. Longer times clamp into
            // the last bucket and negative times into bucket 0.
            int bucket = Mathf.Clamp((int)(chunkMs * 4f), 0, goopInstallClaimBuckets.Length - 1);
            goopInstallClaimBuckets[bucket]++;
            goopInstallSampleCount++;
            if (gcDelta > 0) goopInstallGcTicks++;
        }

        /// <summary>Stage 4: checks that every claimed cell is resident. A missing cell whose
        /// lifespan has run out is accepted as expired; any other hole is counted and sampled.</summary>
        private void GoopBaselineCoverStep()
        {
            // On the first call of the stage, the manager list is built from the claim's keys and
            // both cursors start fresh.
            if (goopBaselineCoverManagers == null)
            {
                goopBaselineCoverManagers = new List<DeadlyDeadlyGoopManager>();
                if (goopBaselineClaim != null)
                    foreach (DeadlyDeadlyGoopManager manager in goopBaselineClaim.Keys) goopBaselineCoverManagers.Add(manager);
                goopBaselineCoverManagerIndex = 0;
                goopBaselineCoverCells = null;
            }
            // One budget of 512 positions covers all managers in this call. Once it is used up,
            // the method falls through to the yield flag and resumes from the cursors next tick.
            int reads = 0;
            float now = Time.realtimeSinceStartup;
            while (reads < 512)
            {
                if (goopBaselineCoverCells == null)
                {
                    // All managers are done: the covered count is published, the snapshot is
                    // cleared so a later install rebuilds it, and the install moves to stage 5.
                    if (goopBaselineCoverManagerIndex >= goopBaselineCoverManagers.Count)
                    {
                        clientGoopBaselineInstallCovered = goopBaselineClaimCovered;
                        goopBaselineCoverManagers = null;
                        goopBaselineInstallStage = 5;
                        return;
                    }
                    DeadlyDeadlyGoopManager next = goopBaselineCoverManagers[goopBaselineCoverManagerIndex];
                    Dictionary<IntVector2, float> claimed;
                    // A destroyed manager, or one no longer in the claim, is skipped without using
                    // any of the read budget.
                    if (next == null || goopBaselineClaim == null || !goopBaselineClaim.TryGetValue(next, out claimed))
                    {
                        goopBaselineCoverManagerIndex++;
                        continue;
                    }
                    // The keys are copied so the pass can resume by index on a later tick; a
                    // dictionary enumerator cannot be held across calls.
                    goopBaselineCoverCells = new List<IntVector2>(claimed.Keys);
                    goopBaselineCoverCellIndex = 0;
                }
                DeadlyDeadlyGoopManager manager = goopBaselineCoverManagers[goopBaselineCoverManagerIndex];
                Dictionary<IntVector2, float> expected = goopBaselineClaim[manager];
                Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> resident = GoopNativeCells(manager);
                while (goopBaselineCoverCellIndex < goopBaselineCoverCells.Count && reads < 512)
                {
                    IntVector2 position = goopBaselineCoverCells[goopBaselineCoverCellIndex++];
                    reads++;
                    goopBaselineCoverReads++;
                    // A resident cell counts as covered whatever its contents are.
                    if (resident != null && resident.ContainsKey(position)) { goopBaselineClaimCovered++; continue; }
                    float deadline;
                    // float.MaxValue marks a cell with no expiry, so it is never accepted as
                    // expired. A deadline of 10.0 with now at 12.5 is accepted; a MaxValue
                    // deadline left missing counts as a hole.
                    if (expected.TryGetValue(position, out deadline) && deadline != float.MaxValue && deadline <= now)
                    {
                        goopBaselineClaimAcceptedExpired++;
                        continue;
                    }
                    goopBaselineClaimUnexplained++;
                    // Only the first four holes are logged, and the sample text is set only while
                    // it is still empty, so it names the first hole found.
                    if (goopBaselineClaimHolesLogged < 4)
                    {
                        goopBaselineClaimHolesLogged++;
                        if (goopBaselineClaimHoleSample.Length == 0)
                            goopBaselineClaimHoleSample = "manager=" + manager.GetInstanceID() + " cell=" + position.x + "," + position.y;
                    }
                }
                // If this manager's cells are all read, the cursor moves to the next manager. If
                // the budget ran out partway through, the index stays put for the next call.
                if (goopBaselineCoverCellIndex >= goopBaselineCoverCells.Count)
                {
                    goopBaselineCoverCells = null;
                    goopBaselineCoverManagerIndex++;
                }
            }
            // Reached only when the read budget ran out before every manager was done.
            goopBaselineInstallYield = true;
        }

        /// <summary>Stage 5: reports the installed snapshot to the host (message 134), marks it
        /// verified, applies its op cut and releases the claim.</summary>
        private void GoopBaselineReportStep()
        {
            // An id of 0 skips both the send and the verify mark, but the op cut is still
            // published and the claim is still released.
            uint id = clientGoopBaselineInstallId;
            long covered = goopBaselineClaimCovered;
            LogBoth("Goop baseline " + id + " installed: written=" + clientGoopBaselineInstallWritten + "/" +
                clientGoopBaselineInstallExpected + " covered=" + covered + "/" + goopBaselineClaimWanted +
                " expired=" + goopBaselineClaimAcceptedExpired + " holes=" + goopBaselineClaimUnexplained +
                (goopBaselineClaimHoleSample.Length > 0 ? " (" + goopBaselineClaimHoleSample + ")" : "") +
                " dropped=" + clientGoopBaselineInstallDropped + " ticks=" + goopBaselineClaimTicks);
            // Sent only with a peer and a positive floor. The long covered count is clamped into
            // an int, so 3,000,000,000 is sent as int.MaxValue.
            if (id != 0 && HasManualPeer && myFloor > 0)
                SendWorldPacket(GoopWire.BuildBaselineApplied(id, (ushort)myFloor, (int)Math.Min(covered, int.MaxValue),
                    clientGoopBaselineHash, WireRevision), manualPeer);
            if (id != 0) MarkGoopBaselineVerified(id);
            PublishGoopBaselineCut(clientGoopBaselineOpCut);
            // The phase and progress time are reset, and the claim is released last, after all of
            // its counters above have been read.
            clientGoopBaselinePhase = 0;
            goopBaselineProgressAt = Time.unscaledTime;
            GoopBaselineReleaseClaim();
        }

        /// <summary>
        /// A one-line status. Tags separated by colons carry phase, stage, queue length, cover and
        /// hole counts, and host report counts as reports/matches/mismatches.
        /// </summary>
        private string DescribeGoopBaseline()
        {
            return "gb=" + clientGoopBaselineId + ":ph" + clientGoopBaselinePhase + ":st" + goopBaselineInstallStage +
                ":q" + GoopInstallQueued + ":inst" + goopBaselineInstalledCells + ":keep" + goopBaselineKeepCells +
                ":cov" + goopBaselineClaimCovered + "/" + goopBaselineClaimWanted + ":exp" + goopBaselineClaimAcceptedExpired +
                ":hole" + goopBaselineClaimUnexplained + ":samples" + goopInstallSampleCount + ":gc" + goopInstallGcTicks +
                ":applied" + goopBaselineAppliedReports + "/" + goopBaselineAppliedMatches + "/" + goopBaselineAppliedMismatches +
                ":sent" + goopBaselineSentAggregates.Count;
        }

        /// <summary>Host: the aggregate hash of each baseline sent, for the client's report.</summary>
        private void RememberSentBaselineAggregate(uint baselineId, uint aggregate)
        {
            // Only a new id joins the order list, so sending an id again does not duplicate its
            // entry; the stored hash becomes the latest one.
            if (!goopBaselineSentAggregates.ContainsKey(baselineId)) goopBaselineSentOrder.Add(baselineId);
            goopBaselineSentAggregates[baselineId] = aggregate;
            PruneSentBaselineAggregates(baselineId);
        }

        /// <summary>Host: a client installed a baseline (message 134); its aggregate must be the
        /// one sent.</summary>
        private void HandleGoopBaselineApplied(byte[] packet, PeerHandle source)
        {
            uint baselineId, aggregate;
            ushort floor;
            int cells;
            GoopWireError error;
            // Ignored on a client, when not hosting, or when the packet fails validation; the
            // validation error is not used.
            if (IsClient || !hosting || !GoopWire.ValidateBaselineApplied(packet, WireRevision, out baselineId,
                    out floor, out cells, out aggregate, out error)) return;
            Peer peer;
            // Only peers with an assigned slot above 0 are counted.
            if (!peers.TryGetValue(source, out peer) || peer.assignedSlot <= 0) return;
            goopBaselineAppliedReports++;
            uint sent;
            // A report for an id not held here counts as a report but neither a match nor a
            // mismatch, and returns before the release below.
            if (!goopBaselineSentAggregates.TryGetValue(baselineId, out sent))
            {
                LogBoth("Goop baseline " + baselineId + " applied by slot " + peer.assignedSlot + " (no longer held here) cells=" + cells);
                return;
            }
            if (sent == aggregate)
            {
                goopBaselineAppliedMatches++;
                LogBoth("Goop baseline " + baselineId + " applied by slot " + peer.assignedSlot + ": floor=" + floor + " cells=" + cells);
            }
            else
            {
                goopBaselineAppliedMismatches++;
                LogBoth("Goop baseline " + baselineId + " applied by slot " + peer.assignedSlot + " with a different aggregate: sent=" +
                    sent + " applied=" + aggregate);
            }
            // Reached after either a match or a mismatch.
            ReleaseSentBaselineAggregate(baselineId);
        }
    }
}
