namespace EtgMultiplayer
{
    /// <summary>NetworkProjectile.kind: how the receiver finds the projectile's prefab.</summary>
    internal static class NetworkProjectileKind
    {
        /// <summary>A gun's module projectile (also the forge hammer's under the trap owner).</summary>
        internal const byte Gun = 3;
        /// <summary>A room challenge bullet under the trap owner.</summary>
        internal const byte RoomChallenge = 4;
    }

    /// <summary>The challenge modifiers' name for a room challenge bullet's kind.</summary>
    internal static class WorldPacketWires
    {
        internal const byte Bullet = NetworkProjectileKind.RoomChallenge;
    }
}
