namespace EtgMultiplayer
{
    /// <summary>Byte 24 of an environment request that carries a transaction instead of a hit.</summary>
    internal enum EnvTransaction : byte
    {
        CursePotOccupancy = 1
    }
}
