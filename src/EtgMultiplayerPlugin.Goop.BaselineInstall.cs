/*
 * Installs a received goop baseline snapshot on the client as a staged state machine spread over
 * frames. GoopBaselineBeginCommit sets stage 1, and TickGoopBaselineInstall then calls the step
 * for goopBaselineInstallStage until a step yields, a time budget runs out, or the stage becomes 0
 * or 5. Stage 1 converts and queues cells while building a per-manager claim, stage 2 empties
 * unclaimed managers, stage 3 drains the queue into native managers, stage 6 removes unexpected
 * cells, and stage 4 follows. Every cursor lives in a field, so each step resumes where the
 * previous tick stopped.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Per-tick driver. A step that neither yields nor changes the stage is called again in the
        /// same tick, so the budget checks are what bound the loop. Stage 5 is left for
        /// GoopBaselineReportStep after the loop.
        /// </summary>
        private void TickGoopBaselineInstall()
        {
            // A refused claim halts all install work until GoopBaselineReleaseClaim clears the
            // flag.
            if (goopBaselineClaimRefused) return;
            // While a floor is loading or a start is pending, only warm-up runs.
            // TryGoopBaselineWarmUp may need several ticks, because it gives up until a manager
            // exists.
            if (clientLoadingFloor != null || pendingStartSeen)
            {
                if (!goopBaselineWarmupDone) TryGoopBaselineWarmUp();
                return;
            }
            // Loading ended without a manager ever being found. Warm-up is marked done so it is
            // not retried, and the log records that no manager took part.
            if (!goopBaselineWarmupDone && goopBaselineWarmupAttempted)
            {
                goopBaselineWarmupDone = true;
                LogBoth("Goop baseline warm-up done manager=false");
            }

            // Only phase 4 (set by GoopBaselineBeginCommit) and phase 3 (set by
            // GoopBaselineCompleteCommit) have install work.
            if (clientGoopBaselinePhase != 4
                && clientGoopBaselinePhase != 3) return;

            // A snapshot assembled for another floor is discarded. The barrier count is raised,
            // the floor is pinned to the current one, and a fresh replay is requested before any
            // stage runs.
            if (clientGoopBaselineId != 0
                && clientGoopBaselineFloor != myFloor)
            {
                goopBaselineFloorBarrier++;
                AbandonGoopBaselineAssembly();
                clientGoopBaselineFloor = myFloor;
                RequestGoopReplay("baseline-floor");
                return;
            }

            // Timing, GC and batch counters for this tick start here. The stage steps read
            // goopBaselineInstallTickStarted for their own, tighter budget checks.
            if (goopBaselineInstallStage == 0) return;
            float tickStarted = Time.realtimeSinceStartup;
            goopBaselineInstallTickStarted = tickStarted;
            goopBaselineInstallYield = false;
            int gcBefore = GoopBaselineGcCount();
            goopBaselineInstallTicksTotal++;
            goopBaselineClaimTicks++;
            goopBaselineTickBatches = 0L;
            goopBaselineTickDrainCells = 0;
            while (goopBaselineInstallStage != 0
                && goopBaselineInstallStage != 5)
            {
                // Stage 1 finishes only when GoopBaselineCommitStep reports every chunk consumed.
                // Otherwise the loop calls it again, in this tick if budget remains.
                if (goopBaselineInstallStage == 1)
                {
                    if (GoopBaselineCommitStep()) GoopBaselineCompleteCommit();
                }
                else if (goopBaselineInstallStage == 2)
                    GoopBaselineManifestSweepStep();
                else if (goopBaselineInstallStage == 3)
                    GoopBaselineDrainStep();
                else if (goopBaselineInstallStage == 6)
                    GoopBaselineSweepStep();
                else if (goopBaselineInstallStage == 4)
                    GoopBaselineCoverStep();
                // A step that yields, or a stage of 0 or 5, ends this tick at once without a
                // budget check.
                if (goopBaselineInstallYield
                    || goopBaselineInstallStage == 0
                    || goopBaselineInstallStage == 5) break;
                // Elapsed time since the tick began, in ms. Passing the hard budget is counted as
                // an overshoot, while reaching the 3 ms soft budget stops quietly.
                float overshootMs = (
                    Time.realtimeSinceStartup - tickStarted) * 1000f;
                if (GoopBaselineBudgetMath.HardBudgetReached(
                        overshootMs,
                        GoopBaselineInstallHardBudgetMs))
                {
                    goopInstallBudgetOvershoots++;
                    break;
                }
                if (GoopBaselineBudgetMath.SoftBudgetReached(
                        overshootMs,
                        3f))
                    break;
            }
            // The sample covers the whole tick, including any budget overrun. Claim peaks are
            // reset by GoopBaselineReleaseClaim, but the global peak is not.
            float chunkMs = (Time.realtimeSinceStartup - tickStarted) * 1000f;
            int gcDelta = GoopBaselineGcCount() - gcBefore;
            GoopBaselineRecordInstallSample(
                chunkMs, Time.frameCount, (int)goopBaselineTickBatches,
                goopBaselineTickDrainCells, 0, gcDelta);
            if (chunkMs > goopBaselinePeakChunkMs)
                goopBaselinePeakChunkMs = chunkMs;
            if (chunkMs > goopBaselineClaimPeakMs)
                goopBaselineClaimPeakMs = chunkMs;
            goopBaselineLastChunkMs = chunkMs;
            goopBaselineInstalls++;
            if (goopBaselineClaimTicks > goopBaselineClaimMaxTicks)
                goopBaselineClaimMaxTicks = goopBaselineClaimTicks;
            // Reporting runs after the sample is recorded, so its own time is not counted in this
            // tick's chunk.
            if (goopBaselineInstallStage == 5)
                GoopBaselineReportStep();
        }
        /// <summary>
        /// Exercises the wire/native conversion paths once with default records, and then an empty
        /// restore batch on some manager. The conversions have their own flag, so a retry after a
        /// missing manager does not repeat them. goopBaselineWarmupAttempted lets the tick driver
        /// tell "never tried" apart from "tried without a manager".
        /// </summary>
        private void TryGoopBaselineWarmUp()
        {
            if (goopBaselineWarmupDone) return;
            goopBaselineWarmupAttempted = true;
            if (!goopBaselineWarmupConversionsDone)
            {
                goopBaselineWarmupConversionsDone = true;
                GoopWireCellToNative(default(GoopCellRecord), out GoopNativeCell warmCell);
                GoopNativeLightToWire(default(GoopNativeLightCell), 0);
            }
            // No manager yet: done stays false, so the next loading tick tries again.
            DeadlyDeadlyGoopManager manager = GoopBaselineWarmupManager();
            if (manager == null) return;
            // The key and cell lists are empty and the keep set is null, so no goop cells change.
            GoopNativeRestoreBatch(
                manager, new List<IntVector2>(),
                new List<GoopNativeCell>(), false,
                0, 0, null, false);
            goopBaselineWarmupDone = true;
            LogBoth("Goop baseline warm-up done manager=true");
        }
        /// <summary>
        /// Prefers a manager already cached for the claim that has a definition. Otherwise it takes
        /// the first non-null entry in goopDefinitions that yields a manager, and returns null when
        /// neither exists.
        /// </summary>
        private DeadlyDeadlyGoopManager GoopBaselineWarmupManager()
        {
            if (goopBaselineClaimManagers != null)
            {
                for (int i = 0; i < goopBaselineClaimManagers.Length; i++)
                {
                    DeadlyDeadlyGoopManager manager =
                        goopBaselineClaimManagers[i];
                    if (manager != null && manager.goopDefinition != null)
                        return manager;
                }
            }
            for (int i = 0; i < goopDefinitions.Count; i++)
            {
                GoopDefinition definition = goopDefinitions[i];
                if (definition == null) continue;
                DeadlyDeadlyGoopManager manager =
                    DeadlyDeadlyGoopManager
                        .GetGoopManagerForGoopType(definition);
                if (manager != null) return manager;
            }
            return null;
        }
        /// <summary>
        /// Returns every stage cursor, cached lookup and per-tick scratch value to idle. Stage 0
        /// makes the tick driver stop calling steps. The claim and keep maps themselves are left to
        /// GoopBaselineReleaseClaim.
        /// </summary>
        private void GoopBaselineResetCommit()
        {
            goopBaselineInstallStage = 0;
            goopBaselineCommitChunks = null;
            goopBaselineCommitChunkIndex = 0;
            goopBaselineCommitPartIndex = 0;
            goopBaselineCommitCellIndex = 0;
            goopBaselineCommitRasterIndex = 0;
            goopBaselineCommitAggregate = 0;
            goopBaselineCommitDecodedCells = 0;
            goopBaselineCommitClaimed = 0;
            goopBaselineCommitConverted = 0;
            goopBaselineCommitDropped = 0;
            goopBaselineClaimDefinitions = null;
            goopBaselineClaimDefinitionValid = null;
            goopBaselineClaimManagers = null;
            goopBaselineManifestSweepIndex = 0;
            goopBaselineManifestSweepManager = null;
            goopBaselineManifestSweepKeys = null;
            goopBaselineManifestSweepKeyIndex = 0;
            goopBaselineInstallYield = false;
            goopBaselineInstallTickStarted = 0f;
            goopBaselineCoverManagers = null;
            goopBaselineCoverCells = null;
            goopBaselineCoverManagerIndex = 0;
            goopBaselineCoverCellIndex = 0;
            goopBaselineCoverReads = 0;
            goopBaselineSweepManagers = null;
            goopBaselineSweepManagerIndex = 0;
            goopBaselineSweepCurrent = null;
            goopBaselineSweepKeyList = null;
            goopBaselineSweepKeyIndex = 0;
            goopInstallSampleCount = 0;
            // Clears the first 128 claim buckets, so goopInstallClaimBuckets must hold at least
            // 128 entries.
            for (int i = 0; i < 128; i++)
                goopInstallClaimBuckets[i] = 0;
        }
        /// <summary>
        /// Drops the claim, the keep sets and all claim statistics, clears the refused flag, then
        /// resets the commit cursors. No state from an earlier snapshot remains afterwards.
        /// </summary>
        private void GoopBaselineReleaseClaim()
        {
            // Clearing before nulling also empties the dictionary for any other holder of the same
            // reference.
            if (goopBaselineClaim != null) goopBaselineClaim.Clear();
            goopBaselineClaim = null;
            goopBaselineClaimId = 0;
            goopBaselineClaimWanted = 0;
            goopBaselineClaimCovered = 0;
            goopBaselineClaimAcceptedExpired = 0;
            goopBaselineClaimAcceptedRemoved = 0;
            goopBaselineClaimRemovalsLogged = 0;
            goopBaselineClaimRemovalCapExceeded = false;
            goopBaselineClaimUnexplained = 0;
            goopBaselineClaimTicks = 0;
            goopBaselineClaimFirstWriteAt = 0f;
            goopBaselineClaimLastWriteAt = 0f;
            goopBaselineClaimPeakMs = 0f;
            goopBaselineClaimRefused = false;
            goopBaselineClaimManagerMissing = false;
            goopBaselineClaimHolesLogged = 0;
            goopBaselineClaimHoleSample = string.Empty;
            goopBaselineKeep = null;
            goopBaselineKeepForId = 0u;
            GoopBaselineResetCommit();
        }
        /// <summary>
        /// Starts installing an assembled snapshot. GoopBaselineCommitStep walks the chunks in the
        /// given order, aggregate becomes the client hash, and decodedCells is kept for reporting.
        /// Any earlier claim is released first.
        /// </summary>
        private void GoopBaselineBeginCommit(
            uint aggregate,
            List<GoopBaselineChunk> ordered,
            int decodedCells)
        {
            GoopBaselineReleaseClaim();
            goopBaselineClaim = new Dictionary<
                DeadlyDeadlyGoopManager,
                Dictionary<IntVector2, float>>();
            // Keep holds, per manager, the positions the snapshot owns. It is passed to each
            // restore batch and later used to measure final residency.
            goopBaselineKeep = new Dictionary<
                DeadlyDeadlyGoopManager,
                HashSet<IntVector2>>();
            goopBaselineKeepForId = clientGoopBaselineId;
            goopBaselineClaimId = clientGoopBaselineId;
            // Records which definition table version the claim lookups were built against, so
            // GoopDefinitionByIndexForClaim can discard its cache when new tables arrive.
            goopBaselineClaimDefinitionTables = goopDefinitionTablesReceived;
            goopBaselineSweepKeys = 0L;
            goopBaselineSweepRemoves = 0L;
            goopBaselineSweepMapPeak = 0L;
            goopBaselineManifestSweepKeysScanned = 0L;
            goopBaselineManifestSweepRemoved = 0L;
            goopBaselineCommitChunks = ordered;
            goopBaselineCommitAggregate = aggregate;
            clientGoopBaselineHash = aggregate;
            goopBaselineCommitDecodedCells = decodedCells;
            goopBaselineCommitChunkIndex = 0;
            goopBaselineCommitPartIndex = 0;
            goopBaselineCommitCellIndex = 0;
            goopBaselineCommitRasterIndex = 0;
            goopBaselineCommitClaimed = 0L;
            goopBaselineCommitConverted = 0L;
            goopBaselineCommitDropped = 0L;
            goopBaselineInstallDropLogged = 0L;
            goopBaselineClaimTicks = 0L;
            goopBaselineClaimFirstWriteAt = 0f;
            goopBaselineClaimLastWriteAt = 0f;
            // Stage 1 starts the commit walk on the next tick, and phase 4 lets the tick driver
            // proceed.
            goopBaselineInstallStage = 1;
            clientGoopBaselinePhase = 4;
            goopBaselineProgressAt = Time.unscaledTime;
        }
        /// <summary>
        /// Cached index-to-definition lookup for the current claim. If goopDefinitionTablesReceived
        /// has changed since the cache was built, the definitions, valid flags and managers are all
        /// dropped. A miss resolves through GoopDefinitionByIndex and caches the result as valid,
        /// null included.
        /// </summary>
        private GoopDefinition GoopDefinitionByIndexForClaim(ushort index)
        {
            if (goopBaselineClaimDefinitionTables != goopDefinitionTablesReceived)
            {
                goopBaselineClaimDefinitions = null;
                goopBaselineClaimDefinitionValid = null;
                goopBaselineClaimManagers = null;
                goopBaselineClaimDefinitionTables = goopDefinitionTablesReceived;
            }
            if (goopBaselineClaimDefinitions != null
                && index < goopBaselineClaimDefinitions.Length
                && goopBaselineClaimDefinitionValid[index])
                return goopBaselineClaimDefinitions[index];
            GoopDefinition resolved = GoopDefinitionByIndex(index);
            if (goopBaselineClaimDefinitions == null
                || index >= goopBaselineClaimDefinitions.Length)
            {
                // The new size is index + 1, but at least goopDefinitions.Count + 8. With 5
                // definitions, index 2 grows the arrays to 13 slots and index 20 grows them to 21.
                // Existing entries are copied, so earlier lookups stay cached.
                int capacity = index + 1;
                if (capacity < goopDefinitions.Count + 8)
                    capacity = goopDefinitions.Count + 8;
                var grown = new GoopDefinition[capacity];
                var flags = new bool[capacity];
                var managers = new DeadlyDeadlyGoopManager[capacity];
                if (goopBaselineClaimDefinitions != null)
                {
                    int copy = goopBaselineClaimDefinitions.Length;
                    if (copy > capacity) copy = capacity;
                    Array.Copy(goopBaselineClaimDefinitions, grown, copy);
                    Array.Copy(goopBaselineClaimDefinitionValid, flags, copy);
                    Array.Copy(goopBaselineClaimManagers, managers, copy);
                }
                goopBaselineClaimDefinitions = grown;
                goopBaselineClaimDefinitionValid = flags;
                goopBaselineClaimManagers = managers;
            }
            goopBaselineClaimDefinitions[index] = resolved;
            goopBaselineClaimDefinitionValid[index] = true;
            return resolved;
        }
        /// <summary>
        /// Resolves the manager for a definition index through the claim cache. A found manager is
        /// cached at the same index. A null result is not cached, so it is looked up again on the
        /// next call.
        /// </summary>
        private DeadlyDeadlyGoopManager GoopManagerForClaim(ushort index)
        {
            GoopDefinition definition = GoopDefinitionByIndexForClaim(index);
            if (definition == null) return null;
            // After GoopDefinitionByIndexForClaim the arrays cover index; this check guards the
            // case where they do not.
            if (goopBaselineClaimManagers == null
                || index >= goopBaselineClaimManagers.Length)
                return null;
            DeadlyDeadlyGoopManager cached = goopBaselineClaimManagers[index];
            if (cached == null)
            {
                cached = DeadlyDeadlyGoopManager
                    .GetGoopManagerForGoopType(definition);
                goopBaselineClaimManagers[index] = cached;
            }
            return cached;
        }
        /// <summary>
        /// Commit walk over chunks, their parts and their cells, resuming from the field cursors.
        /// Each call handles at most 1024 cells and checks a 1.5 ms soft budget every 64 cells,
        /// yielding if the budget is reached. Returns true once every chunk is consumed.
        /// </summary>
        private bool GoopBaselineCommitStep()
        {
            int steps = 0;
            while (steps < 1024
                && goopBaselineCommitChunks != null
                && goopBaselineCommitChunkIndex < goopBaselineCommitChunks.Count)
            {
                // steps is 0 on entry, so the budget is also checked before the first cell.
                if ((steps % 64) == 0
                    && GoopBaselineBudgetMath.SoftBudgetReached(
                        (Time.realtimeSinceStartup
                            - goopBaselineInstallTickStarted) * 1000f,
                        1.5f))
                {
                    goopBaselineInstallYield = true;
                    return false;
                }
                GoopBaselineChunk chunk = goopBaselineCommitChunks[
                    goopBaselineCommitChunkIndex];
                // Moving to the next part or chunk does not count as a step, so the 1024 limit
                // counts cells only.
                if (goopBaselineCommitPartIndex >= chunk.partCount)
                {
                    goopBaselineCommitChunkIndex++;
                    goopBaselineCommitPartIndex = 0;
                    goopBaselineCommitCellIndex = 0;
                    goopBaselineCommitRasterIndex = 0;
                    continue;
                }
                List<GoopCellRecord> part =
                    chunk.partCells[goopBaselineCommitPartIndex];
                if (goopBaselineCommitCellIndex >= part.Count)
                {
                    goopBaselineCommitPartIndex++;
                    goopBaselineCommitCellIndex = 0;
                    continue;
                }
                GoopCellRecord cell = part[goopBaselineCommitCellIndex];
                // The raster index runs across all parts of a chunk and resets only at the next
                // chunk, so it gives the cell's slot in the 16x16 chunk.
                int raster = goopBaselineCommitRasterIndex;
                goopBaselineCommitCellIndex++;
                goopBaselineCommitRasterIndex++;
                steps++;
                // Cells with flag 128 are skipped, but they still use up a raster slot and a step.
                if ((cell.stateFlags & 128) != 0)
                    continue;
                goopBaselineCommitClaimed++;
                // Chunk coordinates are scaled by 16 and the raster adds the offset. For chunk
                // (2,3) with raster 37, x = 32 + 5 = 37 and y = 48 + 2 = 50.
                IntVector2 position = new IntVector2(
                    (chunk.chunkX << 4) + (raster % 16),
                    (chunk.chunkY << 4)
                        + ((raster / 16) % 16));
                GoopNativeCell native;
                if (!GoopWireCellToNative(cell, out native))
                {
                    goopBaselineCommitDropped++;
                    continue;
                }
                DeadlyDeadlyGoopManager manager =
                    GoopManagerForClaim(cell.definitionIndex);
                if (manager == null)
                {
                    goopBaselineCommitDropped++;
                    // Only the first unresolvable cell per commit is logged;
                    // GoopBaselineBeginCommit resets this counter.
                    if (goopBaselineInstallDropLogged == 0L)
                    {
                        goopBaselineInstallDropLogged++;
                        LogBoth("Goop baseline "
                            + clientGoopBaselineId
                            + " install could not resolve a queued cell"
                            + " (definitionIndex=" + cell.definitionIndex
                            + "): the snapshot will not report");
                    }
                    continue;
                }
                // Every converted cell is queued, duplicates included. Each queue entry carries
                // the snapshot id, so entries from older snapshots can be told apart.
                EnqueueGoopInstall(
                    position, native, clientGoopBaselineId);
                goopBaselineCommitConverted++;
                Dictionary<IntVector2, float> expected;
                if (!goopBaselineClaim.TryGetValue(
                        manager, out expected))
                {
                    expected = new Dictionary<
                        IntVector2, float>(GoopCellComparer);
                    goopBaselineClaim[manager] = expected;
                }
                // Only the first cell per manager and position enters the claim. It stores that
                // cell's remaining lifespan, raises the wanted count and adds the position to the
                // keep set.
                if (!expected.ContainsKey(position))
                {
                    expected[position] = native.remainingLifespan;
                    goopBaselineClaimWanted++;
                    HashSet<IntVector2> kept;
                    if (!goopBaselineKeep.TryGetValue(manager, out kept))
                    {
                        kept = new HashSet<IntVector2>(
                            GoopCellComparer);
                        goopBaselineKeep[manager] = kept;
                    }
                    kept.Add(position);
                }
            }
            return goopBaselineCommitChunks == null
                || goopBaselineCommitChunkIndex
                    >= goopBaselineCommitChunks.Count;
        }
        /// <summary>
        /// Closes the commit. It adds the chunk count to the totals, clears the received parts, and
        /// moves the install to phase 3 and stage 2. Expected is set to the claimed cell count, and
        /// dropped starts from the commit's drops.
        /// </summary>
        private void GoopBaselineCompleteCommit()
        {
            int chunks = goopBaselineCommitChunks == null
                ? 0 : goopBaselineCommitChunks.Count;
            long claimed = goopBaselineCommitClaimed;
            long converted = goopBaselineCommitConverted;
            long dropped = goopBaselineCommitDropped;
            goopBaselineChunksReceived += chunks;
            clientGoopBaselineParts.Clear();
            clientGoopBaselineReceivedCells = 0;
            clientGoopBaselineHash = goopBaselineCommitAggregate;
            goopBaselineKeepCells = goopBaselineClaimWanted;
            // Queued cells left from older snapshots are dropped, as the log message states. The
            // log is capped at 8 messages, and GoopBaselineBeginCommit does not reset that cap.
            int supersededQueued = DropSupersededGoopInstall(
                clientGoopBaselineId);
            if (supersededQueued > 0
                && goopBaselineSupersededLogged < 8L)
            {
                goopBaselineSupersededLogged++;
                LogBoth("Goop baseline " + clientGoopBaselineId
                    + " supersedes " + supersededQueued
                    + " queued cells from older snapshots (queued="
                    + GoopInstallQueued + ")");
            }
            clientGoopBaselinePhase = 3;
            clientGoopBaselineInstallId = clientGoopBaselineId;
            clientGoopBaselineInstallExpected = claimed;
            clientGoopBaselineInstallSeen = 0;
            clientGoopBaselineInstallWritten = 0;
            clientGoopBaselineInstallDropped = dropped;
            clientGoopBaselineInstallWanted = goopBaselineClaimWanted;
            clientGoopBaselineInstallCovered = 0;
            goopBaselineInstallStallLogged = 0;
            goopBaselineManifestSweepIndex = 0;
            goopBaselineInstallStage = 2;
            LogBoth("Goop baseline " + clientGoopBaselineId + " verified: "
                + chunks + " chunks, " + converted + "/" + claimed
                + " cells queued for install (queued="
                + GoopInstallQueued + ")");
        }
        /// <summary>
        /// Stage 2 empties every goop manager that has no cells in the claim. Removal runs with
        /// applyingNetworkGoop and goopNativeInstalling set, and the finally block restores both
        /// even if a removal throws. Each call stops after 128 removals or 512 keys, as
        /// SweepStepFull decides.
        /// </summary>
        private void GoopBaselineManifestSweepStep()
        {
            if (goopBaselineManifestSweepManager == null
                && !GoopBaselineManifestSweepNextManager())
            {
                goopBaselineInstallStage = 3;
                return;
            }
            DeadlyDeadlyGoopManager manager =
                goopBaselineManifestSweepManager;
            int removedNow = 0;
            int keysNow = 0;
            bool savedApplying = applyingNetworkGoop;
            bool savedNativeInstalling = goopNativeInstalling;
            applyingNetworkGoop = true;
            goopNativeInstalling = true;
            try
            {
                while (goopBaselineManifestSweepKeyIndex
                        < goopBaselineManifestSweepKeys.Count
                    && !GoopBaselineBudgetMath.SweepStepFull(
                        removedNow, 128,
                        keysNow, 512))
                {
                    IntVector2 key = goopBaselineManifestSweepKeys[
                        goopBaselineManifestSweepKeyIndex];
                    goopBaselineManifestSweepKeyIndex++;
                    keysNow++;
                    if (GoopNativeRemoveCell(manager, key)) removedNow++;
                }
            }
            catch (Exception ex)
            {
                // A failure is logged only once overall. It ends this manager's sweep by moving
                // the cursor to the end, and the leftover check below still runs.
                if (goopBaselineManifestSweepFailures == 0)
                    LogBoth("Goop baseline manifest sweep failed: "
                        + ex.Message);
                goopBaselineManifestSweepFailures++;
                goopBaselineManifestSweepKeyIndex
                    = goopBaselineManifestSweepKeys.Count;
            }
            finally
            {
                goopNativeInstalling = savedNativeInstalling;
                applyingNetworkGoop = savedApplying;
            }
            goopBaselineManifestSweepKeysScanned += keysNow;
            goopBaselineManifestSweepRemoved += removedNow;
            // Keys remain, so the step yields and the next tick resumes at the same cursor.
            if (goopBaselineManifestSweepKeyIndex
                < goopBaselineManifestSweepKeys.Count)
            {
                goopBaselineInstallYield = true;
                return;
            }
            Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData>
                leftover = GoopNativeCells(manager);
            // Any cell still present after the sweep, or a manager whose cells cannot be read,
            // counts as one install drop.
            if (leftover == null || leftover.Count != 0)
                clientGoopBaselineInstallDropped++;
            goopBaselineManifestSweepManager = null;
            goopBaselineManifestSweepKeys = null;
            goopBaselineManifestSweepKeyIndex = 0;
            if (goopBaselineInstallYield) return;
            // No unclaimed manager is left, so the install moves on to the drain stage.
            if (!GoopBaselineManifestSweepNextManager())
                goopBaselineInstallStage = 3;
        }
        /// <summary>
        /// Advances through goopDefinitions from a persistent index to the next manager that is not
        /// in the claim, and fills its key list once; later calls walk that list by index. Null
        /// definitions are skipped, and a missing manager counts as a drop. Returns false when the
        /// definitions run out.
        /// </summary>
        private bool GoopBaselineManifestSweepNextManager()
        {
            while (goopBaselineManifestSweepIndex < goopDefinitions.Count)
            {
                GoopDefinition definition = goopDefinitions[
                    goopBaselineManifestSweepIndex];
                goopBaselineManifestSweepIndex++;
                if (definition == null) continue;
                DeadlyDeadlyGoopManager manager =
                    DeadlyDeadlyGoopManager
                        .GetGoopManagerForGoopType(definition);
                if (manager == null)
                {
                    clientGoopBaselineInstallDropped++;
                    continue;
                }
                if (goopBaselineClaim != null
                    && goopBaselineClaim.ContainsKey(manager))
                    continue;
                goopBaselineManifestSweepManager = manager;
                goopBaselineManifestSweepKeys =
                    new List<IntVector2>();
                goopBaselineManifestSweepKeyIndex = 0;
                GoopNativeCollectCells(
                    manager, goopBaselineManifestSweepKeys);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Stage 3 pulls up to 16 cells from the install queue, groups them by manager into
        /// parallel key and cell lists, and restores each group in one batch with that manager's
        /// keep set. It never sets the yield flag, so the tick loop keeps calling it until the
        /// queue is empty or the budget ends.
        /// </summary>
        private void GoopBaselineDrainStep()
        {
            var work = new Dictionary<DeadlyDeadlyGoopManager,
                List<IntVector2>>();
            var light = new Dictionary<DeadlyDeadlyGoopManager,
                List<GoopNativeCell>>();
            int pulled = 0;
            while (pulled < 16
                && GoopInstallQueued > 0)
            {
                KeyValuePair<IntVector2, GoopNativeCell> entry =
                    goopBaselineInstall[goopBaselineInstallHead];
                goopBaselineInstallHead++;
                pulled++;
                DeadlyDeadlyGoopManager manager =
                    GoopManagerForClaim(entry.Value.definitionIndex);
                // An unresolved manager is charged to the install only when the claim belongs to
                // the snapshot being installed.
                if (manager == null)
                {
                    if (goopBaselineClaimId
                        == clientGoopBaselineInstallId)
                        clientGoopBaselineInstallDropped++;
                    continue;
                }
                List<IntVector2> keys;
                if (!work.TryGetValue(manager, out keys))
                {
                    keys = new List<IntVector2>();
                    work[manager] = keys;
                    light[manager] = new List<GoopNativeCell>();
                }
                keys.Add(entry.Key);
                light[manager].Add(entry.Value);
            }
            int restoredNow = 0;
            foreach (KeyValuePair<DeadlyDeadlyGoopManager,
                List<IntVector2>> batch in work)
            {
                HashSet<IntVector2> keep = null;
                if (goopBaselineKeep != null)
                    goopBaselineKeep.TryGetValue(batch.Key, out keep);
                bool savedApplying = applyingNetworkGoop;
                applyingNetworkGoop = true;
                int wrote;
                try
                {
                    wrote = GoopNativeRestoreBatch(
                        batch.Key, batch.Value,
                        light[batch.Key], true,
                        0, 0, keep, false);
                }
                finally
                {
                    applyingNetworkGoop = savedApplying;
                }
                restoredNow += wrote;
                clientGoopBaselineInstallSeen += batch.Value.Count;
                // Seen counts every cell handed over, while written counts only what the batch
                // reports as written.
                if (wrote > 0)
                    clientGoopBaselineInstallWritten += wrote;
                goopBaselineTickBatches++;
                goopBaselineTickDrainCells += batch.Value.Count;
                Dictionary<IntVector2, float> expected;
                // For claimed managers, each stored lifespan becomes an absolute deadline at write
                // time: lifespan 4 written at 100 s becomes 104. A value of float.MaxValue is left
                // unchanged, so those cells get no deadline.
                if (goopBaselineClaim != null
                    && goopBaselineClaim.TryGetValue(
                        batch.Key, out expected))
                {
                    float now = Time.realtimeSinceStartup;
                    if (goopBaselineClaimFirstWriteAt == 0f)
                        goopBaselineClaimFirstWriteAt = now;
                    goopBaselineClaimLastWriteAt = now;
                    for (int s = 0; s < batch.Value.Count; s++)
                    {
                        float lifespan;
                        if (expected.TryGetValue(batch.Value[s],
                                out lifespan)
                            && lifespan != float.MaxValue)
                            expected[batch.Value[s]] = now + lifespan;
                    }
                }
                // Reads back the manager's resident cells. Empty batches are counted, and the
                // first one is kept as a sample.
                Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData>
                    read = GoopNativeCells(batch.Key);
                int resident = read == null ? 0 : read.Count;
                goopBaselineVerifyCells += resident;
                if (resident == 0) goopBaselineVerifyEmptyBatches++;
                if (goopBaselineVerifySample.Length == 0 && resident == 0)
                    goopBaselineVerifySample
                        = "manager=" + batch.Key.GetInstanceID()
                        + " batch=" + batch.Value.Count
                        + " resident=0";
            }
            goopBaselineInstalledCells += restoredNow;
            goopBaselineInstalls++;
            if (pulled > goopBaselineInstallDrainPeak)
                goopBaselineInstallDrainPeak = pulled;
            // Once the queue is compacted and empty, the claim sweep (stage 6) starts.
            CompactGoopInstallQueue();
            if (GoopInstallQueued != 0) return;
            goopBaselineInstallStage = 6;
        }
        /// <summary>
        /// Stage 6 collects the current cells of each claimed manager and removes those whose
        /// position the claim does not expect. The manager list is built on first entry. Each call
        /// stops after 128 removals or 512 keys scanned and resumes from the saved manager and key
        /// cursors. When every manager is done, GoopBaselineSweepComplete runs.
        /// </summary>
        private void GoopBaselineSweepStep()
        {
            if (goopBaselineSweepManagers == null)
            {
                goopBaselineSweepManagers
                    = new List<DeadlyDeadlyGoopManager>();
                if (goopBaselineClaim != null)
                    foreach (DeadlyDeadlyGoopManager manager
                        in goopBaselineClaim.Keys)
                        goopBaselineSweepManagers.Add(manager);
                goopBaselineSweepManagerIndex = 0;
                goopBaselineSweepKeyList = null;
                goopBaselineSweepCurrent = null;
            }
            int emptiedNow = 0;
            int keysNow = 0;
            while (emptiedNow < 128
                && keysNow < 512)
            {
                if (goopBaselineSweepKeyList == null)
                {
                    if (goopBaselineSweepManagerIndex
                        >= goopBaselineSweepManagers.Count)
                    {
                        goopBaselineSweepManagers = null;
                        GoopBaselineSweepComplete();
                        return;
                    }
                    DeadlyDeadlyGoopManager manager =
                        goopBaselineSweepManagers[
                            goopBaselineSweepManagerIndex];
                    goopBaselineSweepManagerIndex++;
                    // A null manager, or one no longer in the claim, is skipped without counting
                    // any keys.
                    if (manager == null
                        || goopBaselineClaim == null
                        || !goopBaselineClaim.ContainsKey(manager))
                        continue;
                    goopBaselineSweepCurrent = manager;
                    var keys = new List<IntVector2>();
                    GoopNativeCollectCells(manager, keys);
                    goopBaselineSweepKeyList = keys;
                    goopBaselineSweepKeyIndex = 0;
                    goopBaselineSweepKeys += keys.Count;
                    if (keys.Count > goopBaselineSweepMapPeak)
                        goopBaselineSweepMapPeak = keys.Count;
                }
                Dictionary<IntVector2, float> expected;
                // If the claim or the current manager has gone between calls, the key list is
                // dropped and the next manager is taken.
                if (goopBaselineClaim == null
                    || goopBaselineSweepCurrent == null
                    || !goopBaselineClaim.TryGetValue(
                        goopBaselineSweepCurrent, out expected))
                {
                    goopBaselineSweepKeyList = null;
                    continue;
                }
                while (goopBaselineSweepKeyIndex
                        < goopBaselineSweepKeyList.Count
                    && emptiedNow < 128
                    && keysNow < 512)
                {
                    IntVector2 key = goopBaselineSweepKeyList[
                        goopBaselineSweepKeyIndex];
                    goopBaselineSweepKeyIndex++;
                    keysNow++;
                    if (expected.ContainsKey(key)) continue;
                    if (GoopNativeRemoveCell(
                            goopBaselineSweepCurrent, key))
                    {
                        emptiedNow++;
                        goopBaselineSweepRemoves++;
                    }
                }
                if (goopBaselineSweepKeyIndex
                    >= goopBaselineSweepKeyList.Count)
                    goopBaselineSweepKeyList = null;
            }
        }
        /// <summary>
        /// Measures how many cells remain for each manager in the keep map. It counts empty
        /// managers and samples the first manager whose resident count is below its kept count,
        /// then moves to stage 4.
        /// </summary>
        private void GoopBaselineSweepComplete()
        {
            goopBaselineSweepCurrent = null;
            goopBaselineSweepKeyList = null;
            goopBaselineFinalCells = 0L;
            goopBaselineFinalEmpty = 0L;
            goopBaselineFinalSample = string.Empty;
            if (goopBaselineKeep != null)
                foreach (KeyValuePair<DeadlyDeadlyGoopManager,
                    HashSet<IntVector2>> pair in goopBaselineKeep)
                {
                    if (pair.Key == null) continue;
                    Dictionary<IntVector2,
                        DeadlyDeadlyGoopManager.GoopPositionData> read
                        = GoopNativeCells(pair.Key);
                    int resident = read == null ? 0 : read.Count;
                    goopBaselineFinalCells += resident;
                    if (resident == 0) goopBaselineFinalEmpty++;
                    if (goopBaselineFinalSample.Length == 0
                        && resident < pair.Value.Count)
                        goopBaselineFinalSample
                            = "manager=" + pair.Key.GetInstanceID()
                            + " kept=" + pair.Value.Count
                            + " resident=" + resident;
                }
            goopBaselineInstallStage = 4;
        }
    }
}
