/*
 * Runs a phased, host-led dungeon reset that every co-op member goes through together, and then
 * replays it exactly on clients. The host keeps one reset plan in gunSoulReset, broadcasts its
 * frame every 0.15 s and moves from phase 1 to 3 only when each connected member slot has
 * acknowledged the current phase. While the reset coroutine runs, the static hooks below record on
 * the host, in call order, each room's reset decision and each placed non-actor object as steps.
 * Clients receive those steps in pieces and replay them through the same hooks, using stepCursor,
 * so the hooks must be reached in the same order on both sides. Bonfire choices go from client to
 * host with retries until acknowledged, and frames a client cannot apply directly are passed to
 * the world-recovery path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using InControl;
using Brave.BulletScript;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Per-frame driver for both roles. It handles recovery and deferred frames first, then
        /// resends the bonfire, then (host only) checks phase completion, and finally sends
        /// acknowledgements or broadcasts on a 0.15 s throttle.
        /// </summary>
        private void TickGunSoulReset()
        {
            if (!IsClient) CaptureGunSoulWorldRetirements();
            // A required client recovery starts the world-recovery path, unless the client is
            // waiting for the host to resume.
            if (IsClient && clientRecoveryRequired && !clientHostResumeRequired) BeginGunSoulWorldRecovery();
            // A frame that was deferred until the local player is ready is applied directly only
            // if it opens a reset (phase 1). A deferred later phase means the start was missed, so
            // recovery is used instead.
            if (IsClient && !gunSoulWorldRecovering && gunSoulWorldPendingLive != null && GunSoulLivePlayerReady())
            {
                var pending = gunSoulWorldPendingLive;
                if (pending.frame.phase == 1)
                {
                    gunSoulWorldPendingLive = null;
                    HandleGunSoulResetFrame(pending.frame);
                }
                else BeginGunSoulWorldRecovery();
            }
            TickGunSoulOnlineRecovery();
            // The bonfire packet is resent every 0.15 s until HandleGunSoulAck receives a phase-4
            // ack with the matching sequence and nulls pendingGunSoulBonfire.
            if (pendingGunSoulBonfire != null && Time.unscaledTime >= gunSoulBonfireSendAt)
            {
                SendWorldPacket(pendingGunSoulBonfire, manualPeer);
                gunSoulBonfireSendAt = Time.unscaledTime + .15f;
            }
            var reset = gunSoulReset;
            if (reset == null) return;
            // A client is not ready for the reset while its own bonfire choice is still
            // unacknowledged, so the host cannot start the world before it knows the target.
            if (IsClient && pendingGunSoulBonfire == null) reset.localReady = true;
            if (!IsClient)
            {
                // If the release in phase 2 failed because the local player was still downed, the
                // host retries on each tick until FinishGunSoulReset succeeds.
                if (reset.frame.phase == 3 && !reset.released)
                {
                    reset.released = FinishGunSoulReset();
                    // The host records its own slot as finished, because slot 0 never acks itself
                    // over the network.
                    if (reset.released) reset.receipts[0] = 3;
                }
                var complete = true;
                // Phase is complete when every member slot that is connected, and not a peer in
                // drill-room recovery, has a receipt at least equal to the current phase.
                // Disconnected or recovering members don't block progress.
                for (int slot = 0; slot <= 3; slot++)
                {
                    if ((reset.frame.members & (1 << slot)) == 0 || !CoopSlotConnected(slot)) continue;
                    var recovering = slot != 0 && FindPeerBySlot(slot) is { } recoveringPeer && DrillRoomRecoveryActive(recoveringPeer);
                    if (recovering) continue;
                    if (!reset.receipts.TryGetValue(slot, out byte receipt) || receipt < reset.frame.phase) complete = false;
                }
                // The running check prevents the world coroutine from being started again on later
                // ticks while phase 1 stays complete.
                if (complete && reset.frame.phase == 1 && !reset.running)
                {
                    gunSoulRoutine = RunGunSoulWorld();
                    StartCoroutine(gunSoulRoutine);
                }
                else if (complete && reset.frame.phase == 2)
                {
                    // Entering phase 3 grants the revival: bit 32 is cleared from the selected
                    // player's vitals flags, and a revival is committed for that slot if it is
                    // still connected.
                    reset.frame.phase = 3;
                    if (reset.frame.selected != 0 &&
                        playerVitals.TryGetValue(reset.frame.selected, out var selectedVitals))
                        selectedVitals.flags = (byte)(selectedVitals.flags & ~32);
                    if (CoopSlotConnected(reset.frame.selected))
                        CommitCoopRevival(reset.frame.selected, GetCoopLife(reset.frame.selected).deaths, -1,
                            hostFloorCounter, CoopRevivalKind.Ordinary);
                    RememberGunSoulWorldPlan(reset);
                    reset.released = FinishGunSoulReset();
                    if (reset.released) reset.receipts[0] = 3;
                    // World packets queued during the host's run are sent only now, after the plan
                    // is remembered and the host has released.
                    foreach (var packet in reset.worldPackets) BroadcastWorldPacket(packet);
                    reset.worldPackets.Clear();
                    // Setting gunSoulSendAt to zero makes the throttle below pass, so the phase-3
                    // frame goes out on this same tick.
                    gunSoulSendAt = 0f;
                }
                else if (complete && reset.frame.phase == 3)
                {
                    // Recording the sequence lets late duplicate frames for this reset be answered
                    // with an ack of 3 instead of starting a new plan.
                    gunSoulCompletedSequence = reset.frame.sequence;
                    gunSoulReset = null;
                    GameManager.Instance.ForceUnpause();
                    GameManager.Instance.PreventPausing = false;
                    BroadcastCoopLife();
                    return;
                }
            }
            if (Time.unscaledTime < gunSoulSendAt) return;
            gunSoulSendAt = Time.unscaledTime + .15f;
            if (IsClient)
            {
                // The client acks the highest phase it has reached: released gives 3, done gives
                // 2, ready gives 1. Nothing is sent at 0, or while its bonfire is still
                // unacknowledged.
                var phase = reset.released ? (byte)3 :
                    reset.localDone ? (byte)2 :
                    reset.localReady ? (byte)1 : (byte)0;
                if (phase != 0 && pendingGunSoulBonfire == null) SendGunSoulAck(reset.frame.sequence, phase);
            }
            else
            {
                // Phase 2 frames carry the recorded steps in 32-step pieces. For example, 70 steps
                // give (70+31)/32 = 3 pieces of 32, 32 and 6. Zero steps still give one piece,
                // with an empty range. Other phases send one piece with no steps.
                var pieceCount = reset.frame.phase == 2 ?
                    Math.Max(1, (reset.steps.Count + 32 - 1) / 32) : 1;
                for (int piece = 0; piece < pieceCount; piece++)
                BroadcastWorldPacket(GunSoulResetWire.Encode(new GunSoulResetWire.Frame
                {
                    sequence = reset.frame.sequence, phase = reset.frame.phase,
                    selected = reset.frame.selected, members = reset.frame.members,
                    targetX = reset.frame.targetX, targetY = reset.frame.targetY,
                    cellX = reset.frame.cellX, cellY = reset.frame.cellY,
                    part = (ushort)piece, parts = (ushort)pieceCount,
                    participant = reset.frame.participant, deaths = reset.frame.deaths,
                    history = reset.frame.history,
                    steps = reset.frame.phase == 2 ?
                        reset.steps.GetRange(piece * 32,
                            Math.Min(32, reset.steps.Count - piece * 32)) :
                        new List<GunSoulResetWire.Step>()
                }, WireRevision));
            }
        }
        /// <summary>
        /// Entry point for reset frames received from the network. It decides whether a frame is
        /// applied live or sent to world recovery.
        /// </summary>
        private void HandleGunSoulReset(byte[] packet)
        {
            if (!GunSoulResetWire.TryRead(packet, WireRevision, out var frame)) return;
            // Frames with a nonzero mode belong to the world-recovery stream and are ignored
            // unless a recovery is in progress.
            if (frame.mode != 0)
            {
                if (gunSoulWorldRecovering) ReceiveGunSoulWorldFrame(frame);
                return;
            }
            if (clientRecoveryRequired && !clientHostResumeRequired) BeginGunSoulWorldRecovery();
            // A phase above 1 for a newer sequence, with no local plan, means the phase-1 start
            // was missed. Likewise, phase 3 arriving for the current plan before the local run has
            // started or finished means the world can't be caught up live. Both cases fall back to
            // recovery.
            if (!clientHostResumeRequired && gunSoulReset == null && frame.phase > 1 &&
                frame.sequence > gunSoulCompletedSequence) BeginGunSoulWorldRecovery();
            if (!clientHostResumeRequired && gunSoulReset != null && frame.phase == 3 &&
                frame.sequence == gunSoulReset.frame.sequence && !gunSoulReset.localDone &&
                !gunSoulReset.running) BeginGunSoulWorldRecovery();
            // While recovering, or before the local player exists, frames are handed to the
            // recovery receiver rather than applied.
            if (gunSoulWorldRecovering || !GunSoulLivePlayerReady()) { ReceiveGunSoulWorldFrame(frame); return; }
            HandleGunSoulResetFrame(frame);
        }

        /// <summary>
        /// Applies one reset frame to the local plan. It creates the plan on phase 1, collects and
        /// checks phase-2 step pieces before starting the replay, and releases the local player on
        /// phase 3.
        /// </summary>
        private void HandleGunSoulResetFrame(GunSoulResetWire.Frame frame)
        {
            if ((frame.members & (1 << mySlot)) == 0) return;
            if (frame.sequence == gunSoulCompletedSequence)
            {
                // The ack is repeated so that a host that missed the earlier ack can complete
                // phase 3.
                SendGunSoulAck(frame.sequence, 3);
                return;
            }
            // Compares as a signed difference so that wraparound still works. For example,
            // sequence 1 after 4294967295 gives a difference of +2 and is accepted as newer.
            if ((int)(frame.sequence - gunSoulCompletedSequence) < 0) return;
            if (gunSoulReset == null)
            {
                // A plan can only begin at phase 1. Later phases without a plan are dropped here,
                // because the recovery logic in HandleGunSoulReset deals with those.
                if (frame.phase != 1) return;
                gunSoulReset = new GunSoulResetPlan { frame = frame };
                // The game is paused raw until phase 3 or ClearGunSoulReset calls ForceUnpause.
                GameManager.Instance.PauseRaw(true);
                PrepareGunSoulPlayer();
            }
            var reset = gunSoulReset;
            // Frames from another reset or an earlier phase are ignored. The identity fields must
            // also match the plan exactly, or the frame is dropped.
            if (frame.sequence != reset.frame.sequence || frame.phase < reset.frame.phase) return;
            if (frame.selected != reset.frame.selected || frame.members != reset.frame.members ||
                frame.participant != reset.frame.participant || frame.deaths != reset.frame.deaths) return;
            if (frame.phase == 2 && !reset.worldStarted)
            {
                var data = GameManager.Instance.Dungeon.data;
                var target = data.GetAbsoluteRoomFromPosition(
                    new IntVector2(frame.targetX, frame.targetY));
                // The whole piece is rejected if the target room's base position doesn't match
                // exactly, or if the spawn cell doesn't exist in the dungeon data. A rejected
                // piece is not counted, so the host's rebroadcast is needed to complete the set.
                if (target == null || target.area.basePosition != new IntVector2(frame.targetX, frame.targetY) ||
                    data[new IntVector2(frame.cellX, frame.cellY)] == null) return;
                foreach (var step in frame.steps)
                {
                    var room = data.GetAbsoluteRoomFromPosition(new IntVector2(step.x, step.y));
                    if (room == null || room.area.basePosition != new IntVector2(step.x, step.y)) return;
                    if (step.kind == 3)
                    {
                        var placed = room.area.runtimePrototypeData;
                        // A layer of -1 selects the room's base placedObjects, and 0 or more
                        // selects an additional layer. Indices past the end reject the piece, so
                        // that GunSoulReplayPlacement can index without checks.
                        if (step.layer >= placed.additionalObjectLayers.Count) return;
                        var objects = step.layer < 0 ? placed.placedObjects :
                            placed.additionalObjectLayers[step.layer].placedObjects;
                        if (step.objectIndex >= objects.Count) return;
                        var item = objects[step.objectIndex];
                        // Spawn kind 1 needs a placeable with a valid variant tier. Kinds 2 and 3
                        // need a non-enemy behaviour to instantiate.
                        if (step.spawnKind == 1 &&
                            (item.placeableContents == null || step.variant < 0 ||
                             step.variant >= item.placeableContents.variantTiers.Count)) return;
                        if (step.spawnKind != 1 && item.nonenemyBehaviour == null) return;
                    }
                }
                if (frame.parts == 0 || frame.part >= frame.parts) return;
                // The piece array is sized from the first accepted piece. Later pieces that report
                // another total, or repeat an index already held, are discarded.
                if (reset.parts == null) reset.parts = new List<GunSoulResetWire.Step>[frame.parts];
                if (frame.parts != reset.parts.Length || reset.parts[frame.part] != null) return;
                reset.parts[frame.part] = frame.steps;
                reset.receivedParts++;
                if (reset.receivedParts != reset.parts.Length) return;
                // Pieces are joined in part index order whatever order they arrived in, which
                // gives back the host's original step sequence for the replay cursor.
                foreach (var part in reset.parts) reset.steps.AddRange(part);
                reset.frame = frame;
                reset.target = target;
                gunSoulRoutine = RunGunSoulWorld();
                StartCoroutine(gunSoulRoutine);
            }
            else if (frame.phase == 3 && reset.localDone)
            {
                reset.frame.phase = 3;
                // If the local player is still downed, the release returns early without
                // finishing. A later phase-3 rebroadcast retries it.
                if (!reset.released && !FinishGunSoulReset()) return;
                reset.released = true;
                gunSoulCompletedSequence = frame.sequence;
                GameManager.Instance.ForceUnpause();
                GameManager.Instance.PreventPausing = false;
                gunSoulReset = null;
                SendGunSoulAck(frame.sequence, 3);
            }
        }
        /// <summary>
        /// Builds the 12-byte ack: magic in bytes 0 to 3, type 241 at byte 4, phase at byte 5, byte
        /// 6 left at zero (the live-reset flavour, as opposed to the 0x80 world-recovery flavour),
        /// revision at byte 7, and the sequence in bytes 8 to 11.
        /// </summary>
        private void SendGunSoulAck(uint sequence, byte phase)
        {
            var packet = new byte[12];
            Array.Copy(BitConverter.GetBytes(Magic), packet, 4);
            packet[4] = 241;
            packet[5] = phase;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(sequence), 0, packet, 8, 4);
            SendWorldPacket(packet, manualPeer);
        }
        /// <summary>
        /// Handles type-241 packets on both roles: world-recovery requests and replies, bonfire
        /// acks (phase 4) and reset phase receipts.
        /// </summary>
        private void HandleGunSoulAck(byte[] packet, int slot)
        {
            // Bit 0x80 of byte 6 marks world-recovery traffic. The host forwards phases up to 3 as
            // requests. A client completes recovery only if the reply's sequence equals the
            // history it applied and no other recovery is pending.
            if ((packet[6] & 0x80) != 0)
            {
                if (!IsClient && packet[5] <= 3)
                    HandleGunSoulWorldRequest(packet, slot);
                else if (IsClient && packet[5] == 3 &&
                    gunSoulWorldOnlineResultApplied && gunSoulWorldRecoveryReady &&
                    !clientRecoveryRequired && !clientHostResumeRequired &&
                    BitConverter.ToUInt32(packet, 8) == gunSoulWorldHistoryApplied)
                {
                    CompleteGunSoulWorldRecovery();
                    ReleaseRecoveryProtection();
                    MarkClientRecoveryDirty();
                    clientRecoveryTimer = 0f;
                }
                return;
            }
            var sequence = BitConverter.ToUInt32(packet, 8);
            if (packet[5] == 4)
            {
                // Only an ack for the latest bonfire sequence stops the resends. An ack for an
                // older choice leaves the newer packet still retrying.
                if (sequence == localBonfireSequence) pendingGunSoulBonfire = null;
                return;
            }
            // Receipts are accepted only on the host, for the current sequence, from member slots,
            // and for phases the host has already reached.
            if (IsClient || gunSoulReset == null || sequence != gunSoulReset.frame.sequence ||
                packet[5] > gunSoulReset.frame.phase || (gunSoulReset.frame.members & (1 << slot)) == 0) return;
            gunSoulReset.receipts.TryGetValue(slot, out byte existing);
            // Taking the maximum keeps receipts from going backwards when an older ack is
            // delivered late.
            gunSoulReset.receipts[slot] = Math.Max(existing, packet[5]);
        }

        /// <summary>
        /// Ends the reset for the local player and starts the fade. It returns false only when this
        /// machine's player was selected and is still downed after the restore, so callers retry it
        /// later.
        /// </summary>
        private bool FinishGunSoulReset()
        {
            // The selected slot is compared with mySlot on clients and with 0 on the host, the
            // host's own slot.
            if (gunSoulReset.frame.selected == (IsClient ? mySlot : 0))
            {
                localGunSoulWaiting = false;
                RestoreCoopPlayer(false);
                if (localDowned) return false;
                gunSoulPersonalSequence = gunSoulReset.frame.sequence;
                localLifePhase = 5;
                localRecoveryStart = Time.unscaledTime;
            }
            else ApplyCoopDowningNative(GameManager.Instance.PrimaryPlayer, null);
            Pixelator.Instance.FadeToBlack(gunSoulReset.fadeDuration, true, gunSoulReset.fadeHold);
            return true;
        }
        /// <summary>
        /// Static hook that reacts to a newly activated bonfire. Comparing object identity makes
        /// sure each activation is handled only once.
        /// </summary>
        public static void GunSoulBonfirePostfix()
        {
            var self = Instance;
            if (self == null || !self.sessionStarted || ExtraLifeItem.LastActivatedBonfire == null ||
                self.observedGunSoulBonfire == ExtraLifeItem.LastActivatedBonfire) return;
            self.observedGunSoulBonfire = ExtraLifeItem.LastActivatedBonfire;
            var room = self.observedGunSoulBonfire.transform.position.GetAbsoluteRoom();
            // The host uses the bonfire's room directly as the reset target. A client has to send
            // it to the host.
            if (!self.IsClient)
            {
                self.networkGunSoulBonfire = room;
                return;
            }
            // 16-byte bonfire packet: type 242 and the revision as in acks, the sequence in bytes
            // 8 to 11, and the room's base position as two shorts in bytes 12 to 15.
            var packet = new byte[16];
            Array.Copy(BitConverter.GetBytes(Magic), packet, 4);
            packet[4] = 242;
            packet[7] = WireRevision;
            // The pre-increment means the first sequence sent is 1, since HandleGunSoulBonfire
            // rejects 0.
            Array.Copy(BitConverter.GetBytes(++self.localBonfireSequence), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes((short)room.area.basePosition.x), 0, packet, 12, 2);
            Array.Copy(BitConverter.GetBytes((short)room.area.basePosition.y), 0, packet, 14, 2);
            self.pendingGunSoulBonfire = packet;
            // A zero send time makes the next TickGunSoulReset send the packet at once.
            self.gunSoulBonfireSendAt = 0f;
        }
        /// <summary>
        /// Host side of the bonfire relay. It checks the room, keeps the newest choice per slot,
        /// and acks every valid packet.
        /// </summary>
        private void HandleGunSoulBonfire(byte[] packet, int slot, PeerHandle peer)
        {
            var sequence = BitConverter.ToUInt32(packet, 8);
            var cell = new IntVector2(BitConverter.ToInt16(packet, 12),
                BitConverter.ToInt16(packet, 14));
            var room = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(cell);
            if (sequence == 0 || room == null || room.area.basePosition != cell) return;
            gunSoulBonfireReceipts.TryGetValue(slot, out uint previous);
            // The signed difference ignores stale or duplicate sequences. Even those are still
            // acked below, so that the client stops resending.
            if ((int)(sequence - previous) > 0) { gunSoulBonfireReceipts[slot] = sequence; networkGunSoulBonfire = room; }
            var ack = new byte[12];
            Array.Copy(BitConverter.GetBytes(Magic), ack, 4);
            ack[4] = 241; ack[5] = 4; ack[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(sequence), 0, ack, 8, 4);
            SendWorldPacket(ack, peer);
        }
        /// <summary>
        /// Resets all reset, bonfire and recovery state, for example when the session ends.
        /// </summary>
        private void ClearGunSoulReset()
        {
            ClearGunSoulWorldRecovery();
            if (gunSoulRoutine != null)
            {
                var routine = gunSoulRoutine;
                gunSoulRoutine = null;
                // The coroutine is stopped and its enumerator disposed, so a half-finished run
                // can't resume later.
                StopCoroutine(routine);
                ((IDisposable)routine).Dispose();
            }
            // The unpause and a 0.5 s fade happen only if a reset was actually in progress.
            if (gunSoulReset != null && GameManager.HasInstance)
            {
                GameManager.Instance.ForceUnpause();
                GameManager.Instance.PreventPausing = false;
                Pixelator.Instance.FadeToBlack(.5f, true, 0f);
            }
            gunSoulReset = null; localGunSoulWaiting = false; observedGunSoulBonfire = null;
            networkGunSoulBonfire = null; pendingGunSoulBonfire = null;
            gunSoulBonfireReceipts.Clear(); gunSoulVisitedRooms.Clear();
            // Sequences go back to zero, so the next reset begins from a fresh numbering.
            gunSoulCompletedSequence = gunSoulSequence = localBonfireSequence = 0;
        }

        public static bool GunSoulDungeonResetPrefix()
        {
            // Returns false, blocking the original dungeon reset, only when a player is being
            // revived while a reset or world recovery is active. Because && binds tighter than ||,
            // both of those conditions are under the cookieRevivingPlayer check.
            return Instance == null || Instance.cookieRevivingPlayer == null ||
                Instance.gunSoulReset == null && !Instance.gunSoulWorldRecovering;
        }
        // During replay, consume the host's exact decision stream rather than letting
        // an observer's local rooms and actors change the map.
        public static bool GunSoulRoomShouldReset(RoomHandler room)
        {
            var self = Instance;
            // A client that is replaying takes the next recorded step in order, copies the host's
            // reward flag onto the room, and returns the host's decision.
            if (self != null && self.gunSoulReset is { running: true } queuedReset && self.IsClient)
            {
                var step = queuedReset.steps[queuedReset.stepCursor++];
                GunSoulRoomReward.SetValue(room, step.rewarded);
                return step.reset;
            }
            var rewarded = (bool)GunSoulRoomReward.GetValue(room);
            // The host resets a room only if it isn't the primary player's current room, and it is
            // visible or was visited during this reset. Boss rooms are also skipped once their
            // reward has been given.
            var shouldReset = room != GameManager.Instance.PrimaryPlayer.CurrentRoom && (
                    room.visibility != RoomHandler.VisibilityStatus.OBSCURED ||
                    (self is { gunSoulReset.running: true } &&
                     self.gunSoulVisitedRooms.Contains(room))) &&
                    (room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS ? !rewarded : true);
            // Every decision made during the host's run is appended as a step, including false
            // ones, so that the client's cursor stays aligned.
            if (self is { gunSoulReset.running: true })
            {
                self.gunSoulReset.steps.Add(new GunSoulResetWire.Step
                {
                    x = (short)room.area.basePosition.x, y = (short)room.area.basePosition.y,
                    reset = shouldReset, rewarded = rewarded
                });
                // Enemies in a room that is reset are found in enemyStates and added to
                // silentRetiredEnemyIds by key.
                if (shouldReset &&
                    GunSoulActiveEnemies.GetValue(room) is List<AIActor> cleared)
                    foreach (var entry in self.enemyStates)
                        if (cleared.Contains(entry.Value.actor))
                            self.silentRetiredEnemyIds.Add(entry.Key);
            }
            return shouldReset;
        }
        public static List<AIActor> GunSoulRoomEnemies(RoomHandler room)
        {
            var self = Instance;
            // Returns null on a replaying client, so it has no local enemy list to act on. All
            // other cases read the room's active enemies through reflection.
            return self != null && self.IsClient && self.gunSoulReset is { running: true }
                ? null : (List<AIActor>)GunSoulActiveEnemies.GetValue(room);
        }
        /// <summary>
        /// Outside a client replay the native room reset runs. During a client replay, every queued
        /// room reset is applied at the first call, and later calls do nothing.
        /// </summary>
        public static void GunSoulResetRooms(RoomHandler room)
        {
            var self = Instance;
            if (self == null || self.gunSoulReset == null || !self.IsClient ||
                !self.gunSoulReset.running)
            {
                room.ResetPredefinedRoomLikeDarkSouls();
                return;
            }
            var reset = self.gunSoulReset;
            if (reset.roomsApplied) return;
            reset.roomsApplied = true;
            var previous = self.applyingNetworkRoom;
            // applyingNetworkRoom is set for the duration and set back to its previous value in
            // finally, even if a step throws.
            self.applyingNetworkRoom = true;
            try
            {
                while (reset.stepCursor < reset.steps.Count)
                {
                    var step = reset.steps[reset.stepCursor];
                    // Each step met here must be of kind 1, or the plan order is broken and the
                    // replay stops with an exception.
                    if (step.kind != 1) throw new InvalidOperationException("GunSoul room plan order");
                    GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(
                        new IntVector2(step.x, step.y)).ResetPredefinedRoomLikeDarkSouls();
                }
            }
            finally { self.applyingNetworkRoom = previous; }
        }
        public static GameObject GunSoulResetPlaceable(DungeonPlaceable placeable,
            RoomHandler room, IntVector2 location, bool onlyActors, bool deferConfiguration)
        {
            var self = Instance;
            // A replaying client spawns nothing here. Its objects come from the recorded kind-3
            // steps in GunSoulReplayPlacement.
            if (self != null && self.IsClient && self.gunSoulReset is { running: true })
                return null;
            var result = placeable.InstantiateObject(
                room, location, out int variant, -1, onlyActors, deferConfiguration);
            // Since clients returned above, only the host records non-actor spawns. The chosen
            // variant is kept so that the client can rebuild the same tier.
            if (self != null && self.gunSoulReset is { running: true } && result != null &&
                result.GetComponent<AIActor>() == null)
                self.gunSoulReset.capturedObjects[result] = new GunSoulResetWire.Step
                {
                    kind = 3, spawnKind = 1,
                    x = (short)room.area.basePosition.x, y = (short)room.area.basePosition.y,
                    variant = (short)variant, locationX = (short)location.x,
                    locationY = (short)location.y
                };
            return result;
        }
        public static GameObject GunSoulResetActors(DungeonPlaceableBehaviour prefab,
            RoomHandler room, IntVector2 location, bool deferConfiguration)
        {
            var self = Instance;
            // On a replaying client only AI actors are suppressed. Capture is limited to the
            // host's non-actor results, recorded as spawn kind 2.
            if (self != null && self.IsClient && self.gunSoulReset is { running: true } &&
                prefab.GetComponent<AIActor>() != null) return null;
            var result = prefab.InstantiateObjectOnlyActors(room, location, deferConfiguration);
            if (self != null && !self.IsClient && self.gunSoulReset is { running: true } &&
                result != null && result.GetComponent<AIActor>() == null)
                self.gunSoulReset.capturedObjects[result] = new GunSoulResetWire.Step
                {
                    kind = 3, spawnKind = 2,
                    x = (short)room.area.basePosition.x, y = (short)room.area.basePosition.y,
                    locationX = (short)location.x, locationY = (short)location.y
                };
            return result;
        }

        public static GameObject GunSoulResetObjects(DungeonPlaceableBehaviour prefab, RoomHandler room,
            IntVector2 location, bool deferConfiguration)
        {
            var self = Instance;
            // Same rule as GunSoulResetActors, but recorded as spawn kind 3 for a plain object
            // instantiation.
            if (self != null && self.IsClient && self.gunSoulReset is { running: true } &&
                prefab.GetComponent<AIActor>() != null) return null;
            var result = prefab.InstantiateObject(room, location, deferConfiguration);
            if (self != null && !self.IsClient && self.gunSoulReset is { running: true } &&
                result != null && result.GetComponent<AIActor>() == null)
                self.gunSoulReset.capturedObjects[result] = new GunSoulResetWire.Step
                {
                    kind = 3, spawnKind = 3,
                    x = (short)room.area.basePosition.x, y = (short)room.area.basePosition.y,
                    locationX = (short)location.x, locationY = (short)location.y
                };
            return result;
        }

        /// <summary>
        /// Runs the native field setup, then completes a captured host spawn. Layer, index and
        /// exact position are only known once the placed data is matched.
        /// </summary>
        public static void GunSoulResetFields(RoomHandler room, PrototypePlacedObjectData placed,
            GameObject result)
        {
            room.HandleFields(placed, result);
            var self = Instance;
            if (self == null || self.gunSoulReset == null || !self.gunSoulReset.running ||
                !self.gunSoulReset.capturedObjects.TryGetValue(result, out var captured)) return;
            var roomData = room.area.runtimePrototypeData;
            // The search starts at layer -1 (base placedObjects) and then goes through the
            // additional layers. The first match wins. A spawn whose placed data is found in no
            // layer stays in capturedObjects and is never appended.
            for (int layer = -1; layer < roomData.additionalObjectLayers.Count; layer++)
            {
                var objects = layer < 0 ? roomData.placedObjects :
                    roomData.additionalObjectLayers[layer].placedObjects;
                var index = objects.IndexOf(placed);
                if (index < 0) continue;
                captured.layer = (short)layer; captured.objectIndex = (ushort)index;
                captured.positionX = result.transform.position.x;
                captured.positionY = result.transform.position.y;
                captured.positionZ = result.transform.position.z;
                self.TrackGunSoulWorldObject(captured, result, room);
                self.gunSoulReset.steps.Add(captured);
                // Removing the entry makes sure each captured object is appended as a step only
                // once.
                self.gunSoulReset.capturedObjects.Remove(result);
                return;
            }
        }

        /// <summary>
        /// Called once per room placement during a running reset. The host appends a kind-2 marker
        /// and returns false. A client rebuilds the objects recorded after that marker and returns
        /// true.
        /// </summary>
        public static bool GunSoulReplayPlacement(RoomHandler room)
        {
            var self = Instance;
            if (self == null || self.gunSoulReset == null || !self.gunSoulReset.running) return false;
            var reset = self.gunSoulReset;
            var placed = room.area.runtimePrototypeData;
            if (!self.IsClient)
            {
                reset.steps.Add(new GunSoulResetWire.Step
                {
                    kind = 2,
                    x = (short)room.area.basePosition.x, y = (short)room.area.basePosition.y
                });
                // The host's marker goes before the kind-3 steps that its own spawn hooks capture
                // during this placement, so that the client finds them in that order.
                return false;
            }
            var steps = reset.steps;
            var placement = steps[reset.stepCursor++];
            // The client must be at a kind-2 marker here. It then takes every kind-3 step that
            // follows, until a step of another kind or the end of the list.
            if (placement.kind != 2) throw new InvalidOperationException("GunSoul placement plan order");
            while (reset.stepCursor < steps.Count &&
                steps[reset.stepCursor].kind == 3)
            {
                var captured = steps[reset.stepCursor++];
                var item = captured.layer < 0 ? placed.placedObjects[captured.objectIndex] :
                    placed.additionalObjectLayers[captured.layer].placedObjects[captured.objectIndex];
                var location = new IntVector2(captured.locationX, captured.locationY);
                // Spawn kind 1 goes back through the recorded variant tier. Kinds 2 and 3 use the
                // non-enemy behaviour, matching the host's capture hooks.
                var obj = captured.spawnKind == 1
                    ? DungeonPlaceableUtility.InstantiateDungeonPlaceableOnlyActors(
                        item.placeableContents.variantTiers[captured.variant].GetOrLoadPlaceableObject,
                        room, location, false)
                    : captured.spawnKind == 2 ? item.nonenemyBehaviour.InstantiateObjectOnlyActors(room, location, false)
                    : item.nonenemyBehaviour.InstantiateObject(room, location, false);
                // The host's exact world position is restored. After that the physics body is
                // reinitialized, so that its collider matches the new position.
                obj.transform.position = new Vector3(captured.positionX, captured.positionY,
                    captured.positionZ);
                var body = obj.GetComponent<SpeculativeRigidbody>();
                if (body != null)
                {
                    body.Reinitialize();
                    OnGunSoulWorldObstacleReinitialized(body);
                }
                foreach (var interactable in GameObjectExtensions.GetInterfacesInChildren<IPlayerInteractable>(obj))
                    room.RegisterInteractable(interactable);
                room.HandleFields(item, obj);
                obj.transform.parent = room.hierarchyParent;
                self.TrackGunSoulWorldObject(captured, obj, room);
                // The room's trigger-area map is read through reflection. The object is linked
                // only to trigger IDs that exist in it.
                var triggers = (Dictionary<int, RoomEventTriggerArea>)GunSoulTriggerMap.GetValue(room);
                if (item.linkedTriggerAreaIDs != null && triggers != null)
                    foreach (var triggerID in item.linkedTriggerAreaIDs)
                        if (triggers.ContainsKey(triggerID)) triggers[triggerID].AddGameObject(obj);
                var mover = obj.GetComponent<PathMover>();
                // The path is set only when the placed data names one (index other than -1) and
                // the object has a PathMover.
                if (item.assignedPathIDx != -1 && mover != null)
                {
                    mover.Path = placed.paths[item.assignedPathIDx];
                    mover.PathStartNode = item.assignedPathStartNode;
                    mover.RoomHandler = room;
                }
            }
            var doneReinforcements = (List<PrototypeRoomObjectLayer>)GunSoulReinforcements.GetValue(room);
            // The room's list of finished reinforcement layers, read through reflection, is
            // emptied if present.
            doneReinforcements?.Clear();
            return true;
        }

        /// <summary>
        /// Chooses the room to reset toward. The host uses the relayed bonfire room or the entrance
        /// and stores it in the plan. A client returns the target checked from the phase-2 frame.
        /// </summary>
        public static RoomHandler GunSoulResetTarget(DungeonData data)
        {
            var self = Instance;
            if (self == null || self.gunSoulReset == null || !self.gunSoulReset.running)
                return data.Entrance;
            if (!self.IsClient)
                self.gunSoulReset.target = self.networkGunSoulBonfire ?? data.Entrance;
            return self.gunSoulReset.target;
        }
        public static GameObject GunSoulOriginalBonfire()
        {
            var self = Instance;
            // Returns null while a reset runs, so the locally activated bonfire is not used.
            // Otherwise it returns the last activated one.
            return self != null && self.gunSoulReset is { running: true }
                ? null : ExtraLifeItem.LastActivatedBonfire;
        }
        /// <summary>
        /// Outside a reset this is the native centred clear spot. During a reset, the host computes
        /// that spot and writes the room and cell into frame, and both roles return the cell from
        /// frame's fields, so clients land where the host reported.
        /// </summary>
        public static IntVector2 GunSoulResetCell(RoomHandler room, int width, int height)
        {
            var self = Instance;
            if (self == null || self.gunSoulReset == null || !self.gunSoulReset.running)
                return room.GetCenteredVisibleClearSpot(width, height);
            var frame = self.gunSoulReset.frame;
            if (!self.IsClient)
            {
                var cell = room.GetCenteredVisibleClearSpot(width, height);
                frame.targetX = (short)room.area.basePosition.x;
                frame.targetY = (short)room.area.basePosition.y;
                frame.cellX = (short)cell.x; frame.cellY = (short)cell.y;
            }
            return new IntVector2(frame.cellX, frame.cellY);
        }
    }
}
