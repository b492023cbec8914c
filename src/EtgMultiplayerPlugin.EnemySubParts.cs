/*
 * Mirrors the animated "vfx" and "shadow" child objects of registered enemy types, plus one enemy
 * type's scepter, from host to clients. On the host, BroadcastEnemySubParts samples the tracked
 * enemies at most once per 0.1 seconds, binds their child objects into cached views, and queues
 * one compact record per part into a pooled batch. FlushEnemySubPartsBatch sends packets of at
 * most 38 records and advances each part's sequence only after a send succeeds. On a client,
 * HandleEnemySubParts filters records by sequence into pending tables keyed by enemy id and part.
 * TickEnemySubParts then retries applying them each frame until the enemy's actor exists or six
 * seconds pass, and scepter records (part 2) take a parallel path with their own views, pending
 * table and sequence table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Enemy status counters only feed the DescribeEnemyStatus summary. None of them is read to
        /// make a decision in this code.
        /// </summary>
        private long enemyStatusSent;
        private long enemyStatusReceived;
        private long enemyStatusApplied;
        private long enemyStatusCleared;
        private long enemyStatusChanges;
        private long enemyStatusMissing;
        private long enemyStatusFailed;
        private long enemyStatusSyncs;
        private long enemyStatusDeferred;
        private long enemyStatusDeferredApplied;
        private long enemyStatusDeferredExpired;
        private long enemyStatusFlashNative;
        private long enemyStatusFlashStarted;
        private long enemyStatusFlashFinished;
        /// <summary>
        /// The unscaled time of the last host sample, used to rate-limit BroadcastEnemySubParts to
        /// one sample per 0.1 seconds.
        /// </summary>
        private float enemySubPartsLastSample;
        private float enemySubPartsPendingTimer;
        private float enemySubPartsLogTimer;
        /// <summary>
        /// The number of records at the front of enemySubPartsBatch that are filled for the current
        /// packet. It is reset to 0 before a flush sends them.
        /// </summary>
        private int enemySubPartsQueued;
        /// <summary>
        /// Sub-part diagnostic counters, printed by LogEnemySubParts every 10 seconds on the host
        /// and on clients.
        /// </summary>
        private long enemySubPartsSentRecords;
        private long enemySubPartsReceived;
        private long enemySubPartsApplied;
        private long enemySubPartsInvalid;
        private long enemySubPartsStaleSeq;
        private long enemySubPartsMissing;
        private long enemySubPartsClipMissing;
        private long enemySubPartsAnimatorEnabled;
        private long enemySubPartsShadowApplied;
        private long enemySubPartsSpriteMismatch;
        private long enemySubPartsPendingDropped;
        private long enemySubPartsResolveFailed;
        private long toadieSceptersSent;
        private long toadieSceptersStopped;
        private long enemySubPartsLogLines;
        private readonly Dictionary<int, PendingEnemyStatus> enemyStatusPending = new Dictionary<int, PendingEnemyStatus>();
        /// <summary>
        /// Cached child-object bindings per enemy id, shared by the host send path and the client
        /// apply path. The host's per-part sequence counters live in these views.
        /// </summary>
        private readonly Dictionary<int, SubPartView> enemySubPartViews = new Dictionary<int, SubPartView>();
        /// <summary>
        /// Client pending table keyed by (id &lt;&lt; 1) | part, where part is 0 for vfx and 1 for
        /// shadow. For example, id 5 shadow gives key 11, and 11 &gt;&gt; 1 and 11 &amp; 1 give
        /// back 5 and 1.
        /// </summary>
        private readonly Dictionary<long, PendingSubPart> enemySubPartsPending = new Dictionary<long, PendingSubPart>();
        /// <summary>
        /// The last sequence a client applied per key. Newer records must beat it before they can
        /// enter the pending table.
        /// </summary>
        private readonly Dictionary<long, uint> enemySubPartsAppliedSeq = new Dictionary<long, uint>();
        private readonly Dictionary<int, ToadieScepterView> toadieScepterViews = new Dictionary<int, ToadieScepterView>();
        private readonly Dictionary<int, PendingSubPart> toadieScepterPending = new Dictionary<int, PendingSubPart>();
        private readonly Dictionary<int, uint> toadieScepterAppliedSeq = new Dictionary<int, uint>();
        /// <summary>
        /// A pool of reusable wire records. It grows as needed and is never shrunk, so only the
        /// first enemySubPartsQueued entries hold current data.
        /// </summary>
        private readonly List<EnemySubPartsWire.Record> enemySubPartsBatch = new List<EnemySubPartsWire.Record>();
        /// <summary>
        /// A single record reused for every ReadRecord call, so its fields must be copied out
        /// before the next record is read.
        /// </summary>
        private readonly EnemySubPartsWire.Record enemySubPartsScratch = new EnemySubPartsWire.Record();
        private readonly List<int> enemySubPartsScratchIds = new List<int>();
        private readonly List<long> enemySubPartsScratchKeys = new List<long>();
        private readonly List<int> enemySubPartsScratchKeysToadie = new List<int>();
        /// <summary>
        /// Builds a one-line diagnostic string from the enemy status counters. The pending figure
        /// is the live size of enemyStatusPending.
        /// </summary>
        private string DescribeEnemyStatus()
        {
            return "enemyStatus[" +
                "sent=" + enemyStatusSent +
                ":chg=" + enemyStatusChanges +
                ":got=" + enemyStatusReceived +
                ":applied=" + enemyStatusApplied +
                ":cleared=" + enemyStatusCleared +
                ":sync=" + enemyStatusSyncs +
                ":miss=" + enemyStatusMissing +
                ":fail=" + enemyStatusFailed +
                ":defer=" + enemyStatusDeferred +
                ":deferOk=" + enemyStatusDeferredApplied +
                ":deferGone=" + enemyStatusDeferredExpired +
                ":pending=" + enemyStatusPending.Count +
                ":flashNative=" + enemyStatusFlashNative +
                ":flashLocal=" + enemyStatusFlashStarted +
                ":flashDone=" + enemyStatusFlashFinished +
                "]";
        }
        /// <summary>
        /// Drops all cached views, pending samples and applied sequences, and resets the batch and
        /// timers. The diagnostic counters and enemyStatusPending are left as they are. Zeroing
        /// enemySubPartsLastSample lets the next host broadcast sample without waiting.
        /// </summary>
        private void ClearEnemySubPartsState()
        {
            enemySubPartViews.Clear();
            enemySubPartsPending.Clear();
            enemySubPartsAppliedSeq.Clear();
            toadieScepterViews.Clear();
            toadieScepterPending.Clear();
            toadieScepterAppliedSeq.Clear();
            enemySubPartsBatch.Clear();
            enemySubPartsQueued = 0;
            enemySubPartsScratchIds.Clear();
            enemySubPartsScratchKeys.Clear();
            enemySubPartsScratchKeysToadie.Clear();
            enemySubPartsLastSample = 0f;
            enemySubPartsPendingTimer = 0f;
            enemySubPartsLogTimer = 0f;
        }
        /// <summary>
        /// Finds a child first by Transform.Find path. If that fails, it searches every descendant,
        /// including inactive ones and the root itself, for one whose name exactly equals the
        /// string. Lookup errors count as not found.
        /// </summary>
        private static Transform FindEnemySubPartChild(Transform root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path)) return null;
            Transform found = null;
            try { found = root.Find(path); } catch (Exception) { found = null; }
            if (found != null) return found;
            try
            {
                Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < transforms.Length; i++)
                {
                    if (transforms[i] == null) continue;
                    if (string.Equals(transforms[i].name, path, StringComparison.Ordinal))
                        return transforms[i];
                }
            }
            catch (Exception) { }
            return null;
        }
        /// <summary>
        /// Returns a cached view only if it belongs to this same actor object and all five parts
        /// are still alive under Unity's null check. Otherwise it resolves them again from the
        /// "vfx" and "shadow" children. A re-resolve builds a fresh view object, so its sequence
        /// counters do not carry over from the old one. On failure the old cache entry stays in the
        /// dictionary.
        /// </summary>
        private bool BindEnemySubPartView(int id, AIActor actor, out SubPartView view)
        {
            view = null;
            if (actor == null) return false;

            SubPartView existing;
            if (enemySubPartViews.TryGetValue(id, out existing) && existing != null &&
                ReferenceEquals(existing.actor, actor) &&
                existing.vfx != null && existing.vfxAnimator != null && existing.vfxSprite != null &&
                existing.shadow != null && existing.shadowSprite != null)
            {
                view = existing;
                return true;
            }

            SubPartView resolved = new SubPartView();
            resolved.actor = actor;
            Transform vfx = FindEnemySubPartChild(actor.transform, "vfx");
            Transform shadow = FindEnemySubPartChild(actor.transform, "shadow");
            if (vfx != null)
            {
                resolved.vfx = vfx;
                try { resolved.vfxAnimator = vfx.GetComponent<tk2dSpriteAnimator>(); }
                catch (Exception) { resolved.vfxAnimator = null; }
                // Some vfx children carry their animator through an AIAnimator instead of a direct
                // tk2dSpriteAnimator, so that one is tried second.
                if (resolved.vfxAnimator == null)
                {
                    try
                    {
                        AIAnimator parentAnimator = vfx.GetComponent<AIAnimator>();
                        if (parentAnimator != null)
                            resolved.vfxAnimator = parentAnimator.spriteAnimator;
                    }
                    catch (Exception) { resolved.vfxAnimator = null; }
                }
                try { resolved.vfxSprite = vfx.GetComponent<tk2dBaseSprite>(); }
                catch (Exception) { resolved.vfxSprite = null; }
                // If the child has no sprite component of its own, the sprite driven by its
                // animator is used instead.
                if (resolved.vfxSprite == null && resolved.vfxAnimator != null)
                    resolved.vfxSprite = resolved.vfxAnimator.sprite;
            }
            if (shadow != null)
            {
                resolved.shadow = shadow;
                try { resolved.shadowSprite = shadow.GetComponent<tk2dBaseSprite>(); }
                catch (Exception) { resolved.shadowSprite = null; }
            }
            // All five references are needed because both the send path and the apply path
            // dereference them without further null checks.
            if (resolved.vfx == null || resolved.vfxAnimator == null || resolved.vfxSprite == null ||
                resolved.shadow == null || resolved.shadowSprite == null)
            {
                enemySubPartsResolveFailed++;
                return false;
            }
            enemySubPartViews[id] = resolved;
            view = resolved;
            return true;
        }
        /// <summary>
        /// Returns a pooled record at this index, adding new records until the pool reaches the
        /// index. Callers overwrite every field they send.
        /// </summary>
        private EnemySubPartsWire.Record GetEnemySubPartRecord(int index)
        {
            while (enemySubPartsBatch.Count <= index)
                enemySubPartsBatch.Add(new EnemySubPartsWire.Record());
            return enemySubPartsBatch[index];
        }
        /// <summary>
        /// Host-side sampling driven each frame. The log timer advances even before a session
        /// starts, but nothing is sampled or sent until sessionStarted is set, and then at most
        /// once per 0.1 seconds of unscaled time.
        /// </summary>
        private void BroadcastEnemySubParts()
        {
            enemySubPartsLogTimer += Time.unscaledDeltaTime;
            if (enemySubPartsLogTimer >= 10f) { enemySubPartsLogTimer = 0f; LogEnemySubParts(); }
            if (!sessionStarted) return;
            if (Time.unscaledTime - enemySubPartsLastSample < 0.100f) return;
            enemySubPartsLastSample = Time.unscaledTime;
            PruneEnemySubPartViews();
            if (enemyStates.Count == 0) return;

            foreach (KeyValuePair<int, EnemyState> entry in enemyStates)
            {
                EnemyState state = entry.Value;
                if (state == null || state.actor == null) continue;
                // Enemies with this guid are handled only by the scepter path, and only on the
                // host's current floor. They never enter the vfx and shadow path.
                if (string.Equals(state.guid, "b5e699a0abb94666bda567ab23bd91c4", StringComparison.OrdinalIgnoreCase))
                {
                    if (state.floor == hostFloorCounter)
                        QueueToadieScepterRecord(entry.Key, state.actor);
                    continue;
                }
                if (!EnemySubPartsWire.IsRegisteredGuid(state.guid)) continue;
                // Enemies on other floors are skipped so that only the host's current floor is
                // mirrored.
                if (state.floor != hostFloorCounter) continue;
                SubPartView view;
                if (!BindEnemySubPartView(entry.Key, state.actor, out view))
                {
                    enemySubPartsMissing++;
                    continue;
                }
                // Each bound enemy sends two records, part 0 for vfx and part 1 for shadow.
                // Casting the id to ushort keeps only its low 16 bits.
                QueueEnemySubPartRecord((ushort)entry.Key, 0, view, true);
                QueueEnemySubPartRecord((ushort)entry.Key, 1, view, false);
            }
            FlushEnemySubPartsBatch();
        }
        /// <summary>
        /// Fills the next pooled record with one part's state. If 38 records are already queued,
        /// the batch is flushed first, so a packet never holds more than 38. The sequence is the
        /// view's last committed sequence plus one, and it is only stored back by
        /// CommitEnemySubPartHost after a successful send.
        /// </summary>
        private void QueueEnemySubPartRecord(ushort id, byte part, SubPartView view, bool vfx)
        {
            if (enemySubPartsQueued >= 38) FlushEnemySubPartsBatch();
            EnemySubPartsWire.Record record = GetEnemySubPartRecord(enemySubPartsQueued);
            record.id = id;
            record.part = part;
            if (vfx)
            {
                Transform child = view.vfx;
                tk2dSpriteAnimator animator = view.vfxAnimator;
                tk2dSpriteAnimationClip clip = animator == null ? null : animator.CurrentClip;
                bool clipValid = clip != null && clip.frames != null && clip.frames.Length > 0 && clip.name != null;
                int frame = 0;
                // Clamping keeps the frame inside the clip. For example, CurrentFrame 9 on an
                // 8-frame clip is sent as 7.
                if (clipValid) frame = Mathf.Clamp(animator.CurrentFrame, 0, clip.frames.Length - 1);
                bool visible = false;
                try
                {
                    visible = view.vfxSprite.renderer != null && view.vfxSprite.renderer.enabled && view.vfxSprite.gameObject.activeInHierarchy;
                }
                catch (Exception) { visible = false; }
                // Flag bits: 1 means a usable clip, 4 means that clip is playing, and 8 means the
                // sprite is rendered and active in the hierarchy. Bit 2 is always set by the
                // sender and is not read on the receive side here.
                record.flags = (byte)(2 | (clipValid ? 1 : 0) | (clipValid && animator.Playing ? 4 : 0) | (visible ? 8 : 0));
                record.clipKey = clipValid ? EnemySubPartsWire.Key(clip.name) : 0;
                record.clipFps = clipValid ? animator.ClipFps : 0f;
                record.frame = (ushort)frame;
                // The sprite id is clamped into the range 0 to TrapOwnerFamily before the cast to
                // ushort.
                record.spriteId = (ushort)Math.Max(0, Math.Min(TrapOwnerFamily, view.vfxSprite.spriteId));
                if (child != null) FillEnemySubPartTransform(record, child);
                else { record.x = 0; record.y = 0; record.angle = 0; record.scaleX = 0; record.scaleY = 0; }
                record.seq = view.vfxSeq + 1u;
            }
            else
            {
                Transform child = view.shadow;
                bool visible = false;
                try
                {
                    visible = view.shadowSprite.renderer != null && view.shadowSprite.renderer.enabled && view.shadowSprite.gameObject.activeInHierarchy;
                }
                catch (Exception) { visible = false; }
                // Shadows carry no clip data, only visibility, sprite id and transform, so the
                // clip fields are zeroed.
                record.flags = (byte)(2 | (visible ? 8 : 0));
                record.clipKey = 0;
                record.clipFps = 0f;
                record.frame = 0;
                record.spriteId = (ushort)Math.Max(0, Math.Min(TrapOwnerFamily, view.shadowSprite.spriteId));
                if (child != null) FillEnemySubPartTransform(record, child);
                else { record.x = 0; record.y = 0; record.angle = 0; record.scaleX = 0; record.scaleY = 0; }
                record.seq = view.shadowSeq + 1u;
            }
            enemySubPartsQueued++;
        }
        /// <summary>
        /// Quantizes only the local x and y position, the z rotation, and the x and y scale. Local
        /// z position and the other rotation axes are not sent.
        /// </summary>
        private static void FillEnemySubPartTransform(EnemySubPartsWire.Record record, Transform child)
        {
            Vector3 position = child.localPosition;
            Vector3 angles = child.localEulerAngles;
            Vector3 scale = child.localScale;
            record.x = EnemySubPartsWire.QuantizePosition(position.x);
            record.y = EnemySubPartsWire.QuantizePosition(position.y);
            record.angle = EnemySubPartsWire.QuantizeAngle(angles.z);
            record.scaleX = EnemySubPartsWire.QuantizeScale(scale.x);
            record.scaleY = EnemySubPartsWire.QuantizeScale(scale.y);
        }
        /// <summary>
        /// Sends the queued records in chunks of at most 38. For each chunk that both builds and
        /// broadcasts, it commits the host sequences. Because the queued count is reset first, a
        /// failed build or broadcast discards the remaining records, and their sequences stay
        /// uncommitted for the next sample.
        /// </summary>
        private void FlushEnemySubPartsBatch()
        {
            int total = enemySubPartsQueued;
            enemySubPartsQueued = 0;
            int offset = 0;
            while (offset < total)
            {
                int count = Math.Min(38, total - offset);
                byte[] packet = EnemySubPartsWire.Build(WireRevision, enemySubPartsBatch, offset, count);
                if (packet == null) return;
                if (!BroadcastWorldPacket(packet)) return;
                for (int i = 0; i < count; i++) CommitEnemySubPartHost(enemySubPartsBatch[offset + i]);
                enemySubPartsSentRecords += count;
                offset += count;
            }
        }
        /// <summary>
        /// Stores a sent sequence back into the host view so that the next sample for that part
        /// uses seq + 1. Records whose view has been pruned are ignored.
        /// </summary>
        private void CommitEnemySubPartHost(EnemySubPartsWire.Record record)
        {
            SubPartView view;
            if (!enemySubPartViews.TryGetValue(record.id, out view) || view == null) return;
            if (record.part == 0) view.vfxSeq = record.seq; else view.shadowSeq = record.seq;
        }
        /// <summary>
        /// Client-only packet handler. After Validate accepts the packet, the record count is read
        /// from byte 6. Each record must be newer than both the last applied sequence and any
        /// pending sample for its key, or it is counted as stale.
        /// </summary>
        private void HandleEnemySubParts(byte[] data)
        {
            if (!IsClient) return;
            if (!EnemySubPartsWire.Validate(data, WireRevision)) { enemySubPartsInvalid++; return; }
            int count = data[6];
            for (int i = 0; i < count; i++)
            {
                EnemySubPartsWire.Record record = enemySubPartsScratch;
                if (!EnemySubPartsWire.ReadRecord(data, i, record)) { enemySubPartsInvalid++; continue; }
                enemySubPartsReceived++;
                // Part 2 records are routed to the scepter tables before a key is built. Otherwise
                // (id << 1) | 2 would collide with the next id's vfx key, since id 5 part 2 gives
                // 12, the same as id 6 part 0.
                if (record.part == 2)
                {
                    AcceptToadieScepterRecord(record);
                    continue;
                }
                long key = ((long)record.id << 1) | record.part;
                uint applied;
                if (enemySubPartsAppliedSeq.TryGetValue(key, out applied) && !IsEnemySampleNewer(record.seq, applied))
                {
                    enemySubPartsStaleSeq++;
                    continue;
                }
                PendingSubPart existing;
                if (enemySubPartsPending.TryGetValue(key, out existing))
                {
                    if (!IsEnemySampleNewer(record.seq, existing.seq)) { enemySubPartsStaleSeq++; continue; }
                }
                else if (enemySubPartsPending.Count >= 4096)
                {
                    enemySubPartsPendingDropped++;
                    continue;
                }
                // A fresh object is stored because the scratch record will be overwritten by the
                // next ReadRecord.
                PendingSubPart pending = new PendingSubPart();
                pending.flags = record.flags;
                pending.clipKey = record.clipKey;
                pending.clipFps = record.clipFps;
                pending.frame = record.frame;
                pending.spriteId = record.spriteId;
                pending.x = record.x;
                pending.y = record.y;
                pending.angle = record.angle;
                pending.scaleX = record.scaleX;
                pending.scaleY = record.scaleY;
                pending.seq = record.seq;
                // Pending samples expire six seconds after they arrive if their enemy never
                // becomes bindable.
                pending.until = Time.unscaledTime + 6.0f;
                enemySubPartsPending[key] = pending;
            }
        }
        /// <summary>
        /// Client per-frame driver. It logs every 10 seconds, prunes views every 0.5 seconds,
        /// advances the scepter path, and then tries every pending sub-part. The keys are copied
        /// into a scratch list first because the loop removes entries from the dictionary.
        /// </summary>
        private void TickEnemySubParts(float dt)
        {
            if (!IsClient) return;
            enemySubPartsLogTimer += dt;
            if (enemySubPartsLogTimer >= 10f) { enemySubPartsLogTimer = 0f; LogEnemySubParts(); }
            enemySubPartsPendingTimer += dt;
            if (enemySubPartsPendingTimer >= 0.50f) { enemySubPartsPendingTimer = 0f; PruneEnemySubPartViews(); }
            TickToadieScepterParts();
            if (enemySubPartsPending.Count == 0) return;
            enemySubPartsScratchKeys.Clear();
            foreach (KeyValuePair<long, PendingSubPart> entry in enemySubPartsPending)
                enemySubPartsScratchKeys.Add(entry.Key);
            for (int i = 0; i < enemySubPartsScratchKeys.Count; i++)
            {
                long key = enemySubPartsScratchKeys[i];
                PendingSubPart pending;
                if (!enemySubPartsPending.TryGetValue(key, out pending)) continue;
                // Decodes the key built in HandleEnemySubParts. The high bits are the enemy id and
                // the low bit is the part, 0 for vfx and 1 for shadow.
                int id = (int)(key >> 1);
                byte part = (byte)(key & 1L);
                if (ApplyEnemySubPart(id, part, pending))
                {
                    enemySubPartsPending.Remove(key);
                    continue;
                }
                if (Time.unscaledTime >= pending.until)
                {
                    enemySubPartsPending.Remove(key);
                    enemySubPartsPendingDropped++;
                }
            }
            enemySubPartsScratchKeys.Clear();
        }
        /// <summary>
        /// Applies a sample only when the enemy's state and actor exist locally and its children
        /// can be bound. A false result leaves the sample pending for a later tick. On success the
        /// applied sequence is recorded, so later, older packets for this key are rejected.
        /// </summary>
        private bool ApplyEnemySubPart(int id, byte part, PendingSubPart pending)
        {
            EnemyState state;
            if (!enemyStates.TryGetValue(id, out state) || state == null || state.actor == null) return false;
            SubPartView view;
            if (!BindEnemySubPartView(id, state.actor, out view)) return false;
            if (part == 0) ApplyEnemySubPartVfx(view, pending);
            else ApplyEnemySubPartShadow(view, pending);
            long key = ((long)id << 1) | part;
            enemySubPartsAppliedSeq[key] = pending.seq;
            enemySubPartsApplied++;
            return true;
        }
        /// <summary>
        /// Drives the local vfx animator toward the host's clip, frame and speed. A different clip
        /// is started at the host frame's time. On the same clip it seeks only on larger drift, so
        /// small per-sample differences do not restart playback. Visibility and transform are
        /// applied even when the clip cannot be found.
        /// </summary>
        private void ApplyEnemySubPartVfx(SubPartView view, PendingSubPart pending)
        {
            tk2dSpriteAnimator animator = view.vfxAnimator;
            bool hasClip = (pending.flags & 1) != 0;
            if (hasClip && animator != null)
            {
                tk2dSpriteAnimationClip clip = FindEnemySubPartClip(animator, pending.clipKey);
                if (clip == null || clip.frames == null || clip.frames.Length == 0)
                {
                    enemySubPartsClipMissing++;
                }
                else
                {
                    if (!animator.enabled)
                    {
                        try { animator.enabled = true; enemySubPartsAnimatorEnabled++; }
                        catch (Exception) { }
                    }
                    int frame = Mathf.Clamp(pending.frame, 0, clip.frames.Length - 1);
                    try
                    {
                        if (animator.CurrentClip != clip)
                        {
                            // The start time is frame divided by clip fps. For example, frame 6 at
                            // 12 fps starts 0.5 seconds in, and a zero fps is treated as 1.
                            animator.Play(clip, frame / (clip.fps > 0f ? clip.fps : 1f), 0f, false);
                        }
                        else
                        {
                            // A clip that plays once and has stopped locally before its last frame
                            // is restarted at the host speed and then seeked, but only while the
                            // host reports it still playing and one of the two speeds is below the
                            // clip's own fps.
                            if (!animator.Playing && (pending.flags & 4) != 0 &&
                                clip.wrapMode == tk2dSpriteAnimationClip.WrapMode.Once &&
                                frame < clip.frames.Length - 1 && (pending.clipFps < clip.fps || animator.ClipFps < clip.fps))
                            {
                                animator.Play(clip, 0f, pending.clipFps, true);
                                EnemyChildPlayback.Seek(animator, frame, false);
                            }
                            else if (Mathf.Abs(animator.CurrentFrame - frame) > 2 ||
                                (pending.clipFps > 0f && pending.clipFps <= 0.001f && animator.ClipFps != pending.clipFps && animator.CurrentFrame != frame))
                            {
                                EnemyChildPlayback.Seek(animator, frame, true);
                            }
                        }
                        // The host's clip speed is always copied. A sprite id mismatch is only
                        // counted here and not corrected.
                        animator.ClipFps = pending.clipFps;
                        if (view.vfxSprite != null && view.vfxSprite.spriteId != pending.spriteId)
                            enemySubPartsSpriteMismatch++;
                    }
                    catch (Exception) { enemySubPartsClipMissing++; }
                }
            }
            if (view.vfxSprite != null && view.vfxSprite.renderer != null)
                view.vfxSprite.renderer.enabled = (pending.flags & 8) != 0;
            ApplyEnemySubPartTransform(view.vfx, pending);
        }
        /// <summary>
        /// Unlike the vfx path, the shadow's sprite id is set directly from the sample. Visibility
        /// follows flag 8, and any error during this is counted as a sprite mismatch.
        /// </summary>
        private void ApplyEnemySubPartShadow(SubPartView view, PendingSubPart pending)
        {
            tk2dBaseSprite sprite = view.shadowSprite;
            if (sprite != null)
            {
                try
                {
                    int spriteId = pending.spriteId;
                    if (sprite.spriteId != spriteId) sprite.SetSprite(spriteId);
                    if (sprite.renderer != null) sprite.renderer.enabled = (pending.flags & 8) != 0;
                }
                catch (Exception) { enemySubPartsSpriteMismatch++; }
            }
            ApplyEnemySubPartTransform(view.shadow, pending);
            enemySubPartsShadowApplied++;
        }
        /// <summary>
        /// Matches a clip by comparing the wire key of each clip name. If two names give the same
        /// key, the earliest clip in the library wins.
        /// </summary>
        private static tk2dSpriteAnimationClip FindEnemySubPartClip(tk2dSpriteAnimator animator, uint clipKey)
        {
            if (animator == null || animator.Library == null || animator.Library.clips == null) return null;
            tk2dSpriteAnimationClip[] clips = animator.Library.clips;
            for (int i = 0; i < clips.Length; i++)
            {
                tk2dSpriteAnimationClip clip = clips[i];
                if (clip == null || clip.name == null) continue;
                if (EnemySubPartsWire.Key(clip.name) == clipKey) return clip;
            }
            return null;
        }
        /// <summary>
        /// Overwrites only local x and y position and x and y scale, keeping local z. Rotation is
        /// replaced by a pure z rotation, so any x or y rotation on the child is discarded.
        /// </summary>
        private static void ApplyEnemySubPartTransform(Transform child, PendingSubPart pending)
        {
            if (child == null) return;
            Vector3 position = child.localPosition;
            position.x = EnemySubPartsWire.DequantizePosition(pending.x);
            position.y = EnemySubPartsWire.DequantizePosition(pending.y);
            child.localPosition = position;
            child.localRotation = Quaternion.Euler(0f, 0f, EnemySubPartsWire.DequantizeAngle(pending.angle));
            Vector3 scale = child.localScale;
            scale.x = EnemySubPartsWire.DequantizeScale(pending.scaleX);
            scale.y = EnemySubPartsWire.DequantizeScale(pending.scaleY);
            child.localScale = scale;
        }
        /// <summary>
        /// Removes view and applied-sequence entries for enemies no longer tracked. Each removal
        /// pass runs only once a table outgrows its threshold: with 10 enemies, views are pruned
        /// once they exceed 26 and applied sequences once they exceed 36. Below that, stale entries
        /// remain.
        /// </summary>
        private void PruneEnemySubPartViews()
        {
            if (enemySubPartViews.Count > enemyStates.Count + 16)
            {
                enemySubPartsScratchIds.Clear();
                foreach (KeyValuePair<int, SubPartView> entry in enemySubPartViews)
                {
                    if (!enemyStates.ContainsKey(entry.Key)) enemySubPartsScratchIds.Add(entry.Key);
                }
                for (int i = 0; i < enemySubPartsScratchIds.Count; i++)
                    enemySubPartViews.Remove(enemySubPartsScratchIds[i]);
                enemySubPartsScratchIds.Clear();
            }
            if (enemySubPartsAppliedSeq.Count > enemyStates.Count * 2 + 16)
            {
                enemySubPartsScratchKeys.Clear();
                foreach (KeyValuePair<long, uint> entry in enemySubPartsAppliedSeq)
                {
                    int id = (int)(entry.Key >> 1);
                    if (!enemyStates.ContainsKey(id)) enemySubPartsScratchKeys.Add(entry.Key);
                }
                for (int i = 0; i < enemySubPartsScratchKeys.Count; i++)
                    enemySubPartsAppliedSeq.Remove(enemySubPartsScratchKeys[i]);
                enemySubPartsScratchKeys.Clear();
            }
        }
        /// <summary>
        /// Resolves the scepter animator from the actor's BulletKingToadieController first, then
        /// from a child named "ToadieScepter". The scepter transform is taken as the animator's own
        /// transform. lastSeenAt is stamped only when a view is freshly resolved, not on a cache
        /// hit.
        /// </summary>
        private bool BindToadieScepterView(int id, AIActor actor, out ToadieScepterView view)
        {
            view = null;
            if (actor == null) return false;

            ToadieScepterView existing;
            if (toadieScepterViews.TryGetValue(id, out existing) && existing != null &&
                ReferenceEquals(existing.actor, actor) &&
                existing.scepter != null && existing.animator != null && existing.sprite != null)
            {
                view = existing;
                return true;
            }

            ToadieScepterView resolved = new ToadieScepterView();
            resolved.actor = actor;
            tk2dSpriteAnimator animator = null;
            try
            {
                BulletKingToadieController controller = actor.GetComponent<BulletKingToadieController>();
                if (controller != null) animator = controller.scepterAnimator;
            }
            catch (Exception) { animator = null; }
            if (animator == null)
            {
                Transform scepter = FindEnemySubPartChild(actor.transform, "ToadieScepter");
                if (scepter != null)
                {
                    try { animator = scepter.GetComponent<tk2dSpriteAnimator>(); }
                    catch (Exception) { animator = null; }
                }
            }
            if (animator == null)
            {
                enemySubPartsResolveFailed++;
                return false;
            }
            resolved.animator = animator;
            resolved.scepter = animator.transform;
            try { resolved.sprite = animator.sprite; }
            catch (Exception) { resolved.sprite = null; }
            if (resolved.sprite == null && resolved.scepter != null)
            {
                try { resolved.sprite = resolved.scepter.GetComponent<tk2dBaseSprite>(); }
                catch (Exception) { resolved.sprite = null; }
            }
            if (resolved.scepter == null || resolved.sprite == null)
            {
                enemySubPartsResolveFailed++;
                return false;
            }
            resolved.lastSeenAt = Time.unscaledTime;
            toadieScepterViews[id] = resolved;
            view = resolved;
            return true;
        }
        /// <summary>
        /// Host side of the scepter path, using the same batch and the same 38-record cap as the
        /// vfx and shadow records. Once the scepter is found under a different parent than the
        /// actor, the view is marked stopped and is never sent again for that binding.
        /// </summary>
        private void QueueToadieScepterRecord(int id, AIActor actor)
        {
            ToadieScepterView view;
            if (!BindToadieScepterView(id, actor, out view))
            {
                enemySubPartsMissing++;
                return;
            }
            if (view.stopped || view.scepter == null) return;
            if (view.scepter.parent != actor.transform)
            {
                view.stopped = true;
                toadieSceptersStopped++;
                // This reparent message is logged only while the shared log line counter is below
                // 24.
                if (enemySubPartsLogLines < 24) LogBoth("ENEMY-SUB-PARTS toadie-scepter stopped id=" + id + " reason=reparent");
                return;
            }
            tk2dSpriteAnimator animator = view.animator;
            if (animator == null) { enemySubPartsMissing++; return; }
            if (enemySubPartsQueued >= 38) FlushEnemySubPartsBatch();
            EnemySubPartsWire.Record record = GetEnemySubPartRecord(enemySubPartsQueued);
            record.id = (ushort)id;
            record.part = 2;
            // Scepter records always send a clip speed of 0.
            record.clipFps = 0f;
            tk2dSpriteAnimationClip clip = animator.CurrentClip;
            bool clipValid = clip != null && clip.frames != null && clip.frames.Length > 0 && clip.name != null;
            int frame = 0;
            if (clipValid) frame = Mathf.Clamp(animator.CurrentFrame, 0, clip.frames.Length - 1);
            bool visible = false;
            try
            {
                visible = view.sprite.renderer != null && view.sprite.renderer.enabled && view.sprite.gameObject.activeInHierarchy;
            }
            catch (Exception) { visible = false; }
            record.flags = (byte)(2 | (clipValid ? 1 : 0) | (clipValid && animator.Playing ? 4 : 0) | (visible ? 8 : 0));
            record.clipKey = clipValid ? EnemySubPartsWire.Key(clip.name) : 0;
            record.frame = (ushort)frame;
            record.spriteId = (ushort)Math.Max(0, Math.Min(TrapOwnerFamily, view.sprite.spriteId));
            FillEnemySubPartTransform(record, view.scepter);
            // Unlike vfx and shadow, the scepter sequence advances when the record is queued,
            // whether or not the later send succeeds.
            view.seq++;
            record.seq = view.seq;
            enemySubPartsQueued++;
            toadieSceptersSent++;
        }
        /// <summary>
        /// Client intake for part 2 records, keyed by enemy id alone. It uses the same
        /// newer-than-applied and newer-than-pending checks as the other parts. A sequence of 0 is
        /// rejected as invalid, and the cap on new ids is 64. The clip speed is not copied into the
        /// pending sample.
        /// </summary>
        private void AcceptToadieScepterRecord(EnemySubPartsWire.Record record)
        {
            int id = record.id;
            if (record.seq == 0u) { enemySubPartsInvalid++; return; }
            uint applied;
            if (toadieScepterAppliedSeq.TryGetValue(id, out applied) && !IsEnemySampleNewer(record.seq, applied))
            {
                enemySubPartsStaleSeq++;
                return;
            }
            PendingSubPart existing;
            if (toadieScepterPending.TryGetValue(id, out existing))
            {
                if (!IsEnemySampleNewer(record.seq, existing.seq))
                {
                    enemySubPartsStaleSeq++;
                    return;
                }
            }
            else if (toadieScepterPending.Count >= 64)
            {
                enemySubPartsPendingDropped++;
                return;
            }
            PendingSubPart pending = new PendingSubPart();
            pending.flags = record.flags;
            pending.clipKey = record.clipKey;
            pending.frame = record.frame;
            pending.spriteId = record.spriteId;
            pending.x = record.x;
            pending.y = record.y;
            pending.angle = record.angle;
            pending.scaleX = record.scaleX;
            pending.scaleY = record.scaleY;
            pending.seq = record.seq;
            pending.until = Time.unscaledTime + 6.0f;
            toadieScepterPending[id] = pending;
        }
        /// <summary>
        /// Tries every pending scepter sample each client tick. The ids are copied into a scratch
        /// list because entries are removed during the loop. Applied samples and those past their
        /// six-second deadline are removed. PruneStaleToadieScepters runs every tick, even when
        /// nothing is pending.
        /// </summary>
        private void TickToadieScepterParts()
        {
            if (!IsClient) return;
            if (toadieScepterPending.Count > 0)
            {
                enemySubPartsScratchIds.Clear();
                foreach (KeyValuePair<int, PendingSubPart> entry in toadieScepterPending)
                    enemySubPartsScratchIds.Add(entry.Key);
                for (int i = 0; i < enemySubPartsScratchIds.Count; i++)
                {
                    int id = enemySubPartsScratchIds[i];
                    PendingSubPart pending;
                    if (!toadieScepterPending.TryGetValue(id, out pending)) continue;
                    if (ApplyToadieScepterPart(id, pending))
                    {
                        toadieScepterPending.Remove(id);
                        continue;
                    }
                    if (Time.unscaledTime >= pending.until)
                    {
                        toadieScepterPending.Remove(id);
                        enemySubPartsPendingDropped++;
                    }
                }
                enemySubPartsScratchIds.Clear();
            }
            PruneStaleToadieScepters();
        }
    }
}
