namespace EtgMultiplayer
{
    /// <summary>
    /// One player's doctor tent show as sent on message 107: the tent it stands at, its phase, the
    /// two NPCs' idle clips (clip id plus one, 0 for none) and five visuals (greeter, smasher,
    /// tent, bottle, fairy).
    /// </summary>
    internal sealed class NpcDoctorFrame
    {
        internal const int VisualCount = 5;
        internal byte Slot;
        internal uint Sequence;
        internal NpcDoctorPhase Phase;
        internal float X, Y;
        internal ushort GreetIdle, SmashIdle;
        /// <summary>Set on frames re-sent to a peer that joined later; no bottle sound plays.</summary>
        internal bool Replay;
        internal NpcDoctorVisual[] Visuals = new NpcDoctorVisual[VisualCount];
    }
}
