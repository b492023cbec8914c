/*
 * Timing rules for a repeated lookup: a lookup is due at once after a dungeon change, and
 * otherwise once the deadline, set two seconds after the last refresh, is reached.
 */
namespace EtgMultiplayer
{
    // Bounded host lookup policy for late-registering room-trap mechanisms.
    public static class ExtraTrapLookupPolicy
    {
        public const float RefreshSeconds = 2.0f;
        public static bool NeedsRefresh(
            bool sameDungeon, float now, float refreshAt)
        {
            return !sameDungeon || now >= refreshAt;
        }
        public static float NextRefreshAt(float now)
        {
            return now + RefreshSeconds;
        }
        public static float ResolveReplayDelay(
            int attempts,
            int maxAttempts,
            float fastDelay,
            float slowDelay)
        {
            // Uses fastDelay while attempts is below maxAttempts and slowDelay after that; a
            // maxAttempts of 3 gives the fast delay for attempts 0 to 2.
            return attempts < maxAttempts ? fastDelay : slowDelay;
        }
    }
}
