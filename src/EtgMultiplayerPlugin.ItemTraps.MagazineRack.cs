/*
 * Applies the multiplayer rules for several items and their hit callbacks, through static hook
 * bodies that follow HarmonyLib's parameter conventions (__instance, __result, __0) and read
 * session state through the shared Instance. On a client, a host-confirmed hit packet replays the
 * local player's damage and kill callbacks, kill count and random-gun swaps. Item effects that
 * would only run on one machine follow a request path instead: the client sends an environment
 * trap request tagged with a per-item direction byte, and the host's Apply…TrapPrefix checks the
 * sending peer, performs the effect and acknowledges. The host publishes a spawned magazine rack
 * as a transient environment state, and clients replay it at most once per rack id per floor.
 * Lazily cached prefab resolvers look in PickupObjectDatabase first and fall back to
 * Resources.FindObjectsOfTypeAll.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using HarmonyLib;
using UnityEngine;
// Game types (EnemyDatabase, GameActorHealthEffect, SpeculativeRigidbody, ...) come from
// Assembly-CSharp.dll's global namespace. No `using` needed.

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Plugin singleton read by the static hook bodies below; each one returns early or lets
        /// the original run when it is null.
        /// </summary>
        public static EtgMultiplayerPlugin Instance;

        private const float MagnificenceItemCap = 4096f;
        /// <summary>
        /// Reflected player members; each use is null-checked, and when one is null the matching
        /// callback is skipped or a default is used.
        /// </summary>
        private static readonly FieldInfo PlayerOnDealtDamageField;
        private static readonly FieldInfo PlayerOnDealtDamageContextField;
        private static readonly FieldInfo PlayerOnKilledEnemyField;
        private static readonly FieldInfo PlayerOnKilledEnemyContextField;
        private static readonly FieldInfo PlayerEnemiesKilledField;
        private static readonly FieldInfo PlayerGunGameThresholdField;

        /// <summary>
        /// Runs before the client's confirmed-hit handler and returns void, so the original always
        /// runs afterwards. Layout read here: host hit id as uint at byte 8, applied damage as
        /// float at 12, reported remaining health as float at 16, and enemy id as ushort at 20, so
        /// 22 bytes is the minimum length.
        /// </summary>
        private static void ClientConfirmedHitCallbacksPrefix(EtgMultiplayerPlugin __instance, byte[] data)
        {
            if (__instance == null || !__instance.IsClient || !__instance.sessionStarted || data == null || data.Length < 22) return;
            uint hostHitId = BitConverter.ToUInt32(data, 8);
            float appliedDamage = BitConverter.ToSingle(data, 12);
            float reportedRemaining = BitConverter.ToSingle(data, 16);
            int enemyId = BitConverter.ToUInt16(data, 20);
            // Only hits this client queued itself count, so a confirmation for another peer's hit
            // does not fire this player's callbacks.
            bool isLocalPendingHit = __instance.pendingEnemyHits.ContainsKey(hostHitId);
            bool canApply = MasteryHiddenFloorRules.ShouldDispatchClientConfirmedHitCallbacks(
                __instance.IsClient, __instance.sessionStarted, isLocalPendingHit,
                appliedDamage, IsFinite(appliedDamage), IsFinite(reportedRemaining),
                isLocalPendingHit && appliedDamage > 0f && __instance.ClientHitCallbackAckSeen(hostHitId));
            if (!canApply) return;
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController player = gameManager != null ? gameManager.PrimaryPlayer : null;
            if (player == null || player.IsGhost) return;

            // Target stays null when the enemy id is not tracked; the context callbacks below are
            // then skipped, while the plain damage callback still fires.
            HealthHaver target = null;
            EnemyState state;
            if (__instance.enemyStates.TryGetValue(enemyId, out state) && state != null && state.actor != null)
                target = state.actor.healthHaver;

            // A reported remaining health of zero or below is treated as a kill for all of the
            // kill handling that follows.
            bool killed = reportedRemaining <= 0f;
            // Each callback sits in its own try/catch, so an exception in one handler does not
            // stop the later callbacks or the kill bookkeeping.
            try
            {
                var callback = PlayerOnDealtDamageField != null
                    ? PlayerOnDealtDamageField.GetValue(player) as Action<PlayerController, float> : null;
                if (callback != null) callback(player, appliedDamage);
            }
            catch (Exception) { /* preserve authoritative damage application */ }
            try
            {
                var callback = PlayerOnDealtDamageContextField != null
                    ? PlayerOnDealtDamageContextField.GetValue(player) as Action<PlayerController, float, bool, HealthHaver> : null;
                if (MasteryHiddenFloorRules.ShouldInvokeClientDealtDamageContextCallback(
                    target != null, callback != null))
                    callback(player, appliedDamage, killed, target);
            }
            catch (Exception) { /* best-effort compatibility callback */ }
            try
            {
                if (MasteryHiddenFloorRules.ShouldInvokeClientAnyEnemyDamagedCallback(
                    target != null, player.OnAnyEnemyReceivedDamage != null))
                    player.OnAnyEnemyReceivedDamage(appliedDamage, killed, target);
            }
            catch (Exception) { /* best-effort event */ }

            // When the kill field is missing, kills starts at 0 and a kill makes it 1 locally, but
            // nothing is stored, so the rules helper still receives a count.
            int kills = PlayerEnemiesKilledField != null ? (int)PlayerEnemiesKilledField.GetValue(player) : 0;
            if (killed)
            {
                kills++;
                if (PlayerEnemiesKilledField != null) PlayerEnemiesKilledField.SetValue(player, kills);
            }
            // Falls back to a threshold of 200 when the field is missing. The helper returns how
            // many random-gun swaps to perform and the threshold to store next.
            float threshold = PlayerGunGameThresholdField != null ? (float)PlayerGunGameThresholdField.GetValue(player) : 200f;
            float nextThreshold;
            int gunSwaps = MasteryHiddenFloorRules.CountClientBlessedRunGunSwaps(
                player.CharacterUsesRandomGuns, killed, kills, threshold, appliedDamage, out nextThreshold);
            for (int i = 0; i < gunSwaps; i++)
            {
                // Swap failures are swallowed one at a time, so a single failed swap does not
                // cancel the remaining ones.
                try { player.ChangeToRandomGun(); } catch (Exception) { }
            }
            // The new threshold is written back even when gunSwaps is 0, so the helper's
            // carry-over from this hit is kept.
            if (PlayerGunGameThresholdField != null) PlayerGunGameThresholdField.SetValue(player, nextThreshold);

            if (killed)
            {
                // The kill-specific helpers run before the reflected on-killed callbacks.
                __instance.TryCreditClientBloodthirstKill(player, enemyId);
                __instance.TryTriggerClientKatanaChainExplosion(player, target);
                __instance.TryTriggerClientOnKilledSynergy(player, target, enemyId);
                try
                {
                    var callback = PlayerOnKilledEnemyField != null
                        ? PlayerOnKilledEnemyField.GetValue(player) as Action<PlayerController> : null;
                    if (callback != null) callback(player);
                }
                catch (Exception) { }
                try
                {
                    var callback = PlayerOnKilledEnemyContextField != null
                        ? PlayerOnKilledEnemyContextField.GetValue(player) as Action<PlayerController, HealthHaver> : null;
                    if (callback != null) callback(player, target);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Postfix: after the sunglasses effect has run, removes the time multiplier registered
        /// under the item's GameObject while a session is active, so the speed change never takes
        /// hold online.
        /// </summary>
        private static void SunglassesClearOnlineTimeSlowPostfix(SunglassesItem __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (__instance == null || plugin == null
                || !MasteryHiddenFloorRules.ShouldSuppressUnsyncedItemTimeSlow(plugin.sessionStarted)) return;
            BraveTime.ClearMultiplier(__instance.gameObject);
        }

        /// <summary>
        /// Ends at once, so a coroutine started from it completes with no effect.
        /// </summary>
        private static IEnumerator EmptyItemRoutine()
        {
            yield break;
        }

        /// <summary>
        /// Prefix on a coroutine-returning method: while suppression applies it swaps in the empty
        /// routine and returns false, which skips the original; otherwise it returns true and the
        /// original runs unchanged.
        /// </summary>
        private static bool TableFlipSuppressOnlineTimeSlowPrefix(ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null
                || !MasteryHiddenFloorRules.ShouldSuppressUnsyncedItemTimeSlow(plugin.sessionStarted)) return true;
            __result = EmptyItemRoutine();
            return false;
        }


        /// <summary>
        /// Floor that replayedMagazineRackIds belongs to; starting at -1 forces a reset on the
        /// first replay.
        /// </summary>
        private int replayedMagazineRackFloor = -1;
        /// <summary>
        /// Rack ids already replayed on the current floor; it guards against spawning the same
        /// published rack twice.
        /// </summary>
        private readonly HashSet<int> replayedMagazineRackIds = new HashSet<int>();
        /// <summary>
        /// Rack ids this client reported itself, each mapped to the Time.unscaledTime of the
        /// report.
        /// </summary>
        private readonly Dictionary<int, float> localMagazineRackIds = new Dictionary<int, float>();
        private static readonly FieldInfo MagazineRackInstanceField;
        private static UnityEngine.GameObject cachedMagazineRackPrefab;

        // Removes stale confirmations issued by the local client.
        private void PruneLocalMagazineRackIds(float now)
        {
            // Entries older than this are dropped. For example, one recorded at 100 is kept when
            // now is 115 (the difference 15 is not above the limit) and removed when now is 116.
            const float SuppressionSeconds = 15f;
            if (localMagazineRackIds.Count == 0) return;
            // Keys are gathered first and removed after the loop, because removing from a
            // Dictionary while enumerating it throws InvalidOperationException.
            List<int> stale = null;
            foreach (KeyValuePair<int, float> entry in localMagazineRackIds)
            {
                if (now - entry.Value <= SuppressionSeconds) continue;
                if (stale == null) stale = new List<int>();
                stale.Add(entry.Key);
            }
            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++) localMagazineRackIds.Remove(stale[i]);
            }
        }

        /// <summary>
        /// Host-only publication of a rack as environment kind 6, revision 1, with the 247 tag.
        /// Non-positive ids are ignored, and so is any call on a client or outside a session.
        /// </summary>
        private void PublishTransientMagazineRack(Vector2 position, int id)
        {
            if (id <= 0 || !sessionStarted || IsClient) return;
            var state = new EnvironmentState
            {
                id = id,
                kind = 6,
                revision = 1u,
                position = position,
                switchDirection = 247,
            };
            PublishEnvironmentState(state, 5, 247);
        }

        /// <summary>
        /// Postfix on the rack item's effect; the reflected instance field holds the rack
        /// GameObject spawned by the original.
        /// </summary>
        private static void MagazineRackDoEffectPostfix(MagazineRackItem __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (__instance == null || plugin == null) return;
            GameObject rackObject = MagazineRackInstanceField != null
                ? MagazineRackInstanceField.GetValue(__instance) as GameObject : null;
            if (!MasteryHiddenFloorRules.ShouldSyncMagazineRackUse(
                plugin.sessionStarted, plugin.replayingTrap, rackObject != null)) return;
            // The id comes from the spawned rack's transform, and a non-positive id stops all
            // syncing.
            int id = EnvironmentId(6, rackObject.transform);
            if (id <= 0) return;

            if (plugin.IsClient)
            {
                // Records the id before sending, so the host's later publication of this rack can
                // be recognised as already placed locally.
                float now = Time.unscaledTime;
                plugin.PruneLocalMagazineRackIds(now);
                plugin.localMagazineRackIds[id] = now;
                // Always report the local activation. The host is authoritative for
                // adjacency/bounds and publishes one tagged MagazineRackItem.
                plugin.SendEnvironmentTrapRequest(rackObject.transform, 247);
            }
            else if (plugin.hosting)
            {
                // On the host the local rack already exists, so it only needs to be published; a
                // peer that is neither client nor host does nothing here.
                plugin.PublishTransientMagazineRack(rackObject.transform.position, id);
            }
        }

        /// <summary>
        /// Host-side handler for a trap request. A false return marks the request as handled, and a
        /// true return passes any request that is not the rack action to the original trap code.
        /// </summary>
        private static bool ApplyMagazineRackTrapPrefix(
            EtgMultiplayerPlugin __instance, int id, int slot, uint txn,
            PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsMagazineRackTrapAction(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted,
                direction, 247)) return true;
            Peer player;
            // The request is rejected with status 3 when the slot is down or unknown, the peer has
            // no position, the peer is on another floor, or the peer is more than 64 units from
            // the requested spot (squared distance above 4096).
            if (__instance.IsCoopDown(slot) || !__instance.remotePlayers.TryGetValue(slot, out player)
                || player == null || !player.hasPos || player.floor != __instance.hostFloorCounter
                || ((Vector2)player.netPos - position).sqrMagnitude > 4096f)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }
            GameObject prefab = ResolveMagazineRackPrefab();
            if (prefab != null)
            {
                var rackObject = UnityEngine.Object.Instantiate(
                    prefab, position.ToVector3ZisY(0f), Quaternion.identity);
                // The id computed from the rack the host has just created is preferred; the
                // request's id is used when instantiation gave nothing or the computed id is not
                // positive.
                int emittedId = rackObject != null
                    ? EnvironmentId(6, rackObject.transform) : id;
                __instance.PublishTransientMagazineRack(position, emittedId > 0 ? emittedId : id);
            }
            // Status 1 is sent even when no prefab was found and nothing was spawned.
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Client replay of a published environment packet. It takes over only packets of at least
        /// 40 bytes whose byte 25 is kind 6 and byte 26 is the 247 tag; every other packet returns
        /// true so the original replay runs.
        /// </summary>
        private static bool TryReplayMagazineRackTrapPrefix(
            EtgMultiplayerPlugin __instance, byte[] packet, ref bool __result)
        {
            if (__instance == null || packet == null || packet.Length < 40
                || packet[25] != 6
                || packet[26] != 247)
            {
                return true;
            }
            // The rack id is an Int32 at byte 8, and the position is two floats at bytes 16 and
            // 20.
            int rackId = BitConverter.ToInt32(packet, 8);
            Vector2 position = new Vector2(
                BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20));

            // Keep the duplicate guard bounded to the current authoritative floor.
            if (__instance.replayedMagazineRackFloor != __instance.myFloor)
            {
                __instance.replayedMagazineRackFloor = __instance.myFloor;
                __instance.replayedMagazineRackIds.Clear();
            }
            float now = Time.unscaledTime;
            // Expired entries are pruned first, and the age is also checked directly, so a local
            // report counts only within its 15-second window.
            __instance.PruneLocalMagazineRackIds(now);
            float localIssuedAt;
            bool locallyConfirmed = __instance.localMagazineRackIds.TryGetValue(
                rackId, out localIssuedAt) && now - localIssuedAt <= 15f;
            bool alreadyReplayed = __instance.replayedMagazineRackIds.Contains(rackId);
            if (!MasteryHiddenFloorRules.ShouldReplayMagazineRackTrap(
                __instance.IsClient, __instance.sessionStarted, packet[26],
                247, locallyConfirmed, alreadyReplayed))
            {
                // When the rules decline a replay (for example, the rack was placed locally or was
                // already replayed), the packet is still reported as handled, with no spawn.
                __result = true;
                return false;
            }
            GameObject prefab = ResolveMagazineRackPrefab();
            if (prefab == null)
            {
                // A missing prefab returns false, and the id is not marked as replayed, so a later
                // copy of the packet can try again.
                __result = false;
                return false;
            }
            // The id is marked before instantiating, so the duplicate guard holds even if
            // Instantiate throws.
            __instance.replayedMagazineRackIds.Add(rackId);
            UnityEngine.Object.Instantiate(
                prefab, position.ToVector3ZisY(0f), Quaternion.identity);
            __result = true;
            return false;
        }

        /// <summary>
        /// The first MagazineRackItem with a non-null prefab wins and is cached. A null result is
        /// not cached, so the search runs again on the next call.
        /// </summary>
        private static GameObject ResolveMagazineRackPrefab()
        {
            if (cachedMagazineRackPrefab != null) return cachedMagazineRackPrefab;
            PickupObjectDatabase pickupDatabase = PickupObjectDatabase.Instance;
            if (pickupDatabase != null && pickupDatabase.Objects != null)
            {
                for (int i = 0; i < pickupDatabase.Objects.Count; i++)
                {
                    var rack = pickupDatabase.Objects[i] as MagazineRackItem;
                    if (rack != null && rack.MagazineRackPrefab != null)
                    {
                        cachedMagazineRackPrefab = rack.MagazineRackPrefab;
                        return cachedMagazineRackPrefab;
                    }
                }
            }
            // Fallback for when the database is unavailable or yields nothing;
            // FindObjectsOfTypeAll also returns loaded assets and inactive objects.
            MagazineRackItem[] loaded = Resources.FindObjectsOfTypeAll<MagazineRackItem>();
            for (int i = 0; i < loaded.Length; i++)
                if (loaded[i] != null && loaded[i].MagazineRackPrefab != null)
                {
                    cachedMagazineRackPrefab = loaded[i].MagazineRackPrefab;
                    return cachedMagazineRackPrefab;
                }
            return null;
        }

        /// <summary>
        /// Rewrites every call to Projectile.DieInAir in the patched method into a static call to
        /// BombCompanionAppRetireProjectile. This works because the projectile instance already on
        /// the stack becomes that method's first argument, and the four bools follow in the same
        /// order.
        /// </summary>
        private static IEnumerable<CodeInstruction>
            BombCompanionAppProjectileTranspiler(IEnumerable<CodeInstruction> original)
        {
            MethodInfo retire = AccessTools.Method(
                typeof(Projectile), "DieInAir", null, null);
            MethodInfo replacement = AccessTools.Method(
                typeof(EtgMultiplayerPlugin), "BombCompanionAppRetireProjectile",
                null, null);
            foreach (var instruction in original)
            {
                if (instruction.Calls(retire))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
                yield return instruction;
            }
        }

        private static void BombCompanionAppRetireProjectile(
            Projectile projectile, bool suppressInAirEffects,
            bool allowActorSpawns, bool allowProjectileSpawns, bool killedEarly)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.IsClient && plugin.sessionStarted
                && (plugin.remoteProjectileIds.ContainsKey(projectile)
                    || plugin.preparedProjectileIds.ContainsKey(projectile)))
                return;
            projectile.DieInAir(
                suppressInAirEffects, allowActorSpawns, allowProjectileSpawns, killedEarly);
        }

        /// <summary>
        /// Host-side sweep that retires every live projectile carrying an ExplosiveModifier.
        /// </summary>
        private static void RetireBombCompanionAppProjectiles()
        {
            // Candidates are copied out first, so that any change DieInAir makes to AllProjectiles
            // cannot disturb the enumeration.
            var survivingExplosives = new List<Projectile>();
            foreach (Projectile candidate in StaticReferenceManager.AllProjectiles)
            {
                if (candidate != null
                    && candidate.GetComponent<ExplosiveModifier>() != null)
                    survivingExplosives.Add(candidate);
            }
            foreach (Projectile projectile in survivingExplosives)
            {
                // Checked again because an earlier DieInAir in this loop may have destroyed this
                // projectile.
                if (projectile != null)
                    projectile.DieInAir(false, true, true, false);
            }
        }

        /// <summary>
        /// Postfix, so the item's own effect still runs locally. When the rules allow, the client
        /// also asks the host, with tag 246, to run the room effect.
        /// </summary>
        private static void ClientBombCompanionAppDoEffectPostfix(
            BombCompanionAppItem __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && MasteryHiddenFloorRules.ShouldSendClientBombCompanionAppRequest(
                plugin.IsClient, plugin.sessionStarted, __0 != null))
                plugin.SendEnvironmentTrapRequest(
                    __0.transform, 246);
        }

        /// <summary>
        /// Host handler for the 246 request. It rejects with status 3 on a down or unknown slot, a
        /// missing peer position, a floor mismatch or a missing dungeon, and otherwise acknowledges
        /// with status 1, even when no room is found.
        /// </summary>
        private static bool ApplyBombCompanionAppTrapPrefix(
            EtgMultiplayerPlugin __instance, int id, int slot, uint txn,
            PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsBombCompanionAppTrapRequest(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted,
                direction, 246)) return true;
            Peer player;
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            if (__instance.IsCoopDown(slot)
                || !__instance.remotePlayers.TryGetValue(slot, out player) || player == null
                || !player.hasPos || player.floor != __instance.hostFloorCounter
                || gameManager == null || gameManager.Dungeon == null
                || gameManager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(
                    source, 3, txn, id, 0f);
                return false;
            }
            // The room is resolved from the requesting peer's position, not from the position in
            // the request.
            Dungeonator.RoomHandler room = RemoteRoomAt(player, gameManager.Dungeon);
            if (room != null)
            {
                var enemies = room.GetActiveEnemies(
                    Dungeonator.RoomHandler.ActiveEnemyType.All);
                if (enemies != null)
                    for (int i = enemies.Count - 1; i >= 0; i--)
                    {
                        AIActor enemy = enemies[i];
                        if (enemy == null || enemy.IsSignatureEnemy) continue;
                        HealthHaver health = enemy.healthHaver;
                        if (health == null || health.IsDead || health.IsBoss) continue;
                        ExplodeOnDeath death = enemy.GetComponent<ExplodeOnDeath>();
                        // Only enemies that explode on death and are not immune are hit.
                        // int.MaxValue damage kills them outright, while signature enemies, dead
                        // enemies and bosses are skipped above.
                        if (death != null && !death.immuneToIBombApp)
                            health.ApplyDamage(int.MaxValue, Vector2.zero, "iBomb",
                                CoreDamageTypes.None, DamageCategory.Normal, true);
                    }
                // The projectile sweep runs only when a room was found.
                RetireBombCompanionAppProjectiles();
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Called reflectively on the cached coin item with one room argument; its result is run as
        /// a coroutine.
        /// </summary>
        private static readonly MethodInfo IronCoinSlaughterRoomMethod;
        private static IronCoinItem cachedIronCoinPrefab;

        /// <summary>
        /// Caches the first IronCoinItem from the database, or else from loaded objects; null is
        /// not cached.
        /// </summary>
        private static IronCoinItem ResolveIronCoinPrefab()
        {
            if (cachedIronCoinPrefab != null) return cachedIronCoinPrefab;
            PickupObjectDatabase pickupDatabase = PickupObjectDatabase.Instance;
            if (pickupDatabase != null && pickupDatabase.Objects != null)
            {
                for (int i = 0; i < pickupDatabase.Objects.Count; i++)
                {
                    var item = pickupDatabase.Objects[i] as IronCoinItem;
                    if (item != null)
                    {
                        cachedIronCoinPrefab = item;
                        return cachedIronCoinPrefab;
                    }
                }
            }
            IronCoinItem[] loaded = Resources.FindObjectsOfTypeAll<IronCoinItem>();
            for (int i = 0; i < loaded.Length; i++)
                if (loaded[i] != null)
                {
                    cachedIronCoinPrefab = loaded[i];
                    return cachedIronCoinPrefab;
                }
            return null;
        }

        /// <summary>
        /// On a client in a session, plays the use VFX on the player 0.25 units up and sends tag
        /// 245 to the host. It returns false so the original local effect is skipped; in every
        /// other case the original runs.
        /// </summary>
        private static bool ClientIronCoinDoEffectPrefix(
            IronCoinItem __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (__instance == null || plugin == null
                || !MasteryHiddenFloorRules.ShouldSendClientIronCoinRequest(
                    plugin.IsClient, plugin.sessionStarted, __0 != null)) return true;
            if (__instance.OnUsedVFX != null)
                __0.PlayEffectOnActor(
                    __instance.OnUsedVFX, new Vector3(0f, 0.25f, 0f), false);
            plugin.SendEnvironmentTrapRequest(__0.transform, 245);
            return false;
        }

        /// <summary>
        /// Host handler for the 245 request, with the same peer and dungeon checks as the bomb app.
        /// It acknowledges with status 1 whether or not a room was chosen.
        /// </summary>
        private static bool ApplyIronCoinTrapPrefix(
            EtgMultiplayerPlugin __instance, int id, int slot, uint txn,
            PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsIronCoinTrapRequest(
                !__instance.IsClient && __instance.hosting, __instance.sessionStarted,
                direction, 245)) return true;
            Peer player;
            GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
            if (__instance.IsCoopDown(slot)
                || !__instance.remotePlayers.TryGetValue(slot, out player) || player == null
                || !player.hasPos || player.floor != __instance.hostFloorCounter
                || gameManager == null || gameManager.Dungeon == null
                || gameManager.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(
                    source, 3, txn, id, 0f);
                return false;
            }
            IronCoinItem item = ResolveIronCoinPrefab();
            if (item != null && IronCoinSlaughterRoomMethod != null
                && gameManager.Dungeon.data.rooms != null)
            {
                // A room qualifies only if it is still obscured, has active enemies, has an area,
                // and is not a boss room.
                var candidates = new List<Dungeonator.RoomHandler>();
                for (int i = 0; i < gameManager.Dungeon.data.rooms.Count; i++)
                {
                    Dungeonator.RoomHandler room = gameManager.Dungeon.data.rooms[i];
                    if (room == null
                        || room.visibility != Dungeonator.RoomHandler.VisibilityStatus.OBSCURED
                        || !room.HasActiveEnemies(Dungeonator.RoomHandler.ActiveEnemyType.All)
                        || room.area == null
                        || room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS)
                        continue;
                    candidates.Add(room);
                }
                if (candidates.Count > 0)
                {
                    // Random.Range with int arguments excludes the upper bound, so any index from
                    // 0 to Count-1 can be picked; with 3 candidates it returns 0, 1 or 2.
                    Dungeonator.RoomHandler room = candidates[
                        UnityEngine.Random.Range(0, candidates.Count)];
                    // The coroutine runs on the Dungeon object, not on the item.
                    gameManager.Dungeon.StartCoroutine(
                        (IEnumerator)IronCoinSlaughterRoomMethod.Invoke(
                            item, new object[] { room }));
                }
            }
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        private static YellowChamberItem cachedYellowChamberPrefab;
        /// <summary>
        /// Reflected field read to find which player recorded ownership of a Yellow Chamber.
        /// </summary>
        private static readonly FieldInfo YellowChamberPlayerField;

        private static YellowChamberItem ResolveYellowChamberPrefab()
        {
            if (cachedYellowChamberPrefab != null) return cachedYellowChamberPrefab;
            PickupObjectDatabase pickupDatabase = PickupObjectDatabase.Instance;
            if (pickupDatabase != null && pickupDatabase.Objects != null)
            {
                for (int i = 0; i < pickupDatabase.Objects.Count; i++)
                {
                    var item = pickupDatabase.Objects[i] as YellowChamberItem;
                    if (item != null)
                    {
                        cachedYellowChamberPrefab = item;
                        return cachedYellowChamberPrefab;
                    }
                }
            }
            YellowChamberItem[] loaded = Resources.FindObjectsOfTypeAll<YellowChamberItem>();
            for (int i = 0; i < loaded.Length; i++)
                if (loaded[i] != null)
                {
                    cachedYellowChamberPrefab = loaded[i];
                    return cachedYellowChamberPrefab;
                }
            return null;
        }

        private static TableFlipItem cachedTableStunPrefab, cachedTableHeatPrefab;

        /// <summary>
        /// One pass caches both the first stun table and the first heat table, and a single item
        /// can fill both. It returns the stun prefab when needStun is set, else the heat prefab
        /// when needHeat is set, else null.
        /// </summary>
        private static TableFlipItem ResolveTableFlipPrefab(bool needStun, bool needHeat)
        {
            if (needStun && cachedTableStunPrefab != null) return cachedTableStunPrefab;
            if (needHeat && cachedTableHeatPrefab != null) return cachedTableHeatPrefab;
            PickupObjectDatabase pickupDatabase = PickupObjectDatabase.Instance;
            if (pickupDatabase != null && pickupDatabase.Objects != null)
            {
                for (int i = 0; i < pickupDatabase.Objects.Count; i++)
                {
                    var item = pickupDatabase.Objects[i] as TableFlipItem;
                    if (item == null) continue;
                    if (item.TableStunsEnemies && cachedTableStunPrefab == null)
                        cachedTableStunPrefab = item;
                    if (item.TableHeat && cachedTableHeatPrefab == null)
                        cachedTableHeatPrefab = item;
                }
            }
            // && binds tighter than ||, so the loaded-object fallback runs when either requested
            // variant is still uncached.
            if (needStun && cachedTableStunPrefab == null
                || needHeat && cachedTableHeatPrefab == null)
            {
                TableFlipItem[] loaded = Resources.FindObjectsOfTypeAll<TableFlipItem>();
                for (int i = 0; i < loaded.Length; i++)
                {
                    var item = loaded[i];
                    if (item == null) continue;
                    if (item.TableStunsEnemies && cachedTableStunPrefab == null)
                        cachedTableStunPrefab = item;
                    if (item.TableHeat && cachedTableHeatPrefab == null)
                        cachedTableHeatPrefab = item;
                }
            }
            return needStun ? cachedTableStunPrefab : needHeat ? cachedTableHeatPrefab : null;
        }

        private static StunEnemiesInRoomItem cachedChaffGrenadePrefab;

        /// <summary>
        /// Finds the chaff prefab through a SpawnObjectPlayerItem whose spawned object carries
        /// StunEnemiesInRoomItem; the fallback takes any loaded StunEnemiesInRoomItem.
        /// </summary>
        private static StunEnemiesInRoomItem ResolveChaffGrenadePrefab()
        {
            if (cachedChaffGrenadePrefab != null) return cachedChaffGrenadePrefab;
            PickupObjectDatabase pickupDatabase = PickupObjectDatabase.Instance;
            if (pickupDatabase != null && pickupDatabase.Objects != null)
            {
                for (int i = 0; i < pickupDatabase.Objects.Count; i++)
                {
                    var spawner = pickupDatabase.Objects[i] as SpawnObjectPlayerItem;
                    if (spawner == null || spawner.objectToSpawn == null) continue;
                    StunEnemiesInRoomItem stun = spawner.objectToSpawn.GetComponent<StunEnemiesInRoomItem>();
                    if (stun != null)
                    {
                        cachedChaffGrenadePrefab = stun;
                        return cachedChaffGrenadePrefab;
                    }
                }
            }
            StunEnemiesInRoomItem[] loaded = Resources.FindObjectsOfTypeAll<StunEnemiesInRoomItem>();
            for (int i = 0; i < loaded.Length; i++)
                if (loaded[i] != null)
                {
                    cachedChaffGrenadePrefab = loaded[i];
                    return cachedChaffGrenadePrefab;
                }
            return null;
        }

        /// <summary>
        /// True when any replica target in the room has a live health component; a null room gives
        /// false.
        /// </summary>
        private bool HasClientReplicaInRoom(Dungeonator.RoomHandler room)
        {
            if (room == null) return false;
            List<AIActor> enemies = PlayerReplicaRoomTargets(room, clientItemReplicaTargets);
            for (int i = 0; i < enemies.Count; i++)
            {
                AIActor enemy = enemies[i];
                if (enemy != null && enemy.healthHaver != null && enemy.healthHaver.IsAlive)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Queues replica damage for each qualifying target in the room. Nothing happens for a null
        /// room or for a non-positive damage or radius.
        /// </summary>
        private void QueueClientRoomReplicaDamage(
            Dungeonator.RoomHandler room, Vector2 center, float radius, float damage,
            CoreDamageTypes damageTypes, bool requireNormalNotGone, GameObject burstVfx)
        {
            if (room == null || damage <= 0f || radius <= 0f) return;
            List<AIActor> enemies = PlayerReplicaRoomTargets(room, clientItemReplicaTargets);
            // The bound is strict. With radius 3 the squared limit is 9, so an enemy exactly 3
            // units from the center is not hit.
            float radiusSquared = radius * radius;
            for (int i = 0; i < enemies.Count; i++)
            {
                AIActor enemy = enemies[i];
                if (enemy == null || enemy.healthHaver == null || enemy.healthHaver.IsDead) continue;
                if (requireNormalNotGone && (!enemy.IsNormalEnemy || enemy.IsGone)) continue;
                if ((enemy.CenterPosition - center).sqrMagnitude >= radiusSquared) continue;
                int enemyId;
                EnemyState state;
                // An enemy must map to a tracked state on the current floor before a hit is queued
                // for it.
                if (!TryFindEnemy(enemy.healthHaver, out enemyId, out state)
                    || state.floor != myFloor) continue;
                QueueEnemyHit(enemyId, state, damage, Vector2.zero, damageTypes,
                              DamageCategory.Normal, false, null, false,
                              32, 0f);
                // The burst VFX plays once for each enemy that had a hit queued.
                if (burstVfx != null) enemy.PlayEffectOnActor(burstVfx, Vector3.zero);
            }
        }

        /// <summary>
        /// On a client in a session this always returns false, so the local chamber effect never
        /// runs there. A 244 request goes to the host only when the recorded owner is the local
        /// primary player, is in a room, and the random roll passes the rules check against
        /// ChanceToHappen.
        /// </summary>
        private static bool ClientYellowChamberEnteredCombatPrefix(YellowChamberItem __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted)
                return true;
            PlayerController recordedOwner = __instance != null && YellowChamberPlayerField != null
                ? YellowChamberPlayerField.GetValue(__instance) as PlayerController : null;
            PlayerController localPlayer = GameManager.HasInstance
                ? GameManager.Instance.PrimaryPlayer : null;
            bool ownerRecorded = __instance != null && recordedOwner != null
                && recordedOwner == localPlayer && recordedOwner.CurrentRoom != null;
            // When no owner is recorded the roll is fixed at 1, and the request check is skipped
            // by the && anyway.
            float roll = ownerRecorded ? UnityEngine.Random.value : 1f;
            if (ownerRecorded && MasteryHiddenFloorRules.ShouldSendClientYellowChamberRequest(
                    plugin.IsClient, plugin.sessionStarted, ownerRecorded,
                    roll, __instance.ChanceToHappen))
                plugin.SendEnvironmentTrapRequest(
                    recordedOwner.transform, 244);
            return false;
        }
    }
}
