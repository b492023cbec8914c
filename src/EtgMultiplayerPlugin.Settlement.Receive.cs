using System;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.Concurrent;
using UnityEngine;
using BepInEx;
using Dungeonator;
using HarmonyLib;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Client-side handler for a host settlement packet. Every check before the record loop
        /// returns without touching settlement state, apart from the wire-revision and checksum
        /// rejection counters.
        /// </summary>
        private void HandleSettlement(byte[] packet)
        {
            if (!IsClient) return;
            if (packet == null || packet.Length < SettlementHeaderSize) return;
            // Byte 6 is the record count, and each record takes 268 bytes after the header, so a
            // count of 4 needs at least SettlementHeaderSize + 1072 bytes.
            if (packet.Length < SettlementHeaderSize + packet[6] * 268) return;
            // Byte 7 is the reason and is accepted only as 1, 2 or 3. Byte 12 is the
            // connected-slot mask, and its high nibble must be clear because only bits 0–3 name
            // slots.
            if (packet[7] < 1 || packet[7] > 3 || (packet[12] & 0xF0) != 0) return;
            if (packet[13] != WireRevision)
            {
                settlementProtocolRejected++;
                return;
            }
            uint sum = BitConverter.ToUInt32(packet, 16);
            // The checksum stored at offset 16 must equal SettlementChecksum computed over the
            // received packet; a mismatch is counted and logged, and the packet is dropped.
            if (sum != SettlementChecksum(packet))
            {
                settlementChecksumRejected++;
                LogBoth("Settlement refused: record checksum mismatch (sent=" + sum
                    + " computed=" + SettlementChecksum(packet) + ")");
                return;
            }
            uint revision = BitConverter.ToUInt32(packet, 8);
            float duration = BitConverter.ToSingle(packet, SettlementDurationOffset);
            // A duration of exactly -1 is the unknown marker, the same value ResetSettlement uses
            // and the view shows as Unknown; any other negative value, NaN or infinity rejects the
            // packet.
            if (!IsFinite(duration) || (duration < 0f && duration != -1f)) return;
            if (revision == 0) return;
            if (finalSettlementPacket != null)
            {
                uint current = settlementRevision;
                // The wrapping subtraction cast to int keeps revisions ordered across uint
                // wraparound. For example, with current 4294967295, an incoming 1 gives delta 2
                // and is newer, while an incoming 4294967294 gives -1 and is dropped as stale.
                int delta = unchecked((int)(revision - current));
                if (delta < 0) return;
                if (delta == 0)
                {
                    // A repeat of the current revision is only re-acknowledged and not reapplied,
                    // because the host keeps resending in TickSettlement until it records an ack
                    // from this participant.
                    SendSettlementAck();
                    return;
                }
            }
            // Records are gathered into temporary tables, so the live tables are replaced only
            // after every record has passed.
            var replacement = new Dictionary<int, PlayerRunStats>();
            var participants = new Dictionary<int, Guid>();
            for (int i = 0; i < packet[6]; i++)
            {
                int offset = SettlementHeaderSize + i * 268;
                int slot = packet[offset];
                var item = ReadRunStatsRecord(packet, offset, true);
                // The first byte of each record is its slot. A slot above 3, an unreadable record
                // or a second record for the same slot rejects the whole packet.
                if (slot > 3 || item == null || replacement.ContainsKey(slot))
                {
                    return;
                }
                // Equipment for each record is applied with the settlement id from header offset
                // 36 and the packet revision; if it refuses, the packet is dropped.
                if (!ApplySettlementEquipment(
                    ReadParticipantId(packet, 36), revision, slot, item))
                {
                    return;
                }
                replacement[slot] = item;
                participants[slot] = ReadParticipantId(
                    packet, offset + 36);
            }
            // Slots are limited to 0–3 and must be distinct, so a count of 4 means every slot has
            // exactly one record. A packet carrying three records fails here.
            if (replacement.Count != 4) return;
            // A frozen table that already exists means this newer revision is a correction, so it
            // is counted and logged.
            if (finalSettlementPacket != null)
            {
                settlementCorrectionsApplied++;
                LogBoth("Settlement correction applied: revision "
                    + settlementRevision + " -> " + revision
                    + " (superseded the frozen table)");
            }
            settlementStats.Clear();
            settlementIdentities.Clear();
            settlementStats.Add(0, replacement[0]); settlementStats.Add(1, replacement[1]);
            settlementStats.Add(2, replacement[2]); settlementStats.Add(3, replacement[3]);
            settlementIdentities.Add(0, participants[0]);
            settlementIdentities.Add(1, participants[1]);
            settlementIdentities.Add(2, participants[2]);
            settlementIdentities.Add(3, participants[3]);
            // runStats receives clones, so later changes to live stats cannot alter the entries
            // now held in settlementStats.
            runStats[0] = CloneRunStats(replacement[0]);
            runStats[1] = CloneRunStats(replacement[1]);
            runStats[2] = CloneRunStats(replacement[2]);
            runStats[3] = CloneRunStats(replacement[3]);
            settlementRevision = revision;
            settlementChecksum = sum;
            settlementReason = packet[7];
            settlementConnectedMask = packet[12];
            // Remaining header fields: 20 freeze tick, 24 commit cut (8 bytes), 32 membership
            // revision, 36 settlement id, 52 branch (16 bytes each), 14 integrity bits and 72
            // unconfirmed-slot mask.
            settlementFreezeTick = BitConverter.ToUInt32(packet, 20);
            settlementCommitCut = BitConverter.ToInt64(packet, 24);
            settlementBossesKilled = BitConverter.ToInt64(packet, SettlementBossesOffset);
            settlementDurationSeconds = duration;
            settlementMembershipRevision = BitConverter.ToUInt32(packet, 32);
            settlementId = ReadParticipantId(packet, 36);
            settlementBranch = ReadParticipantId(packet, 52);
            settlementIntegrity = packet[14];
            settlementIncompleteBacklog = BitConverter.ToUInt32(packet, SettlementBacklogOffset);
            settlementUnconfirmedSlots = packet[72];
            settlementMissingSlots = packet[SettlementMissingOffset];
            // Keeping the packet marks this client as settled. Its presence turns on the revision
            // check above and stops ready reports in TickSettlement.
            finalSettlementPacket = packet;
            // A revision is a uint and never equals -1, so the next RebuildRemoteRoomLedger
            // rebuilds from the new records.
            remoteRoomLedgerRevision = -1L;
            SendSettlementAck();
            // Reason 2 goes to ReceiveHostVictoryOutcome. Reasons 1 and 3 take the common path,
            // where ApplyReceivedSettlement branches on them.
            if (settlementReason == 2) {
                ReceiveHostVictoryOutcome();
            } else {
                ApplyReceivedSettlement();
            }
            LogBoth("Final settlement received id=" + settlementId.ToString("N")
                + " revision=" + revision + " freezeTick=" + settlementFreezeTick
                + " commitCut=" + settlementCommitCut
                + " membership=" + settlementMembershipRevision
                + " integrity=" + settlementIntegrity);
        }
        /// <summary>
        /// Ends the pending phase and applies the reason's outcome: 1 requests the co-op game over
        /// and 3 applies the past-duel settlement. It then ends any personal pause, shows the
        /// results unless the native death page owns them, closes the network panel and records the
        /// local death.
        /// </summary>
        private void ApplyReceivedSettlement()
        {
            settlementPending = false;
            settlementFinalized = true;
            if (settlementReason == 1) RequestCoopGameOver();
            else if (settlementReason == 3) ApplyClientCoopPastDuelSettlement();
            if (personalPauseActive) {
                EndPersonalBook();
                HandoffPersonalPause();
            }
            settlementVisible = !nativeDeathPageOwnsSettlement;
            panelOpen = false;
            RecordLocalSettlementDeath();
        }
        /// <summary>
        /// Adds one to the game's persistent death count for the local player on a team wipe. The
        /// flag keeps later corrections from counting the death again until ResetSettlement clears
        /// it.
        /// </summary>
        private void RecordLocalSettlementDeath()
        {
            if (settlementDeathRecorded || settlementReason != 1) return;
            if (GameManager.Instance.CurrentLevelOverrideState !=
                GameManager.LevelOverrideState.NONE) return;
            // The host always occupies slot 0.
            int slot = IsClient ? mySlot : 0;
            // The local slot must be set in the frozen connected mask, and that slot's identity
            // must equal the local participantId. The identity comes from the record's
            // participantId, or from the identity table when the record is null.
            if ((settlementConnectedMask & (1 << slot)) == 0 ||
                (settlementStats[slot] != null ? settlementStats[slot].participantId : settlementIdentities[slot]) != participantId) return;
            GameStatsManager.Instance.RegisterStatChange(TrackedStats.NUMBER_DEATHS, 1f);
            settlementDeathRecorded = true;
        }
        /// <summary>
        /// The 60-byte ack keeps the first 24 bytes of a type-98 packet, replaces byte 7 with
        /// WireRevision, and writes the revision at 8, checksum at 12, commit cut at 20, id at 28
        /// and branch at 44. HandleSettlementAck reads these same offsets.
        /// </summary>
        private void SendSettlementAck()
        {
            var ack = new byte[60];
            Array.Copy(BuildPacket(98, mySlot, Vector3.zero, 0, 0, 0), ack, 24);
            ack[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(settlementRevision), 0, ack, 8, 4);
            Array.Copy(BitConverter.GetBytes(settlementChecksum), 0, ack, 12, 4);
            // The commit cut overwrites bytes 20–27 of the copied header; bytes 16–19 keep what
            // BuildPacket wrote.
            Array.Copy(BitConverter.GetBytes(settlementCommitCut), 0, ack, 20, 8);
            Array.Copy(settlementId.ToByteArray(), 0, ack, 28, 16);
            Array.Copy(settlementBranch.ToByteArray(), 0, ack, 44, 16);
            SendRunPacket(ack, manualPeer);
        }
        /// <summary>
        /// Host side: after finalization, if transactions counted as incomplete at the freeze
        /// exist, this publishes a corrected settlement.
        /// </summary>
        private void MaybePublishSettlementCorrection()
        {
            if (!settlementFinalized || settlementIncompleteBacklog <= 0) return;
            long ordinal = appliedHitOrdinal;
            // Once a correction is out, another is made only after appliedHitOrdinal passes the
            // recorded cut. With cut 120, ordinal 120 returns here and ordinal 121 republishes.
            if (settlementCorrectionPublished &&
                ordinal <= settlementCorrectionCut)
            {
                return;
            }
            // This waits until deferred host hits reach zero, so the republished stats include
            // them.
            if (deferredHostHitCount != 0) return;
            long before = settlementIncompleteBacklog;
            // Clearing acknowledgements and opening a 3-second window makes TickSettlement resend
            // to every peer, including those that acknowledged the previous revision.
            settlementAcknowledged.Clear();
            settlementCorrectionResendUntil = Time.unscaledTime + 3f;
            settlementCorrectionPublished = true;
            settlementCorrectionCut = ordinal;
            settlementCorrectionsSent++;
            settlementCorrectionEvents += before;
            LogBoth("Settlement correction: accepted transactions landed after the freeze"
                + " - republishing revision " + settlementRevision
                + " (landed=" + before + " cut=" + ordinal
                + " peers=" + peers.Count
                + " acked=" + settlementAcknowledged.Count + ")");
            RepublishSettlement();
        }
        /// <summary>
        /// Rebuilds the frozen table from current live stats as the next revision, with a new id
        /// and commit cut, then rebuilds the packet and its checksum.
        /// </summary>
        private void RepublishSettlement()
        {
            settlementIncompleteBacklog = 0;
            // Integrity bits and the incomplete backlog are recomputed; bit 0x08 marks an
            // unconfirmed freeze and is counted.
            settlementIntegrity = SettlementIntegrityNow(out settlementIncompleteBacklog);
            if ((settlementIntegrity & 0x08) != 0) settlementUnconfirmedFreezes++;
            settlementStats.Clear();
            settlementIdentities.Clear();
            settlementConnectedMask = 0;
            for (int i = 0; i < 4; i++)
            {
                var masked = new byte[268];
                // Each slot's stats are written into a 268-byte record and read back, so the table
                // holds only what survives the record format. cardItemsText is then copied from
                // live stats, and slot is forced to i.
                WriteRunStatsRecord(masked, 0, i, GetRunStats(i), false);
                var sanitized = ReadRunStatsRecord(masked, 0, false);
                if (sanitized != null) ApplyCardItemsText(
                    sanitized, GetRunStats(i).cardItemsText);
                if (sanitized != null) sanitized.slot = i;
                settlementStats[i] = sanitized;
                settlementIdentities[i] = ParticipantForSlot(i);
                // The connected mask reflects connection state at republish time, not at the
                // original freeze.
                if (CoopSlotConnected(i)) settlementConnectedMask |= (byte)(1 << i);
            }
            FreezeRoomLedger();
            settlementBossesKilled = bossesKilled;
            // The revision advances by one, which clients accept as newer through their wrapping
            // delta comparison.
            uint next = settlementRevision + 1;
            if (next == 0 || next <= settlementRevision) next = settlementRevision + 1;
            settlementRevision = next;
            // A fresh id makes acks that name the earlier settlement fail the id check in
            // HandleSettlementAck; the branch is kept.
            settlementId = Guid.NewGuid();
            settlementFreezeTick = sessionTick;
            settlementCommitCut = appliedHitOrdinal;
            settlementAcknowledged.Clear();
            settlementCorrectionResendUntil = Time.unscaledTime + 3f;
            // The packet is built only after every field is set, and acks must echo the checksum
            // computed from it.
            finalSettlementPacket = BuildSettlementPacket();
            settlementChecksum = SettlementChecksum(finalSettlementPacket);
            settlementAckMismatch = 0;
        }
        /// <summary>
        /// Host-side ack handler. It checks revision, then checksum, then id, branch and commit
        /// cut, counting and logging each kind of mismatch. On success it records the participant,
        /// not the handle, as acknowledged.
        /// </summary>
        private void HandleSettlementAck(byte[] packet, PeerHandle source)
        {
            if (packet == null || packet.Length < 60) return;
            if (!settlementFinalized || BitConverter.ToUInt32(packet, 8) != settlementRevision) return;
            uint sum = BitConverter.ToUInt32(packet, 12);
            if (sum != settlementChecksum)
            {
                settlementAckMismatch++;
                LogBoth("Settlement ACK checksum differs: peer=" + sum + " mine=" + settlementChecksum);
                return;
            }
            Guid session = ReadParticipantId(packet, 28);
            Guid branch = ReadParticipantId(packet, 44);
            long cut = BitConverter.ToInt64(packet, 20);
            if (session != settlementId || branch != settlementBranch || cut != settlementCommitCut)
            {
                settlementAckIdMismatch++;
                LogBoth("Settlement ACK names another settlement: id=" + session.ToString("N")
                    + " branch=" + branch.ToString("N") + " cut=" + cut
                    + " mine=" + settlementCommitCut);
                return;
            }
            Peer peer;
            // Acks from a handle that is not in peers are ignored.
            if (peers.TryGetValue(source, out peer)) settlementAcknowledged.Add(peer.participantId);
        }
        /// <summary>
        /// Lists the set bits as player numbers, so mask 0b0101 gives "P1, P3" and mask 0 gives the
        /// None text.
        /// </summary>
        private static string SettlementSlotMaskText(byte mask)
        {
            string text = "";
            for (int i = 0; i < 4; i++)
            {
                if ((mask & (1 << i)) == 0) continue;
                if (text.Length > 0) text += MenuText(", ", "、");
                text += "P" + (i + 1);
            }
            return text.Length > 0 ? text : MenuText("None", "无");
        }
        /// <summary>
        /// Only an integrity value of exactly 1 reads as Complete; any other value reads as
        /// Incomplete with a note for each set bit. For example, 0x0A adds the pending-op backlog
        /// and the unconfirmed-slot list.
        /// </summary>
        private string SettlementIntegrityText(long backlog)
        {
            if (settlementIntegrity == 1) return MenuText("Complete", "完整");
            string text = MenuText("Incomplete", "不完整");
            if ((settlementIntegrity & 0x02) != 0)
                text += MenuText(" (pending ops ", "（未落地事务 ") + backlog + MenuText(")", "）");
            if ((settlementIntegrity & 0x04) != 0)
                text += MenuText(" (missing slots: ", "（缺端：")
                    + SettlementSlotMaskText(settlementMissingSlots) + MenuText(")", "）");
            if ((settlementIntegrity & 0x08) != 0)
                text += MenuText(" (unconfirmed final state: ", "（未确认最终状态：")
                    + SettlementSlotMaskText(settlementUnconfirmedSlots) + MenuText(")", "）");
            return text;
        }
        /// <summary>
        /// TickSettlement calls this every frame while finalized, so input override, damage
        /// immunity, zero velocity and ceased fire are reasserted continuously. It returns without
        /// effect when the player or its components are missing.
        /// </summary>
        private void FreezeLocalRunControls()
        {
            var gm = GameManager.Instance;
            if (gm == null || gm.PrimaryPlayer == null) return;
            var player = gm.PrimaryPlayer;
            if (player.healthHaver == null || player.specRigidbody == null) return;
            ProtectCoopPlayer(player);
            player.SetInputOverride(CoopResultsInput);
            player.healthHaver.PreventAllDamage = true;
            player.specRigidbody.Velocity = Vector2.zero;
            if (player.CurrentGun != null) player.CurrentGun.CeaseAttack(false, null);
        }
        /// <summary>
        /// Per-frame driver for both roles. Clients send ready reports, and the host publishes or
        /// resends, starts settlement on a wipe, and decides when to freeze.
        /// </summary>
        private void TickSettlement(float dt)
        {
            if (!sessionStarted) return;
            TickTerminalCoordination();
            // The run start time is stamped on the first tick after the session starts, or again
            // after ResetSettlement sets it to -1.
            if (runStartUnscaled < 0f) runStartUnscaled = Time.unscaledTime;
            if (settlementPending || settlementFinalized)
            {
                SettlementEnsureView();
                PrepareSettlementItemIcons();
            }
            if (settlementFinalized && LocalVitalsReady() && !nativeDeathPageOwnsSettlement)
                FreezeLocalRunControls();
            if (IsClient)
            {
                if (!settlementPending && terminalSettlementPhase == 0) return;
                // Ready reports stop once a settlement has arrived, and they wait while local
                // vitals are not ready or enemy hits or projectile contacts are still pending.
                if (settlementFinalized || finalSettlementPacket != null || !LocalVitalsReady() ||
                    pendingEnemyHits.Count != 0 || pendingProjectileContacts.Count != 0) return;
                finalReadySendTimer -= dt;
                if (finalReadySendTimer > 0f) return;
                // Reports go every 0.15 s and carry the local vitals sequence at offset 8 of a
                // type-99 packet.
                finalReadySendTimer = 0.15f;
                var ready = BuildPacket(99, mySlot, Vector3.zero, 0, 0, 0);
                Array.Copy(BitConverter.GetBytes(localVitals.sequence), 0, ready, 8, 4);
                SendRunPacket(ready, manualPeer);
                return;
            }
            if (!hosting) return;
            if (settlementFinalized)
            {
                MaybePublishSettlementCorrection();
                settlementSendTimer -= dt;
                if (settlementSendTimer > 0f) return;
                // Settlement resends run on a 0.35-second cadence.
                settlementSendTimer = 0.35f;
                List<byte[]> equipmentPackets = null;
                foreach (var kv in peers)
                {
                    var peer = kv.Value;
                    // Peers with no assigned slot above 0, or silent for 8 s or more, are skipped;
                    // the network lines use the same 8 s threshold to show Timeout.
                    if (peer.assignedSlot <= 0 || peer.lastRx >= 8f) continue;
                    // Inside the correction window every eligible peer is resent, even if it
                    // already acknowledged; after the window only peers without an ack are resent.
                    bool retryUntilAcknowledged =
                        settlementCorrectionResendUntil > Time.unscaledTime;
                    if (!retryUntilAcknowledged && settlementAcknowledged.Contains(peer.participantId))
                        continue;
                    // Settlement and equipment packets are built once per round, only when some
                    // peer needs them, and reused for each peer.
                    if (equipmentPackets == null)
                    {
                        equipmentPackets = new List<byte[]>();
                        SendSettlementWithEquipment(equipmentPackets.Add);
                    }
                    foreach (var packet in equipmentPackets)
                        SendRunPacket(packet, peer.handle);
                    if (hostVictoryOutcomePackets != null) {
                        foreach (var packet in hostVictoryOutcomePackets)
                            SendWorldPacket(packet, peer.handle);
                    }
                    if (retryUntilAcknowledged) settlementCorrectionResends++;
                }
                return;
            }
            if (!settlementPending && !CoopPastDuelActive() &&
                (RosterAllDead() || gameOverRequested))
            {
                // Settlement waits while a floor loads or a team clone occupies a slot. Otherwise
                // hero sacrifice, team clone and gun soul reset are tried in that order, and the
                // first one that begins prevents the wipe.
                if (hostFloorLoading || teamCloneSlot != 0 || TryBeginHeroSacrifice() ||
                    TryBeginTeamClone() || TryBeginGunSoulReset()) return;
                BeginSettlement(1); // team_wipe
            }
            if (!settlementPending) return;
            // Hard limit: 6 s after draining began, the settlement freezes whatever its state.
            if (settlementDrainStarted >= 0f &&
                Time.unscaledTime - settlementDrainStarted >= 6f)
            {
                FreezeSettlement();
                return;
            }
            // Any stats change restarts the stability wait and skips this frame.
            if (closingStatsRevision != statsRevision) {
                closingStatsRevision = statsRevision;
                closingStableSince = -1f;
                return;
            }
            // Freezing needs final reports, plus either an empty backlog or 3 s of draining, and
            // then 0.5 s with no changes. If draining starts at 10 s and the backlog never clears,
            // the freeze comes at 13.5 s, or at 16 s if stats keep changing.
            bool drainComplete = SettlementPendingBacklog() == 0L;
            bool maximumWait = settlementDrainStarted >= 0f &&
                Time.unscaledTime - settlementDrainStarted >= 3f;
            if (!FinalReportsReady() || (!drainComplete && !maximumWait))
            {
                closingStableSince = -1f;
                return;
            }
            if (closingStableSince < 0f) closingStableSince = Time.unscaledTime;
            if (Time.unscaledTime - closingStableSince >= 0.5f) FreezeSettlement();
        }
        private void HideSettlement()
        {
            settlementVisible = false;
        }
        /// <summary>
        /// The native death page forces the results hidden. After finalization nothing toggles;
        /// while pending the key shows or hides the results, and otherwise it toggles the network
        /// panel.
        /// </summary>
        private void ToggleNetworkUi()
        {
            if (nativeDeathPageOwnsSettlement)
            {
                settlementVisible = false;
                return;
            }
            if (settlementFinalized) return;
            if (settlementPending)
            {
                settlementVisible = !settlementVisible;
                return;
            }
            panelOpen = !panelOpen;
            LogBoth("network panel " + (panelOpen ? "opened" : "closed"));
        }
        /// <summary>
        /// Returns all settlement state to its starting values. Duration -1 means unknown, and
        /// revision 0 means no settlement has been received.
        /// </summary>
        private void ResetSettlement()
        {
            ResetTerminalCoordination();
            ClearSettlementIconCache();
            settlementPending = settlementFinalized = settlementVisible = false; settlementReason = 0;
            settlementCursorClipReleased = false;
            settlementDeathRecorded = false;
            nativeDeathPageOwnsSettlement = false;
            settlementPortraits.Clear();
            settlementConnectedMask = 0;
            settlementRevision = closingStatsRevision = 0;
            settlementId = settlementBranch = Guid.Empty;
            settlementFreezeTick = settlementMembershipRevision = 0;
            settlementCommitCut = settlementIncompleteBacklog = 0;
            settlementBossesKilled = 0;
            settlementDurationSeconds = -1f;
            settlementIntegrity = 0;
            settlementUnconfirmedSlots = 0;
            settlementMissingSlots = 0;
            settlementDrainStarted = closingStableSince = -1f;
            settlementSendTimer = finalReadySendTimer = 0f;
            finalSettlementPacket = null;
            settlementStats.Clear();
            settlementIdentities.Clear();
            finalReadyVitals.Clear();
            settlementAcknowledged.Clear();
            runStartUnscaled = -1f;
            settlementView = null; settlementTab = 0; settlementSort = 0;
            settlementSortDescending = false; settlementSelectedSlot = -1;
        }
        private SettlementViewKeyCache.Key SettlementViewInputs()
        {
            return settlementViewKeys.Capture(this);
        }
        int SettlementWidthBucket()
        {
            return Screen.width >= 900 ? 0 : 1;
        }
        /// <summary>
        /// Rebuilds the view model only when the captured input key differs from the cached one,
        /// and counts the rebuilds.
        /// </summary>
        void SettlementEnsureView()
        {
            var inputs = SettlementViewInputs();
            if (settlementView != null && settlementView.inputs.Equals(inputs)) return;
            settlementView = SettlementBuildView(inputs);
            settlementViewModelBuilds++;
        }
        string SettlementShortName(string name)
        {
            // Never cut a UTF-16 surrogate pair in half.
            if (string.IsNullOrEmpty(name)) return "";
            // Keeps at most six UTF-16 units and adds an ellipsis. For "abcde" followed by an
            // emoji and "x", the sixth unit is a high surrogate, so the cut moves to 5 and gives
            // "abcde…".
            if (name.Length <= 6) return name;
            int cut = 6;
            if (char.IsHighSurrogate(name[cut - 1]) && char.IsLowSurrogate(name[cut]))
                cut--;
            return name.Substring(0, cut) + "…";
        }
        /// <summary>
        /// Participation is shown as whole seconds rounded down, so 12.9 gives "12s". A null record
        /// or a value of zero or less shows Unknown.
        /// </summary>
        static string SettlementParticipationText(PlayerRunStats stats)
        {
            if (stats == null || stats.participation <= 0f)
                return MenuText("Unknown", "未知");
            return Mathf.FloorToInt(stats.participation).ToString(
                CultureInfo.InvariantCulture) + "s";
        }
        /// <summary>
        /// Builds the results view model from frozen settlement data once finalized, or from live
        /// data while the settlement is pending.
        /// </summary>
        SettlementViewModel SettlementBuildView(SettlementViewKeyCache.Key inputs)
        {
            var view = new SettlementViewModel();
            view.inputs = inputs;
            view.tab = settlementTab; view.sort = settlementSort;
            view.descending = settlementSortDescending;
            view.selectedSlot = settlementSelectedSlot;
            view.twoRow = SettlementWidthBucket() == 1;
            // Team damage sums only the non-null records of the chosen source.
            var sourceStats = settlementFinalized ? settlementStats : runStats;
            double teamDamage = 0;
            for (int i = 0; i < 4; i++) {
                PlayerRunStats item;
                if (sourceStats.TryGetValue(i, out item) && item != null)
                    teamDamage += item.damageDealt;
            }
            for (int i = 0; i < 4; i++)
            {
                var row = new SettlementViewRow();
                row.slot = i;
                string full = DisplayName(i);
                row.tooltip = full;
                row.label = SettlementShortName(full);
                // A slot counts as present if it is connected now or was set in the frozen
                // connected mask.
                row.present = CoopSlotConnected(i) || (settlementConnectedMask & (1 << i)) != 0;
                PlayerRunStats stats;
                if (!sourceStats.TryGetValue(i, out stats)) stats = null;
                row.known = stats != null;
                if (stats != null) {
                    row.damageValue = stats.damageDealt;
                    row.damage = SettlementNumber(stats.damageDealt);
                    // The share is unknown when team damage is not above 0.0001, and NaN also
                    // fails that test. For example, 300 out of 1200 gives "25.0%".
                    row.share = !(teamDamage > 0.0001) ? MenuText("Unknown", "未知") :
                        (stats.damageDealt / teamDamage * 100.0).ToString(
                            "0.0", CultureInfo.InvariantCulture) + "%";
                    row.kills = stats.kills.ToString(CultureInfo.InvariantCulture);
                    row.deaths = stats.deaths.ToString(CultureInfo.InvariantCulture);
                    row.revives = stats.revives.ToString(CultureInfo.InvariantCulture);
                    row.taken = SettlementNumber(stats.damageTaken);
                }
                row.participation = SettlementParticipationText(stats);
                // A known record shows Online or Offline depending on presence, and a missing
                // record shows Absent.
                row.state = row.known ? (row.present
                    ? MenuText("Online", "在线") : MenuText("Offline", "离线"))
                    : MenuText("Absent", "未参战");
                BuildCardStats(row, stats, i);
                view.rows.Add(row);
            }
            // Rows are sorted by SettlementRowCompare and then reversed for descending order.
            view.rows.Sort(SettlementRowCompare);
            if (settlementSortDescending) view.rows.Reverse();
            float duration = RunDurationSeconds();
            long bosses = settlementFinalized ? settlementBossesKilled : bossesKilled;
            view.titleLine = MenuText("Run Result  Team Damage ", "本局结果\u3000团队总伤害 ")
                + SettlementNumber(teamDamage)
                + MenuText("  Combat Time ", "\u3000战斗时长 ")
                + (duration < 0
                    ? MenuText("Unknown", "未知")
                    : duration.ToString("0", CultureInfo.InvariantCulture) + "s")
                + MenuText("  Bosses ", "\u3000首领 ")
                + bosses.ToString(CultureInfo.InvariantCulture);
            view.summaryDamage = SettlementNumber(teamDamage);
            view.summaryDuration = duration < 0
                ? MenuText("Unknown", "未知") : FormatDuration(duration);
            view.summaryBosses = bosses.ToString(CultureInfo.InvariantCulture);
            // While pending, integrity shows Syncing with any backlog count; after that it shows
            // the frozen integrity text.
            view.scopeLine = MenuText("Participants ", "历史参与者 ") + participantHistory.Count
                + MenuText("  Unattributed ", " 人\u3000未归属伤害 ")
                + SettlementNumber(worldUnknownDamage)
                + MenuText("  Scope: Run (", "\u3000统计范围 本局（")
                + SettlementTabName(settlementTab)
                + MenuText(")  Integrity: ", "）\u3000数据完整性 ")
                + (settlementPending
                    ? (SettlementPendingBacklog() > 0
                        ? MenuText("Syncing (pending ", "同步中（未落地 ")
                          + SettlementPendingBacklog() + MenuText(")", "）")
                        : MenuText("Syncing", "同步中"))
                    : SettlementIntegrityText(settlementIncompleteBacklog));
            if (settlementSelectedSlot >= 0)
            {
                SettlementViewRow selected = null;
                // The selected row is looked up by slot after sorting, because list positions no
                // longer match slots.
                for (int i = 0; i < view.rows.Count; i++) if (view.rows[i].slot == settlementSelectedSlot) selected = view.rows[i];
                view.detailLine = selected == null ? MenuText("Player Details: Participant not found", "个人明细：无此参与者") :
                    MenuText("Details  ", "个人明细\u3000") + selected.tooltip + MenuText(" (Slot ", "（槽 ") + selected.slot + MenuText(")  ", "）\u3000") + selected.state + MenuText("  Active ", "\u3000参战时间 ") + selected.participation;
            }
            else view.detailLine = "";
            view.networkLines.Add(MenuText("Receive p95 ", "接收 p95 ")
                + PerfQuantile(perfReceiveHistogram, 0.25, perfReceiveSamples, 0.95).ToString("0.0", CultureInfo.InvariantCulture)
                + MenuText("ms  Max ", "ms\u3000最大 ") + perfReceiveMaxMs.ToString("0.0", CultureInfo.InvariantCulture)
                + MenuText("ms  Pending Hits ", "ms\u3000待落地命中 ") + deferredHostHitCount);
            for (int i = 0; i < 4; i++) {
                // The local slot is mySlot on a client and 0 on the host.
                if (i == (IsClient ? mySlot : 0)) view.networkLines.Add(MenuText("Slot ", "槽 ") + i + MenuText(" Local  State ", " 本端\u3000状态 ") + link + MenuText("  Last Rx ", "\u3000最后收包 ") + sinceLastRx.ToString("0.0", CultureInfo.InvariantCulture) + "s" + MenuText("  Pending Hits ", "\u3000待确认命中 ") + pendingEnemyHits.Count);
                else {
                    // A client finds the remote slot in remotePlayers, while the host scans peers
                    // for one assigned to that slot.
                    Peer peer = null; if (IsClient) remotePlayers.TryGetValue(i, out peer); else foreach (var p in peers.Values) if (p.assignedSlot == i) { peer = p; break; }
                    if (peer == null) view.networkLines.Add(MenuText("Slot ", "槽 ") + i + MenuText("  Disconnected (seat reserved)", "\u3000未连接（座位为参与者保留）"));
                    else { int q = 0; HitHistory h; if (hitHistories.TryGetValue(peer, out h)) q = h.queued.Count; view.networkLines.Add(MenuText("Slot ", "槽 ") + i + MenuText("  Last Rx ", "\u3000最后收包 ") + (peer.lastRx >= 8f ? MenuText("Timeout", "超时") : peer.lastRx.ToString("0.0", CultureInfo.InvariantCulture) + "s") + MenuText("  Pending Hits ", "\u3000待确认命中 ") + q); }
                }
            }
            BuildRoomView(view, bosses, duration);
            return view;
        }
        void BuildRoomView(SettlementViewModel view, long bossCount, float duration)
        {
            Dictionary<string, RoomLedgerEntry> table; List<string> order;
            // A finalized client uses the ledger rebuilt from received records when it is
            // non-empty. Otherwise the frozen ledger is used after finalization, and the live
            // ledger before.
            if (!TryRemoteRoomLedger(out table, out order)) {
                table = settlementFinalized && frozenRoomLedger != null
                    ? frozenRoomLedger : roomLedger;
                order = settlementFinalized && frozenRoomOrder != null
                    ? frozenRoomOrder : roomLedgerOrder;
            }
            view.bossLine = MenuText("Bosses Defeated: ", "本局首领 ") + bossCount.ToString(CultureInfo.InvariantCulture)
                + MenuText("  Boss Rooms Recorded: ", " 个\u3000首领房记录 ")
                + (table != null ? CountBossRooms(table) : 0)
                + MenuText("  Duration: ", " 个\u3000战斗时长 ")
                + (duration < 0
                    ? MenuText("Unknown", "未知")
                    : duration.ToString("0", CultureInfo.InvariantCulture) + "s");
            if (bossCount == 0) view.bossLines.Add(MenuText(
                "No bosses defeated this run (boss room logs still listed).",
                "本局没有首领被击杀（首领房记录仍单独列出）"));
            // An empty or missing ledger yields a single placeholder room row.
            if (table == null || order == null || order.Count == 0) {
                view.rooms.Add(new SettlementViewRoom { room = MenuText("(No rooms recorded yet)", "（本局还没有房间入账）"), damageText = "-" });
                return;
            }
            for (int i = 0; i < order.Count; i++) {
                RoomLedgerEntry entry;
                if (!table.TryGetValue(order[i], out entry) || entry == null) continue;
                var row = new SettlementViewRoom(); row.room = entry.room; row.damage = entry.damage;
                row.damageText = SettlementNumber(entry.damage);
                row.kills = entry.kills; row.bosses = entry.bosses; view.rooms.Add(row);
                // Boss lines are listed per room only when the run killed bosses and that room
                // recorded some.
                if (bossCount > 0 && row.bosses > 0) view.bossLines.Add(row.room
                    + MenuText("  Bosses ", "\u3000首领 ") + row.bosses
                    + MenuText("  Room Damage ", "\u3000该房间伤害 ") + row.damageText
                    + MenuText("  Room Kills ", "\u3000该房间击杀 ") + row.kills);
            }
        }
        /// <summary>
        /// Returns true only for a finalized client whose rebuilt ledger has entries, so an empty
        /// result falls back to local ledgers.
        /// </summary>
        bool TryRemoteRoomLedger(out Dictionary<string, RoomLedgerEntry> table, out List<string> order)
        {
            table = null; order = null;
            if (!IsClient || !settlementFinalized) return false;
            RebuildRemoteRoomLedger();
            table = remoteRoomLedger; order = remoteRoomOrder;
            return remoteRoomLedger.Count > 0;
        }
        void RebuildRemoteRoomLedger()
        {
            // The cache is reused while the revision matches and the ledger is non-empty, so an
            // empty ledger is rebuilt on every call.
            if (remoteRoomLedgerRevision == settlementRevision && remoteRoomLedger.Count > 0) return;
            remoteRoomLedger.Clear();
            remoteRoomOrder.Clear();
            for (int slot = 0; slot < 4; slot++)
            {
                PlayerRunStats stats;
                if (!settlementStats.TryGetValue(slot, out stats) || stats == null) continue;
                var shares = stats.rooms;
                if (shares == null) continue;
                for (int j = 0; j < shares.Count; j++)
                {
                    var share = shares[j];
                    if (share == null || string.IsNullOrEmpty(share.room)) continue;
                    // Keys are the 64-bit wire room id as 16 hex digits, so shares of the same
                    // room from different slots merge into one entry. The order is the first
                    // appearance, scanning slots 0 to 3.
                    string key = share.wireRoom.Value.ToString("x16");
                    RoomLedgerEntry entry;
                    if (!remoteRoomLedger.TryGetValue(key, out entry))
                    {
                        entry = new RoomLedgerEntry();
                        entry.room = share.room;
                        remoteRoomLedger[key] = entry;
                        remoteRoomOrder.Add(key);
                    }
                    entry.damage += share.damage;
                    entry.kills += share.kills;
                    entry.bosses += share.bosses;
                }
            }
            remoteRoomLedgerRevision = settlementRevision;
        }
    }
}
