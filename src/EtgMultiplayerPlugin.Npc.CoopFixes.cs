/*
 * Adapts the game's NPC, shrine, shop, minimap, camera and Boss Rush behaviour to an online
 * session by patching game methods with Harmony. Each patch is a static method that fetches the
 * plugin through Instance and returns true, so the original runs, when the plugin or instance is
 * missing or the rule does not apply; otherwise it skips or adjusts the game method. The actual
 * yes/no decisions are handed to NpcCoopRules along with session flags such as hosting, IsClient
 * and sessionStarted. Party exploration state in ghostExploredRooms and networkRooms feeds the
 * Gunsling room check. None of this takes effect until InstallNpcCoopFixesHooks has run.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using HutongGames.PlayMaker;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Patch targets and patch methods are matched by string name, so each string must stay
        /// equal to a static method name on this class, and each argument-type array must match the
        /// overload being targeted.
        /// </summary>
        private void InstallNpcCoopFixesHooks(Harmony harmony)
        {
            Type plugin = typeof(EtgMultiplayerPlugin);
            harmony.Patch(
                AccessTools.Method(typeof(FoyerCharacterSelectFlag), "Update"),
                prefix: new HarmonyMethod(plugin, "NpcCoopCultistUpdatePrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(HutongGames.PlayMaker.Actions.ChangeCoopMode), "OnEnter"),
                prefix: new HarmonyMethod(plugin, "NpcChangeCoopModePrefix"));
            // The prefix and postfix form a pair: the prefix's out __state value is handed by
            // Harmony to the postfix for the same call.
            harmony.Patch(
                AccessTools.Method(typeof(Minimap), "RevealMinimapRoom", new[] { typeof(RoomHandler), typeof(bool), typeof(bool), typeof(bool) }),
                prefix: new HarmonyMethod(plugin, "NpcMinimapRevealPrefix"),
                postfix: new HarmonyMethod(plugin, "NpcMinimapRevealPostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(HutongGames.PlayMaker.Actions.CheckTargetRoomComplete), "CheckRoom", new[] { typeof(bool) }),
                prefix: new HarmonyMethod(plugin, "NpcGunslingCheckRoomPrefix"));
            // All of these room enter and exit handlers share one parameterless prefix, because
            // that prefix decides only from session state and never reads the patched method's
            // arguments.
            harmony.Patch(
                AccessTools.Method(typeof(TalkDoerLite), "PlayerEnteredRoom", new[] { typeof(PlayerController) }),
                prefix: new HarmonyMethod(plugin, "NpcSyntheticRoomEventPrefix"));
            // Type.EmptyTypes selects the overload that takes no parameters.
            harmony.Patch(
                AccessTools.Method(typeof(TalkDoerLite), "PlayerExitedRoom", Type.EmptyTypes),
                prefix: new HarmonyMethod(plugin, "NpcSyntheticRoomEventPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(ShopItemController), "ForceSteal", new[] { typeof(PlayerController) }),
                prefix: new HarmonyMethod(plugin, "NpcShopForceStealPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(ArtfulDodgerRoomController), "HandleArcadeMusicEvents", new[] { typeof(PlayerController) }),
                prefix: new HarmonyMethod(plugin, "NpcSyntheticRoomEventPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(BaseShopController), "HandleEnter", new[] { typeof(PlayerController) }),
                prefix: new HarmonyMethod(plugin, "NpcSyntheticRoomEventPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(ShopController), "OnRoomEnter", new[] { typeof(PlayerController) }),
                prefix: new HarmonyMethod(plugin, "NpcSyntheticRoomEventPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(ShopController), "OnRoomExit", Type.EmptyTypes),
                prefix: new HarmonyMethod(plugin, "NpcSyntheticRoomEventPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(MetaShopController), "OnRoomEnter", new[] { typeof(PlayerController) }),
                prefix: new HarmonyMethod(plugin, "NpcSyntheticRoomEventPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(ArtfulDodgerCameraManipulator), "OnDestroy", Type.EmptyTypes),
                prefix: new HarmonyMethod(plugin, "NpcWinchesterCameraDestroyPrefix"));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(HutongGames.PlayMaker.Actions.TakeConsumable), "OnEnter"),
                prefix: new HarmonyMethod(plugin, "NpcClientBossRushTakePrefix"));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(HutongGames.PlayMaker.Actions.ActivateBossRushElevator), "OnEnter"),
                prefix: new HarmonyMethod(plugin, "NpcClientActivateBossRushPrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(SmashTentController), "HandleSmash", new[] { typeof(PlayerController) }),
                postfix: new HarmonyMethod(plugin, "NpcDoctorSmashSafetyPostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(SmashTentController), "WaitForPlayerPosition", new[] { typeof(PlayerController) }),
                postfix: new HarmonyMethod(plugin, "NpcDoctorWaitPositionPostfix"));
            // Every one of these Interact methods takes a single PlayerController, so one array
            // serves them all; the six Interact patches share one gate prefix, while conversation
            // and spent-text postfixes differ per shrine type.
            Type[] interactParams = new[] { typeof(PlayerController) };
            harmony.Patch(AccessTools.Method(typeof(ShrineController), "Interact", interactParams), prefix: new HarmonyMethod(plugin, "NpcLocalInteractGatePrefix"));
            harmony.Patch(AccessTools.Method(typeof(AdvancedShrineController), "Interact", interactParams), prefix: new HarmonyMethod(plugin, "NpcLocalInteractGatePrefix"));
            harmony.Patch(AccessTools.Method(typeof(BeholsterShrineController), "Interact", interactParams), prefix: new HarmonyMethod(plugin, "NpcLocalInteractGatePrefix"));
            harmony.Patch(AccessTools.Method(typeof(ChallengeShrineController), "Interact", interactParams), prefix: new HarmonyMethod(plugin, "NpcLocalInteractGatePrefix"));
            harmony.Patch(AccessTools.Method(typeof(HeartDispenser), "Interact", interactParams), prefix: new HarmonyMethod(plugin, "NpcLocalInteractGatePrefix"));
            harmony.Patch(AccessTools.Method(typeof(LedgeGoblinHelmetController), "Interact", interactParams), prefix: new HarmonyMethod(plugin, "NpcLocalInteractGatePrefix"));
            harmony.Patch(AccessTools.Method(typeof(ShrineController), "HandleShrineConversation", interactParams), postfix: new HarmonyMethod(plugin, "NpcSimpleShrineConversationPostfix"));
            harmony.Patch(AccessTools.Method(typeof(ChallengeShrineController), "HandleShrineConversation", interactParams), postfix: new HarmonyMethod(plugin, "NpcChallengeShrineConversationPostfix"));
            harmony.Patch(AccessTools.Method(typeof(AdvancedShrineController), "HandleShrineConversation", interactParams), postfix: new HarmonyMethod(plugin, "NpcAdvancedShrineConversationPostfix"));
            harmony.Patch(AccessTools.Method(typeof(AdvancedShrineController), "HandleSpentText", interactParams), postfix: new HarmonyMethod(plugin, "NpcAdvancedShrineSpentPostfix"));
            harmony.Patch(AccessTools.Method(typeof(BeholsterShrineController), "HandleShrineConversation", interactParams), postfix: new HarmonyMethod(plugin, "NpcBeholsterShrineConversationPostfix"));
            harmony.Patch(AccessTools.Method(typeof(BeholsterShrineController), "HandleSpentText", interactParams), postfix: new HarmonyMethod(plugin, "NpcBeholsterShrineSpentPostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(PlayerController), "WarpToPoint", new[] { typeof(Vector2), typeof(bool), typeof(bool) }),
                prefix: new HarmonyMethod(plugin, "NpcBeforeLocalWarpPrefix"));
        }

        /// <summary>
        /// Rooms counted as explored by the party; membership counts on both host and client and is
        /// checked before any network room record.
        /// </summary>
        private readonly HashSet<RoomHandler> ghostExploredRooms = new HashSet<RoomHandler>();
        /// <summary>
        /// Per-room network records keyed by NetworkRoomKey of the room's base position;
        /// IsRoomExploredByParty reads them only when running as a client.
        /// </summary>
        private readonly Dictionary<int, NetworkRoom> networkRooms = new Dictionary<int, NetworkRoom>();

        /// <summary>
        /// Reflection handles used by the cultist prefix; if either is null, that prefix still
        /// skips Update but cannot switch an active flag off.
        /// </summary>
        private static readonly FieldInfo NpcFoyerFlagActiveField;
        private static readonly MethodInfo NpcFoyerToggleSelfMethod;

        /// <summary>
        /// Prefix on the foyer selection flag's Update; non-co-op flags always pass through. When
        /// the rule says to disable, an active flag is toggled off with false, and the original
        /// Update is skipped on every frame the rule holds, which keeps the flag inactive.
        /// </summary>
        public static bool NpcCoopCultistUpdatePrefix(FoyerCharacterSelectFlag __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || !__instance.IsCoopCharacter) { return true; }
            // True only when the current game type is COOP_2_PLAYER; a missing GameManager counts
            // as false.
            bool hostCoopMode = GameManager.HasInstance && GameManager.Instance != null
                && GameManager.Instance.CurrentGameType == GameManager.GameType.COOP_2_PLAYER;
            if (!NpcCoopRules.ShouldDisableLocalCoopCultist(plugin.hosting, plugin.IsClient, plugin.sessionStarted,
                __instance.IsCoopCharacter, hostCoopMode)) { return true; }
            if (NpcFoyerFlagActiveField != null && NpcFoyerToggleSelfMethod != null
                && (bool)NpcFoyerFlagActiveField.GetValue(__instance))
            {
                NpcFoyerToggleSelfMethod.Invoke(__instance, new object[] { false });
            }
            return false;
        }

        /// <summary>
        /// Prefix on the PlayMaker action that switches co-op mode; the block decision uses the
        /// test flag and the target mode together with the session flags.
        /// </summary>
        public static bool NpcChangeCoopModePrefix(HutongGames.PlayMaker.Actions.ChangeCoopMode __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) { return true; }
            bool shouldBlock = NpcCoopRules.ShouldBlockChangeCoopMode(plugin.hosting, plugin.IsClient, plugin.sessionStarted,
                __instance.IsTestCoopValid, __instance.TargetCoopMode);
            if (!shouldBlock) { return true; }
            // The notice appears only for a real switch into co-op (not a test, target mode true);
            // every other blocked case ends silently.
            if (!__instance.IsTestCoopValid && __instance.TargetCoopMode
                && GameUIRoot.HasInstance && GameUIRoot.Instance != null && GameUIRoot.Instance.notificationController != null)
            {
                GameUIRoot.Instance.notificationController.DoCustomNotification(
                    MenuText("Local Co-op Unavailable", "联机房间中无法开启本地双人"),
                    MenuText("Leave the online room before starting local co-op.", "请先退出联机房间后再开启本地双人模式。"),
                    null, -1, UINotificationController.NotificationColor.SILVER, false, false);
            }
            // Since the original OnEnter is skipped, Finish is called here so the action is still
            // marked finished.
            __instance.Finish();
            return false;
        }

        /// <summary>
        /// Captures, before the reveal runs, whether the room was non-null and not yet revealed on
        /// the map.
        /// </summary>
        public static void NpcMinimapRevealPrefix(RoomHandler __0, out bool __state)
        {
            __state = __0 != null && !__0.RevealedOnMap;
        }

        /// <summary>
        /// A room counts as newly revealed only when it was unrevealed before the call and revealed
        /// after it; for example, a room already revealed gives __state false, so no event fires.
        /// OBSCURED visibility marks a room revealed on the map but not entered. When the rule
        /// allows it, the dungeon's OnAnyRoomVisited event is raised, and exceptions from its
        /// handlers are reported instead of propagating into Minimap.
        /// </summary>
        public static void NpcMinimapRevealPostfix(RoomHandler __0, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __0 == null) { return; }
            bool newlyRevealed = __state && __0.RevealedOnMap;
            bool isUnvisited = __0.visibility == RoomHandler.VisibilityStatus.OBSCURED;
            if (!NpcCoopRules.ShouldFireLostAdventurerRoomVisited(plugin.sessionStarted, newlyRevealed, isUnvisited)) { return; }
            if (!GameManager.HasInstance || GameManager.Instance == null || GameManager.Instance.Dungeon == null) { return; }
            // The delegate is copied to a local before the null check so the same value is checked
            // and invoked.
            Action dungeonRoomVisited = GameManager.Instance.Dungeon.OnAnyRoomVisited;
            if (dungeonRoomVisited == null) { return; }
            try { dungeonRoomVisited(); }
            catch (Exception ex) { plugin.ReportNpcInteractionError(ex); }
        }

        /// <summary>
        /// A null room is never explored; a room in ghostExploredRooms always is. On a client, a
        /// network record with any bit of the 0x12 mask set also counts, while a host relies only
        /// on the ghost set.
        /// </summary>
        private bool IsRoomExploredByParty(RoomHandler room)
        {
            if (room == null) { return false; }
            if (ghostExploredRooms.Contains(room)) { return true; }
            NetworkRoom networkRoom;
            return IsClient && networkRooms.TryGetValue(NetworkRoomKey(room.area.basePosition), out networkRoom)
                && (networkRoom.flags & 0x12) != 0;
        }

        /// <summary>
        /// Only ever raises explored to true and never clears it, so a value that is already true
        /// stays true.
        /// </summary>
        private void CheckNpcRoomExplored(RoomHandler room, ref bool explored)
        {
            if (room != null && IsRoomExploredByParty(room)) { explored = true; }
        }

        /// <summary>
        /// Reflection handle for the action's TalkDoerLite; if it is null, the Gunsling prefix lets
        /// the original run.
        /// </summary>
        private static readonly FieldInfo NpcGunslingCheckTalkDoer;

        /// <summary>
        /// Takes over CheckRoom only during a session when the talk doer's parent room has an
        /// injectionTarget; the original argument is passed on as permission to retarget, and the
        /// computed value replaces the original's result.
        /// </summary>
        public static bool NpcGunslingCheckRoomPrefix(HutongGames.PlayMaker.Actions.CheckTargetRoomComplete __instance, bool __0, ref bool __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null || NpcGunslingCheckTalkDoer == null) { return true; }
            TalkDoerLite talkDoer = NpcGunslingCheckTalkDoer.GetValue(__instance) as TalkDoerLite;
            if (talkDoer == null) { return true; }
            RoomHandler parent = talkDoer.GetAbsoluteParentRoom();
            RoomHandler target = parent == null ? null : parent.injectionTarget;
            if (parent == null || target == null) { return true; }
            __result = EvaluateGunslingTargetRoom(plugin, parent, target, __0);
            return false;
        }

        /// <summary>
        /// Returns true while the target still counts as not cleared, judged from visibility
        /// (neither OBSCURED nor REOBSCURED), party exploration and active room-clear enemies. A
        /// cleared target with fallback allowed may be retargeted and is then checked exactly once
        /// more with fallback off, so recursion is at most two levels; a cleared target without
        /// fallback gives false.
        /// </summary>
        private static bool EvaluateGunslingTargetRoom(EtgMultiplayerPlugin plugin, RoomHandler parent, RoomHandler target, bool canFallback)
        {
            if (parent == null || target == null) { return false; }
            bool visited = target.visibility != RoomHandler.VisibilityStatus.OBSCURED
                && target.visibility != RoomHandler.VisibilityStatus.REOBSCURED;
            bool explored = plugin.IsRoomExploredByParty(target);
            bool activeEnemies = target.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear);
            if (NpcCoopRules.IsGunslingTargetAlreadyCleared(visited, explored, activeEnemies))
            {
                if (!canFallback) { return false; }
                // Retargeting happens only when the parent lies farther from the entrance than the
                // target. Example: parent 5, target 3, connected rooms at 4 and at 6 (ever had
                // enemies) gives 6. The first match wins and is written into
                // parent.injectionTarget for good; with no match the same target is rechecked.
                if (parent.distanceFromEntrance > target.distanceFromEntrance)
                {
                    for (int i = 0; i < parent.connectedRooms.Count; i++)
                    {
                        RoomHandler connected = parent.connectedRooms[i];
                        if (connected != null && connected.distanceFromEntrance > parent.distanceFromEntrance && connected.EverHadEnemies)
                        {
                            parent.injectionTarget = connected;
                            break;
                        }
                    }
                }
                return EvaluateGunslingTargetRoom(plugin, parent, parent.injectionTarget, false);
            }
            return true;
        }

        /// <summary>
        /// The original is skipped when the rule marks the current call as a synthetic room event
        /// from a remote player during a session.
        /// </summary>
        public static bool NpcSyntheticRoomEventPrefix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) { return true; }
            return !NpcCoopRules.ShouldSuppressSyntheticNpcRoomEvent(plugin.sessionStarted, plugin.IsSyntheticRemoteRoomEvent());
        }

        /// <summary>
        /// A forced steal runs only if the rule allows it given the session state and whether the
        /// stealing player may use local NPCs.
        /// </summary>
        public static bool NpcShopForceStealPrefix(PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) { return true; }
            return NpcCoopRules.ShouldAllowLocalShopForceSteal(plugin.sessionStarted, plugin.CanUseLocalNpc(__0));
        }

        /// <summary>
        /// Reflection handle for the manipulator's triggered flag; if it is null, the destroy
        /// prefix does nothing.
        /// </summary>
        private static readonly FieldInfo NpcWinchesterCameraTriggeredField;

        /// <summary>
        /// Returns void, so the original OnDestroy always runs afterwards and sees the flag already
        /// cleared. When released, the minimap is re-enabled, manual camera control is dropped, and
        /// zoom is reset to 1 only if the camera's override zoom still equals the manipulator's
        /// within 0.001, so zoom set by something else is left alone.
        /// </summary>
        public static void NpcWinchesterCameraDestroyPrefix(ArtfulDodgerCameraManipulator __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || NpcWinchesterCameraTriggeredField == null) { return; }
            bool triggered = (bool)NpcWinchesterCameraTriggeredField.GetValue(__instance);
            if (!NpcCoopRules.ShouldReleaseWinchesterCameraOnDestroy(plugin.sessionStarted, triggered)) { return; }

            NpcWinchesterCameraTriggeredField.SetValue(__instance, false);
            if (Minimap.HasInstance && Minimap.Instance != null) { Minimap.Instance.TemporarilyPreventMinimap = false; }
            if (GameManager.HasInstance && GameManager.Instance != null && GameManager.Instance.MainCameraController != null)
            {
                CameraController camera = GameManager.Instance.MainCameraController;
                camera.SetManualControl(false, true);
                if (Mathf.Abs(camera.OverrideZoomScale - __instance.OverrideZoomScale) < 0.001f)
                {
                    camera.OverrideZoomScale = 1f;
                }
            }
        }

        /// <summary>
        /// True when any action in the state is an ActivateBossRushElevator; a null state or action
        /// array gives false.
        /// </summary>
        private static bool StateContainsActivateBossRush(FsmState state)
        {
            if (state == null || state.Actions == null) { return false; }
            for (int i = 0; i < state.Actions.Length; i++)
            {
                if (state.Actions[i] is HutongGames.PlayMaker.Actions.ActivateBossRushElevator) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Breadth-first search from the action's own state for an ActivateBossRushElevator within
        /// two transitions. Depth-2 states are checked but not expanded, and visited stops cycles
        /// and repeats. Example: own state leads on success to A (depth 1), A leads to B (depth 2);
        /// if B holds the action the result is true, but a state C three steps away is never
        /// reached.
        /// </summary>
        private static bool TakeConsumableLeadsToBossRushActivation(HutongGames.PlayMaker.Actions.TakeConsumable action)
        {
            if (action == null || action.State == null || action.Fsm == null) { return false; }
            if (StateContainsActivateBossRush(action.State)) { return true; }
            if (action.State.Transitions == null) { return false; }
            Queue<FsmState> pending = new Queue<FsmState>();
            Queue<int> depth = new Queue<int>();
            HashSet<FsmState> visited = new HashSet<FsmState>();
            visited.Add(action.State);
            for (int i = 0; i < action.State.Transitions.Length; i++)
            {
                FsmTransition transition = action.State.Transitions[i];
                if (transition == null || string.IsNullOrEmpty(transition.ToState)) { continue; }
                // On the first step only, when a success event is set, transitions whose event
                // differs from it both by reference and by name are skipped; deeper steps follow
                // every transition.
                if (action.success != null && transition.FsmEvent != null && transition.FsmEvent != action.success && transition.FsmEvent.Name != action.success.Name) { continue; }
                FsmState next = action.Fsm.GetState(transition.ToState);
                if (next != null && visited.Add(next)) { pending.Enqueue(next); depth.Enqueue(1); }
            }
            while (pending.Count > 0)
            {
                FsmState state = pending.Dequeue();
                int currentDepth = depth.Dequeue();
                if (StateContainsActivateBossRush(state)) { return true; }
                if (currentDepth >= 2 || state.Transitions == null) { continue; }
                for (int j = 0; j < state.Transitions.Length; j++)
                {
                    FsmTransition transition = state.Transitions[j];
                    if (transition == null || string.IsNullOrEmpty(transition.ToState)) { continue; }
                    FsmState next = action.Fsm.GetState(transition.ToState);
                    if (next != null && visited.Add(next)) { pending.Enqueue(next); depth.Enqueue(currentDepth + 1); }
                }
            }
            return false;
        }

        /// <summary>
        /// Prefix on taking a consumable. The cheap checks (client, foyer, Hegemony currency) run
        /// before the state search, so other TakeConsumable uses never pay for it. When blocked,
        /// the FSM gets a RESTART event, a notice is shown, and the original is skipped, so no
        /// currency is taken.
        /// </summary>
        public static bool NpcClientBossRushTakePrefix(HutongGames.PlayMaker.Actions.TakeConsumable __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) { return true; }
            bool inFoyer = GameManager.HasInstance && GameManager.Instance != null && GameManager.Instance.IsFoyer;
            bool isHegemony = __instance.consumableType == HutongGames.PlayMaker.Actions.BravePlayMakerUtility.ConsumableType.HEGEMONY_CURRENCY;
            if (!plugin.IsClient || !inFoyer || !isHegemony) { return true; }
            if (!NpcCoopRules.ShouldBlockClientBossRushPayment(plugin.IsClient, inFoyer, isHegemony,
                TakeConsumableLeadsToBossRushActivation(__instance))) { return true; }

            // Which state RESTART leads to depends on the FSM's own transitions; an FSM without
            // one ignores it.
            if (__instance.Fsm != null) { __instance.Fsm.Event("RESTART"); }
            if (GameUIRoot.HasInstance && GameUIRoot.Instance != null && GameUIRoot.Instance.notificationController != null)
            {
                GameUIRoot.Instance.notificationController.DoCustomNotification(
                    MenuText("Ask the host to start Boss Rush", "请由房主发起 Boss Rush"),
                    MenuText("Clients do not need to pay Hegemony Credits.", "客机无需支付霸权币。"),
                    null, -1, UINotificationController.NotificationColor.SILVER, false, false);
            }
            __instance.Finish();
            return false;
        }

        /// <summary>
        /// Blocks the elevator action when the rule says so for a client in the foyer, finishing it
        /// silently so no elevator is activated locally.
        /// </summary>
        public static bool NpcClientActivateBossRushPrefix(HutongGames.PlayMaker.Actions.ActivateBossRushElevator __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) { return true; }
            bool inFoyer = GameManager.HasInstance && GameManager.Instance != null && GameManager.Instance.IsFoyer;
            if (!NpcCoopRules.ShouldBlockClientActivateBossRush(plugin.IsClient, inFoyer)) { return true; }
            __instance.Finish();
            return false;
        }
    }
}
