/*
 * Converts gun light frames to and from fixed-layout byte packets of message type 43. Encode
 * always writes a 20-byte header holding a constant marker, slot, protocol revision, flags,
 * sequence, source tick, gun id and equipment revision; only when the Present flag is set does it
 * add an 84-byte state block, giving 104 bytes. ValidRange enforces the header rules, the allowed
 * enum and layer ranges, finite floats and non-negative intensity and range. ReadValidated does no
 * checking of its own and expects a packet Valid has already accepted.
 */
using System;
using UnityEngine;

namespace EtgMultiplayer
{
    internal static class GunLightWire
    {
        /// <summary>
        /// Message is the type byte at offset 4; Present, Visible and Secondary are single bits of
        /// the flags byte at offset 7.
        /// </summary>
        internal const byte Message = 43;
        internal const byte Present = 1;
        internal const byte Visible = 2;
        internal const byte Secondary = 4;
        internal const int HeaderSize = 20;
        /// <summary>
        /// 104 = 20 header bytes + layer and three enum bytes + 4-byte culling mask + 19 four-byte
        /// floats (position 3, rotation 4, scale 3, colour 4, then intensity, range, depth, spot
        /// angle and bounce).
        /// </summary>
        internal const int StateSize = 104;

        /// <summary>
        /// Layer through RenderMode are only written and read when Flags contains Present;
        /// otherwise they stay at their defaults.
        /// </summary>
        internal struct Frame
        {
            internal byte Slot;
            internal byte Flags;
            internal byte Layer;
            internal ushort GunId;
            internal ushort EquipmentRevision;
            internal uint Sequence;
            internal uint SourceTick;
            internal Vector3 Position;
            internal Vector3 Scale;
            internal Quaternion Rotation;
            internal Color Color;
            internal float Intensity;
            internal float Range;
            internal float Depth;
            internal float SpotAngle;
            internal float BounceIntensity;
            internal int CullingMask;
            internal LightType Type;
            internal LightShadows Shadows;
            internal LightRenderMode RenderMode;
        }

        internal static byte[] Encode(Frame frame, byte revision)
        {
            // The Present bit alone picks the length, so a frame without it carries just its
            // identity fields.
            var packet = new byte[(frame.Flags & Present) != 0 ? StateSize : HeaderSize];
            // Fixed leading value that ValidRange compares against before reading anything else.
            ProjectileWire.WriteUInt32(packet, 0, 1296520261u);
            packet[4] = Message;
            packet[5] = frame.Slot;
            // The protocol revision sits at byte 6 here, ahead of the flags; the receiver must
            // pass the same revision to Valid.
            packet[6] = revision;
            packet[7] = frame.Flags;
            ProjectileWire.WriteUInt32(packet, 8, frame.Sequence);
            ProjectileWire.WriteUInt32(packet, 12, frame.SourceTick);
            ProjectileWire.WriteUInt16(packet, 16, frame.GunId);
            ProjectileWire.WriteUInt16(packet, 18, frame.EquipmentRevision);
            // Header-only packets end here, leaving every state field unwritten.
            if (packet.Length == HeaderSize) return packet;
            packet[HeaderSize] = frame.Layer;
            // Enums travel as single bytes; ValidRange accepts Type only up to 3 and Shadows and
            // RenderMode only up to 2.
            packet[21] = (byte)frame.Type;
            packet[22] = (byte)frame.Shadows;
            packet[23] = (byte)frame.RenderMode;
            // Written as uint and read back with ToInt32, so a signed mask's bit pattern survives
            // the round trip.
            ProjectileWire.WriteUInt32(packet, 24, (uint)frame.CullingMask);
            WriteVector(packet, 28, frame.Position);
            ProjectileWire.WriteSingle(packet, 40, frame.Rotation.x);
            ProjectileWire.WriteSingle(packet, 44, frame.Rotation.y);
            ProjectileWire.WriteSingle(packet, 48, frame.Rotation.z);
            ProjectileWire.WriteSingle(packet, 52, frame.Rotation.w);
            WriteVector(packet, 56, frame.Scale);
            ProjectileWire.WriteSingle(packet, 68, frame.Color.r);
            ProjectileWire.WriteSingle(packet, 72, frame.Color.g);
            ProjectileWire.WriteSingle(packet, 76, frame.Color.b);
            ProjectileWire.WriteSingle(packet, 80, frame.Color.a);
            ProjectileWire.WriteSingle(packet, 84, frame.Intensity);
            ProjectileWire.WriteSingle(packet, 88, frame.Range);
            ProjectileWire.WriteSingle(packet, 92, frame.Depth);
            ProjectileWire.WriteSingle(packet, 96, frame.SpotAngle);
            ProjectileWire.WriteSingle(packet, 100, frame.BounceIntensity);
            return packet;
        }

        internal static bool Valid(byte[] packet, byte revision)
        {
            // A null packet maps to length 0, and ValidRange rejects null before it indexes
            // anything.
            return ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision);
        }

        internal static bool ValidRange(byte[] packet, int start, int packetLength, byte revision)
        {
            // Header rules: slot 0 to 3, revision equal to the caller's, and flags limited to the
            // three defined bits, which is why 0xf8 must be clear.
            if (packet == null || packetLength < HeaderSize ||
                BitConverter.ToUInt32(packet, start) != 1296520261u ||
                packet[start + 4] != Message || packet[start + 5] > 3 || packet[start + 6] != revision ||
                (packet[start + 7] & 0xf8) != 0)
                return false;
            // Without Present the packet must be exactly 20 bytes and must not claim Visible:
            // flags 0 or 4 pass, while flags 2 or 6 fail.
            if ((packet[start + 7] & Present) == 0)
                return packetLength == HeaderSize && (packet[start + 7] & Visible) == 0;
            // With Present the packet must be exactly 104 bytes, gun id may not be 0xffff,
            // equipment revision may not be 0, and the layer must be 0 to 31.
            if (packetLength != StateSize || BitConverter.ToUInt16(packet, start + 16) == 0xffff ||
                BitConverter.ToUInt16(packet, start + 18) == 0 || packet[start + HeaderSize] > 31 ||
                packet[start + 21] > 3 || packet[start + 22] > 2 || packet[start + 23] > 2)
                return false;
            // Steps through the 19 float fields from byte 28 to 100; the culling mask at 24 is an
            // integer and is not part of this check.
            for (var offset = 28; offset < StateSize; offset += 4)
            {
                var value = ProjectileWire.ReadSingle(packet, start + offset);
                if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            }
            // Only intensity (84) and range (88) must be non-negative; depth, spot angle and
            // bounce may be any finite value.
            return ProjectileWire.ReadSingle(packet, start + 84) >= 0f &&
                   ProjectileWire.ReadSingle(packet, start + 88) >= 0f;
        }

        /// <summary>
        /// Reads from index 0 regardless of any start used during validation, and relies on the
        /// length and flag checks already passed.
        /// </summary>
        internal static Frame ReadValidated(byte[] packet)
        {
            var frame = new Frame
            {
                Slot = packet[5], Flags = packet[7],
                Sequence = BitConverter.ToUInt32(packet, 8), SourceTick = BitConverter.ToUInt32(packet, 12),
                GunId = BitConverter.ToUInt16(packet, 16), EquipmentRevision = BitConverter.ToUInt16(packet, 18)
            };
            // A header-only frame comes back with every state field at its default value.
            if ((frame.Flags & Present) == 0) return frame;
            frame.Layer = packet[HeaderSize];
            frame.Type = (LightType)packet[21];
            frame.Shadows = (LightShadows)packet[22];
            frame.RenderMode = (LightRenderMode)packet[23];
            frame.CullingMask = BitConverter.ToInt32(packet, 24);
            frame.Position = ReadVector(packet, 28);
            frame.Rotation = new Quaternion(
                ProjectileWire.ReadSingle(packet, 40), ProjectileWire.ReadSingle(packet, 44),
                ProjectileWire.ReadSingle(packet, 48), ProjectileWire.ReadSingle(packet, 52));
            frame.Scale = ReadVector(packet, 56);
            frame.Color = new Color(
                ProjectileWire.ReadSingle(packet, 68), ProjectileWire.ReadSingle(packet, 72),
                ProjectileWire.ReadSingle(packet, 76), ProjectileWire.ReadSingle(packet, 80));
            frame.Intensity = ProjectileWire.ReadSingle(packet, 84);
            frame.Range = ProjectileWire.ReadSingle(packet, 88);
            frame.Depth = ProjectileWire.ReadSingle(packet, 92);
            frame.SpotAngle = ProjectileWire.ReadSingle(packet, 96);
            frame.BounceIntensity = ProjectileWire.ReadSingle(packet, 100);
            return frame;
        }

        /// <summary>
        /// Three consecutive floats x, y, z, 12 bytes, matching the order ReadVector reads them
        /// back.
        /// </summary>
        private static void WriteVector(byte[] packet, int offset, Vector3 value)
        {
            ProjectileWire.WriteSingle(packet, offset, value.x);
            ProjectileWire.WriteSingle(packet, offset + 4, value.y);
            ProjectileWire.WriteSingle(packet, offset + 8, value.z);
        }

        private static Vector3 ReadVector(byte[] packet, int offset)
        {
            return new Vector3(ProjectileWire.ReadSingle(packet, offset), ProjectileWire.ReadSingle(packet, offset + 4), ProjectileWire.ReadSingle(packet, offset + 8));
        }
    }
}
