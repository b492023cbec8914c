/*
 * Checks boss-parts packets: a 16-byte header and up to 32 fixed 32-byte records, with the record
 * count at byte 6.
 */
using System;
namespace EtgMultiplayer {
 public static class BossPartsWire {
  public const byte MsgBossParts=172;public const int HeaderSize=16,RecordSize=32,MaxParts=32;
  public static bool Valid(byte[] data,byte revision){return ValidRange(data,0,data==null?0:data.Length,revision);}
  /// <summary>
  /// Each record's byte 1 may use only its low four bits, and its six floats at 4..24 must be
  /// finite within ±10000.
  /// </summary>
  internal static bool ValidRange(byte[] data,int packetOffset,int packetLength,byte revision){if(data==null||packetLength<HeaderSize||data[packetOffset+4]!=MsgBossParts||data[packetOffset+5]!=0||data[packetOffset+6]>MaxParts||data[packetOffset+7]!=revision||packetLength!=HeaderSize+(data[packetOffset+6]*RecordSize)||BitConverter.ToUInt32(data,packetOffset+8)==0||data[packetOffset+14]!=0||data[packetOffset+15]!=0)return false;for(int i=0;i<data[packetOffset+6];i++){int offset=HeaderSize+(i*RecordSize);if((data[packetOffset+offset+1]&~0x0F)!=0)return false;for(int f=4;f<=24;f+=4){float v=BitConverter.ToSingle(data,packetOffset+offset+f);if(float.IsNaN(v)||float.IsInfinity(v)||Math.Abs(v)>10000f)return false;}}return true;}}
}
