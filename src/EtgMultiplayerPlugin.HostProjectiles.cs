/*
 * Keeps host-owned projectiles in sync with clients: the host gives each game projectile a numeric
 * id and a pooled NetworkProjectile snapshot, then broadcasts update chunks and removal packets
 * keyed by that id. A new projectile is either sent at once or handed to birth-group capture. Each
 * tick, TickProjectileSync scans the scene, reads every live host projectile, asks
 * HostProjectileNeedsSend whether a correction is due, and batches both removals and updates.
 * Native death hooks OR bits into terminalEffects, and that mask travels in the removal packet.
 * OnNetworkProjectileDestroyed routes teardown to prepared, remote or host bookkeeping, whichever
 * map knows the projectile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Pre-incremented before each use, so ids start at 1; RegisterHostProjectile skips 0 when
        /// the counter wraps.
        /// </summary>
        private uint nextProjectileId;
        /// <summary>
        /// Countdown to the next full scene scan; TickProjectileSync resets it to 0.05 seconds
        /// after each scan.
        /// </summary>
        private float projectileSendTimer;
        /// <summary>
        /// When true, RegisterHostProjectile skips birth-group capture and sends each new
        /// projectile as its own one-item chunk.
        /// </summary>
        private static readonly bool birthGroupOff;
        /// <summary>
        /// Set only around the periodic scan in TickProjectileSync. Registrations made while it is
        /// set count as late captures and are sent immediately instead of joining a birth group.
        /// </summary>
        private bool birthGroupScanCapture;
        private long birthGroupLateCaptures;
        private long birthGroupPrepareFailures;
        /// <summary>
        /// Starvation episode state: whether an episode is open, when it began, and the largest age
        /// seen in it, plus counters that ReplicaStarveObserve logs when the episode ends.
        /// </summary>
        private bool replicaStarveActive;
        private float replicaStarveSince;
        private float replicaStarveMaxAge;
        private int replicaStarveEvents;
        private int replicaStarveFrames;
        private int replicaStarveCoalesced;
        private int replicaStarveLogs;
        private bool replicaClockLogged;
        private readonly Dictionary<uint, NetworkProjectile> pendingProjectiles = new Dictionary<uint, NetworkProjectile>();
        /// <summary>
        /// Projectiles whose OnDestruction event this plugin has subscribed to; membership guards
        /// both subscribing and unsubscribing.
        /// </summary>
        private readonly HashSet<Projectile> watchedProjectiles = new HashSet<Projectile>();
        /// <summary>
        /// Correction spacing by density: more than 140 active projectiles gives 0.066 s, more than
        /// 60 gives 0.05 s, otherwise 0.0329 s.
        /// </summary>
        internal const int HostProjectileDensityHighThreshold = 140;
        internal const float HostProjectileBaseMinInterval = 0.0329f;
        internal const float HostProjectileHighDensityInterval = 0.066f;
        /// <summary>
        /// Reusable lists, cleared and refilled each tick; the one-slot list lets a single
        /// projectile go through the chunk broadcaster.
        /// </summary>
        private readonly List<uint> scratchRemovedProjectiles = new List<uint>();
        private readonly List<NetworkProjectile> scratchLiveProjectiles = new List<NetworkProjectile>();
        private readonly List<NetworkProjectile> scratchSingleHostProjectile = new List<NetworkProjectile>(1);
        /// <summary>
        /// Reused removal buffers: 12 bytes hold the header plus one id, 28 add a collision point
        /// and normal, 44 add an explosion position and normal.
        /// </summary>
        private readonly byte[] projectileRemovePacket = new byte[12];
        private readonly byte[] projectileImpactPacket = new byte[28];
        private readonly byte[] projectileExplosionPacket = new byte[44];
        private readonly BirthGroupLedger birthGroupLedger = new BirthGroupLedger();
        private readonly List<uint> scratchPlainRemoveIds = new List<uint>();
        private float replicaPresentationTime;
        /// <summary>
        /// Ids of replicas that touched something locally; destroying such a replica queues its
        /// contact once and clears the id.
        /// </summary>
        private readonly HashSet<uint> localProjectileContacts = new HashSet<uint>();
        /// <summary>
        /// In this file used only as a modulus of 16, to stagger per-projectile timings by id.
        /// </summary>
        const uint SWP_NOACTIVATE = 0x0010;
        /// <summary>
        /// Ignores null, quarantined or already registered projectiles, so a second call for the
        /// same projectile does nothing. Otherwise it rents a pooled state, assigns an id and
        /// stores both mappings (id to state, projectile to id). It then subscribes to destruction
        /// and reads the transform, so the first send carries current values.
        /// </summary>
        private void RegisterHostProjectile(Projectile projectile, int owner, byte kind, ushort template, byte module, byte variant)
        {
            if (projectile == null || NativeReflectionQuarantined(projectile) || hostProjectileIds.ContainsKey(projectile)) return;
            NetworkProjectile state = RentHostNetworkProjectile();
            // If the pre-increment wraps the counter to 0, it increments again, so 0 is never a
            // live id.
            state.id = ++nextProjectileId; if (state.id == 0) state.id = ++nextProjectileId;
            state.projectile = projectile; state.owner = owner; state.kind = kind; state.template = template; state.module = module; state.variant = variant;
            if (ProjectileReflectionAgunimNative.IsReflectable(projectile)) projectile.IsReflectedBySword = true;
            hostProjectiles[state.id] = state; hostProjectileIds[projectile] = state.id; WatchProjectile(projectile); ReadHostProjectile(state);
            // One timestamp serves both the immediate send and the birth-group capture.
            uint sourceMillis = SourceMillisNow(); state.sourceMillis = sourceMillis;
            // On this path the projectile is broadcast alone at once. MarkHostProjectileSent then
            // sets the anchors that later ticks compare against.
            if (birthGroupOff || birthGroupScanCapture)
            {
                if (birthGroupScanCapture) birthGroupLateCaptures++;
                scratchSingleHostProjectile.Clear(); scratchSingleHostProjectile.Add(state);
                BroadcastProjectileChunk(scratchSingleHostProjectile, 0, 1, sourceMillis);
                scratchSingleHostProjectile.Clear(); MarkHostProjectileSent(state, Time.unscaledTime);
            }
            else
            {
                // Marked sent even though the broadcast is deferred, so its anchors are set; the
                // tick loop skips states with birthBatchPending until the batch goes out.
                CaptureBirthGroupMember(state, sourceMillis);
                MarkHostProjectileSent(state, Time.unscaledTime);
            }
        }
        /// <summary>
        /// HashSet.Add returns false for a projectile already watched, so the handler is attached
        /// at most once.
        /// </summary>
        private void WatchProjectile(Projectile projectile) { if (watchedProjectiles.Add(projectile)) projectile.OnDestruction += OnNetworkProjectileDestroyed; }
        /// <summary>
        /// Static hook entry: clears fired-shot bookkeeping, then forwards to the plugin instance
        /// when one exists.
        /// </summary>
        private static void OnWatchedProjectileDestroying(Projectile __instance) { ForgetFiredShot(__instance); EtgMultiplayerPlugin plugin = Instance; if (plugin != null) plugin.OnNetworkProjectileDestroyed(__instance); }
        /// <summary>
        /// Central teardown for a watched projectile. Removing it from watchedProjectiles first
        /// turns any later call for the same projectile into a no-op. After the shared cleanup only
        /// one branch runs, checked in this order: prepared id, then remote replica, then
        /// host-owned.
        /// </summary>
        private void OnNetworkProjectileDestroyed(Projectile projectile)
        {
            if (!watchedProjectiles.Remove(projectile)) return; projectile.OnDestruction -= OnNetworkProjectileDestroyed; ForgetShadowProjectile(projectile);
            RetireHostProjectileReflection(projectile, false); ForgetLocalPlayerShot(projectile, true);
            uint id;
            // A prepared projectile destroyed before it finished preparing: its state is dropped,
            // the ledger records the failure at the current time, and the failure counter rises.
            if (preparedProjectileIds.TryGetValue(projectile, out id))
            {
                preparedProjectileIds.Remove(projectile);
                NetworkProjectile prepared;
                if (preparedProjectiles.TryGetValue(id, out prepared))
                {
                    prepared.projectile = null;
                    preparedProjectiles.Remove(id);
                    birthGroupLedger.NotePrepareFailed(prepared.birthGroupKey, id, Time.unscaledTime);
                }
                RestorePreparedDestroyedState(id, projectile);
                birthGroupPrepareFailures++;
            }
            else if (remoteProjectileIds.TryGetValue(projectile, out id))
            {
                // Bit 128 in terminalEffects is the killed-early mark set by
                // ObserveRemoteProjectileAirDeath; it is passed along with the pending contact.
                if (localProjectileContacts.Remove(id)) QueueProjectileContact(id, (remoteProjectiles[id].terminalEffects & 128) != 0);
                // The id is recorded as removed, and presentation and reused components are
                // restored before both maps forget the replica.
                removedProjectileIds.Add(id); RetireMineFlayerTrail(id); RememberClientReflectionProjection(projectile, id); StopRemoteProjectilePresentation(projectile, false, 0, true); RestoreReusedComponentState(projectile); remoteProjectileIds.Remove(projectile); remoteProjectiles.Remove(id);
            }
            else if (hostProjectileIds.TryGetValue(projectile, out id)) RemoveHostProjectile(id);
        }
        /// <summary>
        /// Air-death hook. On a client it records only the killed-early bit (128), replacing the
        /// whole mask. On the host, unless in-air effects are suppressed, it adds bit 2 (plus 128
        /// when killed early), but only if a visible midair effect applies: an early-death override
        /// VFX, or midair VFX not suppressed.
        /// </summary>
        private static void ObserveRemoteProjectileAirDeath(Projectile __instance, bool suppressInAirEffects, bool killedEarly)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            uint id;
            if (plugin.IsClient)
            {
                // Plain assignment, not OR, so any earlier bits on the replica are overwritten.
                if (plugin.remoteProjectileIds.TryGetValue(__instance, out id)) plugin.remoteProjectiles[id].terminalEffects = (byte)(killedEarly ? 128 : 0);
                return;
            }
            if (!plugin.hosting || suppressInAirEffects) return;
            if (plugin.hostProjectileIds.TryGetValue(__instance, out id) && __instance.hitEffects != null && ((killedEarly && __instance.hitEffects.overrideEarlyDeathVfx != null) || !__instance.hitEffects.suppressMidairDeathVfx))
                plugin.hostProjectiles[id].terminalEffects |= (byte)(2 | (killedEarly ? 128 : 0));
        }
        /// <summary>
        /// Adds bit 4 when a host projectile has projectile death VFX configured.
        /// </summary>
        private static void ObserveRemoteProjectileDestruction(Projectile __instance)
        {
            EtgMultiplayerPlugin plugin = Instance; uint id;
            if (plugin == null || plugin.IsClient || !plugin.hosting || __instance == null || __instance.hitEffects == null || !__instance.hitEffects.HasProjectileDeathVFX) return;
            if (plugin.hostProjectileIds.TryGetValue(__instance, out id)) plugin.hostProjectiles[id].terminalEffects |= 4;
        }
        /// <summary>
        /// Adds bit 1 and stores where the explosion happened: the collision contact if one is
        /// given, otherwise the rigidbody centre, together with the source normal.
        /// </summary>
        private static void ObserveRemoteProjectileExplosion(ExplosiveModifier __instance, Vector2 sourceNormal, CollisionData cd)
        {
            EtgMultiplayerPlugin plugin = Instance; uint id;
            if (plugin == null || plugin.IsClient || !plugin.hosting || __instance == null || !__instance.doExplosion) return;
            Projectile projectile = __instance.projectile;
            if (projectile != null && plugin.hostProjectileIds.TryGetValue(projectile, out id))
            {
                NetworkProjectile state = plugin.hostProjectiles[id]; state.terminalEffects |= 1;
                state.terminalExplosion = new RemoteProjectileExplosion { position = cd != null ? cd.Contact : __instance.specRigidbody.UnitCenter, sourceNormal = sourceNormal };
            }
        }
        /// <summary>
        /// Impact kind maps to a mask bit: 8 for tiles, 16 for enemies, 32 for objects.
        /// </summary>
        private static void ObserveRemoteProjectileTileImpact(Projectile __instance, CollisionData lcr, bool playProjectileDeathVfx) { NoteRemoteProjectileImpact(__instance, lcr, 8, playProjectileDeathVfx); }
        private static void ObserveRemoteProjectileEnemyImpact(Projectile __instance, CollisionData lcr, bool playProjectileDeathVfx) { NoteRemoteProjectileImpact(__instance, lcr, 16, playProjectileDeathVfx); }
        private static void ObserveRemoteProjectileObjectImpact(Projectile __instance, CollisionData lcr, bool playProjectileDeathVfx) { NoteRemoteProjectileImpact(__instance, lcr, 32, playProjectileDeathVfx); }
        /// <summary>
        /// Kills the native projectile in the air only if its state and object still exist;
        /// RemoveHostProjectile then returns early for an unknown id.
        /// </summary>
        private void RetireHostProjectileAfterNativeDeath(uint id, bool suppressInAirEffects = false, bool killedEarly = false)
        {
            NetworkProjectile state;
            bool complete = hostProjectiles.TryGetValue(id, out state) && state.projectile != null;
            if (complete) state.projectile.DieInAir(suppressInAirEffects, true, true, killedEarly);
            RemoveHostProjectile(id);
        }
        /// <summary>
        /// Tears down one host projectile and broadcasts its removal. The buffer is chosen by
        /// payload: 44 bytes if bit 1 is set and an explosion was recorded, else 28 if a collision
        /// was recorded, else 12. The header is magic, type 49, a zero byte, count 1 and the
        /// effects mask, followed by the id at offset 8.
        /// </summary>
        private void RemoveHostProjectile(uint id)
        {
            NetworkProjectile state;
            if (!hostProjectiles.TryGetValue(id, out state)) return;
            RetireHostProjectileReflection(state.projectile);
            RemoveMineFlayerTrailCapture(id);
            // ReferenceEquals tests for a true null reference, so a destroyed Unity object still
            // used as a key is removed, even though Unity's == treats it as null.
            if (!ReferenceEquals(state.projectile, null)) hostProjectileIds.Remove(state.projectile);
            hostProjectiles.Remove(id); ForgetMeduziProjectileVisual(id);
            bool explosion = (state.terminalEffects & 1) != 0 && state.terminalExplosion != null;
            byte[] packet = explosion ? projectileExplosionPacket : state.terminalCollision == null ? projectileRemovePacket : projectileImpactPacket;
            ProjectileWire.WriteUInt32(packet, 0, Magic); packet[4] = 49; packet[5] = 0; packet[6] = 1; packet[7] = state.terminalEffects;
            ProjectileWire.WriteUInt32(packet, 8, id);
            if (state.terminalCollision != null)
            {
                ProjectileWire.WriteSingle(packet, 12, state.terminalCollision.x); ProjectileWire.WriteSingle(packet, 16, state.terminalCollision.y);
                ProjectileWire.WriteSingle(packet, 20, state.terminalCollision.normalX); ProjectileWire.WriteSingle(packet, 24, state.terminalCollision.normalY);
            }
            if (explosion)
            {
                // An explosion with no collision zeroes offsets 12–27, so old collision bytes left
                // in the reused buffer are not sent.
                if (state.terminalCollision == null) Array.Clear(packet, 12, 16);
                ProjectileWire.WriteSingle(packet, 28, state.terminalExplosion.position.x); ProjectileWire.WriteSingle(packet, 32, state.terminalExplosion.position.y);
                ProjectileWire.WriteSingle(packet, 36, state.terminalExplosion.sourceNormal.x); ProjectileWire.WriteSingle(packet, 40, state.terminalExplosion.sourceNormal.y);
            }
            // All fields are already copied into the packet, so the state can go back to the pool
            // before broadcasting.
            ReturnHostNetworkProjectile(state);
            BroadcastProjectilePacket(packet);
        }
        /// <summary>
        /// A single id goes through RemoveHostProjectile. With several ids, any projectile carrying
        /// terminal data takes the individual path to keep its payload. Plain ones are torn down
        /// inline and their ids packed up to 64 per packet; for example, 130 plain ids go out as
        /// packets of 64, 64 and 2.
        /// </summary>
        private void RemoveHostProjectilesBatched(List<uint> ids)
        {
            if (ids == null || ids.Count == 0) return;
            if (ids.Count == 1) { RemoveHostProjectile(ids[0]); return; }
            scratchPlainRemoveIds.Clear();
            for (int i = 0; i < ids.Count; i++)
            {
                uint id = ids[i];
                NetworkProjectile state;
                if (!hostProjectiles.TryGetValue(id, out state)) continue;
                bool special = state.terminalEffects != 0 || state.terminalCollision != null || state.terminalExplosion != null;
                if (special) { RemoveHostProjectile(id); continue; }
                RetireHostProjectileReflection(state.projectile);
                RemoveMineFlayerTrailCapture(id);
                if (!ReferenceEquals(state.projectile, null)) hostProjectileIds.Remove(state.projectile);
                hostProjectiles.Remove(id);
                ForgetMeduziProjectileVisual(id);
                ReturnHostNetworkProjectile(state);
                scratchPlainRemoveIds.Add(id);
                if (scratchPlainRemoveIds.Count == 64) FlushPlainProjectileRemoves();
            }
            if (scratchPlainRemoveIds.Count > 0) FlushPlainProjectileRemoves();
        }
        /// <summary>
        /// Layout is an 8-byte header with the count in byte 6 and a zero mask, then 4-byte ids. A
        /// count of 1 reuses the 12-byte buffer; larger counts allocate, for example 64 ids gives 8
        /// + 256 = 264 bytes. Flushing at 64 keeps the count within one byte.
        /// </summary>
        private void FlushPlainProjectileRemoves()
        {
            int count = scratchPlainRemoveIds.Count;
            if (count <= 0) return;
            int packetLength = 8 + count * 4;
            byte[] packet = count == 1 ? projectileRemovePacket : new byte[packetLength];
            ProjectileWire.WriteUInt32(packet, 0, Magic); packet[4] = 49; packet[5] = 0;
            packet[6] = (byte)count; packet[7] = 0;
            for (int i = 0; i < count; i++) ProjectileWire.WriteUInt32(packet, 8 + i * 4, scratchPlainRemoveIds[i]);
            scratchPlainRemoveIds.Clear();
            BroadcastProjectilePacket(packet);
        }
        /// <summary>
        /// Thresholds are strict: 141 active gives 0.066, 140 or 61 give 0.05, and 60 gives 0.0329.
        /// </summary>
        internal static float HostProjectileMinCorrectionInterval(int activeHostProjectileCount)
        {
            if (activeHostProjectileCount > HostProjectileDensityHighThreshold)
                return HostProjectileHighDensityInterval;
            if (activeHostProjectileCount > 60) return 0.05f;
            return HostProjectileBaseMinInterval;
        }
        /// <summary>
        /// Decides whether this tick's snapshot must be broadcast, updating pause and keepalive
        /// timers in the state as a side effect. Checks run in order: game paused, first two sends,
        /// resume after pause, minimum interval, velocity change, visual change, angle,
        /// extrapolation error, pending confirmation, keepalive.
        /// </summary>
        private static bool HostProjectileNeedsSend(NetworkProjectile state, float now, int activeHostProjectileCount = 0)
        {
            float dt = BraveTime.DeltaTime;
            // Paused, including a NaN delta. On entering pause, keepalive is staggered by id % 16
            // × 0.025 s (0 to 0.375 s). Anchor time slides forward by the elapsed time, so
            // extrapolation later ignores the pause.
            if (!(dt > 0f))
            {
                if (!state.hostPaused)
                    state.hostKeepaliveAt = now + (state.id % SWP_NOACTIVATE) * 0.025f;
                state.hostPaused = true; state.hostResumeAt = 0f;
                state.hostAnchorTime += now - state.hostLastReadTime;
                state.hostLastReadTime = now; return now >= state.hostKeepaliveAt;
            }
            state.hostLastReadPos = state.position;
            state.hostLastReadTime = now;
            // A threshold of 0.0625 squared means a velocity change greater than 0.25 units per
            // second.
            const float movedSqr = 0.0625f;
            bool moved = (state.velocity - state.hostAnchorVel).sqrMagnitude > movedSqr;
            // The first send always happens. The second happens once velocity departs from the
            // anchor, and it requests a confirmation resend.
            if (state.hostSendCount < 1 || state.hostSendCount == 1 && moved != false)
            {
                state.hostPaused = false; state.hostResumeAt = 0f;
                state.hostConfirmSend = state.hostSendCount == 1; return true;
            }
            // Resuming from pause waits a staggered delay so projectiles don't all resend in one
            // frame; id 35, for example, waits 3 × 0.025 = 0.075 s.
            if (state.hostPaused)
            {
                if (state.hostResumeAt <= 0f) state.hostResumeAt = now + (state.id % SWP_NOACTIVATE) * 0.025f;
                if (now < state.hostResumeAt) return false;
                state.hostPaused = false; state.hostResumeAt = 0f; return true;
            }
            float minInterval = HostProjectileMinCorrectionInterval(activeHostProjectileCount);
            // From here on, nothing is sent sooner than the density-based interval after the last
            // anchor.
            if (now - state.hostAnchorTime < minInterval) return false;
            if (moved)
            {
                state.hostConfirmSend = true;
                return true;
            }
            // Visual changes (flags, sprite, scale, trail lifetime) send once without asking for a
            // confirmation.
            if (state.flags != state.hostAnchorFlags || state.spriteId != state.hostAnchorSpriteId
                || (state.scale - state.hostAnchorScale).sqrMagnitude > 0.0001f
                || Mathf.Abs(state.stoppingTrailLifetime - state.hostAnchorStoppingTrail) > 0.01f) return true;
            if (Mathf.Abs(Mathf.DeltaAngle(state.angle, state.hostAnchorAngle)) > 2f) return true;
            // Linear extrapolation from the anchor: with anchor (0,0), velocity (10,0) and 0.1 s
            // elapsed, the expected position is (1,0). Drift beyond 0.18 units (0.0324 squared)
            // sends a correction plus a confirmation.
            Vector2 expected = state.hostAnchorPos + state.hostAnchorVel * (now - state.hostAnchorTime);
            if (((Vector2)state.position - expected).sqrMagnitude > 0.0324f) { state.hostConfirmSend = true; return true; }
            // A confirmation repeats a correction once, then clears.
            if (state.hostConfirmSend) { state.hostConfirmSend = false; return true; }
            return now >= state.hostKeepaliveAt;
        }
        /// <summary>
        /// Stores what was just sent as the anchor for later comparisons and schedules the next
        /// keepalive. Anchor velocity changes only on the first send or while time runs, so a send
        /// during pause keeps the last running velocity.
        /// </summary>
        private static void MarkHostProjectileSent(NetworkProjectile state, float now)
        {
            Vector2 position = state.position;
            bool running = BraveTime.DeltaTime > 0f;
            if (state.hostSendCount == 0 || running) { state.hostAnchorVel = state.velocity; state.hostSendCount++; }
            state.hostAnchorPos = position; state.hostAnchorTime = now;
            // Keepalives sit on a grid: a period of 0.4 s while running or 2 s while paused,
            // offset by id % 16 × period/16. For example, running with id 5 at now = 1.0: phase
            // 0.125, floor(0.875/0.4) = 2, next = 3 × 0.4 + 0.125 = 1.325. If less than 0.0329 s
            // would remain, it moves one more period.
            float period = running ? 0.4f : 2f;
            float phase = (state.id % SWP_NOACTIVATE) * (period / 16f);
            state.hostKeepaliveAt = (float)((Math.Floor((now - phase) / period) + 1d) * period + phase);
            if (state.hostKeepaliveAt - now < HostProjectileBaseMinInterval) state.hostKeepaliveAt += period;
            state.hostLastReadPos = position; state.hostLastReadTime = now;
            state.hostAnchorAngle = state.angle; state.hostAnchorStoppingTrail = state.stoppingTrailLifetime;
            state.hostAnchorScale = state.scale; state.hostAnchorFlags = state.flags; state.hostAnchorSpriteId = state.spriteId;
        }
        /// <summary>
        /// Copies transform, velocity, damage, angle and visuals from the native projectile. Flag
        /// bits: 1 black bullet, 2 collides with player, 4 flipX, 8 flipY, 16 trail stopping, 32
        /// trail still emitting, 64 reflected by sword.
        /// </summary>
        private void ReadHostProjectile(NetworkProjectile state)
        {
            Projectile projectile = state.projectile;
            state.position = projectile.transform.position;
            state.velocity = projectile.specRigidbody != null ? projectile.specRigidbody.Velocity : Vector2.zero;
            // Scaled by timeScale while running, so slow motion is sent as slower motion; for
            // example, (10,0) at 0.5 becomes (5,0). It is zero while paused.
            state.velocity *= BraveTime.DeltaTime > 0f ? Time.timeScale : 0f;
            state.damage = projectile.baseData.damage; state.damageTypes = projectile.damageTypes;
            state.angle = projectile.transform.eulerAngles.z;
            state.flags = (byte)((projectile.IsBlackBullet ? 1 : 0) | (projectile.collidesWithPlayer ? 2 : 0) | (projectile.IsReflectedBySword ? 64 : 0));
            state.stoppingTrailLifetime = 0f;
            ProjectileTrailRendererController trail = projectile.TrailRendererController;
            if (trail != null && trail.customTrailRenderer != null && trail.isStopping)
            {
                state.flags |= 16; state.stoppingTrailLifetime = trail.customTrailRenderer.lifeTime;
                if (trail.customTrailRenderer.emit) state.flags |= 32;
            }
            if (projectile.sprite != null)
            {
                // Clamped to 0..TrapOwnerFamily before the narrowing cast to ushort.
                state.spriteId = (ushort)Mathf.Clamp(projectile.sprite.spriteId, 0, TrapOwnerFamily);
                state.scale = projectile.sprite.scale;
                if (projectile.sprite.FlipX) state.flags |= 4;
                if (projectile.sprite.FlipY) state.flags |= 8;
            }
        }
        /// <summary>
        /// Moves the replica clock so it trails unscaled time by 55 ms. Legacy mode snaps on every
        /// call. Otherwise it snaps when uninitialised (negative), ahead at all, or more than 1 s
        /// off, and it holds while paused. When behind, it advances at 1.15× the frame step, or 2×
        /// when lag exceeds 0.25 s, never overshooting. For example, lag 0.3 with a 0.016 s frame
        /// gives 0.032.
        /// </summary>
        private void AdvanceReplicaPresentationClock()
        {
            if (legacyReplicaClock)
            {
                if (!replicaClockLogged) { replicaClockLogged = true; LogBoth("REPLICA-CLOCK legacy=1"); }
                replicaPresentationTime = Time.unscaledTime - 0.055f; return;
            }
            float now = Time.unscaledTime;
            if (!IsFinite(now)) return;
            float target = now - 0.055f;
            // This runs before the pause check, so an uninitialised clock is set even while
            // paused.
            if (replicaPresentationTime < 0f || replicaPresentationTime > target + 1f) { replicaPresentationTime = target; return; }
            if (!(BraveTime.DeltaTime > 0f)) return;
            if (Math.Abs(replicaPresentationTime - target) > 1f) { replicaPresentationTime = target; return; }
            float lag = target - replicaPresentationTime;
            if (lag <= 0f) { replicaPresentationTime = target; return; }
            float step = BraveTime.DeltaTime > 0f ? Time.unscaledDeltaTime : 0f;
            if (!IsFinite(step) || step < 0f) step = 0f;
            if (step > lag) step = lag;
            float advance = step * (lag > 0.25f ? 2f : 1.15f);
            replicaPresentationTime += advance > lag ? lag : advance;
        }
        /// <summary>
        /// Tracks replica starvation episodes. The first starving frame opens an episode and logs
        /// it. The first frame without starvation closes it, logs duration and counters, and resets
        /// the max age and coalesced count. Event and frame counts accumulate, and begin and end
        /// logs share a cap of 300 lines.
        /// </summary>
        private void ReplicaStarveObserve(int starved, float maxAge)
        {
            float now = Time.unscaledTime;
            if (starved > 0)
            {
                replicaStarveFrames++;
                if (maxAge > replicaStarveMaxAge) replicaStarveMaxAge = maxAge;
                if (replicaStarveActive) return;
                replicaStarveActive = true; replicaStarveSince = now; replicaStarveEvents++;
                if (replicaStarveLogs < 300)
                {
                    replicaStarveLogs++;
                    LogBoth("REPLICA-STARVE begin t=" + now + " starved=" + starved + " ageMs=" + Mathf.RoundToInt(maxAge * 1000f) + " scale=" + Time.timeScale);
                }
                return;
            }
            if (!replicaStarveActive) return;
            replicaStarveActive = false;
            if (replicaStarveLogs < 300)
            {
                replicaStarveLogs++;
                LogBoth("REPLICA-STARVE end t=" + now + " durMs=" + Mathf.RoundToInt((now - replicaStarveSince) * 1000f) + " maxAgeMs=" + Mathf.RoundToInt(replicaStarveMaxAge * 1000f)
                    + " coalesced=" + replicaStarveCoalesced + " events=" + replicaStarveEvents + " frames=" + replicaStarveFrames);
            }
            replicaStarveMaxAge = 0f; replicaStarveCoalesced = 0;
        }
        /// <summary>
        /// Per-frame driver. On the host it flushes pending birth groups and, every 0.05 s, feeds
        /// every active scene projectile to CaptureEnemyProjectile with the scan flag set;
        /// try/finally clears the flag even on error. It then sorts host projectiles into removals
        /// and updates, removes in batch, and broadcasts updates in chunks of 22 that share one
        /// timestamp. A client only advances its replicas.
        /// </summary>
        private void TickProjectileSync(float dt)
        {
            RecycleHostProjectileStates(); AdvanceReplicaPresentationClock(); SourceClockDiagLog(); LogTrapAuthority(); BirthGroupDiagLog();
            if (hosting && !IsClient)
            {
                FlushBirthGroupBatch(true);
                projectileSendTimer -= dt;
                if (projectileSendTimer <= 0f)
                {
                    projectileSendTimer = 0.05f;
                    birthGroupScanCapture = true;
                    try
                    {
                        foreach (Projectile projectile in StaticReferenceManager.AllProjectiles)
                            if (projectile != null && projectile.gameObject.activeInHierarchy) CaptureEnemyProjectile(projectile);
                    }
                    finally { birthGroupScanCapture = false; }
                }
                scratchRemovedProjectiles.Clear(); scratchLiveProjectiles.Clear();
                float now = Time.unscaledTime;
                foreach (KeyValuePair<uint, NetworkProjectile> entry in hostProjectiles)
                {
                    NetworkProjectile state = entry.Value;
                    // Still waiting in a birth batch and never broadcast, so it is neither read
                    // nor removed yet.
                    if (state.birthBatchPending) continue;
                    Projectile projectile = state.projectile;
                    if (projectile == null || !projectile.gameObject.activeInHierarchy || projectile.specRigidbody == null) scratchRemovedProjectiles.Add(entry.Key);
                    else if (!projectile.specRigidbody.enabled)
                    {
                        // A disabled rigidbody usually means removal. The exception is a
                        // reflection awaiting application by a ready peer that holds the current
                        // lease. In that case the projectile is frozen with zero velocity and
                        // queued every tick, because its send count stays 0 without
                        // MarkHostProjectileSent.
                        bool awaitingPeer = false;
                        HostProjectileReflection reflection;
                        if (hostProjectileReflections.TryGetValue(projectile, out reflection) && HostReflectionCurrent(reflection)
                            && reflection.authority.Phase == ProjectileReflectionPhase.AwaitingApplication && !reflection.endpoint.CanSimulate)
                        {
                            foreach (ReflectionTransportPeer peer in reflectionTransportPeers.Values)
                            {
                                if (ReflectionTransportPeerCurrent(peer) && peer.ready && peer.delivery != null && !peer.delivery.Closed
                                    && peer.delivery.Route.Remote.Equals(reflection.authority.Holder) && peer.delivery.Route.Contains(reflection.authority.CurrentLease))
                                { awaitingPeer = true; break; }
                            }
                        }
                        if (awaitingPeer) { state.velocity = Vector2.zero; state.hostSendCount = 0; state.hostConfirmSend = false; scratchLiveProjectiles.Add(state); }
                        else scratchRemovedProjectiles.Add(entry.Key);
                    }
                    else
                    {
                        ReadHostProjectile(state);
                        // The count includes batch-pending states, and it chooses the correction
                        // interval.
                        if (HostProjectileNeedsSend(state, now, hostProjectiles.Count)) { MarkHostProjectileSent(state, now); scratchLiveProjectiles.Add(state); }
                    }
                }
                // Removal waits until after enumeration because the dictionary can't change while
                // it is being iterated.
                RemoveHostProjectilesBatched(scratchRemovedProjectiles);
                if (scratchLiveProjectiles.Count > 0)
                {
                    uint sourceMillis = SourceMillisNow();
                    // For example, 50 updates go out as chunks of 22, 22 and 6.
                    for (int start = 0; start < scratchLiveProjectiles.Count; start += 22)
                        BroadcastProjectileChunk(scratchLiveProjectiles, start, Math.Min(22, scratchLiveProjectiles.Count - start), sourceMillis);
                    scratchLiveProjectiles.Clear();
                }
            }
            else if (IsClient) TickRemoteProjectiles();
        }
        /// <summary>
        /// Orders pending ids: known ids before unknown ones, then by receivedAt, with ties and the
        /// both-unknown case broken by id.
        /// </summary>
        private int ComparePendingProjectiles(uint left, uint right)
        {
            NetworkProjectile leftState, rightState; bool hasLeft = pendingProjectiles.TryGetValue(left, out leftState), hasRight = pendingProjectiles.TryGetValue(right, out rightState);
            if (!hasLeft || !hasRight) return hasLeft ? -1 : hasRight ? 1 : left.CompareTo(right);
            int order = leftState.receivedAt.CompareTo(rightState.receivedAt); return order == 0 ? left.CompareTo(right) : order;
        }
    }
}
