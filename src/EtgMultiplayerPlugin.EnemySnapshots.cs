/*
 * Host and client sides of enemy snapshot replication. On the host, each live enemy's quantized
 * position, animation clip and frame, lifecycle bits, shadow, height, weapon render state and time
 * scale are sampled; enemies whose values changed are stored in their state and serialized into
 * size-bounded chunks that share one sequence number per chunk. On the client, each packet is
 * fully validated into pooled samples before any is applied. A sample goes to a tracked actor
 * under wraparound sequence ordering, or is buffered as a pending pose and queued for spawn. Host
 * death descriptors and the client's sticky terminal state are also built here.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using BepInEx;
using BepInEx.Bootstrap;
using Dungeonator;
using HarmonyLib;
using Pathfinding;
using UnityEngine;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {

        // Profiling: worst-case gap between a corpse peel's terminal transition (IsGone
        // applied) and its collision being disabled — this window is where a ghost corpse can
        // shove a surviving player.
        private float terminalToCollisionOffMs = 0f;
        /// <summary>
        /// Running maximum of terminalToCollisionOffMs, raised in ApplyEnemyTerminal.
        /// </summary>
        private float terminalToCollisionOffMaxMs = 0f;
        /// <summary>
        /// Incremented by AssembleHostDeath once per descriptor whose health haver reports a boss.
        /// </summary>
        private long bossesKilled = 0;
        /// <summary>
        /// Counts snapshots that queued at least one unknown id; the warning log fires on the first
        /// and on every 50th.
        /// </summary>
        private int unseenSnapWarnings = 0;
        /// <summary>
        /// Counts snapshot packets that pass the header check; the verbose log fires when this is
        /// 1, 51, 101 and so on.
        /// </summary>
        private long snapRxCount = 0;
        private long snapChunksSent = 0;
        /// <summary>
        /// Rejected packets add one, but a packet with orphan records adds the number of orphans.
        /// </summary>
        private long snapInvalidCount = 0;
        /// <summary>
        /// Counts records the reader marked undefined, whether the packet was then rejected or only
        /// that record was skipped.
        /// </summary>
        private long snapUndefinedFlagCount = 0;
        // Death-descriptor counters: how often each pipeline path fires (host: policy/variant/
        // manual-show outcomes).
        private long deathPolicyCorpseAuthoritative = 0,  // HealthHaver registered native corpse before host cleanup
            deathVariantNormal = 0, deathVariantFreeze = 0, deathVariantShatter = 0,
            deathVariantQuickShatter = 0, deathVariantDissolve = 0,
            deathStatusFrozen = 0, deathStatusBurning = 0, deathStatusPoisoned = 0,
            deathTintCarried = 0,
            deathPublishesErased = 0, deathPublishesCorpse = 0,
            deathPolicyEraseHits = 0, deathPolicyNoActor = 0, deathAnglesRecorded = 0, deathAnglesMissing = 0,
            enemyPoseRejects = 0, enemyStaleRejects = 0, enemyMissingClears = 0;
        /// <summary>
        /// Samples reused across packets, indexed by accepted-record position; each HandleEnemySnap
        /// overwrites them, so a sample is only meaningful until the next packet.
        /// </summary>
        private readonly List<EnemySample> enemySamplePool = new List<EnemySample>();
        // Raw killing-bullet angle per pre-death host actor. Consumed when the death
        // descriptor is assembled.
        private readonly Dictionary<int, byte> hostDeathAngles = new Dictionary<int, byte>();
        // Last pre-death killer per host actor: cause in the low byte, category in the next.
        // Consumed by AssembleHostDeath.
        private readonly Dictionary<int, int> hostDeathCauses = new Dictionary<int, int>();
        /// <summary>
        /// Keyed by network id. An entry suppresses boss-child retention in AssembleHostDeath and,
        /// when consumed there, forces corpse policy 0 and the dissolve variant.
        /// </summary>
        private readonly Dictionary<int, ErasedEnemy> erasedEntities = new Dictionary<int, ErasedEnemy>();
        /// <summary>
        /// One reusable buffer per exact packet size, indexed by that size, so every size up to the
        /// 1164-byte packing cap has a slot.
        /// </summary>
        private readonly byte[][] enemySnapshotBuffers = new byte[1165][];
        /// <summary>
        /// Newest pose per id that arrived while no live actor was tracked; capped at 4096 entries
        /// in HandleEnemySnap and consumed by ApplyPendingEnemyPoseAfterSpawn.
        /// </summary>
        private readonly Dictionary<int, PendingEnemyPose> pendingEnemyPoses = new Dictionary<int, PendingEnemyPose>();

        /// <summary>
        /// Maps the animator's current clip to its index in library.clips by reference, caching the
        /// map and the last result on the state. If the library is unchanged, the map is reused; if
        /// the clip is also unchanged, the cached byte is returned at once. For example, a clip
        /// stored at clips[3] resolves to 3 until the animator switches library or clip.
        /// </summary>
        private static byte ResolveHostClipIndex(
            EnemyState state, tk2dSpriteAnimation library, tk2dSpriteAnimationClip currentClip) {
            // Same library AND same clip: the previous tick's resolution is still exact.
            if (ReferenceEquals(library, state.hostClipLibrary) && ReferenceEquals(currentClip, state.hostLastClip))
                return state.hostLastClipIdx;
            // A different library invalidates the cache, so the map is rebuilt; the existing
            // dictionary is cleared rather than reallocated.
            if (!ReferenceEquals(library, state.hostClipLibrary)) {
                state.hostClipLibrary = library;
                state.hostLastClip = null;  // force the linear resolve below
                state.hostLastClipIdx = 0;
                if (state.hostClipIndexMap == null)
                    state.hostClipIndexMap = new Dictionary<tk2dSpriteAnimationClip, byte>(32);
                else
                    state.hostClipIndexMap.Clear();
                tk2dSpriteAnimationClip[] clips = library.clips;
                // The index must fit in a byte, so only the first 256 clips are mapped.
                int capped = clips.Length < 0x100 ? clips.Length : 0x100;
                for (int i = 0; i < capped; i++) {
                    tk2dSpriteAnimationClip entry = clips[i];
                    // If the same clip object appears twice, it keeps its lowest index.
                    if (entry != null && !state.hostClipIndexMap.ContainsKey(entry))
                        state.hostClipIndexMap[entry] = (byte)i;
                }
            }
            byte resolved;
            // A clip that is not in the first 256 entries resolves to 0, the same byte as the
            // default when no clip is sampled.
            if (!state.hostClipIndexMap.TryGetValue(currentClip, out resolved)) resolved = 0;
            // Cache the result even on a miss, so the next call with the same clip takes the fast
            // path.
            state.hostLastClip = currentClip;
            state.hostLastClipIdx = resolved;
            return resolved;
        }

        /// <summary>
        /// Counts how many consecutive entries from start fit in one packet: a 12-byte header plus
        /// each record, at most 1164 bytes and at most 255 records, since the count travels in one
        /// byte. It must use the same RecordSizeFor inputs as BroadcastEnemySnapshotChunk so the
        /// buffer size agrees. With 40-byte records, 28 fit (12 + 1120 = 1132), and a 29th would
        /// reach 1172. It returns 0 only when start is at or past the end.
        /// </summary>
        private static int PackEnemySnapshotChunkCount(List<KeyValuePair<int, EnemyState>> alive, int start) {
            int packetSize = 12;
            int count = 0;
            int max = Math.Min(255, alive.Count - start);
            for (int i = 0; i < max; i++) {
                EnemyState state = alive[start + i].Value;
                int recordSize = EnemySnapWire.RecordSizeFor(state.hostSnapShadow, state.hostSnapHeight, state.hostSnapGunPose, state.hostSnapBeamHold, state.hostSnapClipFps, state.hostSnapTimeScale);
                // The count > 0 test always admits the first record, so every call makes progress
                // even if that record alone is large.
                if (count > 0 && packetSize + recordSize > 1164) break;
                packetSize += recordSize;
                count++;
            }
            return count;
        }

        /// <summary>
        /// For each alive enemy, samples presentation and lifecycle values and asks ShouldMarkDirty
        /// whether they differ enough from the last sent values. Dirty enemies get their hostSnap
        /// fields overwritten and are appended to changed. Those fields are both the baseline for
        /// the next comparison and what BroadcastEnemySnapshotChunk serializes, so a clean enemy
        /// keeps its last sent values.
        /// </summary>
        private void SampleAndFilterEnemySnapshots(List<KeyValuePair<int, EnemyState>> alive, List<KeyValuePair<int, EnemyState>> changed) {
            float now = Time.unscaledTime;
            for (int n = 0; n < alive.Count; n++) {
                EnemyState state = alive[n].Value;
                AIActor actor = state.actor;
                Vector3 position = ((BraveBehaviour)actor).transform.position;
                // Positions are quantized to 1/16 unit and clamped to ±32000 so they fit a short
                // (±2000 world units); x = 12.53 gives round(200.48) = 200, which the client
                // decodes as 12.5.
                short qx = (short)Mathf.Clamp(Mathf.Round(position.x * 16f), -32000f, 32000f);
                short qy = (short)Mathf.Clamp(Mathf.Round(position.y * 16f), -32000f, 32000f);
                // Presentation state for the replica. Sprite facing flag, root-animator
                // state, and render-bit truth ride flags. The clip library is resolved to the
                // stream-unique index by identity. Each surface is Unity-null-guarded
                // (destroyed animator/clip/sprite fall to safe zero defaults).
                bool flip = false;
                // Each sampled surface sits in its own try, so a destroyed component only resets
                // that value and does not abort the loop.
                try {
                    flip = ((BraveBehaviour)actor).sprite != null && ((BraveBehaviour)actor).sprite.FlipX;
                } catch { /* destroyed sprite: keep false */ }
                byte clip = 0;
                // Frame 255 means no frame was sampled; the client's rewind test ignores that
                // value.
                byte frame = 255;
                float animatorClipFps = 0f;
                try {
                    tk2dSpriteAnimator animator = state.animator;
                    // The cached animator is looked up again when it is gone or sits on another
                    // GameObject, first on the actor and then among its children.
                    if (animator == null || (UnityEngine.Object)animator.gameObject != (UnityEngine.Object)((BraveBehaviour)actor).gameObject) {
                        animator = ((BraveBehaviour)actor).GetComponent<tk2dSpriteAnimator>();
                        if (animator == null) animator = ((BraveBehaviour)actor).GetComponentInChildren<tk2dSpriteAnimator>();
                        state.animator = animator;
                    }
                    if (animator != null && animator.CurrentClip != null && (UnityEngine.Object)animator.Library != (UnityEngine.Object)null && animator.Library.clips != null) {
                        clip = ResolveHostClipIndex(state, animator.Library, animator.CurrentClip);
                        // Frames beyond 255 saturate at 255, which collides with the no-frame
                        // value.
                        frame = (byte)Mathf.Clamp(animator.CurrentFrame, 0, 255);
                        animatorClipFps = animator.ClipFps;
                    }
                } catch { /* destroyed animator: keep defaults */ }
                // Lifecycle bits. Gone lets the host say "this entity is over" in an
                // ordinary record.
                bool inactive = !((UnityEngine.Component)actor).gameObject.activeInHierarchy;
                // Hittable requires an active object, an enabled rigidbody that collides with
                // others, and an actor that is not gone.
                bool hittable = !inactive
                    && (UnityEngine.Object)((BraveBehaviour)actor).specRigidbody != (UnityEngine.Object)null
                    && ((UnityEngine.Behaviour)((BraveBehaviour)actor).specRigidbody).enabled
                    && ((BraveBehaviour)actor).specRigidbody.CollideWithOthers
                    && !((GameActor)actor).IsGone;
                bool visible = (UnityEngine.Object)((BraveBehaviour)actor).sprite != (UnityEngine.Object)null
                    && (UnityEngine.Object)((BraveBehaviour)((BraveBehaviour)actor).sprite).renderer != (UnityEngine.Object)null
                    && ((BraveBehaviour)((BraveBehaviour)actor).sprite).renderer.enabled
                    && ((UnityEngine.Component)((BraveBehaviour)actor).sprite).gameObject.activeInHierarchy;
                // Authority weapon pose + render bits. The gun/hand Renderer.enabled
                // bits ride the SAME flag byte, set when hidden.
                bool gunRendererEnabled, handRendererEnabled;
                EnemyGunPose gunPose = SampleAuthorityWeaponRenderBits(
                    state, actor, out gunRendererEnabled, out handRendererEnabled);
                // Bit layout: 1 flip, 2 hittable, 4 visible, 8 gun hidden, 16 hand hidden, 32
                // gone, 64 inactive, 128 engaged. The gun and hand bits are inverted: set when the
                // renderer is disabled. HandleEnemySnap decodes the same masks.
                byte flags = (byte)((flip ? 1 : 0) | (hittable ? 2 : 0) | (visible ? 4 : 0)
                    | (gunRendererEnabled ? 0 : 8) | (handRendererEnabled ? 0 : 16)
                    | (((GameActor)actor).IsGone ? 32 : 0) | (inactive ? 64 : 0)
                    | (actor.HasBeenEngaged ? 128 : 0));
                // Attached-shadow sprite id, read from the enemy's ShadowObject.
                byte shadowId = 255;
                try {
                    GameObject shadow = ((GameActor)actor).ShadowObject;
                    // Cache the concrete object, not only its sprite, so a replaced shadow
                    // is picked up on the next sample.
                    if (shadow != state.hostShadowObject) {
                        state.hostShadowObject = shadow;
                        state.hostShadowSprite = shadow != null
                            ? shadow.GetComponent<tk2dBaseSprite>() : null;
                    }
                    tk2dBaseSprite shadowSprite = state.hostShadowSprite;
                    // Clamped to 0..254 so 255 keeps meaning no shadow sprite.
                    if ((UnityEngine.Object)shadowSprite != (UnityEngine.Object)null) shadowId = (byte)Mathf.Clamp(shadowSprite.spriteId, 0, 255 - 1);
                } catch { /* destroyed shadow: keep default */ }
                float height = (UnityEngine.Object)((BraveBehaviour)actor).sprite != (UnityEngine.Object)null ? ((BraveBehaviour)actor).sprite.HeightOffGround : 0f;
                byte beam = SampleEnemyBeamHoldActive(state) ? (byte)1 : (byte)0;
                float timeScale = actor.LocalTimeScale;
                // Movement compares quantized values, so jitter under 1/16 unit does not count as
                // moved.
                bool moved = qx != state.hostSnapQuantX || qy != state.hostSnapQuantY;
                bool dirty = EnemySnapWire.ShouldMarkDirty(
                    state.hasPublishedPosition, now, state.hostSnapSentAt,
                    0.4f, moved, state.hostSnapMoved,
                    flags, state.hostSnapFlags, clip, state.hostSnapClip, frame, state.hostSnapFrame,
                    shadowId, state.hostSnapShadow, beam, state.hostSnapBeamHold, height, state.hostSnapHeight,
                    animatorClipFps, state.hostSnapClipFps, timeScale, state.hostSnapTimeScale,
                    gunPose, state.hostSnapGunPose);
                // Store every sampled value together so the serialized record and the next dirty
                // comparison always describe the same sample.
                if (dirty) {
                    state.hostSnapSentAt = now;
                    state.hostSnapMoved = moved;
                    state.hostSnapQuantX = qx;
                    state.hostSnapQuantY = qy;
                    state.hostSnapFlags = flags;
                    state.hostSnapClip = clip;
                    state.hostSnapFrame = frame;
                    state.hostSnapShadow = shadowId;
                    state.hostSnapBeamHold = beam;
                    state.hostSnapHeight = height;
                    state.hostSnapClipFps = animatorClipFps;
                    state.hostSnapTimeScale = timeScale;
                    state.hostSnapGunPose = gunPose;
                    // The published position is the raw transform position, not the quantized one.
                    state.publishedPosition = position;
                    state.hasPublishedPosition = true;
                    changed.Add(alive[n]);
                }
            }
        }

        // Host-side assembly of one enemy's death descriptor. The decision is recorded
        // here and the client only executes it.
        private EnemyDeathDescriptor AssembleHostDeath(int id, EnemyState state, AIActor actor, out bool manual) {
            // Runs before any null check on actor, so the helpers called here may receive a null
            // actor. Ids already marked erased skip boss-child retention.
            if (!erasedEntities.ContainsKey(id)) RetainBossChildrenForDeath(id, actor, false);
            if ((UnityEngine.Object)actor == (UnityEngine.Object)null) deathPolicyNoActor++;
            bool isBoss = false;
            // Any exception while probing the health haver leaves isBoss false.
            try { isBoss = (UnityEngine.Object)actor != (UnityEngine.Object)null && (UnityEngine.Object)actor.healthHaver != (UnityEngine.Object)null && actor.healthHaver.IsBoss; } catch { }
            if (isBoss) bossesKilled++;
            if ((UnityEngine.Object)actor != (UnityEngine.Object)null) RecordEnemyRoomDeath(state, actor.healthHaver, isBoss);
            // Only a non-client republishes the room when a mimic dies.
            if (!IsClient && (UnityEngine.Object)actor != (UnityEngine.Object)null && actor.IsMimicEnemy && actor.ParentRoom != null)
                PublishNetworkRoom(actor.ParentRoom);
            manual = HasManualDeathShow(actor);
            EnemyDeathDescriptor d = new EnemyDeathDescriptor(); d.id = id;
            // Angle 0xFF stands for no recorded killing angle and stays when nothing was recorded
            // or no actor is known.
            d.angle = 0xFF; d.cause = 0; d.category = 0;  // presentation adjunct default
            // Flag bits: 0x01 manual death show, 0x02 native corpse published, 0x08 displacer
            // image, 0x40 override bullet-script death clip, 0x80 override dodge-roll death clip.
            d.flags = manual ? (byte)0x01 : (byte)0x00;
            if (IsDisplacerImage(state, actor)) d.flags = (byte)(d.flags | 0x08);
            d.corpsePolicy = 1;  // default when no actor instance is known
            // The angle and cause dictionaries are keyed by this GameObject instance id, not by
            // the network id; 0 marks no actor.
            int side = (UnityEngine.Object)actor != (UnityEngine.Object)null && (UnityEngine.Object)actor.gameObject != (UnityEngine.Object)null ? actor.gameObject.GetInstanceID() : 0;
            if (side != 0) NoteDeathShardOwner(side, (ushort)id);
            if (side != 0) NoteDeathDropDeathId(side, id);
            NoteEnemyVfxDying(id, actor);
            if ((UnityEngine.Object)actor != (UnityEngine.Object)null) TrackHostEnemyChildAnimator((ushort)id, actor.EnemyGuid);
            // Without an actor, the descriptor keeps corpse policy 1, variant 0 and no cause. The
            // erased entry, if any, is not consumed.
            if (side != 0) {
                byte angle;
                if (hostDeathAngles.TryGetValue(side, out angle)) { d.angle = angle; deathAnglesRecorded++; }
                else deathAnglesMissing++;
                int cause;
                if (hostDeathCauses.TryGetValue(side, out cause)) {
                    // The packed int holds the cause in the low byte and the category in the next;
                    // 0x0305 gives cause 5 and category 3.
                    d.cause = (byte)(cause & 0xFF);
                    d.category = (byte)((cause >> 8) & 0xFF);
                }
                // Both entries are removed whether or not they were found, so each recorded value
                // feeds one descriptor only.
                hostDeathAngles.Remove(side);
                hostDeathCauses.Remove(side);
                bool erase = erasedEntities.Remove(id);
                if (erase) deathPolicyEraseHits++;
                // Erased entities never ask the native corpse question; false maps to policy 0.
                bool? native = erase ? (bool?)false : CorpseExpectedNatively(actor);
                // Corpse policy follows the native lifetime decision: 2 when the native corpse
                // is expected, 0 when erased, 1 when unknown.
                if (native == true) deathPolicyCorpseAuthoritative++;
                if (native == true && (UnityEngine.Object)actor != (UnityEngine.Object)null)
                    NoteCorpseClaim((ushort)id, actor.transform.position);
                d.corpsePolicy = native == true ? (byte)2
                               : (native == false ? (byte)0 : (byte)1);
                d.causeFlags = NativeStatusFlags(actor);
                NativeDeathTint(actor, out d.tintFlags, out d.deathTint);
                if (d.tintFlags != 0) deathTintCarried++;
                if (d.causeFlags != 0) {
                    if ((d.causeFlags & 1) != 0) deathStatusFrozen++;
                    if ((d.causeFlags & 2) != 0) deathStatusBurning++;
                    if ((d.causeFlags & 4) != 0) deathStatusPoisoned++;
                }
                // Variant codes as counted below: 0 normal, 1 freeze, 2 shatter, 3 quick shatter,
                // 4 dissolve. actor is non-null throughout this block because side came from it.
                d.variant = erase ? (byte)4 : NativeDeathVariant(actor);  // erased entities dissolve
                // Bosses that play an override death clip for their bullet script are flagged
                // so the client can tell that lifecycle apart.
                HealthHaver deathHealth = actor.healthHaver;
                tk2dSpriteAnimator deathAnimator = actor.spriteAnimator;
                // Applies only to normal deaths: the current clip must be the same object as the
                // clip named by the bullet-script override.
                if (d.variant == 0 && (UnityEngine.Object)deathHealth != (UnityEngine.Object)null && deathHealth.spawnBulletScript
                    && !string.IsNullOrEmpty(deathHealth.overrideDeathAnimBulletScript) && (UnityEngine.Object)deathAnimator != (UnityEngine.Object)null
                    && deathAnimator.CurrentClip != null
                    && ReferenceEquals(deathAnimator.CurrentClip, deathAnimator.GetClipByName(deathHealth.overrideDeathAnimBulletScript)))
                    d.flags = (byte)(d.flags | 0x40);
                // Dodge-roll deaths: flag when the current clip is the override dodge-roll
                // death clip.
                if (d.variant == 0 && actor.HasOverrideDodgeRollDeath
                    && (UnityEngine.Object)deathAnimator != (UnityEngine.Object)null && deathAnimator.CurrentClip != null
                    && ReferenceEquals(deathAnimator.CurrentClip, deathAnimator.GetClipByName(actor.OverrideDodgeRollDeath)))
                    d.flags = (byte)(d.flags | 0x80);
                // Capture presentation before cleanup can touch the world.
                CaptureCorpsePresentation(actor, ref d);
                // Per-variant counters; any value other than 1 to 4 counts as normal.
                if (d.variant == 1) deathVariantFreeze++;
                else if (d.variant == 2) deathVariantShatter++;
                else if (d.variant == 3) deathVariantQuickShatter++;
                else if (d.variant == 4) deathVariantDissolve++;
                else deathVariantNormal++;
                // The corpse flag 0x02 is set only when the entity was not erased and a native
                // corpse is expected.
                if (erase) deathPublishesErased++;
                else if (native == true) {
                    deathPublishesCorpse++;
                    d.flags = (byte)(d.flags | 0x02);
                }
            }
            return d;
        }

        /// <summary>
        /// Serializes entries start..start+n-1 from their stored hostSnap fields into one packet.
        /// The header holds Magic at 0, 16 at byte 4, 0 at byte 5 (the client requires this), the
        /// record count at 6 and the sequence at 8. The size is summed the same way
        /// PackEnemySnapshotChunkCount did, so n from that method fits the buffer exactly.
        /// </summary>
        private void BroadcastEnemySnapshotChunk(List<KeyValuePair<int, EnemyState>> alive, int start, int n) {
            // One broadcast packet per bounded chunk; buffers are cached by packet size.
            int packetSize = 12;
            for (int i = 0; i < n; i++) {
                EnemyState state = alive[start + i].Value;
                packetSize += EnemySnapWire.RecordSizeFor(state.hostSnapShadow, state.hostSnapHeight, state.hostSnapGunPose, state.hostSnapBeamHold, state.hostSnapClipFps, state.hostSnapTimeScale);
            }
            // The cached buffer for this size is reused, so its previous contents are overwritten
            // by the next chunk of the same size.
            byte[] dirty = enemySnapshotBuffers[packetSize];
            if (dirty == null) enemySnapshotBuffers[packetSize] = dirty = new byte[packetSize];
            // Every chunk draws a new sequence, so enemies sent in different chunks of one tick
            // carry different sequences.
            uint snapshotSequence = NextEnemySnapSeq();
            ProjectileWire.WriteUInt32(dirty, 0, Magic);
            dirty[4] = 16; dirty[5] = 0; dirty[6] = (byte)n; dirty[7] = 0xFF;
            // Snapshot sequence number.
            ProjectileWire.WriteUInt32(dirty, 8, snapshotSequence);
            snapChunksSent++;
            int o = 12;
            // Records are written back to back; the host copy of sampleSeq is set to the sequence
            // its record was sent with.
            for (int i = 0; i < n; i++) { int index = alive[start + i].Key; EnemyState state = alive[start + i].Value; o = EnemySnapWire.WriteRecord(dirty, o, (ushort)index, state.hostSnapQuantX, state.hostSnapQuantY, state.hostSnapFlags, state.hostSnapClip, state.hostSnapFrame, state.hostSnapShadow, state.hostSnapHeight, state.hostSnapGunPose, state.hostSnapBeamHold, state.hostSnapClipFps, state.hostSnapTimeScale); state.sampleSeq = snapshotSequence; }
            BroadcastWorldPacket(dirty);
        }

        // ---- Client side ----
        static bool IsEnemySampleNewer(uint incoming, uint previous) { return unchecked((int)(incoming - previous)) > 0; }

        /// <summary>
        /// Applies a position carried by a spawn definition under the same positionSeq ordering as
        /// snapshot positions. IsEnemySampleNewer compares by signed wraparound difference, so 2 is
        /// newer than 0xFFFFFFFE, and an equal sequence is not newer. sampleSeq is left untouched,
        /// so a snapshot with the same sequence can still deliver presentation.
        /// </summary>
        private void ApplyEnemySpawnDefinitionPosition(
            EnemyState state, Vector3 position, uint sequence) {
            if (state.hasPositionSeq && !IsEnemySampleNewer(sequence, state.positionSeq)) return;
            float receivedAt = SampleArrivalTime();
            state.positionSeq = sequence;
            state.hasPositionSeq = true;
            // lastPacket below -50 is treated as no packet yet, so prev and net both take the
            // position and nothing interpolates from a stale origin.
            if (state.lastPacket < -50f) { state.prev = state.net = position; }
            else { state.prev = state.net; state.net = position; }
            state.history.Add(position.x, position.y, receivedAt, sequence);
            state.positionReceivedAt = receivedAt;
            state.lastPacket = receivedAt;
            state.lastPoseAt = Time.unscaledTime;
            state.poses++;
        }

        /// <summary>
        /// Returns false for a duplicate or older snapshot. Position and presentation are ordered
        /// separately: if a spawn definition already supplied this sequence or a newer one, the
        /// position is kept and prev is set to net so interpolation stops moving. Otherwise the
        /// sample joins history and becomes net. Presentation and lifecycle always take the sample.
        /// </summary>
        private bool ApplyEnemySnapSample(EnemyState state, EnemySample sample, float arrivalTime) {
            if (state.hasSampleSeq && !IsEnemySampleNewer(sample.seq, state.sampleSeq)) return false;
            state.sampleSeq = sample.seq; state.hasSampleSeq = true;
            state.lastPoseAt = Time.unscaledTime;
            state.poses++;
            if (!state.hasPositionSeq || IsEnemySampleNewer(sample.seq, state.positionSeq)) {
                state.positionSeq = sample.seq;
                state.hasPositionSeq = true;
                state.history.Add(sample.x, sample.y, arrivalTime, sample.seq);
                state.positionReceivedAt = arrivalTime;
                // z is set from y, matching the pending-pose path.
                if (state.lastPacket < -50f) { state.prev = new Vector3(sample.x, sample.y, sample.y); state.net = state.prev; }
                else { state.prev = state.net; state.net = new Vector3(sample.x, sample.y, sample.y); }
            } else {
                state.prev = state.net;
            }
            state.lastPacket = arrivalTime;
            // Presentation: the newest sample is authoritative across clip changes.
            state.flip = sample.flip;
            // Rewind is detected on a same-clip frame decrease and stays set while the clip stays
            // the same and both frames are known. Clip 3 frame 5 followed by clip 3 frame 2 sets
            // it; a later clip 3 frame 4 keeps it; switching to clip 4 clears it.
            state.bodyFrameRewound = state.clipIndex == sample.clip
                && state.frameIndex != 255 && sample.frame != 255
                && (state.bodyFrameRewound || sample.frame < state.frameIndex);
            state.clipIndex = sample.clip;
            state.clipFps = sample.clipFps;
            state.rootTimeScale = sample.rootTimeScale;
            state.frameIndex = sample.frame;
            state.shadowSprite = sample.shadowSprite;
            state.bodyHeight = sample.height;
            state.gunPose = sample.gunPose;
            state.beamHoldActive = sample.beamHoldActive;
            // Lifecycle truth: a host Gone sample always terminalizes; the sticky local
            // terminal wins over a later revival sample.
            state.hittable = !state.clientTerminal && sample.hittable;
            state.visible = sample.visible;
            state.gone = state.clientTerminal || sample.gone;
            state.inactive = sample.inactive;
            state.engaged = !state.clientTerminal && sample.engaged;
            state.replica.engaged = state.engaged;
            state.gunHidden = sample.gunHidden;
            state.handHidden = sample.handHidden;
            return true;
        }

        /// <summary>
        /// Called once an actor exists for id. Returns true only when the buffered pose is newer
        /// than any sample already applied; in that case it copies presentation and lifecycle,
        /// snaps the transform if the position is also newer, and refreshes presence and
        /// visibility. The pending entry is removed in every case, including a stale pose.
        /// </summary>
        private bool ApplyPendingEnemyPoseAfterSpawn(int id, EnemyState state, GameObject gameObject) {
            PendingEnemyPose pose;
            if (!pendingEnemyPoses.TryGetValue(id, out pose)) return false;
            bool appliedVisualSample = false;
            // Apply the pose buffered before the actor existed right away instead of
            // waiting for the next sample.
            if (!state.hasSampleSeq || IsEnemySampleNewer(pose.seq, state.sampleSeq)) {
                state.lastPacket = pose.receivedAt;
                state.flip = pose.flip;
                state.clipIndex = pose.clip;
                state.clipFps = pose.clipFps;
                state.rootTimeScale = pose.rootTimeScale;
                state.frameIndex = pose.frame;
                state.shadowSprite = pose.shadowSprite;
                state.bodyHeight = pose.height;
                state.gunPose = pose.gunPose;
                state.beamHoldActive = pose.beamHoldActive;
                state.gunHidden = pose.gunHidden;
                state.handHidden = pose.handHidden;
                state.hittable = !state.clientTerminal && pose.hittable;
                state.visible = pose.visible;
                state.gone = state.clientTerminal || pose.gone;
                state.inactive = pose.inactive;
                state.engaged = !state.clientTerminal && pose.engaged;
                state.replica.engaged = state.engaged;
                state.sampleSeq = pose.seq;
                state.hasSampleSeq = true;
                if (!state.hasPositionSeq || IsEnemySampleNewer(pose.seq, state.positionSeq)) {
                    // Anchor at discovery so the next frame does not snap from a stale position.
                    state.positionSeq = pose.seq;
                    state.hasPositionSeq = true;
                    state.positionReceivedAt = pose.receivedAt;
                    state.prev = state.net = pose.position;
                    state.history.Add(pose.position.x, pose.position.y, pose.receivedAt, pose.seq);
                    gameObject.transform.position = pose.position;
                } else {
                    state.prev = state.net;
                }
                // Presence and visibility are applied now rather than on the next sample.
                ApplyEnemyPresence(state);
                ApplyEnemyVisibility(state);
                appliedVisualSample = true;
            }
            pendingEnemyPoses.Remove(id);
            return appliedVisualSample;
        }

        /// <summary>
        /// Grows the pool on demand so any index below the records accepted so far is valid.
        /// </summary>
        private EnemySample GetEnemySample(int index) {
            while (enemySamplePool.Count <= index) enemySamplePool.Add(new EnemySample());
            return enemySamplePool[index];
        }

        /// <summary>
        /// Parses in two passes. First every record is read into pooled samples; an unreadable
        /// record, trailing bytes or a short header rejects the whole packet before any state
        /// changes. Records without a gun pose count as orphans and are skipped, but the rest is
        /// kept. Second, each sample goes to a tracked actor or to the pending-pose buffer and
        /// spawn queue.
        /// </summary>
        private void HandleEnemySnap(byte[] data) {
            // At least the 12-byte header is required, and byte 5 must be 0.
            if (data == null || data.Length < 12 || data[5] != 0) {
                ProfileInvalidPacket(16); snapInvalidCount++; return;
            }
            ProfileEntityRecords(data[6]);
            float arrivalTime = SampleArrivalTime();
            int n = data[6];
            // Every record in one packet shares this sequence.
            uint snapshotSequence = BitConverter.ToUInt32(data, 8);
            int queuedSpawns = 0;
            int orphanRecords = 0;
            int staleSample = 0;
            int accepted = 0;
            int o = 12;
            snapRxCount++;
            // Verbose-only: one line per 50 received snapshots.
            if (verboseLogs && snapRxCount % 50 == 1) LogBoth("snap rx #" + snapRxCount + ": n=" + n + ", tracked=" + enemyStates.Count + ", hostAck=" + !listenFailed);
            for (int i = 0; i < n; i++) {
                ushort index;
                short qx, qy;
                byte flags, clip, frame, shadow;
                float height, clipFps, rootTimeScale;
                EnemyGunPose gunPose;
                bool beamHoldActive, hasGunPose, undefined;
                if (!EnemySnapWire.TryReadRecord(data, data.Length, ref o, out index, out qx, out qy, out flags, out clip, out frame, out shadow, out height, out gunPose, out beamHoldActive, out clipFps, out rootTimeScale, out hasGunPose, out undefined)) {
                    // Unreadable records reject the whole packet.
                    if (undefined) snapUndefinedFlagCount++;
                    ProfileInvalidPacket(16); snapInvalidCount++; return;
                }
                if (!hasGunPose) { if (undefined) snapUndefinedFlagCount++; orphanRecords++; continue; }
                // Samples fill the pool in accepted order; coordinates decode as qx / 16, so 200
                // becomes 12.5.
                EnemySample sample = GetEnemySample(accepted); sample.id = index; sample.seq = snapshotSequence; sample.x = qx / 16f; sample.y = qy / 16f;
                sample.flip = (flags & 0x01) != 0; sample.hittable = (flags & 0x02) != 0; sample.visible = (flags & 0x04) != 0; sample.gone = (flags & 0x20) != 0; sample.inactive = (flags & 0x40) != 0; sample.engaged = (flags & 0x80) != 0; sample.gunHidden = (flags & 0x08) != 0; sample.handHidden = (flags & 0x10) != 0;
                sample.clip = clip; sample.frame = frame; sample.shadowSprite = shadow; sample.height = height; sample.gunPose = gunPose; sample.beamHoldActive = beamHoldActive; sample.clipFps = clipFps; sample.rootTimeScale = rootTimeScale; accepted++;
            }
            // The records must end exactly at the packet length; leftover bytes reject everything
            // parsed.
            if (o != data.Length) {
                ProfileInvalidPacket(16); snapInvalidCount++; return;
            }
            if (orphanRecords > 0) {
                ProfileInvalidPacket(16); snapInvalidCount += orphanRecords;
            }
            for (int i = 0; i < accepted; i++) {
                EnemySample sample = enemySamplePool[i];
                // Tombstoned ids are dropped silently.
                if (IsEnemyTombstoned(sample.id)) continue;
                EnemyState state;
                // A tracked state whose actor is null is treated like an unknown id and buffered.
                if (enemyStates.TryGetValue(sample.id, out state) && state.actor != null) {
                    if (!ApplyEnemySnapSample(state, sample, arrivalTime)) staleSample++;
                } else {
                    PendingEnemyPose existingPose;
                    bool hadPendingPose = pendingEnemyPoses.TryGetValue(sample.id, out existingPose);
                    bool reservedPose = true;
                    // A new id is not buffered once 4096 poses are pending, but it can still be
                    // queued for spawn below.
                    if (!hadPendingPose && pendingEnemyPoses.Count >= 4096) {
                        enemyPoseRejects++;
                        reservedPose = false;
                    }
                    // The missing-id set is cleared wholesale at 1024 entries rather than trimmed.
                    if (missingEnemyIds.Count >= 1024) {
                        missingEnemyIds.Clear();
                        enemyMissingClears++;
                    }
                    if (reservedPose) {
                        // A sample no newer than the buffered pose is stale and skips the spawn
                        // queueing below as well.
                        if (hadPendingPose && !IsEnemySampleNewer(sample.seq, existingPose.seq)) {
                            staleSample++;
                            continue;
                        }
                        // An existing pose object is overwritten in place; a new one is allocated
                        // only for a first-seen id.
                        PendingEnemyPose pose = hadPendingPose ? existingPose : new PendingEnemyPose();
                        pose.position = new Vector3(sample.x, sample.y, sample.y);
                        pose.receivedAt = arrivalTime;
                        pose.seq = sample.seq;
                        pose.flip = sample.flip;
                        pose.clip = sample.clip;
                        pose.clipFps = sample.clipFps;
                        pose.rootTimeScale = sample.rootTimeScale;
                        pose.frame = sample.frame;
                        pose.shadowSprite = sample.shadowSprite;
                        pose.height = sample.height;
                        pose.gunPose = sample.gunPose;
                        pose.beamHoldActive = sample.beamHoldActive;
                        pose.gunHidden = sample.gunHidden;
                        pose.handHidden = sample.handHidden;
                        pose.hittable = sample.hittable;
                        pose.visible = sample.visible;
                        pose.gone = sample.gone;
                        pose.inactive = sample.inactive;
                        pose.engaged = sample.engaged;
                        if (hadPendingPose) ProfileMergedSample();
                        pendingEnemyPoses[sample.id] = pose;
                    }
                    // Each record whose id has no pending spawn counts toward queuedSpawns and is
                    // added to the missing set.
                    if (!pendingEnemySpawns.ContainsKey(sample.id)) { queuedSpawns++; missingEnemyIds.Add(sample.id); }
                }
            }
            if (staleSample > 0) {
                ProfileStaleSample(staleSample);
                enemyStaleRejects += staleSample; }
            // Logged on the first warning and then on every 50th.
            if (queuedSpawns > 0) { unseenSnapWarnings++; if (unseenSnapWarnings == 1 || unseenSnapWarnings % 50 == 0) LogBoth("snap: " + queuedSpawns + "/" + n + " unknown ids, warnings=" + unseenSnapWarnings); }
        }

        // Apply authoritative death before IsGone/Die can touch the host or any replica pool
        private void ApplyEnemyTerminal(EnemyState state, long terminalStarted) {
            // Repeated calls are harmless: state flags are forced terminal even without an actor,
            // then the actor is marked gone and its rigidbody stops colliding, moving and
            // updating. Timing runs only on the first call and only when terminalStarted is
            // nonzero; Stopwatch ticks become milliseconds as ticks × 1000 / Frequency.
            if (state == null) return;
            bool first = !state.clientTerminal;
            state.clientTerminal = true;
            state.hittable = false; state.gone = true; state.engaged = false;
            if (state.replica != null) state.replica.engaged = false;
            AIActor actor = state.actor;
            if (actor == null) return;
            ((GameActor)actor).IsGone = true;
            SpeculativeRigidbody body = ((BraveBehaviour)actor).specRigidbody;
            if (body == null) return;
            body.CollideWithOthers = false; body.CollideWithTileMap = false; body.Velocity = Vector2.zero;
            ((Behaviour)body).enabled = false;
            // First terminal only: measure the terminal-to-disable window.
            if (!first || terminalStarted == 0) return;
            terminalToCollisionOffMs = (float)((Stopwatch.GetTimestamp() - terminalStarted) * 1000.0 / Stopwatch.Frequency);
            if (terminalToCollisionOffMs > terminalToCollisionOffMaxMs) terminalToCollisionOffMaxMs = terminalToCollisionOffMs;
        }
    }
}
