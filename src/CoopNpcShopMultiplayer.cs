/*
 * Declares trade command codes numbered from 1 and two claim progressions. The local one adds a
 * Prepared step before Applied and Acknowledged.
 */
namespace EtgMultiplayer
{
    internal enum NpcTradeCommand : byte
    {
        Reserve = 1,
        Payment = 2,
        Result = 3,
        Claim = 4,
        Ack = 5,
        Query = 6,
        Rejected = 7,
        CapacityRefused = 8,
        Deferred = 9
    }

    internal enum NpcTradeClaim : byte { None = 0, Committed = 1, Acknowledged = 2 }
    internal enum NpcTradeLocalClaim : byte { None = 0, Prepared = 1, Applied = 2, Acknowledged = 3 }
}
