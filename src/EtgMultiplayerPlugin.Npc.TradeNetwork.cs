/*
 * Runs the networked side of NPC trades. It queues and throttles trade messages, checks that a
 * player is close enough to an NPC service, and keeps retrying unfinished trades until their
 * payments, result and reward claim settle. TickNpcTransactions is the per-frame entry point: it
 * drains the outgoing queue, then at most every 0.05 seconds hands one trade owned by this
 * participant to RetryNpcTrade, choosing trades in round-robin order. Each step is either queued
 * as a request to the host (on a client) or processed in place (on the host). State changes bump
 * npcTradeGeneration and are written with PersistLocalNpcTrades before the steps that depend on
 * them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Maps delivered native reward pickups to their delivery records. RetryNpcTrade scans the
        /// values to adopt a reward that is already live, and CleanupNpcTradeReward removes
        /// entries.
        /// </summary>
        private readonly Dictionary<PickupObject, NpcRewardDelivery> npcRewardDeliveries =
            new Dictionary<PickupObject, NpcRewardDelivery>();
        private readonly NpcTradeInbox npcTradeInbox = new NpcTradeInbox();
        /// <summary>
        /// FIFO queue of encoded trade messages, drained from the head by TickNpcTradeNetwork.
        /// QueueNpcTradeMessage caps it at 64 entries and 2 MiB of payload.
        /// </summary>
        private readonly List<NpcTradeOutbound> npcTradeOutgoing =
            new List<NpcTradeOutbound>();
        /// <summary>
        /// Earliest unscaled time at which the same request may be queued again, keyed by the
        /// "trade:command:payment" string built in QueueNpcTradeRequest.
        /// </summary>
        private readonly Dictionary<string, float> npcTradeNextSend =
            new Dictionary<string, float>();
        /// <summary>
        /// Unscaled time before which TickNpcTransactions skips trade maintenance.
        /// </summary>
        private float npcTradeMaintenanceAt;
        /// <summary>
        /// Round-robin position in npcTrades; it wraps to zero when it runs past the end of the
        /// list.
        /// </summary>
        private int npcTradeTickCursor;
        private Func<byte[], bool, byte[]> npcTradeEquipmentProjection;
        /// <summary>
        /// Cache of local/wire equipment byte pairs, holding at most 512 entries. It is valid only
        /// for the pickup wire map stored in npcTradeReceiptMap, and npcTradeReceiptCursor marks
        /// the next slot to overwrite once it is full.
        /// </summary>
        private List<NpcTradeReceiptPair> npcTradeReceiptPairs;
        private int npcTradeReceiptCursor;
        private CompatPickupWireMap npcTradeReceiptMap;
        /// <summary>
        /// Trade ids present here let RetryNpcTrade discard a stale reward even after a native
        /// grant was attempted. FinishNpcTradeClaim removes the id once the claim is applied.
        /// </summary>
        private readonly HashSet<Guid> npcTradeRecoveredClaims =
            new HashSet<Guid>();
        /// <summary>
        /// FinishNpcTradeClaim looks up the acquisition for a reward's pickup state here to confirm
        /// that the grant completed and is owned locally.
        /// </summary>
        private readonly Dictionary<PickupState, PickupAcquisition> pickupAcquisitions =
            new Dictionary<PickupState, PickupAcquisition>();


        /// <summary>
        /// Clears the in-memory trade bookkeeping, the queued packets and the send throttles.
        /// npcTrades itself is left untouched. Nulling the receipt map forces the equipment cache
        /// to rebuild on the next mapping.
        /// </summary>
        private void ResetNpcTradeRuntime()
        {
            npcTradeActions.Clear();
            npcTradeResume = null;
            npcTradeRewards.Clear();
            npcTradeRewardObjects.Clear();
            npcTradeDeferredExports.Clear();
            npcTradeClaimInFlight = npcTradeMaterializing = null;
            npcTradeInbox.Clear();
            npcTradeOutgoing.Clear();
            npcTradeNextSend.Clear();
            npcTradeReceiptPairs = null;
            npcTradeReceiptMap = null;
            npcTradeGrantActive = false;
            npcTradeMaintenanceAt = 0f;
            npcTradeTickCursor = 0;
        }
        /// <summary>
        /// Creates the delegate once and hands the same instance to every NpcTradeWire.Payload
        /// call.
        /// </summary>
        private Func<byte[], bool, byte[]> NpcTradeEquipmentProjection
        {
            get
            {
                return npcTradeEquipmentProjection ?? (npcTradeEquipmentProjection = MapNpcTradeEquipment);
            }
        }
        /// <summary>
        /// Throwing form of TryMapNpcTradeEquipment. NpcTradeCodec.Require fails when any gun id in
        /// the receipt has no mapping.
        /// </summary>
        private byte[] MapNpcTradeEquipment(byte[] bytes, bool toWire)
        {
            byte[] mapped = TryMapNpcTradeEquipment(bytes, toWire);
            NpcTradeCodec.Require(mapped != null, "unknown gun in equipment receipt");
            return mapped;
        }
        /// <summary>
        /// Translates every gun id in an encoded equipment receipt between local and wire
        /// numbering. It returns null when any id maps to TrapOwnerFamily. Results are cached, and
        /// the cache is dropped whenever pickupWireMap is replaced by a different map object.
        /// </summary>
        private byte[] TryMapNpcTradeEquipment(byte[] bytes, bool toWire)
        {
            if (npcTradeReceiptPairs == null || npcTradeReceiptMap != pickupWireMap)
            {
                npcTradeReceiptPairs = new List<NpcTradeReceiptPair>();
                npcTradeReceiptMap = pickupWireMap;
                npcTradeReceiptCursor = 0;
            }
            foreach (NpcTradeReceiptPair cached in npcTradeReceiptPairs)
            {
                // Going to the wire, the input is matched against cached local bytes; coming from
                // the wire, it is matched against cached wire bytes. When both halves are the same
                // array (nothing changed), the caller's own array is returned.
                if (NpcTradeCodec.Same(bytes, toWire ? cached.local : cached.wire))
                    return cached.local == cached.wire ? bytes
                        : (toWire ? cached.wire : cached.local);
            }
            // The primary pickup id is mapped first, then each merged gun id. Each merged id is
            // written back both to the state's mergedGunIds and to the mergedGuns list, so
            // re-encoding sees the mapped ids.
            RecoveryEquipment equipment = DecodeNpcTradeEquipment(bytes);
            PickupState mapped = equipment.state;
            int id = toWire ? ToWireGunId(mapped.pickupId) : FromWireGunId(mapped.pickupId);
            if (id == TrapOwnerFamily) return null;
            bool changed = id != mapped.pickupId;
            mapped.pickupId = id;
            for (int i = 0; i < equipment.mergedGuns.Count; i++)
            {
                int old = equipment.mergedGuns[i];
                id = toWire ? ToWireGunId(old) : FromWireGunId(old);
                if (id == TrapOwnerFamily) return null;
                changed |= id != old;
                mapped.mergedGunIds[i] = equipment.mergedGuns[i] = id;
            }
            // The cache keeps its own copy, so later edits to the caller's array do not alter
            // cached entries.
            byte[] local = (byte[])bytes.Clone();
            // When no id changed, both halves of the pair share one array, which the reference
            // check above relies on.
            byte[] wireBytes = changed ? EncodeNpcTradeEquipment(equipment) : local;
            NpcTradeReceiptPair receipt = new NpcTradeReceiptPair {
                local = toWire ? local : wireBytes,
                wire = toWire ? wireBytes : local
            };
            // Once 512 pairs are stored, entries are overwritten in ring order; for example, a
            // cursor at 511 writes slot 511 and then wraps to 0.
            if (npcTradeReceiptPairs.Count < 512)
                npcTradeReceiptPairs.Add(receipt);
            else
            {
                npcTradeReceiptPairs[npcTradeReceiptCursor] = receipt;
                npcTradeReceiptCursor = (npcTradeReceiptCursor + 1)
                    % npcTradeReceiptPairs.Count;
            }
            // For toWire this is the wire form; otherwise wireBytes holds the re-encoded local
            // form.
            return changed ? wireBytes : bytes;
        }
        /// <summary>
        /// Adds a message unless an identical one (same destination, type, trade, command and
        /// payment) is already queued, the queue holds 64 entries, or the total queued payload
        /// would exceed 2 MiB. For example, 1.9 MiB already queued plus a 200 KiB payload is
        /// rejected. Building the payload can throw through MapNpcTradeEquipment when a gun id has
        /// no mapping.
        /// </summary>
        private bool QueueNpcTradeMessage(NpcTrade trade, NpcTradeCommand command,
            Guid payment, PeerHandle destination, byte type)
        {
            // Sums the payload sizes of queued entries during the same pass that looks for
            // duplicates.
            int outbound = 0;
            foreach (NpcTradeOutbound pending in npcTradeOutgoing)
            {
                outbound += pending.bytes;
                if (pending.destination.Equals(destination) && pending.type == type
                    && pending.operation == trade.id && pending.command == command
                    && pending.payment == payment)
                    return false;
            }
            if (npcTradeOutgoing.Count >= 64) return false;
            byte[] payload = NpcTradeWire.Payload(trade, payment,
                NpcTradeEquipmentProjection);
            if (outbound + payload.Length > 2 * 1024 * 1024) return false;
            // The packets are sent one per tick slot, starting at index 0.
            npcTradeOutgoing.Add(new NpcTradeOutbound {
                destination = destination, type = type, operation = trade.id,
                payment = payment, command = command,
                packets = NpcTradeWire.Encode(type, command, payload),
                bytes = payload.Length
            });
            return true;
        }
        /// <summary>
        /// Client only. Each trade/command/payment combination is throttled to one queued request
        /// per second.
        /// </summary>
        private bool QueueNpcTradeRequest(NpcTrade trade, NpcTradeCommand command,
            Guid payment)
        {
            if (!IsClient) return false;
            string key = trade.id.ToString("N") + ":" + (byte)command + ":" +
                payment.ToString("N");
            float earliest;
            // Uses unscaled time, so a paused game or a changed timeScale does not stall retries.
            if (npcTradeNextSend.TryGetValue(key, out earliest) &&
                Time.unscaledTime < earliest) return false;
            if (!QueueNpcTradeMessage(trade, command, payment, manualPeer, 179))
                return false;
            // The throttle is set only after a successful enqueue, so a request rejected by the
            // queue limits can be retried on the next pass.
            npcTradeNextSend[key] = Time.unscaledTime + 1.0f;
            return true;
        }
        /// <summary>
        /// Sends at most four packets per call. A message's packets go out in order, and its entry
        /// is removed after the last one, so messages leave strictly in queue order.
        /// </summary>
        private void TickNpcTradeNetwork()
        {
            int budget = 4;
            while (budget-- > 0 && npcTradeOutgoing.Count > 0)
            {
                NpcTradeOutbound packet = npcTradeOutgoing[0];
                SendRunPacket(packet.packets[packet.index], packet.destination);
                if (++packet.index == packet.packets.Count)
                    npcTradeOutgoing.RemoveAt(0);
            }
        }
        /// <summary>
        /// Reports whether the player in a slot is alive, present and within maximum units of
        /// target. Slot 0 is the local player; any other slot needs a remote record that has a
        /// position, is on hostFloorCounter, and sent a packet within the last 1.5 seconds (not in
        /// the future). It also needs vitals whose lowest flag bit is clear. Squared distances
        /// avoid a square root.
        /// </summary>
        private bool NpcRemoteInReach(int slot, Vector2 target, float maximum, out Peer remote)
        {
            remote = null;
            if (slot == 0)
            {
                // The local player is measured from its own body, not from a
                // relayed position, and needs no remote-player record.
                PlayerController local = GameManager.Instance.PrimaryPlayer;
                if (!CanUseLocalNpc(local)) return false;
                Vector2 localVector = local.CenterPosition - target;
                return localVector.sqrMagnitude <= maximum * maximum;
            }
            // For example, a remote whose last packet arrived 2 seconds ago counts as out of reach
            // no matter where it stands.
            if (!remotePlayers.TryGetValue(slot, out remote) || !remote.hasPos
                || remote.floor != hostFloorCounter
                || Time.unscaledTime < remote.lastPacketTime
                || Time.unscaledTime - remote.lastPacketTime > 1.5f ||
                !playerVitals.TryGetValue(slot, out PlayerVitals vitals)
                || (vitals.flags & 1) != 0) return false;
            // The relayed position plus the hitbox offset gives the point that is measured for a
            // remote player.
            Vector2 vector = (Vector2)remote.netPos + vitals.hitboxOffset - target;
            return vector.sqrMagnitude <= maximum * maximum;
        }
        /// <summary>
        /// Checks a payment reservation against the live game. The service must have an active
        /// TalkDoerLite within its reach distance of the payer. A remote payer needs only a current
        /// gun id equal to the requested pickup id. The local payer must be the talking player and
        /// hold the ticket's inventory slot as the current gun, and that gun's re-encoded equipment
        /// must match the ticket bytes exactly.
        /// </summary>
        private bool ValidateNpcReservationNative(NpcTrade request,
            NpcTradePayment ticket, int slot)
        {
            Component service = ResolveNpcService(request);
            if (service == null) return false;
            TalkDoerLite original = service.GetComponent<TalkDoerLite>();
            if (original == null && service is WitchCauldronController)
            {
                // The EtG cauldron uses a child TalkDoerLite whose native FSM
                // owns the gun pickup/transformation, not the prefab root.
                TalkDoerLite[] children = service.GetComponentsInChildren<TalkDoerLite>();
                // With several children, the first one whose FSM contains a TossCurrentGunInPot
                // action is used. The inner break leaves only the action loop; the original ==
                // null conditions stop the outer loops.
                if (children.Length == 1)
                    original = children[0];
                else for (int i = 0; i < children.Length && original == null;
                    i++)
                {
                    TalkDoerLite child = children[i];
                    if (child == null) continue;
                    PlayMakerFSM fsm = child.GetComponent<PlayMakerFSM>();
                    if (fsm == null || fsm.FsmStates == null) continue;
                    for (int state = 0; state < fsm.FsmStates.Length &&
                        original == null; state++)
                    {
                        var actions = fsm.FsmStates[state].Actions;
                        if (actions == null) continue;
                        for (int action = 0; action < actions.Length; action++)
                            if (actions[action] is HutongGames.PlayMaker.Actions
                                .TossCurrentGunInPot) { original = child; break; }
                    }
                }
            }
            if (original == null) return false;
            RecoveryEquipment requested = DecodeNpcTradeEquipment(ticket.equipment);
            float reserveDistance = original.GetOverrideMaxDistance();
            // A negative override means none is set, so 3 units is used.
            if (reserveDistance < 0f) reserveDistance = 3f;
            if (!IsFinite(reserveDistance) || reserveDistance <= 0f) return false;
            Peer peer;
            // Passing float.MaxValue squares to infinity, so this call only checks that the player
            // is present and fresh; the real distance is measured below.
            if (!NpcRemoteInReach(slot, service.transform.position, float.MaxValue, out peer))
                return false;
            // Measure with the service's own interaction region, collider or
            // sprite bounds.
            Vector2 sender = slot == 0 ? GameManager.Instance.PrimaryPlayer.CenterPosition :
                (Vector2)peer.netPos + playerVitals[slot].hitboxOffset;
            if (!IsFinite(sender.x) || !IsFinite(sender.y) ||
                !original.gameObject.activeSelf ||
                NpcServiceDistance(original, sender) > reserveDistance) return false;
            if (slot != 0) return peer.remoteGunId == requested.state.pickupId;
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            return ReferenceEquals(original.TalkingPlayer, player) &&
                ticket.inventoryIndex < player.inventory.AllGuns.Count &&
                ReferenceEquals(player.inventory.AllGuns[ticket.inventoryIndex],
                    player.CurrentGun) &&
                NpcTradeCodec.Same(ticket.equipment,
                    EncodeNpcTradeEquipment(CaptureRecoveryEquipment(player.CurrentGun)));
        }
        /// <summary>
        /// Distance from a point to the service's interaction area, using its override region, then
        /// its primary pixel collider, then its sprite bounds. Override region values are scaled by
        /// 1/16 before use. Infinity is returned when none exists, so any reach comparison fails.
        /// </summary>
        private static float NpcServiceDistance(TalkDoerLite talk, Vector2 point)
        {
            if (talk.usesOverrideInteractionRegion)
                return BraveMathCollege.DistToRectangle(point,
                    (Vector2)talk.transform.position +
                    talk.overrideRegionOffset * 0.0625f,
                    talk.overrideRegionDimensions * 0.0625f);
            if (talk.specRigidbody != null && talk.specRigidbody.PrimaryPixelCollider != null)
                return BraveMathCollege.DistToRectangle(point,
                    talk.specRigidbody.PrimaryPixelCollider.UnitBottomLeft,
                    talk.specRigidbody.PrimaryPixelCollider.UnitDimensions);
            if (talk.sprite == null) return float.PositiveInfinity;
            Bounds bounds = talk.sprite.GetBounds();
            // Sprite bounds are local to the sprite, so they are shifted by its world position.
            bounds.center += talk.sprite.transform.position;
            return BraveMathCollege.DistToRectangle(point, bounds.min, bounds.size);
        }
        /// <summary>
        /// True when a request carries the same trade identity and every current payment with the
        /// same inventory index and equipment. An unauthorized Cancelled payment may be omitted.
        /// New payments are counted with that same exclusion; one is allowed only when allowOneNew
        /// is set. For example, current {A} and request {A, B} with B live gives added = 1.
        /// </summary>
        private static bool SameNpcRequestPayments(NpcTrade current, NpcTrade request,
            bool allowOneNew)
        {
            if (!NpcTradeCodec.SameIdentity(current, request)) return false;
            foreach (NpcTradePayment ticket in current.payments)
            {
                NpcTradePayment requested = request.Payment(ticket.id);
                // Missing an unauthorized Cancelled payment is equivalent to
                // retaining it.
                if (requested == null && (ticket.authorized ||
                    ticket.local != NpcTradeLocalPayment.Cancelled)) return false;
                if (requested != null && (requested.inventoryIndex != ticket.inventoryIndex
                    || !NpcTradeCodec.Same(requested.equipment, ticket.equipment)))
                    return false;
            }
            int added = 0;
            foreach (NpcTradePayment requested in request.payments)
                if (current.Payment(requested.id) == null &&
                    (requested.authorized ||
                    requested.local != NpcTradeLocalPayment.Cancelled)) added++;
            return added <= (allowOneNew ? 1 : 0);
        }
        /// <summary>
        /// For a merged-gun reward that has no pickup yet, creates a recovery item and restores its
        /// merged guns. There is only one attempt: the flag is set before creation, so a failure or
        /// exception is not retried here.
        /// </summary>
        private bool PrepareNpcMergedClaimSource(NpcTrade trade, NpcTradeReward runtime,
            PlayerController player)
        {
            if (runtime.pickup != null || runtime.equipment.mergedGuns.Count == 0) return true;
            if (runtime.recoverySourceAttempted) return false;
            runtime.recoverySourceAttempted = true;
            // Marks this reward as the one being materialized while the item is created. The
            // finally block clears the mark only if it still points at this reward.
            npcTradeMaterializing = runtime;
            try {
                runtime.pickup = CreateNpcTradeRecoveryItem(runtime.equipment, player);
                if (!NpcTradeRewardCurrent(runtime, trade) || runtime.pickup == null)
                    return false;
                // Registered before the Gun check, so CleanupNpcTradeReward can still find the
                // item if it is not a gun.
                npcTradeRewardObjects[runtime.pickup] = runtime;
                Gun merged = runtime.pickup as Gun;
                if (merged == null) return false;
                RestoreNpcMergedResult(merged, runtime.equipment);
                return NpcTradeRewardCurrent(runtime, trade);
            } finally {
                if (ReferenceEquals(npcTradeMaterializing, runtime))
                    npcTradeMaterializing = null;
            }
        }
        /// <summary>
        /// Applies a claimed reward to the local player and makes it durable. A Prepared state is
        /// persisted before the first native grant, the grant is verified, and then Applied is
        /// persisted. Only one reward may be in flight at a time.
        /// </summary>
        private bool FinishNpcTradeClaim(NpcTrade trade, NpcTradeReward runtime)
        {
            if (!NpcTradeRewardCurrent(runtime, trade)) return false;
            if (trade.claim == 0 || !CanUseLocalNpc(GameManager.Instance.PrimaryPlayer))
                return false;
            if (trade.localClaim == NpcTradeLocalClaim.Applied)
            {
                if (!PersistLocalNpcTrades()) return false;
                runtime.durable = true;
                CleanupNpcTradeReward(runtime);
                return true;
            }
            if (npcTradeClaimInFlight != null &&
                !ReferenceEquals(npcTradeClaimInFlight, runtime)) return false;
            // The Prepared state is written before any native grant, so a later run can tell that
            // a grant may already have happened.
            if (!runtime.nativeAttempted) {
                trade.localClaim = NpcTradeLocalClaim.Prepared;
                npcTradeGeneration++;
                if (!PersistLocalNpcTrades() || !NpcTradeRewardCurrent(runtime, trade))
                    return false;
                runtime.nativeAttempted = true;
            }
            // Any failure after this point leaves the marker on this reward, so other rewards are
            // blocked by the check above until this one completes.
            npcTradeClaimInFlight = runtime;
            npcTradeGrantActive = true;
            try {
                PlayerController player = GameManager.Instance.PrimaryPlayer;
                if (!PrepareNpcMergedClaimSource(trade, runtime, player) ||
                    !TryAcquireSharedPickup(runtime.state, runtime.pickup, player))
                    return false;   // active acquisition remains retryable
                PickupAcquisition acquisition;
                if (!pickupAcquisitions.TryGetValue(runtime.state, out acquisition) ||
                    !acquisition.completed || !PickupAcquisitionCurrent(acquisition) ||
                    !PickupAcquisitionOwned(acquisition) ||
                    !NpcTradeRewardCurrent(runtime, trade)) return false;
                Gun result = acquisition.acquired as Gun;
                // For a non-random merged gun, the granted gun's merged ids must match the
                // expected list in the same order and with the same count.
                if (!acquisition.random && result != null && runtime.equipment.mergedGuns.Count > 0)
                {
                    if (result.DuctTapeMergedGunIDs == null ||
                        result.DuctTapeMergedGunIDs.Count !=
                            runtime.equipment.mergedGuns.Count) return false;
                    for (int i = 0; i < runtime.equipment.mergedGuns.Count; i++)
                        if (result.DuctTapeMergedGunIDs[i] != runtime.equipment.mergedGuns[i])
                            return false;
                }
                if (acquisition.acquired != null)
                    npcTradeRewardObjects[acquisition.acquired] = runtime;
                trade.localClaim = NpcTradeLocalClaim.Applied;
                npcTradeGeneration++;
                npcTradeRecoveredClaims.Remove(trade.id);
                npcTradeClaimInFlight = null;
            } catch (Exception e) {
                ReportNpcInteractionError(e);
                return false;
            } finally {
                npcTradeGrantActive = false;
            }
            if (!PersistLocalNpcTrades()) return false;
            runtime.durable = true;
            CleanupNpcTradeReward(runtime);
            return true;
        }
        /// <summary>
        /// Drops every bookkeeping entry that points at this reward. A deferred drop is released to
        /// pendingLocalDrops and grounded only if it is from the current session epoch and current
        /// floor, and is not already pending.
        /// </summary>
        private void CleanupNpcTradeReward(NpcTradeReward runtime)
        {
            // Keys are collected first because the dictionary cannot be modified while it is being
            // enumerated.
            List<PickupObject> owned = new List<PickupObject>();
            foreach (var pair in npcTradeRewardObjects)
                if (ReferenceEquals(pair.Value, runtime)) owned.Add(pair.Key);
            foreach (PickupObject pickup in owned) {
                npcTradeRewardObjects.Remove(pickup);
                npcRewardOrigins.Remove(pickup);
                npcRewardDeliveries.Remove(pickup);
                LocalDrop deferred;
                if (npcTradeDeferredExports.TryGetValue(pickup, out deferred)) {
                    npcTradeDeferredExports.Remove(pickup);
                    if (pickup != null && deferred.debris != null &&
                        deferred.epoch == sessionEpoch) {
                        int floor = IsClient ? myFloor : hostFloorCounter;
                        if (deferred.floor == floor &&
                            !pendingLocalDrops.ContainsKey(pickup.GetInstanceID())) {
                            pendingLocalDrops.Add(pickup.GetInstanceID(), deferred);
                            GroundedLocalDrop(pickup.GetInstanceID(), deferred);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Moves each payment forward by one step and returns true only when none is Uncertain or
        /// Reserved. At most four requests are queued per call. Breaking at four implies active is
        /// already true, so an early stop always returns false.
        /// </summary>
        private bool RetryNpcTradePayments(NpcTrade trade)
        {
            bool active = false;
            int quota = 0;
            foreach (NpcTradePayment ticket in trade.payments)
            {
                bool pending = false;
                foreach (NpcTradeAction action in npcTradeActions.Values)
                    if (action.operation == trade.id && action.payment == ticket.id)
                        { pending = true; break; }
                // A payment with no pending action that never got past Prepared locally is
                // cancelled.
                if (!pending && (ticket.local == 0 || ticket.local == NpcTradeLocalPayment.Prepared))
                {
                    ticket.local = NpcTradeLocalPayment.Cancelled;
                    npcTradeGeneration++;
                }
                if (ticket.stage == NpcTradePaymentStage.Uncertain ||
                    ticket.local == NpcTradeLocalPayment.Uncertain)
                {
                    active = true;
                    NpcTradeCommand query =
                        ticket.local == NpcTradeLocalPayment.Paid ?
                        NpcTradeCommand.Payment : NpcTradeCommand.Query;
                    if (IsClient && QueueNpcTradeRequest(trade, query, ticket.id)) quota++;
                }
                else if (ticket.stage == NpcTradePaymentStage.Reserved)
                {
                    active = true;
                    if (!PersistLocalNpcTrades()) return false;
                    // Chooses the resume command from the local state: none gives Reserve,
                    // Prepared or Executing gives Query, and any other state gives Payment. The
                    // host runs only Payment directly.
                    NpcTradeCommand resume = ticket.local == 0 ? NpcTradeCommand.Reserve :
                        ticket.local == NpcTradeLocalPayment.Prepared ||
                        ticket.local == NpcTradeLocalPayment.Executing ?
                        NpcTradeCommand.Query : NpcTradeCommand.Payment;
                    if (IsClient)
                    {
                        if (QueueNpcTradeRequest(trade, resume, ticket.id)) quota++;
                    }
                    else if (resume == NpcTradeCommand.Payment)
                        ProcessNpcTradeCommand(trade, NpcTradeCommand.Payment,
                            ticket.id, participantId, 0);
                }
                if (quota >= 4) break;
            }
            return !active;
        }
        /// <summary>
        /// Advances one trade owned by this participant in the current session epoch and authority
        /// branch, in this order: payments, then the proposed result, then acknowledging an applied
        /// claim, then building, materializing and claiming the reward. Each call returns after the
        /// first stage that is still waiting.
        /// </summary>
        private void RetryNpcTrade(NpcTrade trade)
        {
            if (trade.participant != participantId || trade.epoch != sessionEpoch ||
                trade.branch != NpcAuthorityBranch()) return;
            if (!RetryNpcTradePayments(trade)) return;
            if (trade.proposedResult != null && trade.result == null)
            {
                if (!PersistLocalNpcTrades()) return;
                // A client on the trade's floor asks for the result; off that floor it only
                // queries. The host processes the result only on its own floor.
                if (IsClient) QueueNpcTradeRequest(trade, trade.floor == myFloor ?
                    NpcTradeCommand.Result : NpcTradeCommand.Query, Guid.Empty);
                else if (trade.floor == hostFloorCounter)
                    ProcessNpcTradeCommand(trade, NpcTradeCommand.Result, Guid.Empty,
                        participantId, 0);
                return;
            }
            if (trade.result == null) return;
            if (trade.localClaim == NpcTradeLocalClaim.Applied) {
                if (!PersistLocalNpcTrades()) return;
                NpcTradeReward applied;
                if (npcTradeRewards.TryGetValue(trade.id, out applied)) {
                    applied.durable = true;
                    CleanupNpcTradeReward(applied);
                }
                if (trade.claim != NpcTradeClaim.Acknowledged) {
                    if (IsClient) QueueNpcTradeRequest(trade, NpcTradeCommand.Ack,
                        Guid.Empty);
                    else ProcessNpcTradeCommand(trade, NpcTradeCommand.Ack, Guid.Empty,
                        participantId, 0);
                }
                return;
            }
            NpcTradeReward runtime;
            // A stale reward is discarded if no native grant was tried, or if the trade is listed
            // as recovered.
            if (npcTradeRewards.TryGetValue(trade.id, out runtime) &&
                !NpcTradeRewardCurrent(runtime, trade) &&
                (!runtime.nativeAttempted ||
                npcTradeRecoveredClaims.Contains(trade.id))) {
                npcTradeRewards.Remove(trade.id);
                runtime = null;
            }
            if (runtime == null) {
                int localFloor = IsClient ? myFloor : hostFloorCounter;
                // An unclaimed trade on another floor is not built locally; a client only queries.
                if (trade.floor != localFloor && trade.claim == 0) {
                    if (IsClient) QueueNpcTradeRequest(trade, NpcTradeCommand.Query,
                        Guid.Empty);
                    return;
                }
                runtime = CreateNpcTradeReward(trade,
                    DecodeNpcTradeEquipment(trade.result));
                // Reuse a live native reward already delivered for this trade.
                foreach (var delivery in npcRewardDeliveries.Values)
                {
                    if (delivery.origin == null || delivery.origin.operation != trade.id ||
                        delivery.origin.pickup == null ||
                        !NpcRewardOriginCurrent(delivery.origin)) continue;
                    // A second matching delivery, or a delivered pickup whose encoded equipment
                    // differs from the result, stops the pass without registering the reward, so
                    // the next pass starts over.
                    if (runtime.pickup != null || !NpcTradeCodec.Same(trade.result,
                        EncodeNpcTradeEquipment(CaptureRecoveryEquipment(delivery.origin.pickup))))
                        return;
                    runtime.pickup = delivery.origin.pickup;
                    runtime.debris = delivery.origin.debris;
                    runtime.native = delivery;
                    runtime.creationAttempted = true;
                }
                npcTradeRewards.Add(trade.id, runtime);
                if (runtime.pickup != null)
                    npcTradeRewardObjects[runtime.pickup] = runtime;
            }
            if (!NpcTradeRewardCurrent(runtime, trade)) return;
            // The reward is materialized first. Claim is sent only after it requested a claim and
            // the state was persisted; otherwise a client falls back to Query.
            if (trade.claim == 0) {
                MaterializeNpcTradeReward(trade, runtime);
                if (!runtime.claimRequested || !PersistLocalNpcTrades()) {
                    if (IsClient) QueueNpcTradeRequest(trade, NpcTradeCommand.Query,
                        Guid.Empty);
                    return;
                }
                if (IsClient) QueueNpcTradeRequest(trade, NpcTradeCommand.Claim,
                    Guid.Empty);
                else ProcessNpcTradeCommand(trade, NpcTradeCommand.Claim, Guid.Empty,
                    participantId, 0);
                return;
            }
            if (FinishNpcTradeClaim(trade, runtime) && trade.claim !=
                NpcTradeClaim.Acknowledged)
            {
                if (IsClient) QueueNpcTradeRequest(trade, NpcTradeCommand.Ack,
                    Guid.Empty);
                else ProcessNpcTradeCommand(trade, NpcTradeCommand.Ack, Guid.Empty,
                    participantId, 0);
            }
        }
        /// <summary>
        /// Sending and action processing run every tick even when storage is not ready. The
        /// maintenance part then runs at most every 0.05 seconds: it persists any unsaved
        /// generation unless a claim is in flight, then retries one trade.
        /// </summary>
        private void TickNpcTransactions()
        {
            if (!sessionStarted) return;
            TickNpcTradeNetwork();
            TickNpcTradeActions();
            if (!NpcTradeStorageReady()) return;
            if (!IsClient && !EnsureNpcHostTransactions()) return;
            if (npcTrades.Count == 0 || Time.unscaledTime < npcTradeMaintenanceAt) return;
            npcTradeMaintenanceAt = Time.unscaledTime + 0.05f;
            if (npcTradePersistedGeneration != npcTradeGeneration &&
                npcTradeClaimInFlight == null && !PersistLocalNpcTrades())
                return;
            // Retry at most one unfinished trade owned by this participant per tick.
            for (int i = 0; i < npcTrades.Count; i++)
            {
                // The wrap check sits inside the loop so a list that shrank since the last tick is
                // still probed from a valid index; for example, with 3 trades and the cursor at 2,
                // the probes go 2, 0, 1.
                if (npcTradeTickCursor >= npcTrades.Count) npcTradeTickCursor = 0;
                NpcTrade trade = npcTrades[npcTradeTickCursor++];
                if (trade.participant != participantId || (trade.localClaim ==
                    NpcTradeLocalClaim.Applied && trade.claim ==
                    NpcTradeClaim.Acknowledged)) continue;
                // A trade with no result, no proposal and only cancelled payments (or no payments
                // at all) has nothing left to retry.
                bool dormantPayment = trade.result == null && trade.proposedResult == null;
                foreach (NpcTradePayment ticket in trade.payments)
                    if (ticket.stage != NpcTradePaymentStage.Cancelled)
                        { dormantPayment = false; break; }
                if (dormantPayment) continue;
                // Exceptions are reported and the loop still stops, so one failing trade cannot
                // use up every tick.
                try { RetryNpcTrade(trade); }
                catch (Exception e) { ReportNpcInteractionError(e); }
                break;
            }
        }
    }
}
