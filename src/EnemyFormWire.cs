/*
 * Encodes and decodes a batched packet of per-enemy form records, each naming an adapter (an enemy
 * kind), a state byte, flag bits and a sequence. BuildBatch writes an 8-byte header (a fixed
 * 32-bit value, the message id, record count, revision and a zero byte) followed by 8-byte
 * records. ValidRange checks a whole packet and every record, while TryRead pulls out one record
 * with only bounds and record checks. ValidRecord is the shared record rule on both the write and
 * read side. StateName, AdapterName and StateKnown turn adapter and state bytes into labels or
 * range checks.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    public static class EnemyFormWire
    {
        public const byte Message = 212;
        /// <summary>
        /// Record layout: bytes 0-1 id, 2 adapter, 3 state, 4 flags, 5 seq, 6 shadowAlpha, 7 always
        /// zero. At the 144-record limit a packet is 8 + 8 × 144 = 1160 bytes, and the count still
        /// fits the single header byte.
        /// </summary>
        public const int HeaderSize = 8, RecordSize = 8;
        public const int MaxRecords = 144;
        public const byte FlagTransitioning = 1, FlagHidden = 2, FlagNoCollision = 4, FlagMask = 7;
        /// <summary>
        /// Bits 8, 16 and 32 mean different things per adapter: Shelleton, WizardSpin and Displacer
        /// each reuse them, and ValidRecord allows them only for the matching adapter.
        /// </summary>
        public const byte FlagShelletonHitboxes = 8, FlagShelletonBody = 16, FlagShelletonSkull = 32;
        public const byte FlagWizardCharmed = 8;
        public const byte FlagDisplacerOutline = 8, FlagDisplacerOverrideMaterial = 16,
            FlagDisplacerImage = 32;
        private const byte DisplacerFlagMask = FlagDisplacerOutline |
            FlagDisplacerOverrideMaterial | FlagDisplacerImage;
        public const byte AdapterNone = 0, AdapterBloodbulon = 1, AdapterTBulon = 2, AdapterShelleton = 3, AdapterGripMaster = 4, AdapterTransform = 5, AdapterKeybullet = 6, AdapterDisplacer = 7, AdapterWizardSpin = 8, AdapterMask = 15;

        public struct Record {
            public ushort id;
            public byte adapter, state, flags, seq, shadowAlpha;
        }

        public static bool AdapterKnown(byte adapter) {
            return adapter == AdapterBloodbulon || adapter == AdapterTBulon || adapter == AdapterShelleton || adapter == AdapterGripMaster || adapter == AdapterTransform || adapter == AdapterKeybullet || adapter == AdapterDisplacer || adapter == AdapterWizardSpin;
        }

        public static byte[] Build(byte revision, Record[] records, int start, int count) {
            return BuildBatch(revision, records, start, count);
        }

        internal static byte[] BuildBatch(byte revision, IList<Record> records, int start, int count) {
            if (records == null) return null;
            if (count <= 0 || count > MaxRecords) return null;
            // Written as start > Count - count rather than start + count > Count; with 10 records
            // and count 4, start may be 0 through 6.
            if (start < 0 || start > records.Count - count) return null;
            // Header byte 7 and each record's byte 7 are left at the new array's zero, which
            // ValidRange and TryRead require.
            var data = new byte[HeaderSize + RecordSize * count]; ProjectileWire.WriteUInt32(data, 0, 1296520261u);
            data[4] = Message; data[5] = (byte)count; data[6] = revision;
            for (int index = 0; index < count; index++) {
                Record r = records[start + index];
                // One bad record makes the whole batch return null rather than a shorter packet.
                if (!ValidRecord(r.adapter, r.flags, r.seq, r.shadowAlpha)) return null;
                int o = HeaderSize + index * RecordSize;
                ProjectileWire.WriteUInt16(data, o, r.id); data[o + 2] = r.adapter; data[o + 3] = r.state; data[o + 4] = r.flags;
                data[o + 5] = r.seq; data[o + 6] = r.shadowAlpha;
            }
            return data;
        }

        public static bool TryRead(byte[] data, int index, out Record record) {
            record = new Record();
            if (data == null || index < 0) return false;
            if (data.Length < HeaderSize + RecordSize) return false;
            // The fixed value, message id and revision are not checked here; they are checked by
            // Valid and ValidRange. The index must be below the header count in byte 5.
            if (index >= data.Length || index >= data[5]) return false;
            int o = HeaderSize + index * RecordSize;
            if (o + RecordSize > data.Length) return false;
            record = new Record {
                id = BitConverter.ToUInt16(data, o), adapter = data[o + 2], state = data[o + 3],
                flags = data[o + 4], seq = data[o + 5], shadowAlpha = data[o + 6]
            };
            // Applies the same record rule as ValidRange, including the zero trailing byte.
            return data[o + 7] == 0 && ValidRecord(record.adapter, record.flags, record.seq,
                record.shadowAlpha);
        }

        public static bool Valid(byte[] data, byte revision) { return ValidRange(data, 0, data == null ? 0 : data.Length, revision); }
        internal static bool ValidRange(byte[] data, int packetOffset, int packetLength, byte revision) {
            if (data == null || packetLength < HeaderSize) return false;
            if (BitConverter.ToUInt32(data, packetOffset) != 1296520261u ||
                data[packetOffset + 4] != Message || data[packetOffset + 7] != 0) return false;
            int count = data[packetOffset + 5];
            // Length must match the count exactly: a 3-record packet is 8 + 8 × 3 = 32 bytes.
            if (count <= 0 || count > MaxRecords || data[packetOffset + 6] != revision ||
                packetLength != HeaderSize + RecordSize * count) return false;
            for (int index = 0; index < count; index++) {
                int o = packetOffset + HeaderSize + index * RecordSize;
                if (data[o + 7] != 0 || !ValidRecord(data[o + 2], data[o + 4], data[o + 5],
                    data[o + 6])) return false;
            }
            return true;
        }

        public static string StateName(byte adapter, byte state) {
            switch (adapter) {
                // Unknown states render as "?" plus the number, e.g. Bloodbulon state 5 gives
                // "?5".
                case AdapterBloodbulon: return state == 2 ? "Large" : state == 1 ? "Medium" : state == 0 ? "Small" : "?" + state;
                case AdapterTBulon: return state == 2 ? "Enraged" : state == 1 ? "Transforming" : state == 0 ? "Normal" : "?" + state;
                case AdapterShelleton: return state == 1 ? "SkullRegeneration" : state == 0 ? "Normal" : "?" + state;
                case AdapterGripMaster: return state == 1 ? "Enemy" : state == 0 ? "NotEnemy" : "?" + state;
                case AdapterTransform: return state == 3 ? "OutTrans" : state == 2 ? "Transformed" : state == 1 ? "InTrans" : state == 0 ? "None" : "?" + state;
                case AdapterKeybullet: return state == 3 ? "Disappearing" : state == 2 ? "WaitingToDisappear" : state == 1 ? "Fleeing" : state == 0 ? "Idle" : "?" + state;
                // Displacer state is a fade amount over the full byte range, so every value counts
                // as known.
                case AdapterDisplacer: return "Fade(" + state + "/255)";
                case AdapterWizardSpin: return state == 3 ? "Fire" : state == 2 ? "Prefire" : state == 1 ? "Spawn" : state == 0 ? "None" : "?" + state;
                default: return "none";
            }
        }

        public static string AdapterName(byte adapter) {
            switch (adapter) {
                case AdapterBloodbulon: return "bloodbulon"; case AdapterTBulon: return "tbulon"; case AdapterShelleton: return "shelleton";
                case AdapterGripMaster: return "gripmaster"; case AdapterTransform: return "transform"; case AdapterKeybullet: return "keybullet"; case AdapterDisplacer: return "displacer"; case AdapterWizardSpin: return "wizard-spin"; default: return "none";
            }
        }

        /// <summary>
        /// ValidRecord does not call this, so a record with an out-of-range state still passes wire
        /// validation.
        /// </summary>
        public static bool StateKnown(byte adapter, byte state) {
            switch (adapter) {
                case AdapterBloodbulon: case AdapterTBulon: return state <= 2;
                case AdapterShelleton: case AdapterGripMaster: return state <= 1;
                case AdapterTransform: case AdapterKeybullet: return state <= 3;
                case AdapterDisplacer: return true;
                case AdapterWizardSpin: return state <= 3;
                default: return false;
            }
        }

        private static bool ValidRecord(byte adapter, byte flags, byte seq, byte shadowAlpha) {
            // A record with seq 0 is rejected, so a byte sequence that wraps past 255 has to skip
            // 0.
            if (!AdapterKnown(adapter) || seq == 0) return false;
            // Displacer records accept only their three bits, not the 1/2/4 flags, and shadowAlpha
            // is not checked for them.
            if (adapter == AdapterDisplacer)
                return (flags & ~DisplacerFlagMask) == 0;
            int allowed = FlagMask;
            if (adapter == AdapterWizardSpin) allowed |= FlagWizardCharmed;
            // Body and skull bits are allowed only together with the hitbox bit: flags 24 (8 | 16)
            // pass, while flags 16 alone is checked against mask 7 and fails.
            if (adapter == AdapterShelleton && (flags & FlagShelletonHitboxes) != 0)
                allowed |= FlagShelletonHitboxes | FlagShelletonBody | FlagShelletonSkull;
            // Every adapter other than Displacer must send shadowAlpha 0.
            return shadowAlpha == 0 && (flags & ~allowed) == 0;
        }
    }
}
