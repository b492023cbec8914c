/*
 * Delivers host shrine decisions to peers and replays accepted shrine states locally, and checks
 * the size and fixed fields of simple packets by opcode. On the host, PublishShrineDecision sends
 * a rejected verdict straight to the requester. An accepted one is recorded as an accepted state
 * and queued for replay, then kept as a delivery whose targets are captured from the shrine
 * audience. FlushShrineDeliveries walks deliveries and their targets round-robin under a shared
 * packet budget and revalidates the lease and peer identity before and after each send. Replay
 * entries are queued by RefillShrineReplays and applied by ApplyShrineStateReplay, which plays
 * sounds and effects at most once per accepted state.
 */
using System;
using BepInEx;
using UnityEngine;
namespace EtgMultiplayer
{
	public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// A target counts only if it is not retired and its captured peer still has the same
		/// handle, slot, binding, connection generation and participant. The peers map must still
		/// hold that exact peer object under the handle, and remotePlayers must hold the captured
		/// identity object for the slot with matching fields, which RemoteIdentityAdmitted must
		/// also accept. A reconnect or a slot change therefore makes the target stale.
		/// </summary>
		private bool ShrineDeliveryTargetCurrent(ShrineDeliveryTarget target)
		{
			Peer currentpeer;
			// currentpeer is reused: the remotePlayers lookup overwrites it, so the field checks
			// after that lookup apply to the slot identity, not to the handle peer.
			return !target.retired && target.peer != null && target.handle.Equals(target.peer.handle) && target.peer.assignedSlot == target.slot && target.peer.originBinding == target.binding && target.peer.connectionGeneration == target.generation && target.peer.participantId == target.participant && peers.TryGetValue(target.handle, out currentpeer) && ReferenceEquals(currentpeer, target.peer) && remotePlayers.TryGetValue(target.slot, out currentpeer) && ReferenceEquals(currentpeer, target.identity) && currentpeer.assignedSlot == target.slot && currentpeer.handle.Equals(target.identityHandle) && currentpeer.originBinding == target.binding && currentpeer.participantId == target.participant && currentpeer.connectionGeneration == target.identityGeneration && RemoteIdentityAdmitted(target.slot, target.binding, currentpeer);
		}
		/// <summary>
		/// The delivery must be the exact object stored under its key, so a replaced or removed
		/// delivery fails. A stale lease is recaptured from the same owner and accepted only if
		/// ShrineSettlementIdentityCurrent says the settlement identity carries over. The fresh
		/// lease is then stored on the delivery in place, so later checks use it.
		/// </summary>
		private bool ShrineDeliveryCurrent(ShrineDelivery delivery)
		{
			ShrineDelivery current;
			if (!shrineDeliveries.TryGetValue(delivery.key, out current) || !ReferenceEquals(current, delivery)) return false;
			if (ShrineLeaseCurrent(delivery.lease)) return true;
			var lease = CaptureShrineLease(delivery.lease.owner);
			if (!ShrineSettlementIdentityCurrent(delivery.lease, lease)) return false;
			delivery.lease = lease;
			return true;
		}
		/// <summary>
		/// For an existing key this never adds a second delivery, and the outcome argument is
		/// ignored. A repeat refreshes the audience and restarts the target cursor, and replaces
		/// the state only when the shrine id is 0. A non-repeat pulls the requester's pending state
		/// send forward to now, so the source hears first.
		/// </summary>
		private void RetainShrineDelivery(ShrineTransactionKey key, ShrineLease lease, byte[] state, byte[] outcome, PeerHandle source, bool repeat)
		{
			ShrineDelivery retained;
			if (shrineDeliveries.TryGetValue(key, out retained))
			{
				// A stale existing delivery makes the whole call a no-op rather than being
				// replaced.
				if (!ShrineDeliveryCurrent(retained)) return;
				if (repeat)
				{
					if (key.shrineId == 0) retained.state = state;
					retained.targets = CaptureShrineAudience();
					retained.cursor = 0;
				}
				else foreach (var target in retained.targets)
				{
					if (source.Equals(target.handle) && !target.stateSent)
						target.due = Math.Min(target.due, Time.unscaledTime);
				}
				return;
			}
			// Beyond 8192 retained deliveries a new decision is dropped without delivery.
			if (shrineDeliveries.Count >= 8192) return;
			retained = new ShrineDelivery { key = key, lease = lease, state = state, outcome = outcome, targets = CaptureShrineAudience(), repeat = repeat };
			shrineDeliveries.Add(key, retained);
			// The order list, not the dictionary, drives the round-robin in FlushShrineDeliveries,
			// so each delivery has to be in both.
			shrineDeliveryOrder.Add(retained);
		}
		/// <summary>
		/// Runs only on a hosting, non-client instance with a ready transport, and
		/// shrineDeliveryActive blocks re-entry from inside a send. During a shrine tick it spends
		/// the tick's shared budget; outside a tick it allows 4 sends.
		/// </summary>
		private void FlushShrineDeliveries()
		{
			if (shrineDeliveryActive || IsClient || !hosting || !TransportReady) return;
			shrineDeliveryActive = true;
			int budget = shrineTickActive || shrineHostTickActive ? shrineDeliveryBudget : 4;
			try
			{
				// The iteration cap keeps the loop bounded even when no target is due. With 3
				// deliveries it allows 7 iterations, so after the cursor wraps a delivery can be
				// visited twice.
				int packets = Math.Min(128, shrineDeliveryOrder.Count + 4);
				while (budget > 0 && packets-- > 0 && shrineDeliveryOrder.Count > 0)
				{
					// The cursor persists between calls so each flush resumes where the last one
					// stopped, and it wraps here because the list may have shrunk.
					if (shrineDeliveryCursor >= shrineDeliveryOrder.Count) shrineDeliveryCursor = 0;
					var delivery = shrineDeliveryOrder[shrineDeliveryCursor++];
					if (!ShrineDeliveryCurrent(delivery)) continue;
					var now = Time.unscaledTime;
					ShrineDeliveryTarget target = null;
					// Scans each target at most once, starting from the delivery's own cursor, and
					// takes the first one that is ready. Stale targets are retired permanently.
					// Peers awaiting recovery are only skipped, so they can be served once
					// recovery clears.
					for (int scan = 0; scan < delivery.targets.Count; scan++)
					{
						if (delivery.cursor >= delivery.targets.Count) delivery.cursor = 0;
						var candidate = delivery.targets[delivery.cursor++];
						if (!ShrineDeliveryTargetCurrent(candidate)) { candidate.retired = true; continue; }
						if (candidate.peer.recoveryRequired || candidate.peer.transportRecoveryPending) continue;
						// A lastAttempt later than now would otherwise keep the target waiting, so
						// it is made due immediately.
						if (now < candidate.lastAttempt) candidate.due = now;
						if (now < candidate.due) continue;
						target = candidate;
						break;
					}
					if (target == null) continue;
					// The state packet always goes first, and the outcome only after the state has
					// been sent to that target. Deliveries published by PublishShrineDecision
					// carry a null outcome, so they only ever send state.
					var sendOutcome = target.stateSent && delivery.outcome != null;
					// The budget is spent on every attempt, even a failed one, and the next try
					// comes 0.35 s later unless the send succeeds.
					budget--;
					target.lastAttempt = now;
					target.due = now + 0.35f;
					var result = SendResult.Failed;
					try { result = TrySendWorldPacketToPeer(sendOutcome ? delivery.outcome : delivery.state, target.handle); }
					catch (Exception e) { LogBoth("Shrine committed delivery deferred: " + e.Message); }
					// Both the delivery and the target are checked again after the send. A
					// delivery that is no longer current ends the whole flush, while a stale
					// target is only retired.
					if (!ShrineDeliveryCurrent(delivery)) break;
					if (!ShrineDeliveryTargetCurrent(target)) target.retired = true;
					else if (result == SendResult.Sent)
					{
						if (sendOutcome) shrineRelaysSent++; else shrineStateBroadcasts++;
						// After the state goes out and an outcome exists, the outcome is due at
						// once. After an outcome, or after the state when there is no outcome, the
						// cycle restarts from the state 3 s later.
						if (!sendOutcome && delivery.outcome != null) { target.stateSent = true; target.due = now; }
						else { target.stateSent = false; target.due = now + 3f; }
					}
				}
			}
			finally
			{
				// The leftover budget is written back only inside a tick, so later publishes and
				// flushes in the same tick share it. The finally block clears the re-entry guard
				// even if a send throws.
				if (shrineTickActive || shrineHostTickActive) shrineDeliveryBudget = budget;
				shrineDeliveryActive = false;
			}
		}
		/// <summary>
		/// Does nothing unless the transaction lease is current. A rejected decision goes only to
		/// the source peer, as one unretained send. An accepted decision gets or creates the
		/// accepted state and queues the local state replay, or marks it done when applyNativeState
		/// is false. It then queues an outcome replay if there is one, keeps the state for repeated
		/// delivery and flushes at once.
		/// </summary>
		private void PublishShrineDecision(ShrineAuthorityTransaction transaction, ShrineDecision decision, PeerHandle source, bool applyNativeState)
		{
			var lease = transaction.lease;
			if (!ShrineLeaseCurrent(lease)) return;
			var request = transaction.request;
			var state = ShrineRules.BuildState(WireRevision, 0, request.shrineId, decision.verdict, request.txn, (byte)request.requesterSlot, decision.stateFlags, request.requesterBinding, decision.donationMask, decision.donationRevision, decision.donationCompletedRevision);
			if (request.donationSlot != 0 && (byte)decision.verdict == (byte)ShrineVerdict.Accepted) beholsterVisualsDirty = true;
			shrineRequestsAnswered++;
			if ((byte)decision.verdict != (byte)ShrineVerdict.Accepted)
			{
				if (source.IsValid)
				{
					if (shrineTickActive || shrineHostTickActive)
					{
						// With the tick budget spent, the rejection is dropped and never retried.
						if (shrineDeliveryBudget <= 0) return;
						shrineDeliveryBudget--;
					}
					try { TrySendWorldPacketToPeer(state, source); }
					catch (Exception e) { LogBoth("Shrine decision delivery deferred: " + e.Message); }
				}
				return;
			}
			var key = ShrineUseLedger.KeyOf(request);
			if (!acceptedShrineStates.TryGetValue(key, out var pendingState))
			{
				// Beyond 4096 accepted states the decision is dropped before any replay or
				// delivery.
				if (acceptedShrineStates.Count >= 4096) return;
				pendingState = NewShrineAcceptedState(key, decision.stateFlags, lease, decision.verdict);
				pendingState.donationEvent = true;
				pendingState.donationRevision = decision.donationRevision;
				acceptedShrineStates.Add(key, pendingState);
			}
			// An existing accepted state with different flags stops the publish, so conflicting
			// flags are never replayed or delivered.
			if (pendingState.flags != decision.stateFlags) return;
			if (applyNativeState) EnqueueShrineReplay(key, decision.stateFlags, false, IntVector2.Zero, ShrineOutcome.None, lease);
			else
			{
				pendingState.stateAttempted = pendingState.stateDone = true;
				// Records the state as the applied spent state for the shrine id when a donation
				// slot is set and flag bit 128 is on, which ApplyShrineStateReplay later consults.
				if (request.donationSlot != 0 && (decision.stateFlags & 128) != 0) appliedSpentShrineStates[request.shrineId] = pendingState;
			}
			if ((byte)transaction.outcome != (byte)ShrineOutcome.None) EnqueueShrineReplay(key, decision.stateFlags, true, transaction.cell, transaction.outcome, lease);
			RetainShrineDelivery(key, lease, state, null, source, false);
			FlushShrineDeliveries();
		}
		/// <summary>
		/// The lease is returned even on false. Success needs a client, a current lease with a
		/// known host peer, and the current envelope binding equal to the lease's host binding.
		/// </summary>
		private bool TryShrineHostLease(out ShrineLease lease)
		{
			lease = CaptureShrineLease(null);
			return IsClient && ShrineLeaseCurrent(lease) && lease.hostPeer != null && currentEnvelopeBinding == lease.hostBinding;
		}
		/// <summary>
		/// The local slot is checked against the local origin binding; any other slot needs an
		/// admitted remote identity with that binding.
		/// </summary>
		private bool ShrineResultOwnerCurrent(int slot, uint binding)
		{
			if (slot == mySlot) return binding == LocalOriginBinding();
			return remotePlayers.TryGetValue(slot, out var identity) && RemoteIdentityAdmitted(slot, binding, identity);
		}

		/// <summary>
		/// Keys using the repeat transaction id are looked up by shrine id alone, so all repeated
		/// uses of one shrine share one state.
		/// </summary>
		private bool TryAcceptedShrineState(ShrineTransactionKey key, out ShrineAcceptedState accepted)
		{
			if (key.txn != ShrineRepeatTxn) return acceptedShrineStates.TryGetValue(key, out accepted);
			return repeatedShrineStates.TryGetValue(key.shrineId, out accepted);
		}
		/// <summary>
		/// The shrine is looked up first from a pending local use that matches the transaction,
		/// shrine id, slot and binding, then from the host transaction, then by FindShrine. Each
		/// new state is added to retainedShrineReplayStates for refill scanning.
		/// </summary>
		private ShrineAcceptedState NewShrineAcceptedState(ShrineTransactionKey key, byte flags, ShrineLease lease, ShrineVerdict verdict)
		{
			Component shrine = null;
			if (pendingShrineUses.TryGetValue(key.txn, out var pending) && pending.shrineId == key.shrineId && pending.lease.localSlot == key.slot && pending.lease.localBinding == key.binding) shrine = pending.shrine;
			else if (shrineTransactions.TryGetValue(key, out var transaction)) shrine = transaction.shrine;
			else shrine = FindShrine(key.shrineId);
			// ReferenceEquals skips Unity's overloaded null check, so a destroyed but non-null
			// shrine still counts as bound. ShrineReplayTargetCurrent then rejects it through its
			// != null test.
			var state = new ShrineAcceptedState { key = key, flags = flags, shrine = shrine, lease = lease, verdict = verdict, targetBound = !ReferenceEquals(shrine, null) };
			retainedShrineReplayStates.Add(state);
			return state;
		}
		/// <summary>
		/// Acts only on a due entry whose lease is stale and whose settlement identity carries over
		/// to a recaptured lease. It then copies the entry with the new lease and puts the copy in
		/// the accepted state's state or outcome slot, leaving the old entry unchanged. In every
		/// other case the original entry is returned.
		/// </summary>
		private ShrineReplayEntry RenewShrineReplay(ShrineReplayEntry entry)
		{
			if (!ShrineReplayDue(entry)) return entry;
			if (ShrineLeaseCurrent(entry.lease)) return entry;
			var lease = CaptureShrineLease(entry.lease.owner);
			if (!ShrineSettlementIdentityCurrent(entry.lease, lease)) return entry;
			var renewed = entry.CopyForReplay(lease);
			if (entry.spawn) entry.accepted.outcomeReplay = renewed; else entry.accepted.stateReplay = renewed;
			return renewed;
		}
		private void QueueShrineReplay(ShrineReplayEntry entry)
		{
			// The queued flag stops duplicate queueing, and the queue holds at most 128 entries.
			if (!ShrineReplayDue(entry) || entry.queued || !ShrineLeaseCurrent(entry.lease) || pendingShrineReplays.Count >= 128) return;
			entry.queued = true;
			pendingShrineReplays.Add(entry);
			shrineReplaysDeferred++;
		}
		private static bool ShrineReplayDue(ShrineReplayEntry entry)
		{
			// An entry is due only inside a 15 s window from queuedAt. Queued at 100, it is still
			// due at 114.9 but not at 115.
			return entry != null && !entry.attempted && !entry.done && !entry.failed && Time.unscaledTime >= entry.nextAttemptAt && Time.unscaledTime - entry.queuedAt < 15f;
		}
		private static ShrineReplayEntry ReopenShrineReplay(ShrineReplayEntry entry)
		{
			// An entry whose window expired without any attempt gets a fresh window from now, with
			// zero delays, so it becomes due immediately.
			if (!entry.attempted && !entry.done && !entry.failed && Time.unscaledTime - entry.queuedAt >= 15f)
			{
				entry.queuedAt = Time.unscaledTime;
				entry.nextAttemptAt = entry.retryDelay = 0f;
			}
			return entry;
		}
		private void RefillShrineReplays()
		{
			// Visits at most 128 retained states per call, round-robin through a persistent
			// cursor, and offers both replay entries of each. Null entries are turned away by
			// ShrineReplayDue, and the loop stops once the queue is full.
			int scans = Math.Min(128, retainedShrineReplayStates.Count);
			while (scans-- > 0 && pendingShrineReplays.Count < 128)
			{
				if (shrineReplayRefillCursor >= retainedShrineReplayStates.Count) shrineReplayRefillCursor = 0;
				var state = retainedShrineReplayStates[shrineReplayRefillCursor++];
				QueueShrineReplay(RenewShrineReplay(state.stateReplay));
				QueueShrineReplay(RenewShrineReplay(state.outcomeReplay));
			}
		}
		private bool ShrineReplayTargetCurrent(ShrineReplayEntry entry)
		{
			var state = entry.accepted;
			if (state == null || !ShrineLeaseCurrent(entry.lease)) return false;
			// A shrine not found earlier is searched for again on each check until it appears.
			if (!state.targetBound) { state.shrine = FindShrine(entry.shrineId); state.targetBound = !ReferenceEquals(state.shrine, null); }
			return state.shrine != null && ShrineIdOf(state.shrine) == entry.shrineId;
		}
		/// <summary>
		/// Returns true only after the state has been applied and every applicable feedback has
		/// run. A false result with entry.attempted clear means the entry can be retried later. The
		/// call waits while no native invocation is free, while a matching local pending use is
		/// unresolved, or while a donation state has no GameStatsManager instance.
		/// </summary>
		private bool ApplyShrineStateReplay(ShrineReplayEntry entry)
		{
			var state = entry.accepted;
			if (!ShrineReplayTargetCurrent(entry) || shrineNativeInvocation != null) return false;
			if (entry.attempted) return entry.done;
			if (pendingShrineUses.TryGetValue(entry.key.txn, out var pending) && pending.shrineId == entry.key.shrineId && pending.lease.localSlot == entry.key.slot && pending.lease.localBinding == entry.key.binding && !pending.effectDone && !pending.cancelled && !pending.failed) return false;
			if (ShrineRules.StateDonationSlotOf(entry.stateFlags) != 0 && !GameStatsManager.HasInstance) return false;
			// States with flag bit 128 share one result per shrine id. A later state reuses the
			// recorded result instead of applying again, and a different shrine object or donation
			// slot fails it for good. The first state registers itself, except on a Beholster
			// shrine without a donation event.
			if (!state.stateAttempted && (entry.stateFlags & 128) != 0)
			{
				if (appliedSpentShrineStates.TryGetValue(entry.shrineId, out var applied))
				{
					if (!ReferenceEquals(applied.shrine, state.shrine) || ShrineRules.StateDonationSlotOf(applied.flags) != ShrineRules.StateDonationSlotOf(state.flags)) { state.stateFailed = entry.failed = true; return false; }
					state.stateAttempted = true; state.stateDone = applied.stateDone; state.stateFailed = !state.stateDone;
				}
				else if (!(state.shrine is BeholsterShrineController) || state.donationEvent) appliedSpentShrineStates.Add(entry.shrineId, state);
			}
			if (!state.stateAttempted)
			{
				state.stateAttempted = true;
				bool animateDonation = state.donationEvent;
				if (animateDonation && entry.key.slot == entry.lease.localSlot && entry.key.binding == entry.lease.localBinding) animateDonation = false;
				// Donation animation is skipped for the local player's own key. For states without
				// bit 128 it is also skipped when the shrine is already spent or repeated, or when
				// the donation revision is not newer than the completed revision. With a completed
				// revision of 5, revision 5 does not animate and revision 6 does.
				if ((entry.stateFlags & 128) == 0 && (appliedSpentShrineStates.ContainsKey(entry.shrineId) || repeatedShrineStates.ContainsKey(entry.shrineId) || shrineLedger.beholsterCompletedRevision != 0 && state.donationRevision <= shrineLedger.beholsterCompletedRevision)) animateDonation = false;
				state.stateDone = ApplyShrineConsumedLocally(entry.shrineId, entry.stateFlags, state.shrine, entry.lease, animateDonation);
				state.stateFailed = !state.stateDone;
			}
			// A failed local apply marks the entry attempted, so it is not retried.
			if (!state.stateDone) { entry.attempted = true; return false; }
			var glass = state.shrine as AdvancedShrineController;
			// Glass feedback plays only for another player's accepted use.
			bool glassFeedback = glass != null && glass.IsGlassShrine && state.verdict == ShrineVerdict.Accepted && entry.key.slot != entry.lease.localSlot;
			if (!state.stateFeedbackAttempted)
			{
				state.stateFeedbackAttempted = true;
				// The shattered look is applied even for the local player's use, but the particle
				// system starts only for an accepted verdict when it is not already active.
				if (state.stateDone && ((entry.stateFlags & 128) != 0) && glass != null && glass.IsGlassShrine && glass.ShattersOnUse)
				{
					glass.ShatterSpriteDisable.renderer.enabled = false;
					if (state.verdict == ShrineVerdict.Accepted && !glass.ShatterSystem.activeSelf) { glass.ShatterSystem.SetActive(true); glass.ShatterSystem.GetComponent<ParticleSystem>().Play(); }
				}
				if (glassFeedback) { AkSoundEngine.PostEvent("Play_OBJ_mirror_shatter_01", glass.gameObject); AkSoundEngine.PostEvent("Play_OBJ_crystal_shatter_01", glass.gameObject); AkSoundEngine.PostEvent("Play_OBJ_shrine_accept_01", glass.gameObject); }
			}
			bool ammoFeedback = glass != null && ShrineRules.Classify(ShrineMarkersOf(glass)) == ShrineKind.Ammo && state.verdict == ShrineVerdict.Accepted && entry.key.slot != entry.lease.localSlot;
			// Each feedback kind has its own once-flag on the accepted state, so its sound plays
			// at most once even if this method runs again for the same state.
			if (ammoFeedback && !state.ammoAcceptAttempted) { entry.attempted = state.ammoAcceptAttempted = true; AkSoundEngine.PostEvent("Play_OBJ_shrine_accept_01", glass.gameObject); entry.attempted = false; }
			// The kind is classified once and serves both the reusable and the standard feedback
			// groups.
			ShrineKind reusableFeedbackKind = ShrineRules.Classify(ShrineMarkersOf(glass)); bool reusableShrineFeedback = glass != null && (reusableFeedbackKind == ShrineKind.Peace || reusableFeedbackKind == ShrineKind.YV) && state.verdict == ShrineVerdict.Accepted && entry.key.slot != entry.lease.localSlot;
			if (reusableShrineFeedback && !state.reusableShrineAcceptAttempted) { entry.attempted = state.reusableShrineAcceptAttempted = true; AkSoundEngine.PostEvent("Play_OBJ_shrine_accept_01", glass.gameObject); entry.attempted = false; }
			bool standardShrineFeedback = glass != null && (reusableFeedbackKind == ShrineKind.Blood || reusableFeedbackKind == ShrineKind.Cleanse || reusableFeedbackKind == ShrineKind.Junk || reusableFeedbackKind == ShrineKind.FallenAngel) && state.verdict == ShrineVerdict.Accepted && entry.key.slot != entry.lease.localSlot;
			if (standardShrineFeedback && !state.standardShrineAcceptAttempted) { entry.attempted = state.standardShrineAcceptAttempted = true; AkSoundEngine.PostEvent("Play_OBJ_shrine_accept_01", glass.gameObject); entry.attempted = false; }
			// The player effect needs a ghost and a body sprite for the slot. Without them it
			// returns false with entry.attempted clear, so the entry is retried, while the
			// once-flags keep the sounds from repeating.
			if ((glassFeedback || ammoFeedback || reusableShrineFeedback || standardShrineFeedback) && glass.onPlayerVFX != null)
			{
				if (!ghosts.TryGetValue(entry.key.slot, out var ghost) || ghost == null) return false;
				// Marked attempted before spawning, so the effect is spawned once.
				var body = BodySpriteFor(entry.key.slot, ghost); if (body == null) return false; entry.attempted = true;
				var eventVfx = SpawnManager.SpawnVFX(glass.onPlayerVFX, false);
				var vfxSprite = eventVfx.GetComponent<tk2dBaseSprite>();
				// Placed at the body's world center plus the shrine offset. It is then parented to
				// the ghost and attached to the body renderer so it follows the player, and its
				// local position is quantized with a step of 0.0625.
				vfxSprite.PlaceAtPositionByAnchor(body.WorldCenter.ToVector3ZUp(0f) + glass.playerVFXOffset, tk2dBaseSprite.Anchor.MiddleCenter);
				eventVfx.transform.parent = ghost.transform;
				vfxSprite.HeightOffGround = 0.2f;
				body.AttachRenderer(vfxSprite);
				vfxSprite.transform.localPosition = vfxSprite.transform.localPosition.QuantizeFloor(0.0625f);
			}
			entry.attempted = true; return true;
		}

		/// <summary>
		/// Returns false for an unknown opcode and true with valid set for a known one. It reads
		/// the count byte at offset+6 and the revision byte at offset+7 first, so at least 8 bytes
		/// must exist from offset. Some opcodes check the revision at offset+5 instead.
		/// </summary>
		private static bool TryValidateSimplePacketRange(byte[] data, int offset, int length, byte opcode, out bool valid)
		{
			int count=data[offset+6];
			byte revision=data[offset+7];
			switch(opcode)
			{
				case 12: case 18: case 33: case 50: case 51:
					valid=length>=24; return true;
				case 17: valid=IsCompleteSimpleEnemyRemove(data,offset,length,count); return true;
				// A count of 5 needs at least 18 bytes.
				case 20: valid=length>=8+2*count; return true;
				case 22: valid=length==14 && data[offset+5]==WireRevision; return true;
				case 24: valid=length==WeaponDescriptorSize && count==WireRevision && (revision==0 || revision==1); return true;
				case 25: valid=length==12 && count==WireRevision && revision==1; return true;
				// A count of 2 needs exactly 40 bytes (8 + 28 + 4).
				case 26: valid=length==8+14*count+4; return true;
				case 82: case 85: case 86: case 87: case 88: case 89: case 90: case 97: case 99: case 115: case 118:
					valid=length==24; return true;
				case 64: valid=IsCompleteSimpleCoin(data,offset,length,38); return true;
				case 65: valid=IsCompleteSimpleCoin(data,offset,length,22); return true;
				case 66: valid=IsCompleteSimpleCoin(data,offset,length,65); return true;
				case 67: valid=IsCompleteSimpleCoin(data,offset,length,15); return true;
				case 68: valid=IsCompleteSimpleCoin(data,offset,length,CoinGrantAckPacketSize); return true;
				case 69: valid=IsCompleteSimpleCoin(data,offset,length,65); return true;
				case 70: valid=IsCompleteSimpleCoin(data,offset,length,38); return true;
				case 71: valid=IsCompleteSimpleCoin(data,offset,length,22); return true;
				case 74: valid=IsCompleteSimpleCoin(data,offset,length,37); return true;
				case 80: case 81: case 83:
					valid=IsCompleteSimplePickupState(data,offset,length,opcode,revision); return true;
				case 93: valid=IsCompleteSimpleSellPickup(data,offset,length,revision); return true;
				case 91: case 94: case 95: valid=length==28 && revision==WireRevision; return true;
				// Byte 5 must be 1 to 3, the count may use only its low three bits, and the 32-bit
				// value at offset+8 must be nonzero.
				case 92: valid=length==12 && data[offset+5] > 0 && data[offset+5] <= 3 && (count&~7)==0 && revision==WireRevision && BitConverter.ToUInt32(data,offset+8)!=0; return true;
				case 96: valid=count==4 && length==256; return true;
				case 98: valid=length==60 && revision==WireRevision; return true;
				case 100: valid=IsCompleteSimpleSellControl(data,offset,length,count,revision); return true;
				case 117: valid=length==128 && revision==WireRevision; return true;
				case 122: valid=count>0 && count<=240 && revision==WireRevision && length==8+count*4; return true;
				// The length comes from the byte at offset+32. A value of 3 gives 48, raised to
				// the minimum of 52, and a value of 5 gives 56.
				case 128: valid=length>=52 && revision==WireRevision && length==Math.Max(52,36+data[offset+32]*4); return true;
				case 132: valid=length==16 && revision==WireRevision && count<=2; return true;
				case 133: valid=length==40 && revision==WireRevision && count<=4; return true;
				case 136: valid=count<=120 && revision==WireRevision && length==8+count*2; return true;
				case 135: valid=count<=60 && revision==WireRevision && length==8+count*6; return true;
				case 137: valid=count<=30 && revision==WireRevision && length==8+count*6; return true;
				// A count of 2 needs exactly 36 bytes.
				case 138: valid=length>=12 && count<=60 && revision==WireRevision && length==12+count*12; return true;
				case 140: valid=length==40 && revision==WireRevision && count>=1 && count<=3; return true;
				case 141: valid=length==40 && revision==WireRevision && count==4 && data[offset+20]<=4 && (data[offset+21]==255 || data[offset+21]<=3); return true;
				case 142: valid=length==44 && revision==WireRevision && data[offset+5]!=0; return true;
				case 143: valid=length==24 && revision==WireRevision && data[offset+5]!=0; return true;
				case 164: valid=length==12 && revision==WireRevision; return true;
				case 194: valid=IsCompleteSimpleEnemyHealth(data,offset,length,count,revision); return true;
				case 235: valid=length==12 && data[offset+5]<=3 && count<=4 && revision==WireRevision && BitConverter.ToUInt32(data,offset+8)!=0; return true;
				case 241: valid=length==12 && revision==WireRevision && data[offset+5]>=1 && data[offset+5]<=4; return true;
				case 242: valid=length==16 && revision==WireRevision; return true;
				default: valid=false; return false;
			}
		}
		/// <summary>
		/// Each record is 3 bytes after an 8-byte header, and its reason byte must be 4 or use only
		/// bits 0, 1 and 3. A value of 9 passes and 6 fails.
		/// </summary>
		private static bool IsCompleteSimpleEnemyRemove(byte[] data,int offset,int length,int count)
		{
			if(length!=8+3*count) return false;
			for(int i=0;i<count;i++)
			{
				byte removalReason=data[offset+10+3*i];
				if(removalReason!=4 && (removalReason&~11)!=0) return false;
			}
			return true;
		}
		/// <summary>
		/// Byte 5 may be at most 2 and the count 1 to 82. Each 14-byte entry must hold finite
		/// floats at entry offsets 2 and 6. With count 2 the length must be 36.
		/// </summary>
		private static bool IsCompleteSimpleEnemyHealth(byte[] data,int offset,int length,int count,byte revision)
		{
			if(revision!=WireRevision || data[offset+5] > 2 || count<=0 || count>82 || length!=8+14*count) return false;
			for(int i=0;i<count;i++)
			{
				int entry=offset+8+i*14;
				if(!IsFinite(BitConverter.ToSingle(data,entry+2)) || !IsFinite(BitConverter.ToSingle(data,entry+6))) return false;
			}
			return true;
		}
		private static bool IsCompleteSimpleCoin(byte[] data,int offset,int length,int size)
		{
			// The packet is the given size plus an 8-byte trailer, read as a 64-bit value that
			// must be nonzero. The revision is checked at byte 5.
			return length==size+8 && data[offset+5]==WireRevision && BitConverter.ToUInt64(data,offset+size)!=0;
		}
		private static bool IsCompleteSimplePickupState(byte[] data,int offset,int length,byte opcode,byte revision)
		{
			// The byte at 23 must be 0. Opcode 81 is exempt, and opcode 83 also accepts
			// 1 when byte 22 equals 255. The minimum of 71 forces a payload of at
			// least 31.
			if(length<71 || revision!=WireRevision || (opcode!=81 && data[offset+23]!=0 && (opcode!=83 || data[offset+22]!=255 || data[offset+23]!=1))) return false;
			// The 16-bit payload length at offset+20 sets the total to 40 plus the payload, so a
			// 31-byte payload means exactly 71 bytes.
			int payload=BitConverter.ToUInt16(data,offset+20);
			if(payload>MaxPickupStateBytes) return false;
			return length==40+payload;
		}
		private static bool IsCompleteSimpleSellPickup(byte[] data,int offset,int length,byte revision)
		{
			// Requires 40 header bytes, a payload of at least 31 bytes, then an 8-byte trailer,
			// giving a minimum of 79. The trailer holds a nonzero 32-bit value and a finite float
			// between 0 and 1.
			if(length<79 || revision!=WireRevision || data[offset+22]!=0 || data[offset+23]!=0) return false;
			int payload=BitConverter.ToUInt16(data,offset+20);
			if(payload<31 || payload>MaxPickupStateBytes || length!=40+payload+8 || BitConverter.ToUInt32(data,offset+40+payload)==0) return false;
			float damage=BitConverter.ToSingle(data,offset+40+payload+4);
			return IsFinite(damage) && damage>=0f && damage<=1f;
		}
		/// <summary>
		/// The count byte acts as a kind, and the positive 32-bit value at offset+8 is required for
		/// every kind. Kinds 1 and 3 are 24 bytes, with an outcome of exactly 1 for kind 1 and 1 to
		/// 3 for kind 3. Kind 2 is 40 bytes with an outcome of 1 to 3, fixed bytes at 24 and 25,
		/// finite floats at 16 and 20, and a float at 28 exactly 1, 2 or 3.
		/// </summary>
		private static bool IsCompleteSimpleSellControl(byte[] data,int offset,int length,int kind,byte revision)
		{
			if(length<24 || revision!=WireRevision || BitConverter.ToInt32(data,offset+8)<=0) return false;
			uint outcome=BitConverter.ToUInt32(data,offset+12);
			if(kind==1) return length==24 && outcome==1u;
			if(kind==3) return length==24 && outcome>0u && outcome<=3u;
			if(kind!=2 || length!=40 || outcome==0u || outcome>3u || data[offset+24]!=5 || data[offset+25]!=16) return false;
			for(int sample=0;sample<2;sample++) if(!IsFinite(BitConverter.ToSingle(data,offset+16+sample*4))) return false;
			float damage=BitConverter.ToSingle(data,offset+28);
			return damage==1f || damage==2f || damage==3f;
		}
	}
}
