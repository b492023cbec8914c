/*
 * Lets clients and the host carry chests from one dungeon floor to the next, with the host
 * deciding where and whether each carried chest appears. A client's announce packet goes through
 * HandleChestCarry, which checks it against a per-slot ledger, a bounded resolved-key set and the
 * live source chest, then registers a HostChestCarry and acknowledges it. The host's own carries
 * enter the same registry through RegisterHostLocalCarry. TickChestCarry drives
 * TickChestCarryPlan, which waits for every slotted peer to load the floor and then spends a small
 * per-tick budget in ProcessHostCarry. ProcessHostCarry places chests with SpawnCarriedChest and
 * broadcasts remove packets, which are stored for resending to peers that retry. The source-chest
 * helpers, the reset methods and the co-op chest revival mode share the same environment-state and
 * peer tables.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Dungeonator;
using Pathfinding;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns the wire name for a quality code, or the code's number when
        /// ChestCarryWire.QualityName returns null; only log text uses it.
        /// </summary>
        private static string ChestCarrryQualityName(sbyte quality)
        {
            string name = ChestCarryWire.QualityName(quality);
            return name != null ? name : quality.ToString();
        }

        /// <summary>
        /// Keeps a set of at most 128 keys, evicting the oldest first. Because HashSet.Add returns
        /// false for a key already present, a repeated key is not appended to the order list again.
        /// For example, adding a 129th distinct key evicts the first one.
        /// </summary>
        private void RememberResolvedCarry(long key)
        {
            if (!chestCarryResolvedKeys.Add(key)) return;
            chestCarryResolvedOrder.Add(key);
            while (chestCarryResolvedOrder.Count > 128)
            {
                chestCarryResolvedKeys.Remove(chestCarryResolvedOrder[0]);
                chestCarryResolvedOrder.RemoveAt(0);
            }
        }

        /// <summary>
        /// Takes a chest's cached data back out of the item's chest list. Null arguments or a null
        /// list end the call, and any exception from the removal is ignored.
        /// </summary>
        private static void RemoveCachedChest(ChestTeleporterItem item, CachedChestData data)
        {
            if (item == null || data == null) return;
            List<CachedChestData> chestos = ChestCarryChestos(item);
            if (chestos == null) return;
            try { chestos.Remove(data); }
            catch (Exception) { }
        }

        /// <summary>
        /// Marks a 3x3 block starting one cell right and up from the given cell as occupied, so
        /// later ChestCarryFindCell searches, whose validator rejects occupied cells, do not place
        /// a chest on top of this one. For cell (10,20) the block covers x 11..13 and y 21..23.
        /// Out-of-bounds cells are skipped and any exception is ignored.
        /// </summary>
        private static void MarkChestCarryOccupied(IntVector2 cell)
        {
            try
            {
                Dungeon dungeon = GameManager.HasInstance ? GameManager.Instance.Dungeon : null;
                if (dungeon == null || dungeon.data == null) return;
                for (int x = 0; x < 3; x++)
                    for (int y = 0; y < 3; y++)
                    {
                        IntVector2 marked = cell + IntVector2.One + new IntVector2(x, y);
                        if (dungeon.data.CheckInBoundsAndValid(marked))
                            dungeon.data[marked].isOccupied = true;
                    }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Host-side handler for a client's carry announce. Only slots 1 to 3 are accepted, and the
        /// sender's slot comes from the connection, not from the packet.
        /// </summary>
        private void HandleChestCarry(byte[] packet, Peer connection)
        {
            if (IsClient || !hosting || connection == null) return;
            int slot = connection.assignedSlot;
            if (slot <= 0 || slot > 3) return;

            byte status;
            uint token;
            List<ChestCarryWire.Record> records;
            if (!ChestCarryWire.ReadCarry(packet, out status, out token, out records)) return;

            // The key puts the slot in the high bits, so equal tokens from different clients never
            // collide.
            long key = ChestCarryKey(slot, token);
            HostChestCarry entry;
            bool known = hostChestCarries.TryGetValue(key, out entry);
            bool resolved = hostCarryResolvedTokens.Contains(key);
            TransactionLedger ledger;
            // Each slot gets its own ledger on first use, so the staleness checks of one client
            // cannot affect another.
            if (!chestCarryLedgers.TryGetValue(slot, out ledger))
            {
                ledger = new TransactionLedger();
                chestCarryLedgers.Add(slot, ledger);
            }
            // Staleness is worked out here but checked only after the duplicate branch, so a retry
            // of a carry that is still registered or already resolved is answered as a duplicate,
            // not rejected.
            bool staleCounter = !ledger.IsNew(token);

            // The retry path: the client is acknowledged with status 2 and the host's stored
            // records, or null when only the resolved key remains. Source chest states are
            // published again and any remembered remove packet is resent, so a client that lost
            // the ack or the resolve can still catch up.
            if (known || resolved)
            {
                chestCarryDuplicates++;
                SendChestCarryAck(connection.handle, token,
                    2, 0,
                    known ? entry.records : null);
                RepeatChestCarrySources(known ? entry.records : records);
                ResendHostCarryResolve(connection.handle, token, slot);
                return;
            }

            if (staleCounter)
            {
                chestCarryRejected++;
                SendChestCarryAck(connection.handle, token, 3, 5, null);
                return;
            }
            // The registry holds at most 64 pending carries; beyond that the announce is refused
            // with reason 4 and nothing is recorded in the ledger.
            if (hostChestCarries.Count >= 64)
            {
                chestCarryRejected++;
                SendChestCarryAck(connection.handle, token, 3, 4, null);
                ChestCarryLog("register", "CHESTCARRY: announce rejected (registry full) token=" + token + " slot=" + slot);
                return;
            }
            Chest source = null;
            // Only the first record can name a source chest that still stands in the world.
            ChestCarryWire.Record authoredState = records[0];
            // A nonzero sourceId asks the host to take the chest out of the current room. The host
            // only looks for the chest when the record is from the host's current floor and the
            // source has not reached a terminal state. If no chest is found, or it is open or
            // broken, the carry is refused with reason 6.
            if (authoredState.sourceId != 0)
            {
                if (authoredState.sourceFloor == hostFloorCounter &&
                    !IsChestCarrySourceTerminal(authoredState.sourceId))
                    source = FindChestCarrySource(authoredState.sourceId,
                        new Vector2(authoredState.x, authoredState.y));
                if (source == null || source.IsOpen ||
                    (source.majorBreakable != null && source.majorBreakable.IsDestroyed))
                {
                    chestCarryRejected++;
                    SendChestCarryAck(connection.handle, token, 3,
                        6, null);
                    return;
                }
                // Quality and flags for the first record come from the host's own copy of the
                // chest, replacing what the client sent.
                ChestCarryWire.Record observed;
                ChestCarryWire.TryParseSerialized(new CachedChestData(source).Serialize(), out observed);
                authoredState.quality = observed.quality;
                authoredState.flags = observed.flags;
                records[0] = authoredState;
            }
            // The token enters the ledger only after every rejection check has passed, so refused
            // announces do not use up the counter.
            ledger.Admit(token, TransactionLedger.Accepted);
            HostChestCarry created = new HostChestCarry();
            created.key = key;
            created.token = token;
            created.slot = slot;
            created.doubleTeleporters = false;
            // Entries wait while hostFloorCounter is at or below floorReceived. With a source on
            // floor 4 the chest is placed on floor 5. Without a source, floorReceived becomes 3,
            // so placement can start on floor 4 itself.
            created.floorReceived = source != null ? hostFloorCounter : hostFloorCounter - 1;
            // records, resolved, lastAttemptedFloor and localData are parallel lists indexed by
            // ordinal and must stay the same length. Bit 0 of pad on any record turns on
            // doubleTeleporters for the whole entry.
            for (int index = 0; index < records.Count; index++)
            {
                created.records.Add(records[index]);
                created.resolved.Add(false);
                created.lastAttemptedFloor.Add(created.floorReceived);
                if ((records[index].pad & 1) != 0)
                    created.doubleTeleporters = true;
                // Remote carries have no host-side CachedChestData, so their localData slots stay
                // null.
                created.localData.Add(null);
            }
            hostChestCarries[key] = created;
            hostChestCarryOrder.Add(key);
            chestCarryRegistered++;
            // With a source chest, the chest is retired and its state published right away.
            // Otherwise a plan pass is scheduled one second out, unless one is already pending.
            if (source != null)
                PublishChestCarrySource(source, authoredState, slot, token, (ChestTeleporterItem)PickupObjectDatabase.GetById(573));
            else if (chestCarryPlanAt <= 0f)
                chestCarryPlanAt = Time.unscaledTime + 1f;
            // The status 1 ack carries the stored records, including the host-corrected quality
            // and flags of the first record.
            SendChestCarryAck(connection.handle, token, 1,
                0, created.records);
            ChestCarryLog("register", "CHESTCARRY: announce token=" + token + " slot=" + slot +
                                      " count=" + records.Count + " syn=" + (created.doubleTeleporters ? 1 : 0) +
                                      " chests=[" + string.Join(", ",
                                          records.ConvertAll<string>(r =>
                                              ChestCarrryQualityName(r.quality) + "/" + r.flags).ToArray()) + "]");
        }

        /// <summary>
        /// Registers the host's own carried chests, one registry entry and one record per chest. A
        /// chest whose CachedChestData already sits in any entry's localData is skipped, so
        /// resubmitting the same list adds nothing.
        /// </summary>
        private void RegisterHostLocalCarry(ChestTeleporterItem item, List<CachedChestData> chests,
                                            bool doubleTeleporters, Chest source = null)
        {
            if (chests == null || chests.Count == 0) return;
            for (int source_index = 0; source_index < chests.Count; source_index++)
            {
                bool duplicate = false;
                foreach (HostChestCarry candidate in hostChestCarries.Values)
                    if (candidate.localData.Contains(chests[source_index]))
                    {
                        duplicate = true;
                        break;
                    }
                if (duplicate) continue;

                string spawn_payload = chests[source_index] != null ? chests[source_index].Serialize() : null;
                ChestCarryWire.Record record;
                // A chest that cannot be turned into a wire record is counted as an announce
                // failure and left out.
                if (!ChestCarryWire.TryParseSerialized(spawn_payload, out record))
                {
                    chestCarryAnnounceFailures++;
                    continue;
                }
                if (doubleTeleporters) record.pad = 1;
                if (source != null)
                {
                    record.sourceId = EnvironmentId(5, source);
                    record.sourceFloor = hostFloorCounter;
                    record.x = source.transform.position.x;
                    record.y = source.transform.position.y;
                }

                // The counter stays in 1..0x7fffffff, and host tokens set the high bit under slot
                // 0. For example, after 0x7fffffff the counter becomes 0x80000000, is reset to 1,
                // and the token is 0x80000001.
                hostChestCarryToken++;
                if (hostChestCarryToken == 0 || hostChestCarryToken > 0x7fffffffu) hostChestCarryToken = 1;
                HostChestCarry entry = new HostChestCarry();
                entry.token = 0x80000000u | hostChestCarryToken;
                entry.key = ChestCarryKey(0, entry.token);
                entry.slot = 0;
                entry.doubleTeleporters = doubleTeleporters;
                entry.floorReceived = source != null ? hostFloorCounter : hostFloorCounter - 1;
                entry.localItem = item;
                entry.records.Add(record);
                entry.resolved.Add(false);
                entry.lastAttemptedFloor.Add(entry.floorReceived);
                entry.localData.Add(chests[source_index]);
                hostChestCarries[entry.key] = entry;
                hostChestCarryOrder.Add(entry.key);
                // Only with a source chest is the data added to the item's chest list and the
                // chest retired now. The entry keeps the same CachedChestData reference, so a
                // later successful spawn can remove it from the list again.
                if (source != null)
                {
                    ChestCarryChestos(item).Add(chests[source_index]);
                    PublishChestCarrySource(source, record, 0, entry.token, item);
                }
            }
        }

        /// <summary>
        /// Runs the host's placement plan once chestCarryPlanAt has passed. A value of 0 means no
        /// pass is pending.
        /// </summary>
        private void TickChestCarryPlan()
        {
            float now = Time.unscaledTime;
            // A floor change moves the plan one second past the change, so placement waits for the
            // floor to settle.
            if (chestCarryFloor != hostFloorCounter)
            {
                chestCarryFloor = hostFloorCounter;
                chestCarryPlanAt = now + 1f;
            }
            if (chestCarryPlanAt <= 0f || now < chestCarryPlanAt) return;
            // While the dungeon is generating, the pass is retried every quarter second.
            if (Dungeon.IsGenerating)
            {
                chestCarryPlanAt = now + 0.25f;
                return;
            }
            // Every registered client must have entered this floor.
            foreach (Peer peer in peers.Values)
                if (peer.assignedSlot > 0 && peer.loadedFloor != hostFloorCounter)
                    return;

            // At most two placement attempts per tick, shared across all entries in registration
            // order.
            int budget = 2;
            bool waiting = true;
            int index = 0;
            while (index < hostChestCarryOrder.Count)
            {
                long key = hostChestCarryOrder[index];
                HostChestCarry entry;
                if (!hostChestCarries.TryGetValue(key, out entry))
                {
                    hostChestCarryOrder.RemoveAt(index);
                    continue;
                }
                // Entries registered on this floor wait until a later floor.
                if (hostFloorCounter <= entry.floorReceived)
                {
                    index++;
                    continue;
                }

                int attempted = ProcessHostCarry(entry, budget);
                budget -= attempted;
                // A fully decided entry is removed and its key remembered as resolved, so late
                // retries from the client are treated as duplicates. The index is not advanced
                // because RemoveAt shifts the next entry into place.
                if (CarryFullyDecided(entry))
                {
                    hostChestCarries.Remove(key);
                    hostChestCarryOrder.RemoveAt(index);
                    RememberResolvedCarryToken(entry.token, entry.slot);
                    if (budget > 0) continue;
                    waiting = false;
                    break;
                }
                // When the budget is used up, chestCarryPlanAt stays in the past, so the next tick
                // continues where this one stopped.
                if (budget <= 0)
                {
                    waiting = false;
                    break;
                }
                index++;
            }
            // Only a pass that reached the end of the list with budget left goes idle.
            if (waiting) chestCarryPlanAt = 0f;
        }

        /// <summary>
        /// Packs the slot into the upper 32 bits and the token into the lower 32. Slot 2 with token
        /// 5 gives 0x0000000200000005. Because the token is unsigned, its high bit does not spread
        /// into the slot bits.
        /// </summary>
        private static long ChestCarryKey(int slot, uint token)
        {
            return (((long)slot) << 32) | token;
        }

        /// <summary>
        /// Same bounded 128-entry FIFO scheme as RememberResolvedCarry, over slot and token keys.
        /// Token 0 is never recorded.
        /// </summary>
        private void RememberResolvedCarryToken(uint token, int slot = 0)
        {
            long key = ChestCarryKey(slot, token);
            if (token == 0 || !hostCarryResolvedTokens.Add(key)) return;
            hostCarryResolvedOrder.Add(key);
            while (hostCarryResolvedOrder.Count > 128)
            {
                hostCarryResolvedTokens.Remove(hostCarryResolvedOrder[0]);
                hostCarryResolvedOrder.RemoveAt(0);
            }
        }

        /// <summary>
        /// Stores the last remove packet for each token so it can be resent to a client that
        /// retries its announce. Byte 5 of the packet is read as the target slot for the key.
        /// </summary>
        private void RememberHostCarryResolve(uint token, byte[] packet)
        {
            if (token == 0 || packet == null) return;
            byte target = packet[5];
            long key = ChestCarryKey(target, token);
            byte[] existing;
            if (hostCarryResolvePackets.TryGetValue(key, out existing))
            {
                // Keep a single packet holding the union; an overwrite would let the later,
                // partial packet forget the first one's placements on resend.
                uint existingToken, packetToken;
                List<ChestCarryWire.RemoveRecord> merged, incoming;
                // If either packet cannot be read, or either token does not match, the stored
                // packet is left unchanged.
                if (!ChestCarryWire.ReadRemove(existing, out existingToken, out merged) ||
                    !ChestCarryWire.ReadRemove(packet, out packetToken, out incoming))
                    return;
                if (existingToken != token || packetToken != token) return;
                for (int index = 0; index < incoming.Count; index++)
                {
                    bool duplicate = false;
                    // For an ordinal already in the stored packet, the stored record wins and the
                    // incoming one is dropped.
                    for (int seen = 0; seen < merged.Count; seen++)
                        if (merged[seen].ordinal == incoming[index].ordinal)
                        {
                            duplicate = true;
                            break;
                        }
                    if (!duplicate) merged.Add(incoming[index]);
                }
                byte[] rebuilt = ChestCarryWire.BuildRemove(token, merged, target);
                // A merge replaces the packet in place without moving the key in the eviction
                // order.
                if (rebuilt != null) hostCarryResolvePackets[key] = rebuilt;
                return;
            }
            hostCarryResolvePackets[key] = packet;
            hostCarryResolvePacketOrder.Add(key);
            // At most 128 packets are kept; the oldest key goes first.
            while (hostCarryResolvePacketOrder.Count > 128)
            {
                hostCarryResolvePackets.Remove(hostCarryResolvePacketOrder[0]);
                hostCarryResolvePacketOrder.RemoveAt(0);
            }
        }

        /// <summary>
        /// Sends the stored remove packet only to the retrying peer, and only when one exists for
        /// that slot and token.
        /// </summary>
        private void ResendHostCarryResolve(PeerHandle target, uint token, int slot = 0)
        {
            byte[] packet;
            if (!hostCarryResolvePackets.TryGetValue(ChestCarryKey(slot, token), out packet) || packet == null)
                return;
            chestCarryResolveResent++;
            ChestCarryLog("resolve", "CHESTCARRY: resolve re-sent token=" + token + " (announce retried)");
            SendWorldPacket(packet, target);
        }

        /// <summary>
        /// True when every ordinal is resolved; an entry with no records counts as decided.
        /// </summary>
        private static bool CarryFullyDecided(HostChestCarry entry)
        {
            for (int index = 0; index < entry.resolved.Count; index++)
                if (!entry.resolved[index]) return false;
            return true;
        }

        /// <summary>
        /// Tries to place an entry's unresolved chests and returns the number of attempts, which
        /// the caller subtracts from its budget. Each successful placement becomes a remove record,
        /// and all of them go out as one broadcast at the end.
        /// </summary>
        private int ProcessHostCarry(HostChestCarry entry, int budget)
        {
            int attempted = 0;
            bool fallbackRestored = false;
            List<ChestCarryWire.RemoveRecord> placed = new List<ChestCarryWire.RemoveRecord>();
            for (int index = 0; index < entry.records.Count; index++)
            {
                if (entry.resolved[index]) continue;
                // An ordinal is tried at most once per floor. One tried on floor 6 is skipped
                // until hostFloorCounter reaches 7.
                if (entry.lastAttemptedFloor[index] >= hostFloorCounter) continue;
                if (attempted >= budget) break;
                attempted++;
                entry.lastAttemptedFloor[index] = hostFloorCounter;
                ChestCarryWire.Record decision;
                IntVector2 spawnedCell;
                bool bossFoyer;
                bool placedChest = SpawnCarriedChest(entry.records[index], entry.doubleTeleporters,
                    out decision, out spawnedCell, out bossFoyer);
                if (placedChest)
                {
                    // For host-local carries the chest leaves the item's list once it exists in
                    // the world.
                    entry.resolved[index] = true;
                    if (entry.localItem != null)
                        RemoveCachedChest(entry.localItem, entry.localData[index]);
                    ChestCarryWire.RemoveRecord removeRecord = new ChestCarryWire.RemoveRecord();
                    removeRecord.ordinal = (ushort)index;
                    removeRecord.floor = hostFloorCounter;
                    removeRecord.x = spawnedCell.x;
                    removeRecord.y = spawnedCell.y;
                    removeRecord.quality = decision.quality;
                    removeRecord.flags = decision.flags;
                    removeRecord.pad = decision.pad;
                    placed.Add(removeRecord);
                    chestCarrySpawned++;
                    ChestCarryLog("spawn", "CHESTCARRY: spawned token=" + entry.token + " ordinal=" + index +
                                           " slot=" + entry.slot + " cell=" + spawnedCell.x + "," + spawnedCell.y +
                                           " quality=" + ChestCarrryQualityName(decision.quality) +
                                           " flags=" + decision.flags +
                                           " upgraded=" + (decision.quality != entry.records[index].quality ? 1 : 0) +
                                           " bossFoyer=" + (bossFoyer ? 1 : 0) +
                                           " syn=" + (entry.doubleTeleporters ? 1 : 0));
                    // Storing the decision means later acks and resends report the quality that
                    // was actually spawned.
                    entry.records[index] = decision;
                    continue;
                }

                // After a failed placement the record still takes the decision, which may already
                // hold a boss-foyer upgrade.
                if (decision.quality != entry.records[index].quality) fallbackRestored = true;
                entry.records[index] = decision;
                chestCarryFailed++;
                // For the host's own carry, a failed chest is written back with the decided
                // quality and flags and returned to the item's list, and the ordinal counts as
                // decided. Remote ordinals stay unresolved and are tried again on a later floor.
                if (entry.localItem != null)
                {
                    if (entry.localData[index] != null)
                        entry.localData[index].Deserialize(ChestCarryWire.Serialize(decision.quality, decision.flags));
                    List<CachedChestData> chestos = ChestCarryChestos(entry.localItem);
                    if (chestos != null && entry.localData[index] != null && !chestos.Contains(entry.localData[index]))
                        chestos.Add(entry.localData[index]);
                    entry.resolved[index] = true;
                }
                ChestCarryLog("spawn", "CHESTCARRY: placement failed token=" + entry.token +
                                       " ordinal=" + index + " slot=" + entry.slot + " (kept for the next floor)");
            }
            // When a failed remote placement changed a quality, the owning client gets a status 2
            // ack with the updated records.
            if (fallbackRestored && entry.localItem == null)
            {
                foreach (Peer peer in peers.Values)
                {
                    if (peer.assignedSlot != entry.slot) continue;
                    SendChestCarryAck(peer.handle, entry.token, 2,
                        0, entry.records);
                    break;
                }
            }
            if (placed.Count > 0)
            {
                byte[] remove = ChestCarryWire.BuildRemove(entry.token, placed, (byte)entry.slot);
                if (remove != null)
                {
                    // audience, the host plus each peer, is only reported in the log.
                    int audience = 1 + (peers != null ? peers.Count : 0);
                    chestCarryResolvesSent++;
                    ChestCarryLog("resolve", "CHESTCARRY: resolve sent token=" + entry.token + " slot=" + entry.slot +
                                             " placed=" + placed.Count + " ends=" + audience +
                                             " " + ChestCarryWire.DescribeRemove(remove));
                    BroadcastWorldPacket(remove);
                    // Remembering after the broadcast lets ResendHostCarryResolve serve the same
                    // placements to a client that retries later.
                    RememberHostCarryResolve(entry.token, remove);
                }
            }
            return attempted;
        }

        /// <summary>
        /// Chooses the room and quality for one carried chest and spawns it. Returns false when
        /// nothing was placed. decision, cell and toBossFoyer are set even on failure.
        /// </summary>
        private bool SpawnCarriedChest(ChestCarryWire.Record record, bool doubleTeleporters,
                                    out ChestCarryWire.Record decision, out IntVector2 cell,
                                    out bool toBossFoyer)
        {
            decision = record;
            cell = IntVector2.Zero;
            toBossFoyer = false;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null) return false;
            RoomHandler arrival = gm.Dungeon.data.Entrance;
            if (arrival == null) return false;

            RoomHandler target = arrival;
            int quality = record.quality;
            // The foyer roll uses the double-teleporter flag and a fresh random value. On a foyer
            // roll the quality is upgraded even if no foyer room is found and the entrance stays
            // the target.
            bool bossFoyer = ChestCarryWire.TargetsBossFoyer(doubleTeleporters, UnityEngine.Random.value);
            toBossFoyer = bossFoyer;
            if (bossFoyer)
            {
                RoomHandler foyer = ChestTeleporterItem.FindBossFoyer();
                if (foyer != null) target = foyer;
                quality = ChestCarryWire.UpgradeCode(quality);
            }
            // The decided quality is stored before a cell is searched, so a failed placement still
            // reports the rolled upgrade. The unchecked cast keeps only the low byte.
            decision.quality = unchecked((sbyte)quality);
            IntVector2? chosen = ChestCarryFindCell(target);
            // If the chosen room has no free spot, the other room is tried. From the entrance that
            // is the boss foyer when one exists; from the foyer it is the entrance.
            if (!chosen.HasValue)
            {
                RoomHandler alternate = ReferenceEquals(target, arrival) ?
                    (ChestTeleporterItem.FindBossFoyer() ?? arrival) : arrival;
                if (!object.ReferenceEquals(alternate, target)) chosen = ChestCarryFindCell(alternate);
            }
            if (!chosen.HasValue) return false;

            // cell is set before spawning, so a spawn that throws still leaves it filled in.
            cell = chosen.Value;
            try
            {
                string payload = ChestCarryWire.Serialize(quality, record.flags);
                if (payload == null) return false;
                new CachedChestData(payload).SpawnChest(cell);
                MarkChestCarryOccupied(cell);
            }
            catch (Exception ex)
            {
                LogBoth("Chest carry host spawn failed: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks for a random floor cell in the room whose 5x5 block is all in bounds, not pit and
        /// not occupied, then returns that corner shifted by (1,1). An anchor at (10,20) returns
        /// (11,21), and MarkChestCarryOccupied then marks x 12..14, y 22..24, inside the checked
        /// block.
        /// </summary>
        private static IntVector2? ChestCarryFindCell(RoomHandler room)
        {
            if (room == null) return null;
            CellValidator valid = delegate(IntVector2 c) {
                for (int ox = 0; ox < 5; ox++)
                    for (int oy = 0; oy < 5; oy++)
                    {
                        IntVector2 p = new IntVector2(c.x + ox, c.y + oy);
                        if (!GameManager.Instance.Dungeon.data.CheckInBoundsAndValid(p)) return false;
                        if (GameManager.Instance.Dungeon.data[p].type == CellType.PIT) return false;
                        if (GameManager.Instance.Dungeon.data[p].isOccupied) return false;
                    }
                return true;
            };
            IntVector2? anchor = room.GetRandomAvailableCell(new IntVector2?(IntVector2.One * 5), new CellTypes?(CellTypes.FLOOR), false, valid);
            if (!anchor.HasValue) return null;
            return new IntVector2?(anchor.Value + IntVector2.One);
        }

        /// <summary>
        /// Builds and sends an ack to one peer; if BuildAck returns null, nothing is sent.
        /// </summary>
        private void SendChestCarryAck(PeerHandle target, uint token, byte status,
                                    byte reason, List<ChestCarryWire.Record> records = null)
        {
            byte[] packet = ChestCarryWire.BuildAck(token, status, reason, records);
            if (packet == null) return;
            SendWorldPacket(packet, target);
        }

        /// <summary>
        /// Runs only after the session has started and carry authority is on. Clients only process
        /// their announces, and the host only runs the placement plan.
        /// </summary>
        private void TickChestCarry(float dt)
        {
            if (!sessionStarted || !chestCarryAuthorityEnabled) return;
            if (IsClient)
            {
                TickChestCarryAnnounces();
                return;
            }
            TickChestCarryPlan();
        }

        /// <summary>
        /// Throttles each log channel to one message per second. The suppressed count is shared by
        /// all channels and is appended to the next message that gets through. For example, three
        /// spawn messages within 0.4 s log the first, suppress two, and the next logged message on
        /// any channel ends with "(+2 suppressed)".
        /// </summary>
        private void ChestCarryLog(string channel, string message)
        {
            float previous;
            if (chestCarryLogLast.TryGetValue(channel, out previous) && Time.unscaledTime - previous < 1.0f)
            {
                chestCarryLogSuppressed++;
                return;
            }
            chestCarryLogLast[channel] = Time.unscaledTime;
            LogBoth(message + (chestCarryLogSuppressed > 0 ? " (+" + chestCarryLogSuppressed + " suppressed)" : ""));
            chestCarryLogSuppressed = 0;
        }

        /// <summary>
        /// Picks the unopened chest nearest the player, within 1 unit and in the player's own room,
        /// as the source for a carry.
        /// </summary>
        private void SubmitChestCarrySource(ChestTeleporterItem item, PlayerController player)
        {
            if (player == null || player.CurrentRoom == null) return;
            Chest choice = player.CurrentRoom.GetNearestInteractable(player.CenterPosition, 1f, player) as Chest;
            if (choice == null || choice.IsOpen || choice.GetAbsoluteParentRoom() != player.CurrentRoom) return;
            // An NPC personal reward is taken only when variantRequest is 0. It is added to the
            // item at once and retired locally, without any announce or registration.
            if (IsNpcPersonalReward(choice))
            {
                if (NpcPersonalSource(choice).variantRequest != 0) return;
                ChestCarryChestos(item).Add(new NpcPersonalChestData(choice));
                RetireChestCarrySource(choice, item);
                return;
            }
            int sourceId = EnvironmentId(5, choice);
            // Sources that have no id or are already terminal are refused, as is a second
            // submission while an unaccepted pending carry still names the same source.
            if (sourceId <= 0 || IsChestCarrySourceTerminal(sourceId)) return;
            foreach (PendingChestCarry candidate in pendingChestCarries.Values)
                if (candidate.sourceId == sourceId && !candidate.sourceAccepted) return;

            // The shared scratch list holds the single chosen chest; clients announce it and the
            // host registers it directly.
            chestCarryScratch.Clear();
            chestCarryScratch.Add(new CachedChestData(choice));
            bool doubleTeleporters = LocalHasDoubleTeleporters(player);
            if (IsClient) AnnounceChestCarry(item, chestCarryScratch, doubleTeleporters, choice);
            else RegisterHostLocalCarry(item, chestCarryScratch, doubleTeleporters, choice);
        }

        /// <summary>
        /// A source is terminal when its environment state is kind 5 with last status 7, or when a
        /// pending carry has already accepted it.
        /// </summary>
        private bool IsChestCarrySourceTerminal(int id)
        {
            EnvironmentState state;
            if (environmentStates.TryGetValue(id, out state) && state.kind == 5 &&
                state.lastStatus == 7) return true;
            foreach (PendingChestCarry pending in pendingChestCarries.Values)
                if (pending.sourceId == id && pending.sourceAccepted) return true;
            return false;
        }

        /// <summary>
        /// Prefers the boss reward chest tracked in the environment state. Otherwise it returns the
        /// one chest whose environment id matches, or null when none or several match.
        /// </summary>
        private Chest FindChestCarrySource(int id, Vector2 position)
        {
            EnvironmentState state;
            if (environmentStates.TryGetValue(id, out state) && state.bossRewardChestInstance != null)
                return state.bossRewardChestInstance;
            Chest best = null;
            foreach (Chest choice in StaticReferenceManager.AllChests)
            {
                if (choice == null || EnvironmentId(5, choice) != id) continue;
                if (best != null) return null;
                best = choice;
            }
            return best;
        }

        /// <summary>
        /// Removes a source chest from play: plays the warp sound and the item's teleport effect,
        /// deregisters it from its room and the minimap, makes it invulnerable, and destroys it
        /// after 0.8 s. Source and item must not be null.
        /// </summary>
        private static void RetireChestCarrySource(Chest source, ChestTeleporterItem item)
        {
            AkSoundEngine.PostEvent("Play_OBJ_chestwarp_use_01", source.gameObject);
            SpawnManager.SpawnVFX(item.TeleportVFX, source.sprite.WorldCenter, Quaternion.identity, true);
            source.GetAbsoluteParentRoom().DeregisterInteractable(source);
            source.DeregisterChestOnMinimap();
            if (source.majorBreakable != null) source.majorBreakable.TemporarilyInvulnerable = true;
            UnityEngine.Object.Destroy(source.gameObject, 0.8f);
        }

        /// <summary>
        /// Records the source as taken, with a revision one past the previous state's and 0 skipped
        /// on wraparound, then retires the chest and publishes the state with status 7.
        /// </summary>
        private void PublishChestCarrySource(Chest source, ChestCarryWire.Record record, int slot, uint token, ChestTeleporterItem item)
        {
            EnvironmentState existing;
            environmentStates.TryGetValue(record.sourceId, out existing);
            uint revision = existing == null ? 1 : existing.revision + 1;
            if (revision == 0) revision = 1;
            EnvironmentState state = new EnvironmentState {
                id = record.sourceId, kind = 5, revision = revision,
                position = new Vector2(record.x, record.y), lastStatus = 7,
                chestCarrySlot = unchecked((byte)slot), chestCarryToken = token,
                // Preserve the boss-chest tracking of the previous state.
                bossRewardChest = existing == null ? null : existing.bossRewardChest,
                bossRewardChestSpawned = existing != null && existing.bossRewardChestSpawned,
                bossRewardChestInstance = existing == null ? null : existing.bossRewardChestInstance
            };
            environmentStates[state.id] = state;
            RetireChestCarrySource(source, item);
            PublishEnvironmentState(state, 7, 0);
        }

        /// <summary>
        /// Client side: takes the source only after the host's authority has arrived, and only
        /// once. The first carried chest goes into the item's list, and the local source chest is
        /// retired when still present.
        /// </summary>
        private void AcceptChestCarrySource(PendingChestCarry pending)
        {
            if (pending.sourceId == 0 || pending.sourceAccepted || !pending.authorityReceived) return;
            List<CachedChestData> chestos = ChestCarryChestos(pending.item);
            if (chestos == null) return;
            pending.sourceAccepted = true;
            chestos.Add(pending.chests[0]);
            if (pending.source != null) RetireChestCarrySource(pending.source, pending.item);
        }

        /// <summary>
        /// Applies a published taken-source state on this end and reports whether it is applied. A
        /// state for id must already exist, since the dictionary indexer is used.
        /// </summary>
        private bool TryReplayChestCarrySource(int id, Vector2 position)
        {
            EnvironmentState state = environmentStates[id];
            if (state.chestCarryApplied) return true;
            PendingChestCarry pending;
            // For this client's own pending carry, the state counts as applied only once the
            // pending carry has been accepted.
            if (state.chestCarrySlot == mySlot && pendingChestCarries.TryGetValue(
                state.chestCarryToken, out pending) && pending.sourceId == id)
            {
                AcceptChestCarrySource(pending);
                state.chestCarryApplied = pending.sourceAccepted;
                return state.chestCarryApplied;
            }
            Chest source = FindChestCarrySource(id, position);
            // With no chest found, the state counts as applied only when it tracks a boss reward
            // chest.
            if (source == null)
            {
                state.chestCarryApplied = state.bossRewardChest != null;
                return state.chestCarryApplied;
            }
            ChestTeleporterItem item = (ChestTeleporterItem)PickupObjectDatabase.GetById(573);
            RetireChestCarrySource(source, item);
            state.chestCarryApplied = true;
            return true;
        }

        /// <summary>
        /// Publishes again the taken state of each source on the current floor, so peers that
        /// missed it receive it on a retry.
        /// </summary>
        private void RepeatChestCarrySources(List<ChestCarryWire.Record> records)
        {
            foreach (ChestCarryWire.Record record in records)
            {
                EnvironmentState state;
                if (record.sourceId != 0 && record.sourceFloor == hostFloorCounter &&
                    environmentStates.TryGetValue(record.sourceId, out state) &&
                    state.lastStatus == 7)
                    PublishEnvironmentState(state, 7, 0);
            }
        }

        /// <summary>
        /// Resets all host carry tables. Setting chestCarryFloor to -1 makes the next plan tick see
        /// a floor change and schedule a pass one second later.
        /// </summary>
        private void ClearHostChestCarries()
        {
            hostChestCarries.Clear();
            hostChestCarryOrder.Clear();
            hostCarryResolvedTokens.Clear();
            hostCarryResolvedOrder.Clear();
            hostCarryResolvePackets.Clear();
            hostCarryResolvePacketOrder.Clear();
            chestCarryFloor = -1;
            chestCarryPlanAt = 0f;
        }

        /// <summary>
        /// Resets source tracking and restarts the retry timers of every pending carry.
        /// </summary>
        private void ClearChestCarrySources()
        {
            chestCarryLedgers.Clear();
            chestCarryResolvedKeys.Clear();
            chestCarryResolvedOrder.Clear();
            foreach (uint token in new List<uint>(pendingChestCarryOrder))
            {
                PendingChestCarry pending;
                if (!pendingChestCarries.TryGetValue(token, out pending)) continue;
                // An accepted source has already been retired, so the source fields are cleared
                // and the packet rebuilt. The host then treats the resend as sourceless.
                if (pending.sourceId != 0 && pending.sourceAccepted)
                {
                    for (int index = 0; index < pending.records.Count; index++)
                    {
                        ChestCarryWire.Record record = pending.records[index];
                        record.sourceId = 0;
                        record.sourceFloor = 0;
                        record.x = 0f;
                        record.y = 0f;
                        pending.records[index] = record;
                    }
                    pending.packet = ChestCarryWire.BuildCarry(token, mySlot, pending.records);
                    pending.sourceId = 0;
                }
                pending.source = null;
                pending.firstSentAt = Time.unscaledTime;
                pending.nextRetryAt = Time.unscaledTime + 0.5f;
                pending.resolveGiveUpLogged = false;
            }
        }

        /// <summary>
        /// Returns the downed slot nearest the origin that can be revived, but only when exactly
        /// one connected player on the host's floor is still up; otherwise -1. A downed slot
        /// qualifies when its reason is not 9, it has more deaths than revivals and its position is
        /// known. For example, with slot 0 up and slot 1 downed with 2 deaths and 1 revival, the
        /// result is 1; if slot 2 were also up, it would be -1.
        /// </summary>
        private int FindChestRevivalTarget(Vector2 origin)
        {
            int readyCount = 0;
            int recoverable = -1;
            float best = float.MaxValue;
            for (int slot = 0; slot <= 3; slot++)
            {
                if (!CoopSlotConnected(slot)) continue;
                Peer remote;
                if (slot != 0 && (!remotePlayers.TryGetValue(slot, out remote) || remote.floor != hostFloorCounter)) continue;
                CoopLife life = GetCoopLife(slot);
                if (!life.downed) { readyCount++; continue; }
                Vector2 held;
                if (life.reason == 9) continue;
                if (life.deaths <= 0 || life.revivedDeaths >= life.deaths) continue;
                if (!TryCoopPosition(slot, out held)) continue;
                float distance = (held - origin).sqrMagnitude;
                if (distance >= best) continue;
                best = distance; recoverable = slot;
            }
            return readyCount == 1 ? recoverable : -1;
        }

        /// <summary>
        /// The host turns co-op chest mode on only while local vitals are ready, no settlement is
        /// pending or final, and a revival target exists. The zero origin only changes which target
        /// is picked, not whether one exists.
        /// </summary>
        private void UpdateCoopChestMode()
        {
            if (IsClient) return;
            bool enabled = LocalVitalsReady() && !settlementPending && !settlementFinalized &&
                           FindChestRevivalTarget(Vector2.zero) >= 0;
            if (enabled == coopChestMode) return;
            SetCoopChestMode(enabled);
            coopLifeSendTimer = 0f;
        }

        /// <summary>
        /// Changes the game's co-op chest toggle only when the mode actually changes.
        /// </summary>
        private void SetCoopChestMode(bool enabled)
        {
            if (enabled == coopChestMode) return;
            coopChestMode = enabled;
            Chest.ToggleCoopChests(enabled);
        }
    }
}
