/*
 * Keeps room state in step between host and client in a co-op session. The client seals or unseals
 * the room it stands in from host room state. The host holds back native enemy engagement until
 * some networked player's footprint is inside the room, then replays it. A prefix, finalizer and
 * transpiler on the native room-entry method let entries made for remote players skip the physics
 * tilemap selection. The host captures dark-room lighting transitions and rebroadcasts them as
 * packets that clients feed into per-room streams. InvokeRemoteRoomEntered hands a token to the
 * prefix, which must sort first among prefixes, and scopes stack through their previous link.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reflected ObjectVisibilityManager field, read by the engagement guard as a list of
        /// components; any other value makes the guard stop right after blocking engagement.
        /// </summary>
        static readonly FieldInfo NativeVisibilityRenderers;
        /// <summary>
        /// Private owner field, which the client prefix fills with the manager's own GameObject
        /// when it is empty.
        /// </summary>
        static readonly FieldInfo NativeVisibilityOwner = typeof(ObjectVisibilityManager).GetField("m_owner", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Native room-entry method, called by reflection with the player as its only argument; its
        /// prefix order is checked before each remote call.
        /// </summary>
        static readonly MethodInfo NativeRoomEntered;
        /// <summary>
        /// Room the client has just entered. When it matches, SealClientEnteredRoom takes the entry
        /// path even if the host state is unchanged; it is cleared only once the seal decision
        /// passes its occupancy checks.
        /// </summary>
        Dungeonator.RoomHandler pendingClientRoomEntry;
        /// <summary>
        /// Last host room state applied on the client. It serves as the baseline for door-revision
        /// and enemy-count comparisons, and passing the same reference again is a no-op.
        /// </summary>
        NetworkRoom lastClientDoorState;
        /// <summary>
        /// Token set by InvokeRemoteRoomEntered and consumed by the prefix when its room and player
        /// match the native call.
        /// </summary>
        RemoteRoomEntryToken pendingRemoteRoomEntry;
        /// <summary>
        /// Innermost room-entry scope; scopes link to their predecessor so nested entries restore
        /// the outer one.
        /// </summary>
        NativeRoomEntryScope activeNativeRoomEntry;
        /// <summary>
        /// Shared host packet sequence; it skips 0 when it wraps, so 0 is never sent.
        /// </summary>
        uint roomLightingSequence;
        /// <summary>
        /// Unscaled time before which TickRoomLighting sends nothing.
        /// </summary>
        float roomLightingSendAt;
        /// <summary>
        /// Number of InvokeRemoteRoomEntered calls in progress, used when no native scope is
        /// active.
        /// </summary>
        int remoteRoomEntryDepth;
        /// <summary>
        /// Mirrors room.IsSealed after the client applies a seal change.
        /// </summary>
        bool currentRoomSealed;

        /// <summary>
        /// Works out the desired seal from host state: bit 1 of flags means the host sealed the
        /// room. The door revision's upper bits (value &gt;&gt; 1) detect a door change, and its
        /// low bit must be clear for an empty-room unseal. For example, with no previous state,
        /// flags 0 and revision 2, doorChanged is true (1 vs 0), so rearm is true, desired is
        /// false, and a sealed room is unsealed.
        /// </summary>
        void SealClientEnteredRoom(Dungeonator.RoomHandler room, NetworkRoom state)
        {
            bool entry = ReferenceEquals(pendingClientRoomEntry, room);
            // Not a fresh entry and the very same state object again, so nothing new to decide.
            if (!entry && ReferenceEquals(state, lastClientDoorState))
                return;
            NetworkRoom previous = lastClientDoorState;
            // Previous state belongs to a different room origin; treat it as absent so comparisons
            // start from zero.
            if (previous != null && (previous.origin.x != state.origin.x || previous.origin.y != state.origin.y))
                previous = null;
            bool hostSealed = (state.flags & 1) != 0;
            bool doorChanged = state.remoteDoorRevision >> 1 != (previous == null ? 0 : previous.remoteDoorRevision >> 1);
            // Rearm means the host is not sealing and either the door revision moved or the host
            // had been sealing. It forbids local sealing but allows an unseal.
            bool rearm = !hostSealed && (doorChanged || (previous != null && (previous.flags & 1) != 0));
            bool isPopulated = state.enemies > 0;
            // Enemies appeared where there were none, or where no baseline exists; this lets the
            // client seal on live spawns, not just on entry.
            bool liveRace = isPopulated && (previous == null || previous.enemies == 0);
            bool desired = hostSealed ||
                (!rearm && (entry || liveRace) &&
                RoomEntrySealRules.WillSealOnEntry(room, isPopulated, entry));
            // Sealing also needs the local player alive and in the room both by CurrentRoom and by
            // footprint, with no boss assembly holding. Otherwise the method returns before
            // recording state, so the same state is evaluated again on the next call.
            if (desired)
            {
                var gm = GameManager.Instance;
                var player = gm == null ? null : gm.PrimaryPlayer;
                if (!IsLivingLocalRoomOccupant(player) ||
                    !ReferenceEquals(player.CurrentRoom, room) ||
                    BossAssemblyHolding(room) ||
                    !ReferenceEquals(ResolveFootprintRoom(SampleRoomFootprint(player), null), room))
                    return;
            }
            pendingClientRoomEntry = null;
            lastClientDoorState = state;
            // The room just emptied: revision zero, no enemies now, but the previous state had
            // some.
            bool clear = state.remoteDoorRevision == 0 && !isPopulated &&
                previous != null && previous.enemies > 0;
            bool readyDoorClear =
                !hostSealed && !isPopulated && (state.remoteDoorRevision & 1) == 0;
            // A change happens only when the seal differs and some reason applies; for instance,
            // desired false with no rearm, clear or readyDoorClear leaves a sealed room sealed.
            if (room.IsSealed != desired && (desired || rearm || clear || readyDoorClear))
            {
                // Marks the seal call as network-applied; the prior value is restored in finally,
                // even if SealRoom or UnsealRoom throws.
                bool wasLoading = applyingNetworkRoom;
                applyingNetworkRoom = true;
                try
                {
                    if (desired) room.SealRoom();
                    else room.UnsealRoom();
                    currentRoomSealed = room.IsSealed;
                    LogBoth("Client " + (desired ? "sealed" : "unsealed") + " own room " + room.GetRoomName() + " (entry=" + entry + ", hostSealed=" + hostSealed + ", live=" + state.enemies + ")");
                }
                finally
                {
                    applyingNetworkRoom = wasLoading;
                }
            }
        }

        /// <summary>
        /// Actors whose native engagement was vetoed, waiting for replay; finishedRoomEngagement is
        /// a scratch list so the set is not changed while it is enumerated.
        /// </summary>
        readonly HashSet<AIActor> deferredRoomEngagement = new HashSet<AIActor>();
        readonly List<AIActor> finishedRoomEngagement = new List<AIActor>();
        /// <summary>
        /// Host's live observation per room. A new lighting coroutine replaces the entry, and older
        /// wrappers stop writing because their reference check fails.
        /// </summary>
        readonly Dictionary<Dungeonator.RoomHandler, RoomLightingObservation> observedRoomLighting =
            new Dictionary<Dungeonator.RoomHandler, RoomLightingObservation>();
        /// <summary>
        /// Rooms whose terminal repeats ran out, removed after the send loop so the dictionary is
        /// not changed mid-enumeration.
        /// </summary>
        readonly List<Dungeonator.RoomHandler> roomLightingFinished =
            new List<Dungeonator.RoomHandler>();
        /// <summary>
        /// Client lighting streams keyed by NetworkRoomKey of the room origin, capped at 128
        /// entries.
        /// </summary>
        readonly Dictionary<int, RoomLightingStream> roomLightingStreams =
            new Dictionary<int, RoomLightingStream>();

        /// <summary>
        /// Admission is sticky: once any networked player is in the room, it stays in
        /// admittedCombatRooms. The boss-assembly check comes first, so it blocks even rooms
        /// already admitted. The local player is tested first, then each eligible remote player by
        /// its last reported footprint.
        /// </summary>
        bool CanEngageNetworkRoom(Dungeonator.RoomHandler room)
        {
            if (room == null || BossAssemblyHolding(room)) return false;
            if (admittedCombatRooms.Contains(room)) return true;
            var gm = GameManager.Instance;
            var player = gm == null ? null : gm.PrimaryPlayer;
            if (IsLivingLocalRoomOccupant(player) &&
                ReferenceEquals(ResolveFootprintRoom(
                    SampleRoomFootprint(player), null), room)) {
                admittedCombatRooms.Add(room);
                return true;
            }
            foreach (var remote in remotePlayers) {
                if (!IsRemoteTargetEligible(remote.Key, remote.Value)) continue;
                if (ReferenceEquals(ResolveFootprintRoom(
                        remote.Value.roomFootprint, null), room)) {
                    admittedCombatRooms.Add(room);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Host-only hook on native visibility engagement. When engagement would happen but no
        /// networked player is in the room, it vetoes it and queues every non-boss, not-yet-engaged
        /// AIActor among the manager's components for ReplayDeferredRoomEngagement.
        /// </summary>
        public static void NativeRoomVisibilityEngagementGuard(
            ObjectVisibilityManager __instance, bool simpleEnabled,
            ref bool allowEngagement)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.hosting ||
                plugin.IsClient || !simpleEnabled || !allowEngagement ||
                plugin.CanEngageNetworkRoom(__instance.parentRoom)) return;
            // The veto is set before the list is read, so engagement stays blocked even if the
            // list cannot be read.
            allowEngagement = false;
            var renderers = NativeVisibilityRenderers.GetValue(__instance)
                as List<Component>;
            if (renderers == null) return;
            foreach (Component renderer in renderers) {
                var actor = renderer as AIActor;
                if (actor != null && actor.healthHaver != null &&
                    !actor.healthHaver.IsBoss && !actor.HasBeenEngaged)
                    plugin.deferredRoomEngagement.Add(actor);
            }
        }

        /// <summary>
        /// Client-only: gives a manager with no owner its own GameObject as owner; an existing
        /// owner is left alone.
        /// </summary>
        public static void NativeRoomVisibilityOwnerPrefix(ObjectVisibilityManager __instance)
        {
            var plugin = Instance;
            if (__instance == null || plugin == null || !plugin.IsClient)
                return;
            var owner = NativeVisibilityOwner.GetValue(__instance) as GameObject;
            if (owner != null) return;
            NativeVisibilityOwner.SetValue(__instance, __instance.gameObject);
        }

        /// <summary>
        /// Dead, destroyed or already-engaged actors are dropped. Disabled or inactive ones stay
        /// queued. The rest are marked engaged once their room becomes admissible. Removal is done
        /// in a second pass because the set cannot change while it is enumerated.
        /// </summary>
        void ReplayDeferredRoomEngagement()
        {
            finishedRoomEngagement.Clear();
            foreach (AIActor actor in deferredRoomEngagement) {
                // Unity's overloaded == also catches destroyed actors here.
                if (actor == null || actor.healthHaver == null ||
                    actor.healthHaver.IsDead || actor.HasBeenEngaged) {
                    finishedRoomEngagement.Add(actor);
                    continue;
                }
                if (!actor.enabled || !actor.gameObject.activeInHierarchy)
                    continue;
                if (!CanEngageNetworkRoom(actor.GetAbsoluteParentRoom())) continue;
                actor.HasBeenEngaged = true;
                finishedRoomEngagement.Add(actor);
            }
            foreach (AIActor actor in finishedRoomEngagement)
                deferredRoomEngagement.Remove(actor);
        }

        /// <summary>
        /// Log summary of NORMAL rooms by size. For example, 15x11 counts as medium+, 12x20 as mid
        /// (x under 15 but over 11), 11x30 as small, and 20x8 as mid.
        /// </summary>
        string DescribeRoomCapacity(DungeonData data)
        {
            if (data == null || data.rooms == null) return "no data";
            int medium = 0, mid = 0, small = 0;
            foreach (var room in data.rooms)
            {
                if (room == null || room.area == null || room.area.PrototypeRoomCategory != PrototypeDungeonRoom.RoomCategory.NORMAL) continue;
                if (room.area.dimensions.x >= 15 && room.area.dimensions.y >= 11) medium++;
                else if (room.area.dimensions.x <= 11) small++;
                else mid++;
            }
            return "medium+=" + medium + " mid=" + mid + " small=" + small;
        }

        /// <summary>
        /// Throws unless RemoteRoomEnteredScopePrefix sorts first among the method's prefixes after
        /// Harmony's priority ordering; any prefix ahead of it would run before the scope is
        /// pushed. It also throws if no patch info exists.
        /// </summary>
        static void AssertRemoteRoomEntryPrefixFirst()
        {
            var info = Harmony.GetPatchInfo(NativeRoomEntered);
            if (info == null) throw new InvalidOperationException(
                "Remote room entry prefix order unavailable");
            var prefixes = new Patch[info.Prefixes.Count];
            info.Prefixes.CopyTo(prefixes, 0);
            var ordered = PatchProcessor.GetSortedPatchMethods(
                NativeRoomEntered, prefixes);
            MethodInfo expected = typeof(EtgMultiplayerPlugin).GetMethod(
                "RemoteRoomEnteredScopePrefix");
            if (ordered.Count == 0 || ordered[0] != expected)
                throw new InvalidOperationException(
                    "Remote room entry has an unsupported earlier prefix");
        }

        /// <summary>
        /// Requires remoteRoomEntryPhysicsReady and a first-sorted prefix before calling. The token
        /// and depth are restored in finally, so nested calls and exceptions (wrapped by reflection
        /// in TargetInvocationException) leave the outer state intact.
        /// </summary>
        void InvokeRemoteRoomEntered(Dungeonator.RoomHandler room, PlayerController player)
        {
            if (!remoteRoomEntryPhysicsReady) throw new InvalidOperationException(
                "Remote room entry physics isolation unavailable");
            AssertRemoteRoomEntryPrefixFirst();
            RemoteRoomEntryToken previous = pendingRemoteRoomEntry;
            pendingRemoteRoomEntry = new RemoteRoomEntryToken {
                room=room, player=player
            };
            remoteRoomEntryDepth++;
            try {
                NativeRoomEntered.Invoke(room, new object[] { player });
            } finally {
                pendingRemoteRoomEntry = previous;
                remoteRoomEntryDepth--;
            }
        }

        /// <summary>
        /// Runs on every native room entry and pushes a scope that the finalizer pops. Only a call
        /// whose room and player both match the pending token is marked remote. The token is then
        /// cleared, so a later call with the same pair is local unless a new token is set.
        /// </summary>
        public static void RemoteRoomEnteredScopePrefix(
            Dungeonator.RoomHandler __instance, PlayerController __0, out object __state)
        {
            __state = null;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return;
            RemoteRoomEntryToken pending = plugin.pendingRemoteRoomEntry;
            bool remote = pending != null &&
                ReferenceEquals(pending.room, __instance) &&
                ReferenceEquals(pending.player, __0);
            if (remote) {
                AssertRemoteRoomEntryPrefixFirst();
                plugin.pendingRemoteRoomEntry = null;
            }
            var scope = new NativeRoomEntryScope {
                owner=plugin, previous=plugin.activeNativeRoomEntry,
                room=__instance, player=__0, remote=remote
            };
            plugin.activeNativeRoomEntry = scope;
            __state = scope;
        }

        /// <summary>
        /// Pops the scope on success or failure and returns the exception unchanged, so Harmony
        /// rethrows it rather than swallowing it.
        /// </summary>
        public static Exception RemoteRoomEnteredScopeFinalizer(
            Exception __exception, object __state)
        {
            NativeRoomEntryScope scope = __state as NativeRoomEntryScope;
            if (scope != null) scope.owner.activeNativeRoomEntry = scope.previous;
            return __exception;
        }

        /// <summary>
        /// Called from the injected IL; true only when the innermost scope is remote and matches
        /// this room and player.
        /// </summary>
        public static bool ShouldSkipRemoteRoomEntryPhysics(
            Dungeonator.RoomHandler room, PlayerController player)
        {
            EtgMultiplayerPlugin plugin = Instance;
            NativeRoomEntryScope scope = plugin == null ? null : plugin.activeNativeRoomEntry;
            return scope != null && scope.remote &&
                ReferenceEquals(scope.room, room) && ReferenceEquals(scope.player, player);
        }

        /// <summary>
        /// The innermost native scope decides; without one, any InvokeRemoteRoomEntered in progress
        /// makes the event count as synthetic.
        /// </summary>
        bool IsSyntheticRemoteRoomEvent()
        {
            return activeNativeRoomEntry == null
                ? remoteRoomEntryDepth > 0
                : activeNativeRoomEntry.remote;
        }

        /// <summary>
        /// Matches by declaring type full name and member name; a null or non-member operand gives
        /// false.
        /// </summary>
        static bool RoomEntryMember(object operand, string type, string name)
        {
            MemberInfo member = operand as MemberInfo;
            return member != null && member.DeclaringType != null &&
                member.DeclaringType.FullName == type && member.Name == name;
        }

        /// <summary>
        /// Only call and callvirt instructions count, so field accesses to a same-named member
        /// never match.
        /// </summary>
        static bool RoomEntryCall(CodeInstruction instruction, string type, string name)
        {
            return (instruction.opcode == OpCodes.Call ||
                instruction.opcode == OpCodes.Callvirt) &&
                RoomEntryMember(instruction.operand, type, name);
        }

        /// <summary>
        /// Finds the block between the SetRoomActive call (plus its Pop) and the
        /// GameManager.Instance.CurrentLevelOverrideState expression. It checks that the block only
        /// touches the physics tilemap, then puts a guard in front that jumps past the block for
        /// remote entries. Every shape check throws, so the patch fails rather than landing on
        /// unexpected IL.
        /// </summary>
        public static IEnumerable<CodeInstruction> RemoteRoomEnteredPhysicsTranspiler(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            // Copies each instruction so edits never alter the sequence Harmony passed in.
            var instructionList = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in instructions)
                instructionList.Add(new CodeInstruction(instruction));

            int activation = -1, continuation = -1;
            // Each anchor must occur exactly once; a second match throws.
            for (int i = 0; i < instructionList.Count; i++) {
                if (RoomEntryCall(instructionList[i], "Dungeonator.RoomHandler", "SetRoomActive")) {
                    if (activation >= 0) throw new InvalidOperationException(
                        "Room entry physics patch: duplicate activation anchor");
                    activation = i;
                }
                if (RoomEntryCall(instructionList[i], "GameManager", "get_CurrentLevelOverrideState")) {
                    if (continuation >= 0 || i == 0 ||
                        !RoomEntryCall(instructionList[i - 1], "GameManager", "get_Instance"))
                        throw new InvalidOperationException(
                        "Room entry physics patch: invalid continuation anchor");
                    // The skip target is the get_Instance call, so a jump lands before the whole
                    // continuation expression starts.
                    continuation = i - 1;
                }
            }
            if (activation < 0 || activation + 1 >= instructionList.Count ||
                instructionList[activation + 1].opcode != OpCodes.Pop)
                throw new InvalidOperationException(
                    "Room entry physics patch: activation anchor missing");
            // Plus 2 steps over the SetRoomActive call and its Pop.
            int selectionStart = activation + 2;
            if (continuation <= selectionStart)
                throw new InvalidOperationException(
                    "Room entry physics patch: continuation anchor missing");
            int clears = 0, tileAssignments = 0, overrideReads = 0;
            for (int i = selectionStart; i < continuation; i++) {
                // Any try/catch boundary inside the block would make the jump over it invalid.
                if (instructionList[i].blocks.Count != 0)
                    throw new InvalidOperationException(
                        "Room entry physics patch: exception region intersects selection block");
                if (RoomEntryCall(instructionList[i], "PhysicsEngine", "ClearAllCachedTiles"))
                    clears++;
                if (instructionList[i].opcode == OpCodes.Stfld &&
                    RoomEntryMember(instructionList[i].operand, "PhysicsEngine", "TileMap"))
                    tileAssignments++;
                if (instructionList[i].opcode == OpCodes.Ldfld &&
                    RoomEntryMember(instructionList[i].operand, "Dungeonator.RoomHandler", "OverrideTilemap"))
                    overrideReads++;
                MemberInfo member = instructionList[i].operand as MemberInfo;
                if (member != null) {
                    string declaring = member.DeclaringType == null
                        ? "" : member.DeclaringType.FullName;
                    bool allowed =
                        (declaring == "PhysicsEngine" &&
                            (member.Name == "get_Instance" || member.Name == "TileMap" ||
                             member.Name == "ClearAllCachedTiles")) ||
                        (declaring == "Dungeonator.RoomHandler" &&
                            member.Name == "OverrideTilemap") ||
                        (declaring == "UnityEngine.Object" &&
                            (member.Name == "op_Equality" || member.Name == "op_Inequality")) ||
                        (declaring == "GameManager" &&
                            (member.Name == "get_Instance" || member.Name == "get_Dungeon" || member.Name == "Dungeon")) ||
                        (declaring == "Dungeonator.Dungeon" && member.Name == "get_MainTilemap");
                    if (!allowed) throw new InvalidOperationException(
                        "Room entry physics patch: unexpected member in selection block " +
                        declaring + "." + member.Name);
                }
            }
            // Expected shape: two cache clears, two TileMap stores and at least three
            // OverrideTilemap reads.
            if (clears != 2 || tileAssignments != 2 || overrideReads < 3)
                throw new InvalidOperationException(
                    "Room entry physics patch: incomplete native selection block");

            var selectionLabels = new HashSet<Label>();
            // Labels on the first block instruction are excluded because they move onto the guard,
            // so branches to them hit the check first.
            for (int i = selectionStart + 1; i < continuation; i++)
                foreach (Label label in instructionList[i].labels)
                    selectionLabels.Add(label);
            // Plain branches carry one Label and switches carry a Label array; either aimed inside
            // the block would bypass the guard.
            for (int i = 0; i < instructionList.Count; i++) {
                if (i >= selectionStart && i < continuation) continue;
                if (instructionList[i].operand is Label &&
                    selectionLabels.Contains((Label)instructionList[i].operand))
                    throw new InvalidOperationException(
                        "Room entry physics patch: external branch into selection block");
                Label[] targets = instructionList[i].operand as Label[];
                if (targets != null)
                    foreach (Label target in targets)
                        if (selectionLabels.Contains(target))
                            throw new InvalidOperationException(
                                "Room entry physics patch: external switch into selection block");
            }

            var skipLabel = generator.DefineLabel();
            instructionList[continuation].labels.Add(skipLabel);
            // Argument 0 is the room instance and argument 1 the entering player, matching the
            // prefix's __instance and __0.
            var first = new CodeInstruction(OpCodes.Ldarg_0);
            first.labels.AddRange(instructionList[selectionStart].labels);
            instructionList[selectionStart].labels.Clear();
            instructionList.InsertRange(selectionStart, new[] {
                first,
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, typeof(EtgMultiplayerPlugin).GetMethod(
                    "ShouldSkipRemoteRoomEntryPhysics")),
                new CodeInstruction(OpCodes.Brtrue, skipLabel)
            });
            return instructionList;
        }

        /// <summary>
        /// Visual ticking runs every call. The host sends at most every 0.1s, using a clone of each
        /// stored packet with a fresh sequence number. A terminal observation with TerminalRepeats
        /// 3 is sent on three send ticks, about 0.3s, then removed.
        /// </summary>
        void TickRoomLighting()
        {
            TickRoomLightingVisual();
            var gm = GameManager.Instance;
            if (!sessionStarted || gm == null || gm.IsLoadingLevel ||
                gm.Dungeon == null || gm.Dungeon.data == null) return;
            if (IsClient || !hosting || observedRoomLighting.Count == 0 ||
                Time.unscaledTime < roomLightingSendAt) return;
            roomLightingSendAt = Time.unscaledTime + 0.1f;
            foreach (var pair in observedRoomLighting) {
                var observation = pair.Value;
                if (observation.Packet == null) continue;
                byte[] packet = (byte[])observation.Packet.Clone();
                // Wrap skips 0: uint.MaxValue increments to 0 and then to 1.
                if (++roomLightingSequence == 0) roomLightingSequence++;
                // Sequence occupies bytes 8 to 11, in machine byte order from BitConverter.
                Array.Copy(BitConverter.GetBytes(roomLightingSequence),
                    0, packet, 8, 4);
                if (RoomLightingWire.Valid(packet, WireRevision))
                    BroadcastWorldPacket(packet);
                if (observation.TerminalRepeats > 0 &&
                    --observation.TerminalRepeats == 0)
                    roomLightingFinished.Add(pair.Key);
            }
            foreach (var finished in roomLightingFinished)
                observedRoomLighting.Remove(finished);
            roomLightingFinished.Clear();
        }

        /// <summary>
        /// Client-only receive. Origin comes from bytes 12 to 19, and a packet is accepted only if
        /// a room in the loaded dungeon has that base position, so packets for another floor are
        /// dropped.
        /// </summary>
        void HandleRoomLighting(byte[] packet)
        {
            GameManager gm = GameManager.Instance;
            if (!IsClient || !sessionStarted ||
                !RoomLightingWire.Valid(packet, WireRevision) ||
                gm == null || gm.IsLoadingLevel ||
                gm.Dungeon == null || gm.Dungeon.data == null) return;
            IntVector2 origin = new IntVector2(BitConverter.ToInt32(packet, 12),
                BitConverter.ToInt32(packet, 16));
            bool currentTopology = false;
            foreach (Dungeonator.RoomHandler room in gm.Dungeon.data.rooms)
                if (room != null && room.area != null &&
                    room.area.basePosition == origin) {
                    currentTopology = true;
                    break;
                }
            if (!currentTopology) return;
            int key = NetworkRoomKey(origin);
            RoomLightingStream stream;
            if (!roomLightingStreams.TryGetValue(key, out stream)) {
                // Past 128 streams, packets for unseen rooms are dropped until
                // ClearRoomLightingObservation empties the table.
                if (roomLightingStreams.Count >= 128) return;
                stream = new RoomLightingStream(origin.x, origin.y);
                roomLightingStreams.Add(key, stream);
            }
            stream.Accept(packet, WireRevision, Time.unscaledTime);
        }

        /// <summary>
        /// Postfix on the dark-room coroutine; a failure is only logged, leaving lighting unsynced
        /// while the plugin keeps running.
        /// </summary>
        void InstallRoomLightingHooks(Harmony harmony)
        {
            try {
                harmony.Patch(AccessTools.Method(typeof(Dungeonator.RoomHandler),
                    "HandleBecomeTerrifyingDarkRoom"), null, new HarmonyMethod(typeof(
                    EtgMultiplayerPlugin).GetMethod("ObserveRoomLightingCoroutine")));
            } catch (Exception error) {
                LogBoth("Room lighting observer hook failed: " + error);
            }
        }

        /// <summary>
        /// A client in session gets an empty coroutine in place of the native transition. A hosting
        /// host wraps the coroutine in a LightingEnumerator with five callbacks: encode a sample,
        /// drop the observation on error, drop it when released, snapshot the visible lighting, and
        /// restore that snapshot.
        /// </summary>
        public static void ObserveRoomLightingCoroutine(Dungeonator.RoomHandler __instance,
            bool reverse, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            GameManager gm = GameManager.Instance;
            if (plugin != null && plugin.IsClient && plugin.sessionStarted &&
                __result != null) {
                __result = SkipClientRoomLighting();
                return;
            }
            if (plugin == null || plugin.IsClient || !plugin.hosting ||
                !plugin.sessionStarted || __result == null ||
                __instance == null || __instance.area == null || gm == null ||
                gm.IsLoadingLevel || gm.Dungeon == null) return;
            Dungeonator.Dungeon dungeon = gm.Dungeon;
            Dungeonator.RoomHandler room = __instance;
            var observation = new RoomLightingObservation();
            // Replaces any earlier observation for this room, which retires older wrappers through
            // their reference check.
            plugin.observedRoomLighting[room] = observation;
            float[] visibleLighting = new float[8];
            bool visiblePlayerLight = false;
            Pixelator visiblePixelator = null;
            __result = new LightingEnumerator(__result, delegate(bool completed) {
                RoomLightingObservation current;
                if (!plugin.observedRoomLighting.TryGetValue(room, out current) ||
                    !ReferenceEquals(current, observation)) return;
                if (plugin.IsClient || !plugin.hosting || !plugin.sessionStarted ||
                    !ReferenceEquals(GameManager.Instance, gm) ||
                    gm.IsLoadingLevel || !ReferenceEquals(gm.Dungeon, dungeon) ||
                    !Pixelator.HasInstance) {
                    // World no longer matches: only a finished reverse run removes its
                    // observation.
                    if (reverse && completed) plugin.observedRoomLighting.Remove(room);
                    return;
                }
                Pixelator pixelator = Pixelator.Instance;
                Color color = dungeon.PlayerLightColor;
                float[] values = new float[] {
                    RenderSettings.ambientIntensity, dungeon.PlayerLightRadius,
                    dungeon.PlayerLightIntensity, pixelator.pointLightMultiplier,
                    color.r, color.g, color.b, color.a
                };
                // On completion, the previous packet's eight floats (bytes 20 to 51) are reused,
                // so the terminal packet repeats the last sampled values instead of
                // post-transition ones.
                if (completed && observation.Packet != null)
                    for (int i = 0; i < values.Length; i++)
                        values[i] = BitConverter.ToSingle(observation.Packet, 20 + i * 4);
                // Bit 1 means the transition is still running, bit 2 that the room is dark, and
                // bit 4 that the player is the light. For example, a finished reverse run in a
                // room no longer dark gives 0 or 4.
                byte flags = (byte)((reverse && completed ? 0 : 1) |
                    (room.IsDarkAndTerrifying ? 2 : 0) |
                    (dungeon.PlayerIsLight ? 4 : 0));
                if (completed && observation.Packet != null) {
                    flags = (byte)(
                        flags & ~4 |
                        observation.Packet[5] & 4);
                    // On a finished reverse run the player-light bit is cleared unless the dungeon
                    // prevents player light in dark rooms.
                    if (reverse && !dungeon.PreventPlayerLightInDarkTerrifyingRooms)
                        flags = (byte)(flags & ~4);
                }
                if (++plugin.roomLightingSequence == 0)
                    plugin.roomLightingSequence++;
                IntVector2 origin = room.area.basePosition;
                observation.Packet = RoomLightingWire.Encode(
                    WireRevision, plugin.roomLightingSequence,
                    origin.x, origin.y, flags, values);
                // Encode returns null when a value falls outside wire bounds.
                if (observation.Packet == null) throw new InvalidOperationException(
                    "Native room lighting sample rejected by wire bounds");
                // A finished reverse run is sent three more times by TickRoomLighting and then
                // dropped.
                if (reverse && completed) observation.TerminalRepeats = 3;
            }, delegate(Exception error) {
                RoomLightingObservation current;
                if (plugin.observedRoomLighting.TryGetValue(room, out current) &&
                    ReferenceEquals(current, observation))
                    plugin.observedRoomLighting.Remove(room);
                plugin.LogBoth("Room lighting observation failed: " + error);
            }, delegate() {
                RoomLightingObservation current;
                if (plugin.observedRoomLighting.TryGetValue(room, out current) &&
                    ReferenceEquals(current, observation))
                    plugin.observedRoomLighting.Remove(room);
            }, delegate() {
                // Captures the currently visible lighting in the same order ReadLighting uses.
                visiblePixelator = Pixelator.HasInstance ? Pixelator.Instance : null;
                if (visiblePixelator == null) return;
                ReadLighting(dungeon, visiblePixelator, visibleLighting);
                visiblePlayerLight = dungeon.PlayerIsLight;
            }, delegate() {
                // Restores only when a snapshot exists and the same GameManager and dungeon are
                // still current.
                if (visiblePixelator == null || !ReferenceEquals(
                        GameManager.Instance, gm) || !ReferenceEquals(gm.Dungeon, dungeon))
                    return;
                RenderSettings.ambientIntensity = visibleLighting[0];
                dungeon.PlayerLightRadius = visibleLighting[1];
                dungeon.PlayerLightIntensity = visibleLighting[2];
                visiblePixelator.pointLightMultiplier = visibleLighting[3];
                dungeon.PlayerLightColor = new Color(visibleLighting[4],
                    visibleLighting[5], visibleLighting[6], visibleLighting[7]);
                dungeon.PlayerIsLight = visiblePlayerLight;
            });
        }

        static IEnumerator SkipClientRoomLighting() { yield break; }

        /// <summary>
        /// Resets both host and client lighting state; the sequence restarts so the next packet
        /// carries 1.
        /// </summary>
        void ClearRoomLightingObservation()
        {
            ClearRoomLightingVisual();
            lightingSuppressedRoom = null;
            roomLightingSequence = 0;
            observedRoomLighting.Clear();
            roomLightingFinished.Clear();
            roomLightingSendAt = 0;
            roomLightingStreams.Clear();
        }

        /// <summary>
        /// Order matches the packet's float layout: ambient, light radius, light intensity,
        /// point-light multiplier, then color r, g, b, a.
        /// </summary>
        static void ReadLighting(Dungeonator.Dungeon dungeon,
            Pixelator pixelator, float[] values)
        {
            Color color = dungeon.PlayerLightColor;
            values[0] = RenderSettings.ambientIntensity;
            values[1] = dungeon.PlayerLightRadius;
            values[2] = dungeon.PlayerLightIntensity;
            values[3] = pixelator.pointLightMultiplier;
            values[4] = color.r;
            values[5] = color.g;
            values[6] = color.b;
            values[7] = color.a;
        }
    }
}
