namespace EtgMultiplayer
{
    /// <summary>
    /// The sourceWire argument of a custom environment trap request, for directions that carry
    /// none.
    /// </summary>
    internal static class EnvironmentRemoteOperation
    {
        /// <summary>A shootable projectile hit carries no source item (nothing at offset 32).</summary>
        internal const int ObstacleShootable = 0;
    }
}
