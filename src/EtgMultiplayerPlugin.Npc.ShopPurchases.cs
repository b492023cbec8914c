/*
 * Records the layout and item state of NPC shops during a multiplayer session so a client can
 * later rebuild them from a recovery journal. Harmony hooks on shop setup, item initialization,
 * the start coroutine and purchases feed one NpcShopRuntime per shop controller, keyed by
 * controller and dropped whenever the live dungeon object changes. BindNpcShop is the shared entry
 * point: it decides whether a shop is tracked and attaches any saved shop state whose fingerprint
 * matches. While DoSetup runs, the Unity and Brave random generators are reseeded with a
 * per-participant salt, and the finalizer restores them. Client purchases are gated per player,
 * and the journal is persisted after each purchase that ends without an exception.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reflection handles used below: NpcShopRoom yields the shop's RoomHandler, NpcShopItems
        /// its List&lt;ShopItemController&gt;, NpcShopKeeper its TalkDoerLite, and
        /// NpcShopStateField's FieldType supplies the enum type for the State setter.
        /// </summary>
        private static readonly FieldInfo NpcShopRoom;
        private static readonly FieldInfo NpcShopItems;
        private static readonly FieldInfo NpcShopKeeper;
        private static readonly FieldInfo NpcShopStateField;
        /// <summary>
        /// Dungeon that the runtimes belong to; RefreshNpcShopDungeon compares it by reference with
        /// the live dungeon.
        /// </summary>
        private Dungeonator.Dungeon npcShopDungeon;
        /// <summary>
        /// Saved shop snapshot taken from the pending client journal, picked at most once per
        /// dungeon in BindNpcShop.
        /// </summary>
        private NpcShopRecovery npcShopRestored;
        /// <summary>
        /// While true, the recording hooks return early and NpcShopRebuildNativeEffect skips the
        /// patched originals.
        /// </summary>
        private bool npcShopRebuilding;
        /// <summary>
        /// True while a DoSetup runs for a shop that has pending saved state; it blocks random
        /// salting and native side effects.
        /// </summary>
        private bool npcShopRecoverySetup;
        /// <summary>
        /// Instance ID of the primary player during a gated client purchase; 0 means no purchase is
        /// in progress.
        /// </summary>
        private int npcShopPurchasing;
        /// <summary>
        /// Any Play call on this animator has its fourth argument forced to true.
        /// </summary>
        private tk2dSpriteAnimator npcShopRestoringAnimator;
        /// <summary>
        /// When this field is set, the shared System.Random it holds is swapped during salted setup
        /// and restored afterwards.
        /// </summary>
        private static readonly FieldInfo BraveRandomGenField;
        /// <summary>
        /// The Unity random state and Brave generator from before salting, kept only while
        /// npcShopRandomSalted is true.
        /// </summary>
        private UnityEngine.Random.State npcShopSavedRandomState;
        private System.Random npcShopSavedBraveRandom;
        private bool npcShopRandomSalted;

        private ClientRecoveryJournal pendingClientJournal;
        private bool clientRecoveryApplied;
        /// <summary>
        /// One runtime per live shop controller. It is cleared on dungeon change, so controllers
        /// from an earlier floor are never looked up.
        /// </summary>
        private readonly Dictionary<BaseShopController, NpcShopRuntime> npcShopRuntimes =
            new Dictionary<BaseShopController, NpcShopRuntime>();

        /// <summary>
        /// Persists the receipt only when the pickup is, by reference, the reward of some
        /// contribution record, and stops at the first match. Exceptions are reported rather than
        /// thrown to the caller.
        /// </summary>
        private void FlushNpcRewardReceipt(PickupObject pickup)
        {
            try
            {
                foreach (NpcContribution record in npcContributions)
                {
                    if (ReferenceEquals(record.reward, pickup))
                    {
                        PersistNpcRewardReceipt();
                        return;
                    }
                }
            }
            catch (Exception exception)
            {
                ReportNpcInteractionError(exception);
            }
        }

        /// <summary>
        /// Each RequireRecovery guard keeps one rule: the evidence is at most Returned; None means
        /// both ids are -1 with no equipment; any other evidence needs an operation Guid; Observed
        /// needs a non-negative reward id and no equipment; Returned needs both.
        /// </summary>
        private static void WriteNpcRewardEvidence(BinaryWriter writer,
            NpcContribution record, RecoveryPickupRefs refs)
        {
            RequireRecovery(record.rewardEvidence <=
                NpcRewardEvidence.Returned, "Invalid NPC reward evidence.");
            bool hasEquipment = record.rewardEquipment != null;
            RequireRecovery(record.rewardEvidence != NpcRewardEvidence.None ||
                record.rewardId == -1 && record.requestedId == -1 &&
                !hasEquipment, "Unexpected NPC reward observation.");
            RequireRecovery(record.rewardEvidence == NpcRewardEvidence.None ||
                record.operation != Guid.Empty,
                "NPC reward evidence has no operation.");
            RequireRecovery(record.rewardEvidence != NpcRewardEvidence.Observed ||
                record.rewardId >= 0 && !hasEquipment,
                "Invalid observed NPC reward.");
            RequireRecovery(record.rewardEvidence != NpcRewardEvidence.Returned ||
                record.rewardId >= 0 && hasEquipment,
                "Missing returned NPC reward equipment.");
            // Any equipment present must carry state whose pickupId equals rewardId, so the
            // written item matches the recorded reward.
            RequireRecovery(!hasEquipment || record.rewardEquipment.state != null &&
                record.rewardEquipment.state.pickupId == record.rewardId,
                "NPC reward equipment identity mismatch.");
            // The byte is followed by an equipment list that holds zero or one entry, the shape
            // ReadNpcRewardEvidence reads back.
            writer.Write((byte)record.rewardEvidence);
            WriteRecoveryEquipment(writer, hasEquipment
                ? new List<RecoveryEquipment> { record.rewardEquipment }
                : new List<RecoveryEquipment>(), 1, refs);
        }

        /// <summary>
        /// Reads fields in the same order WriteNpcRewardEvidence wrote them; an empty list turns
        /// back into a null rewardEquipment.
        /// </summary>
        private static void ReadNpcRewardEvidence(BinaryReader reader,
            NpcContribution record, RecoveryPickupRefs refs)
        {
            record.rewardEvidence = (NpcRewardEvidence)reader.ReadByte();
            List<RecoveryEquipment> returned = new List<RecoveryEquipment>();
            ReadRecoveryEquipment(reader, returned, 1, 1, refs);
            record.rewardEquipment = returned.Count == 0 ? null : returned[0];
        }

        /// <summary>
        /// Records that share a non-empty operation Guid must describe the same reward. The first
        /// record seen for each operation is the reference, and records with Guid.Empty are not
        /// grouped at all.
        /// </summary>
        private static void ValidateNpcRewardGroups(
            List<NpcContribution> records)
        {
            Dictionary<Guid, NpcContribution> groups =
                new Dictionary<Guid, NpcContribution>();
            foreach (NpcContribution record in records)
            {
                if (record.operation == Guid.Empty) continue;
                NpcContribution first;
                if (!groups.TryGetValue(record.operation, out first))
                {
                    groups.Add(record.operation, record);
                    continue;
                }
                // Equipment matches only when both sides are null or both are present and
                // SameNpcEquipment agrees; a null on one side alone fails.
                RequireRecovery(first.participant == record.participant &&
                    first.service == record.service &&
                    first.originEpoch == record.originEpoch &&
                    first.floor == record.floor &&
                    first.requestedId == record.requestedId &&
                    first.rewardId == record.rewardId &&
                    first.rewardEvidence == record.rewardEvidence &&
                    (first.rewardEquipment == null &&
                        record.rewardEquipment == null ||
                        first.rewardEquipment != null &&
                        record.rewardEquipment != null &&
                        SameNpcEquipment(first.rewardEquipment,
                            record.rewardEquipment)),
                    "NPC operation has inconsistent reward evidence.");
            }
        }

        private void InstallNpcShopRecoveryHooks(Harmony harmony)
        {
            // Priority.Last lets the purchase gate see in __runOriginal whether an earlier prefix
            // has already cancelled Interact or ForceSteal.
            foreach (string name in new[] { "Interact", "ForceSteal" })
                harmony.Patch(AccessTools.Method(typeof(ShopItemController),
                    name), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                        nameof(NpcShopPurchaseBegin)) { priority = Priority.Last },
                    finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                        nameof(NpcShopPurchaseEnd)));
            // The prefix salts randomness and marks restore setups, the postfix records the slots,
            // and the finalizer undoes both, even when DoSetup throws.
            harmony.Patch(AccessTools.Method(typeof(BaseShopController),
                "DoSetup"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                nameof(NpcShopSetupPrefix)), postfix: new HarmonyMethod(
                typeof(EtgMultiplayerPlugin), nameof(NpcShopSetupFinished)),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                nameof(NpcShopSetupFinalizer)));
            // Start is a coroutine, so the postfix wraps the returned enumerator and the
            // transpiler edits the compiler-generated MoveNext, where the body actually runs.
            harmony.Patch(AccessTools.Method(typeof(BaseShopController), "Start"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    nameof(NpcShopStartPostfix)));
            harmony.Patch(AccessTools.EnumeratorMoveNext(
                AccessTools.Method(typeof(BaseShopController), "Start")),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    nameof(NpcShopStartTranspiler)));
            harmony.Patch(AccessTools.Method(typeof(BaseShopController),
                "PurchaseItem"), postfix: new HarmonyMethod(
                typeof(EtgMultiplayerPlugin), nameof(NpcShopPurchaseFinished)),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    nameof(NpcShopPurchaseTranspiler)));
            harmony.Patch(AccessTools.Method(typeof(ShopItemController),
                "Initialize", new[] { typeof(PickupObject),
                    typeof(BaseShopController) }),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    nameof(NpcShopItemInitialized)));
            harmony.Patch(AccessTools.Method(typeof(ShopSubsidiaryZone),
                "HandleSetup", new[] { typeof(BaseShopController),
                    typeof(Dungeonator.RoomHandler), typeof(List<GameObject>),
                    typeof(List<ShopItemController>) }), prefix: new HarmonyMethod(
                typeof(EtgMultiplayerPlugin), nameof(NpcShopZoneSetup)));
            // Both ForceOutOfStock and the stat increment share a prefix that skips them while a
            // shop is being rebuilt or restored.
            harmony.Patch(AccessTools.Method(typeof(ShopItemController),
                "ForceOutOfStock"), prefix: new HarmonyMethod(
                typeof(EtgMultiplayerPlugin), nameof(NpcShopRebuildNativeEffect)));
            harmony.Patch(AccessTools.Method(typeof(GameStatsManager),
                "SingleIncrementDifferentiator"), prefix: new HarmonyMethod(
                typeof(EtgMultiplayerPlugin), nameof(NpcShopRebuildNativeEffect)));
            harmony.Patch(AccessTools.Method(typeof(UltraFortunesFavor), "Start"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    nameof(NpcShopFortuneStarted)));
            harmony.Patch(AccessTools.Method(typeof(tk2dSpriteAnimator), "Play",
                new[] { typeof(tk2dSpriteAnimationClip), typeof(float),
                    typeof(float), typeof(bool) }), prefix: new HarmonyMethod(
                typeof(EtgMultiplayerPlugin), nameof(NpcShopAnimationPlay)));
            // This patch attaches NpcShopFsmEnabled as a postfix to both Start and OnEnable of
            // every PlayMakerFSM.
            foreach (string name in new[] { "Start", "OnEnable" })
            harmony.Patch(AccessTools.Method(typeof(PlayMakerFSM), name),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    nameof(NpcShopFsmEnabled)));
        }

        /// <summary>
        /// Returning false skips the interaction. __state tells the finalizer whether it must clear
        /// the purchase flag and persist.
        /// </summary>
        public static bool NpcShopPurchaseBegin(PlayerController player,
            bool __runOriginal, out bool __state)
        {
            __state = false;
            // When another prefix has already cancelled the original, the interaction stays
            // cancelled.
            if (!__runOriginal) return false;
            EtgMultiplayerPlugin plugin = Instance;
            // Hosts, the foyer and non-primary players run natively with __state false, so the
            // finalizer does nothing for them.
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient ||
                !GameManager.HasInstance || GameManager.Instance.IsFoyer ||
                player != GameManager.Instance.PrimaryPlayer)
                return true;
            // A purchase already in progress lets this nested call run without a second
            // CanUseLocalNpc check.
            if (plugin.npcShopPurchasing != 0)
            {
                __state = true;
                return true;
            }
            if (!plugin.CanUseLocalNpc(player)) return false;
            plugin.npcShopPurchasing = player.GetInstanceID();
            __state = true;
            return true;
        }

        /// <summary>
        /// Clears the purchase flag whether or not the call threw, but persists recovery only after
        /// a clean finish.
        /// </summary>
        public static void NpcShopPurchaseEnd(bool __state, Exception __exception)
        {
            if (!__state) return;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            plugin.npcShopPurchasing = 0;
            if (__exception != null) return;
            plugin.PersistClientRecovery();
        }

        /// <summary>
        /// Swaps in the live dungeon, or null without a GameManager. On a change, cached runtimes
        /// and the restored snapshot are dropped, so shops on the new floor bind afresh.
        /// </summary>
        private void RefreshNpcShopDungeon()
        {
            Dungeonator.Dungeon live = GameManager.HasInstance
                ? GameManager.Instance.Dungeon : null;
            if (npcShopDungeon == live) return;
            npcShopRuntimes.Clear();
            npcShopRestored = null;
            npcShopDungeon = live;
        }

        /// <summary>
        /// Unlike the refresh, this always clears. Setting the dungeon to null makes the next
        /// BindNpcShop treat the live dungeon as new.
        /// </summary>
        private void ResetNpcShopRecovery()
        {
            npcShopRuntimes.Clear();
            npcShopRestored = null;
            npcShopDungeon = null;
        }

        /// <summary>
        /// Returns the cached runtime for a tracked shop, or null for a null shop, no dungeon, the
        /// foyer, shop type 6, or a shop outside the current recovery scenes.
        /// </summary>
        private NpcShopRuntime BindNpcShop(BaseShopController shop)
        {
            RefreshNpcShopDungeon();
            if (shop == null || npcShopDungeon == null ||
                GameManager.Instance.IsFoyer ||
                shop.baseShopType == (BaseShopController.AdditionalShopType)6 ||
                !CurrentRecoveryScenes().Contains(shop.gameObject)) return null;
            NpcShopRuntime runtime;
            if (npcShopRuntimes.TryGetValue(shop, out runtime)) return runtime;
            // A saved snapshot is adopted only on a client whose recovery is required and not yet
            // applied, that is not waiting for a host resume, and whose journal floor equals the
            // current floor.
            if (npcShopRestored == null && IsClient && clientRecoveryRequired &&
                !clientRecoveryApplied && !clientHostResumeRequired &&
                pendingClientJournal != null &&
                pendingClientJournal.floor == myFloor)
                npcShopRestored = pendingClientJournal.shop;
            runtime = new NpcShopRuntime { shop = shop };
            npcShopRuntimes.Add(shop, runtime);
            // A runtime is created even when no saved shop matches; pending then stays null and
            // the shop behaves natively.
            if (npcShopRestored != null)
                runtime.pending = npcShopRestored.shops.Find(value =>
                    value.fingerprint == NpcShopFingerprint(shop));
            return runtime;
        }

        /// <summary>
        /// A live shop's fingerprint: its kind and position, the identity the journal keeps for
        /// each saved shop (NpcShopState.fingerprint).
        /// </summary>
        private static uint NpcShopFingerprint(BaseShopController shop)
        {
            // The implicit Vector3-to-Vector2 conversion drops z, so only the kind and the x and y
            // coordinates take part.
            return NpcShopFingerprint((byte)shop.baseShopType, shop.transform.position);
        }

        /// <summary>
        /// FNV-1a (offset basis 2166136261, prime 16777619) over the kind byte and the bytes of
        /// the two position coordinates.
        /// </summary>
        private static uint NpcShopFingerprint(byte kind, Vector2 position)
        {
            // This depends on uint multiplication wrapping modulo 2^32. Float bytes come from
            // BitConverter, so positions must match bit for bit for two fingerprints to agree.
            uint hash = (2166136261 ^ kind) * 16777619;
            foreach (byte value in BitConverter.GetBytes(position.x)) hash = (hash ^ value) * 16777619;
            foreach (byte value in BitConverter.GetBytes(position.y)) hash = (hash ^ value) * 16777619;
            return hash;
        }

        /// <summary>
        /// Copies the live item's pickup, price, lock, facing, currency and steal settings into the
        /// saved slot. A slot whose item is null or destroyed keeps its earlier saved values.
        /// </summary>
        private static void ReadNpcShopItem(NpcShopSlotRuntime slot)
        {
            ShopItemController item = slot.item;
            if (item == null) return;
            slot.saved.pickup = item.item.PickupObjectId;
            slot.saved.acquired = item.Acquired;
            slot.saved.price = item.CurrentPrice;
            slot.saved.locked = item.Locked;
            slot.saved.hasOverride = item.OverridePrice.HasValue;
            slot.saved.overridePrice = item.OverridePrice.GetValueOrDefault();
            slot.saved.facing = (byte)item.itemFacing;
            slot.saved.currency = (byte)item.CurrencyType;
            slot.saved.noDiscounts = item.PrecludeAllDiscounts;
            slot.saved.setsFlag = item.SetsFlagOnSteal;
            slot.saved.stealFlag = (int)item.FlagToSetOnSteal;
        }

        /// <summary>
        /// __1 is the shop passed to Initialize. Slots are keyed by the item's parent transform,
        /// and calls during a rebuild are ignored so rebuilt items do not overwrite saved state.
        /// </summary>
        public static void NpcShopItemInitialized(ShopItemController __instance,
            BaseShopController __1)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.npcShopRebuilding) return;
            NpcShopRuntime runtime = plugin.BindNpcShop(__1);
            if (runtime == null) return;
            NpcShopSlotRuntime slot = runtime.slots.Find(value =>
                value.anchor == __instance.transform.parent);
            // The first item seen at an anchor creates its slot, recording the anchor's world
            // position at that moment.
            if (slot == null)
            {
                slot = new NpcShopSlotRuntime { anchor = __instance.transform.parent,
                    saved = new NpcShopSlot {
                        position = __instance.transform.parent.position } };
                runtime.slots.Add(slot);
            }
            slot.item = __instance;
            ReadNpcShopItem(slot);
        }

        /// <summary>
        /// After DoSetup, makes sure every spawn anchor has a slot, including anchors that got no
        /// item, and records each item's index in the shop's item list.
        /// </summary>
        public static void NpcShopSetupFinished(BaseShopController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.npcShopRebuilding) return;
            NpcShopRuntime runtime = plugin.BindNpcShop(__instance);
            if (runtime == null) return;
            List<Transform> anchors = new List<Transform>(__instance.spawnPositions);
            anchors.AddRange(__instance.spawnPositionsGroup2);
            // Shop type NONE and type 7 also take the spawn positions of every ShopSubsidiaryZone,
            // inactive ones included, that sits in the same scene and room as the shop.
            if (__instance.baseShopType ==
                BaseShopController.AdditionalShopType.NONE ||
                __instance.baseShopType ==
                (BaseShopController.AdditionalShopType)7)
            {
                Dungeonator.RoomHandler room = (Dungeonator.RoomHandler)NpcShopRoom
                    .GetValue(__instance);
                foreach (ShopSubsidiaryZone zone in UnityEngine.Resources
                    .FindObjectsOfTypeAll<ShopSubsidiaryZone>())
                    if (zone.gameObject.scene == __instance.gameObject.scene &&
                        zone.transform.position.GetAbsoluteRoom() == room)
                        anchors.AddRange(zone.spawnPositions);
            }
            List<ShopItemController> slots = (List<ShopItemController>)
                NpcShopItems.GetValue(__instance);
            foreach (Transform anchor in anchors)
            {
                NpcShopSlotRuntime slot = runtime.slots.Find(value =>
                    value.anchor == anchor);
                if (slot == null)
                {
                    slot = new NpcShopSlotRuntime { anchor = anchor,
                        saved = new NpcShopSlot { position = anchor.position } };
                    runtime.slots.Add(slot);
                }
                // An anchor that never received an item gets index -1. Otherwise IndexOf gives its
                // list position, for example 2 for the third item, or -1 if the item is no longer
                // listed.
                slot.saved.index = ReferenceEquals(slot.item, null)
                    ? -1 : slots.IndexOf(slot.item);
                ReadNpcShopItem(slot);
            }
        }

        public static void NpcShopSetupPrefix(BaseShopController __instance,
            out bool __state)
        {
            // __state carries the outer call's flag so the finalizer can put it back.
            EtgMultiplayerPlugin plugin = Instance;
            // Nested setups must not disable the finalizer before the outer
            // setup finishes.
            __state = plugin != null && plugin.npcShopRecoverySetup;
            NpcShopRuntime runtime = plugin == null ? null : plugin.BindNpcShop(__instance);
            if (plugin == null) return;
            // Setup counts as a restore exactly when the bound runtime has pending saved state.
            plugin.npcShopRecoverySetup = runtime != null &&
                runtime.pending != null;
            // Salting is skipped outside a session, during rebuild or restore, when already salted
            // by an outer setup, and for null or type 6 shops.
            if (!plugin.sessionStarted || plugin.npcShopRebuilding ||
                plugin.npcShopRecoverySetup || plugin.npcShopRandomSalted ||
                __instance == null ||
                __instance.baseShopType ==
                (BaseShopController.AdditionalShopType)6) return;
            plugin.npcShopSavedRandomState = UnityEngine.Random.state;
            // Seed example: a client in slot 1 uses 15838 and a host 104729. A shop at (10.4, 2)
            // gives 322 ^ 262 = 68. TickCount and the participant hash are XORed in as well, so
            // seeds vary per participant, per shop and per run.
            int slotSalt = plugin.IsClient ? (plugin.mySlot + 1) *
                7919 : 104729;
            int participantSalt = plugin.participantId.GetHashCode();
            int placementSalt = Mathf.RoundToInt(
                __instance.transform.position.x * 31f) ^
                Mathf.RoundToInt(__instance.transform.position.y * 131f);
            int random = Environment.TickCount ^ slotSalt ^
                participantSalt ^ placementSalt;
            // Unity's generator and the Brave System.Random are both reseeded from the same value;
            // the previous generator is kept for the finalizer.
            UnityEngine.Random.InitState(random);
            if (BraveRandomGenField != null)
            {
                plugin.npcShopSavedBraveRandom =
                    BraveRandomGenField.GetValue(null) as System.Random;
                BraveRandomGenField.SetValue(null, new System.Random(random));
            }
            plugin.npcShopRandomSalted = true;
        }

        /// <summary>
        /// Harmony runs finalizers even when DoSetup throws, so salted randomness is always undone
        /// here once it was applied.
        /// </summary>
        public static void NpcShopSetupFinalizer(bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            if (plugin.npcShopRandomSalted)
            {
                UnityEngine.Random.state = plugin.npcShopSavedRandomState;
                if (BraveRandomGenField != null &&
                    plugin.npcShopSavedBraveRandom != null)
                    BraveRandomGenField.SetValue(null,
                        plugin.npcShopSavedBraveRandom);
                // Clearing the saved reference keeps an old generator from being restored by a
                // later setup.
                plugin.npcShopSavedBraveRandom = null;
                plugin.npcShopRandomSalted = false;
            }
            plugin.npcShopRecoverySetup = __state;
        }

        /// <summary>
        /// Runs before HandleSetup, so it records every child collider, inactive ones included,
        /// with the enabled flag it had before the zone's native setup ran.
        /// </summary>
        public static void NpcShopZoneSetup(ShopSubsidiaryZone __instance,
            BaseShopController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            NpcShopRuntime runtime = plugin == null ? null : plugin.BindNpcShop(__0);
            if (runtime == null) return;
            SpeculativeRigidbody[] bodies = __instance
                .GetComponentsInChildren<SpeculativeRigidbody>(true);
            bool[] states = new bool[bodies.Length];
            for (int index = 0; index < bodies.Length; index++) states[index] =
                bodies[index].enabled;
            runtime.zones.Add(new NpcShopZone { zone = __instance,
                bodies = bodies, enabled = states });
        }

        /// <summary>
        /// Replaces the returned coroutine with a wrapper that runs the native one to the end
        /// before recording.
        /// </summary>
        public static void NpcShopStartPostfix(BaseShopController __instance,
            ref IEnumerator __result)
        {
            __result = NpcShopStartRoutine(__instance, __result);
        }

        /// <summary>
        /// Forwards every yield of the native routine, then marks the runtime as started, copies
        /// the keeper's fortune settings and private colliders, and captures the initial shop
        /// state.
        /// </summary>
        private static IEnumerator NpcShopStartRoutine(
            BaseShopController shop, IEnumerator native)
        {
            while (native.MoveNext()) yield return native.Current;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) yield break;
            NpcShopRuntime runtime = plugin.BindNpcShop(shop);
            if (runtime == null) yield break;
            runtime.started = true;
            TalkDoerLite keeper = (TalkDoerLite)NpcShopKeeper.GetValue(shop);
            UltraFortunesFavor fortune = keeper.ultraFortunesFavor;
            runtime.keeper = new NpcShopKeeperInitial();
            // When the keeper has no UltraFortunesFavor, the keeper record keeps its default
            // values.
            if (fortune != null)
            {
                runtime.keeper.sparks = fortune.sparkOctantVFX;
                runtime.keeper.vfxOffset = fortune.vfxOffset;
                runtime.keeper.bulletRadius = fortune.bulletRadius;
                runtime.keeper.bulletSpeed = fortune.bulletSpeedModifier;
                runtime.keeper.beamRadius = fortune.beamRadius;
                runtime.keeper.goopRadius = fortune.goopRadius;
                runtime.keeper.bulletCollider = (PixelCollider)AccessTools
                    .Field(typeof(UltraFortunesFavor), "m_bulletBlocker")
                    .GetValue(fortune);
                runtime.keeper.beamCollider = (PixelCollider)AccessTools
                    .Field(typeof(UltraFortunesFavor), "m_beamReflector")
                    .GetValue(fortune);
            }
            runtime.initial = plugin.CaptureNpcShopState(runtime);
        }

        /// <summary>
        /// When a fortune's Start runs, this re-reads its two colliders into the first started
        /// runtime whose shopkeeper FSM shares the fortune's GameObject. Runtimes with no keeper
        /// record yet are skipped.
        /// </summary>
        public static void NpcShopFortuneStarted(UltraFortunesFavor __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            foreach (NpcShopRuntime runtime in plugin.npcShopRuntimes.Values)
            {
                if (runtime.shop == null || runtime.keeper == null ||
                    runtime.shop.shopkeepFSM.gameObject !=
                    __instance.gameObject) continue;
                runtime.keeper.bulletCollider = (PixelCollider)AccessTools
                    .Field(typeof(UltraFortunesFavor), "m_bulletBlocker")
                    .GetValue(__instance);
                runtime.keeper.beamCollider = (PixelCollider)AccessTools
                    .Field(typeof(UltraFortunesFavor), "m_beamReflector")
                    .GetValue(__instance);
                break;
            }
        }

        /// <summary>
        /// __3 is the bool fourth parameter of this Play overload. It is forced to true only for
        /// the animator held in npcShopRestoringAnimator.
        /// </summary>
        public static void NpcShopAnimationPlay(tk2dSpriteAnimator __instance,
            ref bool __3)
        {
            if (Instance != null &&
                Instance.npcShopRestoringAnimator == __instance)
                __3 = true;
        }

        /// <summary>
        /// Redirects the StealChance and State setter calls inside Start's MoveNext to static
        /// methods. The shop and value already sit on the stack in the order the static methods
        /// take them, so only the opcode and operand change.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcShopStartTranspiler(
            IEnumerable<CodeInstruction> original)
        {
            MethodInfo setter = AccessTools.PropertySetter(typeof(BaseShopController),
                "StealChance");
            MethodInfo restore = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                nameof(NpcShopStartStealChance));
            MethodInfo state = AccessTools.PropertySetter(typeof(BaseShopController),
                "State");
            MethodInfo restoreState = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                nameof(NpcShopStartState));
            foreach (CodeInstruction instruction in original)
            {
                if (instruction.Calls(setter))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = restore;
                }
                else if (instruction.Calls(state))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = restoreState;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// While the shop has pending saved state, the native assignment is dropped. Otherwise the
        /// value is written into the static mid-game shop data, which is then loaded back.
        /// </summary>
        public static void NpcShopStartStealChance(BaseShopController shop,
            float value)
        {
            EtgMultiplayerPlugin plugin = Instance;
            NpcShopRuntime runtime = plugin == null ? null : plugin.BindNpcShop(shop);
            if (runtime != null && runtime.pending != null) return;
            MidGameStaticShopData data = BaseShopController
                .GetStaticShopDataForMidGameSave();
            data.MainShopkeepStealChance = value;
            BaseShopController.LoadFromMidGameSave(data);
        }

        /// <summary>
        /// Same skip rule as the steal chance. Otherwise the int taken from the stack is converted
        /// to the State field's enum type and passed to the real setter by reflection.
        /// </summary>
        public static void NpcShopStartState(BaseShopController shop, int value)
        {
            EtgMultiplayerPlugin plugin = Instance;
            NpcShopRuntime runtime = plugin == null ? null : plugin.BindNpcShop(shop);
            if (runtime != null && runtime.pending != null) return;
            AccessTools.PropertySetter(typeof(BaseShopController), "State")
                .Invoke(shop, new object[] {
                    Enum.ToObject(NpcShopStateField.FieldType, value) });
        }

        /// <summary>
        /// Refreshes the slot whose item is the purchased one by reference; purchases from
        /// untracked slots are ignored.
        /// </summary>
        public static void NpcShopPurchaseFinished(BaseShopController __instance,
            ShopItemController item, bool allowSign)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.npcShopRebuilding) return;
            NpcShopRuntime runtime = plugin.BindNpcShop(__instance);
            if (runtime == null) return;
            NpcShopSlotRuntime slot = runtime.slots.Find(value =>
                ReferenceEquals(value.item, item));
            if (slot == null) return;
            ReadNpcShopItem(slot);
            // A sign is recorded only when signs are allowed, the item was acquired, and it does
            // not persist on purchase.
            slot.saved.sign = allowSign && slot.saved.acquired &&
                !item.item.PersistsOnPurchase;
        }

        /// <summary>
        /// A shared prefix for native effects. It returns false, skipping the original, during a
        /// rebuild or a restore setup, and runs normally when there is no plugin.
        /// </summary>
        public static bool NpcShopRebuildNativeEffect()
        {
            return Instance == null || (!Instance.npcShopRebuilding &&
                !Instance.npcShopRecoverySetup);
        }

        /// <summary>
        /// Each Instantiate(Object) call in PurchaseItem becomes NpcShopInstantiatePurchaseObject,
        /// which receives the object to copy, the shop and the purchased item, in that order.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcShopPurchaseTranspiler(
            IEnumerable<CodeInstruction> original)
        {
            MethodInfo instantiate = AccessTools.Method(typeof(UnityEngine.Object),
                nameof(UnityEngine.Object.Instantiate), new[] {
                    typeof(UnityEngine.Object) });
            MethodInfo capture = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                nameof(NpcShopInstantiatePurchaseObject));
            foreach (CodeInstruction instruction in original)
            {
                if (instruction.Calls(instantiate))
                {
                    CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                    // The displaced call is the true branch target. Keep that
                    // target on the shop load, not on the wrapper's object load.
                    load.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return load;
                    // Argument 1 is PurchaseItem's first parameter, the ShopItemController being
                    // bought.
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    // The original instruction is reused, so only its target changes and its place
                    // in the method stays the same.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = capture;
                }
                yield return instruction;
            }
        }
    }
}
