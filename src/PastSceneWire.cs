/*
 * Serializes a scene frame (flags, layer and sorting values, two strings, float arrays, color
 * bytes, triangle lists and materials) into a little-endian body, splits it into fragments of at
 * most 1136 bytes behind a 28-byte header, and rebuilds and checks frames on the receiving side.
 * Senders call Encode, and can call WithSequence to restamp a cached packet set; receivers filter
 * each packet with ValidPacket and pass the survivors to one Assembler. The Assembler gathers
 * fragments per frame id, keeps only the newest sequence per id, and runs Decode once every
 * fragment has arrived. Decode reads fields back in exactly Encode's order, so the two must change
 * together, then applies per-kind shape checks and returns null on any mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace EtgMultiplayer
{
    public static class PastSceneWire
    {
        /// <summary>
        /// Byte 4 of every header: kinds for which IsControl is true travel as MsgPastSceneControl
        /// and all others as Message, and ValidPacketRange rejects a packet whose type disagrees
        /// with its kind.
        /// </summary>
        public const byte Message = 245,MsgPastSceneControl=250;
        /// <summary>
        /// MaxFrameBytes caps the serialized body; Encode checks it after writing, and
        /// ValidPacketRange checks it against the header's length field.
        /// </summary>
        public const int HeaderSize = 28, MaxFrameBytes = 512 * 1024;
        /// <summary>
        /// Frame kinds carried in header byte 5; validation accepts only the contiguous range View
        /// (1) to SequentialTransition (20), so a new kind must extend that range and Decode's
        /// expected-value table.
        /// </summary>
        public const byte View = 1,Mesh = 2,Particles = 3,Label = 4,Dialogue = 5,Warp = 6, FloorBreak = 7, Outcome = 8, Clockhair = 9, End = 10,
            Credits = 11, Door = 12, Camera = 13, Rigidbody = 14, Fog = 15, World = 16, Tunnel = 17, PitTiles = 18, Player = 19,
            SequentialTransition = 20;
        public const int MaxPitTileDimension = 256;
        [Flags]
        public enum ViewFlags{None=0,Ark=1,GunsHidden=2,HandsHidden=4,HostBodyHidden=8,AllPlayersHidden=16,FollowersHidden=32}
        /// <summary>
        /// One shared zero-length array per element type, used as the default for every empty Frame
        /// field and returned by the readers for zero counts, so empty data does not allocate.
        /// </summary>
        static class Empty<T>{internal static readonly T[] Items=new T[0];}
        /// <summary>
        /// Each thread keeps its own stream and writer, so Encode calls on different threads never
        /// share a buffer.
        /// </summary>
        [ThreadStatic] static EncodeWorkspace encodeWorkspace;
        sealed class EncodeWorkspace
        {
            internal readonly MemoryStream Stream=new MemoryStream();
            internal readonly BinaryWriter Writer;
            internal EncodeWorkspace()
            {
                // UTF-8 matches ByteReader.ReadString, which decodes the 7-bit length prefix and
                // UTF-8 bytes that BinaryWriter writes for strings.
                Writer=new BinaryWriter(Stream,Encoding.UTF8);
            }
        }
        /// <summary>
        /// Header layout per fragment: 0 magic, 4 type, 5 kind, 6 zero, 7 revision, 8 sequence, 12
        /// id, 16 floor, 18 fragment index, 20 fragment count, 22-23 zero, 24 body length, then the
        /// payload. Every string and array field of the frame must be non-null, since BinaryWriter
        /// and the length writes dereference them.
        /// </summary>
        public static byte[][] Encode(Frame frame, byte revision)
        {
            EncodeWorkspace workspace = encodeWorkspace ?? (encodeWorkspace = new EncodeWorkspace());
            MemoryStream ms=workspace.Stream;
            // Truncates the reused stream so bytes from the previous frame cannot leak into this
            // one.
            ms.SetLength(0);
            BinaryWriter w=workspace.Writer;
            // The finally drops this thread's workspace once the stream has grown past
            // MaxFrameBytes, so one oversized frame does not pin a large buffer; the next call
            // builds a fresh one.
            try {
            w.Write(frame.Visible);w.Write(frame.Layer);w.Write(frame.SortingLayer);w.Write(frame.SortingOrder);w.Write(frame.Source);w.Write(frame.Text);
            WriteFloats(w,frame.Values);WriteFloats(w,frame.Vertices);WriteFloats(w,frame.Uv);
            WriteFloats(w,frame.Uv2);WriteFloats(w,frame.Normals);
            w.Write(frame.Colors.Length);w.Write(frame.Colors);
            w.Write(frame.Triangles.Length);
            foreach(int[] subset in frame.Triangles){w.Write(subset.Length);foreach(int i in subset)w.Write(i);}
            w.Write(frame.Materials.Length);
            foreach(MaterialState m in frame.Materials){
                w.Write(m.Shader);w.Write(m.Texture);
                w.Write(m.Keywords.Length);foreach(string keyword in m.Keywords)w.Write(keyword);
                w.Write(m.Properties.Length);
                foreach(Property property in m.Properties){w.Write(property.Name);w.Write(property.Type);WriteFloats(w,property.Values);w.Write(property.Texture);}
            }
            } finally { if(ms.Capacity > MaxFrameBytes) encodeWorkspace=null; }
            int frameLength=(int)ms.Length;
            // An oversized frame is rejected whole rather than truncated; the check follows
            // serialization because only then is the size known.
            if(frameLength>MaxFrameBytes)throw new ArgumentException("Past scene frame exceeds budget");
            // GetBuffer exposes the stream's internal array without copying; it can be longer than
            // frameLength, so only the first frameLength bytes are sliced, and each slice is
            // copied out before the workspace is reused.
            byte[] frameBytes = ms.GetBuffer();
            const int payloadCapacity=1136;
            // Ceiling division: a 2500-byte body gives (2500+1135)/1136 = 3 fragments of 1136,
            // 1136 and 228 bytes, the last packet being 28+228 = 256 bytes long.
            int fragmentCount=(frameLength+payloadCapacity-1)/payloadCapacity;
            byte[][] packets=new byte[fragmentCount][];
            for(int offset=0;offset<fragmentCount;offset++){
                int fragmentStart=offset*payloadCapacity;
                int count=Math.Min(payloadCapacity,frameLength-fragmentStart);
                // A fresh array leaves bytes 6, 22 and 23 zero, which ValidPacketRange requires.
                byte[] packet=new byte[HeaderSize+count];
                WriteUInt32(packet,0,0x4D475445);
                packet[4]=IsControl(frame.Kind)?MsgPastSceneControl:Message;
                packet[5]=frame.Kind;
                packet[7]=revision;
                // ValidPacketRange rejects sequence 0, so a nonzero sequence must be stamped here
                // or later through WithSequence.
                WriteUInt32(packet,8,frame.Sequence);
                WriteUInt32(packet,12,frame.Id);
                WriteUInt16(packet,16,frame.Floor);
                WriteUInt16(packet,18,(ushort)offset);
                WriteUInt16(packet,20,(ushort)fragmentCount);
                WriteUInt32(packet,24,(uint)frameLength);
                Buffer.BlockCopy(frameBytes,fragmentStart,packet,HeaderSize,count);
                packets[offset]=packet;
            }
            return packets;
        }
        static void WriteUInt16(byte[] data,int offset,ushort value){data[offset]=(byte)value;data[offset+1]=(byte)(value>>8);}
        static void WriteUInt32(byte[] data,int offset,uint value){WriteUInt16(data,offset,(ushort)value);WriteUInt16(data,offset+2,(ushort)(value>>16));}
        /// <summary>
        /// Returns restamped clones so a cached packet set can be resent under a new sequence while
        /// the originals stay untouched; only bytes 8-11 change.
        /// </summary>
        internal static byte[][] WithSequence(byte[][] packets, uint sequence)
        {
            byte[][] copied=new byte[packets.Length][];
            for(int i=0;i<packets.Length;i++){ byte[] packet=(byte[])packets[i].Clone(); WriteUInt32(packet,8,sequence); copied[i]=packet; }
            return copied;
        }
        /// <summary>
        /// A null packet fails; otherwise the whole array must form exactly one fragment.
        /// </summary>
        public static bool ValidPacket(byte[] packet,byte revision){ return packet!=null&&ValidPacketRange(packet,0,packet.Length,revision); }
        internal static bool ValidPacketRange(byte[] packet,int offset,int count,byte revision)
        {
            // The payload must be 1 to 1136 bytes and the magic must match before any other header
            // byte is trusted.
            if(count<=HeaderSize||count>HeaderSize+1136||BitConverter.ToUInt32(packet,offset)!=0x4D475445)return false;
            byte type=packet[offset+4], kind=packet[offset+5];
            // The type must agree with IsControl(kind), reserved bytes 6, 22 and 23 must be zero,
            // the revision must equal the caller's, and the sequence must be nonzero.
            if ((type!=Message&&type!=MsgPastSceneControl)||kind<View||kind>SequentialTransition||type!=(IsControl(kind)?MsgPastSceneControl:Message)||packet[offset+6]!=0||packet[offset+7]!=revision||BitConverter.ToUInt32(packet,offset+8)==0||packet[offset+22]!=0||packet[offset+23]!=0)return false;
            int length=BitConverter.ToInt32(packet,offset+24),budget=1136;int fragmentCount=BitConverter.ToUInt16(packet,offset+20),index=BitConverter.ToUInt16(packet,offset+18);
            // The header must be self-consistent: fragment count equals the ceiling of
            // length/1136, the index is below it, and the packet size is exact for that index.
            // With length 2500, index 2 must be exactly 28+228 bytes and index 3 is rejected.
            // Assembler's array indexing depends on these checks.
            return length>0 && length<=MaxFrameBytes && fragmentCount==(length+budget-1)/budget && index<fragmentCount
                && count==HeaderSize+Math.Min(budget,length-index*budget);
        }
        /// <summary>
        /// Encode and ValidPacketRange both call this, so changing the set changes the wire type
        /// for those kinds on both sides.
        /// </summary>
        public static bool IsControl(byte kind){return kind==Warp||kind==FloorBreak||kind==Outcome||kind==End||kind==Dialogue||kind==World||kind==PitTiles||kind==SequentialTransition;}
        /// <summary>
        /// Writes an int count and then each value as a 4-byte float, the layout ReadFloats
        /// expects.
        /// </summary>
        static void WriteFloats(BinaryWriter writer,float[] values)
        { writer.Write(values.Length);foreach(double doubleValue in values){float value=(float)doubleValue;writer.Write(value);} }
        /// <summary>
        /// Caps arrays at 131072 floats, and ReadCount makes sure count*4 bytes remain before
        /// anything is allocated.
        /// </summary>
        static float[] ReadFloats(ref ByteReader reader)
        { int count=ReadCount(ref reader,131072,4);return reader.ReadFloatArray(count); }
        /// <summary>
        /// Rejects negative counts, counts above maximum, and counts whose minimum size
        /// (count*width, computed as long to avoid overflow) exceeds the unread bytes, so a forged
        /// count cannot trigger a large allocation. Width is a lower bound per element: 1 for
        /// strings and bytes, 4 for ints, floats and nested arrays.
        /// </summary>
        static int ReadCount(ref ByteReader reader,int maximum,int width)
        { int value=reader.ReadInt32();if(value<0||value>maximum||(long)value*width>reader.Remaining)throw new InvalidDataException();return value;}
        /// <summary>
        /// A zero count reuses the shared empty array.
        /// </summary>
        static T[] ReadArray<T>(int count)
        { return count==0?Empty<T>.Items:new T[count]; }
        /// <summary>
        /// Reader exceptions propagate to Assembler.Accept, which turns them into null, while shape
        /// mismatches found after reading return null directly.
        /// </summary>
        static Frame Decode(byte[] body,int bodyLength,byte kind,ushort floor,uint id,uint sequence)
        {
            ByteReader r=new ByteReader(body,bodyLength);Frame f=new Frame{Kind=kind,Floor=floor,Id=id,Sequence=sequence,Visible=r.ReadBoolean(),Layer=r.ReadInt32(),SortingLayer=r.ReadInt32(),SortingOrder=r.ReadInt32(),Source=r.ReadString(),Text=r.ReadString(),Values=ReadFloats(ref r),Vertices=ReadFloats(ref r),Uv=ReadFloats(ref r),Uv2=ReadFloats(ref r),Normals=ReadFloats(ref r)};
            {int count=ReadCount(ref r,MaxFrameBytes,1);f.Colors=count==0?Empty<byte>.Items:r.ReadBytes(count);}
            // At most 32 triangle subsets, each an int count followed by that many ints.
            f.Triangles=ReadArray<int[]>(ReadCount(ref r,32,4));for(int i=0;i<f.Triangles.Length;i++){int count=ReadCount(ref r,131072,4);f.Triangles[i]=r.ReadInt32Array(count);}
            f.Materials=ReadArray<MaterialState>(ReadCount(ref r,32,4));
            for(int i=0;i<f.Materials.Length;i++){MaterialState m=new MaterialState{Shader=r.ReadString(),Texture=r.ReadString()};m.Keywords=ReadArray<string>(ReadCount(ref r,128,1));for(int k=0;k<m.Keywords.Length;k++)m.Keywords[k]=r.ReadString();
                m.Properties=ReadArray<Property>(ReadCount(ref r,64,1));
                // Property Type selects the value shape: 0 carries one float, 1 carries four, 2
                // carries none; any other type or a mismatched count fails the whole frame.
                for(int j=0;j<m.Properties.Length;j++){Property p=new Property{Name=r.ReadString(),Type=r.ReadByte(),Values=ReadFloats(ref r),Texture=r.ReadString()};if(p.Type>2||(p.Type==0&&p.Values.Length!=1)||(p.Type==1&&p.Values.Length!=4)||(p.Type==2&&p.Values.Length!=0))throw new InvalidDataException();m.Properties[j]=p;}
                f.Materials[i]=m;}
            // Leftover bytes mean the body does not match this layout, so the frame is dropped;
            // Layer must also lie in 0..31.
            if(r.Position!=r.Length || f.Layer<0 || f.Layer>31)return null;
            // Required length of Values per kind; kinds not listed (Mesh and Particles) need 9,
            // and End needs none. Any change to what a kind puts in Values must change its count
            // here as well.
            int expected=kind==Clockhair?8:kind==Outcome?6:kind==FloorBreak?2:kind==Warp?3:kind==View?26:kind==Dialogue?4:kind==Credits?8:kind==Label?6:kind==SequentialTransition?4:kind==Player?5:kind==PitTiles?5:kind==World?2:kind==Fog?3:kind==Rigidbody?6:kind==Camera?21:kind==Door?2:kind==Tunnel?23:kind==End?0:9;
            if(f.Values.Length!=expected)return null;
            // Values[25] of a View must be a whole number from 0 to 63, so it fits in six bits.
            if(kind==View && (f.Values[25]<0 || f.Values[25]>63 || f.Values[25]!=(int)f.Values[25]))return null;
            // Both World values must be exactly 0 or 1.
            if(kind==World && ((f.Values[0]!=0&&f.Values[0]!=1)||(f.Values[1]!=0&&f.Values[1]!=1)))return null;
            if(kind==Mesh)
            {
                // Vertices hold three floats each: with 12 floats there are 4 vertices, so Uv must
                // hold 8 floats, Uv2 0 or 8, Normals 0 or 12, and Colors 0 or 16 bytes; there must
                // also be one triangle subset per material.
                int vertices=f.Vertices.Length/3;
                if(f.Vertices.Length%3!=0||f.Uv.Length!=vertices*2||(f.Uv2.Length!=0&&f.Uv2.Length!=vertices*2)||(f.Normals.Length!=0&&f.Normals.Length!=vertices*3)||(f.Colors.Length!=0&&f.Colors.Length!=vertices*4)||f.Triangles.Length!=f.Materials.Length)return null;
                foreach(int[] subset in f.Triangles)
                {
                    // Each subset must hold whole triangles, and every index must point at an
                    // existing vertex.
                    if(subset.Length%3!=0)return null;
                    foreach(int index in subset)if(index<0||index>=vertices)return null;
                }
            }
            // Particles use blocks of ten floats in Vertices with four color bytes per block and
            // exactly one material; 30 floats need 12 color bytes.
            if(kind==Particles && (f.Vertices.Length%10!=0 || f.Colors.Length!=(f.Vertices.Length/10)*4 || f.Materials.Length!=1))return null;
            return f;
        }
        /// <summary>
        /// Feed it only packets that passed ValidPacket with the same revision: Accept reads header
        /// fields and indexes by fragment number without bounds checks of its own. It takes no
        /// locks, so calls on one instance must not overlap.
        /// </summary>
        public sealed class Assembler
        {
            /// <summary>
            /// Body collects payloads, Received marks which fragment indexes have arrived, and
            /// Count tallies the distinct ones.
            /// </summary>
            sealed class Pending {public uint Sequence;public ushort Floor;public byte Kind;public byte[] Body;public bool[] Received;public int BodyLength,Fragments,Count;}
            /// <summary>
            /// In-progress frame per id; at most one sequence per id is gathered at a time.
            /// </summary>
            readonly Dictionary<uint,Pending>pending=new Dictionary<uint,Pending>();
            /// <summary>
            /// Last successfully decoded sequence per id, used to drop stale and repeated frames.
            /// </summary>
            readonly Dictionary<uint,uint>applied=new Dictionary<uint,uint>();
            readonly Stack<Pending>pendingPool=new Stack<Pending>();
            readonly List<byte[]>bodyPool=new List<byte[]>();
            readonly List<bool[]>receivedPool=new List<bool[]>();
            /// <summary>
            /// Each pool keeps at most eight items; extras are left to the garbage collector.
            /// </summary>
            const int MaxPooledItems=8;
            Pending RentPending(uint sequence,ushort floor,byte kind,int bodyLength,int fragmentCount){Pending entry=pendingPool.Count>0?pendingPool.Pop():new Pending();entry.Sequence=sequence;entry.Floor=floor;entry.Kind=kind;entry.Count=0;entry.BodyLength=bodyLength;entry.Fragments=fragmentCount;entry.Body=RentBody(bodyLength);entry.Received=RentReceived(fragmentCount);return entry;}
            /// <summary>
            /// Bodies are pooled by power-of-two capacity and not cleared, because fragments
            /// overwrite every byte up to BodyLength before Decode, and Decode reads no further.
            /// </summary>
            byte[] RentBody(int bodyLength){int capacity=PooledCapacity(bodyLength);for(int i=bodyPool.Count-1;i>=0;i--)if(bodyPool[i].Length==capacity){byte[] body=bodyPool[i];bodyPool.RemoveAt(i);return body;}return new byte[capacity];}
            /// <summary>
            /// Only the first fragmentCount flags are cleared, since only those indexes are read or
            /// set for this entry.
            /// </summary>
            bool[] RentReceived(int fragmentCount){int capacity=PooledCapacity(fragmentCount);for(int i=receivedPool.Count-1;i>=0;i--)if(receivedPool[i].Length==capacity){bool[] received=receivedPool[i];receivedPool.RemoveAt(i);Array.Clear(received,0,fragmentCount);return received;}return new bool[capacity];}
            /// <summary>
            /// Rounds up to a power of two so nearby sizes share pooled arrays: 2500 becomes 4096,
            /// 3 becomes 4, and 1 stays 1.
            /// </summary>
            static int PooledCapacity(int length){int capacity=1;while(capacity<length)capacity<<=1;return capacity;}
            /// <summary>
            /// Nulls the entry's references after pooling its arrays, so a stale entry cannot write
            /// into an array now rented by another.
            /// </summary>
            void ReturnPending(Pending entry)
            {
                if(entry==null)return;
                if(entry.Body!=null&&bodyPool.Count<MaxPooledItems)bodyPool.Add(entry.Body);
                if(entry.Received!=null&&receivedPool.Count<MaxPooledItems)receivedPool.Add(entry.Received);
                entry.Body=null;entry.Received=null;entry.Count=0;
                if(pendingPool.Count<MaxPooledItems)pendingPool.Push(entry);
            }
            public Frame Accept(byte[] packet)
            { return Accept(packet,false); }
            internal Frame Accept(byte[] packet,bool reapply)
            {
                uint id=BitConverter.ToUInt32(packet,12),sequence=BitConverter.ToUInt32(packet,8);
                uint latest;
                // Sequences are ordered by their wrapped signed difference, which survives uint
                // rollover: latest 0xFFFFFFFF and sequence 1 give d = 2, so the new one counts as
                // newer. Older frames are dropped, and the same sequence is dropped unless reapply
                // asks to decode it again.
                if(applied.TryGetValue(id,out latest)){int d=(int)(sequence-latest);if(d<0||(d==0&&!reapply))return null;}
                // A packet for a newer sequence replaces an older partial frame and returns its
                // arrays to the pools; a packet older than the one being gathered is dropped, so a
                // late fragment cannot restart an outdated frame.
                Pending entry; if(!pending.TryGetValue(id,out entry)||entry.Sequence!=sequence){if(entry!=null&&(int)(sequence-entry.Sequence)<=0)return null;if(entry!=null)ReturnPending(entry);entry=RentPending(sequence,BitConverter.ToUInt16(packet,16),packet[5],BitConverter.ToInt32(packet,24),BitConverter.ToUInt16(packet,20));pending[id]=entry;}
                // Fragments of one sequence must agree on kind, floor and body length; a
                // mismatching packet is dropped without disturbing the fragments already gathered.
                if(entry.Kind!=packet[5]||entry.Floor!=BitConverter.ToUInt16(packet,16)||entry.BodyLength!=BitConverter.ToInt32(packet,24))return null;
                int fragment=BitConverter.ToUInt16(packet,18);
                // Duplicate fragments are ignored, so Count only tallies distinct indexes.
                if(entry.Received[fragment])return null;
                // Each fragment lands at index*1136, the same slicing Encode used.
                Array.Copy(packet,HeaderSize,entry.Body,fragment*1136,packet.Length-HeaderSize);entry.Received[fragment]=true;entry.Count++;
                if(entry.Count!=entry.Fragments)return null;
                // Removed before decoding, so a failed decode also discards the partial state.
                pending.Remove(id);
                Frame frame=null;
                // Reader errors become a null frame, the entry always goes back to the pool, and
                // applied changes only on success, so after a failed decode the same sequence can
                // be gathered again.
                try{ frame=Decode(entry.Body,entry.BodyLength,entry.Kind,entry.Floor,id,sequence); }
                catch(InvalidDataException){ frame=null; }
                catch(IOException){ frame=null; }
                catch(ArgumentException){ frame=null; }
                finally{ ReturnPending(entry); }
                if(frame!=null)applied[id]=sequence;return frame;
            }
            /// <summary>
            /// Drops all partial frames and the whole sequence history, so afterwards any sequence
            /// for any id is accepted again.
            /// </summary>
            public void Clear(){foreach(Pending entry in pending.Values)ReturnPending(entry);pending.Clear();applied.Clear();}
        }
        /// <summary>
        /// Bounded reader over the first length bytes of a pooled body; it never reads past length
        /// even when the array is longer.
        /// </summary>
        struct ByteReader
        {
            readonly byte[] data;readonly int length;public int Position;public ByteReader(byte[] data,int length){this.data=data;this.length=length;Position=0;}
            public int Remaining{get{return length-Position;}}public int Length{get{return length;}}
            public byte ReadByte(){if(Position>=length)throw new EndOfStreamException();return data[Position++];}
            public bool ReadBoolean(){return ReadByte()!=0;}
            /// <summary>
            /// Builds an int from four bytes, low byte first, the order BinaryWriter uses.
            /// </summary>
            public int ReadInt32(){if(Position+4>length)throw new EndOfStreamException();int p=Position;Position=p+4;return data[p]|data[p+1]<<8|data[p+2]<<16|data[p+3]<<24;}
            /// <summary>
            /// Decodes BinaryWriter's 7-bit length prefix: each byte adds 7 bits and a set high bit
            /// means another follows, so bytes 0x96 0x01 give 22 + (1&lt;&lt;7) = 150; more than
            /// five prefix bytes fail. A negative length or one beyond the remaining bytes then
            /// fails before decoding.
            /// </summary>
            public string ReadString(){int bytes=0,shift=0;while(true){if(shift>=35)throw new InvalidDataException();byte b=ReadByte();bytes|=(b&0x7F)<<shift;if((b&0x80)==0)break;shift+=7;}
                if(bytes<0 || bytes>Remaining){throw new EndOfStreamException();}
                if(bytes==0)return string.Empty;
                string value=Encoding.UTF8.GetString(data,Position,bytes);Position+=bytes;return value;}
            /// <summary>
            /// Copies the bytes out, so the returned array does not share the pooled body.
            /// </summary>
            public byte[] ReadBytes(int count){if(count==0)return Empty<byte>.Items;if(count<0||count>Remaining)throw new EndOfStreamException();byte[] values=new byte[count];Buffer.BlockCopy(data,Position,values,0,count);Position+=count;return values;}
            public float[] ReadFloatArray(int count)
            {
                if(count==0)return Empty<float>.Items;
                // ReadCount has already capped count, so count*4 stays in range.
                int byteCount=count*4;
                if(count<0||byteCount>Remaining)throw new EndOfStreamException();
                // Floats are copied as raw bytes, and then any NaN or infinity rejects the frame.
                float[] values=new float[count];Buffer.BlockCopy(data,Position,values,0,byteCount);Position+=byteCount;
                for(int i=0;i<count;i++){float value=values[i];if(float.IsNaN(value)||float.IsInfinity(value))throw new InvalidDataException();}
                return values;
            }
            public int[] ReadInt32Array(int count)
            {
                if(count==0)return Empty<int>.Items;
                int byteCount=count*4;
                if(count<0||byteCount>Remaining)throw new EndOfStreamException();
                // For Mesh frames, Decode range-checks these indices afterwards.
                int[] values=new int[count];Buffer.BlockCopy(data,Position,values,0,byteCount);Position+=byteCount;return values;
            }
        }
        public sealed class Property { public string Name;public byte Type;public float[] Values=Empty<float>.Items;public string Texture="";}
        public sealed class MaterialState { public string Shader="",Texture="";public string[] Keywords=Empty<string>.Items;public Property[] Properties=Empty<Property>.Items; }
        /// <summary>
        /// Every string and array starts non-null, so a default frame can be encoded; Kind, Floor,
        /// Id and Sequence travel in the packet header, not in the body.
        /// </summary>
        public sealed class Frame
        {
            public byte Kind;public ushort Floor;public uint Id,Sequence;public bool Visible;public int Layer,SortingLayer,SortingOrder;public string Source="",Text="";
            public float[] Values=Empty<float>.Items,Vertices=Empty<float>.Items,Uv=Empty<float>.Items,Uv2=Empty<float>.Items,Normals=Empty<float>.Items;public byte[] Colors=Empty<byte>.Items;
            public int[][] Triangles=Empty<int[]>.Items;public MaterialState[] Materials=Empty<MaterialState>.Items;
        }
    }
}
