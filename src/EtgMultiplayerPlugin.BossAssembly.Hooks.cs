/*
 * Holds co-op players at the entrance of a boss room until every connected, standing player has
 * gathered near its door. It also keeps the host and clients from starting boss intros, boss AI,
 * boss damage and the gate door on their own. InstallBossAssemblyHooks attaches Harmony prefixes,
 * postfixes and a transpiler to game methods; the hooks fall back to the game's own code when no
 * plugin instance or session exists. GetBossAssembly builds and caches one BossAssembly per boss
 * room in bossAssemblies, and the hooks read its phase: below 2 they block room entry, boss
 * behavior, boss damage and the gate door, and at 2 they let the intro run. Clients get a reduced
 * Dragun room setup and never run intro triggers or the Demon Wall, while EvaluateBossAssembly
 * counts which players stand at the meeting point.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// When true, BossRoomEntryPrefix lets RoomHandler.PlayerEnter run whatever state the gate
        /// is in.
        /// </summary>
        private bool applyingBossBoarding;
        /// <summary>
        /// Compared with gate.key in BossRoomEntryPrefix; a phase-1 gate admits the local player
        /// only when this matches it.
        /// </summary>
        private int localBossBoardingKey;
        /// <summary>
        /// Instance ID of the one helicopter boss whose walk-in delay is being counted; a different
        /// ID restarts the count.
        /// </summary>
        private int heliWalkInPendingId;
        /// <summary>
        /// Number of behavior updates seen since that walk-in was noticed, capped at 4.
        /// </summary>
        private int heliWalkInPendingFrames;
        /// <summary>
        /// One of the three signals that let ClientDraGunRoomUpdatePrefix advance the Dragun intro
        /// state on a client.
        /// </summary>
        private bool bossCombatViewLeaseApplied;
        /// <summary>
        /// Keyed by NetworkRoomKey of the room's base position; a bound entry is returned as is,
        /// and BossAssemblyDoorPrefix scans every value.
        /// </summary>
        private readonly Dictionary<int, BossAssembly> bossAssemblies =
            new Dictionary<int, BossAssembly>();
        /// <summary>
        /// Holds AIActor instance IDs; the helicopter walk-in delay only applies to actors listed
        /// here.
        /// </summary>
        private readonly HashSet<int> hostTriggeredBossIntros =
            new HashSet<int>();
        /// <summary>
        /// Uses the same keys as remotePlayers; its hitboxOffset is added to a peer's network
        /// position.
        /// </summary>
        private readonly Dictionary<int, PlayerVitals> playerVitals =
            new Dictionary<int, PlayerVitals>();

        private void InstallBossAssemblyHooks(Harmony harmony)
        {
            var plugin = typeof(EtgMultiplayerPlugin);
            harmony.Patch(AccessTools.Method(typeof(DraGunRoomPlaceable), "Start"),
                prefix: new HarmonyMethod(plugin, nameof(ClientDraGunRoomStart)));
            harmony.Patch(AccessTools.Method(typeof(DraGunRoomPlaceable), "Update"),
                prefix: new HarmonyMethod(plugin, nameof(ClientDraGunRoomUpdatePrefix)));
            harmony.Patch(AccessTools.Method(typeof(DraGunRoomPlaceable), "ExtendDeathBridge"),
                postfix: new HarmonyMethod(plugin, nameof(DragunDeathBridgePostfix)));
            // The Dragun movement restrictor and the helicopter seek Update are patched only when
            // the lookup finds them, so a null method is never passed to Patch.
            var draGunMovementRestrictor = AccessTools.Method(typeof(DraGunController),
                "PlayerMovementRestrictor", null, null);
            if (draGunMovementRestrictor != null)
                harmony.Patch(draGunMovementRestrictor,
                    prefix: new HarmonyMethod(plugin, nameof(DragunMovementRestrictorPrefix)));
            harmony.Patch(AccessTools.Method(typeof(DemonWallController), "Update"),
                prefix: new HarmonyMethod(plugin, nameof(DemonWallUpdatePrefix)));
            harmony.Patch(AccessTools.Method(typeof(DemonWallController), "PlayerEnteredRoom"),
                prefix: new HarmonyMethod(plugin, nameof(DemonWallPlayerEnteredPrefix)));
            harmony.Patch(typeof(RoomHandler).GetMethod("PlayerEnter"),
                prefix: new HarmonyMethod(plugin.GetMethod(nameof(BossRoomEntryPrefix))));
            foreach (var type in new[] { typeof(GenericIntroDoer), typeof(GatlingGullIntroDoer) })
            {
                harmony.Patch(type.GetMethod("TriggerSequence"),
                    prefix: new HarmonyMethod(plugin.GetMethod(nameof(BossAssemblyIntroPrefix))));
            }
            // This transpiler edits the IL of the gull intro's InvariantUpdate rather than
            // wrapping it.
            harmony.Patch(AccessTools.Method(typeof(GatlingGullIntroDoer), "InvariantUpdate"),
                transpiler: new HarmonyMethod(plugin, nameof(GullDispatchedPhaseTranspiler)));
            harmony.Patch(AccessTools.Method(typeof(BehaviorSpeculator), "Update"),
                prefix: new HarmonyMethod(plugin.GetMethod(nameof(BossAssemblyBehaviorPrefix))));
            foreach (var type in new[] { typeof(MetalGearRatIntroDoer), typeof(MegalichIntroDoer),
                                         typeof(InfinilichIntroDoer) })
            {
                harmony.Patch(AccessTools.Method(type, "EndIntro"),
                    postfix: new HarmonyMethod(plugin, nameof(HostSpecificIntroEndPostfix)));
            }
            harmony.Patch(AccessTools.Method(typeof(GenericIntroDoer), "EndSequence"),
                postfix: new HarmonyMethod(plugin, nameof(HostHelicopterIntroEndPostfix)));
            var helicopterSeek = AccessTools.Method(typeof(HelicopterSeekTargetBehavior),
                "Update", Type.EmptyTypes);
            if (helicopterSeek != null)
                harmony.Patch(helicopterSeek,
                    prefix: new HarmonyMethod(plugin.GetMethod(nameof(HelicopterSeekTargetUpdatePrefix))));
            // The exact eight-parameter signature selects one ApplyDamage overload, so other
            // overloads stay unpatched.
            harmony.Patch(typeof(HealthHaver).GetMethod("ApplyDamage",
                new[] { typeof(float), typeof(Vector2), typeof(string), typeof(CoreDamageTypes),
                        typeof(DamageCategory), typeof(bool), typeof(PixelCollider), typeof(bool) }),
                prefix: new HarmonyMethod(plugin.GetMethod(nameof(BossAssemblyDamagePrefix))));
            // One door prefix covers four door methods; it receives __originalMethod so it can
            // treat Update differently.
            foreach (var methodName in new[] { "DoUnseal", "Update", "UnsealInternal", "Open" })
            {
                harmony.Patch(AccessTools.Method(typeof(DungeonDoorController), methodName, null, null),
                    prefix: new HarmonyMethod(plugin.GetMethod(nameof(BossAssemblyDoorPrefix))));
            }
            LogBoth("Boss assembly hooks applied: gather, acknowledge native arrival, then start the intro.");
        }
        /// <summary>
        /// Start returns the coroutine Unity runs, so on clients the prefix swaps in
        /// InitializeClientDraGunRoom through __result and skips the original; the host and offline
        /// play run the game's Start.
        /// </summary>
        public static bool ClientDraGunRoomStart(DraGunRoomPlaceable __instance, ref IEnumerator __result)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient) return true;
            __result = InitializeClientDraGunRoom(__instance);
            return false;
        }

        /// <summary>
        /// Waits at least one frame, then until m_room is set, and then fills in only the Dragun
        /// controller, death bridge and pit bounds.
        /// </summary>
        private static IEnumerator InitializeClientDraGunRoom(DraGunRoomPlaceable placeable)
        {
            yield return null;
            if (placeable == null) yield break;
            var room = placeable.m_room;
            // The loop also ends when the placeable is destroyed, which the check after it
            // catches.
            while (room == null && placeable != null)
            {
                yield return null; room = placeable.m_room;
            }
            if (placeable == null) yield break;
            var controllers = room.GetComponentsAbsoluteInRoom<DraGunController>();
            // An empty list leaves the controller null; ClientDraGunRoomUpdatePrefix retries the
            // lookup on every update.
            placeable.m_dragunController = controllers.Count == 0 ? null : controllers[0];
            placeable.m_deathBridge = placeable.GetComponentInChildren<MovingPlatform>();
            placeable.FindPitBounds();
        }

        /// <summary>
        /// Runs before each client Update while the Dragun lives. It fills in a missing controller,
        /// and once a combat view exists, it marks the intro done when the local player's collider
        /// stands above the pit line.
        /// </summary>
        public static void ClientDraGunRoomUpdatePrefix(DraGunRoomPlaceable __instance)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient || __instance == null || __instance.DraGunKilled) return;
            var room = __instance.m_room;
            if (room == null) return;
            var dragun = __instance.m_dragunController;
            if (dragun == null)
            {
                var controllers = room.GetComponentsAbsoluteInRoom<DraGunController>();
                if (controllers != null && controllers.Count > 0)
                {
                    dragun = controllers[0];
                    __instance.m_dragunController = dragun;
                }
            }
            if (dragun != null && !dragun.HasDoneIntro)
            {
                bool hasCombatView = plugin.clientBossIntro || plugin.bossCombatViewLeaseApplied ||
                    plugin.HasActiveBossFrameInRoom(room);
                // Without one of the three signals, the Dragun intro state is left untouched.
                if (!hasCombatView)
                    return;
                if (dragun.aiActor != null && dragun.aiActor.ParentRoom == null) dragun.aiActor.ParentRoom = room;
                PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
                // Converts tiles to pixels at 16 per tile plus 8; if base y plus HallHeight is
                // 120, the line is 120*16+8 = 1928.
                int pitMaxY = (room.area.basePosition.y + DraGunRoomPlaceable.HallHeight) * 16 + 8;
                // The player counts as in the hall when the bottom of the first pixel collider is
                // at or above that line.
                bool playerInHall = primary != null && primary.specRigidbody != null &&
                    primary.specRigidbody.PixelColliders.Count > 0 &&
                    primary.specRigidbody.PixelColliders[0].MinY >= pitMaxY;
                if (playerInHall && dragun.aiActor != null &&
                    dragun.aiActor.ParentRoom != null && dragun.aiActor.ParentRoom.area != null)
                    dragun.HasDoneIntro = true;
            }
        }

        /// <summary>
        /// Skips the game's restrictor for any rigidbody whose first collider bottom lies below the
        /// pit line and runs it otherwise. Missing room, area or collider data also lets the
        /// original run; __0 is the restrictor's first argument.
        /// </summary>
        public static bool DragunMovementRestrictorPrefix(
            DraGunController __instance, SpeculativeRigidbody __0)
        {
            if (__instance == null || __instance.aiActor == null ||
                __instance.aiActor.ParentRoom == null || __instance.aiActor.ParentRoom.area == null ||
                __0 == null || __0.PixelColliders == null || __0.PixelColliders.Count == 0)
                return true;
            int pitMaxY = (__instance.aiActor.ParentRoom.area.basePosition.y + DraGunRoomPlaceable.HallHeight) * 16 + 8;
            if (__0.PixelColliders[0].MinY < pitMaxY)
                return false;
            return true;
        }
        /// <summary>
        /// Returns null outside a session, for non-boss rooms, mini-boss rooms and the room named
        /// below. Otherwise it binds a gate to the door between the boss room and the non-exit
        /// connected room nearest the entrance.
        /// </summary>
        private BossAssembly GetBossAssembly(RoomHandler room)
        {
            if (!sessionStarted || room == null || room.area == null ||
                room.area.PrototypeRoomCategory != PrototypeDungeonRoom.RoomCategory.BOSS ||
                room.area.PrototypeRoomBossSubcategory ==
                    PrototypeDungeonRoom.RoomBossSubCategory.MINI_BOSS)
                return null;
            if (room.GetRoomName() == "ManfredsRivalRoom01")
                return null;
            int key = NetworkRoomKey(room.area.basePosition);
            // An unbound cached entry is not returned here but rebound below, keeping its other
            // fields such as sequence.
            if (bossAssemblies.TryGetValue(key, out BossAssembly cached) && cached.bound)
                return cached;
            RoomHandler arena = null;
            foreach (var connected in room.connectedRooms)
            {
                if (connected.area.PrototypeRoomCategory ==
                    PrototypeDungeonRoom.RoomCategory.EXIT)
                    continue;
                // Strict less-than keeps the first room found when two share the same distance.
                if (arena == null || connected.distanceFromEntrance < arena.distanceFromEntrance)
                    arena = connected;
            }
            if (arena == null) return null;
            var exit = room.GetExitDefinitionForConnectedRoom(arena);
            if (exit == null) return null;

            BossAssembly gate = cached;
            if (gate == null) gate = new BossAssembly();
            gate.key = key;
            gate.room = room;
            gate.door = exit.linkedDoor;
            gate.bound = true;
            // When the boss room is the exit's downstream room, the connected room lies upstream.
            // The secured point is then on the connected side and inside is on the boss side, and
            // the other way round when it is not.
            bool hallIsDown = exit.downstreamRoom == room;
            var securedPoint = hallIsDown
                ? exit.GetUpstreamNearDoorPosition()
                : exit.GetDownstreamNearDoorPosition();
            var securedDoor = securedPoint.ToCenterVector2();
            gate.inside = (hallIsDown
                ? exit.GetDownstreamNearDoorPosition()
                : exit.GetUpstreamNearDoorPosition()).ToCenterVector2();
            var toBoss = gate.inside - securedDoor;
            var travel = toBoss.normalized;
            // A normalized vector has length 1 or 0, so this only triggers when both points
            // coincide; the direction then points from the secured door to the boss room's center.
            if (travel.sqrMagnitude < 0.5f)
                travel = (room.area.UnitCenter - securedDoor).normalized;
            // The meeting point is set only while sequence is 0, one unit behind the secured door.
            // Example: door (10,5) and inside (10,7) give travel (0,1), meeting (10,4), and inside
            // pushed to (10,9).
            if (gate.sequence == 0)
                gate.meeting = securedDoor - travel;
            gate.inside += travel * 2f;
            bossAssemblies[key] = gate;
            return gate;
        }

        /// <summary>
        /// A null subsidiary door or blocker is ignored, and any one sealed part counts as sealed.
        /// </summary>
        private static bool BossGateDoorSealed(DungeonDoorController door)
        {
            return door.IsSealed ||
                (door.subsidiaryDoor != null && door.subsidiaryDoor.IsSealed) ||
                (door.subsidiaryBlocker != null && door.subsidiaryBlocker.isSealed);
        }

        /// <summary>
        /// Phases 0 and 1 are the gathering phases; rooms without a gate are never held.
        /// </summary>
        private bool BossAssemblyHolding(RoomHandler room)
        {
            BossAssembly gate = GetBossAssembly(room);
            return gate != null && gate.phase < 2;
        }

        /// <summary>
        /// Reads the cache only and never builds a gate, unlike BossAssemblyHolding.
        /// </summary>
        private bool IsBossIntroPending(RoomHandler room)
        {
            return room != null && room.area != null &&
                bossAssemblies.TryGetValue(NetworkRoomKey(room.area.basePosition), out BossAssembly gate) &&
                gate.introPending;
        }

        /// <summary>
        /// A nonzero token marks a gate that handles the players' arrival itself.
        /// </summary>
        private bool BossAssemblyOwnsArrival(RoomHandler room)
        {
            return room != null && room.area != null &&
                bossAssemblies.TryGetValue(NetworkRoomKey(room.area.basePosition), out BossAssembly gate) &&
                gate.token != 0;
        }

        /// <summary>
        /// Returning false skips PlayerEnter. Entry is allowed with no gate, at phase 2, or at
        /// phase 1 when the local token equals the gate token and the boarding key matches; phase 0
        /// always blocks unless applyingBossBoarding is set.
        /// </summary>
        public static bool BossRoomEntryPrefix(RoomHandler __instance)
        {
            var plugin = Instance;
            if (plugin == null || plugin.applyingBossBoarding)
                return true;
            BossAssembly gate = plugin.GetBossAssembly(__instance);
            return gate == null ||
                gate.phase == 2 ||
                (gate.phase == 1 &&
                 gate.token != 0 && gate.localToken == gate.token &&
                 plugin.localBossBoardingKey == gate.key);
        }
        /// <summary>
        /// Clients never run TriggerSequence in a session; the host runs it only without a gate, or
        /// at phase 2 with no intro pending.
        /// </summary>
        public static bool BossAssemblyIntroPrefix(Component __instance)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return true;
            if (plugin.IsClient) return false;
            BossAssembly gate = plugin.GetBossAssembly(BossIntroRoom(__instance));
            return gate == null ||
                (gate.phase == 2 && !gate.introPending);
        }

        /// <summary>
        /// Prefers the AIActor's ParentRoom and falls back to GenericIntroDoer.m_room. A doer with
        /// neither gives null, which GetBossAssembly turns into no gate.
        /// </summary>
        private static RoomHandler BossIntroRoom(Component intro)
        {
            if (intro == null) return null;
            AIActor actor = intro.GetComponent<AIActor>();
            if (actor != null) return actor.ParentRoom;
            GenericIntroDoer generic = intro as GenericIntroDoer;
            if (generic != null) return generic.m_room;
            return null;
        }

        /// <summary>
        /// Replaces the helicopter seek movement on the host. The sweep target is lifted by the
        /// height of the highest player in the room above the room's floor, taking remote peers on
        /// the host floor who are not down and living, non-ghost local players. When no remote peer
        /// is in the room, the game's own Update runs.
        /// </summary>
        public static bool HelicopterSeekTargetUpdatePrefix(
            HelicopterSeekTargetBehavior __instance, ref BehaviorResult __result, AIActor ___m_aiActor)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient ||
                __instance == null || ___m_aiActor == null ||
                ___m_aiActor.ParentRoom == null || ___m_aiActor.specRigidbody == null)
                return true;
            RoomHandler room = ___m_aiActor.ParentRoom;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null)
                return true;

            bool tracked = false;
            float companyY = 0f;
            foreach (var entry in plugin.remotePlayers)
            {
                Peer peer = entry.Value;
                if (peer == null || !peer.hasPos || peer.floor != plugin.hostFloorCounter ||
                    plugin.IsCoopDown(entry.Key))
                    continue;
                Vector2 position = peer.netPos;
                if (gm.Dungeon.data.GetAbsoluteRoomFromPosition(position.ToIntVector2()) != room)
                    continue;
                // The offset is added after the room test, so room membership uses the raw network
                // position.
                if (plugin.playerVitals.TryGetValue(entry.Key, out PlayerVitals vitals) && vitals != null)
                    position += vitals.hitboxOffset;
                tracked = true;
                companyY = Mathf.Max(companyY, position.y);
            }
            if (!tracked) return true;

            for (int i = 0; i < gm.AllPlayers.Length; i++)
            {
                PlayerController player = gm.AllPlayers[i];
                if (player == null || player.healthHaver == null || !player.healthHaver.IsAlive ||
                    player.IsGhost || player.CurrentRoom != room || player.specRigidbody == null)
                    continue;
                companyY = Mathf.Max(companyY, player.specRigidbody.UnitCenter.y);
            }

            float deltaTime = __instance.m_deltaTime;
            float timer = __instance.m_timer + deltaTime;
            __instance.m_timer = timer;
            Vector2 floor = room.area.UnitBottomLeft;
            // Example: room bottom y 20 and highest player y 35 give a lift of 15, added to the
            // smoothed y inside the min and max points.
            float pursuitLift = Mathf.Max(0f, companyY - floor.y);
            // PingPong divided by the period gives a 0 to 1 phase; a period near zero pins that
            // axis to its min point.
            float xPeriod = __instance.period.x > 0.0001f
                ? Mathf.PingPong(timer, __instance.period.x) / __instance.period.x : 0f;
            float yPeriod = __instance.period.y > 0.0001f
                ? Mathf.PingPong(timer, __instance.period.y) / __instance.period.y : 0f;
            Vector2 area = floor +
                new Vector2(Mathf.SmoothStep(__instance.minPoint.x, __instance.maxPoint.x, xPeriod),
                            Mathf.SmoothStep(__instance.minPoint.y, __instance.maxPoint.y, yPeriod) + pursuitLift);
            Vector2 offset = area - ___m_aiActor.specRigidbody.UnitCenter;
            Vector2 velocity = Vector2.zero;
            if (deltaTime > 0f && BraveTime.DeltaTime > 0f && offset.magnitude > 0f)
            {
                // This velocity would close the whole offset in one frame; for example, offset
                // (3,0) at 0.02 seconds gives 150, then clamped to MaxSpeed when MaxSpeed is not
                // negative.
                velocity = offset / BraveTime.DeltaTime;
                if (__instance.MaxSpeed >= 0f && velocity.magnitude > __instance.MaxSpeed)
                    velocity = __instance.MaxSpeed * velocity.normalized;
            }
            __instance.m_isMoving = true;
            ___m_aiActor.OverridePathVelocity = velocity;
            __result = BehaviorResult.Continue;
            return false;
        }

        /// <summary>
        /// On the host, forces the intro to count as finished once the rat, Megalich or Infinilich
        /// EndIntro returns.
        /// </summary>
        public static void HostSpecificIntroEndPostfix(ref bool ___m_isFinished)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient) return;
            ___m_isFinished = true;
        }

        public static void HostHelicopterIntroEndPostfix(SpecificIntroDoer ___m_specificIntroDoer)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient) return;
            // Only applies when the generic doer's specific doer is a HelicopterIntroDoer.
            var intro = ___m_specificIntroDoer as HelicopterIntroDoer;
            if (intro != null) intro.m_isFinished = true;
        }
        /// <summary>
        /// On the host, skips boss behavior updates while the room's gate holds or while a rat,
        /// Dragun, Megalich, Infinilich or helicopter intro is unfinished.
        /// </summary>
        public static bool BossAssemblyBehaviorPrefix(AIActor ___m_aiActor)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient)
                return true;
            if (___m_aiActor == null || ___m_aiActor.healthHaver == null ||
                !___m_aiActor.healthHaver.IsBoss)
                return true;
            if (plugin.BossAssemblyHolding(___m_aiActor.ParentRoom)) return false;
            var ratIntro = ___m_aiActor.GetComponent<MetalGearRatIntroDoer>();
            if (ratIntro != null && !ratIntro.IsIntroFinished) return false;
            var dragunIntro = ___m_aiActor.GetComponent<AdvancedDraGunIntroDoer>();
            if (dragunIntro != null && !dragunIntro.IsIntroFinished) return false;
            var megalichIntro = ___m_aiActor.GetComponent<MegalichIntroDoer>();
            if (megalichIntro != null && !megalichIntro.IsIntroFinished) return false;
            var infinilichIntro = ___m_aiActor.GetComponent<InfinilichIntroDoer>();
            if (infinilichIntro != null && !infinilichIntro.IsIntroFinished) return false;
            var helicopterIntro = ___m_aiActor.GetComponent<HelicopterIntroDoer>();
            if (helicopterIntro != null && !helicopterIntro.IsIntroFinished)
            {
                // A damaged helicopter boss runs its behavior even before its intro ends.
                if (___m_aiActor.healthHaver.GetCurrentHealth() <
                    ___m_aiActor.healthHaver.GetMaxHealth())
                    return true;
                var generic = ___m_aiActor.GetComponent<GenericIntroDoer>();
                int id = ___m_aiActor.GetInstanceID();
                // Once the host has triggered the walk-in and the generic doer has stopped
                // running, behavior resumes on the fourth consecutive update counted for this
                // actor.
                if (generic != null && generic.m_hasTriggeredWalkIn &&
                    !generic.m_isRunning &&
                    plugin.hostTriggeredBossIntros.Contains(id))
                {
                    if (plugin.heliWalkInPendingId != id)
                    {
                        plugin.heliWalkInPendingId = id;
                        plugin.heliWalkInPendingFrames = 0;
                    }
                    if (plugin.heliWalkInPendingFrames < 4)
                        plugin.heliWalkInPendingFrames++;
                    return plugin.heliWalkInPendingFrames >= 4;
                }
                else if (plugin.heliWalkInPendingId == id)
                {
                    // Leaving the walk-in state clears tracking for this actor so a later walk-in
                    // starts counting from zero.
                    plugin.heliWalkInPendingId = 0;
                    plugin.heliWalkInPendingFrames = 0;
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Clients never run the Demon Wall's Update; the host skips it only while the wall's room
        /// gate holds.
        /// </summary>
        public static bool DemonWallUpdatePrefix(DemonWallController __instance)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null)
                return true;
            if (plugin.IsClient) return false;
            if (__instance.aiActor != null &&
                plugin.BossAssemblyHolding(__instance.aiActor.ParentRoom))
                return false;
            return true;
        }

        /// <summary>
        /// Clients skip PlayerEnteredRoom in a session; the host runs it.
        /// </summary>
        public static bool DemonWallPlayerEnteredPrefix(DemonWallController __instance)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted)
                return true;
            return !plugin.IsClient;
        }

        /// <summary>
        /// Damage to a boss is dropped while its room's gate holds; non-bosses and bosses without
        /// an aiActor take damage as usual.
        /// </summary>
        public static bool BossAssemblyDamagePrefix(HealthHaver __instance)
        {
            var plugin = Instance;
            return plugin == null || !plugin.sessionStarted || !__instance.IsBoss ||
                __instance.aiActor == null ||
                !plugin.BossAssemblyHolding(__instance.aiActor.ParentRoom);
        }

        /// <summary>
        /// Blocks all four patched methods on a bound gate's door while the phase is below 2. At
        /// phase 2, Update on ONE_WAY_DOOR_ONLY_UNSEALS or SINGLE_DOOR doors is also blocked while
        /// ClientBossDoorProximityHeld holds, and the first blocking gate decides.
        /// </summary>
        public static bool BossAssemblyDoorPrefix(DungeonDoorController __instance,
            MethodBase __originalMethod = null)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null)
                return true;
            bool confirmedProximityHold = __originalMethod != null &&
                __originalMethod.Name == "Update" &&
                (__instance.Mode == DungeonDoorController.DungeonDoorMode.ONE_WAY_DOOR_ONLY_UNSEALS ||
                 __instance.Mode == DungeonDoorController.DungeonDoorMode.SINGLE_DOOR);
            foreach (BossAssembly gate in plugin.bossAssemblies.Values)
            {
                if (!gate.bound || gate.door != __instance) continue;
                if (gate.phase < 2)
                    return false;
                if (confirmedProximityHold && plugin.ClientBossDoorProximityHeld(gate))
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Only holds on clients at phase 2 with the local primary player inside the gate room. It
        /// holds while that room has no network state, its lowest flag bit is set, or it reports
        /// enemies.
        /// </summary>
        private bool ClientBossDoorProximityHeld(BossAssembly gate)
        {
            if (!IsClient || gate.phase != 2 || gate.room == null)
                return false;
            GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
            if (game == null || game.PrimaryPlayer == null ||
                game.PrimaryPlayer.CurrentRoom != gate.room)
                return false;
            return !networkRooms.TryGetValue(gate.key, out NetworkRoom room) ||
                (room.flags & 1) != 0 ||
                room.enemies > 0;
        }
        /// <summary>
        /// Sets gate.present and gate.required, and returns true only when at least one slot is
        /// required and all required slots are present. Disconnected or down slots drop out and
        /// their deadlines clear.
        /// </summary>
        private bool EvaluateBossAssembly(BossAssembly gate)
        {
            int present = 0;
            int required = 0;
            byte mask = 0;
            float now = Time.unscaledTime;
            for (int slot = 0; slot <= 3; slot++)
            {
                if (!CoopSlotConnected(slot) || IsCoopDown(slot))
                {
                    gate.SetPositionDeadline(slot, 0f);
                    continue;
                }
                bool hasPosition = TryCoopPosition(slot, out Vector2 position);
                if (hasPosition)
                    gate.SetPositionDeadline(slot, 0f);
                else
                {
                    float deadline = gate.PositionDeadline(slot);
                    // A slot without a position stays required for 7 seconds of unscaled time from
                    // the first miss: missing first at 100 gives deadline 107, and from 107 it
                    // drops out until a position returns.
                    if (deadline == 0f)
                    {
                        deadline = now + 7f;
                        gate.SetPositionDeadline(slot, deadline);
                    }
                    if (now >= deadline) continue;
                }
                required++;
                mask |= (byte)(1 << slot);
                if (hasPosition &&
                    (position - gate.meeting).sqrMagnitude <= 6.25f)
                    present++;
            }
            gate.present = (byte)present;
            gate.required = (byte)required;
            // The mask is only written on success, so a failed check leaves the previous mask in
            // place.
            if (required == 0 || present != required) return false;
            gate.mask = mask;
            return true;
        }
    }
}
