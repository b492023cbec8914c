/*
 * Holds NPC gun trades (muncher, evil muncher, junker) behind a persisted trade record: a native
 * gun action waits until its payment is reserved and authorized, then is re-entered so the game's
 * own code makes the debit. The reward it produces is checked against the recorded contributions
 * before it is published or claimed. On a client, reservations are written to the local trade
 * list, persisted and queued to the host; the host processes them directly. TickNpcTradeActions
 * moves each held action along, and the hooks below find the current native call through
 * npcGunActionCall and npcTradeResume. Reward pickups are tracked in npcTradeRewardObjects so the
 * pickup hooks can block or admit them, and npcTradeGeneration is bumped after trade state
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using Dungeonator;
using HarmonyLib;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Native gun action now running on this thread; the payment hooks look it up in
        /// npcTradeActions and deny or fail when it is null.
        /// </summary>
        [ThreadStatic] private static NpcGunAction npcGunActionCall;

        /// <summary>
        /// Read only by the evil muncher result check, where its value is compared with
        /// RequiredNumberOfGuns; a null field makes that check refuse the result.
        /// </summary>
        private static readonly FieldInfo NpcMuncherGunsTossed;

        /// <summary>
        /// Action whose OnEnter TickNpcTradeActions is re-invoking; ResumeAuthorizedNpcAction
        /// consumes it once, and the tick clears it in its finally block if the hook did not.
        /// </summary>
        private NpcTradeAction npcTradeResume;
        /// <summary>
        /// Reward whose claim grant is in progress; with npcTradeGrantActive it limits which
        /// acquisition objects and nested pickups are admitted.
        /// </summary>
        private NpcTradeReward npcTradeClaimInFlight;
        /// <summary>
        /// Set only while MaterializeNpcTradeReward creates a reward pickup, so the pickup gates
        /// block and refuse other pickups during that creation.
        /// </summary>
        private NpcTradeReward npcTradeMaterializing;
        private bool npcTradeGrantActive;
        /// <summary>
        /// Incremented after changes to trade, payment or contribution state made here.
        /// </summary>
        private int npcTradeGeneration;

        /// <summary>
        /// Native reward pickups not yet routed; AuthorizeNpcNestedPickup refuses nested pickup of
        /// any of them.
        /// </summary>
        private readonly Dictionary<PickupObject, NpcRewardOrigin> npcRewardOrigins = new Dictionary<PickupObject, NpcRewardOrigin>();
        /// <summary>
        /// One reward runtime per trade id, created by RouteAuthorizedNpcReward the first time a
        /// validated native reward is routed.
        /// </summary>
        private readonly Dictionary<Guid, NpcTradeReward> npcTradeRewards = new Dictionary<Guid, NpcTradeReward>();
        /// <summary>
        /// Maps pickup objects tied to a reward runtime (the native result, a materialized copy, or
        /// an object produced during a claim grant) back to it so the pickup hooks recognise them.
        /// </summary>
        private readonly Dictionary<PickupObject, NpcTradeReward> npcTradeRewardObjects = new Dictionary<PickupObject, NpcTradeReward>();
        /// <summary>
        /// Grounded reward pickups whose claim was already applied locally on a non-durable
        /// runtime, with the session epoch and floor captured when they landed.
        /// </summary>
        private readonly Dictionary<PickupObject, LocalDrop> npcTradeDeferredExports = new Dictionary<PickupObject, LocalDrop>();

        /// <summary>
        /// Payments whose native debit is running; adding a payment that is already here is treated
        /// as reentry.
        /// </summary>
        private readonly HashSet<NpcGunPayment> npcTradeNativePayments = new HashSet<NpcGunPayment>();

        /// <summary>
        /// Appends a reserved payment for the held action's gun to a trade request and seeks
        /// authority for it, locally on the host or by queueing a Reserve command on a client.
        /// </summary>
        private void SubmitNpcTradeAction(NpcTradeAction pending, NpcTrade request)
        {
            // Rejected up front so every early return below, and any exception the caller catches,
            // leaves the action refused; it is cleared only once the payment is recorded.
            pending.rejected = true;

            // Encoded once here; AuthorizeNpcActionDebit later compares the live gun with this
            // encoding, so a gun that changed in between is not debited.
            var equipment = EncodeNpcTradeEquipment(CaptureRecoveryEquipment(pending.gun), null);
            if (TryMapNpcTradeEquipment(equipment, true) == null)
            {
                return;
            }
            // Every earlier payment in the request must also map, otherwise the request is refused
            // rather than extended.
            foreach (var prior in request.payments)
            {
                if (TryMapNpcTradeEquipment(prior.equipment, true) == null)
                {
                    return;
                }
            }

            // The payment starts Reserved on the trade side and Waiting locally; only
            // SetNpcTradeAdmission moves it to Prepared.
            var pay = new NpcTradePayment();
            pay.id = Guid.NewGuid();
            // Position in AllGuns, which BindAuthorizedNpcContribution later matches against the
            // contribution record's index.
            pay.inventoryIndex = pending.inventory.AllGuns.IndexOf(pending.gun);
            pay.equipment = equipment;
            pay.stage = NpcTradePaymentStage.Reserved;
            pay.local = NpcTradeLocalPayment.Waiting;
            request.payments.Add(pay);
            NpcTradeCodec.Validate(new List<NpcTrade> { request });
            // Checked again after encoding and validation, and the request must still resolve to
            // the same service object, so an NPC that changed meanwhile is not paid.
            if (!NpcTradeActionCurrent(pending, true) || ResolveNpcService(request) != pending.service)
            {
                return;
            }
            // These ids are how the later hooks find this payment in npcTrades.
            pending.operation = request.id;
            pending.payment = pay.id;
            pending.rejected = false;

            // The client rebuilds the list from a copy with this request replacing any entry of
            // the same id, and swaps it in only after the whole list validates.
            if (IsClient)
            {
                var next = NpcTradeCodec.Copy(npcTrades);
                next.RemoveAll(delegate(NpcTrade value) { return value.id == request.id; });
                next.Add(request);
                NpcTradeCodec.Validate(next);
                npcTrades = next;
                ++npcTradeGeneration;
                // The Reserve command is queued only after the local list persists; the payment
                // stays Waiting until authority arrives.
                if (PersistLocalNpcTrades())
                {
                    QueueNpcTradeRequest(request, NpcTradeCommand.Reserve, pay.id);
                }
                return;
            }

            // The host is its own authority and processes the Reserve for this participant
            // directly; a null answer refuses the action.
            var authority = ProcessNpcTradeCommand(request, NpcTradeCommand.Reserve, pay.id, participantId, 0);
            if (authority == null)
            {
                pending.rejected = true;
                return;
            }
            SetNpcTradeAdmission(pending, authority);
        }

        /// <summary>
        /// Applies an authority decision to the stored copy of the trade: the stored payment must
        /// still be Reserved and the decision must authorize it. Only a Waiting payment moves to
        /// Prepared, the state that lets TickNpcTradeActions re-enter the native action; a payment
        /// already past Waiting only gets its authorized flag.
        /// </summary>
        private void SetNpcTradeAdmission(NpcTradeAction pending, NpcTrade authority)
        {
            var request = NpcTradeCodec.Find(npcTrades, authority.id);
            if (request == null)
            {
                pending.rejected = true;
                return;
            }
            // persisted comes from the stored list, decision from the authority's copy; both are
            // matched by the payment id saved on the action.
            var persisted = request.Payment(pending.payment);
            var decision = authority.Payment(pending.payment);
            if (persisted == null || decision == null || !decision.authorized ||
                persisted.stage != NpcTradePaymentStage.Reserved)
            {
                pending.rejected = true;
                return;
            }
            persisted.authorized = true;
            if (persisted.local == NpcTradeLocalPayment.Waiting)
            {
                persisted.local = NpcTradeLocalPayment.Prepared;
                ++npcTradeGeneration;
            }
        }
        /// <summary>
        /// Acts only for the action TickNpcTradeActions is re-entering, clearing npcTradeResume so
        /// it answers once. A rejected action passes false as the second argument, the weaker check
        /// Tick uses before dropping an action; an accepted one must pass the full check.
        /// </summary>
        private void ResumeAuthorizedNpcAction(HutongGames.PlayMaker.FsmStateAction action, ref bool resuming, ref bool allowed)
        {
            var pending = npcTradeResume;
            if (pending == null || !object.ReferenceEquals(pending.action.action, action))
            {
                return;
            }
            npcTradeResume = null;
            resuming = true;
            allowed = NpcTradeActionCurrent(pending, !pending.rejected);
        }

        /// <summary>
        /// Holds a tracked native gun action until TickNpcTradeActions has started it; untracked
        /// actions keep the caller's value.
        /// </summary>
        private void WaitForNpcActionAuthority(NpcGunAction entry, ref bool waiting)
        {
            NpcTradeAction pending;
            if (npcTradeActions.TryGetValue(entry, out pending))
            {
                waiting = !pending.nativeStarted;
            }
        }

        /// <summary>
        /// Last gate before the native code removes the gun: the action must be started, not
        /// rejected and current, and its payment authorized, Reserved, Prepared and on the current
        /// authority branch, with the gun still encoding to the reserved equipment.
        /// </summary>
        private void AuthorizeNpcActionDebit(NpcGunAction entry, ref bool authorized)
        {
            NpcTradeAction pending = null;
            authorized = npcTradeActions.TryGetValue(entry, out pending) && !pending.rejected &&
                pending.nativeStarted && NpcTradeActionCurrent(pending, true);
            if (!authorized)
            {
                return;
            }

            var request = NpcTradeCodec.Find(npcTrades, pending.operation);
            var payment = request == null ? null : request.Payment(pending.payment);
            authorized = payment != null && payment.authorized &&
                payment.stage == NpcTradePaymentStage.Reserved &&
                payment.local == NpcTradeLocalPayment.Prepared &&
                request.branch == NpcAuthorityBranch() &&
                NpcTradeCodec.Same(payment.equipment,
                    EncodeNpcTradeEquipment(CaptureRecoveryEquipment(pending.gun), null)) &&
                NpcTradeActionCurrent(pending, true);
            // Non-muncher trades stop here; a muncher also needs its earlier paid guns
            // re-established before this debit.
            if (!authorized || request.kind != (int)NpcServiceKind.Muncher)
            {
                return;
            }

            var service = pending.service as GunberMuncherController;
            // Each other live payment must already be Paid on both sides, with a contribution
            // record that removed the gun in this participant, epoch and floor, is not yet bound
            // to an operation, has no reward evidence and still matches the reserved equipment;
            // any mismatch denies the debit.
            foreach (var prior in request.payments)
            {
                if (prior.id == payment.id || prior.stage == NpcTradePaymentStage.Cancelled)
                {
                    continue;
                }
                var record = npcContributions.Find(delegate(NpcContribution value)
                {
                    return value.id == prior.id;
                });
                authorized = prior.stage == NpcTradePaymentStage.Paid &&
                    prior.local == NpcTradeLocalPayment.Paid &&
                    record != null &&
                    record.debit == NpcDebitEvidence.Removed &&
                    record.participant == participantId && record.epoch == sessionEpoch &&
                    record.floor == request.floor && record.operation == Guid.Empty &&
                    record.rewardEvidence == NpcRewardEvidence.None &&
                    NpcTradeCodec.Same(prior.equipment, EncodeNpcTradeEquipment(record.equipment, null));
                if (!authorized)
                {
                    return;
                }
                // If the record's payment object is gone, stale or owned by another service, the
                // muncher must be idle, not about to reward, with an empty second slot and a first
                // slot that is empty or already this gun; it then gets the earlier gun in its
                // first slot and a fresh payment marked removed.
                var admitted = record.payment;
                if (admitted == null || !NpcGunPaymentCurrent(admitted) ||
                    !object.ReferenceEquals(admitted.owner, service))
                {
                    var gun = PickupObjectDatabase.GetById(record.equipment.state.pickupId) as Gun;
                    authorized = service != null && gun != null && !service.IsProcessing &&
                        !service.ShouldGiveReward && NpcMuncherSecond.GetValue(service) == null &&
                        (NpcMuncherFirst.GetValue(service) == null ||
                        object.ReferenceEquals(NpcMuncherFirst.GetValue(service), gun));
                    if (!authorized)
                    {
                        return;
                    }
                    NpcMuncherFirst.SetValue(service, gun);
                    record.payment = new NpcGunPayment
                    {
                        plugin = this,
                        owner = service,
                        player = pending.action.player,
                        inventory = pending.inventory,
                        dungeon = pending.action.dungeon,
                        epoch = pending.action.epoch,
                        floor = pending.action.floor,
                        removed = true
                    };
                }
            }
        }
        /// <summary>
        /// Admits a native payment only inside a tracked, non-rejected gun action whose service and
        /// gun are the very objects the payment names, and that is still current.
        /// </summary>
        private void RequireNpcPaymentAuthority(NpcGunPayment payment, ref bool admitted)
        {
            NpcTradeAction pending;
            admitted = npcGunActionCall != null && npcTradeActions.TryGetValue(npcGunActionCall, out pending) &&
                !pending.rejected && object.ReferenceEquals(pending.service, payment.owner) &&
                object.ReferenceEquals(pending.gun, payment.gun) &&
                NpcTradeActionCurrent(pending, true);
        }
        /// <summary>
        /// Links a new contribution record to the reserved payment of the current native call: the
        /// record must match the payment's inventory index and equipment, and the payment must be
        /// authorized, Prepared and Reserved. The payment then moves to Executing, so a second bind
        /// for it fails the Prepared check.
        /// </summary>
        private void BindAuthorizedNpcContribution(NpcGunPayment payment, NpcContribution record, ref bool authorized)
        {
            NpcTradeAction pending;
            authorized = npcGunActionCall != null && npcTradeActions.TryGetValue(npcGunActionCall, out pending);
            if (!authorized)
            {
                return;
            }
            pending = npcTradeActions[npcGunActionCall];
            var request = NpcTradeCodec.Find(npcTrades, pending.operation);
            var persisted = request == null ? null : request.Payment(pending.payment);
            authorized = persisted != null && persisted.authorized &&
                persisted.local == NpcTradeLocalPayment.Prepared &&
                persisted.stage == NpcTradePaymentStage.Reserved &&
                persisted.inventoryIndex == record.inventoryIndex &&
                NpcTradeCodec.Same(persisted.equipment, EncodeNpcTradeEquipment(record.equipment, null));
            if (!authorized)
            {
                return;
            }
            record.id = persisted.id;
            persisted.local = NpcTradeLocalPayment.Executing;
            ++npcTradeGeneration;
        }
        /// <summary>
        /// Losing the call's admission or entering the same payment twice fails through
        /// RequireRecovery. nativeDebitEntered stops CancelNpcTradeAction, including the cancel in
        /// the tick's finally block, from releasing a debit that has begun.
        /// </summary>
        private void EnterNpcPaymentNativeScope(NpcGunPayment payment)
        {
            NpcTradeAction pending;
            RequireRecovery(npcGunActionCall != null &&
                npcTradeActions.TryGetValue(npcGunActionCall, out pending),
                "NPC native debit lost its admission.");
            pending = npcTradeActions[npcGunActionCall];
            pending.nativeDebitEntered = true;
            RequireRecovery(npcTradeNativePayments.Add(payment), "NPC native debit reentered.");
        }
        /// <summary>
        /// Removes the payment from the active set before any lookup, so it leaves even when the
        /// action is gone. Only the host also writes the trade-side stage; a client records only
        /// its local outcome.
        /// </summary>
        private void CompleteNpcPaymentNativeScope(NpcGunPayment payment, bool uncertain)
        {
            npcTradeNativePayments.Remove(payment);
            NpcTradeAction pending;
            if (npcGunActionCall == null || !npcTradeActions.TryGetValue(npcGunActionCall, out pending))
            {
                return;
            }
            var request = NpcTradeCodec.Find(npcTrades, pending.operation);
            var persisted = request == null ? null : request.Payment(pending.payment);
            if (persisted == null)
            {
                return;
            }
            persisted.local = uncertain ? NpcTradeLocalPayment.Uncertain : NpcTradeLocalPayment.Paid;
            if (!IsClient)
            {
                NpcTradeCodec.MarkPayment(request, persisted.id,
                    uncertain ? NpcTradePaymentStage.Uncertain : NpcTradePaymentStage.Paid);
            }
            ++npcTradeGeneration;
        }
        /// <summary>
        /// Binds contribution records to one trade: each record's payment must be in a trade of
        /// this participant, epoch and branch, and all in the same trade. Records in trades A and A
        /// give operation A; A and B, or no records, leave it unauthorized and the binding
        /// untouched.
        /// </summary>
        private void BindAuthorizedNpcOperation(NpcContributionBinding binding, ref bool authorized)
        {
            var operation = Guid.Empty;
            foreach (var record in binding.records)
            {
                var request = NpcTradeCodec.FindPayment(npcTrades, record.id);
                if (request == null || (operation != Guid.Empty && operation != request.id) ||
                    request.participant != participantId || request.epoch != sessionEpoch ||
                    request.branch != NpcAuthorityBranch())
                {
                    authorized = false;
                    return;
                }
                operation = request.id;
            }
            authorized = operation != Guid.Empty;
            if (authorized)
            {
                binding.operation = operation;
            }
        }
        /// <summary>
        /// Always refuses the action; an unsubmitted action or one whose debit has begun keeps its
        /// payment. Paid or Uncertain outcomes stay; otherwise the local state becomes Cancelled,
        /// the host also cancels a still Reserved stage, and contributions with this id and no
        /// debit evidence become Uncertain.
        /// </summary>
        private void CancelNpcTradeAction(NpcTradeAction pending)
        {
            pending.rejected = true;
            if (pending.nativeDebitEntered || pending.operation == Guid.Empty)
            {
                return;
            }
            var request = NpcTradeCodec.Find(npcTrades, pending.operation);
            var persisted = request == null ? null : request.Payment(pending.payment);
            if (persisted == null || persisted.local == NpcTradeLocalPayment.Paid ||
                persisted.local == NpcTradeLocalPayment.Uncertain)
            {
                return;
            }
            persisted.local = NpcTradeLocalPayment.Cancelled;
            if (!IsClient && persisted.stage == NpcTradePaymentStage.Reserved)
            {
                NpcTradeCodec.MarkPayment(request, persisted.id, NpcTradePaymentStage.Cancelled);
            }
            foreach (var record in npcContributions)
            {
                if (record.id == persisted.id && record.debit == NpcDebitEvidence.None)
                {
                    record.debit = NpcDebitEvidence.Uncertain;
                }
            }
            ++npcTradeGeneration;
        }
        /// <summary>
        /// The entry itself is left in npcTradeActions.
        /// </summary>
        private void AbandonAuthorizedNpcAction(NpcGunAction entry)
        {
            NpcTradeAction pending;
            if (npcTradeActions.TryGetValue(entry, out pending))
            {
                CancelNpcTradeAction(pending);
            }
        }
        private void TickNpcTradeActions()
        {
            if (npcTradeActions.Count == 0)
            {
                return;
            }
            // Iterates a snapshot because entries are removed and SubmitNpcTradeAction may run
            // during the loop.
            foreach (var pending in new List<NpcTradeAction>(npcTradeActions.Values))
            {
                // Started actions are only dropped once their native gun action is no longer
                // current.
                if (pending.nativeStarted)
                {
                    if (!NpcGunActionCurrent(pending.action))
                    {
                        npcTradeActions.Remove(pending.action);
                    }
                    continue;
                }
                // Failing the weak check cancels and drops the action; failing the full check or
                // passing the deadline only rejects it, so it is still re-entered below. The
                // deadline uses unscaledTime, so time scale does not stretch it.
                if (!NpcTradeActionCurrent(pending, false))
                {
                    CancelNpcTradeAction(pending);
                    npcTradeActions.Remove(pending.action);
                    continue;
                }
                if (!pending.rejected && (!NpcTradeActionCurrent(pending, true) ||
                    UnityEngine.Time.unscaledTime >= pending.deadline))
                {
                    CancelNpcTradeAction(pending);
                }
                var request = NpcTradeCodec.Find(npcTrades, pending.operation);
                // An action waiting on earlier payments submits a copy once the request can take
                // another payment, keeps waiting while it can still await authority, and is
                // cancelled otherwise.
                if (pending.awaitingPriorAuthority && !pending.rejected)
                {
                    if (request == null)
                    {
                        CancelNpcTradeAction(pending);
                    }
                    else if (NpcTradeCodec.CanAppendPayment(request))
                    {
                        pending.awaitingPriorAuthority = false;
                        try { SubmitNpcTradeAction(pending, NpcTradeCodec.Copy(request)); }
                        catch (Exception error) { pending.rejected = true; ReportNpcInteractionError(error); }
                    }
                    else if (NpcTradeCodec.CanAwaitPaymentAuthority(request))
                    {
                        continue;
                    }
                    else
                    {
                        CancelNpcTradeAction(pending);
                    }
                    // Looked up again because the client path of SubmitNpcTradeAction swaps
                    // npcTrades for a new list.
                    request = NpcTradeCodec.Find(npcTrades, pending.operation);
                }
                var state = request == null ? null : request.Payment(pending.payment);
                // Re-entered when refused, or when the payment is Prepared and the list persists;
                // PersistLocalNpcTrades runs only in the Prepared case. An action timed out above
                // resumes in this same pass as rejected.
                if (pending.rejected || (state != null && state.local == NpcTradeLocalPayment.Prepared && PersistLocalNpcTrades()))
                {
                    pending.nativeStarted = true;
                    npcTradeResume = pending;
                    try { pending.action.action.OnEnter(); }
                    catch (Exception error) { ReportNpcInteractionError(error); }
                    finally
                    {
                        if (object.ReferenceEquals(npcTradeResume, pending))
                        {
                            npcTradeResume = null;
                        }
                        // If OnEnter returned without reaching the native debit, the reservation
                        // is released instead of staying Prepared.
                        if (!pending.nativeDebitEntered)
                        {
                            CancelNpcTradeAction(pending);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the reward equipment shared by every contribution bound to the trade, or null.
        /// Origin and trade must be current for this participant, epoch, branch and floor (myFloor
        /// on a client, hostFloorCounter on the host), and the grounded debris must be the
        /// origin's.
        /// </summary>
        private RecoveryEquipment ValidateAuthorizedNpcResult(NpcRewardDelivery delivery, NpcTrade trade)
        {
            var origin = delivery.origin;
            if (origin == null || !NpcRewardOriginCurrent(origin) || origin.owner == null ||
                origin.pickup == null || origin.debris == null || delivery.grounded == null ||
                !object.ReferenceEquals(origin.debris, delivery.grounded) || trade == null ||
                origin.operation != trade.id ||
                trade.participant != participantId || trade.epoch != sessionEpoch ||
                trade.floor != (IsClient ? myFloor : hostFloorCounter) ||
                trade.branch != NpcAuthorityBranch() || !CanUseLocalNpc(origin.player))
            {
                return null;
            }

            RecoveryEquipment result = null;
            int paid = 0;
            // Every bound record must show the gun removed, the reward returned as this pickup, a
            // locally Paid payment from the same NPC and player, and reward equipment equal to the
            // others'; one bad record voids the result.
            foreach (var record in npcContributions)
            {
                if (record.operation != trade.id)
                {
                    continue;
                }
                var persisted = trade.Payment(record.id);
                var payment = record.payment;
                if (record.participant != participantId || record.epoch != sessionEpoch ||
                    record.floor != trade.floor ||
                    record.debit != NpcDebitEvidence.Removed ||
                    record.rewardEvidence != NpcRewardEvidence.Returned ||
                    record.rewardEquipment == null ||
                    !object.ReferenceEquals(record.reward, origin.pickup) ||
                    record.rewardId != origin.pickup.PickupObjectId ||
                    persisted == null || persisted.local != NpcTradeLocalPayment.Paid ||
                    payment == null || !payment.removed || !NpcGunPaymentCurrent(payment) ||
                    !object.ReferenceEquals(payment.owner, origin.owner) ||
                    !object.ReferenceEquals(payment.player, origin.player) ||
                    (result != null && !SameNpcEquipment(result, record.rewardEquipment)))
                {
                    return null;
                }
                result = record.rewardEquipment;
                ++paid;
            }

            // A muncher needs exactly two paid records, a junker exactly one, an evil muncher at
            // least one plus a tossed count reaching RequiredNumberOfGuns; one paid record on a
            // muncher returns null. Zero records always leave the result null.
            if ((trade.kind == (int)NpcServiceKind.Muncher && paid != 2) ||
                (trade.kind == (int)NpcServiceKind.Junker && paid != 1) ||
                (trade.kind == (int)NpcServiceKind.EvilMuncher && paid < 1))
            {
                return null;
            }
            var muncher = origin.owner as GunberMuncherController;
            if (trade.kind == (int)NpcServiceKind.EvilMuncher &&
                (muncher == null || NpcMuncherGunsTossed == null ||
                (int)NpcMuncherGunsTossed.GetValue(muncher) < muncher.RequiredNumberOfGuns))
            {
                return null;
            }
            return result;
        }
        /// <summary>
        /// Always claims the hook via handled. Each attempt moves retryAt half a second ahead
        /// first, so an attempt at 10.0 s allows the next at 10.5 s; routing blocks re-entry and is
        /// cleared in finally.
        /// </summary>
        private void RouteAuthorizedNpcReward(NpcRewardDelivery delivery, ref bool handled)
        {
            handled = true;
            if (delivery == null || delivery.origin == null || delivery.published ||
                delivery.routing || UnityEngine.Time.unscaledTime < delivery.retryAt)
            {
                return;
            }
            delivery.retryAt = UnityEngine.Time.unscaledTime + 0.5f;
            delivery.routing = true;
            try
            {
                var trade = NpcTradeCodec.Find(npcTrades, delivery.origin.operation);
                var equipment = ValidateAuthorizedNpcResult(delivery, trade);
                if (equipment == null)
                {
                    return;
                }
                var encoded = EncodeNpcTradeEquipment(equipment, null);
                // The validated equipment must equal what the live pickup captures to now, and
                // validation is repeated after that capture.
                if (!NpcTradeCodec.Same(encoded,
                    EncodeNpcTradeEquipment(CaptureRecoveryEquipment(delivery.origin.pickup), null)) ||
                    ValidateAuthorizedNpcResult(delivery, trade) == null)
                {
                    return;
                }
                // The first route proposes the result with the pickup's position; later routes
                // proceed only with the same encoding.
                if (trade.proposedResult == null)
                {
                    if (TryMapNpcTradeEquipment(encoded, true) == null)
                    {
                        return;
                    }
                    trade.proposedResult = encoded;
                    trade.rewardX = delivery.origin.pickup.transform.position.x;
                    trade.rewardY = delivery.origin.pickup.transform.position.y;
                    ++npcTradeGeneration;
                }
                else if (!NpcTradeCodec.Same(trade.proposedResult, encoded))
                {
                    return;
                }
                // Nothing is tracked until the proposal persists and still validates.
                if (!PersistLocalNpcTrades() || ValidateAuthorizedNpcResult(delivery, trade) == null)
                {
                    return;
                }
                // Created once per trade and already marked creationAttempted so
                // MaterializeNpcTradeReward does not spawn a second copy; a later delivery with
                // another pickup is ignored.
                NpcTradeReward runtime;
                if (!npcTradeRewards.TryGetValue(trade.id, out runtime))
                {
                    runtime = CreateNpcTradeReward(trade, equipment);
                    runtime.pickup = delivery.origin.pickup;
                    runtime.debris = delivery.grounded;
                    runtime.native = delivery;
                    runtime.creationAttempted = true;
                    npcTradeRewards.Add(trade.id, runtime);
                    npcTradeRewardObjects[runtime.pickup] = runtime;
                }
                else if (!object.ReferenceEquals(runtime.pickup, delivery.origin.pickup))
                {
                    return;
                }
                // Published only once the trade's result equals this encoding, under the trade's
                // pickupId with this participant as owner; until then the delivery is retried.
                if (trade.result != null && NpcTradeCodec.Same(trade.result, encoded))
                {
                    delivery.entry = new NetPickup
                    {
                        netId = trade.pickupId,
                        pickupObjectId = runtime.pickup.PickupObjectId,
                        pickup = runtime.pickup,
                        debris = runtime.debris,
                        owner = participantId,
                        state = runtime.state,
                        position = runtime.pickup.transform.position
                    };
                    delivery.published = true;
                    runtime.pickup.IgnoredByRat = true;
                }
            }
            catch (Exception error)
            {
                ReportNpcInteractionError(error);
            }
            finally
            {
                delivery.routing = false;
            }
        }
        /// <summary>
        /// Proposes the native result when it is produced, failing through RequireRecovery if the
        /// trade is not this participant's current reservation or an existing proposal differs;
        /// unmappable equipment leaves nothing proposed.
        /// </summary>
        private void CaptureAuthorizedNpcResult(NpcRewardOrigin origin, RecoveryEquipment equipment)
        {
            var trade = NpcTradeCodec.Find(npcTrades, origin.operation);
            RequireRecovery(trade != null && trade.participant == participantId &&
                trade.epoch == sessionEpoch && trade.branch == NpcAuthorityBranch() &&
                NpcRewardOriginCurrent(origin) && origin.pickup != null,
                "Native NPC result has no current reservation.");
            var encoded = EncodeNpcTradeEquipment(equipment, null);
            if (trade.proposedResult != null)
            {
                RequireRecovery(NpcTradeCodec.Same(trade.proposedResult, encoded),
                    "Native NPC result changed before publication.");
                return;
            }
            if (TryMapNpcTradeEquipment(encoded, true) == null)
            {
                return;
            }
            trade.proposedResult = encoded;
            trade.rewardX = origin.pickup.transform.position.x;
            trade.rewardY = origin.pickup.transform.position.y;
            ++npcTradeGeneration;
        }
        /// <summary>
        /// Equipment is the encode-then-decode round trip, and dungeon, epoch and floor are
        /// snapshot so NpcTradeRewardCurrent can detect later changes.
        /// </summary>
        private NpcTradeReward CreateNpcTradeReward(NpcTrade trade, RecoveryEquipment equipment)
        {
            var state = DecodeNpcTradeEquipment(EncodeNpcTradeEquipment(equipment, null), null);
            return new NpcTradeReward
            {
                operation = trade.id,
                equipment = state,
                state = state.state,
                dungeon = GameManager.Instance.Dungeon,
                epoch = sessionEpoch,
                floor = IsClient ? myFloor : hostFloorCounter
            };
        }
        /// <summary>
        /// Current only while the trade is the very instance stored in npcTrades, so one from a
        /// replaced list is stale, with session, branch, floor and dungeon unchanged and equipment
        /// equal to the result, or the proposal while none is confirmed.
        /// </summary>
        private bool NpcTradeRewardCurrent(NpcTradeReward runtime, NpcTrade trade)
        {
            return runtime != null && trade != null && object.ReferenceEquals(NpcTradeCodec.Find(npcTrades, trade.id), trade) &&
                runtime.operation == trade.id && trade.participant == participantId &&
                trade.epoch == sessionEpoch && runtime.epoch == sessionEpoch &&
                trade.branch == NpcAuthorityBranch() &&
                runtime.floor == (IsClient ? myFloor : hostFloorCounter) &&
                GameManager.HasInstance && object.ReferenceEquals(runtime.dungeon, GameManager.Instance.Dungeon) &&
                NpcTradeCodec.Same(EncodeNpcTradeEquipment(runtime.equipment, null),
                    trade.result ?? trade.proposedResult);
        }
        /// <summary>
        /// Tracked rewards are blocked unless current, confirmed and not yet applied; during
        /// materialization every pickup reaching this gate is blocked. Others are left to the
        /// caller.
        /// </summary>
        private void AuthorizedNpcRewardGate(PickupObject pickup, ref bool handled, ref bool blocked)
        {
            NpcTradeReward runtime;
            if (pickup != null && npcTradeRewardObjects.TryGetValue(pickup, out runtime))
            {
                handled = true;
                var trade = NpcTradeCodec.Find(npcTrades, runtime.operation);
                blocked = !NpcTradeRewardCurrent(runtime, trade) || trade.result == null ||
                    trade.localClaim == NpcTradeLocalClaim.Applied;
                return;
            }
            if (npcTradeMaterializing != null)
            {
                handled = true;
                blocked = true;
            }
        }
        /// <summary>
        /// A tracked reward is admitted only during its own claim's active grant, with the
        /// acquisition matching its state, player and source. During materialization, or for a
        /// native reward origin, the pickup is refused; anything else keeps the caller's value.
        /// </summary>
        private void AuthorizeNpcNestedPickup(PickupObject pickup, PlayerController player, ref bool admitted)
        {
            NpcTradeReward runtime;
            if (pickup != null && npcTradeRewardObjects.TryGetValue(pickup, out runtime))
            {
                admitted = npcTradeGrantActive && object.ReferenceEquals(npcTradeClaimInFlight, runtime) &&
                    pickupAcquisition != null && object.ReferenceEquals(pickupAcquisition.state, runtime.state) &&
                    object.ReferenceEquals(pickupAcquisition.player, player) &&
                    object.ReferenceEquals(pickupAcquisition.source, pickup);
                return;
            }
            if (npcTradeMaterializing != null ||
                (pickup != null && npcRewardOrigins.ContainsKey(pickup)))
            {
                admitted = false;
            }
        }
        /// <summary>
        /// Once the claim is applied locally on a non-durable runtime, a landing becomes a deferred
        /// export and the runtime keeps its old debris.
        /// </summary>
        private void HandleAuthorizedNpcGrounded(PickupObject pickup, DebrisObject debris, ref bool handled)
        {
            NpcTradeReward runtime;
            if (pickup != null && npcTradeRewardObjects.TryGetValue(pickup, out runtime))
            {
                handled = true;
                var trade = NpcTradeCodec.Find(npcTrades, runtime.operation);
                if (trade != null && trade.localClaim == NpcTradeLocalClaim.Applied && !runtime.durable)
                {
                    npcTradeDeferredExports[pickup] = new LocalDrop
                    {
                        pickup = pickup,
                        debris = debris,
                        epoch = sessionEpoch,
                        floor = IsClient ? myFloor : hostFloorCounter
                    };
                    return;
                }
                // A native pickup may land only on its origin debris, and not on another debris
                // than before; otherwise the landing is ignored.
                if (runtime.native != null && object.ReferenceEquals(runtime.native.origin.pickup, pickup))
                {
                    if (!object.ReferenceEquals(runtime.native.origin.debris, debris) ||
                        (runtime.native.grounded != null && !object.ReferenceEquals(runtime.native.grounded, debris)))
                    {
                        return;
                    }
                    runtime.native.grounded = debris;
                }
                runtime.debris = debris;
            }
        }
        /// <summary>
        /// handled is set for every tracked reward; a claim is requested only for a local player on
        /// a current, confirmed, unapplied reward that, if native, has already grounded.
        /// </summary>
        private void FilterAuthorizedNpcPickup(PickupObject pickup, PlayerController player, ref bool handled)
        {
            NpcTradeReward runtime;
            if (pickup == null || !npcTradeRewardObjects.TryGetValue(pickup, out runtime))
            {
                return;
            }
            handled = true;
            var trade = NpcTradeCodec.Find(npcTrades, runtime.operation);
            if (!NpcTradeRewardCurrent(runtime, trade) || trade.result == null || !CanUseLocalNpc(player) ||
                trade.localClaim == NpcTradeLocalClaim.Applied ||
                (runtime.native != null && runtime.native.grounded == null))
            {
                return;
            }
            runtime.claimRequested = true;
        }
        /// <summary>
        /// During an active grant, an object produced by an acquisition carrying the in-flight
        /// state maps to that runtime, so the gates treat it like the reward.
        /// </summary>
        private void ObserveNpcAcquisitionObject(PickupAcquisition attempt, PickupObject result)
        {
            var runtime = npcTradeClaimInFlight;
            if (runtime == null || !npcTradeGrantActive || !object.ReferenceEquals(attempt.plugin, this) ||
                !object.ReferenceEquals(attempt.state, runtime.state) || result == null)
            {
                return;
            }
            npcTradeRewardObjects[result] = runtime;
        }
        /// <summary>
        /// Restores the earlier spawningSharedPickup value afterwards, even on an exception.
        /// </summary>
        private PickupObject CreateNpcTradeRecoveryItem(RecoveryEquipment equipment, PlayerController player)
        {
            var previous = spawningSharedPickup;
            spawningSharedPickup = true;
            try { return CreateRecoveryItem(equipment, player); }
            finally { spawningSharedPickup = previous; }
        }
        /// <summary>
        /// Spawns a pickup for a confirmed, unclaimed trade on its own floor that has none.
        /// creationAttempted is set first, so a failed or stale creation is not retried.
        /// </summary>
        private void MaterializeNpcTradeReward(NpcTrade trade, NpcTradeReward runtime)
        {
            if (runtime.creationAttempted || runtime.pickup != null || trade.result == null ||
                trade.claim != NpcTradeClaim.None || trade.floor !=
                (IsClient ? myFloor : hostFloorCounter))
            {
                return;
            }
            runtime.creationAttempted = true;
            npcTradeMaterializing = runtime;
            try
            {
                runtime.pickup = CreateNpcTradeRecoveryItem(runtime.equipment,
                    GameManager.Instance.PrimaryPlayer);
                // A runtime gone stale during creation leaves its pickup unmapped and undropped.
                if (!NpcTradeRewardCurrent(runtime, trade))
                {
                    return;
                }
                npcTradeRewardObjects[runtime.pickup] = runtime;
                var gun = runtime.pickup as Gun;
                RequireRecovery(gun != null, "NPC recovery result is not a gun.");
                RestoreNpcMergedResult(gun, runtime.equipment);
                // Placed at the position recorded with the proposal, then dropped with Critical
                // debris priority.
                gun.transform.position = new Vector3(trade.rewardX, trade.rewardY, trade.rewardY);
                gun.IgnoredByRat = true;
                runtime.debris = gun.DropGun(0.5f);
                if (runtime.debris != null)
                {
                    runtime.debris.Priority = EphemeralObject.EphemeralPriority.Critical;
                }
            }
            catch (Exception error)
            {
                ReportNpcInteractionError(error);
            }
            finally
            {
                if (object.ReferenceEquals(npcTradeMaterializing, runtime))
                {
                    npcTradeMaterializing = null;
                }
            }
        }
        /// <summary>
        /// Merges from the receipt are taped, in order, only onto a gun with none; then count and
        /// order must match. A receipt of ids 12 then 40 tapes 12, then 40, and the gun must list
        /// exactly 12, 40; a gun already carrying merges is only checked.
        /// </summary>
        private static void RestoreNpcMergedResult(Gun gun, RecoveryEquipment equipment)
        {
            RequireRecovery(gun != null, "NPC recovery result is not a gun.");
            if (gun.DuctTapeMergedGunIDs == null || gun.DuctTapeMergedGunIDs.Count == 0)
            {
                foreach (var id in equipment.mergedGuns)
                {
                    DuctTapeItem.DuctTapeGuns(PickupObjectDatabase.GetById(id) as Gun, gun);
                }
            }
            var actual = gun.DuctTapeMergedGunIDs == null ? 0 : gun.DuctTapeMergedGunIDs.Count;
            RequireRecovery(actual == equipment.mergedGuns.Count, "NPC merged result differs from its receipt.");
            for (int i = 0; i < actual; ++i)
            {
                RequireRecovery(gun.DuctTapeMergedGunIDs[i] == equipment.mergedGuns[i], "NPC merged result order differs from its receipt.");
            }
        }
    }
}
