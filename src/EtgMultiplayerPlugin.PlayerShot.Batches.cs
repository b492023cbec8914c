/*
 * Sends the local player's projectiles to peers, and captures new local shots through Harmony
 * hooks. Each tick, TickPlayerShotProduction walks up to 256 production entries from a cursor that
 * persists across ticks and collects the entries that are due. FlushPlayerShotProduction then
 * makes up to 12 send attempts. Each attempt picks the earliest due target, with Ends before
 * frames, and batches the entries that share its slot, owner and destination. PlayerShotTargetDue
 * reads per-target timestamps and versions, and the flush writes them back after each send. For
 * linear local shots, a small model (seed, decide, note-sent) limits frames to births, warmups,
 * corrections and keepalives.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// Returns whether this target should get an End (ending true) or a frame now. It returns
        /// false for a stale entry or target, and for a peer waiting on recovery. Ends are paced by
        /// nextEndAt and frames by nextFrameAt, and the flush moves both forward when it reserves a
        /// send.
        /// </summary>
        private bool PlayerShotTargetDue(PlayerShotProductionEntry entry, PlayerShotProductionTarget target, bool ending) {
            if (!PlayerShotProductionEntryCurrent(entry) || !PlayerShotTargetIdentityCurrent(target) ||
                target.peer.recoveryRequired || target.peer.transportRecoveryPending) {
                return false;
            }
            float now = Time.unscaledTime;
            // A remote-captured entry counts as fresh when it has already ended, its record has
            // bit 16 of byte 9 set, no birth has gone to this target, and it was observed less
            // than 0.75 s ago. The `now >= observedAt` test rejects an observation time that lies
            // in the future.
            bool fresh = entry.local == null && entry.ended && entry.record != null &&
                         (entry.record[9] & 16) != 0 && !target.birthSent &&
                         now >= entry.observedAt && now - entry.observedAt < 0.75f;
            if (ending) {
                // The ending branch rejects a fresh entry, so its one full frame leaves before the
                // End. After the first End succeeds, repeats at the 0.05 s spacing continue only
                // until one second after firstEndAt; an End first sent at 10.0 is retried until
                // 11.0.
                return entry.ended && !fresh && now >= entry.replayUntil && now >= target.nextEndAt &&
                       (!target.endSent || now - target.firstEndAt < 1.0f);
            }
            // A locally detonated shell can enter replay before the matching peer sends its compact Born.
            // Produce that first complete frame just like remotely captured replay shots; later deltas resume normally.
            if (entry.local == null && entry.ended) {
                // For a remote entry that has already ended, the fresh frame is the only frame it
                // still sends.
                return fresh && now >= target.nextFrameAt;
            }
            if (!entry.ended && entry.modelLinear) {
                // A live modeled shot with a Correction whose version has not yet been attempted
                // on this target skips the nextFrameAt pacing. attemptedFrameVersion is set when
                // the send is reserved, so later retries of that Correction fall back to the paced
                // test below.
                return (entry.sendDecision == PlayerShotSendDecision.Correction &&
                        entry.version != target.attemptedFrameVersion) ||
                       (now >= target.nextFrameAt &&
                        (!target.birthSent || entry.sendDecision != PlayerShotSendDecision.None));
            }
            // Covers non-model local shots and live remote entries. A frame is due at nextFrameAt
            // while the entry is live or inside its replay window, but only when no birth was
            // sent, the version changed since the last success, or the entry has ended (replay
            // frames repeat each interval).
            return (!entry.ended || now < entry.replayUntil) && now >= target.nextFrameAt &&
                   (!target.birthSent || entry.version != target.sentVersion || entry.ended);
        }

        /// <summary>
        /// Targets match only when every identity field is equal, with the peer compared by
        /// reference. The flush uses this to put entries for the head's exact destination into one
        /// batch.
        /// </summary>
        private static bool SamePlayerShotTarget(PlayerShotProductionTarget a, PlayerShotProductionTarget b) {
            return object.ReferenceEquals(a.peer, b.peer) && a.handle.Equals(b.handle) && a.slot == b.slot &&
                   a.binding == b.binding && a.generation == b.generation && a.participant == b.participant;
        }

        /// <summary>
        /// Local entries use the existing builders: End ids, or the local shots at
        /// first.sampleMillis. Remote entries copy the first entry's 24-byte header (the End or
        /// frame variant) and set byte 4 to the packet type and byte 6 to the count. They then
        /// append 4-byte ids or 52-byte records. With the flush limits, the payload needs up to
        /// 24+240*4 = 984 or 24+20*52 = 1064 bytes.
        /// </summary>
        private byte[] BuildPlayerShotProductionBatch(List<PlayerShotProductionEntry> entries, bool ending,
                                                      bool acceptsShell, byte[] packet) {
            PlayerShotProductionEntry first = entries[0];
            if (first.local != null) {
                if (ending) {
                    List<uint> ids = playerShotEndScratch;
                    // The scratch list is reused across batches, so it must be cleared before the
                    // ids of this batch are added.
                    ids.Clear();
                    foreach (PlayerShotProductionEntry entry in entries) ids.Add(entry.id);
                    return BuildPlayerShotEndsPacket(ids, first.owner, packet);
                }
                List<PlayerShot> shots = playerShotLocalScratch;
                shots.Clear();
                foreach (PlayerShotProductionEntry entry in entries) shots.Add(entry.local);
                return BuildPlayerShotPacket(shots, 0, shots.Count, first.sampleMillis, acceptsShell, packet);
            }
            // Only the first entry's header is copied. The flush groups entries by slot and owner,
            // and frame batches also share header bytes 8..11, so one header fits every record.
            Array.Copy(ending ? first.endHeader : first.header, packet, 24);
            packet[4] = (byte)(ending ? 120 : 119);
            packet[6] = (byte)entries.Count;
            for (int i = 0; i < entries.Count; i++) {
                if (ending) ProjectileWire.WriteUInt32(packet, 24 + i * 4, entries[i].id);
                else {
                    int offset = 24 + i * 52;
                    Array.Copy(entries[i].record, 0, packet, offset, 52);
                    // For a peer that does not accept shells, kind 3 is rewritten with
                    // CompatShotShell.ArtKind using the ushort at offset+4 and the byte at
                    // offset+9. Mask 223 then clears bit 32 of byte 9. Only the packet copy
                    // changes, so entry.record stays intact for other peers.
                    if (!acceptsShell && packet[offset + 8] == 3) {
                        packet[offset + 8] = CompatShotShell.ArtKind(packet[offset + 8],
                                                                     BitConverter.ToUInt16(packet, offset + 4),
                                                                     packet[offset + 9]);
                        packet[offset + 9] &= 223;
                    }
                }
            }
            // On the remote path the caller's buffer itself is returned. Only the local path can
            // return a different array or null.
            return packet;
        }

        /// <summary>
        /// Runs up to 12 rounds. Each round picks a head target, collects matching due entries
        /// starting at the head and wrapping once round the window, and builds and may compress the
        /// payload. It then sends once to the head's handle and records pacing and sent state for
        /// every selected target.
        /// </summary>
        private void FlushPlayerShotProduction(List<PlayerShotProductionEntry> window) {
            int remaining = 12;
            byte[] packet = playerShotBatchBuffer;
            // Two buffers swap roles: one receives the next build, the other keeps the previous
            // frame batch for comparison. The comparison state starts at zero on each call, so
            // reuse only happens between batches of the same flush.
            byte[] compressionPrevious = playerShotPreviousBatchBuffer;
            int compressionPreviousPayload = 0;
            int compressionPackedPayload = 0;
            List<PlayerShotProductionEntry> batch = playerShotBatchScratch;
            List<PlayerShotProductionTarget> selectedTargets = playerShotTargetScratch;
            // Indexed by batch position, so the array must hold at least 240 entries, the End
            // batch limit.
            uint[] selectedVersions = playerShotVersionScratch;
            for (int usage = 0; usage < 12 && remaining > 0; usage++) {
                PlayerShotProductionEntry head = null;
                PlayerShotProductionTarget headTarget = null;
                bool ending = true;
                // The scheduler always sorts as complete Ends first, even if an older learned frame is due.
                for (int phase = 0; phase < 2 && head == null; phase++) {
                    ending = phase == 0;
                    float best = float.PositiveInfinity;
                    foreach (PlayerShotProductionEntry entry in window) {
                        foreach (PlayerShotProductionTarget target in entry.targets) {
                            float when = ending ? target.nextEndAt : target.nextFrameAt;
                            if (PlayerShotTargetDue(entry, target, ending) && when < best) {
                                head = entry;
                                headTarget = target;
                                best = when;
                            }
                        }
                    }
                }
                if (head == null) break;
                batch.Clear();
                selectedTargets.Clear();
                // Starting at the head's index puts the head first in the batch, and the head is
                // known to be due. The modulo walk visits each window slot once.
                int start = window.IndexOf(head);
                // 240 ids take 960 payload bytes and 20 records take 1040, which bounds the buffer
                // size shown above.
                int limit = ending ? 240 : 20;
                for (int offset = 0; offset < window.Count; offset++) {
                    PlayerShotProductionEntry entry = window[(start + offset) % window.Count];
                    if (entry.slot != head.slot || !object.ReferenceEquals(entry.owner, head.owner) ||
                        (entry.local == null) != (head.local == null)) continue;
                    // Remote frames must match the head on header bytes 8..11 because only the
                    // head's header is sent. Entries without a record cannot contribute a frame.
                    if (!ending && entry.local == null && (entry.record == null ||
                        BitConverter.ToUInt32(entry.header, 8) != BitConverter.ToUInt32(head.header, 8))) continue;
                    // A local frame packet carries one sampleMillis, so every local shot in it
                    // must share the head's sample time.
                    if (!ending && entry.local != null && entry.sampleMillis != head.sampleMillis) continue;
                    foreach (PlayerShotProductionTarget target in entry.targets) {
                        // Each entry contributes at most one target: the first that matches the
                        // head's destination and is due.
                        if (!SamePlayerShotTarget(target, headTarget) || !PlayerShotTargetDue(entry, target, ending)) continue;
                        selectedVersions[batch.Count] = entry.version;
                        batch.Add(entry);
                        selectedTargets.Add(target);
                        break;
                    }
                    if (batch.Count >= limit) break;
                }

                long buildTick = PlayerShotModel.Diag ? Stopwatch.GetTimestamp() : 0L;
                byte[] batchPacket = BuildPlayerShotProductionBatch(batch, ending,
                    headTarget.peer.playerShotShell, packet);
                // A failed build, or a head that went stale while building, stops the whole flush
                // rather than only this round.
                if (batchPacket == null || !PlayerShotProductionEntryCurrent(head)) return;
                int payloadLength = 24 + batch.Count * (ending ? 4 : 52);
                // Compression applies only to frame batches of four or more. The words from offset
                // 24 to the payload end are compared with the previous batch. If they are
                // identical, the packed bytes still in playerShotPackedBuffer are reused and only
                // its 24-byte header is refreshed.
                if (!ending && batch.Count >= 4) {
                    bool sameHeader = compressionPreviousPayload == payloadLength;
                    for (int i = 24; sameHeader && i < payloadLength; i += 4) {
                        sameHeader = BitConverter.ToInt32(compressionPrevious, i) ==
                                     BitConverter.ToInt32(batchPacket, i);
                    }
                    if (!sameHeader) {
                        // The swap keeps this batch intact as the next reference, while the next
                        // build writes into the other buffer. A packed length of zero means no
                        // packing, and the raw batch is sent.
                        packet = compressionPrevious; compressionPrevious = batchPacket;
                        compressionPreviousPayload = payloadLength;
                        compressionPackedPayload = ProjectileWire.GetPackedRecordsLength(batchPacket,
                            24, out int oldReferenceMask);
                        if (compressionPackedPayload != 0) {
                            ProjectileWire.PackRecordsInto(batchPacket, 24,
                                oldReferenceMask, playerShotPackedBuffer, compressionPackedPayload);
                        }
                    } else if (compressionPackedPayload != 0) {
                        Buffer.BlockCopy(batchPacket, 0, playerShotPackedBuffer, 0, 24);
                        // Frame counts are at most 20, below 128, so setting the top bit of byte 6
                        // never disturbs the count.
                        playerShotPackedBuffer[6] |= 128;
                    }
                    if (compressionPackedPayload != 0) {
                        batchPacket = playerShotPackedBuffer; payloadLength = compressionPackedPayload;
                    }
                }
                // The payload is wrapped in an envelope keyed by the head owner's floor, epoch,
                // session and binding. The finally block returns the rented buffer on every path,
                // including the continue in the catch. outboundLength is the full envelope size
                // used for model byte statistics.
                byte[] rented = EnvelopeCodec.RentForSend(batchPacket, payloadLength, 2,
                    (ushort)head.owner.floor, head.owner.epoch, head.owner.session, head.owner.binding);
                int outboundLength = rented.Length;
                SendResult result;
                float sendTime;
                try {
                    if (buildTick != 0) playerShotModelEncodeTicks += Stopwatch.GetTimestamp() - buildTick;
                    // The attempt and the pacing times are consumed before sending, so a blocked
                    // or failed send still pushes these targets forward. That keeps the same head
                    // from being picked again in later rounds of this flush.
                    remaining--;
                    sendTime = Time.unscaledTime;
                    for (int i = 0; i < selectedTargets.Count; i++) {
                        if (ending) selectedTargets[i].nextEndAt = sendTime + 0.05f;
                        else {
                            // The reserved version is stored before the send, which is what
                            // PlayerShotTargetDue compares to stop an immediate re-send of a
                            // Correction.
                            selectedTargets[i].attemptedFrameVersion = selectedVersions[i];
                            selectedTargets[i].nextFrameAt = sendTime + PlayerShotModelNextInterval(
                                batch[i], localPlayerShots.Count);
                        }
                    }
                    try { result = TrySendTo(rented, headTarget.handle); }
                    catch (Exception ex) {
                        playerShotProductionSendFailures++;
                        ShotDropLog("production-send", ex.Message);
                        continue;
                    }
                }
                finally { EnvelopeCodec.ReturnAfterSend(rented); }
                // WouldBlock and NotConnected are only counted; birthSent and endSent stay unset,
                // so the pacing times set above decide the retry. Any other non-Sent result is
                // counted as a failure and the round ends.
                if (result == SendResult.WouldBlock || result == SendResult.NotConnected) playerShotProductionWouldBlock++;
                else if (result != SendResult.Sent) {
                    playerShotProductionSendFailures++;
                    continue;
                } else {
                    if (ending) playerShotEndsSent += batch.Count;
                    else playerShotFramesSent += batch.Count;
                    if (!ending) PlayerShotModelNoteBatchSent(batch, sendTime, outboundLength);
                    // A synchronous peer failure during or immediately after this send recovers exactly this socket.
                    // Never recursively send replacement provenance or stale records from inside the tick.
                    if (!PlayerShotProductionEntryCurrent(head) || !PlayerShotTargetIdentityCurrent(headTarget)) return;
                    for (int i = 0; i < batch.Count; i++) {
                        if (!PlayerShotProductionEntryCurrent(batch[i]) || !PlayerShotTargetIdentityCurrent(selectedTargets[i])) continue;
                        if (ending) {
                            // firstEndAt is set only on the first successful End, which starts the
                            // one-second window for repeats.
                            if (!selectedTargets[i].endSent) selectedTargets[i].firstEndAt = sendTime;
                            selectedTargets[i].endSent = true;
                        } else {
                            selectedTargets[i].birthSent = true;
                            // The version captured at selection is stored, not the entry's current
                            // version, which may have advanced during the send.
                            selectedTargets[i].sentVersion = selectedVersions[i];
                            if (batch[i].ended) playerShotReplayFramesSent++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks the model as no longer pending. A live local shot that passes eligibility, with a
        /// finite speed above 0.001 (squared above 1e-6), is seeded at its sample time with two
        /// warmups, and may reanchor on bounces when its prefab or live projectile has a bounce
        /// modifier. A null shot or frame, an ended entry, or Legacy mode returns early and leaves
        /// sendDecision as it was; any other case falls to Full.
        /// </summary>
        private void SeedPlayerShotModel(PlayerShotProductionEntry entry) {
            entry.modelPending = false;
            PlayerShot shot = entry.local;
            if (shot == null || shot.frame == null || entry.ended || PlayerShotModel.Legacy) return;
            NetworkProjectile frame = shot.frame;
            Projectile prefab = ResolvePlayerShotPrefab(frame);
            if (PlayerShotModelEligible(frame, prefab, frame.projectile)) {
                float vx = frame.velocity.x, vy = frame.velocity.y;
                if (IsFinite(vx) && IsFinite(vy) && vx * vx + vy * vy > 1e-06f) {
                    entry.modelLinear = true;
                    entry.modelWarmupsLeft = 2;
                    entry.modelAllowsBounceReanchor = PlayerShotHasBounceModifier(prefab) || PlayerShotHasBounceModifier(frame.projectile);
                    entry.modelBounceReanchorCount = 0;
                    // With a non-negative unscaled clock, now minus this value starts at 10
                    // seconds or more.
                    entry.modelLastReanchorAt = -10f;
                    entry.modelAnchorVx = vx; entry.modelAnchorVy = vy;
                    entry.model.Seed(SourceClock.ToSeconds(entry.sampleMillis), frame.position.x, frame.position.y, frame.position.z, vx, vy);
                    entry.modelHasSentSnapshot = false;
                    entry.sendDecision = PlayerShotSendDecision.Warmup;
                    return;
                }
            }
            entry.modelLinear = false;
            entry.modelAllowsBounceReanchor = false;
            playerShotModelIneligible++;
            entry.sendDecision = PlayerShotSendDecision.Full;
        }

        /// <summary>
        /// Resets the decision and correction flags on every call, then chooses what to send. A
        /// velocity that differs from the anchor either reanchors on a bounce as a position
        /// Correction, or permanently demotes the shot to Full. Otherwise appearance, angle,
        /// position deviation, pending warmups and a keepalive due after 0.25 s are passed to
        /// DecidePlayerShotSend. Correction flags record which of these triggered it.
        /// </summary>
        private void UpdatePlayerShotModelDecision(PlayerShotProductionEntry entry, float now) {
            PlayerShot shot = entry.local;
            entry.sendDecision = PlayerShotSendDecision.None;
            entry.modelCorrectionVisual = false;
            entry.modelCorrectionAngle = false;
            entry.modelCorrectionPosition = false;
            if (shot == null || shot.frame == null) {
                entry.modelLinear = false;
                return;
            }
            NetworkProjectile frame = shot.frame;
            if (PlayerShotVelocityChanged(frame.velocity.x, frame.velocity.y, entry.modelAnchorVx, entry.modelAnchorVy)) {
                float vx = frame.velocity.x, vy = frame.velocity.y;
                // A reanchor needs a bounce-capable shot, fewer than 8 previous reanchors, the
                // minimum spacing since the last one, and a finite non-zero velocity. The anchor
                // velocity itself is only refreshed in PlayerShotModelNoteSent after a successful
                // send.
                bool reanchor = entry.modelAllowsBounceReanchor && entry.modelBounceReanchorCount < 8 &&
                    now - entry.modelLastReanchorAt >= PlayerShotModelMinBounceReanchorInterval &&
                    IsFinite(vx) && IsFinite(vy) && vx * vx + vy * vy > 1e-06f;
                if (reanchor) {
                    entry.modelBounceReanchorCount++;
                    entry.modelLastReanchorAt = now; entry.modelWarmupsLeft = 2;
                    entry.modelCorrectionPosition = true;
                    entry.sendDecision = PlayerShotSendDecision.Correction;
                    playerShotModelBounceReanchors++;
                    // Setting every target's nextFrameAt to now makes this Correction or Full
                    // frame due in the same flush.
                    for (int t = 0; t < entry.targets.Count; t++) entry.targets[t].nextFrameAt = now;
                } else {
                    entry.modelLinear = false;
                    playerShotModelDemotions++;
                    entry.sendDecision = PlayerShotSendDecision.Full;
                    for (int t = 0; t < entry.targets.Count; t++) entry.targets[t].nextFrameAt = now;
                }
                return;
            }
            bool appearance = entry.modelHasSentSnapshot && PlayerShotAppearanceChanged(
                frame.spriteId, frame.flags, frame.scale.x, frame.scale.y, shot.height, PlayerShotModelColorKey(shot.color),
                entry.modelSentSpriteId, entry.modelSentFlags, entry.modelSentScaleX, entry.modelSentScaleY,
                entry.modelSentHeight, entry.modelSentColor);
            bool angle = entry.modelHasSentSnapshot && PlayerShotAngleDelta(frame.angle, entry.modelSentAngle) > 0.5f;
            float speed = (float)Math.Sqrt(frame.velocity.x*frame.velocity.x + frame.velocity.y*frame.velocity.y);
            // The model's prediction is compared at the entry's sample time, converted to seconds.
            // The allowed deviation grows or shrinks with the shot's current speed through
            // PlayerShotCorrectionThreshold.
            bool deviation = entry.modelHasSentSnapshot && entry.model.Deviation(frame.position.x, frame.position.y, SourceClock.ToSeconds(entry.sampleMillis)) > PlayerShotCorrectionThreshold(speed);
            bool warmup = entry.modelWarmupsLeft > 0;
            bool keepalive = entry.modelHasSentSnapshot && now - entry.modelLastSentAt >= 0.25f;
            entry.sendDecision = DecidePlayerShotSend(new PlayerShotSendState {
                modelLive = true, ended = entry.ended, birthSent = entry.modelHasSentSnapshot, warmupPending = warmup,
                appearanceChanged = appearance, angleChanged = angle, deviationOverThreshold = deviation, keepaliveDue = keepalive, velocityChanged = false});
            if (entry.sendDecision == PlayerShotSendDecision.Correction) {
                entry.modelCorrectionVisual = appearance; entry.modelCorrectionAngle = angle; entry.modelCorrectionPosition = deviation;
            }
        }

        /// <summary>
        /// Sets the retry spacing after a reserved frame. Ended entries get 0.05 s, and non-model
        /// shots get a spacing based on the active local shot count. Modeled shots get 0.05 s while
        /// warming up or correcting with warmups left, and otherwise 0.25 s, the same age at which
        /// a keepalive becomes due.
        /// </summary>
        private static float PlayerShotModelNextInterval(PlayerShotProductionEntry entry, int activeLocalShotCount) {
            if (entry == null || entry.ended) return 0.05f;
            if (!entry.modelLinear) return PlayerShotNonModelInterval(activeLocalShotCount);
            if (entry.sendDecision == PlayerShotSendDecision.Warmup || (entry.sendDecision == PlayerShotSendDecision.Correction && entry.modelWarmupsLeft > 0)) return 0.05f;
            return 0.25f;
        }

        /// <summary>
        /// Packet bytes are added once per packet, and only when at least one live modeled local
        /// shot rode in it.
        /// </summary>
        private void PlayerShotModelNoteBatchSent(List<PlayerShotProductionEntry> batch, float now, int packetLength) {
            bool modelPacket = false;
            for (int i = 0; i < batch.Count; i++) {
                PlayerShotProductionEntry entry = batch[i];
                if (entry == null || entry.local == null || entry.ended || !entry.modelLinear) continue;
                modelPacket = true;
                PlayerShotModelNoteSent(entry, now);
            }
            if (modelPacket) playerShotModelBytesSent += packetLength;
        }

        /// <summary>
        /// Counts every modeled frame, but a None decision changes no snapshot state. An entry sent
        /// to several peers is noted once per peer batch, and the version check lets only the first
        /// success for a version update the snapshot. The model is then reseeded at the sent
        /// position and velocity, so later deviation is measured against what peers received.
        /// </summary>
        private void PlayerShotModelNoteSent(PlayerShotProductionEntry entry, float now) {
            playerShotModelFramesSent++;
            if (entry.sendDecision == PlayerShotSendDecision.None) return;
            // A reservation can be retried after would-block; its datagram may already have reached some sockets.
            if (entry.modelHasSentSnapshot && entry.modelSentVersion == entry.version) return;
            PlayerShot shot = entry.local;
            bool birth = !entry.modelHasSentSnapshot;
            if (birth) playerShotModelCreated++;
            else if (entry.sendDecision == PlayerShotSendDecision.Warmup) playerShotModelWarmups++;
            else if (entry.sendDecision == PlayerShotSendDecision.Keepalive) playerShotModelKeepalives++;
            else if (entry.sendDecision == PlayerShotSendDecision.Correction) {
                if (entry.modelCorrectionVisual) playerShotModelCorrectionsVisual++;
                if (entry.modelCorrectionAngle) playerShotModelCorrectionsAngle++;
                if (entry.modelCorrectionPosition) playerShotModelCorrectionsPosition++;
            }
            // A birth does not use up a warmup, so a seeded shot sends its birth and then two
            // warmups.
            if (!birth && entry.modelWarmupsLeft > 0) entry.modelWarmupsLeft--;
            entry.modelLastSentAt = now; entry.modelHasSentSnapshot = true;
            entry.modelSentVersion = entry.version;
            entry.modelAnchorVx = shot.frame.velocity.x; entry.modelAnchorVy = shot.frame.velocity.y;
            entry.model.Seed(SourceClock.ToSeconds(entry.sampleMillis), shot.frame.position.x, shot.frame.position.y, shot.frame.position.z, entry.modelAnchorVx, entry.modelAnchorVy);
            entry.modelSentSpriteId = shot.frame.spriteId; entry.modelSentFlags = shot.frame.flags;
            entry.modelSentScaleX = shot.frame.scale.x; entry.modelSentScaleY = shot.frame.scale.y;
            entry.modelSentHeight = shot.height; entry.modelSentColor = PlayerShotModelColorKey(shot.color);
            entry.modelSentAngle = shot.frame.angle;
        }

        /// <summary>
        /// Does nothing while a scan or capture is running, or within 0.05 s of the last scan. A
        /// NaN stamp lets the first scan through, and an earlier clock reading also passes. Every
        /// return after a context check abandons the tick, and the finally block clears the scratch
        /// lists and releases the guard.
        /// </summary>
        private void TickPlayerShotProduction(float dt) {
            if (playerShotProductionActive || playerShotCaptureActive) return;  // frame re-entrancy: one scan at a time
            playerShotProductionActive = true;
            try {
                if (!PreparePlayerShotProduction()) return;
                PlayerShotProductionContext context = playerShotProductionContext;
                float unscaledNow = Time.unscaledTime;
                // Unity can deliver several LateUpdate calls from one presented frame. The historical accumulator still owns
                // one due frame; an unscaled guard prevents one frame from scanning twice while recovering a late timeslice.
                if (!float.IsNaN(playerShotProductionTickAt) && unscaledNow >= playerShotProductionTickAt &&
                    unscaledNow - playerShotProductionTickAt < 0.05f) return;
                playerShotProductionTickAt = unscaledNow;
                playerShotTimer = 0.05f; // historical telemetry denominator
                long scanTick = PlayerShotModel.Diag ? Stopwatch.GetTimestamp() : 0L;
                ProcessPlayerShotCaptureCandidates();
                if (!PlayerShotProductionContextCurrent(context)) return;
                RescanPlayerShotCandidates();
                if (!PlayerShotProductionContextCurrent(context)) return;
                List<PlayerShotProductionEntry> due = playerShotWindowScratch;
                // At most 256 entries are updated per tick. With more entries than that, the
                // persistent cursor spreads the scan over several ticks.
                int visited = Math.Min(256, playerShotProductionOrder.Count);
                for (int tick = 0; tick < visited; tick++) {
                    if (playerShotProductionOrder.Count == 0) break;
                    // The cursor is restarted when it is unset or belongs to a list that has been
                    // replaced.
                    if (playerShotProductionCursor == null || !object.ReferenceEquals(playerShotProductionCursor.List, playerShotProductionOrder))
                        playerShotProductionCursor = playerShotProductionOrder.First;
                    PlayerShotProductionEntry entry = playerShotProductionCursor.Value;
                    // The cursor moves past this node before the update, so the update may remove
                    // the node without stranding the cursor. At the tail it wraps to the first
                    // node.
                    playerShotProductionCursor = playerShotProductionCursor.Next ?? playerShotProductionOrder.First;
                    bool entryDue = UpdatePlayerShotProductionEntry(entry);
                    if (!PlayerShotProductionContextCurrent(context)) return;
                    if (entryDue) due.Add(entry);
                }
                if (scanTick != 0) playerShotModelScanTicks += Stopwatch.GetTimestamp() - scanTick;
                FlushPlayerShotProduction(due);
            }
            finally {
                playerShotWindowScratch.Clear(); playerShotBatchScratch.Clear(); playerShotTargetScratch.Clear(); playerShotLocalScratch.Clear();
                playerShotProductionActive = false;
            }
        }

        // --- Teammate projectile subsystem ---------------------------------------------------------
        private PlayerShot AcquireTeammateShot(PlayerShotOwnerLease lease, int clockCalibration) {
            // Pooled shots are reused when available. Otherwise a new shot gets its frame and mesh
            // up front, and the hit and miss counters track which path was taken.
            PlayerShot shot;
            if (teammateShotPool.Count > 0) {
                shot = teammateShotPool.Pop();
                teammateShotPoolHits++;
            } else {
                shot = new PlayerShot { frame = new NetworkProjectile(), mesh = new ReplaySpriteMesh() };
                teammateShotPoolMisses++;
            }
            ResetTeammateShot(shot, lease, clockCalibration);
            return shot;
        }

        /// <summary>
        /// Returns every field of a shot to a neutral state and attaches the given lease and clock
        /// calibration. The existing frame and mesh objects are reused, or created when missing, so
        /// a pooled shot keeps nothing from its earlier use.
        /// </summary>
        private static void ResetTeammateShot(PlayerShot shot, PlayerShotOwnerLease lease, int clockCalibration) {
            shot.ownerLease = lease;
            if (shot.frame == null) shot.frame = new NetworkProjectile();
            NetworkProjectile f = shot.frame;
            f.id = 0; f.sequence = 0; f.sourceMillis = 0; f.projectile = null; f.owner = 0;
            f.kind = 0; f.module = 0; f.variant = 0; f.flags = 0; f.template = 0; f.spriteId = 0;
            f.position = Vector3.zero; f.velocity = Vector2.zero; f.scale = Vector2.one;
            f.damage = 0f; f.angle = 0f; f.lastPacket = 0f; f.receivedAt = 0f; f.createdAt = 0f;
            f.damageTypes = default(CoreDamageTypes);
            f.clockCalibration = clockCalibration;
            f.silence = 0f; f.silenceFrame = -1;
            shot.motion = default(ProjectileMotionHistory);
            shot.clock.Reset();
            shot.visual = null;
            shot.shell = false;
            shot.neutralVisual = false;
            if (shot.mesh == null) shot.mesh = new ReplaySpriteMesh();
            else shot.mesh.Reset();
            shot.afterImage = null;
            shot.height = 0f;
            shot.color = default(Color32);
            shot.firstSeen = 0f;
            shot.replayUntil = 0f;
            shot.countedMissing = false;
            shot.modelEligible = false;
            shot.modelLinear = false;
            shot.modelSamples = 0;
            shot.model = default(LinearShotModel);
            shot.modelBounceReanchors = 0;
            shot.modelLastReanchorTime = -10f;
            shot.visualPrimed = false;
            shot.appliedFlipX = false;
            shot.appliedFlipY = false;
            shot.appliedVisible = false;
            shot.appliedScaleX = 0f;
            shot.appliedScaleY = 0f;
            shot.appliedHeight = 0f;
            shot.appliedPosY = 0f;
            shot.appliedColorKey = 0;
            shot.trailResolved = false;
            shot.trailZonePrefab = null;
            shot.trailSpawnPeriod = 0f;
            shot.trailSpawnOffset = Vector3.zero;
            shot.trailSpawnElapsed = 0f;
            shot.trailZoneSpawns = 0;
            shot.trailFrame = -1;
        }

        /// <summary>
        /// The visual is released before the reset clears the reference to it. The pool holds at
        /// most 512 shots, and any beyond that are simply not kept.
        /// </summary>
        private void ReleaseTeammateShotToPool(PlayerShot shot) {
            if (shot == null) return;
            ReleaseTeammateShotVisual(shot);
            ResetTeammateShot(shot, null, 0);
            if (teammateShotPool.Count < 512) teammateShotPool.Push(shot);
        }

        // --- Shot capture -------------------------------------------------------------------------
        private void InstallPlayerShotHooks(Harmony harmony) {
            // CustomPostProcessProjectile is the uniform post-fire hook: it does not run for volley children
            // (volley templates have customPostProcessProjectile cleared) yet fires for every non-volley shot
            // after it configures elemental type and sprite. The reflection forms (AI/boss shots) take a
            // GameObject and reach this path too. Do NOT also hook the projectile spawn functions: that
            // double-reports and would mirror level-up TRIPLE/DEATH SPIRAL echo copies as real shots.
            foreach (string name in new string[] { "DoPostProcessProjectile", "CustomPostProcessProjectile" }) {
                // Both post-process methods get the same postfix. Type.GetMethod(string) only
                // finds public members, which is why the hook handlers are public static.
                harmony.Patch(AccessTools.Method(typeof(PlayerController), name), null,
                              new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PlayerShotCreated")));
            }
            // The same prefix runs before both the Owner setter and SetOwnerSafe(GameActor,
            // string), so either path of changing owner seals the outgoing publication first.
            HarmonyMethod ownerChanging = new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PlayerShotOwnerChanging"));
            harmony.Patch(AccessTools.PropertySetter(typeof(Projectile), "Owner"), ownerChanging);
            harmony.Patch(AccessTools.Method(typeof(Projectile), "SetOwnerSafe",
                new Type[] { typeof(GameActor), typeof(string) }), ownerChanging);

            // Second, independent capture point for top-down ship mode: those shots bypass the post-process hooks
            // above, so they are captured by a postfix on the Owner setter and filtered by a ship owner.
            harmony.Patch(AccessTools.PropertySetter(typeof(Projectile), "Owner"),
                null, new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PlayerShipBulletOwnerSet")));
            // Logs 1 when the Owner setter was resolved and 0 otherwise.
            LogBoth("ship projectile capture hooked=" + (AccessTools.PropertySetter(typeof(Projectile), "Owner") != null ? 1 : 0));
            LogBoth("Teammate projectile visuals use native sprite assets without projectile or damage components.");
        }

        // Postfix on Projectile.Owner's setter. Ship-mode bullets are the projectiles owned by a
        // PlayerSpaceshipController.
        public static void PlayerShipBulletOwnerSet(Projectile __instance, GameActor __0) {
            // A static Harmony handler reaches the plugin through Instance. Every call is counted,
            // but only projectiles given a PlayerSpaceshipController owner are captured.
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || __0 == null) return;
            plugin.shipBulletHookCalls++;
            if (!(__0 is PlayerSpaceshipController)) return;
            plugin.shipBulletHookMatched++;
            // Logging continues while either counter is low: the first 8 calls or the first 4
            // matches.
            if (plugin.shipBulletHookCalls <= 8L || plugin.shipBulletHookMatched <= 4L) {
                plugin.LogBoth("SHIP-SHOT hook calls=" + plugin.shipBulletHookCalls + " matched=" + plugin.shipBulletHookMatched + " owner=" + __0.GetType().Name + " name=" + __instance.name);
            }
            plugin.CaptureLocalPlayerShot(__instance);
        }

        // Ownership becomes authoritative only after Unity's setter returns. The setter prefix seals the publication
        // identified by the outgoing owner while the Projectile is still unchanged; normal capture continues after.
        public static void PlayerShotOwnerChanging(Projectile __instance, GameActor __0) {
            // Acts only when the projectile maps to a tracked local shot with a lease, and the
            // production entry under its slot and frame id still points to that same shot. Handing
            // the projectile to the entry's own player changes nothing. The cast compares through
            // Unity's object equality. Exceptions are logged so the setter still runs.
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) return;
            try {
                PlayerShot current;
                PlayerShotProductionEntry entry;
                if (!plugin.localPlayerShots.TryGetValue(__instance, out current) || current == null || current.ownerLease == null ||
                    !plugin.playerShotProduction.TryGetValue(PlayerShotKey(current.ownerLease.slot, current.frame.id), out entry) ||
                    entry == null || !object.ReferenceEquals(entry.local, current) || entry.context == null ||
                    (UnityEngine.Object)__0 == (UnityEngine.Object)entry.context.player) return;
                // One synchronous immutable End; no continuation can replay a shot whose authority just changed.
                plugin.RetireLocalPlayerShotWithoutReplay(entry, Time.unscaledTime);
            } catch (Exception ex) { plugin.ShotDropLog("owner-change", ex.Message); }
        }

        /// <summary>
        /// Skips shadow projectiles and shadow owners. During a session, a player-owned projectile
        /// has its distance check turned off, counted in a static counter that logs only on the
        /// first such shot. Capture then runs directly on the new projectile.
        /// </summary>
        public static void PlayerShotCreated(Projectile p) {
            if (IsShadowProjectile(p) || IsShadowPlayer(p != null ? p.Owner : null)) return;
            // Range-cap exemption: player projectiles end only on contact.
            if (Instance != null && Instance.sessionStarted && p != null && p.Owner is PlayerController && !p.SkipDistanceElapsedCheck) {
                p.SkipDistanceElapsedCheck = true;
                playerShotRangeUncapped++;
                if (playerShotRangeUncapped == 1L && Instance != null) Instance.LogBoth("player projectile range cap disabled (SkipDistanceElapsedCheck) - bullets now end only on contact");
            }
            // Direct capture - the shot spawns in the same frame, so do not depend on the camera set being current.
            if (Instance != null) Instance.CaptureLocalPlayerShot(p);
        }

        /// <summary>
        /// Packs the slot into the high 32 bits and the id into the low 32. Casting through uint
        /// first stops a negative slot from sign-extending. Example: slot 2, id 7 gives 2&lt;&lt;32
        /// + 7 = 8589934599.
        /// </summary>
        private static ulong PlayerShotKey(int slot, uint id) {
            return ((ulong)(uint)slot << 32) | id;
        }
    }
}
