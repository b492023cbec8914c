namespace EtgMultiplayer
{
    /// <summary>Player slots with a fixed meaning.</summary>
    internal static class NetworkTopology
    {
        /// <summary>The host's own slot.</summary>
        internal const byte HostPlayer = 0;
        /// <summary>The slot before the host assigns one: the host's slot.</summary>
        internal const byte UnassignedHostPlayer = 0;
    }
}
