/*
 * Converts a PlayerArmorDropEvent to and from a fixed 32-byte packet. Bytes 0–3 hold a fixed
 * constant, then come the message byte, slot, alternate flag (0 or 1) and revision. Bytes 8–11
 * hold the sequence, and bytes 12–31 hold X, Y, Z, Height and Spin. Callers run Valid before Read,
 * because Read checks nothing.
 */
using System;

namespace EtgMultiplayer
{
    public static class PlayerArmorDropWire
    {
        public const byte Message = 225; // armor detachment
        public const int Size = 32;

        /// <summary>
        /// Build does not check its input. A slot above 3, a zero sequence or a non-finite float
        /// still produces a packet, and ValidSlice rejects it on receipt.
        /// </summary>
        public static byte[] Build(PlayerArmorDropEvent value, byte revision)
        {
            byte[] p = new byte[Size];
            Array.Copy(BitConverter.GetBytes(1296520261u), 0, p, 0, 4);
            p[4] = Message; p[5] = value.Slot;
            p[6] = value.Alternate ? (byte)1 : (byte)0; p[7] = revision;
            Array.Copy(BitConverter.GetBytes(value.Sequence), 0, p, 8, 4);
            Array.Copy(BitConverter.GetBytes(value.X), 0, p, 12, 4);
            Array.Copy(BitConverter.GetBytes(value.Y), 0, p, 16, 4);
            Array.Copy(BitConverter.GetBytes(value.Z), 0, p, 20, 4);
            Array.Copy(BitConverter.GetBytes(value.Height), 0, p, 24, 4);
            Array.Copy(BitConverter.GetBytes(value.Spin), 0, p, 28, 4);
            return p;
        }

        public static bool Valid(byte[] packet, byte revision)
        { return ValidSlice(new PacketSlice(packet), revision); }

        internal static bool ValidSlice(PacketSlice packet, byte revision)
        {
            // The length must be exactly 32. Slot must be 0–3, alternate 0 or 1, the revision must
            // match the caller's, and the sequence must be nonzero.
            if (packet.Length != Size || packet.ReadUInt32(0) != 1296520261u ||
                packet[4] != Message || packet[5] > 3 || packet[6] > 1 ||
                packet[7] != revision || packet.ReadUInt32(8) == 0) return false;
            // Checks all five floats, at offsets 12, 16, 20, 24 and 28, for NaN or infinity.
            for (int at = 12; at < Size; at += 4)
            {
                float value = packet.ReadSingle(at);
                if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            }
            // Height must not be negative; -0f passes because it compares equal to 0f.
            return packet.ReadSingle(24) >= 0f;
        }

        /// <summary>
        /// Does no length or header checks, so call it only after Valid. An array shorter than 32
        /// bytes makes the index or BitConverter reads throw.
        /// </summary>
        public static PlayerArmorDropEvent Read(byte[] packet)
        {
            return new PlayerArmorDropEvent
            {
                Slot = packet[5], Alternate = packet[6] != 0,
                Sequence = BitConverter.ToUInt32(packet, 8),
                X = BitConverter.ToSingle(packet, 12),
                Y = BitConverter.ToSingle(packet, 16),
                Z = BitConverter.ToSingle(packet, 20),
                Height = BitConverter.ToSingle(packet, 24),
                Spin = BitConverter.ToSingle(packet, 28)
            };
        }
    }
}
