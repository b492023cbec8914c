/*
 * Harmony prefix, postfix and finalizer bodies that make a client's own weapons, items, beams and
 * orbitals work against replicated projectiles and enemies in a multiplayer session. Each scope
 * prefix asks a MasteryHiddenFloorRules check whether the action belongs to the local primary
 * player. If it does, the prefix raises a shared depth counter and sets __state, and the paired
 * finalizer lowers the counter again. While clientAuthoritativeBulletClearDepth is positive,
 * replicated bullets that die in air are reported to the host as contacts. While the room-target
 * depth counters are positive, RoomHandler enemy queries are answered from
 * PlayerReplicaRoomTargets instead of vanilla data.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Read and written with a null target, so it is a static float on the synergy processor type;
    /// when it is null, the last activation time defaults to -999.
    /// </summary>
    private static readonly FieldInfo OnKilledSynergyLastActiveTimeField;

    // Gungeon's weapon-clear calls are scoped narrowly while the client's own
    // weapon or item clears bullets.
    [ThreadStatic] private static int clientAuthoritativeBulletClearDepth;
    /// <summary>
    /// Found by reflection on the first blink instance seen: the first field typed
    /// PlayerController. The searched flag stops the scan from repeating even when no field
    /// matched.
    /// </summary>
    private static FieldInfo blinkBulletClearOwnerField;
    private static bool blinkBulletClearOwnerFieldSearched;
    /// <summary>
    /// The active shield prefix has no __state, so this separate counter tells its finalizer
    /// whether a shield scope was opened. Only then does the finalizer lower the shared
    /// bullet-clear depth.
    /// </summary>
    private static int clientActiveShieldClearDepth;
    /// <summary>
    /// Orbital fields written by reflection in ClientPlayerOrbitalAcquireTargetPrefix; each write
    /// is skipped when its field is null.
    /// </summary>
    private static readonly FieldInfo OrbitalCurrentTargetField;
    private static readonly FieldInfo OrbitalRetargetTimerField;

    /// <summary>
    /// Caches, per iterator type, the first field assignable to Projectile, including null for
    /// types without one, so each type is scanned only once.
    /// </summary>
    private static readonly Dictionary<Type, FieldInfo> iteratorProjectileOwnerFields;

    // RoomHandler allocates a fresh collection for ordinary targeting. A
    // reused buffer keeps the client path allocation-free.
    private readonly List<AIActor> clientProjectileRoomTargetsScratch = new List<AIActor>();

    /// <summary>
    /// Pending on-kill synergy records, keyed by enemy id: the gun's PickupObjectId and the
    /// unscaled time of the record. They are honoured only while clientOnKillSynergyFloor equals
    /// myFloor.
    /// </summary>
    private int   clientOnKillSynergyFloor;
    private readonly Dictionary<int, int>   clientOnKillSynergyGunByEnemy = new Dictionary<int, int>();
    private readonly Dictionary<int, float> clientOnKillSynergyAtByEnemy  = new Dictionary<int, float>();

    /// <summary>
    /// Projectile templates by resource key; used as the last fallback when resolving a replica's
    /// prefab in the shootable postfix.
    /// </summary>
    private readonly Dictionary<ProjectileResourceKey, Projectile> enemyBulletTemplates = new Dictionary<ProjectileResourceKey, Projectile>();

    /// <summary>
    /// Replays a gun's on-kill synergy locally for a recorded kill. The record is taken for enemyId
    /// only on the current floor, then the gun is found in the local inventory by PickupObjectId.
    /// The processor is searched in the default module first, then in each volley module in order.
    /// Effects fire only if the owner has the synergy and the rule check passes.
    /// </summary>
    private void TryTriggerClientOnKilledSynergy(PlayerController local, HealthHaver target, int enemyId) {
        if (local == null || enemyId <= 0 || clientOnKillSynergyFloor != myFloor) return;
        int gunId;
        float recordedAt;
        if (!clientOnKillSynergyGunByEnemy.TryGetValue(enemyId, out gunId) ||
            !clientOnKillSynergyAtByEnemy.TryGetValue(enemyId, out recordedAt)) return;
        // Both entries are removed before any later check can fail, so a kill is consumed at most
        // once, even when no gun or processor is found.
        clientOnKillSynergyGunByEnemy.Remove(enemyId);
        clientOnKillSynergyAtByEnemy.Remove(enemyId);
        if (local.inventory == null || local.inventory.AllGuns == null) return;

        Gun gun = null;
        for (int i = 0; i < local.inventory.AllGuns.Count; i++) {
            Gun candidate = local.inventory.AllGuns[i];
            if (candidate != null && candidate.PickupObjectId == gunId) {
                gun = candidate;
                break;
            }
        }
        if (gun == null) return;

        // The first processor found wins; later volley modules are not inspected.
        OnKilledEnemySynergyProcessor processor = FindOnKilledSynergyInModule(gun.DefaultModule);
        if (processor == null && gun.Volley != null && gun.Volley.projectiles != null) {
            for (int i = 0; i < gun.Volley.projectiles.Count; i++) {
                processor = FindOnKilledSynergyInModule(gun.Volley.projectiles[i]);
                if (processor != null) break;
            }
        }
        if (processor == null || !gun.OwnerHasSynergy(processor.SynergyToCheck)) return;

        // The -999 default makes Time.time minus lastActive very large, so a missing field never
        // looks like a recent activation.
        float lastActive = OnKilledSynergyLastActiveTimeField != null
            ? (float)OnKilledSynergyLastActiveTimeField.GetValue(null) : -999f;
        // The rule gets the seconds since the kill was recorded, with a 2-second limit. For
        // example, a record at 10.0 checked at 11.5 passes 1.5. Cooldown is measured in scaled
        // Time.time.
        if (!MasteryHiddenFloorRules.ShouldTriggerClientOnKilledSynergy(true,
                Time.unscaledTime - recordedAt, 2f, processor.UsesCooldown,
                Time.time - lastActive, processor.Cooldown)) return;
        // Writes the same static timestamp read above, so the next cooldown check counts from this
        // activation.
        if (processor.UsesCooldown && OnKilledSynergyLastActiveTimeField != null)
            OnKilledSynergyLastActiveTimeField.SetValue(null, Time.time);

        // Effect origin falls back in order: the target's rigidbody centre, then its transform,
        // then the local player's centre when the target is null.
        Vector2 position = target != null && target.specRigidbody != null
            ? target.specRigidbody.UnitCenter
            : target != null ? target.transform.position.XY() : local.CenterPosition;
        if (processor.DoesRadialBurst && processor.RadialBurst != null)
            processor.RadialBurst.DoBurst(local, position, null);
        if (processor.DoesRadialSlow && processor.RadialSlow != null) {
            Dungeonator.RoomHandler room = local.CurrentRoom ?? position.GetAbsoluteRoom();
            processor.RadialSlow.DoRadialSlow(position, room);
        }
        if (processor.AddsDroppedCurrency)
            LootEngine.SpawnCurrency(position,
                UnityEngine.Random.Range(processor.MinCurrency, processor.MaxCurrency + 1), false);
        if (processor.SpawnsObject && processor.ObjectToSpawn != null)
            UnityEngine.Object.Instantiate<GameObject>(processor.ObjectToSpawn, position, Quaternion.identity);
    }

    /// <summary>
    /// Captures the replicated projectile id only while a client bullet-clear scope is open; a
    /// __state of 0 means the projectile is not tracked.
    /// </summary>
    private static void ClientScopedBulletDieInAirPrefix(Projectile __instance, ref uint __state) {
        __state = 0u;
        EtgMultiplayerPlugin inst = Instance;
        if (clientAuthoritativeBulletClearDepth > 0 && inst != null && inst.IsClient && inst.sessionStarted &&
            __instance != null && inst.remoteProjectileIds.TryGetValue(__instance, out uint id)) __state = id;
    }

    /// <summary>
    /// Queues a contact only if the id was captured and DieInAir removed the projectile from
    /// remoteProjectileIds, so a replica that survived the call sends nothing.
    /// </summary>
    private static void ClientScopedBulletDieInAirPostfix(Projectile __instance, bool killedEarly, uint __state) {
        EtgMultiplayerPlugin inst = Instance;
        if (__state != 0u && inst != null && inst.IsClient &&
            !inst.remoteProjectileIds.ContainsKey(__instance))
            inst.QueueProjectileContact(__state, killedEarly);
    }

    /// <summary>
    /// Shared finalizer for the bool-state clear scopes. Harmony runs finalizers even when the
    /// patched method throws, so the depth stays balanced; the guard keeps it from going below
    /// zero.
    /// </summary>
    private static void ClientBulletClearScopeFinalizer(bool __state) {
        if (__state && clientAuthoritativeBulletClearDepth > 0) clientAuthoritativeBulletClearDepth--;
    }

    /// <summary>
    /// Opens a clear scope for a reload blank or reflect on a gun whose CurrentOwner is the local
    /// primary player, when the rule accepts the reload flags.
    /// </summary>
    private static void ClientReloadBlankUpdatePrefix(Gun __instance, ref bool __state) {
        __state = false;
        EtgMultiplayerPlugin inst = Instance;
        PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (inst == null || __instance == null) return;
        bool ownerIsClientReplica = player != null && __instance.CurrentOwner == player;
        if (MasteryHiddenFloorRules.ShouldScopeClientReloadBlankUpdate(
                inst.IsClient, inst.sessionStarted, __instance.IsReloading,
                __instance.blankDuringReload, __instance.reflectDuringReload,
                ownerIsClientReplica)) {
            clientAuthoritativeBulletClearDepth++;
            __state = true;
        }
    }

    /// <summary>
    /// The owner is read through the reflected field; when no such field exists the owner is null
    /// and the ownership flag passed to the rule is false.
    /// </summary>
    private static void ClientBlinkBulletClearPrefix(object __instance, ref bool __state) {
        __state = false;
        EtgMultiplayerPlugin inst = Instance;
        if (inst == null || !inst.IsClient || !inst.sessionStarted || __instance == null) return;
        if (!blinkBulletClearOwnerFieldSearched) {
            blinkBulletClearOwnerFieldSearched = true;
            foreach (FieldInfo field in __instance.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)) {
                if (field.FieldType == typeof(PlayerController)) {
                    blinkBulletClearOwnerField = field;
                    break;
                }
            }
        }
        PlayerController owner = blinkBulletClearOwnerField != null
            ? blinkBulletClearOwnerField.GetValue(__instance) as PlayerController
            : null;
        PlayerController localPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (MasteryHiddenFloorRules.ShouldScopeClientBlinkBulletClear(
                inst.IsClient, inst.sessionStarted, localPlayer != null && owner == localPlayer)) {
            clientAuthoritativeBulletClearDepth++;
            __state = true;
        }
    }

    /// <summary>
    /// Unlike the other scopes, ownership is not checked here; only client and session state reach
    /// the rule.
    /// </summary>
    private static void ClientExplosionBulletDeletionPrefix(ref bool __state) {
        __state = false;
        EtgMultiplayerPlugin inst = Instance;
        if (inst == null) return;
        if (MasteryHiddenFloorRules.ShouldScopeClientExplosionBulletDeletion(
                inst.IsClient, inst.sessionStarted)) {
            clientAuthoritativeBulletClearDepth++;
            __state = true;
        }
    }

    /// <summary>
    /// Scopes the bullet clear of a beam hit to the client when the hit
    /// projectile is a replicated one and the beam belongs to the local player.
    /// </summary>
    private static void ClientBeamBulletClearPrefix(
        Projectile __instance, Projectile __0, ref bool __state) {
        // The hit projectile must be a key in remoteProjectileIds and the beam-side projectile,
        // __0, must be owned by the local player.
        __state = false;
        EtgMultiplayerPlugin inst = Instance;
        if (inst == null) return;
        PlayerController localPlayer = GameManager.HasInstance
            ? GameManager.Instance.PrimaryPlayer : null;
        if (MasteryHiddenFloorRules.ShouldScopeClientBeamBulletClear(
                inst.IsClient, inst.sessionStarted,
                __instance != null && inst.remoteProjectileIds.ContainsKey(__instance),
                localPlayer != null && __0 != null && __0.Owner == localPlayer)) {
            clientAuthoritativeBulletClearDepth++;
            __state = true;
        }
    }

    /// <summary>
    /// Scopes the room-wide bullet clear of an
    /// <c>InstantlyDamageAllProjectile</c> fired by the local player.
    /// </summary>
    private static void ClientInstantAllBulletClearPrefix(
        InstantlyDamageAllProjectile __instance, ref bool __state) {
        // Ownership is __instance.Owner compared with the primary player.
        __state = false;
        EtgMultiplayerPlugin inst = Instance;
        if (inst == null || __instance == null) return;
        PlayerController player = GameManager.HasInstance
            ? GameManager.Instance.PrimaryPlayer : null;
        if (MasteryHiddenFloorRules.ShouldScopeClientInstantAllBulletClear(
                inst.IsClient, inst.sessionStarted, player != null && __instance.Owner == player)) {
            clientAuthoritativeBulletClearDepth++;
            __state = true;
        }
    }

    /// <summary>
    /// Scopes the bullet clear of an <c>ActiveShieldItem</c> used by the local
    /// player, unless the player has the psionic decoy synergy.
    /// </summary>
    private static void ClientActiveShieldBulletClearPrefix(ActiveShieldItem __instance) {
        // The psionic decoy synergy excludes the scope. Both counters rise together so the
        // finalizer can undo exactly this increment.
        EtgMultiplayerPlugin inst = Instance;
        if (inst == null || !inst.IsClient || !inst.sessionStarted ||
            __instance == null) return;
        PlayerController player = GameManager.HasInstance
            ? GameManager.Instance.PrimaryPlayer : null;
        if (player != null && __instance.LastOwner == player &&
            !player.HasActiveBonusSynergy(CustomSynergyType.PSIONIC_DECOY, false)) {
            clientAuthoritativeBulletClearDepth++;
            clientActiveShieldClearDepth++;
        }
    }

    /// <summary>
    /// Lowers the shared depth only when a shield scope was recorded, so a prefix that bailed out
    /// does not close another scope.
    /// </summary>
    private static void ClientActiveShieldBulletClearFinalizer() {
        if (clientActiveShieldClearDepth > 0) {
            clientActiveShieldClearDepth--;
            if (clientAuthoritativeBulletClearDepth > 0) clientAuthoritativeBulletClearDepth--;
        }
    }

    /// <summary>
    /// Runs after a remote projectile replica is created and, when the rule approves, copies
    /// shootable collision from the prefab onto the replica. Returns early on a failed creation, on
    /// a non-client or idle session, or when the replica is missing.
    /// </summary>
    private static void ClientCreateRemoteProjectileShootablePostfix(
        EtgMultiplayerPlugin __instance, NetworkProjectile state, bool __result) {
        if (!__result || __instance == null || !__instance.IsClient ||
            !__instance.sessionStarted || state == null || state.projectile == null) return;

        // Restore the prefab's projectile collision on the local replica so the
        // client's own weapon fire can hit it.
        EnemyState enemy = null;
        // The owning enemy is used for prefab resolution only if its state is known and its actor
        // still exists.
        bool ownerVisible = __instance.enemyStates.TryGetValue(state.owner, out enemy) &&
                            enemy.actor != null;
        // Prefab lookup falls back in order: with the owner enemy, then without it, then the
        // template cache by resource key.
        Projectile prefab = ownerVisible ? __instance.ResolveProjectilePrefab(state, enemy) : null;
        if (prefab == null) prefab = __instance.ResolveProjectilePrefab(state, null);
        ProjectileResourceKey key;
        if (prefab == null && __instance.ResolveResourceKey(state, out key))
            __instance.enemyBulletTemplates.TryGetValue(key, out prefab);
        if (prefab == null) return;
        if (MasteryHiddenFloorRules.ShouldRestoreClientShootableEnemyProjectileCollision(
                __instance.IsClient, __instance.sessionStarted,
                prefab.collidesWithProjectiles, prefab.collidesOnlyWithPlayerProjectiles,
                prefab is RobotechProjectile, prefab.projectileHitHealth)) {
            state.projectile.collidesWithProjectiles = true;
            state.projectile.collidesOnlyWithPlayerProjectiles = true;
            state.projectile.projectileHitHealth = prefab.projectileHitHealth;
            // Refreshes the collision mask so the changed projectile flags take effect on the
            // replica.
            state.projectile.UpdateCollisionMask();
        }
    }

    /// <summary>
    /// On the host, applies a client's hit on a shootable replicated enemy
    /// projectile: the damage is taken from the request row and subtracted from
    /// the host projectile's hit health, which retires it once below zero.
    /// </summary>
    private static bool ApplyClientShootableProjectileHitTrapPrefix(
        EtgMultiplayerPlugin __instance, int id, int slot, uint txn,
        PeerHandle source, Vector2 position, byte direction) {
        // The damage is carried in position.x and rounded to the nearest integer; 2.6 becomes 3.
        // The direction byte, the constant 190, the id and the damage go to the rule check. A
        // false result returns true so the original method handles the request.
        int damage = Mathf.RoundToInt(position.x);
        if (__instance == null || !MasteryHiddenFloorRules.IsClientShootableProjectileHitTrapRequest(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction,
                190, id, damage))
            return true;

        Peer sender;
        GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
        // The request is rejected with ack code 3 if the sender slot is co-op down, unknown, has
        // no position or is on another floor, or if no dungeon data exists.
        if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out sender) ||
            sender == null || !sender.hasPos || sender.floor != __instance.hostFloorCounter ||
            gm == null || gm.Dungeon == null || gm.Dungeon.data == null) {
            __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
            return false;
        }

        // Unchecked, so a negative id wraps; -1 becomes 4294967295.
        uint proxyId = unchecked((uint)id);
        NetworkProjectile state;
        if (__instance.hostProjectiles.TryGetValue(proxyId, out state) &&
            state != null && state.projectile != null) {
            // Retirement needs hit health below zero. With health 5, two hits of 3 give 2 and then
            // -1, so only the second hit retires it, and a hit that lands exactly on 0 leaves the
            // projectile alive.
            state.projectile.projectileHitHealth -= damage;
            if (state.projectile.projectileHitHealth < 0)
                __instance.RetireHostProjectileAfterNativeDeath(proxyId, false, true);
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
        } else {
            __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
        }
        // Returning false skips the original method on every handled path.
        return false;
    }

    /// <summary>
    /// Prefer the exact client-local enemy list only for shots tracked from this
    /// client's own weapon. Other owners retain vanilla targeting.
    /// </summary>
    private static bool ClientScopedGetActiveEnemiesPrefix(
        Dungeonator.RoomHandler __instance, ref List<AIActor> __result) {
        // The returned list is the shared scratch buffer, so its contents are replaced by the next
        // scoped query; callers must not hold it.
        EtgMultiplayerPlugin inst = Instance;
        if (clientProjectileRoomTargetsDepth > 0 && inst != null && inst.IsClient &&
            inst.sessionStarted && __instance != null) {
            __result = inst.PlayerReplicaRoomTargets(__instance,
                inst.clientProjectileRoomTargetsScratch);
            return false;
        }
        return true;
    }

    private static bool ClientScopedGetActiveEnemiesOutPrefix(
        Dungeonator.RoomHandler __instance, ref List<AIActor> __1) {
        // The out-parameter variant fills the caller's list instead of the scratch buffer.
        EtgMultiplayerPlugin inst = Instance;
        if (clientProjectileRoomTargetsDepth > 0 && inst != null && inst.IsClient &&
            inst.sessionStarted && __instance != null) {
            // A null caller-provided list is replaced by a fresh one.
            if (__1 == null) __1 = new List<AIActor>();
            inst.PlayerReplicaRoomTargets(__instance, __1);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Closes a room-target scope opened by any of the target prefixes below; the guard keeps the
    /// depth non-negative.
    /// </summary>
    private static void ClientProjectileTargetsScopeFinalizer(bool __state) {
        if (__state && clientProjectileRoomTargetsDepth > 0) clientProjectileRoomTargetsDepth--;
    }

    /// <summary>
    /// Finds the projectile that owns an iterator object by reading its first Projectile-typed
    /// field, cached per type. Returns null for a null iterator or a type without such a field.
    /// </summary>
    private static Projectile ResolveIteratorProjectileOwner(object iterator) {
        if (iterator == null) return null;
        Type type = iterator.GetType();
        if (!iteratorProjectileOwnerFields.TryGetValue(type, out FieldInfo field)) {
            foreach (FieldInfo candidate in type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)) {
                if (typeof(Projectile).IsAssignableFrom(candidate.FieldType)) {
                    field = candidate;
                    break;
                }
            }
            iteratorProjectileOwnerFields[type] = field;
        }
        return field != null ? field.GetValue(iterator) as Projectile : null;
    }

    /// <summary>
    /// Opens a room-target scope for an iterator whose owning projectile belongs to the local
    /// player.
    /// </summary>
    private static void ClientProjectileIteratorTargetsPrefix(object __instance, ref bool __state) {
        __state = false;
        EtgMultiplayerPlugin inst = Instance;
        if (inst == null) return;
        Projectile owner = ResolveIteratorProjectileOwner(__instance);
        PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (MasteryHiddenFloorRules.ShouldScopeClientProjectileRoomTargets(
                inst.IsClient, inst.sessionStarted,
                player != null && owner != null && owner.Owner == player)) {
            clientProjectileRoomTargetsDepth++;
            __state = true;
        }
    }

    /// <summary>
    /// Same scope, with the patched projectile itself as the ownership source.
    /// </summary>
    private static void ClientProjectileTargetsPrefix(Projectile __instance, ref bool __state) {
        __state = false;
        EtgMultiplayerPlugin inst = Instance;
        if (inst == null || __instance == null) return;
        PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (MasteryHiddenFloorRules.ShouldScopeClientProjectileRoomTargets(
                inst.IsClient, inst.sessionStarted,
                player != null && __instance.Owner == player)) {
            clientProjectileRoomTargetsDepth++;
            __state = true;
        }
    }

    /// <summary>
    /// Same scope, for a method whose first argument is the projectile.
    /// </summary>
    private static void ClientBounceTrackTargetsPrefix(Projectile __0, ref bool __state) {
        __state = false;
        EtgMultiplayerPlugin inst = Instance;
        if (inst == null || __0 == null) return;
        PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (MasteryHiddenFloorRules.ShouldScopeClientProjectileRoomTargets(
                inst.IsClient, inst.sessionStarted,
                player != null && __0.Owner == player)) {
            clientProjectileRoomTargetsDepth++;
            __state = true;
        }
    }

    /// <summary>
    /// The beam rule also receives the patched method's fourth argument, __3, besides ownership.
    /// </summary>
    private static void ClientBasicBeamHomingTargetsPrefix(
        BasicBeamController __instance, bool __3, ref bool __state) {
        __state = false;
        EtgMultiplayerPlugin inst = Instance;
        if (inst == null || __instance == null) return;
        PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (MasteryHiddenFloorRules.ShouldScopeClientBeamRoomTargets(
                inst.IsClient, inst.sessionStarted,
                player != null && __instance.Owner == player, __3)) {
            clientProjectileRoomTargetsDepth++;
            __state = true;
        }
    }

    /// <summary>
    /// Same scope for auto-lock beams, with ownership taken from the beam's Owner.
    /// </summary>
    private static void ClientAutoLockBeamTargetsPrefix(BeamController __instance, ref bool __state) {
        __state = false;
        EtgMultiplayerPlugin inst = Instance;
        if (inst == null || __instance == null) return;
        PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (MasteryHiddenFloorRules.ShouldScopeClientProjectileRoomTargets(
                inst.IsClient, inst.sessionStarted,
                player != null && __instance.Owner == player)) {
            clientProjectileRoomTargetsDepth++;
            __state = true;
        }
    }

    /// <summary>
    /// Saves the current pendingPlayerExplosionSource in __state and installs this shark's source.
    /// The Nanomachines synergy flag and ownership go to the rule.
    /// </summary>
    private static void ClientSharkExplosiveCapturePrefix(
        SharkProjectile __instance, ref ClientExplosionCaptureState __state) {
        __state = null;
        EtgMultiplayerPlugin inst = Instance;
        if (inst == null || __instance == null) return;
        PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (MasteryHiddenFloorRules.ShouldCaptureClientSharkExplosion(
                inst.IsClient, inst.sessionStarted,
                player != null && __instance.Owner == player,
                player != null && player.HasActiveBonusSynergy(CustomSynergyType.NANOMACHINES, false))) {
            __state = new ClientExplosionCaptureState { active = true,
                previous = pendingPlayerExplosionSource };
            pendingPlayerExplosionSource = CapturePlayerExplosionSource(__instance);
        }
    }

    /// <summary>
    /// Restores the saved source, so nested or failing captures unwind to the earlier value.
    /// </summary>
    private static void ClientSharkExplosiveCaptureFinalizer(
        ClientExplosionCaptureState __state) {
        if (__state != null && __state.active)
            pendingPlayerExplosionSource = __state.previous;
    }

    /// <summary>
    /// Replaces the on-impact bounce for the local player's projectiles when the rule approves. The
    /// projectile pierces the hit enemy and is sent on toward the nearest replicated enemy or a
    /// random direction. Returning true leaves vanilla handling in place.
    /// </summary>
    private static bool ClientAngryBulletsImpactPrefix(
        ModifyProjectileOnEnemyImpact __instance, Projectile __0,
        SpeculativeRigidbody __1, bool __2) {
        EtgMultiplayerPlugin inst = Instance;
        PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (inst == null || !MasteryHiddenFloorRules.ShouldOverrideClientProjectileImpactSeek(
                inst.IsClient, inst.sessionStarted,
                __instance != null && __instance.ApplyRandomBounceOffEnemy,
                player != null && __0 != null && __0.Owner == player,
                __1 != null && __1.aiActor != null && __1.aiActor.ParentRoom == null)) {
            return true;
        }

        // Pierce the first target, then choose the next bearing from the
        // replicated room rather than the host's disjoint catalogue.
        PierceProjModifier pierce = __0.gameObject.GetOrAddComponent<PierceProjModifier>();
        // One more penetration lets the projectile pass through the enemy it just hit.
        pierce.penetratesBreakables = true;
        pierce.penetration++;
        HomingModifier homing = __0.gameObject.GetComponent<HomingModifier>();
        if (homing != null) homing.AngularVelocity *= 0.75f;

        // Random fallback bearing, used when the seek roll fails or no candidate is found.
        Vector2 dir = UnityEngine.Random.insideUnitCircle;
        float chance = __instance.ChanceToSeekEnemyOnBounce;
        Gun gun = __0.PossibleSourceGun;
        if (__instance.NormalizeAcrossFireRate && gun != null && gun.DefaultModule != null) {
            // Normalises the seek chance by fire rate. A cooldown of 0.2 gives 5 shots per second,
            // and a shotgun volley of 3 makes 15. ActivationsPerSecond of 3 then gives a chance of
            // 0.2, raised to MinActivationChance if that is higher.
            float maxTargetsPerSecond = 1f / gun.DefaultModule.cooldownTime;
            if (gun.Volley != null && gun.Volley.UsesShotgunStyleVelocityRandomizer)
                maxTargetsPerSecond *= Mathf.Max(1, gun.Volley.projectiles.Count);
            chance = Mathf.Clamp01(__instance.ActivationsPerSecond / maxTargetsPerSecond);
            chance = Mathf.Max(__instance.MinActivationChance, chance);
        }

        if (UnityEngine.Random.value < chance) {
            Dungeonator.RoomHandler room = __1.UnitCenter.GetAbsoluteRoom();
            if (room != null) {
                List<AIActor> candidates = inst.PlayerReplicaRoomTargets(room,
                    inst.clientProjectileRoomTargetsScratch);
                AIActor best = null;
                float bestSqrDistance = float.MaxValue;
                // Nearest valid replica by squared distance from the hit enemy's centre; the hit
                // enemy itself and dead, gone or invulnerable actors are skipped.
                for (int i = 0; i < candidates.Count; i++) {
                    AIActor actor = candidates[i];
                    if (actor == null || actor == __1.aiActor || actor.IsGone ||
                        actor.healthHaver == null || actor.healthHaver.IsDead ||
                        !actor.healthHaver.IsVulnerable) continue;
                    float sqr = (actor.CenterPosition - __1.UnitCenter).sqrMagnitude;
                    if (sqr < bestSqrDistance) {
                        bestSqrDistance = sqr;
                        best = actor;
                    }
                }
                if (best != null) {
                    // Aims from the projectile's current position, not the impact point.
                    dir = best.CenterPosition -
                        __0.transform.position.XY();
                }
            }
        }
        __0.SendInDirection(dir, false, true);
        return false;
    }

    /// <summary>
    /// Answers the nearest-enemy query from replicated targets. __2 false excludes bosses and __3
    /// true excludes dead actors; the strict comparison keeps the first of equally near actors.
    /// </summary>
    private static bool ClientScopedGetNearestEnemyPrefix(
        Dungeonator.RoomHandler __instance, Vector2 __0, ref float __1,
        bool __2, bool __3, ref AIActor __result) {
        EtgMultiplayerPlugin inst = Instance;
        if (clientProjectileRoomTargetsDepth > 0 && inst != null && inst.IsClient &&
            inst.sessionStarted && __instance != null) {
            // The ref distance is reset before the scan, so any value passed in is not used as a
            // cutoff.
            __1 = float.MaxValue; // vanilla's inout distance convention
            __result = null;
            List<AIActor> targets = inst.PlayerReplicaRoomTargets(__instance,
                inst.clientProjectileRoomTargetsScratch);
            for (int i = 0; i < targets.Count; i++) {
                AIActor actor = targets[i];
                if (actor == null || actor.IsGone || actor.healthHaver == null ||
                    (!__2 && actor.healthHaver.IsBoss) ||
                    (__3 && actor.healthHaver.IsDead)) continue;
                float distance = Vector2.Distance(__0, actor.CenterPosition);
                if (distance < __1) {
                    __1 = distance;
                    __result = actor;
                }
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Uses its own depth counter rather than the projectile target scope. Reports true on the
    /// first replicated actor that is present and not dead.
    /// </summary>
    private static bool ClientScopedHasActiveEnemiesPrefix(
        Dungeonator.RoomHandler __instance, ref bool __result) {
        EtgMultiplayerPlugin inst = Instance;
        if (clientReplicaHasActiveEnemiesDepth > 0 && inst != null && inst.IsClient &&
            inst.sessionStarted && __instance != null) {
            List<AIActor> targets = inst.PlayerReplicaRoomTargets(__instance,
                inst.clientProjectileRoomTargetsScratch);
            bool alive = false;
            for (int i = 0; i < targets.Count; i++) {
                AIActor actor = targets[i];
                if (actor != null && !actor.IsGone && actor.healthHaver != null &&
                    !actor.healthHaver.IsDead) {
                    alive = true;
                    break;
                }
            }
            __result = alive;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the nearest replicated actor that is worth shooting at, by distance to its rigidbody
    /// centre, or null when none qualify. nearestDistance starts at -1, so the first valid actor is
    /// taken through the null check.
    /// </summary>
    private static AIActor FindNearestOrbitalReplicaTarget(
        EtgMultiplayerPlugin plugin, Dungeonator.RoomHandler room, Vector2 origin) {
        List<AIActor> targets = plugin.PlayerReplicaRoomTargets(room,
            plugin.clientProjectileRoomTargetsScratch);
        AIActor nearest = null;
        float nearestDistance = -1f;
        for (int i = 0; i < targets.Count; i++) {
            AIActor actor = targets[i];
            if (actor == null || actor.IsGone || !actor.IsWorthShootingAt ||
                actor.specRigidbody == null || actor.healthHaver == null ||
                actor.healthHaver.IsDead) continue;
            float distance = Vector2.Distance(origin, actor.specRigidbody.UnitCenter);
            if (nearest == null || distance < nearestDistance) {
                nearest = actor;
                nearestDistance = distance;
            }
        }
        return nearest;
    }

    /// <summary>
    /// For the local player's orbital, when its owner has a room, sets the retarget timer to 0.25,
    /// stores the nearest replicated target (possibly null) and skips the vanilla acquisition.
    /// </summary>
    private static bool ClientPlayerOrbitalAcquireTargetPrefix(PlayerOrbital __instance) {
        EtgMultiplayerPlugin inst = Instance;
        PlayerController owner = __instance != null ? __instance.Owner : null;
        PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        Dungeonator.RoomHandler ownerRoom = owner != null ? owner.CurrentRoom : null;
        if (!MasteryHiddenFloorRules.ShouldOverrideClientOrbitalAcquireTarget(
                inst != null && inst.IsClient, inst != null && inst.sessionStarted,
                player != null && __instance != null && __instance.Owner == player,
                ownerRoom != null)) return true;

        if (OrbitalRetargetTimerField != null) OrbitalRetargetTimerField.SetValue(__instance, 0.25f);
        AIActor target = FindNearestOrbitalReplicaTarget(inst, ownerRoom,
            __instance.transform.position.XY());
        if (OrbitalCurrentTargetField != null)
            OrbitalCurrentTargetField.SetValue(__instance, target);
        return false;
    }
}
}
