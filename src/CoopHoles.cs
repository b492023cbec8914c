namespace EtgMultiplayer
{
    /// <summary>
    /// Per-slot holes released when a slot's player leaves (RemoveRemotePlayer). No part of the
    /// plug-in records a hole for a slot, so a departing slot has none to release.
    /// </summary>
    internal static class CoopHoles
    {
        internal static void ReleaseSlot(int slot)
        {
        }
    }
}
