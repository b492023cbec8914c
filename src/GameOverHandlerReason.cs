namespace EtgMultiplayer
{
    /// <summary>CoopLife.reason values with a meaning of their own.</summary>
    internal static class GameOverHandlerReason
    {
        /// <summary>
        /// A death the player chose; ProcessBossRoomRevival never revives it. No reason set by this
        /// build (0 to 9) has this value.
        /// </summary>
        internal const byte SUICIDE = 10;
    }
}
