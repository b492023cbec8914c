using System;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        // Floor and lobby load barrier. On floor 1 of a lobby start (lobbyLoadMembers holds two or
        // more seats) every member's input stays locked until the host has seen a ready packet
        // (type 12) on floor 1 from each member seat, or the deadline set at session start has
        // passed. The host then begins gameplay and sends type 170 (24 bytes: slot 0, byte 6 0,
        // 8-11 the session epoch, 12-15 the floor, 1) to each member until that member's ready
        // packets carry the acknowledgement (byte 6 = 1, kept in lobbyLoadAcks).
        private const string LobbyLoadInput = "etgm-lobby-load";
        private const string NetworkRestartInput = "etgm-network-restart";
        // Seconds a client waits on a held floor (clientFloorWait) before giving up on it.
        private const float ClientFloorWaitSeconds = 120f;
        private readonly Guid[] lobbyLoadReadyOwner = new Guid[4];
        private readonly PeerHandle[] lobbyLoadReadyHandle = new PeerHandle[4];
        private readonly uint[] lobbyLoadReadyOrigin = new uint[4];

        private bool LobbyLoadBarrierActive()
        {
            return sessionStarted && lobbyLoadMembers != 0 && !lobbyGameplayBegun &&
                (IsClient ? myFloor <= 1 && mySlot > 0 && (lobbyLoadMembers & (1 << mySlot)) != 0 : hostFloorCounter == 1);
        }

        private void HoldLobbyLoadInput()
        {
            if (!LobbyLoadBarrierActive()) return;
            PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (player == null || lobbyLoadLockedPlayer == player) return;
            ReleaseLobbyLoadInput();
            player.SetInputOverride(LobbyLoadInput);
            lobbyLoadLockedPlayer = player;
        }

        private void ReleaseLobbyLoadInput()
        {
            PlayerController player = lobbyLoadLockedPlayer;
            lobbyLoadLockedPlayer = null;
            if (player != null) player.ClearInputOverride(LobbyLoadInput);
        }

        private void ReleaseNetworkRestartInput()
        {
            if (!networkRestartInputHeld) return;
            networkRestartInputHeld = false;
            PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (player != null) player.ClearInputOverride(NetworkRestartInput);
        }

        /// <summary>Runs from TickExplicitFloor on both sides.</summary>
        private void TickLobbyLoadBarrier()
        {
            if (!LobbyLoadBarrierActive())
            {
                if (lobbyLoadLockedPlayer != null) ReleaseLobbyLoadInput();
                if (!IsClient && lobbyGameplayBegun && hostFloorCounter == 1) SendLobbyGameplayBegin();
                return;
            }
            // A player that appeared after the hold was first asked for (or was replaced by a
            // load) is locked here.
            HoldLobbyLoadInput();
            if (IsClient) return;
            if (hostFloorLoading || currentFloorDescriptor == null || !NativeFloorReady(currentFloorDescriptor)) return;
            byte ready = 1;
            foreach (Peer peer in peers.Values)
            {
                if (peer != null && peer.assignedSlot > 0 && peer.assignedSlot <= 3 && peer.loadedFloor == 1 &&
                    LobbySeatReadyBindingMatches(peer))
                    ready |= (byte)(1 << peer.assignedSlot);
            }
            // Every frozen member loaded, and the owned seats are still the frozen set.
            bool all = FoyerLobbyRules.CanBeginGameplay(lobbyLoadMembers, LobbySeatReservationMask(), ready, true);
            bool expired = Time.unscaledTime >= lobbyLoadDeadline;
            if (!all && !expired) return;
            lobbyGameplayBegun = lobbyGameplayBeginSeen = true;
            lobbyBeginBroadcastAt = 0f;
            ReleaseLobbyLoadInput();
            LogBoth("LOBBY-LOAD-BEGIN members=" + lobbyLoadMembers + " ready=" + ready + " waited=" +
                (Time.unscaledTime - lobbyLoadStartedAt).ToString("0.0") + "s" + (all ? "" : " (deadline passed)"));
            SendLobbyGameplayBegin();
        }

        /// <summary>Host: sends type 170 every 0.5 s to each member seat that has not acknowledged it
        /// yet.</summary>
        private void SendLobbyGameplayBegin()
        {
            byte pending = (byte)(lobbyLoadMembers & ~(lobbyLoadAcks | 1) & LobbyAckSeatsStillBound());
            if (pending == 0 || Time.unscaledTime < lobbyBeginBroadcastAt) return;
            lobbyBeginBroadcastAt = Time.unscaledTime + 0.5f;
            byte[] packet = BuildPacket(170, 0, Vector3.zero, 0, 0, 0);
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(sessionEpoch), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(1), 0, packet, 12, 4);
            foreach (Peer peer in peers.Values)
            {
                if (peer != null && peer.assignedSlot > 0 && peer.assignedSlot <= 3 &&
                    (pending & (1 << peer.assignedSlot)) != 0)
                    SendTo(packet, peer.handle);
            }
        }

        /// <summary>Client: the host's type 170. Begins gameplay on floor 1 of this epoch and frees
        /// the input; the next ready packets carry the acknowledgement.</summary>
        private void AcceptLobbyGameplayBegin(byte[] packet)
        {
            if (!IsClient || !sessionStarted || packet == null || packet.Length < 16) return;
            if (BitConverter.ToUInt32(packet, 8) != sessionEpoch || BitConverter.ToInt32(packet, 12) != 1) return;
            if (lobbyGameplayBegun) return;
            lobbyGameplayBegun = lobbyGameplayBeginSeen = true;
            ReleaseLobbyLoadInput();
            // The acknowledgement goes out with the next ready packet at once.
            floorReadySendTimer = 0f;
            LogBoth("LOBBY-LOAD-BEGIN received slot=" + mySlot + " epoch=" + sessionEpoch);
        }

        private void DrawLobbyLoadNotice()
        {
            if (!LobbyLoadBarrierActive() || Foyer.DoMainMenu) return;
            string notice = MenuText("Waiting for every player to load", "等待全部玩家加载完成");
            if (!IsClient)
                notice += " (" + Mathf.Max(0, Mathf.CeilToInt(lobbyLoadDeadline - Time.unscaledTime)) + "s)";
            float hs = HudScale();
            float w = Mathf.Min(520f * hs, Screen.width - 32f * hs);
            UiSkin.DrawBanner(UiSkin.BannerRect(Screen.width * 0.5f, 90f * hs, w, 44f * hs), notice,
                Mathf.Max(14, Mathf.RoundToInt(14f * hs)));
        }

        /// <summary>A held floor wait belongs to the wire session, slot, host and descriptor it was
        /// taken under; a wait that no longer matches is dropped and the tick ends.</summary>
        private bool ClientFloorWaitMatches()
        {
            FloorDescriptor wait = clientFloorWait;
            bool matches = wait != null && clientFloorWaitWire == wireSessionId && clientFloorWaitSlot == mySlot &&
                (!clientFloorWaitHost.IsValid || clientFloorWaitHost.Equals(manualPeer)) &&
                currentFloorDescriptor != null && wait.epoch == currentFloorDescriptor.epoch &&
                wait.generation == currentFloorDescriptor.generation;
            if (!matches)
            {
                clientFloorWait = null;
                clientFloorNativeWaitStarted = false;
            }
            return matches;
        }

        private bool ClientFloorWaitExpired()
        {
            return clientFloorWait != null && clientFloorNativeWaitStarted &&
                Time.realtimeSinceStartup - clientFloorWaitStartedAt > ClientFloorWaitSeconds;
        }

        /// <summary>Gives up on the held floor: floor work stops until ResetFloorDescriptors, the
        /// input locks are lifted and the client returns to the foyer.</summary>
        private void FailClientFloorWait()
        {
            FloorDescriptor wait = clientFloorWait;
            clientFloorWaitFailed = true;
            clientFloorWait = null;
            ReleaseLobbyLoadInput();
            ReleaseNetworkRestartInput();
            linkError = "The host's floor did not load in time.";
            pendingFoyerRestart = true;
            TraceFloorTransition("floor-wait-failed", true);
            LogBoth("CLIENT-FLOOR-WAIT-FAILED floor=" + (wait != null ? wait.generation : -1) + " epoch=" +
                (wait != null ? wait.epoch : 0u) + " waited=" + (Time.realtimeSinceStartup - clientFloorWaitStartedAt).ToString("0.0") + "s");
        }

        private void DrawClientFloorWaitNotice()
        {
            if (!IsClient || !sessionStarted || Foyer.DoMainMenu) return;
            string notice;
            if (clientFloorWaitFailed) notice = MenuText("The host's floor could not be loaded", "无法加载主机楼层");
            else if (clientFloorWait != null) notice = MenuText("Loading the host's floor", "正在加载主机楼层");
            else return;
            float hs = HudScale();
            float w = Mathf.Min(520f * hs, Screen.width - 32f * hs);
            UiSkin.DrawBanner(UiSkin.BannerRect(Screen.width * 0.5f, 90f * hs, w, 44f * hs), notice,
                Mathf.Max(14, Mathf.RoundToInt(14f * hs)));
        }

        /// <summary>The native game stands on the descriptor's floor: no load or generation runs,
        /// the dungeon and the player exist and the last loaded level is the descriptor's
        /// scene.</summary>
        private static bool NativeFloorReady(FloorDescriptor floor)
        {
            if (floor == null || !GameManager.HasInstance) return false;
            GameManager gm = GameManager.Instance;
            if (gm.IsLoadingLevel || gm.IsFoyer || Dungeon.IsGenerating || gm.Dungeon == null || gm.Dungeon.data == null ||
                gm.PrimaryPlayer == null) return false;
            GameLevelDefinition level = gm.GetLastLoadedLevelDefinition();
            return level != null && level.dungeonSceneName == floor.scene;
        }

        private string NativeFloorReadyBreakdown(FloorDescriptor floor)
        {
            if (floor == null) return "nativeReady=[descriptor=none]";
            if (!GameManager.HasInstance) return "nativeReady=[game=none]";
            GameManager gm = GameManager.Instance;
            GameLevelDefinition level = gm.GetLastLoadedLevelDefinition();
            return "nativeReady=[loading=" + gm.IsLoadingLevel + " foyer=" + gm.IsFoyer + " generating=" + Dungeon.IsGenerating +
                " dungeon=" + (gm.Dungeon != null) + " data=" + (gm.Dungeon != null && gm.Dungeon.data != null) +
                " player=" + (gm.PrimaryPlayer != null) + " level=" + (level == null ? "none" : level.dungeonSceneName) +
                " want=" + floor.scene + " ready=" + NativeFloorReady(floor) + "]";
        }

        /// <summary>This side has finished loading the descriptor's floor of the current epoch and
        /// the native game stands on it.</summary>
        private bool FloorAlreadyStandsHere(FloorDescriptor floor)
        {
            if (floor == null || !sessionStarted || floor.epoch != sessionEpoch) return false;
            if (IsClient)
            {
                if (clientLoadingFloor != null || lastFollowedFloor != floor.generation || myFloor != floor.generation) return false;
            }
            else if (hostFloorLoading || hostFloorCounter != floor.generation) return false;
            return NativeFloorReady(floor);
        }

        /// <summary>Client: the current descriptor's floor is loaded, followed and in place.</summary>
        private bool ClientFloorEstablished()
        {
            return IsClient && mySlot != 0 && currentFloorDescriptor != null && followLoadTimer < 0f &&
                currentFloorDescriptor.generation == myFloor && FloorAlreadyStandsHere(currentFloorDescriptor);
        }

        /// <summary>Client recovery or host continuation for this floor is complete (the host has
        /// none): no journal restore runs and no recovery descriptor is queued.</summary>
        private bool ExplicitFloorRecoveryReady()
        {
            if (!IsClient) return true;
            return (!clientRecoveryRequired || clientRecoveryApplied) &&
                (!clientHostResumeRequired || clientHostResumeApplied) &&
                !clientJournalRestoreActive && pendingRecoveryFloor == null;
        }

        /// <summary>Environment objects may be read, indexed and replayed: the floor stands here,
        /// no generation assembly is open and the local player stands in a room of the current
        /// dungeon.</summary>
        private bool EnvironmentSceneReady()
        {
            if (!sessionStarted || generationAssemblyOpen || currentFloorDescriptor == null) return false;
            if (IsClient ? !ClientFloorEstablished() : !FloorAlreadyStandsHere(currentFloorDescriptor)) return false;
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            return player.CurrentRoom != null && GameManager.Instance.Dungeon.data.rooms.Contains(player.CurrentRoom);
        }

        /// <summary>Client: adopts a floor descriptor from the host (queued by QueueRecoveryFloor).
        /// A new epoch starts a fresh client session; a newer floor of the same epoch opens the
        /// next floor. TickExplicitFloor then loads it after the follow delay.</summary>
        private void ApplyRecoveryFloor(FloorDescriptor floor)
        {
            if (floor == null || !IsClient) return;
            bool changed = !sessionStarted || floor.epoch != sessionEpoch;
            if (sessionStarted && changed && unchecked((int)(floor.epoch - sessionEpoch)) < 0) return;
            if (!changed && currentFloorDescriptor != null && floor.generation <= currentFloorDescriptor.generation) return;
            if (!changed && floor.generation < myFloor) return;
            if (changed)
            {
                ResetClientRecoveryForEpoch(floor.epoch);
                ResetRemotePoseState("session-epoch");
                ResetCombatSession();
                ResetFloorDescriptors();
                sessionEpoch = floor.epoch;
                sessionStarted = true;
                myFloor = 0;
                lastFollowedFloor = 0;
                ResetHeartStorageSession();
                ClearEnemies();
                ResetIncomeState();
                RequestIncomeBaseline("session-start");
            }
            else if (floor.generation > myFloor)
            {
                ClearEnemies();
                BeginBlankFloorNamespace(myFloor, floor.generation);
                ResetHeartStorageFloor();
            }
            currentFloorDescriptor = floor;
            myFloor = floor.generation;
            sessionSeedCache = floor.seed;
            teamCloneSlot = floor.cloneSlot;
            clientArkReset = floor.arkReset;
            InvalidateRemoteFloorPosition();
            if (floor.generation == 1 && floor.lobbyMembers != 0 && !lobbyGameplayBegun)
            {
                lobbyLoadMembers = floor.lobbyMembers;
                // A seat outside the load set skips the barrier (as on slot assignment).
                if (mySlot > 0 && (lobbyLoadMembers & (1 << mySlot)) == 0)
                {
                    lobbyLoadMembers = 0;
                    lobbyGameplayBegun = lobbyGameplayBeginSeen = true;
                }
            }
            // The same follow delay as a session-control follow; the load itself waits for the
            // player and the generation snapshot.
            followLoadTimer = 1.5f;
            pendingStartSeen = false;
            BeginClientFloorTiming(floor);
            BeginFloorTransitionTrace(floor);
            LogBoth("Session " + floor.epoch + " floor descriptor " + floor.generation + " destination=" + floor.scene +
                " seed=" + floor.seed + (changed ? " (new epoch)" : ""));
        }
    }
}
