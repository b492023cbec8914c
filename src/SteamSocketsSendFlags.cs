/*
 * Maps each DeliveryKind to the integer send-flag value used with SteamNetworkingSockets, and
 * fails loudly for any kind without a mapping.
 */
using System;
using UnityEngine;

namespace EtgMultiplayer
{
    internal static class SteamSocketsSendFlags
    {
        internal const int Unreliable = 0;
        internal const int UnreliableNoDelay = 5;
        internal const int Reliable = 8;
        internal const int ReliableNoNagle = 9;
        
        /// <summary>
        /// Any DeliveryKind outside the four listed cases throws rather than falling back to a
        /// default flag, so adding a new kind requires adding a case here.
        /// </summary>
        internal static int For(DeliveryKind delivery)
        {
            switch (delivery)
            {
                case DeliveryKind.Unreliable: return Unreliable;
                case DeliveryKind.UnreliableNoDelay: return UnreliableNoDelay;
                case DeliveryKind.Reliable: return Reliable;
                case DeliveryKind.ReliableNoNagle: return ReliableNoNagle;
                default:
                    throw new ArgumentOutOfRangeException("delivery", delivery, "no SteamNetworkingSockets send flag is defined for this delivery kind");
            }
        }
    }
}
