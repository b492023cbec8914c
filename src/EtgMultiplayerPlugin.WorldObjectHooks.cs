/*
 * Harmony prefix and postfix handlers that split world-object behaviour between host and client
 * during a started session, plus the position-hash ids that name those objects. On clients, most
 * prefixes return false so the original game method is skipped, and a player's contact becomes a
 * SendEnvironmentTrapRequest instead. On the host the originals run, and postfixes compare a
 * __state captured before the call with the object's state afterwards, publishing only a real
 * transition. Colliders of players for which IsNetworkGhost returns true are mostly ignored. Ids
 * come from EnvironmentId, which prefers a kickable id, a cached table id or a frozen id, and
 * falls back to an FNV-1a hash of kind, room and scaled position.
 */
using BepInEx;
using HarmonyLib;
using Dungeonator;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// A nonzero value is the second-choice floor seed in InvisibleBridgeRegeneratePrefix, used
        /// when the current floor descriptor has no seed.
        /// </summary>
        private int sessionSeedCache;
        /// <summary>
        /// Each frozen-id lookup that FrozenEnvironmentIdOf answers from the cache adds one. The
        /// next two fields count entries removed by PruneFrozenEnvironmentIds and full clears made
        /// when FreezeEnvironmentId hits its cap.
        /// </summary>
        private long environmentFrozenIdHits;
        private long environmentFrozenIdPruned;
        private long environmentFrozenIdOverflows;
        /// <summary>
        /// The last-resort bridge seed, used only when both the floor descriptor seed and
        /// sessionSeedCache are zero.
        /// </summary>
        private uint sessionEpoch;

        /// <summary>
        /// Maps a FlippableCover instance ID to the first positive id that TableId computed for it.
        /// </summary>
        private readonly Dictionary<int, int> environmentTableIdByInstance = new Dictionary<int, int>();
        /// <summary>
        /// Maps an instance ID to the kind and id computed when FreezeEnvironmentId first saw the
        /// component. A lookup succeeds only if the stored kind equals the requested kind.
        /// </summary>
        private readonly Dictionary<int, FrozenEnvironmentId> environmentFrozenIdByInstance = new Dictionary<int, FrozenEnvironmentId>();
        /// <summary>
        /// Must hold the live instance IDs when PruneFrozenEnvironmentIds runs. Entries of the
        /// pruned kind that are missing from this set are dropped.
        /// </summary>
        private readonly HashSet<int> environmentFrozenIdLiveScratch = new HashSet<int>();
        /// <summary>
        /// A reused buffer of keys to remove, because a Dictionary cannot be modified while it is
        /// being enumerated.
        /// </summary>
        private readonly List<int> environmentFrozenIdKeyScratch = new List<int>();
        /// <summary>
        /// Time.unscaledTime of the last client request per mushroom instance ID. It limits
        /// requests to one per mushroom every 0.5 seconds.
        /// </summary>
        private readonly Dictionary<int, float> alarmMushroomRequestAt = new Dictionary<int, float>();
        /// <summary>
        /// Highest eaten count already published per jail instance ID. A missing entry reads as 0.
        /// </summary>
        private readonly Dictionary<int, int> hostBabyDragunEatenPublished = new Dictionary<int, int>();
        /// <summary>
        /// Keyed by the id from EnvironmentId(6, bridge), not by instance ID. The stored generation
        /// is mixed into the bridge's random seed.
        /// </summary>
        private readonly Dictionary<int, int> invisibleBridgeGeneration = new Dictionary<int, int>();
        /// <summary>
        /// Per bridge instance ID, the same 0.5-second client request throttle used for alarm
        /// mushrooms.
        /// </summary>
        private readonly Dictionary<int, float> invisibleBridgeRequestAt = new Dictionary<int, float>();
        /// <summary>
        /// Matched by reference in IsReplicaOrConvertedPedestal, while convertedBossPedestals below
        /// holds instance IDs. Pedestals in either collection never receive a frozen id of kind 24.
        /// </summary>
        private readonly List<RewardPedestal> replicaPedestals = new List<RewardPedestal>();
        private readonly HashSet<int> convertedBossPedestals = new HashSet<int>();

        /// <summary>
        /// Runs on the host only, outside trap replay, and only when Harmony hands it a true
        /// __state from the matching prefix. If the brazier's rigidbody is missing or disabled
        /// after the original ran, the brazier's state is published.
        /// </summary>
        public static void BrazierCollisionPostfix(BrazierController __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || plugin.replayingTrap ||
                !__state || __instance == null)
            {
                return;
            }
            if (__instance.specRigidbody == null || !__instance.specRigidbody.enabled)
            {
                plugin.PublishBrazierState(__instance, 15, true);
            }
        }

        /// <summary>
        /// Colliders that are not players run the original as normal. A ghost player's contact is
        /// dropped by returning false.
        /// </summary>
        public static bool WarpWingTriggerPrefix(SpeculativeRigidbody __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __0 == null)
            {
                return true;
            }
            PlayerController player = __0.GetComponent<PlayerController>();
            return player == null || !IsNetworkGhost(player);
        }

        /// <summary>
        /// Skips the teleport only for ghost players. A null player, or no session, leaves the
        /// original untouched.
        /// </summary>
        public static bool WarpWingTeleportPrefix(PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __0 == null)
            {
                return true;
            }
            return !IsNetworkGhost(__0);
        }

        /// <summary>
        /// Unlike the other trigger prefixes, a null collider or a non-player collider also skips
        /// the original. Only a non-ghost player triggers it.
        /// </summary>
        public static bool MarineLavaTriggerPrefix(SpeculativeRigidbody __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted)
            {
                return true;
            }
            PlayerController player = __0 != null ? __0.GetComponent<PlayerController>() : null;
            return player != null && !IsNetworkGhost(player);
        }

        /// <summary>
        /// On clients the original never runs for a player. The first contact sends a request, and
        /// further contacts are dropped until 0.5 unscaled seconds pass. For example, a request at
        /// 10.0 blocks a contact at 10.3 and allows one at 10.5. Nothing is sent once m_triggered
        /// is set.
        /// </summary>
        public static bool AlarmMushroomCollisionPrefix(AlarmMushroom __instance, SpeculativeRigidbody __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null || __0 == null)
            {
                return true;
            }
            PlayerController player = __0.GetComponent<PlayerController>();
            if (player == null || IsNetworkGhost(player))
            {
                return false;
            }
            if (plugin.IsClient)
            {
                if (!__instance.m_triggered)
                {
                    int instanceId = __instance.GetInstanceID();
                    float lastRequestAt;
                    float now = Time.unscaledTime;
                    if (!plugin.alarmMushroomRequestAt.TryGetValue(instanceId, out lastRequestAt) || now - lastRequestAt >= 0.5f)
                    {
                        plugin.alarmMushroomRequestAt[instanceId] = now;
                        plugin.SendEnvironmentTrapRequest(__instance, 0);
                    }
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clients never trigger the mushroom locally. The host publishes before the original runs,
        /// while m_triggered is still false, so each trigger is published only once.
        /// </summary>
        public static bool AlarmMushroomTriggerPrefix(AlarmMushroom __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null) { return true; }
            if (plugin.IsClient) { return false; }
            if (!__instance.m_triggered) { plugin.PublishAlarmMushroomTriggered(__instance); }
            return true;
        }

        /// <summary>
        /// Same filter as the warp wing trigger: ghost players are dropped, and everything else
        /// runs the original.
        /// </summary>
        public static bool WarpPointTriggerPrefix(SpeculativeRigidbody __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __0 == null)
            {
                return true;
            }
            PlayerController player = __0.GetComponent<PlayerController>();
            return player == null || !IsNetworkGhost(player);
        }

        /// <summary>
        /// Decides whether the host's jail Update runs as normal, or is replaced by a copy that
        /// acts for remote players alone. The original runs unchanged during generation, once
        /// RequiredItems is reached, when a local non-ghost player is in the jail room, or when no
        /// remote player is there.
        /// </summary>
        public static bool BabyDragunJailUpdatePrefix(BabyDragunJailController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null)
            {
                return true;
            }
            if (plugin.IsClient)
            {
                // Jail progress is host-owned.  A client's local copy of this
                // component must not run AttemptSellItem or eat dead NPCs.
                return false;
            }
            // Dungeon generation takes the vanilla path untouched.
            if (Dungeon.IsGenerating)
            {
                return true;
            }
            RoomHandler room = __instance.m_room;
            int eaten = __instance.m_itemsEaten;
            if (room == null || eaten >= __instance.RequiredItems)
            {
                return true;
            }

            // A local non-ghost player in the room lets the original Update handle the jail
            // itself.
            if (GameManager.HasInstance && GameManager.Instance.AllPlayers != null)
            {
                for (int p = 0; p < GameManager.Instance.AllPlayers.Length; p++)
                {
                    PlayerController player = GameManager.Instance.AllPlayers[p];
                    if (player != null && !IsNetworkGhost(player) && player.CurrentRoom == room)
                    {
                        return true;
                    }
                }
            }

            bool remoteInRoom = false;
            // ResolveRemoteRoom maps each remote peer to a room. One match is enough to take over.
            foreach (Peer peer in plugin.remotePlayers.Values)
            {
                if (plugin.ResolveRemoteRoom(peer) == room)
                {
                    remoteInRoom = true;
                    break;
                }
            }
            if (!remoteInRoom)
            {
                return true;
            }

            // Only remote players occupy the room, so the host performs the
            // vanilla sale polling and corpse eating on their behalf.
            int i;
            DebrisObject debris;
            // Every static pickup debris except a GungeonEggItem is offered to AttemptSellItem on
            // every frame this path runs.
            for (i = 0; i < StaticReferenceManager.AllDebris.Count; i++)
            {
                debris = StaticReferenceManager.AllDebris[i];
                if (!debris || !debris.IsPickupObject || !debris.Static)
                {
                    continue;
                }
                PickupObject pickup = debris.GetComponentInChildren<PickupObject>();
                if (pickup && !(pickup is GungeonEggItem))
                {
                    __instance.AttemptSellItem(pickup);
                }
            }

            // Corpse eating only starts when no sale is in progress. It targets NPCs whose name
            // contains ResourcefulRat_Beaten and that are closer than 3 units to the caged dragun.
            if (!__instance.m_currentlySellingAnItem && __instance.CagedBabyDragun != null)
            {
                for (i = 0; i < StaticReferenceManager.AllNpcs.Count; i++)
                {
                    TalkDoerLite npc = StaticReferenceManager.AllNpcs[i];
                    if (!npc || !npc.name.Contains("ResourcefulRat_Beaten") || npc.specRigidbody == null)
                    {
                        continue;
                    }
                    float d = (npc.specRigidbody.UnitCenter - __instance.CagedBabyDragun.WorldCenter).magnitude;
                    if (d < 3f)
                    {
                        // The NPC is removed from the unassigned interactables before the
                        // EatCorpse coroutine starts on the jail.
                        RoomHandler.unassignedInteractableObjects.Remove(npc);
                        __instance.StartCoroutine(__instance.EatCorpse(npc));
                    }
                }
            }

            // Returning false keeps the vanilla Update from repeating this work in the same frame.
            return false;
        }

        /// <summary>
        /// After each host Update, the state is published only when the eaten count rises above the
        /// last published value. For example, with 2 stored and 3 now, it publishes 3 and stores 3.
        /// A first item (1 against a missing entry read as 0) publishes as well.
        /// </summary>
        public static void BabyDragunJailUpdatePostfix(BabyDragunJailController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || __instance == null)
            {
                return;
            }
            int id = __instance.GetInstanceID();
            int eaten = __instance.m_itemsEaten;
            int previous = 0;
            plugin.hostBabyDragunEatenPublished.TryGetValue(id, out previous);
            if (eaten > previous)
            {
                plugin.hostBabyDragunEatenPublished[id] = eaten;
                plugin.PublishBabyDragunJailState(__instance, eaten, false);
            }
        }

        /// <summary>
        /// On host destruction of a completed jail (eaten &gt;= RequiredItems), a final state with
        /// the flag set to true is published.
        /// </summary>
        public static void BabyDragunJailDestroyPrefix(BabyDragunJailController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || __instance == null)
            {
                return;
            }
            int eaten = __instance.m_itemsEaten;
            if (eaten >= __instance.RequiredItems)
            {
                plugin.PublishBabyDragunJailState(__instance, eaten, true);
            }
        }

        /// <summary>
        /// __state records whether the secret room was already open. It is set before any early
        /// return, so the postfix always sees the state from before the call.
        /// </summary>
        public static bool SimpleSecretSwitchInteractPrefix(SimpleSecretRoomTrigger __instance, PlayerController __0, out bool __state)
        {
            __state = __instance != null && __instance.referencedSecretRoom != null && __instance.referencedSecretRoom.IsOpen;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.replayingTrap || __instance == null)
            {
                return true;
            }
            // A null or ghost interactor cannot open the room.
            if (__0 == null || IsNetworkGhost(__0))
            {
                return false;
            }
            if (plugin.IsClient)
            {
                // A client only asks the host to open a closed room. The local original is always
                // skipped.
                if (!__state)
                {
                    plugin.SendEnvironmentTrapRequest(__instance, 0);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Publishes only a closed-to-open transition made by the host's original: __state false
        /// beforehand and IsOpen true now.
        /// </summary>
        public static void SimpleSecretSwitchInteractPostfix(SimpleSecretRoomTrigger __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || plugin.replayingTrap || __state || __instance == null)
            {
                return;
            }
            if (__instance.referencedSecretRoom != null && __instance.referencedSecretRoom.IsOpen)
            {
                plugin.PublishSimpleSecretSwitch(__instance);
            }
        }

        /// <summary>
        /// Handles the projectile-triggered path of the same switch. Colliders without a projectile
        /// run the original, and projectiles found in remoteProjectileIds are ignored everywhere.
        /// </summary>
        public static bool SimpleSecretSwitchTriggerPrefix(SimpleSecretRoomTrigger __instance, SpeculativeRigidbody __0, out bool __state)
        {
            __state = __instance != null && __instance.referencedSecretRoom != null && __instance.referencedSecretRoom.IsOpen;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.replayingTrap || __instance == null)
            {
                return true;
            }
            if (__0 == null || __0.projectile == null)
            {
                return true;
            }
            if (plugin.remoteProjectileIds.ContainsKey(__0.projectile))
            {
                return false;
            }
            if (plugin.IsClient)
            {
                if (!__state)
                {
                    plugin.SendEnvironmentTrapRequest(__instance, 0);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same closed-to-open check as the interact postfix, for switches opened by shooting.
        /// </summary>
        public static void SimpleSecretSwitchTriggerPostfix(SimpleSecretRoomTrigger __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || plugin.replayingTrap || __state || __instance == null)
            {
                return;
            }
            if (__instance.referencedSecretRoom != null && __instance.referencedSecretRoom.IsOpen)
            {
                plugin.PublishSimpleSecretSwitch(__instance);
            }
        }

        private static bool InteractableDoorIsOpen(InteractableDoorController door)
        {
            return door != null && door.m_hasOpened;
        }

        /// <summary>
        /// True only for a door that has not opened yet. If IsValidForUse throws, the door still
        /// counts as openable.
        /// </summary>
        private static bool InteractableDoorCanOpen(InteractableDoorController door)
        {
            if (door == null || door.m_hasOpened)
            {
                return false;
            }
            try { return door.IsValidForUse(); }
            catch (Exception) { }
            return true;
        }

        /// <summary>
        /// Uses the same pattern as the secret switch. __state is the door's opened flag before the
        /// call, and a client sends a request only for a closed door that InteractableDoorCanOpen
        /// accepts.
        /// </summary>
        public static bool InteractableDoorInteractPrefix(InteractableDoorController __instance, PlayerController __0, out bool __state)
        {
            __state = InteractableDoorIsOpen(__instance);
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.replayingTrap || __instance == null)
            {
                return true;
            }
            if (__0 == null || IsNetworkGhost(__0))
            {
                return false;
            }
            if (plugin.IsClient)
            {
                if (!__state && InteractableDoorCanOpen(__instance))
                {
                    plugin.SendEnvironmentTrapRequest(__instance, 0);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Publishes only when the host's interaction turned a closed door into an open one.
        /// </summary>
        public static void InteractableDoorInteractPostfix(InteractableDoorController __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || plugin.replayingTrap || __state || __instance == null)
            {
                return;
            }
            if (InteractableDoorIsOpen(__instance))
            {
                plugin.PublishInteractableDoor(__instance);
            }
        }

        /// <summary>
        /// Also publishes whenever Open leaves the door open on the host, so doors opened other
        /// than by interaction are sent too.
        /// </summary>
        public static void InteractableDoorOpenPostfix(InteractableDoorController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || plugin.replayingTrap || __instance == null)
            {
                return;
            }
            if (InteractableDoorIsOpen(__instance))
            {
                plugin.PublishInteractableDoor(__instance);
            }
        }

        /// <summary>
        /// Acts only for rooms using the ComplexSecret reveal style. The trigger that owns the room
        /// is looked up, and nothing is published if none is found.
        /// </summary>
        public static void ComplexSecretDoorOpenPostfix(SecretRoomManager __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || plugin.replayingTrap || __instance == null || !__instance.IsOpen || __instance.revealStyle != SecretRoomManager.SecretRoomRevealStyle.ComplexSecret)
            {
                return;
            }
            ComplexSecretRoomTrigger trigger = FindComplexSecretTriggerForRoom(__instance);
            if (trigger != null)
            {
                plugin.PublishComplexSecretTrigger(trigger);
            }
        }

        /// <summary>
        /// Remote projectiles and ghost players never enter the portal.
        /// </summary>
        public static bool PortalGunTriggerPrefix(SpeculativeRigidbody __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __0 == null)
            {
                return true;
            }
            if (__0.projectile != null && plugin.remoteProjectileIds.ContainsKey(__0.projectile))
            {
                return false;
            }
            PlayerController player = __0.gameActor as PlayerController;
            if (player != null && IsNetworkGhost(player))
            {
                return false;
            }
            if (plugin.IsClient && __0.gameActor is AIActor)
            {
                // Portal warps change host AI state.  Remote enemies already
                // exist on the client, so preserve the controller/animation
                // component without emitting the warp VFX or moving the enemy.
                return false;
            }
            return true;
        }

        /// <summary>
        /// The colliding body arrives as the third patched argument, __2. Ghost players do not
        /// slide, and all other bodies run the original.
        /// </summary>
        public static bool SlideSurfaceCollisionPrefix(SpeculativeRigidbody __2)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __2 == null)
            {
                return true;
            }
            PlayerController player = __2.GetComponent<PlayerController>();
            return player == null || !IsNetworkGhost(player);
        }

        /// <summary>
        /// Swaps the global Unity random state for a deterministic seed around the regenerate call,
        /// and always saves the old state first. The seed comes from the first nonzero value among
        /// the floor descriptor seed, sessionSeedCache and sessionEpoch, together with the bridge's
        /// integer position and its stored generation (0 if none). Peers using the same values get
        /// the same random sequence.
        /// </summary>
        public static void InvisibleBridgeRegeneratePrefix(InvisibleBridgeMaker __instance, out UnityEngine.Random.State __state)
        {
            __state = UnityEngine.Random.state;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null)
            {
                return;
            }
            int id = EnvironmentId(6, __instance);
            int generation = 0;
            if (id > 0)
            {
                plugin.invisibleBridgeGeneration.TryGetValue(id, out generation);
            }
            int floorSeed = plugin.currentFloorDescriptor != null && plugin.currentFloorDescriptor.seed != 0 ? plugin.currentFloorDescriptor.seed : plugin.sessionSeedCache != 0 ? plugin.sessionSeedCache : (int)plugin.sessionEpoch;
            IntVector2 pos = __instance.transform.position.IntXY();
            UnityEngine.Random.InitState(ComputeInvisibleBridgeSeed(floorSeed, pos.x, pos.y, generation));
        }

        /// <summary>
        /// Restores the random state saved by the prefix, so later game randomness is not shifted
        /// by the seeded bridge.
        /// </summary>
        public static void InvisibleBridgeRegeneratePostfix(UnityEngine.Random.State __state)
        {
            UnityEngine.Random.state = __state;
        }

        /// <summary>
        /// Only a non-ghost player standing in the bridge's own room reacts. Clients send a request
        /// throttled to one per 0.5 unscaled seconds per bridge. The host advances the bridge
        /// through AdvanceHostInvisibleBridge, and the original is skipped on both sides.
        /// </summary>
        public static bool InvisibleBridgeDamagedPrefix(InvisibleBridgeMaker __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null || __0 == null)
            {
                return true;
            }
            if (IsNetworkGhost(__0) || __0.CurrentRoom != __instance.GetAbsoluteParentRoom())
            {
                return false;
            }
            if (plugin.IsClient)
            {
                int id = __instance.GetInstanceID();
                float lastRequestAt;
                float now = Time.unscaledTime;
                if (!plugin.invisibleBridgeRequestAt.TryGetValue(id, out lastRequestAt) || now - lastRequestAt >= 0.5f)
                {
                    plugin.invisibleBridgeRequestAt[id] = now;
                    plugin.SendEnvironmentTrapRequest(__instance, 0);
                }
                return false;
            }
            plugin.AdvanceHostInvisibleBridge(__instance);
            return false;
        }

        /// <summary>
        /// Clients never activate trap enemies. Outside a session, or on the host, the original
        /// runs.
        /// </summary>
        public static bool TrapEnemyActivatePrefix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin == null || !plugin.sessionStarted || !plugin.IsClient;
        }

        /// <summary>
        /// Clients skip the update entirely. The host also skips it while the trap is active and
        /// any remote peer resolves to the trap's parent room.
        /// </summary>
        public static bool TrapEnemyUpdatePrefix(TrapEnemyConfigurator __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null)
            {
                return true;
            }
            if (plugin.IsClient)
            {
                return false;
            }
            if (__instance.m_isActive)
            {
                RoomHandler room = __instance.m_parentRoom;
                if (room != null)
                {
                    foreach (Peer peer in plugin.remotePlayers.Values)
                    {
                        if (plugin.ResolveRemoteRoom(peer) == room)
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        public static bool GungeonEggTriggerPrefix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin == null || !plugin.sessionStarted || !plugin.IsClient;
        }

        /// <summary>
        /// Uses the same before-and-after pattern: __state is m_isBroken before the call, and
        /// clients never hatch the egg locally.
        /// </summary>
        public static bool GungeonEggHatchPrefix(GungeonEggItem __instance, out bool __state)
        {
            __state = __instance != null && __instance.m_isBroken;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.replayingTrap || __instance == null)
            {
                return true;
            }
            return !plugin.IsClient;
        }

        /// <summary>
        /// Publishes when the host's hatch call broke an egg that was not broken before.
        /// </summary>
        public static void GungeonEggHatchPostfix(GungeonEggItem __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || plugin.replayingTrap || __state || __instance == null)
            {
                return;
            }
            if (__instance.m_isBroken)
            {
                plugin.PublishGungeonEggHatched(__instance);
            }
        }

        /// <summary>
        /// Here __state is true when the door was not yet crushing. On a client, a non-player, a
        /// ghost or a door already crushing skips the original. Otherwise the client sends a
        /// request and still lets the original run.
        /// </summary>
        public static bool CrushDoorTriggerPrefix(ForgeCrushDoorController __instance, SpeculativeRigidbody __0, out bool __state)
        {
            __state = __instance != null && !__instance.m_isCrushing;
            EtgMultiplayerPlugin plugin = Instance;
            if (__instance == null || plugin == null || !plugin.sessionStarted || plugin.replayingTrap)
            {
                return true;
            }
            if (plugin.IsClient)
            {
                PlayerController player = __0 != null ? (__0.gameActor as PlayerController) : null;
                if (player == null || IsNetworkGhost(player) || !__state)
                {
                    return false;
                }
                plugin.SendEnvironmentTrapRequest(__instance, 0);
                return true;
            }
            return true;
        }

        /// <summary>
        /// Publishes only when the host's original moved the door from idle into crushing.
        /// </summary>
        public static void CrushDoorTriggerPostfix(ForgeCrushDoorController __instance, bool __state)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted || plugin.replayingTrap) { return; }
            if (__instance == null || !__state) { return; }
            if (__instance.m_isCrushing)
            {
                plugin.PublishTrapTriggered(__instance);
            }
        }

        // On clients the crush door's "impact" animation event is handled here:
        // the screen only shakes when the local player shares the door's room.
        public static bool CrushDoorImpactPrefix(ForgeCrushDoorController __instance, tk2dSpriteAnimationClip __1, int __2)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient)
            {
                return true;
            }
            // Out-of-range frames and frames whose event is not impact skip the original too, so a
            // client does nothing else for those events.
            if (__instance == null || __1 == null || __2 < 0 || __2 >= __1.frames.Length ||
                __1.frames[__2].eventInfo != "impact")
            {
                return false;
            }

            PlayerController primary = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (__instance.DoScreenShake && primary != null &&
                primary.CurrentRoom == __instance.GetAbsoluteParentRoom() &&
                GameManager.Instance.MainCameraController != null &&
                __instance.specRigidbody != null)
            {
                GameManager.Instance.MainCameraController.DoScreenShake(__instance.ScreenShake, __instance.specRigidbody.UnitCenter);
            }

            // Only local, non-ghost players caught by the door take the
            // impact damage and knockback.
            if (__instance.specRigidbody != null)
            {
                // Collider index 1 is enabled when it exists, then the body is reinitialized so
                // that the overlap query uses the updated colliders.
                if (__instance.specRigidbody.PixelColliders != null && __instance.specRigidbody.PixelColliders.Count > 1)
                {
                    __instance.specRigidbody.PixelColliders[1].Enabled = true;
                }
                __instance.specRigidbody.Reinitialize();
                if (PhysicsEngine.HasInstance)
                {
                    List<SpeculativeRigidbody> results =
                        PhysicsEngine.Instance.GetOverlappingRigidbodies(__instance.specRigidbody);
                    for (int i = 0; i < results.Count; i++)
                    {
                        SpeculativeRigidbody result = results[i];
                        if (result == null)
                        {
                            continue;
                        }
                        PlayerController player = result.gameActor as PlayerController;
                        if (player != null && !IsNetworkGhost(player))
                        {
                            // The hit pushes away from the door's centre: 0.5 damage labelled with
                            // the #TRAP enemy string, plus knockback at KnockbackForcePlayers.
                            Vector2 away = result.UnitCenter - __instance.specRigidbody.UnitCenter;
                            if (result.healthHaver != null)
                            {
                                result.healthHaver.ApplyDamage(
                                    0.5f, away, StringTableManager.GetEnemiesString("#TRAP"), CoreDamageTypes.None,
                                    DamageCategory.Normal, false, null, false);
                            }
                            if (result.knockbackDoer != null)
                            {
                                result.knockbackDoer.ApplyKnockback(
                                    away, __instance.KnockbackForcePlayers, false);
                            }
                        }
                    }
                    // After damage is applied, the overlapping bodies are registered as ghost
                    // collision exceptions against the door.
                    PhysicsEngine.Instance.RegisterOverlappingGhostCollisionExceptions(
                        __instance.specRigidbody, null, false);
                }
            }
            return false;
        }

        /// <summary>
        /// Resolution order: null or NPC personal reward gives 0. Kind 1 next tries a kickable id,
        /// and kind 4 always goes through TableId. Kinds 1, 2, 3, 5 and 24 then try a frozen id.
        /// Anything left gets a fresh hash.
        /// </summary>
        private static int EnvironmentId(byte kind, Component component)
        {
            if (component == null || component.transform == null)
            {
                return 0;
            }
            if (IsNpcPersonalReward(component))
            {
                return 0;
            }
            if (kind == 1)
            {
                int kickableId = KickableEnvironmentId(component);
                if (kickableId > 0)
                {
                    return kickableId;
                }
            }
            if (kind == 4)
            {
                return TableId(component as FlippableCover);
            }
            if (kind == 1 || kind == 2 || kind == 3 || kind == 5 || kind == 24)
            {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin != null)
                {
                    int frozenId = plugin.FrozenEnvironmentIdOf(kind, component);
                    if (frozenId > 0)
                    {
                        return frozenId;
                    }
                }
            }
            return ComputeEnvironmentId(kind, component);
        }

        /// <summary>
        /// A hit requires the cached kind to match and the id to be positive. A miss returns 0, so
        /// callers fall through to the next source.
        /// </summary>
        private int FrozenEnvironmentIdOf(byte kind, Component component)
        {
            if (component == null || component.transform == null)
            {
                return 0;
            }
            FrozenEnvironmentId frozen;
            if (environmentFrozenIdByInstance.TryGetValue(component.GetInstanceID(), out frozen) && frozen != null && frozen.kind == kind && frozen.id > 0)
            {
                environmentFrozenIdHits++;
                return frozen.id;
            }
            return 0;
        }

        private bool IsReplicaOrConvertedPedestal(RewardPedestal pedestal)
        {
            if (pedestal == null)
            {
                return false;
            }
            if (convertedBossPedestals.Contains(pedestal.GetInstanceID()))
            {
                return true;
            }
            for (int i = 0; i < replicaPedestals.Count; i++)
            {
                if (ReferenceEquals(replicaPedestals[i], pedestal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The first freeze of an instance wins, and later calls keep that id even if the object
        /// moves. Reaching 8192 entries clears the whole cache before the new entry is added.
        /// </summary>
        private void FreezeEnvironmentId(byte kind, Component component)
        {
            if (component == null || component.transform == null)
            {
                return;
            }
            if (IsNpcPersonalReward(component))
            {
                return;
            }
            if (kind == 24 && IsReplicaOrConvertedPedestal(component as RewardPedestal))
            {
                return;
            }
            int instanceId = component.GetInstanceID();
            if (environmentFrozenIdByInstance.ContainsKey(instanceId))
            {
                return;
            }
            if (environmentFrozenIdByInstance.Count >= 8192)
            {
                environmentFrozenIdByInstance.Clear();
                environmentFrozenIdOverflows++;
            }
            FrozenEnvironmentId frozen = new FrozenEnvironmentId();
            frozen.kind = kind;
            frozen.id = ComputeEnvironmentId(kind, component);
            environmentFrozenIdByInstance[instanceId] = frozen;
        }

        /// <summary>
        /// Removes only entries of the given kind, and only those whose instance ID is absent from
        /// environmentFrozenIdLiveScratch. Entries of other kinds stay.
        /// </summary>
        private void PruneFrozenEnvironmentIds(byte kind)
        {
            environmentFrozenIdKeyScratch.Clear();
            foreach (KeyValuePair<int, FrozenEnvironmentId> entry in environmentFrozenIdByInstance)
            {
                if (entry.Value != null && entry.Value.kind == kind && !environmentFrozenIdLiveScratch.Contains(entry.Key))
                {
                    environmentFrozenIdKeyScratch.Add(entry.Key);
                }
            }
            for (int i = 0; i < environmentFrozenIdKeyScratch.Count; i++)
            {
                environmentFrozenIdByInstance.Remove(environmentFrozenIdKeyScratch[i]);
                environmentFrozenIdPruned++;
            }
        }

        /// <summary>
        /// 32-bit FNV-1a over kind, room base x and y, and the position rounded after scaling.
        /// Kinds 1–3 use a scale of 16, and the rest use 2. For example, x = 10.53 gives 168 for
        /// kind 2 but 21 for kind 5. Objects outside any room use a room base of (0, 0).
        /// </summary>
        private static int ComputeEnvironmentId(byte kind, Component component)
        {
            if (component == null || component.transform == null)
            {
                return 0;
            }
            RoomHandler room = component.transform.position.GetAbsoluteRoom();
            IntVector2 roomBase = room != null ? room.area.basePosition : IntVector2.Zero;
            float scale = kind >= 1 && kind <= 3 ? 16f : 2f;
            int x = Mathf.RoundToInt(component.transform.position.x * scale);
            int y = Mathf.RoundToInt(component.transform.position.y * scale);
            uint hash = 2166136261u;
            hash = (hash ^ kind) * 16777619u;
            hash = (hash ^ (uint)roomBase.x) * 16777619u;
            hash = (hash ^ (uint)roomBase.y) * 16777619u;
            hash = (hash ^ (uint)x) * 16777619u;
            hash = (hash ^ (uint)y) * 16777619u;
            // Clearing the sign bit keeps ids non-negative, so callers can treat 0 as no id.
            return (int)hash & int.MaxValue;
        }

        /// <summary>
        /// Returns the cached id for a known cover. Otherwise it hashes the cover and caches only a
        /// positive result. Without a plugin instance it hashes on every call.
        /// </summary>
        private static int TableId(FlippableCover cover)
        {
            if (cover == null)
            {
                return 0;
            }
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
            {
                return ComputeEnvironmentId(4, cover);
            }
            int instanceId = cover.GetInstanceID();
            int id;
            if (plugin.environmentTableIdByInstance.TryGetValue(instanceId, out id))
            {
                return id;
            }
            id = ComputeEnvironmentId(4, cover);
            if (id > 0)
            {
                plugin.environmentTableIdByInstance[instanceId] = id;
            }
            return id;
        }

        /// <summary>
        /// True for directions 0, 2, 4 and 6, and false for every other value.
        /// </summary>
        private static bool IsEnvironmentDirection(byte direction)
        {
            switch (direction)
            {
                case 0:
                case 2:
                case 4:
                    return true;
            }
            return direction == 6;
        }
    }
}
