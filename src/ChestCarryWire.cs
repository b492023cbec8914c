/*
 * Defines three fixed-layout packets for moving chests between peers, plus helpers for chest
 * quality codes, flag bits and a one-line text form of a chest. Each packet begins with the same
 * 32-bit constant and a type byte at offset 4, has 0xFF at offset 7 and carries a token at offset
 * 8 that must be nonzero to be read. The Build methods write values without checking record
 * contents. Each packet has one private parser shared by its Read method, which decodes into a
 * list, and its Validate wrapper, which only checks. Per-record checks rest on IsKnownQuality,
 * IsCell and IsUsableRecord.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Wire format for carrying chests between peers: carry requests, their acknowledgements and
    /// removal of referenced chests. Carry records hold quality, flags and either a whole-cell
    /// position or a source peer and floor; a nonzero token identifies each transaction.
    /// </summary>
    internal static class ChestCarryWire
    {
        /// <summary>
        /// These type bytes go at offset 4. The parsers check neither this byte nor the constant at
        /// offsets 0..3, so dispatch on them must happen before a parser is called.
        /// </summary>
        public const byte MsgChestCarry = 155, MsgChestCarryAck = 156, MsgChestCarryRemove = 157;
        /// <summary>
        /// A carry packet is 12 header bytes plus 19 per record, with 1 to 4 records; two records
        /// give 12+38=50 bytes.
        /// </summary>
        public const int CarryHeaderSize = 12, CarryRecordSize = 19, CarryMaxCount = 4;
        /// <summary>
        /// An ack is 14 header bytes plus 3 per record. Its offset 5 is never written or read.
        /// </summary>
        public const int AckSize = 14, AckRecordSize = 3;
        /// <summary>
        /// A removal is 13 header bytes plus 18 per entry. Header byte 12 stays zero and is not
        /// read.
        /// </summary>
        public const int RemoveHeaderSize = 13, RemoveRecordSize = 18, RemoveMaxCount = 4;
        /// <summary>
        /// These header offsets are shared by all three packets. The ack puts its record count at
        /// CarryCountOffset, and the removal count sits at the same offset 6.
        /// </summary>
        public const int SlotOffset = 5, CarryCountOffset = 6, RevisionOffset = 7, TokenOffset = 8, CarryRecordOffset = 12;
        public const int AckStatusOffset = 12, AckReasonOffset = 13;
        public const int RemoveCountOffset = 6, RemoveRecordOffset = 13;
        /// <summary>
        /// Offsets inside a 19-byte carry record. The first three also lay out each 3-byte ack
        /// record.
        /// </summary>
        public const int RecordQualityOffset = 0, RecordFlagsOffset = 1, RecordPadOffset = 2, RecordXYOffset = 3, RecordSourceIdOffset = 11, RecordSourceFloorOffset = 15;
        public const int RemoveRecordOrdinalOffset = 0, RemoveRecordXYOffset = 2, RemoveRecordQualityOffset = 10,
            RemoveRecordFlagsOffset = 11, RemoveRecordPadOffset = 12, RemoveRecordReservedOffset = 13, RemoveRecordFloorOffset = 14;
        /// <summary>
        /// Only the low four bits survive building or reading; any higher bits are masked off.
        /// </summary>
        public const byte FlagGlitch = 1, FlagRainbow = 2, FlagLocked = 4, FlagSynergy = 8, FlagMask = 15;
        /// <summary>
        /// Bit 0 of the pad byte, which Record.DoubleTeleporters reads.
        /// </summary>
        public const byte PadDoubleTeleporters = 1, PadMask = 1;
        public const byte AckRegistered = 1, AckDuplicate = 2, AckRejected = 3;
        /// <summary>
        /// The ack parser stores the reason byte without checking it against these values.
        /// </summary>
        public const byte ReasonNone = 0, ReasonShape = 1, ReasonQuality = 2, ReasonCell = 3, ReasonCapacity = 4, ReasonStale = 5, ReasonSource = 6;
        /// <summary>
        /// Codes 0..5 are the only ones that IsKnownQuality accepts and QualityName can name.
        /// </summary>
        public const int QualityCommon = 0, QualityD = 1, QualityC = 2, QualityB = 3, QualityA = 4, QualityS = 5;
        public const int QualityMin = QualityCommon, QualityMax = QualityS;
        /// <summary>
        /// Both values lie outside 0..5, so every parser and Serialize reject them.
        /// </summary>
        public const int QualityExcluded = -100, QualitySpecial = -50;
        /// <summary>
        /// CellLimit bounds the absolute x and y in cells. MaxSlots is the highest slot byte the
        /// carry and removal parsers accept, so valid slots are 0..3.
        /// </summary>
        public const int CellLimit = 4096, MaxSlots = 3;

        /// <summary>
        /// Decoded form of one carry or ack record. Ack records fill only quality, flags and pad.
        /// </summary>
        internal struct Record
        {
            public sbyte quality;
            public byte flags;
            public byte pad;
            public float x, y;
            public int sourceId, sourceFloor;
            public bool DoubleTeleporters { get { return (pad & 1) != 0; } }
        }
        // A zero sourceId marks a bare record, which must carry sourceFloor 0 and whole-cell
        // coordinates; a nonzero sourceId names a source peer.
        internal struct RemoveRecord
        {
            public ushort ordinal; // zero-based index in the source's ordered chest list
            public int floor; // non-negative floor id
            public float x, y; // cells: |value| <= 4096, whole number
            public sbyte quality; // excluded qualities -100 / special -50 are rejected
            public byte flags, pad;
        }

        /// <summary>
        /// Maps 0..5 to a letter name; any other code, including -100 and -50, gives null.
        /// </summary>
        public static string QualityName(int code)
        {
            switch (code)
            {
                case QualityCommon: return "COMMON";
                case QualityD: return "D";
                case QualityC: return "C";
                case QualityB: return "B";
                case QualityA: return "A";
                case QualityS: return "S";
            }
            return null;
        }

        /// <summary>
        /// Matches the uppercase names case-sensitively after trimming, or falls back to a decimal
        /// number in 0..5. On failure, code stays QualityCommon.
        /// </summary>
        public static bool TryQualityCode(string name, out int code)
        {
            code = QualityCommon;
            if (string.IsNullOrEmpty(name)) return false;
            name=name.Trim();
            switch (name)
            {
                case "COMMON": code = QualityCommon; return true;
                case "D": code = QualityD; return true;
                case "C": code = QualityC; return true;
                case "B": code = QualityB; return true;
                case "A": code = QualityA; return true;
                case "S": code = QualityS; return true;
            }
            // With the numeric fallback, " 3 " trims to "3" and gives code 3, while "7" or "b"
            // fails.
            int numeric;
            if (int.TryParse(name, out numeric) && numeric >= QualityCommon && numeric <= QualityS)
            {
                code = numeric;
                return true;
            }
            return false;
        }

        public static bool IsKnownQuality(int code) { return code >= QualityCommon && code <= QualityMax; }

        /// <summary>
        /// Raises a known quality by one step; for example, C (2) becomes B (3). S and any unknown
        /// code come back unchanged.
        /// </summary>
        public static int UpgradeCode(int code)
        {
            switch (code)
            {
                case QualityCommon: return QualityD;
                case QualityD: return QualityC;
                case QualityC: return QualityB;
                case QualityB: return QualityA;
                case QualityA: return QualityS;
                default: return code;
            }
        }

        /// <summary>
        /// Sets one bit per true argument; glitch and locked together give 1|4 = 5.
        /// </summary>
        public static byte FlagsOf(bool glitch, bool rainbow, bool locked, bool synergy)
        {
            byte f = 0;
            if (glitch) f |= FlagGlitch;
            if (rainbow) f |= FlagRainbow;
            if (locked) f |= FlagLocked;
            if (synergy) f |= FlagSynergy;
            return f;
        }

        /// <summary>
        /// One-line summary of a chest ("B|True|False|False|False": quality, glitch, rainbow,
        /// locked, synergy). Null for an excluded / special / unknown quality.
        /// </summary>
        public static string Serialize(int quality, byte flags)
        {
            // Quality 3 with flags 5 gives "B|True|False|True|False", because bool converts to
            // "True" or "False".
            string name = QualityName(quality);
            if (name == null) return null;
            return name + "|" + ((flags & FlagGlitch) != 0) + "|" + ((flags & FlagRainbow) != 0) + "|" + ((flags & FlagLocked) != 0) + "|" + ((flags & FlagSynergy) != 0);
        }

        /// <summary>
        /// Parser for Serialize() output; the shorter "Quality|glitch|rainbow|locked" form is
        /// accepted with synergy false.
        /// </summary>
        public static bool TryParseSerialized(string data, out Record record)
        {
            record = default(Record);
            if (string.IsNullOrEmpty(data)) return false;
            // At least four fields are needed. A fifth is read as synergy, and any further fields
            // are ignored.
            string[] parts = data.Split('|');
            if (parts.Length < 4) return false;
            int quality;
            // Numeric quality text such as "3" also passes here, through TryQualityCode.
            if (!TryQualityCode(parts[0], out quality) || !IsKnownQuality(quality)) return false;
            bool glitch, rainbow, locked, synergy = false;
            // bool.TryParse ignores case, so both "true" and "TRUE" parse.
            if (!bool.TryParse(parts[1], out glitch)) return false;
            if (!bool.TryParse(parts[2], out rainbow)) return false;
            if (!bool.TryParse(parts[3], out locked)) return false;
            if (parts.Length > 4 && !bool.TryParse(parts[4], out synergy)) return false;
            // Position and source stay zero, so the result is a bare record at cell 0,0, which
            // IsUsableRecord accepts.
            record.quality = (sbyte)quality;
            record.flags = FlagsOf(glitch, rainbow, locked, synergy);
            record.pad = 0;
            return true;
        }

        /// <summary>With double teleporters every chest targets the boss foyer; otherwise rolls up to one half do.</summary>
        public static bool TargetsBossFoyer(bool doubleTeleporters, float roll)
        {
            return doubleTeleporters || roll <= 0.5f;
        }

        public static bool IsCell(float value)
        {
            // Rejects NaN and infinities first, then fractions such as 12.5, then anything beyond
            // ±4096. The bounds -4096 and 4096 themselves pass.
            if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            if (value != Math.Round(value)) return false; // whole cells only
            return value >= -CellLimit && value <= CellLimit;
        }

        public static bool IsUsableRecord(Record record)
        {
            if (!IsKnownQuality(record.quality)) return false; // excludes -50 special and -100
            // Flag bits above FlagMask make a record unusable. The parsers mask flags before
            // calling this, so for decoded records the check always passes.
            if ((record.flags & ~FlagMask) != 0) return false;
            // A negative source id or floor is never usable, whatever the coordinates.
            if (record.sourceId < 0 || record.sourceFloor < 0) return false;
            if (record.sourceId == 0)
            {
                return record.sourceFloor == 0 && IsCell(record.x) && IsCell(record.y); // bare position
            }
            // A sourced record needs finite coordinates within ±4096 but, unlike a bare record,
            // may hold fractions.
            if (float.IsNaN(record.x) || float.IsInfinity(record.x) || float.IsNaN(record.y) || float.IsInfinity(record.y)) return false;
            if (Math.Abs(record.x) > CellLimit || Math.Abs(record.y) > CellLimit) return false;
            return true;
        }

        /// <summary>
        /// One 12+19c carry: byte slot (0..3), byte count (1..4), byte pad (0xFF), u32 token,
        /// then 19-byte records (quality, flags, pad, x, y, sourceId, sourceFloor).
        /// A record with a nonzero sourceId must be the only record.
        /// </summary>
        public static byte[] BuildCarry(uint token, byte slot, List<Record> records)
        {
            // Returns null for zero or more than four records. Token, slot and record values are
            // written as given, so ReadCarry accepts the result only with a nonzero token, slot
            // 0..3 and usable records.
            if (records == null || records.Count < 1 || records.Count > CarryMaxCount) return null;
            byte[] packet = new byte[CarryHeaderSize + CarryRecordSize * records.Count];
            Array.Copy(BitConverter.GetBytes(1296520261u), packet, 4);
            packet[4] = MsgChestCarry;
            packet[SlotOffset] = slot;
            packet[CarryCountOffset] = (byte)records.Count;
            packet[RevisionOffset] = 0xFF;
            Array.Copy(BitConverter.GetBytes(token), 0, packet, TokenOffset, 4);
            for (int i = 0; i < records.Count; i++)
            {
                Record record = records[i];
                int o = CarryRecordOffset + CarryRecordSize * i;
                // Quality is stored as its two's-complement byte and recovered by the sbyte cast
                // on read; for example, -50 becomes 206.
                packet[o + RecordQualityOffset] = (byte)record.quality;
                packet[o + RecordFlagsOffset] = (byte)(record.flags & FlagMask);
                packet[o + RecordPadOffset] = (byte)(record.pad & 1);
                Array.Copy(BitConverter.GetBytes(record.x), 0, packet, o + RecordXYOffset, 4);
                Array.Copy(BitConverter.GetBytes(record.y), 0, packet, o + RecordXYOffset + 4, 4);
                Array.Copy(BitConverter.GetBytes(record.sourceId), 0, packet, o + RecordSourceIdOffset, 4);
                Array.Copy(BitConverter.GetBytes(record.sourceFloor), 0, packet, o + RecordSourceFloorOffset, 4);
            }
            return packet;
        }

        public static bool ValidateCarry(byte[] data)
        {
            return ValidateCarrySlice(new PacketSlice(data));
        }
        internal static bool ValidateCarrySlice(PacketSlice data)
        {
            // Runs the full parse with decode false, so no list is built and only the success flag
            // is kept.
            byte slot;
            uint token;
            List<Record> records;
            return ReadCarrySlice(data, false, out slot, out token, out records);
        }

        public static bool ReadCarry(byte[] data, out byte slot, out uint token, out List<Record> records)
        {
            return ReadCarrySlice(new PacketSlice(data), true, out slot, out token, out records);
        }

        /// <summary>
        /// Checks the header, the exact length and the token, then each record in order, and
        /// returns false at the first failure. With decode false, records stays null even on
        /// success.
        /// </summary>
        private static bool ReadCarrySlice(PacketSlice data, bool decode, out byte slot, out uint token, out List<Record> records)
        {
            slot = 0;
            token = 0;
            records = null;
            if (data.Length < CarryHeaderSize) return false;
            if (data[RevisionOffset] != 0xFF) return false;
            byte count = data[CarryCountOffset];
            if (count < 1 || count > CarryMaxCount) return false;
            // The length must match the count exactly, so trailing or missing bytes cause a
            // rejection.
            if (data.Length != CarryHeaderSize + CarryRecordSize * count) return false;
            if (data[SlotOffset] > MaxSlots) return false;
            slot = data[SlotOffset];
            token = data.ReadUInt32(TokenOffset);
            if (token == 0) return false;
            var decoded = decode ? new List<Record>(count) : null;
            for (int i = 0; i < count; i++)
            {
                int o = CarryRecordOffset + CarryRecordSize * i;
                Record record = new Record();
                record.quality = (sbyte)data[o + RecordQualityOffset];
                // Flags and pad are masked as they are read, so unknown bits on the wire are
                // dropped rather than rejected.
                record.flags = (byte)(data[o + RecordFlagsOffset] & FlagMask);
                record.pad = (byte)(data[o + RecordPadOffset] & 1);
                record.x = data.ReadSingle(o + RecordXYOffset);
                record.y = data.ReadSingle(o + RecordXYOffset + 4);
                record.sourceId = data.ReadInt32(o + RecordSourceIdOffset);
                record.sourceFloor = data.ReadInt32(o + RecordSourceFloorOffset);
                if (!IsUsableRecord(record)) return false;
                // With count 2, any record with a nonzero sourceId makes the whole packet fail.
                if (record.sourceId != 0 && count != 1) return false; // one synchronized source
                if (decode) decoded.Add(record);
            }
            records = decoded;
            return true;
        }

        /// <summary>
        /// One 14+3c ack: byte count, byte pad (0xFF), u32 token, byte status, byte reason, then
        /// 3-byte records (quality, flags, pad). The token identifies the reservation so replay
        /// and late delivery cannot spawn another chest.
        /// </summary>
        public static byte[] BuildAck(uint token, byte status, byte reason, List<Record> records = null)
        {
            // A null list builds a bare 14-byte ack with count 0, which the parser accepts only
            // for AckDuplicate.
            int count = records == null ? 0 : records.Count;
            byte[] packet = new byte[AckSize + AckRecordSize * count];
            Array.Copy(BitConverter.GetBytes(1296520261u), packet, 4);
            packet[4] = MsgChestCarryAck;
            // Offset 5 stays zero; the record count is written below at offset 6.
            packet[RevisionOffset] = 0xFF;
            Array.Copy(BitConverter.GetBytes(token), 0, packet, TokenOffset, 4);
            packet[AckStatusOffset] = status;
            packet[AckReasonOffset] = reason;
            packet[CarryCountOffset] = (byte)count;
            for (int i = 0; i < count; i++)
            {
                // Ack records start at offset 14, just after the reason byte.
                int o = AckSize + AckRecordSize * i;
                packet[o + RecordQualityOffset] = (byte)records[i].quality;
                packet[o + RecordFlagsOffset] = (byte)(records[i].flags & FlagMask);
                packet[o + RecordPadOffset] = (byte)(records[i].pad & 1);
            }
            return packet;
        }

        public static bool ValidateCarryAck(byte[] data)
        {
            return ValidateCarryAckSlice(new PacketSlice(data));
        }
        internal static bool ValidateCarryAckSlice(PacketSlice data)
        {
            uint token;
            byte status, reason;
            List<Record> records;
            return ReadAckSlice(data, false, out token, out status, out reason, out records);
        }

        public static bool ReadAck(byte[] data, out uint token, out byte status, out byte reason, out List<Record> records)
        {
            return ReadAckSlice(new PacketSlice(data), true, out token, out status, out reason, out records);
        }

        private static bool ReadAckSlice(PacketSlice data, bool decode, out uint token, out byte status, out byte reason, out List<Record> records)
        {
            token = 0;
            status = 0;
            reason = 0;
            records = null;
            if (data.Length < AckSize) return false;
            if (data[RevisionOffset] != 0xFF) return false;
            token = data.ReadUInt32(TokenOffset);
            if (token == 0) return false;
            status = data[AckStatusOffset];
            // Status must be 1..3; the reason byte is taken as it is.
            if (status < AckRegistered || status > AckRejected) return false;
            reason = data[AckReasonOffset];
            int count = data[CarryCountOffset];
            if (count > CarryMaxCount || data.Length != AckSize + AckRecordSize * count) return false;
            if (status == AckRegistered && count == 0) return false; // registered carries its quality
            // Rejected acks must carry no records, while duplicate acks may carry 0 to 4.
            if (status == AckRejected && count != 0) return false;
            var decoded = decode ? new List<Record>(count) : null;
            for (int i = 0; i < count; i++)
            {
                int o = AckSize + AckRecordSize * i;
                Record record = new Record();
                record.quality = (sbyte)data[o + RecordQualityOffset];
                // An unknown quality rejects the whole ack, while flags and pad are only masked.
                if (!IsKnownQuality(record.quality)) return false;
                record.flags = (byte)(data[o + RecordFlagsOffset] & FlagMask);
                record.pad = (byte)(data[o + RecordPadOffset] & 1);
                if (decode) decoded.Add(record);
            }
            records = decoded;
            return true;
        }

        /// <summary>
        /// One 13+18c referenced-chest removal: byte owner slot, byte count, byte pad (0xFF), u32
        /// token, then 18-byte records (u16 ordinal, f32 x, f32 y, byte quality, byte flags, byte
        /// pad, byte reserved, i32 floor).
        /// </summary>
        public static byte[] BuildRemove(uint token, List<RemoveRecord> entries, byte ownerSlot = 0)
        {
            // Returns null for zero or more than four entries. Entries are written unchecked, and
            // the parser later rejects an ordinal of 4 or more, a negative floor, an unknown
            // quality or a coordinate that is not a cell.
            if (entries == null || entries.Count < 1 || entries.Count > RemoveMaxCount) return null;
            byte[] packet = new byte[RemoveHeaderSize + RemoveRecordSize * entries.Count];
            Array.Copy(BitConverter.GetBytes(1296520261u), packet, 4);
            packet[4] = MsgChestCarryRemove;
            packet[SlotOffset] = ownerSlot;
            packet[RemoveCountOffset] = (byte)entries.Count;
            // Offset 7 carries the same 0xFF marker that the carry and ack packets use.
            packet[7] = 0xFF;
            Array.Copy(BitConverter.GetBytes(token), 0, packet, TokenOffset, 4);
            for (int i = 0; i < entries.Count; i++)
            {
                RemoveRecord entry = entries[i];
                int o = RemoveRecordOffset + RemoveRecordSize * i;
                Array.Copy(BitConverter.GetBytes(entry.ordinal), 0, packet, o + RemoveRecordOrdinalOffset, 2);
                Array.Copy(BitConverter.GetBytes(entry.x), 0, packet, o + RemoveRecordXYOffset, 4);
                Array.Copy(BitConverter.GetBytes(entry.y), 0, packet, o + RemoveRecordXYOffset + 4, 4);
                packet[o + RemoveRecordQualityOffset] = (byte)entry.quality;
                packet[o + RemoveRecordFlagsOffset] = (byte)(entry.flags & FlagMask);
                packet[o + RemoveRecordPadOffset] = (byte)(entry.pad & 1);
                // The reserved byte is written as zero but not checked on read.
                packet[o + RemoveRecordReservedOffset] = 0;
                Array.Copy(BitConverter.GetBytes(entry.floor), 0, packet, o + RemoveRecordFloorOffset, 4);
            }
            return packet;
        }

        public static bool ValidateCarryRemove(byte[] data)
        {
            return ValidateCarryRemoveSlice(new PacketSlice(data));
        }
        internal static bool ValidateCarryRemoveSlice(PacketSlice data)
        {
            uint token;
            List<RemoveRecord> records;
            return ReadRemoveSlice(data, false, out token, out records);
        }

        public static bool ReadRemove(byte[] data, out uint token, out List<RemoveRecord> entries)
        {
            return ReadRemoveSlice(new PacketSlice(data), true, out token, out entries);
        }

        private static bool ReadRemoveSlice(PacketSlice data, bool decode, out uint token, out List<RemoveRecord> entries)
        {
            token = 0;
            entries = null;
            if (data.Length < RemoveHeaderSize) return false;
            if (data[7] != 0xFF) return false;
            // The owner slot must be 0..3, the same range as the carry packet's slot.
            if (data[SlotOffset] > MaxSlots) return false;
            byte count = data[RemoveCountOffset];
            if (count < 1 || count > RemoveMaxCount) return false;
            if (data.Length != RemoveHeaderSize + RemoveRecordSize * count) return false;
            token = data.ReadUInt32(TokenOffset);
            if (token == 0) return false;
            var decoded = decode ? new List<RemoveRecord>(count) : null;
            for (int i = 0; i < count; i++)
            {
                int o = RemoveRecordOffset + RemoveRecordSize * i;
                RemoveRecord entry = new RemoveRecord();
                entry.ordinal = data.ReadUInt16(o + RemoveRecordOrdinalOffset);
                entry.x = data.ReadSingle(o + RemoveRecordXYOffset);
                entry.y = data.ReadSingle(o + RemoveRecordXYOffset + 4);
                entry.quality = (sbyte)data[o + RemoveRecordQualityOffset];
                entry.flags = (byte)(data[o + RemoveRecordFlagsOffset] & FlagMask);
                entry.pad = (byte)(data[o + RemoveRecordPadOffset] & 1);
                entry.floor = data.ReadInt32(o + RemoveRecordFloorOffset);
                // The ordinal is bounded by CarryMaxCount, so only 0..3 pass.
                if (entry.ordinal >= CarryMaxCount) return false;
                if (entry.floor < 0) return false;
                if (!IsKnownQuality(entry.quality)) return false; // excludes -50/-100
                // Removal coordinates must be whole cells, unlike the coordinates of sourced carry
                // records.
                if (!IsCell(entry.x) || !IsCell(entry.y)) return false;
                if (decode) decoded.Add(entry);
            }
            entries = decoded;
            return true;
        }

        /// <summary>Single-line summary of a removal packet.</summary>
        public static string DescribeRemove(byte[] packet)
        {
            uint token;
            List<RemoveRecord> entries;
            // Returns "invalid" for any packet ReadRemove refuses; otherwise the result reads like
            // "token=7 count=1 [0:B flags=5 pad=0 cell=3,-2]".
            if (!ReadRemove(packet, out token, out entries)) return "invalid";
            string text = "token=" + token + " count=" + entries.Count;
            for (int i = 0; i < entries.Count; i++)
            {
                RemoveRecord e = entries[i];
                // The int casts lose nothing because IsCell already required whole numbers, and
                // QualityName cannot return null here because only codes 0..5 were accepted.
                text += " [" + e.ordinal + ":" + QualityName(e.quality) + " flags=" + e.flags +
                    " pad=" + e.pad + " cell=" + (int)e.x + "," + (int)e.y + "]";
            }
            return text;
        }
    }
}
