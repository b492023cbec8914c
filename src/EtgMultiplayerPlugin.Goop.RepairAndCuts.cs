/*
 * Keeps goop state in step between host and clients. On the host, TickGoopResend paces replay and
 * settle datagrams through a small queue, and SendGoopBaseline drives the baseline cut work to
 * completion. On the client, op ids that went missing are tracked as unresolved, and
 * TickGoopRequest and TickGoopRepair turn them into request packets. Each request carries want
 * bits: 1 asks for replay, 2 for a baseline snapshot, and 4 for the definition table. When a
 * baseline cut is published, the client moves its applied prefix to that cut and asks for the tail
 * after it. ClearGoopState resets all of this between floors and sessions, logs any repair work
 * still unresolved, and rolls the per-epoch diagnostic counters.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Puts both host resend jobs back to idle and empties the resend queue, so the next
        /// TickGoopResend starts new replay and settle jobs from scratch instead of resuming old
        /// cursors.
        /// </summary>
        private void ClearGoopResendJobs()
        {
            goopReplayJobActive = false;
            goopReplayJobPeer = null;
            goopReplayJobIncarnation = Guid.Empty;
            goopReplayJobSlot = 0;
            goopReplayJobFloor = 0;
            goopReplayJobCut = 0;
            goopReplayJobValid = null;
            goopReplayJobIndex = 0;
            goopSettleJobActive = false;
            goopSettleJobPeer = null;
            goopSettleJobIncarnation = Guid.Empty;
            goopSettleJobSlot = 0;
            goopSettleJobFirst = 0;
            goopSettleJobCount = 0;
            goopSettleJobSent = 0;
            goopSettleJobSpan = 0;
            goopSettleJobJournalFirst = 0;
            goopResendQueue.Clear();
        }

        /// <summary>
        /// Allows at most two datagrams per tick. The replay job always gets first use of that
        /// budget, and the settle job only gets what replay left. Queued items are broadcast after
        /// building, so anything built this tick can go out this tick.
        /// </summary>
        private void TickGoopResend()
        {
            if (!hosting) return;
            // Datagrams already waiting use up the budget. For example, one queued item leaves a
            // budget of 1, and two or more leave nothing, so the tick only drains the queue.
            int budget = 2 - goopResendQueue.Count;
            if (budget > 0 && !goopReplayJobActive) StartGoopReplayJob();
            // BuildGoopReplayDatagrams returns the budget it did not use, and that return value
            // replaces the budget here.
            if (budget > 0 && goopReplayJobActive) budget = BuildGoopReplayDatagrams(budget);
            if (budget > 0 && !goopSettleJobActive) StartGoopSettleJob();
            // The settle budget is worked out again from the queue length after replay building.
            // This gives it exactly the slots still free out of two.
            if (budget > 0 && goopSettleJobActive) BuildGoopSettleDatagrams(Math.Max(0, 2 - goopResendQueue.Count));
            // Sends at most two queued datagrams per tick; the rest wait for later ticks.
            for (int i = 0; i < 2 && goopResendQueue.Count > 0; i++)
                BroadcastWorldPacket(goopResendQueue.Dequeue());
        }

        /// <summary>
        /// Drops all client baseline assembly and install progress for the floor, and the host's
        /// record of sent aggregates. ClearGoopBaselineSender runs first.
        /// </summary>
        private void ClearGoopBaselineFloorState()
        {
            ClearGoopBaselineSender();
            clientGoopBaselineId = 0;
            clientGoopBaselineNewestId = 0;
            clientGoopBaselineOpCut = 0;
            clientGoopBaselineHash = 0;
            clientGoopBaselineChunks = 0;
            clientGoopBaselineFloor = 0;
            clientGoopBaselineAt = 0f;
            clientGoopBaselineParts.Clear();
            clientGoopBaselineReceivedCells = 0;
            clientGoopBaselinePhase = 0;
            goopBaselineProgressAt = 0f;
            ResetGoopBaselineInstallLedger();
            clientGoopBaselineVerifiedIds.Clear();
            goopBaselineInstall.Clear();
            goopBaselineInstallBaseline.Clear();
            goopBaselineInstallHead = 0;
            goopBaselineInstallManager.Clear();
            goopBaselineKeep = null;
            goopBaselineKeepForId = 0;           // retention keys are floor-local
            goopBaselineSentAggregates.Clear();
            goopBaselineSentOrder.Clear();
        }

        /// <summary>
        /// Zeroes every capture nesting depth and flag, along with the pending add observation and
        /// the timed rect scope. This keeps a scope that was still open from carrying into the
        /// state that follows.
        /// </summary>
        private void ClearGoopCaptureScopes()
        {
            goopPrimitiveDepth = goopTransformDepth = goopAddPointsDepth = goopAddPositionDepth = goopForceClearDepth = 0;
            goopPrimitiveChanged = goopTransformChanged = goopAddPointsAuthority = false;
            goopForceClearPublishable = goopRemoveCellPublishable = false;
            goopAddObservation = default(GoopAddObservation);
            goopTimedRectScope = null;
        }

        /// <summary>
        /// Full goop reset. Unresolved op ids are reported before they are discarded. If the
        /// session is still on a floor, the report is deferred to CheckGoopRepairResidual.
        /// Otherwise it is logged now as a teardown. The method then closes the current diagnostic
        /// epoch and empties all op, journal, repair, definition and baseline state.
        /// </summary>
        private void ClearGoopState()
        {
            ClearGoopCaptureScopes();
            goopCellCreations.Clear();
            goopCellRefreshSentAt.Clear();
            goopCellRefreshExpiry.Clear();
            // The host numbers floors with hostFloorCounter and a client with myFloor, so the
            // floor logged depends on the role.
            int floor = hosting ? hostFloorCounter : myFloor;
            long residualUnresolved = goopUnresolvedOpIds.Count;
            if (residualUnresolved > 0)
            {
                // While the session is live on a floor, the repair figures are saved so they can
                // be reported once the floor actually changes, rather than now.
                if (sessionStarted && myFloor > 0)
                {
                    goopRepairResidualPending = true;
                    goopRepairResidualUnresolved = (int)residualUnresolved;
                    goopRepairResidualCut = GoopCut();
                    goopRepairResidualExpected = goopNextExpectedOpId;
                    goopRepairResidualFloor = myFloor;
                    goopRepairResidualEpoch = (int)sessionEpoch;
                    goopRepairResidualWire = GoopResidualWireToken();
                }
                else
                {
                    goopRepairResidualTeardowns++;
                    LogBoth("Goop repair residual at teardown: unresolved=" + residualUnresolved + " cut=" + GoopCut() + " expected=" + goopNextExpectedOpId + " floor=" + floor + " epoch=" + sessionEpoch);
                    LogGoopConvergenceCheckpoint("teardown", floor);
                }
            }
            // The floor-end checkpoint is logged whether or not any residual was found.
            if (sessionStarted && floor > 0) LogGoopConvergenceCheckpoint("floor-end", floor);
            // The last-epoch deltas must be taken before the epoch start snapshots below are
            // overwritten. If the order were reversed, every delta would be zero.
            goopLastEpochStamps = goopStamps - goopEpochStartStamps;
            goopLastEpochApplied = goopOpsApplied - goopEpochStartOpsApplied;
            goopLastEpochGap = goopGapDetected - goopEpochStartGap;
            goopLastEpochCellPubAdd = goopCellPublishedAdd - goopEpochStartCellPubAdd;
            goopLastEpochCellPubRemove = goopCellPublishedRemove - goopEpochStartCellPubRemove;
            goopLastEpochCellPubIgnite = goopCellPublishedIgnite - goopEpochStartCellPubIgnite;
            goopLastEpochCellPubForceClear = goopCellPublishedForceClear - goopEpochStartCellPubForceClear;
            goopLastEpochCellNatAdd = goopNativeCellAdds - goopEpochStartCellNatAdd;
            goopLastEpochCellNatRemove = goopNativeCellRemoves - goopEpochStartCellNatRemove;
            goopLastEpochCellNatIgnite = goopNativeCellIgnites - goopEpochStartCellNatIgnite;
            goopLastEpochCellNatForceClear = goopNativeCellForceClears - goopEpochStartCellNatForceClear;
            // Each start snapshot is set to the current total, so the ep* values in
            // DescribeGoopCounters count from zero in the new epoch.
            goopEpochIndex++;
            goopEpochStartStamps = goopStamps;
            goopEpochStartOpsReceived = goopOpsReceived;
            goopEpochStartOpsApplied = goopOpsApplied;
            goopEpochStartOpsSkipped = goopOpsSkipped;
            goopEpochStartReplayDuplicates = goopReplayDuplicates;
            goopEpochStartOpsDeferred = goopOpsDeferredWhileLoading;
            goopEpochStartGap = goopGapDetected;
            goopEpochStartCellPubAdd = goopCellPublishedAdd;
            goopEpochStartCellPubRemove = goopCellPublishedRemove;
            goopEpochStartCellPubIgnite = goopCellPublishedIgnite;
            goopEpochStartCellPubForceClear = goopCellPublishedForceClear;
            goopEpochStartCellNatAdd = goopNativeCellAdds;
            goopEpochStartCellNatRemove = goopNativeCellRemoves;
            goopEpochStartCellNatIgnite = goopNativeCellIgnites;
            goopEpochStartCellNatForceClear = goopNativeCellForceClears;
            goopEpochStartPumpFrames = pumpFramesWithLeftover;
            pumpLeftoverEpochPeak = 0;
            goopBatch.Clear();
            pendingGoopOps.Clear();
            receivedGoopOps.Clear();
            goopBatchSent = 0;
            goopJournal.Clear();
            goopResendQueue.Clear();
            ClearGoopResendJobs();
            goopFlushAt = -1f;
            appliedGoopSequence = 0; hasAppliedGoopSequence = false; goopSnapshotRequired = false;
            goopSequence = 0; goopHostTick = 0;
            goopUnresolvedOpIds.Clear();
            goopUnresolvedAsks.Clear();
            goopUnresolvedDropped = 0;
            goopRepairPending = false;
            goopBaselineTailPending = false;
            goopRepairNextAt = 0f;
            goopRepairNoProgress = 0;
            goopRepairSnapshotWait = 0;
            goopRepairStalls = 0;
            goopRepairLastCut = 0;
            goopRepairStallAt = -1f;
            goopRepairStallLogged = false;
            goopRepairWaitLogged = false;
            goopRepairReason = "";
            goopBaselineRequested = false;
            // -1000 lies far outside the 1.5 second throttle in GoopBaselineWantAllowed, so the
            // first baseline ask on the next floor is not suppressed.
            goopBaselineRequestedAt = -1000f;
            goopDefinitionTableNeed = false;
            goopDefinitionNeedAt = -1000f;
            // Matching the seen count to the current reject total means TickGoopRepair does not
            // treat rejects from before the reset as a new need for definitions.
            goopDefinitionShapeSeen = goopBaselineShapeRejects;
            goopDefinitions.Clear();
            goopReceivedDefinitionKeys.Clear();
            goopRegisteredDefinitionKeys.Clear();
            goopDefinitionIndex.Clear();
            goopDefinitionByName.Clear();
            goopDefinitionsDirty = false; goopDefinitionTableBytes = null;
            goopDefinitionResendPending = false;
            ClearGoopHostRequestSlots();
            goopPendingLogLines.Clear();
            goopProactiveCutPending = false;
            goopCutCollecting = false;
            // -1 matches no real floor, so TickGoopRequest sends an initial request as soon as the
            // client is settled on any floor above 0.
            goopRequestedFloor = -1;
            ClearGoopBaselineFloorState();

        }

        /// <summary>
        /// Scans the received flags of each mounted chunk. It counts chunks that are complete and
        /// parts that are missing, and keeps the first missing part as key#index/length. For
        /// example, one chunk with flags [true, false, false] adds 2 missing parts and gives the
        /// sample "key#1/3".
        /// </summary>
        private string DescribeGoopBaselineAssembly()
        {
            int mounted = clientGoopBaselineParts.Count;
            int whole = 0, missing = 0;
            string sample = "none";
            foreach (KeyValuePair<long, GoopBaselineChunk> part in clientGoopBaselineParts)
            {
                bool complete = true;
                bool[] have = part.Value.received;
                for (int i = 0; i < have.Length; i++)
                    if (!have[i]) { complete = false; missing++; if (sample == "none") sample = part.Key + "#" + i + "/" + have.Length; }
                if (complete) whole++;
            }

            return ":bmount" + mounted
                 + ":bwhole" + whole
                 + ":bmiss" + missing
                 + ":bsample" + sample
                 + ":bstale" + goopBaselineStaleDrops
                 + ":brej" + goopBaselineShapeRejects
                 + ":bparts" + goopBaselinePartsReceived;
        }

        private string DescribeGoopCounters()
        {
            // Stopwatch ticks are converted to microseconds as ticks * 1000000 / Frequency. The
            // h49ms value is that total divided by the handler count, or 0 when there were no
            // calls. For example, 50000 ticks at a frequency of 10000000 over 10 calls gives 5000
            // / 10 = 500.
            return "gp=" + goopStamps
                + ":req" + goopRequestsReceived
                + ":ops" + goopOpsReceived + "/" + goopOpsApplied
                + ":skip" + goopOpsSkipped
                + ":dup" + goopReplayDuplicates
                + ":exp" + goopExpiredReplayRejects
                + ":unk" + goopUnknownDefinitions
                + ":inv" + goopInvalidDrops
                + ":def" + goopDefinitionTablesSent + "/" + goopDefinitionTablesReceived
                + ":mm" + goopDefinitionMismatches
                + ":of" + goopDefinitionOverflow
                + ":bl" + goopBaselineRequestsUnserved
                + ":dr" + goopDefinitionResends
				+ ":uc" + goopUncoverableCuts
				+ ":fbt" + goopFreshBaselineThrottled
                + ":brs" + goopBaselineRequestsSuppressed
                + ":gap" + goopGapDetected
                + ":rr" + goopReplayRequests
                + ":ru" + goopUnresolvedOpIds.Count
                + ":rd" + goopUnresolvedDropped
                + ":rqmax" + goopRepairAskMax
                + ":rcap" + goopRepairAskCapped
                + ":rwait" + goopRepairWaits
                + ":rescal" + goopRepairEscalations
                + ":stl" + goopRepairStallEvents
                + ":s2w" + goopRepairStallToAskMaxMs
                + ":rgf" + goopRepairResidualFloorEnds
                + ":rgtd" + goopRepairResidualTeardowns
                + ":expi" + goopExpiredDistinctIds
                + ":dmn" + goopDefinitionNeedEpisodes
                + ":drs" + goopDefinitionAsks
                + ":bpb" + goopRepairBaselineAckWhileBusy
                + ":fib" + goopFreshBaselineInFlight
                + ":h49n" + goopHostHandlerCount
                + ":h49ms" + ((goopHostHandlerCount > 0) ? goopHostHandlerTicks * 1000000L / System.Diagnostics.Stopwatch.Frequency / goopHostHandlerCount : 0L)
                + ":h49max" + (goopHostHandlerMaxTicks * 1000000L / System.Diagnostics.Stopwatch.Frequency)
                + ":hqr" + goopHostRequestQueued
                + ":hqd" + goopHostRequestHandled
                + ":hqs" + goopHostRequestStale
                + ":hqx" + goopHostRequestFloorDrops
                + ":hbp" + goopBaselineProactiveOffers
                + ":hbu" + goopHostRequestDeferred
                + ":hbc" + goopCutDeferredFrames
                + ":hba" + goopCutAbandons
                + ":hbj" + goopCutAbandonJournal
                + ":hbd" + goopCutAbandonDefinition
                + ":hbf" + goopCutAbandonFloor
                + ":hbo" + goopCutStarvedGrants
                + ":hcb" + goopCutBudgetOvershoots
                + ":hbr" + goopCutRetries
                + ":hbrs" + goopCutRetryAbandons
                + ":dbs" + goopDefinitionTablesBuilt
                + ":rq" + goopReplayJobs
                + ":rb" + goopReplayBuilt
                + ":skc" + goopSettleMarkersBuilt
                + ":ucd" + goopUncoverableReroutes
                + ":gx" + goopOpApplyFaults
                + ":gl" + goopOpsDeferredWhileLoading
                + ":gmm" + goopMissingManagerRejects
                + ":gko" + goopUnknownOpKindRejects
                + ":gdu" + goopUnresolvedDuplicateLogs
                + ":obd" + goopOpBacklogDrops
                + ":glp" + goopLiveFlushPaced
                + ":erm" + goopExpiredReplayMarkers
                + ":sk" + goopSettleMarkersSent + "/" + goopSettleBandClamped
                + ":gds" + goopStaleDatagramDrops
                + ":glc" + goopLocalAuthorRejects
                + ":gao" + goopReplayAgedOps
                + ":gac" + goopReplayAgedCells + "/" + goopNativeAgeBoxSkips
                + ":tu" + goopTransformUnknowns
                + ":sc0" + goopSourceCauseZeroCaptured
                + ":scr" + goopSourceCauseReplays
                + ":scu" + goopCauseFormUnknowns
                + ":epn" + goopEpochIndex
                + ":eps" + (goopStamps - goopEpochStartStamps)
                + ":epr" + (goopOpsReceived - goopEpochStartOpsReceived)
                + ":epa" + (goopOpsApplied - goopEpochStartOpsApplied)
                + ":epk" + (goopOpsSkipped - goopEpochStartOpsSkipped)
                + ":epd" + (goopReplayDuplicates - goopEpochStartReplayDuplicates)
                + ":epw" + (goopOpsDeferredWhileLoading - goopEpochStartOpsDeferred)
                + ":epg" + (goopGapDetected - goopEpochStartGap)
                + ":epl" + pumpLeftoverEpochPeak + "f" + (pumpFramesWithLeftover - goopEpochStartPumpFrames)
                + ":eplast" + goopLastEpochStamps + "/" + goopLastEpochApplied + "/" + goopLastEpochGap
                + ":gcpub" + goopCellPublishedAdd + "/" + goopCellPublishedRemove + "/" + goopCellPublishedIgnite + "/" + goopCellPublishedForceClear
                + ":gcnat" + goopNativeCellAdds + "/" + goopNativeCellRemoves + "/" + goopNativeCellIgnites + "/" + goopNativeCellForceClears
                + ":gcrecv" + goopCellRecvAdd + "/" + goopCellRecvRemove + "/" + goopCellRecvIgnite + "/" + goopCellRecvForceClear
                + ":gcapl" + goopCellAppliedAdd + "/" + goopCellAppliedRemove + "/" + goopCellAppliedIgnite + "/" + goopCellAppliedForceClear
                + ":gcvfy" + goopCellInjectedIgniteVerified + "/" + goopCellInjectedRemoveVerified + "/" + goopCellInjectedForceClearApplied
                + ":gcx" + goopCellFaults + "/" + goopCellRefused
                + ":gcex" + goopCellNestedPrim + "/" + goopCellNestedTransform + "/" + goopCellNestedAddPos + "/" + goopCellRmReadd + "/" + goopCellRmOp4 + "/" + goopCellRmForceClear + "/" + goopCellRmAbsent + "/" + goopCellRmOther + "/" + goopCellRmBulkSnapshot + "/" + goopCellApplySuppressed + "/" + goopCellInstallSuppressed + "/" + goopCellAddArgs + "/0/0/" + goopCellDedupe + "/" + goopCellNoDefinition
                + ":injected" + goopCellInjected
                + ":injTry" + goopCellSelfTestAttempts
                + ":cellHooks" + goopCellHookFailures + "/" + (goopCellCaptureUnsupported ? 1 : 0)
                + ":epgc" + (goopCellPublishedAdd - goopEpochStartCellPubAdd) + "/" + (goopCellPublishedRemove - goopEpochStartCellPubRemove) + "/" + (goopCellPublishedIgnite - goopEpochStartCellPubIgnite) + "/" + (goopCellPublishedForceClear - goopEpochStartCellPubForceClear) + "n" + (goopNativeCellAdds - goopEpochStartCellNatAdd) + "/" + (goopNativeCellRemoves - goopEpochStartCellNatRemove) + "/" + (goopNativeCellIgnites - goopEpochStartCellNatIgnite) + "/" + (goopNativeCellForceClears - goopEpochStartCellNatForceClear)
                + ":epgcL" + goopLastEpochCellPubAdd + "/" + goopLastEpochCellPubRemove + "/" + goopLastEpochCellPubIgnite + "/" + goopLastEpochCellPubForceClear + "n" + goopLastEpochCellNatAdd + "/" + goopLastEpochCellNatRemove + "/" + goopLastEpochCellNatIgnite + "/" + goopLastEpochCellNatForceClear + ", "
                + DescribeGoopNative() + ", " + DescribeGoopBaseline() + DescribeGoopBaselineAssembly() + " " + DescribeCorpseSync();
        }

        /// <summary>
        /// A need opens a new episode only when no need is pending or the last note is more than 2
        /// seconds old. For example, notes at 0, 1.5 and 3.0 seconds with no ask in between count
        /// as one episode. A note made after GoopDefinitionWant has cleared the flag starts a new
        /// one.
        /// </summary>
        private void NoteGoopDefinitionNeed()
        {
            float now = UnityEngine.Time.unscaledTime;
            if (!goopDefinitionTableNeed || now - goopDefinitionNeedAt > 2.0f) goopDefinitionNeedEpisodes++;
            goopDefinitionTableNeed = true;
            goopDefinitionNeedAt = now;
        }

        /// <summary>
        /// Works as a one-shot. It returns bit 4 and clears the flag, so a single need adds the
        /// definition bit to exactly one outgoing request. It returns 0 when no need is pending.
        /// </summary>
        private byte GoopDefinitionWant()
        {
            if (!goopDefinitionTableNeed) return 0;
            goopDefinitionTableNeed = false;
            goopDefinitionAsks++;
            return 4;
        }

        /// <summary>
        /// Sends the client's first request on each new floor, and only once it is fully loaded and
        /// not following a load. Bit 1 is always set. For example, a client with no definitions and
        /// a baseline request that the throttle allows sends want = 1 | 4 | 2 = 7.
        /// </summary>
        private void TickGoopRequest()
        {
            if (!IsClient || !sessionStarted || sessionEpoch == 0) return;
            if (currentFloorDescriptor == null || clientLoadingFloor != null
                || pendingStartSeen || followLoadTimer >= 0f) return;
            // Comparing with goopRequestedFloor means this fires once per floor.
            if (myFloor <= 0 || myFloor == goopRequestedFloor) return;

            // The floor is marked before sending, so a failed send is not retried here. Later asks
            // come from TickGoopRepair.
            goopRequestedFloor = myFloor;
            if (goopDefinitions.Count == 0) NoteGoopDefinitionNeed();
            byte want = (byte)(1 | GoopDefinitionWant());
            if (goopBaselineRequested && GoopBaselineWantAllowed(UnityEngine.Time.unscaledTime))
                want |= 2;
            SendWorldPacket(GoopWire.BuildRequest((ushort)myFloor, GoopCut(), want,
				WireRevision), manualPeer);
        }

        /// <summary>
        /// Turns down a baseline ask while the current baseline is in phase 3 or 4, or within 1.5
        /// seconds of the last granted ask. Only a granted ask resets the clock. For example, after
        /// a grant at 10.0, an ask at 10.8 is suppressed and one at 11.6 is allowed.
        /// </summary>
        private bool GoopBaselineWantAllowed(float now)
        {
            if (clientGoopBaselineId != 0 && (clientGoopBaselinePhase == 3 || clientGoopBaselinePhase == 4))
            { goopRepairBaselineAckWhileBusy++; return false; }
            if (now - goopBaselineRequestedAt < 1.5f)
            { goopBaselineRequestsSuppressed++; return false; }
            goopBaselineRequestedAt = now;
            return true;
        }

        /// <summary>
        /// Arms a baseline request and marks repair pending. The packet itself is sent later by
        /// TickGoopRepair.
        /// </summary>
        private void RequestGoopBaseline(string reason)
        {
            if (!IsClient || !sessionStarted || sessionEpoch == 0) return;
            // Only the first request in a run resets the throttle clock. Further calls while a
            // request is already armed keep the earlier time, so they cannot bypass the 1.5 second
            // spacing.
            if (!goopBaselineRequested) goopBaselineRequestedAt = -1000f;
            goopBaselineRequested = true;
            // An honest host cut replaces the gap instead of repeatedly proving
            // that already-missing journal entries are missing.
            goopRepairNoProgress = 0;
            goopRepairSnapshotWait = 0;
            RequestGoopReplay(reason);
        }

        /// <summary>
        /// Ids that are not unresolved are ignored. Settling one id counts as progress: the
        /// no-progress count is reset and repair stays pending while others remain. When the last
        /// id is settled, GoopRepairSettled runs.
        /// </summary>
        private void SettleGoopOp(ulong opId)
        {
            if (!goopUnresolvedOpIds.Remove(opId)) return;
            goopUnresolvedAsks.Remove(opId);
            goopExpiredReplaySettled++;
            if (goopUnresolvedOpIds.Count > 0)
            {
                goopRepairNoProgress = 0;
                goopRepairPending = true;
                return;
            }
            GoopRepairSettled();
        }

        /// <summary>
        /// Repair and the baseline request stay armed only if a snapshot is still required.
        /// Otherwise both are cleared.
        /// </summary>
        private void GoopRepairSettled()
        {
            goopRepairNoProgress = 0;
            goopRepairSnapshotWait = 0;
            goopRepairPending = goopSnapshotRequired;
            goopBaselineRequested = goopSnapshotRequired;
        }

        /// <summary>
        /// Makes opCut the new applied prefix. Pending ops at or below the cut are discarded and
        /// later ones are kept. All applied and unresolved tracking is cleared, and a replay of the
        /// tail after the cut is requested. For example, with opCut 100 and pending ops 98, 101 and
        /// 105, the ops 101 and 105 stay in their order and the next expected id becomes 101.
        /// </summary>
        private void PublishGoopBaselineCut(ulong opCut)
        {
            goopCellCreations.Clear();
            // The loop runs over the original count, so each entry is dequeued exactly once, even
            // though kept entries are enqueued again at the back.
            for (int i = pendingGoopOps.Count; i > 0; i--)
            {
                PendingGoopOp entry = pendingGoopOps.Dequeue();
                if (entry.op.opId > opCut) pendingGoopOps.Enqueue(entry);
            }
            appliedGoopOpPrefix = opCut; goopCutApplied = opCut;
            goopNextExpectedOpId = opCut + 1;
            appliedGoopOpIds.Clear(); appliedGoopOpOrder.Clear();
            goopUnresolvedOpIds.Clear(); goopUnresolvedAsks.Clear();
            goopSnapshotRequired = false; goopBaselineRequested = false;
            goopRepairNoProgress = 0; goopRepairSnapshotWait = 0;
            goopBaselineTailPending = true;
            RequestGoopReplay("baseline-tail");
        }

        /// <summary>
        /// Stamped ids are always recorded, even at or below the applied cut. The list is capped at
        /// 512 ids; further ids only raise the dropped counter. Each new id starts with an ask
        /// count of 0, and the first reason given sticks.
        /// </summary>
        private void NoteGoopUnresolved(ulong opId, bool stamped)
        {
            if (!stamped && opId <= goopCutApplied) return; // already in the cut
            if (goopUnresolvedOpIds.Count >= 512)
            { goopUnresolvedDropped++; return; }
            if (!goopUnresolvedOpIds.Contains(opId)) goopUnresolvedOpIds.Add(opId);
            if (!goopUnresolvedAsks.ContainsKey(opId)) goopUnresolvedAsks[opId] = 0;
            goopRepairPending = true;
            if (string.IsNullOrEmpty(goopRepairReason)) goopRepairReason = "new-gap";
        }

        /// <summary>
        /// Linear scan of the unresolved list. It returns ulong.MaxValue when the list is empty,
        /// and TickGoopRepair uses that value in its progress signature.
        /// </summary>
        private ulong MinGoopUnresolved()
        {
            ulong low = ulong.MaxValue;
            for (int i = 0; i < goopUnresolvedOpIds.Count; i++)
                if (goopUnresolvedOpIds[i] < low) low = goopUnresolvedOpIds[i];
            return low;
        }

        /// <summary>
        /// Only sets flags; nothing is sent here. The first reason given is kept until
        /// TickGoopRepair clears it once no work remains.
        /// </summary>
        private void RequestGoopReplay(string reason)
        {
            if (!IsClient || !sessionStarted || sessionEpoch == 0) return;
            goopRepairPending = true;
            if (string.IsNullOrEmpty(goopRepairReason)) goopRepairReason = reason;
        }

        /// <summary>
        /// Takes the first four bytes of the session Guid as a uint, in BitConverter's byte order.
        /// It is used only to tag the residual log line.
        /// </summary>
        private uint GoopResidualWireToken()
        {
            byte[] sessionBytes = wireSessionId.ToByteArray();
            if (sessionBytes.Length < 4) return 0;
            return BitConverter.ToUInt32(sessionBytes, 0);
        }

        /// <summary>
        /// DescribeGoopCellDigest is called for its effect. Its return value is not used, and the
        /// digest fields it fills are read by the log line that follows.
        /// </summary>
        private void LogGoopConvergenceCheckpoint(string stage, int floor)
        {
            DescribeGoopCellDigest();
            LogBoth("Goop convergence checkpoint " + stage + " floor=" + floor
                + " epoch=" + sessionEpoch + " cells=" + goopDigestCells + "/"
                + goopDigestSum.ToString("X8") + " raw" + goopDigestRawCells
                + "/" + goopDigestRawSum.ToString("X8") + " managers=" + goopDigestManagers
                + " samples=" + goopDigestSampleCount);
        }

        // Resolve once, when the floor actually changes. That reports whether
        // the old incarnation gained progress after the repair panel showed
        // zero pending work; later logs/resets must not mutate the verdict.
        private void CheckGoopRepairResidual()
        {
            // Returns when nothing is pending.
            if (!goopRepairResidualPending) return;
            // Once the session is over or there is no floor, the saved residual is dropped without
            // logging.
            if (!sessionStarted || myFloor <= 0) { goopRepairResidualPending = false; return; }
            // Still on the floor that was saved, so the verdict is not reached yet.
            if (myFloor == goopRepairResidualFloor) return;
            // The flag is cleared before logging, so the floor-end residual is reported only once.
            goopRepairResidualPending = false;
            goopRepairResidualFloorEnds++;
            LogBoth("Goop repair residual at floor end: unresolved=" + goopRepairResidualUnresolved
                + " cut=" + goopRepairResidualCut + " expected=" + goopRepairResidualExpected
                + " floor=" + goopRepairResidualFloor + " epoch=" + goopRepairResidualEpoch
                + " wire=" + goopRepairResidualWire.ToString("X8"));
        }

        /// <summary>
        /// Client repair driver, paced at 0.5 seconds between attempts. While a baseline is
        /// installing or a snapshot is required, it only asks for the baseline. Otherwise it
        /// compares a progress signature with the one from the last pass, escalates to a baseline
        /// ask when progress stops, and if not, sends an id replay request with the current cut.
        /// </summary>
        private void TickGoopRepair()
        {
            if (!IsClient || !sessionStarted || sessionEpoch == 0) return;
            // The baseline watchdog runs on every pass, even when no repair is pending.
            TickGoopBaselineWatchdog();
            // New baseline shape rejects since the last pass count as a reason to request the
            // definition table again.
            if (goopBaselineShapeRejects != goopDefinitionShapeSeen)
            {
                goopDefinitionShapeSeen = goopBaselineShapeRejects;
                NoteGoopDefinitionNeed();
            }
            // A deferred prompt waits until no level is loading, then forces an immediate repair
            // attempt with the no-progress count cleared.
            if (goopDeferredPrompt)
            {
                if (GameManager.Instance == null || !GameManager.Instance.IsLoadingLevel)
                {
                    goopDeferredPrompt = false;
                    goopRepairPending = true;
                    goopRepairNoProgress = 0;
                    goopRepairNextAt = 0f;
                }
            }
            if (!goopRepairPending && !goopBaselineTailPending
                && goopUnresolvedOpIds.Count == 0) return;
            if (myFloor <= 0) return;
            float now = UnityEngine.Time.unscaledTime;
            if (now < goopRepairNextAt) return;

            // A baseline with a nonzero id and a nonzero phase counts as installing. While it
            // installs, asking for id replay is pointless, so only baseline asks are made.
            bool snapshotInstalling = clientGoopBaselineId != 0
                    && clientGoopBaselinePhase != 0;
            if (snapshotInstalling || goopSnapshotRequired)
            {
                goopRepairPending = false;
                goopRepairNextAt = now + 0.5f;
                // After seven waits, counted only on passes that reach the send step and so about
                // 3.5 seconds at 0.5 second spacing, the counters are cleared and repair is
                // re-armed.
                if (goopRepairSnapshotWait >= 7)
                {
                    // The exact host slot owns the baseline NAK deadline. This
                    // watchdog only verifies bounded forward progress after the
                    // host had a chance to answer that direct request.
                    goopRepairSnapshotWait = 0;
                    goopRepairNoProgress = 0;
                    goopBaselineRequested = goopSnapshotRequired;
                    goopRepairPending = true;
                    return;
                }
                // Nothing is armed to ask for, so repair stays pending but nothing is sent.
                if (!goopBaselineRequested) { goopRepairPending = true; return; }
                goopRepairSnapshotWait++;
                goopReplayRequests++;
                // The definition bit is used up here, before the throttle check.
                byte baselineWant = (byte)(2 | GoopDefinitionWant());
                if (!GoopBaselineWantAllowed(now))
                    { goopRepairWaits++; goopRepairPending = true; return; }
                SendWorldPacket(GoopWire.BuildRequest((ushort)myFloor,
                    GoopCut(), baselineWant, WireRevision), manualPeer);
                // After sending, repair stays pending only while a snapshot is still required.
                goopRepairPending = goopSnapshotRequired;
                return;
            }

            // The signature combines the lowest unresolved id, the cut, the next expected id and
            // the unresolved count. Any change in it counts as progress.
            ulong lowest = MinGoopUnresolved();
            uint cut = GoopCut();
            bool sameSignature = lowest == goopRepairSigLowest
                && cut == goopRepairSigCut
                && goopNextExpectedOpId == goopRepairSigExpected
                && goopUnresolvedOpIds.Count == goopRepairSigCount;
            if (!sameSignature)
            {
                goopRepairSigLowest = lowest; goopRepairSigCut = cut;
                goopRepairSigExpected = goopNextExpectedOpId;
                goopRepairSigCount = goopUnresolvedOpIds.Count;
                goopRepairNoProgress = 0;
            }
            else if (!(goopBaselineTailPending && goopUnresolvedOpIds.Count == 0))
            {
                // A baseline-age tail may settle no ids yet. Suppress stall
                // escalation until its replay response has actually landed.
                goopRepairNoProgress++;
            }
            // Counts the unresolved ids that have reached the ask cap of 2.
            int capped = 0;
            for (int i = 0; i < goopUnresolvedOpIds.Count; i++)
            {
                byte perId;
                if (goopUnresolvedAsks.TryGetValue(goopUnresolvedOpIds[i], out perId)
                    && perId >= 2) capped++;
            }
            goopRepairAskCapped = capped;
            // Stalls count consecutive passes that have unresolved ids and an unchanged cut. Any
            // change resets the stall count and both log-once flags.
            if (goopUnresolvedOpIds.Count > 0 && cut == goopRepairLastCut) goopRepairStalls++;
            else { goopRepairStalls = 0; goopRepairStallLogged = false; goopRepairWaitLogged = false; }
            goopRepairLastCut = cut;

            // && binds tighter than ||, so this escalates on two passes without progress, on every
            // unresolved id having reached the ask cap, or on three stalls. For example, three
            // unresolved ids that were each asked twice give capped = 3 and escalate.
            bool escalate = goopRepairNoProgress >= 2
                || capped > 0 && capped >= goopUnresolvedOpIds.Count
                || goopRepairStalls >= 3;
            if (escalate)
            {
                bool stalled = goopRepairStalls >= 3;
                // Escalation moves from id replay to asking for a baseline snapshot.
                goopBaselineRequested = true;
                goopRepairEscalations++;
                goopRepairSnapshotWait = 0;
                if (stalled)
                {
                    goopRepairStallEvents++;
                    goopRepairStallAt = now;
                    if (!goopRepairStallLogged)
                    {
                        goopRepairStallLogged = true;
                        LogBoth("Goop replay stalled at cut=" + cut + " for " + goopRepairStalls
                            + " attempts (unresolved=" + goopUnresolvedOpIds.Count
                            + " expected=" + goopNextExpectedOpId + "): asking for the host's real cells instead");
                    }
                }
                goopRepairPending = true;
                // Setting nextAt to now lets the next pass try again at once, with the baseline
                // throttle still applied.
                goopRepairNextAt = now;
                byte want = (byte)(2 | GoopDefinitionWant());
                if (GoopBaselineWantAllowed(now))
                {
                    goopReplayRequests++;
                    SendWorldPacket(GoopWire.BuildRequest((ushort)myFloor, cut, want,
                        WireRevision), manualPeer);
                    goopRepairWaitLogged = false;
                    LogBoth("Goop repair escalate (stall): cut=" + cut + " expected=" + goopNextExpectedOpId
                        + " unresolved=" + goopUnresolvedOpIds.Count + " want=" + want + " stall=" + (stalled ? 1 : 0));
                    if (stalled)
                    {
                        long ms = (long)((now - goopRepairStallAt) * 1000f);
                        if (ms > goopRepairStallToAskMaxMs) goopRepairStallToAskMaxMs = ms;
                    }
                }
                else
                {
                    goopRepairWaits++;
                    // A throttled escalation is logged only once until the cut moves or a request
                    // goes out.
                    if (!goopRepairWaitLogged) { goopRepairWaitLogged = true;
                        LogBoth("Goop repair escalate (stall): cut=" + cut + " expected=" + goopNextExpectedOpId
                            + " unresolved=" + goopUnresolvedOpIds.Count + " wait=1 stall=" + (stalled ? 1 : 0)); }
                }
                return;
            }
            // Normal path: the unresolved ids are asked for by replay, from the current cut.
            goopRepairNextAt = now + 0.5f;
            goopReplayRequests++;
            long maxAsk = 0;
            for (int i = 0; i < goopUnresolvedOpIds.Count; i++)
            {
                ulong opId = goopUnresolvedOpIds[i];
                byte asks;
                goopUnresolvedAsks.TryGetValue(opId, out asks);
                // Per-id ask counts stop at 2. Reaching that cap feeds the capped check on the
                // next pass.
                if (asks < 2) { asks++; goopUnresolvedAsks[opId] = asks; }
                if (asks > maxAsk) maxAsk = asks;
            }
            if (maxAsk > goopRepairAskMax) goopRepairAskMax = maxAsk;
            byte requestWant = (byte)(1 | GoopDefinitionWant());
            // The baseline bit is added to the replay request only when a baseline is armed and
            // the throttle allows it.
            if (goopBaselineRequested && GoopBaselineWantAllowed(now))
                requestWant |= 2;
            SendResult sendResult = TrySendWorldPacketToPeer(
                GoopWire.BuildRequest((ushort)myFloor, GoopCut(), requestWant,
                WireRevision), manualPeer);
            // Repair stays pending only if the send was not accepted, neither Sent nor
            // BufferConsumed, so the next pass retries after 0.5 seconds.
            goopRepairPending = (sendResult != SendResult.Sent
				&& sendResult != SendResult.BufferConsumed);
            // Once a request has been accepted, the baseline tail is treated as asked for.
            if (!goopRepairPending) goopBaselineTailPending = false;
            // Logs the first three requests and then every tenth.
            if (goopReplayRequests <= 3L || goopReplayRequests % 10L == 0L)
                LogBoth("Goop repair " + goopReplayRequests + " (" + goopRepairReason
                    + "): cut=" + GoopCut() + " expected=" + goopNextExpectedOpId
                    + " unresolved=" + goopUnresolvedOpIds.Count + " gaps=" + goopGapDetected);
            // The reason is cleared only when nothing is pending and no ids remain unresolved, so
            // the next gap records its own reason.
            if (!goopRepairPending && goopUnresolvedOpIds.Count == 0) goopRepairReason = "";
        }

        private uint GoopCut()
        {
            ulong cut = goopCutApplied;
            if (goopUnresolvedOpIds.Count > 0)
            {
                ulong low = MinGoopUnresolved();
                // An unresolved id of 0 cannot go one lower, so the cut becomes 0.
                cut = low > 0 ? low - 1 : 0;
            }
            // The cut is one below the lowest unresolved id, so the host resends from the first
            // gap. For example, with 120 applied and {105, 110} unresolved, the cut is 104. A
            // value beyond the uint range is replaced by uint.MaxValue.
            return cut <= uint.MaxValue ? (uint)cut : uint.MaxValue;
        }

        /// <summary>
        /// Reads the uint at byte offset 6. Null packets and packets shorter than 10 bytes give 0,
        /// the value the client code treats as having no baseline.
        /// </summary>
        private static uint ReadGoopBaselineId(byte[] packet)
        {
            if (packet == null || packet.Length < 10) return 0;
            return BitConverter.ToUInt32(packet, 6);
        }

        /// <summary>
        /// Packs the low 22 bits of the room id at bit 42 and above, and each chunk coordinate at
        /// 21 bits after masking with GoopBaselineChunkKeyMask. Each coordinate is offset by
        /// 1048576 first, so negative coordinates map to non-negative values. For example, chunkX
        /// -1 becomes 1048575 before masking.
        /// </summary>
        private static long GoopBaselineChunkKey(int roomId, int chunkX, int chunkY)
        {
            long key = ((long)roomId & 0x3FFFFF) << 42;
            key |= (long)((chunkX + 1048576) & GoopBaselineChunkKeyMask) << 21;
            key |= (long)((chunkY + 1048576) & GoopBaselineChunkKeyMask);
            return key;
        }

        /// <summary>
        /// Defaults to a snapshot that is not fresh.
        /// </summary>
        private void SendGoopBaseline(Peer peer)
        {
            SendGoopBaseline(peer, false);
        }

        /// <summary>
        /// Host only. A null peer queues a proactive cut offer. A peer gets a host request slot
        /// registered for the transfer floor with want bit 2. In both cases the cut work is then
        /// driven to completion within this call.
        /// </summary>
        private void SendGoopBaseline(Peer peer, bool freshSnapshot)
        {
            if (!hosting) return;
            // A NULL target is floor-scoped mutation of the proactive ledger.
            // A peer target is one explicit NAK/request snapshot. Both use the
            // same cross-frame cut actor below.
            if (peer == null)
            {
                QueueGoopProactiveCutOffer();
                DriveGoopBaselineCutToCompletion();
                return;
            }
            NoteGoopHostRequest(peer, (ushort)GoopTransferFloor, 0, 2, true,
                freshSnapshot, freshSnapshot, false);
            DriveGoopBaselineCutToCompletion();
        }

        /// <summary>
        /// Per-frame entry point, which passes false. DriveGoopBaselineCutToCompletion passes true.
        /// </summary>
        private void TickGoopBaselineCut()
        { TickGoopBaselineCutImpl(false); }

        /// <summary>
        /// Keeps stepping the cut while a stage is active or work is pending. The guard of 4096
        /// iterations limits how long a single call can loop, and the loop stops at once if hosting
        /// ends.
        /// </summary>
        private void DriveGoopBaselineCutToCompletion()
        {
            int guard = 0;
            while (hosting && (guard++ < 4096
                   && (goopCutStage != 0 || GoopBaselineCutHasPendingWork())))
                TickGoopBaselineCutImpl(true);
        }

        /// <summary>
        /// Pending work is either a proactive offer or a host request slot that holds a peer with a
        /// baseline request. The scan starts at slot 1, so slot 0 is never considered.
        /// </summary>
        private bool GoopBaselineCutHasPendingWork()
        {
            if (goopProactiveCutPending) return true;
            for (int i = 1; i < goopHostRequests.Length; i++)
                if (goopHostRequests[i].peer != null && goopHostRequests[i].hasBaseline) return true;
            return false;
        }
    }
}
