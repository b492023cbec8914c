namespace EtgMultiplayer
{
    /// <summary>
    /// EnemyDeathDescriptor.cause: the low byte of the killing hit's damage types, or Unknown
    /// when no hit was recorded for the death.
    /// </summary>
    internal enum DeathCause : byte
    {
        Unknown = 0
    }
}
