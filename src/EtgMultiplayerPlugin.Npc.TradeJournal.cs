/*
 * Keeps the NPC trade journal: on the host it records payment, result, claim and acknowledgement
 * steps, and on a client it merges the host's replies with the client's own evidence of what
 * happened in its game. On the host, a request is queued, checked in
 * ProcessReceivedNpcTradeRequest and applied by ProcessNpcTradeCommand to a copied candidate list.
 * CommitNpcHostTransactions persists that candidate and only then installs it as npcTrades.
 * EnsureNpcHostTransactions must load the durable host journal for the current branch and epoch
 * before any host commit, persist or checkpoint capture. npcTradeGeneration is bumped on every
 * installed change, and the code compares it before and after a write to detect state that changed
 * in the meantime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Branch used as the trade authority while running as a client (see NpcAuthorityBranch);
        /// while it is Guid.Empty, NpcTradeStorageReady reports false on a client.
        /// </summary>
        private Guid incomeBranchAuthority = Guid.Empty;

        /// <summary>
        /// Current journal; host commits and client merges install a new list here rather than
        /// editing entries one by one, though restore and load code does adjust payment states in
        /// place.
        /// </summary>
        private List<NpcTrade> npcTrades = new List<NpcTrade>();
        /// <summary>
        /// Non-null only inside CommitNpcHostTransactions, so that captures made while persisting
        /// encode the trades about to be committed instead of the old list.
        /// </summary>
        private List<NpcTrade> npcTradeHostCandidate;
        /// <summary>
        /// Branch and epoch whose host journal has been loaded; EnsureNpcHostTransactions skips the
        /// disk read while both match, and a commit that finds the world changed resets them to
        /// force a reload.
        /// </summary>
        private Guid npcTradeLoadedBranch = Guid.Empty;
        private uint npcTradeLoadedEpoch;
        /// <summary>
        /// Guards against reentry: a load refuses to start during a write, and a commit refuses to
        /// start during another write.
        /// </summary>
        private bool npcTradeLoading;
        private bool npcTradeWriting;
        /// <summary>
        /// Last npcTradeGeneration known to be on disk; -1 records that nothing has been persisted
        /// yet.
        /// </summary>
        private int npcTradePersistedGeneration = -1;
        /// <summary>
        /// Next network id handed out for a committed result pickup; 0 is treated as "no pickup"
        /// elsewhere, so numbering starts at 1 and is raised past every id seen.
        /// </summary>
        private int nextPickupNetId = 1;

        /// <summary>
        /// Applies one client command to the host journal and returns a copy of the committed
        /// trade, or null to have the caller send Rejected. Exceptions propagate to the caller,
        /// which maps NpcTradeNativeNotReadyException to Deferred and capacity errors to
        /// CapacityRefused. Query and replays of an existing result are answered from npcTrades
        /// without a write; every other accepted command goes through CommitNpcHostTransactions.
        /// </summary>
        private NpcTrade ProcessNpcTradeCommand(NpcTrade request, NpcTradeCommand command, Guid payment, Guid participant, int slot)
        {
            // A request from a floor above the host's counter is refused, but older floors pass
            // here so Query, Payment, Claim and Ack can finish a trade begun earlier; Reserve and
            // Result check for the exact floor below.
            if (!EnsureNpcHostTransactions() || participant == Guid.Empty || request.host != participantId
                || request.participant != participant || request.branch != CurrentBranchId()
                || request.epoch != sessionEpoch || request.floor > hostFloorCounter)
                return null;
            // Checks the decoded request on its own before it is compared with anything; a failure
            // throws to the caller.
            NpcTradeCodec.Validate(new List<NpcTrade> { request });
            NpcTrade existing = NpcTradeCodec.Find(npcTrades, request.id);
            // A known trade whose payments do not agree with the request refuses any command,
            // Query included; Reserve passes true as the third argument.
            if (existing != null && !SameNpcRequestPayments(existing, request, command == NpcTradeCommand.Reserve))
                return null;
            if (command == NpcTradeCommand.Query)
                return existing != null ? NpcTradeCodec.Copy(existing) : null;
            // A Result that is retransmitted after the result was committed gets the stored copy
            // back only when the proposal and reward position are identical, so a resend changes
            // nothing and a different proposal is refused.
            if (command == NpcTradeCommand.Result && existing != null && existing.result != null)
            {
                if (request.proposedResult == null || !NpcTradeCodec.Same(existing.result, request.proposedResult)
                    || existing.rewardX != request.rewardX || existing.rewardY != request.rewardY)
                    return null;
                return NpcTradeCodec.Copy(existing);
            }
            // Set when the loaded journal's floor or inventory does not match the live game; every
            // mutating command is refused until it clears, while the read-only answers above still
            // work.
            if (npcTradeHostInventoryMismatch) return null;
            // All changes below go to the list returned by Copy; npcTrades is replaced only if the
            // commit succeeds.
            List<NpcTrade> candidate = NpcTradeCodec.Copy(npcTrades);
            NpcTrade trade = NpcTradeCodec.Find(candidate, request.id);
            if (command == NpcTradeCommand.Reserve)
            {
                // A reservation must carry its payment as Reserved and locally Prepared, on the
                // host's current floor, with no result, proposal or claim yet.
                NpcTradePayment reserved = request.Payment(payment);
                if (reserved == null || reserved.stage != NpcTradePaymentStage.Reserved
                    || reserved.local != NpcTradeLocalPayment.Prepared || request.floor != hostFloorCounter
                    || request.result != null || request.proposedResult != null
                    || request.claim != NpcTradeClaim.None)
                    return null;
                // The payment is already recorded, so a resent Reserve gets the current record
                // back without a second append.
                if (trade != null && trade.Payment(payment) != null) return NpcTradeCodec.Copy(existing);
                if (trade != null && !NpcTradeCodec.CanAppendPayment(trade)) return null;
                // Refuses when another trade on the same service, floor and branch still holds the
                // service and either belongs to the same participant or, unless request.kind is 2,
                // is a non-reusable trade that already has a result.
                foreach (NpcTrade other in npcTrades)
                {
                    if (other.id != request.id && other.service == request.service && other.floor == request.floor
                        && other.branch == request.branch && NpcTradeCodec.HoldsService(other)
                        && (other.participant == request.participant
                            || (request.kind != 2 && !other.reusable && other.result != null)))
                        return null;
                }
                // Thrown rather than returning null so the caller replies Deferred and the request
                // can be retried instead of being refused.
                if (!ValidateNpcReservationNative(request, reserved, slot))
                    throw new NpcTradeNativeNotReadyException();
                if (trade == null)
                {
                    // A new trade must arrive with exactly one payment; the host copy marks that
                    // payment authorized before it is added.
                    if (request.payments.Count != 1) return null;
                    trade = NpcTradeCodec.Copy(request);
                    trade.Payment(payment).authorized = true;
                    candidate.Add(trade);
                }
                else
                {
                    // A further payment on an existing trade is recorded as Reserved, authorized,
                    // with local state Waiting.
                    trade.payments.Add(new NpcTradePayment
                    {
                        id = reserved.id,
                        inventoryIndex = reserved.inventoryIndex,
                        equipment = (byte[])reserved.equipment.Clone(),
                        stage = NpcTradePaymentStage.Reserved,
                        local = NpcTradeLocalPayment.Waiting,
                        authorized = true,
                    });
                }
            }
            else
            {
                // Handles a Payment report cancelling a payment the host never authorized: the
                // trade or payment is recorded as Cancelled so the later stage check has something
                // to act on.
                NpcTradePayment cancelled = request.Payment(payment);
                if (command == NpcTradeCommand.Payment && cancelled != null && !cancelled.authorized
                    && cancelled.local == NpcTradeLocalPayment.Cancelled)
                {
                    if (trade == null)
                    {
                        // A trade seen for the first time through such a cancellation is accepted
                        // only with a single payment and only if HarmlessUnreservedNpcTrade
                        // approves it.
                        if (request.payments.Count != 1 || !HarmlessUnreservedNpcTrade(request)) return null;
                        trade = NpcTradeCodec.Copy(request);
                        trade.Payment(payment).stage = NpcTradePaymentStage.Cancelled;
                        candidate.Add(trade);
                    }
                    else if (trade.Payment(payment) == null)
                    {
                        trade.payments.Add(new NpcTradePayment
                        {
                            id = cancelled.id,
                            inventoryIndex = cancelled.inventoryIndex,
                            equipment = (byte[])cancelled.equipment.Clone(),
                            stage = NpcTradePaymentStage.Cancelled,
                            local = NpcTradeLocalPayment.Cancelled,
                        });
                    }
                }
                // Every command from here on needs a trade already in the journal.
                if (trade == null) return null;
                if (command == NpcTradeCommand.Payment)
                {
                    NpcTradePayment reported = request.Payment(payment);
                    if (reported == null) return null;
                    // Maps the client's local payment state to a host stage: Paid, Cancelled and
                    // Uncertain map to themselves, and any other local state, such as Prepared,
                    // becomes None and is refused.
                    NpcTradePaymentStage stage = reported.local == NpcTradeLocalPayment.Paid ? NpcTradePaymentStage.Paid
                        : reported.local == NpcTradeLocalPayment.Cancelled ? NpcTradePaymentStage.Cancelled
                        : reported.local == NpcTradeLocalPayment.Uncertain ? NpcTradePaymentStage.Uncertain
                        : NpcTradePaymentStage.None;
                    if (stage == NpcTradePaymentStage.None) return null;
                    // Before a result exists the stage may move only along CanAdvancePayment;
                    // after a result it is fixed, and only a report matching the stored stage is
                    // accepted, which commits an unchanged candidate.
                    if (trade.result == null)
                    {
                        NpcTradePayment current = trade.Payment(payment);
                        if (current == null || !NpcTradeCodec.CanAdvancePayment(current.stage, stage)) return null;
                        NpcTradeCodec.MarkPayment(trade, payment, stage);
                    }
                    else if (trade.Payment(payment) == null || trade.Payment(payment).stage != stage)
                        return null;
                }
                else if (command == NpcTradeCommand.Result)
                {
                    // A result proposal must be on the current floor and name a service that
                    // ResolveNpcService can find.
                    if (request.proposedResult == null || request.floor != hostFloorCounter
                        || ResolveNpcService(request) == null)
                        return null;
                    // Decoding throws on a malformed or oversized receipt, which the caller turns
                    // into a Rejected reply.
                    RecoveryEquipment reward = DecodeNpcTradeEquipment(request.proposedResult);
                    // The reward must be a Gun and lie within 12 units of the trade position (144
                    // is 12 squared): an offset of (9, 7) gives 130 and passes, (9, 8) gives 145
                    // and is refused.
                    if (!(PickupObjectDatabase.GetById(reward.state.pickupId) is Gun)
                        || new Vector2(request.rewardX - request.x, request.rewardY - request.y).sqrMagnitude > 144f)
                        return null;
                    // A trade that already has a pickup id keeps it; int.MaxValue is refused so
                    // the checked id + 1 after the commit cannot overflow.
                    int pickupId = trade.pickupId > 0 ? trade.pickupId : nextPickupNetId;
                    if (pickupId <= 0 || pickupId == int.MaxValue) return null;
                    NpcTradeCodec.CommitResult(trade, pickupId, request.proposedResult, request.rewardX, request.rewardY);
                }
                else if (command == NpcTradeCommand.Claim)
                {
                    // A claim must name the committed pickup id and an identical result.
                    if (trade.result == null || request.pickupId != trade.pickupId
                        || !NpcTradeCodec.Same(request.result, trade.result))
                        return null;
                    // Only the first claim is checked against the current floor and a 3-unit reach
                    // from the reward position; a claim on an already claimed trade skips that
                    // check and goes straight to CommitClaim.
                    if (trade.claim == NpcTradeClaim.None)
                    {
                        Peer claimant;
                        if (trade.floor != hostFloorCounter
                            || !NpcRemoteInReach(slot, new Vector2(trade.rewardX, trade.rewardY), 3f, out claimant))
                            return null;
                    }
                    NpcTradeCodec.CommitClaim(trade, participant);
                }
                else if (command == NpcTradeCommand.Ack)
                {
                    // An acknowledgement is accepted only once the client reports the claim as
                    // Applied, for the same pickup and result.
                    if (request.localClaim != NpcTradeLocalClaim.Applied || request.pickupId != trade.pickupId
                        || !NpcTradeCodec.Same(request.result, trade.result))
                        return null;
                    NpcTradeCodec.Acknowledge(trade, participant);
                }
                else return null;
            }
            // Validates the whole candidate list; a capacity failure here throws to the caller and
            // becomes CapacityRefused.
            NpcTradeCodec.Validate(candidate);
            if (!CommitNpcHostTransactions(candidate)) return null;
            // Only after a successful commit is the pickup counter moved past the id now on disk.
            if (trade.pickupId > 0)
                nextPickupNetId = Math.Max(nextPickupNetId, checked(trade.pickupId + 1));
            // Reads back from npcTrades, which the commit has just replaced with the candidate.
            return NpcTradeCodec.Copy(NpcTradeCodec.Find(npcTrades, trade.id));
        }

        /// <summary>
        /// Does no work inline; the packet and its source go onto the recovery receive queue.
        /// </summary>
        private void HandleNpcTradeRequest(byte[] packet, PeerHandle source)
        {
            QueueRecoveryReceive(packet, source);
        }

        /// <summary>
        /// Host side of a trade request. A packet from a peer without a slot, without a participant
        /// id, with a stale envelope binding, still needing recovery, or arriving while gameplay is
        /// not allowed is dropped with no reply.
        /// </summary>
        private void ProcessReceivedNpcTradeRequest(byte[] packet, PeerHandle source)
        {
            Peer peer;
            if (!hosting || IsClient || !sessionStarted || !peers.TryGetValue(source, out peer)
                || peer.assignedSlot <= 0 || peer.participantId == Guid.Empty || currentEnvelopeBinding == 0
                || currentEnvelopeBinding != peer.originBinding || peer.recoveryRequired
                || !recoveryReadiness.GameplayAllowed)
                return;
            NpcTrade request = null;
            Guid payment = Guid.Empty;
            NpcTradeCommand command = default(NpcTradeCommand);
            try
            {
                // A null payload from the inbox ends handling without any reply.
                byte[] payload = npcTradeInbox.Accept(peer.participantId, currentEnvelopeBinding, packet,
                    Time.unscaledTime, out command);
                if (payload == null) return;
                request = NpcTradeWire.ReadPayload(payload, out payment, NpcTradeEquipmentProjection);
                NpcTrade reply = ProcessNpcTradeCommand(request, command, payment, peer.participantId, peer.assignedSlot);
                // Every processed request gets an answer: the committed trade with the same
                // command, or the request echoed back as Rejected.
                QueueNpcTradeMessage(reply ?? request, reply == null ? NpcTradeCommand.Rejected : command,
                    payment, source, 180);
            }
            catch (Exception error)
            {
                // NpcTradeNativeNotReadyException is not reported as an error and becomes
                // Deferred; three exact InvalidDataException messages become CapacityRefused;
                // anything else becomes Rejected. Changing those message texts turns capacity
                // failures into plain rejections.
                bool notReady = error is NpcTradeNativeNotReadyException;
                if (!notReady) ReportNpcInteractionError(error);
                // When the failure happened before the payload was decoded there is no request to
                // echo, so nothing is sent back.
                if (request != null)
                {
                    bool capacity = error is InvalidDataException
                        && (error.Message == "NPC trade: journal capacity"
                            || error.Message == "NPC trade: payment capacity"
                            || error.Message == "NPC trade: trade capacity");
                    QueueNpcTradeMessage(request,
                        notReady ? NpcTradeCommand.Deferred
                            : capacity ? NpcTradeCommand.CapacityRefused : NpcTradeCommand.Rejected,
                        payment, source, 180);
                }
            }
        }

        /// <summary>
        /// Client counterpart of HandleNpcTradeRequest; the reply is queued under manualPeer.
        /// </summary>
        private void HandleNpcTradeReply(byte[] packet)
        {
            QueueRecoveryReceive(packet, manualPeer);
        }

        /// <summary>
        /// Client side of a host reply. It checks that the reply comes from the slot-0 participant
        /// and matches the local trade. A refusal cancels pending local actions, while any other
        /// answer is merged with local evidence, installed if anything changed, persisted, and ends
        /// resends once the trade is finished.
        /// </summary>
        private void ProcessReceivedNpcTradeReply(byte[] packet)
        {
            if (!IsClient || !sessionStarted) return;
            try
            {
                Guid host = ParticipantForSlot(0);
                NpcTradeCommand command;
                byte[] payload = npcTradeInbox.Accept(host, currentEnvelopeBinding, packet, Time.unscaledTime, out command);
                if (payload == null) return;
                Guid payment;
                NpcTrade reply = NpcTradeWire.ReadPayload(payload, out payment, NpcTradeEquipmentProjection);
                // The reply must name this client, the branch received from the host, the current
                // epoch, and a floor no later than the client's own.
                if (reply.host != host || reply.participant != participantId || reply.branch != NpcAuthorityBranch()
                    || reply.epoch != sessionEpoch || reply.floor > myFloor)
                    return;
                NpcTrade local = NpcTradeCodec.Find(npcTrades, reply.id);
                // A reply about a specific payment is ignored unless the client knows that
                // payment, and unless the reply carries it too; the exception is a Query reply
                // about a payment not yet authorized locally.
                if (local == null || !NpcTradeCodec.SameIdentity(local, reply)
                    || (payment != Guid.Empty && (local.Payment(payment) == null
                        || (reply.Payment(payment) == null
                            && (command != NpcTradeCommand.Query || local.Payment(payment).authorized)))))
                    return;
                if (command == NpcTradeCommand.Deferred) return;
                if (command == NpcTradeCommand.Rejected || command == NpcTradeCommand.CapacityRefused)
                {
                    // Only actions whose native debit has not begun are cancelled; one that
                    // already entered the debit is left to its own flow.
                    foreach (NpcTradeAction action in npcTradeActions.Values)
                        if (action.operation == reply.id && action.payment == payment && !action.nativeDebitEntered)
                            CancelNpcTradeAction(action);
                    NpcTradePayment refused = local.Payment(payment);
                    // CapacityRefused for a payment the client had already cancelled and the host
                    // never authorized marks it Cancelled locally without a host record.
                    if (command == NpcTradeCommand.CapacityRefused && refused != null && !refused.authorized
                        && refused.local == NpcTradeLocalPayment.Cancelled)
                    {
                        refused.stage = NpcTradePaymentStage.Cancelled;
                        npcTradeGeneration++;
                        // When every payment is now Cancelled and there is no result or proposal,
                        // resend entries for this trade are dropped. An empty payments list also
                        // counts as all cancelled.
                        if (npcTradeNextSend.Count > 0 && local.result == null && local.proposedResult == null)
                        {
                            bool allCancelled = true;
                            foreach (NpcTradePayment item in local.payments)
                            {
                                if (item.stage != NpcTradePaymentStage.Cancelled)
                                {
                                    allCancelled = false;
                                    break;
                                }
                            }
                            if (allCancelled)
                            {
                                // Resend keys begin with the trade id as 32 hex digits without
                                // hyphens ("N" format) followed by a colon, so an ordinal prefix
                                // match finds every key of this trade.
                                string prefix = reply.id.ToString("N") + ":";
                                List<string> keys = new List<string>();
                                foreach (string key in npcTradeNextSend.Keys)
                                    if (key.StartsWith(prefix, StringComparison.Ordinal)) keys.Add(key);
                                foreach (string key in keys) npcTradeNextSend.Remove(key);
                            }
                        }
                    }
                    return;
                }
                // From here on the reply's payments must agree with the local record, otherwise
                // the reply is ignored.
                if (!SameNpcRequestPayments(reply, local, true)) return;
                NpcTrade merged = NpcTradeCodec.Copy(reply);
                // A locally proposed result survives the merge; a host result that differs from
                // it, or has a different reward position, makes the whole reply ignored.
                if (local.proposedResult != null)
                {
                    if (reply.result != null && (!NpcTradeCodec.Same(reply.result, local.proposedResult)
                        || reply.rewardX != local.rewardX || reply.rewardY != local.rewardY))
                        return;
                    merged.proposedResult = (byte[])local.proposedResult.Clone();
                    merged.rewardX = local.rewardX;
                    merged.rewardY = local.rewardY;
                }
                MergeNpcTradeLocalEvidence(merged, local);
                // Throws if the merged record would move any state backwards relative to the local
                // one, leaving npcTrades untouched.
                NpcTradeCodec.ValidateSuccessor(new List<NpcTrade> { local }, new List<NpcTrade> { merged });
                // Compares top-level fields and every payment; the list is rebuilt and the
                // generation bumped only on a real change, so identical replies cause no new
                // persist.
                bool changed = merged.pickupId != local.pickupId || merged.claim != local.claim
                    || merged.localClaim != local.localClaim || merged.rewardX != local.rewardX
                    || merged.rewardY != local.rewardY
                    || (merged.result == null) != (local.result == null)
                    || (merged.proposedResult == null) != (local.proposedResult == null)
                    || merged.payments.Count != local.payments.Count;
                foreach (NpcTradePayment item in merged.payments)
                {
                    NpcTradePayment previous = local.Payment(item.id);
                    if (previous == null || item.stage != previous.stage || item.local != previous.local
                        || item.authorized != previous.authorized)
                        changed = true;
                }
                if (changed)
                {
                    List<NpcTrade> updated = NpcTradeCodec.Copy(npcTrades);
                    updated.RemoveAll(value => value.id == merged.id);
                    updated.Add(merged);
                    npcTrades = updated;
                    npcTradeGeneration++;
                }
                // Admission is updated only from Reserve or Query replies, and only for actions
                // that have not started native work or been rejected.
                foreach (NpcTradeAction action in npcTradeActions.Values)
                {
                    if (action.operation == reply.id && action.payment == payment && !action.nativeStarted
                        && !action.rejected
                        && (command == NpcTradeCommand.Reserve || command == NpcTradeCommand.Query))
                        SetNpcTradeAdmission(action, merged);
                }
                // Called even when nothing changed; on a client it returns early when the
                // generation is already persisted.
                PersistLocalNpcTrades();
                if (npcTradeNextSend.Count > 0)
                {
                    // A trade is finished once its claim is applied locally and acknowledged by
                    // the host, or when it has no result or proposal and all its payments are
                    // cancelled; either way its resend entries are removed.
                    bool finished = merged.localClaim == NpcTradeLocalClaim.Applied
                        && merged.claim == NpcTradeClaim.Acknowledged;
                    if (!finished && merged.result == null && merged.proposedResult == null)
                    {
                        finished = true;
                        foreach (NpcTradePayment item in merged.payments)
                        {
                            if (item.stage != NpcTradePaymentStage.Cancelled)
                            {
                                finished = false;
                                break;
                            }
                        }
                    }
                    if (finished)
                    {
                        string prefix = merged.id.ToString("N") + ":";
                        List<string> keys = new List<string>();
                        foreach (string key in npcTradeNextSend.Keys)
                            if (key.StartsWith(prefix, StringComparison.Ordinal)) keys.Add(key);
                        foreach (string key in keys) npcTradeNextSend.Remove(key);
                    }
                }
            }
            catch (Exception error)
            {
                ReportNpcInteractionError(error);
            }
        }

        /// <summary>
        /// Requires state.kind 1 and mergedGunIds matching mergedGuns item by item in both count
        /// and order; RequireRecovery throws otherwise.
        /// </summary>
        private static void ValidateNpcTradeEquipment(RecoveryEquipment equipment)
        {
            RequireRecovery(equipment != null && equipment.state != null && equipment.state.kind == 1
                && equipment.state.mergedGunIds.Count == equipment.mergedGuns.Count,
                "NPC equipment has inconsistent merged descriptors.");
            for (int i = 0; i < equipment.mergedGuns.Count; i++)
                RequireRecovery(equipment.state.mergedGunIds[i] == equipment.mergedGuns[i],
                    "NPC equipment has inconsistent merged order.");
        }

        /// <summary>
        /// Serializes one validated equipment record; results over 8192 bytes throw, so every
        /// receipt stays within the wire bound checked again on decode.
        /// </summary>
        private static byte[] EncodeNpcTradeEquipment(RecoveryEquipment equipment, RecoveryPickupRefs refs = null)
        {
            ValidateNpcTradeEquipment(equipment);
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                WriteRecoveryEquipment(writer, new List<RecoveryEquipment> { equipment }, 1, refs);
                byte[] bytes = stream.ToArray();
                RequireRecovery(bytes.Length <= 8192, "NPC equipment exceeds the wire bound.");
                return bytes;
            }
        }

        /// <summary>
        /// Rejects null or oversized input, requires exactly one decoded record with no trailing
        /// bytes, then checks the same rules as the encoder.
        /// </summary>
        private static RecoveryEquipment DecodeNpcTradeEquipment(byte[] bytes, RecoveryPickupRefs refs = null)
        {
            RequireRecovery(bytes != null && bytes.Length <= 8192, "Missing NPC equipment receipt.");
            using (MemoryStream stream = new MemoryStream(bytes, false))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                List<RecoveryEquipment> decoded = new List<RecoveryEquipment>();
                ReadRecoveryEquipment(reader, decoded, 1, 1, refs);
                RequireRecovery(decoded.Count == 1 && stream.Position == stream.Length,
                    "Malformed NPC equipment receipt.");
                ValidateNpcTradeEquipment(decoded[0]);
                return decoded[0];
            }
        }

        /// <summary>
        /// Writes the trade journal into a checkpoint and caches the result in refs. When the input
        /// bytes equal the last ones written, the cached output is written again as an int length
        /// followed by the raw bytes. Otherwise each receipt is decoded and re-encoded against
        /// refs. The input is cloned before caching so that later changes to the caller's array
        /// cannot make the comparison match stale output. refs must not be null here.
        /// </summary>
        private static void WriteNpcTradeJournal(BinaryWriter writer, byte[] bytes, RecoveryPickupRefs refs)
        {
            if (refs.storedTrades != null && NpcTradeCodec.Same(bytes, refs.localTrades))
            {
                writer.Write(refs.storedTrades.Length);
                writer.Write(refs.storedTrades);
                return;
            }
            byte[] local = bytes == null ? null : (byte[])bytes.Clone();
            byte[] stored = NpcTradeCodec.WriteJournal(writer, local,
                (receipt, writing) => EncodeNpcTradeEquipment(DecodeNpcTradeEquipment(receipt), refs));
            refs.localTrades = local;
            refs.storedTrades = stored;
        }

        /// <summary>
        /// Inverse of WriteNpcTradeJournal: with refs, each stored receipt is decoded against refs
        /// and re-encoded without them; without refs the journal is read unchanged.
        /// </summary>
        private static byte[] ReadNpcTradeJournal(BinaryReader reader, RecoveryPickupRefs refs)
        {
            if (refs == null) return NpcTradeCodec.ReadJournal(reader, null);
            return NpcTradeCodec.ReadJournal(reader,
                (receipt, writing) => EncodeNpcTradeEquipment(DecodeNpcTradeEquipment(receipt, refs)));
        }

        /// <summary>
        /// A client defers to the branch received from the host; the host uses its own current
        /// branch.
        /// </summary>
        private Guid NpcAuthorityBranch()
        {
            return IsClient ? incomeBranchAuthority : CurrentBranchId();
        }

        /// <summary>
        /// Persistence needs a started session with recovery enabled, a floor descriptor, a
        /// recovery directory, known participant and authority branch, and a primary player allowed
        /// to use local NPCs.
        /// </summary>
        private bool NpcTradeStorageReady()
        {
            return sessionStarted && recoveryRuntimeEnabled && currentFloorDescriptor != null
                && !string.IsNullOrEmpty(recoveryDirectory) && participantId != Guid.Empty
                && NpcAuthorityBranch() != Guid.Empty && GameManager.HasInstance
                && CanUseLocalNpc(GameManager.Instance.PrimaryPlayer);
        }

        /// <summary>
        /// Throws while a native payment, grant or claim is in progress, so a snapshot cannot
        /// capture an inventory that is partly changed.
        /// </summary>
        private void AssertNpcTradeInventoryCapture()
        {
            RequireRecovery(npcTradeNativePayments.Count == 0 && !npcTradeGrantActive
                && npcTradeClaimInFlight == null,
                "NPC native mutation is still in progress; inventory snapshot deferred.");
        }

        /// <summary>
        /// A client snapshot holds only this participant's trades; during a host commit it reads
        /// the candidate so the snapshot matches what is being written.
        /// </summary>
        private byte[] CaptureLocalNpcTrades()
        {
            AssertNpcTradeInventoryCapture();
            List<NpcTrade> local = new List<NpcTrade>();
            IList<NpcTrade> source = npcTradeHostCandidate ?? (IList<NpcTrade>)npcTrades;
            foreach (NpcTrade item in source)
                if (item.participant == participantId) local.Add(item);
            return NpcTradeCodec.Encode(local, null);
        }

        /// <summary>
        /// The host journal stores the trades of every participant, again preferring the in-flight
        /// candidate.
        /// </summary>
        private void CaptureNpcHostTransactions(NpcHostJournal journal)
        {
            journal.transactions = NpcTradeCodec.Encode(npcTradeHostCandidate ?? npcTrades, null);
        }

        /// <summary>
        /// Every payment receipt and any result must decode and resolve to a Gun in
        /// PickupObjectDatabase, otherwise RequireRecovery throws.
        /// </summary>
        private void ValidateNpcTradeAssets(NpcTrade trade)
        {
            foreach (NpcTradePayment payment in trade.payments)
            {
                RecoveryEquipment equipment = DecodeNpcTradeEquipment(payment.equipment);
                RequireRecovery(PickupObjectDatabase.GetById(equipment.state.pickupId) is Gun,
                    "Missing NPC payment gun asset.");
            }
            if (trade.result != null)
            {
                RecoveryEquipment result = DecodeNpcTradeEquipment(trade.result);
                RequireRecovery(PickupObjectDatabase.GetById(result.state.pickupId) is Gun,
                    "Missing NPC result gun asset.");
            }
        }

        /// <summary>
        /// Restores from the npcTransactions bytes of a checkpoint player.
        /// </summary>
        private void RestoreNpcTradeCheckpoint(CheckpointPlayer player)
        {
            RestoreLocalNpcTrades(player.npcTransactions);
        }

        private void RestoreLocalNpcTrades(byte[] bytes)
        {
            /*
             * A bad payload must cross the same prepare barrier as a bad descriptor
             * before the local duplicate-suppression caches are replaced.
             */
            InstallLocalNpcTrades(PrepareLocalNpcTrades(bytes));
        }

        /// <summary>
        /// Builds the restored state without touching live fields, so any exception leaves the
        /// current journal in place. Payments saved mid-execution become Uncertain, and claims
        /// saved as Prepared are collected for recovery. On the host, each restored trade must
        /// match an existing host record with the same identity, apart from harmless unreserved
        /// ones, which are dropped. The local evidence is then merged into a copy of the host
        /// journal, which becomes the result.
        /// </summary>
        private PreparedNpcTradeRestore PrepareLocalNpcTrades(byte[] bytes)
        {
            List<NpcTrade> restored = NpcTradeCodec.DecodeOptional(bytes);
            PreparedNpcTradeRestore prepared = new PreparedNpcTradeRestore();
            NpcTradeCodec.ValidateOwner(bytes, participantId, sessionEpoch,
                IsClient ? myFloor : hostFloorCounter);
            foreach (NpcTrade trade in restored) ValidateNpcTradeAssets(trade);
            foreach (NpcTrade trade in restored)
            {
                foreach (NpcTradePayment payment in trade.payments)
                {
                    if (payment.local == NpcTradeLocalPayment.Executing) payment.local = NpcTradeLocalPayment.Uncertain;
                }
                if (trade.localClaim == NpcTradeLocalClaim.Prepared)
                    prepared.recoveredClaims.Add(trade.id);
            }
            if (!IsClient)
            {
                List<NpcTrade> merged = NpcTradeCodec.Copy(npcTrades);
                foreach (NpcTrade trade in restored)
                {
                    NpcTrade current = NpcTradeCodec.Find(merged, trade.id);
                    if (current == null && HarmlessUnreservedNpcTrade(trade)) continue;
                    RequireRecovery(current != null && NpcTradeCodec.SameIdentity(current, trade),
                        "NPC checkpoint recipient has no matching host authority.");
                    MergeNpcTradeLocalEvidence(current, trade);
                }
                restored = merged;
            }
            prepared.trades = restored;
            return prepared;
        }

        /// <summary>
        /// Adds the recovered claim ids and installs the trades; the generation bump marks the new
        /// state as needing a persist.
        /// </summary>
        private void InstallLocalNpcTrades(PreparedNpcTradeRestore restored)
        {
            foreach (Guid claim in restored.recoveredClaims) npcTradeRecoveredClaims.Add(claim);
            npcTrades = restored.trades;
            npcTradeGeneration++;
        }

        /// <summary>
        /// Folds a client's local payment and claim evidence into target. An unauthorized payment
        /// target lacks is added when it is Prepared or Cancelled. Any other payment must already
        /// exist with the same inventory index and receipt bytes, and its local state may only
        /// advance. Authorization can be gained but not lost, and the local claim may not move
        /// backwards; any breach throws.
        /// </summary>
        private static void MergeNpcTradeLocalEvidence(NpcTrade target, NpcTrade local)
        {
            foreach (NpcTradePayment payment in local.payments)
            {
                NpcTradePayment current = target.Payment(payment.id);
                if (current == null && !payment.authorized)
                {
                    if (payment.local == NpcTradeLocalPayment.Prepared
                        || payment.local == NpcTradeLocalPayment.Cancelled)
                    {
                        target.payments.Add(new NpcTradePayment
                        {
                            id = payment.id,
                            inventoryIndex = payment.inventoryIndex,
                            equipment = (byte[])payment.equipment.Clone(),
                            stage = payment.stage,
                            local = payment.local,
                        });
                        continue;
                    }
                }
                RequireRecovery(current != null && current.inventoryIndex == payment.inventoryIndex
                    && NpcTradeCodec.Same(current.equipment, payment.equipment),
                    "NPC payment reply changed its receipt.");
                RequireRecovery(NpcTradeCodec.LocalPaymentSuccessor(current.local, payment.local),
                    "NPC local payment evidence regressed.");
                current.local = payment.local;
                current.authorized |= payment.authorized;
            }
            RequireRecovery(local.localClaim >= target.localClaim,
                "NPC local claim evidence regressed.");
            target.localClaim = local.localClaim;
        }

        /// <summary>
        /// Loads the host journal for the current branch and epoch once and reports whether host
        /// trade state may be used. Clients always get false. Epoch, floor, generation and dungeon
        /// are captured before the file is read; if any changes during the load, it returns false
        /// without installing. When no file exists the pair is simply marked loaded.
        /// </summary>
        private bool EnsureNpcHostTransactions()
        {
            if (IsClient) return false;
            Guid host = participantId;
            Guid branch = CurrentBranchId();
            if (npcTradeLoadedBranch == branch && npcTradeLoadedEpoch == sessionEpoch) return true;
            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (!NpcHostJournalCurrent(primary, host, branch, sessionEpoch, hostFloorCounter)) return false;
            if (npcTradeLoading || npcTradeWriting) return false;
            npcTradeLoading = true;
            try
            {
                uint epoch = sessionEpoch;
                int floor = hostFloorCounter;
                int generation = npcTradeGeneration;
                UnityEngine.Object dungeon = GameManager.Instance.Dungeon;
                string file = NpcHostJournalPath(host, branch, epoch);
                if (File.Exists(file))
                {
                    // An existing but unreadable file throws instead of being treated as absent,
                    // so it is never overwritten with an empty journal.
                    byte[] envelope = ReadRecoveryFile(file, 4);
                    RequireRecovery(envelope != null, "Existing NPC host journal is invalid; not replaced.");
                    NpcHostJournal journal = DecodeNpcHostJournal(envelope);
                    RequireRecovery(journal.host == host && journal.branch == branch && journal.epoch == epoch
                        && journal.floor <= floor, "NPC host journal belongs to another world.");
                    List<NpcTrade> loaded = NpcTradeCodec.DecodeOptional(journal.transactions);
                    foreach (NpcTrade trade in loaded) ValidateNpcTradeAssets(trade);
                    RecoveryInventory current = CaptureRecoveryInventory(primary);
                    byte[] currentBytes = EncodeRecoveryInventory(current, null);
                    if (!NpcHostJournalCurrent(primary, host, branch, epoch, floor)
                        || generation != npcTradeGeneration
                        || !object.ReferenceEquals(dungeon, GameManager.Instance.Dungeon))
                        return false;
                    // A journal saved on another floor or with a different inventory blocks all
                    // later commits and persists until this flag is cleared.
                    npcTradeHostInventoryMismatch = journal.floor != floor
                        || !NpcTradeCodec.Same(currentBytes,
                            EncodeRecoveryInventory(journal.inventory, null));
                    // When contribution records already exist at runtime, the journal rebuilt with
                    // those records must encode the same as the stored one; otherwise the load
                    // throws.
                    RequireRecovery(npcContributions.Count == 0 || SameNpcHostPayload(EncodeNpcHostJournal(new NpcHostJournal
                    {
                        host = journal.host,
                        branch = journal.branch,
                        epoch = journal.epoch,
                        floor = journal.floor,
                        inventory = journal.inventory,
                        records = CaptureNpcContributions(current),
                        transactions = journal.transactions,
                        crest = journal.crest,
                    }), EncodeNpcHostJournal(journal)),
                        "Runtime NPC evidence conflicts with the durable branch.");
                    if (npcContributions.Count == 0)
                        RestoreNpcContributionRecords(journal.records);
                    npcTrades = loaded;
                    // Raises the pickup counter past every loaded id, downgrades this host's own
                    // executing payments to Uncertain and queues its Prepared claims for recovery,
                    // matching PrepareLocalNpcTrades.
                    foreach (NpcTrade trade in npcTrades)
                    {
                        if (trade.pickupId > 0)
                            nextPickupNetId = Math.Max(nextPickupNetId,
                                checked(trade.pickupId + 1));
                        if (trade.participant != participantId) continue;
                        foreach (NpcTradePayment payment in trade.payments)
                            if (payment.local == NpcTradeLocalPayment.Executing)
                                payment.local = NpcTradeLocalPayment.Uncertain;
                        if (trade.localClaim == NpcTradeLocalClaim.Prepared)
                            npcTradeRecoveredClaims.Add(trade.id);
                    }
                    RestoreCrestTransactions(journal.crest);
                }
                npcTradeLoadedBranch = branch;
                npcTradeLoadedEpoch = epoch;
                npcTradeGeneration++;
                return true;
            }
            catch (Exception error)
            {
                ReportNpcInteractionError(error);
                return false;
            }
            finally { npcTradeLoading = false; }
        }

        /// <summary>
        /// Writes trade state to disk, returning true when the current generation is known to be
        /// saved. A client writes its recovery data and skips the write when nothing changed since
        /// the last persist. The host first makes sure its journal is loaded and matches the game;
        /// the generation is read again after that because a load bumps it. A write is recorded
        /// only if no change happened while it ran.
        /// </summary>
        private bool PersistLocalNpcTrades()
        {
            if (!NpcTradeStorageReady() || npcTradeNativePayments.Count != 0
                || npcTradeGrantActive || npcTradeClaimInFlight != null)
                return false;
            int generation = npcTradeGeneration;
            if (IsClient && generation == npcTradePersistedGeneration) return true;
            bool persisted;
            if (IsClient) persisted = PersistClientRecovery();
            else
            {
                if (!EnsureNpcHostTransactions() || npcTradeHostInventoryMismatch) return false;
                generation = npcTradeGeneration;
                if (generation == npcTradePersistedGeneration) return true;
                persisted = PersistNpcContributionState();
            }
            if (!persisted || generation != npcTradeGeneration) return false;
            npcTradePersistedGeneration = generation;
            return true;
        }

        /// <summary>
        /// Host commit: validates candidate as a successor of npcTrades, persists with candidate
        /// visible to captures, and only then installs it. If the world changed during the write,
        /// the loaded branch is cleared so the next EnsureNpcHostTransactions reads the file again,
        /// and npcTrades stays as it was. The finally block clears the candidate and the write flag
        /// on every path.
        /// </summary>
        private bool CommitNpcHostTransactions(List<NpcTrade> candidate)
        {
            if (!EnsureNpcHostTransactions() || npcTradeWriting || npcTradeHostInventoryMismatch) return false;
            npcTradeWriting = true;
            uint epoch = sessionEpoch;
            Guid host = participantId;
            Guid branch = CurrentBranchId();
            int generation = npcTradeGeneration;
            int floor = hostFloorCounter;
            PlayerController primary = GameManager.Instance.PrimaryPlayer;
            UnityEngine.Object dungeon = GameManager.Instance.Dungeon;
            try
            {
                NpcTradeCodec.ValidateSuccessor(npcTrades, candidate);
                npcTradeHostCandidate = candidate;
                if (!PersistNpcContributionState()) return false;
                if (!NpcHostJournalCurrent(primary, host, branch, epoch, floor)
                    || generation != npcTradeGeneration
                    || !object.ReferenceEquals(dungeon, GameManager.Instance.Dungeon))
                {
                    npcTradeLoadedBranch = Guid.Empty;
                    npcTradeLoadedEpoch = 0;
                    return false;
                }
                npcTrades = candidate;
                npcTradeGeneration++;
                npcTradePersistedGeneration = npcTradeGeneration;
                return true;
            }
            catch (Exception error)
            {
                ReportNpcInteractionError(error);
                return false;
            }
            finally
            {
                npcTradeHostCandidate = null;
                npcTradeWriting = false;
            }
        }

        /// <summary>
        /// Encodes the host journal for a checkpoint. It throws if a mismatch or write is pending,
        /// or if a journal file for this branch and epoch exists but cannot be loaded, so the
        /// checkpoint cannot miss trades that are only on disk.
        /// </summary>
        private byte[] CaptureHostNpcTrades()
        {
            AssertNpcTradeInventoryCapture();
            RequireRecovery(!npcTradeHostInventoryMismatch && !npcTradeWriting,
                "NPC host authority is not ready for a coherent checkpoint.");
            if (sessionStarted && !string.IsNullOrEmpty(recoveryDirectory)
                && File.Exists(NpcHostJournalPath(participantId, CurrentBranchId(), sessionEpoch)))
                RequireRecovery(EnsureNpcHostTransactions(),
                    "NPC host journal has not been consumed.");
            return NpcTradeCodec.Encode(npcTrades, null);
        }

    }
}
