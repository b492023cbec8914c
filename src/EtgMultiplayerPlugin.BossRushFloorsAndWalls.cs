/*
 * Handles Boss Rush multiplayer play: personal pedestal rewards for each player slot, the host's
 * floor-load interception and the bullet-king boss walls kept in step between host and clients. A
 * pedestal reward is swapped for a per-slot roll that is cached by token, so every later call for
 * the same token and slot returns the same pickup. When a recognised Boss Rush route loads on the
 * host, the load is described as a FloorDescriptor; clients may run the native load only while
 * following the host. Boss walls are tied to the single room whose enemies-cleared event opens
 * them. On clients their native opening is blocked and is later replayed only when the host's room
 * state reports the wall done.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using BepInEx;
using HarmonyLib;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private const int SeedFloorStride = 7919;
        private static readonly MethodInfo NativeBossWallClear;
        private static readonly List<BossWallBinding> bossWallBindings;
        /// <summary>
        /// Wall whose native clear is being replayed right now; BossWallClearPrefix lets only this
        /// wall through on clients.
        /// </summary>
        private static BulletKingWallOpenDoer bossWallReplay;
        /// <summary>
        /// Round-robin position in bossWallBindings, kept between TickBossWalls calls so a small
        /// budget still reaches every binding over time.
        /// </summary>
        private int bossWallCursor;
        private byte teamCloneSlot;
        private bool hostFloorLoading;
        private int hostSeed;
        private bool nextFloorRestartsRun;
        private bool followingHostLoad;
        /// <summary>
        /// Indexed by slot; the first personal roll for a slot sets its flag, and that roll is
        /// forced to be a gun.
        /// </summary>
        private readonly bool[] bossRushGunGivenBySlot = new bool[4];
        /// <summary>
        /// Guns counted as a slot's own even if not in its personal inventory; both the gun-count
        /// estimate and the gun dedup read them.
        /// </summary>
        private readonly Dictionary<int, HashSet<int>> hostCommittedGunsBySlot = new Dictionary<int, HashSet<int>>();

        /// <summary>
        /// Counts distinct gun ids from the slot's personal inventory plus its committed guns, with
        /// a floor of 1. For example, no guns gives 1, while two owned guns and one other committed
        /// gun gives 3. A gun listed in both sets is counted once.
        /// </summary>
        internal int EstimateSlotGunCountModified(int slot)
        {
            var estimated = new HashSet<int>();
            var personalOwned = new HashSet<int>();
            CollectPersonalSlotOwnedIds(slot, personalOwned);
            foreach (var sid in personalOwned)
            {
                // Personal owned ids may include non-guns, so only ids the database resolves to a
                // Gun are counted.
                if (PickupObjectDatabase.HasInstance && PickupObjectDatabase.GetById(sid) is Gun) estimated.Add(sid);
            }
            HashSet<int> committed;
            if (hostCommittedGunsBySlot.TryGetValue(slot, out committed) && committed != null)
            {
                foreach (var id in committed) estimated.Add(id);
            }
            return estimated.Count <= 1 ? 1 : estimated.Count;
        }

        /// <summary>
        /// Fixed quality weights applied to one uniform draw: D 10%, C 30%, B 30%, A 25%, S 5%. A
        /// draw of 0.42 passes the 0.4 check and lands on B.
        /// </summary>
        private static PickupObject.ItemQuality RollBossRushDaveQuality(System.Random random)
        {
            var roll = random.NextDouble();
            if (roll <= 0.1) return PickupObject.ItemQuality.D;
            if (roll <= 0.4) return PickupObject.ItemQuality.C;
            if (roll <= 0.7) return PickupObject.ItemQuality.B;
            if (roll <= 0.95) return PickupObject.ItemQuality.A;
            return PickupObject.ItemQuality.S;
        }

        /// <summary>
        /// Replaces a boss pedestal pickup with a roll made for one slot. The result is cached in
        /// personalRewardRolls under the token and then the slot, so the same token gives other
        /// slots their own rolls. The chosen id is then turned into a PickupState; if capture is
        /// not possible, the original is returned.
        /// </summary>
        private PickupState RollBossPedestalPersonalState(PickupState original, int slot, string token)
        {
            // Only slots 1 to 3 get personal rolls; slot 0 and out-of-range slots keep the
            // pedestal's own pickup.
            if (original == null || slot <= 0 || slot > 3) return original;
            // Kind 4, Spice, the listed exact-copy items and the floor's mastery token all pass
            // through without a roll.
            if (original.kind == 4) return original;
            if (original.pickupId == GlobalItemIds.Spice) return original;
            if (PersonalLootDedupRules.IsStackableExactCopyPassive(original.pickupId)) return original;
            if (PersonalLootDedupRules.IsRatChestExactCopyItem(original.pickupId)) return original;
            if (GameManager.HasInstance && GameManager.Instance.Dungeon != null
                && original.pickupId == GameManager.Instance.Dungeon.BossMasteryTokenItemId) return original;
            Dictionary<int, int> rolls;
            if (!personalRewardRolls.TryGetValue(token, out rolls))
            {
                rolls = new Dictionary<int, int>();
                personalRewardRolls[token] = rolls;
            }
            int pickupId;
            if (!rolls.TryGetValue(slot, out pickupId))
            {
                // Unchecked arithmetic lets the mix of epoch, slot and token hash wrap instead of
                // throwing on overflow.
                var seed = unchecked(sessionEpoch * 31u + (uint)(slot * 7919) + (uint)Math.Abs(token.GetHashCode()) + 20903u);
                // Masking off the sign bit keeps the seed non-negative.
                var random = new System.Random((int)(seed & int.MaxValue));
                bool wantGun;
                // A slot's first roll is always a gun; later rolls weigh how many guns the slot
                // already has.
                if (slot < bossRushGunGivenBySlot.Length && !bossRushGunGivenBySlot[slot])
                {
                    wantGun = true;
                    bossRushGunGivenBySlot[slot] = true;
                }
                else
                {
                    int slotGunCount = EstimateSlotGunCountModified(slot);
                    bool isCastleDungeon = GameManager.HasInstance
                        && GameManager.Instance != null
                        && GameManager.Instance.BestGenerationDungeonPrefab != null
                        && GameManager.Instance.BestGenerationDungeonPrefab.tileIndices != null
                        && GameManager.Instance.BestGenerationDungeonPrefab.tileIndices.tilesetId
                            == GlobalDungeonData.ValidTilesets.CASTLEGEON;
                    double itemVsGunChance;
                    if (!GameManager.HasInstance
                        || GameManager.Instance == null
                        || GameManager.Instance.RewardManager == null)
                    {
                        itemVsGunChance = 0.625;
                    }
                    else
                    {
                        itemVsGunChance = GameManager.Instance.RewardManager.ItemVsGunChanceBossReward;
                    }
                    // On the castle tileset a slot with at most 3 guns gets a gun 80% of the time.
                    // Elsewhere, at most 2 guns gives 70%. Otherwise a gun needs a draw above the
                    // reward manager's chance; with the 0.625 fallback that is 37.5%.
                    if (isCastleDungeon && slotGunCount <= 3)
                    {
                        wantGun = random.NextDouble() > 0.2;
                    }
                    else if (slotGunCount <= 2)
                    {
                        wantGun = random.NextDouble() > 0.3;
                    }
                    else
                    {
                        wantGun = random.NextDouble() > itemVsGunChance;
                    }
                }
                // Quality is always drawn here, so the random sequence moves on the same way for
                // guns and items. For guns, the game's reward data may then replace it.
                PickupObject.ItemQuality targetQuality = RollBossRushDaveQuality(random);
                if (wantGun && GameManager.HasInstance && GameManager.Instance != null
                    && GameManager.Instance.RewardManager != null
                    && GameManager.Instance.RewardManager.CurrentRewardData != null)
                {
                    try
                    {
                        var rolled = GameManager.Instance.RewardManager.CurrentRewardData.GetRandomBossTargetQuality(null);
                        targetQuality = rolled;
                    }
                    catch (Exception) { /* keep hard-coded fallback */ }
                }
                pickupId = RollBossRushPickupId(wantGun, targetQuality, original.pickupId, slot, random, rolls);
                // Caching before the seen bookkeeping means a repeated call for this token and
                // slot skips straight to returning the same id.
                rolls[slot] = pickupId;
            }
            HashSet<int> seenForEcho;
            if (pickupId > 0)
            {
                if (!personalSlotSeenPickups.TryGetValue(slot, out seenForEcho))
                {
                    seenForEcho = new HashSet<int>();
                    personalSlotSeenPickups[slot] = seenForEcho;
                }
                // The seen set for each slot stops growing at 1024 ids; after that, new ids are no
                // longer recorded as seen.
                if (seenForEcho.Count < 1024)
                {
                    seenForEcho.Add(pickupId);
                }
            }

            // The same id as the pedestal returns the original state object unchanged rather than
            // a fresh capture.
            if (pickupId == original.pickupId) return original;
            var pickup = PickupObjectDatabase.GetById(pickupId);
            if (pickup == null) return original;
            try
            {
                var captured = CapturePickupState(pickup);
                return captured != null ? captured : original;
            }
            catch (Exception e)
            {
                LogBoth("Boss Rush personal reward roll fell back to original: " + e.Message);
                return original;
            }
        }

        /// <summary>
        /// Chooses an id from the game's gun or item loot table for one slot. Any missing manager,
        /// table or compiled entries returns fallbackPickupId. Candidates are sorted into dedup
        /// pools by three tests: the slot does not own the id, the slot has not seen it, and no
        /// slot in the same token's rolls has taken it. The six pools go to SelectCandidatePool,
        /// and the result is a uniform pick from the pool it returns.
        /// </summary>
        private int RollBossRushPickupId(bool wantGun, PickupObject.ItemQuality targetQuality, int fallbackPickupId, int slot, System.Random random, Dictionary<int, int> rolled)
        {
            if (!PickupObjectDatabase.HasInstance
                || !GameManager.HasInstance
                || GameManager.Instance == null
                || GameManager.Instance.RewardManager == null) return fallbackPickupId;
            // Clamps the requested quality to the range between D and S, so the first pass never
            // filters on an out-of-range value.
            int q = Mathf.Clamp((int)targetQuality, (int)PickupObject.ItemQuality.D, (int)PickupObject.ItemQuality.S);
            RewardManager manager = GameManager.Instance.RewardManager;
            GenericLootTable table = wantGun ? manager.GunsLootTable : manager.ItemsLootTable;
            if (table == null) return fallbackPickupId;

            List<WeightedGameObject> rawItems = table.GetCompiledRawItems();
            if (rawItems == null || rawItems.Count == 0) return fallbackPickupId;

            var owned = new HashSet<int>();
            CollectPersonalSlotOwnedIds(slot, owned);
            // Only gun rolls treat committed guns as owned; item rolls check the personal
            // inventory alone.
            if (wantGun)
            {
                HashSet<int> committed;
                if (hostCommittedGunsBySlot.TryGetValue(slot, out committed) && committed != null)
                {
                    foreach (var ownedGun in committed) owned.Add(ownedGun);
                }
            }
            HashSet<int> seen;
            personalSlotSeenPickups.TryGetValue(slot, out seen);
            var allCandidates = new List<int>();
            var unrolledCandidates = new List<int>();
            var safeCandidates = new List<int>();
            var safeUnrolled = new List<int>();
            var safeUnseen = new List<int>();
            var safeUnseenUnrolled = new List<int>();
            // First pass: use the requested quality; second pass: any quality.
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 keeps only the requested quality. Pass 1 runs only if pass 0 found
                // nothing, and then any quality other than EXCLUDED or SPECIAL is allowed.
                bool requireQuality = pass == 0;
                for (int i = 0; i < rawItems.Count; i++)
                {
                    WeightedGameObject w = rawItems[i];
                    if (w == null || w.weight <= 0f || w.gameObject == null) continue;
                    PickupObject pickup = w.gameObject.GetComponent<PickupObject>();
                    if (pickup == null) continue;
                    // Ids below 0 or above TrapOwnerFamily are skipped, as are entries whose
                    // contentSource casts to 999 and teaser content.
                    if (pickup.PickupObjectId < 0 || pickup.PickupObjectId > TrapOwnerFamily) continue;
                    if ((int)pickup.contentSource == 999) continue;
                    if (pickup is ContentTeaserGun || pickup is ContentTeaserItem) continue;

                    // When this stats flag is set, the UnfinishedGun entry is swapped for
                    // FinishedGun. All later filters and the chosen id then apply to FinishedGun.
                    if (pickup.PickupObjectId == GlobalItemIds.UnfinishedGun
                        && GameStatsManager.HasInstance
                        && GameStatsManager.Instance != null
                        && GameStatsManager.Instance.GetFlag((GungeonFlags)190000))
                    {
                        PickupObject finished = PickupObjectDatabase.GetById(GlobalItemIds.FinishedGun);
                        if (finished == null) continue;
                        pickup = finished;
                    }

                    byte family = EquipmentKind(pickup);
                    // EquipmentKind family 1 is accepted for gun rolls, and families 2 and 3 for
                    // item rolls.
                    if (wantGun ? family != 1 : (family != 2 && family != 3)) continue;
                    if (pickup is SpiceItem) continue;
                    if (pickup.quality == PickupObject.ItemQuality.EXCLUDED || pickup.quality == PickupObject.ItemQuality.SPECIAL) continue;
                    if (requireQuality && (int)pickup.quality != q) continue;
                    EncounterTrackable trackable = pickup.GetComponent<EncounterTrackable>();
                    // Entries whose encounter prerequisites or the loot table's extra
                    // prerequisites are not met are dropped.
                    if (trackable != null && !trackable.PrerequisitesMet())
                    {
                        continue;
                    }

                    bool additionalPrereqsMet = true;
                    if (w.additionalPrerequisites != null)
                    {
                        foreach (var addPrereq in w.additionalPrerequisites)
                        {
                            if (!addPrereq.CheckConditionsFulfilled())
                            {
                                additionalPrereqsMet = false;
                                break;
                            }
                        }
                    }
                    if (!additionalPrereqsMet) continue;

                    {
                        int pickupId = pickup.PickupObjectId;
                        // Stackable exact-copy passives count as both not owned and not seen, so
                        // they can be rolled again for a slot that has them. Example: an owned,
                        // seen id that no slot has rolled lands only in allCandidates and
                        // unrolledCandidates.
                        bool allowDupeChoice = PersonalLootDedupRules.IsStackableExactCopyPassive(pickupId);
                        bool unrolledByAnySlot = !RolledForAnySlot(rolled, pickupId);
                        bool safeFromThisSlot = allowDupeChoice || !owned.Contains(pickupId);
                        bool unseenByThisSlot = allowDupeChoice || seen == null || !seen.Contains(pickupId);
                        allCandidates.Add(pickupId);
                        if (unrolledByAnySlot) unrolledCandidates.Add(pickupId);
                        if (safeFromThisSlot)
                        {
                            safeCandidates.Add(pickupId);
                            if (unrolledByAnySlot) safeUnrolled.Add(pickupId);
                            if (unseenByThisSlot)
                            {
                                safeUnseen.Add(pickupId);
                                if (unrolledByAnySlot) safeUnseenUnrolled.Add(pickupId);
                            }
                        }
                    }
                }
                // Every pool is a subset of allCandidates, so when it is empty after pass 0 all
                // pools are empty too and the any-quality pass starts from clean lists.
                if (allCandidates.Count > 0) break;
            }
            var candidates = PersonalLootDedupRules.SelectCandidatePool(
                safeUnseenUnrolled, safeUnrolled, safeUnseen, safeCandidates, unrolledCandidates, allCandidates);
            if (candidates == null || candidates.Count == 0)
            {
                return fallbackPickupId;
            }
            // Loot weights only filter out zero-weight entries; the final choice among candidates
            // is uniform.
            return candidates[random.Next(candidates.Count)];
        }

        /// <summary>
        /// Wraps the custom-flow floor loader with prefix, postfix and finalizer, and guards the
        /// delayed Boss Rush floor load with a prefix.
        /// </summary>
        private void InstallBossRushFloorHooks(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(GameManager), "LoadCustomFlowForDebug"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("BossRushFlowPrefix")),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("LoadCustomLevelPostfix")),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NativeFloorLoadFinalizer"));
            harmony.Patch(
                AccessTools.Method(typeof(GameManager), "DelayedLoadBossrushFloor"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ClientDelayedFloorGuard")));
        }
        /// <summary>
        /// Harmony prefix on LoadCustomFlowForDebug; returning false skips the native load. It
        /// passes through when there is no session or the call is nested inside a load already
        /// counted in nativeFloorLoadDepth. It also passes through for routes BossRushRoutes does
        /// not recognise. A client may load only while followingHostLoad is set. The host drops a
        /// second request while a floor is loading, and otherwise describes the floor for clients.
        /// </summary>
        public static bool BossRushFlowPrefix(GameManager __instance, string flowpath, string dungeonPrefab, string sceneName, ref bool __state)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return true;
            if (plugin.IsClient) return plugin.followingHostLoad;
            if (!plugin.hosting || plugin.nativeFloorLoadDepth > 0) return true;
            var mode = (byte)__instance.CurrentGameMode;
            int index;
            if (!BossRushRoutes.TryDescribe(mode, flowpath, dungeonPrefab, sceneName, out index)) return true;
            if (plugin.hostFloorLoading) return false;
            // The generation is the next floor counter, and the seed comes from the host seed and
            // that number. pastMode stores coop past in bit 1 and gunslinger past in bit 2.
            var floor = new FloorDescriptor { epoch = plugin.sessionEpoch, generation = plugin.hostFloorCounter + 1,
                                               seed = DerivedSeed(plugin.hostSeed, plugin.hostFloorCounter + 1),
                                               nextIndex = index, scene = sceneName, bossRushMode = mode,
                                               restart = plugin.nextFloorRestartsRun, cloneSlot = plugin.teamCloneSlot,
                                               pastMode = (byte)((GameManager.IsCoopPast ? 1 : 0) | (GameManager.IsGunslingerPast ? 2 : 0)) };
            // A checkpoint taking over the load means the native load must not run now.
            if (plugin.TryBeginHostCheckpoint(floor, false, sceneName)) return false;
            plugin.BeginHostFloor(floor);
            // __state is set only on this path, right after the depth was raised, so later hooks
            // on the same call can tell that this prefix started a host floor.
            plugin.nativeFloorLoadDepth++;
            __state = true;
            return true;
        }

        /// <summary>
        /// Checks that a descriptor names a real destination: a valid mode and a level definition
        /// with a dungeon prefab. Ordinary-loader modes need nextIndex within 0 to
        /// dungeonFloors.Count. The tutorial is allowed only at index 0, and a listed floor at
        /// position i only with index i + 1. Scenes not found in the list are accepted. Other modes
        /// must resolve to a route whose prefab equals the definition's.
        /// </summary>
        private static bool FloorDestinationAvailable(FloorDescriptor floor, GameManager gm)
        {
            if (floor == null || gm == null || !BossRushRoutes.ValidMode(floor.bossRushMode)) return false;
            var def = gm.GetLevelDefinitionFromName(floor.scene);
            if (def == null || string.IsNullOrEmpty(def.dungeonPrefabPath)) return false;
            if (BossRushRoutes.UsesOrdinaryLoader(floor.bossRushMode))
            {
                if (gm.dungeonFloors == null || floor.nextIndex < 0 || floor.nextIndex > gm.dungeonFloors.Count) return false;
                if (string.Equals(floor.scene, "tt_tutorial", StringComparison.Ordinal))
                    return floor.nextIndex == 0;
                for (int i = 0; i < gm.dungeonFloors.Count; i++)
                    if (object.ReferenceEquals(gm.dungeonFloors[i], def)) return floor.nextIndex == i + 1;
                return true;
            }
            string flow, prefab;
            return BossRushRoutes.TryResolve(floor.bossRushMode, floor.nextIndex, floor.scene, out flow, out prefab) && def.dungeonPrefabPath == prefab;
        }

        /// <summary>
        /// Tells whether the game's current state already matches a descriptor: the past flags
        /// first, then the mode. Mode 0 means NORMAL, or SHORTCUT with the same shortcut floor.
        /// Modes 4 and 5 need BOSSRUSH or SUPERBOSSRUSH. Other modes need the matching resolved
        /// prefab and a forced flow entry with the resolved flow path.
        /// </summary>
        private static bool NativeBossRushFloorMatches(FloorDescriptor floor, GameManager gm, GameLevelDefinition definition)
        {
            if (GameManager.IsCoopPast != ((floor.pastMode & 1) != 0)
                || GameManager.IsGunslingerPast != ((floor.pastMode & 2) != 0)) return false;
            if (floor.bossRushMode == 0)
                return gm.CurrentGameMode == (floor.shortcutFloor == 0 ? GameManager.GameMode.NORMAL : GameManager.GameMode.SHORTCUT)
                    && (floor.shortcutFloor == 0 || gm.LastShortcutFloorLoaded == floor.shortcutFloor);
            if (floor.bossRushMode == 4 || floor.bossRushMode == 5)
                return gm.CurrentGameMode == (floor.bossRushMode == 4 ? GameManager.GameMode.BOSSRUSH : GameManager.GameMode.SUPERBOSSRUSH);
            string flow, prefab;
            if ((byte)gm.CurrentGameMode != floor.bossRushMode || definition == null
                || !BossRushRoutes.TryResolve(floor.bossRushMode, floor.nextIndex, floor.scene, out flow, out prefab)
                || definition.dungeonPrefabPath != prefab || definition.flowEntries == null) return false;
            foreach (var entry in definition.flowEntries)
                if (entry != null && entry.forceUseIfAvailable && entry.flowPath == flow) return true;
            return false;
        }

        /// <summary>
        /// Puts the game into the descriptor's floor. The global past flags are set before any load
        /// starts. Ordinary-loader modes map the byte onto a GameMode, and mode 0 keeps the game's
        /// own next level index. Other modes resolve their route and throw when it cannot be
        /// resolved.
        /// </summary>
        private static void InvokeNativeFloorDestination(FloorDescriptor floor)
        {
            var gm = GameManager.Instance;
            GameManager.IsCoopPast = (floor.pastMode & 1) != 0;
            GameManager.IsGunslingerPast = (floor.pastMode & 2) != 0;
            if (BossRushRoutes.UsesOrdinaryLoader(floor.bossRushMode))
            {
                gm.CurrentGameMode = floor.bossRushMode == 4 ? GameManager.GameMode.BOSSRUSH
                    : floor.bossRushMode == 5 ? GameManager.GameMode.SUPERBOSSRUSH
                    : floor.shortcutFloor == 0 ? GameManager.GameMode.NORMAL : GameManager.GameMode.SHORTCUT;
                gm.LastShortcutFloorLoaded = floor.shortcutFloor;
                gm.IsLoadingFirstShortcutFloor = floor.firstShortcutFloor;
                if (floor.bossRushMode != 0) gm.SetNextLevelIndex(floor.nextIndex);
                gm.LoadCustomLevel(floor.scene);
            }
            else
            {
                string flow, prefab;
                if (!BossRushRoutes.TryResolve(floor.bossRushMode, floor.nextIndex, floor.scene, out flow, out prefab))
                    throw new InvalidOperationException("Invalid native Boss Rush destination.");
                gm.CurrentGameMode = (GameManager.GameMode)floor.bossRushMode;
                gm.LastShortcutFloorLoaded = 0;
                gm.IsLoadingFirstShortcutFloor = false;
                gm.SetNextLevelIndex(floor.nextIndex);
                // This call goes through the patched LoadCustomFlowForDebug, so BossRushFlowPrefix
                // and its postfix and finalizer run for it.
                gm.LoadCustomFlowForDebug(flow, prefab, floor.scene);
            }
        }
        /// <summary>
        /// Start hooks record wall bindings; prefix and postfix on the native clear method control
        /// and observe wall opening.
        /// </summary>
        private void InstallBossWallHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(BulletKingWallOpenDoer), "Start"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossWallStartPostfix"));
            harmony.Patch(NativeBossWallClear, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossWallClearPrefix"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "BossWallClearPostfix"));
        }

        /// <summary>
        /// Drops bindings from other dungeons and bindings whose room is gone. A null dungeon, or
        /// one with no data, removes every binding.
        /// </summary>
        private static void PruneBossWallBindings(Dungeonator.Dungeon dungeon)
        {
            bossWallBindings.RemoveAll(binding => binding.dungeon != dungeon || dungeon == null || dungeon.data == null || !dungeon.data.rooms.Contains(binding.room));
        }
        /// <summary>
        /// Ties a newly started wall to the one room whose OnEnemiesCleared holds a
        /// NativeBossWallClear delegate targeting that wall. Walls with no such room, walls handled
        /// by two different rooms, walls already bound, and any wall once 256 bindings exist are
        /// left unbound.
        /// </summary>
        public static void BossWallStartPostfix(BulletKingWallOpenDoer __instance)
        {
            if (__instance == null || !GameManager.HasInstance) return;
            var dungeon = GameManager.Instance.Dungeon;
            if (dungeon == null || dungeon.data == null || NativeBossWallClear == null) return;
            PruneBossWallBindings(dungeon);
            foreach (var existing in bossWallBindings) if (existing.wall == __instance) return;
            if (bossWallBindings.Count >= 256) return;
            Dungeonator.RoomHandler controller = null;
            foreach (var room in dungeon.data.rooms)
            {
                if (room.OnEnemiesCleared == null) continue;
                foreach (var handler in room.OnEnemiesCleared.GetInvocationList())
                {
                    if (!object.ReferenceEquals(handler.Target, __instance) || handler.Method != NativeBossWallClear) continue;
                    if (controller != null && controller != room) return;
                    controller = room;
                }
            }
            if (controller != null) bossWallBindings.Add(new BossWallBinding { wall = __instance, dungeon = dungeon, room = controller });
        }
        /// <summary>
        /// The native clear runs normally outside a client session; on a client it runs only for
        /// the wall being replayed.
        /// </summary>
        public static bool BossWallClearPrefix(BulletKingWallOpenDoer __instance)
        {
            var plugin = Instance;
            return plugin == null || !plugin.sessionStarted || !plugin.IsClient || __instance == bossWallReplay;
        }
        /// <summary>
        /// A wall counts as open when pixel colliders 4 and 5 are both disabled; a body with six or
        /// fewer colliders never counts as open.
        /// </summary>
        private static bool BossWallNativeOpen(BulletKingWallOpenDoer wall)
        {
            return wall != null && wall.specRigidbody != null && wall.specRigidbody.PixelColliders != null
                && wall.specRigidbody.PixelColliders.Count > 5
                && !wall.specRigidbody.PixelColliders[4].Enabled && !wall.specRigidbody.PixelColliders[5].Enabled;
        }
        /// <summary>
        /// Acts only where the native clear was allowed to run and the wall ended up open. It then
        /// marks the binding done and republishes the room. On a client the replaying tick marks
        /// completion again after Invoke returns.
        /// </summary>
        public static void BossWallClearPostfix(BulletKingWallOpenDoer __instance)
        {
            if (!BossWallClearPrefix(__instance) || !BossWallNativeOpen(__instance)) return;
            foreach (var binding in bossWallBindings)
            {
                if (binding.wall != __instance || !GameManager.HasInstance || binding.dungeon != GameManager.Instance.Dungeon) continue;
                binding.completed = true;
                var plugin = Instance;
                if (plugin != null) plugin.PublishNetworkRoom(binding.room);
                return;
            }
        }
        /// <summary>
        /// Returns room flag 8 only when the room has at least one binding in the current dungeon
        /// and every one of them is completed; a single pending wall gives 0.
        /// </summary>
        private static byte BossWallRoomFlag(Dungeonator.RoomHandler room)
        {
            if (!GameManager.HasInstance) return 0;
            bool seen = false;
            foreach (var binding in bossWallBindings)
            {
                if (binding.dungeon != GameManager.Instance.Dungeon || binding.room != room) continue;
                seen = true;
                if (!binding.completed) return 0;
            }
            return seen ? (byte)8 : (byte)0;
        }
        /// <summary>
        /// Client-side replay of walls the host has reported open. Each call visits every binding
        /// at most once and replays at most 4 walls. A wall qualifies when its network room has
        /// flag 8 set, flag 1 clear and no enemies. A wall that stays shut is retried after 0.75
        /// seconds of unscaled time.
        /// </summary>
        private void TickBossWalls()
        {
            if (!sessionStarted || !IsClient || !CanCreateEnemyDummies()) return;
            var dungeon = GameManager.Instance.Dungeon;
            int budget = 4;
            for (int visited = bossWallBindings.Count; visited-- > 0 && budget > 0;)
            {
                // The cursor wraps here because bindings may have been pruned since the last tick.
                if (bossWallCursor >= bossWallBindings.Count) bossWallCursor = 0;
                var binding = bossWallBindings[bossWallCursor++];
                if (binding.completed || binding.dungeon != dungeon || binding.wall == null || !dungeon.data.rooms.Contains(binding.room)) continue;
                if (binding.retryAt > Time.unscaledTime) continue;
                NetworkRoom state;
                if (!networkRooms.TryGetValue(NetworkRoomKey(binding.room.area.basePosition), out state)
                    || (state.flags & 8) == 0 || (state.flags & 1) != 0 || state.enemies != 0) continue;
                --budget;
                binding.retryAt = Time.unscaledTime + 0.75f;
                // The replay target is set around Invoke so the clear prefix lets this one call
                // through; finally restores the previous value even when the call throws.
                var previousReplay = bossWallReplay;
                bossWallReplay = binding.wall;
                try
                {
                    NativeBossWallClear.Invoke(binding.wall, null);
                    if (BossWallNativeOpen(binding.wall))
                    {
                        binding.completed = true;
                        LogBoth("Boss wall native replay completed in " + binding.room.GetRoomName());
                    }
                }
                catch (Exception e) { EnvironmentLogThrottled("boss-wall-replay", "Boss wall native replay failed: " + e.Message); }
                finally { bossWallReplay = previousReplay; }
            }
        }
        /// <summary>
        /// Resets wall state for the current dungeon: stale bindings go, retry timers clear so
        /// remaining walls can replay on the next tick, and the cursor restarts at 0.
        /// </summary>
        private void ClearBossWalls()
        {
            PruneBossWallBindings(GameManager.HasInstance ? GameManager.Instance.Dungeon : null);
            foreach (var binding in bossWallBindings) binding.retryAt = 0f;
            bossWallCursor = 0;
        }
    }
}
