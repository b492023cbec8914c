/*
 * Drains inbound datagrams each frame under a time and count budget, and paints remote players'
 * costumes and override colours on their ghost sprites. PumpReceive alternates fresh transport
 * reads with a bounded deferred backlog. Datagrams past a soft deadline, or arriving behind a
 * backlog, are queued unless budget-exempt, and each handled datagram goes to HandlePacket with
 * its measured queue delay. ApplyRemoteOverrideColor and ApplyRemoteCostume read per-slot state
 * from coopLives, ghostCostumes and remotePresentations, which ClearGhosts wipes together with the
 * other ghost tables. EnforceWindowArrangement keeps the game window at its configured size and,
 * when requested, at a fixed position behind other windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        private SteamSocketsTransport steamSocketsTransport;
        /// <summary>
        /// Counts datagrams taken from the socket path that passed validation and authorization,
        /// whether later handled or deferred.
        /// </summary>
        private long packetsIn;

        /// <summary>
        /// Window settings read by EnforceWindowArrangement; the two Logged flags make the success
        /// and failure messages print at most once each.
        /// </summary>
        private bool wantWindow;
        private bool wantWindowPosition;
        private bool windowPlacedLogged;
        private bool windowPlaceFailLogged;
        private int winW;
        private int winH;
        private int winX;
        private int winY;

        /// <summary>
        /// Counters updated by PumpReceive: inner type 0x10 reads, fatal and rejected receive
        /// results, and Steam messages received across pumps.
        /// </summary>
        private long snapReadFromSocket;
        private long receiveFatal;
        private long receiveRejected;
        private long receivePhys;

        /// <summary>
        /// Incremented once per pump that ends with Steam messages still staged.
        /// </summary>
        private long receiveStagedFrames;
        private int receiveStaged;  // instantaneous staged depth at health-sample time

        /// <summary>
        /// Counted by ApplyRemoteCostume: successful library swaps, and swaps that could not happen
        /// or threw.
        /// </summary>
        private long costumeSwaps;
        private long costumeMissing;

        private static readonly int RemoteOverrideColorId;
        private static readonly int RemoteFlatColorId;
        private static readonly int RemoteSpecialFlagsId;
        private static readonly Color GhostFormColor;
        /// <summary>
        /// Applied counts every call that found the property, not only calls that changed it;
        /// Changes counts calls where the colour shown for the peer differed from the last one
        /// recorded.
        /// </summary>
        private long remoteOverrideColorApplied;
        private long remoteOverrideColorMissing;
        private long remoteOverrideColorChanges;

        private long remoteFlatColorApplied;
        private long remoteFlatColorMissing;
        private long remoteFlatColorChanges;

        /// <summary>
        /// Byte cap on the deferred backlog (2,097,152 bytes, i.e. 2 MiB); the queue is also capped
        /// at 1024 entries in PumpReceive.
        /// </summary>
        private const long DeferredQueueByteCapacity = 2097152L;
        private const int SettlementMissingOffset = 73;
        private const double SteamSocketsConnectTimeoutSeconds = 20d;
        /// <summary>
        /// Sum of count over the packets in deferredDatagrams; it is clamped at zero wherever it is
        /// decremented.
        /// </summary>
        private long deferredQueueBytes;

        // pump = how each datagram was consumed, deferred = how the queue drained.
        private long pumpDeferred, pumpOverflow, pumpHardStop, pumpOverflowBytes, pumpUnattributed;
        /// <summary>
        /// How many deferred packets, and how many of their bytes, were dequeued by PumpReceive,
        /// including ones later skipped as closed, unauthorized or stale.
        /// </summary>
        private long deferredDrainedPackets, deferredDrainedBytes;
        /// <summary>
        /// Time of the last logged slow socket packet, used to limit those log lines to one per
        /// second.
        /// </summary>
        private float slowPacketLogAt;

        /// <summary>
        /// Per-type pump counters for inner types 0x4E, 0x4D and 0x48/0x49/0x86: dropped on backlog
        /// overflow, deferred, read, handed to HandlePacket, and undrained transport bytes summed
        /// across frames.
        /// </summary>
        private long goopChunkBacklogDrops;
        private long goopChunkPumpDeferred;
        private long goopChunkReadFromSocket;
        private long goopChunkHandedToPacket;
        private long goopChunkPumpLeftover;
        /// <summary>
        /// Both peaks get the same update here from the transport's pending bytes left after a
        /// pump.
        /// </summary>
        private long pumpFramesWithLeftover;
        private int pumpLeftoverPeak;
        private int pumpLeftoverEpochPeak;
        private long goopBaselineBacklogDrops;
        private long goopOpBacklogDrops;
        private bool pastSceneActive;

        private readonly Dictionary<int, byte> ghostIdentity = new Dictionary<int, byte>();
        private readonly Dictionary<int, double> lastFlashDamage = new Dictionary<int, double>();
        private readonly Dictionary<int, Shader> metalSkinOriginalShader = new Dictionary<int, Shader>();
        private readonly Dictionary<int, bool> metalSkinLast = new Dictionary<int, bool>();
        private readonly Dictionary<int, GhostBody> ghostBodies = new Dictionary<int, GhostBody>();

        /// <summary>
        /// Requires p.assignedSlot to index coopLives and the presentation table; any exception is
        /// counted into remoteOverrideColorMissing instead of propagating.
        /// </summary>
        private void ApplyRemoteOverrideColor(Peer p, tk2dBaseSprite body) {
            if (body == null || body.renderer == null) return;
            try {
                body.usesOverrideMaterial = true;
                var mat = body.renderer.material;
                var presentation = PresentationFor(p.assignedSlot);
                CoopLife coopLife;
                // A slot counts as ghost form only when it has a coop life entry marked downed.
                bool inGhostForm = coopLives.TryGetValue(p.assignedSlot, out coopLife) && coopLife.downed;
                // Leaving ghost form (or the material changed): put the original shader flag back.
                if (presentation.ghostMaterial != null && (!inGhostForm || presentation.ghostMaterial != mat)) {
                    // Runs before the entering step, so if the sprite's material changed while
                    // still downed the old material gets its flag back and the new one is captured
                    // in this same call.
                    RestoreRemoteGhostFormMaterial(presentation);
                }
                // Entering ghost form: remember the shader flag and switch the ghost shader path on.
                if (inGhostForm && presentation.ghostMaterial == null) {
                    // The original x component of the special-flags vector is saved so
                    // RestoreRemoteGhostFormMaterial can put it back; materials without the
                    // property are left untouched.
                    if (mat != null && mat.HasProperty(RemoteSpecialFlagsId)) {
                        var vec = mat.GetVector(RemoteSpecialFlagsId);
                        presentation.ghostMaterial = mat;
                        presentation.ghostShaderFlag = vec.x;
                        vec.x = 1f;
                        mat.SetVector(RemoteSpecialFlagsId, vec);
                    }
                }
                if (mat != null && mat.HasProperty(RemoteOverrideColorId)) {
                    // The hurt flash shows only while not downed and until
                    // presentation.hurtFlashUntil, measured in unscaled time.
                    var isDamaged = !inGhostForm && Time.unscaledTime < presentation.hurtFlashUntil;
                    // Priority is ghost form (fully clear), then hurt flash (white at 0.85 alpha),
                    // then the peer's sent override colour, else white with zero alpha.
                    var overrideColor =
                        inGhostForm ? Color.clear
                        : isDamaged ? new Color(1f, 1f, 1f, 0.85f)
                        : (p.hasRemoteOverrideColor ? p.remoteOverrideColor : new Color(1f, 1f, 1f, 0f));
                    // Writes only when the value differs, so an unchanged colour costs a read but
                    // no material update.
                    if (mat.GetColor(RemoteOverrideColorId) != overrideColor) mat.SetColor(RemoteOverrideColorId, overrideColor);
                    remoteOverrideColorApplied++;
                    p.remoteOverrideColorShown = true;
                    if (p.remoteOverrideColorShownValue != overrideColor) {
                        p.remoteOverrideColorShownValue = overrideColor;
                        remoteOverrideColorChanges++;
                    }
                } else remoteOverrideColorMissing++;

                if (mat != null && mat.HasProperty(RemoteFlatColorId)) {
                    // Ghost form uses GhostFormColor; otherwise the peer's flat colour, or
                    // all-zero transparent black when none was sent.
                    var flat = inGhostForm ? GhostFormColor
                        : (p.hasRemoteFlatColor ? p.remoteFlatColor : new Color(0f, 0f, 0f, 0f));
                    if (mat.GetColor(RemoteFlatColorId) != flat) mat.SetColor(RemoteFlatColorId, flat);
                    remoteFlatColorApplied++;
                    p.remoteFlatColorShown = true;
                    if (p.remoteFlatColorShownValue != flat) {
                        p.remoteFlatColorShownValue = flat;
                        remoteFlatColorChanges++;
                    }
                } else remoteFlatColorMissing++;
            }
            catch (Exception) { remoteOverrideColorMissing++; }
        }

        /// <summary>
        /// Requires presentation.ghostMaterial to be non-null; callers check that before calling,
        /// and clearing it afterwards marks the slot as no longer in ghost form.
        /// </summary>
        private static void RestoreRemoteGhostFormMaterial(RemotePresentation presentation) {
            var vec = presentation.ghostMaterial.GetVector(RemoteSpecialFlagsId);
            vec.x = presentation.ghostShaderFlag;
            presentation.ghostMaterial.SetVector(RemoteSpecialFlagsId, vec);
            presentation.ghostMaterial = null;
        }

        /// <summary>
        /// Returns null when no child animator has any clips; among equal clip counts the first
        /// animator found wins.
        /// </summary>
        private static tk2dSpriteAnimator PrefabBodyAnimator(GameObject prefab) {
            // The named body sprite carries the full rig library; otherwise take the animator with the most clips.
            var animators = prefab.GetComponentsInChildren<tk2dSpriteAnimator>(true);
            // Inactive children are included because GetComponentsInChildren is called with true.
            for (int i = 0; i < animators.Length; i++)
                if (animators[i].gameObject.name == "PlayerSprite") return animators[i];
            int best = 0; tk2dSpriteAnimator chosen = null;
            for (int i = 0; i < animators.Length; i++) {
                int n = animators[i].Library != null && animators[i].Library.clips != null ? animators[i].Library.clips.Length : 0;
                if (n > best) { best = n; chosen = animators[i]; }
            }
            return chosen;
        }
        // --- Costume swap ---
        private void ApplyRemoteCostume(Peer p, tk2dSpriteAnimator anim) {
            // Slots without a recorded costume entry are skipped.
            GhostCostume g;
            if (!ghostCostumes.TryGetValue(p.assignedSlot, out g)) return;
            // Bit 64 in presClipFlags means the flags carry the costume choice in bit 8; otherwise
            // the separately sent remoteAltCostume is used. Example: flags 0x48 gives alt, 0x40
            // gives base, and 0x08 alone falls back to remoteAltCostume.
            bool alt = (p.presClipFlags & 64) != 0 ? (p.presClipFlags & 8) != 0 : p.remoteAltCostume;
            // g.altApplied records the choice last swapped in, so a repeated request returns
            // before touching the animator.
            if (g.altApplied == alt) return;
            var want = alt ? g.altLibrary : g.baseLibrary;
            if (alt && g.altLibrary == null) { costumeMissing++; return; }
            // If the animator already has the wanted library, altApplied is left as is and the
            // check repeats on the next call.
            if (want == null || anim.Library == want) return;
            try {
                anim.Library = want;
                // After the library change the current clip is replayed by name, so it resolves to
                // the clip of that name in the new library.
                anim.StopAndResetFrame();
                if (anim.CurrentClip != null) anim.Play(anim.CurrentClip.name);
                g.altApplied = alt; costumeSwaps++;
            } catch (Exception ex) { costumeMissing++; LogBoth("costume swap for slot " + p.assignedSlot + " failed: " + ex.Message); }
        }

        // --- Ghost management ---
        private void ClearGhosts() {
            DrawSmoothing.ClearAll();
            ClearShadowPlayers();
            ClearGhostShots(-1);
            // Each ghost's presentation is released by its peer slot before its GameObject is
            // destroyed; null entries are only released.
            foreach (var kv in ghosts) { ReleasePresentation(PeerSlotForKey(kv.Key)); if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value); }
            ghosts.Clear();
            ghostIdentity.Clear();
            ghostShips.Clear();
            // The ship palette count is logged before the table is cleared, so it reports how many
            // slots were dropped.
            if (shipPalettes.Count > 0) LogBoth("SHIP-CLEAR slots=" + shipPalettes.Count + " pastScene=" + (pastSceneActive ? 1 : 0));
            shipPalettes.Clear();
            shipShaders.Clear();
            ghostBodies.Clear();
            ghostCostumes.Clear();
            DisposeAllRemoteGunVisuals("ghosts cleared");
            ReleaseMinimapMarkers();
            ClearGhostCorpses();
            remotePresentations.Clear();
            lastFlashDamage.Clear();
            metalSkinOriginalShader.Clear();
            metalSkinLast.Clear();
            ReleaseAllScarfMesh();
            ClearPlayerCheeseGhosts();
            ClearPlayerCardboardGhosts();
        }

        // --- Window ---
        // Keeps the game window at its configured size and behind other windows.
        private const uint SWP_SHOWWINDOW = 0x40u;

        /// <summary>
        /// Win32 SetWindowPos; here it is called with zero width and height together with a no-size
        /// flag, so only position and z-order change.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        private static readonly IntPtr HWND_BOTTOM;

        private void EnforceWindowArrangement() {
            // Does nothing unless a window size was configured.
            if (!wantWindow) return;
            float t = Time.realtimeSinceStartup;
            // During the first 20 seconds of real time the resolution is enforced every frame;
            // after that the method keeps running only while a requested position has not yet been
            // placed and logged.
            if (t > 20f) { if (!wantWindowPosition || windowPlacedLogged) return; }
            try {
                // Forces windowed mode at winW by winH whenever fullscreen or a different size is
                // detected.
                if (Screen.fullScreen || Screen.width != winW || Screen.height != winH) Screen.SetResolution(winW, winH, false);
                // The handle lookup and placement run on every 16th frame only, when the low four
                // bits of frameCount are zero.
                if (wantWindowPosition && (Time.frameCount & 15) == 0) {
                    IntPtr h = FindOwnWindowHandle();
                    if (h != IntPtr.Zero) {
                        uint sfl = 17u;   // SWP_NOSIZE | SWP_NOACTIVATE
                        // A hidden window also gets SWP_SHOWWINDOW so placing it makes it visible.
                        if (!IsWindowVisible(h)) sfl |= SWP_SHOWWINDOW;
                        SetWindowPos(h, HWND_BOTTOM, winX, winY, 0, 0, sfl);
                        if (!windowPlacedLogged) {
                            windowPlacedLogged = true;
                            LogBoth("window placed at " + winX + "," + winY + " size " + winW + "x" + winH + " (kept behind other windows)");
                        }
                    } else if (!windowPlaceFailLogged) {
                        windowPlaceFailLogged = true;
                        Log.LogWarning("window arrangement: no top-level window found for this process");
                    }
                }
            } catch (Exception) { /* window unavailable — keep the default placement */ }
        }

        /// <summary>
        /// FIFO of received packets whose handling was postponed; the queue owns each packet until
        /// it is dequeued or released by the clear and drop methods.
        /// </summary>
        private readonly Queue<DeferredDatagram> deferredDatagrams = new Queue<DeferredDatagram>();
        private readonly Dictionary<int, RemotePresentation> remotePresentations = new Dictionary<int, RemotePresentation>();
        /// <summary>
        /// Set to the handled datagram's wait time in seconds just before each HandlePacket call in
        /// PumpReceive.
        /// </summary>
        private double pendingDatagramQueueDelay;
        private double currentDatagramQueueDelay;
        /// <summary>
        /// Set after a fresh socket read so the next loop pass drains one deferred packet, which
        /// makes reads and backlog drains alternate.
        /// </summary>
        private bool receivePreferDeferred;
        /// <summary>
        /// Re-checked when a packet is handled, so deferred packets pass the same Steam
        /// authorization as fresh ones.
        /// </summary>
        private bool AuthorizeReceivedDatagram(ReceivedPacket packet) {
            return SteamInboundStillAuthorized(packet.peer, packet.buffer, packet.offset, packet.count);
        }
        /// <summary>
        /// Releases every queued packet and resets the byte total and the alternation flag;
        /// PumpReceive calls this when the transport is not ready.
        /// </summary>
        private void ClearDeferredDatagrams() { while (deferredDatagrams.Count != 0) deferredDatagrams.Dequeue().Packet.Release(); deferredQueueBytes = 0; receivePreferDeferred = false; }
        /// <summary>
        /// Rotates the queue exactly once, dropping and releasing packets from the old peer and
        /// re-enqueueing the rest, so kept packets keep their order.
        /// </summary>
        private void DropDeferredPacketsFrom(PeerHandle old) {
            int n = deferredDatagrams.Count;
            for (int i = 0; i < n; i++) {
                var item = deferredDatagrams.Dequeue();
                if (item.Packet.peer.Equals(old)) { deferredQueueBytes -= item.Packet.count; item.Packet.Release(); }
                else deferredDatagrams.Enqueue(item);
            }
            if (deferredQueueBytes < 0) deferredQueueBytes = 0;
        }
        /// <summary>
        /// Backdates the current time by currentDatagramQueueDelay seconds, e.g. unscaledTime
        /// 100.50 with a 0.02 delay gives 100.48.
        /// </summary>
        private float SampleArrivalTime() { return Time.unscaledTime - (float)currentDatagramQueueDelay; }

        // Opcode 0x0F wraps another packet; its inner opcode sits 36 bytes further in.
        private static byte InnerTypeOf(byte[] data) { return data == null ? (byte)0 : InnerTypeOf(data, 0, data.Length); }
        /// <summary>
        /// Returns 0 for anything shorter than 8 bytes. For a wrapped packet (byte 4 is 0x0F) it
        /// needs at least 44 bytes and returns the byte at offset 40; otherwise it returns byte 4
        /// itself.
        /// </summary>
        private static byte InnerTypeOf(byte[] data, int offset, int count) {
            if (count < 8) return 0;
            byte o = data[offset + 4];
            if (o == 0x0F) return count < 44 ? (byte)0 : data[offset + 36 + 4];
            return o;
        }
        // Packets that are handled immediately instead of waiting in the bounded backlog.
        private static bool IsBudgetExemptDatagram(byte[] data, int offset, int count) {
            // Unreadable or too-short datagrams (type 0) are never exempt and so follow the normal
            // deferral rules.
            byte opcode = InnerTypeOf(data, offset, count);
            if (opcode == 0) return false;
            if (opcode == 0xBF) return true;
            // Any datagram the transport policy reports as carrying realtime state, or whose inner
            // opcode maps to the Realtime channel, is exempt before the fixed opcode list is
            // consulted.
            if (EtgMultiplayerTransportPolicy.ContainsRealtimeState(data, offset, count)) return true;
            TransportOpcodePolicy policy;
            if (EtgMultiplayerTransportPolicy.TryGet(opcode, out policy) && policy.Channel == KnownTransportChannel.Realtime) return true;
            switch (opcode) {
                case 0x01:
                case 0x10:
                case 0x11:
                case 0x13:
                case 0x1A:
                case 0x1B:
                case 0x1F:
                case 0x30:
                case 0x31:
                case 0x3D:
                case 0x48:
                case 0x49:
                case 0x4D:
                case 0x4E:
                case 0x4F:
                case 0x67:
                case 0x6F:
                case 0x72:
                case 0x78:
                case 0x7A:
                case 0x86:
                case 0xB0:
                case 0xB1:
                case 0xB2:
                case 0xB5:
                case 0xB6:
                case 0xB7:
                case 0xB8:
                case 0xB9:
                case 0xBA:
                case 0xBB:
                case 0xC1:
                case 0xC6:
                case 0xD3:
                case 0xD4:
                case 0xD5:
                case 0xE2:
                case 0xE3:
                case 0xE4:
                case 0xF4:
                case 0xF7:
                case 0xFC:
                case 0xFD:
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Monotonic clock for pump deadlines, handler timings and queue delays;
        /// PacketReceivedTicks compares Steam receive times against its elapsed seconds.
        /// </summary>
        private readonly Stopwatch profileClock = new Stopwatch();
        private bool profileEnabled = false;
        private long perfSlowReceiveFrames;
        private double perfWorstHandlerMs;
        private byte perfWorstHandlerType;

        /// <summary>
        /// Non-Steam peer handles always pass; a Steam datagram that fails the peer check is
        /// counted as both unattributed and an unexpected peer.
        /// </summary>
        private bool SteamInboundStillAuthorized(PeerHandle from, byte[] data, int offset, int count) {
            if (!IsSteamPeerHandle(from)) return true;
            if (!SteamPeerPacketAuthorized(from, data, offset, count)) {
                pumpUnattributed++;
                steamUnexpectedPeers++;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Converts the packet's receive time in seconds into Stopwatch ticks. The fallback is used
        /// for null, non-Steam or non-finite cases and when no Steam transport exists, and a time
        /// later than now is clamped to now.
        /// </summary>
        private long PacketReceivedTicks(ReceivedPacket packet, long fallback) {
            if (packet == null || !IsSteamPeerHandle(packet.peer) || steamSocketsTransport == null) return fallback;
            double receivedAt = packet.receivedAt;
            if (double.IsNaN(receivedAt) || double.IsInfinity(receivedAt)) return fallback;
            // Protect the blocking cross-frame wait from a forged future timestamp.
            double now = profileClock.Elapsed.TotalSeconds;
            return (long)(Math.Min(receivedAt, now) * Stopwatch.Frequency);
        }

        /// <summary>
        /// Incremented whenever a Steam datagram fails the peer authorization check.
        /// </summary>
        public long steamUnexpectedPeers;

        /// <summary>
        /// Counts a hard stop only when work is actually left behind, either deferred packets or a
        /// transport reporting pending receives.
        /// </summary>
        private void CountReceiveHardStop() { if (deferredDatagrams.Count > 0 || (activeTransport as IReceiveBacklogProbe)?.HasPendingReceive == true) pumpHardStop++; }

        /// <summary>
        /// Called once per frame. Stops at about 3 ms or after MaxDatagramsPerFrame reads or
        /// handled items, and starts deferring non-exempt datagrams after about 2 ms.
        /// </summary>
        private void PumpReceive() {
            // When the transport is not ready any backlog is released, not kept for later.
            if (!TransportReady) { ClearDeferredDatagrams(); return; }
            long tA = profileClock.ElapsedTicks;
            var steam = UsesSteamTransport ? steamSocketsTransport : null;
            // Baseline for counting how many Steam messages this pump pulled, used after the loop.
            long steamMessagesBeforePump = steam?.ReceiveMessagesReceived ?? 0;
            ILanDrainReceive lanPending = null; bool lanPump = false;
            double pumpStart = ProfileSeconds(tA);
            double pumpSoftDeadline = pumpStart + 0.002f;
            double pumpHardDeadline = pumpStart + 0.003f;
            // The packet currently held by the loop; it is released at the start of the next pass
            // or in finally, unless ownership moved to the deferred queue.
            ReceivedPacket lastSocketPacket = null;
            try {
                // netPackets counts every dequeue or receive attempt, including skipped ones, so
                // the loop ends even when nothing is handled; kernelBudget limits Steam message
                // notifications for the frame.
                int reads = 0, netPackets = 0, kernelBudget = MaxDatagramsPerFrame;
                bool socketQueueDrained = false;
                while (reads < MaxDatagramsPerFrame && netPackets < MaxDatagramsPerFrame) {
                    if (lastSocketPacket != null) { lastSocketPacket.Release(); lastSocketPacket = null; }
                    double now = profileClock.Elapsed.TotalSeconds;
                    // Checked before each pass, so a single slow handler can overrun the deadline
                    // by at most its own duration.
                    if (now > pumpHardDeadline) { CountReceiveHardStop(); break; }
                    bool canReceive = !socketQueueDrained && activeTransport != null && (activeTransport.State != TransportState.Inactive && activeTransport.State != TransportState.Failed);
                    int receiveSize = canReceive ? activeTransport.MaxDatagramBytes : 0;
                    // A fresh read is allowed only if the largest possible datagram could still be
                    // deferred. Example: with 1200-byte datagrams and 2,096,500 bytes queued,
                    // 2,096,500 exceeds 2,097,152 - 1200 = 2,095,952, so the loop drains the
                    // backlog instead.
                    bool fitsDeferred = receiveSize > 0 && receiveSize <= DeferredQueueByteCapacity && deferredDatagrams.Count < 1024 && !(deferredQueueBytes > DeferredQueueByteCapacity - receiveSize);
                    // Alternate one fresh socket read with one retained packet under sustained backlog.
                    if (deferredDatagrams.Count > 0 && (receivePreferDeferred || !canReceive || !fitsDeferred)) {
                        receivePreferDeferred = false;
                        netPackets++;
                        // The dequeued packet becomes lastSocketPacket so it is released on the
                        // next pass or in finally.
                        var q = deferredDatagrams.Dequeue(); var pkt = q.Packet; var q2 = pkt.peer;
                        lastSocketPacket = pkt;
                        long deferredTicks = q.ReceivedTicks;
                        int qn = pkt.count;
                        if (udpTransport != null && UsesUdpTransport && q2.endpoint != null) udpTransport.DeferredDrains++;
                        deferredQueueBytes -= qn;
                        if (deferredQueueBytes < 0) deferredQueueBytes = 0;
                        deferredDrainedPackets++; deferredDrainedBytes += qn;
                        // Packets whose owning connection has closed, that fail authorization, or
                        // whose connection token is no longer current are skipped without
                        // handling.
                        if (pkt.Owner != null && pkt.Owner.IsClosed) continue;
                        var qd = pkt.buffer; int qo = pkt.offset;
                        if (!AuthorizeReceivedDatagram(pkt)) continue;
                        if (pkt.connectionToken != 0 && (steamSocketsTransport == null || !steamSocketsTransport.IsCurrentReceivedPacket(pkt))) continue;
                        long deferredHandlerStart = profileClock.ElapsedTicks;
                        // Queue delay runs from the packet's recorded receive ticks to the start
                        // of its handler.
                        pendingDatagramQueueDelay = ProfileSeconds(deferredHandlerStart - deferredTicks);
                        HandlePacket(qd, qo, qn, q2);
                        double deferredMs = ProfileSeconds(profileClock.ElapsedTicks - deferredHandlerStart) * 1000.0;
                        if (profileEnabled) ProfileDatagram(qd, qo, qn, deferredHandlerStart, deferredTicks);
                        byte dType = InnerTypeOf(qd, qo, qn);
                        if (deferredMs > perfWorstHandlerMs) { perfWorstHandlerMs = deferredMs; perfWorstHandlerType = dType; }
                        PerfFrameItem(deferredMs);
                        // Deferred slow-packet lines are not throttled, unlike the one-per-second
                        // limit on socket packets.
                        if (deferredMs > 20.0) LogBoth("SLOW PACKET (deferred) outer=0x" + (qn > 4 ? qd[qo + 4].ToString("X2") : "??") + " inner=0x" + dType.ToString("X2") + " len=" + qn + " ms=" + deferredMs.ToString("0"));
                        reads++;
                        continue;
                    }
                    // With nothing deferred left to drain, a closed transport or a full backlog
                    // ends the pump; only the full-backlog case counts as a hard stop.
                    if (!canReceive || !fitsDeferred) {
                        if (canReceive) CountReceiveHardStop();
                        break;
                    }
                    receivePreferDeferred = true;
                    var lanReceive = activeTransport as ILanDrainReceive;
                    if (lanReceive == null && UsesUdpTransport && udpTransport != null) ProfileKernelPendingBytes(udpTransport.PendingBytes);
                    double physStart = profileClock.Elapsed.TotalSeconds;
                    if (physStart > pumpHardDeadline) { CountReceiveHardStop(); break; }
                    bool enforceDeadline = physStart > pumpSoftDeadline;
                    long steamCountBefore = 0;
                    // Steam budget accounting applies when Steam is the active transport or UDP is
                    // in use alongside it.
                    bool isSteamCounted = steam != null && (activeTransport == steam || UsesUdpTransport);
                    if (isSteamCounted) {
                        // Stop socket reads when the per-frame budget is spent and staging is empty.
                        if (kernelBudget <= 0 && steam.StagedCount == 0) {
                            // With Steam active, the socket is treated as drained so remaining
                            // passes only drain the backlog; under UDP the Steam batch limit is
                            // zeroed and the receive still proceeds.
                            if (activeTransport == steam) { socketQueueDrained = true; continue; }
                            steam.SetReceiveBatchLimit(0);
                        } else {
                            // Limits the Steam batch to the smaller of remaining budget and free
                            // staging slots. Example: budget 64, capacity 256, staged 250 gives a
                            // limit of 6.
                            int stageRoom = steam.StagingCapacity - steam.StagedCount;
                            steam.SetReceiveBatchLimit(kernelBudget < stageRoom ? kernelBudget : stageRoom);
                        }
                        steamCountBefore = steam.ReceiveMessagesReceived;
                    }
                    netPackets++;
                    // A new LAN drain receiver resets lanPump; the flag is then carried by ref
                    // across calls to the same receiver within this pump.
                    if (!ReferenceEquals(lanPending, lanReceive)) { lanPending = lanReceive; lanPump = false; }
                    ReceiveResult result = lanReceive == null ? activeTransport.Receive(out lastSocketPacket) : lanReceive.Receive(out lastSocketPacket, ref lanPump);
                    if (isSteamCounted) {
                        // Spends the budget by the notifications actually received, clamped so it
                        // never drops below zero.
                        long notifications = steam.ReceiveMessagesReceived - steamCountBefore;
                        kernelBudget -= (int)Math.Min(kernelBudget, Math.Max(0L, notifications));
                    }
                    if (result == ReceiveResult.Fatal) { receiveFatal++; CountReceiveHardStop(); break; }
                    if (result == ReceiveResult.Rejected) { receiveRejected++; continue; }
                    // Any other result, or a packet result with no packet, means the transport has
                    // nothing more this frame.
                    if (result != ReceiveResult.Packet || lastSocketPacket == null) { socketQueueDrained = true; continue; }
                    var from = lastSocketPacket.peer; var data = lastSocketPacket.buffer; int offset = lastSocketPacket.offset, count = lastSocketPacket.count;
                    // Range check against the buffer before any byte is read, written to avoid
                    // overflow in offset + count.
                    if (data == null || offset < 0 || count < 0 || offset > data.Length - count) { receiveRejected++; continue; }
                    if (!from.IsValid) { pumpUnattributed++; continue; }
                    if (!AuthorizeReceivedDatagram(lastSocketPacket)) continue;
                    // Steam packets carry their own receive time; others fall back to the current
                    // clock, giving a queue delay near zero.
                    long packetTicks = PacketReceivedTicks(lastSocketPacket, profileClock.ElapsedTicks);
                    packetsIn++;
                    byte pkType = InnerTypeOf(data, offset, count);
                    if (pkType == 0x4E) goopChunkReadFromSocket++;
                    if (pkType == 0x10) snapReadFromSocket++;
                    PerfReceiveBytes(count);
                    // Exempt datagrams are handled at once even behind a backlog; others are
                    // deferred so they keep their order after earlier queued packets.
                    if ((enforceDeadline || deferredDatagrams.Count > 0) && !IsBudgetExemptDatagram(data, offset, count)) {
                        // Past the soft deadline or behind a backlog: retain the packet, or stop when the queue is full.
                        if (deferredDatagrams.Count >= 1024 || deferredQueueBytes + count > DeferredQueueByteCapacity) {
                            // An overflowing datagram is dropped and not enqueued; it stays in
                            // lastSocketPacket and is released in finally.
                            pumpOverflow++; pumpOverflowBytes += count;
                            if (pkType == 0x4E) goopChunkBacklogDrops++;
                            if (pkType == 0x4D) goopBaselineBacklogDrops++;
                            if (pkType == 0x48 || pkType == 0x49 || pkType == 0x86)
                                goopOpBacklogDrops++;
                            // Drops of types the policy does not mark loss-tolerant are reported
                            // with the peer, which may be null if the sender is not in peers.
                            if (!EtgMultiplayerTransportPolicy.IsLossTolerant(pkType)) {
                                Peer droppedFrom;
                                peers.TryGetValue(from, out droppedFrom);
                                NoteUntoleratedDrop(droppedFrom, pkType, "receive-backlog-overflow");
                            }
                            CountReceiveHardStop();
                            break;
                        }
                        // Enqueuing clears lastSocketPacket, so ownership passes to the queue and
                        // the packet is not released here.
                        pumpDeferred++; if (pkType == 0x4E) goopChunkPumpDeferred++;
                        ProfileDeferred();
                        deferredDatagrams.Enqueue(new DeferredDatagram(lastSocketPacket, packetTicks)); deferredQueueBytes += count; lastSocketPacket = null;
                        reads++;
                        continue;
                    }
                    double enA = UnityEngine.Time.realtimeSinceStartup;
                    // Wait time is clamped at zero in case the recorded ticks are ahead of the
                    // clock.
                    pendingDatagramQueueDelay = Math.Max(0.0, ProfileSeconds(profileClock.ElapsedTicks - packetTicks));
                    if (pkType == 0x4E) goopChunkHandedToPacket++;
                    long tB = profileClock.ElapsedTicks;
                    HandlePacket(data, offset, count, from);
                    double pkMs = (UnityEngine.Time.realtimeSinceStartup - enA) * 1000.0;
                    PerfFrameItem(pkMs);
                    if (profileEnabled) ProfileDatagram(data, offset, count, tB, packetTicks);
                    if (pkMs > perfWorstHandlerMs) { perfWorstHandlerMs = pkMs; perfWorstHandlerType = pkType; }
                    // At most 8 samples of handlers over 2 ms are kept in slowHandlerSamples.
                    if (pkMs > 2.0 && slowHandlerSamples.Count < 8)
                        slowHandlerSamples.Add(pkMs.ToString("0.00") + "@0x" + pkType.ToString("X2") + " len=" + count);
                    if (pkMs > 20.0 && UnityEngine.Time.unscaledTime - slowPacketLogAt > 1f) {
                        slowPacketLogAt = UnityEngine.Time.unscaledTime;
                        LogBoth("SLOW PACKET outer=0x" + (count > 4 ? data[offset + 4].ToString("X2") : "??") + " inner=0x" + pkType.ToString("X2") + " len=" + count + " ms=" + pkMs.ToString("0.00"));
                    }
                    reads++;
                }
            } catch (SocketException) { /* transient */
            } catch (ObjectDisposedException) { } // socket shutdown race
            finally { if (lastSocketPacket != null) lastSocketPacket.Release(); }
            // Steam statistics are taken after the loop so they also cover pumps that stopped
            // early or threw.
            if (steam != null) {
                long steamMessagesThisPump = steam.ReceiveMessagesReceived - steamMessagesBeforePump;
                if (steamMessagesThisPump > 0) receivePhys += steamMessagesThisPump;
                receiveStaged = steam.StagedCount;
                if (receiveStaged > 0) receiveStagedFrames++;
            }
            var lan = activeTransport as ILanDrainReceive;
            // Leftover is zero without a UDP transport, or when the active LAN drain receiver set
            // lanPump in this pump; otherwise it is the UDP transport's pending bytes.
            int leftover = udpTransport == null || (lan != null && lanPump && ReferenceEquals(lanPending, lan)) ? 0
                : udpTransport.PendingBytes;
            if (leftover > 0) {
                if (lan != null) ProfileKernelPendingBytes(leftover);
                pumpFramesWithLeftover++;
                if (leftover > pumpLeftoverPeak) pumpLeftoverPeak = leftover;
                if (leftover > pumpLeftoverEpochPeak) pumpLeftoverEpochPeak = leftover;
                goopChunkPumpLeftover += leftover;
            }
            double pumpMs = ProfileSeconds(profileClock.ElapsedTicks - tA) * 1000.0;
            PerfReceive(pumpMs);
            // A pump taking more than 2.5 ms in total counts as a slow receive frame.
            if (pumpMs > 2.5) perfSlowReceiveFrames++;
        }
    }
}
