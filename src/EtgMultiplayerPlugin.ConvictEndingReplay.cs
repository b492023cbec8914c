/*
 * Keeps the coin counter and its sprite visible while ConsumablesHudShouldShow holds, and puts
 * back their earlier visibility when it stops holding. On a client it also replays the game's
 * convict-past ending coroutine locally. A lease records the pause and camera state before the
 * replay, a driver steps the native enumerator, and ObserveConvictEnding notes which players,
 * camera, freeze and credits state the routine took over. Harmony prefixes refuse stat and flag
 * writes while convictEndingMoveNextDepth is nonzero. Finishing either asks for client victory or
 * restores what was taken. Last, it replaces CoopPastController.Start with a reset of the
 * free-for-all duel state.
 */
using BepInEx;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Harmony postfix on the HUD consumables update. It does nothing until the plugin Instance
    /// exists, and then defers all work to the instance.
    /// </summary>
    public static void ConsumablesHudPostfix(GameUIRoot __instance, PlayerConsumables playerConsumables) {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null) return;
        plugin.TickConsumablesHud(__instance);
    }

    /// <summary>
    /// Runs once per HUD update and either forces the coin display on or puts it back to the
    /// visibility captured at the first call of the session.
    /// </summary>
    void TickConsumablesHud(GameUIRoot ui) {
        if (ui == null) return;
        dfLabel coinLabel = ui.p_playerCoinLabel;
        if (coinLabel == null) return;
        dfSprite coinSprite = consumablesHudCachedSprite;
        // The sprite is looked up again when the HUD hands back a different label object, or when
        // the cached sprite is gone. A destroyed Unity object also compares equal to null here.
        if (consumablesHudCachedLabel != coinLabel || coinSprite == null) {
            coinSprite = null;
            try {
                if (coinLabel.Parent != null) {
                    coinSprite = coinLabel.Parent.GetComponentInChildren<dfSprite>();
                }
            } catch (Exception) { }
            consumablesHudCachedLabel = coinLabel;
            consumablesHudCachedSprite = coinSprite;
        }
        // The baseline is taken only once per session, until ResetConsumablesHudSession clears the
        // flag, so later forced visibility is never mistaken for the original state.
        if (!consumablesHudCached) {
            consumablesHudCoinLabelVisible = coinLabel.IsVisible;
            // A missing sprite counts as visible, so the restore branch never tries to hide
            // something that isn't there.
            consumablesHudCoinSpriteVisible = coinSprite == null || coinSprite.IsVisible;
            consumablesHudCached = true;
        }

        bool shouldShow = ConsumablesHudShouldShow();
        if (shouldShow) {
            GameManager.LevelOverrideState scope = GameManager.Instance.CurrentLevelOverrideState;
            // Logs only when the level override state changes, not on every frame in which the
            // display is forced on.
            if (consumablesHudLastState != scope) {
                consumablesHudLastState = scope;
                LogBoth("Consumables HUD scope -> " + scope + " (sessionStarted=" + sessionStarted + " epoch=" + sessionEpoch + " floor=" + myFloor + ")");
            }
            consumablesHudActedFrames++;
            // Visibility is written only when it differs, so consumablesHudWrites counts real
            // changes rather than frames.
            if (!coinLabel.IsVisible) {
                coinLabel.IsVisible = true;
                consumablesHudWrites++;
            }
            if (coinSprite != null && !coinSprite.IsVisible) {
                coinSprite.IsVisible = true;
                consumablesHudWrites++;
            }
        } else {
            consumablesHudIdleFrames++;
            // The restore writes only where the current value differs from the captured baseline,
            // which leaves a display the game already hid untouched.
            if (consumablesHudCached && coinLabel.IsVisible != consumablesHudCoinLabelVisible) {
                coinLabel.IsVisible = consumablesHudCoinLabelVisible;
                consumablesHudRestores++;
            }
            if (consumablesHudCached && coinSprite != null && coinSprite.IsVisible != consumablesHudCoinSpriteVisible) {
                coinSprite.IsVisible = consumablesHudCoinSpriteVisible;
                consumablesHudRestores++;
            }
        }
    }

    /// <summary>
    /// Clearing consumablesHudCached makes the next tick take a fresh visibility baseline. Dropping
    /// the cached label and sprite forces them to be looked up again.
    /// </summary>
    void ResetConsumablesHudSession() {
        consumablesHudCached = false;
        consumablesHudCachedLabel = null;
        consumablesHudCachedSprite = null;
        consumablesHudActedFrames = 0;
        consumablesHudIdleFrames = 0;
    }

    // ---------- Canonical convict-past ending fidelity ----------
    void InstallConvictReplayHooks(Harmony harmony) {
        // Installation is all-or-nothing for the ending method. A missing OnBossKilled or ending
        // routine throws before any patch is applied, and convictReplayHooksInstalled is set only
        // after all four patches.
        MethodInfo bossFinalStart = AccessTools.Method(typeof(ConvictPastController), "OnBossKilled");
        if (bossFinalStart == null || ConvictEndingRoutine == null) throw new MissingMethodException("ConvictPastController.OnBossKilled/HandleBossKilled");
        harmony.Patch(bossFinalStart, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ConvictClientEndingPrefix"));
        harmony.Patch(AccessTools.Method(typeof(GameStatsManager), "SetFlag", new Type[] { typeof(GungeonFlags), typeof(bool) }),
            new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ConvictClientFlagWritePrefix"));
        harmony.Patch(AccessTools.Method(typeof(GameStatsManager), "SetCharacterSpecificFlag", new Type[] { typeof(PlayableCharacters), typeof(CharacterSpecificGungeonFlags), typeof(bool) }),
            new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ConvictClientCharacterFlagWritePrefix"));
        harmony.Patch(AccessTools.Method(typeof(GameStatsManager), "RegisterStatChange", new Type[] { typeof(TrackedStats), typeof(float) }),
            new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ConvictClientStatWritePrefix"));
        convictReplayHooksInstalled = true;
    }

    // HandleBossKilled owns native boss death, the linked movie, and ending flags.
    // A known client stops before it; only the replay's bounded authority window passes.
    public static bool ConvictClientEndingPrefix(ConvictPastController __instance) {
        EtgMultiplayerPlugin plugin = Instance;
        // Host, single-player and null controller calls run the original method unchanged.
        if (plugin == null || !plugin.IsClient || __instance == null) return true;
        // Inside the replay window the call is skipped silently. Outside it, the skip is counted
        // and logged as a refusal, so a client never runs the native boss-killed path.
        if (plugin.convictEndingMoveNextDepth != 0 && plugin.convictEndingReplay != null) return false;
        plugin.convictEndingRefusals++;
        plugin.LogBoth("convict client ending refused: persistent Past state is host owned; refusals=" + plugin.convictEndingRefusals);
        return false;
    }

    /// <summary>
    /// True only while a client is inside a driver step of a live replay lease.
    /// AdvanceConvictEnding opens that window by setting the depth to 1 and closes it in a finally
    /// block.
    /// </summary>
    bool ConvictAuthorityWriteActive { get { return IsClient && convictEndingMoveNextDepth != 0 && convictEndingReplay != null; } }

    void NoteConvictAuthorityWrite(string name) {
        convictEndingAuthorityWritesBlocked++;
        LogBoth("convict client ending authority write blocked: " + name + " writes=" + convictEndingAuthorityWritesBlocked);
    }

    /// <summary>
    /// Returning false skips GameStatsManager.SetFlag, so a flag set by the replayed ending never
    /// reaches local persistence. Outside the window the write goes through.
    /// </summary>
    public static bool ConvictClientFlagWritePrefix(GungeonFlags flag) {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.ConvictAuthorityWriteActive) return true;
        plugin.NoteConvictAuthorityWrite("SetFlag:" + flag);
        return false;
    }

    /// <summary>
    /// Same guard for character-specific flags. The log records both the character and the flag
    /// being refused.
    /// </summary>
    public static bool ConvictClientCharacterFlagWritePrefix(PlayableCharacters character, CharacterSpecificGungeonFlags flag) {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.ConvictAuthorityWriteActive) return true;
        plugin.NoteConvictAuthorityWrite("SetCharacterSpecificFlag:" + character + ":" + flag);
        return false;
    }

    /// <summary>
    /// Same guard for tracked stat changes. The amount isn't taken, only the stat's name for the
    /// log.
    /// </summary>
    public static bool ConvictClientStatWritePrefix(TrackedStats stat) {
        EtgMultiplayerPlugin plugin = Instance;
        if (plugin == null || !plugin.ConvictAuthorityWriteActive) return true;
        plugin.NoteConvictAuthorityWrite("RegisterStatChange:" + stat);
        return false;
    }

    /// <summary>
    /// Client-only setup of a boss death replay. It throws if called on the host or before the
    /// write guard is installed, so the replay can never write persistent state unguarded.
    /// </summary>
    void ReplayConvictDeathShow(AIActor actor, Component controller, int token) {
        if (!IsClient) throw new InvalidOperationException("Convict replay is a client replica path");
        if (!convictReplayHooksInstalled) throw new InvalidOperationException("Convict client ending authority guard is not installed");
        // Takes the native OnBossDeath handler off the pre-death event. A delegate built from the
        // same target and method compares equal, so the removal matches the one the controller
        // added.
        if (actor != null && actor.healthHaver != null) {
            MethodInfo deathMethod = AccessTools.Method(typeof(BossFinalConvictDeathController), "OnBossDeath");
            if (deathMethod != null)
                actor.healthHaver.OnPreDeath -= (Action<Vector2>)Delegate.CreateDelegate(typeof(Action<Vector2>), controller, deathMethod);
        }
        EnemyDeathPlayback playback = new EnemyDeathPlayback();
        playback.body = actor.gameObject;
        playback.routine = ReplayConvictDeathShowRoutine(actor, controller, token);
        // The playback is stored under the network token before the coroutine starts, so other
        // code can find it by token while it runs.
        activeEnemyDeaths.Add(token, playback);
        StartCoroutine(playback.routine);
    }

    /// <summary>
    /// Starts at most one ending replay. It stays silent once a replay was aborted, once victory
    /// settlement was requested, or while a lease already exists.
    /// </summary>
    void StartConvictEndingReplay(ConvictPastController controller, Vector3 bossPosition) {
        if (!IsClient || clientEndingReplayAborted || victorySettlementRequested || controller == null || convictEndingReplay != null) return;
        if (ConvictEndingRoutine == null) throw new MissingMethodException("ConvictPastController.HandleBossKilled");
        ConvictEndingReplayLease lease = new ConvictEndingReplayLease();
        lease.Controller = controller;
        GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
        if (game != null) {
            // The pause and camera values are captured before the native routine can change them.
            // RestoreConvictEnding writes them back if the replay doesn't complete.
            lease.PreventPausing = game.PreventPausing;
            if (game.MainCameraController != null) {
                lease.CameraManual = game.MainCameraController.ManualControl;
                lease.CameraOverride = game.MainCameraController.OverridePosition;
            }
        }
        IEnumerator native; GameObject anchorObject;
        try {
            // The native routine takes a Transform for the boss, so a fresh object placed at the
            // reported boss position stands in for it. The lease owns it, and DestroyConvictAnchor
            // removes it.
            anchorObject = new GameObject("EtgmConvictBossAnchor");
            anchorObject.transform.position = bossPosition;
            lease.Anchor = anchorObject.transform;
            // Invoking the routine only builds the enumerator, so no ending code runs here. A
            // result that isn't an IEnumerator counts as a failed start.
            native = ConvictEndingRoutine.Invoke(controller, new object[] { anchorObject.transform }) as IEnumerator;
            if (native == null) throw new MissingMethodException("ConvictPastController.HandleBossKilled");
        } catch (Exception ex) {
            LogBoth("convict client native ending replay start failed: " + ex);
            return;
        }
        // The driver keeps stepping while the controller still exists, and takes time from
        // unscaled time and timeScale. A pending instruction counts as resumed only when the lease
        // flagged a resume for that exact object, and Coroutine instructions get their own
        // predicate.
        lease.Driver = new BossNativePresentationDriver(native,
            delegate() { return controller != null && controller.gameObject != null; },
            delegate() { return Time.unscaledTime; },
            delegate() { return Time.timeScale; },
            delegate(object instruction) { return lease.UnityResumed && object.ReferenceEquals(lease.ResumedInstruction, instruction); },
            180f, 900f,
            delegate(object instruction) { return instruction is Coroutine; });
        // The lease is published before the coroutine starts, so the write guards and
        // TickConvictReplays see it from the first step.
        convictEndingReplay = lease;
        convictEndingReplays++;
        lease.Coroutine = StartCoroutine(RunConvictEndingReplay(lease));
        LogBoth("convict client native ending replay started: writes=host-only replay=" + convictEndingReplays + " bossAnchor=" + bossPosition);
    }

    /// <summary>
    /// Runs one driver step inside the write-blocking window, then records what the step took over.
    /// </summary>
    bool AdvanceConvictEnding(ConvictEndingReplayLease lease) {
        convictEndingMoveNextDepth = 1;
        bool next;
        try { next = lease.Driver.Tick(); }
        finally { convictEndingMoveNextDepth = 0; }
        ObserveConvictEnding(lease);
        return next;
    }

    /// <summary>
    /// Turns a scaled WaitForSeconds into WaitForSecondsRealtime by reading its private m_Seconds
    /// field, so the wait still ends while timeScale is 0. For example, 2.5 s becomes a 2.5 s
    /// realtime wait, and 0 or less becomes null, which a Unity coroutine treats as one frame.
    /// Anything else passes through unchanged.
    /// </summary>
    static object ConvictUnscaledWait(object pending) {
        WaitForSeconds wait = pending as WaitForSeconds;
        if (wait == null) return pending;
        FieldInfo seconds = typeof(WaitForSeconds).GetField("m_Seconds", BindingFlags.Instance | BindingFlags.NonPublic);
        if (seconds == null) return pending;
        float value = (float)seconds.GetValue(wait);
        return value > 0f ? new WaitForSecondsRealtime(value) : null;
    }

    /// <summary>
    /// Each flag and list here only ever grows during a replay. The restore later undoes only what
    /// was seen taken, and leaves alone any state the routine never touched.
    /// </summary>
    void ObserveConvictEnding(ConvictEndingReplayLease lease) {
        GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
        if (Time.timeScale == 0f) lease.FreezeSeen = true;
        if (TimeTubeCreditsController.IsTimeTubing) lease.CreditsSeen = true;
        if (game == null) return;
        if (game.AllPlayers != null) {
            for (int i = 0; i < game.AllPlayers.Length; i++) {
                PlayerController owner = game.AllPlayers[i];
                if (owner == null) continue;
                // Players are recorded the first time they show up with no input or hidden, and
                // the Contains checks keep each player listed once.
                if (owner.CurrentInputState == PlayerInputState.NoInput && !lease.InputOwned.Contains(owner)) lease.InputOwned.Add(owner);
                if (!owner.IsVisible && !lease.VisibilityOwned.Contains(owner)) lease.VisibilityOwned.Add(owner);
            }
        }
        if (game.MainCameraController == null) return;
        CameraController camera = game.MainCameraController;
        // The camera counts as taken only when it is under manual control at a position other than
        // the override captured at start.
        if (camera.ManualControl && camera.OverridePosition != lease.CameraOverride) lease.CameraOwned = true;
    }

    void TickConvictReplays() {
        ConvictEndingReplayLease ending = convictEndingReplay;
        if (ending != null && !ending.Finished && ending.Driver != null) {
            // The progress log is throttled to one line every 15 seconds of unscaled time, so a
            // freeze with timeScale 0 doesn't stop it.
            if (Time.unscaledTime >= convictReplayProbeAt) {
                convictReplayProbeAt = Time.unscaledTime + 15f;
                ConvictPastController past = ending.Controller;
                LogBoth("convict client ending replay progress: steps=" + ending.Driver.Steps + " pending=" + (ending.Driver.Current == null ? "null" : ending.Driver.Current.GetType().Name)
                    + " timeScale=" + Time.timeScale.ToString("0.00") + " carClip=" + ConvictCarClip(past) + " carX=" + ConvictCarX(past) + " baldoClip=" + ConvictBaldoClip(past)
                    + " cameraManual=" + (GameManager.HasInstance && GameManager.Instance.MainCameraController != null && GameManager.Instance.MainCameraController.ManualControl));
            }
            ObserveConvictEnding(ending);
            // A step that returns false ends the replay with whatever exit reason the driver
            // recorded.
            if (!ending.Driver.Tick(false)) FinishConvictEndingReplay(ending, ending.Driver.Result);
        }
    }

    /// <summary>
    /// This and the next two helpers return "-" for any missing link and "err" if reading throws,
    /// so building the progress log can never break the replay tick.
    /// </summary>
    static string ConvictCarClip(ConvictPastController past) {
        try { return past == null || past.Car == null || past.Car.CurrentClip == null ? "-" : past.Car.CurrentClip.name; } catch (Exception) { return "err"; }
    }

    static string ConvictCarX(ConvictPastController past) {
        try { return past == null || past.Car == null || past.Car.transform == null ? "-" : past.Car.transform.position.x.ToString("0.0"); } catch (Exception) { return "err"; }
    }

    static string ConvictBaldoClip(ConvictPastController past) {
        try {
            return past == null || past.BaldoBossTalkDoer == null || past.BaldoBossTalkDoer.aiAnimator == null || past.BaldoBossTalkDoer.aiAnimator.spriteAnimator == null || past.BaldoBossTalkDoer.aiAnimator.spriteAnimator.CurrentClip == null
                ? "-" : past.BaldoBossTalkDoer.aiAnimator.spriteAnimator.CurrentClip.name;
        } catch (Exception) { return "err"; }
    }

    /// <summary>
    /// Idempotent through lease.Finished. Either outcome asks for client victory, because the host
    /// still owns settlement.
    /// </summary>
    void FinishConvictEndingReplay(ConvictEndingReplayLease lease, BossNativePresentationDriver.Exit exit) {
        if (lease == null || lease.Finished) return;
        lease.Finished = true;
        convictEndingMoveNextDepth = 0;
        DestroyConvictAnchor(lease);
        // Completion needs both a normal driver exit and NativeVictoryReached. A routine that ran
        // out without reaching victory is handled as an abort.
        bool completed = exit == BossNativePresentationDriver.Exit.Completed && lease.NativeVictoryReached;
        if (completed) {
            // The host owns the Past file, credits, warp, and victory action. The guard above
            // means the native Credits line could not write local persistence during replay.
            TryCompleteClientVictory();
        } else {
            // Only on abort is the lease dropped and the local state restored. A completed lease
            // stays in place until ClearConvictReplays restores it.
            if (convictEndingReplay == lease) convictEndingReplay = null;
            convictEndingAborted++;
            RestoreConvictEnding(lease);
            // A stalled native credits replay cannot be safely resumed.
            clientEndingReplayAborted = true;
            TryCompleteClientVictory();
        }
        LogBoth("convict client native ending replay finished: exit=" + exit + " steps=" + lease.Driver.Steps + " settlement=" + (victorySettlementRequested ? 1 : 0) + " blockedWrites=" + convictEndingAuthorityWritesBlocked + " completed=" + convictEndingCompleted + " aborted=" + convictEndingAborted + (lease.Driver.Error == null ? "" : " error=" + lease.Driver.Error.Message));
    }

    /// <summary>
    /// Destroy failures are swallowed, and the reference is always cleared, so a second call does
    /// nothing.
    /// </summary>
    static void DestroyConvictAnchor(ConvictEndingReplayLease lease) {
        if (lease == null || lease.Anchor == null) return;
        try { UnityEngine.Object.Destroy(lease.Anchor.gameObject); } catch (Exception) { }
        lease.Anchor = null;
    }

    void RestoreConvictEnding(ConvictEndingReplayLease lease) {
        // Nothing is restored once settlement is pending or final, because from then on that state
        // belongs to settlement.
        if (settlementPending || settlementFinalized) return;
        // Credits inputs may go to zero; local world/player services must still resume.
        try {
            if (lease.Controller != null && lease.Controller.gameObject != null)
                BraveTime.ClearMultiplier(lease.Controller.gameObject);
        } catch (Exception ex) { LogBoth("convict ending time-scale restore failed: " + ex.Message); }
        GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
        if (game == null) return;
        if (game.AllPlayers != null) {
            for (int i = 0; i < game.AllPlayers.Length; i++) {
                PlayerController owner = game.AllPlayers[i];
                if (owner == null) continue;
                // The "past" and "time tube" input overrides are cleared for every player, whether
                // or not this lease saw them.
                owner.ClearInputOverride("past");
                owner.ClearInputOverride("time tube");
            }
        }
        for (int i = 0; i < lease.InputOwned.Count; i++) {
            PlayerController owner = lease.InputOwned[i];
            if (owner == null) continue;
            // Input goes back to AllInput only for players recorded as taken and still in NoInput.
            // The dodge roll is stopped for every recorded player.
            if (owner.CurrentInputState == PlayerInputState.NoInput) owner.CurrentInputState = PlayerInputState.AllInput;
            owner.ForceStopDodgeRoll();
        }
        for (int i = 0; i < lease.VisibilityOwned.Count; i++) {
            PlayerController owner = lease.VisibilityOwned[i];
            if (owner != null && !owner.IsVisible) owner.IsVisible = true;
        }
        if (game.MainCameraController != null && lease.CameraOwned) {
            // Player tracking is resumed only when the camera wasn't under manual control before
            // the replay. The captured override and manual mode are then written back.
            if (!lease.CameraManual) game.MainCameraController.StartTrackingPlayer();
            game.MainCameraController.OverridePosition = lease.CameraOverride;
            game.MainCameraController.SetManualControl(lease.CameraManual, false);
        }
        // The pause setting and the time-tube flag are reset only if credits were seen running.
        // Otherwise the values captured at start would overwrite state the ending never changed.
        if (lease.CreditsSeen) {
            game.PreventPausing = lease.PreventPausing;
            TimeTubeCreditsController.IsTimeTubing = false;
        }
        if (lease.FreezeSeen && Pixelator.Instance != null) Pixelator.Instance.ClearFreezeFrame();
    }

    /// <summary>
    /// Used to tear down at session end. The depth is zeroed first, so no write guard stays active
    /// even with no lease.
    /// </summary>
    void ClearConvictReplays() {
        convictEndingMoveNextDepth = 0;
        ConvictEndingReplayLease ending = convictEndingReplay;
        if (ending == null) return;
        if (ending.Finished) {
            RestoreConvictEnding(ending);
            convictEndingReplay = null;
            return;
        }
        // The order matters: the driver is aborted and the coroutine stopped before finishing, so
        // no further step runs after the restore.
        ending.Driver.Abort();
        if (ending.Coroutine != null) StopCoroutine(ending.Coroutine);
        FinishConvictEndingReplay(ending, BossNativePresentationDriver.Exit.Aborted);
        convictEndingReplay = null;
        // Finish has just set the aborted flag. Clearing it afterwards lets a later session start
        // a new replay.
        clientEndingReplayAborted = false;
    }

    /// <summary>
    /// Only ever sets suppressed to true, never false, so a suppression decided earlier in the same
    /// call chain survives.
    /// </summary>
    void CheckNumberTwoDuelSuppression(ref bool suppressed) {
        if (CoopPastDuelRules.ShouldSuppressNumberTwoTeamWipe(CoopPastDuelActive())) suppressed = true;
    }

    // ---------- Native FFA co-op-past duel ----------
    void InstallCoopPastDuelHooks(Harmony harmony) {
        // Unlike the convict hooks, each duel hook is optional. A method that isn't found is
        // skipped without an error, and the other hooks are still installed.
        MethodInfo start = AccessTools.Method(typeof(CoopPastController), "Start");
        if (start != null) harmony.Patch(start, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CoopPastDuelStartPrefix"));
        MethodInfo dealDamage = AccessTools.Method(typeof(Gun), "DealDamageToEnemiesInArc");
        if (dealDamage != null) harmony.Patch(dealDamage, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CoopPastDuelSwordArcPostfix"));
        MethodInfo beamFrame = AccessTools.Method(typeof(BasicBeamController), "FrameUpdate");
        if (beamFrame != null) harmony.Patch(beamFrame, null, new HarmonyMethod(typeof(EtgMultiplayerPlugin), "CoopPastDuelBeamFramePostfix"));
    }

    /// <summary>
    /// Three checks in order: the game's co-op past flag, the dungeon scene named fs_coop (any
    /// case), and finally a controller captured by BeginCoopPastDuel.
    /// </summary>
    bool IsCoopPastScene()
    {
        if (GameManager.IsCoopPast) return true;
        if (!GameManager.HasInstance || GameManager.Instance == null) return false;
        Dungeon dungeon = GameManager.Instance.Dungeon;
        if (dungeon != null) {
            Scene scene = dungeon.gameObject.scene;
            string name = scene.name;
            if (!string.IsNullOrEmpty(name) && string.Equals(dungeon.gameObject.scene.name, "fs_coop", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return coopPastController != null;
    }

    bool CoopPastDuelActive() { return sessionStarted && (coopPastDuelActive || IsCoopPastScene()); }
    /// <summary>
    /// Phase 2 counts as fighting. Phases 3 and 4, or triggered credits, count as final dialogue or
    /// credits. Phases 1 through 3 give the duel the camera.
    /// </summary>
    bool CoopPastDuelFighting() { return coopPastDuelActive && coopPastDuelPhase == 2; }
    bool CoopPastDuelFinalDialogueOrCreditsActive() {
        if (!coopPastDuelActive) return false;
        return coopPastDuelPhase == 3 || coopPastDuelPhase == 4 || coopPastDuelCreditsTriggered;
    }
    bool CoopPastDuelOwnsCamera() { return coopPastDuelActive && (coopPastDuelPhase == 1 || coopPastDuelPhase == 2 || coopPastDuelPhase == 3); }
    /// <summary>
    /// The host always uses slot 0. A client uses its assigned slot.
    /// </summary>
    int CoopPastLocalSlot() { return IsClient ? mySlot : 0; }

    static void WriteLocalCoopPastArrivalFlags()
    {
        GameStatsManager stats = GameStatsManager.HasInstance ? GameStatsManager.Instance : null;
        if (stats == null) return;
        bool changed = false;
        // Each flag is set only when it is still unset, and the save runs only if one of them
        // changed, so repeated arrivals don't save again.
        if (!stats.GetFlag((GungeonFlags)PickupGrantJournalCapacity)) { stats.SetFlag((GungeonFlags)PickupGrantJournalCapacity, true); changed = true; }
        if (!stats.GetFlag((GungeonFlags)177000)) { stats.SetFlag((GungeonFlags)177000, true); changed = true; }
        if (changed) GameStatsManager.Save();
    }

    public static bool CoopPastDuelStartPrefix(CoopPastController __instance)
    {
        EtgMultiplayerPlugin plugin = Instance;
        // Outside a multiplayer session the native Start runs. Inside one it is replaced
        // completely by the duel setup.
        if (plugin == null || !plugin.sessionStarted) return true;
        plugin.BeginCoopPastDuel(__instance);
        return false;
    }

    void BeginCoopPastDuel(CoopPastController controller)
    {
        // The controller is kept so IsCoopPastScene still recognises the arena after the scene
        // checks stop matching.
        coopPastController = controller;
        coopPastDuelActive = true;
        coopPastDuelPhase = 0;
        coopPastDuelRound = 0; coopPastDuelAliveMask = 0; coopPastDuelParticipantMask = 0;
        coopPastDuelConnectedMask = 0; coopPastDuelSpectatorMask = 0; coopPastDuelOvertimeMask = 0; coopPastDuelFlags = 0;
        // A winner or spectate target of -1 means none has been chosen yet.
        coopPastDuelWinner = -1; coopPastDuelSpectateTarget = -1; coopPastDuelLocalSpectator = false;
        coopPastDuelLocalDead = false; coopPastDuelRewardsPublished = false; coopPastDuelCreditsTriggered = false;
        coopPastDuelWaitingSince = Time.unscaledTime; coopPastDuelStateResendAt = 0f; coopPastDuelDialogueStep = 0;
        coopPastDuelDialogueSpeaker = 255; coopPastDuelDialogueLineStartedAt = -1f;
        coopPastDuelActiveDialogueText = null; coopPastDuelTerminalCandidateActive = false; coopPastDuelTerminalDeadline = -1f;
        coopPastDuelTerminalBatchStartAliveMask = 0; coopPastDuelArenaReady = false;
        // The per-shot, per-hit and per-beam records are emptied, so a shot id or token left from
        // an earlier duel can't be matched against new hits.
        duelLocalProjectiles.Clear(); duelRemoteShotStates.Clear(); duelConsumedHits.Clear(); duelBlankTerminatedShots.Clear(); duelQueuedClientHits.Clear(); duelBatchHits.Clear(); duelBeamLastStepAt.Clear(); duelBeamStepCounter.Clear(); duelLastSwordSlashToken = null; duelLastSwordSlashShotId = 0;
        duelLockedParticipants.Clear(); duelAssignedSpawns.Clear();
        // The arrival flags go through the normal SetFlag path, and the convict write guard lets
        // them through because no ending replay window is active.
        WriteLocalCoopPastArrivalFlags();
        GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
        // Loadout cleanup and the input lock apply only to the local primary player, and only when
        // one exists.
        if (game != null && game.PrimaryPlayer != null) {
            ApplyCoopPastLoadoutAndCleanup(game.PrimaryPlayer);
            SetCoopPastDuelInputLock(game.PrimaryPlayer, true);
        }
        LogBoth("COOP-PAST-FFA: entered fs_coop (" + (IsClient ? "client s" + mySlot : "host") + ").");
    }
}
}
