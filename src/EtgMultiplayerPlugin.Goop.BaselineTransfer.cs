/*
 * Moves a goop baseline snapshot from host to clients. On the host, chunk cells are laid out in a
 * fixed grid and run-length encoded into size-capped parts. Per-peer transfers are opened in a
 * shared tracker, and each tick sends their datagrams round-robin under the work governor's
 * budget. On the client, a begin packet fixes the id, op cut, definition-table hash, chunk count
 * and cell total. Chunk parts then fill per-chunk slots, and the end packet checks sizes and an
 * aggregate hash before handing the chunks to the commit. The clientGoopBaseline* fields and the
 * phase byte are shared by every client handler: phase 1 assembles, phase 2 means every chunk is
 * complete, and phases 3 and 4 make chunk and end packets return early.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns a dense raster with one 16x16 layer per distinct definition index, layers
        /// ordered by ascending index. For example, cells of definitions 7 and 3 give defs [3,7]
        /// and 512 slots. A definition-7 cell at (35,18) in chunk (2,1) lands at x=3, y=2, so its
        /// slot is 1*256 + 2*16 + 3 = 291. The returned list is the shared static scratch buffer,
        /// so the caller must finish with it before the next call.
        /// </summary>
        private static List<GoopCellRecord> BuildChunkRaster(GoopBaselineChunk chunk,
            List<GoopCellRecord> cells, List<IntVector2> positions, out int occupied)
        {
            int side = 16;
            // Reused static list, so it is cleared first; the linear Contains keeps one entry per
            // distinct definition.
            List<ushort> defs = goopBaselineRasterDefinitions;
            defs.Clear();
            for (int i = 0; i < cells.Count; i++)
                if (!defs.Contains((ushort)cells[i].definitionIndex))
                    defs.Add((ushort)cells[i].definitionIndex);
            // Sorting makes the layer order depend only on which definitions are present, not on
            // the order of the input cells.
            defs.Sort();
            // Max(1, ...) keeps one layer of 256 placeholders when there are no cells.
            int size = side * side * Math.Max(1, defs.Count);
            List<GoopCellRecord> grid = goopBaselineRasterScratch;
            grid.Clear();
            for (int i = 0; i < size; i++)
            {
                GoopCellRecord empty = new GoopCellRecord();
                empty.stateFlags = 128; // shape-only placeholder
                grid.Add(empty);
            }
            // Counts only the cells that were written into the grid; cells outside this chunk are
            // not counted.
            occupied = 0;

            for (int i = 0; i < cells.Count; i++)
            {
                // Chunk coordinates times the side give the chunk's origin, so x and y become
                // local offsets.
                int x = positions[i].x - (int)chunk.chunkX * side;
                int y = positions[i].y - (int)chunk.chunkY * side;
                // A position outside this chunk's 16x16 square is skipped rather than written into
                // a neighbouring layer.
                if (x < 0 || y < 0 || x >= side || y >= side) continue;
                // Always found, because defs was built from these same cells above.
                int def = defs.IndexOf((ushort)cells[i].definitionIndex);
                grid[def * side * side + y * side + x] = cells[i];
                occupied++;
            }
            return grid;
        }

        /// <summary>
        /// Splits the cells into byte arrays whose size stays within GoopBaselinePartPayload. Runs
        /// are never split across parts. goopBaselinePartCellCounts is rebuilt in step, so entry k
        /// holds the cell count of part k. totalEncoded is the sum of every encoded run's length.
        /// </summary>
        private static List<byte[]> EncodeCellParts(List<GoopCellRecord> cells, out int totalEncoded)
        {
            List<byte[]> parts = new List<byte[]>();
            List<byte> current = new List<byte>();
            totalEncoded = 0;
            goopBaselinePartCellCounts.Clear();
            int currentCells = 0;
            // Consecutive cells of one definition with one body signature collapse into runs.
            int i = 0;
            while (i < cells.Count)
            {
                // Runs are capped at 255, so 600 matching cells encode as runs of 255, 255 and 90.
                int run = 1;
                while (i + run < cells.Count && run < 255 && SameCell(cells[i], cells[i + run])) run++;
                byte[] encoded = GoopWire.EncodeCellRun(cells[i], run);
                // A new part starts only when the current one is non-empty. A single run larger
                // than the payload limit therefore still goes out, alone in its own part.
                if (current.Count > 0 && current.Count + encoded.Length > GoopBaselinePartPayload)
                {
                    parts.Add(current.ToArray());
                    goopBaselinePartCellCounts.Add(currentCells);
                    current.Clear();
                    currentCells = 0;
                }
                current.AddRange(encoded);
                currentCells += run;
                totalEncoded += encoded.Length;
                i += run;
            }
            // Flushes the last partial part; with no cells, no parts are returned and the count
            // list stays empty.
            if (current.Count > 0)
            {
                parts.Add(current.ToArray());
                goopBaselinePartCellCounts.Add(currentCells);
            }
            return parts;
        }
        /// <summary>
        /// Decodes one whole part payload. On a decode error it returns an empty list, so a bad
        /// payload looks the same as an empty part to the caller.
        /// </summary>
        private static List<GoopCellRecord> CellsOfPart(byte[] payload)
        {
            List<GoopCellRecord> cells;
            GoopWireError error;
            return GoopWire.TryDecodeCells(payload, 0, payload.Length, out cells, out error) ? cells : new List<GoopCellRecord>();
        }

        /// <summary>
        /// Field-by-field equality over every listed cell field. Positions are not compared, so run
        /// merging depends on the cells arriving in raster order.
        /// </summary>
        private static bool SameCell(GoopCellRecord a, GoopCellRecord b)
        {
            return a.definitionIndex == b.definitionIndex && a.stateFlags == b.stateFlags && a.strength == b.strength && a.remainingLife == b.remainingLife && a.fireTimer == b.fireTimer
                && a.electrifiedTime == b.electrifiedTime && a.freezeTimer == b.freezeTimer && a.selfIgnitionTimer == b.selfIgnitionTimer && a.totalOnFireTime == b.totalOnFireTime
                && a.hasPlayedFireOutro == b.hasPlayedFireOutro && a.sourceId == b.sourceId && a.frameGooped == b.frameGooped;
        }

        /// <summary>
        /// Folds each key's UTF-8 name bytes and then its 64-bit Content, low half first, into a
        /// 32-bit running value starting at 2166136261. Key order changes the result. The table
        /// received from the host is preferred, and the locally registered keys are used only when
        /// none were received. The value is widened to ulong, so its upper 32 bits are zero;
        /// HandleGoopBaselineBegin compares it with the host's 64-bit definition hash.
        /// </summary>
        private ulong GoopDefinitionTableFingerprint()
        {
            uint hash = 2166136261;
            List<GoopDefinitionKey> keys = goopReceivedDefinitionKeys.Count != 0 ? goopReceivedDefinitionKeys : goopRegisteredDefinitionKeys;
            for (int i = 0; i < keys.Count; i++)
            {
                GoopDefinitionKey key = keys[i];
                byte[] name = Encoding.UTF8.GetBytes(key.Name);
                for (int j = 0; j < name.Length; j++) hash = MixBits(hash, name[j]);
                hash = MixBits(hash, (uint)(key.Content & 0xffffffffUL));
                hash = MixBits(hash, (uint)((key.Content >> 32) & 0xffffffffUL));
            }
            return hash;
        }

        /// <summary>
        /// Opens a transfer of the same datagrams either to the one requester or to every eligible
        /// peer, and returns how many opened. A peer is eligible when it has a positive slot and is
        /// sendable. Empty or null datagrams open nothing and count no refusal.
        /// </summary>
        private int OpenBaselineTransfers(
            Peer requester,
            uint baselineId,
            int floorEpoch,
            List<byte[]> datagrams)
        {
            if (datagrams == null || datagrams.Count == 0) return 0;
            BaselineTransferTracker tracker = BaselineTransfers();
            // Tracker time is in seconds from the high-resolution stopwatch, not Unity time.
            double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            int opened = 0;
            if (requester != null)
            {
                if (requester.assignedSlot > 0 &&
                    PeerSendable(requester.handle) &&
                    tracker.TryOpen(requester.handle,
                        BaselineStreamPeer(requester),
                        baselineId, floorEpoch, datagrams, now,
                        36))
                    opened++;
                // With a requester, a refusal is counted once only when its transfer did not open.
                if (opened == 0) goopBaselineTransfersRefused++;
                return opened;
            }
            foreach (KeyValuePair<PeerHandle, Peer> entry in peers)
            {
                Peer peer = entry.Value;
                if (peer == null || peer.assignedSlot <= 0 || !PeerSendable(peer.handle)) continue;
                if (tracker.TryOpen(peer.handle, BaselineStreamPeer(peer),
                    baselineId, floorEpoch, datagrams, now,
                    36)) opened++;
                else goopBaselineTransfersRefused++;
            }
            if (opened == 0) goopBaselineTransfersRefused++;
            return opened;
        }

        /// <summary>
        /// Creates the tracker lazily on first use, sharing the plugin's work governor so baseline
        /// sends are budgeted with other work.
        /// </summary>
        private BaselineTransferTracker BaselineTransfers()
        {
            if (baselineTransfers == null)
                baselineTransfers = new BaselineTransferTracker(workGovernor);
            return baselineTransfers;
        }

        /// <summary>
        /// The host tags transfers with its floor counter and a client uses its own floor. The
        /// outbox tick compares each transfer's epoch with this value to drop transfers from a
        /// replaced floor.
        /// </summary>
        private int GoopTransferFloor
        {
            get { return hosting ? hostFloorCounter : myFloor; }
        }

        /// <summary>
        /// Applies the same eligibility checks as OpenBaselineTransfers without opening anything.
        /// The broadcast form is true as soon as any single peer could open.
        /// </summary>
        private bool CanOpenBaselineTransfers(Peer requester)
        {
            if (requester != null)
            {
                return requester.assignedSlot > 0 &&
                    PeerSendable(requester.handle) &&
                    BaselineTransfers().CanOpen(
                        requester.handle,
                        BaselineStreamPeer(requester),
                        GoopTransferFloor);
            }
            foreach (KeyValuePair<PeerHandle, Peer> entry in peers)
            {
                Peer peer = entry.Value;
                if (peer != null && peer.assignedSlot > 0 && PeerSendable(peer.handle) &&
                    BaselineTransfers().CanOpen(
                        peer.handle, BaselineStreamPeer(peer), GoopTransferFloor))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Drops all outgoing baseline state: active transfers, the cached last datagrams, stream
        /// rotation, an in-progress cut, host request slots, resend jobs and pending logs.
        /// </summary>
        private void ClearGoopBaselineSender()
        {
            if (baselineTransfers != null) baselineTransfers.AbandonAll();
            goopBaselineLastDatagrams.Clear();
            goopBaselineOutboxBytes = 0;
            goopBaselineNextStream = 0;
            // Both timestamps are pushed well into the past rather than zeroed.
            goopBaselineLastAt = -1000f;
            goopBaselineServedAt = -1000f;
            if (goopCutStage != 0) AbandonGoopBaselineCut("clear-sender");
            ClearGoopHostRequestSlots();
            ClearGoopResendJobs();
            goopPendingLogLines.Clear();
            goopDefinitionResendPending = false;
            goopProactiveCutPending = false;
        }

        /// <summary>
        /// Slots 1 through 7 get their own stream id. A null peer, a non-positive slot or a slot of
        /// 8 or more all map to stream 0.
        /// </summary>
        private static int BaselineStreamPeer(Peer peer)
        {
            if (peer == null || peer.assignedSlot <= 0) return 0;
            return peer.assignedSlot >= 8 ? 0 : peer.assignedSlot;
        }

        /// <summary>
        /// False whenever no chunk count was declared. A zero-chunk baseline therefore never
        /// becomes ready here; HandleGoopBaselineBegin puts it straight into phase 2 instead.
        /// </summary>
        private bool GoopBaselineAllChunksReady()
        {
            if (clientGoopBaselineChunks <= 0 || clientGoopBaselineParts.Count < clientGoopBaselineChunks) return false;
            foreach (KeyValuePair<long, GoopBaselineChunk> entry in clientGoopBaselineParts)
                if (!GoopBaselineChunkReady(entry.Value)) return false;
            return true;
        }

        /// <summary>
        /// Zeroes the install counters and the stall and drop log markers. HandleGoopBaselineBegin
        /// uses the stall marker to decide whether a repeated begin may restart an install.
        /// </summary>
        private void ResetGoopBaselineInstallLedger()
        {
            clientGoopBaselineInstallId = 0;
            clientGoopBaselineInstallExpected = 0L;
            clientGoopBaselineInstallSeen = 0L;
            clientGoopBaselineInstallWritten = 0L;
            clientGoopBaselineInstallDropped = 0L;
            clientGoopBaselineInstallWanted = 0L;
            clientGoopBaselineInstallCovered = 0L;
            goopBaselineInstallStallLogged = 0L;
            goopBaselineInstallDropLogged = 0L;
        }

        /// <summary>
        /// Returns the client to having no baseline in progress (id 0, phase 0).
        /// clientGoopBaselineNewestId is left as is, so older ids stay rejected as stale.
        /// </summary>
        private void AbandonGoopBaselineAssembly()
        {
            clientGoopBaselineId = 0;
            clientGoopBaselineHash = 0;
            clientGoopBaselineChunks = 0;
            clientGoopBaselineFloor = 0;
            clientGoopBaselineAt = 0f;
            goopBaselineProgressAt = 0f;
            clientGoopBaselineParts.Clear();
            clientGoopBaselineReceivedCells = 0;
            clientGoopBaselinePhase = 0;
            ResetGoopBaselineInstallLedger();
        }

        /// <summary>
        /// Keeps at most 8 verified ids, dropping the oldest first. HandleGoopBaselineBegin ignores
        /// any begin whose id is still in this list.
        /// </summary>
        private void MarkGoopBaselineVerified(uint baselineId)
        {
            if (!clientGoopBaselineVerifiedIds.Contains(baselineId))
            {
                clientGoopBaselineVerifiedIds.Add(baselineId);
                if (clientGoopBaselineVerifiedIds.Count > 8) clientGoopBaselineVerifiedIds.RemoveAt(0);
            }
        }

        /// <summary>
        /// Trims the sent-aggregate order list toward 8 entries, evicting the oldest id that is
        /// neither keepId nor still being transferred. It stops as soon as nothing can be evicted,
        /// so the list can stay above 8 while transfers are live.
        /// </summary>
        private void PruneSentBaselineAggregates(uint keepId)
        {
            while (goopBaselineSentOrder.Count > 8)
            {
                int victim = -1;
                for (int i = 0; i < goopBaselineSentOrder.Count; i++)
                {
                    uint id = goopBaselineSentOrder[i];
                    if (id == keepId) continue;
                    if (baselineTransfers == null || !baselineTransfers.HasTransfer(id))
                    {
                        victim = i;
                        break;
                    }
                }
                if (victim < 0) return;
                goopBaselineSentAggregates.Remove(goopBaselineSentOrder[victim]);
                goopBaselineSentOrder.RemoveAt(victim);
            }
        }

        /// <summary>
        /// Forgets a sent aggregate only when no transfer uses it and it is not the cached last
        /// baseline whose datagrams are still held. The order-list entry is removed only if the
        /// dictionary entry existed.
        /// </summary>
        private void ReleaseSentBaselineAggregate(uint baselineId)
        {
            if (baselineTransfers != null && baselineTransfers.HasTransfer(baselineId)) return;
            if (baselineId == goopBaselineLastId && goopBaselineLastDatagrams.Count > 0) return;
            if (!goopBaselineSentAggregates.Remove(baselineId)) return;
            for (int i = 0; i < goopBaselineSentOrder.Count; i++)
                if (goopBaselineSentOrder[i] == baselineId)
                {
                    goopBaselineSentOrder.RemoveAt(i);
                    return;
                }
        }

        /// <summary>
        /// Runs every frame-side tick. It first advances the cut, then on the host expires
        /// transfers and drops those from an old floor. It then sends up to 8 datagrams, rotating
        /// fairly across peer streams. Governor stream class 2 is used throughout, and governor
        /// times are in milliseconds while tracker times are in seconds.
        /// </summary>
        private void TickGoopBaselineOutbox()
        {
            TickGoopBaselineCut();
            // A client never sends baselines, so any transfers left over from hosting are
            // abandoned.
            if (!hosting)
            {
                if (baselineTransfers != null)
                {
                    baselineTransfers.AbandonAll();
                    goopBaselineOutboxBytes = 0L;
                }
                return;
            }
            BaselineTransferTracker tracker = BaselineTransfers();
            if (tracker.ActiveCount == 0) { goopBaselineOutboxBytes = 0L; return; }
            double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            tracker.Expire(now);
            List<int> streams = tracker.StreamPeers();
            if (streams.Count == 0) { goopBaselineOutboxBytes = 0L; return; }
            // First pass over all streams: refresh the governor's waiting state so only streams
            // with a sendable datagram count as waiting.
            for (int si = 0; si < streams.Count; si++)
            {
                int peerIdRef = streams[si];
                BaselineTransferTracker.Transfer reference;
                BaselineTransferTracker.Verdict refV = tracker.Peek(peerIdRef, out reference);
                if (reference != null && reference.floorEpoch != GoopTransferFloor)
                {
                    // Floor replaced mid-transfer: the stale bundle is abandoned and its
                    // stream stops waiting.
                    goopBaselineFloorBarrier++;
                    tracker.Abandon(peerIdRef);
                    workGovernor.ClearStreamWaiting(2, peerIdRef);
                    continue;
                }
                if (refV == BaselineTransferTracker.Verdict.Send)
                    workGovernor.NoteStreamWaiting(2, peerIdRef, now * 1000.0);
                else workGovernor.ClearStreamWaiting(2, peerIdRef);
            }

            // Resumes after the last stream served. With streams [1,3,5] and
            // goopBaselineNextStream = 4, the first slot at or above 4 is 5 (index 2), and the
            // order is 5, 1, 3. If no slot qualifies, it wraps to the first.
            int start = streams.FindIndex(delegate (int slot) { return slot >= goopBaselineNextStream; });
            if (start < 0) start = 0;

            HashSet<int> deferred = new HashSet<int>();
            int sentThisTick = 0;
            int attempts = 0;
            // The loop ends after 8 sends, when every stream is deferred, or after streams.Count *
            // 8 attempts. The last bound keeps the loop finite when streams keep being skipped.
            while (sentThisTick < 8 &&
                deferred.Count < streams.Count &&
                attempts < streams.Count * 8)
            {
                int peerIdLoop = streams[start];
                start = (start + 1) % streams.Count;
                attempts++;
                if (deferred.Contains(peerIdLoop)) continue;
                // Set before the verdict, so the next tick starts after this stream even if it is
                // deferred now.
                goopBaselineNextStream = peerIdLoop + 1;
                BaselineTransferTracker.Transfer transfer;
                BaselineTransferTracker.Verdict verdict = tracker.Peek(peerIdLoop, out transfer);
                if (verdict != BaselineTransferTracker.Verdict.Send)
                {
                    // A transfer that is not ready to send is deferred for this tick so it
                    // does not eat send passes that other transfers can use.
                    workGovernor.ClearStreamWaiting(2, peerIdLoop);
                    deferred.Add(peerIdLoop);
                    continue;
                }
                // A transfer that cannot prepare its current datagram is deferred for the rest of
                // this tick.
                if (!tracker.PrepareCurrent(peerIdLoop, now))
                {
                    deferred.Add(peerIdLoop);
                    goopBaselineOutboxDeferred++;
                    continue;
                }
                workGovernor.NoteStreamWaiting(2, peerIdLoop,
                    now * 1000.0);
                // A time slot is reserved from the governor's estimate before sending. SettleWork
                // then replaces the estimate with the measured milliseconds.
                double workEstimate = workGovernor.WorkEstimateMs(2);
                if (!workGovernor.TryReserveWorkFor(2,
                    peerIdLoop, workEstimate, Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency))
                {
                    workGovernor.NoteStreamDeferred(2,
                        peerIdLoop, Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
                    goopBaselineOutboxDeferred++;
                    deferred.Add(peerIdLoop);
                    continue;
                }
                long wStart = profileClock.ElapsedTicks;
                SendResult r = TrySendWorldPacketToPeer(
                    transfer.Current, transfer.handle);
                workGovernor.SettleWork(2, workEstimate,
                    ProfileSeconds(profileClock.ElapsedTicks - wStart) * 1000.0);
                // Counts every send attempt toward the per-tick limit of 8, whatever its result.
                sentThisTick++;
                // Sent and BufferConsumed both advance the transfer. Every other result defers the
                // stream for this tick, after telling the tracker why.
                if (r == SendResult.Sent || r == SendResult.BufferConsumed)
                {
                    tracker.NoteAccepted(peerIdLoop, now);
                    goopBaselinePartsSent++;
                }
                else if (r == SendResult.WouldBlock)
                {
                    tracker.NoteWouldBlock(peerIdLoop);
                    goopBaselineOutboxDeferred++;
                    deferred.Add(peerIdLoop);
                }
                else if (r == SendResult.NotConnected)
                {
                    tracker.NoteNotConnected(peerIdLoop);
                    goopBaselineTransfersSuspended++;
                    deferred.Add(peerIdLoop);
                }
                else
                {
                    tracker.NoteFailed(peerIdLoop);
                    goopBaselineOutboxDropped++;
                    deferred.Add(peerIdLoop);
                }
            }
            // Counted only on ticks that began with active transfers and ended with none.
            if (tracker.ActiveCount == 0) goopBaselineOutboxDrains++;
            goopBaselineOutboxBytes = tracker.TotalRemainingBytes;
            if (goopBaselineOutboxBytes > goopBaselineOutboxPeak) goopBaselineOutboxPeak = goopBaselineOutboxBytes;
        }

        /// <summary>
        /// Accepts a baseline announcement and resets client assembly for it. Rejected cases are
        /// shape or table mismatches, stale ids, duplicates, already verified ids and backpressure.
        /// The fields read after validation sit at fixed offsets: definition hash at 16, cell total
        /// at 24, op cut at 28.
        /// </summary>
        private void HandleGoopBaselineBegin(byte[] packet)
        {
            uint id, hash; int chunkCount; GoopWireError err;
            if (!GoopWire.ValidateBaselineBegin(packet, WireRevision, out id, out hash, out chunkCount, out err))
            {
                goopBaselineShapeRejects++;
                return;
            }
            ulong opCut = GoopWire.ReadUInt64(packet, 28);
            ulong definitionHash = GoopWire.ReadUInt64(packet, 16);
            uint decodedCells = GoopWire.ReadUInt32(packet, 24);
            // Ids are compared with wraparound. A difference of 2^31 or more means the id is
            // behind the newest. With newest=5, id=3 gives 0xFFFFFFFE and is dropped. With
            // newest=0xFFFFFFFF, id=2 gives 3 and is accepted.
            uint idDelta = id - clientGoopBaselineNewestId;
            if (opCut < appliedGoopOpPrefix ||
                (clientGoopBaselineNewestId != 0 && idDelta >= 0x80000000u))
            {
                goopBaselineStaleDrops++;
                return;
            }
            // A repeat of the current id must describe the same baseline exactly; any differing
            // field is treated as malformed.
            if (id == clientGoopBaselineId)
            {
                if (clientGoopBaselineOpCut != opCut ||
                    clientGoopBaselineChunks != chunkCount ||
                    clientGoopBaselineDefinitionHash != definitionHash ||
                    clientGoopBaselineDecodedCells != decodedCells)
                {
                    goopBaselineShapeRejects++;
                    return;
                }
            }
            // A zero-chunk baseline needs no definitions and is let through even without a table.
            if (goopDefinitions.Count == 0 && chunkCount != 0)
            {
                // No table yet: the cells cannot be resolved.
                RequestGoopReplay("baseline-table");
                goopBaselineShapeRejects++;
                return;
            }
            ulong localDefinitionHash = GoopDefinitionTableFingerprint();
            if (definitionHash != localDefinitionHash)
            {
                goopBaselineShapeRejects++;
                RequestGoopReplay("baseline-table-identity");
                return;
            }
            // Repeats of the current id are ignored once it reaches phase 4, or while parts are
            // assembling. In phase 3 a repeat restarts assembly only after an install stall has
            // been logged.
            if (id == clientGoopBaselineId && clientGoopBaselinePhase == 4) return;
            if (id == clientGoopBaselineId && clientGoopBaselineParts.Count > 0 &&
                clientGoopBaselinePhase != 3)
                return;
            if (id == clientGoopBaselineId && clientGoopBaselinePhase == 3 &&
                goopBaselineInstallStallLogged == 0L)
                return;
            for (int i = 0; i < clientGoopBaselineVerifiedIds.Count; i++)
                if (clientGoopBaselineVerifiedIds[i] == id)
                {
                    goopBaselineRepeatsIgnored++;
                    return;
                }
            // An unrequested baseline is declined while the install queue is busy,
            // before any chunk allocation.
            if (!goopBaselineRequested && GoopInstallQueued > 1536)
            {
                goopBaselineBackpressureRejects++;
                return;
            }
            // Any claim held for the previous baseline is released before its parts are discarded.
            GoopBaselineReleaseClaim();
            clientGoopBaselineParts.Clear();
            clientGoopBaselineReceivedCells = 0;
            goopBaselineKeep = null;
            goopBaselineKeepForId = 0;
            clientGoopBaselineId = id;
            clientGoopBaselineNewestId = id;
            clientGoopBaselineOpCut = opCut;
            clientGoopBaselineDefinitionHash = definitionHash;
            clientGoopBaselineDecodedCells = decodedCells;
            clientGoopBaselineChunks = chunkCount;
            clientGoopBaselineHash = 0;
            clientGoopBaselineFloor = myFloor;
            clientGoopBaselineAt = Time.unscaledTime;
            goopBaselineProgressAt = Time.unscaledTime;
            // With zero chunks there is nothing to receive, so assembly is immediately complete.
            clientGoopBaselinePhase = chunkCount == 0 ? (byte)2 : (byte)1;
            goopBaselineRequested = false;
            ResetGoopBaselineInstallLedger();
            LogBoth("Goop baseline " + id + " announced: " + chunkCount + " chunks");
        }

        /// <summary>
        /// Stores one chunk part for the current baseline. The part must pass validation, match the
        /// current id and floor, stay within the declared chunk count, be new and in range, and
        /// keep the running cell total within the announced total.
        /// </summary>
        private void HandleGoopChunk(byte[] packet)
        {
            if (clientGoopBaselinePhase == 3 || clientGoopBaselinePhase == 4) return;
            goopChunkHandlerSeen++;
            // Only the current id is assembled; a fragment for any other id is discarded
            // before chunk validation.
            if (clientGoopBaselineId != 0 && packet != null && packet.Length >= 14 &&
                packet[4] == (byte)'N' && ReadGoopBaselineId(packet) != clientGoopBaselineId)
            {
                goopBaselineStaleDrops++;
                return;
            }
            GoopChunkWire wire;
            List<GoopCellRecord> cells;
            GoopWireError err;
            if (!GoopWire.ValidateChunk(packet, WireRevision, clientGoopBaselineId, 0, out wire, out cells, out err))
            {
                goopBaselineShapeRejects++;
                return;
            }
            if (wire.baselineId != clientGoopBaselineId || clientGoopBaselineId == 0)
            {
                goopBaselineStaleDrops++;
                return;
            }
            // The floor changed since the begin, so the whole assembly is discarded and a replay
            // requested, stamped with the new floor.
            if (clientGoopBaselineFloor != myFloor)
            {
                goopBaselineFloorBarrier++;
                AbandonGoopBaselineAssembly();
                clientGoopBaselineFloor = myFloor;
                RequestGoopReplay("baseline-floor");
                return;
            }
            long key = GoopBaselineChunkKey(wire.roomId, wire.chunkX, wire.chunkY);
            GoopBaselineChunk chunk;
            // The part count and revision of a chunk come from its first arriving part; later
            // parts must agree on the count.
            if (!clientGoopBaselineParts.TryGetValue(key, out chunk))
            {
                if (clientGoopBaselineParts.Count >= clientGoopBaselineChunks)
                {
                    // A legal baseline never exceeds its declared chunk count.
                    goopBaselineShapeRejects++;
                    return;
                }
                chunk = new GoopBaselineChunk();
                chunk.chunkX = wire.chunkX;
                chunk.chunkY = wire.chunkY;
                chunk.roomId = wire.roomId;
                chunk.revision = wire.revision;
                chunk.partCount = wire.partCount;
                chunk.partCells = new List<GoopCellRecord>[wire.partCount];
                chunk.received = new bool[wire.partCount];
                chunk.partHashes = new uint[wire.partCount];
                clientGoopBaselineParts[key] = chunk;
            }
            // Reject a part whose count disagrees with the entry, whose index is out of
            // range, or that has already arrived.
            if (chunk.partCount != wire.partCount || wire.partIndex >= chunk.partCount ||
                chunk.received[wire.partIndex])
            {
                if (chunk.partCount != wire.partCount) goopChunkPartCountMismatch++;
                else if (wire.partIndex >= chunk.partCount) goopChunkPartIndexReject++;
                else goopChunkDuplicateParts++;
                // Only the first guard rejection's details are kept, as a diagnostic sample.
                if (goopChunkGuardSample.Length == 0)
                    goopChunkGuardSample = "key=" + key + " part=" + wire.partIndex + "/" +
                        wire.partCount + " entry=" + chunk.partCount + " chunks=" +
                        clientGoopBaselineParts.Count + " room=" + wire.roomId + " at=" +
                        wire.chunkX + "," + wire.chunkY;
                return;
            }
            // Summed in 64 bits so a large running total cannot wrap before the comparison.
            if ((ulong)clientGoopBaselineReceivedCells + (uint)cells.Count >
                clientGoopBaselineDecodedCells)
            {
                // More cells than the announced total cannot be a legitimate retransmit.
                goopBaselineShapeRejects++;
                return;
            }
            chunk.partCells[wire.partIndex] = cells;
            chunk.received[wire.partIndex] = true;
            chunk.partHashes[wire.partIndex] = GoopWire.HashCells(cells);
            clientGoopBaselineReceivedCells += (uint)cells.Count;
            goopBaselinePartsReceived++;
            goopBaselineProgressAt = Time.unscaledTime;
            if (clientGoopBaselinePhase == 1 && GoopBaselineAllChunksReady()) clientGoopBaselinePhase = 2;
        }

        /// <summary>
        /// A chunk whose part count is 0 counts as ready at once.
        /// </summary>
        private bool GoopBaselineChunkReady(GoopBaselineChunk chunk)
        {
            for (int i = 0; i < chunk.partCount; i++) if (!chunk.received[i]) return false;
            return true;
        }

        /// <summary>
        /// Verifies the completed assembly against the end packet's aggregate hash and declared
        /// sizes, then starts the commit. The aggregate and id are read before validation, and
        /// validation checks them against the current id. Incomplete data triggers a replay request
        /// and keeps the parts received so far. A hash mismatch discards the parts and returns to
        /// phase 1.
        /// </summary>
        private void HandleGoopBaselineEnd(byte[] packet)
        {
            if (clientGoopBaselinePhase == 3 || clientGoopBaselinePhase == 4) return;
            uint expectedHash = GoopWire.ReadBaselineEndAggregate(packet);
            uint id = ReadGoopBaselineId(packet);
            GoopWireError err;
            if (!GoopWire.ValidateBaselineEnd(packet, WireRevision, clientGoopBaselineId, expectedHash, out err))
            {
                goopBaselineShapeRejects++;
                return;
            }
            if (id != clientGoopBaselineId || clientGoopBaselineId == 0) return;
            if (clientGoopBaselineFloor != myFloor)
            {
                goopBaselineFloorBarrier++;
                AbandonGoopBaselineAssembly();
                clientGoopBaselineFloor = myFloor;
                RequestGoopReplay("baseline-floor");
                return;
            }
            List<GoopChunkHash> hashes = new List<GoopChunkHash>();
            int totalCells = 0;
            List<GoopBaselineChunk> ready = new List<GoopBaselineChunk>();
            List<KeyValuePair<long, GoopBaselineChunk>> arrived =
                new List<KeyValuePair<long, GoopBaselineChunk>>(clientGoopBaselineParts);
            // Dictionary order is not fixed, so chunks are sorted by room id descending, then
            // chunk X and chunk Y ascending. This gives the hash list a deterministic order.
            arrived.Sort(delegate (KeyValuePair<long, GoopBaselineChunk> a,
                KeyValuePair<long, GoopBaselineChunk> b) {
                int room = b.Value.roomId.CompareTo(a.Value.roomId);
                if (room != 0) return room;
                int x = a.Value.chunkX.CompareTo(b.Value.chunkX);
                if (x != 0) return x;
                return a.Value.chunkY.CompareTo(b.Value.chunkY);
            });
            foreach (KeyValuePair<long, GoopBaselineChunk> entry in arrived)
            {
                GoopBaselineChunk chunk = entry.Value;
                if (!GoopBaselineChunkReady(chunk)) { RequestGoopReplay("baseline-part"); return; }
                // Runs only when at least one chunk arrived. With none arrived against a non-zero
                // declared count, the size check after the loop catches it.
                if (clientGoopBaselineChunks > 0 && arrived.Count < clientGoopBaselineChunks)
                {
                    goopBaselineMissingChunks++;
                    RequestGoopReplay("baseline-chunks");
                    return;
                }
                for (int p = 0; p < chunk.partCount; p++)
                {
                    GoopChunkHash h = new GoopChunkHash();
                    h.chunkX = chunk.chunkX; h.chunkY = chunk.chunkY; h.partIndex = (ushort)p;
                    h.partCount = chunk.partCount; h.revision = chunk.revision;
                    // Part hashes are appended in part order, and a missing hash array contributes
                    // 0.
                    h.payloadHash = chunk.partHashes == null ? 0u : chunk.partHashes[p];
                    hashes.Add(h);
                    totalCells += chunk.partCells[p].Count;
                }
                ready.Add(chunk);
            }
            uint computed = GoopWire.AggregateChunkHash(hashes);
            // Both the chunk count and the cell total must equal the begin packet's figures
            // exactly; a mismatch is rejected and a replay requested.
            if (arrived.Count != clientGoopBaselineChunks || totalCells != clientGoopBaselineDecodedCells)
            {
                goopBaselineShapeRejects++;
                RequestGoopReplay("baseline-declared-size");
                return;
            }
            if (computed != expectedHash)
            {
                goopBaselineAggregateRejects++;
                // Parts are per-id, so the next request may safely accept a retransmit.
                // Do not mark the rejected id verified or touch live goop.
                clientGoopBaselineParts.Clear();
                clientGoopBaselineReceivedCells = 0;
                clientGoopBaselinePhase = 1;
                goopBaselineProgressAt = Time.unscaledTime;
                RequestGoopReplay("baseline-hash");
                LogBoth("Goop baseline " + id + " aggregate mismatch: have " + computed.ToString("X8") + " want " + expectedHash.ToString("X8"));
                return;
            }
            // The id is not marked verified here.
            GoopBaselineBeginCommit(expectedHash, ready, totalCells);
            goopBaselineProgressAt = Time.unscaledTime;
            LogBoth("Goop baseline " + id + " end verified: " + ready.Count + " chunks, " + totalCells + " cells committing");
        }

        /// <summary>
        /// Converts a wire cell into the native record, or returns false with a default record when
        /// its definition index cannot be resolved. Unknown definitions are logged at most 8 times
        /// in total but always counted, and each one requests a replay.
        /// </summary>
        private bool GoopWireCellToNative(
            GoopCellRecord wire,
            out GoopNativeCell record)
        {
            GoopDefinition definition = GoopDefinitionByIndexForClaim(wire.definitionIndex);
            if (definition == null)
            {
                goopUnknownDefinitions++;
                if (goopBaselineUnknownLogged < 8)
                {
                    goopBaselineUnknownLogged++;
                    LogBoth("Goop baseline cell UNKNOWN definition: index=" + wire.definitionIndex +
                        " tableCount=" + goopDefinitions.Count +
                        " slotNull=" + (wire.definitionIndex < goopDefinitions.Count
                            ? (goopDefinitions[(int)wire.definitionIndex] == null).ToString()
                            : "oob"));
                }
                RequestGoopReplay("baseline-definition");
                record = new GoopNativeCell();
                return false;
            }
            record = new GoopNativeCell();
            record.occupied = true; record.definitionIndex = wire.definitionIndex; record.stateFlags = wire.stateFlags;
            // Flag bits 0x01 to 0x40 map to the seven booleans. Bit 0x80, the raster placeholder
            // flag, has no native field.
            record.strength = wire.strength; record.isOnFire = (wire.stateFlags & 0x01) != 0;
            record.isElectrified = (wire.stateFlags & 0x02) != 0; record.isFrozen = (wire.stateFlags & 0x04) != 0;
            record.eternal = (wire.stateFlags & 0x08) != 0; record.selfIgnites = (wire.stateFlags & 0x10) != 0;
            record.hasFireIntro = (wire.stateFlags & 0x20) != 0; record.lifespanOverridden = (wire.stateFlags & 0x40) != 0;
            // Timers travel as counts of 1/50 s; a fireTimer of 125 becomes 2.5 s. A remaining
            // life equal to TrapOwnerFamily becomes float.MaxValue.
            record.remainingLifespan = wire.remainingLife == TrapOwnerFamily ? float.MaxValue : wire.remainingLife / 50f;
            record.remainingFireTimer = wire.fireTimer / 50f; record.remainingElectrifiedTime = wire.electrifiedTime / 50f;
            record.remainingFreezeTimer = wire.freezeTimer / 50f; record.remainingTimeTilSelfIgnition = wire.selfIgnitionTimer / 50f;
            record.totalOnFireTime = wire.totalOnFireTime; record.hasPlayedFireOutro = wire.hasPlayedFireOutro;
            record.sourceId = wire.sourceId; record.frameGooped = wire.frameGooped;
            return true;
        }

        /// <summary>
        /// Re-requests the whole baseline when assembly (phase 1 or 2) has made no progress for 3
        /// seconds. Progress is measured from the later of the begin time and the last accepted
        /// part. No new request is made while one is already outstanding.
        /// </summary>
        private void TickGoopBaselineWatchdog()
        {
            if (clientGoopBaselineId == 0) return;
            if (clientGoopBaselinePhase != 1 && clientGoopBaselinePhase != 2) return;
            float observedProgress = goopBaselineProgressAt > clientGoopBaselineAt
                ? goopBaselineProgressAt : clientGoopBaselineAt;
            if (Time.unscaledTime - observedProgress < 3f) return;
            if (goopBaselineRequested) return;
            goopBaselineAssemblyTimeouts++;
            LogBoth("Goop baseline " + clientGoopBaselineId + " incomplete after " + 3f.ToString("0") + "s (phase=" + clientGoopBaselinePhase + " chunks=" + clientGoopBaselineParts.Count + "/" + clientGoopBaselineChunks + "): re-requesting the snapshot");
            RequestGoopBaseline("assembly-timeout");
        }
    }
}
