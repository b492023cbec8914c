/*
 * Encodes and decodes message 29, a fixed-size packet of up to 21 records for enemies whose GUID
 * matches CoalGuid. Each record carries the eyes-slot child's flags, clip name, raw float pose,
 * frame and sequence. Senders fill Record, set the name with WriteName and call Build. Receivers
 * run Validate or ValidateRange on the packet, then ReadRecord per index, which applies
 * ValidateRecord, and ReadName to recover the text. Unlike message 196, the header puts the
 * reserved byte before count and revision, and pose values travel as 32-bit floats rather than
 * quantized shorts.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EtgMultiplayer
{
    /// <summary>
    /// Message 29: client-only child animation records for the eyes slot of a registered enemy.
    /// </summary>
    public static class EnemyChildAnimationWire
    {
        public const byte Message = 29;
        public const int HeaderSize = 8;
        /// <summary>
        /// 55 bytes per record: id 0-1, slot 2, flags 3, name length 4, name 5-28, five floats at
        /// 29-48, frame 49-50 and seq 51-54.
        /// </summary>
        public const int RecordSize = 55;
        public const int MaxNameLength = 24;
        /// <summary>
        /// The largest packet is 8 + 55 * 21 = 1163 bytes.
        /// </summary>
        public const int MaxRecords = 21;
        public const byte FlagVisible = 1;
        public const byte FlagClipPresent = 2;
        public const byte FlagPoseValid = 4;
        public const byte KnownFlags = 0x7;
        public const byte SlotEyes = 0;
        /// <summary>
        /// Header offsets: reserved byte 5, count 6, revision 7; bytes 0-3 hold the magic and byte
        /// 4 the message id.
        /// </summary>
        public const int ReservedOffset = HeaderSize - 3;
        public const int CountOffset = HeaderSize - 2;
        public const int RevisionOffset = HeaderSize - 1;
        public const int IdOffset = 0;
        public const int SlotOffset = 2;
        public const int FlagsOffset = 3;
        public const int NameLengthOffset = 4;
        public const int NameOffset = 5;
        /// <summary>
        /// The float fields follow the fixed 24-byte name area, four bytes apart; the name area
        /// always takes its full size on the wire, whatever nameLength is.
        /// </summary>
        public const int PosXOffset = NameOffset + MaxNameLength;
        public const int PosYOffset = PosXOffset + 4;
        public const int RotZOffset = PosYOffset + 4;
        public const int ScaleXOffset = RotZOffset + 4;
        public const int ScaleYOffset = ScaleXOffset + 4;
        public const int FrameOffset = ScaleYOffset + 4;
        public const int SeqOffset = FrameOffset + 2;
        public const string CoalGuid = "9d50684ce2c044e880878e86dbada919";
        public const string EyesPath = "eyes";
        /// <summary>
        /// Ordinal, case-insensitive match against the single registered GUID; null or empty gives
        /// false.
        /// </summary>
        public static bool IsRegisteredGuid(string guid)
        {
            return !string.IsNullOrEmpty(guid)
                   && string.Equals(guid, CoalGuid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resolves a slot byte to its child path; only SlotEyes (0) succeeds.
        /// </summary>
        public static bool TryGetSlotPath(byte slot, out string path)
        {
            path = null;
            if (slot != SlotEyes)
            {
                return false;
            }

            path = EyesPath;
            return true;
        }

        public sealed class Record
        {
            public ushort id;
            public byte slot;
            public byte flags;
            public byte nameLength;
            public float x;
            public float y;
            public float rotZ;
            public float scaleX;
            public float scaleY;
            public ushort frame;
            public uint seq;
            /// <summary>
            /// Fixed 24-byte buffer owned by the record. WriteName and ReadRecord overwrite it in
            /// place, and only the first nameLength bytes are meaningful.
            /// </summary>
            public readonly byte[] name = new byte[MaxNameLength];
        }

        /// <summary>
        /// Stores name as single-byte ASCII. The buffer and length are cleared first, so a null
        /// name gives an empty name and true. A name longer than 24 chars, or any char outside
        /// printable ASCII 32..126 such as a tab or 'é', returns false with nameLength left at 0.
        /// </summary>
        public static bool WriteName(Record record, string name)
        {
            if (record == null)
            {
                return false;
            }

            Array.Clear(record.name, 0, record.name.Length);
            record.nameLength = 0;
            if (name == null)
            {
                return true;
            }

            if (name.Length > MaxNameLength)
            {
                return false;
            }

            for (int index = 0; index < name.Length; index++)
            {
                char character = name[index];
                if (character < 32 || character > 126)
                {
                    return false;
                }

                record.name[index] = (byte)character;
            }

            record.nameLength = (byte)name.Length;
            return true;
        }

        /// <summary>
        /// Decodes the first nameLength bytes as ASCII. Gives null for a null record or a length
        /// over 24, and an empty string for length 0.
        /// </summary>
        public static string ReadName(Record record)
        {
            if (record == null || record.nameLength > MaxNameLength)
            {
                return null;
            }

            return Encoding.ASCII.GetString(record.name, 0, record.nameLength);
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Returns null for a null list, count outside 1..21, a range past the list end, a null
        /// record, or nameLength over 24. It does not run ValidateRecord, so slot, seq and the clip
        /// flag must already meet those rules for receivers to accept the packet.
        /// </summary>
        public static byte[] Build(byte revision, IList<Record> records, int start, int count)
        {
            if (records == null)
            {
                return null;
            }

            if (count <= 0 || count > MaxRecords)
            {
                return null;
            }

            if (start < 0 || start + count > records.Count)
            {
                return null;
            }

            byte[] bytes = new byte[HeaderSize + RecordSize * count];
            ProjectileWire.WriteUInt32(bytes, 0, ProjectileWire.Magic);
            bytes[4] = Message;
            bytes[ReservedOffset] = 0;
            bytes[CountOffset] = (byte)count;
            bytes[RevisionOffset] = revision;
            for (int index = 0; index < count; index++)
            {
                int offset = HeaderSize + index * RecordSize;
                Record record = records[start + index];
                if (record == null)
                {
                    return null;
                }

                if (record.nameLength > MaxNameLength)
                {
                    return null;
                }

                ProjectileWire.WriteUInt16(bytes, offset + IdOffset, record.id);
                bytes[offset + SlotOffset] = record.slot;
                // Unknown flag bits are dropped before writing.
                bytes[offset + FlagsOffset] = (byte)(record.flags & KnownFlags);
                bytes[offset + NameLengthOffset] = record.nameLength;
                // Copies the whole 24-byte buffer, including any bytes past nameLength.
                Array.Copy(record.name, 0, bytes, offset + NameOffset, MaxNameLength);
                ProjectileWire.WriteSingle(bytes, offset + PosXOffset, record.x);
                ProjectileWire.WriteSingle(bytes, offset + PosYOffset, record.y);
                ProjectileWire.WriteSingle(bytes, offset + RotZOffset, record.rotZ);
                ProjectileWire.WriteSingle(bytes, offset + ScaleXOffset, record.scaleX);
                ProjectileWire.WriteSingle(bytes, offset + ScaleYOffset, record.scaleY);
                ProjectileWire.WriteUInt16(bytes, offset + FrameOffset, record.frame);
                ProjectileWire.WriteUInt32(bytes, offset + SeqOffset, record.seq);
            }

            return bytes;
        }

        /// <summary>
        /// Reads record index counting from data[0] and does not check the header. target is filled
        /// even when the result is false; the result comes from ValidateRecord.
        /// </summary>
        public static bool ReadRecord(byte[] data, int index, Record target)
        {
            if (data == null || target == null || index < 0)
            {
                return false;
            }

            int offset = HeaderSize + index * RecordSize;
            if (offset + RecordSize > data.Length)
            {
                return false;
            }

            target.id = BitConverter.ToUInt16(data, offset + IdOffset);
            target.slot = data[offset + SlotOffset];
            target.flags = data[offset + FlagsOffset];
            target.nameLength = data[offset + NameLengthOffset];
            Array.Copy(data, offset + NameOffset, target.name, 0, MaxNameLength);
            target.x = BitConverter.ToSingle(data, offset + PosXOffset);
            target.y = BitConverter.ToSingle(data, offset + PosYOffset);
            target.rotZ = BitConverter.ToSingle(data, offset + RotZOffset);
            target.scaleX = BitConverter.ToSingle(data, offset + ScaleXOffset);
            target.scaleY = BitConverter.ToSingle(data, offset + ScaleYOffset);
            target.frame = BitConverter.ToUInt16(data, offset + FrameOffset);
            target.seq = BitConverter.ToUInt32(data, offset + SeqOffset);
            return ValidateRecord(target);
        }

        /// <summary>
        /// Each record needs slot 0, no unknown flags, a name length of at most 24 and a nonzero
        /// seq. FlagClipPresent must be set exactly when the name is non-empty, and with
        /// FlagPoseValid set all five floats must be finite. Example: flags 2 with nameLength 0
        /// fails, while flags 0 with NaN in x passes because the pose is not marked valid.
        /// </summary>
        public static bool ValidateRecord(Record record)
        {
            if (record == null)
            {
                return false;
            }

            if (record.slot != SlotEyes)
            {
                return false;
            }

            if ((record.flags & ~KnownFlags) != 0)
            {
                return false;
            }

            if (record.nameLength > MaxNameLength)
            {
                return false;
            }

            // A seq of 0 never validates, so senders need seq values of 1 or more.
            if (record.seq == 0)
            {
                return false;
            }

            bool hasClip = (record.flags & FlagClipPresent) != 0;
            if (hasClip != (record.nameLength > 0))
            {
                return false;
            }

            if ((record.flags & FlagPoseValid) != 0
                && (!IsFinite(record.x) || !IsFinite(record.y) || !IsFinite(record.rotZ)
                    || !IsFinite(record.scaleX) || !IsFinite(record.scaleY)))
            {
                return false;
            }

            return true;
        }

        public static bool Validate(byte[] data, byte revision)
        {
            return ValidateRange(data, 0, data == null ? 0 : data.Length, revision);
        }

        /// <summary>
        /// Packet-level check at data[start..start+packetLength). It checks the header bytes, count
        /// 1..21, revision and exact length, then each record's slot, flags, name length and
        /// nonzero seq. The clip/name pairing and float finiteness are left to ValidateRecord,
        /// which runs through ReadRecord.
        /// </summary>
        internal static bool ValidateRange(byte[] data, int start, int packetLength, byte revision)
        {
            if (data == null || packetLength < HeaderSize)
            {
                return false;
            }

            if (BitConverter.ToUInt32(data, start) != ProjectileWire.Magic)
            {
                return false;
            }

            if (data[start + 4] != Message)
            {
                return false;
            }

            if (data[start + ReservedOffset] != 0)
            {
                return false;
            }

            int count = data[start + CountOffset];
            if (count <= 0 || count > MaxRecords)
            {
                return false;
            }

            if (data[start + RevisionOffset] != revision)
            {
                return false;
            }

            // The length must be exact: two records need exactly 8 + 110 = 118 bytes.
            if (packetLength != HeaderSize + RecordSize * count)
            {
                return false;
            }

            for (int index = 0; index < count; index++)
            {
                int offset = HeaderSize + index * RecordSize;
                if (data[start + offset + SlotOffset] != SlotEyes)
                {
                    return false;
                }

                if ((data[start + offset + FlagsOffset] & ~KnownFlags) != 0)
                {
                    return false;
                }

                if (data[start + offset + NameLengthOffset] > MaxNameLength)
                {
                    return false;
                }

                if (BitConverter.ToUInt32(data, start + offset + SeqOffset) == 0)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
