namespace EtgMultiplayer
{
    /// <summary>ProjectileReflectionEndpoint.ExecutionState values.</summary>
    internal static class ProjectileReflectionExecutionState
    {
        /// <summary>The native reflection call is in progress.</summary>
        internal const byte Running = 3;
        /// <summary>The call completed, or a result was resumed, with a nonzero hash.</summary>
        internal const byte Complete = 4;
        /// <summary>
        /// The call failed or the endpoint closed during it; the endpoint no longer simulates and
        /// its projectile is only shown.
        /// </summary>
        internal const byte VisualOnly = 6;
    }
}
