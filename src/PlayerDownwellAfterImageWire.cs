/*
 * Packs one player after-image frame into a 192-byte fixed header followed by the UTF-8 collection
 * GUID and shader name. It also checks such packets and reads them back. Encode writes every
 * header field at a fixed offset through the ProjectileWire writers and the private Put helpers.
 * ValidRange rejects a packet if its header values, string lengths, flag combination, floats or
 * trailing text break that layout. ReadValidated decodes the same offsets with no checks of its
 * own, so it is only meaningful after Valid has passed. The three methods share one offset map, so
 * a change to one offset must be made in all three. The caller-supplied revision byte must match
 * on both ends.
 */
using System;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer
{
    internal static class PlayerDownwellAfterImageWire
    {
        /// <summary>
        /// Encode picks EventMessage when its lifecycle argument is true and StateMessage
        /// otherwise; ValidRange accepts either value at byte 4 and rejects anything else.
        /// </summary>
        internal const byte StateMessage = 200;
        internal const byte EventMessage = 36;
        /// <summary>
        /// 192 bytes: the last header field, TextureOffset.y, is written at 188 and ends exactly at
        /// 192, where the GUID text begins.
        /// </summary>
        internal const int HeaderSize = 64 + 128;
        /// <summary>
        /// Bit flags stored at offset 20. ValidRange allows only bits 0 to 8. NativeDestroyed must
        /// be the only bit set; any other flag set requires Alive.
        /// </summary>
        internal const ushort Alive = 1 << 0, Visible = 1 << 1, Active = 1 << 2, Emitting = 1 << 3, ControllerAlive = 1 << 4, NativeDestroyed = 1 << 5;
        internal const ushort FlipX = 1 << 6, FlipY = 1 << 7, Perpendicular = 1 << 8;

        internal static byte[] Encode(Frame frame, byte revision, bool lifecycle)
        {
            var guid = Encoding.UTF8.GetBytes(frame.CollectionGuid);
            var shader = Encoding.UTF8.GetBytes(frame.Shader);
            // Each string length is stored in a single byte, so an empty string or one over 255
            // UTF-8 bytes makes Encode return null. The same 1164-byte total cap is used by
            // ValidRange. Example: a 36-byte GUID and a 30-byte shader give 192 + 66 = 258 bytes.
            if (guid.Length == 0 || guid.Length > 255 || shader.Length == 0 || shader.Length > 255 || HeaderSize + guid.Length + shader.Length > 1164) return null;
            var data = new byte[HeaderSize + guid.Length + shader.Length];
            ProjectileWire.WriteUInt32(data, 0, 1296520261u);
            // Bytes 4 to 7 hold message kind, slot, revision and GUID length. The shader length
            // goes separately in byte 33.
            data[4] = lifecycle ? EventMessage : StateMessage; data[5] = frame.Slot; data[6] = revision; data[7] = (byte)guid.Length;
            ProjectileWire.WriteUInt32(data, 8, frame.Instance); ProjectileWire.WriteUInt32(data, 12, frame.Sequence); ProjectileWire.WriteUInt32(data, 16, frame.SourceTick);
            ProjectileWire.WriteUInt16(data, 20, frame.Flags); ProjectileWire.WriteUInt16(data, 22, frame.Sprite); ProjectileWire.WriteUInt32(data, 24, frame.Source); ProjectileWire.WriteUInt32(data, 28, frame.Generation);
            data[32] = frame.Character; data[33] = (byte)shader.Length; data[34] = frame.Layer; data[35] = frame.Ship;
            // Bytes 38 and 39 are left at zero as padding, and ValidRange requires them to be
            // zero. The int fields are cast unchecked, so negative sort values survive the round
            // trip through ToInt32 in ReadValidated.
            ProjectileWire.WriteUInt16(data, 36, frame.Material); ProjectileWire.WriteUInt32(data, 40, unchecked((uint)frame.RenderQueue)); ProjectileWire.WriteUInt32(data, 44, unchecked((uint)frame.SortingLayer)); ProjectileWire.WriteUInt32(data, 48, unchecked((uint)frame.SortingOrder));
            // Each vector takes 12 bytes as x, y, z, so the four vectors fill offsets 52 to 99.
            PutVector(data, 52, frame.Position); PutVector(data, 64, frame.Euler); PutVector(data, 76, frame.TransformScale); PutVector(data, 88, frame.SpriteScale);
            ProjectileWire.WriteSingle(data, 100, frame.Height); ProjectileWire.WriteSingle(data, 104, frame.Remaining); ProjectileWire.WriteSingle(data, 108, frame.Lifetime); ProjectileWire.WriteSingle(data, 112, frame.Opacity);
            ProjectileWire.WriteSingle(data, 116, frame.Emission); ProjectileWire.WriteSingle(data, 120, frame.EmissiveColorPower); ProjectileWire.WriteSingle(data, 124, frame.PerpendicularValue);
            // Each colour takes 16 bytes as r, g, b, a, filling offsets 128 to 175.
            PutColor(data, 128, frame.Color); PutColor(data, 144, frame.DashColor); PutColor(data, 160, frame.OverrideColor);
            ProjectileWire.WriteSingle(data, 176, frame.TextureScale.x); ProjectileWire.WriteSingle(data, 180, frame.TextureScale.y); ProjectileWire.WriteSingle(data, 184, frame.TextureOffset.x); ProjectileWire.WriteSingle(data, 188, frame.TextureOffset.y);
            // The GUID follows the header directly and the shader follows the GUID, with no
            // terminators. Readers find the boundary from the lengths in bytes 7 and 33.
            Buffer.BlockCopy(guid, 0, data, HeaderSize, guid.Length); Buffer.BlockCopy(shader, 0, data, HeaderSize + guid.Length, shader.Length);
            return data;
        }

        /// <summary>
        /// The whole array is checked from index 0. A null packet yields length 0, which ValidRange
        /// rejects.
        /// </summary>
        internal static bool Valid(byte[] packet, byte revision)
            => ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision);

        /// <summary>
        /// Checks a packet that occupies packetLength bytes starting at index start inside a
        /// possibly larger buffer.
        /// </summary>
        internal static bool ValidRange(byte[] packet, int start, int packetLength, byte revision)
        {
            // Rejects the packet if any of these fail: slot at most 3, character at most 10, layer
            // at most 31, ship 0 or 1, zero padding, both string lengths nonzero and adding up
            // with the header to exactly packetLength, and nonzero instance, sequence, source and
            // generation.
            if (packet == null || packetLength < HeaderSize || packetLength > 1164 || BitConverter.ToUInt32(packet, start) != 1296520261u || (packet[start + 4] != StateMessage && packet[start + 4] != EventMessage) ||
                packet[start + 6] != revision || packet[start + 5] > 3 || packet[start + 32] > 10 || packet[start + 34] > 31 || packet[start + 35] > 1 || packet[start + 38] != 0 || packet[start + 39] != 0 ||
                packet[start + 7] == 0 || packet[start + 33] == 0 || packetLength != HeaderSize + packet[start + 7] + packet[start + 33] || BitConverter.ToUInt32(packet, start + 8) == 0 || BitConverter.ToUInt32(packet, start + 12) == 0 || BitConverter.ToUInt32(packet, start + 24) == 0 || BitConverter.ToUInt32(packet, start + 28) == 0) return false;
            var flags = BitConverter.ToUInt16(packet, start + 20);
            // Examples: 0x20 alone passes, 0x21 fails because NativeDestroyed is mixed with
            // another flag, 0x03 passes, 0x02 fails because Alive is missing.
            if ((flags & ~0x1FF) != 0 || ((flags & (1 << 5)) != 0 ? flags != (1 << 5) : (flags & 1) == 0)) return false;
            // Every 4-byte word from 52 up to the header end is read as a float. That covers
            // vectors, scalars, colours and texture values, and all of them must be finite.
            for (var offset = 52; offset < HeaderSize; offset += 4) { var value = BitConverter.ToSingle(packet, start + offset); if (float.IsNaN(value) || float.IsInfinity(value)) return false; }
            // Only printable ASCII (32 to 126) is allowed in the strings. This keeps the UTF-8
            // decode in ReadValidated at one byte per character.
            for (var i = HeaderSize; i < packetLength; i++) if (packet[start + i] < 32 || packet[start + i] > 126) return false;
            return true;
        }

        /// <summary>
        /// Reads at fixed offsets from index 0 and ignores any start offset that ValidRange was
        /// given.
        /// </summary>
        internal static Frame ReadValidated(byte[] packet)
            => new Frame {
                Slot = packet[5], Character = packet[32], Layer = packet[34], Ship = packet[35],
                Instance = BitConverter.ToUInt32(packet, 8), Sequence = BitConverter.ToUInt32(packet, 12),
                SourceTick = BitConverter.ToUInt32(packet, 16), Flags = BitConverter.ToUInt16(packet, 20),
                Sprite = BitConverter.ToUInt16(packet, 22), Source = BitConverter.ToUInt32(packet, 24),
                Generation = BitConverter.ToUInt32(packet, 28), Material = BitConverter.ToUInt16(packet, 36),
                RenderQueue = BitConverter.ToInt32(packet, 40), SortingLayer = BitConverter.ToInt32(packet, 44), SortingOrder = BitConverter.ToInt32(packet, 48),
                Position = GetVector(packet, 52), Euler = GetVector(packet, 64), TransformScale = GetVector(packet, 76), SpriteScale = GetVector(packet, 88),
                Height = BitConverter.ToSingle(packet, 100), Remaining = BitConverter.ToSingle(packet, 104), Lifetime = BitConverter.ToSingle(packet, 108), Opacity = BitConverter.ToSingle(packet, 112),
                Emission = BitConverter.ToSingle(packet, 116), EmissiveColorPower = BitConverter.ToSingle(packet, 120), PerpendicularValue = BitConverter.ToSingle(packet, 124),
                Color = GetColor(packet, 128), DashColor = GetColor(packet, 144), OverrideColor = GetColor(packet, 160),
                TextureScale = new Vector2(BitConverter.ToSingle(packet, 176), BitConverter.ToSingle(packet, 180)), TextureOffset = new Vector2(BitConverter.ToSingle(packet, 184), BitConverter.ToSingle(packet, 188)),
                CollectionGuid = Encoding.UTF8.GetString(packet, HeaderSize, packet[7]), Shader = Encoding.UTF8.GetString(packet, HeaderSize + packet[7], packet[33])
            };
        /// <summary>
        /// Vectors are three consecutive singles; GetColor and PutColor below use four singles in
        /// r, g, b, a order.
        /// </summary>
        private static Vector3 GetVector(byte[] bytes, int offset) => new Vector3(BitConverter.ToSingle(bytes, offset), BitConverter.ToSingle(bytes, offset + 4), BitConverter.ToSingle(bytes, offset + 8));
        private static void PutVector(byte[] bytes, int offset, Vector3 value) { ProjectileWire.WriteSingle(bytes, offset, value.x); ProjectileWire.WriteSingle(bytes, offset + 4, value.y); ProjectileWire.WriteSingle(bytes, offset + 8, value.z); }
        private static Color GetColor(byte[] bytes, int offset) => new Color(BitConverter.ToSingle(bytes, offset), BitConverter.ToSingle(bytes, offset + 4), BitConverter.ToSingle(bytes, offset + 8), BitConverter.ToSingle(bytes, offset + 12));
        private static void PutColor(byte[] bytes, int offset, Color value) { ProjectileWire.WriteSingle(bytes, offset, value.r); ProjectileWire.WriteSingle(bytes, offset + 4, value.g); ProjectileWire.WriteSingle(bytes, offset + 8, value.b); ProjectileWire.WriteSingle(bytes, offset + 12, value.a); }

        /// <summary>
        /// Mutable carrier whose fields map one-to-one onto the header offsets and the two trailing
        /// strings.
        /// </summary>
        internal sealed class Frame
        {
            internal byte Slot, Character, Ship, Layer;
            internal uint Source, Instance, Generation, Sequence, SourceTick;
            internal ushort Flags, Sprite, Material;
            internal string CollectionGuid, Shader;
            internal int RenderQueue, SortingLayer, SortingOrder;
            internal Vector3 Position, Euler, TransformScale, SpriteScale;
            internal Vector2 TextureScale, TextureOffset;
            internal Color Color, DashColor, OverrideColor;
            internal float Height, Remaining, Lifetime, Opacity, Emission, EmissiveColorPower, PerpendicularValue;
        }
    }
}
