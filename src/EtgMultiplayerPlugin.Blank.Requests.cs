/*
 * Replicates blanks across a multiplayer session. Harmony postfixes on the game's blank and
 * table-flip blank methods turn a local blank into network traffic. A client sends a
 * transaction-numbered request to the host and retries it until acknowledged; the host checks,
 * deduplicates and queues it, then runs it with the sender's slot attributed, acknowledges it and
 * relays it to every live peer. Clients queue relayed blanks and replay them, except their own
 * echo, which only commits the sequence. Both sides drain the shared pendingBlankReplays list
 * through TickDeferredBlanks, and the replayingBlank flag set during a replay stops the postfixes
 * from emitting it again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using BepInEx.Logging;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Adds the stored blank capability to a radial damage call, only when the silencer passed
        /// in is the same object as blankDamageSilencer and blankDamageCapability is set: damage is
        /// increased by the capability's damage and the radius raised to the larger of the two.
        /// Example: damage 10, radius 5 with a capability of damage 3 and radius 8 gives damage 13
        /// over radius 8; any other silencer passes the values through unchanged.
        /// </summary>
        private static void ApplyBlankRadialDamage(float damage, Vector3 position, float radius,
            bool damagePlayers, bool damageEnemies, bool ignoreDamageCaps,
            VFXPool hitVFX, SilencerInstance silencer)
        {
            if (object.ReferenceEquals(silencer, blankDamageSilencer) &&
                blankDamageCapability != null)
            {
                damage += blankDamageCapability.damage;
                radius = Mathf.Max(radius, blankDamageCapability.damageRadius);
            }
            Exploder.DoRadialDamage(damage, position, radius, damagePlayers, damageEnemies,
                                    ignoreDamageCaps, hitVFX);
        }

        // When the host's own player blanks, any remote attribution is cleared
        // for the duration of the original call and restored afterwards.
        public static void BlankNativeAttributionPrefix(PlayerController user, ref object __state)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.hosting || !p.sessionStarted ||
                user == null || user != GameManager.Instance.PrimaryPlayer) { return; }
            // The previous slots go into __state, which Harmony hands to the finalizer; when this
            // prefix returns early __state stays null and the finalizer leaves the slots alone.
            __state = new int[] { p.applyingEffectAttributionSlot, p.applyingFreezeHitSlot };
            // Slot 0 is the value the host uses for itself elsewhere in this file, as in
            // EmitLocalBlank.
            p.applyingEffectAttributionSlot = 0;
            p.applyingFreezeHitSlot = 0;
        }

        /// <summary>
        /// Runs as a Harmony finalizer, so the saved slots are restored even if the original blank
        /// method throws.
        /// </summary>
        public static void BlankNativeAttributionFinalizer(object __state)
        {
            if (__state == null) { return; }
            int[] saved = (int[])__state;
            Instance.applyingEffectAttributionSlot = saved[0];
            Instance.applyingFreezeHitSlot = saved[1];
        }

        // Reads the original call's arguments and normalizes missing ones to
        // their defaults.
        public static void BlankExecutedPostfix(PlayerController __instance, object[] __args)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.sessionStarted || __instance == null) { return; }
            // A blank replayed from the network runs through the same game method; returning here
            // keeps it from being emitted again and bouncing between peers.
            if (p.replayingBlank) { return; }
            // Ghosts, downed or dead players and shadow players produce no replicated blank.
            if (__instance.IsGhost ||
                p.localDowned || (__instance.healthHaver != null && __instance.healthHaver.IsDead) ||
                IsShadowPlayer(__instance)) { return; }
            // Defaults apply when an argument is missing or of another type: radius 25, ring time
            // 0.5 s, loud, breaking walls and objects.
            float radius = ArgFloat(__args, 0, 25f);
            float ringTime = ArgFloat(__args, 1, 0.5f);
            bool silent = ArgBool(__args, 2, false);
            bool breaksWalls = ArgBool(__args, 3, true);
            // The fifth argument is an optional center; anything other than a Vector2 leaves it
            // null and the player's center is used.
            Vector2? center = (__args != null && __args.Length > 4) ? __args[4] as Vector2? : null;
            bool breaksObjects = ArgBool(__args, 5, true);
            Vector2 explosion = center.HasValue ? center.Value : __instance.CenterPosition;
            p.EmitLocalBlank(explosion, radius, ringTime, silent, breaksWalls, breaksObjects, "ForceBlank");
        }

        public static void TableBlankPostfix(TableFlipItem __instance, object[] __args)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.sessionStarted || __instance == null) { return; }
            if (p.replayingBlank) { return; }
            // Only a downed local player or a ghost owner stops the emit here.
            if (p.localDowned || (__instance.Owner != null && __instance.Owner.IsGhost)) { return; }
            // A table flip echoed from a remote player is not emitted again.
            if (Time.unscaledTime <= p.remoteTableFlipUntil) { return; }
            // Argument order differs from the force-blank call: the center comes first, then
            // radius, ring time and the three flags. Without a center argument the owner's center
            // is used, or the origin when there is no owner.
            Vector2 explosion = (__args != null && __args.Length > 0 && __args[0] is Vector2)
                                ? (Vector2)__args[0]
                                : (__instance.Owner != null ? __instance.Owner.CenterPosition : Vector2.zero);
            float radius = ArgFloat(__args, 1, 25f);
            float ringTime = ArgFloat(__args, 2, 0.5f);
            bool silent = ArgBool(__args, 3, false);
            bool breaksWalls = ArgBool(__args, 4, true);
            bool breaksObjects = ArgBool(__args, 5, true);
            p.EmitLocalBlank(explosion, radius, ringTime, silent, breaksWalls, breaksObjects, "TableTech");
        }

        /// <summary>
        /// Returns the argument only when it is a boxed float; a boxed int or double at that index
        /// falls back, as does a null or short array.
        /// </summary>
        private static float ArgFloat(object[] args, int index, float fallback)
        {
            return args != null && index < args.Length && args[index] is float ? (float)args[index] : fallback;
        }

        /// <summary>
        /// Same rule as ArgFloat, for boxed bools.
        /// </summary>
        private static bool ArgBool(object[] args, int index, bool fallback)
        {
            return args != null && index < args.Length && args[index] is bool ? (bool)args[index] : fallback;
        }

        /// <summary>
        /// Synergy checked on a client's primary player to set the reflect-bullets flag on its
        /// request.
        /// </summary>
        private const CustomSynergyType ReflectingBlankSynergy = (CustomSynergyType)383;

        // The host relays its own blank to the peers; clients send a request
        // to the host instead.
        private void EmitLocalBlank(Vector2 center, float radius, float timeAtMaxRadius,
            bool silent, bool breaksWalls, bool breaksObjects, string source)
        {
            // A downed local player, or a ghost or dead primary player, emits nothing.
            if (localDowned) { return; }
            PlayerController slotOne = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (slotOne != null && (slotOne.IsGhost ||
                (slotOne.healthHaver != null && slotOne.healthHaver.IsDead))) { return; }
            // The counter is raised before validation, so it also counts blanks that are then
            // dropped.
            ++blankReplays;
            // A non-finite center is dropped without counting it as invalid.
            if (!IsFinite(center.x) || !IsFinite(center.y)) { return; }
            // Accepted range is radius in (0, 100] and time in [0, 10]; the negated comparison
            // also rejects a NaN radius. HandleBlankUsed and HandleBlankRelay check the same
            // radius and time bounds on receipt.
            if (!(radius > 0f) || radius > 100f ||
                timeAtMaxRadius < 0f || timeAtMaxRadius > 10f)
            {
                ++blankInvalidDatagrams;
                LogBoth("Blank " + source + " produced invalid parameters; not replicated (radius=" +
                        radius + " time=" + timeAtMaxRadius + ")");
                return;
            }
            // A client does not relay on its own; the host runs the blank for it and relays it
            // back.
            if (IsClient)
            {
                bool reflectsBullets = slotOne != null &&
                    slotOne.HasActiveBonusSynergy(ReflectingBlankSynergy, false);
                BeginBlankRequest(center, radius, timeAtMaxRadius, silent, breaksWalls, breaksObjects,
                                  reflectsBullets);
                return;
            }
            // Slot 0 marks the host as environmentActorSlot for the next 4 seconds of unscaled
            // time.
            environmentActorSlot = 0;
            environmentActorExpiresAt = Time.unscaledTime + 4f;
            LogBoth("Host blank consumed (" + source + "); relaying at " + center);
            // Origin slot 0 names the host in the relay.
            BroadcastBlankRelay(center, radius, timeAtMaxRadius, silent, breaksWalls, breaksObjects, 0);
        }

        private void BeginBlankRequest(Vector2 center, float radius, float timeAtMaxRadius,
            bool silent, bool breaksWalls, bool breaksObjects, bool reflectsBullets = false)
        {
            // Transaction numbers come from a counter shared with BroadcastBlankRelay; 0 is
            // skipped on wrap-around because receivers refuse txn 0 as invalid.
            ++blankTransactionCounter;
            if (blankTransactionCounter == 0u) { ++blankTransactionCounter; }
            uint txn = blankTransactionCounter;
            // A blank names the capabilities its sender holds.
            uint capabilityRevision;
            GameManager g = GameManager.HasInstance ? GameManager.Instance : null;
            // Capability ids and their revision come from the primary player; the datagram is
            // sized for their count before they are written.
            int[] riderIds = CollectBlankCapabilityIds(g != null ? g.PrimaryPlayer : null,
                                                       out capabilityRevision);
            byte[] datagram = BuildBlankDatagram(center, radius, timeAtMaxRadius, silent,
                breaksWalls, breaksObjects, txn, false,
                riderIds == null ? 0 : riderIds.Length, reflectsBullets);
            // Writes the revision and ids after the fixed header; the id count byte is set even
            // when there are none.
            WriteBlankCapability(datagram, capabilityRevision, riderIds);
            if (riderIds != null && riderIds.Length > 0)
            {
                ++blankCapabilitySent;
                LogBoth("Blank request txn=" + txn + " names capabilities [" +
                        string.Join(",", Array.ConvertAll(riderIds, id => id.ToString())) +
                        "] rev=" + capabilityRevision);
            }
            // The record keeps the exact bytes, so every retry carries the same txn and payload
            // hash as the first send.
            PendingBlankRequest pending = new PendingBlankRequest();
            pending.packet = datagram;
            pending.txn = txn;
            pending.firstSentAt = Time.unscaledTime;
            // First retry 0.4 s after the initial send; TickBlankRequests keeps that spacing.
            pending.nextRetryAt = Time.unscaledTime + 0.4f;
            pending.attempts = 1;
            // Without a host connection the request is counted as failed and not tracked, so
            // nothing retries it; its txn number is still consumed.
            if (!HasManualPeer)
            {
                ++blankRequestFailures;
                LogBoth("Blank request txn=" + txn + " dropped: no host connection");
                return;
            }
            // Tracked by txn until an ack removes it or TickBlankRequests expires it.
            blankPendingRequests[txn] = pending;
            lastBlankRequestPacket = datagram;
            SendWorldPacket(datagram, manualPeer);
            ++blankRequestsSent;
            LogBoth("Blank request txn=" + txn + " (" + DescribeBlank(silent, breaksWalls, breaksObjects) + ") at " + center);
        }

        // Test hook: resends the last blank request verbatim so the host's
        // deduplication can be checked.
        public void ResendLastBlankRequestForTest(int copies)
        {
            // Every copy carries the same txn and bytes, so the host receives them as repeats of
            // one transaction; a copies value of zero or less sends nothing.
            if (!IsClient || !HasManualPeer || lastBlankRequestPacket == null) { return; }
            for (int i = 0; i < copies; ++i) { SendWorldPacket(lastBlankRequestPacket, manualPeer); }
            LogBoth("Blank request txn retransmitted " + copies + " times for the transaction test");
        }

        // Test observation of how many times the host ran a given transaction.
        public long BlankExecutionsOf(uint txn)
        {
            // Returns 0 for a txn never run and also for one already evicted from the 16-entry
            // history kept by ExecuteHostBlank.
            long runs;
            return blankExecutionCounts.TryGetValue(txn, out runs) ? runs : 0L;
        }

        // Bounded resend of unacknowledged blank requests.
        private void TickBlankRequests()
        {
            // Called on clients from TickDeferredBlanks.
            if (blankPendingRequests.Count == 0) { return; }
            // Expired keys are collected and removed after the loop because removing from the
            // dictionary during enumeration would throw.
            List<uint> expired = null;
            foreach (KeyValuePair<uint, PendingBlankRequest> kv in blankPendingRequests)
            {
                PendingBlankRequest pending = kv.Value;
                if (Time.unscaledTime < pending.nextRetryAt) { continue; }
                // Age is measured from the first send. Example: sends at roughly 0, 0.4, 0.8 up to
                // 2.8 s give eight attempts, and the next due check near 3.2 s finds the request
                // at least 3 s old and expires it; frame timing shifts these points.
                if (Time.unscaledTime - pending.firstSentAt >= 3f)
                {
                    if (expired == null) { expired = new List<uint>(); }
                    expired.Add(kv.Key);
                    ++blankRequestFailures;
                    LogBoth("Blank request txn=" + pending.txn + " was never acknowledged after " +
                            pending.attempts + " attempts (3s); the host did not run it");
                    continue;
                }
                // Resends go to manualPeer, the host connection.
                SendWorldPacket(pending.packet, manualPeer);
                ++pending.attempts;
                pending.nextRetryAt = Time.unscaledTime + 0.4f;
                ++blankRequestRetries;
            }
            if (expired != null)
            {
                for (int i = 0; i < expired.Count; ++i) { blankPendingRequests.Remove(expired[i]); }
            }
        }

        private void HandleBlankAck(byte[] packet)
        {
            // Ack layout as written by SendBlankAck: status at 6, WireRevision at 7, txn at 8;
            // packets of another wire revision are ignored.
            if (!IsClient || packet.Length < 16 || packet[7] != WireRevision) { return; }
            uint txn = BitConverter.ToUInt32(packet, 8);
            byte status = packet[6];
            // Status 0 is a refusal; it leaves the request pending, so it keeps retrying until the
            // 3 s expiry.
            if (status == 0) { return; }
            ++blankAcksReceived;
            // Status 1 (queued) and 2 (executed) both end the retries; only 2 is counted as
            // executed.
            if (status == 2) { ++blankExecutedAcks; }
            blankPendingRequests.Remove(txn);
        }

        private static string DescribeBlank(bool silent, bool breaksWalls, bool breaksObjects)
        {
            return (silent ? "silent" : "loud") + (breaksWalls ? " walls" : "") + (breaksObjects ? " objects" : "");
        }

        /// <summary>
        /// Host side of a client's blank request: checks the datagram, asks the peer's transaction
        /// receiver whether the txn is new, and either queues a host replay or answers with a
        /// refusal ack.
        /// </summary>
        private void HandleBlankUsed(byte[] packet, PeerHandle source)
        {
            // Requires the full 52-byte datagram built by BuildBlankDatagram.
            if (IsClient || !hosting || packet.Length < 52) { return; }
            if (packet[7] != WireRevision) { ++blankInvalidDatagrams; return; }
            // A request carrying the relay flag (8) is refused; relays only travel from the host.
            if ((packet[6] & 8) != 0) { ++blankInvalidDatagrams; return; }
            Peer peer;
            // Unknown senders or peers without an assigned slot get no ack.
            if (!peers.TryGetValue(source, out peer) || peer.assignedSlot <= 0) { return; }
            // A blank from a slot that is down is dropped without an ack, so the client retries
            // until its request expires.
            if (IsCoopDown(peer.assignedSlot)) { return; }
            uint txn = BitConverter.ToUInt32(packet, 24);
            if (txn == 0u) { ++blankInvalidDatagrams; return; }
            float x = BitConverter.ToSingle(packet, 8);
            float y = BitConverter.ToSingle(packet, 12);
            float radius = BitConverter.ToSingle(packet, 16);
            float ringTime = BitConverter.ToSingle(packet, 20);
            // Same bounds as EmitLocalBlank plus a finite check on the ring time; a refusal here
            // is acked with status 0 and reason 3.
            if (!IsFinite(x) || !IsFinite(y) || !(radius > 0f) || radius > 100f ||
                !IsFinite(ringTime) || ringTime < 0f || ringTime > 10f)
            { ++blankInvalidDatagrams; SendBlankAck((byte)peer.assignedSlot, txn, 0, 3, source); return; }

            // The key combines the branch, the peer's origin binding and txn, and the payload hash
            // lets the receiver compare resent bytes. Queueing is allowed only while fewer than 32
            // replays are pending overall and this receiver tracks fewer than 8 transactions.
            ReliableTransactionReceiver receiver = BlankReceiverFor(peer);
            TransactionReceiveResult result = receiver.Receive(txn, new TransactionKey(CurrentBranchId(),
                    WireProtocol.OriginKey(peer.originBinding), 1, txn),
                BlankPayloadHash(packet), Time.unscaledTime,
                pendingBlankReplays.Count < 32 && receiver.TrackedCount < 8);
            // A duplicate is answered from the transaction's current state, so a client whose
            // first ack was lost still stops retrying: executed gives status 2, queued or
            // executing gives 1, any other state gives status 0 with reason 2.
            if (result.Outcome == TransactionOutcome.Duplicate)
            {
                ++blankRequestsDuplicate;
                byte status = result.State == TransactionState.Executed ? (byte)2 :
                              (result.State == TransactionState.Queued || result.State == TransactionState.Executing ? (byte)1 : (byte)0);
                SendBlankAck((byte)peer.assignedSlot, txn, status,
                             status == 0 ? (byte)2 : (byte)0,
                             source);
                return;
            }
            // Transactions too old, outside the receiver's window, evicted or aborted are refused
            // with reason 2; a full queue is refused with reason 1.
            if (result.Outcome == TransactionOutcome.TooOld || result.Outcome == TransactionOutcome.OutsideWindow ||
                result.Outcome == TransactionOutcome.Evicted || result.Outcome == TransactionOutcome.Aborted)
            { ++blankRequestsStale; SendBlankAck((byte)peer.assignedSlot, txn, 0, 2, source); return; }
            if (result.Outcome == TransactionOutcome.QueueFull)
            { ++blankQueueRejects; SendBlankAck((byte)peer.assignedSlot, txn, 0, 1, source); return; }
            // Per-slot counters only cover slots within the array.
            if (peer.assignedSlot < blankRequestsBySlot.Length) { ++blankRequestsBySlot[peer.assignedSlot]; }
            ++blankRequestsAccepted;
            // The replay records what TickDeferredBlanks checks before running it: host floor,
            // session epoch, receive time and connection generation.
            PendingBlankReplay deferred = new PendingBlankReplay();
            deferred.center = new Vector2(x, y);
            deferred.radius = radius;
            deferred.timeAtMaxRadius = ringTime;
            deferred.silent = (packet[6] & 1) != 0;
            deferred.breaksWalls = (packet[6] & 2) != 0;
            deferred.breaksObjects = (packet[6] & 4) != 0;
            deferred.slot = (byte)peer.assignedSlot;
            deferred.txn = txn;
            deferred.floor = hostFloorCounter;
            deferred.epoch = sessionEpoch;
            deferred.receivedAt = Time.unscaledTime;
            deferred.hostReplay = true;
            deferred.source = source;
            // The raw packet is kept so ExecuteHostBlank can commit the same payload hash.
            deferred.rawPacket = packet;
            deferred.originBinding = peer.originBinding;
            deferred.namespaceFloor = NormalizedBlankFloor();
            deferred.connectionGeneration = peer.connectionGeneration;
            // Capability ids are resolved now, from the request's own bytes.
            deferred.capability = ReadBlankCapability(packet, peer.assignedSlot);
            pendingBlankReplays.Add(deferred);
            // Status 1 tells the client the blank is queued; status 2 follows from
            // ExecuteHostBlank once it runs.
            SendBlankAck((byte)peer.assignedSlot, txn, 1, 0, source);
        }

        /// <summary>
        /// Linear search returning the first peer with that slot, or null.
        /// </summary>
        private Peer FindPeerBySlot(int slot)
        {
            foreach (Peer peer in peers.Values)
            {
                if (peer.assignedSlot == slot) { return peer; }
            }
            return null;
        }

        /// <summary>
        /// Removes host replays whose connection generation equals this connection's; the list is
        /// walked backwards so RemoveAt does not skip the next entry. Client replays are left in
        /// place.
        /// </summary>
        private void DiscardHostBlankQueue(Peer connection)
        {
            // Queued blanks of this connection generation are dropped with it
            // so they never run after the connection is gone.
            for (int i = pendingBlankReplays.Count - 1; i >= 0; --i)
            {
                PendingBlankReplay pending = pendingBlankReplays[i];
                if (!pending.hostReplay ||
                    pending.connectionGeneration != connection.connectionGeneration) { continue; }
                pendingBlankReplays.RemoveAt(i);
                ++blankStaleGenerationRejects;
                LogBoth("Discarded queued blank txn=" + pending.txn +
                        " with its connection (slot " + connection.assignedSlot +
                        ", generation " + connection.connectionGeneration + ").");
            }
        }

        /// <summary>
        /// Builds and sends the 16-byte ack; an invalid target sends nothing.
        /// </summary>
        private void SendBlankAck(byte slot, uint txn, byte status, byte reason, PeerHandle target)
        {
            if (!target.IsValid) { return; }
            // The work governor is asked for budget 0 with its estimate, but a refusal only
            // records the deferral: the ack is sent regardless.
            double estimateMs = workGovernor.WorkEstimateMs(0);
            if (!workGovernor.TryReserveWork(0, estimateMs,
                    Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency))
            {
                workGovernor.NoteWorkDeferred(0);
                ++blankAckReserveRefusals;
            }
            // Ack layout: magic, type 132, slot, status, WireRevision as a format check,
            // txn at 8, reason at 12.
            byte[] ack = new byte[16];
            Array.Copy(BitConverter.GetBytes(Magic), 0, ack, 0, 4);
            ack[4] = 132;
            ack[5] = slot;
            ack[6] = status;
            ack[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(txn), 0, ack, 8, 4);
            ack[12] = reason;
            // The reservation is then settled with the measured send time in milliseconds.
            long sendStarted = profileClock.ElapsedTicks;
            SendWorldPacket(ack, target);
            workGovernor.SettleWork(0, estimateMs,
                ProfileSeconds(profileClock.ElapsedTicks - sendStarted) * 1000.0);
        }

        /// <summary>
        /// Client side of a host relay: checks it, runs it through the receiver for the current
        /// envelope binding, and queues a replay unless it is this client's own blank.
        /// </summary>
        private void HandleBlankRelay(byte[] packet)
        {
            if (!IsClient || packet.Length < 52 || packet[7] != WireRevision) { return; }
            // Only relayed blanks are accepted from the host.
            if ((packet[6] & 8) == 0) { ++blankInvalidDatagrams; return; }
            // Here txn is the relay sequence from BroadcastBlankRelay, not the client's request
            // number.
            uint txn = BitConverter.ToUInt32(packet, 24);
            if (txn == 0u) { ++blankInvalidDatagrams; return; }
            float x = BitConverter.ToSingle(packet, 8);
            float y = BitConverter.ToSingle(packet, 12);
            float radius = BitConverter.ToSingle(packet, 16);
            float ringTime = BitConverter.ToSingle(packet, 20);
            // Same bounds as on the host; an invalid relay is dropped silently because relays are
            // not acked.
            if (!IsFinite(x) || !IsFinite(y) || !(radius > 0f) || radius > 100f ||
                !IsFinite(ringTime) || ringTime < 0f || ringTime > 10f)
            { ++blankInvalidDatagrams; return; }

            ReliableTransactionReceiver receiver = BlankRelayReceiver(currentEnvelopeBinding);
            // Slot 0 names the host, so a client whose slot is 0 never treats a relay as its own.
            bool ownEcho = packet[5] == mySlot && mySlot != 0;
            // An own echo may always pass because it is committed at once and never occupies the
            // replay queue; other relays need fewer than 32 pending replays.
            bool canQueue = ownEcho || pendingBlankReplays.Count < 32;
            // A receiver that has seen nothing yet takes this relay's txn as its base.
            if (receiver.IsFresh && canQueue) { receiver.SetBase(txn); }
            TransactionReceiveResult result = receiver.Receive(txn, new TransactionKey(CurrentBranchId(),
                    WireProtocol.OriginKey(0u), 1, txn),
                BlankPayloadHash(packet), Time.unscaledTime, canQueue);
            if (result.Outcome == TransactionOutcome.Duplicate)
            { ++blankRequestsDuplicate; return; }
            if (result.Outcome == TransactionOutcome.QueueFull)
            { ++blankQueueRejects; return; }
            // Only Queued and Rebased continue; any other outcome counts as a stale relay.
            if (result.Outcome != TransactionOutcome.Queued && result.Outcome != TransactionOutcome.Rebased)
            { ++blankStaleRelays; return; }
            // This client already ran the blank locally when the postfix emitted it, so the echo
            // only advances the sequence.
            if (ownEcho)
            {
                receiver.Commit(txn, BlankPayloadHash(packet));
                ++blankRelayOwnEchoes;
                LogBoth("Blank relay seq=" + txn + " is this slot's own blank; sequence committed without a replay");
                return;
            }
            ++blanksBroadcastReceived;
            PendingBlankReplay replay = new PendingBlankReplay();
            replay.center = new Vector2(x, y);
            replay.radius = radius;
            replay.timeAtMaxRadius = ringTime;
            replay.silent = (packet[6] & 1) != 0;
            replay.breaksWalls = (packet[6] & 2) != 0;
            replay.breaksObjects = (packet[6] & 4) != 0;
            // The originating slot the host wrote into byte 5, used by TickDeferredBlanks to pick
            // fairly between slots.
            replay.slot = packet[5];
            replay.txn = txn;
            // Floor and epoch at receipt; TickDeferredBlanks drops the replay if either has
            // changed by the time it runs.
            replay.floor = myFloor;
            replay.epoch = sessionEpoch;
            replay.receivedAt = Time.unscaledTime;
            // No source, generation or capability is set on client replays; hostReplay false
            // routes it to ExecuteClientBlankReplay.
            replay.hostReplay = false;
            replay.rawPacket = packet;
            replay.originBinding = currentEnvelopeBinding;
            replay.namespaceFloor = NormalizedBlankFloor();
            pendingBlankReplays.Add(replay);
            LogBoth("Blank relay seq=" + txn + " (" + DescribeBlank(replay.silent, replay.breaksWalls,
                replay.breaksObjects) + ") queued at " + replay.center);
        }

        /// <summary>
        /// Sends a relay naming originSlot to every peer with a slot and a lastRx below 8, then
        /// schedules repeats for TickBlankRelay.
        /// </summary>
        private void BroadcastBlankRelay(Vector2 center, float radius, float timeAtMaxRadius,
            bool silent, bool breaksWalls, bool breaksObjects, byte originSlot)
        {
            // Shares blankTransactionCounter with client requests, skipping 0.
            ++blankTransactionCounter;
            if (blankTransactionCounter == 0u) { ++blankTransactionCounter; }
            uint txn = blankTransactionCounter;
            // No capability section is written, so relays carry an id count of 0 and no reflect
            // flag.
            byte[] datagram = BuildBlankDatagram(center, radius, timeAtMaxRadius, silent,
                breaksWalls, breaksObjects, txn, true);
            // Replaces the slot BuildBlankDatagram wrote (0 on the host) with the blank's
            // originator, itself 0 for the host's own blank.
            datagram[5] = originSlot;
            int sent = 0;
            foreach (Peer candidate in peers.Values)
            {
                if (candidate.assignedSlot <= 0 || candidate.lastRx >= 8f) { continue; }
                SendWorldPacket(datagram, candidate.handle);
                ++sent;
            }
            LogBoth("Blank relay seq=" + txn + " named slot " + originSlot + " sent to " + sent + " peers");
            BlankRelay relay = new BlankRelay();
            relay.packet = datagram;
            // Six repeats at 0.5 s spacing: with the send above the relay goes out seven times
            // over about 3 s, and clients' receivers absorb the duplicates.
            relay.remaining = 6;
            relay.nextSend = Time.unscaledTime + 0.5f;
            blankRelays.Add(relay);
        }

        private byte[] BuildBlankDatagram(Vector2 center, float radius, float timeAtMaxRadius,
            bool silent, bool breaksWalls, bool breaksObjects, uint txn, bool relay,
            int capabilityCount = 0, bool reflectsBullets = false)
        {
            // Layout: 0-3 magic, 4 type 128, 5 slot, 6 flags (1 silent, 2 walls, 4 objects, 8
            // relay, 32 reflects), 7 WireRevision, then x, y, radius, time and txn at
            // 8-27. After that come the revision at 28, the id count at 32 and the ids from 36.
            // The size is at least 52, matching the receivers' length check. Five ids give 36 + 20
            // = 56 bytes.
            byte[] datagram = new byte[Math.Max(52, 36 + capabilityCount * 4)];
            // BitConverter writes the magic and every multi-byte field in the machine's byte
            // order.
            Array.Copy(BitConverter.GetBytes(Magic), 0, datagram, 0, 4);
            datagram[4] = 128;
            // A client stamps its own slot; the host writes 0, which BroadcastBlankRelay then
            // overwrites.
            datagram[5] = IsClient ? mySlot : (byte)0;
            byte flags = 0;
            if (silent) { flags |= 1; }
            if (breaksWalls) { flags |= 2; }
            if (breaksObjects) { flags |= 4; }
            if (relay) { flags |= 8; }
            if (reflectsBullets) { flags |= BlankFlagReflectsBullets; }
            datagram[6] = flags;
            datagram[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(center.x), 0, datagram, 8, 4);
            Array.Copy(BitConverter.GetBytes(center.y), 0, datagram, 12, 4);
            Array.Copy(BitConverter.GetBytes(radius), 0, datagram, 16, 4);
            Array.Copy(BitConverter.GetBytes(timeAtMaxRadius), 0, datagram, 20, 4);
            Array.Copy(BitConverter.GetBytes(txn), 0, datagram, 24, 4);
            return datagram;
        }

        /// <summary>
        /// Needs a packet built with room for the ids; bytes 33 to 35 stay zero.
        /// </summary>
        private void WriteBlankCapability(byte[] packet, uint revision, int[] ids)
        {
            Array.Copy(BitConverter.GetBytes(revision), 0, packet, 28, 4);
            // Ids beyond 255 are not written. The count byte names only those
            // that were written.
            int count = ids == null ? 0 : Mathf.Min(ids.Length, 255);
            packet[32] = (byte)count;
            for (int i = 0; i < count; ++i)
            {
                // Ids are translated to wire ids through pickupWireMap; ReadBlankCapability maps
                // them back with FromWirePickupId.
                Array.Copy(BitConverter.GetBytes(pickupWireMap.ToWirePickupId(ids[i], false)),
                    0, packet, 36 + i * 4, 4);
            }
        }

        private const byte BlankFlagReflectsBullets = 32;

        /// <summary>
        /// Turns the capability section of a request into a BlankEffectSpec for the sending slot,
        /// or null when it names nothing usable.
        /// </summary>
        private EtgMultiplayerPlugin.BlankEffectSpec ReadBlankCapability(byte[] packet, int sourceSlot)
        {
            if (packet.Length < 36) { return null; }
            int count = packet[32];
            // The reflect flag travels even when no capability ids are named.
            bool reflectsBullets = (packet[6] & BlankFlagReflectsBullets) != 0;
            // With no ids, the result is a bare spec carrying only the reflect flag, or null
            // without it.
            if (count <= 0)
            {
                if (!reflectsBullets) { return null; }
                EtgMultiplayerPlugin.BlankEffectSpec border =
                    new EtgMultiplayerPlugin.BlankEffectSpec();
                border.sourceSlot = sourceSlot;
                border.reflectsEnemyBullets = true;
                return border;
            }
            if (count > 255)
            {
                ++blankCapabilityRejected;
                blankCapabilityLastRefusal = "count=" + count;
                return null;
            }
            // Ids are mapped back from wire ids, then resolved against the revision the sender
            // named.
            uint revision = BitConverter.ToUInt32(packet, 28);
            int[] ids = new int[count];
            for (int i = 0; i < count; ++i)
            {
                ids[i] = pickupWireMap.FromWirePickupId(BitConverter.ToInt32(packet, 36 + i * 4), false);
            }
            int refused;
            EtgMultiplayerPlugin.BlankEffectSpec spec = ResolveBlankCapability(
                revision, ids, sourceSlot, out refused);
            // Refused ids are counted and described, while those that resolved still form the
            // spec.
            if (refused > 0)
            {
                blankCapabilityRejected += refused;
                blankCapabilityLastRefusal = "rejected=" + refused + " of " + count;
            }
            // When no id resolved, a set reflect flag still yields a spec for it.
            if (spec == null && reflectsBullets)
            {
                spec = new EtgMultiplayerPlugin.BlankEffectSpec();
                spec.sourceSlot = sourceSlot;
            }
            if (spec == null) { return null; }
            // OR-ed so a spec that already reflects keeps reflecting.
            spec.reflectsEnemyBullets |= reflectsBullets;
            ++blankCapabilityAccepted;
            blankCapabilityItems += spec.itemCount;
            blankCapabilityLast = spec.Describe();
            LogBoth("Blank capability from slot " + sourceSlot + ": " + spec.Describe());
            return spec;
        }

        /// <summary>
        /// Resends each due relay to live peers every 0.5 s until its repeat count runs out;
        /// walking backwards lets RemoveAt drop finished entries without skipping one.
        /// </summary>
        private void TickBlankRelay()
        {
            for (int i = blankRelays.Count - 1; i >= 0; --i)
            {
                BlankRelay relay = blankRelays[i];
                if (Time.unscaledTime < relay.nextSend) { continue; }
                foreach (Peer peer in peers.Values)
                {
                    if (peer.assignedSlot <= 0 || peer.lastRx >= 8f) { continue; }
                    SendWorldPacket(relay.packet, peer.handle);
                }
                --relay.remaining;
                relay.nextSend = Time.unscaledTime + 0.5f;
                if (relay.remaining <= 0) { blankRelays.RemoveAt(i); }
            }
            // At most 16 relays stay scheduled; the oldest, at the front, are dropped first.
            if (blankRelays.Count > 16) { blankRelays.RemoveRange(0, blankRelays.Count - 16); }
        }

        /// <summary>
        /// Drains the deferred blank queue; clients first advance request retries and the relay gap
        /// check.
        /// </summary>
        private void TickDeferredBlanks()
        {
            if (IsClient) { TickBlankRequests(); TickBlankRelayGap(); }
            // At most two entries are taken per call, counting ones that are put back for causal
            // order.
            int services = 2;
            while (services > 0 && pendingBlankReplays.Count > 0)
            {
                --services;
                // Picks the entry whose slot was served longest ago; ties go to the earliest in
                // the list because the comparison is strict. Example: slot 1 last served at 10 s
                // and slot 2 at 5 s, queue [slot 1, slot 2], selects the slot 2 entry. Slots
                // beyond blankServiceAt share bucket 0.
                int selected = 0;
                float oldest = float.MaxValue;
                for (int i = 0; i < pendingBlankReplays.Count; ++i)
                {
                    PendingBlankReplay candidate = pendingBlankReplays[i];
                    int slot = candidate.slot < blankServiceAt.Length ? candidate.slot : 0;
                    if (blankServiceAt[slot] < oldest)
                    {
                        oldest = blankServiceAt[slot];
                        selected = i;
                    }
                }
                PendingBlankReplay pending = pendingBlankReplays[selected];
                pendingBlankReplays.RemoveAt(selected);
                // Floor is compared with myFloor on a client and hostFloorCounter on the host, the
                // values stored when the entry was queued.
                if (pending.epoch != sessionEpoch || pending.floor != (IsClient ? myFloor : hostFloorCounter))
                {
                    ++blankReplaySkips;
                    AbortBlankTxn(pending, "stale-floor-or-session");
                    continue;
                }
                // Entries older than 2.5 s of unscaled time are aborted rather than run late.
                if (Time.unscaledTime - pending.receivedAt > 2.5f)
                {
                    ++blankReplayExpired;
                    AbortBlankTxn(pending, "expired");
                    continue;
                }
                // A host replay whose slot now has no peer, or a peer of another connection
                // generation, is aborted.
                if (pending.hostReplay)
                {
                    Peer current = FindPeerBySlot(pending.slot);
                    if (current == null || current.connectionGeneration != pending.connectionGeneration)
                    {
                        ++blankStaleGenerationRejects;
                        LogBoth("Dropped blank txn=" + pending.txn + " from a replaced connection (slot " +
                                pending.slot + ", generation " + pending.connectionGeneration + ").");
                        AbortBlankTxn(pending, "replaced-connection");
                        continue;
                    }
                }
                // A blank must not overtake earlier work it causally depends on.
                if (!BlankIsCausalHead(pending))
                {
                    // The entry goes to the back, and up to one full pass moves non-ready entries
                    // from the front to the back so a ready one sits at the front, where it wins
                    // ties in the next selection.
                    ++blankCausalOrderDeferrals;
                    pendingBlankReplays.Add(pending);
                    // Rotate to find a ready one.
                    int scanned = 0;
                    while (services > 0 && scanned++ < pendingBlankReplays.Count &&
                           !BlankIsCausalHead(pendingBlankReplays[0]))
                    {
                        PendingBlankReplay held = pendingBlankReplays[0];
                        pendingBlankReplays.RemoveAt(0);
                        pendingBlankReplays.Add(held);
                    }
                    // Once the budget is spent, the rest waits for the next call.
                    if (services <= 0) { return; }
                    continue;
                }
                // The service time is stamped before running so the next selection favours other
                // slots.
                int bucketIndex = pending.slot < blankServiceAt.Length ? pending.slot : 0;
                blankServiceAt[bucketIndex] = Time.unscaledTime;
                long started = profileClock.ElapsedTicks;
                if (pending.hostReplay) { ExecuteHostBlank(pending); } else { ExecuteClientBlankReplay(pending); }
                PerfDeferredWork(ProfileSeconds(profileClock.ElapsedTicks - started) * 1000.0,
                    pending.hostReplay ? "blank-host" : "blank-replay");
                PerfBusinessApplied(pending.receivedAt, "blank");
            }
        }

        /// <summary>
        /// Runs a queued client blank on the host with that client's slot attributed, then commits
        /// it, acks with status 2 and relays it to the peers.
        /// </summary>
        private void ExecuteHostBlank(PendingBlankReplay pending)
        {
            // The sender's slot becomes the environment actor for 4 s, where the host's own blank
            // uses slot 0 in EmitLocalBlank.
            environmentActorSlot = pending.slot;
            environmentActorExpiresAt = Time.unscaledTime + 4f;
            ++blankReplays;
            // Per-transaction execution counts are kept for tests, bounded to
            // the most recent transactions.
            ++blankExecutions;
            // Only a txn's first run adds it to the order list; after 16 distinct txns the oldest
            // loses its count.
            long sameTxnRuns;
            blankExecutionCounts.TryGetValue(pending.txn, out sameTxnRuns);
            blankExecutionCounts[pending.txn] = sameTxnRuns + 1L;
            if (sameTxnRuns == 0L)
            {
                blankExecutionOrder.Add(pending.txn);
                if (blankExecutionOrder.Count > 16)
                {
                    blankExecutionCounts.Remove(blankExecutionOrder[0]);
                    blankExecutionOrder.RemoveAt(0);
                }
            }
            blankLastExecutedTxn = pending.txn;
            blankLastTxnExecutions = sameTxnRuns + 1L;
            LogBoth("Host replaying slot " + pending.slot + " blank txn=" + pending.txn + " at " + pending.center + " (" +
                    DescribeBlank(pending.silent, pending.breaksWalls, pending.breaksObjects) + ")");
            // replayingBlank stops BlankExecutedPostfix and TableBlankPostfix from emitting this
            // blank again, and the two attribution slots credit its effects to the sender; finally
            // restores the previous values even if the effect throws.
            bool wasReplaying = replayingBlank;
            int previousEffect = applyingEffectAttributionSlot;
            int previousFreeze = applyingFreezeHitSlot;
            replayingBlank = true;
            applyingEffectAttributionSlot = pending.slot;
            applyingFreezeHitSlot = pending.slot;
            try
            {
                ExecuteBlankEffect(pending.center, pending.radius, pending.timeAtMaxRadius,
                    pending.silent, pending.breaksWalls, pending.breaksObjects, true,
                    pending.capability, pending.slot);
            }
            finally
            {
                replayingBlank = wasReplaying;
                applyingEffectAttributionSlot = previousEffect;
                applyingFreezeHitSlot = previousFreeze;
            }
            // Commit and ack happen only if the slot still has a peer; the relay is sent either
            // way.
            Peer peer = FindPeerBySlot(pending.slot);
            if (peer != null)
            {
                ReliableTransactionReceiver receiver = BlankReceiverFor(peer);
                receiver.Commit(pending.txn, BlankPayloadHash(pending.rawPacket));
                SendBlankAck(pending.slot, pending.txn, 2, 0, pending.source);
            }
            // The relay names the sender's slot, so the sender treats it as its own echo and only
            // commits the sequence.
            BroadcastBlankRelay(pending.center, pending.radius, pending.timeAtMaxRadius,
                pending.silent, pending.breaksWalls, pending.breaksObjects, pending.slot);
        }
    }
}
