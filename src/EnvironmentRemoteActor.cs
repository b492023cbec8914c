namespace EtgMultiplayer
{
    /// <summary>
    /// Direction bytes (offset 26) of the custom environment trap requests, naming what the host
    /// applies the request to.
    /// </summary>
    internal static class EnvironmentRemoteActor
    {
        /// <summary>
        /// A client's hit on a shootable replicated enemy projectile; the damage travels in
        /// position.x. Handled by ApplyClientShootableProjectileHitTrapPrefix.
        /// </summary>
        internal const byte ObstacleShootable = 190;
    }
}
