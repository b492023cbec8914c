namespace EtgMultiplayer
{
    /// <summary>
    /// Where one of the two robot parts (arm or balloons) is for one owner: 0 idle, 1 queued for a
    /// carrier, 2 carried by Enemy, 3 dropped at X, Y, 4 lost for good.
    /// </summary>
    internal sealed class NpcOxSource
    {
        internal byte State;
        internal ushort Enemy;
        internal float X, Y;

        internal NpcOxSource Copy()
        {
            return new NpcOxSource { State = State, Enemy = Enemy, X = X, Y = Y };
        }
    }
}
