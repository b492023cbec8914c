/*
 * Handles players who join a run already in progress, on both host and client. On the host,
 * NoteMidRunJoinAdmitted queues a slot for catch-up. TickMidRunJoiners then waits until that peer
 * reports a position on the host's floor. If any non-downed team member is in a combat or boss
 * room, it downs the joiner into a ghost wait anchored in that room, and revives and grants items
 * once fighting ends. Otherwise it grants floor catch-up items directly. On the client,
 * ApplyHostDirectedGhostWait mirrors the host's coop-life record into local downing and revival,
 * and TickClientHotJoinAutoWarp moves a fresh joiner next to slot 0 once that room is calm. The
 * slot sets and the per-participant floor map carry state between ticks; ResetMidRunJoinState
 * clears them.
 */
using System;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Dungeonator;
using FullSerializer;
using Brave.BulletScript;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Movement speed for the local ghost, computed from the player when a client enters a
        /// host-directed ghost wait.
        /// </summary>
        private float localGhostSpeed;
        /// <summary>
        /// Copy of the host-chosen ghost-wait anchor, stored when the client enters ghost wait.
        /// </summary>
        private Vector2 localDownAnchor;

        /// <summary>
        /// Seat count last pushed to the Steam room state. It starts at -1 so that it differs from
        /// any non-negative count, which makes the first host tick after a reset republish.
        /// </summary>
        private int lastPublishedInRunPeerCount = -1;
        private bool lastPublishedMidRunJoinAllowed;
        /// <summary>
        /// True while the local client sits in a host-directed mid-run ghost wait. The exit branch
        /// of ApplyHostDirectedGhostWait only runs while this is set, and the auto-warp is
        /// suppressed during it.
        /// </summary>
        private bool localMidRunGhostWaiting;
        /// <summary>
        /// Client auto-warp request. It is cleared when the warp happens, when the floor descriptor
        /// already lists this slot, or when ghost wait begins.
        /// </summary>
        private bool clientHotJoinWarpPending;
        /// <summary>
        /// Floor the pending auto-warp belongs to. TickClientHotJoinAutoWarp does nothing unless
        /// myFloor equals it.
        /// </summary>
        private int clientHotJoinWarpFloor;

        /// <summary>
        /// Host-side slots currently held downed in ghost wait, waiting for team combat to end.
        /// </summary>
        private readonly HashSet<int> midRunGhostWaitSlots = new HashSet<int>();
        /// <summary>
        /// Host-side slots admitted mid-run whose catch-up is still owed. GrantMidRunFloorCatchUp
        /// re-adds a slot here when the host lacks pickup capacity.
        /// </summary>
        private readonly HashSet<int> midRunCatchUpPendingSlots = new HashSet<int>();
        /// <summary>
        /// Highest floor whose catch-up each participant has received. It is keyed by participant
        /// identity rather than slot, so a participant is never granted twice for the same or a
        /// lower floor.
        /// </summary>
        private readonly Dictionary<Guid, int> midRunCatchUpGrantedFloorByParticipant = new Dictionary<Guid, int>();

        private void ToggleAllowMidRunJoin()
        {
            // These two menu views let the toggle work before any hosting or Steam host role
            // exists, so the setting can be chosen while creating a session.
            bool allChoiceAllowed =
                networkMenuView == NetworkMenuView.SteamCreate ||
                networkMenuView == NetworkMenuView.Choose;
            // Clients can never toggle. Non-hosts can only toggle from the two menu views above.
            if (IsClient || (!hosting && !SteamIsHostSide() && !allChoiceAllowed))
            {
                return;
            }

            allowMidRunJoin = !allowMidRunJoin;
            LogBoth("MIDRUN-TOGGLE: allowMidRunJoin=" + (allowMidRunJoin ? "1" : "0"));

            // Only the Steam host republishes: before the session starts the room is marked
            // joinable with state "lobby", and after it starts it is marked not joinable with
            // state "in_run".
            if (SteamHasLobby && SteamIsHostSide())
            {
                string liveRoom = sessionStarted ? "in_run" : "lobby";
                SetSteamRoomJoinable(!sessionStarted, liveRoom);
            }

            if (networkMenu != null && networkMenu.IsVisible)
            {
                LayoutMenuPresentation();
            }
        }

        /// <summary>
        /// Restores every mid-run field to its initial value, including the granted-floor map, so
        /// catch-up can be granted again in a new session.
        /// </summary>
        private void ResetMidRunJoinState()
        {
            lastPublishedInRunPeerCount = -1;
            lastPublishedMidRunJoinAllowed = false;
            localMidRunGhostWaiting = false;
            clientHotJoinWarpPending = false;
            clientHotJoinWarpFloor = 0;
            midRunGhostWaitSlots.Clear();
            midRunCatchUpPendingSlots.Clear();
            midRunCatchUpGrantedFloorByParticipant.Clear();
        }

        private void NoteMidRunJoinAdmitted(int slot)
        {
            // Only slots 1 to 3 are tracked; anything else is ignored.
            if (slot <= 0 || slot > 3)
            {
                return;
            }

            // Removing the slot from ghost wait first means a re-admitted slot restarts at the
            // catch-up stage, and TickMidRunJoiners decides again whether it must wait.
            midRunGhostWaitSlots.Remove(slot);
            midRunCatchUpPendingSlots.Add(slot);
            LogBoth("MIDRUN-ADMIT: slot=" + slot + " floor=" + hostFloorCounter);
        }

        /// <summary>
        /// Reports whether the host's room or any tracked peer's room counts as combat under
        /// MidRunJoinRules.ShouldEnterGhostWait. The host room is checked first. activeRoom is the
        /// room that matched; when nothing matches it is left as the host's current room, which may
        /// be non-null even though false is returned.
        /// </summary>
        private bool AnyTeamCombatOrBossRoomActive(
            PlayerController host,
            out RoomHandler activeRoom)
        {
            activeRoom = host != null ? host.CurrentRoom : null;
            if (activeRoom != null)
            {
                bool isSealed = activeRoom.IsSealed;
                bool hasEnemies = activeRoom.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear);
                bool isBossCategory = activeRoom.area != null &&
                                      activeRoom.area.PrototypeRoomCategory ==
                                      PrototypeDungeonRoom.RoomCategory.BOSS;
                // A boss room counts as boss combat only while it is sealed or still has
                // room-clear enemies, so a cleared boss room does not hold joiners back.
                bool isBossCombat = isBossCategory && (isSealed || hasEnemies);
                if (MidRunJoinRules.ShouldEnterGhostWait(isSealed, hasEnemies, isBossCombat))
                {
                    return true;
                }
            }

            // Peers are only considered when they have a position on the host's floor, are not
            // downed in coopLives, and stand inside a room. Downed players therefore never keep a
            // joiner in ghost wait.
            foreach (KeyValuePair<int, Peer> kv in remotePlayers)
            {
                Peer peer = kv.Value;
                if (peer == null || !peer.hasPos || peer.floor != hostFloorCounter)
                {
                    continue;
                }

                CoopLife life;
                if (coopLives.TryGetValue(kv.Key, out life) && life.downed)
                {
                    continue;
                }

                RoomHandler peerRoom = peer.netPos.GetAbsoluteRoom();
                if (peerRoom == null)
                {
                    continue;
                }

                bool isSealed = peerRoom.IsSealed;
                bool hasEnemies = peerRoom.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear);
                bool isBossCategory = peerRoom.area != null &&
                                      peerRoom.area.PrototypeRoomCategory ==
                                      PrototypeDungeonRoom.RoomCategory.BOSS;
                bool isBossCombat = isBossCategory && (isSealed || hasEnemies);
                if (MidRunJoinRules.ShouldEnterGhostWait(isSealed, hasEnemies, isBossCombat))
                {
                    activeRoom = peerRoom;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Host-side driver for mid-run joiners. It first keeps the Steam room state current, then
        /// promotes pending catch-up slots whose peer has arrived on the host floor, then releases
        /// ghost-wait slots whose anchor room has calmed down. It returns early outside an active,
        /// unsettled host session or while the level loads.
        /// </summary>
        private void TickMidRunJoiners()
        {
            if (IsClient || !hosting || !sessionStarted || !LocalVitalsReady() ||
                settlementPending || settlementFinalized)
            {
                return;
            }

            // The Steam state is republished only when the seat count or the mid-run-allowed flag
            // changes, which avoids a room update on every tick.
            int occupiedSeatCount = OccupiedRunSeats();
            bool midRunJoinAllowed = MidRunJoinAllowedInCurrentScene();
            if (SteamHasLobby && SteamIsHostSide())
            {
                if (lastPublishedInRunPeerCount != occupiedSeatCount ||
                    lastPublishedMidRunJoinAllowed != midRunJoinAllowed)
                {
                    lastPublishedInRunPeerCount = occupiedSeatCount;
                    lastPublishedMidRunJoinAllowed = midRunJoinAllowed;
                    SetSteamRoomJoinable(false, "in_run");
                }
            }

            // Nothing below runs unless some slot still needs catch-up or is in ghost wait.
            if (midRunCatchUpPendingSlots.Count == 0 && midRunGhostWaitSlots.Count == 0)
            {
                return;
            }

            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController host = gm != null ? gm.PrimaryPlayer : null;
            if (host == null || gm.IsLoadingLevel)
            {
                return;
            }
            RoomHandler hostRoom = host.CurrentRoom;
            if (hostRoom == null)
            {
                return;
            }

            // Computed once per tick and shared by both phases, so admission and release see the
            // same combat state.
            RoomHandler combatRoom;
            bool teamCombat = AnyTeamCombatOrBossRoomActive(host, out combatRoom);

            if (midRunCatchUpPendingSlots.Count > 0)
            {
                // Ready slots are collected into a list before acting, because acting removes them
                // from the set and GrantMidRunFloorCatchUp may add them back. Changing a HashSet
                // while enumerating it with foreach would throw.
                List<int> ready = null;
                foreach (int slot in midRunCatchUpPendingSlots)
                {
                    Peer peer;
                    // A slot stays pending until its peer has reported a position on the host's
                    // current floor. Slots on another floor or still loading simply wait.
                    if (!remotePlayers.TryGetValue(slot, out peer) || peer == null ||
                        !peer.hasPos || peer.floor != hostFloorCounter)
                    {
                        continue;
                    }

                    if (ready == null)
                    {
                        ready = new List<int>();
                    }
                    ready.Add(slot);
                }

                if (ready != null)
                {
                    for (int i = 0; i < ready.Count; i++)
                    {
                        int slot = ready[i];
                        midRunCatchUpPendingSlots.Remove(slot);
                        // During team combat the joiner watches from the combat room, or from the
                        // host room when none was reported. Otherwise the catch-up is granted at
                        // the host's position.
                        if (teamCombat)
                        {
                            EnterMidRunGhostWait(slot, combatRoom ?? hostRoom, host);
                        }
                        else
                        {
                            GrantMidRunFloorCatchUp(slot, hostRoom, host.CenterPosition);
                        }
                    }
                }
            }

            if (midRunGhostWaitSlots.Count > 0)
            {
                List<int> releases = null;
                foreach (int slot in midRunGhostWaitSlots)
                {
                    // Disconnected slots are queued for release so they leave the set. The second
                    // loop skips them without reviving or granting.
                    if (!CoopSlotConnected(slot))
                    {
                        if (releases == null)
                        {
                            releases = new List<int>();
                        }
                        releases.Add(slot);
                        continue;
                    }

                    // The anchor room is used only when the anchor was set on the current floor
                    // and lies inside a room; otherwise the host room stands in.
                    CoopLife life = GetCoopLife(slot);
                    RoomHandler anchorRoom = life.anchorFloor == hostFloorCounter
                        ? life.anchor.GetAbsoluteRoom() ?? hostRoom
                        : hostRoom;
                    bool isSealed = anchorRoom.IsSealed;
                    bool hasEnemies = anchorRoom.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear);
                    // Release requires both that no team combat is active anywhere and that the
                    // rules accept the anchor room's own sealed and enemy state.
                    if (!teamCombat && MidRunJoinRules.ShouldAutoReviveGhostWait(isSealed, hasEnemies))
                    {
                        if (releases == null)
                        {
                            releases = new List<int>();
                        }
                        releases.Add(slot);
                    }
                }

                if (releases != null)
                {
                    for (int i = 0; i < releases.Count; i++)
                    {
                        int slot = releases[i];
                        // The slot leaves the set before the revive and grant, so a failed or
                        // partial release is not retried through ghost wait.
                        midRunGhostWaitSlots.Remove(slot);
                        if (!CoopSlotConnected(slot))
                        {
                            continue;
                        }

                        ReleaseMidRunGhostWait(slot, hostFloorCounter);
                        CoopLife life = GetCoopLife(slot);
                        RoomHandler catchUpRoom = life.anchorFloor == hostFloorCounter
                            ? life.anchor.GetAbsoluteRoom() ?? hostRoom
                            : hostRoom;
                        // The catch-up drop point is the ghost anchor, unless it is Vector2.zero,
                        // in which case the host's centre is used.
                        Vector2 playPoint = life.anchor != Vector2.zero
                            ? life.anchor
                            : host.CenterPosition;
                        GrantMidRunFloorCatchUp(slot, catchUpRoom, playPoint);
                    }
                }
            }
        }

        /// <summary>
        /// A cell qualifies as a boss anchor when it is walkable by IsWalkableHotJoinCell, its
        /// centre would not make a player fall, and that centre lies in the watched room itself.
        /// </summary>
        private static bool IsSafeBossAnchorCell(Dungeon dungeon, DungeonData data,
                                                 RoomHandler watchRoom, IntVector2 cell)
        {
            if (!IsWalkableHotJoinCell(data, cell))
            {
                return false;
            }

            Vector2 center = cell.ToCenterVector2();
            if (dungeon != null && dungeon.ShouldReallyFall(center))
            {
                return false;
            }

            return center.GetAbsoluteRoom() == watchRoom;
        }

        /// <summary>
        /// Chooses where a ghost-waiting joiner is parked. Outside boss rooms this is the host
        /// position, or the room's centre cell, snapped to a walkable spot. In boss rooms it looks
        /// for a cell near a door and away from the reward pedestal, then a scored scan of the
        /// room's cells, then the snapped room centre.
        /// </summary>
        private static Vector2 SelectMidRunGhostWaitAnchor(RoomHandler watchRoom, PlayerController host)
        {
            // With no room, the host position is snapped; with no host either, Vector2.zero is
            // returned.
            if (watchRoom == null)
            {
                return host != null
                    ? SafeHotJoinWarpPosition(host.CenterPosition)
                    : Vector2.zero;
            }

            bool isBoss = watchRoom.area != null &&
                          watchRoom.area.PrototypeRoomCategory ==
                          PrototypeDungeonRoom.RoomCategory.BOSS;
            Vector2 desired;
            if (!isBoss)
            {
                // The host position is used only when the host stands in the watched room;
                // otherwise the room's centre cell is.
                desired = host != null && host.CurrentRoom == watchRoom
                    ? host.CenterPosition
                    : watchRoom.GetCenterCell().ToCenterVector2();
                return SafeHotJoinWarpPosition(desired);
            }

            // The pedestal position starts at the room's centre cell, is replaced by the override
            // location when set, and otherwise by the prototype's reward-chest cell offset from
            // the area's base position.
            IntVector2 arenaCell = watchRoom.GetCenterCell();
            if (watchRoom.OverrideBossPedestalLocation != null)
            {
                arenaCell = watchRoom.OverrideBossPedestalLocation.Value;
            }
            else if (watchRoom.area != null && !watchRoom.area.IsProceduralRoom &&
                     watchRoom.area.runtimePrototypeData != null &&
                     watchRoom.area.runtimePrototypeData.rewardChestSpawnPosition != IntVector2.NegOne)
            {
                arenaCell = watchRoom.area.basePosition +
                            watchRoom.area.runtimePrototypeData.rewardChestSpawnPosition;
            }
            Vector2 pedestal = arenaCell.ToCenterVector2();

            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            Dungeon dungeon = gm != null ? gm.Dungeon : null;
            DungeonData data = dungeon != null ? dungeon.data : null;
            // Without dungeon data no cell can be tested, so the raw room centre is returned
            // unsnapped.
            if (data == null)
            {
                IntVector2 centerCell = watchRoom.GetCenterCell();
                return centerCell.ToCenterVector2();
            }

            Vector2 arenaCenter = watchRoom.GetCenterCell().ToCenterVector2();
            // Doors leading to an exit room are skipped. For every other door, points 2, 3 and 4
            // tiles inward toward the room centre are probed, each with its 3x3 block of cells.
            // The first safe cell at least 5 units from the pedestal wins.
            if (watchRoom.connectedDoors != null)
            {
                for (int i = 0; i < watchRoom.connectedDoors.Count; i++)
                {
                    DungeonDoorController door = watchRoom.connectedDoors[i];
                    if (door == null)
                    {
                        continue;
                    }
                    RoomHandler other = door.upstreamRoom == watchRoom
                        ? door.downstreamRoom
                        : door.upstreamRoom;
                    if (other != null && other.area != null &&
                        other.area.PrototypeRoomCategory ==
                        PrototypeDungeonRoom.RoomCategory.EXIT)
                    {
                        continue;
                    }

                    Vector2 doorPos = door.transform.position.XY();
                    Vector2 inward = arenaCenter - doorPos;
                    // A door sitting on the room centre gives no inward direction, so it is
                    // skipped rather than normalising a near-zero vector.
                    if (inward.sqrMagnitude < 0.01f)
                    {
                        continue;
                    }
                    inward.Normalize();

                    for (int step = 2; step <= 4; step++)
                    {
                        Vector2 threshold = doorPos + inward * step;
                        IntVector2 t = new IntVector2(
                            Mathf.FloorToInt(threshold.x),
                            Mathf.FloorToInt(threshold.y));
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            for (int dy = -1; dy <= 1; dy++)
                            {
                                IntVector2 candidate = new IntVector2(t.x + dx, t.y + dy);
                                if (!IsSafeBossAnchorCell(dungeon, data, watchRoom, candidate))
                                {
                                    continue;
                                }
                                Vector2 p = candidate.ToCenterVector2();
                                if (Vector2.Distance(p, pedestal) >= 5f)
                                {
                                    return p;
                                }
                            }
                        }
                    }
                }
            }

            // Fallback scan over all room cells. A safe cell at least 5 units from the pedestal
            // scores its distance, plus 100 if all four orthogonal neighbours are walkable. Until
            // some score reaches 100, a closer cell can still win on raw distance alone.
            if (watchRoom.Cells != null)
            {
                float fallbackScore = -1f;
                Vector2 fallback = Vector2.zero;
                for (int i = 0; i < watchRoom.Cells.Count; i++)
                {
                    IntVector2 cell = watchRoom.Cells[i];
                    if (!IsSafeBossAnchorCell(dungeon, data, watchRoom, cell))
                    {
                        continue;
                    }
                    Vector2 p = cell.ToCenterVector2();
                    float d = Vector2.Distance(p, pedestal);
                    bool openLshape = IsWalkableHotJoinCell(
                            data, cell + IntVector2.Left) &&
                        IsWalkableHotJoinCell(data, cell + IntVector2.Right) &&
                        IsWalkableHotJoinCell(data, cell + IntVector2.Up) &&
                        IsWalkableHotJoinCell(data, cell + IntVector2.Down);
                    float score = d + (openLshape ? 100f : 0f);
                    // Trace: the first cell at distance 3 takes the second branch, giving a score
                    // of 3. A later cell at 6 with all neighbours open scores 106 and replaces it.
                    // After that, the second branch can no longer fire, since the score is at
                    // least 100.
                    if (d >= 5f && score > fallbackScore)
                    {
                        fallbackScore = score;
                        fallback = p;
                    }
                    else if (fallbackScore < 100f && d > fallbackScore)
                    {
                        fallbackScore = d;
                        fallback = p;
                    }
                }
                // Vector2.zero doubles as "nothing found" here, so the snapped arena centre is
                // used instead.
                if (fallback != Vector2.zero)
                {
                    return fallback;
                }
            }

            return SafeHotJoinWarpPosition(arenaCenter);
        }

        /// <summary>
        /// Downs the slot's coop life and records the anchor and floor only if it was not already
        /// downed. An already-downed life keeps its existing anchor but is still added to the wait
        /// set.
        /// </summary>
        private void EnterMidRunGhostWait(int slot, RoomHandler watchRoom, PlayerController host = null)
        {
            CoopLife life = GetCoopLife(slot);
            if (!life.downed)
            {
                life.downed = true;
                life.anchor = SelectMidRunGhostWaitAnchor(watchRoom, host);
                life.anchorFloor = hostFloorCounter;
                SetLifePhase(life, 1, 9);
                coopLifeSendTimer = 0f;
            }
            // The slot is added even when it was already downed, so TickMidRunJoiners will later
            // release it.
            midRunGhostWaitSlots.Add(slot);
            LogBoth("MIDRUN-GHOST-WAIT: slot=" + slot + " floor=" + hostFloorCounter +
                    " anchor=" + life.anchor);
        }

        /// <summary>
        /// Revives a ghost-waiting slot on the given floor. It does nothing for a life that is not
        /// downed, or once settlement is pending or final.
        /// </summary>
        private void ReleaseMidRunGhostWait(int slot, int floor)
        {
            CoopLife life = GetCoopLife(slot);
            if (!life.downed || settlementPending || settlementFinalized)
            {
                return;
            }

            // For reason 9 the life record is revived in place, as a boss-kind revival with no
            // rescuer and zero progress, and broadcast. Any other reason goes through
            // CommitCoopRevival with rescuer -1, and logging only happens if that commit reports
            // success.
            if (life.reason == 9)
            {
                life.downed = false;
                life.reviveFloor = floor;
                life.revival = CoopRevivalKind.Boss;
                life.progress = 0f;
                life.rescuer = -1;
                SetLifePhase(life, 4, 9);
                life.committedPublished = false;
                BroadcastCoopLife();
                LogBoth("MIDRUN-AUTO-REVIVE: slot=" + slot + " floor=" + floor +
                        " deaths=" + life.deaths);
                return;
            }

            if (CommitCoopRevival(slot, life.deaths, -1, floor, CoopRevivalKind.Boss))
            {
                LogBoth("MIDRUN-AUTO-REVIVE: slot=" + slot + " floor=" + floor);
            }
        }

        /// <summary>
        /// Client-side mirror of the host's coop-life record for this client's slot. It enters
        /// local ghost wait when the host marks the life downed with reason 9 on this floor, and
        /// leaves it when the host reports a revival on this floor. It does nothing unless the
        /// record's identity matches this participant and the client has settled on its floor.
        /// </summary>
        private void ApplyHostDirectedGhostWait()
        {
            if (!IsClient || !sessionStarted || settlementFinalized || mySlot <= 0)
            {
                return;
            }
            CoopLife lifeState;
            if (!coopLives.TryGetValue(mySlot, out lifeState) || lifeState == null ||
                lifeState.identity != participantId)
            {
                return;
            }

            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController pl = gm != null ? gm.PrimaryPlayer : null;
            if (pl == null || gm.IsFoyer || gm.IsLoadingLevel || clientLoadingFloor != null ||
                lastFollowedFloor != myFloor)
            {
                return;
            }

            // The entry branch runs only while the client is not yet locally downed, so it fires
            // once per wait.
            if (!localDowned && lifeState.downed &&
                lifeState.reason == 9 && lifeState.anchorFloor == myFloor)
            {
                // A pit fall is recovered before warping, so the warp and downing start from a
                // standing player.
                RecoverCoopPitFall(pl);
                localDownAnchor = lifeState.anchor;
                Vector2 point = SafeHotJoinWarpPosition(lifeState.anchor);
                if (point != Vector2.zero)
                {
                    // The player is warped only when more than 1 unit from the snapped anchor,
                    // because sqrMagnitude is compared against 1.
                    Vector2 drift = point - pl.CenterPosition;
                    if (drift.sqrMagnitude > 1f)
                    {
                        pl.WarpToPoint(point, false, true);
                    }
                }
                // Entering the anchor's room forces a room change when needed, and records the
                // room among explored ghost rooms.
                RoomHandler room = point != Vector2.zero ? point.GetAbsoluteRoom() : null;
                if (room != null)
                {
                    ghostExploredRooms.Add(room);
                    if (pl.CurrentRoom != room)
                    {
                        pl.ForceChangeRoom(room);
                    }
                }
                if (gm.MainCameraController != null)
                {
                    gm.MainCameraController.ForceToPlayerPosition(pl);
                }
                localGhostSpeed = ComputeLocalGhostSpeed(pl);
                localMidRunGhostWaiting = true;
                clientHotJoinWarpPending = false;
                ProtectCoopPlayer(pl);
                localDowned = true;
                // localDowned is set before the native downing call, and the mid-run flag before
                // that, so the exit branch can recognise this wait later.
                ApplyCoopDowningNative(pl, null);
                if (room != null)
                {
                    ghostExploredRooms.Add(room);
                    ShowGhostRoom(room, pl, true);
                }
                localLifePhase = 1;
                LogBoth("MIDRUN-CLIENT-GHOST-WAIT: slot=" + mySlot +
                        " death=" + localVitals.deaths + " floor=" + myFloor +
                        " pos=" + pl.CenterPosition);
                return;
            }

            // The exit branch requires a local mid-run wait, a host life that is no longer downed,
            // a revive floor matching this floor, and a phase of 4, 5 or 0.
            if (localDowned && localMidRunGhostWaiting && !lifeState.downed &&
                lifeState.reviveFloor == myFloor &&
                (lifeState.phase == 4 ||
                 lifeState.phase == 5 ||
                 lifeState.phase == 0))
            {
                Vector2 point = SafeHotJoinWarpPosition(lifeState.anchor);
                if (point != Vector2.zero)
                {
                    Vector2 drift = point - pl.CenterPosition;
                    // The exit warp tolerates more drift than the entry warp: up to 2 units, since
                    // sqrMagnitude is compared against 4.
                    if (drift.sqrMagnitude > 4f)
                    {
                        pl.WarpToPoint(point, false, true);
                    }
                }
                RestoreCoopPlayer(true);
                // RestoreCoopPlayer may leave the player downed. The wait flags are cleared only
                // on success, so the branch runs again on a later call.
                if (!localDowned)
                {
                    localMidRunGhostWaiting = false;
                    localLifePhase = 0;
                    localRecoveryStart = 0f;
                    LogBoth("MIDRUN-CLIENT-GHOST-EXIT: slot=" + mySlot +
                            " death=" + localVitals.deaths + " floor=" + myFloor);
                }
            }
        }

        // A mid-run joiner is warped only once the host's position on the
        // current floor is outside a sealed or enemy-occupied room.
        private void TickClientHotJoinAutoWarp()
        {
            // No warp is attempted while downed or ghost waiting, or while the client is loading
            // or on a floor other than the requested one.
            if (!IsClient || !sessionStarted || !clientHotJoinWarpPending ||
                localDowned || localMidRunGhostWaiting)
            {
                return;
            }
            if (clientLoadingFloor != null || lastFollowedFloor != myFloor ||
                myFloor != clientHotJoinWarpFloor)
            {
                return;
            }

            FloorDescriptor descriptor = currentFloorDescriptor;
            // A generation-1 descriptor whose lobbyMembers bit for this slot is set means this
            // slot is listed for the floor, so the request is dropped. For example, slot 2 tests
            // mask 1 << 2 = 4.
            if (descriptor != null && descriptor.generation == 1 &&
                mySlot > 0 && (descriptor.lobbyMembers & (1 << mySlot)) != 0)
            {
                clientHotJoinWarpPending = false;
                return;
            }

            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController pl = gm != null ? gm.PrimaryPlayer : null;
            if (pl == null || gm.IsFoyer || gm.IsLoadingLevel || !LocalVitalsReady())
            {
                return;
            }

            // The target is slot 0's networked position, and only when it is on this floor.
            Peer local;
            if (!remotePlayers.TryGetValue(0, out local) || local == null ||
                !local.hasPos || local.floor != myFloor)
            {
                return;
            }

            RoomHandler room = local.netPos.GetAbsoluteRoom();
            if (room == null)
            {
                return;
            }
            // The request stays pending while that room is sealed or has room-clear enemies, and
            // is retried on a later call.
            if (room.IsSealed || room.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear))
            {
                return;
            }

            Vector2 safe = SafeHotJoinWarpPosition((Vector2)local.netPos);
            pl.WarpToPoint(safe, false, true);
            clientHotJoinWarpPending = false;
            LogBoth("MIDRUN-CLIENT-WARP: slot=" + mySlot + " floor=" + myFloor +
                    " to=" + safe);
        }

        /// <summary>
        /// Snaps a desired point to somewhere walkable. The point itself is kept, unsnapped, if its
        /// cell is walkable. Otherwise the square rings at radius 1 to 4 around the cell are
        /// searched, then a random visible clear spot in the point's room is tried. The original
        /// point is returned when all of these fail, or when no dungeon data exists.
        /// </summary>
        private static Vector2 SafeHotJoinWarpPosition(Vector2 desired)
        {
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            Dungeon dungeon = gm != null ? gm.Dungeon : null;
            if (dungeon == null || dungeon.data == null)
            {
                return desired;
            }

            IntVector2 center = new IntVector2(
                Mathf.FloorToInt(desired.x), Mathf.FloorToInt(desired.y));
            if (IsWalkableHotJoinCell(dungeon.data, center))
            {
                return desired;
            }
            // Only the border of each ring is tested, where |dx| or |dy| equals the radius. Radius
            // 1 tests 8 cells and radius 2 tests 16. Cells are scanned by dx then dy, and the
            // first walkable cell's centre is returned.
            for (int radius = 1; radius <= 4; radius++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    for (int dy = -radius; dy <= radius; dy++)
                    {
                        if (Mathf.Abs(dx) != radius && Mathf.Abs(dy) != radius)
                        {
                            continue;
                        }
                        IntVector2 candidate = new IntVector2(center.x + dx, center.y + dy);
                        if (IsWalkableHotJoinCell(dungeon.data, candidate))
                        {
                            return candidate.ToCenterVector2();
                        }
                    }
                }
            }

            RoomHandler room = desired.GetAbsoluteRoom();
            if (room != null)
            {
                IntVector2? nullableSpot = room.GetRandomVisibleClearSpot(1, 1);
                if (nullableSpot != null)
                {
                    return nullableSpot.Value.ToCenterVector2();
                }
            }
            return desired;
        }

        /// <summary>
        /// A cell counts as walkable when it is in bounds and valid, has cell data of type FLOOR,
        /// and is neither occupied nor trapped.
        /// </summary>
        private static bool IsWalkableHotJoinCell(DungeonData data, IntVector2 cell)
        {
            if (data == null || !data.CheckInBoundsAndValid(cell))
            {
                return false;
            }

            CellData cellData = data[cell];
            return cellData != null && cellData.type == CellType.FLOOR &&
                   !cellData.isOccupied && !cellData.containsTrap;
        }

        /// <summary>
        /// Maps a catch-up quality index onto item quality, clamping both ends: 0 or below gives D,
        /// 1 gives C, 2 gives B, and 3 or above gives A, so -1 gives D and 7 gives A.
        /// </summary>
        private static PickupObject.ItemQuality QualityFromIndex(int index)
        {
            if (index <= 0)
            {
                return PickupObject.ItemQuality.D;
            }
            if (index == 1)
            {
                return PickupObject.ItemQuality.C;
            }
            if (index == 2)
            {
                return PickupObject.ItemQuality.B;
            }
            return PickupObject.ItemQuality.A;
        }

        // Host-side catch-up grant for a mid-run joiner: guns, passives and
        // keys for the current floor, handed over directly.
        private void GrantMidRunFloorCatchUp(int slot, RoomHandler room,
                                              Vector2 anchorPos)
        {
            // The host floor counter is clamped to at least 1 before looking up the package.
            int floor = hostFloorCounter > 0 ? hostFloorCounter : 1;
            MidRunCatchUpPackage package = MidRunJoinRules.GetFloorCatchUp(floor);
            // Empty packages and unknown participants return without recording anything, so they
            // may be looked at again on a later floor.
            if (!package.HasRewards)
            {
                return;
            }
            Guid participant = ParticipantForSlot(slot);
            if (participant == Guid.Empty)
            {
                return;
            }

            // A participant already granted this floor or a later one gets nothing more.
            int grantedFloor;
            if (midRunCatchUpGrantedFloorByParticipant.TryGetValue(
                    participant, out grantedFloor) && grantedFloor >= floor)
            {
                return;
            }

            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController host = gm != null ? gm.PrimaryPlayer : null;
            RewardManager rewards = gm != null ? gm.RewardManager : null;
            if (host == null || rewards == null)
            {
                return;
            }

            // Requested items are counted together. When the host lacks capacity for all of them,
            // the slot is re-queued instead of receiving a partial grant.
            int itemCount = package.Guns + package.Passives + package.Keys;
            if (itemCount > 0 && !HasHostPickupCapacity(itemCount))
            {
                // Keep the debt and retry on a later host frame.
                midRunCatchUpPendingSlots.Add(slot);
                return;
            }

            // The floor is recorded before any item is rolled, so an exception part-way through is
            // logged and never leads to a second grant for this floor.
            midRunCatchUpGrantedFloorByParticipant[participant] = floor;
            try
            {
                int gunsGiven = 0;
                PickupObject.ItemQuality gunQuality =
                    QualityFromIndex(package.GunQualityIndex);
                for (int i = 0; i < package.Guns; i++)
                {
                    GameObject go = rewards.GetItemForPlayer(
                        host, rewards.GunsLootTable, gunQuality,
                        null, false, null, false, null, false,
                        RewardManager.RewardSource.UNSPECIFIED);
                    // A rolled gun-table object without a Gun component is dropped, and the count
                    // of guns given stays lower than requested.
                    Gun gun = go != null ? go.GetComponent<Gun>() : null;
                    if (gun != null && CommitDirectHostPickup(gun, (byte)slot, anchorPos))
                    {
                        gunsGiven++;
                    }
                }

                int passivesGiven = 0;
                PickupObject.ItemQuality passiveQuality =
                    QualityFromIndex(package.PassiveQualityIndex);
                for (int i = 0; i < package.Passives; i++)
                {
                    PickupObject givePickup = null;
                    // Draw until a passive item lands, or the cap runs out.
                    const int PassiveRollCap = 6;
                    // Each passive draws at most 6 rolls. A PassiveItem ends the loop. The first
                    // other pickup seen is kept as a fallback, which is handed over when no
                    // passive appears.
                    for (int attempt = 0; attempt < PassiveRollCap; attempt++)
                    {
                        GameObject go = rewards.GetItemForPlayer(
                            host, rewards.ItemsLootTable, passiveQuality,
                            null, false, null, false, null, false,
                            RewardManager.RewardSource.UNSPECIFIED);
                        if (go == null)
                        {
                            continue;
                        }
                        PassiveItem passive = go.GetComponent<PassiveItem>();
                        if (passive != null)
                        {
                            givePickup = passive;
                            break;
                        }
                        if (givePickup == null)
                        {
                            givePickup = go.GetComponent<PickupObject>();
                        }
                    }
                    if (givePickup != null && CommitDirectHostPickup(givePickup, (byte)slot, anchorPos))
                    {
                        passivesGiven++;
                    }
                }

                int keysGiven = 0;
                // Keys are skipped when the pickup database has no instance or the id lookup
                // returns nothing. Each key is a separate direct pickup from the same template.
                if (package.Keys > 0 && PickupObjectDatabase.HasInstance)
                {
                    const int VanillaKeyPickupId = 67;
                    PickupObject keyTemplate = PickupObjectDatabase.GetById(
                        VanillaKeyPickupId);
                    if (keyTemplate != null)
                    {
                        for (int i = 0; i < package.Keys; i++)
                        {
                            if (CommitDirectHostPickup(keyTemplate, (byte)slot, anchorPos))
                            {
                                keysGiven++;
                            }
                        }
                    }
                }

                // Counts are logged as given over requested, so short grants show up in the log.
                LogBoth("MIDRUN-CATCHUP: slot=" + slot + " floor=" + floor +
                        " guns=" + gunsGiven + "/" + package.Guns +
                        " (direct) passives=" + passivesGiven + "/" + package.Passives +
                        " (direct) keys=" + keysGiven + "/" + package.Keys + " (direct)");
            }
            catch (Exception e)
            {
                LogBoth("MIDRUN-CATCHUP-ERROR: slot=" + slot + " " + e.GetType().Name +
                        ": " + e.Message);
            }
        }

        /// <summary>
        /// Checks whether a byte range is a well-formed packet for one of the listed opcodes. The
        /// return value says whether the opcode is handled here, and valid holds the shape check.
        /// Unlisted opcodes return false with valid false.
        /// </summary>
        private static bool TryValidateMidWorldRange(byte[] data, int offset, int length, byte opcode, out bool valid)
        {
            PacketSlice packet = new PacketSlice(data, offset, length);
            switch (opcode)
            {
                case 113:
                case 114:
                    valid = IsCompleteRocketPacketSlice(packet);
                    return true;
                case 121:
                    valid = IsCompletePlayerMeshSlice(packet);
                    return true;
                case 123:
                    valid = IsCompletePlayerViewportSlice(packet);
                    return true;
                case 124:
                    valid = IsCompleteTableFlipSlice(packet);
                    return true;
                case 125:
                    valid = IsCompleteEnvironmentStateSlice(packet);
                    return true;
                case 127:
                    valid = MovingHazardWire.ValidSlice(packet, WireRevision);
                    return true;
                case 130:
                    valid = Instance != null && IsCompletePlayerNamePacketSlice(packet);
                    return true;
                // Opcode 134 is checked against the raw array, offset and length rather than the
                // slice. Its decoded baseline fields and error are discarded; only the validity
                // result is kept.
                case 134:
                {
                    uint baselineId;
                    ushort baselineTick;
                    int opCount;
                    uint checksum;
                    GoopWireError error;
                    valid = GoopWire.ValidateBaselineAppliedRange(data, offset, length, WireRevision,
                        out baselineId, out baselineTick, out opCount, out checksum, out error);
                    return true;
                }
                case 139:
                    valid = ValidEnemyStatusPacketSlice(packet);
                    return true;
                case 144:
                    valid = JammedRules.IsAssignShapeSlice(packet, WireRevision);
                    return true;
                case 145:
                    valid = JammedRules.IsStateShapeSlice(packet, WireRevision);
                    return true;
                case 146:
                    valid = LordOfTheJammedRules.IsPulseShapeSlice(packet, WireRevision);
                    return true;
                case 147:
                    valid = LordOfTheJammedRules.IsStateShapeSlice(packet, WireRevision);
                    return true;
                case 150:
                    valid = ShrineRules.IsUseShapeSlice(packet, WireRevision);
                    return true;
                case 151:
                    valid = ShrineRules.IsStateShapeSlice(packet, WireRevision);
                    return true;
                case 155:
                    valid = ChestCarryWire.ValidateCarrySlice(packet);
                    return true;
                case 156:
                    valid = ChestCarryWire.ValidateCarryAckSlice(packet);
                    return true;
                case 157:
                    valid = ChestCarryWire.ValidateCarryRemoveSlice(packet);
                    return true;
                case 158:
                    valid = CompanionsWire.IsStateShapeSlice(packet, WireRevision);
                    return true;
                case 159:
                    valid = CompanionsWire.IsEndsShapeSlice(packet, WireRevision);
                    return true;
                default:
                    valid = false;
                    return false;
            }
        }

        /// <summary>
        /// The packet must be exactly 32 bytes with byte 7 equal to WireRevision (255) and
        /// byte 6 either 0 or 1. When byte 6 is 1, nothing else is checked. When it is 0, byte 27
        /// and the trailing uint at 28 (bytes 28–31) must agree: either 255 with a zero value, or a
        /// slot from 0 to 3 with a non-zero value.
        /// </summary>
        private static bool IsCompleteTableFlipSlice(PacketSlice data)
        {
            // Trace: a 32-byte packet with revision byte 255, byte 6 equal to 0, slot byte 2 and
            // trailing uint 5 passes, while slot byte 4 fails.
            if (data.Length != 32 || data[7] != WireRevision || data[6] > 1)
            {
                return false;
            }
            if (data[6] == 1)
            {
                return true;
            }
            if (data[27] == 255)
            {
                return data.ReadUInt32(28) == 0u;
            }
            return data[27] <= 3 &&
                   data.ReadUInt32(28) != 0u;
        }
    }
}
