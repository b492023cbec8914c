/*
 * Holds the jammed-enemy rules and the two packets that carry jam state. ChanceForCurse maps a
 * curse level to a jam chance, using separate tables for normal enemies and bosses.
 * ExpectedHealthAfter computes the health a jammed enemy should end up with. BuildAssignPacket
 * writes a fixed 32-byte record for one enemy, and BuildStatePacket writes one chunk of up to 48
 * four-byte id and flag records. The shape methods check that a received PacketSlice has the
 * matching layout.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    public static class JammedRules
    {
        public const byte MsgAssign = 144;
        public const byte MsgState = 145;
        /// <summary>
        /// A state chunk is 14 header bytes plus 4 per record, so a full 48-record chunk is 206
        /// bytes and at most 8 chunks describe 384 enemies.
        /// </summary>
        public const int AssignSize = 32, StateHeader = 14, StateRecordSize = 4, StatePerChunk = 48, StateMaxChunks = 8;
        public const byte FlagJammed = 1, FlagBoss = 2, FlagForced = 4;
        /// <summary>
        /// Normal health grows by 250% plus 10, and boss health by 20% plus 100.
        /// </summary>
        public const float NormalPercentIncrease = 2.5f, NormalFlatIncrease = 10f;
        public const float BossPercentIncrease = 0.20f, BossFlatIncrease = 100f;
        public const float NormalHealthCap = 175f;
        public const float MovementSpeedMultiplier = 1.5f, CooldownMultiplier = 2f / 3f;

        public static float ChanceForCurse(int curse, bool boss)
        {
            // Curse 0 or below gives 0. Normal enemies step through 1%, 2%, 5%, 10% and 25%, then
            // 50% from curse 10 up. Bosses get nothing below 7, then 20% at 7 and 8, 30% at 9 and
            // 50% above.
            if (curse <= 0) return 0f;
            if (!boss)
            {
                if (curse <= 2) return 0.01f; if (curse <= 4) return 0.02f;
                if (curse <= 6) return 0.05f; if (curse <= 8) return 0.10f;
                if (curse == 9) return 0.25f;
                return 0.50f;
            }
            if (curse < 7) return 0f;
            if (curse < 9) return BossPercentIncrease;
            if (curse == 9) return 0.30f;
            return 0.50f;
        }

        // Bosses skip the cap, normals clamp to the level-scaled cap.
        public static float ExpectedHealthAfter(bool boss, float baseHealth, float levelMultiplier)
        {
            // For example, a boss with base 1000 becomes 1000 × 1.2 + 100 = 1300.
            if (boss) return baseHealth * (1f + BossPercentIncrease) + BossFlatIncrease;
            // For example, base 40 gives 40 × 3.5 + 10 = 150; with level multiplier 0.8 the cap is
            // 175 × 0.8 = 140, so 140 is returned.
            float raw = baseHealth * (1f + NormalPercentIncrease) + NormalFlatIncrease;
            float cap = NormalHealthCap * levelMultiplier;
            return raw < cap ? raw : cap;
        }

        public static byte[] BuildAssignPacket(byte epoch, uint revision, ushort floor, int id,
            bool jammed, bool boss, bool forced, float curseMean, float roll,
            float healthBefore, float healthAfter)
        {
            var packet = new byte[AssignSize];
            Array.Copy(BitConverter.GetBytes(0x4D475445u), 0, packet, 0, 4);
            // Layout: magic at 0, kind at 4, epoch at 5, flags at 6, id at 8, revision at 10,
            // floor at 14, then curse mean, roll, health after and health before at 16, 20, 24 and
            // 28.
            packet[4] = MsgAssign; packet[5] = epoch;
            // Flag bitfield: bit0=jammed, bit1=boss, bit2=forced.
            byte flags = 0;
            if (jammed) flags |= FlagJammed;
            if (boss) flags |= FlagBoss;
            if (forced) flags |= FlagForced;
            packet[6] = flags; packet[7] = 255;
            // The id keeps only its low 16 bits.
            Array.Copy(BitConverter.GetBytes((ushort)id), 0, packet, 8, 2);
            Array.Copy(BitConverter.GetBytes(revision), 0, packet, 10, 4);
            Array.Copy(BitConverter.GetBytes(floor), 0, packet, StateHeader, 2);
            Array.Copy(BitConverter.GetBytes(curseMean), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(roll), 0, packet, 20, 4);
            Array.Copy(BitConverter.GetBytes(healthAfter), 0, packet, 24, 4);
            Array.Copy(BitConverter.GetBytes(healthBefore), 0, packet, 28, 4);
            return packet;
        }

        // One chunk of the whole jammed set; each record carries id and flags.
        public static byte[] BuildStatePacket(byte epoch, uint revision,
            IList<int> ids, IList<byte> flagsList, int chunk, int chunkCount, int start, int count)
        {
            // The buffer is sized for exactly count records; count, chunk and chunkCount are each
            // written as a single byte.
            var packet = new byte[StateHeader + count * StateRecordSize];
            Array.Copy(BitConverter.GetBytes(0x4D475445u), 0, packet, 0, 4);
            packet[4] = MsgState; packet[5] = epoch; packet[6] = (byte)count;
            packet[7] = 255;
            Array.Copy(BitConverter.GetBytes(revision), 0, packet, 8, 4);
            packet[12] = (byte)chunk; packet[13] = (byte)chunkCount;
            for (int i = 0; i < count; i++)
            {
                // A record without a matching flag entry defaults to 1, FlagJammed.
                byte f = 1;
                if (flagsList != null && start + i < flagsList.Count) f = flagsList[start + i];
                int o = StateHeader + i * StateRecordSize;
                // Ids are read from start through start + count - 1 and cut to 16 bits; the fourth
                // byte of each record stays 0.
                Array.Copy(BitConverter.GetBytes((ushort)ids[start + i]), 0, packet, o, 2);
                packet[o + 2] = f; packet[o + 3] = 0;
            }
            return packet;
        }

        public static bool IsAssignShape(byte[] data, byte protocolRevision)
        {
            // Wraps the array in a PacketSlice so arrays and slices share one check.
            return IsAssignShapeSlice(new PacketSlice(data), protocolRevision);
        }

        internal static bool IsAssignShapeSlice(PacketSlice data, byte protocolRevision)
        {
            if (data.Length != AssignSize) return false;
            if (data.ReadUInt32(0) != 0x4D475445u) return false;
            if (data[4] != MsgAssign || data[7] != protocolRevision) return false;
            if (data[5] == 0) return false; // epoch never 0 once bound
            // Only the three defined flag bits may be set.
            if ((data[6] & 0xf8) != 0) return false;
            return true;
        }

        public static bool IsStateShape(byte[] data, byte protocolRevision)
        {
            return IsStateShapeSlice(new PacketSlice(data), protocolRevision);
        }

        internal static bool IsStateShapeSlice(PacketSlice data, byte protocolRevision)
        {
            if (data.Length < StateHeader) return false;
            if (data.ReadUInt32(0) != 0x4D475445u) return false;
            if (data[4] != MsgState || data[7] != protocolRevision) return false;
            if (data[5] == 0) return false;
            // The record count in byte 6 must fit one chunk and match the length exactly; for
            // example, count 3 requires 14 + 12 = 26 bytes.
            int count = data[6];
            if (count > StatePerChunk) return false;
            if (data.Length != StateHeader + count * StateRecordSize) return false;
            // The chunk count must be 1 to 8, and the chunk index must be below it.
            if (data[13] < 1 || data[13] > StateMaxChunks) return false;
            if (data[12] >= data[13]) return false;
            return true;
        }
    }
}
