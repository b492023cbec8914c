/*
 * Runs on the client to mirror a host-driven boss intro and reports its state to diagnostics. Boss
 * frames arrive keyed by boss id and share several dictionaries: bossFrames, enemyStates,
 * bossIntroSprites, bossIntroGuns, bossIntroFeathers, bossIntroFlagsSeen and bossIntroPhaseSeen.
 * Per-frame helpers start boss-specific intro clips, replay the gull feather burst and lease the
 * camera to the host's position. BeginClientBossIntro saves camera, pause, zoom and minimap state,
 * and EndClientBossIntro puts that saved state back, so the two must stay paired. The snapshot and
 * gauge methods only read the dictionaries; DestroyBossIntroActors is the teardown path for one
 * id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Writes one verbose diagnostic line about a boss's body, animation and intro sprites,
        /// throttled to one line per id per second of unscaled time and at most 1200 lines in
        /// total.
        /// </summary>
        private void BossAnimSample(BossFrame frame, AIActor actor, EnemyState st)
        {
            if (!verboseLogs)
            {
                return;
            }
            float now = Time.unscaledTime;
            float lastMarkedAt;
            // A sample for this id less than one second ago skips the frame. For example, a sample
            // at 10.2 after one at 9.5 is dropped, while one at 10.6 is logged.
            if (bossAnimSampleAt.TryGetValue(frame.id, out lastMarkedAt) && (now - lastMarkedAt) < 1.0f)
            {
                return;
            }
            // The throttle table is emptied once it holds more than 64 ids, so it cannot grow
            // without bound; the cost is that a few ids may log again early.
            if (bossAnimSampleAt.Count > 64)
            {
                bossAnimSampleAt.Clear();
            }
            bossAnimSampleAt[frame.id] = now;
            // The post-increment counts every attempt that got past the throttle, so logging stops
            // for good after the 1200th sample.
            if (bossAnimSamples++ >= 1200L)
            {
                return;
            }
            tk2dSpriteAnimator spriteAnimator = actor.spriteAnimator;
            tk2dBaseSprite introSprite = null;
            tk2dSprite marked;
            if (bossIntroSprites.TryGetValue(frame.id, out marked))
            {
                introSprite = marked;
            }
            tk2dBaseSprite introGun = null;
            if (bossIntroGuns.TryGetValue(frame.id, out marked))
            {
                introGun = marked;
            }
            // If the mirrored sprites are not in the tables, the game's own gull intro component
            // is asked instead; the gun object is read through the GullIntroGun accessor.
            if (introSprite == null || introGun == null)
            {
                GatlingGullIntroDoer gull = actor.GetComponent<GatlingGullIntroDoer>();
                if (gull != null && gull.gullAnimator != null)
                {
                    if (introSprite == null)
                    {
                        introSprite = gull.gullAnimator.Sprite;
                    }
                    if (introGun == null)
                    {
                        GameObject gunObject = GullIntroGun.GetValue(gull) as GameObject;
                        if (gunObject != null)
                        {
                            introGun = gunObject.GetComponent<tk2dSprite>();
                        }
                    }
                }
            }
            // As a last resort, when bit 8 of the frame flags is set, the actor's own sprite is
            // used as the intro sprite.
            if (introSprite == null && (frame.flags & 8) != 0 && actor.sprite != null)
            {
                introSprite = actor.sprite;
            }
            // Throughout the log line, -1 marks a missing sprite, renderer or animator, so it is
            // not confused with a real id or with off (0).
            int bodyOn = actor.sprite != null && actor.sprite.renderer != null && actor.sprite.renderer.enabled ? 1 : 0;
            LogBoth("BOSS-ANIM id=" + frame.id + " timeScale=" + Time.timeScale.ToString("0.00", CultureInfo.InvariantCulture)
                + " intro=" + (clientBossIntro ? 1 : 0) + " gameIntro=" + (GameManager.IsBossIntro ? 1 : 0)
                + " sprite=" + (actor.sprite == null ? -1 : actor.sprite.spriteId) + " bodyOn=" + bodyOn
                + " clip=" + (spriteAnimator == null || spriteAnimator.CurrentClip == null ? "null" : spriteAnimator.CurrentClip.name)
                + " frameIdx=" + (spriteAnimator == null || spriteAnimator.CurrentClip == null ? -1 : spriteAnimator.CurrentFrame)
                + " animOn=" + (spriteAnimator == null ? -1 : (spriteAnimator.enabled ? 1 : 0))
                + " introSpr=" + (introSprite == null ? -1 : introSprite.spriteId)
                + " introOn=" + (introSprite == null || introSprite.renderer == null ? -1 : (introSprite.renderer.enabled ? 1 : 0))
                + " gunSpr=" + (introGun == null ? -1 : introGun.spriteId)
                + " gunOn=" + (introGun == null || introGun.renderer == null ? -1 : (introGun.renderer.enabled ? 1 : 0))
                + " fIntroSpr=" + frame.introSprite
                + " stClip=" + (st == null ? -1 : (int)st.clipIndex) + " stFrame=" + (st == null ? -1 : (int)st.frameIndex)
                + " gullFlags=" + (frame.flags & (1 | 8)) + " flags=" + frame.flags + " phase=" + frame.phase);
        }

        /// <summary>
        /// Watches the gull's executed-phase value from frame to frame and replays the feather
        /// burst once, on the frame it first reaches 11 or more.
        /// </summary>
        private void TrackGullFeatherPhase(BossFrame frame, AIActor actor)
        {
            // Both bits 1 and 8 must be set and the actor must be the gull. Otherwise the
            // remembered phase is dropped, so the next intro starts from a fresh state.
            if ((frame.flags & (1 | 8)) != (1 | 8) || !IsGullIntroActor(actor))
            {
                bossIntroPhaseSeen.Remove(frame.id);
                return;
            }
            byte previous;
            bool hadPrevious = bossIntroPhaseSeen.TryGetValue(frame.id, out previous);
            bossIntroPhaseSeen[frame.id] = frame.gullExecutedPhase;
            // Only an upward crossing fires. For example, 10 then 11 replays the burst, but 11
            // then 12 does not, and neither does the first frame seen for an id, because there is
            // no previous value to compare.
            if (!hadPrevious || previous >= 11 || frame.gullExecutedPhase < 11)
            {
                return;
            }
            ReplayGullFeatherBurst(frame.id, actor);
        }

        /// <summary>
        /// Rebuilds the gull's feather effect locally from its intro component: a particle prefab,
        /// a ring of debris and a screen shake. It also keeps the particle system so
        /// DestroyBossIntroActors can remove it.
        /// </summary>
        private void ReplayGullFeatherBurst(int id, AIActor actor)
        {
            GatlingGullIntroDoer gull = actor.GetComponent<GatlingGullIntroDoer>();
            if (gull == null || gull.feathersVFX == null || actor.sprite == null)
            {
                // Skips are counted and logged with the first missing piece, checked in this
                // order: component, prefab, then sprite.
                ++gullFeatherReplaySkips;
                LogBoth("gull intro feather burst skipped: " + (gull == null ? "no intro component" : (gull.feathersVFX == null ? "no feathers prefab" : "no actor sprite")));
                return;
            }
            // The burst is centred on the sprite bounds, offset from the actor's position, and
            // moved 5 units toward the camera on z.
            Vector3 position = actor.transform.position + actor.sprite.GetBounds().center + new Vector3(0.0f, 0.0f, -5.0f);
            GameObject feathers = SpawnManager.SpawnVFX(gull.feathersVFX, position, gull.feathersVFX.transform.rotation);
            ParticleSystem particles = feathers != null ? feathers.GetComponent<ParticleSystem>() : null;
            if (particles != null)
            {
                // The particle system is stored per id, and any earlier entry is replaced, so
                // teardown and TryMirrorRows see the latest burst.
                bossIntroFeathers[id] = particles;
                particles.Play();
            }
            if (gull.feathersDebris != null)
            {
                // Debris pieces are spread evenly around a circle. With 8 feathers the step is 45
                // degrees; a count of 0 or less still spawns one piece, at angle 0.
                int count = Mathf.Max(1, gull.numFeathersToSpawn);
                for (int i = 0; i < count; i++)
                {
                    float angle = i * (360.0f / count);
                    GameObject debrisObject = SpawnManager.SpawnDebris(gull.feathersDebris, position, Quaternion.identity);
                    DebrisObject debris = debrisObject != null ? debrisObject.GetComponent<DebrisObject>() : null;
                    if (debris == null)
                    {
                        continue;
                    }
                    float distance = UnityEngine.Random.Range(4f, 10f);
                    float planarVelocity = UnityEngine.Random.Range(2f, 5f);
                    float upVelocity = UnityEngine.Random.Range(0.5f, 2f);
                    // The x and y parts of the trigger vector come from rotating the right vector
                    // by the angle and scaling it by a random 4 to 10; the z part carries the
                    // random 2 to 5 planar value.
                    debris.Trigger(((Quaternion.Euler(0f, 0f, angle) * Vector2.right) * distance).WithZ(planarVelocity), upVelocity, 1f);
                }
            }
            GameManager gm = GameManager.Instance;
            if (gm != null && gm.MainCameraController != null && gull.featherShakeSettings != null)
            {
                gm.MainCameraController.DoScreenShake(gull.featherShakeSettings, null, false);
            }
            ++gullFeatherBursts;
            // Every burst is counted, but the confirmation line is logged only on the first burst
            // of the process.
            if (!gullFeatherLogged)
            {
                gullFeatherLogged = true;
                LogBoth("gull intro feather burst replayed on this process");
            }
        }

        /// <summary>
        /// Tears down everything mirrored for one boss id. Game objects are destroyed when still
        /// alive, and the table entries are removed even when their objects are already gone;
        /// FinishGullIntroPresentation then runs last.
        /// </summary>
        private void DestroyBossIntroActors(int id)
        {
            tk2dSprite marked;
            if (bossIntroSprites.TryGetValue(id, out marked) && marked != null)
            {
                UnityEngine.Object.Destroy(marked.gameObject);
            }
            if (bossIntroGuns.TryGetValue(id, out marked) && marked != null)
            {
                UnityEngine.Object.Destroy(marked.gameObject);
            }
            ParticleSystem feathers;
            if (bossIntroFeathers.TryGetValue(id, out feathers) && feathers != null)
            {
                UnityEngine.Object.Destroy(feathers.gameObject);
            }
            bossIntroSprites.Remove(id);
            bossIntroGuns.Remove(id);
            bossIntroFeathers.Remove(id);
            FinishGullIntroPresentation(id);
        }

        /// <summary>
        /// Every numeric field is -1, meaning "nothing found", and found stays false. Callers rely
        /// on these values to tell a missing boss apart from sprite id 0 or height 0.
        /// </summary>
        private static BossIntroSpriteSnapshot EmptyBossIntroSnapshot()
        {
            return new BossIntroSpriteSnapshot { id = -1, spriteId = -1, height = -1, phase = -1 };
        }

        /// <summary>
        /// Sets found and id even when the sprite is null, so a stale table entry reads as found
        /// with the rest of the fields still -1.
        /// </summary>
        private static BossIntroSpriteSnapshot FillBossIntroSnapshot(BossIntroSpriteSnapshot snapshot, int id, tk2dSprite sprite)
        {
            snapshot.found = true;
            snapshot.id = id;
            if (sprite == null)
            {
                return snapshot;
            }
            snapshot.spriteId = sprite.spriteId;
            if (sprite.renderer != null)
            {
                snapshot.rendererReadable = true;
                snapshot.rendererEnabled = sprite.renderer.enabled;
            }
            // Height is the bounds height scaled by 16 and rounded; for example, 2.5 units becomes
            // 40.
            snapshot.height = (int)Math.Round(sprite.GetBounds().size.y * 16.0);
            return snapshot;
        }

        private int SnapshotBossIntroCount()
        {
            return bossIntroSprites.Count;
        }

        /// <summary>
        /// Copies the ids currently in the intro sprite table into a new array. Later changes to
        /// the table do not alter the returned array.
        /// </summary>
        private BossIntroTableSnapshot SnapshotBossIntroTable()
        {
            BossIntroTableSnapshot snapshot = default(BossIntroTableSnapshot);
            int count = bossIntroSprites.Count;
            snapshot.count = count;
            int[] ids = new int[count];
            int copied = 0;
            foreach (int id in bossIntroSprites.Keys)
            {
                ids[copied++] = id;
            }
            snapshot.ids = ids;
            return snapshot;
        }

        /// <summary>
        /// Finds the boss id by a linear scan of enemyStates for the same actor reference. The
        /// first match wins, and a null or unknown actor gives -1.
        /// </summary>
        private int SnapshotBossIntroIdForActor(AIActor actor)
        {
            if (actor == null)
            {
                return -1;
            }
            foreach (KeyValuePair<int, EnemyState> entry in enemyStates)
            {
                EnemyState state = entry.Value;
                if (state != null && object.ReferenceEquals(state.actor, actor))
                {
                    return entry.Key;
                }
            }
            return -1;
        }

        /// <summary>
        /// An id with no mirrored sprite returns the empty snapshot. Phase is added only when a
        /// boss frame exists for the id, and phaseTracked shows that it was.
        /// </summary>
        private BossIntroSpriteSnapshot SnapshotBossIntroSprite(int id)
        {
            BossIntroSpriteSnapshot snapshot = EmptyBossIntroSnapshot();
            tk2dSprite sprite;
            if (!bossIntroSprites.TryGetValue(id, out sprite))
            {
                return snapshot;
            }
            snapshot = FillBossIntroSnapshot(snapshot, id, sprite);
            BossFrame frame = null;
            if (bossFrames.TryGetValue(id, out frame))
            {
                snapshot.phase = frame.phase;
                snapshot.phaseTracked = true;
            }
            return snapshot;
        }

        private BossIntroSpriteSnapshot SnapshotBossIntroSpriteForActor(AIActor actor)
        {
            return SnapshotBossIntroSprite(SnapshotBossIntroIdForActor(actor));
        }

        private BossIntroSpriteSnapshot SnapshotBossIntroGunForActor(AIActor actor)
        {
            return SnapshotBossIntroGun(SnapshotBossIntroIdForActor(actor));
        }

        /// <summary>
        /// Gun snapshots never carry a phase, so phaseTracked stays false.
        /// </summary>
        private BossIntroSpriteSnapshot SnapshotBossIntroGun(int id)
        {
            tk2dSprite sprite;
            if (!bossIntroGuns.TryGetValue(id, out sprite))
            {
                return EmptyBossIntroSnapshot();
            }
            return FillBossIntroSnapshot(EmptyBossIntroSnapshot(), id, sprite);
        }

        /// <summary>
        /// ORs the flags into a running total per boss, so bits once seen stay set. For example, 1
        /// then 8 stores 9. BeginClientBossIntro clears the totals.
        /// </summary>
        private void RecordBossIntroFlags(int bossId, byte flags)
        {
            byte current;
            if (!bossIntroFlagsSeen.TryGetValue(bossId, out current))
            {
                current = 0;
            }
            bossIntroFlagsSeen[bossId] = (byte)(current | flags);
        }

        /// <summary>
        /// Fills gauge fields only for this process's own slot and a boss that has a frame. Before
        /// any return it still fills in the slot and boss id, so the caller can label a row that
        /// failed.
        /// </summary>
        public bool TrySlotFields(int playerSlot, int bossId, out ClientGaugeSlotFields fields)
        {
            fields = default(ClientGaugeSlotFields);
            fields.playerSlot = playerSlot;
            fields.bossId = bossId;
            if (playerSlot != mySlot)
            {
                return false;
            }
            BossFrame frame;
            if (!bossFrames.TryGetValue(bossId, out frame) || frame == null)
            {
                return false;
            }
            byte aggregate;
            // With no recorded total yet, the aggregate falls back to the current frame's flags.
            if (!bossIntroFlagsSeen.TryGetValue(bossId, out aggregate))
            {
                aggregate = frame.flags;
            }
            fields.known = true;
            fields.flagsRaw = frame.flags;
            fields.flagsAggregate = aggregate;
            fields.phase = frame.phase;
            fields.introRunning = (frame.flags & 1) != 0;
            fields.hasMaterial = (frame.flags & 8) != 0;
            fields.materialVisible = (frame.flags & 16) != 0;
            fields.introSprite = frame.introSprite;
            fields.introX = frame.introPosition.x;
            fields.introY = frame.introPosition.y;
            fields.introZ = frame.introPosition.z;
            fields.introHeight = frame.introHeight;
            fields.gunSprite = frame.gunSprite;
            fields.clientIntroFrames = clientBossIntroFrames;
            fields.cameraX = frame.camera.x;
            fields.cameraY = frame.camera.y;
            fields.zoomTarget = frame.zoomTarget;
            fields.zoomCurrent = frame.zoomCurrent;
            return true;
        }

        /// <summary>
        /// Returns one row describing the mirrored body sprite for a boss, or false if none exists.
        /// The gun sprite id is -1 when there is no gun, and featherCount is 1 or 0 depending only
        /// on whether a feather system is stored.
        /// </summary>
        public bool TryMirrorRows(int bossId, out ClientGaugeMirrorRow[] rows)
        {
            rows = null;
            tk2dSprite bodySprite;
            if (!bossIntroSprites.TryGetValue(bossId, out bodySprite) || bodySprite == null)
            {
                return false;
            }
            ClientGaugeMirrorRow row = default(ClientGaugeMirrorRow);
            row.playerSlot = mySlot;
            row.bossId = bossId;
            row.spriteId = bodySprite.spriteId;
            tk2dSprite gunSprite;
            row.gunSpriteId = bossIntroGuns.TryGetValue(bossId, out gunSprite) && gunSprite != null ? gunSprite.spriteId : -1;
            row.featherCount = bossIntroFeathers.ContainsKey(bossId) ? 1 : 0;
            BossFrame frame;
            row.phase = bossFrames.TryGetValue(bossId, out frame) ? frame.phase : -1;
            row.rendererReadable = bodySprite.renderer != null;
            row.rendererEnabled = bodySprite.renderer != null && bodySprite.renderer.enabled;
            row.height = (int)Math.Round(bodySprite.GetBounds().size.y * 16.0);
            Vector3 position = bodySprite.transform.position;
            row.x = position.x;
            row.y = position.y;
            row.z = position.z;
            rows = new ClientGaugeMirrorRow[] { row };
            return true;
        }

        public string ClientGaugeCapabilities
        {
            get
            {
                return ClientGaugeCapabilityString;
            }
        }

        /// <summary>
        /// Plays the Old King's throne clip on the client while bit 1 is set: phase 4 or higher
        /// gives throne_throned, and lower phases give throne_idle.
        /// </summary>
        private void TryStartClientOldKingIntro(BossFrame frame, AIActor actor)
        {
            if (hosting || !clientBossIntro || actor == null || (frame.flags & 1) == 0)
            {
                return;
            }
            if (actor.EnemyGuid != OldKingGuid)
            {
                return;
            }
            tk2dSpriteAnimator animator = actor.spriteAnimator;
            if (animator == null)
            {
                return;
            }
            string desiredClip = frame.phase >= 4 ? "throne_throned" : "throne_idle";
            // The clip is restarted only when the desired clip changes, for example on the first
            // frame with phase 4, so that replaying it every frame does not reset the animation.
            if (clientOldKingIntroStarted && clientOldKingIntroClip == desiredClip)
            {
                return;
            }
            // If the animator's library lacks the clip, nothing is marked as started, so the check
            // runs again on the next frame.
            if (animator.Library == null || animator.Library.GetClipByName(desiredClip) == null)
            {
                return;
            }
            animator.enabled = true;
            animator.Play(desiredClip);
            clientOldKingIntroStarted = true;
            clientOldKingIntroClip = desiredClip;
            LogBoth("oldking client intro clip id=" + frame.id + " clip=" + desiredClip + " phase=" + frame.phase);
        }

        /// <summary>
        /// Starts Meduzi's intro clip once per client intro, while bit 1 is set. It begins from the
        /// host's clip frame, but only after the actor's animator is idle or disabled.
        /// </summary>
        private void TryStartClientMeduziIntro(BossFrame frame, AIActor actor)
        {
            if (hosting || !clientBossIntro || clientMeduziIntroStarted || actor == null)
            {
                return;
            }
            if ((frame.flags & 1) == 0)
            {
                return;
            }
            if (actor.aiAnimator != null && actor.aiAnimator.enabled && !actor.aiAnimator.IsIdle())
            {
                return;
            }
            EnemyState state;
            // The enemy state must belong to this actor, and a frameIndex of 255 is skipped.
            if (!enemyStates.TryGetValue(frame.id, out state) || state.actor != actor || state.frameIndex == 255)
            {
                return;
            }
            tk2dSpriteAnimator animator = actor.spriteAnimator;
            if (animator == null || animator.Library == null || animator.Library.clips == null || state.clipIndex >= animator.Library.clips.Length)
            {
                return;
            }
            tk2dSpriteAnimationClip clip = animator.Library.clips[state.clipIndex];
            // The state's clip index must name a clip called intro that has at least one frame.
            if (clip == null || clip.name != "intro" || clip.frames == null || clip.frames.Length == 0)
            {
                return;
            }
            try
            {
                MeduziIntroDoer doer = actor.GetComponent<MeduziIntroDoer>();
                if (doer == null)
                {
                    return;
                }
                if (actor.aiAnimator != null)
                {
                    // The actor's animator is disabled so it does not override the sprite animator
                    // while the intro clip plays.
                    actor.aiAnimator.enabled = false;
                }
                clientMeduziIntroActor = actor;
                clientMeduziIntroId = frame.id;
                clientMeduziIntroStarted = true;
                MeduziBodyReplay replay = MeduziBodyReplayFor(frame.id, actor);
                replay.MuteRoot(animator);
                // The animator's ignoreTimeScale value is saved on the replay before it is forced
                // to true.
                replay.introIgnoreTimeScale = animator.ignoreTimeScale;
                animator.ignoreTimeScale = true;
                animator.enabled = true;
                animator.Stop();
                animator.Play(clip, 0.0f, state.clipFps, true);
                // The start frame is clamped to the clip. For example, frameIndex 20 on a 12-frame
                // clip seeks to frame 11.
                EnemyChildPlayback.Seek(animator, Mathf.Clamp(state.frameIndex, 0, clip.frames.Length - 1), false);
                LogBoth("meduzi client intro clip started id=" + frame.id + " clip=" + (actor.spriteAnimator.CurrentClip == null ? "none" : actor.spriteAnimator.CurrentClip.name));
            }
            catch (Exception ex)
            {
                // On any failure, the Meduzi root state for this id is dropped; the started flag
                // set above is not reset here.
                DropMeduziRoot(frame.id);
                LogBoth("meduzi client intro clip failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Enters the client's intro mode once. It clears the per-intro flags and logs, ends any
        /// personal pause first, then saves pausing, zoom and minimap state for EndClientBossIntro
        /// and locks input, camera and UI.
        /// </summary>
        private void BeginClientBossIntro()
        {
            if (clientBossIntro)
            {
                return;
            }
            bossIntroFlagsSeen.Clear();
            ++clientBossIntroFrames;
            clientMeduziIntroStarted = false;
            clientOldKingIntroStarted = false;
            clientOldKingIntroClip = null;
            bossIntroNoMaterialLogged.Clear();
            GameManager gm = GameManager.Instance;
            // A personal pause is ended and handed off before the intro flag and input override
            // are set.
            if (personalPauseActive)
            {
                EndPersonalBook();
                HandoffPersonalPause();
            }
            clientBossIntro = true;
            LogBoth("BOSS-CLIENT-INTRO-BEGIN t=" + Time.unscaledTime.ToString("0.000", CultureInfo.InvariantCulture)
                + " gameIntro=" + (GameManager.IsBossIntro ? 1 : 0) + " timeScale=" + Time.timeScale.ToString("0.00", CultureInfo.InvariantCulture));
            // The saved values are only written here and are read back by EndClientBossIntro, so
            // each Begin must be matched by exactly one End.
            bossSavedPreventPausing = gm.PreventPausing;
            gm.PreventPausing = true;
            bossSavedZoomTarget = gm.MainCameraController.OverrideZoomScale;
            bossSavedZoomCurrent = gm.MainCameraController.CurrentZoomScale;
            GameManager.IsBossIntro = true;
            gm.PrimaryPlayer.SetInputOverride("etgm-boss-intro");
            GameManager.IsBossIntro = true;
            gm.MainCameraController.StopTrackingPlayer();
            gm.MainCameraController.SetManualControl(true, false);
            GameUIRoot.Instance.HideCoreUI("etgm-boss-intro");
            GameUIRoot.Instance.ToggleLowerPanels(false, false, "etgm-boss-intro");
            // The minimap instance is kept so the End call restores the same object; a missing
            // minimap skips both the save and the restore.
            bossIntroMinimap = Minimap.Instance;
            if (bossIntroMinimap != null)
            {
                bossSavedPreventMinimap = bossIntroMinimap.TemporarilyPreventMinimap;
                bossIntroMinimap.ToggleMinimap(false, false);
                bossIntroMinimap.TemporarilyPreventMinimap = true;
            }
        }

        /// <summary>
        /// Leaves intro mode. It stops client-started boss clips and restores minimap, time
        /// multiplier, pausing, input, camera, zoom and UI in that order.
        /// </summary>
        private void EndClientBossIntro()
        {
            if (!clientBossIntro)
            {
                return;
            }
            // The flag is cleared first, so a repeated call returns at the guard above.
            clientBossIntro = false;
            if (clientOldKingIntroStarted)
            {
                clientOldKingIntroStarted = false;
                clientOldKingIntroClip = null;
                // Every Old King actor's animator is stopped and disabled; any exception during
                // the scan is ignored so that the restore steps below still run.
                try
                {
                    foreach (EnemyState bookState in enemyStates.Values)
                    {
                        AIActor oldKing = bookState.actor;
                        if (oldKing == null || oldKing.EnemyGuid != OldKingGuid || oldKing.spriteAnimator == null)
                        {
                            continue;
                        }
                        oldKing.spriteAnimator.Stop();
                        oldKing.spriteAnimator.enabled = false;
                    }
                }
                catch (Exception)
                {
                }
            }
            if (clientMeduziIntroStarted)
            {
                EndClientMeduziIntro();
            }
            LogBoth("BOSS-CLIENT-INTRO-END t=" + Time.unscaledTime.ToString("0.000", CultureInfo.InvariantCulture) + " timeScale=" + Time.timeScale.ToString("0.00", CultureInfo.InvariantCulture));
            if (bossIntroMinimap != null)
            {
                // Only the minimap's prevent flag is restored; the minimap is not toggled back on
                // here.
                bossIntroMinimap.TemporarilyPreventMinimap = bossSavedPreventMinimap;
            }
            bossIntroMinimap = null;
            BraveTime.ClearMultiplier(gameObject);
            GameManager.IsBossIntro = false;
            GameManager gm = GameManager.Instance;
            // Without a GameManager, the steps below are skipped, but the intro flag and time
            // multiplier are already reset.
            if (gm == null)
            {
                return;
            }
            gm.PreventPausing = bossSavedPreventPausing;
            if (gm.PrimaryPlayer != null)
            {
                gm.PrimaryPlayer.ClearInputOverride("etgm-boss-intro");
            }
            if (gm.MainCameraController != null)
            {
                gm.MainCameraController.StartTrackingPlayer();
                gm.MainCameraController.SetManualControl(false, true);
                gm.MainCameraController.OverrideZoomScale = bossSavedZoomTarget;
                gm.MainCameraController.CurrentZoomScale = bossSavedZoomCurrent;
            }
            if (GameUIRoot.Instance != null)
            {
                GameUIRoot.Instance.bossController.EndBossPortraitEarly();
                GameUIRoot.Instance.ToggleLowerPanels(true, false, "etgm-boss-intro");
                GameUIRoot.Instance.ShowCoreUI("etgm-boss-intro");
            }
        }

        /// <summary>
        /// Each frame, points the local camera at the host's camera position for the boss room the
        /// local player is in, while host frames keep arriving. It gives control back once they
        /// stop.
        /// </summary>
        private void TickBossCameraLease(GameManager gm)
        {
            if (gm == null || gm.MainCameraController == null)
            {
                return;
            }
            CameraController camera = gm.MainCameraController;
            // The lease is wanted only outside a client intro, while the host reports manual
            // camera control, when the last boss frame is at most 3 seconds old, and when the game
            // is not paused.
            bool should = !clientBossIntro && bossHostManualCamera && (Time.unscaledTime - bossReceivedAt) <= 3.0f && !gm.IsPaused;
            if (should)
            {
                BossFrame room = null;
                RoomHandler localRoom = gm.PrimaryPlayer != null ? gm.PrimaryPlayer.CurrentRoom : null;
                // The first boss frame whose room matches the local player's room base position is
                // used; with no match the camera is left alone.
                foreach (BossFrame frame in bossFrames.Values)
                {
                    if (localRoom != null && frame.room == localRoom.area.basePosition)
                    {
                        room = frame;
                        break;
                    }
                }
                if (room == null)
                {
                    return;
                }
                // Camera state is saved only when the lease is first applied, so later frames do
                // not overwrite the saved values with the lease's own values.
                if (!bossCameraLeaseApplied)
                {
                    bossCameraLeaseApplied = true;
                    bossCameraLeaseSavedManual = camera.ManualControl;
                    bossCameraLeaseSavedPosition = camera.OverridePosition;
                    bossCameraLeaseFrames = 0;
                    camera.StopTrackingPlayer();
                    camera.SetManualControl(true, false);
                }
                // The frame's camera point is placed at z = -10, and that value is remembered so
                // release can tell whether anything else moved the camera since.
                camera.OverridePosition = room.camera.ToVector3ZUp(-10.0f);
                bossCameraLeaseAppliedPosition = camera.OverridePosition;
                ++bossCameraLeaseFrames;
                return;
            }
            if (!bossCameraLeaseApplied)
            {
                return;
            }
            bossCameraLeaseApplied = false;
            // During a client intro, the intro owns the camera, so release only clears the flag.
            if (clientBossIntro)
            {
                return;
            }
            bool deathOwnsCamera = bossDeathView != null;
            if (!deathOwnsCamera && !gm.IsPaused)
            {
                // The saved position is restored if the camera still sits where the lease put it,
                // or if it was not manual before the lease.
                if (camera.OverridePosition == bossCameraLeaseAppliedPosition || !bossCameraLeaseSavedManual)
                {
                    camera.OverridePosition = bossCameraLeaseSavedPosition;
                }
                if (camera.ManualControl)
                {
                    camera.SetManualControl(false, false);
                }
                camera.StartTrackingPlayer();
                PlayerController localPlayer = gm.PrimaryPlayer;
                // A living local player is made visible again, and its renderer is enabled, after
                // the camera returns.
                if (localPlayer != null && !localPlayer.IsGhost && localPlayer.sprite != null && localPlayer.sprite.renderer != null)
                {
                    localPlayer.IsVisible = true;
                    localPlayer.sprite.renderer.enabled = true;
                }
            }
            else if (camera.OverridePosition == bossCameraLeaseAppliedPosition)
            {
                camera.OverridePosition = bossCameraLeaseSavedPosition;
                if (camera.ManualControl)
                {
                    camera.SetManualControl(bossCameraLeaseSavedManual, false);
                }
                if (!bossCameraLeaseSavedManual)
                {
                    camera.StartTrackingPlayer();
                }
            }
            LogBoth("BOSS-CAMERA-LEASE release frames=" + bossCameraLeaseFrames + " restored=" + (deathOwnsCamera ? (bossCameraLeaseSavedManual ? 1 : 0) : 0));
        }

        /// <summary>
        /// Counts frames in which a boss bar is wanted (visibleCount above 0) and frames in which
        /// the bar is actually active. Active frames are counted even when none is wanted, so the
        /// two totals can be compared.
        /// </summary>
        private void BossBarCountFrames(int visibleCount)
        {
            GameUIRoot ui = GameUIRoot.Instance;
            if (ui == null)
            {
                return;
            }
            if (visibleCount > 0)
            {
                ++bossBarFramesWant;
                if (ui.bossController.IsActive)
                {
                    ++bossBarFramesLit;
                }
            }
            else if (ui.bossController.IsActive)
            {
                ++bossBarFramesLit;
            }
        }
    }
}
