/*
 * On a client, applies authoritative door and lock states received from the host to the local
 * dungeon, and settles the keys reserved by the local player's pending open requests.
 * HandleDoorLockState reads a packet, drops stale revisions, and queues each door's latest state
 * by id. TryApplyDoorState applies a queued state right away or on later DrainDoorStates passes,
 * with backoff, until it expires. Door objects are found through an id index that RebuildDoorIndex
 * builds over the dungeon scene and a second host scene. On the host, TickDoorSnapshots and
 * ReplayDoorLockSnapshotsTo publish non-locked doors, and locks, after a floor change or to a peer
 * that joins.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Client-only entry point for one state datagram. Rat-lock relocks and refunds are handled
        /// first, then stale revisions are filtered, then the state is recorded and applied or
        /// queued. The wire states are 0 locked, 1 open and 2 busted, matching how snapshots encode
        /// them.
        /// </summary>
        private void HandleDoorLockState(byte[] packet)
        {
            if (!IsClient || !sessionStarted || !doorLockSyncEnabled) return;
            byte doorClass, state, unlockedBy, lockMode, revision, capabilities;
            int id;
            uint txn;
            float x, y;
            // A packet that fails to parse is dropped without touching any state.
            if (!DoorLockWire.ReadState(packet, out doorClass, out state, out id, out txn, out x, out y, out unlockedBy, out lockMode, out revision, out capabilities))
                return;

            // A relock (state 0) for a rat-lock door ends here and never reaches the revision
            // tables or the queue.
            if (state == 0 && doorClass == 1 && DoorLockWire.IsRatLockMode(lockMode))
            {
                // Transaction 0 matches no request, so there is nothing to refund or relock.
                if (txn == 0) return;
                PendingDoorLockRequest ratLock;
                // The authority refused our own rat-key open request (want 1). Capability bit 1
                // means the authority allows a refund.
                if (pendingDoorRequestsByTxn.TryGetValue(txn, out ratLock) && ratLock.id == id && ratLock.want == 1)
                {
                    // TryRefundRatKey removes the request itself before it credits the key.
                    // Without the capability bit, the request is dropped with no refund.
                    if ((capabilities & 1) != 0) TryRefundRatKey(id, txn, lockMode);
                    else
                    {
                        pendingDoorRequests.Remove(ratLock);
                        pendingDoorRequestsByTxn.Remove(txn);
                        ratRefundPendingById.Remove(id);
                    }
                    doorLockStatesReceived++;
                    byte currentState;
                    // The relock runs only when the door is unknown or last known locked. A newer
                    // open that has already been recorded is not undone.
                    if (!doorStateById.TryGetValue(id, out currentState) || currentState == 0)
                        TryRelockRatDoor(id, doorClass, lockMode, new Vector2(x, y), txn, revision);
                    return;
                }
                // The relock is not ours, but a refund recorded in ratRefundPendingById by
                // TryApplyDoorState can still match this txn.
                if ((capabilities & 1) != 0) TryRefundRatKey(id, txn, lockMode);
                return;
            }

            // Another slot opened a rat door that we had paid for, so our key is returned if this
            // txn matches our request or a recorded refund.
            if (state == 1 && (capabilities & 1) != 0 && unlockedBy != LocalDoorSlot && doorClass == 1 && DoorLockWire.IsRatLockMode(lockMode))
                TryRefundRatKey(id, txn, lockMode);

            // Only the authority can return a failed general request. A stale
            // relock from an older accepted sequence must not erase a newer
            // request for the same door key.
            PendingDoorLockRequest pendingDenied;
            if (state == 0 && lockMode == 0 && txn != 0 &&
                pendingDoorRequestsByTxn.TryGetValue(txn, out pendingDenied) &&
                pendingDenied.id == id && pendingDenied.doorClass == doorClass && pendingDenied.lockMode == lockMode)
            {
                pendingDoorRequests.Remove(pendingDenied);
                pendingDoorRequestsByTxn.Remove(txn);
                // state is 0 in this branch, so the paid argument is false and the reserved key is
                // added back to KeyBullets.
                SettleDoorKey(pendingDenied, state == 1 && unlockedBy == LocalDoorSlot && (txn == 0 || txn == pendingDenied.txn));
            }

            byte current;
            // Revisions compare through DoorLockWire.IsNewerRevision, not with a plain
            // greater-than test.
            bool known = doorRevisionById.TryGetValue(id, out current);
            if (known && !DoorLockWire.IsNewerRevision(revision, current))
            {
                // Stateful datagrams can arrive duplicated or out of order.
                // The newest revision is the only actionable truth; an older
                // datagram would otherwise close and reopen the same door.
                if (revision != current || !expiredDoorStates.Contains(id) || doorStateById[id] != state || doorUnlockerById[id] != unlockedBy) return;
            }
            // Once an ordinary door (lockMode 0) opens or busts, every pending want-0 request for
            // it is settled. Its key counts as paid only if this slot opened it and the txn
            // matches, or the txn is 0.
            if (lockMode == 0 && state != 0)
            {
                for (int i = pendingDoorRequests.Count - 1; i >= 0; i--)
                {
                    var deny = pendingDoorRequests[i];
                    if (deny.id == id && deny.doorClass == doorClass && deny.lockMode == lockMode && deny.want == 0)
                    {
                        pendingDoorRequests.RemoveAt(i);
                        pendingDoorRequestsByTxn.Remove(deny.txn);
                        SettleDoorKey(deny, state == 1 && unlockedBy == LocalDoorSlot && (txn == 0 || txn == deny.txn));
                    }
                }
            }
            bool existing = pendingDoorStates.ContainsKey(id);
            // At most 64 doors are queued at once. A new door is dropped and counted, but an
            // update to a door already queued always replaces its entry.
            if (!existing && pendingDoorStates.Count >= 64)
            {
                doorLockQueueDrops++; return;
            }
            // The revision tables are updated before the apply is tried, so a duplicate of this
            // datagram is rejected even while it is still queued.
            doorRevisionById[id] = revision;
            doorStateById[id] = state;
            doorUnlockerById[id] = unlockedBy;
            expiredDoorStates.Remove(id);
            doorLockStatesReceived++;
            // Each entry is tied to the current session epoch and floor. It expires 15 seconds of
            // unscaled time after receipt, and its retry backoff starts at 0.35 seconds.
            var pending = new PendingDoorLockState {
                id = id, txn = txn, doorClass = doorClass, lockMode = lockMode, state = state,
                unlockedBy = unlockedBy, revision = revision, position = new Vector2(x,y),
                epoch = sessionEpoch, floor = myFloor, expiresAt = Time.unscaledTime + 15f,
                backoff = 0.35f
            };
            pendingDoorStates[id] = pending;
            if (!existing) doorStateOrder.Add(id);
            // On failure, the next drain is pulled forward to this entry's retry time, which
            // TryApplyDoorState has just set.
            if (TryApplyDoorState(pending)) { pendingDoorStates.Remove(id); doorStateOrder.Remove(id); }
            else doorStateDrainAt = Math.Min(doorStateDrainAt, pending.nextAttemptAt);
        }

        /// <summary>
        /// True only when the committed floor descriptor matches the current epoch and floor,
        /// nothing is loading or generating, and the primary player stands in a room of the loaded
        /// dungeon. Every door mutation and lookup checks this first.
        /// </summary>
        private bool DoorLockSceneReady()
        {
            if (generationAssemblyOpen || currentFloorDescriptor == null || IsHostOrClientLoading() || Dungeon.IsGenerating) return false;
            // The descriptor generation is compared with myFloor on a client and with
            // hostFloorCounter on the host.
            if (currentFloorDescriptor.epoch != sessionEpoch || currentFloorDescriptor.generation != (IsClient ? myFloor : hostFloorCounter)) return false;
            // A client advances lastFollowedFloor before its floor descriptor
            // is committed. Mutating that intermediate Foyer would create a
            // cross-floor blocker the generation path never releases.
            if (IsClient && (pendingStartSeen || followLoadTimer >= 0f || clientLoadingFloor != null || lastFollowedFloor != (int)myFloor))
                return false;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.IsFoyer || gm.Dungeon == null || gm.Dungeon.data == null) return false;
            PlayerController player = gm.PrimaryPlayer;
            // The scene of the last loaded level must match the descriptor's scene, or the doors
            // could belong to a different floor.
            var expected = gm.GetLastLoadedLevelDefinition();
            return expected != null && expected.dungeonSceneName == currentFloorDescriptor.scene &&
                player != null && player.specRigidbody != null && player.CurrentRoom != null &&
                gm.Dungeon.data.rooms.Contains(player.CurrentRoom);
        }

        /// <summary>
        /// Returns true when the entry is finished, either applied or obsolete. It returns false to
        /// keep the entry queued for a later retry.
        /// </summary>
        private bool TryApplyDoorState(PendingDoorLockState pending)
        {
            // An entry from an older epoch or floor counts as finished, so the caller discards it
            // without applying it.
            if (pending.epoch != sessionEpoch || pending.floor != myFloor) return true;
            if (!DoorLockSceneReady()) return false;
            int id = pending.id; uint txn = pending.txn; byte doorClass = pending.doorClass, lockMode = pending.lockMode;
            byte state = pending.state, unlockedBy = pending.unlockedBy, revision = pending.revision;
            Vector2 position = pending.position;
            // The retry time is set before the lookup, so a miss waits out the backoff. The
            // backoff doubles each attempt, 0.35, 0.7, 1.4 and so on, up to
            // CompanionProxyGraceSeconds.
            pending.nextAttemptAt = Time.unscaledTime + pending.backoff;
            pending.backoff = Math.Min(CompanionProxyGraceSeconds, pending.backoff * 2f);
            object target;
            if (!TryResolveDoorObject(doorClass, lockMode, id, position, out target))
            {
                doorLockLookupMisses++;
                DoorLog("state-unresolved", DoorLockWire.Describe(id, state, unlockedBy, 1, doorClass, lockMode, "txn=" + txn + " unresolved=1 epoch=" + pending.epoch + " floor=" + pending.floor + " rev=" + revision + " pending=" + pendingDoorStates.Count + DoorMissDetails(doorClass, position)));
                return false;
            }
            // For an open or busted state, the pending request for this door is taken out, whoever
            // it belongs to. Its reserved key is not settled here.
            if (state != 0)
            {
                // A successful open consumes the only key. Capture the
                // requester while applying, so a late local rejection
                // or timeout does not refund their paid key.
                PendingDoorLockRequest paidOpen = TakePendingDoorRequest(id);
                if (paidOpen != null && state == 1 && unlockedBy != LocalDoorSlot && paidOpen.want == 1 && doorClass == 1 && DoorLockWire.IsRatLockMode(lockMode))
                    ratRefundPendingById[id] = paidOpen.txn;
            }
            applyingDoorState = true;
            try
            {
                // For an open state, a busted lock is relocked first and then unlocked, so the
                // door ends unlocked rather than busted.
                if (state == 1)
                {
                    if (DoorIsBusted(target)) RelockDoor(target);
                    if (DoorIsLocked(target)) UnlockDoor(target);
                }
                else if (state == 2)
                {
                    // For a busted state, a door that is not already busted is locked first if
                    // needed and then has its lock broken.
                    if (!DoorIsBusted(target)) { if (!DoorIsLocked(target)) RelockDoor(target); BreakDoorLock(target); }
                }
                else if (!DoorIsLocked(target) || DoorIsBusted(target))
                {
                    RelockDoor(target);
                    doorLockRelocks++;
                    DoorLog("relock", "DOOR: relock by authority key=" + id + " class=" + doorClass + " rev=" + revision);
                }
            }
            catch (Exception e) { DoorLog("state-failed", "Door state apply failed: " + e.Message); return false; }
            finally { applyingDoorState = false; }
            // Plain relocks without a transaction are logged only when verboseLogs is set.
            if (verboseLogs || txn != 0 || state != 0)
                LogBoth(DoorLockWire.Describe(id, state, unlockedBy, 1, doorClass, lockMode, "txn=" + txn + " rev=" + revision + " pos=" + position + " epoch=" + pending.epoch + " floor=" + pending.floor));
            return true;
        }

        /// <summary>
        /// Retries queued states in arrival order and expires old ones. It runs only when the
        /// scheduled drain time has come, or on the first call after sceneReady turns true.
        /// </summary>
        private void DrainDoorStates(bool sceneReady = true)
        {
            float now = Time.unscaledTime;
            bool readyTransition = sceneReady && !doorStateDrainReady;
            doorStateDrainReady = sceneReady;
            // doorStateDrainAt is the earliest retry or expiry time worked out by the last pass.
            // ClearDoorLockState sets it to 0 so that the next pass runs.
            if (doorStateOrder.Count == 0 || (!readyTransition && now < doorStateDrainAt)) return;
            // Keep a first-entry burst bounded per frame to avoid a freeze.
            int budget = Math.Min(2, doorStateOrder.Count);
            // The drain time is rebuilt from scratch below. If the queue empties, it stays at
            // infinity, until HandleDoorLockState lowers it again.
            doorStateDrainAt = float.PositiveInfinity;
            for (int i = 0; i < doorStateOrder.Count; )
            {
                int id = doorStateOrder[i];
                PendingDoorLockState pending;
                if (!pendingDoorStates.TryGetValue(id, out pending))
                {
                    // Order entries with no queued state are dropped here.
                    doorStateOrder.RemoveAt(i); continue;
                }
                bool current = pending.epoch == sessionEpoch && pending.floor == myFloor;
                bool remove = !current || now >= pending.expiresAt;
                // An entry that expires on the current floor is remembered, so an identical resend
                // can pass the revision check in HandleDoorLockState.
                if (remove && current) expiredDoorStates.Add(id);
                // At most two applies are tried per pass. With five ready entries, two are tried
                // now and the other three keep their place for later passes.
                if (!remove && sceneReady && budget > 0 && now >= pending.nextAttemptAt) { budget--; remove = TryApplyDoorState(pending); }
                if (remove) { pendingDoorStates.Remove(id); doorStateOrder.RemoveAt(i); }
                else
                {
                    // While the scene is not ready, only expiry can make an entry due, so only
                    // expiry times set the next drain.
                    float nextDrain = sceneReady ? Math.Min(pending.nextAttemptAt, pending.expiresAt) : pending.expiresAt;
                    doorStateDrainAt = Math.Min(doorStateDrainAt, nextDrain);
                    i++;
                }
            }
        }

        /// <summary>
        /// Refunds every reserved key first, with paid set to false, and then empties every table,
        /// cache and index. It resets timers so that snapshot and drain scheduling start fresh.
        /// </summary>
        private void ClearDoorLockState()
        {
            foreach (var request in pendingDoorRequests) SettleDoorKey(request, false);
            pendingDoorRequests.Clear(); pendingDoorRequestsByTxn.Clear(); ratRefundPendingById.Clear();
            pendingDoorApplies.Clear(); pendingDoorStates.Clear(); doorStateOrder.Clear(); expiredDoorStates.Clear();
            doorStateDrainAt = 0f; doorStateDrainReady = false;
            doorStateById.Clear(); doorUnlockerById.Clear(); doorRevisionById.Clear();
            doorControllers.Clear(); placedDoorLocks.Clear(); doorObjectById.Clear();
            doorIndexDungeon = null; doorIndexRoomsHost = null; doorIndexRefreshAt = 0f;
            doorSnapshotTargets.Clear(); doorReplayTargets.Clear();
            doorApplyCursor = doorSnapshotIndex = 0;
            doorSnapshotAt = 0f; doorSnapshotFloor = -1; applyingDoorState = false;
            doorLockLogLast.Clear(); doorLockLogSuppressed = 0;
        }

        /// <summary>
        /// Scans from the end, so the last-added request for the id is removed from both request
        /// tables. The caller must settle its key.
        /// </summary>
        private PendingDoorLockRequest TakePendingDoorRequest(int id)
        {
            for (int i = pendingDoorRequests.Count - 1; i >= 0; i--)
            {
                if (pendingDoorRequests[i].id != id) continue;
                var request = pendingDoorRequests[i];
                pendingDoorRequests.RemoveAt(i);
                pendingDoorRequestsByTxn.Remove(request.txn);
                return request;
            }
            return null;
        }

        /// <summary>
        /// Finishes a key reservation exactly once. Clearing reservedKey makes a second call a
        /// no-op. A paid key is only counted, and an unpaid one is added back to that consumables
        /// pack.
        /// </summary>
        private void SettleDoorKey(PendingDoorLockRequest request, bool paid)
        {
            PlayerConsumables pack = request.reservedKey;
            if (pack == null) return;
            request.reservedKey = null;
            if (paid) { doorLockKeysCharged++; return; }
            pack.KeyBullets += 1;
            doorLockKeyRefunds++;
        }

        /// <summary>
        /// Returns a rat key to the primary player when this txn is authorized. It must match our
        /// pending want-1 request for the id, or a refund recorded in ratRefundPendingById by
        /// TryApplyDoorState.
        /// </summary>
        private bool TryRefundRatKey(int id, uint txn, byte lockMode)
        {
            if (txn == 0) return false;
            // Consume the reservation before mutating the inventory so a
            // repeated rejection/force-unlock refund cannot mint a second key.
            PendingDoorLockRequest pending;
            bool authorized = false;
            uint refundableTxn;
            if (pendingDoorRequestsByTxn.TryGetValue(txn, out pending) && pending.id == id && pending.want == 1)
            {
                pendingDoorRequests.Remove(pending);
                pendingDoorRequestsByTxn.Remove(txn);
                ratRefundPendingById.Remove(id);
                authorized = true;
            }
            else if (ratRefundPendingById.TryGetValue(id, out refundableTxn) && refundableTxn == txn)
            {
                ratRefundPendingById.Remove(id);
                authorized = true;
            }
            if (!authorized) return false;
            var player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (player == null) return false;
            // lockMode 3 is refunded as one ResourcefulRatKeys count. lockMode 1 is refunded as a
            // new special key item. Any other mode is refused.
            if (lockMode == 3)
            {
                if (player.carriedConsumables == null) return false;
                player.carriedConsumables.ResourcefulRatKeys += 1;
            }
            else if (lockMode == 1)
            {
                // The cached item id is used only if it still resolves to an item with a
                // SpecialKeyItem component.
                PickupObject itemDefinition = ratLairSpecialKeyItemId > 0 ? PickupObjectDatabase.GetById(ratLairSpecialKeyItemId) : null;
                if (itemDefinition == null || itemDefinition.GetComponent<SpecialKeyItem>() == null)
                {
                    itemDefinition = null;
                    if (PickupObjectDatabase.HasInstance && PickupObjectDatabase.Instance != null && ((ObjectDatabase<PickupObject>)PickupObjectDatabase.Instance).Objects != null)
                    {
                        List<PickupObject> objects = ((ObjectDatabase<PickupObject>)PickupObjectDatabase.Instance).Objects;
                        // Otherwise the pickup database is scanned for the first item whose
                        // SpecialKeyItem is a BOSS_KEY. Its id is cached for later refunds.
                        for (int i = 0; i < objects.Count; i++)
                        {
                            PickupObject candidate = objects[i];
                            if (candidate == null) continue;
                            SpecialKeyItem special = candidate.GetComponent<SpecialKeyItem>();
                            if (special != null && special.keyType == SpecialKeyItem.SpecialKeyType.BOSS_KEY)
                            {
                                ratLairSpecialKeyItemId = candidate.PickupObjectId;
                                itemDefinition = candidate;
                                break;
                            }
                        }
                    }
                }
                if (itemDefinition == null)
                {
                    // If the scan finds nothing, RatLairKeyFallbackItemId is accepted only if it
                    // also carries a SpecialKeyItem.
                    PickupObject fallback = PickupObjectDatabase.GetById(RatLairKeyFallbackItemId);
                    if (fallback != null && fallback.GetComponent<SpecialKeyItem>() != null) itemDefinition = fallback;
                }
                if (itemDefinition == null || itemDefinition.gameObject == null) return false;
                // A fresh copy of the item object is made. A copy without a SpecialKeyItem is
                // destroyed again so it does not remain in the scene.
                var instance = UnityEngine.Object.Instantiate(itemDefinition.gameObject);
                if (instance == null) return false;
                var key = instance.GetComponent<SpecialKeyItem>();
                if (key == null)
                {
                    UnityEngine.Object.Destroy(instance);
                    return false;
                }
                // The key's picked-up flag is set through PassiveItemPickedUp before
                // AcquirePassiveItem hands the key to the player.
                PassiveItemPickedUp.SetValue(key, true);
                player.AcquirePassiveItem(key);
                if (GameUIRoot.Instance != null)
                {
                    // A failure while refreshing the consumables UI is ignored, because the key
                    // has already been granted.
                    try { GameUIRoot.Instance.UpdatePlayerConsumables(player.carriedConsumables); }
                    catch (Exception) { }
                }
            }
            else return false;
            doorLockRatRefunds++;
            DoorLog("refund", "DOOR: rat key refunded key=" + id + " txn=" + txn + " lockMode=" + lockMode + " total=" + doorLockRatRefunds);
            return true;
        }

        /// <summary>
        /// Returns refund flag 1 only for a rat-lock open request (want 1, class 1) on a door not
        /// known to be open or busted. It also sets that txn to status 4 in the given ledger. Every
        /// other case returns 0 and leaves the ledger untouched.
        /// </summary>
        private byte RatRejectRefundFlags(byte want, byte doorClass, byte lockMode, int id, uint txn, EnvironmentTransactionLedger ledger)
        {
            if (want != 1 || doorClass != 1 || !DoorLockWire.IsRatLockMode(lockMode)) return 0;
            byte currentState;
            if (doorStateById.TryGetValue(id, out currentState) && currentState != 0) return 0;
            if (ledger != null) ledger.Update(txn, 4);
            return 1;
        }

        /// <summary>
        /// Relocks a rat-lock door right away, with no queue or retry. It returns false if the
        /// scene is not ready, the door cannot be found, or the relock throws.
        /// </summary>
        private bool TryRelockRatDoor(int id, byte doorClass, byte lockMode, Vector2 position, uint txn, byte revision)
        {
            if (!DoorLockSceneReady()) return false;
            object target;
            if (!TryResolveDoorObject(doorClass, lockMode, id, position, out target))
            {
                doorLockLookupMisses++; return false;
            }
            applyingDoorState = true;
            try
            {
                if (!DoorIsLocked(target) || DoorIsBusted(target))
                {
                    RelockDoor(target);
                    doorLockRelocks++;
                    DoorLog("relock", "DOOR: relock rat lock by authority key=" + id + " txn=" + txn + " lockMode=" + lockMode + " rev=" + revision);
                }
            }
            catch (Exception e) { DoorLog("state-failed", "Door rat relock failed: " + e.Message); return false; }
            finally { applyingDoorState = false; }
            return true;
        }

        /// <summary>
        /// Host-only. One second after hostFloorCounter changes, it publishes the state of every
        /// collected door, two per call. After that it stays idle until the next floor change.
        /// </summary>
        private void TickDoorSnapshots(float now)
        {
            if (IsClient) return;
            if (doorSnapshotFloor != (int)hostFloorCounter)
            {
                doorSnapshotFloor = (int)hostFloorCounter;
                doorSnapshotAt = now + 1f;
                doorSnapshotIndex = 0; doorSnapshotTargets.Clear();
            }
            // A doorSnapshotAt of 0 means no snapshot is scheduled.
            if (doorSnapshotAt <= 0f || now < doorSnapshotAt) return;
            if (doorSnapshotTargets.Count == 0 && doorSnapshotIndex == 0)
            {
                // While the dungeon is still generating, collection is put off by 0.25 seconds at
                // a time.
                if (Dungeon.IsGenerating) { doorSnapshotAt = now + 0.25f; return; }
                CollectDoorSnapshotTargets();
                if (doorSnapshotTargets.Count == 0) { doorSnapshotAt = 0f; return; }
            }
            // Targets destroyed since collection are skipped, and they still use up one of the two
            // slots for this tick.
            for (int i = 0; i < 2 && doorSnapshotIndex < doorSnapshotTargets.Count; i++)
            {
                var target = doorSnapshotTargets[doorSnapshotIndex++];
                if (IsDoorObjectLive(target)) PublishSnapshotFor(target);
            }
            if (doorSnapshotIndex >= doorSnapshotTargets.Count)
            {
                doorSnapshotTargets.Clear(); doorSnapshotAt = 0f; doorSnapshotIndex = 0;
            }
        }

        private void CollectDoorSnapshotTargets()
        {
            CollectDoorSnapshotTargetsInto(doorSnapshotTargets);
        }

        /// <summary>
        /// Rebuilds the index if needed and adds every InteractableLock to the list. A door
        /// controller is added only if it is locked, busted, or has a recorded non-locked state.
        /// </summary>
        private void CollectDoorSnapshotTargetsInto(List<object> outputTargets)
        {
            RebuildDoorIndex(GameManager.Instance.Dungeon);
            foreach (var entry in doorObjectById)
            {
                var door = entry.Value as DungeonDoorController;
                byte knownState;
                if (door == null || door.isLocked || door.lockIsBusted || doorStateById.TryGetValue(entry.Key, out knownState) && knownState != 0)
                    outputTargets.Add(entry.Value);
            }
        }

        /// <summary>
        /// Sends every collected non-locked door, and every non-rat lock, to one peer without
        /// bumping revisions. Ids the host has never recorded are first seeded with their observed
        /// state, unlocker 255 and revision 1.
        /// </summary>
        private void ReplayDoorLockSnapshotsTo(PeerHandle target)
        {
            if (IsClient || !sessionStarted || !doorLockSyncEnabled) return;
            if (!DoorLockSceneReady()) return;
            doorReplayTargets.Clear();
            CollectDoorSnapshotTargetsInto(doorReplayTargets);
            for (int i = 0; i < doorReplayTargets.Count; i++)
            {
                object doorTarget = doorReplayTargets[i];
                byte doorClass, lockMode; Vector2 position;
                if (!IsDoorObjectLive(doorTarget) || !DescribeDoor(doorTarget, out doorClass, out lockMode, out position)) continue;
                int id = DoorIdFor(doorClass, lockMode, position); if (id <= 0) continue;
                // The state is encoded as busted 2, locked 0, otherwise open 1.
                byte state = DoorIsBusted(doorTarget) ? (byte)2 : (DoorIsLocked(doorTarget) ? (byte)0 : (byte)1);
                // Dormant resourceful-rat locks are never replayed as locked.
                if (doorClass == 1 && DoorLockWire.IsRatLockMode(lockMode) && state == 0) continue;
                if (!doorStateById.ContainsKey(id)) { doorStateById[id] = state; doorUnlockerById[id] = 255; }
                if (!doorRevisionById.ContainsKey(id)) doorRevisionById[id] = 1;
                SendDoorStateTo(target, doorClass, lockMode, id, position, 0, 0);
                doorLockSnapshots++;
            }
            doorReplayTargets.Clear();
        }

        /// <summary>
        /// Broadcasts one door's observed state. The unlocker is the recorded slot for an open
        /// door, and 255 when no slot is recorded or the door is not open.
        /// </summary>
        private void PublishSnapshotFor(object target)
        {
            byte doorClass, lockMode; Vector2 position;
            if (!DescribeDoor(target, out doorClass, out lockMode, out position)) return;
            int id = DoorIdFor(doorClass, lockMode, position); if (id <= 0) return;
            byte state = DoorIsBusted(target) ? (byte)2 : (DoorIsLocked(target) ? (byte)0 : (byte)1);
            // Dormant resourceful-rat locks are not published.
            if (doorClass == 1 && DoorLockWire.IsRatLockMode(lockMode) && state == 0) return;
            byte unlocked = (byte)(state == 1 ? (doorUnlockerById.ContainsKey(id) ? doorUnlockerById[id] : 255) : 255);
            PublishDoorState(doorClass, lockMode, state, id, position, unlocked, 0, LocalDoorSlot);
            doorLockSnapshots++;
        }

        /// <summary>
        /// Uses the cached index when it is current and the cached object still matches the class,
        /// mode, id and position. Otherwise it rebuilds the index and checks once more.
        /// </summary>
        private bool TryResolveDoorObject(byte doorClass, byte lockMode, int id, Vector2 position, out object target)
        {
            target = null;
            if (!DoorLockSceneReady()) return false;
            Dungeon dungeon = GameManager.Instance.Dungeon;
            object indexed;
            if (!DoorIndexIsCurrent(dungeon) || !doorObjectById.TryGetValue(id, out indexed) ||
                !IsIndexedDoorMatch(indexed, doorClass, lockMode, id, position))
            {
                RebuildDoorIndex(dungeon);
                if (!doorObjectById.TryGetValue(id, out indexed) ||
                    !IsIndexedDoorMatch(indexed, doorClass, lockMode, id, position)) return false;
            }
            target = indexed;
            return true;
        }

        /// <summary>
        /// The rebuild is skipped if it ran less than 0.5 seconds ago and the index still matches
        /// the dungeon, epoch, floor and room count. This caps repeated misses to one full scene
        /// scan per half second.
        /// </summary>
        private void RebuildDoorIndex(Dungeon dungeon)
        {
            float now = Time.unscaledTime;
            if (DoorIndexIsCurrent(dungeon) && now < doorIndexRefreshAt) return;
            doorIndexRefreshAt = now + 0.5f;
            doorIndexDungeon = dungeon;
            doorIndexRoomsHost = GameObject.Find("_Rooms");
            // A second host object named _Rooms, or failing that _Doors, is scanned only when it
            // lives outside the dungeon's scene. One inside that scene is already covered by the
            // first step.
            if (doorIndexRoomsHost == null || doorIndexRoomsHost.scene == dungeon.gameObject.scene)
                doorIndexRoomsHost = GameObject.Find("_Doors");
            if (doorIndexRoomsHost != null && doorIndexRoomsHost.scene == dungeon.gameObject.scene)
                doorIndexRoomsHost = null;
            doorIndexEpoch = sessionEpoch;
            doorIndexFloor = IsClient ? myFloor : hostFloorCounter;
            doorIndexRoomCount = dungeon.data.rooms.Count;
            doorControllers.Clear(); placedDoorLocks.Clear();
            // Step 0 collects components under the dungeon scene's roots, and step 1 does the same
            // for the host object's scene, if there is one.
            for (int sceneStep = 0; sceneStep < 2; sceneStep++)
            {
                if (sceneStep == 0)
                {
                    Scene scene = dungeon.gameObject.scene;
                    scene.GetRootGameObjects(doorIndexRoots);
                }
                else if (doorIndexRoomsHost != null)
                    doorIndexRoomsHost.scene.GetRootGameObjects(doorIndexRoots);
                else break;
                foreach (GameObject root in doorIndexRoots)
                {
                    root.GetComponentsInChildren<DungeonDoorController>(true, doorIndexControllerScratch);
                    foreach (var door in doorIndexControllerScratch) doorControllers.Add(door);
                    root.GetComponentsInChildren<InteractableLock>(true, doorIndexLockScratch);
                    placedDoorLocks.AddRange(doorIndexLockScratch);
                }
                doorIndexRoots.Clear();
            }
            doorIndexControllerScratch.Clear(); doorIndexLockScratch.Clear();
            doorObjectById.Clear();
            foreach (var door in doorControllers)
                if (DoorInIndexScene(door)) doorObjectById[DoorIdFor(0, 0, (Vector2)door.transform.position)] = door;
            foreach (var target in placedDoorLocks) IndexDoorLock(target);
            List<InteractableLock> locks = StaticReferenceManager.AllLocks;
            // The global StaticReferenceManager lock list is indexed too, but DoorInIndexScene
            // still keeps out locks from other scenes.
            if (locks != null) foreach (var target in locks) IndexDoorLock(target);
        }

        /// <summary>
        /// The room count is part of the check, so rooms added after the last build make the index
        /// stale.
        /// </summary>
        private bool DoorIndexIsCurrent(Dungeon dungeon)
        {
            return doorIndexDungeon == dungeon && doorIndexEpoch == sessionEpoch &&
                doorIndexFloor == (IsClient ? myFloor : hostFloorCounter) &&
                doorIndexRoomCount == dungeon.data.rooms.Count;
        }

        private void IndexDoorLock(InteractableLock target)
        {
            if (DoorInIndexScene(target) && DoorLockWire.IsSyncedLockMode((byte)target.lockMode))
                doorObjectById[DoorIdFor(1, (byte)target.lockMode, (Vector2)target.transform.position)] = target;
        }

        private bool DoorInIndexScene(BraveBehaviour door)
        {
            return door != null && doorIndexDungeon != null &&
                (door.gameObject.scene == doorIndexDungeon.gameObject.scene ||
                    (doorIndexRoomsHost != null && door.gameObject.scene == doorIndexRoomsHost.scene));
        }

        /// <summary>
        /// Builds diagnostics for a failed lookup. For locks, it reports the lock nearest to the
        /// expected position among at most the first 64 entries of the global list.
        /// </summary>
        private string DoorMissDetails(byte doorClass, Vector2 position)
        {
            string details = " pos=" + position + " indexed=" + doorObjectById.Count;
            if (doorClass != 1) return details;
            List<InteractableLock> locks = StaticReferenceManager.AllLocks;
            details += " allLocks=" + (locks == null ? -1 : locks.Count);
            if (locks == null || locks.Count == 0) return details;

            InteractableLock nearest = null;
            float nearestSq = float.MaxValue;
            int examine = locks.Count > 64 ? 64 : locks.Count;
            for (int i = 0; i < examine; i++)
            {
                var lockTarget = locks[i];
                if (lockTarget == null) continue;
                float sq = ((Vector2)lockTarget.transform.position - position).sqrMagnitude;
                if (sq < nearestSq) { nearestSq = sq; nearest = lockTarget; }
            }
            if (nearest != null)
            {
                Vector2 nearestPosition = (Vector2)nearest.transform.position;
                int nearestId = DoorIdFor(1, (byte)nearest.lockMode, nearestPosition);
                details += " nearestId=" + nearestId + " nearestPos=" + nearestPosition +
                    " nearestMode=" + (byte)nearest.lockMode + " inScene=" + (DoorInIndexScene(nearest) ? 1 : 0);
            }
            return details;
        }

        /// <summary>
        /// A cached object matches only if it is in an indexed scene, has the expected class and
        /// lockMode, lies within 8 units of the expected position (64 squared), and its own
        /// position still produces the same id.
        /// </summary>
        private bool IsIndexedDoorMatch(object cached, byte doorClass, byte lockMode, int id, Vector2 expected)
        {
            var brave = cached as BraveBehaviour;
            if (!DoorInIndexScene(brave)) return false;
            byte observedClass, observedLockMode; Vector2 observed;
            if (!DescribeDoor(cached, out observedClass, out observedLockMode, out observed) ||
                observedClass != doorClass || observedLockMode != lockMode) return false;
            if ((observed - expected).sqrMagnitude > 64f) return false;
            return DoorIdFor(observedClass, observedLockMode, observed) == id;
        }

        /// <summary>
        /// Uses Unity's overloaded null test, so a destroyed object counts as not live even while a
        /// reference to it remains.
        /// </summary>
        private static bool IsDoorObjectLive(object target)
        {
            UnityEngine.Object obj = target as UnityEngine.Object;
            return obj != null;
        }

        /// <summary>
        /// Returns the position of a door controller or lock, or the given fallback when the target
        /// is neither.
        /// </summary>
        private static Vector2 DoorCentre(object target, Vector2 fallback)
        {
            DungeonDoorController door = target as DungeonDoorController;
            if (door != null) return (Vector2)door.transform.position;
            InteractableLock lockTarget = target as InteractableLock;
            if (lockTarget != null) return (Vector2)lockTarget.transform.position;
            return fallback;
        }

        /// <summary>
        /// Anything that is neither a door controller nor a lock reads as not locked, and
        /// DoorIsBusted likewise reads it as not busted.
        /// </summary>
        private static bool DoorIsLocked(object target)
        {
            DungeonDoorController door = target as DungeonDoorController;
            if (door != null) return door.isLocked;
            InteractableLock lockTarget = target as InteractableLock;
            return lockTarget != null && lockTarget.IsLocked;
        }

        private static bool DoorIsBusted(object target)
        {
            DungeonDoorController door = target as DungeonDoorController;
            if (door != null) return door.lockIsBusted;
            InteractableLock lockTarget = target as InteractableLock;
            return lockTarget != null && lockTarget.IsBusted;
        }

        /// <summary>
        /// A lock is opened with ForceUnlock. Targets of any other type are ignored, here and in
        /// BreakDoorLock.
        /// </summary>
        private static void UnlockDoor(object target)
        {
            DungeonDoorController door = target as DungeonDoorController;
            if (door != null) door.Unlock();
            else
            {
                InteractableLock lockTarget = target as InteractableLock;
                if (lockTarget != null) lockTarget.ForceUnlock();
            }
        }

        private static void BreakDoorLock(object target)
        {
            DungeonDoorController door = target as DungeonDoorController;
            if (door != null) door.BreakLock();
            else
            {
                InteractableLock lockTarget = target as InteractableLock;
                if (lockTarget != null) lockTarget.BreakLock();
            }
        }
    }
}
