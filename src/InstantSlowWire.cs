/*
 * Builds and checks the fixed 32-byte packet that carries an Instant slow. The packet holds a
 * magic word, message kind 35, the source slot, a zero byte and the protocol revision, then a
 * sequence, enemy id, floor and four floats. Build returns null for any value that would not fit
 * or that ValidRange would reject. ValidRange checks the header and float ranges at any offset of
 * a buffer. Read checks only the length, so range checks come from Valid or ValidRange.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    // Host→client wire for the Instant slow. 32 bytes, plain floats and ints only.
    internal static class InstantSlowWire
    {
        internal const byte Message = 35;

        // Magic "ETGM" (0x45 54 47 4D), Kind 35, source slot, zero byte, wire revision.
        // Then u32 sequence, u16 EnemyId, u16 Floor, f32 InTime, f32 HoldTime, f32
        // OutTime, f32 Modifier LE.
        internal const int Size = 32;
        /// <summary>
        /// Offsets are measured from the packet start; byte 6, the zero byte, and byte 7, the
        /// revision, have no named offset.
        /// </summary>
        internal const int SourceSlotOffset = 5;
        internal const int SequenceOffset = 8;
        internal const int EnemyIdOffset = 12;
        internal const int FloorOffset = 14;
        internal const int InTimeOffset = 16;
        internal const int HoldTimeOffset = 20;
        internal const int OutTimeOffset = 24;
        internal const int ModifierOffset = 28;
        internal static byte[] Build(byte slot, uint sequence, int enemyId, int floor, float inTime, float holdTime, float outTime, float modifier, byte revision)
        {
            // The slot must be 0 to 3, the sequence nonzero, ids within 16 bits, times finite and
            // non-negative, and the modifier within 0 to 1. Any other input gives null rather than
            // a truncated field.
            if (slot > 3 || sequence == 0 || enemyId < 0 || enemyId > ushort.MaxValue
                || floor < 0 || floor > ushort.MaxValue
                || !Finite(inTime) || !Finite(holdTime) || !Finite(outTime) || !Finite(modifier)
                || inTime < 0f || holdTime < 0f || outTime < 0f || modifier < 0f || modifier > 1f) return null;
            var packet = new byte[Size];
            BitConverter.GetBytes(0x4D475445u).CopyTo(packet, 0);      // "ETGM"
            // Byte 6 stays 0 from array allocation, which ValidRange requires.
            packet[4] = Message; packet[5] = slot; packet[7] = revision;
            BitConverter.GetBytes(sequence).CopyTo(packet, 8);
            BitConverter.GetBytes((ushort)enemyId).CopyTo(packet, EnemyIdOffset);
            BitConverter.GetBytes((ushort)floor).CopyTo(packet, FloorOffset);
            BitConverter.GetBytes(inTime).CopyTo(packet, InTimeOffset);
            BitConverter.GetBytes(holdTime).CopyTo(packet, HoldTimeOffset);
            BitConverter.GetBytes(outTime).CopyTo(packet, OutTimeOffset);
            BitConverter.GetBytes(modifier).CopyTo(packet, ModifierOffset);
            return packet;
        }

        internal static bool Valid(byte[] packet, byte revision)
        {
            // A null packet is passed on with length 0, so ValidRange returns false instead of
            // throwing.
            return ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision);
        }

        internal static bool ValidRange(byte[] packet, int start, int packetLength, byte revision)
        {
            // packetLength must equal Size exactly, while the array only has to hold the 32 bytes
            // from start onward; for example, a 40-byte buffer with start 8.
            if (packet == null || packetLength != Size || BitConverter.ToUInt32(packet, start) != 0x4D475445u
                || packet[start + 4] != Message || packet[start + 5] > 3
                || packet[start + 6] != 0 || packet[start + 7] != revision
                || BitConverter.ToUInt32(packet, start + 8) == 0) return false;
            var inTime = BitConverter.ToSingle(packet, start + InTimeOffset);
            var holdTime = BitConverter.ToSingle(packet, start + HoldTimeOffset);
            var outTime = BitConverter.ToSingle(packet, start + OutTimeOffset);
            var modifier = BitConverter.ToSingle(packet, start + ModifierOffset);
            // Applies the same float bounds as Build, so a packet from Build passes when checked
            // with the same revision.
            return Finite(inTime) && Finite(holdTime) && Finite(outTime) && Finite(modifier)
                && inTime >= 0f && holdTime >= 0f && outTime >= 0f && modifier >= 0f && modifier <= 1f;
        }

        internal static bool Read(byte[] packet, out InstantSlowFrame frame)
        {
            frame = null;
            // No magic, kind, revision or range check happens here.
            if (packet == null || packet.Length != Size) return false;
            frame = new InstantSlowFrame
            {
                Slot = packet[5],
                Sequence = BitConverter.ToUInt32(packet, 8),
                EnemyId = BitConverter.ToUInt16(packet, EnemyIdOffset),
                Floor = BitConverter.ToUInt16(packet, FloorOffset),
                InTime = BitConverter.ToSingle(packet, InTimeOffset),
                HoldTime = BitConverter.ToSingle(packet, HoldTimeOffset),
                OutTime = BitConverter.ToSingle(packet, OutTimeOffset),
                Modifier = BitConverter.ToSingle(packet, ModifierOffset)
            };
            return true;
        }

        /// <summary>
        /// NaN and both infinities count as not finite.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }

    internal sealed class InstantSlowFrame
    {
        internal byte Slot;
        internal uint Sequence;
        internal int EnemyId;
        internal int Floor;
        internal float InTime;
        internal float HoldTime;
        internal float OutTime;
        internal float Modifier;
    }
}
