/*
 * Turns an enemy beam's mesh frame into one or more fixed-layout byte fragments, and checks and
 * decodes those fragments back into frames. A Frame holds a presentation header plus vertex and
 * index arrays. Encode splits the geometry into chunks of up to 44 vertices and 66 indices, and
 * every fragment repeats the full header; FragmentCount tells the sender how many chunk numbers to
 * request. On receipt, ValidFragment checks the bytes, TryRead builds a Frame holding one slice,
 * and ReadInto or MatchesSlice writes or compares a slice against a frame whose header equals the
 * fragment's. Replay keeps the newest accepted frame per beam id, and CanDraw decides whether that
 * frame is still fresh enough to render.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer {
public static class MimicBeamWire {
    public const byte Message = 186;
    /// <summary>
    /// Every fragment starts with a 104-byte header; each vertex takes 20 bytes and each index 2.
    /// The sorting layer name fills bytes 50 to 73.
    /// </summary>
    public const int HeaderSize = 104, SortingLayerNameSize = 24, VertexSize = 20, IndexSize = 2;
    /// <summary>
    /// 44 is a multiple of 4 and 66 a multiple of 3, so every full chunk holds whole quads and
    /// whole triangles, which the count % 4 and % 3 checks on decode rely on.
    /// </summary>
    public const int ChunkVertices = 44, ChunkIndices = 66;
    public const int MaxVertices = 1024, MaxIndices = 1536, MaxPendingFrames = 384, MaxPendingFramesPerEmitter = 8, MaxPendingBytes = 4194304;
    public const float PendingReassemblySeconds = .25f;
    /// <summary>
    /// Bit flags stored in Frame.Flags and in byte 5 of each fragment; ValidPresentation rejects
    /// any other bit.
    /// </summary>
    public const byte Visible = 1, FlipX = 2, FlipY = 4, Perpendicular = 8, Damaging = 16;
    public const float SampleInterval = .05f, StaleAfter = .35f, EndReplayFor = .75f; public const int MaxTracked = 512;
    /// <summary>
    /// True only for a real number whose magnitude is at most limit, so NaN and both infinities
    /// fail for every limit.
    /// </summary>
    internal static bool Finite(float value, float limit) => !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= limit;
    /// <summary>
    /// A frame with sequence 0 is never valid, because Replay and TryReadFragment also treat 0 as
    /// "no sequence".
    /// </summary>
    public static bool ValidFrame(Frame frame) {
        if (frame == null || frame.Sequence == 0) return false;
        return ValidGeometry(frame);
    }
    public static bool ValidGeometry(Frame frame) {
        if (!ValidHeader(frame)) return false;
        // A hidden frame carries no geometry, so only its header is checked.
        if ((frame.Flags & Visible) == 0) return true;
        if (frame.Vertices == null || frame.Indices == null) return false;
        int count = frame.Vertices.Length;
        // Vertices must come in whole groups of four, from 4 up to 1024.
        if (count < 4 || count > MaxVertices || count % 4 != 0) return false;
        if (frame.Indices.Length < 6 || frame.Indices.Length > MaxIndices || frame.Indices.Length % 3 != 0) return false;
        // Every index must point at an existing vertex, so the decoder can never read past the
        // vertex array.
        for (int i = 0; i < frame.Indices.Length; i++) if (frame.Indices[i] >= count) return false;
        for (int i = 0; i < count; i++) {
            MimicBeamVertex vertex = frame.Vertices[i];
            if (!Position(vertex.X) || !Position(vertex.Y) || !Position(vertex.Z)) return false;
            if (!Finite(vertex.NX, 1f) || !Finite(vertex.NY, 1f) || !Finite(vertex.NZ, 1f)) return false;
            // U and V must lie in 0..1 because they are scaled by 65535 into 16 bits on encode.
            if (!Finite(vertex.U, 1f) || !Finite(vertex.V, 1f) || vertex.U < 0f || vertex.V < 0f) return false;
        }
        return true;
    }
    /// <summary>
    /// Positions are scaled by 64 and stored as signed 16-bit values, so the upper bound is 32767 /
    /// 64 = 511.984375, while -512 maps exactly to -32768.
    /// </summary>
    static bool Position(float value) => Finite(value, 512f) && value <= 511.98438f;
    static bool ValidHeader(Frame frame) {
        if (frame == null || !ValidPresentation(frame.Flags, frame.Collection, frame.X, frame.Y, frame.Z, frame.Radius, frame.ScaleX, frame.ScaleY, frame.ScaleZ, frame.Layer, frame.SortingOrder)) return false;
        // A null name is accepted; otherwise the name may have at most 24 characters, all nonzero
        // and 7-bit ASCII, because bytes 50 to 73 store it with zero bytes as padding.
        if (frame.SortingLayerName != null) for (int i = 0; i < frame.SortingLayerName.Length; i++) if (i >= SortingLayerNameSize || frame.SortingLayerName[i] == 0 || frame.SortingLayerName[i] > 127) return false;
        return true;
    }
    /// <summary>
    /// Shared by frame validation and raw-fragment validation so both sides agree on header ranges.
    /// A visible frame needs a nonzero collection, layer stays within 0..31, and sortingOrder stays
    /// within -32768..32767 so it fits the signed 16-bit field.
    /// </summary>
    static bool ValidPresentation(byte flags, uint collection, float x, float y, float z, float radius, float scaleX, float scaleY, float scaleZ, byte layer, float sortingOrder) {
        return (flags & ~(Visible | FlipX | FlipY | Perpendicular | Damaging)) == 0 && ((flags & Visible) == 0 || collection != 0) &&
            Finite(x, 4096f) && Finite(y, 4096f) && Finite(z, 4096f) && Finite(radius, 16384f) && radius >= 0f &&
            Finite(scaleX, 32f) && Finite(scaleY, 32f) && Finite(scaleZ, 32f) && layer <= 31 && Finite(sortingOrder, 32768f) && sortingOrder <= 32767f;
    }
    /// <summary>
    /// Returns 0 for an invalid frame and 1 for a hidden one. Otherwise it returns whichever of the
    /// vertex or index arrays needs more chunks.
    /// </summary>
    public static int FragmentCount(Frame frame) {
        if (frame == null) return 0;
        if ((frame.Flags & Visible) == 0) return !ValidFrame(frame) ? 0 : 1;
        if (!ValidFrame(frame)) return 0;
        // Ceiling division. For example, 100 vertices and 150 indices give (143/44)=3 and
        // (215/66)=3 chunks. With 8 vertices and 132 indices it gives 2 chunks, and chunk 1 then
        // carries no vertices. At the limits, 1024 vertices and 1536 indices both need 24 chunks,
        // so the count fits the byte at offset 7.
        int vertexChunks = (frame.Vertices.Length + ChunkVertices - 1) / ChunkVertices;
        int indexChunks = (frame.Indices.Length + ChunkIndices - 1) / ChunkIndices;
        int count = Math.Max(vertexChunks, indexChunks);
        return count < 1 ? 1 : count;
    }
    /// <summary>
    /// Writes the low byte first. Negative values keep their two's-complement low 16 bits, and the
    /// decoder reads them back as Int16.
    /// </summary>
    static void WriteShort(byte[] data,int offset,int value){data[offset]=(byte)value;data[offset+1]=(byte)(value>>8);}
    /// <summary>
    /// Rounds half away from zero: 2.5 gives 3 and -2.5 gives -3.
    /// </summary>
    internal static int RoundToInt(float value){return value>=0?(int)(value+.5f):(int)(value-.5f);}
    /// <summary>
    /// Returns null for an invalid frame, a negative chunk, or a chunk past FragmentCount. A hidden
    /// frame yields only chunk 0, sent as a header-only fragment that reports one chunk.
    /// </summary>
    public static byte[] Encode(Frame frame, byte revision, int chunk) {
        if (frame == null || chunk < 0) return null;
        if ((frame.Flags & Visible) == 0) {
            if (chunk != 0 || !ValidFrame(frame)) return null;
            return EncodeFragment(frame, revision, 0, 0, 0, 0, 0, 1);
        }
        if (!ValidFrame(frame)) return null;
        int chunks = FragmentCount(frame);
        if (chunk >= chunks) return null;
        // The start is clamped to the array length, so a chunk past the end of the shorter array
        // gets a zero-length slice rather than an out-of-range start. The decoder demands this
        // exact start value.
        int startVertex = Math.Min(chunk * ChunkVertices, frame.Vertices.Length);
        int vertexCount = Math.Min(ChunkVertices, frame.Vertices.Length - startVertex);
        int startIndex = Math.Min(chunk * ChunkIndices, frame.Indices.Length);
        int indexCount = Math.Min(ChunkIndices, frame.Indices.Length - startIndex);
        return EncodeFragment(frame, revision, chunk, startVertex, vertexCount, startIndex, indexCount, chunks);
    }
    /// <summary>
    /// Layout: magic word, message id, flags, revision and chunk total in bytes 0 to 7; identity,
    /// transform, layer, shader, name, sorting order and color in bytes 8 to 79; chunk number and
    /// emitter slot in bytes 80 and 81; six 16-bit counts in bytes 82 to 93. Bytes 94 to 103 stay
    /// zero, and after the header come the vertex records and then the index slice.
    /// </summary>
    static byte[] EncodeFragment(Frame frame, byte revision, int chunk, int startVertex, int vertexCount, int startIndex, int indexCount, int chunks) {
        int length = HeaderSize + vertexCount * VertexSize + indexCount * IndexSize;
        int maximum = 1164;
        if (length > maximum) return null;
        byte[] data = new byte[length];
        Array.Copy(BitConverter.GetBytes(0x4D475445u), 0, data, 0, 4);
        data[4] = Message;data[5] = frame.Flags;data[6] = revision;data[7] = (byte)chunks;
        Array.Copy(BitConverter.GetBytes(frame.Sequence),0,data,8,4);
        Array.Copy(BitConverter.GetBytes(frame.EnemyId),0,data,12,2);
        Array.Copy(BitConverter.GetBytes(frame.SpriteId),0,data,14,2);
        Array.Copy(BitConverter.GetBytes(frame.Collection),0,data,16,4);
        Array.Copy(BitConverter.GetBytes(frame.X),0,data,20,4);Array.Copy(BitConverter.GetBytes(frame.Y),0,data,24,4);Array.Copy(BitConverter.GetBytes(frame.Z),0,data,28,4);
        Array.Copy(BitConverter.GetBytes(frame.Radius),0,data,32,4);Array.Copy(BitConverter.GetBytes(frame.ScaleX),0,data,36,4);Array.Copy(BitConverter.GetBytes(frame.ScaleY),0,data,40,4);Array.Copy(BitConverter.GetBytes(frame.ScaleZ),0,data,44,4);
        data[48]=frame.Layer;data[49]=frame.Shader;
        // The name is truncated to 24 characters. The rest of the field stays zero because new
        // byte arrays start zeroed, and the decoder reads that zero as the terminator.
        int name = frame.SortingLayerName == null ? 0 : frame.SortingLayerName.Length;
        if (name > SortingLayerNameSize) name = SortingLayerNameSize;
        for (int i = 0; i < name; i++) data[50 + i] = (byte)frame.SortingLayerName[i];
        // Only the rounded integer sorting order travels, so a fractional value does not survive a
        // round trip.
        Array.Copy(BitConverter.GetBytes((short)RoundToInt(frame.SortingOrder)), 0, data, 74, 2);
        data[76]=frame.ColorR;data[77]=frame.ColorG;data[78]=frame.ColorB;data[79]=frame.ColorA;
        data[80] = (byte)chunk;data[81] = frame.EmitterSlot;
        // Totals are written as zero for hidden frames, which ValidRange requires.
        int totalVertices = (frame.Flags & Visible)==0?0:frame.Vertices.Length;
        int totalIndices = (frame.Flags & Visible)==0?0:frame.Indices.Length;
        WriteShort(data,82,totalVertices);WriteShort(data,84,totalIndices);WriteShort(data,86,startVertex);WriteShort(data,88,startIndex);WriteShort(data,90,vertexCount);WriteShort(data,92,indexCount);
        for (int local = 0; local < vertexCount; local++) {
            int offset = HeaderSize + local * VertexSize;
            int vertex = startVertex + local;
            MimicBeamVertex item = frame.Vertices[vertex];
            // Positions become fixed point with 1/64 unit steps; for example, X = 1.3 gives
            // RoundToInt(83.2) = 83, which decodes to 1.296875.
            WriteShort(data, offset, RoundToInt(item.X * 64f));WriteShort(data, offset + 2, RoundToInt(item.Y * 64f));WriteShort(data, offset + 4, RoundToInt(item.Z * 64f));
            WriteShort(data, offset + 6, RoundToInt(item.U * 65535f));WriteShort(data, offset + 8, RoundToInt(item.V * 65535f));
            data[offset+10]=item.R;data[offset+11]=item.G;data[offset+12]=item.B;data[offset+13]=item.A;
            // Normals in -1..1 become -32767..32767, so short.MinValue never appears; ValidRange
            // rejects it as a normal component.
            WriteShort(data, offset + 14, RoundToInt(item.NX * 32767f));WriteShort(data, offset + 16, RoundToInt(item.NY * 32767f));WriteShort(data, offset + 18, RoundToInt(item.NZ * 32767f));
        }
        int indices = HeaderSize + vertexCount * VertexSize;
        for (int i = 0; i < indexCount; i++) WriteShort(data, indices + i * 2, frame.Indices[startIndex + i]);
        return data;
    }
    /// <summary>
    /// Decodes one fragment into a new Frame. The vertex and index arrays get their full totals,
    /// but only this fragment's slice is filled and the rest stay default. Reassembling a whole
    /// frame means applying the other fragments with ReadInto.
    /// </summary>
    public static bool TryRead(byte[] data, byte revision, out Frame frame) {
        frame = null;
        if (!ValidFragment(data, revision)) return false;
        // Repeats the header checks after ValidFragment so that the chunk byte and offsets used
        // below are known to be in range.
        if (data == null || data.Length < HeaderSize || BitConverter.ToUInt32(data, 0) != 0x4D475445u || data[4] != Message || data[6] != revision) return false;
        byte chunks = data[7]; int chunk = data[80]; if (chunks == 0 || chunk >= chunks) return false;
        int totalVertices = BitConverter.ToUInt16(data, 82), totalIndices = BitConverter.ToUInt16(data, 84), startVertex = BitConverter.ToUInt16(data, 86), startIndex = BitConverter.ToUInt16(data, 88), count = BitConverter.ToUInt16(data, 90), indexCount = BitConverter.ToUInt16(data, 92);
        // The name ends at the first zero byte or after 24 bytes.
        int nameLength = 0; while (nameLength < SortingLayerNameSize && data[50 + nameLength] != 0) nameLength++;
        Frame result = new Frame { Flags = data[5], Sequence = BitConverter.ToUInt32(data, 8), EnemyId = BitConverter.ToUInt16(data, 12), EmitterSlot = data[81], SpriteId = BitConverter.ToUInt16(data, 14), Collection = BitConverter.ToUInt32(data, 16), X = BitConverter.ToSingle(data, 20), Y = BitConverter.ToSingle(data, 24), Z = BitConverter.ToSingle(data, 28), Radius = BitConverter.ToSingle(data, 32), ScaleX = BitConverter.ToSingle(data, 36), ScaleY = BitConverter.ToSingle(data, 40), ScaleZ = BitConverter.ToSingle(data, 44), Layer = data[48], Shader = data[49], SortingLayerName = Encoding.ASCII.GetString(data, 50, nameLength), SortingOrder = BitConverter.ToInt16(data, 74), ColorR = data[76], ColorG = data[77], ColorB = data[78], ColorA = data[79] };
        if ((result.Flags & Visible) == 0) {
            result.Vertices = new MimicBeamVertex[0]; result.Indices = new ushort[0];
            // A hidden frame is accepted only when it is exactly one header long and all its
            // counts are zero.
            if (!ValidFrame(result) || count != 0 || indexCount != 0 || totalVertices != 0 || totalIndices != 0 || data.Length != HeaderSize) return false;
            frame = result; return true;
        }
        if (totalVertices < 4 || totalVertices > MaxVertices || totalVertices % 4 != 0) return false;
        if (totalIndices < 6 || totalIndices > MaxIndices || totalIndices % 3 != 0) return false;
        // Starts and counts must equal what Encode would compute for this chunk number, so any two
        // fragments of one frame cover disjoint slices and together cover the whole arrays.
        if (startVertex != Math.Min(chunk * ChunkVertices, totalVertices) || startIndex != Math.Min(chunk * ChunkIndices, totalIndices)) return false;
        if (count > ChunkVertices || count % 4 != 0 || count != Math.Min(ChunkVertices, totalVertices - startVertex)) return false;
        if (indexCount > ChunkIndices || indexCount % 3 != 0 || indexCount != Math.Min(ChunkIndices, totalIndices - startIndex)) return false;
        int expectedChunks = Math.Max((totalVertices + ChunkVertices - 1) / ChunkVertices, (totalIndices + ChunkIndices - 1) / ChunkIndices); if (chunks < 1 || chunks != expectedChunks) return false;
        if (data.Length != HeaderSize + count * VertexSize + indexCount * IndexSize) return false;
        // Arrays are sized from the header totals, which were range-checked above, so DecodeSlice
        // writes inside them.
        result.Vertices = new MimicBeamVertex[totalVertices]; result.Indices = new ushort[totalIndices];
        DecodeSlice(data,result,startVertex,count,startIndex,indexCount);
        frame = result; return true;
    }
    /// <summary>
    /// Decodes the vertex and index records that follow the header. With compareOnly set, it leaves
    /// target unchanged and returns false at the first value that differs from what target already
    /// holds. Otherwise it stores every value and returns true.
    /// </summary>
    static bool DecodeSlice(byte[] data,Frame target,int startVertex,int vertexCount,int startIndex,int indexCount,bool compareOnly=false) {
        // Decoding mirrors Encode's scaling, so a re-sent fragment compares equal to the values a
        // first decode stored, even though they differ slightly from the sender's floats.
        for(int local=0;local<vertexCount;local++){int offset=HeaderSize+local*VertexSize;int vertex=startVertex+local;MimicBeamVertex item=new MimicBeamVertex{X=BitConverter.ToInt16(data,offset)/64f,Y=BitConverter.ToInt16(data,offset+2)/64f,Z=BitConverter.ToInt16(data,offset+4)/64f,U=BitConverter.ToUInt16(data,offset+6)/65535f,V=BitConverter.ToUInt16(data,offset+8)/65535f,R=data[offset+10],G=data[offset+11],B=data[offset+12],A=data[offset+13],NX=BitConverter.ToInt16(data,offset+14)/32767f,NY=BitConverter.ToInt16(data,offset+16)/32767f,NZ=BitConverter.ToInt16(data,offset+18)/32767f};if(compareOnly){MimicBeamVertex old=target.Vertices[vertex];if(old.X!=item.X||old.Y!=item.Y||old.Z!=item.Z||old.U!=item.U||old.V!=item.V||old.R!=item.R||old.G!=item.G||old.B!=item.B||old.A!=item.A||old.NX!=item.NX||old.NY!=item.NY||old.NZ!=item.NZ)return false;}else target.Vertices[vertex]=item;}
        int indices=HeaderSize+vertexCount*VertexSize;for(int i=0;i<indexCount;i++){ushort value=BitConverter.ToUInt16(data,indices+i*2);if(compareOnly){if(target.Indices[startIndex+i]!=value)return false;}else target.Indices[startIndex+i]=value;}return true;
    }
    /// <summary>
    /// Besides decoding, this reruns frame validation on the result, including the per-vertex range
    /// checks and the bounds check on every index.
    /// </summary>
    public static bool Valid(byte[] data, byte revision) { Frame frame; return TryRead(data, revision, out frame) && ValidFrame(frame); }
    /// <summary>
    /// A null array is passed on with length 0, which fails the length check before any byte is
    /// read.
    /// </summary>
    public static bool TryReadFragment(byte[] data, byte revision, out ushort enemyId, out uint sequence, out int chunk, out int chunks, out int totalVertices, out int totalIndices) { return TryReadFragment(data,0,data == null ? 0 : data.Length,revision,out enemyId,out sequence,out chunk,out chunks,out totalVertices,out totalIndices); }
    /// <summary>
    /// Reads only the fields needed to route a fragment to its frame. It returns false on a short
    /// buffer, a wrong magic word, message id or revision, a chunk number outside the chunk total,
    /// or sequence 0.
    /// </summary>
    static bool TryReadFragment(byte[] data,int offset,int length,byte revision, out ushort enemyId, out uint sequence, out int chunk, out int chunks, out int totalVertices, out int totalIndices) {
        enemyId = 0; sequence = 0; chunk = 0; chunks = 0; totalVertices = 0; totalIndices = 0;
        if (length < HeaderSize || BitConverter.ToUInt32(data,offset) != 0x4D475445u || data[offset+4] != Message || data[offset+6] != revision) return false;
        chunks = data[offset+7]; chunk = data[offset+80]; if (chunks == 0 || chunk >= chunks) return false;
        enemyId = BitConverter.ToUInt16(data,offset+12); sequence = BitConverter.ToUInt32(data,offset+8); if (sequence == 0) return false;
        totalVertices = BitConverter.ToUInt16(data,offset+82); totalIndices = BitConverter.ToUInt16(data,offset+84);
        return true;
    }
    /// <summary>
    /// Checks a whole array as one fragment; ValidRange can also check a fragment embedded at an
    /// offset inside a larger buffer.
    /// </summary>
    public static bool ValidFragment(byte[] data, byte revision) { return data != null && ValidRange(data, 0, data.Length, revision); }
    internal static bool ValidRange(byte[] data, int offset, int length, byte revision) {
        int chunk,chunks,totalVertices,totalIndices; ushort enemyId; uint sequence;
        if (!TryReadFragment(data,offset,length,revision,out enemyId,out sequence,out chunk,out chunks,out totalVertices,out totalIndices)) return false;
        byte flags=data[offset+5];
        if (!ValidPresentation(flags,BitConverter.ToUInt32(data,offset+16),BitConverter.ToSingle(data,offset+20),BitConverter.ToSingle(data,offset+24),BitConverter.ToSingle(data,offset+28),BitConverter.ToSingle(data,offset+32),BitConverter.ToSingle(data,offset+36),BitConverter.ToSingle(data,offset+40),BitConverter.ToSingle(data,offset+44),data[offset+48],BitConverter.ToInt16(data,offset+74))) return false;
        // The trailing header bytes must be zero.
        for (int i = 94; i < HeaderSize; i++) if (data[offset+i] != 0) return false;
        // The name field must be 7-bit ASCII with nothing but zeros after the first zero byte.
        bool zero = false; for (int i = 50; i < 74; i++) { if (data[offset+i] == 0) zero = true; else if (zero || data[offset+i] > 127) return false; }
        // A hidden fragment must be the single, header-only chunk with every count and start equal
        // to zero.
        if ((flags & Visible) == 0) return chunk==0 && chunks==1 && totalVertices==0 && totalIndices==0 && BitConverter.ToUInt16(data,offset+86)==0 && BitConverter.ToUInt16(data,offset+88)==0 && BitConverter.ToUInt16(data,offset+90)==0 && BitConverter.ToUInt16(data,offset+92)==0 && length==HeaderSize;
        ushort count=BitConverter.ToUInt16(data,offset+90),indexCount=BitConverter.ToUInt16(data,offset+92);
        if (totalVertices<4 || totalVertices>MaxVertices || totalVertices%4!=0) return false;
        if (totalIndices<6 || totalIndices>MaxIndices || totalIndices%3!=0) return false;
        int startVertex=BitConverter.ToUInt16(data,offset+86),startIndex=BitConverter.ToUInt16(data,offset+88);
        if (startVertex!=Math.Min(chunk*ChunkVertices,totalVertices) || startIndex!=Math.Min(chunk*ChunkIndices,totalIndices)) return false;
        if (count>ChunkVertices || count%4!=0 || count!=Math.Min(ChunkVertices,totalVertices-startVertex)) return false;
        if (indexCount>ChunkIndices || indexCount%3!=0 || indexCount!=Math.Min(ChunkIndices,totalIndices-startIndex)) return false;
        int expected=Math.Max((totalVertices+ChunkVertices-1)/ChunkVertices,(totalIndices+ChunkIndices-1)/ChunkIndices);
        if (chunks!=expected) return false;
        if (length!=HeaderSize+count*VertexSize+indexCount*IndexSize) return false;
        // Only the three normal fields, at offsets 14, 16 and 18, are scanned for short.MinValue,
        // which Encode never produces for them.
        for (int i=0;i<count;i++) for (int field=14;field<VertexSize;field+=2) if (BitConverter.ToInt16(data,offset+HeaderSize+i*VertexSize+field)==short.MinValue) return false;
        // Each index in this slice must refer to a vertex below the frame's total, even one
        // carried by another fragment.
        int indices=offset+HeaderSize+count*VertexSize; for(int i=0;i<indexCount;i++) if (BitConverter.ToUInt16(data,indices+i*2)>=totalVertices) return false;
        return true;
    }
    /// <summary>
    /// ReadInto stores one fragment's slice into a frame allocated with matching totals.
    /// MatchesSlice checks, without writing, that a fragment agrees with data already stored, which
    /// lets a duplicate fragment be recognised.
    /// </summary>
    public static bool ReadInto(byte[] data,byte revision,Frame target,out int startVertex,out int vertexCount,out int startIndex,out int indexCount) {return ReadSlice(data,revision,target,out startVertex,out vertexCount,out startIndex,out indexCount,false);}    public static bool MatchesSlice(byte[] data,byte revision,Frame target) {int a,b,c,d;return ReadSlice(data,revision,target,out a,out b,out c,out d,true);}    
    /// <summary>
    /// The fragment must pass ValidFragment and have exactly the target's header, and the target's
    /// arrays must match the fragment's totals. For a hidden fragment no slice is touched; it
    /// succeeds only if the target has no geometry.
    /// </summary>
    static bool ReadSlice(byte[] data,byte revision,Frame target,out int startVertex,out int vertexCount,out int startIndex,out int indexCount,bool compareOnly){startVertex=vertexCount=startIndex=indexCount=0;if(target==null||!ValidFragment(data,revision))return false;if(!SameHeader(HeaderOnly(data),target))return false;if((data[5]&Visible)==0)return (target.Vertices==null||target.Vertices.Length==0)&&(target.Indices==null||target.Indices.Length==0);int totalVertices=BitConverter.ToUInt16(data,82),totalIndices=BitConverter.ToUInt16(data,84);if(target.Vertices==null||target.Indices==null||target.Vertices.Length!=totalVertices||target.Indices.Length!=totalIndices)return false;startVertex=BitConverter.ToUInt16(data,86);startIndex=BitConverter.ToUInt16(data,88);vertexCount=BitConverter.ToUInt16(data,90);indexCount=BitConverter.ToUInt16(data,92);return DecodeSlice(data,target,startVertex,vertexCount,startIndex,indexCount,compareOnly);}
    /// <summary>
    /// Compares BeamId, which includes the emitter slot, so fragments from another emitter of the
    /// same enemy never merge. SortingLayerName compares as strings, so a null name matches only a
    /// null name.
    /// </summary>
    static bool SameHeader(Frame a,Frame b){return a.BeamId==b.BeamId&&a.Sequence==b.Sequence&&a.Flags==b.Flags&&a.Collection==b.Collection&&a.SpriteId==b.SpriteId&&a.X==b.X&&a.Y==b.Y&&a.Z==b.Z&&a.Radius==b.Radius&&a.ScaleX==b.ScaleX&&a.ScaleY==b.ScaleY&&a.ScaleZ==b.ScaleZ&&a.Layer==b.Layer&&a.Shader==b.Shader&&a.SortingOrder==b.SortingOrder&&a.SortingLayerName==b.SortingLayerName&&a.ColorR==b.ColorR&&a.ColorG==b.ColorG&&a.ColorB==b.ColorB&&a.ColorA==b.ColorA;}
    /// <summary>
    /// Builds a geometry-free Frame from the header bytes with no validation beyond the length
    /// check; it returns null for a null or short buffer.
    /// </summary>
    public static Frame HeaderOnly(byte[] data){if(data==null||data.Length<HeaderSize)return null;int n=0;while(n<SortingLayerNameSize&&data[50+n]!=0)n++;return new Frame{Flags=data[5],Sequence=BitConverter.ToUInt32(data,8),EnemyId=BitConverter.ToUInt16(data,12),EmitterSlot=data[81],SpriteId=BitConverter.ToUInt16(data,14),Collection=BitConverter.ToUInt32(data,16),X=BitConverter.ToSingle(data,20),Y=BitConverter.ToSingle(data,24),Z=BitConverter.ToSingle(data,28),Radius=BitConverter.ToSingle(data,32),ScaleX=BitConverter.ToSingle(data,36),ScaleY=BitConverter.ToSingle(data,40),ScaleZ=BitConverter.ToSingle(data,44),Layer=data[48],Shader=data[49],SortingLayerName=Encoding.ASCII.GetString(data,50,n),SortingOrder=BitConverter.ToInt16(data,74),ColorR=data[76],ColorG=data[77],ColorB=data[78],ColorA=data[79]};}
    /// <summary>
    /// A frame is drawable only when it is visible, its actor is present, visible and not
    /// tombstoned, and no more than 0.35 seconds have passed since it was received. A clock earlier
    /// than receivedAt also refuses drawing.
    /// </summary>
    public static bool CanDraw(Frame frame,float receivedAt,float now,bool actorPresent,bool tombstoned,bool actorVisible) { return frame != null && actorPresent != false && !tombstoned && actorVisible != false && (frame.Flags & Visible) != 0 && !float.IsNaN(now) && !float.IsInfinity(now) && now>=receivedAt && now-receivedAt<=StaleAfter; }
    public sealed class Frame {
        /// <summary>
        /// BeamId packs the enemy id into the low 16 bits and the emitter slot into bits 16 to 23,
        /// so one enemy can have up to 256 separate beams.
        /// </summary>
        public ushort EnemyId; public byte EmitterSlot;public int BeamId { get { return EnemyId | (EmitterSlot << 16); } } public uint Sequence;
        public byte Flags;
        public bool IsVisible { get { return (Flags & Visible) != 0; } }
        /// <summary>
        /// Scale and color default to identity and opaque white, so a newly built frame draws
        /// unscaled and untinted.
        /// </summary>
        public ushort SpriteId; public uint Collection; public float X, Y, Z, Radius, ScaleX = 1f, ScaleY = 1f, ScaleZ = 1f; public byte Layer, Shader, ColorR = 255, ColorG = 255, ColorB = 255, ColorA = 255;
        public string SortingLayerName; public float SortingOrder;
        public MimicBeamVertex[] Vertices; public ushort[] Indices;
    }
    /// <summary>
    /// Keeps at most one entry per beam id, holding the latest accepted frame and the highest
    /// sequence seen for that beam.
    /// </summary>
    public sealed class Replay {
        readonly Dictionary<int, Entry> frames = new Dictionary<int, Entry>();
        public IEnumerable<KeyValuePair<int, Entry>> Entries { get { return frames; } }
        public int Count { get { return frames.Count; } }
        /// <summary>
        /// Sequences are compared with wraparound arithmetic: after 4294967295, sequence 1 gives a
        /// difference of 2 and counts as newer. Equal or older sequences are refused, and so is a
        /// new beam once 512 beams are tracked.
        /// </summary>
        public bool CanAcceptSequence(int beamId, uint sequence) {
            if (sequence == 0) return false;
            Entry existing; if (frames.TryGetValue(beamId, out existing)) {if ((int)(sequence-existing.Sequence)<=0) return false;}
            else if (frames.Count>=MaxTracked) return false;
            return true;
        }
        /// <summary>
        /// Stores the frame as the beam's entry and stamps it with now, which CanDraw later uses to
        /// judge staleness. A repeated, older or invalid frame leaves the entry unchanged.
        /// </summary>
        public bool Accept(Frame frame, float now, bool tombstoned) {
            if (!ValidFrame(frame) || tombstoned || float.IsNaN(now) || float.IsInfinity(now) || !CanAcceptSequence(frame.BeamId, frame.Sequence)) return false;
            frames[frame.BeamId] = new Entry { Frame = frame, Sequence = frame.Sequence, ReceivedAt = now }; return true;
        }
        /// <summary>
        /// Raises the beam's sequence watermark without storing a frame, so later fragments at or
        /// below that sequence are refused. A new entry created here keeps a null Frame, so readers
        /// of Entries must allow for that.
        /// </summary>
        public void RejectThrough(int beamId, uint sequence) {if(!CanAcceptSequence(beamId, sequence)) return;Entry entry;if(!frames.TryGetValue(beamId,out entry))frames[beamId]=entry=new Entry();entry.Sequence=sequence;}
        public void Remove(int beamId) { frames.Remove(beamId); }
        public void Clear() { frames.Clear(); }
        /// <summary>
        /// Sequence can move ahead of Frame.Sequence after RejectThrough. ReceivedAt is the
        /// caller's clock at Accept time.
        /// </summary>
        public sealed class Entry { public Frame Frame; public uint Sequence; public float ReceivedAt; }
    }
}
}
