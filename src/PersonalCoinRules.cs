/*
 * Helpers for personal coins: an ordinal scheme packing a personal flag, a 4-bit owner slot and a
 * 24-bit sequence into one uint; lifespan and flicker timing; and a fixed 35-byte credit/ack
 * packet with its builder, validator and reader. PersonalCoinCreditDedup then lets each coin id be
 * credited once per branch and forgets its ids when the branch changes.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    internal static class PersonalCoinRules
    {
        /// <summary>
        /// Message type byte written at offset 4 and checked by IsValidSlice.
        /// </summary>
        public const byte MsgCoinPersonalCredit = 28;
        public const int PacketSize = 35;
        public const byte SubTypeCredit = 1;
        public const byte SubTypeAck = 2;
        public const float DefaultLifespanSeconds = 6f;
        /// <summary>
        /// Bit 31 flags a personal coin, bits 24-27 hold the owner slot and bits 0-23 the sequence;
        /// encoded ordinals leave bits 28-30 zero.
        /// </summary>
        const uint PersonalFlag = 0x80000000;
        const uint OwnerSlotMask = 0x0F000000;
        const int OwnerSlotShift = 24;
        public const uint SequenceMask = 0x00FFFFFF;

        public static bool IsPersonalOrdinal(uint ordinal)
        {
            return (ordinal & PersonalFlag) != 0;
        }

        public static int PersonalOwnerSlot(uint ordinal)
        {
            if ((ordinal & PersonalFlag) == 0) return -1;
            // Clear the sign/high flag bit before extracting the slot so owner-slot 8 cannot sign-extend into an invalid slot.
            return (int)(ordinal & OwnerSlotMask) >>> OwnerSlotShift;
        }

        /// <summary>
        /// Slot and sequence are masked, not checked: slot 17 becomes 1, and sequence 0x1000005
        /// keeps only 0x000005. EncodePersonalOrdinal(3, 5) gives 0x83000005, for which
        /// PersonalOwnerSlot returns 3.
        /// </summary>
        public static uint EncodePersonalOrdinal(int ownerSlot, uint sequence)
        {
            uint slotBits = (uint)(ownerSlot & 0x0F);
            return PersonalFlag | (slotBits << OwnerSlotShift) | (sequence & SequenceMask);
        }

        /// <summary>
        /// Only non-meta coins with no owner slot (PersonalOwnerSlot's -1) qualify.
        /// </summary>
        public static bool ShouldAttractToRemote(bool isMeta, int personalOwnerSlot)
        {
            return !isMeta && personalOwnerSlot < 0;
        }

        /// <summary>
        /// Unusable or very short lifespans (NaN, infinite, or 0.5 s and below) fall back to 6 s.
        /// </summary>
        public static float ResolveLifespanSeconds(float cachedLifespan)
        {
            if (float.IsNaN(cachedLifespan) || float.IsInfinity(cachedLifespan) || cachedLifespan <= 0.5f)
                return DefaultLifespanSeconds;
            return cachedLifespan;
        }

        /// <summary>
        /// Flicker covers the last quarter of the lifespan in 0.2 s cycles, hidden for the final
        /// 0.05 s of each cycle. With lifespan 6 it starts at 4.5 s: elapsed 4.6 gives phase 0.1
        /// (shown), 4.67 gives about 0.17 (hidden), and from 6 s on it returns false.
        /// </summary>
        public static bool ShouldFlickerHide(float elapsed, float lifespan)
        {
            if (lifespan <= 0f) return false;
            const float flickerStart = 0.75f;
            const float flickerPeriod = 0.2f;
            const float flickerOffDuration = 0.15f;
            if (elapsed < lifespan * flickerStart || elapsed >= lifespan) return false;
            float flickerElapsed = elapsed - lifespan * flickerStart;
            return flickerElapsed % flickerPeriod > flickerOffDuration;
        }

        // Wire format (byte[35], little-endian):
        // [0:3]=magic [4]=msgType [5]=protocolRev
        // [6]=subType [7]=ownerSlot [8]=collectorSlot
        // [9:24]=branchGuid(16)
        // [25:28]=coinId(u32) [29:32]=revision(u32) [33:34]=amount(u16)
        public static byte[] BuildPacket(
            uint magic,
            byte protocolRevision,
            byte subType,
            byte ownerSlot,
            byte collectorSlot,
            Guid branch,
            uint coinId,
            uint revision,
            int amount)
        {
            byte[] pkt = new byte[PacketSize];

            WriteUInt32(pkt, 0, magic);
            pkt[4] = MsgCoinPersonalCredit;
            pkt[5] = protocolRevision;
            pkt[6] = subType;
            pkt[7] = ownerSlot;
            pkt[8] = collectorSlot;

            // ToByteArray yields 16 bytes, and TryRead rebuilds the same Guid from them with new
            // Guid(byte[]).
            byte[] branchBytes = branch.ToByteArray();
            Buffer.BlockCopy(branchBytes, 0, pkt, 9, 16);

            WriteUInt32(pkt, 25, coinId);
            WriteUInt32(pkt, 29, revision);

            // Clamped to 0..10000 so the amount always fits the u16 field: -5 is sent as 0 and
            // 20000 as 10000.
            ushort amt = (ushort)(amount < 0 ? 0 : (amount > 10000 ? 10000 : amount));
            WriteUInt16(pkt, 33, amt);

            return pkt;
        }

        public static bool IsValidSlice(byte[] data, int offset, int length, byte expectedRevision)
        {
            // The slice must be exactly 35 bytes and lie inside the array.
            if (data == null || offset < 0 || length != PacketSize || offset + length > data.Length)
                return false;

            if (data[offset + 4] != MsgCoinPersonalCredit || data[offset + 5] != expectedRevision)
                return false;

            byte subType = data[offset + 6];
            if (subType != SubTypeCredit && subType != SubTypeAck)
                return false;

            uint coinId = ReadUInt32(data, offset + 25);
            // Coin id 0 is rejected, and PersonalCoinCreditDedup likewise never claims id 0.
            if (coinId == 0)
                return false;

            byte ownerSlot = data[offset + 7];
            byte collectorSlot = data[offset + 8];
            // Slots above 15 do not fit the four owner-slot bits of an ordinal.
            if (ownerSlot > 15 || collectorSlot > 15)
                return false;

            return true;
        }

        public static bool TryRead(
            byte[] packet,
            byte expectedRevision,
            out byte subType,
            out byte ownerSlot,
            out byte collectorSlot,
            out Guid branch,
            out uint coinId,
            out uint revision,
            out int amount)
        {
            // Outputs are zeroed first, so a rejected packet leaves known defaults.
            subType = 0;
            ownerSlot = 0;
            collectorSlot = 0;
            branch = Guid.Empty;
            coinId = 0;
            revision = 0;
            amount = 0;

            // Only a whole array of exactly 35 bytes is accepted here; a packet embedded in a
            // larger buffer must go through IsValidSlice with its offset.
            if (packet == null || !IsValidSlice(packet, 0, packet.Length, expectedRevision))
                return false;

            subType = packet[6];
            ownerSlot = packet[7];
            collectorSlot = packet[8];

            byte[] branchBytes = new byte[16];
            Buffer.BlockCopy(packet, 9, branchBytes, 0, 16);
            branch = new Guid(branchBytes);

            coinId = ReadUInt32(packet, 25);
            revision = ReadUInt32(packet, 29);
            // Read as u16, so values above 10000 from another builder pass through unchanged.
            amount = (int)(packet[33] | (packet[34] << 8));

            return true;
        }

        static void WriteUInt16(byte[] dst, int offset, ushort value)
        {
            dst[offset] = (byte)(value & 0xFF);
            dst[offset + 1] = (byte)((value >> 8) & 0xFF);
        }

        static void WriteUInt32(byte[] dst, int offset, uint value)
        {
            dst[offset] = (byte)(value & 0xFF);
            dst[offset + 1] = (byte)((value >> 8) & 0xFF);
            dst[offset + 2] = (byte)((value >> 16) & 0xFF);
            dst[offset + 3] = (byte)((value >> 24) & 0xFF);
        }

        static uint ReadUInt32(byte[] src, int offset)
        {
            return src[offset]
                | ((uint)src[offset + 1] << 8)
                | ((uint)src[offset + 2] << 16)
                | ((uint)src[offset + 3] << 24);
        }
    }

    /// <summary>
    /// Remembers which coin ids have been credited in the current branch, so each id is credited at
    /// most once per branch.
    /// </summary>
    internal sealed class PersonalCoinCreditDedup
    {
        public void Reset(Guid branch)
        {
            activeBranch = branch;
            creditedCoins.Clear();
        }

        public bool TryClaimCredit(
            Guid packetBranch,
            Guid localBranch,
            int localSlot,
            int ownerSlot,
            uint coinId,
            int amount)
        {
            // The local branch must be set, and the packet's branch must equal it.
            if (localBranch == Guid.Empty || packetBranch != localBranch)
                return false;

            // Only the coin's owner may claim; slot 0 and below never claim, and zero ids or
            // non-positive amounts are refused.
            if (localSlot <= 0 || ownerSlot != localSlot || coinId == 0 || amount <= 0)
                return false;

            // Once branch matches, coin ownership resets an empty activeBranch AND actively abandons stale coin IDs from a different prior branch.
            if (activeBranch != localBranch)
            {
                activeBranch = localBranch;
                creditedCoins.Clear();
            }

            // Add returns false for an id already credited, so a repeated credit is refused.
            return creditedCoins.Add(coinId);
        }

        Guid activeBranch = Guid.Empty;
        readonly HashSet<uint> creditedCoins = new HashSet<uint>();
    }
}
