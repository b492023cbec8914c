/*
 * Mirrors several item effects, namely Puzzle Box, targeted transmogrify, radial slow,
 * Relodestone, Fortune's Favor, Rat Pack bullet eating, gun-depletion chests and orbital micro
 * blanks, across a host/client multiplayer session using Harmony prefix and postfix hooks. On a
 * client, hooks on the game items suppress or watch the local effect and call
 * SendCustomEnvironmentTrapRequest with an item or parameter id, a position and a kind constant
 * from 215 to 221. On the host, each Apply...TrapPrefix hooks the plugin's own request handler. It
 * returns true to let the original handler run unless MasteryHiddenFloorRules matches its kind
 * constant. Otherwise it validates the sending peer, applies the effect in the host's world and
 * answers with SendEnvironmentAck, status 3 on rejection paths and 1 after handling. Per-slot
 * token dictionaries and per-floor chest id sets carry state between calls.
 */
using BepInEx;
using Dungeonator;
using EtgMultiplayer;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Pathfinding;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {


        /// <summary>
        /// Reflection handles for members the code reads or writes. Each use is null-checked, so a
        /// missing handle falls back to the original game behaviour or skips that one step.
        /// </summary>
        private static readonly FieldInfo GunDepletionGunField;
        private static readonly FieldInfo ChestIsMimicField;
        private static readonly FieldInfo ChestIsGlitchChestField;
        private static readonly FieldInfo OrbitalFollowerOwnerField;

        /// <summary>
        /// Per-player-slot counters for Relodestone pulls. Every start or stop request increments
        /// the slot's value, and a started pull routine is given the value current at its start.
        /// </summary>
        private readonly Dictionary<int, int> hostRelodestoneTokens = new Dictionary<int, int>();
        /// <summary>
        /// Per-slot counters for Fortune's Favor, incremented on each accepted request and handed
        /// to the routine started with it.
        /// </summary>
        private readonly Dictionary<int, int> hostFortuneFavorTokens = new Dictionary<int, int>();
        /// <summary>
        /// Floor number that clientLocalGunDepletionChestIds belongs to. When it differs from
        /// myFloor, the set is cleared and this is resynced before use.
        /// </summary>
        private int clientLocalGunDepletionChestFloor;
        /// <summary>
        /// Instance ids of chests this client spawned locally from a depleted gun, consulted when a
        /// chest is opened.
        /// </summary>
        private readonly HashSet<int> clientLocalGunDepletionChestIds = new HashSet<int>();
        /// <summary>
        /// Host-side lookup from a network projectile id to its tracked projectile, used to resolve
        /// Rat Pack eat requests.
        /// </summary>
        private readonly Dictionary<uint, NetworkProjectile> hostProjectiles = new Dictionary<uint, NetworkProjectile>();
        /// <summary>
        /// Client-side reverse lookup from a projectile to its network id. A projectile that is not
        /// present yields id 0.
        /// </summary>
        private readonly Dictionary<Projectile, uint> remoteProjectileIds = new Dictionary<Projectile, uint>();

        /// <summary>
        /// Host handler for kind 221. It transmogrifies eligible enemies in the requesting player's
        /// room around the sent position, using the parameters of the item prefab named by id.
        /// </summary>
        private static bool ApplyTargetedTransmogrifyTrapPrefix(
            EtgMultiplayerPlugin __instance, int id,int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            // The host flag is computed as not client and hosting. Any request the rule check does
            // not recognise returns true, so the patched handler processes it normally.
            if (__instance == null
                || !MasteryHiddenFloorRules.IsTargetedTransmogrifyTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 221, id))
            {
                return true;
            }

            // Rejects the request when the sender's slot is downed or unknown, or when the peer
            // has no position or is on another floor. It also rejects when the sent position is
            // more than 64 units from the peer's last network position (squared distance 4096), or
            // when no dungeon data exists.
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            Peer actor;
            if (__instance.IsCoopDown(slot)
                || !__instance.remotePlayers.TryGetValue(slot, out actor)
                || actor == null
                || !actor.hasPos
                || actor.floor != __instance.hostFloorCounter
                || ((Vector2)actor.netPos - position).sqrMagnitude > 4096f
                || gm == null
                || gm.Dungeon == null
                || gm.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            // The prefab lookup may yield a different item type. The cast then gives null, nothing
            // is transmogrified, but the request is still acknowledged with status 1.
            TargetedAttackPlayerItem item = __instance.EnvironmentPickupPrefab(id) as TargetedAttackPlayerItem;
            RoomHandler room = RemoteRoomAt(actor, gm.Dungeon);
            if (item != null && item.TransmogrifySurvivors && !String.IsNullOrEmpty(item.TransmogrifyTargetGuid) && room != null)
            {
                AIActor target = EnemyDatabase.GetOrLoadByGuid(item.TransmogrifyTargetGuid);
                List<AIActor> activeEnemies = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                if (target != null && activeEnemies != null)
                {
                    for (int i = 0; i < activeEnemies.Count; i++)
                    {
                        AIActor enemy = activeEnemies[i];
                        // The random roll comes after the cheaper state checks, so a chance draw
                        // is only consumed for engaged, living, normal, non-boss enemies that are
                        // not yet transmogrified. The distance test then limits the result to
                        // enemies inside TransmogrifyRadius of the sent position.
                        if (enemy != null
                            && enemy.HasBeenEngaged
                            && enemy.healthHaver != null
                            && enemy.IsNormalEnemy
                            && !enemy.healthHaver.IsDead
                            && !enemy.healthHaver.IsBoss
                            && !enemy.IsTransmogrified
                            && UnityEngine.Random.value < item.TransmogrifyChance
                            && Vector2.Distance(enemy.CenterPosition, position) < item.TransmogrifyRadius)
                        {
                            enemy.Transmogrify(target, null);
                        }
                    }
                }
            }

            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Host-side lifetime limit for ritual spawns. After 60 seconds the actor is erased if it
        /// still exists and is alive. Actors that died earlier are left alone.
        /// </summary>
        private IEnumerator HostPuzzleBoxTimedKillRoutine(AIActor targetActor)
        {
            yield return new WaitForSeconds(60f);
            if (targetActor != null
                && targetActor.healthHaver != null
                && targetActor.healthHaver.IsAlive)
            {
                targetActor.EraseFromExistence(false);
            }
        }

        /// <summary>
        /// Client-side replacement for the Puzzle Box ritual check. During a started client session
        /// it always returns false, so the local ritual never runs. A request with kind 220 is sent
        /// only when the rule check approves it.
        /// </summary>
        private static bool ClientPuzzleBoxCheckRitualPrefix(PuzzleBoxItem __instance, PlayerController __0, bool __1)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || !plugin.IsClient || !plugin.sessionStarted || __instance == null)
            {
                return true;
            }

            PlayerController pc = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // The room condition is evaluated only when forLocal is true, so __0 is never
            // dereferenced when it is null or belongs to another player. One random value is drawn
            // per call and compared by the rule check against DemonicRitualChance.
            bool forLocal = __0 != null && __0 == pc;
            if (MasteryHiddenFloorRules.ShouldSendClientPuzzleBoxRitualRequest(
                plugin.IsClient,
                plugin.sessionStarted,
                forLocal,
                forLocal && __0.CurrentRoom != null,
                __1,
                __instance.ShouldUseRitualEveryUse,
                UnityEngine.Random.value,
                __instance.DemonicRitualChance,
                __instance.PickupObjectId))
            {
                plugin.SendCustomEnvironmentTrapRequest(__instance.PickupObjectId, __0.CenterPosition, 220, 0);
            }
            return false;
        }

        /// <summary>
        /// Host handler for kind 220. It spawns ritual enemies around the requesting peer's network
        /// position in that peer's room, then seals the room. Unlike the transmogrify and radial
        /// slow handlers, it applies no distance check between the sent position and the peer.
        /// </summary>
        private static bool ApplyPuzzleBoxRitualTrapPrefix(
            EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsPuzzleBoxRitualTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 220, id))
            {
                return true;
            }

            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            Peer actor;
            if (__instance.IsCoopDown(slot)
                || !__instance.remotePlayers.TryGetValue(slot, out actor)
                || actor == null
                || !actor.hasPos
                || actor.floor != __instance.hostFloorCounter
                || gm == null
                || gm.Dungeon == null
                || gm.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            PuzzleBoxItem item = __instance.EnvironmentPickupPrefab(id) as PuzzleBoxItem;
            RoomHandler room = RemoteRoomAt(actor, gm.Dungeon);
            if (item != null && room != null)
            {
                // Captured before any sealing, so the code can tell whether the room was already
                // open (cleared) when the ritual started.
                bool openedByProjectiles = !room.IsSealed;
                IntVector2 targetCenter = ((Vector2)actor.netPos).ToIntVector2();
                // Flood-fills from the peer's cell so that FloodFillUtility.WasFilled can later
                // restrict spawns to cells reachable from the player.
                FloodFillUtility.PreprocessContiguousCells(room, targetCenter, 0);

                int spawned = 0;
                // The float range is inclusive and then floored. For example, MaxEnemiesToSpawn 5
                // gives 2, 3 or 4 enemies, and 5 only on an exact upper draw.
                int enemyCount = Mathf.FloorToInt(UnityEngine.Random.Range(2f, item.MaxEnemiesToSpawn));
                for (int i = 0; i < enemyCount; i++)
                {
                    string guid = item.DevilEnemyGuid;
                    if (item.AdditionalEnemyGuids != null && item.AdditionalEnemyGuids.Length > 0)
                    {
                        // The integer range excludes its upper bound, so with 3 additional guids
                        // the index is -1, 0, 1 or 2. A value of -1 keeps DevilEnemyGuid, giving
                        // each of the four choices an equal share.
                        int index = UnityEngine.Random.Range(-1, item.AdditionalEnemyGuids.Length);
                        if (index >= 0)
                        {
                            guid = item.AdditionalEnemyGuids[index];
                        }
                    }

                    AIActor enemyPrefab = EnemyDatabase.GetOrLoadByGuid(guid);
                    if (enemyPrefab == null)
                    {
                        continue;
                    }

                    // The validator closure reads this local by reference, so setting it to false
                    // below relaxes the same delegate for the second attempt.
                    bool checkContiguous = true;
                    Pathfinding.CellValidator ritualCellValidator = delegate (IntVector2 c)
                    {
                        if (checkContiguous && !FloodFillUtility.WasFilled(c))
                        {
                            return false;
                        }
                        // Every cell the enemy's clearance box would cover must be free of top
                        // walls and lie at a distance from 4 to 20 cells from the player's cell,
                        // so spawns are neither on top of the player nor too far away.
                        for (int x = 0; x < enemyPrefab.Clearance.x; x++)
                        {
                            for (int y = 0; y < enemyPrefab.Clearance.y; y++)
                            {
                                if (gm.Dungeon.data.isTopWall(c.x + x, c.y + y))
                                {
                                    return false;
                                }
                                float distance = IntVector2.Distance(targetCenter, c.x + x, c.y + y);
                                if (distance < 4f || distance > 20f)
                                {
                                    return false;
                                }
                            }
                        }
                        return true;
                    };

                    // The first attempt requires cells reachable from the player. If none
                    // qualifies, the retry drops only the reachability rule and keeps the wall and
                    // distance limits.
                    IntVector2? cell = room.GetRandomAvailableCell(enemyPrefab.Clearance, enemyPrefab.PathableTiles, false, ritualCellValidator);
                    if (!cell.HasValue)
                    {
                        checkContiguous = false;
                        cell = room.GetRandomAvailableCell(enemyPrefab.Clearance, enemyPrefab.PathableTiles, false, ritualCellValidator);
                    }
                    if (!cell.HasValue)
                    {
                        continue;
                    }

                    AIActor spawnedActor = AIActor.Spawn(
                        enemyPrefab,
                        cell.Value,
                        room,
                        true,
                        AIActor.AwakenAnimationType.Default,
                        true);
                    if (spawnedActor != null)
                    {
                        // The 60-second erase routine runs on the spawned actor, so it ends early
                        // if that actor's GameObject is destroyed.
                        spawnedActor.StartCoroutine(__instance.HostPuzzleBoxTimedKillRoutine(spawnedActor));
                        spawned++;
                        spawnedActor.HandleReinforcementFallIntoRoom(0f);
                    }
                }

                // Sealing only happens when at least one enemy appeared, so a ritual that spawned
                // nothing leaves the room open.
                if (spawned > 0)
                {
                    if (room.area != null
                        && room.area.runtimePrototypeData != null
                        && room.area.runtimePrototypeData.roomEvents != null)
                    {
                        // A timed unseal event is added to the room prototype only if none exists,
                        // so that repeated rituals do not stack duplicate events.
                        bool hasTimedReleaseSeal = false;
                        for (int i = 0; i < room.area.runtimePrototypeData.roomEvents.Count; i++)
                        {
                            RoomEventDefinition roomEvent = room.area.runtimePrototypeData.roomEvents[i];
                            if (roomEvent.condition == RoomEventTriggerCondition.TIMED && roomEvent.action == RoomEventTriggerAction.UNSEAL_ROOM)
                            {
                                hasTimedReleaseSeal = true;
                                break;
                            }
                        }
                        if (!hasTimedReleaseSeal)
                        {
                            room.area.runtimePrototypeData.roomEvents.Add(new RoomEventDefinition(
                                RoomEventTriggerCondition.TIMED,
                                RoomEventTriggerAction.UNSEAL_ROOM));
                        }
                    }
                    // If the room was open before the ritual, the room's standard reward is
                    // suppressed. Clearing the ritual enemies then does not grant a second room
                    // reward.
                    if (openedByProjectiles)
                    {
                        room.PreventStandardRoomReward = true;
                    }
                    room.SealRoom();
                }
            }

            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Client hook run after a radial slow is triggered. It forwards the effect to the host as
        /// kind 219, but only with a finite position and only when the local primary player is in
        /// the target room or within 64 units of the position.
        /// </summary>
        private static void ClientRadialSlowInterfacePostfix(RadialSlowInterface __instance, Vector2 __0, RoomHandler __1)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __instance == null || !IsFinite(__0.x) || !IsFinite(__0.y))
            {
                return;
            }

            PlayerController pc = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool nearLocalPlayer = pc != null && (pc.CurrentRoom == __1 || (pc.CenterPosition - __0).sqrMagnitude <= 4096f);
            if (!MasteryHiddenFloorRules.ShouldSendClientRadialSlowRequest(
                    plugin.IsClient, plugin.sessionStarted, plugin.replayingTrap, __1 != null, nearLocalPlayer))
            {
                return;
            }

            // All six slow parameters are packed into the single integer id slot of the request.
            // The host reverses this with TryUnpackRadialSlowParams.
            int id = MasteryHiddenFloorRules.PackRadialSlowParams(
                __instance.RadialSlowInTime,
                __instance.RadialSlowHoldTime,
                __instance.RadialSlowOutTime,
                __instance.RadialSlowTimeModifier,
                __instance.EffectRadius,
                __instance.UpdatesForNewEnemies);
            plugin.SendCustomEnvironmentTrapRequest(id, __0, 219, 0);
        }

        /// <summary>
        /// Host handler for kind 219. It decodes the packed slow parameters and applies a timed
        /// slow program to enemies near the sent position.
        /// </summary>
        private static bool ApplyRadialSlowInterfaceTrapPrefix(
            EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsRadialSlowInterfaceTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 219, id))
            {
                return true;
            }

            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            Peer actor;
            if (__instance.IsCoopDown(slot)
                || !__instance.remotePlayers.TryGetValue(slot, out actor)
                || actor == null
                || !actor.hasPos
                || actor.floor != __instance.hostFloorCounter
                || ((Vector2)actor.netPos - position).sqrMagnitude > 4096f
                || gm == null
                || gm.Dungeon == null
                || gm.Dungeon.data == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            float inTime;
            float holdTime;
            float outTime;
            float timeScale;
            float radius;
            bool updatesForNewEnemies;
            // A packed id that fails to decode is rejected with status 3, like a failed sender
            // check.
            if (!MasteryHiddenFloorRules.TryUnpackRadialSlowParams(id, out inTime, out holdTime, out outTime, out timeScale, out radius, out updatesForNewEnemies))
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            // Uses the room containing the sent position, falling back to the room the peer stands
            // in when the position lies outside all rooms.
            RoomHandler origin = gm.Dungeon.data.GetAbsoluteRoomFromPosition(position.ToIntVector2()) ?? RemoteRoomAt(actor, gm.Dungeon);
            if (origin != null)
            {
                // Compares squared distances against the squared radius to avoid a square root per
                // enemy. For example, radius 5 admits enemies up to a squared distance of 25.
                float sqrRadius = radius * radius;
                List<AIActor> activeEnemies = origin.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
                if (activeEnemies != null)
                {
                    for (int i = 0; i < activeEnemies.Count; i++)
                    {
                        AIActor enemy = activeEnemies[i];
                        if (enemy == null || !enemy.IsNormalEnemy || enemy.healthHaver == null || enemy.healthHaver.IsDead || enemy.IsGone || (enemy.CenterPosition - position).sqrMagnitude > sqrRadius)
                        {
                            continue;
                        }
                        enemy.StartCoroutine(__instance.ComposeRadialSlow(enemy, __instance.RadialSlowProgram(enemy, inTime, holdTime, outTime, timeScale)));
                    }
                }
                // Enemies that appear later are only tracked when the flag is set and the total
                // in, hold and out time is positive. A zero-length slow starts no follow-up
                // routine.
                if (updatesForNewEnemies && inTime + holdTime + outTime > 0f)
                {
                    __instance.StartCoroutine(__instance.HostRadialSlowNewEnemiesRoutine(origin, position, radius, inTime, holdTime, outTime, timeScale));
                }
            }

            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Client hook run after Relodestone's effect starts for the local primary player. It asks
        /// the host to start a matching pull as kind 218, passing the END_TIMES state to the rule
        /// check.
        /// </summary>
        private static void ClientRelodestoneDoEffectPostfix(RelodestoneItem __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __instance == null || !GameManager.HasInstance)
            {
                return;
            }

            PlayerController pc = GameManager.Instance.PrimaryPlayer;
            bool forLocal = __0 != null && __0 == pc;
            bool isFinalFloor = GameManager.Instance.CurrentLevelOverrideState == GameManager.LevelOverrideState.END_TIMES;
            if (!MasteryHiddenFloorRules.ShouldSendClientRelodestoneStartRequest(
                    plugin.IsClient, plugin.sessionStarted, forLocal, isFinalFloor, __instance.PickupObjectId))
            {
                return;
            }
            plugin.SendCustomEnvironmentTrapRequest(__instance.PickupObjectId, __0.CenterPosition, 218, 0);
        }

        /// <summary>
        /// Client hook run before Relodestone stops. It sends kind 217 with id 1 in place of an
        /// item id, since the host stop handler does not look up any prefab.
        /// </summary>
        private static void ClientRelodestoneStopPrefix(RelodestoneItem __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __instance == null)
            {
                return;
            }

            PlayerController pc = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool forLocal = __0 != null && __0 == pc;
            if (!MasteryHiddenFloorRules.ShouldSendClientRelodestoneStopRequest(
                    plugin.IsClient, plugin.sessionStarted, forLocal, __instance.IsCurrentlyActive, __instance.PickupObjectId))
            {
                return;
            }
            plugin.SendCustomEnvironmentTrapRequest(1, __0.CenterPosition, 217, 0);
        }

        /// <summary>
        /// Host handler for kind 218. It starts a pull routine for the sender's slot using the
        /// Relodestone prefab's settings, and rejects the request on END_TIMES levels.
        /// </summary>
        private static bool ApplyRelodestoneStartTrapPrefix(
            EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsRelodestoneStartTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 218, id))
            {
                return true;
            }

            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            Peer actor;
            if (__instance.IsCoopDown(slot)
                || !__instance.remotePlayers.TryGetValue(slot, out actor)
                || actor == null
                || !actor.hasPos
                || actor.floor != __instance.hostFloorCounter
                || gm == null
                || gm.Dungeon == null
                || gm.CurrentLevelOverrideState == GameManager.LevelOverrideState.END_TIMES)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            RelodestoneItem item = __instance.EnvironmentPickupPrefab(id) as RelodestoneItem;
            if (item == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            // Non-positive prefab values fall back to 3 seconds, radius 10 and force 500, so a
            // zeroed prefab field still gives a working pull.
            float duration = item.duration > 0f ? item.duration : 3f;
            float radius = item.EffectRadius > 0f ? item.EffectRadius : 10f;
            float force = item.GravitationalForce > 0f ? item.GravitationalForce : 500f;
            int token = 0;
            // TryGetValue leaves 0 for a new slot, so the first pull for a slot gets token 1. A
            // later start gets the next value, replacing the stored token.
            __instance.hostRelodestoneTokens.TryGetValue(slot, out token);
            token++;
            __instance.hostRelodestoneTokens[slot] = token;
            __instance.StartCoroutine(__instance.HostRelodestonePullRoutine(slot, token, duration, radius, force));
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Host handler for kind 217. It needs no validation of the peer and always acknowledges
        /// with status 1.
        /// </summary>
        private static bool ApplyRelodestoneStopTrapPrefix(
            EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsRelodestoneStopTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 217, id))
            {
                return true;
            }
            // Incrementing the stored token makes it differ from the value given to the most
            // recent pull routine for this slot. No new routine is started.
            int token = 0;
            __instance.hostRelodestoneTokens.TryGetValue(slot, out token);
            __instance.hostRelodestoneTokens[slot] = token + 1;
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Client hook run after Fortune's Favor activates for the local primary player. It asks
        /// the host, as kind 216, to run the effect for this player.
        /// </summary>
        private static void ClientFortuneFavorDoEffectPostfix(FortuneFavorItem __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __instance == null)
            {
                return;
            }

            PlayerController pc = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool forLocal = __0 != null && __0 == pc;
            if (!MasteryHiddenFloorRules.ShouldSendClientFortuneFavorRequest(
                    plugin.IsClient, plugin.sessionStarted, forLocal, __instance.PickupObjectId))
            {
                return;
            }
            plugin.SendCustomEnvironmentTrapRequest(__instance.PickupObjectId, __0.CenterPosition, 216, 0);
        }

        /// <summary>
        /// Picks a projectile's world center, trying the sprite center first, then the rigidbody
        /// center, then the transform position.
        /// </summary>
        private static Vector2 FortuneProjectileWorldCenter(Projectile p)
        {
            if (p.sprite != null)
            {
                return p.sprite.WorldCenter;
            }
            if (p.specRigidbody != null)
            {
                return p.specRigidbody.UnitCenter;
            }
            return p.transform.position.XY();
        }

        /// <summary>
        /// Host handler for kind 216. It starts a Fortune's Favor routine for the sender's slot
        /// with values from the item prefab.
        /// </summary>
        private static bool ApplyFortuneFavorTrapPrefix(
            EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsFortuneFavorTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 216, id))
            {
                return true;
            }

            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            Peer actor;
            if (__instance.IsCoopDown(slot)
                || !__instance.remotePlayers.TryGetValue(slot, out actor)
                || actor == null
                || !actor.hasPos
                || actor.floor != __instance.hostFloorCounter
                || gm == null
                || gm.Dungeon == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            FortuneFavorItem item = __instance.EnvironmentPickupPrefab(id) as FortuneFavorItem;
            if (item == null)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            // Each non-positive prefab value falls back to a default: 5 seconds, radii 4, 6 and 8,
            // and push strength 10.
            float duration = item.duration > 0f ? item.duration : 5f;
            float pushRadius = item.pushRadius > 0f ? item.pushRadius : 4f;
            float secondRadius = item.secondRadius > 0f ? item.secondRadius : 6f;
            float finalRadius = item.finalRadius > 0f ? item.finalRadius : 8f;
            float pushStrength = item.pushStrength > 0f ? item.pushStrength : 10f;

            // Same per-slot token scheme as Relodestone. For example, a slot holding 2 stores 3
            // and the new routine receives 3.
            int token = 0;
            __instance.hostFortuneFavorTokens.TryGetValue(slot, out token);
            token++;
            __instance.hostFortuneFavorTokens[slot] = token;
            __instance.StartCoroutine(__instance.HostFortuneFavorRoutine(slot, token, duration, pushRadius, secondRadius, finalRadius, pushStrength));
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Client hook run before Rat Pack eats a bullet. It reports the bullet's network id and
        /// position as kind 215 so the host can remove its copy. An untracked bullet leaves the id
        /// at 0 when passed to the rule check.
        /// </summary>
        private static void ClientRatPackEatBulletPrefix(RatPackItem __instance, Projectile __0)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __instance == null || __0 == null)
            {
                return;
            }

            uint projectileId = 0;
            plugin.remoteProjectileIds.TryGetValue(__0, out projectileId);
            if (!MasteryHiddenFloorRules.ShouldSendClientRatPackEatBulletRequest(
                    plugin.IsClient, plugin.sessionStarted, __0.Owner is AIActor, projectileId))
            {
                return;
            }
            // The unsigned projectile id is cast to int to fit the request's id slot, and the host
            // casts it back to uint.
            plugin.SendCustomEnvironmentTrapRequest((int)projectileId, __0.transform.position.XY(), 215, 0);
        }

        /// <summary>
        /// Host handler for kind 215. It destroys the matching host projectile if it is not
        /// player-owned and lies within 8 units (squared distance 64) of the sender's network
        /// position.
        /// </summary>
        private static bool ApplyRatPackEatBulletTrapPrefix(
            EtgMultiplayerPlugin __instance, int id, int slot, uint txn, PeerHandle source, Vector2 position, byte direction)
        {
            if (__instance == null || !MasteryHiddenFloorRules.IsRatPackEatBulletTrapRequest(
                    !__instance.IsClient && __instance.hosting, __instance.sessionStarted, direction, 215, id))
            {
                return true;
            }

            Peer actor;
            if (__instance.IsCoopDown(slot)
                || !__instance.remotePlayers.TryGetValue(slot, out actor)
                || actor == null
                || !actor.hasPos
                || actor.floor != __instance.hostFloorCounter)
            {
                __instance.SendEnvironmentAck(source, 3, txn, id, 0f);
                return false;
            }

            NetworkProjectile networkProjectile;
            if (__instance.hostProjectiles.TryGetValue((uint)id, out networkProjectile)
                && networkProjectile != null
                && networkProjectile.projectile != null
                && !(networkProjectile.projectile.Owner is PlayerController)
                && ((Vector2)actor.netPos - networkProjectile.projectile.transform.position.XY()).sqrMagnitude <= 64f)
            {
                networkProjectile.projectile.DieInAir(false, true, true, false);
            }

            // The request is acknowledged with status 1 even when no projectile matched, for
            // example when it already died on the host.
            __instance.SendEnvironmentAck(source, 1, txn, id, 0f);
            return false;
        }

        /// <summary>
        /// Client-side replacement for the chest spawned when a gun runs dry. When the rule check
        /// approves, it spawns a chest locally for the owning player and removes the gun. Otherwise
        /// it returns true so the game's own behaviour runs.
        /// </summary>
        private static bool ClientGunDepletionChestPrefix(SpawnItemOnGunDepletion __instance)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __instance == null || !__instance.enabled || __instance.UsesSpecificItem)
            {
                return true;
            }

            Gun gun = GunDepletionGunField != null ? GunDepletionGunField.GetValue(__instance) as Gun : null;
            if (gun == null)
            {
                return true;
            }

            PlayerController player = gun.CurrentOwner as PlayerController;
            PlayerController pc = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            bool forLocal = player != null && player == pc;
            // The synergy condition passes when the component is not synergy-contingent. Otherwise
            // the owning player must have the configured synergy active.
            bool synergyMet = !__instance.IsSynergyContingent || (player != null && player.HasActiveBonusSynergy(__instance.SynergyToCheck, false));
            RoomHandler room = player != null ? player.CurrentRoom : null;
            if (!MasteryHiddenFloorRules.ShouldHandleClientGunDepletionChest(
                    plugin.IsClient, plugin.sessionStarted, __instance.enabled, __instance.UsesSpecificItem,
                    gun.ammo <= 0, forLocal, synergyMet, room != null))
            {
                return true;
            }

            if (!GameManager.HasInstance || GameManager.Instance.RewardManager == null)
            {
                return true;
            }

            // Drops chest ids recorded on a previous floor before adding a new one, so the set
            // only holds chests from the current floor.
            if (plugin.clientLocalGunDepletionChestFloor != plugin.myFloor)
            {
                plugin.clientLocalGunDepletionChestFloor = plugin.myFloor;
                plugin.clientLocalGunDepletionChestIds.Clear();
            }

            // Looks for a 3x3 reward spot centred on the player's position in the player's current
            // room.
            IntVector2 rewardLocation = room.GetBestRewardLocation(IntVector2.One * 3, RoomHandler.RewardLocationStyle.PlayerCenter, true);
            Chest chest = GameManager.Instance.RewardManager.SpawnTotallyRandomChest(rewardLocation);
            if (chest != null)
            {
                // The chest is forced unlocked, and through reflection it is marked as neither
                // mimic nor glitch chest, whenever those handles resolved.
                chest.IsLocked = false;
                if (ChestIsMimicField != null)
                {
                    ChestIsMimicField.SetValue(chest, false);
                }
                if (ChestIsGlitchChestField != null)
                {
                    ChestIsGlitchChestField.SetValue(chest, false);
                }
                NpcPersonalRewardSource rewardSource = chest.GetComponent<NpcPersonalRewardSource>();
                if (rewardSource == null)
                {
                    rewardSource = chest.gameObject.AddComponent<NpcPersonalRewardSource>();
                }
                // Binds the chest's reward to this player, with an empty owner guid.
                rewardSource.player = player;
                rewardSource.owner = Guid.Empty;
                // Recording the instance id lets the open prefix recognise this chest as
                // client-local when it is opened.
                plugin.clientLocalGunDepletionChestIds.Add(chest.GetInstanceID());
            }

            if (player.inventory != null)
            {
                player.inventory.RemoveGunFromInventory(gun);
            }
            GameObject.Destroy(gun.gameObject);
            return false;
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the matching finalizer. It is true only when
        /// this call switched replayingEnvironment on for a recorded client-local chest.
        /// </summary>
        private static void ClientLocalGunDepletionChestOpenPrefix(Chest __instance, out bool __state)
        {
            __state = false;
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __instance == null)
            {
                return;
            }
            if (plugin.clientLocalGunDepletionChestFloor != plugin.myFloor)
            {
                plugin.clientLocalGunDepletionChestFloor = plugin.myFloor;
                plugin.clientLocalGunDepletionChestIds.Clear();
            }
            int instanceId = __instance.GetInstanceID();
            if (!MasteryHiddenFloorRules.ShouldBypassHostChestOpenForClientLocalChest(
                    plugin.IsClient, plugin.sessionStarted, plugin.replayingEnvironment, plugin.clientLocalGunDepletionChestIds.Contains(instanceId)))
            {
                return;
            }
            // While replayingEnvironment is true, the flag is passed to the rule check for later
            // opens, and the finalizer below turns it back off.
            plugin.replayingEnvironment = true;
            __state = true;
        }

        /// <summary>
        /// Runs after the chest open when the prefix set __state. It clears replayingEnvironment
        /// and forgets the chest id so the chest is treated as client-local only once.
        /// </summary>
        private static void ClientLocalGunDepletionChestOpenFinalizer(Chest __instance, bool __state)
        {
            if (!__state)
            {
                return;
            }
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null)
            {
                return;
            }
            plugin.replayingEnvironment = false;
            if (__instance != null)
            {
                plugin.clientLocalGunDepletionChestIds.Remove(__instance.GetInstanceID());
            }
        }

        /// <summary>
        /// After an orbital follower runs its micro blank, this emits a matching local blank at the
        /// follower's rigidbody center when the follower belongs to the local primary player.
        /// </summary>
        private static void OrbitalFollowerMicroBlankPostfix(PlayerOrbitalFollower __instance)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __instance == null)
            {
                return;
            }

            PlayerController owner = OrbitalFollowerOwnerField != null
                ? OrbitalFollowerOwnerField.GetValue(__instance) as PlayerController
                : null;
            PlayerController pc = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            // The owner must be the local primary player, not downed in the session, not a ghost
            // and not dead. A missing healthHaver counts as alive.
            bool localFollower = owner != null
                && owner == pc
                && !plugin.localDowned
                && !owner.IsGhost
                && (owner.healthHaver == null || !owner.healthHaver.IsDead);
            if (!MasteryHiddenFloorRules.ShouldEmitOrbitalFollowerMicroBlank(
                    plugin.sessionStarted, plugin.replayingBlank, localFollower, __instance.specRigidbody != null, __instance.BlankRadius))
            {
                return;
            }

            // The rule check receives whether a rigidbody exists, and its UnitCenter is used as
            // the blank origin. The blank is tagged with the label OwlMicroBlank.
            plugin.EmitLocalBlank(__instance.specRigidbody.UnitCenter, __instance.BlankRadius, 0.25f, false, false, false, "OwlMicroBlank");
        }
    }
}
