namespace EtgMultiplayer
{
    /// <summary>
    /// Keeps world-point VFX capture away from effects that are not the local player's own: shadow
    /// playback, native explosions and replays of received records.
    /// </summary>
    internal static class CompatWorldPointVfxGuard
    {
        private static int replayDepth;

        internal static bool IsReplaying { get { return replayDepth > 0; } }

        /// <summary>Pairs with EndReplay; replays may nest.</summary>
        internal static void BeginReplay()
        {
            replayDepth++;
        }

        internal static void EndReplay()
        {
            if (replayDepth > 0) replayDepth--;
        }

        internal static bool ShouldSuppressCapture(bool shadowPlayback, bool insideNativeExplosion)
        {
            return shadowPlayback || insideNativeExplosion || replayDepth > 0;
        }
    }
}
