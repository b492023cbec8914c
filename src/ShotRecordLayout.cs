/*
 * Recognises, checks and expands packed shot packets of types 48 and 119, reversing the record
 * packing in ProjectileWire. The overloads without an offset assume the payload follows a
 * WireProtocol.EnvelopeSize envelope and runs to the end of the array. IsCompleteAt checks a
 * packed payload's header fields and requires its length to match the record count and column mask
 * exactly. ExpandIntoAt rebuilds full records, taking unmasked fields from the first record and
 * masked fields from the packed rows.
 */
using System;

namespace EtgMultiplayer {
    internal static class ShotRecordLayout {
        /// <summary>
        /// Offset of the inner payload within a full datagram.
        /// </summary>
        private const int Inner = WireProtocol.EnvelopeSize;
        private const byte FireProjectileType = 48;
        private const byte ShotBundleType = 119;
        private const int ShotRecordsStartIndex = 16;
        private const int ShotBundleBytes = 24;
        private const int RecordBytes = 52;
        private const byte Unowned = 255;
        private const byte MaxOwner = 3;

        internal static bool IsPacked(byte[] packet, byte type) {
            return IsPackedAt(packet, Inner, packet.Length - Inner, type);
        }

        internal static bool IsPackedAt(byte[] packet, int offset, int length, byte type) {
            // The packed flag is the top bit of byte 6; length > 6 makes sure that byte exists.
            return (type == FireProjectileType || type == ShotBundleType)
                && length > 6 && (packet[offset + 6] & 0x80) != 0;
        }

        internal static bool IsComplete(byte[] packet, byte type) {
            return IsCompleteAt(packet, Inner, packet.Length - Inner, type);
        }

        internal static bool IsCompleteAt(byte[] packet, int offset, int length, byte type) {
            bool bundle = type == ShotBundleType;
            // Bundles have a 24-byte header and single fire-projectile packets a 16-byte one,
            // which moves where the records and the mask begin.
            int header = bundle ? ShotBundleBytes : ShotRecordsStartIndex;
            int recordsAt = header + RecordBytes;
            // The payload must hold at least the header, the first record and the 2-byte mask.
            if (length < recordsAt + 2 || BitConverter.ToUInt32(packet, offset) != WireProtocol.Magic) {
                return false;
            }
            // The low 7 bits are the record count. A packed payload needs at least 2 records, and
            // at most 20 for bundles or 22 otherwise.
            int records = packet[offset + 6] & 0x7f;
            if (records < 2 || records > (bundle ? 20 : 22)) {
                return false;
            }
            if (bundle) {
                // Bundle header: byte 5 is an owner of at most 3, byte 7 is the unowned marker,
                // the uint32 values at 8 and 16 are nonzero and the int32 at 12 is non-negative.
                if (packet[offset + 5] > MaxOwner
                    || packet[offset + 7] != Unowned
                    || BitConverter.ToUInt32(packet, offset + 8) == 0
                    || BitConverter.ToInt32(packet, offset + 12) < 0
                    || BitConverter.ToUInt32(packet, offset + 16) == 0) {
                    return false;
                }
            } else if (packet[offset + 5] != Unowned
                || packet[offset + 7] != 0) {
                return false;
            }
            int columns = BitConverter.ToUInt16(packet, offset + recordsAt);
            // Rejects a mask with all 13 field bits set, or any higher bit. ProjectileWire never
            // packs when every field varies.
            if (columns >= 0x1fff) {
                return false;
            }
            int stride = 0;
            // Clears the lowest set bit on each pass, adding 4 bytes per masked field. Mask 9
            // gives a stride of 8.
            while (columns != 0) {
                stride += 4;
                columns &= columns - 1;
            }
            // The exact length is required. A bundle with 3 records and mask 9 must be 24 + 52 + 2
            // + 2 * 8 = 94 bytes.
            return length == recordsAt + 2 + (records - 1) * stride;
        }

        internal static int ExpandedLength(byte[] packet, byte type) {
            return ExpandedLengthAt(packet, Inner, type);
        }

        internal static int ExpandedLengthAt(byte[] packet, int offset, byte type) {
            int header = type == ShotBundleType ? ShotBundleBytes : ShotRecordsStartIndex;
            int records = packet[offset + 6] & 0x7f;
            // The unpacked size: a fire-projectile packet with 4 records expands to 16 + 4 * 52 =
            // 224 bytes.
            return header + records * RecordBytes;
        }

        /// <summary>
        /// Assumes the packet already passed IsComplete; the size comes straight from its count
        /// byte.
        /// </summary>
        internal static byte[] Expand(byte[] packet, byte type) {
            var full = new byte[ExpandedLength(packet, type)];
            ExpandInto(packet, type, full);
            return full;
        }

        internal static void ExpandInto(byte[] packet, byte type, byte[] full) {
            ExpandIntoAt(packet, Inner, packet.Length - Inner, type, full);
        }

        internal static void ExpandIntoAt(byte[] packet, int offset, int length, byte type, byte[] full) {
            int header = type == ShotBundleType ? ShotBundleBytes : ShotRecordsStartIndex;
            int records = packet[offset + 6] & 0x7f;
            int recordsAt = header + RecordBytes;
            // Row width of the masked fields, derived from the length the same way the packer
            // derives it.
            int masked = (length - recordsAt - 2) / (records - 1);
            // Copies the header and first record, then writes the plain count into byte 6, which
            // clears the packed flag.
            Buffer.BlockCopy(packet, offset, full, 0, recordsAt);
            full[6] = (byte) records;
            int columns = BitConverter.ToUInt16(packet, offset + recordsAt);
            int put = offset + recordsAt + 2;
            int field = 0;
            while (field < RecordBytes / 4) {
                // Walks runs of adjacent fields that share the same mask bit. A masked run is
                // copied from the packed rows; an unmasked run is copied from the first record
                // into every later record.
                int run = field++;
                bool varying = (columns & (1 << run)) != 0;
                while (field < RecordBytes / 4 && ((columns & (1 << field)) != 0) == varying) {
                    field++;
                }
                int len = (field - run) * 4;
                for (int rec = 0; rec < records - 1; rec++) {
                    // put moves forward only past masked runs, because unmasked fields take no
                    // space in the packed rows.
                    Buffer.BlockCopy(packet, varying ? put + rec * masked : offset + header + run * 4, full, recordsAt + rec * RecordBytes + run * 4, len);
                }
                if (varying) {
                    put += len;
                }
            }
        }
    }
}
