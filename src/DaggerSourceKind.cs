namespace EtgMultiplayer
{
    /// <summary>
    /// Byte 5 of a demon face water packet: no slot on host state, a client slot 1 to 3 on a
    /// request.
    /// </summary>
    internal enum DaggerSourceKind : byte
    {
        None = 0,
        DragunRift = 3
    }
}
