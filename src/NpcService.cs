namespace EtgMultiplayer
{
    /// <summary>NpcContribution.service: which kind of NPC took the gun.</summary>
    internal enum NpcService : byte
    {
        /// <summary>A gun muncher.</summary>
        Curse = 1,
        /// <summary>The witch cauldron.</summary>
        Lore = 2
    }
}
