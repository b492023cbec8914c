/*
 * Coordinates the Grip Master's banish attack in a networked session where the host runs enemies
 * and each client runs its own player. On the host, a Harmony prefix catches the grab hit on a
 * remote player's body, freezes that Grip Master and sends an Offer. The client replies Accepted
 * or Rejected; on acceptance the host picks a destination room and sends a Commit, and the client
 * replays the game's banish respawn into that room. Once the host receives Applied, it lets the
 * banish animation run out and sends Closed. Both sides resend their latest message every quarter
 * second and cancel on timeouts, while room resets caused by the banish are deferred until the
 * room is empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// Reflection handles for the behavior's state and sent-back fields, its force-animation
        /// method and the player's previous-room method, which the code below reads, sets or
        /// invokes directly.
        /// </summary>
        private static readonly FieldInfo GripMasterState;
        private static readonly FieldInfo GripMasterSentBack;
        private static readonly MethodInfo GripMasterForceAnimation;
        private static readonly MethodInfo GripMasterPreviousRoom;

        /// <summary>
        /// Client-side record of the local player's current or most recent banish; it is kept after
        /// finishing so duplicate host messages can still be matched and answered.
        /// </summary>
        private OwnedGripMasterBanish ownedGripMasterBanish;
        /// <summary>
        /// Host-side attempt counter; it is pre-incremented, so the first offer carries 1 and each
        /// later offer a larger number.
        /// </summary>
        private uint nextGripMasterBanish;
        /// <summary>
        /// Host-side banishes in progress, keyed by attempt; an entry here is what the update
        /// prefixes below test to hold an actor frozen.
        /// </summary>
        private readonly Dictionary<uint, RemoteGripMasterBanish> remoteGripMasterBanishes = new Dictionary<uint, RemoteGripMasterBanish>();
        /// <summary>
        /// Last Closed or Cancel message per slot, kept so a retry for an attempt that is no longer
        /// pending can be answered again.
        /// </summary>
        private readonly Dictionary<byte, GripMasterBanishEvent> closedGripMasterBanishes = new Dictionary<byte, GripMasterBanishEvent>();
        /// <summary>
        /// Rooms waiting for a reset, mapped to whether that reset is unconditional (true) or
        /// skipped if the room has been cleared (false).
        /// </summary>
        private readonly Dictionary<RoomHandler, bool> gripMasterRoomResets = new Dictionary<RoomHandler, bool>();
        /// <summary>
        /// Set while a banish respawn is advancing; the game-type, room-reset and projectile
        /// prefixes change their behavior while it is non-null.
        /// </summary>
        private OwnedGripMasterBanish advancingGripMasterRespawn;
        /// <summary>
        /// Room that TickGripMasterBanish is resetting right now, or null; read by
        /// GripMasterRoomResetPrefix to classify nested resets.
        /// </summary>
        private RoomHandler resettingGripMasterRoom;
        private bool unconditionalGripMasterRoomReset;
        private GunSoulResetPlan gunSoulReset;
        private readonly HashSet<RoomHandler> admittedCombatRooms = new HashSet<RoomHandler>();

        /// <summary>
        /// The hit, behavior-update, controller-update and animator-update patches together hold a
        /// frozen Grip Master still. The transpiler targets the coroutine's MoveNext because the
        /// iterator body lives there, not in the method that creates it.
        /// </summary>
        private void InstallGripMasterBanishHooks(Harmony harmony) {
            Type type = typeof(EtgMultiplayerPlugin);
            harmony.Patch(AccessTools.Method(typeof(GripMasterBehavior), "AnimationEventTriggered"), prefix: new HarmonyMethod(type.GetMethod("GripMasterHitPrefix")));
            harmony.Patch(AccessTools.Method(typeof(GripMasterBehavior), "ContinuousUpdate"), prefix: new HarmonyMethod(type.GetMethod("GripMasterPendingPrefix")));
            harmony.Patch(typeof(GripMasterController).GetMethod("Update"), prefix: new HarmonyMethod(type.GetMethod("GripMasterControllerUpdatePrefix")));
            MethodInfo respawn = AccessTools.Method(typeof(PlayerController), "HandleResetAndRespawn_CR");
            harmony.Patch(respawn, postfix: new HarmonyMethod(type.GetMethod("GripMasterRespawnPostfix")));
            harmony.Patch(AccessTools.EnumeratorMoveNext(respawn), transpiler: new HarmonyMethod(type.GetMethod("GripMasterRespawnTranspiler")));
            harmony.Patch(AccessTools.Method(typeof(RoomHandler), "ResetPredefinedRoomLikeDarkSouls"), prefix: new HarmonyMethod(type.GetMethod("GripMasterRoomResetPrefix")), postfix: new HarmonyMethod(type.GetMethod("GripMasterRoomResetPostfix")));
            harmony.Patch(typeof(AIAnimator).GetMethod("Update"), prefix: new HarmonyMethod(type.GetMethod("GripMasterAnimationUpdatePrefix")));
            harmony.Patch(AccessTools.Method(typeof(Projectile), "DieInAir"), prefix: new HarmonyMethod(type.GetMethod("GripMasterProjectileClearPrefix")));
        }

        /// <summary>
        /// Host only, and only for the first "hit" frame while in Grip state aimed at a remote
        /// player's body. Returning false replaces the game's handling of the hit; any case that
        /// cannot be mapped to a peer and a tracked enemy id falls back to the original.
        /// </summary>
        public static bool GripMasterHitPrefix(GripMasterBehavior __instance, tk2dSpriteAnimationClip clip, int frameNo, AIActor ___m_aiActor, GripMasterController ___m_gripMasterController, Vector2 ___m_targetPosition, ref bool ___m_hasHit, ref GripMasterBehavior.State ___m_state) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.hosting || plugin.IsClient || !plugin.sessionStarted ||
                ___m_hasHit || ___m_state != GripMasterBehavior.State.Grip || clip.GetFrame(frameNo).eventInfo != "hit") return true;
            foreach (KeyValuePair<int, SpeculativeRigidbody> player in plugin.remoteTargetBodies) {
                if (player.Value != ___m_aiActor.TargetRigidbody) continue;
                Peer peer;
                if (!plugin.remotePlayers.TryGetValue(player.Key, out peer)) return true;
                // A slot allows only one banish at a time; a second grab on a player with a banish
                // pending is left to the game.
                foreach (RemoteGripMasterBanish pending in plugin.remoteGripMasterBanishes.Values)
                    if (pending.Message.Slot == player.Key) return true;
                // The enemy id comes from a reverse lookup in enemyStates; an actor the network
                // does not track cannot be named in the message, so the original handler runs.
                int enemy = -1;
                foreach (KeyValuePair<int, EnemyState> state in plugin.enemyStates)
                    if (state.Value.actor == ___m_aiActor) { enemy = state.Key; break; }
                if (enemy < 0) return true;
                // These are the hit's local side effects (mark hit, notify the controller, blank,
                // move to a safe spot); they run immediately, before the player's reply arrives.
                ___m_aiActor.sprite.HeightOffGround = 0f;
                ___m_hasHit = true;
                if (___m_gripMasterController != null) ___m_gripMasterController.OnAttack();
                __instance.ForceBlank(5f, 0.65f);
                ___m_aiActor.MoveToSafeSpot(0.5f);
                RoomHandler origin = ___m_aiActor.ParentRoom;
                int originKey = NetworkRoomKey(origin.area.basePosition);
                // Destination starts out equal to the origin; the Commit built after acceptance
                // replaces it with the chosen room.
                GripMasterBanishEvent message = new GripMasterBanishEvent(GripMasterBanishKind.Offer, (byte)player.Key,
                    ++plugin.nextGripMasterBanish, enemy, originKey, originKey, ___m_targetPosition.x, ___m_targetPosition.y);
                tk2dSpriteAnimator shadow = ___m_aiActor.ShadowObject == null ? null : ___m_aiActor.ShadowObject.GetComponent<tk2dSpriteAnimator>();
                RemoteGripMasterBanish pendingBanish = new RemoteGripMasterBanish {
                    Message = message,
                    Behavior = __instance,
                    Actor = ___m_aiActor,
                    Peer = peer.handle,
                    Origin = origin,
                    Shadow = shadow,
                    CapturedAt = Time.unscaledTime,
                    SentAt = Time.unscaledTime,
                    SpriteEnabled = ___m_aiActor.spriteAnimator.enabled,
                    ShadowEnabled = shadow != null && shadow.enabled
                };
                // Disabling the sprite and shadow animators, together with the update prefixes,
                // holds the Grip Master mid-grab; the saved enabled flags are restored by
                // ReleaseGripMasterBanish.
                ___m_aiActor.spriteAnimator.enabled = false;
                if (shadow != null) shadow.enabled = false;
                plugin.remoteGripMasterBanishes.Add(message.Attempt, pendingBanish);
                // Sent once here; TickGripMasterBanish resends every 0.25 s until the kind becomes
                // Applied or the entry is removed.
                plugin.SendWorldPacket(GripMasterBanishWire.Build(WireRevision, message), peer.handle);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Skips animator updates for any actor with a pending banish, so its current frame stays
        /// on screen.
        /// </summary>
        public static bool GripMasterAnimationUpdatePrefix(AIAnimator __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null)
                foreach (RemoteGripMasterBanish pending in plugin.remoteGripMasterBanishes.Values)
                    if (pending.Actor != null && pending.Actor.aiAnimator == __instance) return false;
            return true;
        }

        /// <summary>
        /// Reports Continue without running the behavior's update, so the frozen grab keeps control
        /// of the actor instead of ending.
        /// </summary>
        public static bool GripMasterPendingPrefix(GripMasterBehavior __instance, ref ContinuousBehaviorResult __result) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null)
                foreach (RemoteGripMasterBanish pending in plugin.remoteGripMasterBanishes.Values)
                    if (pending.Behavior == __instance) { __result = ContinuousBehaviorResult.Continue; return false; }
            return true;
        }

        /// <summary>
        /// Skips the controller's own update for the frozen actor.
        /// </summary>
        public static bool GripMasterControllerUpdatePrefix(GripMasterController __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null) foreach (RemoteGripMasterBanish pending in plugin.remoteGripMasterBanishes.Values)
                if (pending.Actor == __instance.aiActor) return false;
            return true;
        }

        /// <summary>
        /// The client path accepts only messages from the host (slot 0) addressed to its own slot.
        /// The host path accepts only replies whose sender matches the slot inside the message.
        /// </summary>
        private void HandleGripMasterBanish(GripMasterBanishEvent message, int senderSlot) {
            if (IsClient) {
                if (senderSlot != 0 || message.Slot != mySlot) return;
                OwnedGripMasterBanish owned = ownedGripMasterBanish;
                if (message.Kind == GripMasterBanishKind.Offer) {
                    // UDP duplicates are retried to the host only until an outcome exists; stale offers must never steal control.
                    if (owned != null && message.Attempt <= owned.Message.Attempt) {
                        // Only an exact duplicate gets its stored reply resent; an older attempt
                        // is ignored.
                        if (message.Attempt == owned.Message.Attempt && owned.Reply != null) SendWorldPacket(GripMasterBanishWire.Build(WireRevision, owned.Reply), manualPeer);
                        return;
                    }
                    PlayerController localPlayer = GameManager.Instance.PrimaryPlayer;
                    RoomHandler origin = localPlayer.CurrentRoom;
                    // For example, a grabbable player in the origin room whose ground center is
                    // 0.6 units from the hit point, with no unfinished banish, is accepted; at 1.2
                    // units, or after moving to another room, the offer is rejected.
                    bool accepted = (owned == null || owned.Finished) && NetworkRoomKey(origin.area.basePosition) == message.Origin &&
                        localPlayer.CanBeGrabbed && Vector2.Distance(localPlayer.specRigidbody.GetUnitCenter(ColliderType.Ground), new Vector2(message.HitX, message.HitY)) < 1f;
                    GripMasterBanishEvent reply = message.WithKind(accepted ? GripMasterBanishKind.Accepted : GripMasterBanishKind.Rejected);
                    // A newer offer that arrives while an accepted banish is still running gets
                    // Rejected without replacing the record, so the running banish keeps its
                    // attempt number.
                    if (owned == null || owned.Finished) {
                        float now = Time.unscaledTime;
                        ownedGripMasterBanish = new OwnedGripMasterBanish {
                            Message = message,
                            Reply = reply,
                            Player = localPlayer,
                            Origin = origin,
                            Input = localPlayer.CurrentInputState,
                            Finished = !accepted,
                            CapturedAt = now,
                            SentAt = now
                        };
                        // Input stays frozen until Closed, Cancel or the 8 s timeout restores the
                        // saved state.
                        if (accepted) localPlayer.CurrentInputState = PlayerInputState.NoInput;
                    }
                    SendWorldPacket(GripMasterBanishWire.Build(WireRevision, reply), manualPeer);
                    return;
                }
                // Commit, Closed and Cancel for any other attempt are stale and dropped.
                if (owned == null || message.Attempt != owned.Message.Attempt) return;
                if (message.Kind == GripMasterBanishKind.Commit) {
                    // A Commit after a rejection or close is ignored, and a repeated Commit once
                    // started never restarts the respawn.
                    if (owned.Finished && !owned.Started) return;
                    if (owned.Started) { if (owned.Reply != null) SendWorldPacket(GripMasterBanishWire.Build(WireRevision, owned.Reply), manualPeer); return; }
                    // If the destination key matches no local room, the banish is abandoned
                    // locally and input restored; the host keeps resending Commit until its own 12
                    // s timeout cancels it.
                    RoomHandler destination = GameManager.Instance.Dungeon.data.rooms.Find(room => NetworkRoomKey(room.area.basePosition) == message.Destination);
                    if (destination == null) { ReleaseOwnedGripMasterBanish(owned); ownedGripMasterBanish = null; return; }
                    owned.Message = message;
                    owned.Destination = destination;
                    owned.Started = true;
                    // Clearing Reply stops the tick's retransmission once the respawn begins.
                    owned.Reply = null;
                    // Camera state is saved before the respawn so ReleaseOwnedGripMasterBanish can
                    // put it back if a Cancel arrives mid-respawn.
                    owned.Camera = GameManager.Instance.MainCameraController;
                    owned.CameraManual = owned.Camera.ManualControl;
                    owned.CameraPosition = owned.Camera.OverridePosition;
                    GameStatsManager.Instance.RegisterStatChange(TrackedStats.ABYSS_ORB_TELEPORT_TRAPS, 1f);
                    // Started and Destination are set first because GripMasterRespawnPostfix only
                    // wraps the respawn coroutine for a started banish with this escape style.
                    owned.Player.RespawnInPreviousRoom(false, PlayerController.EscapeSealedRoomStyle.GRIPMASTER_BANISH, true, destination);
                    owned.Player.specRigidbody.Velocity = Vector2.zero;
                    owned.Player.knockbackDoer.TriggerTemporaryKnockbackInvulnerability(1f);
                    return;
                }
                // Cancel undoes everything through ReleaseOwnedGripMasterBanish; Closed only
                // returns input when the respawn never started, leaving a started respawn to run
                // on. Marking Finished keeps the record for duplicate matching while letting a
                // later offer replace it.
                if (message.Kind == GripMasterBanishKind.Closed || message.Kind == GripMasterBanishKind.Cancel) {
                    if (message.Kind == GripMasterBanishKind.Cancel) ReleaseOwnedGripMasterBanish(owned);
                    else if (!owned.Started) owned.Player.CurrentInputState = owned.Input;
                    owned.Reply = null;
                    owned.Finished = true;
                }
                return;
            }
            if (!hosting || senderSlot != message.Slot) return;
            RemoteGripMasterBanish pending;
            if (!remoteGripMasterBanishes.TryGetValue(message.Attempt, out pending)) {
                // A lost Closed packet must not leave a sealed controller waiting forever for its next retry.
                GripMasterBanishEvent closed;
                // The stored message may be Closed or Cancel; it is resent only when its attempt
                // matches, since just the latest one per slot is kept.
                if (closedGripMasterBanishes.TryGetValue(message.Slot, out closed) && closed.Attempt == message.Attempt) SendWorldPacket(GripMasterBanishWire.Build(WireRevision, closed), remotePlayers[senderSlot].handle);
                return;
            }
            if (pending.Message.Slot != senderSlot) return;
            // Rejected and Accepted count only while the entry is still an Offer; late or repeated
            // replies after the Commit are ignored.
            if (message.Kind == GripMasterBanishKind.Rejected && pending.Message.Kind == GripMasterBanishKind.Offer) {
                ReleaseGripMasterBanish(pending);
                remoteGripMasterBanishes.Remove(message.Attempt);
                GripMasterBanishEvent closed = pending.Message.WithKind(GripMasterBanishKind.Closed);
                closedGripMasterBanishes[closed.Slot] = closed;
                SendWorldPacket(GripMasterBanishWire.Build(WireRevision, closed), pending.Peer);
            } else if (message.Kind == GripMasterBanishKind.Accepted && pending.Message.Kind == GripMasterBanishKind.Offer) {
                // Example: the behavior asks for 2 rooms and the controller override is 0, so 2;
                // an override of 3 gives 3; a result of 0 or less is raised to 1.
                int rooms = pending.Behavior.RoomsToSendBackward;
                GripMasterController controller = pending.Actor == null ? null : pending.Actor.GetComponent<GripMasterController>();
                if (controller != null && controller.Grip_OverrideRoomsToSendBackward > 0) rooms = controller.Grip_OverrideRoomsToSendBackward;
                if (rooms < 1) rooms = 1;
                // route[0] is the origin; each step adds a random visited neighbour closer to the
                // entrance, not already on the route and not a procedural room with generated
                // cells. With rooms = 2 and the origin at distance 5, the route might go 5, 4, 3;
                // it stops early when no neighbour qualifies.
                List<RoomHandler> route = new List<RoomHandler> { pending.Origin };
                while (route.Count - 1 < rooms) {
                    RoomHandler current = route[route.Count - 1];
                    var previous = current.connectedRooms.FindAll(room => room.hasEverBeenVisited && room.distanceFromEntrance < current.distanceFromEntrance && !route.Contains(room) && (!room.area.IsProceduralRoom || room.area.proceduralCells == null));
                    if (previous.Count == 0) break;
                    route.Add(BraveUtility.RandomElement(previous));
                }
                // When no earlier room qualified, the game's own previous-room method picks the
                // destination, invoked on the host's primary player.
                RoomHandler destination = route.Count > 1 ? route[route.Count - 1] : (RoomHandler)GripMasterPreviousRoom.Invoke(GameManager.Instance.PrimaryPlayer, new object[] { pending.Origin });
                // The origin gets a conditional reset unless it is the entrance, rooms passed
                // through get unconditional resets, and the destination itself is not queued.
                if (pending.Origin != GameManager.Instance.Dungeon.data.Entrance) gripMasterRoomResets[pending.Origin] = false;
                for (int index = 1; index < route.Count - 1; index++) gripMasterRoomResets[route[index]] = true;
                GripMasterBanishEvent original = pending.Message;
                pending.Message = new GripMasterBanishEvent(GripMasterBanishKind.Commit, original.Slot, original.Attempt, original.Enemy,
                    original.Origin, NetworkRoomKey(destination.area.basePosition), original.HitX, original.HitY);
                // Negative infinity makes the next tick send the Commit at once instead of waiting
                // 0.25 s.
                pending.SentAt = float.NegativeInfinity;
                // The forced animation enumerator is stepped by hand in TickGripMasterBanish
                // rather than started as a coroutine, so its progress can be held until Applied
                // arrives.
                pending.Animation = (IEnumerator)GripMasterForceAnimation.Invoke(pending.Behavior, new object[1]);
            } else if (message.Kind == GripMasterBanishKind.Applied && pending.Message.Kind == GripMasterBanishKind.Commit) {
                // The behavior is marked sent back only once the client confirms; the Applied kind
                // stops retransmission and lets the animation run past its hold point.
                GripMasterSentBack.SetValue(pending.Behavior, true);
                pending.Message = pending.Message.WithKind(GripMasterBanishKind.Applied);
            }
        }

        /// <summary>
        /// Drives timeouts, retransmission, animation stepping and deferred room resets, all timed
        /// with unscaled time so a lowered time scale does not stretch them.
        /// </summary>
        private void TickGripMasterBanish() {
            if (!sessionStarted) return;
            if (IsClient) {
                OwnedGripMasterBanish owned = ownedGripMasterBanish;
                if (owned != null) {
                    // An accepted banish that has had no Commit within 8 s of the offer is
                    // abandoned, restoring input so the next offer starts fresh.
                    if (!owned.Started && !owned.Finished && Time.unscaledTime - owned.CapturedAt >= 8f) {
                        ReleaseOwnedGripMasterBanish(owned);
                        ownedGripMasterBanish = null;
                    } else if (owned.Reply != null && Time.unscaledTime - owned.SentAt >= 0.25f) {
                        SendWorldPacket(GripMasterBanishWire.Build(WireRevision, owned.Reply), manualPeer);
                        owned.SentAt = Time.unscaledTime;
                    }
                }
                return;
            }
            // Iterates a copy because entries are removed inside the loop.
            if (remoteGripMasterBanishes.Count > 0) foreach (RemoteGripMasterBanish pending in new List<RemoteGripMasterBanish>(remoteGripMasterBanishes.Values)) {
                float finalizeTimeout = 12f;
                // Cancels when the actor is destroyed, the peer has left, an Offer is 8 s old or a
                // Commit is 12 s old, both measured from the original hit; an Applied entry has no
                // timeout here.
                if (pending.Actor == null || !peers.ContainsKey(pending.Peer) || pending.Message.Kind == GripMasterBanishKind.Offer && Time.unscaledTime - pending.CapturedAt >= 8f || pending.Message.Kind == GripMasterBanishKind.Commit && Time.unscaledTime - pending.CapturedAt >= finalizeTimeout) {
                    SendWorldPacket(GripMasterBanishWire.Build(WireRevision, pending.Message.WithKind(GripMasterBanishKind.Cancel)), pending.Peer);
                    closedGripMasterBanishes[pending.Message.Slot] = pending.Message.WithKind(GripMasterBanishKind.Cancel);
                    ReleaseGripMasterBanish(pending);
                    remoteGripMasterBanishes.Remove(pending.Message.Attempt);
                } else if (pending.Animation != null) {
                    // The animation advances one tick at a time until 3.9 s of invariant time,
                    // then waits there until the client's Applied arrives or the commit timeout
                    // cancels it.
                    if (pending.Elapsed < 3.9f || pending.Message.Kind == GripMasterBanishKind.Applied) {
                        if (!pending.Animation.MoveNext()) {
                            // When the animation ends, Closed is recorded for its slot so a lost
                            // packet can be answered again, and the entry is removed.
                            GripMasterBanishEvent closed = pending.Message.WithKind(GripMasterBanishKind.Closed);
                            closedGripMasterBanishes[closed.Slot] = closed;
                            SendWorldPacket(GripMasterBanishWire.Build(WireRevision, closed), pending.Peer);
                            remoteGripMasterBanishes.Remove(closed.Attempt);
                        } else pending.Elapsed += GameManager.INVARIANT_DELTA_TIME;
                    }
                }
            }
            // Iterates a copy because ResetPredefinedRoomLikeDarkSouls goes through
            // GripMasterRoomResetPrefix, which can add or remove entries in this map.
            if (gripMasterRoomResets.Count > 0) foreach (KeyValuePair<RoomHandler, bool> reset in new List<KeyValuePair<RoomHandler, bool>>(gripMasterRoomResets)) {
                // Skips entries that an earlier reset in this pass already removed.
                if (!gripMasterRoomResets.ContainsKey(reset.Key)) continue;
                gripMasterRoomResets.Remove(reset.Key);
                // A conditional entry is dropped when the room is cleared, meaning it once had
                // enemies and none that count for room clear remain; unconditional entries always
                // reset.
                if (!reset.Value && !reset.Key.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear) && reset.Key.EverHadEnemies) continue;
                // These fields tell the prefix the call comes from here, so a still-occupied room
                // is deferred again and other rooms reset meanwhile are deferred as unconditional.
                resettingGripMasterRoom = reset.Key;
                unconditionalGripMasterRoomReset = reset.Value;
                // The finally clears the marker even if the reset throws, so later resets are not
                // misclassified as nested.
                try { reset.Key.ResetPredefinedRoomLikeDarkSouls(); }
                finally { resettingGripMasterRoom = null; }
            }
            // Retransmission runs after cancellations, so a cancelled entry sends no further Offer
            // or Commit.
            foreach (RemoteGripMasterBanish pending in remoteGripMasterBanishes.Values)
                if (pending.Message.Kind != GripMasterBanishKind.Applied && Time.unscaledTime - pending.SentAt >= 0.25f) {
                    SendWorldPacket(GripMasterBanishWire.Build(WireRevision, pending.Message), pending.Peer);
                    pending.SentAt = Time.unscaledTime;
                }
        }

        /// <summary>
        /// Host-side undo of the freeze: restores both animators and forces the behavior into
        /// Attack state with its miss animation, so the Grip Master carries on as if the grab
        /// missed. A destroyed actor is skipped.
        /// </summary>
        private void ReleaseGripMasterBanish(RemoteGripMasterBanish pending) {
            if (pending.Actor == null) return;
            pending.Actor.spriteAnimator.enabled = pending.SpriteEnabled;
            if (pending.Shadow != null) pending.Shadow.enabled = pending.ShadowEnabled;
            GripMasterState.SetValue(pending.Behavior, GripMasterBehavior.State.Attack);
            pending.Actor.aiAnimator.PlayUntilFinished(pending.Behavior.MissAnim, false, null, -1f, false);
        }

        /// <summary>
        /// Client-side undo. Input is always restored; the rest runs only for a started, unfinished
        /// respawn: it stops the wrapped coroutine, re-enables renderers under the "death" and
        /// "gripmaster" keys, restores the camera, unpauses and lifts the letterbox and fade.
        /// </summary>
        private void ReleaseOwnedGripMasterBanish(OwnedGripMasterBanish owned) {
            if (owned == null) return;
            if (owned.Player != null) owned.Player.CurrentInputState = owned.Input;
            if (!owned.Started || owned.Finished) return;
            if (owned.Player != null) {
                if (owned.Routine != null) owned.Player.StopCoroutine(owned.Routine);
                owned.Player.ToggleGunRenderers(true, "death");
                owned.Player.ToggleHandRenderers(true, "death");
                owned.Player.ToggleRenderer(true, "gripmaster");
            }
            if (owned.Camera != null) {
                owned.Camera.SetManualControl(owned.CameraManual, false);
                // The saved override position is only written back when the camera was under
                // manual control before.
                if (owned.CameraManual) owned.Camera.OverridePosition = owned.CameraPosition;
            }
            if (GameManager.HasInstance && GameManager.Instance != null) { GameManager.Instance.ForceUnpause(); GameManager.Instance.PreventPausing = false; }
            if (Pixelator.HasInstance && Pixelator.Instance != null) { Pixelator.Instance.LerpToLetterbox(0.5f, 0f); Pixelator.Instance.FadeToBlack(1f, true, 0f); }
        }

        /// <summary>
        /// __3 binds the method's fourth argument, the escape style. Only the local player's
        /// started banish with that style is wrapped, and the wrapper is stored in Routine so a
        /// Cancel can stop it.
        /// </summary>
        public static void GripMasterRespawnPostfix(PlayerController __instance, PlayerController.EscapeSealedRoomStyle __3, ref IEnumerator __result) {
            EtgMultiplayerPlugin plugin = Instance;
            OwnedGripMasterBanish owned = plugin == null ? null : plugin.ownedGripMasterBanish;
            if (owned != null && owned.Started && owned.Player == __instance && __3 == PlayerController.EscapeSealedRoomStyle.GRIPMASTER_BANISH) __result = owned.Routine = plugin.ObserveGripMasterRespawn(owned, __result);
        }

        /// <summary>
        /// Each call to the CurrentGameType getter inside the coroutine becomes a static call; the
        /// GameManager reference already on the stack becomes its argument, so the stack stays
        /// balanced. The opcode is set to Call because the replacement is static, whatever opcode
        /// the getter call used.
        /// </summary>
        public static IEnumerable<CodeInstruction> GripMasterRespawnTranspiler(IEnumerable<CodeInstruction> instructions) {
            MethodInfo native = AccessTools.PropertyGetter(typeof(GameManager), "CurrentGameType");
            MethodInfo owned = typeof(EtgMultiplayerPlugin).GetMethod("GripMasterRespawnGameType");
            foreach (CodeInstruction instruction in instructions) {
                if (Equals(instruction.operand, native)) {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = owned;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// While a banish respawn is advancing, the coroutine sees single-player and takes that
        /// branch; otherwise the real game type is returned.
        /// </summary>
        public static GameManager.GameType GripMasterRespawnGameType(GameManager manager) {
            return Instance != null && Instance.advancingGripMasterRespawn != null ? GameManager.GameType.SINGLE_PLAYER : manager.CurrentGameType;
        }

        /// <summary>
        /// A room counts as occupied if the escape check says so, the living local player is in it,
        /// any remote player resolves to it or a pending banish started there. With
        /// includeDependencies, any reset dependency other than the room itself is checked the same
        /// way, recursively.
        /// </summary>
        internal bool IsRoomOccupiedForReset(RoomHandler room, bool includeDependencies) {
            if (room == null) return false;
            if (EscapeRoomOccupied(room, includeDependencies)) return true;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager != null && manager.PrimaryPlayer != null && manager.PrimaryPlayer.CurrentRoom == room && IsLivingLocalRoomOccupant(manager.PrimaryPlayer)) return true;
            foreach (Peer peer in remotePlayers.Values) if (ResolveRemoteRoom(peer) == room) return true;
            foreach (RemoteGripMasterBanish pending in remoteGripMasterBanishes.Values) if (pending.Origin == room) return true;
            if (includeDependencies && room.DarkSoulsRoomResetDependencies != null)
                for (int index = 0; index < room.DarkSoulsRoomResetDependencies.Count; index++) {
                    RoomHandler dependency = room.DarkSoulsRoomResetDependencies[index];
                    if (dependency != null && dependency != room && IsRoomOccupiedForReset(dependency, true)) return true;
                }
            return false;
        }

        /// <summary>
        /// The unconditional flag only ever upgrades: an existing true with a new false stays true,
        /// while an existing false with a new true becomes true.
        /// </summary>
        internal void DeferGripMasterRoomReset(RoomHandler room, bool unconditional) {
            if (room == null) return;
            bool existingUnconditional;
            if (gripMasterRoomResets.TryGetValue(room, out existingUnconditional) && existingUnconditional) return;
            gripMasterRoomResets[room] = unconditional;
        }

        /// <summary>
        /// On the client, resets run unless a banish respawn is advancing. On the host, a running
        /// gun-soul reset always passes, unoccupied rooms reset now and lose any deferred entry,
        /// and occupied rooms are deferred and the original skipped.
        /// </summary>
        public static bool GripMasterRoomResetPrefix(RoomHandler __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return true;
            if (plugin.IsClient) return plugin.advancingGripMasterRespawn == null;
            if (plugin.gunSoulReset != null && plugin.gunSoulReset.running) return true;
            bool occupied = plugin.IsRoomOccupiedForReset(__instance, true);
            if (!occupied) { plugin.gripMasterRoomResets.Remove(__instance); return true; }
            // Example: while the tick resets room A, a reset of another occupied room B is
            // deferred as unconditional because B is not A; A itself, still occupied, keeps A's
            // own flag. Outside the tick the marker is null, so deferral is conditional.
            bool unconditional = plugin.resettingGripMasterRoom != null && (__instance != plugin.resettingGripMasterRoom || plugin.unconditionalGripMasterRoomReset);
            plugin.DeferGripMasterRoomReset(__instance, unconditional);
            return false;
        }

        /// <summary>
        /// __runOriginal is false when the prefix deferred the reset. After a real host reset, the
        /// room leaves the admitted combat set, its remote entry door is unsealed and its state is
        /// published to clients.
        /// </summary>
        public static void GripMasterRoomResetPostfix(RoomHandler __instance, bool __runOriginal) {
            EtgMultiplayerPlugin plugin = Instance;
            if (!__runOriginal || plugin == null || !plugin.hosting || plugin.IsClient || !plugin.sessionStarted || __instance == null) return;
            plugin.admittedCombatRooms.Remove(__instance);
            plugin.SetRemoteEntryDoorSealed(__instance, false);
            plugin.PublishNetworkRoom(__instance);
        }

        /// <summary>
        /// During a banish respawn, DieInAir runs only for projectiles in the origin or destination
        /// room; any projectile elsewhere returns false and survives, so the respawn's clearing
        /// stays confined to the two rooms involved.
        /// </summary>
        public static bool GripMasterProjectileClearPrefix(Projectile __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.advancingGripMasterRespawn == null) return true;
            RoomHandler room = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(__instance.transform.position.XY().ToIntVector2(VectorConversions.Round));
            return room == plugin.advancingGripMasterRespawn.Origin || room == plugin.advancingGripMasterRespawn.Destination;
        }
    }
}
