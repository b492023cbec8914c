/*
 * Host code samples the smoke particle systems of live enemies that carry the Cannonbalrog eye
 * GUID into capped per-enemy captures, and queues those frames into a sender that pumps them to
 * active peers within the work governor's budget. Client code feeds incoming packets into a replay
 * that reassembles frames, binds one stream per enemy id to the local replica and the player's
 * room, and draws each new complete frame on a visual built from the enemy prefab. Host, floor,
 * session and monotonic-clock checks reset or close this state whenever the world changes. The
 * second half installs Harmony postfixes that turn circle-burst challenge tells and bullets into
 * numbered host waves, which are re-broadcast every tick under a throttle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Logging;
using FullSerializer;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// True only for an id between 0 and TrapOwnerFamily whose state is on the host's current
        /// floor and is not tombstoned, and whose actor exists, has the eye GUID, is not a
        /// companion, is not gone and is not dead. An actor with no healthHaver still counts as
        /// alive.
        /// </summary>
        private bool CannonbalrogSmokeOwner(int id, EnemyState state) {
            if (id < 0 || id > TrapOwnerFamily || state == null || state.floor != hostFloorCounter ||
                IsEnemyTombstoned(id)) return false;
            AIActor a = state.actor;
            return a && a.EnemyGuid == CannonbalrogEyeGuid && !a.CompanionOwner && !a.IsGone &&
                (!a.healthHaver || !a.healthHaver.IsDead);
        }
        private void TickCannonbalrogSmokeCaptures() {
            // cannonbalrogSmokeRoutine stays set while the coroutine runs, so at most one observer
            // is started until ClearCannonbalrogSmokeCaptures nulls it.
            if (!HasLiveBosses || cannonbalrogSmokeRoutine != null || !CanCaptureCannonbalrogSmoke()) return;
            // The generation object is passed in, and ClearCannonbalrogSmokeCaptures swaps it for
            // a new one when it stops the routine.
            cannonbalrogSmokeRoutine = StartCoroutine(ObserveCannonbalrogSmoke(cannonbalrogSmokeGeneration));
        }
        private void SampleCannonbalrogSmokeCaptures() {
            // The first pass ends captures whose enemy left the floor, dropped out of enemyStates,
            // stopped qualifying, or now maps to a different actor object, for example a reused
            // id. Ended captures stay in the dictionary.
            foreach (CannonbalrogSmokeCapture capture in cannonbalrogSmokeCaptures.Values) {
                if (capture.closed) continue;
                EnemyState state;
                if (capture.floor != hostFloorCounter || !enemyStates.TryGetValue(capture.id, out state) ||
                    !CannonbalrogSmokeOwner(capture.id, state) || !ReferenceEquals(state.actor, capture.actor))
                    EndCannonbalrogSmokeCapture(capture);
            }
            foreach (KeyValuePair<int, EnemyState> pair in enemyStates) {
                if (!CannonbalrogSmokeOwner(pair.Key, pair.Value)) continue;
                CannonbalrogSmokeCapture capture;
                if (!cannonbalrogSmokeCaptures.TryGetValue(pair.Key, out capture)) {
                    // At most 32 captures exist, and closed ones still count toward the cap until
                    // the next clear.
                    if (cannonbalrogSmokeCaptures.Count >= 32) continue;
                    capture = new CannonbalrogSmokeCapture { id = pair.Key, floor = hostFloorCounter, actor = pair.Value.actor };
                    cannonbalrogSmokeCaptures.Add(pair.Key, capture);
                }
                // A closed capture is never reopened, so an id whose capture ended gets no more
                // samples until ClearCannonbalrogSmokeCaptures empties the dictionary.
                if (capture.closed) continue;
                try {
                    // The sampler is created once per capture and reused for every later sample of
                    // the same actor.
                    if (capture.sampler == null) capture.sampler = new CannonbalrogSmokeSampler(new CannonbalrogSmokeResources(capture.actor));
                    capture.sampler.Sample();
                    // One Frame object per capture is reused, and its three Systems slots are
                    // overwritten on each sample.
                    if (capture.frame == null)
                        capture.frame = new CannonbalrogSmokeCodec.Frame { EnemyId = (ushort)capture.id,
                            Systems = new CannonbalrogSmokeSampler.SystemSnapshot[3] };
                    // Slot 0 feeds peakMain, slot 1 peakTrail and slot 2 peakRoom in the
                    // diagnostics below.
                    for (int s = 0; s < 3; s++) capture.frame.Systems[s] = capture.sampler.GetSnapshot(s);
                    // A fresh sequence on every sample is what lets the sender tell a new frame
                    // from one it has already queued, by comparing it with queuedSequence.
                    capture.frame.Sequence = NextCannonbalrogSmokeSequence(capture);
                    capture.sampledAt = Time.unscaledTime;
                    capture.samples++;
                    capture.peakMain = Math.Max(capture.peakMain, capture.frame.Systems[0].Count);
                    capture.peakTrail = Math.Max(capture.peakTrail, capture.frame.Systems[1].Count);
                    capture.peakRoom = Math.Max(capture.peakRoom, capture.frame.Systems[2].Count);
                } catch (Exception ex) {
                    // Any failure while sampling ends the capture for good. Only the first 8
                    // errors are logged, and the count resets on clear.
                    EndCannonbalrogSmokeCapture(capture);
                    if (++cannonbalrogSmokeCaptureErrors <= 8) {
                        try { LogBoth("Cannonbalrog smoke observation failed: " + ex); }
                        catch { }
                    }
                }
            }
        }
        /// <summary>
        /// Zero is skipped because queuedSequence and the client's Drawn use 0 to mean nothing yet.
        /// For example, a sequence at uint.MaxValue wraps to 0 and is then set to 1.
        /// </summary>
        private static uint NextCannonbalrogSmokeSequence(CannonbalrogSmokeCapture capture) {
            if (++capture.sequence == 0) capture.sequence = 1;
            return capture.sequence;
        }
        /// <summary>
        /// Safe to call twice. The final frame has no systems and only the Ended flag, and it takes
        /// a new sequence so the sender sees it as unsent. Dropping the sampler and actor releases
        /// the enemy's resources.
        /// </summary>
        private static void EndCannonbalrogSmokeCapture(CannonbalrogSmokeCapture capture) {
            if (capture.closed) return;
            capture.closed = true;
            capture.frame = new CannonbalrogSmokeCodec.Frame { EnemyId = (ushort)capture.id,
                Sequence = NextCannonbalrogSmokeSequence(capture), Ended = true };
            capture.sampledAt = Time.unscaledTime;
            capture.sampler = null;
            capture.actor = null;
        }
        /// <summary>
        /// The generation object is replaced before the coroutine is stopped and the field is
        /// cleared, so the observer started under the old token is not the current one. Every
        /// capture is ended before the dictionary is emptied.
        /// </summary>
        private void ClearCannonbalrogSmokeCaptures() {
            Coroutine routine = cannonbalrogSmokeRoutine;
            cannonbalrogSmokeGeneration = new object();
            cannonbalrogSmokeRoutine = null;
            if (routine != null) StopCoroutine(routine);
            foreach (CannonbalrogSmokeCapture capture in cannonbalrogSmokeCaptures.Values)
                EndCannonbalrogSmokeCapture(capture);
            cannonbalrogSmokeCaptures.Clear();
            cannonbalrogSmokeCaptureErrors = 0;
        }
        /// <summary>
        /// Runs host-side each frame. Without capture permission, a loaded dungeon, a non-zero
        /// epoch and a session id, all capture and sender state is dropped.
        /// </summary>
        private void TickCannonbalrogSmokeSender() {
            GameManager gm = GameManager.Instance;
            if (!CanCaptureCannonbalrogSmoke() || !gm || gm.IsLoadingLevel || !gm.Dungeon ||
                sessionEpoch == 0 || wireSessionId == Guid.Empty) {
                if (cannonbalrogSmokeHostBound) ClearCannonbalrogSmokeCaptures();
                ClearCannonbalrogSmokeSender();
                return;
            }
            float now = Time.unscaledTime;
            // A non-finite or backward clock skips the tick but keeps all state.
            if (!CannonbalrogSmokeWire.Finite(now) || now < cannonbalrogSmokeHostClock) return;
            // The sender is bound to one dungeon object, floor, epoch and session. A change in any
            // of them discards the captures and the queued data before the sender rebinds to the
            // new values.
            if (cannonbalrogSmokeHostBound &&
                (!ReferenceEquals(cannonbalrogSmokeWorld, gm.Dungeon) ||
                    cannonbalrogSmokeFloor != hostFloorCounter || cannonbalrogSmokeEpoch != sessionEpoch ||
                    cannonbalrogSmokeSession != wireSessionId)) {
                ClearCannonbalrogSmokeCaptures();
                ClearCannonbalrogSmokeSender();
            }
            cannonbalrogSmokeHostBound = true;
            cannonbalrogSmokeWorld = gm.Dungeon;
            cannonbalrogSmokeFloor = hostFloorCounter;
            cannonbalrogSmokeEpoch = sessionEpoch;
            cannonbalrogSmokeSession = wireSessionId;
            cannonbalrogSmokeHostClock = now;
            // With nothing captured and nothing queued, there is no peer scan or pump.
            if (cannonbalrogSmokeCaptures.Count == 0 && cannonbalrogSmokeSender.Count == 0) return;
            // Pumping happens at most once per governor frame, even if this is called more than
            // once within it.
            if (cannonbalrogSmokePumped && cannonbalrogSmokePumpFrame == workGovernor.FrameId) return;
            cannonbalrogSmokePumped = true;
            cannonbalrogSmokePumpFrame = workGovernor.FrameId;
            cannonbalrogSmokePeers.Clear();
            foreach (KeyValuePair<PeerHandle, Peer> pair in peers) {
                // Only peers in slots 1 to 3 whose lastRx is below 8 receive smoke.
                if (pair.Value.assignedSlot > 0 && pair.Value.assignedSlot <= 3 && pair.Value.lastRx < 8f)
                    cannonbalrogSmokePeers.Add(pair.Key);
            }
            // If the sender rejects the peer set, the whole sender is reset and queued frames are
            // dropped.
            if (!cannonbalrogSmokeSender.SetPeers(cannonbalrogSmokePeers)) {
                ClearCannonbalrogSmokeSender();
                return;
            }
            cannonbalrogSmokeSender.Expire(now);
            LogCannonbalrogSmokeHost(now);
            if (cannonbalrogSmokePeers.Count == 0) return;
            // The millisecond timestamp passed here is matched by Exit in the finally block, so
            // the governor section is closed even when sending throws.
            workGovernor.Enter(6, Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency);
            try {
                bool drained = false;
                // Pass 0 queues live frames (Ended false). Pass 1 first pumps whatever is pending
                // and then queues the Ended frames, so end markers follow the data already in
                // flight.
                for (int pass = 0; pass < 2; pass++) {
                    if (pass == 1 && cannonbalrogSmokeSender.HasPending) {
                        PumpCannonbalrogSmokeSender(now);
                        drained = true;
                    }
                    foreach (CannonbalrogSmokeCapture capture in cannonbalrogSmokeCaptures.Values) {
                        // A frame is skipped if its sequence is already queued, or if it was
                        // sampled in the future or 0.2 seconds or more ago. A capture that falls
                        // stale is therefore not sent until it is sampled again.
                        if (capture.frame == null || capture.frame.Ended != (pass == 0) ||
                            capture.floor != hostFloorCounter || capture.frame == null ||
                            capture.queuedSequence == capture.frame.Sequence || now < capture.sampledAt ||
                            now - capture.sampledAt >= 0.2f) continue;
                        double reaction, reservationStart;
                        // When the budget refuses one unit, this pass stops, and the remaining
                        // captures are tried on a later frame.
                        if (!ReserveCannonbalrogSmokeWork(out reaction, out reservationStart)) break;
                        try {
                            // queuedSequence is recorded only when Queue accepts the frame, so a
                            // rejected frame is offered again on the next tick.
                            if (cannonbalrogSmokeSender.Queue(capture.frame, now, capture.sampledAt))
                                capture.queuedSequence = capture.frame.Sequence;
                        } finally {
                            SettleCannonbalrogSmokeWork(reaction, reservationStart);
                        }
                    }
                }
                // This pumps once if pass 1 found nothing pending, so each call pumps exactly
                // once.
                if (!drained) PumpCannonbalrogSmokeSender(now);
            } catch (Exception ex) {
                // Errors are counted and only the first 8 are logged. ClearCannonbalrogSmokeSender
                // resets the count.
                if (++cannonbalrogSmokeHostErrors <= 8) {
                    try { LogBoth("Cannonbalrog smoke send failed: " + ex); }
                    catch { }
                }
            } finally {
                workGovernor.Exit(Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency);
            }
        }
        private void PumpCannonbalrogSmokeSender(float now) {
            // The method-group delegate is cached so each pump does not allocate a new one.
            if (cannonbalrogSmokeSend == null)
                cannonbalrogSmokeSend = SendCannonbalrogSmokePacket;
            cannonbalrogSmokeSender.Pump(now, WireRevision, 32, 37248, cannonbalrogSmokeSend);
        }
        private void LogCannonbalrogSmokeHost(float now) {
            // At most one report every 10 seconds, and only while captures exist.
            if (cannonbalrogSmokeCaptures.Count == 0 || now - cannonbalrogSmokeHostDiagAt < 10f) return;
            cannonbalrogSmokeHostDiagAt = now;
            try {
                LogBoth("Cannonbalrog smoke host peers=" + cannonbalrogSmokePeers.Count +
                    " queued=" + cannonbalrogSmokeSender.QueuedFrames +
                    " encodedBytes=" + cannonbalrogSmokeSender.QueuedEncodedBytes +
                    " peakEncodedBytes=" + cannonbalrogSmokeSender.PeakEncodedBytes +
                    " peakChunks=" + cannonbalrogSmokeSender.PeakChunks +
                    " adapterPackets=" + cannonbalrogSmokeSender.AcceptedDatagrams +
                    " adapterInnerBytes=" + cannonbalrogSmokeSender.AcceptedBytes +
                    " adapterFlights=" + cannonbalrogSmokeSender.AdapterCompletedFlights +
                    " expired=" + cannonbalrogSmokeSender.ExpiredBlobs +
                    " aborted=" + cannonbalrogSmokeSender.AbortedFlights +
                    " retainedBytes=" + cannonbalrogSmokeSender.RetainedBytes);
                int shown = 0;
                foreach (CannonbalrogSmokeCapture capture in cannonbalrogSmokeCaptures.Values) {
                    // The check happens before the increment, so at most 8 capture lines are
                    // written per report.
                    if (shown++ == 8) break;
                    LogBoth("Cannonbalrog smoke sample id=" + capture.id + " samples=" + capture.samples +
                        " peakMain=" + capture.peakMain + " peakTrail=" + capture.peakTrail +
                        " peakRoom=" + capture.peakRoom + " ended=" + capture.closed);
                }
            } catch { }
        }
        /// <summary>
        /// This reserves one unit of governor work at the current time in milliseconds. A refusal
        /// is recorded as deferred work, and the caller must skip the work.
        /// </summary>
        private bool ReserveCannonbalrogSmokeWork(out double estimate, out double start) {
            start = Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency;
            estimate = workGovernor.WorkEstimateMs(1);
            if (workGovernor.TryReserveWork(1, estimate, start)) return true;
            workGovernor.NoteWorkDeferred(1);
            return false;
        }
        private void SettleCannonbalrogSmokeWork(double estimate, double start) {
            // The reservation is settled with the elapsed time actually measured since start,
            // paired with the estimate that was reserved.
            workGovernor.SettleWork(1, estimate, Stopwatch.GetTimestamp() * 1000d / Stopwatch.Frequency - start);
        }
        /// <summary>
        /// Each datagram costs one unit of budget. When the budget refuses, it returns WouldBlock
        /// without attempting the send.
        /// </summary>
        private SendResult SendCannonbalrogSmokePacket(PeerHandle peer, byte[] packet) {
            double estimate, start;
            if (!ReserveCannonbalrogSmokeWork(out estimate, out start)) return SendResult.WouldBlock;
            try {
                return TrySendWorldPacketToPeer(packet, peer);
            } finally {
                SettleCannonbalrogSmokeWork(estimate, start);
            }
        }
        /// <summary>
        /// Resetting queuedSequence to 0 makes every capture's current frame eligible for queueing
        /// again after the sender rebinds.
        /// </summary>
        private void ClearCannonbalrogSmokeSender() {
            cannonbalrogSmokeSender.Clear();
            cannonbalrogSmokePeers.Clear();
            cannonbalrogSmokeWorld = null;
            cannonbalrogSmokeSession = Guid.Empty;
            cannonbalrogSmokeEpoch = 0;
            cannonbalrogSmokeHostBound = false;
            cannonbalrogSmokePumped = false;
            cannonbalrogSmokeHostClock = cannonbalrogSmokeHostDiagAt = 0f;
            foreach (CannonbalrogSmokeCapture capture in cannonbalrogSmokeCaptures.Values) capture.queuedSequence = 0;
            cannonbalrogSmokeHostErrors = 0;
        }
        private bool AdvanceCannonbalrogSmokeClock(float now) {
            // The client clock only moves forward. A non-finite or earlier time rejects the packet
            // or tick that asked for it.
            if (!CannonbalrogSmokeWire.Finite(now) || now < cannonbalrogSmokeClientClock) return false;
            cannonbalrogSmokeClientClock = now;
            return true;
        }
        private void HandleCannonbalrogSmoke(byte[] data) {
            if (!IsClient || !sessionStarted || !CanCreateEnemyDummies()) return;
            CannonbalrogSmokeWire.Header header;
            // Packets whose header does not parse for this wire revision are dropped before any
            // game state is touched.
            if (!CannonbalrogSmokeWire.TryHeader(data, (byte)WireRevision, out header)) return;
            GameManager gm = GameManager.Instance;
            if (!gm || gm.IsLoadingLevel || !gm.Dungeon || gm.Dungeon.data == null ||
                !AdvanceCannonbalrogSmokeClock(Time.unscaledTime)) return;
            CannonbalrogSmokeStream stream;
            if (!cannonbalrogSmokeStreams.TryGetValue(header.EnemyId, out stream)) {
                // At most 32 streams are tracked. The stream records the dungeon and floor it was
                // created on, and later checks close it if either changes.
                if (cannonbalrogSmokeStreams.Count >= 32) return;
                stream = new CannonbalrogSmokeStream { World = gm.Dungeon, Floor = myFloor };
                cannonbalrogSmokeStreams.Add(header.EnemyId, stream);
            }
            // A closed stream stays in the dictionary, so further packets for that id are ignored
            // until ClearCannonbalrogSmokeStreams runs.
            if (!CannonbalrogSmokeStreamAlive(header.EnemyId, stream, gm)) return;
            CannonbalrogSmokeCodec.Frame complete;
            if (cannonbalrogSmokeReplay.Receive(data, WireRevision, Time.unscaledTime, out complete)) {
                cannonbalrogSmokeCompleted++;
                // An Ended frame closes the stream once the replay completes it, which also
                // retires the id in the replay.
                if (complete.Ended) CloseCannonbalrogSmokeStream(header.EnemyId, stream);
            }
        }
        /// <summary>
        /// The stream closes if the world or floor changed, the id is tombstoned, or a local
        /// replica exists but is on another floor or is another enemy type. Once bound, it also
        /// closes if the replica disappears, changes actor, or leaves the player's room, or if the
        /// player leaves the bound room. An unbound stream with no replica stays open.
        /// </summary>
        private bool CannonbalrogSmokeStreamAlive(ushort id, CannonbalrogSmokeStream stream, GameManager gm) {
            if (stream.Closed) return false;
            EnemyState state;
            bool present = enemyStates.TryGetValue(id, out state);
            if (!gm || gm.IsLoadingLevel || !gm.Dungeon || gm.Dungeon.data == null ||
                !ReferenceEquals(stream.World, gm.Dungeon) || stream.Floor != myFloor ||
                IsEnemyTombstoned(id) ||
                (present && (state == null || state.floor != myFloor || state.actor == null ||
                    state.actor.EnemyGuid != CannonbalrogEyeGuid)) ||
                (stream.Bound && (!present || !ReferenceEquals(stream.Actor, state.actor) ||
                    !gm.PrimaryPlayer || !ReferenceEquals(stream.Room, gm.PrimaryPlayer.CurrentRoom) ||
                    !CannonbalrogSmokeReplicaInRoom(state, stream.Room)))) {
                CloseCannonbalrogSmokeStream(id, stream);
                return false;
            }
            return true;
        }
        private void TickCannonbalrogSmokeStreams() {
            if (!IsClient || !sessionStarted) {
                ClearCannonbalrogSmokeStreams();
                return;
            }
            // A backward clock skips the whole tick, including replay expiry.
            if (!AdvanceCannonbalrogSmokeClock(Time.unscaledTime)) return;
            cannonbalrogSmokeReplay.Expire(Time.unscaledTime);
            GameManager gm = GameManager.Instance;
            bool roomResourcesAllowed = CanCreateEnemyDummies();
            foreach (KeyValuePair<ushort, CannonbalrogSmokeStream> entry in cannonbalrogSmokeStreams) {
                CannonbalrogSmokeStream stream = entry.Value;
                if (!CannonbalrogSmokeStreamAlive(entry.Key, stream, gm)) continue;
                CannonbalrogSmokeCodec.Frame frame;
                float receivedAt;
                EnemyState state;
                // Without permission or a complete frame, the view is hidden but the stream stays
                // open, so it can draw again later.
                if (!roomResourcesAllowed || !cannonbalrogSmokeReplay.TryGet(entry.Key, out frame, out receivedAt)) {
                    HideCannonbalrogSmokeStream(stream);
                    continue;
                }
                // The stream is not drawn until the replica stands in the player's current room.
                // An unbound stream just waits rather than closing.
                if (!enemyStates.TryGetValue(entry.Key, out state) || !gm.PrimaryPlayer ||
                    !CannonbalrogSmokeReplicaInRoom(state, gm.PrimaryPlayer.CurrentRoom)) continue;
                // The first successful draw fixes the actor and room, and StreamAlive closes the
                // stream when either changes afterward.
                if (!stream.Bound) {
                    stream.Bound = true;
                    stream.Actor = state.actor;
                    stream.Room = gm.PrimaryPlayer.CurrentRoom;
                }
                // Drawn holds the last applied sequence, so an unchanged frame is not re-applied.
                if (stream.Drawn == frame.Sequence) continue;
                try {
                    if (stream.View == null) {
                        AIActor prefab = ResolveEnemyResourcePrefab(CannonbalrogEyeGuid);
                        // If the prefab cannot be resolved, the view is simply retried on the next
                        // tick.
                        if (prefab == null) continue;
                        stream.View = new CannonbalrogSmokeVisual(entry.Key, prefab);
                    }
                    // A rejected frame is treated like an exception, so the stream is closed and
                    // the error is counted.
                    if (!stream.View.Apply(frame)) throw new InvalidOperationException("Cannonbalrog smoke view rejected complete frame");
                    stream.Drawn = frame.Sequence;
                    cannonbalrogSmokeApplied++;
                } catch (Exception ex) {
                    CloseCannonbalrogSmokeStream(entry.Key, stream);
                    if (++cannonbalrogSmokeStreamErrors <= 8) {
                        try { LogBoth("Cannonbalrog smoke replay failed: " + ex); }
                        catch { }
                    }
                }
            }
            // A summary is written at most every 10 seconds while any stream exists.
            if (cannonbalrogSmokeStreams.Count == 0 || Time.unscaledTime - cannonbalrogSmokeClientDiagAt < 10f) return;
            cannonbalrogSmokeClientDiagAt = Time.unscaledTime;
            int views = 0;
            foreach (CannonbalrogSmokeStream stream in cannonbalrogSmokeStreams.Values)
                if (stream.View != null) views++;
            try {
                LogBoth("Cannonbalrog smoke client complete=" + cannonbalrogSmokeCompleted +
                    " applied=" + cannonbalrogSmokeApplied + " views=" + views +
                    " errors=" + cannonbalrogSmokeStreamErrors);
            } catch { }
        }
        /// <summary>
        /// The replica's networked position is floored to a cell. For example, (12.7, 3.2) becomes
        /// cell (12, 3), which must be in bounds and resolve to the same room object.
        /// </summary>
        private static bool CannonbalrogSmokeReplicaInRoom(EnemyState state, Dungeonator.RoomHandler room) {
            GameManager gm = GameManager.Instance;
            if (state == null || room == null || !gm || !gm.Dungeon || gm.Dungeon.data == null ||
                !CannonbalrogSmokeWire.Finite(state.net.x) || !CannonbalrogSmokeWire.Finite(state.net.y))
                return false;
            IntVector2 cell = new IntVector2(Mathf.FloorToInt(state.net.x), Mathf.FloorToInt(state.net.y));
            return gm.Dungeon.data.CheckInBoundsAndValid(cell) &&
                ReferenceEquals(gm.Dungeon.data.GetAbsoluteRoomFromPosition(cell), room);
        }
        /// <summary>
        /// The replay id is retired and every reference is dropped. The stream stays in the
        /// dictionary marked Closed.
        /// </summary>
        private void CloseCannonbalrogSmokeStream(ushort id, CannonbalrogSmokeStream stream) {
            cannonbalrogSmokeReplay.Retire(id);
            stream.Closed = true;
            HideCannonbalrogSmokeStream(stream);
            stream.Actor = null;
            stream.Room = null;
            stream.World = null;
        }
        private static void HideCannonbalrogSmokeStream(CannonbalrogSmokeStream stream) {
            if (stream.View != null) stream.View.Dispose();
            stream.View = null;
            // Resetting Drawn to 0 makes the current frame draw again once a new view is created.
            stream.Drawn = 0;
        }
        /// <summary>
        /// All views are disposed, the client clock goes back to 0, and counters reset, so a new
        /// session starts fresh.
        /// </summary>
        private void ClearCannonbalrogSmokeStreams() {
            foreach (CannonbalrogSmokeStream stream in cannonbalrogSmokeStreams.Values)
                HideCannonbalrogSmokeStream(stream);
            cannonbalrogSmokeStreams.Clear();
            cannonbalrogSmokeReplay.Clear();
            cannonbalrogSmokeClientClock = 0f;
            cannonbalrogSmokeStreamErrors = 0;
            cannonbalrogSmokeCompleted = cannonbalrogSmokeApplied = 0;
            cannonbalrogSmokeClientDiagAt = 0f;
        }
        /// <summary>
        /// All three hooks are postfixes: one on SpawnManager.SpawnVFX to catch tells, one on the
        /// modifier's OnBulletCreated, and one on Projectile.OnDespawned.
        /// </summary>
        private void InstallCircleBurstChallengeHooks(Harmony harmony) {
            Type type = typeof(EtgMultiplayerPlugin);
            harmony.Patch(AccessTools.Method(typeof(SpawnManager), "SpawnVFX",
                    new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion) }), null,
                new HarmonyMethod(type, "CircleBurstTellSpawned", null));
            harmony.Patch(AccessTools.Method(typeof(CircleBurstChallengeModifier), "OnBulletCreated", null, null),
                null, new HarmonyMethod(type, "CircleBurstBulletCreated", null));
            harmony.Patch(AccessTools.Method(typeof(Projectile), "OnDespawned", new Type[0], null), null,
                new HarmonyMethod(type, "CircleBurstProjectileDespawned", null));
        }

        /// <summary>
        /// Host only. The prefab must be in circleBurstTellPrefabs, which TickCircleBurstChallenge
        /// rebuilds each tick. A new wave number replaces any wave stored for the modifier, and the
        /// tell is published at once.
        /// </summary>
        public static void CircleBurstTellSpawned(GameObject prefab, Vector3 position, Quaternion rotation, GameObject __result) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || __result == null || !plugin.sessionStarted) return;
            if (!plugin.circleBurstTellPrefabs.Contains(prefab)) return;
            Dungeonator.RoomHandler room = position.GetAbsoluteRoom();
            if (room == null) return;
            ChallengeBinding binding = plugin.CircleBurstTellBinding(prefab, room);
            if (binding == null) return;
            CircleBurstChallengeModifier modifier = (CircleBurstChallengeModifier)binding.Modifier;
            CircleBurstHostWave wave = new CircleBurstHostWave {
                Modifier = modifier, Group = binding.Group, CatalogId = binding.CatalogId,
                Wave = ++plugin.circleBurstWaveSequence, TellCaptured = true, TellInstance = __result,
                TellPosition = position, TellRotation = rotation
            };
            plugin.circleBurstHostWaves[modifier] = wave;
            plugin.TryPublishCircleBurstTell(wave);
        }

        /// <summary>
        /// Host only, and only for a started binding whose group has not been force-stopped. The
        /// bullet's bank index is found by name, with an empty name meaning "default", and the
        /// projectile is registered under TrapOwnerFamily with the binding's catalog id and
        /// challenge mode.
        /// </summary>
        public static void CircleBurstBulletCreated(CircleBurstChallengeModifier __instance, Brave.BulletScript.Bullet __0,
            Projectile __1) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.sessionStarted) return;
            ChallengeBinding binding;
            if (!plugin.challengeModifierBindings.TryGetValue(__instance, out binding) ||
                !binding.Started || binding.Group.ForceStopped) return;
            AIBulletBank sourceBank = __instance.GetComponent<AIBulletBank>();
            int bank = sourceBank.Bullets.IndexOf(sourceBank.GetBullet(string.IsNullOrEmpty(__0.BankName) ? "default" : __0.BankName));
            plugin.RegisterHostProjectile(__1, TrapOwnerFamily, WorldPacketWires.Bullet, binding.CatalogId, (byte)bank,
                (byte)binding.Group.Manager.ChallengeMode);
            List<ChainLightningModifier> links = (List<ChainLightningModifier>)CircleBurstLinkListField.GetValue(__instance);
            CircleBurstHostWave wave;
            // A new wave starts when none is stored, or when the current wave already has
            // projectiles and the modifier's link list, read by reflection, holds exactly one
            // entry. Waves started here have no captured tell.
            if (!plugin.circleBurstHostWaves.TryGetValue(__instance, out wave) ||
                wave.ProjectileIds.Count > 0 && links.Count == 1) {
                wave = new CircleBurstHostWave {
                    Modifier = __instance, Group = binding.Group, CatalogId = binding.CatalogId,
                    Wave = ++plugin.circleBurstWaveSequence, TellEnded = true
                };
                plugin.circleBurstHostWaves[__instance] = wave;
            }
            // RegisterHostProjectile has just run, so hostProjectileIds holds the id for this
            // projectile.
            wave.ProjectileIds.Add(plugin.hostProjectileIds[__1]);
        }

        public static void CircleBurstProjectileDespawned(Projectile __instance) {
            if (Instance != null) Instance.ReleaseCircleBurstProjectile(__instance);
        }

        /// <summary>
        /// Returns the first started, not force-stopped binding in the given room whose modifier's
        /// tellVFX is this prefab.
        /// </summary>
        private ChallengeBinding CircleBurstTellBinding(GameObject prefab, Dungeonator.RoomHandler room) {
            foreach (ChallengeBinding binding in challengeModifierBindings.Values) {
                CircleBurstChallengeModifier modifier = binding.Modifier as CircleBurstChallengeModifier;
                if (modifier != null && binding.Started && !binding.Group.ForceStopped &&
                    ReferenceEquals(binding.Group.Room, room) && modifier.tellVFX == prefab) return binding;
            }
            return null;
        }

        /// <summary>
        /// Matches by catalog id within one group, and ignores bindings whose modifier is of
        /// another type.
        /// </summary>
        private static ChallengeBinding CircleBurstBinding(ChallengeRoomGroup group, ushort catalogId) {
            foreach (ChallengeBinding binding in group.Bindings) {
                if (binding.CatalogId == catalogId && binding.Modifier is CircleBurstChallengeModifier) return binding;
            }
            return null;
        }

        /// <summary>
        /// On the client this delegates to TickCircleBurstClientWaves. On the host it refreshes the
        /// tell prefab set from started bindings and retries publishing for every wave that is
        /// still valid.
        /// </summary>
        private void TickCircleBurstChallenge() {
            if (IsClient) { TickCircleBurstClientWaves(); return; }
            if (!sessionStarted) return;
            circleBurstTellPrefabs.Clear();
            foreach (ChallengeBinding binding in challengeModifierBindings.Values) {
                CircleBurstChallengeModifier modifier = binding.Modifier as CircleBurstChallengeModifier;
                if (modifier != null && binding.Started && modifier.tellVFX != null)
                    circleBurstTellPrefabs.Add(modifier.tellVFX);
            }
            scratchCircleBurstHostDrops.Clear();
            foreach (KeyValuePair<CircleBurstChallengeModifier, CircleBurstHostWave> pair in circleBurstHostWaves) {
                CircleBurstHostWave wave = pair.Value;
                ChallengeBinding binding;
                // A wave is dropped when its modifier lost its binding, was rebound to another
                // group, or is no longer started. Removals are collected first because the
                // dictionary cannot change while it is being enumerated.
                if (!challengeModifierBindings.TryGetValue(wave.Modifier, out binding) ||
                    !ReferenceEquals(binding.Group, wave.Group) || !binding.Started) {
                    scratchCircleBurstHostDrops.Add(pair.Key);
                    continue;
                }
                TryPublishCircleBurstTell(wave);
                TryPublishCircleBurstLinks(wave);
            }
            for (int i = 0; i < scratchCircleBurstHostDrops.Count; i++) circleBurstHostWaves.Remove(scratchCircleBurstHostDrops[i]);
            scratchCircleBurstHostDrops.Clear();
        }

        /// <summary>
        /// Only waves with a captured tell are sent, at most once every 0.5 seconds after a
        /// successful broadcast, and resent for as long as the wave remains.
        /// </summary>
        private void TryPublishCircleBurstTell(CircleBurstHostWave wave) {
            if (!wave.TellCaptured || wave.Group == null || wave.Group.Room == null ||
                Time.unscaledTime < wave.NextTellSendAt) return;
            bool active = !wave.TellEnded && wave.TellInstance != null && wave.TellInstance.activeSelf;
            // TellEnded latches, so once the tell object is inactive or destroyed, every later
            // resend reports inactive even if the object becomes active again.
            if (!active) wave.TellEnded = true;
            byte[] packet = ChallengeCircleWire.WriteTell(WireRevision, NetworkRoomKey(wave.Group.Room.area.basePosition),
                wave.Group.Generation, wave.Wave, wave.CatalogId, wave.TellPosition.x, wave.TellPosition.y,
                wave.TellPosition.z, wave.TellRotation.x, wave.TellRotation.y, wave.TellRotation.z, wave.TellRotation.w,
                active);
            // If the broadcast fails, the send time is left unchanged, so the next tick tries
            // again.
            if (BroadcastWorldPacket(packet)) wave.NextTellSendAt = Time.unscaledTime + 0.5f;
        }
    }
}
