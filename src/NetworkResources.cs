namespace EtgMultiplayer
{
    /// <summary>Per-packet record limits of the corpse streams.</summary>
    internal static class NetworkResources
    {
        /// <summary>
        /// Corpse state records (6 bytes each after the 8-byte header) per packet: the goop
        /// baseline's per-frame install budget of 192, kept within 1 to 60. The plug-in's static
        /// constructor computes the limit from that budget and replaces this first value.
        /// </summary>
        internal static int CorpseStateRecordsPerPacket(PlayerCapabilityState[] peers)
        {
            return 60;
        }

        /// <summary>
        /// Corpse removal ids (2 bytes each after the 8-byte header) per packet; the plug-in's
        /// static constructor computes the limit and replaces this first value.
        /// </summary>
        internal static int RemovalIdsPerPacket(PlayerCapabilityState[] peers)
        {
            return 120;
        }
    }
}
