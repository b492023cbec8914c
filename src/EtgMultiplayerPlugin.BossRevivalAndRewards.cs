/*
 * Applies host-reported boss music state on clients, revives downed coop players when a boss
 * room's reward pedestal or forge path runs on the host, records boss reward chests as environment
 * state so clients can replay them, and swaps in independent per-player reward rolls for Boss Rush
 * pedestals. The Harmony transpilers redirect calls inside the game's boss code (pedestal spawn,
 * CurrentGameType reads, ReturnCoopPlayerOnLand loads, SecondaryPlayer, StartCoroutine,
 * Chest.Spawn) to static hooks here, which reach the plugin through Instance and do nothing extra
 * when no session is running. Boss music works by comparing the wanted client fields against a
 * snapshot of what was last applied, and only acts when the pending flag is set. The Boss Rush
 * hooks patch the plugin's own methods: one pair brackets personal loot materialization so the
 * roll prefix can see which template is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        // ----- Boss encounter music -----
        private void TickClientBossMusic()
        {
            // Nothing happens until a host update sets the pending flag. The flag is cleared only
            // once the GameManager and music controller exist and no level is loading, so an
            // update that arrives during loading is applied afterwards.
            if (!bossMusicClientPending || !sessionStarted) return;
            var gm = GameManager.Instance;
            if (gm == null || gm.DungeonMusicController == null || gm.IsLoadingLevel) return;
            bossMusicClientPending = false;
            // True when the host names a different owner enemy than the one recorded at the last
            // apply. This only counts for normal boss tracks, because Dragun Two never uses an
            // enemy emitter.
            bool retargetLocalOwner = clientBossMusicPlaying && !clientBossMusicDragunTwo &&
                                      clientBossMusicOwnerId != clientBossMusicAppliedOwnerId;
            // The applied emitter compares equal to null once Unity has destroyed its object, so a
            // track that is still playing gets reapplied on a new emitter.
            bool emitterReset = clientBossMusicPlaying && !clientBossMusicDragunTwo &&
                                clientBossMusicAppliedEmitter == null;
            // Including !clientBossMusicHasApplied means the first tick after ClearBossMusicState
            // always applies, even when every value matches the reset defaults.
            bool changed = clientBossMusicPlaying != clientBossMusicAppliedPlaying
                || !string.Equals(clientBossMusicTrack, clientBossMusicAppliedTrack, StringComparison.Ordinal)
                || clientBossMusicVictoryEnding != clientBossMusicAppliedVictoryEnding
                || clientBossMusicDragunTwo != bossMusicAppliedDragunTwo
                || retargetLocalOwner || emitterReset || !clientBossMusicHasApplied;
            // Dragun Two plays from the GameManager's object. Otherwise the last applied emitter
            // is checked, and IsBossMusicEmitterSilent treats a null one as silent.
            GameObject owner = clientBossMusicDragunTwo
                ? gm.gameObject : clientBossMusicAppliedEmitter;
            // A playing track whose emitter went silent is retried a few times from the GameManager.
            bool retryBossReset = !changed && clientBossMusicPlaying &&
                clientBossMusicSilentRetries < 6 && IsBossMusicEmitterSilent(owner);
            // An unchanged state with audible music, or with the retry budget used up, leaves
            // everything as it is.
            if (!changed && !retryBossReset) {
                return;
            }
            // Held true only while the music controller is being called; the finally block clears
            // it even if a call throws.
            bossMusicApplying = true;
            try
            {
                var previousEmitter = clientBossMusicAppliedEmitter;
                // The emitter stays null and the owner stays 0 unless a normal boss track is
                // applied, so the Dragun Two and stop paths record no emitter.
                GameObject emitter = null;
                int emitterOwner = 0;
                // A playing state with an empty track matches neither branch, but the applied
                // snapshot below is still updated, so it is not retried.
                if (clientBossMusicPlaying && !string.IsNullOrEmpty(clientBossMusicTrack))
                {
                    string mode;
                    if (clientBossMusicDragunTwo)
                    {
                        // Dragun Two plays from the GameManager; stop any stale enemy emitter first.
                        if (previousEmitter != null) StopBossMusicEmitter(previousEmitter);
                        gm.DungeonMusicController.SwitchToDragunTwo();
                        mode = "GameManager";
                    }
                    else
                    {
                        AIActor owningActor = null;
                        EnemyState ownerState;
                        // On a silent retry the owner lookup is skipped on purpose, so the track
                        // is moved to the GameManager object instead of the enemy again.
                        if (!retryBossReset && clientBossMusicOwnerId != 0 && enemyStates.TryGetValue(clientBossMusicOwnerId, out ownerState)) owningActor = ownerState?.actor;
                        // Emitter preference: the GameManager object on a retry, then the owning
                        // enemy's object if its state and actor exist, then the plugin's own
                        // object.
                        GameObject bossEmitter = retryBossReset ? gm.gameObject :
                            owningActor != null ? owningActor.gameObject : base.gameObject;
                        // An emitter that is the same object as the new one is not stopped first;
                        // SwitchToBossMusic restarts on it directly.
                        if (previousEmitter != null && previousEmitter != bossEmitter)
                            StopBossMusicEmitter(previousEmitter);
                        gm.DungeonMusicController.SwitchToBossMusic(
                            clientBossMusicTrack, bossEmitter);
                        emitter = bossEmitter;
                        emitterOwner = clientBossMusicOwnerId;
                        // mode only labels the log line.
                        mode = retryBossReset ? "GameManager-fallback" :
                            owningActor != null ? owningActor.gameObject.name : "plugin-fallback";
                    }
                    bossMusicClientApplies++;
                    LogBoth("boss music client apply track=" + clientBossMusicTrack + " direct=" +
                        clientBossMusicDragunTwo + " applies=" + bossMusicClientApplies +
                        " emitter=" + mode + " owner=" + clientBossMusicOwnerId +
                        (retryBossReset ? " silentRetry=" + (clientBossMusicSilentRetries + 1) : ""));
                }
                else if (!clientBossMusicPlaying)
                {
                    // The victory ending plays only when the host reported a victory, the ending
                    // anthem has not played on this client, and no time-tube sequence is running.
                    // Every other stop uses the no-victory ending.
                    if (clientBossMusicVictoryEnding && !clientEndingAnthemPlayed &&
                        !TimeTubeCreditsController.IsTimeTubing)
                        gm.DungeonMusicController.EndBossMusic();
                    else gm.DungeonMusicController.EndBossMusicNoVictory();
                    LogBoth("boss music client stopped by host state victory=" + clientBossMusicVictoryEnding);
                }
                // Snapshot of what was applied; the next tick compares the wanted fields against
                // it to decide whether anything changed.
                clientBossMusicAppliedPlaying = clientBossMusicPlaying;
                clientBossMusicAppliedTrack = clientBossMusicTrack;
                clientBossMusicAppliedVictoryEnding = clientBossMusicVictoryEnding;
                bossMusicAppliedDragunTwo = clientBossMusicDragunTwo;
                clientBossMusicAppliedOwnerId = emitterOwner;
                clientBossMusicAppliedEmitter = emitter;
                // Each silent retry adds one and any real change resets the count to 0. Because
                // the check is < 6, at most six retries happen in a row: with the count at 5 a
                // retry still runs and makes it 6, which blocks further retries until a change.
                clientBossMusicSilentRetries = retryBossReset ? clientBossMusicSilentRetries + 1 : 0;
                clientBossMusicHasApplied = true;
            }
            catch (Exception ex) { LogBoth("boss music client apply failed: " + ex.Message); }
            finally { bossMusicApplying = false; }
        }

        /// <summary>
        /// On the shared GameManager object only the Stop_MUS_All event is posted; on any other
        /// object StopAll stops everything on it. An uninitialized sound engine or an exception
        /// leaves it as it is.
        /// </summary>
        private static void StopBossMusicEmitter(GameObject emitter)
        {
            if (emitter == null) return;
            try {
                if (!AkSoundEngine.IsInitialized()) return;
                var gm = GameManager.HasInstance ? GameManager.Instance : null;
                if (gm != null && emitter == gm.gameObject) AkSoundEngine.PostEvent("Stop_MUS_All", emitter);
                else AkSoundEngine.StopAll(emitter);
            } catch {}
        }

        /// <summary>
        /// Silent means Wwise reports success and zero playing IDs. count goes in as the buffer
        /// size of 8 and comes back as the number found. A null emitter counts as silent, while an
        /// uninitialized engine or an exception counts as not silent, so no retry is triggered.
        /// </summary>
        private static bool IsBossMusicEmitterSilent(GameObject emitter)
        {
            if (emitter == null) return true;
            try {
                if (!AkSoundEngine.IsInitialized()) return false;
                uint count = 8;
                uint[] ids = new uint[8];
                var result = AkSoundEngine.GetPlayingIDsFromGameObject(emitter, ref count, ids);
                return result == AKRESULT.AK_Success && count == 0;
            } catch { return false; }
        }

        /// <summary>
        /// Resets both the host-side and client-side music fields. The applied emitter is stopped
        /// first because its reference is dropped here. Pending is also cleared, so nothing is
        /// applied until a new host update arrives.
        /// </summary>
        private void ClearBossMusicState()
        {
            if (clientBossMusicAppliedEmitter != null) StopBossMusicEmitter(clientBossMusicAppliedEmitter);
            bossMusicTrack = ""; bossMusicPlaying = false; bossMusicOwnerId = 0;
            bossMusicRoomX = bossMusicRoomY = 0; bossMusicSequence = 0; bossMusicNextSendAt = 0f;
            bossMusicStarts = bossMusicStops = 0; bossMusicVictoryEnding = false; bossMusicDragunTwo = false;
            clientBossMusicVictoryEnding = false; clientBossMusicDragunTwo = false;
            bossMusicAppliedDragunTwo = false; bossMusicAppliedSequence = 0;
            clientBossMusicTrack = ""; clientBossMusicPlaying = false; clientBossMusicOwnerId = 0;
            clientBossMusicAppliedPlaying = false; clientBossMusicAppliedTrack = "";
            clientBossMusicAppliedVictoryEnding = false; clientBossMusicAppliedOwnerId = 0;
            clientBossMusicAppliedEmitter = null; clientBossMusicSilentRetries = 0;
            clientBossMusicHasApplied = false; bossMusicClientPending = false;
        }

        /// <summary>
        /// Host-only check over slots 0–3. With commit false it only reports whether any slot
        /// qualifies; with commit true it also commits a boss revival for every qualifying slot,
        /// not just the first. It returns false while settlement is pending or finalized.
        /// </summary>
        private bool ProcessBossRoomRevival(RoomHandler room, bool commit)
        {
            if (IsClient || !hosting || !LocalVitalsReady() || settlementPending || settlementFinalized) return false;
            bool revive = false;
            for (int slot = 0; slot <= 3; slot++)
            {
                if (!CoopSlotConnected(slot)) continue;
                var vitals = GetCoopLife(slot);
                // A downed player with a death that has not been revived yet.
                bool present = vitals.downed && vitals.deaths > 0 && vitals.revivedDeaths < vitals.deaths &&
                               vitals.reason != GameOverHandlerReason.SUICIDE;
                if (!present) continue;
                // Slot 0 is the host itself. Other slots need a peer record on the host's floor
                // counter: for example, a peer on floor 3 while the host is on floor 4 is skipped.
                if (slot != 0) {
                    Peer p;
                    if (!remotePlayers.TryGetValue(slot, out p) || p.floor != hostFloorCounter) continue;
                }
                revive = true;
                if (commit) CommitCoopRevival(slot, vitals.deaths, -1, hostFloorCounter, CoopRevivalKind.Boss);
            }
            return revive;
        }

        /// <summary>
        /// Called after the first RewardPedestal.Spawn, with the returned pedestal still on the
        /// stack. Returning it keeps the stack as the original code expects. On the host it sets
        /// the flag to whether anyone would be revived, without committing yet.
        /// </summary>
        public static RewardPedestal BossRevivalPedestalCreated(RewardPedestal pedestal, RoomHandler room)
        {
            var instance = Instance;
            if (instance != null && instance.sessionStarted && !instance.IsClient)
                pedestal.ReturnCoopPlayerOnLand = instance.ProcessBossRoomRevival(room, false);
            return pedestal;
        }

        /// <summary>
        /// Stands in for every load of ReturnCoopPlayerOnLand. Outside a session the real value is
        /// returned. In a session it always returns false, so the game's own coop return never
        /// runs; when the host finds the flag set, it commits the revival and clears the flag
        /// instead.
        /// </summary>
        public static bool BossPedestalReturnFlag(RewardPedestal pedestal)
        {
            var instance = Instance;
            if (instance == null || !instance.sessionStarted) return pedestal.ReturnCoopPlayerOnLand;
            if (!instance.IsClient && pedestal.ReturnCoopPlayerOnLand)
            {
                instance.ProcessBossRoomRevival(pedestal.GetAbsoluteParentRoom(), true);
                // Clear the flag so a second read does not revive again.
                pedestal.ReturnCoopPlayerOnLand = false;
            }
            return false;
        }

        /// <summary>
        /// Receives the value of the second CurrentGameType read plus the patched method's first
        /// argument. In a session it commits revivals, which is a no-op on clients, and reports
        /// SINGLE_PLAYER so the game's coop branch is skipped.
        /// </summary>
        public static GameManager.GameType BossRevivalForgeGameType(GameManager.GameType native, RoomHandler room)
        {
            var instance = Instance;
            if (instance == null || !instance.sessionStarted) return native;
            instance.ProcessBossRoomRevival(room, true);
            return GameManager.GameType.SINGLE_PLAYER;
        }

        /// <summary>
        /// Yields every original instruction unchanged and injects calls after two of them: the
        /// first call to the three-argument Spawn, and the second call to the CurrentGameType
        /// getter. The first getter read is left alone.
        /// </summary>
        public static IEnumerable<CodeInstruction> BossRoomRewardTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var spawn = AccessTools.Method(typeof(RewardPedestal), nameof(RewardPedestal.Spawn), new Type[] { typeof(RewardPedestal), typeof(IntVector2), typeof(RoomHandler) });
            var gameType = AccessTools.PropertyGetter(typeof(GameManager), nameof(GameManager.CurrentGameType));
            bool mainPedestal = false;
            int gameTypes = 0;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (!mainPedestal && instruction.Calls(spawn))
                {
                    mainPedestal = true;
                    // Stack goes from [pedestal] to [pedestal, arg0], and the call leaves
                    // [pedestal].
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(BossRevivalPedestalCreated)));
                }
                else if (instruction.Calls(gameType) && ++gameTypes == 2)
                {
                    // Stack goes from [gameType] to [gameType, arg0], and the call leaves a
                    // possibly replaced [gameType].
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(BossRevivalForgeGameType)));
                }
            }
        }

        /// <summary>
        /// Copies each instruction, which keeps its labels and blocks, and turns every ldfld of the
        /// flag into a static call.
        /// </summary>
        public static IEnumerable<CodeInstruction> BossPedestalRevivalTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var flag = AccessTools.Field(typeof(RewardPedestal), nameof(RewardPedestal.ReturnCoopPlayerOnLand));
            foreach (var original in instructions)
            {
                var instruction = new CodeInstruction(original);
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, flag))
                {
                    // Stack balance holds: ldfld pops the pedestal and pushes a bool, and
                    // BossPedestalReturnFlag also takes one RewardPedestal and returns a bool.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(BossPedestalReturnFlag));
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Redirects SecondaryPlayer reads and single-argument StartCoroutine calls to static
        /// hooks. The receiver already on the stack becomes the hooks' first parameter.
        /// </summary>
        public static IEnumerable<CodeInstruction> BossResurrectionTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var secondary = AccessTools.PropertyGetter(typeof(GameManager), nameof(GameManager.SecondaryPlayer));
            var start = AccessTools.Method(typeof(MonoBehaviour), nameof(MonoBehaviour.StartCoroutine), new Type[] { typeof(IEnumerator) });
            foreach (var original in instructions)
            {
                var instruction = new CodeInstruction(original);
                if (instruction.Calls(secondary))
                {
                    // Forced to Call because the original may be a callvirt on the instance
                    // getter.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(BossRevivalOtherPlayer));
                }
                else if (instruction.Calls(start))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(StartBossNativeRevival));
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// While a boss revival is running, the patched code sees the reviving player where it
        /// would read the secondary player.
        /// </summary>
        public static PlayerController BossRevivalOtherPlayer(GameManager game)
        {
            var instance = Instance;
            return instance != null && instance.bossRevivingPlayer != null ? instance.bossRevivingPlayer
                : game.SecondaryPlayer;
        }

        /// <summary>
        /// Only the routine started by the reviving player is captured. Every other StartCoroutine
        /// call passes through, and the captured one gets a null Coroutine back.
        /// </summary>
        public static Coroutine StartBossNativeRevival(MonoBehaviour owner, IEnumerator routine)
        {
            var instance = Instance;
            if (instance == null || instance.bossRevivingPlayer != owner) return owner.StartCoroutine(routine);
            instance.bossNativeRevival = routine;
            // The routine is driven by RunBossRevival instead of a coroutine.
            return null;
        }

        /// <summary>
        /// Prepares the player, then invokes the private ResurrectFromBossKill through reflection.
        /// This relies on bossRevivingPlayer already being this player, so the StartCoroutine hook
        /// stores the routine in bossNativeRevival, which is then stepped manually here.
        /// </summary>
        private IEnumerator RunBossRevival(PlayerController player)
        {
            try
            {
                RecoverCoopPitFall(player);
                RestoreCoopStatusLayer(player);
                player.specRigidbody.enabled = true;
                player.gameObject.SetActive(true);
                player.sprite.renderer.enabled = true;
                AccessTools.Method(typeof(PlayerController), "ResurrectFromBossKill").Invoke(player, null);
                while (bossNativeRevival.MoveNext()) yield return bossNativeRevival.Current;
                bossRevival = null;
                RestoreCoopPlayer(false);
                // The recovery start uses unscaled time, so a paused or slowed time scale does not
                // distort it.
                localLifePhase = 5; localRecoveryStart = Time.unscaledTime;
                BeginRevivalTraversalTrace();
                LogBoth("Boss native revival completed for slot " + mySlot);
            }
            finally
            {
                // Runs on completion, on an exception, or when this enumerator is disposed, as
                // ClearBossRevival does. Disposing the captured routine lets its own finally
                // blocks run; then the player's input, reviving flag, dead flags and vulnerability
                // are restored.
                var disposable = bossNativeRevival as IDisposable; if (disposable != null) disposable.Dispose();
                bossNativeRevival = null; bossRevivingPlayer = null; bossRevival = null;
                if (player != null)
                {
                    player.ClearInputOverride("revivepause");
                    player.IsCurrentlyCoopReviving = false;
                    player.ClearDeadFlags();
                    if (player.healthHaver != null) player.healthHaver.IsVulnerable = true;
                }
            }
        }

        /// <summary>
        /// Stopping and disposing the coroutine triggers RunBossRevival's finally. The fields are
        /// cleared here as well, in case stopping throws.
        /// </summary>
        private void ClearBossRevival()
        {
            var current = bossRevival; if (current == null) return;
            try { StopCoroutine(current); var disposable = current as IDisposable; if (disposable != null) disposable.Dispose(); }
            finally { bossRevival = null; bossNativeRevival = null; bossRevivingPlayer = null; }
        }

        /// <summary>
        /// Chest.Spawn is static, so only the call target changes and the argument layout stays the
        /// same.
        /// </summary>
        public static IEnumerable<CodeInstruction> BossRewardChestTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            var spawn = AccessTools.Method(typeof(Chest), nameof(Chest.Spawn), new Type[] { typeof(Chest), typeof(IntVector2) });
            var spawnInRoom = AccessTools.Method(typeof(Chest), nameof(Chest.Spawn), new Type[] { typeof(Chest), typeof(IntVector2), typeof(RoomHandler), typeof(bool) });
            foreach (var original in instructions)
            {
                var instruction = new CodeInstruction(original);
                // Static calls keep their opcode; only the target changes.
                if (instruction.Calls(spawn))
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(BossRewardChestSpawn));
                else if (instruction.Calls(spawnInRoom))
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(BossRewardChestSpawnInRoom));
                yield return instruction;
            }
        }

        /// <summary>
        /// Spawns exactly as the original call did, then records the result on the host.
        /// </summary>
        public static Chest BossRewardChestSpawn(Chest prefab, IntVector2 position)
        {
            var chest = Chest.Spawn(prefab, position);
            if (Instance != null) Instance.RecordBossRewardChest(prefab, chest, position.ToVector3());
            return chest;
        }

        public static Chest BossRewardChestSpawnInRoom(Chest prefab, IntVector2 position, RoomHandler room, bool forceNoMimic)
        {
            var chest = Chest.Spawn(prefab, position, room, forceNoMimic);
            if (Instance != null) Instance.RecordBossRewardChest(prefab, chest, position.ToVector3());
            return chest;
        }

        /// <summary>
        /// Host-only. The prefab is matched against shrine chest prefab indexes 1–7: a match at 3
        /// records prefab=3, while no match ends the loop at 8 and the chest is ignored.
        /// </summary>
        private void RecordBossRewardChest(Chest prefab, Chest chest, Vector3 position)
        {
            if (!sessionStarted || IsClient || chest == null) return;
            var rewards = GameManager.Instance.RewardManager;
            byte prefabIndex = 1;
            while (prefabIndex <= 7 && ShrineChestPrefab(rewards, prefabIndex) != prefab) prefabIndex++;
            if (prefabIndex > 7) return;

            // A coop chest keeps its real lock state in the cached field.
            bool coopChest = (string)AccessTools.Field(typeof(Chest), "overrideOpenAnimName").GetValue(chest) == "coop_chest_open";
            bool locked = coopChest ? (bool)AccessTools.Field(typeof(Chest), "m_cachedLockedState").GetValue(chest) : chest.IsLocked;
            // A state for this chest is created at its spawn position if none exists yet.
            int id = EnvironmentId(EnvironmentKind.Chest, chest);
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = EnvironmentKind.Chest, position = position };
                environmentStates[id] = state;
            }
            // Flags pack one bit per property; for example, a rainbow chest that is locked gives
            // 1|8 = 9. lootKind is 1 for the guns table and 2 otherwise.
            state.bossRewardChest = new ShrineChestResult {
                prefab = prefabIndex,
                lootKind = chest.lootTable.lootTable == rewards.GunsLootTable ? (byte)1 : (byte)2,
                chestType = (byte)chest.ChestType, identifier = (byte)chest.ChestIdentifier,
                flags = (ushort)((chest.IsRainbowChest ? 1 : 0) | (chest.IsGlitched ? 2 : 0) | (chest.IsMimic ? 4 : 0) |
                    (locked ? 8 : 0) | (chest.IsLockBroken ? 16 : 0) | (chest.IsSealed ? 32 : 0) | (chest.PreventFuse ? 64 : 0)),
                x = position.x, y = position.y, z = position.z
            };
            state.bossRewardChestSpawned = true;
            state.bossRewardChestInstance = chest;
            state.coopChest = coopChest;
            // If the revision wraps to zero it is bumped to 1, so a published revision is never
            // zero.
            state.revision++;
            if (state.revision == 0) state.revision = 1;
            PublishEnvironmentState(state, EnvironmentStatus.Materialized, 0);
        }

        /// <summary>
        /// Returns true when nothing is left to do (no recorded chest, already spawned, or removed)
        /// or the chest is now in place, and false to try again later. The id must already be in
        /// environmentStates.
        /// </summary>
        private bool TryReplayBossRewardChestBirth(int id)
        {
            var state = environmentStates[id];
            if (state.bossRewardChest == null || state.bossRewardChestSpawned || state.lastStatus == EnvironmentStatus.Removed) return true;
            if (ClientRecoveryEnvironmentHeld() || !EnvironmentSceneReady()) return false;
            var room = Vector3Extensions.GetAbsoluteRoom(state.position);
            if (room == null) return false;
            // An existing chest from FindChestCarrySource is reused if one is found; otherwise one
            // is spawned from the recorded result, and only that new chest is registered on the
            // minimap.
            if (state.bossRewardChestInstance == null)
            {
                var carried = FindChestCarrySource(id, state.position);
                state.bossRewardChestInstance = carried ?? SpawnShrineChestResult(state.bossRewardChest, room);
                if (state.bossRewardChestInstance == null) return false;
                if (carried == null) state.bossRewardChestInstance.RegisterChestOnMinimap(room);
            }
            var chest = state.bossRewardChestInstance;
            // A chest that is still temporarily unopenable keeps its instance but is not marked
            // spawned, so a later call finishes the step.
            if (chest.TemporarilyUnopenable) return false;
            state.bossRewardChestSpawned = true;
            // Replay the chest breakable's recorded status now that the chest exists.
            EnvironmentState local;
            // The chest's major breakable may have had a status recorded before the chest existed;
            // it is queued for replay now.
            int localId = EnvironmentId(EnvironmentKind.MajorBreakable, chest.majorBreakable);
            if (environmentStates.TryGetValue(localId, out local))
                DeferEnvironmentReplay(localId, BuildEnvironmentStatePacket(local, local.lastStatus, 0), false);
            return true;
        }

        /// <summary>
        /// True only while the chest is still temporarily unopenable and its state carries a
        /// recorded boss reward.
        /// </summary>
        private bool BossRewardChestSpawning(Chest chest)
        {
            EnvironmentState state;
            return chest != null && chest.TemporarilyUnopenable &&
                environmentStates.TryGetValue(EnvironmentId(EnvironmentKind.Chest, chest), out state) &&
                state.bossRewardChest != null;
        }

        /// <summary>
        /// Patches the plugin's own methods, and runs only once because of the installed flag. A
        /// method that cannot be found simply gets no patch, and the flag is still set.
        /// </summary>
        private void InstallBossRushDropHooks(Harmony harmony)
        {
            if (bossRushDropHooksInstalled || harmony == null) return;
            var me = typeof(EtgMultiplayerPlugin);
            var floor = AccessTools.Method(me, nameof(BeginHostFloor), new Type[] { typeof(FloorDescriptor) });
            if (floor != null)
                harmony.Patch(floor, postfix: new HarmonyMethod(me, nameof(BeginHostFloorBossRushPostfix)));
            var commit = AccessTools.Method(me, nameof(CommitHostPickup), new Type[] { typeof(NetPickup), typeof(byte) });
            if (commit != null)
                harmony.Patch(commit, postfix: new HarmonyMethod(me, nameof(CommitHostPickupBossRushPostfix)));
            var materialize = AccessTools.Method(me, nameof(MaterializePersonalLoot), new Type[] { typeof(PersonalLootTemplate), typeof(int) });
            if (materialize != null)
                harmony.Patch(materialize, prefix: new HarmonyMethod(me, nameof(MaterializePersonalLootBossRushPrefix)),
                    finalizer: new HarmonyMethod(me, nameof(MaterializePersonalLootBossRushFinalizer)));
            var roll = AccessTools.Method(me, nameof(RollPersonalRewardState), new Type[] { typeof(PickupState), typeof(int), typeof(string) });
            if (roll != null)
                harmony.Patch(roll, prefix: new HarmonyMethod(me, nameof(RollPersonalRewardStateBossRushPrefix)));
            var clear = AccessTools.Method(me, nameof(ClearWorldLootState), Type.EmptyTypes);
            if (clear != null)
                harmony.Patch(clear, postfix: new HarmonyMethod(me, nameof(ClearWorldLootBossRushPostfix)));
            bossRushDropHooksInstalled = true;
            LogBoth("Boss Rush personal drop hooks installed.");
        }

        internal static bool IsBossRushGameMode()
        {
            if (!GameManager.HasInstance || GameManager.Instance == null) return false;
            var mode = GameManager.Instance.CurrentGameMode;
            // Boss Rush and Super Boss Rush.
            return mode == GameManager.GameMode.BOSSRUSH || mode == GameManager.GameMode.SUPERBOSSRUSH;
        }

        /// <summary>
        /// Runs after each host floor begins.
        /// </summary>
        private static void BeginHostFloorBossRushPostfix(EtgMultiplayerPlugin __instance)
        {
            if (__instance == null) return;
            __instance.ResetHostFloorBossRushDrops();
        }

        /// <summary>
        /// Clears the per-slot gun-given flags and drops any active template when world loot is
        /// cleared.
        /// </summary>
        private static void ClearWorldLootBossRushPostfix(EtgMultiplayerPlugin __instance)
        {
            if (__instance == null) return;
            Array.Clear(__instance.bossRushGunGivenBySlot, 0, __instance.bossRushGunGivenBySlot.Length);
            __instance.activeBossPedestalRollTemplate = null;
        }

        /// <summary>
        /// Only claimed pickups for slots 0–3 are recorded.
        /// </summary>
        private static void CommitHostPickupBossRushPostfix(EtgMultiplayerPlugin __instance, NetPickup entry, byte slot)
        {
            if (__instance == null || entry == null || !entry.claimed || slot > 3) return;
            // Record the gun the host committed to this slot.
            __instance.RecordHostPickupCommittedBossRush(slot, entry.state);
        }

        /// <summary>
        /// The prefix and finalizer bracket MaterializePersonalLoot. The finalizer clears the
        /// template even if that method throws, so the roll prefix sees a template only during
        /// materialization.
        /// </summary>
        private static void MaterializePersonalLootBossRushPrefix(
            EtgMultiplayerPlugin __instance, PersonalLootTemplate template)
        {
            if (__instance != null) __instance.activeBossPedestalRollTemplate = template;
        }

        private static void MaterializePersonalLootBossRushFinalizer(EtgMultiplayerPlugin __instance)
        {
            if (__instance != null) __instance.activeBossPedestalRollTemplate = null;
        }

        /// <summary>
        /// Returning true lets the original roll run. Only slots 1–3 can be replaced, and only when
        /// the template qualifies and the boss pedestal roll returns a state.
        /// </summary>
        private static bool RollPersonalRewardStateBossRushPrefix(
            EtgMultiplayerPlugin __instance, PickupState original, int slot, string token, ref PickupState __result)
        {
            if (__instance == null || slot <= 0 || slot > 3) return true;  // Host/original preserved.
            var template = __instance.activeBossPedestalRollTemplate;
            if (!ShouldUseBossStyleIndependentRoll(template, original)) return true;

            var rolled = __instance.RollBossPedestalPersonalState(original, slot, token);
            if (rolled == null) return true;   // The original roll runs.
            __result = rolled;
            return false;
        }

        /// <summary>
        /// Gun-given flags reset every floor. Committed guns are cleared only when the floor
        /// counter is 1 or less, so they carry over between later floors.
        /// </summary>
        internal void ResetHostFloorBossRushDrops()
        {
            Array.Clear(bossRushGunGivenBySlot, 0, bossRushGunGivenBySlot.Length);
            if (hostFloorCounter <= 1) hostCommittedGunsBySlot.Clear();
        }

        /// <summary>
        /// Keeps the gun pickup ids committed to each slot. The HashSet drops duplicates, and no
        /// new ids are added once a slot holds 256.
        /// </summary>
        private void RecordHostPickupCommittedBossRush(byte slot, PickupState state)
        {
            if (slot > 3 || state == null || state.kind != NetKind.Gun || state.pickupId < 0) return;
            HashSet<int> owned;
            if (!hostCommittedGunsBySlot.TryGetValue(slot, out owned))
            {
                owned = new HashSet<int>();
                hostCommittedGunsBySlot[slot] = owned;
            }
            if (owned.Count < 256) owned.Add(state.pickupId);
        }

        /// <summary>
        /// Qualifies only a boss reward template with a nonzero pedestal variant and a boss reward
        /// pedestal that has no specific item. The remaining checks follow below.
        /// </summary>
        private static bool ShouldUseBossStyleIndependentRoll(
            PersonalLootTemplate template, PickupState original)
        {
            if (template == null || original == null) return false;
            if (!template.bossReward || template.pedestalVariant == 0 || template.pedestal == null) return false;
            var pedestal = template.pedestal;
            if (!pedestal.IsBossRewardPedestal || pedestal.UsesSpecificItem) return false;
            // A pedestal with its own loot table keeps the normal roll.
            if (pedestal.lootTable != null && pedestal.lootTable.lootTable != null) return false;
            // The floor's mastery token is never rerolled.
            if (GameManager.HasInstance && GameManager.Instance != null &&
                GameManager.Instance.Dungeon != null &&
                original.pickupId == GameManager.Instance.Dungeon.BossMasteryTokenItemId)
                return false;
            // Only boss rush pedestals roll independently.
            return IsBossRushGameMode();
        }

    }
}
