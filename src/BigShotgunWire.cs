/*
 * Serialises one frame of sprite placement into a fixed 88-byte packet and reads it back:
 * identity, floor, enemy Guid, sprite id, eleven transform floats and a layer. Build writes the
 * fields without any checks. ValidRange must pass before ReadValidated is called, because
 * ReadValidated reads from offset 0 and assumes the layout holds.
 */
namespace EtgMultiplayer {
using System;

internal sealed class BigShotgunFrame {
    internal byte Slot;internal bool End;internal uint Id,Sequence;internal int Floor,SpriteId,Layer;internal Guid Enemy;
    internal float X,Y,Z,Rotation,ScaleX,ScaleY,ScaleZ,OffsetX,OffsetY,OffsetZ,Height;
}
internal static class BigShotgunWire {
    internal const byte Message=110;internal const int Size=88;
    internal static byte[] Build(BigShotgunFrame frame,byte revision){
        // Layout: 0-3 magic, 4 message, 5 slot, 6 end flag, 7 revision, 8-11 id, 12-15 sequence,
        // 16-19 floor, 20-35 enemy Guid bytes.
        byte[] p=new byte[Size];BitConverter.GetBytes((uint)1296520261).CopyTo(p,0);p[4]=Message;p[5]=frame.Slot;p[6]=frame.End?(byte)1:(byte)0;p[7]=revision;
        BitConverter.GetBytes(frame.Id).CopyTo(p,8);BitConverter.GetBytes(frame.Sequence).CopyTo(p,12);BitConverter.GetBytes(frame.Floor).CopyTo(p,16);frame.Enemy.ToByteArray().CopyTo(p,20);
        // Sprite id sits at 36, then the eleven floats at 40 through 80 in field order, then the
        // layer at 84.
        BitConverter.GetBytes(frame.SpriteId).CopyTo(p,36);BitConverter.GetBytes(frame.X).CopyTo(p,40);BitConverter.GetBytes(frame.Y).CopyTo(p,44);BitConverter.GetBytes(frame.Z).CopyTo(p,48);
        BitConverter.GetBytes(frame.Rotation).CopyTo(p,52);BitConverter.GetBytes(frame.ScaleX).CopyTo(p,56);BitConverter.GetBytes(frame.ScaleY).CopyTo(p,60);BitConverter.GetBytes(frame.ScaleZ).CopyTo(p,64);
        BitConverter.GetBytes(frame.OffsetX).CopyTo(p,68);BitConverter.GetBytes(frame.OffsetY).CopyTo(p,72);BitConverter.GetBytes(frame.OffsetZ).CopyTo(p,76);
        BitConverter.GetBytes(frame.Height).CopyTo(p,80);BitConverter.GetBytes(frame.Layer).CopyTo(p,84);return p;
    }
    /// <summary>
    /// A null packet gives a length of 0, which fails the size check.
    /// </summary>
    internal static bool Valid(byte[] packet,byte revision){return ValidRange(packet,0,packet?.Length??0,revision);}
    internal static bool ValidRange(byte[] packet,int start,int packetLength,byte revision){
        // Requires slot 0-3, end flag 0 or 1, nonzero id and sequence, floor 0-65535, a
        // non-negative sprite id and layer 0-31.
        if(packet==null||packetLength!=Size||BitConverter.ToUInt32(packet,start)!=1296520261||packet[start+4]!=Message||packet[start+5]>3||packet[start+6]>1||
           packet[start+7]!=revision||BitConverter.ToUInt32(packet,start+8)==0||BitConverter.ToUInt32(packet,start+12)==0||BitConverter.ToInt32(packet,start+16)<0||
           BitConverter.ToInt32(packet,start+16)>65535||BitConverter.ToInt32(packet,start+36)<0||BitConverter.ToInt32(packet,start+84)<0||BitConverter.ToInt32(packet,start+84)>31)return false;
        // All-zero Guid bytes are rejected, matching the Guid.Empty check in ReadValidated.
        bool guid=false;for(int i=20;i<36;i++)guid|=packet[start+i]!=0;if(!guid)return false;
        // The eleven floats at offsets 40 to 80 only need to be finite; no range is enforced.
        for(int offset=40;offset<=80;offset+=4){float value=BitConverter.ToSingle(packet,start+offset);if(float.IsNaN(value)||float.IsInfinity(value))return false;}
        return true;
    }
    internal static BigShotgunFrame ReadValidated(byte[] packet){
        // Null is returned for Guid.Empty, so callers must handle null even after validation.
        byte[] raw=new byte[16];Array.Copy(packet,20,raw,0,raw.Length);var enemy=new Guid(raw);if(enemy==Guid.Empty)return null;
        return new BigShotgunFrame{Slot=packet[5],End=packet[6]!=0,Id=BitConverter.ToUInt32(packet,8),Sequence=BitConverter.ToUInt32(packet,12),Floor=BitConverter.ToInt32(packet,16),Enemy=enemy,SpriteId=BitConverter.ToInt32(packet,36),
            X=BitConverter.ToSingle(packet,40),Y=BitConverter.ToSingle(packet,44),Z=BitConverter.ToSingle(packet,48),Rotation=BitConverter.ToSingle(packet,52),ScaleX=BitConverter.ToSingle(packet,56),
            ScaleY=BitConverter.ToSingle(packet,60),ScaleZ=BitConverter.ToSingle(packet,64),OffsetX=BitConverter.ToSingle(packet,68),OffsetY=BitConverter.ToSingle(packet,72),OffsetZ=BitConverter.ToSingle(packet,76),
            Height=BitConverter.ToSingle(packet,80),Layer=BitConverter.ToInt32(packet,84)};
    }
}
}
