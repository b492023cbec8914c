/*
 * Coroutines that carry item and synergy effects through a multiplayer session. The host-side
 * routines (bullet bending, heat-ring ignition, katana chain explosions) re-check hosting, the
 * session and the floor every frame and end as soon as any check fails. The trail-zone routine
 * runs on a client and only reports overlapped enemies to the host. The remaining routines observe
 * mine-flayer trails under a generation token, play a purely cosmetic mirror shatter, and step a
 * native tent-smash enumerator under a lease that is always closed.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using Pathfinding;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        // Fortune-Favors-the-Brave ring:
        // - Host bends enemy bullets around a remote player only for the slot, token and duration
        //   that were authorized; it stops when the slot leaves the floor, is coop-down, or hosting ends.
        private IEnumerator HostFortuneFavorRoutine(int slot, int token, float duration, float pushRadius,
            float secondRadius, float finalRadius, float pushStrength)
        {
            // captured and originalDirections are parallel lists. Every add and every RemoveAt
            // touches both, so index i always pairs a projectile with the heading it had when
            // captured.
            var captured = new List<Projectile>();
            var originalDirections = new List<Vector2>();
            float elapsed = 0f;
            // Squared radii let the distance checks use SqrMagnitude without a square root. For
            // example, pushRadius 4 gives captureSqr 16.
            float captureSqr = pushRadius * pushRadius;
            float secondSqr = secondRadius * secondRadius;
            float finalSqr = finalRadius * finalRadius;
            // pushStrength is treated as degrees per second and scaled by DeltaTime below. For
            // example, 180 gives about 3.14 rad/s, or about 0.052 rad per frame at 60 fps.
            float turnRate = pushStrength * Mathf.Deg2Rad;
            // The guard is re-evaluated each frame. A newer token stored for this slot in
            // hostFortuneFavorTokens ends this instance, as do coop-down or the peer being on
            // another floor.
            while (elapsed < duration && hosting && !IsClient && sessionStarted
                && hostFortuneFavorTokens.TryGetValue(slot, out int activeToken)
                && activeToken == token && !IsCoopDown(slot)
                && remotePlayers.TryGetValue(slot, out Peer peer) && peer != null
                && peer.hasPos && peer.floor == hostFloorCounter)
            {
                // The player's position is the peer's last networked position, not a local actor.
                Vector2 playerPosition = peer.netPos;
                var projectiles = StaticReferenceManager.AllProjectiles;
                if (projectiles != null)
                {
                    for (int i = 0; i < projectiles.Count; i++)
                    {
                        Projectile projectile = projectiles[i];
                        // Projectiles owned by any PlayerController are never bent, so only
                        // non-player bullets are affected.
                        if (projectile == null || projectile.Owner is PlayerController) { continue; }
                        Vector2 center = FortuneProjectileWorldCenter(projectile);
                        float distance = Vector2.SqrMagnitude(center - playerPosition);
                        // The Contains check makes capture happen once per projectile. Script
                        // control is removed and the original heading is stored only at that
                        // moment.
                        if (distance < captureSqr && !captured.Contains(projectile))
                        {
                            projectile.RemoveBulletScriptControl();
                            captured.Add(projectile);
                            originalDirections.Add(projectile.Direction);
                        }
                    }
                }
                // Walks the captured list backwards-safely: each removal is followed by i-- so the
                // element shifted into index i is not skipped.
                for (int i = 0; i < captured.Count; i++)
                {
                    Projectile projectile = captured[i];
                    // Destroyed or inactive projectiles are dropped from both lists.
                    if (projectile == null || !projectile.gameObject.activeInHierarchy)
                    {
                        captured.RemoveAt(i);
                        originalDirections.RemoveAt(i);
                        i--;
                        continue;
                    }
                    Vector2 center = FortuneProjectileWorldCenter(projectile);
                    Vector2 delta = playerPosition - center;
                    float distance = Vector2.SqrMagnitude(delta);
                    // Beyond finalRadius a projectile is released and keeps whatever direction it
                    // has; it can be recaptured if it later comes back inside pushRadius.
                    if (distance > finalSqr)
                    {
                        captured.RemoveAt(i);
                        originalDirections.RemoveAt(i);
                        i--;
                        continue;
                    }
                    // In the band between secondRadius and finalRadius the bullet turns back
                    // toward its captured heading at half the turn rate. If secondRadius is not
                    // smaller than finalRadius, this band is empty.
                    if (distance > secondSqr)
                    {
                        Vector3 current = Vector3.RotateTowards(new Vector3(projectile.Direction.x, projectile.Direction.y, 0f),
                            new Vector3(originalDirections[i].x, originalDirections[i].y, 0f),
                            turnRate * BraveTime.DeltaTime * 0.5f, 0f);
                        projectile.Direction = new Vector2(current.x, current.y).normalized;
                        continue;
                    }
                    // delta * -1 equals center minus playerPosition, so this vector points from
                    // the player out to the bullet.
                    Vector2 towardLocalAnchor = (delta * -1f).normalized;
                    // The ratio compares squared distances, so 0.75 corresponds to about 0.87 of
                    // pushRadius. With pushRadius 4, bullets closer than about 3.46 units turn
                    // three times as fast.
                    float closeWeight = captureSqr > 0f && distance / captureSqr < 0.75f ? 3f : 1f;
                    // The target heading is the average of the outward vector and the captured
                    // heading, so the bullet veers off while keeping part of its course.
                    Vector2 desiredDirection = (towardLocalAnchor + originalDirections[i].normalized) * 0.5f;
                    desiredDirection.Normalize();
                    Vector3 next = Vector3.RotateTowards(new Vector3(projectile.Direction.x, projectile.Direction.y, 0f),
                        new Vector3(desiredDirection.x, desiredDirection.y, 0f),
                        turnRate * BraveTime.DeltaTime * closeWeight, 0f);
                    projectile.Direction = new Vector2(next.x, next.y).normalized;
                }
                // elapsed uses BraveTime.DeltaTime, so duration is measured in game time.
                elapsed += BraveTime.DeltaTime;
                yield return null;
            }
        }

        // Trail damage is host-authoritative: after the zone's delay, a client reports each mapped
        // enemy the zone overlaps as a fire hit and, for burning trails, as a fire trap request.
        private IEnumerator ClientTrailZoneSyncRoutine(ProjectileTrailDamageZone zone, int startFloor)
        {
            // Waits out the zone's delayTime, leaving early if the client session ends or the
            // local floor changes.
            float elapsed = 0f;
            while (zone != null && elapsed < zone.delayTime)
            {
                if (!IsClient || !sessionStarted || myFloor != startFloor) { yield break; }
                elapsed += BraveTime.DeltaTime;
                yield return null;
            }
            // Everything is checked again after the wait, and the shared rule decides whether this
            // zone's damage or fire is worth syncing.
            if (!IsClient || !sessionStarted || myFloor != startFloor || zone == null
                || !MasteryHiddenFloorRules.ShouldSyncClientTrailZone(IsClient, sessionStarted,
                    zone.damageToDeal, zone.AppliesFire)) { yield break; }
            SpeculativeRigidbody body = zone.GetComponent<SpeculativeRigidbody>();
            if (body == null || !PhysicsEngine.HasInstance) { yield break; }
            // The overlaps are sampled once, after the delay; the routine does not keep watching
            // the zone.
            var overlaps = PhysicsEngine.Instance.GetOverlappingRigidbodies(body);
            if (overlaps == null) { yield break; }
            for (int i = 0; i < overlaps.Count; i++)
            {
                SpeculativeRigidbody overlap = overlaps[i];
                if (overlap == null) { continue; }
                // Falls back to GetComponent when the rigidbody has no aiActor reference.
                AIActor actor = overlap.aiActor ?? overlap.GetComponent<AIActor>();
                // Only living enemies that TryFindEnemy maps to a slot and state on the client's
                // current floor are reported.
                if (actor == null || actor.healthHaver == null || actor.healthHaver.IsDead
                    || !TryFindEnemy(actor.healthHaver, out int mappedSlot, out EnemyState state)
                    || state.floor != myFloor)
                { continue; }
                if (zone.damageToDeal > 0f)
                {
                    // The zone damage is reported to the host as a Fire-type hit with no knockback
                    // direction.
                    QueueEnemyHit(mappedSlot, state, zone.damageToDeal, Vector2.zero, CoreDamageTypes.Fire,
                        DamageCategory.Normal, false, null, false, 32, 0f);
                }
                // The fire trap request needs a positive mapped slot as well as a zone that
                // applies fire with an effect set.
                if (zone.AppliesFire && zone.FireEffect != null && mappedSlot > 0)
                {
                    SendCustomEnvironmentTrapRequest(mappedSlot, actor.CenterPosition, 203, 0);
                }
            }
        }

        // Applies the real fire effect on the host to each enemy a heat ring reaches.
        private sealed class RingFireEffectApplicationContext
        {
            /// <summary>
            /// The context carries slot, effect and owner so that Apply can be handed out as a
            /// plain delegate.
            /// </summary>
            public int slot;
            public GameActorFireEffect fire;
            public EtgMultiplayerPlugin owner;
            public void Apply(AIActor actor, float dist)
            {
                if (actor == null || actor.healthHaver == null || actor.healthHaver.IsDead
                    || actor.IsGone)
                { return; }
                // Ignition itself is done by ApplyHostFireEffectToActor, with owner and slot
                // identifying the source.
                ApplyHostFireEffectToActor(owner, actor, slot, fire);
            }
        }
        private IEnumerator HostHeatRingIgniteRoutine(int startFloor, int slot, Vector2 center,
            float radius, float duration, GameActorFireEffect fire)
        {
            // The delegate is created on first use and then reused every frame.
            Action<AIActor, float> apply = null;
            var context = new RingFireEffectApplicationContext();
            context.slot = slot;
            context.fire = fire;
            context.owner = this;
            float elapsed = 0f;
            while (!IsClient && hosting && sessionStarted && hostFloorCounter == startFloor && fire != null
                && elapsed < duration)
            {
                elapsed += BraveTime.DeltaTime;
                // The room is looked up from the ring's center each frame. When there is no room
                // the frame does nothing, but elapsed still advances.
                RoomHandler ringRoom = GameManager.HasInstance && GameManager.Instance.Dungeon != null
                    && GameManager.Instance.Dungeon.data != null
                    ? GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(center.ToIntVector2())
                    : null;
                if (ringRoom != null) { ringRoom.ApplyActionToNearbyEnemies(center, radius, apply ?? (apply = context.Apply)); }
                yield return null;
            }
        }
        // Katana linear chain explosions run only on the host, attributed to the slot that fired them.
        private IEnumerator HostKatanaChainExplosionRoutine(int startFloor, int slot,
            Vector2 startPosition, Vector2 direction, ComplexProjectileModifier mod)
        {
            // Explosions are scheduled evenly across the duration. For example, duration 1 with 4
            // explosions gives interval 0.25 and due times 0, 0.25, 0.5 and 0.75.
            int remaining = mod.LCEChainNumExplosions;
            float duration = mod.LCEChainDuration;
            float interval = duration / remaining;
            float[] due = new float[remaining];
            due[0] = 0f;
            if (remaining > 1) { due[1] = interval; }
            for (int i = 2; i < remaining; i++) { due[i] = due[i - 1] + interval; }
            Vector2 cursor = startPosition;
            // A near-zero direction falls back to Vector2.right so that normalizing cannot produce
            // a degenerate vector.
            Vector2 chainDirection = direction.sqrMagnitude > 0.0001f
                ? direction.normalized : Vector2.right;
            bool bounceExplosion = false;
            int released = 0;
            float elapsed = 0f;
            RoomHandler room = GameManager.HasInstance && GameManager.Instance.Dungeon != null
                && GameManager.Instance.Dungeon.data != null
                ? GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(startPosition.ToIntVector2())
                : null;
            if (room != null)
            {
                float proximity = -1f;
                // If the nearest enemy found along the direction within 35 units has a proximity
                // under 20, the chain is re-aimed straight at it.
                AIActor pilotTarget = room.GetNearestEnemyInDirection(startPosition, chainDirection, 35f, ref proximity);
                if (pilotTarget != null && proximity < 20f) { chainDirection = (pilotTarget.CenterPosition - startPosition).normalized; }
            }
            while (!IsClient && hosting && sessionStarted && hostFloorCounter == startFloor
                && GameManager.HasInstance && GameManager.Instance.Dungeon != null
                && GameManager.Instance.Dungeon.data != null
                && elapsed < duration)
            {
                elapsed += BraveTime.DeltaTime;
                // A long frame can release several explosions at once. If elapsed jumps past
                // duration, every remaining due time is met in that same frame.
                while (released < remaining && elapsed >= due[released])
                {
                    released++;
                    Vector2 target = startPosition + chainDirection.normalized * mod.LCEChainDistance;
                    // Positions step by released/remaining along the line. With distance 8 and 4
                    // explosions they land at 2, 4, 6 and 8 units.
                    Vector2 explosionPosition = Vector2.Lerp(startPosition, target, (float)released / remaining);
                    IntVector2 test = explosionPosition.ToIntVector2();
                    // After any position falls out of bounds or on a wall, bounceExplosion stays
                    // true. The cursor then freezes at the last valid spot, and all later
                    // explosions repeat there.
                    if (!GameManager.Instance.Dungeon.data.CheckInBoundsAndValid(test)
                        || GameManager.Instance.Dungeon.data[test].type == CellType.WALL)
                    {
                        bounceExplosion = true;
                    }
                    if (!bounceExplosion) { cursor = explosionPosition; }
                    // The attribution slot is swapped in around Explode and restored in finally,
                    // so the previous value comes back even if Explode throws.
                    int oldSlot = applyingEffectAttributionSlot;
                    applyingEffectAttributionSlot = slot;
                    try { Exploder.Explode(cursor, mod.LinearChainExplosionData, chainDirection); } finally { applyingEffectAttributionSlot = oldSlot; }
                }
                yield return null;
            }
        }
        /// <summary>
        /// generation acts as a token: assigning a new object to mineFlayerTrailGeneration makes
        /// this loop exit at its next check.
        /// </summary>
        private IEnumerator ObserveMineFlayerTrails(object generation)
        {
            try
            {
                const float interval = 0.05f;
                float nextScan = 0f;
                var endOfFrameWait = new WaitForEndOfFrame();
                while (ReferenceEquals(generation, mineFlayerTrailGeneration))
                {
                    // Each pass runs after the frame has finished, and the token is checked again
                    // after the wait.
                    yield return endOfFrameWait;
                    if (!ReferenceEquals(generation, mineFlayerTrailGeneration)) { break; }
                    if (!CanCaptureMineFlayerTrails())
                    {
                        // End every open capture window once capturing is no longer possible.
                        foreach (MineFlayerTrailCapture capture in mineFlayerTrailCaptures.Values)
                        {
                            EndMineFlayerTrailCapture(capture, true);
                        }
                        break;
                    }
                    float now = Time.unscaledTime;
                    // Sampling is throttled to every 0.05 unscaled seconds, at most about 20 scans
                    // per second regardless of time scale.
                    if (float.IsNaN(now) || float.IsInfinity(now) || now < nextScan) { continue; }
                    nextScan = now + interval;
                    SampleMineFlayerTrailCaptures();
                    // Stop once no bosses are alive and no capture is pending.
                    if (!HasLiveBosses && mineFlayerTrailCaptures.Count == 0) { break; }
                }
            }
            finally
            {
                // The routine reference is cleared only while this generation is still current, so
                // a newer routine's reference is never wiped.
                if (ReferenceEquals(generation, mineFlayerTrailGeneration))
                {
                    mineFlayerTrailRoutine = null;
                }
            }
        }

        // Plays a mirror shatter on a remote client: sounds, shell break, eye animation and shatter particles.
        private static IEnumerator HandleRemoteClientMirrorShatter(MirrorController mirror, bool skipInitialWait)
        {
            // Callers that have already waited can skip the initial half-second delay.
            if (!skipInitialWait) { yield return new WaitForSeconds(0.5f); }
            // Uses Unity's destroyed-object check, since the mirror may be gone after the wait.
            if (!mirror) { yield break; }
            AkSoundEngine.PostEvent("Play_OBJ_crystal_shatter_01", mirror.gameObject);
            AkSoundEngine.PostEvent("Play_OBJ_pot_shatter_01", mirror.gameObject);
            AkSoundEngine.PostEvent("Play_OBJ_glass_shatter_01", mirror.gameObject);
            MinorBreakable shell = mirror.GetComponentInChildren<MinorBreakable>();
            if (shell) { shell.Break(); }
            // Waits until the broken shell is destroyed before the eye animation plays; when there
            // is no shell, this does not wait at all.
            while (shell) { yield return null; }
            var animator = mirror.GetComponentInChildren<tk2dSpriteAnimator>();
            if (animator) { animator.Play("haunted_mirror_eye"); }
            if (mirror.ShatterSystem) { mirror.ShatterSystem.SetActive(true); }
            // After 2.5 seconds the shatter particles are paused, leaving them frozen in place.
            yield return new WaitForSeconds(2.5f);
            if (mirror.ShatterSystem)
            {
                var particles = mirror.ShatterSystem.GetComponent<ParticleSystem>();
                if (particles != null) { particles.Pause(false); }
            }
        }

        // Runs the native tent-smash routine under a local lease and stops it when the session, the
        // local player, a boarding reservation or the tent no longer allow it; the lease closes either way.
        private static IEnumerator ObserveDoctorSmashSafety(EtgMultiplayerPlugin plugin,
            IEnumerator native, SmashTentController tent, PlayerController player)
        {
            // The lease is registered before any native step. The loop also ends when something
            // sets its closed flag.
            var close = new LocalDoctorActionLease { tent = tent, player = player, isSmash = true };
            plugin.localDoctorLeases.Add(close);
            try
            {
                while (!close.closed)
                {
                    // Reads the tent's smashed flag by reflection; if the field is unavailable,
                    // the value is treated as false.
                    bool hasSmashed = tent != null && NpcSmashTentHasSmashedField != null
                        && (bool)NpcSmashTentHasSmashedField.GetValue(tent);
                    bool active = tent != null && tent.gameObject.activeInHierarchy;
                    // The session counts as local only while this plugin is still the active
                    // Instance and the player may use local NPCs.
                    bool localSession = object.ReferenceEquals(Instance, plugin) && plugin.CanUseLocalNpc(player);
                    bool reserved = plugin.localBossBoardingKey != 0;
                    if (NpcCoopRules.ShouldAbortDoctorSmash(plugin.sessionStarted,
                        localSession, reserved, active, hasSmashed))
                    { break; }
                    // The native routine is stepped by hand, and completed is set only when it
                    // finishes on its own.
                    if (!native.MoveNext()) { close.completed = true; break; }
                    // Passing the native Current through lets Unity honor whatever wait the native
                    // routine yielded.
                    yield return native.Current;
                }
            }
            finally
            {
                // Runs on completion, on abort, or when this iterator is disposed: the native
                // enumerator is disposed first, then the lease is closed.
                var disposable = native as IDisposable;
                if (disposable != null) { disposable.Dispose(); }
                plugin.CloseLocalDoctorLease(close);
            }
        }
    }
}
