/*
 * Encodes and checks the drill room's 80-byte event and its 12-byte acknowledgement. Build and
 * BuildAcknowledgement write fixed offsets without checking any values, so a receiver calls Valid
 * before Read. Valid tells the two forms apart by length. It then applies one set of rules to the
 * creepy eye operation, which must carry a 24-by-24 target and nothing else, and another set to
 * operations 1 to 14.
 */
using System;

namespace EtgMultiplayer
{
    /// <summary>The drill room's event is an 80-byte datagram, answered by a
    /// 12-byte acknowledgement carrying the event's sequence. Byte 7 holds
    /// the revision, which must match the receiver's.
    /// </summary>
    public static class DrillRoomWire
    {
        /// <summary>
        /// Header byte 4 of both forms.
        /// </summary>
        public const byte Message = 248;
        public const int Size = 80;
        // 80-byte event and 12-byte acknowledgement: the length tells them apart.
        public const int AcknowledgementSize = 12;

        /// <summary>
        /// Layout: fixed 32-bit tag at 0-3, message at 4, the acknowledgement operation at 5, byte
        /// 6 zero, revision at 7 and the acknowledged sequence at 8-11. Valid does not require that
        /// sequence to be nonzero.
        /// </summary>
        public static byte[] BuildAcknowledgement(uint sequence, byte revision)
        {
            byte[] event_ = new byte[AcknowledgementSize];
            Array.Copy(BitConverter.GetBytes(1296520261u), event_, 4);
            event_[4] = Message;
            event_[5] = (byte)DrillRoomOperation.Acknowledgement;
            event_[7] = revision;
            Array.Copy(BitConverter.GetBytes(sequence), 0, event_, 8, 4);
            return event_;
        }

        /// <summary>
        /// Event layout: tag 0-3, message 4, operation 5, chest flags 6, revision 7, sequence 8-11,
        /// then source, target, width and height as 32-bit integers at 12-35, chest id 36, chest
        /// position floats 40-51, slot 52, participant state 53, two zero bytes, participant Guid
        /// 56-71, and player position floats 72-79.
        /// </summary>
        public static byte[] Build(DrillRoomEvent value, byte revision)
        {
            byte[] event_ = new byte[Size];
            Array.Copy(BitConverter.GetBytes(1296520261u), event_, 4);
            event_[4] = Message;
            event_[5] = (byte)value.Operation;
            event_[6] = (byte)value.ChestFlags;
            event_[7] = revision;
            Array.Copy(BitConverter.GetBytes(value.Sequence), 0, event_, 8, 4);
            Array.Copy(BitConverter.GetBytes(value.SourceX), 0, event_, 12, 4);
            Array.Copy(BitConverter.GetBytes(value.SourceY), 0, event_, 16, 4);
            Array.Copy(BitConverter.GetBytes(value.TargetX), 0, event_, 20, 4);
            Array.Copy(BitConverter.GetBytes(value.TargetY), 0, event_, 24, 4);
            Array.Copy(BitConverter.GetBytes(value.Width), 0, event_, 28, 4);
            Array.Copy(BitConverter.GetBytes(value.Height), 0, event_, 32, 4);
            Array.Copy(BitConverter.GetBytes(value.ChestId), 0, event_, 36, 4);
            Array.Copy(BitConverter.GetBytes(value.ChestX), 0, event_, 40, 4);
            Array.Copy(BitConverter.GetBytes(value.ChestY), 0, event_, 44, 4);
            Array.Copy(BitConverter.GetBytes(value.ChestZ), 0, event_, 48, 4);
            event_[52] = value.Slot;
            event_[53] = (byte)value.ParticipantState;
            // Guid.ToByteArray gives 16 bytes; Read rebuilds them with the same int, short, short
            // and eight-byte split.
            Array.Copy(value.Participant.ToByteArray(), 0, event_, 56, 16);
            Array.Copy(BitConverter.GetBytes(value.PlayerX), 0, event_, 72, 4);
            Array.Copy(BitConverter.GetBytes(value.PlayerY), 0, event_, 76, 4);
            return event_;
        }

        public static bool Valid(byte[] packet, byte revision)
        {
            return Valid(packet, 0, packet == null ? 0 : packet.Length, revision);
        }

        /// <summary>
        /// Accepts only a datagram of exactly 80 or 12 bytes lying at offset; the bounds test runs
        /// before any byte is read, so a short buffer fails instead of throwing.
        /// </summary>
        internal static bool Valid(byte[] packet, int offset, int length, byte revision)
        {
            if (packet == null || offset < 0 ||
                (length != Size && length != AcknowledgementSize) ||
                offset > packet.Length - length ||
                packet[offset + 4] != Message || packet[offset + 7] != revision ||
                BitConverter.ToUInt32(packet, offset) != 1296520261u) return false;
            if (length == AcknowledgementSize) return packet[offset + 5] == (byte)DrillRoomOperation.Acknowledgement &&
                packet[offset + 6] == 0;
            // Chest flags may not set both low bits, the participant state may use only its low
            // four bits, and bytes 54-55 are padding that must be zero.
            if ((packet[offset + 6] & 3) == 3 || (packet[offset + 53] & 0xf0) != 0 ||
                packet[offset + 54] != 0 || packet[offset + 55] != 0) return false;
            DrillRoomEvent value = Read(packet, offset);
            // Example that passes: sequence 5, target (100, 200), width and height 24, every other
            // field zero and an empty participant.
            if (value.Operation == DrillRoomOperation.CreepyEye)
                return value.Sequence != 0 && value.TargetX >= 0 && value.TargetY >= 0 &&
                    value.TargetX <= 32767 && value.TargetY <= 32767 &&
                    value.Width == 24 && value.Height == 24 &&
                    value.SourceX == 0 && value.SourceY == 0 &&
                    value.ChestId == 0 && value.ChestX == 0 && value.ChestY == 0 && value.ChestZ == 0 &&
                    (byte)value.ChestFlags == 0 && value.Slot == 0 &&
                    (byte)value.ParticipantState == 0 && value.Participant == System.Guid.Empty &&
                    value.PlayerX == 0 && value.PlayerY == 0;
            // Operations 1-14 only; a participant state is allowed only on a
            // restore, which must carry bit 3.
            if ((byte)value.Operation < 1 || (byte)value.Operation > 14) return false;
            // A restore whose state lacks the value-8 bit fails, and any other operation must
            // carry DrillParticipantState.None.
            if (value.Operation == DrillRoomOperation.ParticipantRestore &&
                ((byte)value.ParticipantState & 8) == 0) return false;
            // Coordinates must lie from 0 to 32767, sizes from 1 to 1024, the chest id must be
            // above zero, the slot at most 3, and the floats neither NaN nor infinite. Operations
            // numbered 6 or more need a nonempty participant.
            return !(value.Operation != DrillRoomOperation.ParticipantRestore &&
                      value.ParticipantState != DrillParticipantState.None) &&
                value.Sequence != 0 && value.SourceX >= 0 && value.SourceY >= 0 && value.TargetX >= 0 && value.TargetY >= 0 &&
                value.SourceX <= 32767 && value.SourceY <= 32767 && value.TargetX <= 32767 && value.TargetY <= 32767 &&
                value.Width > 0 && value.Width <= 1024 && value.Height > 0 && value.Height <= 1024 &&
                value.ChestId > 0 && !float.IsNaN(value.ChestX) && !float.IsInfinity(value.ChestX) &&
                !float.IsNaN(value.ChestY) && !float.IsInfinity(value.ChestY) &&
                !float.IsNaN(value.ChestZ) && !float.IsInfinity(value.ChestZ) &&
                value.Slot <= 3 && ((byte)value.Operation < 6 || value.Participant != System.Guid.Empty) &&
                !float.IsNaN(value.PlayerX) && !float.IsInfinity(value.PlayerX) &&
                !float.IsNaN(value.PlayerY) && !float.IsInfinity(value.PlayerY);
        }

        /// <summary>
        /// Reads without checking; the buffer needs at least 80 bytes, so a 12-byte acknowledgement
        /// would make BitConverter throw.
        /// </summary>
        public static DrillRoomEvent Read(byte[] packet)
        {
            return Read(packet, 0);
        }

        private static DrillRoomEvent Read(byte[] packet, int offset)
        {
            int participant = offset + 56;
            return new DrillRoomEvent
            {
                Operation = (DrillRoomOperation)packet[offset + 5],
                Sequence = BitConverter.ToUInt32(packet, offset + 8),
                SourceX = BitConverter.ToInt32(packet, offset + 12),
                SourceY = BitConverter.ToInt32(packet, offset + 16),
                TargetX = BitConverter.ToInt32(packet, offset + 20),
                TargetY = BitConverter.ToInt32(packet, offset + 24),
                Width = BitConverter.ToInt32(packet, offset + 28),
                Height = BitConverter.ToInt32(packet, offset + 32),
                ChestId = BitConverter.ToInt32(packet, offset + 36),
                ChestFlags = (DrillChestFlags)packet[offset + 6],
                ChestX = BitConverter.ToSingle(packet, offset + 40),
                ChestY = BitConverter.ToSingle(packet, offset + 44),
                ChestZ = BitConverter.ToSingle(packet, offset + 48),
                Slot = packet[offset + 52],
                ParticipantState = (DrillParticipantState)packet[offset + 53],
                Participant = new Guid(BitConverter.ToInt32(packet, participant), BitConverter.ToInt16(packet, participant + 4),
                    BitConverter.ToInt16(packet, participant + 6), packet[participant + 8], packet[participant + 9],
                    packet[participant + 10], packet[participant + 11], packet[participant + 12],
                    packet[participant + 13], packet[participant + 14], packet[participant + 15]),
                PlayerX = BitConverter.ToSingle(packet, offset + 72),
                PlayerY = BitConverter.ToSingle(packet, offset + 76)
            };
        }
    }
}
