/*
 * Saves, loads and reapplies the state of NPC shops so that a shop can be rebuilt to match a
 * recovery snapshot. RestoreNpcShopState removes the shop's live items and sold-out signs, builds
 * new items from the saved slots, and writes the saved counters into private shop fields through
 * reflection. It then reconfigures the shopkeeper and stores the saved dialogue values on an
 * NpcShopRestoredFsm component, which NpcShopFsmEnabled applies once the FSM has started. While
 * shelves and animations are rebuilt, the shared npcShopRebuilding and npcShopRestoringAnimator
 * members are set, and finally blocks reset them. The Write and Read methods must stay in the same
 * field order, and each read validates its values through RequireRecovery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reflection handle for the shop's list of item prefabs; RestoreNpcShopState reads it and
        /// then rebuilds it in anchor order.
        /// </summary>
        private static readonly FieldInfo NpcShopPrefabs;
        /// <summary>
        /// Reflection handle for the shop's caught flag, copied from the saved state.
        /// </summary>
        private static readonly FieldInfo NpcShopCaught;
        /// <summary>
        /// Reflection handle for the shop's steal chance, copied from the saved state.
        /// </summary>
        private static readonly FieldInfo NpcShopStealChance;
        /// <summary>
        /// Reflection handle for the shop's stolen count, copied from the saved state.
        /// </summary>
        private static readonly FieldInfo NpcShopStolen;
        /// <summary>
        /// Reflection handle for a ShopItemController's acquired flag, set on each restored item.
        /// </summary>
        private static readonly FieldInfo NpcShopItemAcquired;

        /// <summary>
        /// Replaces a shop's live contents with the saved snapshot. Each holder or sign object it
        /// instantiates is appended to created when created is not null. A saved slot whose anchor
        /// or pickup cannot be resolved makes RequireRecovery fail partway through the rebuild.
        /// </summary>
        private void RestoreNpcShopState(NpcShopRuntime runtime, NpcShopState saved, List<GameObject> created)
        {
            BaseShopController shop = runtime.shop;
            RoomHandler room = (RoomHandler)NpcShopRoom.GetValue(shop);
            List<ShopItemController> currentItems = (List<ShopItemController>)NpcShopItems.GetValue(shop);
            List<GameObject> prefabs = (List<GameObject>)NpcShopPrefabs.GetValue(shop);
            // Removes the encounter GUIDs of the current prefabs so that the restored items, which
            // add their own GUIDs back, are not counted twice.
            foreach (GameObject prefab in prefabs)
            {
                if (prefab == null) continue;
                EncounterTrackable trackable = prefab.GetComponent<EncounterTrackable>();
                if (trackable != null) GameManager.Instance.ExtantShopTrackableGuids.Remove(trackable.EncounterGuid);
            }
            // Deregisters each item from the room and the UI label root before destroying it.
            // SetActive(false) hides it right away, because Destroy is deferred.
            foreach (ShopItemController item in currentItems)
            {
                if (item == null) continue;
                room.DeregisterInteractable(item);
                GameUIRoot.Instance.DeregisterDefaultLabel(item.transform);
                item.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(item.gameObject);
            }
            currentItems.Clear();
            // Clears each slot's sold-out sign and item reference, so slots that the snapshot
            // leaves empty hold nothing stale.
            foreach (NpcShopSlotRuntime slot in runtime.slots)
            {
                if (slot.sign != null) UnityEngine.Object.Destroy(slot.sign);
                slot.item = null;
            }
            // A zone stays active only if some saved slot with a real pickup (id of 0 or more)
            // lies within 0.1 units of one of its anchors; a squared distance below 0.01 means
            // under 0.1. Each body is enabled only when the zone is active and its own enabled
            // flag is set.
            foreach (NpcShopZone zone in runtime.zones)
            {
                bool active = false;
                foreach (Transform anchor in zone.zone.spawnPositions)
                    if (saved.slots.Exists(slot => slot.pickup >= 0 &&
                        ((Vector2)slot.position - (Vector2)anchor.position).sqrMagnitude < 0.01f)) active = true;
                zone.zone.gameObject.SetActive(active);
                for (int i = 0; i < zone.bodies.Length; i++) zone.bodies[i].enabled = active && zone.enabled[i];
            }
            // Raised for the whole rebuild and reset in the finally block, even when
            // RequireRecovery throws.
            npcShopRebuilding = true;
            try
            {
                // Sorts a copy of the slots by saved index, so items are created in their recorded
                // order; indices 2, 0, 1 are processed as 0, 1, 2.
                List<NpcShopSlot> orderedSlots = new List<NpcShopSlot>(saved.slots);
                orderedSlots.Sort((left, right) => left.index.CompareTo(right.index));
                foreach (NpcShopSlot state in orderedSlots)
                {
                    // Finds the shelf anchor whose position matches the saved slot position within
                    // 0.1 units.
                    NpcShopSlotRuntime owner = runtime.slots.Find(value =>
                        ((Vector2)value.anchor.position - state.position).sqrMagnitude < 0.01f);
                    RequireRecovery(owner != null, "Saved shop shelf anchor is unavailable.");
                    // Empty slots also keep a copy of their saved state, because the prefab list
                    // is later rebuilt from owner.saved.
                    owner.saved = state.Copy();
                    if (state.pickup < 0) continue;
                    // A pickup id of zero or more must resolve in PickupObjectDatabase; otherwise
                    // the restore fails.
                    PickupObject prefab = PickupObjectDatabase.GetById(state.pickup);
                    RequireRecovery(prefab != null, "Saved shop item is unavailable.");
                    if (prefab.encounterTrackable != null)
                        GameManager.Instance.ExtantShopTrackableGuids.Add(prefab.encounterTrackable.EncounterGuid);
                    GameObject holder = new GameObject("Restored shop item");
                    if (created != null) created.Add(holder);
                    holder.transform.parent = owner.anchor;
                    holder.transform.localPosition = Vector3.zero;
                    // Facing and the discount flag are set before Initialize. Currency, price,
                    // override, lock and steal flag are set after it, so the saved values are the
                    // last ones written.
                    ShopItemController item = holder.AddComponent<ShopItemController>();
                    item.itemFacing = (DungeonData.Direction)state.facing;
                    item.PrecludeAllDiscounts = state.noDiscounts;
                    item.Initialize(prefab, shop);
                    item.CurrencyType = (ShopItemController.ShopCurrencyType)state.currency;
                    item.CurrentPrice = state.price;
                    // When hasOverride is false, the override price is cleared to null and the
                    // stored overridePrice is ignored.
                    item.OverridePrice = state.hasOverride ? state.overridePrice : (int?)null;
                    item.Locked = state.locked;
                    item.SetsFlagOnSteal = state.setsFlag;
                    item.FlagToSetOnSteal = (GungeonFlags)state.stealFlag;
                    NpcShopItemAcquired.SetValue(item, state.acquired);
                    owner.item = item;
                    currentItems.Add(item);
                    // An acquired item that does not persist on purchase gets a sold-out sign only
                    // if state.sign is set, and its holder is then destroyed. Every other item is
                    // registered as an interactable in the room.
                    if (state.acquired && !prefab.PersistsOnPurchase)
                    {
                        if (state.sign)
                        {
                            GameObject signObject = UnityEngine.Object.Instantiate((GameObject)BraveResources.Load("Global Prefabs/Sign_SoldOut", ".prefab"));
                            if (created != null) created.Add(signObject);
                            tk2dBaseSprite signSprite = signObject.GetComponent<tk2dBaseSprite>();
                            signSprite.PlaceAtPositionByAnchor(item.sprite.WorldCenter, tk2dBaseSprite.Anchor.MiddleCenter);
                            // Snaps the sign to a 1/16-unit grid; for example, x = 3.53 becomes
                            // 3.5.
                            signObject.transform.position = dfVectorExtensions.Quantize(signObject.transform.position, 0.0625f);
                            signSprite.HeightOffGround = item.sprite.HeightOffGround;
                            signSprite.UpdateZDepth();
                            signObject.transform.parent = shop.transform;
                            owner.sign = signObject;
                        }
                        holder.SetActive(false);
                        UnityEngine.Object.Destroy(holder);
                    }
                    else room.RegisterInteractable(item);
                }
            }
            finally { npcShopRebuilding = false; }
            // Rebuilds the prefab list in anchor order: the main spawn positions, then the group-2
            // positions when shopItemsGroup2 exists, then each zone's anchors. An empty slot
            // (pickup below zero) contributes a null entry, and anchors are matched by reference
            // rather than by position.
            List<Transform> prefabAnchors = new List<Transform>(shop.spawnPositions);
            if (shop.shopItemsGroup2 != null) prefabAnchors.AddRange(shop.spawnPositionsGroup2);
            foreach (NpcShopZone zone in runtime.zones) prefabAnchors.AddRange(zone.zone.spawnPositions);
            prefabs.Clear();
            foreach (Transform anchor in prefabAnchors)
            {
                NpcShopSlotRuntime owner = runtime.slots.Find(value => value.anchor == anchor);
                prefabs.Add(owner.saved.pickup < 0 ? null : PickupObjectDatabase.GetById(owner.saved.pickup).gameObject);
            }
            // Copies the shop-level counters and flags into the shop's private fields.
            NpcShopPurchased.SetValue(shop, saved.purchased);
            NpcShopEntered.SetValue(shop, saved.entered);
            NpcShopFirstTime.SetValue(shop, saved.firstTime);
            NpcShopFirstTypeCount.SetValue(shop, saved.firstTypeCount);
            NpcShopCaught.SetValue(shop, saved.caught);
            NpcShopStealChance.SetValue(shop, saved.stealChance);
            NpcShopStolen.SetValue(shop, saved.stolen);
            // The saved state is stored as an integer, so Enum.ToObject converts it to the field's
            // own enum type before assignment.
            NpcShopStateField.SetValue(shop, Enum.ToObject(NpcShopStateField.FieldType, saved.state));
            NpcShopHits.SetValue(shop, saved.hits);
            NpcShopHitTimer.SetValue(shop, saved.hitTimer);
            NpcShopTeleportTimer.SetValue(shop, saved.teleportTimer);
            NpcShopPreventTeleport.SetValue(shop, saved.preventTeleport);
            TalkDoerLite keeper = (TalkDoerLite)NpcShopKeeper.GetValue(shop);
            // The Bello binding is resolved only when the shop has a cat object; otherwise it
            // stays null.
            BelloBinding bello = shop.cat == null ? null : BindBello(shop);
            keeper.IsInteractable = saved.interactable;
            keeper.SuppressRoomEnterExitEvents = saved.suppressEvents;
            keeper.specRigidbody.enabled = saved.bodyEnabled;
            // When the saved state has the keeper's body enabled, OnNpcShopKeeperReenabled runs
            // for that rigidbody.
            if (saved.bodyEnabled) OnNpcShopKeeperReenabled(keeper.specRigidbody);
            if (keeper.behaviorSpeculator != null) keeper.behaviorSpeculator.enabled = saved.behavior;
            keeper.aiAnimator.enabled = saved.animator;
            keeper.spriteAnimator.enabled = saved.spriteAnimator;
            keeper.sprite.HeightOffGround = saved.spriteHeight;
            keeper.sprite.UpdateZDepth();
            if (shop.cat != null) shop.cat.SetActive(saved.catActive);
            // Reuses or adds the component that carries the saved FSM values. Setting applied to
            // false lets NpcShopFsmEnabled apply them once more.
            NpcShopRestoredFsm restored = shop.shopkeepFSM.GetComponent<NpcShopRestoredFsm>();
            if (restored == null) restored = shop.shopkeepFSM.gameObject.AddComponent<NpcShopRestoredFsm>();
            restored.target = shop.shopkeepFSM;
            restored.mode = saved.mode;
            restored.talked = saved.talked;
            restored.applied = false;
            restored.bello = saved.bello;
            restored.interactable = saved.interactable;
            restored.suppressEvents = saved.suppressEvents;
            restored.forceNonInteractable = saved.forceNonInteractable;
            restored.interactableTimer = saved.interactableTimer;
            // Any conversation in progress is force-ended, and the completed-talking player is
            // cleared, before the FSM is re-enabled.
            if (keeper.IsTalking) EndConversation.ForceEndConversation(keeper);
            keeper.CompletedTalkingPlayer = null;
            shop.shopkeepFSM.enabled = saved.fsmEnabled;
            // Called directly here. It returns without effect until the FSM has started and its
            // object is active in the hierarchy.
            NpcShopFsmEnabled(shop.shopkeepFSM);
            // The interaction flags and timer are written again after the FSM step, so the saved
            // values are the last ones assigned.
            keeper.IsInteractable = saved.interactable;
            keeper.SuppressRoomEnterExitEvents = saved.suppressEvents;
            keeper.ForceNonInteractable = saved.forceNonInteractable;
            NpcShopInteractableTimer.SetValue(keeper, saved.interactableTimer);
            // Marks the keeper's sprite animator as being restored while animations are set; the
            // finally block clears it.
            npcShopRestoringAnimator = keeper.spriteAnimator;
            try
            {
                if (shop.cat != null)
                {
                    if (bello != null)
                    {
                        bello.PresentationOwned = saved.presentationOwned;
                        bello.TeleportApplied = saved.state == 5;
                    }
                    // With a cat present, state 5 interrupts the behavior speculator, removes any
                    // ultra fortune's favor, and plays "hide". State 4 plays "button". A saved
                    // Bello binding plays its idle animation. Otherwise the AIAnimator's private
                    // current action state is cleared.
                    if (saved.state == 5)
                    {
                        keeper.behaviorSpeculator.InterruptAndDisable();
                        if (keeper.ultraFortunesFavor != null) UnityEngine.Object.Destroy(keeper.ultraFortunesFavor);
                        keeper.RegenerateCache();
                        keeper.aiAnimator.PlayUntilCancelled("hide");
                    }
                    else if (saved.state == 4)
                        keeper.aiAnimator.PlayUntilCancelled("button");
                    else if (saved.bello != null)
                        keeper.aiAnimator.PlayUntilCancelled(saved.bello.idleAnimation);
                    else
                        AccessTools.Field(typeof(AIAnimator), "m_currentActionState").SetValue(keeper.aiAnimator, null);
                    // A delegate built for the same shop and method compares equal to an earlier
                    // one, so the removal drops any existing subscription. The handler is added
                    // back only for state 2, which leaves at most one subscription.
                    if (keeper.bulletBank != null)
                    {
                        Action<Projectile> spawner = (Action<Projectile>)Delegate.CreateDelegate(
                            typeof(Action<Projectile>), shop, AccessTools.Method(typeof(BaseShopController),
                            "OnProjectileCreated"));
                        keeper.bulletBank.OnProjectileCreated -= spawner;
                        if (saved.state == 2) keeper.bulletBank.OnProjectileCreated += spawner;
                    }
                }
                // Restores the sprite clip only when a clip name was saved and there is no Bello
                // binding. Start time is clipTime divided by the clip's fps; for example, 6 at 12
                // fps gives 0.5.
                if (saved.clip.Length != 0 && saved.bello == null)
                {
                    tk2dSpriteAnimationClip clip = keeper.spriteAnimator.GetClipByName(saved.clip);
                    if (clip != null)
                    {
                        keeper.spriteAnimator.Stop();
                        keeper.spriteAnimator.Play(clip, saved.clipTime / clip.fps, 0.0f);
                        // Clamps the saved frame to the clip's last frame; frame 9 on an 8-frame
                        // clip becomes 7. Stop runs afterwards when the animation was not playing.
                        keeper.spriteAnimator.SetFrame(Mathf.Min(saved.animationFrame, clip.frames.Length - 1), false);
                        if (!saved.animationPlaying) keeper.spriteAnimator.Stop();
                    }
                }
            }
            finally { npcShopRestoringAnimator = null; }
        }

        /// <summary>
        /// Applies the saved FSM values at most once per restore. It returns early when the
        /// component is missing, targets a different FSM, has already been applied, or the FSM has
        /// not started or is inactive. RestartOnEnable is turned off so a later enable does not
        /// reset the state that was just applied.
        /// </summary>
        public static void NpcShopFsmEnabled(PlayMakerFSM __instance)
        {
            NpcShopRestoredFsm restore = __instance.GetComponent<NpcShopRestoredFsm>();
            if (restore == null || restore.target != __instance || restore.applied ||
                !__instance.Fsm.Started || !__instance.gameObject.activeInHierarchy) return;
            restore.applied = true;
            __instance.Fsm.RestartOnEnable = false;
            FsmString mode = __instance.FsmVariables.FindFsmString("currentMode");
            if (mode != null) mode.Value = restore.mode;
            FsmBool talked = __instance.FsmVariables.FindFsmBool("talkedThisTime");
            if (talked != null) talked.Value = restore.talked;
            TalkDoerLite keeper = __instance.GetComponent<TalkDoerLite>();
            // With Bello data, the FSM variables are set before entering "Idlin". The restoring
            // animator is swapped in only for that SetState and then put back to its previous
            // value, not to null. Without Bello data, the FSM enters "Idle" only if such a state
            // exists and the FSM is enabled.
            if (restore.bello != null)
            {
                FsmVariables variables = __instance.FsmVariables;
                variables.FindFsmBool("IsBetrayed").Value = restore.bello.betrayed;
                variables.FindFsmString("IdleAnimName").Value = restore.bello.idleAnimation;
                variables.FindFsmString("IdleChatKey").Value = restore.bello.idleChat;
                variables.FindFsmString("IdleChatStopperKey").Value = restore.bello.idleChatStopper;
                variables.FindFsmString("PurchaseAnimName").Value = restore.bello.purchaseAnimation;
                variables.FindFsmString("PurchaseChatKey").Value = restore.bello.purchaseChat;
                variables.FindFsmString("TalkAnimName").Value = restore.bello.talkAnimation;
                EtgMultiplayerPlugin owner = Instance;
                tk2dSpriteAnimator previous = owner.npcShopRestoringAnimator;
                owner.npcShopRestoringAnimator = keeper.spriteAnimator;
                try { if (__instance.enabled) __instance.Fsm.SetState("Idlin"); }
                finally { owner.npcShopRestoringAnimator = previous; }
            }
            else if (__instance.enabled && Array.Exists(__instance.FsmStates, state => state.Name == "Idle"))
                __instance.Fsm.SetState("Idle");
            // Reapplies the keeper's interaction flags after the state change, so the saved values
            // are the ones that remain.
            keeper.IsInteractable = restore.interactable;
            keeper.SuppressRoomEnterExitEvents = restore.suppressEvents;
            keeper.ForceNonInteractable = restore.forceNonInteractable;
            NpcShopInteractableTimer.SetValue(keeper, restore.interactableTimer);
        }

        /// <summary>
        /// Writes a presence flag, then the personal fields in the exact order and types that
        /// ReadNpcShopPersonal reads them.
        /// </summary>
        private static void WriteNpcShopPersonal(BinaryWriter writer, NpcShopPersonal saved)
        {
            writer.Write(saved != null);
            if (saved == null) return;
            writer.Write(saved.stealChance);
            writer.Write(saved.stolen);
            writer.Write(saved.empty);
            writer.Write(saved.thief);
            writer.Write(saved.ratKeyPaid);
            writer.Write(saved.ratSeed);
            writer.Write(saved.beetleChance);
            writer.Write(saved.beetleUsedChance);
            writer.Write(saved.metBeetle);
            writer.Write(saved.beetleActive);
        }

        /// <summary>
        /// Returns null when the presence flag is false. Otherwise the steal and beetle chances
        /// must lie in 0 to 1, the stolen count must not be negative, ratKeyPaid and
        /// beetleUsedChance must be finite and lie in 0 to 1e12, and ratSeed must be -1 or more.
        /// </summary>
        private static NpcShopPersonal ReadNpcShopPersonal(BinaryReader reader)
        {
            if (!ReadCheckpointBool(reader)) return null;
            NpcShopPersonal personal = new NpcShopPersonal
            {
                stealChance = reader.ReadSingle(),
                stolen = reader.ReadInt32(),
                empty = ReadCheckpointBool(reader),
                thief = ReadCheckpointBool(reader),
                ratKeyPaid = reader.ReadSingle(),
                ratSeed = reader.ReadInt32(),
                beetleChance = reader.ReadSingle(),
                beetleUsedChance = reader.ReadSingle(),
                metBeetle = ReadCheckpointBool(reader),
                beetleActive = ReadCheckpointBool(reader)
            };
            RequireRecovery(IsFinite(personal.stealChance) &&
                personal.stealChance >= 0.0f && personal.stealChance <= 1.0f &&
                personal.stolen >= 0 && IsFinite(personal.ratKeyPaid) &&
                personal.ratKeyPaid >= 0.0f && personal.ratKeyPaid <= 1.0e12f &&
                personal.ratSeed >= -1 && IsFinite(personal.beetleChance) &&
                personal.beetleChance >= 0.0f && personal.beetleChance <= 1.0f &&
                IsFinite(personal.beetleUsedChance) && personal.beetleUsedChance >= 0.0f &&
                personal.beetleUsedChance <= 1.0e12f, "Invalid personal shop recovery.");
            return personal;
        }

        /// <summary>
        /// Writes a presence flag, the personal block, a ushort shop count, and then each shop's
        /// current state followed by its initial state. initial is indexed in parallel with shops,
        /// so it needs at least as many entries.
        /// </summary>
        private static void WriteNpcShopRecovery(BinaryWriter writer,
            NpcShopRecovery saved, RecoveryPickupRefs refs = null)
        {
            writer.Write(saved != null);
            if (saved == null) return;
            WriteNpcShopPersonal(writer, saved.personal);
            writer.Write((ushort)saved.shops.Count);
            for (int i = 0; i < saved.shops.Count; i++)
            {
                WriteNpcShopState(writer, saved.shops[i], refs);
                WriteNpcShopState(writer, saved.initial[i], refs);
            }
        }

        /// <summary>
        /// Field order and types here must match ReadNpcShopState exactly. Strings go through
        /// WriteCheckpointString with a limit of 128.
        /// </summary>
        private static void WriteNpcShopState(BinaryWriter writer,
            NpcShopState shop, RecoveryPickupRefs refs)
        {
            writer.Write(shop.position.x);
            writer.Write(shop.position.y);
            writer.Write(shop.kind);
            writer.Write(shop.state);
            writer.Write(shop.purchased);
            writer.Write(shop.stolen);
            writer.Write(shop.hits);
            writer.Write(shop.firstTypeCount);
            writer.Write(shop.stealChance);
            writer.Write(shop.hitTimer);
            writer.Write(shop.teleportTimer);
            writer.Write(shop.entered);
            writer.Write(shop.firstTime);
            writer.Write(shop.caught);
            writer.Write(shop.preventTeleport);
            writer.Write(shop.interactable);
            writer.Write(shop.suppressEvents);
            writer.Write(shop.fsmEnabled);
            writer.Write(shop.bodyEnabled);
            writer.Write(shop.catActive);
            writer.Write(shop.talked);
            writer.Write(shop.presentationOwned);
            writer.Write(shop.fortune);
            writer.Write(shop.behavior);
            writer.Write(shop.animator);
            writer.Write(shop.spriteAnimator);
            writer.Write(shop.spriteHeight);
            writer.Write(shop.animationPlaying);
            writer.Write(shop.clipTime);
            writer.Write(shop.forceNonInteractable);
            writer.Write(shop.interactableTimer);
            WriteCheckpointString(writer, shop.mode, 128);
            WriteCheckpointString(writer, shop.clip, 128);
            writer.Write(shop.animationFrame);
            // A presence flag comes before the optional Bello block, so a reader can skip the six
            // strings when it is absent.
            writer.Write(shop.bello != null);
            if (shop.bello != null)
            {
                writer.Write(shop.bello.betrayed);
                WriteCheckpointString(writer, shop.bello.idleAnimation, 128);
                WriteCheckpointString(writer, shop.bello.idleChat, 128);
                WriteCheckpointString(writer, shop.bello.idleChatStopper, 128);
                WriteCheckpointString(writer, shop.bello.purchaseAnimation, 128);
                WriteCheckpointString(writer, shop.bello.purchaseChat, 128);
                WriteCheckpointString(writer, shop.bello.talkAnimation, 128);
            }
            // The slot count is written as a ushort, followed by each slot's fields in a fixed
            // order.
            writer.Write((ushort)shop.slots.Count);
            foreach (NpcShopSlot slot in shop.slots)
            {
                writer.Write(slot.position.x);
                writer.Write(slot.position.y);
                // A pickup id is remapped through refs.WriteId only when refs is given; -1, which
                // marks an empty slot, is always written unchanged.
                writer.Write(refs == null || slot.pickup == -1 ? slot.pickup :
                    refs.WriteId(slot.pickup));
                writer.Write(slot.index);
                writer.Write(slot.price);
                writer.Write(slot.overridePrice);
                writer.Write(slot.stealFlag);
                writer.Write(slot.facing);
                writer.Write(slot.currency);
                writer.Write(slot.acquired);
                writer.Write(slot.sign);
                writer.Write(slot.locked);
                writer.Write(slot.hasOverride);
                writer.Write(slot.setsFlag);
                writer.Write(slot.noDiscounts);
            }
        }

        /// <summary>
        /// Returns null when the presence flag is false. The personal block must be present and the
        /// count must not exceed 128, or RequireRecovery fails.
        /// </summary>
        private static NpcShopRecovery ReadNpcShopRecovery(BinaryReader reader,
            RecoveryPickupRefs refs = null)
        {
            if (!ReadCheckpointBool(reader)) return null;
            NpcShopRecovery result = new NpcShopRecovery();
            result.personal = ReadNpcShopPersonal(reader);
            int count = reader.ReadUInt16();
            RequireRecovery(result.personal != null && count <= 128, "Invalid shop recovery count.");
            for (int i = 0; i < count; i++)
            {
                NpcShopState shop = ReadNpcShopState(reader, refs);
                NpcShopState initial = ReadNpcShopState(reader, refs);
                // Each current and initial pair must share kind and position, and no two shops may
                // repeat the same kind and position. Two shops of one kind at the same point are
                // therefore rejected.
                RequireRecovery(initial.kind == shop.kind && initial.position == shop.position &&
                    !result.shops.Exists(value => value.kind == shop.kind && value.position == shop.position),
                    "Invalid shop recovery identity.");
                result.shops.Add(shop);
                result.initial.Add(initial);
            }
            return result;
        }
    }
}
