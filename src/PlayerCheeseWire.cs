/*
 * Encodes one frame either as a 20-byte header-only close or as an 85-byte packet carrying the
 * full state. The header holds a fixed constant, message byte, slot, flags, revision, sequence,
 * instance and source tick. Encode and ReadValidated branch on Instance in the same way.
 * ValidRange enforces the rules for each shape, and ReadValidated assumes they hold.
 */
using System;

namespace EtgMultiplayer
{
    // Owner-side PartiallyEatenCheese snapshot. Instance 0 is a
    // lifecycle close; every other frame carries the full cosmetic state.
    internal static class PlayerCheeseWire
    {
        internal const byte Message = (byte)'e';
        internal const int ItemId = 662;
        /// <summary>
        /// The state fields are packed without padding from byte 20 to byte 84, which is why
        /// several of them start at odd offsets.
        /// </summary>
        internal const int HeaderSize = 20, StateSize = 85;
        internal const ushort NoClip = ushort.MaxValue;
        /// <summary>
        /// Four flag bits whose union is 15; ValidRange rejects any other bit in a state frame.
        /// </summary>
        internal const byte Visible = 1, FlipX = 2, FlipY = 4, Perpendicular = 8;
        internal struct Frame
        {
            internal byte Slot, Flags, Layer;
            internal uint Sequence, Instance, SourceTick, Color;
            internal ushort Clip, AnimationFrame, Sprite, Material;
            internal int SortingLayer, SortingOrder;
            internal float X, Y, Z, Rotation;
            internal float ScaleX, ScaleY, ScaleZ, Height;
            internal float SpriteScaleX, SpriteScaleY, SpriteScaleZ;
        }
        /// <summary>
        /// Packet size follows Instance: 0 gives 20 bytes, anything else 85. Flags are written even
        /// on a close, and ValidRange rejects a close with nonzero flags, so a sender must clear
        /// Flags before closing.
        /// </summary>
        internal static byte[] Encode(Frame frame, byte revision)
        {
            byte[] packet = new byte[frame.Instance == 0 ? HeaderSize : StateSize];
            ProjectileWire.WriteUInt32(packet, 0, 1296520261u);
            packet[4] = Message; packet[5] = frame.Slot; packet[6] = frame.Flags;
            packet[7] = revision;
            ProjectileWire.WriteUInt32(packet, 8, frame.Sequence);
            ProjectileWire.WriteUInt32(packet, 12, frame.Instance);
            ProjectileWire.WriteUInt32(packet, 16, frame.SourceTick);
            if (frame.Instance == 0) return packet;
            ProjectileWire.WriteUInt16(packet, 20, frame.Clip);
            ProjectileWire.WriteUInt16(packet, 22, frame.AnimationFrame);
            ProjectileWire.WriteUInt16(packet, 24, frame.Sprite);
            packet[26] = frame.Layer;
            // Color starts at offset 27; BitConverter reads unaligned offsets without trouble.
            ProjectileWire.WriteUInt32(packet, 27, frame.Color);
            ProjectileWire.WriteUInt32(packet, 31, (uint)frame.SortingLayer);
            ProjectileWire.WriteUInt32(packet, 35, (uint)frame.SortingOrder);
            ProjectileWire.WriteSingle(packet, 39, frame.X);
            ProjectileWire.WriteSingle(packet, 43, frame.Y);
            ProjectileWire.WriteSingle(packet, 47, frame.Z);
            ProjectileWire.WriteSingle(packet, 51, frame.Rotation);
            ProjectileWire.WriteSingle(packet, 55, frame.ScaleX);
            ProjectileWire.WriteSingle(packet, 59, frame.ScaleY);
            ProjectileWire.WriteSingle(packet, 63, frame.ScaleZ);
            ProjectileWire.WriteSingle(packet, 67, frame.Height);
            ProjectileWire.WriteSingle(packet, 71, frame.SpriteScaleX);
            ProjectileWire.WriteSingle(packet, 75, frame.SpriteScaleY);
            ProjectileWire.WriteSingle(packet, 79, frame.SpriteScaleZ);
            ProjectileWire.WriteUInt16(packet, 83, frame.Material);
            return packet;
        }
        internal static bool Valid(byte[] data, byte revision)
        { return ValidRange(data, 0, data == null ? 0 : data.Length, revision); }

        internal static bool ValidRange(
            byte[] data, int start, int packetLength, byte revision)
        {
            // Common header rules: length 20 or 85, slot 0–3, matching revision and nonzero
            // sequence.
            if (data == null || (packetLength != HeaderSize && packetLength != StateSize) ||
                BitConverter.ToUInt32(data, start) != 1296520261u ||
                data[start + 4] != Message ||
                data[start + 5] > 3 || data[start + 7] != revision ||
                BitConverter.ToUInt32(data, start + 8) == 0)
                return false;
            // A close must be exactly 20 bytes with a zero flags byte. An 85-byte packet with
            // instance 0 is rejected.
            if (BitConverter.ToUInt32(data, start + 12) == 0)
                return packetLength == HeaderSize && data[start + 6] == 0;
            // A state frame must be 85 bytes, with flags within four bits and a layer of 0–31.
            if (packetLength != StateSize || (data[start + 6] & ~15) != 0 ||
                data[start + 26] > 31) return false;
            // Checks the eleven floats at offsets 39 through 79; Material at 83 is left out.
            for (int o = 39; o < StateSize - 2; o += 4)
            {
                float v = BitConverter.ToSingle(data, start + o);
                if (float.IsNaN(v) || float.IsInfinity(v)) return false;
            }
            return true;
        }
        /// <summary>
        /// Reads from index 0 only and runs after Valid, so the packet must start at the beginning
        /// of the array.
        /// </summary>
        internal static Frame ReadValidated(byte[] data)
        {
            Frame frame = new Frame { Slot = data[5], Flags = data[6],
                Sequence = BitConverter.ToUInt32(data, 8),
                Instance = BitConverter.ToUInt32(data, 12),
                SourceTick = BitConverter.ToUInt32(data, 16) };
            // A close returns with every state field left at its default of zero.
            if (frame.Instance == 0) return frame;
            frame.Clip = BitConverter.ToUInt16(data, 20);
            frame.AnimationFrame = BitConverter.ToUInt16(data, 22);
            frame.Sprite = BitConverter.ToUInt16(data, 24);
            frame.Layer = data[26];
            frame.Color = BitConverter.ToUInt32(data, 27);
            frame.SortingLayer = BitConverter.ToInt32(data, 31);
            frame.SortingOrder = BitConverter.ToInt32(data, 35);
            frame.X = BitConverter.ToSingle(data, 39); frame.Y = BitConverter.ToSingle(data, 43);
            frame.Z = BitConverter.ToSingle(data, 47); frame.Rotation = BitConverter.ToSingle(data, 51);
            frame.ScaleX = BitConverter.ToSingle(data, 55); frame.ScaleY = BitConverter.ToSingle(data, 59);
            frame.ScaleZ = BitConverter.ToSingle(data, 63); frame.Height = BitConverter.ToSingle(data, 67);
            frame.SpriteScaleX = BitConverter.ToSingle(data, 71);
            frame.SpriteScaleY = BitConverter.ToSingle(data, 75);
            frame.SpriteScaleZ = BitConverter.ToSingle(data, 79);
            frame.Material = BitConverter.ToUInt16(data, 83);
            return frame;
        }
    }
}
