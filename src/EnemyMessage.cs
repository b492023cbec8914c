namespace EtgMultiplayer
{
    /// <summary>
    /// Byte 24 of a demon face water environment packet: the host's drunk state (status 5, as
    /// PublishEnvironmentState sends it) or a client's hit request (7, as for torches).
    /// </summary>
    internal enum EnemyMessage : byte
    {
        Teleport = 5,
        RequestTeleport = 7
    }
}
