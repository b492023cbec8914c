/*
 * Replays boss death shows on replica actors, streams the host's death-time camera and fade to
 * clients, and mirrors a boss's textbox dialogue. ReplayBossDeathShow finds a death controller by
 * type-name suffix, then either hands it to a per-boss routine, refuses it, or reflectively
 * invokes a death entry method; its failure paths end in RetireBossBody, keyed by the body's
 * instance ID. For the death view, the host packs a 48-byte frame in BroadcastBossDeathView, and
 * the client accepts it into bossDeathView in HandleBossDeathView. TickBossDeathView saves the
 * camera and pixelator once and then applies each frame, and ClearBossDeathView restores only the
 * values still matching what it applied. For dialogue, a Harmony prefix on
 * TextBoxManager.ShowTextBox records host bubbles, TickBossDialogue re-sends them every 0.2 s and
 * sends one clear when a bubble is lost, and HandleBossDialogue drops stale sequences before
 * showing or clearing.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Entry point for one boss replica's death. It returns early when a helicopter lease
        /// already owns the actor or when retiringVisuals refuses the token. Otherwise it restores
        /// root playback and picks the controller. Controllers with a dedicated routine return
        /// right after starting it. Any other path either refuses the controller, starts a
        /// reflective death method watched by WatchBossDeathShow, or retires the body at once.
        /// </summary>
        private void ReplayBossDeathShow(EnemyState st)
        {
            ObserveOldKingReplay(st);
            // With no actor there is no instance ID to key on, so the retirement is disposed under
            // token 0 with MissingEntry.
            if (st == null || st.actor == null)
            {
                retiringVisuals.Dispose(0, RetiringVisualReason.MissingEntry, Time.unscaledTime);
                return;
            }
            AIActor actor = st.actor;
            // A helicopter death lease holding this same actor means its show is already running,
            // so no second retirement is begun.
            foreach (HelicopterDeathLease existingLease in helicopterDeaths.Values)
                if (ReferenceEquals(existingLease.Actor, actor))
                    return;
            // The instance ID is the single key shared by retiringVisuals, activeEnemyDeaths and
            // RetireBossBody; it falls back to 0 when the GameObject is already gone.
            int token = actor.gameObject != null ? actor.gameObject.GetInstanceID() : 0;
            // When Begin refuses the token, the body is destroyed with no show, and nothing is
            // disposed here.
            if (!retiringVisuals.Begin(token, Time.unscaledTime))
            {
                if (actor.gameObject != null)
                    UnityEngine.Object.Destroy(actor.gameObject);
                return;
            }
            // Puts the replica's root playback back before any native death code reads the actor.
            if (st.replica != null && st.replica.rootPlayback != null)
                st.replica.rootPlayback.Restore();
            Component controller = null;
            try
            {
                // Takes the first component, in GetComponents order, whose type name ends in
                // DeathController; any later match is ignored.
                foreach (Component candidate in actor.GetComponents<Component>())
                {
                    if (candidate == null) continue;
                    string candidateName = candidate.GetType().Name;
                    if (candidateName.EndsWith("DeathController"))
                    {
                        controller = candidate;
                        break;
                    }
                }
                if (controller == null)
                {
                    LogBoth("boss death show: no controller on " + st.guid + "; reclaiming the replica");
                    RetireBossBody(actor, token, RetiringVisualReason.MissingEntry);
                    return;
                }
                // Manual death handling is switched on before any dispatch, so it also holds
                // during the Bullet King preparation and the per-boss routines.
                if (actor.healthHaver != null) actor.healthHaver.ManualDeathHandling = true;
                PrepareBulletKingNativeDeathShow(actor, controller, st);
                // Known controllers are matched by exact short type name, in this order; each
                // match starts its own routine and returns.
                if (controller.GetType().Name == "GunonDeathController")
                {
                    ReplayGunonDeathShow(actor, controller, token);
                    return;
                }
                if (controller.GetType().Name == "MeduziDeathController")
                {
                    ReplayMeduziDeathShow(actor, token, st.wireId);
                    return;
                }
                if (controller.GetType().Name == "ResourcefulRatDeathController")
                {
                    // The playback is registered under the token before its coroutine starts, so
                    // RetireBossBody can remove the entry even if the routine ends on its first
                    // step.
                    EnemyDeathPlayback rat = new EnemyDeathPlayback
                    {
                        body = actor.gameObject,
                        routine = ReplayRatBurrowDeathShowRoutine(actor, token)
                    };
                    activeEnemyDeaths.Add(token, rat);
                    StartCoroutine(rat.routine);
                    return;
                }
                if (controller.GetType().Name == "MetalGearRatDeathController")
                {
                    EnemyDeathPlayback mechDeath = new EnemyDeathPlayback
                    {
                        body = actor.gameObject,
                        routine = ReplayMechDeathShowRoutine(actor, token)
                    };
                    activeEnemyDeaths.Add(token, mechDeath);
                    StartCoroutine(mechDeath.routine);
                    return;
                }
                if (controller.GetType().Name == "BossFinalGuideDeathController")
                {
                    ReplayGuideDeathShow(actor, controller, token);
                    return;
                }
                if (controller.GetType().Name == "BossFinalConvictDeathController")
                {
                    ReplayConvictDeathShow(actor, controller, token);
                    return;
                }
                if (controller.GetType().Name == "HelicopterDeathController")
                {
                    ReplayHelicopterDeathShow(actor, controller, token);
                    return;
                }
                // Checked after the dedicated cases, so only controllers with no dedicated routine
                // can be refused.
                if (DeathDirectorUnsafeOnReplica(controller.GetType().Name))
                {
                    RefuseBossDeathDirector(actor, controller, token);
                    return;
                }
                // Reflective fallback: it skips methods declared on object, MonoBehaviour or any
                // type whose full name starts with "Brave.". It takes the first method returned by
                // GetMethods named OnBossDeath, OnDeath or StartDeathSequence that has at most one
                // parameter.
                foreach (MethodInfo method in controller.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (method.DeclaringType == typeof(object) || method.DeclaringType == typeof(MonoBehaviour)) continue;
                    if (method.DeclaringType.FullName.StartsWith("Brave.")) continue;
                    if (method.Name != "OnBossDeath" && method.Name != "OnDeath" && method.Name != "StartDeathSequence")
                        continue;
                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length > 1)
                        continue;
                    // A one-parameter method gets Vector2.up. If that parameter is not a Vector2,
                    // Invoke throws and the catch below retires the body.
                    object[] arguments = parameters.Length == 1 ? new object[] { Vector2.up } : new object[0];
                    object result = method.Invoke(controller, arguments);
                    bossDeathShows++;
                    LogBoth("boss death show started via " + controller.GetType().Name + "." + method.Name);
                    // A returned enumerator runs on the actor itself, so Unity stops it when the
                    // body is destroyed. WatchBossDeathShow then bounds the whole show to six
                    // seconds.
                    if (result is IEnumerator)
                        actor.StartCoroutine((IEnumerator)result);
                    EnemyDeathPlayback replay = new EnemyDeathPlayback
                    {
                        body = actor.gameObject,
                        routine = WatchBossDeathShow(actor, token)
                    };
                    activeEnemyDeaths.Add(token, replay);
                    StartCoroutine(replay.routine);
                    return;
                }
                // No controller method matched the names and arity above, so the replica is
                // reclaimed at once.
                LogBoth("boss death show: no death entry on " + controller.GetType().Name + "; reclaiming the replica");
                RetireBossBody(actor, token, RetiringVisualReason.MissingEntry);
            }
            catch (Exception exception)
            {
                // Catches failures from the lookup, the dispatch and the invoked method (Invoke
                // wraps the latter in TargetInvocationException); in each case the body is retired
                // with MissingEntry.
                LogBoth("boss death show failed: guid=" + st.guid + " controller="
                    + (controller == null ? "missing" : controller.GetType().FullName)
                    + " token=" + token + " exception=" + exception);
                RetireBossBody(actor, token, RetiringVisualReason.MissingEntry);
            }
        }

        /// <summary>
        /// Same registration pattern as the rat and mech cases, but the routine also receives the
        /// wire id so it can refer back to the enemy's network identity.
        /// </summary>
        private void ReplayMeduziDeathShow(AIActor actor, int token, ushort id)
        {
            EnemyDeathPlayback replay = new EnemyDeathPlayback
            {
                body = actor.gameObject,
                routine = ReplayMeduziDeathShowRoutine(actor, token, id)
            };
            activeEnemyDeaths.Add(token, replay);
            StartCoroutine(replay.routine);
        }

        /// <summary>
        /// Only the Megalich controller is refused; every other name falls through to the
        /// reflective search.
        /// </summary>
        private static bool DeathDirectorUnsafeOnReplica(string controllerName)
        {
            return controllerName == "MegalichDeathController";
        }

        /// <summary>
        /// Counts and logs the refusal, then reclaims the replica without running any controller
        /// method.
        /// </summary>
        private void RefuseBossDeathDirector(AIActor actor, Component controller, int token)
        {
            bossDeathDirectorRefusals++;
            LogBoth("boss death director refused on replica: controller=" + controller.GetType().Name
                + " refusals=" + bossDeathDirectorRefusals
                + " reason=OnBossDeath-also-runs-the-next-stage-director; reclaiming the replica");
            RetireBossBody(actor, token, RetiringVisualReason.MissingEntry);
        }

        /// <summary>
        /// Offsets (17, 12) from the bottom-left of the room containing fallbackOrigin. For
        /// example, origin (40.7, 22.3) floors to cell (40, 22); a room whose UnitBottomLeft is
        /// (30, 10) gives (47, 22). With no game manager, an invalid cell, no room or any
        /// exception, the offset is applied to fallbackOrigin itself instead.
        /// </summary>
        private static Vector2 RatBurrowTarget(AIActor actor, Vector2 fallbackOrigin)
        {
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            try
            {
                if (gm != null && gm.Dungeon != null && gm.Dungeon.data != null)
                {
                    IntVector2 cell = new IntVector2(Mathf.FloorToInt(fallbackOrigin.x), Mathf.FloorToInt(fallbackOrigin.y));
                    if (gm.Dungeon.data.CheckInBoundsAndValid(cell))
                    {
                        Dungeonator.RoomHandler room = gm.Dungeon.data.GetAbsoluteRoomFromPosition(cell);
                        if (room != null)
                            return room.area.UnitBottomLeft + new Vector2(17.0f, 12.0f);
                    }
                }
            }
            catch (Exception) {}
            return fallbackOrigin + new Vector2(17.0f, 12.0f);
        }

        /// <summary>
        /// Tries the AI animator first and falls back to the sprite animator only when the first
        /// reports false or throws. The fallback enables the sprite animator and runs only if it
        /// has the named clip. Returns false for a missing actor or when neither can play.
        /// </summary>
        private bool PlayRetiringBossClip(AIActor actor, string clip)
        {
            if (actor == null || actor.gameObject == null)
                return false;
            bool played = false;
            try
            {
                if (actor.aiAnimator != null)
                    played = actor.aiAnimator.PlayUntilCancelled(clip);
            }
            catch (Exception) {}
            if (played)
                return true;
            try
            {
                if (actor.spriteAnimator != null && actor.spriteAnimator.GetClipByName(clip) != null)
                {
                    actor.spriteAnimator.enabled = true;
                    actor.spriteAnimator.Play(clip);
                    return true;
                }
            }
            catch (Exception) {}
            return false;
        }

        /// <summary>
        /// Runs until the body is destroyed or six seconds of BraveTime.DeltaTime have passed; at
        /// 60 fps that is about 360 frames. Unity's null check on the captured GameObject turns
        /// true once it is destroyed.
        /// </summary>
        private IEnumerator WatchBossDeathShow(AIActor actor, int token)
        {
            GameObject body = actor == null ? null : actor.gameObject;
            float elapsed = 0.0f;
            while (elapsed < 6.0f && body != null)
            {
                elapsed += BraveTime.DeltaTime;
                yield return null;
            }
            // A body that is already gone retires as MissingEntry; one still alive after six
            // seconds retires as Timeout.
            RetireBossBody(actor, token, body == null ? RetiringVisualReason.MissingEntry : RetiringVisualReason.Timeout);
        }

        /// <summary>
        /// Removes the playback entry first so a running routine is no longer tracked. It then
        /// drops the visual by the enemy id mapped from the token and destroys the body, ignoring
        /// errors. Disposing the token comes last, so retiringVisuals closes only after the body is
        /// gone. Removing an absent token is harmless, so repeat calls only repeat the destroy and
        /// dispose.
        /// </summary>
        private void RetireBossBody(AIActor actor, int token, RetiringVisualReason reason)
        {
            activeEnemyDeaths.Remove(token);
            ObserveOldKingRetireEntry(token);
            DropBossActorVisual(EnemyIdOfInstance(token));
            LogBulletKingNativeShow(token, reason);
            if (actor != null && actor.gameObject != null)
            {
                try { UnityEngine.Object.Destroy(actor.gameObject); } catch (Exception) { }
            }
            retiringVisuals.Dispose(token, reason, Time.unscaledTime);
            ObserveOldKingRetired(token, reason);
        }

        /// <summary>
        /// Opens at most one death view at a time and none once victory settlement is requested.
        /// The room comes from ParentRoom, or else from the floored cell under the actor. The view
        /// is dropped if the level is loading or the cell is out of bounds.
        /// </summary>
        private void BeginBossDeathView(int id, AIActor actor)
        {
            if (victorySettlementRequested || bossDeathView != null || actor == null)
                return;
            Dungeonator.RoomHandler room = actor.ParentRoom;
            if (room == null)
            {
                GameManager gm = GameManager.Instance;
                if (gm == null || gm.IsLoadingLevel || gm.Dungeon == null || gm.Dungeon.data == null)
                    return;
                Vector3 position = actor.transform.position;
                IntVector2 cell = new IntVector2(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.y));
                if (!gm.Dungeon.data.CheckInBoundsAndValid(cell))
                    return;
                room = gm.Dungeon.data.GetAbsoluteRoomFromPosition(cell);
            }
            if (room == null)
                return;
            IntVector2 roomPosition = room.area.basePosition;
            // The stream is keyed by the room's base position and records both unscaled and scaled
            // start times, which Finished later checks.
            bossDeathView = new BossDeathViewStream(
                id,
                roomPosition.x,
                roomPosition.y,
                Time.unscaledTime,
                BraveTime.ScaledTimeSinceStartup);
            LogBoth("boss death view authorized id=" + id
                + " room=" + roomPosition.x + "," + roomPosition.y
                + " roomSource=" + (actor.ParentRoom != null ? "native" : "replica-position"));
        }

        /// <summary>
        /// Host side: encodes the current camera focus, zooms, fade and fade colour into one frame
        /// per call. Bytes 0-3 hold Magic, 4 the 0xaf type, 5 the flags, 7 the revision, 8-11 the
        /// sequence, 12-13 the id, 16-23 the room, 24-43 five floats and 44-47 the RGBA colour.
        /// Bytes 6, 14 and 15 stay zero.
        /// </summary>
        private void BroadcastBossDeathView(int id, BossChildrenRetirement retirement)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.MainCameraController == null || !Pixelator.HasInstance)
                return;
            CameraController camera = gm.MainCameraController;
            Pixelator pixelator = Pixelator.Instance;
            bool startable = gm.PrimaryPlayer != null
                && gm.PrimaryPlayer.CurrentInputState == PlayerInputState.OnlyMovement;
            // viewEnded latches once the retirement lifetime has ended, the screen is fully faded
            // and the player is not in movement-only input; nothing here clears it again.
            if (retirement.lifetime.Ended && pixelator.fade >= 1.0f && !startable)
                retirement.viewEnded = true;
            byte[] frame = new byte[48];
            Array.Copy(BitConverter.GetBytes(Magic), frame, 4);
            frame[4] = 0xaf;
            // The ternary binds looser than the OR, so an ended view sends 0. A live view sends 1,
            // or 3 when the player is movement-only, and bit 2 is what makes the client lock
            // input.
            frame[5] = (byte)(retirement.viewEnded ? 0 : 1 | (startable ? 2 : 0));
            frame[6] = 0;
            frame[7] = WireRevision;
            // Skips 0 when the counter wraps, so 0xFFFFFFFF is followed by 1 and 0 never goes on
            // the wire.
            if (++bossDeathViewSequence == 0)
                ++bossDeathViewSequence;
            Array.Copy(BitConverter.GetBytes(bossDeathViewSequence), 0, frame, 8, 4);
            Array.Copy(BitConverter.GetBytes((ushort)id), 0, frame, 12, 2);
            Array.Copy(BitConverter.GetBytes(retirement.room.x), 0, frame, 16, 4);
            Array.Copy(BitConverter.GetBytes(retirement.room.y), 0, frame, 20, 4);
            Vector3 focus = camera.transform.position;
            float[] floats =
            {
                focus.x,
                focus.y,
                camera.OverrideZoomScale,
                camera.CurrentZoomScale,
                pixelator.fade
            };
            for (int i = 0; i < floats.Length; ++i)
                Array.Copy(BitConverter.GetBytes(floats[i]), 0, frame, 24 + i * 4, 4);
            Color32 color = pixelator.FadeColor;
            frame[44] = color.r;
            frame[45] = color.g;
            frame[46] = color.b;
            frame[47] = color.a;
            // The frame is broadcast only if the shared validator accepts it at this revision.
            if (BossDeathViewWire.Valid(frame, WireRevision))
                BroadcastWorldPacket(frame);
        }

        /// <summary>
        /// Only a client that has already opened a view through BeginBossDeathView takes frames.
        /// The stream decides acceptance, and only the first accepted frame is logged.
        /// </summary>
        private void HandleBossDeathView(byte[] packet)
        {
            if (!IsClient || bossDeathView == null)
                return;
            bool first = bossDeathView.Frame == null;
            if (bossDeathView.Accept(
                    packet,
                    WireRevision,
                    Time.unscaledTime,
                    BraveTime.ScaledTimeSinceStartup))
            {
                if (first)
                    LogBoth("boss death view first frame id=" + bossDeathView.Id
                        + " sequence=" + BitConverter.ToUInt32(packet, 8));
            }
        }

        /// <summary>
        /// Does nothing when the state is unchanged, so repeated ticks add no duplicate overrides.
        /// Every override uses the same reason for set and clear. Pausing stays prevented while
        /// locked, or when the manager already prevented it before the view took hold.
        /// </summary>
        private void SetBossDeathViewLocked(bool locked)
        {
            if (bossDeathViewLocked == locked)
                return;
            bossDeathViewLocked = locked;
            if (bossDeathPlayer != null)
            {
                if (locked)
                    bossDeathPlayer.SetInputOverride(BossDeathViewReason);
                else
                    bossDeathPlayer.ClearInputOverride(BossDeathViewReason);
            }
            if (bossDeathManager != null)
                bossDeathManager.PreventPausing = locked || bossDeathSavedPause;
            if (bossDeathUi != null)
            {
                if (locked)
                    bossDeathUi.HideCoreUI(BossDeathViewReason);
                else
                    bossDeathUi.ShowCoreUI(BossDeathViewReason);
                bossDeathUi.ToggleLowerPanels(!locked, false, BossDeathViewReason);
            }
        }

        /// <summary>
        /// Client per-frame apply. The view ends and restores state once the session or stream is
        /// over, the level is loading, a boss intro is playing, or the player has left the stream's
        /// room. Otherwise the latest frame overwrites the camera and fade.
        /// </summary>
        private void TickBossDeathView()
        {
            if (bossDeathView == null)
                return;
            GameManager manager = GameManager.Instance;
            PlayerController player = manager != null ? manager.PrimaryPlayer : null;
            bool expired = !IsClient
                || !sessionStarted
                || bossDeathView.Finished(Time.unscaledTime, BraveTime.ScaledTimeSinceStartup)
                || manager == null
                || manager.IsLoadingLevel
                || player == null
                || player.CurrentRoom == null
                || player.CurrentRoom.area.basePosition != new IntVector2(
                    bossDeathView.RoomX,
                    bossDeathView.RoomY)
                || GameManager.IsBossIntro;
            if (expired)
            {
                ClearBossDeathView();
                return;
            }
            byte[] frame = bossDeathView.Frame;
            if (frame == null || manager.MainCameraController == null || !Pixelator.HasInstance)
                return;
            // Originals are captured only on the first applied frame of a view, because
            // bossDeathCamera stays set until ClearBossDeathView nulls it.
            if (bossDeathCamera == null)
            {
                bossDeathManager = manager;
                bossDeathPlayer = player;
                bossDeathUi = GameUIRoot.Instance;
                bossDeathSavedPause = manager.PreventPausing;
                bossDeathCamera = manager.MainCameraController;
                bossDeathPixelator = Pixelator.Instance;
                bossDeathSavedManual = bossDeathCamera.ManualControl;
                bossDeathSavedPosition = bossDeathCamera.OverridePosition;
                bossDeathSavedZoom = bossDeathCamera.OverrideZoomScale;
                bossDeathSavedCurrentZoom = bossDeathCamera.CurrentZoomScale;
                bossDeathSavedFade = bossDeathPixelator.fade;
                bossDeathSavedColor = bossDeathPixelator.FadeColor;
                LogBoth("BOSS-DEATH-VIEW acquire savedManual=" + (bossDeathSavedManual ? 1 : 0)
                    + " manual=" + (bossDeathCamera.ManualControl ? 1 : 0));
            }
            // If the camera, pixelator or player was replaced since capture, the saved values
            // belong to other objects, so the view is released instead of applied.
            if (bossDeathCamera != manager.MainCameraController
                || bossDeathPixelator != Pixelator.Instance
                || bossDeathPlayer != player)
            {
                ClearBossDeathView();
                return;
            }
            // The camera keeps its own z; only x and y come from the frame.
            bossDeathAppliedPosition = new Vector3(
                BitConverter.ToSingle(frame, 24),
                BitConverter.ToSingle(frame, 28),
                bossDeathCamera.transform.position.z);
            bossDeathAppliedZoom = BitConverter.ToSingle(frame, 32);
            bossDeathAppliedCurrentZoom = BitConverter.ToSingle(frame, 36);
            bossDeathAppliedFade = BitConverter.ToSingle(frame, 40);
            bossDeathAppliedColor = new Color32(frame[44], frame[45], frame[46], frame[47]);
            bossDeathCamera.SetManualControl(true, false);
            bossDeathCamera.OverridePosition = bossDeathAppliedPosition;
            bossDeathCamera.OverrideZoomScale = bossDeathAppliedZoom;
            bossDeathCamera.CurrentZoomScale = bossDeathAppliedCurrentZoom;
            bossDeathPixelator.fade = bossDeathAppliedFade;
            bossDeathPixelator.FadeColor = bossDeathAppliedColor;
            // Input locks only while the host reports the player as movement-only (flag bit 2).
            SetBossDeathViewLocked((frame[5] & 2) != 0);
        }

        /// <summary>
        /// Releases the view. The camera is restored only if it is still manual and either still at
        /// the applied position or in victory reclaim, and each zoom is restored only if it still
        /// holds the applied value. This leaves alone any camera state that other code changed
        /// after the last frame.
        /// </summary>
        private void ClearBossDeathView()
        {
            SetBossDeathViewLocked(false);
            // Victory reclaim holds when no client intro, camera lease or host manual camera is
            // active and the game is not paused.
            bool victoryReclaim = !clientBossIntro
                && !bossCameraLeaseApplied
                && !bossHostManualCamera
                && (!GameManager.HasInstance || !GameManager.Instance.IsPaused);
            bool ownedManual = bossDeathCamera != null
                && bossDeathCamera.ManualControl
                && (bossDeathCamera.OverridePosition == bossDeathAppliedPosition
                || victoryReclaim);
            if (ownedManual)
            {
                bool wasManual = bossDeathSavedManual;
                // Under victory reclaim the camera is handed back to player tracking even if it
                // was manual before the view.
                if (wasManual && victoryReclaim)
                    wasManual = false;
                bossDeathCamera.SetManualControl(wasManual, false);
                bossDeathCamera.OverridePosition = bossDeathSavedPosition;
                if (!wasManual)
                    bossDeathCamera.StartTrackingPlayer();
                if (bossDeathCamera.OverrideZoomScale == bossDeathAppliedZoom)
                    bossDeathCamera.OverrideZoomScale = bossDeathSavedZoom;
                if (bossDeathCamera.CurrentZoomScale == bossDeathAppliedCurrentZoom)
                    bossDeathCamera.CurrentZoomScale = bossDeathSavedCurrentZoom;
            }
            // On victory reclaim the live, non-ghost player is made visible again, as the death
            // show may have left its sprite hidden.
            if ((ownedManual || bossDeathView != null) && victoryReclaim
                && GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null)
            {
                PlayerController livePlayer = GameManager.Instance.PrimaryPlayer;
                if (!livePlayer.IsGhost
                    && livePlayer.sprite != null
                    && livePlayer.sprite.renderer != null)
                {
                    livePlayer.IsVisible = true;
                    livePlayer.sprite.renderer.enabled = true;
                }
            }
            LogBoth("BOSS-DEATH-VIEW release owned=" + (ownedManual ? 1 : 0)
                + " restored=" + (bossDeathSavedManual ? 1 : 0)
                + " manual=" + (bossDeathCamera != null && bossDeathCamera.ManualControl ? 1 : 0));
            // Fade and colour are restored only when both still equal the last applied frame, so a
            // fade started elsewhere is kept.
            if (bossDeathPixelator != null && bossDeathPixelator.fade == bossDeathAppliedFade
                && bossDeathPixelator.FadeColor == bossDeathAppliedColor)
            {
                bossDeathPixelator.fade = bossDeathSavedFade;
                bossDeathPixelator.FadeColor = bossDeathSavedColor;
            }
            // Saved values stay in their fields but are overwritten on the next acquire, because
            // bossDeathCamera is null again.
            bossDeathView = null;
            bossDeathCamera = null;
            bossDeathPixelator = null;
            bossDeathPlayer = null;
            bossDeathUi = null;
            bossDeathManager = null;
        }

        /// <summary>
        /// Patches ShowTextBox once per plugin. If the method is not found, the flag stays false
        /// and a later call can try again.
        /// </summary>
        private void InstallBossDialogueHook(Harmony harmony)
        {
            if (bossDialogueHookInstalled)
                return;
            MethodInfo show = AccessTools.Method(typeof(TextBoxManager), "ShowTextBox",
                null, null);
            if (show == null)
                return;
            harmony.Patch(show,
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ObserveBossDialogueShow"));
            bossDialogueHookInstalled = true;
        }

        /// <summary>
        /// Harmony prefix whose parameters bind by name to ShowTextBox's parent and text. It
        /// returns void, so the original always runs, and only a hosting plugin records anything.
        /// </summary>
        private static void ObserveBossDialogueShow(Transform parent, string text)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting || parent == null
                || string.IsNullOrEmpty(text))
                return;
            plugin.RecordBossDialogueShow(parent, text);
        }

        /// <summary>
        /// Only textboxes under a ResourcefulRatIntroDoer are tracked, and only for actors already
        /// present in enemyStates. Ids outside 0..TrapOwnerFamily are dropped.
        /// </summary>
        private void RecordBossDialogueShow(Transform parent, string text)
        {
            if (parent.GetComponentInParent<ResourcefulRatIntroDoer>() == null)
                return;
            AIActor actor = parent.GetComponentInParent<AIActor>();
            if (actor == null)
                return;
            int id = BossDialogueWireId(actor);
            if (id < 0 || id > TrapOwnerFamily)
                return;
            BossDialogueState state;
            if (!bossDialogues.TryGetValue(id, out state))
            {
                state = new BossDialogueState();
                bossDialogues[id] = state;
            }
            state.actor = actor;
            state.text = text;
            // A new show resets showAt for the 0.5 s grace period and zeroes nextSend, so the next
            // tick sends at once.
            state.showAt = Time.unscaledTime;
            state.nextSend = 0.0f;
        }

        /// <summary>
        /// Linear scan by reference over the enemy states; -1 means the actor has no wire id.
        /// </summary>
        private int BossDialogueWireId(AIActor actor)
        {
            foreach (KeyValuePair<int, EnemyState> pair in enemyStates)
                if (pair.Value != null && ReferenceEquals(pair.Value.actor, actor))
                    return pair.Key;
            return -1;
        }

        private void TickBossDialogue()
        {
            // Symmetric cleanup: a state-enter flag left true would freeze any later
            // textbox's timer with no bubble alive to restore it.
            if (bossDialogueTimeInvariant && !clientBossIntro)
            {
                TextBoxManager.TIME_INVARIANT = false;
                bossDialogueTimeInvariant = false;
            }
            // The diagnostic deadline advances only while there is activity, so the first tick
            // with activity logs immediately and then every five seconds.
            if (Time.unscaledTime >= bossDialogueDiagAt)
            {
                if (bossDialogues.Count > 0 || bossDialogueSent > 0
                    || bossDialogueRx > 0 || bossDialogueApplied > 0)
                {
                    bossDialogueDiagAt = Time.unscaledTime + 5.0f;
                    LogBoth("BOSS-DIALOGUE tracks=" + bossDialogues.Count
                        + " sent=" + bossDialogueSent
                        + " rx=" + bossDialogueRx
                        + " applied=" + bossDialogueApplied
                        + " cleared=" + bossDialogueCleared
                        + " hook=" + (bossDialogueHookInstalled ? 1 : 0));
                }
            }
            if (bossDialogues.Count == 0)
                return;
            List<int> retired = null;
            foreach (KeyValuePair<int, BossDialogueState> pair in bossDialogues)
            {
                // Destroyed actors are collected and removed after the loop, because removing from
                // the dictionary during foreach would throw.
                BossDialogueState state = pair.Value;
                if (state.actor == null || state.actor.gameObject == null)
                {
                    if (retired == null) retired = new List<int>();
                    retired.Add(pair.Key);
                    continue;
                }
                // Presence is level-triggered: while the host holds the
                // textbox, a bounded cadence re-states it; loss clears at
                // once. The grace period covers the textbox's create delay.
                bool present = TextBoxManager.HasTextBox(state.actor.transform)
                    || Time.unscaledTime - state.showAt < 0.5f;
                if (present)
                {
                    // At the 0.2 s cadence a held bubble is re-sent about five times a second.
                    // lastSent records the text only when the broadcast succeeds.
                    if (Time.unscaledTime >= state.nextSend)
                    {
                        state.nextSend = Time.unscaledTime + 0.2f;
                        if (BroadcastBossDialogue(pair.Key, state, state.text, true))
                            state.lastSent = state.text;
                    }
                }
                else if (state.lastSent != null)
                {
                    // Exactly one clear goes out per lost bubble, and only if some text had been
                    // sent for it.
                    state.lastSent = null;
                    BroadcastBossDialogue(pair.Key, state, "", false);
                }
            }
            if (retired != null)
                foreach (int id in retired)
                    bossDialogues.Remove(id);
        }

        /// <summary>
        /// Anchors the bubble above the actor by (PlayerBurnBurstBaseMagnitude, 7.5, 0) and fixes
        /// its lifetime at five seconds. One sequence counter serves all enemies and advances even
        /// when encoding or sending fails. bossDialogueSent counts only successful sends.
        /// </summary>
        private bool BroadcastBossDialogue(int id, BossDialogueState state, string text, bool visible)
        {
            Vector3 anchor = state.actor != null
                ? state.actor.transform.position + new Vector3(PlayerBurnBurstBaseMagnitude, 7.5f, 0.0f)
                : Vector3.zero;
            BossDialogueWire.Frame frame = new BossDialogueWire.Frame
            {
                Sequence = ++bossDialogueSequence,
                Enemy = (ushort)id,
                Flags = visible ? (byte)1 : (byte)0,
                X = anchor.x,
                Y = anchor.y,
                Z = anchor.z,
                Seconds = 5.0f,
                Text = text
            };
            byte[] packet = BossDialogueWire.Encode(frame, WireRevision);
            if (packet == null || !BroadcastWorldPacket(packet))
                return false;
            ++bossDialogueSent;
            return true;
        }

        /// <summary>
        /// Client apply. The per-enemy sequence is recorded before the actor lookup, so a frame for
        /// an unknown enemy still advances it. A clear frame removes the bubble, and a show frame
        /// replaces it unless the same text is still displayed.
        /// </summary>
        private void HandleBossDialogue(byte[] packet)
        {
            BossDialogueWire.Frame frame;
            if (!BossDialogueWire.TryRead(packet, WireRevision, out frame))
                return;
            ++bossDialogueRx;
            uint latest;
            // Signed wrap-around comparison: with latest 0xFFFFFFFE, sequence 1 gives 3 and is
            // accepted, while a repeat gives 0 and is dropped.
            if (bossDialogueSequences.TryGetValue(frame.Enemy, out latest)
                && (int)(frame.Sequence - latest) <= 0)
                return;
            bossDialogueSequences[frame.Enemy] = frame.Sequence;
            EnemyState state;
            if (!enemyStates.TryGetValue(frame.Enemy, out state) || state == null || state.actor == null)
                return;
            AIActor actor = state.actor;
            if ((frame.Flags & 1) == 0)
            {
                TextBoxManager.ClearTextBox(actor.transform);
                bossDialogueShown.Remove(frame.Enemy);
                ++bossDialogueCleared;
                // Time invariance is switched off only when no replica bubble remains shown.
                if (bossDialogueTimeInvariant && bossDialogueShown.Count == 0)
                {
                    TextBoxManager.TIME_INVARIANT = false;
                    bossDialogueTimeInvariant = false;
                }
                return;
            }
            // During a leased intro the textbox engine runs time-invariant while
            // any replica bubble shows, so the bubble expires as it does on the host.
            if (clientBossIntro && !bossDialogueTimeInvariant)
            {
                TextBoxManager.TIME_INVARIANT = true;
                bossDialogueTimeInvariant = true;
            }
            string shown;
            // The same text with its box still alive is left as is, so the bubble's timer keeps
            // running through the host's repeated re-sends.
            if (bossDialogueShown.TryGetValue(frame.Enemy, out shown)
                && shown == frame.Text && TextBoxManager.HasTextBox(actor.transform))
                return;
            if (TextBoxManager.HasTextBox(actor.transform))
                TextBoxManager.ClearTextBoxImmediate(actor.transform);
            // On a peer that is not hosting, the prefix installed above returns at once, so this
            // replica show is not re-recorded.
            TextBoxManager.ShowTextBox(
                new Vector3(frame.X, frame.Y, frame.Z),
                actor.transform,
                frame.Seconds,
                frame.Text,
                BossDialogueAudioTag,
                false,
                TextBoxManager.BoxSlideOrientation.NO_ADJUSTMENT,
                false,
                false);
            bossDialogueShown[frame.Enemy] = frame.Text;
            ++bossDialogueApplied;
        }

        /// <summary>
        /// Resets all dialogue state, including the outgoing sequence to 0. Peers reject frames
        /// until the counter passes their stored latest unless they also clear
        /// bossDialogueSequences.
        /// </summary>
        private void ClearBossDialogues()
        {
            if (bossDialogueTimeInvariant)
            {
                TextBoxManager.TIME_INVARIANT = false;
                bossDialogueTimeInvariant = false;
            }
            bossDialogues.Clear();
            bossDialogueShown.Clear();
            bossDialogueSequences.Clear();
            bossDialogueSequence = 0;
        }
    }
}
