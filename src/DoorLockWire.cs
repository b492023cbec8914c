/*
 * Builds and parses the 32-byte door-lock request and state datagrams, and adds a deterministic
 * door id hash and a wrapping revision compare. Both frames put 0xFF at byte 7, the transaction at
 * 8, the door id at 12 and x/y floats at 16 and 20. They differ at byte 5 and from byte 24 on,
 * hence the per-frame offset constants. Each Validate method is a Read call with its outputs
 * discarded, so the rules live only in ReadRequestRange and ReadStateRange. Values go through
 * BitConverter, so byte order follows the machine.
 */
using System;
using UnityEngine;

namespace EtgMultiplayer
{
    // Door-lock wire format and pure validators. No Unity runtime dependencies.
    internal static class DoorLockWire
    {
        // ---- wire framing
        public const byte MsgDoorLockRequest = 160;
        public const byte MsgDoorLockState = 161;
        public const int RequestSize = 32;
        public const int StateSize = 32;
        public const byte StateFlagRefund = 1;
        /// <summary>
        /// Byte 5 carries the slot in a request but the door class in a state frame.
        /// </summary>
        public const int SlotOffset = 5;
        public const int RequestDoorClassOffset = 6; // request only
        public const int StateDoorClassOffset = 5;   // state only
        public const int StateOffset = 6;
        public const int RevisionOffset = 7;
        public const int TxnOffset = 8;
        public const int DoorIdOffset = 12;
        public const int XYOffset = 16;
        public const int RequestLockModeOffset = 24;   // request only
        public const int WantOffset = 25;              // request only
        public const int StateUnlockedByOffset = 24;   // state only
        public const int StateLockModeOffset = 25;     // state only
        public const int StateDoorRevisionOffset = 26; // state only
        public const int StateFlagsOffset = 27;        // state only

        // ---- door classes
        public const byte ClassDoorController = 0;
        public const byte ClassInteractableLock = 1;

        // ---- lock states
        public const byte StateLocked = 0, StateUnlocked = 1, StateBusted = 2;
        /// <summary>
        /// Equal to StateSlotMarker, which is the constant ReadStateRange actually compares
        /// unlockedBy against and the value Describe prints as a dash.
        /// </summary>
        public const byte NoUnlocker = 255;
        public const byte StateSlotMarker = 255; // the revision byte of request and state frames is always 0xFF
        /// <summary>
        /// Slots 0 through 3 are accepted, since the check is slot &gt; MaxSlots, and unlockedBy
        /// allows the same range.
        /// </summary>
        public const int MaxSlots = 3;
        /// <summary>
        /// The want byte at offset 25 must be at most WantBusted. BuildRequest never sets it, so
        /// built requests carry WantKey.
        /// </summary>
        public const byte WantKey = 0, WantUnlocked = 1;
        public const byte WantBusted = 2;

        // ---- lockMode
        public const byte LockModeNormal = 0;
        public const byte LockModeResourcefulRat = 1;
        /// <summary>
        /// Value 2 is not a synced mode, so IsSyncedLockMode rejects it for interactable locks.
        /// </summary>
        public const byte LockModeRatReward = 3;

        /// <summary>
        /// Applied only to ClassInteractableLock frames, so door-controller frames pass with any
        /// lock mode.
        /// </summary>
        public static bool IsSyncedLockMode(byte lockMode)
        {
            return lockMode == LockModeNormal || lockMode == LockModeResourcefulRat || lockMode == LockModeRatReward;
        }

        public static bool IsRatLockMode(byte lockMode)
        {
            return lockMode == LockModeResourcefulRat || lockMode == LockModeRatReward;
        }

        // ---- wrapping revision comparison (8-bit signed distance: true when incoming is newer)
        public static bool IsNewerRevision(byte incoming, byte current)
        {
            // Example: incoming 2 and current 250 give (sbyte)8, which is newer. Incoming 250 and
            // current 2 give -8, which is older. Equal values are not newer, and a gap of exactly
            // 128 reads as -128, so it is not newer in either direction.
            return (sbyte)(incoming - current) > 0;
        }


        /// <summary>
        /// Uses the 32-bit FNV-1a offset basis and prime, but XORs in each whole 32-bit value
        /// rather than single bytes. The constant 209 is mixed in first, so changing it changes
        /// every id. Masking to 31 bits and mapping 0 to 1 yields a positive id that passes the
        /// doorId &gt; 0 check in both parsers.
        /// </summary>
        public static int ComputeDoorId(byte doorClass, byte lockMode, int roomBaseX, int roomBaseY, int doubledX, int doubledY)
        {
            uint hash = 2166136261u;
            hash = (hash ^ 209u) * 16777619u;
            hash = (hash ^ doorClass) * 16777619u;        // door class
            hash = (hash ^ lockMode) * 16777619u;         // auto-lock mode
            hash = (hash ^ (uint)roomBaseX) * 16777619u;  // room X
            hash = (hash ^ (uint)roomBaseY) * 16777619u;  // room Y
            hash = (hash ^ (uint)doubledX) * 16777619u;   // mainDoorX * 2
            hash = (hash ^ (uint)doubledY) * 16777619u;   // mainDoorY * 2
            int key = (int)(hash & 0x7FFFFFFFu);
            if (key == 0)
                key = 1;
            return key;
        }

        // ---- request framing

        public static byte[] BuildRequest(uint txn, byte slot, byte doorClass, int doorId, float x, float y, byte lockMode)
        {
            byte[] d = new byte[RequestSize];
            // Neither parser in this file examines bytes 0-4, so they accept a 32-byte buffer with
            // any tag or message id.
            Array.Copy(BitConverter.GetBytes(0x4D475445u), d, 4);
            d[4] = MsgDoorLockRequest;
            d[5] = slot;
            d[6] = doorClass;
            // The parser rejects a request whose byte 7 is anything other than 0xFF.
            d[7] = StateSlotMarker; // request revision is always 0xFF (no revision value in requests)
            Array.Copy(BitConverter.GetBytes(txn), 0, d, TxnOffset, 4);
            Array.Copy(BitConverter.GetBytes(doorId), 0, d, DoorIdOffset, 4);
            Array.Copy(BitConverter.GetBytes(x), 0, d, XYOffset, 4);
            Array.Copy(BitConverter.GetBytes(y), 0, d, XYOffset + 4, 4);
            // Bytes 25 to 31 are left zero from the allocation.
            d[RequestLockModeOffset] = lockMode;
            return d;
        }

        /// <summary>
        /// A null buffer becomes length 0, which fails the exact-size check before any byte is
        /// read.
        /// </summary>
        public static bool ValidateRequest(byte[] data) { return ValidateRequestRange(data, 0, data == null ? 0 : data.Length); }
        /// <summary>
        /// Checks a frame in place inside a larger buffer. The caller must ensure packetOffset + 32
        /// lies within data, since only packetLength is compared.
        /// </summary>
        internal static bool ValidateRequestRange(byte[] data, int packetOffset, int packetLength)
        {
            uint txn; byte slot, doorClass, lockMode; int doorId; float x, y;
            return ReadRequestRange(data, packetOffset, packetLength, out txn, out slot, out doorClass, out doorId, out x, out y, out lockMode);
        }

        public static bool ReadRequest(byte[] data, out uint txn, out byte slot, out byte doorClass,
            out int doorId, out float x, out float y, out byte lockMode)
        { return ReadRequestRange(data, 0, data == null ? 0 : data.Length, out txn, out slot, out doorClass, out doorId, out x, out y, out lockMode); }
        /// <summary>
        /// Outputs are zeroed first, but fields read before a failing check keep what was read, for
        /// example a slot of 7.
        /// </summary>
        private static bool ReadRequestRange(byte[] data, int packetOffset, int packetLength, out uint txn, out byte slot, out byte doorClass,
            out int doorId, out float x, out float y, out byte lockMode)
        {
            txn = 0; slot = 0; doorClass = 0; doorId = 0; x = 0; y = 0; lockMode = 0;
            if (data == null || packetLength != RequestSize) return false;
            if (data[packetOffset + RevisionOffset] != StateSlotMarker) return false; // request revision is fixed 0xFF
            slot = data[packetOffset + SlotOffset]; if (slot > MaxSlots) return false;
            doorClass = data[packetOffset + RequestDoorClassOffset]; if (doorClass != ClassDoorController && doorClass != ClassInteractableLock) return false;
            txn = BitConverter.ToUInt32(data, packetOffset + TxnOffset);
            if (txn == 0) return false;
            doorId = BitConverter.ToInt32(data, packetOffset + DoorIdOffset);
            // ComputeDoorId never yields a nonpositive id.
            if (doorId <= 0) return false;
            x = BitConverter.ToSingle(data, packetOffset + XYOffset);
            y = BitConverter.ToSingle(data, packetOffset + XYOffset + 4);
            if (!IsFinite(x) || !IsFinite(y)) return false;
            lockMode = data[packetOffset + RequestLockModeOffset];
            if (doorClass == ClassInteractableLock && !IsSyncedLockMode(lockMode)) return false;
            // The want byte is range-checked but not returned.
            if (data[packetOffset + WantOffset] > WantBusted) return false;
            return true;
        }

        // ---- state framing

        public static byte[] BuildState(byte doorClass, byte state, int doorId, uint txn, float x, float y,
            byte unlockedBy, byte lockMode, byte doorRevision)
        { return BuildState(doorClass, state, doorId, txn, x, y, unlockedBy, lockMode, doorRevision, 0); }

        /// <summary>
        /// The overload without flags delegates here with 0. Nothing is validated, so passing
        /// Locked with an unlockedBy other than 255, or doorRevision 0, builds a frame
        /// ReadStateRange rejects.
        /// </summary>
        public static byte[] BuildState(byte doorClass, byte state, int doorId, uint txn, float x, float y,
            byte unlockedBy, byte lockMode, byte doorRevision, byte flags)
        {
            byte[] d = new byte[StateSize];
            Array.Copy(BitConverter.GetBytes(0x4D475445u), d, 4);
            d[4] = MsgDoorLockState;
            d[StateDoorClassOffset] = doorClass;
            d[StateOffset] = state;
            d[RevisionOffset] = StateSlotMarker; // state frames keep 0xFF here
            // These literal offsets equal DoorIdOffset, TxnOffset and XYOffset. Changing those
            // constants moves neither these writes nor the matching reads in ReadStateRange.
            Array.Copy(BitConverter.GetBytes(doorId), 0, d, 12, 4);
            Array.Copy(BitConverter.GetBytes(txn), 0, d, 8, 4);
            Array.Copy(BitConverter.GetBytes(x), 0, d, 16, 4);
            Array.Copy(BitConverter.GetBytes(y), 0, d, 20, 4);
            d[StateUnlockedByOffset] = unlockedBy;
            d[StateLockModeOffset] = lockMode;
            d[StateDoorRevisionOffset] = doorRevision;
            d[StateFlagsOffset] = flags;
            return d;
        }

        public static bool ValidateState(byte[] data) { return ValidateStateRange(data, 0, data == null ? 0 : data.Length); }
        internal static bool ValidateStateRange(byte[] data, int packetOffset, int packetLength)
        {
            byte dc, st, ub, lockMode, doorRevision, flags; int doorId; uint txn; float x, y;
            return ReadStateRange(data, packetOffset, packetLength, out dc, out st, out doorId, out txn, out x, out y, out ub, out lockMode, out doorRevision, out flags);
        }

        /// <summary>
        /// Parses the same way as the full overload and drops the flags byte.
        /// </summary>
        public static bool ReadState(byte[] data, out byte doorClass, out byte state, out int doorId,
            out uint txn, out float x, out float y, out byte unlockedBy, out byte lockMode, out byte doorRevision)
        { byte flag; return ReadState(data, out doorClass, out state, out doorId, out txn, out x, out y, out unlockedBy, out lockMode, out doorRevision, out flag); }
        public static bool ReadState(byte[] data, out byte doorClass, out byte state, out int doorId,
            out uint txn, out float x, out float y, out byte unlockedBy, out byte lockMode, out byte doorRevision, out byte flags)
        { return ReadStateRange(data, 0, data == null ? 0 : data.Length, out doorClass, out state, out doorId, out txn, out x, out y, out unlockedBy, out lockMode, out doorRevision, out flags); }
        private static bool ReadStateRange(byte[] data, int packetOffset, int packetLength, out byte doorClass, out byte state, out int doorId,
            out uint txn, out float x, out float y, out byte unlockedBy, out byte lockMode, out byte doorRevision, out byte flags)
        {
            doorClass = 0; state = 0; doorId = 0; txn = 0; x = 0; y = 0;
            // unlockedBy starts at 255 rather than 0, so an early failure does not read as slot 0.
            unlockedBy = StateSlotMarker; lockMode = 0; doorRevision = 0; flags = 0;
            if (data == null || packetLength != StateSize) return false;
            if (data[packetOffset + RevisionOffset] != StateSlotMarker) return false; // state revision is fixed 0xFF
            doorClass = data[packetOffset + StateDoorClassOffset];
            if (doorClass != ClassDoorController && doorClass != ClassInteractableLock) return false;
            state = data[packetOffset + StateOffset];
            if (state > StateBusted) return false;
            doorId = BitConverter.ToInt32(data, packetOffset + 12);
            if (doorId <= 0) return false;
            txn = BitConverter.ToUInt32(data, packetOffset + 8);
            x = BitConverter.ToSingle(data, packetOffset + 16);
            y = BitConverter.ToSingle(data, packetOffset + 20);
            if (!IsFinite(x) || !IsFinite(y)) return false;
            unlockedBy = data[packetOffset + StateUnlockedByOffset];
            // Only an unlocked door may name slot 0 to 3 or carry 255, and locked or busted states
            // must carry 255. Example: state 1 with unlockedBy 2 passes, while state 0 with
            // unlockedBy 2 fails.
            if (state == StateUnlocked)
            {
                if (unlockedBy > 3 && unlockedBy != StateSlotMarker) return false;
            }
            else if (unlockedBy != StateSlotMarker)
            {
                return false;
            }
            lockMode = data[packetOffset + StateLockModeOffset];
            if (doorClass == ClassInteractableLock && !IsSyncedLockMode(lockMode)) return false;
            doorRevision = data[packetOffset + StateDoorRevisionOffset];
            // A sender's door revision counter has to avoid 0 for its frames to parse, including
            // after it wraps past 255.
            if (doorRevision == 0) return false; // revision byte is never 0
            // No flag bits are rejected. StateFlagRefund is the only bit this file names.
            flags = data[packetOffset + StateFlagsOffset];
            return true;
        }

        public static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        /// <summary>
        /// The locked field prints 1 only for StateLocked, so a busted door prints 0. unlockedBy
        /// 255 prints as a dash, and a null or empty extra adds nothing.
        /// </summary>
        public static string Describe(int doorId, byte state, byte unlockedBy, int ends, byte doorClass, byte lockMode, string extra)
        {
            string us = unlockedBy == 255 ? "-" : unlockedBy.ToString();
            string d = "DOOR: key=" + doorId + " locked=" + (state == StateLocked ? 1 : 0) + " unlockedBy=" + us +
                   " ends=" + ends + " state=" + state + " class=" + doorClass + " lockMode=" + lockMode;
            if (!string.IsNullOrEmpty(extra)) d += " " + extra;
            return d;
        }
    }
}
