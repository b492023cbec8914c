/*
 * Routes packets from client peers by the opcode in byte 4, and builds and reads the enemy
 * replica, removal and death packets plus the shared descriptor catalog. Every packet built here
 * starts with Magic in bytes 0 to 3 and an opcode in byte 4. On a client, TickEnemyRecovery sends
 * an opcode 20 request naming missing or silent enemy ids. HandleEnemyRequest answers each id with
 * a full definition, or with a terminal definition plus a removal. Catalog entries are kept
 * sorted, and each id is the entry's position plus one. Any change recomputes the fingerprint, and
 * when hosting the catalog is re-broadcast in 16-entry chunks under the work governor.
 */
using System.Collections.Generic;
using System.Collections;
using System.Reflection.Emit;
using System.Net.Sockets;
using System.Text;
using System;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using EtgMultiplayer;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The sender is resolved first. A few opcodes are handled before the recovery gates, so
        /// they still work while a sender or the session is recovering. Byte 4 is always read, and
        /// bytes 5 and 6 are read for some opcodes, so the packet must already hold at least seven
        /// bytes. An opcode that matches no branch falls off the end and is ignored.
        /// </summary>
        private void HandleClientWorldPacket(byte[] packet, PeerHandle source)
        {
            Peer sender;
            // A packet whose sender TryGetClientWorldSender cannot resolve is dropped before any
            // opcode check. Later handlers rely on sender being set.
            if (!TryGetClientWorldSender(source, packet[4], out sender)) return;
            // Only opcode 108 with sub-byte 8, 5 or 7 skips the recovery gates. Other 108 packets
            // are handled further down, and only once both gates pass.
            if (packet[4] == 108 && (packet[6] == (byte)8 || packet[6] == (byte)5 || packet[6] == (byte)7)) { HandleCrestOfferingPacket(packet, source); return; }
            if (packet[4] == 134) { HandleGoopBaselineApplied(packet, source); return; }
            if (packet[4] == 192) { HandleAuthoredAudioDeliveryAck(packet, sender); return; }
            // Opcode 100 is only acted on when the sender's originBinding matches
            // currentEnvelopeBinding. A mismatch drops it without any record. The 248/15, 254 and
            // 92 branches use the same check.
            if (packet[4] == 100) { if (currentEnvelopeBinding != sender.originBinding) return; HandleSellControl(packet, source); return; }
            if (packet[4] == 241) { HandleGunSoulAck(packet, sender.assignedSlot); return; }
            if (packet[4] == 44) { HandleStateCoalescedBatch(packet, source, false); return; }
            if (packet[4] == 230) { HandleHuntProgressAck(packet, sender); return; }
            if (packet[4] == 232) { HandleEnemyKillProgressAck(packet, sender); return; }
            if (packet[4] == 234) { HandleBossFlagProgressAck(packet, sender); return; }
            if (packet[4] == 248 && packet[5] == 15) { if (currentEnvelopeBinding == sender.originBinding) HandleDrillRoomAcknowledgement(packet, sender); return; }
            // A sender flagged recoveryRequired may still send opcode 20, the enemy request, so it
            // can rebuild its replicas. Every opcode below is dropped for that sender. Only a
            // viewport packet (123) leaves a trace, through ViewportGateRejected with the slot.
            if (sender.recoveryRequired && packet[4] != 20) { if (packet[4] == 123) ViewportGateRejected("host recovery pending", "slot=" + sender.assignedSlot); return; }
            // This is the session-wide barrier. Until recoveryReadiness allows gameplay requests,
            // opcode 20 is still the only one that passes. A rejected 123 is logged with the
            // current stage name.
            if (packet[4] != 20 && !recoveryReadiness.AllowGameplayRequest()) { if (packet[4] == 123) ViewportGateRejected("recovery barrier", recoveryReadiness.StageName); return; }
            if (packet[4] == 191) { HandleAuthoredAudioUplink(packet, sender); return; }
            // Opcode 108 packets whose sub-byte is not 8, 5 or 7 land here, after both gates.
            if (packet[4] == 108) { HandleCrestOfferingPacket(packet, source); return; }
            if (packet[4] == 55) { HandleCoopSignalUplink(packet, sender); return; }
            if (packet[4] == 201) { HandlePlayerImpactAudioUplink(packet, sender); return; }
            if (packet[4] == 30) { HandleConsumablePickupVfxUplink(packet, sender); return; }
            if (packet[4] == 215) { HandlePlayerBurnBurstUplink(packet, sender); return; }
            if (packet[4] == 216) { HandlePlayerItemPoofUplink(packet, sender); return; }
            if (packet[4] == 59) { HandleCompatAttachedVfxUplink(packet, sender); return; }
            if (packet[4] == 251) { HandleCoopPastDuelUplink(packet, sender); return; }
            if (packet[4] == 63) { HandleCompatWorldPointVfxUplink(packet, sender); return; }
            if (packet[4] == 61) { HandleCompatExploderVfxUplink(packet, sender); return; }
            if (packet[4] == 219) { HandleScarfMeshUplink(packet, sender); return; }
            if (packet[4] == 101) { HandlePlayerCheeseUplink(packet, sender); return; }
            if (packet[4] == 102) { HandlePlayerCardboardUplink(packet, sender); return; }
            if (packet[4] == 104 || packet[4] == 105) { HandlePlayerCigaretteUplink(packet, sender); return; }
            if (packet[4] == 200 || packet[4] == 36) { HandlePlayerDownwellAfterImageUplink(packet, sender); return; }
            if (packet[4] == 39) { HandlePlayerCosmicUplink(packet, sender); return; }
            if (packet[4] == 62) { HandleCompatPersistentVisualUplink(packet, sender); return; }
            if (packet[4] == 38) { HandlePlayerBattleStandardUplink(packet, sender); return; }
            if (packet[4] == 40 || packet[4] == 41) { HandlePlayerRageFaceUplink(packet, sender); return; }
            if (packet[4] == 42) { HandlePlayerJetpackUplink(packet, sender); return; }
            if (packet[4] == 43) { HandleGunLightUplink(packet, sender); return; }
            if (packet[4] == 45) { HandleTalkingGunUplink(packet, sender); return; }
            if (packet[4] == 46 || packet[4] == 47) { HandleBlackHoleUplink(packet, sender); return; }
            if (packet[4] == 54) { HandleInstantSingleVisualUplink(packet, sender); return; }
            if (packet[4] == 60) { HandleCompatProjectileImpactVfxUplink(packet, sender); return; }
            if (packet[4] == 220) { HandlePlayerDustUplink(packet, sender); return; }
            if (packet[4] == 225) { HandlePlayerArmorDropUplink(packet, sender); return; }
            if (packet[4] == 116) { HandleRoomState(packet); return; }
            if (packet[4] == 20) { HandleEnemyRequest(packet, source); return; }
            if (packet[4] == 22) { HandleTemplateCatalogRequest(packet, sender); return; }
            if (packet[4] == 32) { HandleEnemyHit(packet, source, sender); return; }
            // If GripMasterBanishWire.TryRead fails, nothing else runs: the else branch is skipped
            // and the packet is dropped.
            if (packet[4] == 0xE0) { GripMasterBanishEvent gripEvent; if (GripMasterBanishWire.TryRead(packet, WireRevision, out gripEvent)) { HandleGripMasterBanish(gripEvent, sender.assignedSlot); return; } }
            else
            {
                // All remaining opcodes are matched in order. The first match handles the packet
                // and returns.
                if (packet[4] == 0xDF) { HandleBelloFiring(packet, sender); return; }
                if (packet[4] == 107) { HandleDoctorUplink(packet, sender); return; }
                if (packet[4] == 0xEC) { HandleClientRoomChallengePacket(packet, sender); return; }
                if (packet[4] == 106) { HandleClientNpcOxSource(packet, sender); return; }
                if (packet[4] == 237) { HandleClientAdrenalinePacket(packet, source); return; }
                if (packet[4] == 0xEF) { HandleClientChallengeFriendlyFirePacket(packet, sender); return; }
                if (packet[4] == 137) { HandleCorpseKick(packet); return; }
                if (packet[4] == 50) { HandleProjectileContact(packet, source); return; }
                if (packet[4] == 193) { HandleProjectileReflectionTransport(packet, source); return; }
                if (packet[4] == 52) { AcceptVitalsReport(sender.assignedSlot, packet); return; }
                // Like opcode 100, these reports are only handled when the envelope binding
                // matches the sender's origin binding.
                if (packet[4] == 254) { if (currentEnvelopeBinding == sender.originBinding) HandleSuperhotReport(packet, sender); return; }
                if (packet[4] == 235) { HandleSpiceState(packet, sender); return; }
                if (packet[4] == 92) { if (currentEnvelopeBinding == sender.originBinding) HandleCloverReport(packet, sender); return; }
                if (packet[4] == 143) { HandleMagnificencePickupPacket(sender.assignedSlot, packet); return; }
                if (packet[4] == 0x92) { HandleLordOfTheJammedPulsePacket(sender.assignedSlot, packet); return; }
                if (packet[4] == 148) { AcceptPlayerStats(sender.assignedSlot, packet); return; }
                if (packet[4] == 80) { HandlePickupDrop(packet, source); return; }
                if (packet[4] == 90) { HandlePickupRetract(packet, source); return; }
                if (packet[4] == 73) { HandleGoopRequest(packet, sender); return; }
                if (packet[4] == 0x41) { HandleCoinClaim(packet, sender); return; }
                if (packet[4] == 70) { HandleCoinAnnounce(packet, sender); return; }
                if (packet[4] == 68) { HandleCoinGrantAck(packet, sender); return; }
                if (packet[4] == 0x1C) { HandleCoinPersonalCredit(packet, sender); return; }
                if (packet[4] == 82) { HandlePickupClaim(packet, source); return; }
                if (packet[4] == 85) { HandlePickupAck(packet, source); return; }
                if (packet[4] == 179) { HandleNpcTradeRequest(packet, source); return; }
                if (packet[4] == 97) { AcceptRescuePulse(sender.assignedSlot, packet); return; }
                if (packet[4] == 0xF2) { HandleGunSoulBonfire(packet, sender.assignedSlot, source); return; }
                if (packet[4] == 0x63) { HandleFinalStatsReady(packet, source); return; }
                if (packet[4] == 0x62) { HandleSettlementAck(packet, source); return; }
                if (packet[4] == EnemySnapshotChunkSize) { HandleRocketAck(packet, source); return; }
                if (packet[4] == 0x76) { HandleBossAssemblyAck(packet, source); return; }
                if (packet[4] == 249) { HandleMinigameAction(packet, sender.assignedSlot); return; }
                if (packet[4] == 128) { HandleBlankUsed(packet, source); return; }
                if (packet[4] == 91) { HandleActiveItemUse(packet, source); return; }
                if (packet[4] == SettlementHeaderSize) { HandlePickupShare(packet, source); return; }
                // Opcodes 0x77 and 120 share one relay and differ only in the boolean passed.
                // Opcodes 121 and 0x7A, and 158 and 159, work the same way.
                if (packet[4] == 0x77) { RelayPlayerShotPacket(packet, source, false); return; }
                if (packet[4] == 226) { AcceptGhostShotIntent(sender.assignedSlot, GhostShotWire.ReadIntent(packet)); return; }
                if (packet[4] == 158) { RelayCompanionPacket(packet, source, false); return; }
                if (packet[4] == 159) { RelayCompanionPacket(packet, source, true); return; }
                if (packet[4] == 37) { HandleCompanionPetUplink(packet, sender); return; }
                if (packet[4] == 0xA0) { HandleDoorLockRequest(packet, sender); return; }
                if (packet[4] == 155) { HandleChestCarry(packet, sender); return; }
                if (packet[4] == 162) { HandleMapTeleportRequest(packet, sender); return; }
                if (packet[4] == 164) { HandleDeathAckPacket(packet, sender); return; }
                if (packet[4] == 150) { HandleShrineUsePacket(packet, sender); return; }
                if (packet[4] == 153) { HandleHeartDepositPacket(packet, sender); return; }
                if (packet[4] == 154) { HandleHeartWithdrawPacket(packet, sender); return; }
                if (packet[4] == 120) { RelayPlayerShotPacket(packet, source, true); return; }
                if (packet[4] == 110) { RelayBigShotgunVisual(packet, source); return; }
                if (packet[4] == 35) { HandleInstantSlow(packet, source); return; }
                if (packet[4] == 121) { RelayPlayerMeshPacket(packet, source, false); return; }
                if (packet[4] == 0x7A) { RelayPlayerMeshPacket(packet, source, true); return; }
                if (packet[4] == 124) { HandleClientTablePush(packet, sender); return; }
                if (packet[4] == 125) { HandleEnvironmentRequest(packet, sender); return; }
                if (packet[4] == 140) { HandleMineCartRequest(packet, sender); return; }
                if (packet[4] == 123) { HandlePlayerViewport(packet, sender); return; }
                if (packet[4] == 130) { HandlePlayerNamePacket(packet); return; }
                if (packet[4] == 24) { HandleClientWeaponDescriptor(packet, sender); return; }
                if (packet[4] == 25) { HandleClientWeaponDescriptorRequest(packet, sender); return; }
            }
        }

        /// <summary>
        /// The packet is 26 + L bytes, where L is the guid length. Bytes 0 to 3 hold Magic and byte
        /// 4 holds 19. Bytes 6 and 7 hold the id, byte 8 holds L and the guid starts at byte 9.
        /// After the guid come three position floats, a dummy flag and a 4-byte sample sequence. A
        /// 32-character guid gives 58 bytes, with x at offset 41 and the sequence at 54. Building
        /// also registers the guid in the catalog and updates the published position and sequence.
        /// </summary>
        private byte[] BuildEnemyDefinition(int id, EnemyState state)
        {
            string guid = state.guid;
            if (string.IsNullOrEmpty(guid) && state.actor != null)
            {
                // A state with no stored guid falls back to the guid resolved from its live actor.
                guid = EnemyResourceIdentity(state.actor);
            }
            if (string.IsNullOrEmpty(guid))
            {
                // The "unknown" placeholder is still sent on the wire but is kept out of the
                // catalog.
                guid = "unknown";
            }
            if (guid != "unknown")
            {
                // A guid not yet in the catalog is inserted here. That republishes the catalog
                // and, when hosting, restarts the chunked broadcast.
                AddCatalogGuid(guid);
            }
            // Encoding.ASCII turns any non-ASCII character into '?', so the byte count equals the
            // string length.
            byte[] guidBytes = Encoding.ASCII.GetBytes(guid);
            // The guid is cut to 255 bytes so its length fits the single length
            // byte at offset 8.
            int guidLength = Math.Min(guidBytes.Length, 255);
            // The live transform is preferred. The stored net position is used only when no actor
            // is attached.
            Vector3 p = state.actor != null ? state.actor.transform.position : state.net;
            // The sequence advances only when the position differs from the last published one in
            // some component. The first publish keeps the existing sequence. Repeated requests for
            // an enemy that has not moved return the same sequence.
            if (state.hasPublishedPosition
                && (p.x != state.publishedPosition.x || p.y != state.publishedPosition.y || p.z != state.publishedPosition.z))
            {
                state.sampleSeq = NextEnemySnapSeq();
            }
            state.publishedPosition = p;
            state.hasPublishedPosition = true;
            bool dummy = false;
            // The flag is set only for a live actor that is not itself an AIActorDummy but whose
            // prefab, resolved from the guid, is one. Any exception during resolution leaves the
            // flag false.
            if (state.actor != null && !(state.actor is AIActorDummy))
            {
                AIActor prototype = null;
                try { prototype = ResolveEnemyResourcePrefab(guid); }
                catch (Exception) { }
                dummy = prototype is AIActorDummy;
            }
            byte[] p2 = new byte[26 + guidLength];
            Array.Copy(BitConverter.GetBytes(Magic), 0, p2, 0, 4);
            p2[4] = 19;
            // The id is cut to 16 bits, so 70000 would go out as 4464. Byte 5 is left zero.
            Array.Copy(BitConverter.GetBytes((ushort)id), 0, p2, 6, 2);
            p2[8] = (byte)guidLength;
            Array.Copy(guidBytes, 0, p2, 9, guidLength);
            int offset = 9 + guidLength;
            Array.Copy(BitConverter.GetBytes(p.x), 0, p2, offset, 4);
            Array.Copy(BitConverter.GetBytes(p.y), 0, p2, offset + 4, 4);
            Array.Copy(BitConverter.GetBytes(p.z), 0, p2, offset + 8, 4);
            p2[offset + 12] = dummy ? (byte)1 : (byte)0;
            Array.Copy(BitConverter.GetBytes(state.sampleSeq), 0, p2, offset + 13, 4);
            return p2;
        }
        /// <summary>
        /// positionOffset is the offset of the x float, 9 plus the guid length. The sequence sits
        /// 13 bytes later, after 12 position bytes and the dummy flag, so positionOffset + 17 bytes
        /// are needed. A 32-byte guid gives offset 41 and needs 58 bytes, which matches the
        /// builder.
        /// </summary>
        private static bool TryReadEnemyDefinitionSampleSequence(byte[] data, int positionOffset, out uint sequence)
        {
            if (data.Length < positionOffset + 17) { sequence = 0; return false; }
            sequence = BitConverter.ToUInt32(data, positionOffset + 13);
            return true;
        }

        /// <summary>
        /// Caches are maintained on every call, but a request goes out at most once every 0.25 s,
        /// and only while the transport is ready. The request lists up to 100 missing ids and, on a
        /// client, up to 32 silent replicas. That is at most 132, so the count fits its single
        /// byte.
        /// </summary>
        private void TickEnemyRecovery(float dt)
        {
            MaintainEnemyCaches();
            enemyRecoveryTimer -= dt;
            // While the transport is not ready, the timer keeps falling below zero. The first tick
            // after it becomes ready then sends at once.
            if (enemyRecoveryTimer > 0f || !TransportReady) return;
            enemyRecoveryTimer = 0.25f;
            // The id list is a shared field that is cleared each tick, so its contents only hold
            // until the next call.
            List<int> ids = enemyRecoveryIds;
            ids.Clear();
            foreach (int id in missingEnemyIds)
            {
                // Ids already waiting to spawn are skipped. So are tombstoned ids with a known
                // dead guid, since the terminal path has settled them.
                if (pendingEnemySpawns.ContainsKey(id)) continue;
                if (IsEnemyTombstoned(id)
                    && !string.IsNullOrEmpty(DeadEnemyGuid(id)))
                    continue;
                ids.Add(id);
                if (ids.Count >= 100) break;
            }
            // Re-request live replicas whose updates have gone silent so the host can confirm them.
            if (IsClient)
            {
                // A replica counts as silent when its last pose is more than 1.2 s old. At time
                // 10.0, a pose at 8.7 qualifies, but one at 9.0 does not.
                float silentSince = Time.unscaledTime - 1.2f;
                int checks = 0;
                UnityEngine.Rect viewport; bool viewport_ok = LocalGameplayViewport(out viewport); foreach (KeyValuePair<int,EnemyState> kv in enemyStates)
                {
                    if (checks >= 32) break;
                    EnemyState cand = kv.Value;
                    if (cand == null || cand.actor == null) continue;
                    if (cand.lastPoseAt > silentSince) continue;
                    // Parked replicas are skipped. Ids already in missingEnemyIds are skipped too,
                    // so no id is listed twice and ids filtered out above are not brought back.
                    if (EnemyReplicaParked(cand, viewport, viewport_ok)) continue; if (missingEnemyIds.Contains(kv.Key)) continue;
                    ids.Add(kv.Key);
                    checks++;
                    staleReplicaRequests++;
                    // Logging stops after 12 lines, while staleReplicaRequests keeps counting
                    // every reclaim.
                    if (staleReplicaLogs < 12)
                    {
                        staleReplicaLogs++;
                        LogBoth("stale replica reclaim id=" + kv.Key
                            + " lastPacket=" + cand.lastPacket.ToString("F1"));
                    }
                }
            }
            if (ids.Count == 0) return;
            // The request is 8 bytes plus 2 per id, so five ids give 18 bytes. Byte 5 carries the
            // local slot, byte 6 the count, and byte 7 stays zero.
            byte[] request = new byte[8 + ids.Count * 2];
            Array.Copy(BitConverter.GetBytes(Magic), 0, request, 0, 4);
            request[4] = (byte)20;
            request[5] = mySlot;
            request[6] = (byte)ids.Count;
            for (int i = 0; i < ids.Count; i++)
                Array.Copy(BitConverter.GetBytes((ushort)ids[i]), 0, request, 8 + i * 2, 2);
            SendWorldPacket(request, manualPeer);
            enemyRecoveryRequestsSent++;
            enemyRecoveryIdsSent += ids.Count;
            ProfileRetry();
        }

        /// <summary>
        /// Builds 8 + 3 bytes per id. The count is stored in one byte, so callers must keep count
        /// at 255 or less, as HandleEnemyRequest does by chunking at 255.
        /// </summary>
        private byte[] BuildEnemyRemovalPacket(List<int> ids, int start, int count, ICollection<int> bossDeathIds, ICollection<int> displacerImageIds = null)
        {
            // Per id: {uint16 id, byte flags}; bit0 boss death, bit1 boss children retirement,
            // bit2 silent retirement, bit3 displacer image.
            int wireCount = count;
            // Bytes 0 to 3 hold Magic, byte 4 holds 17 and byte 6 holds the count, followed by
            // 3-byte records. A silently retired id gets flags exactly 4, with no other bits.
            // Otherwise the bits combine: an id that is both a boss death and a displacer image
            // gets 1 | 8 = 9.
            byte[] p = new byte[8 + 3 * wireCount];
            Array.Copy(BitConverter.GetBytes(Magic), 0, p, 0, 4);
            p[4] = 17;
            p[6] = (byte)wireCount;
            for (int i = 0; i < count; i++)
            {
                int enemyId = ids[start + i];
                Array.Copy(BitConverter.GetBytes((ushort)enemyId), 0, p, 8 + 3 * i, 2);
                if (silentRetiredEnemyIds.Contains(enemyId))
                {
                    p[8 + 3 * i + 2] = 4;
                    continue;
                }
                p[8 + 3 * i + 2] = bossDeathIds != null && bossDeathIds.Contains(enemyId) ? (byte)1 : (byte)0;
                BossChildrenRetirement childRetirement;
                // Bit 1 is set only while the boss-children retirement is locally owned (not a
                // replica) and its lifetime has not finished on either clock.
                if (bossChildrenRetirements.TryGetValue(enemyId, out childRetirement)
                    && !childRetirement.lifetime.IsReplica
                    && !childRetirement.lifetime.Finished(Time.unscaledTime, BraveTime.ScaledTimeSinceStartup))
                    p[8 + 3 * i + 2] |= 2;
                if (displacerImageIds != null && displacerImageIds.Contains(enemyId))
                    p[8 + 3 * i + 2] |= 8;
            }
            return p;
        }
        /// <summary>
        /// Each record is 14 bytes, and a 4-byte stream sequence trails the records. Three deaths
        /// give 8 + 42 + 4 = 54 bytes. Byte 7 carries WireRevision.
        /// </summary>
        private byte[] BuildEnemyDeathPacket(List<EnemyDeathDescriptor> deaths, int start, int count, uint streamSeq)
        {
            // The packet is sized for count records plus the trailing stream sequence. Bytes 5 and
            // 7 are left for the revision and zero.
            byte[] packet = new byte[8 + 14 * count + 4];
            ProjectileWire.WriteUInt32(packet, 0, Magic);
            packet[4] = 26;
            packet[6] = (byte)count;
            packet[7] = (byte)WireRevision;
            for (int i = 0; i < count; i++)
            {
                EnemyDeathDescriptor d = deaths[start + i];
                int p = 8 + 14 * i;
                ProjectileWire.WriteUInt16(packet, p, (ushort)d.id);
                packet[p + 2] = d.angle;
                packet[p + 3] = d.cause;
                packet[p + 4] = d.category;
                packet[p + 5] = d.flags;
                packet[p + 6] = d.corpsePolicy;
                packet[p + 7] = d.causeFlags;
                packet[p + 8] = d.variant;
                packet[p + 9] = d.tintFlags;
                // Each tint channel in 0..1 is scaled to 0..255, rounded, and clamped to
                // 255.
                packet[p + 10] = (byte)Mathf.Clamp(Mathf.RoundToInt(d.deathTint.r * 255f), 0, 255);
                packet[p + 11] = (byte)Mathf.Clamp(Mathf.RoundToInt(d.deathTint.g * 255f), 0, 255);
                packet[p + 12] = (byte)Mathf.Clamp(Mathf.RoundToInt(d.deathTint.b * 255f), 0, 255);
                packet[p + 13] = (byte)Mathf.Clamp(Mathf.RoundToInt(d.deathTint.a * 255f), 0, 255);
            }
            // The four bytes reserved after the records hold the stream sequence, written through
            // DeathStreamWire.
            DeathStreamWire.WriteStreamSeq(packet, streamSeq);
            return packet;
        }

        /// <summary>
        /// Death packets are not parsed here. The whole packet is handed to
        /// OfferDeathPacketToStream.
        /// </summary>
        private void HandleEnemyDeath(byte[] data)
        {
            OfferDeathPacketToStream(data);
        }

        /// <summary>
        /// The record count is read from byte 6, and parsing stops early if the data runs short.
        /// Graced ids skip the tombstone check and are not stored as pending. Instead their visuals
        /// are queued at once from the grace state. Other ids with live state are marked terminal,
        /// using one timestamp shared by the whole batch.
        /// </summary>
        private void ParseDeathRecords(byte[] data)
        {
            long ticks = System.Diagnostics.Stopwatch.GetTimestamp();
            int count = data[6];
            float now = Time.unscaledTime;
            // With count 3, a 50-byte packet reads all three records, since the last one ends at
            // exactly 50. A 49-byte packet reads only two.
            for (int i = 0; i < count && 8 + 14 * i + 14 <= data.Length; i++)
            {
                int p = 8 + 14 * i;
                int eventId = BitConverter.ToUInt16(data, p);
                bool graced = HasCorpseGrace(eventId);
                if (IsEnemyTombstoned(eventId) && !graced) { deathDescriptorsTombstoned++; continue; }
                EnemyState prior; if (!graced && enemyStates.TryGetValue(eventId, out prior)) ApplyEnemyTerminal(prior, ticks);
                // Pending descriptors are capped at 256, and the entry with the oldest receivedAt
                // is dropped to make room.
                if (pendingDeathDescriptors.Count >= 256) DropOldestDeathDescriptor();
                EnemyDeathDescriptor d = default(EnemyDeathDescriptor);
                d.id = eventId; d.angle = data[p + 2]; d.cause = data[p + 3]; d.category = data[p + 4]; d.flags = data[p + 5];
                // Out-of-range values are reset to 0 rather than rejected: corpse policy above 2,
                // variant above 4. Only bit 0 of the tint flags is kept.
                d.corpsePolicy = data[p + 6] <= 2 ? data[p + 6] : (byte)0;
                d.causeFlags = data[p + 7];
                d.variant = data[p + 8] <= 4 ? data[p + 8] : (byte)0;
                d.tintFlags = (byte)(data[p + 9] & 1);
                // This reverses the builder's scaling, so 128 reads back as about 0.502.
                d.deathTint = new Color(data[p + 10] / 255f, data[p + 11] / 255f, data[p + 12] / 255f, data[p + 13] / 255f);
                d.receivedAt = now;
                if (!graced) pendingDeathDescriptors[eventId] = d;
                deathDescriptorsReceived++;
                if ((d.causeFlags & 0x04) != 0) deathCausePoisonedReceived++;
                if ((d.tintFlags & 1) != 0) deathCauseTintReceived++;
                if (d.corpsePolicy == 0) deathDescriptorsCorpseNone++;
                else if (d.corpsePolicy == 1) deathDescriptorsCorpseVisual++;
                // For a graced id, TakeCorpseGrace returns the kept state. When it is non-null,
                // the death visuals are queued from that state and this descriptor.
                if (graced) { EnemyState graceState = TakeCorpseGrace(eventId); if (graceState != null) QueueEnemyDeathVisuals(graceState, d); }
            }
        }

        /// <summary>
        /// Descriptors older than 5 s of unscaled time are dropped. Keys are collected first
        /// because removing from a Dictionary while enumerating it throws.
        /// </summary>
        private void PruneDeathDescriptors()
        {
            if (pendingDeathDescriptors.Count == 0) return;
            float now = Time.unscaledTime;
            List<int> stale = null;
            foreach (KeyValuePair<int, EnemyDeathDescriptor> kv in pendingDeathDescriptors)
                if (now - kv.Value.receivedAt > 5f) { if (stale == null) { stale = new List<int>(); } stale.Add(kv.Key); }
            if (stale == null) return;
            for (int i = 0; i < stale.Count; i++)
            {
                pendingDeathDescriptors.Remove(stale[i]);
                deathDescriptorsDropped++;
            }
        }

        /// <summary>
        /// This is a linear scan for the smallest receivedAt. On a tie, the first entry found is
        /// removed, and an empty map removes nothing.
        /// </summary>
        private void DropOldestDeathDescriptor()
        {
            int oldestId = -1;
            float oldestAt = float.MaxValue;
            foreach (KeyValuePair<int, EnemyDeathDescriptor> kv in pendingDeathDescriptors)
            {
                if (kv.Value.receivedAt < oldestAt) { oldestAt = kv.Value.receivedAt; oldestId = kv.Key; }
            }
            if (oldestId >= 0)
            {
                pendingDeathDescriptors.Remove(oldestId);
                deathDescriptorsDropped++;
            }
        }

        /// <summary>
        /// Requests under 8 bytes are ignored, and the id count in byte 6 is bounded by the actual
        /// length. A definition goes out only when the state exists, TryRetireCompanionEnemy
        /// returns false, an actor is attached, the floor matches once the session has started, and
        /// the actor is not dead. Every other id takes the missing path.
        /// </summary>
        private void HandleEnemyRequest(byte[] request, PeerHandle source)
        {
            if (request.Length < 8) return;
            List<int> missing = new List<int>();
            for (int i = 0; i < request[6] && 8 + i * 2 + 2 <= request.Length; i++)
            {
                int id = BitConverter.ToUInt16(request, 8 + i * 2);
                EnemyState state;
                // TryRetireCompanionEnemy is evaluated only for ids found in enemyStates, because
                // of short-circuiting. A true result moves the id to the missing path.
                if (enemyStates.TryGetValue(id, out state) && !TryRetireCompanionEnemy(id, state) && state.actor != null &&
                    (!sessionStarted || state.floor == hostFloorCounter) &&
                    (state.actor.healthHaver == null || !state.actor.healthHaver.IsDead))
                {
                    SendWorldPacket(BuildEnemyDefinition(id, state), source);
                }
                else
                {
                    missing.Add(id);
                }
            }
            if (missing.Count == 0) return;
            // Missing ids with a remembered dead guid also get a terminal definition carrying the
            // guid's catalog id. CatalogIdFor may insert that guid, and so republish the catalog.
            foreach (int m in missing)
            {
                string dc = DeadEnemyGuid(m);
                if (string.IsNullOrEmpty(dc)) continue;
                uint ti = CatalogIdFor(dc, 0, 0, 0, 0);
                // A zero id means the guid was over 64 characters or the catalog was full, so no
                // terminal definition is sent.
                if (ti == 0) continue;
                byte[] packet = ProjectileDescriptorWire.BuildTerminalDefinition(Magic, WireRevision, (ushort)m, ti, descriptorCatalogFingerprint);
                if (packet == null) continue;
                double ms = workGovernor.WorkEstimateMs(0);
                // A refused reservation is only counted and noted as deferred. The send below
                // still goes ahead, and the measured time is settled against the estimate.
                if (!workGovernor.TryReserveWork(0, ms, System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency)) { workGovernor.NoteWorkDeferred(0); terminalReserveRefusals++; }
                long verifiedSendStart = profileClock.ElapsedTicks;
                SendWorldPacket(packet, source);
                workGovernor.SettleWork(0, ms, ProfileSeconds(profileClock.ElapsedTicks - verifiedSendStart) * 1000.0);
                terminalDescriptorReplies++; missingEnemyIds.Remove(m);
            }
            // Every missing id, including those just sent a terminal definition, is also sent as a
            // removal, in chunks of 255.
            for (int offset = 0; offset < missing.Count; offset += 255)
                SendWorldPacket(BuildEnemyRemovalPacket(missing, offset, Math.Min(255, missing.Count - offset), null, null), source);
        }

        /// <summary>
        /// A failed validation is only counted. A fingerprint mismatch or an unresolved ordinal
        /// means the local catalog differs from the sender's. In that case the catalog is requested
        /// again and the id is put back in missingEnemyIds, so TickEnemyRecovery asks again later.
        /// </summary>
        private void HandleEnemyTerminalDefinition(byte[] packet)
        {
            ushort id; uint ordinal; uint fingerprint; ProjectileDescriptorWire.DescriptorError error;
            if (!ProjectileDescriptorWire.ValidateTerminalDefinition(packet, WireRevision, out id, out ordinal, out fingerprint, out error))
            {
                terminalDescriptorRejects++;
                return;
            }
            if (fingerprint != descriptorCatalogFingerprint)
            {
                terminalDescriptorCatalogMisses++;
                RequestTemplateCatalog("fingerprint"); missingEnemyIds.Add(id); return;
            }
            ProjectileDescriptorWire2 entry;
            if (!ProjectileDescriptorCatalog.TryResolve(descriptorCatalog, ordinal, out entry) || string.IsNullOrEmpty(entry.guid))
            {
                terminalDescriptorCatalogMisses++;
                RequestTemplateCatalog("unknown-id"); missingEnemyIds.Add(id); return;
            }
            // Remembering the guid lets TickEnemyRecovery skip this id once it is tombstoned.
            RememberDeadEnemyGuid(id, entry.guid);
            missingEnemyIds.Remove(id); terminalDescriptorsReceived++;
        }
        private void ClearCatalogSendCursors()
        {
            catalogSendCursor.Clear();
        }

        /// <summary>
        /// The catalog stays sorted by ProjectileDescriptorCatalog.Compare, and an id is the
        /// entry's position plus one. Inserting shifts later entries: adding B to [A, C] gives B id
        /// 2 and moves C from 2 to 3. A null guid is stored as an empty string. A return of 0 means
        /// the guid is over 64 characters, or the entry is new and the catalog already holds 4096
        /// entries.
        /// </summary>
        private uint CatalogIdFor(string guid, ushort template, byte kind, byte module, byte variant)
        {
            ProjectileDescriptorWire2 next = default(ProjectileDescriptorWire2);
            next.guid = guid ?? string.Empty;
            if (next.guid.Length > 64) return 0;
            next.template = template; next.kind = kind; next.module = module; next.variant = variant;
            int insertAt = 0;
            for (; insertAt < descriptorCatalog.Count; insertAt++)
            {
                int comparison = ProjectileDescriptorCatalog.Compare(descriptorCatalog[insertAt], next);
                if (comparison == 0) return (uint)(insertAt + 1);
                if (comparison > 0) break;
            }
            // The capacity check comes after the search, so existing entries still resolve when
            // the catalog is full.
            if (descriptorCatalog.Count >= 4096) return 0;
            descriptorCatalog.Insert(insertAt, next);
            PublishDescriptorCatalog();
            return (uint)(insertAt + 1);
        }

        private void AddCatalogGuid(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return;
            CatalogIdFor(guid, 0, 0, 0, 0);
        }

        /// <summary>
        /// The fingerprint is recomputed on every change, whether hosting or not. Broadcasting
        /// needs hosting and a non-empty catalog. It restarts from cursor 0, so any pass in
        /// progress is replaced by a fresh full pass.
        /// </summary>
        private void PublishDescriptorCatalog()
        {
            descriptorCatalogFingerprint = ProjectileDescriptorCatalog.Fingerprint(descriptorCatalog);
            if (!hosting || descriptorCatalog.Count == 0) return;
            ClearCatalogSendCursors(); catalogBroadcastPending = true; catalogBroadcastCursor = 0; ServiceCatalogBroadcast();
        }
        /// <summary>
        /// Sends 16-entry chunks while work reservations succeed. On a refusal it stops and keeps
        /// the cursor, so a later call resumes there. With 40 entries the chunks start at 0, 16 and
        /// 32, the last holding 8. The cursor advances even when a chunk builds as null. Enter and
        /// Exit bracket the loop.
        /// </summary>
        private void ServiceCatalogBroadcast()
        {
            if (!catalogBroadcastPending) return;
            if (!hosting || descriptorCatalog.Count == 0) { catalogBroadcastPending = false; return; }
            double now = System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            workGovernor.Enter(3, now);
            while (catalogBroadcastCursor < descriptorCatalog.Count)
            {
                double ms = workGovernor.WorkEstimateMs(1);
                if (!workGovernor.TryReserveWork(1, ms, System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency))
                { workGovernor.NoteWorkDeferred(1); catalogBroadcastDeferred++; break; }
                long sendStart = profileClock.ElapsedTicks;
                byte[] packet = BuildCatalogChunk(catalogBroadcastCursor, Math.Min(16, descriptorCatalog.Count - catalogBroadcastCursor));
                if (packet != null) { BroadcastWorldPacket(packet); catalogChunksSent++; catalogBroadcastChunks++; }
                else catalogBroadcastSkipped++;
                workGovernor.SettleWork(1, ms, ProfileSeconds(profileClock.ElapsedTicks - sendStart) * 1000.0);
                catalogBroadcastCursor += 16;
            }
            workGovernor.Exit(System.Diagnostics.Stopwatch.GetTimestamp() * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
            // Reaching the end clears the pending flag and resets the cursor. A deferred pass
            // stays pending.
            if (catalogBroadcastCursor >= descriptorCatalog.Count) { catalogBroadcastPending = false; catalogBroadcastCursor = 0; }
        }
    }
}
