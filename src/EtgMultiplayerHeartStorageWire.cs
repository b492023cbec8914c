/*
 * Builds, validates and reads the byte packets for a shared heart storage of four slots, each
 * holding 0 to 255 half-heart units. Every packet starts with the four-byte WireMagic, a message
 * id at byte 4 and a revision byte at byte 7. The Build methods write these fixed layouts, and the
 * Is...Shape checks reject any packet whose length, id, revision, flags, slot, kind or transaction
 * does not fit its layout. Each Read method runs its shape check first, so it only indexes bytes
 * that exist. HeartKindFor and UnitsFor turn a pickup's heal amount into a deposit kind and then
 * into units, and the Clamp helpers keep slot values inside 0..255.
 */
using System;

namespace EtgMultiplayer
{
    /// <summary>
    /// Wire format for the shared heart storage: slot tables, deposits and withdrawals of half-heart units.
    /// Storage layout (byte offset): magic(0-3) msg@4 flags@5 count@6 revision@7 tableRev(u32@8) records@12,
    /// single-slot packets carry a txn(u32@14).
    /// </summary>
    public static class EtgMultiplayerHeartStorageWire
    {
        /// <summary>
        /// Message ids sit at byte 4 of every packet, and IsCompleteRange dispatches on them to
        /// choose which shape check applies.
        /// </summary>
        public const byte MsgStorage = 152;  // slot table (full or single slot)
        public const byte MsgDeposit = 153;  // positive pickup delta into slot
        public const byte MsgWithdraw = 154; // one half-heart out of a slot

        /// <summary>
        /// Slot numbers run from 0 to 3. Validators reject any slot byte of 4 or more, and the
        /// duplicate checks use one bit per slot in a small int mask.
        /// </summary>
        public const int MaxSlots = 4;
        /// <summary>
        /// This is the per-slot cap that ClampAdd and ClampSlot enforce, and it is also the largest
        /// value a one-byte unit field can hold.
        /// </summary>
        public const int MaxHalfHearts = 255; // 127 whole hearts + 1 half

        // ---- storage table ----
        public const int StorageHeader = 12; // magic4+msg1+flags1+count1+rev1+tableRev4
        public const int StorageFlagsOffset = 5;
        public const int StorageCountOffset = 6;
        public const int StorageRevisionOffset = 8;
        public const int StorageRecordsOffset = 12;
        /// <summary>
        /// Each record is the slot number followed by that slot's unit count, both one byte.
        /// </summary>
        public const int StorageRecordSize = 2;             // slot1+units1
        public const byte StorageFlagFull = 1;              // flags bit0: full four-slot table
        public const int StorageFullCount = 4;
        /// <summary>
        /// A full table is the 12-byte header plus four 2-byte records: 12 + 4 * 2 = 20.
        /// </summary>
        public const int StorageFullSize = 20;
        /// <summary>
        /// A single-slot packet puts a 4-byte transaction right after its one record, which
        /// occupies bytes 12-13. The transaction spans bytes 14-17, giving 18 bytes in total.
        /// </summary>
        public const int StorageTxnOffset = 14;
        public const int StorageSingleSize = 18;

        // ---- slot deposit: 153 = magic4 msg1 slot1 gap1 rev1 kind1 txn4 netId4 = 17.
        // kind 1 = half-heart pickup, 2 = whole-heart pickup.
        public const int DepositSize = 17;
        public const int DepositKindOffset = 8;
        public const int DepositTxnOffset = 9;
        public const int DepositNetIdOffset = 13;
        public const byte DepositHalfHeart = 1;
        public const byte DepositWholeHeart = 2;

        // ---- slot withdraw: 154 = magic4 msg1 slot1 gap1 rev1 txn4 = 12. Always half a unit (1).
        public const int WithdrawSize = 12;
        public const int WithdrawTxnOffset = 8;

        public const uint WireMagic = 1296520261u;

        /// <summary>
        /// A count of 1 gives 18 because it includes the transaction. Other counts give the header
        /// plus 2 per record, so a count of 4 gives 20. Counts 2 and 3 give 16 and 18, but
        /// IsStorageShapeAt accepts only counts 1 and 4.
        /// </summary>
        public static int StorageSize(int count)
        {
            return count == 1 ? StorageSingleSize : StorageHeader + StorageRecordSize * count;
        }

        // ---------- pickup-derived positive deposit kinds ----------
        public const float WholeHeartHealThreshold = 0.5f; // whole pickup ~1.0, half pickup = 0.5: strict > so they never overlap

        /// <summary>
        /// An amount of 1.0 gives DepositWholeHeart. Amounts of 0.5, 0 or anything negative give
        /// DepositHalfHeart, because only values strictly above the threshold count as whole.
        /// </summary>
        public static byte HeartKindFor(float healAmount)
        {
            return healAmount > WholeHeartHealThreshold ? DepositWholeHeart : DepositHalfHeart;
        }

        /// <summary>
        /// Whole gives 2 units and half gives 1. Any other kind byte gives 0, so an unknown kind
        /// adds nothing when passed on to ClampAdd.
        /// </summary>
        public static int UnitsFor(byte heartKind)
        {
            return heartKind == DepositWholeHeart ? 2 : heartKind == DepositHalfHeart ? 1 : 0;
        }

        // ---------- validation ----------
        public static bool IsStorageShape(byte[] data, byte revision)
        {
            // These public wrappers validate a whole array starting at offset 0, and a null array
            // returns false.
            return data != null && IsStorageShapeAt(data, 0, data.Length, revision);
        }

        public static bool IsDepositShape(byte[] data, byte revision)
        {
            return data != null && IsDepositShapeAt(data, 0, data.Length, revision);
        }

        public static bool IsWithdrawShape(byte[] data, byte revision)
        {
            return data != null && IsWithdrawShapeAt(data, 0, data.Length, revision);
        }

        /// <summary>
        /// Accepts any of the three message kinds, choosing the check by the id byte.
        /// </summary>
        public static bool IsCompletePacket(byte[] data, byte revision)
        {
            return data != null && IsCompleteRange(data, 0, data.Length, revision);
        }

        /// <summary>
        /// The offset lets a packet be checked where it sits inside a larger buffer. Fewer than 5
        /// bytes cannot hold the id at byte 4, and any id other than the three handled here returns
        /// false.
        /// </summary>
        internal static bool IsCompleteRange(byte[] data, int offset, int length, byte revision)
        {
            if (length < 5)
                return false;
            switch (data[offset + 4])
            {
                case MsgStorage: return IsStorageShapeAt(data, offset, length, revision);
                case MsgDeposit: return IsDepositShapeAt(data, offset, length, revision);
                case MsgWithdraw: return IsWithdrawShapeAt(data, offset, length, revision);
                default: return false;
            }
        }

        private static bool IsStorageShapeAt(byte[] data, int offset, int length, byte revision)
        {
            // Only the two real packet sizes are allowed. The later checks tie the size to the
            // count and the flag.
            if (length != StorageFullSize && length != StorageSingleSize)
                return false;
            if (data[offset + 4] != MsgStorage || data[offset + 7] != revision)
                return false;
            byte flags = data[offset + 5];
            // Bit 0 is the only defined flag, so any other set bit rejects the packet.
            if ((flags & ~StorageFlagFull) != 0)
                return false;
            int count = data[offset + 6];
            if (count < 1 || count > MaxSlots)
                return false;
            // A count of 3 passes the length test because StorageSize(3) is also 18. The flag
            // checks below then reject it, so only counts 1 and 4 get through.
            if (length != StorageSize(count))
                return false;
            bool full = (flags & StorageFlagFull) != 0;
            if (full && count != MaxSlots) return false;
            if (!full && count != 1) return false;
            // Each record's slot sets one bit. If slots are listed as 1 and then 1 again, the
            // second pass finds bit 2 already set and returns false. BuildStorageSlot's default
            // transaction of 0 passes, because bytes 14-17 are not inspected.
            int seen = 0;
            for (int i = 0; i < count; ++i)
            {
                int s = data[offset + StorageRecordsOffset + i * StorageRecordSize];
                if (s >= MaxSlots)
                    return false;
                if ((seen & (1 << s)) != 0)
                    return false;
                seen |= 1 << s;
            }
            return true;
        }

        private static bool IsDepositShapeAt(byte[] data, int offset, int length, byte revision)
        {
            if (length != DepositSize)
                return false;
            if (data[offset + 4] != MsgDeposit || data[offset + 7] != revision)
                return false;
            // Byte 6 is the gap byte and must be zero.
            if (data[offset + 5] >= MaxSlots || data[offset + 6] != 0)
                return false;
            byte kind = data[offset + DepositKindOffset];
            if (kind != DepositHalfHeart && kind != DepositWholeHeart)
                return false;
            // A zero transaction is rejected, while the pickup net id at bytes 13-16 may hold any
            // value.
            if (BitConverter.ToUInt32(data, offset + DepositTxnOffset) == 0)
                return false;
            return true;
        }

        private static bool IsWithdrawShapeAt(byte[] data, int offset, int length, byte revision)
        {
            // Follows the same rules as a deposit, minus the kind byte: exact 12-byte length,
            // withdraw id, matching revision, slot under 4, zero gap byte and a nonzero
            // transaction.
            return length == WithdrawSize && data[offset + 4] == MsgWithdraw
                && data[offset + 7] == revision && data[offset + 5] < MaxSlots && data[offset + 6] == 0
                && BitConverter.ToUInt32(data, offset + WithdrawTxnOffset) != 0;
        }

        // ---------- packet builders ----------
        public static byte[] BuildStorage(byte revision, uint tableRevision, int count, int[] slots, int[] values, bool full)
        {
            // The count is pulled into 1..4 so the array length always matches StorageSize. For
            // example, 0 becomes 1 and 9 becomes 4.
            if (count < 1) count = 1;
            if (count > MaxSlots) count = MaxSlots;
            byte[] data = new byte[StorageSize(count)];
            Array.Copy(BitConverter.GetBytes(WireMagic), data, 4);
            data[4] = MsgStorage;
            data[StorageFlagsOffset] = full ? StorageFlagFull : (byte)0;
            data[StorageCountOffset] = (byte)count;
            data[7] = revision;
            Array.Copy(BitConverter.GetBytes(tableRevision), 0, data, 8, 4);
            for (int i = 0; i < count; ++i)
            {
                // A missing slots array makes record i describe slot i. Values are indexed by slot
                // number, not by record position: slots {2} with values {5,6,7,8} writes the
                // record (2, 7).
                int s = slots != null && i < slots.Length ? slots[i] : i;
                int v = values != null && s >= 0 && s < values.Length ? values[s] : 0;
                data[StorageRecordsOffset + i * StorageRecordSize] = (byte)s;
                // ClampSlot keeps the unit byte inside 0..255 before the cast to byte.
                data[StorageRecordsOffset + i * StorageRecordSize + 1] = (byte)ClampSlot(v);
            }
            return data;
        }

        /// <summary>
        /// Always writes a one-record table with the full flag clear, so the result has the 18-byte
        /// single-slot shape including the transaction.
        /// </summary>
        public static byte[] BuildStorageSlot(byte revision, uint tableRevision, int slot, int halfHearts, uint txn = 0)
        {
            byte[] packet = new byte[StorageSingleSize];
            Array.Copy(BitConverter.GetBytes(WireMagic), packet, 4);
            packet[4] = MsgStorage;
            packet[StorageFlagsOffset] = 0;
            packet[StorageCountOffset] = 1;
            packet[7] = revision;
            Array.Copy(BitConverter.GetBytes(tableRevision), 0, packet, 8, 4);
            packet[StorageRecordsOffset] = (byte)slot;
            packet[StorageRecordsOffset + 1] = (byte)ClampSlot(halfHearts);
            Array.Copy(BitConverter.GetBytes(txn), 0, packet, StorageTxnOffset, 4);
            return packet;
        }

        /// <summary>
        /// Writes its arguments as given without checking them. Receivers rely on IsDepositShape to
        /// reject bad slots, kinds or a zero transaction.
        /// </summary>
        public static byte[] BuildDeposit(byte revision, byte slot, byte heartKind, uint txn, uint pickupNetId)
        {
            byte[] p = new byte[DepositSize];
            Array.Copy(BitConverter.GetBytes(WireMagic), p, 4);
            p[4] = MsgDeposit;
            p[5] = slot;
            p[6] = 0;
            p[7] = revision;
            p[DepositKindOffset] = heartKind;
            Array.Copy(BitConverter.GetBytes(txn), 0, p, DepositTxnOffset, 4);
            Array.Copy(BitConverter.GetBytes(pickupNetId), 0, p, DepositNetIdOffset, 4);
            return p;
        }

        /// <summary>
        /// Carries no amount field, because every withdrawal removes exactly one half-heart unit.
        /// </summary>
        public static byte[] BuildWithdraw(byte revision, byte slot, uint txn)
        {
            byte[] p = new byte[WithdrawSize];
            Array.Copy(BitConverter.GetBytes(WireMagic), p, 4);
            p[4] = MsgWithdraw;
            p[5] = slot;
            p[6] = 0;
            p[7] = revision;
            Array.Copy(BitConverter.GetBytes(txn), 0, p, 8, 4);
            return p;
        }

        // ---------- readers ----------
        public static bool ReadStorage(byte[] data, byte revision, int[] slots, out uint tableRevision, out bool full)
        {
            // The out values are reset before validation, so a rejected packet yields 0 and false.
            // The slots array needs room for all four indices. Only the slots named in the records
            // are overwritten, so a single-slot packet changes one entry and leaves the other
            // three as they were.
            tableRevision = 0;
            full = false;
            if (!IsStorageShape(data, revision) || slots == null || slots.Length < MaxSlots)
                return false;
            tableRevision = BitConverter.ToUInt32(data, 8);
            full = (data[StorageFlagsOffset] & StorageFlagFull) != 0;
            int count = data[StorageCountOffset];
            for (int i = 0; i < count; ++i)
            {
                int s = data[StorageRecordsOffset + i * StorageRecordSize];
                slots[s] = data[StorageRecordsOffset + i * StorageRecordSize + 1];
            }
            return true;
        }

        public static bool ReadDeposit(byte[] data, byte revision, out byte slot, out byte heartKind, out uint txn, out uint pickupNetId)
        {
            // Outputs are zeroed first, so callers see 0 for every field when the packet is
            // rejected.
            slot = 0;
            heartKind = 0;
            txn = 0;
            pickupNetId = 0;
            if (!IsDepositShape(data, revision))
                return false;
            slot = data[5];
            heartKind = data[DepositKindOffset];
            txn = BitConverter.ToUInt32(data, DepositTxnOffset);
            pickupNetId = BitConverter.ToUInt32(data, DepositNetIdOffset);
            return true;
        }

        public static bool ReadWithdraw(byte[] data, byte revision, out byte slot, out uint txn)
        {
            // Outputs are zeroed first, and the slot and transaction are filled only after the
            // shape check passes.
            slot = 0;
            txn = 0;
            if (!IsWithdrawShape(data, revision))
                return false;
            slot = data[5];
            txn = BitConverter.ToUInt32(data, 8);
            return true;
        }

        // ---------- integer semantics ----------
        public static int ClampAdd(int current, int delta)
        {
            // A negative current value counts as 0, and a zero or negative delta adds nothing. For
            // example, 250 + 10 caps at 255, and 3 with a delta of -2 stays 3.
            if (current < 0)
                current = 0;
            long sum = (long)(current + (delta > 0 ? delta : 0));
            return sum > MaxHalfHearts ? MaxHalfHearts : (int)sum;
        }

        public static int ClampRemove(int current)
        {
            // Removes one unit per call, matching a withdrawal. A value of 0 or less becomes 0
            // rather than going negative.
            return current <= 0 ? 0 : current - 1;
        }

        public static int ClampSlot(int value)
        {
            // For example, -4 becomes 0, 300 becomes 255, and 17 stays 17.
            if (value < 0) return 0;
            return value > MaxHalfHearts ? MaxHalfHearts : value;
        }

        public static bool SlotsDistinct(int[] slots)
        {
            // A null array returns false and an empty array returns true. Any entry outside 0..3
            // returns false before the bitmask is used.
            if (slots == null) return false;
            int seen = 0;
            for (int i = 0; i < slots.Length; ++i)
            {
                if (slots[i] < 0 || slots[i] >= MaxSlots) return false;
                if ((seen & (1 << slots[i])) != 0) return false;
                seen |= 1 << slots[i];
            }
            return true;
        }

        public static string Describe(int[] slots, uint revision)
        {
            var b = new System.Text.StringBuilder();
            b.Append("h=[");
            // Always prints four positions, showing "-" where the array is null or too short. For
            // example, {2,0,4,1} with revision 7 gives "h=[2,0,4,1]:rev7".
            for (int i = 0; i < MaxSlots; ++i)
            {
                if (i > 0) b.Append(',');
                b.Append(slots != null && i < slots.Length ? slots[i].ToString() : "-");
            }
            b.Append("]:rev").Append(revision);
            return b.ToString();
        }
    }
}
