/*
 * Builds 64-bit FNV-1a hashes from ints and key strings through Mix and AddKey, starting from
 * Initial, then stores two such hashes as a 16-byte trailer with Write and checks a received
 * trailer against expected values with Matches.
 */
using System;

namespace EtgMultiplayer {
    /// <summary>
    /// Pure deterministic FNV-1a signature written as a 16-byte catalog/layout trailer
    /// and compared byte-for-byte on receipt.
    /// </summary>
    internal static class CompatCatalogHello {
        internal const int TrailerBytes = 16;
        internal const ulong Initial = 14695981039346656037UL;

        /// <summary>
        /// Feeds the value's four bytes lowest first; value &gt;&gt;= 8 is an arithmetic shift, so
        /// 0x01020304 hashes bytes 04, 03, 02, 01 and -1 hashes four 0xFF bytes.
        /// </summary>
        internal static ulong Mix(ulong hash, int value) {
            // Signed 32-bit two's-complement little-endian bytes, deliberately not
            // BitConverter architecture order.
            for (int i = 0; i < 4; i++) {
                hash = (hash ^ (byte)value) * 1099511628211UL;
                value >>= 8;
            }
            return hash;
        }

        internal static ulong AddKey(ulong hash, string key) {
            // Hashing the length first keeps chained keys apart: ("ab", "c") and ("a", "bc") feed
            // different byte streams. Each character contributes only its low 8 bits.
            hash = Mix(hash, key.Length);
            for (int i = 0; i < key.Length; i++) {
                hash = (hash ^ (byte)key[i]) * 1099511628211UL;
            }
            return hash;
        }

        /// <summary>
        /// Writes catalog into bytes [offset, offset+8) and layout into [offset+8, offset+16),
        /// lowest byte first; the array must hold offset+16 bytes or indexing throws.
        /// </summary>
        internal static void Write(byte[] packet, int offset, ulong catalog, ulong layout) {
            for (int i = 0; i < 8; i++) {
                packet[offset + i] = (byte)(catalog >> (8 * i));
                packet[offset + 8 + i] = (byte)(layout >> (8 * i));
            }
        }

        internal static bool Matches(byte[] packet, int offset, ulong catalog, ulong layout) {
            // The trailer must end the packet exactly: a packet one byte longer or shorter than
            // offset+16 returns false before anything is read.
            if (packet.Length != offset + TrailerBytes) {
                return false;
            }
            return BitConverter.ToUInt64(packet, offset) == catalog
                && BitConverter.ToUInt64(packet, offset + 8) == layout;
        }
    }
}
