/*
 * Replicates kickable objects from the host to clients, along with kick sounds, knife-shield
 * damage routing and a per-floor layout check. The host validates a client's kick request, runs
 * the native kick and captures a snapshot of position, flags and sprite. It broadcasts snapshots
 * on publish and resend timers. Clients keep the newest snapshot per id and replay a bounded
 * number each tick. Kick sounds are queued on the host, batched and sent to each peer until
 * delivered, then deduplicated and played on clients. Peer layout hashes are compared with the
 * local hash, and a mismatch sends the party back to the foyer unless configuration allows it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using InControl;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Host-side handler for a client's kick request, where slot is the sender's slot. Every
        /// rejection path and the exception path return 3. It returns 1 only after the native
        /// Interact has set the object moving and a snapshot has been broadcast.
        /// </summary>
        private byte ApplyKickableRequest(byte[] packet, int slot)
        {
            KickableEvent value;
            // Rejects the request when this side is a client, is not hosting, or the scene is not
            // ready. It also rejects when the packet does not parse, the packet's slot differs
            // from the sender's slot, that co-op player is down, or its position is unavailable or
            // not finite.
            if (IsClient || !hosting || !EnvironmentSceneReady() ||
                !KickableWire.TryRead(packet, Magic, WireRevision, true, out value) ||
                value.Slot != slot || IsCoopDown(slot) ||
                !TryCoopPosition(slot, out Vector2 position) ||
                !IsFinite(position.x) || !IsFinite(position.y))
            {
                return 3;
            }
            KickableBinding binding = FindKickable(value.Id);
            GameManager manager = GameManager.Instance;
            // The object must be enabled, active and unbroken, in the same room as the kicker, and
            // within 1 unit of the kicker. It must also be nearly at rest: a squared speed of at
            // most 0.01 means a speed of at most 0.1. A primary player with a rigidbody is
            // required because Interact runs as that player.
            if (binding == null || !binding.item.enabled ||
                !binding.item.gameObject.activeInHierarchy || binding.minor.IsBroken ||
                manager.PrimaryPlayer == null ||
                manager.PrimaryPlayer.specRigidbody == null ||
                ((Vector3)position).GetAbsoluteRoom() !=
                    binding.item.transform.position.GetAbsoluteRoom() ||
                binding.item.GetDistanceToPoint(position) >= 1f ||
                binding.item.specRigidbody.Velocity.sqrMagnitude > 0.01f)
            {
                return 3;
            }

            // The previous requested-kick values are saved and overridden only for the duration of
            // Interact. The finally block restores them after success, rejection or an exception.
            KickableObject restoreObject = requestedKickable;
            Vector2 restorePosition = requestedKickerPosition;
            int restoreSlot = requestedKickSlot;
            requestedKickable = binding.item;
            requestedKickerPosition = position;
            requestedKickSlot = slot;
            try
            {
                binding.item.Interact(manager.PrimaryPlayer);
                // An object still at rest after Interact means the kick did not take effect, so
                // nothing is captured.
                if (binding.item.specRigidbody.Velocity.sqrMagnitude <= 0.01f)
                    return 3;
                // Passing force=true lets a change bypass the publish-time throttle in
                // CaptureKickable, so the start of motion is sent at once.
                CaptureKickable(binding, true);
                return 1;
            }
            catch (System.Exception ex)
            {
                EnvironmentLogThrottled("kickable-request",
                    "Kickable native request failed: " + ex.Message);
                return 3;
            }
            finally
            {
                requestedKickable = restoreObject;
                requestedKickerPosition = restorePosition;
                requestedKickSlot = restoreSlot;
            }
        }

        /// <summary>
        /// Host-side capture. Flags are 2 when broken, otherwise 1 when moving, otherwise 0, so
        /// broken and moving are never set together. Bit 4 is added while the timer VFX is active.
        /// Example: a moving object with an active timer gets flags 5.
        /// </summary>
        private void CaptureKickable(KickableBinding binding, bool force)
        {
            Vector3 position = binding.item.transform.position;
            bool broken = binding.minor.IsBroken;
            bool moving = binding.item.specRigidbody.Velocity.sqrMagnitude > 0.01f;
            byte flags = broken ? (byte)2 :
                moving ? (byte)1 : (byte)0;
            if (binding.item.timerVFX != null && binding.item.timerVFX.activeSelf)
                flags |= 4;
            // A broken object with an off-screen cached update reports its cached sprite id
            // instead of the current one.
            int sprite = broken && binding.item.sprite.hasOffScreenCachedUpdate ?
                binding.item.sprite.offScreenCachedID : binding.item.sprite.spriteId;
            bool motion = (flags & 1) != 0;
            KickableSnapshot snapshot;
            // On the first capture of an id, an object sitting exactly at its initial position
            // with no flags is skipped, so untouched objects never take an entry. The table is
            // capped at 256 ids, and any id beyond that is never published.
            if (!kickableSnapshots.TryGetValue(binding.id, out snapshot))
            {
                Vector3 initial = binding.initialPosition;
                if (flags == 0 && position.x == initial.x && position.y == initial.y &&
                    position.z == initial.z) return;
                if (kickableSnapshots.Count >= 256) return;
                snapshot = new KickableSnapshot();
                kickableSnapshots.Add(binding.id, snapshot);
                kickableSnapshotList.Add(snapshot);
            }
            else if (snapshot.value.Flags == flags)
            {
                bool quiet = snapshot.value.X == position.x &&
                    snapshot.value.Y == position.y && snapshot.value.Z == position.z &&
                    snapshot.value.Sprite == sprite;
                if (!motion && quiet || kickableClock < snapshot.publishAt &&
                    (quiet || !force)) return;
            }
            // The sequence skips 0 when it wraps past uint.MaxValue.
            uint sequence = ++kickableSequence;
            if (sequence == 0) sequence = ++kickableSequence;
            snapshot.value = new KickableEvent
            {
                Id = binding.id, Sequence = sequence,
                X = position.x, Y = position.y, Z = position.z,
                Flags = flags, Sprite = sprite
            };
            // Moving objects republish at most every 0.05s and get no repeats. At-rest states wait
            // 0.75s before republishing and get 2 extra sends through ResendKickableStates, the
            // first one 0.25s later.
            snapshot.publishAt = kickableClock + (motion ? 0.05f : 0.75f);
            snapshot.repeats = motion ? 0 : 2;
            snapshot.resendAt = kickableClock + 0.25f;
            BroadcastWorldPacket(KickableWire.Build(Magic, WireRevision,
                false, snapshot.value));
        }

        /// <summary>
        /// Returns false when no snapshot is stored for the id, and true only when the stored
        /// snapshot carries the broken flag (bit 2).
        /// </summary>
        private bool HasCapturedKickableBreak(int id)
        {
            KickableSnapshot snapshot;
            return kickableSnapshots.TryGetValue(id, out snapshot) &&
                (snapshot.value.Flags & 2) != 0;
        }

        /// <summary>
        /// Host-side hook that publishes a tracked object's break immediately, bypassing the
        /// throttle.
        /// </summary>
        private void CaptureKickableBreak(Component component)
        {
            if (IsClient || !sessionStarted) return;
            KickableBinding binding = FindKickable(component);
            if (binding != null && binding.minor.IsBroken)
                CaptureKickable(binding, true);
        }

        /// <summary>
        /// Client-side receive. A known id takes the incoming state only when
        /// KickableWire.Supersedes accepts it over the stored one. A new id is added up to the 256
        /// cap and dropped beyond it. TickKickables applies the state later by comparing
        /// value.Sequence with applied.
        /// </summary>
        private void HandleKickableState(byte[] packet)
        {
            KickableEvent incoming;
            if (!IsClient || !sessionStarted ||
                !KickableWire.TryRead(packet, Magic, WireRevision,
                    false, out incoming)) return;
            KickableSnapshot current;
            if (kickableSnapshots.TryGetValue(incoming.Id, out current))
            {
                if (KickableWire.Supersedes(current.value, incoming))
                    current.value = incoming;
                return;
            }
            if (kickableSnapshots.Count >= 256) return;
            current = new KickableSnapshot { value = incoming };
            kickableSnapshots.Add(incoming.Id, current);
            kickableSnapshotList.Add(current);
        }

        /// <summary>
        /// Velocity is zeroed before the move. The rigidbody is then reinitialized so its collision
        /// shape matches the new position, and the obstacle hook runs after that.
        /// </summary>
        private static void PositionKickable(KickableBinding binding, Vector3 position)
        {
            binding.item.specRigidbody.Velocity = Vector2.zero;
            binding.item.transform.position = position;
            binding.item.specRigidbody.Reinitialize();
            OnTeleportedObstacleReinitialized(binding.item.specRigidbody);
        }

        /// <summary>
        /// Returns true when the native break may proceed: there is no binding, or the object is
        /// already broken. For an unbroken tracked object it returns false unless a stored snapshot
        /// carries the broken flag. It then searches the break clip, the impact clips and, when
        /// RollingDestroysSafely is set, the rolling-break clip. It looks for a frame from the
        /// object's own collection whose sprite equals the snapshot's sprite, and returns false
        /// when no frame matches.
        /// </summary>
        private bool PrepareKickableBreak(Component component, Vector2 position)
        {
            KickableBinding binding = FindKickable(component);
            if (binding == null || binding.minor.IsBroken) return true;
            KickableSnapshot snapshot;
            if (!kickableSnapshots.TryGetValue(binding.id, out snapshot) ||
                (snapshot.value.Flags & 2) == 0) return false;
            foreach (tk2dSpriteAnimationClip clip in binding.item.spriteAnimator
                .Library.clips)
            {
                bool rolling = binding.item.RollingDestroysSafely &&
                    clip.name == binding.item.RollingBreakAnim;
                if (!rolling && clip.name != binding.breakAnimName &&
                    Array.IndexOf(binding.item.impactAnimations, clip.name) < 0) continue;
                foreach (tk2dSpriteAnimationFrame frame in clip.frames)
                {
                    if (frame.spriteCollection !=
                        binding.item.sprite.Collection ||
                        frame.spriteId != snapshot.value.Sprite) continue;
                    // On the first matching frame, the object moves to the given position at the
                    // snapshot's Z, and the break settings are taken from that clip.
                    PositionKickable(binding, new Vector3(
                        position.x, position.y, snapshot.value.Z));
                    binding.minor.breakAnimName = clip.name;
                    // A rolling break always destroys the object and never parallels or explodes.
                    // Other breaks use the binding's saved settings. Goop is disabled in both
                    // cases.
                    binding.minor.destroyOnBreak = rolling ||
                        binding.destroyOnBreak;
                    binding.minor.makeParallelOnBreak = !rolling &&
                        binding.makeParallelOnBreak;
                    binding.minor.explodesOnBreak = !rolling &&
                        binding.explodesOnBreak;
                    binding.minor.goopsOnBreak = false;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Client-side apply. When the sprite id is outside the collection's range, the method
        /// returns without updating applied, so TickKickables retries it after 0.05s.
        /// </summary>
        private void ReplayKickable(KickableSnapshot snapshot,
            KickableBinding binding)
        {
            KickableEvent value = snapshot.value;
            if (binding.item.sprite.Collection == null ||
                value.Sprite >= binding.item.sprite.Collection.spriteDefinitions.Length)
                return;
            // The timer VFX follows bit 4, except when the object is already broken locally and
            // the snapshot is not a break.
            if (binding.item.timerVFX != null &&
                (!binding.minor.IsBroken ||
                    (value.Flags & 2) != 0))
                binding.item.timerVFX.SetActive(
                    (value.Flags & 4) != 0);
            // An object already broken locally has nothing more to apply. Marking the sequence as
            // applied stops further retries.
            if (binding.minor.IsBroken)
            {
                snapshot.applied = snapshot.value.Sequence;
                return;
            }
            PositionKickable(binding, new Vector3(value.X, value.Y, value.Z));
            // A break state goes through TryReplayEnvironmentState. When that returns false,
            // applied is left unchanged so the break is retried on a later tick.
            if ((value.Flags & 2) != 0)
            {
                byte[] packet = new byte[40];
                Array.Copy(BitConverter.GetBytes(value.Id), 0, packet, 8, 4);
                Array.Copy(BitConverter.GetBytes(value.X), 0, packet, 16, 4);
                Array.Copy(BitConverter.GetBytes(value.Y), 0, packet, 20, 4);
                packet[25] = 1;
                if (!TryReplayEnvironmentState(packet, null, false)) return;
                ClearPendingEnvironmentReplay(value.Id);
            }
            else
            {
                // The animator is stopped first so the sprite set below is not immediately
                // overwritten by a running animation.
                if (binding.item.spriteAnimator != null)
                    binding.item.spriteAnimator.Stop();
                binding.item.sprite.SetSprite(value.Sprite);
                // Moving objects are deregistered from interaction. An at-rest object whose room
                // does not list it is added to the unassigned interactables once, without
                // duplicates.
                if ((value.Flags & 1) != 0)
                    binding.item.ForceDeregister();
                else
                {
                    RoomHandler room = binding.item.transform.position
                        .GetAbsoluteRoom();
                    if (room != null && !room.IsRegistered(binding.item) &&
                        !RoomHandler.unassignedInteractableObjects.Contains(binding.item))
                        RoomHandler.unassignedInteractableObjects.Add(binding.item);
                }
            }
            snapshot.applied = value.Sequence;
        }

        /// <summary>
        /// Per-frame driver. The clock advances only while a session and scene are active, and a
        /// negative dt is treated as 0. The host captures every in-world binding unforced, then
        /// runs resends. The client walks the snapshot list from a persistent cursor, visiting each
        /// entry at most once per tick. It replays at most 16 entries whose sequence is unapplied
        /// and whose retry time is due. Example: with 20 due out of 40, 16 replay now and the rest
        /// on the next tick.
        /// </summary>
        private void TickKickables(float dt)
        {
            if (!sessionStarted || !EnvironmentSceneReady() ||
                (!IsClient && !hosting)) return;
            kickableClock += Math.Max(0f, dt);
            if (!IsClient)
            {
                foreach (KickableBinding binding in kickableBindings.Values)
                    if (KickableInWorld(binding)) CaptureKickable(binding, false);
                ResendKickableStates();
                return;
            }
            int pending = kickableSnapshotList.Count;
            int budget = 16;
            while (pending-- > 0 && budget > 0)
            {
                if (kickableCursor >= kickableSnapshotList.Count) kickableCursor = 0;
                KickableSnapshot snapshot = kickableSnapshotList[kickableCursor++];
                if (snapshot.value.Sequence == snapshot.applied ||
                    snapshot.retryAt > kickableClock) continue;
                budget--;
                // The retry time is set before the replay, so a throwing replay or a missing
                // binding waits 0.05s before the next attempt.
                snapshot.retryAt = kickableClock + 0.05f;
                KickableBinding binding = FindKickable(snapshot.value.Id);
                if (binding == null) continue;
                try { ReplayKickable(snapshot, binding); }
                catch (System.Exception ex)
                {
                    EnvironmentLogThrottled("kickable-replay",
                        "Kickable replay failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs at most once every 0.25s. It walks the list round-robin and re-broadcasts up to 8
        /// at-rest snapshots whose resendAt has passed. Moving snapshots are skipped because
        /// CaptureKickable keeps publishing them. Example: repeats=2 gives a resend at +0.25s
        /// (repeats 1), another 0.25s later (repeats 0), then one every 12s.
        /// </summary>
        private void ResendKickableStates()
        {
            if (kickableSnapshotList.Count == 0 ||
                kickableClock < kickableResendAt) return;
            kickableResendAt = kickableClock + 0.25f;
            int pending = kickableSnapshotList.Count;
            int budget = 8;
            while (pending-- > 0 && budget > 0)
            {
                if (kickableResendCursor >= kickableSnapshotList.Count)
                    kickableResendCursor = 0;
                KickableSnapshot snapshot = kickableSnapshotList[
                    kickableResendCursor++];
                if ((snapshot.value.Flags & 1) != 0 ||
                    kickableClock < snapshot.resendAt) continue;
                if (snapshot.repeats > 0) snapshot.repeats--;
                snapshot.resendAt = kickableClock +
                    (snapshot.repeats > 0 ? 0.25f : 12f);
                BroadcastWorldPacket(KickableWire.Build(Magic, WireRevision,
                    false, snapshot.value));
                budget--;
            }
        }

        /// <summary>
        /// Clears all kickable replication state. The clock and sequence counter restart at 0, and
        /// the requested-kick fields are reset.
        /// </summary>
        private void ClearKickables()
        {
            kickableSnapshots.Clear();
            kickableSnapshotList.Clear();
            kickableCursor = 0;
            kickableClock = 0f;
            kickableResendAt = 0f;
            kickableResendCursor = 0;
            kickableSequence = 0;
            requestedKickable = null;
            requestedKickerPosition = Vector2.zero;
            requestedKickSlot = 0;
        }

        /// <summary>
        /// Host-only recording of a kick sound. If the session epoch, wire session or floor has
        /// changed, TickKickableKickAudio first discards stale audio. Bindings with an id of 0 or
        /// less are counted as having no binding.
        /// </summary>
        private void CaptureKickableKickAudio(KickableBinding binding,
            int requesterSlot)
        {
            if (!hosting || IsClient || !sessionStarted) return;
            if (kickableKickAudioEpoch != sessionEpoch ||
                kickableKickAudioSession != wireSessionId ||
                kickableKickAudioFloor != hostFloorCounter)
                TickKickableKickAudio();
            if (binding == null || binding.id <= 0)
            {
                kickableKickAudioNoBinding++;
                return;
            }
            // Queued plus pending records are capped at 32. When full, the oldest record is
            // dropped: first from the pending batch, whose packet is rebuilt for the records left,
            // otherwise from the queue.
            int reserved = kickableKickAudioPending == null ? 0 :
                kickableKickAudioPending.count;
            if (kickableKickAudioQueue.Count + reserved >= 32)
            {
                if (reserved > 0)
                {
                    KickableKickAudioPending pending =
                        kickableKickAudioPending;
                    pending.start++;
                    pending.count--;
                    if (pending.count == 0)
                        kickableKickAudioPending = null;
                    else
                        pending.packet = KickableKickAudioWire.Build(0,
                            pending.records, pending.start, pending.count,
                            WireRevision);
                }
                else kickableKickAudioQueue.Dequeue();
                kickableKickAudioQueueFull++;
            }
            KickableKickAudioWire.Record record;
            record.kickId = (uint)binding.id;
            record.eventSeq = ++kickableKickAudioNextSeq;
            // A negative requester slot is clamped to 0 before validation.
            record.requesterSlot = (byte)(requesterSlot < 0 ? 0 : requesterSlot);
            if (!KickableKickAudioWire.ValidRecord(record))
            {
                kickableKickAudioNoBinding++;
                return;
            }
            kickableKickAudioQueue.Enqueue(record);
            kickableKickAudioCaptured++;
            KickableKickAudioLog("capture kick=" + record.kickId +
                " seq=" + record.eventSeq + " requester=" + record.requesterSlot);
        }

        /// <summary>
        /// Host-side sender. When the epoch, session or floor has changed, it discards everything
        /// queued or pending, counts it as not connected and stores the new markers. It does the
        /// same when not hosting, not in a session, or when the epoch or session id is unset.
        /// </summary>
        private void TickKickableKickAudio()
        {
            if (kickableKickAudioEpoch != sessionEpoch ||
                kickableKickAudioSession != wireSessionId ||
                kickableKickAudioFloor != hostFloorCounter)
            {
                kickableKickAudioSendNotConnected +=
                    kickableKickAudioQueue.Count +
                    (kickableKickAudioPending == null ?
                        0 : kickableKickAudioPending.count);
                kickableKickAudioQueue.Clear();
                kickableKickAudioPending = null;
                kickableKickAudioEpoch = sessionEpoch;
                kickableKickAudioSession = wireSessionId;
                kickableKickAudioFloor = hostFloorCounter;
            }
            if (kickableKickAudioQueue.Count == 0 &&
                kickableKickAudioPending == null) return;
            if (!hosting || IsClient || !sessionStarted || sessionEpoch == 0 ||
                wireSessionId == Guid.Empty)
            {
                kickableKickAudioSendNotConnected +=
                    kickableKickAudioQueue.Count +
                    (kickableKickAudioPending == null ?
                        0 : kickableKickAudioPending.count);
                kickableKickAudioQueue.Clear();
                kickableKickAudioPending = null;
                return;
            }
            // In the buffered state (a started gunSoulReset world below phase 3), a batch goes out
            // as one broadcast with no per-peer tracking. While a per-peer batch is still pending,
            // that batch is waited on instead.
            bool buffered = gunSoulReset != null && gunSoulReset.worldStarted &&
                gunSoulReset.frame.phase < 3;
            if (buffered && kickableKickAudioPending != null) return;
            if (kickableKickAudioPending == null)
            {
                // At most 72 records go in one packet, and the remainder stays queued. Example:
                // with 100 queued, 72 are sent now and 28 on a later tick.
                int count = kickableKickAudioQueue.Count < 72 ?
                    kickableKickAudioQueue.Count : 72;
                KickableKickAudioWire.Record[] records =
                    new KickableKickAudioWire.Record[count];
                for (int i = 0; i < count; i++)
                    records[i] = kickableKickAudioQueue.Dequeue();
                byte[] packet = KickableKickAudioWire.Build(0,
                    records, 0, count, WireRevision);
                // The records were already dequeued, so a failed build loses them and counts them
                // as failed.
                if (packet == null)
                {
                    kickableKickAudioSendFailed += count;
                    return;
                }
                if (buffered)
                {
                    if (BroadcastWorldPacket(packet))
                        kickableKickAudioBuffered += count;
                    else kickableKickAudioSendNotConnected += count;
                    return;
                }
                KickableKickAudioPending pending =
                    new KickableKickAudioPending
                    {
                        records = records,
                        count = count,
                        packet = packet
                    };
                // Targets are peers with an assigned slot, a lastRx below 8 and a sendable state.
                // With no target, the batch is dropped and counted as not connected.
                if (TransportReady)
                    foreach (KeyValuePair<PeerHandle, Peer> entry in peers)
                        if (entry.Value.assignedSlot > 0 &&
                            entry.Value.lastRx < 8f &&
                            PeerSendable(entry.Key))
                            pending.targets.Add(entry.Key);
                if (pending.targets.Count == 0)
                {
                    kickableKickAudioSendNotConnected += count;
                    return;
                }
                kickableKickAudioPending = pending;
            }
            KickableKickAudioPending current =
                kickableKickAudioPending;
            // Iterates backwards so RemoveAt does not skip entries. Peers that are gone, lost
            // their slot or went quiet are removed. Peers that cannot be sent to are kept for the
            // next tick.
            for (int i = current.targets.Count - 1; i >= 0; i--)
            {
                PeerHandle target = current.targets[i];
                Peer peer;
                if (!peers.TryGetValue(target, out peer) ||
                    peer.assignedSlot <= 0 || peer.lastRx >= 8f)
                {
                    kickableKickAudioSendNotConnected += current.count;
                    current.targets.RemoveAt(i);
                    continue;
                }
                if (!TransportReady || !PeerSendable(target)) continue;
                kickableKickAudioSendAttempts += current.count;
                SendResult result = TrySendWorldPacketToPeer(current.packet,
                    target);
                // Ok or BufferConsumed removes the target. WouldBlock and NotConnected keep it
                // silently. Any other result counts as a failure but keeps the target, so the send
                // is retried. The pending batch is cleared once every target is removed.
                if (result == SendResult.Ok ||
                    result == SendResult.BufferConsumed)
                {
                    kickableKickAudioSent += current.count;
                    current.targets.RemoveAt(i);
                }
                else if (result != SendResult.WouldBlock &&
                    result != SendResult.NotConnected)
                    kickableKickAudioSendFailed += current.count;
            }
            if (current.targets.Count == 0)
                kickableKickAudioPending = null;
        }

        /// <summary>
        /// Client-only receive. Packets that fail to parse are counted as rejected and not played.
        /// </summary>
        private void HandleKickableKickAudio(byte[] data)
        {
            if (!IsClient) return;
            byte ownerSlot;
            KickableKickAudioWire.Record[] records;
            if (!KickableKickAudioWire.TryRead(data, WireRevision,
                out ownerSlot, out records))
            {
                kickableKickAudioRejected++;
                return;
            }
            PlayKickableKickAudio(records, ownerSlot);
        }

        // Replay only this replicated sequence.  Do not consult or write the
        // host's local-player FlipTable action records.
        private void PlayKickableKickAudio(
            KickableKickAudioWire.Record[] records, byte ownerSlot)
        {
            if (records == null) return;
            for (int i = 0; i < records.Length; i++)
            {
            KickableKickAudioWire.Record record = records[i];
            kickableKickAudioReceived++;
            uint latest;
            // Deduplication per owner slot uses a wrap-aware comparison. Example: latest
            // 4294967295 and a new value of 2 give a difference of 3, so the record is accepted;
            // an equal or older value counts as a duplicate. The latest value is stored before the
            // emitter checks, so a record that cannot be played is not retried.
            if (kickableKickAudioSeen.TryGetValue(ownerSlot, out latest) &&
                unchecked((int)(record.eventSeq - latest)) <= 0)
            {
                kickableKickAudioDuplicate++;
                continue;
            }
            kickableKickAudioSeen[ownerSlot] = record.eventSeq;
            Peer emitterState;
            // Playback needs the remotePlayers entry under key 0 with a known position. Without it
            // the record is counted as missing an emitter.
            if (!remotePlayers.TryGetValue(0, out emitterState) ||
                !emitterState.hasPos)
            {
                kickableKickAudioMissingEmitter++;
                continue;
            }
            GameObject emitter = KickableKickAudioEmitter();
            if (emitter == null)
            {
                kickableKickAudioMissingEmitter++;
                continue;
            }
            Vector3 position = emitterState.netPos;
            emitter.transform.position = position;
            try
            {
                // The emitter is positioned in the sound engine before posting. If positioning
                // fails, the event is not posted.
                if (AkSoundEngine.SetObjectPosition(emitter, position.x,
                    position.y, position.z, 0f, 0f, 1f, 0f, 1f, 0f) !=
                    AKRESULT.AK_Success)
                {
                    kickableKickAudioReplayFailed++;
                    continue;
                }
                AkSoundEngine.PostEvent("Play_OBJ_table_flip_01", emitter);
                kickableKickAudioReplayed++;
                KickableKickAudioLog("replay kick=" + record.kickId +
                    " seq=" + record.eventSeq +
                    " requester=" + record.requesterSlot);
            }
            catch (System.Exception ex)
            {
                kickableKickAudioReplayFailed++;
                KickableKickAudioLog("replay failed: " + ex.Message);
            }
            }
        }

        /// <summary>
        /// Hands out 4 emitters round-robin, so a fifth call reuses the first. Each emitter is
        /// created lazily and registered with the sound engine. If registration fails or throws,
        /// the object is destroyed when needed, null is returned, and that index is tried again on
        /// its next turn.
        /// </summary>
        private GameObject KickableKickAudioEmitter()
        {
            int index = kickableKickAudioEmitterCursor;
            kickableKickAudioEmitterCursor =
                (kickableKickAudioEmitterCursor + 1) % 4;
            GameObject existing = kickableKickAudioEmitters[index];
            if (existing != null) return existing;
            try
            {
                GameObject emitter = new GameObject("EtgmKickAudio_" + index);
                if (AkSoundEngine.RegisterGameObj(emitter) !=
                    AKRESULT.AK_Success)
                {
                    UnityEngine.Object.Destroy(emitter);
                    return null;
                }
                emitter.AddComponent<OwnedAudioEmitter>();
                kickableKickAudioEmitters[index] = emitter;
                return emitter;
            }
            catch (Exception) { return null; }
        }

        private void KickableKickAudioLog(string line)
        {
            // Logging stops once the counter reaches 40 lines.
            if (kickableKickAudioLogLines >= 40)
                return;
            kickableKickAudioLogLines++;
            LogBoth("[kick-audio] " + line);
        }

        private void InstallKnifeDamageHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(KnifeShieldEffect),
                "HandleCollision"), transpiler:
                new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "KnifeDamageTranspiler"));
        }

        /// <summary>
        /// Rewrites each call to the eight-argument ApplyDamage. The HealthHaver and its eight
        /// arguments stay on the stack, then this and m_player are pushed, and the static
        /// ApplyKnifeDamage is called with the player as its final parameter. The call's labels and
        /// exception blocks move to the first new instruction, so branches into the call still land
        /// on the replacement.
        /// </summary>
        public static IEnumerable<CodeInstruction> KnifeDamageTranspiler(
            IEnumerable<CodeInstruction> original)
        {
            FieldInfo player = AccessTools.Field(typeof(KnifeShieldEffect),
                "m_player");
            MethodInfo damage = AccessTools.Method(typeof(HealthHaver),
                "ApplyDamage", new Type[] { typeof(float), typeof(Vector2),
                    typeof(string), typeof(CoreDamageTypes), typeof(DamageCategory),
                    typeof(bool), typeof(PixelCollider), typeof(bool) });
            MethodInfo applyDamage = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                "ApplyKnifeDamage");
            foreach (CodeInstruction instruction in original)
            {
                if (!instruction.Calls(damage))
                {
                    yield return instruction;
                    continue;
                }
                CodeInstruction owner = new CodeInstruction(OpCodes.Ldarg_0);
                owner.labels.AddRange(instruction.labels);
                owner.blocks.AddRange(instruction.blocks);
                yield return owner;
                yield return new CodeInstruction(OpCodes.Ldfld, player);
                yield return new CodeInstruction(OpCodes.Call, applyDamage);
            }
        }

        /// <summary>
        /// On a client, when the player is the primary player, BeforeEnemyDamage can veto the hit,
        /// and false skips the damage. On the host, damage from the primary player runs with the
        /// attribution slot set to 0, and the finally block restores the slot even if ApplyDamage
        /// throws. Every other case applies damage unchanged.
        /// </summary>
        public static void ApplyKnifeDamage(HealthHaver health, float damage,
            Vector2 direction, string sourceName, CoreDamageTypes damageTypes,
            DamageCategory damageCategory, bool ignoreInvulnerabilityFrames,
            PixelCollider hitPixelCollider, bool ignoreDamageCaps,
            PlayerController player)
        {
            EtgMultiplayerPlugin plugin = Instance;
            object hitContext = null;
            if (plugin != null && plugin.IsClient && plugin.sessionStarted &&
                player != null && GameManager.HasInstance &&
                ReferenceEquals(player, GameManager.Instance.PrimaryPlayer) &&
                !plugin.BeforeEnemyDamage(health, damage, direction, sourceName,
                    damageTypes, damageCategory, ignoreInvulnerabilityFrames,
                    hitPixelCollider, ignoreDamageCaps, 64,
                    ref hitContext))
                return;
            if (plugin != null && plugin.hosting && plugin.sessionStarted &&
                player != null && GameManager.HasInstance &&
                ReferenceEquals(player, GameManager.Instance.PrimaryPlayer))
            {
                int previous = plugin.applyingEffectAttributionSlot;
                plugin.applyingEffectAttributionSlot = 0;
                try
                {
                    health.ApplyDamage(damage, direction, sourceName, damageTypes,
                        damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider,
                        ignoreDamageCaps);
                }
                finally
                {
                    plugin.applyingEffectAttributionSlot = previous;
                }
                return;
            }
            health.ApplyDamage(damage, direction, sourceName, damageTypes,
                damageCategory, ignoreInvulnerabilityFrames, hitPixelCollider,
                ignoreDamageCaps);
        }

        private void BindLayoutBarrierConfig()
        {
            cfgBoundedGenAuthority = Config.Bind("Network",
                "BoundedGenerationBroadcast", true,
                "Use per-peer generation cursors and bounded repair; false restores the legacy broadcast for comparison.");
            cfgAllowLayoutMismatch = Config.Bind("Debug",
                "AllowLayoutMismatch", false,
                "调试：布局指纹不一致时仍然放行（默认关：不一致即全队回大厅）。");
        }

        /// <summary>
        /// The hash is cached per floor generation and epoch. A result of 0 means unavailable:
        /// there is no descriptor, the floor is not ready, or hashing threw. A computed 0 is never
        /// cached, so it is recomputed on every call.
        /// </summary>
        private uint LocalLayoutHash()
        {
            FloorDescriptor FloorDescriptor = currentFloorDescriptor;
            if (FloorDescriptor == null) return 0;
            if (localLayoutFloor == FloorDescriptor.generation &&
                localLayoutEpoch == FloorDescriptor.epoch &&
                localLayoutHash != 0) return localLayoutHash;
            if (!NativeFloorReady(FloorDescriptor)) return 0;
            try
            {
                localLayoutHash = CheckpointLayoutHash();
                localLayoutFloor = FloorDescriptor.generation;
                localLayoutEpoch = FloorDescriptor.epoch;
            }
            catch (Exception) { return 0; }
            return localLayoutHash;
        }

        private void WriteLayoutHashToFloorReady(byte[] ready)
        {
            uint hash = LocalLayoutHash();
            // The hash is written at offset 16, so the ready buffer must hold at least 20 bytes.
            Array.Copy(BitConverter.GetBytes(hash), 0, ready, 16, 4);
        }

        private void AcceptPeerLayoutHash(Peer peer, byte[] packet)
        {
            // Packets shorter than 20 bytes read as hash 0, which JudgePeerLayout treats as
            // undecided. The hash is tagged with the host's current floor counter.
            uint hash = packet.Length >= 20 ?
                BitConverter.ToUInt32(packet, 16) : 0;
            peer.layoutFloor = hostFloorCounter;
            peer.layoutHash = hash;
            JudgePeerLayout(peer);
        }

        /// <summary>
        /// Returns 1 for a match, -1 for a mismatch and 0 for undecided. Undecided covers a stale
        /// floor, a peer hash of 0, a host that is still loading, and an unavailable local hash.
        /// Logging happens once per peer per floor. On floor 1 a mismatch is counted and logged but
        /// shows no notice.
        /// </summary>
        private int JudgePeerLayout(Peer peer)
        {
            if (peer.layoutFloor != hostFloorCounter || peer.layoutHash == 0) return 0;
            uint local = hostFloorLoading ? 0u : LocalLayoutHash();
            if (local == 0) return 0;
            int outcome = peer.layoutHash == local ? 1 : -1;
            if (peer.layoutJudgedFloor != hostFloorCounter)
            {
                peer.layoutJudgedFloor = hostFloorCounter;
                if (outcome > 0)
                    LogBoth("LAYOUT-MATCH floor=" + hostFloorCounter + " slot=" +
                        peer.assignedSlot + " layout=" + local.ToString("X8"));
                else
                {
                    layoutMismatches++;
                    LogBoth("LAYOUT-MISMATCH floor=" + hostFloorCounter + " slot=" +
                        peer.assignedSlot + " host=" + local.ToString("X8") +
                        " peer=" + peer.layoutHash.ToString("X8") + " scene=" +
                        (currentFloorDescriptor == null ? "?" :
                            currentFloorDescriptor.scene) + " seed=" +
                        (currentFloorDescriptor == null ? 0 :
                            currentFloorDescriptor.seed) + " total=" +
                        layoutMismatches + " (compare generation inputs and native branches; GEN-READS includes non-layout reads)");
                    if (hostFloorCounter != 1)
                        ShowLayoutNotice(MenuText("MAP MISMATCH on floor ",
                            "地图不一致：第 ") + hostFloorCounter +
                            MenuText(" (player ", " 层（玩家 ") + peer.assignedSlot +
                            MenuText("). Logs saved.", "），已写入日志"), 12f);
                }
            }
            return outcome;
        }

        /// <summary>
        /// Beginning is allowed only on a confirmed match. An undecided or mismatched result passes
        /// only when AllowLayoutMismatch is enabled.
        /// </summary>
        private bool PeerLayoutAllowsBegin(Peer peer)
        {
            int outcome = JudgePeerLayout(peer);
            if (outcome > 0) return true;
            return cfgAllowLayoutMismatch != null && cfgAllowLayoutMismatch.Value;
        }

        /// <summary>
        /// Host-only barrier. The first mismatching peer on a floor schedules a return to the foyer
        /// 4s later in unscaled time and shows a notice. layoutMismatchFloor stops rescheduling for
        /// the same floor. While a restart is scheduled, nothing else is checked, and the -1
        /// written when it fires disarms it.
        /// </summary>
        private void TickLayoutBarrier()
        {
            if (IsClient || !hosting || !sessionStarted ||
                currentFloorDescriptor == null) return;
            if (layoutRestartAt > 0f)
            {
                if (Time.unscaledTime >= layoutRestartAt)
                {
                    layoutRestartAt = -1f;
                    LogBoth("LAYOUT-MISMATCH: returning the whole party to the foyer (floor was not identical).");
                    RestartToFoyer();
                }
                return;
            }
            if (layoutMismatchFloor == hostFloorCounter) return;
            if (cfgAllowLayoutMismatch != null && cfgAllowLayoutMismatch.Value) return;
            foreach (Peer peer in peers.Values)
            {
                if (peer.assignedSlot <= 0 || peer.layoutFloor != hostFloorCounter) continue;
                if (JudgePeerLayout(peer) >= 0) continue;
                layoutMismatchFloor = hostFloorCounter;
                layoutRestartAt = Time.unscaledTime + 4.0f;
                ShowLayoutNotice(MenuText("MAP MISMATCH (player ", "地图不一致（玩家 ") +
                    peer.assignedSlot + MenuText(
                        "): same seed, different layout. Returning to the Breach. Logs saved.",
                        "）：同种子但布局不同，正在返回大厅。已写入日志"), 14f);
                return;
            }
        }

        /// <summary>
        /// The notice is shown until unscaledTime passes layoutNoticeUntil.
        /// </summary>
        private void ShowLayoutNotice(string text, float seconds)
        {
            layoutNoticeText = text;
            layoutNoticeUntil = Time.unscaledTime + seconds;
        }
    }
}
