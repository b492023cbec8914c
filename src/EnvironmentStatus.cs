namespace EtgMultiplayer
{
    /// <summary>Bytes of the environment state packet compared against by the replay paths.</summary>
    internal static class EnvironmentStatus
    {
        /// <summary>Status of a boss reward chest that exists (published with its chest tail).</summary>
        internal const byte Materialized = 0;
        /// <summary>Status of a chest that is gone; its boss reward chest is not born again.</summary>
        internal const byte Removed = 1;
        internal const byte Locked = 2;
        internal const byte Created = 4;
        internal const byte Destroyed = 5;
    }
}
