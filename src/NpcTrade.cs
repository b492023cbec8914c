/*
 * Holds the data for one NPC trade and its payments. NpcTrade keeps its payments in a list, and
 * Payment finds one by id with a linear scan, returning the first match or null when none matches.
 */
using System;
using System.Collections.Generic;

namespace EtgMultiplayer
{
    internal sealed class NpcTradePayment
    {
        public Guid id;
        public int inventoryIndex;
        public byte[] equipment;
        public NpcTradePaymentStage stage;
        public NpcTradeLocalPayment local;
        public bool authorized;
    }

    internal sealed class NpcTrade
    {
        public Guid id;
        public Guid host;
        public Guid branch;
        public Guid participant;
        public Guid service;
        public uint epoch;
        public int floor;
        public int pickupId;
        public byte kind;
        public bool reusable;
        public float x;
        public float y;
        public float rewardX;
        public float rewardY;
        public byte[] result;
        public byte[] proposedResult;
        /// <summary>
        /// Only the reference is readonly; entries can be added or removed, and nothing stops
        /// duplicate ids, in which case Payment returns the earliest one.
        /// </summary>
        public readonly List<NpcTradePayment> payments = new List<NpcTradePayment>();
        public NpcTradeClaim claim;
        public NpcTradeLocalClaim localClaim;

        public NpcTradePayment Payment(Guid id)
        {
            foreach (var payment in payments)
                if (payment.id == id)
                    return payment;
            return null;
        }
    }
}
