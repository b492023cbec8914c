/*
 * Harmony patch callbacks that put tables, traps, turrets, chests, flame pipes, braziers and
 * mine-cart switches under host authority in a networked co-op session. On a client, most prefixes
 * skip the local game logic and send an environment request instead. On the host, the original
 * runs, and a postfix publishes the result only when a value captured into __state by the prefix
 * shows a real change. A separate set of guard prefixes skips trap damage and triggers within 2.6
 * units of a downed co-op teammate. Replay flags let callers run the original on either side
 * without sending another request or publishing again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reflection handles read from BasicTrapController instances. Every use checks for null
        /// and falls back to phase -1 or a disabled timer of 0, so a missing field only turns off
        /// the phase-based publishing.
        /// </summary>
        private static readonly FieldInfo ChallengeTrapPhase;
        private static readonly FieldInfo ChallengeTrapTriggerTimer;
        private static readonly FieldInfo ChallengeTrapDisabledTimer;
        /// <summary>
        /// While set, TableFlipPrefix lets the original flip run without capturing an origin or
        /// sending a request.
        /// </summary>
        private bool replayingTableFlip;
        /// <summary>
        /// Holds the table a player is currently flipping, or null. TableFlipPrefix compares
        /// against it to build the last argument of its flip request.
        /// </summary>
        private FlippableCover playerTableFlipSource;
        /// <summary>
        /// While set, the trap-trigger and brazier hooks let the original run and publish nothing.
        /// </summary>
        private bool replayingTrap;
        /// <summary>
        /// While set, a client is allowed to run ExplodeInSadness locally.
        /// </summary>
        private bool replayingChestFuse;

        /// <summary>
        /// Traps used as keys here are excluded by IsRegularBasicTrap, so they get no networked
        /// trigger handling.
        /// </summary>
        private readonly Dictionary<BasicTrapController, ChallengePlaceable> challengeFlameTraps = new Dictionary<BasicTrapController, ChallengePlaceable>();
        /// <summary>
        /// Keyed by Unity instance ID and holding the unscaled time of the last client request,
        /// which limits each switch to one request per 0.15 s.
        /// </summary>
        private readonly Dictionary<int, float> mineCartSwitchRequestAt = new Dictionary<int, float>();
        /// <summary>
        /// Shared by the flame-pipe collision and beam prefixes, so both paths together send at
        /// most one request per pipe every 0.25 s.
        /// </summary>
        private readonly Dictionary<int, float> flamePipeRequestAt = new Dictionary<int, float>();

        /// <summary>
        /// Saves the previous source into __state before overwriting it, so nested flips restore
        /// correctly. The source becomes this table only when the flipper is a PlayerController;
        /// otherwise it is null. Outside a session, the value is saved but left unchanged.
        /// </summary>
        public static void TablePlayerFlipPrefix(FlippableCover __instance, SpeculativeRigidbody flipperRigidbody, out FlippableCover __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            __state = plugin != null ? plugin.playerTableFlipSource : null;
            if (plugin == null || !plugin.sessionStarted) return;
            plugin.playerTableFlipSource = flipperRigidbody.gameActor is PlayerController ? __instance : null;
        }

        /// <summary>
        /// As a Harmony finalizer, this runs even when the original throws, so
        /// playerTableFlipSource never keeps a stale table after the call.
        /// </summary>
        public static void TablePlayerFlipFinalizer(FlippableCover __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null) plugin.playerTableFlipSource = __state;
        }

        /// <summary>
        /// TableId runs for every call, before any session check. The host records the flip origin
        /// and flips locally. A client flips a null or already-flipped table locally and turns
        /// every other flip into a request to the host, skipping the local flip.
        /// </summary>
        public static bool TableFlipPrefix(FlippableCover __instance, DungeonData.Direction flipDirection)
        {
            TableId(__instance);
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.replayingTableFlip) return true;
            if (!plugin.IsClient)
            {
                plugin.CaptureTableFlipOrigin(__instance);
                return true;
            }
            if (__instance == null || __instance.IsFlipped) return true;
            plugin.SendEnvironmentFlipRequest(__instance, (byte)flipDirection, plugin.playerTableFlipSource == __instance);
            return false; // 给主机发送事件并由主机广播，简单且天然同步。
        }

        /// <summary>
        /// Only tables that pass this check get the client request and host publish logic in the
        /// trigger hooks. The rescue guard in BasicTrapTriggerTrapPrefix runs before this check.
        /// </summary>
        private bool IsRegularBasicTrap(BasicTrapController trap)
        {
            return trap != null && !(trap is ProjectileTrapController) && !challengeFlameTraps.ContainsKey(trap);
        }

        /// <summary>
        /// Checks co-op ids 0 through 3 against a radius of 2.6 (6.76 squared). A point 2 units
        /// from a downed mate gives 4 and returns true; a point 3 units away gives 9 and returns
        /// false. Always returns false outside a session.
        /// </summary>
        private bool IsPointNearDownedTeammate(Vector2 pos)
        {
            if (!sessionStarted) return false;
            const float radiusSqr = 2.6f * 2.6f;
            for (int id = 0; id <= 3; id++)
            {
                Vector2 mate;
                if (IsCoopDown(id) && TryCoopPosition(id, out mate) && (mate - pos).sqrMagnitude <= radiusSqr)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same radius test as a point check, but takes the trap's position.
        /// </summary>
        private bool IsTrapNearDownedTeammate(Vector2 trapPos)
        {
            return IsPointNearDownedTeammate(trapPos);
        }

        /// <summary>
        /// Uses the same 2.6 radius as the point test, but measures to the nearest point of a line
        /// segment. The projectile-trap guard uses it to test the firing line.
        /// </summary>
        private bool IsSegmentNearDownedTeammate(Vector2 start, Vector2 end)
        {
            if (!sessionStarted) return false;
            Vector2 delta = end - start;
            float lengthSqr = delta.sqrMagnitude;
            const float radiusSqr = 2.6f * 2.6f;
            for (int id = 0; id <= 3; id++)
            {
                Vector2 mate;
                if (!IsCoopDown(id) || !TryCoopPosition(id, out mate)) continue;
                // Projects the teammate onto the segment and clamps t to [0, 1]. Example: start
                // (0,0), end (10,0) and teammate (4,2) give t = 0.4, closest point (4,0) and
                // distance squared 4, which is within 6.76. A segment whose squared length is at
                // or below 0.0001 is treated as its start point, which avoids dividing
                // by a near-zero length.
                float t = lengthSqr > 0.0001f ? Mathf.Clamp01(Vector2.Dot(mate - start, delta) / lengthSqr) : 0f;
                Vector2 closestPoint = start + delta * t;
                if ((mate - closestPoint).sqrMagnitude <= radiusSqr) return true;
            }
            return false;
        }

        /// <summary>
        /// Applies only to a HealthHaver that has a PlayerController. Shrine and demon-face sources
        /// are ruled out first, even when their category is Environment. Other damage counts as
        /// trap damage when its category is Environment or its source matches the #TRAP string.
        /// Suppression happens only when the damaged player stands near a downed teammate.
        /// </summary>
        private bool ShouldSuppressTrapDamageForRescue(HealthHaver health, string sourceName, DamageCategory category)
        {
            if (!sessionStarted || health == null) return false;
            PlayerController player = health.GetComponent<PlayerController>();
            if (player == null) return false;
            if (!string.IsNullOrEmpty(sourceName) &&
                (string.Equals(sourceName, StringTableManager.GetEnemiesString("#SHRINE"), StringComparison.Ordinal) ||
                 string.Equals(sourceName, StringTableManager.GetEnemiesString("#DEMONFACE"), StringComparison.Ordinal)))
                return false;
            bool trapDamage = category == DamageCategory.Environment ||
                              (!string.IsNullOrEmpty(sourceName) &&
                               string.Equals(sourceName, StringTableManager.GetEnemiesString("#TRAP"), StringComparison.Ordinal));
            return trapDamage && IsPointNearDownedTeammate(player.CenterPosition);
        }

        /// <summary>
        /// Skips the original when the touching rigidbody has a player component and either that
        /// player or the trap lies near a downed teammate. Non-player rigidbodies pass through
        /// unchanged.
        /// </summary>
        public static bool BasicTrapDamageRescueGuardPrefix(BasicTrapController __instance, SpeculativeRigidbody __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null || __0 == null) return true;
            PlayerController player = __0.GetComponent<PlayerController>();
            if (player != null && (plugin.IsPointNearDownedTeammate(__0.UnitCenter) ||
                                   plugin.IsTrapNearDownedTeammate(__instance.transform.position)))
                return false;
            return true;
        }

        /// <summary>
        /// Blocks firing when the trap is near a downed teammate, or when the 24-unit firing line
        /// does. For example, with origin (0,0) firing right, the segment ends at (24,0). A downed
        /// mate at (20,1) is 1 unit from that segment, so the shot is skipped.
        /// </summary>
        public static bool ProjectileTrapRescueGuardPrefix(ProjectileTrapController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null) return true;
            if (plugin.IsTrapNearDownedTeammate(__instance.transform.position)) return false;
            Vector2 shootOrigin = __instance.shootPoint != null
                ? (Vector2)__instance.shootPoint.position
                : (Vector2)__instance.transform.position;
            Vector2 direction = DungeonData.GetIntVector2FromDirection(__instance.shootDirection).ToVector2();
            if (plugin.IsSegmentNearDownedTeammate(shootOrigin, shootOrigin + direction * 24f)) return false;
            return true;
        }

        /// <summary>
        /// The state argument is converted from its boxed enum to an int, and only state 2 is
        /// blocked near a downed teammate. Without a rigidbody, the centre is estimated from the
        /// placeable size: a 2×2 trap at (4,4) gives (5,5).
        /// </summary>
        public static bool PitTrapBeginStateRescuePrefix(PitTrapController __instance, object __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null || __0 == null) return true;
            Vector2 trapPos = __instance.specRigidbody != null
                ? __instance.specRigidbody.UnitCenter
                : (Vector2)__instance.transform.position + new Vector2(__instance.placeableWidth * 0.5f, __instance.placeableHeight * 0.5f);
            int state = Convert.ToInt32(__0);
            if (state == 2 && plugin.IsTrapNearDownedTeammate(trapPos)) return false;
            return true;
        }

        /// <summary>
        /// Works like the basic-trap guard, but identifies the player through gameActor rather than
        /// a component lookup.
        /// </summary>
        public static bool PathingTrapDamageRescueGuardPrefix(PathingTrapController __instance, SpeculativeRigidbody __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null || __0 == null) return true;
            PlayerController player = __0.gameActor as PlayerController;
            if (player != null && (plugin.IsPointNearDownedTeammate(__0.UnitCenter) ||
                                   plugin.IsTrapNearDownedTeammate(__instance.transform.position)))
                return false;
            return true;
        }

        /// <summary>
        /// A client never runs this update. The host runs the original when its own living,
        /// non-ghost primary player is in the turret's room. Otherwise, a remote peer on the host's
        /// floor who is not downed and whose rounded position lies in the room keeps a reduced
        /// update running. Without such a peer, the turret is idle.
        /// </summary>
        public static bool SimpleTurretUpdatePrefix(SimpleTurretController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null) return true;
            if (plugin.IsClient) return false;
            RoomHandler room = __instance.m_parentRoom;
            // A turret with no parent room falls back to its normal update.
            if (room == null) return true;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController primary = gm != null ? gm.PrimaryPlayer : null;
            if (primary != null && !primary.healthHaver.IsDead && !primary.IsGhost && primary.CurrentRoom == room)
                return true;
            bool peerInRoom = false;
            if (gm != null && gm.Dungeon != null && gm.Dungeon.data != null)
            {
                foreach (KeyValuePair<int, Peer> kv in plugin.remotePlayers)
                {
                    Peer peer = kv.Value;
                    if (peer == null || !peer.hasPos || peer.floor != plugin.hostFloorCounter || plugin.IsCoopDown(kv.Key))
                        continue;
                    RoomHandler peerRoom = gm.Dungeon.data.GetAbsoluteRoomFromPosition(((Vector2)peer.netPos).ToIntVector2(VectorConversions.Round));
                    if (peerRoom == room)
                    {
                        peerInRoom = true;
                        break;
                    }
                }
            }
            // The reduced update below counts the awake timer down only while the turret is
            // active. It then counts down the fire timer and fires along the turret's fixed
            // ShootDirection.
            if (!peerInRoom) return false;
            if (!__instance.m_active) return false;
            if ((__instance.m_awakeTimer -= BraveTime.DeltaTime) > 0f) return false;
            // For example, a fire timer of 0.01 with a delta of 0.016 reaches -0.006, so the
            // turret fires once and resets to TimeBetweenShots. Without a barrel, the timer keeps
            // decreasing and nothing fires.
            if ((__instance.m_fireTimer -= BraveTime.DeltaTime) <= 0f && __instance.BarrelTransform != null)
            {
                __instance.FireBullet(__instance.BarrelTransform, __instance.ShootDirection, "default");
                __instance.m_fireTimer = __instance.TimeBetweenShots;
            }
            return false;
        }

        /// <summary>
        /// Follows the same host-only split as the simple turret, but aims at the nearest
        /// qualifying remote peer. Unlike the simple turret, it skips the update entirely when
        /// dungeon data is missing.
        /// </summary>
        public static bool CartTurretUpdatePrefix(CartTurretController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null) return true;
            if (plugin.IsClient) return false; // 炮台转角与射击由主机决定；客户端显示同步的结果。
            RoomHandler room = __instance.m_parentRoom;
            if (room == null) return true;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null) return false;
            PlayerController primary = gm.PrimaryPlayer;
            if (primary != null && !primary.healthHaver.IsDead && !primary.IsGhost && primary.CurrentRoom == room)
                return true;

            Vector2 turretPos = __instance.transform.position;
            bool hasHostPos = false;
            Vector2 hostPos = Vector2.zero;
            // The comparison is strict, so when two peers are equally close, the one enumerated
            // first stays the target.
            float best = float.MaxValue;
            foreach (KeyValuePair<int, Peer> kv in plugin.remotePlayers)
            {
                Peer peer = kv.Value;
                if (peer == null || !peer.hasPos || peer.floor != plugin.hostFloorCounter || plugin.IsCoopDown(kv.Key))
                    continue;
                RoomHandler peerRoom = gm.Dungeon.data.GetAbsoluteRoomFromPosition(((Vector2)peer.netPos).ToIntVector2(VectorConversions.Round));
                if (peerRoom != room) continue;
                Vector2 peerPos = peer.netPos;
                PlayerVitals vitals;
                if (plugin.playerVitals.TryGetValue(kv.Key, out vitals))
                    peerPos += vitals.hitboxOffset; // 炮台通用代码用 PrimaryPlayer.specRigidbody.UnitCenter 追踪。
                float distSqr = (peerPos - turretPos).sqrMagnitude;
                if (distSqr >= best) continue;
                best = distSqr;
                hasHostPos = true;
                hostPos = peerPos;
            }
            // With no peer in the room, clearing m_targetPlayer stops the turret from keeping a
            // previous target.
            if (!hasHostPos)
            {
                __instance.m_targetPlayer = null;
                return false;
            }

            if (!__instance.m_active) return false;
            if ((__instance.m_awakeTimer -= BraveTime.DeltaTime) > 0f) return false;
            float hostAngle = BraveMathCollege.Atan2Degrees(hostPos - turretPos);
            // A NaN or infinite angle skips both the rotation and the fire-timer countdown for
            // this frame.
            if (!float.IsNaN(hostAngle) && !float.IsInfinity(hostAngle))
            {
                __instance.transform.rotation = Quaternion.Euler(0f, 0f, hostAngle);
                if ((__instance.m_fireTimer -= BraveTime.DeltaTime) <= 0f && __instance.BarrelTransform != null)
                {
                    __instance.FireBullet(__instance.BarrelTransform, hostAngle, "default");
                    __instance.m_fireTimer = __instance.TimeBetweenShots;
                }
            }
            return false;
        }

        /// <summary>
        /// __state is true only when the phase was 0 and the disabled timer was at most 0 before
        /// the call, and the postfix publishes only then. Without the phase field, the phase reads
        /// as -1, so nothing is published.
        /// </summary>
        public static bool BasicTrapTriggerTrapPrefix(BasicTrapController __instance, SpeculativeRigidbody __0, out bool __state)
        {
            int phaseBefore = __instance != null && ChallengeTrapPhase != null ? Convert.ToInt32(ChallengeTrapPhase.GetValue(__instance)) : -1;
            float disabledBefore = __instance != null && ChallengeTrapDisabledTimer != null ? (float)ChallengeTrapDisabledTimer.GetValue(__instance) : 0f;
            __state = phaseBefore == 0 && disabledBefore <= 0f;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return true;
            // The downed-teammate guard runs before the regular-trap filter, so it also covers
            // projectile and challenge traps.
            if (__instance != null)
            {
                bool allyTrigger = plugin.IsTrapNearDownedTeammate(__instance.transform.position) ||
                                  (__0 != null && __0.gameActor is PlayerController && plugin.IsPointNearDownedTeammate(__0.UnitCenter));
                if (allyTrigger)
                {
                    // Pushes a timer trap's countdown to at least 1.5 s: 0.3 becomes 1.5, while
                    // 2.0 stays. Clearing __state keeps the postfix silent.
                    if (__instance.triggerMethod == BasicTrapController.TriggerMethod.Timer && ChallengeTrapTriggerTimer != null)
                    {
                        object rawTimer = ChallengeTrapTriggerTimer.GetValue(__instance);
                        float timer = rawTimer is float ? (float)rawTimer : 0f;
                        ChallengeTrapTriggerTimer.SetValue(__instance, Mathf.Max(timer, 1.5f));
                    }
                    __state = false;
                    return false;
                }
            }
            if (!plugin.IsRegularBasicTrap(__instance)) return true;
            if (plugin.replayingTrap) return true;
            // Triggers from a network-ghost player are dropped on both host and client.
            if (__0 != null && __0.gameActor is PlayerController peer && IsNetworkGhost(peer)) return false;
            if (plugin.IsClient)
            {
                if (__instance.triggerMethod == BasicTrapController.TriggerMethod.Timer)
                    return false; // 由主机的倒计时事件驱动。

                // The client asks the host only for a trap that was idle before, and still runs
                // the trigger locally.
                if (__state)
                    plugin.SendEnvironmentTrapRequest(__instance, 0);
                return true;
            }
            return true;
        }

        /// <summary>
        /// Runs on the host only. It publishes when the phase moved from 0 to a non-zero value
        /// during the call. A timer trap is published only when some player is in or next to its
        /// room. A trap without a resolvable room is published anyway.
        /// </summary>
        public static void BasicTrapTriggerTrapPostfix(BasicTrapController __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || plugin.replayingTrap || !__state ||
                !plugin.IsRegularBasicTrap(__instance))
                return;
            if (ChallengeTrapPhase != null && Convert.ToInt32(ChallengeTrapPhase.GetValue(__instance)) != 0)
            {
                if (__instance.triggerMethod == BasicTrapController.TriggerMethod.Timer)
                {
                    var arenaRoom = __instance.transform != null ? __instance.transform.position.GetAbsoluteRoom() : null;
                    if (arenaRoom != null && !plugin.IsAnyPlayerInRoomOrAdjacent(arenaRoom))
                        return;
                }
                plugin.PublishTrapTriggered(__instance);
            }
        }

        /// <summary>
        /// Checks both rooms' connectedRooms lists, so a link recorded on either side counts as
        /// adjacent.
        /// </summary>
        private static bool IsRoomOrAdjacent(RoomHandler playerRoom, RoomHandler targetRoom)
        {
            if (playerRoom == null || targetRoom == null) return false;
            if (playerRoom == targetRoom) return true;
            if (playerRoom.connectedRooms != null)
            {
                for (int i = 0; i < playerRoom.connectedRooms.Count; i++)
                    if (playerRoom.connectedRooms[i] == targetRoom) return true;
            }
            if (targetRoom.connectedRooms != null)
            {
                for (int i = 0; i < targetRoom.connectedRooms.Count; i++)
                    if (targetRoom.connectedRooms[i] == playerRoom) return true;
            }
            return false;
        }

        /// <summary>
        /// A null room counts as occupied. Peer positions are floored to a cell here, so (3.7, 5.2)
        /// becomes (3, 5). Floor and downed state are not filtered, unlike in the turret checks.
        /// </summary>
        private bool IsAnyPlayerInRoomOrAdjacent(RoomHandler room)
        {
            if (room == null) return true;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm != null && gm.PrimaryPlayer != null && IsRoomOrAdjacent(gm.PrimaryPlayer.CurrentRoom, room))
                return true;
            if (gm != null && gm.Dungeon != null && gm.Dungeon.data != null)
            {
                foreach (Peer peer in remotePlayers.Values)
                {
                    if (peer == null || !peer.hasPos) continue;
                    RoomHandler peerRoom = gm.Dungeon.data.GetAbsoluteRoomFromPosition(new IntVector2(Mathf.FloorToInt(peer.netPos.x), Mathf.FloorToInt(peer.netPos.y)));
                    if (IsRoomOrAdjacent(peerRoom, room))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only projectile hits are handled. Projectiles in remoteProjectileIds never toggle the
        /// switch locally on either side. A client never runs the original for a projectile hit; it
        /// only sends throttled requests for projectiles owned by non-ghost players.
        /// </summary>
        public static bool MineCartSwitchCollisionPrefix(MineCartSwitch __instance, CollisionData __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null || __0 == null || __0.OtherRigidbody == null || __0.OtherRigidbody.projectile == null)
                return true;
            Projectile projectile = __0.OtherRigidbody.projectile;
            if (plugin.remoteProjectileIds.ContainsKey(projectile)) return false;
            if (plugin.IsClient)
            {
                PlayerController attacker = projectile.Owner as PlayerController;
                if (attacker != null && !IsNetworkGhost(attacker))
                {
                    int instanceId = __instance.GetInstanceID();
                    float lastRequest;
                    float now = UnityEngine.Time.unscaledTime;
                    // With hits at 10.00, 10.10 and 10.20, requests go out at 10.00 and 10.20
                    // only.
                    if (!plugin.mineCartSwitchRequestAt.TryGetValue(instanceId, out lastRequest) || now - lastRequest >= 0.15f)
                    {
                        plugin.mineCartSwitchRequestAt[instanceId] = now;
                        plugin.SendEnvironmentTrapRequest(__instance, 0);
                    }
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// After the host's original has run, this publishes the alternate-target flag of the
        /// room's first PathMover as the switch state. A room without a PathMover publishes
        /// nothing.
        /// </summary>
        public static void MineCartSwitchCollisionPostfix(MineCartSwitch __instance, CollisionData __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null ||
                plugin.IsClient ||
                !plugin.sessionStarted ||
                __instance == null ||
                __0 == null ||
                __0.OtherRigidbody == null ||
                __0.OtherRigidbody.projectile == null ||
                plugin.remoteProjectileIds.ContainsKey(__0.OtherRigidbody.projectile))
                return;
            RoomHandler room = __instance.GetAbsoluteParentRoom();
            if (room == null) return;
            List<PathMover> pathers = room.GetComponentsInRoom<PathMover>();
            if (pathers == null || pathers.Count == 0 || pathers[0] == null) return;
            plugin.PublishMineCartSwitchState(__instance, pathers[0].IsUsingAlternateTargets);
        }

        /// <summary>
        /// The original still runs after this; the flag only stops it from setting up fuses.
        /// </summary>
        public static void ChestRoomEnteredPrefix(Chest __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient || __instance == null || IsNpcPersonalReward(__instance)) return;
            // The client follows the host's explicit fuse countdown. Its local player-entered
            // coroutine must not duplicate the host's countdown or try to mutate the fuse.
            __instance.m_hasBeenCheckedForFuses = true;
        }

        /// <summary>
        /// Publishes state code 9 only when the countdown actually left a fuse object on the chest.
        /// </summary>
        public static void ChestTriggerCountdownPostfix(Chest __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || __instance == null || IsNpcPersonalReward(__instance)) return;
            if (__instance.extantFuse != null) plugin.PublishChestFuseState(__instance, 9);
        }

        /// <summary>
        /// Replaces the returned enumerator with the one from ObserveHostChestFuse, which receives
        /// the original. The game then iterates the wrapper.
        /// </summary>
        public static void ChestFuseCountdownPostfix(Chest __instance, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || __instance == null || __result == null || IsNpcPersonalReward(__instance)) return;
            __result = plugin.ObserveHostChestFuse(__instance, __result);
        }

        /// <summary>
        /// Records whether a fuse existed before the kill, so the postfix can tell an actual
        /// removal from a no-op.
        /// </summary>
        public static void ChestForceKillFusePrefix(Chest __instance, out bool __state)
        {
            __state = __instance != null && __instance.extantFuse != null;
        }

        /// <summary>
        /// Publishes code 10 only when a fuse existed before the call and the chest is still
        /// neither broken nor open afterwards.
        /// </summary>
        public static void ChestForceKillFusePostfix(Chest __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (!__state || plugin == null || plugin.IsClient || !plugin.sessionStarted || __instance == null || __instance.IsBroken ||
                __instance.IsOpen || IsNpcPersonalReward(__instance)) return;
            plugin.PublishChestFuseState(__instance, 10);
        }

        /// <summary>
        /// Lets the client run this original only while replayingChestFuse is set or for NPC
        /// personal rewards.
        /// </summary>
        public static bool ChestExplodeInSadnessPrefix(Chest __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient || plugin.replayingChestFuse || __instance == null || IsNpcPersonalReward(__instance)) return true;
            return false; // Host broadcast is the sole authority.
        }

        /// <summary>
        /// Publishes code 11 only when the call left the chest broken.
        /// </summary>
        public static void ChestExplodeInSadnessPostfix(Chest __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || __instance == null || !__instance.IsBroken || IsNpcPersonalReward(__instance)) return;
            plugin.PublishChestFuseState(__instance, 11);
        }

        /// <summary>
        /// __state records whether the pipe had already burst before the hit. Projectiles in
        /// remoteProjectileIds are ignored on both sides. A client never bursts locally; it sends a
        /// request only for an unburst pipe hit by a non-ghost player's projectile.
        /// </summary>
        public static bool FlamePipeCollisionPrefix(ForgeFlamePipeController __instance, CollisionData __0, out bool __state)
        {
            __state = __instance != null && __instance.m_hasBurst;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null || __0 == null || __0.OtherRigidbody == null || __0.OtherRigidbody.projectile == null) return true;
            Projectile projectile = __0.OtherRigidbody.projectile;
            if (plugin.remoteProjectileIds.ContainsKey(projectile)) return false;
            if (plugin.IsClient)
            {
                if (!__state)
                {
                    PlayerController attacker = projectile.Owner as PlayerController;
                    if (attacker != null && !IsNetworkGhost(attacker))
                    {
                        int instanceId = __instance.GetInstanceID();
                        float lastRequest;
                        float now = UnityEngine.Time.unscaledTime;
                        // Because this key is shared with the beam prefix, a projectile at 5.00
                        // and a beam at 5.10 on the same pipe produce one request.
                        if (!plugin.flamePipeRequestAt.TryGetValue(instanceId, out lastRequest) || now - lastRequest >= 0.25f)
                        {
                            plugin.flamePipeRequestAt[instanceId] = now;
                            plugin.SendEnvironmentTrapRequest(__instance, 0);
                        }
                    }
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Publishes only on the host's false-to-true change of m_hasBurst during this call.
        /// </summary>
        public static void FlamePipeCollisionPostfix(ForgeFlamePipeController __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || __state || __instance == null) return;
            if (__instance.m_hasBurst) plugin.PublishFlamePipeBurst(__instance);
        }

        /// <summary>
        /// Beams from ghost owners are ignored on both sides. On a client, beams without a player
        /// owner are dropped without any request.
        /// </summary>
        public static bool FlamePipeBeamPrefix(ForgeFlamePipeController __instance, BeamController __0, out bool __state)
        {
            __state = __instance != null && __instance.m_hasBurst;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null) return true;
            PlayerController attacker = (__0 != null ? __0.Owner : null) as PlayerController;
            if (attacker != null && IsNetworkGhost(attacker)) return false;
            if (plugin.IsClient)
            {
                if (!__state && attacker != null)
                {
                    int instanceId = __instance.GetInstanceID();
                    float lastRequest;
                    float now = UnityEngine.Time.unscaledTime;
                    if (!plugin.flamePipeRequestAt.TryGetValue(instanceId, out lastRequest) || now - lastRequest >= 0.25f)
                    {
                        plugin.flamePipeRequestAt[instanceId] = now;
                        plugin.SendEnvironmentTrapRequest(__instance, 0);
                    }
                }
                return false;
            }
            return true;
        }

        public static void FlamePipeBeamPostfix(ForgeFlamePipeController __instance, bool __state)
        {
            // The host's beam source participates in the same state machine as direct projectiles.
            FlamePipeCollisionPostfix(__instance, __state);
        }

        /// <summary>
        /// __state records whether the brazier was already flipped. A null or ghost interactor
        /// blocks the original. A client sends the vector from the player's centre to the brazier's
        /// centre: a brazier at (5,5) and a player at (3,5) give (2,0).
        /// </summary>
        public static bool BrazierInteractPrefix(BrazierController __instance, PlayerController __0, out bool __state)
        {
            __state = __instance != null && __instance.m_flipped;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.replayingTrap || __instance == null) return true;
            if (__0 == null || IsNetworkGhost(__0)) return false;
            if (plugin.IsClient)
            {
                if (!__state && __instance.specRigidbody != null && __0.specRigidbody != null)
                {
                    Vector2 caller = __instance.specRigidbody.UnitCenter - __0.specRigidbody.UnitCenter;
                    plugin.SendEnvironmentTrapRequest(__instance, EncodeBrazierFlipVector(caller.x, caller.y));
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Publishes the cached flip vector only when this call changed the brazier from unflipped
        /// to flipped on the host.
        /// </summary>
        public static void BrazierInteractPostfix(BrazierController __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || plugin.replayingTrap || __state || __instance == null) return;
            if (__instance.m_flipped)
            {
                Vector2 flip = __instance.m_cachedFlipVector;
                plugin.PublishBrazierState(__instance, EncodeBrazierFlipVector(flip.x, flip.y), false);
            }
        }

        /// <summary>
        /// __state records whether the brazier's rigidbody was enabled. On a client the original
        /// still runs locally. Request code 15 is sent for a dodge-rolling player or a flipped
        /// brazier.
        /// </summary>
        public static bool BrazierCollisionPrefix(BrazierController __instance, PlayerController __0, out bool __state)
        {
            __state = __instance != null && __instance.specRigidbody != null && __instance.specRigidbody.enabled;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.replayingTrap || __instance == null) return true;
            if (__0 == null || IsNetworkGhost(__0)) return false;
            if (plugin.IsClient)
            {
                if (__state)
                {
                    bool flipped = __instance.m_flipped;
                    float flipTime = __instance.m_flipTime;
                    // A walking player skips the request for 0.25 s after the flip. With a flip at
                    // 12.0, contact at 12.1 sends nothing, while contact at 12.3 sends the
                    // request.
                    if (__0.IsDodgeRolling || flipped)
                    {
                        if (!__0.IsDodgeRolling &&
                            UnityEngine.Time.realtimeSinceStartup - flipTime < 0.25f) return true;
                        plugin.SendEnvironmentTrapRequest(__instance, 15);
                        return true;
                    }
                    return true;
                }
                return true;
            }
            return true;
        }
    }
}
