/*
 * Handles map teleports in a multiplayer session. HandleMapTeleportRequest checks that a requested
 * position has whole-number coordinates in a bounded range and lies inside a known room, then
 * answers with a verdict packet. ExecuteMapTeleport moves every local player into a target room
 * only after several game-state guards pass. Counter fields record the outcomes, and
 * DescribeMapTeleport formats them into one diagnostic string.
 */
using System;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// Reused buffer, cleared on each DescribeMapTeleport call instead of allocating a new
        /// builder.
        /// </summary>
        private readonly StringBuilder mapTeleportDiagScratch = new StringBuilder();
        /// <summary>
        /// These counters are read only by DescribeMapTeleport; in the code shown, only the
        /// executed, granted and rejected counters are incremented.
        /// </summary>
        private long mapTeleportRequestsSent;
        private long mapTeleportRequestRetries;
        private long mapTeleportGranted;
        private long mapTeleportRejected;
        private long mapTeleportTimeouts;
        private long mapTeleportExecuted;
        private long mapTeleportVisitedRefused;
        private long mapTeleportStaleVerdicts;

        private void ExecuteMapTeleport(RoomHandler target) {
            GameManager gameManager = GameManager.Instance;
            if (target == null || gameManager == null) {
                return;
            }
            // Each early return here leaves every counter unchanged.
            if (gameManager.IsLoadingLevel || clientBossIntro || localDowned) {
                return;
            }
            if (Minimap.Instance != null && Minimap.Instance.PreventAllTeleports) {
                return;
            }
            if (GameUIRoot.Instance != null && GameUIRoot.Instance.DisplayingConversationBar) {
                return;
            }
            // In the tutorial, a target whose teleporters are inactive is still accepted.
            if (!target.TeleportersActive && !gameManager.InTutorial) {
                LogBoth("Map teleport cancelled: target teleporter no longer active: " + target.GetRoomName());
                return;
            }
            PlayerController[] players = gameManager.AllPlayers;
            if (players == null) {
                return;
            }
            // All players are checked before anyone moves, so a room that forbids leaving blocks
            // the whole group rather than stranding it partway.
            for (int i = 0; i < players.Length; i++) {
                PlayerController player = players[i];
                if (player != null && player.CurrentRoom != null && player.CurrentRoom.CompletelyPreventLeaving) {
                    return;
                }
            }
            for (int i = 0; i < players.Length; i++) {
                PlayerController player = players[i];
                if (player != null) {
                    player.AttemptTeleportToRoom(target, false, false);
                }
            }
            // Counted once per teleport, not once per player.
            mapTeleportExecuted++;
        }

        private void HandleMapTeleportRequest(byte[] data, EtgMultiplayerPlugin.Peer connection) {
            byte slot;
            uint requestId;
            float x, y;
            // A malformed request or a missing connection counts as a rejection and gets no
            // verdict packet.
            if (!MapTeleportWire.ReadRequest(data, WireRevision, out slot, out requestId, out x, out y) || connection == null) {
                mapTeleportRejected++;
                return;
            }
            byte granted = 0;
            // Reason 2 stays when the game state or coordinates fail the checks, 1 means no room
            // at the position, and 0 means granted.
            byte reason = 2;
            GameManager gameManager = GameManager.Instance;
            // For example, (12.0, -4.0) passes, while 12.5 fails the floor test and NaN fails
            // every comparison. The range keeps the int cast below within bounds.
            if (gameManager != null && gameManager.Dungeon != null && gameManager.Dungeon.data != null
                && x == Math.Floor((double)x) && y == Math.Floor((double)y)
                && x >= -100000f && x <= 100000f && y >= -100000f && y <= 100000f) {
                IntVector2 position = new IntVector2((int)x, (int)y);
                RoomHandler room = gameManager.Dungeon.data.GetAbsoluteRoomFromPosition(position);
                if (room != null) {
                    granted = 1;
                    reason = 0;
                } else {
                    reason = 1;
                }
            }
            if (granted == 1) {
                mapTeleportGranted++;
            } else {
                mapTeleportRejected++;
            }
            byte[] verdict = MapTeleportWire.BuildVerdict(requestId, granted, reason);
            SendWorldPacket(verdict, connection.handle);
        }

        private string DescribeMapTeleport() {
            mapTeleportDiagScratch.Length = 0;
            mapTeleportDiagScratch.Append("maptp=");
            // Order: executed/granted/rejected/timeouts/visited-refused/stale/sent/retries, e.g.
            // "maptp=3/4/1/0/0/0/5/2".
            mapTeleportDiagScratch.Append(mapTeleportExecuted).Append('/').Append(mapTeleportGranted).Append('/').Append(mapTeleportRejected).Append('/').Append(mapTeleportTimeouts).Append('/').Append(mapTeleportVisitedRefused).Append('/').Append(mapTeleportStaleVerdicts).Append('/').Append(mapTeleportRequestsSent).Append('/').Append(mapTeleportRequestRetries);
            return mapTeleportDiagScratch.ToString();
        }
    }
}
