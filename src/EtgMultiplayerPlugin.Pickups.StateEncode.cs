/*
 * Manages networked pickups for the multiplayer plugin. It retries dropped items that await an
 * answer, drains queued pickup-spawn messages, tears pickup tables down, gathers visible pickups
 * near a point for highlighting, and captures an item's state into a size-checked record.
 * TickPendingDrops and DrainPendingPickupSpawns copy their dictionary into a scratch list, resume
 * from a stored cursor and act on at most four due entries per call, so the work is spread over
 * calls. ResetPickupSession runs ClearPickupState first and then clears the session-wide tables.
 * CapturePickupState wraps CapturePickupStateCore with wire-map and size checks before encoding.
 */
using BepInEx;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Resends or settles escrowed drops. It walks a snapshot because the loop can remove
        /// entries from pendingDrops, and removing from a dictionary while enumerating it would
        /// throw.
        /// </summary>
        private void TickPendingDrops()
        {
            if (pendingDrops.Count == 0)
                return;
            scratchPendingDropSnapshot.Clear();
            foreach (KeyValuePair<int, PendingDrop> item in pendingDrops)
                scratchPendingDropSnapshot.Add(item);
            float now = Time.unscaledTime;
            int count = scratchPendingDropSnapshot.Count;
            // The cursor can be past the end after entries are removed, so it is wrapped: a cursor
            // of 5 with 3 drops starts at index 2.
            int start = pendingDropCursor % count;
            int budget = 4;
            for (int offset = 0; offset < count && budget > 0; offset++)
            {
                int at = (start + offset) % count;
                pendingDropCursor = (at + 1) % count;
                KeyValuePair<int, PendingDrop> pair = scratchPendingDropSnapshot[at];
                PendingDrop p = pair.Value;
                PendingDrop current;
                // Skips drops being retracted, drops already gone, and keys whose PendingDrop was
                // replaced by a new object after the snapshot was taken.
                if (p.retractNetId > 0 || !pendingDrops.TryGetValue(pair.Key, out current) || !ReferenceEquals(p, current))
                    continue;
                // First time a drop is seen: it gets a 12 second retry window from now, and its
                // first retry is due 0.35 s after it was sent.
                if (p.retryUntil == 0f)
                {
                    p.retryUntil = now + 12f;
                    p.retryAt = p.sentAt + 0.35f;
                }
                if (now < p.retryAt)
                    continue;
                // Only drops whose retry is due use up the budget of four; skipped entries do not.
                budget--;
                // Exponential backoff clamped to 0.35..2.8 s. Starting from 0.35 the delays run
                // 0.7, 1.4, 2.8, 2.8. Once the 12 s window has passed, retries drop to every 4 s.
                p.retryDelay = Math.Min(2.8f, Math.Max(0.35f, p.retryDelay * 2f));
                p.retryAt = now + (now >= p.retryUntil ? 4.0f : p.retryDelay);
                // A drop with no rejection is simply sent again.
                if (!p.rejected)
                {
                    SendPendingDrop(p);
                    continue;
                }
                // A rejected drop is taken back by the local player. This waits until the local
                // vitals are ready, and the retry time has already been pushed forward.
                if (!LocalVitalsReady())
                    continue;
                p.sentAt = now;
                // The escrowed debris is shown again, except for heart-storage drops.
                if (!IsHeartStorageDrop(p.state) && p.escrow.debris != null)
                    p.escrow.debris.gameObject.SetActive(true);
                // The entry is only dropped if the acquisition succeeds and the key is still
                // present. Its acquisition record is then discarded and client recovery is flagged
                // for resync.
                if (TryAcquireSharedPickup(p.state, p.escrow.pickup, GameManager.Instance.PrimaryPlayer)
                    && pendingDrops.Remove(pair.Key))
                {
                    pickupAcquisitions.Remove(p.state);
                    MarkClientRecoveryDirty();
                }
            }
            scratchPendingDropSnapshot.Clear();
        }
        /// <summary>
        /// Retries queued spawn messages that could not yet become pickups, using the same
        /// snapshot-and-cursor scheme as TickPendingDrops.
        /// </summary>
        private void DrainPendingPickupSpawns()
        {
            if (pendingPickupSpawns.Count == 0)
                return;
            int budget = 4;
            List<KeyValuePair<int, byte[]>> snapshot = scratchPickupSpawns;
            snapshot.Clear();
            foreach (KeyValuePair<int, byte[]> pair in pendingPickupSpawns)
                snapshot.Add(pair);
            float now = Time.unscaledTime;
            int start = pickupSpawnCursor % snapshot.Count;
            for (int offset = 0; offset < snapshot.Count; offset++)
            {
                int at = (start + offset) % snapshot.Count;
                KeyValuePair<int, byte[]> pair = snapshot[at];
                // The cursor moves past each visited entry before any check, so the next call
                // resumes after the last entry looked at, even one that was skipped.
                pickupSpawnCursor = (at + 1) % snapshot.Count;
                byte[] shared;
                if (!pendingPickupSpawns.TryGetValue(pair.Key, out shared) || !ReferenceEquals(shared, pair.Value))
                    continue;
                PickupWait wait;
                // An unseen key leaves wait at its default, so its due time is zero and it is
                // tried at once. It also gets a 12 second window.
                if (!pickupSpawnRetryAt.TryGetValue(pair.Key, out wait))
                    wait.until = now + 12f;
                if (now < wait.due && now < wait.until)
                    continue;
                // A message is discarded once its window expires, or once the pickup has an
                // outcome, a completed grant or an existing NetPickup, because spawning it again
                // would duplicate it.
                if (now >= wait.until || pickupOutcomes.ContainsKey(pair.Key)
                    || completedPickupGrants.Contains(pair.Key) || netPickupsById.ContainsKey(pair.Key))
                {
                    pendingPickupSpawns.Remove(pair.Key);
                    pickupSpawnRetryAt.Remove(pair.Key);
                    continue;
                }
                int net;
                Vector2 position;
                // A message that cannot be parsed is dropped for good rather than retried.
                PickupState state = ReadPickupMessage(pair.Value, out net, out position);
                if (state == null)
                {
                    pendingPickupSpawns.Remove(pair.Key);
                    pickupSpawnRetryAt.Remove(pair.Key);
                    continue;
                }
                // The retry schedule is stored before creation is attempted, so a failed attempt
                // waits for the next due time.
                wait.Retry(now, 2.8f);
                pickupSpawnRetryAt[pair.Key] = wait;
                // A zero byte at 23 means an owned shared pickup, and any other value is
                // a pedestal. The participant id is read at offset 24.
                NetPickup created = pair.Value[23] == 0
                    ? CreateOwnedSharedPickup(net, state, position, ReadParticipantId(pair.Value, 24))
                    : CreatePedestalPickup(net, state, position,
                        ReadParticipantId(pair.Value, 24), pair.Value[23], null);
                if (created != null)
                {
                    pendingPickupSpawns.Remove(pair.Key);
                    pickupSpawnRetryAt.Remove(pair.Key);
                }
                else if (verboseLogs && pickupSpawnFailuresLogged.Count < 512 && pickupSpawnFailuresLogged.Add(net))
                    LogBoth("PICKUP-CREATE-WAIT net=" + net + " item=" + state.pickupId + " floor=" + myFloor);
                // Only creation attempts count against the budget of four; entries that are
                // skipped or discarded earlier do not.
                if (--budget <= 0)
                    break;
            }
            snapshot.Clear();

        }
        /// <summary>
        /// On the host every acquisition record is cleared. On a client the generation counter is
        /// bumped and the records are kept only where an attempt started but has not completed.
        /// </summary>
        private void ClearFloorPickupAcquisitions()
        {
            if (!IsClient)
                ClearPickupAcquisitions();
            else
            {
                pickupAcquisitionGeneration++;
                // Keys are gathered first and removed afterwards, since the dictionary cannot
                // change while it is being enumerated.
                List<PickupState> releasable = null;
                foreach (KeyValuePair<PickupState, PickupAcquisition> pair in pickupAcquisitions)
                {
                    if (pair.Value.attempted && !pair.Value.completed)
                        continue;
                    if (releasable == null)
                        releasable = new List<PickupState>();
                    releasable.Add(pair.Key);
                }
                if (releasable != null)
                    foreach (PickupState state in releasable)
                        pickupAcquisitions.Remove(state);
            }
        }
        /// <summary>
        /// Bumps the outcome scene counter and flushes every deferred outcome into
        /// QueuePickupOutcome with the same timestamp. On a client it then destroys each outcome's
        /// local pickup and clears that reference, but keeps the outcome entries themselves.
        /// </summary>
        private void ClearDeferredPickupOutcomes()
        {
            pickupOutcomeScene++;
            float now = Time.unscaledTime;
            while (deferredPickupOutcomes.Count > 0)
                QueuePickupOutcome(deferredPickupOutcomes.Dequeue(), now, true);
            if (!IsClient)
                return;
            foreach (PickupOutcome outcome in pickupOutcomes.Values)
            {
                PickupObject pickup = outcome.localPickup;
                outcome.localPickup = null;
                DestroyGroundPickup(pickup, "outcome-teardown");
            }
        }
        /// <summary>
        /// Tears down per-floor pickup tables. pendingDrops, pickupOutcomes and
        /// completedPickupGrants are left in place; ResetPickupSession clears those.
        /// </summary>
        private void ClearPickupState()
        {
            ClearPedestalViews();
            ClearFloorPickupAcquisitions();
            ClearDeferredPickupOutcomes();
            if (IsClient)
                foreach (NetPickup pickup in new List<NetPickup>(netPickupsById.Values))
                    DestroyGroundPickup(pickup.pickup, "session-teardown");
            netPickupsById.Clear();
            netPickupsByObject.Clear();
            scratchPickupSnapshot.Clear();
            pendingLocalDrops.Clear();
            pendingPickupSpawns.Clear();
            pickupSpawnRetryAt.Clear();
            pickupDefinitionsLogged.Clear();
            pickupSpawnFailuresLogged.Clear();
            pickupSpawnCursor = 0;
            pickupOutcomeCursor = 0;
            publishedPickupIds.Clear();
            shareKeyConsumed = false;
            pickupSnapshotTimer = 0f;
            ClearWorldLootState();
            ResetNpcRewardOrigins();
        }
        /// <summary>
        /// Full session reset. ClearPickupState can leave in-flight client acquisitions, so
        /// ClearPickupAcquisitions is called afterwards to remove the rest.
        /// </summary>
        private void ResetPickupSession()
        {
            ClearPickupState();
            ClearPickupAcquisitions();
            ResetPersonalLootRunHistory();
            // Escrowed drop objects are destroyed before the table is cleared, so no escrow pickup
            // is left in the world.
            foreach (PendingDrop pending in pendingDrops.Values)
                DestroyGroundPickup(pending.escrow.pickup, "session-teardown");
            pendingDrops.Clear();
            pendingDropCursor = 0;
            foreach (PickupOutcome outcome in pickupOutcomes.Values)
                DestroyGroundPickup(outcome.localPickup, "outcome-teardown");
            pickupOutcomes.Clear();
            pickupOutcomeCapacityBlocked = false;
            pickupOutcomeRecovery.Clear();
            pickupOutcomeRecoveryTurn = true;
            completedPickupGrants.Clear();
            pendingRecoveryPickupAcks.Clear();
            retiredPickupObjects.Clear();
            dropReceiptWindows.Clear();
            // Both the pickup net id and the drop id counters restart at 1.
            nextPickupNetId = nextDropId = 1;
        }
        /// <summary>
        /// Adds highlightable pickups found in the global debris list. reach is compared with
        /// squared distance, so a reach of 4 means 2 world units. Failure to read the list just
        /// adds nothing.
        /// </summary>
        private void CollectGroundPickupCandidates(Vector2 position, RoomHandler room, float reach, ref int hits)
        {
            List<DebrisObject> debris;
            try { debris = StaticReferenceManager.AllDebris; }
            catch (Exception) { return; }
            if (debris == null)
                return;
            pickupHighlightDebrisSeen = debris.Count;
            for (int i = 0; i < debris.Count; i++)
            {
                DebrisObject candidate = debris[i];
                if (candidate == null || !candidate.IsPickupObject)
                    continue;

                tk2dBaseSprite entrySprite = candidate.sprite;
                bool entryDrawn = false;
                // If the debris sprite is not drawn, the first drawn child sprite is used instead.
                // Failing that, the debris sprite is kept when some other mesh child is visible,
                // and entryDrawn records that case.
                if (entrySprite == null || !PickupHighlightDrawn(entrySprite))
                {
                    tk2dBaseSprite childSprite = ChildDrawnSpriteOf(candidate.transform);
                    if (childSprite != null)
                        entrySprite = childSprite;
                    else if (candidate.sprite != null && HasDrawnChildRenderer(candidate.transform, candidate.sprite.renderer))
                    {
                        entrySprite = candidate.sprite;
                        entryDrawn = true;
                    }
                    else
                        continue;
                }
                Vector2 entryVisual = entrySprite.WorldCenter;
                float squared = (position - entryVisual).sqrMagnitude;
                if (squared > reach)
                    continue;
                GameObject debrisObject = candidate.gameObject;
                if (debrisObject == null || !debrisObject.activeInHierarchy)
                    continue;
                // The pickup is taken from the debris object, or else from its single child that
                // carries a pickup.
                PickupObject pickup = candidate.GetComponent<PickupObject>();
                if (pickup == null)
                {
                    pickup = ChildPickupOf(candidate);
                    if (pickup == null)
                        continue;
                    pickupHighlightChildGunHits++;
                }
                // Currency is never highlighted.
                if (pickup is CurrencyPickup || !pickup.gameObject.activeInHierarchy)
                    continue;
                tk2dBaseSprite pickupSprite = pickup.sprite;
                // Picks the sprite for the highlight in order: the pickup's own drawn sprite, then
                // the drawn entry sprite, then a drawn child of the pickup, then the pickup sprite
                // if the entry was only shown through a mesh.
                if (!PickupHighlightDrawn(pickupSprite))
                {
                    if (PickupHighlightDrawn(entrySprite))
                        pickupSprite = entrySprite;
                    else
                    {
                        tk2dBaseSprite childSprite = ChildDrawnSpriteOf(pickup.transform);
                        if (childSprite != null)
                            pickupSprite = childSprite;
                        else if (entryDrawn && pickup.sprite != null)
                            pickupSprite = pickup.sprite;
                        else
                            continue;
                    }
                }
                if (pickupSprite == null || !PickupHighlightSameRoom(entryVisual, room))
                    continue;
                // The debris instance id is the key that DedupePickupHighlightCandidates later
                // uses to drop repeats.
                AddPickupHighlightCandidate(pickup, pickupSprite, pickup as IPlayerInteractable, candidate.GetInstanceID(), squared);
                hits++;
            }
            pickupHighlightGroundSeen += hits;
        }

        /// <summary>
        /// Returns the first drawn sprite on the root or its active descendants, since
        /// GetComponentsInChildren includes the root and false excludes inactive objects.
        /// </summary>
        private static tk2dBaseSprite ChildDrawnSpriteOf(Transform root)
        {
            if (root == null)
                return null;
            tk2dBaseSprite[] children = root.GetComponentsInChildren<tk2dBaseSprite>(false);
            for (int i = 0; i < children.Length; i++)
                if (PickupHighlightDrawn(children[i]))
                    return children[i];
            return null;
        }

        /// <summary>
        /// True if any enabled, active mesh or skinned renderer under root is visible besides
        /// exclude. Outline objects and objects named with Shadow are ignored, so they alone do not
        /// count as drawn.
        /// </summary>
        private static bool HasDrawnChildRenderer(Transform root, Renderer exclude)
        {
            if (root == null)
                return false;
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(false);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer == exclude || !renderer.enabled
                    || !renderer.gameObject.activeInHierarchy
                    || !(renderer is MeshRenderer || renderer is SkinnedMeshRenderer))
                    continue;
                string name = renderer.gameObject.name ?? "";
                if (name == "BraveOutlineSprite" || name.IndexOf("Shadow", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Looks only at direct children. It returns the one child pickup that has a sprite or a
        /// drawn child sprite, and null when two different pickups qualify, because the choice
        /// would be ambiguous.
        /// </summary>
        private static PickupObject ChildPickupOf(DebrisObject debris)
        {
            Transform root = debris.transform;
            if (root == null)
                return null;
            PickupObject chosen = null;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child == null)
                    continue;
                PickupObject pickup = child.GetComponent<PickupObject>();
                if (pickup == null || pickup.sprite == null && ChildDrawnSpriteOf(child) == null)
                    continue;
                if (chosen != null && chosen != pickup)
                    return null;
                chosen = pickup;
            }
            return chosen;
        }
        // Collect candidates that AllDebris cannot see. Pedestals keep their item under contents.
        private void CollectRoomPickupCandidates(Vector2 position, RoomHandler room, float reach, ref int hits)
        {
            System.Collections.ObjectModel.ReadOnlyCollection<IPlayerInteractable> roomInteractables;
            try { roomInteractables = room.GetRoomInteractables(); }
            catch (Exception) { return; }
            if (roomInteractables == null)
                return;
            // Each interactable is offered to both collectors; the one whose cast fails gets null
            // and returns at once.
            for (int i = 0; i < roomInteractables.Count; i++)
            {
                CollectPedestalPickup(roomInteractables[i] as RewardPedestal, position, room, reach, ref hits);
                CollectShopPickup(roomInteractables[i] as ShopItemController, position, room, reach, ref hits);
            }
        }

        /// <summary>
        /// Highlights the contents of an unclaimed pedestal. The displayed sprite is read by
        /// reflection, and a missing field or sprite means nothing is added.
        /// </summary>
        private void CollectPedestalPickup(RewardPedestal pedestal, Vector2 position, RoomHandler room,
            float reach, ref int hits)
        {
            if (pedestal == null)
                return;
            if (pedestal.gameObject == null || !pedestal.gameObject.activeInHierarchy)
                return;
            if (pedestal.pickedUp)
                return;
            PickupObject pickup = pedestal.contents;
            if (pickup == null || pickup.sprite == null)
                return;
            tk2dBaseSprite sprite = PedestalDisplaySprite == null
                ? null
                : PedestalDisplaySprite.GetValue(pedestal) as tk2dBaseSprite;
            if (sprite == null || !PickupHighlightDrawn(sprite)
                && !HasDrawnChildRenderer(sprite.transform, sprite.renderer))
                return;
            // The seen counter is raised before the distance test, so it counts drawn pedestals
            // whether in reach or not.
            pickupHighlightPedestalSeen++;
            Vector2 visualTarget = sprite.WorldCenter;
            float squared = (position - visualTarget).sqrMagnitude;
            if (squared > reach)
                return;
            if (pickup is CurrencyPickup)
                return;
            if (!PickupHighlightSameRoom(visualTarget, room))
                return;
            // The pedestal itself, not its contents, is passed as the native interactable.
            AddPickupHighlightCandidate(pickup, sprite, pedestal, pedestal.GetInstanceID(), squared);
            hits++;
            pickupHighlightPedestalHits++;
        }

        /// <summary>
        /// Same flow as CollectPedestalPickup for shop items not yet acquired, using the shop
        /// item's own sprite.
        /// </summary>
        private void CollectShopPickup(ShopItemController shopItem, Vector2 position, RoomHandler room,
            float reach, ref int hits)
        {
            if (shopItem == null)
                return;
            if (shopItem.gameObject == null || !shopItem.gameObject.activeInHierarchy)
                return;
            if (shopItem.Acquired)
                return;
            PickupObject pickup = shopItem.item;
            if (pickup == null || pickup.sprite == null)
                return;
            tk2dBaseSprite sprite = shopItem.sprite;
            if (sprite == null || !PickupHighlightDrawn(sprite)
                && !HasDrawnChildRenderer(sprite.transform, sprite.renderer))
                return;
            pickupHighlightShopSeen++;
            Vector2 visualTarget = sprite.WorldCenter;
            float squared = (position - visualTarget).sqrMagnitude;
            if (squared > reach)
                return;
            if (pickup is CurrencyPickup)
                return;
            if (!PickupHighlightSameRoom(visualTarget, room))
                return;
            AddPickupHighlightCandidate(pickup, sprite, shopItem, shopItem.GetInstanceID(), squared);
            hits++;
            pickupHighlightShopHits++;
        }

        private static bool PickupHighlightDrawn(tk2dBaseSprite sprite)
        {
            // A sprite counts as drawn only with an enabled renderer and alpha above 0.01, so
            // faded-out sprites are skipped.
            return sprite != null && sprite.renderer != null && sprite.renderer.enabled && sprite.color.a > 0.01f;
        }

        private static bool PickupHighlightSameRoom(Vector2 where, RoomHandler room)
        {
            // With no room on either side the check fails, so a candidate outside any room is
            // never added.
            if (room == null)
                return false;
            RoomHandler roomHere = where.GetAbsoluteRoom();
            if (roomHere == null)
                return false;
            return PickupShareRoomMatch(room, roomHere);
        }

        private void AddPickupHighlightCandidate(PickupObject pickup, tk2dBaseSprite sprite,
            IPlayerInteractable native, int instanceId, float squared)
        {
            PickupHighlightCandidate candidate;
            candidate.pickup = pickup;
            candidate.sprite = sprite;
            candidate.native = native;
            candidate.distanceSquared = squared;
            candidate.instanceId = instanceId;
            pickupHighlightCandidates.Add(candidate);
        }

        /// <summary>
        /// Compacts the list in place and keeps the first candidate for each instance id in order.
        /// Ids 7, 9, 7 become 7, 9.
        /// </summary>
        private void DedupePickupHighlightCandidates()
        {
            int count = pickupHighlightCandidates.Count;
            if (count < 2)
                return;
            pickupHighlightSeenIds.Clear();
            int write = 0;
            for (int i = 0; i < count; i++)
            {
                PickupHighlightCandidate candidate = pickupHighlightCandidates[i];
                if (!pickupHighlightSeenIds.Add(candidate.instanceId))
                    continue;
                pickupHighlightCandidates[write++] = candidate;
            }
            if (write < count)
                pickupHighlightCandidates.RemoveRange(write, count - write);
        }
        /// <summary>
        /// Kind codes: 4 for consumables (health, ammo, key bullets, currency, silencer, cell key),
        /// then 1 gun, 2 passive, 3 active, and 0 for anything else, which cannot be captured.
        /// </summary>
        private static byte EquipmentKind(PickupObject pickup)
        { return (byte)(pickup is HealthPickup || pickup is AmmoPickup || pickup is KeyBulletPickup || pickup is CurrencyPickup || pickup is SilencerItem || pickup is NPCCellKeyItem ? 4 : pickup is Gun ? 1 : pickup is PassiveItem ? 2 : pickup is PlayerItem ? 3 : 0); }
        /// <summary>
        /// Returns null for anything that cannot be sent. Exceptions from PickupStateEncodedSize,
        /// for example more than 64 extras or an unsupported value, reach the caller.
        /// </summary>
        private static PickupState CapturePickupState(PickupObject pickup)
        {
            Gun sourceGun = pickup as Gun;
            // Guns with more than 16 merged ids are refused outright, because the core capture
            // would silently keep only the first 16.
            if (sourceGun != null && sourceGun.DuctTapeMergedGunIDs != null
                && sourceGun.DuctTapeMergedGunIDs.Count > 16)
                return null;
            PickupState state = CapturePickupStateCore(pickup);
            if (state == null)
                return null;
            bool remap = false;
            if (Instance != null && Instance.pickupWireMap != null)
            {
                CompatPickupWireMap map = Instance.pickupWireMap;
                int root = map.ToWirePickupId(state.pickupId, false);
                int sourcePanel;
                Type metronomeLayout;
                // With a wire map, the item id must map to a wire id, and any metronome payload
                // must hold a mappable gun id.
                if (root < 0 || !TryMetronomeGun(state, out sourcePanel, out metronomeLayout, map))
                    return null;
                // Any wire id at or above 824, for the item, the metronome gun or a merged gun,
                // marks the state for remapping, which costs 8 more bytes.
                remap = root >= 824 || sourcePanel >= 824;
                for (int i = 0; i < state.mergedGunIds.Count; i++)
                {
                    root = map.ToWirePickupId(state.mergedGunIds[i], true);
                    if (root < 0)
                        return null;
                    remap |= root >= 824;
                }
            }
            // PickupStateEncodedSize already throws above MaxPickupStateBytes, so this test only
            // catches states pushed over the limit by the 8 remap bytes.
            if (PickupStateEncodedSize(state) + (remap ? 8 : 0) > MaxPickupStateBytes)
                return null;
            return state;
        }
        private static PickupState CapturePickupStateCore(PickupObject pickup)
        {
            // The kind is computed before the record is built, and kind 0 returns null.
            if (pickup == null || EquipmentKind(pickup) == 0) return null; PickupState state = new PickupState(); state.pickupId = pickup.PickupObjectId; state.kind = EquipmentKind(pickup);
            // Flag bits: 1 picked up, 2 stat processed, 4 stat mods processed, 8 ever acquired, 16
            // minus-one gun. PickupStateEncodedSize rejects any other bit.
            state.flags = (byte)((pickup.HasBeenStatProcessed ? 2 : 0) | (pickup.HasProcessedStatMods ? 4 : 0));
            // Consumables reuse the fields: ammo holds the currency value, clip the key count,
            // timeCooldown the heal amount, roomCooldown the armor, and uses the ammo mode. They
            // return before MidGameSerialize, so their extras hold at most the cell key's floor.
            if (state.kind == 4)
            {
                CurrencyPickup currency = pickup as CurrencyPickup;
                KeyBulletPickup key = pickup as KeyBulletPickup; HealthPickup health = pickup as HealthPickup; AmmoPickup ammoPickup = pickup as AmmoPickup;
                state.ammo = currency != null ? currency.currencyValue : 0; state.clip = key != null ? key.numberKeyBullets : 0;
                state.timeCooldown = health != null ? health.healAmount : 0f; state.roomCooldown = health != null ? health.armorAmount : 0; state.uses = ammoPickup != null ? (int)ammoPickup.mode : 0;
                // A cell key records the floor: the client's own floor, or the host's floor
                // counter.
                if (pickup is NPCCellKeyItem && Instance != null) state.extra.Add(Instance.IsClient ? Instance.myFloor : Instance.hostFloorCounter);
                return state;
            }
            Gun gun = pickup as Gun;
            if (gun != null)
            {
                if (gun.DuctTapeMergedGunIDs != null)
                    for (int i = 0; i < gun.DuctTapeMergedGunIDs.Count && i < 16; i++)
                        state.mergedGunIds.Add(gun.DuctTapeMergedGunIDs[i]);
                if (gun.HasBeenPickedUp) state.flags |= 1;
                if (gun.HasEverBeenAcquiredByPlayer) state.flags |= 8;
                if (gun.IsMinusOneGun) state.flags |= 16;
                // Negative ammo or clip values are stored as 0.
                state.ammo = Math.Max(0, gun.ammo); state.clip = Math.Max(0, gun.ClipShotsRemaining);
            }
            else
            {
                // Non-guns read their picked-this-run flag through a reflected field, chosen for
                // passive or active items.
                FieldInfo picked = pickup is PassiveItem ? PassivePickedThisRun : ActivePickedThisRun;
                if ((bool)picked.GetValue(pickup)) state.flags |= 1;
                PlayerItem active = pickup as PlayerItem;
                if (active != null)
                {
                    state.timeCooldown = Mathf.Max(0f, active.CurrentTimeCooldown);
                    state.damageCooldown = Mathf.Max(0f, active.CurrentDamageCooldown); state.roomCooldown = Math.Max(0, active.CurrentRoomCooldown); state.uses = Math.Max(0, active.numberOfUses);
                }
            }
            // The item's own mid-game data is appended to extra, and the size check later limits
            // it.
            pickup.MidGameSerialize(state.extra);
            return state;
        }
        /// <summary>
        /// Validates the record and returns its byte size. Fixed part is 31 bytes plus 2 per merged
        /// gun. Extras cost 5 per int or finite float, 2 per bool, 1 per null, 3 plus UTF-8 length
        /// per string. Example: 2 merged ids with extras int, true, "ab" gives 31+4+5+2+5 = 47.
        /// </summary>
        private static int PickupStateEncodedSize(PickupState state)
        {
            if (state == null || state.kind < 1 || state.kind > 4
                || (state.flags & ~(1 | 2 | 4 | 8 | 16)) != 0 || state.extra.Count > 64)
                throw new InvalidDataException("Invalid equipment state.");
            int size = 31 + state.mergedGunIds.Count * 2;
            for (int i = 0; i < state.extra.Count; i++)
            {
                object value = state.extra[i];
                // A float that is not finite matches no case and throws as unsupported.
                if (value is int || value is float && IsFinite((float)value))
                    size += 1 + 4;
                else if (value is bool)
                    size += 2;
                else if (value == null)
                    size += 1;
                else if (value is string)
                {
                    int bytes = Encoding.UTF8.GetByteCount((string)value);
                    if (bytes > 512)
                        throw new InvalidDataException("Equipment string exceeds 512 bytes.");
                    size += 1 + 2 + bytes;
                }
                else throw new InvalidDataException("Equipment state contains an unsupported primitive.");
            }
            if (size > MaxPickupStateBytes)
                throw new InvalidDataException("Equipment state exceeds the datagram budget.");
            return size;
        }
        /// <summary>
        /// Sets layout only when the extras are the two-value payload of a metronome item whose
        /// serializers are not overridden. It returns false when such an item has the wrong kind or
        /// count, and true with a null layout in every other case.
        /// </summary>
        private static bool TryMetronomeLayout(PickupState state, int count, out Type layout)
        {
            layout = null;
            if (count == 0)
                return true;
            MetronomeItem rule = PickupObjectDatabase.GetById(state.pickupId) as MetronomeItem;
            if (rule == null)
                return true;
            Type type = rule.GetType();
            if (type != typeof(MetronomeItem))
            {
                bool basic;
                if (!PickupState.NativeMetronomeSubclasses.TryGetValue(type, out basic))
                {
                    // Delegates bound to virtual methods resolve to the most derived override. A
                    // subclass therefore counts as basic only if both serializers are declared by
                    // MetronomeItem itself, and the answer is cached per type.
                    basic = new Action<List<object>>(rule.MidGameSerialize).Method.DeclaringType == typeof(MetronomeItem)
                        && new Action<List<object>>(rule.MidGameDeserialize).Method.DeclaringType == typeof(MetronomeItem);
                    PickupState.NativeMetronomeSubclasses.Add(type, basic);
                }
                if (!basic)
                    return true;
            }
            layout = type;
            return state.kind == 2 && count == 2;
        }
        /// <summary>
        /// For a metronome payload, extras[0] is the gun id and extras[1] must also be an int. With
        /// a wire map the gun id is translated, and an unmappable id gives -1 and false.
        /// </summary>
        private static bool TryMetronomeGun(PickupState state, out int gunId, out Type layout, CompatPickupWireMap ground = null)
        {
            gunId = -1;
            if (!TryMetronomeLayout(state, state.extra.Count, out layout))
                return false;
            if (layout == null)
                return true;
            if (!(state.extra[0] is int) || !(state.extra[1] is int))
                return false;
            gunId = (int)state.extra[0];
            if (ground != null)
                gunId = ground.ToWirePickupId(gunId, true);
            return gunId >= 0;
        }

        /// <summary>
        /// Encodes a state with the core encoder's defaults of two nulls and -1.
        /// </summary>
        private static byte[] EncodePickupState(PickupState state)
        {
            return EncodePickupStateCore(state, null, null, -1);
        }

    }
}
