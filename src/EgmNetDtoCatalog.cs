/*
 * Pairs each numbered id with a managed type in one static table, Entries, which code elsewhere
 * can walk to map between the two. Ids run from 1 to 29 in order, each used once, and each type
 * appears once.
 */
using System;

namespace EtgMultiplayer
{
    internal static class EgmNetDtoCatalog
    {
        /// <summary>
        /// One row of the table: a numeric id and the Type it stands for, held as plain fields so a
        /// row is copied by value.
        /// </summary>
        internal struct Entry
        {
            internal uint id;
            internal Type type;

            internal Entry(uint id, Type type)
            {
                this.id = id;
                this.type = type;
            }
        }

        /// <summary>
        /// Adding a type means appending a row with the next unused id. Changing an existing id
        /// changes which type that number maps to for any code that looks rows up by id.
        /// </summary>
        internal static readonly Entry[] Entries = new Entry[]
        {
            new Entry(1u, typeof(EgmNetAbiField)),
            new Entry(2u, typeof(EgmNetAbiLayout)),
            new Entry(3u, typeof(EgmNetProbeInput)),
            new Entry(4u, typeof(EgmNetProbeResult)),
            new Entry(5u, typeof(EgmNetContextConfig)),
            new Entry(6u, typeof(EgmNetContextInfo)),
            new Entry(7u, typeof(EgmNetContextStatus)),
            new Entry(8u, typeof(EgmNetEvent)),
            new Entry(9u, typeof(EgmNetSocketPairRequest)),
            new Entry(10u, typeof(EgmNetSocketPairResult)),
            new Entry(11u, typeof(EgmNetConnectionState)),
            new Entry(12u, typeof(EgmNetSendEntry)),
            new Entry(13u, typeof(EgmNetSendRequest)),
            new Entry(14u, typeof(EgmNetSendResultEntry)),
            new Entry(15u, typeof(EgmNetSendResult)),
            new Entry(16u, typeof(EgmNetReceivedMessage)),
            new Entry(17u, typeof(EgmNetReceiveRequest)),
            new Entry(18u, typeof(EgmNetReceiveResult)),
            new Entry(19u, typeof(EgmNetLaneStats)),
            new Entry(20u, typeof(EgmNetConnectionStats)),
            new Entry(21u, typeof(EgmNetMessageCounters)),
            new Entry(22u, typeof(EgmNetListenRequest)),
            new Entry(23u, typeof(EgmNetListenResult)),
            new Entry(24u, typeof(EgmNetConnectRequest)),
            new Entry(25u, typeof(EgmNetConnectResult)),
            new Entry(26u, typeof(EgmNetAcceptRequest)),
            new Entry(27u, typeof(EgmNetAcceptResult)),
            new Entry(28u, typeof(EgmNetConnectionInfo)),
            new Entry(29u, typeof(EgmNetLaneConfigRequest))
        };
    }
}
