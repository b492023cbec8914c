/*
 * Keeps rooms in step across a networked session and has two sides. The host marks which rooms any
 * living player occupies, wakes those rooms and their neighbours, and runs room entry, exit,
 * trigger-area, unseal and boss-intro logic on behalf of remote players. It also broadcasts
 * compact per-room state packets. Clients take those packets into a sequence-ordered cache and
 * keep per-room witnesses of enemy births and terminals, so a room is declared cleared only once
 * the host's state and the locally seen enemy lifecycle agree. Many scratch collections are shared
 * fields, cleared before each use and reused across calls.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs each host tick in a fixed order: collect occupied rooms, publish newly explored
        /// ones, wake rooms, fire exits for rooms remote players left, fire entries for rooms they
        /// reached, then prune per-slot tracking. Exits run before entries, and observedPlayerRooms
        /// is overwritten only after the exit pass has compared against it.
        /// </summary>
        private void ObserveNetworkRooms()
        {
            GameManager g = GameManager.Instance;
            occupiedNetworkRooms.Clear(); awakeNetworkRooms.Clear();
            // The local CurrentRoom is used only to keep its own neighbourhood awake; the
            // footprint-resolved room counts as occupied only while the local player is a living
            // occupant.
            RoomHandler localRoom = g.PrimaryPlayer.CurrentRoom;
            RoomHandler localTruthRoom = IsLivingLocalRoomOccupant(g.PrimaryPlayer)
                ? ResolveFootprintRoom(SampleRoomFootprint(g.PrimaryPlayer), localRoom)
                : null;
            if (localTruthRoom != null) gunSoulVisitedRooms.Add(localTruthRoom);
            if (localTruthRoom != null) occupiedNetworkRooms.Add(localTruthRoom);
            Dictionary<int, RoomHandler> remoteRooms = scratchCurrentRooms;
            remoteRooms.Clear();
            // Remote slots whose room cannot be resolved this tick are left out of remoteRooms, so
            // the pruning at the end drops their activation record.
            foreach(KeyValuePair<int, Peer> pair in remotePlayers)
            {
                RoomHandler remoteRoom = ResolveRemoteRoom(pair.Value);
                if (remoteRoom == null) continue;
                gunSoulVisitedRooms.Add(remoteRoom); remoteRooms[pair.Key] = remoteRoom; occupiedNetworkRooms.Add(remoteRoom);
            }
            foreach(RoomHandler room in occupiedNetworkRooms)
            {
                // ghostExploredRooms.Add returns true only the first time, so each non-secret room
                // is published once from here; PublishNetworkRoom also filters out unchanged
                // signatures.
                if(!IsPermanentSecretRoom(room) && ghostExploredRooms.Add(room)) PublishNetworkRoom(room);
                awakeNetworkRooms.Add(room);
                foreach(RoomHandler adjacent in room.connectedRooms) awakeNetworkRooms.Add(adjacent);
            }
            if (localRoom != null)
            {
                awakeNetworkRooms.Add(localRoom);
                foreach (RoomHandler adjacent in localRoom.connectedRooms) awakeNetworkRooms.Add(adjacent);
            }
            // Every occupied room and every room connected to one is activated. The local room's
            // neighbourhood is included even when the local player is not a living occupant.
            foreach(RoomHandler room in awakeNetworkRooms) room.SetRoomActive(true);
            enemyScopeRosterObserved = true;
            scratchRoomList.Clear();
            foreach(RoomHandler old in observedPlayerRooms.Values)
            {
                // A room that was observed under a remote slot last tick and is now occupied by
                // nobody gets exactly one exit, even if several slots had left it.
                if(!occupiedNetworkRooms.Contains(old) && !scratchRoomList.Contains(old)) scratchRoomList.Add(old);
            }
            if(scratchRoomList.Count > 0)
            {
                // The exit handler is invoked reflectively with the local player as argument,
                // while remoteRoomEntryDepth is raised. The finally keeps the depth counter
                // balanced if an invocation throws.
                remoteRoomEntryDepth++;
                try { for(int i=0;i<scratchRoomList.Count;i++) NativeRoomExited.Invoke(scratchRoomList[i], new object[] { g.PrimaryPlayer }); }
                finally { remoteRoomEntryDepth--; }
            }
            HashSet<RoomHandler> seen = scratchEnteredRooms; seen.Clear();
            foreach(KeyValuePair<int, RoomHandler> pair in remoteRooms)
            {
                RoomHandler previous;
                // A slot counts as changed when it had no activated room yet or its activated room
                // differs from the one resolved now.
                bool changed = !activatedPlayerRooms.TryGetValue(pair.Key, out previous) || previous != pair.Value;
                PlayerVitals vit;
                // A slot with no vitals record, or with bit 0 of its vitals flags set, is treated
                // as not living.
                bool living = playerVitals.TryGetValue(pair.Key, out vit) && (vit.flags & 1) == 0;
                if(!living) roomEntryNotLiving++; else if(pair.Value == localTruthRoom) roomEntryLocalRoom++;
                // An entry fires only for a living slot whose room changed, is not the local
                // player's occupied room and is not held by boss assembly. seen.Add allows one
                // entry per room per tick, so two slots reaching the same room fire it once.
                if(changed && living && pair.Value != localTruthRoom && !BossAssemblyHolding(pair.Value) && seen.Add(pair.Value))
                {
                    InvokeRemoteRoomEntered(pair.Value, g.PrimaryPlayer);
                    remoteRoomEntries++;
                    LogBoth("Remote slot " + pair.Key + " entered " + pair.Value.GetRoomName());
                }
                else if (remoteRoomEntries == 0L && Time.unscaledTime - roomEntryDiagAt > 2f)
                {
                    roomEntryDiagAt = Time.unscaledTime;
                    LogBoth("room entry diag: slot=" + pair.Key + " changed=" + changed + " living=" + living + " local=" + (pair.Value == localTruthRoom) + " boss=" + BossAssemblyHolding(pair.Value) + " seen=" + seen.Contains(pair.Value) + " tracked=" + activatedPlayerRooms.Count +
                        " probe[noPos=" + roomProbeNoPosition + " floor=" + roomProbeFloorMismatch + " stale=" + roomProbeStale + " cell=" + roomProbeCellInvalid + "] notLiving=" + roomEntryNotLiving + " localRoom=" + roomEntryLocalRoom + " entries=" + remoteRoomEntries);
                }
                // The activated room is recorded only when the slot is living and not held. A held
                // or dead slot therefore still reads as changed next tick, and the entry is
                // retried then.
                if(living && !BossAssemblyHolding(pair.Value))
                {
                    activatedPlayerRooms[pair.Key] = pair.Value;
                    TickRemoteRoomEvents(pair.Key, pair.Value);
                    ActivateRemoteBossZone(pair.Key, pair.Value);
                }
            }
            observedPlayerRooms.Clear(); foreach(KeyValuePair<int, RoomHandler> pair in remoteRooms) observedPlayerRooms[pair.Key] = pair.Value;
            // Slot keys are copied to a scratch list first, because removing from
            // activatedPlayerRooms while enumerating its keys would throw.
            scratchRoomSlots.Clear(); foreach(int slot in activatedPlayerRooms.Keys) scratchRoomSlots.Add(slot);
            for(int i=0;i<scratchRoomSlots.Count;i++) if(!remoteRooms.ContainsKey(scratchRoomSlots[i])) activatedPlayerRooms.Remove(scratchRoomSlots[i]);
            ReplayDeferredRoomEngagement();
        }
        /// <summary>
        /// Stands in for the remote player's physical presence in a room: fires trigger areas under
        /// the player's body and unseals the room once its clear conditions hold.
        /// </summary>
        private void TickRemoteRoomEvents(int slot, RoomHandler room)
        {
            PlayerController local = GameManager.Instance.PrimaryPlayer;
            if(room == local.CurrentRoom && IsLivingLocalRoomOccupant(local)) return; // the local room observes that player
            // The trigger areas come from a field read reflectively; when that read yields null,
            // or the slot has no body, only the enemy-list and unseal steps run.
            SpeculativeRigidbody body; List<RoomEventTriggerArea> triggerAreas = (List<RoomEventTriggerArea>)NativeRoomTriggerAreas.GetValue(room);
            IntVector2 cell;
            if(remoteTargetBodies.TryGetValue(slot, out body) && body != null && triggerAreas != null)
            {
                // The body centre is rounded to the nearest cell; for example a centre at (10.6,
                // 4.4) tests cell (11, 4) against each area's triggerCells.
                cell = body.UnitCenter.ToIntVector2(VectorConversions.Round);
                for(int i=0;i<triggerAreas.Count;i++) if (triggerAreas[i].triggerCells.Contains(cell)) for(int e=0;e<triggerAreas[i].events.Count;e++)
                { if (triggerAreas[i].events[e] is ArtfulDodgerCameraManipulator) continue; triggerAreas[i].events[e].Trigger(i); }
            }
            List<AIActor> enemies = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
            if (enemies != null)
            {
                // Walking backwards lets RemoveAt drop null entries from the returned enemy list
                // without skipping the element that shifts into the removed slot.
                for (int i = enemies.Count - 1; i >= 0; i--)
                {
                    if (enemies[i] == null) enemies.RemoveAt(i);
                }
            }
            // A room with no stored door revision reads 0. Bit 0 of the revision lets the unseal
            // check run even when the room is not currently sealed.
            byte doorRevision; remoteEntryDoorRevisions.TryGetValue(room, out doorRevision);
            if(room.IsSealed || (doorRevision & 1) != 0)
            {
                // The room is unsealed only when no NPC seal-all is in force, no room-clear
                // enemies are active, the timed-wave value read reflectively is zero or less, and
                // the room is procedural or its prototype unseals on clear.
                if (room.npcSealState != RoomHandler.NPCSealState.SealAll && !room.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear)
                    && (int)NativeTimedWaves.GetValue(room) <= 0
                    && (room.area.IsProceduralRoom || room.area.runtimePrototypeData.DoesUnsealOnClear()))
                { MarkFrameEvent("room-clear " + RoomName(room)); room.UnsealRoom(); }
            }
        }
        /// <summary>
        /// Starts boss intros that a remote player would set off. It handles both trigger zones the
        /// remote body stands in and intros in boss rooms that need no zone.
        /// </summary>
        private void ActivateRemoteBossZone(int slot, RoomHandler room)
        {
            // No intro starts while pausing is prevented, while boss assembly holds the room, or
            // while an intro for the room is still pending.
            if(room == null || GameManager.Instance.PreventPausing || BossAssemblyHolding(room) || IsBossIntroPending(room)) return;
            SpeculativeRigidbody body;
            if(!remoteTargetBodies.TryGetValue(slot, out body) || body == null) return;
            Vector2 position = body.UnitCenter;
            if(room.bossTriggerZones != null) foreach(BossTriggerZone zone in room.bossTriggerZones)
            {
                if(zone == null || zone.HasTriggered || zone.specRigidbody == null) continue;
                Vector2 lower = zone.specRigidbody.UnitBottomLeft, upper = zone.specRigidbody.UnitTopRight;
                // The zone test is inclusive on all four edges of the zone body's bounds; a point
                // exactly on the top-right corner still counts as inside.
                if(position.x < lower.x || position.x > upper.x || position.y < lower.y || position.y > upper.y) continue;
                    foreach(EnemyState eState in enemyStates.Values)
                    {
                        AIActor enemy = eState.actor;
                        if(enemy == null || enemy.ParentRoom != room) continue;
                        GenericIntroDoer doer = enemy.GetComponent<GenericIntroDoer>();
                        // Only intro doers whose trigger type is a boss trigger zone are started
                        // from a zone; other doers in the room are skipped.
                        if(doer == null || doer.triggerType != GenericIntroDoer.TriggerType.BossTriggerZone) continue;
                        ObjectVisibilityManager boss = doer.GetComponent<ObjectVisibilityManager>(); if(boss != null) boss.ChangeToVisibility(RoomHandler.VisibilityStatus.CURRENT, true);
                        // The enemy's instance id is recorded before the intro starts, so the
                        // boss-room pass below skips it in later calls.
                        remoteRoomEntryDepth++; hostTriggeredBossIntros.Add(enemy.GetInstanceID());
                        try
                        {
                            PlayerController targetPlayer = GameManager.Instance.PrimaryPlayer;
                            // The walk-in is skipped when the local player is missing, in a
                            // different room or downed. The sequence is still aimed at the local
                            // player.
                            if(targetPlayer == null || targetPlayer.CurrentRoom != room || localDowned) doer.SkipWalkIn();
                            doer.TriggerSequence(targetPlayer);
                            zone.HasTriggered = true;
                            // Only the first matching doer per zone is started. The break leaves
                            // the enemy loop, and the finally still lowers the depth counter.
                            break;
                        }
                        finally { remoteRoomEntryDepth--; }
                    }
                }
            // In boss-category rooms, intros are also started without any zone for helicopter
            // intros, and for the listed downed-cutscene doers but only while the local player is
            // downed.
            if(room.area != null && room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS)
            {
                foreach(EnemyState eState in enemyStates.Values)
                {
                    AIActor enemy = eState.actor;
                    if(enemy == null || enemy.ParentRoom != room || enemy.IsGone || enemy.healthHaver == null || enemy.healthHaver.IsDead) continue;
                    GenericIntroDoer doer = enemy.GetComponent<GenericIntroDoer>();
                    if(doer == null) continue;
                    // If either reflected field is unavailable, its condition counts as false and
                    // does not by itself block the start.
                    bool introVisible = GenericIntroIsRunningField != null && (bool)GenericIntroIsRunningField.GetValue(doer);
                    bool introWaitingForTrigger = GenericIntroWalkInField != null && (bool)GenericIntroWalkInField.GetValue(doer);
                    bool alreadyFinished = enemy.GetComponent<SpecificIntroDoer>() != null && enemy.GetComponent<SpecificIntroDoer>().IsIntroFinished;
                    if(introVisible || introWaitingForTrigger || alreadyFinished || hostTriggeredBossIntros.Contains(enemy.GetInstanceID())) continue;
                    bool airCutscene = enemy.GetComponent<HelicopterIntroDoer>() != null;
                    bool downedCutscene = enemy.GetComponent<MetalGearRatIntroDoer>() != null || enemy.GetComponent<MegalichIntroDoer>() != null || enemy.GetComponent<InfinilichIntroDoer>() != null || enemy.GetComponent<AdvancedDraGunIntroDoer>() != null;
                    if(!airCutscene && !(downedCutscene && localDowned)) continue;
                    ObjectVisibilityManager boss = doer.GetComponent<ObjectVisibilityManager>(); if(boss != null) boss.ChangeToVisibility(RoomHandler.VisibilityStatus.CURRENT, true);
                    remoteRoomEntryDepth++; hostTriggeredBossIntros.Add(enemy.GetInstanceID());
                    try
                    {
                        PlayerController targetPlayer = GameManager.Instance.PrimaryPlayer;
                        if(targetPlayer == null || targetPlayer.CurrentRoom != room || localDowned) doer.SkipWalkIn();
                        doer.TriggerSequence(targetPlayer);
                        // At most one boss-room intro starts per call.
                        break;
                    }
                    finally { remoteRoomEntryDepth--; }
                }
            }
        }
        /// <summary>
        /// The host's enemy room-clear count, read from the live enemy list: only enemies
        /// that are present, not gone and not dead are counted.
        /// </summary>
        private static int LiveRoomClearEnemies(RoomHandler room)
        {
            List<AIActor> enemies = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear);
            if (enemies == null) return 0;
            int live = 0;
            for (int i = 0; i < enemies.Count; i++)
            {
                AIActor enemy = enemies[i];
                // Null entries are skipped here instead of being removed, so the room's own list
                // is left as returned.
                if (enemy == null || enemy.IsGone || enemy.healthHaver == null || enemy.healthHaver.IsDead) continue;
                live++;
            }
            return live;
        }

        /// <summary>
        /// Host-authored room observation for clients. Layout says room identity; enemy
        /// presence says sealing; cleared state says interior and connector doors may open.
        /// Unknown rooms remain passive geometry, so joining bandwidth stays bounded.
        /// </summary>
        private byte[] BuildRoomStatePacket(List<RoomHandler> rooms, int start, int count,
            uint sequence, bool reuseBuffer = false)
        {
            // Layout: a 12-byte header holding the magic at 0, a type byte, a zero byte, the
            // record count at byte 6, the wire revision at byte 7 and the sequence at 8; then 8
            // bytes per room. Three rooms give 12 + 24 = 36 bytes.
            int size = 12 + count * 8;
            byte[] packet;
            // A cached buffer keyed by size is reused only when asked for. A fresh array is
            // allocated instead while hosting with the reset world started in a phase before Play,
            // and a reused buffer is overwritten by the next build of the same size.
            if (!reuseBuffer || (!IsClient && gunSoulReset != null && gunSoulReset.worldStarted && gunSoulReset.frame.phase < LobbyPhase.Play))
                packet = new byte[size];
            else if (!roomStateSendBuffers.TryGetValue(size, out packet))
                roomStateSendBuffers[size] = packet = new byte[size];
            ProjectileWire.WriteUInt32(packet, 0, Magic);
            packet[4] = 116; packet[5] = 0; packet[6] = (byte)count;
            packet[7] = WireRevision; ProjectileWire.WriteUInt32(packet, 8, sequence);
            for(int i=0;i<count;i++)
            {
                RoomHandler room = rooms[start + i];
                int at = 12 + i * 8;
                // Room records hold x and y (2 bytes each), a flag byte, the door revision byte
                // and a 2-byte enemy count.
                ProjectileWire.WriteUInt16(packet, at, (ushort)room.area.basePosition.x);
                ProjectileWire.WriteUInt16(packet, at + 2, (ushort)room.area.basePosition.y);
                // Flag bits: 1 sealed, 2 not obscured, 4 any active enemy, 16 ghost-explored, 32
                // revealed on the map, plus whatever BossWallRoomFlag contributes. The receiver
                // rejects any bit above 32.
                packet[at + 4] = (byte)((room.IsSealed ? 1 : 0) | (room.visibility != RoomHandler.VisibilityStatus.OBSCURED ? 2 : 0) |
                    (room.HasActiveEnemies(RoomHandler.ActiveEnemyType.All) ? 4 : 0) |
                    (room.RevealedOnMap ? 32 : 0) | BossWallRoomFlag(room) |
                    (ghostExploredRooms.Contains(room) ? 16 : 0));
                byte doorRevision; remoteEntryDoorRevisions.TryGetValue(room, out doorRevision);
                packet[at + 5] = doorRevision;
                // The native count is checked first; only a non-zero count triggers the
                // slower live scan. Only zero matters to clients, so the value is capped.
                int opaque = Math.Min(TrapOwnerFamily, room.GetActiveEnemiesCount(RoomHandler.ActiveEnemyType.RoomClear));
                if (opaque > 0) opaque = Math.Min(TrapOwnerFamily, LiveRoomClearEnemies(room));
                ProjectileWire.WriteUInt16(packet, at + 6, (ushort)opaque);
            }
            return packet;
        }

        /// <summary>
        /// Broadcasts one room's state from the host, but only while hosting a started session that
        /// may create enemy dummies, and only when the room's state differs from the last one sent.
        /// </summary>
        private void PublishNetworkRoom(RoomHandler room)
        {
            if(IsClient || !hosting || !sessionStarted || room == null || !CanCreateEnemyDummies()) return;
            // The packet is built with the next sequence number; roomStateSequence is advanced
            // only if the packet is actually sent, so a suppressed duplicate uses no sequence
            // number.
            byte[] packet = BuildRoomStatePacket(new List<RoomHandler>{room}, 0, 1, roomStateSequence + 1, true);
            int key = NetworkRoomKey(room.area.basePosition);
            // Bytes 16–19 are the single record's flags, door revision and enemy count. Position
            // is covered by the key, so a room re-sent with the same flag byte, revision and count
            // is suppressed.
            int signature = BitConverter.ToInt32(packet, 16); int previous;
            if(publishedRoomSignatures.TryGetValue(key, out previous) && previous == signature) return;
            publishedRoomSignatures[key] = signature; roomStateSequence++; BroadcastWorldPacket(packet);
        }

        /// <summary>
        /// Decodes a room-state packet. A host only applies minimap reveals from it; a client
        /// merges it into networkRooms, keeping the newest record per room.
        /// </summary>
        private void HandleRoomState(byte[] packet)
        {
            if(packet == null || packet.Length < 12) return;
            // Sequence 0 is never valid; it is the value that sequence comparisons elsewhere treat
            // as "none yet".
            uint sequence = BitConverter.ToUInt32(packet, 8); if(sequence == 0) return;
            Dictionary<int, NetworkRoom> incoming = roomStateIncoming;
            incoming.Clear();
            int count = packet[6];
            // A packet shorter than its declared count needs is dropped before anything is read;
            // for count 2 at least 28 bytes are required.
            if(packet.Length < 12 + count * 8) return;
            for(int i=0;i<count;i++)
            {
                int at = 12 + i * 8;
                NetworkRoom room = new NetworkRoom();
                // Coordinates are read back as signed 16-bit values, so any origin read as
                // negative fails the validation below.
                room.origin = new IntVector2((int)BitConverter.ToInt16(packet,at), (int)BitConverter.ToInt16(packet,at+2));
                room.flags = packet[at+4]; room.remoteDoorRevision = packet[at + 5]; room.enemies = BitConverter.ToUInt16(packet,at+6); room.sequence = sequence;
                int key = NetworkRoomKey(room.origin);
                // Strict malformed-state rejection: a corrupt datagram must not partially mutate
                // the cache, so reject (and clear the scratch) without touching networkRooms.
                if (room.origin.x < 0 || room.origin.y < 0 || (room.flags & ~63) != 0 || incoming.ContainsKey(key)) { incoming.Clear(); return; }
                incoming[key] = room;
            }
            if(!IsClient) {
                NetworkRoom host;
                // On the host, only bit 32 is used: each dungeon room the sender reports as
                // revealed, and not yet revealed locally, is revealed on the minimap. A failure is
                // logged and the other rooms still proceed.
                if(Minimap.Instance != null)
                    foreach(RoomHandler room in GameManager.Instance.Dungeon.data.rooms)
                        if(incoming.TryGetValue(NetworkRoomKey(room.area.basePosition), out host) && (host.flags & 32) != 0 && !room.RevealedOnMap)
                            try { Minimap.Instance.RevealMinimapRoom(room, true, true, false); }
                            catch (Exception e) { LogBoth("Host remote minimap reveal failed: " + e.Message); }
                incoming.Clear();
                return;
            }
            // Sequences are compared as the signed difference, so ordering holds across
            // wraparound: 2 minus 0xFFFFFFFE is 4, so 2 is newer.
            if(latestClientRoomSequence == 0u || unchecked((int)(sequence - latestClientRoomSequence)) > 0) latestClientRoomSequence = sequence;
            foreach(KeyValuePair<int, NetworkRoom> pair in incoming)
            { NetworkRoom previous; if(!networkRooms.TryGetValue(pair.Key, out previous) || unchecked((int)(sequence - previous.sequence)) > 0) { networkRooms[pair.Key] = pair.Value;
                    // Every arrival is a potential real→0 edge, including the arrival into a room the
                    // client has not yet rendered, so populated states are witnessed independently
                    // of local sight.
                    if(pair.Value.enemies > 0) GetClientRoomClearWitness(pair.Key).seenEnemyCount = true;
                } }
            incoming.Clear();
        }

        /// <summary>
        /// Returns the room's witness, creating and storing an empty one on first use; callers can
        /// rely on it being present afterwards.
        /// </summary>
        private ClientRoomClearWitness GetClientRoomClearWitness(int key)
        {
            ClientRoomClearWitness witness;
            if(!clientRoomClearWitnesses.TryGetValue(key, out witness))
            {
                witness = new ClientRoomClearWitness();
                clientRoomClearWitnesses.Add(key, witness);
            }
            return witness;
        }

        /// <summary>
        /// Binds a client-side room-clear enemy to the witness of the room it was born in. Harmless
        /// enemies, ones ignored for room clear, and ids already bound are dropped.
        /// </summary>
        private void NoteClientRoomClearBirth(int id, AIActor actor, Vector3 position)
        {
            if(!IsClient || !sessionStarted || actor == null || actor.IgnoreForRoomClear || actor.IsHarmlessEnemy) return;
            if (clientRoomClearEnemyRooms.ContainsKey(id)) return;
            ClientRoomClearBirthStamp stamp;
            // A birth stamped earlier and left pending is reused, so its original room sequence
            // and cycle survive. Otherwise the stamp is taken now.
            if (!pendingClientRoomClearBirths.TryGetValue(id, out stamp)) stamp = CaptureClientRoomClearBirth(position);
            ClientRoomClearWitness witness = ResolveClientRoomClearBirth(ref stamp, position);
            // When no witness resolves, the id stays unbound; a pending stamp, if there is one, is
            // kept.
            if (witness == null) return;
            pendingClientRoomClearBirths.Remove(id);
            // The binding stores the witness cycle at birth; a terminal arriving after the room
            // has been cleared and reset is then ignored by NoteClientRoomClearTerminal.
            clientRoomClearEnemyRooms.Add(id, new KeyValuePair<int, uint>(stamp.roomKey, witness.cycle));
            witness.live++;
            AdvanceRoomClearBirthSequence(witness, stamp.roomBirthSeq);
        }

        /// <summary>
        /// Closes a bound enemy's lifecycle. A silent terminal lowers the live count but does not
        /// count as a witnessed terminal.
        /// </summary>
        private void NoteClientRoomClearTerminal(int id, bool silent)
        {
            pendingClientRoomClearBirths.Remove(id);
            KeyValuePair<int, uint> ownership;
            if(!clientRoomClearEnemyRooms.TryGetValue(id, out ownership)) return;
            clientRoomClearEnemyRooms.Remove(id);
            // Binding always goes through GetClientRoomClearWitness, so a bound id's witness is
            // present for this indexer.
            ClientRoomClearWitness witness = clientRoomClearWitnesses[ownership.Key];
            if(ownership.Value != witness.cycle) return;
            witness.live--;
            if(!silent) witness.sawTerminal = true;
        }

        /// <summary>
        /// Reads three little-endian floats at the offset. Only x and y must be finite for success;
        /// z is not checked.
        /// </summary>
        private static bool TryReadRoomClearSpawnPosition(byte[] data, int offset, out Vector3 position)
        {
            position = Vector3.zero;
            if (data.Length < offset + 12) return false;
            position = new Vector3(BitConverter.ToSingle(data, offset), BitConverter.ToSingle(data,
                offset + 4), BitConverter.ToSingle(data, offset + 8));
            return IsFinite(position.x) && IsFinite(position.y);
        }

        /// <summary>
        /// Records the room sequence and clear cycle at the moment of birth. While a level is
        /// loading, generating or following, or with no dungeon data, the stamp keeps the latest
        /// packet sequence and no room.
        /// </summary>
        private ClientRoomClearBirthStamp CaptureClientRoomClearBirth(Vector3 position)
        {
            ClientRoomClearBirthStamp stamp = new ClientRoomClearBirthStamp { roomBirthSeq = latestClientRoomSequence, cycle = clientRoomClearCycle };
            GameManager g = GameManager.Instance;
            if (g == null || g.IsLoadingLevel || Dungeon.IsGenerating || g.IsFoyer || pendingStartSeen || followLoadTimer >= 0f || g.Dungeon == null || g.Dungeon.data == null)
                return stamp;
            RoomHandler room = position.GetAbsoluteRoom();
            if (room == null) return stamp;
            stamp.hasRoom = true;
            stamp.roomKey = NetworkRoomKey(room.area.basePosition);
            NetworkRoom known;
            // Once a room is known, its own cached sequence replaces the latest global one, or 0
            // when the client has never received that room.
            stamp.roomBirthSeq = (uint)(networkRooms.TryGetValue(stamp.roomKey, out known) ? known.sequence : 0);
            return stamp;
        }

        /// <summary>
        /// Decides which witness a birth or terminal belongs to, filling in the room key through
        /// ref when the stamp had none. A null result means the room is unknown or the stamp is
        /// stale.
        /// </summary>
        private ClientRoomClearWitness ResolveClientRoomClearBirth(ref ClientRoomClearBirthStamp stamp, Vector3 position)
        {
            if (!stamp.hasRoom)
            {
                // A birth stamped before the room could be identified binds to the room
                // at its position now, if there is one.
                RoomHandler room = position.GetAbsoluteRoom();
                if (room == null) return null;
                stamp.roomKey = NetworkRoomKey(room.area.basePosition);
            }
            ClientRoomClearWitness witness = GetClientRoomClearWitness(stamp.roomKey);
            // A stamp from before the latest cleared-room reset is stale; accepting it would
            // re-arm the room being retired. A stamp belonging to the CURRENT cycle
            // (roomBirthSeq not before lastClearSequence) keeps the normal adoption path below.
            if (unchecked((int)(witness.cycle - stamp.cycle)) > 0 &&
                (stamp.roomBirthSeq == 0 || unchecked((int)(stamp.roomBirthSeq - witness.lastClearSequence)) < 0)) return null;
            return witness;
        }

        private void QueuePendingClientRoomClearTerminal(int id, byte[] data, string guid)
        {
            // Pending terminals are only meaningful inside the session window.
            if (!sessionStarted) return;
            // An id already bound to a room takes its terminal through the live path.
            if (clientRoomClearEnemyRooms.ContainsKey(id)) return;
            // The 512 cap only bounds pathological packet floods; at-cap means drop, never displace.
            if (pendingClientRoomClearTerminals.Count >= 512) return;

            Vector3 position;
            // The spawn position starts 9 bytes in plus the value held in byte 8. An optional byte
            // after the 12 position bytes carries the host's real-body bit.
            int positionOffset = 9 + data[8];
            if (!TryReadRoomClearSpawnPosition(data, positionOffset, out position)) return;
            // With no pending birth the stamp stays default: no room, sequence 0 and cycle 0.
            ClientRoomClearBirthStamp birth; pendingClientRoomClearBirths.TryGetValue(id, out birth);
            PendingClientRoomClearTerminal terminal = new PendingClientRoomClearTerminal
            {
                stamp = birth,
                guid = guid,
                position = position,
                hostRealBody = data.Length > positionOffset + 12 && (data[positionOffset + 12] & 1) != 0
            };
            // An equal terminal already queued is not queued again.
            if (pendingClientRoomClearKeys.Add(terminal)) pendingClientRoomClearTerminals.Enqueue(terminal);
        }

        /// <summary>
        /// Applies queued terminals in FIFO order, at most 16 per call.
        /// </summary>
        private void DrainPendingClientRoomClearTerminals()
        {
            roomClearTerminalRoomsScratch.Clear();
            int boundedPasses = 16;
            while (pendingClientRoomClearTerminals.Count != 0 && boundedPasses-- > 0)
            {
                PendingClientRoomClearTerminal terminal = pendingClientRoomClearTerminals.Peek();
                ClientRoomClearBirthStamp stamp = terminal.stamp;
                if (!stamp.hasRoom)
                {
                    RoomHandler room = terminal.position.GetAbsoluteRoom();
                    if (room != null) stamp.roomKey = NetworkRoomKey(room.area.basePosition);
                }
                uint drainedBirthCycle;
                // Draining stops when a room already drained in this call shows up again with a
                // different birth sequence. That terminal stays at the head of the queue until the
                // next call, so one room never closes two birth generations in a single pass.
                if (roomClearTerminalRoomsScratch.TryGetValue(stamp.roomKey, out drainedBirthCycle) &&
                    drainedBirthCycle != stamp.roomBirthSeq) return;
                roomClearTerminalRoomsScratch[stamp.roomKey] = stamp.roomBirthSeq;
                ApplyPendingClientRoomClearTerminal();
            }
        }

        private void ApplyPendingClientRoomClearTerminal()
        {
            // The terminal is dequeued before any check, so one that resolves no witness or no
            // prefab is discarded, not retried.
            PendingClientRoomClearTerminal terminal = pendingClientRoomClearTerminals.Dequeue();
            pendingClientRoomClearKeys.Remove(terminal);
            ClientRoomClearBirthStamp birth = terminal.stamp;
            ClientRoomClearWitness witness = ResolveClientRoomClearBirth(ref birth, terminal.position);
            if (witness == null) return;
            AIActor prefab;
            // A prefab lookup that throws drops the terminal without touching the witness.
            try { prefab = ResolveEnemyResourcePrefab(terminal.guid); } catch { return; }
            // When the host reports a real body but the resource resolves to a dummy,
            // use the dummy's real counterpart for the room-clear checks.
            AIActorDummy prefabDummy = prefab as AIActorDummy;
            if (terminal.hostRealBody && prefabDummy != null) {
                AIActor realResource = FindEnemyDummyRealBody(prefabDummy);
                if (realResource != null) prefab = realResource;
            }
            if (prefab == null || prefab.IgnoreForRoomClear || prefab.IsHarmlessEnemy) return;
            witness.sawTerminal = true;
            AdvanceRoomClearBirthSequence(witness, terminal.stamp.roomBirthSeq);
        }

        /// <summary>
        /// Keeps the newest non-zero birth sequence under wraparound order. From 0, a value of 7 is
        /// stored; a later 5 gives 5 - 7 &lt; 0 and leaves 7.
        /// </summary>
        private static void AdvanceRoomClearBirthSequence(ClientRoomClearWitness witness, uint roomBirthSeq)
        {
            if (roomBirthSeq != 0 && (witness.birthAfterSequence == 0 ||
                unchecked((int)(roomBirthSeq - witness.birthAfterSequence)) > 0))
                witness.birthAfterSequence = roomBirthSeq;
        }

        /// <summary>
        /// Returns true at most once per clear: the host must report the room unsealed with zero
        /// room-clear enemies. Then either the host earlier reported enemies there, or a terminal
        /// was seen, no bound enemy is live, and this state is newer than the last birth.
        /// </summary>
        private bool ConsumeClientRoomClear(int key, NetworkRoom state)
        {
            ClientRoomClearWitness witness;
            if((state.flags & 1) != 0 || state.enemies != 0 || !clientRoomClearWitnesses.TryGetValue(key, out witness)) return false;
            // The ordinary remote/opaque witness is the host seal's own count. A live pair is
            // complete only when its terminal arrived after the birth it must close, independent
            // of whether any actor has ever been visible in this room on this client.
            bool sealWitness = witness.seenEnemyCount;
            // Example: birthAfterSequence 40. A state with sequence 40 gives 0 <= 0 and is not yet
            // a clear; sequence 41 passes.
            if (!sealWitness && (!witness.sawTerminal || witness.live != 0 || (witness.birthAfterSequence != 0 && unchecked((int)(state.sequence - witness.birthAfterSequence)) <= 0)))
                return false;
            witness.seenEnemyCount = false; witness.sawTerminal = false; witness.live = 0; witness.birthAfterSequence = 0;
            witness.lastClearSequence = state.sequence;
            // Raising the shared cycle makes bindings and stamps from before this clear stale for
            // the terminal and resolve paths.
            witness.cycle = ++clientRoomClearCycle;
            return true;
        }

        /// <summary>
        /// Client-side counterpart of entry tracking. It only records and logs remote slots' room
        /// changes, firing no room events, since the host runs those.
        /// </summary>
        private void ObserveRemoteRoomEntriesOnClient()
        {
            GameManager g = GameManager.Instance; if(g == null || g.PrimaryPlayer == null) return;
            Dictionary<int, RoomHandler> currentRooms = scratchCurrentRooms;
            currentRooms.Clear();
            foreach(KeyValuePair<int, Peer> pair in remotePlayers)
            {
                RoomHandler room = ResolveRemoteRoom(pair.Value);
                if(room != null) currentRooms[pair.Key] = room;
            }
            RoomHandler localRoom = g.PrimaryPlayer.CurrentRoom;
            foreach(KeyValuePair<int, RoomHandler> pair in currentRooms)
            {
                RoomHandler previous;
                if((!activatedPlayerRooms.TryGetValue(pair.Key, out previous) || previous != pair.Value))
                {
                    PlayerVitals vitals;
                    // Slots without vitals, or marked not living by bit 0, are skipped without
                    // recording, so their entry is re-examined on a later call.
                    if(!playerVitals.TryGetValue(pair.Key, out vitals) || (vitals.flags & 1) != 0) continue;
                    if(!BossAssemblyHolding(pair.Value))
                    {
                        activatedPlayerRooms[pair.Key] = pair.Value;
                        // Entering the local player's room is recorded but not counted or logged
                        // as a remote entry.
                        if(pair.Value != localRoom) { remoteRoomEntries++; LogBoth("Remote slot " + pair.Key + " entered " + pair.Value.GetRoomName() + " (client observation)"); }
                    }
                }
            }
            if(remoteRoomEntries == 0L && Time.unscaledTime - roomEntryDiagAt > 2f)
            {
                roomEntryDiagAt = Time.unscaledTime;
                LogBoth("client room entry diag: tracked=" + activatedPlayerRooms.Count + " remotes=" + remotePlayers.Count + " probe[noPos=" + roomProbeNoPosition + " floor=" + roomProbeFloorMismatch + " stale=" + roomProbeStale + " cell=" + roomProbeCellInvalid + "] notLiving=" + roomEntryNotLiving + " localRoom=" + roomEntryLocalRoom + " entries=" + remoteRoomEntries);
            }
            scratchRoomSlots.Clear();
            foreach(int slot in activatedPlayerRooms.Keys) scratchRoomSlots.Add(slot);
            // Slots whose room did not resolve this call lose their record, so reappearing in the
            // same room later counts as a fresh entry.
            for(int i=0;i<scratchRoomSlots.Count;i++) if(!currentRooms.ContainsKey(scratchRoomSlots[i])) activatedPlayerRooms.Remove(scratchRoomSlots[i]);
        }
    }
}
