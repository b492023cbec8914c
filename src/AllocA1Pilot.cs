/*
 * Reads the ETGM_ALLOC_A1_LEGACY variable once, when the class is first used, into a bit mask that
 * Legacy tests; setting it to 16 turns on PlayerShotWireBit.
 */
using System;

namespace EtgMultiplayer
{
    internal static class AllocA1Pilot
    {
        internal const int PlayerShotWireBit = 1 << 4;
        private static readonly int legacyMask = ReadLegacyMask();

        internal static bool Legacy(int bit)
        {
            return (legacyMask & bit) != 0;
        }

        private static int ReadLegacyMask()
        {
            try
            {
                string raw = Environment.GetEnvironmentVariable("ETGM_ALLOC_A1_LEGACY");
                int value;
                if (!string.IsNullOrEmpty(raw) && int.TryParse(raw, out value) && value >= 0)
                    return value;
            }
            catch (Exception) {}
            // A missing, non-numeric, negative or unreadable value leaves the mask at zero, so no
            // bit is treated as legacy.
            return 0;
        }
    }
}
