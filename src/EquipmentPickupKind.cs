namespace EtgMultiplayer
{
    /// <summary>The byte EquipmentKind returns for a pickup, and PickupState.kind.</summary>
    internal static class EquipmentPickupKind
    {
        internal const byte None = 0;
        internal const byte Gun = 1;
        /// <summary>Health, ammo, keys, currency, silencers and cell keys.</summary>
        internal const byte Consumable = 4;
    }
}
