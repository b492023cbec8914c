/*
 * Splits a trail snapshot into little-endian packets and checks received packets before their
 * vertices are used. TryEncode writes one packet per slice of up to 31 vertices, each carrying the
 * full frame header plus its own chunk index. On receipt, TryHeader rejects any packet whose
 * fields, length or floats break the layout. Allocate sizes a snapshot from an accepted header,
 * and DecodeSlice fills in each chunk's slice. Same checks that chunks agree on everything but
 * their index, and MatchesSlice checks whether a repeated chunk's vertices are bit-identical to
 * those already stored.
 */
using System;
using UnityEngine;

namespace EtgMultiplayer {
    public static class MineFlayerTrailWire {
        public const byte Message = 188;
        /// <summary>
        /// A vertex is nine 4-byte floats: position xyz, uv xy, colour rgba. 67 chunks of 31
        /// vertices cover the 2048-vertex cap that TryHeader enforces.
        /// </summary>
        public const int HeaderSize = 32, VertexSize = 36, ChunkVertices = 31, MaxChunks = 67;

        public sealed class Frame {
            public uint ProjectileId, Sequence;
            public ushort Owner, Template;
            public bool Ended;
            public MineFlayerTrailSampler.Snapshot Mesh;
        }

        /// <summary>
        /// An ended frame must carry no mesh and is sent as one header-only packet. Any other frame
        /// needs a mesh that passes the sampler's Valid check. Projectile id and sequence must be
        /// nonzero, matching what TryHeader demands.
        /// </summary>
        public static bool TryEncode(Frame frame, byte revision, out byte[][] packets) {
            packets = null;
            if (frame == null || frame.ProjectileId == 0 || frame.Sequence == 0
                || (frame.Ended ? frame.Mesh != null : !MineFlayerTrailSampler.Valid(frame.Mesh))) return false;
            int count = frame.Ended ? 0 : frame.Mesh.Count, chunks = ChunkCount(count);
            var result = new byte[chunks][];
            for (int index = 0; index < chunks; index++) {
                // For 100 vertices there are 4 chunks; chunk 3 starts at vertex 93 and holds
                // min(31, 100 - 93) = 7 vertices, so its packet is 32 + 7 * 36 = 284 bytes.
                int firstVertex = index * ChunkVertices, width = Math.Min(ChunkVertices, count - firstVertex);
                var packet = new byte[HeaderSize + width * VertexSize];
                if (packet.Length > 1164) return false;
                Put32(packet, 0, 0x4D475445); packet[4] = Message; packet[5] = revision;
                // Byte 6 is the frame kind: 2 ended, 1 mesh with vertices, 0 empty.
                packet[6] = frame.Ended ? (byte)2 : count != 0 ? (byte)1 : (byte)0;
                packet[7] = (byte)index; Put32(packet, 8, frame.Sequence); Put32(packet, 12, frame.ProjectileId);
                Put16(packet, 16, frame.Owner); Put16(packet, 18, frame.Template); Put16(packet, 20, count);
                packet[22] = (byte)chunks;
                // Ended packets leave the sorting layer, order and layer bytes at zero, which
                // TryHeader requires for kind 2.
                if (!frame.Ended) {
                    Put32(packet, 24, (uint)frame.Mesh.SortingLayer); Put16(packet, 28, frame.Mesh.SortingOrder);
                    packet[30] = (byte)frame.Mesh.Layer;
                }
                for (int vertex = 0, at = HeaderSize; vertex < width; vertex++, at += VertexSize) {
                    Vector3 p = frame.Mesh.Positions[firstVertex + vertex];
                    Vector2 uv = frame.Mesh.UV[firstVertex + vertex];
                    Color c = frame.Mesh.Colors[firstVertex + vertex];
                    PutFloat(packet, at, p.x); PutFloat(packet, at + 4, p.y); PutFloat(packet, at + 8, p.z);
                    PutFloat(packet, at + 12, uv.x); PutFloat(packet, at + 16, uv.y);
                    PutFloat(packet, at + 20, c.r); PutFloat(packet, at + 24, c.g); PutFloat(packet, at + 28, c.b); PutFloat(packet, at + 32, c.a);
                }
                result[index] = packet;
            }
            packets = result;
            return true;
        }

        /// <summary>
        /// Rounds up, with a floor of one so an empty or ended frame still sends a packet: 0 gives
        /// 1, 31 gives 1, 32 gives 2.
        /// </summary>
        internal static int ChunkCount(int count) { return Math.Max(1, (count + ChunkVertices - 1) / ChunkVertices); }
        public static bool Validate(byte[] data, byte revision) { Header header; return TryHeader(data, revision, out header); }

        internal static bool TryHeader(byte[] data, byte revision, out Header header) { return TryHeader(data, 0, data == null ? 0 : data.Length, revision, out header); }
        internal static bool ValidateRange(byte[] data, int offset, int length, byte revision) { Header header; return TryHeader(data, offset, length, revision, out header); }

        static bool TryHeader(byte[] data, int offset, int length, byte revision, out Header header) {
            header = new Header();
            // The fixed bytes must match: marker, message id and revision, kind at most 2, and the
            // two padding bytes 23 and 31 must be zero.
            if (length < HeaderSize || length > 1164 || Get32(data, offset) != 0x4D475445 || data[offset + 4] != Message
                || data[offset + 5] != revision || data[offset + 6] > 2 || data[offset + 23] != 0 || data[offset + ChunkVertices] != 0) return false;
            int total = Get16(data, offset + 20), index = data[offset + 7], chunks = data[offset + 22];
            // (kind == 1) == (total == 0) rejects a kind-1 packet with no vertices and a kind-0 or
            // kind-2 packet with some. A nonzero total must be even and at least 4. The chunk
            // count must match the total, the index must fall inside it, and the layer byte may
            // not exceed 31.
            if (Get32(data, offset + 8) == 0 || Get32(data, offset + 12) == 0 || total > 2048
                || (total != 0 && (total < 4 || total % 2 != 0)) || data[offset + 6] == 1 == (total == 0)
                    || chunks != ChunkCount(total) || index >= chunks || data[offset + 30] > ChunkVertices) return false;
            // With total 100, chunk 3 must hold exactly 7 vertices, so its length must be 284
            // bytes; any other length is rejected.
            int expected = Math.Min(ChunkVertices, total - index * ChunkVertices);
            if (length != HeaderSize + expected * VertexSize) return false;
            if (data[offset + 6] == 2 && (Get32(data, offset + 24) != 0 || Get16(data, offset + 28) != 0 || data[offset + 30] != 0)) return false;
            // Every payload float is checked, so NaN or infinity anywhere rejects the whole
            // packet.
            for (int at = offset + HeaderSize; at < offset + length; at += 4) if (!Finite(GetFloat(data, at))) return false;
            header = new Header {
                ProjectileId = Get32(data, offset + 12), Sequence = Get32(data, offset + 8),
                Owner = (ushort)Get16(data, offset + 16), Template = (ushort)Get16(data, offset + 18),
                Count = total, Chunk = index, Chunks = chunks, Ended = data[offset + 6] == 2,
                Layer = data[offset + 30], SortingLayer = (int)Get32(data, offset + 24), SortingOrder = (short)Get16(data, offset + 28)
            };
            return true;
        }

        internal struct Header {
            public uint ProjectileId, Sequence;
            public ushort Owner, Template;
            public int Count, Chunk, Chunks, Layer, SortingLayer, SortingOrder;
            public bool Ended;
        }

        /// <summary>
        /// Chunk index is left out, so every chunk of one frame compares equal.
        /// </summary>
        internal static bool Same(Header a, Header b) {
            return a.ProjectileId == b.ProjectileId && a.Sequence == b.Sequence && a.Owner == b.Owner && a.Template == b.Template
                && a.Count == b.Count && a.Chunks == b.Chunks && a.Ended == b.Ended && a.Layer == b.Layer
                && a.SortingLayer == b.SortingLayer && a.SortingOrder == b.SortingOrder;
        }
        internal static MineFlayerTrailSampler.Snapshot Allocate(Header header) {
            return new MineFlayerTrailSampler.Snapshot {
                Visible=header.Count!=0, Count=header.Count, Layer=header.Layer, SortingLayer=header.SortingLayer, SortingOrder=header.SortingOrder,
                Positions=new Vector3[header.Count], UV=new Vector2[header.Count], Colors=new Color[header.Count]
            };
        }
        /// <summary>
        /// Expects a header from TryHeader for this same packet. It writes the packet's vertices
        /// into the slice starting at Chunk * 31 and relies on the length check to stay inside
        /// arrays sized by Allocate.
        /// </summary>
        internal static void DecodeSlice(byte[] data, Header header, MineFlayerTrailSampler.Snapshot mesh) {
            for (int vertex=header.Chunk*ChunkVertices, at=HeaderSize;at<data.Length;vertex++,at+=VertexSize) {
                mesh.Positions[vertex]=new Vector3(GetFloat(data,at),GetFloat(data,at+4),GetFloat(data,at+8));
                mesh.UV[vertex]=new Vector2(GetFloat(data,at+12),GetFloat(data,at+16));
                mesh.Colors[vertex]=new Color(GetFloat(data,at+20),GetFloat(data,at+24),GetFloat(data,at+28),GetFloat(data,at+32));
            }
        }
        /// <summary>
        /// Compares raw bit patterns instead of float values, so 0 and -0 count as different and a
        /// resent chunk matches only if its bytes are identical.
        /// </summary>
        internal static bool MatchesSlice(byte[] data, Header header, MineFlayerTrailSampler.Snapshot mesh) {
            for (int vertex=header.Chunk*ChunkVertices, at=HeaderSize;at<data.Length;vertex++,at+=VertexSize) {
                Vector3 p=mesh.Positions[vertex]; Vector2 uv=mesh.UV[vertex]; Color c=mesh.Colors[vertex];
                if (!SameBits(p.x,data,at)||!SameBits(p.y,data,at+4)||!SameBits(p.z,data,at+8)
                    ||!SameBits(uv.x,data,at+12)||!SameBits(uv.y,data,at+16)
                    ||!SameBits(c.r,data,at+20)||!SameBits(c.g,data,at+24)||!SameBits(c.b,data,at+28)
                    ||!SameBits(c.a,data,at+32)) return false;
            }
            return true;
        }
        static bool SameBits(float value,byte[] data,int at){ FloatBits bits=new FloatBits(); bits.Value=value; return bits.Bits==Get32(data,at); }

        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        static void Put16(byte[] data, int at, int value) { data[at] = (byte)value; data[at + 1] = (byte)(value >> 8); }
        static int Get16(byte[] data, int at) { return data[at] | (data[at + 1] << 8); }
        static void Put32(byte[] data, int at, uint value) {
            data[at] = (byte)value; data[at + 1] = (byte)(value >> 8); data[at + 2] = (byte)(value >> 16); data[at + 3] = (byte)(value >> 24);
        }
        static uint Get32(byte[] data, int at) { return data[at] | ((uint)data[at + 1] << 8) | ((uint)data[at + 2] << 16) | ((uint)data[at + 3] << 24); }
        static void PutFloat(byte[] data, int at, float value) { FloatBits bits = new FloatBits(); bits.Value = value; Put32(data, at, bits.Bits); }
        static float GetFloat(byte[] data, int at) { FloatBits bits = new FloatBits(); bits.Bits = Get32(data, at); return bits.Value; }

        /// <summary>
        /// Both fields share offset 0, so a float's bits can be read or written as a uint without
        /// numeric conversion.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        struct FloatBits { [System.Runtime.InteropServices.FieldOffset(0)] public float Value; [System.Runtime.InteropServices.FieldOffset(0)] public uint Bits; }
    }
}
