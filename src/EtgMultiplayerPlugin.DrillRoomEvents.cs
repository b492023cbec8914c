/*
 * The host records each drill room operation as a numbered DrillRoomEvent in drillRoomHistory and
 * streams that history to every peer, a few events per tick, rewinding to the last acknowledged
 * point when an acknowledgement is late. The client buffers incoming events by sequence and
 * applies them strictly one after another in TickDrillRooms. It recreates rooms through transpiled
 * dungeon methods that read drillReplayCreation, mirrors chest placement, registration, lock and
 * fuse state, and acknowledges each applied sequence. drillRoomSentSequence is incremented right
 * before each append, and both are reset together in ClearDrillRooms, so the event at history
 * index k carries sequence k + 1; the acknowledgement and replay code rely on this. Helpers at the
 * end turn item and projectile values into drop info numbers.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using Pathfinding;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Flags and position are read from the chest at call time. SourceParent wins over
        /// TargetParent, and Present means the chest's position lies in the target room.
        /// </summary>
        private void PublishDrillRoomEvent(DrillRoomOperation operation, DrillTransitionContext context, byte slot = 0,
            Guid participant = default(Guid), Vector2 playerPosition = default(Vector2))
        {
            RoomHandler source = context.Source;
            RoomHandler target = context.Target;
            Chest chest = context.Chest;
            Vector3 position = chest.transform.position;
            DrillChestFlags flags = chest.transform.parent == source.hierarchyParent
                ? DrillChestFlags.SourceParent
                : (chest.transform.parent == target.hierarchyParent ? DrillChestFlags.TargetParent : DrillChestFlags.None);
            if (source.IsRegistered(chest))
                flags |= DrillChestFlags.SourceRegistered;
            if (target.IsRegistered(chest))
                flags |= DrillChestFlags.TargetRegistered;
            if (chest.IsLocked)
                flags |= DrillChestFlags.Locked;
            if (chest.PreventFuse)
                flags |= DrillChestFlags.PreventFuse;
            if (chest.majorBreakable.TemporarilyInvulnerable)
                flags |= DrillChestFlags.Invulnerable;
            if (Vector3Extensions.GetAbsoluteRoom(position) == target)
                flags |= DrillChestFlags.Present;
            DrillRoomEvent roomEvent = new DrillRoomEvent
            {
                Operation = operation,
                SourceX = source.area.basePosition.x,
                SourceY = source.area.basePosition.y,
                TargetX = target.area.basePosition.x,
                TargetY = target.area.basePosition.y,
                Width = target.area.dimensions.x,
                Height = target.area.dimensions.y,
                ChestId = context.ChestId,
                ChestX = position.x,
                ChestY = position.y,
                ChestZ = position.z,
                ChestFlags = flags,
                Slot = slot,
                Participant = participant,
                PlayerX = playerPosition.x,
                PlayerY = playerPosition.y,
            };
            // A ChestState whose position and flags equal the context's last recorded event is
            // dropped without using a sequence number. LastChestState is set for every operation,
            // so the comparison is against the latest event of any kind.
            if (operation == DrillRoomOperation.ChestState && context.LastChestState.HasValue)
            {
                DrillRoomEvent previous = context.LastChestState.Value;
                if (previous.ChestX == roomEvent.ChestX && previous.ChestY == roomEvent.ChestY &&
                    previous.ChestZ == roomEvent.ChestZ && previous.ChestFlags == roomEvent.ChestFlags)
                    return;
            }
            // The sequence is taken right before the append below, keeping history index and
            // sequence exactly one apart.
            roomEvent.Sequence = ++drillRoomSentSequence;
            context.LastChestState = roomEvent;
            // A chest state that is out of the target room and registered in the source again
            // marks the transition done; the client applies the same rule.
            if (roomEvent.Operation == DrillRoomOperation.ChestState &&
                (flags & DrillChestFlags.Present) == 0 && (flags & DrillChestFlags.SourceRegistered) != 0)
                context.Completed = true;
            drillRoomHistory.Add(roomEvent);
        }

        /// <summary>
        /// Copies every instruction and swaps two calls. The originIndex-th call to the
        /// IntVector2(int, int) constructor becomes DrillInitializeDestination, and CellData
        /// resizing through BraveUtility.MultidimensionalArrayResize becomes DrillResizeCells. Both
        /// replacements take the same stack arguments as the calls they replace.
        /// </summary>
        public static IEnumerable<CodeInstruction> DrillRuntimeRoomTranspiler(
            IEnumerable<CodeInstruction> original, MethodBase __originalMethod)
        {
            ConstructorInfo vector = AccessTools.Constructor(typeof(IntVector2), new Type[] { typeof(int), typeof(int) });
            int vectorIndex = 0;
            // The origin is the first IntVector2 built by call in RuntimeDuplicateChunk or in a
            // method whose first parameter is an IntVector2, and the second one otherwise;
            // IntVector2 values made with newobj are never matched.
            int originIndex = __originalMethod.Name == "RuntimeDuplicateChunk" ||
                __originalMethod.GetParameters()[0].ParameterType == typeof(IntVector2) ? 1 : 2;
            foreach (CodeInstruction instruction in original)
            {
                CodeInstruction copy = new CodeInstruction(instruction);
                if (copy.opcode == OpCodes.Call && object.Equals(copy.operand, vector) && ++vectorIndex == originIndex)
                    copy.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "DrillInitializeDestination");
                MethodInfo calledMethod = copy.operand as MethodInfo;
                if (copy.opcode == OpCodes.Call && calledMethod != null && calledMethod.DeclaringType == typeof(BraveUtility) &&
                    calledMethod.Name == "MultidimensionalArrayResize" && calledMethod.IsGenericMethod &&
                    calledMethod.GetGenericArguments()[0] == typeof(CellData))
                    copy.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "DrillResizeCells");
                yield return copy;
            }
        }

        /// <summary>
        /// Stands in for the IntVector2 constructor call, so it receives the address being
        /// initialized. Without a replay it writes the original coordinates, otherwise the host's
        /// target position.
        /// </summary>
        public static void DrillInitializeDestination(ref IntVector2 target, int originalX, int originalY)
        {
            DrillRoomEvent? replay = Instance != null ? Instance.drillReplayCreation : null;
            target = replay.HasValue ? new IntVector2(replay.Value.TargetX, replay.Value.TargetY) : new IntVector2(originalX, originalY);
        }

        /// <summary>
        /// During a replay the grid grows to fit the host's target rectangle plus padding (16 for
        /// Duplicate, 0 for CreepyEye, 6 otherwise), but never below its old size. Example:
        /// Duplicate at TargetX 200 with Width 30 needs a width of 246.
        /// </summary>
        public static CellData[][] DrillResizeCells(CellData[][] cells, int oldWidth, int oldHeight, int newWidth, int newHeight)
        {
            DrillRoomEvent? replay = Instance != null ? Instance.drillReplayCreation : null;
            if (replay.HasValue)
            {
                DrillRoomEvent value = replay.Value;
                int padding = value.Operation == DrillRoomOperation.Duplicate ? 16 :
                    (value.Operation == DrillRoomOperation.CreepyEye ? 0 : 6);
                newWidth = Math.Max(oldWidth, value.TargetX + value.Width + padding);
                newHeight = Math.Max(oldHeight, value.TargetY + value.Height + padding);
            }
            return BraveUtility.MultidimensionalArrayResize(cells, oldWidth, oldHeight, newWidth, newHeight);
        }

        private void HandleDrillRoomEvent(byte[] packet)
        {
            if (packet[5] == 15)
                return;
            DrillRoomEvent roomEvent = DrillRoomWire.Read(packet);
            // Newer events are only stored here; TickDrillRooms applies and acknowledges them in
            // order. A repeat of an applied event is answered with the current applied sequence,
            // so the host can move on.
            if (roomEvent.Sequence > drillRoomAppliedSequence)
            {
                pendingDrillRoomEvents[roomEvent.Sequence] = roomEvent;
                return;
            }
            SendWorldPacket(DrillRoomWire.BuildAcknowledgement(drillRoomAppliedSequence,
                WireRevision), manualPeer);
        }

        private void HandleDrillRoomAcknowledgement(byte[] packet, Peer peer)
        {
            // The acknowledged sequence doubles as a history cursor. An ack of 3 means entries 0
            // to 2 arrived, so sending resumes at index 3, which holds sequence 4.
            uint sequence = BitConverter.ToUInt32(packet, 8);
            // Acks before the replay starts, beyond anything sent, or not past the current
            // acknowledged cursor are ignored, so that cursor only moves forward.
            if (!peer.drillRoomReplayStarted || sequence > drillRoomSentSequence) return;
            int cursor = (int)sequence;
            if (cursor <= peer.drillRoomAcknowledgedCursor) return;
            peer.drillRoomAcknowledgedCursor = cursor;
            // The replay cursor may already be ahead with events in flight, so it is only pulled
            // forward, never back.
            peer.drillRoomReplayCursor = Math.Max(peer.drillRoomReplayCursor, cursor);
        }

        private void BeginDrillRoomReplay(Peer peer)
        {
            // A started replay restarts only for an active recovery, and a recovery waits until
            // GunSoulPeerWorldRecoveryReady reports the peer ready.
            if (peer.drillRoomReplayStarted && !DrillRoomRecoveryActive(peer))
                return;
            if (DrillRoomRecoveryActive(peer) && !GunSoulPeerWorldRecoveryReady(peer))
                return;
            if (DrillRoomRecoveryActive(peer))
                CompleteGunSoulPeerWorldRecovery(peer);
            // Clearing the recovery attempt sends later ticks back to the normal replay of the
            // whole history.
            peer.drillRoomRecoveryAttempt = Guid.Empty;
            // Events up to the cut existed before this replay began; TickDrillRooms downgrades the
            // chest-range ones among them to plain ChestState.
            peer.drillRoomReplayCut = drillRoomSentSequence;
            peer.drillRoomReplayStarted = true;
            // Searches the newest state first for this peer's established participant. If it is in
            // the Body state or has a return pending, one ParticipantRestore built from that
            // room's last chest state is appended. Its sequence is past the cut, so it is sent
            // unchanged, and only the newest match gets one.
            for (int index = drillRoomStates.Count - 1; index >= 0; index--)
            {
                DrillTransitionContext state = drillRoomStates[index];
                DrillParticipant participant;
                if (!state.Participants.TryGetValue(peer.assignedSlot, out participant) ||
                    participant.Identity != peer.participantId ||
                    (participant.State & DrillParticipantState.Established) == 0)
                    continue;
                if ((participant.State & DrillParticipantState.Body) != 0 || participant.ReturnPending)
                {
                    DrillRoomEvent restore = state.LastChestState.Value;
                    restore.Operation = DrillRoomOperation.ParticipantRestore;
                    restore.Sequence = ++drillRoomSentSequence;
                    restore.Slot = (byte)peer.assignedSlot;
                    restore.Participant = participant.Identity;
                    restore.ParticipantState = participant.State;
                    restore.PlayerX = participant.Position.x;
                    restore.PlayerY = participant.Position.y;
                    drillRoomHistory.Add(restore);
                    break;
                }
            }
        }

        private bool DrillRoomRecoveryActive(Peer peer)
        {
            // Recovery counts only while the attempt matches the peer's current admissionAttempt,
            // so a newer admission ends it.
            return peer.drillRoomReplayStarted && peer.drillRoomRecoveryAttempt != Guid.Empty &&
                   peer.drillRoomRecoveryAttempt == peer.admissionAttempt;
        }

        private void BeginDrillRoomRecovery(Peer peer)
        {
            peer.drillRoomRecoveryAttempt = peer.admissionAttempt;
            // A recovery replay sends only history up to this cut, with every chest-range event
            // downgraded.
            peer.drillRoomReplayCut = drillRoomSentSequence;
            peer.drillRoomReplayStarted = true;
        }

        private void TickDrillRooms()
        {
            TickTeleporterJournalPosition();
            // A checkpoint block stops this, except on a client with gunSoulWorldRecovering set
            // and no clientCheckpointBarrier.
            if (!sessionStarted || (CheckpointLocalBlocked && (!IsClient || !gunSoulWorldRecovering || clientCheckpointBarrier != null)))
                return;
            GameManager game = GameManager.Instance;
            if (game == null || game.Dungeon == null || game.IsLoadingLevel)
                return;
            if (!IsClient)
            {
                foreach (Peer peer in peers.Values)
                {
                    bool recoveryReplay = DrillRoomRecoveryActive(peer);
                    // Peers get nothing this tick if they have no slot, no started replay, or
                    // lastRx at 8 or more, or, outside recovery, if they are on another floor or
                    // need recovery.
                    if (peer.assignedSlot <= 0 || !peer.drillRoomReplayStarted || peer.lastRx >= 8f ||
                        (!recoveryReplay && (peer.loadedFloor != hostFloorCounter || peer.recoveryRequired))) continue;
                    // Go-back retry: if sent events stay unacknowledged past the deadline, the
                    // cursor returns to the acknowledged point and they are resent. While
                    // everything is acknowledged the deadline keeps sliding, so a new event gets
                    // the full 0.35 s before a resend.
                    if (peer.drillRoomReplayCursor > peer.drillRoomAcknowledgedCursor &&
                        Time.unscaledTime >= peer.drillRoomRetryAt)
                    {
                        peer.drillRoomReplayCursor = peer.drillRoomAcknowledgedCursor;
                        peer.drillRoomRetryAt = Time.unscaledTime + 0.35f;
                    }
                    if (peer.drillRoomReplayCursor == peer.drillRoomAcknowledgedCursor)
                        peer.drillRoomRetryAt = Time.unscaledTime + 0.35f;
                    // In recovery the cut, a sequence number, serves as the history length to stop
                    // at; this works because sequence k + 1 sits at index k.
                    int count = recoveryReplay ? (int)peer.drillRoomReplayCut : drillRoomHistory.Count;
                    // At most four events per peer per tick.
                    for (int sent = 0; sent < 4 && peer.drillRoomReplayCursor < count; sent++)
                    {
                        DrillRoomEvent roomEvent = drillRoomHistory[peer.drillRoomReplayCursor];
                        // Chest-range events from before the cut, or all of them in recovery, are
                        // sent as plain ChestState with no participant state. The peer gets the
                        // chest's position and flags but no earlier participant changes, and
                        // roomEvent is a copy, so the stored history keeps the original.
                        if ((recoveryReplay || roomEvent.Sequence <= peer.drillRoomReplayCut) &&
                            roomEvent.Operation >= DrillRoomOperation.ChestState &&
                            roomEvent.Operation <= DrillRoomOperation.ChestCollectionStateCapped)
                        {
                            roomEvent.Operation = DrillRoomOperation.ChestState;
                            roomEvent.ParticipantState = DrillParticipantState.None;
                        }
                        SendResult result = TrySendWorldPacketToPeer(DrillRoomWire.Build(roomEvent, WireRevision), peer.handle);
                        // On any other send result the cursor stays, and the same event is tried
                        // again next tick.
                        if (result != SendResult.Sent && result != SendResult.BufferConsumed) break;
                        peer.drillRoomReplayCursor++;
                    }
                }
                return;
            }
            DrillRoomEvent next;
            // Only the next sequence is applied; after a gap, later events wait in
            // pendingDrillRoomEvents.
            if (!pendingDrillRoomEvents.TryGetValue(drillRoomAppliedSequence + 1, out next))
                return;
            // While gunSoulWorldRecovering is set, chest-range events wait without being applied.
            if (gunSoulWorldRecovering &&
                next.Operation >= DrillRoomOperation.ChestState &&
                next.Operation <= DrillRoomOperation.ChestCollectionStateCapped)
                return;
            if (next.Operation == DrillRoomOperation.CreepyEye)
            {
                // drillReplayCreation is set only around the creation call, so the transpiled
                // constructor and resize hooks use the host's coordinates; finally clears it even
                // if creation throws.
                drillReplayCreation = next;
                RoomHandler eyeRoom;
                try
                {
                    eyeRoom = CreateTeleporterEyeRoom();
                    ClientJournalRestore restore = pendingTeleporterJournalPosition;
                    if (restore != null)
                    {
                        // The saved journal position is restored only when it rounds to a floor
                        // cell of the new eye room.
                        IntVector2 floor = restore.snapshot.position.ToIntVector2(VectorConversions.Round);
                        DungeonData data = game.Dungeon.data;
                        if (data.CheckInBoundsAndValid(floor) && data[floor].type == CellType.FLOOR &&
                            data[floor].parentRoom == eyeRoom)
                            StartCoroutine(RestoreTeleporterJournalPosition(restore));
                    }
                }
                finally
                {
                    drillReplayCreation = null;
                }
                pendingDrillRoomEvents.Remove(next.Sequence);
                drillRoomAppliedSequence = next.Sequence;
                SendWorldPacket(DrillRoomWire.BuildAcknowledgement(drillRoomAppliedSequence, WireRevision), manualPeer);
                return;
            }
            Dungeon dungeon = game.Dungeon;
            // The item is looked up and cast to PaydayDrillItem, whose room and private fields the
            // replay reuses.
            PaydayDrillItem item = (PaydayDrillItem)PickupObjectDatabase.GetById(625);
            int key = NetworkRoomKey(new IntVector2(next.TargetX, next.TargetY));
            DrillTransitionContext context;
            if (next.Operation == DrillRoomOperation.Duplicate || next.Operation == DrillRoomOperation.Fallback)
            {
                RoomHandler source = null;
                foreach (RoomHandler candidate in dungeon.data.rooms)
                    if (candidate.area.basePosition.x == next.SourceX && candidate.area.basePosition.y == next.SourceY)
                    { source = candidate; break; }
                // If the source room or the chest cannot be found, the event stays pending and is
                // tried again next tick.
                if (source == null) return;
                Chest originalChest = null;
                foreach (Chest candidate in StaticReferenceManager.AllChests)
                    if (candidate != null && EnvironmentId(5, candidate) == next.ChestId)
                    { originalChest = candidate; break; }
                if (originalChest == null) return;
                drillReplayCreation = next;
                RoomHandler target;
                try
                {
                    target = next.Operation == DrillRoomOperation.Duplicate ?
                        dungeon.RuntimeDuplicateChunk(source.area.basePosition, new IntVector2(next.Width, next.Height), 13, source, true) :
                        dungeon.AddRuntimeRoom(item.GenericFallbackCombatRoom, null, DungeonData.LightGenerationStyle.FORCE_COLOR);
                }
                finally
                {
                    drillReplayCreation = null;
                }
                target.CompletelyPreventLeaving = true;
                Pathfinder.Instance.InitializeRegion(dungeon.data, target.area.basePosition, target.area.dimensions);
                context = new DrillTransitionContext
                {
                    Item = item,
                    Source = source,
                    Target = target,
                    Chest = originalChest,
                    ChestId = next.ChestId,
                    OriginalChestParent = originalChest.transform.parent,
                    Operation = next.Operation,
                    OriginalChestPosition = new Vector2(next.ChestX, next.ChestY),
                };
                if (next.Operation == DrillRoomOperation.Duplicate)
                {
                    // For Duplicate, reward room objects named in the item's private
                    // c_rewardRoomObjects field that exist under the source room are recorded, so
                    // they can move with the chest between rooms.
                    string[] names = (string[])AccessTools.Field(typeof(PaydayDrillItem), "c_rewardRoomObjects").GetValue(item);
                    foreach (string name in names)
                    {
                        Transform child = source.hierarchyParent.Find(name);
                        if (child != null) context.MovedObjects.Add(child);
                    }
                }
                // Contexts are keyed by the target's base position, which later events carry as
                // TargetX and TargetY.
                drillClientRooms[key] = context;
            }
            else if (!drillClientRooms.TryGetValue(key, out context)) return;
            else if (next.Operation == DrillRoomOperation.Expand || next.Operation == DrillRoomOperation.Shrink)
            {
                // Expand and Shrink run the item's own routine through DrillExpandRoom or
                // DrillShrinkRoom, then fall through to the chest sync below.
                RoomHandler room = context.Target;
                ((next.Operation == DrillRoomOperation.Expand ? DrillExpandRoom : DrillShrinkRoom)).Invoke(item, new object[] { room });
            }
            Chest chest = context.Chest;
            DrillChestFlags flags = next.ChestFlags;
            bool present = (flags & DrillChestFlags.Present) != 0;
            bool previousPresent = context.LastChestState.HasValue && (context.LastChestState.Value.ChestFlags & DrillChestFlags.Present) != 0;
            // Moved objects and the drill effect change only when Present flips; with no earlier
            // event the chest counts as not present.
            if (present != previousPresent)
            {
                foreach (Transform child in context.MovedObjects)
                    DrillMoveObject.Invoke(
                        item, new object[] { child, present ? context.Source : context.Target, present ? context.Target : context.Source });
                if (present)
                {
                    Vector3 chestOffset = (Vector3)AccessTools.Field(typeof(PaydayDrillItem), "m_baseChestOffset").GetValue(item);
                    // Chests with "_Red" or "_Black" in their name get the item's large-chest
                    // offset added.
                    if (chest.name.Contains("_Red") || chest.name.Contains("_Black"))
                        chestOffset += (Vector3)AccessTools.Field(typeof(PaydayDrillItem), "m_largeChestOffset").GetValue(item);
                    context.DrillVfx = SpawnManager.SpawnVFX(item.DrillVFXPrefab,
                        new Vector3(next.ChestX, next.ChestY, next.ChestZ) + chestOffset, Quaternion.identity);
                    tk2dBaseSprite sprite = context.DrillVfx.GetComponent<tk2dBaseSprite>();
                    sprite.HeightOffGround = 1f;
                    sprite.UpdateZDepth();
                }
            }
            // SourceParent takes priority over TargetParent, matching how the host sets the flags;
            // with neither flag the original parent is restored.
            Transform parent = (flags & DrillChestFlags.SourceParent) != 0 ? context.Source.hierarchyParent :
                ((flags & DrillChestFlags.TargetParent) != 0 ? context.Target.hierarchyParent : context.OriginalChestParent);
            Vector3 position = new Vector3(next.ChestX, next.ChestY, next.ChestZ);
            // Compared before assigning, so physics and depth are refreshed below only on a real
            // move or reparent.
            bool changed = chest.transform.position != position || chest.transform.parent != parent;
            chest.transform.position = position;
            chest.transform.parent = parent;
            bool sourceRegistered = (flags & DrillChestFlags.SourceRegistered) != 0;
            if (context.Source.IsRegistered(chest) != sourceRegistered)
            {
                if (sourceRegistered) context.Source.RegisterInteractable(chest);
                else context.Source.DeregisterInteractable(chest);
            }
            bool targetRegistered = (flags & DrillChestFlags.TargetRegistered) != 0;
            if (context.Target.IsRegistered(chest) != targetRegistered)
            {
                if (targetRegistered) context.Target.RegisterInteractable(chest);
                else context.Target.DeregisterInteractable(chest);
            }
            bool fuse = (flags & DrillChestFlags.PreventFuse) != 0;
            // ForceKillFuse runs only when PreventFuse turns on.
            if (fuse && !chest.PreventFuse) chest.ForceKillFuse();
            chest.PreventFuse = fuse;
            chest.majorBreakable.TemporarilyInvulnerable = (flags & DrillChestFlags.Invulnerable) != 0;
            bool locked = (flags & DrillChestFlags.Locked) != 0;
            // Unlocking also removes the drill effect with a poof and, if this client takes part,
            // stops the drill loop sound.
            if (chest.IsLocked != locked)
            {
                if (locked) chest.IsLocked = true;
                else
                {
                    chest.ForceUnlock();
                    if (context.DrillVfx != null)
                    {
                        tk2dBaseSprite sprite = context.DrillVfx.GetComponent<tk2dBaseSprite>();
                        item.DisappearDrillPoof.SpawnAtPosition((Vector3)(sprite.WorldBottomLeft + new Vector2(-0.0625f, 0.25f)), 0f,
                            null, null, null, 3f, false, null, null, false);
                        UnityEngine.Object.Destroy(context.DrillVfx);
                        context.DrillVfx = null;
                    }
                    if (context.LocalParticipating)
                    {
                        AkSoundEngine.PostEvent("Stop_OBJ_paydaydrill_loop_01", game.gameObject);
                        AkSoundEngine.PostEvent("Play_OBJ_item_spawn_01", game.gameObject);
                    }
                }
            }
            if (changed)
            {
                if (chest.specRigidbody != null)
                {
                    chest.specRigidbody.Reinitialize();
                    OnDrillObstacleReinitialized(chest.specRigidbody);
                    // Path blocking is added only when the chest has just arrived in the target.
                    if (present && !previousPresent) PathBlocker.BlockRigidbody(chest.specRigidbody, false);
                }
                if (chest.sprite != null) chest.sprite.UpdateZDepth();
            }
            context.LastChestState = next;
            // The same completion rule the host applies when publishing.
            if (next.Operation == DrillRoomOperation.ChestState && !present &&
                (flags & DrillChestFlags.SourceRegistered) != 0)
                context.Completed = true;
            // Operations from ChestState upward are also passed to ApplyDrillParticipant.
            if (next.Operation >= DrillRoomOperation.ChestState)
                ApplyDrillParticipant(next, context);
            pendingDrillRoomEvents.Remove(next.Sequence);
            drillRoomAppliedSequence = next.Sequence;
            // Each applied event is acknowledged right away with the new applied sequence.
            SendWorldPacket(DrillRoomWire.BuildAcknowledgement(drillRoomAppliedSequence, WireRevision), manualPeer);
        }
        /// <summary>
        /// Releases any local shrink or camera hold through ApplyDrillParticipant, destroys
        /// effects, stops running transitions and resets all replay state. Sequences go back to 0
        /// along with the history, which keeps the index and sequence pairing.
        /// </summary>
        private void ClearDrillRooms()
        {
            pendingTeleporterJournalPosition = null;
            IEnumerable<DrillTransitionContext> rooms = IsClient ? (IEnumerable<DrillTransitionContext>)drillClientRooms.Values : drillHostRooms.Values;
            foreach (DrillTransitionContext context in rooms)
            {
                // The slot is mySlot on a client and 0 on the host.
                if (context.LocalShrink)
                    ApplyDrillParticipant(new DrillRoomEvent { Operation = DrillRoomOperation.ParticipantRelease,
                        Slot = IsClient ? mySlot : (byte)0, Participant = participantId }, context);
                if (context.LocalCameraHeld)
                    ApplyDrillParticipant(new DrillRoomEvent { Operation = DrillRoomOperation.ParticipantCameraRelease,
                        Slot = IsClient ? mySlot : (byte)0, Participant = participantId }, context);
                if (context.DrillVfx != null) UnityEngine.Object.Destroy(context.DrillVfx);
                if (context.LocalParticipating && GameManager.HasInstance && GameManager.Instance != null)
                    AkSoundEngine.PostEvent("Stop_OBJ_paydaydrill_loop_01", GameManager.Instance.gameObject);
            }
            // Every iterator is marked detached, but only those owning the item have their
            // coroutines stopped and are disposed.
            foreach (DrillTransitionIterator iterator in new List<DrillTransitionIterator>(drillTransitions))
            {
                iterator.context.Detached = true;
                if (iterator.OwnsItem)
                {
                    foreach (KeyValuePair<MonoBehaviour, Coroutine> child in iterator.context.ChildCoroutines)
                        child.Key.StopCoroutine(child.Value);
                    iterator.context.Dungeon.StopCoroutine(iterator);
                    iterator.Dispose();
                }
            }
            drillTransitions.Clear();
            pendingRemoteDrillItem = null;
            pendingDrillRequestChest = null;
            foreach (Peer peer in peers.Values) {
                peer.drillRoomReplayCursor = 0;
                peer.drillRoomAcknowledgedCursor = 0;
                peer.drillRoomRetryAt = 0f;
                peer.drillRoomReplayCut = 0;
                peer.drillRoomReplayStarted = false;
                peer.drillRoomRecoveryAttempt = Guid.Empty;
            }
            drillRoomHistory.Clear();
            drillRoomStates.Clear();
            pendingDrillRoomEvents.Clear();
            drillHostRooms.Clear();
            drillClientRooms.Clear();
            activeDrillTransition = null;
            drillReplayCreation = null;
            drillRoomSentSequence = drillRoomAppliedSequence = 0;
        }

        private static string DropInfoNumber(float value)
        {
            // Up to two decimals in invariant culture: 2.5 gives "2.5", 3 gives "3", 1.239 gives
            // "1.24".
            return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        private string DropInfoItemType(PickupObject pickup)
        {
            if (pickup is Gun) return DropInfoTextTypeGun();
            if (pickup is PlayerItem) return DropInfoTextTypeActive();
            if (pickup is PassiveItem) return DropInfoTextTypePassive();
            return DropInfoTextTypePickup();
        }

        private static float DropInfoProjectileDamage(Projectile projectile)
        {
            if (projectile == null || projectile.baseData == null) return 0f;
            return projectile.baseData.damage;
        }

        private static float DropInfoProjectileExplosion(Projectile projectile)
        {
            if (projectile == null) return 0f;
            ExplosiveModifier modifier = projectile.GetComponent<ExplosiveModifier>();
            if (modifier == null || !modifier.doExplosion || modifier.explosionData == null || !modifier.explosionData.doDamage) return 0f;
            return modifier.explosionData.damage;
        }

        /// <summary>
        /// Averages the damage of projectiles that have baseData. When text is given, each damage
        /// is appended with a '/' before it unless text is empty, so damages 5 and 7 give "5/7" and
        /// return 6. With no usable projectile the result is 0.
        /// </summary>
        private static float DropInfoAverageProjectileDamage(List<Projectile> projectiles, StringBuilder text)
        {
            float total = 0f;
            int count = 0;
            for (int i = 0; i < projectiles.Count; i++)
            {
                Projectile projectile = projectiles[i];
                if (projectile == null || projectile.baseData == null) continue;
                total += projectile.baseData.damage;
                count++;
                if (text != null)
                {
                    if (text.Length > 0) text.Append('/');
                    text.Append(DropInfoNumber(projectile.baseData.damage));
                }
            }
            return count <= 0 ? 0f : total / count;
        }

        /// <summary>
        /// Averages over the same projectiles as the damage average and counts those without a
        /// damaging explosion as 0, so one 10-damage explosion and one plain shot give 5.
        /// </summary>
        private static float DropInfoAverageProjectileExplosion(List<Projectile> projectiles)
        {
            float total = 0f;
            int count = 0;
            for (int i = 0; i < projectiles.Count; i++)
            {
                Projectile projectile = projectiles[i];
                if (projectile == null || projectile.baseData == null) continue;
                total += DropInfoProjectileExplosion(projectile);
                count++;
            }
            return count <= 0 ? 0f : total / count;
        }

        private static Projectile DropInfoFullChargeProjectile(ProjectileModule module)
        {
            Projectile selected = null;
            // Starting at -1 lets a charge time of 0 qualify. Only a smaller time is skipped, so
            // the last entry among equal charge times wins.
            float selectedTime = -1f;
            for (int i = 0; i < module.chargeProjectiles.Count; i++)
            {
                ProjectileModule.ChargeProjectile charge = module.chargeProjectiles[i];
                if (charge == null || charge.Projectile == null || charge.Projectile.baseData == null) continue;
                if (charge.ChargeTime < selectedTime) continue;
                selected = charge.Projectile;
                selectedTime = charge.ChargeTime;
            }
            return selected;
        }

        private static Projectile DropInfoStatsProjectile(ProjectileModule module)
        {
            // Charged modules report their longest-charge projectile; others report the first
            // projectile, or null when the list is empty.
            if (module.shootStyle == ProjectileModule.ShootStyle.Charged)
                return DropInfoFullChargeProjectile(module);
            if (module.projectiles.Count <= 0) return null;
            return module.projectiles[0];
        }
    }
}
