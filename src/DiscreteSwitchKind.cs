namespace EtgMultiplayer
{
    /// <summary>
    /// Environment kinds (byte 25) of the single-step switches whose client requests the host
    /// answers from its request queue.
    /// </summary>
    internal enum DiscreteSwitchKind : byte
    {
        Fireplace = 9,
        Kickable = 10,
        Torch = 14,
        DemonFaceWater = 15,
        /// <summary>No client sends this kind; the host answers such a request as unsupported.</summary>
        PlayerLever = 26
    }
}
