/*
 * Keeps the Resourceful Rat boss rooms, the mouse traps and the rat maze in step between host and
 * clients. On the host, game hooks set bits in a shared flag byte, and each change advances a
 * sequence counter. TickRatBossRooms republishes the state about once a second and
 * ReplayRatBossRoomStateTo sends it to a single peer. On a client, HandleRatBossRoomPacket only
 * stores newer flags and queues traps; the per-frame tick then applies the flags, retries pending
 * traps and holds the mech-room camera. While the host is downed, the host tick can also fire a
 * boss room's pitfall when a living remote player reaches its target room. The maze hooks let the
 * host run the native maze and publish its progress, while clients skip the native update;
 * ClearRatBossRooms returns all of this to empty.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;
using Dungeonator;
using Object = UnityEngine.Object;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static hook that receives the Harmony-style __instance argument. It sets bit 4 (mech
        /// room destroyed) in the host state, and does nothing while no plugin Instance exists.
        /// </summary>
        public static void HostMechRoomDestroyedPostfix(MetalGearRatRoomController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null)
            {
                plugin.SetHostRatBossRoomFlag(4, true, __instance);
            }
        }

        /// <summary>
        /// __0 is the hooked method's first argument, and it is copied straight into bit 8. A
        /// client holds its zoomed mech-room camera only while that bit is set (see
        /// ShouldHoldClientMechCamera).
        /// </summary>
        public static void HostMechModifyCameraPostfix(MetalGearRatIntroDoer __instance, bool __0)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null)
            {
                plugin.SetHostRatBossRoomFlag(8, __0, __instance);
            }
        }

        private void PublishRatBossRoomState()
        {
            // A sequence of 0 means nothing has been recorded yet, so an empty state is never
            // sent.
            if (IsClient || !hosting || !sessionStarted || ratBossRoomSequence == 0) return;
            byte[] packet = RatBossRoomWire.WriteState(ratBossRoomKey, ratBossRoomSequence, ratBossRoomFlags, Magic, WireRevision);
            BroadcastWorldPacket(packet);
            // Publishing resets the countdown that TickRatBossRooms decrements, so the next
            // periodic resend comes one second after this send.
            ratBossRoomPublishTimer = 1f;
        }

        /// <summary>
        /// Brings one peer up to date: first the current flag state, then each host mouse trap that
        /// is still armed.
        /// </summary>
        private void ReplayRatBossRoomStateTo(PeerHandle target)
        {
            if (IsClient || !hosting || !sessionStarted) return;
            if (ratBossRoomSequence != 0)
            {
                byte[] packet = RatBossRoomWire.WriteState(ratBossRoomKey, ratBossRoomSequence, ratBossRoomFlags, Magic, WireRevision);
                SendWorldPacket(packet, target);
            }

            for (int i = 0; i < hostRatMouseTraps.Count; i++)
            {
                // hostRatMouseTraps and hostRatMouseTrapInstances are filled in pairs, so index i
                // refers to the same trap in both lists; a missing instance counts as null.
                BasicTrapController trap = i < hostRatMouseTrapInstances.Count ? hostRatMouseTrapInstances[i] : null;
                // Traps that are gone, inactive, or no longer in the Ready state are skipped, so a
                // late joiner does not spawn traps that have already fired.
                if (trap == null ||
                    trap.gameObject == null ||
                    !trap.gameObject.activeInHierarchy ||
                    trap.m_state != BasicTrapController.State.Ready)
                {
                    continue;
                }
                RatBossRoomFrame frame = hostRatMouseTraps[i];
                SendWorldPacket(RatBossRoomWire.WriteMouseTrap(
                        frame.RoomKey,
                        frame.Sequence,
                        frame.FlagsOrVariant,
                        frame.X,
                        frame.Y,
                        Magic,
                        WireRevision),
                    target);
            }
        }

        /// <summary>
        /// Host hook on a trap's Awake. It records and broadcasts only traps that are created on
        /// the rat scene after dungeon generation has finished.
        /// </summary>
        public static void HostRatMouseTrapAwakePostfix(BasicTrapController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || plugin.IsClient ||
                !plugin.hosting || plugin.applicationQuitting ||
                Dungeon.IsGenerating || __instance == null ||
                __instance.gameObject == null) return;
            var currentFloorDescriptor =
                plugin.currentFloorDescriptor;
            if (currentFloorDescriptor == null ||
                currentFloorDescriptor.scene != ResourcefulRatScene) return;
            // At most 64 traps are recorded, which bounds both lists and the replay traffic.
            if (plugin.hostRatMouseTraps.Count >= 64) return;

            ResourcefulRatController controller =
                FindRatSceneController(ref plugin.hostRatControllerCache,
                    ref plugin.hostRatControllerLookupAt);
            if (controller == null || controller.MouseTraps == null) return;
            // Match the spawned trap against the rat's own mouse-trap prefabs by name.
            string instanceName = __instance.gameObject.name;
            int mouseTrapIndex = -1;
            // Only the first three prefabs are checked. Unity names clones after their prefab with
            // a suffix such as "(Clone)", so a prefix match works. The matching index becomes the
            // variant byte that clients use to pick the same prefab.
            int count = Math.Min(controller.MouseTraps.Length, 3);
            for (int index = 0; index < count; index++)
            {
                GameObject candidate = controller.MouseTraps[index];
                if (candidate != null &&
                    instanceName.StartsWith(candidate.name,
                        StringComparison.Ordinal))
                {
                    mouseTrapIndex = index;
                    break;
                }
            }
            if (mouseTrapIndex < 0) return;

            // The room key is taken from the first trap's room when no key has been set yet. It
            // stays 0 if the trap's position has no room.
            if (plugin.ratBossRoomKey == 0)
            {
                RoomHandler absoluteRoom =
                    __instance.transform.position.GetAbsoluteRoom();
                if (absoluteRoom != null && absoluteRoom.area != null)
                    plugin.ratBossRoomKey =
                        NetworkRoomKey(absoluteRoom.area.basePosition);
            }
            // Traps share the sequence counter with the flag state, so every trap gets a distinct
            // sequence that clients use as a dedupe key. When the increment wraps to 0 it is
            // bumped to 1, because 0 means "nothing published".
            if (++plugin.ratBossRoomSequence == 0) plugin.ratBossRoomSequence++;

            Vector3 position = __instance.transform.position;
            // Operation 7 marks a mouse-trap frame; HandleRatBossRoomPacket also accepts 5, which
            // is the flag state.
            var frame = new RatBossRoomFrame
            {
                RoomKey = plugin.ratBossRoomKey,
                Sequence = plugin.ratBossRoomSequence,
                Operation = 7,
                FlagsOrVariant = (byte)mouseTrapIndex,
                X = position.x,
                Y = position.y
            };
            plugin.hostRatMouseTraps.Add(frame);
            plugin.hostRatMouseTrapInstances.Add(__instance);
            plugin.BroadcastWorldPacket(RatBossRoomWire.WriteMouseTrap(
                frame.RoomKey,
                frame.Sequence,
                frame.FlagsOrVariant,
                frame.X,
                frame.Y,
                Magic,
                WireRevision));
        }

        /// <summary>
        /// Returns false when the trap cannot be spawned yet, so the caller queues or keeps it. It
        /// returns true once Instantiate has been called.
        /// </summary>
        private bool TrySpawnClientRatMouseTrap(RatBossRoomFrame frame)
        {
            // While no controller is cached, the scene search runs at most once every 0.5 seconds.
            if (clientRatControllerCache == null)
            {
                float now = Time.unscaledTime;
                if (now < clientRatControllerLookupAt) return false;
                clientRatControllerLookupAt = now + 0.5f;
                clientRatControllerCache = FindObjectOfType<ResourcefulRatController>();
                // Fall back to the boss prefab from the enemy database.
                if (clientRatControllerCache == null)
                {
                    AIActor ratActor =
                        EnemyDatabase.GetOrLoadByGuid(ResourcefulRatBossGuid);
                    if (ratActor != null)
                        clientRatControllerCache =
                            ratActor.GetComponent<ResourcefulRatController>();
                }
            }
            ResourcefulRatController controller = clientRatControllerCache;
            // The variant byte comes from the network, so it is bounds-checked against the prefab
            // array before it is used as an index.
            if (controller == null || controller.MouseTraps == null ||
                frame.FlagsOrVariant >= controller.MouseTraps.Length) return false;

            GameObject prefab = controller.MouseTraps[frame.FlagsOrVariant];
            if (prefab == null) return false;
            GameObject hazard = UnityEngine.Object.Instantiate(prefab,
                new Vector3(frame.X, frame.Y, 0f), Quaternion.identity);
            // A null result still returns true, so the frame is dropped rather than retried.
            if (hazard == null) return true;
            SpeculativeRigidbody body = hazard.GetComponent<SpeculativeRigidbody>();
            if (body != null)
            {
                body.Initialize();
            }
            // Spawned objects are tracked so that ClearRatBossRooms can destroy them.
            clientRatMouseTraps.Add(hazard);
            return true;
        }

        /// <summary>
        /// Client-only entry point for rat boss room packets. State frames only update the stored
        /// flags and sequence; ApplyClientRatBossRoomState turns them into scene changes on a later
        /// tick.
        /// </summary>
        private void HandleRatBossRoomPacket(byte[] packet)
        {
            RatBossRoomFrame frame;
            if (!IsClient || !sessionStarted ||
                !RatBossRoomWire.TryRead(packet, Magic, WireRevision, out frame)) return;
            if (frame.Operation == 5)
            {
                // Wrap-aware ordering: the unsigned difference is read as an int, and anything not
                // ahead is dropped. For example, if the stored sequence is 0xFFFFFFFF and a frame
                // arrives with 1, the difference is 2, so the frame is accepted. A repeat of the
                // stored sequence gives 0 and is ignored.
                if (clientRatBossRoomReceivedSequence != 0 &&
                    unchecked((int)(frame.Sequence - clientRatBossRoomReceivedSequence)) <= 0)
                    return;
                clientRatBossRoomReceivedSequence = frame.Sequence;
                clientRatBossRoomFlags = frame.FlagsOrVariant;
                return;
            }
            if (frame.Operation != 7) return;
            // Cap the dedupe set so packets cannot grow it without bound.
            if (clientRatMouseTrapSequences.Count >= 64 ||
                !clientRatMouseTrapSequences.Add(frame.Sequence)) return;
            // The pending entry starts with ExpiresAt at 0; RetryClientRatMouseTraps starts its
            // expiry clock on its first pass.
            if (!EnvironmentSceneReady() || !TrySpawnClientRatMouseTrap(frame))
                clientPendingRatMouseTraps.Add(
                    new PendingRatMouseTrap { Frame = frame });
        }

        /// <summary>
        /// Does nothing when the controller, the animator or the "rat_grate" clip is missing.
        /// </summary>
        private static void PlayClientRatGrate(
            ResourcefulRatBossRoomController controller)
        {
            if (controller == null || controller.grateAnimator == null) return;
            // Never restart the grate animation once it is already playing.
            if (controller.grateAnimator.CurrentClip != null &&
                controller.grateAnimator.CurrentClip.name == "rat_grate") return;
            tk2dSpriteAnimationClip clip = controller.grateAnimator.GetClipByName("rat_grate");
            if (clip != null) controller.grateAnimator.Play(clip);
        }

        /// <summary>
        /// Applies flag bits 1 (grate open), 2 (pitfalls) and 4 (mech destroyed). Each effect has
        /// an applied bool, so it runs once per change instead of every tick. The grate and the
        /// pitfalls are reversed when their bit clears; the mech destruction is not. The applied
        /// sequence moves forward only when every room it needs was found. Otherwise the whole
        /// method runs again next tick, and the bools stop finished steps from repeating.
        /// </summary>
        private void ApplyClientRatBossRoomState()
        {
            if (clientRatBossRoomReceivedSequence == 0 ||
                clientRatBossRoomAppliedSequence == clientRatBossRoomReceivedSequence) return;
            ResolveClientRatBossRooms();
            bool grate = (clientRatBossRoomFlags & 1) != 0;
            bool pitfall = (clientRatBossRoomFlags & 2) != 0;
            bool mech = (clientRatBossRoomFlags & 4) != 0;
            bool satisfied = true;
            // The applied bools are part of this test so that a bit which has just cleared still
            // reaches the reset branches below.
            if (grate || pitfall || clientRatGrateOpenedApplied || clientRatPitfallsApplied)
            {
                if (clientRatRoomController == null) satisfied = false;
                else
                {
                    EnsureClientRatBossRoomLinks(clientRatRoomController);
                    // Example: for flags 2 with the mech room not yet resolved, the pitfalls are
                    // enabled once, but the state stays unsatisfied and is revisited each tick
                    // until the mech room appears.
                    if (pitfall && clientMechRoom == null) satisfied = false;
                    if (grate && !clientRatGrateOpenedApplied)
                    {
                        PlayClientRatGrate(clientRatRoomController);
                        clientRatGrateOpenedApplied = true;
                    }
                    else if (!grate && clientRatGrateOpenedApplied)
                    {
                        if (clientRatRoomController.grateAnimator != null)
                            clientRatRoomController.grateAnimator.StopAndResetFrameToDefault();
                        clientRatGrateOpenedApplied = false;
                    }
                    if (pitfall && !clientRatPitfallsApplied)
                    {
                        clientRatRoomController.EnablePitfalls(true);
                        clientRatPitfallsApplied = true;
                    }
                    else if (!pitfall && clientRatPitfallsApplied)
                    {
                        clientRatRoomController.EnablePitfalls(false);
                        clientRatPitfallsApplied = false;
                    }
                }
            }
            if (mech)
            {
                if (clientMechRoomController == null) satisfied = false;
                else
                {
                    // A missing reward room keeps the state unsatisfied, but the destroyed-room
                    // transform below still runs.
                    if (clientRewardRoom == null) satisfied = false;
                    // Link the mech room's pitfall to the reward room if it has none.
                    if (clientMechRoom != null && clientRewardRoom != null &&
                        clientMechRoom.TargetPitfallRoom == null)
                    {
                        clientMechRoom.TargetPitfallRoom = clientRewardRoom;
                        clientMechRoom.ForcePitfallForFliers = true;
                    }
                    if (!clientMechDestroyedApplied)
                    {
                        clientMechRoomController.TransformToDestroyedRoom();
                        // The transform can leave the room's pitfalls enabled, so they are
                        // switched off again while IsParallelPunchoutPitfallHeld reports true.
                        if (IsParallelPunchoutPitfallHeld())
                            clientMechRoomController.EnablePitfalls(false);
                        clientMechDestroyedApplied = true;
                    }
                }
            }
            // Recording the applied sequence stops the early return above from re-running this
            // work until a newer frame arrives.
            if (satisfied) clientRatBossRoomAppliedSequence = clientRatBossRoomReceivedSequence;
        }

        /// <summary>
        /// The camera is held only on a client that is inside the mech room while bit 8 is set. It
        /// is not held when another system owns the camera or when a player or camera is missing.
        /// </summary>
        private bool ShouldHoldClientMechCamera()
        {
            if (!IsClient || !sessionStarted || applicationQuitting ||
                !EnvironmentSceneReady() ||
                (clientRatBossRoomFlags & 8) == 0)
                return false;
            // Boss intros, Parallel Punchout and minigames keep their own camera.
            if (clientBossIntro || minigameAuthority.IsActive ||
                IsParallelPunchoutActive()) return false;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.PrimaryPlayer == null ||
                manager.MainCameraController == null) return false;
            ResolveClientRatBossRooms();
            return clientMechRoom != null &&
                manager.PrimaryPlayer.CurrentRoom == clientMechRoom;
        }

        /// <summary>
        /// On entering the hold, this sets a 0.66 zoom, the room lock, and global projectile and
        /// beam heights of 4, all once. While the hold continues, it puts the zoom and the lock
        /// back if something else changed them. When the hold ends, it releases them.
        /// </summary>
        private void UpdateClientMechCamera()
        {
            bool held = ShouldHoldClientMechCamera();
            if (held)
            {
                CameraController camera = GameManager.Instance.MainCameraController;
                if (!clientMechCameraApplied)
                {
                    clientMechCameraApplied = true;
                    camera.SetZoomScaleImmediate(0.66f);
                    camera.LockToRoom = true;
                    Projectile.SetGlobalProjectileDepth(4f);
                    BasicBeamController.SetGlobalBeamHeight(4f);
                }
                else
                {
                    // Reassert the zoom and room lock while the hold lasts.
                    if (camera.OverrideZoomScale != 0.66f)
                        camera.SetZoomScaleImmediate(0.66f);
                    if (!camera.LockToRoom) camera.LockToRoom = true;
                }
                return;
            }
            if (clientMechCameraApplied)
            {
                ReleaseClientMechCamera();
            }
        }

        /// <summary>
        /// The applied flag is cleared first, so repeated calls and calls during quit do nothing
        /// more.
        /// </summary>
        private void ReleaseClientMechCamera()
        {
            if (!clientMechCameraApplied) return;
            clientMechCameraApplied = false;
            if (applicationQuitting) return;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            // Zoom and room lock are restored only when no level load, boss intro, minigame or
            // Parallel Punchout owns the camera. The projectile and beam resets below run in any
            // case.
            if (manager != null && !manager.IsLoadingLevel &&
                manager.MainCameraController != null &&
                !clientBossIntro && !minigameAuthority.IsActive &&
                !IsParallelPunchoutActive())
            {
                manager.MainCameraController.SetZoomScaleImmediate(1f);
                manager.MainCameraController.LockToRoom = false;
            }
            Projectile.ResetGlobalProjectileDepth();
            BasicBeamController.ResetGlobalBeamHeight();
        }

        /// <summary>
        /// Per-frame driver. A client applies state, retries traps and updates the camera. A host
        /// runs the downed-host pitfall checks and then the periodic resend.
        /// </summary>
        private void TickRatBossRooms(float dt)
        {
            if (!sessionStarted || !EnvironmentSceneReady()) return;
            if (IsClient)
            {
                ApplyClientRatBossRoomState();
                RetryClientRatMouseTraps(Time.unscaledTime);
                UpdateClientMechCamera();
                return;
            }
            if (!hosting) return;
            CheckHostRatPhaseTwoRemotePitfall();
            // Resend the state periodically so lost packets recover.
            if (ratBossRoomSequence == 0 || ratBossRoomFlags == 0) return;
            // For example, at dt 0.016 a publish that resets the timer to 1 gives a resend about
            // every 63 frames, but only while the flags are nonzero.
            ratBossRoomPublishTimer -= dt;
            if (ratBossRoomPublishTimer <= 0f) PublishRatBossRoomState();
        }

        /// <summary>
        /// Pending traps are retried at most every 0.5 seconds. The loop runs backwards so that
        /// RemoveAt does not skip entries.
        /// </summary>
        private void RetryClientRatMouseTraps(float now)
        {
            if (clientPendingRatMouseTraps.Count == 0 || now < clientMouseTrapRetryAt) return;
            clientMouseTrapRetryAt = now + 0.5f;
            for (int index = clientPendingRatMouseTraps.Count - 1; index >= 0; index--)
            {
                PendingRatMouseTrap pending = clientPendingRatMouseTraps[index];
                if (pending.ExpiresAt == 0f)
                {
                    // The 20-second lifetime counts from the first retry pass, not from receipt.
                    // The updated entry is stored back into the list so that the expiry survives
                    // between passes.
                    pending.ExpiresAt = now + 20f;
                    clientPendingRatMouseTraps[index] = pending;
                }
                if (now >= pending.ExpiresAt)
                {
                    // Removing the sequence from the dedupe set lets a later resend of the same
                    // trap, such as a replay, be accepted again.
                    clientRatMouseTrapSequences.Remove(pending.Frame.Sequence);
                    clientPendingRatMouseTraps.RemoveAt(index);
                }
                else if (TrySpawnClientRatMouseTrap(pending.Frame))
                    clientPendingRatMouseTraps.RemoveAt(index);
            }
        }

        /// <summary>
        /// Returns true only when it performs the transition. The triggered flag latches, so each
        /// caller fires at most once until ClearRatBossRooms. It also latches without firing when
        /// the local player is already in the target room.
        /// </summary>
        private bool TryTriggerRemotePitfallTarget(RoomHandler srcRoom, Component controller, MethodInfo pitfallMethod, ref bool triggered, string tag)
        {
            if (triggered || srcRoom == null || srcRoom.TargetPitfallRoom == null || controller == null) return false;
            if (!GameManager.HasInstance || GameManager.Instance.Dungeon == null || GameManager.Instance.Dungeon.data == null) return false;
            RoomHandler target = srcRoom.TargetPitfallRoom;
            PlayerController localPlayer = GameManager.Instance.PrimaryPlayer;
            if (localPlayer != null && localPlayer.CurrentRoom == target) { triggered = true; return false; }
            bool remoteInside = false;
            foreach (KeyValuePair<int, Peer> kvp in remotePlayers)
            {
                Peer peer = kvp.Value;
                // A remote peer counts only if it has a position, is on the host's current floor,
                // and is not down in co-op.
                if (peer == null || !peer.hasPos || peer.floor != hostFloorCounter || IsCoopDown(kvp.Key)) continue;
                RoomHandler room = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(((Vector2)peer.netPos).ToIntVector2(VectorConversions.Round));
                if (ReferenceEquals(room, target)) { remoteInside = true; break; }
            }
            if (!remoteInside) return false;
            triggered = true;
            LogBoth(tag + ": living client entered TargetPitfallRoom while host downed; triggering host pitfall transition.");
            // The local player is warped to the center of the target room before the controller's
            // pitfall method is invoked by reflection with no arguments. An invoke failure is
            // logged, not thrown.
            if (localPlayer != null && target.area != null) localPlayer.WarpToPoint(target.area.UnitCenter, false, false);
            if (pitfallMethod != null)
            {
                try { pitfallMethod.Invoke(controller, null); }
                catch (Exception ex) { LogBoth(tag + " invoke error: " + ex.Message); }
            }
            return true;
        }

        /// <summary>
        /// True when any enemy that carries a GunonIntroDoer is still present and alive.
        /// </summary>
        private static bool HasLivingGunonInDungeon()
        {
            List<AIActor> enemies = StaticReferenceManager.AllEnemies;
            if (enemies == null) return false;
            for (int index = 0; index < enemies.Count; index++)
            {
                AIActor actor = enemies[index];
                if (actor != null && actor.GetComponent<GunonIntroDoer>() != null && !actor.IsGone &&
                    actor.healthHaver != null && actor.healthHaver.IsAlive) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the cached component if there is one. Otherwise it searches the scene at most
        /// once every 0.5 seconds, and clears the retry time once the component has been found.
        /// </summary>
        private static T FindRatSceneController<T>(ref T controller, ref float retryAt) where T : Component
        {
            if (controller != null) return controller;
            float now = Time.unscaledTime;
            if (now < retryAt) return null;
            controller = FindObjectOfType<T>();
            retryAt = controller == null ? now + 0.5f : 0f;
            return controller;
        }

        /// <summary>
        /// The cached array is kept while it still holds a GUNON_BOSS room. Otherwise the scene is
        /// searched again, no more than every 0.5 seconds.
        /// </summary>
        private BulletPastRoomController[] FindHostBulletRoomCandidates()
        {
            if (hostBulletRoomCandidates != null)
            {
                foreach (BulletPastRoomController candidate in hostBulletRoomCandidates)
                    if (candidate != null && candidate.RoomIdentifier ==
                        global::BulletPastRoomController.BulletRoomCategory.GUNON_BOSS)
                        return hostBulletRoomCandidates;
            }
            float now = Time.unscaledTime;
            if (now < hostBulletRoomLookupAt) return hostBulletRoomCandidates;
            hostBulletRoomLookupAt = now + 0.5f;
            hostBulletRoomCandidates = FindObjectsOfType<BulletPastRoomController>();
            return hostBulletRoomCandidates;
        }

        /// <summary>
        /// Runs only while the host is downed. There are three independent checks, each latched by
        /// its own flag: rat phase two (flag bit 2, source room read through a reflected field),
        /// the mech reward (bit 4, source room taken from the controller's floored position), and
        /// Gunon (any living Gunon, with every GUNON_BOSS room tried until one fires).
        /// </summary>
        private void CheckHostRatPhaseTwoRemotePitfall()
        {
            if (!localDowned || !GameManager.HasInstance || GameManager.Instance.Dungeon == null ||
                GameManager.Instance.Dungeon.data == null) return;

            if (!hostRatPhaseTwoRemoteTriggered && (ratBossRoomFlags & 2) != 0)
            {
                ResourcefulRatBossRoomController controller = FindRatSceneController(ref hostRatRoomController, ref hostRatRoomLookupAt);
                RoomHandler source = controller != null && RatBossRoomField != null
                    ? RatBossRoomField.GetValue(controller) as RoomHandler : null;
                TryTriggerRemotePitfallTarget(source, controller, RatBossRoomPitfallMethod, ref hostRatPhaseTwoRemoteTriggered, "RAT-PHASE2-REMOTE-TRIGGER");
            }

            if (!hostRatRewardRemoteTriggered && (ratBossRoomFlags & 4) != 0)
            {
                MetalGearRatRoomController controller = FindRatSceneController(ref hostMechRoomController, ref hostMechRoomLookupAt);
                RoomHandler source = controller != null ? GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(controller.transform.position.IntXY(VectorConversions.Floor)) : null;
                TryTriggerRemotePitfallTarget(source, controller, MechRoomRewardPitfallMethod, ref hostRatRewardRemoteTriggered, "RAT-REWARD-REMOTE-TRIGGER");
            }

            if (!hostBulletGunonRemoteTriggered && HasLivingGunonInDungeon())
            {
                BulletPastRoomController[] controllers = FindHostBulletRoomCandidates();
                for (int index = 0; index < controllers.Length; index++)
                {
                    BulletPastRoomController controller = controllers[index];
                    if (controller == null || controller.RoomIdentifier !=
                        global::BulletPastRoomController.BulletRoomCategory.GUNON_BOSS) continue;
                    RoomHandler source = GameManager.Instance.Dungeon.data.GetAbsoluteRoomFromPosition(controller.transform.position.IntXY(VectorConversions.Floor));
                    if (TryTriggerRemotePitfallTarget(source, controller, BulletPastGunonPitfallMethod, ref hostBulletGunonRemoteTriggered, "BULLET-PAST-GUNON-REMOTE-TRIGGER"))
                        break;
                }
            }
        }

        /// <summary>
        /// Clears all host and client rat room state. The lookup timers return to 0, so the next
        /// lookup runs at once. Client-spawned trap objects are destroyed before their list is
        /// cleared.
        /// </summary>
        private void ClearRatBossRooms()
        {
            hostRatPhaseTwoRemoteTriggered = false;
            hostRatRewardRemoteTriggered = false;
            hostBulletGunonRemoteTriggered = false;
            // Called while clientMechCameraApplied still holds its value, so an active hold
            // restores the camera instead of being silently dropped.
            ReleaseClientMechCamera();
            ratBossRoomKey = 0;
            ratBossRoomFlags = 0;
            ratBossRoomSequence = 0;
            ratBossRoomPublishTimer = 0f;
            clientRatBossRoomFlags = 0;
            clientRatBossRoomReceivedSequence = 0;
            clientRatBossRoomAppliedSequence = 0;
            clientRatGrateOpenedApplied = false;
            clientRatPitfallsApplied = false;
            clientMechDestroyedApplied = false;
            clientRatRoomController = null;
            clientRatRoom = null;
            clientMechRoomController = null;
            clientMechRoom = null;
            clientRewardRoomController = null;
            clientRewardRoom = null;
            hostRatRoomController = null;
            hostMechRoomController = null;
            hostBulletRoomCandidates = null;
            clientRatRoomLookupAt = hostRatRoomLookupAt = hostMechRoomLookupAt = hostBulletRoomLookupAt = 0f;
            hostRatControllerCache = null;
            hostRatControllerLookupAt = clientRatControllerLookupAt =
                clientMouseTrapRetryAt = 0f;
            hostRatMouseTraps.Clear();
            hostRatMouseTrapInstances.Clear();
            clientRatControllerCache = null;
            clientRatMouseTrapSequences.Clear();
            clientPendingRatMouseTraps.Clear();
            int index;
            for (index = 0; index < clientRatMouseTraps.Count; index++)
                if (clientRatMouseTraps[index] != null)
                    UnityEngine.Object.Destroy(clientRatMouseTraps[index]);
            clientRatMouseTraps.Clear();
        }

        /// <summary>
        /// Linear search that returns the first room whose area base position gives the requested
        /// network key, or null if none does.
        /// </summary>
        private static RoomHandler FindRoomByKey(List<RoomHandler> rooms, int roomKey)
        {
            if (rooms == null) return null;
            for (int index = 0; index < rooms.Count; index++)
            {
                RoomHandler room = rooms[index];
                if (room != null && NetworkRoomKey(room.area.basePosition) == roomKey) return room;
            }
            return null;
        }

        private bool RatMazeFloor
        {
            get
            {
                return sessionStarted && currentFloorDescriptor != null &&
                    currentFloorDescriptor.scene == ResourcefulRatScene;
            }
        }

        /// <summary>
        /// True for a host and for other floors. On the rat floor, a client counts as ready only
        /// once the latest received maze frame has been applied.
        /// </summary>
        private bool RatMazeBaselineReady
        {
            get
            {
                return !IsClient || !RatMazeFloor || (ratMazeFrame.HasValue &&
                    ratMazeAppliedSequence == ratMazeFrame.Value.Sequence);
            }
        }

        /// <summary>
        /// The input hooks are installed first. The maze controller then gets an Initialize
        /// postfix, an Update prefix and postfix, and a postfix on the occlusion method; the
        /// journal lookup gets a prefix.
        /// </summary>
        private void InstallRatMazeHooks(Harmony harmony)
        {
            InstallRatMazeInputHooks(harmony);
            harmony.Patch(original: AccessTools.Method(typeof(ResourcefulRatMazeSystemController), "Initialize"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "RatMazeInitializedPostfix"));
            harmony.Patch(original: AccessTools.Method(typeof(ResourcefulRatMazeSystemController), "Update"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "RatMazeUpdatePrefix"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "RatMazeUpdatePostfix"));
            harmony.Patch(original: RatMazeOcclusion,
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "RatMazeOcclusionPostfix"));
            harmony.Patch(original: AccessTools.Method(typeof(JournalEntry), "GetAmmonomiconFullEntry"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "RatNoteDescriptionPrefix"));
        }

        public static void RatMazeInitializedPostfix(
            ResourcefulRatMazeSystemController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // Records the live maze controller so the rest of the maze code can reach it.
            if (plugin != null && plugin.RatMazeFloor) plugin.ratMazeController = __instance;
        }

        /// <summary>
        /// A Harmony prefix that returns false skips the original Update. Clients never run the
        /// native Update; they only call Initialize if the reflected field says it has not run yet.
        /// The host runs the native Update only when SelectRatMazeInput allows it.
        /// </summary>
        public static bool RatMazeUpdatePrefix(
            ResourcefulRatMazeSystemController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.RatMazeFloor) return true;
            // Cleared each frame so that RatMazeOcclusionPostfix can mark that the native
            // occlusion ran during this update.
            plugin.ratMazeNativeOcclusion = false;
            if (plugin.IsClient)
            {
                plugin.ratMazeController = __instance;
                if (RatMazeInitialized != null &&
                    !(bool)RatMazeInitialized.GetValue(__instance))
                    __instance.Initialize();
            }
            return !plugin.IsClient && plugin.SelectRatMazeInput(__instance);
        }

        /// <summary>
        /// Sets the flag only on the host, and only while a maze decision is pending.
        /// </summary>
        public static void RatMazeOcclusionPostfix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.RatMazeFloor && !plugin.IsClient &&
                plugin.ratMazeDecision != null) plugin.ratMazeNativeOcclusion = true;
        }

        /// <summary>
        /// The triple-underscore parameters are private fields of the maze controller, injected by
        /// Harmony. The host builds a frame from them and publishes it only when progress has
        /// changed.
        /// </summary>
        public static void RatMazeUpdatePostfix(
            ResourcefulRatMazeSystemController __instance,
            bool ___m_isInitialized,
            int ___m_currentTargetDirectionIndex,
            int ___m_currentLivingRoomIndex,
            int ___m_errors,
            bool ___m_playerHasLeftEntrance,
            bool ___m_mazeIsActive)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.RatMazeFloor ||
                !___m_isInitialized || !plugin.EnvironmentSceneReady()) return;
            var frame = new RatMazeFrame
            {
                Step = (byte)___m_currentTargetDirectionIndex,
                LivingRoom = (byte)___m_currentLivingRoomIndex,
                Errors = (byte)___m_errors,
                Entered = ___m_playerHasLeftEntrance,
                Active = ___m_mazeIsActive,
                Occlusion = plugin.ratMazeNativeOcclusion
            };
            // When SameProgress finds no change, the pending decision is dropped and nothing is
            // published.
            if (plugin.ratMazeFrame.HasValue &&
                frame.SameProgress(plugin.ratMazeFrame.Value))
            {
                plugin.ratMazeDecision = null;
                return;
            }
            // Move stays true once the entrance has been left, in this frame or the one before.
            frame.Move = frame.Entered ||
                (plugin.ratMazeFrame.HasValue && plugin.ratMazeFrame.Value.Entered);
            plugin.ratMazeController = __instance;
            // The committed decision is used to warp only when there is a driver (a value above 0)
            // and the native code did not warp this frame.
            bool allowWarp = frame.Move && plugin.ratMazeDriver > 0 && !plugin.ratMazeNativeWarped;
            if (allowWarp)
            {
                RatMazeInput committed = plugin.ratMazeDecision;
                frame.X = committed.Frame.X;
                frame.Y = committed.Frame.Y;
                frame.FootOffsetX = committed.Frame.FootOffsetX;
                frame.FootOffsetY = committed.Frame.FootOffsetY;
                frame.Room = NetworkRoomKey(committed.Room.area.basePosition);
                plugin.MoveRatMazePlayer(frame, committed.Room);
            }
            // The sequence is the previous one plus one, unchecked; the first frame is 1. For
            // example, a previous sequence of 41 gives 42.
            frame.Sequence = unchecked(plugin.ratMazeFrame.HasValue
                ? (uint)((int)plugin.ratMazeFrame.Value.Sequence + 1) : 1u);
            plugin.ratMazeFrame = frame;
            // The terminal room is recorded only after the player has entered and the maze has
            // become inactive.
            plugin.ratMazeTerminalRoom = frame.Active || !frame.Entered ? null
                : GameManager.Instance.PrimaryPlayer.CurrentRoom;
            plugin.PublishRatMazeState(true);
            plugin.ratMazeDecision = null;
            // Before entry there is no driver, so -1 keeps later frames from warping.
            if (!frame.Entered) plugin.ratMazeDriver = -1;
        }
    }
}
