/*
 * Encodes friendly-fire events as a fixed 108-byte packet followed by a UTF-8 fire-goop name whose
 * byte length is stored at byte 39. Build writes every field in fixed positions. IsComplete checks
 * the size, the marker supplied by the caller, the message and the revision. TryRead then checks
 * ranges and finiteness and fills an Event. TryRead reads up to byte 107 and the name without
 * checking the length, so IsComplete must pass first.
 */
using System;
using System.Text;

namespace EtgMultiplayer
{
  internal static class ChallengeFriendlyFireWire
  {
    /// <summary>
    /// The kinds run from 1 to 7, and TryRead rejects values outside that range.
    /// </summary>
    internal const byte Message = 239,Arm = 1,Claim = 2,Blank = 3,Hit = 4,Stop = 5,HitAck = 6,StopAck = 7;
    internal const int Size = 108;
    /// <summary>
    /// The callers' names for the kinds above: what a client asks for, and the result that a
    /// blank makes on the host (a stop; a result is either a hit or a stop).
    /// </summary>
    internal enum RequestKind : byte { Arm = ChallengeFriendlyFireWire.Arm, Blank = ChallengeFriendlyFireWire.Blank }
    internal enum ResultKind : byte { Blank = ChallengeFriendlyFireWire.Stop }
    /// <summary>
    /// These are flag bits for byte 25. Any bit outside KnownFlags makes TryRead fail.
    /// </summary>
    internal const byte BlackBullet = 1,IgnoreDamageCaps = 2,Survive = 4,KnownFlags = BlackBullet | IgnoreDamageCaps | Survive;
    /// <summary>
    /// These are the bits allowed in the shot's Effects byte, which is stored at byte 31.
    /// </summary>
    internal const byte SpeedEffect = 1,DirectFire = 2,FireBullets = 4;
    internal struct Event
    {
      internal byte OwnerSlot,Kind; internal int Room; internal uint Generation,ShotId; internal float Damage;
      internal byte VictimSlot,Flags,DamageTypes; internal uint HitIndex;
      internal ShotData Source; internal float ContactX,ContactY,ShotX,ShotY,ShotZ,CenterX,CenterY;
    }
    internal struct ShotData
    {
      internal ushort Template; internal byte Module,Variant,Kind,Effects,FireSource,Flip;
      internal float Force,VelocityX,VelocityY,KnockbackX,KnockbackY,Angle,SpeedChance,FireChance,MotionX,MotionY;
      internal string FireGoop;
      // A shot variant's profile and its four values. The layout above has no room for them, so a
      // shot read from a packet has them 0 and names a variant by the top bits of its Kind alone.
      internal byte VariantProfile,VariantA,VariantB,VariantC,VariantD;
    }
    internal static byte[] Build(uint magic,byte revision,Event value)
    {
      // A null name is sent as an empty one, so the packet is exactly 108 bytes.
      byte[] fireGoop=Encoding.UTF8.GetBytes(value.Source.FireGoop??String.Empty);
      byte[] packet=new byte[Size+fireGoop.Length];
      Array.Copy(BitConverter.GetBytes(magic),packet,4); packet[4]=Message; packet[5]=value.OwnerSlot; packet[6]=value.Kind; packet[7]=revision;
      Array.Copy(BitConverter.GetBytes(value.Room),0,packet,8,4); Array.Copy(BitConverter.GetBytes(value.Generation),0,packet,12,4);
      Array.Copy(BitConverter.GetBytes(value.ShotId),0,packet,16,4); Array.Copy(BitConverter.GetBytes(value.Damage),0,packet,20,4);
      // HitIndex takes bytes 27 to 30, which leaves byte 31 for Effects.
      packet[24]=value.VictimSlot; packet[25]=value.Flags; packet[26]=value.DamageTypes; Array.Copy(BitConverter.GetBytes(value.HitIndex),0,packet,27,4);
      packet[31]=value.Source.Effects; Array.Copy(BitConverter.GetBytes(value.Source.Template),0,packet,32,2); packet[34]=value.Source.Module; packet[35]=value.Source.Variant; packet[36]=value.Source.Kind; packet[37]=value.Source.FireSource; packet[38]=value.Source.Flip; packet[39]=(byte)fireGoop.Length;
      Array.Copy(BitConverter.GetBytes(value.Source.Force),0,packet,40,4); Array.Copy(BitConverter.GetBytes(value.Source.VelocityX),0,packet,44,4);
      Array.Copy(BitConverter.GetBytes(value.Source.VelocityY),0,packet,48,4); Array.Copy(BitConverter.GetBytes(value.Source.KnockbackX),0,packet,52,4);
      Array.Copy(BitConverter.GetBytes(value.Source.KnockbackY),0,packet,56,4); Array.Copy(BitConverter.GetBytes(value.Source.Angle),0,packet,60,4);
      Array.Copy(BitConverter.GetBytes(value.Source.SpeedChance),0,packet,64,4); Array.Copy(BitConverter.GetBytes(value.Source.FireChance),0,packet,68,4);
      Array.Copy(BitConverter.GetBytes(value.ContactX),0,packet,72,4); Array.Copy(BitConverter.GetBytes(value.ContactY),0,packet,76,4);
      Array.Copy(BitConverter.GetBytes(value.ShotX),0,packet,80,4); Array.Copy(BitConverter.GetBytes(value.ShotY),0,packet,84,4); Array.Copy(BitConverter.GetBytes(value.ShotZ),0,packet,88,4);
      Array.Copy(BitConverter.GetBytes(value.Source.MotionX),0,packet,92,4); Array.Copy(BitConverter.GetBytes(value.Source.MotionY),0,packet,96,4);
      Array.Copy(BitConverter.GetBytes(value.CenterX),0,packet,100,4); Array.Copy(BitConverter.GetBytes(value.CenterY),0,packet,104,4);
      Array.Copy(fireGoop,0,packet,Size,fireGoop.Length); return packet;
    }
    internal static bool IsComplete(byte[] packet,uint magic,byte revision)
    {
      return IsCompleteSlice(new PacketSlice(packet),magic,revision);
    }

    internal static bool IsCompleteSlice(PacketSlice packet,uint magic,byte revision)
    {
      // The total length must equal 108 plus the name length at byte 39. For example, a 3-byte
      // name makes 111 bytes.
      if (packet.Length < Size || packet.Length != Size+packet[39]) return false;
      return packet.ReadUInt32(0)==magic && packet[4]==Message && packet[7]==revision;
    }
    internal static bool TryRead(byte[] packet,out Event value)
    {
      value=default(Event);
      // The owner and victim slots must lie in 0 to 3, and only known flag and effect bits may be
      // set. The shot kind and fire source must be 0 to 2, and the flip value 0 to 3.
      if (packet[6]<Arm || packet[6]>StopAck || packet[5]>3 || packet[24]>3 || (packet[25] & ~(byte)KnownFlags)!=0 || (packet[31] & ~(SpeedEffect|DirectFire|FireBullets))!=0 || packet[36]>2 || packet[37]>2 || packet[38]>3) return false;
      // Every kind except Arm and Hit counts as an acknowledgement here and must carry damage of
      // exactly 0. Arm and Hit need damage above 0 and at most 1000000.
      float damage=BitConverter.ToSingle(packet,20); bool acknowledgement=packet[6]==Claim || packet[6]==Blank || packet[6]==Stop || packet[6]==HitAck || packet[6]==StopAck;
      // A generation or shot id of 0 is rejected for every kind.
      if (BitConverter.ToUInt32(packet,12)==0 || BitConverter.ToUInt32(packet,16)==0 || Single.IsNaN(damage) || Single.IsInfinity(damage) || (acknowledgement ? damage!=0 : damage<=0 || damage>1000000f)) return false;
      // Arm and Hit must name a nonzero shot kind.
      if (!acknowledgement && packet[36]==0) return false;
      // Checks all 17 floats from byte 40 to 104; damage at byte 20 was checked above.
      for (int offset=40; offset<Size; offset+=4)
      {
        float number=BitConverter.ToSingle(packet,offset); if (Single.IsNaN(number) || Single.IsInfinity(number)) return false;
      }
      value.OwnerSlot=packet[5]; value.Kind=packet[6]; value.Room=BitConverter.ToInt32(packet,8); value.Generation=BitConverter.ToUInt32(packet,12); value.ShotId=BitConverter.ToUInt32(packet,16); value.Damage=damage; value.VictimSlot=packet[24]; value.Flags=packet[25]; value.DamageTypes=packet[26]; value.HitIndex=BitConverter.ToUInt32(packet,27);
      // The name is decoded from byte 108 for the length given at byte 39.
      value.Source=new ShotData{Template=BitConverter.ToUInt16(packet,32),Module=packet[34],Variant=packet[35],Kind=packet[36],Effects=packet[31],FireSource=packet[37],Flip=packet[38],Force=BitConverter.ToSingle(packet,40),VelocityX=BitConverter.ToSingle(packet,44),VelocityY=BitConverter.ToSingle(packet,48),KnockbackX=BitConverter.ToSingle(packet,52),KnockbackY=BitConverter.ToSingle(packet,56),Angle=BitConverter.ToSingle(packet,60),SpeedChance=BitConverter.ToSingle(packet,64),FireChance=BitConverter.ToSingle(packet,68),MotionX=BitConverter.ToSingle(packet,92),MotionY=BitConverter.ToSingle(packet,96),FireGoop=Encoding.UTF8.GetString(packet,Size,packet[39])};
      value.ContactX=BitConverter.ToSingle(packet,72); value.ContactY=BitConverter.ToSingle(packet,76); value.ShotX=BitConverter.ToSingle(packet,80); value.ShotY=BitConverter.ToSingle(packet,84); value.ShotZ=BitConverter.ToSingle(packet,88);
      value.CenterX=BitConverter.ToSingle(packet,100); value.CenterY=BitConverter.ToSingle(packet,104);
      return true;
    }
  }
}
