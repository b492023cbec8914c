namespace EtgMultiplayer
{
    /// <summary>
    /// Environment object kinds: byte 25 of the 40-byte environment packet (type 125), and the
    /// kind folded into an EnvironmentId.
    /// </summary>
    internal static class EnvironmentKind
    {
        internal const byte MajorBreakable = 2;
        internal const byte Chest = 5;
        /// <summary>Traps, and also byte 24 (the category) of a trap request.</summary>
        internal const byte Trap = 6;
        /// <summary>Hanging objects share the trap kind; their requests carry category 9.</summary>
        internal const byte HangingObject = 6;
        /// <summary>The cathedral crest door.</summary>
        internal const byte Door = 11;
    }

    // Other callers' names for the same kinds: the crest door and the drill's chest.
    internal static class RoomEnvironmentObjectKind
    {
        internal const byte CathedralCrest = EnvironmentKind.Door;
    }

    internal static class EnvObject
    {
        internal const byte Chest = EnvironmentKind.Chest;
    }
}
