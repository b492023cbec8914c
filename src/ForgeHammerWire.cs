/*
 * Serializes one hammer snapshot as a 108-byte fixed block followed by a variable list of 4-byte
 * projectile IDs, and rebuilds it only after every field passes validation. Encode and TryRead
 * share the same offsets: header and room fields first, five floats at 40, four 12-byte animation
 * records at 60, and projectile IDs from 108. The reader must be given the revision byte the
 * writer used.
 */
using System;

namespace EtgMultiplayer
{
    // One authoritative hammer snapshot.
    internal sealed class ForgeHammerFrame
    {
        internal ushort HammerId;
        internal int RoomX, RoomY, PlacedX, PlacedY;
        internal uint Sequence, SourceMillis, Impact;
        /// <summary>
        /// Always four records, matching the four 12-byte slots that the wire reserves between
        /// offsets 60 and 107.
        /// </summary>
        internal readonly ForgeHammerAnimation[] Animations =
            new ForgeHammerAnimation[4];
        /// <summary>
        /// Starts empty so Encode can take its length directly; each entry occupies 4 bytes after
        /// the fixed block.
        /// </summary>
        internal uint[] Projectiles = new uint[0];
        internal ForgeHammerPhase Phase;
        internal byte Flags, TargetSlot;
        internal float PositionX, PositionY, PositionZ, TargetX, TargetY;
    }

    internal static class ForgeHammerWire
    {
        internal const byte Message = 221;
        internal const int Size = 108;
        // Reject more before allocation.
        internal const int MaxImpactProjectiles = 64;
        /// <summary>
        /// These are the only bits allowed in the frame's flags byte at offset 6; TryRead rejects
        /// any other bit.
        /// </summary>
        internal const byte Active = 1 << 0;
        internal const byte Left = 1 << 1;
        internal const byte BodyEnabled = 1 << 2;
        /// <summary>
        /// These bits are allowed in each animation record's flags byte. They reuse the frame-flag
        /// bit values but are checked separately.
        /// </summary>
        internal const byte Visible = 1 << 0;
        internal const byte ObjectActive = 1 << 1;
        internal const byte Playing = 1 << 2;
        internal const ushort NoClip = ushort.MaxValue;

        internal static byte[] Encode(ForgeHammerFrame frame, byte revision)
        {
            // Three projectiles give 108 + 3 * 4 = 120 bytes.
            byte[] packet = new byte[Size + frame.Projectiles.Length * 4];
            Array.Copy(BitConverter.GetBytes(1296520261u), packet, 4);
            packet[4] = Message; packet[5] = (byte)frame.Phase; packet[6] = frame.Flags; packet[7] = revision;
            Array.Copy(BitConverter.GetBytes(frame.RoomX), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(frame.RoomY), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(frame.PlacedX), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(frame.PlacedY), 0, packet, 20, 4);
            Array.Copy(BitConverter.GetBytes(frame.Sequence), 0, packet, 24, 4);
            Array.Copy(BitConverter.GetBytes(frame.SourceMillis), 0, packet, 28, 4);
            Array.Copy(BitConverter.GetBytes(frame.Impact), 0, packet, 32, 4);
            // The projectile count is kept in one byte, and TryRead accepts at most
            // MaxImpactProjectiles.
            packet[36] = frame.TargetSlot; packet[37] = (byte)frame.Projectiles.Length;
            Array.Copy(BitConverter.GetBytes(frame.HammerId), 0, packet, 38, 2);
            float[] scalars = { frame.PositionX, frame.PositionY, frame.PositionZ,
                frame.TargetX, frame.TargetY };
            for (int value = 0; value < scalars.Length; value++)
                Array.Copy(BitConverter.GetBytes(scalars[value]), 0, packet, 40 + value * 4, 4);
            for (int slot = 0; slot < frame.Animations.Length; slot++) {
                ForgeHammerAnimation animation = frame.Animations[slot];
                int at = 60 + slot * 12;
                Array.Copy(BitConverter.GetBytes(animation.Clip), 0, packet, at, 2);
                Array.Copy(BitConverter.GetBytes(animation.Frame), 0, packet, at + 2, 2);
                Array.Copy(BitConverter.GetBytes(animation.Sprite), 0, packet, at + 4, 2);
                // Byte at + 7 is left zero as padding, which TryRead requires.
                packet[at + 6] = animation.Flags;
                Array.Copy(BitConverter.GetBytes(animation.Height), 0, packet, at + 8, 4);
            }
            for (int value = 0; value < frame.Projectiles.Length; value++)
                Array.Copy(BitConverter.GetBytes(frame.Projectiles[value]), 0,
                    packet, Size + value * 4, 4);
            return packet;
        }

        internal static bool TryRead(byte[] packet, byte revision, out ForgeHammerFrame frame)
        {
            frame = null;
            // Length is checked against Size before byte 37 is read, and the count is capped
            // before it sizes the array. A TargetSlot of 0 to 3 or 255 passes, and a zero HammerId
            // or Sequence fails.
            if (packet == null || packet.Length < Size || packet[37] > MaxImpactProjectiles || packet.Length != Size + packet[37] * 4
                || BitConverter.ToUInt32(packet, 0) != 1296520261u
                || packet[4] != Message || packet[5] > 5
                || (packet[6] & ~(Active | Left | BodyEnabled)) != 0 || packet[7] != revision
                || (packet[36] >= 4 && packet[36] != byte.MaxValue)
                || BitConverter.ToUInt16(packet, 38) == 0 || BitConverter.ToUInt32(packet, 24) == 0) return false;
            // Offsets 40 to 56 hold the position and target floats; a NaN or infinity in any of
            // them rejects the whole frame.
            for (int offset = 40; offset < 60; offset += 4) {
                float finite = BitConverter.ToSingle(packet, offset);
                if (float.IsNaN(finite) || float.IsInfinity(finite)) return false;
            }
            ForgeHammerFrame result = new ForgeHammerFrame {
                Phase = (ForgeHammerPhase)packet[5], Flags = packet[6], TargetSlot = packet[36],
                RoomX = BitConverter.ToInt32(packet, 8), RoomY = BitConverter.ToInt32(packet, 12),
                PlacedX = BitConverter.ToInt32(packet, 16), PlacedY = BitConverter.ToInt32(packet, 20),
                Sequence = BitConverter.ToUInt32(packet, 24), SourceMillis = BitConverter.ToUInt32(packet, 28),
                Impact = BitConverter.ToUInt32(packet, 32), HammerId = BitConverter.ToUInt16(packet, 38),
                PositionX = BitConverter.ToSingle(packet, 40), PositionY = BitConverter.ToSingle(packet, 44),
                PositionZ = BitConverter.ToSingle(packet, 48), TargetX = BitConverter.ToSingle(packet, 52),
                TargetY = BitConverter.ToSingle(packet, 56)
            };
            for (int slot = 0; slot < result.Animations.Length; slot++) {
                int at = 60 + slot * 12;
                float height = BitConverter.ToSingle(packet, at + 8);
                // Each record needs only known flag bits, a zero padding byte and a finite height,
                // while Clip, Frame and Sprite may take any 16-bit value.
                if ((packet[at + 6] & ~(Visible | ObjectActive | Playing)) != 0 || packet[at + 7] != 0
                    || float.IsNaN(height) || float.IsInfinity(height)) return false;
                result.Animations[slot] = new ForgeHammerAnimation {
                    Clip = BitConverter.ToUInt16(packet, at), Frame = BitConverter.ToUInt16(packet, at + 2),
                    Sprite = BitConverter.ToUInt16(packet, at + 4), Flags = packet[at + 6], Height = height
                };
            }
            result.Projectiles = new uint[packet[37]];
            for (int value = 0; value < result.Projectiles.Length; value++) {
                uint id = BitConverter.ToUInt32(packet, Size + value * 4);
                // A zero projectile ID rejects the packet, so zero never appears in a decoded
                // list.
                if (id == 0) return false;
                result.Projectiles[value] = id;
            }
            // frame is assigned only here, so any rejection leaves it null.
            frame = result;
            return true;
        }
    }
}
