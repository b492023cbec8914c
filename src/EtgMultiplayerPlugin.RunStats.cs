/*
 * Handles each player's run statistics: cloning, encoding to and decoding from the fixed 268-byte
 * record, the host's broadcast and the client's apply path. The host gathers up to four slot rows
 * and counts those whose revision differs from participantHistory. It writes them with
 * WriteRunStatsNetworkRecord behind a 12-byte header, broadcasts the packet, then sends equipment
 * pages. The client checks the packet size and a wrap-safe revision, and decodes every record
 * before replacing any runStats entry or history clone, so a bad record leaves the table as it
 * was. FreezeRoomLedger snapshots the room ledger for settlement.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        // One player's run statistics as a fixed 268-byte record (run stats message 34, settlement
        // packets, recovery files):
        //   0 slot, 1 flags (1 departed, 2 retired), 2 character (255 unset), 3 room share count,
        //   4-11 damage dealt, 12-19 damage taken (doubles), 20 kills, 24 deaths, 28 revives,
        //   32 revision, 36-51 participant id, 52 bosses, 56 participation (float),
        //   60-135 up to four room shares of 19 bytes (wire room, damage, boss damage as floats,
        //   kills as ushort, bosses as byte), largest damage first,
        //   152-267 the card (StatsCardOffset): 0 item count, 4-47 up to eleven item ids,
        //   48-51 left for the network record's equipment revision, 52 resources length,
        //   53-115 resources text (UTF-8).
        private const int RunStatsRecordSize = 268;
        /// <summary>
        /// Four 19-byte shares from offset 60 end at byte 135, before the card area.
        /// </summary>
        private const int RunStatsRoomOffset = 60;
        private const int RunStatsRoomSize = 19;
        private const int RunStatsMaxRooms = 4;
        private const int RunStatsMaxCardItems = 11;
        /// <summary>
        /// Limit in bytes as read: the reader rejects a length byte above this.
        /// </summary>
        private const int RunStatsResourcesMax = 63;
        /// <summary>
        /// Revision of the last accepted record packet; 0 means none accepted yet, so the first
        /// packet is taken whatever its revision.
        /// </summary>
        private uint runStatsReceivedRevision;

        /// <summary>
        /// Deep-copies the room shares and the card item list, so edits to the copy's lists leave
        /// the source intact. Strings are shared because they are immutable, and null shares are
        /// dropped.
        /// </summary>
        private static PlayerRunStats CloneRunStats(PlayerRunStats source)
        {
            if (source == null) return null;
            PlayerRunStats copy = new PlayerRunStats
            {
                damageDealt = source.damageDealt, kills = source.kills, damageTaken = source.damageTaken,
                deaths = source.deaths, revives = source.revives, revision = source.revision,
                participantId = source.participantId, departed = source.departed, retired = source.retired,
                slot = source.slot, bosses = source.bosses, equipmentRevision = source.equipmentRevision,
                participation = source.participation, character = source.character,
                cardResources = source.cardResources, cardItemsText = source.cardItemsText
            };
            foreach (RoomLedgerShare share in source.rooms)
            {
                if (share == null) continue;
                copy.rooms.Add(new RoomLedgerShare
                {
                    wireRoom = share.wireRoom, damage = share.damage, bossDamage = share.bossDamage,
                    kills = share.kills, bosses = share.bosses, room = share.room
                });
            }
            copy.cardItems.AddRange(source.cardItems);
            return copy;
        }

        /// <summary>64-bit FNV-1a of a room key; the wire id of a room share.</summary>
        private static ulong RoomShareHash(string room)
        {
            // Starts from the FNV offset basis, so a null or empty key hashes to that basis.
            ulong hash = 14695981039346656037UL;
            if (room != null)
                for (int i = 0; i < room.Length; i++)
                {
                    // Each UTF-16 char is fed as two bytes, low byte then high byte, so a
                    // character above U+00FF hashes differently from its low byte alone. Example:
                    // 'A' feeds 0x41, then 0x00.
                    hash = (hash ^ (byte)room[i]) * 1099511628211UL;
                    hash = (hash ^ (byte)(room[i] >> 8)) * 1099511628211UL;
                }
            return hash;
        }

        /// <summary>Writes the record. Card item ids go through storeCardId when given (recovery),
        /// else as wire ids when network is set, else as local ids; text, when given, is the
        /// already stored item list and replaces the stats' own list.</summary>
        private void WriteRunStatsRecord(byte[] bytes, int offset, int slot, PlayerRunStats stats, bool network,
                                         string text = null, Func<int, int> storeCardId = null)
        {
            // The whole record is zeroed first, so unused room slots, unused item slots and the
            // equipment revision bytes stay zero.
            Array.Clear(bytes, offset, RunStatsRecordSize);
            bytes[offset] = (byte)slot;
            // A null stats row writes only the slot and the unset character 255.
            if (stats == null) { bytes[offset + 2] = 255; return; }
            bytes[offset + 1] = (byte)((stats.departed ? 1 : 0) | (stats.retired ? 2 : 0));
            bytes[offset + 2] = stats.character;
            // BitConverter writes in the machine's byte order; ReadRunStatsRecord also uses
            // BitConverter, so both sides agree when they share that order.
            Array.Copy(BitConverter.GetBytes(stats.damageDealt), 0, bytes, offset + 4, 8);
            Array.Copy(BitConverter.GetBytes(stats.damageTaken), 0, bytes, offset + 12, 8);
            Array.Copy(BitConverter.GetBytes(stats.kills), 0, bytes, offset + 20, 4);
            Array.Copy(BitConverter.GetBytes(stats.deaths), 0, bytes, offset + 24, 4);
            Array.Copy(BitConverter.GetBytes(stats.revives), 0, bytes, offset + 28, 4);
            Array.Copy(BitConverter.GetBytes(stats.revision), 0, bytes, offset + 32, 4);
            Array.Copy(stats.participantId.ToByteArray(), 0, bytes, offset + 36, 16);
            Array.Copy(BitConverter.GetBytes(stats.bosses), 0, bytes, offset + 52, 4);
            Array.Copy(BitConverter.GetBytes(stats.participation), 0, bytes, offset + 56, 4);
            List<RoomLedgerShare> rooms = new List<RoomLedgerShare>();
            foreach (RoomLedgerShare share in stats.rooms) if (share != null) rooms.Add(share);
            // Sorts a private list by damage, largest first, so the four largest shares are kept.
            // Six shares give a room count of 4, and the two smallest are dropped. The stats' own
            // list keeps its order.
            rooms.Sort(delegate(RoomLedgerShare a, RoomLedgerShare b) { return b.damage.CompareTo(a.damage); });
            int roomCount = Math.Min(RunStatsMaxRooms, rooms.Count);
            bytes[offset + 3] = (byte)roomCount;
            for (int i = 0; i < roomCount; i++)
            {
                RoomLedgerShare share = rooms[i];
                int o = offset + RunStatsRoomOffset + i * RunStatsRoomSize;
                // A share read from the wire keeps its wire id; a share built locally is hashed
                // from its room key.
                ulong wire = share.wireRoom.HasValue ? share.wireRoom.Value : RoomShareHash(share.room);
                Array.Copy(BitConverter.GetBytes(wire), 0, bytes, o, 8);
                // Damage values are narrowed from double to float in the record.
                Array.Copy(BitConverter.GetBytes((float)share.damage), 0, bytes, o + 8, 4);
                Array.Copy(BitConverter.GetBytes((float)share.bossDamage), 0, bytes, o + 12, 4);
                // Kills are clamped into ushort range, so 70000 is stored as 65535 and a negative
                // count as 0; bosses are clamped into 0..255 the same way.
                Array.Copy(BitConverter.GetBytes((ushort)Mathf.Clamp(share.kills, 0, ushort.MaxValue)), 0, bytes, o + 16, 2);
                bytes[o + 18] = (byte)Mathf.Clamp(share.bosses, 0, 255);
            }
            int card = offset + StatsCardOffset;
            List<int> items = new List<int>();
            if (text != null)
            {
                // Given text is split on commas and parsed with the invariant culture. Entries
                // that fail to parse or are not positive are skipped, so "12,abc,-3,40" yields 12
                // and 40.
                foreach (string raw in text.Split(','))
                {
                    int id;
                    if (int.TryParse(raw, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out id) && id > 0)
                        items.Add(id);
                }
            }
            else
            {
                foreach (int id in stats.cardItems)
                {
                    // Without a mapper, a network write needs pickupWireMap; with none the id
                    // becomes -1 and the positive check drops it.
                    int stored = storeCardId != null ? storeCardId(id)
                        : network ? (pickupWireMap != null ? pickupWireMap.ToWirePickupId(id, false) : -1) : id;
                    if (stored > 0) items.Add(stored);
                }
            }
            // Only the first eleven ids are written, and the count byte matches what was written.
            int count = Math.Min(RunStatsMaxCardItems, items.Count);
            bytes[card] = (byte)count;
            for (int i = 0; i < count; i++) Array.Copy(BitConverter.GetBytes(items[i]), 0, bytes, card + 4 + i * 4, 4);
            // The text is cleaned with the RunStatsResourcesMax limit before encoding; its UTF-8
            // byte length goes in the length byte.
            byte[] resources = Encoding.UTF8.GetBytes(SteamRoomText.Clean(stats.cardResources ?? "", RunStatsResourcesMax));
            bytes[card + 52] = (byte)resources.Length;
            Array.Copy(resources, 0, bytes, card + 53, resources.Length);
        }

        /// <summary>Null when the record is malformed. Card ids of a network record are mapped from
        /// wire ids back to local ones.</summary>
        private static PlayerRunStats ReadRunStatsRecord(byte[] bytes, int offset, bool network)
        {
            // Rejects a record that would run past the end of the buffer.
            if (bytes == null || offset < 0 || offset + RunStatsRecordSize > bytes.Length) return null;
            int card = offset + StatsCardOffset;
            // Header checks: slot at most 3, only flag bits 1 and 2, at most four rooms, eleven
            // items and 63 resource bytes. Any breach returns null rather than a partial row.
            if (bytes[offset] > 3 || (bytes[offset + 1] & ~3) != 0 || bytes[offset + 3] > RunStatsMaxRooms ||
                bytes[card] > RunStatsMaxCardItems || bytes[card + 52] > RunStatsResourcesMax) return null;
            PlayerRunStats stats = new PlayerRunStats
            {
                slot = bytes[offset],
                departed = (bytes[offset + 1] & 1) != 0,
                retired = (bytes[offset + 1] & 2) != 0,
                character = bytes[offset + 2],
                damageDealt = BitConverter.ToDouble(bytes, offset + 4),
                damageTaken = BitConverter.ToDouble(bytes, offset + 12),
                kills = BitConverter.ToInt32(bytes, offset + 20),
                deaths = BitConverter.ToInt32(bytes, offset + 24),
                revives = BitConverter.ToInt32(bytes, offset + 28),
                revision = BitConverter.ToUInt32(bytes, offset + 32),
                participantId = ReadParticipantId(bytes, offset + 36),
                bosses = BitConverter.ToInt32(bytes, offset + 52),
                participation = BitConverter.ToSingle(bytes, offset + 56)
            };
            // Counts must be non-negative and damages finite and non-negative; participation only
            // has to be finite.
            if (!FiniteNonNegative(stats.damageDealt) || !FiniteNonNegative(stats.damageTaken) || stats.kills < 0 ||
                stats.deaths < 0 || stats.revives < 0 || stats.bosses < 0 || !IsFinite(stats.participation)) return null;
            for (int i = 0; i < bytes[offset + 3]; i++)
            {
                int o = offset + RunStatsRoomOffset + i * RunStatsRoomSize;
                ulong wire = BitConverter.ToUInt64(bytes, o);
                float damage = BitConverter.ToSingle(bytes, o + 8), bossDamage = BitConverter.ToSingle(bytes, o + 12);
                if (!FiniteNonNegative(damage) || !FiniteNonNegative(bossDamage)) return null;
                // A read share's room key becomes the 16-digit hex of its wire id, not the
                // original key. Because wireRoom is set, writing the share again reuses that id
                // instead of hashing the hex text.
                stats.rooms.Add(new RoomLedgerShare
                {
                    wireRoom = wire, damage = damage, bossDamage = bossDamage,
                    kills = BitConverter.ToUInt16(bytes, o + 16), bosses = bytes[o + 18], room = wire.ToString("x16")
                });
            }
            // With no plugin Instance or no map, every network card id becomes -1 and is
            // discarded, leaving an empty item list.
            CompatPickupWireMap map = network && Instance != null ? Instance.pickupWireMap : null;
            for (int i = 0; i < bytes[card]; i++)
            {
                int id = BitConverter.ToInt32(bytes, card + 4 + i * 4);
                if (network) id = map != null ? map.FromWirePickupId(id, false) : -1;
                // Duplicate ids are kept once, in first-seen order.
                if (id > 0 && !stats.cardItems.Contains(id)) stats.cardItems.Add(id);
            }
            stats.cardItemsText = CardItemsText(stats.cardItems);
            stats.cardResources = Encoding.UTF8.GetString(bytes, card + 53, bytes[card + 52]);
            return stats;
        }

        /// <summary>
        /// NaN, either infinity and negative values fail.
        /// </summary>
        private static bool FiniteNonNegative(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0;
        }

        /// <summary>Host, once a second: every slot's record (message 34: 0-3 magic, 4 type 34,
        /// 5 0, 6 record count, 7 WireRevision, 8-11 stats revision, then the records),
        /// followed by the equipment pages of each participant.</summary>
        private void BroadcastRunStats()
        {
            if (!hosting || IsClient || !sessionStarted) return;
            List<PlayerRunStats> rows = new List<PlayerRunStats>();
            // Slot 0 is always included; slots 1 to 3 only when connected or already present in
            // runStats.
            for (int slot = 0; slot <= 3; slot++)
            {
                if (slot != 0 && !CoopSlotConnected(slot) && !runStats.ContainsKey(slot)) continue;
                rows.Add(GetRunStats(slot));
            }
            if (rows.Count == 0) return;
            int changed = 0;
            foreach (PlayerRunStats stats in rows)
            {
                PlayerRunStats mirrored;
                // The change count is taken before MirrorParticipantHistory runs, so it compares
                // against history as it stood before this broadcast.
                if (!participantHistory.TryGetValue(stats.participantId, out mirrored) || mirrored.revision != stats.revision) changed++;
            }
            MirrorParticipantHistory();
            // Example: three rows give 12 + 3 × 268 = 816 bytes. Byte 5 stays 0 from the new
            // array, which HandleRunStats uses to tell records from equipment pages.
            byte[] packet = new byte[12 + rows.Count * RunStatsRecordSize];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 34;
            packet[6] = (byte)rows.Count;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(statsRevision), 0, packet, 8, 4);
            for (int i = 0; i < rows.Count; i++) WriteRunStatsNetworkRecord(packet, 12 + i * RunStatsRecordSize, rows[i].slot, rows[i]);
            BroadcastWorldPacket(packet);
            statsBroadcasts++;
            statsRecordsSent += rows.Count;
            statsChangedRecordsLast = changed;
            statsChangedRecordsMax = Math.Max(statsChangedRecordsMax, changed);
            // Equipment pages follow the records and go out only for rows that carry a participant
            // id.
            foreach (PlayerRunStats stats in rows)
                if (stats.participantId != Guid.Empty)
                    SendStatsEquipment(stats, Guid.Empty, stats.equipmentRevision, delegate(byte[] page) { BroadcastWorldPacket(page); });
        }

        /// <summary>Message 34 on a client: equipment pages (byte 5 = 128) or the host's records,
        /// which replace the live table when their revision is newer.</summary>
        private void HandleRunStats(byte[] data)
        {
            if (data == null || data.Length < 12) return;
            // Equipment pages are routed away before the packet counters, so only record packets
            // are counted.
            if (data[5] == 128) { HandleStatsEquipment(data); return; }
            runStatsPacketsReceived++;
            if (settlementFinalized) runStatsPacketsAfterFinal++;
            // The length must match the record count exactly: one record needs 280 bytes, and more
            // than four records are refused.
            if (!IsClient || data[6] > 4 || data.Length != 12 + data[6] * RunStatsRecordSize) return;
            statsApplyAttempts++;
            uint revision = BitConverter.ToUInt32(data, 8);
            // Wrap-safe comparison: the difference is read as signed, so after 4294967294 a
            // revision of 1 counts as newer. An equal revision is not stale and is applied again.
            if (runStatsReceivedRevision != 0 && (int)(revision - runStatsReceivedRevision) < 0) { statsApplyStale++; return; }
            List<PlayerRunStats> rows = new List<PlayerRunStats>();
            for (int i = 0; i < data[6]; i++)
            {
                PlayerRunStats stats = ReadRunStatsNetworkRecord(data, 12 + i * RunStatsRecordSize);
                // One bad record drops the whole packet before any state changes, including
                // runStatsReceivedRevision.
                if (stats == null) return;
                rows.Add(stats);
            }
            runStatsReceivedRevision = revision;
            statsApplyLast = revision;
            foreach (PlayerRunStats stats in rows)
            {
                PreservePendingStatsEquipment(stats);
                // Rows replace entries by slot; slots absent from the packet keep their old rows.
                runStats[stats.slot] = stats;
                statsIdentitiesApplied++;
                // History holds a clone, so later edits to the live row do not reach it.
                if (stats.participantId != Guid.Empty) participantHistory[stats.participantId] = CloneRunStats(stats);
            }
        }

        /// <summary>Settlement: the room ledger is kept as it stood when the table froze.</summary>
        private void FreezeRoomLedger()
        {
            // New containers and new entries each time, so the frozen copy shares no entry objects
            // with the live ledger; null entries are skipped.
            frozenRoomLedger = new Dictionary<string, RoomLedgerEntry>();
            foreach (KeyValuePair<string, RoomLedgerEntry> pair in roomLedger)
            {
                RoomLedgerEntry entry = pair.Value;
                if (entry == null) continue;
                frozenRoomLedger[pair.Key] = new RoomLedgerEntry
                {
                    damage = entry.damage, kills = entry.kills, bosses = entry.bosses, room = entry.room
                };
            }
            // The order list is copied as is, so it may name keys that have no frozen entry.
            frozenRoomOrder = new List<string>(roomLedgerOrder);
        }
    }
}
