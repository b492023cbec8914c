namespace EtgMultiplayer
{
    /// <summary>
    /// A coin's state in the terminal ledger and in claim answers: the values of CoinTerminalState,
    /// with Live for a coin still on the ground.
    /// </summary>
    public static class CoinLifecycle
    {
        public const byte Live = CoinTerminalState.Grounded;
        public const byte Collected = CoinTerminalState.Collected;
        public const byte Expired = CoinTerminalState.Expired;
    }

    /// <summary>
    /// A world coin's phase: Rolling is a coin on the ground that can still be collected (the
    /// phase 1 that the coin code also writes as a number; 3 and 4 are collected and expired).
    /// </summary>
    internal static class WorldCoinState
    {
        public const byte Rolling = CoinLifecycle.Live;
    }
}
