/*
 * Builds, checks and answers the fixed-size recovery handshake that a reconnecting client and the
 * host exchange, and prepares the client-side snapshot used to verify journal restoration. A
 * client sends a kind-1 packet carrying a fresh nonce. The host admits it only from a matching
 * known peer, replays its state to that peer, and answers with a kind-2 packet that echoes the
 * nonce and carries counters and vitals; the client only stores a valid reply. The reconnect
 * helpers flush recovery writes before clearing connection and world state.
 * CaptureClientJournalRestore freezes references and values into a ClientJournalRestore; the
 * Identified, Owned and Current checks stack on one another; RequireRecoveryManagedInputs and
 * PrepareClientJournalCommit use them to prove nothing changed while native restoration ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Layout: 0-3 Magic, 4 fixed at 13 (receivers reject any other value), 5 slot, 6 kind, 7
        /// WireRevision, 8-11 epoch, 12-15 floor, 16-31 process id. BitConverter uses
        /// machine byte order.
        /// </summary>
        private static byte[] BuildRecoveryHandshake(
            byte kind,
            byte slot,
            uint epoch,
            int floor,
            Guid process)
        {
            // Bytes this method does not write stay zero, so a kind-2 packet has zeros in its tail
            // until the host handler fills offsets 32 onward.
            byte[] packet = new byte[RecoveryHandshakeSize];
            // Magic goes through BitConverter in machine byte order, and the handler reads it back
            // with ToUInt32 at offset 0, so both ends must share byte order.
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 13;
            packet[5] = slot;
            packet[6] = kind;
            packet[7] = WireRevision;
            // The receiver compares epoch and floor with its own sessionEpoch and floor, so a
            // packet built for another session or floor is dropped without reply.
            Array.Copy(BitConverter.GetBytes(epoch), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(floor), 0, packet, 12, 4);
            // Guid.ToByteArray yields exactly 16 bytes, which fill offsets 16 to 31; the handler
            // reads them back with ReadParticipantId at offset 16.
            Array.Copy(process.ToByteArray(), 0, packet, 16, 16);
            // Only a kind-1 request gets a newly generated nonce here. The host handler copies
            // that nonce into its kind-2 reply instead of making a new one.
            if (kind == 1)
            {
                Array.Copy(
                    Guid.NewGuid().ToByteArray(),
                    0,
                    packet,
                    RecoveryHandshakeNonceOffset,
                    16);
            }
            return packet;
        }

        /// <summary>
        /// Receives a handshake from either role; the shared gate runs first, then the client and
        /// host branches split on IsClient.
        /// </summary>
        private void HandleRecoveryHandshake(byte[] packet, PeerHandle source)
        {
            // The shared gate checks exact length, a valid source, magic, the fixed byte, wire
            // revision, a started session and the epoch. A client checks the floor against myFloor
            // and the host against hostFloorCounter. A peer still on another floor is therefore
            // ignored, not refused with a log entry.
            if (packet == null
                || packet.Length != RecoveryHandshakeSize
                || !source.IsValid
                || BitConverter.ToUInt32(packet, 0) != Magic
                || packet[4] != 13
                || packet[7] != WireRevision
                || !sessionStarted
                || BitConverter.ToUInt32(packet, 8) != sessionEpoch
                || BitConverter.ToInt32(packet, 12) != (IsClient ? myFloor : hostFloorCounter)
                || ReadParticipantId(packet, RecoveryHandshakeNonceOffset) == Guid.Empty)
                return;
            // The sender's process identity at offsets 16 to 31 must match connectionProcessId on
            // a client, or the peer's recorded processIdentity on the host.
            Guid processId = ReadParticipantId(packet, 16);
            // A client accepts only a kind-2 reply addressed to its own process id and slot, and
            // stores it without acting on it here.
            if (IsClient)
            {
                // The middle clause passes only if one recovery mode is both required and applied.
                // Example: clientRecoveryRequired true but clientRecoveryApplied false, with host
                // resume not required, fails both halves and the reply is discarded.
                if (packet[6] != 2
                    || processId != connectionProcessId
                    || packet[5] != mySlot
                    || ((!clientRecoveryRequired || !clientRecoveryApplied)
                        && (!clientHostResumeRequired || !clientHostResumeApplied))
                    || !ClientRecoveryHandshakeMatches(packet, source))
                    return;
                // A later valid reply overwrites any earlier pending packet and peer.
                pendingRecoveryHandshakePacket = packet;
                pendingRecoveryHandshakePeer = source;
                return;
            }
            // Only a currently known remote connection can participate.
            bool knownPeer = peers.TryGetValue(source, out Peer peer)
                && peer != null;
            // On the host, !knownPeer is tested before any peer field, so short-circuiting keeps a
            // null peer from being dereferenced in this condition and in the reason chain below.
            if (packet[6] != 1
                || !hosting
                || hostFloorLoading
                || hostContinuationPending
                || !knownPeer
                || peer.processIdentity != processId
                || processId == Guid.Empty
                || peer.assignedSlot <= 0
                || packet[5] != peer.assignedSlot
                || peer.transportRecoveryPending)
            {
                // The reason chain tests the same conditions in the same order, so it names the
                // first one that failed. Example: a hosting, known, matching peer with assigned
                // slot 2 sending slot 3 reaches "slot-mismatch". If every earlier test passes,
                // only transportRecoveryPending can have failed. The reason field updates on every
                // refusal, even when the log is throttled.
                recoveryHandshakeRejectReason = packet[6] != 1
                    ? "kind"
                    : !hosting
                        ? "not-hosting"
                        : hostFloorLoading
                            ? "host-floor-loading"
                            : hostContinuationPending
                                ? "continuation-pending"
                                : !knownPeer
                                    ? "unknown-peer"
                                    : peer.processIdentity != processId
                                        ? "process-mismatch"
                                        : processId == Guid.Empty
                                            ? "empty-process"
                                            : peer.assignedSlot <= 0
                                                ? "slot-zero"
                                                : packet[5] != peer.assignedSlot
                                                    ? "slot-mismatch"
                                                    : "transport-recovery";
                // The throttle subtracts one frame's delta per refused packet, not per frame.
                // Starting at 0, the first refusal logs and sets 2; later logs wait until refusals
                // have used up 2 seconds of deltas, which can take longer in real time.
                recoveryHandshakeRejectTimer -= Time.unscaledDeltaTime;
                if (recoveryHandshakeRejectTimer <= 0f)
                {
                    recoveryHandshakeRejectTimer = 2f;
                    LogBoth(
                        "HOST-RESUME-DIAG handshake refused reason="
                        + recoveryHandshakeRejectReason
                        + " from=" + source
                        + " identity=" + processId.ToString("N"));
                }
                return;
            }
            if (peer.recoveryRequired)
            {
                // This returns with no reply until the peer's world recovery is ready. The
                // recovery flag stays set, so a later handshake takes this path again. A host-resume
                // peer is exempt: its client never runs the world recovery that makes the receipt.
                if (!peer.hostResumeRequired && !GunSoulPeerWorldRecoveryReady(peer))
                    return;
                // Removing this participant from every pickup outcome's acknowledged set means no
                // outcome counts it as having acknowledged, after the recovery flag is cleared.
                peer.recoveryRequired = false;
                foreach (PickupOutcome outcome in pickupOutcomes.Values)
                    outcome.acknowledged.Remove(peer.participantId);
            }
            // The replays and the per-peer resets all run before the reply is built and sent.
            // loadedFloor is set before the drill-room and doctor replays, which receive this
            // peer.
            ReplayRecentDeathDescriptors();
            // The flag is read before it is cleared two lines below, so the final log line still
            // runs for a host-resume peer.
            bool wasResuming = peer.hostResumeRequired;
            peer.loadedFloor = hostFloorCounter;
            BeginDrillRoomReplay(peer);
            ReplayDoctorPresentation(peer);
            peer.hostResumeRequired = false;
            peer.hostResumeSender = null;
            peer.lastRx = 0f;
            SendHeartStorageFull();
            ReplayMeduziCorpseTerminals(peer.handle);
            // The reply echoes the client's process id and uses the peer's assigned slot, which
            // are the values the client branch above requires.
            byte[] response = BuildRecoveryHandshake(
                2,
                (byte)peer.assignedSlot,
                sessionEpoch,
                hostFloorCounter,
                processId);
            // The echoed nonce overwrites the fresh one that BuildRecoveryHandshake would have
            // generated, but kind 2 skips that, so this copy is the only nonce in the reply.
            Array.Copy(packet, RecoveryHandshakeNonceOffset, response, RecoveryHandshakeNonceOffset, 16);
            // Reply tail layout: 32 highest hit, 36 next drop operation, 40 vitals record, 96
            // rescue authority, 100 highest shot id, 104 highest mesh id. A value the host lacks
            // stays zero.
            if (hitHistories.TryGetValue(peer, out HitHistory recoveryHistory)
                && recoveryHistory.hasHighest)
            {
                Array.Copy(BitConverter.GetBytes(
                    recoveryHistory.highest), 0, response, 32, 4);
            }
            // The next drop operation is never below 1. Examples: lastDropOperation 0 gives 1, 7
            // gives 8, and -5 gives 1.
            Array.Copy(BitConverter.GetBytes(
                Math.Max(1, peer.lastDropOperation + 1)), 0, response, 36, 4);
            if (rescueSequences.TryGetValue(peer.assignedSlot, out uint rescueAuthority))
                Array.Copy(BitConverter.GetBytes(rescueAuthority), 0, response, 96, 4);
            Array.Copy(BitConverter.GetBytes(
                peer.highestPlayerShotId), 0, response, 100, 4);
            Array.Copy(BitConverter.GetBytes(
                peer.highestPlayerMeshId), 0, response, 104, 4);
            // When no vitals exist for the slot, offset 40 onward stays zero, state is null, and
            // the log reports vitals=False.
            if (playerVitals.TryGetValue(peer.assignedSlot, out PlayerVitals state))
                WriteVitalsCoreRecord(response, 40, peer.assignedSlot, state);
            SendTo(response, source);
            if (wasResuming)
                LogBoth("Host acknowledged recovery handshake: slot=" + peer.assignedSlot
                    + " to=" + source + " vitals=" + (state != null)
                    + " bytes=" + response.Length);
        }

        /// <summary>
        /// Returns true only after a reset of the running recovery-enabled client session bound to
        /// target. Recovery writes are flushed before the reset clears the state they came from.
        /// </summary>
        private bool ReconnectCurrentClient(PeerHandle target)
        {
            if (!recoveryRuntimeEnabled
                || !IsClient
                || !sessionStarted
                || !manualPeer.Equals(target))
                return false;
            FlushRecoveryWrites(true, false);
            ResetCurrentClientForReconnect();
            return true;
        }

        /// <summary>
        /// Clears session, world and connection state so the client rejoins as if new, then ends
        /// with ProtectForRecovery. Gun-soul world recovery starts only when gunSoulReset is set. A
        /// new admissionAttemptId is generated on every reset.
        /// </summary>
        private void ResetCurrentClientForReconnect()
        {
            coopSignals.Clear();
            ResetRatMazeRecoveryBaseline();
            if (gunSoulReset != null)
                BeginGunSoulWorldRecovery();
            ClearBossRevival();
            ClearChestRevival();
            ClearCookieRevival();
            SetCoopChestMode(false);
            ClearHeroSacrifice();
            CancelLocalClone();
            admissionAttemptId = Guid.NewGuid();
            pendingDrillRoomEvents.Clear();
            ClearBossAssemblies();
            ClearPastScene();
            ClearPingSnapshot();
            ClearPlayerShotState();
            ClearCoopPastDuel();
            ClearSuperhotClock();
            clientRecoveryHandshake = null;
            peers.Clear();
            // The keys are copied into a list first, so RemoveRemotePlayer does not change the
            // collection being enumerated.
            foreach (int key in new List<int>(remotePlayers.Keys))
                RemoveRemotePlayer(key);
            ClearGhosts();
            ResetMidRunJoinState();
            mySlot = 0;
            pendingEnemyHits.Clear();
            hasRosterRevision = false;
            sinceLastRx = 8f;
            helloTimer = 0f;
            link = LinkState.Connecting;
            linkError = "";
            ProtectForRecovery();
        }

        /// <summary>
        /// Moves the client onto a new Steam sockets connection to the same host. It refuses unless
        /// the backend is sockets, the bound host is nonzero and equals host, the transport reports
        /// target connected, and target's Steam id is host.
        /// </summary>
        private bool RebindSteamClientForReconnect(
            PeerHandle target,
            ulong host)
        {
            if (!IsClient
                || !HasManualPeer
                || !target.IsValid
                || activeTransportKind != TransportKind.Steam
                || SelectedSteamBackendKind() != SteamBackendKind.Sockets
                || steamSocketsBoundHost == 0
                || steamSocketsBoundHost != host
                || steamSocketsTransport == null
                || !steamSocketsTransport.IsPeerConnected(target))
                return false;
            if (!steamSocketsTransport.TryGetSteamId(target, out ulong accepted)
                || accepted != host)
                return false;

            // The old handle is kept so its deferred packets can be dropped after the swap.
            // Recovery writes flush while the old peer is still the manual peer.
            PeerHandle previous = manualPeer;
            if (sessionStarted && recoveryRuntimeEnabled)
                FlushRecoveryWrites(true, false);

            SetManualPeer(target);
            steamSocketsBoundPeer = target;
            DropDeferredPacketsFrom(previous);
            // A recovery-enabled running session gets the full reset. Otherwise only the
            // connection fields are reset, and world state stays in place.
            if (sessionStarted && recoveryRuntimeEnabled)
            {
                ResetCurrentClientForReconnect();
            }
            else
            {
                CancelLocalClone();
                peers.Clear();
                mySlot = 0;
                hasRosterRevision = false;
                sinceLastRx = 8f;
                helloTimer = 0f;
                link = LinkState.Connecting;
                linkError = "";
            }
            return true;
        }

        /// <summary>
        /// Shows a banner only to a recovering client in a started session that is blocked or has
        /// an error message.
        /// </summary>
        private void DrawRecoveryNotice()
        {
            if (!recoveryRuntimeEnabled
                || !IsClient
                || !sessionStarted
                || (!ClientRecoveryBlocked && string.IsNullOrEmpty(recoveryError)))
                return;
            // An error message takes priority, then host resume, then player recovery, then plain
            // reconnect. Each MenuText call carries two language variants.
            string text = !string.IsNullOrEmpty(recoveryError)
                ? recoveryError
                : clientHostResumeRequired
                    ? MenuText(
                        "RESTORING HOST CHECKPOINT",
                        "正在恢复主机检查点")
                    : clientRecoveryRequired
                        ? MenuText(
                            "RESTORING PLAYER STATE",
                            "正在恢复角色")
                        : MenuText(
                            "RECONNECTING TO HOST",
                            "正在重连主机");
            float scale = HudScale();
            // The width is capped by the screen with a margin. Example: scale 1 on a 400-pixel
            // screen gives min(520, 368) = 368. The font size never drops below 16.
            float width = Mathf.Min(520f * scale, Screen.width - 32f * scale);
            float y = 32f * scale;
            UiSkin.DrawBanner(
                UiSkin.BannerRect(Screen.width * 0.5f, y, width, 62f * scale),
                text,
                Mathf.Max(16, Mathf.RoundToInt(16f * scale)));
        }

        /// <summary>
        /// A null input returns null. Otherwise a new object is built field by field, so later
        /// assignments to the live object's fields leave this baseline unchanged.
        /// </summary>
        private static PlayerVitals CopyRecoveryVitals(PlayerVitals source)
        {
            if (source == null)
                return null;
            return new PlayerVitals
            {
                sequence = source.sequence,
                flags = source.flags,
                health = source.health,
                maximum = source.maximum,
                armor = source.armor,
                damageTaken = source.damageTaken,
                armorLost = source.armorLost,
                deaths = source.deaths,
                hitboxOffset = source.hitboxOffset,
                hitboxSize = source.hitboxSize,
                equipText = source.equipText,
                curse = source.curse,
                statusBits = source.statusBits,
                lastPacket = source.lastPacket,
            };
        }

        /// <summary>
        /// Two nulls compare equal and one null compares unequal. Otherwise every field copied by
        /// CopyRecoveryVitals must match.
        /// </summary>
        private static bool RecoveryVitalsSame(PlayerVitals left, PlayerVitals right)
        {
            if (left == null || right == null)
                return ReferenceEquals(left, right);
            return left.sequence == right.sequence
                && left.flags == right.flags
                && left.health.Equals(right.health)
                && left.maximum.Equals(right.maximum)
                && left.armor.Equals(right.armor)
                && left.damageTaken.Equals(right.damageTaken)
                && left.armorLost.Equals(right.armorLost)
                && left.deaths == right.deaths
                && left.hitboxOffset.Equals(right.hitboxOffset)
                && left.hitboxSize.Equals(right.hitboxSize)
                && left.equipText == right.equipText
                && left.curse == right.curse
                && left.statusBits == right.statusBits
                && left.lastPacket.Equals(right.lastPacket);
        }

        /// <summary>
        /// Fails through RequireRecovery unless the drop has its packet, state, escrow, pickup,
        /// debris and both game objects. The packet is cloned so later edits to drop.packet show up
        /// as differences. The state is stored both as a reference and as encoded bytes, so
        /// identity and content can be checked separately.
        /// </summary>
        private static RecoveryEscrowSnapshot CaptureRecoveryEscrow(PendingDrop drop)
        {
            RequireRecovery(
                drop != null
                    && drop.packet != null
                    && drop.state != null
                    && drop.escrow != null
                    && drop.escrow.pickup != null
                    && drop.escrow.debris != null
                    && drop.escrow.debris.gameObject != null
                    && drop.escrow.pickup.gameObject != null,
                "Existing recovery escrow has no complete native owner.");
            return new RecoveryEscrowSnapshot
            {
                escrow = drop.escrow,
                pickup = drop.escrow.pickup,
                debris = drop.escrow.debris,
                root = drop.escrow.debris.gameObject,
                pickupObject = drop.escrow.pickup.gameObject,
                state = drop.state,
                packet = (byte[])drop.packet.Clone(),
                stateBytes = EncodePickupState(drop.state),
                rejected = drop.rejected,
                durable = drop.durable,
                active = drop.escrow.debris.gameObject.activeSelf,
                epoch = drop.escrow.epoch,
                floor = drop.escrow.floor,
                retractNetId = drop.retractNetId,
                retractAttempts = drop.retractAttempts,
                sentAt = drop.sentAt,
                retractAt = drop.retractAt,
            };
        }

        /// <summary>
        /// Holds only if the same objects are still attached and every recorded value and byte
        /// content is unchanged. That includes the root's active flag and that debris still sits on
        /// the captured root.
        /// </summary>
        private static bool RecoveryEscrowSame(PendingDrop drop, RecoveryEscrowSnapshot before)
        {
            return drop != null
                && ReferenceEquals(drop.escrow, before.escrow)
                && before.pickup != null
                && before.debris != null
                && before.root != null
                && before.pickupObject != null
                && ReferenceEquals(drop.escrow.pickup, before.pickup)
                && ReferenceEquals(drop.escrow.debris, before.debris)
                && ReferenceEquals(before.debris.gameObject, before.root)
                && ReferenceEquals(before.pickup.gameObject, before.pickupObject)
                && ReferenceEquals(drop.state, before.state)
                && RecoveryBytesSame(drop.packet, before.packet)
                && RecoveryBytesSame(EncodePickupState(drop.state), before.stateBytes)
                && drop.rejected == before.rejected
                && drop.durable == before.durable
                && before.root.activeSelf == before.active
                && drop.escrow.epoch == before.epoch
                && drop.escrow.floor == before.floor
                && drop.retractNetId == before.retractNetId
                && drop.retractAttempts == before.retractAttempts
                && drop.sentAt.Equals(before.sentAt)
                && drop.retractAt.Equals(before.retractAt);
        }

        /// <summary>
        /// Copies through InstallRecoveryWallet into a fresh object, so the result shares no
        /// instance with source.
        /// </summary>
        private static WalletApplication CopyRecoveryWallet(WalletApplication source)
        {
            WalletApplication candidate = new WalletApplication();
            InstallRecoveryWallet(candidate, source);
            return candidate;
        }

        /// <summary>
        /// Copies the same ten properties that RecoveryWalletSame compares. There is no null check,
        /// so both arguments must be non-null.
        /// </summary>
        private static void InstallRecoveryWallet(WalletApplication target, WalletApplication source)
        {
            target.Participant = source.Participant;
            target.BranchId = source.BranchId;
            target.InMemoryAppliedCommit = source.InMemoryAppliedCommit;
            target.InMemoryAppliedEarned = source.InMemoryAppliedEarned;
            target.DurableAppliedCommit = source.DurableAppliedCommit;
            target.DurableAppliedEarned = source.DurableAppliedEarned;
            target.WalletRevision = source.WalletRevision;
            target.Persist = source.Persist;
            target.PendingBaselineId = source.PendingBaselineId;
            target.DeltaSincePersist = source.DeltaSincePersist;
        }

        private static bool RecoveryWalletSame(WalletApplication left, WalletApplication right)
        {
            return left.Participant == right.Participant
                && left.BranchId == right.BranchId
                && left.InMemoryAppliedCommit == right.InMemoryAppliedCommit
                && left.InMemoryAppliedEarned == right.InMemoryAppliedEarned
                && left.DurableAppliedCommit == right.DurableAppliedCommit
                && left.DurableAppliedEarned == right.DurableAppliedEarned
                && left.WalletRevision == right.WalletRevision
                && left.Persist == right.Persist
                && left.PendingBaselineId == right.PendingBaselineId
                && left.DeltaSincePersist == right.DeltaSincePersist;
        }

        /// <summary>
        /// Any null, even two nulls, compares unequal. Example: {1,2} against {1,2} is true,
        /// against {1,3} false, and null against null false.
        /// </summary>
        private static bool RecoveryBytesSame(byte[] left, byte[] right)
        {
            if (left == null || right == null || left.Length != right.Length)
                return false;
            for (int index = 0; index < left.Length; index++)
                if (left[index] != right[index])
                    return false;
            return true;
        }

        /// <summary>
        /// Waits for the income write to finish, then requires a started client in a loaded
        /// non-foyer dungeon with session, participant and origin binding set.
        /// </summary>
        private ClientJournalRestore CaptureClientJournalRestore(
            ClientRecoveryJournal journal,
            PlayerController player)
        {
            WaitForIncomeRecoveryWrite();
            RequireRecovery(
                Instance == this
                    && IsClient
                    && sessionStarted
                    && GameManager.HasInstance
                    && player != null
                    && player.inventory != null
                    && player.carriedConsumables != null
                    && player.healthHaver != null
                    && GameManager.Instance.Dungeon != null
                    && !GameManager.Instance.IsFoyer
                    && !GameManager.Instance.IsLoadingLevel
                    && wireSessionId != Guid.Empty
                    && participantId != Guid.Empty
                    && localOriginBinding != 0,
                "Client recovery has no current native owner.");
            Peer transport = null;
            Peer identity = null;
            // The host must be reachable twice: through the peers entry for manualPeer, and as the
            // admitted remote player in slot 0 whose participant equals journal.host.
            RequireRecovery(
                peers.TryGetValue(manualPeer, out transport)
                    && transport != null
                    && remotePlayers.TryGetValue(0, out identity)
                    && identity != null
                    && identity.participantId == journal.host
                    && RemoteIdentityAdmitted(0, identity.originBinding, identity),
                "Client recovery has no admitted host connection.");
            // The journal is encoded once. snapshot is decoded from those bytes, not taken from
            // the live journal. The bytes let later checks detect any change to the journal
            // object.
            byte[] canonical = EncodeClientJournal(journal);
            ClientJournalRestore restore = new ClientJournalRestore
            {
                player = player,
                manager = GameManager.Instance,
                inventory = player.inventory,
                consumables = player.carriedConsumables,
                health = player.healthHaver,
                dungeon = GameManager.Instance.Dungeon,
                data = GameManager.Instance.Dungeon.data,
                descriptor = currentFloorDescriptor,
                loading = clientLoadingFloor,
                followedFloor = lastFollowedFloor,
                hostResume = clientHostResumeRequired,
                recoveryRequired = clientRecoveryRequired,
                journal = journal,
                pending = pendingClientJournal,
                snapshot = DecodeClientJournal(canonical),
                bytes = canonical,
                wire = wireSessionId,
                run = runId,
                participant = participantId,
                host = journal.host,
                epoch = sessionEpoch,
                binding = localOriginBinding,
                slot = mySlot,
                floor = myFloor,
                connection = manualPeer,
                transport = transport,
                identity = identity,
                transportBinding = transport.originBinding,
                transportGeneration = transport.connectionGeneration,
                transportParticipant = transport.participantId,
                identityBinding = identity.originBinding,
                identityGeneration = identity.connectionGeneration,
                npcGeneration = npcHostJournalGeneration,
                tradeGeneration = npcTradeGeneration,
                wallet = LocalWallet(),
                nextDrop = nextDropId,
                hitSequence = nextHitSequence,
                incomeInstalled = incomeBaselineInstalled,
                incomeRestored = incomeWalletRestored,
                incomeId = incomeBaselineId,
                incomeBranch = incomeBranchAuthority,
                vitalsOwner = localVitals,
                vitalsBefore = CopyRecoveryVitals(localVitals),
            };
            RequireRecovery(
                restore.snapshot != null,
                "Could not freeze the recovery journal.");
            // The wallet is kept by reference for identity checks, and walletBefore is a copy for
            // content checks.
            restore.walletBefore = CopyRecoveryWallet(restore.wallet);
            foreach (int grant in completedPickupGrants)
                restore.oldGrants.Add(grant);
            // Every pending drop gets an escrow snapshot. CaptureRecoveryEscrow fails on an
            // incomplete drop, so one incomplete drop aborts the whole capture.
            foreach (KeyValuePair<int, PendingDrop> pair in pendingDrops)
            {
                restore.oldDrops.Add(pair.Key, pair.Value);
                restore.oldEscrows.Add(
                    pair.Key,
                    CaptureRecoveryEscrow(pair.Value));
            }
            return restore;
        }

        /// <summary>
        /// Checks that the restore still describes the live session: the same manager, primary
        /// player and its components, the same flags, ids, epoch, slot and connection. It also
        /// checks the transport peer and the slot-0 host identity with unchanged generations and
        /// bindings, and that the journal re-encodes to the captured bytes.
        /// </summary>
        private bool ClientJournalRestoreIdentified(ClientJournalRestore restore)
        {
            if (restore == null
                || Instance != this
                || !IsClient
                || !sessionStarted
                || !GameManager.HasInstance
                || !ReferenceEquals(GameManager.Instance, restore.manager)
                || restore.player == null
                || GameManager.Instance.IsFoyer
                || GameManager.Instance.IsLoadingLevel
                || !ReferenceEquals(GameManager.Instance.PrimaryPlayer, restore.player)
                || !ReferenceEquals(restore.player.inventory, restore.inventory)
                || !ReferenceEquals(restore.player.carriedConsumables, restore.consumables)
                || !ReferenceEquals(restore.player.healthHaver, restore.health)
                || clientHostResumeRequired != restore.hostResume
                || clientRecoveryRequired != restore.recoveryRequired
                || !ReferenceEquals(pendingClientJournal, restore.pending)
                || wireSessionId != restore.wire
                || runId != restore.run
                || participantId != restore.participant
                || ParticipantForSlot(0) != restore.host
                || sessionEpoch != restore.epoch
                || localOriginBinding != restore.binding
                || mySlot != restore.slot
                || !restore.connection.Equals(manualPeer))
                return false;
            if (!peers.TryGetValue(restore.connection, out Peer transport)
                || !ReferenceEquals(transport, restore.transport)
                || !transport.handle.Equals(restore.connection)
                || transport.assignedSlot != 0
                || transport.connectionGeneration != restore.transportGeneration
                || transport.originBinding != restore.transportBinding
                || transport.participantId != restore.transportParticipant)
                return false;
            // The transport variable is reused here for the slot-0 remote player. These checks
            // compare it with the captured identity, not the transport peer.
            if (!remotePlayers.TryGetValue(0, out transport)
                || !ReferenceEquals(transport, restore.identity)
                || !transport.handle.Equals(restore.connection)
                || transport.assignedSlot != 0
                || transport.originBinding != restore.identityBinding
                || transport.participantId != restore.host
                || transport.connectionGeneration != restore.identityGeneration
                || !RemoteIdentityAdmitted(0, restore.identityBinding, transport))
                return false;
            // An exception while encoding counts as a changed journal, not as an error.
            try
            {
                return RecoveryBytesSame(
                    restore.bytes,
                    EncodeClientJournal(restore.journal));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds to the identity check that the dungeon and its data are the objects captured.
        /// </summary>
        private bool ClientJournalRestoreOwned(ClientJournalRestore restore)
        {
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            return ClientJournalRestoreIdentified(restore)
                && manager != null
                && manager.Dungeon != null
                && ReferenceEquals(manager.Dungeon, restore.dungeon)
                && ReferenceEquals(manager.Dungeon.data, restore.data);
        }

        /// <summary>
        /// Adds the floor state: the same descriptor and loading objects, and unchanged followed
        /// and current floor numbers.
        /// </summary>
        private bool ClientJournalRestoreCurrent(ClientJournalRestore restore)
        {
            return ClientJournalRestoreOwned(restore)
                && ReferenceEquals(currentFloorDescriptor, restore.descriptor)
                && ReferenceEquals(clientLoadingFloor, restore.loading)
                && lastFollowedFloor == restore.followedFloor
                && myFloor == restore.floor;
        }

        private void RequireClientJournalRestore(ClientJournalRestore restore)
        {
            RequireRecovery(
                ClientJournalRestoreCurrent(restore),
                "Client recovery changed during native restoration.");
        }

        /// <summary>
        /// Restores are keyed by primary player. A committed one must belong to this journal, be
        /// completed and not failed, and still be current.
        /// </summary>
        private bool ClientJournalRestoreCommitted(
            ClientRecoveryJournal journal)
        {
            PlayerController player = GameManager.HasInstance
                ? GameManager.Instance.PrimaryPlayer
                : null;
            return player != null
                && clientJournalRestores.TryGetValue(
                    player,
                    out ClientJournalRestore restore)
                && ReferenceEquals(restore.journal, journal)
                && restore.completed
                && !restore.failed
                && ClientJournalRestoreCurrent(restore);
        }

        /// <summary>
        /// Decides whether a completed restore may be carried onto a newer floor. It uses the
        /// identity check, not the current check, because the floor is expected to differ.
        /// </summary>
        private bool ClientJournalRestoreRenewable(
            ClientJournalRestore restore,
            ClientRecoveryJournal journal,
            PlayerController player)
        {
            if (restore == null || player == null || !restore.completed || restore.failed)
                return false;
            if (!ReferenceEquals(restore.journal, journal))
                return false;
            if (!ReferenceEquals(
                GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null,
                player))
                return false;
            if (!ClientJournalRestoreIdentified(restore))
                return false;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null
                || manager.Dungeon == null
                || manager.Dungeon.data == null)
                return false;
            // The client must have finished a floor change past the restore's floor. Example:
            // restore.floor 3 and myFloor 3 is refused, while myFloor 4 with a new, natively ready
            // descriptor continues.
            if (clientLoadingFloor != null || lastFollowedFloor != myFloor)
                return false;
            if (myFloor <= restore.floor)
                return false;
            if (currentFloorDescriptor == null)
                return false;
            if (ReferenceEquals(currentFloorDescriptor, restore.descriptor))
                return false;
            if (!NativeFloorReady(currentFloorDescriptor))
                return false;
            // The expected vitals owner is restore.vitals once preparation set it, or otherwise
            // the owner captured at freeze time.
            if (!incomeBaselineInstalled
                || !incomeWalletRestored
                || !ReferenceEquals(LocalWallet(), restore.wallet)
                || !ReferenceEquals(
                    localVitals,
                    restore.vitals == null
                        ? restore.vitalsOwner
                        : restore.vitals))
                return false;
            // Drops no longer pending are skipped. A drop still pending must be the same object
            // and match each of its old and staged escrow snapshots that exist.
            foreach (KeyValuePair<int, PendingDrop> pair in restore.drops)
            {
                if (!pendingDrops.TryGetValue(pair.Key, out PendingDrop live))
                    continue;
                if (!ReferenceEquals(live, pair.Value))
                    return false;
                if (restore.oldEscrows.TryGetValue(pair.Key, out RecoveryEscrowSnapshot baseline)
                    && !RecoveryEscrowSame(live, baseline))
                    return false;
                if (restore.stagedEscrows.TryGetValue(pair.Key, out RecoveryEscrowSnapshot staged)
                    && !RecoveryEscrowSame(live, staged))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Captures a fresh receipt for the same journal and player, marks it finished without
        /// running restoration again, and requires it to be current before it replaces the stored
        /// one.
        /// </summary>
        private void RenewClientJournalRestore(
            ClientJournalRestore previous,
            ClientRecoveryJournal journal,
            PlayerController player)
        {
            ClientJournalRestore renewal = CaptureClientJournalRestore(journal, player);
            renewal.started = true;
            renewal.completed = true;
            RequireRecovery(
                ClientJournalRestoreCurrent(renewal),
                "A renewed recovery receipt does not describe the live world.");
            clientJournalRestores[player] = renewal;
            LogBoth("Client recovery receipt renewed for floor " + renewal.floor + ".");
        }

        /// <summary>
        /// Fails if any managed input moved since capture.
        /// </summary>
        private void RequireRecoveryManagedInputs(ClientJournalRestore restore)
        {
            RequireClientJournalRestore(restore);
            // Equal counts together with every old key present below mean pendingDrops holds
            // exactly the captured keys.
            RequireRecovery(
                npcHostJournalGeneration == restore.npcGeneration
                    && npcTradeGeneration == restore.tradeGeneration
                    && ReferenceEquals(LocalWallet(), restore.wallet)
                    && RecoveryWalletSame(restore.wallet, restore.walletBefore)
                    && nextDropId == restore.nextDrop
                    && nextHitSequence == restore.hitSequence
                    && incomeBaselineInstalled == restore.incomeInstalled
                    && incomeWalletRestored == restore.incomeRestored
                    && incomeBaselineId == restore.incomeId
                    && incomeBranchAuthority == restore.incomeBranch
                    && ReferenceEquals(localVitals, restore.vitalsOwner)
                    && RecoveryVitalsSame(localVitals, restore.vitalsBefore)
                    && completedPickupGrants.SetEquals(restore.oldGrants)
                    && pendingDrops.Count == restore.oldDrops.Count,
                "Recovery managed state changed during native restoration.");
            foreach (KeyValuePair<int, PendingDrop> pair in restore.oldDrops)
                RequireRecovery(
                    pendingDrops.TryGetValue(pair.Key, out PendingDrop live)
                        && ReferenceEquals(live, pair.Value)
                        && RecoveryEscrowSame(live, restore.oldEscrows[pair.Key]),
                    "Recovery escrow changed during native restoration.");
            // Each staged key must also be in restore.drops, or the indexer throws.
            foreach (KeyValuePair<int, RecoveryEscrowSnapshot> staged
                in restore.stagedEscrows)
                RequireRecovery(
                    RecoveryEscrowSame(restore.drops[staged.Key], staged.Value),
                    "Staged recovery escrow changed during native restoration.");
        }

        /// <summary>
        /// Builds the commit values from the frozen snapshot into restore only, then checks again
        /// that the live inputs are untouched.
        /// </summary>
        private void PrepareClientJournalCommit(ClientJournalRestore restore)
        {
            ClientRecoveryJournal snapshot = restore.snapshot;
            ValidateClientRecoveryAssets(snapshot);
            restore.contributions = PrepareNpcContributionRecords(snapshot.npcContributions);
            restore.trades = PrepareLocalNpcTrades(snapshot.npcTransactions);
            // walletAfter starts from walletBefore, not the live wallet. It is reset only when the
            // journal names another branch, then it adopts the journal's commit and cumulative
            // values under a new baseline id.
            restore.walletAfter = CopyRecoveryWallet(restore.walletBefore);
            if (restore.walletAfter.BranchId != snapshot.incomeBranch)
                restore.walletAfter.Reset(restore.participant, snapshot.incomeBranch);
            restore.walletAfter.AdoptBaseline(
                snapshot.incomeCommit,
                snapshot.incomeCumulative,
                Guid.NewGuid());
            ReconcileIncomeJournal(restore.walletAfter);
            restore.vitals = snapshot.vitals;
            foreach (KeyValuePair<int, PendingDrop> pair in restore.oldDrops)
            {
                // Find returns the first entry with this operation id, or null. A null entry fails
                // the requirement below.
                RecoveryDrop journalDrop = snapshot.drops.Find(
                    value => value.operation == pair.Key);
                PendingDrop live = pair.Value;
                RequireRecovery(
                    journalDrop != null
                        && RecoveryBytesSame(live.packet, journalDrop.packet)
                        && live.rejected == journalDrop.rejected
                        && live.durable
                        && live.escrow != null
                        && live.escrow.pickup != null
                        && live.escrow.debris != null
                        && live.escrow.epoch == restore.epoch
                        && live.escrow.floor == snapshot.floor
                        && !live.escrow.debris.gameObject.activeSelf,
                    "Existing recovery escrow does not match the frozen journal.");
                // The body is the packet after its 36-byte header. Example: a 100-byte packet
                // gives a 64-byte body copied from offset 36. A packet shorter than 36 bytes makes
                // the length negative and the allocation throws.
                byte[] body = new byte[journalDrop.packet.Length - 36];
                Array.Copy(journalDrop.packet, 36, body, 0, body.Length);
                PickupState state = ReadPickupMessage(
                    body,
                    out int _,
                    out Vector2 _);
                // The state decoded from the saved packet must encode to the same bytes as the
                // live escrow state.
                RequireRecovery(
                    state != null && RecoveryBytesSame(
                        EncodePickupState(live.state),
                        EncodePickupState(state)),
                    "Existing recovery escrow state conflicts with its saved packet.");
                restore.drops.Add(pair.Key, live);
            }
            // The final check covers every input after preparation, including the drops just
            // recorded.
            RequireRecoveryManagedInputs(restore);
        }
    }
}
