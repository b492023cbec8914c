/*
 * Moves two kinds of remote audio between players. The first is player impact sounds: a sender
 * batches queued records into packets, and the host checks client uplinks and rebroadcasts them.
 * Receivers filter each record per slot by generation and per-shot ordinal, buffer it, and later
 * play it through a round-robin pool of registered sound emitters. The second is authored audio: a
 * host-side delivery scope is rebuilt whenever the session, wire, epoch, floor or lease changes.
 * Queued observations go to at most three peers on independent streams, and tracked emitters
 * receive follow-up update and stop frames. All of this shares per-slot buffers, journal state and
 * lease maps, which are cleared together when the scope changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Client-side receive path for packets the host relays. Packets that fail to parse count
        /// as one rejection. Packets owned by this player's own slot are dropped, and every record
        /// in them is counted.
        /// </summary>
        private void HandlePlayerImpactAudio(byte[] data)
        {
            if (!IsClient) return;
            PlayerImpactAudioPacket packet;
            if (!PlayerImpactAudioWire.TryRead(data, (byte)WireRevision, out packet))
            {
                playerImpactRecvRejected++;
                return;
            }

            // The host-only rebroadcast must never loop back to the local
            // emitter pool.
            if (packet.ownerSlot == mySlot)
            {
                playerImpactRecvOwnSlot += packet.records.Length;
                return;
            }
            // The packet's own owner slot is used as the slot index, and PlayerImpactAcceptPacket
            // rejects anything outside 0..3.
            PlayerImpactAcceptPacket(packet, packet.ownerSlot);
        }

        /// <summary>
        /// Host-side receive path for a client's own impacts. The sender must hold an assigned slot
        /// above zero, and the packet must claim exactly that slot, so a client cannot inject
        /// records for another player.
        /// </summary>
        private void HandlePlayerImpactAudioUplink(byte[] data, Peer connection)
        {
            if (!hosting || IsClient || connection == null) return;
            int assigned = connection.assignedSlot;
            if (assigned <= 0)
            {
                playerImpactRecvOldBinding++;
                return;
            }
            PlayerImpactAudioPacket packet;
            if (!PlayerImpactAudioWire.TryRead(data, (byte)WireRevision, out packet))
            {
                playerImpactRecvRejected++;
                return;
            }
            if (packet.ownerSlot != assigned)
            {
                playerImpactRecvOldBinding++;
                return;
            }

            // Records are admitted locally first, then the unchanged bytes are rebroadcast. The
            // originating client drops its echo in HandlePlayerImpactAudio because the owner slot
            // matches its own.
            PlayerImpactAcceptPacket(packet, assigned);
            if (!BroadcastWorldPacket(data))
            {
                // A broadcast failure counts once per packet here, while the flush path counts per
                // record.
                playerImpactSendFailed++;
            }
        }

        /// <summary>
        /// Admits one packet's records into a slot's playback buffer. A packet from an older
        /// generation is dropped as a whole, and each record then passes a per-shot ordinal check
        /// before it is buffered.
        /// </summary>
        private void PlayerImpactAcceptPacket(PlayerImpactAudioPacket packet, int slotIndex)
        {
            if (slotIndex < 0 || slotIndex > 3)
            {
                playerImpactRecvRejected += packet.records.Length;
                return;
            }
            PlayerImpactReceiveSlot slot = PlayerImpactSlot(slotIndex);
            if (!PlayerImpactApplyGeneration(slot, packet.generation)) return;
            // The arrival time is taken once per packet, so every record in it feeds the offset
            // estimator with the same receiver time.
            uint receiverMillis = (uint)(Time.unscaledTime * 1000f);

            int recordIndex;
            for (recordIndex = 0; recordIndex < packet.records.Length; recordIndex++)
            {
                PlayerImpactAudioRecord record = packet.records[recordIndex];
                ushort last;
                int delta;
                if (slot.lastOrdinal.TryGetValue(record.shotId, out last))
                {
                    // Ordinals are 16-bit and wrap, so the difference is narrowed to short. For
                    // example, last 65535 and new 2 give 2 - 65535 = -65533, which narrows to 3
                    // and is accepted; last 5 and new 5 give 0, a duplicate; last 5 and new 3 give
                    // -2, out of order.
                    delta = (short)(record.ordinal - last);
                    if (delta <= 0)
                    {
                        if (delta == 0) playerImpactRecvDup++;
                        else playerImpactRecvOutOfOrder++;
                        continue;
                    }
                    // The stored ordinal only moves forward, so a late record can never rewind a
                    // shot's stream.
                    slot.lastOrdinal[record.shotId] = record.ordinal;
                }
                else
                {
                    // Each slot tracks at most 64 shot streams. Room is made before the new shot
                    // is inserted.
                    if (slot.lastOrdinal.Count >= 64)
                    {
                        // Evict the oldest stream. A full admission
                        // map must not block a fresh bounded shot stream.
                        PlayerImpactEvictShot(slot);
                    }
                    slot.lastOrdinal[record.shotId] = record.ordinal;
                    // The order queue records when a shot was first seen. Later records for the
                    // same shot do not requeue it, so eviction goes by first appearance.
                    slot.shotOrder.Enqueue(record.shotId);
                }

                playerImpactRecv++;
                // Every admitted record refines the slot's clock offset, which
                // PlayerImpactTickPlayback later uses to age buffered entries.
                slot.offset.Observe(receiverMillis, record.sourceMillis);
                // The buffer holds at most 128 entries. When it is full, the oldest buffered entry
                // is discarded to make room for the newest, and the loss is counted as capacity.
                if (slot.buffer.Count >= 128)
                {
                    slot.buffer.Dequeue();
                    playerImpactRecvCapacity++;
                }
                PlayerImpactPlayback entry;
                entry.shotId = record.shotId;
                entry.ordinal = record.ordinal;
                entry.sourceMillis = record.sourceMillis;
                entry.x = record.x;
                entry.y = record.y;
                entry.z = record.z;
                entry.token = record.token;
                slot.buffer.Enqueue(entry);
            }
        }

        /// <summary>
        /// Gates a packet on its sender generation. The first generation seen is adopted. An older
        /// one is rejected. A newer one discards everything buffered and resets the slot before
        /// adopting it. An equal one passes unchanged.
        /// </summary>
        private bool PlayerImpactApplyGeneration(PlayerImpactReceiveSlot slot, ushort generation)
        {
            if (!slot.generationKnown)
            {
                slot.generationKnown = true;
                slot.generation = generation;
                return true;
            }
            // The sign of the delta decides the case: negative is older than the stored
            // generation, positive is newer.
            int delta = PlayerImpactAudioWire.SignedGenerationDelta(generation, slot.generation);
            if (delta < 0)
            {
                playerImpactRecvOldBinding++;
                return false;
            }
            if (delta > 0)
            {
                if (slot.buffer.Count > 0) playerImpactFrameDrops += slot.buffer.Count;
                // The known flag and generation are written again right after Reset, so the slot
                // always ends up bound to the new generation.
                slot.Reset();
                slot.generationKnown = true;
                slot.generation = generation;
            }
            return true;
        }

        /// <summary>
        /// Removes shot streams in first-seen order until the map is below 64. Ids in the queue
        /// that are no longer in the map do not lower the count, so the loop keeps dequeuing.
        /// </summary>
        private void PlayerImpactEvictShot(PlayerImpactReceiveSlot slot)
        {
            while (slot.shotOrder.Count > 0 && slot.lastOrdinal.Count >= 64)
            {
                uint oldest = slot.shotOrder.Dequeue();
                if (slot.lastOrdinal.Remove(oldest) && slot.lastOrdinal.Count < 64) return;
            }
            // If the order queue runs dry while the map is still full, the whole map is cleared so
            // that a new shot can still be admitted.
            if (slot.lastOrdinal.Count >= 64) slot.lastOrdinal.Clear();
        }

        /// <summary>
        /// Sends at most 15 queued records per call. The rest stay queued for later calls. A client
        /// sends to its one manual peer, and the host broadcasts.
        /// </summary>
        private void PlayerImpactFlushSends()
        {
            if (playerImpactSendQueue.Count == 0) return;
            long started = Stopwatch.GetTimestamp();
            int count = playerImpactSendQueue.Count < 15
                ? playerImpactSendQueue.Count : 15;
            PlayerImpactAudioRecord[] records = new PlayerImpactAudioRecord[count];
            int index;
            for (index = 0; index < count; index++)
            {
                PlayerImpactPending pending = playerImpactSendQueue.Dequeue();
                records[index].shotId = pending.shotId;
                records[index].ordinal = pending.ordinal;
                records[index].sourceMillis = pending.sourceMillis;
                records[index].x = pending.x;
                records[index].y = pending.y;
                records[index].z = pending.z;
                records[index].token = pending.token;
            }
            // Records are stamped with this player's capture slot and current generation, which
            // receivers check in PlayerImpactApplyGeneration.
            byte[] payload = PlayerImpactAudioWire.Encode((byte)playerImpactCaptureSlot,
                playerImpactGeneration, records, 0, count, WireRevision);
            if (payload == null)
            {
                // The records have already been dequeued, so when encoding fails they are counted
                // as failed and not put back.
                playerImpactSendFailed += count;
                return;
            }
            bool ok = false;
            if (IsClient)
            {
                if (!HasManualPeer)
                {
                    playerImpactSendNotConnected += count;
                }
                else
                {
                    SendResult sent = TrySendWorldPacketToPeer(payload, manualPeer);
                    // Each send result goes to its own counter, and only Sent marks the batch as
                    // delivered. The counters grow by the record count, not by one packet.
                    if (sent == SendResult.Sent) ok = true;
                    else if (sent == SendResult.NotConnected) playerImpactSendNotConnected += count;
                    else if (sent == SendResult.WouldBlock || sent == SendResult.BufferConsumed)
                        playerImpactSendWouldBlock += count;
                    else playerImpactSendFailed += count;
                }
            }
            else
            {
                // On the host, a false broadcast result is counted as not connected for every
                // record.
                ok = BroadcastWorldPacket(payload);
                if (!ok) playerImpactSendNotConnected += count;
            }
            if (ok) { playerImpactSent += count; playerImpactPackets++; playerImpactBytes += payload.Length; }
            // Time is added for every call that gets past encoding, whether the send worked or
            // not.
            playerImpactSendTicks += Stopwatch.GetTimestamp() - started;
        }

        /// <summary>
        /// Drains the slot buffers in slot order 0 to 3. At most 32 successful plays are allowed
        /// per call, shared by all slots, so earlier slots are served first when the budget is
        /// tight.
        /// </summary>
        private void PlayerImpactTickPlayback()
        {
            long started = Stopwatch.GetTimestamp();
            int played = 0;
            int slotIndex;
            for (slotIndex = 0; slotIndex < 4; slotIndex++)
            {
                PlayerImpactReceiveSlot slot = playerImpactSlots[slotIndex];
                if (slot == null) continue;
                // The clock is sampled per slot, just before that slot's buffer is drained.
                uint nowMillis = (uint)(Time.unscaledTime * 1000f);
                while (played < 32 && slot.buffer.Count > 0)
                {
                    PlayerImpactPlayback entry = slot.buffer.Dequeue();
                    int age;
                    // Entries older than 500 ms by the slot's offset estimate are dropped. If
                    // TryAgeMs has no estimate yet, the entry plays whatever its age.
                    if (slot.offset.TryAgeMs(nowMillis, entry.sourceMillis, out age) && age > 500)
                    {
                        playerImpactRecvStale++;
                        // Stale entries and failed plays do not use the 32-play budget, so a long
                        // stale backlog is drained in the same call.
                        continue;
                    }
                    if (!PlayerImpactPlayEvent(entry))
                    {
                        playerImpactPlayFailures++;
                        continue;
                    }
                    playerImpactPlayed++;
                    played++;
                }
            }
            playerImpactPlayTicks += Stopwatch.GetTimestamp() - started;
        }

        /// <summary>
        /// Plays one buffered impact. It takes the next pooled emitter, resolves the token to an
        /// event name, places the emitter both as a Unity transform and as a sound engine object,
        /// and then posts the event. Any failure or exception returns false.
        /// </summary>
        private bool PlayerImpactPlayEvent(PlayerImpactPlayback entry)
        {
            GameObject emitter = PlayerImpactNextEmitter();
            if (emitter == null) { playerImpactEmitterPoolExhausted++; return false; }
            // Unknown tokens play nothing.
            string eventName = PlayerImpactAudioWire.BuildEventName(entry.token);
            if (String.IsNullOrEmpty(eventName)) return false;
            emitter.transform.position = new Vector3(entry.x, entry.y, entry.z);
            try
            {
                // The orientation passed is front (0,0,1) and top (0,1,0). If setting the position
                // fails, the event is not posted.
                AKRESULT position = AkSoundEngine.SetObjectPosition(emitter,
                    entry.x, entry.y, entry.z, 0f, 0f, 1f, 0f, 1f, 0f);
                if (position != AKRESULT.AK_Success) return false;
                // The depth counter is raised only while PostEvent runs, and the finally block
                // lowers it again even if the post throws, so other code can see that a native
                // post is in progress.
                playerImpactNativePlaybackDepth++;
                try { AkSoundEngine.PostEvent(eventName, emitter); }
                finally { playerImpactNativePlaybackDepth--; }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Hands out emitters round-robin. On the first call it tries once to create every pool
        /// entry. The cursor always advances, and an empty entry is retried when its turn comes, so
        /// a missing emitter is created later rather than skipped for good.
        /// </summary>
        private GameObject PlayerImpactNextEmitter()
        {
            if (!playerImpactEmittersAttempted)
            {
                playerImpactEmittersAttempted = true;
                int preallocateIndex;
                for (preallocateIndex = 0; preallocateIndex < playerImpactEmitters.Length; preallocateIndex++)
                    PlayerImpactEnsureEmitter(preallocateIndex);
            }
            int index = playerImpactEmitterCursor;
            playerImpactEmitterCursor = (playerImpactEmitterCursor + 1) % playerImpactEmitters.Length;
            if (playerImpactEmitters[index] == null)
            {
                PlayerImpactEnsureEmitter(index);
            }
            return playerImpactEmitters[index];
        }

        /// <summary>
        /// Creates and registers one pooled emitter if the entry is empty. If registration or
        /// creation fails, the entry stays null, any object already made is destroyed, and the
        /// pool-exhausted counter rises.
        /// </summary>
        private void PlayerImpactEnsureEmitter(int index)
        {
            if (playerImpactEmitters[index] != null) return;
            try
            {
                GameObject emitter = new GameObject("EtgmImpactAudio_" + index);
                if (AkSoundEngine.RegisterGameObj(emitter) != AKRESULT.AK_Success)
                {
                    playerImpactEmitterPoolExhausted++;
                    UnityEngine.Object.Destroy(emitter);
                    return;
                }
                emitter.AddComponent<OwnedAudioEmitter>();
                playerImpactEmitters[index] = emitter;
            }
            catch (Exception) { playerImpactEmitterPoolExhausted++; }
        }

        /// <summary>
        /// Logs all impact and transport counters, only when verbose logs are enabled and at most
        /// once per 10 seconds of unscaled time. A negative last-log time makes the first call log
        /// at once.
        /// </summary>
        private void PlayerImpactTickDiagnostics()
        {
            if (!verboseLogs) return;
            float now = Time.unscaledTime;
            if (playerImpactDiagnosticAt >= 0f && now - playerImpactDiagnosticAt < 10f) return;
            playerImpactDiagnosticAt = now;
            LogBoth("[impact-audio] captured=" + playerImpactCaptured + " sent=" + playerImpactSent +
                " recv=" + playerImpactRecv + " played=" + playerImpactPlayed +
                " bytes=" + playerImpactBytes + " packets=" + playerImpactPackets +
                " queueFull=" + playerImpactSendQueueFull +
                " stale=" + (playerImpactSendStale + playerImpactRecvStale) +
                " capacity=" + playerImpactRecvCapacity +
                " dup=" + playerImpactRecvDup +
                " outOfOrder=" + playerImpactRecvOutOfOrder +
                " oldBinding=" + playerImpactRecvOldBinding +
                " ownSlot=" + playerImpactRecvOwnSlot +
                " nameRejected=" + playerImpactNameRejected +
                " ownerRejected=" + playerImpactOwnerRejected +
                " originRejects=" + playerImpactOriginRejects +
                " streamEvicted=" + playerImpactStreamEvicted +
                " ordinalExhausted=" + playerImpactOrdinalExhausted +
                " captureFailures=" + playerImpactCaptureFailures +
                " captureTicks=" + playerImpactCaptureTicks +
                " sendTicks=" + playerImpactSendTicks +
                " playTicks=" + playerImpactPlayTicks +
                " frameDrops=" + playerImpactFrameDrops +
                " pumpOverflow=" + pumpOverflow +
                " notConnected=" + playerImpactSendNotConnected +
                " wouldBlock=" + playerImpactSendWouldBlock +
                " sendFailed=" + playerImpactSendFailed +
                " emitterPoolExhausted=" + playerImpactEmitterPoolExhausted +
                " playFailures=" + playerImpactPlayFailures);
        }

        /// <summary>
        /// Resets all authored-audio transport state: peer deliveries, lease identity maps,
        /// uplinks, the inbox and playback. It also marks a baseline as needed.
        /// </summary>
        private void ClearAuthoredAudioTransport()
        {
            // A fresh object lease is required across ANY reset whose epoch,
            // wire, floor, or direction could leave a current old reference.
            authoredAudioPeers.Clear();
            authoredAudioOwnerIds.Clear();
            authoredAudioEmitterIds.Clear();
            authoredAudioGunOwnerIds.Clear();
            authoredAudioGunEmitterIds.Clear();
            authoredAudioLeasePruneAt = 0f;
            ClearAuthoredAudioUplinks();
            ClearAuthoredAudioUplinkSend();
            authoredAudioInbox.Clear();
            authoredAudioDeliveryScopeSet = false;
            // A new lease object means any flush loop holding the previous reference sees
            // ReferenceEquals fail and stops at once.
            authoredAudioDeliveryLease = new object();
            // Clearing the stored capture lease, together with the scope flag being false, makes
            // the next scope check record the current lease without comparing it.
            authoredAudioDeliveryCaptureLease = null;
            authoredAudioDeliveryNeedsBaseline = true;
            ClearAuthoredAudioPlayback();
        }

        /// <summary>
        /// Returns whether authored-audio delivery may run this frame, and rebinds the scope when
        /// its identity changes. A client's floor comes from myFloor, and the host's from
        /// hostFloorCounter.
        /// </summary>
        private bool EnsureAuthoredAudioDeliveryScope()
        {
            int expectedFloor = IsClient ? myFloor : hostFloorCounter;
            // Delivery is inactive if this is not the live instance, the session has not started,
            // neither role applies, or the epoch, floor or wire id is unset. On the host it is
            // also inactive when no capture origin plugin exists.
            if (!ReferenceEquals(Instance, this) || !sessionStarted ||
                ((!IsClient && !hosting) || sessionEpoch == 0u || expectedFloor <= 0 ||
                 wireSessionId == Guid.Empty ||
                 (!IsClient && CaptureAuthoredAudioOrigin().plugin == null)))
            {
                // A scope that was previously set is torn down completely. Otherwise only a
                // baseline is requested and pending playback cleanup is drained.
                if (authoredAudioDeliveryScopeSet || authoredAudioUplinkScopeSet)
                    ClearAuthoredAudioTransport();
                else
                {
                    authoredAudioDeliveryNeedsBaseline = true;
                    DrainAuthoredAudioPlaybackCleanup();
                }
                return false;
            }
            // Any change in role, wire id, epoch, floor, the client's host peer or the host's
            // capture lease (compared by reference) clears all transport state before the new
            // identity is stored.
            if (authoredAudioDeliveryScopeSet && (authoredAudioDeliveryClient != IsClient ||
                authoredAudioDeliveryWire != wireSessionId || authoredAudioDeliveryEpoch != sessionEpoch ||
                authoredAudioDeliveryFloor != expectedFloor ||
                (IsClient && !authoredAudioDeliveryHost.Equals(manualPeer)) ||
                (!IsClient && !ReferenceEquals(authoredAudioDeliveryCaptureLease, authoredAudioCaptureLease))))
                ClearAuthoredAudioTransport();
            authoredAudioDeliveryScopeSet = true;
            authoredAudioDeliveryClient = IsClient;
            authoredAudioDeliveryWire = wireSessionId;
            authoredAudioDeliveryEpoch = sessionEpoch;
            authoredAudioDeliveryFloor = expectedFloor;
            authoredAudioDeliveryHost = manualPeer;
            authoredAudioDeliveryCaptureLease = authoredAudioCaptureLease;
            return true;
        }

        /// <summary>
        /// Per-frame entry point. Cleanup is drained even when delivery is inactive. A client runs
        /// playback and then uplink sending. The host runs delivery and then uplink endpoints.
        /// </summary>
        private void TickAuthoredAudioTransport()
        {
            bool active = EnsureAuthoredAudioDeliveryScope();
            DrainAuthoredAudioPlaybackCleanup();
            if (!active) return;
            AuthoredAudioValidateGunTenures();
            if (IsClient)
            {
                TickAuthoredAudioPlayback();
                TickAuthoredAudioUplinkSend();
                return;
            }
            // The busy flag blocks a re-entrant host tick while delivery is running. The finally
            // block empties the scratch lists and releases the flag even when delivery throws.
            if (authoredAudioHostDeliveryBusy) return;
            authoredAudioHostDeliveryBusy = true;
            try
            {
                TickAuthoredAudioHostDelivery();
                TickAuthoredAudioUplinkEndpoints();
            }
            finally
            {
                // Per-frame scratch only.
                authoredAudioExpiredPeers.Clear();
                authoredAudioDestinations.Clear();
                authoredAudioPackets.Clear();
                authoredAudioSendPeers.Clear();
                authoredAudioEndpoints.Clear();
                authoredAudioRetiredRelays.Clear();
                authoredAudioHostDeliveryBusy = false;
            }
        }

        /// <summary>
        /// Returns true only to hold back one specific observation — site 5, kind 1, that exact
        /// event name — from a destination whose player is far away. Every other observation, and
        /// any case without a fresh, admitted, same-floor pose and room footprint, returns false
        /// and is delivered.
        /// </summary>
        private bool OutsideAuthoredAudioRange(Peer destination, byte site, byte kind, string name, float x, float y)
        {
            const byte BlankReportSite = 5;
            const string BlankReportEvent = "Play_WPN_duelingpistol_impact_01";
            if (site != BlankReportSite || kind != 1 ||
                name != BlankReportEvent) return false;
            Peer expected;
            if (!remotePlayers.TryGetValue(destination.assignedSlot, out expected) ||
                !RemoteIdentityAdmitted(destination.assignedSlot, destination.originBinding, expected) ||
                !expected.hasPos || expected.floor != hostFloorCounter ||
                !expected.roomFootprint.Present) return false;
            float age = Time.unscaledTime - expected.poseUpdatedAt;
            // Written as !(age >= 0f) so that a NaN age, as well as a negative one, also delivers.
            // A pose older than 0.25 s delivers too.
            if (!(age >= 0f) || age > 0.25f) return false;

            RoomFootprint room = expected.roomFootprint;
            // x is measured from the footprint's horizontal midpoint, (MinX + MaxX + 1) / 32, and
            // y from MinY / 16.
            float dx = x - (room.MinX + room.MaxX + 1) / 32f;
            float dy = y - room.MinY / 16f;
            double limit = 60d + 8d * Math.Sqrt(2d);
            // The test is an ellipse, with y distances weighted twice. The limit is 60 + 8√2 ≈
            // 71.31, so limit² ≈ 5085.6. With dy = 0, dx = 72 gives 5184, which is outside; with
            // dx = 0 the cutoff is dy ≈ 50.4.
            return dx * dx + 2f * dy * dy > (limit * limit);
        }

        /// <summary>
        /// Host delivery for one frame. It syncs the per-peer deliveries with live connections,
        /// runs lifecycle updates, moves journal observations into per-peer send queues, and
        /// flushes a few packets per peer.
        /// </summary>
        private void TickAuthoredAudioHostDelivery()
        {
            // The lease is captured now so the flush loop can tell whether a send caused a
            // transport reset.
            object scope = authoredAudioDeliveryLease;
            List<PeerHandle> expired = authoredAudioExpiredPeers;
            expired.Clear();
            foreach (KeyValuePair<PeerHandle, AuthoredAudioPeerDelivery> delivery in authoredAudioPeers)
            {
                Peer connection;
                // A delivery expires if its handle is gone, now maps to a different Peer object,
                // holds a slot outside 1..3, or its lastRx exceeds 8. Removals are collected first
                // because the dictionary cannot change while it is being enumerated.
                if (!peers.TryGetValue(delivery.Key, out connection) ||
                    !ReferenceEquals(connection, delivery.Value.connection) ||
                    connection.assignedSlot <= 0 ||
                    connection.assignedSlot > 3 ||
                    connection.lastRx > 8f)
                    expired.Add(delivery.Key);
            }
            foreach (PeerHandle key in expired)
            {
                authoredAudioPeers.Remove(key);
                authoredAudioDeliveryNeedsBaseline = true;
            }
            foreach (KeyValuePair<PeerHandle, Peer> candidate in peers)
            {
                if (candidate.Value.assignedSlot <= 0 ||
                    candidate.Value.assignedSlot > 3 ||
                    candidate.Value.lastRx > 8f ||
                    authoredAudioPeers.ContainsKey(candidate.Key)) continue;
                // At most three peers get deliveries. A peer turned away, because the limit is
                // reached or the stream counter is spent, still requests a baseline and is retried
                // on later ticks.
                if (authoredAudioPeers.Count >= 3 ||
                    authoredAudioNextStream == ulong.MaxValue)
                {
                    authoredAudioDeliveryNeedsBaseline = true;
                    continue;
                }
                authoredAudioPeers.Add(candidate.Key, new AuthoredAudioPeerDelivery
                {
                    connection = candidate.Value,
                    sender = new AuthoredAudioDeliverySender(
                        ++authoredAudioNextStream, WireRevision)
                });
                authoredAudioDeliveryNeedsBaseline = true;
            }
            PruneAuthoredAudioLeaseIdentities();
            authoredAudioDeliveryNeedsBaseline |= authoredAudioJournal.NeedsBaseline;
            // Lifecycle updates for tracked emitters run before new observations are added.
            foreach (AuthoredAudioPeerDelivery delivery in authoredAudioPeers.Values)
                TickAuthoredAudioEmitterLifecycle(delivery);

            // New observations are taken only when no posts are in flight. Up to 32 journal
            // entries are handled per tick.
            if (authoredAudioPostsInFlight == 0)
            {
                int originations;
                for (originations = 0; originations < 32; originations++)
                {
                    ulong sequence;
                    AuthoredAudioObservation observation;
                    // Entries are peeked and acknowledged only once handled. A break leaves the
                    // head entry in place to be retried on the next tick.
                    if (!authoredAudioJournal.TryPeek(out sequence, out observation)) break;
                    // A stale observation, or one with no peers to receive it, is dropped and a
                    // baseline is requested.
                    if (!AuthoredAudioObservationCurrent(observation) || authoredAudioPeers.Count == 0)
                    {
                        authoredAudioDeliveryNeedsBaseline = true;
                        authoredAudioJournal.Acknowledge(sequence);
                        continue;
                    }
                    bool capacity = true;
                    List<AuthoredAudioPeerDelivery> destinations = authoredAudioDestinations;
                    destinations.Clear();
                    foreach (AuthoredAudioPeerDelivery peer in authoredAudioPeers.Values)
                    {
                        if (OutsideAuthoredAudioRange(
                            peer.connection, observation.site, observation.frameKind,
                            observation.eventName, observation.x, observation.y)) continue;
                        destinations.Add(peer);
                        if (!peer.sender.CanEnqueue) capacity = false;
                    }
                    // If any chosen destination's send queue is full, the whole observation waits,
                    // so that no peer gets it ahead of the others.
                    if (!capacity) break;
                    // When range filtering removes every destination, the observation is
                    // acknowledged without asking for a baseline.
                    if (destinations.Count == 0)
                    {
                        authoredAudioJournal.Acknowledge(sequence);
                        continue;
                    }
                    AuthoredAudioDeliveryWire.Frame frame;
                    if (!TryMakeAuthoredAudioDelivery(observation, out frame))
                    {
                        authoredAudioDeliveryNeedsBaseline = true;
                        authoredAudioJournal.Acknowledge(sequence);
                        continue;
                    }
                    foreach (AuthoredAudioPeerDelivery peer in destinations)
                    {
                        // Each peer tracks at most 128 emitter leases. A new lease that would go
                        // past this on any destination holds the observation back.
                        if (!peer.emitters.ContainsKey(frame.EmitterLease) &&
                            peer.emitters.Count >= 128)
                        {
                            capacity = false;
                            break;
                        }
                    }
                    if (!capacity) break;
                    // Encode each destination's independent stream/sequence
                    // before any destination's send queue is touched.
                    List<byte[]> packets = authoredAudioPackets;
                    packets.Clear();
                    foreach (AuthoredAudioPeerDelivery peer in destinations)
                    {
                        frame.Stream = peer.sender.Stream;
                        frame.Sequence = peer.sender.NextSequence;
                        packets.Add(AuthoredAudioDeliveryWire.Encode(
                            frame, WireRevision));
                    }
                    for (int index = 0; index < destinations.Count; index++)
                    {
                        AuthoredAudioPeerDelivery peer = destinations[index];
                        // Queue room and emitter room were confirmed for every destination
                        // beforehand, so a refused enqueue here is treated as a broken invariant
                        // and throws.
                        if (!peer.sender.EnqueueOwned(packets[index]))
                            throw new InvalidOperationException(
                                "Authored audio atomic handoff invariant");
                        AuthoredAudioTrackedEmitter tracked;
                        if (!peer.emitters.TryGetValue(frame.EmitterLease, out tracked))
                        {
                            tracked = new AuthoredAudioTrackedEmitter();
                            peer.emitters.Add(frame.EmitterLease, tracked);
                            // A lease enters a peer's lifecycle queue only once, when it is first
                            // tracked.
                            peer.lifecycle.Enqueue(frame.EmitterLease);
                        }
                        else if (observation.sourceKind == 2 && tracked.sourceKind == 1)
                        {
                            // A kind 2 observation does not overwrite a lease already tracked as
                            // kind 1. Its packet is still queued.
                            continue;
                        }
                        tracked.frame = frame;
                        tracked.owner = observation.owner;
                        tracked.emitter = observation.emitterOwner;
                        tracked.sourceKind = observation.sourceKind;
                        tracked.gun = observation.gunSource;
                        // Records the observation time for the tracker that later gates position
                        // polling in the lifecycle pass.
                        tracked.position.Observe(Time.realtimeSinceStartup);
                    }
                    if (observation.sourceKind == 0)
                    {
                        // The identity maps hold reference objects, so assigning through the
                        // looked-up entries changes the stored identities. Both entries must
                        // already exist, because a missing key throws.
                        authoredAudioOwnerIds[observation.owner.lease].owner = observation.owner;
                        AuthoredAudioLeaseIdentity identity = authoredAudioEmitterIds[
                            new AuthoredAudioEmitterKey
                            {
                                owner = observation.owner.lease,
                                emitter = observation.emitterOwner.lease
                            }];
                        identity.owner = observation.owner;
                        identity.emitter = observation.emitterOwner;
                    }
                    authoredAudioJournal.Acknowledge(sequence);
                }
            }

            float now = Time.realtimeSinceStartup;
            authoredAudioDestinations.Clear();
            authoredAudioPackets.Clear();
            authoredAudioSendPeers.Clear();
            // The peer list is copied first because a send can trigger a scope reset that clears
            // authoredAudioPeers during the loop.
            authoredAudioSendPeers.AddRange(authoredAudioPeers.Values);
            foreach (AuthoredAudioPeerDelivery peer in authoredAudioSendPeers)
            {
                // Each peer gets at most 8 packets per tick. After every send attempt the scope,
                // role and lease are checked again, and any change ends the whole flush.
                for (int attempts = 0; attempts < 8; attempts++)
                {
                    if (!TryFlushAuthoredAudioPacket(peer.sender, peer.connection.handle, now)) break;
                    if (!EnsureAuthoredAudioDeliveryScope() || IsClient ||
                        !ReferenceEquals(scope, authoredAudioDeliveryLease)) return;
                    Peer current;
                    // If the peer's handle now maps to a different connection object, only that
                    // peer's flush stops.
                    if (!peers.TryGetValue(peer.connection.handle, out current) ||
                        !ReferenceEquals(current, peer.connection)) break;
                }
            }
        }

        /// <summary>
        /// Returns true whenever a send was attempted, whether or not it succeeded, so the caller
        /// keeps flushing. Sent runs in finally, so the sender learns the outcome even if sending
        /// throws.
        /// </summary>
        private bool TryFlushAuthoredAudioPacket(AuthoredAudioDeliverySender sender, PeerHandle target, float now)
        {
            ulong token;
            byte[] payload;
            if (!sender.TryBeginSend(now, out token, out payload)) return false;
            bool success = false;
            try { success = TrySendWorldPacketToPeer(payload, target) == SendResult.Sent; }
            finally { sender.Sent(token, now, success); }
            return true;
        }

        /// <summary>
        /// Walks one peer's tracked leases in queue order. For each lease it sends an update frame
        /// when the emitter has moved, or a stop frame when its source is no longer current. Leases
        /// that stay live go back to the end of the queue.
        /// </summary>
        private void TickAuthoredAudioEmitterLifecycle(AuthoredAudioPeerDelivery peer)
        {
            const byte UpdateKind = 3;
            const byte StopKind = 4;
            float wallNow = Time.realtimeSinceStartup;
            // The budget is capped by the queue length at the start, so a lease put back this tick
            // is not visited twice. For example, 5 leases allow 5 iterations even if all are put
            // back.
            int budget = Math.Min(32,
                peer.lifecycle.Count);
            for (int iteration = 0; iteration < budget; iteration++)
            {
                // No extra cleanup sequence is consumed without packet room.
                if (!peer.sender.CanEnqueue) return;
                ulong updateLease = peer.lifecycle.Dequeue();
                AuthoredAudioTrackedEmitter entry;
                // A lease already removed from the emitters map is left out of the queue for good.
                if (!peer.emitters.TryGetValue(updateLease, out entry)) continue;

                AuthoredAudioDeliveryWire.Frame frame = entry.frame;
                bool stop;
                bool moved;
                if (entry.sourceKind == 0)
                {
                    // Enemy-owned emitters, kind 0, stop once either the owner or the emitter
                    // object is no longer current.
                    stop = !AuthoredAudioEnemyOwnerCurrent(entry.owner, entry.owner.source, entry.owner.site) ||
                        !AuthoredAudioEmitterOwnerCurrent(entry.emitter, entry.emitter.emitter);
                    moved = stop;
                    if (!stop)
                    {
                        // Defer while posts are in flight or the journal holds work.
                        if (authoredAudioPostsInFlight != 0 ||
                            authoredAudioJournal.Count != 0)
                        {
                            peer.lifecycle.Enqueue(updateLease);
                            continue;
                        }
                        try
                        {
                            // Poll decides whether it is time to sample a position. A lease that
                            // is not yet due simply goes back in the queue.
                            if (!entry.position.Poll(wallNow, entry.emitter.emitter))
                            {
                                peer.lifecycle.Enqueue(updateLease);
                                continue;
                            }
                            Vector3 current = entry.emitter.emitter.transform.position;
                            // A non-finite position is never put on the wire. It requests a
                            // baseline and is sampled again later.
                            if (!AuthoredAudioDeliveryWire.Finite(current.x) ||
                                !AuthoredAudioDeliveryWire.Finite(current.y) ||
                                !AuthoredAudioDeliveryWire.Finite(current.z))
                            {
                                authoredAudioDeliveryNeedsBaseline = true;
                                peer.lifecycle.Enqueue(updateLease);
                                continue;
                            }
                            // Moved compares against the last frame queued for this peer, and
                            // entry.frame is updated after queuing, so small changes since the
                            // last send do not build up unnoticed.
                            moved = AuthoredAudioPositionTracker.Moved(frame, current);
                            if (moved)
                            {
                                frame.X = current.x;
                                frame.Y = current.y;
                                frame.Z = current.z;
                                frame.Kind = UpdateKind;
                            }
                        }
                        catch
                        {
                            authoredAudioDeliveryNeedsBaseline = true;
                            peer.lifecycle.Enqueue(updateLease);
                            continue;
                        }
                    }
                }
                else
                {
                    // Gun sources stop when the entry was relayed or the gun source is no longer
                    // current.
                    bool gunSource = !entry.relayed && AuthoredAudioGunSourceCurrent(entry.gun);
                    stop = !gunSource;
                    moved = stop;
                    // Kind 2 entries never send updates. While their gun stays current, moved
                    // stays false and they are only put back in the queue.
                    if (gunSource && entry.sourceKind != 2) // finite endpoint positions are immutable
                    {
                        if (authoredAudioPostsInFlight != 0 ||
                            authoredAudioJournal.Count != 0)
                        {
                            peer.lifecycle.Enqueue(updateLease);
                            continue;
                        }
                        GameObject gunObject = AuthoredAudioGunObject(entry.gun.gun);
                        // A gun source whose object cannot be found is stopped.
                        if (gunObject == null) stop = true;
                        else
                        {
                            try
                            {
                                if (!entry.position.Poll(wallNow, entry.emitter.emitter))
                                {
                                    peer.lifecycle.Enqueue(updateLease);
                                    continue;
                                }
                                Vector3 current = gunObject.transform.position;
                                if (!AuthoredAudioDeliveryWire.Finite(current.x) ||
                                    !AuthoredAudioDeliveryWire.Finite(current.y) ||
                                    !AuthoredAudioDeliveryWire.Finite(current.z))
                                {
                                    authoredAudioDeliveryNeedsBaseline = true;
                                    peer.lifecycle.Enqueue(updateLease);
                                    continue;
                                }
                                moved = AuthoredAudioPositionTracker.Moved(frame, current);
                                if (moved)
                                {
                                    frame.X = current.x;
                                    frame.Y = current.y;
                                    frame.Z = current.z;
                                    frame.Kind = UpdateKind;
                                }
                            }
                            catch
                            {
                                authoredAudioDeliveryNeedsBaseline = true;
                                peer.lifecycle.Enqueue(updateLease);
                                continue;
                            }
                        }
                    }
                }

                // A stop always sends a frame, and the stop kind takes priority over any update
                // kind set above.
                if (stop) moved = true;
                if (moved)
                {
                    frame.Kind = stop
                        ? StopKind
                        : UpdateKind;
                    frame.Stream = peer.sender.Stream;
                    frame.Sequence = peer.sender.NextSequence;
                    // CanEnqueue was checked at the top of this iteration, so a refused enqueue
                    // throws as a broken invariant.
                    if (!peer.sender.EnqueueOwned(
                        AuthoredAudioDeliveryWire.Encode(frame, WireRevision)))
                        throw new InvalidOperationException(
                            "Authored audio lifecycle handoff invariant");
                    entry.frame = frame;
                }
                if (stop)
                {
                    // A stopped lease is dropped from tracking and not put back in the queue.
                    peer.emitters.Remove(updateLease);
                    if (entry.sourceKind == 0)
                    {
                        AuthoredAudioEmitterKey key = new AuthoredAudioEmitterKey
                        {
                            owner = entry.owner.lease,
                            emitter = entry.emitter.lease
                        };
                        AuthoredAudioLeaseIdentity mapped;
                        // The emitter identity is removed only if it still maps to this lease, so
                        // a newer lease under the same owner and emitter key is kept.
                        if (authoredAudioEmitterIds.TryGetValue(key, out mapped) &&
                            mapped.id == updateLease)
                            authoredAudioEmitterIds.Remove(key);
                    }
                }
                else peer.lifecycle.Enqueue(updateLease);
            }
        }
    }
}
