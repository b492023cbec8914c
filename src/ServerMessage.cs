namespace EtgMultiplayer
{
    /// <summary>Packet type bytes (header byte 4) of the host's world messages.</summary>
    internal enum ServerMessage : byte
    {
        /// <summary>World environment state and requests, the 40-byte environment packet.</summary>
        Enemy = 125
    }
}
