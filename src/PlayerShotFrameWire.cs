namespace EtgMultiplayer
{
    /// <summary>The kind byte of a player shot's NetworkProjectile frame.</summary>
    internal static class PlayerShotFrameWire
    {
        /// <summary>
        /// Set kinds are 1 (regular module projectile), 2 (charge projectile) and 3 (shell);
        /// None is the frame before the shot was described.
        /// </summary>
        internal enum SpawnKind : byte
        {
            None = 0
        }
    }
}
