/*
 * Replicates three kinds of per-player state between host and clients, plus statue-eye glow
 * frames. Spice stage and the numeric stat vector go from each client to the host, which keeps the
 * authoritative table and broadcasts it; clients adopt other players' rows and resend their own
 * when the host's copy is missing or differs. Run-stats card text travels in paged equipment
 * packets that are reassembled per participant, or per slot within a settlement, and then pushed
 * into live and history rows. The host samples statue eye sprites each 0.05 s and broadcasts them;
 * clients replay fresh frames only for living replicas in the local player's room. Sequence and
 * revision checks use wrap-aware signed differences throughout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        /// <summary>
        /// Reacts only when the player who used spice is the local primary player, so spice used by
        /// other players does not trigger a publish here; the publish is immediate rather than
        /// waiting for the half-second tick.
        /// </summary>
        public static void SpiceUsedPostfix(PlayerController __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && GameManager.Instance.PrimaryPlayer == __0)
            {
                plugin.PublishSpiceState();
            }
        }

        /// <summary>
        /// Builds a 12-byte packet: magic in bytes 0-3, type 235, sender slot (0 for the host),
        /// stage, wire revision, then a 4-byte sequence. A client reports its own spice count to
        /// its peer; the host reports its loot-based count, stores it locally and broadcasts it to
        /// everyone.
        /// </summary>
        private void PublishSpiceState()
        {
            if (!LocalVitalsReady()) return;
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            // A client's count is capped at 4 before the byte cast, so a spice count of 7 is sent
            // as stage 4.
            byte stage = (byte)(IsClient ? Math.Min(4, player.spiceCount) : SpiceLootCount(player, false));
            // Client reports and host state use separate counters, so each receiver orders the one
            // stream it accepts independently.
            uint sequence = IsClient ? ++spiceReportSequence : ++spiceStateSequence;
            byte[] packet = new byte[12];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 235;
            packet[5] = IsClient ? mySlot : (byte)0;
            packet[6] = stage;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(sequence), 0, packet, 8, 4);
            if (IsClient)
            {
                SendWorldPacket(packet, manualPeer);
                return;
            }
            spiceStage = stage;
            BroadcastWorldPacket(packet);
        }

        /// <summary>
        /// Accepts a packet only when its sequence is newer, using a wrap-aware test: with stored
        /// 0xFFFFFFFF and incoming 1, (int)(1 - 0xFFFFFFFF) is 2, so it is accepted, while equal or
        /// older sequences are dropped as duplicates.
        /// </summary>
        private void HandleSpiceState(byte[] packet, Peer sender = null)
        {
            uint sequence = BitConverter.ToUInt32(packet, 8);
            if (IsClient)
            {
                // Clients take spice state only from slot 0, which is the host's slot in this
                // packet.
                if (packet[5] != 0 || (int)(sequence - spiceStateSequence) <= 0) return;
                spiceStateSequence = sequence;
                spiceStage = packet[6];
                return;
            }
            // On the host path the sender peer is dereferenced, so a host must always pass the
            // peer the packet came from.
            if ((int)(sequence - sender.spiceSequence) <= 0) return;
            sender.spiceSequence = sequence;
            sender.spiceStage = packet[6];
            // After recording the client's stage, the host republishes its own state with a fresh
            // sequence.
            PublishSpiceState();
        }

        /// <summary>
        /// Resends spice state every half second while a session runs, so a lost packet is
        /// recovered within one interval; the timer is reset to 0.5 rather than carried over.
        /// </summary>
        private void TickSpice(float dt)
        {
            if (!sessionStarted) return;
            spiceSendTimer -= dt;
            if (spiceSendTimer > 0f) return;
            spiceSendTimer = 0.5f;
            PublishSpiceState();
        }

        private int LocalStatsSlot()
        {
            if (!IsClient) return 0;
            return mySlot;
        }

        private void NoteLocalStatDirty()
        {
            statsDirty = true;
        }

        /// <summary>
        /// Fills 21 values in wire order, mapping each wire position to a game stat through
        /// StatIndexAt. It returns false without counting anything if the buffer is null or shorter
        /// than 21. A missing player or stats object, or any exception, counts as a collect
        /// failure. Non-finite values are counted and then replaced by their sanitized form, so
        /// only sanitized numbers reach the wire.
        /// </summary>
        private bool CollectLocalStatValues(float[] into)
        {
            if (into == null || into.Length < 21) return false;
            try
            {
                GameManager manager = GameManager.Instance;
                PlayerController player = manager == null ? null : manager.PrimaryPlayer;
                PlayerStats playerStats = player == null ? null : player.stats;
                if (playerStats == null)
                {
                    statsCollectFailed++;
                    return false;
                }
                int nonFinite = 0;
                for (int i = 0; i < 21; i++)
                {
                    int statIndex = PlayerStatsWire.StatIndexAt(i);
                    float value = playerStats.GetStatValue((PlayerStats.StatType)statIndex);
                    if (i == 20)
                    {
                        // Position 20 has the enemy projectile turbo modifier divided out when one
                        // is present. For example, a stat of 3 with a modifier amount of 1.5 is
                        // reported as 2.
                        StatModifier turbo = (StatModifier)EnemyProjectileTurboModifier.GetValue(player);
                        if (turbo != null) value /= turbo.amount;
                    }
                    if (!PlayerStatsWire.IsFinite(value)) nonFinite++;
                    into[i] = PlayerStatsWire.Sanitize(value);
                }
                statsNonFinite += nonFinite;
                statsCollected++;
                return true;
            }
            catch (Exception)
            {
                statsCollectFailed++;
                return false;
            }
        }

        /// <summary>
        /// Clears all stats state first if the floor changed. A client sends at most every 0.25 s,
        /// and only when a stat is dirty or no baseline has been sent yet. It skips values
        /// identical to the last send. It commits its last-sent copy only after the send is
        /// accepted. The host folds its own values into slot 0 and broadcasts a snapshot every 0.2
        /// s, or on the same tick when its table changes. Both sides log diagnostics at most every
        /// 5 s.
        /// </summary>
        private void TickPlayerStats(float dt)
        {
            if (!sessionStarted) return;
            RefreshPlayerStatsFloor();
            float now = Time.unscaledTime;
            statsDiagTimer -= dt;
            if (IsClient)
            {
                if (!LocalVitalsReady()) return;
                statsSendTimer -= dt;
                if (statsSendTimer > 0f) return;
                bool baseline = !statsBaselineSent;
                if (!statsDirty && !baseline)
                {
                    statsSendSkipped++;
                    return;
                }
                // On a collect failure the send timer is left alone, so collection is retried on
                // the very next tick.
                if (!CollectLocalStatValues(statsScratch)) return;
                statsSendTimer = 0.25f;
                // Identical values are not resent, but the dirty flag is still cleared so later
                // ticks stop collecting until something changes again.
                if (!baseline && SameStatistics(statsLastSent, statsScratch))
                {
                    statsDirty = false;
                    statsDedupSkipped++;
                    return;
                }
                SendResult result = TrySendWorldPacketToPeer(BuildPlayerStatsPacket(mySlot, statsScratch), manualPeer);
                // If the send was refused, the dirty and baseline flags stay as they were and the
                // send is retried after the 0.25 s timer set above.
                if (result != SendResult.Sent && result != SendResult.BufferConsumed) return;
                Array.Copy(statsScratch, statsLastSent, statsScratch.Length);
                statsBaselineSent = true;
                statsDirty = false;
                // The client mirrors what it sent into its own table row, and this row is what
                // snapshot handling later compares against the host's copy.
                statsTable.Apply(LocalStatsSlot(), statsScratch);
                statsReportsSent++;
            }
            else if (hosting)
            {
                if (LocalVitalsReady() && (statsDirty || !statsBaselineSent) && CollectLocalStatValues(statsScratch))
                {
                    statsBaselineSent = true;
                    statsDirty = false;
                    // A changed host row zeroes the snapshot timer, so the broadcast below fires
                    // on this same tick.
                    if (statsTable.Apply(0, statsScratch)) statsSnapshotTimer = 0f;
                }
                statsSnapshotTimer -= dt;
                if (statsSnapshotTimer <= 0f)
                {
                    statsSnapshotTimer = 0.2f;
                    BroadcastPlayerStats();
                }
            }
            if (statsDiagTimer <= 0f)
            {
                statsDiagTimer = 5f;
                LogPlayerStatsWindow(now);
            }
        }

        /// <summary>
        /// Sums every stats fault counter and logs a line only when the table revision, meter
        /// state, fault totals or stealth slot count changed, or 60 s have passed since the last
        /// line. Verbose or always-on reporting bypasses this suppression.
        /// </summary>
        private void LogPlayerStatsWindow(float now)
        {
            long faults = statsTable.Rejections + statsRejected + statsSlotMismatch + statsSnapshotRejected
                + statsSelfDrift + statsCollectFailed + statsNonFinite + statsResendsQueued;
            int meterRevision = MeterDiagnosticState(out long meterFaults, out int stealthSlots);
            if (!verboseLogs && !perfReportAlways && now < statsDiagRepeatAt
                && statsDiagRevision == statsTable.Revision && statsDiagMeterRevision == meterRevision
                && statsDiagFaults == faults && statsDiagMeterFaults == meterFaults
                && statsDiagStealthSlots == stealthSlots)
            {
                return;
            }
            statsDiagRepeatAt = now + 60f;
            statsDiagRevision = statsTable.Revision;
            statsDiagMeterRevision = meterRevision;
            statsDiagFaults = faults;
            statsDiagMeterFaults = meterFaults;
            statsDiagStealthSlots = stealthSlots;
            LogBoth("stats " + DescribePlayerStatsAuthority() + " meters " + DescribeMeterAuthority());
        }

        /// <summary>
        /// Compares element by element with exact float equality. Null inputs or a length
        /// difference count as different, and since NaN never equals itself, any NaN makes the
        /// arrays differ.
        /// </summary>
        private static bool SameStatistics(float[] left, float[] right)
        {
            if (left == null || right == null || left.Length != right.Length) return false;
            for (int i = 0; i < left.Length; i++)
            {
                if (left[i] != right[i]) return false;
            }
            return true;
        }

        private byte[] BuildPlayerStatsPacket(int slot, float[] values)
        {
            return PlayerStatsWire.Build(Magic, slot, values, WireRevision);
        }

        /// <summary>
        /// Host side of a client report. A wrong slot inside the packet is counted, but the values
        /// are still stored under the connection's slot. The reporting peer is recorded even if the
        /// values did not change. A real change zeroes the snapshot timer so the next host tick
        /// broadcasts at once.
        /// </summary>
        private void AcceptPlayerStats(int slot, byte[] packet)
        {
            if (!PlayerStatsWire.Read(packet, WireRevision, out int packetSlot, out float[] values))
            {
                statsRejected++;
                return;
            }
            if (packetSlot != slot) statsSlotMismatch++;
            RefreshPlayerStatsFloor();
            statsReportOwners[slot] = FindPeerBySlot(slot);
            if (!statsTable.Apply(slot, values)) return;
            statsAccepted++;
            statsSnapshotTimer = 0f;
        }

        /// <summary>
        /// Serializes at most 4 table rows together with the table revision. The scratch arrays
        /// only ever grow, and the explicit count keeps leftover entries from earlier, larger
        /// snapshots off the wire.
        /// </summary>
        private byte[] BuildPlayerStatsSnapshot()
        {
            byte[] slots = statsTable.Slots();
            int count = Math.Min(slots.Length, 4);
            if (statsSnapshotSlots.Length < count) statsSnapshotSlots = new int[count];
            if (statsSnapshotValues.Length < count) statsSnapshotValues = new float[count][];
            for (int i = 0; i < count; i++)
            {
                statsSnapshotSlots[i] = slots[i];
                statsSnapshotValues[i] = statsTable.ValuesFor(slots[i]);
            }
            return PlayerStatsWire.BuildSnapshot(Magic, (uint)statsTable.Revision, WireRevision,
                statsSnapshotSlots, statsSnapshotValues, count);
        }

        private void BroadcastPlayerStats()
        {
            byte[] snapshot = BuildPlayerStatsSnapshot();
            if (snapshot == null) return;
            // The revision is recorded before broadcasting, so later incoming snapshots are
            // compared against what this side last sent.
            statsSnapshotRevision = (uint)statsTable.Revision;
            BroadcastWorldPacket(snapshot);
            playerStatsSnapshotsSent++;
        }

        /// <summary>
        /// Client side of a host snapshot. Older revisions are ignored. An equal revision is
        /// processed again but not counted as newly applied. Other players' rows are applied in
        /// ascending slot order. The local row is never overwritten when it already exists.
        /// Instead, a missing or differing host copy marks the local stats for a fresh baseline
        /// send, so the client's own values stay authoritative.
        /// </summary>
        private void HandlePlayerStatsSnapshot(byte[] data)
        {
            RefreshPlayerStatsFloor();
            if (!PlayerStatsWire.ReadSnapshot(data, WireRevision, out uint revision, statsSnapshotRows))
            {
                statsSnapshotRejected++;
                return;
            }
            // With a stored revision of 10, an incoming 9 gives (int)(9 - 10) = -1 and is dropped,
            // while 10 is processed again.
            if (hasStatsSnapshot && (int)(revision - statsSnapshotRevision) < 0) return;
            bool changed = !hasStatsSnapshot || revision != statsSnapshotRevision;
            hasStatsSnapshot = true;
            statsSnapshotRevision = revision;
            if (changed) statsSnapshotsApplied++;
            int localSlot = LocalStatsSlot();
            // The host has no row for this client, so the next tick resends the full baseline.
            if (!statsSnapshotRows.ContainsKey(localSlot))
            {
                statsBaselineSent = false;
                statsDirty = true;
                statsResendsQueued++;
            }
            statsMirrorScratch.Clear();
            foreach (KeyValuePair<int, float[]> row in statsSnapshotRows)
            {
                statsMirrorScratch.Add(row.Key);
            }
            statsMirrorScratch.Sort();
            for (int i = 0; i < statsMirrorScratch.Count; i++)
            {
                int slot = statsMirrorScratch[i];
                float[] values = statsSnapshotRows[slot];
                if (slot != localSlot)
                {
                    statsTable.Apply(slot, values);
                    continue;
                }
                float[] current = statsTable.ValuesFor(localSlot);
                if (current == null || !SameStatistics(current, values))
                {
                    // The host's row is adopted only when this side has no row of its own, such as
                    // right after a floor reset.
                    if (current == null) statsTable.Apply(localSlot, values);
                    statsSelfDrift++;
                    statsBaselineSent = false;
                    statsDirty = true;
                    statsResendsQueued++;
                }
            }
        }

        /// <summary>
        /// Builds a compact colon-separated counter summary after the table's own description, used
        /// by the diagnostics log and the test accessor.
        /// </summary>
        private string DescribePlayerStatsAuthority()
        {
            StringBuilder text = new StringBuilder();
            text.Append(statsTable.Describe());
            text.Append(":tx").Append(statsReportsSent)
                .Append(":skip").Append(statsSendSkipped)
                .Append(":dedup").Append(statsDedupSkipped)
                .Append(":rx").Append(statsAccepted)
                .Append(":pktrej").Append(statsRejected)
                .Append(":mismatch").Append(statsSlotMismatch)
                .Append(":snap").Append(playerStatsSnapshotsSent)
                .Append(":snaprx").Append(statsSnapshotsApplied)
                .Append(":snaprej").Append(statsSnapshotRejected)
                .Append(":drift").Append(statsSelfDrift)
                .Append(":collect").Append(statsCollected)
                .Append(":collectFail").Append(statsCollectFailed)
                .Append(":nonFinite").Append(statsNonFinite)
                .Append(":resend").Append(statsResendsQueued);
            return text.ToString();
        }

        private void RefreshPlayerStatsFloor()
        {
            // Clients track their own floor and the host tracks its floor counter; any difference
            // from the recorded floor wipes the stats session.
            if (statsFloor != (IsClient ? myFloor : hostFloorCounter)) ResetPlayerStatsSession();
        }

        /// <summary>
        /// Clears rows, owners and snapshot rows, and records the current floor. Zeroing the timers
        /// makes the first send or broadcast happen on the next tick. A zero repeat time makes the
        /// next diagnostics window log unconditionally.
        /// </summary>
        private void ResetPlayerStatsSession()
        {
            statsTable.Clear();
            statsReportOwners.Clear();
            statsFloor = IsClient ? myFloor : hostFloorCounter;
            statsDirty = false;
            statsBaselineSent = false;
            hasStatsSnapshot = false;
            statsSnapshotRevision = 0u;
            statsSendTimer = statsSnapshotTimer = 0f;
            statsDiagRepeatAt = 0f;
            statsSnapshotRows.Clear();
        }

        public byte[] StatsReportForTest(int slot, float[] values)
        {
            return BuildPlayerStatsPacket(slot, values);
        }

        public byte[] StatsSnapshotForTest()
        {
            return BuildPlayerStatsSnapshot();
        }

        public string StatsAuthorityForTest()
        {
            return DescribePlayerStatsAuthority();
        }

        /// <summary>
        /// Writes each value as its raw 32-bit IEEE pattern in 8 hex digits, for example 1.0f as
        /// 3f800000, so checks can distinguish -0 and NaN payloads exactly. It returns an empty
        /// string when the slot has no row.
        /// </summary>
        public string StatsValuesForTest(int slot)
        {
            float[] values = statsTable.ValuesFor(slot);
            if (values == null) return "";
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < values.Length; i++)
            {
                if (i > 0) text.Append(',');
                text.Append(BitConverter.ToInt32(BitConverter.GetBytes(values[i]), 0)
                    .ToString("x8", CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        /// <summary>
        /// Keeps a small cache of encoded equipment strings. A cached entry matching the text is
        /// reused. Otherwise the entry at the round-robin cursor is overwritten, so with 4 entries
        /// a cursor of 3 writes entry 3 and wraps to 0.
        /// </summary>
        private string StatsWireEquipment(string text)
        {
            for (int i = 0; i < statsSendEquipment.Length; i++)
            {
                if (statsSendEquipment[i].Matches(pickupWireMap, text)) return statsSendEquipment[i].wire;
            }
            int next = nextStatsSendEquipment;
            nextStatsSendEquipment = (next + 1) % statsSendEquipment.Length;
            return statsSendEquipment[next].Get(pickupWireMap, text);
        }

        /// <summary>
        /// Sends up to two pages of a row's card text per call and remembers where to resume.
        /// Without a settlement the cursor is kept per participant. Within a settlement it is kept
        /// per slot, and a new settlement id clears those slot cursors. Repeated calls therefore
        /// rotate through every page; for example, 5 pages with a stored cursor of 4 send pages 4
        /// and 0 and store 1.
        /// </summary>
        private void SendStatsEquipment(PlayerRunStats stats, Guid settlement, uint revision, Action<byte[]> send)
        {
            int page;
            if (settlement == Guid.Empty)
            {
                statsEquipmentPages.TryGetValue(stats.participantId, out page);
            }
            else
            {
                if (equipmentSettlement != settlement)
                {
                    equipmentSettlement = settlement;
                    settlementEquipmentPages.Clear();
                }
                settlementEquipmentPages.TryGetValue(stats.slot, out page);
            }
            string wire = StatsWireEquipment(stats.cardItemsText);
            if (wire == null) return;
            int pageCount = VitalsEquipmentWire.PageCount(wire, StatsEquipmentCapacity);
            // A stored cursor may come from older text with more pages, so it is wrapped into the
            // current page range.
            page %= pageCount;
            for (int i = 0; i < Math.Min(2, pageCount); i++)
            {
                // Layout: magic, type 34, bytes 128 and subtype 1, wire revision, participant id
                // at 12, settlement id at 28 (empty for live stats), slot at 44, and page data
                // from 48.
                byte[] packet = new byte[280];
                Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
                packet[4] = 34;
                packet[5] = 128;
                packet[6] = 1;
                packet[7] = WireRevision;
                Array.Copy(stats.participantId.ToByteArray(), 0, packet, 12, 16);
                Array.Copy(settlement.ToByteArray(), 0, packet, 28, 16);
                Array.Copy(BitConverter.GetBytes(stats.slot), 0, packet, 44, 4);
                VitalsEquipmentWire.Write(packet, 48, wire, revision, page, StatsEquipmentCapacity);
                send(packet);
                page = (page + 1) % pageCount;
            }
            if (settlement == Guid.Empty)
            {
                statsEquipmentPages[stats.participantId] = page;
                return;
            }
            settlementEquipmentPages[stats.slot] = page;
        }

        /// <summary>
        /// Writes the shared record layout, then places the equipment revision 48 bytes into the
        /// card area, where the network read below expects it.
        /// </summary>
        private void WriteRunStatsNetworkRecord(byte[] packet, int offset, int slot, PlayerRunStats stats)
        {
            WriteRunStatsRecord(packet, offset, slot, stats, true, null, null);
            Array.Copy(BitConverter.GetBytes(stats.equipmentRevision), 0, packet, offset + StatsCardOffset + 48, 4);
        }

        private static PlayerRunStats ReadRunStatsNetworkRecord(byte[] packet, int offset)
        {
            // A null record from the shared reader is passed through without reading the revision.
            PlayerRunStats stats = ReadRunStatsRecord(packet, offset, true);
            if (stats != null)
            {
                stats.equipmentRevision = BitConverter.ToUInt32(packet, offset + StatsCardOffset + 48);
            }
            return stats;
        }

        /// <summary>
        /// Gives an incoming row card text from the best available source, in this order: a
        /// completed transfer at the same revision, the live row for the same slot and participant,
        /// the participant's history, or else empty text. The incoming revision is reassigned at
        /// the end, so the row keeps the revision it arrived with.
        /// </summary>
        private void PreservePendingStatsEquipment(PlayerRunStats stats)
        {
            uint revision = stats.equipmentRevision;
            if (statsEquipment.TryGetValue(stats.participantId, out StatsEquipmentTransfer transfer)
                && transfer.text != null && transfer.revision == revision)
            {
                ApplyCardItemsText(stats, transfer.text);
            }
            else if (runStats.TryGetValue(stats.slot, out PlayerRunStats live) && live.participantId == stats.participantId)
            {
                ApplyCardItemsText(stats, live.cardItemsText);
            }
            else if (participantHistory.TryGetValue(stats.participantId, out PlayerRunStats history))
            {
                ApplyCardItemsText(stats, history.cardItemsText);
            }
            else
            {
                ApplyCardItemsText(stats, "");
            }
            stats.equipmentRevision = revision;
        }

        /// <summary>
        /// Reassembles paged equipment text. Only subtype 1 is handled, and slots outside 0-3 or
        /// pages that fail to decode are dropped. Live transfers are keyed by participant.
        /// Settlement transfers are keyed by slot and must match the sender's identity. An older
        /// revision is ignored. A newer one discards the previously completed text and the
        /// applied-row markers. Only live transfers are pushed into rows at once; settlement text
        /// waits for ApplySettlementEquipment.
        /// </summary>
        private void HandleStatsEquipment(byte[] packet)
        {
            if (packet[6] != 1) return;
            int slot = BitConverter.ToInt32(packet, 44);
            if (slot < 0 || slot > 3) return;
            VitalsEquipmentWire.Page page = VitalsEquipmentWire.Read(packet, 48, StatsEquipmentCapacity);
            if (page == null) return;
            Guid identity = ReadParticipantId(packet, 12);
            Guid settlement = ReadParticipantId(packet, 28);
            StatsEquipmentTransfer transfer;
            if (settlement == Guid.Empty)
            {
                if (!statsEquipment.TryGetValue(identity, out transfer))
                {
                    transfer = new StatsEquipmentTransfer { identity = identity };
                    statsEquipment[identity] = transfer;
                }
            }
            else
            {
                if (!settlementEquipment.TryGetValue(slot, out transfer) || transfer.settlement != settlement)
                {
                    // A page from a different settlement replaces the slot's transfer only if it
                    // is not older; an existing revision of 7 blocks an incoming page at revision
                    // 5.
                    if (transfer != null && (int)(page.revision - transfer.revision) < 0) return;
                    transfer = new StatsEquipmentTransfer { identity = identity, settlement = settlement };
                    settlementEquipment[slot] = transfer;
                }
                if (transfer.identity != identity) return;
            }
            if ((int)(page.revision - transfer.revision) < 0) return;
            if (page.revision != transfer.revision)
            {
                transfer.revision = page.revision;
                transfer.text = null;
                transfer.appliedLiveRow = null;
                transfer.appliedHistoryRow = null;
            }
            // The assembly returns null until every page of the revision has arrived.
            string text = transfer.assembly.Add(page, pickupWireMap);
            if (text == null) return;
            transfer.revision = page.revision;
            transfer.text = text;
            if (settlement == Guid.Empty) ApplyReceivedStatsEquipment(identity);
        }

        /// <summary>
        /// Copies completed text into every live row and the history row of this participant whose
        /// equipment revision matches the transfer. Reapplying to the same row object with
        /// identical text is skipped, but empty text is always reapplied and never remembered as
        /// applied.
        /// </summary>
        private void ApplyReceivedStatsEquipment(Guid identity)
        {
            if (!statsEquipment.TryGetValue(identity, out StatsEquipmentTransfer transfer) || transfer.text == null) return;
            bool hasText = transfer.text.Length > 0;
            foreach (PlayerRunStats row in runStats.Values)
            {
                if (row.participantId != identity || row.equipmentRevision != transfer.revision) continue;
                if (!hasText || !ReferenceEquals(transfer.appliedLiveRow, row)
                    || !string.Equals(row.cardItemsText, transfer.text, StringComparison.Ordinal))
                {
                    ApplyCardItemsText(row, transfer.text);
                    row.equipmentRevision = transfer.revision;
                    transfer.appliedLiveRow = hasText ? row : null;
                }
            }
            if (participantHistory.TryGetValue(identity, out PlayerRunStats history)
                && history.equipmentRevision == transfer.revision)
            {
                if (!hasText || !ReferenceEquals(transfer.appliedHistoryRow, history)
                    || !string.Equals(history.cardItemsText, transfer.text, StringComparison.Ordinal))
                {
                    ApplyCardItemsText(history, transfer.text);
                    history.equipmentRevision = transfer.revision;
                    transfer.appliedHistoryRow = hasText ? history : null;
                }
            }
        }

        /// <summary>
        /// Returns true only when the slot's completed transfer belongs to this settlement,
        /// participant and revision; otherwise it leaves the row untouched.
        /// </summary>
        private bool ApplySettlementEquipment(Guid settlement, uint revision, int slot, PlayerRunStats stats)
        {
            if (!settlementEquipment.TryGetValue(slot, out StatsEquipmentTransfer transfer)
                || transfer.settlement != settlement || transfer.identity != stats.participantId
                || transfer.revision != revision || transfer.text == null)
            {
                return false;
            }
            ApplyCardItemsText(stats, transfer.text);
            return true;
        }

        /// <summary>
        /// Sends equipment pages for each non-null settlement row before the final settlement
        /// packet, all under the current settlement id and revision.
        /// </summary>
        private void SendSettlementWithEquipment(Action<byte[]> send)
        {
            foreach (PlayerRunStats stats in settlementStats.Values)
            {
                if (stats != null) SendStatsEquipment(stats, settlementId, settlementRevision, send);
            }
            send(finalSettlementPacket);
        }

        /// <summary>
        /// Returns the statues intro component on the room's boss presentation intro, or null when
        /// there is none.
        /// </summary>
        private static BossStatuesIntroDoer StatueEyeIntro(RoomHandler room)
        {
            GenericIntroDoer intro = FindRoomBossPresentationIntro(room);
            if (intro != null) return intro.GetComponent<BossStatuesIntroDoer>();
            return null;
        }

        private void StatueEyeFailed(Exception error)
        {
            // Only the first 8 failures are logged, but the counter keeps rising.
            if (++statueEyeErrors <= 8)
            {
                LogBoth("Statue eye observation/render failed: " + error);
            }
        }

        /// <summary>
        /// Outside a session, or when enemy dummies cannot be created, all eye views are destroyed
        /// and trail glow is cleared. Clients draw each replayed frame only while it is fresh and
        /// its replica is live, on this floor and in the player's room, and destroy the view
        /// otherwise. The host samples statue bosses in the local player's room every 0.05 s,
        /// tracks at most 8 owners, and then drops owners whose enemy state or actor is gone.
        /// </summary>
        private void TickStatueEyeGlow()
        {
            float now = Time.unscaledTime;
            if (!sessionStarted || !CanCreateEnemyDummies())
            {
                statueEyeIds.Clear();
                // Works over a copy of the view keys rather than the dictionary itself while views
                // are destroyed.
                statueEyeIds.AddRange(statueEyeViews.Keys);
                foreach (int id in statueEyeIds)
                {
                    DestroyStatueEyeView(id);
                }
                ClearStatueTrailGlow();
                return;
            }
            // A host with no live bosses and nothing tracked skips all work, including the trail
            // glow.
            if (!IsClient && !HasLiveBosses && statueEyeOwners.Count == 0 && statueTrailOwners.Count == 0) return;
            PlayerController player = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            RoomHandler room = player == null ? null : player.CurrentRoom;
            TickStatueTrailGlow(now, room);
            if (IsClient)
            {
                foreach (KeyValuePair<ushort, BeholsterChargeWire.Replay.Entry> entry in statueEyeReplay.Entries)
                {
                    if (!IsEnemyTombstoned(entry.Key) && BeholsterChargeWire.Fresh(entry.Value.At, now)
                        && enemyStates.TryGetValue(entry.Key, out EnemyState state) && state.floor == myFloor
                        && state.actor != null && state.actor.gameObject.activeInHierarchy
                        && StatueEyeReplicaInRoom(state, room)
                        && state.actor.healthHaver != null && !state.actor.healthHaver.IsDead)
                    {
                        try
                        {
                            DrawStatueEye(entry.Key, state.actor, entry.Value.Frame, room);
                        }
                        catch (Exception error)
                        {
                            // A drawing failure tears down only that enemy's view; the other
                            // entries continue.
                            DestroyStatueEyeView(entry.Key);
                            StatueEyeFailed(error);
                        }
                        continue;
                    }
                    DestroyStatueEyeView(entry.Key);
                }
                return;
            }
            if (!hosting || now < statueEyeAt) return;
            statueEyeAt = now + 0.05f;
            foreach (KeyValuePair<int, EnemyState> candidate in hostBossCandidates)
            {
                AIActor actor = candidate.Value.actor;
                if (actor == null || candidate.Value.floor != hostFloorCounter || actor.ParentRoom != room) continue;
                BossStatueController statue = actor.GetComponent<BossStatueController>();
                if (statue == null) continue;
                if (!statueEyeOwners.TryGetValue(candidate.Key, out StatueEyeOwner owner) || owner.actor != actor)
                {
                    // While 8 owners are tracked, a new or replacing owner is skipped until
                    // pruning below frees a place.
                    if (statueEyeOwners.Count >= 8) continue;
                    owner = new StatueEyeOwner { actor = actor, statue = statue };
                    statueEyeOwners[candidate.Key] = owner;
                }
                try
                {
                    SampleStatueEye(candidate.Key, owner, now);
                }
                catch (Exception error)
                {
                    StatueEyeFailed(error);
                }
            }
            // Stale ids are gathered first because a Dictionary cannot have entries removed while
            // it is being enumerated.
            statueEyeIds.Clear();
            foreach (KeyValuePair<int, StatueEyeOwner> owner in statueEyeOwners)
            {
                if (!enemyStates.ContainsKey(owner.Key) || owner.Value.actor == null) statueEyeIds.Add(owner.Key);
            }
            foreach (int id in statueEyeIds)
            {
                statueEyeOwners.Remove(id);
            }
        }

        /// <summary>
        /// Places a replica by its replicated position floored to a cell, so (12.7, -0.2) checks
        /// cell (12, -1). It returns false when there is no room, the dungeon data is missing, or
        /// the cell is out of bounds.
        /// </summary>
        private static bool StatueEyeReplicaInRoom(EnemyState state, RoomHandler room)
        {
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (room == null || manager == null || manager.Dungeon == null || manager.Dungeon.data == null) return false;
            IntVector2 cell = new IntVector2(Mathf.FloorToInt(state.net.x), Mathf.FloorToInt(state.net.y));
            return manager.Dungeon.data.CheckInBoundsAndValid(cell)
                && manager.Dungeon.data.GetAbsoluteRoomFromPosition(cell) == room;
        }

        /// <summary>
        /// Prunes tracked eye sprites that were destroyed, deactivated or moved under another
        /// statue. While the boss is alive and its intro is still running, it registers new eye VFX
        /// sprites of this statue. It then broadcasts a frame of every renderable tracked sprite.
        /// Frames with no sprites are still sent for 0.75 s after the last visible one, so clients
        /// see the eyes go out; after that nothing is sent.
        /// </summary>
        private void SampleStatueEye(int id, StatueEyeOwner owner, float now)
        {
            BossStatuesIntroDoer intro = owner.statue.GetComponentInParent<BossStatuesIntroDoer>();
            // The keys are copied so sources can be removed during the loop.
            foreach (tk2dSprite source in new List<tk2dSprite>(owner.sources.Keys))
            {
                if (source == null || !source.gameObject.activeInHierarchy
                    || source.GetComponentInParent<BossStatueController>() != owner.statue)
                {
                    owner.sources.Remove(source);
                }
            }
            bool alive = owner.actor.healthHaver != null && !owner.actor.healthHaver.IsDead;
            if (alive && intro != null && intro.eyeVfx != null && !intro.IsIntroFinished)
            {
                intro.eyeVfx.ForEach(go =>
                {
                    if (go == null || !go.activeInHierarchy) return;
                    foreach (tk2dSprite sprite in go.GetComponentsInChildren<tk2dSprite>(true))
                    {
                        if (sprite == null || sprite.IsOutlineSprite || owner.sources.ContainsKey(sprite)
                            || sprite.GetComponentInParent<BossStatueController>() != owner.statue)
                        {
                            continue;
                        }
                        if (owner.sources.Count >= 8)
                        {
                            // Throwing aborts this whole sample; the caller catches it and logs
                            // through StatueEyeFailed, and sources added earlier in the pass stay
                            // tracked.
                            throw new InvalidOperationException("Statue eye source capacity");
                        }
                        // Source ids skip zero on wrap: 0xFFFFFFFF becomes 0 and is bumped to 1.
                        if (++owner.nextId == 0u) owner.nextId++;
                        owner.sources.Add(sprite, owner.nextId);
                    }
                });
            }
            List<BeholsterChargeWire.Sprite> sprites = new List<BeholsterChargeWire.Sprite>();
            foreach (KeyValuePair<tk2dSprite, uint> source in owner.sources)
            {
                tk2dSprite sprite = source.Key;
                if (!alive || intro == null || intro.IsIntroFinished || sprite == null
                    || !sprite.gameObject.activeInHierarchy || sprite.renderer == null || !sprite.renderer.enabled
                    || sprite.Collection == null || sprite.spriteId < 0 || sprite.spriteId > TrapOwnerFamily)
                {
                    continue;
                }
                Vector3 position = sprite.transform.position;
                Vector3 scale = sprite.transform.lossyScale;
                Color32 color = sprite.color;
                // Flags pack FlipX as 1, FlipY as 2 and perpendicular as 4, so a flipped
                // perpendicular sprite sends 5.
                sprites.Add(new BeholsterChargeWire.Sprite
                {
                    Id = source.Value,
                    Kind = 1,
                    Collection = BossChildrenWire.Key(sprite.Collection.name),
                    Frame = (ushort)sprite.spriteId,
                    Flags = (byte)((sprite.FlipX ? 1 : 0) | (sprite.FlipY ? 2 : 0) | (sprite.IsPerpendicular ? 4 : 0)),
                    X = position.x,
                    Y = position.y,
                    Z = position.z,
                    Angle = sprite.transform.eulerAngles.z,
                    ScaleX = scale.x,
                    ScaleY = scale.y,
                    Height = sprite.HeightOffGround,
                    R = color.r,
                    G = color.g,
                    B = color.b,
                    A = color.a
                });
            }
            // Last seen at 10.0 s with nothing visible now: at 10.5 s an empty frame is still
            // sent, and at 10.8 s nothing is sent.
            if (sprites.Count > 0)
            {
                owner.visibleAt = now;
            }
            else if (now - owner.visibleAt > 0.75f)
            {
                return;
            }
            // The frame sequence also skips zero when it wraps.
            if (++statueEyeSequence == 0u) statueEyeSequence++;
            byte[] packet = StatueEyeWire.Encode(new BeholsterChargeWire.Frame
            {
                Enemy = (ushort)id,
                Sequence = statueEyeSequence,
                Sprites = sprites.ToArray()
            }, WireRevision);
            if (packet == null)
            {
                throw new InvalidOperationException("Statue eye frame rejected");
            }
            // Only the first 24 successful broadcasts are logged.
            if (BroadcastWorldPacket(packet) && ++statueEyeSent <= 24)
            {
                LogBoth("STATUE EYE emit enemy=" + id + " seq=" + statueEyeSequence + " sprites=" + sprites.Count);
            }
        }
    }
}
