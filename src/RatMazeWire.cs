/*
 * Defines the host's rat maze observation and a player's maze input, each packed into its own
 * 40-byte message, plus a trapdoor message data holder. RatMazeWire.Write and TryRead convert a
 * RatMazeFrame to and from bytes and range-check the progress bytes. RatMazeInputWire reuses
 * RatMazeWire's byte writers and environment kind for the input frame. Both messages share a
 * header of magic, 125 at byte 4, the revision at byte 7, the room at 8 and a nonzero sequence at
 * 12. They are told apart by operation byte 24, which is 5 for observations and 6 for input.
 */
using System;

namespace EtgMultiplayer
{
    // The host's observation of the rat maze: progress and position.
    internal struct RatMazeFrame
    {
        internal uint Sequence;
        internal int Room;
        internal byte Step;
        internal byte LivingRoom;
        internal byte Errors;
        internal bool Entered;
        internal bool Active;
        internal bool Move;
        internal bool Occlusion;
        internal float X;
        internal float Y;
        internal float FootOffsetX;
        internal float FootOffsetY;

        /// <summary>
        /// Compares only progress fields, ignoring sequence, room, the movement and occlusion flags
        /// and every position, so frames at different positions with equal progress match.
        /// </summary>
        internal bool SameProgress(RatMazeFrame other)
        {
            return Step == other.Step
                && LivingRoom == other.LivingRoom
                && Errors == other.Errors
                && Entered == other.Entered
                && Active == other.Active;
        }
    }

    internal static class RatMazeWire
    {
        internal const byte EnvironmentKind = 20;
        internal const int Size = 40;

        /// <summary>
        /// Casts to uint and reuses the unsigned writer, keeping the two's complement bits.
        /// </summary>
        internal static void WriteInt32(byte[] packet, int offset, int value)
        {
            WriteUInt32(packet, offset, (uint)value);
        }

        internal static void WriteUInt32(byte[] packet, int offset, uint value)
        {
            packet[offset] = (byte)value;
            packet[offset + 1] = (byte)(value >> 8);
            packet[offset + 2] = (byte)(value >> 16);
            packet[offset + 3] = (byte)(value >> 24);
        }

        internal static void WriteSingle(byte[] packet, int offset, float value)
        {
            FloatIntUnion union = new FloatIntUnion();
            union.FloatValue = value;
            WriteUInt32(packet, offset, union.UIntValue);
        }

        /// <summary>
        /// Progress bytes are written unchecked; TryRead rejects a step above 5, a living room
        /// above 7 and errors above 2.
        /// </summary>
        internal static byte[] Write(RatMazeFrame frame, uint magic, byte revision)
        {
            byte[] packet = new byte[Size];
            WriteUInt32(packet, 0, magic);
            packet[4] = 125;
            packet[7] = revision;
            WriteInt32(packet, 8, frame.Room);
            WriteUInt32(packet, 12, frame.Sequence);
            WriteSingle(packet, 16, frame.X);
            WriteSingle(packet, 20, frame.Y);
            packet[24] = 5;
            packet[25] = EnvironmentKind;
            packet[26] = frame.Step;
            packet[27] = frame.LivingRoom;
            packet[28] = frame.Errors;
            // Four booleans are packed as bits 0 to 3, so Entered and Move give 1 | 4 = 5; bytes
            // 30 and 31 stay zero, as TryRead requires.
            packet[29] = (byte)((frame.Entered ? 1 : 0)
                | (frame.Active ? 2 : 0)
                | (frame.Move ? 4 : 0)
                | (frame.Occlusion ? 8 : 0));
            // Foot offsets sit at 32 and 36, after the two zero bytes; the input message puts its
            // foot offsets at 28 and 32 instead.
            WriteSingle(packet, 32, frame.FootOffsetX);
            WriteSingle(packet, 36, frame.FootOffsetY);
            return packet;
        }

        internal static bool TryRead(
            byte[] packet,
            uint magic,
            byte revision,
            out RatMazeFrame frame)
        {
            frame = new RatMazeFrame();
            if (packet == null || packet.Length != Size
                || BitConverter.ToUInt32(packet, 0) != magic
                || packet[4] != 125
                || packet[5] != 0 || packet[6] != 0
                || packet[7] != revision
                || packet[24] != 5
                || packet[25] != EnvironmentKind
                || packet[26] > 5
                || packet[27] > 7
                || packet[28] > 2
                || packet[29] > 15
                || packet[30] != 0 || packet[31] != 0
                || BitConverter.ToUInt32(packet, 12) == 0)
            {
                return false;
            }
            // The frame is filled before the float checks, so when a NaN or infinite value makes
            // this return false the out frame still holds the decoded fields, and only the return
            // value marks it unusable.
            frame.Room = BitConverter.ToInt32(packet, 8);
            frame.Sequence = BitConverter.ToUInt32(packet, 12);
            frame.X = BitConverter.ToSingle(packet, 16);
            frame.Y = BitConverter.ToSingle(packet, 20);
            frame.Step = packet[26];
            frame.LivingRoom = packet[27];
            frame.Errors = packet[28];
            frame.Entered = (packet[29] & 1) != 0;
            frame.Active = (packet[29] & 2) != 0;
            frame.Move = (packet[29] & 4) != 0;
            frame.Occlusion = (packet[29] & 8) != 0;
            frame.FootOffsetX = BitConverter.ToSingle(packet, 32);
            frame.FootOffsetY = BitConverter.ToSingle(packet, 36);
            // Every float must be finite; unlike the boss room reader, no magnitude bound is
            // applied.
            return !float.IsNaN(frame.X) && !float.IsInfinity(frame.X)
                && !float.IsNaN(frame.Y) && !float.IsInfinity(frame.Y)
                && !float.IsNaN(frame.FootOffsetX)
                && !float.IsInfinity(frame.FootOffsetX)
                && !float.IsNaN(frame.FootOffsetY)
                && !float.IsInfinity(frame.FootOffsetY);
        }

        /// <summary>
        /// Both fields share offset 0, so a float's bits are read back as a uint unchanged.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(
            System.Runtime.InteropServices.LayoutKind.Explicit)]
        private struct FloatIntUnion
        {
            [System.Runtime.InteropServices.FieldOffset(0)]
            internal float FloatValue;
            [System.Runtime.InteropServices.FieldOffset(0)]
            internal uint UIntValue;
        }
    }

    internal sealed class RatTrapdoorMessage
    {
        internal int Id;
        internal int TargetX;
        internal int TargetY;
        internal uint Sequence;
        internal byte Slot;
        internal byte Operation;
        internal byte Chunk;
        internal byte Flags;
        internal float X;
        internal float Y;
        internal float Reveal;
        internal float ExplosionX;
        internal float ExplosionY;
        internal RatTrapdoorDig[] Digs;
        internal byte[] Pixels;
    }

    // A player's input in the rat maze, sent in 40 bytes.
    internal static class RatMazeInputWire
    {
        /// <summary>
        /// Slot is written unchecked into byte 5; TryRead accepts only 1 to 3.
        /// </summary>
        internal static byte[] Write(
            RatMazeInputFrame frame,
            uint magic,
            byte revision)
        {
            byte[] packet = new byte[40];
            RatMazeWire.WriteUInt32(packet, 0, magic);
            packet[4] = 125;
            packet[5] = frame.Slot;
            packet[7] = revision;
            RatMazeWire.WriteInt32(packet, 8, frame.Room);
            RatMazeWire.WriteUInt32(packet, 12, frame.Sequence);
            RatMazeWire.WriteSingle(packet, 16, frame.X);
            RatMazeWire.WriteSingle(packet, 20, frame.Y);
            // Operation 6 with the maze's environment kind sets input apart from the observation
            // message, which uses 5.
            packet[24] = 6;
            packet[25] = RatMazeWire.EnvironmentKind;
            // InExit is a single 0 or 1 byte; byte 27 and bytes 36 to 39 stay zero from
            // allocation.
            packet[26] = frame.InExit ? (byte)1 : (byte)0;
            RatMazeWire.WriteSingle(packet, 28, frame.FootOffsetX);
            RatMazeWire.WriteSingle(packet, 32, frame.FootOffsetY);
            return packet;
        }

        internal static bool TryRead(
            byte[] packet,
            uint magic,
            byte revision,
            out RatMazeInputFrame frame)
        {
            frame = default(RatMazeInputFrame);
            // Beyond the shared header, validation covers the slot range, the zero padding at
            // bytes 6, 27 and 36 to 39, and a nonzero sequence.
            if (packet == null || packet.Length != 40
                || BitConverter.ToUInt32(packet, 0) != magic
                || packet[4] != 125
                || packet[5] < 1 || packet[5] > 3
                || packet[6] != 0 || packet[7] != revision
                || packet[24] != 6 || packet[25] != RatMazeWire.EnvironmentKind
                || packet[26] > 1 || packet[27] != 0
                || BitConverter.ToUInt32(packet, 36) != 0
                || BitConverter.ToUInt32(packet, 12) == 0)
            {
                return false;
            }
            frame = new RatMazeInputFrame
            {
                Slot = packet[5],
                Room = BitConverter.ToInt32(packet, 8),
                Sequence = BitConverter.ToUInt32(packet, 12),
                InExit = packet[26] == 1,
                X = BitConverter.ToSingle(packet, 16),
                Y = BitConverter.ToSingle(packet, 20),
                FootOffsetX = BitConverter.ToSingle(packet, 28),
                FootOffsetY = BitConverter.ToSingle(packet, 32)
            };
            // As with observations, the frame is already assigned when a non-finite float makes
            // this return false.
            return !float.IsNaN(frame.X) && !float.IsInfinity(frame.X)
                && !float.IsNaN(frame.Y) && !float.IsInfinity(frame.Y)
                && !float.IsNaN(frame.FootOffsetX)
                && !float.IsInfinity(frame.FootOffsetX)
                && !float.IsNaN(frame.FootOffsetY)
                && !float.IsInfinity(frame.FootOffsetY);
        }
    }
}
