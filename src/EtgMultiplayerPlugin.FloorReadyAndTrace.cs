/*
 * Runs the per-frame floor-following state machine for a networked co-op session, along with its
 * host-side ready handling, diagnostic tracing and forge hammer hooks. On the host,
 * TickExplicitFloor only marks the host's own floor ready and ticks the layout and lobby barriers.
 * On a client, it passes gates in order: it waits for a descriptor that matches the session, waits
 * for the player, the destination and the generation snapshot, prepares, invokes the native load,
 * waits until the native floor is ready, and then sends a floor-ready packet every half second.
 * HandleFloorReady checks those packets on the host, records per-slot lobby bindings and replays
 * world state the first time a peer is ready on a floor. The trace methods share counters and a
 * stage field that BeginFloorTransitionTrace resets and a terminal stage closes. The Harmony hooks
 * track hammers on forge floors and stop clients from running the local activation cycle of a
 * registered hammer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each early return leaves the state as it is so the next frame retries from the top, and
        /// later phases rely on earlier ones having set clientLoadingFloor, lastFollowedFloor and
        /// followLoadTimer. The dt argument is used only to count down the ready-send timer and the
        /// follow delay.
        /// </summary>
        private void TickExplicitFloor(float dt)
        {
            // Destination assets cannot safely load while gameplay is locked. Do not
            // preserve generic follow-load state across any atomic preparation boundary.
            if (clonePreparationPending) { return; }
            // A descriptor from an older epoch is ignored, and a client also ignores one whose
            // generation differs from myFloor. For example, with myFloor 3 and a descriptor for
            // generation 4, nothing runs until myFloor reaches 4.
            if (!sessionStarted || currentFloorDescriptor == null ||
                currentFloorDescriptor.epoch != sessionEpoch ||
                (IsClient && currentFloorDescriptor.generation != myFloor))
            {
                return;
            }

            // The restart input lock is released as soon as the descriptor's floor already stands
            // here, before the host/client split, so both roles release it.
            if (networkRestartInputHeld && FloorAlreadyStandsHere(currentFloorDescriptor))
            {
                ReleaseNetworkRestartInput();
                LogBoth("Network restart input lock released: the descriptor's floor is in place.");
            }

            if (!IsClient)
            {
                // hostFloorLoading is cleared on the first frame the native floor is ready, so the
                // ready log, the overlay clear and the timing log happen once per host load.
                if (hostFloorLoading && NativeFloorReady(currentFloorDescriptor))
                {
                    hostFloorLoading = false;
                    ClearSequentialPastTransitionOverlay();
                    LogBoth("Host world ready: " + currentFloorDescriptor.generation + " " + currentFloorDescriptor.scene);
                    LogHostFloorTiming();
                }
                TickLayoutBarrier();
                TickLobbyLoadBarrier();
                return;
            }
            // A failed wait stops all client floor work until ResetFloorDescriptors clears
            // clientFloorWaitFailed.
            if (clientFloorWaitFailed) { return; }
            if (clientFloorWait != null)
            {
                // While a wait is active, a mismatch only pauses progress and is not treated as
                // expiry; expiry is checked only for a matching wait.
                if (!ClientFloorWaitMatches())
                {
                    return;
                }
                if (ClientFloorWaitExpired())
                {
                    FailClientFloorWait();
                    return;
                }
            }

            TickLobbyLoadBarrier();
            // The session and descriptor are checked again because TickLobbyLoadBarrier runs
            // between the first check and the uses below.
            if (!sessionStarted || currentFloorDescriptor == null)
            {
                return;
            }

            GameManager gm = GameManager.Instance;
            // A non-null clientLoadingFloor means a native load was invoked on an earlier frame
            // and is still being awaited.
            if (clientLoadingFloor != null)
            {
                if (!NativeFloorReady(clientLoadingFloor))
                {
                    TraceFloorTransition("native-wait");
                    float waiting = Time.unscaledTime;
                    // The first wait log comes 5 seconds after the invoke, and later ones every 5
                    // seconds. For example, an invoke at 100.0 logs at 105.0, 110.0 and so on
                    // while the floor stays unready.
                    if (waiting >= clientNativeLoadLogAt)
                    {
                        clientNativeLoadLogAt = waiting + 5f;
                        LogBoth("FLOOR-NATIVE-WAIT floor=" + clientLoadingFloor.generation +
                            " epoch=" + clientLoadingFloor.epoch + " waited=" +
                            (waiting - clientNativeLoadStartedAt).ToString("0.0") +
                            " assemblyOpen=" + generationAssemblyOpen + " stages=[" +
                            NativeGenerationTraceSummary() + "] " +
                            NativeFloorReadyBreakdown(clientLoadingFloor));
                    }
                    return;
                }
                LogBoth("FLOOR-NATIVE-READY floor=" + clientLoadingFloor.generation +
                    " epoch=" + clientLoadingFloor.epoch + " waited=" +
                    (Time.unscaledTime - clientNativeLoadStartedAt).ToString("0.0"));
                TraceFloorTransition("native-ready");
                OnClientFloorNativeReady(gm);
                // Shaders are prewarmed at most once, both here and in the ready phase, because
                // the flag is checked before each call.
                if (!corpseShadersPrewarmed)
                {
                    PrewarmCorpseShaders();
                }
                if (floorTimingClientFloor == clientLoadingFloor.generation)
                {
                    floorTimingClientLoadEndAt = Time.unscaledTime;
                    LogClientFloorTimingLoadEnd();
                }
                // Recording lastFollowedFloor and clearing clientLoadingFloor moves the client
                // into the ready phase below on this same frame if the loaded generation is still
                // the current one. Complete is told whether the descriptor changed during the
                // load.
                lastFollowedFloor = clientLoadingFloor.generation;
                clientLoadingFloor = null;
                followLoadTimer = FloorWindowState.Complete(
                    followLoadTimer, lastFollowedFloor == currentFloorDescriptor.generation);
                LocalLayoutHash();
                // Floor requests deferred during the load are processed only now that the native
                // floor is in place.
                ConsumeDeferredFloorRequests(lastFollowedFloor, "follow-complete");
            }

            // This is the ready phase, reached once the loaded floor matches the descriptor;
            // followLoadTimer -1 marks that no follow delay is pending.
            if (lastFollowedFloor == currentFloorDescriptor.generation)
            {
                followLoadTimer = -1f;
                // A required host resume is prepared with false here, because the floor is already
                // loaded; the true variant is used before a load. A failed preparation retries
                // each frame without sending a ready packet.
                if (clientHostResumeRequired && !clientHostResumePrepared &&
                    !PrepareHostContinuationForFloorLoad(false))
                {
                    TraceFloorTransition("resume-prepare");
                    return;
                }
                if (!ExplicitFloorRecoveryReady())
                {
                    // pendingStartSeen is raised only while the client floor is not yet
                    // established, so a readiness wait on an established floor does not flag a
                    // pending start.
                    if (!ClientFloorEstablished())
                    {
                        pendingStartSeen = true;
                    }
                    TraceFloorTransition("readiness-wait");
                    return;
                }
                if (!corpseShadersPrewarmed)
                {
                    PrewarmCorpseShaders();
                }
                clientFloorWait = null;
                pendingStartSeen = false;
                // A room seal that arrived earlier is applied once, through a locally built
                // type-18 packet whose flag byte carries the sealed state.
                if (hasPendingRoomSeal)
                {
                    hasPendingRoomSeal = false;
                    HandleRoomSeal(BuildPacket((byte)18, (byte)0, Vector3.zero,
                        pendingRoomSealed ? (byte)1 : (byte)0, 0, 0));
                }
                // The timer starts at 0 after a reset, so the first ready packet goes out on the
                // first ready frame and then every 0.5 seconds, which is about every 31 frames at
                // dt 0.016.
                floorReadySendTimer -= dt;
                if (floorReadySendTimer <= 0f)
                {
                    floorReadySendTimer = 0.5f;
                    // Slot ownership intentionally remains stable across floors.
                    byte[] readyPacket = BuildPacket(12, mySlot,
                        Vector3.zero, 0, 0, 0);
                    // The host sets the slot's lobby ack bit when this byte is 1 and clears it
                    // when it is 0, so the byte is 1 only on floor 1 after lobby gameplay has
                    // begun.
                    readyPacket[6] = lobbyGameplayBegun && myFloor == 1 ? (byte)1 : (byte)0;
                    Array.Copy(BitConverter.GetBytes(sessionEpoch), 0,
                        readyPacket, 8, 4);
                    Array.Copy(BitConverter.GetBytes(myFloor), 0, readyPacket, 12, 4);
                    WriteLayoutHashToFloorReady(readyPacket);
                    SendTo(readyPacket, manualPeer);
                    // After Ark/recovery, provenance may have changed while local
                    // presence did not bump. Another pending character restores it.
                    if (mySlot != 0 && !clientRecoveryRequired && !clientHostResumeRequired &&
                        (clientReadyAdvertisedEpoch != sessionEpoch ||
                         clientReadyAdvertisedFloor != myFloor))
                    {
                        RepublishLocalDoctorPresentation();
                    }
                    clientReadyAdvertisedEpoch = sessionEpoch;
                    clientReadyAdvertisedFloor = myFloor;
                    // The ready time is recorded only on the first send for the timed floor,
                    // because the field stays at -1 until set.
                    if (floorTimingClientFloor == myFloor && floorTimingClientReadyAt < 0f)
                    {
                        floorTimingClientReadyAt = Time.unscaledTime;
                        LogClientFloorTimingReadySent();
                    }
                    TraceFloorTransition("ready-send-attempt", true);
                }
                return;
            }

            // The check may set playerInitialized to false through its ref argument, so the
            // combined test below sees the updated value.
            bool playerInitialized = gm != null && gm.PrimaryPlayer != null;
            if (playerInitialized)
            {
                CheckClientPlayerReadyForFloorLoad(gm.PrimaryPlayer, ref playerInitialized);
            }
            // The trace stage names the first missing prerequisite in this order: game manager,
            // player, player initialisation, then a level already loading.
            if (gm == null || gm.PrimaryPlayer == null || !playerInitialized || gm.IsLoadingLevel)
            {
                pendingStartSeen = true;
                TraceFloorTransition(gm == null ? "game-missing" :
                    gm.PrimaryPlayer == null ? "player-missing" :
                    !playerInitialized ? "player-init-pending" : "already-loading");
                return;
            }

            // The follow delay must run out before a load starts. After a failed invoke it is 1.5
            // seconds, so the retry comes about 1.5 seconds later.
            followLoadTimer = FloorWindowState.Decay(followLoadTimer, dt);
            if (followLoadTimer > 0f) { TraceFloorTransition("initial-delay"); return; }
            if (floorTimingClientFloor == currentFloorDescriptor.generation &&
                floorTimingClientTimerAt < 0f)
            {
                floorTimingClientTimerAt = Time.unscaledTime;
            }
            // An unresolved scene, a missing prefab path or an unavailable destination sets
            // linkError and is retried every frame with no timeout.
            var destination = gm.GetLevelDefinitionFromName(currentFloorDescriptor.scene);
            if (destination == null || string.IsNullOrEmpty(destination.dungeonPrefabPath) ||
                !FloorDestinationAvailable(currentFloorDescriptor, gm))
            {
                linkError = "Missing or inconsistent native destination: " + currentFloorDescriptor.scene;
                TraceFloorTransition("destination-missing");
                return;
            }
            // Waiting for the snapshot is timed from the first frame this generation waited,
            // because the start is reset only when the generation changes.
            if (!ClientGenAuthorityReadyForFloor(currentFloorDescriptor.generation))
            {
                TraceFloorTransition("snapshot-wait");
                if (clientGenAuthorityWaitStartFloor != currentFloorDescriptor.generation)
                {
                    clientGenAuthorityWaitStartFloor = currentFloorDescriptor.generation;
                    clientGenAuthorityWaitStartAt = Time.unscaledTime;
                    LogBoth("GENAUTH-WAIT floor=" + currentFloorDescriptor.generation);
                }
                float authWait = Time.unscaledTime - clientGenAuthorityWaitStartAt;
                if (authWait < GenAuthorityWaitSeconds)
                {
                    return; // keep waiting for the in-progress snapshot
                }
                // The snapshot never fully arrived: return to the foyer.
                LogBoth("GENAUTH-WAIT-TIMEOUT floor=" + currentFloorDescriptor.generation +
                    " waited=" + authWait.ToString("0.0") + "s pending=" +
                    (ClientGenAuthorityPendingForFloor(currentFloorDescriptor.generation) ? 1 : 0) +
                    " (generation cancelled; returning to foyer)");
                // After the timeout, the client restarts at the foyer instead of loading a floor
                // whose snapshot is incomplete, and the trace ends as terminal.
                pendingFoyerRestart = true;
                TraceFloorTransition("snapshot-timeout", true);
                return;
            }
            if (floorTimingClientFloor == currentFloorDescriptor.generation &&
                floorTimingClientSnapshotAt < 0f)
            {
                floorTimingClientSnapshotAt = Time.unscaledTime;
            }
            // Host continuation, then recovery, must both be prepared before the seed is set and
            // the load is invoked; either one failing leaves all load state untouched for the next
            // frame.
            if (!PrepareHostContinuationForFloorLoad(true))
            {
                TraceFloorTransition("continuation-prepare");
                return; // retry next frame
            }
            if (!PrepareRecoveryForFloorLoad())
            {
                TraceFloorTransition("recovery-prepare");
                return;
            }
            // The descriptor's seed is applied before the level index and the invoke, so the
            // native generation uses it.
            InitializeSeed(currentFloorDescriptor.seed);
            // Past scenes skip SetNextLevelIndex and only count and log each entry.
            if (IsPastScene(currentFloorDescriptor.scene))
            {
                pastEnterLogged++;
                LogBoth("PAST-ENTER scene=" + currentFloorDescriptor.scene +
                    " gen=" + currentFloorDescriptor.generation +
                    " following=1 enter=" + pastEnterLogged);
            }
            else
            {
                gm.SetNextLevelIndex(currentFloorDescriptor.nextIndex);
            }

            // The generation is captured before the try block so that the finally block can
            // consume deferred requests for it even after the catch has cleared
            // clientLoadingFloor.
            int desiredGeneration = currentFloorDescriptor.generation;
            clientLoadingFloor = currentFloorDescriptor;
            // clientFloorWaitStartedAt is kept from the first invoke since the last reset, across
            // retries, while the native start and the log schedule restart on every invoke.
            if (!clientFloorNativeWaitStarted)
            {
                clientFloorNativeWaitStarted = true;
                clientFloorWaitStartedAt = Time.realtimeSinceStartup;
            }
            clientNativeLoadStartedAt = Time.unscaledTime;
            clientNativeLoadLogAt = clientNativeLoadStartedAt + 5f;
            clientNativeLoadErrors = 0;
            if (floorTimingClientFloor == currentFloorDescriptor.generation)
            {
                floorTimingClientLoadStartAt = clientNativeLoadStartedAt;
            }
            // followingHostLoad is true only while the invoke block runs, and the finally block
            // clears it even when the invoke throws.
            followingHostLoad = true;
            pendingStartSeen = false;
            try
            {
                nativeDescriptorLoads++;
                TraceFloorTransition("native-invoke");
                // The ark reset request is cleared before it is checked, so it is applied at most
                // once even if this invoke fails.
                byte arkReset = clientArkReset;
                clientArkReset = 0;
                PlayerController arkPlayer = gm.PrimaryPlayer;
                // An ark reset is skipped during a host resume and during a recovery that has not
                // yet been applied. In END_TIMES the loadout is captured before the reset changes
                // it.
                if (arkReset != 0 && !clientHostResumeRequired &&
                    (!clientRecoveryRequired || clientRecoveryApplied) &&
                    arkPlayer != null)
                {
                    if (gm.CurrentLevelOverrideState == GameManager.LevelOverrideState.END_TIMES)
                    {
                        CapturePreArkLoadoutSnapshot();
                    }
                    ResetArkPlayer(arkPlayer, arkReset);
                    // Only reset kind 1 during recovery is recorded as a recovery factory reset.
                    if (clientRecoveryRequired && arkReset == 1)
                    {
                        clientRecoveryArkFactoryReset = true;
                    }
                }
                ClearStalePlayerSupportingPlatforms(gm, null, true);
                // A restart descriptor clears the sequential past queue and uses the native co-op
                // restart, while any other descriptor loads its destination directly.
                if (currentFloorDescriptor.restart)
                {
                    ResetSequentialPastQueue();
                    InvokeNativeCoopRestart(currentFloorDescriptor);
                }
                else
                {
                    InvokeNativeFloorDestination(currentFloorDescriptor);
                }
            }
            catch (Exception error)
            {
                // Discard only the rejected native destination.
                clientLoadingFloor = null;
                // Only this destination is dropped, and the follow delay holds the retry off for
                // 1.5 seconds. lastFollowedFloor is unchanged, so the next pass goes through the
                // load gates again.
                followLoadTimer = 1.50f;
                TraceFloorTransition("native-invoke-failed");
                LogCritical("Explicit floor load failed: " + error);
            }
            finally
            {
                followingHostLoad = false;
                ConsumeDeferredFloorRequests(desiredGeneration, "follow-invoke");
            }
        }

        /// <summary>
        /// Runs on the host for each floor-ready packet. Anything from an unknown peer, a slot
        /// outside 1 to 3, a peer under recovery, a mismatched slot byte, an ack byte above 1, or
        /// the wrong epoch or floor counter is dropped silently.
        /// </summary>
        private void HandleFloorReady(byte[] packet, PeerHandle source)
        {
            Peer peer;
            if (!hosting || IsClient || !sessionStarted || !peers.TryGetValue(source, out peer) ||
                peer.assignedSlot < 1 || peer.assignedSlot > 3 || peer.recoveryRequired ||
                packet[5] != peer.assignedSlot || packet[6] > 1 ||
                BitConverter.ToUInt32(packet, 8) != sessionEpoch ||
                BitConverter.ToInt32(packet, 12) != hostFloorCounter)
            {
                return;
            }
            // A valid packet counts as liveness even while the host is still loading, where
            // processing stops.
            peer.lastRx = 0f;
            if (hostFloorLoading) { return; }
            AcceptPeerLayoutHash(peer, packet);
            // Resetting loadedFloor to 0 means the next accepted packet is treated as the peer's
            // first on this floor and replays world state again.
            if (peer.layoutHash == 0u || !PeerLayoutAllowsBegin(peer))
            {
                peer.loadedFloor = 0;
                return;
            }
            if (!NativeFloorReady(currentFloorDescriptor)) { return; }
            // initial is true only on the first accepted packet per peer per floor counter, so the
            // replays below run once. Heart storage and drill-room replay run on every accepted
            // packet, which the client sends about every 0.5 seconds.
            bool initial = peer.loadedFloor != hostFloorCounter;
            peer.loadedFloor = hostFloorCounter;
            SendHeartStorageFull();
            BeginDrillRoomReplay(peer);
            if (initial)
            {
                // Latent world facts are safe after this ready packet because
                // a late peer learns the native trunk before replaying them.
                ReplayMeduziCorpseTerminals(peer.handle);
                ReplayDoctorPresentation(peer);
                ReplayRatBossRoomStateTo(peer.handle);
                ReplayDoorLockSnapshotsTo(peer.handle);
                ReplayParallelPunchoutTo(peer.handle);
                ReplayCompatPersistentVisualsTo(peer.handle);
                ReplayCompatChestReconnectSnapshotsTo(peer.handle);
            }
            if (hostFloorCounter == floorTimingHostFloor)
            {
                LogHostPeerFloorTiming(peer.assignedSlot, Time.unscaledTime);
            }
            // These three values record who made the slot ready; LobbySeatReadyBindingMatches
            // later requires owner, handle and origin to be unchanged.
            lobbyLoadReadyOwner[peer.assignedSlot] = peer.participantId;
            lobbyLoadReadyHandle[peer.assignedSlot] = peer.handle;
            lobbyLoadReadyOrigin[peer.assignedSlot] = peer.originBinding;
            // The ack bit follows the latest packet only for lobby members on floor 1. For
            // example, slot 2 uses bit 0x04, which is set by a byte-6 value of 1 and cleared by 0.
            if (hostFloorCounter == 1 && lobbyGameplayBegun &&
                (lobbyLoadMembers & (byte)(1 << peer.assignedSlot)) != 0)
            {
                byte bit = (byte)(1 << peer.assignedSlot);
                if (packet[6] == 1) { lobbyLoadAcks |= bit; }
                else { lobbyLoadAcks &= (byte)~bit; }
            }
        }

        // All owned seats plus host.
        private byte LobbySeatReservationMask()
        {
            // Bit 0 stands for the host and is always set, and slot n sets bit 1 << n. For
            // example, participants in slots 1 and 3 give 0x0B.
            byte mask = 1;
            foreach (var peer in participants.Values)
            {
                if (peer != null && peer.assignedSlot > 0 && peer.assignedSlot <= 3)
                {
                    mask |= (byte)(1 << peer.assignedSlot);
                }
            }
            return mask;
        }

        /// <summary>
        /// Returns true only if the slot's recorded ready binding has the same non-empty
        /// participant id, the same peer handle and an equal origin binding.
        /// </summary>
        private bool LobbySeatReadyBindingMatches(Peer peer)
        {
            int slot = peer.assignedSlot;
            if (slot < 1 || slot > 3) { return false; }
            if (lobbyLoadReadyOwner[slot] == Guid.Empty ||
                lobbyLoadReadyOwner[slot] != peer.participantId) { return false; }
            if (!lobbyLoadReadyHandle[slot].Equals(peer.handle)) { return false; }
            return (peer.originBinding == 0u &&
                    lobbyLoadReadyOrigin[slot] == 0u) ||
                   peer.originBinding == lobbyLoadReadyOrigin[slot];
        }

        /// <summary>
        /// Only connected peers whose slot binding still matches add their bit, with the host bit 0
        /// always set. A peer that reconnected with a new handle therefore drops out until it sends
        /// a fresh ready packet.
        /// </summary>
        private byte LobbyAckSeatsStillBound()
        {
            byte mask = 1;
            foreach (var peer in peers.Values)
            {
                if (peer.assignedSlot > 0 && peer.assignedSlot <= 3 &&
                    LobbySeatReadyBindingMatches(peer))
                {
                    mask |= (byte)(1 << peer.assignedSlot);
                }
            }
            return mask;
        }

        /// <summary>
        /// Returns all floor, lobby-load, checkpoint and timing state to its initial values. The -1
        /// sentinels mark timings and floors as not yet seen, which the later "&lt; 0f" checks and
        /// FloorTransitionAge depend on.
        /// </summary>
        private void ResetFloorDescriptors()
        {
            recoveryReceiveQueue.Clear();
            pendingRecoveryFloor = null;
            ClearNativeGenerationTrace();
            // Any active trace is closed as terminal before the descriptors are cleared, so its
            // final line still reports the old state.
            TraceFloorTransition("reset", true);
            ClearGenAuthority();
            ReleaseNetworkRestartInput();
            ReleaseLobbyLoadInput();
            lobbyLoadAcks = lobbyLoadMembers = 0;
            // Index 0 is also cleared, although only slots 1 to 3 are written by HandleFloorReady.
            for (int slot = 0; slot <= 3; slot++)
            {
                lobbyLoadReadyOwner[slot] = Guid.Empty;
                lobbyLoadReadyHandle[slot] = new PeerHandle();
                lobbyLoadReadyOrigin[slot] = 0u;
            }
            lobbyGameplayBegun = lobbyGameplayBeginSeen = false;
            lobbyLoadDeadline = lobbyBeginBroadcastAt = 0f;
            CancelCheckpointTransactions();
            currentFloorDescriptor = null;
            clientLoadingFloor = null;
            clientReadyAdvertisedEpoch = 0u;
            clientReadyAdvertisedFloor = -1;
            clientFloorWait = null;
            clientFloorWaitWire = Guid.Empty;
            clientFloorWaitHost = new PeerHandle();
            clientFloorWaitSlot = 0;
            clientFloorWaitStartedAt = 0f;
            clientFloorNativeWaitStarted = false;
            clientFloorWaitFailed = false;
            hostFloorLoading = false;
            nativeFloorLoadDepth = 0;
            pendingArkReset = 0;
            clientArkReset = 0;
            hasPendingRoomSeal = false;
            floorReadySendTimer = 0f;
            earlyDescriptorFloor = -1;
            earlyDescriptorEpoch = 0;
            earlyDescriptorAt = -1f;
            earlyDescriptorSkipFloor = -1;
            floorTimingHostFloor = -1;
            floorTimingHostEpoch = 0u;
            floorTimingHostBroadcastAt = floorTimingHostEarlyAt =
                floorTimingHostPeerReadyAt = -1f;
            floorTimingHostLogged = false;
            floorTimingClientFloor = -1;
            floorTimingClientEpoch = 0u;
            floorTimingClientDescriptorAt = floorTimingClientTimerAt =
                floorTimingClientSnapshotAt = floorTimingClientLoadStartAt =
                floorTimingClientLoadEndAt = floorTimingClientReadyAt = -1f;
            floorTimingClientLogged = false;
            ClearDeferredFloorRequests("floor-descriptors-reset");
        }

        /// <summary>
        /// Any active trace is logged as superseded and closed first. Only a client in a started
        /// session then opens a new trace, with its counters zeroed and its last-packet times set
        /// to the -1 sentinel.
        /// </summary>
        private void BeginFloorTransitionTrace(FloorDescriptor floor)
        {
            TraceFloorTransition("superseded", true);
            if (!IsClient || !sessionStarted || floor == null) { return; }
            System.Array.Clear(floorTransitionDispatch, 0, floorTransitionDispatch.Length);
            System.Array.Clear(floorTransitionGates, 0, floorTransitionGates.Length);
            floorTransitionTraceEpoch = floor.epoch;
            floorTransitionTraceFloor = floor.generation;
            floorTransitionTraceScene = floor.scene;
            floorTransitionTraceWire = WireSessionKey.ShortId(wireSessionId);
            floorTransitionTraceStarted = Time.realtimeSinceStartup;
            floorTransitionStageStarted = floorTransitionTraceStarted;
            floorTransitionLastPacket = floorTransitionLastDispatch = -1f;
            floorTransitionTraceNextLog = 0f;
            floorTransitionTraceLines = 0;
            floorTransitionTraceStage = null;
            floorTransitionTraceActive = true;
            TraceFloorTransition("descriptor-accepted");
        }

        /// <summary>
        /// Counts a received packet against its gate and also per packet type for dispatched
        /// packets. Does nothing while no trace is active.
        /// </summary>
        private void TraceFloorTransitionPacket(byte type, FloorPacketTraceGate gate)
        {
            if (!floorTransitionTraceActive) { return; }
            floorTransitionLastPacket = Time.realtimeSinceStartup;
            if (gate == FloorPacketTraceGate.Dispatch)
            {
                floorTransitionLastDispatch = floorTransitionLastPacket;
            }
            int gateIndex = (int)gate;
            // Each counter stops at uint.MaxValue instead of growing without bound.
            if (floorTransitionGates[gateIndex] < uint.MaxValue)
            {
                floorTransitionGates[gateIndex]++;
            }
            if (gate == FloorPacketTraceGate.Dispatch &&
                floorTransitionDispatch[type] < uint.MaxValue)
            {
                floorTransitionDispatch[type]++;
            }
        }

        /// <summary>
        /// Lists at most 16 non-zero dispatch types as hex:count in type order and counts the rest
        /// as omitted. For example, 5 packets of type 12 appear as "0C:5".
        /// </summary>
        private string FloorTransitionTrafficSummary()
        {
            StringBuilder sb = new StringBuilder("rxCumulative=[dispatch=")
                .Append(floorTransitionGates[(int)FloorPacketTraceGate.Dispatch])
                .Append(",poseRoute=").Append(floorTransitionGates[(int)FloorPacketTraceGate.PoseRoute])
                .Append(",rejectEpoch=").Append(floorTransitionGates[(int)FloorPacketTraceGate.RejectEpoch])
                .Append(",rejectWire=").Append(floorTransitionGates[(int)FloorPacketTraceGate.RejectWire])
                .Append(",rejectFloor=").Append(floorTransitionGates[(int)FloorPacketTraceGate.RejectFloor])
                .Append(",rejectSource=").Append(floorTransitionGates[(int)FloorPacketTraceGate.RejectSource])
                .Append("] dispatchTypes=[");
            int emittedTypes = 0;
            int omittedTypes = 0;
            for (int type = 0; type < floorTransitionDispatch.Length; type++)
            {
                if (floorTransitionDispatch[type] == 0) { continue; }
                if (emittedTypes == 16)
                {
                    omittedTypes++;
                    continue;
                }
                if (emittedTypes++ > 0) { sb.Append(','); }
                sb.Append(type.ToString("X2", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(':').Append(floorTransitionDispatch[type]);
            }
            return sb.Append("] omittedTypes=").Append(omittedTypes)
                .Append(" packetGateAge=").Append(FloorTransitionAge(floorTransitionLastPacket))
                .Append(" dispatchAge=").Append(FloorTransitionAge(floorTransitionLastDispatch)).ToString();
        }

        /// <summary>
        /// A negative observedAt is the "never seen" sentinel. A negative or non-finite age is also
        /// reported as unknown rather than as a number.
        /// </summary>
        private static string FloorTransitionAge(float observedAt)
        {
            float age = Time.realtimeSinceStartup - observedAt;
            if (observedAt < 0f || age < 0f || float.IsNaN(age) || float.IsInfinity(age))
            {
                return "unknown";
            }
            return age.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reports the total count of missing chunks and the indexes of the first 8 of them. For
        /// example, received flags [true, false, true, false] give "missingChunks=2
        /// missingFirst8=[1,3]".
        /// </summary>
        private string FloorTransitionMissingChunks()
        {
            if (clientGenAuthChunks == null) { return " missingChunks=unknown"; }
            StringBuilder sb = new StringBuilder();
            int missing = 0;
            for (int i = 0; i < clientGenAuthChunks.Length; i++)
            {
                if (clientGenAuthChunks[i]) { continue; }
                if (missing < 8)
                {
                    if (missing > 0) { sb.Append(','); }
                    sb.Append(i);
                }
                missing++;
            }
            return " missingChunks=" + missing + " missingFirst8=[" + sb + "]";
        }

        /// <summary>
        /// Any exception while gathering the details is reduced to its type name, so the trace line
        /// is still written.
        /// </summary>
        private string FloorTransitionNativeDetails()
        {
            try
            {
                return " snapshotFloor=" + clientGenAuthFloor
                    + " snapshotEpoch=" + clientGenAuthEpoch
                    + " chunks=" + clientGenAuthReceived + "/" +
                      (clientGenAuthChunks == null ? 0 : clientGenAuthChunks.Length)
                    + " snapshotComplete=" + clientGenAuthComplete
                    + " snapshotReady=" + ClientGenAuthorityReadyForFloor(floorTransitionTraceFloor)
                    + FloorTransitionMissingChunks()
                    + " followDelay=" + followLoadTimer.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)
                    + " nativeLoad=" + (clientLoadingFloor != null)
                    + " lastFollowed=" + lastFollowedFloor
                    + " pendingStart=" + pendingStartSeen
                    + " " + NativeFloorReadyBreakdown(currentFloorDescriptor)
                    + " nativeStages=[" + NativeGenerationTraceSummary() + "]";
            }
            catch (Exception error)
            {
                return " detailError=" + error.GetType().Name;
            }
        }

        /// <summary>
        /// A non-terminal stage is logged when it changes, or every 5 seconds while it stays the
        /// same, up to 64 lines per trace. A terminal stage bypasses both limits, is logged once
        /// and closes the trace. For example, "native-wait" repeated every frame logs at 0, 5 and
        /// 10 seconds.
        /// </summary>
        private void TraceFloorTransition(string stage, bool terminal = false)
        {
            if (!floorTransitionTraceActive) { return; }
            float now = Time.realtimeSinceStartup;
            // The stage start time is reset only on a change, so stageElapsed measures how long
            // the current stage has repeated.
            bool stageChanged = stage != floorTransitionTraceStage;
            if (stageChanged) { floorTransitionStageStarted = now; }
            floorTransitionTraceStage = stage;
            if (!terminal)
            {
                if (floorTransitionTraceLines >= 64 ||
                    (!stageChanged && now < floorTransitionTraceNextLog))
                {
                    return;
                }
            }
            floorTransitionTraceNextLog = now + 5f;
            floorTransitionTraceLines++;
            if (terminal) { floorTransitionTraceActive = false; }
            try
            {
                LogBoth("FLOOR-TRANSITION floor=" + floorTransitionTraceFloor +
                    " epoch=" + floorTransitionTraceEpoch +
                    " wire=" + floorTransitionTraceWire +
                    " target=" + floorTransitionTraceScene +
                    " stage=" + stage + " terminal=" + terminal +
                    " frame=" + Time.frameCount +
                    " elapsed=" + (now - floorTransitionTraceStarted)
                        .ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) +
                    " stageElapsed=" + FloorTransitionAge(floorTransitionStageStarted) +
                    " line=" + floorTransitionTraceLines + " " + FloorTransitionTrafficSummary() +
                    FloorTransitionNativeDetails());
            }
            catch { }
        }

        /// <summary>
        /// Patches ForgeHammerController by method name with public static handlers of this class
        /// looked up through GetMethod. Start registers a hammer and OnDestroy unregisters it,
        /// while the Update, state and movement handlers are supplied by the other prefixes and
        /// postfixes.
        /// </summary>
        private void InstallForgeHammerHooks(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(ForgeHammerController), "Start"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ForgeHammerStartPostfix")));
            harmony.Patch(
                AccessTools.Method(typeof(ForgeHammerController), "OnDestroy"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ForgeHammerDestroyPostfix")));
            harmony.Patch(
                AccessTools.Method(typeof(ForgeHammerController), "Update"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ForgeHammerUpdatePrefix")));
            harmony.Patch(
                AccessTools.Method(typeof(ForgeHammerController), "BeginState"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ForgeHammerStatePrefix")),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ForgeHammerStatePostfix")));
            harmony.Patch(
                AccessTools.Method(typeof(ForgeHammerController), "OnPostRigidbodyMovement"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("ForgeHammerMovementPrefix")));
            // Clients skip the local activation cycle of a registered hammer.
            foreach (string methodName in new[] { "Activate", "Deactivate", "HandleAnimationEvent" })
            {
                harmony.Patch(AccessTools.Method(typeof(ForgeHammerController), methodName),
                    prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod(
                        "ForgeHammerLocalCyclePrefix")));
            }
        }

        /// <summary>
        /// A hammer is registered with its own room as soon as its Start runs, provided the plugin
        /// instance exists.
        /// </summary>
        public static void ForgeHammerStartPostfix(ForgeHammerController __instance)
        {
            if (Instance != null) { Instance.RegisterForgeHammer(__instance, __instance.m_room); }
        }

        /// <summary>
        /// Only a registered hammer is unhooked. Its physics movement callback, its enemies-cleared
        /// Deactivate and every Entered handler whose target is this hammer are removed, and then
        /// both of its lookup entries are dropped.
        /// </summary>
        public static void ForgeHammerDestroyPostfix(ForgeHammerController __instance)
        {
            ForgeHammerBinding binding;
            if (Instance != null && Instance.forgeHammers.TryGetValue(__instance, out binding))
            {
                // Detach the hammer's physics and room listeners.
                if (PhysicsEngine.Instance != null)
                {
                    PhysicsEngine.Instance.OnPostRigidbodyMovement -=
                        __instance.OnPostRigidbodyMovement;
                }
                binding.Room.OnEnemiesCleared -= __instance.Deactivate;
                // The Entered invocation list is read through the field of that name by reflection
                // so that only this hammer's handlers are removed and other listeners in the room
                // stay.
                var enteredEvent = (RoomHandler.OnEnteredEventHandler)
                    AccessTools.Field(typeof(RoomHandler), "Entered").GetValue(binding.Room);
                if (enteredEvent != null)
                {
                    foreach (Delegate invocation in enteredEvent.GetInvocationList())
                    {
                        RoomHandler.OnEnteredEventHandler handler =
                            (RoomHandler.OnEnteredEventHandler)invocation;
                        if (ReferenceEquals(handler.Target, __instance))
                        {
                            binding.Room.Entered -= handler;
                        }
                    }
                }
                Instance.forgeHammerIds.Remove(binding.Id);
                Instance.forgeHammers.Remove(__instance);
            }
        }

        private void RegisterForgeHammer(ForgeHammerController hammer, RoomHandler room, bool challenge = false)
        {
            // A hammer that is already registered is ignored, and outside a challenge only hammers
            // on the FORGEGEON tileset are registered.
            if (forgeHammers.ContainsKey(hammer) ||
                (!challenge &&
                 GameManager.Instance.Dungeon.tileIndices.tilesetId != GlobalDungeonData.ValidTilesets.FORGEGEON))
            {
                return;
            }
            var animators = new[]
            {
                hammer.spriteAnimator, hammer.TargetAnimator,
                hammer.ShadowAnimator, hammer.HitEffectAnimator
            };
            // The enabled state of each of the four animators is recorded at registration, in the
            // same order as the Animators array.
            var enabled = new bool[animators.Length];
            for (int i = 0; i < animators.Length; i++) { enabled[i] = animators[i].enabled; }
            forgeHammers.Add(hammer, new ForgeHammerBinding
            {
                Hammer = hammer, Room = room,
                PlacedPosition = hammer.PlacedPosition,
                Animators = animators, AnimatorEnabled = enabled
            });
        }

        public static bool ForgeHammerLocalCyclePrefix(
            ForgeHammerController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // Harmony skips the original method when this returns false, which happens only for a
            // registered hammer on a client in a started session. In every other case the game's
            // own code runs.
            return plugin == null || !plugin.sessionStarted ||
                !plugin.IsClient || !plugin.forgeHammers.ContainsKey(__instance);
        }
    }
}
