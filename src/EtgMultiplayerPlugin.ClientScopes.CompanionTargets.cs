/*
 * Client-side hooks for a multiplayer session that point enemy lookups by the local player's
 * companions, orbitals, synergies and summon items at the replicated enemies. They also relay
 * Monster Ball capture and release to the host. Most prefixes only raise one of two per-thread
 * depth counters and set `__state`, so a matching finalizer can lower the counter again once the
 * patched method ends. While `clientReplicaHasActiveEnemiesDepth` is above zero,
 * `ClientScopedGetActiveEnemiesCountPrefix` answers room enemy counts from the replica target
 * list. For the Monster Ball, a client prefix picks a target or stored enemy and sends an
 * environment trap request tagged 189 or 188. A matching host prefix checks that request, then
 * erases or spawns the enemy and acks the sender.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Reflection handle for the behavior's actor. Every use here checks it for null first, and
        /// the companion-targeting prefixes do nothing without it.
        /// </summary>
        private static readonly FieldInfo BehaviorBaseAiActorField;

        /// <summary>
        /// Nesting count of active "use replica room targets" scopes. `ThreadStatic` gives each
        /// thread its own copy, starting at zero, so a scope opened on one thread never affects
        /// another.
        /// </summary>
        [ThreadStatic]
        private static int clientProjectileRoomTargetsDepth;

        /// <summary>
        /// Reflection handles for the orbital follower's chosen target and retarget countdown. Both
        /// are written only when the client override takes over target acquisition.
        /// </summary>
        private static readonly FieldInfo OrbitalFollowerCurrentTargetField;

        private static readonly FieldInfo OrbitalFollowerRetargetTimerField;

        /// <summary>
        /// Owner and gun handles read from hovering guns, volley synergies and ambient synergies,
        /// used to decide whether the local primary player owns the effect.
        /// </summary>
        private static readonly FieldInfo HoveringGunOwnerField;

        private static readonly FieldInfo ShootVolleyObjectPlayerField;

        private static readonly FieldInfo AmbientSynergyGunField;

        /// <summary>
        /// Companion owner handle. When it is unavailable, the projectile postfix falls back to the
        /// actor's `CompanionOwner`, but the has-enemies prefixes treat the owner as null.
        /// </summary>
        private static readonly FieldInfo CompanionControllerOwnerField;

        /// <summary>
        /// Monster Ball internals: the "contains enemy" flag, the stored enemy GUID, and the two
        /// grounded handlers that the capture and release prefixes unsubscribe from the thrown
        /// debris.
        /// </summary>
        private static readonly FieldInfo MonsterBallContainsEnemyField;

        private static readonly FieldInfo MonsterBallStoredGuidField;

        private static readonly MethodInfo MonsterBallHandleTossedMethod;

        private static readonly MethodInfo MonsterBallHandleActiveTossedMethod;

        /// <summary>
        /// Item active flag and cooldown method, used to reset the thrown ball after a client
        /// release.
        /// </summary>
        private static readonly PropertyInfo PlayerItemIsCurrentlyActiveProperty;

        private static readonly MethodInfo PlayerItemApplyCooldownMethod;

        /// <summary>
        /// Lazily found owner field of the active-summon lifespan object. The search runs at most
        /// once, guarded by the flag below, even when it finds nothing.
        /// </summary>
        private static FieldInfo activeSummonLifespanOwnerField;
        private static bool activeSummonLifespanOwnerFieldSearched;

        /// <summary>
        /// Nesting count of scopes in which room active-enemy counts come from replicas. Prefixes
        /// raise it, finalizers lower it, and only a positive value changes
        /// `GetActiveEnemiesCount`.
        /// </summary>
        [ThreadStatic]
        private static int clientReplicaHasActiveEnemiesDepth;

        /// <summary>
        /// Last charm effect seen on any Monster Ball. The host spawn path has no ball instance, so
        /// it relies on this cache or a database scan.
        /// </summary>
        private static GameActorCharmEffect cachedMonsterBallCharmEffect;

        /// <summary>
        /// Takes over orbital target acquisition for the client's own orbitals. It sets a 0.25
        /// retarget delay and stores the nearest replica enemy in the owner's room, which may be
        /// null when none qualifies, as the current target. It returns false so the original
        /// acquisition does not run. In every other case it returns true and leaves the game's
        /// logic alone.
        /// </summary>
        private static bool ClientPlayerOrbitalFollowerAcquireTargetPrefix(PlayerOrbitalFollower __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // The owner is read by reflection. A missing field or a null instance leaves owner
            // null, which never matches the primary player.
            PlayerController owner = __instance != null && OrbitalFollowerOwnerField != null ? OrbitalFollowerOwnerField.GetValue(__instance) as PlayerController : null;
            RoomHandler currentRoom = owner != null ? owner.CurrentRoom : null;
            if (!MasteryHiddenFloorRules.ShouldOverrideClientOrbitalAcquireTarget(
                plugin != null && plugin.IsClient,
                plugin != null && plugin.sessionStarted,
                primaryPlayer != null && owner == primaryPlayer,
                currentRoom != null))
            {
                return true;
            }

            if (OrbitalFollowerRetargetTimerField != null)
            {
                OrbitalFollowerRetargetTimerField.SetValue(__instance, 0.25f);
            }
            // The search origin is the orbital's own position, not the player's, so two orbitals
            // of one player can pick different targets.
            AIActor nearest = FindNearestOrbitalReplicaTarget(plugin, currentRoom, __instance.transform.position.XY());
            if (OrbitalFollowerCurrentTargetField != null)
            {
                OrbitalFollowerCurrentTargetField.SetValue(__instance, nearest);
            }
            return false;
        }

        /// <summary>
        /// Opens a replica-target scope only for hovering guns owned by the primary player.
        /// `__state` records whether this call raised the depth, so the finalizer lowers it only
        /// for calls that did.
        /// </summary>
        private static void ClientHoveringGunTargetsPrefix(HoveringGunController __instance, out bool __state)
        {
            __state = false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null)
            {
                return;
            }
            PlayerController owner = HoveringGunOwnerField != null ? HoveringGunOwnerField.GetValue(__instance) as PlayerController : null;
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (MasteryHiddenFloorRules.ShouldScopeClientNearestEnemyLookup(plugin.IsClient, plugin.sessionStarted, primaryPlayer != null && owner == primaryPlayer))
            {
                clientProjectileRoomTargetsDepth++;
                __state = true;
            }
        }

        /// <summary>
        /// Here ownership comes from the fired projectile's `Owner`, so only shots owned by the
        /// primary player scope the nearest-enemy lookup.
        /// </summary>
        private static void ClientShootOnGunfireTargetsPrefix(Projectile __0, out bool __state)
        {
            __state = false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
            {
                return;
            }
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (MasteryHiddenFloorRules.ShouldScopeClientNearestEnemyLookup(plugin.IsClient, plugin.sessionStarted, primaryPlayer != null && __0 != null && __0.Owner == primaryPlayer))
            {
                clientProjectileRoomTargetsDepth++;
                __state = true;
            }
        }

        /// <summary>
        /// A null volley owner counts as the primary player, so synergy processors without a
        /// readable player field still scope to replicas whenever a primary player exists.
        /// </summary>
        private static void ClientShootVolleyFromObjectTargetsPrefix(ShootVolleyFromObjectSynergyProcessor __instance, out bool __state)
        {
            __state = false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null)
            {
                return;
            }
            PlayerController owner = ShootVolleyObjectPlayerField != null ? ShootVolleyObjectPlayerField.GetValue(__instance) as PlayerController : null;
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (MasteryHiddenFloorRules.ShouldScopeClientNearestEnemyLookup(plugin.IsClient, plugin.sessionStarted, primaryPlayer != null && (owner == null || owner == primaryPlayer)))
            {
                clientProjectileRoomTargetsDepth++;
                __state = true;
            }
        }

        /// <summary>
        /// Has no owner to inspect and always passes true for ownership. Whether a scope opens
        /// therefore depends only on client and session state.
        /// </summary>
        private static void ClientRadialBurstNearestTargetsPrefix(out bool __state)
        {
            __state = false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
            {
                return;
            }
            if (MasteryHiddenFloorRules.ShouldScopeClientNearestEnemyLookup(plugin.IsClient, plugin.sessionStarted, true))
            {
                clientProjectileRoomTargetsDepth++;
                __state = true;
            }
        }

        /// <summary>
        /// Opens both scopes at once: replica room targets and replica active-enemy counts. It
        /// requires the synergy's gun to be currently held by the primary player.
        /// </summary>
        private static void ClientAmbientSynergyTargetsPrefix(AmbientProjectileSynergyProcessor __instance, out bool __state)
        {
            __state = false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null)
            {
                return;
            }
            Gun gun = AmbientSynergyGunField != null ? AmbientSynergyGunField.GetValue(__instance) as Gun : null;
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (MasteryHiddenFloorRules.ShouldScopeClientAmbientSynergyTargets(plugin.IsClient, plugin.sessionStarted, primaryPlayer != null && gun != null && gun.CurrentOwner == primaryPlayer))
            {
                clientProjectileRoomTargetsDepth++;
                clientReplicaHasActiveEnemiesDepth++;
                __state = true;
            }
        }

        /// <summary>
        /// Closes both scopes opened by the ambient synergy prefix. Each counter is lowered only
        /// while positive, so an unmatched call cannot drive it below zero.
        /// </summary>
        private static void ClientAmbientSynergyTargetsFinalizer(bool __state)
        {
            if (__state)
            {
                if (clientProjectileRoomTargetsDepth > 0)
                {
                    clientProjectileRoomTargetsDepth--;
                }
                if (clientReplicaHasActiveEnemiesDepth > 0)
                {
                    clientReplicaHasActiveEnemiesDepth--;
                }
            }
        }

        /// <summary>
        /// After a companion fires, tags the projectile with the owner name "primaryplayer" when
        /// the companion belongs to the local primary player and a session is running. The tag
        /// decides whose projectile it is counted as.
        /// </summary>
        private static void CompanionProjectileOwnerNamePostfix(CompanionController __instance, Projectile __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || __0 == null)
            {
                return;
            }
            // When the reflected owner field exists, its value is used even if null. The actor's
            // `CompanionOwner` is read only when the field handle itself is missing.
            PlayerController owner = CompanionControllerOwnerField != null ? CompanionControllerOwnerField.GetValue(__instance) as PlayerController : __instance.aiActor != null ? __instance.aiActor.CompanionOwner : null;
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (MasteryHiddenFloorRules.ShouldAttributeCompanionProjectileToPrimaryPlayer(plugin.sessionStarted, primaryPlayer != null && owner == primaryPlayer, __0 != null))
            {
                __0.OwnerName = "primaryplayer";
            }
        }

        /// <summary>
        /// Beam version of the companion tag. The beam's `Owner` must be an `AIActor` whose
        /// `CompanionOwner` is the primary player. Beams owned by anything else return before any
        /// tagging.
        /// </summary>
        private static void CompanionBeamOwnerNamePrefix(BasicBeamController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || __instance.projectile == null)
            {
                return;
            }

            AIActor companion = __instance.Owner as AIActor;
            if (companion == null)
            {
                return;
            }

            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (MasteryHiddenFloorRules.ShouldAttributeCompanionProjectileToPrimaryPlayer(plugin.sessionStarted, primaryPlayer != null && companion.CompanionOwner == primaryPlayer, __instance.projectile != null))
            {
                __instance.projectile.OwnerName = "primaryplayer";
            }
        }

        /// <summary>
        /// Scopes a companion behavior's room-target lookup to replicas when the behavior's actor
        /// is a companion of the primary player.
        /// </summary>
        private static void ClientCompanionBehaviorRoomTargetsPrefix(BehaviorBase __instance, out bool __state)
        {
            __state = false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || BehaviorBaseAiActorField == null)
            {
                return;
            }
            AIActor companion = BehaviorBaseAiActorField.GetValue(__instance) as AIActor;
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (MasteryHiddenFloorRules.ShouldScopeClientCompanionRoomTargets(plugin.IsClient, plugin.sessionStarted, primaryPlayer != null && companion != null && companion.CompanionOwner == primaryPlayer))
            {
                clientProjectileRoomTargetsDepth++;
                __state = true;
            }
        }

        /// <summary>
        /// Finds a charm effect in four steps. It takes the sample's effect and caches it, or
        /// returns the cached one, or scans the pickup database and caches the first Monster Ball
        /// that has an effect, or returns null. For example, the host calls this with null. After a
        /// client release has run on the same process the cache answers; otherwise the scan does.
        /// </summary>
        private static GameActorCharmEffect ResolveMonsterBallCharmEffect(MonsterBallItem sample)
        {
            if (sample != null && sample.CharmEffect != null)
            {
                cachedMonsterBallCharmEffect = sample.CharmEffect;
                return cachedMonsterBallCharmEffect;
            }
            if (cachedMonsterBallCharmEffect != null)
            {
                return cachedMonsterBallCharmEffect;
            }
            if (PickupObjectDatabase.HasInstance && PickupObjectDatabase.Instance != null && PickupObjectDatabase.Instance.Objects != null)
            {
                for (int i = 0; i < PickupObjectDatabase.Instance.Objects.Count; i++)
                {
                    MonsterBallItem candidate = PickupObjectDatabase.Instance.Objects[i] as MonsterBallItem;
                    if (candidate != null && candidate.CharmEffect != null)
                    {
                        cachedMonsterBallCharmEffect = candidate.CharmEffect;
                        return cachedMonsterBallCharmEffect;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Linear search of the enemy database by GUID. It returns the first matching index, so
        /// with duplicate GUIDs the earliest entry wins. It returns -1 for a null or empty GUID, a
        /// missing database or entries list, or no match. The index is what travels to the host as
        /// the release request id.
        /// </summary>
        private static int FindEnemyDatabaseEntryIndex(string enemyGuid)
        {
            if (string.IsNullOrEmpty(enemyGuid))
            {
                return -1;
            }
            EnemyDatabase database = EnemyDatabase.Instance;
            if (database == null || database.Entries == null)
            {
                return -1;
            }
            for (int i = 0; i < database.Entries.Count; i++)
            {
                EnemyDatabaseEntry entry = database.Entries[i];
                if (entry != null && entry.myGuid == enemyGuid)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Replaces the client's Monster Ball capture when the local player threw it. It picks the
        /// nearest eligible replica enemy near the landed ball and asks the host to remove it. It
        /// returns false once intercepted, so the game's own capture does not run even when nothing
        /// is caught.
        /// </summary>
        private static bool ClientMonsterBallCapturePrefix(MonsterBallItem __instance, DebrisObject __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (plugin == null || __instance == null || !MasteryHiddenFloorRules.ShouldInterceptClientMonsterBallCapture(plugin.IsClient, plugin.sessionStarted, primaryPlayer != null && __instance.LastOwner == primaryPlayer, __0 != null))
            {
                return true;
            }

            if (MonsterBallHandleTossedMethod != null)
            {
                // The delegate is bound to this ball instance and its handler. `Delegate.Remove`
                // matches by target and method, so only this ball's handler leaves the debris
                // `OnGrounded` list and it is not called again for that landing. With
                // `throwOnBindFailure` false, a failed bind yields null and the removal is
                // skipped.
                Action<DebrisObject> groundedCallback = Delegate.CreateDelegate(typeof(Action<DebrisObject>), __instance, MonsterBallHandleTossedMethod, false) as Action<DebrisObject>;
                if (groundedCallback != null)
                {
                    __0.OnGrounded = (Action<DebrisObject>)Delegate.Remove(__0.OnGrounded, groundedCallback);
                }
            }

            MonsterBallItem debrisBall = __0.GetComponent<MonsterBallItem>();
            if (debrisBall != null && debrisBall.spriteAnimator != null)
            {
                debrisBall.spriteAnimator.Play("monster_ball_open");
            }

            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            // A missing dungeon or a position outside any room ends the capture after the open
            // animation, with no enemy chosen.
            RoomHandler room = gm != null && gm.Dungeon != null && gm.Dungeon.data != null
                ? __0.transform.position.GetAbsoluteRoom()
                : null;
            if (room == null)
            {
                return false;
            }

            Vector2 captureCenter = __0.sprite != null ? __0.sprite.WorldCenter : (Vector2)__0.transform.position;
            // The scratch list is shared with other replica-target lookups, so the returned list
            // is only valid until the next such call.
            List<AIActor> targets = plugin.PlayerReplicaRoomTargets(room, plugin.clientProjectileRoomTargetsScratch);
            AIActor nearest = null;
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < targets.Count; i++)
            {
                AIActor actor = targets[i];
                // Dead, gone, harmless, boss and non-normal enemies are skipped, the same rules
                // the host checks again before erasing.
                if (actor == null || actor.IsGone || !actor.IsNormalEnemy || actor.IsHarmlessEnemy ||
                    actor.healthHaver == null || actor.healthHaver.IsDead || actor.healthHaver.IsBoss)
                {
                    continue;
                }
                float distance = Vector2.Distance(captureCenter, actor.CenterPosition);
                if (distance < nearestDistance)
                {
                    nearestDistance = distance;
                    nearest = actor;
                }
            }

            int hostId;
            EnemyState state;
            // A capture needs the nearest enemy within 10 units, a known host id above zero, and
            // the enemy on this client's floor. For example, the only eligible enemy at distance 7
            // is captured, one at 12 is not, and the ball stays empty.
            if (nearest != null && nearestDistance < 10f &&
                plugin.TryFindEnemy(nearest.healthHaver, out hostId, out state) &&
                hostId > 0 && state.floor == plugin.myFloor)
            {
                if (debrisBall != null)
                {
                    // The ball is marked as holding the enemy's GUID before the host confirms. The
                    // local poof is only visual, and the host removes the real enemy.
                    if (MonsterBallContainsEnemyField != null) { MonsterBallContainsEnemyField.SetValue(debrisBall, true); }
                    if (MonsterBallStoredGuidField != null) { MonsterBallStoredGuidField.SetValue(debrisBall, nearest.EnemyGuid); }
                }
                LootEngine.DoDefaultItemPoof(nearest.CenterPosition, false, false);
                plugin.SendCustomEnvironmentTrapRequest(hostId, nearest.CenterPosition, 189);
            }
            return false;
        }

        /// <summary>
        /// Host side of a capture request. It handles only requests that
        /// `IsMonsterBallCaptureTrapRequest` accepts for direction 189 while hosting. Anything else
        /// returns true to fall through to normal trap handling.
        /// </summary>
        private static bool ApplyMonsterBallCaptureTrapPrefix(
            EtgMultiplayerPlugin __instance,
            int id,
            int slot,
            uint txn,
            PeerHandle source,
            Vector2 position,
            byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsMonsterBallCaptureTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 189, id))
            {
                return true;
            }

            EtgMultiplayerPlugin.Peer peer;
            EnemyState state;
            // The request is refused with ack status 3 in several cases: the sender's slot is
            // co-op down, unknown or has no position; it is on another floor; or the host enemy id
            // is unknown, on another floor or not an eligible normal, living, non-boss enemy.
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null ||
                !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                !__instance.enemyStates.TryGetValue(id, out state) || state == null ||
                state.floor != __instance.hostFloorCounter || state.actor == null || state.actor.IsGone ||
                !state.actor.IsNormalEnemy || state.actor.IsHarmlessEnemy ||
                state.actor.healthHaver == null || state.actor.healthHaver.IsDead || state.actor.healthHaver.IsBoss)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            // On success the enemy is removed without death handling via
            // `EraseFromExistence(false)`, and status 1 is acked. Returning false stops any other
            // trap handling for this request.
            LootEngine.DoDefaultItemPoof(state.actor.CenterPosition, false, false);
            state.actor.EraseFromExistence(false);
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Replaces the client's Monster Ball release when the local player threw a ball holding an
        /// enemy. It sends the enemy's database index to the host for spawning and resets the ball
        /// to empty with its cooldown applied.
        /// </summary>
        private static bool ClientMonsterBallReleasePrefix(MonsterBallItem __instance, DebrisObject __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            MonsterBallItem debrisBall = __0 != null ? __0.GetComponent<MonsterBallItem>() : null;
            string storedEnemyGuid = null;
            // The stored GUID is read from the held instance first, then from the debris copy if
            // the first is empty. Without the GUID field handle it stays null and the release is
            // not intercepted.
            if (MonsterBallStoredGuidField != null)
            {
                if (__instance != null)
                {
                    storedEnemyGuid = MonsterBallStoredGuidField.GetValue(__instance) as string;
                }
                if (string.IsNullOrEmpty(storedEnemyGuid) && debrisBall != null)
                {
                    storedEnemyGuid = MonsterBallStoredGuidField.GetValue(debrisBall) as string;
                }
            }
            if (plugin == null || __instance == null || !MasteryHiddenFloorRules.ShouldInterceptClientMonsterBallRelease(plugin.IsClient, plugin.sessionStarted, primaryPlayer != null && __instance.LastOwner == primaryPlayer, __0 != null, !string.IsNullOrEmpty(storedEnemyGuid)))
            {
                return true;
            }

            // The result is discarded here. The call fills the charm-effect cache from this ball
            // while its effect is reachable.
            ResolveMonsterBallCharmEffect(__instance);
            Action<DebrisObject> tossedCallback;
            if (MonsterBallHandleActiveTossedMethod != null)
            {
                tossedCallback = Delegate.CreateDelegate(typeof(Action<DebrisObject>), __instance, MonsterBallHandleActiveTossedMethod, false) as Action<DebrisObject>;
                if (tossedCallback != null)
                {
                    __0.OnGrounded = (Action<DebrisObject>)Delegate.Remove(__0.OnGrounded, tossedCallback);
                }
            }

            if (debrisBall != null && debrisBall.spriteAnimator != null)
            {
                debrisBall.spriteAnimator.Play("monster_ball_open");
            }

            Vector2 releaseOrigin = __0.sprite != null ? __0.sprite.WorldCenter : (Vector2)__0.transform.position;
            // A GUID with no database entry sends no request, but the ball is still emptied below,
            // so that enemy is gone.
            int enemyDatabaseIndex = FindEnemyDatabaseEntryIndex(storedEnemyGuid);
            if (enemyDatabaseIndex >= 0)
            {
                plugin.SendCustomEnvironmentTrapRequest(enemyDatabaseIndex, releaseOrigin, 188);
            }
            if (debrisBall != null)
            {
                if (MonsterBallContainsEnemyField != null) { MonsterBallContainsEnemyField.SetValue(debrisBall, false); }
                if (MonsterBallStoredGuidField != null) { MonsterBallStoredGuidField.SetValue(debrisBall, string.Empty); }
                if (PlayerItemIsCurrentlyActiveProperty != null) { PlayerItemIsCurrentlyActiveProperty.SetValue(debrisBall, false, null); }
                // The cooldown goes to the ball's last owner, or to the primary player if it has
                // none. Without either, or without the reflected method, no cooldown is applied.
                PlayerController cooldownOwner = __instance.LastOwner != null ? __instance.LastOwner : primaryPlayer;
                if (PlayerItemApplyCooldownMethod != null && cooldownOwner != null)
                {
                    PlayerItemApplyCooldownMethod.Invoke(debrisBall, new object[] { cooldownOwner });
                }
            }
            return false;
        }

        /// <summary>
        /// Host side of a release request. The id is an enemy database index and the position is
        /// the release origin. It handles only requests that `IsMonsterBallReleaseTrapRequest`
        /// accepts for direction 188, which also receives the coordinates.
        /// </summary>
        private static bool ApplyMonsterBallReleaseTrapPrefix(
            EtgMultiplayerPlugin __instance,
            int id,
            int slot,
            uint txn,
            PeerHandle source,
            Vector2 position,
            byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsMonsterBallReleaseTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 188, id, position.x, position.y))
            {
                return true;
            }

            EtgMultiplayerPlugin.Peer peer;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            // The sender must be a live, positioned peer on the host's floor, and the dungeon data
            // must exist, otherwise ack status 3 is sent.
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) ||
                peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                manager == null || manager.Dungeon == null || manager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            EnemyDatabase database = EnemyDatabase.Instance;
            // The id is bounds-checked against the database before indexing. For example, with 500
            // entries, id 500 or -1 is refused with status 3.
            if (database == null || database.Entries == null || id < 0 || id >= database.Entries.Count ||
                database.Entries[id] == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            AIActor enemyPrefab = database.Entries[id].GetPrefab<AIActor>();
            // The release point becomes a grid cell. Only a cell inside the map and inside a room
            // yields a room to spawn into.
            IntVector2 spawnCell = new Vector3(position.x, position.y, 0f).IntXY();
            RoomHandler room = manager.Dungeon.data.CheckInBoundsAndValid(spawnCell.x, spawnCell.y)
                ? manager.Dungeon.data.GetAbsoluteRoomFromPosition(spawnCell)
                : null;
            if (enemyPrefab == null || room == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            // The enemy is placed at the room's best reward location for its clearance near the
            // release point, not exactly at that point.
            IntVector2 bestRewardLocation = room.GetBestRewardLocation(enemyPrefab.Clearance, position);
            AIActor spawned = AIActor.Spawn(
                enemyPrefab,
                bestRewardLocation,
                room,
                true,
                AIActor.AwakenAnimationType.Default,
                true);
            // The charm comes from the cache or a database scan because no ball instance exists on
            // the host. If none is found, the enemy spawns without charm.
            GameActorCharmEffect spawnedCharmEffect = ResolveMonsterBallCharmEffect(null);
            if (spawned != null && spawnedCharmEffect != null)
            {
                spawned.ApplyEffect(spawnedCharmEffect, 1f);
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Closes a replica active-enemy scope only for calls whose prefix opened one, and never
        /// lowers the counter below zero.
        /// </summary>
        private static void ClientHasActiveEnemiesScopeFinalizer(bool __state)
        {
            if (__state && clientReplicaHasActiveEnemiesDepth > 0)
            {
                clientReplicaHasActiveEnemiesDepth--;
            }
        }

        /// <summary>
        /// Inside an open scope on a running client, it counts the room's replica targets that are
        /// present, not gone and not dead, and returns that count instead of the game's own. For
        /// example, three replicas with one dead give 2. Unlike capture, harmless enemies and
        /// bosses are counted here.
        /// </summary>
        private static bool ClientScopedGetActiveEnemiesCountPrefix(RoomHandler __instance, ref int __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (clientReplicaHasActiveEnemiesDepth > 0 && plugin != null && plugin.IsClient && plugin.sessionStarted && __instance != null)
            {
                List<AIActor> targets = plugin.PlayerReplicaRoomTargets(__instance, plugin.clientProjectileRoomTargetsScratch);
                int active = 0;
                for (int i = 0; i < targets.Count; i++)
                {
                    AIActor actor = targets[i];
                    if (actor != null && !actor.IsGone && actor.healthHaver != null && !actor.healthHaver.IsDead)
                    {
                        active++;
                    }
                }
                __result = active;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the player owning an active summon's lifespan object by reflecting over its
        /// instance fields. It takes the first field of type `PlayerController`, in whatever order
        /// `GetFields` returns them.
        /// </summary>
        private static PlayerController ResolveActiveSummonLifespanOwner(object iterator)
        {
            if (iterator == null)
            {
                return null;
            }
            // The found field is cached for every later call, so all callers must pass objects of
            // the same type as the first one searched.
            if (!activeSummonLifespanOwnerFieldSearched)
            {
                FieldInfo[] fields = iterator.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i].FieldType == typeof(PlayerController))
                    {
                        activeSummonLifespanOwnerField = fields[i];
                        break;
                    }
                }
                activeSummonLifespanOwnerFieldSearched = true;
            }
            return activeSummonLifespanOwnerField != null ? activeSummonLifespanOwnerField.GetValue(iterator) as PlayerController : null;
        }

        /// <summary>
        /// Scopes the summon's usability check to replica enemy counts when the user is the primary
        /// player.
        /// </summary>
        private static void ClientActiveSummonCanBeUsedPrefix(PlayerController __0, out bool __state)
        {
            __state = false;
            EtgMultiplayerPlugin plugin = Instance;
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (plugin != null)
            {
                if (MasteryHiddenFloorRules.ShouldScopeClientReplicaEnemyCheck(plugin.IsClient, plugin.sessionStarted, primaryPlayer != null && __0 == primaryPlayer))
                {
                    clientReplicaHasActiveEnemiesDepth++;
                    __state = true;
                }
            }
        }

        /// <summary>
        /// Same scope for the summon's lifespan routine. The owner is found by reflection, since
        /// the routine object is received untyped.
        /// </summary>
        private static void ClientActiveSummonLifespanPrefix(object __instance, out bool __state)
        {
            __state = false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
            {
                return;
            }
            PlayerController owner = ResolveActiveSummonLifespanOwner(__instance);
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (MasteryHiddenFloorRules.ShouldScopeClientReplicaEnemyCheck(plugin.IsClient, plugin.sessionStarted, primaryPlayer != null && owner == primaryPlayer))
            {
                clientReplicaHasActiveEnemiesDepth++;
                __state = true;
            }
        }

        /// <summary>
        /// Passes the item's `RequireEnemiesInRoom` setting to the rule, so the spawn item's enemy
        /// check is scoped to replicas only as that rule decides.
        /// </summary>
        private static void ClientSpawnObjectCanBeUsedPrefix(SpawnObjectPlayerItem __instance, PlayerController __0, out bool __state)
        {
            __state = false;
            EtgMultiplayerPlugin plugin = Instance;
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (plugin != null && __instance != null)
            {
                if (MasteryHiddenFloorRules.ShouldScopeClientSpawnObjectEnemyCheck(plugin.IsClient, plugin.sessionStarted, __instance.RequireEnemiesInRoom, primaryPlayer != null && __0 == primaryPlayer))
                {
                    clientReplicaHasActiveEnemiesDepth++;
                    __state = true;
                }
            }
        }

        /// <summary>
        /// Only companions that turn off following in combat need the enemy check. Others return
        /// without opening a scope.
        /// </summary>
        private static void ClientCompanionFollowHasEnemiesPrefix(CompanionFollowPlayerBehavior __instance, out bool __state)
        {
            __state = false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || !__instance.DisableInCombat || BehaviorBaseAiActorField == null)
            {
                return;
            }
            AIActor companion = BehaviorBaseAiActorField.GetValue(__instance) as AIActor;
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (MasteryHiddenFloorRules.ShouldScopeClientReplicaEnemyCheck(plugin.IsClient, plugin.sessionStarted, primaryPlayer != null && companion != null && companion.CompanionOwner == primaryPlayer))
            {
                clientReplicaHasActiveEnemiesDepth++;
                __state = true;
            }
        }

        /// <summary>
        /// Scopes the companion controller's has-enemies check when the reflected owner is the
        /// primary player. A missing owner handle leaves owner null, which never matches.
        /// </summary>
        private static void ClientCompanionControllerHasEnemiesPrefix(CompanionController __instance, out bool __state)
        {
            __state = false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null)
            {
                return;
            }
            PlayerController owner = CompanionControllerOwnerField != null ? CompanionControllerOwnerField.GetValue(__instance) as PlayerController : null;
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (MasteryHiddenFloorRules.ShouldScopeClientReplicaEnemyCheck(plugin.IsClient, plugin.sessionStarted, primaryPlayer != null && owner == primaryPlayer))
            {
                clientReplicaHasActiveEnemiesDepth++;
                __state = true;
            }
        }

        /// <summary>
        /// Same scope, limited to companions flagged `IsCop`.
        /// </summary>
        private static void ClientCopCompanionUpdateHasEnemiesPrefix(CompanionController __instance, out bool __state)
        {
            __state = false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || !__instance.IsCop)
            {
                return;
            }
            PlayerController owner = CompanionControllerOwnerField != null ? CompanionControllerOwnerField.GetValue(__instance) as PlayerController : null;
            PlayerController primaryPlayer = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (MasteryHiddenFloorRules.ShouldScopeClientReplicaEnemyCheck(plugin.IsClient, plugin.sessionStarted, primaryPlayer != null && owner == primaryPlayer))
            {
                clientReplicaHasActiveEnemiesDepth++;
                __state = true;
            }
        }

        /// <summary>
        /// Host enemy records keyed by enemy id, as sent in capture requests. Each state carries
        /// the floor it belongs to and its live actor.
        /// </summary>
        private readonly Dictionary<int, EnemyState> enemyStates = new Dictionary<int, EnemyState>();
        /// <summary>
        /// Remote peers keyed by player slot. The host trap prefixes require the slot's peer to
        /// have a position on the host's current floor.
        /// </summary>
        private readonly Dictionary<int, Peer> remotePlayers = new Dictionary<int, Peer>();

        /// <summary>
        /// Floor number compared against each peer's and enemy's floor, so requests from or about
        /// another floor are refused.
        /// </summary>
        private int hostFloorCounter;
    }
}
