/*
 * Decides whether the world HUD overlay is hidden; any one of the four flags being true hides it.
 */
namespace EtgMultiplayer
{
    internal static class OverlayGateRules
    {
        internal static bool ShouldSuppressWorldHudOverlay(bool gamePaused,
            bool personalPause, bool minimapFullscreen, bool ammonomiconOpen)
        {
            return gamePaused || personalPause || minimapFullscreen || ammonomiconOpen;
        }
    }
}
