/*
 * Mirrors client-side item effects that touch enemies, fire and goop to the host as
 * environment-trap requests, and applies those requests on the host. Client hooks are Harmony
 * prefixes and postfixes that gate on a running client session, mostly on actions by the primary
 * player. They pack their parameters into one int id and send it with a kind code from 198 to 203
 * through SendCustomEnvironmentTrapRequest, while Bloodthirst and some cheese wheel contacts queue
 * enemy hits directly. Each host prefix recognizes its own kind, validates the sending peer's
 * slot, floor and distance, applies the effect, acknowledges with code 1 (or 3 on rejection) and
 * returns false so the original handler skips the request. Throttle dictionaries are keyed per
 * floor and cleared whenever myFloor changes, and a fire effect seen on a trail zone, heat ring or
 * radial igniter is cached for host-side ignition.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Reflection handles into non-public game members; each use checks for null and skips the
        /// work when a handle could not be resolved.
        /// </summary>
        private static readonly FieldInfo BloodthirstPlayerField;
        private static readonly FieldInfo BoomerangThrowerField;
        private static readonly FieldInfo SpawnOnReloadGunField;
        private static readonly FieldInfo BasicBeamBonesField;
        /// <summary>
        /// Read only for straight ice beams, to rebuild the beam line from its origin and length
        /// when the beam has too few bones.
        /// </summary>
        private static readonly FieldInfo BasicBeamDistanceField = typeof(BasicBeamController).GetField("m_distance", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo BasicBeamGetBonePosMethod;

        // Bloodthirst throttle: 1フレーム=1datagramのスパムを0.2秒バッチ(≤5 datagram/秒)に間引く。
        private int clientBloodthirstFloor;
        /// <summary>
        /// Damage accrued per enemy id since its last forwarded hit; it is sent as one hit when the
        /// flush rule allows.
        /// </summary>
        private readonly Dictionary<int, float> clientBloodthirstPendingDamage = new Dictionary<int, float>();
        /// <summary>
        /// Unscaled time of the last flush per enemy id; a missing entry counts as -999, so the
        /// first frame in range sees a very large elapsed time.
        /// </summary>
        private readonly Dictionary<int, float> clientBloodthirstLastFlushAt = new Dictionary<int, float>();
        /// <summary>
        /// Unscaled time at which each enemy id last received a forwarded Bloodthirst hit.
        /// </summary>
        private readonly Dictionary<int, float> clientBloodthirstHitAt = new Dictionary<int, float>();
        /// <summary>
        /// Floor the beam throttle entries belong to; a change of myFloor clears
        /// clientBeamGoopLastSentAt.
        /// </summary>
        private int clientBeamGoopFloor;
        /// <summary>
        /// Last send time per beam, keyed by Unity instance id, compared with a 0.15 second
        /// interval by the send rule.
        /// </summary>
        private readonly Dictionary<int, float> clientBeamGoopLastSentAt = new Dictionary<int, float>();
        /// <summary>
        /// Reused buffer for beam bone positions; it is cleared and refilled on each send, so the
        /// per-frame postfix does not allocate a new list.
        /// </summary>
        private readonly List<Vector2> clientBeamGoopScratchBones = new List<Vector2>();

        /// <summary>
        /// Runs after Bloodthirst's movement update on the client and turns the aura's per-frame
        /// damage into batched hits on replicated enemies. Damage comes from the game's Bloodthirst
        /// settings and each enemy's distance, then accumulates per enemy and is forwarded through
        /// QueueEnemyHit.
        /// </summary>
        private static void ClientBloodthirstPostMovementPostfix(Bloodthirst __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || !GameManager.HasInstance)
            {
                return;
            }

            PlayerController owner = BloodthirstPlayerField == null ? null : BloodthirstPlayerField.GetValue(__instance) as PlayerController;
            PlayerController primary = GameManager.Instance.PrimaryPlayer;
            BloodthirstSettings settings = GameManager.Instance.BloodthirstOptions;
            // Missing settings give zero radius and zero damage, which the forwarding rule
            // receives as they are.
            float bloodthirstRadius = settings == null ? 0f : (float)settings.Radius;
            float bloodthirstDps = settings == null ? 0f : (float)settings.DamagePerSecond;
            // The owner is dereferenced below only after this gate; the third argument is true
            // only when the owner exists, is the primary player and is in a room.
            if (!MasteryHiddenFloorRules.ShouldForwardClientBloodthirstAura(
                plugin.IsClient,
                plugin.sessionStarted,
                owner != null && owner == primary && owner.CurrentRoom != null,
                owner != null && owner.IsGhost,
                owner != null && owner.IsStealthed,
                Dungeon.IsGenerating,
                BraveTime.DeltaTime,
                bloodthirstRadius,
                bloodthirstDps))
            {
                return;
            }

            // Entries are keyed by enemy id, so they are dropped when the client's floor changes
            // rather than carried into the next floor.
            if (plugin.clientBloodthirstFloor != plugin.myFloor)
            {
                plugin.clientBloodthirstFloor = plugin.myFloor;
                plugin.clientBloodthirstPendingDamage.Clear();
                plugin.clientBloodthirstLastFlushAt.Clear();
                plugin.clientBloodthirstHitAt.Clear();
            }

            // Candidates come from the owner's current room, filled into the shared
            // clientItemReplicaTargets list.
            List<AIActor> roomEnemies = plugin.PlayerReplicaRoomTargets(owner.CurrentRoom, plugin.clientItemReplicaTargets);
            // The squared comparison avoids a square root; with radius 5 the limit is 25, and an
            // enemy exactly 5 units away is excluded because the test is greater-or-equal.
            float radiusSq = bloodthirstRadius * bloodthirstRadius;
            // Damage scales with frame time: 10 damage per second at a 1/60 second frame adds
            // about 0.167 to the pending total.
            float frameDamage = bloodthirstDps * BraveTime.DeltaTime;
            float now = Time.unscaledTime;
            for (int i = 0; i < roomEnemies.Count; i++)
            {
                AIActor enemy = roomEnemies[i];
                if (enemy == null || !enemy.CanBeBloodthirsted || enemy.IsGone || enemy.healthHaver == null || enemy.healthHaver.IsDead)
                {
                    continue;
                }
                if ((enemy.CenterPosition - owner.CenterPosition).sqrMagnitude >= radiusSq)
                {
                    continue;
                }
                int enemyId;
                EnemyState state;
                // Only enemies the client can map to a replicated id on its own floor are damaged;
                // others are skipped without accruing anything.
                if (!plugin.TryFindEnemy(enemy.healthHaver, out enemyId, out state) || state.floor != plugin.myFloor)
                {
                    continue;
                }

                float pending;
                if (!plugin.clientBloodthirstPendingDamage.TryGetValue(enemyId, out pending))
                {
                    pending = 0f;
                }
                pending += frameDamage;
                float lastFlush;
                if (!plugin.clientBloodthirstLastFlushAt.TryGetValue(enemyId, out lastFlush))
                {
                    lastFlush = -999f;
                }
                // The rule receives the accumulated damage, the seconds since the last flush, and
                // the constants 1, 0.2 and 0.05; at 60 frames per second a 0.2 second window
                // gathers roughly 12 frames of damage into one hit.
                if (!MasteryHiddenFloorRules.ShouldFlushAuraAccumulatedDamage(
                    pending,
                    now - lastFlush,
                    1f,
                    0.2f,
                    0.05f))
                {
                    // Not flushed yet, so the running total is kept for the next frame.
                    plugin.clientBloodthirstPendingDamage[enemyId] = pending;
                    continue;
                }
                // The total is reset and the flush time stamped before queueing, so the next
                // window starts from zero.
                plugin.clientBloodthirstPendingDamage[enemyId] = 0f;
                plugin.clientBloodthirstLastFlushAt[enemyId] = now;
                plugin.clientBloodthirstHitAt[enemyId] = now;
                // The whole pending amount goes out as one normal-category hit with no direction
                // and no damage type.
                plugin.QueueEnemyHit(enemyId, state, pending, Vector2.zero, CoreDamageTypes.None, DamageCategory.Normal, false, null, false, 32, 0f);
            }
        }

        /// <summary>
        /// Applies a fire effect on the host to a normal, non-harmless enemy while
        /// applyingEffectAttributionSlot holds the requesting player's slot. The previous slot is
        /// saved and restored in a finally block, so nested calls and exceptions from ApplyEffect
        /// leave the field as it was.
        /// </summary>
        private static void ApplyHostFireEffectToActor(EtgMultiplayerPlugin plugin, AIActor actor, int slot, GameActorFireEffect fire)
        {
            if (plugin == null || actor == null || fire == null || !actor.IsNormalEnemy || actor.IsHarmlessEnemy)
            {
                return;
            }
            int previous = plugin.applyingEffectAttributionSlot;
            plugin.applyingEffectAttributionSlot = slot;
            try
            {
                actor.ApplyEffect(fire);
            }
            finally
            {
                plugin.applyingEffectAttributionSlot = previous;
            }
        }

        /// <summary>
        /// Prefers the fire effect cached from the first trail zone, heat ring or radial igniter
        /// seen on this machine, falling back to ResolveCompanionIgniteFireEffect when none has
        /// been cached.
        /// </summary>
        private static GameActorFireEffect ResolveStandardFireEffect()
        {
            return cachedCompanionIgniteFireEffect != null ? cachedCompanionIgniteFireEffect : ResolveCompanionIgniteFireEffect();
        }

        /// <summary>
        /// After a projectile trail damage zone spawns, caches its fire effect if none is cached
        /// yet. When the rule accepts the zone's damage and fire settings on a running client, it
        /// starts a sync coroutine tied to the current floor.
        /// </summary>
        private static void ClientTrailZoneOnSpawnedPostfix(ProjectileTrailDamageZone __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null)
            {
                return;
            }
            // The cache is filled on any machine, client or host, before the client gate below.
            if (__instance.FireEffect != null && cachedCompanionIgniteFireEffect == null)
            {
                cachedCompanionIgniteFireEffect = __instance.FireEffect;
            }
            if (!MasteryHiddenFloorRules.ShouldSyncClientTrailZone(
                plugin.IsClient,
                plugin.sessionStarted,
                __instance.damageToDeal,
                __instance.AppliesFire))
            {
                return;
            }
            plugin.StartCoroutine(plugin.ClientTrailZoneSyncRoutine(__instance, plugin.myFloor));
        }

        /// <summary>
        /// Host-side handler for kind 203: ignites one replicated enemy on behalf of a remote
        /// player. Returning true lets the original request handler run for requests of other kinds
        /// or when this machine is not hosting.
        /// </summary>
        private static bool ApplyTrailZoneFireTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsTrailZoneFireTrapRequest(
                !__instance.IsClient && __instance.hosting,
                __instance.sessionStarted,
                direction,
                203,
                id))
            {
                return true;
            }
            Peer peer;
            EnemyState state;
            // Rejects with ack 3 in any of these cases: the slot's player is down, the peer is
            // unknown or has no position, the peer or the enemy is on another floor, the enemy is
            // missing or dead, or the peer is more than 64 units from the enemy (4096 is 64
            // squared).
            if (__instance.IsCoopDown(slot) ||
                !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                !__instance.enemyStates.TryGetValue(id, out state) || state == null || state.floor != __instance.hostFloorCounter ||
                state.actor == null || state.actor.healthHaver == null || state.actor.healthHaver.IsDead ||
                ((Vector2)peer.netPos - state.actor.CenterPosition).sqrMagnitude > 4096f)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            // The request's position plays no part here; the target is found by id alone and the
            // distance is measured from the enemy's own center.
            ApplyHostFireEffectToActor(__instance, state.actor, slot, ResolveStandardFireEffect());
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// After a boomerang hits something on the client, asks the host to stun the hit enemy when
        /// the primary player threw it. The thrower is read both from Owner and from the reflected
        /// field, and a match on either counts as local.
        /// </summary>
        private static void ClientBoomerangStunPostfix(BoomerangProjectile __instance, CollisionData __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || __0 == null || __0.OtherRigidbody == null)
            {
                return;
            }
            AIActor replicaActor = __0.OtherRigidbody.aiActor;
            if (replicaActor == null || replicaActor.healthHaver == null || replicaActor.behaviorSpeculator == null)
            {
                return;
            }

            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            PlayerController thrower = BoomerangThrowerField == null ? null : BoomerangThrowerField.GetValue(__instance) as PlayerController;
            bool fromLocal = primary != null && (__instance.Owner == primary || thrower == primary);
            int enemyId = 0;
            EnemyState enemyState;
            // An enemy found on another floor is treated as id 0 so the rule can reject it.
            if (plugin.TryFindEnemy(replicaActor.healthHaver, out enemyId, out enemyState) && enemyState.floor != plugin.myFloor)
            {
                enemyId = 0;
            }
            if (!MasteryHiddenFloorRules.ShouldSendClientBoomerangStunRequest(
                plugin.IsClient,
                plugin.sessionStarted,
                fromLocal,
                enemyId,
                __instance.StunDuration))
            {
                return;
            }
            // The enemy id and stun duration, in tenths per the method name, share one int, and
            // only positive packed values are sent.
            int packed = MasteryHiddenFloorRules.PackEnemyIdAndDurationTenths(enemyId, __instance.StunDuration);
            if (packed > 0)
            {
                plugin.SendCustomEnvironmentTrapRequest(packed, replicaActor.CenterPosition, 202, 0);
            }
        }

        /// <summary>
        /// Host-side handler for kind 202: unpacks the enemy id and stun seconds from the request
        /// id and stuns that enemy for the requesting player.
        /// </summary>
        private static bool ApplyBoomerangStunTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsBoomerangStunTrapRequest(
                !__instance.IsClient && __instance.hosting,
                __instance.sessionStarted,
                direction,
                202,
                id))
            {
                return true;
            }
            int enemyId;
            float stunSeconds;
            if (!MasteryHiddenFloorRules.TryUnpackEnemyIdAndDurationTenths(id, out enemyId, out stunSeconds))
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            Peer peer;
            EnemyState state;
            // Same validation as the fire trap, plus a check for the behavior speculator, since
            // the stun goes through it.
            if (__instance.IsCoopDown(slot) ||
                !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                !__instance.enemyStates.TryGetValue(enemyId, out state) || state == null || state.floor != __instance.hostFloorCounter ||
                state.actor == null || state.actor.healthHaver == null || state.actor.healthHaver.IsDead ||
                state.actor.behaviorSpeculator == null ||
                ((Vector2)peer.netPos - state.actor.CenterPosition).sqrMagnitude > 4096f)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            // An enemy that is already stunned has its stun updated with the new duration rather
            // than started again.
            if (state.actor.behaviorSpeculator.IsStunned)
            {
                state.actor.behaviorSpeculator.UpdateStun(stunSeconds);
            }
            else
            {
                state.actor.behaviorSpeculator.Stun(stunSeconds);
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Postfix on the heat ring trigger. Its first two float arguments are packed as radius and
        /// duration, its fire effect argument fills the cache, and its sprite gives the world
        /// position sent to the host as kind 201. The request needs both the effect and the sprite.
        /// </summary>
        private static void ClientHeatRingTriggerPostfix(float __0, float __1, GameActorFireEffect __2, tk2dBaseSprite __3)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
            {
                return;
            }
            if (__2 != null && cachedCompanionIgniteFireEffect == null)
            {
                cachedCompanionIgniteFireEffect = __2;
            }
            if (!MasteryHiddenFloorRules.ShouldSendClientHeatRingRequest(
                plugin.IsClient,
                plugin.sessionStarted,
                __2 != null && __3 != null,
                __0,
                __1))
            {
                return;
            }
            // As with the other packed requests, a packed value of zero or less sends nothing.
            int packed = MasteryHiddenFloorRules.PackRadiusAndDurationTenths(__0, __1);
            if (packed > 0)
            {
                plugin.SendCustomEnvironmentTrapRequest(packed, __3.WorldCenter, 201, 0);
            }
        }

        /// <summary>
        /// Does the same as the heat ring postfix for a TemporaryRadialIgniter, using its Radius,
        /// Lifespan and transform position; both send kind 201 and share one host handler.
        /// </summary>
        private static void ClientTempRadialIgniterStartPostfix(TemporaryRadialIgniter __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null)
            {
                return;
            }
            if (__instance.igniteEffect != null && cachedCompanionIgniteFireEffect == null)
            {
                cachedCompanionIgniteFireEffect = __instance.igniteEffect;
            }
            if (!MasteryHiddenFloorRules.ShouldSendClientHeatRingRequest(
                plugin.IsClient,
                plugin.sessionStarted,
                __instance.igniteEffect != null,
                __instance.Radius,
                __instance.Lifespan))
            {
                return;
            }
            int packed = MasteryHiddenFloorRules.PackRadiusAndDurationTenths(__instance.Radius, __instance.Lifespan);
            if (packed > 0)
            {
                plugin.SendCustomEnvironmentTrapRequest(packed, __instance.transform.position.XY(), 201, 0);
            }
        }

        /// <summary>
        /// Host-side handler for kind 201: unpacks radius and duration and starts
        /// HostHeatRingIgniteRoutine at the requested position on the current host floor.
        /// </summary>
        private static bool ApplyHeatRingIgniteTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsHeatRingIgniteTrapRequest(
                !__instance.IsClient && __instance.hosting,
                __instance.sessionStarted,
                direction,
                201,
                id))
            {
                return true;
            }
            float radius;
            float duration;
            if (!MasteryHiddenFloorRules.TryUnpackRadiusAndDurationTenths(id, out radius, out duration))
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            Peer peer;
            // No enemy is named in this request, so the distance check compares the peer with the
            // requested position; a missing dungeon also rejects.
            if (__instance.IsCoopDown(slot) ||
                !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                ((Vector2)peer.netPos - position).sqrMagnitude > 4096f ||
                !GameManager.HasInstance || GameManager.Instance.Dungeon == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            // When no fire effect can be resolved, no routine starts, but the request is still
            // acknowledged with code 1.
            GameActorFireEffect fireEffect = ResolveStandardFireEffect();
            if (fireEffect != null)
            {
                __instance.StartCoroutine(__instance.HostHeatRingIgniteRoutine(__instance.hostFloorCounter, slot, position, radius, duration, fireEffect));
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Runs last among prefixes on SpawnObjectOnReloadPressed's coroutine. On clients it swaps
        /// that coroutine for EmptyItemRoutine when the spawned object would create goop or a
        /// radial igniter, or when the gun has pickup id 196; returning true keeps the original.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static bool ClientSpawnOnReloadPrefix(SpawnObjectOnReloadPressed __instance, ref IEnumerator __result)
        {
            // When ClientItemAuthorityPrefix returns true, or there is no instance, the original
            // runs unchanged.
            if (ClientItemAuthorityPrefix() || __instance == null)
            {
                return true;
            }
            Gun childGun = __instance.GetComponent<Gun>();
            // A gun with pickup id 550 always keeps the original behavior.
            if (childGun != null && childGun.PickupObjectId == 550)
            {
                return true;
            }
            GameObject go = __instance.SpawnObject;
            // Projectile spawners are left to the original; only objects that are not projectiles
            // can be suppressed.
            if (go == null || go.GetComponent<Projectile>() != null)
            {
                return true;
            }
            bool drip = childGun != null && childGun.PickupObjectId == 196;
            bool goop = go.GetComponent<GoopDoer>() != null ||
                        go.GetComponent<DeadlyDeadlyGoopManager>() != null ||
                        go.GetComponent<GoopPlaceable>() != null;
            bool radialIgniter = go.GetComponent<TemporaryRadialIgniter>() != null;
            if (!drip && !goop && !radialIgniter)
            {
                return true;
            }
            // Setting __result and returning false makes Harmony return the empty routine instead
            // of the original coroutine.
            __result = EmptyItemRoutine();
            return false;
        }

        /// <summary>
        /// Postfix on the spawn step: when the primary player triggered it on a running client,
        /// starts a coroutine that asks the host to ignite goop along the gun's barrel.
        /// </summary>
        private static void ClientSpawnOnReloadDoSpawnPostfix(SpawnObjectOnReloadPressed __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || __instance == null || __0 == null)
            {
                return;
            }
            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (__0 != primary)
            {
                return;
            }
            plugin.StartCoroutine(plugin.ClientSpawnOnReloadIgniteRoutine(__instance, primary, plugin.myFloor));
        }

        /// <summary>
        /// Waits out the trigger's DelayTime, then sends one mode 0 goop-line request from the
        /// gun's barrel, 2.5 units long with radius 2, along the barrel's facing.
        /// </summary>
        private IEnumerator ClientSpawnOnReloadIgniteRoutine(SpawnObjectOnReloadPressed trigger, PlayerController owner, int startFloor)
        {
            if (trigger == null)
            {
                yield break;
            }
            float wait = trigger.DelayTime;
            if (wait > 0f)
            {
                float elapsed = 0f;
                // Elapsed time advances by BraveTime.DeltaTime each frame; a floor change, the
                // session ending or the trigger being destroyed during the wait cancels the
                // request.
                while (elapsed < wait)
                {
                    if (!IsClient || !sessionStarted || myFloor != startFloor || trigger == null)
                    {
                        yield break;
                    }
                    elapsed += BraveTime.DeltaTime;
                    yield return null;
                }
            }
            if (!IsClient || !sessionStarted || myFloor != startFloor || trigger == null || owner == null)
            {
                yield break;
            }
            Gun gun = SpawnOnReloadGunField == null ? null : SpawnOnReloadGunField.GetValue(trigger) as Gun;
            if (gun == null || gun.barrelOffset == null)
            {
                yield break;
            }
            Vector2 p1 = gun.barrelOffset.position.XY();
            // The barrel's local right axis scaled by 2.5 gives the line direction; only its angle
            // is packed, and the length goes in separately.
            Vector2 delta = (gun.barrelOffset.rotation * Vector3.right * 2.5f).XY();
            float deg = BraveMathCollege.Atan2Degrees(delta);
            int packed = MasteryHiddenFloorRules.PackGoopLineParams(0, deg, 2.5f, 2f);
            if (packed > 0)
            {
                SendCustomEnvironmentTrapRequest(packed, p1, 200, 0);
            }
        }

        /// <summary>
        /// Sends one goop line from p1 to p2 as an origin, an angle and a length; p1 (0,0) and p2
        /// (3,4) give length 5 at about 53 degrees. Segments of 0.05 units or less, or a radius of
        /// zero or less, send nothing.
        /// </summary>
        private void SendClientBeamGoopLine(int mode, Vector2 p1, Vector2 p2, float radius)
        {
            Vector2 d = p2 - p1;
            float len = d.magnitude;
            if (len <= 0.05f || radius <= 0f)
            {
                return;
            }
            float deg = BraveMathCollege.Atan2Degrees(d);
            int packed = MasteryHiddenFloorRules.PackGoopLineParams(mode, deg, len, radius);
            if (packed > 0)
            {
                SendCustomEnvironmentTrapRequest(packed, p1, 200, 0);
            }
        }

        /// <summary>
        /// Per-frame postfix on a basic beam. When the beam deals ice, fire or electric damage, it
        /// turns the beam's bone positions into goop-line requests, throttled per beam by the send
        /// rule with a 0.15 second interval and a flag for whether the primary player owns it. On
        /// the host, mode 1 freezes, mode 0 ignites and mode 2 electrifies.
        /// </summary>
        private static void ClientBasicBeamGoopPostfix(BasicBeamController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || __instance.projectile == null)
            {
                return;
            }
            PlayerController owner = __instance.Owner as PlayerController;
            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool fromLocal = owner != null && owner == primary;
            CoreDamageTypes t = __instance.projectile.damageTypes;
            bool wantIce = (t & CoreDamageTypes.Ice) != 0;
            bool wantHot = (t & CoreDamageTypes.Fire) != 0;
            bool wantElectric = (t & CoreDamageTypes.Electric) != 0;
            if (!wantIce && !wantHot && !wantElectric)
            {
                return;
            }

            // Keys are Unity instance ids, so the table is cleared when the floor changes.
            if (plugin.clientBeamGoopFloor != plugin.myFloor)
            {
                plugin.clientBeamGoopFloor = plugin.myFloor;
                plugin.clientBeamGoopLastSentAt.Clear();
            }
            int beamId = __instance.GetInstanceID();
            float now = Time.unscaledTime;
            float lastAt;
            if (!plugin.clientBeamGoopLastSentAt.TryGetValue(beamId, out lastAt))
            {
                lastAt = -999f;
            }
            if (!MasteryHiddenFloorRules.ShouldSendClientGoopLineRequest(
                plugin.IsClient,
                plugin.sessionStarted,
                fromLocal,
                1f,
                1f,
                now - lastAt,
                0.15f))
            {
                return;
            }
            if (BasicBeamBonesField == null || BasicBeamGetBonePosMethod == null)
            {
                return;
            }
            // Bones are read through reflection as a plain sequence, and each position comes from
            // the reflected getter; results that are not Vector2 are skipped.
            IEnumerable bones = BasicBeamBonesField.GetValue(__instance) as IEnumerable;
            if (bones == null)
            {
                return;
            }
            List<Vector2> scratch = plugin.clientBeamGoopScratchBones;
            scratch.Clear();
            foreach (object boneObj in bones)
            {
                if (boneObj == null)
                {
                    continue;
                }
                object posObj = BasicBeamGetBonePosMethod.Invoke(__instance, new object[] { boneObj });
                if (posObj is Vector2)
                {
                    scratch.Add((Vector2)posObj);
                }
            }
            if (scratch.Count == 0)
            {
                return;
            }

            // The send time is stamped as soon as any bone is found, even if every segment later
            // proves too short to send.
            plugin.clientBeamGoopLastSentAt[beamId] = now;

            // With two or fewer bones, only straight ice beams send anything: one line from the
            // first bone along the beam's z rotation, as long as the reflected beam distance. Fire
            // and electric send nothing in this case.
            if (scratch.Count <= 2)
            {
                if (wantIce && __instance.boneType == BasicBeamController.BeamBoneType.Straight)
                {
                    float dist = BasicBeamDistanceField == null ? 0f : (float)BasicBeamDistanceField.GetValue(__instance);
                    if (dist > 0.05f)
                    {
                        Vector2 dUnit = BraveMathCollege.DegreesToVector(__instance.transform.eulerAngles.z).normalized;
                        Vector2 p2 = scratch[0] + dUnit * dist;
                        plugin.SendClientBeamGoopLine(1, scratch[0], p2, 1f);
                    }
                }
                return;
            }

            // The bone path is cut into at most four segments per damage type. The stride is the
            // ceiling of (count - 1) / 4, so 10 bones give stride 3 and segments 0-3, 3-6 and 6-9,
            // while 3 bones give stride 1 and two segments.
            int step = 4;
            int stride = Mathf.Max(1, (scratch.Count - 1 + step - 1) / step);
            for (int i = 0; i < scratch.Count - 1; i += stride)
            {
                // The last segment is clamped so it ends on the final bone.
                int j = Mathf.Min(scratch.Count - 1, i + stride);
                Vector2 a = scratch[i];
                Vector2 b = scratch[j];
                if (wantIce)
                {
                    plugin.SendClientBeamGoopLine(1, a, b, 1f);
                }
                if (wantHot)
                {
                    plugin.SendClientBeamGoopLine(0, a, b, 1f);
                }
                if (wantElectric)
                {
                    plugin.SendClientBeamGoopLine(2, a, b, 1f);
                }
            }
        }

        /// <summary>
        /// Host-side handler for kind 200: unpacks mode, angle, length and radius, checks the peer
        /// against the line's origin, and applies the line with the game's goop manager.
        /// </summary>
        private static bool ApplyGoopLineInteractTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsGoopLineInteractTrapRequest(
                !__instance.IsClient && __instance.hosting,
                __instance.sessionStarted,
                direction,
                200,
                id))
            {
                return true;
            }
            int mode;
            float deg;
            float len;
            float radius;
            Peer peer;
            if (!MasteryHiddenFloorRules.TryUnpackGoopLineParams(id, out mode, out deg, out len, out radius) ||
                __instance.IsCoopDown(slot) ||
                !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                ((Vector2)peer.netPos - position).sqrMagnitude > 4096f)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            Vector2 origin = position;
            // The far end is rebuilt from the packed angle and length, starting at the requested
            // origin.
            Vector2 target = origin + BraveMathCollege.DegreesToVector(deg) * len;
            if (mode == 0)
            {
                DeadlyDeadlyGoopManager.IgniteGoopsLine(origin, target, radius);
            }
            else if (mode == 1)
            {
                DeadlyDeadlyGoopManager.FreezeGoopsLine(origin, target, radius);
            }
            else
            {
                DeadlyDeadlyGoopManager.ElectrifyGoopsLine(origin, target, radius);
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Prefix on a gun's reload path that decides, before the reload runs, whether a goop-clear
        /// request should follow. It uses the reload state, reload time and goop-free reload flag
        /// as they are at that moment, and Harmony passes the decision to the postfix through
        /// __state.
        /// </summary>
        private static void ClientGunGoopReloadClearPrefix(Gun __instance, out bool __state)
        {
            __state = false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null)
            {
                return;
            }
            PlayerController owner = __instance.CurrentOwner as PlayerController;
            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            __state = MasteryHiddenFloorRules.ShouldSendClientGoopReloadClearRequest(
                plugin.IsClient,
                plugin.sessionStarted,
                owner != null && owner == primary,
                __instance.GoopReloadsFree,
                owner != null && owner.CurrentGoop != null,
                __instance.IsReloading,
                __instance.reloadTime,
                __instance.IsHeroSword && !__instance.HeroSwordDoesntBlank);
        }

        /// <summary>
        /// Sends the clear request only when the prefix set __state; the host reads id 20 as a
        /// radius of 20 / 10 = 2 units around the owner.
        /// </summary>
        private static void ClientGunGoopReloadClearPostfix(Gun __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (!__state || plugin == null || __instance == null)
            {
                return;
            }
            GameActor owner = __instance.CurrentOwner;
            if (owner != null)
            {
                plugin.SendCustomEnvironmentTrapRequest(20, owner.CenterPosition, 199, 0);
            }
        }

        /// <summary>
        /// Host-side handler for kind 199: clears goop around the requested position with a delayed
        /// radial clear.
        /// </summary>
        private static bool ApplyClearGoopCircleTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsClearGoopCircleTrapRequest(
                !__instance.IsClient && __instance.hosting,
                __instance.sessionStarted,
                direction,
                199,
                id))
            {
                return true;
            }
            Peer peer;
            if (__instance.IsCoopDown(slot) ||
                !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                ((Vector2)peer.netPos - position).sqrMagnitude > 4096f)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            // The id carries the radius in tenths, clamped to 0.5 through 8: id 20 gives 2, id 3
            // gives 0.5 and id 200 gives 8.
            float radius = Mathf.Clamp(id / 10f, 0.5f, 8f);
            DeadlyDeadlyGoopManager.DelayedClearGoopsInRadius(position, radius);
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Prefix on the cheese wheel's collision, active on a running client only when the primary
        /// player's own rigidbody is the one colliding. Returning true lets the original collision
        /// run.
        /// </summary>
        private static bool ClientCheeseWheelCollisionPrefix(CheeseWheelItem __instance, CollisionData __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || __instance == null || __0 == null || __0.MyRigidbody == null || __0.OtherRigidbody == null)
            {
                return true;
            }
            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (primary == null || __0.MyRigidbody.gameActor != primary)
            {
                return true;
            }
            AIActor otherActor = __0.OtherRigidbody.GetComponent<AIActor>();
            // Vulnerable normal enemies that map to a replicated id on this floor are handled
            // here; every other case falls through to the original.
            if (otherActor != null && otherActor.IsNormalEnemy && otherActor.healthHaver != null && otherActor.healthHaver.IsVulnerable)
            {
                int enemyId;
                EnemyState state;
                if (!plugin.TryFindEnemy(otherActor.healthHaver, out enemyId, out state) || state.floor != plugin.myFloor ||
                    !MasteryHiddenFloorRules.ShouldForwardClientCheeseWheelCollision(
                        plugin.IsClient,
                        plugin.sessionStarted,
                        true,
                        enemyId))
                {
                    return true;
                }
                // Bosses and enemies with the tutorial-completed flag take BossContactDamage as a
                // queued hit pushed against the contact normal, and the original collision still
                // runs.
                if (otherActor.FlagToSetOnDeath == GungeonFlags.TUTORIAL_COMPLETED || otherActor.healthHaver.IsBoss)
                {
                    plugin.QueueEnemyHit(enemyId, state, __instance.BossContactDamage, __0.Normal * -1f, CoreDamageTypes.None, DamageCategory.Normal, false, null, false, 32, 0f);
                    return true;
                }
                else
                {
                    // Other enemies go to the host as kind 198 with the enemy id. A 0.5 second
                    // collision exception stops repeated contacts with that body for half a
                    // second, and the original is skipped.
                    plugin.SendCustomEnvironmentTrapRequest(enemyId, otherActor.CenterPosition, 198, 0);
                    __0.MyRigidbody.RegisterTemporaryCollisionException(__0.OtherRigidbody, 0.5f);
                    return false;
                }
            }
            // Breakable body parts that map to a replicated id on this floor take half of
            // BossContactDamage, pushed from the wheel's center toward the part, and the original
            // collision still runs afterwards.
            MajorBreakable breakable = __0.OtherRigidbody.GetComponent<MajorBreakable>();
            BodyPartController corpse = __0.OtherRigidbody.GetComponent<BodyPartController>();
            if (breakable != null && corpse != null && breakable.healthHaver != null)
            {
                int corpseId;
                EnemyState corpseState;
                if (plugin.TryFindEnemy(breakable.healthHaver, out corpseId, out corpseState) && corpseState.floor == plugin.myFloor &&
                    MasteryHiddenFloorRules.ShouldForwardClientCheeseWheelCollision(
                        plugin.IsClient,
                        plugin.sessionStarted,
                        true,
                        corpseId))
                {
                    Vector2 hitDir = (__0.OtherRigidbody.UnitCenter - __0.MyRigidbody.UnitCenter).normalized;
                    plugin.QueueEnemyHit(corpseId, corpseState, __instance.BossContactDamage / 2f, hitDir, CoreDamageTypes.None, DamageCategory.Normal, false, null, false, 32, 0f);
                }
            }

            return true;
        }
    }
}
