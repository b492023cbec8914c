/*
 * Maps a Steam backend kind to a capability tag, empty for any other kind, and judges visibility
 * from that tag: "friends" always passes, "public" only with the sockets tag.
 */
namespace EtgMultiplayer
{
    internal static class SteamTransportCapabilities
    {
        internal const string Sockets = "sns2";
        internal const string LegacyP2P = "p2p1";
        internal static bool SupportsVisibility(string capability, string visibility)
        {
            return visibility == "friends" || (visibility == "public" && capability == Sockets);
        }
        internal static string For(SteamBackendKind kind)
        {
            return kind == SteamBackendKind.Sockets ? Sockets : (kind == SteamBackendKind.LegacyP2P ? LegacyP2P : "");
        }
    }
}
