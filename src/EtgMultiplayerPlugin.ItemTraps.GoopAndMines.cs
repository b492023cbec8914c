/*
 * Client-side hooks, written as Harmony prefixes and postfixes, catch the local player using goop,
 * wings, cigarette, jetpack, mine, decoy, remote-mine, grapple and targeted transmogrify items.
 * Instead of the result staying local, they send a custom environment trap request carrying an id,
 * a world position and a direction code from 221 to 229. Host-side prefixes on the request handler
 * check that code through MasteryHiddenFloorRules, validate the sending peer, recreate the effect
 * on the host and answer with SendEnvironmentAck, status 1 when handled and 3 when refused. A host
 * prefix returns true to pass any other code on to the original handler. Per-item unscaled
 * timestamps throttle the repeating client sends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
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
        /// Reflection handles for non-public game fields. Every read checks the handle for null
        /// first; the one SetValue call is reached only after the same handle has already produced
        /// a controller.
        /// </summary>
        private static readonly FieldInfo PassiveGooperCachedGoopField;
        private static readonly FieldInfo JetpackSpriteField;
        private static readonly FieldInfo RemoteMineExtantEffectField;
        private static readonly FieldInfo GrappleModuleLastUserField;
        private static readonly FieldInfo TargetedAttackReticleField;
        /// <summary>
        /// Unscaled-time stamps of the last request of each kind, so pausing or slow motion does
        /// not stretch the throttle windows. A stamp is written only when a request actually goes
        /// out, so suppressed calls never restart the window.
        /// </summary>
        private float clientPassiveGooperLastSentAt;
        private float clientWingsGoopLastSentAt;
        private float clientJetpackIgniteLastSentAt;

        /// <summary>
        /// Runs after a passive gooper lays goop on the client and forwards it to the host. Only
        /// the primary player's own item with a rigidbody qualifies, and the rules function
        /// enforces a 0.15 second gap between sends.
        /// </summary>
        private static void ClientPassiveGooperDoGoopPostfix(PassiveGooperItem __instance)
        {
            var plugin = EtgMultiplayerPlugin.Instance;
            if (__instance == null || plugin == null) { return; }
            var owner = __instance.Owner;
            var player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool ownerReady = owner != null && owner == player && owner.specRigidbody != null;
            // Items that trigger on dodge roll are flagged as small-area so the rules function can
            // treat them separately from other trigger conditions.
            bool smallAoe = __instance.condition == PassiveGooperItem.Condition.OnDodgeRoll;
            float now = Time.unscaledTime;
            if (!MasteryHiddenFloorRules.ShouldSendClientPassiveGooperRequest(plugin.IsClient, plugin.sessionStarted, ownerReady, __instance.PickupObjectId, smallAoe, now - plugin.clientPassiveGooperLastSentAt, 0.15f))
            {
                return;
            }
            // When the cached goop read by reflection exists and differs from the item's current
            // goopType, code 228 is sent; otherwise code 229 is sent. The host turns these two
            // codes back into its substituteSharedBlood flag.
            var manualGoop = PassiveGooperCachedGoopField == null ? null : PassiveGooperCachedGoopField.GetValue(__instance) as GoopDefinition;
            bool degooperator = manualGoop != null && __instance.goopType != manualGoop;
            plugin.clientPassiveGooperLastSentAt = now;
            plugin.SendCustomEnvironmentTrapRequest(__instance.PickupObjectId, owner.specRigidbody.UnitCenter, degooperator ? (byte)228 : (byte)229, 0);
        }

        /// <summary>
        /// Host handler for codes 228 and 229. The sender must be a remote player who is not down,
        /// has a known position, is on the host's floor and is within 8 units of the position,
        /// since 64 is a squared distance. Otherwise the request is refused with status 3 and the
        /// original handler is skipped.
        /// </summary>
        private static bool ApplyPassiveGooperTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, UnityEngine.Vector2 position, byte direction)
        {
            bool substituteSharedBlood;
            if (__instance == null || !MasteryHiddenFloorRules.IsPassiveGooperTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 229, 228, id, out substituteSharedBlood))
            {
                return true;
            }
            Peer peer;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter || ((UnityEngine.Vector2)peer.netPos - position).sqrMagnitude > 64f)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            // The effect is taken from the host's prefab for the id, not from the client's item.
            // An id that is not a passive gooper still gets status 1, with nothing applied.
            PassiveGooperItem passiveGooper = __instance.EnvironmentPickupPrefab(id) as PassiveGooperItem;
            if (passiveGooper != null)
            {
                if (passiveGooper.IsDegooperator)
                {
                    // A prefab marked as a degooperator removes goop within its radius instead of
                    // adding any.
                    DeadlyDeadlyGoopManager.DelayedClearGoopsInRadius(position, passiveGooper.goopRadius);
                }
                else
                {
                    var goop = passiveGooper.goopType;
                    // With the shared-blood flag set, the goop from the first synergy's
                    // overrideGoopType replaces the base goop, but only when that synergy entry
                    // and its override both exist.
                    if (substituteSharedBlood && passiveGooper.Synergies != null && passiveGooper.Synergies.Length > 0 && passiveGooper.Synergies[0] != null && passiveGooper.Synergies[0].overrideGoopType != null)
                    {
                        goop = passiveGooper.Synergies[0].overrideGoopType;
                    }
                    if (goop != null)
                    {
                        var manager = DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(goop);
                        if (manager != null)
                        {
                            // Dodge-roll items spread their circle over 0.5 seconds through
                            // TimedAddGoopCircle; other triggers add the full circle at once.
                            if (passiveGooper.condition == PassiveGooperItem.Condition.OnDodgeRoll)
                            {
                                manager.TimedAddGoopCircle(position, passiveGooper.goopRadius, 0.5f, false);
                            }
                            else
                            {
                                manager.AddGoopCircle(position, passiveGooper.goopRadius, -1, false, -1);
                            }
                        }
                    }
                }
            }
            // Success is acknowledged even when no goop manager or goop type was found, so the
            // client's transaction always closes.
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Client hook after wings lay roll goop. It sends only when the item has a RollGoop and at
        /// least CompanionStateInterval has passed since the last wings send.
        /// </summary>
        private static void ClientWingsDoGoopPostfix(WingsItem __instance)
        {
            var plugin = EtgMultiplayerPlugin.Instance;
            if (__instance == null || plugin == null) { return; }
            var owner = __instance.Owner;
            var player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool ownerReady = owner != null && owner == player && owner.specRigidbody != null;
            float now = Time.unscaledTime;
            if (!MasteryHiddenFloorRules.ShouldSendClientWingsRollGoopRequest(plugin.IsClient, plugin.sessionStarted, ownerReady, __instance.RollGoop != null, __instance.PickupObjectId, now - plugin.clientWingsGoopLastSentAt, CompanionStateInterval))
            {
                return;
            }
            plugin.clientWingsGoopLastSentAt = now;
            plugin.SendCustomEnvironmentTrapRequest(__instance.PickupObjectId, owner.specRigidbody.UnitCenter, 227, 0);
        }

        /// <summary>
        /// Host handler for code 227, with the same 8-unit peer check as the passive gooper. It
        /// adds the prefab's RollGoop circle at the requested position with the prefab's radius.
        /// </summary>
        private static bool ApplyWingsRollGoopTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, UnityEngine.Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsWingsRollGoopTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 227, id))
            {
                return true;
            }
            Peer peer;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter || ((UnityEngine.Vector2)peer.netPos - position).sqrMagnitude > 64f)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            WingsItem wings = __instance.EnvironmentPickupPrefab(id) as WingsItem;
            if (wings != null && wings.RollGoop != null)
            {
                var manager = DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(wings.RollGoop);
                if (manager != null)
                {
                    manager.AddGoopCircle(position, wings.RollGoopRadius, -1, false, -1);
                }
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// A bounced cigarette has no throttle, because true is passed as the interval flag. The id
        /// slot carries 100, which the host decodes as an ignite radius rather than treating it as
        /// a pickup.
        /// </summary>
        private static void ClientCigaretteBouncedPostfix(CigaretteItem __instance)
        {
            var plugin = EtgMultiplayerPlugin.Instance;
            if (__instance == null || plugin == null) { return; }
            bool requested = MasteryHiddenFloorRules.ShouldSendClientGoopIgniteRequest(plugin.IsClient, plugin.sessionStarted, __instance.transform != null, true);
            if (requested) { plugin.SendCustomEnvironmentTrapRequest(100, __instance.transform.position.XY(), 226, 0); }
        }

        /// <summary>
        /// Client jetpack hook that asks the host to ignite goop under the jetpack flame. It needs
        /// an active item owned by the primary player, the sprite read by reflection, and at least
        /// 0.2 seconds since the last ignite request.
        /// </summary>
        private static void ClientJetpackUpdatePostfix(JetpackItem __instance)
        {
            var plugin = EtgMultiplayerPlugin.Instance;
            if (__instance == null || plugin == null || !__instance.IsCurrentlyActive) { return; }
            var player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (__instance.LastOwner == null || __instance.LastOwner != player) { return; }
            var sprite = JetpackSpriteField != null ? JetpackSpriteField.GetValue(__instance) as tk2dSprite : null;
            if (sprite == null) { return; }
            float now = Time.unscaledTime;
            bool intervalReady = now - plugin.clientJetpackIgniteLastSentAt >= 0.2f;
            if (!MasteryHiddenFloorRules.ShouldSendClientGoopIgniteRequest(plugin.IsClient, plugin.sessionStarted, true, intervalReady)) { return; }
            Vector2 igniteCenter = sprite.WorldBottomCenter;
            // With no goop registered anywhere, nothing can burn, so the cell scan is skipped.
            if (DeadlyDeadlyGoopManager.allGoopPositionMap == null || DeadlyDeadlyGoopManager.allGoopPositionMap.Count == 0) { return; }
            // Dividing the world position by the goop grid size gives the grid cell under the
            // sprite's bottom center. The loops then test the 5 by 5 block of cells around it,
            // offsets -2 to +2, which is 25 lookups at most.
            var cell = (igniteCenter / DeadlyDeadlyGoopManager.GOOP_GRID_SIZE).ToIntVector2();
            bool hasIgnitableGoop = false;
            // The outer condition also checks hasIgnitableGoop because the inner break only leaves
            // the y loop.
            for (int x = -2; x <= 2 && !hasIgnitableGoop; x++)
            {
                for (int y = -2; y <= 2; y++)
                {
                    DeadlyDeadlyGoopManager manager;
                    if (DeadlyDeadlyGoopManager.allGoopPositionMap.TryGetValue(new IntVector2(cell.x + x, cell.y + y), out manager)
                        && manager != null && manager.goopDefinition != null && manager.goopDefinition.CanBeIgnited)
                    {
                        hasIgnitableGoop = true;
                        break;
                    }
                }
            }
            // No request is sent and the timestamp is left alone unless some nearby cell holds
            // goop whose definition can be ignited.
            if (!hasIgnitableGoop) { return; }
            plugin.clientJetpackIgniteLastSentAt = now;
            // Same radius encoding as the cigarette, passed through 50
            // instead of a pickup id.
            plugin.SendCustomEnvironmentTrapRequest(50, igniteCenter, 226, 0);
        }

        /// <summary>
        /// Host handler for code 226, shared by the cigarette and the jetpack. The id is not a
        /// pickup here; it is decoded into a clamped radius before IgniteGoopsCircle runs at the
        /// requested position.
        /// </summary>
        private static bool ApplyIgniteGoopCircleTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, UnityEngine.Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsGoopIgniteTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 226, id)) { return true; }
            Peer peer;
            // 4096 is compared against a squared distance: it allows up to 64
            // units, much wider than the 8-unit goop checks.
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter || ((UnityEngine.Vector2)peer.netPos - position).sqrMagnitude > 4096f)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            DeadlyDeadlyGoopManager.IgniteGoopsCircle(position, MasteryHiddenFloorRules.DecodeClampedGoopIgniteRadius(id));
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Returns true, letting the original run, unless this instance is a client inside a
        /// started session. The mine and decoy hooks below use it as their gate.
        /// </summary>
        private static bool ClientMineOrDecoyAuthorityPrefix()
        {
            var plugin = EtgMultiplayerPlugin.Instance;
            return plugin == null || !plugin.IsClient || !plugin.sessionStarted;
        }

        /// <summary>
        /// On a session client, the patched method's enumerator is replaced with EmptyItemRoutine,
        /// so the item's own routine does nothing locally. The host spawns the real object once the
        /// request arrives.
        /// </summary>
        private static bool ClientMineOrDecoyStartPrefix(ref IEnumerator __result)
        {
            if (EtgMultiplayerPlugin.ClientMineOrDecoyAuthorityPrefix()) { return true; }
            __result = EmptyItemRoutine();
            return false;
        }

        /// <summary>
        /// Waits 0.25 seconds so a tossed mine reports where it came to rest, not where it was
        /// thrown from. The request goes out only if the session is still running as a client, but
        /// the local object is destroyed either way. If the object is already gone, the routine
        /// stops.
        /// </summary>
        private IEnumerator SendClientMineWhenLandedRoutine(GameObject spawned, int pickupId)
        {
            yield return new WaitForSeconds(0.25f);
            if (spawned == null) { yield break; }
            if (IsClient && sessionStarted) { SendCustomEnvironmentTrapRequest(pickupId, spawned.transform.position.XY(), 225, 0); }
            UnityEngine.Object.Destroy(spawned);
        }

        /// <summary>
        /// Client hook after a spawn-object item is used by the primary player. A proximity mine or
        /// a decoy is turned into a host request, code 225 or 223, and the local copy is destroyed
        /// so that only the host's spawned object remains.
        /// </summary>
        private static void ClientSpawnObjectMineOrDecoyPostfix(SpawnObjectPlayerItem __instance, PlayerController __0)
        {
            var plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || __instance == null) { return; }
            var spawned = __instance.spawnedPlayerObject;
            if (spawned == null) { return; }
            var player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool ownerReady = __0 != null && __0 == player;
            if (!ownerReady) { return; }
            if (spawned.GetComponent<ProximityMine>() != null)
            {
                if (MasteryHiddenFloorRules.ShouldSendClientProximityMineSpawnRequest(plugin.IsClient, plugin.sessionStarted, true, true, __instance.PickupObjectId))
                {
                    // A positive tossForce means the mine is still flying, so its position is sent
                    // after the landing delay; an untossed mine is sent and destroyed at once.
                    if (__instance.tossForce > 0f)
                    {
                        plugin.StartCoroutine(plugin.SendClientMineWhenLandedRoutine(spawned, __instance.PickupObjectId));
                    }
                    else
                    {
                        plugin.SendCustomEnvironmentTrapRequest(__instance.PickupObjectId, spawned.transform.position.XY(), 225, 0);
                        UnityEngine.Object.Destroy(spawned);
                    }
                }
            }
            else if (spawned.GetComponent<Decoy>() != null && MasteryHiddenFloorRules.ShouldSendClientDecoySpawnRequest(plugin.IsClient, plugin.sessionStarted, true, true, __instance.PickupObjectId))
            {
                plugin.SendCustomEnvironmentTrapRequest(__instance.PickupObjectId, spawned.transform.position.XY(), 223, 0);
                UnityEngine.Object.Destroy(spawned);
            }
        }

        /// <summary>
        /// Host handler for code 225. The peer may be up to 64 units from the spawn point, and
        /// dungeon data must exist. The mine prefab is the item's objectToSpawn if that has a
        /// ProximityMine, otherwise its SynergyObjectToSpawn if that has one.
        /// </summary>
        private static bool ApplyProximityMineSpawnTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, UnityEngine.Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsProximityMineSpawnTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 225, id)) { return true; }
            Peer peer;
            var gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter || ((UnityEngine.Vector2)peer.netPos - position).sqrMagnitude > 4096f || gameManager == null || gameManager.Dungeon == null || gameManager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            var pickup = __instance.EnvironmentPickupPrefab(id) as SpawnObjectPlayerItem;
            GameObject minePrefab = null;
            if (pickup != null)
            {
                if (pickup.objectToSpawn != null && pickup.objectToSpawn.GetComponent<ProximityMine>() != null)
                {
                    minePrefab = pickup.objectToSpawn;
                }
                else if (pickup.SynergyObjectToSpawn != null && pickup.SynergyObjectToSpawn.GetComponent<ProximityMine>() != null)
                {
                    minePrefab = pickup.SynergyObjectToSpawn;
                }
            }
            if (minePrefab != null)
            {
                // After instantiating, the sprite is re-anchored by its middle center at the
                // requested point while keeping its own z, so the visual center lands on the
                // position sent.
                var spawned = UnityEngine.Object.Instantiate(minePrefab, position.ToVector3ZUp(), Quaternion.identity);
                var sprite = spawned != null ? spawned.GetComponent<tk2dBaseSprite>() : null;
                if (sprite != null) { sprite.PlaceAtPositionByAnchor(position.ToVector3ZUp(sprite.transform.position.z), tk2dBaseSprite.Anchor.MiddleCenter); }
            }
            // Status 1 is sent even when no mine prefab could be resolved from the id.
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Host handler for code 223. It mirrors the mine spawn, with the same 64-unit and dungeon
        /// checks, but selects the prefab that carries a Decoy component.
        /// </summary>
        private static bool ApplyDecoySpawnTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, UnityEngine.Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsDecoySpawnTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 223, id)) { return true; }
            Peer peer;
            var gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter || ((UnityEngine.Vector2)peer.netPos - position).sqrMagnitude > 4096f || gameManager == null || gameManager.Dungeon == null || gameManager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            var pickup = __instance.EnvironmentPickupPrefab(id) as SpawnObjectPlayerItem;
            GameObject decoyPrefab = null;
            if (pickup != null)
            {
                if (pickup.objectToSpawn != null && pickup.objectToSpawn.GetComponent<Decoy>() != null)
                {
                    decoyPrefab = pickup.objectToSpawn;
                }
                else if (pickup.SynergyObjectToSpawn != null && pickup.SynergyObjectToSpawn.GetComponent<Decoy>() != null)
                {
                    decoyPrefab = pickup.SynergyObjectToSpawn;
                }
            }
            if (decoyPrefab != null)
            {
                var spawned = UnityEngine.Object.Instantiate(decoyPrefab, position.ToVector3ZUp(), Quaternion.identity);
                var sprite = spawned != null ? spawned.GetComponent<tk2dBaseSprite>() : null;
                if (sprite != null) { sprite.PlaceAtPositionByAnchor(position.ToVector3ZUp(sprite.transform.position.z), tk2dBaseSprite.Anchor.MiddleCenter); }
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Client hook before a remote mine is detonated. When allowed, it sends the live mine's
        /// sprite center, or its transform position if there is no sprite, with code 224. It then
        /// destroys the local mine and clears the item's reference before the original method still
        /// runs.
        /// </summary>
        private static bool ClientRemoteMineDetonatePrefix(RemoteMineItem __instance, PlayerController __0)
        {
            var plugin = EtgMultiplayerPlugin.Instance;
            if (__instance == null || plugin == null || !plugin.IsClient || !plugin.sessionStarted) { return true; }
            var player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool ownerReady = __0 != null && __0 == player;
            var controller = RemoteMineExtantEffectField != null ? RemoteMineExtantEffectField.GetValue(__instance) as RemoteMineController : null;
            if (MasteryHiddenFloorRules.ShouldSendClientRemoteMineDetonateRequest(plugin.IsClient, plugin.sessionStarted, ownerReady, controller != null, __instance.PickupObjectId))
            {
                var position = controller.sprite != null ? controller.sprite.WorldCenter : controller.transform.position.XY();
                plugin.SendCustomEnvironmentTrapRequest(__instance.PickupObjectId, position, 224, 0);
                UnityEngine.Object.Destroy(controller.gameObject);
                RemoteMineExtantEffectField.SetValue(__instance, null);
            }
            return true;
        }

        /// <summary>
        /// Host handler for code 224. Unlike the spawn handlers, it does not compare the peer's
        /// position with the blast point, and the explosion happens at the sent position rather
        /// than at any host-side mine.
        /// </summary>
        private static bool ApplyRemoteMineDetonateTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, UnityEngine.Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsRemoteMineDetonateTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 224, id)) { return true; }
            Peer peer;
            var gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter || gameManager == null || gameManager.Dungeon == null || gameManager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            var pickup = __instance.EnvironmentPickupPrefab(id) as RemoteMineItem;
            var controller = pickup != null && pickup.objectToSpawn != null ? pickup.objectToSpawn.GetComponent<RemoteMineController>() : null;
            if (controller != null && controller.explosionData != null)
            {
                var explosion = new ExplosionData();
                // The prefab's explosion data is copied so that zeroing player damage changes only
                // this blast and not the shared prefab.
                explosion.CopyFrom(controller.explosionData);
                if (explosion.damageToPlayer > 0f) { explosion.damageToPlayer = 0f; }
                // The attribution slot is pointed at the requesting player for the duration of the
                // explosion. The finally block puts back the previous value even if Explode
                // throws.
                int previousSlot = __instance.applyingEffectAttributionSlot;
                __instance.applyingEffectAttributionSlot = slot;
                try
                {
                    Exploder.Explode(position.ToVector3ZUp(), explosion, UnityEngine.Vector2.zero, null, false, CoreDamageTypes.None, false);
                }
                finally
                {
                    __instance.applyingEffectAttributionSlot = previousSlot;
                }
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Client hook when a grapple hits something. Only hits on an AI actor that has a
        /// healthHaver count. An enemy found on a different floor from this client's is reported
        /// with id 0, and the rules function decides whether anything is sent.
        /// </summary>
        private static void ClientGrappleImpactedRigidbodyPostfix(GrappleModule __instance, CollisionData __0)
        {
            var plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || __instance == null || __0 == null || __0.OtherRigidbody == null || __0.OtherRigidbody.aiActor == null) { return; }
            var owner = GrappleModuleLastUserField != null ? GrappleModuleLastUserField.GetValue(__instance) as PlayerController : null;
            var player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool ownerReady = owner != null && owner == player;
            var actor = __0.OtherRigidbody.aiActor;
            if (actor.healthHaver == null) { return; }
            int enemyId;
            EnemyState state;
            if (plugin.TryFindEnemy(actor.healthHaver, out enemyId, out state) && state.floor != plugin.myFloor) { enemyId = 0; }
            if (MasteryHiddenFloorRules.ShouldSendClientGrappleHitEnemyRequest(plugin.IsClient, plugin.sessionStarted, ownerReady, enemyId))
            {
                // The wire item id travels as the request's last argument. It stays -1 when the
                // grapple has no source object. If a source object exists but its pickup cannot be
                // mapped to a wire id, the hit is dropped.
                int wireItemId = -1;
                if (__instance.sourceGameObject != null)
                {
                    var pickup = __instance.sourceGameObject.GetComponent<PickupObject>();
                    wireItemId = pickup != null ? plugin.EnvironmentWirePickupId(pickup.PickupObjectId) : -1;
                    if (wireItemId < 0) { return; }
                }
                plugin.SendCustomEnvironmentTrapRequest(enemyId, actor.CenterPosition, 222, wireItemId);
            }
        }

        /// <summary>
        /// Host handler for code 222. The id is an enemy id, and the hit is refused unless that
        /// enemy is known, on the host's floor, has a healthHaver and is still alive, in addition
        /// to the usual peer checks.
        /// </summary>
        private static bool ApplyGrappleHitEnemyTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, UnityEngine.Vector2 position, byte direction, byte[] packet)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsGrappleHitEnemyTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 222, id)) { return true; }
            Peer peer;
            EnemyState state;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter || !__instance.enemyStates.TryGetValue(id, out state) || state == null || state.actor == null || state.floor != __instance.hostFloorCounter || state.actor.healthHaver == null || state.actor.healthHaver.IsDead)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            // The wire item id is read as a 32-bit integer at byte offset 32 of the raw packet. A
            // value of -1 keeps the default 10 damage and 10 knockback.
            int wireItemId = BitConverter.ToInt32(packet, 32);
            float damage = 10f;
            float knockback = 10f;
            if (wireItemId != -1)
            {
                var pickup = __instance.EnvironmentPickupPrefab(wireItemId);
                var hook = pickup as GrapplingHookItem;
                if (hook != null)
                {
                    damage = hook.DamageToEnemies;
                    knockback = hook.EnemyKnockbackForce;
                }
                else
                {
                    // When the id is not a grappling hook, it must be a gun carrying a
                    // TrackInputDirectionalPad with a grapple module; any other item refuses the
                    // request with status 3.
                    var launcher = pickup as Gun;
                    var grappleWand = launcher != null ? launcher.GetComponent<TrackInputDirectionalPad>() : null;
                    if (grappleWand == null || grappleWand.grappleModule == null)
                    {
                        __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                        return false;
                    }
                    damage = grappleWand.grappleModule.DamageToEnemies;
                    knockback = grappleWand.grappleModule.EnemyKnockbackForce;
                }
            }
            // Knockback points from the requesting player's last network position toward the
            // enemy's center.
            var hitDirection = (state.actor.CenterPosition - (UnityEngine.Vector2)peer.netPos).normalized;
            // Damage, knockback and a 3 second stun are all applied while the attribution slot
            // names the requesting player, and the slot is restored in finally.
            int previousSlot = __instance.applyingEffectAttributionSlot;
            __instance.applyingEffectAttributionSlot = slot;
            try
            {
                state.actor.healthHaver.ApplyDamage(damage, hitDirection, "Grapple", CoreDamageTypes.None, DamageCategory.Normal, false, null, false);
                if (state.actor.knockbackDoer != null)
                {
                    state.actor.knockbackDoer.ApplyKnockback(hitDirection, knockback, false);
                }
                if (state.actor.behaviorSpeculator != null)
                {
                    state.actor.behaviorSpeculator.Stun(3f, true);
                }
            }
            finally
            {
                __instance.applyingEffectAttributionSlot = previousSlot;
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Client hook before a targeted item is used. When the rules allow, with transmogrify
        /// settings present and a reticle read by reflection, it sends the reticle's world center
        /// with code 221. It returns true, so the item's own behavior still runs on the client.
        /// </summary>
        private static bool ClientTargetedTransmogrifyPrefix(TargetedAttackPlayerItem __instance, PlayerController __0)
        {
            var plugin = EtgMultiplayerPlugin.Instance;
            if (__instance == null || plugin == null || !plugin.IsClient || !plugin.sessionStarted) { return true; }
            var player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool ownerReady = __0 != null && __0 == player;
            var reticle = TargetedAttackReticleField != null ? TargetedAttackReticleField.GetValue(__instance) as tk2dBaseSprite : null;
            if (MasteryHiddenFloorRules.ShouldSendClientTargetedTransmogrifyRequest(plugin.IsClient, plugin.sessionStarted, ownerReady, __instance.TransmogrifySurvivors, !string.IsNullOrEmpty(__instance.TransmogrifyTargetGuid), reticle != null, __instance.PickupObjectId))
            {
                plugin.SendCustomEnvironmentTrapRequest(__instance.PickupObjectId, reticle.WorldCenter, 221, 0);
            }
            return true;
        }
    }
}
