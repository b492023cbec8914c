using System;

namespace EtgMultiplayer
{
    /// <summary>
    /// Header is 24 bytes: magic, message, kind, count, revision, sequence, instance key, companion
    /// key, owner slot, then three zero bytes. Birth adds item id, room x and room y (36 bytes).
    /// Pose adds 32-byte parts. Terminal is the header alone.
    /// </summary>
    public static class BabyDragunWire
    {
        public const byte Message = 244;
        public const byte MsgBabyDragunPose = 111;
        public const int HeaderSize = 24;
        public const int BirthSize = 36;
        public const int PartSize = 32;
        /// <summary>
        /// The literal 20 in BuildBirth and ValidRange must match MaxSegments.
        /// </summary>
        public const int MaxSegments = 20, MaxParts = 21;
        public const byte Revision = 0xff;
        public const int OwnerSlotOffset = 20;
        public const int BirthItemOffset = 24;
        public const int BirthRoomXOffset = 28;
        public const int BirthRoomYOffset = 32;
        public const byte KindBirth = 1, KindPose = 2, KindTerminal = 3;
        public const byte PartHead = 0, FlagVisible = 1, FlagFlipX = 2, FlagFlipY = 4;
        /// <summary>
        /// Any flag bit outside these three makes a pose invalid.
        /// </summary>
        const byte FlagKnown = FlagVisible | FlagFlipX | FlagFlipY;
        public const int InstanceKeyOffset = 12, CompanionKeyOffset = 16, SequenceOffset = 8;
        public const int PartIndexOffset = 0, PartFlagsOffset = 1, PartSpriteOffset = 2, PartXOffset = 4;
        public const int PartYOffset = 8, PartZOffset = 12, PartAngleOffset = 16, PartScaleXOffset = 20;
        public const int PartScaleYOffset = 24, PartHeightOffset = 28;

        public static byte[] BuildBirth(uint sequence, uint instanceKey, uint companionKey,
                                        int itemId, int segmentCount, int roomX, int roomY,
                                        byte ownerSlot, byte revision)
        {
            // Zero sequence and zero keys are refused here and again by ValidRange, so no valid
            // packet carries them.
            if (sequence == 0 || instanceKey == 0 || companionKey == 0 || itemId <= 0
                || segmentCount < 1 || segmentCount > 20 || ownerSlot > 3) return null;
            byte[] packet = new byte[BirthSize];
            WriteHeader(packet, KindBirth, (byte)segmentCount, revision, sequence,
                        instanceKey, companionKey, ownerSlot);
            BitConverter.GetBytes(itemId).CopyTo(packet, BirthItemOffset);
            BitConverter.GetBytes(roomX).CopyTo(packet, BirthRoomXOffset);
            BitConverter.GetBytes(roomY).CopyTo(packet, BirthRoomYOffset);
            return packet;
        }

        // Terminal packets carry a header only and validate with zero parts.
        public static byte[] BuildTerminal(uint sequence, uint instanceKey,
                                           uint companionKey, byte ownerSlot,
                                           byte revision)
        {
            if (sequence == 0 || instanceKey == 0 || companionKey == 0 || ownerSlot > 3) return null;
            byte[] packet = new byte[HeaderSize];
            WriteHeader(packet, KindTerminal, 0, revision, sequence,
                        instanceKey, companionKey, ownerSlot);
            return packet;
        }

        public static byte[] BuildPose(uint sequence, uint instanceKey,
                                       uint companionKey, BabyDragunPart[] parts,
                                       int count, byte ownerSlot, byte revision)
        {
            // count must not exceed MaxParts. For example, the full 21 parts give 24 + 21 * 32 =
            // 696 bytes.
            if (sequence == 0 || instanceKey == 0 || companionKey == 0 || parts == null
                || count < 1 || count > MaxParts || count > parts.Length
                || ownerSlot > 3) return null;
            byte[] packet = new byte[HeaderSize + count * PartSize];
            WriteHeader(packet, KindPose, (byte)count, revision, sequence,
                        instanceKey, companionKey, ownerSlot);
            for (int i = 0; i < count; ++i)
            {
                BabyDragunPart part = parts[i];
                int o = HeaderSize + i * PartSize;
                packet[o + PartIndexOffset] = part.Index;
                packet[o + PartFlagsOffset] = part.Flags;
                BitConverter.GetBytes(part.SpriteId).CopyTo(packet, o + PartSpriteOffset);
                BitConverter.GetBytes(part.X).CopyTo(packet, o + PartXOffset);
                BitConverter.GetBytes(part.Y).CopyTo(packet, o + PartYOffset);
                BitConverter.GetBytes(part.Z).CopyTo(packet, o + PartZOffset);
                BitConverter.GetBytes(part.Angle).CopyTo(packet, o + PartAngleOffset);
                BitConverter.GetBytes(part.ScaleX).CopyTo(packet, o + PartScaleXOffset);
                BitConverter.GetBytes(part.ScaleY).CopyTo(packet, o + PartScaleYOffset);
                BitConverter.GetBytes(part.HeightOffGround).CopyTo(packet, o + PartHeightOffset);
            }
            return packet;
        }

        static void WriteHeader(byte[] packet, byte kind, byte count, byte revision,
                                uint sequence, uint instanceKey,
                                uint companionKey, byte ownerSlot)
        {
            Array.Copy(BitConverter.GetBytes(0x4D475445u), 0, packet, 0, 4);
            // Pose uses its own message id. Birth and terminal share Message and are told apart by
            // the kind byte.
            packet[4] = kind == KindPose ? MsgBabyDragunPose : Message;
            packet[5] = kind; packet[6] = count; packet[7] = revision;
            Array.Copy(BitConverter.GetBytes(sequence), 0, packet, SequenceOffset, 4);
            Array.Copy(BitConverter.GetBytes(instanceKey), 0, packet, InstanceKeyOffset, 4);
            Array.Copy(BitConverter.GetBytes(companionKey), 0, packet, CompanionKeyOffset, 4);
            packet[OwnerSlotOffset] = ownerSlot;
        }

        public static bool Valid(byte[] data, byte revision)
        {
            return ValidRange(data, 0, data == null ? 0 : data.Length, revision);
        }

        internal static bool ValidRange(byte[] data, int start,
                                        int packetLength, byte revision)
        {
            // The expected message byte depends on the kind byte, so a pose sent under Message is
            // rejected, and so is a birth sent under the pose id.
            if (data == null || packetLength < HeaderSize
                || BitConverter.ToUInt32(data, start) != 0x4D475445
                || data[start + 4] != (data[start + 5] == KindPose
                                         ? MsgBabyDragunPose : Message)
                || data[start + 7] != revision
                || BitConverter.ToUInt32(data, start + SequenceOffset) == 0
                || BitConverter.ToUInt32(data, start + InstanceKeyOffset) == 0
                || BitConverter.ToUInt32(data, start + CompanionKeyOffset) == 0
                || data[start + OwnerSlotOffset] > 3 || data[start + 21] != 0
                || data[start + 22] != 0 || data[start + 23] != 0) return false;
            switch (data[start + 5])
            {
                case KindBirth:
                    return packetLength == BirthSize
                        && data[start + 6] >= 1 && data[start + 6] <= 20
                        && BitConverter.ToInt32(data, start + BirthItemOffset) > 0;
                case KindTerminal:
                    return packetLength == HeaderSize && data[start + 6] == 0;
                case KindPose:
                    int count = data[start + 6];
                    if (count < 1 || count > MaxParts
                        || packetLength != HeaderSize + count * PartSize) return false;
                    // Each index from 0 to count - 1 must appear exactly once, so the parts form a
                    // permutation. Because index is below count, which is at most 21, the bit fits
                    // in a uint.
                    uint seen = 0;
                    for (int part = 0; part < count; ++part)
                    {
                        int at = start + HeaderSize + part * PartSize;
                        int index = data[at + PartIndexOffset];
                        uint bit = 1u << index;
                        if (index >= count || (seen & bit) != 0
                            || (data[at + PartFlagsOffset] & ~FlagKnown) != 0)
                            return false;
                        seen |= bit;
                        // Checks the seven floats from X to HeightOffGround at 4-byte steps.
                        // SpriteId and the index and flags bytes are not floats.
                        for (int offset = PartXOffset; offset <= PartHeightOffset; offset += 4)
                            if (!Finite(BitConverter.ToSingle(data, at + offset))) return false;
                    }
                    return true;
                default: return false;
            }
        }

        /// <summary>
        /// Checks only the length and the kind, so a wrong kind reads as 0.
        /// </summary>
        public static int ReadSegmentCount(byte[] data)
        {
            return data == null || data.Length < HeaderSize || data[5] != KindBirth
                ? 0 : data[6];
        }
        public static int ReadItemId(byte[] data)
        {
            // A valid birth always has a positive item id, so 0 means the packet is not a birth.
            return data == null || data.Length != BirthSize || data[5] != KindBirth
                ? 0 : BitConverter.ToInt32(data, BirthItemOffset);
        }
        public static int ReadPartCount(byte[] data)
        {
            return data == null || data.Length < HeaderSize || data[5] != KindPose
                ? 0 : data[6];
        }
        /// <summary>
        /// Returns a default part for a non-pose packet or an index at or beyond the part count.
        /// SpriteId is read from its 2-byte slot.
        /// </summary>
        public static BabyDragunPart ReadPart(byte[] data, int partIndex)
        {
            if (data == null || partIndex < 0 || data.Length < HeaderSize
                || data[5] != KindPose || partIndex >= data[6]) return default(BabyDragunPart);
            int o = HeaderSize + partIndex * PartSize;
            return new BabyDragunPart
            {
                Index = data[o + PartIndexOffset], Flags = data[o + PartFlagsOffset],
                SpriteId = BitConverter.ToUInt16(data, o + PartSpriteOffset),
                X = BitConverter.ToSingle(data, o + PartXOffset),
                Y = BitConverter.ToSingle(data, o + PartYOffset),
                Z = BitConverter.ToSingle(data, o + PartZOffset),
                Angle = BitConverter.ToSingle(data, o + PartAngleOffset),
                ScaleX = BitConverter.ToSingle(data, o + PartScaleXOffset),
                ScaleY = BitConverter.ToSingle(data, o + PartScaleYOffset),
                HeightOffGround = BitConverter.ToSingle(data, o + PartHeightOffset)
            };
        }
        public static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
