/*
 * Runs host-authoritative shrine use for a multiplayer session. A ShrineLease snapshot records the
 * session, floor, dungeon, checkpoint, and host and owner peer identities, and ShrineLeaseCurrent
 * re-checks that snapshot before any pending or settled work is honoured. GateShrineTransaction
 * intercepts each shrine use: a client sends a request and suppresses the native conversation,
 * while the host reserves the use in shrineLedger, records a transaction and opens a native
 * invocation that FinishShrineNative settles and publishes. RetireShrineWork replaces
 * shrineLifetime to invalidate every lease, and RestoreShrineSettlements later re-requests the
 * client work it parked. BeginShrineNative and EndShrineNative set and clear the shared invocation
 * and capture fields as a pair.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Retires shrine work with newRun false and clearLedger true, which calls ClearFloor, so
        /// the restored meta is written onto a cleared floor ledger.
        /// </summary>
        private void InstallShrineMetaFromCheckpoint(ShrineMeta meta)
        {
            RetireShrineWork(false, true);
            shrineLedger.RestoreMeta(meta);
            // The context lease is captured only after the restore, so it reflects the restored
            // state.
            shrineContext = CaptureShrineLease(null);
            LogBoth("Shrine meta restored from checkpoint meta=" +
                (meta == null ? "null" : meta.Describe()) + " | " +
                shrineLedger.Describe());
        }
        /// <summary>
        /// Builds a diagnostic string from the counters; pending and retired are the current sizes
        /// of pendingShrineUses and retiredShrineSettlements, and the ledger's own description
        /// follows the closing bracket.
        /// </summary>
        private string DescribeShrines() { return new StringBuilder().Append("shrine[on=").Append(ShrineAuthorityEnabled ? 1 : 0).Append(":sent=").Append(shrineRequestsSent).Append(":ans=").Append(shrineRequestsAnswered).Append(":grant=").Append(shrineRequestsGranted).Append(":spent=").Append(shrineRequestsSpent).Append(":rej=").Append(shrineRequestsRejected).Append(":dup=").Append(shrineRequestsDuplicate).Append(":exp=").Append(shrineRequestsExpired).Append(":drop=").Append(shrineRequestsDropped).Append(":cast=").Append(shrineStateBroadcasts).Append(":relay=").Append(shrineRelaysSent).Append(":replay=").Append(shrineReplaysDeferred).Append(":replayDrop=").Append(shrineReplaysDropped).Append(":fxSkip=").Append(shrineEffectsSkipped).Append(":relayOk=").Append(shrineRelaysApplied).Append(":relayDup=").Append(shrineRelaysDeduped).Append(":fx=").Append(shrineEffectsRun).Append(":rollback=").Append(shrineRollbacks).Append(":gateFail=").Append(shrineGateFailures).Append(":donMirror=").Append(shrineDonationsMirrored).Append(":floor=").Append(shrineFloorResets).Append(":qMax=").Append(shrineHostQueueMax).Append(":pending=").Append(pendingShrineUses.Count).Append(":retired=").Append(retiredShrineSettlements.Count).Append(']').Append(shrineLedger.Describe()).ToString(); }
        /// <summary>
        /// Snapshots everything a later validity check compares against. With a null owner, the
        /// owner fields take sentinels: slot -1, generations 0, Guid.Empty and a default handle.
        /// Only a client looks up the host: its transport Peer by manualPeer and its identity at
        /// remotePlayers slot 0. On the host these stay null and the host fields are zero.
        /// </summary>
        private ShrineLease CaptureShrineLease(Peer owner)
        {
            Peer host = null, hostIdentity = null, ownerIdentity = null;
            if (IsClient) { peers.TryGetValue(manualPeer, out host); remotePlayers.TryGetValue(0, out hostIdentity); }
            if (owner != null) remotePlayers.TryGetValue(owner.assignedSlot, out ownerIdentity);
            // Floor and local slot depend on role: a client stores myFloor and mySlot, the host
            // stores hostFloorCounter and 0.
            return new ShrineLease { lifetime = shrineLifetime, client = IsClient, started = sessionStarted, enabled = ShrineAuthorityEnabled, hosting = hosting, transportReady = TransportReady, recoveryBlocked = ClientRecoveryBlocked, floor = IsClient ? myFloor : hostFloorCounter, localSlot = IsClient ? mySlot : 0, localBinding = LocalOriginBinding(), epoch = sessionEpoch, localParticipant = participantId, localPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null, wire = wireSessionId, host = manualPeer, hostPeer = host, hostIdentity = hostIdentity, hostGeneration = host == null ? 0u : host.connectionGeneration, hostTransportBinding = host == null ? 0u : host.originBinding, hostTransportParticipant = host == null ? Guid.Empty : host.participantId, hostBinding = hostIdentity == null ? 0u : hostIdentity.originBinding, hostParticipant = hostIdentity == null ? Guid.Empty : hostIdentity.participantId, hostIdentityGeneration = hostIdentity == null ? 0u : hostIdentity.connectionGeneration, owner = owner, ownerIdentity = ownerIdentity, ownerBinding = owner == null ? 0u : owner.originBinding, ownerHandle = owner == null ? default(PeerHandle) : owner.handle, ownerIdentityHandle = ownerIdentity == null ? default(PeerHandle) : ownerIdentity.handle, ownerSlot = owner == null ? -1 : owner.assignedSlot, ownerGeneration = owner == null ? 0u : owner.connectionGeneration, ownerIdentityGeneration = ownerIdentity == null ? 0u : ownerIdentity.connectionGeneration, ownerParticipant = owner == null ? Guid.Empty : owner.participantId, dungeon = GameManager.HasInstance ? GameManager.Instance.Dungeon : null, checkpoint = checkpointGenerationContext }; }
        /// <summary>
        /// Checks only the world context: same role, wire session, epoch, floor, and the very same
        /// Dungeon and checkpoint objects by reference. It ignores peers and shrineLifetime, so it
        /// still passes after RetireShrineWork for work from the same world.
        /// </summary>
        private bool ShrineNativeContextCurrent(ShrineLease lease) { return lease != null && lease.client == IsClient && lease.wire == wireSessionId && lease.epoch == sessionEpoch && lease.floor == (IsClient ? myFloor : hostFloorCounter) && ReferenceEquals(lease.dungeon, GameManager.HasInstance ? GameManager.Instance.Dungeon : null) && ReferenceEquals(lease.checkpoint, checkpointGenerationContext); }
        /// <summary>
        /// Passes only when every captured value still matches, so any reconnect, role change,
        /// floor change or retirement makes older work stale.
        /// </summary>
        private bool ShrineLeaseCurrent(ShrineLease lease)
        {
            // A replaced shrineLifetime (any RetireShrineWork call) fails here. So does a zero or
            // changed local binding, a swapped PrimaryPlayer, or a host that is no longer hosting.
            if (!ShrineAuthorityOn() || wireSessionId == Guid.Empty || sessionEpoch == 0 || !ShrineNativeContextCurrent(lease) || !ReferenceEquals(lease.lifetime, shrineLifetime) || !lease.enabled || !lease.started || lease.hosting != hosting || lease.localBinding == 0 || lease.localBinding != LocalOriginBinding() || lease.localParticipant != participantId || !ReferenceEquals(lease.localPlayer, GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null) || lease.localSlot != (IsClient ? mySlot : 0) || (!IsClient && !hosting)) return false;
            Peer peer;
            if (IsClient)
            {
                // On a client, the peers entry at manualPeer must be the same Peer object, still
                // in slot 0, not in recovery, and still carry the captured generation, binding and
                // participant. A reconnect that creates a new Peer or raises connectionGeneration
                // fails.
                if (!TransportReady || ClientRecoveryBlocked || !lease.host.Equals(manualPeer) || lease.hostPeer == null || !peers.TryGetValue(lease.host, out peer) || !ReferenceEquals(peer, lease.hostPeer) || peer.assignedSlot != 0 || !peer.handle.Equals(lease.host) || peer.recoveryRequired || peer.transportRecoveryPending || peer.connectionGeneration != lease.hostGeneration || peer.originBinding != lease.hostTransportBinding || peer.participantId != lease.hostTransportParticipant) return false;
                // The host's identity at remotePlayers slot 0 must also be the captured object,
                // unchanged, and still admitted.
                if (lease.hostIdentity == null || !remotePlayers.TryGetValue(0, out peer) || !ReferenceEquals(peer, lease.hostIdentity) || peer.assignedSlot != 0 || !peer.handle.Equals(lease.host) || peer.originBinding != lease.hostBinding || peer.participantId != lease.hostParticipant || peer.connectionGeneration != lease.hostIdentityGeneration || !RemoteIdentityAdmitted(0, lease.hostBinding, peer)) return false;
            }
            Peer owner = lease.owner;
            // A lease without an owner is local work and is valid once the checks above pass.
            if (owner == null) return true;
            // Both the owner's transport Peer and its identity entry must still match every
            // captured field and remain admitted.
            if (!owner.handle.Equals(lease.ownerHandle) || owner.assignedSlot != lease.ownerSlot || owner.originBinding != lease.ownerBinding || owner.connectionGeneration != lease.ownerGeneration || owner.participantId != lease.ownerParticipant || lease.ownerIdentity == null || !remotePlayers.TryGetValue(lease.ownerSlot, out peer) || !ReferenceEquals(peer, lease.ownerIdentity) || peer.assignedSlot != lease.ownerSlot || !peer.handle.Equals(lease.ownerIdentityHandle) || peer.originBinding != lease.ownerBinding || peer.participantId != lease.ownerParticipant || peer.connectionGeneration != lease.ownerIdentityGeneration || !RemoteIdentityAdmitted(lease.ownerSlot, lease.ownerBinding, peer)) return false;
            // On a client, the owner must be the identity entry itself.
            if (IsClient && !ReferenceEquals(owner, lease.ownerIdentity)) return false;
            // On the host, the owner must still be the live peers entry under its handle and not
            // awaiting recovery.
            if (!IsClient && (!peers.TryGetValue(lease.ownerHandle, out peer) || !ReferenceEquals(peer, owner) || owner.recoveryRequired || owner.transportRecoveryPending)) return false;
            return true;
        }
        /// <summary>
        /// Requires the map entry under this txn to be this exact object, so a newer entry with the
        /// same txn does not make an old reference current.
        /// </summary>
        private bool PendingShrineCurrent(PendingShrineInteraction pending) { return pending != null && pendingShrineUses.TryGetValue(pending.txn, out PendingShrineInteraction current) && ReferenceEquals(current, pending) && ShrineLeaseCurrent(pending.lease); }
        /// <summary>
        /// Removes only this exact entry. A stale reference with a reused txn leaves the newer
        /// entry alone, and unlock also rolls back the local shrine.
        /// </summary>
        private void RemovePendingShrine(PendingShrineInteraction pending, bool unlock) { if (pending == null || !pendingShrineUses.TryGetValue(pending.txn, out PendingShrineInteraction current) || !ReferenceEquals(current, pending)) return; pendingShrineUses.Remove(pending.txn); if (unlock) RollbackLocalShrine(pending); }
        /// <summary>
        /// Copies the pending values before clearing them. The new lifetime object makes every
        /// earlier lease fail ShrineLeaseCurrent, and replay entries are unflagged before their
        /// queue is dropped.
        /// </summary>
        private void RetireShrineWork(bool newRun, bool clearLedger = true) { List<PendingShrineInteraction> retiring = new List<PendingShrineInteraction>(pendingShrineUses.Values); shrineLifetime = new object(); pendingShrineUses.Clear(); pendingHostShrineUses.Clear(); foreach (ShrineReplayEntry replay in pendingShrineReplays) replay.queued = false; pendingShrineReplays.Clear(); shrineIndex.Clear(); shrineScanAgainAt = 0f; spentShrineRepeatAt.Clear();
                // newRun or clearLedger wipes all replay, delivery, transaction and settlement
                // history, then resets the whole run or just the floor. Otherwise, pending work
                // whose world context still matches is parked for RestoreShrineSettlements: a
                // started but unfinished effect is marked failed, and an unstarted one that has
                // not failed is marked cancelled.
                if (newRun || clearLedger) { beholsterCompletionMasks.Clear(); beholsterRecipeSendAt = 0f; replayedShrineOutcomes.Clear(); acceptedShrineStates.Clear(); repeatedShrineStates.Clear(); appliedSpentShrineStates.Clear(); retainedShrineReplayStates.Clear(); shrineDeliveries.Clear(); shrineDeliveryOrder.Clear(); shrineReplayRefillCursor = shrineDeliveryCursor = shrineSpentRepeatCursor = 0; shrineTransactions.Clear(); retiredShrineSettlements.Clear(); if (newRun) shrineLedger.ResetRun(); else shrineLedger.ClearFloor(); }
                else foreach (PendingShrineInteraction pending in retiring) if (ShrineNativeContextCurrent(pending.lease)) { if (pending.effectStarted && !pending.effectDone) pending.failed = true; if (!pending.effectStarted && !pending.failed) pending.cancelled = true; retiredShrineSettlements[pending.txn] = pending; }
                // Any retired entry that never started and did not fail is rolled back locally,
                // including entries just parked. Example: an unstarted use is marked cancelled,
                // parked, then unlocked here.
                shrineFloorResets++; foreach (PendingShrineInteraction pending in retiring) if (!pending.effectStarted && !pending.failed) RollbackLocalShrine(pending); }
        /// <summary>
        /// Allows work to move from the previous lease to the current one. The previous lease must
        /// still match the world context, the current one must be fully valid, and every identity
        /// field must be equal. Lifetime is not compared, so a lease invalidated only by retirement
        /// can carry over.
        /// </summary>
        private bool ShrineSettlementIdentityCurrent(ShrineLease previous, ShrineLease current) { return ShrineNativeContextCurrent(previous) && ShrineLeaseCurrent(current) && previous.started == current.started && previous.enabled == current.enabled && previous.hosting == current.hosting && previous.localSlot == current.localSlot && previous.localBinding == current.localBinding && previous.localParticipant == current.localParticipant && ReferenceEquals(previous.localPlayer, current.localPlayer) && previous.host.Equals(current.host) && ReferenceEquals(previous.hostPeer, current.hostPeer) && previous.hostGeneration == current.hostGeneration && previous.hostBinding == current.hostBinding && previous.hostParticipant == current.hostParticipant && previous.hostTransportBinding == current.hostTransportBinding && previous.hostTransportParticipant == current.hostTransportParticipant && ReferenceEquals(previous.hostIdentity, current.hostIdentity) && previous.hostIdentityGeneration == current.hostIdentityGeneration && ReferenceEquals(previous.owner, current.owner) && previous.ownerHandle.Equals(current.ownerHandle) && ReferenceEquals(previous.ownerIdentity, current.ownerIdentity) && previous.ownerIdentityHandle.Equals(current.ownerIdentityHandle) && previous.ownerIdentityGeneration == current.ownerIdentityGeneration && previous.ownerSlot == current.ownerSlot && previous.ownerBinding == current.ownerBinding && previous.ownerGeneration == current.ownerGeneration && previous.ownerParticipant == current.ownerParticipant; }
        /// <summary>
        /// Client only, and skipped while a native invocation or conversation step is active. Each
        /// parked entry with no held conversation, not admitting, unchanged identity and no live
        /// entry under its txn is copied onto the fresh lease, moved into pendingShrineUses, and
        /// requested again. The loop runs over a copied list because the dictionary changes inside
        /// it.
        /// </summary>
        private void RestoreShrineSettlements()
        { if (!IsClient || retiredShrineSettlements.Count == 0 || shrineNativeInvocation != null || shrineConversationStep != null) return; ShrineLease fresh = CaptureShrineLease(null); if (!ShrineLeaseCurrent(fresh)) return; List<PendingShrineInteraction> retired = new List<PendingShrineInteraction>(retiredShrineSettlements.Values); foreach (PendingShrineInteraction oldPending in retired) if (oldPending.conversation == null && !oldPending.admitting && ShrineSettlementIdentityCurrent(oldPending.lease, fresh) && !pendingShrineUses.ContainsKey(oldPending.txn) && retiredShrineSettlements.TryGetValue(oldPending.txn, out PendingShrineInteraction current) && ReferenceEquals(current, oldPending)) { PendingShrineInteraction pending = oldPending.CopyForSettlement(fresh); retiredShrineSettlements.Remove(oldPending.txn); pendingShrineUses.Add(pending.txn, pending); RequestShrineOutcome(pending); } }
        /// <summary>
        /// Keeps the transaction's own lease while it is valid. Otherwise it adopts the new lease
        /// only when the identities match.
        /// </summary>
        private bool RenewShrineAuthorityTransaction(ShrineAuthorityTransaction transaction, ShrineLease lease) { if (ShrineLeaseCurrent(transaction.lease)) return true; if (!ShrineSettlementIdentityCurrent(transaction.lease, lease)) return false; transaction.lease = lease; return true; }
        /// <summary>
        /// Reads the private total-use count by reflection. Non-advanced shrines, or a missing
        /// field, give 0.
        /// </summary>
        private static int ShrineTotalUses(UnityEngine.Component shrine) { return shrine is AdvancedShrineController && AdvancedTotalUseCountField != null ? (int)AdvancedTotalUseCountField.GetValue(shrine) : 0; }
        /// <summary>
        /// Acts once, and only on the active conversation step for this same shrine. It records the
        /// use count, total and reuse flag so FinishShrineConversationStep can put them back. The
        /// first hold links the pending use to the step. If the pending use is already held, the
        /// step is marked releaseExtra instead of recording again.
        /// </summary>
        private void HoldShrineConversation(UnityEngine.Component shrine, PendingShrineInteraction pending)
        { ShrineConversationStep step = shrineConversationStep; if (step == null || step.suppressed || !ReferenceEquals(step.shrine, shrine)) return; step.suppressed = true; step.uses = ShrineUseCountOf(shrine); step.total = ShrineTotalUses(shrine); AdvancedShrineController advanced = shrine as AdvancedShrineController; step.reusable = advanced != null && advanced.CanBeReused; step.pending = pending; if (pending == null) return; step.releaseExtra = pending.conversationHeld; if (step.releaseExtra) return; pending.conversationHeld = true; pending.heldUses = step.uses; pending.heldTotal = step.total; pending.heldReusable = step.reusable; pending.conversation = step; }
        /// <summary>
        /// After the native conversation, restores the recorded counters while the world context is
        /// still current. An extra or unowned step releases one lock. A held pending use that is no
        /// longer current, is cancelled, or has lockReleased set is rolled back instead. Errors are
        /// logged, not rethrown.
        /// </summary>
        private void FinishShrineConversationStep(ShrineConversationStep step)
        { if (!step.suppressed || step.shrine == null || !ShrineNativeContextCurrent(step.lease)) return; try { SetShrineUseCount(step.shrine, step.uses); AdvancedShrineController advanced = step.shrine as AdvancedShrineController; if (advanced != null) { if (AdvancedTotalUseCountField != null) AdvancedTotalUseCountField.SetValue(advanced, step.total); advanced.CanBeReused = step.reusable; } PendingShrineInteraction pending = step.pending; if (pending != null && !step.releaseExtra) pending.conversation = null; if (step.releaseExtra || pending == null) ReleaseShrineConversationLock(step.shrine); else if (!PendingShrineCurrent(pending) || pending.cancelled || pending.lockReleased) { pending.lockReleased = false; RollbackLocalShrine(pending); } } catch (Exception error) { LogBoth("Shrine conversation restore failed: " + error.Message); } }
        /// <summary>
        /// Lowers the use count by one if it is positive, and re-registers the shrine with its room
        /// only when the count reaches zero. Example: 2 becomes 1 and stays unregistered; 1 becomes
        /// 0 and is registered.
        /// </summary>
        private void ReleaseShrineConversationLock(UnityEngine.Component shrine)
        { int remaining = ShrineUseCountOf(shrine); if (remaining > 0) SetShrineUseCount(shrine, remaining - 1); if (ShrineUseCountOf(shrine) != 0) return; ShrineController prop = shrine as ShrineController; if (prop != null && ShrineParentRoomField != null) { RoomHandler room = ShrineParentRoomField.GetValue(prop) as RoomHandler; if (room != null) room.RegisterInteractable(prop); } ChallengeShrineController challenge = shrine as ChallengeShrineController; if (challenge != null && ChallengeParentRoomField != null) { RoomHandler room = ChallengeParentRoomField.GetValue(challenge) as RoomHandler; if (room != null) room.RegisterInteractable(challenge); } }
        /// <summary>
        /// True when nothing was held. Otherwise the step must be detached and the counters
        /// unchanged from the held values.
        /// </summary>
        private bool ShrineHeldStateCurrent(PendingShrineInteraction pending) { if (!pending.conversationHeld) return true; AdvancedShrineController advanced = pending.shrine as AdvancedShrineController; return pending.conversation == null && ShrineUseCountOf(pending.shrine) == pending.heldUses && ShrineTotalUses(pending.shrine) == pending.heldTotal && (advanced == null || advanced.CanBeReused == pending.heldReusable); }
        /// <summary>
        /// Applies the advance the suppressed conversation skipped. The total rises by one; a
        /// legendary hero shrine loses reuse once the total reaches 2 (for example 1 becomes 2,
        /// CanBeReused turns false and no reset happens). A reusable advanced shrine, or any
        /// Beholster shrine, is reset.
        /// </summary>
        private void AdvanceDeferredShrineConversation(PendingShrineInteraction pending)
        { if (!pending.conversationHeld || !PendingShrineCurrent(pending)) return; AdvancedShrineController advanced = pending.shrine as AdvancedShrineController; if (advanced != null) { if (AdvancedTotalUseCountField == null) throw new InvalidOperationException("Shrine total-use field unavailable"); int total = ShrineTotalUses(advanced) + 1; AdvancedTotalUseCountField.SetValue(advanced, total); if (advanced.IsLegendaryHeroShrine && total >= 2) advanced.CanBeReused = false; if (advanced.CanBeReused) InvokeShrineReuse(advanced); } else if (pending.shrine is BeholsterShrineController) InvokeShrineReuse(pending.shrine); }
        /// <summary>
        /// Looks up a parameterless ResetForReuse on the runtime type and throws if it is absent.
        /// </summary>
        private static void InvokeShrineReuse(UnityEngine.Component shrine) { MethodInfo reuse = AccessTools.Method(shrine.GetType(), "ResetForReuse", Type.EmptyTypes); if (reuse == null) throw new InvalidOperationException("Shrine reuse method unavailable"); reuse.Invoke(shrine, null); }
        /// <summary>
        /// Returns true to let the native shrine code run and false to block it. On the host path,
        /// state receives the opened invocation; otherwise it stays null.
        /// </summary>
        private bool GateShrineTransaction(UnityEngine.Component shrine, PlayerController player, bool blank, out object state)
        {
            state = null;
            ShrineNativeInvocation existing = shrineNativeInvocation;
            if (existing != null)
            {
                // A replay opened by InvokeReservedShrineNative has allowEntry set, which lets
                // exactly one matching call through. Clearing the flag tells the replay that the
                // native body really ran.
                if (existing.allowEntry && ReferenceEquals(existing.shrine, shrine) && ReferenceEquals(existing.player, player) && ShrineLeaseCurrent(existing.lease)) { existing.allowEntry = false; return true; }
                // Any other entry during an active invocation is blocked, and its conversation is
                // suppressed.
                HoldShrineConversation(shrine, null); return false;
            }
            if (!ShrineAuthorityOn()) return true;
            TrackShrineFloor(); InitializeBeholsterRecipe();
            // Blank interactions are always treated as Blank; other interactions are classified by
            // the shrine's markers.
            ShrineKind kind = blank ? ShrineKind.Blank : ShrineRules.Classify(ShrineMarkersOf(shrine));
            ShrineRule rule = ShrineRules.RuleOf(kind);
            // Shrines whose rule is not host-authoritative run natively with no coordination.
            if (!rule.hostAuthority) return true;
            // A client never runs the native effect here. It sends a request, links the first
            // pending use on this shrine that is not cancelled to the held conversation, and
            // blocks.
            if (IsClient) { bool requested = blank ? RequestBlankShrineRoll((AdvancedShrineController)shrine) : RequestShrineConsumption(shrine, player, kind, false); PendingShrineInteraction held = null; if (requested) foreach (PendingShrineInteraction pending in pendingShrineUses.Values) if (ReferenceEquals(pending.shrine, shrine) && !pending.cancelled) { held = pending; break; } HoldShrineConversation(shrine, held); return false; }
            ShrineLease lease = CaptureShrineLease(null); int id = ShrineIdOf(shrine); uint txn = NextShrineTxn();
            // Blocks when the lease is stale, there is no player, the id is 0 or less, txn is 0,
            // or 4096 transactions are already open.
            if (!ShrineLeaseCurrent(lease) || player == null || id <= 0 || txn == 0 || shrineTransactions.Count >= 4096) { HoldShrineConversation(shrine, null); return false; }
            ShrineUseRequest request = MakeShrineReservation(shrine, kind, id, txn, 0, lease.localBinding, blank,
                kind == ShrineKind.Beholster ? BeholsterDonationSlot(shrine, player) : 0);
            // A Beholster use with no donation slot is flagged gateFailed so the ledger decides
            // the outcome.
            request.gateFailed = kind == ShrineKind.Beholster && request.donationSlot == 0;
            request.inRange = true;
            ShrineDecision decision = shrineLedger.Decide(request);
            // Only a fresh reservation continues; a duplicate or any other verdict blocks the
            // native code.
            if (decision.verdict != ShrineVerdict.Reserved || decision.duplicate) { HoldShrineConversation(shrine, null); return false; }
            ShrineAuthorityTransaction transaction = new ShrineAuthorityTransaction { request = request, lease = lease, shrine = shrine, player = player, nativeAttempted = true };
            shrineTransactions.Add(ShrineUseLedger.KeyOf(request), transaction);
            // The outcome is captured for blanks and world-object benefits. allowEntry is false
            // because this call itself proceeds into the native body.
            ShrineNativeInvocation invocation = BeginShrineNative(shrine, player, lease, transaction, false, blank || request.worldObjectBenefit, decision.donationMask);
            state = invocation;
            return true;
        }
        /// <summary>
        /// Reusability comes from CanBeReused for advanced shrines and from the rule otherwise. A
        /// legendary hero shrine with a recorded ledger use is never reusable. known requires a
        /// real shrine and a host-authoritative rule.
        /// </summary>
        private ShrineUseRequest MakeShrineReservation(UnityEngine.Component shrine, ShrineKind kind, int id, uint txn, int slot, uint binding, bool blank, int donation)
        { ShrineRule rule = ShrineRules.RuleOf(kind); AdvancedShrineController advanced = shrine as AdvancedShrineController; bool reusable = shrine != null && (advanced != null ? advanced.CanBeReused : rule.reusable); if (advanced != null && advanced.IsLegendaryHeroShrine && shrineLedger.UseCountOf(id) >= 1) reusable = false; return new ShrineUseRequest { shrineId = id, txn = txn, requesterSlot = slot, requesterBinding = binding, kind = ShrineUseKind.Consumption, known = shrine != null && rule.hostAuthority, reusable = reusable, worldObjectBenefit = rule.worldObjectBenefit, hostRoll = blank, donationSlot = donation }; }
        /// <summary>
        /// Sets every shared capture field together. For Beholster, the player's donation slot adds
        /// a bit to the mask: slot 2 ORs in 1&lt;&lt;1 = 0x02. usesAtEntry feeds the payment check.
        /// </summary>
        private ShrineNativeInvocation BeginShrineNative(UnityEngine.Component shrine, PlayerController player, ShrineLease lease, ShrineAuthorityTransaction transaction, bool allowEntry, bool capture, byte donationMask = 0) { ShrineNativeInvocation invocation = new ShrineNativeInvocation { plugin = this, shrine = shrine, player = player, lease = lease, transaction = transaction, allowEntry = allowEntry, usesAtEntry = ShrineUseCountOf(shrine) }; if (shrine is BeholsterShrineController) invocation.donationMask = (byte)(donationMask | (1 << (BeholsterDonationSlot(shrine, player) - 1))); shrineNativeInvocation = invocation; replayingShrine = allowEntry; capturedShrineOutcome = ShrineOutcome.None; capturedShrineCell = IntVector2.Zero; capturingShrineOutcome = capture; return invocation; }
        /// <summary>
        /// Clears the fields only if this invocation is still the active one, so a stale end cannot
        /// wipe a newer invocation.
        /// </summary>
        private void EndShrineNative(ShrineNativeInvocation invocation) { if (!ReferenceEquals(shrineNativeInvocation, invocation)) return; shrineNativeInvocation = null; replayingShrine = false; capturingShrineOutcome = false; capturedShrineOutcome = ShrineOutcome.None; capturedShrineCell = IntVector2.Zero; }
        /// <summary>
        /// Runs once per invocation. It copies the captured outcome before capture stops, then
        /// marks failure on an error, an invocation failure or a stale lease. A stale lease returns
        /// without settling, but the finally block still ends the invocation. Otherwise the request
        /// settles as failure, shortfall or success. Granted records the outcome, and the decision
        /// is published whatever its verdict.
        /// </summary>
        private void FinishShrineNative(ShrineNativeInvocation invocation, Exception error)
        { if (invocation.finished) return; invocation.finished = true; ShrineOutcome observedOutcome = capturedShrineOutcome; IntVector2 observedCell = capturedShrineCell; capturingShrineOutcome = false; try { ShrineAuthorityTransaction transaction = invocation.transaction; if (transaction == null) return; transaction.failed = error != null || invocation.failed || !ShrineLeaseCurrent(invocation.lease); if (!ShrineLeaseCurrent(invocation.lease)) return; ShrineUseRequest request = transaction.request; request.kind = transaction.failed ? ShrineUseKind.SettleFailure : ShrineNativePaymentRejected(invocation) ? ShrineUseKind.SettleShortfall : ShrineUseKind.SettleSuccess; request.outcome = observedOutcome; request.cellX = observedCell.x; request.cellY = observedCell.y; ShrineDecision decision = shrineLedger.Decide(request); if (decision.verdict == ShrineVerdict.Granted) { transaction.nativeSucceeded = true; transaction.outcome = observedOutcome; transaction.cell = observedCell; shrineEffectsRun++; } PublishShrineDecision(transaction, decision, default(PeerHandle), false); } finally { EndShrineNative(invocation); } }
        /// <summary>
        /// Payment counts as rejected when a cost rejection was flagged, or when a gun-taking
        /// shrine's use count dropped below its count at entry.
        /// </summary>
        private static bool ShrineNativePaymentRejected(ShrineNativeInvocation invocation) { ShrineController prop = invocation.shrine as ShrineController; return invocation.costRejected || (prop != null && prop.takesCurrentGun && ShrineUseCountOf(prop) < invocation.usesAtEntry); }
        /// <summary>
        /// Replays a reserved native effect through reflection, calling OnBlank() or
        /// DoShrineEffect(PlayerController). It opens the invocation with allowEntry true so the
        /// gate admits one call. Success requires that entry to have been used, no failure, and a
        /// still-current lease. Exceptions are logged and return false.
        /// </summary>
        private bool InvokeReservedShrineNative(UnityEngine.Component shrine, PlayerController player, ShrineLease lease, bool blank, bool capture, out ShrineOutcome outcome, out IntVector2 cell, out bool costRejected, byte donationMask = 0)
        { outcome = ShrineOutcome.None; cell = IntVector2.Zero; costRejected = false; if (shrineNativeInvocation != null || shrine == null || player == null || !ShrineLeaseCurrent(lease)) return false; MethodInfo method = AccessTools.Method(shrine.GetType(), blank ? "OnBlank" : "DoShrineEffect", blank ? Type.EmptyTypes : new Type[] { typeof(PlayerController) }); if (method == null) return false; ShrineNativeInvocation invocation = BeginShrineNative(shrine, player, lease, null, true, capture, donationMask); try { method.Invoke(shrine, blank ? null : new object[] { player }); outcome = capturedShrineOutcome; cell = capturedShrineCell; costRejected = ShrineNativePaymentRejected(invocation); return !invocation.allowEntry && !invocation.failed && ShrineLeaseCurrent(lease); } catch (Exception error) { LogBoth("Shrine native execution quarantined: " + error.Message); return false; } finally { EndShrineNative(invocation); } }
        /// <summary>
        /// Collects remote peers in slots 1 to 3 whose map key equals their handle and whose
        /// identity entry matches and is admitted. It stops at three targets and sets both due and
        /// lastAttempt to now.
        /// </summary>
        private List<ShrineDeliveryTarget> CaptureShrineAudience() { List<ShrineDeliveryTarget> targets = new List<ShrineDeliveryTarget>(); foreach (KeyValuePair<PeerHandle, Peer> pair in peers) { Peer peer = pair.Value; if (peer.assignedSlot <= 0 || peer.assignedSlot >= 4 || !pair.Key.Equals(peer.handle) || !remotePlayers.TryGetValue(peer.assignedSlot, out Peer identity) || identity.assignedSlot != peer.assignedSlot || !identity.handle.Equals(peer.handle) || identity.participantId != peer.participantId || !RemoteIdentityAdmitted(peer.assignedSlot, peer.originBinding, identity)) continue; targets.Add(new ShrineDeliveryTarget { peer = peer, identity = identity, handle = pair.Key, identityHandle = identity.handle, identityGeneration = identity.connectionGeneration, slot = peer.assignedSlot, binding = peer.originBinding, generation = peer.connectionGeneration, participant = peer.participantId, due = Time.unscaledTime, lastAttempt = Time.unscaledTime }); if (targets.Count == 3) break; } return targets; }
    }
}
