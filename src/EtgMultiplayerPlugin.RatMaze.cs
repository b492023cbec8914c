/*
 * Keeps the rat-maze puzzle and the hidden mine trapdoors in step between host and clients. The
 * host republishes a RatMazeFrame every 0.75 seconds and on transitions. Clients accept only
 * frames that are not older than the one they hold, write them into the maze controller through
 * reflected fields once their scene and recovery state allow, and send their own position back
 * every 0.1 seconds. The host picks one connected, living slot as the maze driver; when that slot
 * is remote, IL rewrites of the controller's Update and landing methods swap the player's room,
 * center, exit-cell and warp values for the driver's reported ones. For trapdoors, clients skip
 * the game's own dig, blank and explosion handling: they record goop reveal and dig progress in a
 * per-door binding and send requests to the host.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Host side. It reads ratMazeFrame.Value, so a frame must already exist; TickRatMaze only
        /// calls it once one does. With transition set, the idle check and the driver override are
        /// both skipped, so the frame always carries the host player's own position.
        /// </summary>
        private void PublishRatMazeState(bool transition = false)
        {
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            if (player.CurrentRoom == null) return;
            RatMazeFrame frame = ratMazeFrame.Value;
            if (!transition)
            {
                frame.Occlusion = false;
                // && binds tighter than ||. The frame is sent without a move when the maze is not
                // entered, or when it is inactive and the host is either outside a known terminal
                // room or in a boss room.
                if (!frame.Entered || !frame.Active && (ratMazeTerminalRoom != null
                    && player.CurrentRoom != ratMazeTerminalRoom
                    || player.CurrentRoom.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.BOSS))
                {
                    frame.Move = false;
                    ratMazeFrame = frame;
                    BroadcastWorldPacket(RatMazeWire.Write(frame, Magic, WireRevision));
                    ratMazePublishTimer = .75f;
                    return;
                }
            }
            Vector2 position = player.transform.position.XY();
            // The offset from the transform to the rigidbody's bottom-left corner. Receivers add
            // it to X/Y to rebuild the exact foot point, because their own offset can differ.
            Vector2 foot = player.specRigidbody.UnitBottomLeft - position;
            frame.X = position.x;
            frame.Y = position.y;
            frame.FootOffsetX = foot.x;
            frame.FootOffsetY = foot.y;
            frame.Room = NetworkRoomKey(player.CurrentRoom.area.basePosition);
            RatMazeInput decision;
            // Slot 0 is the host, so only a remote driver with fresh input (same sequence, under
            // 1.5 s old) replaces the published position and room.
            if (!transition && ratMazeDriver > 0 && TryRatMazeInput(ratMazeDriver, out decision))
            {
                frame.X = decision.Frame.X;
                frame.Y = decision.Frame.Y;
                frame.FootOffsetX = decision.Frame.FootOffsetX;
                frame.FootOffsetY = decision.Frame.FootOffsetY;
                frame.Room = NetworkRoomKey(decision.Room.area.basePosition);
            }
            ratMazeFrame = frame;
            BroadcastWorldPacket(RatMazeWire.Write(frame, Magic, WireRevision));
            ratMazePublishTimer = .75f;
        }
        /// <summary>
        /// Client side: it only stores the frame, and ApplyRatMazeBaseline acts on it later. The
        /// difference is cast to int so the check still holds when the counter wraps. Example: held
        /// 5, incoming 4 gives -1 and is dropped; an equal sequence still replaces the stored
        /// frame.
        /// </summary>
        private void HandleRatMazeState(byte[] packet)
        {
            RatMazeFrame frame;
            if (!RatMazeFloor || !IsClient || !RatMazeWire.TryRead(packet, Magic, WireRevision, out frame)) return;
            if (ratMazeFrame.HasValue && unchecked((int)(frame.Sequence - ratMazeFrame.Value.Sequence)) < 0) return;
            ratMazeFrame = frame;
        }
        /// <summary>
        /// Clearing the applied sequence as well as the frame makes the next accepted frame be
        /// applied again, whatever its sequence.
        /// </summary>
        private void ResetRatMazeRecoveryBaseline()
        {
            ratMazeAppliedSequence = 0;
            ratMazeFrame = null;
        }
        /// <summary>
        /// Returns true when nothing more is needed, either because this is not a client on the
        /// maze floor or because the current frame is already applied. Returns false when it must
        /// be retried on a later tick.
        /// </summary>
        private bool ApplyRatMazeBaseline()
        {
            if (!IsClient || !RatMazeFloor) return true;
            // The frame waits until the controller exists, the scene is ready and any pending
            // recovery or host-resume step has finished, so it is never written over a state that
            // is about to be replaced.
            if (!ratMazeFrame.HasValue || ratMazeController == null || !EnvironmentSceneReady()
                || clientRecoveryRequired && !clientRecoveryApplied
                || clientHostResumeRequired && !clientHostResumeApplied) return false;
            RatMazeFrame frame = ratMazeFrame.Value;
            if (ratMazeAppliedSequence == frame.Sequence) return true;
            RoomHandler destination = FindRoomByKey(GameManager.Instance.Dungeon.data.rooms, frame.Room);
            // An unresolved room key leaves ratMazeAppliedSequence unchanged, so the same frame is
            // tried again next tick.
            if (destination == null) return false;
            // The frame's fields are written straight into the controller's private state, so the
            // local controller continues from the host's progress instead of working it out
            // itself.
            RatMazeStep.SetValue(ratMazeController, (int)frame.Step);
            RatMazeLivingRoom.SetValue(ratMazeController, (int)frame.LivingRoom);
            RatMazeErrors.SetValue(ratMazeController, (int)frame.Errors);
            RatMazeEntered.SetValue(ratMazeController, frame.Entered);
            RatMazeActive.SetValue(ratMazeController, frame.Active);
            // Frames published while the maze is idle have Move cleared, so they update progress
            // without teleporting the client.
            if (frame.Move) MoveRatMazePlayer(frame, destination);
            ratMazeAppliedSequence = frame.Sequence;
            return true;
        }
        /// <summary>
        /// Places the local player so that its rigidbody bottom-left lands on the frame's foot
        /// point, then keeps the camera at the same offset from the player.
        /// </summary>
        private void MoveRatMazePlayer(RatMazeFrame frame, RoomHandler target)
        {
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            // Captured before the warp so the camera can be put back at the same relative spot and
            // doesn't visibly snap.
            Vector2 cameraOffset = GameManager.Instance.MainCameraController.transform.position.XY() - player.transform.position.XY();
            Vector2 boundsCenter = player.specRigidbody.UnitBottomLeft - player.transform.position.XY();
            // Example: X 10 with FootOffsetX -0.5 gives a foot at 9.5; a local offset of -0.4 puts
            // the transform at 9.9, so the bottom-left ends up at 9.5.
            Vector2 destination = new Vector2(frame.X + frame.FootOffsetX, frame.Y + frame.FootOffsetY) - boundsCenter;
            player.WarpToPointAndBringCoopPartner(destination, false, true);
            player.ForceChangeRoom(target);
            // The occlusion routine is only run when the host marked this frame for it.
            if (frame.Occlusion) RatMazeOcclusion.Invoke(ratMazeController, new object[] { player });
            Transform camera = GameManager.Instance.MainCameraController.transform;
            camera.position = (player.transform.position.XY() + cameraOffset).ToVector3ZUp(camera.position.z);
        }
        /// <summary>
        /// Clients apply received state and send input. The host counts down the 0.75 s republish
        /// timer, but only once a frame exists.
        /// </summary>
        private void TickRatMaze(float dt)
        {
            if (!RatMazeFloor || !EnvironmentSceneReady()) return;
            if (IsClient)
            {
                if (HasManualPeer && !ClientRecoveryBlocked) ApplyRatMazeBaseline();
                SendRatMazeInput(dt);
                return;
            }
            if (ratMazeFrame.HasValue)
            {
                ratMazePublishTimer -= dt;
                if (ratMazePublishTimer <= 0) PublishRatMazeState();
            }
        }
        /// <summary>
        /// Restores every maze and journal field to its idle value. A driver of -1 means none is
        /// chosen, so the next selection scans all slots again.
        /// </summary>
        private void ClearRatMaze()
        {
            ratMazeController = null;
            ratMazeTerminalRoom = null;
            ratMazeFrame = null;
            ratMazeAppliedSequence = 0;
            ratMazePublishTimer = 0;
            ratNoteContexts.Clear();
            ratMazeInputs.Clear();
            ratMazeDriver = -1;
            ratMazeDecision = null;
            ratMazeInputTimer = 0;
            ratMazeNativeOcclusion = false;
            ratMazeNativeWarped = false;
        }
        /// <summary>
        /// Harmony prefix on JournalEntry. For the entries with SpecialIdentifier 101 to 106 it
        /// clears the cached text whenever the floor context (the rat-maze floor descriptor, or
        /// null off that floor) differs from the one recorded for that entry.
        /// </summary>
        public static void RatNoteDescriptionPrefix(JournalEntry __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || (int)__instance.SpecialIdentifier < 101 || (int)__instance.SpecialIdentifier > 106) return;
            FloorDescriptor floor = plugin.RatMazeFloor ? plugin.currentFloorDescriptor : null;
            FloorDescriptor cached;
            // ReferenceEquals also matches two nulls, so off the maze floor the cache is cleared
            // only once. An entry seen for the first time misses here and is cleared once.
            if (plugin.ratNoteContexts.TryGetValue(__instance, out cached) && ReferenceEquals(cached, floor)) return;
            __instance.ClearCache();
            plugin.ratNoteContexts[__instance] = floor;
        }
        private void InstallRatMazeInputHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ResourcefulRatMazeSystemController), "Update"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "RatMazeInputTranspiler"));
            // The three outcome handlers share one transpiler, which rewrites their room lookups
            // and warp calls.
            foreach (string specialRoom in new[] { "HandleContinuance", "HandleVictory", "HandleFailure" })
                harmony.Patch(AccessTools.Method(typeof(ResourcefulRatMazeSystemController), specialRoom),
                    transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "RatMazeLandingTranspiler"));
        }
        /// <summary>
        /// Builds or fetches one slot's maze input. Slot 0 is read live from the host's player;
        /// other slots must have a stored packet that matches the current frame's sequence and is
        /// at most 1.5 unscaled seconds old.
        /// </summary>
        private bool TryRatMazeInput(int slot, out RatMazeInput input)
        {
            input = null;
            if (!CoopSlotConnected(slot) || IsCoopDown(slot)) return false;
            if (slot == 0)
            {
                PlayerController player = GameManager.Instance.PrimaryPlayer;
                if (player.IsGhost || player.healthHaver.IsDead || player.CurrentRoom == null) return false;
                Vector2 position = player.transform.position.XY();
                Vector2 foot = player.specRigidbody.UnitBottomLeft - position;
                // hostRatMazeInput is one shared object that is overwritten on each call, so
                // callers holding it see the latest host values.
                hostRatMazeInput.Room = player.CurrentRoom;
                hostRatMazeInput.Center = player.CenterPosition;
                hostRatMazeInput.Frame = new RatMazeInputFrame
                {
                    X = position.x, Y = position.y, FootOffsetX = foot.x, FootOffsetY = foot.y, InExit = player.InExitCell
                };
                input = hostRatMazeInput;
                return true;
            }
            // The sequence check accepts only input a client sent after it applied the host's
            // current frame. Example: received at 10.0 and checked at 11.6 is stale.
            return ratMazeInputs.TryGetValue(slot, out input) && ratMazeFrame.HasValue
                && input.Frame.Sequence == ratMazeFrame.Value.Sequence
                && Time.unscaledTime - input.ReceivedAt <= 1.5f;
        }
        /// <summary>
        /// Chooses the driver whose input the maze logic will use this update and stores it in
        /// ratMazeDecision. It also clears the native-warp flag, so RatMazeNativeWarp can report
        /// whether this pass warped.
        /// </summary>
        private bool SelectRatMazeInput(ResourcefulRatMazeSystemController controller)
        {
            ratMazeDecision = null;
            ratMazeNativeWarped = false;
            if (!EnvironmentSceneReady()) return false;
            controller.Initialize();
            // A driver that is still connected and not down is kept even if its input is stale for
            // now; that pass simply returns false without reselecting.
            if (ratMazeDriver >= 0 && CoopSlotConnected(ratMazeDriver) && !IsCoopDown(ratMazeDriver))
                return TryRatMazeInput(ratMazeDriver, out ratMazeDecision);
            ratMazeDriver = -1;
            bool entered = (bool)RatMazeEntered.GetValue(controller);
            RoomHandler start = ((List<RoomHandler>)RatMazeRooms.GetValue(controller))[0];
            // Slots are scanned from 0, so the lowest qualifying slot wins and the host takes
            // priority. Before the maze is entered, only a player standing in the first maze room
            // qualifies.
            for (int slot = 0; slot <= 3; ++slot)
            {
                RatMazeInput input;
                if (!TryRatMazeInput(slot, out input) || !entered && input.Room != start) continue;
                ratMazeDriver = slot;
                ratMazeDecision = input;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Client input is throttled to one packet per 0.1 seconds and stops once a received frame
        /// reports the maze inactive.
        /// </summary>
        private void SendRatMazeInput(float dt)
        {
            if (!RatMazeBaselineReady || ClientRecoveryBlocked || IsCoopDown(mySlot) || !HasManualPeer) return;
            if (ratMazeFrame.HasValue && !ratMazeFrame.Value.Active) return;
            ratMazeInputTimer -= dt;
            if (ratMazeInputTimer > 0) return;
            ratMazeInputTimer = .1f;
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            Vector2 position = player.transform.position.XY();
            Vector2 foot = player.specRigidbody.UnitBottomLeft - position;
            // Sequence carries the last applied frame, which TryRatMazeInput on the host compares
            // against its current frame to reject input from an older state.
            RatMazeInputFrame frame = new RatMazeInputFrame
            {
                Slot = mySlot, Sequence = ratMazeAppliedSequence,
                Room = NetworkRoomKey(player.CurrentRoom.area.basePosition),
                X = position.x, Y = position.y, FootOffsetX = foot.x, FootOffsetY = foot.y,
                InExit = player.InExitCell
            };
            SendWorldPacket(RatMazeInputWire.Write(frame, Magic, WireRevision), manualPeer);
        }
        /// <summary>
        /// Host side. The frame's slot must equal the sending connection's assigned slot, so each
        /// peer only updates its own entry. Packets whose room key doesn't resolve, or whose slot
        /// has no vitals, are dropped.
        /// </summary>
        private void HandleRatMazeInput(byte[] packet, Peer connection)
        {
            RatMazeInputFrame frame;
            if (!RatMazeFloor || IsClient || !EnvironmentSceneReady()
                || !RatMazeInputWire.TryRead(packet, Magic, WireRevision, out frame)
                || frame.Slot != connection.assignedSlot || !CoopSlotConnected(frame.Slot) || IsCoopDown(frame.Slot)) return;
            RoomHandler room = FindRoomByKey(GameManager.Instance.Dungeon.data.rooms, frame.Room);
            PlayerVitals vitals;
            if (room == null || !playerVitals.TryGetValue(frame.Slot, out vitals)) return;
            RatMazeInput input;
            // The RatMazeInput object for a slot is created once and then reused, so later packets
            // overwrite it in place.
            if (!ratMazeInputs.TryGetValue(frame.Slot, out input))
            {
                input = new RatMazeInput();
                ratMazeInputs[frame.Slot] = input;
            }
            input.Frame = frame;
            input.Room = room;
            // The center is the reported transform position plus the stored hitbox offset, which
            // stands in for the remote player's CenterPosition.
            input.Center = new Vector2(frame.X, frame.Y) + vitals.hitboxOffset;
            input.ReceivedAt = Time.unscaledTime;
        }
        /// <summary>
        /// Turns each matching member access in the controller's Update into a static call that
        /// receives the same instance from the stack and returns a value of the same type. Matching
        /// is by member name only, whatever the declaring type.
        /// </summary>
        public static IEnumerable<CodeInstruction> RatMazeInputTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                MemberInfo member = instruction.operand as MemberInfo;
                string replacement = null;
                if (member != null)
                {
                    if (member.Name == "get_BestActivePlayer") replacement = "RatMazeDecisionPlayer";
                    else if (member.Name == "IsGhost" && instruction.opcode == OpCodes.Ldfld) replacement = "RatMazeDecisionGhost";
                    else if (member.Name == "get_IsDead") replacement = "RatMazeDecisionDead";
                    else if (member.Name == "get_CurrentRoom") replacement = "RatMazeDecisionRoom";
                    else if (member.Name == "get_CenterPosition") replacement = "RatMazeDecisionCenter";
                    else if (member.Name == "get_InExitCell") replacement = "RatMazeDecisionExit";
                }
                // The copy keeps the original labels and exception blocks, so branches into a
                // replaced instruction still land on it.
                CodeInstruction copy = new CodeInstruction(instruction);
                if (replacement != null)
                {
                    copy.opcode = OpCodes.Call;
                    copy.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), replacement);
                }
                yield return copy;
            }
        }
        /// <summary>
        /// Rewrites the outcome handlers in three ways. CurrentRoom reads go through
        /// RatMazeDecisionRoom, and warps go through RatMazeNativeWarp. The second argument-1
        /// transform.position.XY() value is passed through RatMazeDecisionOrigin.
        /// </summary>
        public static IEnumerable<CodeInstruction> RatMazeLandingTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            int playerPositions = 0;
            List<CodeInstruction> body = new List<CodeInstruction>(instructions);
            for (int index = 0; index < body.Count; ++index)
            {
                CodeInstruction current = body[index];
                CodeInstruction copy = new CodeInstruction(current);
                MethodInfo method = copy.operand as MethodInfo;
                if (method != null && method.Name == "get_CurrentRoom")
                {
                    copy.opcode = OpCodes.Call;
                    copy.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "RatMazeDecisionRoom");
                }
                else if (method != null && method.Name == "WarpToPointAndBringCoopPartner")
                {
                    copy.opcode = OpCodes.Call;
                    copy.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "RatMazeNativeWarp");
                }
                yield return copy;
                // The pattern is checked on the untouched list after the XY call has been yielded,
                // so the injected call takes that Vector2 off the stack and puts its replacement
                // back.
                if (method != null && method.Name == "XY" && index >= 3 && body[index - 3].opcode == OpCodes.Ldarg_1
                    && body[index - 2].operand is MethodInfo && ((MethodInfo)body[index - 2].operand).Name == "get_transform"
                    && body[index - 1].operand is MethodInfo && ((MethodInfo)body[index - 1].operand).Name == "get_position")
                {
                    ++playerPositions;
                    // The counter is local to one transpiler run, so only the second match in each
                    // patched method is altered; the first and any later ones keep the native
                    // value.
                    if (playerPositions == 2)
                        yield return new CodeInstruction(OpCodes.Call,
                            AccessTools.Method(typeof(EtgMultiplayerPlugin), "RatMazeDecisionOrigin"));
                }
            }
        }
        /// <summary>
        /// Non-null only on the host on the maze floor while the driver is a remote slot. A
        /// host-driven maze (slot 0) therefore runs the native code unchanged.
        /// </summary>
        private static RatMazeInput RemoteRatMazeDecision
        {
            get
            {
                return Instance != null && Instance.RatMazeFloor && !Instance.IsClient && Instance.ratMazeDriver > 0
                    ? Instance.ratMazeDecision : null;
            }
        }
        /// <summary>
        /// With a remote driver, the host's own player object is handed to the maze code, while the
        /// other substitutes feed it the driver's room, center and exit values.
        /// </summary>
        public static PlayerController RatMazeDecisionPlayer(GameManager manager)
        {
            return RemoteRatMazeDecision == null ? manager.BestActivePlayer : manager.PrimaryPlayer;
        }
        /// <summary>
        /// A remote driver's liveness was already checked in TryRatMazeInput, so the host player's
        /// ghost and death state are ignored here.
        /// </summary>
        public static bool RatMazeDecisionGhost(PlayerController player)
        {
            return RemoteRatMazeDecision == null && player.IsGhost;
        }
        public static bool RatMazeDecisionDead(HealthHaver health)
        {
            return RemoteRatMazeDecision == null && health.IsDead;
        }
        public static RoomHandler RatMazeDecisionRoom(PlayerController player)
        {
            RatMazeInput input = RemoteRatMazeDecision;
            return input != null ? input.Room : player.CurrentRoom;
        }
        public static Vector2 RatMazeDecisionCenter(PlayerController player)
        {
            RatMazeInput input = RemoteRatMazeDecision;
            return input != null ? input.Center : player.CenterPosition;
        }
        public static bool RatMazeDecisionExit(PlayerController player)
        {
            RatMazeInput input = RemoteRatMazeDecision;
            return input != null ? input.Frame.InExit : player.InExitCell;
        }
        /// <summary>
        /// Swaps the chosen player-position value for the driver's reported transform position.
        /// </summary>
        public static Vector2 RatMazeDecisionOrigin(Vector2 original)
        {
            RatMazeInput input = RemoteRatMazeDecision;
            return input != null ? new Vector2(input.Frame.X, input.Frame.Y) : original;
        }
        /// <summary>
        /// Stands in for the player's warp in the outcome handlers. The target is shifted by the
        /// difference between the driver's foot offset and the host player's, so the foot point
        /// matches what the driver sees. Example: driver -0.5, host -0.4 moves the target by -0.1.
        /// </summary>
        public static void RatMazeNativeWarp(PlayerController player, Vector2 target, bool poof, bool followers)
        {
            RatMazeInput input = RemoteRatMazeDecision;
            if (input != null)
            {
                Vector2 currentFoot = player.specRigidbody.UnitBottomLeft - player.transform.position.XY();
                target += new Vector2(input.Frame.FootOffsetX, input.Frame.FootOffsetY) - currentFoot;
            }
            player.WarpToPointAndBringCoopPartner(target, poof, followers);
            // The flag is cleared in SelectRatMazeInput, so it reports a warp made during the
            // current selection pass.
            if (Instance != null) Instance.ratMazeNativeWarped = true;
        }
        /// <summary>
        /// Harmony.Patch takes prefix, postfix and transpiler in that order, so the nulls leave
        /// those slots empty.
        /// </summary>
        private void InstallRatTrapdoorHooks(Harmony harmony)
        {
            Type mod = typeof(EtgMultiplayerPlugin), type = typeof(ResourcefulRatMinesHiddenTrapdoor);
            harmony.Patch(AccessTools.Method(type, "LateUpdate"), new HarmonyMethod(mod, "RatTrapdoorLatePrefix"), null,
                new HarmonyMethod(mod, "RatTrapdoorUploadTranspiler"));
            harmony.Patch(RatSoftRadius, new HarmonyMethod(mod, "RatTrapdoorDigPrefix"));
            harmony.Patch(AccessTools.Method(type, "OnBlank"), new HarmonyMethod(mod, "RatTrapdoorBlankPrefix"), null,
                new HarmonyMethod(mod, "RatTrapdoorBlankTranspiler"));
            harmony.Patch(AccessTools.Method(type, "OnNearbyExplosion"), new HarmonyMethod(mod, "RatTrapdoorExplosionPrefix"));
            harmony.Patch(AccessTools.Method(type, "Open"), new HarmonyMethod(mod, "RatTrapdoorOpenPrefix"));
            harmony.Patch(AccessTools.Method(typeof(Dungeon), "AddRuntimeRoomCluster"), null,
                new HarmonyMethod(mod, "RatTrapdoorClusterPostfix"), new HarmonyMethod(mod, "RatTrapdoorClusterTranspiler"));
        }
        /// <summary>
        /// Creates the binding lazily and caches it by environment id, so every hook that touches
        /// the same door shares one state record, holding the door's position and an empty
        /// 8192-byte pixel buffer.
        /// </summary>
        private RatTrapdoorBinding BindRatTrapdoor(ResourcefulRatMinesHiddenTrapdoor door)
        {
            int id = EnvironmentId(19, door);
            RatTrapdoorBinding binding;
            if (!ratTrapdoors.TryGetValue(id, out binding))
            {
                binding = new RatTrapdoorBinding { Door = door, Id = id, State = new RatTrapdoorMessage {
                    Id = id, Operation = 1, X = door.transform.position.x, Y = door.transform.position.y,
                    Pixels = new byte[8192]
                } };
                ratTrapdoors.Add(id, binding);
            }
            return binding;
        }
        /// <summary>
        /// Before a session starts the native LateUpdate runs. Once it starts, nothing runs until
        /// the scene is ready. The host keeps the native update, and clients run their own reduced
        /// version and skip the original.
        /// </summary>
        public static bool RatTrapdoorLatePrefix(ResourcefulRatMinesHiddenTrapdoor __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return true;
            if (!plugin.EnvironmentSceneReady()) return false;
            RatTrapdoorBinding binding = plugin.BindRatTrapdoor(__instance);
            if (!plugin.IsClient) return true;
            // A door fully revealed by either local or synced state needs no more client goop
            // work.
            if (__instance.RevealPercentage >= 1 || binding.State.Reveal >= 1) return false;
            Color[] saved = (Color[])RatBlendColors.GetValue(__instance);
            // The door's blend colours are swapped for the binding's local array while the goop
            // update runs, and restored in the finally even if it throws.
            RatBlendColors.SetValue(__instance, binding.LocalGoopColors);
            try { RatUpdateGoop.Invoke(__instance, null); }
            finally { RatBlendColors.SetValue(__instance, saved); }
            if ((bool)RatBlendDirty.GetValue(__instance))
            {
                // The 64-pixel-wide mask is split into a 16×16 grid of 4×4-pixel chunks; each
                // chunk's top-left pixel is sampled. Example: chunk 17 is row 1, column 1, so
                // pixel 1*4*64 + 1*4 = 260.
                for (int chunk = 0; chunk < 256; chunk++)
                {
                    int pixel = chunk / 16 * 4 * 64 + chunk % 16 * 4;
                    byte bit = (byte)(1 << chunk % 8);
                    // Each chunk is reported once. Its bit in the 32-byte masks is chunk % 8 of
                    // byte chunk / 8, and it is also set in PendingGoop to be sent.
                    if (binding.LocalGoopColors[pixel].r != 1 || (binding.ReportedGoop[chunk / 8] & bit) != 0) continue;
                    binding.ReportedGoop[chunk / 8] |= bit;
                    binding.PendingGoop[chunk / 8] |= bit;
                    binding.GoopPending = true;
                }
                RatBlendDirty.SetValue(__instance, false);
            }
            // The position update still runs locally even though the native LateUpdate is skipped.
            RatUpdatePositions.Invoke(__instance, null);
            return false;
        }
        /// <summary>
        /// On clients the game's dig is replaced by a tally: the amount is added per cell and the
        /// call reports false without changing the door. The host runs the original.
        /// </summary>
        public static bool RatTrapdoorDigPrefix(ResourcefulRatMinesHiddenTrapdoor __instance, IntVector2 __0, int __1, float __2, ref bool __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient) return true;
            RatTrapdoorBinding binding = plugin.BindRatTrapdoor(__instance);
            // Cells are indexed row-major on a 64-wide grid. Example: (3, 2) gives 2*64 + 3 = 131.
            int cell = __0.y * 64 + __0.x;
            float progress;
            binding.Digs.TryGetValue(cell, out progress);
            binding.Digs[cell] = progress + __2;
            __result = false;
            return false;
        }
        /// <summary>
        /// Each Texture2D.Apply() is replaced by pushing argument 0 and calling RatTrapdoorUpload,
        /// which receives the texture already on the stack plus that argument.
        /// </summary>
        public static IEnumerable<CodeInstruction> RatTrapdoorUploadTranspiler(IEnumerable<CodeInstruction> original)
        {
            MethodInfo apply = AccessTools.Method(typeof(Texture2D), "Apply", Type.EmptyTypes);
            foreach (CodeInstruction instruction in original)
            {
                if (instruction.Calls(apply))
                {
                    // Labels and blocks move to the new load, so jumps that targeted the Apply
                    // call still run the whole replacement.
                    CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                    load.labels.AddRange(instruction.labels);
                    load.blocks.AddRange(instruction.blocks);
                    yield return load;
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), "RatTrapdoorUpload"));
                }
                else yield return instruction;
            }
        }
        /// <summary>
        /// Uploads the texture, clears the dirty flag and, during a session, marks the door's mask
        /// as changed on its binding.
        /// </summary>
        public static void RatTrapdoorUpload(Texture2D texture, ResourcefulRatMinesHiddenTrapdoor door)
        {
            texture.Apply();
            RatBlendDirty.SetValue(door, false);
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.sessionStarted) plugin.BindRatTrapdoor(door).MaskChanged = true;
        }
        /// <summary>
        /// On clients a blank is not handled locally. It becomes an operation-8 request, sent only
        /// when the best active player is in the door's room.
        /// </summary>
        public static bool RatTrapdoorBlankPrefix(ResourcefulRatMinesHiddenTrapdoor __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient) return true;
            if (GameManager.Instance.BestActivePlayer.CurrentRoom == __instance.transform.position.GetAbsoluteRoom())
                plugin.SendRatTrapdoorRequest(plugin.BindRatTrapdoor(__instance), new RatTrapdoorMessage { Operation = 8 });
            return false;
        }
        public static IEnumerable<CodeInstruction> RatTrapdoorBlankTranspiler(IEnumerable<CodeInstruction> original)
        {
            MethodInfo room = AccessTools.PropertyGetter(typeof(PlayerController), "CurrentRoom");
            foreach (CodeInstruction instruction in original)
            {
                CodeInstruction copy = new CodeInstruction(instruction);
                if (copy.Calls(room))
                {
                    copy.opcode = OpCodes.Call;
                    copy.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "RatTrapdoorBlankRoom");
                }
                yield return copy;
            }
        }
        /// <summary>
        /// While ratTrapdoorBlank is set, OnBlank's room checks use the room at that object's
        /// position instead of the player's current room.
        /// </summary>
        public static RoomHandler RatTrapdoorBlankRoom(PlayerController player)
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin != null && plugin.ratTrapdoorBlank != null
                ? plugin.ratTrapdoorBlank.transform.position.GetAbsoluteRoom() : player.CurrentRoom;
        }
        /// <summary>
        /// On clients, explosions are forwarded to the host as operation-9 requests instead of
        /// being handled locally, and only when PlayerExplosionSourceCurrent accepts the active
        /// source.
        /// </summary>
        public static bool RatTrapdoorExplosionPrefix(ResourcefulRatMinesHiddenTrapdoor __instance, Vector3 __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || !plugin.IsClient) return true;
            if (!plugin.PlayerExplosionSourceCurrent(activePlayerExplosionSource)) return false;
            // Squared distances avoid a square root. Example: door at (10, 10) measures from (12,
            // 12); an explosion at (14, 12) gives 4, under a react distance of 3 (9).
            float distance = (__instance.transform.position.XY() + new Vector2(2, 2) - __0.XY()).sqrMagnitude;
            if (distance < __instance.ExplosionReactDistance * __instance.ExplosionReactDistance)
                plugin.SendRatTrapdoorRequest(plugin.BindRatTrapdoor(__instance), new RatTrapdoorMessage { Operation = 9, ExplosionX = __0.x, ExplosionY = __0.y });
            return false;
        }
        /// <summary>
        /// Fills the request's id, position and slot from the binding and the client, then
        /// dispatches it under a fresh sequence.
        /// </summary>
        private void SendRatTrapdoorRequest(RatTrapdoorBinding binding, RatTrapdoorMessage value)
        {
            value.Id = binding.Id; value.X = binding.State.X; value.Y = binding.State.Y; value.Slot = mySlot;
            // Zero is skipped when the counter wraps, so every dispatched request has a non-zero
            // sequence.
            value.Sequence = ++environmentRequestCounter; if (value.Sequence == 0) value.Sequence = ++environmentRequestCounter;
            DispatchEnvironmentRequest(RatTrapdoorWire.Build(value, WireRevision), value.Id, value.Sequence);
        }
    }
}
