namespace EtgMultiplayer
{
    /// <summary>
    /// One owner's robot-arm progress: the arm floor stage (0-5), flags (1 discovered, 2 accepted,
    /// 4 rejected, 8 and 16 sticky progress bits), the parts requested and taken (bit 1 arm, bit 2
    /// balloons), the report revision and where each part is.
    /// </summary>
    internal sealed class NpcOxProgress
    {
        internal uint Revision;
        internal byte Stage;
        internal byte Flags;
        internal byte Requested;
        internal byte Taken;
        internal NpcOxSource Arm = new NpcOxSource();
        internal NpcOxSource Balloons = new NpcOxSource();

        internal NpcOxProgress Copy()
        {
            return new NpcOxProgress {
                Revision = Revision, Stage = Stage, Flags = Flags, Requested = Requested, Taken = Taken,
                Arm = Arm == null ? new NpcOxSource() : Arm.Copy(),
                Balloons = Balloons == null ? new NpcOxSource() : Balloons.Copy()
            };
        }
    }
}
