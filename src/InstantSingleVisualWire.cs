/*
 * Builds and checks variable-length packets of message type 54 that carry one slot's visual calls
 * and poses. Build writes a 20-byte header, then each 28-byte call record, then each 60-byte pose
 * record; header byte 6 is the OR of every call kind, and bytes 16 and 17 hold the two record
 * counts. ValidRange requires counts within limits, at least one record, an exact total length, a
 * known kind and option range for each call, finite floats and a kind byte equal to the OR of the
 * calls it finds. ReadValidated does no checks and expects a packet Valid has already accepted.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[assembly: IgnoresAccessChecksTo("Assembly-CSharp")]

namespace EtgMultiplayer
{
    internal static class InstantSingleVisualWire
    {
        internal const byte Message = 54;
        /// <summary>
        /// White, Friction and Freeze are call kinds, each a distinct bit so they can be OR'd into
        /// header byte 6.
        /// </summary>
        internal const byte White = 1;
        internal const byte Friction = 2;
        internal const byte Freeze = 4;
        /// <summary>
        /// These four bits fit the low nibble that ValidRange allows in a pose's flags byte.
        /// </summary>
        internal const byte IgnorePools = 1;
        internal const byte FlipX = 2;
        internal const byte FlipY = 4;
        internal const byte Perpendicular = 8;
        internal const int HeaderSize = 20;
        /// <summary>
        /// A call is 4 bytes (kind, options, two zero bytes) plus 6 floats; a pose is 4 bytes
        /// (flags, three zero bytes) plus 14 floats. The largest packet is 20 + 4*28 + 16*60 = 1092
        /// bytes.
        /// </summary>
        internal const int CallSize = 28;
        internal const int PoseSize = 60;
        internal const int MaxCalls = 4;
        internal const int MaxPoses = 16;

        /// <summary>
        /// Build reads the lengths of both Calls and Poses, so neither array may be null, even when
        /// it is empty.
        /// </summary>
        internal sealed class Frame
        {
            internal byte Slot;
            internal uint Sequence;
            internal int GunId;
            internal Call[] Calls;
            internal Pose[] Poses;
        }
        internal struct Call
        {
            internal byte Kind;
            internal byte Options;
            internal float Duration, Hold;
            internal Color Color;
        }
        internal struct Pose
        {
            internal byte Flags;
            internal Vector3 Position, Scale;
            internal Vector3 SpriteScale;
            internal Quaternion Rotation;
            internal float Height;
        }

        internal static byte[] Build(Frame frame, byte revision)
        {
            // The size comes straight from the two counts, e.g. 1 call and 2 poses give 20 + 28 +
            // 120 = 168 bytes.
            var payload = new byte[HeaderSize + frame.Calls.Length * CallSize + frame.Poses.Length * PoseSize];
            Array.Copy(BitConverter.GetBytes(1296520261u), payload, 4);
            payload[4] = Message;
            payload[5] = frame.Slot;
            // Unlike the gun light packet, the revision goes in byte 7 here, because byte 6 holds
            // the kind mask.
            payload[7] = revision;
            Array.Copy(BitConverter.GetBytes(frame.Sequence), 0, payload, 8, 4);
            Array.Copy(BitConverter.GetBytes(frame.GunId), 0, payload, 12, 4);
            // Counts are cast to byte without checks; ValidRange later rejects more than 4 calls,
            // more than 16 poses, or none of either.
            payload[16] = (byte)frame.Calls.Length;
            payload[17] = (byte)frame.Poses.Length;
            var offset = HeaderSize;
            foreach (var call in frame.Calls)
            {
                // Builds the kind mask from the same records it writes, e.g. a White call and a
                // Freeze call give 1 | 4 = 5, which is the value ValidRange will expect.
                payload[6] |= call.Kind;
                payload[offset] = call.Kind;
                payload[offset + 1] = call.Options;
                // Fills record offsets 4 to 24; bytes 2 and 3 stay zero, as ValidRange requires.
                var values = new[] { call.Duration, call.Hold, call.Color.r, call.Color.g, call.Color.b, call.Color.a };
                for (var i = 0; i < values.Length; i++)
                    ProjectileWire.WriteSingle(payload, offset + 4 + i * 4, values[i]);
                offset += CallSize;
            }
            foreach (var pose in frame.Poses)
            {
                payload[offset] = pose.Flags;
                // The order fixes the offsets ReadValidated uses: position at 4, rotation at 16,
                // scale at 32, sprite scale at 44 and height at 56.
                var values = new[]
                {
                    pose.Position.x, pose.Position.y, pose.Position.z,
                    pose.Rotation.x, pose.Rotation.y, pose.Rotation.z, pose.Rotation.w,
                    pose.Scale.x, pose.Scale.y, pose.Scale.z,
                    pose.SpriteScale.x, pose.SpriteScale.y, pose.SpriteScale.z,
                    pose.Height
                };
                for (var i = 0; i < values.Length; i++)
                    ProjectileWire.WriteSingle(payload, offset + 4 + i * 4, values[i]);
                offset += PoseSize;
            }
            return payload;
        }

        internal static bool Valid(byte[] packet, byte revision)
        {
            return ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision);
        }

        internal static bool ValidRange(byte[] packet, int start, int packetLength, byte revision)
        {
            // The header must also have a nonzero sequence, a non-negative GunId, zero bytes 18
            // and 19, at least one record, and a length that matches the counts exactly.
            if (packet == null || packetLength < HeaderSize ||
                BitConverter.ToUInt32(packet, start) != 1296520261u ||
                packet[start + 4] != Message || packet[start + 5] > 3 || (packet[start + 6] & 0xf8) != 0 ||
                packet[start + 7] != revision || BitConverter.ToUInt32(packet, start + 8) == 0u ||
                BitConverter.ToInt32(packet, start + 12) < 0 ||
                packet[start + 16] > MaxCalls || packet[start + 17] > MaxPoses ||
                packet[start + 18] != 0 || packet[start + 19] != 0 ||
                packet[start + 16] + packet[start + 17] == 0 ||
                packetLength != HeaderSize + packet[start + 16] * CallSize + packet[start + 17] * PoseSize)
                return false;
            byte calls = 0; var offset = HeaderSize;
            for (var i = 0; i < packet[start + 16]; i++)
            {
                var kind = packet[start + offset]; var options = packet[start + offset + 1];
                // Each kind maps to its highest allowed options value (White 1, Friction 3, Freeze
                // 0); any other kind, including a combination such as 3, gets -1 and is rejected.
                var max = kind == White ? 1 : kind == Friction ? 3 : kind == Freeze ? 0 : -1;
                if (max < 0 || options > max || packet[start + offset + 2] != 0 || packet[start + offset + 3] != 0)
                    return false;
                for (var value = 4; value < CallSize; value += 4)
                {
                    var scalar = BitConverter.ToSingle(packet, start + offset + value);
                    if (float.IsNaN(scalar) || float.IsInfinity(scalar)) return false;
                }
                // Only the first float, Duration, must be non-negative; Hold and colour only have
                // to be finite.
                if (BitConverter.ToSingle(packet, start + offset + 4) < 0f) return false;
                calls |= kind; offset += CallSize;
            }
            // Repeated kinds are allowed: two Friction calls give a mask of 2, so a header
            // claiming 3 would fail here.
            if (packet[start + 6] != calls) return false;
            for (var i = 0; i < packet[start + 17]; i++)
            {
                // A pose may set only the low four flag bits, and its three padding bytes must be
                // zero.
                if ((packet[start + offset] & 0xf0) != 0 || packet[start + offset + 1] != 0 ||
                    packet[start + offset + 2] != 0 || packet[start + offset + 3] != 0)
                    return false;
                for (var value = 4; value < PoseSize; value += 4)
                {
                    var scalar = BitConverter.ToSingle(packet, start + offset + value);
                    if (float.IsNaN(scalar) || float.IsInfinity(scalar)) return false;
                }
                offset += PoseSize;
            }
            return true;
        }

        internal static Frame ReadValidated(byte[] packet)
        {
            // Reads from index 0; HeaderSize - 4 and HeaderSize - 3 are the count bytes 16 and 17.
            // The kind mask and revision are not kept in the Frame.
            var result = new Frame { Slot = packet[5], Sequence = BitConverter.ToUInt32(packet, 8), GunId = BitConverter.ToInt32(packet, 12), Calls = new Call[packet[HeaderSize - 4]], Poses = new Pose[packet[HeaderSize - 3]] };
            var offset = HeaderSize;
            for (var i = 0; i < result.Calls.Length; i++)
            {
                result.Calls[i] = new Call { Kind = packet[offset], Options = packet[offset + 1], Duration = BitConverter.ToSingle(packet, offset + 4), Hold = BitConverter.ToSingle(packet, offset + 8), Color = new Color(BitConverter.ToSingle(packet, offset + 12), BitConverter.ToSingle(packet, offset + 16), BitConverter.ToSingle(packet, offset + 20), BitConverter.ToSingle(packet, offset + 24)) };
                offset += CallSize;
            }
            for (var i = 0; i < result.Poses.Length; i++)
            {
                result.Poses[i] = new Pose { Flags = packet[offset], Position = ReadVector(packet, offset + 4), Rotation = new Quaternion(BitConverter.ToSingle(packet, offset + 16), BitConverter.ToSingle(packet, offset + 20), BitConverter.ToSingle(packet, offset + 24), BitConverter.ToSingle(packet, offset + 28)), Scale = ReadVector(packet, offset + 32), SpriteScale = ReadVector(packet, offset + 44), Height = BitConverter.ToSingle(packet, offset + 56) };
                offset += PoseSize;
            }
            return result;
        }

        private static Vector3 ReadVector(byte[] packet, int offset)
        {
            return new Vector3(BitConverter.ToSingle(packet, offset), BitConverter.ToSingle(packet, offset + 4), BitConverter.ToSingle(packet, offset + 8));
        }
    }
}
