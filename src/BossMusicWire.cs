/*
 * Builds, validates and reads fixed 90-byte boss music packets. Each packet carries a state,
 * flags, an owner id, a room and a length-prefixed UTF-8 track name of up to 64 bytes at offset
 * 26. Text is a strict encoder, so invalid byte sequences throw instead of being replaced.
 */
using System;
using System.Text;
namespace EtgMultiplayer {
 public static class BossMusicWire {
  public const byte Message=207; public const int Size=90, NameBytes=64;
  public const byte Stopped=0,Playing=1,FlagVictory=1,FlagDragunTwo=2;
  static readonly Encoding Text=new UTF8Encoding(false,true);
  public static bool Valid(byte[] data,byte revision){return ValidRange(data,0,data==null?0:data.Length,revision);}
  /// <summary>
  /// Victory is allowed only when Stopped and DragunTwo only when Playing. Playing needs a
  /// non-empty name and Stopped an empty one. Bytes after the name must be zero. The name must
  /// decode strictly and contain no NUL or control characters.
  /// </summary>
  internal static bool ValidRange(byte[] data,int packetOffset,int packetLength,byte revision){if(data==null||packetLength!=Size||BitConverter.ToUInt32(data,packetOffset)!=0x4D475445||data[packetOffset+4]!=Message||(data[packetOffset+5]!=Stopped && data[packetOffset+5]!=Playing)||(data[packetOffset+6]&~(FlagVictory|FlagDragunTwo))!=0||(data[packetOffset+5]==Playing && (data[packetOffset+6]&FlagVictory)!=0)||(data[packetOffset+5]==Stopped && (data[packetOffset+6]&FlagDragunTwo)!=0)||data[packetOffset+7]!=revision||data[packetOffset+14]!=0||data[packetOffset+15]!=0)return false;if(BitConverter.ToUInt32(data,packetOffset+8)==0)return false;int x=BitConverter.ToInt32(data,packetOffset+16),y=BitConverter.ToInt32(data,packetOffset+20);if(x<-10000||x>10000||y<-10000||y>10000)return false;int length=BitConverter.ToUInt16(data,packetOffset+24);if(length>NameBytes)return false;if(data[packetOffset+5]==Playing && length==0)return false;if(data[packetOffset+5]==Stopped && length!=0)return false;for(int i=26+length;i<Size;i++)if(data[packetOffset+i]!=0)return false;if(length==0)return true;try{string name=Text.GetString(data,packetOffset+26,length);if(name.Length==0||name.IndexOf('\0')>=0)return false;for(int i=0;i<name.Length;i++)if(char.IsControl(name[i]))return false;}catch(DecoderFallbackException){return false;}return true;}
  /// <summary>
  /// Flags not allowed in the given state are masked off. The name is written only when Playing;
  /// more than 64 bytes returns null. Playing with a null or empty name leaves length 0, which
  /// Valid rejects.
  /// </summary>
  public static byte[] Build(byte state,uint sequence,ushort ownerId,int roomX,int roomY,string name,byte revision,bool victory=false,bool dragunTwo=false){byte[] f=new byte[Size];Array.Copy(BitConverter.GetBytes(0x4D475445u),f,4);f[4]=Message;f[5]=state;f[6]=(byte)((state==Stopped && victory?FlagVictory:0)|(state==Playing && dragunTwo?FlagDragunTwo:0));f[7]=revision;Array.Copy(BitConverter.GetBytes(sequence),0,f,8,4);Array.Copy(BitConverter.GetBytes(ownerId),0,f,12,2);Array.Copy(BitConverter.GetBytes(roomX),0,f,16,4);Array.Copy(BitConverter.GetBytes(roomY),0,f,20,4);if(state==Playing && !string.IsNullOrEmpty(name)){byte[] b=Text.GetBytes(name);if(b.Length>NameBytes)return null;Array.Copy(BitConverter.GetBytes((ushort)b.Length),0,f,24,2);Array.Copy(b,0,f,26,b.Length);}return f;}
  /// <summary>
  /// Reads without checking, so it expects a packet that has already passed Valid.
  /// </summary>
  public static string ReadName(byte[] data){int length=BitConverter.ToUInt16(data,24);if(length==0)return "";return Text.GetString(data,26,length);}
 }
}
