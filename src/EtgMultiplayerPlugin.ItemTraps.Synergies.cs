/*
 * Client-side Harmony patches on item and synergy behaviours notice when the local primary
 * player's synergy fires and send the host an environment trap request carrying a direction code,
 * a pickup or enemy id and a world position. Host-side prefixes on the plugin's own trap handler
 * each claim one direction code. They check the sending slot, floor and sometimes distance, then
 * recreate the effect (charm, aura, barrage strikes, explosion, ignite or goop) and answer with an
 * ack. Explosions and the ignite are wrapped in a temporary swap of applyingEffectAttributionSlot
 * to the sender's slot. Pickup ids cross the wire through pickupWireMap. Thrown goop items are
 * matched to pickups through a lazily built static map.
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
    private const int GhostShotGunId = 197;
    /// <summary>
    /// Unscaled time of the last Cat Throne charm request. Starting at -100 lets the first request
    /// pass the 0.5-second throttle.
    /// </summary>
    private float clientCatThroneLastSentAt = -100f;
    private const int StatsEquipmentCapacity = 232;

    /// <summary>
    /// Reflection handles read by the patches below. When one is null, the patch falls back:
    /// barrage gun id 0, cooldown 0, orbital upgrade inactive, or no host barrage at all.
    /// </summary>
    private static readonly FieldInfo BarrageSynergyGunField;
    private static readonly MethodInfo BarrageModuleAcquireTargetsMethod;
    private static readonly FieldInfo DownwellCooldownField;
    private static readonly FieldInfo OrbitalSynergyUpgradeActiveField;
    /// <summary>
    /// Built once on first use. Each goop maps to the pickup id of the one item that throws it, or
    /// to 0 when several items share that goop.
    /// </summary>
    private static Dictionary<GoopDefinition, int> thrownGoopPickupIds;

    /// <summary>
    /// Postfix on the wings item's update, for a client only. It asks the host to charm enemies
    /// when the Cat Throne synergy is active on the primary player and some enemy in the player's
    /// room still needs the charm.
    /// </summary>
    private static void ClientWingsUpdatePostfix(WingsItem __instance)
    {
        var plugin = Instance;
        if (plugin == null || !plugin.IsClient || !plugin.sessionStarted ||
            __instance == null || !__instance.IsCatThrone ||
            __instance.CatCharmEffect == null || __instance.CatThroneCharmGuids == null ||
            __instance.CatThroneCharmGuids.Count == 0)
            return;
        var owner = __instance.Owner;
        var primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        if (owner == null || owner != primary || owner.CurrentRoom == null ||
            !owner.HasActiveBonusSynergy((CustomSynergyType)368))
            return;
        float now = Time.unscaledTime;
        // Throttle before the room scan. For example, a last send at 10.2 and now 10.5 gives 0.3 <
        // 0.5, so the method returns.
        if (now - plugin.clientCatThroneLastSentAt < 0.5f) return;
        // Scans client-side replicas in the owner's room, not local actors. A single live listed
        // enemy lacking the charm effect is enough to ask.
        var targets = plugin.PlayerReplicaRoomTargets(owner.CurrentRoom, plugin.clientItemReplicaTargets);
        bool needsCharm = false;
        string effectId = __instance.CatCharmEffect.effectIdentifier;
        for (int i = 0; i < targets.Count; ++i)
        {
            var target = targets[i];
            if (target == null || target.healthHaver == null || target.healthHaver.IsDead ||
                !__instance.CatThroneCharmGuids.Contains(target.EnemyGuid) ||
                target.GetEffect(effectId) != null) continue;
            needsCharm = true;
            break;
        }
        // The helper receives the elapsed time and the same 0.5-second window, so the throttle is
        // checked again there along with the session flags.
        bool canSend = MasteryHiddenFloorRules.ShouldSendClientCatThroneCharmRequest(
            plugin.IsClient, plugin.sessionStarted, __instance.IsCatThrone,
            true, needsCharm, now - plugin.clientCatThroneLastSentAt, 0.5f);
        if (!canSend) return;
        // The timestamp moves only when a request is really sent, so frames with nothing to charm
        // do not delay the next request.
        plugin.clientCatThroneLastSentAt = now;
        plugin.SendEnvironmentTrapRequest(owner.transform, 236);
    }

    /// <summary>
    /// Harmony prefix on the plugin's trap handler. Returning true leaves requests that are not
    /// code 236 (or arrive when not hosting) to the original handler. Returning false means this
    /// prefix has answered.
    /// </summary>
    private static bool ApplyCatThroneCharmTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
    {
        if (__instance == null || !MasteryHiddenFloorRules.IsCatThroneCharmTrapRequest(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 236)) return true;
            Peer senderPeer;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            // A downed or unknown slot, a peer with no known position, a peer on another floor, or
            // a missing dungeon gets ack status 3 and no effect.
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out senderPeer) ||
                senderPeer == null || !senderPeer.hasPos || senderPeer.floor != __instance.hostFloorCounter ||
                manager == null || manager.Dungeon == null || manager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            var CatThronePrefab = ResolveCatThronePrefab();
            // The room comes from the sender's networked position, not from the request's position
            // argument.
            var room = RemoteRoomAt(senderPeer, manager.Dungeon);
            if (CatThronePrefab != null && CatThronePrefab.CatCharmEffect != null &&
                CatThronePrefab.CatThroneCharmGuids != null && room != null)
            {
                var enemies = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                if (enemies != null)
                {
                    string effectIdentifier = CatThronePrefab.CatCharmEffect.effectIdentifier;
                    // Every active enemy whose GUID is in the prefab's list and that does not
                    // already carry the effect is charmed.
                    for (int enemyIndex = 0; enemyIndex < enemies.Count; ++enemyIndex)
                    {
                        var enemy = enemies[enemyIndex];
                        if (enemy == null || !CatThronePrefab.CatThroneCharmGuids.Contains(enemy.EnemyGuid) ||
                            enemy.GetEffect(effectIdentifier) != null) continue;
                        enemy.ApplyEffect(CatThronePrefab.CatCharmEffect, 1f, null);
                    }
                }
            }
            // Status 1 is sent even when the prefab or room could not be resolved and nothing was
            // charmed.
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
    }

    /// <summary>
    /// Local pickup id to wire id, or -1 when no map exists.
    /// </summary>
    private int EnvironmentWirePickupId(int localId)
    {
        return pickupWireMap != null ? pickupWireMap.ToWirePickupId(localId, false) : -1;
    }

    /// <summary>
    /// Reverse of the above. Returns null when the wire id has no local match or the pickup
    /// database is absent.
    /// </summary>
    private PickupObject EnvironmentPickupPrefab(int wireId)
    {
        int localId = pickupWireMap != null ? pickupWireMap.FromWirePickupId(wireId, false) : -1;
        return localId >= 0 && PickupObjectDatabase.HasInstance ? PickupObjectDatabase.GetById(localId) : null;
    }

    /// <summary>
    /// Builds and dispatches one trap request. customId is a pickup id or an enemy id depending on
    /// direction; sourceWire is extra data written only for some directions.
    /// </summary>
    private void SendCustomEnvironmentTrapRequest(int customId, Vector2 position, byte direction,
        int sourceWire = 0)
    {
        // For these codes customId is a local pickup id and is converted to its wire id. Other
        // codes, such as 231 and 232, carry an enemy id unchanged.
        switch (direction)
        {
        case 206:
        case 207:
        case 211:
        case 212:
        case 213:
        case 216:
        case 218:
        case 220:
        case 221:
        case 223:
        case 224:
        case 225:
        case 227:
        case 228:
        case 229:
        case 230:
        case 233:
        case 234:
        case 235:
            customId = EnvironmentWirePickupId(customId);
            break;
        }
        // A failed conversion (-1) or an id of 0 drops the request here, as do a missing transport
        // or peer.
        if (customId <= 0 || !TransportReady || !HasManualPeer) return;
        if (!IsFinite(position.x) || !IsFinite(position.y))
            return;
        // The counter wraps without overflow checks, and 0 is skipped. For example, a counter at
        // uint.MaxValue becomes 0 and is bumped again to 1.
        uint txn = unchecked(++environmentRequestCounter);
        if (txn == 0)
            txn = unchecked(++environmentRequestCounter);
        byte[] packet = BuildEnvironmentTrapRequestPacket(customId, position, txn, direction);
        // For these codes the extra value goes at byte offset 32. The ignite and charm host
        // prefixes read it back from that offset as a pickup wire id.
        if (direction == 197 || direction == 193 || direction == 232 ||
            direction == 231 || direction == 222)
            ProjectileWire.WriteUInt32(packet, 32, unchecked((uint)sourceWire));
        DispatchEnvironmentRequest(packet, customId, txn);
    }

    /// <summary>
    /// Returns the pickup id of the item that throws this goop, or 0 when it is unknown or
    /// ambiguous.
    /// </summary>
    private static int ResolveThrownGoopPickupId(ThrownGoopItem thrown)
    {
        if (thrown == null || thrown.goop == null)
            return 0;
        if (thrownGoopPickupIds == null)
        {
            var database = PickupObjectDatabase.Instance;
            // If the database is not ready, 0 is returned without creating the cache, so a later
            // call retries the build.
            if (database == null || database.Objects == null) return 0;
            thrownGoopPickupIds = new Dictionary<GoopDefinition, int>();
            for (int index = 0; index < database.Objects.Count; ++index)
            {
                var candidate = database.Objects[index] as SpawnObjectPlayerItem;
                if (candidate == null || candidate.PickupObjectId <= 0 || candidate.objectToSpawn == null)
                    continue;
                var candidateThrown = candidate.objectToSpawn.GetComponent<ThrownGoopItem>();
                if (candidateThrown == null || candidateThrown.goop == null)
                    continue;
                // A goop seen a second time is set to 0 and stays 0 on later hits. For example,
                // two items throwing the same goop both resolve to 0, which blocks the request.
                thrownGoopPickupIds[candidateThrown.goop] = thrownGoopPickupIds.ContainsKey(candidateThrown.goop)
                    ? 0
                    : candidate.PickupObjectId;
            }
        }
        int pickupId;
        return thrownGoopPickupIds.TryGetValue(thrown.goop, out pickupId) ? pickupId : 0;
    }

    /// <summary>
    /// Postfix after the aura synergy's reload hook, with __0 the player and __1 the gun. It sends
    /// request 235 with the gun's pickup id at the player's centre.
    /// </summary>
    private static void ClientAuraSynergyReloadPostfix(AuraSynergyProcessor __instance, PlayerController __0, Gun __1, bool __2)
    {
        var plugin = Instance;
        if (__instance == null || plugin == null || __1 == null) return;
        var primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        bool isPrimary = __0 != null && __0 == primary;
        bool active = __0 != null && __0.HasActiveBonusSynergy(__instance.RequiredSynergy);
        int gun = __1.PickupObjectId;
        var owner = __1.CurrentOwner as PlayerController;
        // Besides the helper's checks, the gun must be reloading and enabled, its owner must be in
        // a room, no level may be generating, and any override duration must be positive.
        if (MasteryHiddenFloorRules.ShouldSendClientAuraSynergyRequest(
                plugin.IsClient, plugin.sessionStarted, __instance.TriggeredOnReload, active, isPrimary, gun) &&
            __1.IsReloading && __1.enabled && owner != null && owner.CurrentRoom != null &&
            !Dungeon.IsGenerating &&
            (!__instance.HasOverrideDuration || __instance.OverrideDuration > 0f))
            plugin.SendCustomEnvironmentTrapRequest(gun, __0.CenterPosition, 235);
    }

    /// <summary>
    /// Host side of code 235. Here id is the gun's wire id, and one host aura routine starts for
    /// each reload-triggered aura processor on that gun prefab.
    /// </summary>
    private static bool ApplyAuraSynergyTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
    {
        if (__instance == null || !MasteryHiddenFloorRules.IsAuraSynergyTrapRequest(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 235, id))
            return true;
        Peer senderPeer;
        GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
        if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out senderPeer) ||
            senderPeer == null || !senderPeer.hasPos || senderPeer.floor != __instance.hostFloorCounter ||
            manager == null || manager.Dungeon == null || manager.Dungeon.data == null)
        {
            __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
            return false;
        }
        var prefab = __instance.EnvironmentPickupPrefab(id) as Gun;
        if (prefab != null)
        {
            foreach (var processor in prefab.GetComponents<AuraSynergyProcessor>())
            {
                if (processor == null || !processor.TriggeredOnReload) continue;
                // Uses the override duration when set, otherwise the reload time with a 0.5-second
                // floor. For example, a reload of 0.3 gives 0.5 and a reload of 1.2 gives 1.2.
                float duration = processor.HasOverrideDuration ?
                    processor.OverrideDuration :
                    Mathf.Max(0.5f, prefab.reloadTime);
                manager.Dungeon.StartCoroutine(__instance.HostAuraSynergyRoutine(
                    manager.Dungeon, senderPeer, slot, processor, duration));
            }
        }
        __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
        return false;
    }

    /// <summary>
    /// Prefix on the barrage synergy trigger. Once a client session is running it returns false, so
    /// the barrage never runs locally. The host performs it only if the request is sent.
    /// </summary>
    private static bool ClientBarrageSynergyPrefix(BarrageSynergyProcessor __instance, PlayerController __0)
    {
        var plugin = Instance;
        if (plugin == null || !plugin.IsClient || !plugin.sessionStarted ||
            __instance == null) return true;
        var gun = BarrageSynergyGunField != null
            ? BarrageSynergyGunField.GetValue(__instance) as Gun : null;
        var primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        bool isPrimary = __0 != null && __0 == primary && __0.CurrentRoom != null;
        // A request needs the primary player in a room that holds client replicas.
        bool hasReplica = isPrimary && plugin.HasClientReplicaInRoom(__0.CurrentRoom);
        int gunId = gun != null ? gun.PickupObjectId : 0;
        if (MasteryHiddenFloorRules.ShouldSendClientBarrageSynergyRequest(
                plugin.IsClient, plugin.sessionStarted, isPrimary, hasReplica, gunId))
            plugin.SendCustomEnvironmentTrapRequest(gunId, __0.CenterPosition, 234);
        return false;
    }

    /// <summary>
    /// Host side of code 234. It picks one random active enemy in the sender's room and fires the
    /// gun prefab's barrage across it.
    /// </summary>
    private static bool ApplyBarrageSynergyTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
    {
        if (__instance == null || !MasteryHiddenFloorRules.IsBarrageSynergyTrapRequest(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 234, id))
            return true;
        Peer senderPeer;
        GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
        if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out senderPeer) ||
            senderPeer == null || !senderPeer.hasPos || senderPeer.floor != __instance.hostFloorCounter ||
            manager == null || manager.Dungeon == null || manager.Dungeon.data == null)
        {
            __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
            return false;
        }
        var prefab = __instance.EnvironmentPickupPrefab(id) as Gun;
        var room = RemoteRoomAt(senderPeer, manager.Dungeon);
        if (prefab != null && room != null && BarrageModuleAcquireTargetsMethod != null)
        {
            var processor = prefab.GetComponent<BarrageSynergyProcessor>();
            var enemies = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
            if (processor != null && processor.Barrage != null && enemies != null && enemies.Count > 0)
            {
                var target = enemies[UnityEngine.Random.Range(0, enemies.Count)];
                if (target != null)
                {
                    var strikeDirection = UnityEngine.Random.insideUnitCircle.normalized;
                    // The start point sits half the barrage length behind the target along a
                    // random direction, so the strike line is centred on the target. For example,
                    // a length of 10 puts the start 5 units back.
                    var start = target.CenterPosition + -strikeDirection * (processor.Barrage.BarrageLength / 2f);
                    // The barrage module's own target method is invoked by reflection to produce
                    // the strike points from that start and direction.
                    var targets = BarrageModuleAcquireTargetsMethod.Invoke(
                        processor.Barrage, new object[] { start, strikeDirection }) as List<Vector2>;
                    if (targets != null && targets.Count > 0)
                        manager.Dungeon.StartCoroutine(__instance.HostBarrageSynergyRoutine(
                            manager.Dungeon, targets, processor.Barrage, slot));
                }
            }
        }
        __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
        return false;
    }

    /// <summary>
    /// Explodes each strike point in order. It stops early when this peer stops hosting, the
    /// session ends, it becomes a client, or the dungeon instance changes.
    /// </summary>
    private IEnumerator HostBarrageSynergyRoutine(Dungeon dungeon, List<Vector2> targets,
        BarrageModule barrage, int slot)
    {
        if (dungeon == null || targets == null || barrage == null || barrage.barrageExplosionData == null)
            yield break;
        // The pause is split across columns, with at least one column. For example, 0.3 seconds
        // and 3 columns gives 0.1 seconds between explosions.
        float delay = barrage.delayBetweenStrikes / Mathf.Max(1, barrage.BarrageColumns);
        for (int index = 0; index < targets.Count; ++index)
        {
            if (!hosting || !sessionStarted || IsClient || !GameManager.HasInstance ||
                GameManager.Instance.Dungeon != dungeon)
                yield break;
            // The slot is swapped only around Explode and restored in finally, even if Explode
            // throws. That way the sender's attribution is never held across a yield.
            int previousSlot = applyingEffectAttributionSlot;
            applyingEffectAttributionSlot = slot;
            try
            {
                Exploder.Explode(targets[index], barrage.barrageExplosionData, Vector2.zero);
            }
            finally
            {
                applyingEffectAttributionSlot = previousSlot;
            }
            yield return new WaitForSeconds(delay);
        }
    }

    /// <summary>
    /// Prefix on the boots' roll. It always returns true, so the local roll still runs; it only
    /// adds a request for the host explosion.
    /// </summary>
    private static bool ClientBlastBootsRollPrefix(DownwellBootsItem __instance, PlayerController __0,
        Vector2 __1)
    {
        var plugin = Instance;
        if (__instance == null || plugin == null || !plugin.IsClient || !plugin.sessionStarted) return true;
        var owner = __0;
        var primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        bool isPrimary = owner != null && owner == primary;
        bool reactive = isPrimary && owner.HasActiveBonusSynergy((CustomSynergyType)133);
        bool stomp = isPrimary && owner.HasActiveBonusSynergy((CustomSynergyType)8);
        float cooldown = DownwellCooldownField != null ? (float)DownwellCooldownField.GetValue(__instance) : 0f;
        if (MasteryHiddenFloorRules.ShouldSendClientBlastBootsRequest(
                plugin.IsClient, plugin.sessionStarted, isPrimary, reactive, cooldown,
                stomp, __instance.PickupObjectId))
        {
            // One unit behind the roll. For example, a roll direction of (1,0) explodes at the
            // centre plus (-1,0).
            Vector2 position = owner.CenterPosition + -__1.normalized;
            plugin.SendCustomEnvironmentTrapRequest(__instance.PickupObjectId, position, 233);
        }
        return true;
    }

    /// <summary>
    /// Host side of code 233. It explodes the boots prefab's blast at the requested position for
    /// the sending slot.
    /// </summary>
    private static bool ApplyBlastBootsTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
    {
        if (__instance == null || !MasteryHiddenFloorRules.IsBlastBootsTrapRequest(
                !__instance.IsClient && __instance.hosting,
                __instance.sessionStarted, direction, 233))
            return true;
        Peer senderPeer;
        // Also rejects a position more than 8 units (squared distance 64) from the sender's last
        // networked position.
        if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out senderPeer) ||
            senderPeer == null || !senderPeer.hasPos || senderPeer.floor != __instance.hostFloorCounter ||
            ((Vector2)senderPeer.netPos - position).sqrMagnitude > 64f)
        {
            __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
            return false;
        }
        var prefab = __instance.EnvironmentPickupPrefab(id) as DownwellBootsItem;
        if (prefab != null && prefab.BlastBootsExplosion != null)
        {
            int previousSlot = __instance.applyingEffectAttributionSlot;
            __instance.applyingEffectAttributionSlot = slot;
            try
            {
                Exploder.Explode(position, prefab.BlastBootsExplosion, Vector2.zero, null, true);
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
    /// Postfix on the spiked armor's collision. When the ignite synergy is active for the primary
    /// player and the hit is a normal, non-harmless enemy, it asks the host to ignite that enemy.
    /// </summary>
    private static void ClientSpikedArmorCollisionPostfix(SpikedArmorItem __instance, CollisionData __0)
    {
        var plugin = Instance;
        if (__instance == null || plugin == null || !__instance.HasIgniteSynergy ||
            __0 == null || __0.OtherRigidbody == null || __0.OtherRigidbody.aiActor == null)
        {
            return;
        }
        var owner = __instance.Owner;
        var primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        bool isPrimary = owner != null && owner == primary;
        bool active = isPrimary && owner.HasActiveBonusSynergy(__instance.RequiredSynergy);
        var enemy = __0.OtherRigidbody.aiActor;
        if (!enemy.IsNormalEnemy || enemy.IsHarmlessEnemy || enemy.healthHaver == null) return;
        int enemyId = 0;
        EnemyState state;
        // enemyId stays 0 for an untracked enemy and is reset to 0 for one tracked on another
        // floor. That 0 is what the helper receives.
        if (plugin.TryFindEnemy(enemy.healthHaver, out enemyId, out state) &&
            state.floor != plugin.myFloor)
            enemyId = 0;
        if (MasteryHiddenFloorRules.ShouldSendClientSingleEnemyStatusRequest(
                plugin.IsClient, plugin.sessionStarted, active, isPrimary, enemyId))
        {
            // Code 232 sends the enemy id as customId unconverted, and the armor's wire id rides
            // at offset 32.
            int wireId = plugin.EnvironmentWirePickupId(__instance.PickupObjectId);
            if (wireId >= 0)
                plugin.SendCustomEnvironmentTrapRequest(enemyId, enemy.CenterPosition, 232, wireId);
        }
    }

    /// <summary>
    /// Host side of code 232. Here id is an enemy id that must be tracked, alive and on the host
    /// floor. The ignite comes from the armor prefab named at offset 32.
    /// </summary>
    private static bool ApplySpikedArmorIgniteTrapPrefix(EtgMultiplayerPlugin __instance, int id,
        int slot, uint txn, PeerHandle source, Vector2 position, byte direction, byte[] packet)
    {
        if (__instance == null || !MasteryHiddenFloorRules.IsSingleEnemyStatusTrapRequest(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 232, id))
            return true;
        Peer senderPeer;
        EnemyState state;
        if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out senderPeer) ||
            senderPeer == null || !senderPeer.hasPos || senderPeer.floor != __instance.hostFloorCounter ||
            !__instance.enemyStates.TryGetValue(id, out state) || state == null ||
            state.actor == null || state.floor != __instance.hostFloorCounter ||
            state.actor.healthHaver == null || state.actor.healthHaver.IsDead)
        {
            __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
            return false;
        }
        var prefab = __instance.EnvironmentPickupPrefab(BitConverter.ToInt32(packet, 32)) as SpikedArmorItem;
        if (prefab != null && prefab.IgniteEffect != null && state.actor.IsNormalEnemy &&
            !state.actor.IsHarmlessEnemy)
        {
            int previousSlot = __instance.applyingEffectAttributionSlot;
            __instance.applyingEffectAttributionSlot = slot;
            try
            {
                state.actor.ApplyEffect(prefab.IgniteEffect);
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
    /// Postfix on the orbital stone's hit, with __0 the projectile and __1 the player hit. It asks
    /// the host to charm the projectile's enemy owner when the synergy upgrade is active and the
    /// hit player is the primary owner.
    /// </summary>
    private static void ClientPinkGuonHitPostfix(IounStoneOrbitalItem __instance, Projectile __0,
        PlayerController __1)
    {
        var plugin = Instance;
        if (__instance == null || plugin == null || !__instance.SynergyCharmsEnemiesOnDamage ||
            __0 == null || __0.Owner == null) return;
        var enemy = __0.Owner as AIActor;
        if (enemy == null || enemy.healthHaver == null) return;
        var owner = __instance.Owner;
        var primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
        bool isPrimary = owner != null && owner == primary && __1 == owner;
        // The upgrade flag is read by reflection and counts as false when the field is missing.
        bool active = OrbitalSynergyUpgradeActiveField != null && (bool)OrbitalSynergyUpgradeActiveField.GetValue(__instance);
        int enemyId = 0;
        EnemyState state;
        if (plugin.TryFindEnemy(enemy.healthHaver, out enemyId, out state) &&
            state.floor != plugin.myFloor)
            enemyId = 0;
        if (MasteryHiddenFloorRules.ShouldSendClientSingleEnemyStatusRequest(
                plugin.IsClient, plugin.sessionStarted, active, isPrimary, enemyId))
        {
            int wireId = plugin.EnvironmentWirePickupId(__instance.PickupObjectId);
            if (wireId >= 0)
                plugin.SendCustomEnvironmentTrapRequest(enemyId, enemy.CenterPosition, 231, wireId);
        }
    }

    /// <summary>
    /// Host side of code 231. It checks the enemy the same way as the ignite prefix and applies the
    /// orbital prefab's charm effect without any attribution swap.
    /// </summary>
    private static bool ApplyPinkGuonCharmTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction, byte[] packet)
    {
        if (__instance == null || !MasteryHiddenFloorRules.IsSingleEnemyStatusTrapRequest(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 231, id))
            return true;
        Peer senderPeer;
        EnemyState state;
        if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out senderPeer) ||
            senderPeer == null || !senderPeer.hasPos || senderPeer.floor != __instance.hostFloorCounter ||
            !__instance.enemyStates.TryGetValue(id, out state) || state == null ||
            state.actor == null || state.floor != __instance.hostFloorCounter ||
            state.actor.healthHaver == null || state.actor.healthHaver.IsDead)
        {
            __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
            return false;
        }
        var prefab = __instance.EnvironmentPickupPrefab(BitConverter.ToInt32(packet, 32)) as IounStoneOrbitalItem;
        if (prefab != null && prefab.SynergyCharmsEnemiesOnDamage && prefab.CharmEffect != null)
            state.actor.ApplyEffect(prefab.CharmEffect);
        __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
        return false;
    }

    /// <summary>
    /// Postfix when a thrown goop item bounces. It sends code 230 with the pickup id resolved from
    /// its goop at the debris sprite's centre.
    /// </summary>
    private static void ClientThrownGoopBouncedPostfix(ThrownGoopItem __instance, DebrisObject __0)
    {
        var plugin = Instance;
        if (__instance == null || plugin == null || __0 == null || __0.sprite == null) return;
        int pickupId = ResolveThrownGoopPickupId(__instance);
        if (MasteryHiddenFloorRules.ShouldSendClientThrownGoopRequest(
                plugin.IsClient, plugin.sessionStarted, __instance.goop != null, pickupId))
            plugin.SendCustomEnvironmentTrapRequest(pickupId, __0.sprite.WorldCenter, 230);
    }

    /// <summary>
    /// Host side of code 230. The requested position may be up to 64 units (squared distance 4096)
    /// from the sender's last networked position.
    /// </summary>
    private static bool ApplyThrownGoopTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
    {
        if (__instance == null || !MasteryHiddenFloorRules.IsThrownGoopTrapRequest(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 230, id))
            return true;
        Peer senderPeer;
        if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out senderPeer) ||
            senderPeer == null || !senderPeer.hasPos || senderPeer.floor != __instance.hostFloorCounter ||
            ((Vector2)senderPeer.netPos - position).sqrMagnitude > 4096f)
        {
            __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
            return false;
        }
        // The goop comes from the thrown component on the spawn item prefab, not from the client,
        // so only goop of a known item can be added.
        var prefab = __instance.EnvironmentPickupPrefab(id) as SpawnObjectPlayerItem;
        var thrown = prefab != null && prefab.objectToSpawn != null
            ? prefab.objectToSpawn.GetComponent<ThrownGoopItem>() : null;
        if (thrown != null && thrown.goop != null)
        {
            var manager = DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(thrown.goop);
            if (manager != null)
                manager.TimedAddGoopCircle(position, thrown.goopRadius, 0.5f);
        }
        __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
        return false;
    }
}
}
