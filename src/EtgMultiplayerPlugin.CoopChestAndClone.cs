/*
 * Changes the game's co-op chest, chest-revival and clone behaviour while a multiplayer session
 * runs, through Harmony prefixes, postfixes and IL transpilers that send game calls to static
 * methods here. Each static hook reads the shared Instance and falls back to the game's own
 * behaviour when there is no plugin or no session. The host decides coopChestMode and records
 * broken chests in environmentStates; a client reports co-op only while replaying a co-op chest
 * break, and skips rewards while replaying other breaks. Chest transforms and revivals run the
 * game's coroutine inside a wrapper coroutine whose finally block resets the shared fields, so
 * stopping the wrapper also disposes the game routine. The file also draws a wall-clock HUD label,
 * diverts clone floor loads to host checkpoints, and sends the client's clover-type item flags on
 * change and every half second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The clock box starts 126 px left of the right edge and is 120 px wide, which leaves a 6
        /// px right margin.
        /// </summary>
        internal const float HudClockLeftInset = 126f;
        internal const float HudClockWidth = 120f;

        /// <summary>
        /// The game's static co-op chest flag. CoopChestInitializePrefix writes the session mode
        /// into it, and CoopChestModeTranspiler follows every load of it with a per-chest filter.
        /// </summary>
        private static readonly FieldInfo NativeCoopChestMode;
        /// <summary>
        /// Called by RunChestRevival on the player with a revive position. The coroutine it starts
        /// is captured into chestNativeRevival by StartChestNativeRevival.
        /// </summary>
        private static readonly MethodInfo NativeChestResurrection;
        /// <summary>
        /// Called with the inverse of the wanted co-op state and returns the game's transform
        /// coroutine, which RunCoopChestTransform drives.
        /// </summary>
        private static readonly MethodInfo NativeChestTransform;
        /// <summary>
        /// The host's current co-op chest decision. CoopChestTogglePrefix lets only toggles to this
        /// value through.
        /// </summary>
        private bool coopChestMode;
        /// <summary>
        /// On a client, true while a co-op chest break is being replayed. CoopChestGameType then
        /// reports two-player co-op and rewards are not skipped.
        /// </summary>
        private bool replayingCoopChestBreak;
        /// <summary>
        /// Only coroutines started on this owner are captured rather than started.
        /// </summary>
        private PlayerController chestRevivingPlayer;
        private IEnumerator chestRevival;
        /// <summary>
        /// The game's revival routine captured from NativeChestResurrection, stepped by
        /// RunChestRevival.
        /// </summary>
        private IEnumerator chestNativeRevival;
        internal bool suppressSystemClock;
        private GUIStyle systemClockStyle;
        private char systemClockRole;
        private string systemClockText;
        /// <summary>
        /// Set when the primary player's clone is intercepted. TryBeginTeamClone reads it as the
        /// waiting flag for slot 0.
        /// </summary>
        private bool localCloneWaiting;
        /// <summary>
        /// Never sent as 0. The increment skips it on wraparound.
        /// </summary>
        private uint cloverReportSequence;
        private float cloverReportTimer;
        private bool replayingEnvironment;
        /// <summary>
        /// Read as an int; one is added to it to get the next boss rush floor index.
        /// </summary>
        private static readonly FieldInfo NativeNextFloor;
        /// <summary>
        /// Vertical offset added to the clock box's 6 px top position.
        /// </summary>
        internal float hudCornerShift;
        private byte localLifePhase;
        private float localRecoveryStart;
        /// <summary>
        /// Per-chest transform state, created the first time a chest's transform is requested.
        /// </summary>
        private readonly Dictionary<Chest, CoopChestTransform> coopChestTransforms = new Dictionary<Chest, CoopChestTransform>();
        /// <summary>
        /// Layout: role letter at index 0, a space, then hh at 2, mm at 5, ss at 8, and
        /// milliseconds at 11 to 13.
        /// </summary>
        private readonly char[] systemClockBuffer = "  00:00:00.000".ToCharArray();
        /// <summary>
        /// Milliseconds since midnight of the last rendered text, used to skip rebuilding the
        /// string.
        /// </summary>
        private long systemClockMillis;
        /// <summary>
        /// Keyed by EnvironmentId. Holds per-object state such as whether a broken chest triggers a
        /// revival.
        /// </summary>
        private readonly Dictionary<int, EnvironmentState> environmentStates = new Dictionary<int, EnvironmentState>();

        /// <summary>
        /// Returning false skips the game's toggle. In a session, a call that would set the mode to
        /// anything other than coopChestMode is dropped. For example, with coopChestMode false, a
        /// call with true does nothing.
        /// </summary>
        public static bool CoopChestTogglePrefix(bool __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return true;
            return __0 == plugin.coopChestMode;
        }

        /// <summary>
        /// Host only. Records, before the game handles the break, whether this chest's break counts
        /// as a co-op revival.
        /// </summary>
        public static void CoopChestBrokenPrefix(Chest __instance)
        {
            if (IsNpcPersonalReward(__instance)) return;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient) return;
            // Refreshed first so the stored flag uses the mode that is current at the moment of
            // the break.
            plugin.UpdateCoopChestMode();
            // Chests already picked up record nothing.
            if (__instance.pickedUp) return;

            int id = EnvironmentId(2, __instance.majorBreakable);
            EnvironmentState state;
            if (!plugin.environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState
                {
                    id = id,
                    kind = 2,
                    position = __instance.transform.position
                };
                plugin.environmentStates[id] = state;
            }
            // Overwritten even when the state already existed, so the latest break decides.
            state.chestRevival = plugin.coopChestMode;
        }

        /// <summary>
        /// Calls FreezeEnvironmentId for the chest under kind 5 and for its breakable under kind 2.
        /// It then pushes the session's co-op mode into the game's static flag before Initialize
        /// reads it.
        /// </summary>
        public static void CoopChestInitializePrefix(Chest __instance)
        {
            if (IsNpcPersonalReward(__instance)) return;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return;
            plugin.FreezeEnvironmentId(5, __instance);
            plugin.FreezeEnvironmentId(2, __instance.majorBreakable);
            NativeCoopChestMode.SetValue(null, plugin.coopChestMode);
        }

        /// <summary>
        /// Turns a placed chest into a co-op chest when the session is in co-op mode. The
        /// reflective call still passes through any Harmony patches on BecomeCoopChest.
        /// </summary>
        public static void CoopChestPlacementPostfix(Chest __instance)
        {
            if (IsNpcPersonalReward(__instance)) return;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.coopChestMode) return;
            MethodInfo become = AccessTools.Method(typeof(Chest), "BecomeCoopChest");
            become.Invoke(__instance, null);
        }

        /// <summary>
        /// Replaces the patched transform. NPC personal reward chests return false with no other
        /// work, so they never transform in or out of a session. Outside a session the original
        /// runs. Otherwise, a call to BecomeCoopChest asks for co-op and any other patched method
        /// asks for a normal chest.
        /// </summary>
        public static bool CoopChestTransformPrefix(Chest __instance, MethodBase __originalMethod)
        {
            if (IsNpcPersonalReward(__instance)) return false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return true;
            plugin.FreezeEnvironmentId(5, __instance);
            plugin.FreezeEnvironmentId(2, __instance.majorBreakable);
            plugin.ChangeCoopChest(__instance, __originalMethod.Name == "BecomeCoopChest");
            return false;
        }

        /// <summary>
        /// Compares the request with the tracked state and with the chest's visible open animation.
        /// A coroutine starts only when the look must change. Example: an untracked chest showing a
        /// normal open animation gets coop=true. The entry is created with coop=false, set to true,
        /// and the native transform starts.
        /// </summary>
        private CoopChestTransform ChangeCoopChest(Chest chest, bool coop)
        {
            CoopChestTransform transform;
            // The open-animation override name is what tells whether the chest currently looks
            // like a co-op chest.
            bool active = (string)AccessTools.Field(typeof(Chest), "overrideOpenAnimName").GetValue(chest) == "coop_chest_open";
            if (!coopChestTransforms.TryGetValue(chest, out transform))
            {
                transform = new CoopChestTransform
                {
                    coop = active,
                    owner = GameManager.Instance.Dungeon
                };
                coopChestTransforms[chest] = transform;
            }
            // A repeat request for the tracked state is ignored, so a running transform is not
            // restarted.
            if (transform.coop == coop) return transform;
            if (transform.routine != null)
            {
                // The routine is stopped on the Dungeon it was started on. Disposing it runs
                // RunCoopChestTransform's finally, which clears routine and disposes the native
                // enumerator.
                transform.owner.StopCoroutine(transform.routine);
                ((IDisposable)transform.routine).Dispose();
            }
            transform.coop = coop;
            // If a pending transform is cancelled back to the state the chest still shows, nothing
            // needs to animate.
            if (active == coop) return transform;

            IEnumerator native = (IEnumerator)NativeChestTransform.Invoke(chest, new object[] {!coop});
            transform.routine = RunCoopChestTransform(chest, transform, native);
            // The owner is the current Dungeon, so the routine is tied to that Dungeon's lifetime.
            transform.owner = GameManager.Instance.Dungeon;
            transform.owner.StartCoroutine(transform.routine);
            return transform;
        }

        /// <summary>
        /// Steps the game's transform coroutine and yields each of its values, so Unity waits
        /// exactly as the game would. RestoreTruthChestUnseal runs only after a full run. The
        /// finally clears the routine slot even when the run is stopped early.
        /// </summary>
        private IEnumerator RunCoopChestTransform(Chest chest, CoopChestTransform transform, IEnumerator native)
        {
            try
            {
                while (native.MoveNext()) yield return native.Current;
                RestoreTruthChestUnseal(chest);
            }
            finally
            {
                transform.routine = null;
                IDisposable disposable = native as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
        }

        /// <summary>
        /// For OnBroken, inserts a client reward-skip test. For every patched method, it then
        /// reroutes game-type, living-player, other-player and ghost checks to session-aware
        /// statics.
        /// </summary>
        public static IEnumerable<CodeInstruction> CoopChestTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            if (__originalMethod.Name == "OnBroken")
            {
                List<CodeInstruction> rewards = new List<CodeInstruction>();
                // Works on copies so the list can be edited and indexed.
                foreach (CodeInstruction instruction in instructions) rewards.Add(new CodeInstruction(instruction));
                Label callback = default(Label);
                MethodInfo give = AccessTools.Method(typeof(Chest), "GiveCoopPartnerBack", new[] {typeof(bool)});
                MethodInfo start = AccessTools.Method(typeof(MonoBehaviour), "StartCoroutine", new[] {typeof(IEnumerator)});
                MethodInfo getType = AccessTools.Method(typeof(Type), "GetTypeFromHandle");
                MethodInfo hasFlag = AccessTools.Method(typeof(PassiveItem), "IsFlagSetAtAll", new[] {typeof(Type)});
                // The single GiveCoopPartnerBack call is the anchor. The IL right after it must be
                // a StartCoroutine, a pop, a branch, and then a ChestBrokenImprovementItem flag
                // test, which begins the reward block.
                int giveIndex = rewards.FindIndex(instruction =>
                    instruction.opcode == OpCodes.Call && object.Equals(instruction.operand, give));
                // Any mismatch throws, so the patch fails instead of editing unexpected IL. A
                // second call to the anchor also counts as a mismatch.
                if (giveIndex < 0
                    || giveIndex + 6 >= rewards.Count
                    || giveIndex != rewards.FindLastIndex(instruction =>
                        instruction.opcode == OpCodes.Call && object.Equals(instruction.operand, give))
                    || !rewards[giveIndex + 1].Calls(start)
                    || rewards[giveIndex + 2].opcode != OpCodes.Pop
                    || (rewards[giveIndex + 3].opcode != OpCodes.Br && rewards[giveIndex + 3].opcode != OpCodes.Br_S)
                    || !(rewards[giveIndex + 3].operand is Label)
                    || rewards[giveIndex + 4].opcode != OpCodes.Ldtoken
                    || !object.Equals(rewards[giveIndex + 4].operand, typeof(ChestBrokenImprovementItem))
                    || !rewards[giveIndex + 5].Calls(getType)
                    || !rewards[giveIndex + 6].Calls(hasFlag))
                    throw new InvalidOperationException("Chest.OnBroken reward branch not found");
                // The ldtoken that opens the reward block becomes the insertion point.
                int provideFirst = giveIndex + 4;
                // The branch target after the partner-return coroutine is where a skipped reward
                // block resumes.
                callback = (Label)rewards[giveIndex + 3].operand;

                // The first ldc.i4.0 in the method must come after the reward check and be
                // followed by an AllPlayers call and a store to OnChestBroken. This checks the
                // callback setup that the jump lands near.
                int firstAssignment = rewards.FindIndex(instruction =>
                    instruction.opcode == OpCodes.Ldc_I4_0);
                MethodInfo allPlayers = AccessTools.PropertyGetter(typeof(GameManager), "AllPlayers");
                FieldInfo onChestBroken = AccessTools.Field(typeof(PlayerController), "OnChestBroken");
                if (firstAssignment <= provideFirst
                    || rewards[firstAssignment].opcode != OpCodes.Ldc_I4_0
                    || rewards.FindIndex(firstAssignment, instruction => instruction.Calls(allPlayers)) < 0
                    || rewards.FindIndex(firstAssignment, instruction =>
                        instruction.opcode == OpCodes.Stfld && object.Equals(instruction.operand, onChestBroken)) < 0)
                    throw new InvalidOperationException("Chest.OnBroken callback initialization not found");

                // Labels move to the new first instruction, so jumps that aimed at the reward
                // check now run the skip test first.
                CodeInstruction loadChest = new CodeInstruction(OpCodes.Ldarg_0);
                loadChest.labels.AddRange(rewards[provideFirst].labels);
                rewards[provideFirst].labels.Clear();
                // Inserts: push the chest, call ShouldSkipReplayedChestRewards, and jump past the
                // rewards if it returns true.
                rewards.InsertRange(provideFirst, new[]
                {
                    loadChest,
                    new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(EtgMultiplayerPlugin), "ShouldSkipReplayedChestRewards")),
                    new CodeInstruction(OpCodes.Brtrue, callback)
                });
                instructions = rewards;
            }
            MethodInfo gameType = AccessTools.PropertyGetter(typeof(GameManager), "CurrentGameType");
            MethodInfo living = AccessTools.PropertyGetter(typeof(GameManager), "NumberOfLivingPlayers");
            MethodInfo other = AccessTools.Method(typeof(GameManager), "GetOtherPlayer");
            FieldInfo ghost = AccessTools.Field(typeof(PlayerController), "IsGhost");
            foreach (CodeInstruction item in CoopChestModeTranspiler(instructions, __originalMethod))
            {
                CodeInstruction instruction = new CodeInstruction(item);
                string replacement = null;
                // Initialize gets a replacement that takes only the GameManager. Other methods get
                // one that also takes the chest.
                if (instruction.Calls(gameType))
                    replacement = __originalMethod.Name == "Initialize"
                        ? "CoopChestInitializationGameType" : "CoopChestGameType";
                else if (instruction.Calls(living))
                    replacement = "CoopChestLivingPlayers";
                else if (instruction.Calls(other))
                    replacement = "CoopChestGlitchPartner";
                else if (instruction.opcode == OpCodes.Ldfld && object.Equals(instruction.operand, ghost))
                    replacement = "CoopChestGlitchGhost";
                if (replacement != null)
                {
                    // The chest argument goes on the stack after the GameManager the original call
                    // already loaded, giving (game, chest).
                    if (replacement == "CoopChestGameType")
                    {
                        CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                        load.labels.AddRange(instruction.labels);
                        instruction.labels.Clear();
                        yield return load;
                    }
                    // An instance call or field load becomes a static call, so the object already
                    // on the stack becomes the first argument.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), replacement);
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// True only on a connected client replaying environment changes, when the replay is not a
        /// co-op chest break and the chest is not an NPC personal reward. The patched OnBroken then
        /// jumps past its reward block.
        /// </summary>
        public static bool ShouldSkipReplayedChestRewards(Chest chest)
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin != null && plugin.sessionStarted && plugin.IsClient
                && plugin.replayingEnvironment && !plugin.replayingCoopChestBreak
                && !IsNpcPersonalReward(chest);
        }

        /// <summary>
        /// During a session, Initialize always sees two-player co-op, whatever the real game type.
        /// </summary>
        public static GameManager.GameType CoopChestInitializationGameType(GameManager game)
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin != null && plugin.sessionStarted ? GameManager.GameType.COOP_2_PLAYER : game.CurrentGameType;
        }

        /// <summary>
        /// After each load of the static co-op flag, pushes the owning chest and calls
        /// CoopChestModeForChest. The stack goes from [flag] to [flag, chest] to [adjusted flag].
        /// </summary>
        public static IEnumerable<CodeInstruction> CoopChestModeTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            FieldInfo chestOwner = null;
            if (__originalMethod.DeclaringType != typeof(Chest))
            {
                foreach (FieldInfo field in __originalMethod.DeclaringType.GetFields(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    // For methods declared outside Chest, the chest is read from an instance field
                    // of type Chest. If there are several, the last one GetFields returns is used.
                    if (field.FieldType == typeof(Chest)) chestOwner = field;
                }
            }
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.opcode == OpCodes.Ldsfld && object.Equals(instruction.operand, NativeCoopChestMode))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    if (chestOwner != null) yield return new CodeInstruction(OpCodes.Ldfld, chestOwner);
                    yield return new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(EtgMultiplayerPlugin), "CoopChestModeForChest"));
                }
            }
        }
        /// <summary>
        /// NPC personal reward chests always see co-op chest mode as off.
        /// </summary>
        public static bool CoopChestModeForChest(bool enabled, Chest chest)
        {
            return IsNpcPersonalReward(chest) ? false : enabled;
        }
        /// <summary>
        /// NPC personal rewards and non-session play get the real type. A host reports co-op
        /// exactly when coopChestMode is set. A client reports co-op only while replaying a co-op
        /// chest break.
        /// </summary>
        public static GameManager.GameType CoopChestGameType(GameManager game, Chest chest = null)
        {
            if (IsNpcPersonalReward(chest)) return game.CurrentGameType;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return game.CurrentGameType;
            return plugin.IsClient
                ? (plugin.replayingCoopChestBreak ? GameManager.GameType.COOP_2_PLAYER : GameManager.GameType.SINGLE_PLAYER)
                : (plugin.coopChestMode ? GameManager.GameType.COOP_2_PLAYER : GameManager.GameType.SINGLE_PLAYER);
        }
        /// <summary>
        /// In a session the game always sees exactly one living player.
        /// </summary>
        public static int CoopChestLivingPlayers(GameManager game)
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin != null && plugin.sessionStarted ? 1 : game.NumberOfLivingPlayers;
        }
        /// <summary>
        /// In a session the other player is the same player, so partner-based logic targets the
        /// caller.
        /// </summary>
        public static PlayerController CoopChestGlitchPartner(GameManager game, PlayerController player)
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin != null && plugin.sessionStarted ? player : game.GetOtherPlayer(player);
        }
        /// <summary>
        /// In a session the ghost check follows coopChestMode instead of the player's real ghost
        /// state.
        /// </summary>
        public static bool CoopChestGlitchGhost(PlayerController player)
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin != null && plugin.sessionStarted ? plugin.coopChestMode : player.IsGhost;
        }

        /// <summary>
        /// In a session, the original is skipped and its returned enumerator is replaced with
        /// RunChestExchange for this chest and the bool argument.
        /// </summary>
        public static bool CoopChestGivePrefix(Chest __instance, bool __0, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return true;
            __result = plugin.RunChestExchange(__instance, __0);
            return false;
        }

        /// <summary>
        /// Turns every StartCoroutine(IEnumerator) call into StartChestNativeRevival, which has the
        /// same stack shape and return type.
        /// </summary>
        public static IEnumerable<CodeInstruction> ChestResurrectionTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo start = AccessTools.Method(typeof(MonoBehaviour), "StartCoroutine",
                new[] {typeof(IEnumerator)});
            foreach (CodeInstruction original in instructions)
            {
                CodeInstruction instruction = new CodeInstruction(original);
                if (instruction.Calls(start))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "StartChestNativeRevival");
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// When the owner is chestRevivingPlayer, stores the routine for RunChestRevival to drive
        /// and returns null instead of a Coroutine handle. Any other owner starts the routine
        /// normally.
        /// </summary>
        public static Coroutine StartChestNativeRevival(MonoBehaviour owner, IEnumerator routine)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.chestRevivingPlayer != owner) return owner.StartCoroutine(routine);
            plugin.chestNativeRevival = routine;
            return null;
        }

        /// <summary>
        /// chestRevivingPlayer must already be this player when NativeChestResurrection is invoked.
        /// Otherwise the routine is not captured and chestNativeRevival stays null.
        /// </summary>
        private IEnumerator RunChestRevival(PlayerController player, Vector2 position, bool delay)
        {
            try
            {
                // The optional 0.7 s pause comes before any of the player's state is restored.
                if (delay) yield return new WaitForSeconds(0.7f);
                RecoverCoopPitFall(player);
                RestoreCoopStatusLayer(player);
                // Physics, object and renderer are turned back on before the game's resurrection
                // runs.
                player.specRigidbody.enabled = true;
                player.gameObject.SetActive(true);
                player.sprite.renderer.enabled = true;

                NativeChestResurrection.Invoke(player, new object[] {position});
                while (chestNativeRevival.MoveNext()) yield return chestNativeRevival.Current;

                chestRevival = null;
                RestoreCoopPlayer(false);
                // Phase 5 and the unscaled start time mark the local player as recovering after
                // revival.
                localLifePhase = 5;
                localRecoveryStart = Time.unscaledTime;
                BeginRevivalTraversalTrace();
                LogBoth("Chest native revival completed for slot " + mySlot);
            }
            finally
            {
                // The finally runs on completion, on exception, and when ClearChestRevival
                // disposes the routine. In each case it disposes the captured routine, clears the
                // revival fields, clears the dead flags and makes the player vulnerable again.
                IDisposable disposable = chestNativeRevival as IDisposable;
                if (disposable != null) disposable.Dispose();
                chestNativeRevival = null;
                chestRevivingPlayer = null;
                chestRevival = null;
                if (player != null)
                {
                    player.ClearDeadFlags();
                    if (player.healthHaver != null) player.healthHaver.IsVulnerable = true;
                }
            }
        }

        /// <summary>
        /// Stopping and disposing the outer routine runs RunChestRevival's finally. The fields are
        /// reset here as well, even if the stop or dispose throws.
        /// </summary>
        private void ClearChestRevival()
        {
            IEnumerator routine = chestRevival;
            if (routine == null) return;
            try
            {
                StopCoroutine(routine);
                IDisposable disposable = routine as IDisposable;
                if (disposable != null) disposable.Dispose();
            }
            finally
            {
                chestRevival = null;
                chestNativeRevival = null;
                chestRevivingPlayer = null;
            }
        }

        /// <summary>
        /// Draws only on Repaint events. The 132×32 minimum fits the 120×20 box with 6 px margins:
        /// 6+120+6 across, and 6+20+6 down with no corner shift.
        /// </summary>
        private void DrawSystemClock()
        {
            if (suppressSystemClock || Event.current == null || Event.current.type != EventType.Repaint
                || Screen.width < 132 || Screen.height < 32) return;
            DrawSystemClockAt(DateTimeOffset.Now);
        }

        /// <summary>
        /// Rebuilds the label only when the millisecond or the role changes. Example: host at
        /// 09:05:03.047 gives "H 09:05:03.047". Without a session the text starts at index 2,
        /// giving "09:05:03.047".
        /// </summary>
        private void DrawSystemClockAt(DateTimeOffset now)
        {
            if (systemClockStyle == null)
            {
                systemClockStyle = new GUIStyle(GUI.skin.label);
                systemClockStyle.fontSize = 12;
                systemClockStyle.alignment = TextAnchor.MiddleRight;
                systemClockStyle.padding = new RectOffset(4, 4, 0, 0);
                systemClockStyle.wordWrap = false;
                systemClockStyle.normal.textColor = Color.white;
            }
            // 'H' for the host, 'C' for a client, and '\0' with no session, which drops the first
            // two buffer characters from the text.
            char role = sessionStarted ? (hosting ? 'H' : 'C') : '\0';
            long millis = now.TimeOfDay.Ticks / TimeSpan.TicksPerMillisecond;
            if (systemClockMillis != millis || systemClockRole != role)
            {
                systemClockBuffer[0] = role;
                WriteClockPair(2, now.Hour);
                WriteClockPair(5, now.Minute);
                WriteClockPair(8, now.Second);
                int fraction = now.Millisecond;
                // The hundreds digit of the milliseconds is written directly. WriteClockPair
                // writes the remaining two digits.
                systemClockBuffer[11] = (char)('0' + fraction / 100);
                WriteClockPair(12, fraction % 100);
                int index = role == '\0' ? 2 : 0;
                systemClockText = new string(systemClockBuffer, index, systemClockBuffer.Length - index);
                systemClockMillis = millis;
                systemClockRole = role;
            }
            // The GUI matrix, colors and depth are saved and restored in finally, so other IMGUI
            // drawing is unaffected.
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            Color oldContentColor = GUI.contentColor;
            int oldDepth = GUI.depth;
            try
            {
                GUI.matrix = Matrix4x4.identity;
                // A lower GUI.depth draws on top, so the clock sits above other GUI layers.
                GUI.depth = -10000;
                Rect box = new Rect(Screen.width - HudClockLeftInset, 6f + hudCornerShift, HudClockWidth, 20f);
                // A translucent black background is drawn with the white texture tinted by
                // GUI.color, then the color is set back to white for the text.
                GUI.color = new Color(0f, 0f, 0f, 0.7f);
                GUI.DrawTexture(box, Texture2D.whiteTexture);
                Color label = Color.white;
                GUI.contentColor = label;
                GUI.color = label;
                GUI.Label(box, systemClockText, systemClockStyle);
            }
            finally
            {
                GUI.matrix = oldMatrix;
                GUI.color = oldColor;
                GUI.contentColor = oldContentColor;
                GUI.depth = oldDepth;
            }
        }

        /// <summary>
        /// Writes two decimal digits for values 0 to 99. For example, 7 becomes '0','7'.
        /// </summary>
        private void WriteClockPair(int index, int value)
        {
            systemClockBuffer[index] = (char)('0' + value / 10);
            systemClockBuffer[index + 1] = (char)('0' + value % 10);
        }

        /// <summary>
        /// In a session, the primary player's clone is not run locally. The call is skipped and it
        /// only raises localCloneWaiting. Other players run the original.
        /// </summary>
        public static bool NetworkClonePrefix(PlayerController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || GameManager.Instance.PrimaryPlayer != __instance) return true;
            plugin.localCloneWaiting = true;
            return false;
        }

        /// <summary>
        /// Compared with the local slot plus one in CloneRemovePassiveItem.
        /// </summary>
        private byte localCloneSlot;
        private IEnumerator clonePreparationRoutine;
        /// <summary>
        /// The last floor prepared for a clone. A second request for the same floor is ignored.
        /// </summary>
        private int preparedCloneFloor;

        /// <summary>
        /// Scans slots 0 to 3 in order and skips unconnected ones. Slot 0 uses the local flag; the
        /// others use bit 4 of their reported vitals. The first waiting slot wins and is stored as
        /// slot+1, so 0 means none. Example: only slot 2 waiting sets teamCloneSlot to 3 and
        /// prepares hostFloorCounter+1.
        /// </summary>
        private bool TryBeginTeamClone()
        {
            for (int slot = 0; slot <= 3; ++slot)
            {
                if (!CoopSlotConnected(slot)) continue;
                PlayerVitals vitals;
                bool waiting = slot == 0 ? localCloneWaiting
                    : playerVitals.TryGetValue(slot, out vitals) && (vitals.flags & 4) != 0;
                if (!waiting) continue;
                teamCloneSlot = (byte)(slot + 1);
                BeginLocalClone(hostFloorCounter + 1, teamCloneSlot);
                return true;
            }
            return false;
        }

        private void BeginLocalClone(int floor, byte selected)
        {
            // A client needs a connected link to prepare a clone.
            if (!sessionStarted || (IsClient && link != LinkState.Connected)) return;
            if (preparedCloneFloor == floor || clonePreparationRoutine != null) return;
            clonePreparationRoutine = PrepareLocalClone(floor, selected);
            StartCoroutine(clonePreparationRoutine);
        }

        /// <summary>
        /// Stops the preparation routine and disposes it, which runs any pending finally blocks
        /// inside it.
        /// </summary>
        private void CancelLocalClone()
        {
            IEnumerator routine = clonePreparationRoutine;
            if (routine == null) return;
            StopCoroutine(routine);
            ((IDisposable)routine).Dispose();
        }

        /// <summary>
        /// Matches any instruction whose operand is one of the four methods. It swaps in a static
        /// with the instance as the first argument, so the stack shape is unchanged.
        /// </summary>
        public static IEnumerable<CodeInstruction> NetworkCloneTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo setIndex = AccessTools.Method(typeof(GameManager), "SetNextLevelIndex");
            MethodInfo next = AccessTools.Method(typeof(GameManager), "DelayedLoadNextLevel");
            MethodInfo rush = AccessTools.Method(typeof(GameManager), "DelayedLoadBossrushFloor");
            MethodInfo remove = AccessTools.Method(typeof(PlayerController), "RemovePassiveItem");
            foreach (CodeInstruction instruction in instructions)
            {
                MethodInfo method = instruction.operand as MethodInfo;
                string replacement = method == setIndex ? "CloneSetNextLevelIndex"
                    : method == next ? "CloneDelayedNextLevel"
                    : method == rush ? "CloneDelayedBossrushFloor"
                    : method == remove ? "CloneRemovePassiveItem" : null;
                if (replacement != null)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), replacement);
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Clients never set the next level index in a session. The host and non-session play pass
        /// through.
        /// </summary>
        public static void CloneSetNextLevelIndex(GameManager manager, int index)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient) manager.SetNextLevelIndex(index);
        }

        /// <summary>
        /// In boss rush the floor goes through CloneDelayedBossrushFloor. A host with a pending
        /// team clone first tries a checkpoint for the native destination and skips the native load
        /// if one begins. A client in a session never loads the level itself.
        /// </summary>
        public static void CloneDelayedNextLevel(GameManager manager, float delay)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.sessionStarted && manager.CurrentGameMode == GameManager.GameMode.BOSSRUSH)
            {
                CloneDelayedBossrushFloor(manager, delay);
                return;
            }
            if (plugin != null && plugin.sessionStarted && !plugin.IsClient && plugin.teamCloneSlot != 0)
            {
                FloorDescriptor floor = plugin.DescribeNativeDestination(null, true);
                if (plugin.TryBeginHostCheckpoint(floor, true, null)) return;
            }
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient) manager.DelayedLoadNextLevel(delay);
        }

        public static void CloneDelayedBossrushFloor(GameManager manager, float delay)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.sessionStarted && !plugin.IsClient && plugin.teamCloneSlot != 0)
            {
                // The next index is the game's next-floor counter plus one.
                int nextIndex = (int)NativeNextFloor.GetValue(manager) + 1;
                foreach (GameLevelDefinition native in manager.dungeonFloors)
                {
                    string scene, sub;
                    // The first floor whose scene resolves to a boss rush route is used. The loop
                    // breaks after it even when the checkpoint is declined, and the code then
                    // falls through to the native load on the host.
                    if (!BossRushRoutes.TryResolve((byte)manager.CurrentGameMode, nextIndex,
                        native.dungeonSceneName, out scene, out sub)) continue;
                    FloorDescriptor floor = new FloorDescriptor
                    {
                        epoch = plugin.sessionEpoch,
                        generation = plugin.hostFloorCounter + 1,
                        seed = EtgMultiplayerPlugin.DerivedSeed(plugin.hostSeed, plugin.hostFloorCounter + 1),
                        nextIndex = nextIndex, scene = native.dungeonSceneName,
                        bossRushMode = (byte)manager.CurrentGameMode,
                        cloneSlot = plugin.teamCloneSlot,
                        pastMode = (byte)((GameManager.IsCoopPast ? 1 : 0)
                            | (GameManager.IsGunslingerPast ? 2 : 0))
                    };
                    if (plugin.TryBeginHostCheckpoint(floor, false, floor.scene)) return;
                    break;
                }
            }
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient) manager.DelayedLoadBossrushFloor(delay);
        }

        /// <summary>
        /// Keeps the passive item on the local primary player when its clone slot is this peer's
        /// own slot plus one: 1 on the host, mySlot+1 on a client.
        /// </summary>
        public static void CloneRemovePassiveItem(PlayerController player, int id)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.sessionStarted && player == GameManager.Instance.PrimaryPlayer
                && plugin.localCloneSlot == (byte)((plugin.IsClient ? plugin.mySlot : 0) + 1)) return;
            player.RemovePassiveItem(id);
        }

        /// <summary>
        /// Adds a CloverHoldingChanged postfix to Pickup, Drop and OnDestroy of three item types,
        /// nine patches in all.
        /// </summary>
        private void InstallCloverHooks(Harmony harmony)
        {
            foreach (Type type in new[] {typeof(SevenLeafCloverItem), typeof(AmazingChestAheadItem), typeof(BankBagItem)})
            {
                foreach (string name in new[] {"Pickup", "Drop", "OnDestroy"})
                    harmony.Patch(AccessTools.DeclaredMethod(type, name), null,
                        new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CloverHoldingChanged"), null);
            }
        }

        public static void CloverHoldingChanged()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null) plugin.PublishCloverReport();
        }

        /// <summary>
        /// Client only, once local vitals are ready. Flags are 1 for clover, 2 for chest-ahead, and
        /// 4 for a bank bag, but 4 only when a BankBagItem in passiveItems is owned by this player.
        /// Packet: bytes 0-3 Magic, 4 type 92, 5 slot, 6 flags, 7 WireRevision, 8-11 sequence, with
        /// BitConverter's machine byte order.
        /// </summary>
        private void PublishCloverReport()
        {
            if (!IsClient || !LocalVitalsReady()) return;
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            byte flags = 0;
            if (PassiveItem.IsFlagSetForCharacter(player, typeof(SevenLeafCloverItem))) flags |= 1;
            if (PassiveItem.IsFlagSetForCharacter(player, typeof(AmazingChestAheadItem))) flags |= 2;
            if (PassiveItem.IsFlagSetForCharacter(player, typeof(BankBagItem)))
            {
                foreach (PassiveItem item in player.passiveItems)
                {
                    if (item != null && item is BankBagItem && item.Owner == player) { flags |= 4; break; }
                }
            }
            if (++cloverReportSequence == 0) ++cloverReportSequence;
            byte[] packet = new byte[12];
            Buffer.BlockCopy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 92; packet[5] = mySlot; packet[6] = flags; packet[7] = WireRevision;
            Buffer.BlockCopy(BitConverter.GetBytes(cloverReportSequence), 0, packet, 8, 4);
            SendWorldPacket(packet, manualPeer);
            // Each send restarts the 0.5 s resend timer.
            cloverReportTimer = 0.5f;
        }

        /// <summary>
        /// Resends the report when the timer runs out. If PublishCloverReport returns early, the
        /// timer is not reset and the report is retried on every tick.
        /// </summary>
        private void TickClover(float dt)
        {
            if (!IsClient || !sessionStarted) return;
            cloverReportTimer -= dt;
            if (cloverReportTimer <= 0f) PublishCloverReport();
        }
    }
}
