/*
 * Packs and checks fixed-layout binary frames of up to 16 sprite records tied to one enemy, and
 * keeps the newest accepted frame per enemy for replay. Encode validates a Frame and writes a
 * 16-byte header followed by one 44-byte record per sprite. TryRead reverses that and runs the
 * same ValidFrame check on the result. ValidRange checks a packet where it lies inside a larger
 * buffer without building objects, and can limit it to kind-1 records. Replay.Accept stores a
 * frame only when its sequence is newer than the one already held for that enemy.
 */
namespace EtgMultiplayer {
using System;
using System.Collections.Generic;

public static class BeholsterChargeWire {
    /// <summary>
    /// The message byte sits at header offset 4, and ValidHeader rejects any other value.
    /// </summary>
    public const byte Message = 178;
    /// <summary>
    /// Kind values 1 through 6 are the only ones ValidSprite accepts.
    /// </summary>
    public const byte Up = 1;
    public const byte Down = 2;
	public const byte MeduziMuzzle = 3;
	public const byte CannonEyeFlash = 4;
	public const byte CannonEyeLoop = 5;
	public const byte MimicIntro = 6;
    /// <summary>
    /// Header layout: 0-3 magic, 4 message, 5 zero, 6 record count, 7 revision, 8-11 sequence,
    /// 12-13 enemy, 14-15 zero.
    /// </summary>
    public const int HeaderSize = 16;
    /// <summary>
    /// Record layout: 0 id, 4 collection, 8 frame, 10 kind, 11 flags, then seven floats from 12 to
    /// 39 (X, Y, Z, angle, scale X, scale Y, height), and RGBA at 40-43.
    /// </summary>
    public const int RecordSize = 44;
    /// <summary>
    /// With 16 records the largest packet is 16 + 16*44 = 720 bytes.
    /// </summary>
    public const int MaxSprites = 16;
    /// <summary>
    /// Caps how many distinct enemies a Replay holds at once.
    /// </summary>
    public const int MaxOwners = 32;
    public const float SampleInterval = 1f/20f;
    public const float StaleAfter = .35f, EndReplayFor = .75f;

    /// <summary>
    /// Rejects NaN, infinities and anything beyond plus or minus limit; with float.MaxValue as the
    /// limit it only filters out non-finite values.
    /// </summary>
    static bool Finite(float value, float limit){return !float.IsNaN(value)&&!float.IsInfinity(value)&&Math.Abs(value)<=limit;}
    /// <summary>
    /// Collection must be nonzero and flags may use only the low three bits.
    /// </summary>
    static bool ValidSprite(uint collection,byte kind,byte flags,float x,float y,float z,float angle,float scaleX,float scaleY,float height){
        return collection!=0&&(flags&~7)==0&&(kind==1||kind==2||kind==3||kind==4||kind==5||kind==6)&&Finite(x,1e4f)&&Finite(y,1e4f)&&Finite(z,1e4f)&&Finite(angle,360f)&&
            Finite(scaleX,16f)&&Finite(scaleY,16f)&&Finite(height,128f);
    }
    public static bool ValidFrame(Frame frame){
        // Sequence zero counts as invalid, so a default Frame never passes.
        if(frame==null||frame.Sequence==0||frame.Sprites==null||frame.Sprites.Length>MaxSprites)return false;
        // Ids must be nonzero and unique within a frame; HashSet.Add returns false on a repeat.
        var ids=new HashSet<uint>();
        foreach(var s in frame.Sprites)
            if(s==null||s.Id==0||!ids.Add(s.Id)||!ValidSprite(s.Collection,s.Kind,s.Flags,s.X,s.Y,s.Z,s.Angle,s.ScaleX,s.ScaleY,s.Height))return false;
        return true;
    }
    public static byte[] Encode(Frame frame,byte revision){
        if(!ValidFrame(frame))return null;
        // The buffer size follows the record count exactly, e.g. 3 sprites give 16 + 3*44 = 148
        // bytes, the only length ValidHeader later accepts for a count of 3.
        var data=new byte[HeaderSize+frame.Sprites.Length*RecordSize];
        // Bytes 5, 14 and 15 stay zero from the new array, which matches what ValidHeader demands.
        Array.Copy(BitConverter.GetBytes((uint)1296520261),data,4);data[4]=Message;data[6]=(byte)frame.Sprites.Length;data[7]=revision;
        Array.Copy(BitConverter.GetBytes(frame.Sequence),0,data,8,4);Array.Copy(BitConverter.GetBytes(frame.Enemy),0,data,12,2);
        for(int i=0;i<frame.Sprites.Length;i++){
            var s=frame.Sprites[i];int o=HeaderSize+i*RecordSize;
            Array.Copy(BitConverter.GetBytes(s.Id),0,data,o,4);Array.Copy(BitConverter.GetBytes(s.Collection),0,data,o+4,4);Array.Copy(BitConverter.GetBytes(s.Frame),0,data,o+8,2);
            data[o+10]=s.Kind;data[o+11]=s.Flags;
            float[] values={s.X,s.Y,s.Z,s.Angle,s.ScaleX,s.ScaleY,s.Height};
            for(int f=0;f<values.Length;f++)Array.Copy(BitConverter.GetBytes(values[f]),0,data,o+12+f*4,4);
            data[o+40]=s.R;data[o+41]=s.G;data[o+42]=s.B;data[o+43]=s.A;
        }
        return data;
    }
    public static bool TryRead(byte[] data,byte revision,out Frame frame){
        // ValidHeader has already tied data.Length to the count byte, so the record loop below
        // cannot read past the end.
        frame=null;if(data==null||!ValidHeader(data,0,data.Length,revision,Message))return false;
        var result=new Frame{Enemy=BitConverter.ToUInt16(data,12),Sequence=BitConverter.ToUInt32(data,8),Sprites=new Sprite[data[6]]};
        for(int i=0;i<result.Sprites.Length;i++){int o=HeaderSize+i*RecordSize;result.Sprites[i]=new Sprite{
            Id=BitConverter.ToUInt32(data,o),Collection=BitConverter.ToUInt32(data,o+4),Frame=BitConverter.ToUInt16(data,o+8),Kind=data[o+10],Flags=data[o+11],
            X=BitConverter.ToSingle(data,o+12),Y=BitConverter.ToSingle(data,o+16),Z=BitConverter.ToSingle(data,o+20),Angle=BitConverter.ToSingle(data,o+24),
            ScaleX=BitConverter.ToSingle(data,o+28),ScaleY=BitConverter.ToSingle(data,o+MaxOwners),Height=BitConverter.ToSingle(data,o+36),
            R=data[o+40],G=data[o+41],B=data[o+42],A=data[o+43]
        };}
        // Field checks run only after parsing; one bad record rejects the whole frame and leaves
        // frame null.
        if(!ValidFrame(result))return false;frame=result;return true;
    }
    static bool ValidHeader(byte[] data,int offset,int length,byte revision,byte message){
        if(length<HeaderSize||BitConverter.ToUInt32(data,offset)!=1296520261)return false;
        if(data[offset+4]!=message||data[offset+5]!=0||data[offset+7]!=revision||data[offset+14]!=0||data[offset+15]!=0)return false;
        // A count above 16, or any extra or missing bytes, rejects the packet.
        int count=data[offset+6];return count<=MaxSprites&&length==HeaderSize+count*RecordSize;
    }
    public static bool Valid(byte[] data,byte revision){return data!=null&&ValidRange(data,0,data.Length,revision,Message);}
    /// <summary>
    /// Applies the same rules as TryRead to bytes starting at offset; eyesOnly further allows at
    /// most 8 records, each of kind 1.
    /// </summary>
    internal static bool ValidRange(byte[] data,int offset,int length,byte revision,byte message,bool eyesOnly=false){
        if(!ValidHeader(data,offset,length,revision,message)||BitConverter.ToUInt32(data,offset+8)==0||eyesOnly&&data[offset+6]>8)return false;
        int first=offset+HeaderSize;
        for(int record=first;record<offset+length;record+=RecordSize){
            uint id=BitConverter.ToUInt32(data,record);if(id==0||eyesOnly&&data[record+10]!=1||!ValidSprite(BitConverter.ToUInt32(data,record+4),data[record+10],
                data[record+11],BitConverter.ToSingle(data,record+12),BitConverter.ToSingle(data,record+16),BitConverter.ToSingle(data,record+20),BitConverter.ToSingle(data,record+24),
                BitConverter.ToSingle(data,record+28),BitConverter.ToSingle(data,record+MaxOwners),BitConverter.ToSingle(data,record+36)))return false;
            /// <summary>
            /// Duplicate ids are found by rescanning the earlier records, which stays cheap because
            /// there are at most 16.
            /// </summary>
            for(int previous=first;previous<record;previous+=RecordSize)if(BitConverter.ToUInt32(data,previous)==id)return false;
        }
        return true;
    }
    /// <summary>
    /// True only when now is not earlier than at and no more than 0.35 seconds later.
    /// </summary>
    public static bool Fresh(float at,float now){return Finite(at,float.MaxValue)&&Finite(now,float.MaxValue)&&now>=at&&now-at<=StaleAfter;}

    public sealed class Sprite{
        public uint Id,Collection;public ushort Frame;public byte Kind,Flags;
        /// <summary>
        /// Scales and colour default to 1 and 255, so a new Sprite has natural size and full
        /// opacity.
        /// </summary>
        public float X,Y,Z,Angle,Height;public float ScaleX=1,ScaleY=1;public byte R=255,G=255,B=255,A=255;
    }
    public sealed class Frame{public ushort Enemy;public uint Sequence;public Sprite[] Sprites=new Sprite[0];}
    /// <summary>
    /// Holds at most one entry per enemy: the newest accepted frame and the time it arrived.
    /// </summary>
    public sealed class Replay{
        public sealed class Entry{public Frame Frame;public float At;}
        readonly Dictionary<ushort,Entry> frames=new Dictionary<ushort,Entry>();
        public IEnumerable<KeyValuePair<ushort,Entry>> Entries{get{return frames;}}
        public bool Accept(Frame frame,float now,bool tombstoned){
            // Tombstoned frames are refused outright, whatever their sequence.
            if(!ValidFrame(frame)||tombstoned||!Finite(now,float.MaxValue))return false;
            Entry found;
            // The signed difference keeps order across wraparound: stored 0xFFFFFFFF and incoming
            // 1 give 2, which is accepted, while an equal or older sequence gives zero or less and
            // is dropped.
            if(frames.TryGetValue(frame.Enemy,out found)){if((int)(frame.Sequence-found.Frame.Sequence)<=0)return false;}
            else if(frames.Count>=MaxOwners)return false;
            frames[frame.Enemy]=new Entry{Frame=frame,At=now};return true;
        }
        public void Remove(ushort enemy){frames.Remove(enemy);}
        public void Clear(){frames.Clear();}
    }
}
}
