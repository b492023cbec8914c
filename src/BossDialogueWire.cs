/*
 * Builds and reads variable-length boss dialogue packets: a 16-byte header, four floats, then up
 * to 900 bytes of UTF-8 text. Encode validates its own output with the same rules that TryRead
 * applies, so both sides agree on what a packet may hold.
 */
using System;
using System.Text;

namespace EtgMultiplayer {
 public static class BossDialogueWire {
  public const byte Message = 214;
  public const int HeaderSize = 16, PayloadFixed = 16, MaxTextBytes = 900;
  public const float RefreshSeconds = 0.2f;
  public const byte FlagVisible = 1;
  public sealed class Frame {
   public uint Sequence;
   public ushort Enemy;
   public byte Flags;
   public float X, Y, Z, Seconds;
   public string Text;
  }
  private static bool Finite(float value) {
   return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= 10000f;
  }
  public static byte[] Encode(Frame frame, byte revision) {
   if (frame == null || frame.Sequence == 0) return null;
   string text = frame.Text ?? "";
   byte[] textBytes = Encoding.UTF8.GetBytes(text);
   if (textBytes.Length > MaxTextBytes) return null;
   int payload = PayloadFixed + textBytes.Length;
   byte[] packet = new byte[HeaderSize + payload];
   Array.Copy(BitConverter.GetBytes(0x4D475445u), 0, packet, 0, 4);
   packet[4] = Message;
   packet[5] = frame.Flags;
   // The payload length is split into a high byte at 6 and a low byte at 14. Ten text bytes give a
   // payload of 26, so byte 6 is 0 and byte 14 is 26.
   packet[6] = (byte)(payload >> 8);
   packet[7] = revision;
   Array.Copy(BitConverter.GetBytes(frame.Sequence), 0, packet, 8, 4);
   Array.Copy(BitConverter.GetBytes(frame.Enemy), 0, packet, 12, 2);
   packet[14] = (byte)(payload & 255);
   packet[15] = 0;
   Array.Copy(BitConverter.GetBytes(frame.X), 0, packet, 16, 4);
   Array.Copy(BitConverter.GetBytes(frame.Y), 0, packet, 20, 4);
   Array.Copy(BitConverter.GetBytes(frame.Z), 0, packet, 24, 4);
   Array.Copy(BitConverter.GetBytes(frame.Seconds), 0, packet, 28, 4);
   Array.Copy(textBytes, 0, packet, 32, textBytes.Length);
   // Returns null when the flags use bits other than FlagVisible, or when a position or Seconds is
   // not finite within ±10000.
   return Valid(packet, revision) ? packet : null;
  }
  public static bool Valid(byte[] packet, byte revision) {
   return ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision);
  }
  internal static bool ValidRange(byte[] packet, int packetOffset, int packetLength, byte revision) {
   if (packet == null || packetLength < HeaderSize + PayloadFixed
       || packetLength > 1164
       || BitConverter.ToUInt32(packet, packetOffset) != 0x4D475445u
       || packet[packetOffset + 4] != Message || packet[packetOffset + 7] != revision
       || (packet[packetOffset + 5] & ~FlagVisible) != 0 || packet[packetOffset + 15] != 0
       || BitConverter.ToUInt32(packet, packetOffset + 8) == 0) return false;
   int payload = (packet[packetOffset + 6] << 8) | packet[packetOffset + 14];
   // The stored length must equal the real length exactly, so trailing bytes or truncated text are
   // rejected.
   if (payload < PayloadFixed || payload > PayloadFixed + MaxTextBytes
       || packetLength != HeaderSize + payload) return false;
   for (int field = 0; field < PayloadFixed; field += 4) {
    if (!Finite(BitConverter.ToSingle(packet, packetOffset + 16 + field))) return false;
   }
   return true;
  }
  public static bool TryRead(byte[] packet, byte revision, out Frame frame) {
   frame = null;
   if (!Valid(packet, revision)) return false;
   // Packet length equals 16 plus payload, so the text runs from offset 32 to the end.
   int textLength = ((packet[6] << 8) | packet[14]) - PayloadFixed;
   frame = new Frame { Sequence = BitConverter.ToUInt32(packet, 8), Enemy = BitConverter.ToUInt16(packet, 12), Flags = packet[5],
    X = BitConverter.ToSingle(packet, 16), Y = BitConverter.ToSingle(packet, 20), Z = BitConverter.ToSingle(packet, 24),
    Seconds = BitConverter.ToSingle(packet, 28), Text = textLength > 0 ? Encoding.UTF8.GetString(packet, 32, textLength) : "" };
   return true;
  }
 }
}
