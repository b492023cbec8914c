/*
 * Routes each inbound world packet to its handler by the type byte at index 4. HandleWorldPacket
 * first bumps diagnostic counters for types 78 and 34, then runs one switch in which each type
 * value selects one handler, and a few handlers serve two type values. Most cases run only when
 * IsClient is true; types 134 and 137 run only while hosting, 158 and 159 run in either role, and
 * some run whatever the role. Type values with no case are dropped without effect. Type 17 also
 * feeds LogEnemyRemoveArrival, which logs removal ids for up to 400 arrivals, and only for
 * arrivals that carry an id of 20 or more.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private const int StatsCardOffset = 152;
        private const int SettlementBossesOffset = 76;
        private const int TickAllocSlotSteamSocketsFlow = 39;

        /// <summary>
        /// Type 4 and 5 session-control packets are passed on only while this is null, so once a
        /// floor descriptor is held, those types are ignored by this dispatcher.
        /// </summary>
        private FloorDescriptor currentFloorDescriptor;

        // Diagnostic counters retained with no network behavior.
        private long runStatsDispatchReached;
        /// <summary>
        /// Incremented before the switch for every type 34 packet, in any role;
        /// runStatsDispatchReached is incremented inside the case for the same type, so in this
        /// method the two rise together, one per packet.
        /// </summary>
        private long hwpStatsEntered;

        // Session identity.
        private bool hosting;

        // Diagnostic counters retained with no network behavior.
        private int enemyRemoveArrivals;
        /// <summary>
        /// Both count type 78 packets without any role check: hwpChunkEntered before the switch and
        /// goopChunkDispatchSeen inside the case. So both include chunks that a non-client then
        /// drops, because HandleGoopChunk runs only on a client.
        /// </summary>
        private long goopChunkDispatchSeen, hwpChunkEntered;

        /// <summary>
        /// Keyed by a 32-bit id. A type 51 packet removes the entry whose key is read at byte
        /// offset 8. Dictionary.Remove returns false on an absent key without throwing, so a
        /// repeated or unknown id leaves the map unchanged.
        /// </summary>
        private readonly Dictionary<uint, PendingProjectileContact> pendingProjectileContacts = new Dictionary<uint, PendingProjectileContact>();

        /// <summary>
        /// Takes the raw packet bytes and the sending peer. Only the type byte is read here; each
        /// handler gets the whole buffer and parses its own payload. The sender is forwarded only
        /// to handlers that need it, such as the coalesced batch, reflection, sell-control,
        /// goop-baseline-applied, crest-offering and instant-slow handlers.
        /// </summary>
        private void HandleWorldPacket(byte[] data, PeerHandle from)
        {
            // A single byte, so the type is 0 to 255. Types 4/5, 36/200, 40/41, 46/47, 104/105,
            // 111/244 and 245/250 share a handler, so that handler must tell the pair apart from
            // the buffer if the two differ.
            byte packetType = data[4];
            // These counters sit before the switch, so they count every arrival of the type,
            // including ones the role check below then drops.
            if (packetType == 78)
            {
                hwpChunkEntered++;
            }
            if (packetType == 34)
            {
                hwpStatsEntered++;
            }

            // No default branch: a type with no case, or a case whose role check fails, returns
            // with no effect and no log.
            switch (packetType)
            {
                // Floor descriptors are accepted in any role. Once one is held, the type 4 and 5
                // case below stops passing session control on.
                case 11:
                    AcceptFloorDescriptor(data);
                    break;
                // Types 4 and 5 fall through to the same call and are both suppressed once
                // currentFloorDescriptor is set.
                case 4:
                case 5:
                    if (currentFloorDescriptor == null) AcceptSessionControl(data);
                    break;
                case 44:
                    // Accepted in any role. The sender is forwarded along with a fixed true third
                    // argument.
                    HandleStateCoalescedBatch(data, from, true);
                    break;
                case 229:
                    HandleHuntProgress(data);
                    break;
                case 231:
                    if (IsClient) HandleEnemyKillProgress(data);
                    break;
                case 233:
                    if (IsClient) HandleBossFlagProgress(data);
                    break;
                case 16:
                    if (IsClient) HandleEnemySnap(data);
                    break;
                // Type 17 is logged before it is handled. The guard lets LogEnemyRemoveArrival run
                // only while fewer than 400 arrivals were counted, so logging stops after 400
                // calls even though handling continues.
                case 17:
                    if (IsClient && enemyRemoveArrivals < 400)
                    {
                        LogEnemyRemoveArrival(data);
                    }
                    if (IsClient) HandleEnemyRemove(data);
                    break;
                case 26:
                    if (IsClient) HandleEnemyDeath(data);
                    break;
                case 18:
                    if (IsClient) HandleRoomSeal(data);
                    break;
                case 19:
                    if (IsClient) HandleEnemySpawn(data);
                    break;
                case 21:
                    if (IsClient) HandleEnemyTerminalDefinition(data);
                    break;
                case 23:
                    if (IsClient) HandleTemplateCatalogChunk(data);
                    break;
                case 33:
                    HandleEnemyHitAck(data);
                    break;
                // Run stats are handled in any role. The counter here pairs with hwpStatsEntered
                // above, one increment each per type 34 packet.
                case 34:
                    runStatsDispatchReached++;
                    HandleRunStats(data);
                    break;
                case 48:
                    HandleProjectileSnapshot(data);
                    break;
                case 49:
                    HandleProjectileRemove(data);
                    break;
                case 103:
                    if (IsClient) HandleProjectileDestroyAudio(data);
                    break;
                // Handled inline with no handler call: the id is the 32-bit value at offset 8,
                // read with BitConverter in machine byte order, and its pending contact is dropped
                // in any role.
                case 51:
                    pendingProjectileContacts.Remove(BitConverter.ToUInt32(data, 8));
                    break;
                // Reflection transport is handled in any role and gets the sending peer.
                case 193:
                    HandleProjectileReflectionTransport(data, from);
                    break;
                case 53:
                    HandleVitalsSnapshot(data);
                    break;
                case 235:
                    // Passes null as the second argument; type 28 below does the same for its
                    // handler.
                    if (IsClient) HandleSpiceState(data, null);
                    break;
                case 81:
                    if (IsClient) HandlePickupSpawn(data);
                    break;
                // Goop packets form a family: definitions (76), baseline begin (77), chunks (78),
                // baseline end (79) and operations (72) are client-only. The related type 134 is
                // handled only on the host.
                case 93:
                    if (IsClient) HandleSellPickup(data);
                    break;
                case 100:
                    if (IsClient) HandleSellControl(data, from);
                    break;
                case 72:
                    if (IsClient) HandleGoopOps(data);
                    break;
                case 76:
                    if (IsClient) HandleGoopDefinitions(data);
                    break;
                case 77:
                    if (IsClient) HandleGoopBaselineBegin(data);
                    break;
                case 78:
                    goopChunkDispatchSeen++;
                    if (IsClient) HandleGoopChunk(data);
                    break;
                case 79:
                    if (IsClient) HandleGoopBaselineEnd(data);
                    break;
                case 134:
                    // The one goop type handled on the host side. It gets the sender, so the host
                    // can tell which peer the packet came from.
                    if (hosting) HandleGoopBaselineApplied(data, from);
                    break;
                case 64:
                    if (IsClient) HandleCoinSpawn(data);
                    break;
                case 67:
                    if (IsClient) HandleCoinRemove(data);
                    break;
                case 66:
                    if (IsClient) HandleCoinGrant(data);
                    break;
                case 71:
                    if (IsClient) HandleCoinAdopt(data);
                    break;
                case 69:
                    if (IsClient) HandleCoinLedger(data);
                    break;
                case 74:
                    if (IsClient) HandleCoinResult(data);
                    break;
                case 75:
                    if (IsClient) HandleCoinBaselineChunk(data);
                    break;
                case 28:
                    // Personal coin credit receives null as its second argument, matching the
                    // spice-state case above.
                    if (IsClient) HandleCoinPersonalCredit(data, null);
                    break;
                case 83:
                    if (IsClient) HandlePickupRemove(data);
                    break;
                case 86:
                    if (IsClient) HandlePickupDropAck(data);
                    break;
                case 180:
                    if (IsClient) HandleNpcTradeReply(data);
                    break;
                case 87:
                    if (IsClient) HandlePickupReject(data);
                    break;
                case 84:
                    HandleSettlement(data);
                    break;
                case 96:
                    if (IsClient) HandleCoopLife(data);
                    break;
                case 240:
                    if (IsClient) HandleGunSoulReset(data);
                    break;
                case 241:
                    // Passes this peer's own slot, mySlot, so the handler can compare the
                    // acknowledgement against the local player.
                    if (IsClient) HandleGunSoulAck(data, mySlot);
                    break;
                case 112:
                    if (IsClient) HandleBossState(data);
                    break;
                case 214:
                    if (IsClient) HandleBossDialogue(data);
                    break;
                case 172:
                    if (IsClient) HandleBossParts(data);
                    break;
                case 173:
                    if (IsClient) HandleBossChildren(data);
                    break;
                case 249:
                    if (IsClient) HandleMinigameAuthority(data);
                    break;
                case 202:
                    if (IsClient) HandleMeduziVisual(data);
                    break;
                case 204:
                    if (IsClient) HandleMeduziProjectileVisual(data);
                    break;
                case 205:
                    if (IsClient) HandleMeduziAnimation(data);
                    break;
                case 203:
                    if (IsClient) HandleMeduziEvent(data);
                    break;
                case 199:
                    // Decoded inline: the 16-bit value at offset 8 is the only thing passed to the
                    // handler, not the buffer.
                    if (IsClient) HandleMeduziCorpseTerminal(BitConverter.ToUInt16(data, 8));
                    break;
                case 176:
                    if (IsClient) HandleEnemyLaser(data);
                    break;
                case 177:
                    if (IsClient) HandleDaggerReticles(data);
                    break;
                case 182:
                    if (IsClient) HandleStatueEye(data);
                    break;
                case 183:
                    if (IsClient) HandleGullOutro(data);
                    break;
                case 184:
                    if (IsClient) HandleRoomLighting(data);
                    break;
                case 185:
                    if (IsClient) HandleBashelliskDeath(data);
                    break;
                case 186:
                    if (IsClient) HandleMimicBeam(data);
                    break;
                case 187:
                    if (IsClient) HandleDragunIntro(data);
                    break;
                case 188:
                    if (IsClient) HandleMineFlayerTrail(data);
                    break;
                case 189:
                    if (IsClient) HandleCannonbalrogSmoke(data);
                    break;
                case 190:
                    if (IsClient) HandleDemonWallDeath(data);
                    break;
                case 247:
                    if (IsClient) ApplyHelicopterDeath(data);
                    break;
                case 181:
                    if (IsClient) HandleEnemyExplosionVisual(data);
                    break;
                case 61:
                    if (IsClient) HandleCompatExploderVfx(data);
                    break;
                case 243:
                    if (IsClient) HandleFuselierTraps(data);
                    break;
                case 253:
                    if (IsClient) HandleReinforcementVfx(data);
                    break;
                case 191:
                    if (IsClient) HandleAuthoredAudioDelivery(data);
                    break;
                case 201:
                    if (IsClient) HandlePlayerImpactAudio(data);
                    break;
                case 215:
                    if (IsClient) HandlePlayerBurnBurst(data);
                    break;
                case 55:
                    if (IsClient) HandleCoopSignal(data);
                    break;
                case 216:
                    if (IsClient) HandlePlayerItemPoof(data);
                    break;
                case 59:
                    if (IsClient) HandleCompatAttachedVfx(data);
                    break;
                case 63:
                    if (IsClient) HandleCompatWorldPointVfx(data);
                    break;
                case 220:
                    if (IsClient) HandlePlayerDust(data);
                    break;
                case 30:
                    if (IsClient) HandleConsumablePickupVfx(data);
                    break;
                case 218:
                    if (IsClient) HandleKickableKickAudio(data);
                    break;
                case 219:
                    if (IsClient) HandleScarfMesh(data);
                    break;
                case 101:
                    // Types 101 and 102 are parsed by their wire readers first, and the results go
                    // straight to the accept methods.
                    if (IsClient) AcceptPlayerCheese(PlayerCheeseWire.ReadValidated(data));
                    break;
                case 102:
                    if (IsClient) AcceptPlayerCardboard(PlayerCardboardWire.ReadValidated(data));
                    break;
                case 104:
                case 105:
                    if (IsClient) ReceivePlayerCigarette(data);
                    break;
                case 200:
                case 36:
                    if (IsClient) ReceivePlayerDownwellAfterImage(data);
                    break;
                case 39:
                    if (IsClient) ReceivePlayerCosmic(data);
                    break;
                case 62:
                    if (IsClient) ReceiveCompatPersistentVisual(data);
                    break;
                case 38:
                    if (IsClient) ReceivePlayerBattleStandard(data);
                    break;
                case 40:
                case 41:
                    if (IsClient) ReceivePlayerRageFace(data);
                    break;
                case 42:
                    if (IsClient) ReceivePlayerJetpack(data);
                    break;
                case 43:
                    if (IsClient) ReceiveGunLight(data);
                    break;
                case 45:
                    if (IsClient) ReceiveTalkingGun(data);
                    break;
                case 46:
                case 47:
                    if (IsClient) ReceiveBlackHole(data);
                    break;
                case 54:
                    if (IsClient) ReceiveInstantSingleVisual(data);
                    break;
                case 60:
                    if (IsClient) ReceiveCompatProjectileImpactVfx(data);
                    break;
                case 225:
                    if (IsClient) HandlePlayerArmorDrop(data);
                    break;
                case 127:
                    if (IsClient) HandleMovingHazards(data);
                    break;
                case 192:
                    if (IsClient) HandleAuthoredAudioUplinkAck(data);
                    break;
                case 213:
                    if (IsClient) HandleTreadnaughtPresentation(data);
                    break;
                case 178:
                    if (IsClient) HandleBeholsterCharge(data);
                    break;
                case 244:
                case 111:
                    if (IsClient) HandleBabyDragun(data);
                    break;
                case 175:
                    if (IsClient) HandleBossDeathView(data);
                    break;
                case 245:
                case 250:
                    if (IsClient) HandlePastScene(data);
                    break;
                case 207:
                    if (IsClient) HandleBossMusic(data);
                    break;
                case 208:
                    if (IsClient) HandleBossActorVisual(data);
                    break;
                case 252:
                    if (IsClient) HandleLichCosmic(data);
                    break;
                case 209:
                    if (IsClient) HandleEnemyVfx(data);
                    break;
                case 210:
                    if (IsClient) HandleEnemyChildAnimator(data);
                    break;
                case 217:
                    if (IsClient) HandleSuperhotState(data);
                    break;
                case 113:
                    if (IsClient) HandleRocketState(data);
                    break;
                case 114:
                    if (IsClient) HandleRocketEnd(data);
                    break;
                case 116:
                    if (IsClient) HandleRoomState(data);
                    break;
                case 248:
                    if (IsClient) HandleDrillRoomEvent(data);
                    break;
                case 124:
                    if (IsClient) HandleTableFlip(data);
                    break;
                case 125:
                    if (IsClient) HandleEnvironmentState(data);
                    break;
                case 108:
                    if (IsClient) HandleCrestOfferingPacket(data, from);
                    break;
                case 174:
                    if (IsClient) HandleGenAuthorityChunk(data);
                    break;
                case 128:
                    if (IsClient) HandleBlankRelay(data);
                    break;
                // Active-item use, damage credit and blank acknowledgement are handled in any
                // role, unlike the client-only blank relay (128) above.
                case 94:
                    HandleActiveItemUsed(data);
                    break;
                case 95:
                    HandleDamageCredit(data);
                    break;
                case 132:
                    HandleBlankAck(data);
                    break;
                case 133:
                    if (IsClient) HandleEnvironmentAck(data);
                    break;
                case 141:
                    if (IsClient) HandleMineCartState(data);
                    break;
                case 129:
                    if (IsClient) HandleSpectrePhase(data);
                    break;
                case 130:
                    // Player names are handled in any role.
                    HandlePlayerNamePacket(data);
                    break;
                case 126:
                    // The remote-leave handler gets no packet data; type 126 on a client is the
                    // whole signal.
                    if (IsClient) HandleRemoteLeave();
                    break;
                case 117:
                    if (IsClient) HandleBossAssembly(data);
                    break;
                case 246:
                    if (IsClient) HandleDoorLordScene(data);
                    break;
                case 89:
                    if (IsClient) HandlePickupShareResult(data);
                    break;
                case 119:
                    if (IsClient) HandlePlayerShots(data);
                    break;
                case 120:
                    if (IsClient) HandlePlayerShotEnds(data);
                    break;
                case 110:
                    if (IsClient) HandleBigShotgunVisual(data);
                    break;
                case 35:
                    // Instant slow runs in any role and gets the sender, like the reflection and
                    // batch cases.
                    HandleInstantSlow(data, from);
                    break;
                case 251:
                    // Past duel is handled in any role.
                    HandleCoopPastDuel(data);
                    break;
                case 135:
                    if (IsClient) HandleCorpseState(data);
                    break;
                case 136:
                    if (IsClient) HandleCorpseRemove(data);
                    break;
                case 137:
                    // Corpse kicks are handled only on the host, while corpse state, removal and
                    // blast effects (135, 136, 138) are client-only.
                    if (hosting) HandleCorpseKick(data);
                    break;
                case 138:
                    if (IsClient) HandleCorpseBlastFx(data);
                    break;
                case 139:
                    if (IsClient) HandleEnemyStatus(data);
                    break;
                case 194:
                    if (IsClient) HandleEnemyHealth(data);
                    break;
                case 196:
                    if (IsClient) HandleEnemyChildAnim(data);
                    break;
                case 195:
                    if (IsClient) HandleEnemySubParts(data);
                    break;
                case 206:
                    if (IsClient) HandleBulletKingToadieEvents(data);
                    break;
                case 198:
                    if (IsClient) HandleEnemyChildPose(data);
                    break;
                case 29:
                    if (IsClient) HandleEnemyChildAnimation(data);
                    break;
                case 27:
                    if (IsClient) HandleEnemyShardBurst(data);
                    break;
                case 31:
                    if (IsClient) HandleEnemyTransmogrify(data);
                    break;
                case 211:
                    if (IsClient) HandleEnemyDeathDrop(data);
                    break;
                case 212:
                    if (IsClient) HandleEnemyForm(data);
                    break;
                case 222:
                    if (IsClient) HandleStatusCrystals(data);
                    break;
                case 236:
                    if (IsClient) HandleRoomChallengePacket(data);
                    break;
                case 106:
                    if (IsClient) HandleNpcOxSource(data);
                    break;
                case 237:
                    if (IsClient) HandleAdrenalinePacket(data);
                    break;
                case 238:
                    if (IsClient) HandleCircleBurstChallengePacket(data);
                    break;
                case 239:
                    if (IsClient) HandleChallengeFriendlyFirePacket(data);
                    break;
                case 221:
                    if (IsClient) HandleForgeHammer(data);
                    break;
                // The braces give banishEvent its own scope inside the switch. The event is
                // handled only if the reader accepts the bytes under the current WireRevision; a
                // failed read drops the packet silently. The handler then gets a fixed 0 as its
                // second argument.
                case 224:
                    {
                        GripMasterBanishEvent banishEvent;
                        if (IsClient && GripMasterBanishWire.TryRead(data, WireRevision, out banishEvent))
                        {
                            HandleGripMasterBanish(banishEvent, 0);
                        }
                        break;
                    }
                case 223:
                    if (IsClient) HandleBelloReaction(data);
                    break;
                case 107:
                    if (IsClient) HandleDoctorFrame(data);
                    break;
                case 109:
                    if (IsClient) HandleNpcTutorialKill(data);
                    break;
                case 227:
                    if (IsClient) HandleGhostShotState(data);
                    break;
                case 228:
                    if (IsClient) HandleGhostShotEnd(data);
                    break;
                case 142:
                    if (IsClient) AcceptMagnificenceState(data);
                    break;
                case 144:
                    if (IsClient) HandleJammedAssign(data);
                    break;
                case 145:
                    if (IsClient) HandleJammedState(data);
                    break;
                case 147:
                    if (IsClient) AcceptLordOfTheJammedState(data);
                    break;
                case 149:
                    if (IsClient) HandlePlayerStatsSnapshot(data);
                    break;
                case 158:
                    // Companion state and companion ends run on a client or on the host. A peer
                    // that is neither drops them.
                    if (IsClient || hosting) HandleCompanionState(data);
                    break;
                case 159:
                    if (IsClient || hosting) HandleCompanionEnds(data);
                    break;
                case 37:
                    if (IsClient) HandleCompanionPet(data);
                    break;
                case 161:
                    if (IsClient) HandleDoorLockState(data);
                    break;
                case 156:
                    if (IsClient) HandleChestCarryAck(data);
                    break;
                case 157:
                    if (IsClient) HandleChestCarryRemove(data);
                    break;
                case 163:
                    if (IsClient) HandleMapTeleportVerdict(data);
                    break;
                case 150:
                    if (IsClient) HandleShrineUseRelayPacket(data);
                    break;
                case 151:
                    if (IsClient) HandleShrineStatePacket(data);
                    break;
                case 152:
                    if (IsClient) HandleHeartStoragePacket(data);
                    break;
                case 121:
                    // The lease is declared because HandlePlayerMesh returns it through an out
                    // parameter.
                    if (IsClient)
                    {
                        PlayerShotOwnerLease meshLease;
                        HandlePlayerMesh(data, out meshLease);
                    }
                    break;
                case 122:
                    // Same pattern as type 121, with its own lease local for the mesh-ends
                    // handler.
                    if (IsClient)
                    {
                        PlayerShotOwnerLease meshEndsLease;
                        HandlePlayerMeshEnds(data, out meshEndsLease);
                    }
                    break;
                case 24:
                    // Weapon descriptors (24) and host requests for them (25) are both
                    // client-only.
                    if (IsClient) AcceptWeaponDescriptorPacket(data);
                    break;
                case 25:
                    if (IsClient) HandleWeaponDescriptorRequestFromHost(data);
                    break;
            }
        }

        /// <summary>
        /// Reads the removal count from byte 6, capped at 12, then reads one entry per 3 bytes
        /// starting at offset 8 and takes the first two bytes of each as a 16-bit id. Only entries
        /// whose two id bytes fit in the buffer are read. Example: count 5 in a 20-byte buffer
        /// reads entries at offsets 8, 11, 14 and 17; at offset 20 the check 22 &gt; 20 stops the
        /// loop, so read ends at 4.
        /// </summary>
        private void LogEnemyRemoveArrival(byte[] data)
        {
            // Counted before any filtering, so an arrival whose ids are all below 20 still uses up
            // one of the 400 calls the dispatcher allows.
            enemyRemoveArrivals++;
            // A buffer of 6 bytes or fewer yields a count of 0. The loop then does nothing,
            // hasHighId stays false and the method returns without logging.
            int count = data.Length > 6 ? Math.Min((int)data[6], 12) : 0;
            int read = 0;
            bool hasHighId = false;
            // read is declared outside the loop because its final value is the number of entries
            // known to fit. The second loop reuses it so it reads no more than the first loop
            // checked.
            for (; read < count; read++)
            {
                int offset = 8 + 3 * read;
                // Checks only the two id bytes, so a final entry whose third byte is missing still
                // counts when its id fits.
                if (offset + 2 > data.Length)
                {
                    break;
                }
                // One id at or above 20 is enough to mark the arrival as worth logging. The loop
                // keeps going to finish counting read.
                if (BitConverter.ToUInt16(data, offset) >= 20)
                {
                    hasHighId = true;
                }
            }
            // Arrivals with no id of 20 or more leave no log line, though they have already been
            // counted.
            if (!hasHighId)
            {
                return;
            }

            // The line starts with the running arrival number, so logged lines keep their place
            // among all counted arrivals, including the unlogged ones.
            StringBuilder line = new StringBuilder("enemy removal arrival #").Append(enemyRemoveArrivals).Append(" ids=");
            // Logs every id that was read, the low ones as well, comma-separated, with no trailing
            // comma thanks to the i != 0 check.
            for (int i = 0; i < read; i++)
            {
                if (i != 0)
                {
                    line.Append(',');
                }
                line.Append((int)BitConverter.ToUInt16(data, 8 + 3 * i));
            }
            // The finished line goes to LogBoth once per qualifying arrival.
            LogBoth(line.ToString());
        }
    }
}
