/*
 * Extends the generic transport and connection probe with Steam-specific listen, connect, accept
 * and Steam ID lookup. It adds PumpEvents and TryDequeueEvent for its event queue, plus bulk close
 * and statistics.
 */
namespace EtgMultiplayer
{
    internal interface ISteamPeerTransport : ITransport, IPeerConnectionProbe
    {
        SteamBackendKind Backend { get; }
        bool BeginListen(int virtualPort, long operation, out string error);
        bool BeginConnect(ulong steamId, int virtualPort, long operation, long attempt, out PeerHandle peer, out string error);
        void PumpEvents();
        bool TryDequeueEvent(out SteamPeerEvent value);
        bool TryAcceptIncoming(PeerHandle peer, out string error);
        bool TryGetSteamId(PeerHandle peer, out ulong steamId);
        void CloseAll(DisconnectReason reason);
        SteamTransportStats GetStats();
    }
}
