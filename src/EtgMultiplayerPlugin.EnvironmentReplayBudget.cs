/*
 * Schedules environment work for the multiplayer session under per-frame budgets. On the host,
 * TickHostEnvironmentRequests takes queued client requests round-robin across per-client queues.
 * It drops work from an old session epoch, floor or connection, and otherwise applies each request
 * by the kind bytes in its packet, recording the outcome in the connection's ledger and mostly
 * acknowledging it. Replays that cannot be applied yet are parked by DeferEnvironmentReplay in
 * parallel dictionaries keyed by environment id. DrainEnvironmentReplays retries them until they
 * succeed, stay pending, or are handed to a later snapshot. ResetEnvironmentScanBudget refills the
 * per-frame scan and replay allowances that EnvironmentScanAllowed and EnvironmentReplayAllowed
 * use up.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
// The trapdoor request handler's name for the trapdoor message that RatTrapdoorWire reads.
using RatTrapdoorOpen = EtgMultiplayer.RatTrapdoorMessage;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private const int TickSlotExitGate = 19;
        private const int TickSlotGoopRequest = 25;
        private long environmentReplaysGaveUp; // replays abandoned after their patience ran out
        private int environmentReplaysGiveUpLogged; // throttled give-up logging
        private long environmentLogSuppressed; // throttled log lines elided since last emission
        /// <summary>
        /// Total requests across all per-client queues; it drops by one on each dequeue and rises
        /// on each requeue, and it caps how many requests one tick drains.
        /// </summary>
        private int pendingHostEnvironmentCount;
        /// <summary>
        /// Round-robin index into pendingHostEnvironmentRequests; it moves past each serviced
        /// client and wraps to 0 whenever it reaches the end of the list, including after removals.
        /// </summary>
        private int pendingHostEnvironmentCursor;
        private long environmentRequestsStale;
        /// <summary>
        /// Scans granted in the current frame; EnvironmentScanAllowed permits one until
        /// ResetEnvironmentScanBudget zeroes it.
        /// </summary>
        private int environmentScansThisFrame;
        private long environmentScanBudgetHits;
        /// <summary>
        /// Replays still allowed this frame; refilled to EnvironmentReplaysPerFrame and counted
        /// down only when EnvironmentReplayAllowed grants one.
        /// </summary>
        private int environmentReplaysThisFrame;
        private long environmentReplaysDeferred;
        private long environmentReplaysStale;
        /// <summary>
        /// High-water mark of how many replays were parked at once, raised in
        /// DeferEnvironmentReplay.
        /// </summary>
        private long environmentReplaysPendingMax;
        /// <summary>
        /// Time of the last pathing-trap dump, which keeps dumps at least 2 s apart.
        /// </summary>
        private float pathingTrapVisAt;
        private Dungeon pathingTrapVisDungeon;
        /// <summary>
        /// Pathing traps found for pathingTrapVisDungeon; rebuilt only when the dungeon instance
        /// changes, so the object search is not repeated on every dump.
        /// </summary>
        private PathingTrapController[] pathingTrapVisCache;
        private bool clientRecoveryRequired;
        private bool gunSoulWorldRecovering;
        private bool gunSoulWorldRecoveryReady;
        /// <summary>
        /// Retry count per environment id for the current episode; with
        /// pendingEnvironmentReplayFirstAt it decides when DrainEnvironmentReplays gives up.
        /// </summary>
        private readonly Dictionary<int, int> pendingEnvironmentReplayAttempts = new Dictionary<int, int>();
        private readonly Dictionary<int, float> pendingEnvironmentReplayFirstAt = new Dictionary<int, float>();
        /// <summary>
        /// Last emission time per channel for EnvironmentLogThrottled.
        /// </summary>
        private readonly Dictionary<string, float> environmentLogLast = new Dictionary<string, float>();
        /// <summary>
        /// Per-client request queues serviced round-robin; a client entry is removed when a scan
        /// finds its queue empty.
        /// </summary>
        private readonly List<HostEnvironmentQueue> pendingHostEnvironmentRequests =
            new List<HostEnvironmentQueue>();
        /// <summary>
        /// Parked replay packets by environment id, each a private copy; the other
        /// pendingEnvironmentReplay dictionaries hold due time, defer time, epoch and floor under
        /// the same id.
        /// </summary>
        private readonly Dictionary<int, byte[]> pendingEnvironmentReplays = new Dictionary<int, byte[]>();
        private readonly Dictionary<int, float> pendingEnvironmentReplayAt = new Dictionary<int, float>();
        /// <summary>
        /// Session epoch and floor captured at defer time; a drained replay whose values no longer
        /// match is discarded as stale.
        /// </summary>
        private readonly Dictionary<int, uint> pendingEnvironmentReplayEpoch = new Dictionary<int, uint>();
        private readonly Dictionary<int, int> pendingEnvironmentReplayFloor = new Dictionary<int, int>();
        private readonly Dictionary<int, float> pendingEnvironmentReplayDeferredAt = new Dictionary<int, float>();

        /// <summary>
        /// Removes from the shared AllBros list every entry whose AI actor exists but is disabled,
        /// and returns how many were removed. Walking from the end keeps RemoveAt from shifting
        /// entries that have not been visited yet. Null entries and entries without an actor stay
        /// in place. Example: for [enabled, disabled, null] only the middle entry goes and the
        /// method returns 1.
        /// </summary>
        private int UnregisterReplicaBros()
        {
            List<BroController> bros = StaticReferenceManager.AllBros;
            if (bros == null || bros.Count == 0) { return 0; }
            int removed = 0;
            for (int i = bros.Count - 1; i >= 0; i--)
            {
                BroController candidate = bros[i];
                if (candidate == null) { continue; }
                AIActor candidateActor = candidate.aiActor;
                if (candidateActor != null && !candidateActor.enabled)
                {
                    bros.RemoveAt(i);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>
        /// Host pump for queued client environment requests, taking at most three per call, or
        /// fewer if fewer are queued at entry. Each pass picks a client from the cursor and rejects
        /// stale work; otherwise it applies the request by kind. A request whose apply returns
        /// status 4 goes back to the end of that client's queue with the counters restored, so a
        /// later pass or tick sees it again. With crestOnly true, only requests carrying a crest
        /// offering are taken.
        /// </summary>
        private void TickHostEnvironmentRequests(bool crestOnly = false)
        {
            // Example: with 10 requests queued, one call services 3 and leaves 7.
            const int drainPerFrame = 3;
            for (int drained = Math.Min(drainPerFrame, pendingHostEnvironmentCount); drained > 0; drained--)
            {
                if (pendingHostEnvironmentCount == 0) { return; }
                HostEnvironmentQueue selectedClient = null;
                // Requests already admitted keep their FIFO order; a Crest answer merely
                // jumps the unrelated backlog. Under the crest-first pump, other work is
                // requeued into its original order and the next frame services it.
                PendingEnvironmentRequest crestRequest = null;
                int scanLimit = pendingHostEnvironmentRequests.Count;
                // The scan may visit scanLimit + 1 slots, so after the cursor wraps the starting
                // slot is looked at once more; removing an empty queue also counts as a visit.
                for (int scanned = 0; scanned <= scanLimit &&
                    selectedClient == null;)
                {
                    // Removals can leave the cursor past the end, so it wraps before indexing.
                    if (pendingHostEnvironmentCursor >= pendingHostEnvironmentRequests.Count)
                    {
                        pendingHostEnvironmentCursor = 0;
                    }
                    if (pendingHostEnvironmentRequests.Count == 0) { break; }
                    HostEnvironmentQueue candidate =
                        pendingHostEnvironmentRequests[pendingHostEnvironmentCursor];
                    if (candidate.requests.Count > 0)
                    {
                        // Outside crest mode the first non-empty queue found is taken as it is.
                        if (!crestOnly)
                        {
                            selectedClient = candidate;
                            break;
                        }
                        // One full rotation pulls out the first crest request and re-enqueues
                        // every other request, which leaves their relative order unchanged.
                        int countBefore = candidate.requests.Count;
                        for (int rotations = 0; rotations < countBefore; rotations++)
                        {
                            PendingEnvironmentRequest request = candidate.requests.Dequeue();
                            if (crestRequest == null && request.crestOffering != null)
                            {
                                crestRequest = request;
                            }
                            else
                            {
                                candidate.requests.Enqueue(request);
                            }
                        }
                        if (crestRequest != null)
                        {
                            selectedClient = candidate;
                            break;
                        }
                        // This queue holds no crest request, so the scan moves to the next client
                        // and keeps this non-empty queue.
                        pendingHostEnvironmentCursor++;
                        scanned++;
                        continue;
                    }
                    // An empty queue is removed rather than skipped, so the cursor already points
                    // at the next client and is not advanced.
                    pendingHostEnvironmentRequests.RemoveAt(pendingHostEnvironmentCursor);
                    if (pendingHostEnvironmentCursor >= pendingHostEnvironmentRequests.Count)
                    {
                        pendingHostEnvironmentCursor = 0;
                    }
                    scanned++;
                }
                // No client had eligible work (in crest mode, none held a crest request), so the
                // rest of this call's drain slots go unused.
                if (selectedClient == null) { return; }

                // A crest request was already dequeued during the rotation; otherwise the head of
                // the selected queue is taken.
                PendingEnvironmentRequest pending = crestRequest ?? selectedClient.requests.Dequeue();
                pendingHostEnvironmentCount--;
                // Moving past the serviced client makes the next pass start at the following one,
                // so clients take turns.
                pendingHostEnvironmentCursor++;
                if (pendingHostEnvironmentCursor >= pendingHostEnvironmentRequests.Count)
                {
                    pendingHostEnvironmentCursor = 0;
                }
                // Work is stale if it was queued under another session epoch or host floor. It is
                // also stale if it carries a non-zero connection generation that the client's
                // current connection does not match, or the connection is gone.
                if (pending.epoch != sessionEpoch ||
                    pending.floor != hostFloorCounter ||
                    (pending.connectionGeneration != 0 && (
                        selectedClient.connection == null ||
                        selectedClient.connection.connectionGeneration != pending.connectionGeneration)))
                {
                    // The in-flight count is released on both the stale and the live path, and
                    // never goes below zero.
                    environmentRequestsStale++;
                    if (selectedClient.connection != null && selectedClient.connection.environmentInFlight > 0)
                    {
                        selectedClient.connection.environmentInFlight--;
                    }
                    if (pending.crestOffering != null)
                    {
                        // Never apply stale work, but never strand the requester's screen.
                        CrestOfferingTransaction transaction;
                        if (crestOfferings.TryGetValue(pending.crestOffering.operation, out transaction))
                        {
                            RejectCrestOffering(transaction);
                        }
                    }
                    else
                    {
                        // Stale non-crest work is recorded in the ledger and acknowledged with
                        // status 3; the ack echoes the object id read from bytes 8–11 of the
                        // packet.
                        if (selectedClient.connection != null)
                        {
                            selectedClient.connection.environmentLedger.Update(
                                pending.txn,
                                3);
                        }
                        SendEnvironmentAck(pending.source, 3,
                            pending.txn, BitConverter.ToInt32(pending.packet, 8), 0);
                    }
                    // Skipping to the next pass still uses up one of this call's drain slots.
                    continue;
                }
                if (selectedClient.connection != null && selectedClient.connection.environmentInFlight > 0)
                {
                    selectedClient.connection.environmentInFlight--;
                }
                // Only applied work is profiled.
                long localStart = profileClock.ElapsedTicks;
                // A crest offering whose transaction no longer exists is neither applied nor
                // acknowledged here.
                if (pending.crestOffering != null)
                {
                    CrestOfferingTransaction transaction;
                    if (crestOfferings.TryGetValue(pending.crestOffering.operation, out transaction))
                    {
                        BeginCrestOffering(transaction, pending.slot);
                    }
                }
                else if (pending.packet[25] == (byte)5 &&
                    pending.packet[24] == 8)
                {
                    // Deferred Truth chest conversion: retried while the request is
                    // younger than five seconds, then settled as a rejection.
                    int chestId = BitConverter.ToInt32(pending.packet, 8);
                    byte status = ApplyTruthChestRequest(chestId);
                    // Example: a request received at 10.0 that returns 4 when polled at 12.3 is
                    // requeued; polled again at 15.1, it is settled as 3 and acknowledged.
                    if (status == 4)
                    {
                        if (Time.unscaledTime - pending.receivedAt < 5.0f)
                        {
                            // Requeueing restores the pending and in-flight counts that the
                            // dequeue consumed.
                            selectedClient.requests.Enqueue(pending);
                            pendingHostEnvironmentCount++;
                            selectedClient.connection.environmentInFlight++;
                            continue;
                        }
                        status = 3;
                    }
                    selectedClient.connection.environmentLedger.Update(pending.txn, status);
                    SendEnvironmentAck(pending.source, status,
                        pending.txn, chestId, 0);
                }
                else if (pending.packet[25] ==
                    (byte)18)
                {
                    // Here the first status returned is final, with no retry path.
                    byte status = ApplyBigShotgunRequest(pending.packet, pending.slot);
                    selectedClient.connection.environmentLedger.Update(pending.txn, status);
                    SendEnvironmentAck(pending.source, status, pending.txn,
                        BitConverter.ToInt32(pending.packet, 8), 0);
                }
                else if (pending.packet[25] == 19)
                {
                    // The packet is decoded into the trapdoor message before it is applied; the
                    // same 5 s retry rule as the chest conversion follows.
                    RatTrapdoorOpen trap = RatTrapdoorWire.Read(pending.packet);
                    byte status = ApplyRatTrapdoorRequest(trap);
                    if (status == 4)
                    {
                        if (Time.unscaledTime - pending.receivedAt < 5.0f)
                        {
                            selectedClient.requests.Enqueue(pending);
                            pendingHostEnvironmentCount++;
                            selectedClient.connection.environmentInFlight++;
                            continue;
                        }
                        status = 3;
                    }
                    selectedClient.connection.environmentLedger.Update(pending.txn, status);
                    SendEnvironmentAck(pending.source, status, pending.txn,
                        BitConverter.ToInt32(pending.packet, 8), 0);
                }
                else if (pending.packet[25] ==
                    (byte)17)
                {
                    // Same 5 s retry rule as the chest and trapdoor branches.
                    byte status = ApplyNpcBlocknerRequest(pending.packet, pending.slot);
                    if (status == 4)
                    {
                        if (Time.unscaledTime - pending.receivedAt < 5.0f)
                        {
                            selectedClient.requests.Enqueue(pending);
                            pendingHostEnvironmentCount++;
                            selectedClient.connection.environmentInFlight++;
                            continue;
                        }
                        status = 3;
                    }
                    selectedClient.connection.environmentLedger.Update(pending.txn, status);
                    SendEnvironmentAck(pending.source, status, pending.txn,
                        BitConverter.ToInt32(pending.packet, 8), 0);
                }
                else if (pending.packet[25] == (byte)DiscreteSwitchKind.Fireplace)
                {
                    // The third argument is true only while the request is under 0.5 s old. This
                    // branch sets no age limit of its own, so requeueing goes on for as long as
                    // the apply call returns 4.
                    byte status = ApplyFireplaceRequest(
                        pending.packet,
                        pending.slot,
                        Time.unscaledTime - pending.receivedAt < 0.5f);
                    if (status == 4)
                    {
                        selectedClient.requests.Enqueue(pending);
                        pendingHostEnvironmentCount++;
                        selectedClient.connection.environmentInFlight++;
                        continue;
                    }
                    selectedClient.connection.environmentLedger.Update(pending.txn, status);
                    SendEnvironmentAck(pending.source, status, pending.txn, BitConverter.ToInt32(pending.packet, 8), 0);
                }
                else if (pending.packet[25] == (byte)DiscreteSwitchKind.Kickable)
                {
                    // A kickable request is applied once, and whatever status results is recorded
                    // and acknowledged.
                    byte status = ApplyKickableRequest(pending.packet, pending.slot);
                    selectedClient.connection.environmentLedger.Update(pending.txn, status);
                    SendEnvironmentAck(pending.source, status, pending.txn,
                        BitConverter.ToInt32(pending.packet, 8), 0);
                }
                else if (pending.packet[25] ==
                    (byte)DiscreteSwitchKind.Torch)
                {
                    // Torch and demon-face water requests use payloads already decoded on the
                    // pending entry, and their acks echo that payload's Id rather than packet
                    // bytes.
                    byte status = ApplyTorchRequest(pending.torch);
                    selectedClient.connection.environmentLedger.Update(pending.txn, status);
                    SendEnvironmentAck(pending.source, status, pending.txn, pending.torch.Id, 0);
                }
                else if (pending.packet[25] ==
                    (byte)DiscreteSwitchKind.DemonFaceWater)
                {
                    byte status = ApplyDemonFaceWaterRequest(pending.demonFaceWater);
                    selectedClient.connection.environmentLedger.Update(pending.txn, status);
                    SendEnvironmentAck(pending.source, status, pending.txn,
                        pending.demonFaceWater.Id, 0);
                }
                else if (pending.packet[25] == (byte)DiscreteSwitchKind.PlayerLever)
                {
                    // The host cannot apply a room-door lever pull on behalf of a
                    // guest, so the request is answered as unsupported rather than
                    // claiming it was applied.
                    const int UnsupportedPlayerLever = 3;
                    selectedClient.connection.environmentLedger.Update(
                        pending.txn, UnsupportedPlayerLever);
                    SendEnvironmentAck(pending.source, UnsupportedPlayerLever, pending.txn,
                        BitConverter.ToInt32(pending.packet, 8), 0);
                }
                else if (pending.packet[24] == (byte)9)
                {
                    // Byte 24 is checked only after none of the byte-25 kinds above matched, so a
                    // packet matching both takes the earlier branch.
                    byte status = ApplyHangingInteractionRequest(
                        pending.packet,
                        pending.slot);
                    selectedClient.connection.environmentLedger.Update(pending.txn, status);
                    SendEnvironmentAck(pending.source, status, pending.txn,
                        BitConverter.ToInt32(pending.packet, 8), 0);
                }
                else if (pending.personalVariant != null)
                {
                    // A personal variant is applied for this connection's participant, and the ack
                    // echoes the variant's source.
                    byte status = ApplyNpcPersonalVariant(
                        pending.personalVariant,
                        selectedClient.connection.participantId);
                    selectedClient.connection.environmentLedger.Update(pending.txn, status);
                    SendEnvironmentAck(
                        pending.source,
                        status,
                        pending.txn,
                        pending.personalVariant.source,
                        0);
                }
                else if (pending.packet[24] == (byte)EnvironmentKind.Trap)
                {
                    // The trap path records its own outcome in the ledger passed in; a false
                    // return requeues the request, with no age limit in this branch.
                    if (!TryApplyQueuedEnvironmentTrapRequest(
                        pending,
                        selectedClient.connection.environmentLedger))
                    {
                        selectedClient.requests.Enqueue(pending);
                        pendingHostEnvironmentCount++;
                        selectedClient.connection.environmentInFlight++;
                        continue;
                    }
                }
                else
                {
                    // Fallback for all other kinds: txn and source are handed to
                    // ApplyEnvironmentRequest, and no ack is sent here. A status 4 is written to
                    // the ledger as 5 instead of being retried.
                    byte status = ApplyEnvironmentRequest(
                        pending.packet,
                        pending.slot,
                        pending.txn,
                        pending.source);
                    selectedClient.connection.environmentLedger.Update(
                        pending.txn,
                        status == 4
                            ? (byte)5
                            : status);
                }
                // Only requests that reach this point are profiled; stale, requeued and retried
                // passes leave earlier through continue.
                PerfDeferredWork(
                    ProfileSeconds(profileClock.ElapsedTicks - localStart) * 1000.0,
                    "env-request");
                PerfBusinessApplied(pending.receivedAt, "env-request");
            }
        }

        // Engine-wide object scans are capped at one per frame; over-budget callers get
        // false, defer their work to a later frame and the suppressed demand is counted.
        private void ResetEnvironmentScanBudget()
        {
            environmentScansThisFrame = 0;
            environmentReplaysThisFrame = EnvironmentReplaysPerFrame;
        }

        /// <summary>
        /// Grants one replay from this frame's allowance when the scene is ready and no client
        /// recovery holds replays; a refusal leaves the allowance as it was.
        /// </summary>
        private bool EnvironmentReplayAllowed()
        {
            if (environmentReplaysThisFrame <= 0 ||
                !EnvironmentSceneReady() ||
                ClientRecoveryEnvironmentHeld())
            {
                return false;
            }
            environmentReplaysThisFrame--;
            return true;
        }

        // While a client recovers its world from the host, environment replays wait
        // until the recovery reports ready.
        private bool ClientRecoveryEnvironmentHeld()
        {
            // The host is never held. On a client, any pending recovery flag holds replays until
            // gunSoulWorldRecoveryReady is set, which releases them even while the flags stay set.
            return IsClient && (clientRecoveryRequired || clientHostResumeRequired ||
                gunSoulWorldRecovering) && !gunSoulWorldRecoveryReady;
        }

        /// <summary>
        /// Parks a replay packet for a later retry, or refreshes one already parked under the same
        /// id. Once 4096 ids are pending a new id is dropped without notice, while an existing id
        /// is always overwritten. The packet is cloned, so the parked copy does not change with the
        /// caller's buffer.
        /// </summary>
        private void DeferEnvironmentReplay(int id, byte[] packet, bool readyForUpdate = false)
        {
            if (!pendingEnvironmentReplays.ContainsKey(id) &&
                pendingEnvironmentReplays.Count >= 4096) { return; }
            // Counts only ids that were not already parked.
            if (!pendingEnvironmentReplays.ContainsKey(id)) { environmentReplaysDeferred++; }
            pendingEnvironmentReplays[id] = (byte[])packet.Clone();
            pendingEnvironmentReplayDeferredAt[id] = Time.unscaledTime;
            int attempts;
            if (!pendingEnvironmentReplayAttempts.TryGetValue(id, out attempts))
            {
                attempts = 0;
                // The patience window opens at the first defer and survives later retries.
                pendingEnvironmentReplayFirstAt[id] = Time.unscaledTime;
            }
            pendingEnvironmentReplayAttempts[id] = attempts + 1;
            // Retry next frame when ready, otherwise after 0.25 s; from the eighth
            // attempt on, retries are spaced 5 s apart.
            pendingEnvironmentReplayAt[id] = Time.unscaledTime +
                (readyForUpdate ? 0.0f : 0.25f);
            // Example: a first defer at t=10.0 makes attempt 1, due at 10.25. The defer that sets
            // attempt 8 moves the due time to 5 s ahead, whatever readyForUpdate says.
            if (pendingEnvironmentReplayAttempts[id] >= 8)
            {
                pendingEnvironmentReplayAt[id] = Time.unscaledTime + 5.0f;
            }
            // Epoch and floor are captured again on every defer, so a refreshed entry carries the
            // current values.
            pendingEnvironmentReplayEpoch[id] = sessionEpoch;
            pendingEnvironmentReplayFloor[id] = myFloor;
            if (pendingEnvironmentReplays.Count > environmentReplaysPendingMax)
            {
                environmentReplaysPendingMax = pendingEnvironmentReplays.Count;
            }
        }

        // True once a replay has been attempted at least eight times and at least
        // two seconds have passed since its first defer.
        private bool EnvironmentReplayEpisodeExhausted(int id)
        {
            int attempts;
            if (!pendingEnvironmentReplayAttempts.TryGetValue(id, out attempts)) { return false; }
            float firstAt;
            if (!pendingEnvironmentReplayFirstAt.TryGetValue(id, out firstAt)) { return false; }
            // Example: with defers 0.25 s apart, attempt 8 comes about 1.75 s after the first
            // defer and its retry waits 5 s; the check at about 6.75 s then sees 8 attempts and
            // more than 2 s elapsed, and returns true. With retries every frame, eight attempts
            // can come well inside 2 s, and it stays false.
            if (attempts < 8) { return false; }
            return Time.unscaledTime - firstAt >= 2.0f;
        }

        /// <summary>
        /// Ends only the retry episode; the parked packet and its timing entries are left as they
        /// are.
        /// </summary>
        private void EnvironmentReplayEpisodeClear(int id)
        {
            pendingEnvironmentReplayAttempts.Remove(id);
            pendingEnvironmentReplayFirstAt.Remove(id);
        }

        // Clears every per-id deferred-replay structure in one place.
        private void ClearPendingEnvironmentReplay(int id)
        {
            pendingEnvironmentReplays.Remove(id);
            pendingEnvironmentReplayAt.Remove(id);
            pendingEnvironmentReplayDeferredAt.Remove(id);
            pendingEnvironmentReplayEpoch.Remove(id);
            pendingEnvironmentReplayFloor.Remove(id);
            EnvironmentReplayEpisodeClear(id);
        }

        /// <summary>
        /// Retries up to budget parked replays whose due time has passed, and does nothing while a
        /// client recovery holds replays. Each pick is removed, checked against the current epoch
        /// and floor, then dispatched on kind (byte 24) and status (byte 25). Success ends the
        /// episode. Failure re-parks the packet, keeps a certified case pending on a 5 s window, or
        /// gives up in favour of a later snapshot.
        /// </summary>
        private void DrainEnvironmentReplays(int budget)
        {
            if (ClientRecoveryEnvironmentHeld() || pendingEnvironmentReplays.Count == 0) { return; }
            while (budget-- > 0 && pendingEnvironmentReplays.Count > 0)
            {
                int id = 0;
                bool found = false;
                // Takes the first due id in the dictionary's enumeration order, which is not
                // sorted by due time; an id with no due time counts as due.
                foreach (int candidate in pendingEnvironmentReplays.Keys)
                {
                    float at;
                    if (!pendingEnvironmentReplayAt.TryGetValue(candidate, out at) ||
                        Time.unscaledTime >= at)
                    {
                        id = candidate;
                        found = true;
                        break;
                    }
                }
                // Nothing is due yet, so the remaining budget goes unused on this call.
                if (!found) { break; }
                byte[] packet = pendingEnvironmentReplays[id];
                // The entry is removed before the replay, so a failure comes back through
                // DeferEnvironmentReplay; the attempt count survives because the episode
                // dictionaries are not touched here.
                pendingEnvironmentReplays.Remove(id);
                pendingEnvironmentReplayAt.Remove(id);
                pendingEnvironmentReplayDeferredAt.Remove(id);
                uint epoch;
                // A missing epoch or floor reads as 0 and is compared like any other value.
                pendingEnvironmentReplayEpoch.TryGetValue(id, out epoch);
                int floor;
                pendingEnvironmentReplayFloor.TryGetValue(id, out floor);
                pendingEnvironmentReplayEpoch.Remove(id);
                pendingEnvironmentReplayFloor.Remove(id);
                // Stale replays are dropped without a retry, and their episode is cleared.
                if (epoch != sessionEpoch || floor != myFloor)
                {
                    environmentReplaysStale++;
                    EnvironmentReplayEpisodeClear(id);
                    continue;
                }
                long localStart = profileClock.ElapsedTicks;
                byte kind = packet[24];
                byte status = packet[25];
                bool replayed;
                if (status == (byte)EnvironmentStatus.Destroyed &&
                    !TryReplayBossRewardChestBirth(id))
                {
                    // A boss reward chest must be born (or certified absent) before a
                    // destroyed state may be applied to the same id.
                    replayed = false;
                }
                else if (kind == 2 && status == (byte)EnvironmentStatus.Destroyed)
                {
                    // A kind 2 destroyed state needs no action and counts as replayed.
                    replayed = true;
                }
                else if (kind == 2 && status == (byte)EnvironmentStatus.Created)
                {
                    replayed = TrySpawnFoldingTable(environmentStates[id]);
                }
                else if (kind == 3 && status == (byte)EnvironmentStatus.Destroyed)
                {
                    // Bytes 16–23 hold the two floats of a position used to find the object.
                    replayed = TryReplayChestOpen(
                        id,
                        new Vector2(BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20)));
                }
                else if (kind == 0 && status == (byte)EnvironmentStatus.Locked)
                {
                    // For kind 0 Locked, bytes 28–31 add one more float that is passed to
                    // TryReplayMajorHitPoints.
                    replayed = TryReplayMajorHitPoints(
                        id,
                        new Vector2(BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20)),
                        BitConverter.ToSingle(packet, 28));
                }
                else if (kind == 0)
                {
                    // Every other kind 0 status needs no action and counts as replayed.
                    replayed = true;
                }
                else
                {
                    replayed = TryReplayEnvironmentState(packet);
                }
                if (!replayed)
                {
                    // A failed replay counts as certified for any of these: a terminal status for
                    // its kind; kind 1 destroyed; destroyed for kinds 7 or 12, or with any bit of
                    // mask 12 set in byte 27; kind 1 with status 24.
                    bool completeCertifiedAbsent = IsColumnTerminalStatus(status, kind);
                    bool healingQuery = kind == 1 &&
                        status == (byte)EnvironmentStatus.Destroyed;
                    bool pureAvailabilityStatus = status == (byte)EnvironmentStatus.Destroyed &&
                        (kind == 7 || kind == 12 ||
                        (packet[27] & 12) != 0);
                    bool authorityBounded = status == 24 && kind == 1;
                    bool certified = completeCertifiedAbsent ||
                        healingQuery || pureAvailabilityStatus || authorityBounded;
                    int attempts;
                    // Certified replays past eight attempts are never given up; they are parked
                    // again with a growing attempt count and a due time 5 s ahead.
                    if (certified &&
                        pendingEnvironmentReplayAttempts.TryGetValue(id, out attempts) &&
                        attempts >= 8)
                    {
                        // Bounded patience elapsed while the object was still
                        // unavailable: keep it pending and re-window the retry.
                        DeferEnvironmentReplay(id, packet, false);
                        pendingEnvironmentReplayAt[id] = Time.unscaledTime + 5.0f;
                    }
                    else if (EnvironmentReplayEpisodeExhausted(id))
                    {
                        // Give up: the state is applied from the next snapshot instead.
                        EnvironmentReplayEpisodeClear(id);
                        EnvironmentState givenUp;
                        if (environmentStates.TryGetValue(id, out givenUp))
                        {
                            givenUp.replayOnSnapshotAt = Time.unscaledTime + 5.0f;
                        }
                        environmentReplaysGaveUp++;
                        // Only the first eight give-ups are logged, while environmentReplaysGaveUp
                        // keeps counting all of them.
                        if (environmentReplaysGiveUpLogged < 8)
                        {
                            environmentReplaysGiveUpLogged++;
                            LogBoth("ENV-REPLAY-GIVEUP id=" + id +
                                " kind=" + status + " status=" + kind +
                                " attempts=" + 8);
                        }
                    }
                    else
                    {
                        // Failures that are neither certified past eight attempts nor exhausted
                        // are parked again on the normal schedule.
                        DeferEnvironmentReplay(id, packet, false);
                    }
                }
                else
                {
                    EnvironmentReplayEpisodeClear(id);
                }
                PerfDeferredWork(
                    ProfileSeconds(profileClock.ElapsedTicks - localStart) * 1000.0,
                    "env-replay");
            }
        }

        /// <summary>
        /// Grants at most one scan per frame; each refused call adds one to
        /// environmentScanBudgetHits.
        /// </summary>
        private bool EnvironmentScanAllowed()
        {
            if (environmentScansThisFrame >= 1)
            {
                environmentScanBudgetHits++;
                return false;
            }
            environmentScansThisFrame++;
            return true;
        }

        // Logs at most one line per channel per second; repeats are counted and the
        // count is reported with the next line that gets through.
        private void EnvironmentLogThrottled(string channel, string message)
        {
            // The suppressed count is shared by all channels. Example: three lines on channel A
            // within 0.4 s print the first and suppress two; a first line on channel B then prints
            // with "(+2 suppressed)" and resets the count.
            float last;
            if (environmentLogLast.TryGetValue(channel, out last) &&
                Time.unscaledTime - last < 1.0f)
            {
                environmentLogSuppressed++;
                return;
            }
            environmentLogLast[channel] = Time.unscaledTime;
            LogBoth(message + (environmentLogSuppressed > 0
                ? " (+" + environmentLogSuppressed + " suppressed)" : ""));
            environmentLogSuppressed = 0;
        }

        /// <summary>
        /// Verbose-only diagnostic that logs, at most every 2 s, each pathing trap that has a
        /// PathMover: path parameter, node index, position, paused flag, speed and node count. It
        /// is skipped while there is no dungeon or one is generating.
        /// </summary>
        private void LogPathingTrapVis()
        {
            if (!verboseLogs || !sessionStarted) { return; }
            if (Time.unscaledTime - pathingTrapVisAt < 2.0f) { return; }
            pathingTrapVisAt = Time.unscaledTime;
            Dungeon dungeon = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
            if (dungeon == null || Dungeon.IsGenerating) { return; }
            // The trap array is searched again only when the dungeon instance changes; traps
            // destroyed since then compare equal to null and are skipped below.
            if (!ReferenceEquals(pathingTrapVisDungeon, dungeon) || pathingTrapVisCache == null)
            {
                pathingTrapVisDungeon = dungeon;
                pathingTrapVisCache = FindObjectsOfType<PathingTrapController>();
            }
            for (int i = 0; i < pathingTrapVisCache.Length; i++)
            {
                PathingTrapController trap = pathingTrapVisCache[i];
                if (trap == null) { continue; }
                PathMover mover = trap.GetComponent<PathMover>();
                if (mover == null) { continue; }
                Vector2 position = trap.transform.position;
                Vector2 velocity = trap.specRigidbody != null
                    ? trap.specRigidbody.Velocity : Vector2.zero;
                LogBoth("[env-vis pathing] tag=" + EnvVisTag() +
                    " id=" + EnvironmentId(EnvironmentKind.Trap, trap) +
                    " param=" + mover.GetParametrizedPathPosition().ToString("0.000", CultureInfo.InvariantCulture) +
                    " index=" + mover.CurrentIndex +
                    " pos=" + position.x.ToString("0.0", CultureInfo.InvariantCulture) +
                    "," + position.y.ToString("0.0", CultureInfo.InvariantCulture) +
                    " paused=" + (mover.Paused ? 1 : 0) +
                    " vel=" + velocity.magnitude.ToString("0.00", CultureInfo.InvariantCulture) +
                    " nodes=" + (mover.Path != null && mover.Path.nodes != null ? mover.Path.nodes.Count : 0));
            }
        }
    }
}
