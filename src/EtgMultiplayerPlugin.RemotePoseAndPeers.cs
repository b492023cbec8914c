using BepInEx;
using BepInEx.Logging;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System;
using System.Text;
using Dungeonator;
using Steamworks;

namespace EtgMultiplayer {
	public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
		private void ApplyRemotePose(byte[] data, Peer player, PeerHandle origin,
				uint binding) {
			RoomFootprint footprint;
			// The footprint must parse before anything else. A failed read only bumps the counter
			// and leaves the peer untouched.
			if (!RoomFootprintWire.TryRead(data, out footprint)) {
				poseDropFootprint++;
				return;
			}
			// Bytes 8, 12 and 16 hold x, y and z. All three are checked before any peer field is
			// written, so a NaN or infinite component drops the whole packet and leaves no partial
			// pose behind.
			for (int offset = 8;
					offset <= 16; offset += 4) {
				float component = BitConverter.ToSingle(data, offset);
				if (float.IsNaN(component) || float.IsInfinity(component)) {
					poseDropNonFinite++;
					return;
				}
			}
			// This runs only after the footprint and finite checks pass, so rejected packets never
			// reach it.
			EnsurePoseNamespace(player, binding);
			Vector3 p = new Vector3(BitConverter.ToSingle(data, 8),
				BitConverter.ToSingle(data, 12),
				BitConverter.ToSingle(data, 16));
			uint seq = BitConverter.ToUInt32(data, 24);
			// The source tick is optional. Only packets of 32 bytes or more carry it at offset 28;
			// shorter ones pass 0 with hasSourceTick false.
			bool hasSourceTick = data.Length >= 32;
			uint sourceTick = hasSourceTick ? BitConverter.ToUInt32(data, 28) : 0;
			uint payloadHash = PosePayloadHash(data);
			float arrivalTime = SampleArrivalTime();
			float localTime;
			// The gate decides admission before any peer state changes. A rejected sample changes
			// only a counter.
			PoseAcceptResult admission = player.poseGate.Ingest(
				new WireSessionKey(wireSessionId, sessionEpoch), WireProtocol.OriginKey(binding),
				binding, binding, seq, sourceTick, hasSourceTick, payloadHash,
				BitConverter.ToUInt16(data, 22), arrivalTime, out localTime);
			if (!admission.Accepted) {
				if (admission.Reject == PoseReject.StaleSequence) {
					stalePlayerStateRejects++;
				} else if (admission.Reject == PoseReject.DuplicateSample) {
					duplicatePlayerSamples++;
				} else if (admission.Reject == PoseReject.SessionMismatch) {
					poseSessionRejects++;
				} else poseOriginRejects++;
				return;
			}
			// The spatial state is reset before the new sample is stored, so velocity and history
			// never bridge the discontinuity.
			if (admission.Discontinuity) ResetRemotePoseSpatialState(player);
			IngestWeaponFooter(player, data);
			player.roomFootprint = footprint;
			player.handle = origin;
			player.lastRx = 0f;
			player.hasPoseSourceTick = hasSourceTick;
			player.poseSourceTick = sourceTick;
			player.clipFlags = data[6];
			// A same-sample revision refreshes presentation and history only. It leaves velocity,
			// lastPoseRenderTime, poseUpdatedAt and positionPacketsIn as they were, and feeds
			// playout only once playout history already exists.
			if (admission.SameSampleRevision) {
				player.history.Add(p.x, p.y, localTime, seq);
				if (hasSourceTick && player.playoutHistory.Count > 0)
					FeedPlayout(player, data, p, seq, sourceTick, arrivalTime, true);
				player.prevNetPos = player.hasPos ? player.netPos : p;
				player.netPos = player.lastPos = p;
				player.flipX = (data[6] & 1) != 0;
				player.remoteBodyHidden = (data[6] & 2) != 0;
				player.remoteStealthed = (data[6] & 4) != 0;
				player.remoteAltCostume = (data[6] & 8) != 0;
				player.remoteMetalSkin = (data[6] & 16) != 0;
				player.remotePetting = (data[6] & 32) != 0;
				player.clipIndex = data[7];
				player.clipFrame = data[20];
				// The sprite offset is a byte biased by 128, in eighths: 128 gives 0, 136 gives
				// 1.0, 0 gives -16.0 and 255 gives 15.875.
				player.sprLocalX = (data[21] - 128) / 8f;
				player.floor = BitConverter.ToUInt16(data, 22);
				bool hadVisiblePose = player.hasPos;
				player.hasPos = true;
				player.lastPacketTime = arrivalTime;
				if (!hadVisiblePose)
					LogPoseAvailability(player, true, "same-rev", seq);
				sameRevAccepted++;
				return;
			}
			// Velocity is taken only when a pose already existed, dt lies between 5 ms and 500 ms
			// and the step is under 4 units (sqrMagnitude < 16); otherwise it is zero. A step of
			// 0.5 over 0.05 s gives 10 before the clamp.
			float dt = localTime - player.lastPoseRenderTime;
			Vector2 delta = (Vector2)(p - player.netPos);
			player.velocity = (player.hasPos && dt > 0.005f && dt < 0.5f && delta.sqrMagnitude < 16f) ? Vector2.ClampMagnitude(delta / dt, 25f) : Vector2.zero;
			player.prevNetPos = player.hasPos ? player.netPos : p;
			player.netPos = player.lastPos = p;
			player.history.Add(p.x, p.y, localTime, seq);
			if (hasSourceTick)
				FeedPlayout(player, data, p, seq, sourceTick, arrivalTime, false);
			bool hadPose = player.hasPos;
			player.lastPacketTime = arrivalTime;
			player.lastPoseRenderTime = localTime;
			player.hasPos = true;
			if (!hadPose) LogPoseAvailability(player, true, "new-sample", seq);
			player.poseUpdatedAt = arrivalTime;
			player.flipX = (data[6] & 1) != 0;
			player.remoteBodyHidden = (data[6] & 2) != 0;
			player.remoteStealthed = (data[6] & 4) != 0;
			player.remoteAltCostume = (data[6] & 8) != 0;
			player.remoteMetalSkin = (data[6] & 16) != 0;
			player.remotePetting = (data[6] & 32) != 0;
			player.clipIndex = data[7];
			player.clipFrame = data[20];
			player.sprLocalX = (data[21] - 128) / 8f;
			player.floor = BitConverter.ToUInt16(data, 22);
			positionPacketsIn++;
		}
		private static void FeedPlayout(Peer player, byte[] data, Vector3 position,
				uint poseSeq, uint sourceTick, float arrivalTime, bool revision) {
			if (!revision && player.history.Count == 1) {
				player.playoutHistory.Clear();
				player.playoutClock.Reset();
			}
			PlayoutFrame frame = new PlayoutFrame();
			frame.x = position.x;
			frame.y = position.y;
			frame.flags = data[6];
			frame.clip = data[7];
			frame.frame = data[20];
			frame.sprX = (data[21] - 128) / 8f;
			frame.gunId = player.remoteGunId;
			frame.gunAngle = player.remoteGunAngle;
			frame.gunOffsetX = player.remoteGunOffset.x;
			frame.gunOffsetY = player.remoteGunOffset.y;
			// Revisions enter with time 0 and are not observed by the clock, so a re-sent sample
			// never moves the playout clock.
			float localArrival = revision ? 0f
				: player.playoutClock.Observe(sourceTick, arrivalTime);
			player.playoutHistory.Add(localArrival, poseSeq, frame);
		}
		private void RelayRemotePose(byte[] inner, int assignedSlot, PeerHandle origin,
				uint binding, ushort floor) {
			// Without a session id there is no envelope to write, so nothing is relayed.
			if (wireSessionId == Guid.Empty) return;
			byte[] outer = poseSendBuffer.Rent(36 + inner.Length);
			try {
				EnvelopeCodec.WriteInto(outer, inner, 2, floor, sessionEpoch,
					wireSessionId, binding);
				// Byte 41 carries the slot the host assigned to the sender.
				outer[41] = (byte)assignedSlot;
				// The pose goes only to slotted peers heard from within 8 s, never back to its
				// origin. The rented buffer is returned in finally even if a send throws.
				foreach (KeyValuePair<PeerHandle, Peer> other in peers)
					if (other.Value.assignedSlot > 0
							&& other.Value.lastRx < 8f
							&& !other.Key.Equals(origin)) SendTo(outer, other.Key);
			} finally { poseSendBuffer.Return(outer); }
		}
		private void ApplyRemotePlayerPacket(byte[] data, int slot, PeerHandle origin) {
			// CHARACTER ANNOUNCEMENT -- no per-tick cadence gate: rides the reliable control lane.
			// Dispatch BEFORE the slot guard so the host never rejects this client's own announce.
			if (data[4] == 6) {
				HandleIdentityAnnouncement(data, origin);
				return;
			}
			// Only slots 0 to 3 exist. A client ignores echoes of its own slot; the host ignores
			// slot 0, which is itself.
			if (slot < 0 || slot > 3)
				return;
			if (IsClient) {
				if (mySlot > 0 && slot == mySlot) return;
			} else if (slot == 0) return;
			// Never render a peer at a non-finite position.
			if (data[4] == 1)
				for (int c = 8; c <= 16; c += 4) {
					float v = BitConverter.ToSingle(data, c);
					if (float.IsNaN(v) || float.IsInfinity(v)) return;
				}
			Peer rp;
			// The first accepted packet of any type for an unknown slot, heartbeats included,
			// creates its entry.
			if (!remotePlayers.TryGetValue(slot, out rp)) {
				rp = new Peer();
				rp.assignedSlot = slot;
				rp.claimedSlot = (byte)slot;
				remotePlayers[slot] = rp;
			}
			rp.handle = origin;
			rp.lastRx = 0f;
			if (data[4] == 2) {
				// Clients take heartbeats only from the host's slot 0.
				if (IsClient && slot != 0) return;
				if (HasHeartbeatDatagramCount(data)) {
					Peer transport;
					// Heartbeat statistics belong to the transport peer for the origin. Without
					// one they fall back to the slot entry.
					if (!peers.TryGetValue(origin, out transport) || transport == null) transport = rp;
					NotePeerDatagramsSent(transport, BitConverter.ToUInt32(data, 24),
						sessionEpoch);
					if (HasHeartbeatPing(data)) {
						NoteHeartbeatPing(transport, BitConverter.ToUInt32(data, 28),
							BitConverter.ToUInt32(data, 32), NowStampMs());
						PromptHeartbeatReply(origin, transport);
						// The sender's smoothed round trip rides the heartbeat, appended after the
						// stamps, so shorter heartbeats parse untouched.
						if (data.Length >= 45)
							NotePingReport(data, 36);
						rp.rttMs = transport.rttMs;
					}
				}
				return;
			}
			if (data[4] == 1) { barePoseRejects++; return; }
			Vector3 p = new Vector3(BitConverter.ToSingle(data, 8),
				BitConverter.ToSingle(data, 12), BitConverter.ToSingle(data, 16));
			uint seq = data.Length >= 28 ? BitConverter.ToUInt32(data, 24) : 0u;
			// Drop a reordered sample: a stale seq would yank netPos/velocity/history back.
			// Uint32-wrap-aware.
			if (rp.hasPoseSeq && !PositionSampleHistory.IsSeqNewer(seq, rp.poseSeq)) {
				stalePlayerStateRejects++;
				return;
			}
			// Velocity from the observed base step, clamped; never trust a wire velocity.
			float dt = Time.unscaledTime - rp.lastPacketTime;
			Vector2 delta = (Vector2)(p - rp.netPos);
			rp.velocity = (rp.hasPos && dt > 0.005f && dt < 0.5f && delta.sqrMagnitude < 16f) ? Vector2.ClampMagnitude(delta / dt, 25f) : Vector2.zero;
			rp.prevNetPos = rp.hasPos ? rp.netPos : p;
			rp.netPos = rp.lastPos = p;
			rp.history.Add(p.x, p.y, Time.unscaledTime, seq);
			rp.poseSeq = seq;
			rp.hasPoseSeq = true;
			rp.lastPacketTime = SampleArrivalTime();
			bool hadPose = rp.hasPos;
			rp.hasPos = true; rp.poseUpdatedAt = Time.unscaledTime;
			if (!hadPose) LogPoseAvailability(rp, true, "new-sample", seq);
			rp.flipX = (data[6] & 1) != 0;
			rp.remoteBodyHidden = (data[6] & 2) != 0;
			rp.remoteStealthed = (data[6] & 4) != 0;
			rp.remoteAltCostume = (data[6] & 8) != 0;
			rp.remoteMetalSkin = (data[6] & 16) != 0;
			rp.remotePetting = (data[6] & 32) != 0;
			rp.clipIndex = data[7];
			rp.clipFrame = data[20];
			rp.sprLocalX = (data[21] - 128) / 8f;
			rp.floor = BitConverter.ToUInt16(data, 22);
			positionPacketsIn++;
		}
		private void RelayPlayerPacket(byte[] packet, int assignedSlot, PeerHandle origin) {
			// The packet is cloned so the caller's buffer keeps the sender's own slot byte.
			// Receivers see the host-assigned slot at byte 5.
			byte[] forwarded = (byte[])packet.Clone();
			forwarded[5] = (byte)assignedSlot;
			foreach (KeyValuePair<PeerHandle, Peer> other in peers)
				if (other.Value.assignedSlot > 0 && other.Value.lastRx < 8f
						&& !other.Key.Equals(origin))
					SendTo(forwarded, other.Key);
		}
		private void BroadcastRoster() {
			if (!hosting || IsClient) return;
			// Bit 0 is always set for the host, and bit n for each live slot n. Slots 1 and 3 live
			// give 0b1011 = 11.
			byte mask = 1;
			foreach (KeyValuePair<PeerHandle, Peer> o in peers)
				if (o.Value.assignedSlot > 0 && o.Value.lastRx < 8f)
					mask |= (byte)(1 << o.Value.assignedSlot);
			if (!EnsureIdentityAnnouncementNamespace()) return;
			// The 24-byte header is copied in; ApplyRoster reads the mask back from byte 6. The
			// remaining fields are revision at 8–11, epoch at 12–15, reconnect slot at 16, floor
			// at 22–23 and session id at 24–39.
			byte[] inner = new byte[40]; byte[] pkt = BuildPacket(7, 0, Vector3.zero, mask, 0, 0);
			Array.Copy(pkt, inner, 24);
			inner[7] = WireRevision; inner[16] = reconnectWait.Slot;
			// The current floor rides the roster so a late joiner follows into the floor
			// already in play. Zero before the session has started.
			ProjectileWire.WriteUInt16(inner, 22, (ushort)(sessionStarted ? hostFloorCounter : 0));
			Array.Copy(BitConverter.GetBytes(rosterRevision), 0, inner, 8, 4);
			// The epoch is 0 before the session starts, which is exactly what ApplyRoster compares
			// against.
			Array.Copy(BitConverter.GetBytes((uint)(sessionStarted ? sessionEpoch : 0)), 0, inner, 12, 4);
			Array.Copy(wireSessionId.ToByteArray(), 0, inner, 24, 16);
			BroadcastPacket(inner);
		}
		private void ApplyRoster(byte[] packet) {
			// A client accepts a roster only for its own session id and current epoch, and only
			// while its host connection is present.
			if (!IsClient || !IsCompletePacket(packet)
					|| packet[4] != 7
					|| ReadParticipantId(packet, 24) != wireSessionId
					|| BitConverter.ToUInt32(packet, 12) != (sessionStarted ? sessionEpoch : 0u)
					|| !EnsureIdentityAnnouncementNamespace()) return;
			uint rosterEpoch = BitConverter.ToUInt32(packet, 12);
			uint incomingRevision = BitConverter.ToUInt32(packet, 8);
			// Within one epoch an older revision is ignored, using a wrap-aware signed difference:
			// last 0xFFFFFFFF and incoming 0 differ by 1 and are accepted. The same revision with
			// a different mask is ignored too.
			if (hasRosterRevision && lastRosterEpoch == rosterEpoch
					&& ((int)(incomingRevision - lastRosterRevision) < 0
						|| (incomingRevision == lastRosterRevision
							&& packet[6] != identityRosterMask))) return;
			Peer authenticatedHost;
			if (!peers.TryGetValue(manualPeer, out authenticatedHost) || authenticatedHost == null) return;
			Guid boundSession = wireSessionId;
			PeerHandle boundPeer = manualPeer;
			byte localSlot = mySlot;
			uint originBinding = localOriginBinding;
			// A fresh lease marks this pass. Every slot iteration re-checks the captured session,
			// host, slot, binding, epoch and lease, and stops if any has changed while slots were
			// being removed.
			object lease = new object();
			identityRosterLease = lease;
			hasRosterRevision = true;
			lastRosterEpoch = rosterEpoch;
			lastRosterRevision = incomingRevision;
			int mask = packet[6];
			identityRosterMask = (byte)mask;
			reconnectWait.Accept(this, packet);
			for (int s = 0; s <= 3; s++) {
				Peer currentHost;
				if (!IsClient || wireSessionId != boundSession || !manualPeer.Equals(boundPeer)
						|| mySlot != localSlot || localOriginBinding != originBinding
						|| (sessionStarted ? sessionEpoch : 0u) != rosterEpoch
						|| !ReferenceEquals(identityRosterLease, lease)
						|| !peers.TryGetValue(boundPeer, out currentHost)
						|| !ReferenceEquals(currentHost, authenticatedHost)) return;
				if (s == mySlot && mySlot > 0) continue;
				if ((mask & (1 << s)) == 0) { RemoveRemotePlayer(s); continue; }
				if (!remotePlayers.ContainsKey(s)) {
					Peer rp = new Peer();
					// The placeholder entry is bound to the host handle until the player's own
					// packets arrive.
					rp.handle = manualPeer; rp.assignedSlot = s; rp.claimedSlot = (byte)s;
					remotePlayers[s] = rp;
				}
			}
		}
		private void DiscardConnectionWork(Peer connection) {
			if (connection == null) return;
			DropDeferredPacketsFrom(connection.handle);
			// A client clears every slot's signals, not just this connection's.
			if (IsClient) { coopSignals.Clear();  }
			connection.lastSentStamp = 0u; connection.lastPeerStamp = 0u; connection.rttMs = -1f; connection.lastRttSampleAt = 0f; connection.nextPingAt = 0f; connection.rttEchoMisses = 0; connection.loadedFloor = 0; connection.drillRoomReplayCursor = 0; connection.drillRoomAcknowledgedCursor = 0; connection.drillRoomRetryAt = 0f; connection.drillRoomReplayCut = 0u; connection.drillRoomReplayStarted = false; if (!IsClient) { CaptureDrillParticipantPosition(connection); }
			connection.layoutFloor = 0; connection.layoutHash = 0u; connection.layoutJudgedFloor = 0;
			connection.genAuthoritySend = null;
			// A replacement connection is a new authenticated channel. Do not abort or replay the old
			// channel's rejected reliable baseline against it before that channel promotes.
			connection.transportRecoveryPending = false;
			pendingTransportRecovery.Remove(connection.handle);
			if (baselineTransfers != null)
				baselineTransfers.AbandonPeer(connection.handle);
			if (IsClient || hosting) DiscardHostHitQueue(connection);
			DiscardHostEnvironmentQueue(connection);
			DiscardHostBlankQueue(connection);
			// The ledger is endpoint-local and names only that endpoint's remote objects. A departed
			// authenticated incarnation cannot resolve its now-discarded work.
			connection.blankLedger.Clear(); connection.environmentLedger.Clear();
			connection.environmentInFlight = 0;
			// Drop the outbound blank-clear stream for this authenticated origin, keyed by the
			// peer's origin binding.
			if (connection.originBinding != 0) {
				blankStreams.DropWhere(wireSessionId, WireProtocol.OriginKey(connection.originBinding), 0, 1);
			}
			ForgetDeathAckForSlot(connection.assignedSlot);
			ClearCompanionPetSlot(connection.assignedSlot);
			ClearPlayerBurnBurstSlot(connection.assignedSlot);
			ClearPlayerCosmicSlot(connection.assignedSlot);
			ClearCompatPersistentVisualSlot(connection.assignedSlot);
			ClearPlayerBattleStandardSlot(connection.assignedSlot);
			ClearPlayerRageFaceSlot(connection.assignedSlot);
			ClearPlayerJetpackSlot(connection.assignedSlot);
			// A peer that leaves or reconnects (clean disconnect or silent timeout) abandons
			// any settled-gun outline light it left behind.
			ClearGunLightSlot(connection.assignedSlot);
			ClearTalkingGunSlot(connection.assignedSlot);
			ClearBlackHolePresentationSlot(connection.assignedSlot);
			ClearInstantSingleVisualSlot(connection.assignedSlot);
			ClearCompatProjectileImpactVfxSlot(connection.assignedSlot);
			// The origin and pose namespace are released last, after all per-slot clears.
			ReleasePeerOrigin(connection);
			ReleasePeerPoseNamespace(connection);
		}
		// The ONE path that forgets an accepted peer, retiring its coin-announce window on every
		// departure. An EMPTY participantId is an anonymous peer that claimed nothing. A repeated
		// call after the entry is gone is a no-op. Returns whether an entry was removed.
		private bool RemovePeerAndRetire(PeerHandle handle) {
			Peer p;
			if (!peers.TryGetValue(handle, out p)) return false;
			peers.Remove(handle);
			if (p != null && p.participantId != Guid.Empty)
				RetireCoinAnnounceWindow(p.participantId, p.incarnationId);
			return true;
		}
		private void RemoveRemotePlayer(int slot) {
			// Consume the signals this slot had re-sent.
			coopSignals.Remove(slot);
			// Drop this player's per-slot tick before they leave, so a slot reused by the next joiner
			// starts clean instead of fast-forwarding through the departed player's accumulation.
			ClearPlayerCigaretteSlot(slot);
			ClearPlayerDownwellAfterImageSlot(slot);
			ClearPlayerBurnBurstSlot(slot);
			ClearPlayerCosmicSlot(slot);
			ClearCompatPersistentVisualSlot(slot);
			ClearPlayerBattleStandardSlot(slot);
			ClearPlayerRageFaceSlot(slot);
			ClearPlayerJetpackSlot(slot);
			// Tear down only this player's settled-gun outline light.
			ClearGunLightSlot(slot);
			ClearTalkingGunSlot(slot);
			ClearBlackHolePresentationSlot(slot);
			ClearInstantSingleVisualSlot(slot);
			ClearCompatProjectileImpactVfxSlot(slot);
			ClearCompanionPetSlot(slot); // a player who leaves takes their pet with them
			if (IsClient) {
				// A player who leaves takes their vitals with them: drop the stored state (it would
				// keep showing ghostly hearts) and the last-applied equipment (so a slot rejoining
				// later re-applies instead of reading as already-applied).
				playerVitals.Remove(slot);
				vitalsEquipment.Remove(slot);
			}
			Peer oldPeer;
			// The entry is read before removal so identity, trackers, coalescer and shot state can
			// be retired against it. It may be null.
			remotePlayers.TryGetValue(slot, out oldPeer);
			remotePlayers.Remove(slot);
			ClearRemoteCharacterEquipment(slot);
			playerItemPoofSeen.Remove(slot);
			kickableKickAudioSeen.Remove(slot);
			RemoveBelloParticipant(slot);
			RemoveDoctorParticipant(slot);
			// Room participation follows authenticated occupancy.
			challengeOwnerProfiles.Remove(slot);
			foreach (ChallengeRoomGroup group in challengeRoomGroups.Values)
				group.OwnerEvents.Remove(slot);
			RetireRemoteIdentity(slot, oldPeer);
			ClearGhostShots(slot);
			ReleaseGhostCorpse(slot);
			ReleaseMinimapMarker(slot);
			RetireFloorPickupClaims(slot);
			// Clear every point this slot's departed tenant touched before the slot becomes free.
			ResetRemotePoseTrackers(oldPeer, slot);
			CoopHoles.ReleaseSlot(slot);
			// A snapshot is iterated so channels can be cancelled while walking them. Both
			// channels owned by the slot and channels aimed at it are cancelled.
			foreach (var kv in new List<KeyValuePair<int, RescueChannel>>(rescueChannels))
				if (kv.Key == slot || kv.Value.target == slot) CancelRescueChannel(kv.Key, 5);
			if (localRescueTarget == slot) localRescueTarget = -1;
			InvalidatePingSlot(slot);
			GameObject shell;
			// The shell is taken out now but destroyed only at the end, after all per-slot state
			// is gone.
			ghosts.TryGetValue(slot, out shell);
			ghosts.Remove(slot);
			ghostIdentity.Remove(slot);
			// No position, no velocity and no history when a slot leaves or reconnects.
			RemoveRemoteTarget(slot);
			// A vanished client must not pile hits into the host's pending map (bounded either
			// way, but a departed peer can never consume them).
			if (oldPeer != null && oldPeer.handle.IsValid)
				stateCoalescer.RemovePeer(oldPeer.handle);
			RetirePlayerShotPeer(oldPeer);
			ReleasePresentation(slot);
			DestroyShadowPeer(slot);
			RetirePlayerCheeseGhost(slot);
			RetirePlayerCardboardGhost(slot);
			ghostBodies.Remove(slot);
			ghostCostumes.Remove(slot);
			ghostShips.Remove(slot);
			if (shell != null) Destroy(shell);
		}
		private void ClearPeerState() {
			ClearDeferredDatagrams();
			ClearSuperhotClock();
			ClearGoopBaselineSender();
			pendingTransportRecovery.Clear();
			ClearLobbyRemovals();
			ResetFoyerRestartSession();
			ResetFoyerLobby();
			ResetMidRunJoinState();
			// Drop any transition/retry leased to the connection we are abandoning.
			ResetMapTeleportPending();
			lobbyRemovedIdentities.Clear();
			lobbyRemovedSteamIds.Clear(); ClearRemoteTargets(); peers.Clear(); participants.Clear();
			// Host-only queues belong to the endpoint that owns the room mutations they would replay.
			pendingEnemyHits.Clear(); hitHistories.Clear();
			ClearRemotePlayers(); ClearGhosts();
			mySlot = 0; lastSentIdentity = 255; hasRosterRevision = false;
			// The bump makes the next roster newer than anything sent under the abandoned state.
			rosterRevision ++;
			ClearPingSnapshot();
			peerAnnounceTimer = 0f;
		}
		// Remove every remote player's per-slot state together so the local player never sees a
		// trace of someone already gone.
		private void ClearRemotePlayers() {
			coopSignals.Clear();
			// These loops need the slot keys, so they run before remotePlayers.Clear().
			foreach (int slotToSilence in remotePlayers.Keys) ClearPlayerCigaretteSlot(slotToSilence);
			foreach (int slotToRelease in remotePlayers.Keys) ClearPlayerDownwellAfterImageSlot(slotToRelease);
			ClearCompanionPetting(); ClearPlayerBurnBurst(); ClearPlayerCosmic(); ClearCompatPersistentVisuals(); ClearPlayerBattleStandard(); ClearPlayerRageFace(); ClearPlayerJetpack(); ClearGunLight(); ClearTalkingGun(); ClearBlackHolePresentation(); ClearInstantSingleVisual(); ClearCompatProjectileImpactVfx();
			remotePlayers.Clear();
			playerItemPoofSeen.Clear(); kickableKickAudioSeen.Clear();
			// Queued sends are counted as not-connected drops before being discarded.
			playerItemPoofSendNotConnected += playerItemPoofQueue.Count; playerItemPoofQueue.Clear();
			ResetCompatWorldPointVfxState(true);
			kickableKickAudioSendNotConnected += kickableKickAudioQueue.Count
				+ (kickableKickAudioPending == null ? 0 : kickableKickAudioPending.count);
			kickableKickAudioQueue.Clear();
			kickableKickAudioPending = null;
		}
		private void DropConnection(PeerHandle handle, Peer old, string reason) {
			// Lobby readiness and the foyer bit change only on a host before the session starts.
			if (!sessionStarted && hosting && !IsClient) ResetLobbyReadiness();
			if (!sessionStarted && hosting && !IsClient && old.assignedSlot > 0)
				lobbyFoyerMask = (byte)(lobbyFoyerMask & ~(1 << old.assignedSlot));
			// Host-side transport rate state belongs to a connection, not its slot.
			if (!sessionStarted || old.participantId == Guid.Empty) hitHistories.Remove(old);
			DiscardConnectionWork(old);
			if (IsClient) {
				if (gunSoulReset != null) BeginGunSoulWorldRecovery();
				pendingDrillRoomEvents.Clear();
				// Mirrored boss shells and other floor-local client state are reset together.
				ClearBossAssemblies(); ClearPastScene(); CancelLocalClone(); ClearPingSnapshot();
				ClearPlayerShotState(); ClearCoopPastDuel(); ClearSuperhotClock();
				foreach (int slot in new List<int>(remotePlayers.Keys)) RemoveDoctorParticipant(slot);
				ClearRemotePlayers(); ClearGhosts();
				ResetMidRunJoinState();
				mySlot = 0; pendingEnemyHits.Clear(); hasRosterRevision = false;
				link = LinkState.Connecting; linkError = "Host timed out; reconnecting.";
				if (reason == "expired") HandleSteamClientPeerTimeout();
			} else {
				// "removed" skips closing the transport handle.
				if (reason != "removed") CloseHostPeer(handle, reason);
				if (hosting) {
					if (old.assignedSlot > 0) RemoveRemotePlayer(old.assignedSlot);
					lobbyNames.Remove(old.assignedSlot);
					// Only a participant that never attached may be forgotten. Started participants
					// retain continuity.
					if (!sessionStarted && old.participantId != Guid.Empty)
						participants.Remove(old.participantId);
					// Bumped after the slot is removed, so the next roster omits it.
					rosterRevision++;
				}
			}
			if (reason == "expired") DumpLinkLedger(old, reason);
			LogBoth("Connection " + reason + ": " + handle
				+ " slot=" + old.assignedSlot);
		}
		private void CloseHostPeer(PeerHandle handle, string reason) {
			if (activeTransport == null) return;
			DisconnectReason disposal = reason == "left" ? DisconnectReason.Left
				: reason == "reliable-overflow" ? DisconnectReason.TransportRecovery
				: DisconnectReason.Disconnected;
			activeTransport.Close(handle, disposal);
		}
		// MSG_LEAVE is an explicit departure from the transport-agnostic connection, not a signed
		// or sequenced forgery-resistant control. Unknown senders are rejected; a known sender is
		// retired immediately while its slot remains an ordinary guest-offline lobby seat.
		private void HandlePeerLeaveRequest(PeerHandle from) {
			Peer leaving;
			// An unknown sender is only counted.
			if (!peers.TryGetValue(from, out leaving) || leaving == null) {
				peerLeaveRequests++;
				return;
			}
			// The peer is removed before DropConnection, so neither the timeout loop nor the
			// roster sees it again.
			RemovePeerAndRetire(from);
			LogBoth("Peer left the session explicitly: " + from);
			DropConnection(from, leaving, "left");
			ReleaseDepartedSeat(leaving, "explicit-leave");
		}
		// Time out, reassign and refresh. The caller owns Update so connection state cannot
		// be changed from Steam or console context.
		private void TickPeerMaintenance(float dt) {
			// Surface a leave that couldn't be fired at the moment it happened.
			if (TickRemoteLeave()) return;
			TickLobbyRemovals();
			// Cap the delta: a stalled client resumes with a huge unscaledDeltaTime and would
			// otherwise time a perfectly live host out. The connection timeout remains 8 s.
			if (dt > 1f) dt = 1f;
			List<PeerHandle> dead = null;
			foreach (KeyValuePair<PeerHandle, Peer> kv in peers) {
					kv.Value.lastRx += dt;
					if (kv.Value.lastRx >= 8f) {
						if (dead == null) dead = new List<PeerHandle>();
						dead.Add(kv.Key);
					}
				}
			// Remote players age by the same real packet clock.
			foreach (KeyValuePair<int, Peer> rp in remotePlayers) rp.Value.lastRx += dt;
			// Removal waits until enumeration ends, because changing peers inside the foreach
			// would break it.
			for (int i = 0; dead != null && i < dead.Count; i++) {
				// The entry is read before removal so DropConnection still has its state.
				Peer old = peers[dead[i]]; RemovePeerAndRetire(dead[i]);
				// A player who merely fell out of the lobby keeps any seat they hold.
				if (!TryHoldLobbySeat(dead[i], old)) DropConnection(dead[i], old, "expired");
			}
				// Announcements go out every 0.5 s, from the host only.
				peerAnnounceTimer -= dt; if (!hosting || IsClient || peerAnnounceTimer > 0f) return;
				peerAnnounceTimer = 0.5f;
				foreach (var kv in peers)
					if (kv.Value.contentVerified && kv.Value.assignedSlot > 0)
						SendTo(BuildSlotAssignment(kv.Value), kv.Key);
				BroadcastRoster();
				if (lastSentIdentity != 255)
					BroadcastPacket(BuildIdentityPacket(0, lastSentIdentity, participantId));
				foreach (var kv in remotePlayers) if (kv.Value.hasIdentity) BroadcastPacket(BuildIdentityPacket(kv.Key, kv.Value.charIdentity, kv.Value.participantId));
				BroadcastSessionState();
		}
		// Also the client's epoch/floor correction signal: sent to every live peer with a slot
		// on each announce tick.
		private void BroadcastSessionState() {
			if (!hosting || IsClient || !sessionStarted || sessionEpoch == 0) return;
			FloorDescriptor floor = currentFloorDescriptor; if (floor == null) return;
			foreach (Peer p in peers.Values)
				if (p.assignedSlot > 0 && !(p.lastRx >= 8f)) {
					// The state is built per peer because each one gets its own resume flag.
					byte[] state = BuildFloorDescriptor(floor);
					state[25] = p.hostResumeRequired ? (byte)1 : (byte)0;
					SendTo(state, p.handle);
				}
		}
		private void AcceptSessionControl(byte[] packet) {
			// A session-end control always maps to floor 1.
			int seed = BitConverter.ToInt32(packet, 8);
			int floor = packet[4] == 4 ? 1 : BitConverter.ToInt32(packet, 12);
			uint epoch = BitConverter.ToUInt32(packet, 16);
			// Floors outside 1..TrapOwnerFamily are ignored.
			if (floor < 1 || floor > TrapOwnerFamily) return;
			// With a zero epoch, every receiver derives the same epoch from seed and floor, masked
			// to a non-negative value.
			if (epoch == 0) epoch = (uint)(seed - floor * SeedFloorStride & int.MaxValue);
			bool changed = !sessionStarted || epoch != sessionEpoch;
			// A started session ignores older epochs, compared wrap-aware.
			if (sessionStarted && changed && (int)(epoch - sessionEpoch) < 0) return;
			if (changed) {
				ResetClientRecoveryForEpoch(epoch); ResetRemotePoseState("session-epoch");
				ResetCombatSession(); sessionEpoch = epoch; sessionStarted = true;
				// myFloor is reset to 0 so the new epoch accepts any floor.
				myFloor = 0; ResetHeartStorageSession(); lastFollowedFloor = 0;
				followLoadTimer = -1f; pendingStartSeen = false; ClearEnemies();
				ResetIncomeState(); RequestIncomeBaseline("session-start");
			}
			// Floors behind are ignored, as is a repeat of a floor already followed. A floor seen
			// but not yet followed falls through and is retried.
			if (floor < myFloor || (!changed && floor == myFloor && floor <= lastFollowedFloor)) return;
			// Advancing within an epoch clears enemies and opens the blank namespace from the old
			// floor to the new one.
			if (!changed && floor > myFloor) {
				ClearEnemies();
				BeginBlankFloorNamespace(myFloor, floor);
				ResetHeartStorageFloor();
			}
			sessionSeedCache = seed; myFloor = floor; InvalidateRemoteFloorPosition();
			GameManager gm = GameManager.Instance;
			// The floor is followed only with a player present and no load in progress. Otherwise
			// lastFollowedFloor stays put and a later session-state repeat retries it.
			if (gm != null && gm.PrimaryPlayer != null && !gm.IsLoadingLevel) {
				lastFollowedFloor = floor;
				InitializeSeed(seed); followLoadTimer = 1.5f; pendingStartSeen = false;
				LogBoth("Session " + epoch + " following floor " + floor + " (seed "
					+ seed + ")");
				return;
			}
			pendingStartSeen = true;
			LogBoth("Session " + epoch + " waiting for player before floor " + floor);
		}
	}
}
