/*
 * Captures, restores and rolls back shopkeeper state so a client can rebuild the shops of its
 * floor after a journal restore or a checkpoint. CaptureNpcShopRecovery pairs per-player shop data
 * with one NpcShopState per bound shop, taken from a pending restored state or read live from the
 * shop, its keeper and its PlayMaker FSM. RestoreNpcShopRecovery stores the snapshot in
 * npcShopRestored and applies saved states to shops of the same baseShopType.
 * CancelNpcShopRecovery undoes the registrations of shop items created by a restore, and clears
 * pending states only while that snapshot is still current. RestoreNpcShopCheckpointFloor returns
 * started shops to their initial state and reloads the static shop data once at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using Dungeonator;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using HarmonyLib;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Byte offset of the float duration in the settlement packet.
        /// </summary>
        private const int SettlementDurationOffset = 84;

        /// <summary>
        /// Reflection handles read by CaptureNpcShopState and unboxed there with fixed casts:
        /// purchased, first-type count and hits as int, the timers as float, the rest as bool.
        /// </summary>
        private static readonly FieldInfo NpcShopPurchased;

        private static readonly FieldInfo NpcShopEntered;

        private static readonly FieldInfo NpcShopFirstTime;

        private static readonly FieldInfo NpcShopFirstTypeCount;

        private static readonly FieldInfo NpcShopHits;

        private static readonly FieldInfo NpcShopHitTimer;

        private static readonly FieldInfo NpcShopTeleportTimer;

        private static readonly FieldInfo NpcShopPreventTeleport;

        /// <summary>
        /// Unlike the other handles, this one is read from the TalkDoerLite keeper rather than from
        /// the shop.
        /// </summary>
        private static readonly FieldInfo NpcShopInteractableTimer;

        /// <summary>
        /// Presentation bindings keyed by shop; capture reads PresentationOwned from them, and a
        /// checkpoint restore resets their sequence and teleport flag.
        /// </summary>
        private readonly Dictionary<BaseShopController, BelloBinding> belloBindings = new Dictionary<BaseShopController, BelloBinding>();

        /// <summary>
        /// Reaction frames keyed by binding Id; a checkpoint restore drops the entry of each shop
        /// it resets.
        /// </summary>
        private readonly Dictionary<int, BelloReactionFrame> belloReactions = new Dictionary<int, BelloReactionFrame>();

        /// <summary>
        /// Clones the original the same way a plain Instantiate would and always returns that
        /// clone. Only a clone of an object named "Sign_SoldOut", made while a plugin Instance
        /// exists, is also recorded on the shop slot of the given item.
        /// </summary>
        public static UnityEngine.Object NpcShopInstantiatePurchaseObject(UnityEngine.Object original, BaseShopController shop, ShopItemController item)
        {
            UnityEngine.Object signObj = UnityEngine.Object.Instantiate(original);
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && original.name == "Sign_SoldOut")
            {
                NpcShopRuntime runtime = plugin.BindNpcShop(shop);
                // Slots are matched by reference to the item itself; a null runtime leaves slot
                // null, so nothing is recorded.
                NpcShopSlotRuntime slot = runtime == null ? null : runtime.slots.Find(delegate(NpcShopSlotRuntime value) { return object.ReferenceEquals(value.item, item); });
                // With no slot for this item yet, one is created that is anchored on the item's
                // parent and saves that parent's position.
                if (runtime != null && slot == null)
                {
                    slot = new NpcShopSlotRuntime
                    {
                        anchor = item.transform.parent,
                        item = item,
                        saved = new NpcShopSlot { position = item.transform.parent.position }
                    };
                    runtime.slots.Add(slot);
                }
                if (slot != null)
                {
                    // The cast assumes the clone is a GameObject; the sign is kept on the slot and
                    // reparented under the shop transform.
                    slot.sign = (GameObject)signObj;
                    slot.sign.transform.parent = shop.transform;
                }
            }
            return signObj;
        }

        /// <summary>
        /// The paid total sums the (TrackedStats)84 value over the session stats and every
        /// per-character stats entry; a null session adds 0.
        /// </summary>
        private static NpcShopPersonal CaptureNpcShopPersonal(PlayerController player)
        {
            MidGameStaticShopData staticData = BaseShopController.GetStaticShopDataForMidGameSave();
            GameStatsManager manager = GameStatsManager.Instance;
            GameStats session = (GameStats)NativeSessionStats.GetValue(manager);
            float paid = session == null ? 0f : session.GetStatValue((TrackedStats)84);
            foreach (GameStats stats in manager.m_characterStats.Values)
            {
                paid += stats.GetStatValue((TrackedStats)84);
            }
            return new NpcShopPersonal
            {
                stealChance = staticData.MainShopkeepStealChance,
                stolen = staticData.MainShopkeepItemsStolen,
                empty = staticData.EmptyFutureShops,
                thief = player.IsThief,
                ratKeyPaid = paid,
                ratSeed = manager.CurrentResRatShopSeed,
                beetleChance = manager.AccumulatedBeetleMerchantChance,
                beetleUsedChance = manager.AccumulatedUsedBeetleMerchantChance,
                metBeetle = manager.m_flags.Contains(GungeonFlags.ITEMSPECIFIC_MET_ANY_BEETLE_MERCHANT),
                beetleActive = manager.m_flags.Contains(GungeonFlags.ITEMSPECIFIC_ANY_BEETLE_MERCHANT_HIDING)
            };
        }

        /// <summary>
        /// A null snapshot changes nothing. The static shop data is written back and reloaded
        /// through LoadFromMidGameSave before the player and stats fields are set.
        /// </summary>
        private static void RestoreNpcShopPersonal(PlayerController player, NpcShopPersonal saved)
        {
            if (saved == null)
            {
                return;
            }
            MidGameStaticShopData staticData = BaseShopController.GetStaticShopDataForMidGameSave();
            staticData.MainShopkeepStealChance = saved.stealChance;
            staticData.MainShopkeepItemsStolen = saved.stolen;
            staticData.EmptyFutureShops = saved.empty;
            BaseShopController.LoadFromMidGameSave(staticData);
            player.IsThief = saved.thief;
            GameStatsManager manager = GameStatsManager.Instance;
            // The session stat is set to the saved total minus the current per-character sum, so
            // that session plus characters adds up to the saved value again; for example, a saved
            // 10 with characters summing 7 sets the session to 3.
            float paid = 0f;
            foreach (GameStats stats in manager.m_characterStats.Values)
            {
                paid += stats.GetStatValue((TrackedStats)84);
            }
            GameStats session = (GameStats)NativeSessionStats.GetValue(manager);
            session.SetStat((TrackedStats)84, saved.ratKeyPaid - paid);
            manager.CurrentResRatShopSeed = saved.ratSeed;
            manager.AccumulatedBeetleMerchantChance = saved.beetleChance;
            manager.AccumulatedUsedBeetleMerchantChance = saved.beetleUsedChance;
            // The met flag can only be added here, never removed; the hiding flag is added or
            // removed to match the snapshot.
            if (saved.metBeetle)
            {
                manager.m_flags.Add(GungeonFlags.ITEMSPECIFIC_MET_ANY_BEETLE_MERCHANT);
            }
            if (saved.beetleActive)
            {
                manager.m_flags.Add(GungeonFlags.ITEMSPECIFIC_ANY_BEETLE_MERCHANT_HIDING);
            }
            else
            {
                manager.m_flags.Remove(GungeonFlags.ITEMSPECIFIC_ANY_BEETLE_MERCHANT_HIDING);
            }
        }

        /// <summary>
        /// Reads one shop into an NpcShopState using public members, the reflection handles and the
        /// shopkeeper FSM variables.
        /// </summary>
        private NpcShopState CaptureNpcShopState(NpcShopRuntime runtime)
        {
            BaseShopController shop = runtime.shop;
            TalkDoerLite keeper = shop.shopkeepFSM.GetComponent<TalkDoerLite>();
            HutongGames.PlayMaker.FsmString mode = shop.shopkeepFSM.FsmVariables.FindFsmString("currentMode");
            HutongGames.PlayMaker.FsmBool talked = shop.shopkeepFSM.FsmVariables.FindFsmBool("talkedThisTime");
            NpcShopRestoredFsm restore = shop.shopkeepFSM.GetComponent<NpcShopRestoredFsm>();
            // An NpcShopRestoredFsm on this same FSM that is not yet applied means the live FSM
            // has not received the restored values, so mode, talked and the Bello state are taken
            // from that component instead.
            bool captured = restore != null && restore.target == shop.shopkeepFSM && !restore.applied;
            // Missing FSM variables and a missing clip fall back to "", false and frame 0 rather
            // than failing.
            NpcShopState value = new NpcShopState
            {
                position = shop.transform.position,
                kind = (byte)shop.baseShopType,
                state = Convert.ToByte(NpcShopStateField.GetValue(shop)),
                purchased = (int)NpcShopPurchased.GetValue(shop),
                stolen = shop.ItemsStolen,
                stealChance = shop.StealChance,
                firstTypeCount = (int)NpcShopFirstTypeCount.GetValue(shop),
                entered = (bool)NpcShopEntered.GetValue(shop),
                firstTime = (bool)NpcShopFirstTime.GetValue(shop),
                caught = shop.WasCaughtStealing,
                hits = (int)NpcShopHits.GetValue(shop),
                hitTimer = (float)NpcShopHitTimer.GetValue(shop),
                teleportTimer = (float)NpcShopTeleportTimer.GetValue(shop),
                preventTeleport = (bool)NpcShopPreventTeleport.GetValue(shop),
                interactable = keeper.IsInteractable,
                suppressEvents = keeper.SuppressRoomEnterExitEvents,
                fsmEnabled = shop.shopkeepFSM.enabled,
                bodyEnabled = keeper.specRigidbody.enabled,
                catActive = shop.cat != null && shop.cat.activeSelf,
                mode = captured ? restore.mode : mode == null ? "" : mode.Value,
                talked = captured ? restore.talked : talked != null && talked.Value,
                clip = keeper.spriteAnimator.CurrentClip == null ? "" : keeper.spriteAnimator.CurrentClip.name,
                animationFrame = keeper.spriteAnimator.CurrentClip == null ? 0 : keeper.spriteAnimator.CurrentFrame,
                clipTime = keeper.spriteAnimator.clipTime,
                animationPlaying = keeper.spriteAnimator.Playing,
                fortune = keeper.ultraFortunesFavor != null,
                behavior = keeper.behaviorSpeculator != null && keeper.behaviorSpeculator.enabled,
                animator = keeper.aiAnimator.enabled,
                spriteAnimator = keeper.spriteAnimator.enabled,
                spriteHeight = keeper.sprite.HeightOffGround,
                forceNonInteractable = keeper.ForceNonInteractable,
                interactableTimer = (float)NpcShopInteractableTimer.GetValue(keeper)
            };
            BelloBinding presentation;
            // A shop without a binding is recorded as not presentation-owned.
            value.presentationOwned = belloBindings.TryGetValue(shop, out presentation) && presentation.PresentationOwned;
            if (captured)
            {
                value.bello = restore.bello;
            }
            else if (shop.cat != null && shop.shopkeepFSM.FsmName == "Shopkeeper FSM")
            {
                FsmVariables vars = shop.shopkeepFSM.FsmVariables;
                value.bello = new NpcShopBelloState
                {
                    betrayed = vars.FindFsmBool("IsBetrayed").Value,
                    idleAnimation = vars.FindFsmString("IdleAnimName").Value,
                    idleChat = vars.FindFsmString("IdleChatKey").Value,
                    idleChatStopper = vars.FindFsmString("IdleChatStopperKey").Value,
                    purchaseAnimation = vars.FindFsmString("PurchaseAnimName").Value,
                    purchaseChat = vars.FindFsmString("PurchaseChatKey").Value,
                    talkAnimation = vars.FindFsmString("TalkAnimName").Value
                };
            }
            // Each slot's saved data is refreshed from the live item by ReadNpcShopItem first,
            // then added to the state through Copy.
            foreach (NpcShopSlotRuntime slot in runtime.slots)
            {
                ReadNpcShopItem(slot);
                value.slots.Add(slot.saved.Copy());
            }
            return value;
        }

        /// <summary>
        /// Builds the full recovery snapshot after refreshing the dungeon binding. The shops and
        /// initial lists are filled together, so matching indexes belong to the same shop.
        /// </summary>
        private NpcShopRecovery CaptureNpcShopRecovery(PlayerController player)
        {
            RefreshNpcShopDungeon();
            NpcShopRecovery value = new NpcShopRecovery { personal = CaptureNpcShopPersonal(player) };
            foreach (NpcShopRuntime runtime in npcShopRuntimes.Values)
            {
                // Destroyed shops compare equal to null under Unity's rules and are skipped.
                if (runtime.shop == null)
                {
                    continue;
                }
                // A pending state takes priority over a live capture, and its initial entry is
                // looked up by kind in npcShopRestored; Find yields null when no kind matches.
                // Shops that are neither pending nor started add nothing.
                if (runtime.pending != null)
                {
                    value.shops.Add(runtime.pending);
                    value.initial.Add(npcShopRestored.initial.Find(entry => entry.kind == runtime.pending.kind));
                }
                else if (runtime.started)
                {
                    value.shops.Add(CaptureNpcShopState(runtime));
                    value.initial.Add(runtime.initial);
                }
            }
            return value;
        }

        /// <summary>
        /// Returns true when the journal has no shop data or belongs to another floor. Otherwise it
        /// returns false while any bound shop still has a pending state and has not started.
        /// </summary>
        private bool NpcShopRecoveryReady(ClientRecoveryJournal journal)
        {
            if (journal.shop == null || journal.floor != myFloor)
            {
                return true;
            }
            RefreshNpcShopDungeon();
            // FindObjectsOfTypeAll also returns inactive objects, so shops that are not active yet
            // are still checked.
            foreach (BaseShopController shop in Resources.FindObjectsOfTypeAll<BaseShopController>())
            {
                NpcShopRuntime runtime = BindNpcShop(shop);
                if (runtime != null && runtime.pending != null && !runtime.started)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Does nothing when the snapshot holds no shop data; otherwise the snapshot becomes
        /// npcShopRestored, which CancelNpcShopRecovery later compares by reference.
        /// </summary>
        private void RestoreNpcShopRecovery(ClientJournalRestore restore)
        {
            NpcShopRecovery journal = restore.snapshot.shop;
            if (journal == null)
            {
                return;
            }
            RefreshNpcShopDungeon();
            npcShopRestored = journal;
            BaseShopController[] shops = Resources.FindObjectsOfTypeAll<BaseShopController>();
            for (int index = 0; index < shops.Length; index++)
            {
                BaseShopController detached = shops[index];
                NpcShopRuntime runtime = BindNpcShop(detached);
                if (runtime == null)
                {
                    continue;
                }
                // Saved states are matched by the shop-type byte, and Find returns the first entry
                // of that kind, so only one state per shop type is applied.
                NpcShopState saved = journal.shops.Find(entry => entry.kind == (byte)detached.baseShopType);
                if (saved == null)
                {
                    continue;
                }
                runtime.initial = journal.initial.Find(entry => entry.kind == saved.kind);
                // restore.created is passed along so that objects spawned while restoring can be
                // undone by CancelNpcShopRecovery.
                RestoreNpcShopState(runtime, saved, restore.created);
                // Clearing pending after the state is applied lets capture and
                // NpcShopRecoveryReady treat this shop as live again.
                runtime.pending = null;
            }
        }

        private void CancelNpcShopRecovery(ClientJournalRestore restore)
        {
            // Only created objects that still exist and carry a ShopItemController are handled;
            // each is removed from the room at its position and from the default labels.
            foreach (GameObject created in restore.created)
            {
                if (created == null)
                {
                    continue;
                }
                ShopItemController item = created.GetComponent<ShopItemController>();
                if (item == null)
                {
                    continue;
                }
                RoomHandler room = created.transform.position.GetAbsoluteRoom();
                if (room != null)
                {
                    room.DeregisterInteractable(item);
                }
                GameUIRoot.Instance.DeregisterDefaultLabel(item.transform);
            }
            // The restored snapshot and all pending states are cleared only if this restore's
            // snapshot is still the current one, so a newer restore is left untouched.
            if (object.ReferenceEquals(npcShopRestored, restore.snapshot.shop))
            {
                npcShopRestored = null;
                foreach (NpcShopRuntime runtime in npcShopRuntimes.Values)
                {
                    runtime.pending = null;
                }
            }
        }

        /// <summary>
        /// Clears the restored snapshot and every pending state, then resets each started shop that
        /// has an initial state. Shops that never started or lack an initial state keep their
        /// current state.
        /// </summary>
        private void RestoreNpcShopCheckpointFloor()
        {
            RefreshNpcShopDungeon();
            npcShopRestored = null;
            MidGameStaticShopData staticData = BaseShopController.GetStaticShopDataForMidGameSave();
            foreach (NpcShopRuntime runtime in npcShopRuntimes.Values)
            {
                runtime.pending = null;
                if (runtime.shop == null || !runtime.started || runtime.initial == null)
                {
                    continue;
                }
                RestoreNpcShopState(runtime, runtime.initial, null);
                BelloBinding presentation;
                if (belloBindings.TryGetValue(runtime.shop, out presentation))
                {
                    belloReactions.Remove(presentation.Id);
                    presentation.AppliedSequence = 0u;
                    presentation.TeleportCompleted = false;
                }
                // Ultra Fortune's Favor is added back only if the initial state had one, the saved
                // state is not 5 and the keeper currently lacks it. The recorded bullet and beam
                // colliders are removed from PixelColliders before the component is added, and its
                // settings are copied from the values stored in runtime.keeper.
                TalkDoerLite keeper = (TalkDoerLite)NpcShopKeeper.GetValue(runtime.shop);
                if (runtime.initial.fortune && runtime.initial.state != 5 &&
                    keeper.ultraFortunesFavor == null)
                {
                    keeper.specRigidbody.PixelColliders.Remove(runtime.keeper.bulletCollider);
                    keeper.specRigidbody.PixelColliders.Remove(runtime.keeper.beamCollider);
                    UltraFortunesFavor favor = keeper.gameObject.AddComponent<UltraFortunesFavor>();
                    favor.sparkOctantVFX = runtime.keeper.sparks;
                    favor.vfxOffset = runtime.keeper.vfxOffset;
                    favor.bulletRadius = runtime.keeper.bulletRadius;
                    favor.bulletSpeedModifier = runtime.keeper.bulletSpeed;
                    favor.beamRadius = runtime.keeper.beamRadius;
                    favor.goopRadius = runtime.keeper.goopRadius;
                    keeper.RegenerateCache();
                }
                // Each reset shop with a cat raises the steal chance by 0.25, capped at 1; for
                // example, 0.5 becomes 0.75 and 0.9 becomes 1.0. With two such shops, 0.5 would
                // become 1.0.
                if (runtime.shop.cat != null)
                {
                    staticData.MainShopkeepStealChance = Mathf.Min(staticData.MainShopkeepStealChance + 0.25f, 1f);
                }
            }
            // The accumulated changes are loaded once, after all shops have been reset.
            BaseShopController.LoadFromMidGameSave(staticData);
        }
    }
}
