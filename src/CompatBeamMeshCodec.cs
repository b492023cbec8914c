/*
 * Encodes and decodes beam mesh frames as little-endian chunk packets: a 64-byte header followed
 * by up to 72 vertex records of 14 bytes each, with a frame of at most 2048 vertices split over at
 * most 29 chunks. A frame can be checked whole with ValidateForEncode and then written one
 * 72-vertex chunk at a time with TryEncodeChunk or TryEncodeChunkSlice. On receipt,
 * TryDecodeHeader checks the header, then ValidateChunkVertices and TryDecodeChunkVertices handle
 * the records. Both directions share ValidateHeaderFields and the quantization rules, so the
 * header and vertex ranges the encoder enforces match those the decoder checks. SameFrameHeader,
 * SameBeamIdentity and SameChunkPayload let a receiver compare an incoming chunk with what it
 * already holds.
 */
using System;

namespace EtgMultiplayer
{
    internal static class CompatBeamMeshCodec
    {
        /// <summary>
        /// True only for ordinary numbers, so NaN and both infinities fail. Every float field goes
        /// through this before its range test, because any comparison against NaN is false and NaN
        /// would otherwise pass a bound check.
        /// </summary>
        internal static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// A pattern is 12 bits holding two groups of three 2-bit corner indices, 6 bits per group.
        /// Each group must name three different corners, and the two groups together must cover all
        /// four corners 0 to 3. Example: groups 0,1,2 and 0,2,3 pack to 36 + (56 &lt;&lt; 6) =
        /// 3620, and the used mask becomes 0b0111 | 0b1101 = 15, so the pattern passes. Groups
        /// 0,1,2 twice leave corner 3 unused and fail.
        /// </summary>
        internal static bool ValidQuadPattern(int pattern)
        {
            if (pattern < 0 || pattern >= 4096)
                return false;

            int used = 0;
            for (int quad = 0; quad < 2; quad++)
            {
                // Each group holds its indices in bits 0-1, 2-3 and 4-5, and the second group
                // starts at bit 6.
                int first = (pattern >> (quad * 6)) & 3;
                int second = (pattern >> (quad * 6 + 2)) & 3;
                int third = (pattern >> (quad * 6 + 4)) & 3;
                if (first == second || second == third || first == third)
                    return false;
                // Sets one bit per corner seen, so used reaches 15 only when corners 0 to 3 all
                // appear somewhere.
                used |= (1 << first) | (1 << second) | (1 << third);
            }

            return used == 15;
        }

        /// <summary>
        /// Ceiling division by the 72-vertex chunk size. For example, 148 vertices gives (148 + 71)
        /// / 72 = 3 chunks of 72, 72 and 4. Zero or negative input yields 0.
        /// </summary>
        internal static int ChunkCount(int totalVertices)
        {
            if (totalVertices <= 0)
                return 0;
            return (totalVertices + 72 - 1) / 72;
        }

        /// <summary>
        /// One chunk packet is the fixed 64-byte header plus 14 bytes per vertex, so a full
        /// 72-vertex chunk is 64 + 1008 = 1072 bytes.
        /// </summary>
        internal static int PacketLength(int chunkVertexCount)
        {
            return 64 + chunkVertexCount * 14;
        }

        /// <summary>
        /// A quick dispatch check that reads only the length, the byte at offset 4 and the kind at
        /// offset 20. Magic, revision and everything else are left to TryDecodeHeader, and kind is
        /// 0 whenever this returns false.
        /// </summary>
        internal static bool TryPeekPacketKind(byte[] packet, out byte kind)
        {
            kind = 0;
            if (packet == null || packet.Length < 64 || packet[4] != 121)
                return false;
            kind = packet[20];
            return true;
        }

        /// <summary>
        /// Shared range check for header values, run before encoding and after decoding. It
        /// requires a slot no greater than maxPeers, non-zero Id and Sequence, Kind 3 with Part,
        /// Module and Variant all 0, and only the low four flag bits. Shader may be at most 2 and
        /// Layer at most 31. The vertex total must run from 4 to 2048 in steps of 4.
        /// </summary>
        private static bool ValidateHeaderFields(ref CompatBeamMeshHeader header,
            int totalVertices, int maxPeers)
        {
            if (header.Slot > maxPeers || header.Id == 0 || header.Sequence == 0)
                return false;
            if (header.Kind != 3 || header.Part != 0 ||
                header.Module != 0 || header.Variant != 0)
                return false;
            if ((header.Flags & ~15) != 0 ||
                header.Shader > 2 || header.Layer > 31)
                return false;
            if (totalVertices <= 0 || totalVertices > 2048 ||
                (totalVertices & 3) != 0)
                return false;
            if (!ValidQuadPattern(header.Pattern))
                return false;
            if (!IsFinite(header.PosX) || !IsFinite(header.PosY) || !IsFinite(header.PosZ))
                return false;
            // The squared length is summed in double so that large finite components cannot
            // overflow to infinity. The 1e10 bound keeps the position within a distance of 100000
            // from the origin.
            double posMagnitudeSq = (double)header.PosX * header.PosX +
                (double)header.PosY * header.PosY + (double)header.PosZ * header.PosZ;
            if (posMagnitudeSq > 10000000000.0)
                return false;
            // Emission, BlackBullet and EmissiveColorPower must each be finite and have a
            // magnitude of at most 50000.
            if (!IsFinite(header.Emission) || Math.Abs(header.Emission) > 50000f)
                return false;
            if (!IsFinite(header.BlackBullet) || Math.Abs(header.BlackBullet) > 50000f)
                return false;
            if (!IsFinite(header.EmissiveColorPower) || Math.Abs(header.EmissiveColorPower) > 50000f)
                return false;
            return true;
        }

        /// <summary>
        /// Offsets must stay strictly below 511 in magnitude so that QuantizeOffset's scale of 64
        /// stays inside the wire range: 510.99 * 64 rounds to 32703, the largest value
        /// IsValidQuantizedOffset accepts. U and V must lie in [0, 1], the range QuantizeUv maps
        /// onto 0 to 65535.
        /// </summary>
        private static bool ValidateVertex(ref CompatBeamVertex v)
        {
            if (!IsFinite(v.X) || !IsFinite(v.Y) || !IsFinite(v.Z))
                return false;
            if (Math.Abs(v.X) >= 511f || Math.Abs(v.Y) >= 511f || Math.Abs(v.Z) >= 511f)
                return false;
            if (!IsFinite(v.U) || !IsFinite(v.V) ||
                v.U < 0f || v.U > 1f || v.V < 0f || v.V > 1f)
                return false;
            return true;
        }

        /// <summary>
        /// Checks a whole frame before it is split into chunks, treating vertexCount as the frame's
        /// vertex total, so these checks match the ones TryEncodeChunkSlice repeats per chunk. Only
        /// the first vertexCount entries of vertices are examined.
        /// </summary>
        internal static bool ValidateForEncode(CompatBeamMeshHeader header,
            CompatBeamVertex[] vertices, int vertexCount, int maxPeers)
        {
            if (vertices == null || vertexCount <= 0 || vertexCount > vertices.Length)
                return false;
            if (!ValidateHeaderFields(ref header, vertexCount, maxPeers))
                return false;
            for (int i = 0; i < vertexCount; i++)
            {
                if (!ValidateVertex(ref vertices[i]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// For a caller that holds the full frame in one array. The frame position startVertex
        /// doubles as the offset into vertices, so chunk N reads entries from N*72 onward.
        /// </summary>
        internal static bool TryEncodeChunk(uint magic, byte protocolRevision,
            CompatBeamMeshHeader header, CompatBeamVertex[] vertices,
            int totalVertices, int startVertex, int chunkVertexCount, int maxPeers,
            byte[] buffer, out int writtenBytes)
        {
            writtenBytes = 0;
            if (vertices == null || totalVertices <= 0 || totalVertices > vertices.Length)
                return false;
            if (startVertex < 0 || startVertex >= totalVertices)
                return false;
            return TryEncodeChunkSlice(magic, protocolRevision, header, vertices,
                startVertex, totalVertices, startVertex, chunkVertexCount, maxPeers,
                buffer, out writtenBytes);
        }

        /// <summary>
        /// Writes one chunk packet into buffer and reports its length. slice holds this chunk's
        /// vertices starting at sliceOffset, while startVertex is the chunk's position in the whole
        /// frame, so the array may contain only this chunk. Every check, including per-vertex
        /// validation, runs before the first byte is written. A false result therefore leaves
        /// buffer untouched and writtenBytes at 0.
        /// </summary>
        internal static bool TryEncodeChunkSlice(uint magic, byte protocolRevision,
            CompatBeamMeshHeader header, CompatBeamVertex[] slice, int sliceOffset,
            int totalVertices, int startVertex, int chunkVertexCount, int maxPeers,
            byte[] buffer, out int writtenBytes)
        {
            writtenBytes = 0;
            if (slice == null || buffer == null)
                return false;
            if (!ValidateHeaderFields(ref header, totalVertices, maxPeers))
                return false;
            // A chunk must begin on a 72-vertex boundary and carry exactly the remaining count, up
            // to 72. With 148 vertices, start 144 must carry min(72, 4) = 4 vertices, which gives
            // chunk index 2 and a 120-byte packet.
            if (startVertex < 0 || startVertex >= totalVertices ||
                (startVertex % 72) != 0)
                return false;
            int expectedCount = Math.Min(72, totalVertices - startVertex);
            if (chunkVertexCount <= 0 || chunkVertexCount != expectedCount ||
                (chunkVertexCount & 3) != 0)
                return false;
            if (sliceOffset < 0 || sliceOffset > slice.Length - chunkVertexCount)
                return false;
            // With at most 2048 vertices the highest index is 28, so this bound agrees with the
            // same check in TryDecodeHeader.
            int chunkIndex = startVertex / 72;
            if (chunkIndex < 0 || chunkIndex >= 29)
                return false;

            int total = PacketLength(chunkVertexCount);
            if (buffer.Length < total)
                return false;

            for (int v = 0; v < chunkVertexCount; v++)
            {
                if (!ValidateVertex(ref slice[sliceOffset + v]))
                    return false;
            }

            // Header layout: magic 0-3, fixed byte 4, slot 5, chunk vertex count 6, revision 7, Id
            // 8, Sequence 12, WireGunId 16. Module, Variant, Kind and Part at 18-21 are written as
            // the only values ValidateHeaderFields allows. Then come flags 22, shader 23, SpriteId
            // 24, frame total 26, chunk start 28, pattern 30, position 32-43, emission 44, tint
            // 48-51, sorting order 52, layer 54, a zero byte at 55, and floats at 56 and 60.
            WriteUInt32(buffer, 0, magic);
            buffer[4] = 121;
            buffer[5] = header.Slot;
            // The count fits in a byte because it is at most 72.
            buffer[6] = (byte)chunkVertexCount;
            buffer[7] = protocolRevision;
            WriteUInt32(buffer, 8, header.Id);
            WriteUInt32(buffer, 12, header.Sequence);
            WriteUInt16(buffer, 16, header.WireGunId);
            buffer[18] = 0;
            buffer[19] = 0;
            buffer[20] = 3;
            buffer[21] = 0;
            buffer[22] = header.Flags;
            buffer[23] = header.Shader;
            WriteUInt16(buffer, 24, header.SpriteId);
            WriteUInt16(buffer, 26, (ushort)totalVertices);
            WriteUInt16(buffer, 28, (ushort)startVertex);
            WriteUInt16(buffer, 30, header.Pattern);
            WriteSingle(buffer, 32, header.PosX);
            WriteSingle(buffer, 36, header.PosY);
            WriteSingle(buffer, 40, header.PosZ);
            WriteSingle(buffer, 44, header.Emission);
            buffer[48] = header.TintR;
            buffer[49] = header.TintG;
            buffer[50] = header.TintB;
            buffer[51] = header.TintA;
            WriteInt16(buffer, 52, header.SortingOrder);
            buffer[54] = header.Layer;
            buffer[55] = 0;
            WriteSingle(buffer, 56, header.BlackBullet);
            WriteSingle(buffer, 60, header.EmissiveColorPower);

            // Each 14-byte record holds three signed 16-bit offsets in 1/64 units, two unsigned
            // 16-bit UVs in 1/65535 units, then the R, G, B and A bytes.
            for (int i = 0; i < chunkVertexCount; i++)
            {
                int o = 64 + i * 14;
                CompatBeamVertex v = slice[sliceOffset + i];
                WriteInt16(buffer, o, QuantizeOffset(v.X));
                WriteInt16(buffer, o + 2, QuantizeOffset(v.Y));
                WriteInt16(buffer, o + 4, QuantizeOffset(v.Z));
                WriteUInt16(buffer, o + 6, QuantizeUv(v.U));
                WriteUInt16(buffer, o + 8, QuantizeUv(v.V));
                buffer[o + 10] = v.R;
                buffer[o + 11] = v.G;
                buffer[o + 12] = v.B;
                buffer[o + 13] = v.A;
            }

            writtenBytes = total;
            return true;
        }

        /// <summary>
        /// Parses a received header without touching the vertex records. Structural checks come
        /// first: magic, revision, count, total, aligned start, exact count, chunk index, exact
        /// length, a zero byte 55, and a sender slot that is in range and not local. Only then are
        /// fields copied and passed through ValidateHeaderFields and the wireMap gun id check. Once
        /// copying has begun, a false result can leave header partly filled, so callers must ignore
        /// header unless this returns true.
        /// </summary>
        internal static bool TryDecodeHeader(byte[] packet, int length, uint expectedMagic,
            byte expectedRevision, int maxPeers, int localSlot, CompatPickupWireMap wireMap,
            out CompatBeamMeshHeader header)
        {
            header = default(CompatBeamMeshHeader);
            if (packet == null || length < 64 || length > packet.Length)
                return false;
            if (ReadUInt32(packet, 0) != expectedMagic ||
                packet[4] != 121 ||
                packet[7] != expectedRevision)
                return false;

            int count = packet[6];
            int totalVertices = ReadUInt16(packet, 26);
            int startVertex = ReadUInt16(packet, 28);
            if (count <= 0 || count > 72 || (count & 3) != 0)
                return false;
            if (totalVertices <= 0 || totalVertices > 2048 ||
                (totalVertices & 3) != 0)
                return false;
            if (startVertex >= totalVertices || (startVertex % 72) != 0)
                return false;
            if (count != Math.Min(72, totalVertices - startVertex))
                return false;
            if (startVertex / 72 >= 29)
                return false;
            // An exact match is required, so trailing bytes and truncated chunks are rejected.
            // length may still be smaller than packet.Length when a larger buffer is reused.
            if (length != PacketLength(count))
                return false;
            if (packet[55] != 0)
                return false;
            byte packetSlot = packet[5];
            if (packetSlot > maxPeers || packetSlot == localSlot)
                return false;

            header.Slot = packetSlot;
            header.Count = (byte)count;
            header.Revision = packet[7];
            header.Id = ReadUInt32(packet, 8);
            header.Sequence = ReadUInt32(packet, 12);
            header.WireGunId = ReadUInt16(packet, 16);
            header.Module = packet[18];
            header.Variant = packet[19];
            header.Kind = packet[20];
            header.Part = packet[21];
            header.Flags = packet[22];
            header.Shader = packet[23];
            header.SpriteId = ReadUInt16(packet, 24);
            header.TotalVertices = (ushort)totalVertices;
            header.StartVertex = (ushort)startVertex;
            header.Pattern = ReadUInt16(packet, 30);
            header.PosX = ReadSingle(packet, 32);
            header.PosY = ReadSingle(packet, 36);
            header.PosZ = ReadSingle(packet, 40);
            header.Emission = ReadSingle(packet, 44);
            header.TintR = packet[48];
            header.TintG = packet[49];
            header.TintB = packet[50];
            header.TintA = packet[51];
            header.SortingOrder = ReadInt16(packet, 52);
            header.Layer = packet[54];
            header.BlackBullet = ReadSingle(packet, 56);
            header.EmissiveColorPower = ReadSingle(packet, 60);
            if (!ValidateHeaderFields(ref header, totalVertices, maxPeers))
                return false;
            if (!CompatBeamRelayPolicy.IsValidReceivedWireGunId(wireMap, header.WireGunId))
                return false;
            return true;
        }

        /// <summary>
        /// Checks only the position offsets of each record. UV and colour fields need no check
        /// because any 16-bit or 8-bit value decodes into a valid range.
        /// </summary>
        internal static bool ValidateChunkVertices(byte[] packet, int count)
        {
            if (packet == null || count <= 0 || packet.Length < PacketLength(count))
                return false;
            for (int i = 0; i < count; i++)
            {
                int o = 64 + i * 14;
                short x = ReadInt16(packet, o);
                short y = ReadInt16(packet, o + 2);
                short z = ReadInt16(packet, o + 4);
                if (!IsValidQuantizedOffset(x) || !IsValidQuantizedOffset(y) ||
                    !IsValidQuantizedOffset(z))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Validates every record before writing any, so a false result never leaves destination
        /// partly overwritten. Offsets are divided by 64, so raw 100 becomes 1.5625, and UVs by
        /// 65535, so raw 65535 becomes 1. Fields are assigned in place on the existing array
        /// elements.
        /// </summary>
        internal static bool TryDecodeChunkVertices(byte[] packet, int count,
            CompatBeamVertex[] destination, int destStart)
        {
            if (destination == null || destStart < 0 || count <= 0 ||
                destStart > destination.Length - count)
                return false;
            if (!ValidateChunkVertices(packet, count))
                return false;
            for (int i = 0; i < count; i++)
            {
                int o = 64 + i * 14;
                int target = destStart + i;
                destination[target].X = ReadInt16(packet, o) / 64f;
                destination[target].Y = ReadInt16(packet, o + 2) / 64f;
                destination[target].Z = ReadInt16(packet, o + 4) / 64f;
                destination[target].U = ReadUInt16(packet, o + 6) / 65535f;
                destination[target].V = ReadUInt16(packet, o + 8) / 65535f;
                destination[target].R = packet[o + 10];
                destination[target].G = packet[o + 11];
                destination[target].B = packet[o + 12];
                destination[target].A = packet[o + 13];
            }
            return true;
        }

        /// <summary>
        /// Decides whether a repeated chunk carries the data already stored. It quantizes the
        /// stored vertices again and compares raw wire values rather than floats. For offsets this
        /// is exact, because stored values came from raw / 64 and multiplying by 64 gives raw back.
        /// The receiver calls this only after ValidateChunkVertices has confirmed the packet holds
        /// count records.
        /// </summary>
        internal static bool SameChunkPayload(CompatBeamVertex[] stored, int start,
            byte[] packet, int count)
        {
            if (stored == null || start < 0 || start > stored.Length - count)
                return false;
            for (int i = 0; i < count; i++)
            {
                int o = 64 + i * 14;
                CompatBeamVertex v = stored[start + i];
                if (ReadInt16(packet, o) != QuantizeOffset(v.X) ||
                    ReadInt16(packet, o + 2) != QuantizeOffset(v.Y) ||
                    ReadInt16(packet, o + 4) != QuantizeOffset(v.Z) ||
                    ReadUInt16(packet, o + 6) != QuantizeUv(v.U) ||
                    ReadUInt16(packet, o + 8) != QuantizeUv(v.V) ||
                    v.R != packet[o + 10] || v.G != packet[o + 11] ||
                    v.B != packet[o + 12] || v.A != packet[o + 13])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares every field that shapes the rendered frame. It leaves out Slot and Id, which
        /// form the beam key, Sequence, which the caller has already matched, and Count,
        /// StartVertex and Revision. Float fields are compared with ==, which holds up here because
        /// decoded headers have already been checked to be finite.
        /// </summary>
        internal static bool SameFrameHeader(ref CompatBeamMeshHeader a, ref CompatBeamMeshHeader b)
        {
            return a.WireGunId == b.WireGunId && a.Kind == b.Kind &&
                a.Part == b.Part && a.Module == b.Module && a.Variant == b.Variant &&
                a.TotalVertices == b.TotalVertices && a.Pattern == b.Pattern &&
                a.SpriteId == b.SpriteId && a.Flags == b.Flags && a.Shader == b.Shader &&
                a.PosX == b.PosX && a.PosY == b.PosY && a.PosZ == b.PosZ &&
                a.SortingOrder == b.SortingOrder && a.Layer == b.Layer &&
                a.Emission == b.Emission && a.BlackBullet == b.BlackBullet &&
                a.EmissiveColorPower == b.EmissiveColorPower &&
                a.TintR == b.TintR && a.TintG == b.TintG && a.TintB == b.TintB &&
                a.TintA == b.TintA;
        }

        /// <summary>
        /// A looser match, used to decide whether a new frame continues the beam that is already
        /// active under the same key.
        /// </summary>
        internal static bool SameBeamIdentity(ref CompatBeamMeshHeader a, ref CompatBeamMeshHeader b)
        {
            return a.WireGunId == b.WireGunId && a.Kind == b.Kind && a.Part == b.Part;
        }

        /// <summary>
        /// Accepts exactly the range QuantizeOffset can output, -32703 to 32703. The int cast keeps
        /// Math.Abs away from short.MinValue.
        /// </summary>
        private static bool IsValidQuantizedOffset(short raw)
        {
            return raw != short.MinValue && Math.Abs((int)raw) <= 32703;
        }

        /// <summary>
        /// Scales to 1/64 units and rounds halves away from zero, so 1.5 becomes 96, 1/128 becomes
        /// 1 and -1/128 becomes -1. The clamp matters near the 511 limit: 510.999 * 64 rounds to
        /// 32704 and is pulled back to 32703.
        /// </summary>
        private static short QuantizeOffset(float value)
        {
            int raw = (int)Math.Round(value * 64d,
                MidpointRounding.AwayFromZero);
            if (raw > 32703)
                raw = 32703;
            else if (raw < -32703)
                raw = -32703;
            return (short)raw;
        }

        /// <summary>
        /// Maps [0, 1] onto 0 to 65535 with halves rounded away from zero, so 0.5 gives 32767.5 and
        /// becomes 32768. The clamp bounds the result to the ushort range.
        /// </summary>
        private static ushort QuantizeUv(float value)
        {
            int raw = (int)Math.Round(value * 65535d, MidpointRounding.AwayFromZero);
            if (raw < 0)
                raw = 0;
            else if (raw > 65535)
                raw = 65535;
            return (ushort)raw;
        }

        /// <summary>
        /// The writers are little-endian, low byte first, and built from shifts, so the host's byte
        /// order does not affect the wire form.
        /// </summary>
        private static void WriteUInt16(byte[] b, int o, ushort v)
        {
            b[o] = (byte)v;
            b[o + 1] = (byte)(v >> 8);
        }

        private static void WriteInt16(byte[] b, int o, short v)
        {
            b[o] = (byte)v;
            b[o + 1] = (byte)(v >> 8);
        }

        private static void WriteUInt32(byte[] b, int o, uint v)
        {
            b[o] = (byte)v;
            b[o + 1] = (byte)(v >> 8);
            b[o + 2] = (byte)(v >> 16);
            b[o + 3] = (byte)(v >> 24);
        }

        /// <summary>
        /// Moves the float's 32 bits into an int through FloatInt32 and writes them like any
        /// integer, so ReadSingle recovers the identical float.
        /// </summary>
        private static void WriteSingle(byte[] b, int o, float v)
        {
            var bits = new FloatInt32();
            bits.F = v;
            WriteUInt32(b, o, unchecked((uint)bits.I));
        }

        /// <summary>
        /// The readers mirror the writers. ReadInt16 reinterprets the 16 bits as signed, so the
        /// bytes FF FF read as -1.
        /// </summary>
        private static ushort ReadUInt16(byte[] b, int o)
        {
            return (ushort)(b[o] | (b[o + 1] << 8));
        }

        private static short ReadInt16(byte[] b, int o)
        {
            return (short)(b[o] | (b[o + 1] << 8));
        }

        private static uint ReadUInt32(byte[] b, int o)
        {
            return (uint)b[o] | ((uint)b[o + 1] << 8) |
                ((uint)b[o + 2] << 16) | ((uint)b[o + 3] << 24);
        }

        private static float ReadSingle(byte[] b, int o)
        {
            var bits = new FloatInt32();
            bits.I = unchecked((int)ReadUInt32(b, o));
            return bits.F;
        }

        /// <summary>
        /// Both fields sit at offset 0 and share storage, so writing F and reading I, or the
        /// reverse, reinterprets the same 32 bits without numeric conversion.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
        private struct FloatInt32
        {
            [System.Runtime.InteropServices.FieldOffset(0)]
            public float F;
            [System.Runtime.InteropServices.FieldOffset(0)]
            public int I;
        }
    }
}
