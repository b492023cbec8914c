/*
 * Routes incoming multiplayer datagrams and keeps the per-player pose state they feed, and draws
 * the full-screen card shown between queued teammate Pasts. Both HandlePacket overloads go through
 * HandlePacketRange. It unwraps type 15 world envelopes and type 44 coalesced batches, or copies
 * other packets. It then checks framing, the sender and session state before it sends each opcode
 * to its client-side or host-side handler. Slot assignments and session rotations on the client
 * call ResetRemotePoseState, which resets every remote player's pose watermark and spatial
 * history. EnsurePoseNamespace resets a single player only when its origin incarnation or session
 * key changes. ApplyEnvelopedRemotePose rents a scratch buffer for each enveloped pose, filters it
 * by role, applies it and, on the host, relays it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        internal const float VersionBadgeTop = 28f;
        /// <summary>
        /// Both flags are set together on the client when a slot assignment shows our slot outside
        /// the lobby load mask, which bypasses the floor-1 load barrier.
        /// </summary>
        private bool lobbyGameplayBeginSeen;
        private bool lobbyGameplayBegun;
        /// <summary>
        /// The advertised epoch and floor are reset to 0 and -1 on the client's first slot
        /// assignment.
        /// </summary>
        private uint clientReadyAdvertisedEpoch;
        /// <summary>
        /// While a floor wait is pending, the first slot assignment records the wire session and
        /// slot it was granted under in the two fields below.
        /// </summary>
        private FloorDescriptor clientFloorWait;
        private Guid clientFloorWaitWire;
        private byte clientFloorWaitSlot;
        private long contentManifestRejections;
        private long poseNamespaceResets;
        /// <summary>
        /// Counts client packets from any source other than the dialed host; the second counter is
        /// the subset whose effective opcode is 78.
        /// </summary>
        private long srcMismatch, srcMismatchChunk;
        /// <summary>
        /// Counts raw world payloads that a client dropped because they arrived unwrapped after the
        /// session started, with separate counts for opcodes 78, 77 and 79.
        /// </summary>
        private long unwrappedWorldDrops, unwrappedGoopChunkDrops,
            unwrappedGoopBeginDrops, unwrappedGoopEndDrops;
        /// <summary>
        /// Grows by the number of queued item poofs thrown away when remote pose state is reset.
        /// </summary>
        private long playerItemPoofSendNotConnected;
        private bool hostSequentialPastTransitioning;
        /// <summary>
        /// The overlay fields below drive DrawSequentialPastTransition; the start time is compared
        /// against unscaled time, so pausing does not stall the card.
        /// </summary>
        private bool seqPastTransitionVisible;
        private float seqPastTransitionStartAt;
        private int seqPastTransitionRemaining;
        private PlayableCharacters seqPastTransitionNextChar;
        private long contentManifestRejectsReceived;
        private long sessionFullRejections;
        private long nativeLeaveIgnoredPackets;
        /// <summary>
        /// Set by byte 44 of a slot assignment, and cleared only when the wire session rotates.
        /// </summary>
        private bool clientTeamEntryGranted;
        private long envelopeRejects;
        private long envelopeOriginRejects;
        private long envelopedPosePacketsIn;
        private readonly CoopSignalState coopSignals = new CoopSignalState();
        private int clientReadyAdvertisedFloor;
        /// <summary>
        /// Both maps survive a reset whose reason is "slot-assignment" and are cleared by every
        /// other pose reset.
        /// </summary>
        private readonly Dictionary<int, uint> kickableKickAudioSeen = new Dictionary<int, uint>();
        /// <summary>
        /// Indexed by the slot byte of an enveloped pose, only after that byte has been checked to
        /// be 0 to 3.
        /// </summary>
        private readonly long[] poseRxBySlot = new long[4];
        private readonly Dictionary<int, uint> playerItemPoofSeen = new Dictionary<int, uint>();

        private readonly List<SequentialPastEntry> hostSequentialPastQueue = new List<SequentialPastEntry>();

        private float seqPastTransitionDuration;
        private int seqPastTransitionNextSlot;
        private string seqPastTransitionNextName;
        private string seqPastTransitionNextScene;
        /// <summary>
        /// An entry is removed once a participant hello from that handle leaves a peer entry or a
        /// pending lobby removal behind.
        /// </summary>
        private readonly Dictionary<PeerHandle, double> pendingInboundHandshakeAt = new Dictionary<PeerHandle, double>();
        /// <summary>
        /// A buffer is rented for each enveloped pose and returned in a finally block, so every
        /// reject path gives it back.
        /// </summary>
        private readonly PoseBufferSlot poseReceiveBuffer = new PoseBufferSlot(96);

        /// <summary>
        /// Draws the card, which fades in over a quarter second and fills a progress bar over the
        /// transition duration. Layout is done in a fixed design space scaled to the screen. It
        /// draws nothing while the settlement screen is visible, and it clears itself 15 seconds
        /// after the duration runs out.
        /// </summary>
        private void DrawSequentialPastTransition()
        {
            if (!seqPastTransitionVisible || settlementVisible) return;
            float elapsed = UnityEngine.Mathf.Max(0f, UnityEngine.Time.unscaledTime - seqPastTransitionStartAt);
            // With a 4 s duration, the overlay is removed once 19 s have passed since it started.
            if (elapsed > seqPastTransitionDuration + 15f) { ClearSequentialPastTransitionOverlay(); return; }

            // The backdrop and portrait alpha ramp from 0 to 1 over 0.25 s; at 0.1 s reveal is
            // 0.4.
            var reveal = UnityEngine.Mathf.Clamp01(elapsed / 0.25f);
            // The duration is floored at 0.5 s so a zero or tiny duration can't blow up the
            // division; with duration 4 and elapsed 2, travel is 0.5 and the bar is half full.
            var travel = UnityEngine.Mathf.Clamp01(elapsed / UnityEngine.Mathf.Max(0.5f, seqPastTransitionDuration));
            var scale = PanelLayoutScale(new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height));
            // Centres the scaled design rectangle, so all later offsets are design units
            // multiplied by scale from this origin.
            var origin = new Vector2((UnityEngine.Screen.width - PanelDesignWidth * scale) / 2f,
                (UnityEngine.Screen.height - PanelDesignHeight * scale) / 2f);
            // Saved because the portrait tint changes GUI.color; it is restored after the portrait
            // and again at the end.
            var oldColor = UnityEngine.GUI.color;

            UiTheme.Fill(new UnityEngine.Rect(0f, 0f, (float)UnityEngine.Screen.width,
                (float)UnityEngine.Screen.height),
                UiTheme.WithAlpha(UiTheme.Backdrop, 0.94f * reveal));
            // Rule thickness scales with the UI but never drops below one pixel, so the two
            // horizontal rules stay visible on small screens.
            var rule = UnityEngine.Mathf.Max(1f, UnityEngine.Mathf.Round(2f * scale));
            UiTheme.Fill(new UnityEngine.Rect(0f, origin.y + 132f * scale, (float)UnityEngine.Screen.width, rule),
                UiTheme.WithAlpha(UiTheme.Brass, 0.55f * reveal));
            UiTheme.Fill(new UnityEngine.Rect(0f, origin.y + 588f * scale, (float)UnityEngine.Screen.width, rule),
                UiTheme.WithAlpha(UiTheme.Brass, 0.55f * reveal));
            var panel = new UnityEngine.Rect(origin.x + 290f * scale, origin.y + 188f * scale,
                700f * scale, 344f * scale);
            UiTheme.Panel(panel, UiTheme.SurfaceRaised, UiTheme.Brass, scale);
            // A negative next slot means no teammate slot is known, and the accent falls back to
            // brass.
            var slotColor = seqPastTransitionNextSlot >= 0 ? SlotColor(seqPastTransitionNextSlot) : (UnityEngine.Color)UiTheme.Brass;
            UiTheme.Fill(new UnityEngine.Rect(panel.x + 6f * scale, panel.y + 6f * scale,
                panel.width - 12f * scale, 4f * scale), slotColor);
            // 28 is the left inset. Width minus 56 leaves 28 on each
            // side.
            UiTheme.ShadowedLabel(new UnityEngine.Rect(panel.x + 28f * scale, panel.y + 24f * scale,
                panel.width - 56f * scale, 38f * scale),
                MenuText("PAST KILLED  ·  NEXT TEAMMATE", "过去已改写  ·  前往下一位队友的过去"),
                UnityEngine.Mathf.Max(12, UnityEngine.Mathf.RoundToInt(24f * scale)),
                UiTheme.BrassBright, UnityEngine.TextAnchor.MiddleCenter, true, scale);

            var medallion = new UnityEngine.Rect(panel.x + 42f * scale, panel.y + 92f * scale,
                128f * scale, 128f * scale);
            UiTheme.Fill(medallion, UiTheme.Backdrop);
            UiTheme.Frame(medallion, slotColor, UnityEngine.Mathf.Max(2f, UnityEngine.Mathf.Round(2f * scale)));
            UnityEngine.Texture portrait;
            // Looks up the portrait by the character's byte value; if none is found, the medallion
            // shows "P" plus the one-based slot, or "?" when there is no slot.
            if (EtgMultiplayerPlugin.WikiSettlementPortraits.TryGet((byte)seqPastTransitionNextChar, out portrait)
                && portrait != null)
            {
                UnityEngine.GUI.color = new UnityEngine.Color(1f, 1f, 1f, reveal);
                // 120 fits the 128 medallion with a 4 px inset on each side.
                UnityEngine.GUI.DrawTextureWithTexCoords(
                    new UnityEngine.Rect(medallion.x + 4f * scale, medallion.y + 4f * scale,
                        120f * scale, 120f * scale),
                    portrait, new UnityEngine.Rect(0f, 0f, 1f, 1f), true);
                UnityEngine.GUI.color = oldColor;
            }
            else
            {
                UiTheme.Label(medallion,
                    seqPastTransitionNextSlot >= 0 ? "P" + (seqPastTransitionNextSlot + 1) : "?",
                    UnityEngine.Mathf.Max(14, UnityEngine.Mathf.RoundToInt(32f * scale)),
                    UiTheme.Ink, UnityEngine.TextAnchor.MiddleCenter, true);
            }
            // Slot 0 is shown as P1; the chip is left out when the slot is unknown.
            if (seqPastTransitionNextSlot >= 0)
                UiTheme.Chip(new UnityEngine.Rect(panel.x + 194f * scale, panel.y + 98f * scale,
                    46f * scale, 24f * scale), "P" + (seqPastTransitionNextSlot + 1),
                    UnityEngine.Mathf.Max(10, UnityEngine.Mathf.RoundToInt(14f * scale)), slotColor, UiTheme.Backdrop);

            // A supplied display name wins, and otherwise the character's short name is used.
            var nextName = !String.IsNullOrEmpty(seqPastTransitionNextName)
                ? seqPastTransitionNextName
                : ShortNameOf((byte)seqPastTransitionNextChar);
            UiTheme.Label(new UnityEngine.Rect(panel.x + 252f * scale, panel.y + 92f * scale,
                panel.width - 280f * scale, 36f * scale), nextName,
                UnityEngine.Mathf.Max(12, UnityEngine.Mathf.RoundToInt(26f * scale)),
                UiTheme.Ink, UnityEngine.TextAnchor.MiddleLeft, true);
            // With 2 remaining, the line reads "2 other teammate Past(s) queued after this"; with
            // 0 it reads as the final Past.
            var queueLine = seqPastTransitionRemaining > 0
                ? MenuText((seqPastTransitionRemaining + " other teammate Past(s) queued after this"), "之后还有 " + seqPastTransitionRemaining + " 位队友的过去")
                : MenuText("Final Past in queue", "队列中的最后一位过去");
            UiTheme.Label(new UnityEngine.Rect(panel.x + 194f * scale, panel.y + 142f * scale,
                panel.width - 224f * scale, 28f * scale), queueLine,
                UnityEngine.Mathf.Max(10, UnityEngine.Mathf.RoundToInt(16f * scale)),
                UiTheme.Muted, UnityEngine.TextAnchor.MiddleLeft, false);
            UiTheme.Label(new UnityEngine.Rect(panel.x + 194f * scale, panel.y + 178f * scale,
                panel.width - 224f * scale, 24f * scale),
                MenuText("Entering: ", "即将进入：") + seqPastTransitionNextScene,
                UnityEngine.Mathf.Max(10, UnityEngine.Mathf.RoundToInt(14f * scale)),
                UiTheme.Faint, UnityEngine.TextAnchor.MiddleLeft, false);

            var barOuter = new UnityEngine.Rect(panel.x + 42f * scale, panel.y + 264f * scale,
                panel.width - 84f * scale, 14f * scale);
            UiTheme.Fill(barOuter, UiTheme.Backdrop);
            UiTheme.Frame(barOuter, UiTheme.Border, UnityEngine.Mathf.Max(1f, UnityEngine.Mathf.Round(1f * scale)));
            // The fill sits 2 design units inside the frame, and its width is the inner width
            // times travel, clamped at zero.
            UiTheme.Fill(new UnityEngine.Rect(barOuter.x + 2f * scale, barOuter.y + 2f * scale,
                UnityEngine.Mathf.Max(0f, (barOuter.width - 4f * scale) * travel), barOuter.height - 4f * scale),
                UiTheme.Brass);
            UiTheme.Label(new UnityEngine.Rect(panel.x + 42f * scale, panel.y + 290f * scale,
                panel.width - 84f * scale, 24f * scale),
                MenuText("Loading next Past...", "正在切换至下一段过去..."),
                UnityEngine.Mathf.Max(10, UnityEngine.Mathf.RoundToInt(14f * scale)),
                UiTheme.Muted, UnityEngine.TextAnchor.MiddleCenter, false);
            UnityEngine.GUI.color = oldColor;
        }

        /// <summary>
        /// Drops every queued Past and the transition flag, hides the overlay, and clears the
        /// pre-Ark loadout snapshot state together with the cached starter gun id, which goes to
        /// -1.
        /// </summary>
        private void ResetSequentialPastQueue()
        {
            hostSequentialPastQueue.Clear();
            hostSequentialPastTransitioning = false;
            ClearSequentialPastTransitionOverlay();
            preArkLoadoutSnapshot = null;
            preArkLoadoutClearedByPriorPast = false;
            cachedParadoxInfiniteStarterGunId = -1;
        }

        // ---------------- packet handling ----------------

        private static bool IsPlayerPacket(byte type)
        {
            // In HandlePacketRange, type 6 is already taken as an identity announcement on both
            // roles, so only types 1 and 2 reach the player-packet paths there.
            return type == 1 || type == 2 || type == 6;
        }

        private void HandlePacket(byte[] data, PeerHandle from)
        {
            // The caller's whole array is treated as owned, so a plain packet is used without
            // copying; a null array gives count 0, which fails the minimum-length check.
            HandlePacketRange(data, 0, data == null ? 0 : data.Length, from, true);
        }

        private void HandlePacket(byte[] data, int offset, int count, PeerHandle from)
        {
            // A slice is not owned, so a plain packet is copied out before it is handled.
            HandlePacketRange(data, offset, count, from, false);
        }

        /// <summary>
        /// Validates one datagram and sends it, by opcode at byte 4, down the client path or the
        /// host path. Type 15 envelopes are unwrapped into world and worldInner, and type 44
        /// batches are split into the scratch slices. Any other packet becomes coalescedWorld,
        /// which later handlers read at fixed offsets.
        /// </summary>
        private void HandlePacketRange(byte[] wireData, int offset, int count, PeerHandle from, bool owned)
        {
            // The queue delay staged for this datagram is moved into the current value and zeroed,
            // so it is counted against one datagram only.
            currentDatagramQueueDelay = pendingDatagramQueueDelay;
            pendingDatagramQueueDelay = 0d;
            Peer removedPeer;
            // Nothing from a peer under transport recovery is looked at, not even for the
            // invalid-packet profile.
            if (peers.TryGetValue(from, out removedPeer) && removedPeer != null && removedPeer.transportRecoveryPending)
            {
                return;
            }
            // Written as offset > Length - count so that offset + count can't overflow; with
            // length 20, offset 14 and count 8, 14 > 12 rejects it.
            if (wireData == null || offset < 0 || count < 8 || offset > wireData.Length - count) { ProfileInvalidPacket(0); return; }
            var originalType = wireData[offset + 4];
            var world = new WireEnvelope(); byte[] coalescedWorld = null;
            byte[] worldInner = null; int coalescedCount = 0;
            bool worldMalformed;
            if (originalType == 15)
            {
                worldMalformed = !TryPrepareWorldEnvelope(
                    wireData, offset, count, coalescedUnpackScratch, out world, out worldInner, out coalescedCount);
            }
            else if (originalType == 44)
            {
                worldMalformed = !StateFrameCoalesceWire.TryUnpackSlices(
                    wireData, offset, count, coalescedUnpackScratch, out coalescedCount);
            }
            else
            {
                coalescedWorld = owned ? wireData : CopyPacket(wireData, offset, count);
                worldMalformed = !IsCompletePacket(coalescedWorld);
            }
            if (worldMalformed || !from.IsValid)
            {
                // For an envelope of at least 44 bytes, the byte at offset 40 is the inner opcode;
                // this same choice of effective opcode recurs below for channel lookup and chunk
                // counting.
                ProfileInvalidPacket(originalType == 15 && count >= 44
                    ? wireData[offset + 36 + 4] : originalType);
                return;
            }
            ChannelId liveChannel;
            TransportOpcodePolicy livePolicy;
            Peer liveProbePeer;
            // Only known peers get decode accounting; the channel comes from the opcode policy
            // table, or from the live-channel fallback when the table has no entry.
            if (peers.TryGetValue(from, out liveProbePeer) && liveProbePeer != null)
            {
                liveChannel = EtgMultiplayerTransportPolicy.TryGet(
                    originalType == 15 && count >= 44
                        ? wireData[offset + 36 + 4] : originalType,
                    out livePolicy) ? livePolicy.Channel
                    : EtgMultiplayerTransportPolicy.LiveChannelFor(
                        originalType == 15 && count >= 44
                            ? wireData[offset + 36 + 4] : originalType);
                NotePeerDatagramDecoded(liveProbePeer, originalType, (byte)liveChannel);
            }

            // After the local side has left natively, every datagram is counted and dropped.
            if (localSessionLeftNatively) { nativeLeaveIgnoredPackets++; return; }

            // ----- client receiving -----
            if (IsClient)
            {
                // Only believe whoever we dialed (ignore anything else on the wire).
                if (!manualPeer.Equals(from))
                {
                    srcMismatch++;
                    if ((originalType == 15 && count >= 44 ? wireData[offset + 36 + 4] : originalType) == 78) srcMismatchChunk++;
                    return;
                }

                // A slot assignment is dropped silently unless a content fingerprint exists and
                // the catalog hello at offset 52 matches the local catalog and layout stamps.
                if (originalType == 3)
                {
                    if (LocalContentFingerprint() == 0u || !CompatCatalogHello.Matches(
                            coalescedWorld, 52, pickupWireMap.CatalogStamp, pickupWireMap.LayoutStamp))
                        return;
                }
                // Identity announcements return before the host's peer entry is touched, so they
                // do not refresh lastRx.
                if (originalType == 6) { HandleIdentityAnnouncement(coalescedWorld, from); return; }
                // A roster is accepted only when its epoch at offset 12 equals the current session
                // epoch, or 0 before the session has started.
                if (originalType == 7)
                {
                    if (BitConverter.ToUInt32(coalescedWorld, 12) !=
                        (sessionStarted ? sessionEpoch : 0u)) return;
                }
                Peer scp;
                // The host gets a peer entry on its first accepted packet, and every packet from
                // here on resets the receive timers.
                if (!peers.TryGetValue(from, out scp)) { scp = new Peer(); scp.handle = from; peers[from] = scp; }
                scp.lastRx = 0f;
                sinceLastRx = 0f;
                if (originalType == 126) { HandleRemoteLeave(); return; }
                if (originalType == 131) { HandleRestartFoyerPacket(coalescedWorld, from); return; }
                if (originalType == 15) { DispatchWorldEnvelope(wireData, from, world, worldInner, coalescedCount); return; }
                // Once the session has an epoch, world payloads must come inside a type 15
                // envelope; bare ones are dropped and counted by goop opcode.
                if (IsWorldPayload(originalType) && sessionStarted && sessionEpoch != 0u)
                {
                    unwrappedWorldDrops++;
                    if (originalType == 78) unwrappedGoopChunkDrops++;
                    else if (originalType == 77) unwrappedGoopBeginDrops++;
                    else if (originalType == 79) unwrappedGoopEndDrops++;
                    return;
                }
                // Byte 6 holds the rejection reason: 5 is a lobby removal, 2 a content mismatch
                // and 4 a protocol mismatch, and the last two tear the session down. Reason 3
                // means busy, and any other value is reported as a full session, with the link
                // left in Connecting.
                if (originalType == 8)
                {
                    var r = coalescedWorld[6];
                    if (r == 5) { AcceptLobbyRemoval(coalescedWorld); return; }
                    if (r == 4 || r == 2)
                    {
                        if (r == 2) { contentManifestRejectsReceived++; }
                        var reason = r == 2
                            ? "Content manifest mismatch (0x" + LocalContentFingerprint().ToString("X8") + ")."
                            : "Host protocol version differs; update every end.";
                        ResetLocalSessionState(); SteamSessionTeardown("rejected"); linkError = reason; return;
                    }
                    mySlot = 0; link = LinkState.Connecting;
                    linkError = r == 3 ? "The party is busy; try again after the return." : "Session full (4/4).";
                    return;
                }
                // Placed after the rejection branch, so a rejection never marks the link
                // connected.
                if (mySlot != 0) { link = LinkState.Connected; linkError = ""; }   // any host trace = host seen
                if (originalType == 14) { HandleCheckpointPacket(coalescedWorld, from); return; }
                if (originalType == 13) { HandleRecoveryHandshake(coalescedWorld, from); return; }
                if (originalType == 3)
                {
                    // Only slots 1 to 3 are accepted, and a participant id at offset 8 must be
                    // empty or our own.
                    if (coalescedWorld[5] == 0 || coalescedWorld[5] > 3) return;
                    var ackParticipant = ReadParticipantId(coalescedWorld, 8);
                    if (ackParticipant != Guid.Empty && ackParticipant != participantId) return;
                    scp.checkpointDeflate = coalescedWorld[45] != 0;
                    scp.playerShotShell = coalescedWorld[46] != 0;
                    scp.stablePoof = coalescedWorld[47] != 0;
                    bool firstAssignment = mySlot == 0;
                    bool sessionRotated = false, bindingRotated = false;
                    // The session id sits at offset 24 and the origin binding at offset 40. A
                    // nonzero binding that differs from ours counts as a rotation, and so does a
                    // session that AcceptWireSession reports as changed.
                    if (coalescedWorld.Length >= 44)
                    {
                        var announcedSession = ReadParticipantId(coalescedWorld, 24);
                        uint announcedBinding = BitConverter.ToUInt32(coalescedWorld, 40);
                        sessionRotated = AcceptWireSession(announcedSession);
                        if (sessionRotated) { clientTeamEntryGranted = false; }
                        bindingRotated = announcedBinding != 0 && announcedBinding != localOriginBinding;
                        if (firstAssignment || sessionRotated || bindingRotated) { ResetRatMazeRecoveryBaseline(); }
                        // Adopting the host's binding rotates the local incarnation and restarts
                        // the blank transaction counter.
                        if (bindingRotated)
                        {
                            localOriginBinding = announcedBinding;
                            RotateLocalIncarnation("host-binding");
                            blankTransactionCounter = 0;
                        }
                        if (sessionRotated || bindingRotated)
                        {
                            ClearStatusCrystals();
                            // A binding-only rotation passes "slot-assignment", which keeps the
                            // poof and kick dedupe maps that a wire-session rotation clears.
                            ResetRemotePoseState(sessionRotated ? "wire-session" : "slot-assignment");
                            BeginRecoveryBarrier(sessionRotated ? "wire-session" : "slot-assignment", 1);
                        }
                    }
                    // Mode 2 demands a host resume unless one already finished for this epoch;
                    // that overrides client recovery and drops any pending journal.
                    if (coalescedWorld[6] == 2u)
                    {
                        if (!sessionStarted || clientHostResumeCompletedEpoch != sessionEpoch)
                        {
                            clientHostResumeRequired = true; clientRecoveryRequired = false;
                            pendingClientJournal = null;
                        }
                    }
                    // Mode 1 demands client recovery only when no host resume is pending and
                    // recovery hasn't finished for this epoch.
                    if (coalescedWorld[6] == 1 && !clientHostResumeRequired)
                    {
                        if (!sessionStarted || clientRecoveryCompletedEpoch != sessionEpoch)
                            clientRecoveryRequired = true;
                    }
                    if (sessionRotated || bindingRotated || mySlot != coalescedWorld[5])
                    {
                        ClearLocalActiveItemBinding(
                            mySlot, coalescedWorld[5], sessionRotated);
                    }
                    // Also removes any remote player entry that occupies the slot we now own.
                    if (mySlot != coalescedWorld[5])
                    {
                        mySlot = coalescedWorld[5]; lastSentIdentity = 255;
                        RemoveRemotePlayer(mySlot);
                        LogBoth("Host assigned us slot " + mySlot);
                    }
                    link = LinkState.Connected; linkError = "";
                    if (clientRecoveryRequired) TryMatchCrossTransportClientJournal();
                    // Mid-run join: with a lobby load mask of 0b0011 and mySlot 2, bit 0b0100 is
                    // clear, so the barrier is skipped and input is released.
                    if (lobbyLoadMembers != 0 && !lobbyGameplayBegun && mySlot > 0
                        && (lobbyLoadMembers & (1 << mySlot)) == 0)
                    {
                        lobbyLoadMembers = 0; lobbyGameplayBegun = true; lobbyGameplayBeginSeen = true;
                        ReleaseLobbyLoadInput();
                        LogBoth("MIDRUN-FLOOR1-BARRIER-BYPASS slot=" + mySlot + " via=slot-assign");
                    }
                    // A pending hot-join warp is cancelled when the current floor is generation 1
                    // and its lobby mask already includes our slot.
                    if (clientHotJoinWarpPending && currentFloorDescriptor != null
                        && currentFloorDescriptor.generation == 1 && mySlot > 0
                        && (currentFloorDescriptor.lobbyMembers & (1 << mySlot)) != 0)
                    { clientHotJoinWarpPending = false; clientHotJoinWarpFloor = 0; }
                    // OR-assigned, so a later assignment with byte 44 unset does not revoke entry.
                    clientTeamEntryGranted |= coalescedWorld[44] == 1;
                    if (firstAssignment)
                    {
                        clientReadyAdvertisedEpoch = 0u;
                        clientReadyAdvertisedFloor = -1;
                    }
                    // Ties the pending floor wait to the session and slot granted on this first
                    // assignment.
                    if (firstAssignment && clientFloorWait != null)
                    {
                        clientFloorWaitWire = wireSessionId;
                        clientFloorWaitSlot = mySlot;
                    }
                    return;
                }
                if (originalType == 7) { ApplyRoster(coalescedWorld); return; }
                if (originalType == 166) { AcceptLobbyState(coalescedWorld); return; }
                if (originalType == 170) { AcceptLobbyGameplayBegin(coalescedWorld); return; }
                if (originalType == 171) { AcceptLobbyKick(coalescedWorld); return; }
                if (originalType == 197) { HandleFoyerShortcutSyncClient(coalescedWorld); return; }
                if (IsPlayerPacket(originalType)) { ApplyRemotePlayerPacket(coalescedWorld, coalescedWorld[5], from); return; }
                if (originalType == 44) { DispatchStateCoalescedBatch(wireData, from, true, coalescedCount); return; }
                // Every opcode not matched above goes to the generic world handler.
                HandleWorldPacket(coalescedWorld, from);
                return;
            }

            // ----- host receiving -----
            if (HandleRemovedPeerPacket(wireData, from, offset)) { return; }
            if (originalType == 6) { HandleIdentityAnnouncement(coalescedWorld, from); return; }
            if (originalType == 9)
            {
                HandleParticipantHello(coalescedWorld, from);
                // The pending-handshake entry is cleared only when the hello has produced a peer
                // or a pending removal for this handle.
                if (pendingInboundHandshakeAt.Count != 0
                    && (peers.ContainsKey(from) || HasPendingLobbyRemovalForHandle(from)))
                    pendingInboundHandshakeAt.Remove(from);
                return;
            }
            if (originalType == 165) { AcceptLobbyReady(coalescedWorld, from); return; }
            if (originalType == 167) { AcceptLobbyAck(coalescedWorld, from); return; }
            if (originalType == 168) { AcceptLobbyName(coalescedWorld, from); return; }
            if (originalType == 169) { AcceptFoyerReady(coalescedWorld, from); return; }
            if (originalType == 197) { HandleFoyerShortcutSyncHost(coalescedWorld, from); return; }
            if (originalType == 13) { HandleRecoveryHandshake(coalescedWorld, from); return; }
            if (originalType == 14) { HandleCheckpointPacket(coalescedWorld, from); return; }
            if (originalType == 15) { DispatchWorldEnvelope(wireData, from, world, worldInner, coalescedCount); return; }
            if (originalType == 12) { HandleFloorReady(coalescedWorld, from); return; }
            // Type 20 is handled only before the session has an epoch; after that it fails the
            // player-packet check below and is dropped.
            if (originalType == 20 && (!sessionStarted || sessionEpoch == 0u))
            {
                HandleClientWorldPacket(coalescedWorld, from); return;
            }
            if (originalType == 126) { HandlePeerLeaveRequest(from); return; }
            if (!IsPlayerPacket(originalType)) return;

            Peer rp;
            bool fresh = false;
            // Unknown senders are admitted only while hosting an unstarted lobby; three existing
            // peers plus the host fill it, and the newcomer gets a type 8 rejection.
            if (!peers.TryGetValue(from, out rp))
            {
                if (!hosting || sessionStarted) return;   // ignore strays outside the lobby
                if (peers.Count >= 3)
                {
                    sessionFullRejections++;
                    SendTo(BuildPacket(8, 0, Vector3.zero, 1, 0, 0), from); return;
                }
                rp = new Peer(); rp.handle = from; peers[from] = rp; fresh = true;
                LogBoth("Player pinged us: " + from + " (session OPEN)");
            }
            rp.lastRx = 0f;
            sinceLastRx = 0f;
            // A peer in recovery still refreshes its timers, but its player packets are not
            // applied.
            if (rp.recoveryRequired) return;

            if (!hosting) return;
            // A slot is given out on the first player packet, and only to a content-verified peer;
            // otherwise the peer is retired and sent a type 8 rejection. NextFreeSlot returning 0
            // means no slot is left.
            if (rp.assignedSlot == 0)
            {
                // fresh peers are NOT on the roster until now
                if (!rp.contentVerified)
                {
                    contentManifestRejections++; RemovePeerAndRetire(from);
                    SendTo(BuildPacket(8, 0, Vector3.zero, 2, 0, 0), from); return;
                }
                rp.assignedSlot = NextFreeSlot();
                if (rp.assignedSlot == 0) { RemovePeerAndRetire(from); sessionFullRejections++; SendTo(BuildPacket(8, 0, Vector3.zero, 1, 0, 0), from); return; }
                rosterRevision++;
                fresh = true;
                LogBoth("Session OPEN - assigned slot " + rp.assignedSlot + " to " + from);
            }
            // Resends the assignment when the peer is new, or when its packet claims a slot (byte
            // 5) other than the one the host assigned.
            if (fresh || (coalescedWorld[5] != rp.assignedSlot)) SendTo(BuildSlotAssignment(rp), from);
            // The host-assigned slot is used here, not the one the packet claims.
            ApplyRemotePlayerPacket(coalescedWorld, rp.assignedSlot, from);
            // Relay to every OTHER client so everyone sees everyone.
            RelayPlayerPacket(coalescedWorld, rp.assignedSlot, from);
            // Only newly admitted or newly slotted peers trigger a roster broadcast.
            if (fresh) BroadcastRoster();
            link = LinkState.Connected;
            linkError = "";
        }

        // ---------------- remote pose state ----------------

        private void ResetRemotePoseSpatialState(Peer player)
        {
            bool hadPose = player.hasPos;
            player.history.Clear();
            player.hasPos = false;
            ResetRemoteRoomState(player);
            player.velocity = Vector2.zero;
            player.prevNetPos = player.netPos = player.lastPos = Vector3.zero;
            player.lastPacketTime = player.lastPoseRenderTime = player.poseUpdatedAt = -99f;
            player.hasPoseSourceTick = false;
            if (hadPose)
                LogPoseAvailability(player, false, "reset",
                    player.poseGate.Watermark.HasPoseSeq ? (uint)player.poseGate.Watermark.PoseSeq : 0u);
        }

        private void LogPoseAvailability(Peer player, bool available, string reason, uint seq)
        {
            LogBoth("pose availability slot=" + player.assignedSlot + " hasPos "
                + (available ? "false->true" : "true->false") + " reason=" + reason
                + " seq=" + seq + " floor=" + player.floor);
        }

        /// <summary>
        /// Clears shared co-op signals and the listed effect presentations, then resets every
        /// remote player's watermark under its own origin binding and the current session key.
        /// After that it clears each player's spatial state.
        /// </summary>
        private void ResetRemotePoseState(string reason)
        {
            coopSignals.Clear();
            ClearSuperhotClock();
            ClearCompanionPetting();
            ClearPlayerBurnBurst();
            ClearPlayerCosmic();
            ClearCompatPersistentVisuals();
            ClearPlayerBattleStandard();
            ClearPlayerRageFace();
            ClearPlayerJetpack();
            ClearGunLight();
            ClearTalkingGun();
            ClearBlackHolePresentation();
            ClearInstantSingleVisual();
            ClearCompatProjectileImpactVfx();
            // The "slot-assignment" reason keeps the poof and kick dedupe maps and passes false to
            // the world-point VFX reset; every other reason clears them.
            if (reason != "slot-assignment")
            {
                playerItemPoofSeen.Clear();
                kickableKickAudioSeen.Clear();
            }
            // Queued poofs are counted as sends that were never connected before the queue is
            // dropped.
            playerItemPoofSendNotConnected += playerItemPoofQueue.Count;
            playerItemPoofQueue.Clear();
            ResetCompatWorldPointVfxState(reason != "slot-assignment");
            var sessionKey = new WireSessionKey(wireSessionId, sessionEpoch);
            foreach (var entry in remotePlayers)
            {
                var remote = entry.Value;
                remote.poseGate.Watermark.Reset(reason, WireProtocol.OriginKey(remote.originBinding), sessionKey);
                remote.hasLifeOrbReleasePose = false;
                ResetRemotePoseSpatialState(remote);
            }
            poseNamespaceResets++;
        }

        private void ReleasePeerPoseNamespace(Peer peer)
        {
            if (peer == null) return;
            // Resets the watermark with an empty incarnation, so the next EnsurePoseNamespace call
            // for this peer finds a mismatch and resets again.
            peer.poseGate.Watermark.Reset("connection-released", Guid.Empty, new WireSessionKey(wireSessionId, sessionEpoch));
            peer.hasLifeOrbReleasePose = false;
            ResetRemotePoseSpatialState(peer);
        }

        /// <summary>
        /// Resets a player's pose namespace only when it is out of date: either it was never reset,
        /// or its incarnation or session differs. The first reset is logged as "bind" and later
        /// ones as "rebind"; the same binding under a new epoch changes the session key and so
        /// causes a rebind.
        /// </summary>
        private void EnsurePoseNamespace(Peer player, uint binding)
        {
            var incarnation = WireProtocol.OriginKey(binding);
            var sessionKey = new WireSessionKey(wireSessionId, sessionEpoch);
            var watermark = player.poseGate.Watermark;
            if (watermark.Resets > 0 && watermark.Incarnation.Equals(incarnation) && watermark.Session.Equals(sessionKey))
                return;
            player.poseGate.Watermark.Reset(player.poseGate.Watermark.Resets > 0 ? "rebind" : "bind", incarnation, sessionKey);
            player.hasLifeOrbReleasePose = false;
            ResetRemotePoseSpatialState(player);
            poseNamespaceResets++;
        }

        /// <summary>
        /// 32-bit FNV-1a over the raw bit patterns of the three floats and then the four bytes, so
        /// 0.0 and -0.0 hash differently; a zero result is turned into 1.
        /// </summary>
        private static uint PayloadHash(float x, float y, float z, byte flags, byte clip, byte frame, byte sprX)
        {
            uint hash = 2166136261u;
            hash = (hash ^ (uint)BitConverter.ToInt32(BitConverter.GetBytes(x), 0)) * 16777619u;
            hash = (hash ^ (uint)BitConverter.ToInt32(BitConverter.GetBytes(y), 0)) * 16777619u;
            hash = (hash ^ (uint)BitConverter.ToInt32(BitConverter.GetBytes(z), 0)) * 16777619u;
            hash = (hash ^ flags) * 16777619u;
            hash = (hash ^ clip) * 16777619u;
            hash = (hash ^ frame) * 16777619u;
            hash = (hash ^ sprX) * 16777619u;
            return hash != 0u ? hash : 1u;
        }

        private static uint PosePayloadHash(byte[] data)
        {
            // Hashes the floats at offsets 8, 12 and 16 and the bytes at 6, 7, 20 and 21, then
            // folds in every byte from offset 74 to the end; bytes 22 to 73 are left out.
            uint hash = PayloadHash(BitConverter.ToSingle(data, 8), BitConverter.ToSingle(data, 12),
                BitConverter.ToSingle(data, 16), data[6], data[7], data[20], data[21]);
            for (int i = 74; i < data.Length; i++)
                hash = (hash ^ data[i]) * 16777619u;
            return hash != 0u ? hash : 1u;
        }

        /// <summary>
        /// Takes the inner pose out of a world envelope and filters it by role. A client accepts
        /// poses only from the host, for other slots whose identity is admitted. The host accepts
        /// only from slotted, verified peers whose origin binding matches the envelope, then
        /// applies the pose and relays it to the others.
        /// </summary>
        private void ApplyEnvelopedRemotePose(byte[] packet, PeerHandle source, WireEnvelope envelope)
        {
            var inner = poseReceiveBuffer.Rent(envelope.InnerLength);
            try
            {
                Array.Copy(packet, envelope.InnerOffset, inner, 0, inner.Length);
                // The inner packet must carry opcode 1; anything else counts as an envelope
                // reject.
                if (inner[4] != 1) { poseDropEnvelope++; envelopeRejects++; return; }
                envelopedPosePacketsIn++;
                int slot = inner[5];
                if (slot < 0 || slot > 3) { poseDropSlot++; return; }
                poseRxBySlot[slot]++;

                if (IsClient)
                {
                    if (!source.Equals(manualPeer)) { poseDropClientNotHost++; envelopeOriginRejects++; return; }
                    // The host can echo our own slot back to us, and that echo is dropped.
                    if (mySlot > 0 && slot == mySlot) { poseDropClientOwnSlot++; return; }
                    Peer remote;
                    if (!remotePlayers.TryGetValue(slot, out remote)
                        || !RemoteIdentityAdmitted(slot, envelope.OriginBindingId, remote))
                    {
                        poseDropClientIdentity++; envelopeOriginRejects++; return;
                    }
                    ApplyRemotePose(inner, remote, source, envelope.OriginBindingId);
                    return;
                }

                Peer sender;
                if (!hosting || !peers.TryGetValue(source, out sender) || sender.assignedSlot <= 0
                    || !sender.contentVerified || sender.recoveryRequired || sender.transportRecoveryPending)
                {
                    poseDropHostLink++; envelopeOriginRejects++; return;
                }
                // A zero binding on the sender never matches, so poses are held back until the
                // peer has a binding.
                if (sender.originBinding == 0u || envelope.OriginBindingId != sender.originBinding)
                {
                    poseDropHostBinding++; envelopeOriginRejects++; return;
                }
                Peer player;
                if (!remotePlayers.TryGetValue(sender.assignedSlot, out player)
                    || !RemoteIdentityAdmitted(sender.assignedSlot, sender.originBinding, player))
                {
                    poseDropHostIdentity++; envelopeOriginRejects++; return;
                }
                // The stored handle and binding follow the verified sender, and the sender's
                // assigned slot is used in place of the inner slot byte, which only feeds the
                // per-slot receive counters.
                player.handle = source;
                player.originBinding = sender.originBinding;
                ApplyRemotePose(inner, player, source, sender.originBinding);
                // The 16-bit value at offset 22 of the inner pose is passed to the relay.
                RelayRemotePose(inner, sender.assignedSlot, source, sender.originBinding, BitConverter.ToUInt16(inner, 22));
            }
            finally
            {
                poseReceiveBuffer.Return(inner);
            }
        }
    }
}
