/*
 * Enemy-related sync inside the plugin's partial class: form counters and throttled form logs, a
 * ghost-fade effect on keybullet enemies, the pose of guns held by enemies, and enemy health
 * replication. The sending tick sorts the health of tracked enemies into spawn, delta and snapshot
 * batches and broadcasts them in packets of at most 82 records. The client validates each packet
 * and applies the records to actors it has already resolved. Records for unresolved actors are
 * deferred for up to six seconds. Most maps are keyed by the same integer ids as enemyStates and
 * are pruned against it, so an id missing from enemyStates eventually loses its health, sequence
 * and log entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Client progress log of the form counters, written only when the received or applied
        /// count has changed since the last line. Lines are spaced at least 15 frames apart, but
        /// that spacing is skipped while enemyFormLoggedRecv is negative. For example, after a line
        /// at frame 100, a change at frame 110 waits, and one at frame 115 logs because 115-100 is
        /// not below 15.
        /// </summary>
        private void LogEnemyFormClient()
        {
            // && binds tighter than ||, so this returns when the code is not a client, or when
            // neither verbose logs nor trace-all are on.
            if (!IsClient || !verboseLogs && !EnemyFormTraceAll()) return;
            // Nothing new to report; without this check the same numbers would repeat every 15
            // frames.
            if (enemyFormReceived == enemyFormLoggedRecv && enemyFormApplied == enemyFormLoggedApplied) return;
            if (Time.frameCount - enemyFormClientLogFrame < 15 && enemyFormLoggedRecv >= 0) return;
            enemyFormClientLogFrame = Time.frameCount;
            // These snapshots feed the change check above on later calls.
            enemyFormLoggedRecv = enemyFormReceived; enemyFormLoggedApplied = enemyFormApplied;
            // Environment.TickCount is cast unchecked to uint, so after it wraps negative it still
            // prints as a positive count.
            LogBoth("FORM-CLIENT tc=" + unchecked((uint)Environment.TickCount) + " recv=" + enemyFormReceived
                + " applied=" + enemyFormApplied + " unknown=" + enemyFormUnknown + " invalid=" + enemyFormInvalid);
        }

        private void TickEnemyFormClient()
        {
            LogEnemyFormClient();
        }

        /// <summary>
        /// Empties every form batch, dedup and cache collection and sets both timers back to zero;
        /// the counters are left as they are.
        /// </summary>
        private void ClearEnemyForm()
        {
            enemyFormBatch.Clear();
            enemyFormLastSent.Clear();
            enemyFormSeqSeen.Clear();
            enemyFormScratchIds.Clear();
            enemyFormSkipped.Clear();
            enemyFormDisplacerOutlineMaterials.Clear();
            enemyFormNextAt = 0f;
            enemyFormRefreshAt = 0f;
        }
        // form counters; 0 without a plugin instance
        public static long EnemyFormSent { get { return Instance == null ? 0 : Instance.enemyFormSent; } }
        public static long EnemyFormReceived { get { return Instance == null ? 0 : Instance.enemyFormReceived; } }
        public static long EnemyFormApplied { get { return Instance == null ? 0 : Instance.enemyFormApplied; } }
        public static long EnemyFormUnknown { get { return Instance == null ? 0 : Instance.enemyFormUnknown; } }
        public static long EnemyFormInvalid { get { return Instance == null ? 0 : Instance.enemyFormInvalid; } }

        /// <summary>
        /// At most 16 lines in total. The enemyFormLogLines counter is shared with the keybullet
        /// failure log, which stops at 8, so failures there use up part of this budget.
        /// </summary>
        private void LogEnemyForm()
        {
            if (enemyFormLogLines >= 16) return;
            // Stays silent until something has been sent or received, so an idle session does not
            // burn the line budget.
            if (enemyFormSent == 0 && enemyFormReceived == 0) return;
            enemyFormLogLines++;
            LogBoth("FORM sent=" + enemyFormSent + " recv=" + enemyFormReceived
                + " applied=" + enemyFormApplied + " unknown=" + enemyFormUnknown + " invalid=" + enemyFormInvalid);
        }

        // =================================================================================
        // ghost keybullets: while the loop state is active the body gets the blend shader, a
        // raised height, and a sprite/shadow alpha driven by the current clip progress.
        // Leaving the state restores shader, material, alpha and height.
        // =================================================================================
        private void ApplyKeybulletFade(AIActor actor, byte adapter, byte state)
        {
            // Starts or stops the fade for one actor; TickKeybulletFades calls it again every
            // frame while the fade is applied.
            if (actor == null || actor.sprite == null || actor.sprite.renderer == null) return;
            int id = 0;
            // An actor whose instance id cannot be read is skipped entirely.
            try { id = actor.GetInstanceID(); } catch (Exception) { return; }
            // Only adapter 6 with state 3 counts as active; TickKeybulletFades passes exactly
            // these values to keep an applied fade going.
            bool active = (adapter == 6)
                && (state == 3);
            KeybulletFade rec;
            // A stored record is reused only when it belongs to this same actor object, so a
            // recycled id gets a fresh record. With no usable record and an inactive state there
            // is nothing to restore, so nothing is allocated.
            if (!keybulletFades.TryGetValue(id, out rec) || rec == null
                || !object.ReferenceEquals(rec.actor, actor)) {
                if (!active) return;
                rec = new KeybulletFade { actor = actor };
                keybulletFades[id] = rec;
            }
            try {
                tk2dBaseSprite sprite = actor.sprite;
                // Black phantoms never get the blend shader. If a fade was applied before the
                // actor became a phantom, only alpha is restored and the shader references are
                // dropped. This branch never sets applied, so TickKeybulletFades does not re-run
                // phantom records.
                if (actor.IsBlackPhantom) {
                    // black phantoms keep their shader: only alpha and height are restored or raised
                    if (rec.applied) {
                        rec.applied = false;
                        Color bp = sprite.color;
                        // Alpha is put back only if it still equals what this code last wrote
                        // (within 0.0001), so a change made elsewhere in the meantime is kept.
                        if (Mathf.Abs(bp.a - rec.lastWrittenAlpha) <= 0.0001f) { bp.a = rec.originalAlpha; sprite.color = bp; }
                        if (rec.shadow != null) { Color sd = rec.shadow.color;
                            if (Mathf.Abs(sd.a - rec.lastWrittenShadowAlpha) <= 0.0001f) { sd.a = rec.originalShadowAlpha; rec.shadow.color = sd; } }
                        rec.originalShader = null; rec.originalMaterial = null;
                    }
                    if (active) {
                        // The original height is captured only on the first raise; otherwise later
                        // calls would record the raised 1f as the original.
                        if (!rec.heightRaised) { rec.originalHeight = sprite.HeightOffGround; rec.heightRaised = true; }
                        sprite.HeightOffGround = 1f; sprite.UpdateZDepth();
                    } else if (rec.heightRaised) {
                        rec.heightRaised = false;
                        sprite.HeightOffGround = rec.originalHeight; sprite.UpdateZDepth();
                    }
                    return;
                }
                Material m = sprite.renderer.material;
                if (active) {
                    // The originals (shader, material, alpha, shadow alpha, override flag) are
                    // captured once per applied period and restored on the inactive branch.
                    if (!rec.applied) {
                        rec.originalShader = m != null ? m.shader : null;
                        rec.originalMaterial = sprite.renderer.sharedMaterial;
                        rec.originalAlpha = sprite.color.a;
                        rec.lastWrittenAlpha = rec.originalAlpha;
                        tk2dSprite shadow = actor.ShadowObject != null ? actor.ShadowObject.GetComponent<tk2dSprite>() : null;
                        rec.shadow = shadow;
                        // Starting lastWritten at the original value means a restore before any
                        // alpha write still passes the equality test.
                        if (shadow != null) { rec.originalShadowAlpha = shadow.color.a; rec.lastWrittenShadowAlpha = rec.originalShadowAlpha; }
                        rec.originalUsesOverride = sprite.usesOverrideMaterial;
                        rec.applied = true;
                    }
                    bool relower = !rec.heightRaised;
                    if (relower) { rec.originalHeight = sprite.HeightOffGround; rec.heightRaised = true; }
                    // Resets the absence counter used by TickKeybulletFades.
                    rec.misses = 0;
                    Shader bulletShader = ShaderCache.Acquire(KeybulletBlendShader);
                    // The shader is swapped, and the vertex-color float set, only when the
                    // material does not already use the blend shader, so repeated per-frame calls
                    // do no material work.
                    if (bulletShader != null && m != null && m.shader != bulletShader) {
                        sprite.usesOverrideMaterial = true;
                        m.shader = bulletShader;
                        m.SetFloat(KeybulletVertexColor, 1f);
                    }
                    sprite.HeightOffGround = 1f; sprite.UpdateZDepth();
                    // shadow may have appeared or changed since the fade started
                    tk2dSprite shadowLive = actor.ShadowObject != null ? actor.ShadowObject.GetComponent<tk2dSprite>() : null;
                    // When the shadow object changed, the old shadow gets its alpha back (only if
                    // still ours), and the new shadow's current alpha becomes both its original
                    // and its last-written value.
                    if (!object.ReferenceEquals(shadowLive, rec.shadow)) {
                        if (rec.shadow != null) { Color rs = rec.shadow.color; if (Mathf.Abs(rs.a - rec.lastWrittenShadowAlpha) <= 0.0001f) { rs.a = rec.originalShadowAlpha; rec.shadow.color = rs; } }
                        rec.shadow = shadowLive;
                        if (shadowLive != null) rec.originalShadowAlpha = shadowLive.color.a;
                        rec.lastWrittenShadowAlpha = shadowLive != null ? shadowLive.color.a : 0f;
                    }
                    // Alpha is 1.5 - 1.5 * progress, clamped to [0,1]. Progress 0 gives 1 (clamped
                    // from 1.5), 1/3 gives 1.0, 0.5 gives 0.75 and 1 gives 0, so the sprite stays
                    // opaque for the first third of the clip and then fades out linearly.
                    float keyAlpha = Mathf.Clamp01(Mathf.Lerp(1.5f, 0f, actor.aiAnimator.CurrentClipProgress));
                    Color c = sprite.color;
                    // Writes happen only when alpha is off by more than 0.01. lastWrittenAlpha
                    // moves only on a write, which keeps the restore comparison exact.
                    if (Mathf.Abs(c.a - keyAlpha) > 0.01f) {
                        c.a = keyAlpha; sprite.color = c; rec.lastWrittenAlpha = keyAlpha;
                    }
                    if (rec.shadow != null) {
                        Color sc = rec.shadow.color;
                        if (Mathf.Abs(sc.a - keyAlpha) > 0.01f) { sc.a = keyAlpha; rec.shadow.color = sc; rec.lastWrittenShadowAlpha = keyAlpha; }
                    }
                } else {
                    // Restores in reverse: shader, shared material, override flag, then both
                    // alphas, each guarded so that values changed elsewhere survive.
                    if (rec.applied) {
                        rec.applied = false;
                        if (rec.originalShader != null && m != null && m.shader != rec.originalShader) m.shader = rec.originalShader;
                        if (rec.originalMaterial != null) sprite.renderer.sharedMaterial = rec.originalMaterial;
                        sprite.usesOverrideMaterial = rec.originalUsesOverride;
                        Color c = sprite.color;
                        if (Mathf.Abs(c.a - rec.lastWrittenAlpha) <= 0.0001f) { c.a = rec.originalAlpha; sprite.color = c; }
                        if (rec.shadow != null) {
                            Color sc = rec.shadow.color;
                            if (Mathf.Abs(sc.a - rec.lastWrittenShadowAlpha) <= 0.0001f) { sc.a = rec.originalShadowAlpha; rec.shadow.color = sc; }
                        }
                        rec.originalShader = null; rec.originalMaterial = null;
                    }
                    // The height is restored separately from applied, because the black phantom
                    // branch can raise it without applying.
                    if (rec.heightRaised) {
                        rec.heightRaised = false;
                        sprite.HeightOffGround = rec.originalHeight;
                        sprite.UpdateZDepth();
                    }
                }
            } catch (Exception e) {
                // Failures are logged only while the shared enemyFormLogLines counter is below 8.
                if (enemyFormLogLines < 8) { enemyFormLogLines++;
                    LogBoth("keybullet fade apply failed id=" + id + " " + e.GetType().Name + ":" + e.Message); }
            }
        }

        // service every frame: drops fades whose actor is gone for two ticks and re-applies
        // the applied ones
        private void TickKeybulletFades()
        {
            // Builds a map from instance id to live actor out of enemyStates, then checks each
            // fade record against it.
            if (keybulletFades.Count == 0) return;
            keybulletFadeActor.Clear();
            foreach (KeyValuePair<int, EnemyState> st in enemyStates) {
                EnemyState s = st.Value; if (s == null || s.actor == null) continue;
                int aid = 0; try { aid = s.actor.GetInstanceID(); } catch (Exception) { continue; }
                keybulletFadeActor[aid] = s.actor;
            }
            keybulletFadeScratch.Clear();
            // The keys are copied first because records are removed from keybulletFades inside the
            // loop.
            foreach (KeyValuePair<int, KeybulletFade> kv in keybulletFades) keybulletFadeScratch.Add(kv.Key);
            for (int i = 0; i < keybulletFadeScratch.Count; i++) {
                int aid = keybulletFadeScratch[i]; KeybulletFade rec = keybulletFades[aid]; if (rec == null) continue;
                AIActor live = null; keybulletFadeActor.TryGetValue(aid, out live);
                // A missing actor, or a different actor under the same id, counts a miss. The
                // record is dropped on the second consecutive miss, so a one-frame gap keeps the
                // fade.
                if (live == null || !object.ReferenceEquals(live, rec.actor)) {
                    if (++rec.misses >= 2) keybulletFades.Remove(aid);
                    continue;
                }
                rec.misses = 0;
                // Only applied records are re-driven, with the active values, so alpha keeps
                // following clip progress and the shader is reasserted. Other records are only
                // kept alive or expired.
                if (rec.applied) ApplyKeybulletFade(live, 6, 3);
            }
        }

        /// <summary>
        /// Drops every record without restoring any sprite; callers use it when the tracked actors
        /// no longer need their looks put back.
        /// </summary>
        private void ClearKeybulletFades()
        {
            keybulletFades.Clear(); keybulletFadeScratch.Clear(); keybulletFadeActor.Clear();
        }

        // =================================================================================
        // native enemy held-gun replica: the pose (flags, rotation, height tier) is sampled
        // from the real gun and applied back onto the real gun and hand transforms.
        // Flags: 1 present, 2 flipped, 4 alternate attach point, 8 sprite FlipY, 16 high hands.
        // =================================================================================

        // per-gun cache, filled by the Gun.Flip hook and on first resolve
        private static NativeEnemyGun EnemyGunCache(Gun gun)
        {
            // Creates the entry on first request, so each Gun has exactly one NativeEnemyGun for
            // its lifetime in the map.
            NativeEnemyGun cached;
            if (!NativeEnemyGuns.TryGetValue(gun, out cached)) NativeEnemyGuns.Add(gun, cached = new NativeEnemyGun());
            return cached;
        }

        /// <summary>
        /// Removes the gun's entry so the map does not keep destroyed guns.
        /// </summary>
        public static void EnemyGunDestroyed(Gun __instance)
        {
            NativeEnemyGuns.Remove(__instance);
        }

        /// <summary>
        /// Records the flip only for guns owned by an AIActor that are either its shooter's current
        /// gun or sit under a GunHandController; other guns keep no entry from this path.
        /// </summary>
        public static void EnemyGunFlipPrefix(Gun __instance, bool flipped)
        {
            AIActor owner = __instance.CurrentOwner as AIActor;
            if (owner == null) return;
            if ((owner.aiShooter == null || owner.aiShooter.CurrentGun != __instance)
                && __instance.GetComponentInParent<GunHandController>() == null) return;
            EnemyGunCache(__instance).flipped = flipped;
        }

        /// <summary>
        /// The normal and flipped attach positions and the replica hands are read from the shooter
        /// once per gun. After that the cached values are returned even if a later shooter is
        /// passed.
        /// </summary>
        private static NativeEnemyGun ResolveEnemyGun(Gun gun, AIShooter shooter)
        {
            NativeEnemyGun cached = EnemyGunCache(gun);
            if (!cached.resolved) {
                cached.normal = (Vector3)EnemyGunNormalPosition.GetValue(shooter);
                cached.alternate = (Vector3)EnemyGunFlippedPosition.GetValue(shooter);
                cached.hands = AttachedReplicaHands(shooter);
                cached.resolved = true;
            }
            return cached;
        }

        private static EnemyGunPose SampleEnemyGunPose(AIActor actor)
        {
            AIShooter shooter = actor.aiShooter;
            Gun gun = shooter != null ? shooter.CurrentGun : null;
            if (gun == null) return default(EnemyGunPose);
            tk2dBaseSprite sprite = gun.GetSprite();
            NativeEnemyGun cached = ResolveEnemyGun(gun, shooter);
            EnemyGunPose pose = default(EnemyGunPose);
            // Unity's Vector3 == is an approximate comparison. Alternate is reported only when the
            // two stored positions differ, since otherwise the two would be indistinguishable.
            bool alternate = shooter.gunAttachPoint.localPosition == cached.alternate && cached.alternate != cached.normal;
            // The exact 0.15 is the value the apply side writes for high hands when flag 16 is
            // set.
            bool handsHigh = cached.hands != null && cached.hands.Count > 0 && cached.hands[0].sprite.HeightOffGround == 0.15f;
            // For example, a present, flipped gun with sprite FlipY gives 1|2|8 = 11.
            pose.flags = (byte)(1 | (cached.flipped ? 2 : 0) | (alternate ? 4 : 0) | (sprite.FlipY ? 8 : 0) | (handsHigh ? 16 : 0));
            // DeltaAngle maps the angle into (-180, 180] and the factor 16 stores sixteenths of a
            // degree. An angle of 350 degrees becomes -10, stored as -160, which fits easily in a
            // short.
            pose.rotation = (short)Mathf.RoundToInt(Mathf.DeltaAngle(0f, gun.transform.parent.localEulerAngles.z) * 16f);
            float height = sprite.HeightOffGround;
            // Only these three exact heights get tiers 1 to 3; anything else is tier 0, which the
            // apply side treats as leaving the height alone.
            pose.heightTier = height == -0.075f ? (byte)1 : height == 0.875f ? (byte)2 : height == 0.25f ? (byte)3 : (byte)0;
            return pose;
        }

        /// <summary>
        /// Rotation and flags are rewritten only when the gun object or the value changed since the
        /// last call. Height, z-depth and hands are updated on every call.
        /// </summary>
        private void ApplyReplicaEnemyGunPose(ReplicaStackView view, EnemyState state, bool handVisible)
        {
            AIShooter shooter = view.shooter;
            Gun gun = shooter != null ? shooter.CurrentGun : null;
            EnemyGunPose pose = state.gunPose;
            // Flag 1 marks a sampled pose; a default pose has no flags, so nothing is applied.
            if (gun == null || (pose.flags & 1) == 0) return;
            NativeEnemyGun cached = ResolveEnemyGun(gun, shooter);
            tk2dBaseSprite sprite = gun.GetSprite();
            bool newGun = view.posedGun != gun;
            if (newGun || view.lastGunPose.rotation != pose.rotation) {
                // Reverses the sampling scale, for example -160 / 16 = -10 degrees.
                gun.transform.parent.localRotation = Quaternion.Euler(0f, 0f, pose.rotation / 16f);
                sprite.ForceRotationRebuild();
            }
            if (newGun || view.lastGunPose.flags != pose.flags) {
                // Flag 4 picks the alternate attach point, flag 2 drives the gun's own flip
                // handling and flag 8 sets the sprite's FlipY.
                shooter.gunAttachPoint.localPosition = (pose.flags & 4) != 0 ? cached.alternate : cached.normal;
                gun.HandleSpriteFlip((pose.flags & 2) != 0);
                sprite.FlipY = (pose.flags & 8) != 0;
            }
            if (pose.heightTier != 0)
                sprite.HeightOffGround = pose.heightTier == 2 ? 0.875f : pose.heightTier == 3 ? 0.25f : -0.075f;
            view.posedGun = gun;
            view.lastGunPose = pose;
            sprite.UpdateZDepth();
            List<PlayerHandController> hands = cached.hands;
            // Replica hands are rebuilt only when the native hand count changes.
            if (hands != null && hands.Count != view.handCount) {
                view.hands = BuildReplicaHands(hands, view);
                view.handCount = hands.Count;
            }
            for (int i = 0; i < view.hands.Length; i++) {
                ReplicaHand hand = view.hands[i];
                PlayerHandController controller = hand.controller;
                // Flag 16 selects the high hand height of 0.15; otherwise 0.05.
                controller.handHeightFromGun = (pose.flags & 16) != 0 ? 0.15f : 0.05f;
                controller.sprite.HeightOffGround = controller.handHeightFromGun;
                bool attached = controller.attachPoint != null && controller.attachPoint.gameObject.activeSelf;
                // An attached hand follows its attach point, quantized with a factor of 16; a
                // detached hand returns to its recorded rest position.
                if (attached) controller.transform.position = BraveUtility.QuantizeVector(controller.attachPoint.position, 16f);
                else controller.transform.localPosition = hand.restPosition;
                // Hands and their outlines render only when the caller allows it and the hand is
                // attached.
                bool show = handVisible && attached;
                if (hand.renderer != null) hand.renderer.enabled = show;
                for (int o = 0; o < hand.outlines.Length; o++) {
                    if (hand.outlines[o] != null && hand.outlines[o].renderer != null) hand.outlines[o].renderer.enabled = show;
                }
                controller.sprite.UpdateZDepth();
            }
        }

        /// <summary>
        /// Invariant culture with up to two decimals: 7 prints as "7", 12.5 as "12.5" and 3.456 as
        /// "3.46".
        /// </summary>
        private static string EnemyHealthNumber(float value) { return value.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Verbose only, capped at 64 lines; called for spawn records after a successful broadcast.
        /// </summary>
        private void LogEnemyHealthHost(int id, EnemyHealthLast state)
        {
            if (!verboseLogs) return;
            if (enemyHealthHostLogs >= 64L) return;
            enemyHealthHostLogs++;
            LogBoth("ENEMY-HEALTH key=" + id + " host=" + EnemyHealthNumber(state.current)
                + " local=" + EnemyHealthNumber(state.current)
                + " max=" + EnemyHealthNumber(state.max) + " src=spawn");
        }

        /// <summary>
        /// Verbose only, at most one line per id per unscaled second. After 6000 lines, a single
        /// cap notice is written and logging stops.
        /// </summary>
        private void LogEnemyHealthClient(int id, byte mode, float host, HealthHaver health)
        {
            if (!verboseLogs) return;
            float nowSeconds = Time.unscaledTime; float lastLogged;
            if (enemyHealthLogAt.TryGetValue(id, out lastLogged) && nowSeconds - lastLogged < 1f) return;
            if (enemyHealthLogLines >= 6000) {
                if (!enemyHealthLogCapLogged) {
                    enemyHealthLogCapLogged = true;
                    LogBoth("ENEMY-HEALTH log cap reached (" + EnemyHealthClientLogCap + " lines)");
                }
                return;
            }
            enemyHealthLogAt[id] = nowSeconds; enemyHealthLogLines++;
            LogBoth("ENEMY-HEALTH key=" + id + " host=" + EnemyHealthNumber(host)
                + " local=" + EnemyHealthNumber(health.GetCurrentHealth())
                + " max=" + EnemyHealthNumber(health.GetMaxHealth())
                + " src=" + EnemyHealthWire.ModeName(mode));
        }

        /// <summary>
        /// Runs on a 0.1 s cadence, with a snapshot pass every 1 s. Both timers accumulate dt; on a
        /// snapshot tick both reset together.
        /// </summary>
        private void TickEnemyHealth(float dt)
        {
            enemyHealthTimer += dt; enemyHealthSnapshotTimer += dt;
            bool snapshotNow = enemyHealthSnapshotTimer >= 1f;
            if (!snapshotNow && enemyHealthTimer < 0.1f) return;
            enemyHealthTimer = 0f; if (snapshotNow) enemyHealthSnapshotTimer = 0f;
            // With no tracked enemies the sent map is emptied, so every id seen again starts over
            // with a spawn record.
            if (enemyStates.Count == 0) { if (enemyHealthSent.Count > 0) enemyHealthSent.Clear(); return; }
            PruneEnemyHealthSent();
            foreach (KeyValuePair<int, EnemyState> entry in enemyStates) {
                EnemyState state = entry.Value; if (state == null) continue;
                AIActor actor = state.actor; if (actor == null) continue;
                // Once a session has started, only enemies on the current host floor are reported.
                if (sessionStarted && state.floor != hostFloorCounter) continue;
                HealthHaver health = actor.healthHaver; if (health == null) continue;
                float current = health.GetCurrentHealth(), max = health.GetMaxHealth();
                // Non-finite or negative values are never put on the wire.
                if (!EnemyHealthWire.Finite(current) || !EnemyHealthWire.Finite(max) || current < 0f || max < 0f) continue;
                EnemyHealthLast last; bool had = enemyHealthSent.TryGetValue(entry.Key, out last);
                // No prior send gives a spawn with seq 1. A changed current or max gives a delta,
                // and an unchanged value on a snapshot tick gives a snapshot, both with seq+1.
                // Otherwise nothing is sent. Because enemyHealthSent changes only after a
                // successful broadcast, a failed send is detected and resent on the next tick with
                // the same seq.
                if (!had) enemyHealthSpawnBatch.Add(entry.Key, current, max, 1U);
                else if (last.current != current || last.max != max) enemyHealthDeltaBatch.Add(entry.Key, current, max, last.seq + 1U);
                else if (snapshotNow) enemyHealthSnapshotBatch.Add(entry.Key, current, max, last.seq + 1U);
            }
            // Mode bytes are 2 for spawn, 0 for delta and 1 for snapshot, flushed in that order.
            FlushEnemyHealth(2, enemyHealthSpawnBatch);
            FlushEnemyHealth(0, enemyHealthDeltaBatch);
            FlushEnemyHealth(1, enemyHealthSnapshotBatch);
        }

        /// <summary>
        /// Sends the batch in chunks of at most 82 records; 200 records go out as 82, 82 and 36.
        /// </summary>
        private void FlushEnemyHealth(byte mode, EnemyHealthBatch batch)
        {
            int count = batch.Count; if (count == 0) return; int sent = 0;
            for (int offset = 0; offset < count; offset += 82) {
                int records = Math.Min(82, count - offset);
                byte[] packet = EnemyHealthWire.Build(mode, WireRevision,
                    batch.ids, batch.current, batch.max, batch.seq, offset, records);
                // The first chunk that fails to build or broadcast stops the loop. That chunk and
                // the later ones are not marked as sent.
                if (packet == null || !BroadcastWorldPacket(packet)) break;
                for (int i = 0; i < records; i++) {
                    int key = batch.ids[offset + i]; EnemyHealthLast last;
                    // Last-sent values and seq are recorded only for records that were actually
                    // broadcast.
                    if (!enemyHealthSent.TryGetValue(key, out last)) { last = new EnemyHealthLast(); enemyHealthSent[key] = last; }
                    last.current = batch.current[offset + i]; last.max = batch.max[offset + i]; last.seq = batch.seq[offset + i];
                    if (mode == 2) LogEnemyHealthHost(key, last);
                }
                sent += records;
            }
            // The per-mode and total counters count broadcast records only.
            if (mode == 2) enemyHealthSpawnRecords += sent;
            else if (mode == 0) enemyHealthDeltaRecords += sent;
            else enemyHealthSnapshotRecords += sent;
            // The batch is cleared even after a failure; unsent records are found again on the
            // next tick.
            enemyHealthSentRecords += sent; batch.Clear();
        }

        private void PruneEnemyHealthSent()
        {
            // Scans only when the map exceeds the tracked enemy count by more than 16, so a steady
            // state does no per-tick sweep.
            if (enemyHealthSent.Count <= enemyStates.Count + 16) return;
            enemyHealthScratchIds.Clear();
            foreach (KeyValuePair<int, EnemyHealthLast> entry in enemyHealthSent) if (!enemyStates.ContainsKey(entry.Key)) enemyHealthScratchIds.Add(entry.Key);
            for (int i = 0; i < enemyHealthScratchIds.Count; i++) enemyHealthSent.Remove(enemyHealthScratchIds[i]); enemyHealthScratchIds.Clear();
        }

        /// <summary>
        /// Removes sequence, mirror and log-time entries for ids no longer in enemyStates, reusing
        /// one scratch list for all three maps.
        /// </summary>
        private void PruneEnemyHealthClientMaps()
        {
            enemyHealthScratchIds.Clear();
            foreach (KeyValuePair<int, uint> item in enemyHealthSeqSeen) if (!enemyStates.ContainsKey(item.Key)) enemyHealthScratchIds.Add(item.Key);
            for (int i = 0; i < enemyHealthScratchIds.Count; i++) enemyHealthSeqSeen.Remove(enemyHealthScratchIds[i]);
            enemyHealthScratchIds.Clear();
            foreach (KeyValuePair<int, EnemyHealthLast> item in enemyHealthMirrored) if (!enemyStates.ContainsKey(item.Key)) enemyHealthScratchIds.Add(item.Key);
            for (int i = 0; i < enemyHealthScratchIds.Count; i++) enemyHealthMirrored.Remove(enemyHealthScratchIds[i]);
            enemyHealthScratchIds.Clear();
            foreach (KeyValuePair<int, float> item in enemyHealthLogAt) if (!enemyStates.ContainsKey(item.Key)) enemyHealthScratchIds.Add(item.Key);
            for (int i = 0; i < enemyHealthScratchIds.Count; i++) enemyHealthLogAt.Remove(enemyHealthScratchIds[i]); enemyHealthScratchIds.Clear();
        }

        /// <summary>
        /// Parses each record and routes it to ApplyEnemyHealth when the actor is resolved, or to
        /// the deferral queue when it is not.
        /// </summary>
        private void HandleEnemyHealth(byte[] data)
        {
            // host-authoritative only: only a client applies enemy health from the wire
            if (!IsClient) return;
            if (!EnemyHealthWire.Validate(data, WireRevision)) return;
            // These header bytes are read only after Validate accepted the packet. The count is a
            // single byte, so it is never above 255.
            byte mode = data[5]; int count = data[6];
            for (int i = 0; i < count; i++) {
                ushort id; float current, max; uint seq;
                // A record that fails to read is skipped and the rest of the packet is still
                // processed.
                if (!EnemyHealthWire.ReadRecord(data, i, out id, out current, out max, out seq)) continue;
                int stateId = id;
                // Counts every parsed record, including those that get deferred or lack a
                // HealthHaver.
                enemyHealthReceived++;
                EnemyState state; AIActor actor = null;
                if (enemyStates.TryGetValue(stateId, out state) && state != null) actor = state.actor;
                // An unknown or not-yet-resolved id is queued for ApplyPendingEnemyHealth instead
                // of being dropped.
                if (actor == null) { DeferEnemyHealth(stateId, mode, current, max, seq); continue; }
                if (actor.healthHaver == null) { enemyHealthMissing++; continue; }
                ApplyEnemyHealth(stateId, actor, mode, current, max, seq);
            }
        }

        /// <summary>
        /// Keeps one pending record per id and replaces it only when IsEnemySampleNewer says the
        /// new seq is newer. New ids are refused once 128 are pending and counted as expired, while
        /// ids already pending can still be updated. Each record expires 6 unscaled seconds after
        /// it was stored.
        /// </summary>
        private void DeferEnemyHealth(int id, byte mode, float current, float max, uint seq)
        {
            const int PendingEnemyHealthCap = 128; PendingEnemyHealth old;
            if (enemyHealthPending.TryGetValue(id, out old) && !IsEnemySampleNewer(seq, old.seq)) return;
            if (!enemyHealthPending.ContainsKey(id) && enemyHealthPending.Count >= PendingEnemyHealthCap) { enemyHealthDeferredExpired++; return; }
            PendingEnemyHealth pending = new PendingEnemyHealth(); pending.current = current; pending.max = max; pending.seq = seq; pending.mode = mode;
            pending.until = Time.unscaledTime + 6f; enemyHealthPending[id] = pending; enemyHealthDeferred++;
        }

        private void ApplyPendingEnemyHealth(int id, AIActor actor)
        {
            if (actor == null) return;
            PendingEnemyHealth pending; if (!enemyHealthPending.TryGetValue(id, out pending)) return;
            // The record is removed before any check, so each deferral is used at most once, even
            // if it has expired or the actor has no HealthHaver.
            enemyHealthPending.Remove(id);
            if (Time.unscaledTime >= pending.until) { enemyHealthDeferredExpired++; return; }
            if (actor.healthHaver == null) { enemyHealthMissing++; return; }
            ApplyEnemyHealth(id, actor, pending.mode, pending.current, pending.max, pending.seq);
            enemyHealthDeferredApplied++;
        }

        /// <summary>
        /// Every 0.5 s, drops expired deferrals and prunes the client maps when any of them exceeds
        /// the tracked enemy count by more than 32.
        /// </summary>
        private void TickPendingEnemyHealth(float dt)
        {
            enemyHealthPendingTimer += dt;
            const float pruneInterval = 0.5f;
            if (enemyHealthPendingTimer < pruneInterval) return;
            enemyHealthPendingTimer = 0f;
            // ApplyPendingEnemyHealth handles expired deferrals itself when their actor IS resolvable;
            // this sweep frees records for ids that never resolve
            if (enemyHealthPending.Count > 0) {
                enemyHealthPendingScratch.Clear();
                foreach (KeyValuePair<int, PendingEnemyHealth> kv in enemyHealthPending)
                    if (Time.unscaledTime >= kv.Value.until) enemyHealthPendingScratch.Add(kv.Key);
                for (int i = 0; i < enemyHealthPendingScratch.Count; i++) {
                    enemyHealthPending.Remove(enemyHealthPendingScratch[i]); enemyHealthDeferredExpired++;
                }
            }
            if (enemyHealthSeqSeen.Count > enemyStates.Count + 32 || enemyHealthMirrored.Count > enemyStates.Count + 32 || enemyHealthLogAt.Count > enemyStates.Count + 32)
                PruneEnemyHealthClientMaps();
        }

        /// <summary>
        /// Writes the maximum before the current value, each only when it differs from what the
        /// HealthHaver reports. Returns false for a null health or a thrown exception; failures are
        /// counted and only the first four are logged.
        /// </summary>
        private bool WriteEnemyHealth(HealthHaver health, float current, float max, int id)
        {
            if (health == null) return false;
            try {
                if (health.GetMaxHealth() != max) health.SetHealthMaximum(max);
                if (health.GetCurrentHealth() != current) health.ForceSetCurrentHealth(current);
                return true;
            } catch (Exception e) {
                enemyHealthFailed++;
                if (enemyHealthFailed <= 4)
                    LogBoth("enemy health write failed key=" + id + ": " + e.Message);
                return false;
            }
        }
    }
}
