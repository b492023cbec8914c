/*
 * Does two jobs: bookkeeping for enemy beam holds, and host-to-client syncing of an enemy's "eyes"
 * child sprite animation. A beam hold matches incoming tip positions to up to four shooter slots,
 * stretches its time window as tips arrive, ends by ceasing or destroying the slot beams, and
 * writes capped diagnostic lines. On the host, TickEnemyChildAnimation samples each eligible enemy
 * at most every 0.1 seconds, queues records, sends them in packets of up to 21, and commits
 * sequence numbers only after a send succeeds. On the client, HandleEnemyChildAnimation validates
 * packets, drops stale records per stream, and parks records for enemies not yet known for up to 6
 * seconds. The cached views, applied sequences, pending records and nudge times are shared and
 * trimmed by PruneEnemyChildAnimationViews on every tick.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using InControl;
using Dungeonator;
using Pathfinding;
using UnityEngine;
using Object = UnityEngine.Object;
namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        private void AssignEnemyBeamTip(EnemyBeamHold hold, Vector2 tip, long utcTicks, uint tipId) {
            int freeSlot = -1;
            int i; EnemyBeamSlot slot;
            // A tip whose id is already held by a slot only has its position refreshed. It skips
            // the angle, coverage and window updates below.
            for (i = 0; i < 4; i++) { slot = hold.slots[i]; if (slot != null && slot.hasTip && slot.tipId == tipId) { slot.tip = tip; hold.tips++; return; } }
            // Otherwise the tip takes the first non-null slot that has no tip yet.
            for (i = 0; i < 4; i++) { slot = hold.slots[i]; if (slot != null && !slot.hasTip) { freeSlot = i; break; } }
            bool allocated = freeSlot >= 0;
            // When every slot already holds a tip, the slot whose stored angle is closest to this
            // tip's angle from that shooter's firing center is overwritten. For example, stored
            // angles 10 and 95 against a true angle of 90 pick the second slot.
            if (!allocated) {
                float best = float.MaxValue;
                for (i = 0; i < 4; i++) {
                    slot = hold.slots[i]; if (slot == null) { continue; }
                    float trueAngle = Vector2Extensions.ToAngle(tip - hold.shooters[i].LaserFiringCenter);
                    float delta = BraveMathCollege.AbsAngleBetween(slot.angle, trueAngle);
                    if (delta < best) { best = delta; freeSlot = i; }
                }
            }
            // Reached only when all four slots are null.
            if (freeSlot < 0) { return; }
            EnemyBeamSlot assigned = hold.slots[freeSlot];
            AIBeamShooter sh = hold.shooters[freeSlot];
            Vector2 firing = sh.LaserFiringCenter;
            Vector2 delta2 = tip - firing;
            assigned.hasTip = true; assigned.tip = tip; assigned.tipId = tipId; assigned.angle = Vector2Extensions.ToAngle(delta2);
            // slotCoverage counts distinct slots that have ever received a tip, so it never
            // exceeds 4.
            if (!hold.slotEverUsed[freeSlot]) { hold.slotEverUsed[freeSlot] = true; hold.slotCoverage++; }
            hold.tips++; hold.assigns++;
            hold.hasLastTip = true; hold.lastTipUtc = utcTicks;
            hold.lastTipSeen = true;
            // The window end only moves later. Each extension also pushes the hard end to the new
            // candidate plus the fixed hard cap.
            long candidate = EnemyBeamHoldWindowEndUtcTicks(hold.windowStartUtc, hold.firingTimeTicks, hold.lastTipUtc, hold.tailPadTicks);
            if (candidate > hold.windowEndUtc) { hold.windowEndUtc = candidate; hold.hardEndUtc = candidate + EnemyBeamHoldHardCapTicks; }
            // At most 8 aim lines are logged per hold. The direction is normalized only when the
            // offset is not near zero, which avoids dividing by a zero length.
            if (hold.aimLogs < 8) {
                hold.aimLogs++;
                Vector2 dir = delta2.sqrMagnitude > 0.0001f ? delta2.normalized : Vector2.zero;
                LogEnemyBeamHold("aim epoch=" + hold.epoch + " tip=" + tipId + " slot=" + freeSlot + " frame=" + Time.frameCount + " new=" + (allocated ? "1" : "0") + " range=" + FormatEnemyBeamHoldFloat(delta2.magnitude) + " dir=" + FormatEnemyBeamHoldFloat(dir.x) + "," + FormatEnemyBeamHoldFloat(dir.y));
            }
        }
        private void EndEnemyBeamHold(EnemyBeamHold hold, string reason, bool force, long nowUtcTicks = 0L) {
            if (hold == null) { return; }
            // A hold that is not armed and never created a beam has nothing to clean up or report.
            if (!hold.armed && hold.created == 0) { return; }
            // A caller passing 0 gets the current wall-clock UTC ticks.
            long now = nowUtcTicks != 0L ? nowUtcTicks : DateTime.UtcNow.Ticks;
            int ceased = 0, forced = 0;
            int i; EnemyBeamSlot slot;
            for (i = 0; i < 4; i++) {
                // Slots without a live beam still have their object, beam and tip cleared, so a
                // later tip starts fresh.
                slot = hold.slots[i]; if (slot == null || slot.beam == null) { if (slot != null) { slot.go = null; slot.beam = null; slot.hasTip = false; } continue; }
                try { slot.beam.CeaseAttack(); } catch (Exception) { }
                // With force the beam's object is destroyed after CeaseAttack and counted as
                // forced. Without it, the beam is only told to cease.
                if (force) { try { Object.Destroy(slot.beam.gameObject); } catch (Exception) { } forced++; } else { ceased++; }
                slot.go = null; slot.beam = null; slot.hasTip = false;
            }
            hold.ceased += ceased; hold.forced += forced; hold.live = 0;
            bool wasArmed = hold.armed;
            hold.armed = false; hold.lastEndUtc = now;
            // The summary line is written only when this call disarmed the hold, so repeated end
            // calls log once.
            if (wasArmed) {
                long natural = hold.windowStartUtc + hold.firingTimeTicks;
                long naturalEnd = natural + hold.tailPadTicks;
                // Tick differences are divided by 1e7 to get seconds. For example, a window end
                // 5,000,000 ticks past start plus firing time logs lastTipExtend=0.500.
                LogEnemyBeamHold("end epoch=" + hold.epoch + " frame=" + Time.frameCount + " utc=" + now + " created=" + hold.created + " slots=" + hold.createdSlots + " ceased=" + ceased + " forced=" + forced + " live=0 maxLive=" + hold.maxLive + " litFrames=" + hold.litFrames + " tips=" + hold.tips + " assigns=" + hold.assigns + " rejOwner=" + hold.rejOwner + " rejKind=" + hold.rejKind + " rejTemplate=" + hold.rejTemplate + " rejVelocity=" + hold.rejVelocity + " rejDistance=" + hold.rejDistance + " slotCoverage=" + hold.slotCoverage + " lastTipExtend=" + FormatEnemyBeamHoldFloat(Math.Max(0L, hold.windowEndUtc - natural) / 1e7f) + " startUtc=" + hold.windowStartUtc + " endUtc=" + hold.windowEndUtc + " lastTipUtc=" + hold.lastTipUtc + " scaledDelta=" + FormatEnemyBeamHoldFloat(BraveTime.ScaledTimeSinceStartup - hold.scaledAtArm) + " realtimeDelta=" + FormatEnemyBeamHoldFloat(Time.realtimeSinceStartup - hold.realtimeAtArm) + " wallDelta=" + FormatEnemyBeamHoldFloat((float)((now - hold.armUtc) / 1e7)) + " extended=" + (hold.windowEndUtc > naturalEnd ? "1" : "0") + " authorityObserved=" + (hold.authorityObserved ? "1" : "0") + " reason=" + reason);
            }
        }
        private static Vector3 EnemyBeamHoldTrueLaserOrigin(AIBeamShooter shooter, float angle) {
            Vector2 firingCenter = shooter.LaserFiringCenter;
            // The ellipse offset is applied only when both ellipse radii are non-zero. Otherwise
            // the plain firing center is returned.
            if (shooter.firingEllipseA != 0f && shooter.firingEllipseB != 0f) {
                // The eyeball fudge angle is interpolated toward 0 using the ratio of the angle
                // difference to the EtgMultiplayerPlugin.GenAuthorityWaitSeconds constant. That
                // same constant is the reference angle in IsEnemyBeamHoldFacingNorth.
                float fudge = Mathf.Lerp(shooter.eyeballFudgeAngle, 0f, BraveMathCollege.AbsAngleBetween(EtgMultiplayerPlugin.GenAuthorityWaitSeconds, Mathf.Abs(BraveMathCollege.ClampAngle180(angle))) / EtgMultiplayerPlugin.GenAuthorityWaitSeconds);
                firingCenter = BraveMathCollege.GetEllipsePoint(firingCenter, shooter.firingEllipseA, shooter.firingEllipseB, angle + fudge);
            }
            return new Vector3(firingCenter.x, firingCenter.y, 0f);
        }
        private static bool IsEnemyBeamHoldFacingNorth(float angle, float tolerance) {
            return BraveMathCollege.AbsAngleBetween(angle, EtgMultiplayerPlugin.GenAuthorityWaitSeconds) < tolerance;
        }
        private static Vector2 EnemyBeamHoldBossCenter(EnemyBeamHold hold) {
            Vector3 p = hold.actor.transform.position;
            return new Vector2(p.x, p.y);
        }
        private void LogEnemyBeamHoldSkip(string reason, int enemyId) {
            if (!IsClient) { return; }
            // Skip lines are limited to 8 through a counter on the plugin, not on a hold.
            if (enemyBeamHoldSkipTotal >= 8) { return; }
            enemyBeamHoldSkipTotal++;
            LogEnemyBeamHold("skip reason=" + reason + " enemy=" + enemyId);
        }
        private void RejectEnemyBeamHold(EnemyBeamHold hold, string reason, NetworkProjectile state, float velocity, float recent, float distance) {
            if (hold == null || state == null) { return; }
            // Each known reason string bumps its own counter. An unrecognised reason returns
            // before counting or logging anything.
            if (string.Equals(reason, "owner", StringComparison.Ordinal)) { hold.rejOwner++; }
            else if (string.Equals(reason, "kind", StringComparison.Ordinal)) { hold.rejKind++; }
            else if (string.Equals(reason, "template", StringComparison.Ordinal)) { hold.rejTemplate++; }
            else if (string.Equals(reason, "velocity", StringComparison.Ordinal)) { hold.rejVelocity++; }
            else if (string.Equals(reason, "distance", StringComparison.Ordinal)) { hold.rejDistance++; }
            else { return; }
            // At most 8 reject lines are written per hold.
            if (hold.rejectLogs >= 8) { return; }
            hold.rejectLogs++;
            LogEnemyBeamHold("reject reason=" + reason + " kind=" + state.kind + " template=" + state.template + " velocity=" + FormatEnemyBeamHoldFloat(velocity) + " recent=" + FormatEnemyBeamHoldFloat(recent) + " dist=" + FormatEnemyBeamHoldFloat(distance) + " owner=" + state.owner);
        }
        private void LogEnemyBeamHold(string line) {
            if (!IsClient) { return; }
            if (enemyBeamHoldLogTruncated) { return; }
            // Once the line cap is reached, a single truncated marker is written and every later
            // beam-hold line is silently dropped.
            if (enemyBeamHoldLogLines >= EnemyBeamHoldLogLineCap) { enemyBeamHoldLogTruncated = true; LogBoth("[beamhold] truncated=1"); return; }
            enemyBeamHoldLogLines++;
            LogBoth("[beamhold] " + line);
        }
        private static string FormatEnemyBeamHoldFloat(float value) {
            // NaN and infinity print as 0.000. The invariant culture keeps the decimal point a
            // dot, so 1.23456 prints as 1.235.
            if (float.IsNaN(value) || float.IsInfinity(value)) { return "0.000"; }
            return value.ToString("F3", CultureInfo.InvariantCulture);
        }
        private static int CountEnemyBeamHoldRenderers(EnemyBeamHold hold) {
            int n = 0;
            for (int i = 0; i < 4; i++) {
                EnemyBeamSlot slot = hold.slots[i]; if (slot == null || slot.go == null) { continue; }
                // Passing true includes renderers on inactive children.
                Renderer[] renderers = slot.go.GetComponentsInChildren<Renderer>(true);
                if (renderers == null) { continue; }
                // The break makes each slot count once, so the result ranges from 0 to 4.
                for (int j = 0; j < renderers.Length; j++) { if (renderers[j] != null && renderers[j].enabled) { n++; break; } }
            }
            return n;
        }
        private static int CountEnemyBeamHoldLive(EnemyBeamHold hold) {
            int n = 0;
            for (int i = 0; i < 4; i++) { EnemyBeamSlot slot = hold.slots[i]; if (slot != null && slot.beam != null) { n++; } }
            return n;
        }
        /// <summary>
        /// Tries Transform.Find with the path first. If that fails, it searches all descendants,
        /// including inactive ones and the root itself, for an exact ordinal name match. Exceptions
        /// are treated as not found.
        /// </summary>
        private static Transform FindEnemyChildAnimationChild(Transform rootTransform, string path) {
            if (rootTransform == null || string.IsNullOrEmpty(path)) { return null; }
            Transform t = null;
            try { t = rootTransform.Find(path); } catch (Exception) { t = null; }
            if (t != null) { return t; }
            try {
                Transform[] all = rootTransform.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < all.Length; i++) {
                    if (all[i] != null && string.Equals(all[i].name, path, StringComparison.Ordinal)) { return all[i]; }
                }
            } catch (Exception) { }
            return null;
        }
        private bool BindEnemyChildAnimationView(int id, AIActor actor, out ChildAnimationView view) {
            view = null;
            if (actor == null) { return false; }
            ChildAnimationView cached;
            // A cached view is reused only if it still points at this very actor and its eyes
            // animator is still present. Otherwise the view is rebuilt.
            if (enemyChildAnimationViews.TryGetValue(id, out cached) && cached != null && ReferenceEquals(cached.actor, actor) && cached.eyes != null) { view = cached; return true; }
            tk2dSpriteAnimator eyes = null;
            try {
                // A CoalGuyController's eyes animator is preferred. The child named "eyes" is the
                // fallback.
                CoalGuyController controller = actor.GetComponent<CoalGuyController>();
                if (controller != null) { eyes = controller.eyes; }
            } catch (Exception) { eyes = null; }
            if (eyes == null) {
                Transform child = FindEnemyChildAnimationChild(actor.transform, "eyes");
                if (child != null) { try { eyes = child.GetComponent<tk2dSpriteAnimator>(); } catch (Exception) { eyes = null; } }
            }
            if (eyes == null) { childAnimationMissing++; return false; }
            ChildAnimationView v = new ChildAnimationView();
            v.actor = actor;
            v.eyes = eyes;
            try { v.eyesSprite = eyes.GetComponent<tk2dBaseSprite>(); } catch (Exception) { v.eyesSprite = null; }
            // Falls back to the animator's own sprite when no tk2dBaseSprite component is found on
            // the eyes object.
            if (v.eyesSprite == null) { v.eyesSprite = eyes.sprite; }
            // The cache holds at most 256 views. Past that, a fresh view is still returned but is
            // not stored, so CommitEnemyChildAnimationHost cannot find it.
            if (enemyChildAnimationViews.Count < 256) { enemyChildAnimationViews[id] = v; }
            view = v;
            return true;
        }
        /// <summary>
        /// Grows the reusable record pool on demand. Records are reused between samples rather than
        /// allocated each time.
        /// </summary>
        private EnemyChildAnimationWire.Record GetEnemyChildAnimationRecord(int index) {
            while (enemyChildAnimationBatch.Count <= index) { enemyChildAnimationBatch.Add(new EnemyChildAnimationWire.Record()); }
            return enemyChildAnimationBatch[index];
        }
        private void BroadcastEnemyChildAnimation(Dictionary<int, EnemyState> alive) {
            // The stats log timer advances on every call, even when no session is running. A line
            // is written once the timer reaches 10.
            enemyChildAnimationLogTimer += Time.unscaledDeltaTime;
            if (enemyChildAnimationLogTimer >= 10f) { enemyChildAnimationLogTimer = 0f; LogEnemyChildAnimation(); }
            if (!sessionStarted || alive == null || alive.Count == 0) { return; }
            // Sampling is throttled to once per 0.1 seconds of unscaled time.
            if (Time.unscaledTime - enemyChildAnimationLastSample < 0.1f) { return; }
            enemyChildAnimationLastSample = Time.unscaledTime;
            enemyChildAnimationQueued = 0;
            foreach (KeyValuePair<int, EnemyState> kv in alive) {
                EnemyState state = kv.Value; if (state == null || state.actor == null) { continue; }
                // Only enemies with a registered GUID that are on the host's current floor are
                // sent. Enemies without a bindable eyes animator are skipped.
                if (!EnemyChildAnimationWire.IsRegisteredGuid(state.guid)) { continue; }
                if (state.floor != hostFloorCounter) { continue; }
                ChildAnimationView view;
                if (!BindEnemyChildAnimationView(kv.Key, state.actor, out view)) { continue; }
                QueueEnemyChildAnimationRecord((ushort)kv.Key, view);
            }
            FlushEnemyChildAnimationBatch();
        }
        private void QueueEnemyChildAnimationRecord(ushort id, ChildAnimationView view) {
            // A packet carries at most 21 records. The queue is flushed before the 22nd is
            // written, which keeps the pool at 21 entries.
            if (enemyChildAnimationQueued >= 21) { FlushEnemyChildAnimationBatch(); }
            EnemyChildAnimationWire.Record record = GetEnemyChildAnimationRecord(enemyChildAnimationQueued);
            record.id = id;
            // Host records always use slot 0, so each enemy has a single stream.
            record.slot = 0;
            record.flags = 0;
            tk2dSpriteAnimator animator = view.eyes;
            tk2dSpriteAnimationClip clip = null;
            try { clip = animator == null ? null : animator.CurrentClip; } catch (Exception) { clip = null; }
            bool hasClip = clip != null && clip.frames != null && clip.frames.Length > 0 && clip.name != null;
            int frame = 0;
            if (hasClip) {
                // The frame is clamped into the clip's range. For example, frame 7 on a 6-frame
                // clip sends 5.
                try { frame = Mathf.Clamp(animator.CurrentFrame, 0, clip.frames.Length - 1); }
                catch (Exception) { frame = 0; }
            }
            bool active = false;
            try {
                active = animator != null && animator.gameObject != null && animator.gameObject.activeInHierarchy && view.eyesSprite != null && view.eyesSprite.renderer != null && view.eyesSprite.renderer.enabled;
            } catch (Exception) { active = false; }
            // Flag bits: 1 means the eyes object is active with an enabled renderer, 2 means a
            // clip name follows, and 4 means transform values follow.
            record.flags = (byte)((active ? 1 : 0) | (hasClip ? 2 : 0));
            // If the name cannot be written, the clip bit is cleared and the name buffer zeroed,
            // so the client never reads a partial name.
            if (!EnemyChildAnimationWire.WriteName(record, hasClip ? clip.name : null)) {
                record.flags = (byte)(record.flags & ~2);
                record.nameLength = 0;
                Array.Clear(record.name, 0, record.name.Length);
            }
            bool hasTransform = animator != null && animator.transform != null;
            // When there is no transform, the reused record keeps old position values, but bit 4
            // stays clear so the client ignores them.
            if (hasTransform) {
                Transform tr = animator.transform;
                Vector3 localPosition = tr.localPosition;
                Vector3 localEuler = tr.localEulerAngles;
                Vector3 localScale = tr.localScale;
                record.flags = (byte)(record.flags | 4);
                record.x = localPosition.x; record.y = localPosition.y; record.rotZ = localEuler.z;
                record.scaleX = localScale.x; record.scaleY = localScale.y;
            }
            record.frame = (ushort)(hasClip ? frame : 0);
            // The sequence is one past the last committed value. view.seq only advances after a
            // successful send, so a failed send retries with the same number.
            record.seq = view.seq + 1u;
            enemyChildAnimationQueued++;
        }
        private void FlushEnemyChildAnimationBatch() {
            // The queue count is reset before sending. If a send fails, the unsent records are
            // abandoned, not retried.
            int count = enemyChildAnimationQueued; enemyChildAnimationQueued = 0;
            int start = 0;
            while (start < count) {
                // Splits into chunks of 21. For example, 45 queued records become packets of 21,
                // 21 and 3.
                int chunk = Math.Min(21, count - start);
                byte[] packet = EnemyChildAnimationWire.Build(WireRevision, enemyChildAnimationBatch, start, chunk);
                if (packet == null) { return; }
                if (!BroadcastWorldPacket(packet)) { return; }
                // Sequence numbers are committed only for records in a packet that was built and
                // broadcast.
                for (int i = 0; i < chunk; i++) { CommitEnemyChildAnimationHost(enemyChildAnimationBatch[start + i]); }
                childAnimationSent += chunk;
                start += chunk;
            }
        }
        private void CommitEnemyChildAnimationHost(EnemyChildAnimationWire.Record record) {
            ChildAnimationView view;
            if (!enemyChildAnimationViews.TryGetValue(record.id, out view) || view == null) { return; }
            // Only slot 0 advances the view's sequence, which matches what the host queues.
            if (record.slot == 0) { view.seq = record.seq; }
        }
        private void HandleEnemyChildAnimation(byte[] data) {
            if (!IsClient) { return; }
            if (!EnemyChildAnimationWire.Validate(data, WireRevision)) { childAnimationInvalid++; return; }
            // Byte 6 of the validated packet holds the record count.
            int count = data[6];
            for (int index = 0; index < count; index++) {
                // A single scratch record is reused for every entry, so anything kept past this
                // loop must be copied.
                EnemyChildAnimationWire.Record record = enemyChildAnimationScratch;
                if (!EnemyChildAnimationWire.ReadRecord(data, index, record)) { childAnimationInvalid++; continue; }
                childAnimationReceived++;
                // Stream key: enemy id in the high 32 bits and slot in the low bits. For example,
                // id 5 with slot 0 gives 0x500000000.
                long streamKey = ((long)record.id << 32) | record.slot;
                uint applied;
                // Records that IsEnemySampleNewer does not consider newer than the last applied
                // sequence for the stream are counted stale and skipped.
                if (enemyChildAnimationAppliedSeq.TryGetValue(streamKey, out applied) && !IsEnemySampleNewer(record.seq, applied)) { childAnimationStale++; continue; }
                EnemyState state;
                // Records for enemies not yet known locally are parked and applied later by
                // ApplyPendingEnemyChildAnimation.
                if (!enemyStates.TryGetValue(record.id, out state) || state == null || state.actor == null) { StorePendingEnemyChildAnimation(record); continue; }
                ApplyEnemyChildAnimationRecord(record.id, state.actor, record, streamKey);
            }
        }
        private void StorePendingEnemyChildAnimation(EnemyChildAnimationWire.Record record) {
            if (record == null) { return; }
            PendingChildAnimation existing;
            bool had = enemyChildAnimationPending.TryGetValue(record.id, out existing);
            // Only one pending record is kept per enemy id, and it is replaced only by a newer
            // sequence.
            if (had && !IsEnemySampleNewer(record.seq, existing.record.seq)) { return; }
            // At most 256 distinct ids can be pending. Records for further new ids are counted as
            // overflow and dropped.
            if (!had && enemyChildAnimationPending.Count >= 256) { childAnimationPendingOverflow++; return; }
            PendingChildAnimation pending = new PendingChildAnimation();
            // Deep copy, because the incoming record is the reused scratch object.
            pending.record = new EnemyChildAnimationWire.Record();
            pending.record.id = record.id;
            pending.record.slot = record.slot;
            pending.record.flags = record.flags;
            pending.record.nameLength = record.nameLength;
            Array.Copy(record.name, pending.record.name, record.name.Length);
            pending.record.x = record.x; pending.record.y = record.y; pending.record.rotZ = record.rotZ;
            pending.record.scaleX = record.scaleX; pending.record.scaleY = record.scaleY;
            pending.record.frame = record.frame;
            pending.record.seq = record.seq;
            // A pending record expires 6 seconds of unscaled time after it is stored.
            pending.expiresAt = Time.unscaledTime + 6f;
            enemyChildAnimationPending[record.id] = pending;
        }
        private void ApplyPendingEnemyChildAnimation(int id, AIActor actor) {
            // Only clients apply pending records.
            if (hosting || actor == null) { return; }
            PendingChildAnimation pending;
            if (!enemyChildAnimationPending.TryGetValue(id, out pending) || pending == null) { return; }
            // The entry is removed before the expiry and staleness checks, so a pending record is
            // used at most once.
            enemyChildAnimationPending.Remove(id);
            if (Time.unscaledTime > pending.expiresAt) { childAnimationDrops++; return; }
            long streamKey = ((long)pending.record.id << 32) | pending.record.slot;
            uint applied;
            if (enemyChildAnimationAppliedSeq.TryGetValue(streamKey, out applied) && !IsEnemySampleNewer(pending.record.seq, applied)) { childAnimationStale++; return; }
            ApplyEnemyChildAnimationRecord(id, actor, pending.record, streamKey);
        }
        private void ApplyEnemyChildAnimationRecord(int id, AIActor actor, EnemyChildAnimationWire.Record record, long key) {
            ChildAnimationView view;
            if (!BindEnemyChildAnimationView(id, actor, out view)) { childAnimationMissing++; return; }
            // The sequence is recorded even if the clip name fails to resolve, so an older record
            // for the same stream cannot be applied afterwards.
            bool clipResolved = ApplyEnemyChildAnimation(view, record);
            enemyChildAnimationAppliedSeq[key] = record.seq;
            // A snapshot of what was applied is stored per stream, with its unscaled wall time and
            // whether the clip resolved.
            AppliedChildAnimation obs = new AppliedChildAnimation();
            obs.id = record.id; obs.slot = record.slot; obs.flags = record.flags;
            obs.clipName = EnemyChildAnimationWire.ReadName(record);
            obs.frame = record.frame;
            obs.x = record.x; obs.y = record.y; obs.rotZ = record.rotZ;
            obs.scaleX = record.scaleX; obs.scaleY = record.scaleY;
            obs.seq = record.seq;
            obs.wall = Time.unscaledTime;
            obs.clipResolved = clipResolved;
            enemyChildAnimationApplied[key] = obs;
            childAnimationApplied++;
        }
        private bool ApplyEnemyChildAnimation(ChildAnimationView view, EnemyChildAnimationWire.Record record) {
            if (view == null || view.eyes == null) { return false; }
            bool resolved = false;
            tk2dSpriteAnimator animator = view.eyes;
            bool active = (record.flags & 1) != 0;
            try {
                // The eyes object's activeSelf is set to match flag bit 1. SetActive is called
                // only when the two differ.
                if (animator.gameObject != null && animator.gameObject.activeSelf != active) { animator.gameObject.SetActive(active); }
            } catch (Exception) { }
            bool clipPresent = (record.flags & 2) != 0;
            if (clipPresent) {
                string clipName = EnemyChildAnimationWire.ReadName(record);
                tk2dSpriteAnimationClip clip = FindEnemyChildAnimationClip(animator, clipName);
                if (clip == null || clip.frames == null || clip.frames.Length == 0) { childAnimationClipUnresolved++; }
                else {
                    childAnimationClipResolved++;
                    resolved = true;
                    // A disabled animator is re-enabled before playback and counted.
                    if (!animator.enabled) { try { animator.enabled = true; childAnimationAnimatorEnabled++; } catch (Exception) { } }
                    try {
                        int targetFrame = Mathf.Clamp((int)record.frame, 0, clip.frames.Length - 1);
                        long streamKey = ((long)record.id << 32) | record.slot;
                        // Switching clips starts playback at the target frame's time, capped just
                        // below the clip's end. For example, frame 3 of a 6-frame clip at 12 fps
                        // starts at min(0.25, 0.499) = 0.25 seconds.
                        if (!ReferenceEquals(animator.CurrentClip, clip)) {
                            float startTime = clip.fps > 0f && targetFrame > 0 ? Mathf.Min(targetFrame / clip.fps, (clip.frames.Length - 0.01f) / clip.fps) : 0f;
                            animator.Play(clip, startTime, 0f, false);
                        } else if (EnemyChildPlayback.Drift(animator.CurrentFrame, targetFrame, clip) > 2) {
                            float last;
                            if (!enemyChildAnimationNudgeAt.TryGetValue(streamKey, out last) || Time.unscaledTime - last >= 0.2f) {
                                enemyChildAnimationNudgeAt[streamKey] = Time.unscaledTime;
                                animator.clipTime = targetFrame;
                                animator.SetFrame(targetFrame, false);
                            }
                        }
                    } catch (Exception) { childAnimationClipUnresolved++; }
                }
            }
            bool transformPresent = (record.flags & 4) != 0;
            if (transformPresent) {
                // Only local x/y position, z rotation and x/y scale are overwritten. The z
                // components of position and scale and the other rotation axes are kept.
                Transform tr = animator.transform;
                if (tr != null) {
                    Vector3 lp = tr.localPosition; lp.x = record.x; lp.y = record.y; tr.localPosition = lp;
                    Vector3 le = tr.localEulerAngles; le.z = record.rotZ; tr.localEulerAngles = le;
                    Vector3 ls = tr.localScale; ls.x = record.scaleX; ls.y = record.scaleY; tr.localScale = ls;
                }
            }
            return resolved;
        }
        /// <summary>
        /// Searches the animator's library by exact ordinal name. If nothing matches, it falls back
        /// to GetClipByName, and exceptions there return null.
        /// </summary>
        private static tk2dSpriteAnimationClip FindEnemyChildAnimationClip(tk2dSpriteAnimator animator, string clipName) {
            if (animator == null || string.IsNullOrEmpty(clipName)) { return null; }
            if (animator.Library != null && animator.Library.clips != null) {
                tk2dSpriteAnimationClip[] clips = animator.Library.clips;
                for (int i = 0; i < clips.Length; i++) {
                    if (clips[i] != null && clips[i].name != null && string.Equals(clips[i].name, clipName, StringComparison.Ordinal)) { return clips[i]; }
                }
            }
            try { return animator.GetClipByName(clipName); } catch (Exception) { return null; }
        }
        private void PruneEnemyChildAnimationViews() {
            // Views are pruned only after their count exceeds the enemy count plus 16. Pruning
            // removes ids no longer in enemyStates.
            if (enemyChildAnimationViews.Count > enemyStates.Count + 16) {
                // Keys are gathered into a scratch list first because a dictionary cannot be
                // modified while it is being enumerated.
                enemyChildAnimationScratchIds.Clear();
                foreach (KeyValuePair<int, ChildAnimationView> kv in enemyChildAnimationViews) { if (!enemyStates.ContainsKey(kv.Key)) { enemyChildAnimationScratchIds.Add(kv.Key); } }
                for (int i = 0; i < enemyChildAnimationScratchIds.Count; i++) { enemyChildAnimationViews.Remove(enemyChildAnimationScratchIds[i]); }
                enemyChildAnimationScratchIds.Clear();
            }
            // Applied snapshots allow twice the enemy count plus 16 before pruning. The enemy id
            // is taken from the key's high 32 bits.
            if (enemyChildAnimationApplied.Count > enemyStates.Count * 2 + 16) {
                enemyChildAnimationScratchKeys.Clear();
                foreach (KeyValuePair<long, AppliedChildAnimation> kv in enemyChildAnimationApplied) { int enemyId = (int)(kv.Key >> 32); if (!enemyStates.ContainsKey(enemyId)) { enemyChildAnimationScratchKeys.Add(kv.Key); } }
                for (int i = 0; i < enemyChildAnimationScratchKeys.Count; i++) { enemyChildAnimationApplied.Remove(enemyChildAnimationScratchKeys[i]); }
                enemyChildAnimationScratchKeys.Clear();
            }
            // Expired pending records are removed and counted as drops on each call.
            if (enemyChildAnimationPending.Count > 0) {
                enemyChildAnimationScratchIds.Clear();
                foreach (KeyValuePair<int, PendingChildAnimation> kv in enemyChildAnimationPending) { if (Time.unscaledTime > kv.Value.expiresAt) { enemyChildAnimationScratchIds.Add(kv.Key); } }
                for (int i = 0; i < enemyChildAnimationScratchIds.Count; i++) { enemyChildAnimationPending.Remove(enemyChildAnimationScratchIds[i]); childAnimationDrops++; }
                enemyChildAnimationScratchIds.Clear();
            }
        }
        /// <summary>
        /// Clears all per-enemy maps and the overflow counter. The other statistics counters keep
        /// their values.
        /// </summary>
        private void ResetEnemyChildAnimationState() {
            enemyChildAnimationViews.Clear();
            enemyChildAnimationApplied.Clear();
            enemyChildAnimationAppliedSeq.Clear();
            enemyChildAnimationNudgeAt.Clear();
            enemyChildAnimationPending.Clear();
            childAnimationPendingOverflow = 0;
        }
        private void TickEnemyChildAnimation() {
            // Only the host in a started session with known enemies broadcasts, but pruning runs
            // on every call regardless.
            if (!hosting || !sessionStarted || enemyStates.Count == 0) { PruneEnemyChildAnimationViews(); return; }
            // This throttle check matches the one inside BroadcastEnemyChildAnimation. Returning
            // here also means the stats log timer does not advance on those frames.
            if (Time.unscaledTime - enemyChildAnimationLastSample < 0.1f) { PruneEnemyChildAnimationViews(); return; }
            BroadcastEnemyChildAnimation(enemyStates);
            PruneEnemyChildAnimationViews();
        }
        private void TickPendingEnemyChildAnimation(float dt) {
            // On clients this only prunes. Pending records are applied elsewhere, through
            // ApplyPendingEnemyChildAnimation.
            if (!IsClient) { return; }
            PruneEnemyChildAnimationViews();
        }
        private void LogEnemyChildAnimation() {
            // At most 24 stats lines are ever written.
            if (childAnimationLogLines >= 24L) { return; }
            childAnimationLogLines++;
            LogBoth("ENEMY-CHILD-ANIM sent=" + childAnimationSent + " rx=" + childAnimationReceived +
                " applied=" + childAnimationApplied + " invalid=" + childAnimationInvalid + " stale=" + childAnimationStale +
                " drops=" + childAnimationDrops + " pendingOverflow=" + childAnimationPendingOverflow + " missing=" + childAnimationMissing +
                " clipResolved=" + childAnimationClipResolved + " clipUnresolved=" + childAnimationClipUnresolved +
                " animatorEnabled=" + childAnimationAnimatorEnabled);
        }
    }
}
