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

    // Other callers' names for the same bytes: a pickup state's kind, a pickup that is no
    // equipment, and the kind a recovery record's gun id must have.
    internal static class NetKind
    {
        internal const byte Gun = EquipmentPickupKind.Gun;
    }

    internal static class NetworkedEquipment
    {
        internal const byte None = EquipmentPickupKind.None;
    }

    internal static class RecoveryAssetRole
    {
        internal const byte GunspeakChallengeGun = EquipmentPickupKind.Gun;
    }
}
