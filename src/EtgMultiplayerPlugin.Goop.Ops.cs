/*
 * Keeps the ground-goop state of a multiplayer session in step between a host and its clients,
 * using numbered operations. On the host, TickGoop sends the batched ops in paced datagrams of up
 * to 14 ops each. Clients receive these in HandleGoopOps and queue them, and DrainReceivedGoopOps
 * then runs them through ApplyGoopOp. MarkGoopOpApplied records which op ids are done, so the
 * client can notice gaps and mark holes that need repair. Repair requests from clients come back
 * through HandleGoopRequest and are merged into one record per peer slot. One replay job and one
 * settle job at a time then turn those records into datagrams on goopResendQueue, and each job
 * clears its record only if the same peer connection still holds the slot.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Dungeonator;
using FullSerializer;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each call runs in this order: flush queued log lines, check repair state, run the
        /// self-test and definition upkeep, apply up to one drain of received ops, and then send
        /// the host's batch if a flush is due. On a non-hosting instance the batch is never sent,
        /// and it is kept as it is.
        /// </summary>
        private void TickGoop()
        {
            // The tick counter goes up on every call and is stamped into every ops and settle
            // datagram built here.
            goopHostTick++;
            FlushGoopPendingLogLines();
            CheckGoopRepairResidual();
            MaybeRunGoopCellCaptureSelfTest();
            TickGoopDefinitions();
            if (pendingGoopOps.Count != 0)
            {
                DrainReceivedGoopOps();
            }
            // Returns unless the flush deadline has been set and has passed, or an earlier tick
            // already sent part of the batch. For example, goopFlushAt of -1 with goopBatchSent of
            // 0 returns at once, while a paced flush already in progress keeps going on later
            // ticks with no new deadline.
            if (!(goopFlushAt >= 0f && Time.unscaledTime >= goopFlushAt) && goopBatchSent <= 0) return;
            // Clearing the deadline here means a later flush needs either a new deadline or
            // leftover sent entries to start again.
            goopFlushAt = -1f;
            if (goopBatch.Count == 0)
            {
                goopBatchSent = 0;
                return;
            }
            if (hosting && sessionStarted)
            {
                int unsent = goopBatch.Count - goopBatchSent;
                // The proactive offer is limited to once every 2 seconds of unscaled time, so a
                // backlog that lasts does not send an offer on every tick.
                if (unsent > 512 && Time.unscaledTime - goopBaselineProactiveAt >= 2.0f)
                {
                    goopBaselineProactiveAt = Time.unscaledTime;
                    goopBaselineProactiveOffers++;
                    LogBoth("Goop backlog of " + unsent + " ops exceeds the journal (" + 512 + "): offering the real cells to every peer");
                    QueueGoopProactiveCutOffer();
                }
                // Two datagrams of at most 14 ops cap live sending at 28 ops per tick. For
                // example, with 40 unsent ops one tick sends 14 and 14 (goopBatchSent becomes 28),
                // and because goopBatchSent is then above zero the next tick sends the last 12.
                int floodBudget = 2;
                while (goopBatchSent < goopBatch.Count && floodBudget-- > 0)
                {
                    int count = Math.Min(14, goopBatch.Count - goopBatchSent);
                    // The sequence number is shared with the replay and settle datagrams, so every
                    // datagram the host builds gets a new, increasing number.
                    goopSequence++;
                    BroadcastWorldPacket(BuildGoopOps(goopBatch, goopBatchSent, count, goopSequence, false));
                    // Sent entries are set to null, which lets go of them while the unsent ops
                    // keep their indexes; goopBatchSent marks where reading starts again.
                    for (int sent = goopBatchSent; sent < goopBatchSent + count; sent++)
                    {
                        goopBatch[sent] = null;
                    }
                    goopBatchSent += count;
                }
                if (goopBatchSent > 0 && goopBatchSent < goopBatch.Count)
                {
                    goopLiveFlushPaced++;
                }
            }
            if (goopBatchSent >= goopBatch.Count)
            {
                goopBatch.Clear();
                goopBatchSent = 0;
                return;
            }
            // Compacts the list once at least 512 sent entries make up at least half of it. For
            // example, 1200 ops with 600 sent meets both tests, so 600 are removed and 600 remain
            // from index 0. Setting goopFlushAt to now is needed because goopBatchSent goes back
            // to 0, and without it the guard at the top would stop the next tick from sending the
            // rest.
            if (goopBatchSent >= 512 && goopBatchSent >= goopBatch.Count / 2)
            {
                goopBatch.RemoveRange(0, goopBatchSent);
                goopBatchSent = 0;
                goopFlushAt = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Copies ops from start to start+count into the shared scratch list, which is cleared on
        /// every call, and GoopWire.BuildOps encodes them with the sequence, the host tick and the
        /// replay flag.
        /// </summary>
        private byte[] BuildGoopOps(List<GoopOp> ops, int start, int count, uint sequence, bool replay)
        {
            List<GoopOpWire> wires = goopOpWireScratch;
            wires.Clear();
            for (int index = start; index < start + count; index++)
            {
                GoopOp op = ops[index];
                GoopOpWire wire = default(GoopOpWire);
                wire.opId = op.opId;
                wire.tick = op.tick;
                wire.definitionIndex = op.definitionIndex;
                wire.sourceCauseId = op.sourceCauseId;
                wire.suppressSplashes = op.suppressSplashes;
                wire.kind = op.op;
                wire.ax = op.ax;
                wire.ay = op.ay;
                wire.bx = op.bx;
                wire.by = op.by;
                wire.cx = op.cx;
                // Remaining lifespan is measured when the datagram is built, not when the op was
                // recorded, so ops that waited in the batch or journal go out with less time left.
                uint remaining = RemainingTicks(op.recordedAt, op.lifespanSeconds);
                // On a live send, an op with no time left is raised to 1 tick, because the client
                // settles any op that arrives with 0 remaining ticks without drawing it. Replays
                // keep the 0 so the client settles those ops.
                if (!replay && remaining == 0u)
                {
                    remaining = 1u;
                }
                wire.remainingTicks = remaining;
                wires.Add(wire);
            }
            return GoopWire.BuildOps(wires, sequence, goopHostTick, replay, WireRevision);
        }

        /// <summary>
        /// Converts the lifespan left to ticks at 50 per second, rounding up so any positive
        /// remainder gives at least 1. For example, 1.23 s gives 61.5, truncated to 61, plus 1 is
        /// 62. A float.MaxValue lifespan returns uint.MaxValue instead of a count.
        /// </summary>
        private uint RemainingTicks(float recordedAt, float lifespanSeconds)
        {
            // A float.MaxValue lifespan is a sentinel value, and finite lifespans are clamped
            // further down so their results stay below it.
            if (lifespanSeconds == float.MaxValue) return uint.MaxValue;
            // The remaining time is computed on BraveTime's scaled clock; zero or less counts as
            // expired and gives 0.
            float remainingSeconds = recordedAt + lifespanSeconds - BraveTime.ScaledTimeSinceStartup;
            if (remainingSeconds <= 0f) return 0u;
            double ticks = remainingSeconds * 50f;
            if (ticks >= ((double)uint.MaxValue) - 1.0) return uint.MaxValue - 1u;
            return ((uint)ticks) + 1u;
        }

        /// <summary>
        /// Only a client acts on this. Ops are parsed into the reused receivedGoopOps list, and a
        /// packet that fails to parse is counted, with only the first three such packets logged.
        /// </summary>
        private void HandleGoopOps(byte[] packet)
        {
            if (!IsClient) return;
            uint sequence;
            GoopWireError error;
            if (!GoopWire.TryReadOpsInto(packet, WireRevision, null, receivedGoopOps, out sequence, out error))
            {
                goopInvalidDrops++;
                if (goopInvalidDrops <= 3)
                {
                    LogBoth("Goop ops refused: " + error + " (len=" + packet.Length + ")");
                }
                return;
            }
            // Byte 11 of the packet carries the replay flag. Replay datagrams skip the staleness
            // filter and do not move appliedGoopSequence forward.
            bool replay = packet.Length > 11 && packet[11] == 1;
            if (!replay)
            {
                // The unsigned difference handles wraparound: 0 means a duplicate, and 2^31 or
                // more means an older datagram. For example, with 10 applied, an incoming 8 gives
                // 4294967294 and is dropped. With 0xFFFFFFFF applied, an incoming 2 gives 3 and is
                // accepted.
                uint behind = sequence - appliedGoopSequence;
                if (hasAppliedGoopSequence && (behind == 0u || behind >= 0x80000000u))
                {
                    goopStaleDatagramDrops++;
                    return;
                }
                appliedGoopSequence = sequence;
                hasAppliedGoopSequence = true;
            }
            // The pending queue is held to 512 by dropping its oldest entries so the whole new
            // packet fits. For example, 505 pending plus 14 received is an overflow of 7, so 7 are
            // dequeued.
            int overflow = pendingGoopOps.Count + receivedGoopOps.Count - 512;
            if (overflow > 0)
            {
                for (int drop = 0; drop < overflow; drop++)
                {
                    pendingGoopOps.Dequeue();
                }
                // Only the first overflow asks for a baseline; later overflows stay quiet while
                // goopSnapshotRequired is still set.
                if (!goopSnapshotRequired)
                {
                    goopSnapshotRequired = true;
                    RequestGoopBaseline("receive-capacity");
                }
            }
            // Every op in the packet gets the same admission time, and the drain later subtracts
            // it to measure how long the op waited in the queue.
            float admittedAt = BraveTime.ScaledTimeSinceStartup;
            for (int opIndex = 0; opIndex < receivedGoopOps.Count; opIndex++)
            {
                pendingGoopOps.Enqueue(new PendingGoopOp
                {
                    op = receivedGoopOps[opIndex],
                    replay = replay,
                    admittedAt = admittedAt
                });
            }
            goopOpsReceived += receivedGoopOps.Count;
        }

        /// <summary>
        /// Applies at most 56 queued ops per call. It stops early after an exception, or as soon as
        /// StaticReferenceManager.AllGoops grows past its count from the start of the call, and the
        /// rest of the queue waits for a later tick.
        /// </summary>
        private void DrainReceivedGoopOps()
        {
            int before = StaticReferenceManager.AllGoops != null ? StaticReferenceManager.AllGoops.Count : 0;
            float now = BraveTime.ScaledTimeSinceStartup;
            for (int opIndex = 0; opIndex < 56 && pendingGoopOps.Count != 0; opIndex++)
            {
                PendingGoopOp pending = pendingGoopOps.Dequeue();
                GoopOpWire op = pending.op;
                // An id above the next expected one opens a gap. For example, if 100 is expected
                // and op 104 arrives, the gap is 4: ids 100 to 103 are noted as unresolved unless
                // they were already applied, and a replay is requested.
                if (op.opId > goopNextExpectedOpId)
                {
                    ulong gap = op.opId - goopNextExpectedOpId;
                    goopGapDetected += gap;
                    // A gap wider than the applied window cannot be repaired op by op;
                    // ask for a fresh baseline as well.
                    int boundedGapIds = (int)Math.Min(gap, 512UL);
                    if (gap > 512UL)
                    {
                        goopSnapshotRequired = true;
                        RequestGoopBaseline("gap-capacity");
                    }
                    for (int gapOpIndex = 0; gapOpIndex < boundedGapIds; gapOpIndex++)
                    {
                        // Ids that arrived out of order and were already applied are not marked as
                        // holes.
                        ulong expected = goopNextExpectedOpId + (ulong)gapOpIndex;
                        if (!IsGoopOpApplied(expected))
                        {
                            NoteGoopUnresolved(expected, true);
                        }
                    }
                    RequestGoopReplay("gap");
                }
                // These branches only update per-kind receive counters; kinds other than 11, 12
                // and 13 that pass IsCellKind are counted as force-clears.
                if (GoopWire.IsCellKind(op.kind))
                {
                    if (op.kind == 11)
                    {
                        goopCellRecvAdd++;
                    }
                    else if (op.kind == 12)
                    {
                        goopCellRecvRemove++;
                    }
                    else if (op.kind == 13)
                    {
                        goopCellRecvIgnite++;
                    }
                    else
                    {
                        goopCellRecvForceClear++;
                    }
                }
                bool repairable;
                bool applied;
                bool faulted = false;
                // An exception thrown while applying is counted and treated as repairable, so the
                // op becomes a hole. Only the first three and every 50th after that are logged.
                try
                {
                    applied = ApplyGoopOp(op, pending.replay, out repairable, now - pending.admittedAt);
                }
                catch (Exception e)
                {
                    goopOpApplyFaults++;
                    if (goopOpApplyFaults <= 3L || goopOpApplyFaults % 50L == 0L)
                    {
                        LogBoth("Goop op apply fault: opId=" + op.opId + " def=" + op.definitionIndex + " kind=" + op.kind + " (" + e.GetType().Name + ": " + e.Message + ")");
                    }
                    applied = false;
                    faulted = true;
                    repairable = true;
                }
                // Only skipped ops marked repairable are recorded as holes. Duplicates, expired
                // ops and unknown kinds are skipped without being recorded.
                if (!applied)
                {
                    goopOpsSkipped++;
                    if (repairable)
                    {
                        NoteGoopUnresolved(op.opId, false);
                    }
                }
                else
                {
                    goopOpsApplied++;
                }
                // The expected id moves past the highest id seen, even when that op was skipped or
                // threw. This way lower ids that arrive later do not open a gap again.
                if (op.opId >= goopNextExpectedOpId)
                {
                    goopNextExpectedOpId = op.opId + 1;
                }
                if (faulted)
                {
                    // Stop draining after a fault; the remaining ops wait for the next tick.
                    break;
                }
                // A new goop object appeared, so draining stops here and the remaining ops are
                // applied on later ticks.
                if (StaticReferenceManager.AllGoops != null && StaticReferenceManager.AllGoops.Count > before)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Returns true only when the op was carried out. When it returns false, repairable tells
        /// the caller whether to record the id as a hole. The checks run in this order: duplicate,
        /// expiry, waiting on earlier state, force-clear, definition lookup, level load, manager
        /// lookup, and then the per-kind call.
        /// </summary>
        private bool ApplyGoopOp(GoopOpWire op, bool replay, out bool repairable, float queueDwell = 0f)
        {
            repairable = false;
            // A duplicate is logged only when its id is still listed as a hole, with at most 8
            // such logs in total; it is never repairable.
            if (IsGoopOpApplied(op.opId))
            {
                goopReplayDuplicates++;
                if (goopUnresolvedOpIds.Contains(op.opId) && goopUnresolvedDuplicateLogs < 8L)
                {
                    goopUnresolvedDuplicateLogs++;
                    LogBoth("Goop replay duplicate for a hole: opId=" + op.opId + " cut=" + GoopCut() + " appliedMax=" + goopCutApplied + " appliedPrefix=" + appliedGoopOpPrefix + " appliedWindow=" + appliedGoopOpIds.Count + " holes=" + goopUnresolvedOpIds.Count + " replay=" + replay + " (n=" + goopUnresolvedDuplicateLogs + ")");
                }
                return false;
            }
            // Creation ops are the non-eternal kinds 0 to 3 and the cell add, kind 11. Only these
            // are checked against queue wait time and aged after being applied.
            bool constructedCreation = !op.Eternal && (op.kind <= 3 || op.kind == 11);
            // An op whose lifespan already ran out is settled without being applied.
            if (op.remainingTicks == 0u || constructedCreation && queueDwell >= op.remainingTicks / 50f)
            {
                // For example, an op with 100 remaining ticks (2 s) that waited 2.5 s in the queue
                // is expired. Marking it applied makes any later replay of the same id count as a
                // duplicate.
                goopExpiredReplayRejects++;
                goopExpiredDistinctIds++;
                SettleGoopOp(op.opId);
                MarkGoopOpApplied(op.opId);
                return false;
            }
            // Ops that depend on earlier state wait while a baseline is pending
            // or an older op is still unresolved.
            bool dependent = op.kind >= 4 && op.kind <= 10 || op.kind == 12 || op.kind == 14;
            if (dependent)
            {
                if (goopSnapshotRequired || clientGoopBaselinePhase != 0)
                {
                    repairable = true;
                    return false;
                }
                // Any hole with a lower id blocks this op, and the op itself becomes repairable.
                // For example, with holes {40}, a kind 4 op with id 45 waits, while a kind 4 op
                // with id 38 goes ahead.
                for (int unresolved = 0; unresolved < goopUnresolvedOpIds.Count; unresolved++)
                {
                    if (goopUnresolvedOpIds[unresolved] < op.opId)
                    {
                        repairable = true;
                        return false;
                    }
                }
            }
            // Force-clear, kind 14, needs no definition or manager, so it is handled before those
            // lookups. During a level load it is recorded as a hole so it can be repaired later.
            if (op.kind == 14)
            {
                if (GameManager.Instance != null && GameManager.Instance.IsLoadingLevel)
                {
                    goopOpsDeferredWhileLoading++;
                    goopDeferredPrompt = true;
                    NoteGoopUnresolved(op.opId, true);
                    repairable = true;
                    return false;
                }
                // The adapter flag and the current op id are saved and restored in the finally
                // block, so they go back to their earlier values on success, on a false result and
                // on an exception.
                bool priorReplayAdapter = applyingNetworkGoop;
                ulong priorReplayOp = goopApplyingOpId;
                applyingNetworkGoop = true;
                goopApplyingOpId = op.opId;
                try
                {
                    if (!GoopReplayCellForceClear((int)op.ax, (int)op.ay))
                    {
                        goopCellFaults++;
                        repairable = true;
                        return false;
                    }
                }
                catch (Exception e)
                {
                    goopCellFaults++;
                    LogBoth("Goop force-clear replay fault: " + e.GetType().Name + ": " + e.Message);
                    repairable = true;
                    return false;
                }
                finally
                {
                    applyingNetworkGoop = priorReplayAdapter;
                    goopApplyingOpId = priorReplayOp;
                }
                goopCellAppliedForceClear++;
                goopCellInjectedForceClearApplied++;
                MarkGoopOpApplied(op.opId);
                return true;
            }
            // An unknown definition index asks for a replay and notes that definitions are needed;
            // the warning is logged at most once every 5 seconds of unscaled time.
            GoopDefinition definition = GoopDefinitionByIndex(op.definitionIndex);
            if (definition == null)
            {
                repairable = true;
                RequestGoopReplay("definition");
                goopUnknownDefinitions++;
                NoteGoopDefinitionNeed();
                if (Time.unscaledTime - goopDiagAt > 5f)
                {
                    goopDiagAt = Time.unscaledTime;
                    LogBoth("Unknown goop definition index " + op.definitionIndex + " (total=" + goopUnknownDefinitions + ")");
                }
                if (GoopWire.IsCellKind(op.kind))
                {
                    goopCellRefused++;
                }
                return false;
            }
            // The level-load check comes after the definition lookup, so ops with an unknown
            // definition are refused even during a load.
            if (GameManager.Instance != null && GameManager.Instance.IsLoadingLevel)
            {
                goopOpsDeferredWhileLoading++;
                goopDeferredPrompt = true;
                NoteGoopUnresolved(op.opId, true);
                repairable = true;
                return false;
            }
            DeadlyDeadlyGoopManager manager = DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(definition);
            if (manager == null)
            {
                goopMissingManagerRejects++;
                if (GoopWire.IsCellKind(op.kind))
                {
                    goopCellRefused++;
                }
                repairable = true;
                return false;
            }
            // Three flags are set only for the manager call and are restored in the finally block,
            // including on the early returns from the cell branches.
            bool priorGoopNetworkAdapter = applyingNetworkGoop;
            ulong priorGoopApplyingOp = goopApplyingOpId;
            bool priorGoopApplyingCreation = goopApplyingCreation;
            applyingNetworkGoop = true;
            goopApplyingOpId = op.opId;
            goopApplyingCreation = op.kind <= 3 || op.kind == 11;
            int cause;
            try
            {
                if (op.causeFormUnknown) goopCauseFormUnknowns++;
                // sourceCauseId is passed as an int cause, and any value other than -1 is counted
                // as a source-cause replay.
                cause = (int)op.sourceCauseId;
                if (cause != -1) goopSourceCauseReplays++;
                // Kinds 0 to 10 map directly to manager calls. ax and ay always form the first
                // point. bx is the second argument of the circle and ring calls, and by is a
                // further argument for the ring. The line and rect kinds use bx and by as a second
                // point, and the line kinds also pass cx.
                if (op.kind == 0)
                {
                    manager.AddGoopCircle(new Vector2(op.ax, op.ay), op.bx, cause, op.suppressSplashes, -1);
                }
                else if (op.kind == 1)
                {
                    manager.AddGoopRing(new Vector2(op.ax, op.ay), op.bx, op.by, cause, op.suppressSplashes, -1);
                }
                else if (op.kind == 2)
                {
                    manager.AddGoopLine(new Vector2(op.ax, op.ay), new Vector2(op.bx, op.by), op.cx);
                }
                else if (op.kind == 3)
                {
                    manager.AddGoopRect(new Vector2(op.ax, op.ay), new Vector2(op.bx, op.by));
                }
                else if (op.kind == 4)
                {
                    manager.RemoveGoopCircle(new Vector2(op.ax, op.ay), op.bx);
                }
                else if (op.kind == 5)
                {
                    manager.IgniteGoopCircle(new Vector2(op.ax, op.ay), op.bx);
                }
                else if (op.kind == 6)
                {
                    manager.FreezeGoopCircle(new Vector2(op.ax, op.ay), op.bx);
                }
                else if (op.kind == 7)
                {
                    manager.ElectrifyGoopCircle(new Vector2(op.ax, op.ay), op.bx);
                }
                else if (op.kind == 8)
                {
                    manager.IgniteGoopLine(new Vector2(op.ax, op.ay), new Vector2(op.bx, op.by), op.cx);
                }
                else if (op.kind == 9)
                {
                    manager.FreezeGoopLine(new Vector2(op.ax, op.ay), new Vector2(op.bx, op.by), op.cx);
                }
                else if (op.kind == 10)
                {
                    manager.ElectrifyGoopLine(new Vector2(op.ax, op.ay), new Vector2(op.bx, op.by), op.cx);
                }
                else if (op.kind == 11)
                {
                    if (!GoopReplayCellAdd(manager, new IntVector2((int)op.ax, (int)op.ay), op.bx))
                    {
                        goopCellFaults++;
                        repairable = true;
                        return false;
                    }
                }
                else if (op.kind == 12)
                {
                    if (!GoopReplayCellRemove(manager, new IntVector2((int)op.ax, (int)op.ay)))
                    {
                        goopCellFaults++;
                        repairable = true;
                        return false;
                    }
                }
                else if (op.kind == 13)
                {
                    if (!GoopReplayCellIgnite(manager, new IntVector2((int)op.ax, (int)op.ay)))
                    {
                        goopCellFaults++;
                        repairable = true;
                        return false;
                    }
                }
                else
                {
                    goopUnknownOpKindRejects++;
                    return false;
                }
            }
            finally
            {
                applyingNetworkGoop = priorGoopNetworkAdapter;
                goopApplyingOpId = priorGoopApplyingOp;
                goopApplyingCreation = priorGoopApplyingCreation;
            }
            // The op is marked applied only after its manager call finishes without error.
            MarkGoopOpApplied(op.opId);
            if (op.kind == 11)
            {
                goopCellAppliedAdd++;
            }
            else if (op.kind == 12)
            {
                goopCellAppliedRemove++;
                bool stillPresent;
                bool removeState;
                // After a remove, the verified counter goes up only if the native state can be
                // read and the cell is gone. After an ignite, both flags that GoopNativeCellState
                // returns must be true.
                if (GoopNativeCellState(manager, new IntVector2((int)op.ax, (int)op.ay), out stillPresent, out removeState) && !stillPresent)
                {
                    goopCellInjectedRemoveVerified++;
                }
            }
            else if (op.kind == 13)
            {
                goopCellAppliedIgnite++;
                bool containsValid;
                bool ignitedWaveVerified;
                if (GoopNativeCellState(manager, new IntVector2((int)op.ax, (int)op.ay), out containsValid, out ignitedWaveVerified) && containsValid && ignitedWaveVerified)
                {
                    goopCellInjectedIgniteVerified++;
                }
            }
            // Creation ops are aged only if they were replayed or waited in the queue, so a live
            // op applied at once keeps its full lifespan.
            if (constructedCreation && (replay || queueDwell > 0f))
            {
                GoopAgeReplayedOp(definition, manager, op, replay, queueDwell);
            }
            return true;
        }

        /// <summary>
        /// Works out how long the goop should already have existed and ages its cells by that much.
        /// For example, lifespan 10 and fade 2 give a total of 12. A replay with 300 remaining
        /// ticks (6 s) has a host-side age of 6, and with a queue wait of 0.4 the cells are aged
        /// 6.4 s.
        /// </summary>
        private void GoopAgeReplayedOp(GoopDefinition definition, DeadlyDeadlyGoopManager manager, GoopOpWire op, bool replay, float queueDwell)
        {
            // Definitions that do not use a lifespan are never aged.
            if (definition == null || manager == null || !definition.usesLifespan) return;
            float total = definition.lifespan + definition.fadePeriod;
            float elapsed = Math.Max(0f, queueDwell);
            if (replay)
            {
                // A replayed op has already aged on the host by its lost lifespan.
                float sourceElapsed = total - (op.remainingTicks / 50f);
                // A host-side age under 0.5 s is ignored, as is one at or past the total. A
                // sentinel remaining count makes the age negative, so it is ignored too.
                if (sourceElapsed >= 0.5f && sourceElapsed < total)
                {
                    elapsed += sourceElapsed;
                }
            }
            // Nothing is done when the total age is zero, or when it reaches the full lifespan
            // plus fade.
            if (elapsed <= 0f || elapsed >= total) return;
            int aged = GoopNativeAgeCells(manager, op, elapsed, definition.lifespan);
            if (aged <= 0) return;
            goopReplayAgedCells += aged;
            goopReplayAgedOps++;
            if (goopReplayAgedOps <= 3L || goopReplayAgedOps % 50L == 0L)
            {
                LogBoth("Goop replay aged " + aged + " cells by " + elapsed.ToString("F2") + "s (opId=" + op.opId + " kind=" + op.kind + " remaining=" + op.remainingTicks + ")");
            }
        }

        /// <summary>
        /// Applied ids are kept in two parts: every id up to appliedGoopOpPrefix counts as applied,
        /// and ids above it are looked up in the window. An id dropped from the window and still
        /// above the prefix reports as not applied.
        /// </summary>
        private bool IsGoopOpApplied(ulong opId)
        {
            if (opId <= appliedGoopOpPrefix)
            {
                return true;
            }
            return appliedGoopOpIds.Contains(opId);
        }

        /// <summary>
        /// goopCutApplied keeps the highest id applied. Settling an id also clears its hole and its
        /// pending ask, and clearing the last hole calls GoopRepairSettled.
        /// </summary>
        private void MarkGoopOpApplied(ulong opId)
        {
            if (opId > goopCutApplied)
            {
                goopCutApplied = opId;
            }
            if (goopUnresolvedOpIds.Count > 0 && goopUnresolvedOpIds.Remove(opId))
            {
                goopUnresolvedAsks.Remove(opId);
                if (goopUnresolvedOpIds.Count == 0)
                {
                    GoopRepairSettled();
                }
            }
            if (opId <= appliedGoopOpPrefix)
            {
                return;
            }
            appliedGoopOpIds.Add(opId);
            appliedGoopOpOrder.Enqueue(opId);
            // The window keeps at most 512 ids above the prefix, and the oldest inserted id is
            // evicted first.
            if (appliedGoopOpOrder.Count > 512)
            {
                appliedGoopOpIds.Remove(appliedGoopOpOrder.Dequeue());
            }
            // The prefix moves up over every run of consecutive ids. For example, with prefix 5
            // and {7} in the window, marking 6 folds both 6 and 7 in, so the prefix becomes 7.
            while (appliedGoopOpIds.Remove(appliedGoopOpPrefix + 1u))
            {
                appliedGoopOpPrefix++;
            }
        }

        /// <summary>
        /// Only the host handles requests, and only from a peer with a slot above 0. Bit 4 of want
        /// asks for definitions, bit 2 for a baseline and bit 1 for a replay. Only requests that
        /// reach the end of the method are timed.
        /// </summary>
        private void HandleGoopRequest(byte[] packet, Peer connection)
        {
            long handlerStartTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
            if (!hosting || connection == null || connection.assignedSlot <= 0) return;
            ushort floor;
            uint cut;
            byte want;
            GoopWireError error;
            if (!GoopWire.TryReadRequest(packet, WireRevision, out floor, out cut, out want, out error))
            {
                goopInvalidDrops++;
                return;
            }
            goopRequestsReceived++;
            bool canOpenTransfers = CanOpenBaselineTransfers(connection);
            // throttledNow makes sure the throttle counters go up at most once per request, even
            // if both the baseline path and the replay path hit the throttle.
            bool throttledNow = false;
            if (verboseLogs)
            {
                EnqueueGoopLogLine("Goop request: cut=" + cut + " want=" + want + " inFlight=" + (canOpenTransfers ? 0 : 1) + " floor=" + floor);
            }
            // The settle job later uses this as the first id to settle. It is computed in ulong,
            // so a cut of uint.MaxValue does not wrap around.
            connection.goopBandFirst = cut + 1UL;
            // The definitions bit only sets a resend flag when definitions exist; on its own it
            // queues no per-slot work.
            bool wantsDefinitions = (want & 4) != 0 && goopDefinitions.Count > 0;
            if (wantsDefinitions)
            {
                goopDefinitionResendPending = true;
            }
            bool hasBaseline = false;
            bool freshCut = false;
            bool hasSettle = false;
            if ((want & 2) != 0)
            {
                if (!canOpenTransfers)
                {
                    if (!throttledNow)
                    {
                        goopFreshBaselineThrottled++;
                        goopFreshBaselineInFlight++;
                        throttledNow = true;
                    }
                }
                else if (goopNativeAdapterReady)
                {
                    connection.goopFreshBaselineAt = Time.unscaledTime;
                    hasBaseline = true;
                }
                else
                {
                    goopBaselineRequestsUnserved++;
                }
            }
            bool hasReplay = (want & 1) != 0;
            if (hasReplay)
            {
                // The replay can be covered when the journal is empty or its first id is no higher
                // than cut+1. For example, with cut 100, a journal starting at 101 is enough. One
                // starting at 150 leaves ids 101 to 149 unsendable, so a baseline with settle
                // markers is sent instead.
                bool replayCoverageAvailable = goopJournal.Count == 0 || goopJournal[0].opId <= cut + 1UL;
                if (!replayCoverageAvailable)
                {
                    // The journal no longer reaches back to this cut: serve a fresh
                    // baseline plus settle markers instead of a replay.
                    goopUncoverableCuts++;
                    if (!goopNativeAdapterReady)
                    {
                        goopBaselineRequestsUnserved++;
                        // If the native adapter is not ready, or a transfer cannot open right now,
                        // nothing is queued for this request and the client has to ask again.
                        return;
                    }
                    if (!canOpenTransfers)
                    {
                        if (!throttledNow)
                        {
                            goopFreshBaselineThrottled++;
                            goopFreshBaselineInFlight++;
                            throttledNow = true;
                        }
                        return;
                    }
                    connection.goopFreshBaselineAt = Time.unscaledTime;
                    hasBaseline = true;
                    freshCut = true;
                    hasSettle = true;
                    hasReplay = false;
                }
            }
            if (hasBaseline || hasReplay || hasSettle)
            {
                NoteGoopHostRequest(connection, floor, cut, want, hasBaseline, freshCut, hasSettle, hasReplay);
            }
            long duration = System.Diagnostics.Stopwatch.GetTimestamp() - handlerStartTimestamp;
            goopHostHandlerTicks += duration;
            goopHostHandlerCount++;
            if (duration > goopHostHandlerMaxTicks) goopHostHandlerMaxTicks = duration;
        }

        /// <summary>
        /// Merges a request into that slot's single record, and starts a new record when the stored
        /// peer is a different connection. The want bits are ORed together and the service flags
        /// stay set once raised.
        /// </summary>
        private void NoteGoopHostRequest(
            Peer connection,
            ushort floor,
            uint cut,
            byte want,
            bool hasBaseline,
            bool freshCut,
            bool hasSettle,
            bool hasReplay)
        {
            int slot = connection.assignedSlot;
            if (slot <= 0 || slot >= goopHostRequests.Length) return;
            GoopHostRequestWork work = goopHostRequests[slot];
            if (work.peer != connection)
            {
                work = default(GoopHostRequestWork);
                work.peer = connection;
                work.slot = slot;
                work.incarnation = connection.incarnationId;
                work.firstAt = Time.unscaledTime;
                work.cut = cut;
                work.floor = floor;
            }
            work.lastAt = Time.unscaledTime;
            work.arrivals++;
            work.floor = floor;
            work.bandFirst = connection.goopBandFirst;
            // For example, with a replay pending from cut 80, a new replay request at cut 95 keeps
            // 80, so one replay covers both requests. A request without a replay only raises the
            // cut while no replay is pending.
            if (hasReplay)
            {
                // A pending replay keeps the oldest requested cut.
                work.cut = work.hasReplay ? Math.Min(work.cut, cut) : cut;
            }
            else if (!work.hasReplay && cut > work.cut)
            {
                work.cut = cut;
            }
            work.want = (byte)(((work.want | want)));
            work.hasBaseline = work.hasBaseline || hasBaseline;
            work.freshCut = work.freshCut || freshCut;
            work.hasSettle = work.hasSettle || hasSettle;
            work.hasReplay = work.hasReplay || hasReplay;
            goopHostRequests[slot] = work;
            goopHostRequestQueued++;
        }

        /// <summary>
        /// Clears only the service flags named in the call. The record is reset once no baseline,
        /// replay or settle work is left on it.
        /// </summary>
        private void ConsumeGoopHostRequest(int slot, bool baseline, bool replay, bool settle)
        {
            if (slot <= 0 || slot >= goopHostRequests.Length) return;
            GoopHostRequestWork work = goopHostRequests[slot];
            if (work.peer == null) return;
            if (baseline) work.hasBaseline = false;
            if (replay) work.hasReplay = false;
            if (settle) work.hasSettle = false;
            if (!work.hasBaseline && !work.hasReplay && !work.hasSettle)
            {
                goopHostRequests[slot] = default(GoopHostRequestWork);
                goopHostRequestHandled++;
            }
            else goopHostRequests[slot] = work;
        }

        private void ClearGoopHostRequestSlots()
        {
            for (int slot = 0; slot < goopHostRequests.Length; slot++)
            {
                goopHostRequests[slot] = default(GoopHostRequestWork);
            }
        }

        /// <summary>
        /// Lines go into a bounded queue of 64, dropping the oldest, so request handling only adds
        /// strings. TickGoop writes at most 8 of them per call.
        /// </summary>
        private void EnqueueGoopLogLine(string line)
        {
            if (goopPendingLogLines.Count >= 64)
            {
                goopPendingLogLines.Dequeue();
                goopLogRingDrops++;
            }
            goopPendingLogLines.Enqueue(line);
        }

        private void FlushGoopPendingLogLines()
        {
            int flushed = 0;
            while (flushed < 8 && goopPendingLogLines.Count > 0)
            {
                LogBoth(goopPendingLogLines.Dequeue());
                flushed++;
            }
        }

        /// <summary>
        /// Only one replay job runs at a time. Slots are scanned from 1 upward, and the first slot
        /// with valid replay work starts a job and returns true. Stale peers and floor mismatches
        /// are dropped along the way.
        /// </summary>
        private bool StartGoopReplayJob()
        {
            if (goopReplayJobActive) return false;
            for (int slot = 1; slot < goopHostRequests.Length; slot++)
            {
                GoopHostRequestWork work = goopHostRequests[slot];
                if (work.peer == null || !work.hasReplay) continue;
                Peer connection = FindPeerBySlot(slot);
                // A slot whose current peer is missing, is a different object, or has a different
                // incarnation is treated as stale, and its record is cleared.
                if (connection == null || connection != work.peer || connection.incarnationId != work.incarnation)
                {
                    goopHostRequests[slot] = default(GoopHostRequestWork);
                    goopHostRequestStale++;
                    continue;
                }
                if (work.floor != (ushort)GoopTransferFloor)
                {
                    goopHostRequests[slot] = default(GoopHostRequestWork);
                    goopHostRequestFloorDrops++;
                    continue;
                }
                // The journal no longer covers this cut: reroute to a fresh
                // baseline with settle markers instead of replay.
                if (goopJournal.Count != 0 && goopJournal[0].opId > work.cut + 1UL)
                {
                    work.hasReplay = false;
                    work.hasBaseline = true;
                    work.freshCut = true;
                    work.hasSettle = true;
                    goopHostRequests[slot] = work;
                    goopUncoverableReroutes++;
                    continue;
                }
                var commands = new List<GoopOp>();
                ulong first = 0UL;
                ulong last = 0UL;
                long eternalReplayZeroMarkers = 0L;
                for (int i = 0; i < goopJournal.Count; i++)
                {
                    GoopOp op = goopJournal[i];
                    if (op.opId > work.cut)
                    {
                        // Expired ops are still sent; they are counted as settle markers.
                        if (op.op != 4
                            && RemainingTicks(op.recordedAt, op.lifespanSeconds) == 0u)
                        {
                            // Ops with no time left, other than kind 4, are counted as settle
                            // markers. They are built with the replay flag, so their 0 remaining
                            // ticks reach the client unchanged, and the client settles and marks
                            // them applied without drawing them.
                            goopExpiredReplayMarkers++;
                            eternalReplayZeroMarkers++;
                            if (first == 0UL) first = op.opId;
                            last = op.opId;
                        }
                        commands.Add(op);
                    }
                }
                // With nothing after the cut, the replay part is consumed at once and the scan
                // moves on to later slots.
                if (commands.Count == 0)
                {
                    ConsumeGoopHostRequest(slot, false, true, false);
                    continue;
                }
                // The job keeps its own command list and a snapshot of the slot, peer and
                // incarnation, so later changes to the journal or the slot do not change what is
                // sent.
                goopReplayJobActive = true;
                goopReplayJobSlot = slot;
                goopReplayJobPeer = work.peer;
                goopReplayJobIncarnation = work.incarnation;
                goopReplayJobFloor = work.floor;
                goopReplayJobCut = work.cut;
                goopReplayJobValid = commands;
                goopReplayJobIndex = 0;
                goopReplayJobs++;
                LogBoth("Goop journal resend queued: " + commands.Count + " ops after cut " + work.cut + " for slot " + slot + " (floor " + work.floor + ")"
                    + (eternalReplayZeroMarkers > 0L
                        ? ", " + eternalReplayZeroMarkers + " of them settle markers for ids " + first + ".." + last + " (journal " + goopJournal[0].opId + ".." + goopJournal[goopJournal.Count - 1].opId + ")"
                        : ""));
                return true;
            }
            return false;
        }

        /// <summary>
        /// slots is the number of datagrams this call may add, and each chunk of up to 14 ops uses
        /// one. The budget left over is returned to the caller. A job finishes only when an
        /// iteration finds no ops left, which needs a spare slot. For example, 30 ops with a budget
        /// of 2 sends 14 and 14, and a later call sends 2 and then finishes if it has budget for
        /// another iteration.
        /// </summary>
        private int BuildGoopReplayDatagrams(int slots)
        {
            while (slots > 0 && goopReplayJobActive)
            {
                int count = Math.Min(14, goopReplayJobValid.Count - goopReplayJobIndex);
                if (count <= 0)
                {
                    FinishGoopReplayJob();
                    break;
                }
                goopSequence++;
                goopResendQueue.Enqueue(BuildGoopOps(goopReplayJobValid, goopReplayJobIndex, count, goopSequence, true));
                goopReplayJobIndex += count;
                goopReplayBuilt++;
                slots--;
            }
            return slots;
        }

        /// <summary>
        /// Ownership is checked before the job state is cleared. The replay flag is consumed only
        /// if the same connection still holds the slot; otherwise the job is counted as stale and
        /// the record is left alone.
        /// </summary>
        private void FinishGoopReplayJob()
        {
            int slot = goopReplayJobSlot;
            bool owned = GoopResendJobSlotOwned(slot, goopReplayJobPeer, goopReplayJobIncarnation);
            goopReplayJobActive = false;
            goopReplayJobValid = null;
            goopReplayJobPeer = null;
            goopReplayJobIncarnation = System.Guid.Empty;
            if (owned)
            {
                ConsumeGoopHostRequest(slot, false, true, false);
            }
            else
            {
                if (slot > 0)
                {
                    goopHostRequestStale++;
                }
            }
        }

        /// <summary>
        /// Settles the ids from the peer's bandFirst up to one below the journal's first id, which
        /// are ids the journal can no longer replay. The host check and the empty-journal check
        /// return false for the whole scan, so the pending request waits.
        /// </summary>
        private bool StartGoopSettleJob()
        {
            if (goopSettleJobActive) return false;
            for (int slot = 1; slot < goopHostRequests.Length; slot++)
            {
                GoopHostRequestWork work = goopHostRequests[slot];
                if (work.peer == null || !work.hasSettle) continue;
                Peer connection = FindPeerBySlot(slot);
                if (connection == null || connection != work.peer || connection.incarnationId != work.incarnation)
                {
                    goopHostRequests[slot] = default(GoopHostRequestWork);
                    goopHostRequestStale++;
                    continue;
                }
                if (!hosting || goopJournal.Count == 0) return false;
                ulong first = work.bandFirst;
                // A bandFirst of 0 (unset), or a journal starting at id 0, leaves nothing to
                // settle, so the settle part is consumed.
                if (first == 0UL || goopJournal[0].opId == 0UL)
                {
                    ConsumeGoopHostRequest(slot, false, false, true);
                    continue;
                }
                ulong last = goopJournal[0].opId - 1UL;
                if (last < first)
                {
                    ConsumeGoopHostRequest(slot, false, false, true);
                    continue;
                }
                // The band is capped at 512 ids. For example, bandFirst 101 with a journal
                // starting at 150 gives ids 101 to 149, a span of 49. A span of 2000 sends only
                // the first 512 and increments the clamp counter.
                ulong span = last - first + 1UL;
                int count = span > 512UL ? 512 : (int)span;
                if (span > 512UL) goopSettleBandClamped++;
                goopSettleJobActive = true;
                goopSettleJobSlot = slot;
                goopSettleJobPeer = work.peer;
                goopSettleJobIncarnation = work.incarnation;
                goopSettleJobFirst = first;
                goopSettleJobCount = count;
                goopSettleJobSent = 0;
                goopSettleJobSpan = span;
                goopSettleJobJournalFirst = goopJournal[0].opId;
                goopSettleJobs++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each datagram carries up to 14 consecutive marker ids starting at first+sent. The budget
        /// and finishing rules are the same as for replay building, including needing a spare slot
        /// to finish.
        /// </summary>
        private int BuildGoopSettleDatagrams(int slots)
        {
            while (slots > 0 && goopSettleJobActive)
            {
                int count = goopSettleJobCount - goopSettleJobSent;
                if (count <= 0)
                {
                    FinishGoopSettleJob();
                    break;
                }
                if (count > 14) count = 14;
                goopSequence++;
                goopResendQueue.Enqueue(
                    GoopWire.BuildSettleMarkers(
                        goopSettleJobFirst + (ulong)goopSettleJobSent,
                        count,
                        goopSequence,
                        goopHostTick,
                        WireRevision));
                goopSettleJobSent += count;
                goopSettleMarkersBuilt += count;
                slots--;
            }
            return slots;
        }

        /// <summary>
        /// The sent count and the log entry are recorded whether or not the slot is still owned;
        /// only consuming the settle flag depends on ownership.
        /// </summary>
        private void FinishGoopSettleJob()
        {
            int slot = goopSettleJobSlot;
            bool owned = GoopResendJobSlotOwned(slot, goopSettleJobPeer, goopSettleJobIncarnation);
            ulong first = goopSettleJobFirst;
            int count = goopSettleJobCount;
            ulong span = goopSettleJobSpan;
            ulong journalFirst = goopSettleJobJournalFirst;
            goopSettleJobActive = false;
            goopSettleJobPeer = null;
            goopSettleJobIncarnation = System.Guid.Empty;
            goopSettleMarkersSent += count;
            LogBoth("Goop settle band sent: ids " + first + ".." + (first + (ulong)count - 1UL)
                + " (" + count + " of " + span + ") for slot " + slot
                + ", journalFirst=" + journalFirst);
            if (owned)
            {
                ConsumeGoopHostRequest(slot, false, false, true);
            }
            else
            {
                if (slot > 0)
                {
                    goopHostRequestStale++;
                }
            }
        }

        /// <summary>
        /// True only for a positive slot and a non-null peer, where the slot's current peer is that
        /// same object with the same incarnation. A reconnect into the same slot therefore does not
        /// count as owning the job.
        /// </summary>
        private bool GoopResendJobSlotOwned(int slot, Peer peer, System.Guid incarnation)
        {
            if (slot <= 0 || peer == null) return false;
            Peer peerForSlot = FindPeerBySlot(slot);
            return peerForSlot != null && peerForSlot == peer
                && peerForSlot.incarnationId == incarnation;
        }
    }
}
