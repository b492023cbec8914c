/*
 * Runs the multiplayer handling of secret-room pickups, boss reward pedestals, mimic rolls and
 * world consumable pickups. On the host, pickups already placed in newly opened secret rooms are
 * adopted: coins are observed, and equipment becomes personal loot templates that
 * MaterializePersonalLoot turns into one item per participant slot 0 to 3. Converted boss
 * pedestals feed the same template list, which holds at most 256 entries, and
 * BackfillPersonalLootForLateJoins retries any slot that has no item yet. On clients, recorded
 * secret-room spawns and network pickups drive sweeps that destroy local copies of pre-placed
 * pickups near them. The static hooks take __instance and either let the native method run or
 * override it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each opened secret room is handled at most once. It is added to adoptedSecretRooms while
        /// the room list is gathered, before any pickup is examined, so a pickup that shows up in
        /// that room after this call is never adopted by a later call.
        /// </summary>
        private void AdoptOpenedSecretRoomPrePlacedPickups(GameManager gm)
        {
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null || gm.Dungeon.data.rooms == null)
                return;
            List<RoomHandler> opened = null;
            foreach (RoomHandler room in gm.Dungeon.data.rooms)
            {
                if (!IsOpenedSecretRoom(room) || adoptedSecretRooms.Contains(room))
                    continue;
                if (opened == null)
                    opened = new List<RoomHandler>();
                opened.Add(room);
                adoptedSecretRooms.Add(room);
            }
            // A null list means no room was newly opened, so the scene-wide FindObjectsOfType scan
            // is skipped entirely.
            if (opened == null)
                return;
            PickupObject[] pickups = UnityEngine.Object.FindObjectsOfType<PickupObject>();
            for (int i = 0; i < pickups.Length; i++)
            {
                PickupObject pickup = pickups[i];
                if (pickup is NPCCellKeyItem || IsOwnedOrNonGroundPickup(pickup))
                    continue;
                int objectId = pickup.GetInstanceID();
                // An id found in any of these tracking sets means the pickup is already networked,
                // waiting as a local drop, retired, or a known coin. Adopting it again would give
                // it a second network identity.
                if (coinIdByObject.ContainsKey(objectId) || netPickupsByObject.ContainsKey(objectId) ||
                    pendingLocalDrops.ContainsKey(objectId) || retiredPickupObjects.Contains(objectId) ||
                    ContainsAnnouncedCoin(objectId))
                    continue;
                // The room is found from the pickup's world position, so a pickup in an opened
                // room counts even if it is not parented under that room.
                RoomHandler room = pickup.transform.position.GetAbsoluteRoom();
                if (room == null || !opened.Contains(room))
                    continue;
                // Coins are not split per player. They only go through ObserveWorldCoin and are
                // counted, and meta currency is also counted separately.
                CurrencyPickup coin = pickup as CurrencyPickup;
                if (coin != null)
                {
                    if (coin.IsMetaCurrency)
                        metaCoinsAdopted++;
                    ObserveWorldCoin(coin);
                    groundLootSweepAdopted++;
                    continue;
                }
                if (EquipmentKind(pickup) == EquipmentPickupKind.None)
                    continue;
                PickupState state = CapturePickupState(pickup);
                if (state == null)
                    continue;
                // Passing false gives the template a "world:" token rather than "boss:".
                RegisterPersonalWorldLoot(pickup, state, false);
                groundLootSweepAdopted++;
            }
        }

        /// <summary>
        /// True only when bit 1 of state.flags is clear and the pickup's position lies in a room
        /// listed in bossRewardRooms. For example, flags 2 passes the bit test and flags 3 fails
        /// it. Both arguments must be non-null.
        /// </summary>
        private bool IsPersonalBossDrop(PickupObject pickup, PickupState state)
        {
            return (state.flags & 1) == 0 &&
                bossRewardRooms.Contains(pickup.transform.position.GetAbsoluteRoom());
        }

        /// <summary>
        /// Once 64 records exist, new spawns are dropped without notice. A spawn with the same
        /// pickup id within 0.2 units (the square root of 0.04) of an existing record is treated as
        /// a repeat and not stored.
        /// </summary>
        private void RecordClientSecretRoomSpawn(Vector2 position, int pickupObjectId)
        {
            if (clientSecretRoomSpawns.Count >= 64)
                return;
            foreach (SecretRoomSpawnRecord record in clientSecretRoomSpawns)
            {
                if (record.pickupObjectId == pickupObjectId && (record.position - position).sqrMagnitude <= 0.04f)
                    return;
            }
            SecretRoomSpawnRecord item = new SecretRoomSpawnRecord();
            item.position = position;
            item.pickupObjectId = pickupObjectId;
            clientSecretRoomSpawns.Add(item);
        }

        /// <summary>
        /// Returns true only when it destroyed the candidate. The networked instance passed as
        /// excludePickup, coins and items for sale are never touched. With allowInactive set, the
        /// inline checks below take the place of IsOwnedOrNonGroundPickup.
        /// </summary>
        private bool TryDestroySecretRoomDuplicateCandidate(
            PickupObject localDup, Vector2 position, int pickupObjectId, PickupObject excludePickup, bool allowInactive)
        {
            if (localDup == null || localDup.gameObject == null || object.ReferenceEquals(localDup, excludePickup) ||
                localDup is CurrencyPickup || localDup.IsBeingSold)
                return false;
            if (allowInactive)
            {
                // Hierarchy scans include inactive children, but this checks activeSelf rather
                // than activeInHierarchy. A pickup whose own object is active still qualifies
                // while it sits under an inactive room parent. A pickup within the square root of
                // 0.0001 of the world origin is skipped. So is anything parented under a
                // player, enemy, pedestal, shop item, chest or gun hand.
                if (!localDup.gameObject.activeSelf || localDup.transform.position.sqrMagnitude <= 0.0001f ||
                    localDup.GetComponentInParent<PlayerController>() != null ||
                    localDup.GetComponentInParent<AIActor>() != null || localDup.GetComponentInParent<RewardPedestal>() != null ||
                    localDup.GetComponentInParent<ShopItemController>() != null ||
                    localDup.GetComponentInParent<Chest>() != null || localDup.GetComponentInParent<GunHandController>() != null)
                    return false;
                // A gun is kept if it has an owner, is registered in NativeEnemyGuns, or is out of
                // the world, already picked up, has no DebrisObject and has no parent.
                Gun preplacedGun = localDup as Gun;
                if (preplacedGun != null && (preplacedGun.CurrentOwner != null || NativeEnemyGuns.ContainsKey(preplacedGun) ||
                    (!preplacedGun.IsInWorld && preplacedGun.HasBeenPickedUp &&
                    preplacedGun.GetComponent<DebrisObject>() == null &&
                    preplacedGun.transform.parent == null)))
                    return false;
                PassiveItem preplacedItem = localDup as PassiveItem;
                if (preplacedItem != null && (preplacedItem.PickedUp || preplacedItem.Owner != null))
                    return false;
                PlayerItem playerItem = localDup as PlayerItem;
                if (playerItem != null && playerItem.PickedUp)
                    return false;
                HealthPickup health = localDup as HealthPickup;
                // The picked-up state of health and key pickups is read through reflected fields.
                // When a field is null, that check is skipped and the pickup can still be
                // destroyed.
                if (health != null && HealthPickedUpField != null &&
                    object.Equals(HealthPickedUpField.GetValue(health), true))
                    return false;
                KeyBulletPickup key = localDup as KeyBulletPickup;
                if (key != null && KeyPickedUpField != null && object.Equals(KeyPickedUpField.GetValue(key), true))
                    return false;
                AmmoPickup preplacedAmmo = localDup as AmmoPickup;
                if (preplacedAmmo != null && preplacedAmmo.pickedUp)
                    return false;
            }
            else if (IsOwnedOrNonGroundPickup(localDup))
            {
                return false;
            }
            // Tracked ids are never destroyed, so networked copies and coins survive even when
            // they sit right next to the spawn position.
            int objectId = localDup.GetInstanceID();
            if (netPickupsByObject.ContainsKey(objectId) || pendingLocalDrops.ContainsKey(objectId) ||
                retiredPickupObjects.Contains(objectId) || coinIdByObject.ContainsKey(objectId) ||
                ContainsAnnouncedCoin(objectId))
                return false;
            float distanceSq = ((Vector2)localDup.transform.position - position).sqrMagnitude;
            // Two radii apply. A pickup with the same id matches within 2 units (squared distance
            // 4), and any pickup matches within 1 unit. For example, a different item 1.5 units
            // away is kept, while the same item at that distance is destroyed.
            if ((localDup.PickupObjectId == pickupObjectId && distanceSq <= 4f) || distanceSq <= 1f)
            {
                DestroyGroundPickup(localDup, "secret-room-preplaced");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Client only. The first pass walks the room's hierarchy, including inactive children. The
        /// second pass uses the preloaded array or a fresh FindObjectsOfType scan, which returns
        /// only active objects.
        /// </summary>
        private void CleanupClientSecretRoomPrePlacedDuplicates(
            Vector2 position, int pickupObjectId, PickupObject excludePickup,
            PickupObject[] preloadedLocals = null, RoomHandler room = null)
        {
            if (!IsClient)
                return;
            // The room is resolved from the position only when no room was given and the dungeon
            // data exists.
            if (room == null && GameManager.HasInstance && GameManager.Instance.Dungeon != null &&
                GameManager.Instance.Dungeon.data != null)
                room = position.GetAbsoluteRoom();
            if (room != null && room.hierarchyParent != null)
            {
                PickupObject[] hierarchy = room.hierarchyParent.GetComponentsInChildren<PickupObject>(true);
                for (int i = 0; i < hierarchy.Length; i++)
                {
                    TryDestroySecretRoomDuplicateCandidate(
                        hierarchy[i], position, pickupObjectId, excludePickup, true);
                }
            }
            PickupObject[] locals = preloadedLocals ?? UnityEngine.Object.FindObjectsOfType<PickupObject>();
            for (int i = 0; i < locals.Length; i++)
            {
                TryDestroySecretRoomDuplicateCandidate(
                    locals[i], position, pickupObjectId, excludePickup, false);
            }
        }

        /// <summary>
        /// Unlike the host's adoption pass, a room is marked as swept only when a recorded spawn or
        /// a network pickup lies in it. An opened room with neither is checked again on the next
        /// call. The scene scan is done at most once per call and only when a match is found.
        /// </summary>
        private void SweepOpenedClientSecretRooms(GameManager gm)
        {
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null || gm.Dungeon.data.rooms == null)
                return;
            List<RoomHandler> opened = null;
            foreach (RoomHandler room in gm.Dungeon.data.rooms)
            {
                if (!IsOpenedSecretRoom(room) || clientSweptSecretRooms.Contains(room))
                    continue;
                if (opened == null)
                    opened = new List<RoomHandler>();
                opened.Add(room);
            }
            if (opened == null)
                return;
            PickupObject[] preloadedLocals = null;
            for (int i = 0; i < clientSecretRoomSpawns.Count; i++)
            {
                SecretRoomSpawnRecord spawn = clientSecretRoomSpawns[i];
                RoomHandler room = spawn.position.GetAbsoluteRoom();
                if (room == null || !opened.Contains(room))
                    continue;
                if (preloadedLocals == null)
                    preloadedLocals = UnityEngine.Object.FindObjectsOfType<PickupObject>();
                // Recorded spawns have no local instance to protect, so nothing is excluded.
                CleanupClientSecretRoomPrePlacedDuplicates(
                    spawn.position, spawn.pickupObjectId, null, preloadedLocals, room);
                clientSweptSecretRooms.Add(room);
            }
            foreach (NetPickup item in netPickupsById.Values)
            {
                if (item == null)
                    continue;
                RoomHandler room = item.position.GetAbsoluteRoom();
                if (room == null || !opened.Contains(room))
                    continue;
                if (preloadedLocals == null)
                    preloadedLocals = UnityEngine.Object.FindObjectsOfType<PickupObject>();
                // The network pickup's own local object is excluded so that it is not destroyed as
                // a duplicate of itself.
                CleanupClientSecretRoomPrePlacedDuplicates(
                    item.position, item.pickupObjectId, item.pickup, preloadedLocals, room);
                clientSweptSecretRooms.Add(room);
            }
        }

        /// <summary>
        /// The original must be a free ground pickup that is not yet networked and has no pending
        /// template. The token joins the kind, hostFloorCounter and an increasing sequence: floor 3
        /// with sequence 17 gives "world:3:17". The template is stored, and then every slot is
        /// materialized right away.
        /// </summary>
        private void RegisterPersonalWorldLoot(PickupObject original, PickupState state, bool bossReward, RainbowLootGroup rainbowGroup = null)
        {
            if (original == null || netPickupsByObject.ContainsKey(original.GetInstanceID()))
                return;
            if (IsOwnedOrNonGroundPickup(original))
                return;
            // This check blocks a second template for the same original while the local
            // participant's share is still outstanding.
            if (IsPendingPersonalLoot(original))
                return;
            NPCCellKeyItem cellReward = original as NPCCellKeyItem;
            if (cellReward != null && cellReward.IsBeingDestroyed)
                return;
            Vector2 position = original.transform.position;
            string token = (bossReward ? "boss:" : "world:") + hostFloorCounter + ":" + (++personalLootSequence);
            if (state.kind == EquipmentPickupKind.Consumable)
                LogBoth("Personal world loot id=" + state.pickupId + " value=" + state.ammo + " at " + position +
                    " authored for slots: " + ParticipantSlots());
            PersonalLootTemplate template = new PersonalLootTemplate();
            template.state = state;
            template.original = original;
            template.token = token;
            template.position = position;
            template.bossReward = bossReward;
            template.rainbowGroup = rainbowGroup;
            personalLootTemplates.Add(template);
            // Once there are more than 256 templates, the oldest are dropped and counted. A
            // dropped template is never backfilled.
            while (personalLootTemplates.Count > 256)
            {
                personalLootTemplates.RemoveAt(0);
                personalLootTemplateDrops++;
            }
            for (int slot = 0; slot <= 3; slot++)
                MaterializePersonalLoot(template, slot);
        }

        /// <summary>
        /// True when some template wraps this pickup and has not yet materialized for the local
        /// participantId.
        /// </summary>
        private bool IsPendingPersonalLoot(PickupObject pickup)
        {
            foreach (PersonalLootTemplate template in personalLootTemplates)
            {
                if (template.original == pickup && !template.materializedOwners.Contains(participantId))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Each owner gets at most one item per template, tracked by materializedOwners. Every
        /// failure path takes the owner out again, so BackfillPersonalLootForLateJoins can retry
        /// it. Empty slots (Guid.Empty) are skipped.
        /// </summary>
        private void MaterializePersonalLoot(PersonalLootTemplate template, int slot)
        {
            if (template == null || slot < 0 || slot > 3)
                return;
            Guid owner = ParticipantForSlot(slot);
            if (owner == Guid.Empty || template.materializedOwners.Contains(owner))
                return;
            // An owner in the rainbow group's selectedOwners gets no item from this template and
            // is only marked as done. For slot 0, the original ground pickup is also destroyed.
            if (template.rainbowGroup != null && template.rainbowGroup.selectedOwners.Contains(owner))
            {
                template.materializedOwners.Add(owner);
                if (slot == 0)
                    DestroyGroundPickup(template.original, "rainbow-not-selected");
                return;
            }
            // The capacity check runs before the owner is marked, so when the host is full the
            // slot simply stays open for a later backfill.
            if (!HasHostPickupCapacity(1))
                return;
            template.materializedOwners.Add(owner);
            PickupState rewardState = template.state;
            bool pedestalReward = template.pedestalVariant != 0;
            if (pedestalReward)
            {
                // Keep looking for room for later slots instead of stacking them on the original pedestal.
                Vector2 placement = template.position;
                // After a failed placement, slots other than 0 wait one second of unscaled time
                // before trying again. Slot 0 always uses the origin position and the original
                // pedestal.
                if (slot != 0 && Time.unscaledTime < template.pedestalPlacementRetryAt)
                {
                    template.materializedOwners.Remove(owner);
                    return;
                }
                if (slot != 0 && !TryPersonalPedestalPosition(template, out placement))
                {
                    template.materializedOwners.Remove(owner);
                    // The wait is logged only the first time, while the retry time is still 0.
                    if (template.pedestalPlacementRetryAt == 0f)
                        LogBoth("PEDESTAL-PLACEMENT-WAIT slot=" + slot + " origin=" + template.position);
                    template.pedestalPlacementRetryAt = Time.unscaledTime + 1f;
                    return;
                }
                // Slot 0 keeps the captured state. Other slots roll their own reward from the slot
                // number and the template token, and every slot gets a copy for acquisition.
                PickupState pedestalState = slot == 0 ? rewardState : RollPersonalRewardState(rewardState, slot, template.token);
                pedestalState = pedestalState.CopyForAcquisition();
                NetPickup item = CreatePedestalPickup(
                    nextPickupNetId++, pedestalState, placement, owner,
                    template.pedestalVariant, slot == 0 ? template.pedestal : null);
                if (item == null)
                {
                    template.materializedOwners.Remove(owner);
                    return;
                }
                PublishPickupDefinition(item);
            }
            else if (slot == 0)
            {
                // For slot 0, the native object itself is registered as owned by slot 0's
                // participant, so no network id is used.
                if (template.original != null)
                    RegisterOwnedHostPickup(rewardState.pickupId, template.original, owner, template.rainbowGroup);
            }
            else
            {
                // Items in a rainbow group keep the same state in every slot. Other items are
                // rolled per slot like pedestal rewards.
                PickupState personalState = template.rainbowGroup != null
                    ? rewardState : RollPersonalRewardState(rewardState, slot, template.token);
                personalState = personalState.CopyForAcquisition();
                // The network id is used up even if creating the pickup fails.
                int item = nextPickupNetId++;
                NetPickup net = CreateOwnedSharedPickup(item, personalState, template.position, owner);
                if (net == null)
                {
                    template.materializedOwners.Remove(owner);
                    return;
                }
                net.rainbowGroup = template.rainbowGroup;
                if (personalState.pickupId != rewardState.pickupId)
                    LogBoth("Personal world reward rolled slot=" + slot + " from=" + rewardState.pickupId + " to=" + personalState.pickupId);
                PublishPickupDefinition(net);
            }
            if (template.bossReward)
                personalBossLootCreated++;
            else
                personalWorldLootCreated++;
        }

        /// <summary>
        /// Host only, after the session has started. This retries every slot that now has a
        /// participant but no item. personalLootBackfilled counts attempts, because
        /// MaterializePersonalLoot can still return without creating anything.
        /// </summary>
        private void BackfillPersonalLootForLateJoins()
        {
            if (IsClient || !sessionStarted || personalLootTemplates.Count == 0)
                return;
            for (int i = 0; i < personalLootTemplates.Count; i++)
            {
                PersonalLootTemplate template = personalLootTemplates[i];
                for (int slot = 0; slot <= 3; slot++)
                {
                    Guid owner = ParticipantForSlot(slot);
                    if (owner == Guid.Empty || template.materializedOwners.Contains(owner))
                        continue;
                    MaterializePersonalLoot(template, slot);
                    personalLootBackfilled++;
                }
            }
        }

        /// <summary>
        /// Host only. A pedestal that still has contents and is not picked up qualifies if it is a
        /// boss reward pedestal, holds the dungeon's mastery token, or stands in a room listed in
        /// bossRewardRooms. It is skipped while configuringPedestalView is set and once it has been
        /// converted.
        /// </summary>
        public static void BossPedestalContentsPostfix(RewardPedestal __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient ||
                __instance == null || __instance.contents == null || __instance.pickedUp)
                return;
            RoomHandler bossRoom = __instance.GetAbsoluteParentRoom();
            PickupObject dungeonToken = __instance.contents != null && GameManager.HasInstance &&
                GameManager.Instance.Dungeon != null &&
                __instance.contents.PickupObjectId == GameManager.Instance.Dungeon.BossMasteryTokenItemId
                ? __instance.contents
                : null;
            if (!__instance.IsBossRewardPedestal &&
                dungeonToken == null &&
                !plugin.bossRewardRooms.Contains(bossRoom))
                return;
            if (plugin.configuringPedestalView ||
                plugin.convertedBossPedestals.Contains(__instance.GetInstanceID()))
                return;
            PickupState state = CapturePickupState(__instance.contents);
            if (state == null)
                return;
            var variant = plugin.PedestalVariant(__instance);
            // When the variant is unknown, the pedestal is not marked as converted, so a later
            // call can try again.
            if (variant == 0)
            {
                plugin.LogBoth("PEDESTAL-WAIT unknown native prefab " + __instance.name);
                return;
            }
            // The pedestal is marked before any slot is materialized, so later calls for the same
            // pedestal stop at the check above.
            plugin.convertedBossPedestals.Add(__instance.GetInstanceID());
            Vector2 originPosition = __instance.transform.position;
            string token = "pedestal:" + plugin.hostFloorCounter + ":" + (++plugin.personalLootSequence);
            PersonalLootTemplate template = new PersonalLootTemplate();
            template.state = state;
            template.token = token;
            template.position = originPosition;
            template.bossReward = true;
            template.pedestal = __instance;
            template.pedestalVariant = variant;
            plugin.personalLootTemplates.Add(template);
            while (plugin.personalLootTemplates.Count > 256)
            {
                plugin.personalLootTemplates.RemoveAt(0);
                plugin.personalLootTemplateDrops++;
            }
            // Host creates all four personalized displays, including its own.
            for (int slot = 0; slot <= 3; slot++)
                plugin.MaterializePersonalLoot(template, slot);
            plugin.LogBoth("Boss pedestal distributed id=" + state.pickupId + " at " + originPosition);
        }

        /// <summary>
        /// Returns false only for pedestals this code has already converted, which stops the native
        /// method from running on them.
        /// </summary>
        public static bool ConvertedPedestalMimicGuard(RewardPedestal __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin == null || __instance == null ||
                !plugin.convertedBossPedestals.Contains(__instance.GetInstanceID());
        }

        /// <summary>
        /// Counters are joined in a fixed layout: 12 rolls with 3 averaged, 8 chest decisions and 4
        /// pedestal decisions give "12/avg3:c8:p4".
        /// </summary>
        private static string DescribeMimicAuthority()
        {
            return mimicRolls + "/avg" + mimicRollsAveraged + ":c" + mimicDecisionsChest +
                ":p" + mimicDecisionsPedestal;
        }

        /// <summary>
        /// Returning false leaves the roll to the game. That happens on clients, with an override
        /// chance of 0 or more, with no prerequisites, with a base chance of 0 or less, or before
        /// the session starts. Returning true means result holds the decision.
        /// </summary>
        private static bool TryRollMimicWithAverageCurse(
            bool pedestal, float overrideChance, List<DungeonPrerequisite> prerequisites,
            float baseChance, float perCurseChance, out bool result)
        {
            result = false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient)
                return false;
            if (overrideChance >= 0f)
                return false;
            if (prerequisites == null || baseChance <= 0f)
                return false;
            // Until a session is established also preserve the original single-player semantics.
            if (!plugin.sessionStarted)
                return false;
            for (int i = 0; i < prerequisites.Count; i++)
            {
                DungeonPrerequisite prerequisite = prerequisites[i];
                // An unmet prerequisite decides "no mimic". The roll is counted, but neither the
                // chest nor the pedestal counter is.
                if (prerequisite != null && !prerequisite.CheckConditionsFulfilled())
                {
                    result = false;
                    mimicRolls++;
                    return true;
                }
            }
            int sharedCurse = plugin.AverageCurse();
            int hostCurse = 0;
            // The host's own curse is used only for the log and for the averaged counter. If the
            // lookup fails, it stays 0.
            try { hostCurse = PlayerStats.GetTotalCurse(); }
            catch (Exception) { }
            // The chance grows with the averaged curse, not the host's curse: base 0.02, 0.01 per
            // curse and an average of 3 give 0.05. Adding 10 for the necklace pushes the chance
            // above 1, and Random.value never exceeds 1, so the result is then always true.
            float fraction = baseChance + perCurseChance * sharedCurse;
            if (PassiveItem.IsFlagSetAtAll(typeof(MimicToothNecklaceItem)))
                fraction += 10f;
            mimicRolls++;
            if (sharedCurse != hostCurse)
                mimicRollsAveraged++;
            result = UnityEngine.Random.value <= fraction;
            plugin.LogBoth("Mimic roll " + (pedestal ? "pedestal" : "chest") + " avgCurse=" + sharedCurse +
                " localCurse=" + hostCurse +
                " chance=" + fraction.ToString("0.###") + " -> " + result);
            if (pedestal)
                mimicDecisionsPedestal++;
            else
                mimicDecisionsChest++;
            return true;
        }

        /// <summary>
        /// For chests: when the shared roll decided, __result is set and false skips the native
        /// method. Otherwise true lets it run.
        /// </summary>
        public static bool MimicChanceAverageCursePrefix(SharedDungeonSettings __instance,
            float overrideChance, ref bool __result)
        {
            if (__instance == null)
                return true;
            bool result;
            if (!TryRollMimicWithAverageCurse(false, overrideChance, __instance.MimicPrerequisites,
                    __instance.MimicChance, __instance.MimicChancePerCurseLevel, out result))
                return true;
            __result = result;
            return false;
        }

        /// <summary>
        /// The same as the chest prefix, but it uses the pedestal mimic settings and counts as a
        /// pedestal decision.
        /// </summary>
        public static bool PedestalMimicChanceAverageCursePrefix(SharedDungeonSettings __instance,
            float overrideChance, ref bool __result)
        {
            if (__instance == null)
                return true;
            bool result;
            if (!TryRollMimicWithAverageCurse(true, overrideChance, __instance.PedestalMimicPrerequisites,
                    __instance.PedestalMimicChance, __instance.PedestalMimicChancePerCurseLevel, out result))
                return true;
            __result = result;
            return false;
        }

        /// <summary>
        /// True when the pickup is networked, pending as a local drop, or retired.
        /// </summary>
        private bool IsNetworkGroundPickup(PickupObject pickup)
        {
            return pickup != null && (netPickupsByObject.ContainsKey(pickup.GetInstanceID()) ||
                pendingLocalDrops.ContainsKey(pickup.GetInstanceID()) ||
                retiredPickupObjects.Contains(pickup.GetInstanceID()));
        }

        /// <summary>
        /// Returning true lets the native collision run. Ghosts never take meta coins, and
        /// MetaCoinRules decides the other blocked cases, which are counted in metaGhostTouches.
        /// Other coins always run natively. An untracked pickup runs natively, except on a client
        /// inside an opened secret room when it is not for sale. A tracked pickup is always routed
        /// to EquipmentPickupPrefix.
        /// </summary>
        public static bool WorldConsumableCollisionPrefix(PickupObject __instance, SpeculativeRigidbody __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // While applyingPickupGrant is set, the grant code's own Pickup call passes straight
            // through to the native method.
            if (plugin == null || !plugin.sessionStarted || plugin.applyingPickupGrant)
                return true;
            CurrencyPickup coin = __instance as CurrencyPickup;
            if (coin != null && coin.IsMetaCurrency)
            {
                PlayerController coinPlayer = __0 != null ? __0.GetComponent<PlayerController>() : null;
                if (coinPlayer != null && coinPlayer.IsGhost)
                    return false;
                GameManager game = GameManager.Instance;
                if (MetaCoinRules.ShouldBlockMetaCollision(
                    coinPlayer != null, game != null && coinPlayer == game.PrimaryPlayer,
                    game == null || game.IsFoyer, game == null || game.IsLoadingLevel,
                    plugin.IsClient && (plugin.pendingStartSeen || plugin.followLoadTimer >= 0f ||
                        plugin.clientLoadingFloor != null)))
                {
                    plugin.metaGhostTouches++;
                    return false;
                }
                return true;
            }
            if (coin != null)
                return true;
            if (!plugin.IsNetworkGroundPickup(__instance))
            {
                if (plugin.IsClient && !__instance.IsBeingSold && __instance.transform != null &&
                    IsOpenedSecretRoom(__instance.transform.position.GetAbsoluteRoom()))
                    return false;
                return true;
            }
            PlayerController player = __0 != null ? __0.GetComponent<PlayerController>() : null;
            if (player != null)
                EquipmentPickupPrefix(__instance, player);
            return false;
        }

        /// <summary>
        /// Only network pickups are intercepted. Ghosts, a locally downed player, dead players, and
        /// players with no max health touching a pickup that gives no armor are blocked completely.
        /// Otherwise the pickup is either stored as a heart deposit or handed to the equipment
        /// pickup path, and the native method never runs.
        /// </summary>
        public static bool WorldHeartStoragePrefix(HealthPickup __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsNetworkGroundPickup(__instance))
                return true;
            if (__0 != null && (__0.IsGhost || plugin.localDowned ||
                (__0.healthHaver != null && (__0.healthHaver.IsDead ||
                 (__0.healthHaver.GetMaxHealth() <= 0f && __instance.armorAmount <= 0f)))))
                return false;
            if (plugin.HeartStorageDepositApplies(__instance, __0))
            {
                plugin.RequestHeartDeposit(__instance, __0);
                return false;
            }
            EquipmentPickupPrefix(__instance, __0);
            return false;
        }

        /// <summary>
        /// The player must be alive and not a ghost. A health pickup in normal mode is collectable
        /// when it gives armor, when the player is below max health, or when synergy 116 is active.
        /// In swapped mode it needs a heal amount or missing health. Ammo needs a current gun that
        /// can gain ammo, is not infinite, and is below its adjusted max. Anything else is always
        /// collectable.
        /// </summary>
        private static bool CanCollectWorldConsumable(PickupObject pickup, PlayerController player)
        {
            if (player == null || player.IsGhost || player.healthHaver == null || player.healthHaver.IsDead)
                return false;
            NPCCellKeyItem cellReward = pickup as NPCCellKeyItem;
            if (cellReward != null)
                return !cellReward.IsBeingDestroyed;
            HealthPickup health = pickup as HealthPickup;
            if (health != null)
            {
                if (!player.HealthAndArmorSwapped)
                    return health.armorAmount > 0 ||
                        player.healthHaver.GetCurrentHealth() < player.healthHaver.GetMaxHealth() ||
                        player.HasActiveBonusSynergy((CustomSynergyType)116, false);
                return health.healAmount > 0f ||
                    player.healthHaver.GetCurrentHealth() < player.healthHaver.GetMaxHealth();
            }
            AmmoPickup ammo = pickup as AmmoPickup;
            return ammo == null || (player.CurrentGun != null && player.CurrentGun.CanGainAmmo &&
                !player.CurrentGun.InfiniteAmmo && player.CurrentGun.ammo < player.CurrentGun.AdjustedMaxAmmo);
        }

        /// <summary>
        /// A null pickup means a pooled grant. The database prefab is checked, cloned at the
        /// player's center and given the state. If the clone cannot be collected, it is destroyed.
        /// Returns whether the player actually gained the pickup.
        /// </summary>
        private bool TryAcquireWorldConsumable(PickupState state, PickupObject pickup, PlayerController player)
        {
            bool pooled = pickup == null;
            if (pooled)
            {
                PickupObject original = PickupObjectDatabase.GetById(state.pickupId);
                if (original == null || EquipmentKind(original) != EquipmentPickupKind.Consumable ||
                    !CanCollectWorldConsumable(original, player))
                    return false;
                // Never move or enable the database-owned prefab; work on a clone of it.
                pickup = UnityEngine.Object.Instantiate(
                    original.gameObject, player.CenterPosition, Quaternion.identity).GetComponent<PickupObject>();
                ApplyPickupState(pickup, state, false, false);
            }
            if (!CanCollectWorldConsumable(pickup, player))
            {
                if (pooled)
                    DestroyGroundPickup(pickup);
                return false;
            }
            bool oldApplying = applyingPickupGrant;
            // The flag is saved and restored in finally, so nested grants and exceptions leave it
            // as it was.
            applyingPickupGrant = true;
            try
            {
                pickup.gameObject.SetActive(true);
                HealthPickup health = pickup as HealthPickup;
                // A player at full health who gets a health pickup with no armor, with synergy 116
                // active, is handled through OnTrigger instead of Pickup and counts as a success.
                if (health != null && !player.HealthAndArmorSwapped && health.armorAmount == 0 &&
                    player.healthHaver.GetCurrentHealth() == player.healthHaver.GetMaxHealth() &&
                    player.HasActiveBonusSynergy((CustomSynergyType)116, false))
                {
                    health.OnTrigger(player.specRigidbody, health.specRigidbody, null);
                    return true;
                }
                SilencerItem silencer = pickup as SilencerItem;
                if (silencer != null)
                    silencer.ForceAsExtant = true;
                NPCCellKeyItem cellReward = pickup as NPCCellKeyItem;
                // DropLogic runs only when the cell key is not already among the player's
                // additional items. Success is then judged by whether it ended up there.
                if (cellReward != null && !player.additionalItems.Contains(cellReward))
                    cellReward.DropLogic();
                if (cellReward != null)
                    cellReward.enabled = false;
                pickup.Pickup(player);
                if (cellReward != null)
                    return player.additionalItems.Contains(cellReward);
                AmmoPickup ammo = pickup as AmmoPickup;
                // Ammo counts only if it was marked picked up, and every other kind counts as a
                // success.
                return ammo == null || ammo.pickedUp;
            }
            finally { applyingPickupGrant = oldApplying; }
        }

        /// <summary>
        /// The secret-room, boss-room, pedestal, roll and template state is reset, along with the
        /// loot sequence and the sweep timer. hostFloorCounter and the statistics counters are left
        /// unchanged.
        /// </summary>
        private void ClearWorldLootState()
        {
            currencySpawnDepth = 0;
            bossRewardRooms.Clear();
            adoptedSecretRooms.Clear();
            clientSecretRoomSpawns.Clear();
            clientSweptSecretRooms.Clear();
            clientSecretRoomSweepTimer = 0f;
            convertedBossPedestals.Clear();
            personalRewardRolls.Clear();
            personalLootSequence = 0;
            personalLootTemplates.Clear();
        }

        private int SessionPlayerCount()
        {
            // The count includes the local player. A client counts its remote players, and the
            // host counts its assigned participants: a host with 2 assigned gives 3.
            return (IsClient ? remotePlayers.Count : CountAssigned()) + 1;
        }

        private void TickMineCartSeats()
        {
            // With a single player, seat planning is skipped. Otherwise the plan runs before the
            // reconcile step.
            if (SessionPlayerCount() <= 1)
                return;
            TickMineCartSeatPlan();
            TickMineCartSeatReconcile();
        }
    }
}
