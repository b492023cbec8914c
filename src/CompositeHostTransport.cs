/*
 * Routes one host's traffic across a UDP backend and a Steam backend by remembering, per peer id,
 * which backend that peer last arrived through. Receives write that origin into a shared map.
 * Sends, batch sends, connection and congestion probes and closes read it through GetPeerOrigin,
 * which falls back to an endpoint-based guess when nothing is recorded. Each receive call flips
 * which backend is polled first, and a caller-held lanDrained flag lets a drain loop stop polling
 * UDP once it has reported empty. A small timer struct at the end decides when idle broadcasts go
 * out, including a short burst right after activity stops.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    /// <summary>
    /// Simultaneous host transport: LAN UDP peers and Steam P2P peers sit
    /// behind ONE host node (one SessionHost, one manifest, one authority).
    /// Each peer keeps its origin (its handle's transport), so outbound
    /// traffic goes to the backend that peer actually arrived through, and
    /// inbound packets are tagged with that same origin. Receives try the
    /// backends in alternating priority order — never LAN-first forever —
    /// so a busy LAN cannot starve Steam and vice versa.
    /// </summary>
    public sealed class CompositeHostTransport : ITransport, IDisposable,
        IReadySendBatch, IPeerConnectionProbe, IPeerCongestionProbe,
        IPacketRecycler, ILanDrainReceive, IReceiveBacklogProbe
    {
        /// <summary>
        /// Either backend may be null; every use goes through IsBackendAlive or an explicit null
        /// check, so a host with only one backend still routes.
        /// </summary>
        private readonly ITransport udpBackend;
        private readonly ITransport steamBackend;
        /// <summary>
        /// Starts false, so the first Receive polls UDP first; every call flips it.
        /// </summary>
        private bool preferSteamNext;
        /// <summary>
        /// Keyed by peer id only. Entries are written by each successful receive and by
        /// SetPeerOrigin, and removed by ForgetPeer, Close and Dispose; a recorded entry always
        /// overrides the endpoint guess.
        /// </summary>
        private readonly Dictionary<int, PeerTransportOrigin> origins =
            new Dictionary<int, PeerTransportOrigin>();

        /// <summary>
        /// Parallel scratch buffers reused across batch sends: steamBatchScratch holds the
        /// Steam-bound entries copied out of the caller's array, and steamBatchIndices holds their
        /// positions there, so results can be written back. Both start at 16 and grow together.
        /// </summary>
        private SteamSocketSend[] steamBatchScratch = new SteamSocketSend[16];
        private int[] steamBatchIndices = new int[16];

        public CompositeHostTransport(ITransport udp, ITransport steam)
        {
            udpBackend = udp;
            steamBackend = steam;
        }

        public bool HasUdp { get { return IsBackendAlive(udpBackend); } }
        public bool HasSteam { get { return IsBackendAlive(steamBackend); } }
        /// <summary>
        /// A backend that does not implement IReceiveBacklogProbe counts as having nothing pending.
        /// </summary>
        public bool HasPendingReceive
        {
            get
            {
                var udpBacklog = udpBackend as IReceiveBacklogProbe;
                var steamBacklog = steamBackend as IReceiveBacklogProbe;
                return (HasUdp && udpBacklog != null && udpBacklog.HasPendingReceive)
                    || (HasSteam && steamBacklog != null && steamBacklog.HasPendingReceive);
            }
        }

        private static bool IsBackendAlive(ITransport backend)
        {
            // Every state other than Closed or Failed counts as alive, including states before
            // listening.
            return backend != null
                && backend.State != TransportState.Closed
                && backend.State != TransportState.Failed;
        }

        public TransportState State
        {
            get
            {
                // Reports Listening while either backend lives; otherwise it surfaces UDP's own
                // dead state first, then Steam's, and Closed when neither backend exists.
                if (IsBackendAlive(udpBackend) || IsBackendAlive(steamBackend))
                {
                    return TransportState.Listening;
                }
                if (udpBackend != null) { return udpBackend.State; }
                if (steamBackend != null) { return steamBackend.State; }
                return TransportState.Closed;
            }
        }

        public int MaxDatagramBytes
        {
            get
            {
                // The smaller limit of the live backends is used, so one payload size fits either
                // path. For example, UDP 1200 and Steam 1100 gives 1100, and with only UDP alive
                // the result is 1200. Zero means no backend is alive.
                int udpLimit = IsBackendAlive(udpBackend) ? udpBackend.MaxDatagramBytes : 0;
                int steamLimit = IsBackendAlive(steamBackend) ? steamBackend.MaxDatagramBytes : 0;
                if (udpLimit > 0 && steamLimit > 0) { return Math.Min(udpLimit, steamLimit); }
                return udpLimit > 0 ? udpLimit : steamLimit;
            }
        }

        public PeerTransportOrigin GetPeerOrigin(PeerHandle peer)
        {
            // Without a recorded entry, a peer with an endpoint is guessed to be LAN. Any other
            // peer is guessed to be Steam whenever a Steam backend object exists, even a closed
            // one.
            if (!peer.IsValid) { return PeerTransportOrigin.Unknown; }
            PeerTransportOrigin recorded;
            if (origins.TryGetValue(peer.id, out recorded)) { return recorded; }
            if (peer.endpoint != null) { return PeerTransportOrigin.Lan; }
            if (steamBackend != null) { return PeerTransportOrigin.Steam; }
            return PeerTransportOrigin.Unknown;
        }

        public void SetPeerOrigin(PeerHandle peer, PeerTransportOrigin origin)
        {
            // Unknown is never stored, so it cannot overwrite a recorded origin.
            if (!peer.IsValid || origin == PeerTransportOrigin.Unknown) { return; }
            origins[peer.id] = origin;
        }

        public void ForgetPeer(PeerHandle peer)
        {
            if (peer.IsValid) { origins.Remove(peer.id); }
        }

        public bool IsPeerConnected(PeerHandle peer)
        {
            if (!peer.IsValid) { return false; }
            PeerTransportOrigin origin = GetPeerOrigin(peer);
            if (origin == PeerTransportOrigin.Lan)
            {
                // UDP has no handshake: keep the peer while the shared
                // socket lives. Idle/silence loss is decided elsewhere.
                return IsBackendAlive(udpBackend);
            }
            if (origin == PeerTransportOrigin.Steam)
            {
                if (!IsBackendAlive(steamBackend)) { return false; }
                var probe = steamBackend as IPeerConnectionProbe;
                // A live Steam backend without IPeerConnectionProbe is taken as connected for
                // every peer.
                return probe == null || probe.IsPeerConnected(peer);
            }
            return false;
        }

        /// <summary>True when this peer still has queued/unacknowledged data.</summary>
        public bool IsPeerCongested(PeerHandle peer)
        {
            // Only Steam peers can report congestion, and a Steam backend without
            // IPeerCongestionProbe reports none.
            if (!peer.IsValid || GetPeerOrigin(peer) != PeerTransportOrigin.Steam
                || !IsBackendAlive(steamBackend))
            {
                return false;   // LAN UDP has no reliable queue to back off.
            }
            var probe = steamBackend as IPeerCongestionProbe;
            return probe != null && probe.IsPeerCongested(peer);
        }

        internal void TrySendBatch(SteamSocketSend[] entries, int count)
        {
            TrySendBatchInternal(entries, count);
        }

        void IReadySendBatch.TrySendBatch(SteamSocketSend[] entries, int count)
        {
            TrySendBatchInternal(entries, count);
        }

        /// <summary>
        /// Fills each entry's Result in place. LAN entries are sent singly; Steam entries are
        /// gathered into the scratch and sent in one backend call when the backend supports
        /// IReadySendBatch. Example: for [Lan, Steam, Steam], index 0 is sent directly, indices 1
        /// and 2 go to scratch slots 0 and 1, and their results are copied back to 1 and 2.
        /// </summary>
        private void TrySendBatchInternal(SteamSocketSend[] entries, int count)
        {
            if (entries == null) { throw new ArgumentNullException("entries"); }
            if (count < 0 || count > entries.Length) { throw new ArgumentOutOfRangeException("count"); }
            if (count == 0) { return; }
            // Resolved once before the loop; when Steam is dead it is null, but those entries take
            // the NotConnected branch and never reach it.
            var steamBatch = IsBackendAlive(steamBackend)
                ? steamBackend as IReadySendBatch
                : null;
            int batchCount = 0;
            for (int i = 0; i < count; i++)
            {
                PeerHandle peer = entries[i].Peer;
                PeerTransportOrigin origin = GetPeerOrigin(peer);
                if (origin == PeerTransportOrigin.Lan)
                {
                    // A dead UDP backend yields Fatal here, whereas a dead Steam backend yields
                    // NotConnected.
                    entries[i].Result = IsBackendAlive(udpBackend)
                        ? udpBackend.TrySend(peer, entries[i].Policy, entries[i].Buffer,
                            entries[i].Offset, entries[i].Count)
                        : SendResult.Fatal;
                }
                else if (origin == PeerTransportOrigin.Steam)
                {
                    if (!IsBackendAlive(steamBackend))
                    {
                        entries[i].Result = SendResult.NotConnected;
                    }
                    else if (steamBatch != null)
                    {
                        // Both arrays double together, so scratch slot k stays paired with its
                        // recorded source index.
                        if (batchCount == steamBatchScratch.Length)
                        {
                            int expanded = steamBatchScratch.Length * 2;
                            Array.Resize(ref steamBatchScratch, expanded);
                            Array.Resize(ref steamBatchIndices, expanded);
                        }
                        steamBatchScratch[batchCount] = entries[i];
                        steamBatchIndices[batchCount] = i;
                        batchCount++;
                    }
                    else
                    {
                        entries[i].Result = steamBackend.TrySend(
                            peer, entries[i].Policy, entries[i].Buffer,
                            entries[i].Offset, entries[i].Count);
                    }
                }
                else
                {
                    // Peers whose origin cannot be determined get NotConnected rather than a guess
                    // at a backend.
                    entries[i].Result = SendResult.NotConnected;
                }
            }
            if (batchCount > 0)
            {
                // Results are copied back only if the batch call returns. The finally block resets
                // the used scratch slots to default either way, so nothing from this batch lingers
                // in the reused array.
                try
                {
                    steamBatch.TrySendBatch(steamBatchScratch, batchCount);
                    for (int i = 0; i < batchCount; i++)
                    {
                        entries[steamBatchIndices[i]].Result = steamBatchScratch[i].Result;
                    }
                }
                finally
                {
                    Array.Clear(steamBatchScratch, 0, batchCount);
                }
            }
        }

        /// <summary>
        /// Each call starts with a fresh lanDrained, so UDP is polled every time. Drain loops use
        /// the ILanDrainReceive form to carry the flag across calls instead.
        /// </summary>
        public ReceiveResult Receive(out ReceivedPacket packet)
        {
            bool lanDrained = false;
            return Receive(out packet, ref lanDrained);
        }

        ReceiveResult ILanDrainReceive.Receive(out ReceivedPacket packet, ref bool lanDrained)
        {
            return Receive(out packet, ref lanDrained);
        }

        private ReceiveResult Receive(out ReceivedPacket packet, ref bool lanDrained)
        {
            packet = null;
            if (!IsBackendAlive(udpBackend) && !IsBackendAlive(steamBackend))
            {
                return ReceiveResult.Fatal;
            }
            // The flip happens before polling, so a call that gets a packet from its first backend
            // still hands priority to the other one next time. Example: call 1 tries UDP then
            // Steam, and call 2 tries Steam then UDP.
            bool steamFirst = preferSteamNext;
            preferSteamNext = !preferSteamNext;
            ReceiveResult firstResult = steamFirst
                ? TryReceiveFrom(steamBackend, PeerTransportOrigin.Steam, out packet)
                : TryReceiveLan(out packet, ref lanDrained);
            if (firstResult == ReceiveResult.Packet)
            {
                return ReceiveResult.Packet;
            }
            // Reached only when the first backend gave no packet, so overwriting packet loses
            // nothing.
            ReceiveResult secondResult = steamFirst
                ? TryReceiveLan(out packet, ref lanDrained)
                : TryReceiveFrom(steamBackend, PeerTransportOrigin.Steam, out packet);
            if (secondResult == ReceiveResult.Packet) { return ReceiveResult.Packet; }
            // With no packet, Rejected outranks Empty, and Fatal results only when both sides say
            // Fatal. A dead backend reads as Empty, so a single live backend returning Fatal still
            // yields Empty overall.
            if (firstResult == ReceiveResult.Rejected || secondResult == ReceiveResult.Rejected)
            {
                return ReceiveResult.Rejected;
            }
            if (firstResult == ReceiveResult.Empty || secondResult == ReceiveResult.Empty)
            {
                return ReceiveResult.Empty;
            }
            return ReceiveResult.Fatal;
        }

        private ReceiveResult TryReceiveLan(out ReceivedPacket packet, ref bool lanDrained)
        {
            // Once UDP has returned Empty, later calls sharing the flag skip UDP entirely. Packet,
            // Rejected or Fatal resets the flag to false.
            if (lanDrained)
            {
                packet = null;
                return ReceiveResult.Empty;
            }
            ReceiveResult result = TryReceiveFrom(
                udpBackend, PeerTransportOrigin.Lan, out packet);
            lanDrained = result == ReceiveResult.Empty;
            return result;
        }

        private ReceiveResult TryReceiveFrom(
            ITransport backend, PeerTransportOrigin origin, out ReceivedPacket packet)
        {
            packet = null;
            // A dead or null backend reads as Empty rather than Fatal, so the other backend's
            // result decides the outcome.
            if (!IsBackendAlive(backend)) { return ReceiveResult.Empty; }
            ReceiveResult result = backend.Receive(out packet);
            if (result == ReceiveResult.Packet && packet != null && packet.peer.IsValid)
            {
                // Every delivered packet refreshes the origin, so a peer follows whichever backend
                // last carried it.
                origins[packet.peer.id] = origin;
            }
            return result;
        }

        public SendResult TrySend(PeerHandle peer, TransportSendPolicy policy,
            byte[] buffer, int offset, int count)
        {
            // Never falls back to the other backend; an unknown origin or a dead origin backend
            // gives NotConnected.
            if (!peer.IsValid) { return SendResult.NotConnected; }
            PeerTransportOrigin origin = GetPeerOrigin(peer);
            if (origin == PeerTransportOrigin.Lan)
            {
                if (!IsBackendAlive(udpBackend)) { return SendResult.NotConnected; }
                return udpBackend.TrySend(peer, policy, buffer, offset, count);
            }
            if (origin == PeerTransportOrigin.Steam)
            {
                if (!IsBackendAlive(steamBackend)) { return SendResult.NotConnected; }
                return steamBackend.TrySend(peer, policy, buffer, offset, count);
            }
            return SendResult.NotConnected;
        }

        /// <summary>
        /// Closes the peer on ITS OWN origin backend only — UDP peers are
        /// never closed through the Steam backend or vice versa.
        /// </summary>
        public void Close(PeerHandle peer, DisconnectReason reason)
        {
            if (!peer.IsValid) { return; }
            PeerTransportOrigin origin = GetPeerOrigin(peer);
            // The origin is read before removal and is removed even if no backend matches, so
            // later lookups fall back to the endpoint guess.
            origins.Remove(peer.id);
            if (origin == PeerTransportOrigin.Lan && udpBackend != null)
            {
                udpBackend.Close(peer, reason);
            }
            else if (origin == PeerTransportOrigin.Steam && steamBackend != null)
            {
                steamBackend.Close(peer, reason);
            }
        }

        /// <summary>
        /// After clearing, routing still works, but every peer's origin reverts to the
        /// endpoint-based guess.
        /// </summary>
        public void Dispose()
        {
            // The backends are owned (and disposed) by their providers.
            origins.Clear();
        }

        public void RecycleReceivedPacket(ReceivedPacket packet)
        {
            // Releases the packet no matter which backend produced it.
            if (packet != null) { packet.Release(); }
        }
    }

    /// <summary>
    /// Pure cadence rule for cheap no-op packets. High-frequency payloads
    /// publish at-most-newest from dirty flags and keepalive state instead; a
    /// timer opportunity returning "no payload" is ordinary coalescing and is
    /// never fatal. This terminal retry state is deliberately small because the
    /// payload has no useful transient work left: if the final StopPop
    /// datagram races or is lost, a repeated empty publish is the correct
    /// stateless recovery and is NOT a transport stall.
    /// </summary>
    internal struct IdleBroadcastCadence
    {
        private const float IdleInterval = 2f;
        private const float TerminalRetrySeconds = 0.35f;

        private bool wasActive;
        private float terminalUntil;
        private float nextIdle;

        /// <summary>
        /// While active, every call sends. The first inactive call opens a 0.35 s window in which
        /// every call sends; after that, a call sends only once now reaches nextIdle, which each
        /// send pushes 2 s ahead. Example: after activity, a call at 10.1 sets the window to 10.45
        /// and sends, and a call at 10.3 sends (nextIdle 12.3). A call at 10.5 is suppressed, and
        /// one at 12.3 sends. A default instance sends on its first inactive call because nextIdle
        /// starts at zero.
        /// </summary>
        internal bool ShouldSend(float now, bool active)
        {
            if (active)
            {
                wasActive = true;
                return true;
            }
            if (wasActive)
            {
                wasActive = false;
                terminalUntil = now + TerminalRetrySeconds;
            }
            if (now >= terminalUntil && now < nextIdle)
            {
                return false;
            }
            nextIdle = now + IdleInterval;
            return true;
        }
    }
}
