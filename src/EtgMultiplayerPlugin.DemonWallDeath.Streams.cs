/*
 * Sends and replays one enemy type's death animation between peers, and batches transmogrify and
 * status hits made during one projectile collision or beam update. On the sending side,
 * TickDemonWallDeathSender runs at most once per governor frame and walks every (capture, peer
 * slot) pair with a rotating cursor. It encodes captured frames on demand and sends them within a
 * per-unit work budget. On the client side, HandleDemonWallDeath feeds validated datagrams into a
 * replay buffer, and TickDemonWallDeathStreams draws the newest frame per stream while the local
 * player stays in the recorded room. The Harmony hooks push a DevolverScope around each hooked
 * call, collect hits into it, and the finalizer turns them into packets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Dungeonator;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using System.Reflection;
using HarmonyLib;
using System.Reflection.Emit;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private const int MaxDatagramsPerFrame = 200;

        /// <summary>
        /// Paired with demonWallSentFrame so the sender runs once per governor frame id; the bool
        /// keeps frame id 0 from matching before the first run.
        /// </summary>
        private uint demonWallSendFrame;
        private bool demonWallSentFrame;
        /// <summary>
        /// Next operation index into the (capture × 3 slots) grid, kept between ticks so work cut
        /// short by the budget resumes where it stopped.
        /// </summary>
        private int demonWallSendCursor;
        private int demonWallSendErrors;
        private long demonWallAdapterPackets;
        private long demonWallAdapterBytes;
        /// <summary>
        /// Scope key for received streams: a change of dungeon object, floor, epoch or session
        /// clears all streams.
        /// </summary>
        private Dungeon demonWallDeathWorld;
        private int demonWallDeathFloor;
        private int demonWallDeathErrors;
        private uint demonWallDeathEpoch;
        private Guid demonWallDeathSession;
        /// <summary>
        /// Last accepted unscaled time on the receive path; earlier times are rejected so replay
        /// timing never runs backwards.
        /// </summary>
        private float demonWallDeathClock;

        /// <summary>
        /// Innermost active hook scope; each scope links to the one it replaced, forming a stack
        /// popped by DevolverScopeFinalizer.
        /// </summary>
        private DevolverScope devolverScope;

        /// <summary>
        /// Indexed by assigned slot minus one; the Next array is rebuilt each tick and compared
        /// against this one to detect peer changes.
        /// </summary>
        private readonly PeerHandle[] demonWallSendPeers = new PeerHandle[3];
        private readonly PeerHandle[] demonWallNextPeers = new PeerHandle[3];
        /// <summary>
        /// Per-tick snapshot of captures, so an operation index maps to a capture as operation / 3.
        /// </summary>
        private readonly List<DemonWallDeathCapture> demonWallSendOrder =
            new List<DemonWallDeathCapture>();
        /// <summary>
        /// Set to -1 by ClearDemonWallDeathSender, so any non-negative time passes the
        /// backward-time check after a reset.
        /// </summary>
        private float demonWallSendClock;
        private readonly Dictionary<ushort, DemonWallDeathStream> demonWallDeathStreams =
            new Dictionary<ushort, DemonWallDeathStream>();
        private readonly DemonWallDeathReplay demonWallDeathReplay = new DemonWallDeathReplay();


        /// <summary>
        /// Returns early when the capture scope is not ready, time is bad or has gone backwards,
        /// there are no captures, this frame has already run, or no slot has a live peer.
        /// </summary>
        private void TickDemonWallDeathSender()
        {
            if (!EnsureDemonWallCaptureScope()) return;
            float now = Time.unscaledTime;
            if (!DemonWallDeathWire.Finite(now) || now < 0f || now < demonWallSendClock) return;
            demonWallSendClock = now;
            if (demonWallDeathCaptures.Count == 0) return;
            if (demonWallSentFrame && demonWallSendFrame == workGovernor.FrameId)
                return;
            demonWallSentFrame = true;
            demonWallSendFrame = workGovernor.FrameId;
            Array.Clear(demonWallNextPeers, 0, demonWallNextPeers.Length);
            // A peer qualifies only with slot 1 to 3 and lastRx under 8; any other slot stays at
            // the default handle.
            foreach (KeyValuePair<PeerHandle, Peer> entry in peers)
                if (entry.Key.IsValid && entry.Value.assignedSlot > 0 &&
                    entry.Value.assignedSlot <= 3 && entry.Value.lastRx < 8f)
                    demonWallNextPeers[entry.Value.assignedSlot - 1] = entry.Key;
            bool any = false;
            for (int slot = 0; slot < 3; slot++) {
                // When a slot's peer changes, every capture's sent sequence for that slot is reset
                // to 0, so the new peer receives the current frame again.
                if (!demonWallSendPeers[slot].Equals(demonWallNextPeers[slot])) {
                    demonWallSendPeers[slot] = demonWallNextPeers[slot];
                    foreach (DemonWallDeathCapture c in demonWallDeathCaptures.Values)
                        c.sentSequence[slot] = 0;
                }
                any |= demonWallSendPeers[slot].IsValid;
            }
            if (!any) return;
            demonWallSendOrder.Clear();
            foreach (DemonWallDeathCapture c in demonWallDeathCaptures.Values) {
                // Attempt marks are reset each tick, so each slot gets one try per encoded
                // sequence per tick.
                Array.Clear(c.attemptedSequence, 0, c.attemptedSequence.Length);
                demonWallSendOrder.Add(c);
            }
            // Example: 4 captures give 12 operations; cursor 10 selects capture 3, slot 1, and the
            // cursor moves to 11.
            int work = demonWallSendOrder.Count * 3;
            int attempts = 0;
            double governorStart = Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
            workGovernor.Enter(6, governorStart);
            try {
            // Pass 0 only sends packets that are already encoded and fresh. Pass 1 may also
            // encode. Both passes share the 32-attempt cap, so cached sends are served first.
            for (int pass = 0; pass < 2; pass++)
                for (int scanned = 0; scanned < work && attempts < 32; scanned++) {
                    int operation = demonWallSendCursor % work;
                    demonWallSendCursor = (operation + 1) % work;
                    DemonWallDeathCapture capture = demonWallSendOrder[operation / 3];
                    int slot = operation % 3;
                    if (!demonWallSendPeers[slot].IsValid || capture.frame == null ||
                        capture.sentSequence[slot] == capture.sequence) continue;
                    // A cached packet older than 0.2 s, or stamped with a time that is negative or
                    // later than now, is discarded rather than sent.
                    if (capture.packet != null && (capture.encodedAt < 0f || now < capture.encodedAt ||
                        now - capture.encodedAt >= 0.2f))
                        capture.packet = null;
                    if (pass == 0 && capture.packet == null) continue;
                    // Encoding happens only if the capture itself changed within the last 0.2 s;
                    // older captures are skipped rather than re-encoded.
                    if (pass != 0 && (capture.packet == null || capture.encodedSequence != capture.sequence)) {
                        if (capture.updatedAt < 0f || now < capture.updatedAt || now - capture.updatedAt >= 0.2f)
                            continue;
                        double encodeEstimate, encodeStart;
                        // A refused budget ends the whole tick; the finally block below still
                        // clears the snapshot and exits the governor.
                        if (!ReserveDemonWallSendWork(out encodeEstimate, out encodeStart)) return;
                        try {
                            DemonWallDeathWire.Frame wireFrame;
                            if (!DemonWallDeathWire.Capture((ushort)capture.id,
                                    capture.sequence, capture.frame, capture.materialKey,
                                    out wireFrame))
                                throw new InvalidOperationException(
                                    "DemonWall captured resource not represented");
                            capture.packet = DemonWallDeathWire.Encode(wireFrame, WireRevision);
                            if (capture.packet == null)
                                throw new InvalidOperationException(
                                    "DemonWall encoding rejected");
                            capture.encodedSequence = capture.sequence;
                            // Stamped with the capture's update time, not now, so the 0.2 s
                            // freshness window counts from when the frame was captured.
                            capture.encodedAt = capture.updatedAt;
                        } catch (Exception ex) {
                            // An encode failure ends that capture entirely instead of retrying it
                            // every tick.
                            EndDemonWallDeathCapture(capture);
                            DemonWallSendFailed(ex);
                            continue;
                        } finally {
                            SettleDemonWallSendWork(encodeEstimate, encodeStart);
                        }
                    }
                    // Skip a slot that already has this sequence or was already tried with it this
                    // tick.
                    if (capture.sentSequence[slot] == capture.encodedSequence || capture.attemptedSequence[slot] == capture.encodedSequence)
                        continue;
                    double send, start;
                    if (!ReserveDemonWallSendWork(out send, out start)) return;
                    attempts++;
                    // Marked as attempted before sending, so a refused or throwing send is not
                    // retried this tick; sentSequence advances only on SendResult.Sent.
                    capture.attemptedSequence[slot] = capture.encodedSequence;
                    try {
                        SendResult result = TrySendWorldPacketToPeer(capture.packet, demonWallSendPeers[slot]);
                        if (result == SendResult.Sent) {
                            capture.sentSequence[slot] = capture.encodedSequence;
                            demonWallAdapterPackets++;
                            demonWallAdapterBytes += capture.packet.Length;
                        }
                    } catch (Exception ex) {
                        DemonWallSendFailed(ex);
                    } finally {
                        SettleDemonWallSendWork(send, start);
                    }
                }
            } finally {
                // Runs on every exit, including the early returns, so the snapshot never outlives
                // the tick and Enter and Exit stay paired.
                demonWallSendOrder.Clear();
                workGovernor.Exit(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
            }
        }

        /// <summary>
        /// Reserves one work unit at the governor's estimated cost. On refusal it records one
        /// deferred unit and returns false. The start timestamp is passed back for
        /// SettleDemonWallSendWork.
        /// </summary>
        private bool ReserveDemonWallSendWork(out double estimate, out double start)
        {
            start = Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
            estimate = workGovernor.WorkEstimateMs(1);
            if (workGovernor.TryReserveWork(1, estimate, start)) return true;
            workGovernor.NoteWorkDeferred(1);
            return false;
        }

        /// <summary>
        /// Reports the actual elapsed milliseconds for the unit reserved with the given estimate.
        /// </summary>
        private void SettleDemonWallSendWork(double estimate, double start)
        {
            workGovernor.SettleWork(1, estimate,
                Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency - start);
        }

        /// <summary>
        /// Only the first 8 failures are logged; the counter keeps rising until
        /// ClearDemonWallDeathSender resets it. Logging errors are swallowed.
        /// </summary>
        private void DemonWallSendFailed(Exception error)
        {
            demonWallSendErrors++;
            if (demonWallSendErrors > 8)
                return;
            try { LogBoth("DemonWall death send failed: " + error); } catch {}
        }

        /// <summary>
        /// Resets the sender's peer, cursor, clock and counters; the captures' own sequence arrays
        /// are left untouched.
        /// </summary>
        private void ClearDemonWallDeathSender()
        {
            Array.Clear(demonWallSendPeers, 0, demonWallSendPeers.Length);
            Array.Clear(demonWallNextPeers, 0, demonWallNextPeers.Length);
            demonWallSendOrder.Clear();
            demonWallSentFrame = false;
            demonWallSendCursor = demonWallSendErrors = 0;
            demonWallSendClock = -1f;
            demonWallAdapterPackets = demonWallAdapterBytes = 0L;
        }

        /// <summary>
        /// Valid only on a started client session with a nonzero epoch, a session id, and a loaded
        /// dungeon. Otherwise any remaining streams are cleared and false is returned.
        /// </summary>
        private bool EnsureDemonWallDeathScope()
        {
            GameManager manager = GameManager.Instance;
            if (!IsClient || !sessionStarted || sessionEpoch == 0 ||
                wireSessionId == Guid.Empty || manager == null || manager.IsLoadingLevel ||
                manager.Dungeon == null) {
                // ReferenceEquals tests the C# reference, so a Unity-destroyed dungeon that is
                // still referenced still triggers the clear.
                if (!ReferenceEquals(demonWallDeathWorld, null) || demonWallDeathStreams.Count != 0)
                    ClearDemonWallDeathStreams();
                return false;
            }
            // Any change in the scope key closes all streams before rekeying, so frames from a
            // previous floor or session are never drawn.
            if (!ReferenceEquals(demonWallDeathWorld, manager.Dungeon) ||
                demonWallDeathFloor != myFloor || demonWallDeathEpoch != sessionEpoch ||
                demonWallDeathSession != wireSessionId) {
                ClearDemonWallDeathStreams();
                demonWallDeathWorld = manager.Dungeon;
                demonWallDeathFloor = myFloor;
                demonWallDeathEpoch = sessionEpoch;
                demonWallDeathSession = wireSessionId;
            }
            return true;
        }

        /// <summary>
        /// Accepts equal or later times and rejects non-finite or earlier ones;
        /// ClearDemonWallDeathStreams resets the clock to 0.
        /// </summary>
        private bool AdvanceDemonWallDeathClock()
        {
            float now = Time.unscaledTime;
            if (!DemonWallDeathWire.Finite(now) || now < demonWallDeathClock)
                return false;
            demonWallDeathClock = now;
            return true;
        }

        /// <summary>
        /// Returns an existing stream even if it is closed. It creates one only while fewer than 32
        /// exist, so closed streams keep their place until the scope is cleared.
        /// </summary>
        private DemonWallDeathStream FindDemonWallDeathStream(ushort id)
        {
            DemonWallDeathStream stream;
            if (demonWallDeathStreams.TryGetValue(id, out stream))
                return stream;
            if (demonWallDeathStreams.Count >= 32)
                return null;
            stream = new DemonWallDeathStream();
            demonWallDeathStreams.Add(id, stream);
            return stream;
        }

        /// <summary>
        /// Drops datagrams unless dummies can be created, the payload validates, the scope holds,
        /// and the clock advances.
        /// </summary>
        private void HandleDemonWallDeath(byte[] data)
        {
            if (!CanCreateEnemyDummies() ||
                !DemonWallDeathWire.Validate(data, WireRevision) ||
                !EnsureDemonWallDeathScope() || !AdvanceDemonWallDeathClock())
                return;
            ushort id = DemonWallDeathWire.EnemyOf(data);
            DemonWallDeathStream stream = FindDemonWallDeathStream(id);
            if (stream == null || stream.Closed)
                return;
            EnemyState state;
            // Closes the stream if the enemy is tombstoned before death was recorded, or its state
            // is on another floor. It also closes if the state's actor is a different enemy type,
            // or not the recorded actor once terminal.
            if ((!stream.Terminal && IsEnemyTombstoned(id)) ||
                (enemyStates.TryGetValue(id, out state) && state != null &&
                 (state.floor != myFloor || (state.actor != null &&
                  (state.actor.EnemyGuid != "f3b04a067a65492f8b279130323b41f0" ||
                   (stream.Terminal && !ReferenceEquals(state.actor, stream.Actor)))))))
            {
                CloseDemonWallDeathStream(id, stream);
                return;
            }
            DemonWallDeathWire.Frame frame;
            // A frame flagged as ended closes the stream after the replay buffer has taken it.
            if (demonWallDeathReplay.Receive(data, WireRevision,
                    UnityEngine.Time.unscaledTime, out frame) && frame.Ended)
                CloseDemonWallDeathStream(id, stream);
        }

        /// <summary>
        /// Returns false only when this is not the client or the actor is not the fixed enemy GUID.
        /// Otherwise it returns true, and the finally block always disposes the actor, even if
        /// stream setup fails.
        /// </summary>
        private bool TryRetainDemonWallDeath(int id, EnemyState state)
        {
            if (!IsClient || state == null || state.actor == null ||
                state.actor.EnemyGuid != "f3b04a067a65492f8b279130323b41f0")
                return false;
            AIActor actor = state.actor;
            DemonWallDeathStream stream = null;
            try {
                // Out-of-range ids or a failed scope or clock check still return true, so the
                // actor is disposed with no stream.
                if (id < 0 || id > TrapOwnerFamily || !EnsureDemonWallDeathScope() ||
                    !AdvanceDemonWallDeathClock()) return true;
                stream = FindDemonWallDeathStream((ushort)id);
                if (stream == null || stream.Closed || stream.Terminal) return true;
                // Terminal marks the death as started. Actor is kept so later frames and ticks can
                // check the enemy state still points at the same object.
                stream.Terminal = true; stream.Actor = actor;
                GameManager manager = GameManager.Instance; DungeonData data = manager.Dungeon.data;
                EnemyState current;
                if (state.floor != myFloor || !enemyStates.TryGetValue(id, out current) ||
                    !ReferenceEquals(current, state) || data == null ||
                    !DemonWallDeathWire.Finite(state.net.x) || !DemonWallDeathWire.Finite(state.net.y)) {
                    CloseDemonWallDeathStream((ushort)id, stream); return true;
                }
                // Positions are floored, not rounded: net (12.7, -0.2) gives anchor (12, -1).
                IntVector2 anchor = new IntVector2(Mathf.FloorToInt(state.net.x), Mathf.FloorToInt(state.net.y));
                if (data.CheckInBoundsAndValid(anchor)) stream.Room = data.GetAbsoluteRoomFromPosition(anchor);
                // The stream stays open only if the anchor resolves to a room and the local player
                // is in that same room.
                if (stream.Room == null || manager.PrimaryPlayer == null || !ReferenceEquals(manager.PrimaryPlayer.CurrentRoom, stream.Room))
                    CloseDemonWallDeathStream((ushort)id, stream);
            } catch (Exception error) {
                if (stream != null) CloseDemonWallDeathStream((ushort)id, stream);
                DemonWallDeathStreamFailed(error);
            } finally { DisposeDemonWallDeathReplica(actor); }
            return true;
        }

        /// <summary>
        /// Stops and hides every rigidbody and renderer, including inactive children, and then
        /// destroys the object. Unity's Destroy is deferred to the end of the frame, so disabling
        /// hides it at once; the finally block destroys even if disabling throws.
        /// </summary>
        private void DisposeDemonWallDeathReplica(AIActor actor)
        {
            try {
                foreach (SpeculativeRigidbody rigidbody in
                         actor.GetComponentsInChildren<SpeculativeRigidbody>(true)) {
                    rigidbody.Velocity = Vector2.zero; rigidbody.CollideWithOthers = false;
                    rigidbody.CollideWithTileMap = false; rigidbody.enabled = false;
                }
                foreach (Renderer renderer in actor.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = false;
            } catch (Exception error) {
                DemonWallDeathStreamFailed(error);
            } finally {
                if (actor != null && actor.gameObject != null) UnityEngine.Object.Destroy(actor.gameObject);
            }
        }

        /// <summary>
        /// Each tick, expires old replay frames, closes terminal streams whose room, floor or actor
        /// no longer match, and draws the newest frame when its sequence differs from the one
        /// drawn.
        /// </summary>
        private void TickDemonWallDeathStreams()
        {
            if (!EnsureDemonWallDeathScope() || !AdvanceDemonWallDeathClock())
                return;
            demonWallDeathReplay.Expire(UnityEngine.Time.unscaledTime);
            GameManager manager = GameManager.Instance;
            foreach (KeyValuePair<ushort, DemonWallDeathStream> entry in
                     demonWallDeathStreams) {
                DemonWallDeathStream stream = entry.Value;
                if (stream.Closed || !stream.Terminal)
                    continue;
                EnemyState state;
                if (manager.PrimaryPlayer == null ||
                    !ReferenceEquals(manager.PrimaryPlayer.CurrentRoom,
                        stream.Room) ||
                    (enemyStates.TryGetValue(entry.Key, out state) && state != null &&
                     (state.floor != myFloor ||
                      (state.actor != null && !ReferenceEquals(state.actor, stream.Actor))))) {
                    CloseDemonWallDeathStream(entry.Key, stream);
                    continue;
                }
                DemonWallDeathWire.Frame frame;
                // With no frame available, or dummies disallowed, only the view is disposed; the
                // stream stays open and can redraw later.
                if (!CanCreateEnemyDummies() ||
                    !demonWallDeathReplay.TryGet(entry.Key, out frame,
                        out float _)) {
                    DisposeDemonWallDeathView(stream);
                    continue;
                }
                // An unchanged sequence is not redrawn.
                if (stream.View != null && stream.Drawn == frame.Sequence)
                    continue;
                try {
                    // Resources come from the enemy prefab on first draw; if the prefab cannot be
                    // resolved, the stream waits for a later tick.
                    if (stream.Resources == null) {
                        AIActor donor = ResolveEnemyResourcePrefab(
                            "f3b04a067a65492f8b279130323b41f0");
                        if (donor == null) continue;
                        stream.Resources = new DemonWallDeathResources(donor);
                    }
                    if (stream.View == null)
                        stream.View = new DemonWallDeathVisual(entry.Key,
                            stream.Resources);
                    if (!stream.View.Apply(frame))
                        throw new InvalidOperationException(
                            "DemonWall death view rejected");
                    stream.Drawn = frame.Sequence;
                } catch (Exception error) {
                    CloseDemonWallDeathStream(entry.Key, stream);
                    DemonWallDeathStreamFailed(error);
                }
            }
        }

        /// <summary>
        /// Drawn is reset to 0 so the next available frame is drawn even if its sequence matches
        /// the old one.
        /// </summary>
        private static void DisposeDemonWallDeathView(DemonWallDeathStream stream)
        {
            if (stream.View != null)
                stream.View.Dispose();
            stream.View = null;
            stream.Drawn = 0;
        }

        /// <summary>
        /// A closed stream stays closed for the rest of the scope, and its id is retired from the
        /// replay buffer.
        /// </summary>
        private void CloseDemonWallDeathStream(ushort id, DemonWallDeathStream stream)
        {
            DisposeDemonWallDeathView(stream);
            stream.Closed = true; stream.Resources = null;
            stream.Actor = null; stream.Room = null;
            demonWallDeathReplay.Retire(id);
        }

        /// <summary>
        /// Logs only the first 8 stream failures per scope; ClearDemonWallDeathStreams resets the
        /// count.
        /// </summary>
        private void DemonWallDeathStreamFailed(Exception error)
        {
            demonWallDeathErrors++;
            if (demonWallDeathErrors > 8)
                return;
            try { LogBoth("DemonWall death stream failed: " + error); }
            catch {}
        }

        /// <summary>
        /// Closes and removes every stream, empties the replay, and resets the scope key, clock and
        /// error count, so the next call to EnsureDemonWallDeathScope rekeys from scratch.
        /// </summary>
        private void ClearDemonWallDeathStreams()
        {
            foreach (KeyValuePair<ushort, DemonWallDeathStream> entry in
                     demonWallDeathStreams)
                CloseDemonWallDeathStream(entry.Key, entry.Value);
            demonWallDeathStreams.Clear();
            demonWallDeathReplay.Clear();
            demonWallDeathWorld = null;
            demonWallDeathFloor = 0;
            demonWallDeathEpoch = 0;
            demonWallDeathSession = Guid.Empty;
            demonWallDeathClock = 0f;
            demonWallDeathErrors = 0;
        }

        /// <summary>
        /// The projectile collision and the beam update both open a scope. The transpilers reroute
        /// Transmogrify calls through DevolverTransmogrify, and the freeze, stun and health-effect
        /// hooks are installed along with them.
        /// </summary>
        private void InstallDevolverHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Projectile), "OnRigidbodyCollision"),
                prefix: new HarmonyMethod(typeof(DevolverCollisionHooks), "DevolverProjectilePrefix"),
                transpiler: new HarmonyMethod(typeof(DevolverCollisionHooks), "DevolverTranspiler"),
                finalizer: new HarmonyMethod(typeof(DevolverCollisionHooks), "Finalizer"));
            harmony.Patch(AccessTools.Method(typeof(BasicBeamController), "FrameUpdate"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DevolverBeamPrefix"),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DevolverScopeFinalizer"));
            harmony.Patch(AccessTools.Method(typeof(DevolverModifier), "HandleHitEnemy"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DevolverTranspiler"));
            InstallFreezeHitHooks(harmony);
            InstallStunHitHooks(harmony);
            InstallHealthEffectHooks(harmony);
        }

        /// <summary>
        /// Returns null, so nothing is pushed, unless a session is running and not settling or
        /// blocked and the projectile belongs to the local primary player. It also needs a
        /// transmogrify or a freeze, stun, poison or fire effect. The return value is the Harmony
        /// __state.
        /// </summary>
        private object BeginDevolverScope(Projectile projectile, bool beam = false, bool collision = false)
        {
            if ((!IsClient && !hosting) || !sessionStarted || settlementPending || settlementFinalized || CheckpointLocalBlocked ||
                projectile == null || projectile.Owner != GameManager.Instance.PrimaryPlayer)
            {
                return null;
            }
            // The pickup id checks apply only to non-beam projectiles from their source gun.
            bool devolverAllowed = (collision && projectile.CanTransmogrify) ||
                projectile.GetComponent<DevolverModifier>() != null ||
                (!beam && projectile.PossibleSourceGun != null &&
                 ((projectile.AppliesCharm && projectile.PossibleSourceGun.PickupObjectId == 200) ||
                  (projectile.AppliesCheese && projectile.PossibleSourceGun.PickupObjectId == 626)));
            bool freezeAllowed = projectile.AppliesFreeze || projectile.AppliesStun ||
                projectile.AppliesPoison || projectile.AppliesFire ||
                projectile.statusEffectsToApply.Exists(delegate(GameActorEffect effect) {
                    return effect is GameActorFreezeEffect ||
                        (effect is GameActorHealthEffect &&
                         (effect.GetType() == typeof(GameActorHealthEffect) ||
                          effect.GetType() == typeof(GameActorFireEffect)));
                });
            // A beam with no such effect of its own still qualifies if a passive item applies
            // freeze, damage over time or fire, or a chaos item has a positive freeze, poison or
            // burn weight.
            if (!devolverAllowed && !freezeAllowed && beam) {
                foreach (PassiveItem item in GameManager.Instance.PrimaryPlayer.passiveItems) {
                    BulletStatusEffectItem status = item as BulletStatusEffectItem;
                    ChaosBulletsItem chaos = item as ChaosBulletsItem;
                    if ((status != null && (status.AppliesFreeze ||
                            status.AppliesDamageOverTime || status.AppliesFire)) ||
                        (chaos != null && (chaos.FreezeModifierWeight > 0f ||
                            chaos.PoisonModifierWeight > 0f || chaos.BurnModifierWeight > 0f))) {
                        freezeAllowed = true; break;
                    }
                }
            }
            if (!devolverAllowed && !freezeAllowed)
                return null;
            // The new scope remembers the previous one so nested hooked calls restore it on exit.
            DevolverScope scope = new DevolverScope {
                projectile = projectile, beam = beam, previous = devolverScope };
            devolverScope = scope;
            return scope;
        }

        public static void DevolverBeamPrefix(BasicBeamController __instance, ref object __state)
        {
            // With no plugin instance, __state keeps its default null, and the finalizer does
            // nothing.
            if (Instance != null) __state = Instance.BeginDevolverScope(__instance.projectile, true);
        }

        /// <summary>
        /// Pops the scope, then wraps and sends each held hit to manualPeer. Hits with effects
        /// become kind 44 freeze packets; hits with targets become kind 40 packets.
        /// </summary>
        public static void DevolverScopeFinalizer(object __state)
        {
            DevolverScope scope = __state as DevolverScope;
            if (scope == null) return;
            EtgMultiplayerPlugin plugin = Instance;
            plugin.devolverScope = scope.previous;
            foreach (DevolverHit hit in scope.hits) {
                if (hit.effects != null) {
                    hit.pending.packet = plugin.WrapWorldPacket(BuildFreezeHitPacket(hit, 44), false);
                } else if (hit.targets != null) {
                    // Example: 3 targets give 32 + 48 = 80 bytes. The 32-byte header is copied,
                    // byte 6 keeps its low two bits and takes kind 40 above them, and each target
                    // GUID fills 16 bytes.
                    byte[] packet = new byte[32 + 16 * hit.targets.Count];
                    Array.Copy(hit.packet, packet, 32);
                    packet[6] = (byte)((packet[6] & 0x03) | 40);
                    for (int i = 0; i < hit.targets.Count; i++)
                        Array.Copy(hit.targets[i].ToByteArray(), 0, packet, 32 + i * 16, 16);
                    hit.pending.packet = plugin.WrapWorldPacket(packet, false);
                }
                plugin.SendTo(hit.pending.packet, plugin.manualPeer);
            }
        }

        /// <summary>
        /// Byte 6's upper six bits hold the hit kind. Only kinds 0, 40 and 44 are held, and only
        /// while a scope is open. Returning true tells the caller the hit is deferred to the
        /// finalizer.
        /// </summary>
        private bool HoldDevolverHit(int id, byte[] packet, PendingEnemyHit pending)
        {
            int kind = packet[6] & 0xFC;
            if (devolverScope == null || (kind != 0 && kind != 40 && kind != 44))
                return false;
            devolverScope.hits.Add(new DevolverHit { id = id, packet = packet, pending = pending });
            return true;
        }

        /// <summary>
        /// Replaces each call to AIActor.Transmogrify with a load of the projectile followed by a
        /// static call to DevolverTransmogrify. The stack actor, target, effect gains the
        /// projectile as a fourth argument. Labels and exception blocks move to the inserted load
        /// so branches still land on it.
        /// </summary>
        public static IEnumerable<CodeInstruction> DevolverTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            MethodInfo transform = AccessTools.Method(typeof(AIActor), "Transmogrify");
            // Inside Projectile the projectile is this (argument 0); in other patched methods it
            // is the first declared parameter.
            OpCode loadProjectile = original.DeclaringType == typeof(Projectile) ? OpCodes.Ldarg_0 : OpCodes.Ldarg_1;
            foreach (CodeInstruction instruction in instructions) {
                if (!instruction.Calls(transform)) { yield return instruction; continue; }
                CodeInstruction source = new CodeInstruction(loadProjectile);
                source.labels.AddRange(instruction.labels); source.blocks.AddRange(instruction.blocks);
                yield return source;
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(EtgMultiplayerPlugin), "DevolverTransmogrify"));
            }
        }

        /// <summary>
        /// Stands in for Transmogrify. On the client, inside the scope opened for this projectile,
        /// it records the target GUID on the enemy's held hit instead of transforming locally.
        /// </summary>
        public static void DevolverTransmogrify(AIActor actor, AIActor target, GameObject effect, Projectile source)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // When not intercepting, a host transforming with its own player's projectile goes
            // through TransformDevolverEnemy with slot 0; every other caller transforms directly.
            if (plugin == null || !plugin.IsClient || plugin.devolverScope == null || plugin.devolverScope.projectile != source) {
                if (plugin != null && plugin.hosting && plugin.sessionStarted && source.Owner == GameManager.Instance.PrimaryPlayer) {
                    plugin.TransformDevolverEnemy(actor, target, effect, 0);
                } else {
                    actor.Transmogrify(target, effect);
                }
                return;
            }
            int id; EnemyState state;
            if (!plugin.TryFindEnemy(actor.healthHaver, out id, out state) || state.floor != plugin.myFloor) return;
            DevolverHit share = null;
            // Searches newest first for a hit already held for this enemy, so several targets from
            // one collision share a packet.
            for (int i = plugin.devolverScope.hits.Count - 1; i >= 0; i--)
                if (plugin.devolverScope.hits[i].id == id) { share = plugin.devolverScope.hits[i]; break; }
            if (share == null) {
                int before = plugin.devolverScope.hits.Count;
                // Queues a zero-damage kind 40 hit and expects HoldDevolverHit to append it. If
                // the count did not grow, the hit was not held and the transform is dropped.
                plugin.QueueEnemyHit(id, state, 0f, Vector2.zero, (CoreDamageTypes)0,
                    (DamageCategory)0, false, null, false, 40, 0f);
                if (plugin.devolverScope.hits.Count == before) return;
                share = plugin.devolverScope.hits[before];
            }
            // A hit that already carries freeze actions takes the target as another action, so it
            // is sent in the kind 44 packet.
            if (share.effects != null) {
                share.effects.Add(new FreezeHitAction { target = new Guid(target.EnemyGuid) });
            } else {
                if (share.targets == null) share.targets = new List<Guid>();
                share.targets.Add(new Guid(target.EnemyGuid));
            }
        }

        /// <summary>
        /// Requires at least one 16-byte target after the 32-byte header and a length of at most
        /// 1164. The modulo check caps it at 70 targets (32 + 16 × 70 = 1152).
        /// </summary>
        private static bool DevolverHitPacketValid(byte[] packet)
        {
            return packet.Length >= 32 + 16 && packet.Length <= 1164 &&
                (packet.Length - 32) % 16 == 0;
        }

        /// <summary>
        /// Returns null unless the kind is 40. Each 16-byte block becomes a GUID string in "N"
        /// format: 32 hex digits with no hyphens.
        /// </summary>
        private static string[] ReadDevolverTargets(byte[] packet)
        {
            if ((packet[6] & 0xFC) != 40) return null;
            string[] result = new string[(packet.Length - 32) / 16];
            byte[] bytes = new byte[16];
            for (int i = 0; i < result.Length; i++) {
                Array.Copy(packet, 32 + i * 16, bytes, 0, 16);
                result[i] = new Guid(bytes).ToString("N");
            }
            return result;
        }

        /// <summary>
        /// Skips dead actors and unknown GUIDs, and transforms once per listed target, crediting
        /// the sender's slot.
        /// </summary>
        private void ApplyRemoteDevolver(AIActor actor, string[] targets, int slot)
        {
            if (targets == null || actor.healthHaver.IsDead) return;
            foreach (string guid in targets) {
                AIActor target = EnemyDatabase.GetOrLoadByGuid(guid);
                if (target != null) {
                    TransformDevolverEnemy(actor, target,
                        (GameObject)ResourceCache.Acquire("Global VFX/VFX_Item_Spawn_Poof"), slot);
                }
            }
        }

        /// <summary>
        /// Saves and restores the attribution slot and health fields around Transmogrify, so nested
        /// or throwing transforms leave the outer values intact.
        /// </summary>
        private void TransformDevolverEnemy(AIActor actor, AIActor target, GameObject effect, int slot)
        {
            int previousSlot = applyingEffectAttributionSlot;
            HealthHaver previousHealth = devolvingHealth;
            applyingEffectAttributionSlot = slot;
            devolvingHealth = actor.healthHaver;
            try {
                actor.Transmogrify(target, effect);
            } finally {
                applyingEffectAttributionSlot = previousSlot;
                devolvingHealth = previousHealth;
            }
        }

        /// <summary>
        /// The host always acts as slot 0; a client uses its assigned slot.
        /// </summary>
        private int LocalDoorSlot { get { return IsClient ? mySlot : 0; } }
    }
}
