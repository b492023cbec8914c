namespace EtgMultiplayer
{
    /// <summary>
    /// What one connected player's build can receive. No capability narrows the corpse packet
    /// limits of NetworkResources, so the class carries no fields yet.
    /// </summary>
    internal sealed class PlayerCapabilityState
    {
    }
}
