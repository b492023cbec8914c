/*
 * Builds and parses two kinds of message-238 packet that share a 28-byte header. The header holds
 * the marker, the message, the kind, an active flag, the revision, the room, the generation, the
 * wave, the catalog id and a record count, then the bytes 0 and 1 at 24 and 25 and zeros at 26 and
 * 27. A Tell packet is a fixed 56 bytes carrying a position and four rotation values. A Links
 * packet carries a list of 32-bit projectile ids. TryRead checks the header first and then the
 * rules for its kind.
 */
using System;

namespace EtgMultiplayer
{
  internal static class ChallengeCircleWire
  {
    internal const byte Message = 238, Tell = 1, Links = 2;
    internal const int HeaderSize = 28, TellSize = 56, LinkRecordSize = 4;
    internal static byte[] WriteTell(byte revision, int room, uint generation, uint wave, ushort catalogId, float x, float y, float z, float rotationX, float rotationY, float rotationZ, float rotationW, bool active) {
      byte[] packet = new byte[TellSize];
      // The header is written with count 0 and an active byte of 0, and the next line then
      // overwrites byte 6 with the flag.
      WriteHeader(packet, Tell, revision, room, generation, wave, catalogId, 0);
      packet[6] = active ? (byte)1 : (byte)0;
      WriteSingle(packet, HeaderSize, x);
      WriteSingle(packet, 32, y);
      WriteSingle(packet, 36, z);
      WriteSingle(packet, 40, rotationX);
      WriteSingle(packet, 44, rotationY);
      WriteSingle(packet, 48, rotationZ);
      WriteSingle(packet, 52, rotationW);
      return packet;
    }
    internal static byte[] WriteLinks(byte revision, LinkWave wave) {
      int total = wave.ProjectileIds.Length; byte[] packet = new byte[HeaderSize + total * LinkRecordSize];
      // The 1164-byte cap allows at most (1164-28)/4 = 284 ids; a longer wave yields null instead
      // of a packet.
      if (packet.Length > 1164) return null;
      WriteHeader(packet, Links, revision, wave.Room, wave.Generation, wave.Wave, wave.CatalogId, total);
      for (int index = 0; index < total; ++index) WriteUInt32(packet, HeaderSize + index * LinkRecordSize, wave.ProjectileIds[index]);
      return packet;
    }
    internal static bool TryRead(byte[] packet, byte revision, out Packet parsed) {
      parsed = null;
      // Any packet outside 28 to 1164 bytes, or with the wrong marker, message or revision, or
      // nonzero bytes at 26 and 27, is rejected before its kind is looked at.
      if (packet == null || packet.Length < HeaderSize || packet.Length > 1164 || BitConverter.ToUInt32(packet,0) != 1296520261u || packet[4] != Message || packet[7] != revision || BitConverter.ToUInt16(packet,26) != 0) return false;
      int room = BitConverter.ToInt32(packet,8); uint generation = BitConverter.ToUInt32(packet,12), wave = BitConverter.ToUInt32(packet,16); ushort catalogId = BitConverter.ToUInt16(packet,20); int total = BitConverter.ToUInt16(packet,22);
      Packet value = new Packet{Kind=packet[5],Room=room,Generation=generation,Wave=wave,CatalogId=catalogId};
      if (packet[5]==Tell) {
        // A Tell packet must be exactly 56 bytes, carry a flag of 0 or 1 and a count of 0, and
        // have the fixed bytes 0 and 1 at 24 and 25.
        if (packet.Length != TellSize || packet[6] > 1 || total != 0 || packet[24] != 0 || packet[25] != 1) return false;
        value.X=BitConverter.ToSingle(packet,HeaderSize); value.Y=BitConverter.ToSingle(packet,32); value.Z=BitConverter.ToSingle(packet,36); value.RotationX=BitConverter.ToSingle(packet,40); value.RotationY=BitConverter.ToSingle(packet,44); value.RotationZ=BitConverter.ToSingle(packet,48); value.RotationW=BitConverter.ToSingle(packet,52); value.TellActive=packet[6] != 0;
        // One NaN or infinite value among the seven floats rejects the whole packet, and parsed
        // stays null.
        if (!IsFinite(value.X)||!IsFinite(value.Y)||!IsFinite(value.Z)||!IsFinite(value.RotationX)||!IsFinite(value.RotationY)||!IsFinite(value.RotationZ)||!IsFinite(value.RotationW)) return false; parsed=value; return true;
      }
      // Any kind other than Tell ends up here and fails unless it is Links. The size must match
      // the count, so 3 ids need 28+12 = 40 bytes, and an empty list is refused.
      if (packet[5]!=Links || packet[6]!=0 || total<1 || packet[24]!=0 || packet[25]!=1 || packet.Length!=HeaderSize+total*LinkRecordSize) return false;
      uint[] ids=new uint[total]; for(int index=0; index<total; ++index) ids[index]=BitConverter.ToUInt32(packet,HeaderSize+index*LinkRecordSize); value.ProjectileIds=ids; parsed=value; return true;
    }
    /// <summary>
    /// Checks only the marker, message, revision and size limits, not the kind or the body. TryRead
    /// is needed for those.
    /// </summary>
    internal static bool IsShapeValid(byte[] packet, byte revision) {
      if (packet == null || packet.Length < HeaderSize || BitConverter.ToUInt32(packet,0) != 1296520261u || packet[4] != Message || packet[7] != revision) return false;
      return IsShapeValidSlice(new PacketSlice(packet));
    }

    internal static bool IsShapeValidSlice(PacketSlice packet) {
      if (packet.Length < HeaderSize || packet.Length > 1164) return false;
      return true;
    }
    private static void WriteHeader(byte[] packet, byte kind, byte revision, int room, uint generation, uint wave, ushort catalogId, int total) {
      WriteUInt32(packet,0,1296520261u); packet[4]=Message; packet[5]=kind; packet[6]=0; packet[7]=revision;
      WriteUInt32(packet,8,(uint)room); WriteUInt32(packet,12,generation); WriteUInt32(packet,16,wave); WriteUInt16(packet,20,catalogId); WriteUInt16(packet,22,(ushort)total); packet[24]=0; packet[25]=1; WriteUInt16(packet,26,0);
    }
    private static void WriteUInt16(byte[] packet,int offset,ushort value){packet[offset]=(byte)value; packet[offset+1]=(byte)(value>>8);}
    private static void WriteUInt32(byte[] packet,int offset,uint value){packet[offset]=(byte)value; packet[offset+1]=(byte)(value>>8); packet[offset+2]=(byte)(value>>16); packet[offset+3]=(byte)(value>>24);}
    /// <summary>
    /// Takes the float's raw bit pattern and writes it little-endian, like the integer fields.
    /// </summary>
    private static void WriteSingle(byte[] packet,int offset,float value){WriteUInt32(packet,offset,(uint)BitConverter.ToInt32(BitConverter.GetBytes(value),0));}
    private static bool IsFinite(float value){return !(Single.IsNaN(value) || Single.IsInfinity(value));}
    internal sealed class Packet { internal byte Kind; internal int Room; internal uint Generation,Wave; internal ushort CatalogId; internal float X,Y,Z,RotationX,RotationY,RotationZ,RotationW; internal bool TellActive; internal uint[] ProjectileIds; }
    internal sealed class LinkWave { internal int Room; internal uint Generation, Wave; internal ushort CatalogId; internal uint[] ProjectileIds; }
  }
}
