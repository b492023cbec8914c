/*
 * Builds client-side replicas of networked projectiles, keeps their visible state in step with
 * later updates, and removes them when removal packets arrive. CreateRemoteProjectileCore finds a
 * prefab in three steps: first with the live owner, then without an owner, then from the
 * bullet-template cache by resource key. It then charges the work governor, spawns the object and
 * registers the state in the prepared maps (staged) or the live maps. HandleProjectileRemove reads
 * a removal packet and calls DestroyRemoteProjectile for each id, which tombstones it in
 * removedProjectileIds so a later create for that id is skipped. RememberBulletTemplate fills a
 * template cache capped at 512 entries, so creates whose owner is gone can still spawn.
 */
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using System;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using System.Diagnostics;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Telemetry counters raised along the create and remove paths; this one counts creates
        /// dropped because their id was already tombstoned.
        /// </summary>
        private long projectileCreateTombstoneSkips;
        /// <summary>
        /// Raised both for tombstoned ids that matched no known replica and for each entry
        /// RememberLateCreateProjectile records.
        /// </summary>
        private long projectileUnknownRemovals;
        /// <summary>
        /// Counts late-create mailbox entries dropped by the 256-entry cap or by the two-second
        /// expiry.
        /// </summary>
        private long projectileLateCreateExpired;
        private long deadOwnerBulletSpawns;
        /// <summary>
        /// Raised when a full template cache removes a victim to make room for a new key.
        /// </summary>
        private long enemyBulletTemplateEvictions;
        /// <summary>
        /// Raised when a full template cache finds no victim; the new key is added anyway, so the
        /// cache can grow past 512.
        /// </summary>
        private long enemyBulletTemplatePinned;
        /// <summary>
        /// Snapshot values written by RefreshResourceTelemetry: the cache size and the live and
        /// pending reference counts.
        /// </summary>
        private long enemyBulletTemplateResources;
        private long enemyBulletTemplateLiveRefs;
        private long enemyBulletTemplatePendingRefs;
        /// <summary>
        /// Raised in CreateRemoteProjectileCore's catch block, once for each replica destroyed
        /// during setup.
        /// </summary>
        private long projectileCreationFailures;
        /// <summary>
        /// Each audit switch is read once, when the type initialises, from its ETGM_REPLICA_*
        /// environment variable (on only for the exact value "1").
        /// </summary>
        private static readonly bool auditNoReplicaProjectile;
        /// <summary>
        /// Disables each tk2dSpriteAnimator on the replica.
        /// </summary>
        private static readonly bool auditNoReplicaAnimator;
        /// <summary>
        /// Disables every Renderer under the replica, including inactive children.
        /// </summary>
        private static readonly bool auditNoReplicaRender;
        /// <summary>
        /// Disables the replica's specRigidbody and every Collider under it.
        /// </summary>
        private static readonly bool auditNoReplicaRigidbody;
        /// <summary>
        /// Makes CreateRemoteProjectileCore report success without creating anything.
        /// </summary>
        private static readonly bool auditNoReplicaCreation;
        /// <summary>
        /// Static, so the audit summary is logged by the first replica that has any audit switch on
        /// and by no later one.
        /// </summary>
        private static bool auditLogged;
        /// <summary>
        /// Per-type cache filled by HasCustomStart; it is true when a Projectile subclass declares
        /// its own Start.
        /// </summary>
        private static readonly Dictionary<Type, bool> customStartTypes;
        /// <summary>
        /// Counts cache misses in HasCustomStart that needed a reflection lookup.
        /// </summary>
        internal static long customStartTypeReflections;
        /// <summary>
        /// Set when a staged create is refused by the work governor's create budget.
        /// </summary>
        private bool birthGroupLastCreateDeferred;

        /// <summary>
        /// Maps a recently removed id to its expiry time, which is Time.unscaledTime plus two
        /// seconds.
        /// </summary>
        private readonly Dictionary<uint, float> lateCreateProjectileIds = new Dictionary<uint, float>();
        /// <summary>
        /// Ids in the order they were first inserted, used for capping and pruning; it can still
        /// hold ids already gone from the dictionary, and pruning skips those.
        /// </summary>
        private readonly Queue<uint> lateCreateProjectileOrder = new Queue<uint>();
        /// <summary>
        /// Reusable lists filled by GetComponentsInChildren and cleared after each use so creates
        /// do not allocate.
        /// </summary>
        private readonly List<MonoBehaviour> scratchProjectileBehaviours = new List<MonoBehaviour>();
        private readonly List<Renderer> scratchProjectileRenderers = new List<Renderer>();
        private readonly List<Collider> scratchProjectileColliders = new List<Collider>();
        /// <summary>
        /// Owner id to resource key; RememberBulletTemplate rewrites an entry only when it already
        /// holds an equal key.
        /// </summary>
        private readonly Dictionary<int, ProjectileResourceKey> ownerResourceKeys =
            new Dictionary<int, ProjectileResourceKey>();
        /// <summary>
        /// Last time each cached template was used (Time.unscaledTime); this is the recency input
        /// to eviction, with -1 when missing.
        /// </summary>
        private readonly Dictionary<ProjectileResourceKey, float> enemyBulletTemplateUse =
            new Dictionary<ProjectileResourceKey, float>();
        /// <summary>
        /// Reused set returned by ReferencedResourceKeys; its contents are replaced on the next
        /// call, so callers must not keep it.
        /// </summary>
        private readonly HashSet<ProjectileResourceKey> scratchReferencedResources =
            new HashSet<ProjectileResourceKey>();
        /// <summary>
        /// Three parallel lists rebuilt for each eviction: the same index refers to the same
        /// template's key, last use and referenced flag (1 or 0).
        /// </summary>
        private readonly List<ProjectileResourceKey>
            Enumerable_cachedKeys = new List<ProjectileResourceKey>();
        private readonly List<float> Enumerable_cachedUse =
            new List<float>();
        private readonly List<int> Enumerable_cachedRefs =
            new List<int>();

        /// <summary>
        /// Spawns and registers one replica for state. It returns true when a replica exists, when
        /// audit creation is off, or when the id is already tombstoned. It returns false when no
        /// prefab resolves, when the create budget is refused, when spawning gives no Projectile,
        /// or when setup throws. With staged set, the replica goes into the prepared maps and stays
        /// hidden; otherwise it goes live with collision and visuals applied.
        /// </summary>
        private bool CreateRemoteProjectileCore(NetworkProjectile state, bool staged)
        {
            // Returning true lets the create count as handled even though no object is made.
            if (auditNoReplicaCreation) {
                return true;
            }
            // A tombstoned id counts as handled, so no object is built for it.
            if (removedProjectileIds.Contains(state.id)) {
                // Release raced ahead of a cached create.
                projectileCreateTombstoneSkips++;
                return true;
            }
            EnemyState owner;
            // An owner counts as live only when it is known and its actor still exists.
            bool liveOwner = enemyStates.TryGetValue(state.owner, out owner)
                && owner.actor != null;
            Projectile prefab = null;
            bool clientResolvedIndex = false;
            if (liveOwner) {
                prefab = ResolveProjectilePrefab(state, owner);
            }
            // Resolves again without the owner, both when the owner is dead and when the
            // owner-based lookup fails.
            if (prefab == null) {
                prefab = ResolveProjectilePrefab(state, null);
            }
            ProjectileResourceKey projectileKey;
            // Last resort is the template cache. On a miss, a trap owner only raises a counter,
            // while any other owner is recorded as a missing enemy id.
            if (prefab == null) {
                if (!ResolveResourceKey(state, out projectileKey)
                    || !enemyBulletTemplates.TryGetValue(projectileKey, out prefab) ||
                    prefab == null) {
                    if (IsTrapOwner(state.owner)) {
                        trapBulletIndexMisses++;
                    } else {
                        missingEnemyIds.Add(state.owner);
                    }
                    return false;
                }
                // Marks that the prefab came from the template cache; this is counted below as a
                // dead-owner spawn.
                clientResolvedIndex = true;
            }
            // Milliseconds from Stopwatch ticks, e.g. 5,000,000 ticks at a frequency of 10,000,000
            // give 500 ms.
            double now = Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
            // The budget is checked only after a prefab resolves, so unresolvable creates use no
            // budget, and a refusal returns before any object exists.
            if (!workGovernor.TryConsumeCreate(1, now)) {
                workGovernor.NoteCreateDeferred(1);
                if (staged) {
                    birthGroupLastCreateDeferred = true;
                }
                return false;
            }
            // Counts spawns without a live owner, including those whose owner is alive but whose
            // prefab came only from the cache.
            if (clientResolvedIndex || !liveOwner) {
                deadOwnerBulletSpawns++;
            }
            // Paired with Exit in the finally block; returns before this point never entered, so
            // they need no Exit.
            workGovernor.Enter(4, now);
            GameObject go = null;
            try
            {
                // An old replica with the same id is destroyed without a tombstone, so this create
                // can still reuse the id.
                if (remoteProjectiles.ContainsKey(state.id))
                {
                    DestroyRemoteProjectile(state.id, false);
                }
                float explicitSampleX, explicitSampleY, explicitSampleRotation;
                // Uses the motion sample at the presentation time when one exists, otherwise the
                // sent position; the sampled rotation is stored in z.
                Vector3 spawnPosition = state.motion.TrySample(
                    replicaPresentationTime, out explicitSampleX, out explicitSampleY,
                    out explicitSampleRotation)
                    ? new Vector3(explicitSampleX, explicitSampleY,
                        explicitSampleRotation)
                    : state.position;
                // With a non-legacy clock and at least one motion sample, the clock is aligned
                // first and its sample replaces the spawn position.
                if (!SourceClock.Legacy && state.motion.Count > 0) {
                    float index = SourceClock.InitialDisplayTime(
                        replicaPresentationTime, UnityEngine.Time.unscaledTime);
                    state.clock.Align(index);
                    float initialSampleX, initialSampleY, initialSampleRotation;
                    state.clock.SampleTarget(
                        state.motion, 0.5f,
                        state.velocity.x, state.velocity.y,
                        out initialSampleX, out initialSampleY,
                        out initialSampleRotation);
                    spawnPosition = new Vector3(
                        initialSampleX, initialSampleY, initialSampleRotation);
                }
                // Chosen by the prefab: pooling-prevented bullet settings or a subclass Start both
                // require the deferred path.
                bool deferInit = PrefabNeedsDeferredReplicaInit(prefab);
                // Raised while SpawnProjectile runs; the finally block lowers it even if the spawn
                // throws.
                spawningRemoteProjectileReplica++;
                try
                {
                    go = SpawnManager.SpawnProjectile((prefab as Component).gameObject, spawnPosition, Quaternion.Euler(0f, 0f, state.angle), deferInit);
                }
                finally
                {
                    spawningRemoteProjectileReplica--;
                }
                // A spawn with no Projectile component is destroyed and the create fails before
                // any map is touched.
                Projectile p = go != null ? go.GetComponent<Projectile>() : null;
                if (p == null)
                {
                    if (go != null)
                    {
                        Destroy(go);
                    }
                    return false;
                }
                // Runs before the object is registered under state.id.
                ForgetReusedProjectileIdentity(p, state.id);
                // Caches the prefab by resource key so later creates from a dead owner can still
                // find it.
                RememberBulletTemplate(state, prefab);
                state.createdAt = Time.unscaledTime;
                // Converts to unscaled velocity, e.g. (6,0) at timeScale 0.5 gives (12,0); it is
                // zero while paused, which also avoids dividing by zero.
                Vector2 logicalVelocity = BraveTime.DeltaTime > 0f && Time.timeScale > 0f
                    ? (state.velocity / Time.timeScale)
                    : Vector2.zero;
                // Staged replicas start at the logical velocity, while live ones use
                // InitialRemoteProjectileVelocity for the spawn position.
                Vector2 initialSmoothVel = staged
                    ? logicalVelocity
                    : InitialRemoteProjectileVelocity(state, spawnPosition);
                // Resets smoothing and applied-visual bookkeeping; with visualPrimed false,
                // ApplyProjectileVisual writes every field on its next call.
                state.clientSmoothVel = initialSmoothVel;
                state.clientSnapped = false;
                state.clientHasPendingSample = false;
                state.clientPendingSampleTime = 0f;
                state.clientVisualAngle = state.angle;
                state.clientVisualAngleInit = true;
                state.visualPrimed = false;
                state.appliedStoppingTrail = false;
                state.projectile = p;
                // Staged replicas are indexed only in the prepared maps; live ones go into the
                // remote maps and get a reflection projection.
                if (staged)
                {
                    preparedProjectiles[state.id] = state;
                    preparedProjectileIds[p] = state.id;
                }
                else
                {
                    remoteProjectiles[state.id] = state;
                    remoteProjectileIds[p] = state.id;
                    RememberClientReflectionProjection(p, state.id);
                }
                // Trap bullets of kinds 3 and 4 are not counted. Trap kind 1 counts as a module
                // replica, and any other kind refreshes trapAuthoritySeenAt.
                if (IsTrapOwner(state.owner) && state.kind != 4 &&
                    state.kind != 3)
                {
                    clientTrapReplicas++;
                    int trapKind = TrapBulletKindOf(TrapBulletHash(state));
                    if (trapKind == 1)
                    {
                        clientTrapModuleReplicas++;
                    }
                    else
                    {
                        trapAuthoritySeenAt = Time.unscaledTime;
                    }
                }
                // Records receipt-to-creation latency in ms for live replicas with a known receive
                // time.
                if (!staged && state.receivedAt > 0f) {
                    PerfDangerSpawn((state.createdAt - state.receivedAt) * 1000.0);
                }
                if (!staged) {
                    PerfRemoteProjectileSpawn();
                }
                // Owner and Shooter point at the live actor, or are cleared so the replica carries
                // no stale owner.
                if (liveOwner)
                {
                    p.Owner = owner.actor;
                    p.Shooter = owner.actor.specRigidbody;
                }
                else
                {
                    p.Owner = null;
                    p.Shooter = null;
                }
                p.baseData.damage = state.damage;
                p.damageTypes = state.damageTypes;
                // Range is set to 10000, and speed is the logical speed, e.g. logical velocity
                // (3,4) gives speed 5.
                p.baseData.range = 10000f;
                p.baseData.speed = logicalVelocity.magnitude;
                // Bit 2 of flags enables player collision; enemy and projectile collision are
                // always off for replicas.
                p.collidesWithPlayer = (state.flags & 2) != 0;
                ApplyBelloProjectileOwner(state);
                p.collidesWithEnemies = false;
                p.collidesWithProjectiles = false;
                WatchProjectile(p);
                // The deferred path seeds subclass fields, then runs OnSpawned under the replica
                // counter, then calls Start only if OnSpawned left the component disabled.
                if (deferInit)
                {
                    SeedReplicaSubclassState(state, p, spawnPosition, liveOwner);
                    spawningRemoteProjectileReplica++;
                    try
                    {
                        // Let Gungeon's subclass lifecycle initialize with
                        // correct owner and damage data before networking hides
                        // anything. Subclasses such as thrown guns capture
                        // gameObject references in Start and need the visual
                        // object to exist.
                        p.OnSpawned();
                    }
                    finally
                    {
                        spawningRemoteProjectileReplica--;
                    }
                    if (!p.enabled)
                    {
                        p.Start();
                    }
                }
                else
                {
                    p.Start();
                }
                // Audit switches run after Start, so they change an initialised replica.
                if (auditNoReplicaProjectile)
                {
                    p.enabled = false;
                }
                // RENDER-ONLY suppresses presentation, never create,
                // ownership, networking or the simulation.
                if (auditNoReplicaRender)
                {
                    go.GetComponentsInChildren(true, scratchProjectileRenderers);
                    for (int i = 0; i < scratchProjectileRenderers.Count; i++)
                    {
                        scratchProjectileRenderers[i].enabled = false;
                    }
                    scratchProjectileRenderers.Clear();
                }
                // Writes the audit summary line on the first replica that has any audit switch on.
                if (auditNoReplicaProjectile || auditNoReplicaAnimator || auditNoReplicaRender || auditNoReplicaRigidbody)
                {
                    if (!auditLogged)
                    {
                        auditLogged = true;
                        LogBoth("REPLICA-AUDIT noProjectile=" + (auditNoReplicaProjectile ? 1 : 0) + " noAnimator=" + (auditNoReplicaAnimator ? 1 : 0) + " noRender=" + (auditNoReplicaRender ? 1 : 0) + " noRigidbody=" + (auditNoReplicaRigidbody ? 1 : 0) + " applied to a client replica");
                    }
                }
                // Disables every enabled behaviour except Projectile, SpeculativeRigidbody and
                // tk2dBaseSprite. When a tracking list is returned, each behaviour disabled here
                // is added to it.
                List<MonoBehaviour> disabledPresentation = BeginDisabledComponentTracking(p);
                go.GetComponentsInChildren(true, scratchProjectileBehaviours);
                for (int i = 0; i < scratchProjectileBehaviours.Count; i++)
                {
                    MonoBehaviour behaviour = scratchProjectileBehaviours[i];
                    if (!(behaviour is Projectile) && !(behaviour is SpeculativeRigidbody) && !(behaviour is tk2dBaseSprite))
                    {
                        if (behaviour.enabled)
                        {
                            behaviour.enabled = false;
                            if (disabledPresentation != null)
                            {
                                disabledPresentation.Add(behaviour);
                            }
                        }
                    }
                }

                if (auditNoReplicaAnimator)
                {
                    for (int i = 0; i < scratchProjectileBehaviours.Count; i++)
                    {
                        if (scratchProjectileBehaviours[i] is tk2dSpriteAnimator)
                        {
                            scratchProjectileBehaviours[i].enabled = false;
                        }
                    }
                }
                scratchProjectileBehaviours.Clear();
                // Presentation starts only for live replicas; staged ones are hidden instead.
                if (!staged)
                {
                    StartRemoteProjectilePresentation(p);
                }
                // Staged replicas return here and skip the collision, visual and velocity setup
                // below.
                if (staged)
                {
                    // A prepared object stays hidden until it is committed.
                    ApplyPreparedHide(state, p, go);
                    return true;
                }
                // Builds the ignore mask: obstacles and enemy layers, plus the player collider
                // when flag bit 2 is clear.
                int collisionMask = CollisionMask.LayerToMask(
                    CollisionLayer.LowObstacle, CollisionLayer.HighObstacle,
                    CollisionLayer.EnemyHitBox, CollisionLayer.EnemyCollider);
                if (!p.collidesWithPlayer) {
                    collisionMask |= CollisionMask.LayerToMask(CollisionLayer.PlayerCollider);
                }
                AddTrackedCollisionLayerIgnoreOverride(p, collisionMask);
                p.UpdateCollisionMask();
                p.specRigidbody.enabled = true;
                // Tile-map collision is switched off, and Reinitialize applies the rigidbody
                // changes made above.
                p.specRigidbody.CollideWithTileMap = false;
                p.specRigidbody.Reinitialize();
                // The state is unprimed at this point, so this call writes every visual field.
                ApplyProjectileVisual(state);
                if (auditNoReplicaRigidbody)
                {
                    p.specRigidbody.enabled = false;
                    go.GetComponentsInChildren(true, scratchProjectileColliders);
                    for (int i = 0; i < scratchProjectileColliders.Count; i++)
                    {
                        scratchProjectileColliders[i].enabled = false;
                    }
                    scratchProjectileColliders.Clear();
                }
                // In visual-only mode the rigidbody gets no velocity and is disabled below, as are
                // any Rigidbody2D simulations and the Projectile.
                p.specRigidbody.Velocity = visualOnlyReplicas ? Vector2.zero : initialSmoothVel;
                state.committedFrame = Time.frameCount;
                if (visualOnlyReplicas) {
                    // Visual object only: no simulation, no collider, no Unity
                    // Rigidbody2D.
                    p.specRigidbody.enabled = false;
                    scratchProjectileRigidbodies.Clear();
                    go.GetComponentsInChildren(true, scratchProjectileRigidbodies);
                    for (int i = 0; i < scratchProjectileRigidbodies.Count; i++) {
                        if (scratchProjectileRigidbodies[i] != null) {
                            scratchProjectileRigidbodies[i].simulated = false;
                        }
                    }
                    scratchProjectileRigidbodies.Clear();
                    p.enabled = false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Remove the whole object rather than letting it continue
                // with stale owner, damage, sprite or collision data.
                projectileCreationFailures++;
                // Logs the exception type and message along with the id before cleaning up.
                LogBoth("Remote projectile " + state.id + " initialisation failed; destroying the half-created object: " + ex.GetType().Name + " " + ex.Message);
                // Staged cleanup: removes both prepared-map entries, abandons the hide state,
                // destroys the object, clears the reference and counts a prepare failure.
                if (staged)
                {
                    preparedProjectiles.Remove(state.id);
                    if (!ReferenceEquals(state.projectile, null))
                    {
                        preparedProjectileIds.Remove(state.projectile);
                    }
                    AbandonPreparedHideState(state.id, state.projectile, true);
                    if (go != null)
                    {
                        Destroy(go);
                    }
                    state.projectile = null;
                    birthGroupPrepareFailures++;
                    return false;
                }
                NetworkProjectile existing;
                // Live cleanup touches the maps only when they hold this same state object;
                // otherwise only the new object is destroyed.
                if (remoteProjectiles.TryGetValue(state.id, out existing) && ReferenceEquals(existing, state))
                {
                    if (!ReferenceEquals(state.projectile, null))
                    {
                        StopRemoteProjectilePresentation(state.projectile, false, 0, false);
                        remoteProjectileIds.Remove(state.projectile);
                        ForgetPooledProjectileState(state.projectile);
                    }
                    remoteProjectiles.Remove(state.id);
                    if (!ReferenceEquals(state.projectile, null))
                    {
                        UnityEngine.Object.Destroy((state.projectile as Component).gameObject);
                    }
                }
                else if (go != null)
                {
                    Destroy(go);
                }
                return false;
            }
            finally
            {
                // Runs on every exit after Enter, including exceptions, and settles the create
                // cost in milliseconds.
                double end = Stopwatch.GetTimestamp() * 1000.0 /
                    Stopwatch.Frequency;
                workGovernor.Exit(end);
                workGovernor.SettleProjectileCreate(end - now);
            }
        }

        /// <summary>
        /// Returns false for a null prefab and true for pooling-prevented bullet settings; in any
        /// other case the answer is whether the prefab's type has a custom Start.
        /// </summary>
        private static bool PrefabNeedsDeferredReplicaInit(Projectile prefab)
        {
            if (prefab == null)
            {
                return false;
            }
            if (prefab.BulletScriptSettings != null && prefab.BulletScriptSettings.preventPooling)
            {
                return true;
            }
            return HasCustomStart(prefab.GetType());
        }

        /// <summary>
        /// Base Projectile and null return false. Other types are checked once by reflection and
        /// then cached, e.g. a subclass that declares Start gives true, and one that only inherits
        /// Projectile.Start gives false.
        /// </summary>
        private static bool HasCustomStart(Type type)
        {
            if (type == null || type == typeof(Projectile))
            {
                return false;
            }
            bool cached;
            if (customStartTypes.TryGetValue(type, out cached))
            {
                return cached;
            }
            MethodInfo start = type.GetMethod("Start",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            customStartTypeReflections++;
            bool value = start != null &&
                start.DeclaringType != typeof(Projectile);
            customStartTypes[type] = value;
            return value;
        }

        /// <summary>
        /// Only for ownerless RobotechProjectile replicas with no target point yet. The target is
        /// set 10 units ahead along the angle, e.g. angle 90 at (2,3) gives (2,13).
        /// </summary>
        private static void SeedReplicaSubclassState(NetworkProjectile state,
            Projectile projectile, Vector3 spawnPosition, bool liveOwner)
        {
            if (liveOwner || projectile == null || state == null)
            {
                return;
            }
            RobotechProjectile robotech = projectile as RobotechProjectile;
            if (robotech == null || robotech.initialOverrideTargetPoint.HasValue)
            {
                return;
            }
            Vector3 direction = Quaternion.Euler(0f, 0f, state.angle) * Vector3.right;
            robotech.initialOverrideTargetPoint = new Vector2(
                spawnPosition.x + direction.x * 10f,
                spawnPosition.y + direction.y * 10f);
        }

        /// <summary>
        /// Writes state to the replica only where it differs from the last applied values (applied*
        /// fields and appliedFlags). While visualPrimed is false every field is written, and it
        /// ends by marking the state primed.
        /// </summary>
        private void ApplyProjectileVisual(NetworkProjectile state)
        {
            Projectile p = state.projectile;
            if (p == null)
            {
                return;
            }

            bool primed = state.visualPrimed;
            // XOR finds a change in bit 64, e.g. flags 64 with appliedFlags 0 leaves bit 64 set.
            if (!primed || ((state.flags ^ state.appliedFlags) & 64) != 0)
            {
                p.IsReflectedBySword = (state.flags & 64) != 0 || ProjectileReflectionAgunimNative.IsReflectable(p);
            }
            if (!primed || state.appliedDamage != state.damage)
            {
                p.baseData.damage = state.damage;
                state.appliedDamage = state.damage;
            }
            if (!primed || state.appliedDamageTypes != state.damageTypes)
            {
                p.damageTypes = state.damageTypes;
                state.appliedDamageTypes = state.damageTypes;
            }
            // Compared with the component rather than applied state. Switching player collision
            // off adds the player collider to the tracked ignore override.
            bool collides = (state.flags & 2) != 0;
            if (p.collidesWithPlayer != collides)
            {
                p.collidesWithPlayer = collides;
                if (!collides)
                {
                    AddTrackedCollisionLayerIgnoreOverride(p, CollisionMask.LayerToMask(CollisionLayer.PlayerCollider));
                }
                p.UpdateCollisionMask();
            }
            if (state.reflection != null)
            {
                ApplyProjectileReflectionComponents(state);
            }
            ApplyMeduziProjectileVisual(state.id, p);
            if (hosting)
            {
                CaptureMeduziProjectileVisual(state.id, p);
            }
            // Reapply the trail-stop renderer state only on its edge.
            ProjectileTrailRendererController trail;
            // Flag bit 16 turns the trail to stopping once per replica, then updates lifetime on
            // change and emit from bit 32.
            if ((state.flags & 16) != 0)
            {
                trail = p.TrailRendererController;
                if (trail != null && trail.customTrailRenderer != null)
                {
                    if (!state.appliedStoppingTrail)
                    {
                        trail.isStopping = true;
                        state.appliedStoppingTrail = true;
                    }
                    if (!primed ||
                        state.appliedStoppingTrailLifetime != state.stoppingTrailLifetime)
                    {
                        trail.customTrailRenderer.lifeTime = state.stoppingTrailLifetime;
                        state.appliedStoppingTrailLifetime = state.stoppingTrailLifetime;
                    }
                    bool emit = (state.flags & 32) != 0;
                    if (!primed ||
                        ((state.appliedFlags & 32) != 0) != emit)
                    {
                        trail.customTrailRenderer.emit = emit;
                    }
                }
            }
            // With no sprite or collection, the flags are recorded and the state is marked primed
            // without touching rotation or sprite fields.
            if (p.sprite == null || p.sprite.Collection == null)
            {
                state.appliedFlags = state.flags;
                state.visualPrimed = true;
                return;
            }
            // Low-pass the displayed angle; large jumps snap straight to the
            // network angle.
            float targetAngle = state.angle;
            // Wraps delta into -180..180; C# % keeps the sign, so -350 becomes 10. Deltas over 90°
            // or under 0.01° snap to the target, otherwise 35% is closed each call, e.g. visual 10
            // and network 40 give 20.5.
            if (state.clientVisualAngleInit)
            {
                float delta = (state.angle - state.clientVisualAngle) % 360f;
                if (delta > 180f)
                {
                    delta -= 360f;
                }
                else if (delta < -180f)
                {
                    delta += 360f;
                }
                if (delta > 90f || delta < -90f ||
                    (delta > -0.01f && delta < 0.01f))
                {
                    targetAngle = state.angle;
                }
                else
                {
                    targetAngle = state.clientVisualAngle + delta * 0.35f;
                }
            }
            state.clientVisualAngle = targetAngle;
            state.clientVisualAngleInit = true;
            // Rotation is written only when it moves more than 0.001° from the last applied angle.
            if (!primed || Mathf.Abs(targetAngle - state.appliedAngle) > 0.001f)
            {
                p.transform.rotation = Quaternion.Euler(0f, 0f, targetAngle);
                state.appliedAngle = targetAngle;
            }
            // A sprite id past the collection's definitions is ignored and the current sprite
            // kept.
            if (state.spriteId < p.sprite.Collection.spriteDefinitions.Length && p.sprite.spriteId != state.spriteId)
            {
                p.sprite.spriteId = (int)state.spriteId;
            }
            if (!primed || state.appliedScale.x != state.scale.x || state.appliedScale.y != state.scale.y)
            {
                p.sprite.scale = new Vector3(state.scale.x, state.scale.y, 1f);
                state.appliedScale = state.scale;
            }
            bool flipX = (state.flags & 4) != 0;
            if (!primed || p.sprite.FlipX != flipX) {
                p.sprite.FlipX = flipX;
            }
            bool flipY = (state.flags & 8) != 0;
            if (!primed || p.sprite.FlipY != flipY) {
                p.sprite.FlipY = flipY;
            }
            // Flag bit 1 switches black-bullet state in either direction, only when it differs
            // from the current state.
            if ((state.flags & 1) != 0 && !p.IsBlackBullet)
            {
                p.BecomeBlackBullet();
            }
            else if ((state.flags & 1) == 0 && p.IsBlackBullet)
            {
                p.ReturnFromBlackBullet();
            }
            state.appliedFlags = state.flags;
            state.visualPrimed = true;
        }

        /// <summary>
        /// Removal packet layout: byte 6 holds the id count, byte 7 the terminal-effect bits, and
        /// 4-byte ids start at byte 8; e.g. three ids need at least 20 bytes.
        /// </summary>
        private void HandleProjectileRemove(byte[] packet)
        {
            if (packet == null || packet.Length < 8 ||
                packet.Length < 8 + packet[6] * 4)
            {
                return;
            }
            // A single-id removal may carry the terminal collision and an
            // optional explosion for the released projectile.
            if (packet[6] == 1 &&
                (packet.Length == 28 || packet.Length == 44))
            {
                uint releasedId = BitConverter.ToUInt32(packet, 8);
                NetworkProjectile released;
                // Looks up the id in the live, pending and prepared maps in that order.
                if (!remoteProjectiles.TryGetValue(releasedId, out released) &&
                    !pendingProjectiles.TryGetValue(releasedId, out released) &&
                    !preparedProjectiles.TryGetValue(releasedId, out released)) {
                    released = null;
                }
                // The collision is stored only when one of bits 8, 16 or 32 of byte 7 is set; the
                // explosion needs only the 44-byte length.
                if (released != null && (packet[7] & 56) != 0)
                {
                    released.terminalCollision =
                        new RemoteProjectileCollision {
                            x = BitConverter.ToSingle(packet, 12),
                            y = BitConverter.ToSingle(packet, 16),
                            normalX = BitConverter.ToSingle(packet, 20),
                            normalY = BitConverter.ToSingle(packet, 24)
                        };
                }
                if (released != null && packet.Length == 44) {
                    released.terminalExplosion =
                        new RemoteProjectileExplosion {
                            position = new Vector2(
                                BitConverter.ToSingle(packet, 28),
                                BitConverter.ToSingle(packet, 32)),
                            sourceNormal = new Vector2(
                                BitConverter.ToSingle(packet, 36),
                                BitConverter.ToSingle(packet, 40))
                        };
                }
            }
            // Each id is tombstoned and given the same terminal-effect byte.
            for (int i = 0; i < packet[6]; i++)
            {
                DestroyRemoteProjectile(BitConverter.ToUInt32(packet, 8 + i * 4), true,
                    packet[7]);
            }
        }

        /// <summary>
        /// Removes one replica from whichever map holds it. With tombstone, the id is added to
        /// removedProjectileIds so a later create for it is skipped. Pending entries with a birth
        /// group are reported released, and prepared ones are replayed and abandoned so they never
        /// become visible. Live replicas are pooled or destroyed and their state returned.
        /// </summary>
        private void DestroyRemoteProjectile(uint id, bool tombstone,
            byte terminalEffects = 0)
        {
            NetworkProjectile state;
            NetworkProjectile pending = null;
            NetworkProjectile prepared = null;
            bool known = remoteProjectiles.TryGetValue(id, out state);
            if (!known && pendingProjectiles.TryGetValue(id, out pending))
            {
                known = true;
            }
            if (!known && preparedProjectiles.TryGetValue(id, out prepared))
            {
                known = true;
            }
            if (tombstone)
            {
                removedProjectileIds.Add(id);
                if (!known)
                {
                    projectileUnknownRemovals++;
                }
                if (pending != null && pending.birthGroupKey != 0)
                {
                    birthGroupLedger.NoteReleased(pending.birthGroupKey,
                        id, Time.unscaledTime);
                }
                else if (prepared != null)
                {
                    // Release won before only hidden content existed. The
                    // object must never become visible.
                    birthGroupLedger.NoteCommitTombstoned(
                        prepared.birthGroupKey, id, Time.unscaledTime);
                    ReplayPreparedRemoteProjectileTerminal(
                        id, prepared, terminalEffects);
                    AbandonPreparedProjectile(prepared, false);
                }
            }
            RetireMineFlayerTrail(id);
            ForgetMeduziProjectileVisual(id);
            pendingProjectiles.Remove(id);
            // Ids not in the live map end here, and the pending state (possibly null) is returned.
            if (!known || !remoteProjectiles.TryGetValue(id, out state))
            {
                ReturnClientNetworkProjectile(pending);
                return;
            }
            if (state.createdAt > 0f) {
                PerfDangerTerminal((Time.unscaledTime - state.createdAt) * 1000.0);
            }
            // Runs before the id mapping is removed.
            RememberClientReflectionProjection(state.projectile, id);
            if (!ReferenceEquals(state.projectile, null))
            {
                remoteProjectileIds.Remove(state.projectile);
            }
            Projectile p = state.projectile;
            DrawSmoothing.Clear(p);
            StopRemoteProjectilePresentation(p, tombstone, terminalEffects, false);
            RestoreReusedComponentState(p);
            // Regular Gungeon projectiles return to the pool; projectiles
            // that cannot be pooled are destroyed.
            if (p != null && !TryReturnProjectileToPool(p))
            {
                UnityEngine.Object.Destroy((p as Component).gameObject);
            }
            remoteProjectiles.Remove(id);
            ReturnClientNetworkProjectile(state);
        }

        /// <summary>
        /// Records an id removed before its create arrived. A known id gets a fresh two-second
        /// expiry but keeps its queue position. A new id first evicts the oldest entries while the
        /// dictionary holds 256 or more.
        /// </summary>
        private void RememberLateCreateProjectile(uint id)
        {
            // The client receipt already happened as an unknown removal. Keep
            // a tiny bounded mailbox of recently removed IDs, so a late create
            // is recognized before any expensive sprite/physics object exists.
            // Expiration is intentionally bounded: an ID must eventually become
            // unslotted after a legitimately lost create.
            projectileUnknownRemovals++;
            PruneLateCreateProjectiles();
            float existingExpiry;
            if (lateCreateProjectileIds.TryGetValue(id, out existingExpiry))
            {
                lateCreateProjectileIds[id] = Time.unscaledTime + 2.0f;
                return;
            }
            while (lateCreateProjectileIds.Count >= 256 &&
                lateCreateProjectileOrder.Count > 0)
            {
                uint oldest = lateCreateProjectileOrder.Dequeue();
                if (lateCreateProjectileIds.Remove(oldest))
                {
                    projectileLateCreateExpired++;
                }
            }
            lateCreateProjectileIds[id] = Time.unscaledTime + 2.0f;
            lateCreateProjectileOrder.Enqueue(id);
        }

        /// <summary>
        /// Pops expired ids from the queue front and skips ids already gone from the dictionary. It
        /// stops at the first unexpired head, so entries behind it wait until it expires.
        /// </summary>
        private void PruneLateCreateProjectiles()
        {
            if (lateCreateProjectileOrder.Count == 0)
            {
                return;
            }
            float now = Time.unscaledTime;
            while (lateCreateProjectileOrder.Count > 0)
            {
                uint oldest = lateCreateProjectileOrder.Peek();
                float expiry;
                if (!lateCreateProjectileIds.TryGetValue(oldest, out expiry))
                {
                    lateCreateProjectileOrder.Dequeue();
                    // This ID was already recovered by its create packet.
                    continue;
                }
                if (expiry > now)
                {
                    return;
                }
                lateCreateProjectileOrder.Dequeue();
                lateCreateProjectileIds.Remove(oldest);
                projectileLateCreateExpired++;
            }
        }

        /// <summary>
        /// Returns semicolon-separated key=value counters, or null when there is no plugin
        /// instance.
        /// </summary>
        internal static string ProjectileTombstoneCounters()
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null)
            {
                return null;
            }
            return "tombstoneSkips=" + p.projectileTombstoneSkips +
                ";createTombstoneSkips=" + p.projectileCreateTombstoneSkips +
                ";unknownRemovals=" + p.projectileUnknownRemovals +
                ";lateCreateAttempted=" + p.projectileLateCreateAttempted +
                ";lateCreateRecovered=" + p.projectileLateCreateRecovered +
                ";lateCreateExpired=" + p.projectileLateCreateExpired +
                ";lateCreatePending=" + p.lateCreateProjectileIds.Count;
        }

        /// <summary>
        /// Records the prefab against the state's resource key. When the cache holds 512 or more
        /// entries and the key is new, the policy picks a victim from keys, last-use times and
        /// reference flags; -1 means no eviction. The entry is then stored with the current time.
        /// </summary>
        private void RememberBulletTemplate(NetworkProjectile state, Projectile prefab)
        {
            NoteRemoteProjectile(state, prefab);
            if (prefab == null)
            {
                return;
            }
            ProjectileResourceKey key;
            if (!ResolveResourceKey(state, out key))
            {
                return;
            }
            if (enemyBulletTemplates.Count >= 512 && !enemyBulletTemplates.ContainsKey(key))
            {
                int liveRefs, pendingRefs;
                HashSet<ProjectileResourceKey> referenced =
                    ReferencedResourceKeys(out liveRefs, out pendingRefs);
                Enumerable_cachedKeys.Clear();
                Enumerable_cachedUse.Clear();
                Enumerable_cachedRefs.Clear();
                foreach (KeyValuePair<ProjectileResourceKey, Projectile> kv in enemyBulletTemplates) {
                    float last;
                    if (!enemyBulletTemplateUse.TryGetValue(kv.Key, out last)) {
                        last = -1f;
                    }
                    Enumerable_cachedKeys.Add(kv.Key);
                    Enumerable_cachedUse.Add(last);
                    Enumerable_cachedRefs.Add(referenced.Contains(kv.Key) ? 1 : 0);
                }
                int victim = ProjectileTemplateCachePolicy.SelectVictim(
                    Enumerable_cachedKeys.ToArray(),
                    Enumerable_cachedUse.ToArray(),
                    Enumerable_cachedRefs.ToArray());
                if (victim >= 0)
                {
                    ProjectileResourceKey oldKey = Enumerable_cachedKeys[victim];
                    enemyBulletTemplates.Remove(oldKey);
                    enemyBulletTemplateUse.Remove(oldKey);
                    enemyBulletTemplateEvictions++;
                }
                else
                {
                    enemyBulletTemplatePinned++;
                }
            }
            enemyBulletTemplates[key] = prefab;
            enemyBulletTemplateUse[key] = Time.unscaledTime;
            ProjectileResourceKey current;
            // Rewrites the owner's entry only when it already equals this key, so it adds no new
            // owners.
            if (ownerResourceKeys.TryGetValue(state.owner, out current) &&
                current.Equals(key))
            {
                ownerResourceKeys[state.owner] = key;
            }
        }

        /// <summary>
        /// Refreshes the template-cache snapshot counters; the returned set itself is not used.
        /// </summary>
        private void RefreshResourceTelemetry()
        {
            int liveRefs, pendingRefs;
            ReferencedResourceKeys(out liveRefs, out pendingRefs);
            enemyBulletTemplateResources = enemyBulletTemplates.Count;
            enemyBulletTemplateLiveRefs = liveRefs;
            enemyBulletTemplatePendingRefs = pendingRefs;
            ownerResourceIndexSize = ownerResourceKeys.Count;
        }

        /// <summary>
        /// Counts projectiles, not distinct keys, whose key resolves and is cached, e.g. three live
        /// projectiles on one key give liveRefs 3 and a set of one; prepared replicas are not
        /// counted.
        /// </summary>
        private HashSet<ProjectileResourceKey> ReferencedResourceKeys(
            out int liveRefs, out int pendingRefs)
        {
            scratchReferencedResources.Clear();
            liveRefs = 0;
            pendingRefs = 0;
            foreach (KeyValuePair<uint, NetworkProjectile> kv in remoteProjectiles)
            {
                ProjectileResourceKey key;
                if (!ResolveResourceKey(kv.Value, out key) ||
                    !enemyBulletTemplates.ContainsKey(key))
                {
                    continue;
                }
                scratchReferencedResources.Add(key);
                liveRefs++;
            }
            foreach (KeyValuePair<uint, NetworkProjectile> kv in pendingProjectiles)
            {
                ProjectileResourceKey key;
                if (!ResolveResourceKey(kv.Value, out key) ||
                    !enemyBulletTemplates.ContainsKey(key))
                {
                    continue;
                }
                scratchReferencedResources.Add(key);
                pendingRefs++;
            }
            return scratchReferencedResources;
        }

        /// <summary>
        /// Clears the list and shrinks capacity above 256 down to 128, e.g. 300 becomes 128 while
        /// 200 stays.
        /// </summary>
        private static void ResetFloorProjectileList<T>(List<T> list)
        {
            list.Clear();
            if (list.Capacity > 256)
            {
                list.Capacity = 128;
            }
        }
    }
}
