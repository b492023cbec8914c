/*
 * Lets the drill item's room-transition sequence carry every co-op participant in a networked
 * session. On the host, DrillTransitionPostfix records who stands in the chest's room and wraps
 * the item's transition coroutine in a DrillTransitionIterator. The iterator's MoveNext is
 * rewritten so that player lists, warps, input overrides, camera, fades, audio and coroutine
 * starts call the static Drill* replacements. While activeDrillTransition is set, those
 * replacements publish participant events instead of acting on one player; when it is null they
 * pass the call straight through. PublishDrillParticipants updates each participant's flags and
 * position, sends the event, and ApplyDrillParticipant performs it on the receiving player's own
 * machine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Non-null only while StartRequestedDrill invokes the transition method, so
        /// DrillTransitionPostfix, which runs inside that call, can tell the clone from a locally
        /// used item and set RemoteRequested and OwnsItem.
        /// </summary>
        private PaydayDrillItem pendingRemoteDrillItem;
        /// <summary>
        /// Reset to null once StartRequestedDrill has launched the sequence for its chest.
        /// </summary>
        private Chest pendingDrillRequestChest;
        /// <summary>
        /// Patched in InstallDrillRoomHooks so that growing a drill target room is published as an
        /// Expand event.
        /// </summary>
        private static readonly MethodInfo DrillExpandRoom = AccessTools.Method(typeof(PaydayDrillItem), "ExpandRoom", new Type[]{typeof(RoomHandler)});
        /// <summary>
        /// Gets the same DrillRoomShapePostfix as DrillExpandRoom; the postfix tells the two apart
        /// by method name.
        /// </summary>
        private static readonly MethodInfo DrillShrinkRoom;
        /// <summary>
        /// Checked by every replacement method: when null each replacement performs the original
        /// call unchanged, otherwise it works on this context's participants.
        /// </summary>
        private DrillTransitionContext activeDrillTransition;
        /// <summary>
        /// Holds the wrapping iterators that DrillTransitionPostfix creates, one for each drill
        /// transition started on the host.
        /// </summary>
        private readonly HashSet<DrillTransitionIterator> drillTransitions = new HashSet<DrillTransitionIterator>();
        /// <summary>
        /// Maps each room created during a transition to its context, so DrillRoomShapePostfix can
        /// match a later expand or shrink call to its drill.
        /// </summary>
        private readonly Dictionary<RoomHandler, DrillTransitionContext> drillHostRooms = new Dictionary<RoomHandler, DrillTransitionContext>();
        /// <summary>
        /// Contexts that have produced a target room; CaptureDrillParticipantPosition scans all of
        /// them on each position update.
        /// </summary>
        private readonly List<DrillTransitionContext> drillRoomStates = new List<DrillTransitionContext>();
        /// <summary>
        /// Runs the drill for a remote requester on a copy of the item. The copy's behaviour,
        /// physics body and every renderer are switched off before its GameObject is activated, so
        /// the copy stays invisible and cannot collide.
        /// </summary>
        private void StartRequestedDrill(PaydayDrillItem template, Chest chest)
        {
            PaydayDrillItem clone = UnityEngine.Object.Instantiate(template);
            clone.enabled = false;
            if (clone.specRigidbody != null) clone.specRigidbody.enabled = false;
            foreach (Renderer body in clone.GetComponentsInChildren<Renderer>(true)) body.enabled = false;
            clone.gameObject.SetActive(true);
            // Stops any burning fuse and blocks a new one, so the chest cannot explode while the
            // drill sequence is using it.
            chest.ForceKillFuse();
            chest.PreventFuse = true;
            // Sets the private m_inEffect flag on the clone by reflection.
            AccessTools.Field(typeof(PaydayDrillItem), "m_inEffect").SetValue(clone, true);
            RoomHandler room = chest.transform.position.GetAbsoluteRoom();
            // Reward rooms take the seamless path and every other room takes the fallback path;
            // DrillTransitionPostfix maps these two method names to Duplicate and Fallback.
            MethodInfo method = AccessTools.Method(typeof(PaydayDrillItem), room.area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.REWARD ? "HandleSeamlessTransitionToCombatRoom" : "HandleTransitionToFallbackCombatRoom");
            pendingRemoteDrillItem = clone;
            IEnumerator sequence;
            // The invoke only builds the iterator. Because the postfix runs during it with the
            // clone still pending, the returned sequence is already the wrapping
            // DrillTransitionIterator; the finally clears the marker even if the invoke throws.
            try { sequence = (IEnumerator)method.Invoke(clone, new object[]{room, chest}); }
            finally { pendingRemoteDrillItem = null; }
            // Started on the Dungeon, because the clone's own behaviour is disabled.
            GameManager.Instance.Dungeon.StartCoroutine(sequence);
            pendingDrillRequestChest = null;
        }

        /// <summary>
        /// Copies each instruction and swaps selected calls for same-named static methods on this
        /// class. Every replacement takes the original target as its first argument, followed by
        /// the original arguments, so the evaluation stack stays the same and only the opcode and
        /// operand change.
        /// </summary>
        public static IEnumerable<CodeInstruction> DrillParticipantTranspiler(IEnumerable<CodeInstruction> original)
        {
            foreach (CodeInstruction instruction in original)
            {
                // The copy constructor keeps the original labels and exception blocks, so branches
                // into this instruction still land on it.
                CodeInstruction copy = new CodeInstruction(instruction);
                MethodInfo method = copy.operand as MethodInfo;
                string replacement = null;
                if (method != null)
                {
                    if (method.DeclaringType == typeof(GameManager))
                    {
                        if (method.Name == "get_AllPlayers") replacement = "DrillRepresentativePlayers";
                        if (method.Name == "get_BestActivePlayer") replacement = "DrillRepresentativePlayer";
                        if (method.Name == "get_CurrentGameType") replacement = "DrillTransitionGameType";
                    }
                    if (method.DeclaringType == typeof(PlayerController))
                    {
                        if (method.Name == "WarpToPoint") replacement = "DrillWarpParticipants";
                        if (method.Name == "WarpFollowersToPlayer") replacement = "DrillWarpFollowers";
                        if (method.Name == "WarpCompanionsToPlayer") replacement = "DrillWarpCompanions";
                        if (method.Name == "SetInputOverride") replacement = "DrillSetInputOverride";
                        if (method.Name == "ClearInputOverride") replacement = "DrillClearInputOverride";
                    }
                    if (method.DeclaringType == typeof(Vector2) && method.Name == "Distance") replacement = "DrillParticipantsDistance";
                    if (method.DeclaringType == typeof(Pixelator) && method.Name == "FadeToColor") replacement = "DrillFadeToColor";
                    if (method.DeclaringType == typeof(CameraController) && method.Name == "SetManualControl") replacement = "DrillSetManualControl";
                    // Only the two-argument PostEvent overload is matched, which is the signature
                    // DrillPostAudio takes.
                    if (method.DeclaringType == typeof(AkSoundEngine) && method.Name == "PostEvent" && method.GetParameters().Length == 2) replacement = "DrillPostAudio";
                    // Only StartCoroutine(IEnumerator) is rerouted; the string-name overload is
                    // left unchanged.
                    if (method.DeclaringType == typeof(MonoBehaviour) && method.Name == "StartCoroutine" && method.GetParameters().Length == 1 && method.GetParameters()[0].ParameterType == typeof(IEnumerator)) replacement = "DrillStartCoroutine";
                }
                FieldInfo field = copy.operand as FieldInfo;
                // Only stores to OverridePosition are replaced. The camera and the value already
                // on the stack become the two arguments of DrillSetCameraPosition.
                if (copy.opcode == System.Reflection.Emit.OpCodes.Stfld && field != null && field.DeclaringType == typeof(CameraController) && field.Name == "OverridePosition") replacement = "DrillSetCameraPosition";
                // The replacements are static, so the opcode becomes Call even where the original
                // used callvirt; the method is found by name alone.
                if (replacement != null) { copy.opcode = System.Reflection.Emit.OpCodes.Call; copy.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), replacement); }
                yield return copy;
            }
        }

        /// <summary>
        /// During a transition the original code sees only the host's primary player, so any
        /// single-player choice it makes lands on the host.
        /// </summary>
        public static PlayerController DrillRepresentativePlayer(GameManager manager)
        {
            return Instance.activeDrillTransition == null ? manager.BestActivePlayer : manager.PrimaryPlayer;
        }

        public static PlayerController[] DrillRepresentativePlayers(GameManager manager)
        {
            // A one-element array makes the original loops run once. Per-participant work happens
            // through the other replacements.
            return Instance.activeDrillTransition == null ? manager.AllPlayers : new PlayerController[]{manager.PrimaryPlayer};
        }

        public static GameManager.GameType DrillTransitionGameType(GameManager manager)
        {
            // Reports single player during a transition so the sequence takes its one-player
            // branches; the other co-op players are handled by the published events.
            return Instance.activeDrillTransition == null ? manager.CurrentGameType : GameManager.GameType.SINGLE_PLAYER;
        }

        public static void DrillWarpParticipants(PlayerController player, Vector2 position, bool poof, bool followers)
        {
            EtgMultiplayerPlugin plugin = Instance;
            DrillTransitionContext context = plugin.activeDrillTransition;
            // Outside a transition this is the normal warp of that one player.
            if (context == null) { player.WarpToPoint(position, poof, followers); return; }
            // The warps alternate between entering and returning: the first warp call publishes
            // ParticipantEnter and flips ParticipantsInTarget to true, so the next call publishes
            // ParticipantReturn.
            DrillRoomOperation operation = context.ParticipantsInTarget ? DrillRoomOperation.ParticipantReturn : DrillRoomOperation.ParticipantEnter;
            plugin.PublishDrillRoomEvent(DrillRoomOperation.ParticipantPosition, context, 0, Guid.Empty, Vector2.zero);
            plugin.PublishDrillParticipants(operation, context);
            context.ParticipantsInTarget = !context.ParticipantsInTarget;
        }

        /// <summary>
        /// Applies one operation to every recorded participant. The connected check also requires
        /// that the slot still holds the recorded identity, so a different player who joins into
        /// that slot is not moved.
        /// </summary>
        private void PublishDrillParticipants(DrillRoomOperation operation, DrillTransitionContext context)
        {
            foreach (KeyValuePair<int, DrillParticipant> pair in context.Participants)
            {
                DrillParticipant participant = pair.Value;
                bool connected = CoopSlotConnected(pair.Key) && ParticipantForSlot(pair.Key) == participant.Identity;
                // Enter skips anyone disconnected or downed; such a participant never gets
                // EnteredTarget.
                if (operation == DrillRoomOperation.ParticipantEnter && (!connected || IsCoopDown(pair.Key))) continue;
                // Return is only sent to participants who actually entered.
                if (operation == DrillRoomOperation.ParticipantReturn && (participant.State & DrillParticipantState.EnteredTarget) == 0) continue;
                Vector2 position = participant.Position;
                if (operation == DrillRoomOperation.ParticipantEnter)
                {
                    // Clone participants stay shifted by the host's own source-room
                    // offset; only the real target room uses the chest marker.
                    position = context.Operation == DrillRoomOperation.Duplicate
                        ? context.Target.area.basePosition.ToVector2() + participant.OriginalPosition - context.Source.area.basePosition.ToVector2()
                        : context.Target.Epicenter.ToVector2() + new Vector2(0f, -3f);
                    // EnteredTarget stays set after the return, while LocalOccupied marks only the
                    // time spent inside the target room.
                    participant.State |= DrillParticipantState.EnteredTarget | DrillParticipantState.LocalOccupied;
                }
                // Duplicate example: source base (10,10), original (14,12), target base (100,50)
                // gives (104,52), the same offset inside the copied room.
                if (operation == DrillRoomOperation.ParticipantReturn)
                {
                    position = participant.OriginalPosition;
                    participant.State &= ~DrillParticipantState.LocalOccupied;
                    // ReturnPending is set only when the return could not be delivered because the
                    // participant is not connected.
                    participant.ReturnPending = !connected;
                }
                if (operation == DrillRoomOperation.ParticipantShrink) participant.State |= DrillParticipantState.Shrinking;
                if (operation == DrillRoomOperation.ParticipantRelease) participant.State &= ~DrillParticipantState.Shrinking;
                if (operation == DrillRoomOperation.ParticipantCameraHold) participant.State |= DrillParticipantState.CameraHeld;
                if (operation == DrillRoomOperation.ParticipantCameraRelease) participant.State &= ~DrillParticipantState.CameraHeld;
                // The position is stored even for disconnected participants, so a later snapshot
                // still holds where they belong.
                participant.Position = position;
                if (connected)
                {
                    // The event goes to peers and is applied locally as well;
                    // ApplyDrillParticipant ignores any slot other than this machine's own, so on
                    // the host only slot 0 acts.
                    PublishDrillRoomEvent(operation, context, (byte)pair.Key, participant.Identity, position);
                    ApplyDrillParticipant(new DrillRoomEvent { Operation = operation, Slot = (byte)pair.Key, Participant = participant.Identity, PlayerX = position.x, PlayerY = position.y }, context);
                }
            }
        }
        /// <summary>
        /// Refreshes drill state from a peer's latest network position. The position is read from
        /// remotePlayers for the peer's slot and is skipped if no position has arrived yet.
        /// </summary>
        private void CaptureDrillParticipantPosition(Peer peer)
        {
            Peer local;
            if (!remotePlayers.TryGetValue(peer.assignedSlot, out local) || !local.hasPos) return;
            Vector3 position = local.netPos;
            RoomHandler room = position.GetAbsoluteRoom();
            foreach (DrillTransitionContext context in drillRoomStates)
            {
                DrillParticipant participant;
                // Only contexts where this same identity has already entered the target room are
                // touched.
                if (!context.Participants.TryGetValue(peer.assignedSlot, out participant) || participant.Identity != peer.participantId || (participant.State & DrillParticipantState.EnteredTarget) == 0) continue;
                if ((participant.State & DrillParticipantState.LocalOccupied) != 0)
                {
                    // A returned peer leaves the occupied state before the source
                    // walking-in hook wakes. Mark only the real target room here;
                    // PublishDrillParticipants sends that return exactly once.
                    if (room == context.Target) participant.Position = (Vector2)local.netPos;
                }
                else participant.ReturnPending = room == context.Target;
            }
        }

        /// <summary>
        /// Performs a participant event on this machine's player. It returns early unless the
        /// event's slot and identity are its own, using mySlot on a client and 0 on the host.
        /// </summary>
        private void ApplyDrillParticipant(DrillRoomEvent value, DrillTransitionContext context)
        {
            if (value.Slot != (IsClient ? mySlot : 0) || value.Participant != participantId) return;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController player = manager != null ? manager.PrimaryPlayer : null;
            CameraController camera = manager != null ? manager.MainCameraController : null;
            bool restoring = value.Operation == DrillRoomOperation.ParticipantRestore;
            // A restore rebuilds local drill state from a snapshot. The loop sound starts only if
            // this machine was not already participating and the chest is fused.
            if (restoring)
            {
                bool participating = (value.ParticipantState & DrillParticipantState.LocalOccupied) != 0;
                bool runningEffect = participating && (value.ChestFlags & ChestFlags.Fused) != 0;
                if (!context.LocalParticipating) { if (runningEffect && manager != null) AkSoundEngine.PostEvent("Play_OBJ_paydaydrill_loop_01", manager.gameObject); }
                if (player != null) { player.WarpToPoint(new Vector2(value.PlayerX, value.PlayerY), false, false); player.WarpFollowersToPlayer(false); player.WarpCompanionsToPlayer(false); }
                context.LocalParticipating = participating;
                context.LocalEntered = true;
            }
            if (value.Operation == DrillRoomOperation.ParticipantEnter || value.Operation == DrillRoomOperation.ParticipantReturn)
            {
                // Never let a valid coordinate flicker overwrite a local death result.
                if (value.Operation == DrillRoomOperation.ParticipantEnter && localDowned) return;
                // The start and loop sounds play here only on clients or for a remotely requested
                // drill, since the host's own sequence posts them for a local use.
                if (value.Operation == DrillRoomOperation.ParticipantEnter && (IsClient || context.RemoteRequested) && manager != null)
                {
                    AkSoundEngine.PostEvent("Play_OBJ_paydaydrill_start_01", manager.gameObject);
                    AkSoundEngine.PostEvent("Play_OBJ_paydaydrill_loop_01", manager.gameObject);
                }
                if (value.Operation == DrillRoomOperation.ParticipantReturn && IsClient && context.Operation == DrillRoomOperation.Duplicate && manager != null) AkSoundEngine.PostEvent("Play_OBJ_paydaydrill_end_01", manager.gameObject);
                if (player != null) player.WarpToPoint(new Vector2(value.PlayerX, value.PlayerY), false, false);
                // Enter sets LocalParticipating and Return clears it, while LocalEntered stays
                // true once any entry has happened.
                context.LocalParticipating = value.Operation == DrillRoomOperation.ParticipantEnter;
                if (context.LocalParticipating) context.LocalEntered = true;
            }
            // Warps followers and companions together, which is why DrillWarpCompanions drops its
            // own call during a transition.
            if (value.Operation == DrillRoomOperation.ParticipantFollowers && player != null) { player.WarpFollowersToPlayer(false); player.WarpCompanionsToPlayer(false); }
            // Shrinking always uses the "shrinkage" reason, whatever reason the original code
            // passed. During a restore, release runs only if a shrink is currently applied.
            if (value.Operation == DrillRoomOperation.ParticipantShrink || restoring && (value.ParticipantState & DrillParticipantState.Shrinking) != 0) { context.LocalShrink = true; if (player != null) player.SetInputOverride("shrinkage"); }
            if (value.Operation == DrillRoomOperation.ParticipantRelease || (restoring && (value.ParticipantState & DrillParticipantState.Shrinking) == 0 && context.LocalShrink)) { context.LocalShrink = false; if (player != null) player.ClearInputOverride("shrinkage"); }
            // The camera hold pins the camera to the local player's centre, replacing the position
            // the original code would have written.
            if (value.Operation == DrillRoomOperation.ParticipantCameraHold || (restoring && (value.ParticipantState & DrillParticipantState.CameraHeld) != 0)) { context.LocalCameraHeld = true; if (camera != null) { camera.SetManualControl(true, true); if (player != null) camera.OverridePosition = (Vector3)player.CenterPosition; } }
            if (value.Operation == DrillRoomOperation.ParticipantCameraRelease || (restoring && (value.ParticipantState & DrillParticipantState.CameraHeld) == 0 && context.LocalCameraHeld)) { context.LocalCameraHeld = false; if (camera != null) camera.SetManualControl(false, false); }
            // The fade always uses fixed values: white, 0.25 seconds, 0.125 hold, reversed,
            // whatever the intercepted call asked for.
            if (value.Operation == DrillRoomOperation.ParticipantFade && Pixelator.HasInstance && Pixelator.Instance != null) Pixelator.Instance.FadeToColor(0.25f, Color.white, true, 0.125f);
        }

        /// <summary>
        /// Returns the largest distance from the chest centre to any eligible participant, so the
        /// whole group counts as near only when its farthest member is. For example, participants 2
        /// and 5 units away give 5. The result is 0 if no participant qualifies.
        /// </summary>
        public static float DrillParticipantsDistance(Vector2 first, Vector2 second)
        {
            EtgMultiplayerPlugin plugin = Instance;
            DrillTransitionContext context = plugin.activeDrillTransition;
            if (context == null) return Vector2.Distance(first, second);
            float distance = 0f;
            foreach (KeyValuePair<int, DrillParticipant> pair in context.Participants)
            {
                if (!plugin.CoopSlotConnected(pair.Key) || plugin.IsCoopDown(pair.Key) || plugin.ParticipantForSlot(pair.Key) != pair.Value.Identity) continue;
                // Inside the target, only participants still marked LocalOccupied count. Remote
                // ones are also skipped once their resolved room is known and differs from the
                // target.
                if (context.ParticipantsInTarget)
                {
                    if ((pair.Value.State & DrillParticipantState.LocalOccupied) == 0) continue;
                    Peer remote;
                    if (pair.Key != 0 && context.Target != null && plugin.remotePlayers.TryGetValue(pair.Key, out remote))
                    {
                        RoomHandler room = plugin.ResolveRemoteRoom(remote);
                        if (room != null && room != context.Target) continue;
                    }
                }
                Vector2 position;
                // Returns float.MaxValue, the largest possible distance, if any counted
                // participant's position cannot be read.
                if (!plugin.TryCoopPosition(pair.Key, out position)) return float.MaxValue;
                distance = Mathf.Max(distance, Vector2.Distance(context.Chest.specRigidbody.UnitCenter, position));
            }
            return distance;
        }

        /// <summary>
        /// During a transition the follower warp becomes a ParticipantFollowers event, so each
        /// participant's own machine warps its followers and companions.
        /// </summary>
        public static void DrillWarpFollowers(PlayerController player, bool excludeCompanions)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin.activeDrillTransition == null) player.WarpFollowersToPlayer(excludeCompanions);
            else plugin.PublishDrillParticipants(DrillRoomOperation.ParticipantFollowers, plugin.activeDrillTransition);
        }
        public static void DrillWarpCompanions(PlayerController player, bool roomSealWarp)
        {
            // Dropped during a transition; companions move with the ParticipantFollowers event
            // instead.
            if (Instance.activeDrillTransition == null) player.WarpCompanionsToPlayer(roomSealWarp);
        }
        /// <summary>
        /// The reason argument is not forwarded; ApplyDrillParticipant applies its own fixed
        /// reason.
        /// </summary>
        public static void DrillSetInputOverride(PlayerController player, string reason)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin.activeDrillTransition == null) player.SetInputOverride(reason);
            else plugin.PublishDrillParticipants(DrillRoomOperation.ParticipantShrink, plugin.activeDrillTransition);
        }
        public static void DrillClearInputOverride(PlayerController player, string reason)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin.activeDrillTransition == null) player.ClearInputOverride(reason);
            else plugin.PublishDrillParticipants(DrillRoomOperation.ParticipantRelease, plugin.activeDrillTransition);
        }
        /// <summary>
        /// The fade arguments are discarded during a transition; each machine applies the fixed
        /// fade in ApplyDrillParticipant.
        /// </summary>
        public static void DrillFadeToColor(Pixelator pixelator, float duration, Color color, bool reverse, float hold)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin.activeDrillTransition == null) pixelator.FadeToColor(duration, color, reverse, hold);
            else plugin.PublishDrillParticipants(DrillRoomOperation.ParticipantFade, plugin.activeDrillTransition);
        }
        /// <summary>
        /// Manual control maps to CameraHold and releasing it maps to CameraRelease; the lerp flag
        /// is not forwarded.
        /// </summary>
        public static void DrillSetManualControl(CameraController camera, bool manual, bool lerp)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin.activeDrillTransition == null) camera.SetManualControl(manual, lerp);
            else plugin.PublishDrillParticipants(manual ? DrillRoomOperation.ParticipantCameraHold : DrillRoomOperation.ParticipantCameraRelease, plugin.activeDrillTransition);
        }
        /// <summary>
        /// Dropped during a transition, because CameraHold pins each camera to its own player.
        /// </summary>
        public static void DrillSetCameraPosition(CameraController camera, Vector3 position)
        {
            if (Instance.activeDrillTransition == null) camera.OverridePosition = position;
        }
        public static uint DrillPostAudio(string name, GameObject target)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // While the host's slot 0 is not a participant, drill audio is suppressed and 0 is
            // returned instead of an event id.
            return plugin.activeDrillTransition != null && !plugin.activeDrillTransition.Participants.ContainsKey(0) ? 0u : AkSoundEngine.PostEvent(name, target);
        }
        public static UnityEngine.Coroutine DrillStartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            EtgMultiplayerPlugin plugin = Instance;
            DrillTransitionContext context = plugin.activeDrillTransition;
            if (context == null) return owner.StartCoroutine(routine);
            // Child coroutines are wrapped in a non-root iterator that shares the same context.
            // Each is recorded with its owner in ChildCoroutines.
            UnityEngine.Coroutine inner = owner.StartCoroutine(new DrillTransitionIterator(plugin, context, routine, false));
            context.ChildCoroutines.Add(new KeyValuePair<MonoBehaviour, UnityEngine.Coroutine>(owner, inner));
            return inner;
        }
        /// <summary>
        /// The transition method postfixes need the item's nested iterator types, and the room
        /// hooks need DrillExpandRoom and DrillShrinkRoom to be resolved already.
        /// </summary>
        private void InstallDrillRoomHooks(Harmony harmony)
        {
            InstallTeleporterEyeHooks(harmony);
            harmony.Patch(AccessTools.Method(typeof(Chest), "Interact", new Type[] { typeof(PlayerController) }), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DrillChestInteractPrefix"));
            harmony.Patch(AccessTools.Method(typeof(PaydayDrillItem), "DoEffect"), prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DrillDoEffectPrefix"));
            harmony.Patch(AccessTools.Method(typeof(PaydayDrillItem), "CanBeUsed"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DrillCanBeUsedPostfix"));
            // For each transition method, the postfix wraps its returned iterator. The nested
            // non-public type whose name starts with "<Name>" is the state-machine class holding
            // the method's body, and its MoveNext gets the participant transpiler. If several
            // types match, the last one wins.
            foreach (string name in new string[] { "HandleSeamlessTransitionToCombatRoom", "HandleTransitionToFallbackCombatRoom" })
            {
                harmony.Patch(AccessTools.Method(typeof(PaydayDrillItem), name), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DrillTransitionPostfix"));
                Type iterator = null;
                foreach (Type nested in typeof(PaydayDrillItem).GetNestedTypes(BindingFlags.NonPublic))
                    if (nested.Name.StartsWith("<" + name + ">", StringComparison.Ordinal)) iterator = nested;
                harmony.Patch(AccessTools.Method(iterator, "MoveNext"), transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DrillParticipantTranspiler"));
            }
            // Both ways the drill can create a runtime room get the same postfix, which records
            // the new room as the active context's target.
            foreach (MethodInfo method in new MethodInfo[] { AccessTools.Method(typeof(Dungeon), "RuntimeDuplicateChunk", new Type[] { typeof(IntVector2), typeof(IntVector2), typeof(int), typeof(RoomHandler), typeof(bool) }), AccessTools.Method(typeof(Dungeon), "AddRuntimeRoom", new Type[] { typeof(PrototypeDungeonRoom), typeof(Action<RoomHandler>), typeof(DungeonData.LightGenerationStyle) }) })
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DrillRuntimeRoomCreatedPostfix"), transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DrillRuntimeRoomTranspiler"));
            harmony.Patch(DrillExpandRoom, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DrillRoomShapePostfix"));
            harmony.Patch(DrillShrinkRoom, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DrillRoomShapePostfix"));
        }

        /// <summary>
        /// Runs only on the host once the session has started. __0 is the source room and __1 the
        /// chest. The local player joins as slot 0 only if alive and standing in that room; each
        /// connected peer whose resolved room is that room is added under its slot.
        /// </summary>
        public static void DrillTransitionPostfix(PaydayDrillItem __instance, RoomHandler __0, Chest __1, MethodBase __originalMethod, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient) return;
            DrillTransitionContext context = new DrillTransitionContext
            {
                Item = __instance, Source = __0, Chest = __1, Dungeon = GameManager.Instance.Dungeon,
                RemoteRequested = __instance == plugin.pendingRemoteDrillItem,
                ChestId = EnvironmentId(EnvObject.Chest, __1), OriginalChestParent = __1.transform.parent, OriginalChestPosition = __1.transform.position,
                Operation = __originalMethod.Name == "HandleSeamlessTransitionToCombatRoom" ? DrillRoomOperation.Duplicate : DrillRoomOperation.Fallback
            };
            GameManager manager = GameManager.Instance;
            if (plugin.IsLivingLocalRoomOccupant(manager.PrimaryPlayer) && manager.PrimaryPlayer.CurrentRoom == __0)
                context.Participants[0] = new DrillParticipant { Identity = plugin.participantId, OriginalPosition = manager.PrimaryPlayer.transform.position, Position = manager.PrimaryPlayer.transform.position };
            foreach (Peer peer in plugin.remotePlayers.Values)
                if (plugin.CoopSlotConnected(peer.assignedSlot) && plugin.ResolveRemoteRoom(peer) == __0)
                    context.Participants[peer.assignedSlot] = new DrillParticipant { Identity = peer.participantId, OriginalPosition = peer.netPos, Position = peer.netPos };
            // This root iterator replaces the coroutine the caller receives, so the caller's
            // StartCoroutine runs the wrapped sequence. OwnsItem is true only for the clone
            // created by StartRequestedDrill.
            DrillTransitionIterator iterator = new DrillTransitionIterator(plugin, context, __result, true);
            iterator.OwnsItem = __instance == plugin.pendingRemoteDrillItem;
            plugin.drillTransitions.Add(iterator);
            __result = iterator;
        }

        /// <summary>
        /// Acts only while a transition is active, binding the room just created as that context's
        /// target and announcing it with the context's Duplicate or Fallback operation.
        /// </summary>
        public static void DrillRuntimeRoomCreatedPostfix(RoomHandler __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            DrillTransitionContext context = plugin == null ? null : plugin.activeDrillTransition;
            if (context == null) return;
            context.Target = __result;
            plugin.drillHostRooms[__result] = context;
            plugin.drillRoomStates.Add(context);
            plugin.PublishDrillRoomEvent(context.Operation, context, 0, Guid.Empty, Vector2.zero);
        }
        /// <summary>
        /// Runs on the host only, and only when the room is a recorded drill target changed by that
        /// context's own item. ExpandRoom publishes Expand and any other patched method publishes
        /// Shrink.
        /// </summary>
        public static void DrillRoomShapePostfix(PaydayDrillItem __instance, RoomHandler __0, MethodBase __originalMethod)
        {
            EtgMultiplayerPlugin plugin = Instance;
            DrillTransitionContext context;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient || !plugin.drillHostRooms.TryGetValue(__0, out context) || context.Item != __instance) return;
            plugin.PublishDrillRoomEvent(__originalMethod.Name == "ExpandRoom" ? DrillRoomOperation.Expand : DrillRoomOperation.Shrink, context, 0, Guid.Empty, Vector2.zero);
        }
    }
}
