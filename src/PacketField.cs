namespace EtgMultiplayer
{
    /// <summary>Offsets of the fixed header bytes after the four-byte magic.</summary>
    internal enum PacketField
    {
        MessageType = 4,
        Reserved = 6,
        Revision = 7
    }
}
