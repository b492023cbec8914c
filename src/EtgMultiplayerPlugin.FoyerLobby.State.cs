/*
 * Keeps the pre-run foyer lobby in step between a host and up to three clients, with slots 0 to 3
 * packed as bits in byte masks, bit 0 being the host. The host owns the lobby state: members,
 * readiness, foyer arrival, start stage, rules, names and seat holds. It bumps lobbyRevision on
 * every change and broadcasts a fixed 148-byte state packet from SendLobbyStateTo. Clients adopt
 * that state in AcceptLobbyState only when the epoch matches and the revision is not older.
 * Dropped peers keep their seat for 30 seconds before ReleaseLobbyHold frees it, and membership or
 * rule changes clear readiness through ResetLobbyReadiness.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using ILogger = BepInEx.Logging.ILogger;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        // Room helpers. The ready/start messages carry the host epoch and each
        // packet carries a per-client request id so stale confirmations cannot
        // revive another member's readiness or let readiness diverge by client.
        private void DrawAssemblyHint(Vector2 point, string text)
        {
            // Draws nothing unless a live player exists outside loading and boss intros, and the
            // point is within 12 world units of the player (144 is 12 squared).
            GameManager manager = GameManager.Instance;
            if (manager == null || manager.MainCameraController == null ||
                manager.PrimaryPlayer == null || manager.IsLoadingLevel ||
                GameManager.IsBossIntro ||
                ((Vector2)manager.PrimaryPlayer.transform.position - point).sqrMagnitude > 144f)
            {
                return;
            }
            // A negative z means the point is behind the camera. Off-screen points are also
            // skipped, so the tip never clamps onto an edge for an unseen target.
            Vector3 screen = manager.MainCameraController.Camera.WorldToScreenPoint(point);
            if (screen.z < 0f || screen.x < 0f || screen.x > Screen.width || screen.y < 0f || screen.y > Screen.height) return;
            // The width is 240 scaled pixels but capped to the screen minus a 16-pixel margin. At
            // scale 2 on a 400-wide screen, min(480, 368) gives 368.
            float scale = HudScale(), width = Mathf.Min(240f * scale, Screen.width - 16f * scale);
            // x centres the tip on the point and clamps it to an 8-pixel margin. y flips from
            // bottom-origin screen space to top-origin GUI space and lifts the tip 50 scaled
            // pixels above the point.
            float x = Mathf.Clamp(screen.x - width * .5f, 8f * scale, Screen.width - width - 8f * scale),
                y = Mathf.Clamp(Screen.height - screen.y - 50f * scale, 8f * scale, Screen.height - 32f * scale);
            UiSkin.DrawTip(new Rect(x, y, width, 24f * scale), text,
                Mathf.Max(12, Mathf.RoundToInt(12f * scale)));
        }
        /// <summary>
        /// Shown only in an unpaused foyer before the session starts, and only to a host or client,
        /// never in solo play.
        /// </summary>
        private void DrawFoyerGateHint()
        {
            GameManager manager = GameManager.Instance;
            if (manager == null || !manager.IsFoyer || manager.IsPaused || sessionStarted ||
                (!hosting && !IsClient)) return;
            // The rush floor is the anchor when rush assembly is on and the floor exists;
            // otherwise the party door is used. With neither available, nothing is drawn.
            bool rush = UseFoyerRushAssembly() && foyerRushFloor != null;
            if (!rush && foyerPartyDoor == null) return;
            int party = CountLobbyMembers(lobbyMembers);
            // During stage 2 the hint shows the countdown in lobbySeconds. Otherwise it shows
            // ready members over total members, for example 2/3.
            if (party > 0) DrawAssemblyHint(rush ? foyerRushFloor.UnitCenter : FoyerAssemblyPoint(foyerPartyDoor),
                lobbyStage == 2
                    ? "出发 " + lobbySeconds
                    : "等待全员集合 " + CountLobbyMembers(lobbyReady) + "/" + party);
        }
        /// <summary>
        /// The shared precondition for changing readiness, accepting ready requests and sending
        /// start acks: the foyer is loaded, unpaused and has a player object.
        /// </summary>
        private bool LocalFoyerReady()
        {
            GameManager manager = GameManager.Instance;
            return manager != null && manager.IsFoyer && !manager.IsLoadingLevel &&
                !manager.IsPaused && manager.PrimaryPlayer != null && manager.PrimaryPlayer.gameObject != null;
        }
        /// <summary>
        /// Starts at 1 so the host bit is always set. A peer adds its slot bit only while lastRx is
        /// under 8, and held seats add theirs so a disconnected player keeps membership. With live
        /// peers in slots 1 and 3 and slot 2 held, the result is 1|2|4|8 = 15.
        /// </summary>
        private byte ConnectedLobbyMembers()
        {
            byte mask = 1;
            foreach (KeyValuePair<PeerHandle, Peer> pair in peers)
                if (pair.Value.assignedSlot > 0 && pair.Value.lastRx < 8f)
                    mask |= (byte)(1 << pair.Value.assignedSlot);
            foreach (int slot in lobbyHolds.Keys)
                mask |= (byte)(1 << slot);
            return mask;
        }
        /// <summary>
        /// False while any live peer still lacks a slot, lacks content verification or needs
        /// recovery. A peer whose lastRx is 8 or more no longer blocks.
        /// </summary>
        private bool LobbyAdmissionsClear()
        {
            foreach (Peer peer in peers.Values)
                if (peer.lastRx < 8f && (peer.assignedSlot == 0 || !peer.contentVerified || peer.recoveryRequired)) return false;
            return true;
        }
        /// <summary>
        /// Every member bit other than the local slot needs a remote player entry with a known
        /// identity; one missing entry makes the result false.
        /// </summary>
        private bool LobbyCharactersKnown()
        {
            int local = IsClient ? mySlot : 0;
            for (int index = 0; index <= 3; index++) if ((lobbyMembers & (1 << index)) != 0 && index != local)
                {
                    Peer peer;
                    if (!remotePlayers.TryGetValue(index, out peer) || !peer.hasIdentity) return false;
                }
            return true;
        }
        /// <summary>
        /// Bit 0 is set when this side has a Steam lobby. Held seats keep the origin bit they had,
        /// and each connected peer in slots 1 to 3 then sets or clears its bit by handle type,
        /// which overrides any held value.
        /// </summary>
        private byte ConnectedLobbySteamOriginMask()
        {
            byte mask = SteamHasLobby ? (byte)1 : (byte)0;
            // Preserve a departed Steam client's intended mode for its
            // reconnect window.
            mask |= (byte)(lobbySteamOriginMask & lobbyHoldMask);
            foreach (KeyValuePair<PeerHandle, Peer> pair in peers)
            {
                Peer peer = pair.Value;
                if (peer == null || peer.assignedSlot < 1 || peer.assignedSlot > 3) continue;
                byte slotBit = (byte)(1 << peer.assignedSlot);
                if (IsSteamPeerHandle(pair.Key)) mask |= slotBit;
                else mask = (byte)(mask & ~slotBit);
            }
            return mask;
        }

        /// <summary>
        /// Returns to a no-lobby state. Epoch 0 makes SendLobbyStateTo, ready requests and
        /// foyer-ready sends no-ops until a new epoch is set, and rules return to 1.
        /// </summary>
        private void ResetFoyerLobby()
        {
            ResetFoyerRushEntry();
            lobbyEpoch = lobbyRevision = lobbyStartId = lobbySeenRevision = 0;
            lobbyMembers = lobbyReady = lobbyAcks = lobbyStage = lobbyFoyerMask = 0;
            lobbyRules = 1;
            lobbyConflictMask = 0;
            lobbyReturning = lobbyReadyPending = false;
            lobbyBroadcastAt = 0f;
            foyerGateDiagnosticAt = lobbyStartDiagnosticAt =
                lobbyReadyEpochDiagnosticAt = foyerReadyEpochDiagnosticAt =
                lobbyStateEpochDiagnosticAt = 0f;
            lobbyNames.Clear();
            foyerLobbyEvents.Clear();
            lobbyHolds.Clear();
            lobbyHoldMask = 0;
            lobbySteamOriginMask = 0;
            lastPublishedLobbyHoldMask = 0;
            Array.Clear(lobbyHoldSeconds, 0, lobbyHoldSeconds.Length);
            lobbyHostLostAt = -1f;
            foyerLobbyCollapsed = true;
            teamEntryCommitted = clientTeamEntryGranted = false;
            teamLeaveConfirmUntil = 0f;
            teamRoomJoined = false;
            teamOwnSlot = 0;
            Array.Clear(lobbyAcknowledgedRequests, 0, lobbyAcknowledgedRequests.Length);
            lobbyLocalCharacter = 255;
            foyerLanScanned = false;
            foyerLanAddresses.Clear();
            foyerLanIndex = 0;
            HideFoyerLobby();
        }

        /// <summary>
        /// Records the current epoch as retired so AcceptLobbyState refuses any late state from it,
        /// then resets everything.
        /// </summary>
        private void RetireFoyerLobby()
        {
            bool returningParty = hosting && !IsClient && sessionStarted;
            // A host returning a started party closes its Steam room to new joins before anything
            // else changes.
            if (returningParty && SteamHasLobby) SetSteamRoomJoinable(false, "returning");
            lobbyRetiredEpoch = lobbyEpoch;
            ResetFoyerLobby();
            // ResetFoyerLobby clears lobbyReturning and lobbyHolds, so both must be set after it.
            // Participants with no valid, known or recently heard handle get a 30-second seat
            // hold.
            lobbyReturning = returningParty;
            if (returningParty)
                foreach (Peer peer in participants.Values)
                    if (peer.assignedSlot > 0 && peer.assignedSlot <= 3 &&
                        (!peer.handle.IsValid || !peers.ContainsKey(peer.handle) || peer.lastRx >= 8f))
                        lobbyHolds[peer.assignedSlot] = Time.unscaledTime + 30f;
        }
        /// <summary>
        /// Keeps only the three newest events, dropping the oldest first; null or empty text is
        /// ignored and not logged.
        /// </summary>
        private void NoteLobbyEvent(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (foyerLobbyEvents.Count >= 3) foyerLobbyEvents.RemoveAt(0);
            foyerLobbyEvents.Add(text);
            LogBoth("LOBBY_EVENT " + text);
        }
        /// <summary>
        /// Compares slot bits one by one. From 0b0011 to 0b0101, slot 1 reports P2 left and slot 2
        /// reports P3 joined, since slots show as P plus one.
        /// </summary>
        private void NoteMemberMaskChange(byte previous, byte current)
        {
            for (int slot = 0; slot <= 3; slot++)
            {
                bool oldBit = (previous & (1 << slot)) != 0, newBit = (current & (1 << slot)) != 0;
                if (oldBit != newBit) NoteLobbyEvent((slot == 0 ? MenuText("Host", "主机") : "P" + (slot + 1)) +
                    (newBit ? MenuText(" joined", " 加入") : MenuText(" left", " 离开")));
            }
        }
        /// <summary>
        /// Host-only and only before the session starts, while a lobby epoch exists or a party is
        /// returning. The peer needs a client slot and a participant id, and its slot must not
        /// already be held.
        /// </summary>
        private bool TryHoldLobbySeat(PeerHandle handle, Peer peer)
        {
            if (!hosting || IsClient || sessionStarted ||
                (lobbyEpoch == 0 && !lobbyReturning) || peer == null ||
                peer.assignedSlot < 1 || peer.participantId == Guid.Empty ||
                lobbyHolds.ContainsKey(peer.assignedSlot)) return false;
            // The connection is closed, but the Peer record stays in participants under its id
            // with an empty handle, so a reconnect within 30 seconds can reclaim it.
            DiscardConnectionWork(peer);
            CloseHostPeer(handle, "expired");
            peer.lastRx = 0f;
            peer.handle = new PeerHandle();
            participants[peer.participantId] = peer;
            lobbyHolds[peer.assignedSlot] = Time.unscaledTime + 30f;
            lobbyHoldMask |= (byte)(1 << peer.assignedSlot);
            NoteLobbyEvent("P" + (peer.assignedSlot + 1) + MenuText(" lost connection; seat held 30s", " 掉线，保留席位 30 秒"));
            // Readiness is cleared because the party changed. The revision bump and broadcast then
            // carry the new hold mask and countdown to clients.
            ResetLobbyReadiness();
            lobbyRevision++;
            SendLobbyState();
            return true;
        }
        private bool LobbySeatHeld(int slot) { return lobbyHolds.ContainsKey(slot); }
        /// <summary>
        /// Does nothing unless a hold existed. It does not broadcast; ClearLobbyHoldAndResend adds
        /// the send.
        /// </summary>
        private void ClearLobbyHold(int slot)
        {
            if (!lobbyHolds.Remove(slot)) return;
            lobbyHoldMask &= (byte)~(1 << slot);
            lobbyHoldSeconds[slot] = 0;
            NoteLobbyEvent("P" + (slot + 1) + MenuText(" reconnected", " 已重连"));
            ResetLobbyReadiness();
            lobbyRevision++;
        }
        private bool ClearLobbyHoldAndResend(int slot)
        {
            if (!lobbyHolds.ContainsKey(slot)) return false;
            ClearLobbyHold(slot); SendLobbyState(); return true;
        }
        /// <summary>
        /// Runs when a hold expires. It removes the hold, the participant record and its Steam
        /// participant, any live handle, the remote player, the name and the member and foyer bits,
        /// then clears readiness and broadcasts.
        /// </summary>
        private void ReleaseLobbyHold(int slot)
        {
            lobbyHolds.Remove(slot); lobbyHoldMask &= (byte)~(1 << slot);
            lobbyHoldSeconds[slot] = 0;
            Peer departed = null;
            foreach (KeyValuePair<Guid, Peer> pair in participants)
                if (pair.Value.assignedSlot == slot) { departed = pair.Value; break; }
            // Free the original Steam account only if the original client did
            // not reconnect before the seat reservation expired.
            if (departed != null)
            {
                ReleaseSteamParticipant(departed.participantId);
                participants.Remove(departed.participantId);
                if (departed.handle.IsValid) RemovePeerAndRetire(departed.handle);
            }
            RemoveRemotePlayer(slot);
            lobbyNames.Remove(slot); lobbyMembers &= (byte)~(1 << slot); lobbyFoyerMask &= (byte)~(1 << slot);
            NoteLobbyEvent("P" + (slot + 1) + MenuText(" reconnect window expired", " 重连保留超时，已离开"));
            ResetLobbyReadiness(); lobbyRevision++; SendLobbyState();
        }
        /// <summary>
        /// Outside the host's pre-session lobby, all holds are dropped and the mask is zeroed.
        /// </summary>
        private void UpdateLobbyHolds()
        {
            if (!hosting || IsClient || sessionStarted)
            {
                if (lobbyHolds.Count != 0) lobbyHolds.Clear();
                lobbyHoldMask = 0; return;
            }
            // Expired slots are collected first because ReleaseLobbyHold removes entries from
            // lobbyHolds, which cannot happen while that dictionary is being enumerated.
            List<int> expired = null;
            foreach (KeyValuePair<int, float> pair in lobbyHolds) if (Time.unscaledTime >= pair.Value)
                {
                    if (expired == null) expired = new List<int>(); expired.Add(pair.Key);
                }
            if (expired != null) for (int index = 0; index < expired.Count; index++) ReleaseLobbyHold(expired[index]);
            // The mask is rebuilt from the remaining keys so it always matches lobbyHolds after
            // expiry.
            lobbyHoldMask = 0; foreach (int slot in lobbyHolds.Keys) lobbyHoldMask |= (byte)(1 << slot);
        }

        /// <summary>
        /// The host can remove slots 1 to 3 only while idle (stage 0) in a ready foyer.
        /// </summary>
        private void RemoveLobbyMember(int slot, Guid expectedIdentity)
        {
            if (!hosting || IsClient || sessionStarted || lobbyStage != 0 || slot < 1 ||
                slot > 3 || expectedIdentity == Guid.Empty || !LocalFoyerReady()) return;
            PeerHandle handle = new PeerHandle();
            Peer peer = null;
            foreach (KeyValuePair<PeerHandle, Peer> pair in peers)
                if (pair.Value.assignedSlot == slot) { handle = pair.Key; peer = pair.Value; break; }
            // expectedIdentity must match the peer now in that slot, so a stale removal aimed at a
            // seat that has changed hands does nothing.
            if (peer == null || peer.participantId != expectedIdentity) return;
            // Non-Steam handles yield an empty id, which is never added to the removed Steam ids.
            string removedSteamId = IsSteamPeerHandle(handle) ? SteamIdOfPeer(handle) : "";
            lobbyRemovedIdentities.Add(peer.participantId);
            if (removedSteamId.Length > 0) lobbyRemovedSteamIds.Add(removedSteamId);
            NoteLobbyEvent(MenuText("Removed ", "已移出 ") + "P" + (slot + 1));
            // The removal notice is queued while the handle is still known, before the peer is
            // retired and its connection dropped.
            QueueLobbyRemoval(peer.participantId, peer.admissionAttempt, handle, slot,
                false);
            RemovePeerAndRetire(handle);
            DropConnection(handle, peer, "removed");
            ReleaseDepartedSeat(peer, "lobby-removed");
            // Membership is recomputed from live peers and holds, and the foyer mask is trimmed so
            // it never keeps a bit for a departed member.
            lobbyMembers = ConnectedLobbyMembers();
            lobbyFoyerMask &= lobbyMembers;
            SendLobbyState();
        }

        private void AcceptLobbyKick(byte[] packet)
        {
            // Only a zero in byte 6 is treated as a removal; any other value is ignored.
            if (packet[6] == 0) AcceptLobbyRemoval(packet);
        }

        /// <summary>
        /// Reopens the Steam room only if a start was under way. Zeroing the acknowledged request
        /// ids lets each client's next request id count as new.
        /// </summary>
        private void ResetLobbyReadiness()
        {
            if (lobbyStage != 0 && SteamHasLobby) SetSteamRoomJoinable(true, "lobby");
            ResetFoyerRushEntry();
            lobbyStage = lobbyReady = lobbyAcks = 0; lobbyReadyPending = false;
            lobbyRevision++; lobbyBroadcastAt = 0f;
            Array.Clear(lobbyAcknowledgedRequests, 0, lobbyAcknowledgedRequests.Length);
        }
        /// <summary>
        /// Only the idle host can toggle the rules. The refusal message appears only when the host
        /// is mid-departure or returning.
        /// </summary>
        private void ToggleLobbyRules()
        {
            if (!hosting || IsClient || sessionStarted || lobbyEpoch == 0 ||
                lobbyStage != 0 || lobbyReturning)
            {
                if (hosting && !IsClient && (lobbyStage != 0 || lobbyReturning))
                    NoteLobbyEvent(MenuText("Rules cannot change while departing or returning", "出发/返回过程中不能修改规则"));
                return;
            }
            lobbyRules = FoyerLobbyRules.ToggleSameCharacter(lobbyRules);
            NoteLobbyEvent(MenuText("Room rules changed: same character ", "房间规则已修改：重复角色 ") +
                (FoyerLobbyRules.SameCharacterAllowed(lobbyRules) ? MenuText("allowed", "允许") : MenuText("forbidden", "禁止")) + MenuText(" (readiness cleared)", "（准备已清空）"));
            // Readiness is cleared because a rule change can invalidate the characters members
            // readied with.
            ResetLobbyReadiness();
            SendLobbyState();
        }
        /// <summary>
        /// Stores the character identity plus one per slot, so 0 means unknown. The local slot
        /// comes from PrimaryPlayer and other slots come from remote players that have an identity.
        /// </summary>
        private void CollectLobbyCharacterMask()
        {
            Array.Clear(lobbyCharacterMask, 0, lobbyCharacterMask.Length);
            int local = IsClient ? mySlot : 0;
            if (GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null)
                lobbyCharacterMask[local] = (byte)((int)GameManager.Instance.PrimaryPlayer.characterIdentity + 1);
            for (int slot = 0; slot <= 3; slot++)
            {
                Peer remote;
                if (slot == local || !remotePlayers.TryGetValue(slot, out remote) ||
                    remote == null || !remote.hasIdentity) continue;
                lobbyCharacterMask[slot] = (byte)(remote.charIdentity + 1);
            }
        }
        /// <summary>
        /// Returns the lowest set slot, so 0b1100 gives 2. An empty mask also returns 0.
        /// </summary>
        private static int FirstConflictSlot(byte mask)
        {
            for (int slot = 0; slot < 4; slot++)
                if ((mask & (1 << slot)) != 0) return slot;
            return 0;
        }
        /// <summary>
        /// An invalid default handle makes SendLobbyStateTo broadcast to all peers.
        /// </summary>
        private void SendLobbyState() { SendLobbyStateTo(new PeerHandle()); }
        /// <summary>
        /// Packet 166 layout: byte 6 members, 7 wire revision, 8-11 epoch, 12-15 revision, 16
        /// ready, 17 stage, 18 countdown, 19 foyer mask, 20-23 start id, 24-123 four 25-byte name
        /// fields, 124-139 acknowledged request ids, 140 hold mask, 141-143 hold seconds, 144
        /// rules, 145 Steam origin mask.
        /// </summary>
        private void SendLobbyStateTo(PeerHandle target)
        {
            if (!hosting || IsClient || lobbyEpoch == 0) return;
            byte[] packet = new byte[148];
            WritePacketHeader(packet, 166, 0, Vector3.zero, 0, 0, 0);
            packet[6] = lobbyMembers;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(lobbyEpoch), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(lobbyRevision), 0, packet, 12, 4);
            packet[16] = lobbyReady; packet[17] = lobbyStage;
            // Seconds are rounded up and clamped to 0-3, so 2.3 seconds left sends 3 and a passed
            // deadline sends 0.
            packet[18] = lobbyStage == 2
                ? (byte)Mathf.Clamp(Mathf.CeilToInt(lobbyCountdownAt - Time.unscaledTime), 0, 3)
                : (byte)0;
            packet[19] = lobbyFoyerMask;
            Array.Copy(BitConverter.GetBytes(lobbyStartId), 0, packet, 20, 4);
            packet[140] = lobbyHoldMask;
            for (int slot = 1; slot <= 3; slot++)
            {
                float at;
                packet[140 + slot] = lobbyHolds.TryGetValue(slot, out at)
                    ? (byte)Mathf.Clamp(Mathf.CeilToInt(at - Time.unscaledTime), 0, 30)
                    : (byte)0;
            }
            // The origin mask is narrowed to current members and also stored, so the host keeps
            // what it sent.
            lobbySteamOriginMask = (byte)(ConnectedLobbySteamOriginMask() & lobbyMembers);
            packet[144] = lobbyRules;
            packet[145] = lobbySteamOriginMask;
            // The host's own name is refreshed into slot 0 on every send.
            if (!string.IsNullOrEmpty(localPlayerName)) lobbyNames[0] = SteamRoomText.Clean(localPlayerName, 24);
            for (int slot = 0; slot <= 3; slot++)
            {
                string name;
                if (lobbyNames.TryGetValue(slot, out name))
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(SteamRoomText.Clean(name, 24));
                    // Each name field is a length byte followed by the UTF-8 bytes; slots without
                    // a name keep length 0.
                    packet[24 + 25 * slot] = (byte)bytes.Length;
                    Array.Copy(bytes, 0, packet, 25 + 25 * slot, bytes.Length);
                }
                Array.Copy(BitConverter.GetBytes(lobbyAcknowledgedRequests[slot]), 0, packet, 124 + 4 * slot, 4);
            }
            if (target.IsValid) SendTo(packet, target);
            else
            {
                BroadcastPacket(packet);
                // Only broadcasts set the next time: 0.5 seconds ahead while idle and 0.15 seconds
                // during a start.
                lobbyBroadcastAt = Time.unscaledTime + (lobbyStage == 0 ? .5f : .15f);
            }
        }
        /// <summary>
        /// Clients ask the host and wait for an echo. The host sets its own bit 0 directly,
        /// cancelling any start in progress first.
        /// </summary>
        private void SetOwnLobbyReady(bool desired)
        {
            if (sessionStarted || !LocalFoyerReady() || mySlot > 3) return;
            if (IsClient)
            {
                if (mySlot == 0 || lobbyEpoch == 0 || !HasManualPeer) return;
                lobbyReadyDesired = desired; lobbyReadyPending = true;
                // Zero is skipped on wraparound because 0 stands for no acknowledged request, so
                // 0xFFFFFFFF goes to 1.
                ++lobbyRequestId; if (lobbyRequestId == 0) ++lobbyRequestId;
                lobbyRequestAt = 0f; SendLobbyReadyRequest();
            }
            else if (hosting)
            {
                if (lobbyStage != 0) CancelLobbyStart();
                if (desired) lobbyReady |= 1;
                else lobbyReady &= 254;
                lobbyRevision++;
                SendLobbyState();
            }
        }
        private void SendLobbyReadyRequest()
        {
            // Payload: byte 6 holds the desired readiness, bytes 8-11 the epoch and bytes 12-15
            // the request id. lobbyRequestAt is set 0.4 seconds ahead after each send.
            if (!lobbyReadyPending || !IsClient || lobbyEpoch == 0 || mySlot == 0) return;
            byte[] packet = BuildPacket(165, mySlot, Vector3.zero, 0, 0, 0);
            packet[6] = lobbyReadyDesired ? (byte)1 : (byte)0;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(lobbyEpoch), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(lobbyRequestId), 0, packet, 12, 4);
            SendTo(packet, manualPeer); lobbyRequestAt = Time.unscaledTime + .4f;
        }
        private void AcceptLobbyReady(byte[] packet, PeerHandle from)
        {
            if (!hosting || IsClient || sessionStarted || !LocalFoyerReady()) return;
            uint epoch = BitConverter.ToUInt32(packet, 8);
            // Epoch mismatches are dropped, and their log line is limited to once per second.
            if (epoch != lobbyEpoch)
            {
                if (Time.unscaledTime >= lobbyReadyEpochDiagnosticAt)
                {
                    lobbyReadyEpochDiagnosticAt = Time.unscaledTime + 1f;
                    LogBoth("Lobby epoch refused: source=" + "AcceptLobbyReady" +
                        " received=" + epoch + " current=" + lobbyEpoch);
                }
                return;
            }
            Peer peer;
            // The sender must be a live, content-verified client that is a member and has reached
            // the foyer.
            if (!peers.TryGetValue(from, out peer) || peer.assignedSlot < 1 || peer.assignedSlot > 3 ||
                !peer.contentVerified || peer.lastRx >= 8f) return;
            byte bit = (byte)(1 << peer.assignedSlot);
            if ((lobbyMembers & bit) == 0) return;
            if ((lobbyFoyerMask & bit) == 0) return;
            uint request = BitConverter.ToUInt32(packet, 12);
            uint latest = lobbyAcknowledgedRequests[peer.assignedSlot];
            // Serial comparison on the signed difference. With latest 10, request 9 gives -1 and
            // is dropped. With latest 0xFFFFFFFF, request 1 gives 2 and is accepted across the
            // wrap. latest 0 accepts anything.
            if (request != latest && latest != 0 && unchecked((int)(request - latest)) <= 0) return;
            // Requests from the same slot less than 0.1 seconds apart are dropped, including
            // repeats.
            if (Time.unscaledTime - lobbyReadyRequestTimes[peer.assignedSlot] < 0.1f) return;
            lobbyReadyRequestTimes[peer.assignedSlot] = Time.unscaledTime;

            // A repeat of the acknowledged request only gets the state resent to that peer, so its
            // pending flag can clear without changing readiness.
            if (request == latest) { SendLobbyStateTo(from); return; }
            if (lobbyStage != 0) CancelLobbyStart();
            if (packet[6] == 1) lobbyReady |= bit; else lobbyReady &= (byte)~bit;
            lobbyAcknowledgedRequests[peer.assignedSlot] = request;
            lobbyRevision++; SendLobbyState();
        }
        private void AcceptLobbyName(byte[] packet, PeerHandle from)
        {
            Peer peer;
            if (!hosting || IsClient || sessionStarted || !peers.TryGetValue(from, out peer) ||
                peer.assignedSlot < 1 || peer.assignedSlot > 3 || !peer.contentVerified ||
                peer.lastRx >= 8f) return;
            // The length in byte 6 must fit in the bytes after offset 8, or the packet is ignored.
            if (packet.Length < 8 || packet[6] > packet.Length - 8) return;
            if (Time.unscaledTime - lobbyNameRequestTimes[peer.assignedSlot] < 0.1f) return;
            lobbyNameRequestTimes[peer.assignedSlot] = Time.unscaledTime;
            // Names are cleaned and limited as in SteamRoomText.Clean. An empty result is ignored,
            // and only a changed name bumps the revision and broadcasts.
            string name = SteamRoomText.Clean(Encoding.UTF8.GetString(packet, 8, packet[6]), 24);
            if (name.Length == 0) return;
            string current;
            if (!lobbyNames.TryGetValue(peer.assignedSlot, out current) || current != name)
            { lobbyNames[peer.assignedSlot] = name; lobbyRevision++; SendLobbyState(); }
        }
        private void SendOwnLobbyName()
        {
            if (!IsClient || mySlot == 0 || !HasManualPeer || string.IsNullOrEmpty(localPlayerName)) return;
            // Built by hand because its length varies: 4 magic bytes, type 168, slot, name length,
            // wire revision, then the UTF-8 name.
            byte[] bytes = Encoding.UTF8.GetBytes(SteamRoomText.Clean(localPlayerName, 24));
            byte[] packet = new byte[8 + bytes.Length];
            Array.Copy(BitConverter.GetBytes(Magic), packet, 4);
            packet[4] = 168; packet[5] = mySlot; packet[6] = (byte)bytes.Length;
            packet[7] = WireRevision;
            Array.Copy(bytes, 0, packet, 8, bytes.Length); SendTo(packet, manualPeer);
        }
        private void SendOwnFoyerReady()
        {
            if (!IsClient || mySlot == 0 || lobbyEpoch == 0 || !HasManualPeer) return;
            // Packet 169 carries only the epoch at bytes 8-11.
            byte[] packet = BuildPacket(169, mySlot, Vector3.zero, 0, 0, 0);
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(lobbyEpoch), 0, packet, 8, 4);
            SendTo(packet, manualPeer);
        }
        private void AcceptFoyerReady(byte[] packet, PeerHandle from)
        {
            if (!hosting || IsClient || sessionStarted) return;
            uint epoch = BitConverter.ToUInt32(packet, 8);
            if (epoch != lobbyEpoch)
            {
                if (Time.unscaledTime >= foyerReadyEpochDiagnosticAt)
                {
                    foyerReadyEpochDiagnosticAt = Time.unscaledTime + 1f;
                    LogBoth("Lobby epoch refused: source=" + "AcceptFoyerReady" +
                        " received=" + epoch + " current=" + lobbyEpoch);
                }
                return;
            }
            Peer peer;
            if (!peers.TryGetValue(from, out peer) || peer.assignedSlot < 1 || peer.assignedSlot > 3 ||
                !peer.contentVerified || peer.lastRx >= 8f) return;
            byte bit = (byte)(1 << peer.assignedSlot);
            // A slot's foyer bit is set once; later foyer-ready packets from a slot already marked
            // are ignored.
            if ((lobbyMembers & bit) == 0 || (lobbyFoyerMask & bit) != 0) return;
            lobbyFoyerMask |= bit; lobbyRevision++; SendLobbyState();
            // The shortcut state goes only to the newly arrived peer, after the broadcast.
            SendFoyerShortcutStateToPeer(peer);
        }
        private void AcceptLobbyState(byte[] packet)
        {
            // Client side. A retired epoch is always refused, and once an epoch is adopted any
            // other epoch is refused; a client at epoch 0 adopts the first non-retired epoch.
            if (!IsClient || sessionStarted || mySlot == 0) return;
            uint epoch = BitConverter.ToUInt32(packet, 8), revision = BitConverter.ToUInt32(packet, 12);
            if (epoch == lobbyRetiredEpoch || (lobbyEpoch != 0 && epoch != lobbyEpoch))
            {
                if (Time.unscaledTime >= lobbyStateEpochDiagnosticAt)
                {
                    lobbyStateEpochDiagnosticAt = Time.unscaledTime + 1f;
                    LogBoth("Lobby epoch refused: source=" + "AcceptLobbyState" +
                        " received=" + epoch + " current=" + lobbyEpoch +
                        " retired=" + lobbyRetiredEpoch);
                }
                return;
            }
            // Within the same epoch, a strictly older revision is dropped. An equal revision is
            // applied again.
            if (lobbyEpoch == epoch && unchecked((int)(revision - lobbySeenRevision)) < 0) return;
            byte oldMembers = lobbyMembers, oldStage = lobbyStage, oldRules = lobbyRules;
            lobbyEpoch = epoch; lobbySeenRevision = revision;
            lobbyMembers = packet[6]; lobbyReady = packet[16]; lobbyStage = packet[17];
            lobbySeconds = packet[18]; lobbyFoyerMask = packet[19];
            lobbyStartId = BitConverter.ToUInt32(packet, 20);
            lobbyHoldMask = packet[140];
            for (int index = 1; index <= 3; index++) lobbyHoldSeconds[index] = packet[140 + index];
            lobbyRules = packet[144];
            // The Steam origin mask is read only when the packet is long enough to hold byte 145.
            if (packet.Length > 145) lobbySteamOriginMask = packet[145];
            if (lobbyMembers != oldMembers) NoteMemberMaskChange(oldMembers, lobbyMembers);
            if (lobbyStage == 0 && oldStage != 0) NoteLobbyEvent(MenuText("Depart cancelled", "出发已取消"));
            if (lobbyStage == 2 && oldStage != 2) NoteLobbyEvent(MenuText("Departing...", "正在出发…"));
            if (lobbyRules != oldRules) NoteLobbyEvent(MenuText("Host changed the rules: same character ", "房主修改规则：重复角色 ") +
                (FoyerLobbyRules.SameCharacterAllowed(lobbyRules) ? MenuText("allowed", "允许") : MenuText("forbidden", "禁止")) + MenuText(" (readiness cleared)", "（准备已清空）"));
            // Names are rebuilt wholesale each time, so a slot the host left nameless loses its
            // old name here.
            lobbyNames.Clear();
            for (int slot = 0; slot <= 3; slot++)
            {
                int length = packet[24 + 25 * slot];
                int offset = 25 + 25 * slot;
                if (length > 0 && length <= packet.Length - offset) lobbyNames[slot] = SteamRoomText.Clean(Encoding.UTF8.GetString(packet, offset, length), 24);
            }
            // The pending request clears only when the host echoes this client's request id and
            // either a start is running or the ready bit matches what was asked.
            if (lobbyReadyPending &&
                BitConverter.ToUInt32(packet, 124 + 4 * mySlot) == lobbyRequestId &&
                (lobbyStage != 0 || ((lobbyReady & (1 << mySlot)) != 0) == lobbyReadyDesired))
                lobbyReadyPending = false;
            // In stage 1, every state received in a ready foyer answers with a 167 ack carrying
            // the epoch and start id, which AcceptLobbyAck checks.
            if (lobbyStage == 1 && LocalFoyerReady())
            {
                byte[] ready = BuildPacket(167, mySlot, Vector3.zero, 0, 0, 0);
                ready[7] = WireRevision;
                Array.Copy(BitConverter.GetBytes(lobbyEpoch), 0, ready, 8, 4);
                Array.Copy(BitConverter.GetBytes(lobbyStartId), 0, ready, 12, 4); SendTo(ready, manualPeer);
            }
        }
        private void AcceptLobbyAck(byte[] packet, PeerHandle from)
        {
            Peer peer;
            // Acks count only in stage 1, with matching epoch and start id, from a live client
            // whose foyer bit is set.
            if (!hosting || IsClient || lobbyStage != 1 || !LocalFoyerReady() ||
                BitConverter.ToUInt32(packet, 8) != lobbyEpoch ||
                BitConverter.ToUInt32(packet, 12) != lobbyStartId || !peers.TryGetValue(from, out peer) ||
                peer.assignedSlot < 1 || peer.assignedSlot > 3 || peer.lastRx >= 8f ||
                (lobbyFoyerMask & (1 << peer.assignedSlot)) == 0)
                return;
            lobbyAcks |= (byte)(1 << peer.assignedSlot);
        }
        private void CancelLobbyStart()
        {
            // Does nothing when idle. Otherwise it clears the stage and acks, reopens the Steam
            // room and broadcasts.
            if (lobbyStage == 0) return;
            ResetFoyerRushEntry();
            lobbyStage = lobbyAcks = 0; lobbyRevision++;
            if (SteamHasLobby) SetSteamRoomJoinable(true, "lobby");
            NoteLobbyEvent(MenuText("Depart cancelled", "出发已取消")); SendLobbyState();
        }
    }
}
