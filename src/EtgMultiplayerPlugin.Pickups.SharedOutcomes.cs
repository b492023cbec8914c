/*
 * Keeps ground pickups consistent between a host and its clients and decides who ends up with each
 * one. The host turns client drop requests into shared pickups, answers each request with a
 * receipt, republishes every tracked pickup on a timer and resends each claim outcome until every
 * slotted peer acknowledges it. Clients hold incoming spawn packets until they can be created.
 * They turn removal packets into PickupOutcome records, retried from a fast deferred queue and a
 * slower recovery queue, and acknowledge a grant to the host only once a recovery journal contains
 * it. A client's dropped item waits in pendingDrops for the host's receipt; if the local game took
 * the item back in the meantime, a retract is sent and resent until the host's removal for that id
 * arrives.
 */
using BepInEx;
using HarmonyLib;
using Dungeonator;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Spawns a tracked ground copy of a pickup for a given owner (Guid.Empty for a public one)
        /// and returns null when host capacity is exhausted, the item id is unknown, its kind
        /// disagrees with state.kind, or the spawn yields no PickupObject. Mastery-token failures
        /// are logged separately so a missing boss reward can be traced.
        /// </summary>
        private NetPickup CreateOwnedSharedPickup(int id, PickupState state, Vector2 position, Guid owner) {
            if (!HasHostPickupCapacity(1)) {
                return null;
            }
            PickupObject source = PickupObjectDatabase.GetById(state.pickupId);
            bool masteryToken = GameManager.HasInstance && GameManager.Instance.Dungeon != null && state.pickupId == GameManager.Instance.Dungeon.BossMasteryTokenItemId;
            if (source == null || EquipmentKind(source) != state.kind) {
                if (masteryToken) {
                    LogBoth(string.Concat(new object[] {
                        "V3B-DROP branch=source id=", state.pickupId,
                        " source=", source != null,
                        " kind=", state.kind,
                        " actual=", source != null ? EquipmentKind(source) : -1,
                        " hosting=", hosting }));
                }
                return null;
            }

            DebrisObject debris;
            // The flag is raised only for the duration of the spawn, and the finally block lowers
            // it even if instantiation throws, so other code reading spawningSharedPickup sees it
            // set only while this method creates the object.
            spawningSharedPickup = true;
            try {
                if (source is Gun) {
                    // Guns are instantiated and then dropped so that their state (ammo and
                    // similar) is applied before DropGun wraps them in debris. Other items go
                    // through LootEngine and get their state applied after spawning.
                    Gun gun = UnityEngine.Object.Instantiate(source.gameObject, (Vector3)position, Quaternion.identity).GetComponent<Gun>();
                    gun.gameObject.SetActive(true);
                    ApplyPickupState(gun, state, false, false);
                    debris = gun.DropGun(0f);
                } else {
                    debris = LootEngine.SpawnItem(source.gameObject, (Vector3)position, Vector2.zero, 0f, false, false, true);
                }
            } finally {
                spawningSharedPickup = false;
            }

            PickupObject pickup = debris != null ? debris.GetComponentInChildren<PickupObject>() : null;
            if (pickup == null) {
                if (masteryToken) {
                    LogBoth(string.Concat(new object[] {
                        "V3B-DROP branch=debris id=", state.pickupId,
                        " debris=", debris != null,
                        " hosting=", hosting,
                        " pos=", position }));
                }
                return null;
            }
            if (!(pickup is Gun)) {
                ApplyPickupState(pickup, state, false, false);
            }

            NetPickup entry = new NetPickup();
            entry.netId = id;
            entry.pickupObjectId = state.pickupId;
            entry.pickup = pickup;
            entry.debris = debris;
            entry.state = state;
            entry.owner = owner;
            entry.position = position;
            // Moving debris still has to settle, so its final position is fixed in the OnGrounded
            // handler. Static debris is aligned immediately further down.
            entry.pendingGroundAlignment = !debris.Static;
            debris.OnGrounded += (DebrisObject grounded) => {
                // Clients and not-yet-aligned entries snap to the authoritative position. An
                // already-aligned host entry instead adopts wherever the pickup came to rest,
                // which then becomes the position that is published. Items being sold are left
                // alone.
                if (IsClient || entry.pendingGroundAlignment) {
                    AlignSharedPickup(entry);
                } else if (entry.pickup != null && !entry.pickup.IsBeingSold) {
                    entry.position = (Vector2)entry.pickup.transform.position;
                }
                entry.pendingGroundAlignment = false;
                // A non-null hiddenDropRenderers marks a host-side drop that HandlePickupDrop hid
                // for selling; once it lands, its interaction is detached so nobody can pick it
                // up.
                if (entry.hiddenDropRenderers != null) {
                    DetachPickupInteraction(entry.pickup);
                }
            };
            TrackPickup(entry);

            // In secret rooms the client's own level generation may already have placed the same
            // item, so the spawn is recorded and any pre-placed copy of that item id near the
            // position is cleaned up.
            if (IsClient && GameManager.HasInstance && GameManager.Instance.Dungeon != null && GameManager.Instance.Dungeon.data != null) {
                RoomHandler room = position.GetAbsoluteRoom();
                if (IsSecretRoom(room)) {
                    RecordClientSecretRoomSpawn(position, state.pickupId);
                    CleanupClientSecretRoomPrePlacedDuplicates(position, state.pickupId, pickup, null, null);
                }
            }
            if (debris.Static) {
                AlignSharedPickup(entry);
            }
            LogBoth(string.Concat(new object[] {
                "PICKUP-CREATE net=", id,
                " item=", state.pickupId,
                " owner=", owner,
                " client=", IsClient,
                " floor=", IsClient ? myFloor : hostFloorCounter }));
            if (masteryToken) {
                LogBoth(string.Concat(new object[] {
                    "V3B-CREATED netId=", id,
                    " id=", state.pickupId,
                    " owner=", owner,
                    " hosting=", hosting,
                    " tracked=", netPickupsById.ContainsKey(id) }));
            }
            return entry;
        }

        /// <summary>
        /// Moves the whole debris root by the gap between the pickup's current and target
        /// positions; the offset is measured on the pickup because it can sit below the debris in
        /// the hierarchy. For example, target (10,5) with the pickup at (9.5,5.25) shifts the
        /// debris by (0.5,-0.25). Velocity is then cleared and the position, physics body and
        /// sprite depth are reinitialised so the object does not drift or draw at the old depth.
        /// </summary>
        private static void AlignSharedPickup(NetPickup entry) {
            if (entry.pickup == null || entry.debris == null || entry.pickup.IsBeingSold) {
                return;
            }
            Vector2 offset = entry.position - (Vector2)entry.pickup.transform.position;
            entry.debris.transform.position += (Vector3)offset;
            entry.debris.ClearVelocity();
            entry.debris.ForceReinitializePosition();
            if (entry.debris.specRigidbody != null) {
                entry.debris.specRigidbody.Reinitialize();
            }
            if (entry.pickup.sprite != null) {
                entry.pickup.sprite.UpdateZDepth();
            }
        }

        /// <summary>
        /// Client handler for a pickup definition from the host. It ignores ids that already have
        /// an outcome, a finished grant or a pending sell removal, so a late spawn cannot revive an
        /// item that is already gone.
        /// </summary>
        private void HandlePickupSpawn(byte[] packet) {
            int netId;
            Vector2 position;
            PickupState state = ReadPickupMessage(packet, out netId, out position);
            if (state == null || pickupOutcomes.ContainsKey(netId) || completedPickupGrants.Contains(netId) || sellPickupRemovals.ContainsKey(netId)) {
                return;
            }
            // Bytes 24 onward carry the owner; Guid.Empty means the pickup is public.
            Guid owner = ReadParticipantId(packet, 24);
            // Logs each net id only once, and stops logging new ids after 512 have been recorded.
            if (pickupDefinitionsLogged.Count < 512 && pickupDefinitionsLogged.Add(netId)) {
                LogBoth(string.Concat(new object[] {
                    "PICKUP-RX net=", netId,
                    " item=", state.pickupId,
                    " owner=", owner,
                    " eligible=", owner == Guid.Empty || owner == participantId,
                    " floor=", myFloor }));
            }
            // A pickup owned by another participant is never created locally.
            if (owner != Guid.Empty && owner != participantId) {
                return;
            }
            // Once an id has been seen as public, any later owned copy of that id is stale and is
            // ignored, so a published item cannot turn private again.
            if (owner != Guid.Empty && publishedPickupIds.Contains(netId)) {
                return;
            }
            if (owner == Guid.Empty) {
                publishedPickupIds.Add(netId);
            }

            NetPickup existing;
            if (netPickupsById.TryGetValue(netId, out existing)) {
                // An existing entry is only updated when both the item id and the pedestal variant
                // (byte 23) still match. A mismatch is treated as a different object and ignored.
                if (existing.pickupObjectId != state.pickupId || existing.pedestalVariant != packet[23]) {
                    return;
                }
                // An owned entry that is now published as public is made visible here. Because
                // owners then differ, the following check returns before the position is touched.
                if (owner == Guid.Empty && existing.owner != Guid.Empty) {
                    ShowPublishedPickup(existing);
                }
                if (existing.owner != owner) {
                    return;
                }
                // Cell-key items keep their local position and are never moved by host updates.
                if (existing.pickup is NPCCellKeyItem) {
                    return;
                }
                existing.position = position;
                // Pedestal pickups are positioned by their pedestal view, and moving debris is
                // aligned when it lands, so only static ground debris is realigned here.
                if (existing.pedestalVariant != 0) {
                    return;
                }
                if (existing.debris != null && existing.debris.Static) {
                    AlignSharedPickup(existing);
                }
                return;
            }

            // New ids are capped at 512 queued spawns and get a 12-second retry deadline on first
            // arrival only. A later packet for an id already queued just replaces the stored
            // bytes, so the newest definition wins without extending the deadline.
            if (!pendingPickupSpawns.ContainsKey(netId)) {
                if (pendingPickupSpawns.Count >= 512) {
                    return;
                }
                pickupSpawnRetryAt[netId] = new PickupWait { until = Time.unscaledTime + 12f };
            }
            pendingPickupSpawns[netId] = packet;
        }

        /// <summary>
        /// Client handler for the host's decision on a pickup. Byte 22 is the winning slot: 0–3 is
        /// a player, 255 means nobody (the item was retracted or removed). Any other value is
        /// rejected.
        /// </summary>
        private void HandlePickupRemove(byte[] packet) {
            int netId;
            Vector2 position;
            PickupState state = ReadPickupMessage(packet, out netId, out position);
            if (state == null || packet[22] > 3 && packet[22] != 255) {
                return;
            }
            // The grant is already done. If its acknowledgement is still waiting for the recovery
            // journal, the journal is nudged; otherwise the host apparently missed the earlier ack
            // (control 85), so it is sent again.
            if (completedPickupGrants.Contains(netId)) {
                if (pendingRecoveryPickupAcks.Contains(netId)) {
                    MarkClientRecoveryDirty();
                    return;
                }
                SendRunPacket(BuildPickupControl(85, netId), manualPeer);
                return;
            }
            if (pickupOutcomes.ContainsKey(netId)) {
                return;
            }
            // Outcomes and sell removals share one budget: new work is refused at 1024 pending
            // entries, or when adding it to the completed-grant journal would reach
            // PickupGrantJournalCapacity. An id already waiting as a sell removal is exempt
            // because it is already counted.
            int pending = pickupOutcomes.Count + sellPickupRemovals.Count;
            if (!sellPickupRemovals.ContainsKey(netId)) {
                if (pending >= 1024 || completedPickupGrants.Count + pending >= PickupGrantJournalCapacity) {
                    return;
                }
            }
            // A removal that has to wait for a sell sequence is parked by DeferSellPickupRemoval
            // and handled on a later pass. Otherwise any parked copy is dropped before the outcome
            // is built.
            if (DeferSellPickupRemoval(netId, packet)) {
                return;
            }
            sellPickupRemovals.Remove(netId);

            PickupOutcome outcome = new PickupOutcome();
            outcome.state = state;
            outcome.winner = ReadParticipantId(packet, 24);
            outcome.slot = packet[22];
            outcome.packet = packet;
            // A decided pickup must never be spawned later, so it is removed from the spawn queue
            // and its retry timer is cleared.
            pendingPickupSpawns.Remove(netId);
            pickupSpawnRetryAt.Remove(netId);
            LogBoth(string.Concat(new object[] {
                "PICKUP-OUTCOME net=", netId,
                " item=", state.pickupId,
                " winner=", outcome.slot,
                " mine=", outcome.winner == participantId,
                " floor=", myFloor }));
            // A removal for this id confirms any retract this client was still resending for it.
            RemovePendingRetract(netId);

            NetPickup local;
            // The local ground object is unregistered but kept on the outcome.
            // FinishClientPickupOutcome later either consumes it as the granted item or destroys
            // it.
            if (netPickupsById.TryGetValue(netId, out local)) {
                outcome.localPickup = local.pickup;
                UnregisterPickup(local, true);
            }
            pickupOutcomes[netId] = outcome;
            EnqueueDeferredPickupOutcome(netId, outcome);
        }

        /// <summary>
        /// Drops every pending drop whose retract targets this net id and counts them as confirmed.
        /// The dictionary is copied to a scratch list first because entries cannot be removed while
        /// it is being enumerated.
        /// </summary>
        private void RemovePendingRetract(int netId) {
            if (netId <= 0 || pendingDrops.Count == 0) {
                return;
            }
            int removed = 0;
            scratchPendingRetracts.Clear();
            foreach (KeyValuePair<int, PendingDrop> pair in pendingDrops) {
                scratchPendingRetracts.Add(pair);
            }
            foreach (KeyValuePair<int, PendingDrop> pair in scratchPendingRetracts) {
                if (pair.Value.retractNetId == netId) {
                    pendingDrops.Remove(pair.Key);
                    removed++;
                }
            }
            if (removed > 0) {
                pickupRetractConfirmed += removed;
            }
        }

        /// <summary>
        /// Resends due retracts every half second. HandlePickupDropAck counts its first send as
        /// attempt 1, so attempts 2 and 3 are resends, and the next due check abandons the drop:
        /// three sends in all. After that the host's copy is left in place.
        /// </summary>
        private void TickPendingDropRetracts() {
            if (pendingDrops.Count == 0) {
                return;
            }
            scratchPendingRetracts.Clear();
            foreach (KeyValuePair<int, PendingDrop> pair in pendingDrops) {
                scratchPendingRetracts.Add(pair);
            }
            foreach (KeyValuePair<int, PendingDrop> pair in scratchPendingRetracts) {
                PendingDrop drop = pair.Value;
                if (drop.retractNetId <= 0 || Time.unscaledTime < drop.retractAt) {
                    continue;
                }
                if (drop.retractAttempts >= 3) {
                    pickupRetractTimeouts++;
                    LogBoth(string.Concat(new object[] {
                        "Pickup retract gave up net=", drop.retractNetId,
                        " operation=", pair.Key,
                        " attempts=", drop.retractAttempts,
                        " (host copy stays until teardown)" }));
                    pendingDrops.Remove(pair.Key);
                } else {
                    drop.retractAttempts++;
                    drop.retractAt = Time.unscaledTime + 0.5f;
                    pickupRetractResends++;
                    SendPickupRetract(drop.retractNetId, pair.Key);
                }
            }
        }

        /// <summary>
        /// Gives a new outcome its first retry 0.35 s from now and a 12-second window in the
        /// deferred queue before it moves to recovery. The deferred queue's high-water mark is
        /// tracked for diagnostics.
        /// </summary>
        private void EnqueueDeferredPickupOutcome(int id, PickupOutcome outcome) {
            float now = Time.unscaledTime;
            outcome.retryAt = now + 0.35f;
            outcome.retryUntil = now + 12f;
            QueuePickupOutcome(new KeyValuePair<int, PickupOutcome>(id, outcome), now, false);
            pickupOutcomesDeferred++;
            if (deferredPickupOutcomes.Count > pickupOutcomeDeferPeak) {
                pickupOutcomeDeferPeak = deferredPickupOutcomes.Count;
            }
        }

        /// <summary>
        /// The deferred queue holds at most 64 entries. Overflow, and anything flagged as recovery,
        /// goes to the recovery queue with a flat one-second retry, which overrides any backoff set
        /// by the caller.
        /// </summary>
        private void QueuePickupOutcome(KeyValuePair<int, PickupOutcome> pair, float now, bool recovery) {
            if (recovery || deferredPickupOutcomes.Count >= 64) {
                pair.Value.retryAt = now + 1f;
                pickupOutcomeRecovery.Enqueue(pair);
                return;
            }
            deferredPickupOutcomes.Enqueue(pair);
        }

        /// <summary>
        /// Runs up to budget outcome attempts. Deferred entries are examined at most as many times
        /// as the queue held at the start, so entries re-queued during this call are not seen
        /// again. Recovery entries are taken only when the head of that queue is due, and at most
        /// budget of them are dequeued.
        /// </summary>
        private void DrainDeferredPickupOutcomes(int budget) {
            float now = Time.unscaledTime;
            int deferredLeft = deferredPickupOutcomes.Count;
            int recoveryLeft = budget;
            while (budget > 0) {
                bool hasDeferred = deferredLeft > 0 && deferredPickupOutcomes.Count > 0;
                bool takeRecovery = recoveryLeft > 0 && pickupOutcomeRecovery.Count > 0 && pickupOutcomeRecovery.Peek().Value.retryAt <= now;
                if (!hasDeferred && !takeRecovery) {
                    return;
                }
                // When both queues have work, pickupOutcomeRecoveryTurn alternates between them so
                // neither starves. With only one queue ready, that queue is used.
                takeRecovery &= !hasDeferred || pickupOutcomeRecoveryTurn;

                KeyValuePair<int, PickupOutcome> pair;
                if (takeRecovery) {
                    pair = pickupOutcomeRecovery.Dequeue();
                    recoveryLeft--;
                } else {
                    pair = deferredPickupOutcomes.Dequeue();
                    deferredLeft--;
                }

                if (completedPickupGrants.Contains(pair.Key)) {
                    continue;
                }
                // A deferred entry past its 12-second window is handed to the recovery queue
                // instead of being tried.
                if (!takeRecovery && now >= pair.Value.retryUntil) {
                    QueuePickupOutcome(pair, now, true);
                    continue;
                }
                // Entries that are not yet due go back to the end of the deferred queue without
                // using any budget.
                if (now < pair.Value.retryAt) {
                    deferredPickupOutcomes.Enqueue(pair);
                    continue;
                }

                budget--;
                pickupOutcomeRecoveryTurn = !takeRecovery;
                // The scene counter is read before the attempt so that an outcome that lived
                // through a scene change is sent to the slower recovery queue.
                int sceneAtStart = pickupOutcomeScene;
                try {
                    FinishClientPickupOutcome(pair.Key, pair.Value);
                } finally {
                    // If the attempt neither completed the grant nor replaced the outcome, it is
                    // scheduled again with a doubled delay clamped to 0.35–0.7 s: 0.35 becomes 0.7
                    // and stays there, and anything below 0.175 becomes 0.35. Because this runs in
                    // finally, an exception during the attempt still re-queues the outcome.
                    PickupOutcome current;
                    if (!completedPickupGrants.Contains(pair.Key) && pickupOutcomes.TryGetValue(pair.Key, out current) && ReferenceEquals(current, pair.Value)) {
                        float retryNow = Time.unscaledTime;
                        current.retryDelay = Math.Min(0.7f, Math.Max(0.35f, current.retryDelay * 2f));
                        current.retryAt = retryNow + current.retryDelay;
                        QueuePickupOutcome(pair, retryNow, takeRecovery || sceneAtStart != pickupOutcomeScene);
                        int waiting = deferredPickupOutcomes.Count + pickupOutcomeRecovery.Count;
                        if (waiting > pickupOutcomeWaitPeak) {
                            pickupOutcomeWaitPeak = waiting;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies one outcome locally. It either grants the item to the local player, destroys the
        /// leftover ground copy, or returns early to wait. Returning without marking the grant
        /// complete is what makes the drain loop retry.
        /// </summary>
        private void FinishClientPickupOutcome(int id, PickupOutcome outcome) {
            if (completedPickupGrants.Contains(id)) {
                return;
            }
            bool mine = outcome.slot <= 3 && outcome.winner == participantId && participantId != Guid.Empty;
            // For the jail key, extra[0] holds the floor it belongs to. A key won for a floor this
            // client has not reached yet waits. A key from an earlier floor is treated as lost and
            // its copy is destroyed.
            if (outcome.state.pickupId == NpcJailKeyId) {
                int keyFloor = (int)outcome.state.extra[0];
                if (mine && keyFloor > myFloor) {
                    return;
                }
                if (keyFloor < myFloor) {
                    mine = false;
                }
            }

            bool granted = false;
            if (mine) {
                // Granting is postponed while the local player is not ready, has no slot, is
                // downed or is in settlement, so the item is not given to a player who cannot hold
                // it.
                if (!LocalVitalsReady() || mySlot == 0 || localDowned || settlementPending || settlementFinalized) {
                    pickupOutcomeWaits++;
                    return;
                }
                granted = TryAcquireSharedPickup(outcome.state, outcome.localPickup, GameManager.Instance.PrimaryPlayer);
                if (!granted) {
                    PickupAcquisition acquisition;
                    // A failed acquisition keeps waiting unless it was recorded as rejected. A
                    // rejected one finishes without a grant, and its ground copy is removed only
                    // if an attempt was actually made.
                    if (!pickupAcquisitions.TryGetValue(outcome.state, out acquisition) || !acquisition.rejected) {
                        pickupOutcomeWaits++;
                        return;
                    }
                    if (acquisition.attempted) {
                        DestroyGroundPickup(outcome.localPickup, "outcome-teardown");
                    }
                }
            } else {
                DestroyGroundPickup(outcome.localPickup, "claim-lost");
            }

            PickupOutcome current;
            // Only the outcome object still stored for this id may be completed. If a newer
            // outcome has replaced it meanwhile, completion is left to the newer one.
            if (!pickupOutcomes.TryGetValue(id, out current) || !ReferenceEquals(current, outcome)) {
                return;
            }
            outcome.localPickup = null;
            completedPickupGrants.Add(id);
            pickupAcquisitions.Remove(outcome.state);
            LogBoth(string.Concat(new object[] {
                "PICKUP-FINISH net=", id,
                " item=", outcome.state.pickupId,
                " granted=", granted,
                " floor=", myFloor }));
            // The host is not told yet. The id waits in pendingRecoveryPickupAcks until
            // AcknowledgeDurablePickupGrants sees it in a saved recovery journal.
            pendingRecoveryPickupAcks.Add(id);
            MarkClientRecoveryDirty();
        }

        /// <summary>
        /// Once a recovery journal lists a grant that was waiting, the outcome is dropped and
        /// control 85 is sent to the host. Grants the journal does not contain yet stay pending.
        /// </summary>
        private void AcknowledgeDurablePickupGrants(ClientRecoveryJournal journal) {
            if (pendingRecoveryPickupAcks.Count == 0) {
                return;
            }
            foreach (int grant in journal.grants) {
                if (pendingRecoveryPickupAcks.Remove(grant)) {
                    pickupOutcomes.Remove(grant);
                    SendRunPacket(BuildPickupControl(85, grant), manualPeer);
                }
            }
        }

        private void CountMasteryTokenPickup(PlayerController player, PickupState state) {
            if (player == null || state == null || !GameManager.HasInstance || GameManager.Instance.Dungeon == null) {
                return;
            }
            if (state.pickupId != GameManager.Instance.Dungeon.BossMasteryTokenItemId) {
                return;
            }
            masteryTokensCounted++;
            LogBoth("Master Round picked up: generated run record=" + player.MasteryTokensCollectedThisRun);
        }

        /// <summary>
        /// Consumables (kind 4) go through their own path. For equipment on a client, an earlier
        /// acquisition from this session that was consumed, is idle, is no longer current and still
        /// belongs to the same player and inventory is rebound to the current floor, dungeon and
        /// generation before the equipment grant is tried.
        /// </summary>
        private bool TryAcquireSharedPickup(PickupState state, PickupObject pickup, PlayerController player) {
            if (player == null || player.inventory == null) {
                return false;
            }
            if (state.kind == 4) {
                return TryAcquireWorldConsumable(state, pickup, player);
            }
            PickupAcquisition acquisition;
            if (IsClient && pickupAcquisitions.TryGetValue(state, out acquisition)
                && acquisition.consumed && !acquisition.busy && acquisition.epoch == sessionEpoch
                && !PickupAcquisitionCurrent(acquisition)
                && ReferenceEquals(acquisition.player, player)
                && ReferenceEquals(acquisition.inventory, player.inventory)
                && GameManager.HasInstance && GameManager.Instance.Dungeon != null
                && PickupAcquisitionOwned(acquisition)) {
                acquisition.floor = myFloor;
                acquisition.dungeon = GameManager.Instance.Dungeon;
                acquisition.generation = pickupAcquisitionGeneration;
            }
            return TryAcquireSharedEquipment(state, pickup, player);
        }

        /// <summary>
        /// Host handler for a client's ack of an outcome (net id at offset 8). Only the first ack
        /// from each slotted participant counts, and it clears the capacity-blocked flag so new
        /// outcomes can be issued.
        /// </summary>
        private void HandlePickupAck(byte[] packet, PeerHandle source) {
            Peer peer;
            PickupOutcome outcome;
            if (peers.TryGetValue(source, out peer) && peer.assignedSlot > 0
                && pickupOutcomes.TryGetValue(BitConverter.ToInt32(packet, 8), out outcome)
                && outcome.acknowledged.Add(peer.participantId)) {
                pickupOutcomeCapacityBlocked = false;
            }
        }

        /// <summary>
        /// Host handler for a client dropping an item. Every answered request records a receipt in
        /// a per-participant window, so a repeated operation id gets the same net id back instead
        /// of spawning a second copy.
        /// </summary>
        private void HandlePickupDrop(byte[] packet, PeerHandle source) {
            Peer peer;
            if (!hosting || IsClient || !peers.TryGetValue(source, out peer) || peer.assignedSlot <= 0) {
                return;
            }
            int operation;
            Vector2 position;
            PickupState state = ReadPickupMessage(packet, out operation, out position);
            if (state == null || operation == int.MaxValue) {
                return;
            }

            DropReceiptWindow window;
            if (!dropReceiptWindows.TryGetValue(peer.participantId, out window)) {
                // At most 64 participants get a receipt window. Requests from a 65th participant
                // are answered with net id 0, which the client treats as a rejection.
                if (dropReceiptWindows.Count == 64) {
                    SendPickupDropReceipt(operation, 0, source);
                    return;
                }
                window = new DropReceiptWindow();
                dropReceiptWindows.Add(peer.participantId, window);
            }
            // Operations 512 or more below the highest one seen are too old for the window and are
            // dropped without a reply.
            if (operation <= window.highest - 512) {
                return;
            }
            int netId;
            if (window.TryGet(operation, out netId)) {
                peer.lastDropOperation = Math.Max(peer.lastDropOperation, window.highest);
                SendPickupDropReceipt(operation, netId, source);
                return;
            }

            bool heartStorage = IsHeartStorageDrop(state);
            ulong storageKey = 0ul;
            int paidNetId = -1;
            // A heart-storage drop is accepted only if its paid id (extra[1]) was registered for
            // this slot, keyed as slot << 32 | paid id; for example slot 2 and paid id 7 give
            // 0x200000007. A stored net id of 0 or more is returned as is, so only the first
            // request for a payment can create a pickup.
            if (heartStorage) {
                if (!HeartStorageOn()) {
                    return;
                }
                uint paidId = (uint)(int)state.extra[1];
                storageKey = ((ulong)(byte)peer.assignedSlot << 32) | paidId;
                if (!heartStoragePaidDrops.TryGetValue(storageKey, out paidNetId)) {
                    return;
                }
            }
            if (!CanCreateEnemyDummies() && hostCheckpointBarrier == null) {
                return;
            }

            PickupObject source0 = PickupObjectDatabase.GetById(state.pickupId);
            // The drop must name a known item of the stated kind, carry flag bit 1 (or be a
            // heart-storage health pickup), match the host's floor counter at bytes 5–6, and land
            // on a valid floor cell or a pit with falling prevented.
            bool valid = source0 != null && EquipmentKind(source0) == state.kind
                && ((state.flags & 1) != 0 || heartStorage && source0 is HealthPickup)
                && BitConverter.ToUInt16(packet, 5) == hostFloorCounter;
            DungeonData data = GameManager.Instance.Dungeon.data;
            int cellX = Mathf.FloorToInt(position.x);
            int cellY = Mathf.FloorToInt(position.y);
            valid &= data.CheckInBoundsAndValid(cellX, cellY)
                && (data[cellX, cellY].type == CellType.FLOOR || data[cellX, cellY].type == CellType.PIT && data[cellX, cellY].fallingPrevented);

            NetPickup created = null;
            if (heartStorage && paidNetId >= 0) {
                netId = paidNetId;
            } else if (valid && HasHostPickupCapacity(1)) {
                // The id counter only advances when a creation is attempted. A failed creation
                // replies with 0 and burns the id.
                int newId = nextPickupNetId++;
                created = CreateOwnedSharedPickup(newId, state, position, peer.participantId);
                netId = created != null ? newId : 0;
            } else {
                netId = 0;
            }
            if (heartStorage) {
                heartStoragePaidDrops[storageKey] = netId;
            }
            window.Record(operation, netId);
            peer.lastDropOperation = Math.Max(peer.lastDropOperation, window.highest);

            if (created != null) {
                // Sellable equipment (kinds 1–3) dropped by a player is hidden: its pickup
                // component is disabled, a gun's minimap icon is removed, and every renderer that
                // was enabled is switched off and remembered, while the root stays active so the
                // sell cell can process it.
                if (!heartStorage && created.pickup.CanBeSold && state.kind >= 1 && state.kind <= 3) {
                    GameObject root = created.debris != null ? created.debris.gameObject : created.pickup.gameObject;
                    created.pickup.enabled = false;
                    Gun gun = created.pickup as Gun;
                    if (gun != null) {
                        gun.GetRidOfMinimapIcon();
                    }
                    created.hiddenDropRenderers = new List<Renderer>();
                    foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) {
                        if (renderer.enabled) {
                            created.hiddenDropRenderers.Add(renderer);
                            renderer.enabled = false;
                        }
                    }
                    root.SetActive(true);
                }
                // If a sell cell exists on the level, the created pickup is offered to it for sale
                // before the definition is published.
                GameObject sellCellObject = GameObject.FindGameObjectWithTag("SellCellController");
                SellCellController sellCell = sellCellObject != null ? sellCellObject.GetComponent<SellCellController>() : null;
                if (sellCell != null) {
                    sellCell.AttemptSellItem(created.pickup);
                }
                PublishPickupDefinition(created);
            }
            SendPickupDropReceipt(operation, netId, source);
        }

        /// <summary>
        /// Control 86 carries the operation id in the header and the resulting net id at offset 12,
        /// where 0 means rejected.
        /// </summary>
        private void SendPickupDropReceipt(int operation, int netId, PeerHandle source) {
            byte[] packet = BuildPickupControl(86, operation);
            Array.Copy(BitConverter.GetBytes(netId), 0, packet, 12, 4);
            SendRunPacket(packet, source);
        }

        /// <summary>
        /// Client handler for a drop receipt. Receipts for unknown operations, or for drops already
        /// being retracted, are ignored.
        /// </summary>
        private void HandlePickupDropAck(byte[] packet) {
            int operation = BitConverter.ToInt32(packet, 8);
            PendingDrop drop;
            if (!pendingDrops.TryGetValue(operation, out drop) || drop.retractNetId > 0) {
                return;
            }
            if (BitConverter.ToInt32(packet, 12) <= 0) {
                drop.rejected = true;
                return;
            }
            // If the local game took the escrowed item back before the receipt arrived, the host's
            // new copy has to go. A retract is sent now and TickPendingDropRetracts resends it.
            if (LocalGameReclaimed(drop.escrow.pickup)) {
                dropAckKeptLocal++;
                int netId = BitConverter.ToInt32(packet, 12);
                drop.retractNetId = netId;
                drop.retractAttempts = 1;
                drop.retractAt = Time.unscaledTime + 0.5f;
                SendPickupRetract(netId, operation);
                return;
            }
            // Otherwise the host copy now stands for the item, so the local escrow copy is
            // destroyed and the drop is forgotten.
            DestroyGroundPickup(drop.escrow.pickup, "pending-cancel");
            pendingDrops.Remove(operation);
            MarkClientRecoveryDirty();
        }

        /// <summary>
        /// Host handler for a retract. The net id has to match the receipt recorded for this
        /// participant's operation, so a client can only retract pickups created from its own
        /// drops. Already-claimed entries are left alone.
        /// </summary>
        private void HandlePickupRetract(byte[] packet, PeerHandle source) {
            Peer peer;
            if (!hosting || IsClient || !peers.TryGetValue(source, out peer) || peer.assignedSlot <= 0) {
                return;
            }
            int netId = BitConverter.ToInt32(packet, 8);
            int operation = BitConverter.ToInt32(packet, 12);
            if (netId <= 0 || operation <= 0) {
                return;
            }
            DropReceiptWindow window;
            int recorded;
            if (!dropReceiptWindows.TryGetValue(peer.participantId, out window) || !window.TryGet(operation, out recorded) || recorded != netId) {
                pickupRetractRejected++;
                return;
            }
            NetPickup entry;
            if (!netPickupsById.TryGetValue(netId, out entry)) {
                pickupRetractMissing++;
                return;
            }
            if (entry.claimed) {
                return;
            }
            pickupRetracted++;
            // Slot 255 commits the entry with no winner. When the removal for this id reaches the
            // client, HandlePickupRemove stops its retract resends.
            CommitHostPickup(entry, 255);
            LogBoth(string.Concat(new object[] { "Pickup retracted ", netId, " by slot ", peer.assignedSlot, " operation=", operation }));
        }

        private void SendPickupRetract(int netId, int operation) {
            if (netId <= 0 || operation <= 0) {
                return;
            }
            byte[] packet = BuildPickupControl(90, netId);
            Array.Copy(BitConverter.GetBytes(operation), 0, packet, 12, 4);
            dropRetractsSent++;
            SendRunPacket(packet, manualPeer);
        }

        /// <summary>
        /// The host refused a claim, so the pending flag is cleared and the pickup is returned to
        /// the unassigned interactables, without duplicates, so the player can try again.
        /// </summary>
        private void HandlePickupReject(byte[] packet) {
            NetPickup entry;
            if (netPickupsById.TryGetValue(BitConverter.ToInt32(packet, 8), out entry)) {
                entry.pendingClaim = false;
                IPlayerInteractable interactable = entry.pickup as IPlayerInteractable;
                if (interactable != null && !RoomHandler.unassignedInteractableObjects.Contains(interactable)) {
                    RoomHandler.unassignedInteractableObjects.Add(interactable);
                }
            }
        }

        /// <summary>
        /// Per-frame driver. NPC reward delivery runs even before the session starts. After that,
        /// clients run their retry loops while the host republishes pickups and resends outcomes.
        /// </summary>
        private void TickSharedPickups(float dt) {
            TickNpcRewardDelivery();
            if (!sessionStarted) {
                return;
            }
            TickPedestalViews();

            // Local drops whose pickup or debris has been destroyed are pruned, using a snapshot
            // because the dictionary is modified during the pass.
            scratchLocalDropSnapshot.Clear();
            foreach (KeyValuePair<int, LocalDrop> pair in pendingLocalDrops) {
                scratchLocalDropSnapshot.Add(pair);
            }
            foreach (KeyValuePair<int, LocalDrop> pair in scratchLocalDropSnapshot) {
                if (pair.Value.pickup == null || pair.Value.debris == null) {
                    pendingLocalDrops.Remove(pair.Key);
                }
            }

            if (IsClient) {
                if (verboseLogs && pendingPickupSpawns.Count > 0 && Time.unscaledTime - pickupDiagAt > 1f) {
                    pickupDiagAt = Time.unscaledTime;
                    LogBoth(string.Concat(new object[] {
                        "V3B-TICK pending=", pendingPickupSpawns.Count,
                        " blocked=", ClientRecoveryBlocked,
                        " canCreate=", CanCreateEnemyDummies(),
                        " outcomes=", pickupOutcomes.Count }));
                }
                // While client recovery is blocked, no outcomes, drops, spawns, claims or shares
                // are processed.
                if (ClientRecoveryBlocked) {
                    return;
                }
                // At most two outcome attempts per frame keep the cost of granting pickups
                // bounded.
                DrainDeferredPickupOutcomes(2);
                TickPendingDropRetracts();
                TickPendingDrops();
                if (CanCreateEnemyDummies()) {
                    DrainPendingPickupSpawns();
                }
                // Claims and shares still waiting for an answer are resent every 0.35 s.
                foreach (NetPickup entry in netPickupsById.Values) {
                    if (entry.pendingClaim && Time.unscaledTime - entry.claimSentAt >= 0.35f) {
                        SendPickupClaim(entry);
                    }
                    if (entry.pendingShare && Time.unscaledTime - entry.shareSentAt >= 0.35f) {
                        SendPickupShare(entry);
                    }
                }
                return;
            }

            pickupSnapshotTimer -= dt;
            // Every 0.75 s the host commits ground pickups whose object no longer exists as won by
            // nobody, copies the resting position of each one not awaiting alignment (pedestals
            // excluded), and republishes every entry.
            if (pickupSnapshotTimer <= 0f && CanCreateEnemyDummies()) {
                pickupSnapshotTimer = 0.75f;
                scratchPickupSnapshot.Clear();
                scratchPickupSnapshot.AddRange(netPickupsById.Values);
                for (int i = 0; i < scratchPickupSnapshot.Count; i++) {
                    NetPickup entry = scratchPickupSnapshot[i];
                    if (entry.pedestalVariant == 0) {
                        if (entry.pickup == null) {
                            CommitHostPickup(entry, 255);
                            continue;
                        }
                        if (!entry.pendingGroundAlignment) {
                            entry.position = (Vector2)entry.pickup.transform.position;
                        }
                    }
                    PublishPickupDefinition(entry);
                }
                scratchPickupSnapshot.Clear();
            }

            // Outcomes are resent in a rotating window of up to 64 per frame. For example, with
            // 100 outcomes and cursor 64 the frame covers entries 64–99 and the cursor wraps to 0;
            // the next frame covers 0–63. Taking the cursor modulo the count keeps it in range
            // when outcomes are removed.
            if (pickupOutcomes.Count > 0) {
                int count = pickupOutcomes.Count;
                int start = pickupOutcomeCursor % count;
                int end = Math.Min(count, start + 64);
                int index = 0;
                foreach (PickupOutcome outcome in pickupOutcomes.Values) {
                    if (index >= end) {
                        break;
                    }
                    if (index++ < start || Time.unscaledTime < outcome.nextSend) {
                        continue;
                    }
                    outcome.nextSend = Time.unscaledTime + 0.35f;
                    foreach (Peer peer in peers.Values) {
                        // Each due outcome goes only to slotted peers whose lastRx is below 8 and
                        // that have not acknowledged it yet, at most once every 0.35 s.
                        if (peer.assignedSlot > 0 && peer.lastRx < 8f && !outcome.acknowledged.Contains(peer.participantId)) {
                            SendPickupOutcomePacket(outcome.packet, peer);
                        }
                    }
                }
                pickupOutcomeCursor = end % count;
            }
        }
    }
}
