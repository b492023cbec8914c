/*
 * Plain data for goop operations and goop definitions as sent over the wire. The op kinds reuse
 * GoopWire's constants, so both sets of names hold the same values.
 */
namespace EtgMultiplayer
{
    public struct GoopOpWire
    {
        // The op box's names for GoopWire's op kinds; an explosion's goop is added cell by cell.
        public const byte KindCircle = GoopWire.OpCircle;
        public const byte KindRing = GoopWire.OpRing;
        public const byte KindLine = GoopWire.OpLine;
        public const byte KindRectangle = GoopWire.OpRect;
        public const byte KindExplode = GoopWire.OpAddCell;

        public ulong opId;
        public uint tick;
        public uint remainingTicks;
        public ushort definitionIndex;
        public uint sourceCauseId;
        public bool suppressSplashes;
        public bool causeFormUnknown;
        public byte kind;
        public float ax;
        public float ay;
        public float bx;
        public float by;
        public float cx;

        /// <summary>
        /// A remainingTicks of uint.MaxValue marks an op that never runs out, so that value can't
        /// also serve as a real countdown.
        /// </summary>
        public bool Eternal
        {
            get { return remainingTicks == uint.MaxValue; }
        }
    }

    public sealed class GoopDefinitionWire
    {
        public ushort index;
        public uint nameHash;
        public ulong contentHash;
        public string name;
        public byte[] nameBytes;
    }
}
