/*
 * Relays effects set off by the local player's items and companions from a client to the host, and
 * replays them on the host. Each client hook checks that the effect belongs to the primary player
 * and asks MasteryHiddenFloorRules whether to send. It then calls SendCustomEnvironmentTrapRequest
 * with an id, a position and a request kind from 209 to 214. The matching host prefix checks that
 * kind, validates the sender's slot, floor and distance, reproduces the effect and acks the
 * source. The micro-blank hooks emit a blank locally instead. The only state written here is the
 * two goop send timestamps and the cached fire effect.
 */
using System;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Minimum gap in seconds between goop requests from one client. Both goop senders use it,
        /// each against its own timestamp, so a dodge-roll trail and a gooper step don't throttle
        /// each other.
        /// </summary>
        private const float CompanionStateInterval = 0.12f;

        /// <summary>
        /// Reflection handles into game objects' non-public fields. Every use checks for null and
        /// falls back, so a missing handle gives a default instead of an exception: no barrage in
        /// progress, no owner, a -999 explosion time or a 1-second cooldown.
        /// </summary>
        private static readonly FieldInfo DirectionalIsDoingBarrageField;
        private static readonly FieldInfo DodgeRollSynergyItemField;
        private static readonly FieldInfo DodgeRollSynergyPlayerField;
        private static readonly FieldInfo GooperSynergyItemField;
        private static readonly FieldInfo OrbitalLastExplosionTimeField;
        private static readonly FieldInfo OrbitalDamageOnShotCooldownField;
        private static readonly FieldInfo TempOrbitalPlayerField;
        private static readonly FieldInfo ComplexProjPlayerField;
        /// <summary>
        /// Set from the first ignite observed on this machine, or by the host-side search, and then
        /// reused for every replayed radial ignite.
        /// </summary>
        private static GameActorFireEffect cachedCompanionIgniteFireEffect;

        /// <summary>
        /// Floor counter that an enemy's recorded floor must match before a temporary-orbital hit
        /// is queued against it.
        /// </summary>
        private int myFloor;
        /// <summary>
        /// Unscaled time of the last sent request of each goop kind. Both start at 0, so the first
        /// delta equals the time since startup.
        /// </summary>
        private float clientDodgeRollSynergyGoopLastSentAt;
        private float clientGooperSynergyGoopLastSentAt;

        // Client: forward only the barrage intent and direction; the host replays the ribbon.
        private static void ClientDirectionalBarragePrefix(DirectionalAttackActiveItem __instance, PlayerController __0)
        {
            // Runs before the item's own barrage logic, so the reflected in-progress flag still
            // shows whether a barrage was already running when this use began.
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __instance == null || __0 == null) return;

            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool ownerIsLocal = __0 == primary;
            bool already = DirectionalIsDoingBarrageField != null && (bool)DirectionalIsDoingBarrageField.GetValue(__instance);

            if (!MasteryHiddenFloorRules.ShouldSendClientDirectionalBarrageRequest(
                plugin.IsClient, plugin.sessionStarted, ownerIsLocal,
                __instance.doesBarrage, already, __instance.PickupObjectId))
            {
                return;
            }

            Vector2 center = __0.CenterPosition;
            Vector2 aim = __0.unadjustedAimPoint.XY() - center;
            // An aim point within 0.01 units of the player's center has no usable direction, so
            // the ribbon falls back to pointing right.
            Vector2 dir = aim.sqrMagnitude > 0.0001f ? aim.normalized : Vector2.right;

            // The request position is the ribbon's start point, startDistance along the aim. The
            // host uses it both as the ribbon origin and for its 64-unit distance check against
            // the sender.
            Vector2 targetPos = center + dir * __instance.startDistance;
            float bearingDeg = BraveMathCollege.Atan2Degrees(dir);
            int pickupId = plugin.EnvironmentWirePickupId(__instance.PickupObjectId);
            // The item id, bearing and column count travel packed into the single int id slot of
            // the request. A result of 0 or less is not sent.
            int packed = MasteryHiddenFloorRules.PackDirectionalBarrageParams(
                pickupId,
                bearingDeg,
                __instance.BarrageColumns);

            if (packed > 0)
            {
                plugin.SendCustomEnvironmentTrapRequest(packed, targetPos, 214, 0);
            }
        }

        /// <summary>
        /// Detonates the precomputed targets in list order, one per step, on the host. The step has
        /// a floor of 0.01 seconds, so a zero or tiny interval still yields between strikes. The
        /// loop stops early once this machine is no longer hosting or the session ends.
        /// </summary>
        private System.Collections.IEnumerator HostDirectionalBarrageRoutine(System.Collections.Generic.List<Vector2> targets, ExplosionData explosionData, float interval)
        {
            if (targets == null || explosionData == null) yield break;
            float step = interval > 0.01f ? interval : 0.01f;
            for (int i = 0; i < targets.Count; i++)
            {
                if (!this.hosting || this.IsClient || !this.sessionStarted) break;
                Exploder.Explode(targets[i], explosionData, Vector2.zero);
                yield return new WaitForSeconds(step);
            }
        }

        // Host: replay the barrage ribbon. Run it in a coroutine off the
        // network callback so WaitForSeconds pacing doesn't stall the pump loop.
        private static bool ApplyDirectionalBarrageTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            // Returns true without acting when this is not a kind-214 barrage request handled by a
            // running host. Every other path sends an ack and returns false.
            if (__instance == null || !MasteryHiddenFloorRules.IsDirectionalBarrageTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 214, id)) return true;

            Peer peer; GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            // Rejects a sender whose slot is co-op downed, unknown, without a position or on
            // another floor. It also rejects one more than 64 units (4096 squared) from the
            // requested position, and any request arriving without a dungeon or pickup database.
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                ((Vector2)peer.netPos - position).sqrMagnitude > 4096f || gm == null || gm.Dungeon == null || !PickupObjectDatabase.HasInstance)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            int pickupId;
            float bearing;
            int columns;
            if (!MasteryHiddenFloorRules.TryUnpackDirectionalBarrageParams(id, out pickupId, out bearing, out columns))
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            // The pickup id comes from the unpacked params, not from the raw request id. An id
            // that doesn't resolve to a barrage item is still acked with 1 below, but nothing
            // explodes.
            PickupObject prefab = __instance.EnvironmentPickupPrefab(pickupId);
            DirectionalAttackActiveItem item = prefab as DirectionalAttackActiveItem;
            if (item != null && item.doesBarrage && item.barrageExplosionData != null)
            {
                int gridCols = item.BarrageColumns > 0 ? item.BarrageColumns : 1;
                // Widens the ribbon when the client asked for more columns than the prefab's grid.
                // For example, 6 requested columns against 3 in the grid doubles both widths,
                // while fewer columns leave them unchanged.
                float widthScale = columns > gridCols ? ((float)columns / gridCols) : 1f;
                float initW = item.initialWidth * widthScale;
                float finalW = item.finalWidth * widthScale;
                float radius = item.barrageRadius > 0f ? item.barrageRadius : 1.5f;
                float length = item.attackLength > 0f ? item.attackLength : 10f;
                var targets = new System.Collections.Generic.List<Vector2>();
                Quaternion rot = Quaternion.Euler(0f, 0f, bearing);

                // Rows begin half a radius behind the origin and step one radius at a time. With
                // radius 1.5 and length 10, dist takes the values -0.75, 0.75, 2.25 and so on up
                // to 9.75, giving 8 rows. The first row is clamped to distance 0 and width initW.
                for (float dist = -radius * 0.5f; dist < length; dist += radius)
                {
                    float t = Mathf.Clamp01(dist / length);
                    float w = Mathf.Lerp(initW, finalW, t);
                    float lerpDist = Mathf.Clamp(dist, 0f, length);
                    for (int i = 0; i < columns; i++)
                    {
                        // Spaces the columns evenly inside the width, with no column on either
                        // edge. With 3 columns, the fractions 0.25, 0.5 and 0.75 give offsets
                        // -w/2, 0 and w/2. Each strike is then jittered by at most w/12.
                        float strikeY = Mathf.Lerp(-w, w, (i + 1f) / (columns + 1f));
                        float jitter = UnityEngine.Random.Range(-w / (4f * columns), w / (4f * columns));
                        Vector2 local = new Vector2(lerpDist, strikeY + jitter);
                        // Rotates the local offset (distance along the ribbon, sideways offset) by
                        // the client's bearing around Z before adding it to the start position.
                        Vector2 world = (rot * (Vector3)local).XY();
                        targets.Add(position + world);
                    }
                }

                // Player damage is zeroed on a new ExplosionData filled from the item, so the
                // prefab's own barrage data is left unchanged.
                ExplosionData data = new ExplosionData();
                data.CopyFrom(item.barrageExplosionData);
                data.damageToPlayer = 0f;
                // The prefab's delay between strikes is spread across the columns. With
                // delayBetweenStrikes 0.3 and 3 columns, each strike is 0.1 seconds apart.
                __instance.StartCoroutine(__instance.HostDirectionalBarrageRoutine(targets, data, item.delayBetweenStrikes / columns));
            }

            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        // Client: forward the synergy dodge-roll goop trail to the host, rate-limited.
        private static void ClientDodgeRollSynergyGoopPostfix(DodgeRollSynergyProcessor __instance)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __instance == null || !__instance.LeavesGoopTrail) return;

            // The processor's owner and source item are read through reflection. If either handle
            // is missing, synergyActive stays false and nothing is sent.
            PlayerController ownerPlayer = DodgeRollSynergyPlayerField != null ? DodgeRollSynergyPlayerField.GetValue(__instance) as PlayerController : null;
            PassiveItem sourceItem = DodgeRollSynergyItemField != null ? DodgeRollSynergyItemField.GetValue(__instance) as PassiveItem : null;
            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;

            bool synergyActive = ownerPlayer != null && ownerPlayer == primary &&
                ownerPlayer.HasActiveBonusSynergy(__instance.GoopTrailRequiredSynergy) &&
                sourceItem != null && sourceItem.Owner == ownerPlayer &&
                ownerPlayer.specRigidbody != null;

            // Unscaled time keeps the throttle working the same under slow motion or a paused
            // timescale.
            float now = Time.unscaledTime;
            float delta = now - plugin.clientDodgeRollSynergyGoopLastSentAt;

            if (!MasteryHiddenFloorRules.ShouldSendClientSynergyRollGoopRequest(
                plugin.IsClient,
                plugin.sessionStarted,
                synergyActive,
                __instance.GoopTrailGoop != null,
                sourceItem != null ? sourceItem.PickupObjectId : 0,
                delta,
                CompanionStateInterval))
            {
                return;
            }

            // The timestamp is stamped only when a request actually goes out, so rejected calls
            // don't push the next allowed send further away.
            plugin.clientDodgeRollSynergyGoopLastSentAt = now;
            // The id is the item's pickup id, which the host uses to load the prefab's goop
            // settings. The position is the roller's rigidbody center at this moment.
            plugin.SendCustomEnvironmentTrapRequest(
                sourceItem.PickupObjectId,
                ownerPlayer.specRigidbody.UnitCenter,
                213,
                0);
        }

        private static bool ApplyDodgeRollSynergyGoopTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            // Same admission and peer checks as the barrage handler, for kind 213. The host looks
            // up the processor on the item prefab and does not read goop data from the client.
            if (__instance == null || !MasteryHiddenFloorRules.IsSynergyRollGoopTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 213, id)) return true;

            Peer peer; GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                ((Vector2)peer.netPos - position).sqrMagnitude > 4096f || gm == null || gm.Dungeon == null || !PickupObjectDatabase.HasInstance)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            PickupObject prefab = __instance.EnvironmentPickupPrefab(id);
            DodgeRollSynergyProcessor processor = prefab != null ? prefab.GetComponent<DodgeRollSynergyProcessor>() : null;
            if (processor != null && processor.GoopTrailGoop != null && processor.GoopTrailRadius > 0f)
            {
                // Paints one circle of the prefab's goop at the client's position with the
                // prefab's radius. A prefab without the processor, goop or a positive radius is
                // acked with 1 but leaves no goop.
                DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(processor.GoopTrailGoop).AddGoopCircle(position, processor.GoopTrailRadius, -1, false, -1);
            }

            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        // Client: forward the gooper synergy step goop to the host, rate-limited.
        private static void ClientGooperSynergyGoopPostfix(GooperSynergyProcessor __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            // Nothing is sent in the foyer or in an end-times dungeon, or before a dungeon exists.
            if (plugin == null || __instance == null || !GameManager.HasInstance || GameManager.Instance.Dungeon == null) return;
            if (GameManager.Instance.IsFoyer || GameManager.Instance.Dungeon.IsEndTimes) return;

            PassiveItem sourceItem = GooperSynergyItemField != null ? GooperSynergyItemField.GetValue(__instance) as PassiveItem : null;
            PlayerController primary = GameManager.Instance.PrimaryPlayer;
            bool ownerIsLocal = __0 != null && __0 == primary;
            bool synergyActive = ownerIsLocal && sourceItem != null && __0.specRigidbody != null;

            float now = Time.unscaledTime;
            float delta = now - plugin.clientGooperSynergyGoopLastSentAt;

            // Reuses the dodge-roll send rule, but with its own timestamp and request kind 212.
            // The goop flag also requires a positive radius here.
            if (!MasteryHiddenFloorRules.ShouldSendClientSynergyRollGoopRequest(
                plugin.IsClient,
                plugin.sessionStarted,
                synergyActive,
                __instance.goopDefinition != null && __instance.goopRadius > 0f,
                sourceItem != null ? sourceItem.PickupObjectId : 0,
                delta,
                CompanionStateInterval))
            {
                return;
            }

            plugin.clientGooperSynergyGoopLastSentAt = now;
            plugin.SendCustomEnvironmentTrapRequest(
                sourceItem.PickupObjectId,
                __0.specRigidbody.UnitCenter,
                212,
                0);
        }

        private static bool ApplyGooperSynergyGoopTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            // Mirrors the dodge-roll goop handler for kind 212, taking its goop definition and
            // radius from the prefab's GooperSynergyProcessor.
            if (__instance == null || !MasteryHiddenFloorRules.IsSynergyRollGoopTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 212, id)) return true;

            Peer peer; GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                ((Vector2)peer.netPos - position).sqrMagnitude > 4096f || gm == null || gm.Dungeon == null || !PickupObjectDatabase.HasInstance)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            PickupObject prefab = __instance.EnvironmentPickupPrefab(id);
            GooperSynergyProcessor processor = prefab != null ? prefab.GetComponent<GooperSynergyProcessor>() : null;
            if (processor != null && processor.goopDefinition != null && processor.goopRadius > 0f)
            {
                DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(processor.goopDefinition).AddGoopCircle(position, processor.goopRadius, -1, false, -1);
            }

            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        // Player-owned orbital trigger explosion: resolve the item id, falling back to the
        // owner's single exploding orbital item; ambiguous or invalid ids resolve to 0.
        private static int ResolveOrbitalTriggerExplosionItemId(PlayerOrbital orbital, PlayerController owner)
        {
            // Examples: a SourceItem with id 40 returns 40. With no SourceItem, two exploding
            // orbital items both with id 40 resolve to 40. Ids 40 and 41 resolve to 0, as does any
            // matching item with an id of 0 or below.
            if (orbital == null) return 0;
            if (orbital.SourceItem != null) return orbital.SourceItem.PickupObjectId;
            int resolved = 0;
            if (owner != null && owner.passiveItems != null)
            {
                for (int i = 0; i < owner.passiveItems.Count; i++)
                {
                    PlayerOrbitalItem candidate = owner.passiveItems[i] as PlayerOrbitalItem;
                    if (candidate == null || candidate.OrbitalPrefab == null || !candidate.OrbitalPrefab.ExplodesOnTriggerCollision) continue;
                    if (candidate.PickupObjectId <= 0) return 0;
                    if (resolved != 0 && resolved != candidate.PickupObjectId) return 0;
                    resolved = candidate.PickupObjectId;
                }
            }
            return resolved;
        }

        private static void ClientPlayerOrbitalTriggerExplosionPrefix(PlayerOrbital __instance, SpeculativeRigidbody __0)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __instance == null || __0 == null || __instance.specRigidbody == null) return;

            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool localOwner = __instance.Owner != null && __instance.Owner == primary;
            // A missing time handle gives -999, so the elapsed time passed to the send rule is
            // large rather than blocking the send.
            float lastExplode = OrbitalLastExplosionTimeField != null ? (float)OrbitalLastExplosionTimeField.GetValue(__instance) : -999f;

            int itemId = ResolveOrbitalTriggerExplosionItemId(__instance, __instance.Owner);
            // The contact must be with an AI actor for the send rule to see an enemy hit. An
            // unresolved item id of 0 is also passed to it.
            if (!MasteryHiddenFloorRules.ShouldSendClientPlayerOrbitalExplosionRequest(
                plugin.IsClient,
                plugin.sessionStarted,
                localOwner,
                __instance.ExplodesOnTriggerCollision,
                __0.aiActor != null,
                Time.time - lastExplode,
                itemId))
            {
                return;
            }

            plugin.SendCustomEnvironmentTrapRequest(
                itemId,
                __instance.specRigidbody.UnitCenter,
                211,
                0);
        }

        private static bool ApplyPlayerOrbitalExplosionTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            // Kind 211 request. The host takes the explosion from the item prefab's orbital
            // TriggerExplosionData, so the client only chooses where it goes off.
            if (__instance == null || !MasteryHiddenFloorRules.IsPlayerOrbitalExplosionTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 211, id)) return true;

            Peer peer; GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            // Unlike the goop and barrage handlers, this check does not require the pickup
            // database.
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                ((Vector2)peer.netPos - position).sqrMagnitude > 4096f || gm == null || gm.Dungeon == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            PlayerOrbitalItem orbitalItem = __instance.EnvironmentPickupPrefab(id) as PlayerOrbitalItem;
            ExplosionData source_ = orbitalItem != null && orbitalItem.OrbitalPrefab != null ? orbitalItem.OrbitalPrefab.TriggerExplosionData : null;
            if (source_ != null)
            {
                // Explodes a copy with player damage set to 0, at the client's position, with no
                // force direction.
                ExplosionData data = new ExplosionData();
                data.CopyFrom(source_);
                data.damageToPlayer = 0f;
                Exploder.Explode(position, data, Vector2.zero);
            }

            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        private static void ClientNonBlueOrbitalBulletDamagePrefix(PlayerOrbital __instance, CollisionData __0)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __instance == null || __0.OtherRigidbody == null) return;

            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool localOwner = __instance.Owner != null && __instance.Owner == primary;
            // Falls back to a 1-second cooldown when the field handle is missing. The send rule
            // weighs this cooldown and the damage amount.
            float cooldown = OrbitalDamageOnShotCooldownField != null ? (float)OrbitalDamageOnShotCooldownField.GetValue(__instance) : 1f;
            int sourceItemId = __instance.SourceItem != null ? __instance.SourceItem.PickupObjectId : 0;

            // Sends only when the collider carries a projectile, the orbital damages enemies on
            // shot, and the owner is the local primary player.
            if (!MasteryHiddenFloorRules.ShouldSendClientNonBlueOrbitalBulletDamage(
                plugin.IsClient,
                plugin.sessionStarted,
                localOwner,
                __instance.DamagesEnemiesOnShot,
                __0.OtherRigidbody.projectile != null,
                cooldown,
                __instance.DamageToEnemiesOnShot,
                sourceItemId))
            {
                return;
            }

            // Queue replica room damage around the owner so the host applies it.
            if (__instance.Owner.CurrentRoom != null)
            {
                // Turns the shot into queued replica damage centered on the owner, using the
                // orbital's damage amount. Nothing is queued while the owner has no current room.
                plugin.QueueClientRoomReplicaDamage(
                    __instance.Owner.CurrentRoom,
                    __instance.Owner.CenterPosition,
                    100f,
                    __instance.DamageToEnemiesOnShot, CoreDamageTypes.None, false, null);
            }
        }

        // Temporary orbitals: enemy contact queues an enemy hit; contact with an enemy
        // bullet forwards a destroy-bullet request to the host.
        private static void ClientMultiTemporaryOrbitalCollisionPrefix(MultiTemporaryOrbitalLayer __instance, SpeculativeRigidbody __0)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __instance == null || __0 == null) return;

            PlayerController ownerPlayer = TempOrbitalPlayerField != null ? TempOrbitalPlayerField.GetValue(__instance) as PlayerController : null;
            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool localOwner = ownerPlayer != null && ownerPlayer == primary;

            // An enemy contact is handled completely in this branch and returns, so the projectile
            // branch below runs only for colliders without an AIActor.
            AIActor enemy = __0.GetComponent<AIActor>();
            if (enemy != null)
            {
                if (!MasteryHiddenFloorRules.ShouldSendClientTempOrbitalEnemyDamage(
                    plugin.IsClient,
                    plugin.sessionStarted,
                    localOwner,
                    true,
                    __instance.collisionDamage))
                {
                    return;
                }
                int enemyId;
                EnemyState enemyState;
                // The hit is queued only if the enemy is a tracked networked enemy recorded on
                // this client's floor. Otherwise it is dropped quietly.
                if (enemy.healthHaver != null && plugin.TryFindEnemy(enemy.healthHaver, out enemyId, out enemyState) && enemyState.floor == plugin.myFloor)
                {
                    plugin.QueueEnemyHit(enemyId, enemyState, __instance.collisionDamage, Vector2.zero, CoreDamageTypes.None, DamageCategory.Normal, false, null, false, 32, 0f);
                }
                return;
            }

            Projectile projectile = __0.GetComponent<Projectile>();
            if (projectile != null)
            {
                // A projectile with no network id leaves netId at 0. Whether that is sent is left
                // to the rule below.
                uint netId = 0u;
                plugin.remoteProjectileIds.TryGetValue(projectile, out netId);
                // Only bullets not owned by a player qualify, and the id sent is the projectile's
                // network id, not a pickup id.
                if (!MasteryHiddenFloorRules.ShouldSendClientTempOrbitalDestroyBulletRequest(
                    plugin.IsClient,
                    plugin.sessionStarted,
                    localOwner,
                    !(projectile.Owner is PlayerController),
                    netId))
                {
                    return;
                }
                plugin.SendCustomEnvironmentTrapRequest((int)netId, projectile.transform.position.XY(), 210, 0);
            }
        }

        private static bool ApplyOrbitalDestroyBulletTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            // Kind 210 request. The id is a host projectile network id, not an item id.
            if (__instance == null || !MasteryHiddenFloorRules.IsOrbitalDestroyBulletTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 210, id)) return true;

            Peer peer;
            // There is no distance check on the request position here. The check below uses the
            // projectile's actual host-side position instead.
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            NetworkProjectile record;
            // The bullet is destroyed only if it still exists, isn't player-owned, and lies within
            // 8 units (64 squared) of the sender's last network position. The ack is 1 whether or
            // not it was destroyed.
            if (__instance.hostProjectiles.TryGetValue((uint)id, out record) && record != null && record.projectile != null && !(record.projectile.Owner is PlayerController))
            {
                if (((Vector2)peer.netPos - record.projectile.transform.position.XY()).sqrMagnitude <= 64f)
                {
                    record.projectile.DieInAir(false, true);
                }
            }

            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        // Radial ignite: the client sends the encoded radius and center as a 209 request;
        // the host replays Exploder.DoRadialIgnite with a clamped radius.
        private static GameActorFireEffect ResolveCompanionIgniteFireEffect()
        {
            // Search order: the cache first, then the pickup database's fire-applying bullet
            // status items in order, then every loaded BulletStatusEffectItem. The first one with
            // a fire effect is cached. Null is returned uncached, so a later call searches again.
            if (cachedCompanionIgniteFireEffect != null) return cachedCompanionIgniteFireEffect;

            if (PickupObjectDatabase.HasInstance && PickupObjectDatabase.Instance != null && PickupObjectDatabase.Instance.Objects != null)
            {
                for (int i = 0; i < PickupObjectDatabase.Instance.Objects.Count; i++)
                {
                    BulletStatusEffectItem item = PickupObjectDatabase.Instance.Objects[i] as BulletStatusEffectItem;
                    if (item != null && item.AppliesFire && item.FireModifierEffect != null)
                    {
                        cachedCompanionIgniteFireEffect = item.FireModifierEffect;
                        return cachedCompanionIgniteFireEffect;
                    }
                }
            }
            BulletStatusEffectItem[] resources = Resources.FindObjectsOfTypeAll<BulletStatusEffectItem>();
            for (int i = 0; i < resources.Length; i++)
            {
                if (resources[i] != null && resources[i].AppliesFire && resources[i].FireModifierEffect != null)
                {
                    cachedCompanionIgniteFireEffect = resources[i].FireModifierEffect;
                    return cachedCompanionIgniteFireEffect;
                }
            }
            return null;
        }

        private static void ClientDoRadialIgnitePostfix(GameActorFireEffect __0, Vector3 __1, float __2)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            // A center with a non-finite coordinate is ignored before anything else, including
            // seeding the cache.
            if (plugin == null || !IsFinite(__1.x) || !IsFinite(__1.y)) return;

            // The first fire effect seen on this machine becomes the cached effect, so the
            // host-side resolver can reuse it later without searching.
            if (__0 != null && cachedCompanionIgniteFireEffect == null) cachedCompanionIgniteFireEffect = __0;

            PlayerController p1 = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // Ignites farther than 64 units from the local primary player are not treated as
            // nearby.
            bool nearLocal = p1 != null && (p1.CenterPosition - __1.XY()).sqrMagnitude <= 4096f;
            // The send rule also receives the replaying-trap flag and the raw radius from the
            // ignite call.
            if (!MasteryHiddenFloorRules.ShouldSendClientCompanionRadialIgniteRequest(
                plugin.IsClient,
                plugin.sessionStarted,
                plugin.replayingTrap,
                __0 != null,
                nearLocal,
                __2))
            {
                return;
            }

            // The radius travels encoded in the id slot. The host decodes it with its own clamp,
            // so the client cannot widen the host's ignite past that limit.
            int packedRadius = MasteryHiddenFloorRules.EncodeCompanionIgniteRadius(__2);
            plugin.SendCustomEnvironmentTrapRequest(packedRadius, __1.XY(), 209, 0);
        }

        private static bool ApplyCompanionRadialIgniteTrapPrefix(EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            // Kind 209 request. This handler doesn't need the pickup database, because the fire
            // effect can come from the cache or loaded resources.
            if (__instance == null || !MasteryHiddenFloorRules.IsCompanionRadialIgniteTrapRequest(!__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 209, id)) return true;

            Peer peer; GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out peer) || peer == null || !peer.hasPos || peer.floor != __instance.hostFloorCounter ||
                ((Vector2)peer.netPos - position).sqrMagnitude > 4096f || gm == null || gm.Dungeon == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            GameActorFireEffect fe = ResolveCompanionIgniteFireEffect();
            // With no fire effect anywhere, the request is still acked with 1, but nothing is
            // ignited.
            if (fe != null)
            {
                float radius = MasteryHiddenFloorRules.DecodeClampedCompanionIgniteRadius(id);
                Exploder.DoRadialIgnite(fe, position.ToVector3ZUp(), radius);
            }

            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        // Micro-blank emitted for the local owner of a complex projectile modifier.
        private static void ComplexProjMicroBlankPostfix(ComplexProjectileModifier __instance, Vector2 __0)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            // Positions with a non-finite coordinate are dropped before the owner is checked.
            if (plugin == null || __instance == null || !IsFinite(__0.x) || !IsFinite(__0.y)) return;

            PlayerController ownerPlayer = ComplexProjPlayerField != null ? ComplexProjPlayerField.GetValue(__instance) as PlayerController : null;
            PlayerController p1 = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // Local ownership means the primary player, not locally downed, not a ghost and not
            // dead. A missing healthHaver counts as alive.
            bool localOwner = ownerPlayer != null && ownerPlayer == p1 && !plugin.localDowned && !ownerPlayer.IsGhost
                && (ownerPlayer.healthHaver == null || !ownerPlayer.healthHaver.IsDead);
            if (!MasteryHiddenFloorRules.ShouldEmitLocalMicroBlank(plugin.sessionStarted, plugin.replayingBlank, localOwner, true, __instance.BlankRadius)) return;

            // The blank goes out at the position given to the modifier, with the modifier's own
            // radius.
            plugin.EmitLocalBlank(__0, __instance.BlankRadius, 0.25f, false, true, true, "BlankBulletsMicroBlank");
        }

        /// <summary>
        /// Shared by both companion behaviors. The companion comes from the behavior's AI actor and
        /// its owner from CompanionOwner, and the blank is centered on the companion's rigidbody,
        /// not on the player.
        /// </summary>
        private static void EmitCompanionBehaviorMicroBlank(BehaviorBase behavior, float blankRadius, string label)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || behavior == null) return;

            AIActor companion = BehaviorBaseAiActorField != null ? BehaviorBaseAiActorField.GetValue(behavior) as AIActor : null;
            PlayerController p1 = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            PlayerController owner = companion != null ? companion.CompanionOwner : null;
            bool localOwner = owner != null && owner == p1 && !plugin.localDowned && !owner.IsGhost
                && (owner.healthHaver == null || !owner.healthHaver.IsDead);
            // A companion without a rigidbody has no center. That is passed to the rule as
            // hasCenter false, which guards the rigidbody read below.
            bool hasCenter = companion != null && companion.specRigidbody != null;
            if (!MasteryHiddenFloorRules.ShouldEmitLocalMicroBlank(plugin.sessionStarted, plugin.replayingBlank, localOwner, hasCenter, blankRadius)) return;

            // Unlike the projectile micro-blank, this passes false for the last three flags and
            // tags the blank with the caller's label.
            plugin.EmitLocalBlank(companion.specRigidbody.UnitCenter, blankRadius, 0.25f, false, false, false, label);
        }

        private static void SackKnightMicroBlankPostfix(SackKnightShieldBehavior __instance)
        {
            // Junkan companion hook that forwards its own blank radius and label to the shared
            // emitter.
            if (__instance != null) EmitCompanionBehaviorMicroBlank(__instance, __instance.BlankRadius, "JunkanMicroBlank");
        }

        private static void ShieldPlayerMicroBlankPostfix(ShieldPlayerBehavior __instance)
        {
            // Shield companion hook that does the same with its radius and label.
            if (__instance != null) EmitCompanionBehaviorMicroBlank(__instance, __instance.BlankRadius, "ShieldCompanionMicroBlank");
        }
    }
}
