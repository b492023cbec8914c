namespace EtgMultiplayer
{
    /// <summary>
    /// The rival NPC's encounter state (environment kind 17), or a client's request to advance it
    /// (Request set, Phase holding the command 1 or 2).
    /// </summary>
    internal sealed class NpcBlocknerFrame
    {
        internal int Id;
        internal uint Sequence;
        internal uint Attempt;
        /// <summary>0 idle, 1 walking, 2 teleported to the centre, 3 fighting, 4 success, 5 reset.</summary>
        internal byte Phase;
        internal byte Slot;
        internal bool Request;
        /// <summary>Network id of the hostile actor, -1 for none.</summary>
        internal int Enemy;
        internal bool Rewarded;
        internal float X, Y;
        internal float Facing;
    }
}
