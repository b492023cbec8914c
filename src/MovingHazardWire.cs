/*
 * Turns up to 28 moving-hazard records into one flat byte packet and back again. Build writes the
 * 16-byte header and then each 40-byte record with BitConverter, and it returns no packet at all
 * if any input fails its checks. A receiver calls TryRead, which runs Valid over a PacketSlice
 * view first and only then decodes at the same offsets. Both sides use ValidRecord, so the offsets
 * in Build, ValidSlice and TryRead must change together.
 */
using System;

namespace EtgMultiplayer
{
    /// <summary>
    /// Message 127: the host's moving path hazards (PathMover floors and moving walls), one
    /// 40-byte record each, after a 16-byte header: magic, message, record count at 5, zero at 6,
    /// revision at 7, sequence at 8 (never 0), floor at 12. A record holds the environment id, the
    /// hazard kind, flags (bit 0 paused), the current path node index, the parametrized path
    /// position, world position and velocity, and the node wait in progress (its sequence, 0 for
    /// none, and the seconds left).
    /// </summary>
    internal static class MovingHazardWire
    {
        internal const byte Message = 127;
        internal const int HeaderSize = 16;
        internal const int RecordSize = 40;
        /// <summary>16 + 28 × 40 = 1136 bytes at most.</summary>
        internal const int MaxRecords = 28;
        internal const byte FlagPaused = 1;
        /// <summary>
        /// Read from the first four bytes and compared before anything else, so bytes in any other
        /// format are rejected early.
        /// </summary>
        private const uint PacketMagic = 1296520261u;

        internal struct Record
        {
            internal int Id;
            internal byte Kind;
            internal byte Flags;
            internal int NodeIndex;
            internal float PathPosition;
            internal float X, Y;
            internal float VelocityX, VelocityY;
            internal uint NodeWaitSequence;
            internal float NodeWaitRemaining;
        }

        /// <summary>Null when the sequence is 0 or a record is out of range.</summary>
        internal static byte[] Build(uint sequence, int floor, Record[] records, int count, byte revision)
        {
            // Sequence 0 and a negative floor are refused here because ValidSlice rejects them at
            // offsets 8 and 12. Count must be 1 to 28 and no larger than the array, so only the
            // first count entries are sent.
            if (sequence == 0 || floor < 0 || records == null || count < 1 || count > MaxRecords ||
                count > records.Length) return null;
            // A new array starts zero-filled, which leaves header byte 6 and bytes 6 and 7 of
            // every record at 0, as ValidSlice requires. For example, count 3 gives 16 + 3 × 40 =
            // 136 bytes.
            byte[] packet = new byte[HeaderSize + count * RecordSize];
            BitConverter.GetBytes(PacketMagic).CopyTo(packet, 0);
            packet[4] = Message;
            packet[5] = (byte)count;
            packet[7] = revision;
            BitConverter.GetBytes(sequence).CopyTo(packet, 8);
            BitConverter.GetBytes(floor).CopyTo(packet, 12);
            for (int i = 0; i < count; i++)
            {
                Record r = records[i];
                // Each record is checked just before it is written, and one bad record drops the
                // whole packet, so no partly filled packet is returned.
                if (!ValidRecord(r.Id, r.Kind, r.Flags, r.NodeIndex, r.PathPosition, r.X, r.Y,
                        r.VelocityX, r.VelocityY, r.NodeWaitRemaining)) return null;
                // Record i starts at 16 + i × 40. For example, record 2 starts at 96, and its X is
                // at 112.
                int o = HeaderSize + i * RecordSize;
                BitConverter.GetBytes(r.Id).CopyTo(packet, o);
                packet[o + 4] = r.Kind;
                packet[o + 5] = r.Flags;
                BitConverter.GetBytes(r.NodeIndex).CopyTo(packet, o + 8);
                BitConverter.GetBytes(r.PathPosition).CopyTo(packet, o + 12);
                BitConverter.GetBytes(r.X).CopyTo(packet, o + 16);
                BitConverter.GetBytes(r.Y).CopyTo(packet, o + 20);
                BitConverter.GetBytes(r.VelocityX).CopyTo(packet, o + 24);
                BitConverter.GetBytes(r.VelocityY).CopyTo(packet, o + 28);
                BitConverter.GetBytes(r.NodeWaitSequence).CopyTo(packet, o + 32);
                BitConverter.GetBytes(r.NodeWaitRemaining).CopyTo(packet, o + 36);
            }
            return packet;
        }

        private static bool ValidRecord(int id, byte kind, byte flags, int nodeIndex, float pathPosition,
            float x, float y, float velocityX, float velocityY, float waitRemaining)
        {
            // An id must be positive and a kind nonzero. No flag but the paused bit may be set,
            // and the node index must not be negative. Every float must be finite, and the wait
            // time must not be negative. NodeWaitSequence is not checked, so any value, including
            // 0, passes.
            return id > 0 && kind != 0 && (flags & ~FlagPaused) == 0 && nodeIndex >= 0 &&
                   Finite(pathPosition) && Finite(x) && Finite(y) && Finite(velocityX) && Finite(velocityY) &&
                   Finite(waitRemaining) && waitRemaining >= 0f;
        }

        internal static bool Valid(byte[] packet, byte revision)
        {
            return packet != null && ValidSlice(new PacketSlice(packet), revision);
        }

        internal static bool ValidSlice(PacketSlice packet, byte revision)
        {
            // The shortest acceptable packet has one record, 16 + 40 = 56 bytes.
            if (packet.Length < HeaderSize + RecordSize || packet.ReadUInt32(0) != PacketMagic ||
                packet[4] != Message || packet[6] != 0 || packet[7] != revision ||
                packet.ReadUInt32(8) == 0 || packet.ReadInt32(12) < 0) return false;
            int count = packet[5];
            // The length must match the count exactly. For example, count 2 needs exactly 96
            // bytes, and one extra byte rejects the packet.
            if (count < 1 || count > MaxRecords || packet.Length != HeaderSize + count * RecordSize) return false;
            for (int i = 0; i < count; i++)
            {
                int o = HeaderSize + i * RecordSize;
                // Bytes 6 and 7 of each record are padding and must be zero. Bytes 32 to 35, the
                // wait sequence, are never checked.
                if (packet[o + 6] != 0 || packet[o + 7] != 0 ||
                    !ValidRecord(packet.ReadInt32(o), packet[o + 4], packet[o + 5], packet.ReadInt32(o + 8),
                        packet.ReadSingle(o + 12), packet.ReadSingle(o + 16), packet.ReadSingle(o + 20),
                        packet.ReadSingle(o + 24), packet.ReadSingle(o + 28), packet.ReadSingle(o + 36))) return false;
            }
            return true;
        }

        /// <summary>Reads a packet that passes Valid; false otherwise.</summary>
        internal static bool TryRead(byte[] packet, byte revision, out uint sequence, out int floor, out Record[] records)
        {
            // The out values are set before validation, so a failed read leaves sequence 0, floor
            // 0 and records null.
            sequence = 0; floor = 0; records = null;
            if (!Valid(packet, revision)) return false;
            sequence = BitConverter.ToUInt32(packet, 8);
            floor = BitConverter.ToInt32(packet, 12);
            // Byte 5 already holds a count from 1 to 28, because Valid passed.
            records = new Record[packet[5]];
            for (int i = 0; i < records.Length; i++)
            {
                int o = HeaderSize + i * RecordSize;
                records[i] = new Record
                {
                    Id = BitConverter.ToInt32(packet, o), Kind = packet[o + 4], Flags = packet[o + 5],
                    NodeIndex = BitConverter.ToInt32(packet, o + 8), PathPosition = BitConverter.ToSingle(packet, o + 12),
                    X = BitConverter.ToSingle(packet, o + 16), Y = BitConverter.ToSingle(packet, o + 20),
                    VelocityX = BitConverter.ToSingle(packet, o + 24), VelocityY = BitConverter.ToSingle(packet, o + 28),
                    NodeWaitSequence = BitConverter.ToUInt32(packet, o + 32),
                    NodeWaitRemaining = BitConverter.ToSingle(packet, o + 36)
                };
            }
            return true;
        }

        /// <summary>
        /// Rejects NaN and both infinities, so a record cannot carry a NaN or infinite position,
        /// speed or time.
        /// </summary>
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
