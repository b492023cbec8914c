/*
 * Builds the host's goop baseline snapshot as a resumable job spread across frames. The tick runs
 * a stage machine that goes Idle, Collect, Prepare, Encode, Finalize and back to Idle. Select
 * picks a valid per-slot request or the proactive offer, and StartGoopCutJob either reopens the
 * retained datagram sequence or sets up fresh staging lists. Collect reads native cells per
 * manager in bounded batches while NoteGoopCutManagerOp records op ids that land during the read,
 * so an overlapped manager is re-read. Prepare groups cells into chunks, Encode turns each chunk
 * into hashed datagrams, and Finalize validates, retains and opens transfers; any failed check
 * goes through AbandonGoopBaselineCut, which clears all job state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using UnityCursor = global::UnityEngine.Cursor;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Drives the cut job for one frame. With force set, the pending-work, governor-credit and
        /// time-budget checks are all skipped, so the loop runs until the job reaches Idle within
        /// the frame.
        /// </summary>
        private void TickGoopBaselineCutImpl(bool force)
        {
            if (!hosting)
            {
                // Losing host status drops any job already in flight; its staged data is
                // meaningless without a host.
                if (goopCutStage != GoopCutStageIdle) AbandonGoopBaselineCut("host-stop");
                return;
            }
            // Converts Stopwatch ticks to milliseconds so the governor can report how much send
            // credit remains at this moment.
            double nowMs = Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
            double sendMs = workGovernor.RemainingMsAt(nowMs);
            // A stage that waits too long for governor credit takes a deliberate
            // grant even when the rest of the bulk window is occupied.  The wait is
            // counted (goopCutStarvedGrants) so starvation is observable, not hidden.
            bool starved = goopCutWaitingSince > 0f
                && (Time.unscaledTime - goopCutWaitingSince) * 1000f >= GoopCutStarvationMs;
            // Only an idle job picks new work; a job already in progress simply continues below.
            if (goopCutStage == GoopCutStageIdle)
            {
                if (!force)
                {
                    if (!GoopBaselineCutHasPendingWork()) return;
                    if (sendMs <= 0 && !starved)
                    {
                        // The wait start is stamped only on the first deferred frame, so
                        // starvation is measured from the first refusal rather than the latest
                        // one.
                        if (goopCutWaitingSince == 0f) goopCutWaitingSince = Time.unscaledTime;
                        goopCutDeferredFrames++;
                        return;
                    }
                    // A starvation grant is counted only when it actually overrides a lack of
                    // credit.
                    if (starved) goopCutStarvedGrants++;
                }
                // Select can satisfy requests without starting a job (reuse or throttle), in which
                // case the stage stays Idle and it returns false.
                if (!GoopBaselineCutSelect())
                {
                    // Idle is the ordinary quiet state, not a starvation wait.
                    goopCutWaitingSince = 0f;
                    return;
                }
            }
            float t0 = Time.realtimeSinceStartup;
            // Each pass runs one step, and each step either does a bounded slice of work or
            // changes the stage. An abandon inside a step sets Idle, which ends the loop.
            while (goopCutStage != GoopCutStageIdle)
            {
                if (goopCutStage == GoopCutStageCollect) GoopBaselineCutCollectStep();
                else if (goopCutStage == GoopCutStagePrepare) GoopBaselineCutPrepareStep();
                else if (goopCutStage == GoopCutStageEncode) GoopBaselineCutEncodeStep();
                else if (goopCutStage == GoopCutStageFinalize) GoopBaselineCutFinalizeStep();
                else { goopCutStage = GoopCutStageIdle; }
                if (!force)
                {
                    float elapsed = (Time.realtimeSinceStartup - t0) * 1000.0f;
                    // Example: a step ending 3.4 ms after t0 counts an overshoot and stops; one
                    // ending at 2.1 ms just stops; at 1.5 ms the loop continues unless there is no
                    // credit and no starvation grant.
                    if (elapsed >= 3f) { goopCutBudgetOvershoots++; break; }
                    if (elapsed >= 2f) break;
                    if (sendMs <= 0 && !starved) { goopCutDeferredFrames++; break; }
                }
            }
            goopCutFrames++;
            // While the job is unfinished, this frame becomes the start of the next wait; once
            // Idle, the marker is cleared so quiet frames never look starved.
            goopCutWaitingSince = goopCutStage == GoopCutStageIdle ? 0f : Time.unscaledTime;
        }
        /// <summary>
        /// Records a one-shot offer to cut a baseline with no requester. It is ignored while an
        /// offer is already pending or a job is running. The current floor is captured so Select
        /// can drop the offer if the floor changes before it is served.
        /// </summary>
        private void QueueGoopProactiveCutOffer()
        {
            if (!hosting) return;
            if (goopProactiveCutPending || goopCutStage != GoopCutStageIdle) return;
            goopProactiveCutPending = true;
            goopProactiveCutAt = Time.unscaledTime;
            goopProactiveCutFloor = GoopTransferFloor;
        }
        /// <summary>
        /// Expires old transfers using a timestamp in seconds, then scans request slots from 1
        /// upward; slot 0 is used for the proactive offer. Slot requests are served before the
        /// proactive offer.
        /// </summary>
        private bool GoopBaselineCutSelect()
        {
            if (!hosting) return false;
            BaselineTransfers().Expire(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency);
            for (int slot = 1; slot < goopHostRequests.Length; slot++)
            {
                var request = goopHostRequests[slot];
                // Empty entries and requests without hasBaseline set are skipped but left in
                // place.
                if (request.peer == null || !request.hasBaseline) continue;
                var peer = FindPeerBySlot(slot);
                // A slot nobody owns, or owned by a different guid, owes nothing.
                if (peer == null || peer != request.peer || peer.incarnationId != request.incarnation)
                {
                    goopHostRequests[slot] = default(GoopHostRequestWork);
                    goopHostRequestStale++; continue;
                }
                // A floor change superseded it.
                if (request.floor != (ushort)GoopTransferFloor) { goopHostRequests[slot] = default(GoopHostRequestWork); goopHostRequestFloorDrops++; continue; }
                // A request that cannot open transfers yet is left untouched so a later tick
                // retries it.
                if (!CanOpenBaselineTransfers(peer)) { goopHostRequestDeferred++; continue; }
                StartGoopCutJob(slot, peer, request.freshCut);
                // When StartGoopCutJob serves the request by reuse or throttle, the stage stays
                // Idle and scanning continues, so one call can satisfy several slots.
                if (goopCutStage != GoopCutStageIdle) return true;
            }
            if (goopProactiveCutPending)
            {
                // Unlike slot requests, a proactive offer is dropped, not retried, when its floor
                // is stale or transfers cannot open.
                if (goopProactiveCutFloor != GoopTransferFloor)
                {
                    goopProactiveCutPending = false;
                    goopHostRequestFloorDrops++;
                    return false;
                }
                if (!CanOpenBaselineTransfers(null))
                {
                    goopProactiveCutPending = false;
                    goopHostRequestDeferred++;
                    return false;
                }
                StartGoopCutJob(0, null, true);
                // The pending flag is cleared here only once a job has actually started.
                if (goopCutStage != GoopCutStageIdle) { goopProactiveCutPending = false; return true; }
            }
            return false;
        }
        // Begin the resumable cut job for a request.  Reuses the retained
        // snapshot when the request did not ask for a fresh one, otherwise
        // prepares a new cut.
        private void StartGoopCutJob(int slot, Peer peer, bool fresh)
        {
            // A running job is never replaced; the caller's request stays pending.
            if (goopCutStage != GoopCutStageIdle) return;
            float now = Time.unscaledTime;
            // The retained sequence is reused only when it is non-empty, from the same floor, at
            // most 30 seconds old and goopSequence is unchanged. Example: a snapshot retained at
            // 100 s is reusable until 130 s.
            if (!fresh && goopBaselineLastDatagrams.Count > 0
                && goopBaselineLastFloor == GoopTransferFloor
                && now - goopBaselineLastAt <= 30f
                && goopBaselineLastSequence == goopSequence)
            {
                // OpenBaselineTransfers returns the number of peers opened; zero means refusal,
                // and the request is left in place for a later attempt.
                if (OpenBaselineTransfers(peer, goopBaselineLastId, goopBaselineLastFloor,
                        goopBaselineLastDatagrams) == 0)
                {
                    goopBaselineWindowRefused++;
                    LogBoth("Goop baseline reserve " + goopBaselineLastId + " not opened for any peer: " + workGovernor.BulkPendingBytes
                        + " bytes pending over the bulk window (cap=" + 4194304L + ")");
                    return;
                }
                goopBaselineReserves++;
                ConsumeGoopHostRequest(slot, true, false, false);
                return;
            }
            // Fresh cuts are limited to one every 2 seconds since the last one started. A
            // throttled request is still consumed, but nothing new is sent for it.
            if (now - goopBaselineServedAt < 2f)
            {
                // Over-frequency throttle still satisfies the request.
                goopFreshBaselineThrottled++;
                if (slot == 0) goopProactiveCutPending = false;
                ConsumeGoopHostRequest(slot, true, false, false);
                return;
            }
            // The served time is stamped when the job starts, not when it finishes, so a slow cut
            // still blocks another for 2 seconds.
            goopBaselineServedAt = now;
            goopCutStage = GoopCutStageCollect;
            // Each fresh job gets a new id, used in every datagram and in the once-per-cut room
            // fallback log.
            goopCutId = ++hostGoopBaselineId;
            goopCutFloor = GoopTransferFloor;
            // The floor and definition fingerprint are captured so Prepare and Finalize can detect
            // changes made while the job ran.
            goopCutDefFingerprint = GoopDefinitionTableFingerprint();
            goopCutRequesterSlot = slot;
            goopCutRequesterPeer = peer;
            // The requester's incarnation is stored so Finalize can tell whether the same
            // connection still owns the slot.
            goopCutRequesterIncarnation = peer != null ? peer.incarnationId : Guid.Empty;
            goopCutFresh = fresh;
            goopCutOpCut = 0;
            // The job keeps its own copy of the manager list, so later rebuilds of the cached list
            // cannot shift its indices; Prepare compares the two by index.
            goopCutManagers = new List<DeadlyDeadlyGoopManager>(GoopBaselineCutManagerList());
            goopCutAllGoops = StaticReferenceManager.AllGoops == null ? 0 : StaticReferenceManager.AllGoops.Count;
            int n = goopCutManagers.Count;
            goopCutManagerIndex = 0; goopCutManagerKeys = null; goopCutManagerKeyIndex = 0;
            // These per-manager lists run parallel to goopCutManagers, one entry per manager at
            // the same index.
            goopCutManagerReadDone = new List<bool>(n);
            goopCutManagerWmStart = new List<ulong>(n);
            goopCutManagerRetries = new List<int>(n);
            goopCutManagerCells = new List<List<GoopCellRecord>>(n);
            goopCutManagerPositions = new List<List<IntVector2>>(n);
            goopCutManagerChunkKeys = new List<List<long>>(n);
            for (int i = 0; i < n; i++)
            {
                goopCutManagerReadDone.Add(false); goopCutManagerWmStart.Add(0);
                goopCutManagerRetries.Add(0);
                goopCutManagerCells.Add(new List<GoopCellRecord>());
                goopCutManagerPositions.Add(new List<IntVector2>());
                goopCutManagerChunkKeys.Add(new List<long>());
            }
            goopCutChunks = new Dictionary<long, GoopBaselineChunk>();
            goopCutChunkCells = new Dictionary<long, List<GoopCellRecord>>();
            goopCutChunkPositions = new Dictionary<long, List<IntVector2>>();
            goopCutTotalCells = 0; goopCutDecodedCells = 0; goopCutEncodedBytes = 0;
            goopCutOrder = null; goopCutOrderIndex = 0;
            goopCutHashes = new List<GoopChunkHash>();
            goopCutDatagrams = new List<byte[]>();
            goopCutCollectMs = 0; goopCutEncodeMs = 0;
            // Clearing the op map and setting collecting starts recording, through
            // NoteGoopCutManagerOp, any op that touches a manager during this job.
            goopCutManagerLastOp.Clear();
            goopCutCollecting = true;
            goopCutJobs++;
        }
        // The journal must still hold every op sequenced after the cut, or be empty.
        private bool GoopBaselineCutJournalCovers(ulong opCut)
        {
            // The oldest journal entry must be at most opCut + 1. Example: with opCut 100, a
            // journal starting at 101 passes; one starting at 102 has lost op 101, so clients
            // could not replay from the cut.
            return goopJournal.Count == 0 || goopJournal[0].opId <= opCut + 1;
        }
        /// <summary>
        /// Advances the current manager by at most 512 keys or about 2 ms per call. The first call
        /// for a manager only snapshots its keys and watermark, then returns.
        /// </summary>
        private bool GoopBaselineCutCollectStep()
        {
            float t0 = Time.realtimeSinceStartup;
            if (goopCutManagerIndex >= goopCutManagers.Count) { goopCutStage = GoopCutStagePrepare; return true; }
            DeadlyDeadlyGoopManager manager = goopCutManagers[goopCutManagerIndex];
            // A manager without a definition or native data is marked done with no cells, so
            // Prepare's completeness check still passes.
            if (manager == null || manager.goopDefinition == null)
            { goopCutManagerReadDone[goopCutManagerIndex] = true; goopCutManagerIndex++; return true; }
            Dictionary<IntVector2, DeadlyDeadlyGoopManager.GoopPositionData> data = GoopNativeCells(manager);
            if (data == null) { goopCutManagerReadDone[goopCutManagerIndex] = true; goopCutManagerIndex++; return true; }
            if (goopCutManagerKeys == null)
            {
                goopCutManagerKeys = new List<IntVector2>(data.Keys);
                goopCutManagerKeyIndex = 0;
                // The watermark is the last issued op id; any op noted above it for this manager
                // means the read overlapped a change.
                goopCutManagerCurrentWm = nextGoopOpId - 1;
                goopCutManagerWmStart[goopCutManagerIndex] = goopCutManagerCurrentWm;
                // Any cells staged by an earlier read are removed from the running total before
                // clearing, so a re-read does not count them twice.
                goopCutTotalCells -= goopCutManagerCells[goopCutManagerIndex].Count;
                goopCutManagerCells[goopCutManagerIndex].Clear();
                goopCutManagerPositions[goopCutManagerIndex].Clear();
                goopCutManagerChunkKeys[goopCutManagerIndex].Clear();
                return true;
            }
            List<GoopCellRecord> cells = goopCutManagerCells[goopCutManagerIndex];
            List<IntVector2> positions = goopCutManagerPositions[goopCutManagerIndex];
            List<long> chunkKeys = goopCutManagerChunkKeys[goopCutManagerIndex];
            ushort defIndex = GoopDefinitionIndexFor(manager.goopDefinition);
            // An index equal to TrapOwnerFamily is counted as a definition overflow, and the
            // manager is skipped with no cells.
            if (defIndex == TrapOwnerFamily)
            {
                goopDefinitionOverflow++; goopCutManagerKeys = null;
                goopCutManagerReadDone[goopCutManagerIndex] = true; goopCutManagerIndex++;
                return true;
            }
            int processed = 0;
            // Keys whose light read fails still use up the 512-key budget but add nothing.
            while (goopCutManagerKeyIndex < goopCutManagerKeys.Count && processed < 512)
            {
                IntVector2 pos = goopCutManagerKeys[goopCutManagerKeyIndex++];
                processed++;
                GoopNativeLightCell nc;
                if (GoopNativeTryReadLight(data, pos, out nc))
                {
                    goopCutReads++;
                    int roomId = GoopBaselineRoomId(pos);
                    // Arithmetic shift by 4 is floor division by 16, so negative cells map to
                    // negative chunks: x = -1 gives chunk -1, x = 17 gives chunk 1.
                    int cx = pos.x >> 4, cy = pos.y >> 4;
                    cells.Add(GoopNativeLightToWire(nc, defIndex));
                    positions.Add(pos);
                    chunkKeys.Add(GoopBaselineChunkKey(roomId, cx, cy));
                    goopCutTotalCells++;
                    // Crossing GoopBaselineMaxCells abandons the entire cut, not just this
                    // manager.
                    if (goopCutTotalCells > GoopBaselineMaxCells)
                    {
                        goopBaselineTooManyCells++;
                        LogBoth("Goop baseline refused: more than " + GoopBaselineMaxCells + " cells");
                        AbandonGoopBaselineCut("cells-overflow");
                        return true;
                    }
                }
                // The clock is read only every 64 keys (64, 128, ...) to keep timing cheap; the
                // batch stops once 2 ms have passed.
                if ((processed & 63) == 0 && (Time.realtimeSinceStartup - t0) * 1000.0f >= 2f) break;
            }
            // The manager is finished only after every key has been read; otherwise the next call
            // resumes at goopCutManagerKeyIndex.
            if (goopCutManagerKeyIndex >= goopCutManagerKeys.Count) FinishGoopCutManagerRead();
            goopCutCollectMs += (Time.realtimeSinceStartup - t0) * 1000.0f;
            return true;
        }
        /// <summary>
        /// If an op newer than the watermark touched this manager during its read, staged cells are
        /// discarded and the manager is re-read from a fresh key list. The fifth retry for one
        /// manager abandons the cut.
        /// </summary>
        private void FinishGoopCutManagerRead()
        {
            DeadlyDeadlyGoopManager manager = goopCutManagers[goopCutManagerIndex];
            ulong cur;
            if (manager != null && goopCutManagerLastOp.TryGetValue(manager, out cur) && cur > goopCutManagerCurrentWm)
            {
                ResetGoopCutManagerStaging(goopCutManagerIndex);
                goopCutManagerKeys = null;
                goopCutManagerRetries[goopCutManagerIndex]++;
                if (goopCutManagerRetries[goopCutManagerIndex] > 4) { goopCutRetryAbandons++; AbandonGoopBaselineCut("manager-retries"); return; }
                goopCutRetries++;
                return;
            }
            goopCutManagerReadDone[goopCutManagerIndex] = true;
            goopCutManagerIndex++; goopCutManagerKeys = null;
        }
        private void ResetGoopCutManagerStaging(int index)
        {
            goopCutTotalCells -= goopCutManagerCells[index].Count;
            goopCutManagerCells[index].Clear();
            goopCutManagerPositions[index].Clear();
            goopCutManagerChunkKeys[index].Clear();
            goopCutManagerReadDone[index] = false;
        }
        /// <summary>
        /// Re-validates the job as a whole, then groups every staged cell into chunks and fixes the
        /// chunk order for Encode.
        /// </summary>
        private bool GoopBaselineCutPrepareStep()
        {
            if (!GoopBaselineCutManagersConsistent()) { AbandonGoopBaselineCut("managers-changed"); return true; }
            for (int i = 0; i < goopCutManagers.Count; i++)
            {
                if (!goopCutManagerReadDone[i]) { AbandonGoopBaselineCut("incomplete"); return true; }
                DeadlyDeadlyGoopManager manager = goopCutManagers[i];
                ulong cur;
                // A manager changed since its read began is staged again, and the stage returns to
                // Collect at that manager.
                if (manager != null && goopCutManagerLastOp.TryGetValue(manager, out cur) && cur > goopCutManagerWmStart[i])
                {
                    ResetGoopCutManagerStaging(i);
                    goopCutManagerRetries[i]++;
                    if (goopCutManagerRetries[i] > 4) { goopCutRetryAbandons++; AbandonGoopBaselineCut("manager-retries"); return true; }
                    goopCutRetries++;
                    goopCutManagerIndex = i; goopCutManagerKeys = null; goopCutStage = GoopCutStageCollect; return true;
                }
            }
            // Cells are grouped by chunk key, and each chunk's position list is kept parallel to
            // its cell list so both can be sorted together later.
            for (int i = 0; i < goopCutManagers.Count; i++)
            {
                List<GoopCellRecord> cells = goopCutManagerCells[i];
                List<IntVector2> positions = goopCutManagerPositions[i];
                List<long> chunkKeys = goopCutManagerChunkKeys[i];
                for (int c = 0; c < cells.Count; c++)
                {
                    long key = chunkKeys[c];
                    List<GoopCellRecord> gatherCells;
                    if (!goopCutChunkCells.TryGetValue(key, out gatherCells))
                    {
                        int roomId, chunkX, chunkY;
                        // A chunk record is created on the first cell seen for its key, with its
                        // coordinates decoded from that key.
                        GoopBaselineChunkKeyParts(key, out roomId, out chunkX, out chunkY);
                        gatherCells = new List<GoopCellRecord>();
                        goopCutChunkCells[key] = gatherCells;
                        goopCutChunkPositions[key] = new List<IntVector2>();
                        GoopBaselineChunk chunk = new GoopBaselineChunk();
                        chunk.roomId = roomId; chunk.chunkX = chunkX; chunk.chunkY = chunkY;
                        goopCutChunks[key] = chunk;
                    }
                    gatherCells.Add(cells[c]);
                    goopCutChunkPositions[key].Add(positions[c]);
                }
            }
            // Chunks are ordered by roomId descending, then chunkX and chunkY ascending. Example:
            // (room 5, 0, 2), (room 9, 1, 0), (room 5, 0, 1) sort as room 9 first, then (5, 0, 1),
            // then (5, 0, 2).
            goopCutOrder = new List<long>(goopCutChunks.Keys);
            goopCutOrder.Sort(delegate (long a, long b) {
                GoopBaselineChunk ca = goopCutChunks[a], cb = goopCutChunks[b];
                int c = cb.roomId.CompareTo(ca.roomId); if (c != 0) return c;
                c = ca.chunkX.CompareTo(cb.chunkX); if (c != 0) return c;
                return ca.chunkY.CompareTo(cb.chunkY); });
            // The op cut is taken after grouping; Finalize requires the journal to still reach
            // back to this point.
            goopCutOpCut = nextGoopOpId - 1;
            goopCutStage = GoopCutStageEncode;
            return true;
        }
        /// <summary>
        /// Unpacks a chunk key: roomId sits in the 22 bits from bit 42, chunkX in the field from
        /// bit 21, and chunkY in the low field, each coordinate biased by 2^20. Example: a stored
        /// field of 1048575 decodes to -1.
        /// </summary>
        private static void GoopBaselineChunkKeyParts(long key, out int roomId, out int chunkX, out int chunkY)
        {
            roomId = (int)((key >> 42) & 0x3FFFFF);
            int scx = (int)((key >> 21) & GoopBaselineChunkKeyMask);
            int scy = (int)(key & GoopBaselineChunkKeyMask);
            chunkX = scx - (1 << 20); chunkY = scy - (1 << 20);
        }
        /// <summary>
        /// True only if the floor, the AllGoops count and the ordered manager list all match the
        /// job, every manager's read is done, none has an op after its start watermark, and the
        /// definition fingerprint is unchanged.
        /// </summary>
        private bool GoopBaselineCutManagersConsistent()
        {
            if (GoopTransferFloor != goopCutFloor) return false;
            int allGoops = StaticReferenceManager.AllGoops == null ? 0 : StaticReferenceManager.AllGoops.Count;
            if (allGoops != goopCutAllGoops) return false;
            List<DeadlyDeadlyGoopManager> live = GoopBaselineCutManagerList();
            if (live.Count != goopCutManagers.Count) return false;
            for (int i = 0; i < live.Count; i++)
            {
                if (live[i] != goopCutManagers[i]) return false;
                if (goopCutManagerWmStart == null || i >= goopCutManagerWmStart.Count) return false;
                if (goopCutManagerReadDone == null || i >= goopCutManagerReadDone.Count || !goopCutManagerReadDone[i]) return false;
                ulong cur;
                if (live[i] != null && goopCutManagerLastOp.TryGetValue(live[i], out cur) && cur > goopCutManagerWmStart[i]) return false;
            }
            return GoopDefinitionTableFingerprint() == goopCutDefFingerprint;
        }
        /// <summary>
        /// Encodes one chunk per call: sorts its cells, builds a raster, splits it into encoded
        /// parts, and emits one datagram plus one hash per part.
        /// </summary>
        private bool GoopBaselineCutEncodeStep()
        {
            float t0 = Time.realtimeSinceStartup;
            if (goopCutOrderIndex >= goopCutOrder.Count) { goopCutStage = GoopCutStageFinalize; return true; }
            long key = goopCutOrder[goopCutOrderIndex++];
            GoopBaselineChunk chunk = goopCutChunks[key];
            List<GoopCellRecord> cells = goopCutChunkCells[key];
            List<IntVector2> positions = goopCutChunkPositions[key];
            SortCells(cells, positions);
            int rawBytes;
            List<GoopCellRecord> raster = BuildChunkRaster(chunk, cells, positions, out rawBytes);
            int encodedBytes;
            List<byte[]> parts = EncodeCellParts(raster, out encodedBytes);
            goopCutEncodedBytes += encodedBytes;
            goopCutDecodedCells += raster.Count;
            // The 262144 limit applies to raster cells summed over all chunks so far, not to this
            // chunk alone.
            if (goopCutDecodedCells > 262144)
            { goopBaselineTooManyCells++; AbandonGoopBaselineCut("decoded-overflow"); return true; }
            chunk.partCount = (ushort)parts.Count;
            chunk.partBytes = parts.ToArray();
            chunk.received = new bool[parts.Count];
            chunk.cellCount = raster.Count;
            GoopChunkHash meta = new GoopChunkHash(); meta.chunkX = chunk.chunkX; meta.chunkY = chunk.chunkY; meta.revision = 0;
            int offset = 0;
            for (int p = 0; p < parts.Count; p++)
            {
                meta.partIndex = (ushort)p; meta.partCount = (ushort)parts.Count;
                // Part cell counts are read from goopBaselinePartCellCounts. A negative or
                // too-large count is clamped to the cells left, and to zero if none remain.
                // Example: with 300 raster cells, offset 256 and take 100, take becomes 44.
                int take = goopBaselinePartCellCounts[p];
                if (take < 0 || offset + take > raster.Count) take = raster.Count - offset;
                if (take < 0) take = 0;
                List<GoopCellRecord> partCells = new List<GoopCellRecord>(take);
                for (int s = 0; s < take; s++) partCells.Add(raster[offset + s]);
                offset += take;
                // Each part's hash covers exactly the cells sent in that datagram; all of these
                // hashes feed the aggregate in Finalize.
                meta.payloadHash = GoopWire.HashCells(partCells);
                goopCutHashes.Add(meta);
                goopCutDatagrams.Add(GoopWire.BuildChunk(goopCutId, (ushort)p, (ushort)parts.Count,
                    chunk.chunkX, chunk.chunkY, 0, chunk.roomId, partCells.Count, parts[p],
                    WireRevision));
            }
            // The encoded bytes are released once the datagrams hold them.
            chunk.partBytes = null;
            goopCutChunks[key] = chunk;
            goopCutEncodeMs += (Time.realtimeSinceStartup - t0) * 1000.0f;
            return true;
        }
        /// <summary>
        /// Runs in one call: it checks journal coverage, definitions and floor, wraps the chunk
        /// datagrams in begin and end records, retains the sequence, and opens transfers for the
        /// requester or for the proactive offer.
        /// </summary>
        private bool GoopBaselineCutFinalizeStep()
        {
            float t0 = Time.realtimeSinceStartup;
            ulong opCut = goopCutOpCut;
            if (!GoopBaselineCutJournalCovers(goopCutOpCut)) { goopCutAbandonJournal++; AbandonGoopBaselineCut("journal"); return true; }
            if (GoopDefinitionTableFingerprint() != goopCutDefFingerprint) { goopCutAbandonDefinition++; AbandonGoopBaselineCut("definitions"); return true; }
            if (GoopTransferFloor != goopCutFloor) { goopCutAbandonFloor++; AbandonGoopBaselineCut("floor"); return true; }
            uint aggregate = GoopWire.AggregateChunkHash(goopCutHashes);
            byte[] begin = GoopWire.BuildBaselineBegin(goopCutId, goopHostTick, goopCutOrder.Count, goopCutDefFingerprint,
                goopCutDecodedCells, WireRevision, opCut);
            byte[] end = GoopWire.BuildBaselineEnd(goopCutId, aggregate, WireRevision);
            // The size covers begin, every chunk datagram and end; above 4194304 bytes the cut is
            // refused.
            long totalPayload = begin.Length + end.Length;
            for (int i = 0; i < goopCutDatagrams.Count; i++) totalPayload += goopCutDatagrams[i].Length;
            if (totalPayload > 4194304L)
            {
                goopBaselineWindowRefused++;
                LogBoth("Goop baseline exceeds the snapshot storage cap: " + totalPayload);
                AbandonGoopBaselineCut("storage-cap");
                return true;
            }
            // Wire order is begin, then chunks in goopCutOrder, then end.
            List<byte[]> sequence = new List<byte[]>(goopCutDatagrams.Count + 2);
            sequence.Add(begin);
            for (int i = 0; i < goopCutDatagrams.Count; i++) sequence.Add(goopCutDatagrams[i]);
            sequence.Add(end);
            // Retained so a later request can reuse the current map in order
            // without rebuilding it.
            goopBaselineLastDatagrams.Clear();
            goopBaselineLastDatagrams.AddRange(sequence);
            goopBaselineLastId = goopCutId;
            goopBaselineLastFloor = goopCutFloor;
            goopBaselineLastAt = Time.unscaledTime;
            // goopSequence is recorded so StartGoopCutJob can tell whether goop changed since this
            // snapshot.
            goopBaselineLastSequence = goopSequence;
            RememberSentBaselineAggregate(goopCutId, aggregate);
            Peer requester = goopCutRequesterPeer;
            if (requester != null)
            {
                // The snapshot is already retained, so even if the requester reconnected, a later
                // request can still reuse it.
                Peer current = FindPeerBySlot(goopCutRequesterSlot);
                if (current == null || current != requester || current.incarnationId != goopCutRequesterIncarnation)
                {
                    goopHostRequestStale++;
                    AbandonGoopBaselineCut("requester-stale");
                    return true;
                }
            }
            // With no requester the transfers are opened with a null peer, as for the proactive
            // offer.
            int targets = requester == null
                ? OpenBaselineTransfers(null, goopCutId, goopCutFloor, sequence)
                : OpenBaselineTransfers(requester, goopCutId, goopCutFloor, sequence);
            // Zero targets abandons the job, but the retained sequence stays available for reuse.
            if (targets == 0)
            {
                goopBaselineWindowRefused++;
                LogBoth("Goop baseline " + goopCutId + " not opened for any peer: " + totalPayload + " bytes over the bulk window "
                    + "(pending=" + workGovernor.BulkPendingBytes + " cap=" + 4194304L + ")");
                AbandonGoopBaselineCut("open-refused");
                return true;
            }
            goopBaselinesSent++;
            goopBaselineRequestServed++;
            goopBaselineCellsSent += goopCutTotalCells;
            goopBaselineChunksSent += goopCutOrder.Count;
            float totalMs = goopCutCollectMs + goopCutEncodeMs + (Time.realtimeSinceStartup - t0) * 1000.0f;
            goopBaselineCutFresh++;
            if (totalMs > goopBaselineCutPeakMs) goopBaselineCutPeakMs = totalMs;
            // The summary is logged only when verbose logging is on or the cut holds cells.
            if (verboseLogs || goopCutTotalCells != 0)
                LogBoth("Goop baseline " + goopCutId + " open for " + targets + " peer(s): " + goopCutTotalCells
                    + " cells in " + goopCutOrder.Count + " chunks, " + goopCutEncodedBytes
                    + " encoded bytes, aggregate=" + aggregate.ToString("X8") + ", " + totalMs + "ms to snapshot");
            LogBoth("Goop cut staged: id=" + goopCutId + " peers=" + targets + " cells=" + goopCutTotalCells + " chunks=" + goopCutOrder.Count
                + " frames=" + goopCutFrames + " opCut=" + opCut + (goopCutFresh ? " fresh" : " cached"));
            // Success clears the proactive flag or consumes the slot request, then releases all
            // staging state.
            if (requester == null) goopProactiveCutPending = false;
            else ConsumeGoopHostRequest(goopCutRequesterSlot, true, false, false);
            ClearGoopCutJobState();
            return true;
        }
        /// <summary>
        /// Counts and logs the abandon with its stage, then drops the proactive offer. Slot
        /// requests are not consumed here, so Select can retry them later.
        /// </summary>
        private void AbandonGoopBaselineCut(string reason)
        {
            goopCutAbandons++;
            LogBoth("Goop cut abandoned: id=" + goopCutId + " reason=" + reason + " stage=" + goopCutStage + " cells=" + goopCutTotalCells + " frames=" + goopCutFrames);
            goopProactiveCutPending = false;
            ClearGoopCutJobState();
        }
        /// <summary>
        /// Returns to Idle, stops op noting, releases the staging collections, and clears the
        /// requester and wait marker.
        /// </summary>
        private void ClearGoopCutJobState()
        {
            goopCutStage = GoopCutStageIdle;
            goopCutCollecting = false;
            goopCutManagers = null; goopCutManagerKeys = null; goopCutManagerReadDone = null;
            goopCutManagerWmStart = null; goopCutManagerRetries = null;
            goopCutManagerCells = null; goopCutManagerPositions = null; goopCutManagerChunkKeys = null;
            goopCutChunks = null; goopCutChunkCells = null; goopCutChunkPositions = null;
            goopCutOrder = null; goopCutHashes = null; goopCutDatagrams = null;
            goopCutManagerLastOp.Clear();
            goopCutRequesterPeer = null; goopCutRequesterSlot = 0; goopCutWaitingSince = 0f;
        }
        /// <summary>
        /// Keeps only the highest op id per manager, and only while a cut is collecting; a lower or
        /// equal id leaves the entry unchanged.
        /// </summary>
        private void NoteGoopCutManagerOp(DeadlyDeadlyGoopManager manager, ulong opId)
        {
            if (!goopCutCollecting || manager == null) return;
            ulong cur;
            if (goopCutManagerLastOp.TryGetValue(manager, out cur))
            {
                if (opId > cur) goopCutManagerLastOp[manager] = opId;
            }
            else goopCutManagerLastOp[manager] = opId;
        }
        /// <summary>
        /// Returns a cached list of managers that have a definition. It is rebuilt only when the
        /// floor or the AllGoops count differs from the values it was built for.
        /// </summary>
        private List<DeadlyDeadlyGoopManager> GoopBaselineCutManagerList()
        {
            int all = StaticReferenceManager.AllGoops == null ? 0 : StaticReferenceManager.AllGoops.Count;
            if (goopBaselineCutManagers != null && goopBaselineCutManagerFloor == GoopTransferFloor && goopBaselineCutManagerAllGoops == all)
                return goopBaselineCutManagers;
            goopBaselineCutManagerFloor = GoopTransferFloor;
            goopBaselineCutManagerAllGoops = all;
            List<DeadlyDeadlyGoopManager> list = new List<DeadlyDeadlyGoopManager>(all); ;
            List<DeadlyDeadlyGoopManager> sgl = StaticReferenceManager.AllGoops;
            if (sgl != null)
                for (int i = 0; i < sgl.Count; i++)
                {
                    DeadlyDeadlyGoopManager m = sgl[i];
                    if (m != null && m.goopDefinition != null) list.Add(m);
                }
            goopBaselineCutManagers = list;
            return list;
        }
        /// <summary>
        /// Scales the goop grid cell by GOOP_GRID_SIZE to world units, rounds it to a dungeon tile,
        /// and derives an id from that tile's room base position.
        /// </summary>
        private int GoopBaselineRoomId(IntVector2 cell)
        {
            GameManager gm = GameManager.Instance;
            // With no dungeon loaded, every cell maps to room 0.
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null) return 0;
            Vector2 worldF = cell.ToVector2() * DeadlyDeadlyGoopManager.GOOP_GRID_SIZE;
            IntVector2 ext = worldF.ToIntVector2(VectorConversions.Round);
            bool inBounds = gm.Dungeon.data.CheckInBounds(ext);
            Dungeonator.CellData cd = inBounds ? gm.Dungeon.data[ext] : null;
            if (cd == null)
            {
                // A cell without tile data is counted and logged once per cut,
                // then mapped to room 0.
                goopBaselineRoomFallbacks++;
                // The log fires once per cut because the stored cut id is compared with
                // hostGoopBaselineId; the counter still counts every fallback.
                if (goopBaselineRoomFallbackLoggedCut != hostGoopBaselineId)
                {
                    goopBaselineRoomFallbackLoggedCut = hostGoopBaselineId;   // once per cut
                    LogBoth("Goop baseline room-less cell cut=" + hostGoopBaselineId + " native=" + cell.x + "," + cell.y
                        + " tile=" + ext.x + "," + ext.y + " floor=" + GoopTransferFloor
                        + " inBounds=" + (inBounds ? 1 : 0)
                        + ": roomId 0 (fallbacks=" + goopBaselineRoomFallbacks + ")");
                }
                return 0;
            }
            Dungeonator.RoomHandler room = cd.parentRoom;
            // A tile with data but no parent room also maps to 0, without being counted.
            if (room == null) return 0;
            IntVector2 basePos = room.area.basePosition;
            // The base x is shifted left 16 and XORed with base y masked by TrapOwnerFamily.
            // Example: base (3, 5) contributes 3 << 16 = 196608 from x.
            return (basePos.x << 16) ^ (basePos.y & TrapOwnerFamily);
        }
        /// <summary>
        /// An in-place insertion sort by x, then y, that moves each cell together with its position
        /// so the two lists stay aligned. Equal positions keep their order. Example: (2,1), (1,5),
        /// (1,3) become (1,3), (1,5), (2,1).
        /// </summary>
        private static void SortCells(List<GoopCellRecord> cells, List<IntVector2> positions)
        {
            for (int i = 1; i < positions.Count; i++)
            {
                IntVector2 p = positions[i]; GoopCellRecord c = cells[i]; int j = i - 1;
                while (j >= 0 && (positions[j].x > p.x || (positions[j].x == p.x && positions[j].y > p.y)))
                { positions[j + 1] = positions[j]; cells[j + 1] = cells[j]; j--; }
                positions[j + 1] = p; cells[j + 1] = c;
            }
        }
    }
}
