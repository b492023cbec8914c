/*
 * Encodes and checks a fixed-size packet for one companion petting step. It carries a kind, the
 * owning and petting slots, their bindings, the companion id, a sequence number and two offsets.
 * Build writes a Frame. Valid or ValidRange checks a received packet's shape, and ReadValidated
 * turns it back into a Frame.
 */
using System;
using UnityEngine;

namespace EtgMultiplayer
{
    internal static class CompanionPetWire
    {
        internal const byte Message = 37;
        internal const byte Begin = 0, PetLoop = 1, EndNotice = 2, EndLoop = 3;
        /// <summary>
        /// 12 header bytes, four u32 ids and two Vector2 offsets: 44 bytes in all.
        /// </summary>
        internal const int Size = 12 + 4 * 4 + 2 * 4 + 2 * 4;

        internal static byte[] Build(Frame frame, byte revision)
        {
            byte[] packet = new byte[Size];
            ProjectileWire.WriteUInt32(packet, 0, 0x4D475445u);
            // Bytes 9 to 11 stay zero from the allocation, as ValidRange requires.
            packet[4] = Message; packet[5] = revision; packet[6] = frame.Kind; packet[7] = frame.Owner; packet[8] = frame.Petter;
            ProjectileWire.WriteUInt32(packet, 12, frame.OwnerBinding); ProjectileWire.WriteUInt32(packet, 16, frame.PetterBinding);
            ProjectileWire.WriteUInt32(packet, 20, frame.Companion); ProjectileWire.WriteUInt32(packet, 24, frame.Sequence);
            ProjectileWire.WriteSingle(packet, 28, frame.BodyOffset.x); ProjectileWire.WriteSingle(packet, 32, frame.BodyOffset.y);
            ProjectileWire.WriteSingle(packet, 36, frame.HitboxOffset.x); ProjectileWire.WriteSingle(packet, 40, frame.HitboxOffset.y);
            return packet;
        }

        internal static bool Valid(byte[] packet, byte revision)
        {
            return ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision);
        }

        /// <summary>
        /// start lets the packet sit inside a larger buffer, but packetLength must still be exactly
        /// 44.
        /// </summary>
        internal static bool ValidRange(byte[] packet, int start, int packetLength, byte revision)
        {
            // Kind, owner and petter must each be 0 to 3, and owner and petter must differ. The
            // two bindings, the companion and the sequence must be non-zero, and the revision byte
            // must equal the caller's.
            if (packet == null || packetLength != Size || BitConverter.ToUInt32(packet, start) != 0x4D475445u || packet[start + 4] != Message || packet[start + 5] != revision || packet[start + 6] > 3 || packet[start + 7] > 3 || packet[start + 8] > 3 || packet[start + 7] == packet[start + 8] || packet[start + 9] != 0 || packet[start + 10] != 0 || packet[start + 11] != 0 || BitConverter.ToUInt32(packet, start + 12) == 0 || BitConverter.ToUInt32(packet, start + 16) == 0 || BitConverter.ToUInt32(packet, start + 20) == 0 || BitConverter.ToUInt32(packet, start + 24) == 0) return false;
            // All four offset floats must be finite.
            for (int at = 28; at < Size; at += 4) { float value = BitConverter.ToSingle(packet, start + at); if (float.IsNaN(value) || float.IsInfinity(value)) return false; }
            return true;
        }

        internal static Frame ReadValidated(byte[] packet)
        {
            // Reads fixed offsets from index 0 without checks, so call it only on a whole packet
            // that passed Valid.
            return new Frame { Kind = packet[6], Owner = packet[7], Petter = packet[8], OwnerBinding = BitConverter.ToUInt32(packet, 12), PetterBinding = BitConverter.ToUInt32(packet, 16), Companion = BitConverter.ToUInt32(packet, 20), Sequence = BitConverter.ToUInt32(packet, 24), BodyOffset = new Vector2(BitConverter.ToSingle(packet, 28), BitConverter.ToSingle(packet, 32)), HitboxOffset = new Vector2(BitConverter.ToSingle(packet, 36), BitConverter.ToSingle(packet, 40)) };
        }

        internal sealed class Frame { internal byte Kind, Owner, Petter; internal uint OwnerBinding, PetterBinding, Companion, Sequence; internal Vector2 BodyOffset, HitboxOffset; }
    }
}
