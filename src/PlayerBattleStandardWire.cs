/*
 * Defines the fixed binary packet that carries one player's battle standard state and converts it
 * to and from the Frame struct. A 20-byte header-only packet reports that nothing is shown, and a
 * 92-byte packet adds sprite, sorting, transform, color and depth. Encode writes either form,
 * ValidRange rejects packets whose header, length, ranges or floats break the layout, and
 * ReadValidated decodes without further checks, so it must only see packets that passed Valid.
 */
using System;
using UnityEngine;

namespace EtgMultiplayer
{
    internal static class PlayerBattleStandardWire
    {
        internal const int ItemId = 529;
        internal const int HeaderSize = 20;
        internal const int StateSize = 92;
        /// <summary>
        /// Flag bits share one byte; Message is the packet kind written at byte 4, not a flag.
        /// </summary>
        internal const byte Message = 38, Present = 1, Visible = 2, FlipX = 4, FlipY = 8,
            Perpendicular = 16, Attached = 32;
        internal const ushort FrontSprite = 34, BackSprite = 60;
        /// <summary>
        /// Decoded packet contents; when Present is clear only the header fields are filled.
        /// </summary>
        internal struct Frame
        {
            internal byte Slot, Flags, Layer;
            internal ushort Sprite;
            internal uint Sequence, SourceTick, Instance;
            internal int SortingLayer, SortingOrder;
            internal Vector3 Position, Euler, Scale, SpriteScale;
            internal float Height, Depth;
            internal Color32 Color;
        }
        internal static byte[] Encode(Frame frame, byte revision)
        {
            // Layout: magic 0–3, kind 4, slot 5, revision 6, flags 7, sequence 8, source tick 12,
            // instance 16; state packets add sprite 20, layer 22, zero byte 23, sorting layer 24,
            // sorting order 28, vectors at 32, 44, 56 and 68, height 80, RGBA 84–87 and depth 88.
            int length = (frame.Flags & Present) != 0 ? StateSize : HeaderSize;
            byte[] packet = new byte[length];
            ProjectileWire.WriteUInt32(packet, 0, 1296520261u);
            packet[4] = Message; packet[5] = frame.Slot; packet[6] = revision; packet[7] = frame.Flags;
            ProjectileWire.WriteUInt32(packet, 8, frame.Sequence);
            ProjectileWire.WriteUInt32(packet, 12, frame.SourceTick);
            ProjectileWire.WriteUInt32(packet, 16, frame.Instance);
            if (length == HeaderSize) return packet;
            ProjectileWire.WriteUInt16(packet, 20, frame.Sprite);
            packet[22] = frame.Layer;
            // The uint cast keeps the bit pattern, so negative sorting values come back unchanged
            // through ToInt32.
            ProjectileWire.WriteUInt32(packet, 24, (uint)frame.SortingLayer);
            ProjectileWire.WriteUInt32(packet, 28, (uint)frame.SortingOrder);
            PutVector(packet, 32, frame.Position); PutVector(packet, 44, frame.Euler);
            PutVector(packet, 56, frame.Scale); PutVector(packet, 68, frame.SpriteScale);
            ProjectileWire.WriteSingle(packet, 80, frame.Height);
            packet[84] = frame.Color.r; packet[85] = frame.Color.g;
            packet[86] = frame.Color.b; packet[87] = frame.Color.a;
            ProjectileWire.WriteSingle(packet, 88, frame.Depth);
            return packet;
        }
        internal static bool Valid(byte[] packet, byte revision)
        {
            return ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision);
        }
        internal static bool ValidRange(byte[] packet, int start, int packetLength, byte revision)
        {
            // Slot must be 0 to 3, the revision must equal the caller's, and any unknown flag bit
            // rejects the packet.
            if (packet == null || packetLength < HeaderSize ||
                BitConverter.ToUInt32(packet, start) != 1296520261u || packet[start + 4] != Message ||
                packet[start + 5] > 3 || packet[start + 6] != revision ||
                (packet[start + 7] & ~(Present | Visible | FlipX | FlipY | Perpendicular | Attached)) != 0)
                return false;
            if ((packet[start + 7] & Present) == 0)
                return packetLength == HeaderSize && packet[start + 7] == 0 &&
                       BitConverter.ToUInt32(packet, start + 16) == 0;
            // A present frame needs a nonzero instance, a layer within 0–31 and a zero padding
            // byte.
            if (packetLength != StateSize || BitConverter.ToUInt32(packet, start + 16) == 0 ||
                packet[start + 22] > 31 || packet[start + 23] != 0)
                return false;
            ushort sprite = BitConverter.ToUInt16(packet, start + 20);
            if (sprite != FrontSprite && sprite != BackSprite) return false;
            // Offsets 32 through 80 cover the four vectors and the height, 13 floats; depth is
            // checked on its own because the color bytes sit at 84–87.
            for (int offset = 32; offset <= 80; offset += 4)
            {
                float value = BitConverter.ToSingle(packet, start + offset);
                if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            }
            float depth = BitConverter.ToSingle(packet, start + 88);
            return !(float.IsNaN(depth) || float.IsInfinity(depth));
        }
        internal static Frame ReadValidated(byte[] packet)
        {
            // Expects the packet to start at index 0; fields past the header keep their defaults
            // when Present is clear.
            Frame frame = new Frame { Slot = packet[5], Flags = packet[7],
                Sequence = BitConverter.ToUInt32(packet, 8),
                SourceTick = BitConverter.ToUInt32(packet, 12),
                Instance = BitConverter.ToUInt32(packet, 16) };
            if ((frame.Flags & Present) == 0) return frame;
            frame.Sprite = BitConverter.ToUInt16(packet, 20);
            frame.Layer = packet[22];
            frame.SortingLayer = BitConverter.ToInt32(packet, 24);
            frame.SortingOrder = BitConverter.ToInt32(packet, 28);
            frame.Position = ReadVector(packet, 32); frame.Euler = ReadVector(packet, 44);
            frame.Scale = ReadVector(packet, 56); frame.SpriteScale = ReadVector(packet, 68);
            frame.Height = BitConverter.ToSingle(packet, 80);
            frame.Color = new Color32(packet[84], packet[85], packet[86], packet[87]);
            frame.Depth = BitConverter.ToSingle(packet, 88);
            return frame;
        }
        private static void PutVector(byte[] packet, int offset, Vector3 value)
        {
            ProjectileWire.WriteSingle(packet, offset, value.x);
            ProjectileWire.WriteSingle(packet, offset + 4, value.y);
            ProjectileWire.WriteSingle(packet, offset + 8, value.z);
        }
        private static Vector3 ReadVector(byte[] packet, int offset)
        {
            return new Vector3(BitConverter.ToSingle(packet, offset),
                BitConverter.ToSingle(packet, offset + 4), BitConverter.ToSingle(packet, offset + 8));
        }
    }
}
