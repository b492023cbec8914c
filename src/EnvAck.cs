namespace EtgMultiplayer
{
    /// <summary>Status byte of a world environment ack (type 133, byte 6).</summary>
    internal enum EnvAck : byte
    {
        Applied = 1,
        /// <summary>Refused or no longer known; the client settles the request as failed.</summary>
        Unavailable = 3
    }
}
