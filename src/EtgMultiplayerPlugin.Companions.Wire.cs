/*
 * Publishes the local player's companions as batched state and end packets, and turns remote ones
 * into local proxy objects. SendCompanionChannel drives the sending side: it flushes removed keys
 * first, then sends a throttled state round. Each entry's definition bytes come from
 * PrepareCompanionDefinition, and SendCompanionState splits the records into size-capped packets.
 * On the receiving side, the host's RelayCompanionPacket stamps the sender's slot, applies the
 * packet and forwards it. HandleCompanionState and HandleCompanionEnds check the packet shape, and
 * TryAcceptCompanionPacket enforces the session, floor, binding and an increasing sequence per
 * slot, wiping a slot's proxies when that namespace changes. ApplyCompanionRecord keeps per-slot
 * proxy tables and builds objects from prefabs that TryResolveCompanionPrefab resolves, or from
 * hover-gun sprites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        // ---- Companion discovery, identity and ledger ----
        private bool TryResolveCompanionHoverCreator(PlayerController player, HoveringGunController controller, out byte creatorKind, out byte creatorIndex)
        {
            // Looks for the processor on the player's guns, passives or active items whose
            // reflected list holds this exact controller, and reports that processor's kind and
            // the controller's index in its list. Both outputs start at 0, so a failed search
            // returns false with kind 0 and index 0.
            creatorKind = 0;
            creatorIndex = 0;
            if (player == null || controller == null) return false;
            GunInventory inventory = player.inventory;
            // Guns and passives are both read through companionHoverProcessorField. If that
            // reflected field is null, both loops are skipped and only active items can match.
            if (inventory != null && inventory.AllGuns != null && companionHoverProcessorField != null)
            {
                for (int i = 0; i < inventory.AllGuns.Count; i++)
                {
                    Gun gun = inventory.AllGuns[i];
                    if (gun == null) continue;
                    HoveringGunSynergyProcessor[] processors = gun.GetComponents<HoveringGunSynergyProcessor>();
                    if (processors == null) continue;
                    for (int p = 0; p < processors.Length; p++)
                    {
                        int index = CompanionHoverIndexOf(processors[p], companionHoverProcessorField, controller);
                        if (index >= 0)
                        {
                            // The first match wins, searching guns, then passives (kind 0), then
                            // active items (kind 1). The index is clamped to
                            // 0..255 before the byte cast.
                            creatorIndex = (byte)Mathf.Clamp(index, 0, 255);
                            return true;
                        }
                    }
                }
            }
            // A match on a passive also leaves creatorKind at 0, the same value as a match on a
            // gun.
            List<PassiveItem> passives = player.passiveItems;
            if (passives != null && companionHoverProcessorField != null)
            {
                for (int i = 0; i < passives.Count; i++)
                {
                    PassiveItem passive = passives[i];
                    if (passive == null) continue;
                    HoveringGunSynergyProcessor[] processors = passive.GetComponents<HoveringGunSynergyProcessor>();
                    if (processors == null) continue;
                    for (int p = 0; p < processors.Length; p++)
                    {
                        int index = CompanionHoverIndexOf(processors[p], companionHoverProcessorField, controller);
                        if (index >= 0)
                        {
                            creatorIndex = (byte)Mathf.Clamp(index, 0, 255);
                            return true;
                        }
                    }
                }
            }
            List<PlayerItem> actives = player.activeItems;
            // Active items carry a different processor type, read through a separate reflected
            // field. Only matches here set creatorKind to 1.
            if (actives != null && companionHoverItemProcessorField != null)
            {
                for (int i = 0; i < actives.Count; i++)
                {
                    PlayerItem active = actives[i];
                    if (active == null) continue;
                    OnActiveItemUsedSynergyProcessor[] processors = active.GetComponents<OnActiveItemUsedSynergyProcessor>();
                    if (processors == null) continue;
                    for (int p = 0; p < processors.Length; p++)
                    {
                        int index = CompanionHoverIndexOf(processors[p], companionHoverItemProcessorField, controller);
                        if (index >= 0)
                        {
                            creatorKind = 1;
                            creatorIndex = (byte)Mathf.Clamp(index, 0, 255);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the reflected field from the processor as a non-generic IList and returns the
        /// index of the entry that is the same object as the controller, by reference rather than
        /// by Equals. Returns -1 for null arguments, for a field value that is not an IList, or
        /// when there is no match.
        /// </summary>
        private static int CompanionHoverIndexOf(object processor, FieldInfo field, HoveringGunController controller)
        {
            if (processor == null || field == null || controller == null) return -1;
            IList list = field.GetValue(processor) as IList;
            if (list == null) return -1;
            for (int i = 0; i < list.Count; i++)
            {
                if (object.ReferenceEquals(list[i], controller)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Removed keys are cleared even when localReady is false, so ends queued while not ready
        /// are dropped and never sent later.
        /// </summary>
        private void SendCompanionChannel(float dt, bool localReady)
        {
            if (companionRemovedKeys.Count > 0)
            {
                if (localReady) SendCompanionEnds();
                // SendCompanionEnds writes at most 20 keys, so clearing here also discards any
                // keys past the twentieth.
                companionRemovedKeys.Clear();
            }
            if (!localReady) return;
            // Counts the timer down by the frame delta. On expiry it resets to the full interval,
            // not the interval plus the overshoot. For example, a timer at 0.03 with dt 0.05
            // reaches -0.02, sends, and restarts at CompanionStateInterval.
            companionStateTimer -= dt;
            if (companionStateTimer > 0f) return;
            companionStateTimer = CompanionStateInterval;
            SendCompanionState();
        }

        /// <summary>
        /// Sets entry.definition and definitionLength to the bytes a receiver needs to recreate the
        /// companion. It also sets definitionUnresolved, which makes SendCompanionState skip the
        /// entry entirely.
        /// </summary>
        private void PrepareCompanionDefinition(LocalCompanion entry)
        {
            // Kind 4 builds a 12-byte hover pose from the hovered gun's wire pickup id (gun
            // table), the sprite, the aim, the offset and the creator. A wire id of 0 or below, or
            // -1 when there is no map, marks the entry unresolved. An existing 12-byte buffer is
            // reused rather than reallocated.
            if (entry.kind == 4)
            {
                int hoverPickup = pickupWireMap != null ? pickupWireMap.ToWirePickupId(entry.hoverTargetGunId, true) : -1;
                entry.definitionUnresolved = hoverPickup <= 0;
                if (entry.definitionUnresolved)
                {
                    entry.definition = null;
                    entry.definitionLength = 0;
                    return;
                }
                if (entry.definition == null || entry.definition.Length != 12)
                    entry.definition = new byte[12];
                CompanionsWire.WriteHoverPose(entry.definition, hoverPickup, entry.hoverSpriteId,
                    entry.hoverAim, entry.hoverRelX, entry.hoverRelY,
                    entry.hoverCreatorIndex, entry.hoverCreatorKind);
                entry.definitionLength = 12;
                return;
            }
            // Orbitals need a positive wire pickup id for itemId and a variant, held in
            // entry.guid, that passes TryCompanionOrbitalVariantBytes. If either fails, the
            // orbital is not published at all.
            if (IsCompanionOrbital(entry.kind))
            {
                int pickupId = pickupWireMap != null
                    ? pickupWireMap.ToWirePickupId(entry.itemId, false)
                    : -1;
                int variantLength;
                if (pickupId <= 0 || !TryCompanionOrbitalVariantBytes(entry.guid, out variantLength))
                {
                    entry.definition = null;
                    entry.definitionLength = 0;
                    entry.definitionUnresolved = true;
                    return;
                }
                entry.definitionUnresolved = false;
                // Orbital definition: [0..3] wire pickup id, [4..] ASCII variant.
                byte[] definition = new byte[4 + variantLength];
                ProjectileWire.WriteUInt32(definition, 0, (uint)pickupId);
                for (int i = 0; i < variantLength; i++)
                    definition[4 + i] = (byte)entry.guid[i];
                entry.definition = definition;
                entry.definitionLength = definition.Length;
                return;
            }
            // All other kinds send the guid as raw bytes, at most 40 characters, keeping the low 8
            // bits of each char. An empty guid counts as resolved, so the entry is still
            // published, only without definition bytes.
            entry.definitionUnresolved = false;
            if (string.IsNullOrEmpty(entry.guid))
            {
                entry.definition = null;
                entry.definitionLength = 0;
                return;
            }
            int length = Math.Min(entry.guid.Length, 40);
            byte[] value = new byte[length];
            for (int i = 0; i < length; i++)
                value[i] = (byte)entry.guid[i];
            entry.definition = value;
            entry.definitionLength = length;
        }

        /// <summary>
        /// Accepts an empty variant (length 0) or one of up to 8 characters, all between space and
        /// tilde. A longer variant, or one with a control or non-ASCII character, returns false.
        /// </summary>
        private static bool TryCompanionOrbitalVariantBytes(string variant, out int length)
        {
            length = 0;
            if (string.IsNullOrEmpty(variant)) return true;
            if (variant.Length > 8)
                return false;
            for (int i = 0; i < variant.Length; i++)
            {
                char c = variant[i];
                if (c < ' ' || c > '~') return false;
            }
            length = variant.Length;
            return true;
        }

        /// <summary>
        /// Gathers at most 20 resolved live entries. companionEntryOverflow rises once per send
        /// rather than once per dropped entry, because the loop breaks on the first extra.
        /// </summary>
        private void SendCompanionState()
        {
            companionPublishable.Clear();
            for (int i = 0; i < companionLocalLive.Count; i++)
            {
                LocalCompanion entry = companionLocalLive[i];
                if (entry.definitionUnresolved) continue;
                if (companionPublishable.Count >= 20)
                {
                    companionEntryOverflow++;
                    break;
                }
                companionPublishable.Add(entry);
            }

            // sentMs is Environment.TickCount reinterpreted as uint, so it wraps instead of going
            // negative, and every packet of this send shares it. In a definition round every entry
            // carries its definition. Otherwise only hover entries and entries spawned within the
            // last 2 seconds do.
            float now = Time.unscaledTime;
            uint sentMs = unchecked((uint)Environment.TickCount);
            bool definitionRound = now >= companionNextDefinitionAt;
            // The do-while sends at least one packet even when nothing is publishable. That packet
            // is a 26-byte header with count 0.
            int start = 0;
            do
            {
                int count = 0;
                // A packet is a 26-byte header plus, per record, 18 fixed bytes and the definition
                // if included, capped at 1164 bytes. For example, records with a 40-byte guid take
                // 58 bytes each: 19 of them reach 1128 bytes, the 20th would make 1186, so it
                // moves to a second packet.
                int length = 26;
                while (start + count < companionPublishable.Count)
                {
                    LocalCompanion next = companionPublishable[start + count];
                    // This inclusion test must match the one in the write loop below, or the
                    // computed length would differ from the bytes actually written.
                    bool next_include = next.definitionLength > 0 && (next.kind == 4 ||
                        definitionRound || now - next.spawnedAt < 2f);
                    int next_record = 18 +
                        (next_include ? next.definitionLength : 0);
                    if (length + next_record > 1164) break;
                    length += next_record;
                    count++;
                }
                byte[] packet = new byte[length];
                // Layout: magic at 0, type 158 at 4, sender slot at 5 (the host writes 0), record
                // count at 6, revision at 7, sequence 8..11, floor 12..15, origin binding 16..19,
                // send time 22..25. Bytes 20 and 21 stay zero.
                ProjectileWire.WriteUInt32(packet, 0, Magic);
                packet[4] = 158;
                packet[5] = IsClient ? mySlot : (byte)0;
                packet[6] = (byte)count;
                packet[7] = WireRevision;
                // Every packet, including each split piece, takes the next value of
                // companionSequence, which ends packets share. Receivers therefore accept both
                // packet types in the order they were sent.
                ProjectileWire.WriteUInt32(packet, 8, ++companionSequence);
                ProjectileWire.WriteUInt32(packet, 12, unchecked((uint)(IsClient ? myFloor : hostFloorCounter)));
                ProjectileWire.WriteUInt32(packet, 16, LocalOriginBinding());
                ProjectileWire.WriteUInt32(packet, 22, sentMs);
                int cursor = 26;
                for (int i = 0; i < count; i++)
                {
                    LocalCompanion entry = companionPublishable[start + i];
                    bool include = entry.definitionLength > 0 && (entry.kind == 4 ||
                        definitionRound || now - entry.spawnedAt < 2f);
                    byte entryFlags = entry.flags;
                    // Bit 1 tells the receiver that definition bytes follow the fixed part. The
                    // other bits are passed through from entry.flags.
                    if (include) entryFlags |= 1;
                    cursor = CompanionsWire.WriteRecord(packet, cursor, entry.key, entryFlags,
                        entry.kind, entry.clip, entry.frame, entry.angle,
                        entry.definition, include ? entry.definitionLength : 0,
                        entry.position.x, entry.position.y);
                    companionEntriesSent++;
                }
                // A client sends only to manualPeer, while the host broadcasts to all peers.
                if (IsClient) SendWorldPacket(packet, manualPeer);
                else BroadcastWorldPacket(packet);
                companionStatesSent++;
                start += count;
            } while (start < companionPublishable.Count);
            // The next full definition round falls 2 seconds of unscaled time after this send, and
            // only after a round actually ran.
            if (definitionRound) companionNextDefinitionAt = now + 2f;
        }

        private void SendCompanionEnds()
        {
            // An ends packet is a 20-byte header (the state header without the send time) plus 4
            // bytes per key. For example, 3 keys give a 32-byte packet.
            int count = Math.Min(companionRemovedKeys.Count, 20);
            if (count <= 0) return;
            byte[] packet = new byte[20 + count * 4];
            ProjectileWire.WriteUInt32(packet, 0, Magic);
            packet[4] = 159;
            packet[5] = IsClient ? mySlot : (byte)0;
            packet[6] = (byte)count;
            packet[7] = WireRevision;
            ProjectileWire.WriteUInt32(packet, 8, ++companionSequence);
            ProjectileWire.WriteUInt32(packet, 12, unchecked((uint)(IsClient ? myFloor : hostFloorCounter)));
            ProjectileWire.WriteUInt32(packet, 16, LocalOriginBinding());
            for (int i = 0; i < count; i++)
                ProjectileWire.WriteUInt32(packet, 20 + i * 4, companionRemovedKeys[i]);
            if (IsClient) SendWorldPacket(packet, manualPeer);
            else BroadcastWorldPacket(packet);
            companionEndsSent++;
        }

        private void RelayCompanionPacket(byte[] packet, PeerHandle source, bool ending)
        {
            // Host side: only a known peer with an assigned slot is relayed. The packet must have
            // the right shape, carry that peer's own origin binding and match the host's current
            // floor.
            Peer peer; if (!peers.TryGetValue(source, out peer) || peer.assignedSlot <= 0) return;
            if (ending ? !CompanionsWire.IsEndsShape(packet, WireRevision)
                       : !CompanionsWire.IsStateShape(packet, WireRevision)) return;
            if (BitConverter.ToUInt32(packet, 16) != peer.originBinding ||
                BitConverter.ToInt32(packet, 12) != hostFloorCounter) return;
            // The copy leaves the caller's buffer untouched. Overwriting byte 5 with the peer's
            // assigned slot means a client can only speak for its own slot.
            byte[] relayed = (byte[])packet.Clone();
            relayed[5] = unchecked((byte)peer.assignedSlot);
            // The host applies the packet itself, then forwards the same copy to every other
            // slotted peer but not back to the source.
            if (ending) HandleCompanionEnds(relayed); else HandleCompanionState(relayed);
            companionRelayed++;
            foreach (Peer destination in peers.Values)
                if (!ReferenceEquals(destination, peer) && destination.assignedSlot > 0)
                    SendWorldPacket(relayed, destination.handle);
        }

        private void HandleCompanionState(byte[] data)
        {
            // Rejected shapes are counted. Packets carrying the local slot are ignored without
            // counting, because those are our own companions coming back.
            if (!CompanionsWire.IsStateShape(data, WireRevision)) { companionStateRejected++; return; }
            int slot = data[5];
            if (slot == mySlot) return;
            if (!TryAcceptCompanionPacket(data)) { companionStateRejected++; return; }
            int count = data[6];
            int cursor = 26;
            for (int i = 0; i < count; i++)
            {
                // Records are read in order, each read returning the next cursor. A malformed
                // record stops the loop, but earlier records are already applied and
                // companionStateReceived is not incremented.
                int key, defOffset, defLength, next; byte flags, kind; int clip, frame, angle;
                if (!CompanionsWire.TryReadRecord(data, cursor, out key, out flags, out kind, out clip, out frame, out angle, out defOffset, out defLength, out next))
                { companionStateRejected++; return; }
                cursor = next;
                ApplyCompanionRecord(slot, unchecked((uint)key), flags, kind, clip, frame, angle, data, defOffset, defLength);
            }
            companionStateReceived++;
        }

        private void HandleCompanionEnds(byte[] data)
        {
            if (!CompanionsWire.IsEndsShape(data, WireRevision)) { companionStateRejected++; return; }
            int slot = data[5];
            if (slot == mySlot) return;
            // Ends packets go through the same acceptance check, so they also advance the slot's
            // sequence cursor.
            if (!TryAcceptCompanionPacket(data)) { companionStateRejected++; return; }
            Dictionary<uint, CompanionProxy> proxies; CompanionProxy destroyed;
            if (companionProxies.TryGetValue(slot, out proxies))
            {
                int count = data[6];
                for (int i = 0; i < count; i++)
                {
                    // Keys are read as int and reinterpreted as uint to match the uint the sender
                    // wrote.
                    uint key = unchecked((uint)BitConverter.ToInt32(data, 20 + i * 4));
                    if (proxies.TryGetValue(key, out destroyed))
                        DestroyCompanionProxy(proxies, key, destroyed, "owner said gone");
                }
                // An emptied slot table is removed, and ApplyCompanionRecord creates it again when
                // needed.
                if (proxies.Count == 0) companionProxies.Remove(slot);
            }
            companionEndsReceived++;
        }

        private bool TryAcceptCompanionPacket(byte[] data)
        {
            int slot = data[5];
            // Requires a started session with a non-empty id and a nonzero epoch, a floor equal to
            // the local one, a known remote player in the slot, and a nonzero binding equal to
            // that player's binding.
            int floor = BitConverter.ToInt32(data, 12);
            uint binding = BitConverter.ToUInt32(data, 16);
            uint sequence = BitConverter.ToUInt32(data, 8);
            Peer owner; if (!sessionStarted || wireSessionId == Guid.Empty || sessionEpoch == 0u ||
                floor != (IsClient ? myFloor : hostFloorCounter) ||
                !remotePlayers.TryGetValue(slot, out owner) || owner == null ||
                binding == 0u || owner.originBinding != binding) return false;
            CompanionCursor cursor;
            bool current = companionCursors.TryGetValue(slot, out cursor) && ReferenceEquals(cursor.owner, owner) &&
                cursor.session == wireSessionId && cursor.epoch == sessionEpoch &&
                cursor.floor == floor && cursor.binding == binding;
            // Compares sequences as a signed difference so the uint can wrap. For example, a
            // cursor at 4294967295 and an incoming 2 differ by 3 and are accepted, while a
            // repeated or older value gives 0 or less and is dropped. When the cursor is not
            // current, any sequence is accepted and becomes the new baseline.
            if (current && unchecked((int)(sequence - cursor.sequence)) <= 0) return false;
            if (!current)
            {
                // A new origin binding/floor/session starts a new sequence
                // namespace. Never transfer identity across that seam.
                Dictionary<uint, CompanionProxy> stale;
                if (companionProxies.TryGetValue(slot, out stale))
                {
                    foreach (KeyValuePair<uint, CompanionProxy> proxy in stale) DestroyCompanionProxy(null, proxy.Key, proxy.Value, "origin namespace replaced");
                    companionProxies.Remove(slot);
                }
                cursor = new CompanionCursor { owner = owner, session = wireSessionId, epoch = sessionEpoch, floor = floor, binding = binding };
                companionCursors[slot] = cursor;
            }
            cursor.sequence = sequence;
            return true;
        }

        private bool CompanionCursorCurrent(int slot)
        {
            // Runs the same identity test as TryAcceptCompanionPacket, minus the sequence, against
            // the player's current binding and the local floor. It reports whether a slot's cursor
            // still belongs to the live namespace.
            CompanionCursor cursor; Peer owner; return sessionStarted && companionCursors.TryGetValue(slot, out cursor) && remotePlayers.TryGetValue(slot, out owner) &&
                ReferenceEquals(cursor.owner, owner) && cursor.session == wireSessionId && cursor.epoch == sessionEpoch &&
                cursor.binding == owner.originBinding && cursor.floor == (IsClient ? myFloor : hostFloorCounter);
        }

        private void ApplyCompanionRecord(int slot, uint key, byte flags, byte kind, int clip, int frame, int angle, byte[] data, int defOffset, int defLength)
        {
            // Records whose slot and key match babyDragunHost or babyDragunView are left alone
            // here.
            if ((babyDragunHost != null && babyDragunHost.ownerSlot == slot && babyDragunHost.companionKey == key) ||
                (babyDragunView != null && babyDragunView.ownerSlot == slot && babyDragunView.companionKey == key)) return;
            int itemId = 0;
            int hoverSpriteId = 0;
            float hoverAim = 0f;
            float hoverRelX = 0f;
            float hoverRelY = 0f;
            byte hoverCreatorIndex = 0;
            byte hoverCreatorKind = 0;
            string itemVariant = "";
            // A kind 4 record that fails to decode as a hover pose is dropped without counting a
            // rejection. An orbital without definition bit 1 keeps itemId 0 and an empty variant.
            if (kind == 4)
            {
                if (!CompanionsWire.HoverPose(
                    data, defOffset, defLength,
                    out itemId, out hoverSpriteId, out hoverAim, out hoverRelX, out hoverRelY,
                    out hoverCreatorIndex, out hoverCreatorKind)) return;
            }
            else if (IsCompanionOrbital(kind) && (flags & 1) != 0 &&
                !CompanionsWire.OrbitalDefinition(data, defOffset, defLength, out itemId, out itemVariant))
            {
                // Bad resource evidence never becomes an item/enemy guess.
                companionStateRejected++;
                return;
            }
            // itemId 0 means no item. Any nonzero wire id must map back to a local id, using the
            // gun table for kind 4, or the whole record is rejected.
            if (itemId != 0)
            {
                itemId = pickupWireMap != null
                    ? pickupWireMap.FromWirePickupId(itemId, kind == 4)
                    : -1;
                if (itemId < 0) { companionStateRejected++; return; }
            }
            Dictionary<uint, CompanionProxy> proxies;
            if (!companionProxies.TryGetValue(slot, out proxies)) { proxies = new Dictionary<uint, CompanionProxy>(); companionProxies[slot] = proxies; }
            CompanionProxy proxy;
            if (!proxies.TryGetValue(key, out proxy))
            {
                // A hostile peer cannot grow an unbounded identity table.
                if (proxies.Count >= 40)
                {
                    uint oldestKey = 0; CompanionProxy oldest = null;
                    foreach (KeyValuePair<uint, CompanionProxy> candidate in proxies)
                        if (oldest == null || candidate.Value.lastStateAt < oldest.lastStateAt) { oldestKey = candidate.Key; oldest = candidate.Value; }
                    DestroyCompanionProxy(proxies, oldestKey, oldest, "identity capacity");
                }
                proxy = new CompanionProxy { slot = slot, key = key, kind = kind }; proxies[key] = proxy;
            }
            else if (proxy.kind != kind)
            {
                // When a key comes back with a different kind, the object is torn down with a null
                // table, so the entry stays, and the proxy is reset in place.
                DestroyCompanionProxy(null, key, proxy, "identity changed");
                proxy.kind = kind;
                proxy.hasDefinition = false;
                proxy.guid = "";
                proxy.itemId = 0;
                proxy.variant = "";
                proxy.nextBuildAt = 0f;
                proxy.positionClock.Reset();
                proxy.positionHistory.Clear();
            }
            if (kind == 4)
            {
                ApplyCompanionHoverRecord(proxy, flags, itemId, hoverSpriteId, hoverAim, hoverRelX, hoverRelY, hoverCreatorIndex, hoverCreatorKind);
                return;
            }
            if ((flags & 1) != 0)
            {
                // Only kind 1 carries a guid, while orbitals carry itemId and variant. If any of
                // these differ from a definition already held, the existing object is destroyed so
                // it rebuilds from the new one.
                string definitionGuid = kind == 1 ? ReadAscii(data, defOffset, defLength) : "";
                // A retransmitted old definition must not rebuild a dead old
                // object after identity has moved to another concrete source.
                if (proxy.hasDefinition && (proxy.guid != definitionGuid || proxy.itemId != itemId || proxy.variant != itemVariant))
                    DestroyCompanionProxy(null, key, proxy, "definition changed");
                proxy.guid = definitionGuid;
                proxy.itemId = itemId;
                proxy.variant = itemVariant;
                proxy.hasDefinition = true;
            }
            // Position is read relative to defOffset, which is taken to sit just after the
            // record's 18-byte fixed part. The x value is at record offset 10 and the second
            // coordinate at 14, stored as the frame's y.
            float x = BitConverter.ToSingle(data, defOffset - 18 + 10);
            float z = BitConverter.ToSingle(data, defOffset - 18 + 14);
            // positionClock maps the sender's send time (bytes 22..25) to local time. The sample
            // is kept with the packet sequence (bytes 8..11), so all records in one packet share
            // both.
            proxy.latestPositionTime = proxy.positionClock.Observe(BitConverter.ToUInt32(data, 22), Time.unscaledTime);
            proxy.positionHistory.Add(proxy.latestPositionTime, BitConverter.ToUInt32(data, 8), new PlayoutFrame { x = x, y = z });
            // Until an object exists, pos snaps straight to the latest reported position.
            if (proxy.go == null) proxy.pos = new Vector2(x, z);
            Vector2 anchor;
            // A build is attempted at most once per second per proxy, only when a definition is
            // known and the owner has an anchor. A failed prefab resolution counts as pending and
            // retries after that second.
            if (proxy.go == null && proxy.hasDefinition && Time.unscaledTime >= proxy.nextBuildAt &&
                TryCompanionAnchor(slot, out anchor))
            {
                proxy.nextBuildAt = Time.unscaledTime + 1f;
                GameObject prefab;
                if (TryResolveCompanionPrefab(kind, proxy.guid, proxy.itemId, proxy.variant, out prefab))
                    BuildCompanionProxy(proxy, prefab);
                else companionDefinitionPending++;
            }
            // Clip, frame and orbital angle are kept as bytes. Orbitals also store the scaled
            // sample time with a pending flag.
            proxy.wireClip = unchecked((byte)clip); proxy.wireFrame = unchecked((byte)frame);
            if (IsCompanionOrbital(kind))
            {
                proxy.wireAngle = unchecked((byte)angle);
                proxy.orbitSampleTime = BraveTime.ScaledTimeSinceStartup;
                proxy.orbitSamplePending = true;
            }
            // Flag bits used: 1 definition present, 2 flip, 8 visible, 32 lute buff. Bit 16 is
            // read only for hover records.
            proxy.flip = (flags & 2) != 0;
            proxy.luteBuff = (flags & 32) != 0;
            bool visible = (flags & 8) != 0;
            if (proxy.visible != visible) SetCompanionProxyVisible(proxy, visible);
            // The clip index must fall inside proxy.clips. A new clip restarts at the sent frame.
            // On the same clip, the frame resyncs only when CompanionFrameDrift exceeds 2, so
            // small drift leaves local playback running.
            if (proxy.go != null && proxy.clips != null && clip >= 0 && clip < proxy.clips.Length)
            {
                tk2dSpriteAnimationClip requested = proxy.clips[clip];
                if (!ReferenceEquals(requested, proxy.clip))
                {
                    proxy.clip = requested; proxy.frame = frame; proxy.pingPongPosition = frame;
                    proxy.frameClock = 0.0f; proxy.appliedFrame = -1;
                }
                else if (frame != proxy.frame && CompanionFrameDrift(proxy.clip, proxy.frame, frame) > 2)
                { proxy.frame = frame; proxy.pingPongPosition = frame; proxy.frameClock = 0.0f; }
            }
            proxy.lastStateAt = Time.unscaledTime;
        }

        private void ApplyCompanionHoverRecord(
            CompanionProxy proxy,
            byte flags,
            int gunId,
            int spriteId,
            float aim,
            float relX,
            float relY,
            byte creatorIndex,
            byte creatorKind)
        {
            // The gun, sprite, creator index and creator kind form the identity. Aim, offset, flip
            // and visibility update every time without a rebuild. Visibility is assigned directly
            // here, and DriveCompanionHoverProxy applies it to the renderer.
            bool identityChanged = proxy.hoverGunId != gunId ||
                proxy.hoverSpriteId != spriteId ||
                proxy.hoverCreatorIndex != creatorIndex ||
                proxy.hoverCreatorKind != creatorKind;
            proxy.hoverGunId = gunId;
            proxy.hoverSpriteId = spriteId;
            proxy.hoverCreatorIndex = creatorIndex;
            proxy.hoverCreatorKind = creatorKind;
            proxy.hoverAim = aim;
            proxy.hoverRelX = relX;
            proxy.hoverRelY = relY;
            proxy.hoverFlipY = (flags & 16) != 0;
            proxy.visible = (flags & 8) != 0;
            // An identity change tears down the live object. The rebuild below runs only if
            // proxy.go is null, under the same one-second throttle.
            if (proxy.go != null && identityChanged)
            {
                DestroyCompanionProxy(null, proxy.key, proxy, "hover identity changed");
            }
            Vector2 root;
            // Unlike other kinds, a hover proxy is built only while it is visible.
            if (proxy.go == null && proxy.visible && Time.unscaledTime >= proxy.nextBuildAt &&
                TryCompanionHoverAnchor(proxy.slot, out root))
            {
                proxy.nextBuildAt = Time.unscaledTime + 1f;
                BuildCompanionHoverProxy(proxy);
            }
            proxy.lastStateAt = Time.unscaledTime;
        }

        private void BuildCompanionHoverProxy(CompanionProxy proxy)
        {
            Gun gun = null;
            // A lookup exception is swallowed and treated as a missing gun. The sprite id must
            // index into the gun's collection, or the miss is counted and the build retried after
            // one second.
            try { gun = PickupObjectDatabase.GetById(proxy.hoverGunId) as Gun; }
            catch (Exception) { }
            tk2dBaseSprite sourceSprite = gun != null ? gun.GetSprite() : null;
            tk2dSpriteCollectionData collection = sourceSprite != null ? sourceSprite.Collection : null;
            if (collection == null || collection.spriteDefinitions == null ||
                proxy.hoverSpriteId < 0 || proxy.hoverSpriteId >= collection.spriteDefinitions.Length)
            {
                companionHoverResourceMissing++;
                proxy.nextBuildAt = Time.unscaledTime + 1f;
                return;
            }
            GameObject go = null;
            // spawningDummy is raised while building and restored to its earlier value in finally,
            // on success or on exception.
            bool previousDummy = spawningDummy;
            spawningDummy = true;
            try
            {
                go = new GameObject("EtgmHoverGun_" + proxy.slot + "_" + proxy.key);
                tk2dSprite sprite = go.AddComponent<tk2dSprite>();
                sprite.SetSprite(collection, proxy.hoverSpriteId);
                sprite.PlaceAtLocalPositionByAnchor(
                    Vector3.zero, tk2dBaseSprite.Anchor.MiddleCenter);
                proxy.go = go;
                proxy.renderers = go.GetComponentsInChildren<Renderer>(true);
                proxy.sprite = sprite;
                // Hover proxies are static sprites with no clips, so the animation branch in
                // ApplyCompanionRecord skips them.
                proxy.clips = null;
                proxy.clip = null;
                proxy.appliedFrame = -1;
                if (sprite.renderer != null) sprite.renderer.enabled = proxy.visible;
            }
            catch (Exception exception)
            {
                if (go != null) UnityEngine.Object.Destroy(go);
                proxy.go = null;
                proxy.renderers = null;
                proxy.sprite = null;
                companionHoverResourceMissing++;
                proxy.nextBuildAt = Time.unscaledTime + 1f;
                LogBoth("COMPANION: hover proxy build failed gun=" + proxy.hoverGunId +
                    " sprite=" + proxy.hoverSpriteId + ": " + exception.Message);
                return;
            }
            finally { spawningDummy = previousDummy; }
            proxy.lastStateAt = Time.unscaledTime;
            companionHoverProxyCreated++;
            companionLastEvent = "hover rebuild slot=" + proxy.slot + " key=" + proxy.key +
                " gun=" + proxy.hoverGunId + " sprite=" + proxy.hoverSpriteId;
            LogCompanionProxy(proxy);
        }

        private bool TryCompanionHoverAnchor(int slot, out Vector2 root)
        {
            root = Vector2.zero;
            Peer peer;
            // An anchor needs a remote player with a position and an identity, heard from within 3
            // seconds, on the local floor, and with a ghost object. The root is that ghost's x and
            // y.
            if (!remotePlayers.TryGetValue(slot, out peer) || peer == null) return false;
            if (!peer.hasPos || !peer.hasIdentity) return false;
            if (Time.unscaledTime - peer.lastPacketTime > 3f) return false;
            if (peer.floor != (IsClient ? myFloor : hostFloorCounter)) return false;
            GameObject player;
            if (!ghosts.TryGetValue(slot, out player) || player == null) return false;
            Vector3 position = player.transform.position;
            root = new Vector2(position.x, position.y);
            return true;
        }

        private void DriveCompanionHoverProxy(CompanionProxy proxy, Vector2 root, float dt)
        {
            if (proxy.go == null) return;
            // Places the sprite at the root plus the sent offset, at z 0, and rotates it by the
            // aim in degrees around Z. UpdateZDepth runs after every move.
            Vector2 position = new Vector2(root.x + proxy.hoverRelX, root.y + proxy.hoverRelY);
            proxy.pos = position;
            proxy.go.transform.position = new Vector3(position.x, position.y, 0.0f);
            proxy.go.transform.rotation = Quaternion.Euler(0.0f, 0.0f, proxy.hoverAim);
            if (proxy.sprite != null)
            {
                if (proxy.sprite.FlipY != proxy.hoverFlipY) proxy.sprite.FlipY = proxy.hoverFlipY;
                if (proxy.sprite.renderer != null && proxy.sprite.renderer.enabled != proxy.visible)
                    proxy.sprite.renderer.enabled = proxy.visible;
                proxy.sprite.UpdateZDepth();
            }
        }

        // ---- Native source and variant parsing ----
        private static bool TryParseCompanionVariant(string variant, out bool itemOwned, out int processorIndex)
        {
            // Accepted forms: an empty variant means neither an item nor a processor; "i" means
            // item-owned; "p" followed by digits gives a processor index from 0 to 4096. For
            // example, "p12" gives 12 and "p007" gives 7, while "p", "x3" or "p4097" fail.
            itemOwned = false;
            processorIndex = -1;
            if (string.IsNullOrEmpty(variant)) return true;
            if (variant == "i") { itemOwned = true; return true; }
            if (variant.Length < 2 || variant[0] != 'p') return false;
            int value = 0;
            for (int i = 1; i < variant.Length; i++)
            {
                char c = variant[i];
                if (c < '0' || c > '9') return false;
                value = value * 10 + (c - '0');
                if (value > 4096) return false;
            }
            processorIndex = value;
            return true;
        }

        private static GameObject CompanionItemPrefab(PlayerOrbitalItem item, byte kind)
        {
            // Kind 3 takes UpgradeOrbitalPrefab, and every other kind takes the OrbitalPrefab's
            // gameObject.
            if (item == null) return null;
            if (kind == 3) return item.UpgradeOrbitalPrefab;
            return item.OrbitalPrefab != null ? item.OrbitalPrefab.gameObject : null;
        }

        private bool TryResolveCompanionPrefab(byte kind, string guid, int itemId, string variant, out GameObject prefab)
        {
            prefab = null;
            // The cache key is "actor:" plus the guid for kind 1, and
            // "orbital:kind:itemId:variant" otherwise. A cached prefab that Unity reports as null
            // falls through to a fresh lookup.
            string identity = kind == 1 ? "actor:" + guid :
                "orbital:" + kind + ":" + itemId + ":" + variant;
            if (companionPrefabs.TryGetValue(identity, out prefab) && prefab != null) return true;
            if (kind == 1)
            {
                if (string.IsNullOrEmpty(guid)) return false;
                AIActor actor = null;
                try { actor = EnemyDatabase.GetOrLoadByGuid(guid); }
                catch (Exception) { }
                if (actor != null) prefab = actor.gameObject;
            }
            else
            {
                bool itemOwned; int processorIndex;
                if (!TryParseCompanionVariant(variant, out itemOwned, out processorIndex))
                {
                    companionVariantRejected++; LogCompanionVariantRejected(identity); return false;
                }
                PlayerOrbitalItem item = null;
                // With an empty variant, the item's prefab is used if the id is an orbital item,
                // otherwise processor index -1. "i" uses only the item, and "pN" uses only
                // processor N without loading the item.
                if (variant.Length == 0 || itemOwned)
                {
                    try { item = PickupObjectDatabase.GetById(itemId) as PlayerOrbitalItem; }
                    catch (Exception) { }
                }
                if (itemOwned) prefab = CompanionItemPrefab(item, kind);
                else if (variant.Length == 0)
                    prefab = item != null ? CompanionItemPrefab(item, kind) : CompanionProcessorPrefab(itemId, -1);
                else prefab = CompanionProcessorPrefab(itemId, processorIndex);
            }
            if (prefab == null)
            {
                // Each unresolved identity is logged once, up to 40 distinct identities. After
                // that, failures are silent but still return false.
                if (companionPrefabMissing.Count < 40 && companionPrefabMissing.Add(identity))
                { companionPrefabUnresolved++; LogBoth("COMPANION: identity unresolved " + identity + " (no native prefab on this end; the entry stays invisible)"); }
                return false;
            }
            // The cache is held to 40 entries by clearing it completely when full, not by evicting
            // a single entry.
            if (companionPrefabs.Count >= 40) companionPrefabs.Clear();
            companionPrefabs[identity] = prefab;
            return true;
        }

        private void LogCompanionVariantRejected(string identity)
        {
            // Uses the same limit of one log per identity, up to 40 identities, for rejected
            // variants.
            if (companionVariantLogged.Count >= 40) return;
            if (!companionVariantLogged.Add(identity)) return;
            LogBoth("COMPANION: unknown creator variant " + identity + " (refused instead of silently picking another prefab)");
        }
    }
}
