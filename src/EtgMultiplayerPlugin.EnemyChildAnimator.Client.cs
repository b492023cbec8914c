/*
 * Mirrors enemy sprite-animator state between host and client. On the client, received per-slot
 * records are applied by ApplyEnemyChildRecord and ApplyEnemyChildClip. Records whose actor or
 * entity can't be resolved yet go into a keyed pending queue, which TickEnemyChildAnimatorClient
 * retries each tick until they apply or expire; the tick also drops entities whose actor has gone
 * or changed. Trace-mode observation lines and a throttled summary log are shared by both roles.
 * On the host, BroadcastEnemyChildPose samples the "vfx" and "spark" children of registered
 * enemies about ten times a second into a reused record pool that is flushed in batches of up to
 * 48.
 */
using System.Collections.Generic;
using System;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        /// <summary>
        /// Returns false only when the actor or its entity can't be resolved yet, which is the case
        /// the pending queue retries. Every other outcome, including drops for exclusion, path
        /// mismatch, bind failure, stale sequence or an exception, returns true so the record is
        /// consumed and counted instead of retried.
        /// </summary>
        private bool ApplyEnemyChildRecord(EnemyChildAnimatorWire.Record record)
        {
            string guid;
            AIActor actor = EnemyChildClientActor(record.id, out guid);
            if (actor == null) return false;
            EnemyChildEntity entity = EnemyChildEntityFor(record.id, actor, guid);
            if (entity == null) return false;
            entity.seenFrame = Time.frameCount;
            // Enemies whose table is excluded still get their seenFrame refreshed above, but their
            // records are only counted.
            if (entity.table.excluded != null) { enemyChildExcludedRx++; return true; }
            // The slot must exist in this entity and its path hash must match the host's,
            // otherwise the record would drive a different child transform.
            if (record.slot >= entity.slots.Length || entity.table.hashes[record.slot] != record.pathHash)
            { enemyChildPathMismatch++; return true; }
            if (!BindEnemyChildSlot(entity, record.slot)) return true;
            EnemyChildSlot slot = entity.slots[record.slot];
            // Once a slot is primed, records that IsNewer doesn't rank above the last applied seq
            // are dropped, so reordered packets can't roll the animation back.
            if (slot.primed && !EnemyChildAnimatorWire.IsNewer(record.seq, slot.seq)) { enemyChildStaleSeq++; return true; }
            // Used only to label the trace line ("rx" versus "rxframe"); the apply below runs the
            // same way in both cases.
            bool clipChanged = !slot.primed || record.clipHash != slot.clipHash || record.flags != slot.flags
                || record.generation != slot.generation || record.clipFps != slot.clipFps;
            string result = "keep"; string clipName = null;
            bool trace = EnemyChildTraceOn();
            if (trace) EnemyChildTrace("applybefore id=" + record.id + " slot=" + record.slot + " seq=" + record.seq
                + " priorSeq=" + slot.seq + " frame=" + record.frame + " flags=" + record.flags
                + " actual=" + EnemyVfxToken(slot.animator.CurrentClip != null ? slot.animator.CurrentClip.name : null)
                + " aframe=" + EnemyChildPlayback.ReadFrame(slot.animator) + " sid=" + slot.sprite.spriteId
                + " playing=" + (slot.animator.Playing ? 1 : 0) + " paused=" + (slot.animator.Paused ? 1 : 0)
                + " enabled=" + (slot.animator.enabled ? 1 : 0) + " active=" + (slot.animator.gameObject.activeInHierarchy ? 1 : 0)
                + " fc=" + Time.frameCount + " ms=" + Environment.TickCount);
            try
            {
                // Bit 64 turns on the slot's object and every inactive ancestor up to, but not
                // including, the actor root. When the bit is clear, only the slot's own object is
                // deactivated and its ancestors are left alone.
                bool visiblePath = (record.flags & 64) != 0;
                if (visiblePath)
                {
                    for (Transform current = slot.transform; current != null && current != actor.transform; current = current.parent)
                        if (!current.gameObject.activeSelf) current.gameObject.SetActive(true);
                }
                else if (slot.transform.gameObject.activeSelf) slot.transform.gameObject.SetActive(false);
                // When bit 128 was set on the previous record and is now clear, the private
                // emissive material copy is released before anything else touches the renderer.
                if ((slot.flags & 128) != 0 && (record.flags & 128) == 0)
                    ReleaseEnemyChildMaterial(slot);
                // Bit 1 means a clip is present. Without it the animator is stopped, its clip
                // cleared and the component disabled, and the result reads "clear".
                if ((record.flags & 1) != 0) result = ApplyEnemyChildClip(slot, record, out clipName);
                else { slot.animator.Stop(); slot.animator.ForceClearCurrentClip(); slot.animator.enabled = false; result = "clear"; }
                tk2dBaseSprite sprite = slot.sprite;
                sprite.HeightOffGround = record.height;
                // If the renderer no longer shows this slot's copied material, for example because
                // the game swapped it, the copy is released so a fresh one is made from the
                // current material below.
                if (slot.emissiveMaterial != null && (sprite.renderer == null || sprite.renderer.sharedMaterial != slot.emissiveMaterial))
                    ReleaseEnemyChildMaterial(slot);
                Material original = sprite.renderer != null ? sprite.renderer.sharedMaterial : null;
                bool materialOverrideVisible = (record.flags & 128) != 0;
                // A per-slot copy is made only when the material has the emissive property and
                // either its power differs from the record or bit 128 asks for the override while
                // the sprite isn't using one. Example: shared power 1.0 and record 2.5 gives a
                // copy set to 2.5; a later record with 2.5 then changes nothing.
                if (original != null && original.HasProperty(EnemyChildEmissivePowerId)
                    && (original.GetFloat(EnemyChildEmissivePowerId) != record.emissivePower
                        || (materialOverrideVisible && !sprite.usesOverrideMaterial)))
                {
                    // The copy is created once per slot, and the original material and override
                    // mode are kept so a release can restore them; later records only update the
                    // float.
                    if (slot.emissiveMaterial == null)
                    {
                        slot.originalMaterialMode = sprite.OverrideMaterialMode;
                        slot.emissiveBaseline = original;
                        slot.emissiveMaterial = new Material(original);
                        sprite.renderer.sharedMaterial = slot.emissiveMaterial;
                    }
                    if (materialOverrideVisible) sprite.usesOverrideMaterial = true;
                    slot.emissiveMaterial.SetFloat(EnemyChildEmissivePowerId, record.emissivePower);
                }
                bool visible = (record.flags & 2) != 0;
                // Bit 2 carries visibility, and it is applied through the helper against the
                // renderer instead of by toggling GameObjects.
                ApplyEnemyChildVisibility(record.id, actor, sprite.renderer, visible);
                bool flip = (record.flags & 4) != 0;
                if (sprite.FlipX != flip) sprite.FlipX = flip;
                // Bit 16 means the record carries a pose. Position is dequantized on all three
                // axes, rotation only about z, and scale only on x and y, with the local z scale
                // kept.
                if ((record.flags & 16) != 0)
                {
                    Transform t = slot.transform;
                    t.localPosition = new Vector3(EnemyChildAnimatorWire.DequantizePosition(record.x),
                        EnemyChildAnimatorWire.DequantizePosition(record.y), EnemyChildAnimatorWire.DequantizePosition(record.z));
                    t.localRotation = Quaternion.Euler(0f, 0f, EnemyChildAnimatorWire.DequantizeRotation(record.rotation));
                    Vector3 old = t.localScale;
                    t.localScale = new Vector3(EnemyChildAnimatorWire.DequantizeScale(record.scaleX),
                        EnemyChildAnimatorWire.DequantizeScale(record.scaleY), old.z);
                }
            }
            catch (Exception ex)
            {
                // Only the first three failures are logged. The slot's stored state below is not
                // updated, so the next record is compared against the last successful one.
                enemyChildApplyErrors++;
                if (enemyChildApplyErrors <= 3) LogBoth("[enemy-child] apply failed: " + ex);
                return true;
            }
            // Sprites whose clip couldn't be resolved, or whose playback hooks aren't ready, stay
            // out of the presented set.
            if (result != "unknownClip" && result != "hooksMissing")
                enemyChildPresentedSprites.Add(slot.sprite);
            // Slot state is committed only after a full apply, and these stored values are what
            // the next record's staleness and change checks use.
            slot.primed = true; slot.seq = record.seq; slot.clipHash = record.clipHash; slot.clipIndex = record.clipIndex;
            slot.frame = record.frame; slot.clipFps = record.clipFps; slot.generation = record.generation; slot.flags = record.flags;
            enemyChildApplied++;
            if (trace) EnemyChildTrace((clipChanged ? "rx" : "rxframe") + " id=" + record.id + " slot=" + record.slot
                + " seq=" + record.seq + " clip=" + EnemyVfxToken(clipName) + " frame=" + record.frame
                + " flags=" + record.flags + " result=" + result + " gen=" + record.generation
                + " actual=" + EnemyVfxToken(slot.animator.CurrentClip != null ? slot.animator.CurrentClip.name : null)
                + " aframe=" + EnemyChildPlayback.ReadFrame(slot.animator) + " sid=" + slot.sprite.spriteId
                + " play=" + ((slot.animator.Playing && !slot.animator.Paused) ? 1 : 0)
                + " playing=" + (slot.animator.Playing ? 1 : 0) + " paused=" + (slot.animator.Paused ? 1 : 0)
                + " enabled=" + (slot.animator.enabled ? 1 : 0) + " active=" + (slot.animator.gameObject.activeInHierarchy ? 1 : 0)
                + " fc=" + Time.frameCount + " ms=" + Environment.TickCount);
            return true;
        }

        /// <summary>
        /// Resolves the clip, clamps the frame and hands playback to EnemyChildPlayback.Apply, then
        /// applies the host's playback rate. Returns the playback result string, or "unknownClip" /
        /// "hooksMissing" when it can't play.
        /// </summary>
        private string ApplyEnemyChildClip(EnemyChildSlot slot, EnemyChildAnimatorWire.Record record, out string clipName)
        {
            clipName = null;
            tk2dSpriteAnimator animator = slot.animator;
            tk2dSpriteAnimationClip clip = EnemyChildClipFor(animator, record.clipHash, record.clipIndex);
            if (clip == null) { enemyChildUnknownClip++; return "unknownClip"; }
            clipName = clip.name;
            // The clip name is captured before this check so the trace can show which clip was
            // wanted even when hooks are missing.
            if (!enemyChildHooksReady) { enemyChildApplyErrors++; return "hooksMissing"; }
            // Clamps the host frame to this clip's last frame. Example: frame 10 on a 4-frame clip
            // plays frame 3.
            int safe = Math.Min((int)record.frame, clip.frames.Length - 1);
            // Bit 8 is passed straight through. The restart argument is true only for a primed
            // slot whose generation changed, so a replayed clip with the same hash still restarts.
            string result = EnemyChildPlayback.Apply(animator, clip, safe,
                (record.flags & 8) != 0, slot.primed && !(record.generation == slot.generation), ref slot.nudgeAt, Time.unscaledTime);
            // When the host rate is positive but no more than 0.001, the animation is effectively
            // frozen, so the frame is sought directly if the animator isn't already on it.
            if (animator.ClipFps != record.clipFps && record.clipFps > 0f && record.clipFps <= 0.001f && EnemyChildPlayback.ReadFrame(animator) != safe)
                EnemyChildPlayback.Seek(animator, safe, true);
            animator.ClipFps = record.clipFps;
            if (result == "play" || result == "replay") enemyChildPlayed++;
            if (result == "nudge") enemyChildNudged++;
            return result;
        }

        /// <summary>
        /// Tries the clip at the host's index first and accepts it only if its name hash matches
        /// and it has frames. Otherwise it scans the whole library for the first non-empty clip
        /// with that hash, so differing clip order between host and client still resolves.
        /// </summary>
        private static tk2dSpriteAnimationClip EnemyChildClipFor(tk2dSpriteAnimator animator, uint hash, ushort index)
        {
            if (animator == null || animator.Library == null || animator.Library.clips == null) return null;
            tk2dSpriteAnimationClip[] clips = animator.Library.clips;
            if (index < clips.Length && clips[index] != null && clips[index].name != null
                && EnemyChildAnimatorWire.HashText(clips[index].name) == hash
                && clips[index].frames != null && clips[index].frames.Length > 0) return clips[index];
            for (int i = 0; i < clips.Length; i++)
            {
                tk2dSpriteAnimationClip clip = clips[i];
                if (clip != null && clip.name != null && clip.frames != null && clip.frames.Length > 0
                    && EnemyChildAnimatorWire.HashText(clip.name) == hash) return clip;
            }
            return null;
        }

        /// <summary>
        /// Holds at most one record per (id, slot), keeping whichever IsNewer ranks higher. Each
        /// accepted record gets a 1.5 s unscaled-time lifetime from when it was stored or replaced.
        /// </summary>
        private void QueueEnemyChildRecord(EnemyChildAnimatorWire.Record record)
        {
            // Packs the slot into the low 4 bits, for example id 5 and slot 3 give 83. Keys stay
            // distinct only while the slot is below 16.
            int key = (record.id << 4) | record.slot;
            EnemyChildPending existing;
            if (enemyChildPending.TryGetValue(key, out existing))
            {
                if (EnemyChildAnimatorWire.IsNewer(record.seq, existing.record.seq))
                {
                    existing.record = record;
                    existing.expiresAt = Time.unscaledTime + 1.5f;
                }
                // An older or equal record for a key already pending is dropped without extending
                // that key's expiry.
                return;
            }
            // New keys beyond 256 pending are counted as overflow and discarded, while updates to
            // existing keys still go through above.
            if (enemyChildPending.Count >= 256) { enemyChildPendingOverflow++; return; }
            EnemyChildPending pending = new EnemyChildPending();
            pending.record = record; pending.expiresAt = Time.unscaledTime + 1.5f;
            enemyChildPending[key] = pending; enemyChildQueuedPending++;
        }

        /// <summary>
        /// Retries pending records, evicts entities whose actor is gone, then runs trace
        /// observation and the periodic summary.
        /// </summary>
        private void TickEnemyChildAnimatorClient()
        {
            if (enemyChildPending.Count > 0)
            {
                float now = Time.unscaledTime;
                // Keys are copied into a list first, because removing entries while enumerating
                // the dictionary itself would throw.
                enemyChildPendingKeys.Clear();
                foreach (var pair in enemyChildPending) enemyChildPendingKeys.Add(pair.Key);
                for (int i = 0; i < enemyChildPendingKeys.Count; i++)
                {
                    int key = enemyChildPendingKeys[i];
                    EnemyChildPending pending = enemyChildPending[key];
                    // Expiry is checked before the retry, so a record past its 1.5 s window is
                    // dropped even if its actor has just appeared.
                    if (now > pending.expiresAt) { enemyChildPendingExpired++; enemyChildPending.Remove(key); continue; }
                    if (ApplyEnemyChildRecord(pending.record)) enemyChildPending.Remove(key);
                }
            }
            int frame = Time.frameCount;
            enemyChildStale.Clear();
            foreach (var pair in enemyChildEntities)
            {
                string guid; AIActor actor = EnemyChildClientActor(pair.Key, out guid);
                // An entity counts as stale when its id no longer resolves to an actor or resolves
                // to a different actor instance, for example a reused id.
                if (actor == null || !ReferenceEquals(actor, pair.Value.actor)) enemyChildStale.Add(pair.Key);
            }
            for (int i = 0; i < enemyChildStale.Count; i++) RemoveEnemyChildEntity(enemyChildStale[i]);
            ObserveEnemyChildren(frame);
            LogEnemyChildSummary();
        }

        /// <summary>
        /// Forgets every entity before clearing the collections, then empties all caches, queues
        /// and batch slots back to a fresh session state.
        /// </summary>
        private void ClearEnemyChildAnimator()
        {
            foreach (EnemyChildEntity entity in enemyChildEntities.Values) ForgetEnemyChildEntity(entity);
            enemyChildEntities.Clear(); hostEnemyChildAnimatorCandidates.Clear(); enemyChildReplicaAnimators.Clear();
            enemyChildPresentedSprites.Clear(); enemyChildTables.Clear(); enemyChildPending.Clear(); enemyChildQueued = 0;
            for (int i = 0; i < enemyChildBatchSlots.Length; i++) enemyChildBatchSlots[i] = null;
        }

        /// <summary>
        /// Only runs with tracing enabled, and then at most once every N frames. N comes from
        /// ETGM_ENEMY_CHILD_OBSERVE_FRAMES when that parses to 1..60, otherwise 6, and a value of 0
        /// means it hasn't been read yet.
        /// </summary>
        private void ObserveEnemyChildren(int frame)
        {
            if (!EnemyChildTraceOn() || frame < enemyChildObserveAt) return;
            if (enemyChildObserveFrames == 0)
            {
                int parsed; string value = Environment.GetEnvironmentVariable("ETGM_ENEMY_CHILD_OBSERVE_FRAMES");
                enemyChildObserveFrames = int.TryParse(value, out parsed) && parsed >= 1 && parsed <= 60 ? parsed : 6;
            }
            enemyChildObserveAt = frame + enemyChildObserveFrames; int ms = Environment.TickCount;
            foreach (var pair in enemyStates)
            {
                EnemyState state = pair.Value;
                // Ids outside 0..65535 are skipped because the observation lines use a ushort id.
                if (state == null || state.actor == null || pair.Key < 0 || pair.Key > ushort.MaxValue) continue;
                ObserveEnemyChild((ushort)pair.Key, state.actor, state.guid, ms);
            }
            float now = BraveTime.ScaledTimeSinceStartup;
            foreach (var pair in enemyVfxDying)
            {
                EnemyVfxDyingBody body = pair.Value;
                // Dying bodies are observed only until their deadline passes and only if their id
                // isn't also a live enemy, so no id is logged twice in one pass.
                if (body == null || body.actor == null || now > body.until || enemyStates.ContainsKey(pair.Key)) continue;
                ObserveEnemyChild(pair.Key, body.actor, body.actor.EnemyGuid, ms);
            }
        }

        /// <summary>
        /// Logs one line per bound slot, then one for the actor's shadow under slot "S" when the
        /// shadow sprite isn't already one of the slots.
        /// </summary>
        private void ObserveEnemyChild(ushort id, AIActor actor, string guid, int ms)
        {
            EnemyChildEntity entity = EnemyChildEntityFor(id, actor, guid);
            if (entity == null) return;
            if (entity.table.excluded == null)
                for (int i = 0; i < entity.slots.Length; i++) if (BindEnemyChildSlot(entity, i))
                {
                    EnemyChildSlot slot = entity.slots[i];
                    // Clients report the generation they received, while hosts report the
                    // generation they observed locally.
                    EnemyChildObserveLine(id, entity.table.guid, i.ToString(), slot.animator, slot.sprite, ms,
                        IsClient ? slot.generation : slot.observedGeneration, slot.seq);
                }
            // The shadow sprite and animator are looked up once and cached on the entity.
            if (entity.shadowSprite == null && ((GameActor)actor).ShadowObject != null)
            {
                entity.shadowSprite = ((GameActor)actor).ShadowObject.GetComponent<tk2dBaseSprite>();
                entity.shadowAnimator = ((GameActor)actor).ShadowObject.GetComponent<tk2dSpriteAnimator>();
            }
            bool includedShadow = false;
            for (int i = 0; i < entity.slots.Length; i++) if (entity.slots[i].sprite == entity.shadowSprite) { includedShadow = true; break; }
            if (!includedShadow && entity.shadowSprite != null && entity.shadowAnimator != null)
                EnemyChildObserveLine(id, entity.table.guid, "S", entity.shadowAnimator, entity.shadowSprite, ms);
        }

        private void EnemyChildObserveLine(ushort id, string guid, string slot, tk2dSpriteAnimator animator, tk2dBaseSprite sprite, int ms,
            byte generation = 0, uint seq = 0)
        {
            if (animator == null || sprite == null) return;
            tk2dSpriteAnimationClip clip = animator.CurrentClip;
            // The clip breakdown is logged only the first time Add accepts a given guid/slot/clip
            // key. Sprite ids are listed for up to 64 frames, with -1 for a null frame.
            if (clip != null && clip.frames != null && enemyChildClipInfo.Add(guid + "/" + slot + "/" + clip.name))
            {
                string sids = "";
                for (int i = 0; i < clip.frames.Length && i < 64; i++) sids += (i == 0 ? "" : ",") + (clip.frames[i] != null ? clip.frames[i].spriteId : -1);
                EnemyChildTrace("clipinfo guid=" + EnemyChildGuidTag(guid) + " slot=" + slot + " clip=" + EnemyVfxToken(clip.name)
                    + " frames=" + clip.frames.Length + " fps=" + EnemyVfxNumber(clip.fps) + " wrap=" + clip.wrapMode
                    + " loopStart=" + clip.loopStart + " sids=" + sids + " seq=" + seq + " ms=" + ms);
            }
            Renderer renderer = sprite.renderer;
            // Visibility here requires an enabled renderer and an object that is active in the
            // hierarchy.
            bool visible = renderer != null && renderer.enabled && sprite.gameObject.activeInHierarchy;
            EnemyChildTrace("obs id=" + id + " slot=" + slot + " clip=" + EnemyVfxToken(clip != null ? clip.name : null)
                + " frame=" + EnemyChildPlayback.ReadFrame(animator) + " play=" + ((animator.Playing && !animator.Paused) ? 1 : 0)
                + " playing=" + (animator.Playing ? 1 : 0) + " paused=" + (animator.Paused ? 1 : 0)
                + " enabled=" + (animator.enabled ? 1 : 0) + " active=" + (animator.gameObject.activeInHierarchy ? 1 : 0)
                + " seq=" + seq + " seqRole=" + (slot == "S" ? "none" : IsClient ? "processed" : "sent")
                + " fc=" + Time.frameCount + " vis=" + (visible ? 1 : 0)
                + " flip=" + (sprite.FlipX ? 1 : 0) + " sid=" + sprite.spriteId
                + " gen=" + generation + " ms=" + ms);
        }

        /// <summary>
        /// Writes at most one summary every 10 s of unscaled time, and skips it when the text is
        /// identical to the last one written. Clients report receive and apply counters, while
        /// hosts report send counters.
        /// </summary>
        private void LogEnemyChildSummary()
        {
            if (Time.unscaledTime < enemyChildSummaryAt) return;
            enemyChildSummaryAt = Time.unscaledTime + 10f;
            string line = IsClient
                ? "client rx=" + enemyChildReceived + " applied=" + enemyChildApplied + " played=" + enemyChildPlayed
                    + " nudged=" + enemyChildNudged + " stale=" + enemyChildStaleSeq + " queued=" + enemyChildQueuedPending
                    + " pending=" + enemyChildPending.Count + " expired=" + enemyChildPendingExpired
                    + " overflow=" + enemyChildPendingOverflow + " rejected=" + enemyChildRejected
                    + " pathMismatch=" + enemyChildPathMismatch + " unknownClip=" + enemyChildUnknownClip
                    + " excluded=" + enemyChildExcludedRx + " bindFailed=" + enemyChildBindFailed
                    + " errors=" + enemyChildApplyErrors + " entities=" + enemyChildEntities.Count
                : "host sent=" + enemyChildSent + " key=" + enemyChildKeySent + " dying=" + enemyChildDyingSent
                    + " batches=" + enemyChildBatches + " sendFailed=" + enemyChildSendFailed + " tables=" + enemyChildTablesBuilt
                    + " slots=" + enemyChildSlotsTotal + " bindFailed=" + enemyChildBindFailed
                    + " entities=" + enemyChildEntities.Count;
            if (line == enemyChildLastSummary) return; enemyChildLastSummary = line;
            LogBoth("[enemy-child] " + line);
        }

        private static bool EnemyChildTraceOn()
        {
            // The environment variable is read once and cached, with -1 meaning unread. Only the
            // exact value "1" enables tracing, and a read failure leaves it off.
            if (enemyChildTraceMode < 0) { string v = null; try { v = Environment.GetEnvironmentVariable("ETGM_ENEMY_CHILD_TRACE"); } catch (Exception) { v = null; } enemyChildTraceMode = v == "1" ? 1 : 0; }
            return enemyChildTraceMode == 1;
        }
        private void EnemyChildTrace(string line) { LogBoth("[enemy-child] " + line); }
        /// <summary>
        /// Shortens guids to their first 8 characters, or to "-" when empty.
        /// </summary>
        private static string EnemyChildGuidTag(string guid) { return string.IsNullOrEmpty(guid) ? "-" : guid.Substring(0, guid.Length <= 8 ? guid.Length : 8); }

        /// <summary>
        /// Tries the value as a hierarchy path first. If that finds nothing, it falls back to the
        /// first transform under root, including root and inactive children, whose name equals it
        /// exactly.
        /// </summary>
        private static Transform FindEnemyChildPoseChild(Transform root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path)) return null;
            Transform child = null;
            try { child = root.Find(path); } catch (Exception) { child = null; }
            if (child != null) return child;
            try
            {
                Transform[] all = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++)
                    if (all[i] != null && string.Equals(all[i].name, path, StringComparison.Ordinal)) return all[i];
            }
            catch (Exception) { }
            return null;
        }

        private MonoBehaviour FindSimpleSparksDoer(Transform child)
        {
            if (child == null) return null;
            // Looks the component up by type name, so it returns null when no component of that
            // name is attached.
            try { return child.GetComponent("SimpleSparksDoer") as MonoBehaviour; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Reuses a cached view only when it belongs to the same actor instance and still has its
        /// vfx transform and animator. Otherwise it rebuilds the view, falling back to the vfx's
        /// AIAnimator sprite animator and to the animator's own sprite.
        /// </summary>
        private bool BindEnemyChildPoseView(int id, AIActor actor, out ChildPoseView view)
        {
            view = null;
            if (actor == null) return false;
            ChildPoseView cached;
            if (enemyChildPoseViews.TryGetValue(id, out cached) && cached != null && ReferenceEquals(cached.actor, actor)
                && cached.vfx != null && cached.vfxAnimator != null) { view = cached; return true; }
            ChildPoseView bound = new ChildPoseView();
            bound.actor = actor;
            bound.vfx = FindEnemyChildPoseChild(actor.transform, "vfx");
            bound.spark = FindEnemyChildPoseChild(actor.transform, "spark");
            if (bound.vfx != null)
            {
                try { bound.vfxAnimator = bound.vfx.GetComponent<tk2dSpriteAnimator>(); }
                catch (Exception) { bound.vfxAnimator = null; }
                if (bound.vfxAnimator == null)
                {
                    try { AIAnimator ai = bound.vfx.GetComponent<AIAnimator>(); if (ai != null) bound.vfxAnimator = ai.spriteAnimator; }
                    catch (Exception) { bound.vfxAnimator = null; }
                }
                try { bound.vfxSprite = bound.vfx.GetComponent<tk2dBaseSprite>(); }
                catch (Exception) { bound.vfxSprite = null; }
                if (bound.vfxSprite == null && bound.vfxAnimator != null) bound.vfxSprite = bound.vfxAnimator.sprite;
            }
            // The spark child and its doer are optional. Only a missing vfx transform or animator
            // fails the bind.
            bound.sparkDoer = FindSimpleSparksDoer(bound.spark);
            if (bound.vfx == null || bound.vfxAnimator == null) { childPoseMissing++; return false; }
            // The cache is capped at 512 views. Past that, a bound view is still returned but is
            // rebuilt on every call.
            if (enemyChildPoseViews.Count < 512) enemyChildPoseViews[id] = bound;
            view = bound;
            return true;
        }

        /// <summary>
        /// Grows the pool on demand and returns a reused record, so every field a send relies on
        /// must be overwritten by the caller.
        /// </summary>
        private EnemyChildPoseWire.Record GetEnemyChildPoseRecord(int index)
        {
            while (enemyChildPoseBatch.Count <= index) enemyChildPoseBatch.Add(new EnemyChildPoseWire.Record());
            return enemyChildPoseBatch[index];
        }

        /// <summary>
        /// The pose log runs on its own 10 s timer before any early return. Sampling happens at
        /// most every 0.1 s of unscaled time, and only for enemies with a registered guid on the
        /// host's current floor.
        /// </summary>
        private void BroadcastEnemyChildPose(List<KeyValuePair<int, EnemyState>> alive)
        {
            if (Time.unscaledTime >= enemyChildPoseLogAt) { enemyChildPoseLogAt = Time.unscaledTime + 10f; LogEnemyChildPose(); }
            if (!sessionStarted || alive == null || alive.Count == 0) return;
            if (Time.unscaledTime - enemyChildPoseLastSample < 0.1f) return;
            enemyChildPoseLastSample = Time.unscaledTime; enemyChildPoseQueued = 0;
            for (int i = 0; i < alive.Count; i++)
            {
                EnemyState state = alive[i].Value;
                if (state == null || state.actor == null || !EnemyChildPoseWire.IsRegisteredGuid(state.guid)
                    || state.floor != hostFloorCounter) continue;
                ChildPoseView view;
                if (!BindEnemyChildPoseView(alive[i].Key, state.actor, out view)) continue;
                QueueEnemyChildPoseRecord((ushort)alive[i].Key, "vfx", view);
                // A spark record is queued only for enemies where the spark child carries the
                // sparks component.
                if (view.sparkDoer != null) QueueEnemyChildPoseRecord((ushort)alive[i].Key, "spark", view);
            }
            FlushEnemyChildPoseBatch();
        }

        private void QueueEnemyChildPoseRecord(ushort id, string childName, ChildPoseView view)
        {
            // Flushes once 48 records are queued. The flush is expected to reset the queued count
            // to zero, since the index below is taken from it.
            if (enemyChildPoseQueued >= 48) FlushEnemyChildPoseBatch();
            EnemyChildPoseWire.Record record = GetEnemyChildPoseRecord(enemyChildPoseQueued);
            record.id = id; record.childHash = EnemyChildPoseWire.HashText(childName); record.flags = 0;
            if (childName == "vfx")
            {
                Transform child = view.vfx;
                tk2dSpriteAnimator animator = view.vfxAnimator;
                tk2dSpriteAnimationClip clip = animator == null ? null : animator.CurrentClip;
                bool hasClip = clip != null && clip.frames != null && clip.frames.Length > 0 && clip.name != null;
                int frame = 0;
                if (hasClip) frame = Mathf.Clamp(animator.CurrentFrame, 0, clip.frames.Length - 1);
                bool visible = false;
                try { visible = view.vfxSprite != null && view.vfxSprite.renderer != null && view.vfxSprite.renderer.enabled && view.vfxSprite.gameObject.activeInHierarchy; }
                catch (Exception) { visible = false; }
                // For vfx records, flag bit 1 is visibility and bit 2 is an enabled animator. With
                // no usable clip, the clip hash, frame and rate are all sent as 0.
                record.flags = (byte)((visible ? 1 : 0) | (animator != null && animator.enabled ? 2 : 0));
                record.clipHash = (uint)(hasClip ? EnemyChildPoseWire.HashText(clip.name) : 0U);
                record.frame = (ushort)frame;
                record.clipFps = hasClip && animator != null ? animator.ClipFps : 0f;
                if (child != null) FillEnemyChildPoseTransform(record, child); else { record.x = 0; record.y = 0; }
                // The record's sequence is the view's stored vfx sequence plus one.
                record.seq = view.vfxSeq + 1U;
            }
            else
            {
                Transform child = view.spark;
                MonoBehaviour doer = view.sparkDoer;
                bool running = doer != null && doer.enabled;
                // The spark record carries only whether the doer is enabled, setting both bits
                // together, so its flags are either 0 or 3.
                record.flags = (byte)((running ? 1 : 0) | (running ? 2 : 0));
                record.clipHash = 0; record.frame = 0; record.clipFps = 0f;
                if (child != null) FillEnemyChildPoseTransform(record, child); else { record.x = 0; record.y = 0; }
                record.seq = view.sparkSeq + 1U;
            }
            enemyChildPoseQueued++;
        }

        /// <summary>
        /// Sends only local x and y. Rotation, scale and z aren't part of the pose record.
        /// </summary>
        private static void FillEnemyChildPoseTransform(EnemyChildPoseWire.Record record, Transform child)
        {
            Vector3 local = child.localPosition;
            record.x = EnemyChildPoseWire.QuantizePosition(local.x);
            record.y = EnemyChildPoseWire.QuantizePosition(local.y);
        }
    }
}
