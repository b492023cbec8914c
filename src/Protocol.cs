/*
 * Declares the disposable transport contract: state, datagram size limit, receive,
 * offset-and-count send and per-peer close. Small interfaces beside it cover congestion and
 * connection probes, receive backlog, batch sends, packet recycling and LAN-drain receives.
 */
using System;

namespace EtgMultiplayer
{
    public interface ITransport : IDisposable
    {
        TransportState State { get; }
        int MaxDatagramBytes { get; }
        ReceiveResult Receive(out ReceivedPacket packet);
        SendResult TrySend(PeerHandle peer, TransportSendPolicy policy, byte[] buffer, int offset, int count);
        void Close(PeerHandle peer, DisconnectReason reason);
    }

    internal interface ILanDrainReceive
    {
        /// <summary>
        /// lanDrained is passed by ref, so the callee can change the caller's flag.
        /// </summary>
        ReceiveResult Receive(out ReceivedPacket packet, ref bool lanDrained);
    }

    internal interface IPacketRecycler
    {
        void RecycleReceivedPacket(ReceivedPacket packet);
    }

    internal interface IPeerCongestionProbe
    {
        bool IsPeerCongested(PeerHandle peer);
    }

    internal interface IPeerConnectionProbe
    {
        bool IsPeerConnected(PeerHandle peer);
    }

    internal interface IReadySendBatch
    {
        void TrySendBatch(SteamSocketSend[] entries, int count);
    }

    internal interface IReceiveBacklogProbe
    {
        bool HasPendingReceive { get; }
    }
}
