/*
 * Runs the per-frame room sync between host and clients, keeps optional room-visibility
 * diagnostics, and mirrors the local player's scarf mesh to remote players. In TickNetworkRooms
 * the host observes rooms and broadcasts chunked room-state packets. A client sends its own room
 * state to the host, then applies the stored networkRooms entries to its local rooms: exploration,
 * minimap, sealing, music, clears and waking. The static diagnostic hooks use Harmony's parameter
 * names, share a static scope depth, and feed a 32-entry ring that TickRoomVisibilityDiagnostic
 * logs every two seconds. Scarf frames go from TickScarfMesh to HandleScarfMeshUplink on the host,
 * which checks the slot and rebroadcasts, or to HandleScarfMesh on clients; both end in
 * ApplyScarfMesh.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Both timers count down by dt and are reset to a fixed period, not topped up by the
        /// overshoot, so a long frame fires each job at most once per tick.
        /// </summary>
        private void TickNetworkRooms(float dt)
        {
            // Drill rooms tick before the session and dummy gate, so they keep ticking when the
            // rest of this method returns early.
            TickDrillRooms();
            if (!sessionStarted || !CanCreateEnemyDummies())
            {
                return;
            }
            if (!IsClient)
            {
                // Host path: room observation every 0.1 s, and a full room-state sweep every 0.35
                // s.
                roomObservationTimer -= dt;
                if (roomObservationTimer <= 0f)
                {
                    roomObservationTimer = 0.1f;
                    ObserveNetworkRooms();
                }
                roomStateTimer -= dt;
                if (roomStateTimer <= 0f)
                {
                    roomStateTimer = 0.35f;
                    List<RoomHandler> rooms = GameManager.Instance.Dungeon.data.rooms;
                    // The whole sweep takes one sequence number, so every chunk of the same sweep
                    // carries the same value.
                    uint sequence = ++roomStateSequence;
                    // Rooms are sent in chunks of up to 128; for 300 rooms the offsets are 0, 128
                    // and 256 with counts 128, 128 and 44, and an empty room list sends nothing.
                    for (int offset = 0; offset < rooms.Count; offset += 128)
                    {
                        BroadcastWorldPacket(BuildRoomStatePacket(rooms, offset, Math.Min(128, rooms.Count - offset), sequence, true));
                    }
                }
                return;
            }
            // Client path: sends its own room-state sweep only to manualPeer on the same 0.35 s
            // period, observes remote room entries every 0.1 s, then applies the received network
            // state locally.
            GameManager game = GameManager.Instance;
            roomStateTimer -= dt;
            if (roomStateTimer <= 0f)
            {
                roomStateTimer = 0.35f;
                List<RoomHandler> rooms = game.Dungeon.data.rooms;
                uint sequence = ++roomStateSequence;
                for (int offset = 0; offset < rooms.Count; offset += 128)
                {
                    SendWorldPacket(BuildRoomStatePacket(rooms, offset, Math.Min(128, rooms.Count - offset), sequence, true), manualPeer);
                }
            }
            roomObservationTimer -= dt;
            if (roomObservationTimer <= 0f)
            {
                roomObservationTimer = 0.1f;
                ObserveRemoteRoomEntriesOnClient();
            }
            // The awake set is rebuilt each tick from the local player's room and its connected
            // rooms, and then rooms whose network state has bit 0 set are added to it.
            awakeNetworkRooms.Clear();
            if (game.PrimaryPlayer.CurrentRoom != null)
            {
                awakeNetworkRooms.Add(game.PrimaryPlayer.CurrentRoom);
                foreach (RoomHandler connected in game.PrimaryPlayer.CurrentRoom.connectedRooms)
                {
                    awakeNetworkRooms.Add(connected);
                }
            }
            // The flag stays set while network state is applied, and the finally block clears it
            // even if a step throws.
            applyingNetworkRoom = true;
            try
            {
                foreach (RoomHandler room in game.Dungeon.data.rooms)
                {
                    NetworkRoom networkState;
                    // Rooms are matched by the key of their base position; rooms with no received
                    // state are left as they are.
                    if (!networkRooms.TryGetValue(NetworkRoomKey(room.area.basePosition), out networkState))
                    {
                        continue;
                    }
                    // Bit 0b10000 marks a room as explored through the ghost path, except
                    // permanent secret rooms.
                    if ((networkState.flags & 0b10000) != 0 && !IsPermanentSecretRoom(room))
                    {
                        ghostExploredRooms.Add(room);
                    }
                    if ((networkState.flags & 0b00001) != 0)
                    {
                        awakeNetworkRooms.Add(room);
                    }
                    // Mask 34 matches either of bits 0b100010. revealedMapRooms lets each room be
                    // revealed at most once until ClearNetworkRooms, and a failed reveal is logged
                    // so the loop goes on.
                    if ((networkState.flags & 34) != 0 && !revealedMapRooms.Contains(room) && Minimap.Instance != null)
                    {
                        revealedMapRooms.Add(room);
                        try { Minimap.Instance.RevealMinimapRoom(room, saveThisReveal: true, processForMinimap: true, drawLines: false); }
                        catch (Exception exception) { LogBoth("Remote minimap reveal failed: " + exception.Message); }
                    }
                    // Any sealed room that is not the local player's current room is unsealed on
                    // the client.
                    if (room != game.PrimaryPlayer.CurrentRoom && room.IsSealed)
                    {
                        try { room.UnsealRoom(); }
                        catch (Exception exception) { LogBoth("Client vacated-room unseal failed: " + exception.Message); }
                    }
                    // Only the room the local player stands in gets sealing, music and room-clear
                    // handling.
                    if (room == game.PrimaryPlayer.CurrentRoom)
                    {
                        SealClientEnteredRoom(room, networkState);
                        TickClientRoomMusic(room, networkState);
                        int key = NetworkRoomKey(room.area.basePosition);
                        // When ConsumeClientRoomClear reports a clear to apply, the local player's
                        // OnRoomCleared is raised here; otherwise a diagnostic path may run.
                        if (ConsumeClientRoomClear(key, networkState))
                        {
                            try
                            {
                                game.PrimaryPlayer.OnRoomCleared();
                                LogBoth("Client applied the authoritative room clear of " + room.GetRoomName() + " (native chain owed by the frozen dummies).");
                            }
                            catch (Exception exception) { LogBoth("Client room-clear notification failed: " + exception.Message); }
                        }
                        else if ((networkState.flags & 0b00001) != 0 && networkState.enemies == 0 && room.IsSealed && UnityEngine.Time.unscaledTime - clientSealDiagAt > 2f)
                        {
                            // The diagnostic fires at most once per 2 s of unscaled time. It only
                            // fires when network state says sealed with zero enemies while the
                            // local room is still sealed.
                            clientSealDiagAt = UnityEngine.Time.unscaledTime;
                            LogBoth("client own-room seal: room=" + room.GetRoomName() + " netSealed=" + ((networkState.flags & 0b00001) != 0) + " netEnemies=" + networkState.enemies + " localEnemies=" + room.GetActiveEnemiesCount(RoomHandler.ActiveEnemyType.RoomClear) + " localAll=" + room.GetActiveEnemiesCount(RoomHandler.ActiveEnemyType.All));
                        }
                        currentRoomSealed = room.IsSealed;
                    }
                }
                // Recomputed after the loop, so it is also right when the current room has no
                // network state or is null (false).
                currentRoomSealed = game.PrimaryPlayer.CurrentRoom != null && game.PrimaryPlayer.CurrentRoom.IsSealed;
                // Rooms are woken after every flag has been read, still while applyingNetworkRoom
                // is set.
                foreach (RoomHandler room in awakeNetworkRooms)
                {
                    room.SetRoomActive(true);
                }
            }
            finally
            {
                applyingNetworkRoom = false;
            }
            // Boss walls tick after the applying flag is cleared.
            TickBossWalls();
        }

        /// <summary>
        /// Resets all per-floor room sync state. The timers and sequence go back to zero, so the
        /// next TickNetworkRooms fires both jobs at once and its first sweep uses sequence 1.
        /// </summary>
        private void ClearNetworkRooms()
        {
            ClearNpcOxSources();
            // Each gunsling task is abandoned with the reason "floor-cleared", and its king FSM is
            // torn down when present, before the list is emptied.
            foreach (NpcGunslingTask challenge in npcGunslingTasks)
            {
                AbandonNpcGunslingGround(challenge, "floor-cleared");
                if (challenge.king != null) { NpcGunslingFsmDestroyed(challenge.king); }
            }
            npcGunslingTasks.Clear();
            localNpcGunslingTarget = null;
            challengeSnapshotSequence = receivedChallengeSnapshot = 0;
            ClearNetworkChallengeRooms();
            ClearRoomChallengePlaceables();
            ClearForgeHammers();
            ClearGripMasterBanish();
            ClearBelloReactions();
            ClearDoctorPresentation();
            ClearGhostExploration(null);
            ghostExploredRooms.Clear();
            ClearDrillRooms();
            ClearRoomLightingObservation();
            ClearBossWalls();
            ClearClientRoomMusic();
            pendingClientRoomEntry = null;
            lastClientDoorState = null;
            networkRooms.Clear();
            roomStateIncoming.Clear();
            roomStateSendBuffers.Clear();
            remoteEntryDoorRevisions.Clear();
            publishedRoomSignatures.Clear();
            observedPlayerRooms.Clear();
            activatedPlayerRooms.Clear();
            occupiedNetworkRooms.Clear();
            awakeNetworkRooms.Clear();
            revealedMapRooms.Clear();
            admittedCombatRooms.Clear();
            deferredRoomEngagement.Clear();
            finishedRoomEngagement.Clear();
            hostTriggeredBossIntros.Clear();
            // Remote peers are kept, but their room-related pose state is reset.
            foreach (Peer peer in remotePlayers.Values)
            {
                ResetRemotePoseSpatialState(peer);
            }
            clientRoomClearEnemyRooms.Clear();
            clientRoomClearWitnesses.Clear();
            nativeCombatDeathOwners.Clear();
            roomStateSequence = 0;
            roomStateTimer = roomObservationTimer = 0f;
        }
        /// <summary>
        /// Only a client answers from network state; the host and a null room always get false, and
        /// so does a room with no received state. The sealed bit and enemy count go to
        /// MinimapCoopRules for the decision.
        /// </summary>
        internal bool IsNetworkRoomSealedOrOccupied(RoomHandler room)
        {
            if (!IsClient || room == null)
            {
                return false;
            }
            NetworkRoom networkState;
            return networkRooms.TryGetValue(NetworkRoomKey(room.area.basePosition), out networkState) &&
                MinimapCoopRules.ShouldBlockClientRemoteTeleporterByNetworkState(true, true, (networkState.flags & 0b00001) != 0, networkState.enemies);
        }

        /// <summary>
        /// The host reads the live room: not sealed and no room-clear enemies. A client needs
        /// received state with bit 0 clear and zero enemies, so a room with no state counts as not
        /// cleared.
        /// </summary>
        internal bool IsNetworkRoomAuthoritativelyCleared(RoomHandler room)
        {
            if (room == null || room.area == null) { return false; }
            if (!IsClient) { return !room.IsSealed && !room.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear); }
            NetworkRoom networkState;
            return networkRooms.TryGetValue(NetworkRoomKey(room.area.basePosition), out networkState) && (networkState.flags & 0b00001) == 0 && networkState.enemies == 0;
        }

        /// <summary>
        /// Resolves the private m_currentlyVisible field through AccessTools and caches it in a
        /// static. A null result is not cached, so the lookup runs again on the next access.
        /// </summary>
        private static System.Reflection.FieldInfo NativeCurrentlyVisible
        {
            get
            {
                if (nativeCurrentlyVisible == null) { nativeCurrentlyVisible = AccessTools.Field(typeof(RoomHandler), "m_currentlyVisible"); }
                return nativeCurrentlyVisible;
            }
        }

        /// <summary>
        /// Lock-free running maximum. With scopeDepthMax at 2 and depth 3, the compare-exchange
        /// stores 3. If another thread raised it to 4 first, previous is 4, observed becomes 4, and
        /// the loop ends because 3 &gt; 4 is false.
        /// </summary>
        private static void TrackScopeDepth(int depth)
        {
            int observed = scopeDepthMax;
            while (depth > observed)
            {
                int previous = Interlocked.CompareExchange(ref scopeDepthMax, depth, observed);
                if (previous == observed) { break; }
                observed = previous;
            }
        }

        /// <summary>
        /// A config read that throws leaves diagnostics off. The value is copied into a static so
        /// the static hooks can test it without the instance.
        /// </summary>
        private void InitRoomVisibilityDiagnostics()
        {
            try { RoomVisibilityDiagnosticsEnabled = Config != null && Config.Bind("Debug", "RoomVisibilityDiagnostics", false, "Issue #21 取证：记录房间处理 gate/脚点/visibility/遮挡四个轴（默认关，只读不改状态）。").Value; }
            catch (Exception) { RoomVisibilityDiagnosticsEnabled = false; }
            RoomVisibilityDiagEnabledStatic = RoomVisibilityDiagnosticsEnabled;
        }

        /// <summary>
        /// Static entry point that swallows every exception, so a diagnostic failure never reaches
        /// the caller.
        /// </summary>
        internal static void TryRecordRoomVisibility(EtgMultiplayerPlugin plugin, string axis, string detail)
        {
            try { if (plugin != null) { plugin.RecordRoomVisibility(axis, detail); } }
            catch (Exception) { }
        }

        /// <summary>
        /// The ring holds at most 32 entries; a full ring drops its oldest entry and increments
        /// roomVisDiagDropped.
        /// </summary>
        private void RecordRoomVisibility(string axis, string detail)
        {
            if (!RoomVisibilityDiagnosticsEnabled) { return; }
            try
            {
                // RoomVisibilityRecordFault, when set, runs before each record; if it throws, the
                // entry is silently skipped.
                Action fault = RoomVisibilityRecordFault;
                if (fault != null) { fault(); }
                if (roomVisDiagRing.Count >= 32)
                {
                    roomVisDiagRing.RemoveAt(0);
                    roomVisDiagDropped++;
                }
                roomVisDiagRing.Add(axis + " " + detail);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The scope is created and its depth tracked before the enabled check, so depth is
        /// recorded even when nothing is logged. Any exception still returns whatever scope exists,
        /// possibly null.
        /// </summary>
        internal static RoomProcessingScope NoteRoomProcessingEnter(string loadingLevel, string gameLoading, PlayerController instance)
        {
            RoomProcessingScope scope = null;
            try
            {
                scope = new RoomProcessingScope();
                TrackScopeDepth(scope.Depth);
                if (!RoomVisibilityDiagEnabledStatic) { return scope; }
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin == null) { return scope; }
                plugin.roomVisProcessingEntries++;
                plugin.RecordRoomVisibility("gate", "phase=HandleRoomProcessing.enter braveIsLoadingLevel=" + loadingLevel + " gmIsLoadingLevel=" + gameLoading + " depth=" + scope.Depth + " roomAtEntry=" + SafeRoomName(instance == null ? null : instance.CurrentRoom));
            }
            catch (Exception) { }
            return scope;
        }

        /// <summary>
        /// The exit is counted and logged only when this call's Close reports it closed the scope
        /// and diagnostics are on; the depth shown is read after closing.
        /// </summary>
        internal static void NoteRoomProcessingExit(RoomProcessingScope __state, PlayerController instance, bool runOriginal)
        {
            bool closed = false;
            try { closed = __state != null && __state.Close(); }
            catch (Exception) { }
            if (!closed || !RoomVisibilityDiagEnabledStatic) { return; }
            try
            {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin == null) { return; }
                plugin.roomVisProcessingExits++;
                plugin.RecordRoomVisibility("gate", "phase=HandleRoomProcessing.exit runOriginal=" + runOriginal + " depth=" + scopeDepth + " roomAtExit=" + SafeRoomName(instance == null ? null : instance.CurrentRoom));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Closes the scope as a finalizer, so a scope opened by the prefix is still closed when
        /// the patched method throws and the postfix does not run.
        /// </summary>
        internal static void RoomProcessingFinalizer(RoomProcessingScope __state)
        {
            try { if (__state != null) { __state.Close(); } }
            catch (Exception) { }
        }

        /// <summary>
        /// Sorts room transitions by whether they happen inside a HandleRoomProcessing scope
        /// (scopeDepth above zero) or outside it, and records both counts.
        /// </summary>
        internal static void NoteRoomTransition(string kind, RoomHandler room, bool runOriginal)
        {
            if (!RoomVisibilityDiagEnabledStatic) { return; }
            try
            {
                EtgMultiplayerPlugin plugin = Instance;
                if (plugin == null) { return; }
                bool inScope = scopeDepth > 0;
                if (inScope) { plugin.roomVisTransitionsInScope++; }
                else { plugin.roomVisTransitionsOutOfScope++; }
                plugin.RecordRoomVisibility("gate", "phase=" + kind + " runOriginal=" + runOriginal + " scopeContext=" + (inScope ? "inside-handle-room-processing" : "outside") + " depth=" + scopeDepth + " room=" + SafeRoomName(room));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// When diagnostics are off no scope is made, so __state is null and the exit postfix does
        /// nothing. Each loading flag is captured as text, and a read that fails becomes
        /// "unknown(ExceptionType)".
        /// </summary>
        internal static void RoomProcessingEnterPrefix(PlayerController __instance, out RoomProcessingScope __state)
        {
            if (!RoomVisibilityDiagEnabledStatic) { __state = null; return; }
            string loadingLevel;
            try { loadingLevel = BraveUtility.isLoadingLevel.ToString(); }
            catch (Exception exception) { loadingLevel = "unknown(" + exception.GetType().Name + ")"; }
            string gameLoading;
            try
            {
                GameManager gm = GameManager.Instance;
                gameLoading = gm == null ? "unknown(null-gm)" : gm.IsLoadingLevel.ToString();
            }
            catch (Exception exception) { gameLoading = "unknown(" + exception.GetType().Name + ")"; }
            __state = NoteRoomProcessingEnter(loadingLevel, gameLoading, __instance);
        }

        internal static void RoomProcessingExitPostfix(RoomProcessingScope __state, PlayerController __instance, bool __runOriginal)
        {
            NoteRoomProcessingExit(__state, __instance, __runOriginal);
        }

        internal static void PlayerEnterTransitionPrefix(RoomHandler __instance, bool __runOriginal)
        {
            NoteRoomTransition("PlayerEnter", __instance, __runOriginal);
        }

        internal static void PlayerExitTransitionPrefix(RoomHandler __instance, bool __runOriginal)
        {
            NoteRoomTransition("PlayerExit", __instance, __runOriginal);
        }

        /// <summary>
        /// Builds one log fragment for the local player: footprint bounds, the room resolved from
        /// the footprint, the current room, whether the two match, and per-corner cell details.
        /// </summary>
        private string DescribeLocalFootprint()
        {
            GameManager gm = GameManager.Instance;
            PlayerController local = gm == null ? null : gm.PrimaryPlayer;
            if (local == null) { return "nopc"; }
            RoomFootprint footprint = SampleRoomFootprint(local);
            RoomHandler byFootprint = ResolveFootprintRoom(footprint, null);
            RoomHandler cur = local.CurrentRoom;
            return "foot=" + (footprint.Present ? footprint.MinX + "," + footprint.MinY + "-" + footprint.MaxX + "," + footprint.MaxY : "absent") +
                " footRoom(firstAdmission)=" + SafeRoomName(byFootprint) + " curRoom=" + SafeRoomName(cur) + " living=" + IsLivingLocalRoomOccupant(local) +
                " footMatchesCur=" + ((byFootprint != null) && (byFootprint == cur)) + " " + DescribeFootprintCorners(footprint);
        }

        /// <summary>
        /// Samples the four footprint corners in the order lower-left, lower-right, upper-left,
        /// upper-right.
        /// </summary>
        private string DescribeFootprintCorners(RoomFootprint footprint)
        {
            GameManager gm = GameManager.Instance;
            if (!footprint.Present || gm == null || gm.Dungeon == null || gm.Dungeon.data == null) { return "corners=na"; }
            DungeonData data = gm.Dungeon.data;
            string c00 = DescribeCorner(data, "ll", footprint.MinX, footprint.MinY);
            string c10 = DescribeCorner(data, "lr", footprint.MaxX, footprint.MinY);
            string c01 = DescribeCorner(data, "ul", footprint.MinX, footprint.MaxY);
            string c11 = DescribeCorner(data, "ur", footprint.MaxX, footprint.MaxY);
            return "corners[" + c00 + " " + c10 + " " + c01 + " " + c11 + "]";
        }

        private string DescribeCorner(DungeonData data, string tag, int x, int y)
        {
            CellData cell = FootprintCell(data, x, y);
            if (cell == null) { return tag + "=null"; }
            return tag + "{room=" + SafeRoomName(cell.parentRoom) + " exit=" + cell.isExitCell + " door=" + cell.isDoorFrameCell + " internal=" + cell.isRoomInternal + " conn=" + SafeRoomName(cell.connectedRoom1) + "/" + SafeRoomName(cell.connectedRoom2) + "}";
        }

        /// <summary>
        /// Puts the private m_currentlyVisible flag beside the public visibility and IsVisible
        /// values; any read that fails becomes an "unknown(...)" text, so the method does not throw
        /// for a non-null room.
        /// </summary>
        private string DescribeVisibility(RoomHandler room)
        {
            if (room == null) { return "vis=na"; }
            string nativeFlag;
            if (NativeCurrentlyVisible == null) { nativeFlag = "unknown(no-field)"; }
            else
            {
                try
                {
                    object raw = NativeCurrentlyVisible.GetValue(room);
                    nativeFlag = raw is bool ? ((bool)raw).ToString() : "unknown(not-bool)";
                }
                catch (Exception exception) { nativeFlag = "unknown(" + exception.GetType().Name + ")"; }
            }
            string isVisible;
            try { isVisible = room.IsVisible.ToString(); }
            catch (Exception exception) { isVisible = "unknown(" + exception.GetType().Name + ")"; }
            return "vis=" + room.visibility + " m_currentlyVisible=" + nativeFlag + " IsVisible=" + isVisible;
        }

        /// <summary>
        /// Measures occlusion on the four corner cells of the local footprint. A cell shared by
        /// several corners counts toward present but only once in the stats; a footprint inside one
        /// cell gives corners=4/4 and cells=1.
        /// </summary>
        private string DescribeOcclusionMeasured(PlayerController local)
        {
            GameManager gm = GameManager.Instance;
            if (local == null || gm == null || gm.Dungeon == null || gm.Dungeon.data == null) { return "occ=unknown(no-dungeon)"; }
            RoomFootprint footprint = SampleRoomFootprint(local);
            if (!footprint.Present) { return "occ=unknown(no-footprint)"; }
            DungeonData data = gm.Dungeon.data;
            CellData c00 = FootprintCell(data, footprint.MinX, footprint.MinY);
            CellData c10 = FootprintCell(data, footprint.MaxX, footprint.MinY);
            CellData c01 = FootprintCell(data, footprint.MinX, footprint.MaxY);
            CellData c11 = FootprintCell(data, footprint.MaxX, footprint.MaxY);
            int distinct = 0;
            int present = 0;
            int dirty = 0;
            int overridden = 0;
            int unmapped = 0;
            int delayed = 0;
            int shared = 0;
            int minCount = int.MaxValue;
            int maxCount = JammedNoInstanceKey;
            float minOcclusion = float.MaxValue;
            float maxOcclusion = float.MinValue;
            float minTarget = float.MaxValue;
            float maxTarget = float.MinValue;
            float maxDelta = 0f;
            CellData[] cells = new CellData[] { c00, c10, c01, c11 };
            for (int i = 0; i < cells.Length; i++)
            {
                CellData cell = cells[i];
                if (cell == null) { continue; }
                present++;
                bool duplicate = false;
                // Duplicates are found by reference, so only an identical CellData object, not
                // equal data, is skipped.
                for (int j = 0; j < i; j++) { if (ReferenceEquals(cells[j], cell)) { duplicate = true; break; } }
                if (duplicate) { continue; }
                distinct++;
                CellOcclusionData data2 = cell.occlusionData;
                // The target is the visited occlusion when the cell's room exists and is not
                // CURRENT; otherwise, including cells with no room, it is the visible occlusion.
                float target = cell.parentRoom != null && cell.parentRoom.visibility != RoomHandler.VisibilityStatus.CURRENT ? data2.cellVisitedTargetOcclusion : data2.cellVisibleTargetOcclusion;
                if (data2.overrideOcclusion) { overridden++; }
                if (data2.cellOcclusionDirty) { dirty++; }
                if (data2.remainingDelay > 0f) { delayed++; }
                if (data2.sharedRoomAndExitCell) { shared++; }
                if (cell.parentRoom == null) { unmapped++; }
                if (data2.cellRoomVisiblityCount < minCount) { minCount = data2.cellRoomVisiblityCount; }
                if (data2.cellRoomVisiblityCount > maxCount) { maxCount = data2.cellRoomVisiblityCount; }
                if (data2.cellOcclusion < minOcclusion) { minOcclusion = data2.cellOcclusion; }
                if (data2.cellOcclusion > maxOcclusion) { maxOcclusion = data2.cellOcclusion; }
                if (target < minTarget) { minTarget = target; }
                if (target > maxTarget) { maxTarget = target; }
                // maxDelta is the largest gap between a cell's current occlusion and its chosen
                // target, e.g. occlusion 0.8 against target 0.2 gives 0.6.
                float delta = Mathf.Abs(data2.cellOcclusion - target);
                if (delta > maxDelta) { maxDelta = delta; }
            }
            // Every corner cell came back null.
            if (distinct == 0) { return "occ=unknown(no-cells)"; }
            return "occ{ raw[cells=" + distinct + " occl=" + F(minOcclusion) + ".." + F(maxOcclusion) + " dirty=" + dirty + " override=" + overridden + " delay=" + delayed + " shared=" + shared + " visCount=" + (minCount == int.MaxValue ? "?" : minCount + ".." + maxCount) + " unmapped=" + unmapped + "] derived[corners=" + present + "/4 target=" + F(minTarget) + ".." + F(maxTarget) + " maxDelta=" + F(maxDelta) + "]}";
        }

        /// <summary>
        /// Invariant culture with up to three decimals, e.g. 0.12345 becomes "0.123" and 2 becomes
        /// "2".
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Every 2 s of unscaled time this writes one log line, then empties the ring and zeroes
        /// every counter, so each line covers only the last window.
        /// </summary>
        private void TickRoomVisibilityDiagnostic()
        {
            if (!RoomVisibilityDiagnosticsEnabled) { return; }
            try
            {
                float now = UnityEngine.Time.unscaledTime;
                if (now < roomVisDiagNextAt) { return; }
                // The next due time is moved forward before any work, so a dump that throws waits
                // a full period instead of retrying every frame.
                roomVisDiagNextAt = now + 2f;
                GameManager gm = GameManager.Instance;
                PlayerController local = gm == null ? null : gm.PrimaryPlayer;
                RoomHandler cur = local == null ? null : local.CurrentRoom;
                string ring;
                if (roomVisDiagRing.Count == 0) { ring = "-"; }
                else
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    for (int i = 0; i < roomVisDiagRing.Count; i++) { if (i > 0) { sb.Append(" | "); } sb.Append(roomVisDiagRing[i]); }
                    ring = sb.ToString();
                }
                LogBoth("[room-vis-diag] role=" + (IsClient ? "client" : "host") + " session=" + sessionStarted + " hosting=" + hosting + " " + DescribeLocalFootprint() + " " + DescribeVisibility(cur) + " " + DescribeOcclusionMeasured(local) +
                    " suppressed[PlayerExit=" + roomVisSuppressedOnPlayerExit + " OnBecameInvisible=" + roomVisSuppressedOnInvisible + " unknownTarget=" + roomVisSuppressedUnknownTarget + "] occupancyForced=" + roomVisOccupancyForced + " processing=" + roomVisProcessingEntries + "/" + roomVisProcessingExits + " transitions[inScope=" + roomVisTransitionsInScope + " outOfScope=" + roomVisTransitionsOutOfScope + "] ring=" + roomVisDiagRing.Count + " dropped=" + roomVisDiagDropped + " last=[" + ring + "]");
                roomVisDiagRing.Clear();
                roomVisDiagDropped = 0L;
                roomVisSuppressedOnPlayerExit = 0L;
                roomVisSuppressedOnInvisible = 0L;
                roomVisSuppressedUnknownTarget = 0L;
                roomVisOccupancyForced = 0L;
                roomVisProcessingEntries = 0L;
                roomVisProcessingExits = 0L;
                roomVisTransitionsInScope = 0L;
                roomVisTransitionsOutOfScope = 0L;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns "-" for null and "(err)" when GetRoomName throws, so log building never fails on
        /// a room name.
        /// </summary>
        private static string SafeRoomName(RoomHandler room)
        {
            if (room == null) { return "-"; }
            try { return room.GetRoomName(); }
            catch (Exception) { return "(err)"; }
        }

        /// <summary>
        /// Index buffer for a strip of 10 rings of 2 vertices (20 vertices in all): 9 quads of two
        /// triangles each give 54 indices. Ring 0 yields (0,2,1) and (2,3,1), and the next ring
        /// starts at vertex 2.
        /// </summary>
        private static int[] BuildScarfTriangles()
        {
            const int rings = 10;
            const int width = 2;
            int[] triangles = new int[(rings - 1) * 6];
            int cursor = 0;
            for (int ring = 0; ring < rings - 1; ring++)
            {
                triangles[ring * 6] = cursor;
                triangles[ring * 6 + 1] = cursor + 2;
                triangles[ring * 6 + 2] = cursor + 1;
                triangles[ring * 6 + 3] = cursor + 2;
                triangles[ring * 6 + 4] = cursor + 3;
                triangles[ring * 6 + 5] = cursor + 1;
                cursor += width;
            }
            return triangles;
        }

        /// <summary>
        /// Runs only in a started session as host or as a client with a slot above zero, and only
        /// after a session id and epoch exist; sampling is throttled to once per 0.05 s.
        /// </summary>
        private void TickScarfMesh()
        {
            if (!sessionStarted || (!hosting && !IsClient) || IsClient && mySlot <= 0) { return; }
            if (wireSessionId == Guid.Empty || sessionEpoch == 0) { return; }
            if (UnityEngine.Time.unscaledTime - scarfMeshAt < 0.05f) { return; }
            scarfMeshAt = UnityEngine.Time.unscaledTime;
            GameManager game = GameManager.Instance;
            PlayerController player = game == null ? null : game.PrimaryPlayer;
            BlinkPassiveItem blink = null;
            if (player != null && player.passiveItems != null)
            {
                for (int i = 0; i < player.passiveItems.Count; i++)
                {
                    BlinkPassiveItem candidate = player.passiveItems[i] as BlinkPassiveItem;
                    // Takes the first BlinkPassiveItem whose pickup id is 436; the same id is
                    // written into the packet.
                    if (candidate != null && candidate.PickupObjectId == 436) { blink = candidate; break; }
                }
            }
            byte flags = 0, layer = 0;
            float[] vertices = null;
            if (blink != null)
            {
                ScarfAttachmentDoer source = blink.m_scarf;
                // Only a mesh with exactly 20 vertices is captured; its points are flattened into
                // the reused scarfMeshVertices buffer as x,y,z triples (60 floats).
                if (source != null && source.m_mesh != null && source.m_mesh.vertexCount == 20)
                {
                    source.m_mesh.GetVertices(scarfMeshPoints);
                    List<Vector3> points = scarfMeshPoints;
                    vertices = scarfMeshVertices;
                    for (int i = 0; i < points.Count; i++) { vertices[i * 3] = points[i].x; vertices[i * 3 + 1] = points[i].y; vertices[i * 3 + 2] = points[i].z; }
                    // Flag bit 0 is set only when the renderer is enabled and its object is active
                    // in the hierarchy.
                    if (source.m_mr != null && source.m_mr.enabled && source.m_mr.gameObject.activeInHierarchy) { flags |= 0b01; }
                    layer = source.m_mr == null ? (byte)0 : (byte)source.m_mr.gameObject.layer;
                }
            }
            int vertexCount = vertices == null ? 0 : 20;
            // With no scarf, vertices stays null and vertexCount is 0, so the packet reports that
            // the scarf is gone; ShouldSend decides from the time and whether a mesh is present.
            if (!scarfMeshBroadcast.ShouldSend(scarfMeshAt, vertices != null)) { return; }
            uint sequence = ++scarfMeshNextSeq;
            // Zero is skipped when the counter wraps, so a sent sequence is never 0.
            if (sequence == 0) { sequence = ++scarfMeshNextSeq; }
            // The host publishes as slot 0; a client uses its own slot.
            byte[] packet = ScarfMeshWire.Build(IsClient ? mySlot : (byte)0, 436, flags, layer, sequence, vertices, vertexCount, WireRevision);
            if (packet == null) { scarfMeshSendFailed++; return; }
            if (vertices == null) { scarfMeshAbsent++; } else { scarfMeshCaptured++; }
            if (IsClient)
            {
                // A client counts both Sent and BufferConsumed as delivered to the host.
                switch (TrySendWorldPacketToPeer(packet, manualPeer)) { case SendResult.Sent: case SendResult.BufferConsumed: scarfMeshSent++; break; default: scarfMeshSendFailed++; break; }
            }
            else if (BroadcastWorldPacket(packet)) { scarfMeshSent++; }
            else { scarfMeshSendNotConnected++; }
        }

        /// <summary>
        /// Client receiver for frames the host rebroadcasts; copies of this client's own scarf are
        /// counted and dropped.
        /// </summary>
        private void HandleScarfMesh(byte[] data)
        {
            if (!IsClient) { return; }
            byte ownerSlot, flags, layer;
            ushort kind;
            uint sequence;
            float[] vertices;
            ScarfMeshWire.ReadValidated(data, out ownerSlot, out kind, out flags, out layer, out sequence, out vertices);
            if (ownerSlot == mySlot) { scarfMeshOwnSlot++; return; }
            ApplyScarfMesh(ownerSlot, flags, layer, sequence, vertices);
        }

        // Only the connection that owns the claimed slot may publish that slot's scarf;
        // the host applies it and echoes it to everyone.
        private void HandleScarfMeshUplink(byte[] data, Peer connection)
        {
            // Host only. Slot 0 is refused from uplinks, and the original bytes are rebroadcast
            // unchanged after being applied locally.
            if (!hosting || IsClient || connection == null) { return; }
            byte ownerSlot, flags, layer;
            ushort kind;
            uint sequence;
            float[] vertices;
            ScarfMeshWire.ReadValidated(data, out ownerSlot, out kind, out flags, out layer, out sequence, out vertices);
            if (ownerSlot == 0 || ownerSlot != connection.assignedSlot)
            {
                scarfMeshRejected++;
                return;
            }
            ApplyScarfMesh(ownerSlot, flags, layer, sequence, vertices);
            if (!BroadcastWorldPacket(data)) { scarfMeshSendNotConnected++; }
        }

        /// <summary>
        /// Each owner slot keeps its last sequence and rejects a frame unless it is newer by signed
        /// 32-bit difference, so wraparound still counts as newer. With last 0xFFFFFFFF and
        /// sequence 1 the difference is 2 and the frame is kept; equal or older ones are dropped.
        /// </summary>
        private void ApplyScarfMesh(byte ownerSlot, byte flags, byte layer, uint sequence, float[] vertices)
        {
            scarfMeshReceived++;
            uint last;
            if (scarfMeshSeen.TryGetValue(ownerSlot, out last) && unchecked((int)(sequence - last)) <= 0)
            {
                scarfMeshDuplicate++;
                return;
            }
            scarfMeshSeen[ownerSlot] = sequence;
            if (vertices == null)
            {
                // Sender reported no scarf: destroy the view instead of repainting the last mesh.
                DestroyScarfMeshView(ownerSlot);
                scarfMeshAbsentApplied++;
                return;
            }
            RemotePresentation presentation;
            // The owner counts as visible only when a ghost exists for that slot and its
            // presentation is marked visible.
            bool ownerVisible = ghosts.ContainsKey(ownerSlot) && remotePresentations.TryGetValue(ownerSlot, out presentation) && presentation.visible;
            ScarfMeshView view;
            // Views are created on first use. If creation fails the frame is dropped, but its
            // sequence has already been recorded.
            if (!scarfMeshViews.TryGetValue(ownerSlot, out view)) { view = CreateScarfMeshView(ownerSlot); if (view == null) { return; } }
            view.sourceVisible = (flags & 1) != 0;
            ApplyScarfVisibility(ownerSlot, ownerVisible);
            if (view.root.layer != layer) { view.root.layer = layer; }
            // One point is made per x,y,z triple, so 60 floats give 20 vertices to match the
            // triangle strip.
            Vector3[] points = new Vector3[vertices.Length / 3];
            for (int i = 0; i < points.Length; i++) { points[i] = new Vector3(vertices[i * 3], vertices[i * 3 + 1], vertices[i * 3 + 2]); }
            view.mesh.vertices = points;
            view.mesh.RecalculateBounds();
            view.mesh.RecalculateNormals();
            scarfMeshApplied++;
            ScarfMeshLog("apply slot=" + ownerSlot + " visible=" + view.renderer.enabled + " layer=" + layer + " seq=" + sequence);
        }

        /// <summary>
        /// The renderer is shown only when the sender reported its scarf visible and the owner's
        /// presentation is visible; the renderer is written only when that result changes.
        /// </summary>
        private void ApplyScarfVisibility(int ownerSlot, bool presentationVisible)
        {
            ScarfMeshView view;
            if (!scarfMeshViews.TryGetValue(ownerSlot, out view)) { return; }
            bool visible = view.sourceVisible && presentationVisible;
            if (view.renderer.enabled != visible) { view.renderer.enabled = visible; }
        }

    }
}
