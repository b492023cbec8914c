/*
 * Replicates projectiles over the network. The sender packs up to 22 fixed 52-byte projectile
 * records behind a 16-byte header into reused buffers and broadcasts them. The receiver validates
 * each packet, maps its source timestamp to local time, and merges every record into pending,
 * prepared or live replica state keyed by projectile id. Each frame, TickRemoteProjectiles first
 * tries to turn pending records into real projectiles by resolving a prefab, then drives every
 * live replica toward a position sampled from its motion history by setting its rigidbody
 * velocity. Records carry a packet-wide sequence so stale or duplicate samples are ignored, and
 * removed ids act as tombstones that block late records.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Starvation threshold for the diagnostic pass: a replica whose newest motion sample
        /// trails replicaPresentationTime by more than this is counted as starved.
        /// </summary>
        private const float ReceiveSoftSeconds = 0.002f;

        /// <summary>
        /// Diagnostic counters fed by the source-offset classifier and clock handling in
        /// HandleProjectileSnapshot; net gaps are proof 1 and source stalls are proof 2.
        /// </summary>
        private long sourceClockNetGaps;
        private long sourceClockSourceStalls;
        private long sourceClockAnomalies;
        private long sourceClockRelocations;
        /// <summary>
        /// Counts records skipped because their id is in removedProjectileIds; the late-create pair
        /// counts records for ids in lateCreateProjectileIds and how many of those later became
        /// real projectiles.
        /// </summary>
        private long projectileTombstoneSkips;
        private long projectileLateCreateAttempted;
        private long projectileLateCreateRecovered;
        /// <summary>
        /// Reentrancy guard for TickRemoteProjectiles; it is set just before the try and cleared in
        /// its finally, so an exception cannot leave the tick disabled.
        /// </summary>
        private bool remoteProjectileTickActive;
        /// <summary>
        /// Cached delegate for ComparePendingProjectiles, created on first use so the per-tick sort
        /// reuses one instance instead of converting the method group again.
        /// </summary>
        private Comparison<uint> pendingProjectileOrder;
        private long projectileSnapshotsReceived;
        /// <summary>
        /// Maps sender millisecond timestamps to local time. Its Recalibrations count is copied
        /// into each sample, so a later recalibration can be detected and that sample's history
        /// reset.
        /// </summary>
        private SourceOffsetEstimator projectileSourceOffset;
        private long projectileSnapshotShapeRejected;
        /// <summary>
        /// Switches read by the tick and snapshot code: legacyReplicaClock makes the clock Align
        /// instead of Advance, replicaStarveDiag enables starvation counting, and replicaJumpCap
        /// clamps per-frame corrections.
        /// </summary>
        internal static readonly bool legacyReplicaClock;
        internal static readonly bool replicaStarveDiag;
        internal static readonly bool replicaJumpCap;
        /// <summary>
        /// Mirrors ownerResourceKeys.Count after each insert in ResolveResourceKey.
        /// </summary>
        private long ownerResourceIndexSize;
        /// <summary>
        /// Outcomes of the pending loop: retries when no prefab resolved yet but the policy keeps
        /// waiting, and drops for a missing template or pending overflow.
        /// </summary>
        private long pendingProjectileTemplateRetries;
        private long pendingProjectileTemplateDrops;
        private long pendingProjectileOverflowDrops;
        /// <summary>
        /// When set, replicas are moved by writing the transform directly and their rigidbody
        /// velocity is left untouched.
        /// </summary>
        internal static readonly bool visualOnlyReplicas;
        /// <summary>
        /// Per-tick scratch lists, filled during TickRemoteProjectiles and always cleared in its
        /// finally block so they start empty on the next tick.
        /// </summary>
        private readonly List<uint> scratchPendingProjectileIds = new List<uint>();
        private readonly List<uint> scratchExpiredProjectileIds = new List<uint>();
        private readonly List<NetworkProjectile> scratchRemoteProjectileStates = new List<NetworkProjectile>();
        /// <summary>
        /// Unpacked send buffers indexed by record count, so index 22 holds a 16 + 22 * 52 = 1160
        /// byte packet; each count's buffer is allocated lazily and overwritten by every later
        /// chunk of that size.
        /// </summary>
        private readonly byte[][] projectileChunks = new byte[23][];
        /// <summary>
        /// Packed send buffers indexed by packed length / 4; sized from the largest unpacked chunk,
        /// 1160 / 4 + 1 = 291 slots, covering index 290.
        /// </summary>
        private readonly byte[][] packedProjectileChunks = new byte[(16 + 22 * 52) / 4 + 1][];
        /// <summary>
        /// Enemy prefabs by guid, filled only by successful lookups in ResolveEnemyTemplate.
        /// </summary>
        private readonly Dictionary<string, AIActor> enemyTemplateCache = new Dictionary<string, AIActor>();

        /// <summary>
        /// Per-frame replica update: pending records become projectiles when their prefab resolves,
        /// then each live replica is steered toward its sampled target. Expired replicas are
        /// destroyed only after the loop.
        /// </summary>
        private void TickRemoteProjectiles()
        {
            // Meduzi visuals are ticked before the guard, so they advance even when dummies cannot
            // be created or the tick is already running.
            TickMeduziProjectileVisuals();
            if (!CanCreateEnemyDummies() || remoteProjectileTickActive) return;
            remoteProjectileTickActive = true;
            try
            {
                TickBirthGroups();
                // Ids are copied out because the loop below removes entries from
                // pendingProjectiles.
                scratchPendingProjectileIds.AddRange(pendingProjectiles.Keys);
                if (scratchPendingProjectileIds.Count > 1)
                {
                    if (pendingProjectileOrder == null) pendingProjectileOrder = ComparePendingProjectiles;
                    scratchPendingProjectileIds.Sort(pendingProjectileOrder);
                }

                // Excludes records the birth group ledger holds in pending, floors the result at
                // zero, and passes it to PendingProjectilePolicy.Decide for every record this
                // tick.
                int pendingVisualSlots = pendingProjectiles.Count - birthGroupLedger.HeldInPendingCount;
                if (pendingVisualSlots < 0) pendingVisualSlots = 0;
                // At most 512 records are examined per tick; records in a birth group or already
                // prepared are skipped without counting toward that cap.
                for (int i = 0, examined = 0; i < scratchPendingProjectileIds.Count && examined < 512; i++)
                {
                    NetworkProjectile state;
                    if (!pendingProjectiles.TryGetValue(scratchPendingProjectileIds[i], out state) ||
                        state.birthGroupKey != 0 || preparedProjectiles.ContainsKey(state.id)) continue;
                    examined++;
                    // A pending record whose accumulated silence exceeds 2 is discarded and its
                    // object returned to the client pool.
                    if (state.AdvanceSilence(BraveTime.DeltaTime, Time.frameCount) > 2f)
                    {
                        pendingProjectiles.Remove(state.id);
                        ReturnClientNetworkProjectile(state);
                        continue;
                    }

                    EnemyState owner;
                    enemyStates.TryGetValue(state.owner, out owner);
                    // Resolution first uses the live owner. If that fails and the owner has an
                    // actor, it retries with no owner, which for kind 0 falls back to the cached
                    // enemy template by guid.
                    bool resolved = ResolveProjectilePrefab(state, owner) != null;
                    if (!resolved && owner != null && owner.actor != null)
                        resolved = ResolveProjectilePrefab(state, null) != null;
                    // The policy weighs whether a prefab resolved, how long ago the record first
                    // arrived, and the slot count.
                    PendingProjectilePolicy.Decision action = PendingProjectilePolicy.Decide(
                        resolved,
                        Time.unscaledTime - state.receivedAt,
                        pendingVisualSlots);
                    if (action == PendingProjectilePolicy.Decision.DropTemplateMissing)
                    {
                        pendingProjectiles.Remove(state.id);
                        pendingProjectileTemplateDrops++;
                        // A missing template is reported against the enemy id for ordinary owners;
                        // trap owners only bump the trap index miss count.
                        if (!IsTrapOwner(state.owner)) missingEnemyIds.Add(state.owner);
                        else trapBulletIndexMisses++;
                        ReturnClientNetworkProjectile(state);
                        continue;
                    }

                    if (action == PendingProjectilePolicy.Decision.DropOverflow)
                    {
                        pendingProjectiles.Remove(state.id);
                        pendingProjectileOverflowDrops++;
                        ReturnClientNetworkProjectile(state);
                        continue;
                    }
                    // Unresolved records that the policy keeps stay pending and are tried again
                    // next tick.
                    if (!resolved) { pendingProjectileTemplateRetries++; continue; }
                    // A record leaves pending only when creation succeeds, so a failed create
                    // keeps it for retry; if its id was a late-create, the recovery is counted.
                    if (CreateRemoteProjectile(state))
                    {
                        pendingProjectiles.Remove(state.id);
                        if (lateCreateProjectileIds.Remove(state.id)) projectileLateCreateRecovered++;
                    }
                }

                // Live states are copied to a list so the loop walks a stable set even if
                // remoteProjectiles changes; each entry is checked against the dictionary again
                // before use.
                foreach (NetworkProjectile state in remoteProjectiles.Values)
                {
                    scratchRemoteProjectileStates.Add(state);
                }
                float deltaTime = BraveTime.DeltaTime;
                int starved = 0;
                float worst = 0f;
                for (int stateIndex = 0; stateIndex < scratchRemoteProjectileStates.Count; stateIndex++)
                {
                    NetworkProjectile state = scratchRemoteProjectileStates[stateIndex];
                    NetworkProjectile current;
                    // Skips states removed, or replaced under the same id, since the copy was
                    // taken.
                    if (!remoteProjectiles.TryGetValue(state.id, out current) ||
                        !ReferenceEquals(current, state)) continue;
                    // Expiry happens when there is no projectile object, when there is no motion
                    // history and silence is above 2, or when silence is above 10 regardless of
                    // history. Removal waits until after the loop.
                    float newestSilence = state.AdvanceSilence(deltaTime, Time.frameCount);
                    if (state.projectile == null
                        || (state.motion.Count < 1 && newestSilence > 2f)
                        || newestSilence > 10f)
                    {
                        scratchExpiredProjectileIds.Add(state.id);
                        continue;
                    }

                    // Presentation can destroy the projectile or replace the state, so the
                    // reference and the dictionary entry are checked again before moving it.
                    ApplyProjectileVisual(state);
                    Projectile projectile = state.projectile;
                    TickRemoteProjectilePresentation(projectile, deltaTime);
                    if (projectile == null) continue;
                    if (!remoteProjectiles.TryGetValue(state.id, out current) ||
                        !ReferenceEquals(current, state)) continue;
                    // A same-frame receive has not yet been simulated once.
                    if (state.committedFrame == Time.frameCount) continue;
                    if (replicaStarveDiag)
                    {
                        // Lag of the newest sample behind the presentation time, or zero with no
                        // sample; anything over ReceiveSoftSeconds counts as starved, and the
                        // largest lag is kept for ReplicaStarveObserve.
                        float behind = state.motion.NewestTime < 0f
                            ? 0f
                            : replicaPresentationTime - state.motion.NewestTime;
                        if (behind > ReceiveSoftSeconds) { starved++; if (behind > worst) worst = behind; }
                        // Coalesced arrival counts are moved into the shared total and reset, so
                        // each is counted once.
                        if (state.motion.coalescedArrivals != 0)
                        {
                            replicaStarveCoalesced += state.motion.coalescedArrivals;
                            state.motion.coalescedArrivals = 0;
                        }
                    }
                    byte clockMode = 2;
                    Vector2 targetPosition;
                    float sampledTime;
                    float sampledLeadMs;
                    // The source clock targets local time minus 0.055, either snapping there with
                    // Align or stepping with unscaled delta, which is passed as zero while game
                    // delta is zero. The sampled target and mode are then counted and traced. The
                    // legacy path samples history at replicaPresentationTime and falls back to the
                    // last received position.
                    if (!SourceClock.Legacy && state.motion.Count > 0)
                    {
                        if (legacyReplicaClock)
                            state.clock.Align(Time.unscaledTime - 0.055f);
                        else
                            state.clock.Advance(
                                Time.unscaledTime - 0.055f,
                                deltaTime > 0f ? Time.unscaledDeltaTime : 0f,
                                Time.frameCount);

                        clockMode = state.clock.SampleTarget(
                            state.motion, 0.5f,
                            state.velocity.x, state.velocity.y,
                            out targetPosition.x, out targetPosition.y,
                            out sampledLeadMs);
                        SourceClockCountMode(clockMode);
                        SourceClockTraceRecord(
                            0, state.owner, state.id, state.sourceMillis,
                            state.lastPacket, state.clock.DisplayTime, clockMode, state.flags);
                    }
                    else if (state.motion.TrySample(replicaPresentationTime,
                        out targetPosition.x, out targetPosition.y, out sampledTime))
                        ;
                    else targetPosition = state.position;
                    // Writes the target into the transform while keeping its z, clears the
                    // pending-sample flags, and skips the jump cap, smoothing and velocity steps.
                    if (visualOnlyReplicas)
                    {
                        Vector3 visualPosition = projectile.transform.position;
                        visualPosition.x = targetPosition.x;
                        visualPosition.y = targetPosition.y;
                        projectile.transform.position = visualPosition;
                        state.clientSnapped = false;
                        state.clientHasPendingSample = false;
                        continue;
                    }
                    if (!SourceClock.Legacy)
                    {
                        // A relocation frame skips clamping once so the replica can jump to the
                        // relocated position; otherwise the clock limits the per-frame correction.
                        if (state.relocateFrame) state.relocateFrame = false;
                        else if (replicaJumpCap)
                        {
                            float x = targetPosition.x, y = targetPosition.y;
                            state.clock.ClampCorrection(
                                ref x, ref y,
                                projectile.transform.position.x,
                                projectile.transform.position.y,
                                state.motion.RecentSpeed(),
                                deltaTime > 0f ? Time.unscaledDeltaTime : 0f,
                                state.velocity.magnitude);
                            targetPosition.x = x;
                            targetPosition.y = y;
                        }
                    }
                    else if (replicaJumpCap && state.motion.Count >= 3)
                    {
                        // The legacy cap limits the step to twice the distance recent speed covers
                        // in one frame, with a minimum of 0.02. For example, speed 10 and delta
                        // 0.016 give 0.32, so a target 1 unit away is pulled in to 0.32 along the
                        // same direction. The negated comparison also turns NaN into 0.02.
                        Vector2 drawn = projectile.transform.position;
                        float recentSpeed = state.motion.RecentSpeed();
                        float maxJump = recentSpeed * deltaTime * 2f;
                        if (!(maxJump > 0.02f)) maxJump = 0.02f;
                        Vector2 offset = targetPosition - drawn;
                        float distance = offset.magnitude;
                        if (distance > maxJump)
                            targetPosition = drawn + offset * (maxJump / distance);
                    }

                    // Drawn position before this frame's velocity is applied; both smoothing and
                    // the velocity below measure from it.
                    Vector2 current2 = projectile.transform.position;
                    if (IsFinite(deltaTime) && deltaTime > 0.0001f)
                    {
                        float corrected = SourceClock.Legacy
                            ? replicaPresentationTime : state.clock.DisplayTime;
                        // The drawn position is extrapolated by the smoothed velocity. A squared
                        // gap above 0.0016 (0.04 units) and below PlayerBurnBurstBaseMagnitude is
                        // handed to DrawSmoothing.Corrected.
                        Vector2 projected = current2 + state.clientSmoothVel * deltaTime;
                        float correction = (projected - targetPosition).sqrMagnitude;
                        // A pending sample from a snapshot becomes visible once the display time
                        // reaches its mapped source time; then its snapped and pending flags clear
                        // whether or not a correction was drawn.
                        bool pendingSampleVisible = state.clientHasPendingSample &&
                            corrected >= state.clientPendingSampleTime;
                        if (correction > 0.0016f && correction < PlayerBurnBurstBaseMagnitude)
                        {
                            DrawSmoothing.Corrected(
                                projectile, projected, targetPosition);
                            if (pendingSampleVisible)
                            {
                                state.clientHasPendingSample = false;
                                state.clientSnapped = false;
                            }
                        }
                        else if (pendingSampleVisible)
                        {
                            state.clientHasPendingSample = false;
                            state.clientSnapped = false;
                        }
                    }

                    if (IsFinite(deltaTime) && deltaTime > 0f)
                    {
                        // Velocity is chosen so one step of deltaTime lands on the target, and the
                        // smoothed velocity moves halfway to it. For example, current (0,0),
                        // target (0.1,0) and delta 0.02 give (5,0), and a smoothed (3,0) becomes
                        // (4,0).
                        Vector2 target = (targetPosition - current2) / deltaTime;
                        projectile.specRigidbody.Velocity = target;
                        state.clientSmoothVel = Vector2.Lerp(state.clientSmoothVel, target, 0.5f);
                    }
                    else projectile.specRigidbody.Velocity = Vector2.zero;
                }
                if (replicaStarveDiag) ReplicaStarveObserve(starved, worst);
                // Deferred removal.
                foreach (uint id in scratchExpiredProjectileIds) DestroyRemoteProjectile(id, false, 0);
            }
            finally
            {
                scratchPendingProjectileIds.Clear();
                scratchExpiredProjectileIds.Clear();
                scratchRemoteProjectileStates.Clear();
                remoteProjectileTickActive = false;
            }
        }

        /// <summary>
        /// Fills the scratch buffer for count records with the header (magic, byte 48 at offset 4,
        /// revision, count, a zero byte, next sequence, source time) and stamps each state's
        /// sourceMillis. It sends the packed form when the packer reports a nonzero length, and the
        /// unpacked buffer otherwise.
        /// </summary>
        private void BroadcastProjectileChunk(List<NetworkProjectile> states, int start, int count, uint sourceMillis)
        {
            byte[] packet = ProjectileChunkScratch(count);
            ProjectileWire.WriteUInt32(packet, 0, Magic);
            packet[4] = 48;
            packet[5] = WireRevision;
            packet[6] = (byte)count;
            packet[7] = 0;
            // Every chunk takes the next sequence number; receivers compare it per projectile to
            // drop stale records.
            ProjectileWire.WriteUInt32(packet, 8, ++projectileSequence);
            ProjectileWire.WriteUInt32(packet, 12, sourceMillis);
            for (int i = 0; i < count; i++)
            {
                NetworkProjectile state = states[start + i];
                state.sourceMillis = sourceMillis;
                WriteProjectileRecord(packet, 16 + i * 52, state);
            }
            int payload;
            int packedLength = ProjectileWire.GetPackedRecordsLength(packet, 16, out payload);
            if (packedLength != 0)
            {
                int packedSlots = packedLength / 4;
                // Packed buffers are cached by length / 4 and rewritten in place on each use.
                byte[] packed = packedProjectileChunks[packedSlots];
                if (packed == null) packedProjectileChunks[packedSlots] = packed = new byte[packedLength];
                ProjectileWire.PackRecordsInto(packet, 16, payload, packed, 0);
                packet = packed;
            }
            BroadcastProjectilePacket(packet);
        }

        /// <summary>
        /// On the host, while gunSoulReset's world is started and its phase is below 3, the packet
        /// is cloned so the bytes passed on are not the shared scratch buffer that the next chunk
        /// rewrites.
        /// </summary>
        private bool BroadcastProjectilePacket(byte[] packet)
        {
            if (!IsClient && gunSoulReset != null && gunSoulReset.worldStarted &&
                gunSoulReset.frame.phase < 3)
                packet = (byte[])packet.Clone();
            return BroadcastWorldPacket(packet);
        }

        /// <summary>
        /// Returns the reused buffer for count records, allocating 16 + count * 52 bytes on first
        /// use; count must be 0 to 22 to fit the array.
        /// </summary>
        private byte[] ProjectileChunkScratch(int count)
        {
            byte[] packet = projectileChunks[count];
            if (packet == null)
                projectileChunks[count] = packet = new byte[16 + count * 52];
            return packet;
        }

        /// <summary>
        /// Writes one 52-byte record at offset in the exact order and widths
        /// HandleProjectileSnapshot reads; owner is truncated to 16 bits.
        /// </summary>
        private void WriteProjectileRecord(byte[] packet, int offset, NetworkProjectile state)
        {
            ProjectileWire.WriteUInt32(packet, offset, state.id);
            ProjectileWire.WriteUInt16(packet, offset + 4, (ushort)state.owner);
            packet[offset + 6] = state.kind;
            packet[offset + 7] = state.flags;
            ProjectileWire.WriteUInt16(packet, offset + 8, state.template);
            packet[offset + 10] = state.module;
            packet[offset + 11] = state.variant;
            ProjectileWire.WriteSingle(packet, offset + 12, state.position.x);
            ProjectileWire.WriteSingle(packet, offset + 16, state.position.y);
            ProjectileWire.WriteSingle(packet, offset + 20, state.velocity.x);
            ProjectileWire.WriteSingle(packet, offset + 24, state.velocity.y);
            ProjectileWire.WriteSingle(packet, offset + 28, state.damage);
            ProjectileWire.WriteUInt32(packet, offset + 32, (uint)state.damageTypes);
            ProjectileWire.WriteUInt16(packet, offset + 36, state.spriteId);
            // Angle is wrapped into [0, 360) and scaled to 16 bits; 90 degrees gives 16383.75,
            // stored as 16383, which reads back as about 89.995.
            ProjectileWire.WriteUInt16(packet, offset + 38, (ushort)(Mathf.Repeat(state.angle, 360f) * 65535f / 360f));
            ProjectileWire.WriteSingle(packet, offset + 40, state.scale.x);
            ProjectileWire.WriteSingle(packet, offset + 44, state.scale.y);
            ProjectileWire.WriteSingle(packet, offset + 48, state.stoppingTrailLifetime);
        }

        /// <summary>
        /// For example, incoming 2 against previous 0xFFFFFFFF differs by 3 and counts as newer;
        /// equal sequences are not newer, so duplicate records are dropped.
        /// </summary>
        private static bool IsProjectileSampleNewer(uint incoming, uint previous)
        {
            // Wrap-safe.
            return unchecked((int)(incoming - previous)) > 0;
        }

        /// <summary>
        /// Checks the packet shape, treats a zero-record packet as a birth group seal, and maps the
        /// source time to local time. It then merges each valid record into the pending, prepared
        /// or live dictionaries, creating or renting a state for unseen ids.
        /// </summary>
        private void HandleProjectileSnapshot(byte[] packet)
        {
            // Rejected unless count is at most 22, the revision matches, byte 7 is zero and the
            // length is exactly 16 + count * 52, so every record read below stays in bounds.
            if (packet == null || packet[6] > 22 || packet[5] != WireRevision ||
                packet[7] != 0 || packet.Length != 16 + packet[6] * 52)
            {
                projectileSnapshotShapeRejected++;
                return;
            }
            if (packet[6] == 0)
            {
                HandleBirthGroupSeal(packet);
                return;
            }
            ProfileEntityRecords(packet[6]);

            uint sequence = BitConverter.ToUInt32(packet, 8);
            uint sourceMillis = BitConverter.ToUInt32(packet, 12);
            float arrival = SampleArrivalTime();
            float sourceClientTime = arrival;
            // With the source clock active, an observation the offset estimator refuses drops the
            // whole packet; otherwise samples are timed at the mapped source time instead of
            // arrival.
            if (!SourceClock.Legacy)
            {
                if (!projectileSourceOffset.Observe(sourceMillis, arrival, sequence))
                {
                    sourceClockAnomalies++;
                    return;
                }
                sourceClientTime = projectileSourceOffset.Map(sourceMillis);
                byte proof = projectileSourceOffset.Classify(sourceMillis, arrival);
                if (proof == 1) sourceClockNetGaps++;
                else if (proof == 2) sourceClockSourceStalls++;
            }
            projectileSnapshotsReceived++;
            PruneLateCreateProjectiles();
            for (int i = 0; i < packet[6]; i++)
            {
                int offset = 16 + i * 52;
                uint id = BitConverter.ToUInt32(packet, offset);
                // Tombstoned ids are skipped before parsing, so a late record cannot recreate a
                // destroyed projectile.
                if (removedProjectileIds.Contains(id))
                {
                    projectileTombstoneSkips++;
                    continue;
                }
                if (lateCreateProjectileIds.ContainsKey(id)) projectileLateCreateAttempted++;
                ushort owner = BitConverter.ToUInt16(packet, offset + 4);
                byte kind = packet[offset + 6];
                byte flags = packet[offset + 7];
                ushort template = BitConverter.ToUInt16(packet, offset + 8);
                byte module = packet[offset + 10];
                byte variant = packet[offset + 11];
                // Replica z is fixed at -1 rather than read from the record.
                Vector3 pos = new Vector3(BitConverter.ToSingle(packet, offset + 12),
                                          BitConverter.ToSingle(packet, offset + 16), -1f);
                Vector2 vel = new Vector2(BitConverter.ToSingle(packet, offset + 20),
                                          BitConverter.ToSingle(packet, offset + 24));
                float damage = BitConverter.ToSingle(packet, offset + 28);
                CoreDamageTypes damageTypes = (CoreDamageTypes)BitConverter.ToInt32(packet, offset + 32);
                ushort sprite = BitConverter.ToUInt16(packet, offset + 36);
                float angle = BitConverter.ToUInt16(packet, offset + 38) * 360f / 65535f;
                Vector2 scale = new Vector2(BitConverter.ToSingle(packet, offset + 40),
                                            BitConverter.ToSingle(packet, offset + 44));
                float stoppingTrailLifetime = BitConverter.ToSingle(packet, offset + 48);
                // Id 0 is never accepted, and kinds above 3 are accepted only as kind 4 from a
                // trap owner. Negative damage or trail lifetime, or any non-finite position,
                // velocity, damage, scale or lifetime, drops the record.
                if (id == 0) continue;
                if (kind > 3 &&
                    !(IsTrapOwner(owner) && kind == 4)) continue;
                if (damage < 0f || !IsFinite(pos.x) || !IsFinite(pos.y) || !IsFinite(vel.x) || !IsFinite(vel.y)
                    || !IsFinite(damage) || !IsFinite(scale.x) || !IsFinite(scale.y) || !IsFinite(stoppingTrailLifetime))
                    continue;
                if (stoppingTrailLifetime < 0f) continue;

                NetworkProjectile state;
                // Looks up an id in live, then pending, then prepared state; a known id only takes
                // a record with a strictly newer packet sequence.
                bool existing = remoteProjectiles.TryGetValue(id, out state)
                    || pendingProjectiles.TryGetValue(id, out state)
                    || preparedProjectiles.TryGetValue(id, out state);
                if (existing && !IsProjectileSampleNewer(sequence, state.sequence)) continue;

                // New ids come from the client pool on clients and are allocated on the host;
                // receivedAt and the recalibration count are set only at creation.
                NetworkProjectile sample = existing
                    ? state
                    : (IsClient ? RentClientNetworkProjectile() : new NetworkProjectile());
                if (!existing)
                {
                    sample.receivedAt = Time.unscaledTime;
                    sample.clockCalibration = projectileSourceOffset.Recalibrations;
                }
                if (!SourceClock.Legacy)
                {
                    bool hasIdentity = (flags & 128) != 0;
                    // A state's first sample seeds its clock, and a recalibration since its last
                    // sample clears its motion history and realigns the clock. Flag bit 128
                    // relocates the clock and marks one frame to skip jump clamping. Other
                    // non-first samples that land too far in the future are dropped as anomalies.
                    bool admittedFirstSample = !sample.clock.Seeded;
                    if (admittedFirstSample)
                        sample.clock.Seed(SourceClock.InitialDisplayTime(
                            replicaPresentationTime, Time.unscaledTime));
                    if (sample.clockCalibration != projectileSourceOffset.Recalibrations)
                    {
                        sample.clockCalibration = projectileSourceOffset.Recalibrations;
                        sample.motion = default(ProjectileMotionHistory);
                        sample.clock.Align(Time.unscaledTime - 0.055f);
                    }
                    if (hasIdentity)
                    {
                        sample.clock.Relocate(Time.unscaledTime - 0.055f);
                        sample.relocateFrame = true;
                        sourceClockRelocations++;
                    }
                    else if (!admittedFirstSample)
                    {
                        if (SourceClock.IsFutureSampleAnomaly(
                            sourceClientTime, sample.clock.DisplayTime, arrival))
                        {
                            sample.clock.Anomaly();
                            sourceClockAnomalies++;
                            continue;
                        }
                    }
                }

                sample.id = id;
                sample.owner = owner;
                sample.kind = kind;
                sample.flags = flags;
                sample.template = template;
                sample.module = module;
                sample.variant = variant;
                sample.position = pos;
                sample.velocity = vel;
                sample.damage = damage;
                sample.damageTypes = damageTypes;
                sample.spriteId = sprite;
                sample.angle = angle;
                sample.scale = scale;
                sample.stoppingTrailLifetime = stoppingTrailLifetime;
                sample.sequence = sequence;
                sample.sourceMillis = sourceMillis;
                sample.lastPacket = arrival;
                sample.silence = 0f;
                // Existing replicas with a live projectile get a pending sample at its mapped
                // time, which the tick clears once the display clock reaches it.
                if (existing && sample.projectile != null)
                {
                    sample.clientSnapped = true;
                    sample.clientPendingSampleTime = sourceClientTime;
                    sample.clientHasPendingSample = true;
                }
                sample.motion.Add(pos.x, pos.y, pos.z, sourceClientTime, sequence, vel.x, vel.y);
                // Only new ids are offered to the birth group ledger; a Claim or Candidate keys
                // the state by its sourceMillis, which keeps it out of the tick's pending loop.
                if (!existing)
                {
                    BirthGroupLedger.MemberAction action = birthGroupLedger.NoteMember(
                        sourceMillis, id, sample.lastPacket);
                    if (action == BirthGroupLedger.MemberAction.Claim ||
                        action == BirthGroupLedger.MemberAction.Candidate)
                    {
                        sample.birthGroupKey = sourceMillis;
                        BirthGroupTraceRecord(2, id, sourceMillis, 0, 0, 0);
                    }
                    else sample.birthGroupKey = 0;
                }
                // States with no projectile object stay pending. Those with one go live, unless
                // they are in preparedProjectiles, where they are updated in place.
                if (sample.projectile == null) pendingProjectiles[id] = sample;
                else if (!preparedProjectiles.ContainsKey(id))
                    remoteProjectiles[id] = sample;
            }
        }

        /// <summary>
        /// Looks up the enemy guid for an owner id, first from live enemy state, then from the
        /// retained dead-enemy record; returns null when neither has one.
        /// </summary>
        private string ResourceGuidFor(int ownerId)
        {
            EnemyState owner;
            if (enemyStates.TryGetValue(ownerId, out owner) && !string.IsNullOrEmpty(owner.guid))
                return owner.guid;
            string retained = DeadEnemyGuid(ownerId);
            if (!string.IsNullOrEmpty(retained)) return retained;
            return null;
        }

        /// <summary>
        /// Builds the resource key for a record and caches it per owner id. It returns false for
        /// trap kinds 3 and 4, which resolve elsewhere, and for kind 0 with no known guid; only
        /// kind 0 puts the guid into the key.
        /// </summary>
        private bool ResolveResourceKey(NetworkProjectile state, out ProjectileResourceKey key)
        {
            if (IsTrapOwner(state.owner))
            {
                if (state.kind == 4 ||
                    state.kind == 3)
                {
                    key = default(ProjectileResourceKey);
                    return false;
                }
            }
            string owner = null;
            if (state.kind == 0) owner = ResourceGuidFor(state.owner);
            ProjectileResourceKey requested = new ProjectileResourceKey(owner, state.template,
                                                                        state.kind, state.module, state.variant);
            ProjectileResourceKey cached;
            if (ownerResourceKeys.TryGetValue(state.owner, out cached) && cached.Equals(requested))
            {
                key = cached;
                return true;
            }
            if (state.kind == 0 && string.IsNullOrEmpty(owner))
            {
                key = requested;
                return false;
            }
            // At 2048 cached owners, a new owner first evicts the first 64 keys the dictionary
            // enumerates; keys are collected before removal because the dictionary cannot change
            // during enumeration.
            if (ownerResourceKeys.Count >= 2048 && !ownerResourceKeys.ContainsKey(state.owner))
            {
                List<int> stale = new List<int>();
                foreach (int key2 in ownerResourceKeys.Keys)
                {
                    stale.Add(key2);
                    if (stale.Count >= 64) break;
                }
                foreach (int staleKey in stale) ownerResourceKeys.Remove(staleKey);
            }
            ownerResourceKeys[state.owner] = requested;
            ownerResourceIndexSize = ownerResourceKeys.Count;
            key = requested;
            return true;
        }

        /// <summary>
        /// Tries sources in this order: the trap kind 4 and kind 3 special cases, then the cached
        /// template for a complete key, then the trap bullet index (retried once when
        /// EnsureTrapBulletIndex reports a rebuild). After that it uses the bullet bank for kind 0,
        /// then ResolveBeholsterProjectilePrefab for kind 3, and otherwise the player shot.
        /// </summary>
        private Projectile ResolveProjectilePrefab(NetworkProjectile state, EnemyState owner)
        {
            if (IsTrapOwner(state.owner) && state.kind == 4)
                return ResolveRoomChallengeProjectile(state);
            if (IsTrapOwner(state.owner) && state.kind == 3)
                return ResolveForgeHammerProjectilePrefab(state);
            ProjectileResourceKey key;
            bool complete = ResolveResourceKey(state, out key);
            Projectile cached;
            if (complete && enemyBulletTemplates.TryGetValue(key, out cached) && cached != null) return cached;
            if (IsTrapOwner(state.owner))
            {
                Projectile indexed = LookupTrapBulletPrefab(state);
                if (indexed == null && EnsureTrapBulletIndex()) indexed = LookupTrapBulletPrefab(state);
                if (indexed == null) trapBulletIndexMisses++;
                return indexed;
            }
            // Uses the bank entry at template from the live owner's actor or the cached enemy
            // template. An out-of-range index gives null, and an entry with no bullet object falls
            // back to the first projectile of the equipped gun's default module.
            if (state.kind == 0)
            {
                AIActor actor = owner != null && owner.actor != null
                    ? owner.actor : ResolveEnemyTemplate(state.owner);
                if (actor == null) return null;
                AIBulletBank bank = actor.bulletBank;
                if (bank == null || state.template >= bank.Bullets.Count) return null;
                GameObject bulletObject = bank.Bullets[state.template].BulletObject;
                if (bulletObject != null) return bulletObject.GetComponent<Projectile>();
                Gun gun = actor.aiShooter != null ? actor.aiShooter.EquippedGun : null;
                if (gun == null) return null;
                return gun.DefaultModule.projectiles[0];
            }
            if (state.kind == 3)
            {
                Projectile bubble = ResolveBeholsterProjectilePrefab(state, owner);
                if (bubble == null) return null;
                // Without a live owner actor, a host-side record for the same id stores the
                // resolved bubble through RememberBulletTemplate.
                if (owner == null || owner.actor == null)
                {
                    NetworkProjectile source;
                    if (hostProjectiles.TryGetValue(state.id, out source))
                        RememberBulletTemplate(source, bubble);
                }
                return bubble;
            }
            return ResolvePlayerShotPrefab(state);
        }

        /// <summary>
        /// Resolves the prefab actor by guid from live or dead enemy records; lookups that throw or
        /// return null are not cached, so they are tried again on the next call.
        /// </summary>
        private AIActor ResolveEnemyTemplate(int ownerId)
        {
            string guid = null;
            EnemyState owner;
            if (enemyStates.TryGetValue(ownerId, out owner) && !string.IsNullOrEmpty(owner.guid))
                guid = owner.guid;
            if (guid == null) guid = DeadEnemyGuid(ownerId);
            if (guid == null) return null;
            AIActor cached;
            if (enemyTemplateCache.TryGetValue(guid, out cached)) return cached;
            AIActor prefab = null;
            try { prefab = ResolveEnemyResourcePrefab(guid); } catch { }
            if (prefab == null) return null;
            enemyTemplateCache[guid] = prefab;
            return prefab;
        }

        /// <summary>
        /// Creates a projectile from a pending record through the shared core with its flag false,
        /// and reports whether it succeeded.
        /// </summary>
        private bool CreateRemoteProjectile(NetworkProjectile state)
        {
            return CreateRemoteProjectileCore(state, false);
        }

        /// <summary>
        /// Returns zero while delta or time scale is not positive, including NaN. Otherwise the
        /// sent velocity is divided by timeScale, projected one frame, optionally clamped by the
        /// clock, and turned back into a velocity. For example, (10,0) at time scale 0.5 and delta
        /// 0.02 moves 0.4 and returns (20,0) when unclamped.
        /// </summary>
        private static Vector2 InitialRemoteProjectileVelocity(NetworkProjectile state, Vector3 position)
        {
            if (!(BraveTime.DeltaTime > 0f) || !(Time.timeScale > 0f)) return Vector2.zero;
            Vector2 velocity = state.velocity / Time.timeScale;
            float x = position.x + velocity.x * BraveTime.DeltaTime;
            float y = position.y + velocity.y * BraveTime.DeltaTime;
            if (!SourceClock.Legacy && replicaJumpCap)
                state.clock.ClampCorrection(ref x, ref y, position.x, position.y,
                    state.motion.RecentSpeed(), Time.unscaledDeltaTime, state.velocity.magnitude);
            return new Vector2(x - position.x, y - position.y) / BraveTime.DeltaTime;
        }
    }
}
