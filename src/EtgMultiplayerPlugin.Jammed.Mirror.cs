/*
 * Mirrors the host's jammed (black phantom) decision for each enemy onto client actors, runs the
 * timed host and client jammed work, and warns when the mod's hotkeys clash with each other or
 * with native keyboard bindings. Each frame TickJammed resets state on a session end or epoch
 * change, then the host broadcasts a snapshot every half second while the client walks its
 * received mirrors and replays each one through ApplyJammedMirror. ApplyJammedMirror captures the
 * sprite's original shader, toggles the native phantom state, writes the shader and properties
 * directly, and then checks the result, keeping a per-instance snapshot so repeated checks stay
 * cheap. Key conflicts are rescanned once a second, shown for two seconds when a clashing hotkey
 * is pressed, and drawn at the bottom of the screen. Harmony hooks on the native options menu
 * remove and re-add the mod's key rows around a binding rebuild.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Replays one mirror onto its live actor and succeeds only when the actor exists, a shader
        /// was captured, the native phantom flag matches the mirror, and the written shader passes
        /// JammedVisualCurrent. On success it records the instance and jammed value, so later calls
        /// take the early return while the material still matches. On any failure applied stays
        /// false and TickJammedClient retries on the next due check.
        /// </summary>
        private void ApplyJammedMirror(int id,
            JammedMirror mirror)
        {
            // Set before every return path, failures included, so a missing or broken actor is
            // retried at most every half second instead of every frame.
            mirror.nextVisualCheck = Time.unscaledTime + 0.5f;
            EnemyState state;
            AIActor actor = null;
            if (enemyStates.TryGetValue(id, out state) && state != null)
                actor = state.actor;
            // An id without a live actor keeps its mirror; TickJammedClient drops it only after
            // the id has been absent from enemyStates for more than 10 seconds.
            if (actor == null || actor.gameObject == null)
            {
                mirror.applied = false;
                return;
            }
            // The GameObject instance ID separates a new actor under the same enemy key from the
            // old one, so a reused key fails the fast path and replays in full.
            int instance = actor.gameObject.GetInstanceID();
            bool jammed = mirror.jammed;
            try
            {
                if (mirror.applied && mirror.appliedInstance == instance &&
                    mirror.appliedJammed == jammed &&
                    JammedVisualCurrent(actor, mirror))
                    return;
                // The ready signal is an instance snapshot, not a latch. Any
                // visual failure clears it; the next short check reads current
                // game state and rebuilds both independent parts as needed.
                mirror.applied = false;
                // Runs before the phantom toggle, so the shader present on this sprite before any
                // change made here is the one remembered for a later unjam.
                if (!PrepareJammedShader(actor, mirror))
                    return;
                // The native state is only toggled when it differs from the mirror. Health is
                // re-applied right after becoming a phantom, but not on the unjam path.
                if (jammed && !actor.IsBlackPhantom)
                {
                    actor.BecomeBlackPhantom();
                    ReapplyEnemyHealthMirror(id, actor);
                }
                else if (!jammed && actor.IsBlackPhantom)
                {
                    actor.UnbecomeBlackPhantom();
                }
                // Native corpse/death states can return before installing a
                // shader even when gameplay state already says normal. Do not
                // publish a false-ready shader snapshot from that path.
                if (actor.IsBlackPhantom != jammed ||
                    !MirrorJammedShader(actor, jammed, mirror))
                    return;
            }
            catch (Exception error)
            {
                mirror.applied = false;
                // Failures are always counted, but log lines stop after 40, a budget shared with
                // ClearJammedMirrors through jammedLogged.
                jammedReplayFailures++;
                if (jammedLogged < 40)
                {
                    jammedLogged++;
                    LogBoth("jammed replay state/material failed key=" + id +
                        ": " + error.Message);
                }
                return;
            }
            // Reached only when the state, shader and verification all succeeded; each successful
            // replay is logged without a cap and carries the host's curse mean, roll and health
            // change.
            mirror.applied = true;
            mirror.appliedJammed = jammed;
            mirror.appliedInstance = instance;
            jammedReplays++;
            LogBoth("JAMMED-REPLAY: key=" + id +
                " slot=" + mySlot +
                " jammed=" + (jammed ? 1 : 0) +
                " boss=" + (mirror.boss ? 1 : 0) +
                " forced=" + (mirror.forced ? 1 : 0) +
                " curseMean=" + mirror.curseMean.ToString("0.##", CultureInfo.InvariantCulture) +
                " roll=" + mirror.roll.ToString("0.####", CultureInfo.InvariantCulture) +
                " hp=" + mirror.healthBefore.ToString("0.##", CultureInfo.InvariantCulture) +
                "->" + mirror.healthAfter.ToString("0.##", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Makes sure the per-sprite shader record belongs to this actor and holds the sprite's
        /// original shader. It returns false when the sprite, renderer, material or shader is
        /// missing, and ApplyJammedMirror then stops without changing anything.
        /// </summary>
        private bool PrepareJammedShader(AIActor actor,
            JammedMirror mirror)
        {
            tk2dBaseSprite sprite = actor.sprite;
            if (sprite == null || sprite.renderer == null)
                return false;
            int instance = actor.gameObject.GetInstanceID();
            // The record is keyed by both the object instance and the sprite reference, so a
            // changed sprite on the same object also discards the old original shader and material
            // snapshot.
            if (mirror.shaderInstance != instance ||
                !ReferenceEquals(mirror.shaderSprite, sprite))
            {
                mirror.shaderCaptured = false;
                mirror.originalShader = null;
                mirror.appliedMaterial = null;
                mirror.appliedShader = null;
                mirror.shaderInstance = instance;
                mirror.shaderSprite = sprite;
            }
            // sharedMaterial must never be written.
            Material target = sprite.renderer.material;
            if (target == null || target.shader == null)
                return false;
            // Capture happens once per sprite; a later call, made after the phantom shader is
            // already in place, must not replace the remembered original.
            if (!mirror.shaderCaptured)
            {
                mirror.originalShader = target.shader;
                mirror.shaderCaptured = true;
            }
            return true;
        }

        /// <summary>
        /// Checks that the actor still shows exactly what MirrorJammedShader last wrote: same
        /// sprite, override material enabled, and the same material and shader references.
        /// Unjammed, the shader must be the captured original. Jammed, it must be the actor's
        /// override shader or the cached phantom shader, and with the default shader the phantom
        /// properties must also match.
        /// </summary>
        private bool JammedVisualCurrent(AIActor actor,
            JammedMirror mirror)
        {
            if (actor.IsBlackPhantom != mirror.jammed ||
                actor.sprite == null ||
                !ReferenceEquals(actor.sprite, mirror.shaderSprite) ||
                actor.sprite.renderer == null ||
                !actor.sprite.usesOverrideMaterial)
                return false;
            // After renderer.material has been used, sharedMaterial refers to that per-renderer
            // copy, so a reference comparison with appliedMaterial detects any material replaced
            // by other code.
            Material material = actor.sprite.renderer.sharedMaterial;
            if (material == null ||
                !ReferenceEquals(material, mirror.appliedMaterial) ||
                material.shader == null ||
                !ReferenceEquals(material.shader, mirror.appliedShader))
                return false;
            if (!mirror.jammed)
                return ReferenceEquals(material.shader, mirror.originalShader);
            Shader expected = actor.OverrideBlackPhantomShader != null ?
                actor.OverrideBlackPhantomShader :
                ShaderCache.Acquire("Brave/LitCutoutUberPhantom");
            if (expected == null || !ReferenceEquals(material.shader, expected))
                return false;
            if (actor.OverrideBlackPhantomShader != null)
                return true;
            // A property missing from the shader counts as matching; a present one must equal the
            // BlackPhantomProperties value exactly, which holds because MirrorJammedShader wrote
            // those same fields. Missing properties data fails the check.
            return actor.BlackPhantomProperties != null &&
                (!material.HasProperty("_PhantomGradientScale") ||
                 material.GetFloat("_PhantomGradientScale") ==
                    actor.BlackPhantomProperties.GradientScale) &&
                (!material.HasProperty("_PhantomContrastPower") ||
                 material.GetFloat("_PhantomContrastPower") ==
                    actor.BlackPhantomProperties.ContrastPower) &&
                (!material.HasProperty("_ApplyFade") ||
                 material.GetFloat("_ApplyFade") == 0f);
        }

        /// <summary>
        /// Writes the jammed or original shader straight onto the sprite's own material and records
        /// the material and shader as the snapshot, then verifies it with JammedVisualCurrent. It
        /// returns false when the needed shader is unavailable: no override and no cached phantom
        /// shader when jammed, or no captured original when unjammed.
        /// </summary>
        private bool MirrorJammedShader(AIActor actor, bool jammed,
            JammedMirror mirror)
        {
            tk2dBaseSprite sprite = actor.sprite;
            if (sprite == null || sprite.renderer == null)
                return false;
            Material target = sprite.renderer.material;
            if (target == null)
                return false;
            Shader expected = jammed ?
                actor.OverrideBlackPhantomShader != null ?
                    actor.OverrideBlackPhantomShader :
                    ShaderCache.Acquire("Brave/LitCutoutUberPhantom") :
                mirror.originalShader;
            if (expected == null)
                return false;
            // Do not call UpdateMaterial/UpdateMaterialOutline. That native
            // path reapplies the outline and rewrites material properties.
            sprite.usesOverrideMaterial = true;
            if (jammed)
            {
                target.shader = expected;
                // A custom override shader is used as it is; only the default phantom shader
                // receives gradient, contrast and fade values, and missing properties data returns
                // false before a snapshot is recorded.
                if (actor.OverrideBlackPhantomShader == null)
                {
                    if (actor.BlackPhantomProperties == null)
                        return false;
                    if (target.HasProperty("_PhantomGradientScale"))
                        target.SetFloat("_PhantomGradientScale",
                            actor.BlackPhantomProperties.GradientScale);
                    if (target.HasProperty("_PhantomContrastPower"))
                        target.SetFloat("_PhantomContrastPower",
                            actor.BlackPhantomProperties.ContrastPower);
                    if (target.HasProperty("_ApplyFade"))
                        target.SetFloat("_ApplyFade", 0f);
                }
            }
            else
            {
                target.shader = mirror.originalShader;
            }
            // Record the exact snapshot only for a shader we actually reached.
            mirror.appliedMaterial = target;
            mirror.appliedShader = expected;
            return JammedVisualCurrent(actor, mirror);
        }

        /// <summary>
        /// Drops every received mirror together with the partial snapshot assembly (ids, id set,
        /// seen count, chunk count), so the next snapshot starts from nothing. Counters and epochs
        /// are left alone.
        /// </summary>
        private void ClearJammedMirrors(string reason)
        {
            jammedMirrors.Clear();
            jammedSnapshotIds.Clear();
            jammedSnapshotSet.Clear();
            jammedSnapshotSeen = 0;
            jammedSnapshotChunks = 0;
            if (jammedLogged < 40)
            {
                jammedLogged++;
                LogBoth("jammed mirrors cleared (" + reason + ")");
            }
        }

        /// <summary>
        /// Diagnostic logging only, active when JammedProbeEnabled is set. It reports the phantom
        /// flag, the main sprite's shader name and up to 8 body sprites, all against a shared
        /// 240-line budget in jammedProbeLogs. Actors without an enemy id, where EnemyIdForActor is
        /// negative, are skipped.
        /// </summary>
        private void JammedProbe(string tag, AIActor actor)
        {
            if (!JammedProbeEnabled || actor == null)
                return;
            int id = EnemyIdForActor(actor);
            if (id < 0)
                return;
            HealthHaver health = actor.healthHaver;
            string main = "-";
            if (actor.sprite != null && actor.sprite.renderer != null &&
                actor.sprite.renderer.sharedMaterial != null &&
                actor.sprite.renderer.sharedMaterial.shader != null)
                main = actor.sprite.renderer.sharedMaterial.shader.name;
            // -1 in the log means there is no health component or no body sprite list, as opposed
            // to an empty list.
            int bodies = health != null && health.bodySprites != null ?
                health.bodySprites.Count : -1;
            if (jammedProbeLogs < 240)
            {
                jammedProbeLogs++;
                LogBoth("JAMMED-PROBE: tag=" + tag +
                    " role=" + (IsClient ? "B" : "A") +
                    " slot=" + mySlot + " id=" + id +
                    " phantom=" + (actor.IsBlackPhantom ? 1 : 0) +
                    " main=" + main + " bodies=" + bodies +
                    " " + BossChildrenJammedProbe(id));
            }
            if (health == null || health.bodySprites == null)
                return;
            // Stops at the eighth body or when the shared line budget runs out, whichever comes
            // first.
            for (int i = 0; i < health.bodySprites.Count &&
                i < 8 && jammedProbeLogs < 240; i++)
            {
                tk2dBaseSprite body = health.bodySprites[i];
                if (body == null) continue;
                string bodyName = body.transform != null ?
                    body.transform.name : "-";
                string shader = body.renderer != null &&
                    body.renderer.sharedMaterial != null &&
                    body.renderer.sharedMaterial.shader != null ?
                    body.renderer.sharedMaterial.shader.name : "-";
                jammedProbeLogs++;
                LogBoth("JAMMED-BODY: tag=" + tag +
                    " id=" + id + " i=" + i +
                    " sprite=" + bodyName + " shader=" + shader +
                    " override=" + (body.usesOverrideMaterial ? 1 : 0));
            }
        }

        /// <summary>
        /// Logs a change in the mirror count at once, then once per second probes at most the first
        /// 4 mirrors in dictionary order. Example: starting at 1 with dt of 0.02, the timer reaches
        /// zero after 50 frames.
        /// </summary>
        private void TickJammedProbe(float dt)
        {
            if (!JammedProbeEnabled)
                return;
            if (jammedMirrors.Count != jammedProbeMirrors)
            {
                jammedProbeMirrors = jammedMirrors.Count;
                if (jammedProbeLogs < 240)
                {
                    jammedProbeLogs++;
                    LogBoth("JAMMED-PROBE: tag=mirrors role=" +
                        (IsClient ? "B" : "A") + " count=" +
                        jammedMirrors.Count);
                }
            }
            jammedProbeTimer -= dt;
            if (jammedProbeTimer > 0f)
                return;
            jammedProbeTimer = 1f;
            int sampled = 4;
            foreach (KeyValuePair<int, JammedMirror> entry in jammedMirrors)
            {
                if (sampled <= 0 ||
                    jammedProbeLogs >= 240)
                    break;
                sampled--;
                AIActor actor = null;
                EnemyState state;
                if (enemyStates.TryGetValue(entry.Key, out state) &&
                    state != null)
                    actor = state.actor;
                if (actor != null)
                    JammedProbe("tick", actor);
            }
        }

        /// <summary>
        /// Per-frame entry point for jammed handling. Outside a session it resets only once, while
        /// a run is still marked active. A changed session epoch resets before global rules are
        /// applied, and resends and decision pruning run before the role-specific tick, with the
        /// probe last.
        /// </summary>
        private void TickJammed(float dt)
        {
            if (!sessionStarted)
            {
                if (jammedRunActive)
                    ResetJammedState("session ended");
                return;
            }
            if (sessionEpoch != jammedSeenSessionEpoch)
            {
                jammedSeenSessionEpoch = sessionEpoch;
                ResetJammedState("session epoch changed");
            }
            if (!jammedRulesApplied)
                ApplyJammedGlobalRules();
            // Marking the run active is what lets the session-ended branch reset once when the
            // session stops.
            jammedRunActive = true;
            DrainJammedResends();
            PruneJammedDecisions();
            if (IsClient)
                TickJammedClient(dt);
            else
                TickJammedHost(dt);
            TickJammedProbe(dt);
        }

        /// <summary>
        /// The timer is set to zero rather than reduced by 0.5, so leftover time is dropped: with
        /// 0.3 second frames, broadcasts happen at 0.6, 1.2 and so on.
        /// </summary>
        private void TickJammedHost(float dt)
        {
            jammedBroadcastTimer += dt;
            if (jammedBroadcastTimer < 0.5f)
                return;
            jammedBroadcastTimer = 0f;
            BroadcastJammedSnapshot();
        }

        /// <summary>
        /// Clears mirrors when the floor changes, then either expires or replays each mirror.
        /// Expired keys are gathered in a scratch list and removed after the loop, because a
        /// Dictionary cannot be modified while it is being enumerated.
        /// </summary>
        private void TickJammedClient(float dt)
        {
            if (myFloor != jammedMirrorFloor)
            {
                jammedMirrorFloor = myFloor;
                ClearJammedMirrors("floor change");
            }
            float now = Time.unscaledTime;
            jammedClientScratchIds.Clear();
            foreach (KeyValuePair<int, JammedMirror> entry in jammedMirrors)
            {
                JammedMirror mirror = entry.Value;
                // Any id still in enemyStates is kept regardless of age; an unknown id younger
                // than 10 seconds still gets replay attempts, which mark it unapplied until its
                // actor appears.
                if (!enemyStates.ContainsKey(entry.Key) &&
                    now - mirror.storedAt > 10f)
                    jammedClientScratchIds.Add(entry.Key);
                else if (now >= mirror.nextVisualCheck)
                    ApplyJammedMirror(entry.Key, mirror);
            }
            int di;
            for (di = 0; di < jammedClientScratchIds.Count; di++)
                jammedMirrors.Remove(jammedClientScratchIds[di]);
        }

        /// <summary>
        /// Drops host decision contexts older than 5 seconds of unscaled time, using the same
        /// collect-then-remove pattern so the dictionary is not changed during enumeration.
        /// </summary>
        private void PruneJammedDecisions()
        {
            if (jammedDecisions.Count == 0)
                return;
            float now = Time.unscaledTime;
            jammedHostScratchIds.Clear();
            foreach (KeyValuePair<int, JammedDecisionContext> entry in jammedDecisions)
            {
                if (now - entry.Value.at > 5f)
                    jammedHostScratchIds.Add(entry.Key);
            }
            int di;
            for (di = 0; di < jammedHostScratchIds.Count; di++)
                jammedDecisions.Remove(jammedHostScratchIds[di]);
        }
        /// <summary>
        /// Clears every piece of jammed run state, while cumulative counters such as rolls and
        /// failures persist. The client keeps its last adopted epoch as the stale epoch, and the
        /// host advances its run epoch, so packets from before the reset carry a different epoch.
        /// </summary>
        private void ResetJammedState(string reason)
        {
            jammedResetReason = reason;
            ClearJammedMirrors(reason);
            jammedDecisions.Clear();
            jammedResends.Clear();
            jammedSnapshotRevision = 0;
            jammedBossRollsByRoom.Clear();
            jammedRunActive = false;
            if (IsClient)
            {
                // A replayed boundary-1 credential cannot beat a newer
                // applied credential merely by sending a higher revision from
                // revision one. Reject it against the last applied epoch.
                jammedStaleEpoch = jammedAdoptedEpoch;
                // An adopted epoch of 0 means none was taken, so the stale check is disabled.
                // Example: adopted 7 becomes stale 7 with the check valid, and adopted resets to
                // 0.
                jammedStaleEpochValid = jammedAdoptedEpoch != 0;
                jammedAdoptedEpoch = 0;
                jammedMirrorFloor = myFloor;
            }
            else
            {
                // Goes through NextJammedRunId, so the host epoch skips 0, the value the client
                // uses for no adopted epoch.
                jammedRunEpoch = NextJammedRunId(jammedRunEpoch);
            }
            jammedRunsReset++;
        }

        /// <summary>
        /// Cycles through 1..255 and wraps back to 1, never to 0. From 0 it
        /// returns 1, and from 255 it returns 1.
        /// </summary>
        private static byte NextJammedRunId(byte current)
        {
            return current >= 255 ? (byte)1 : (byte)(current + 1);
        }

        /// <summary>
        /// Builds the compact jammed status text. Core counters are always present; fallback,
        /// suppression, failure, overflow, drop and resend fields appear only when nonzero, and
        /// receive, apply, known-mirror and floor fields appear only on a client.
        /// </summary>
        private string DescribeJammed()
        {
            // The multiplayer tooltip is crowded. Surface replay agreement and
            // authority only when a peer is actually skewed or overflowing.
            StringBuilder sb = new StringBuilder();
            sb.Append("rolls=").Append(jammedRolls)
              .Append(":jams=").Append(jammedSpawns)
              .Append(":stats=").Append(jammedStatApplications)
              .Append(":boss=").Append(jammedBossSpawns)
              .Append('/').Append(jammedBossRolls)
              .Append(":twins=").Append(jammedTwinPairedRolls)
              .Append(":forced=").Append(jammedForced)
              .Append(":prev=").Append(jammedPrevented);
            if (jammedForcedFallbacks > 0)
                sb.Append(":fallback=").Append(jammedForcedFallbacks);
            if (jammedClientSuppressed > 0)
                sb.Append(":csup=").Append(jammedClientSuppressed);
            if (jammedUnregistered > 0)
                sb.Append(":unreg=").Append(jammedUnregistered);
            if (jammedStatFailures > 0)
                sb.Append(":fail=").Append(jammedStatFailures);
            // tx shows assignment sends, then state snapshot sends.
            sb.Append(":tx=").Append(jammedAssignSends).Append('/')
              .Append(jammedStateSends);
            if (jammedAssignResends > 0)
                sb.Append(":re").Append(jammedAssignResends);
            if (jammedAssignSkips > 0 || jammedStateSkips > 0)
                sb.Append(":ns").Append(jammedAssignSkips).Append('/')
                  .Append(jammedStateSkips);
            if (IsClient)
                sb.Append(":rx=").Append(jammedAssignReceived).Append('/')
                  .Append(jammedStateReceived)
                  .Append(":app=").Append(jammedReplays).Append('/')
                  .Append(jammedStateApplies)
                  .Append(":known=").Append(jammedMirrors.Count)
                  .Append(":fl=").Append(jammedMirrorFloor);
            if (jammedStateOverflows > 0)
                sb.Append(":ovf=").Append(jammedStateOverflows);
            if (jammedEpochDrops > 0)
                sb.Append(":edrop=").Append(jammedEpochDrops);
            if (jammedReplayFailures > 0)
                sb.Append(":rpf=").Append(jammedReplayFailures);
            sb.Append(":avg").Append(jammedMeanCurse)
              .Append("/hit").Append(jammedMeanCacheHits)
              .Append(":hp=").Append(jammedHealthFormulaChecks);
            if (jammedHealthFormulaMismatches > 0)
                sb.Append("/bad")
                  .Append(jammedHealthFormulaMismatches);
            sb.Append(":e=").Append(jammedRunEpoch)
              .Append(":rst=").Append(jammedRunsReset);
            if (!String.IsNullOrEmpty(jammedResetReason))
                sb.Append(":why=").Append(jammedResetReason);
            return sb.ToString();
        }

        /// <summary>
        /// The test hooks call straight into the private chance, packet, handler, tick and reset
        /// logic, so tests exercise the same code paths as live play.
        /// </summary>
        public float JammedChanceForTest(int curseMean, bool boss)
        {
            return JamChanceForCurse(curseMean, boss);
        }

        /// <summary>
        /// Jammed only when the roll is strictly below the chance; a roll equal to the chance stays
        /// normal.
        /// </summary>
        public bool JammedDecideForTest(int curseMean, bool boss, float roll)
        {
            return roll < JamChanceForCurse(curseMean, boss);
        }

        /// <summary>
        /// These values are literals here and are not read from any field.
        /// </summary>
        public void JammedHealthRulesForTest(out float normalPercent,
            out float normalFlat, out float bossPercent, out float bossFlat,
            out float cap)
        {
            normalPercent = 2.5f;
            normalFlat = 10f;
            bossPercent = 0.2f;
            bossFlat = 100f;
            cap = 175f;
        }

        /// <summary>
        /// Uses the current run epoch and a revision one past jammedAssignRevision without storing
        /// it; a negative host floor counter is clamped to 0.
        /// </summary>
        public byte[] JammedAssignPacketForTest(int id, bool jammed,
            bool boss, bool forced, float curseMean, float roll,
            float healthBefore, float healthAfter)
        {
            return BuildJammedAssignPacket(jammedRunEpoch,
                (uint)(jammedAssignRevision + 1), (ushort)Mathf.Max(0,
                hostFloorCounter), id, jammed, boss, forced, curseMean, roll,
                healthBefore, healthAfter);
        }

        public void JammedApplyAssignForTest(byte[] packet)
        {
            HandleJammedAssign(packet);
        }

        /// <summary>
        /// Chunks hold 48 ids. Example with 100 ids: chunk 2 starts at 96 with size 4, and chunk 3
        /// starts at 144 with size max(0, -44) = 0. The revision is one past the current snapshot
        /// revision and is not stored.
        /// </summary>
        public byte[] JammedStatePacketForTest(List<int> ids,
            List<byte> flags, int chunk, int chunkCount)
        {
            int chunkStart = chunk * 48;
            int chunkSize = Mathf.Min(48,
                Mathf.Max(0, ids.Count - chunkStart));
            return BuildJammedStatePacket(jammedRunEpoch,
                (uint)(jammedSnapshotRevision + 1), ids, flags, chunk,
                chunkCount, chunkStart, chunkSize);
        }

        public void JammedApplyStateForTest(byte[] packet)
        {
            HandleJammedState(packet);
        }

        public void JammedTickForTest(float dt)
        {
            TickJammed(dt);
        }

        public void JammedResetStateForTest(string reason)
        {
            ResetJammedState(reason);
        }

        /// <summary>
        /// Index 0 to 3 names a hotkey and any other index names the info panel toggle, matching
        /// the index order used by MultiplayerKey and multiplayerKeyConflicts.
        /// </summary>
        private static string MultiplayerKeyLabel(int target)
        {
            switch (target)
            {
                case 0: return MenuText("Network Panel", "网络面板");
                case 1: return MenuText("Share Loadout", "装备公开");
                case 2: return MenuText("Invite Friends", "邀请好友");
                case 3: return MenuText("Cycle Drop", "切换掉落物");
                default: return MenuText("Toggle Info Panel", "左侧图鉴开关");
            }
        }

        /// <summary>
        /// Indices must stay aligned with MultiplayerKeyLabel, since conflict messages pair the key
        /// from here with the label from there.
        /// </summary>
        private KeyCode MultiplayerKey(int target)
        {
            switch (target)
            {
                case 3: return cfgPickupCycleKey.Value;
                case 2: return cfgInviteKey.Value;
                case 1: return cfgShareKey.Value;
                case 0: return cfgToggleKey.Value;
                default: return DropInfoToggleKey;
            }
        }

        /// <summary>
        /// Selects the native action types checked for clashes: every type up to Pause, plus Blank
        /// and the listed numeric types.
        /// </summary>
        private static bool NativeGameplayAction(
            GungeonActions.GungeonActionType type)
        {
            // Exclude editor, co-op-only and mouse-oriented actions. They are
            // either irrelevant to this mod or make a normal shared hotkey
            // noisy and misleading.
            return type <= GungeonActions.GungeonActionType.Pause ||
                type == (GungeonActions.GungeonActionType)25 ||
                type == (GungeonActions.GungeonActionType)30 ||
                type == (GungeonActions.GungeonActionType)26 ||
                type == GungeonActions.GungeonActionType.Blank ||
                type == (GungeonActions.GungeonActionType)28 ||
                type == (GungeonActions.GungeonActionType)31 ||
                type == (GungeonActions.GungeonActionType)32 ||
                type == (GungeonActions.GungeonActionType)33;
        }

        /// <summary>
        /// Known actions get their own English and Chinese labels; any other action falls back to
        /// the InControl action's own Name.
        /// </summary>
        private static string NativeKeyActionName(GungeonActions.GungeonActionType type,
            InControl.PlayerAction action)
        {
            switch (type)
            {
                case GungeonActions.GungeonActionType.Interact:
                    return MenuText("Interact", "交互／拾取");
                case GungeonActions.GungeonActionType.Shoot:
                    return MenuText("Shoot", "射击");
                case GungeonActions.GungeonActionType.DodgeRoll:
                    return MenuText("Dodge Roll", "翻滚");
                case GungeonActions.GungeonActionType.Reload:
                    return MenuText("Reload", "换弹");
                case GungeonActions.GungeonActionType.UseItem:
                    return MenuText("Use Item", "使用道具");
                case GungeonActions.GungeonActionType.Map:
                    return MenuText("Map", "地图");
                case GungeonActions.GungeonActionType.Blank:
                    return MenuText("Blank", "空响弹");
                case GungeonActions.GungeonActionType.Pause:
                    return MenuText("Pause", "暂停");
                case GungeonActions.GungeonActionType.MoveLeft:
                    return MenuText("Move Left", "向左移动");
                case GungeonActions.GungeonActionType.MoveRight:
                    return MenuText("Move Right", "向右移动");
                case GungeonActions.GungeonActionType.MoveUp:
                    return MenuText("Move Up", "向上移动");
                case GungeonActions.GungeonActionType.MoveDown:
                    return MenuText("Move Down", "向下移动");
                default:
                    return action.Name;
            }
        }

        /// <summary>
        /// For each hotkey slot, collects clashes with the other hotkeys and with the keyboard
        /// bindings of the primary player's input, or the playerless input when there is no player.
        /// It stores a message or null per slot and schedules the next scan one second later.
        /// </summary>
        private void RefreshKeyConflicts()
        {
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController primary = gm != null ? gm.PrimaryPlayer : null;
            BraveInput input = primary != null ?
                BraveInput.GetInstanceForPlayer(primary.PlayerIDX) :
                BraveInput.PlayerlessInstance;
            GungeonActions actions = input != null ? input.ActiveActions : null;
            for (int i = 0; i < multiplayerKeyConflicts.Length; i++)
            {
                KeyCode key = MultiplayerKey(i);
                List<string> clashes = new List<string>();
                for (int j = 0; j < multiplayerKeyConflicts.Length; j++)
                {
                    // KeyCode.None is skipped for hotkey pairs, and a shared key is reported on
                    // both sides: if slots 1 and 2 both use F5, slot 1 lists Invite Friends and
                    // slot 2 lists Share Loadout.
                    if (j != i && key != KeyCode.None &&
                        key == MultiplayerKey(j))
                        clashes.Add(MultiplayerKeyLabel(j));
                }
                if (actions != null)
                {
                    foreach (GungeonActions.GungeonActionType type in
                        Enum.GetValues(typeof(GungeonActions.GungeonActionType)))
                    {
                        if (!NativeGameplayAction(type))
                            continue;
                        InControl.PlayerAction action = actions.GetActionFromType(type);
                        if (action == null)
                            continue;
                        // Only keyboard binding sources are checked, and the break adds each
                        // native action at most once per slot even if several of its bindings
                        // overlap.
                        foreach (InControl.BindingSource source in action.Bindings)
                        {
                            InControl.KeyBindingSource keyBinding =
                                source as InControl.KeyBindingSource;
                            if (keyBinding != null &&
                                MultiplayerKeyConflict.Overlaps(
                                    keyBinding.Control, key))
                            {
                                clashes.Add(NativeKeyActionName(type, action));
                                break;
                            }
                        }
                    }
                }
                // Null marks a slot without conflicts, which ShowKeyConflict treats as nothing to
                // show.
                multiplayerKeyConflicts[i] = clashes.Count == 0 ? null :
                    MenuText("Key conflict: " + key + " is bound to [" +
                        MultiplayerKeyLabel(i) + "] and [" +
                        String.Join(", ", clashes.ToArray()) + "]",
                        "快捷键冲突：" + key + " 同时绑定【" +
                        MultiplayerKeyLabel(i) + "】与【" +
                        String.Join("、", clashes.ToArray()) + "】");
            }
            keyConflictScanAt = Time.unscaledTime + 1f;
        }

        /// <summary>
        /// Out-of-range or conflict-free slots are ignored; otherwise the notice gains a hint about
        /// the options menu, stays for 2 seconds, and is logged on every press.
        /// </summary>
        private void ShowKeyConflict(int target)
        {
            if (target < 0 || target >= multiplayerKeyConflicts.Length ||
                String.IsNullOrEmpty(multiplayerKeyConflicts[target]))
                return;
            keyConflictNotice = multiplayerKeyConflicts[target] +
                MenuText("\nChange in Options -> Controls (native keys stay untouched)",
                    "\n可在 选项 → 按键设置 中修改（不会自动改键）");
            keyConflictNoticeUntil = Time.unscaledTime + 2f;
            LogBoth(multiplayerKeyConflicts[target]);
        }

        /// <summary>
        /// Rescans on its one-second schedule even while menus are open, but does not show notices
        /// during a native rebind, in the options menu, while loading or paused, or while the
        /// settlement screen is visible.
        /// </summary>
        private void TickKeyConflictNotice()
        {
            if (Time.unscaledTime >= keyConflictScanAt)
                RefreshKeyConflicts();
            if (nativeRebindTarget >= 0 || (multiplayerOptionsMenu != null &&
                multiplayerOptionsMenu.IsVisible))
                return;
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.IsLoadingLevel || gm.IsPaused ||
                settlementVisible)
                return;
            for (int i = 0; i < multiplayerKeyConflicts.Length; i++)
            {
                if (Input.GetKeyDown(MultiplayerKey(i)))
                    ShowKeyConflict(i);
            }
        }

        /// <summary>
        /// Draws only while a notice is set and its two seconds have not passed. The style is built
        /// once and reused, and only the font size is recomputed each frame: at scale 1 it is 15,
        /// and it never goes below 13.
        /// </summary>
        private void DrawKeyConflictNotice()
        {
            if (String.IsNullOrEmpty(keyConflictNotice) ||
                Time.unscaledTime >= keyConflictNoticeUntil)
                return;
            if (keyConflictNoticeStyle == null)
            {
                keyConflictNoticeStyle = new GUIStyle(GUI.skin.box);
                keyConflictNoticeStyle.alignment = TextAnchor.MiddleCenter;
                keyConflictNoticeStyle.wordWrap = true;
                keyConflictNoticeStyle.normal.textColor =
                    new Color(1f, 0.8f, 0.3f);
            }
            float scale = HudScale();
            keyConflictNoticeStyle.fontSize = Mathf.Max(13,
                Mathf.RoundToInt(15 * scale));
            // Example: at scale 1 on a 640 wide screen the box is min(800, 616) = 616 wide,
            // centered, at least 64 tall, and 18 pixels above the bottom edge.
            float width = Mathf.Min(800f * scale, Screen.width - 24f);
            float height = Mathf.Max(64f * scale,
                keyConflictNoticeStyle.CalcHeight(
                    new GUIContent(keyConflictNotice), width) + 16f);
            GUI.Box(new Rect((Screen.width - width) * 0.5f,
                Screen.height - height - 18f * scale, width, height),
                keyConflictNotice, keyConflictNoticeStyle);
        }

        /// <summary>
        /// Patches three options menu methods found by reflection; a method that cannot be found is
        /// skipped without a message, and any exception is logged instead of stopping plugin setup.
        /// The postfixes are looked up by name as public static members, so renaming them or making
        /// them private stops the patch.
        /// </summary>
        private void InstallKeyOptionsHooks(Harmony harmony)
        {
            try
            {
                MethodInfo bindings = typeof(FullOptionsMenuController).GetMethod(
                    "InitializeKeyboardBindingsPanel",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (bindings != null)
                    harmony.Patch(bindings, postfix: new HarmonyMethod(
                        typeof(EtgMultiplayerPlugin).GetMethod(
                            "OptionsBindingsInitializedPostfix")));
                MethodInfo show = typeof(FullOptionsMenuController).GetMethod(
                    "ShowOptionsMenu",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                if (show != null)
                    harmony.Patch(show, postfix: new HarmonyMethod(
                        typeof(EtgMultiplayerPlugin).GetMethod(
                            "OptionsMenuShownPostfix")));
                // Type.GetMethod with only a name searches public members, unlike the two
                // non-public lookups above.
                MethodInfo rebuild = typeof(FullOptionsMenuController).GetMethod(
                    "FullyReinitializeKeyboardBindings");
                // A full rebuild gets both the removing prefix and the re-adding postfix, so the
                // mod's rows are absent while the native code rebuilds its list.
                if (rebuild != null)
                    harmony.Patch(rebuild,
                        prefix: new HarmonyMethod(
                            typeof(EtgMultiplayerPlugin).GetMethod(
                                "OptionsBindingsRebuildingPrefix")),
                        postfix: new HarmonyMethod(
                            typeof(EtgMultiplayerPlugin).GetMethod(
                                "OptionsBindingsInitializedPostfix")));
                LogBoth("Native options key binding hooks applied.");
            }
            catch (Exception e)
            {
                LogBoth("Key options hook failed: " + e.Message);
            }
        }

        /// <summary>
        /// Runs before the native full rebuild and does nothing when no plugin instance is set.
        /// </summary>
        public static void OptionsBindingsRebuildingPrefix(
            FullOptionsMenuController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
                return;
            // Remove synthetic rows before native FindFromChildren snapshots
            // its list. After rebuild, the postfix re-adds exactly once.
            plugin.RemoveMultiplayerKeyRows();
        }
    }
}
