using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Closed host-owned terminal outcome of a spawned coin, carried as a committed
    /// authority event. Collected restores capped mirror HP; Grounded survives
    /// respawn; Expired restores the authoritative spawn HP once and enters its
    /// short window. Only durable coin identity survives — there is no
    /// chest/spread/room reconstruction and no table save coupling.
    /// </summary>
    public static class CoinTerminalState
    {
        /// <summary>
        /// The values are not contiguous. 0, 2 and anything above 4 are not states here, and Name
        /// reports them as Unknown.
        /// </summary>
        public const byte Grounded = 1;
        public const byte Collected = 3;
        public const byte Expired = 4;

        public static string Name(byte state)
        {
            switch (state)
            {
                case Grounded:
                    return "Grounded";
                case Collected:
                    return "Collected";
                case Expired:
                    return "Expired";
                default:
                    return "Unknown";
            }
        }
    }
}
