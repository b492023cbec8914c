/*
 * Replays two boss presentations on clients and clears the related session state.
 * InstallGuideReplayHooks patches the Guide's ending, its dog beat and the GameStatsManager write
 * methods. While AdvanceGuideEnding ticks the native ending coroutine through a
 * BossNativePresentationDriver, guideEndingMoveNextDepth is 1 and those writes are dropped.
 * StartGuideEndingReplay snapshots pause and camera state into a lease, TickGuideReplays drives it
 * each frame, and FinishGuideEndingReplay either settles the victory or undoes what the replay
 * touched. For the Gatling Gull, a transpiler records on the host each phase the intro dispatches.
 * The client then rebuilds those phases on a hidden sprite animator that PumpGullIntroVoices
 * advances with unscaled time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Releases every remote banish, empties the three lookup tables, then releases the owned
        /// banish and resets the counter, so no entry survives a session reset.
        /// </summary>
        void ClearGripMasterBanish()
        {
            foreach (RemoteGripMasterBanish remote in remoteGripMasterBanishes.Values)
            {
                ReleaseGripMasterBanish(remote);
            }
            remoteGripMasterBanishes.Clear();
            closedGripMasterBanishes.Clear();
            gripMasterRoomResets.Clear();
            // The field is nulled before the release runs, so a throwing release is only logged
            // and never leaves the field pointing at a half-released banish.
            OwnedGripMasterBanish owned = ownedGripMasterBanish;
            ownedGripMasterBanish = null;
            if (owned != null)
            {
                try { ReleaseOwnedGripMasterBanish(owned); }
                catch (Exception ex) { LogBoth("GripMaster clear failed: " + ex.Message); }
            }
            nextGripMasterBanish = 0;
        }

        /// <summary>
        /// Throws MissingMethodException when the ending method, the ending routine or the dog
        /// method cannot be resolved, so a client never replays without the write guard. The flag
        /// is set only after every patch is applied, and ReplayGuideDeathShow refuses to run until
        /// it is set.
        /// </summary>
        void InstallGuideReplayHooks(Harmony harmony)
        {
            MethodInfo ending = AccessTools.Method(typeof(GuidePastController), "OnBossKilled");
            if (ending == null || GuideEndingRoutine == null)
                throw new MissingMethodException("GuidePastController.OnBossKilled/HandleBossKilled");
            harmony.Patch(ending, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GuideClientEndingPrefix"));
            harmony.Patch(AccessTools.Method(typeof(GameStatsManager), "SetFlag",
                new Type[] { typeof(GungeonFlags), typeof(bool) }), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GuideClientFlagWritePrefix"));
            harmony.Patch(AccessTools.Method(typeof(GameStatsManager), "SetCharacterSpecificFlag",
                new Type[] { typeof(PlayableCharacters), typeof(CharacterSpecificGungeonFlags), typeof(bool) }), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GuideClientCharacterFlagWritePrefix"));
            harmony.Patch(AccessTools.Method(typeof(GameStatsManager), "RegisterStatChange",
                new Type[] { typeof(TrackedStats), typeof(float) }), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GuideClientStatWritePrefix"));
            MethodInfo dog = AccessTools.Method(typeof(GuidePastController), "HandleDogGoingNuts");
            if (dog == null) throw new MissingMethodException("GuidePastController.HandleDogGoingNuts");
            harmony.Patch(dog, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "GuideClientDogPrefix"));
            guideReplayHooksInstalled = true;
        }

        /// <summary>
        /// On the host, or before the plugin exists, the native ending runs. On a client it never
        /// runs directly; the ending is only driven by the replay lease.
        /// </summary>
        public static bool GuideClientEndingPrefix(GuidePastController __instance)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.IsClient) return true;
            // A call made from inside a driver tick is swallowed silently, while any other client
            // call is counted and logged as a refusal.
            if (p.guideEndingMoveNextDepth != 0 && p.guideEndingReplay != null) return false;
            p.guideEndingRefusals++;
            p.LogBoth("guide client ending refused: persistent Past state is host owned; refusals=" + p.guideEndingRefusals);
            return false;
        }

        /// <summary>
        /// On a client the native dog coroutine runs only when a dog with a behavior speculator is
        /// found. Otherwise __result is replaced with an empty coroutine, so the caller still
        /// receives a valid IEnumerator.
        /// </summary>
        public static bool GuideClientDogPrefix(GuidePastController __instance, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.IsClient) return true;
            if (GuideDogAvailable(__instance)) {
                p.guideClientLocalDogs++;
                p.LogBoth("guide client dog beat runs locally: local companion present count=" + p.guideClientLocalDogs);
                return true;
            }
            p.guideClientDogSkips++;
            p.LogBoth("guide client dog beat skipped: no local companion dog; companion wire owns its motion, skips=" + p.guideClientDogSkips);
            __result = GuideClientDogSkipped();
            return false;
        }

        /// <summary>
        /// Yields nothing, so a coroutine started from it finishes at once.
        /// </summary>
        static IEnumerator GuideClientDogSkipped()
        {
            yield break;
        }

        /// <summary>
        /// Reads the controller's dog field by reflection, falling back to the player's first
        /// companion. Reflection failures or a missing speculator report false, which selects the
        /// skip path.
        /// </summary>
        static bool GuideDogAvailable(GuidePastController controller)
        {
            if (controller == null) return false;
            try {
                AIActor dog = GuideDogField == null ? null : GuideDogField.GetValue(controller) as AIActor;
                if (dog == null && GuidePlayerField != null) {
                    PlayerController player = GuidePlayerField.GetValue(controller) as PlayerController;
                    if (player != null && player.companions != null && player.companions.Count > 0) dog = player.companions[0];
                }
                return dog != null && dog.behaviorSpeculator != null;
            } catch (Exception) { return false; }
        }

        /// <summary>
        /// True only while AdvanceGuideEnding is inside Driver.Tick on a client with a live lease.
        /// Outside that window the three write prefixes let writes through.
        /// </summary>
        bool GuideAuthorityWriteActive { get { return IsClient && guideEndingMoveNextDepth != 0 && guideEndingReplay != null; } }

        void NoteGuideAuthorityWrite(string name)
        {
            guideEndingAuthorityWritesBlocked++;
            LogBoth("guide client ending authority write blocked: " + name + " writes=" + guideEndingAuthorityWritesBlocked);
        }

        /// <summary>
        /// Drops a GameStatsManager flag write made by the replayed ending and counts it. The two
        /// prefixes below follow the same rule for character flags and stats.
        /// </summary>
        public static bool GuideClientFlagWritePrefix(GungeonFlags flag)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.GuideAuthorityWriteActive) return true;
            p.NoteGuideAuthorityWrite("SetFlag:" + flag);
            return false;
        }

        public static bool GuideClientCharacterFlagWritePrefix(PlayableCharacters character, CharacterSpecificGungeonFlags flag)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.GuideAuthorityWriteActive) return true;
            p.NoteGuideAuthorityWrite("SetCharacterSpecificFlag:" + character + ":" + flag);
            return false;
        }

        public static bool GuideClientStatWritePrefix(TrackedStats stat)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.GuideAuthorityWriteActive) return true;
            p.NoteGuideAuthorityWrite("RegisterStatChange:" + stat);
            return false;
        }

        /// <summary>
        /// Host-only. For a living Guide boss in the Normal state, whose intro component reports
        /// its intro has stopped running, this turns the actor visible and collidable again if it
        /// is still gone or non-colliding. An actor with no intro component counts as unfinished
        /// and is left alone.
        /// </summary>
        void RevealGuideCombatActor(AIActor actor)
        {
            if (IsClient || !sessionStarted || actor == null || actor.GetComponent<BossFinalGuideDeathController>() == null ||
                actor.healthHaver == null || actor.healthHaver.IsDead || actor.State != AIActor.ActorState.Normal ||
                actor.specRigidbody == null) return;
            GenericIntroDoer intro = actor.GetComponent<GenericIntroDoer>();
            bool introFinished = intro != null && BossIntroRunning != null && !(bool)BossIntroRunning.GetValue(intro);
            if (!introFinished) return;
            bool hidden = actor.IsGone || !actor.specRigidbody.CollideWithOthers;
            if (!hidden) return;
            actor.IsGone = false;
            actor.specRigidbody.CollideWithOthers = true;
            guideCombatReveals++;
            LogBoth("guide combat revealed after native intro: gone=0 collide=1 reveals=" + guideCombatReveals);
        }

        /// <summary>
        /// Client-only, and only after the write guard is installed.
        /// </summary>
        void ReplayGuideDeathShow(AIActor actor, Component controller, int token)
        {
            if (!IsClient) throw new InvalidOperationException("Guide replay is a client replica path");
            if (!guideReplayHooksInstalled) throw new InvalidOperationException("Guide client ending authority guard is not installed");
            if (actor != null && actor.healthHaver != null) {
                MethodInfo deathHook = AccessTools.Method(typeof(BossFinalGuideDeathController), "OnBossDeath");
                // A delegate built from the same target and method compares equal, so this removes
                // the controller's own OnBossDeath handler. That keeps the native death logic from
                // running beside the replay.
                if (deathHook != null) actor.healthHaver.OnPreDeath -= (Action<Vector2>)Delegate.CreateDelegate(typeof(Action<Vector2>), controller, deathHook);
            }
            EnemyDeathPlayback playback = new EnemyDeathPlayback {
                body = actor.gameObject,
                routine = ReplayGuideDeathShowRoutine(actor, controller, token)
            };
            // The playback is keyed by the host's token, so other death-playback code can find and
            // stop it.
            activeEnemyDeaths.Add(token, playback);
            StartCoroutine(playback.routine);
        }

        /// <summary>
        /// Only one lease exists at a time. No replay starts after an abort or once victory
        /// settlement has been requested.
        /// </summary>
        void StartGuideEndingReplay(GuidePastController controller)
        {
            if (!IsClient || clientEndingReplayAborted || victorySettlementRequested || controller == null || guideEndingReplay != null) return;
            if (GuideEndingRoutine == null) throw new MissingMethodException("GuidePastController.HandleBossKilled");
            GuideEndingReplayLease lease = new GuideEndingReplayLease { Controller = controller };
            GameManager manager = GameManager.Instance;
            // Pause and camera values are snapshotted here so RestoreGuideEnding can put back
            // exactly what existed before the replay.
            if (manager != null) {
                lease.PreventPausing = manager.PreventPausing;
                if (manager.MainCameraController != null) {
                    lease.CameraManual = manager.MainCameraController.ManualControl;
                    lease.CameraOverride = manager.MainCameraController.OverridePosition;
                }
            }
            IEnumerator routine;
            try {
                // Invoking the native routine only builds the iterator. If that fails, the error
                // is logged and no lease is published, so a later call may try again.
                routine = GuideEndingRoutine.Invoke(controller, null) as IEnumerator;
                if (routine == null) throw new MissingMethodException("GuidePastController.HandleBossKilled");
            } catch (Exception ex) {
                LogBoth("guide client native ending replay start failed: " + ex);
                return;
            }
            // The driver stops early once the controller's GameObject is gone. It reads unscaled
            // time and the current time scale, and it treats a yielded Coroutine as finished only
            // after Unity has resumed on that exact instruction.
            lease.Driver = new BossNativePresentationDriver(routine, delegate {
                return controller != null && controller.gameObject != null;
            }, delegate { return Time.unscaledTime; }, delegate { return Time.timeScale; },
            delegate(object instruction) { return lease.UnityResumed && object.ReferenceEquals(lease.ResumedInstruction, instruction); },
            180f, 900f, delegate(object instruction) { return instruction is Coroutine; });
            // Published before the coroutine starts, so the prefixes and GuideAuthorityWriteActive
            // already see the lease on its first step.
            guideEndingReplay = lease;
            guideEndingReplays++;
            lease.Coroutine = StartCoroutine(RunGuideEndingReplay(lease));
            LogBoth("guide client native ending replay started: writes=host-only replay=" + guideEndingReplays);
        }

        /// <summary>
        /// Opens the write-blocking window for exactly one driver tick. The finally block closes
        /// the window even when the native code throws, so later host-independent writes are not
        /// dropped.
        /// </summary>
        bool AdvanceGuideEnding(GuideEndingReplayLease lease)
        {
            guideEndingMoveNextDepth = 1;
            bool result;
            try { result = lease.Driver.Tick(); }
            finally { guideEndingMoveNextDepth = 0; }
            ObserveGuideEnding(lease);
            return result;
        }

        /// <summary>
        /// Turns a scaled WaitForSeconds into a real-time wait by reading its private m_Seconds
        /// field, so freezes with timeScale 0 do not stall the replay. For example,
        /// WaitForSeconds(1.5) becomes WaitForSecondsRealtime(1.5), and WaitForSeconds(0) becomes
        /// null, which resumes next frame. Any other instruction is passed through unchanged.
        /// </summary>
        static object GuideUnscaledWait(object pending)
        {
            WaitForSeconds wait = pending as WaitForSeconds;
            if (wait == null) return pending;
            FieldInfo field = typeof(WaitForSeconds).GetField("m_Seconds",
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (field == null) return pending;
            float seconds = (float)field.GetValue(wait);
            return seconds > 0f ? (object)new WaitForSecondsRealtime(seconds) : null;
        }

        /// <summary>
        /// Each flag only latches on and is never cleared here, so RestoreGuideEnding undoes only
        /// the effects the replay was seen to cause: a time freeze, the credits tube, or camera
        /// control.
        /// </summary>
        void ObserveGuideEnding(GuideEndingReplayLease lease)
        {
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (Time.timeScale == 0f) lease.FreezeSeen = true;
            if (TimeTubeCreditsController.IsTimeTubing) lease.CreditsSeen = true;
            if (manager == null || manager.MainCameraController == null) return;
            CameraController camera = manager.MainCameraController;
            // The camera counts as taken only if it is manual and its override differs from the
            // snapshot, so a camera that was already manual at the start is not reset.
            if (camera.ManualControl && camera.OverridePosition != lease.CameraOverride) lease.CameraOwned = true;
        }

        void TickGuideReplays()
        {
            GuideEndingReplayLease lease = guideEndingReplay;
            if (lease == null || lease.Finished || lease.Driver == null) return;
            ObserveGuideEnding(lease);
            // Tick(false) returning false means the driver has stopped. Its Result decides between
            // completion and abort.
            if (!lease.Driver.Tick(false)) FinishGuideEndingReplay(lease, lease.Driver.Result);
        }

        void FinishGuideEndingReplay(GuideEndingReplayLease lease, BossNativePresentationDriver.Exit exit)
        {
            // Idempotent: a second call for the same lease does nothing.
            if (lease == null || lease.Finished) return;
            lease.Finished = true;
            guideEndingMoveNextDepth = 0;
            // Success needs both a normal driver exit and the native victory point having been
            // reached. A completed run keeps its finished lease, and ClearGuideReplays restores it
            // later.
            bool completed = exit == BossNativePresentationDriver.Exit.Completed && lease.NativeVictoryReached;
            if (completed) {
                TryCompleteClientVictory();
            } else {
                if (guideEndingReplay == lease) guideEndingReplay = null;
                ++guideEndingAborted;
                RestoreGuideEnding(lease);
                // Setting this flag blocks StartGuideEndingReplay from retrying. Victory is still
                // attempted so the client can settle without the replay.
                clientEndingReplayAborted = true;
                TryCompleteClientVictory();
            }
            LogBoth("guide client native ending replay finished: exit=" + exit + " steps=" +
                lease.Driver.Steps + " settlement=" + (victorySettlementRequested ? 1 : 0) +
                " blockedWrites=" + guideEndingAuthorityWritesBlocked + " completed=" +
                guideEndingCompleted + " aborted=" + guideEndingAborted +
                (lease.Driver.Error == null ? "" : " error=" + lease.Driver.Error.Message));
        }

        /// <summary>
        /// Does nothing once settlement is pending or final, so the ending's own state is not torn
        /// down under it. Otherwise it clears the controller's time multiplier and both input
        /// overrides on every player, then restores the camera, credits and freeze state when they
        /// were seen.
        /// </summary>
        void RestoreGuideEnding(GuideEndingReplayLease lease)
        {
            if (settlementPending || settlementFinalized) return;
            try {
                if (lease.Controller != null && lease.Controller.gameObject != null)
                    BraveTime.ClearMultiplier(lease.Controller.gameObject);
            } catch (Exception ex) { LogBoth("guide ending time-scale restore failed: " + ex.Message); }
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null) return;
            if (manager.AllPlayers != null) {
                for (int i = 0; i < manager.AllPlayers.Length; i++) {
                    PlayerController player = manager.AllPlayers[i];
                    if (player == null) continue;
                    player.ClearInputOverride("past");
                    player.ClearInputOverride("time tube");
                }
            }
            if (manager.MainCameraController != null && lease.CameraOwned) {
                // Player tracking restarts only if the camera was not manual before the replay.
                // The override and manual flag are then set back to their snapshot values.
                if (!lease.CameraManual) manager.MainCameraController.StartTrackingPlayer();
                manager.MainCameraController.OverridePosition = lease.CameraOverride;
                manager.MainCameraController.SetManualControl(lease.CameraManual, false);
            }
            if (lease.CreditsSeen) {
                manager.PreventPausing = lease.PreventPausing;
                TimeTubeCreditsController.IsTimeTubing = false;
            }
            if (lease.FreezeSeen && Pixelator.Instance != null) Pixelator.Instance.ClearFreezeFrame();
        }

        /// <summary>
        /// A finished lease is restored and dropped. A running lease is aborted, its coroutine
        /// stopped, and it is finished as Aborted.
        /// </summary>
        void ClearGuideReplays()
        {
            guideEndingMoveNextDepth = 0;
            GuideEndingReplayLease lease = guideEndingReplay;
            if (lease == null) return;
            if (lease.Finished) {
                RestoreGuideEnding(lease);
                guideEndingReplay = null;
                return;
            }
            lease.Driver.Abort();
            if (lease.Coroutine != null) StopCoroutine(lease.Coroutine);
            FinishGuideEndingReplay(lease, BossNativePresentationDriver.Exit.Aborted);
            guideEndingReplay = null;
            // Finishing as Aborted set the abort flag. Clearing it afterwards lets a later session
            // start a fresh replay.
            clientEndingReplayAborted = false;
        }

        /// <summary>
        /// Before each switch opcode this emits dup, ldarg.0 and a call. The call consumes the
        /// copied value and argument 0, and the original value is left for the switch. Labels move
        /// onto the dup, so jumps that landed on the switch also run the recording.
        /// </summary>
        static IEnumerable<CodeInstruction> GullDispatchedPhaseTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions) {
                if (instruction.opcode == OpCodes.Switch) {
                    CodeInstruction copy = new CodeInstruction(OpCodes.Dup);
                    copy.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return copy;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), "RecordGullDispatchedPhase"));
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Host-only. Values up to 12 are stored per intro doer as a byte, 14 removes the entry,
        /// and 13 or above 14 leaves it unchanged. For example, dispatching phase 7 stores 7 for
        /// that doer.
        /// </summary>
        static void RecordGullDispatchedPhase(int phase, GatlingGullIntroDoer source)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.hosting) return;
            if (phase <= 12) p.gullDispatchedPhases[source] = (byte)phase;
            else if (phase == 14) p.gullDispatchedPhases.Remove(source);
        }

        static bool IsGullIntroActor(AIActor actor)
        {
            // The GUID is compared case-insensitively, and a null actor is never treated as the
            // Gull.
            return actor != null && string.Equals(actor.EnemyGuid, GullEnemyGuid, StringComparison.OrdinalIgnoreCase);
        }

        void TrackGullIntroPresentation(BossFrame frame, AIActor actor)
        {
            // Client-only, and only for frames with both bits of mask 9 set. A failed or skipped
            // creation returns and is tried again on the next frame.
            if (!IsClient || frame == null || !IsGullIntroActor(actor) || (frame.flags & 9) != 9) return;
            GullIntroVoice voice;
            if (!gullIntroVoices.TryGetValue(frame.id, out voice)) {
                try { voice = CreateGullIntroVoice(frame.id, actor); }
                catch (Exception ex) { GullIntroLogError("voice creation failed id=" + frame.id + ": " + ex.Message); return; }
                if (voice == null) return;
            }
            // A voice older than 40 seconds of unscaled time is torn down, whatever phase it has
            // reached.
            if (Time.unscaledTime - voice.createdAt > 40f) { FinishGullIntroPresentation(frame.id); return; }
            // A frame phase below the voice's phase means the intro restarted, so the voice resets
            // to -1 and replays from the start.
            if (frame.phase < voice.phase) {
                voice.phase = -1; voice.pumping = false; voice.delayedLandAt = -1f;
                if (voice.animator != null) {
                    voice.animator.enabled = true;
                    voice.animator.Stop();
                }
            }
            // Every phase between the last applied one and the host's executed phase runs in
            // order, so skipped frames do not skip effects. For example, voice phase 3 with
            // executed phase 6 applies 4, 5 and then 6.
            for (int p = voice.phase + 1; p <= frame.gullExecutedPhase; ++p) {
                ApplyGullIntroPhase(voice, actor, p);
                voice.phase = p;
            }
            // Phase 13 is forced once the frame reaches 13 or higher, even if the executed phase
            // lags, so the animator is handed back.
            if (frame.phase >= 13 && voice.phase < 13) {
                ApplyGullIntroPhase(voice, actor, 13);
                voice.phase = 13;
            }
            if (voice.go != null) voice.go.transform.position = actor.transform.position;
        }

        /// <summary>
        /// Copies the actor's sprite with a hidden renderer and adds an animator using the actor's
        /// library and default clip. If the animator cannot be added, the copy is destroyed. Only a
        /// fully built voice is registered under the frame id.
        /// </summary>
        GullIntroVoice CreateGullIntroVoice(int id, AIActor actor)
        {
            tk2dBaseSprite source = actor.sprite;
            tk2dSpriteAnimator animation = actor.spriteAnimator;
            if (source == null || source.Collection == null || animation == null || animation.Library == null) {
                GullIntroLogError("voice skipped id=" + id + " reason=no-sprite-animator");
                return null;
            }
            tk2dSprite sprite = CreateRocketSprite(source, "EtgmGullIntroVoice_" + id);
            if (sprite == null) return null;
            sprite.renderer.enabled = false;
            tk2dSpriteAnimator player = tk2dSpriteAnimator.AddComponent(sprite.gameObject, animation.Library, animation.DefaultClipId);
            if (player == null) {
                UnityEngine.Object.Destroy(sprite.gameObject);
                return null;
            }
            GullIntroVoice voice = new GullIntroVoice {
                id = id,
                go = sprite.gameObject,
                animator = player,
                createdAt = Time.unscaledTime
            };
            gullIntroVoices[id] = voice;
            ++gullIntroVoicesCreated;
            LogBoth("GULL INTRO voice created id=" + id + " clip=" + animation.DefaultClipId + " total=" + gullIntroVoicesCreated.ToString());
            return voice;
        }

        /// <summary>
        /// Phases 0, 1, 3 and 12 have no action. Pumping runs from phase 2 to phase 13. Phase 4
        /// disables the animator component so only PumpGullIntroVoices advances it, and phase 13
        /// enables it again. Any failure is reported once through GullIntroLogError.
        /// </summary>
        void ApplyGullIntroPhase(GullIntroVoice voice, AIActor actor, int phase)
        {
            try {
                switch (phase) {
                    case 2: voice.pumping = true; break;
                    case 4:
                        if (voice.animator != null) voice.animator.enabled = false;
                        PlayGullIntroClip(voice, "fly", phase);
                        break;
                    case 5: PlayGullIntroClip(voice, "pick_up", phase); break;
                    case 6: PlayGullIntroClip(voice, "fly_pick_up", phase); break;
                    case 7:
                        // The landing clip is started and stopped at once. A playing landing comes
                        // from the delayed restart that phase 8 schedules.
                        if (PlayGullIntroClip(voice, "land_feathered", phase)) voice.animator.Stop(); break;
                    // Phase 8 schedules the landing clip 0.8 seconds of unscaled time later, and
                    // phase 10 cancels any landing still pending.
                    case 8: voice.delayedLandAt = Time.unscaledTime + 0.8f; break;
                    case 9:
                        GatlingGullIntroDoer doer = actor.GetComponent<GatlingGullIntroDoer>();
                        if (doer != null && doer.landingShakeSettings != null && GameManager.Instance != null && GameManager.Instance.MainCameraController != null) {
                            GameManager.Instance.MainCameraController.DoScreenShake(doer.landingShakeSettings, null, false);
                            ++gullIntroLandingShakes;
                            LogBoth("GULL INTRO landing shake replayed id=" + voice.id + " phase=" + phase + " total=" + gullIntroLandingShakes);
                        }
                        break;
                    case 10: voice.delayedLandAt = -1f; PlayGullIntroClip(voice, "awaken_feathered", phase); break;
                    case 11: PlayGullIntroClip(voice, "awaken_plucked", phase); break;
                    case 13:
                        if (voice.animator != null) voice.animator.enabled = true;
                        voice.pumping = false;
                        break;
                }
            } catch (Exception ex) { GullIntroLogError("phase " + phase + " failed id=" + voice.id + ": " + ex.Message); }
        }

        /// <summary>
        /// Returns true only when the clip exists and was played. clipMisses is post-incremented,
        /// so only the first four misses per voice are logged.
        /// </summary>
        bool PlayGullIntroClip(GullIntroVoice voice, string clipName, int phase)
        {
            if (voice.animator == null) return false;
            tk2dSpriteAnimationClip clip = voice.animator.GetClipByName(clipName);
            if (clip == null) {
                if (voice.clipMisses++ < 4) LogBoth("GULL INTRO clip missing clip=" + clipName + " phase=" + phase + " id=" + voice.id);
                return false;
            }
            voice.animator.Play(clip);
            return true;
        }

        /// <summary>
        /// Runs every frame. A pending landing fires once its time arrives and is then disarmed.
        /// For example, phase 8 applied at t=10.0 plays land_feathered on the first pump where t is
        /// at least 10.8. Pumped animators advance by unscaled delta, so the time scale does not
        /// slow them.
        /// </summary>
        void PumpGullIntroVoices()
        {
            foreach (GullIntroVoice voice in gullIntroVoices.Values) {
                if (voice.animator == null) continue;
                if (voice.delayedLandAt > 0f && Time.unscaledTime >= voice.delayedLandAt) {
                    voice.delayedLandAt = -1f;
                    PlayGullIntroClip(voice, "land_feathered", 8);
                }
                if (voice.pumping) voice.animator.UpdateAnimation(Time.unscaledDeltaTime);
            }
        }

        /// <summary>
        /// An unknown id is a no-op. Otherwise the voice is removed and its GameObject destroyed.
        /// </summary>
        void FinishGullIntroPresentation(int id)
        {
            GullIntroVoice voice;
            if (!gullIntroVoices.TryGetValue(id, out voice)) return;
            gullIntroVoices.Remove(id);
            if (voice.go != null) UnityEngine.Object.Destroy(voice.go);
            LogBoth("GULL INTRO voice finished id=" + id + " phase=" + voice.phase);
        }

        void ClearGullIntroPresentation()
        {
            // The keys are copied because FinishGullIntroPresentation removes entries from the
            // dictionary being walked.
            foreach (int id in new List<int>(gullIntroVoices.Keys)) FinishGullIntroPresentation(id);
            gullDispatchedPhases.Clear();
            bossIntroPhaseSeen.Clear();
            LogBoth("GULL INTRO summary voices=" + gullIntroVoicesCreated.ToString() + " shakes=" + gullIntroLandingShakes.ToString());
            // The counters and the one-shot error latch reset after the summary is logged, so the
            // next session starts fresh.
            gullIntroVoicesCreated = gullIntroLandingShakes = 0;
            gullIntroErrorLogged = false;
        }

        void GullIntroLogError(string message)
        {
            // Only the first error is logged until ClearGullIntroPresentation resets the latch.
            if (gullIntroErrorLogged) return;
            gullIntroErrorLogged = true;
            LogBoth("GULL INTRO error: " + message);
        }

        /// <summary>
        /// Searches direct children only and returns the first one whose name contains "shadow" in
        /// any case and that carries a tk2dSprite. A null corpse returns null.
        /// </summary>
        static tk2dSprite GullShadow(GameObject corpse)
        {
            for (int i = 0; corpse != null && i < corpse.transform.childCount; i++) {
                GameObject child = corpse.transform.GetChild(i).gameObject;
                if (child.name.IndexOf("shadow", StringComparison.OrdinalIgnoreCase) >= 0) {
                    tk2dSprite sprite = child.GetComponent<tk2dSprite>();
                    if (sprite != null) return sprite;
                }
            }
            return null;
        }

        static ChargeTemplate GullTemplate(tk2dSprite sprite)
        {
            // A missing sprite or renderer yields an invalid template with no collections added.
            ChargeTemplate t = new ChargeTemplate { source = sprite, valid = sprite != null && sprite.renderer != null };
            if (!t.valid) return t;
            AddChargeCollection(t, sprite.Collection);
            tk2dSpriteAnimator animator = sprite.GetComponent<tk2dSpriteAnimator>();
            // Adds the collection of every frame of every clip in the sprite's animator library,
            // so each sprite the animation can show has its collection registered.
            if (animator != null && animator.Library != null && animator.Library.clips != null) {
                foreach (tk2dSpriteAnimationClip clip in animator.Library.clips) {
                    if (clip == null || clip.frames == null) continue;
                    foreach (tk2dSpriteAnimationFrame frame in clip.frames) {
                        if (frame != null) AddChargeCollection(t, frame.spriteCollection);
                    }
                }
            }
            return t;
        }

        /// <summary>
        /// Queues the outro doer only when the crows field resolved and the id is neither
        /// registered nor finished. The return value only reports whether the corpse has an outro
        /// doer, even when it was not queued.
        /// </summary>
        bool RegisterGullOutroSource(int id, GameObject corpse)
        {
            GatlingGullOutroDoer doer = corpse.GetComponent<GatlingGullOutroDoer>();
            if (doer != null && GullCrowsField != null && !gullOutroSources.ContainsKey(id) &&
                !gullOutroFinished.Contains(id)) gullOutroWaiting[id] = doer;
            return doer != null;
        }
    }
}
