/*
 * Replays authored audio frames onto AkSoundEngine game objects, both for the main playback stream
 * and for per-endpoint uplink lanes, and captures impact sounds from the local primary player's
 * projectiles so they can be sent. TickAuthoredAudioPlayback drains up to 32 inbox frames and then
 * retries up to 8 held ones. Most frames go through ApplyAuthoredAudioPlaybackFrame, which
 * creates, registers, positions and posts on emitters keyed by emitter lease, and queues them for
 * cleanup when they are retired. Uplink lanes apply the same frame rules in
 * ApplyAuthoredAudioUplinkHead, with their own busy and cleaning flags and a shared 128-emitter
 * cap. A Harmony prefix on AkSoundEngine.PostEvent feeds impact tokens into a bounded send queue
 * stamped with session, epoch, floor and slot, and TickPlayerImpactAudio resets that state and the
 * receive slots whenever that scope changes.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Applies one decoded frame to the playback emitters. Returning true lets the caller move
        /// on to the next frame; returning false stops the inbox pass in TickAuthoredAudioPlayback.
        /// held is true only for frames coming from the retry pass. The lease and stream snapshot
        /// is checked again with AuthoredAudioPlaybackCurrent after engine calls, and a failed
        /// check routes to AbandonAuthoredAudioPlayback, so work started under an old scope is not
        /// finished under a new one.
        /// </summary>
        private bool ApplyAuthoredAudioPlaybackFrame(object lease, ulong stream, AuthoredAudioDeliveryWire.Frame frame, byte[] packet, bool held) {
            float bound;
            AuthoredAudioHeldRetry attempts;
            // A held packet is consumed without playing once its one-shot expiry time has passed,
            // or once its emitter lease has been retried 6 or more times, so a stuck frame cannot
            // stay in the hold forever.
            if (held && authoredAudioPlaybackOneShotExpiry.TryGetValue(packet, out bound)
                && (Time.unscaledTime >= bound ||
                    (authoredAudioPlaybackHoldRetries.TryGetValue(frame.EmitterLease, out attempts) && attempts.attempts >= 6))) {
                return ConsumeAuthoredAudioPlayback(stream, frame, true);
            }
            // ReinforcementAudioDisposition picks the route before any emitter work is done. A
            // result of 2 consumes the frame without playback, a negative result makes the frame
            // wait, and any other value falls through to normal application.
            int disposition = ReinforcementAudioDisposition(frame);
            if (disposition == 2) {
                return ConsumeAuthoredAudioPlayback(stream, frame, held);
            }
            if (disposition < 0) {
                // A fresh frame that must wait is moved into the hold and its lease is delayed.
                // Returning true lets the inbox loop go on with later frames. If the hold refuses
                // the frame, false ends the current inbox pass.
                if (!held) {
                    if (!HoldAuthoredAudioPlayback(stream, frame, packet)) {
                        return false;
                    }
                    DelayAuthoredAudioHold(frame.EmitterLease);
                    return true;
                }
                // A held frame that still has to wait is put back into the hold, and false reports
                // that no progress was made.
                ReholdAuthoredAudioPlayback(frame.EmitterLease, packet);
                return false;
            }
            // On a client, frames at site 5 or above that belong to the local slot are consumed
            // without being played.
            if (frame.Site >= 5 && IsClient && frame.OwnerSlot == AuthoredAudioPluginLocalSlot()) {
                return ConsumeAuthoredAudioPlayback(stream, frame, held);
            }
            AuthoredAudioPlaybackEmitter emitter;
            if (!authoredAudioPlaybackEmitters.TryGetValue(frame.EmitterLease, out emitter)) {
                // Only kinds 1 and 5 may create an emitter. Any other kind arriving for an unknown
                // lease is consumed, and it raises the flag asking for a delivery baseline.
                if (frame.Kind != 1 && frame.Kind != 5) {
                    authoredAudioDeliveryNeedsBaseline = true;
                    return ConsumeAuthoredAudioPlayback(stream, frame, held);
                }
                // Live emitters and emitters waiting for cleanup count together against a cap of
                // 128. At the cap, the frame goes to RecoverAuthoredAudioPlayback instead of
                // allocating a new object.
                if (authoredAudioPlaybackEmitters.Count + authoredAudioPlaybackCleanup.Count >= 128) {
                    return RecoverAuthoredAudioPlayback(stream, frame, packet, held);
                }
                emitter = new AuthoredAudioPlaybackEmitter { ownerLease = frame.OwnerLease, ownerId = frame.OwnerId, guid = frame.Guid, site = frame.Site };
                string goName;
                // Site 6 emitters get no GameObject. Their events are posted on the game manager
                // object further down.
                if (frame.Site != 6) {
                    goName = "EtgmAudio_" + stream + "_" + frame.EmitterLease;
                    // Idle GameObjects are reused only for sites 4 and below. The name is
                    // rewritten either way, so it always shows the current stream and lease; for
                    // example, stream 3 and lease 17 give EtgmAudio_3_17.
                    if (frame.Site <= 4 && authoredAudioPlaybackIdle.Count != 0) {
                        emitter.gameObject = authoredAudioPlaybackIdle.Pop();
                    }
                    if (emitter.gameObject == null) {
                        emitter.gameObject = new GameObject(goName);
                    } else {
                        emitter.gameObject.name = goName;
                    }
                }
                // The emitter goes into the map before registration, so
                // QueueAuthoredAudioPlaybackCleanup can find it and remove it if registration
                // fails or throws.
                authoredAudioPlaybackEmitters.Add(frame.EmitterLease, emitter);
                if (emitter.gameObject != null) {
                    // registrationAttempted is set before the engine call and cleared again when
                    // the engine reports failure, so after this block the flag is true only when
                    // the engine accepted the object.
                    emitter.registrationAttempted = true;
                    try {
                        emitter.registered = AkSoundEngine.RegisterGameObj(emitter.gameObject) == AKRESULT.AK_Success;
                        if (!emitter.registered) {
                            emitter.registrationAttempted = false;
                        }
                    } catch {
                        QueueAuthoredAudioPlaybackCleanup(frame.EmitterLease, emitter);
                        throw;
                    }
                    if (!emitter.registered) {
                        QueueAuthoredAudioPlaybackCleanup(frame.EmitterLease, emitter);
                        return RecoverAuthoredAudioPlayback(stream, frame, packet, held);
                    }
                }
            }
            // The scope is checked again here because engine calls may have run since the caller
            // last checked it.
            if (!AuthoredAudioPlaybackCurrent(lease, stream)) {
                return AbandonAuthoredAudioPlayback(held);
            }
            // An existing lease cannot be reused when the frame's owner lease, owner id or guid
            // differs from the emitter's. The mismatch asks for a baseline and, for a held frame,
            // puts the packet back in the hold.
            if (emitter.ownerLease != frame.OwnerLease || emitter.ownerId != frame.OwnerId || emitter.guid != frame.Guid) {
                authoredAudioDeliveryNeedsBaseline = true;
                if (held) {
                    ReholdAuthoredAudioPlayback(frame.EmitterLease, packet);
                }
                return false;
            }
            // An emitter that has no GameObject, for example one first seen at site 6, gets one
            // lazily when a kind 1 or 5 frame arrives for another site. The same 128 cap applies,
            // and the emitter's site is updated to the frame's site.
            if (emitter.gameObject == null && frame.Site != 6) {
                if (frame.Kind == 1 || frame.Kind == 5) {
                    if (authoredAudioPlaybackEmitters.Count + authoredAudioPlaybackCleanup.Count >= 128) {
                        return RecoverAuthoredAudioPlayback(stream, frame, packet, held);
                    }
                    emitter.gameObject = new GameObject("EtgmAudio_" + stream + "_" + frame.EmitterLease);
                    emitter.site = frame.Site;
                    emitter.registrationAttempted = true;
                    if (AkSoundEngine.RegisterGameObj(emitter.gameObject) != AKRESULT.AK_Success) {
                        QueueAuthoredAudioPlaybackCleanup(frame.EmitterLease, emitter);
                        return RecoverAuthoredAudioPlayback(stream, frame, packet, held);
                    }
                    emitter.registered = true;
                }
            }
            // Kind 4 retires the emitter, but only after the frame is consumed; if consuming
            // fails, nothing is retired. recycleLease is recorded only for emitters that have
            // played an enemy switch event.
            if (frame.Kind == 4) {
                if (!ConsumeAuthoredAudioPlayback(stream, frame, held)) {
                    return false;
                }
                AuthoredAudioPlaybackDuckRecover(ref emitter.duckLowered);
                if (emitter.playedEnemySwitchEvent) {
                    emitter.recycleLease = lease;
                }
                QueueAuthoredAudioPlaybackCleanup(frame.EmitterLease, emitter);
                return true;
            }
            // Kind 5 sets a switch named by frame.Name on the emitter's object. The switch is
            // applied before the frame is consumed, so a failed switch sends the frame to recovery
            // while it is still unconsumed.
            if (frame.Kind == 5) {
                if (emitter.gameObject == null) {
                    return RecoverAuthoredAudioPlayback(stream, frame, packet, held);
                }
                if (!AuthoredAudioPlaybackCurrent(lease, stream)) {
                    return AbandonAuthoredAudioPlayback(held);
                }
                if (!AuthoredAudioPlaybackSetSwitch(frame.Name, emitter.gameObject)) {
                    return RecoverAuthoredAudioPlayback(stream, frame, packet, held);
                }
                if (!ConsumeAuthoredAudioPlayback(stream, frame, held)) {
                    return false;
                }
                return AuthoredAudioPlaybackCurrent(lease, stream);
            }
            // Site 6 frames act on the game manager object. Only kind 1 posts an event; every
            // other kind is consumed silently.
            if (frame.Site == 6) {
                if (frame.Kind != 1) {
                    return ConsumeAuthoredAudioPlayback(stream, frame, held);
                }
                GameObject gameManager = AuthoredAudioGameManagerObject();
                if (gameManager == null) {
                    return RecoverAuthoredAudioPlayback(stream, frame, packet, held);
                }
                if (!AuthoredAudioPlaybackCurrent(lease, stream)) {
                    return AbandonAuthoredAudioPlayback(held);
                }
                if (!ConsumeAuthoredAudioPlayback(stream, frame, held)) {
                    return false;
                }
                emitter.postAttempted = true;
                // duckLowered follows the last play or stop of this state event by this emitter,
                // so a later kind 4 frame, or clearing the lane, knows whether a stop is still
                // owed.
                if (frame.Name == "play_state_volume_lower_01") {
                    emitter.duckLowered = true;
                }
                else if (frame.Name == "stop_state_volume_lower_01") {
                    emitter.duckLowered = false;
                }
                AuthoredAudioPlaybackPostEvent(frame.Name, gameManager);
                return AuthoredAudioPlaybackCurrent(lease, stream);
            }
            // All remaining kinds move the emitter to the frame's position. The orientation
            // arguments give a front vector of (0,0,1) and a top vector of (0,1,0).
            emitter.gameObject.transform.position = new Vector3(frame.X, frame.Y, frame.Z);
            if (AkSoundEngine.SetObjectPosition(emitter.gameObject, frame.X, frame.Y, frame.Z, 0f, 0f, 1f, 0f, 1f, 0f) != AKRESULT.AK_Success) {
                return RecoverAuthoredAudioPlayback(stream, frame, packet, held);
            }
            if (!AuthoredAudioPlaybackCurrent(lease, stream)) {
                return AbandonAuthoredAudioPlayback(held);
            }

            // For kind 1 frames at sites 4 and below, Play_ENM_hurt and Play_ENM_death, matched
            // without regard to case, first set the CHR_Enemy switch from
            // AuthoredAudioEnemySwitch. A null or empty switch value counts as applied.
            bool enemySpecificEvent = frame.Kind == 1
                && frame.Site <= 4
                && (string.Equals(frame.Name, "Play_ENM_hurt", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(frame.Name, "Play_ENM_death", StringComparison.OrdinalIgnoreCase));
            if (enemySpecificEvent) {
                string enemySwitch = AuthoredAudioEnemySwitch(frame);
                bool enemySwitchApplied = string.IsNullOrEmpty(enemySwitch)
                    || AkSoundEngine.SetSwitch("CHR_Enemy", enemySwitch, emitter.gameObject) == AKRESULT.AK_Success;
                // The lease is compared directly with authoredAudioPlaybackLease here. A changed
                // lease abandons the frame before a failed switch would send it to recovery.
                if (!object.ReferenceEquals(lease, authoredAudioPlaybackLease)) {
                    return AbandonAuthoredAudioPlayback(held);
                }
                if (!enemySwitchApplied) {
                    return RecoverAuthoredAudioPlayback(stream, frame, packet, held);
                }
            }
            if (!ConsumeAuthoredAudioPlayback(stream, frame, held)) {
                return false;
            }
            // Kind 3 only moves the emitter; once the frame is positioned and consumed, nothing is
            // posted.
            if (frame.Kind == 3) {
                return true;
            }
            // Setting playedEnemySwitchEvent makes the later kind 4 frame for this emitter record
            // recycleLease.
            if (enemySpecificEvent) {
                emitter.playedEnemySwitchEvent = true;
            }
            emitter.postAttempted = true;
            // The crystal shatter event at site 3 is posted on the primary player's object instead
            // of on the emitter.
            AuthoredAudioPlaybackPostEvent(
                frame.Name,
                frame.Site == 3 && frame.Name == "Play_OBJ_crystal_shatter_01"
                    ? GameManager.Instance.PrimaryPlayer.gameObject
                    : emitter.gameObject
            );
            return AuthoredAudioPlaybackCurrent(lease, stream);
        }

        /// <summary>
        /// Runs once per tick. The busy and cleaning flags stop it from re-entering itself. The
        /// inbox pass and the retry pass then both run under a single snapshot of the lease and
        /// stream.
        /// </summary>
        private void TickAuthoredAudioPlayback() {
            if (authoredAudioPlaybackBusy || authoredAudioPlaybackCleaning) {
                return;
            }
            authoredAudioPlaybackBusy = true;
            object lease = authoredAudioPlaybackLease;
            ulong stream = authoredAudioInbox.Stream;
            // pendingSequence remembers which inbox frame is being applied, so the catch block can
            // hold exactly that frame if applying it throws. It is reset to 0 when the inbox pass
            // ends, so an exception in the retry pass leaves the inbox alone.
            ulong pendingSequence = 0;
            try {
                PruneExpiredAuthoredAudioOneShots();
                // Handles at most 32 inbox frames per tick. The loop stops on a scope change, an
                // empty inbox, a head that cannot be read, or any frame whose application returns
                // false.
                for (int applied = 0; applied < 32; applied++) {
                    byte[] packet;
                    AuthoredAudioDeliveryWire.Frame frame;
                    if (!AuthoredAudioPlaybackCurrent(lease, stream)
                        || !authoredAudioInbox.TryBorrowHead(out packet)
                        || !AuthoredAudioDeliveryWire.TryRead(packet, (byte)WireRevision, out frame)) {
                        break;
                    }
                    pendingSequence = frame.Sequence;
                    // Once a lease has frames in the hold, its later frames are held as well,
                    // which keeps that lease's frames in order behind the ones already waiting.
                    if (authoredAudioPlaybackHold.ContainsKey(frame.EmitterLease)) {
                        if (HoldAuthoredAudioPlayback(stream, frame, packet)) {
                            continue;
                        }
                        break;
                    }
                    if (!ApplyAuthoredAudioPlaybackFrame(lease, stream, frame, packet, false)) {
                        break;
                    }
                }
                pendingSequence = 0;
                // Retries up to 8 held packets per tick. authoredAudioPlaybackHeldPacket names the
                // packet in flight, so the catch block can put it back in the hold.
                for (int retried = 0; retried < 8; retried++) {
                    byte[] retryPacket;
                    if (!TryTakeAuthoredAudioPlayback(out retryPacket)) {
                        break;
                    }
                    authoredAudioPlaybackHeldPacket = retryPacket;
                    AuthoredAudioDeliveryWire.Frame retryFrame;
                    // A held packet that no longer decodes is dropped and counted as a failure.
                    if (!AuthoredAudioDeliveryWire.TryRead(retryPacket, (byte)WireRevision, out retryFrame)) {
                        authoredAudioPlaybackHeldPacket = null;
                        ++authoredAudioPlaybackFailures;
                        continue;
                    }
                    if (!AuthoredAudioPlaybackCurrent(lease, stream)) {
                        AbandonAuthoredAudioPlayback(true);
                        break;
                    }
                    // The result is not checked here, because a held frame that cannot go ahead is
                    // put back in the hold by ApplyAuthoredAudioPlaybackFrame itself.
                    ApplyAuthoredAudioPlaybackFrame(lease, stream, retryFrame, retryPacket, true);
                }
            } catch {
                // Every exception counts as a failure. In the retry pass, the in-flight packet
                // goes back into the hold. In the inbox pass, the inbox head is held, but only
                // when it still carries the pending sequence and AuthoredAudioPlaybackRetry
                // returns false. Either way, a baseline is requested and the delivery scope is
                // ensured.
                authoredAudioPlaybackFailures++;
                if (authoredAudioPlaybackHeldPacket != null) {
                    AuthoredAudioDeliveryWire.Frame heldFrame;
                    if (AuthoredAudioDeliveryWire.TryRead(authoredAudioPlaybackHeldPacket, (byte)WireRevision, out heldFrame)) {
                        ReholdAuthoredAudioPlayback(heldFrame.EmitterLease, authoredAudioPlaybackHeldPacket);
                    }
                    authoredAudioPlaybackHeldPacket = null;
                } else if (pendingSequence != 0ul) {
                    byte[] activePacket;
                    AuthoredAudioDeliveryWire.Frame activeFrame;
                    if (authoredAudioInbox.TryBorrowHead(out activePacket)
                        && AuthoredAudioDeliveryWire.TryRead(activePacket, (byte)WireRevision, out activeFrame)
                        && activeFrame.Sequence == pendingSequence
                        && !AuthoredAudioPlaybackRetry(pendingSequence)
                        && HoldAuthoredAudioPlayback(stream, activeFrame, activePacket)) {
                        DelayAuthoredAudioHold(activeFrame.EmitterLease);
                    }
                }
                authoredAudioDeliveryNeedsBaseline = true;
                EnsureAuthoredAudioDeliveryScope();
            } finally {
                // The finally block clears the in-flight packet and the busy flag, then drains
                // cleanup, so emitters queued during this tick are released whether the tick
                // finished normally or threw.
                authoredAudioPlaybackHeldPacket = null;
                authoredAudioPlaybackBusy = false;
                DrainAuthoredAudioPlaybackCleanup();
            }
        }

        /// <summary>
        /// Moves an emitter from the live map to the cleanup list. The map entry is removed only
        /// when it is this same instance, so a newer emitter stored under the same id is left
        /// alone. The list ignores duplicates.
        /// </summary>
        private void QueueAuthoredAudioPlaybackCleanup(ulong id, AuthoredAudioPlaybackEmitter emitter) {
            AuthoredAudioPlaybackEmitter entry;
            if (authoredAudioPlaybackEmitters.TryGetValue(id, out entry) && object.ReferenceEquals(entry, emitter)) {
                authoredAudioPlaybackEmitters.Remove(id);
            }
            if (!authoredAudioPlaybackCleanup.Contains(emitter)) {
                authoredAudioPlaybackCleanup.Add(emitter);
            }
        }

        /// <summary>
        /// Counts live and cleanup-pending emitters across all uplink lanes. This total is the
        /// shared cap of 128 checked before any uplink emitter is created.
        /// </summary>
        private int AuthoredAudioUplinkPlaybackEmitterTotal() {
            int total = 0;
            foreach (AuthoredAudioUplinkEndpoint endpoint in authoredAudioUplinks.Values) {
                total += endpoint.lane.emitters.Count + endpoint.lane.cleanup.Count;
            }
            return total;
        }

        /// <summary>
        /// Releases the lane's queued emitters in order: stop all sounds if something was posted,
        /// unregister if registration was attempted, then destroy the GameObject and remove the
        /// entry. When unregistering fails, or the work throws, the entry stays in the list for a
        /// later drain. The stopped and unregistered flags make each step happen at most once
        /// across drains.
        /// </summary>
        private void DrainAuthoredAudioUplinkLaneCleanup(AuthoredAudioUplinkLane lane) {
            if (lane.cleaning || lane.cleanup.Count == 0) {
                return;
            }
            lane.cleaning = true;
            try {
                int index = 0;
                // index moves forward on every entry and steps back by one on each removal, so
                // each entry is visited once. For example, with three entries where the first
                // fails to unregister, the next two are each removed at position 1, leaving only
                // the first.
                for (int remaining = lane.cleanup.Count; remaining > 0; remaining--) {
                    AuthoredAudioUplinkEmitter emitter = lane.cleanup[index++];
                    try {
                        if (emitter.gameObject != null) {
                            if (emitter.registered && emitter.postAttempted && !emitter.stopped) {
                                AkSoundEngine.StopAll(emitter.gameObject);
                                emitter.stopped = true;
                            }
                            if (emitter.registrationAttempted && !emitter.unregistered) {
                                if (AkSoundEngine.UnregisterGameObj(emitter.gameObject) != AKRESULT.AK_Success) {
                                    continue;
                                }
                                emitter.unregistered = true;
                            }
                            UnityEngine.Object.Destroy(emitter.gameObject);
                        }
                        lane.cleanup.RemoveAt(index -= 1);
                    } catch {
                        lane.failures++;
                        authoredAudioDeliveryNeedsBaseline = true;
                    }
                }
            } finally {
                lane.cleaning = false;
            }
        }

        /// <summary>
        /// Follows the same identity and duplicate rules as QueueAuthoredAudioPlaybackCleanup,
        /// applied to one lane's map and list.
        /// </summary>
        private void QueueAuthoredAudioUplinkCleanup(AuthoredAudioUplinkLane lane, ulong id, AuthoredAudioUplinkEmitter emitter) {
            AuthoredAudioUplinkEmitter entry;
            if (lane.emitters.TryGetValue(id, out entry) && object.ReferenceEquals(entry, emitter)) {
                lane.emitters.Remove(id);
            }
            if (!lane.cleanup.Contains(emitter)) {
                lane.cleanup.Add(emitter);
            }
        }

        /// <summary>
        /// Posts the stop of the volume-lowering state on the game manager object, but only if this
        /// emitter had lowered it. The flag is cleared first, so when the game manager is missing
        /// the stop is dropped rather than tried again.
        /// </summary>
        private void AuthoredAudioUplinkDuckRecover(AuthoredAudioUplinkLane lane, ref bool lowered) {
            if (!lowered) {
                return;
            }
            lowered = false;
            GameObject gameManager = AuthoredAudioGameManagerObject();
            if (gameManager == null) {
                return;
            }
            AuthoredAudioPlaybackPostEvent("stop_state_volume_lower_01", gameManager);
        }

        /// <summary>
        /// Retires every live emitter of a lane: any lowered volume state is undone, each emitter
        /// is moved to the cleanup list, and the list is drained. A null lane is ignored.
        /// </summary>
        private void ClearAuthoredAudioUplinkLane(AuthoredAudioUplinkLane lane) {
            if (lane == null) {
                return;
            }
            foreach (AuthoredAudioUplinkEmitter emitter in lane.emitters.Values) {
                if (emitter.duckLowered) {
                    AuthoredAudioUplinkDuckRecover(lane, ref emitter.duckLowered);
                }
                lane.cleanup.Add(emitter);
            }
            lane.emitters.Clear();
            DrainAuthoredAudioUplinkLaneCleanup(lane);
        }

        /// <summary>
        /// Applies the head frame of an uplink endpoint. The return value says whether the head was
        /// handled without a blocking failure, and consumed says whether the frame may be removed;
        /// held is always false. A busy or cleaning lane returns true with consumed still false.
        /// </summary>
        private bool ApplyAuthoredAudioUplinkHead(AuthoredAudioUplinkEndpoint endpoint, AuthoredAudioDeliveryWire.Frame frame, byte[] packet, out bool consumed, out bool held) {
            consumed = false;
            held = false;
            AuthoredAudioUplinkLane lane = endpoint.lane;
            if (lane.busy || lane.cleaning) {
                return true;
            }
            lane.busy = true;
            try {
                // Frames owned by the local slot are consumed without being played.
                if (frame.OwnerSlot == (byte)AuthoredAudioPluginLocalSlot()) {
                    consumed = true;
                    return true;
                }
                AuthoredAudioUplinkEmitter emitter;
                // Emitter creation follows the playback rules. Only kinds 1 and 5 create an
                // emitter; other kinds ask for a baseline and are consumed. Creation returns false
                // once the shared uplink total reaches 128.
                if (!lane.emitters.TryGetValue(frame.EmitterLease, out emitter)) {
                    if (frame.Kind != 1 && frame.Kind != 5) {
                        authoredAudioDeliveryNeedsBaseline = true;
                        consumed = true;
                        return true;
                    }
                    if (AuthoredAudioUplinkPlaybackEmitterTotal() >= 128) {
                        return false;
                    }
                    emitter = new AuthoredAudioUplinkEmitter { ownerLease = frame.OwnerLease, ownerId = frame.OwnerId, guid = frame.Guid, site = frame.Site };
                    if (frame.Site != 6) {
                        emitter.gameObject = new GameObject("EtgmAudioUp_" + endpoint.slot + "_" + frame.EmitterLease);
                    }
                    lane.emitters.Add(frame.EmitterLease, emitter);
                    if (emitter.gameObject != null) {
                        emitter.registrationAttempted = true;
                        if (AkSoundEngine.RegisterGameObj(emitter.gameObject) != AKRESULT.AK_Success) {
                            QueueAuthoredAudioUplinkCleanup(lane, frame.EmitterLease, emitter);
                            return false;
                        }
                        emitter.registered = true;
                    }
                }
                // An owner lease, owner id or guid mismatch asks for a baseline and returns false
                // without consuming the frame.
                if (emitter.ownerLease != frame.OwnerLease || emitter.ownerId != frame.OwnerId || emitter.guid != frame.Guid) {
                    authoredAudioDeliveryNeedsBaseline = true;
                    return false;
                }
                // Unlike the playback path, kind 4 is handled before the lazy GameObject creation,
                // so retiring an emitter never allocates one.
                if (frame.Kind == 4) {
                    consumed = true;
                    AuthoredAudioUplinkDuckRecover(lane, ref emitter.duckLowered);
                    QueueAuthoredAudioUplinkCleanup(lane, frame.EmitterLease, emitter);
                    return true;
                }
                if (emitter.gameObject == null && frame.Site != 6) {
                    if (frame.Kind == 1 || frame.Kind == 5) {
                        if (AuthoredAudioUplinkPlaybackEmitterTotal() >= 128) {
                            return false;
                        }
                        emitter.gameObject = new GameObject("EtgmAudioUp_" + endpoint.slot + "_" + frame.EmitterLease);
                        emitter.site = frame.Site;
                        emitter.registrationAttempted = true;
                        if (AkSoundEngine.RegisterGameObj(emitter.gameObject) != AKRESULT.AK_Success) {
                            QueueAuthoredAudioUplinkCleanup(lane, frame.EmitterLease, emitter);
                            return false;
                        }
                        emitter.registered = true;
                    }
                }
                // Site 6 posts on the game manager object. When the game manager is missing, false
                // is returned before consumed is set.
                if (frame.Site == 6) {
                    if (frame.Kind != 1) {
                        consumed = true;
                        return true;
                    }
                    GameObject gameManager = AuthoredAudioGameManagerObject();
                    if (gameManager == null) {
                        return false;
                    }
                    consumed = true;
                    emitter.postAttempted = true;
                    if (frame.Name == "play_state_volume_lower_01") {
                        emitter.duckLowered = true;
                    }
                    else if (frame.Name == "stop_state_volume_lower_01") {
                        emitter.duckLowered = false;
                    }
                    AuthoredAudioPlaybackPostEvent(frame.Name, gameManager);
                    return true;
                }
                // Kind 5 counts as consumed only when the emitter has an object and the switch was
                // applied successfully.
                if (frame.Kind == 5) {
                    if (emitter.gameObject == null) {
                        return false;
                    }
                    if (!AuthoredAudioPlaybackSetSwitch(frame.Name, emitter.gameObject)) {
                        return false;
                    }
                    consumed = true;
                    return true;
                }
                if (emitter.gameObject == null) {
                    return false;
                }
                // Positioning must succeed before consumed is set. Kind 3 stops after positioning;
                // other kinds post frame.Name on the emitter.
                emitter.gameObject.transform.position = new Vector3(frame.X, frame.Y, frame.Z);
                if (AkSoundEngine.SetObjectPosition(emitter.gameObject, frame.X, frame.Y, frame.Z, 0f, 0f, 1f, 0f, 1f, 0f) != AKRESULT.AK_Success) {
                    return false;
                }
                consumed = true;
                if (frame.Kind == 3) {
                    return true;
                }
                emitter.postAttempted = true;
                AuthoredAudioPlaybackPostEvent(frame.Name, emitter.gameObject);
                return true;
            } catch {
                lane.failures++;
                authoredAudioDeliveryNeedsBaseline = true;
                return consumed;
            } finally {
                lane.busy = false;
                DrainAuthoredAudioUplinkLaneCleanup(lane);
            }
        }

        /// <summary>
        /// Installs the capture hook. It looks up the static PostEvent(string, GameObject) overload
        /// that returns uint and patches it with PlayerImpactAudioPostPrefix under its own Harmony
        /// id. Both ready flags are set false first and become true only after the patch succeeds,
        /// so a failed install leaves capture off. Exceptions from the failure log call are
        /// swallowed.
        /// </summary>
        private void PlayerImpactAudioInstall(Action<string> log) {
            playerImpactHooksReady = false;
            playerImpactCaptureReady = false;
            try {
                MethodInfo target = AccessTools.Method(typeof(AkSoundEngine), "PostEvent", new Type[] { typeof(string), typeof(GameObject) });
                if (target == null || !target.IsStatic || target.ReturnType != typeof(uint)) {
                    throw new MissingMemberException("AkSoundEngine.PostEvent(string,GameObject)");
                }
                Harmony harmony = new Harmony("etgm.player-impact-audio");
                harmony.Patch(target, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(PlayerImpactAudioPostPrefix)));
                playerImpactHooksReady = true;
                playerImpactCaptureReady = true;
                if (log != null) {
                    log("Player impact audio capture installed");
                }
            } catch (System.Exception exception) {
                playerImpactHooksReady = false;
                playerImpactCaptureReady = false;
                if (log != null) {
                    try { log("Player impact audio install failed: " + exception.Message); } catch (Exception) { }
                }
            }
        }

        /// <summary>
        /// Harmony prefix that runs before each patched PostEvent call. It returns void, so the
        /// original call always goes ahead. __0 and __1 are Harmony's positional parameter names
        /// for the event name and the target object.
        /// </summary>
        private static void PlayerImpactAudioPostPrefix(string __0, GameObject __1) {
            if (playerImpactNativePlaybackDepth != 0) {
                return;
            }
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) {
                return;
            }
            try {
                if (!playerImpactHooksReady || !playerImpactCaptureReady) {
                    return;
                }
                string eventName = __0;
                GameObject emitter = __1;
                if (emitter == null) {
                    return;
                }
                string token;
                // Event names without an impact token are ignored. Names that have the shape of an
                // impact name but give no token are counted as rejected.
                if (!PlayerImpactAudioWire.TryExtractToken(eventName, out token)) {
                    if (PlayerImpactAudioWire.HasImpactNameShape(eventName)) {
                        plugin.playerImpactNameRejected++;
                    }
                    return;
                }
                long started = System.Diagnostics.Stopwatch.GetTimestamp();
                // Only emitters carrying a Projectile whose Owner is exactly the primary player
                // are captured. A missing primary player or any other owner is counted as an owner
                // reject; an emitter with no Projectile is skipped without counting.
                Projectile projectile = emitter.GetComponent<Projectile>();
                if (projectile == null) {
                    return;
                }
                GameManager gameManager = GameManager.HasInstance ? GameManager.Instance : null;
                PlayerController primary = gameManager == null ? null : gameManager.PrimaryPlayer;
                if (primary == null || !object.ReferenceEquals(projectile.Owner, primary)) {
                    plugin.playerImpactOwnerRejected++;
                    return;
                }
                plugin.PlayerImpactCaptureImpact(token, emitter, projectile);
                // Stopwatch ticks are added to playerImpactCaptureTicks only for events that reach
                // capture; rejected events add nothing.
                plugin.playerImpactCaptureTicks += System.Diagnostics.Stopwatch.GetTimestamp() - started;
            } catch (System.Exception) {
                EtgMultiplayerPlugin fallback = Instance;
                if (fallback != null) {
                    fallback.playerImpactCaptureFailures++;
                }
            }
        }

        /// <summary>
        /// Returns whether impacts may be captured now, and keeps the capture origin in step with
        /// session id, epoch, floor and slot. A client needs a positive slot and a manual peer;
        /// otherwise only a hosting instance qualifies, using slot 0 and the host floor counter.
        /// When any of the five values changes, queued sends and streams are dropped and the
        /// generation goes up, so later pending sends carry the new generation.
        /// </summary>
        private bool PlayerImpactRefreshOrigin() {
            if (!sessionStarted || wireSessionId == System.Guid.Empty || sessionEpoch == 0) {
                return false;
            }
            if (IsClient) {
                if (mySlot <= 0 || !HasManualPeer) {
                    return false;
                }
            } else if (!hosting) {
                return false;
            }
            int slot = IsClient ? mySlot : 0;
            int floor = IsClient ? myFloor : hostFloorCounter;
            if (playerImpactOriginKnown && playerImpactCaptureWire == wireSessionId && playerImpactCaptureEpoch == sessionEpoch
                && playerImpactCaptureFloor == floor && playerImpactCaptureSlot == slot) {
                return true;
            }
            PlayerImpactClearCaptureState();
            playerImpactOriginKnown = true;
            playerImpactCaptureWire = wireSessionId;
            playerImpactCaptureEpoch = sessionEpoch;
            playerImpactCaptureFloor = floor;
            playerImpactCaptureSlot = slot;
            playerImpactGeneration++;
            return true;
        }

        /// <summary>
        /// Drops pending sends and per-projectile streams and forgets the origin. Sends dropped
        /// this way are counted as origin changes.
        /// </summary>
        private void PlayerImpactClearCaptureState() {
            int cleared = playerImpactSendQueue.Count;
            playerImpactSendQueue.Clear();
            playerImpactStreams.Clear();
            playerImpactOriginKnown = false;
            if (cleared > 0) {
                playerImpactSendOriginChange += cleared;
            }
        }

        /// <summary>
        /// Records one impact. The projectile's stream takes its next ordinal, and a pending send
        /// carrying the shot id, ordinal, generation, slot, time and position is queued.
        /// </summary>
        private void PlayerImpactCaptureImpact(string token, GameObject emitter, Projectile projectile) {
            if (!PlayerImpactRefreshOrigin()) {
                playerImpactOriginRejects++;
                return;
            }
            PlayerImpactStream state = PlayerImpactStreamFor(projectile);
            if (state == null) {
                return;
            }
            // A stream whose ordinal has reached TrapOwnerFamily takes no more impacts. The check
            // runs before the increment, so TrapOwnerFamily is the last ordinal that can be
            // issued.
            if (state.ordinal == TrapOwnerFamily) {
                playerImpactOrdinalExhausted++;
                return;
            }
            float now = Time.unscaledTime;
            state.ordinal++;
            state.lastSeen = now;
            // The send queue holds at most 64 entries. When it is full, the oldest entry is
            // dropped to make room, so the newest impacts are kept.
            if (playerImpactSendQueue.Count >= 64) {
                playerImpactSendQueue.Dequeue();
                playerImpactSendQueueFull++;
            }
            Vector3 position = emitter.transform.position;
            PlayerImpactPending pending;
            pending.shotId = state.shotId;
            pending.ordinal = state.ordinal;
            pending.generation = playerImpactGeneration;
            pending.ownerSlot = (byte)playerImpactCaptureSlot;
            // sourceMillis is unscaled time in milliseconds, truncated to uint; for example,
            // 12.3456 s gives 12345.
            pending.sourceMillis = (uint)(now * 1000f);
            pending.x = position.x;
            pending.y = position.y;
            pending.z = position.z;
            pending.enqueuedAt = now;
            pending.token = token;
            playerImpactSendQueue.Enqueue(pending);
            playerImpactCaptured++;
        }

        /// <summary>
        /// Returns the projectile's stream with lastSeen refreshed, or creates a new one. At 256
        /// streams, the least recently seen stream is evicted first. The shot counter is
        /// pre-incremented, so each new stream takes the value after the current counter.
        /// </summary>
        private PlayerImpactStream PlayerImpactStreamFor(Projectile projectile) {
            PlayerImpactStream state;
            if (playerImpactStreams.TryGetValue(projectile, out state)) {
                state.lastSeen = Time.unscaledTime;
                return state;
            }
            if (playerImpactStreams.Count >= 256) {
                PlayerImpactEvictStream();
            }
            // When the shot counter equals uint.MaxValue no new stream is created and a failure
            // is counted.
            if (playerImpactNextShotId == uint.MaxValue) {
                playerImpactCaptureFailures++;
                return null;
            }
            state = new PlayerImpactStream();
            state.shotId = ++playerImpactNextShotId;
            state.projectile = projectile;
            state.lastSeen = Time.unscaledTime;
            playerImpactStreams[projectile] = state;
            return state;
        }

        /// <summary>
        /// Removes the stream with the smallest lastSeen. If no entry has a non-null value with
        /// lastSeen below float.MaxValue, the whole map is cleared instead, so the creation that
        /// follows still has room.
        /// </summary>
        private void PlayerImpactEvictStream() {
            UnityEngine.Object oldestKey = null;
            float oldestSeen = float.MaxValue;
            foreach (KeyValuePair<UnityEngine.Object, PlayerImpactStream> entry in playerImpactStreams) {
                if (entry.Value != null && entry.Value.lastSeen < oldestSeen) {
                    oldestSeen = entry.Value.lastSeen;
                    oldestKey = entry.Key;
                }
            }
            if (oldestKey != null) {
                playerImpactStreams.Remove(oldestKey);
                playerImpactStreamEvicted++;
                return;
            }
            playerImpactStreams.Clear();
        }

        /// <summary>
        /// Per-tick upkeep for the send queue. Without a valid origin, the queue is emptied and
        /// counted as origin changes. Otherwise, entries older than 0.25 s are dropped from the
        /// front as stale. For example, at now=10.0 an entry queued at 9.7 is dropped, while one
        /// queued at 9.8 stays and ends the scan.
        /// </summary>
        private void PlayerImpactTickCapture() {
            if (!PlayerImpactRefreshOrigin()) {
                if (playerImpactSendQueue.Count > 0) {
                    int cleared = playerImpactSendQueue.Count;
                    playerImpactSendQueue.Clear();
                    playerImpactSendOriginChange += cleared;
                }
                return;
            }
            float now = Time.unscaledTime;
            while (playerImpactSendQueue.Count > 0) {
                PlayerImpactPending pending = playerImpactSendQueue.Peek();
                if (now - pending.enqueuedAt <= 0.25f) {
                    break;
                }
                playerImpactSendQueue.Dequeue();
                playerImpactSendStale++;
            }
        }

        /// <summary>
        /// Top-level per-frame driver. With no started session, epoch or wire id, it clears both
        /// runtime and capture state; a client without a slot clears only the runtime. Otherwise,
        /// once hooks are ready or the runtime is already active, it resets the runtime on a scope
        /// change, then runs capture upkeep, sends, playback and diagnostics in that order.
        /// </summary>
        private void TickPlayerImpactAudio(float dt) {
            if (!sessionStarted || sessionEpoch == 0 || wireSessionId == System.Guid.Empty) {
                if (playerImpactRuntimeActive) PlayerImpactClearRuntime();
                if (playerImpactOriginKnown || playerImpactSendQueue.Count > 0) PlayerImpactClearCaptureState();
                return;
            }
            if (IsClient && mySlot <= 0) {
                if (playerImpactRuntimeActive) PlayerImpactClearRuntime();
                return;
            }
            if (!playerImpactHooksReady && !playerImpactRuntimeActive) {
                return;
            }
            if (!PlayerImpactRuntimeScopeCurrent()) PlayerImpactClearRuntime();
            playerImpactRuntimeActive = true;
            PlayerImpactTickCapture();
            PlayerImpactFlushSends();
            PlayerImpactTickPlayback();
            PlayerImpactTickDiagnostics();
        }

        /// <summary>
        /// Compares slot, floor, session id and epoch with the scope the runtime last recorded. On
        /// a mismatch it stores the new scope and returns false once, so the caller clears the
        /// runtime on the first tick of each new scope.
        /// </summary>
        private bool PlayerImpactRuntimeScopeCurrent() {
            if (IsClient && mySlot <= 0) return false;
            int slot = IsClient ? mySlot : 0;
            int floor = IsClient ? myFloor : hostFloorCounter;
            if (!playerImpactRuntimeKnown || playerImpactRuntimeWire != wireSessionId || playerImpactRuntimeEpoch != sessionEpoch
                || playerImpactRuntimeFloor != floor || playerImpactRuntimeSlot != slot) {
                playerImpactRuntimeKnown = true;
                playerImpactRuntimeWire = wireSessionId;
                playerImpactRuntimeEpoch = sessionEpoch;
                playerImpactRuntimeFloor = floor;
                playerImpactRuntimeSlot = slot;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resets every allocated receive slot, counts frames still buffered in them as drops, and
        /// marks the runtime inactive.
        /// </summary>
        private void PlayerImpactClearRuntime() {
            for (int i = 0; i < playerImpactSlots.Length; i++) {
                PlayerImpactReceiveSlot slot = playerImpactSlots[i];
                if (slot != null) {
                    if (slot.buffer.Count > 0) playerImpactFrameDrops += slot.buffer.Count;
                    slot.Reset();
                }
            }
            playerImpactRuntimeActive = false;
        }

        /// <summary>
        /// Allocates the receive slot at this index the first time it is asked for. The index must
        /// lie within playerImpactSlots.
        /// </summary>
        private PlayerImpactReceiveSlot PlayerImpactSlot(int slot) {
            PlayerImpactReceiveSlot source = playerImpactSlots[slot];
            if (source == null) {
                source = new PlayerImpactReceiveSlot();
                playerImpactSlots[slot] = source;
            }
            return source;
        }

    }
}
