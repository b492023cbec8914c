/*
 * Encodes and validates the fixed 40-byte rat boss room message, which carries either a state
 * operation with a four-bit flag set or a mouse trap operation with a variant and a position. Both
 * writers fill the same header: the caller's magic, 125 at byte 4, the revision at byte 7, the
 * room key and sequence at 8 and 12, and the operation and environment kind at 24 and 25.
 * ValidSlice is the acceptance test, and TryRead runs it before decoding the fields into a
 * RatBossRoomFrame.
 */
using System;
using System.Runtime.InteropServices;

namespace EtgMultiplayer
{
    // Rat boss room sync in 40 bytes: the room's state flags and mouse trap spawns.
    internal static class RatBossRoomWire
    {
        internal const byte EnvironmentKind = 21;
        internal const int Size = 40;
        /// <summary>
        /// Operation codes stored at byte 24; ValidSlice rejects any other value.
        /// </summary>
        internal const byte OperationState = 5;
        internal const byte OperationMouseTrap = 7;
        /// <summary>
        /// State flags occupy bits 0 to 3 of byte 26; AllStateFlags is their union, 1 | 2 | 4 | 8.
        /// </summary>
        internal const byte FlagGrateOpened = 1;
        internal const byte FlagGratePitfallsEnabled = 2;
        internal const byte FlagMechDestroyed = 4;
        internal const byte FlagMechCameraActive = 8;
        internal const byte AllStateFlags = 15;
        /// <summary>
        /// Highest mouse trap variant the reader accepts, so variants 0, 1 and 2 pass.
        /// </summary>
        internal const byte MaxMouseTrapVariant = 2;

        /// <summary>
        /// Stored low byte first whatever the host's byte order.
        /// </summary>
        internal static void WriteInt32(byte[] packet, int offset, int value)
        {
            packet[offset] = (byte)value;
            packet[offset + 1] = (byte)(value >> 8);
            packet[offset + 2] = (byte)(value >> 16);
            packet[offset + 3] = (byte)(value >> 24);
        }

        internal static void WriteUInt32(byte[] packet, int offset, uint value)
        {
            WriteInt32(packet, offset, (int)value);
        }

        /// <summary>
        /// Reinterprets the float's bits as an int through the overlapping union fields, so the
        /// exact bit pattern is written.
        /// </summary>
        internal static void WriteSingle(byte[] packet, int offset, float value)
        {
            FloatIntUnion union = new FloatIntUnion();
            union.FloatValue = value;
            WriteInt32(packet, offset, union.IntValue);
        }

        /// <summary>
        /// The position bytes 16 to 23 and bytes 27 to 39 stay zero from allocation, which
        /// ValidSlice requires for state messages.
        /// </summary>
        internal static byte[] WriteState(
            int roomKey, uint sequence, byte flags, uint magic, byte revision)
        {
            byte[] packet = new byte[Size];
            WriteUInt32(packet, 0, magic);
            packet[4] = 125;
            packet[7] = revision;
            WriteInt32(packet, 8, roomKey);
            WriteUInt32(packet, 12, sequence);
            packet[24] = OperationState;
            packet[25] = EnvironmentKind;
            // Bits outside the four flags are dropped, so flags 0x13 is written as 0x03 and always
            // passes the reader's flag check.
            packet[26] = (byte)(flags & AllStateFlags);
            return packet;
        }

        /// <summary>
        /// The variant and coordinates are written unchecked; the reader rejects a variant above 2
        /// and coordinates that are not finite or exceed 100000 in magnitude.
        /// </summary>
        internal static byte[] WriteMouseTrap(
            int roomKey,
            uint sequence,
            byte variant,
            float x,
            float y,
            uint magic,
            byte revision)
        {
            byte[] packet = new byte[Size];
            WriteUInt32(packet, 0, magic);
            packet[4] = 125;
            packet[7] = revision;
            WriteInt32(packet, 8, roomKey);
            WriteUInt32(packet, 12, sequence);
            WriteSingle(packet, 16, x);
            WriteSingle(packet, 20, y);
            packet[24] = OperationMouseTrap;
            packet[25] = EnvironmentKind;
            packet[26] = variant;
            return packet;
        }

        internal static bool Valid(byte[] packet, uint magic, byte revision)
        {
            return ValidSlice(new PacketSlice(packet), magic, revision);
        }

        internal static bool ValidSlice(PacketSlice packet, uint magic, byte revision)
        {
            // Sequence 0 is refused, so senders must number from 1; bytes 5 and 6 must be zero,
            // and bytes 27 to 39 are checked next.
            if (packet.Length != Size
                || packet.ReadUInt32(0) != magic
                || packet[4] != 125
                || packet[5] != 0
                || packet[6] != 0
                || packet[7] != revision
                || packet[25] != EnvironmentKind
                || packet.ReadUInt32(12) == 0)
            {
                return false;
            }
            for (int offset = 27; offset < Size; offset++)
            {
                if (packet[offset] != 0)
                {
                    return false;
                }
            }
            byte operation = packet[24];
            if (operation == OperationState)
            {
                // A state message may set only the four defined flag bits and must leave the
                // position field zero.
                if ((packet[26] & ~AllStateFlags) != 0)
                {
                    return false;
                }
                for (int offset = 16; offset < 24; offset++)
                {
                    if (packet[offset] != 0)
                    {
                        return false;
                    }
                }
                return true;
            }
            if (operation == OperationMouseTrap)
            {
                if (packet[26] > MaxMouseTrapVariant)
                {
                    return false;
                }
                float x = packet.ReadSingle(16);
                float y = packet.ReadSingle(20);
                // Both coordinates must be finite and within 100000 of zero.
                return !float.IsNaN(x) && !float.IsInfinity(x) && Math.Abs(x) <= 100000f
                    && !float.IsNaN(y) && !float.IsInfinity(y) && Math.Abs(y) <= 100000f;
            }
            // Any other operation is rejected.
            return false;
        }

        internal static bool TryRead(
            byte[] packet,
            uint magic,
            byte revision,
            out RatBossRoomFrame frame)
        {
            frame = default(RatBossRoomFrame);
            if (!Valid(packet, magic, revision))
            {
                return false;
            }
            // FlagsOrVariant holds the flag set or the trap variant, depending on Operation.
            frame = new RatBossRoomFrame
            {
                RoomKey = BitConverter.ToInt32(packet, 8),
                Sequence = BitConverter.ToUInt32(packet, 12),
                X = BitConverter.ToSingle(packet, 16),
                Y = BitConverter.ToSingle(packet, 20),
                Operation = packet[24],
                FlagsOrVariant = packet[26]
            };
            return true;
        }

        /// <summary>
        /// Explicit layout puts both fields at offset 0, so writing one and reading the other
        /// reinterprets the same 32 bits.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatIntUnion
        {
            [FieldOffset(0)]
            public float FloatValue;

            [FieldOffset(0)]
            public int IntValue;
        }
    }
}
