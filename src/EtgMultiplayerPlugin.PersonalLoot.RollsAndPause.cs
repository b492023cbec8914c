/*
 * Two Harmony-driven features for co-op play: seeded-floor loot deduplication, and a pause menu
 * that does not stop the world. Each loot prefix swaps the exclusion list for one extended by
 * TryBuildSeededExclusionList and keeps the original in __state. The matching postfix reruns the
 * native draw once with the original list if the filtered draw returned null; seededDedupBypass
 * keeps that nested call unfiltered. Most loot prefixes also call
 * SyncHostLootPlayerDifferentiators before the native roll. For pausing, GameManager.Pause opens
 * the menu without pausing, transpilers redirect pause-state reads to static helpers, the
 * HidePauseMenu postfix records the closing frame, and the InvariantUpdate prefix finishes
 * teardown on a later frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using Dungeonator;
using UnityEngine;
using PlayerInputBindingEntry = BraveInput.PlayerInputBindingEntry;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Key passed to SetInputOverride, ClearInputOverride and the UI toggles, so the calls that
        /// restore input and labels clear exactly what the pause set.
        /// </summary>
        const string PersonalPauseSource = "etgm_personal_pause";
        /// <summary>
        /// True only while a postfix reruns a native draw with the original list.
        /// TryBuildSeededExclusionList then returns false and the postfixes return early, so the
        /// rerun is neither filtered nor repeated.
        /// </summary>
        static bool seededDedupBypass;
        /// <summary>
        /// Read by reflection to bounds-check the manifest's gun-only boss reward index; while it
        /// is null the manifest prefix leaves the native method alone.
        /// </summary>
        static readonly FieldInfo ManifestBossGunIndexField;
        /// <summary>
        /// Same as the gun index field, but for the general boss reward list.
        /// </summary>
        static readonly FieldInfo ManifestBossIndexField;
        /// <summary>
        /// Player whose pause opened the menu. It holds the input override until teardown clears
        /// it.
        /// </summary>
        PlayerController personalPausePlayer;
        /// <summary>
        /// Built on the first personal pause and reused after that; set to null on level clear so
        /// the next pause builds a new label.
        /// </summary>
        dfLabel personalPauseNotice;
        /// <summary>
        /// Set to -1 while the menu is open or no close is pending, and to Time.frameCount once the
        /// menu is hidden; the InvariantUpdate prefix waits for a later frame before ending the
        /// pause.
        /// </summary>
        int personalPauseClosedFrame;

        // On a seeded floor, extends the native exclusion list with items the team already owns so that
        // every peer rolls from the same pool. The native GameObject-instance list is kept and restored
        // by the postfixes if the filtered roll comes up empty.
        static bool TryBuildSeededExclusionList(List<WeightedGameObject> elements, List<UnityEngine.GameObject> originalExcluded, PlayerController player, out List<UnityEngine.GameObject> filtered)
        {
            // Every false return leaves filtered null, and callers then keep their own list.
            filtered = null;
            var plugin = Instance;
            // The bypass case is the postfix rerun, which must draw from the unfiltered list.
            if (plugin == null || !plugin.sessionStarted || seededDedupBypass || elements == null) return false;
            if (!GameManager.HasInstance || GameManager.Instance == null || !GameManager.Instance.IsSeeded) return false;
            var dedup = new HashSet<int>();
            CollectTeamOwnedPickupIds(plugin, player, dedup);
            // With no team-owned ids, filtering continues only while shop trackables exist;
            // otherwise there is nothing to add and vanilla behaviour is kept.
            if (dedup.Count == 0)
            {
                if (GameManager.Instance.ExtantShopTrackableGuids == null || GameManager.Instance.ExtantShopTrackableGuids.Count == 0) return false;
            }

            // A copy, so the caller's list is never changed; the postfixes need that original to
            // rerun the draw.
            var result = originalExcluded != null ? new List<UnityEngine.GameObject>(originalExcluded) : new List<UnityEngine.GameObject>();

            // Track remaining non-excluded count per quality so we keep at least one copy of every
            // quality in the pool. An empty weighted roll on a seeded floor would fall back to a
            // different item than the one teammates see.
            var qualityRemaining = new Dictionary<PickupObject.ItemQuality, int>();
            // Only elements with a PickupObject that are not already excluded are counted, per
            // quality.
            for (int i = 0; i < elements.Count; i++)
            {
                var element = elements[i];
                if (element == null || element.gameObject == null) continue;
                var POX = element.gameObject.GetComponent<PickupObject>();
                if (POX == null) continue;
                if (result.Contains(element.gameObject)) continue;
                int current;
                qualityRemaining.TryGetValue(POX.quality, out current);
                qualityRemaining[POX.quality] = current + 1;
            }

            // Exclude every team-owned dedup'd item while at least one element of its quality remains
            bool changed = false;
            // Example: three D-quality elements, all team-owned. The count starts at 3. The first
            // element is excluded (3→2), the second is excluded (2→1), and the third sees 1 and is
            // kept, so one D item stays drawable.
            for (int i = 0; i < elements.Count; i++)
            {
                var element = elements[i];
                if (element == null || element.gameObject == null) continue;
                // Elements flagged as allowing duplicates are never added, even when the team owns
                // them.
                if (element.forceDuplicatesPossible) continue;
                var pickup = element.gameObject.GetComponent<PickupObject>();
                if (!ShouldTeamDedupExclude(pickup, dedup)) continue;
                // An element already in the list is skipped so its quality count is not lowered
                // twice.
                if (result.Contains(element.gameObject)) continue;
                int count;
                qualityRemaining.TryGetValue(pickup.quality, out count);
                // A count of 1 means this is the last drawable element of its quality.
                if (count <= 1) continue;
                qualityRemaining[pickup.quality] = count - 1;
                result.Add(element.gameObject);
                changed = true;
            }

            // Without any actual team-owned dedups in the pool, keep the native list untouched so the
            // shop / loot is byte-identical to vanilla.
            if (!changed) return false;
            // Returned only when at least one element was added beyond the original exclusions.
            filtered = result;
            return true;
        }

        // Wrapping GetItemForPlayer with the team exclusion keeps the roll identical across peers; if the
        // filtered roll comes up empty, the postfix repeats it once with the original exclusion list.
        public static void LootDataGetItemForPlayerPrefix(LootData __instance, PlayerController player, GenericLootTable tableToUse, ref List<UnityEngine.GameObject> excludedObjects, out object __state)
        {
            // A null state tells the postfix that no filtered list was swapped in.
            __state = null;
            // Runs before any early return, so the sync happens even for synergy rolls and
            // unfiltered draws.
            SyncHostLootPlayerDifferentiators(player);
            // Synergy-completing loot keeps the native exclusion list.
            if (__instance != null && __instance.CompletesSynergy) return;
            List<UnityEngine.GameObject> filtered;
            // The table's compiled raw items serve as the pool that the exclusions and quality
            // counts are checked against.
            if (tableToUse != null && TryBuildSeededExclusionList(tableToUse.GetCompiledRawItems(), excludedObjects, player, out filtered))
            {
                // The original reference is kept for the postfix, and the ref parameter makes the
                // native method see the filtered list.
                __state = new SeededDedupState { original = excludedObjects };
                excludedObjects = filtered;
            }
        }

        public static void LootDataGetItemForPlayerPostfix(LootData __instance, PlayerController player, GenericLootTable tableToUse, int tierShift, bool excludeGuns, PickupObject.ItemQuality? overrideQuality, System.Random generatorRandom, object __state, ref UnityEngine.GameObject __result)
        {
            var state = __state as SeededDedupState;
            // The rerun happens only when the filtered draw found nothing, a swap actually
            // happened, and this is not already the nested call.
            if (__result != null || state == null || seededDedupBypass || __instance == null) return;
            // The nested call re-enters both patches; with the flag set, its prefix builds no
            // filtered list and its postfix returns at once. The finally clears the flag even if
            // the draw throws.
            seededDedupBypass = true;
            try
            {
                __result = __instance.GetItemForPlayer(player, tableToUse, state.original, tierShift, excludeGuns, overrideQuality, generatorRandom);
            }
            finally
            {
                seededDedupBypass = false;
            }
        }

        public static void RewardManagerGetItemForPlayerPrefix(PlayerController player, GenericLootTable tableToUse, ref List<UnityEngine.GameObject> excludedObjects, bool forceSynergyCompletion, out object __state)
        {
            __state = null;
            // The sync is done before the synergy and null-table early returns.
            SyncHostLootPlayerDifferentiators(player);
            // Synergy completion needs to land on whichever item the rolling player already owns
            // (the synergy parent), which is a roller-specific lookup, not a team-owned one. Keep
            // the exclusion list untouched there so RewardManager's own synergy logic still works.
            if (forceSynergyCompletion || tableToUse == null) return;
            // Same swap as the LootData prefix, using the table's compiled raw items as the pool.
            List<UnityEngine.GameObject> filtered;
            if (TryBuildSeededExclusionList(tableToUse.GetCompiledRawItems(), excludedObjects, player, out filtered))
            {
                __state = new SeededDedupState { original = excludedObjects };
                excludedObjects = filtered;
            }
        }

        public static void RewardManagerGetItemForPlayerPostfix(RewardManager __instance, PlayerController player, GenericLootTable tableToUse, PickupObject.ItemQuality targetQuality, bool ignorePlayerTraits, System.Random safeRandom, bool bossStyle, List<UnityEngine.GameObject> additionalExcludedObjects, bool forceSynergyCompletion, RewardManager.RewardSource rewardSource, object __state, ref UnityEngine.GameObject __result)
        {
            var state = __state as SeededDedupState;
            if (__result != null || state == null || seededDedupBypass || __instance == null) return;
            seededDedupBypass = true;
            try
            {
                // Only the first exclusion list is restored; additionalExcludedObjects and the
                // other arguments are passed through unchanged.
                __result = __instance.GetItemForPlayer(player, tableToUse, targetQuality, state.original, ignorePlayerTraits, safeRandom, bossStyle, additionalExcludedObjects, forceSynergyCompletion, rewardSource);
            }
            finally
            {
                seededDedupBypass = false;
            }
        }

        public static void RewardManagerGetRawItemPrefix(GenericLootTable tableToUse, ref List<UnityEngine.GameObject> excludedObjects, out object __state)
        {
            __state = null;
            // GetRawItem has no player parameter, so both the sync and the team-owned lookup get a
            // null player.
            SyncHostLootPlayerDifferentiators(null);
            if (tableToUse == null) return;
            List<UnityEngine.GameObject> filtered;
            // Same swap as the other prefixes, applied to the raw item table.
            if (TryBuildSeededExclusionList(tableToUse.GetCompiledRawItems(), excludedObjects, null, out filtered))
            {
                __state = new SeededDedupState { original = excludedObjects };
                excludedObjects = filtered;
            }
        }

        public static void RewardManagerGetRawItemPostfix(RewardManager __instance, GenericLootTable tableToUse, PickupObject.ItemQuality targetQuality, bool ignorePlayerTraits, System.Random safeRandom, object __state, ref UnityEngine.GameObject __result)
        {
            var state = __state as SeededDedupState;
            // Same one-shot rerun guard as the other postfixes.
            if (__result != null || state == null || seededDedupBypass || __instance == null) return;
            seededDedupBypass = true;
            try
            {
                __result = __instance.GetRawItem(tableToUse, targetQuality, state.original, ignorePlayerTraits, safeRandom);
            }
            finally
            {
                seededDedupBypass = false;
            }
        }

        // WeightedGameObjectCollection is the lowest-level draw the chest/shop paths use. The prefix
        // supplies the team-filtered exclusion list; if the filtered roll comes up empty, the postfix
        // repeats the draw once with the original exclusion list.
        public static void WeightedCollectionSelectPrefix(WeightedGameObjectCollection __instance, ref List<UnityEngine.GameObject> extant, out object __state)
        {
            __state = null;
            // No player is known at this level, so the sync and the ownership lookup get null.
            SyncHostLootPlayerDifferentiators(null);
            if (__instance == null) return;
            List<UnityEngine.GameObject> filtered;
            // The collection's own elements are the pool for the quality counts.
            if (TryBuildSeededExclusionList(__instance.elements, extant, null, out filtered))
            {
                __state = new SeededDedupState { original = extant };
                extant = filtered;
            }
        }

        public static void WeightedCollectionSelectPostfix(WeightedGameObjectCollection __instance, Func<UnityEngine.GameObject, float, float> weightModifier, bool useSeedRandom, object __state, ref UnityEngine.GameObject __result)
        {
            var state = __state as SeededDedupState;
            // Same one-shot rerun guard as the other postfixes.
            if (__result != null || state == null || seededDedupBypass || __instance == null) return;
            seededDedupBypass = true;
            try
            {
                // Reruns the same weighted select with the original exclusions and the same weight
                // modifier and seed flag.
                __result = __instance.SelectByWeightWithoutDuplicatesFullPrereqs(state.original, weightModifier, useSeedRandom);
            }
            finally
            {
                seededDedupBypass = false;
            }
        }

        public static void WeightedCollectionSubshopSelectPrefix(WeightedGameObjectCollection __instance, ref List<UnityEngine.GameObject> extant, out object __state)
        {
            __state = null;
            SyncHostLootPlayerDifferentiators(null);
            if (__instance == null) return;
            List<UnityEngine.GameObject> filtered;
            // Same swap as the plain select prefix, for the subshop-style select.
            if (TryBuildSeededExclusionList(__instance.elements, extant, null, out filtered))
            {
                __state = new SeededDedupState { original = extant };
                extant = filtered;
            }
        }

        public static void WeightedCollectionSubshopSelectPostfix(WeightedGameObjectCollection __instance, Func<UnityEngine.GameObject, float, float> weightModifier, int minElements, bool useSeedRandom, object __state, ref UnityEngine.GameObject __result)
        {
            var state = __state as SeededDedupState;
            // Same one-shot rerun guard as the other postfixes.
            if (__result != null || state == null || seededDedupBypass || __instance == null) return;
            seededDedupBypass = true;
            try
            {
                // The rerun keeps minElements so the subshop selection rule is unchanged.
                __result = __instance.SubshopStyleSelectByWeightWithoutDuplicatesFullPrereqs(state.original, weightModifier, minElements, useSeedRandom);
            }
            finally
            {
                seededDedupBypass = false;
            }
        }

        /// <summary>
        /// Only syncs the player differentiators; the exclusion list is not filtered here.
        /// </summary>
        public static void MuncherGetItemForPlayerPrefix(PlayerController player)
        {
            SyncHostLootPlayerDifferentiators(player);
        }

        public static bool FloorRewardManifestGetNextBossRewardPrefix(FloorRewardManifest __instance, bool forceGun, ref PickupObject __result)
        {
            var plugin = Instance;
            // Clients and sessions not started keep native behaviour; only the host guards the
            // manifest.
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient || __instance == null) return true;
            // Boss rush also keeps native behaviour.
            if (IsBossRushGameMode()) return true;

            if (forceGun)
            {
                if (__instance.PregeneratedBossRewardsGunsOnly == null || ManifestBossGunIndexField == null) return true;
                // Example: with 4 pregenerated guns, an index of 4 is out of range. The native
                // method is then skipped and returns null instead of indexing past the list.
                int gunIdx = (int)ManifestBossGunIndexField.GetValue(__instance);
                if (gunIdx < 0 || gunIdx >= __instance.PregeneratedBossRewardsGunsOnly.Count)
                {
                    __result = null;
                    return false;
                }
            }
            else
            {
                if (__instance.PregeneratedBossRewards == null || ManifestBossIndexField == null) return true;
                int bossIdx = (int)ManifestBossIndexField.GetValue(__instance);
                if (bossIdx < 0 || bossIdx >= __instance.PregeneratedBossRewards.Count)
                {
                    __result = null;
                    return false;
                }
            }
            // An in-range index runs the native method, which reads the entry as usual.
            return true;
        }

        /// <summary>
        /// In boss rush, the host fills an empty boss pedestal with no loot table before the native
        /// method runs, using the rolling player's boss-style reward.
        /// </summary>
        public static void RewardPedestalDetermineContentsPrefix(RewardPedestal __instance, PlayerController player)
        {
            // The sync runs for every pedestal, before the boss-rush checks.
            SyncHostLootPlayerDifferentiators(player);
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient || __instance == null) return;
            if (!__instance.IsBossRewardPedestal || __instance.contents != null || __instance.UsesSpecificItem) return;
            if (!IsBossRushGameMode()) return;
            if (!GameManager.HasInstance || GameManager.Instance == null || GameManager.Instance.Dungeon == null || GameManager.Instance.RewardManager == null) return;
            if (GameStatsManager.HasInstance && GameStatsManager.Instance != null && GameStatsManager.Instance.IsRainbowRun) return;
            if (__instance.lootTable != null && __instance.lootTable.lootTable != null) return;

            // A snapshot, so the check below can see whether this roll set HasGivenBossrushGun.
            bool wasGiven = GameManager.Instance.Dungeon.HasGivenBossrushGun;
            GameObject rewardObj = GameManager.Instance.RewardManager.GetRewardObjectBossStyle(player);
            if (rewardObj != null)
            {
                PickupObject pickup = rewardObj.GetComponent<PickupObject>();
                if (pickup != null)
                    __instance.contents = pickup;
            }
            // A false-to-true change is recorded in slot 0 of bossRushGunGivenBySlot.
            if (!wasGiven && GameManager.Instance.Dungeon.HasGivenBossrushGun)
                plugin.bossRushGunGivenBySlot[0] = true;
        }

        /// <summary>
        /// Syncs only, with a null player.
        /// </summary>
        public static void HostPrimaryPlayerLootPrefix()
        {
            SyncHostLootPlayerDifferentiators(null);
        }

        /// <summary>
        /// Syncs only, for the player using the cauldron.
        /// </summary>
        public static void WitchCauldronLootPrefix(PlayerController player)
        {
            SyncHostLootPlayerDifferentiators(player);
        }

        /// <summary>
        /// Syncs only, for the interacting player.
        /// </summary>
        public static void ShrineBenefitLootPrefix(PlayerController interactor)
        {
            SyncHostLootPlayerDifferentiators(interactor);
        }

        void InstallPersonalPauseHooks(Harmony harmony)
        {
            // The book hooks are installed before the pause hooks.
            InstallPersonalBookHooks(harmony);
            var type = typeof(EtgMultiplayerPlugin);
            harmony.Patch(AccessTools.Method(typeof(GameManager), "Pause"), prefix: new HarmonyMethod(type.GetMethod("PersonalPausePrefix")));
            // InvariantUpdate gets the teardown prefix and also the transpiler that redirects its
            // reads of pause state.
            harmony.Patch(AccessTools.Method(typeof(GameManager), "InvariantUpdate"),
                prefix: new HarmonyMethod(type.GetMethod("PersonalPauseInputPrefix")),
                transpiler: new HarmonyMethod(type.GetMethod("PersonalPauseInputTranspiler")));
            // These methods read m_paused, IsPaused, m_preventUnpausing or call Unpause, so each
            // gets the same redirection and treats a personal pause like a real one.
            var inputMethods = new[]
            {
                AccessTools.Method(typeof(PauseMenuController), "DoReturnToGame"),
                AccessTools.Method(typeof(InControlInputAdapter), "Update"),
                AccessTools.Method(typeof(GameCursorController), "DrawCursor"),
                AccessTools.Method(typeof(ConversationBarController), "LateUpdate"),
                AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Foyer), "HandleCharacterSelect")),
                AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(GameUIRoot), "HandlePlayerConversationResponse")),
                AccessTools.PropertyGetter(typeof(GameUIRoot), "GameUIScalar")
            };
            foreach (var method in inputMethods)
                harmony.Patch(method, transpiler: new HarmonyMethod(type.GetMethod("PersonalPauseInputTranspiler")));
            // The reason string of ShowPauseMenu's UI toggles is swapped so they use the personal
            // key while a personal pause is active.
            harmony.Patch(AccessTools.Method(typeof(GameUIRoot), "ShowPauseMenu"), transpiler: new HarmonyMethod(type.GetMethod("PersonalPauseUiTranspiler")));
            harmony.Patch(AccessTools.Method(typeof(GameUIRoot), "HidePauseMenu"), postfix: new HarmonyMethod(type.GetMethod("PersonalPauseHiddenPostfix")));
            harmony.Patch(AccessTools.Method(typeof(GameManager), "ClearPerLevelData"), prefix: new HarmonyMethod(type.GetMethod("PersonalPauseLevelPrefix")));
            foreach (var name in new[] { "DoShowBestiary", "DoShowBestiaryToTarget" })
                harmony.Patch(AccessTools.Method(typeof(PauseMenuController), name), prefix: new HarmonyMethod(type.GetMethod("PersonalPauseBestiaryPrefix")));
            foreach (var name in new[] { "HandleOptionHover", "HandleOptionClick" })
                harmony.Patch(AccessTools.Method(typeof(ConversationBarController), name),
                    prefix: new HarmonyMethod(type.GetMethod("PersonalPauseConversationInputPrefix")));
            // Patches the overload whose single parameter is a by-ref bool.
            harmony.Patch(AccessTools.Method(typeof(BraveInput), "WasAdvanceDialoguePressed", new[] { typeof(bool).MakeByRefType() }),
                prefix: new HarmonyMethod(type.GetMethod("PersonalPauseDialogueAdvancePrefix")));
            LogBoth("Personal multiplayer menu hooks installed; manual menus do not pause the world.");
        }

        /// <summary>
        /// Returning false skips conversation option hover and click while the personal menu is
        /// open.
        /// </summary>
        public static bool PersonalPauseConversationInputPrefix()
        {
            return Instance == null || !Instance.personalPauseActive;
        }

        /// <summary>
        /// __0 is the by-ref parameter. It and the result are set to false, and the native method
        /// is skipped so dialogue does not advance under the menu.
        /// </summary>
        public static bool PersonalPauseDialogueAdvancePrefix(ref bool __0, ref bool __result)
        {
            if (Instance == null || !Instance.personalPauseActive) return true;
            __0 = false;
            __result = false;
            return false;
        }

        /// <summary>
        /// Replaces loads of m_paused and calls to IsPaused. It takes the GameManager reference
        /// already on the stack, so the stack shape is unchanged.
        /// </summary>
        public static bool PersonalPauseInputActive(GameManager manager)
        {
            var plugin = Instance;
            return manager.IsPaused || (plugin != null && plugin.personalPauseActive);
        }

        /// <summary>
        /// Replaces loads of m_preventUnpausing. While a personal pause is active it returns false,
        /// so that flag never blocks closing the personal menu.
        /// </summary>
        public static bool PersonalPausePreventInput(GameManager manager)
        {
            var plugin = Instance;
            return manager.PreventPausing && (plugin == null || !plugin.personalPauseActive);
        }

        /// <summary>
        /// Replaces Unpause calls. During a personal pause it hides the menu once (closedFrame &lt;
        /// 0 means not yet hidden) and never unpauses, since the world was not paused.
        /// </summary>
        public static void PersonalPauseClose(GameManager manager)
        {
            var plugin = Instance;
            if (plugin != null && plugin.personalPauseActive)
            {
                if (plugin.personalPauseClosedFrame < 0)
                    GameUIRoot.Instance.HidePauseMenu();
                return;
            }
            manager.Unpause();
        }

        public static bool PersonalPausePrefix(GameManager __instance)
        {
            var plugin = Instance;
            // Outside co-op (no session, not hosting, no manual peer) the native Pause runs.
            if (plugin == null || (!plugin.sessionStarted && !plugin.hosting && !plugin.HasManualPeer))
                return true;
            // Returning false skips the native Pause, so pausing is refused during level loads.
            if (__instance.IsLoadingLevel || plugin.hostFloorLoading) return false;
            // A second pause is refused while any pause is active or pausing is prevented.
            if (plugin.personalPauseActive || __instance.IsPaused || __instance.PreventPausing)
                return false;

            // The owner is the player matching LastPausingPlayerID, falling back to the primary
            // player.
            PlayerController owner = __instance.PrimaryPlayer;
            foreach (PlayerController player in __instance.AllPlayers)
            {
                if (player.PlayerIDX == __instance.LastPausingPlayerID)
                {
                    owner = player;
                    break;
                }
            }
            if (Minimap.HasInstance && Minimap.Instance != null)
                Minimap.Instance.ToggleMinimap(false, false);
            plugin.personalPausePlayer = owner;
            plugin.personalPauseClosedFrame = -1;
            // Must be set before ShowPauseMenu, because the UI transpiler reads it through
            // PersonalPauseUiReason to choose the toggle key.
            plugin.personalPauseActive = true;
            // Blocks the pausing player's controls while the other players and the world keep
            // running.
            if (owner != null) owner.SetInputOverride(PersonalPauseSource);
            GameUIRoot root = GameUIRoot.Instance;
            root.ShowPauseMenu();
            root.ToggleAllDefaultLabels(false, PersonalPauseSource);
            PauseMenuController controller = root.PauseMenuPanel.GetComponent<PauseMenuController>();
            dfButton row = controller.ReturnToGameButton;
            // The notice label is built once, copying font, colour, shadow and alignment from the
            // return-to-game row.
            if (plugin.personalPauseNotice == null)
            {
                dfButton font = FirstFontedPauseRow(controller, row);
                dfLabel notice = row.Parent.AddControl<dfLabel>();
                notice.transform.localScale = row.transform.localScale;
                notice.name = "EtgmPersonalPauseNotice";
                LabelFont.Apply(notice, font.Font);
                // The text is 0.65 of the row's scale before ApplyNetworkMenuTextScale adjusts it.
                notice.TextScale = ApplyNetworkMenuTextScale(row.TextScale * 0.65f);
                notice.AutoSize = false;
                notice.WordWrap = true;
                notice.ProcessMarkup = false;
                notice.Color = row.TextColor;
                notice.Shadow = row.Shadow;
                notice.ShadowColor = row.ShadowColor;
                notice.ShadowOffset = row.ShadowOffset;
                notice.TextAlignment = row.TextAlignment;
                notice.Pivot = row.Pivot;
                notice.IsInteractive = false;
                notice.CanFocus = false;
                SetLayerRecursive(notice, row.gameObject.layer);
                plugin.personalPauseNotice = notice;
            }
            // English text is used when the ETGM_UI_EN AppDomain data is set; otherwise the other
            // text is shown.
            plugin.personalPauseNotice.Text = AppDomain.CurrentDomain.GetData("ETGM_UI_EN") != null
                ? "Co-op pause does not freeze gameplay; you can still take damage"
                : "联机菜单不暂停游戏，仍会受伤";
            plugin.personalPauseNotice.Size = row.Size;
            // The label is placed one row height above the return-to-game button.
            plugin.personalPauseNotice.RelativePosition = row.RelativePosition - new Vector3(0f, row.Size.y, 0f);
            plugin.personalPauseNotice.IsVisible = true;
            // In borderless mode the cursor clip is released so the menu can be used; the hidden
            // postfix restores it.
            if (GameManager.Options.CurrentFullscreenStyle == GameOptions.FullscreenStyle.BORDERLESS)
            {
                GameCursorController cursor = root.GetComponent<GameCursorController>();
                if (cursor != null) cursor.ToggleClip(false);
            }
            // The native Pause is skipped, so the world is never paused.
            return false;
        }

        public static bool PersonalPauseInputPrefix()
        {
            var plugin = Instance;
            // Nothing is done until the hidden postfix has recorded a closing frame.
            if (plugin == null || !plugin.personalPauseActive || plugin.personalPauseClosedFrame < 0)
                return true;
            // InvariantUpdate is skipped on the closing frame, so teardown happens on a later
            // frame.
            if (Time.frameCount <= plugin.personalPauseClosedFrame) return false;
            if (plugin.personalPausePlayer != null)
            {
                // The player's input is flushed before the override is lifted, so input from the
                // menu does not carry over to the character.
                BraveInput.GetInstanceForPlayer(plugin.personalPausePlayer.PlayerIDX).Flush();
                plugin.personalPausePlayer.ClearInputOverride(PersonalPauseSource);
            }
            plugin.personalPausePlayer = null;
            plugin.personalPauseActive = false;
            plugin.personalPauseClosedFrame = -1;
            return true;
        }

        public static void PersonalPauseLevelPrefix()
        {
            var plugin = Instance;
            if (plugin == null) return;
            // EndPersonalBook runs if a personal pause is active or any co-op state is set.
            if (plugin.personalPauseActive || plugin.sessionStarted || plugin.hosting || plugin.HasManualPeer)
                plugin.EndPersonalBook();
            // Any open menu is closed and the input override is cleared before the level data
            // goes.
            plugin.HandoffPersonalPause();
            plugin.personalGunSelectSources.Clear();
            plugin.ResetMapTeleportPending();
            // Set to null so the next pause builds a new notice label.
            plugin.personalPauseNotice = null;
        }

        void HandoffPersonalPause()
        {
            // HidePauseMenu runs the hidden postfix while the flag is still true, which restores
            // the UI; the fields are then reset here, so the InvariantUpdate prefix has no
            // teardown left.
            if (personalPauseActive && GameUIRoot.Instance != null)
                GameUIRoot.Instance.HidePauseMenu();
            if (personalPausePlayer != null) personalPausePlayer.ClearInputOverride(PersonalPauseSource);
            personalPausePlayer = null;
            personalPauseActive = false;
            personalPauseClosedFrame = -1;
        }

        public static bool PersonalPauseBestiaryPrefix()
        {
            var plugin = Instance;
            if (plugin == null || (!plugin.sessionStarted && !plugin.hosting && !plugin.HasManualPeer))
                return true;
            GameManager manager = GameManager.Instance;
            // In co-op the bestiary opens only outside loads and while a real or personal pause is
            // active.
            return !manager.IsLoadingLevel && !plugin.hostFloorLoading
                && PersonalPauseInputActive(manager);
        }

        public static string PersonalPauseUiReason()
        {
            var plugin = Instance;
            // Substituted for the "gm_pause" literal in ShowPauseMenu, so the same key is later
            // used by the hidden postfix to restore the UI.
            return plugin == null || !plugin.personalPauseActive ? "gm_pause" : PersonalPauseSource;
        }

        public static void PersonalPauseHiddenPostfix(GameUIRoot __instance)
        {
            var plugin = Instance;
            // Acts once per personal pause; a later hide while the close is pending, or a hide
            // outside a personal pause, does nothing.
            if (plugin == null || !plugin.personalPauseActive || plugin.personalPauseClosedFrame >= 0) return;
            // Records the frame that the InvariantUpdate prefix compares against.
            plugin.personalPauseClosedFrame = Time.frameCount;
            __instance.ToggleLowerPanels(true, false, PersonalPauseSource);
            __instance.ShowCoreUI(PersonalPauseSource);
            __instance.ToggleAllDefaultLabels(true, PersonalPauseSource);
            if (plugin.personalPauseNotice != null)
                plugin.personalPauseNotice.IsVisible = false;
            // The cursor is clipped again only if a real pause has not started since.
            if (!GameManager.Instance.IsPaused && GameManager.Options.CurrentFullscreenStyle == GameOptions.FullscreenStyle.BORDERLESS)
            {
                GameCursorController cursor = __instance.GetComponent<GameCursorController>();
                if (cursor != null) cursor.ToggleClip(true);
            }
        }

        public static IEnumerable<CodeInstruction> PersonalPauseInputTranspiler(IEnumerable<CodeInstruction> original)
        {
            var paused = AccessTools.Field(typeof(GameManager), "m_paused");
            var prevent = AccessTools.Field(typeof(GameManager), "m_preventUnpausing");
            var getter = AccessTools.PropertyGetter(typeof(GameManager), "IsPaused");
            var unpause = AccessTools.Method(typeof(GameManager), "Unpause");
            foreach (var native in original)
            {
                // Each instruction is copied and changed as needed.
                var instruction = new CodeInstruction(native);
                bool call = instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt;
                string replacement = null;
                // Both the m_paused field load and the IsPaused getter call go to
                // PersonalPauseInputActive.
                if (instruction.opcode == OpCodes.Ldfld && object.Equals(instruction.operand, paused)
                    || call && object.Equals(instruction.operand, getter))
                    replacement = "PersonalPauseInputActive";
                else if (instruction.opcode == OpCodes.Ldfld && object.Equals(instruction.operand, prevent))
                    replacement = "PersonalPausePreventInput";
                else if (call && object.Equals(instruction.operand, unpause))
                    replacement = "PersonalPauseClose";
                if (replacement != null)
                {
                    // A field load or instance call becomes a static call that takes the
                    // GameManager reference already on the stack, leaving the stack unchanged.
                    // Unpause and PersonalPauseClose both return nothing.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), replacement);
                }
                yield return instruction;
            }
        }

        public static IEnumerable<CodeInstruction> PersonalPauseUiTranspiler(IEnumerable<CodeInstruction> original)
        {
            foreach (var native in original)
            {
                var instruction = new CodeInstruction(native);
                // Only the "gm_pause" literal is replaced. The call to PersonalPauseUiReason
                // pushes a string just as ldstr did.
                if (instruction.opcode == OpCodes.Ldstr && object.Equals(instruction.operand, "gm_pause"))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "PersonalPauseUiReason");
                }
                yield return instruction;
            }
        }
    }
}
