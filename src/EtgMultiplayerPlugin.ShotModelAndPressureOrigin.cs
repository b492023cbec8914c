 /*
  * Decides whether a teammate's replicated player shot can be drawn from a straight-line motion
  * model, and tracks that model's seeds, reanchors and demotions as frames arrive. It also resets
  * all player-shot bookkeeping, and on clients it replaces the Predator gun's native target choice
  * with the nearest network enemy replica in the owner's room. The rest records which collider
  * moved in a pressure-plate collision. Harmony hooks on collision creation, copy, inverse and
  * cleanup carry a per-frame origin keyed by the CollisionData object, and the plate's trigger
  * prefix reads it. Door-to-plate bindings are captured when a door is assigned a plate and are
  * later used to match pressure-door events by id and position.
  */
 using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Reflection;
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
        /// Returns true only when every check passes: the model is not in Legacy mode, the prefab
        /// is exactly Projectile, the gun module is not charged, there is no override motion, no
        /// homing or bullet-script component is present, and a supplied live instance agrees with
        /// the prefab.
        /// </summary>
        private bool PlayerShotModelEligible(NetworkProjectile identity, Projectile prefab,
            Projectile live)
        {
            if (identity == null || prefab == null || PlayerShotModel.Legacy) return false;
            // Exact type comparison, so any subclass of Projectile is rejected, not just unrelated
            // types.
            if (prefab.GetType() != typeof(Projectile)) return false;
            // The charged check also answers true when the gun or module cannot be resolved, so
            // unresolved shots end up ineligible.
            if (PlayerShotModelModuleCharged(identity)) return false;
            if (PlayerShotHasOverrideMotion(prefab)) return false;
            if (PlayerShotHasForbiddenComponent(prefab)) return false;
            // UpdateTeammateShotModel passes null here on a shot's first frame, so only the prefab
            // is judged there.
            if (live != null && !PlayerShotModelSampleMatchesPrefab(live, prefab)) return false;
            return true;
        }
        /// <summary>
        /// Reads a public instance field named OverrideMotionModule by reflection. The FieldInfo is
        /// cached per runtime type, including a null for types without the field, so each type is
        /// looked up once. Returns true only when the field exists and holds a non-null value.
        /// </summary>
        private static bool PlayerShotHasOverrideMotion(Projectile prefab)
        {
            Type type = prefab.GetType();
            FieldInfo field;
            if (!playerShotOverrideMotionFields.TryGetValue(type, out field))
            {
                field = type.GetField("OverrideMotionModule",
                    BindingFlags.Instance | BindingFlags.Public);
                playerShotOverrideMotionFields[type] = field;
            }
            return field != null && field.GetValue(prefab) != null;
        }
        /// <summary>
        /// Matches components by simple type name, so a same-named type in any namespace also
        /// counts. The static scratch list is shared with PlayerShotHasBounceModifier and is
        /// emptied before and after each scan so it keeps no component references between calls.
        /// </summary>
        private static bool PlayerShotHasForbiddenComponent(Projectile prefab)
        {
            scratchPlayerShotComponents.Clear();
            prefab.GetComponents(scratchPlayerShotComponents);
            for (int i = 0; i < scratchPlayerShotComponents.Count; i++)
            {
                Component component = scratchPlayerShotComponents[i];
                if (component == null) continue;
                string name = component.GetType().Name;
                if (name == "BulletScriptBehavior" || name == "HomingModifier"
                    || name == "LockOnHomingModifier")
                {
                    scratchPlayerShotComponents.Clear();
                    return true;
                }
            }
            scratchPlayerShotComponents.Clear();
            return false;
        }
        /// <summary>
        /// Same name scan as the forbidden-component check, but for a different set of modifiers; a
        /// null projectile gives false.
        /// </summary>
        private static bool PlayerShotHasBounceModifier(Projectile projectile)
        {
            if (projectile == null) return false;
            scratchPlayerShotComponents.Clear();
            projectile.GetComponents(scratchPlayerShotComponents);
            for (int i = 0; i < scratchPlayerShotComponents.Count; i++)
            {
                Component component = scratchPlayerShotComponents[i];
                if (component == null) continue;
                string name = component.GetType().Name;
                if (name == "BounceProjModifier" || name == "TeleportProjModifier"
                    || name == "PierceProjModifier" || name == "HungryProjectileModifier")
                {
                    scratchPlayerShotComponents.Clear();
                    return true;
                }
            }
            scratchPlayerShotComponents.Clear();
            return false;
        }
        /// <summary>
        /// The interval grows with load and the bounds are exclusive. For example, 30 shots give
        /// 0.05, exactly 48 still give 0.05, 60 give 0.075, and 150 give 0.1.
        /// </summary>
        private static float PlayerShotNonModelInterval(int activeLocalShotCount)
        {
            if (activeLocalShotCount > 120) return 0.1f;
            if (activeLocalShotCount > 48) return 0.075f;
            return 0.05f;
        }
        /// <summary>
        /// Repeats the prefab's component and override-motion checks on the live instance, after
        /// requiring the same runtime type.
        /// </summary>
        private static bool PlayerShotModelSampleMatchesPrefab(Projectile live,
            Projectile prefab)
        {
            if (live == null || prefab == null || live.GetType() != prefab.GetType()) return false;
            if (PlayerShotHasForbiddenComponent(live)) return false;
            if (PlayerShotHasOverrideMotion(live)) return false;
            return true;
        }
        /// <summary>
        /// True means not modelable. It is returned when the wire template resolves to no gun, when
        /// the module index cannot be looked up or yields null, or when the module's shoot style is
        /// Charged.
        /// </summary>
        private bool PlayerShotModelModuleCharged(NetworkProjectile identity)
        {
            Gun gun = ResolveWireGun(identity.template);
            if (gun == null) return true;
            ProjectileModule module;
            return !TryGunShotModule(gun, identity.module, out module)
                || module == null || module.shootStyle == ProjectileModule.ShootStyle.Charged;
        }
        /// <summary>
        /// existing is false on the first frame seen for this shot. That frame computes eligibility
        /// and resets the model fields. Later frames either reseed the model with the latest
        /// position and velocity, reanchor it after a velocity change, or demote the shot. A
        /// demotion clears modelEligible, and this method never sets it back for an existing shot.
        /// </summary>
        private void UpdateTeammateShotModel(PlayerShot shot, bool existing,
            float mappedSource)
        {
            if (PlayerShotModel.Legacy || SourceClock.Legacy || shot == null
                || shot.frame == null) return;
            NetworkProjectile identity = shot.frame;
            if (!existing)
            {
                shot.modelEligible = PlayerShotModelEligible(identity,
                    ResolvePlayerShotPrefab(identity), null);
                shot.modelSamples = 0;
                shot.modelLinear = false;
                shot.modelBounceReanchors = 0;
                // Puts the last reanchor ten time units before zero so the spacing check is
                // unlikely to block the first bounce.
                shot.modelLastReanchorTime = -10f;
                if (shot.modelEligible) playerShotModelFramesRendered++;
            }
            else if (shot.modelEligible)
            {
                // Counts a correction only for shots still on the model; demoted shots are not
                // counted.
                playerShotModelCorrectionsApplied++;
            }
            if (!shot.modelEligible) return;
            float vx = identity.velocity.x;
            float vy = identity.velocity.y;
            // The first sample only seeds position and velocity. Linear motion needs a later frame
            // whose velocity agrees.
            if (shot.modelSamples == 0)
            {
                shot.model.Seed(mappedSource, identity.position.x,
                    identity.position.y, identity.position.z, vx, vy);
                shot.modelSamples = 1;
                return;
            }
            bool velocityChanged = PlayerShotVelocityChanged(vx, vy,
                shot.model.vx, shot.model.vy);
            if (velocityChanged)
            {
                // A reanchor is allowed at most 8 times, only if enough mapped time has passed
                // since the last one, and only for a finite, nonzero velocity. The squared-speed
                // bound means speed above 0.001. For example, vx=0.0005 and vy=0 give 2.5e-7,
                // which fails, so the shot is demoted instead.
                bool reanchor = shot.modelBounceReanchors < 8
                    && mappedSource - shot.modelLastReanchorTime
                        >= PlayerShotModelMinBounceReanchorInterval
                    && IsFinite(vx) && IsFinite(vy) && vx * vx + vy * vy > 0.000001f;
                if (reanchor)
                {
                    shot.modelBounceReanchors++;
                    shot.modelLastReanchorTime = mappedSource;
                    shot.model.Seed(mappedSource, identity.position.x,
                        identity.position.y, identity.position.z, vx, vy);
                    // Resetting to one sample means another agreeing frame is needed before linear
                    // motion resumes.
                    shot.modelSamples = 1;
                    shot.modelLinear = false;
                    return;
                }
                // Demotion is sticky: later calls return early once modelEligible is false.
                shot.modelEligible = false;
                shot.modelLinear = false;
                playerShotModelDemotionsObserved++;
                return;
            }
            shot.model.Seed(mappedSource, identity.position.x,
                identity.position.y, identity.position.z, vx, vy);
            // Caps the counter so long-lived shots cannot overflow into negative values.
            if (shot.modelSamples < int.MaxValue) shot.modelSamples++;
            // Two agreeing samples, the seed plus one matching frame, switch the shot to linear
            // extrapolation.
            if (shot.modelSamples >= 2) shot.modelLinear = true;
        }
        /// <summary>
        /// Runs only when PlayerShotModel.Diag is set, and at most once per 5 seconds of unscaled
        /// time. corr is the sum of the visual, angle and position counters, which are also listed
        /// in that order in parentheses.
        /// </summary>
        private void PlayerShotModelDiagLog()
        {
            if (!PlayerShotModel.Diag) return;
            float now = Time.unscaledTime;
            if (now - playerShotModelDiagAt < 5f) return;
            playerShotModelDiagAt = now;
            LogBoth("[shots-model] role=" + (IsClient ? "client" : "host")
                + " created=" + playerShotModelCreated
                + " warn=" + playerShotModelWarmups
                + " corr=" + (playerShotModelCorrectionsVisual
                    + playerShotModelCorrectionsAngle
                    + playerShotModelCorrectionsPosition)
                + "(" + playerShotModelCorrectionsVisual + "/"
                + playerShotModelCorrectionsAngle + "/"
                + playerShotModelCorrectionsPosition + ")"
                + " keep=" + playerShotModelKeepalives
                + " demote=" + playerShotModelDemotions
                + " ineligible=" + playerShotModelIneligible
                + " frames=" + playerShotModelFramesSent
                + " bytes=" + playerShotModelBytesSent
                + " recvFrames=" + playerShotModelFramesRendered
                + " recvCorr=" + playerShotModelCorrectionsApplied
                + " extrap=" + playerShotModelExtrapFrames
                + " hold=" + playerShotModelHoldFrames
                + " recvDemote=" + playerShotModelDemotionsObserved
                + " scanUs=" + TicksToMicros(playerShotModelScanTicks)
                + " encodeUs=" + TicksToMicros(playerShotModelEncodeTicks));
        }
        /// <summary>
        /// Multiplies before dividing to keep precision. For example, with a Stopwatch frequency of
        /// 10,000,000, 25,000 ticks give 2,500 microseconds. Zero or negative ticks give 0.
        /// </summary>
        private static long TicksToMicros(long ticks)
        {
            if (ticks <= 0L) return 0L;
            return ticks * 1000000L / System.Diagnostics.Stopwatch.Frequency;
        }
        private void ClearPlayerShotState()
        {
            // Copies the shots out before the dictionary is cleared so their visuals can still be
            // destroyed after all maps are reset.
            List<PlayerShot> destroyed = new List<PlayerShot>(teammateShots.Values);
            // A fresh object no longer equals any lifetime reference taken before this reset.
            playerShotLifetime = new object();
            ClearPlayerShotProduction();
            teammateShots.Clear();
            ClearChallengeFriendlyFire();
            playerShotOwners.Clear();
            // Resets each per-slot source offset in place rather than replacing the array.
            for (int i = 0; i < playerShotSourceOffset.Length; i++) playerShotSourceOffset[i].Reset();
            localPlayerShotOwner = null;
            localPlayerShots.Clear();
            pendingPlayerShotReplays.Clear();
            endedTeammateShots.Clear();
            pendingPlayerShotEnds.Clear();
            loggedEndedLatchIds.Clear();
            shotDropLogSuppressed = 0L;
            shotEndArrivalLogs = 0;
            teammateTrailZoneLogs = 0;
            playerShotTimer = 0f;
            // Counts every shot discarded by the reset as ended before its visual is destroyed.
            teammateShotsEnded += destroyed.Count;
            for (int i = 0; i < destroyed.Count; i++) DestroyPlayerShotVisual(destroyed[i]);
            ClearTeammateShotVisualPool();
            teammateShotPool.Clear();
            ClearPlayerMeshState();
        }
        /// <summary>
        /// Patches at most once, because a stored ProcessNearestEnemy method marks the hook as
        /// installed. If either native method cannot be found, it logs and leaves the game's Update
        /// unpatched.
        /// </summary>
        private void InstallPredatorLockOnHooks(Harmony harmony)
        {
            if (predatorProcessNearestEnemy != null) return;
            MethodInfo update = AccessTools.Method(typeof(PredatorGunController), "Update",
                Type.EmptyTypes);
            MethodInfo processNearest = AccessTools.Method(typeof(PredatorGunController),
                "ProcessNearestEnemy", new Type[] { typeof(AIActor) });
            if (update == null || processNearest == null)
            {
                LogBoth("Predator lock-on hooks failed: PredatorGunController.Update or"
                    + " ProcessNearestEnemy is missing; native control flow kept.");
                return;
            }
            predatorProcessNearestEnemy = processNearest;
            harmony.Patch(update, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                "PredatorLockOnUpdatePrefix"));
            LogBoth("Predator lock-on client takeover installed (client owner only; host path"
                + " unchanged).");
        }
        /// <summary>
        /// Returning true lets the native Update run; returning false skips it. Native behaviour is
        /// kept when there is no session, on the host, or when there is no Gun. When the gun has no
        /// player owner or the owner has no room, the native Update is skipped with no target
        /// processing.
        /// </summary>
        private static bool PredatorLockOnUpdatePrefix(PredatorGunController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (__instance == null || plugin == null || !plugin.sessionStarted
                || !plugin.IsClient) return true;
            Gun gun = __instance.GetComponent<Gun>();
            if (gun == null) return true;
            PlayerController owner = gun.CurrentOwner as PlayerController;
            if (owner == null) return false;
            RoomHandler room = owner.CurrentRoom;
            if (room == null) return false;
            AIActor target = null;
            // A failed lookup is reported and leaves target null. ProcessNearestEnemy is still
            // invoked below with null.
            try { target = plugin.NearestReplicaInRoom(room, owner.unadjustedAimPoint.XY()); }
            catch (Exception e) { plugin.PredatorLockOnFailed(e); }
            try
            {
                // Calls the native method by reflection so its own handling of the chosen target
                // is reused; only the choice of target is replaced.
                predatorProcessNearestEnemy.Invoke(__instance,
                    new object[] { target });
                plugin.PredatorLockOnTicked(target);
            }
            catch (Exception e)
            {
                plugin.PredatorLockOnFailed(e);
            }
            return false;
        }
        /// <summary>
        /// Picks the living, unquarantined network replica on the local floor whose floored center
        /// cell is valid and lies in the given room, choosing the one closest to the aim point. For
        /// example, a center at (3.7, -0.2) maps to cell (3, -1). Because equal distances are
        /// skipped, a tie keeps the first enemy encountered.
        /// </summary>
        private AIActor NearestReplicaInRoom(RoomHandler room, Vector2 aimPoint)
        {
            if (room == null || enemyStates.Count == 0) return null;
            GameManager manager = GameManager.Instance;
            if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null)
                return null;
            AIActor best = null;
            float bestDistance = float.MaxValue;
            foreach (KeyValuePair<int, EnemyState> pair in enemyStates)
            {
                EnemyState state = pair.Value;
                if (state == null || state.gone || state.actor == null
                    || state.floor != myFloor) continue;
                AIActor actor = state.actor;
                if (!IsNetworkEnemyReplica(actor)
                    || actor.GetComponentInChildren<NativeEnemyQuarantine>() != null
                    || actor.healthHaver == null || actor.healthHaver.IsDead) continue;
                Vector2 center = actor.CenterPosition;
                IntVector2 cell = new IntVector2(Mathf.FloorToInt(center.x),
                    Mathf.FloorToInt(center.y));
                if (!manager.Dungeon.data.CheckInBoundsAndValid(cell)
                    || manager.Dungeon.data.GetAbsoluteRoomFromPosition(cell) != room) continue;
                float distance = Vector2.Distance(aimPoint, center);
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = actor;
            }
            return best;
        }
        /// <summary>
        /// Counts every tick, and every tick with a target, but logs only the first of each.
        /// </summary>
        private void PredatorLockOnTicked(AIActor target)
        {
            predatorLockOnFrames++;
            if (predatorLockOnFrames == 1L)
                LogBoth("Predator lock-on client takeover active: replica target resolution"
                    + " on, native ProcessNearestEnemy reused.");
            if (target == null) return;
            predatorLockOnTargets++;
            if (predatorLockOnTargets == 1L)
                LogBoth("Predator lock-on client takeover first target instance="
                    + target.GetInstanceID() + " guid=" + target.EnemyGuid);
        }
        /// <summary>
        /// The first three failures are always logged. After that, a failure is logged only when at
        /// least 10 seconds of real time have passed since the last logged one.
        /// </summary>
        private void PredatorLockOnFailed(Exception e)
        {
            predatorLockOnFailures++;
            float time = Time.realtimeSinceStartup;
            if (predatorLockOnFailures > 3L && time - predatorLockOnLastFailureLog
                < 10f) return;
            predatorLockOnLastFailureLog = time;
            LogBoth("Predator lock-on client takeover failed (" + predatorLockOnFailures + "): "
                + e);
        }
        /// <summary>
        /// SingleCollision captures an origin in its prefix and stores it in its postfix. SetAll
        /// from a cast result drops the entry for the overwritten object, SetAll from another
        /// CollisionData copies the source's origin, GetInverse hands the origin to the inverted
        /// result, and Cleanup removes the entry.
        /// </summary>
        private void InstallPressureCollisionOriginHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(PhysicsEngine), "SingleCollision"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "PressureOriginSinglePrefix"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "PressureOriginSinglePostfix"));
            harmony.Patch(typeof(CollisionData).GetMethod("SetAll",
                    new Type[] { typeof(LinearCastResult) }),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "PressureOriginSetPrefix"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "PressureOriginSetPostfix"));
            harmony.Patch(typeof(CollisionData).GetMethod("SetAll",
                    new Type[] { typeof(CollisionData) }),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "PressureOriginCopyPrefix"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "PressureOriginSetPostfix"));
            harmony.Patch(typeof(CollisionData).GetMethod("GetInverse"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "PressureOriginInversePostfix"));
            harmony.Patch(typeof(CollisionData).GetMethod("Cleanup"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "PressureOriginCleanupPrefix"));
        }
        /// <summary>
        /// Client only. One collider must belong to the primary player's rigidbody. playerPixel
        /// then holds whichever collider is not the player's, and the pair counts only if that
        /// collider belongs to the rigidbody of a bound plate whose binding is still in the loaded
        /// dungeon.
        /// </summary>
        private bool PressureOriginPair(PixelCollider mover, PixelCollider target)
        {
            if (!IsClient || !sessionStarted || mover == null || target == null
                || mover == target) return false;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController player = manager == null ? null : manager.PrimaryPlayer;
            if (player == null || player.specRigidbody == null) return false;
            bool localMoves = player.specRigidbody.PixelColliders.Contains(mover);
            PixelCollider playerPixel = localMoves ? target : mover;
            if (!localMoves && !player.specRigidbody.PixelColliders.Contains(target)) return false;
            for (int i = 0; i < pressureDoorBindings.Count; i++)
            {
                PressurePlate plate = pressureDoorBindings[i].plate;
                if (plate != null && plate.specRigidbody != null
                    && plate.specRigidbody.PixelColliders.Contains(playerPixel)
                    && PressureDoorBindingInWorld(pressureDoorBindings[i])) return true;
            }
            return false;
        }
        /// <summary>
        /// An origin is returned only if it was stored this frame, under the current contact
        /// generation, and its mover and target match the collision's colliders in either
        /// orientation. Otherwise the result is null.
        /// </summary>
        private PressureCollisionOrigin FindPressureOrigin(CollisionData collision)
        {
            PressureCollisionOrigin origin;
            if (collision == null || !pressureCollisionOrigins.TryGetValue(collision, out origin)
                || origin.frame != Time.frameCount || origin.generation != pressureContactGeneration
                || (collision.MyPixelCollider != origin.mover
                    || collision.OtherPixelCollider != origin.target)
                    && (collision.MyPixelCollider != origin.target
                    || collision.OtherPixelCollider != origin.mover)) return null;
            return origin;
        }
        private void StorePressureOrigin(CollisionData collision,
            PressureCollisionOrigin origin)
        {
            // The first store of a new frame discards every earlier entry, so the map holds one
            // frame at most.
            if (pressureCollisionOriginFrame != Time.frameCount)
            {
                pressureCollisionOrigins.Clear();
                pressureCollisionOriginFrame = Time.frameCount;
            }
            if (collision == null) return;
            // Any old entry for this object is removed even when nothing new is stored, so a null
            // origin acts as a removal.
            pressureCollisionOrigins.Remove(collision);
            if (origin == null || origin.frame != Time.frameCount
                || origin.generation != pressureContactGeneration
                || pressureCollisionOrigins.Count >= 256) return;
            if (collision.MyPixelCollider == origin.mover
                    && collision.OtherPixelCollider == origin.target
                || collision.MyPixelCollider == origin.target
                    && collision.OtherPixelCollider == origin.mover)
                pressureCollisionOrigins.Add(collision, origin);
        }
        /// <summary>
        /// The object is being overwritten by a fresh cast result, so its origin is dropped. A null
        /// state makes the shared postfix store nothing.
        /// </summary>
        public static void PressureOriginSetPrefix(CollisionData __instance,
            LinearCastResult __0, out object __state)
        {
            __state = null;
            EtgMultiplayerPlugin plugin = Instance; if (plugin == null) return;
            try { plugin.pressureCollisionOrigins.Remove(__instance); }
            catch (Exception e) { plugin.ReportPressureContactFailure("pressure-origin", e.Message); }
        }
        /// <summary>
        /// Captures an origin only when the mover collider belongs to the moving body and the pair
        /// involves the player and a bound plate. Harmony carries it to the postfix through
        /// __state.
        /// </summary>
        public static void PressureOriginSinglePrefix(SpeculativeRigidbody __0,
            PixelCollider __1, PixelCollider __3, out object __state)
        {
            __state = null;
            EtgMultiplayerPlugin plugin = Instance; if (plugin == null) return;
            try
            {
                if (__0 != null && __0.PixelColliders.Contains(__1)
                    && plugin.PressureOriginPair(__1, __3))
                    __state = new PressureCollisionOrigin { body = __0, mover = __1, target = __3,
                        frame = Time.frameCount, generation = plugin.pressureContactGeneration };
            }
            catch (Exception e) { plugin.ReportPressureContactFailure("pressure-origin", e.Message); }
        }
        /// <summary>
        /// Keeps the origin only if the returned collision has exactly the captured body and
        /// colliders in the original orientation. Otherwise it stores null, which removes any
        /// entry.
        /// </summary>
        public static void PressureOriginSinglePostfix(CollisionData __result, object __state)
        {
            EtgMultiplayerPlugin plugin = Instance; if (plugin == null) return;
            try
            {
                PressureCollisionOrigin origin = __state as PressureCollisionOrigin;
                if (__result == null || origin == null || __result.MyRigidbody != origin.body
                    || __result.MyPixelCollider != origin.mover
                    || __result.OtherPixelCollider != origin.target) origin = null;
                plugin.StorePressureOrigin(__result, origin);
            }
            catch (Exception e) { plugin.ReportPressureContactFailure("pressure-origin", e.Message); }
        }
        /// <summary>
        /// Reads the source's origin before the copy runs and clears the destination's stale entry.
        /// The shared postfix then stores it on the destination.
        /// </summary>
        public static void PressureOriginCopyPrefix(CollisionData __instance,
            CollisionData __0, out object __state)
        {
            __state = null;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            try
            {
                __state = plugin.FindPressureOrigin(__0);
                plugin.pressureCollisionOrigins.Remove(__instance);
            }
            catch (Exception e) { plugin.ReportPressureContactFailure("pressure-origin", e.Message); }
        }
        public static void PressureOriginSetPostfix(CollisionData __instance, object __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            try { plugin.StorePressureOrigin(__instance, __state as PressureCollisionOrigin); }
            catch (Exception e) { plugin.ReportPressureContactFailure("pressure-origin", e.Message); }
        }
        /// <summary>
        /// The inverted result swaps the colliders, which StorePressureOrigin accepts because it
        /// checks both orientations.
        /// </summary>
        public static void PressureOriginInversePostfix(CollisionData __instance,
            CollisionData __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            try { plugin.StorePressureOrigin(__result, plugin.FindPressureOrigin(__instance)); }
            catch (Exception e) { plugin.ReportPressureContactFailure("pressure-origin", e.Message); }
        }
        public static void PressureOriginCleanupPrefix(CollisionData __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __0 == null) return;
            try { plugin.pressureCollisionOrigins.Remove(__0); }
            catch (Exception e) { plugin.ReportPressureContactFailure("pressure-origin", e.Message); }
        }
        /// <summary>
        /// moverKnown is false when no current origin exists for this collision. playerIsMover
        /// compares the recorded mover with the player's collider.
        /// </summary>
        private void ResolvePressureCollisionOrigin(PressureContact contact,
            CollisionData collision, PixelCollider playerPixels)
        {
            PressureCollisionOrigin origin = FindPressureOrigin(collision);
            contact.moverKnown = origin != null;
            contact.playerIsMover = origin != null && origin.mover == playerPixels;
        }
        private void ClearPressureCollisionOrigins()
        {
            pressureCollisionOrigins.Clear();
            // Time.frameCount never equals -1, so the next store treats the frame as new.
            pressureCollisionOriginFrame = -1;
        }
        /// <summary>
        /// Records each pressure plate a door is given so contacts and events can later be tied to
        /// a door.
        /// </summary>
        private void InstallPressureDoorBindingHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(DungeonDoorController),
                    "AssignPressurePlate"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "PressureDoorAssignedPostfix"));
        }
        /// <summary>
        /// Walks backward so RemoveAt does not skip entries, pruning bindings whose door or plate
        /// has been destroyed. If the same door and plate pair is already present, it returns
        /// before adding a duplicate.
        /// </summary>
        public static void PressureDoorAssignedPostfix(DungeonDoorController __instance,
            PressurePlate __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || __0 == null) return;
            for (int i = plugin.pressureDoorBindings.Count - 1; i >= 0; i--)
            {
                PressureDoorBinding existing = plugin.pressureDoorBindings[i];
                if (existing.door == null || existing.plate == null)
                    plugin.pressureDoorBindings.RemoveAt(i);
                else if (existing.door == __instance && existing.plate == __0) return;
            }
            plugin.pressureDoorBindings.Add(new PressureDoorBinding
            { door = __instance, plate = __0 });
        }
        /// <summary>
        /// True only when the plate's room and at least one of the door's upstream or downstream
        /// rooms are in the current dungeon's room list.
        /// </summary>
        private static bool PressureDoorBindingInWorld(PressureDoorBinding binding)
        {
            if (binding.door == null || binding.plate == null) return false;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.Dungeon == null || manager.Dungeon.data == null
                || manager.Dungeon.data.rooms == null) return false;
            RoomHandler plateRoom = binding.plate.transform.position.GetAbsoluteRoom();
            List<RoomHandler> rooms = manager.Dungeon.data.rooms;
            return plateRoom != null && rooms.Contains(plateRoom)
                && (rooms.Contains(binding.door.upstreamRoom)
                    || rooms.Contains(binding.door.downstreamRoom));
        }
        /// <summary>
        /// Requires a positive door id and finite coordinates. A binding matches on environment id
        /// and on door and plate positions within tolerance. If two bindings match, the result is
        /// false rather than a guess. Dead bindings are pruned during the scan.
        /// </summary>
        private bool TryFindPressureDoorBinding(PressureDoorEvent value,
            out DungeonDoorController door, out PressurePlate plate)
        {
            door = null;
            plate = null;
            if (value.DoorId <= 0 || !IsFinite(value.DoorX) || !IsFinite(value.DoorY)
                || !IsFinite(value.PlateX) || !IsFinite(value.PlateY)) return false;
            PressureDoorBinding match = null;
            for (int i = pressureDoorBindings.Count - 1; i >= 0; i--)
            {
                PressureDoorBinding binding = pressureDoorBindings[i];
                if (binding.door == null || binding.plate == null)
                {
                    pressureDoorBindings.RemoveAt(i);
                    continue;
                }
                if (!PressureDoorBindingInWorld(binding)
                    || EnvironmentId(8, binding.door) != value.DoorId
                    || !PressureDoorPositionMatches(binding.door.transform.position,
                        value.DoorX, value.DoorY)
                    || !PressureDoorPositionMatches(binding.plate.transform.position,
                        value.PlateX, value.PlateY)) continue;
                if (match != null) return false;
                match = binding;
            }
            if (match == null) return false;
            door = match.door;
            plate = match.plate;
            return true;
        }
        /// <summary>
        /// Each axis must be within 0.0625 inclusive. For example, an x of 10.05 against 10.0
        /// passes, while 10.07 fails.
        /// </summary>
        private static bool PressureDoorPositionMatches(Vector3 position, float x, float y)
        {
            return Mathf.Abs(position.x - x) <= 0.0625f
                && Mathf.Abs(position.y - y) <= 0.0625f;
        }
        private void InstallPressureDoorContactHooks(Harmony harmony)
        {
            // The origin hooks are installed first, so contacts sampled by the plate prefix can
            // find the collision's origin.
            InstallPressureCollisionOriginHooks(harmony);
            harmony.Patch(AccessTools.Method(typeof(PressurePlate), "HandleEnterTriggerCollision"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PressureContactPrefix"),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "PressureContactFinalizer"));
        }
        /// <summary>
        /// Ghost players never trigger plates. On clients, a plate whose door terminal has already
        /// been applied ignores contact. Otherwise a scope is pushed that links to any enclosing
        /// scope, and it is handed to the finalizer through __state. A failed sample is reported,
        /// but the native handler still runs.
        /// </summary>
        public static bool PressureContactPrefix(PressurePlate __instance,
            SpeculativeRigidbody __0, SpeculativeRigidbody __1, CollisionData __2,
            out object __state)
        {
            __state = null;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return true;
            if (plugin.sessionStarted && __0 != null)
            {
                PlayerController ghost = __0.GetComponent<PlayerController>();
                if (ghost != null && ghost.IsGhost) return false;
            }
            if (plugin.IsClient && plugin.sessionStarted)
            {
                for (int i = 0; i < plugin.pressureDoorTerminals.Count; i++)
                {
                    if (!plugin.pressureDoorTerminals[i].applied
                        || plugin.pressureDoorTerminals[i].plate != __instance) continue;
                    return false;
                }
            }
            // Outside a client session with no enclosing scope, the native handler runs without
            // sampling.
            if (plugin.activePressureContact == null && (!plugin.IsClient
                || !plugin.sessionStarted)) return true;
            PressureContactScope scope = new PressureContactScope
            {
                owner = plugin,
                previous = plugin.activePressureContact,
                generation = plugin.pressureContactGeneration,
                plate = __instance
            };
            plugin.activePressureContact = scope;
            __state = scope;
            try { plugin.SamplePressureContact(scope, __0, __1, __2); }
            catch (Exception e) { plugin.ReportPressureContactFailure("pressure-contact", "Pressure contact capture failed: " + e.Message); }
            return true;
        }
    }
}
