/*
 * Keeps client boss health bars in step with the host's boss data, clears all boss state between
 * fights, and holds temporary overrides on the camera and on pit tiles while a boss frame is
 * fresh. UpdateClientBossBars registers and deregisters HealthHavers on the three UI boss
 * controllers and records each assignment in bossBarHealth. LogBossBarDiag reports that work only
 * when its text changes. TickBossCombatViewLease runs each tick and owns the zoom and room lock
 * through a lease that ReleaseBossCombatViewLease and ClearBossState undo. Harmony transpilers
 * send game flag, stat and achievement calls to static wrappers, which run the original call and
 * then have the host publish progress packets to peers through PublishBossFlagProgress.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Written as a GungeonFlags value by ApplyNormalLichParadoxProgress and published with
        /// kind 11 by ReadLichParadoxEligibility.
        /// </summary>
        private const int LichParadoxUnlockFlag = 130001;
        private const GungeonFlags JammedBossRushFlag = (GungeonFlags)300024;
        /// <summary>
        /// UnlockSharedJammedBossAchievement checks each unlocked achievement against these two
        /// values. The first publishes JammedBossRushFlag; the second publishes flag NONE together
        /// with the achievement.
        /// </summary>
        private const Achievement SharedJammedBossAchievement = (Achievement)53;
        private const Achievement SharedJammedAchievement = (Achievement)47;

        /// <summary>
        /// Builds one line from the bar counters, the active state of the three controllers, and
        /// the first tracked boss's health.
        /// </summary>
        private void LogBossBarDiag(string why, int visibleCount)
        {
            GameUIRoot uiRoot = GameUIRoot.Instance;
            string line = why + " visible=" + visibleCount + " ui=" + (uiRoot == null ? "null" : "ok")
                + " active=" + (uiRoot == null ? "-" : (uiRoot.bossController.IsActive ? 1 : 0) + "/"
                    + (uiRoot.bossController2.IsActive ? 1 : 0) + "/" + (uiRoot.bossControllerSide.IsActive ? 1 : 0))
                + " reg=" + bossBarRegisters + " dereg=" + bossBarDeregisters + " clear=" + bossBarClears
                + " skipNoFlag=" + bossBarNoFlag + " skipNoHealth=" + bossBarNoHealth + " hp=" + BossBarDiagHealth()
                + " ctrl=" + BossBarDiagController(uiRoot == null ? null : uiRoot.bossController)
                + " lit=" + bossBarFramesLit + "/" + bossBarFramesWant;
            // Unchanged state gives the same text, so repeated calls log nothing until a counter
            // or controller state changes.
            if (line == bossBarDiagLast)
            {
                return;
            }
            bossBarDiagLast = line;
            LogBoth("BOSS-BAR " + line);
        }

        // Dump of one GameUIBossHealthController's internal state, for the BOSS-BAR diagnostic.
        private static string BossBarDiagController(GameUIBossHealthController c)
        {
            // Every failure ends in a short marker string, so building the diagnostic never
            // throws.
            if (c == null) return "null";
            try
            {
                // A reflected field that is null, or a value that is not an IList, leaves the list
                // null, and its count below prints as -1.
                IList havers = BossBarHealthHaversField == null ? null : BossBarHealthHaversField.GetValue(c) as IList;
                IList bars = BossBarActiveField == null ? null : BossBarActiveField.GetValue(c) as IList;
                string h0 = "-";
                // Only the first registered haver is summarized, as current/max health to one
                // decimal, for example "150.0/300.0 alive=1".
                if (havers != null && havers.Count > 0)
                {
                    HealthHaver h = havers[0] as HealthHaver;
                    h0 = h == null ? "null" : h.GetCurrentHealth().ToString("F1") + "/" + h.GetMaxHealth().ToString("F1") + " alive=" + (h.IsAlive ? 1 : 0);
                }
                // Example result: "1/1 go=1 havers=1 bars=1 sprites=3 nhp=150.0/300.0 alive=1",
                // that is enabled/isActiveAndEnabled, then the GameObject and list counts.
                return (c.enabled ? 1 : 0) + "/" + (c.isActiveAndEnabled ? 1 : 0)
                    + " go=" + (c.gameObject.activeInHierarchy ? 1 : 0)
                    + " havers=" + (havers == null ? -1 : havers.Count)
                    + " bars=" + (bars == null ? -1 : bars.Count)
                    + " sprites=" + (c.barSprites == null ? -1 : c.barSprites.Count)
                    + " nhp=" + h0;
            }
            catch (Exception) { return "err"; }
        }

        /// <summary>
        /// Reports only the first entry that enumeration yields from bossBarHealth, and "-" when
        /// the map is empty. Dictionary order is unspecified, so with several bosses the reported
        /// one is not fixed.
        /// </summary>
        private string BossBarDiagHealth()
        {
            try
            {
                foreach (KeyValuePair<HealthHaver, GameUIBossHealthController> entry in bossBarHealth)
                {
                    HealthHaver hh = entry.Key;
                    // A destroyed Unity object compares equal to null, so a tracked boss that was
                    // removed from the scene reports "null".
                    if (hh == null)
                    {
                        return "null";
                    }
                    return hh.GetCurrentHealth().ToString("F1") + "/" + hh.GetMaxHealth().ToString("F1") + " alive=" + (hh.IsAlive ? 1 : 0);
                }
            }
            catch (Exception) { return "err"; }
            return "-";
        }

        /// <summary>
        /// Makes the registrations on the UI controllers match the visible list. bossBarHealth maps
        /// each haver to the controller it was registered on. The update is skipped when the room,
        /// the controller assignments and the signature are all unchanged. It prunes when only
        /// removals are needed, and otherwise deregisters stale entries and registers every visible
        /// haver again.
        /// </summary>
        private void UpdateClientBossBars(List<HealthHaver> visible, RoomHandler room, string signature)
        {
            // Nothing to show and nothing to remove. Resetting the signature means the next
            // non-empty update cannot match an old signature and be skipped.
            if (visible.Count == 0 && bossBarHealth.Count == 0)
            {
                bossBarRoom = room;
                bossBarSignature = "";
                return;
            }
            // Returns before the counters and tracked state change, so a later call retries with
            // full work.
            if (GameUIRoot.Instance == null)
            {
                LogBossBarDiag("no-uiroot", visible.Count);
                return;
            }
            bossBarUpdates++;
            BossBarCountFrames(visible.Count);

            // Stable room+membership does not need to churn controller assignments.
            bool incremental = room == bossBarRoom;
            // Incremental stays true only when the room is the same and every visible haver is
            // already tracked on the controller BossController now picks for it. A new boss or a
            // changed controller forces a rebuild.
            GameUIBossHealthController ownerOfExisting;
            foreach (HealthHaver h in visible)
            {
                if (!bossBarHealth.TryGetValue(h, out ownerOfExisting)
                    || ownerOfExisting != BossController(h))
                {
                    incremental = false;
                }
            }
            // The counters have already been bumped, but a matching signature on a stable
            // assignment leaves the controllers untouched.
            if (incremental && signature == bossBarSignature)
            {
                return;
            }
            // Prune path: only havers that are no longer visible are deregistered. For example,
            // with visible {A,B} and tracked {A,B,C}, only C is removed. With visible empty,
            // control goes to the rebuild branch so the bars can be cleared.
            if (incremental && visible.Count > 0)
            {
                foreach (KeyValuePair<HealthHaver, GameUIBossHealthController> entry in bossBarHealth)
                {
                    if (!visible.Contains(entry.Key) && entry.Value != null)
                    {
                        entry.Value.DeregisterBossHealthHaver(entry.Key);
                        bossBarDeregisters++;
                    }
                }
            }
            else
            {
                // Stale means no longer visible, or now mapped by BossController to a different
                // controller. Each stale haver is deregistered from the controller it was recorded
                // on, not from its new one.
                List<HealthHaver> stale = null;
                GameUIBossHealthController tracked;
                foreach (KeyValuePair<HealthHaver, GameUIBossHealthController> entry in bossBarHealth)
                {
                    if (!visible.Contains(entry.Key) || entry.Value != BossController(entry.Key))
                    {
                        if (stale == null) stale = new List<HealthHaver>();
                        stale.Add(entry.Key);
                    }
                }
                if (stale != null)
                {
                    foreach (HealthHaver gone in stale)
                    {
                        if (bossBarHealth.TryGetValue(gone, out tracked) && tracked != null)
                        {
                            tracked.DeregisterBossHealthHaver(gone);
                            bossBarDeregisters++;
                        }
                    }
                }
                // After the per-haver deregistration, an empty visible list also disables all
                // three controllers outright.
                if (visible.Count == 0 && bossBarHealth.Count > 0)
                {
                    ClearBossBars();
                    bossBarClears++;
                }
                // Each visible haver is registered with a room-derived name. A null controller
                // skips registration, but the haver is still recorded below with a null
                // controller.
                foreach (HealthHaver h in visible)
                {
                    GameUIBossHealthController c = BossController(h);
                    string name = BossHealthBarName(h, room);
                    if (c != null)
                    {
                        c.RegisterBossHealthHaver(h, name);
                        bossBarRegisters++;
                    }
                }
            }
            // The map is rebuilt from the visible list alone, so it holds exactly this call's
            // havers and their current controllers.
            bossBarHealth.Clear();
            foreach (HealthHaver h in visible)
            {
                bossBarHealth[h] = BossController(h);
            }
            bossBarRoom = room;
            bossBarSignature = signature;
            LogBossBarDiag(incremental ? "prune" : "rebuild", visible.Count);
        }

        /// <summary>
        /// Disables the main, second and side boss controllers. Without a UI root it does nothing.
        /// </summary>
        private static void ClearBossBars()
        {
            GameUIRoot uiRoot = GameUIRoot.Instance;
            if (uiRoot == null) return;
            uiRoot.bossController.DisableBossHealth();
            uiRoot.bossController2.DisableBossHealth();
            uiRoot.bossControllerSide.DisableBossHealth();
        }

        /// <summary>
        /// Returns every boss subsystem to its idle state. It clears the tracking collections,
        /// resets bossReceivedAt to -100 so freshness checks fail right away, restores the camera
        /// where this client still owns its values, and makes blocked pit tiles accessible again.
        /// </summary>
        private void ClearBossState()
        {
            ClearHostBossState();
            ResetTerminalCoordination();
            ClearPastScene();
            ClearClientPilotPastPlay(); ClearBossDeathView(); EndClientBossIntro(); ClearBossChildren();
            ClearGunonReplays();
            ClearGuideReplays();
            ClearConvictReplays(); ClearHelicopterDeaths(); ClearMeduziVisuals();
            ClearGullIntroPresentation();
            ClearBossMusicState();
            ClearBossDialogues(); ClearBossActorVisuals(); ClearLichCosmic();
            // Iterates a copy of the keys, so removals from bossIntroSprites during
            // DestroyBossIntroActors cannot break the enumeration.
            foreach (int floor in new List<int>(bossIntroSprites.Keys))
            {
                DestroyBossIntroActors(floor);
            }
            bossIntroMaterialLogged.Clear();
            bossSendNoBarLogged.Clear(); bossSendSeenIds.Clear(); bossIntroMaterialUnavailableLogged.Clear();
            bossIntroNoMaterialLogged.Clear(); bossIntroFlagsSeen.Clear();
            clientBossIntroFrames = 0;
            // Only a client that has registered bars (a non-empty signature) disables the UI
            // controllers.
            if (IsClient && bossBarSignature != "")
            {
                ClearBossBars();
            }
            bossBarSignature = "";
            bossBarHealth.Clear();
            bossBarRoom = null;
            bossFrames.Clear();
            shownBossPortraits.Clear();
            bossSequence = 0;
            bossReceivedAt = -100f;
            // Only undo the camera lease if we own it.
            if (bossCameraLeaseApplied && GameManager.HasInstance
                && GameManager.Instance.MainCameraController != null)
            {
                // The lease flag is cleared before any restore, so the lease counts as released
                // even when the restore below is skipped.
                CameraController leaseCamera = GameManager.Instance.MainCameraController;
                bossCameraLeaseApplied = false;
                // The saved position is restored when the camera still holds the position this
                // lease applied, when the saved state was not manual, or when the host is not in
                // manual camera mode. After that, manual control is dropped and player tracking
                // resumes.
                if (leaseCamera.OverridePosition == bossCameraLeaseAppliedPosition
                    || !bossCameraLeaseSavedManual || !bossHostManualCamera)
                {
                    leaseCamera.OverridePosition = bossCameraLeaseSavedPosition;
                    if (leaseCamera.ManualControl)
                    {
                        leaseCamera.SetManualControl(false, false);
                    }
                    leaseCamera.StartTrackingPlayer();
                }
            }
            // Released with yieldedToOtherOwner false, so the saved zoom and room lock return
            // wherever they still hold the values this lease wrote.
            bossHostManualCamera = false;
            ReleaseBossCombatViewLease(GameManager.HasInstance
                ? GameManager.Instance : null, false);
            // Pits blocked for a boss room are made walkable again before the room reference is
            // dropped.
            if (bossPitTilesAppliedRoom != null)
            {
                ApplyBossRoomPitTiles(bossPitTilesAppliedRoom, false);
                bossPitTilesAppliedRoom = null;
            }
            bossHostLockToRoom = false;
            bossHostPitTilesBlocked = false;
            bossHostSpotlight = false;
            bossHostBlankLimited = false;
            ClearClientDragunSpotlight();
            clientBossPlayCandidates.Clear();
            clientGunjurerSpins.Clear();
            ClearClientDemonWallPlay();
            ClearClientBossArenaPlay();
            ClearClientBossBlankLimiter();
            hostBossPitTilesBlocked = false;
            hostBossPitTilesRoom = IntVector2.Zero;
        }
        /// <summary>
        /// True only when the room holds at least one boss-like actor on this floor (one with a
        /// HelicopterIntroDoer or a boss HealthHaver) and each of them is gone, dead, or has no
        /// HealthHaver. A room with none returns false. Two bosses with one still alive also return
        /// false.
        /// </summary>
        internal bool IsClientOfficegeonBossDefeated(RoomHandler room)
        {
            if (room == null) return false;
            bool present = false;
            foreach (EnemyState state in enemyStates.Values)
            {
                if (state == null || state.floor != myFloor || state.actor == null || state.actor.ParentRoom != room) continue;
                if (state.actor.GetComponent<HelicopterIntroDoer>() != null
                    || state.actor.healthHaver != null && state.actor.healthHaver.IsBoss)
                {
                    present = true;
                    if (!state.actor.IsGone && state.actor.healthHaver != null && !state.actor.healthHaver.IsDead) return false;
                }
            }
            return present;
        }
        /// <summary>
        /// A frame matches when its room equals the room's base position. All frames are ignored
        /// once more than 3 unscaled seconds have passed since bossReceivedAt.
        /// </summary>
        internal bool HasActiveBossFrameInRoom(RoomHandler room)
        {
            if (room == null || room.area == null
                || Time.unscaledTime - bossReceivedAt > 3f) return false;
            foreach (BossFrame frame in bossFrames.Values)
            {
                if (frame.room == room.area.basePosition) return true;
            }
            return false;
        }
        /// <summary>
        /// Same freshness and room match as HasActiveBossFrameInRoom, but the frame must also have
        /// bit value 2 set in flags. Flags 3 passes; flags 1 does not.
        /// </summary>
        internal bool HasActiveBossHealthBarInRoom(RoomHandler room)
        {
            if (room == null || room.area == null
                || Time.unscaledTime - bossReceivedAt > 3f) return false;
            foreach (BossFrame frame in bossFrames.Values)
            {
                if (frame.room == room.area.basePosition
                    && (frame.flags & 2) != 0) return true;
            }
            return false;
        }
        /// <summary>
        /// Runs each tick. It finds the fresh boss frame for the primary player's current room,
        /// then drives pit blocking and the zoom and room-lock lease from that frame and the host's
        /// flags.
        /// </summary>
        private void TickBossCombatViewLease(GameManager gm)
        {
            if (gm == null || gm.MainCameraController == null) return;
            CameraController camera = gm.MainCameraController;
            RoomHandler currentRoom = gm.PrimaryPlayer != null
                ? gm.PrimaryPlayer.CurrentRoom : null;
            BossFrame bossFrame = null;
            bool active = Time.unscaledTime - bossReceivedAt <= 3f;
            if (active && currentRoom != null && currentRoom.area != null)
            {
                foreach (BossFrame frame in bossFrames.Values)
                {
                    if (frame.room == currentRoom.area.basePosition)
                    {
                        bossFrame = frame;
                        break;
                    }
                }
            }
            // Blocking follows the player: on entering a different boss room, the previous room is
            // unblocked before the new one is blocked.
            bool desiredPitTileBlock = active && bossHostPitTilesBlocked && bossFrame != null;
            if (desiredPitTileBlock)
            {
                if (bossPitTilesAppliedRoom != currentRoom)
                {
                    if (bossPitTilesAppliedRoom != null)
                    {
                        ApplyBossRoomPitTiles(bossPitTilesAppliedRoom, false);
                    }
                    ApplyBossRoomPitTiles(currentRoom, true);
                    bossPitTilesAppliedRoom = currentRoom;
                }
            }
            else if (bossPitTilesAppliedRoom != null)
            {
                ApplyBossRoomPitTiles(bossPitTilesAppliedRoom, false);
                bossPitTilesAppliedRoom = null;
            }
            // Intro, PastScene and Punchout own final view state elsewhere.
            bool yieldToOtherOwner = clientBossIntro || pastSceneActive
                || minigameAuthority.IsActive || IsParallelPunchoutActive()
                || clientMechCameraApplied;
            // An override is wanted when zoomTarget differs from 1 by more than 0.01 or the host
            // locks to the room. For example, 0.8 overrides, while 1.005 without a lock does not.
            bool viewOverrideWanted = !yieldToOtherOwner && active && !gm.IsPaused
                && bossFrame != null && (Mathf.Abs(bossFrame.zoomTarget - 1f) > 0.01f
                    || bossHostLockToRoom);
            if (viewOverrideWanted)
            {
                // The camera's own values are saved only when the lease is first taken, so later
                // ticks cannot save the boss zoom as the original.
                if (!bossCombatViewLeaseApplied)
                {
                    bossCombatViewLeaseApplied = true;
                    bossCombatViewSavedZoom = camera.OverrideZoomScale;
                    bossCombatViewSavedLockToRoom = camera.LockToRoom;
                }
                // Both values are written on every tick while the lease is held, and the written
                // values are kept so the release can tell whether anything else changed them
                // since.
                camera.OverrideZoomScale = bossFrame.zoomTarget;
                bossCombatViewAppliedZoom = bossFrame.zoomTarget;
                camera.LockToRoom = bossHostLockToRoom;
                bossCombatViewAppliedLockToRoom = bossHostLockToRoom;
                return;
            }
            // When another owner takes over, the lease is dropped without restoring, which leaves
            // that owner's values in place.
            if (bossCombatViewLeaseApplied)
            {
                ReleaseBossCombatViewLease(gm, yieldToOtherOwner);
            }
        }

        /// <summary>
        /// Restores each saved camera value only if the camera still shows what this lease wrote.
        /// The zoom must match within 0.001 and the room lock must match exactly, so a change made
        /// meanwhile by other code is kept.
        /// </summary>
        private void ReleaseBossCombatViewLease(GameManager gm,
            bool yieldedToOtherOwner)
        {
            // The flag is cleared before the checks, so a release that restores nothing still ends
            // the lease.
            if (!bossCombatViewLeaseApplied) return;
            bossCombatViewLeaseApplied = false;
            if (yieldedToOtherOwner || gm == null || gm.MainCameraController == null)
            {
                return;
            }
            CameraController camera = gm.MainCameraController;
            if (Mathf.Abs(camera.OverrideZoomScale - bossCombatViewAppliedZoom) <= 0.001f)
            {
                camera.OverrideZoomScale = bossCombatViewSavedZoom;
            }
            if (camera.LockToRoom == bossCombatViewAppliedLockToRoom)
            {
                camera.LockToRoom = bossCombatViewSavedLockToRoom;
            }
        }
        /// <summary>
        /// Sets IsPlayerInaccessible on every pit cell in the room rectangle, from basePosition
        /// inclusive to basePosition plus dimensions exclusive. For example, base (10,20) with
        /// dimensions (5,4) covers x 10 to 14 and y 20 to 23. Non-pit cells are untouched, and it
        /// does nothing while a level loads.
        /// </summary>
        private static void ApplyBossRoomPitTiles(RoomHandler room, bool blocked)
        {
            if (room == null || room.area == null || !GameManager.HasInstance
                || GameManager.Instance.IsLoadingLevel
                || GameManager.Instance.Dungeon == null
                || GameManager.Instance.Dungeon.data == null) return;
            DungeonData dungeonData = GameManager.Instance.Dungeon.data;
            int startX = room.area.basePosition.x;
            int startY = room.area.basePosition.y;
            int endX = startX + room.area.dimensions.x;
            int endY = startY + room.area.dimensions.y;
            for (int x = startX; x < endX; x++)
            {
                for (int y = startY; y < endY; y++)
                {
                    if (!dungeonData.CheckInBoundsAndValid(x, y)) continue;
                    CellData cell = dungeonData[x, y];
                    if (cell != null && cell.type == CellType.PIT)
                    {
                        cell.IsPlayerInaccessible = blocked;
                    }
                }
            }
        }
        /// <summary>
        /// True when the recorded run key equals the current session id and epoch, so a new session
        /// or epoch reads false until it is recorded again.
        /// </summary>
        private bool NormalLichParadoxReached
        {
            get { return normalLichParadoxRun.Equals(new WireSessionKey(wireSessionId, sessionEpoch)); }
        }

        /// <summary>
        /// A change of session key discards pending, applied and past-reward progress and restarts
        /// the event counter at 0, so the first event of a run gets id 1.
        /// </summary>
        private void RefreshBossFlagProgressRun()
        {
            WireSessionKey run = new WireSessionKey(wireSessionId, sessionEpoch);
            if (bossFlagProgressRun.Equals(run)) return;
            pendingBossFlagProgress.Clear(); pendingCoopPastRewardEvents.Clear(); appliedBossFlagProgress.Clear();
            bossFlagProgressEvent = 0;
            bossFlagProgressRun = run;
        }

        /// <summary>
        /// Turns every call to GameStatsManager.SetFlag into a static call to SetSharedBossFlag.
        /// The wrapper's parameters follow the instance receiver then the arguments, so the stack
        /// stays as the original call left it. The opcode is forced to Call because the target is
        /// now static.
        /// </summary>
        public static IEnumerable<CodeInstruction> BossFlagProgressTranspiler(IEnumerable<CodeInstruction> original)
        {
            MethodInfo setFlag = AccessTools.Method(typeof(GameStatsManager), "SetFlag");
            MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin), "SetSharedBossFlag");
            foreach (CodeInstruction instruction in original)
            {
                if (instruction.Calls(setFlag))
                {
                    CodeInstruction call = new CodeInstruction(instruction);
                    call.opcode = OpCodes.Call;
                    call.operand = replacement;
                    yield return call;
                }
                else
                {
                    yield return instruction;
                }
            }
        }

        /// <summary>
        /// The real flag is always set first. Only the host in a started session publishes, and
        /// only when setting a flag in sharedBossFlags to true, with kind 0.
        /// </summary>
        public static void SetSharedBossFlag(GameStatsManager manager, GungeonFlags flag, bool value)
        {
            manager.SetFlag(flag, value);
            EtgMultiplayerPlugin plugin = Instance;
            if (!value || !sharedBossFlags.Contains(flag) || plugin == null
                || !plugin.sessionStarted || plugin.IsClient) return;
            plugin.NoteNpcBlocknerReward(flag);
            plugin.PublishBossFlagProgress((int)flag, 0);
        }

        /// <summary>
        /// Same rewrite for the two-argument SetCharacterSpecificFlag overload.
        /// </summary>
        public static IEnumerable<CodeInstruction> PersonalCharacterProgressTranspiler(
            IEnumerable<CodeInstruction> original)
        {
            MethodInfo setFlag = AccessTools.Method(typeof(GameStatsManager),
                "SetCharacterSpecificFlag", new Type[] {
                    typeof(CharacterSpecificGungeonFlags), typeof(bool) });
            MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                "SetPersonalCharacterProgressFlag");
            foreach (CodeInstruction instruction in original)
            {
                if (instruction.Calls(setFlag))
                {
                    CodeInstruction call = new CodeInstruction(instruction);
                    call.opcode = OpCodes.Call;
                    call.operand = replacement;
                    yield return call;
                }
                else yield return instruction;
            }
        }

        /// <summary>
        /// Unlike SetSharedBossFlag, the host publishes every call whether it sets or clears the
        /// flag. Flag 1100 goes out with kind 2 and every other flag with kind 10.
        /// </summary>
        public static void SetPersonalCharacterProgressFlag(GameStatsManager manager,
            CharacterSpecificGungeonFlags flag, bool value)
        {
            manager.SetCharacterSpecificFlag(flag, value);
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient) return;
            plugin.PublishBossFlagProgress((int)flag,
                (int)flag == 1100 ? (byte)2 : (byte)10);
        }

        /// <summary>
        /// Rewrites reads of the IsTemporaryEeveeForUnlock getter into calls to
        /// ReadLichParadoxEligibility.
        /// </summary>
        public static IEnumerable<CodeInstruction> LichParadoxProgressTranspiler(
            IEnumerable<CodeInstruction> original)
        {
            MethodInfo eligibility = AccessTools.PropertyGetter(typeof(PlayerController),
                "IsTemporaryEeveeForUnlock");
            MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                "ReadLichParadoxEligibility");
            foreach (CodeInstruction instruction in original)
            {
                if (instruction.Calls(eligibility))
                {
                    CodeInstruction call = new CodeInstruction(instruction);
                    call.opcode = OpCodes.Call;
                    call.operand = replacement;
                    yield return call;
                }
                else yield return instruction;
            }
        }

        /// <summary>
        /// Returns the real value unchanged. On the host, each read also records the current run
        /// key and publishes, whether the value is true or false.
        /// </summary>
        public static bool ReadLichParadoxEligibility(PlayerController player)
        {
            bool eligible = player.IsTemporaryEeveeForUnlock;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.sessionStarted && !plugin.IsClient)
            {
                plugin.normalLichParadoxRun = new WireSessionKey(
                    plugin.wireSessionId, plugin.sessionEpoch);
                plugin.PublishBossFlagProgress(LichParadoxUnlockFlag, 11);
            }
            return eligible;
        }

        /// <summary>
        /// Runs at most once per session key, because the key is recorded before the flag is set.
        /// The flag is written only when the local primary player is eligible.
        /// </summary>
        private void ApplyNormalLichParadoxProgress()
        {
            if (NormalLichParadoxReached) return;
            normalLichParadoxRun = new WireSessionKey(wireSessionId, sessionEpoch);
            if (GameManager.Instance.PrimaryPlayer.IsTemporaryEeveeForUnlock)
            {
                GameStatsManager.Instance.SetFlag(
                    (GungeonFlags)LichParadoxUnlockFlag, true);
            }
        }

        /// <summary>
        /// Redirects calls to the RegisterStatChange(TrackedStats, float) overload to
        /// RegisterSuperRushMeta.
        /// </summary>
        public static IEnumerable<CodeInstruction> SuperRushMetaProgressTranspiler(
            IEnumerable<CodeInstruction> original)
        {
            MethodInfo register = AccessTools.Method(typeof(GameStatsManager),
                "RegisterStatChange", new Type[] { typeof(TrackedStats), typeof(float) });
            MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                "RegisterSuperRushMeta");
            foreach (CodeInstruction instruction in original)
            {
                if (instruction.Calls(register))
                {
                    CodeInstruction call = new CodeInstruction(instruction);
                    call.opcode = OpCodes.Call;
                    call.operand = replacement;
                    yield return call;
                }
                else yield return instruction;
            }
        }

        /// <summary>
        /// IsInSession is read before the stat change, so the decision to publish depends on the
        /// state before the call. The host then publishes fixed flag 25 with kind 3, whatever the
        /// stat or value.
        /// </summary>
        public static void RegisterSuperRushMeta(GameStatsManager manager,
            TrackedStats stat, float value)
        {
            bool inSession = manager.IsInSession;
            manager.RegisterStatChange(stat, value);
            EtgMultiplayerPlugin plugin = Instance;
            if (!inSession || plugin == null || !plugin.sessionStarted || plugin.IsClient) return;
            plugin.PublishBossFlagProgress(25, 3);
        }

        /// <summary>
        /// Handles two targets in one pass and picks the wrapper per instruction: the
        /// three-argument SetCharacterSpecificFlag goes to SetStoryPastFlag and RegisterStatChange
        /// goes to RegisterStoryPastStat.
        /// </summary>
        public static IEnumerable<CodeInstruction> StoryPastProgressTranspiler(IEnumerable<CodeInstruction> original)
        {
            MethodInfo setFlag = AccessTools.Method(typeof(GameStatsManager), "SetCharacterSpecificFlag",
                new Type[] { typeof(PlayableCharacters), typeof(CharacterSpecificGungeonFlags), typeof(bool) });
            MethodInfo register = AccessTools.Method(typeof(GameStatsManager), "RegisterStatChange",
                new Type[] { typeof(TrackedStats), typeof(float) });
            MethodInfo flagReplacement = AccessTools.Method(typeof(EtgMultiplayerPlugin), "SetStoryPastFlag");
            MethodInfo statReplacement = AccessTools.Method(typeof(EtgMultiplayerPlugin), "RegisterStoryPastStat");
            foreach (CodeInstruction instruction in original)
            {
                if (instruction.Calls(setFlag) || instruction.Calls(register))
                {
                    CodeInstruction call = new CodeInstruction(instruction);
                    call.opcode = OpCodes.Call;
                    call.operand = instruction.Calls(setFlag) ? flagReplacement : statReplacement;
                    yield return call;
                }
                else yield return instruction;
            }
        }

        /// <summary>
        /// The kind encodes the character: Guide 8, Soldier 7, Convict 6, Pilot 4, and any other
        /// character 9.
        /// </summary>
        public static void SetStoryPastFlag(GameStatsManager manager, PlayableCharacters character,
            CharacterSpecificGungeonFlags flag, bool value)
        {
            manager.SetCharacterSpecificFlag(character, flag, value);
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient) return;
            byte kind = character == PlayableCharacters.Guide ? (byte)8
                : character == PlayableCharacters.Soldier ? (byte)7
                : character == PlayableCharacters.Convict ? (byte)6
                : character == PlayableCharacters.Pilot ? (byte)4
                : (byte)9;
            plugin.PublishBossFlagProgress((int)flag, kind);
        }

        /// <summary>
        /// Same session-before-change check as RegisterSuperRushMeta, publishing fixed flag 50 with
        /// kind 5.
        /// </summary>
        public static void RegisterStoryPastStat(GameStatsManager manager, TrackedStats stat, float value)
        {
            bool inSession = manager.IsInSession;
            manager.RegisterStatChange(stat, value);
            EtgMultiplayerPlugin plugin = Instance;
            if (!inSession || plugin == null || !plugin.sessionStarted || plugin.IsClient) return;
            plugin.PublishBossFlagProgress(50, 5);
        }

        /// <summary>
        /// Redirects PlatformInterface.AchievementUnlock calls to
        /// UnlockSharedJammedBossAchievement.
        /// </summary>
        public static IEnumerable<CodeInstruction> JammedBossAchievementTranspiler(IEnumerable<CodeInstruction> original)
        {
            MethodInfo unlock = AccessTools.Method(typeof(PlatformInterface), "AchievementUnlock");
            MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin), "UnlockSharedJammedBossAchievement");
            foreach (CodeInstruction instruction in original)
            {
                if (instruction.Calls(unlock))
                {
                    CodeInstruction call = new CodeInstruction(instruction);
                    call.opcode = OpCodes.Call;
                    call.operand = replacement;
                    yield return call;
                }
                else yield return instruction;
            }
        }

        /// <summary>
        /// The platform unlock always runs. Only the two shared achievement values then publish
        /// anything; other achievements pass through silently.
        /// </summary>
        public static void UnlockSharedJammedBossAchievement(PlatformInterface platform,
            Achievement achievement, int playerIndex)
        {
            platform.AchievementUnlock(achievement, playerIndex);
            if (achievement == SharedJammedBossAchievement)
                PublishSharedBossProgress(JammedBossRushFlag, null);
            else if (achievement == SharedJammedAchievement)
                PublishSharedBossProgress(GungeonFlags.NONE, achievement);
        }

        /// <summary>
        /// Each call gets the next event id for this run, even when no peer qualifies. Every
        /// eligible peer gets its own 20-byte packet because bytes 12 to 15 carry that peer's
        /// originBinding. Layout: bytes 0 to 3 Magic, byte 4 fixed at 233, byte 5 kind, byte 6 left
        /// zero, byte 7 WireRevision, bytes 8 to 11 event id, bytes 12 to 15 binding, bytes
        /// 16 to 19 flag. BitConverter writes in machine byte order.
        /// </summary>
        private void PublishBossFlagProgress(int flag, byte kind)
        {
            // The run is refreshed before the counter is bumped, so an event in a new run starts
            // at 1 and never joins the old run's pending set.
            RefreshBossFlagProgressRun();
            uint eventId = ++bossFlagProgressEvent;
            Dictionary<PeerHandle, BossFlagProgressRecipient> dictionary =
                new Dictionary<PeerHandle, BossFlagProgressRecipient>();
            foreach (KeyValuePair<PeerHandle, Peer> peer in peers)
            {
                // Peers without an assigned slot above 0, with lastRx at 8 or more, or that are
                // not sendable get no packet, though the event id is still used up.
                if (peer.Value.assignedSlot <= 0 || peer.Value.lastRx >= 8f
                    || !PeerSendable(peer.Key)) continue;
                byte[] packet = new byte[20];
                Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
                packet[4] = 233;
                packet[5] = kind;
                packet[7] = WireRevision;
                Array.Copy(BitConverter.GetBytes(eventId), 0, packet, 8, 4);
                Array.Copy(BitConverter.GetBytes(peer.Value.originBinding),
                    0, packet, 12, 4);
                Array.Copy(BitConverter.GetBytes(flag), 0, packet, 16, 4);
                // Each recipient keeps its own packet and binding, with its next send due 0.35
                // unscaled seconds from now.
                dictionary.Add(peer.Key, new BossFlagProgressRecipient {
                    binding = peer.Value.originBinding, packet = packet,
                    nextSend = Time.unscaledTime + 0.35f });
                SendWorldPacket(packet, peer.Key);
            }
            // Events that reached no peer are not tracked as pending.
            if (dictionary.Count > 0) pendingBossFlagProgress.Add(eventId, dictionary);
        }

        private static bool BossFlagProgressPacketValid(byte[] data)
        {
            // Wraps the whole array in a PacketSlice and applies the slice-based validity check.
            return BossFlagProgressPacketValidSlice(new PacketSlice(data));
        }
    }
}
