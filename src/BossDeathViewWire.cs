/*
 * Checks 48-byte boss death-view packets, and keeps the newest one accepted for a single id and
 * room. BossDeathViewStream ties each accepted packet to a BossPresentationLifetime that decides
 * when the view ends.
 */
using System;
namespace EtgMultiplayer {
 public static class BossDeathViewWire {
  public const byte MsgBossDeathView=175; public const int Size=48; public const byte Active=1, Locked=2;
  public static bool Valid(byte[] data, byte revision){return ValidRange(data,0,data==null?0:data.Length,revision);}
  /// <summary>
  /// State byte 5 may be 0, Active, or Active plus Locked (3); Locked alone fails. The ints at 16
  /// and 20 lie within ±10000, and the floats at 24 and 28 within ±10000. The floats at 32 and 36
  /// lie in 0.1..10, and the float at 40 in 0..1.
  /// </summary>
  internal static bool ValidRange(byte[] data, int packetOffset, int packetLength, byte revision) { if(data==null||packetLength!=Size||BitConverter.ToUInt32(data,packetOffset)!=0x4D475445||data[packetOffset + 4]!=MsgBossDeathView||((data[packetOffset+5]!=0 && data[packetOffset+5]!=Active && data[packetOffset+5]!=3) || data[packetOffset+6]!=0||data[packetOffset+7]!=revision||BitConverter.ToUInt32(data,packetOffset+8)==0|| data[packetOffset+14]!=0||data[packetOffset+15]!=0))return false; for(int i=16;i<=20;i+=4){if(BitConverter.ToInt32(data,packetOffset+i)<-10000||BitConverter.ToInt32(data,packetOffset+i)>10000)return false;} for(int i=24;i<=40;i+=4){float v=BitConverter.ToSingle(data,packetOffset+i),lo=i<32?-10000f:i<40?.1f:0f,hi=i<32?10000f:i<40?10f:1f;if(float.IsNaN(v)||float.IsInfinity(v)||v<lo||v>hi)return false;} return true;}
 }
 public sealed class BossDeathViewStream {
  public readonly int Id,RoomX,RoomY;private readonly BossPresentationLifetime lifetime;private uint sequence;
  public byte[] Frame{get;private set;}public BossDeathViewStream(int id,int roomX,int roomY,float now,float gameTime){Id=id;RoomX=roomX;RoomY=roomY;lifetime=new BossPresentationLifetime(true,now,gameTime);}
  /// <summary>
  /// A packet must match this stream's id at bytes 12..13 and its room at 16 and 20, and it must
  /// have a newer sequence. A packet without the Active bit ends the lifetime, and the caller's
  /// array is stored as Frame.
  /// </summary>
  public bool Accept(byte[] data,byte revision,float now,float gameTime){if(!BossDeathViewWire.Valid(data,revision)||BitConverter.ToUInt16(data,12)!=Id||BitConverter.ToInt32(data,16)!=RoomX||BitConverter.ToInt32(data,20)!=RoomY||!BossChildrenWire.IsNewer(BitConverter.ToUInt32(data,8),sequence)||!lifetime.AcceptFrame(now,gameTime,(data[5]&BossDeathViewWire.Active)!=0))return false;sequence=BitConverter.ToUInt32(data,8);Frame=data;return true;}
  public bool Finished(float now,float gameTime){return lifetime.Finished(now,gameTime);}
 }
}
