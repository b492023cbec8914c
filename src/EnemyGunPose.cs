/*
 * Packs an enemy gun pose into four bytes in one of two forms. The normal form holds a rotation, a
 * flag byte and a height tier. When flags equals Pair, the bytes instead hold two 15-bit slot
 * words whose angle and bit fields are checked by ValidSlot. Write and Read place the four bytes
 * at offset 18 of a larger record, and Read also requires bytes 22 and 23 to be clear apart from
 * the low bit of 22.
 */
using System;

namespace EtgMultiplayer
{
    public struct EnemyGunPose
    {
        public const byte Present = 1, FlipInput = 2, Alternate = 4, FlipY = 8, HandsHigh = 16;
        public const byte GunLow = 1, GunHigh = 2, GunFlat = 3;
        // flags value 128 turns the tail into two 15-bit slots; the high bit of the
        // fourth byte marks the pair.
        public const byte Pair = 128;
        public const int AngleMask = 255, Positioned = 256, InFront = 512, Behind = 1024,
            NodeActive = 2048, GunDrawn = 4096, HandDrawn = 8192, Flipped = 16384;
        public ushort left, right;
        public short rotation;
        public byte flags, heightTier;
        public bool IsEmpty { get { return flags == 0 && rotation == 0 && heightTier == 0 &&
            left == 0 && right == 0; } }
        public void Write(byte[] data, int offset) { WriteCompact(data, offset + 18); }
        public void WriteCompact(byte[] data, int offset) {
            // In pair form byte 3 carries the high bits of right with 0x80 set; ReadCompact masks
            // that bit off, so right keeps only 15 bits.
            if (flags == Pair) { data[offset] = (byte)left; data[offset + 1] = (byte)(left >> 8);
                data[offset + 2] = (byte)right; data[offset + 3] = (byte)(0x80 | (right >> 8)); return; }
            data[offset] = (byte)rotation; data[offset + 1] = (byte)(rotation >> 8);
            data[offset + 2] = flags; data[offset + 3] = heightTier;
        }
        public static bool Read(byte[] data, int offset, out EnemyGunPose pose, out bool undefined) {
            pose = default(EnemyGunPose);
            undefined = (data[offset + 22] & 0xfe) != 0 || data[offset + 23] != 0;
            if (undefined) return false;
            return ReadCompact(data, offset + 18, out pose, out undefined);
        }
        public static bool ReadCompact(byte[] data, int offset, out EnemyGunPose pose, out bool undefined) {
            pose = default(EnemyGunPose);
            // A normal pose that passes validation has heightTier at most 3, so byte 3's high bit
            // stays clear and it is never read as a pair.
            if ((data[offset + 3] & Pair) != 0) {
                pose.flags = Pair;
                pose.left = BitConverter.ToUInt16(data, offset);
                pose.right = (ushort)(BitConverter.ToUInt16(data, offset + 2) & 0x7fff);
                // left keeps all 16 bits on the wire, so a left with bit 15 set marks the data as
                // undefined.
                undefined = (pose.left & 0x8000) != 0;
                return !undefined && ValidSlot(pose.left) && ValidSlot(pose.right);
            }
            pose.rotation = BitConverter.ToInt16(data, offset);
            pose.flags = data[offset + 2];
            pose.heightTier = data[offset + 3];
            undefined = (pose.flags & ~(Present | FlipInput | Alternate | FlipY | HandsHigh)) != 0;
            // Rotation is bounded to ±2880 (16 × 180).
            return !undefined && pose.heightTier <= GunFlat && pose.rotation >= -16 * 180 &&
                pose.rotation <= 16 * 180;
        }
        private static bool ValidSlot(ushort slot) {
            // Example: slot 0x0A5A has angle 90 (below 180) plus InFront and NodeActive, so it
            // passes; setting both InFront and Behind fails.
            return (slot & AngleMask) < 180 && (slot & (InFront | Behind)) != (InFront | Behind);
        }
    }
}
