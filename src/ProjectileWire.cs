/*
 * Provides little-endian writers and readers for packet bytes, plus a column packer for runs of
 * 52-byte records. GetPackedRecordsLength compares each 4-byte field of every later record with
 * the same field of the first record and sets a mask bit for each field that differs.
 * PackRecordsInto keeps the header and the first record, writes the 16-bit mask, then stores only
 * the masked fields of the remaining records. PackRecords combines the two steps. The record count
 * is read from byte 6, and packing sets that byte's top bit.
 */
using System;
using System.Runtime.InteropServices;

namespace EtgMultiplayer {
    internal static class ProjectileWire {
        // minimum records a packed projectile packet has
        internal const int MinPackRecords = 4;
        // the "ETGM" leading word every packet of this family starts with
        internal const uint Magic = 0x4D475445u;
        private const int RecordBytes = 52;

        /// <summary>
        /// Both fields sit at offset 0, so a float's bits can be read as a uint, and back, without
        /// allocating.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatBits {
            [FieldOffset(0)] internal float number;
            [FieldOffset(0)] internal uint bits;
        }

        // little endian
        internal static void WriteUInt16(byte[] packet, int offset, ushort value) {
            packet[offset] = (byte) value;
            packet[offset + 1] = (byte) (value >> 8);
        }

        internal static void WriteUInt32(byte[] packet, int offset, uint value) {
            packet[offset] = (byte) value;
            packet[offset + 1] = (byte) (value >> 8);
            packet[offset + 2] = (byte) (value >> 16);
            packet[offset + 3] = (byte) (value >> 24);
        }

        internal static void WriteSingle(byte[] packet, int offset, float value) {
            var bits = new FloatBits();
            bits.number = value;
            WriteUInt32(packet, offset, bits.bits);
        }

        internal static byte[] PackRecords(byte[] full, int header) {
            int mask;
            int len = GetPackedRecordsLength(full, header, out mask);
            if (len == 0) {
                return full;
            }
            var packed = new byte[len];
            PackRecordsInto(full, header, mask, packed, 0);
            return packed;
        }

        // returns 0 when the packed form would not be smaller
        internal static int GetPackedRecordsLength(byte[] full, int header, out int mask) {
            mask = 0;
            // Byte 6 holds the record count, and the records start at header.
            int records = full[6];
            if (records < MinPackRecords) {
                return 0;
            }
            int recEnd = header + records * RecordBytes;
            int masked = 0;
            // Thirteen 4-byte fields. A field is masked as soon as any later record differs from
            // the first record there. Example: header 16, 4 records where only fields 0 and 3
            // differ gives mask 9 and masked 8, so the length is 16 + 52 + 2 + 3 * 8 = 94 instead
            // of 224.
            for (int field = 0; field < RecordBytes / 4; field++) {
                int at = header + field * 4;
                int first = BitConverter.ToInt32(full, at);
                for (int rec = at + RecordBytes; rec < recEnd; rec += RecordBytes) {
                    if (BitConverter.ToInt32(full, rec) != first) {
                        mask |= 1 << field;
                        masked += 4;
                        break;
                    }
                }
            }
            // every field varying would only grow the packet: never emit that
            return masked == RecordBytes ? 0 : header + RecordBytes + 2 + (records - 1) * masked;
        }

        // packedLength lets a preallocated worst case buffer stand in for an
        // exactly sized output array
        internal static void PackRecordsInto(byte[] full, int header, int mask, byte[] packed, int packedLength = 0) {
            // Expects the mask and length from a GetPackedRecordsLength call that returned
            // nonzero, which guarantees at least three records after the first.
            int records = full[6] - 1;
            int recEnd = header + RecordBytes;
            if (packedLength == 0) {
                packedLength = packed.Length;
            }
            // Recovers the per-record width of the masked fields from the length. In the example,
            // (94 - 68 - 2) / 3 = 8.
            int masked = (packedLength - recEnd - 2) / records;
            // The header and the first record are copied as they are; the first record supplies
            // every field that is not in the mask.
            Buffer.BlockCopy(full, 0, packed, 0, recEnd);
            packed[6] = (byte) (packed[6] | 128); // mark as packed
            WriteUInt16(packed, recEnd, (ushort) mask);
            int put = recEnd + 2;
            // Each run of adjacent masked fields is copied as one block per record. Record rec's
            // row starts at put + rec * masked, so each row holds only that record's masked
            // fields, in field order.
            for (int field = 0; field < RecordBytes / 4;) {
                if ((mask & (1 << field)) == 0) {
                    field++;
                    continue;
                }
                // extend the run of fields with the same mask bit
                int run = field++;
                for (; (mask & (1 << field)) != 0; field++) {
                }
                int len = (field - run) * 4;
                for (int rec = 0; rec < records; rec++) {
                    Buffer.BlockCopy(full, recEnd + rec * RecordBytes + run * 4, packed, put + rec * masked, len);
                }
                put += len;
            }
        }

        internal static float ReadSingle(byte[] packet, int offset) {
            var bits = new FloatBits();
            // Rebuilds the uint from four little-endian bytes, then reads the same bits back as a
            // float, undoing WriteSingle.
            bits.bits = (uint) packet[offset] | ((uint) packet[offset + 1] << 8) | ((uint) packet[offset + 2] << 16) | ((uint) packet[offset + 3] << 24);
            return bits.number;
        }
    }
}
