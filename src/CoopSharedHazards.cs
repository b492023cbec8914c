/*
 * Declares the fixed-layout vocabulary for replicated goop: per-cell state bits, a full cell
 * record, chunk headers, and chunk hashes for payloads split into parts. GoopWireError names each
 * way a goop payload can be rejected, with None as zero.
 */
using Dungeonator;

namespace EtgMultiplayer
{
    public static class GoopCellFlags
    {
        public const byte OnFire = 0x01;
        public const byte Electrified = 0x02;
        public const byte Frozen = 0x04;
        public const byte Eternal = 0x08;
        public const byte SelfIgnites = 0x10;
        public const byte HasFireIntro = 0x20;
        public const byte LifespanOverridden = 0x40;
        public const byte EmptySlot = 0x80;
        /// <summary>
        /// Known is 0xFF, every bit including EmptySlot, so masking with it keeps all eight bits.
        /// </summary>
        public const byte Known = 0xFF;
    }

    public struct GoopCellRecord
    {
        public byte definitionIndex, stateFlags, strength;
        /// <summary>
        /// These timers are ushort, so each holds at most 65535 units.
        /// </summary>
        public ushort remainingLife, fireTimer, electrifiedTime, freezeTimer, selfIgnitionTimer;
        public float totalOnFireTime; public bool hasPlayedFireOutro; public int sourceId; public uint frameGooped;
    }

    public struct GoopChunkWire
    {
        /// <summary>
        /// partIndex with partCount identifies one piece of a chunk split across several records.
        /// </summary>
        public uint baselineId; public ushort partIndex, partCount;
        public int chunkX, chunkY; public uint revision; public int roomId, cellCount;
    }

    public struct GoopChunkHash
    {
        public int chunkX, chunkY; public ushort partIndex, partCount; public uint revision, payloadHash;
    }

    public enum GoopWireError : byte
    {
        None, TooShort, BadMagic, BadRevision, BadType, ZeroCount, TooManyOps, TrailingBytes,
        ReservedNotZero, BadOpKind, NonFinite, RadiusOutOfRange, AreaOutOfRange, BadRequest,
        BadDefinitionCount, BadDefinitionIndex, BadDefinitionName, BadCellState, BadRle,
        DecodedCapExceeded, CellCountMismatch, BadBaselineId, BadChunkPart, HashMismatch,
        UnknownDefinition, StaleBaseline, ZeroRemainingTicks
    }
}
