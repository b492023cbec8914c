namespace EtgMultiplayer
{
    /// <summary>GunSoulResetWire.Frame.phase values the host's send paths compare against.</summary>
    internal static class LobbyPhase
    {
        /// <summary>The reset world is running; before it only exit, maintenance and send run.</summary>
        internal const byte Play = 3;
    }
}
