/*
 * Splits one frame encoded by CannonbalrogSmokeCodec into chunk packets and checks such packets on
 * receipt. TryPrepare encodes the frame and hashes it with SHA-256 once. Prepared.Packet then
 * builds any chunk on demand. Each chunk carries a 56-byte header with the sequence, enemy id,
 * chunk index, chunk count, total length and the whole frame's digest, followed by its slice of
 * the bytes. On receipt, TryHeader checks one packet against that layout, and Same and
 * DigestEquals let a caller confirm that chunks belong to the same frame.
 */
using System;
using System.Security.Cryptography;

namespace EtgMultiplayer {
    public static class CannonbalrogSmokeWire {
        public const byte Message = 189;
        /// <summary>
        /// The 24 bytes of fields are followed by the 32-byte SHA-256 digest at bytes 24 to 55, so
        /// the payload starts at 56.
        /// </summary>
        public const int HeaderSize = 56;
        public const int ChunkBytes = 1108;
        /// <summary>
        /// The largest accepted length, 396144, needs exactly 358 chunks: 357 full chunks cover
        /// 395556 bytes, and one more holds the last 588.
        /// </summary>
        public const int MaxChunks = 358;
        internal struct Header {
            public ushort EnemyId;
            public uint Sequence;
            public bool Ended;
            public int Length;
            /// <summary>
            /// Only set when a packet is read; a prepared header leaves it 0 because Packet writes
            /// the index it is given.
            /// </summary>
            public int Chunk;
            public int Chunks;
        }
        public sealed class Prepared {
            internal Header Header;
            internal byte[] Bytes;
            internal byte[] Digest;
            public int Chunks {
                get { return Header.Chunks; }
            }
            public int EncodedBytes {
                get { return Header.Length; }
            }
            /// <summary>
            /// Returns null for an index outside 0 to Chunks-1. For example, Length 2500 gives 3
            /// chunks, and chunk 2 starts at 2216, carries 284 bytes and is 340 bytes long. Bytes
            /// 7, 18 and 19 are left zero, as TryHeader requires.
            /// </summary>
            public byte[] Packet(int chunk, byte revision) {
                if (chunk < 0 || chunk >= Header.Chunks) {
                    return null;
                }
                int offset = chunk * ChunkBytes;
                int length = Math.Min(ChunkBytes, Header.Length - offset);
                byte[] value = new byte[HeaderSize + length];
                Put32(value, 0, 0x4D475445u);
                value[4] = 189;
                value[5] = revision;
                value[6] = Header.Ended ? (byte)1 : (byte)0;
                Put32(value, 8, Header.Sequence);
                Put16(value, 12, Header.EnemyId);
                Put16(value, 14, chunk);
                Put16(value, 16, Header.Chunks);
                Put32(value, 20, (uint)Header.Length);
                // Every chunk carries the digest of the whole encoded frame, not of its own slice,
                // so the receiver can check the joined result.
                Buffer.BlockCopy(Digest, 0, value, 24, Digest.Length);
                Buffer.BlockCopy(Bytes, offset, value, HeaderSize, length);
                return value;
            }
        }
        public static bool TryPrepare(
            CannonbalrogSmokeCodec codec,
            CannonbalrogSmokeCodec.Frame frame,
            out Prepared prepared
        ) {
            prepared = null;
            byte[] value;
            // On a null codec or a failed encode, the method returns false with prepared left
            // null.
            if (codec == null || !codec.TryEncode(frame, out value)) {
                return false;
            }
            byte[] digest;
            using (SHA256 sha = SHA256.Create()) {
                digest = sha.ComputeHash(value);
            }
            prepared = new Prepared {
                Header = new Header {
                    EnemyId = frame.EnemyId,
                    Sequence = frame.Sequence,
                    Ended = frame.Ended,
                    Length = value.Length,
                    Chunks = (value.Length + ChunkBytes - 1) / ChunkBytes
                },
                Bytes = value,
                Digest = digest
            };
            return true;
        }
        /// <summary>
        /// Null data passes a count of 0, which fails the size test before any byte is read.
        /// </summary>
        public static bool Validate(byte[] data, byte revision) {
            Header header;
            return TryHeader(data, revision, out header);
        }
        internal static bool TryHeader(
            byte[] data,
            byte revision,
            out Header header
        ) {
            return TryHeader(
                data,
                0,
                data == null ? 0 : data.Length,
                revision,
                out header
            );
        }
        internal static bool ValidateRange(
            byte[] data,
            int offset,
            int length,
            byte revision
        ) {
            Header header;
            return TryHeader(data, offset, length, revision, out header);
        }
        private static bool TryHeader(
            byte[] data,
            int offset,
            int count,
            byte revision,
            out Header header
        ) {
            header = new Header();
            // At least one payload byte (57) and at most one full chunk (1164) are allowed. Byte 6
            // must be 0 or 1, and bytes 7, 18 and 19 must be zero.
            if (count < 57 || count > HeaderSize + ChunkBytes ||
                Get32(data, offset) != 0x4D475445u ||
                data[offset + 4] != 189 ||
                data[offset + 5] != revision ||
                data[offset + 6] > 1 ||
                data[offset + 7] != 0 ||
                data[offset + 18] != 0 ||
                data[offset + 19] != 0) {
                return false;
            }
            uint length = Get32(data, offset + 20);
            uint sequence = Get32(data, offset + 8);
            // Sequence 0 is rejected. The total length must lie between 17 and 396144.
            if (sequence == 0 || length < 17 || length > 396144) {
                return false;
            }
            int chunks = Get16(data, offset + 16);
            int index = Get16(data, offset + 14);
            // The count must match the length, and the packet size must fit this chunk exactly.
            // For example, length 2500 and index 2 require 56+284 = 340 bytes. Packets that mark
            // the end may carry at most 24 encoded bytes.
            if (chunks != ((length + ChunkBytes - 1) / ChunkBytes) ||
                chunks > MaxChunks ||
                index >= chunks ||
                count != HeaderSize + Math.Min(ChunkBytes, (int)length - index * ChunkBytes) ||
                (data[offset + 6] == 1 && length > 24)) {
                return false;
            }
            header = new Header {
                EnemyId = Get16(data, offset + 12),
                Sequence = sequence,
                Ended = data[offset + 6] == 1,
                Length = (int)length,
                Chunk = index,
                Chunks = chunks
            };
            return true;
        }
        /// <summary>
        /// Leaves out the chunk index, so all chunks of one frame compare equal.
        /// </summary>
        internal static bool Same(Header a, Header b) {
            return a.EnemyId == b.EnemyId && a.Sequence == b.Sequence &&
                   a.Ended == b.Ended && a.Length == b.Length && a.Chunks == b.Chunks;
        }
        /// <summary>
        /// Compares exactly 32 bytes, so expected needs at least 32 and source needs 32 from offset
        /// on, for example offset 24 of a packet.
        /// </summary>
        internal static bool DigestEquals(byte[] expected, byte[] source, int offset) {
            for (int i = 0; i < 32; i++) {
                if (expected[i] != source[offset + i]) {
                    return false;
                }
            }
            return true;
        }
        internal static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
        /// <summary>
        /// Little-endian, matching Put16 and Put32.
        /// </summary>
        private static ushort Get16(byte[] data, int at) {
            return (ushort)(data[at] | (data[at + 1] << 8));
        }
        private static uint Get32(byte[] data, int at) {
            return (uint)(
                data[at] | (data[at + 1] << 8) |
                (data[at + 2] << 16) | (data[at + 3] << 24)
            );
        }
        private static void Put16(byte[] data, int at, int value) {
            data[at] = (byte)value;
            data[at + 1] = (byte)(value >> 8);
        }
        private static void Put32(byte[] data, int at, uint value) {
            data[at] = (byte)value;
            data[at + 1] = (byte)(value >> 8);
            data[at + 2] = (byte)(value >> 16);
            data[at + 3] = (byte)(value >> 24);
        }
    }
}
