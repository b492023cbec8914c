/*
 * Patches the game's reward and loot code for a multiplayer session and collects the world loot
 * and coins that the host or client should share. Transpilers rewrite specific calls in native
 * reward methods (passive-item flag checks, the room-reward stat lookup, reward chest spawns and
 * boss-reward player lookups) into static methods here that consult the plugin's session state.
 * Prefix and finalizer pairs keep static depth counters for currency spawns and death rewards, so
 * coin observers can tell whether a coin appeared inside one of those calls. Spawn and
 * debris-trigger postfixes report new coins immediately and queue other triggered pickups.
 * TickGroundLootSweep then re-checks that queue and the global debris list on a one-second
 * unscaled timer on the host, or sweeps opened secret rooms every half second on a client.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using Pathfinding;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// IsOwnedOrNonGroundPickup treats any gun present as a key here as owned, so it is never
        /// adopted as ground loot.
        /// </summary>
        static readonly Dictionary<Gun, NativeEnemyGun> NativeEnemyGuns;
        /// <summary>
        /// Reflected field read from a HealthPickup; when it holds true, the pickup counts as
        /// already taken. When the field is null, the check is skipped.
        /// </summary>
        static readonly FieldInfo HealthPickedUpField;
        /// <summary>
        /// Seconds left before the client's next secret-room sweep; it is reset to 0.5 after each
        /// sweep.
        /// </summary>
        float clientSecretRoomSweepTimer;
        /// <summary>
        /// Same role as HealthPickedUpField, but for KeyBulletPickup.
        /// </summary>
        static readonly FieldInfo KeyPickedUpField;
        /// <summary>
        /// Nesting counter raised by the currency spawn prefixes and lowered by their finalizers.
        /// Above zero, a coin being observed was created inside a patched currency spawn. It is
        /// static because the Harmony hooks are static.
        /// </summary>
        static int currencySpawnDepth;
        /// <summary>
        /// Nesting counter for the personal-wallet spawn path; that path also raises
        /// currencySpawnDepth.
        /// </summary>
        static int personalWalletCoinDepth;
        /// <summary>
        /// Incremented by NoteCoinSource when a coin is seen while either depth counter is above
        /// zero.
        /// </summary>
        long coinsObservedInDepth;
        /// <summary>
        /// Incremented by NoteCoinSource when a coin is seen with both depth counters at zero.
        /// </summary>
        long coinsObservedOutsideDepth;
        /// <summary>
        /// Counts coin entries reported with source 0 (the coin Start postfix), including those
        /// seen outside a session.
        /// </summary>
        public long coinEntriesByStart;
        /// <summary>
        /// Counts coin entries reported with any nonzero source, which here is the debris trigger
        /// postfix.
        /// </summary>
        public long coinEntriesByTrigger;
        /// <summary>
        /// Shared cap counter for the spawn, coin entry and coin debris error logs; each path stops
        /// logging once it reaches 4.
        /// </summary>
        public long coinEntryErrors;

        /// <summary>
        /// Matches the IL pattern ldtoken X, call GetTypeFromHandle, call IsFlagSetAtAll, and swaps
        /// only the last call for WorldRewardPassiveFlag. The Type argument stays on the stack, so
        /// the replacement must take the same argument and return the same type. X is BankBagItem
        /// when the patched method belongs to AIActor and AmazingChestAheadItem otherwise. Flag
        /// checks for any other type are left unchanged.
        /// </summary>
        public static IEnumerable<CodeInstruction> WorldRewardPassiveTranspiler(IEnumerable<CodeInstruction> original, MethodBase __originalMethod)
        {
            Type target = __originalMethod.DeclaringType == typeof(AIActor) ? typeof(BankBagItem) : typeof(AmazingChestAheadItem);
            MethodInfo flagSetAtAll = AccessTools.Method(typeof(PassiveItem), "IsFlagSetAtAll");
            MethodInfo getTypeFromHandle = AccessTools.Method(typeof(Type), "GetTypeFromHandle");
            MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin), "WorldRewardPassiveFlag");
            List<CodeInstruction> instructions = new List<CodeInstruction>(original);
            // The scan starts at 2 so that index - 2 is always a valid position.
            for (int index = 2; index < instructions.Count; index++)
            {
                if (instructions[index].Calls(flagSetAtAll) && instructions[index - 1].Calls(getTypeFromHandle) &&
                    instructions[index - 2].opcode == OpCodes.Ldtoken && Equals(instructions[index - 2].operand, target))
                    instructions[index].operand = replacement;
            }
            return instructions;
        }

        /// <summary>
        /// Used in place of GetStatValue(stat) in room-reward code. On the host it returns the
        /// primary player's stat plus values[4] from the stats table for each connected co-op slot
        /// 1–3. For example, a host value of 2, slot 1 at 1, slot 2 disconnected and slot 3 at 3
        /// gives 2 + 1 + 3 = 6.
        /// </summary>
        public static float RoomRewardCoolness(PlayerStats stats, PlayerStats.StatType stat)
        {
            float coolness = stats.GetStatValue(stat);
            EtgMultiplayerPlugin plugin = Instance;
            // Without a running host session, on a client, or for any stats object other than the
            // host primary player's, the plain stat value is returned.
            if (plugin == null || !plugin.sessionStarted || !plugin.hosting || plugin.IsClient || stats != GameManager.Instance.PrimaryPlayer.stats)
                return coolness;
            for (int slot = 1; slot <= 3; slot++)
            {
                if (!plugin.CoopSlotConnected(slot))
                    continue;
                // A connected slot with no recorded values (null) adds nothing.
                float[] values = plugin.statsTable.ValuesFor(slot);
                if (values != null)
                    coolness += values[4];
            }
            return coolness;
        }

        /// <summary>
        /// Only GetStatValue calls whose stat argument was pushed as the constant 4 are rewritten.
        /// The instance and stat are already on the stack in the order RoomRewardCoolness expects,
        /// so only the opcode and operand change; Call replaces the original virtual call form.
        /// </summary>
        public static IEnumerable<CodeInstruction> RoomRewardCoolnessTranspiler(IEnumerable<CodeInstruction> original)
        {
            MethodInfo getStat = AccessTools.Method(typeof(PlayerStats), nameof(PlayerStats.GetStatValue));
            MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(RoomRewardCoolness));
            List<CodeInstruction> instructions = new List<CodeInstruction>(original);
            for (int index = 1; index < instructions.Count; index++)
            {
                if (!instructions[index].Calls(getStat) || instructions[index - 1].opcode != OpCodes.Ldc_I4_4)
                    continue;
                instructions[index].opcode = OpCodes.Call;
                instructions[index].operand = replacement;
            }
            return instructions;
        }

        /// <summary>
        /// Every call to the two-argument SpawnRoomRewardChest is redirected. The room, collection
        /// and position already on the stack line up with RoomClearRewardChestSpawn's parameters.
        /// </summary>
        public static IEnumerable<CodeInstruction> RoomClearRewardChestTranspiler(IEnumerable<CodeInstruction> original)
        {
            MethodInfo spawn = AccessTools.Method(typeof(RoomHandler), nameof(RoomHandler.SpawnRoomRewardChest),
                new[] { typeof(WeightedGameObjectCollection), typeof(IntVector2) });
            MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(RoomClearRewardChestSpawn));
            foreach (CodeInstruction instruction in original)
            {
                // Each instruction is yielded as a copy, so the caller's instruction objects are
                // never modified.
                CodeInstruction copy = new CodeInstruction(instruction);
                if (copy.Calls(spawn))
                {
                    copy.opcode = OpCodes.Call;
                    copy.operand = replacement;
                }
                yield return copy;
            }
        }

        /// <summary>
        /// Runs the native chest spawn with authoringShrineChest set and authoredShrineChestPrefab
        /// cleared, so a table index written during the spawn can be read back afterwards. An index
        /// of 1–7 records the chest through RecordBossRewardChest, using the matching
        /// ShrineChestPrefab. Outside a session or on a client it just spawns; a null room yields
        /// null.
        /// </summary>
        public static Chest RoomClearRewardChestSpawn(RoomHandler room, WeightedGameObjectCollection chestCollection, IntVector2 pos)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient || room == null)
                return room == null ? null : room.SpawnRoomRewardChest(chestCollection, pos);

            // The previous flag and index are saved so a nested or surrounding authoring pass sees
            // its own state again after this call.
            bool wasAuthoring = plugin.authoringShrineChest;
            byte previousTable = plugin.authoredShrineChestPrefab;
            plugin.authoringShrineChest = true;
            plugin.authoredShrineChestPrefab = 0;
            Chest chest;
            byte tableIndex;
            try
            {
                chest = room.SpawnRoomRewardChest(chestCollection, pos);
                // The index must be read here, inside the try, because the finally block restores
                // the old value.
                tableIndex = plugin.authoredShrineChestPrefab;
            }
            finally
            {
                // Restoring in finally keeps the authoring flag from staying on if the native
                // spawn throws.
                plugin.authoringShrineChest = wasAuthoring;
                plugin.authoredShrineChestPrefab = previousTable;
            }

            // An index of 0 means nothing was written during the spawn, so the chest is returned
            // without being recorded.
            if (chest != null && tableIndex >= 1 && tableIndex <= 7 && GameManager.HasInstance && GameManager.Instance.RewardManager != null)
            {
                plugin.RecordBossRewardChest(ShrineChestPrefab(GameManager.Instance.RewardManager, tableIndex),
                    chest, chest.transform.position);
            }
            return chest;
        }

        /// <summary>
        /// As a Harmony prefix, returning false skips the native boss reward on clients. On the
        /// host, the room is added to bossRewardRooms and the native code runs. Without a session,
        /// nothing changes.
        /// </summary>
        public static bool BossRewardPrefix(RoomHandler __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return true;
            if (plugin.IsClient) return false;
            plugin.bossRewardRooms.Add(__instance);
            return true;
        }

        /// <summary>
        /// For a null actor, or an actor without a boss healthHaver, the native BestActivePlayer is
        /// returned. For bosses, the choice is made by the boss's parent room.
        /// </summary>
        public static PlayerController CoopBossRewardPlayer(GameManager manager, AIActor actor)
        {
            if (actor == null || actor.healthHaver == null || !actor.healthHaver.IsBoss) return manager.BestActivePlayer;
            return CoopBossRoomRewardPlayer(manager, actor.GetAbsoluteParentRoom());
        }

        /// <summary>
        /// Keeps the native BestActivePlayer whenever it is non-null. Only when it is null, the
        /// manager is the live GameManager.Instance, and CoopBossHasLivingSurvivor(room) is true
        /// does it return PrimaryPlayer instead, so a reward can still target a player.
        /// </summary>
        public static PlayerController CoopBossRoomRewardPlayer(GameManager manager, RoomHandler room)
        {
            PlayerController fallback = manager.BestActivePlayer;
            EtgMultiplayerPlugin plugin = Instance;
            if (fallback != null || manager != GameManager.Instance || plugin == null ||
                !plugin.CoopBossHasLivingSurvivor(room)) return fallback;
            return manager.PrimaryPlayer;
        }

        /// <summary>
        /// Before each BestActivePlayer getter call it inserts ldarg.0, so
        /// `manager.BestActivePlayer` becomes Replacement(manager, this): the manager is already on
        /// the stack, and the caller's own AIActor or RoomHandler is pushed after it. The expected
        /// call counts are 3 for HandleLootPinata, 1 for HandleRewards and 1 for
        /// HandleBossClearReward. Any other method, or a different count, throws, so the patch
        /// fails instead of rewriting only some call sites.
        /// </summary>
        public static IEnumerable<CodeInstruction> CoopBossRewardPlayerTranspiler(IEnumerable<CodeInstruction> original,
            MethodBase __originalMethod)
        {
            bool actor = __originalMethod.DeclaringType == typeof(AIActor);
            int expected = actor && __originalMethod.Name == "HandleLootPinata" ? 3 :
                actor && __originalMethod.Name == "HandleRewards" ? 1 :
                __originalMethod.DeclaringType == typeof(RoomHandler) && __originalMethod.Name == "HandleBossClearReward" ? 1 : 0;
            if (expected == 0) throw new InvalidOperationException("Unsupported cooperative boss reward caller");
            MethodInfo source = AccessTools.PropertyGetter(typeof(GameManager), nameof(GameManager.BestActivePlayer));
            MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                actor ? nameof(CoopBossRewardPlayer) : nameof(CoopBossRoomRewardPlayer));
            List<CodeInstruction> instructions = new List<CodeInstruction>();
            int count = 0;
            foreach (CodeInstruction original_instruction in original)
            {
                CodeInstruction instruction = new CodeInstruction(original_instruction);
                if (instruction.Calls(source))
                {
                    // Branch labels move to the inserted load, so a jump that targeted the getter
                    // now lands before both instructions and the argument is still pushed.
                    CodeInstruction state = new CodeInstruction(OpCodes.Ldarg_0);
                    state.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    // Exception block markers other than EndExceptionBlock move to the inserted
                    // load, so a block that began at the call now also covers ldarg.0. The loop
                    // walks backwards and inserts at position 0, which keeps the moved markers in
                    // their original order.
                    for (int block = instruction.blocks.Count - 1; block >= 0; block--)
                    {
                        if (instruction.blocks[block].blockType == ExceptionBlockType.EndExceptionBlock) continue;
                        state.blocks.Insert(0, instruction.blocks[block]);
                        instruction.blocks.RemoveAt(block);
                    }
                    instructions.Add(state);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    count++;
                }
                instructions.Add(instruction);
            }
            if (count != expected) throw new InvalidOperationException("Cooperative boss reward player call sites changed");
            return instructions;
        }

        /// <summary>
        /// Prefix for native currency spawns; it pairs with CurrencySpawnFinalizer.
        /// </summary>
        public static void CurrencySpawnPrefix()
        {
            currencySpawnDepth++;
        }

        public static Exception CurrencySpawnFinalizer(Exception __exception)
        {
            // A finalizer runs even when the patched method throws, which keeps the depth
            // balanced. The guard stops it going below zero, and returning __exception rethrows
            // the original error unchanged.
            if (currencySpawnDepth > 0) currencySpawnDepth--;
            return __exception;
        }

        /// <summary>
        /// Raises both counters, so coins from the personal-wallet path also count as being inside
        /// a currency spawn.
        /// </summary>
        public static void PersonalCurrencySpawnPrefix()
        {
            currencySpawnDepth++;
            personalWalletCoinDepth++;
        }

        /// <summary>
        /// Lowers both counters; each stops at zero.
        /// </summary>
        public static Exception PersonalCurrencySpawnFinalizer(Exception __exception)
        {
            if (personalWalletCoinDepth > 0) personalWalletCoinDepth--;
            if (currencySpawnDepth > 0) currencySpawnDepth--;
            return __exception;
        }

        /// <summary>
        /// Returns true when there is no GameManager, in the foyer, or while a level loads. Any
        /// exception also returns true, so callers skip coin handling rather than fail.
        /// </summary>
        public bool IsLoadingLevelForCoins()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                return gm == null || gm.IsFoyer || gm.IsLoadingLevel;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Nesting counter for death-reward calls, kept the same way as currencySpawnDepth.
        /// </summary>
        static int deathRewardDepth;
        float groundLootSweepTimer;
        long groundLootSweeps;
        long groundLootSweepAdopted;
        long groundLootSweepErrors;
        /// <summary>
        /// Total pickups examined by sweeps, counted in both the trace and normal modes.
        /// </summary>
        static long groundLootTracePickups;

        /// <summary>
        /// Counts adopted coins whose IsMetaCurrency is set.
        /// </summary>
        long metaCoinsAdopted;

        public static void DeathRewardPrefix()
        {
            deathRewardDepth++;
        }

        public static Exception DeathRewardFinalizer(Exception __exception)
        {
            if (deathRewardDepth > 0) deathRewardDepth--;
            return __exception;
        }

        // Only objects that the native SpawnItem created become shared here; static ground
        // items are rediscovered by the timed sweep.
        public static void WorldLootSpawnPostfix(GameObject __0, DebrisObject __result)
        {
            // __0 is the object passed to the native SpawnItem and __result is the spawned debris.
            // Coins are reported on host and client alike. Other loot is reported only by the
            // host, and only when EvaluateGroundLootVerdict returns null.
            try
            {
                EtgMultiplayerPlugin plugin = Instance;
                // Pickups the plugin spawns itself while spawningSharedPickup is set are not
                // reported a second time.
                if (plugin == null || !plugin.sessionStarted || plugin.spawningSharedPickup) return;
                if (__result == null) return;
                PickupObject pickup = __result.GetComponent<PickupObject>();
                if (pickup == null || pickup.gameObject == null) return;
                if (plugin.IsLoadingLevelForCoins()) return;

                if (pickup is CurrencyPickup)
                {
                    plugin.ObserveCurrencyNow(pickup);
                    return;
                }

                // Guns are excluded on this path.
                if (plugin.IsClient || pickup is Gun) return;
                PlayerItem playerItem = (__0 != null ? __0.GetComponent<PlayerItem>() : null);
                // An active item that has a LastOwner, or whose picked-this-run field is set, is
                // being dropped again rather than newly spawned, so it is skipped.
                if (playerItem != null && (playerItem.LastOwner != null || (bool)ActivePickedThisRun.GetValue(playerItem))) return;

                DebrisObject debris;
                if (plugin.EvaluateGroundLootVerdict(pickup, out debris) == null)
                    plugin.ObserveLocalDrop(pickup, debris);
            }
            catch (Exception exception)
            {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin != null && plugin.coinEntryErrors < 4)
                {
                    plugin.coinEntryErrors++;
                    plugin.LogBoth("spawn-item loot entry failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Source 0 comes from CoinStartPostfix and 2 from DebrisTriggerPostfix. The entry counters
        /// are bumped before the session checks, so they also count coins seen outside a session.
        /// </summary>
        static void NoteCoinEntry(CurrencyPickup coin, int source)
        {
            try
            {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin == null || coin == null) return;
                if (source == 0) plugin.coinEntriesByStart++; else plugin.coinEntriesByTrigger++;
                if (!plugin.sessionStarted || plugin.spawningSharedPickup) return;
                if (plugin.IsLoadingLevelForCoins()) return;
                // A client reports a coin only when it appeared inside a currency spawn or death
                // reward. For example, currencySpawnDepth 1 with deathRewardDepth 0 passes, while
                // 0 and 0 returns.
                if (plugin.IsClient && currencySpawnDepth <= 0 && deathRewardDepth <= 0) return;
                plugin.NoteCoinSource(currencySpawnDepth, deathRewardDepth);
                plugin.ObserveWorldCoin(coin);
            }
            catch (Exception exception)
            {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin != null && plugin.coinEntryErrors < 4)
                {
                    plugin.coinEntryErrors++;
                    plugin.LogBoth("coin entry (" + source + ") failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Any coin on the triggered debris is reported at once. On the host, every triggered
        /// pickup, coin or not, is also queued once per instance id; triggeredGroundLootSeen blocks
        /// duplicates, and TickGroundLootSweep evaluates the queue later.
        /// </summary>
        public static void DebrisTriggerPostfix(DebrisObject __instance)
        {
            if (__instance == null) return;
            CurrencyPickup coin = __instance.GetComponent<CurrencyPickup>();
            if (coin != null) NoteCoinEntry(coin, 2);
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient) return;
            PickupObject pickup = coin != null ? (PickupObject)coin : __instance.GetComponent<PickupObject>();
            if (pickup != null && plugin.triggeredGroundLootSeen.Add(pickup.GetInstanceID()))
                plugin.triggeredGroundLootCandidates.Add(pickup);
        }

        public static void CoinStartPostfix(CurrencyPickup __instance)
        {
            if (__instance == null) return;
            NoteCoinEntry(__instance, 0);
        }

        /// <summary>
        /// Splits observed coins into those created inside a spawn or reward call and those seen
        /// outside one.
        /// </summary>
        public void NoteCoinSource(int spawnDepth, int rewardDepth)
        {
            if (spawnDepth > 0 || rewardDepth > 0)
            {
                coinsObservedInDepth++;
            }
            else
            {
                coinsObservedOutsideDepth++;
            }
        }

        /// <summary>
        /// Uses the same gates as NoteCoinEntry, but is applied to the GameObject returned by a
        /// currency debris spawn and does not touch the entry counters.
        /// </summary>
        public static void CurrencyDebrisPostfix(GameObject __result)
        {
            if (__result == null) return;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            if (!plugin.sessionStarted || plugin.spawningSharedPickup) return;
            if (plugin.IsLoadingLevelForCoins()) return;
            CurrencyPickup coin = __result.GetComponent<CurrencyPickup>();
            if (coin == null) return;
            if (plugin.IsClient && currencySpawnDepth <= 0 && deathRewardDepth <= 0) return;
            try
            {
                plugin.NoteCoinSource(currencySpawnDepth, deathRewardDepth);
                plugin.ObserveWorldCoin(coin);
            }
            catch (Exception exception)
            {
                if (plugin.coinEntryErrors < 4)
                {
                    plugin.coinEntryErrors++;
                    plugin.LogBoth("coin debris postfix failed: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Appends one line to the trace file at groundLootTracePath, with at most 600 lines in
        /// total; the first call also writes a header line. Write errors are swallowed, and the
        /// line counter still advances, so a failing path stops after 600 attempts.
        /// </summary>
        static void SweepTrace(string line)
        {
            if (groundLootTraceLines >= 600) return;
            string path = groundLootTracePath;
            if (string.IsNullOrEmpty(path)) return;
            if (groundLootTraceLines == 0)
            {
                try { File.AppendAllText(path, "channel path=" + path + " field=" + (groundLootTracePath == null ? "null" : groundLootTracePath) + Environment.NewLine); }
                catch (Exception) { }
            }
            groundLootTraceLines++;
            try { File.AppendAllText(path, line + Environment.NewLine); }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns true for anything that must not become free ground loot: null, inactive or
        /// on-sale objects; pickups at the origin (squared distance of 0.0001 or less, within 0.01
        /// units); and pickups parented under a player, enemy, pedestal, shop item, chest or gun
        /// hand. After that, type-specific picked-up flags and the primary player's inventory are
        /// checked.
        /// </summary>
        static bool IsOwnedOrNonGroundPickup(PickupObject pickup)
        {
            if (pickup == null || pickup.gameObject == null || !pickup.gameObject.activeInHierarchy || pickup.IsBeingSold) return true;
            if (pickup.transform.position.sqrMagnitude <= 0.0001f) return true;
            if (pickup.GetComponentInParent<PlayerController>() != null || pickup.GetComponentInParent<AIActor>() != null)
                return true;
            if (pickup.GetComponentInParent<RewardPedestal>() != null || pickup.GetComponentInParent<ShopItemController>() != null)
                return true;
            if (pickup.GetComponentInParent<Chest>() != null || pickup.GetComponentInParent<GunHandController>() != null) return true;
            PlayerController primary = GameManager.HasInstance && GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
            Gun gun = pickup as Gun;
            if (gun != null)
            {
                if (gun.CurrentOwner != null || NativeEnemyGuns.ContainsKey(gun)) return true;
                // A gun out of the world that has been picked up, with no debris and no parent, is
                // treated as held.
                if (!gun.IsInWorld && gun.HasBeenPickedUp && gun.GetComponent<DebrisObject>() == null &&
                    gun.transform.parent == null) return true;
                if (primary != null && primary.inventory != null && primary.inventory.AllGuns != null &&
                    primary.inventory.AllGuns.Contains(gun)) return true;
                return false;
            }
            PassiveItem passive = pickup as PassiveItem;
            if (passive != null)
            {
                if (passive.PickedUp || passive.Owner != null) return true;
                if (primary != null && primary.passiveItems != null && primary.passiveItems.Contains(passive)) return true;
                return false;
            }
            PlayerItem active = pickup as PlayerItem;
            if (active != null)
            {
                if (active.PickedUp) return true;
                if (primary != null && primary.activeItems != null && primary.activeItems.Contains(active)) return true;
                return false;
            }
            HealthPickup health = pickup as HealthPickup;
            // Equals against a boxed true is false for a null value, so a missing value counts as
            // not taken.
            if (health != null && HealthPickedUpField != null && Equals(HealthPickedUpField.GetValue(health), true)) return true;
            KeyBulletPickup key = pickup as KeyBulletPickup;
            if (key != null && KeyPickedUpField != null && Equals(KeyPickedUpField.GetValue(key), true)) return true;
            AmmoPickup ammo = pickup as AmmoPickup;
            if (ammo != null && ammo.pickedUp) return true;
            return false;
        }

        // Returns null when the pickup should be adopted as shared ground loot, otherwise the
        // reason it is skipped.
        string EvaluateGroundLootVerdict(PickupObject pickup, out DebrisObject debris)
        {
            // The checks run in a fixed order, and the first one that fails names the verdict.
            // debris stays null unless the checks reach the DebrisObject lookup, so callers only
            // use it when the verdict is null.
            debris = null;
            // RegisterNpcPersonalMimicDrop is called first, for every pickup evaluated. When it
            // returns true, the pickup is skipped as npc-personal.
            if (RegisterNpcPersonalMimicDrop(pickup)) return "npc-personal";
            if (IsOwnedOrNonGroundPickup(pickup)) return "owned-or-non-ground";
            if (pickup.sprite == null) return "no-sprite";
            if (!pickup.sprite.enabled) return "sprite-off";
            debris = pickup.GetComponent<DebrisObject>();
            if (debris == null) return "no-debris";
            // An untriggered debris object gets a transient verdict; TickGroundLootSweep keeps
            // queued candidates with such verdicts and retries them on the next sweep.
            if (!debris.HasBeenTriggered) return "not-triggered";
            int id = pickup.GetInstanceID();
            // A pickup already tracked as a coin, a networked pickup, a pending local drop or an
            // announced coin is never adopted twice.
            if (coinIdByObject.ContainsKey(id) || netPickupsByObject.ContainsKey(id) || pendingLocalDrops.ContainsKey(id) || ContainsAnnouncedCoin(id))
                return "already-known";
            // Coins pass here whatever their equipment kind; any other pickup needs a
            // NetworkedEquipment kind.
            if (!(pickup is CurrencyPickup) && EquipmentKind(pickup) == NetworkedEquipment.None) return "not-equipment";
            return null;
        }

        /// <summary>
        /// Host-side queue filled by DebrisTriggerPostfix and drained by the sweep.
        /// </summary>
        readonly List<PickupObject> triggeredGroundLootCandidates = new List<PickupObject>();
        /// <summary>
        /// Instance ids already queued; an id is removed when its candidate leaves the queue, so
        /// the pickup can be queued again later.
        /// </summary>
        readonly HashSet<int> triggeredGroundLootSeen = new HashSet<int>();
        /// <summary>
        /// Ids evaluated in the current sweep; it stops the debris-list pass from re-checking
        /// queued candidates.
        /// </summary>
        readonly HashSet<int> groundLootSweepDedup = new HashSet<int>();

        /// <summary>
        /// Called repeatedly and timed with unscaled delta time, so it keeps running whatever the
        /// game's time scale. A client only sweeps opened secret rooms every 0.5 s. The host runs
        /// BackfillPersonalLootForLateJoins on every call and a full loot sweep at most once per
        /// second, outside the foyer and level loads.
        /// </summary>
        void TickGroundLootSweep()
        {
            if (!sessionStarted || spawningSharedPickup) return;
            if (IsClient)
            {
                if (clientSecretRoomSweepTimer > 0f)
                {
                    clientSecretRoomSweepTimer -= Time.unscaledDeltaTime;
                    return;
                }
                clientSecretRoomSweepTimer = 0.5f;
                GameManager cgm = GameManager.Instance;
                if (cgm != null && !cgm.IsFoyer && !cgm.IsLoadingLevel) SweepOpenedClientSecretRooms(cgm);
                return;
            }
            BackfillPersonalLootForLateJoins();
            if (groundLootSweepTimer > 0f)
            {
                groundLootSweepTimer -= Time.unscaledDeltaTime;
                return;
            }
            groundLootSweepTimer = 1f;

            GameManager gm = GameManager.Instance;
            if (gm == null || gm.IsFoyer || gm.IsLoadingLevel) return;

            groundLootSweeps++;
            try
            {
                int scanned = 0;
                // With a trace path set, every PickupObject in the scene is evaluated and logged
                // with its verdict; the candidate queue is not used in that mode.
                if (!string.IsNullOrEmpty(groundLootTracePath))
                {
                    foreach (PickupObject p in UnityEngine.Object.FindObjectsOfType<PickupObject>())
                    {
                        groundLootTracePickups++;
                        scanned++;
                        if (p == null || p.gameObject == null) continue;
                        DebrisObject debris;
                        string verdict = EvaluateGroundLootVerdict(p, out debris);
                        CurrencyPickup coin = p as CurrencyPickup;
                        if (verdict == null)
                        {
                            if (coin != null && coin.IsMetaCurrency) metaCoinsAdopted++;
                            if (coin != null) ObserveWorldCoin(coin); else ObserveLocalDrop(p, debris);
                            groundLootSweepAdopted++;
                            verdict = "adopted";
                        }
                        if (groundLootTraceLines < 600)
                            SweepTrace("pickup id=" + p.PickupObjectId + " name=" + p.name + " coin=" + (coin != null ? 1 : 0) +
                                " verdict=" + verdict + " active=" + (p.gameObject.activeInHierarchy ? 1 : 0) +
                                " sprite=" + (p.sprite != null && p.sprite.enabled ? 1 : 0) + " debris=" + (debris != null ? (debris.HasBeenTriggered ? 2 : 1) : 0) +
                                " pos=" + p.transform.position);
                    }
                    if (groundLootTraceLines < 600)
                        SweepTrace("sweep found=" + scanned + " adopted=" + groundLootSweepAdopted + " sweeps=" + groundLootSweeps);
                }
                else
                {
                    groundLootSweepDedup.Clear();
                    // Walking backwards keeps RemoveAt from shifting entries that have not been
                    // visited yet.
                    for (int index = triggeredGroundLootCandidates.Count - 1; index >= 0; index--)
                    {
                        PickupObject pickup = triggeredGroundLootCandidates[index];
                        if (pickup == null || pickup.gameObject == null)
                        {
                            triggeredGroundLootCandidates.RemoveAt(index);
                            continue;
                        }
                        int id = pickup.GetInstanceID();
                        groundLootSweepDedup.Add(id);
                        groundLootTracePickups++;
                        scanned++;
                        DebrisObject debris;
                        string verdict = EvaluateGroundLootVerdict(pickup, out debris);
                        if (verdict == null)
                        {
                            CurrencyPickup coin = pickup as CurrencyPickup;
                            if (coin != null && coin.IsMetaCurrency) metaCoinsAdopted++;
                            if (coin != null) ObserveWorldCoin(coin); else ObserveLocalDrop(pickup, debris);
                            groundLootSweepAdopted++;
                            triggeredGroundLootCandidates.RemoveAt(index);
                            triggeredGroundLootSeen.Remove(id);
                        }
                        else if (verdict == "already-known" || verdict == "npc-personal" || verdict == "no-debris" || verdict == "not-equipment")
                        {
                            triggeredGroundLootCandidates.RemoveAt(index);
                            triggeredGroundLootSeen.Remove(id);
                        }
                    }
                    // Once the queue is empty, the seen set is cleared.
                    if (triggeredGroundLootCandidates.Count == 0 && triggeredGroundLootSeen.Count > 0)
                        triggeredGroundLootSeen.Clear();
                    // The second pass covers triggered debris that was never queued;
                    // groundLootSweepDedup skips pickups the first pass already evaluated.
                    List<DebrisObject> debrisList = StaticReferenceManager.AllDebris;
                    if (debrisList != null)
                    {
                        for (int d = 0; d < debrisList.Count; d++)
                        {
                            DebrisObject debris = debrisList[d];
                            if (debris == null || !debris.HasBeenTriggered) continue;
                            PickupObject pickup = debris.GetComponent<PickupObject>();
                            if (pickup == null || pickup.gameObject == null || !groundLootSweepDedup.Add(pickup.GetInstanceID())) continue;
                            groundLootTracePickups++;
                            scanned++;
                            DebrisObject verdictDebris;
                            if (EvaluateGroundLootVerdict(pickup, out verdictDebris) != null) continue;
                            CurrencyPickup coin = pickup as CurrencyPickup;
                            if (coin != null && coin.IsMetaCurrency) metaCoinsAdopted++;
                            if (coin != null) ObserveWorldCoin(coin); else ObserveLocalDrop(pickup, verdictDebris);
                            groundLootSweepAdopted++;
                        }
                    }
                }
                // Secret-room pre-placed pickups are adopted after either sweep mode.
                AdoptOpenedSecretRoomPrePlacedPickups(gm);
            }
            catch (Exception exception)
            {
                // Only the first two sweep failures are logged; a trace line is also written while
                // a trace path is set and the 600-line cap allows.
                if (groundLootSweepErrors < 2)
                {
                    groundLootSweepErrors++;
                    LogBoth("ground loot sweep failed: " + exception.Message);
                }
                if (!string.IsNullOrEmpty(groundLootTracePath) && groundLootTraceLines < 600)
                    SweepTrace("sweep threw: " + exception.GetType().Name + ": " + exception.Message);
            }
        }
    }
}
