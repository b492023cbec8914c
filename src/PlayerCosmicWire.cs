/*
 * Carries a frame of slot, flags and sequence followed by a shader name. The 13-byte header holds
 * a fixed constant, message byte, slot, revision at byte 6, flags at byte 7, sequence at bytes
 * 8–11 and the name's byte length at byte 12. The UTF-8 name follows the header, and the packet
 * length must equal 13 plus that length byte.
 */
using System;
using System.Text;

namespace EtgMultiplayer
{
    // Owner-control cosmetic snapshot; the shader name is a UTF-8 suffix.
    internal static class PlayerCosmicWire
    {
        internal const byte Message = 39;
        /// <summary>
        /// Flag bits: CanonicalBinding (2) is accepted only together with CanonicalRoot (1).
        /// </summary>
        internal const byte CanonicalRoot = 1;
        internal const byte CanonicalBinding = 2;
        internal const string EeveeShader = "Brave/PlayerShaderEevee";
        internal const string NoStencilShader = "Brave/PlayerShaderNoStencil";
        internal const int HeaderSize = 13;

        internal sealed class Frame
        {
            internal byte Slot;
            internal byte Flags;
            internal uint Sequence;
            internal string Shader = "";
        }
        /// <summary>
        /// Returns null when the UTF-8 name exceeds 255 bytes, because its length must fit in byte
        /// 12. An empty name gives a 13-byte packet.
        /// </summary>
        internal static byte[] Encode(Frame frame, byte revision)
        {
            byte[] shader = Encoding.UTF8.GetBytes(frame.Shader);
            if (shader.Length > byte.MaxValue) return null;
            byte[] packet = new byte[HeaderSize + shader.Length];
            Array.Copy(BitConverter.GetBytes(1296520261u), packet, 4);
            packet[4] = Message; packet[5] = frame.Slot; packet[6] = revision;
            packet[7] = frame.Flags;
            Array.Copy(BitConverter.GetBytes(frame.Sequence), 0, packet, 8, 4);
            packet[12] = (byte)shader.Length;
            Array.Copy(shader, 0, packet, HeaderSize, shader.Length);
            return packet;
        }
        internal static bool Valid(byte[] packet, byte revision)
        { return ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision); }

        internal static bool ValidRange(
            byte[] packet, int start, int packetLength, byte revision)
        {
            // Flags may use only bits 0 and 1, and bit 1 needs bit 0: flags 2 is rejected while 1
            // and 3 pass. The sequence value is not checked here.
            return packet != null && packetLength >= HeaderSize &&
                BitConverter.ToUInt32(packet, start) == 1296520261u &&
                packet[start + 4] == Message && packet[start + 5] <= 3 &&
                packet[start + 6] == revision && (packet[start + 7] & ~3) == 0 &&
                ((packet[start + 7] & 2) == 0 || (packet[start + 7] & 1) != 0) &&
                packetLength == HeaderSize + packet[start + 12];
        }
        /// <summary>
        /// Reads from index 0, so call it only on a packet that starts the array and has passed
        /// Valid.
        /// </summary>
        internal static Frame ReadValidated(byte[] packet)
        {
            return new Frame { Slot = packet[5], Flags = packet[7],
                Sequence = BitConverter.ToUInt32(packet, 8),
                Shader = Encoding.UTF8.GetString(packet, HeaderSize, packet[12]) };
        }
    }
}
