namespace EtgMultiplayer
{
    /// <summary>ChallengePlaceableWire.Record.Type values (1 flame trap, 2 curse pot, 3 hammer).</summary>
    internal static class RoomChallengePlaceableKind
    {
        internal const byte CursePot = 2;
    }
}
