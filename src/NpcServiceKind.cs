namespace EtgMultiplayer
{
    /// <summary>
    /// The service kind NpcServiceIdentity gives an NPC trade: a two-gun muncher, any other
    /// muncher, or the witch cauldron.
    /// </summary>
    internal enum NpcServiceKind
    {
        /// <summary>A muncher that takes two guns; the trade needs exactly 2 paid contributions.</summary>
        Muncher = 1,
        /// <summary>Any other muncher; it pays out once its tossed count reaches RequiredNumberOfGuns.</summary>
        EvilMuncher = 2,
        /// <summary>The witch cauldron; the trade needs exactly 1 paid contribution.</summary>
        Junker = 3
    }
}
