/*
 * Runs room-scoped challenge modes for a networked session: the host creates one private
 * ChallengeManager per occupied room, copied from the game's global ChallengeManager, and the
 * group records for them sit in challengeRoomGroups and challengeManagerBindings. Each frame
 * TickNetworkChallengeRooms decides which groups continue, stop or start, based on where local and
 * remote players are. Each group also turns on or off locally depending on whether the primary
 * player stands in its room. The static prefixes keep the game's own ChallengeManager and
 * ChallengeModifier logic away from these groups. The host broadcasts group snapshots, and clients
 * send a short room and gun-count report at a fixed interval.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using Pathfinding;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// challengeGeneration tags each new group; the two sequence counters are pre-incremented
        /// before each snapshot broadcast and each client report, so the first value sent is 1
        /// after a reset.
        /// </summary>
        uint challengeGeneration, challengeSnapshotSequence, challengeOwnerSequence;
        /// <summary>
        /// Countdown timers in seconds; the host uses the snapshot timer and the client uses the
        /// profile timer. Setting either to zero makes the next tick send at once.
        /// </summary>
        float challengeSnapshotTimer, challengeProfileTimer;
        /// <summary>
        /// Lets the host notice a floor change and reset its snapshot state.
        /// </summary>
        Dungeon challengeSnapshotDungeon;
        /// <summary>
        /// On the host, this becomes true once a challenge mode is seen and is reset only on a
        /// dungeon change. Until then, snapshots keep going every two seconds even after the mode
        /// ends.
        /// </summary>
        bool challengeSnapshotWasActive;
        uint challengeWorldEventSequence;
        /// <summary>
        /// Client-side room reported in each profile packet. It is dropped once that room has no
        /// room-clear enemies left.
        /// </summary>
        RoomHandler localNpcGunslingTarget;
        /// <summary>
        /// Scratch copy of the groups for one host tick, because stopping a group removes it from
        /// challengeRoomGroups and a Dictionary cannot change while it is being enumerated.
        /// </summary>
        readonly List<ChallengeRoomGroup> challengeGroupTick = new List<ChallengeRoomGroup>();
        /// <summary>
        /// Last reported profile per remote slot. A remote player only counts as a room occupant
        /// once an entry exists here.
        /// </summary>
        readonly Dictionary<int, ChallengeParticipant> challengeOwnerProfiles = new Dictionary<int, ChallengeParticipant>();
        readonly Dictionary<int, uint> challengeWaveSequences = new Dictionary<int, uint>();

        /// <summary>
        /// The caller must check that the room has no group yet, because Dictionary.Add throws on a
        /// duplicate room key. The template's configuration is copied field by field so that the
        /// new manager behaves like the global one but stays bound to this room.
        /// </summary>
        ChallengeRoomGroup CreateRoomChallengeGroup(RoomHandler room, ChallengeManager template, uint generation)
        {
            GameObject owner = new GameObject("EtgmChallengeRoom_" + NetworkRoomKey(room.area.basePosition));
            ChallengeManager manager = owner.AddComponent<ChallengeManager>();
            manager.ChallengeMode = template.ChallengeMode;
            manager.GunslingTargetRoom = template.GunslingTargetRoom;
            manager.FloorData = template.FloorData;
            manager.PossibleChallenges = template.PossibleChallenges;
            manager.BossChallenges = template.BossChallenges;
            manager.ChallengeBurstClip = template.ChallengeBurstClip;
            manager.ChallengeInSFX = template.ChallengeInSFX;
            ChallengeRoomGroup group = new ChallengeRoomGroup
            {
                Room = room, Manager = manager, Generation = generation, StartedAt = Time.realtimeSinceStartup
            };
            // Registered both by room key, for lookups by room, and by manager, for the prefixes
            // that only receive the ChallengeManager instance.
            challengeRoomGroups.Add(NetworkRoomKey(room.area.basePosition), group);
            challengeManagerBindings.Add(manager, group);
            return group;
        }

        /// <summary>
        /// With keepManager true, the group stays registered and is flagged ForceStopped, so the
        /// host tick leaves it alone and snapshots omit it. With false, it is unregistered and its
        /// manager object is destroyed.
        /// </summary>
        void StopRoomChallengeGroup(ChallengeRoomGroup group, bool keepManager)
        {
            // Deactivating locally first stops owner-room challenges, releases consumer state and
            // shatters the icons before the modifiers are destroyed below.
            SetLocalRoomChallenge(group, false);
            group.Manager.StopAllCoroutines();
            foreach (ChallengeBinding state in group.Bindings)
            {
                StopBoundRoomChallenge(state);
                // When AccessTools finds no OnDestroy on the modifier type, the binding is removed
                // here. Otherwise the OnDestroy branch of RoomChallengeModifierCallPrefix drops it
                // when the object is destroyed.
                if (AccessTools.Method(state.Modifier.GetType(), "OnDestroy") == null)
                {
                    challengeModifierBindings.Remove(state.Modifier);
                }
                Destroy(state.Modifier.gameObject);
            }
            group.Bindings.Clear();
            StopRoomChallengePlaceables(group);
            ClearCircleBurstChallenge(group);
            group.Manager.ActiveChallenges.Clear();
            group.OwnerEvents.Clear();
            group.ForceStopped = keepManager;
            if (!keepManager)
            {
                challengeRoomGroups.Remove(NetworkRoomKey(group.Room.area.basePosition));
                // The manager entry in challengeManagerBindings is left here;
                // RoomChallengeManagerDestroyPrefix removes it and skips the game's own teardown.
                Destroy(group.Manager.gameObject);
            }
            // Forces a snapshot on the next host tick so that peers learn of the stop.
            challengeSnapshotTimer = 0f;
        }

        void SetLocalRoomChallenge(ChallengeRoomGroup group, bool active)
        {
            // Returns early when the state is unchanged, so the tick can call this every frame
            // without restarting coroutines or re-collecting subscribers.
            if (group.LocalActive == active) return;
            if (!active)
            {
                ReleaseRoomChallengeConsumerLocalState(group);
                if (group.Announcement != null) group.Manager.StopCoroutine(group.Announcement);
                group.Announcement = null;
                foreach (ChallengeBinding state in group.Bindings)
                {
                    if (OwnerRoomChallenge(state.Modifier))
                    {
                        StopBoundRoomChallenge(state);
                    }
                    // On the host, Boo modifiers stay enabled after local deactivation, because
                    // their Update must keep running for the remote players in the room.
                    if (!IsClient && state.Modifier is BooRoomChallengeModifier)
                    {
                        state.Modifier.enabled = true;
                    }
                    state.Modifier.ShatterIcon(group.Manager.ChallengeBurstClip);
                    state.Modifier.IconLabel = null;
                    state.Modifier.IconSprite = null;
                    state.Modifier.IconShattered = false;
                }
                group.LocalActive = false;
                group.Subscribers = new PlayerController[0];
                return;
            }
            var subscribers = new List<PlayerController>();
            foreach (PlayerController player in GameManager.Instance.AllPlayers)
            {
                // Subscribers are only living local players whose current room is this group's
                // room; remote participants are kept separately in Participants.
                if (IsLivingLocalRoomOccupant(player) && player.CurrentRoom == group.Room) subscribers.Add(player);
            }
            group.Subscribers = subscribers.ToArray();
            // LocalActive must be true before the announcement coroutine starts, because
            // RoomChallengeAnnouncementPrefix replaces the announcement with an empty enumerator
            // for inactive groups.
            group.LocalActive = true;
            foreach (ChallengeBinding state in group.Bindings)
            {
                if (OwnerRoomChallenge(state.Modifier))
                {
                    StartBoundRoomChallenge(state);
                }
            }
            // HandleNewChallengeAnnouncements is invoked by reflection on the group's manager. Its
            // coroutine handle is stored so that deactivation can stop it.
            group.Announcement = group.Manager.StartCoroutine((IEnumerator)AccessTools.Method(typeof(ChallengeManager),
                "HandleNewChallengeAnnouncements").Invoke(group.Manager, null));
        }

        /// <summary>
        /// Entry point each frame. It returns early before any work when no mode is captured, no
        /// group exists and there is nothing left to report.
        /// </summary>
        void TickNetworkChallengeRooms(float dt)
        {
            if (!sessionStarted) return;
            int captureMode = CaptureRecoveryChallengeMode();
            if (captureMode == 0 && challengeRoomGroups.Count == 0)
            {
                // A client keeps ticking while it still has a gunsling target to report; the host
                // keeps ticking while snapshots are due after a mode was active.
                if (IsClient ? localNpcGunslingTarget == null : !challengeSnapshotWasActive) return;
            }
            if (!CanCreateEnemyDummies()) return;
            // The finally block returns every per-room occupant list to the challengeOccupantLists
            // pool and empties the scratch collections, even if the tick throws.
            try { TickActiveNetworkChallengeRooms(dt, captureMode); }
            finally
            {
                challengeGroupTick.Clear();
                foreach (List<ChallengeParticipant> occupiedRoom in challengeOccupied.Values)
                {
                    occupiedRoom.Clear();
                    challengeOccupantLists.Push(occupiedRoom);
                }
                challengeOccupied.Clear();
            }
        }

        void TickActiveNetworkChallengeRooms(float dt, int mode)
        {
            GameManager game = GameManager.Instance;
            // A mode of zero means no challenge is running, so template is null. On the host that
            // stops every group below.
            ChallengeManager template = mode == 0 ? null : ChallengeManager.Instance;
            // On the host, a temporary gunsling mode ends by destroying the global manager once
            // its target room has no room-clear enemies. RoomChallengeManagerDestroyPrefix then
            // clears all network rooms.
            if (!IsClient && template != null && template.ChallengeMode == ChallengeModeType.GunslingKingTemporary
                && template.GunslingTargetRoom != null
                && !template.GunslingTargetRoom.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear))
            {
                Destroy(template.gameObject);
                template = null;
            }
            // Clients only mirror local activation. The first pass deactivates rooms the primary
            // player has left, so an old room is torn down before the entered room activates,
            // whatever the dictionary order.
            if (IsClient)
            {
                foreach (ChallengeRoomGroup group in challengeRoomGroups.Values)
                {
                    if (group.LocalActive)
                    {
                        bool keep = IsLivingLocalRoomOccupant(game.PrimaryPlayer)
                            && game.PrimaryPlayer.CurrentRoom == group.Room;
                        if (!keep) SetLocalRoomChallenge(group, false);
                    }
                }
                foreach (ChallengeRoomGroup group in challengeRoomGroups.Values)
                {
                    SetLocalRoomChallenge(group, IsLivingLocalRoomOccupant(game.PrimaryPlayer)
                        && game.PrimaryPlayer.CurrentRoom == group.Room);
                }
            }
            else if (template != null || challengeRoomGroups.Count != 0)
            {
                // Host path: occupants are gathered per room. Local players use mySlot, and remote
                // players use their resolved room, target body and last reported profile.
                var byRoom = challengeOccupied;
                foreach (PlayerController player in game.AllPlayers)
                {
                    if (IsLivingLocalRoomOccupant(player) && player.CurrentRoom != null)
                    {
                        AddChallengeOccupant(player.CurrentRoom, new ChallengeParticipant { Slot = mySlot, Player = player, Body = player.specRigidbody });
                    }
                }
                foreach (KeyValuePair<int, Peer> member in remotePlayers)
                {
                    RoomHandler room = ResolveRemoteRoom(member.Value);
                    SpeculativeRigidbody body;
                    ChallengeParticipant profile;
                    if (room != null && remoteTargetBodies.TryGetValue(member.Key, out body)
                        && challengeOwnerProfiles.TryGetValue(member.Key, out profile))
                    {
                        AddChallengeOccupant(room, new ChallengeParticipant
                        {
                            Slot = member.Key, Peer = member.Value, Body = body,
                            ReportedGunCount = profile.ReportedGunCount,
                            ReportedEntryAge = profile.ReportedEntryAge, ReportedAt = profile.ReportedAt
                        });
                    }
                }
                foreach (ChallengeRoomGroup group in challengeRoomGroups.Values) challengeGroupTick.Add(group);
                foreach (ChallengeRoomGroup group in challengeGroupTick)
                {
                    if (template == null)
                    {
                        StopRoomChallengeGroup(group, false);
                        continue;
                    }
                    // A group continues only while the mode is unchanged, the room is occupied and
                    // still has room-clear enemies, the game is outside End Times and the
                    // tutorial, and, for temporary gunsling, the room is the target or no target
                    // is set.
                    bool continuing = template != null
                        && template.ChallengeMode == group.Manager.ChallengeMode
                        && byRoom.TryGetValue(group.Room, out List<ChallengeParticipant> members)
                        && group.Room.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear)
                        && game.CurrentLevelOverrideState != GameManager.LevelOverrideState.END_TIMES
                        && !game.InTutorial
                        && (template.ChallengeMode != ChallengeModeType.GunslingKingTemporary
                            || template.GunslingTargetRoom == null
                            || template.GunslingTargetRoom == group.Room);
                    if (!continuing)
                    {
                        // Force-stopped groups are not torn down here; they stay until the game's
                        // combat-entry or destroy handling removes them.
                        if (!group.ForceStopped) StopRoomChallengeGroup(group, false);
                    }
                    else
                    {
                        group.Participants.Clear();
                        foreach (ChallengeParticipant member in byRoom[group.Room]) group.Participants.Add(member);
                        // Binding cooldowns count down by BraveTime.DeltaTime, not by the dt
                        // passed in.
                        foreach (ChallengeBinding state in group.Bindings) state.BlobCooldown -= BraveTime.DeltaTime;
                    }
                }
                bool suppressStart = template != null && template.SuppressChallengeStart;
                if (template != null && !suppressStart && game.CurrentLevelOverrideState != GameManager.LevelOverrideState.END_TIMES && !game.InTutorial)
                {
                    foreach (KeyValuePair<RoomHandler, List<ChallengeParticipant>> occupant in byRoom)
                    {
                        // A new group starts only for an occupied room without a group that still
                        // has room-clear enemies and is not held by BossAssemblyHolding.
                        if (!challengeRoomGroups.ContainsKey(NetworkRoomKey(occupant.Key.area.basePosition)) && occupant.Key.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear) && !BossAssemblyHolding(occupant.Key))
                        {
                            if (template.ChallengeMode == ChallengeModeType.GunslingKingTemporary && template.GunslingTargetRoom != null && template.GunslingTargetRoom != occupant.Key) continue;
                            ChallengeRoomGroup group = CreateRoomChallengeGroup(occupant.Key, template, ++challengeGeneration);
                            foreach (ChallengeParticipant member in occupant.Value) group.Participants.Add(member);
                            // The challenge count defaults to 1 when no floor entry matches and
                            // the tileset is not one of the four listed.
                            int count = 1;
                            GlobalDungeonData.ValidTilesets tileset = game.Dungeon.tileIndices.tilesetId;
                            ChallengeFloorData data = null;
                            foreach (ChallengeFloorData candidate in template.FloorData)
                            {
                                if (candidate.floorID == tileset) { data = candidate; break; }
                            }
                            // Unity's integer Random.Range excludes the maximum, hence the +1. For
                            // example, minChallenges 1 and maxChallenges 3 picks 1, 2 or 3.
                            if (data != null) count = UnityEngine.Random.Range(data.minChallenges, data.maxChallenges + 1);
                            else switch (tileset)
                            {
                                case GlobalDungeonData.ValidTilesets.GUNGEON: count = 2; break;
                                case GlobalDungeonData.ValidTilesets.MINEGEON: count = 3; break;
                                case GlobalDungeonData.ValidTilesets.CATACOMBGEON: count = 4; break;
                                case GlobalDungeonData.ValidTilesets.FORGEGEON: count = 5; break;
                            }
                            // The private TriggerNewChallenges is invoked by reflection on the
                            // group's own manager, not on the template.
                            AccessTools.Method(typeof(ChallengeManager), "TriggerNewChallenges").Invoke(group.Manager, new object[] { count });
                            // Challenges that are not owner-room are started at once for the whole
                            // room. Owner-room ones wait for SetLocalRoomChallenge, except Boo
                            // modifiers, which are only enabled here.
                            foreach (ChallengeBinding state in group.Bindings)
                            {
                                if (!OwnerRoomChallenge(state.Modifier))
                                {
                                    StartBoundRoomChallenge(state);
                                }
                                else if (state.Modifier is BooRoomChallengeModifier)
                                {
                                    state.Modifier.enabled = true;
                                }
                            }
                            challengeSnapshotTimer = 0f;
                        }
                    }
                }
                // Same two-pass local activation as on the client. Force-stopped groups are not
                // reactivated.
                foreach (ChallengeRoomGroup group in challengeRoomGroups.Values)
                {
                    if (group.LocalActive)
                    {
                        bool keep = IsLivingLocalRoomOccupant(game.PrimaryPlayer)
                            && game.PrimaryPlayer.CurrentRoom == group.Room;
                        if (!keep) SetLocalRoomChallenge(group, false);
                    }
                }
                foreach (ChallengeRoomGroup group in challengeRoomGroups.Values)
                    if (!group.ForceStopped) SetLocalRoomChallenge(group, IsLivingLocalRoomOccupant(game.PrimaryPlayer) && game.PrimaryPlayer.CurrentRoom == group.Room);
            }
            if (!IsClient)
            {
                // A new floor discards the active flag and forces a prompt check, so snapshots
                // from the previous floor do not carry over.
                if (challengeSnapshotDungeon != game.Dungeon)
                {
                    challengeSnapshotDungeon = game.Dungeon;
                    challengeSnapshotWasActive = false;
                    challengeSnapshotTimer = 0f;
                }
                if (mode != 0)
                {
                    challengeSnapshotWasActive = true;
                    // While a mode runs, the timer is capped at 0.25 seconds. For example, a
                    // pending 2-second wait drops to 0.25 when a challenge begins.
                    challengeSnapshotTimer = Math.Min(challengeSnapshotTimer, 0.25f);
                }
                if (!challengeSnapshotWasActive) return;
                challengeSnapshotTimer -= dt;
                if (challengeSnapshotTimer <= 0f)
                {
                    // With a mode active, snapshots go every 0.25 seconds; after it ends, every 2
                    // seconds.
                    challengeSnapshotTimer = mode == 0 ? 2f : 0.25f;
                    BroadcastRoomChallengeSnapshot();
                }
            }
            else
            {
                // The client resets its timer when idle, so the first report after a challenge
                // begins is sent on the next tick.
                if (mode == 0 && challengeRoomGroups.Count == 0 && localNpcGunslingTarget == null) { challengeProfileTimer = 0f; return; }
                challengeProfileTimer -= dt;
                if (challengeProfileTimer <= 0f)
                {
                    challengeProfileTimer = 0.1f;
                    PlayerController player = game.PrimaryPlayer;
                    // The target is dropped once cleared, so later reports carry 0 for it.
                    if (localNpcGunslingTarget != null && !localNpcGunslingTarget.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear)) localNpcGunslingTarget = null;
                    // The report carries the current room key, gun count, seconds since entering
                    // the room and the gunsling target key, or 0 if none. The host keeps these in
                    // challengeOwnerProfiles.
                    if (player.CurrentRoom != null)
                        SendWorldPacket(ChallengeRoomWire.WriteEvent(1, NetworkRoomKey(player.CurrentRoom.area.basePosition), 0, ++challengeOwnerSequence,
                            (ushort)player.inventory.AllGuns.Count, Time.realtimeSinceStartup - player.RealtimeEnteredCurrentRoom, 0f,
                            localNpcGunslingTarget == null ? 0 : NetworkRoomKey(localNpcGunslingTarget.area.basePosition)), manualPeer);
                }
            }
        }

        void ClearNetworkChallengeRooms()
        {
            ClearNetworkAdrenaline();
            // Iterates over a copy because StopRoomChallengeGroup removes entries from
            // challengeRoomGroups.
            foreach (ChallengeRoomGroup group in new List<ChallengeRoomGroup>(challengeRoomGroups.Values))
                StopRoomChallengeGroup(group, false);
            ClearAllCircleBurstChallenge();
            ClearChallengeFriendlyFire();
            challengeOwnerProfiles.Clear();
            challengeBossRooms.Clear();
            challengeWaveSequences.Clear();
            challengeWorldEventSequence = 0;
            challengeOwnerSequence = 0;
            challengeSnapshotTimer = challengeProfileTimer = 0;
        }

        /// <summary>
        /// Following Harmony's prefix convention, returning false skips the original. For bound
        /// managers, Start becomes an empty enumerator, so the game's setup never runs for them.
        /// </summary>
        public static bool RoomChallengeManagerStartPrefix(ChallengeManager __instance, ref IEnumerator __result)
        {
            if (Instance == null || !Instance.challengeManagerBindings.ContainsKey(__instance)) return true;
            __result = new object[0].GetEnumerator();
            return false;
        }

        /// <summary>
        /// The game's own ChallengeManager Update runs only outside a session.
        /// </summary>
        public static bool RoomChallengeManagerUpdatePrefix()
        {
            return Instance == null || !Instance.sessionStarted;
        }

        /// <summary>
        /// During a session, entering combat never runs the original. A bound manager's group is
        /// fully stopped; ForceStopped is cleared first so that the group is unregistered and
        /// destroyed, not kept.
        /// </summary>
        public static bool RoomChallengeEnteredCombatPrefix(ChallengeManager __instance)
        {
            if (Instance == null || !Instance.sessionStarted) return true;
            ChallengeRoomGroup group;
            if (Instance.challengeManagerBindings.TryGetValue(__instance, out group))
            {
                group.ForceStopped = false;
                Instance.StopRoomChallengeGroup(group, false);
            }
            Instance.challengeSnapshotTimer = 0f;
            return false;
        }

        /// <summary>
        /// Cleanup runs only without a plugin instance, or outside a session for managers that are
        /// not bound.
        /// </summary>
        public static bool RoomChallengeCleanupPrefix(ChallengeManager __instance)
        {
            return Instance == null || (!Instance.sessionStarted && !Instance.challengeManagerBindings.ContainsKey(__instance));
        }

        public static bool RoomChallengeManagerDestroyPrefix(ChallengeManager __instance)
        {
            if (Instance == null) return true;
            // Destroying a bound manager just drops its binding and skips the game's teardown.
            // Destroying any other manager during a session, such as the global template, clears
            // every network room.
            if (Instance.challengeManagerBindings.Remove(__instance)) return false;
            if (Instance.sessionStarted) Instance.ClearNetworkChallengeRooms();
            return true;
        }

        /// <summary>
        /// During a session, a force stop never reaches the original. It keeps the manager and
        /// flags the group ForceStopped. If the manager is unbound, it falls back to the group in
        /// the primary player's current room.
        /// </summary>
        public static bool RoomChallengeForceStopPrefix(ChallengeManager __instance)
        {
            if (Instance == null || !Instance.sessionStarted) return true;
            ChallengeRoomGroup group;
            if (Instance.challengeManagerBindings.TryGetValue(__instance, out group))
            {
                Instance.StopRoomChallengeGroup(group, true);
            }
            else if (GameManager.Instance.PrimaryPlayer.CurrentRoom != null && Instance.challengeRoomGroups.TryGetValue(
                NetworkRoomKey(GameManager.Instance.PrimaryPlayer.CurrentRoom.area.basePosition), out group))
            {
                Instance.StopRoomChallengeGroup(group, true);
            }
            return false;
        }

        /// <summary>
        /// Announcements run only for unbound managers or groups that are active locally; otherwise
        /// an empty enumerator replaces the coroutine.
        /// </summary>
        public static bool RoomChallengeAnnouncementPrefix(ChallengeManager __instance, ref IEnumerator __result)
        {
            ChallengeRoomGroup group;
            if (Instance == null || !Instance.challengeManagerBindings.TryGetValue(__instance, out group) || group.LocalActive) return true;
            __result = new object[0].GetEnumerator();
            return false;
        }

        /// <summary>
        /// Dispatches on the patched method's name. Start runs only while InvokingLifecycle is set.
        /// OnEnemyDamaged runs only on the host after start. Boo Update runs only on the host. Boo
        /// and Darkness LateUpdate run only while active locally. Any other Update or LateUpdate
        /// waits for Started, and every other method runs.
        /// </summary>
        public static bool RoomChallengeModifierCallPrefix(ChallengeModifier __instance, MethodBase __originalMethod)
        {
            ChallengeBinding state;
            if (Instance == null || !Instance.challengeModifierBindings.TryGetValue(__instance, out state)) return true;
            if (__originalMethod.Name == "Start") return state.InvokingLifecycle;
            if (__originalMethod.Name == "OnDestroy")
            {
                // Outside a lifecycle call, OnDestroy is skipped and the binding is dropped, which
                // is the path StopRoomChallengeGroup relies on when it destroys modifiers.
                if (state.InvokingLifecycle) return true;
                Instance.challengeModifierBindings.Remove(__instance);
                return false;
            }
            if (__originalMethod.Name == "OnEnemyDamaged") return !Instance.IsClient && state.Started;
            if (__originalMethod.Name == "Update" && __instance is BooRoomChallengeModifier) return !Instance.IsClient;
            if (__originalMethod.Name == "LateUpdate" && (__instance is BooRoomChallengeModifier || __instance is DarknessChallengeModifier))
                return state.Group.LocalActive;
            return (__originalMethod.Name != "Update" && __originalMethod.Name != "LateUpdate") || state.Started;
        }

        public static void RoomChallengeBossScopePrefix(BraveBehaviour __instance)
        {
            // Records the parent room of each boss-scoped behaviour as it runs, keyed by the
            // behaviour itself.
            if (Instance != null && Instance.sessionStarted && __instance && __instance.aiActor != null)
                Instance.challengeBossRooms[__instance] = __instance.aiActor.ParentRoom;
        }

        public static void RoomChallengeSuppressionPostfix(ChallengeManager __instance, bool value)
        {
            // Only the clearing of suppression, with value false, on a force-stopped group
            // triggers an immediate snapshot.
            if (Instance == null || !Instance.sessionStarted || value) return;
            ChallengeRoomGroup group;
            if (Instance.challengeManagerBindings.TryGetValue(__instance, out group) && group.ForceStopped)
                Instance.challengeSnapshotTimer = 0f;
        }

        public static bool RoomChallengeEnemyDamagePrefix(ChallengeModifier __instance, HealthHaver enemyHealth)
        {
            ChallengeRoomGroup group = ChallengeGroupFor(__instance);
            // A bound modifier reacts only to damage on enemies whose parent room is its group's
            // room. Unbound modifiers, for which group is null, are left alone.
            return group == null || (enemyHealth != null && enemyHealth.aiActor != null && enemyHealth.aiActor.ParentRoom == group.Room);
        }

        public static bool RoomChallengeGunQueueValidityPrefix(RoomHandler room, ref bool __result)
        {
            if (Instance == null || !Instance.sessionStarted || Instance.IsClient) return true;
            ChallengeRoomGroup group;
            if (!Instance.challengeRoomGroups.TryGetValue(NetworkRoomKey(room.area.basePosition), out group)) return true;
            // On the host, the gun queue is valid for a non-gunsling room if any participant holds
            // more than one gun. For example, participants with 1 and 3 guns give true.
            __result = !room.IsGunslingKingChallengeRoom && group.Participants.Exists(delegate(ChallengeParticipant member)
            {
                return member.GunCount > 1;
            });
            return false;
        }

        public static bool RoomChallengeBurstPointPrefix(RoomHandler room, float tooCloseRadius, float tooFarRadius, ref IntVector2? __result)
        {
            ChallengeRoomGroup group;
            if (Instance == null || !Instance.challengeRoomGroups.TryGetValue(NetworkRoomKey(room.area.basePosition), out group)) return true;
            // Picks a random floor or pit cell that is not too close to any participant and within
            // tooFarRadius of at least one. With radii 3 and 8, players at distances 5 and 12
            // accept the cell, but any player at distance 2 rejects it. With no participants, no
            // cell qualifies.
            __result = room.GetRandomAvailableCell(new IntVector2?(IntVector2.One), new CellTypes?(CellTypes.FLOOR | CellTypes.PIT), true,
                delegate(IntVector2 cell)
                {
                    bool requiredGuardianInRange = false;
                    foreach (ChallengeParticipant member in group.Participants)
                    {
                        float distance = Vector2.Distance(cell.ToCenterVector2(), member.Position);
                        if (distance < tooCloseRadius) return false;
                        if (distance <= tooFarRadius) requiredGuardianInRange = true;
                    }
                    return requiredGuardianInRange;
                });
            return false;
        }

        void BroadcastRoomChallengeSnapshot()
        {
            List<ChallengeRoomWire.GroupRecord> records = new List<ChallengeRoomWire.GroupRecord>();
            foreach (ChallengeRoomGroup group in challengeRoomGroups.Values)
            {
                // Force-stopped groups are left out, so peers see them as ended.
                if (group.ForceStopped) continue;
                ushort[] ids = new ushort[group.Bindings.Count];
                // Modifiers are sent as catalog ids in binding order, alongside the zone progress,
                // positions and occupancy.
                for (int i = 0; i < ids.Length; i++) ids[i] = group.Bindings[i].CatalogId;
                var zones = new ChallengeRoomWire.Vector2Record[group.ZonePositions.Length];
                for (int i = 0; i < zones.Length; i++)
                    zones[i] = new ChallengeRoomWire.Vector2Record(group.ZonePositions[i].x, group.ZonePositions[i].y);
                records.Add(new ChallengeRoomWire.GroupRecord
                {
                    Room = NetworkRoomKey(group.Room.area.basePosition), Generation = group.Generation,
                    Mode = (byte)group.Manager.ChallengeMode, Modifiers = ids,
                    ZoneProgress = group.ZoneProgress, ZonePositions = zones, ZoneOccupied = group.ZoneOccupied
                });
            }
            // Each snapshot gets a fresh sequence number and the current captured mode, so
            // receivers can order the snapshots and tell when the mode has ended.
            BroadcastWorldPacket(ChallengeRoomWire.WriteSnapshot(++challengeSnapshotSequence,
                (byte)CaptureRecoveryChallengeMode(), records));
        }
    }
}
