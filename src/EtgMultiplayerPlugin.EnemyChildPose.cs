/*
 * Carries enemy child-sprite poses and enemy death drops between host and clients. For poses, the
 * host sends queued records in packets of up to 48. Each client checks a packet, drops records
 * that are stale or have no target, and drives the child's animator, visibility, spark component
 * and local position. A later tick logs counters and prunes lookup tables. For death drops,
 * Harmony patches on helmet, debris-launcher and bone-spawn methods record which debris existed
 * before the call. Afterwards they turn each new matching piece into a quantized record for the
 * dying enemy, with a short-lived death-instance map as a fallback for the enemy id.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BepInEx.BaseUnityPlugin
    {
        private void FlushEnemyChildPoseBatch()
        {
            // The queued count is taken and reset first, so a failed build or broadcast part-way
            // through discards the rest of the batch instead of keeping it for the next flush.
            int count = enemyChildPoseQueued;
            enemyChildPoseQueued = 0;
            int start = 0;
            while (start < count)
            {
                // Each packet holds at most 48 records; 100 queued records go out as 48, 48 and 4.
                int n = Math.Min(48, count - start);
                byte[] packet = EnemyChildPoseWire.Build(
                    WireRevision, enemyChildPoseBatch, start, n);
                if (packet == null)
                {
                    return;
                }
                if (!BroadcastWorldPacket(packet))
                {
                    return;
                }
                // Sequence numbers are committed only for records whose packet was broadcast, so a
                // failed chunk leaves the host views at their previous sequence.
                for (int i = 0; i < n; i++)
                {
                    CommitEnemyChildPoseHost(enemyChildPoseBatch[start + i]);
                }
                childPoseSent += n;
                start += n;
            }
        }

        /// <summary>
        /// Records the last sent sequence on the host-side view for the child a record names. There
        /// is no view to update for an enemy with no bound view.
        /// </summary>
        private void CommitEnemyChildPoseHost(EnemyChildPoseWire.Record record)
        {
            ChildPoseView view;
            if (!enemyChildPoseViews.TryGetValue((int)record.id, out view) || view == null)
            {
                return;
            }
            // Only the "vfx" child hash is matched; every other hash is treated as the spark
            // child.
            if (record.childHash == EnemyChildPoseWire.HashText("vfx"))
            {
                view.vfxSeq = record.seq;
                return;
            }
            view.sparkSeq = record.seq;
        }

        private void HandleEnemyChildPose(byte[] data)
        {
            // Pose packets are applied only on clients; elsewhere the packet is ignored without
            // touching the counters.
            if (!IsClient)
            {
                return;
            }
            if (!EnemyChildPoseWire.Validate(data, WireRevision))
            {
                childPoseInvalid++;
                return;
            }
            // The record count is the single byte at offset 6, so one packet names at most 255
            // records; ReadRecord still checks each one.
            int count = data[6];
            for (int i = 0; i < count; i++)
            {
                // One scratch record is reused for every entry and overwritten on each read, which
                // is why the fields are copied into a fresh AppliedChildPose below.
                EnemyChildPoseWire.Record record = enemyChildPoseScratch;
                if (!EnemyChildPoseWire.ReadRecord(data, i, record))
                {
                    childPoseInvalid++;
                    continue;
                }
                childPoseReceived++;
                // Key packs the enemy id into the high 32 bits and the child hash into the low 32
                // bits, so each enemy child has its own sequence and nudge slot.
                long key = ((long)record.id << 32) | record.childHash;
                uint appliedSeq;
                // A record is stale when this child already has an applied sequence and
                // IsEnemySampleNewer does not rank the new one ahead of it; a first record for a
                // key is always accepted.
                if (enemyChildPoseAppliedSeq.TryGetValue(key, out appliedSeq)
                    && !IsEnemySampleNewer(record.seq, appliedSeq))
                {
                    childPoseStale++;
                    continue;
                }
                EnemyState state;
                // Records for enemies without a live state and actor are dropped before the
                // sequence is stored, so a later record with the same sequence can still be
                // applied once the enemy appears.
                if (!enemyStates.TryGetValue((int)record.id, out state)
                    || state == null || state.actor == null)
                {
                    childPoseDrops++;
                    continue;
                }
                ChildPoseView view;
                if (!BindEnemyChildPoseView(record.id, state.actor, out view))
                {
                    childPoseMissing++;
                    continue;
                }
                // The sequence and snapshot are stored even when the clip did not resolve, so the
                // position and flags still count as applied and older records stay rejected.
                bool clipResolved = ApplyEnemyChildPose(view, record);
                enemyChildPoseAppliedSeq[key] = record.seq;
                AppliedChildPose applied = new AppliedChildPose();
                applied.id = record.id;
                applied.childHash = record.childHash;
                applied.clipHash = record.clipHash;
                applied.frame = record.frame;
                applied.x = record.x;
                applied.y = record.y;
                applied.flags = record.flags;
                applied.seq = record.seq;
                // Unscaled time stamps the snapshot, so pausing or slowing the game does not
                // change it.
                applied.wall = UnityEngine.Time.unscaledTime;
                applied.clipResolved = clipResolved;
                enemyChildPoseApplied[key] = applied;
                childPoseApplied++;
            }
        }

        /// <summary>
        /// Applies one record to a bound view and returns true only when a "vfx" record's clip was
        /// found with at least one frame. Spark records always return false.
        /// </summary>
        private bool ApplyEnemyChildPose(ChildPoseView view, EnemyChildPoseWire.Record record)
        {
            bool clipResolved = false;
            if (record.childHash == EnemyChildPoseWire.HashText("vfx"))
            {
                tk2dSpriteAnimator animator = view.vfxAnimator;
                // A zero clip hash or a missing animator skips playback, but visibility and
                // position below are still applied.
                if (record.clipHash != 0 && animator != null)
                {
                    tk2dSpriteAnimationClip clip =
                        FindEnemyChildPoseClip(animator, record.clipHash);
                    if (clip == null || clip.frames == null || clip.frames.Length == 0)
                    {
                        childClipUnresolved++;
                    }
                    else
                    {
                        childClipResolved++;
                        clipResolved = true;
                        // A disabled animator is switched on before playback; an exception from
                        // the setter is swallowed so the rest of the pose still applies.
                        if (!animator.enabled)
                        {
                            try { animator.enabled = true; childAnimatorEnabled++; }
                            catch (Exception) { }
                        }
                        // The frame is clamped into the clip; for a 6-frame clip, frame 9 becomes
                        // 5 and any negative frame becomes 0.
                        int frame = UnityEngine.Mathf.Clamp((int)record.frame,
                            0, clip.frames.Length - 1);
                        try
                        {
                            // A positive clipFps in the record is the host's announced rate; zero
                            // or less means the local clip's own fps is used.
                            bool announced = record.clipFps > 0f;
                            if (animator.CurrentClip != clip)
                            {
                                float fps = announced ? record.clipFps : clip.fps;
                                // The start time puts playback at the host's frame: frame 3 at 12
                                // fps starts at 0.25 s. The cap (frames − 0.01)/fps keeps it
                                // inside the clip, and frame 0 or a zero rate starts at 0.
                                float startTime = fps > 0f && frame > 0
                                    ? UnityEngine.Mathf.Min(
                                          frame / fps, (clip.frames.Length - 0.01f) / fps)
                                    : 0f;
                                animator.Play(clip, startTime,
                                    announced ? record.clipFps : 0f, false);
                            }
                            else
                            {
                                // While the same clip is already playing, only the announced rate
                                // is kept in step; the clip is not restarted.
                                if (announced && animator.ClipFps != record.clipFps)
                                {
                                    animator.ClipFps = record.clipFps;
                                }
                                // A resync happens only when EnemyChildPlayback.Drift reports more
                                // than two frames of difference, so small timing jitter is left
                                // alone.
                                if (EnemyChildPlayback.Drift(animator.CurrentFrame,
                                    frame, clip) > 2)
                                {
                                    long nudgeKey = ((long)record.id << 32) | record.childHash;
                                    float nudgeAt;
                                    // Nudges for one enemy child are spaced at least 0.2 s of
                                    // unscaled time apart, so a run of drifting records does not
                                    // reset the animator every packet.
                                    if (!enemyChildPoseNudgeAt.TryGetValue(nudgeKey, out nudgeAt)
                                        || UnityEngine.Time.unscaledTime - nudgeAt
                                           >= 0.2f)
                                    {
                                        enemyChildPoseNudgeAt[nudgeKey] =
                                            UnityEngine.Time.unscaledTime;
                                        // clipTime and SetFrame are both set to the same frame so
                                        // the animator's clock and its shown frame agree after the
                                        // jump.
                                        animator.clipTime = frame;
                                        animator.SetFrame(frame, false);
                                    }
                                }
                            }
                        }
                        catch (Exception) { childClipUnresolved++; }
                    }
                }
                if (view.vfxSprite != null && view.vfxSprite.renderer != null)
                {
                    // Bit 0 of the flags is the visibility of the vfx sprite, applied only when
                    // the sprite has a renderer.
                    ApplyEnemyChildVisibility(record.id, view.actor, view.vfxSprite.renderer,
                        (record.flags & 1) != 0);
                }
                ApplyEnemyChildPoseTransform(view.vfx, record);
                return clipResolved;
            }
            UnityEngine.MonoBehaviour sparkDoer = view.sparkDoer;
            // Bit 1 of the flags says whether the spark component should be enabled; it is written
            // only when it differs, and childSparkToggles counts real changes.
            bool doing = (record.flags & 2) != 0;
            if (sparkDoer != null)
            {
                try
                {
                    if (sparkDoer.enabled != doing)
                    {
                        sparkDoer.enabled = doing;
                        childSparkToggles++;
                    }
                }
                catch (Exception) { }
            }
            ApplyEnemyChildPoseTransform(view.spark, record);
            return false;
        }

        /// <summary>
        /// Finds a clip by hashing each clip name in the animator's library with the same HashText
        /// used on the wire. It returns the first match, or null when the library or its clip array
        /// is missing or nothing matches.
        /// </summary>
        private static tk2dSpriteAnimationClip FindEnemyChildPoseClip(
            tk2dSpriteAnimator animator, uint clipHash)
        {
            if (animator == null || animator.Library == null ||
                animator.Library.clips == null)
            {
                return null;
            }
            tk2dSpriteAnimationClip[] clips = animator.Library.clips;
            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] != null && clips[i].name != null &&
                    EnemyChildPoseWire.HashText(clips[i].name) == clipHash)
                {
                    return clips[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Writes the dequantized x and y into the child's local position and keeps its z, so depth
        /// ordering set locally is not overwritten. A null child is ignored.
        /// </summary>
        private static void ApplyEnemyChildPoseTransform(
            UnityEngine.Transform child, EnemyChildPoseWire.Record record)
        {
            if (child == null)
            {
                return;
            }
            UnityEngine.Vector3 localPosition = child.localPosition;
            localPosition.x = EnemyChildPoseWire.DequantizePosition(record.x);
            localPosition.y = EnemyChildPoseWire.DequantizePosition(record.y);
            child.localPosition = localPosition;
        }

        private void TickEnemyChildPoseClient()
        {
            if (!IsClient)
            {
                return;
            }
            // Counters are logged at most once per 10 s of unscaled time; LogEnemyChildPose also
            // caps the total number of lines.
            if (UnityEngine.Time.unscaledTime >= enemyChildPoseLogAt)
            {
                enemyChildPoseLogAt = UnityEngine.Time.unscaledTime + 10f;
                LogEnemyChildPose();
            }
            // Pruning runs on every client tick, but PruneEnemyChildPoseViews returns quickly
            // unless a table has grown past its threshold.
            PruneEnemyChildPoseViews();
        }

        private void PruneEnemyChildPoseViews()
        {
            int i;
            // Views are swept only when they outnumber tracked enemies by more than 16; with 10
            // enemies that is 27 or more views.
            if (enemyChildPoseViews.Count > enemyStates.Count + 16)
            {
                // Ids are gathered into a scratch list first because removing from a Dictionary
                // while enumerating it throws.
                enemyChildPoseScratchIds.Clear();
                foreach (KeyValuePair<int, ChildPoseView> entry in enemyChildPoseViews)
                {
                    if (!enemyStates.ContainsKey(entry.Key))
                    {
                        enemyChildPoseScratchIds.Add(entry.Key);
                    }
                }
                for (i = 0; i < enemyChildPoseScratchIds.Count; i++)
                {
                    enemyChildPoseViews.Remove(enemyChildPoseScratchIds[i]);
                }
                enemyChildPoseScratchIds.Clear();
            }
            // Applied snapshots are allowed two per enemy plus 16 before a sweep, for example 37
            // entries with 10 enemies.
            if (enemyChildPoseApplied.Count > enemyStates.Count * 2 + 16)
            {
                enemyChildPoseScratchKeys.Clear();
                foreach (KeyValuePair<long, AppliedChildPose> entry
                    in enemyChildPoseApplied)
                {
                    // The enemy id is recovered from the high 32 bits of the composite key built
                    // in HandleEnemyChildPose.
                    int enemyId = (int)(entry.Key >> 32);
                    if (!enemyStates.ContainsKey(enemyId))
                    {
                        enemyChildPoseScratchKeys.Add(entry.Key);
                    }
                }
                for (int k = 0; k < enemyChildPoseScratchKeys.Count; k++)
                {
                    enemyChildPoseApplied.Remove(enemyChildPoseScratchKeys[k]);
                }
                enemyChildPoseScratchKeys.Clear();
            }
        }

        /// <summary>
        /// Empties all four pose tables, including the sequence and nudge maps that
        /// PruneEnemyChildPoseViews does not sweep.
        /// </summary>
        private void ClearEnemyChildPoseState()
        {
            enemyChildPoseViews.Clear();
            enemyChildPoseApplied.Clear();
            enemyChildPoseAppliedSeq.Clear();
            enemyChildPoseNudgeAt.Clear();
        }

        private void LogEnemyChildPose()
        {
            // At most 24 summary lines are written per plugin lifetime; at one per 10 s that
            // covers about four minutes of client play.
            if (childPoseLogLines >= 24)
            {
                return;
            }
            childPoseLogLines++;
            LogBoth("ENEMY-CHILD-POSE sent=" + childPoseSent
                + " rx=" + childPoseReceived
                + " applied=" + childPoseApplied
                + " invalid=" + childPoseInvalid
                + " stale=" + childPoseStale
                + " drops=" + childPoseDrops
                + " missing=" + childPoseMissing
                + " clipResolved=" + childClipResolved
                + " clipUnresolved=" + childClipUnresolved
                + " animatorEnabled=" + childAnimatorEnabled
                + " sparkToggles=" + childSparkToggles);
        }

        /// <summary>
        /// Reads the trace switch from the environment once and caches it; a negative mode means it
        /// has not been read yet. Tracing is on only for the exact value "1" and stops after 4096
        /// lines.
        /// </summary>
        private bool CanTraceDeathDrop()
        {
            if (deathDropTraceMode < 0)
            {
                string mode = null;
                try { mode = Environment.GetEnvironmentVariable("ETGM_DEATH_DROP_TRACE"); }
                catch (Exception) { mode = null; }
                // Any other value, an unset variable or a failed read caches 0, so the environment
                // is not queried again.
                deathDropTraceMode = mode == "1" ? 1 : 0;
            }
            return deathDropTraceMode == 1 && deathDropTraceLines < 4096;
        }

        private void DeathDropTrace(string line)
        {
            // The line counter is advanced here, so callers must check CanTraceDeathDrop first for
            // the 4096-line cap to hold.
            deathDropTraceLines++;
            LogBoth("[death-drop] " + line);
        }

        /// <summary>
        /// Environment.TickCount is reinterpreted as unsigned, so values after its wrap to negative
        /// show as large numbers instead of negatives.
        /// </summary>
        private static uint DeathDropClock()
        {
            return unchecked((uint)Environment.TickCount);
        }

        private static string DeathDropKindName(byte kind)
        {
            // Kind 0 is helmet and 2 is bones. Every other value, including the 1 written for
            // launcher debris, is reported as "debris".
            switch (kind)
            {
                case 2:
                    return "bones";
                case 0:
                    return "helmet";
                default:
                    return "debris";
            }
        }

        /// <summary>
        /// Prefers the guid of the live enemy state, then the guid kept for a dead enemy, and
        /// returns "-" when neither is known.
        /// </summary>
        private string DeathDropGuidFor(ushort id)
        {
            EnemyState state;
            if (enemyStates.TryGetValue((int)id, out state) && state != null
                && !string.IsNullOrEmpty(state.guid))
            {
                return state.guid;
            }
            string dead = DeadEnemyGuid(id);
            if (!string.IsNullOrEmpty(dead))
            {
                return dead;
            }
            return "-";
        }

        private static void InstallEnemyDeathDropHooks(HarmonyLib.Harmony harmony)
        {
            // Looks up only the OnPreDeath overload that takes one Vector2, so the prefix's __0
            // parameter binds to that vector.
            System.Reflection.MethodInfo helmetPreDeath = HarmonyLib.AccessTools.Method(
                typeof(HelmetController), "OnPreDeath",
                new Type[] { typeof(UnityEngine.Vector2) }, null);
            if (helmetPreDeath != null)
            {
                // Only a prefix is attached here; it returns void, so the original OnPreDeath
                // still runs after it.
                harmony.Patch(
                    helmetPreDeath,
                    new HarmonyLib.HarmonyMethod(typeof(EtgMultiplayerPlugin), "HelmetDropPrefix"),
                    null,
                    null,
                    null,
                    null);
            }
            System.Reflection.MethodInfo launchVector = HarmonyLib.AccessTools.Method(
                typeof(ExplosionDebrisLauncher), "Launch",
                new Type[] { typeof(UnityEngine.Vector2) }, null);
            System.Reflection.MethodInfo launchPlayer = HarmonyLib.AccessTools.Method(
                typeof(ExplosionDebrisLauncher), "Launch", Type.EmptyTypes, null);
            // Both Launch overloads get the same prefix, postfix and finalizer; any overload that
            // was not found is skipped.
            foreach (System.Reflection.MethodInfo target in new System.Reflection.MethodInfo[]
                { launchVector, launchPlayer })
            {
                if (target == null)
                {
                    continue;
                }
                // The arguments are prefix, postfix, an empty transpiler slot, the finalizer and
                // an empty last slot.
                harmony.Patch(
                    target,
                    new HarmonyLib.HarmonyMethod(
                        typeof(DeathDropScope), "LauncherPrefix"),
                    new HarmonyLib.HarmonyMethod(
                        typeof(DeathDropScope), "LauncherPostfix"),
                    null,
                    new HarmonyLib.HarmonyMethod(
                        typeof(DeathDropScope), "Finalizer"),
                    null);
            }
            // SpawnBones is patched on both death controllers with the same scope handlers; a
            // missing method is skipped and does not count toward the failure check below.
            foreach (System.Reflection.MethodInfo candidate in new System.Reflection.MethodInfo[]
            {
                HarmonyLib.AccessTools.Method(
                    typeof(DraGunDeathController), "SpawnBones", null, null),
                HarmonyLib.AccessTools.Method(
                    typeof(AdvancedDraGunDeathController), "SpawnBones", null, null)
            })
            {
                if (candidate == null)
                {
                    continue;
                }
                harmony.Patch(
                    candidate,
                    new HarmonyLib.HarmonyMethod(
                        typeof(DeathDropScope), "BonesPrefix"),
                    new HarmonyLib.HarmonyMethod(
                        typeof(DeathDropScope), "BonesPostfix"),
                    null,
                    new HarmonyLib.HarmonyMethod(
                        typeof(DeathDropScope), "Finalizer"),
                    null);
            }
            // Installation fails only when the helmet hook and both launcher overloads are all
            // missing; missing SpawnBones targets alone do not throw.
            if (helmetPreDeath == null && launchVector == null && launchPlayer == null)
            {
                throw new MissingMemberException("Enemy death drop targets");
            }
            // The ready flag is set only after every patch call has returned, and HelmetDropPrefix
            // ignores calls until then.
            deathDropHooksReady = true;
        }

        /// <summary>
        /// Harmony supplies the patched helmet as __instance and the first argument, the final
        /// damage direction, as __0. Capture happens only while this plugin instance is hosting.
        /// </summary>
        public static void HelmetDropPrefix(HelmetController __instance, UnityEngine.Vector2 __0)
        {
            EtgMultiplayerPlugin self = Instance;
            if (self == null || !self.hosting || !deathDropHooksReady
                || __instance == null)
            {
                return;
            }
            self.CaptureHelmetDrop(__instance, __0);
        }

        /// <summary>
        /// Builds one helmet (kind 0) drop record from the helmet's effect, force and spawn point,
        /// and queues it with CaptureDeathDrop. Any exception is counted in deathDropDropped and
        /// logged instead of escaping into the game's death path.
        /// </summary>
        private void CaptureHelmetDrop(HelmetController helmet, UnityEngine.Vector2 finalDamageDirection)
        {
            try
            {
                AIActor actor = null;
                try { actor = helmet.aiActor; } catch (Exception) { actor = null; }
                if (actor == null || actor.gameObject == null)
                {
                    return;
                }
                bool falling = false;
                try { falling = actor.IsFalling; } catch (Exception) { falling = false; }
                // Falling enemies produce no helmet record.
                if (falling)
                {
                    return;
                }
                if (helmet.helmetEffect == null)
                {
                    return;
                }
                int id = EnemyIdForActor(actor);
                // Only ids from 0 through TrapOwnerFamily are sent, since the record stores the id
                // as a ushort.
                if (id < 0 || id > TrapOwnerFamily)
                {
                    return;
                }
                int index = HelmetIndexFor(actor, helmet);
                if (index < 0)
                {
                    return;
                }
                // The helmet's rigidbody top-left is used as the spawn point when present;
                // otherwise the actor's position is used.
                UnityEngine.Vector2 spawnPoint = helmet.specRigidbody != null
                    ? helmet.specRigidbody.UnitTopLeft
                    : (UnityEngine.Vector2)actor.transform.position;
                // Force is the unit damage direction scaled by helmetForce; a zero direction
                // normalizes to a zero vector, so the force is zero.
                UnityEngine.Vector2 force = finalDamageDirection.normalized * helmet.helmetForce;
                EnemyDeathDropWire.Record record = new EnemyDeathDropWire.Record();
                record.id = (ushort)id;
                record.kind = 0;
                // The index is capped at 255 before the byte cast.
                record.index = (byte)UnityEngine.Mathf.Clamp(index, 0, 255);
                record.nameHash = EnemyDeathDropWire.NameHash(helmet.helmetEffect.name);
                record.forceX = EnemyDeathDropWire.QuantizeForce(force.x);
                record.forceY = EnemyDeathDropWire.QuantizeForce(force.y);
                record.spawnX = EnemyDeathDropWire.QuantizeSpawn(spawnPoint.x);
                record.spawnY = EnemyDeathDropWire.QuantizeSpawn(spawnPoint.y);
                // Helmet records always carry a height and spin of 1 before quantizing, unlike
                // debris and bones, which read the real starting height.
                record.height = EnemyDeathDropWire.QuantizeHeight(1f);
                record.spin = EnemyDeathDropWire.QuantizeSpin(1f);
                // The host frame and wall-clock stamp let each receiver relate the drop to host
                // timing; both are cast to uint inside unchecked.
                record.hostFrame = unchecked((uint)UnityEngine.Time.frameCount);
                record.hostUtcMs = unchecked((uint)(DateTime.UtcNow
                    - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
                CaptureDeathDrop(record);
                LogDeathDropOnce("helmet");
            }
            catch (Exception ex)
            {
                deathDropDropped++;
                LogBoth("death-drop helmet capture failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens a capture scope and snapshots the instance ids of all debris that already exists.
        /// Only the outermost of nested scopes takes the snapshot, and each call must be matched by
        /// one End call.
        /// </summary>
        private void BeginDebrisCapture()
        {
            deathDropCaptureDepth++;
            if (deathDropCaptureDepth > 1)
            {
                return;
            }
            // The set is cleared only at the outermost begin, so nested begins keep the snapshot
            // taken first.
            deathDropBeforeIds.Clear();
            System.Collections.Generic.List<DebrisObject> debris = StaticReferenceManager.AllDebris;
            if (debris == null)
            {
                return;
            }
            for (int i = 0; i < debris.Count; i++)
            {
                if (debris[i] != null && debris[i].gameObject != null)
                {
                    deathDropBeforeIds.Add(debris[i].gameObject.GetInstanceID());
                }
            }
        }

        /// <summary>
        /// Closes a capture scope around a bone spawn. At the outermost close it records new debris
        /// whose names match the controller's bone prefabs as kind 2 records, up to 8 per call.
        /// Extra closes with no open scope are ignored.
        /// </summary>
        private void EndSpawnBonesCapture(BraveBehaviour controller)
        {
            if (deathDropCaptureDepth <= 0)
            {
                return;
            }
            deathDropCaptureDepth--;
            if (deathDropCaptureDepth > 0)
            {
                return;
            }
            int scanned = 0;
            int fresh = 0;
            int matched = 0;
            // The probe values start as JammedNoInstanceKey and false, so a probe line logged
            // after an early return shows that no id was found.
            int probeId = JammedNoInstanceKey;
            bool probeDeath = false;
            try
            {
                DraGunDeathController dragun = controller as DraGunDeathController;
                AdvancedDraGunDeathController advanced =
                    controller as AdvancedDraGunDeathController;
                // A DraGun controller offers three bone prefabs (finger, neck, skull) and the
                // advanced one offers two. The array position becomes the record index, so this
                // order must match on every peer.
                UnityEngine.GameObject[] prefabs = dragun != null
                    ? new UnityEngine.GameObject[] { dragun.fingerDebris, dragun.neckDebris, dragun.skullDebris }
                    : advanced != null
                        ? new UnityEngine.GameObject[] { advanced.fingerDebris, advanced.neckDebris }
                        : null;
                if (prefabs == null)
                {
                    return;
                }
                AIActor actor = controller.aiActor;
                if (actor == null || actor.gameObject == null)
                {
                    return;
                }
                bool dying = false;
                try
                {
                    HealthHaver health = actor.healthHaver;
                    // An enemy counts as dying when it is dead or at zero health or less;
                    // otherwise no bones are recorded.
                    dying = health != null && (health.IsDead || health.GetCurrentHealth() <= 0f);
                }
                catch (Exception) { dying = false; }
                if (!dying)
                {
                    return;
                }
                // The id is looked up three ways in turn: the live enemy map, the death-instance
                // map kept by NoteDeathDropDeathId, then EnemyVfxDyingIdFor.
                int id = EnemyIdForActor(actor);
                if (id < 0 && actor.gameObject != null)
                {
                    id = DeathDropIdForInstance(actor.gameObject.GetInstanceID());
                }
                if (id < 0)
                {
                    id = EnemyVfxDyingIdFor(actor);
                }
                probeId = id;
                probeDeath = dying;
                if (id < 0 || id > TrapOwnerFamily)
                {
                    return;
                }
                System.Collections.Generic.List<DebrisObject> all = StaticReferenceManager.AllDebris;
                if (all == null)
                {
                    return;
                }
                int captured = 0;
                // The scan stops after 8 captured pieces. The scanned, fresh and matched counters
                // only feed the one-time probe log line.
                for (int i = 0; i < all.Count && captured < 8; i++)
                {
                    DebrisObject debris = all[i];
                    if (debris == null || debris.gameObject == null)
                    {
                        continue;
                    }
                    scanned++;
                    // Debris that existed before the scope opened is skipped, so only pieces
                    // spawned inside the patched call are considered.
                    if (deathDropBeforeIds.Contains(debris.gameObject.GetInstanceID()))
                    {
                        continue;
                    }
                    fresh++;
                    bool corpse = false;
                    try { corpse = debris.IsCorpse; } catch (Exception) { corpse = false; }
                    if (corpse)
                    {
                        continue;
                    }
                    // Pieces are matched to a prefab by name; IndexOfBoneSource returns −1 for
                    // debris from any other source.
                    int index = IndexOfBoneSource(prefabs, debris);
                    if (index < 0)
                    {
                        continue;
                    }
                    matched++;
                    UnityEngine.Vector3 force = ShardTriggerForce(debris);
                    UnityEngine.Vector3 spawn = debris.transform.position;
                    float height = StartingHeightOf(debris);
                    EnemyDeathDropWire.Record record = new EnemyDeathDropWire.Record();
                    record.id = (ushort)id;
                    record.kind = 2;
                    record.index = (byte)UnityEngine.Mathf.Clamp(index, 0, 255);
                    ++deathDropBonesCaptured;
                    record.nameHash = EnemyDeathDropWire.NameHash(
                        prefabs[index] != null ? prefabs[index].name : string.Empty);
                    record.forceX = EnemyDeathDropWire.QuantizeForce(force.x);
                    record.forceY = EnemyDeathDropWire.QuantizeForce(force.y);
                    record.forceZ = EnemyDeathDropWire.QuantizeForce(force.z);
                    record.additionalHeightBoost = EnemyDeathDropWire.QuantizeAdditionalHeightBoost(
                        debris.additionalHeightBoost);
                    record.spawnX = EnemyDeathDropWire.QuantizeSpawn(spawn.x);
                    record.spawnY = EnemyDeathDropWire.QuantizeSpawn(spawn.y);
                    record.height = EnemyDeathDropWire.QuantizeHeight(height);
                    record.spin = EnemyDeathDropWire.QuantizeSpin(1f);
                    record.hostFrame = unchecked((uint)UnityEngine.Time.frameCount);
                    record.hostUtcMs = unchecked((uint)(DateTime.UtcNow
                        - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
                    CaptureDeathDrop(record);
                    captured++;
                }
                if (captured > 0)
                {
                    // Bone records are flushed straight away, while launcher debris in
                    // EndDebrisCapture is only queued.
                    FlushDeathDropBatch();
                    LogDeathDropOnce("spawnbones");
                    LogBoth("DEATH-DROP bones id=" + id + " captured=" + captured
                        + " totalCaptured=" + deathDropCaptured
                        + " totalSent=" + deathDropSent);
                }
            }
            catch (Exception ex)
            {
                deathDropDropped++;
                LogBoth("death-drop spawnbones capture failed: " + ex.Message);
            }
            finally
            {
                // The probe line is written once per plugin lifetime, on the first outermost
                // close, including closes that returned early.
                if (!deathDropBonesProbeLogged)
                {
                    deathDropBonesProbeLogged = true;
                    LogBoth("death-drop spawnbones probe id=" + probeId
                        + " dying=" + probeDeath
                        + " scanned=" + scanned + " fresh=" + fresh
                        + " matched=" + matched + " captured=" + deathDropBonesCaptured);
                }
                // The snapshot is cleared on every outermost exit, including early returns and
                // exceptions, so the next scope starts empty.
                deathDropBeforeIds.Clear();
            }
        }

        /// <summary>
        /// Remembers which enemy id a death object belonged to for 30 s of scaled time, so capture
        /// code can still find the id after the live entry is gone. It runs only on the host and
        /// ignores instance 0 and out-of-range ids.
        /// </summary>
        private void NoteDeathDropDeathId(int deathInstance, int id)
        {
            if (!hosting || deathInstance == 0 || id < 0 || id > TrapOwnerFamily)
            {
                return;
            }
            float now = BraveTime.ScaledTimeSinceStartup;
            // At 512 entries, expired entries are removed first; if the map is still full, the id
            // map is emptied completely so the new entry always fits.
            if (deathDropDeathIds.Count >= 512)
            {
                deathDropDeathIdStale.Clear();
                foreach (KeyValuePair<int, float> entry in deathDropDeathIdAt)
                {
                    if (now > entry.Value)
                    {
                        deathDropDeathIdStale.Add(entry.Key);
                    }
                }
                for (int i = 0; i < deathDropDeathIdStale.Count; i++)
                {
                    deathDropDeathIds.Remove(deathDropDeathIdStale[i]);
                    deathDropDeathIdAt.Remove(deathDropDeathIdStale[i]);
                }
                deathDropDeathIdStale.Clear();
                if (deathDropDeathIds.Count >= 512)
                {
                    deathDropDeathIds.Clear();
                }
            }
            // A repeated instance simply overwrites its id and restarts its 30 s expiry.
            deathDropDeathIds[deathInstance] = (ushort)id;
            deathDropDeathIdAt[deathInstance] = now + 30f;
        }

        /// <summary>
        /// Returns the remembered enemy id for a death instance, or −1 when none was stored or the
        /// entry has expired. An expired entry is removed from both maps on lookup.
        /// </summary>
        private int DeathDropIdForInstance(int deathInstance)
        {
            float expiry;
            if (deathDropDeathIdAt.TryGetValue(deathInstance, out expiry)
                && BraveTime.ScaledTimeSinceStartup > expiry)
            {
                deathDropDeathIds.Remove(deathInstance);
                deathDropDeathIdAt.Remove(deathInstance);
                return -1;
            }
            ushort id;
            if (!deathDropDeathIds.TryGetValue(deathInstance, out id))
            {
                return -1;
            }
            return id;
        }

        /// <summary>
        /// Returns the index of the first non-null, non-empty-named prefab whose name begins the
        /// debris name followed only by an optional "(Clone)" and digits, or −1. With prefabs
        /// "Bone" and "BoneB", debris "BoneB(Clone)" fails for "Bone" (rest "B(Clone)") and matches
        /// index 1.
        /// </summary>
        private static int IndexOfBoneSource(UnityEngine.GameObject[] prefabs, DebrisObject debris)
        {
            string debrisName = debris.gameObject.name;
            for (int i = 0; i < prefabs.Length; i++)
            {
                UnityEngine.GameObject prefab = prefabs[i];
                if (prefab == null)
                {
                    continue;
                }
                string prefabName = prefab.name;
                if (prefabName.Length == 0 || !debrisName.StartsWith(prefabName))
                {
                    continue;
                }
                if (IsSpawnedNameOf(debrisName, prefabName))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>Accepts <paramref name="name"/> only when what follows
        /// <paramref name="prefix"/> is an optional "(Clone)" marker followed by digits only.</summary>
        private static bool IsSpawnedNameOf(string name, string prefix)
        {
            // The caller has already checked that the name starts with the prefix, so this
            // Substring cannot run past the end.
            string rest = name.Substring(prefix.Length);
            if (rest.StartsWith("(Clone)"))
            {
                rest = rest.Substring("(Clone)".Length);
            }
            // An empty rest is accepted, so "X", "X(Clone)" and "X(Clone)3" all match prefix "X",
            // while "X2(Clone)" does not.
            for (int i = 0; i < rest.Length; i++)
            {
                if (rest[i] < '0' || rest[i] > '9')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Closes a launcher capture scope. At the outermost close it turns new, non-corpse debris
        /// that matches the dying actor's debris sources into kind 1 records, up to 8 per call.
        /// Extra closes with no open scope are ignored.
        /// </summary>
        private void EndDebrisCapture(ExplosionDebrisLauncher launcher)
        {
            if (deathDropCaptureDepth <= 0)
            {
                return;
            }
            deathDropCaptureDepth--;
            if (deathDropCaptureDepth > 0)
            {
                return;
            }
            try
            {
                AIActor actor = null;
                // The launcher's SpecifyActor is preferred over its own aiActor; each read is
                // guarded so a throwing getter counts as no actor.
                try { actor = launcher.SpecifyActor; }
                catch (Exception) { actor = null; }
                if (actor == null)
                {
                    try { actor = launcher.aiActor; }
                    catch (Exception) { actor = null; }
                }
                if (actor == null || actor.gameObject == null)
                {
                    return;
                }
                bool dying = false;
                try
                {
                    HealthHaver health = actor.healthHaver;
                    dying = health != null && (health.IsDead || health.GetCurrentHealth() <= 0f);
                }
                catch (Exception) { dying = false; }
                if (!dying)
                {
                    return;
                }
                int liveId = EnemyIdForActor(actor);
                int id = liveId;
                // Unlike the bone path, there is no third lookup through EnemyVfxDyingIdFor here;
                // without a live id or a remembered death instance, nothing is sent.
                if (id < 0)
                {
                    id = DeathDropIdForInstance(actor.gameObject.GetInstanceID());
                }
                // The trace line is written before the range check, so rejected ids still appear
                // in the trace log.
                if (CanTraceDeathDrop())
                {
                    DeathDropTrace("launch-exit component=" + launcher.gameObject.name
                        + " instance=" + actor.gameObject.GetInstanceID()
                        + " liveId=" + liveId + " id=" + id
                        + " hframe=" + UnityEngine.Time.frameCount
                        + " tc=" + DeathDropClock());
                }
                if (id < 0 || id > TrapOwnerFamily)
                {
                    return;
                }
                // FlattenDebrisSources gives the list whose positions become record indexes; an
                // empty list ends the capture with nothing sent.
                System.Collections.Generic.List<DebrisObject> sources = FlattenDebrisSources(actor);
                if (sources.Count == 0)
                {
                    return;
                }
                System.Collections.Generic.List<DebrisObject> all = StaticReferenceManager.AllDebris;
                if (all == null)
                {
                    return;
                }
                int captured = 0;
                for (int i = 0; i < all.Count && captured < 8; i++)
                {
                    DebrisObject debris = all[i];
                    if (debris == null || debris.gameObject == null)
                    {
                        continue;
                    }
                    // Only debris created after BeginDebrisCapture took its snapshot is
                    // considered.
                    if (deathDropBeforeIds.Contains(debris.gameObject.GetInstanceID()))
                    {
                        continue;
                    }
                    bool corpse = false;
                    try { corpse = debris.IsCorpse; } catch (Exception) { corpse = false; }
                    if (corpse)
                    {
                        continue;
                    }
                    int index = IndexOfDebrisSource(sources, debris);
                    if (index < 0)
                    {
                        continue;
                    }
                    UnityEngine.Vector3 force = ShardTriggerForce(debris);
                    UnityEngine.Vector3 spawn = debris.transform.position;
                    float height = StartingHeightOf(debris);
                    EnemyDeathDropWire.Record record = new EnemyDeathDropWire.Record();
                    record.id = (ushort)id;
                    // Kind 1 marks launcher debris; DeathDropKindName reports it as "debris".
                    record.kind = 1;
                    record.index = (byte)UnityEngine.Mathf.Clamp(index, 0, 255);
                    // The name hash comes from the matched source object, or from an empty string
                    // when that source or its GameObject is null.
                    record.nameHash = EnemyDeathDropWire.NameHash(
                        sources[index] != null && sources[index].gameObject != null
                            ? sources[index].gameObject.name : string.Empty);
                    record.forceX = EnemyDeathDropWire.QuantizeForce(force.x);
                    record.forceY = EnemyDeathDropWire.QuantizeForce(force.y);
                    record.forceZ = EnemyDeathDropWire.QuantizeForce(force.z);
                    record.additionalHeightBoost = EnemyDeathDropWire.QuantizeAdditionalHeightBoost(
                        debris.additionalHeightBoost);
                    record.spawnX = EnemyDeathDropWire.QuantizeSpawn(spawn.x);
                    record.spawnY = EnemyDeathDropWire.QuantizeSpawn(spawn.y);
                    record.height = EnemyDeathDropWire.QuantizeHeight(height);
                    record.spin = EnemyDeathDropWire.QuantizeSpin(1f);
                    record.hostFrame = unchecked((uint)UnityEngine.Time.frameCount);
                    record.hostUtcMs = unchecked((uint)(DateTime.UtcNow
                        - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds);
                    CaptureDeathDrop(record);
                    captured++;
                }
                if (captured > 0)
                {
                    LogDeathDropOnce("debris");
                }
            }
            catch (Exception ex)
            {
                deathDropDropped++;
                LogBoth("death-drop debris capture failed: " + ex.Message);
            }
            finally
            {
                // The snapshot is cleared on every outermost exit, including early returns and
                // caught exceptions.
                deathDropBeforeIds.Clear();
            }
        }

        /// <summary>
        /// Reads the debris starting height through the cached reflection field. It returns 0.5
        /// when the debris or field is missing, the value is not a float, or the read throws.
        /// </summary>
        private static float StartingHeightOf(DebrisObject debris)
        {
            if (debris == null || DeathDropStartHeightField == null)
            {
                return 0.5f;
            }
            try
            {
                object value = DeathDropStartHeightField.GetValue(debris);
                return value is float ? (float)value : 0.5f;
            }
            catch (Exception)
            {
                return 0.5f;
            }
        }
    }
}
