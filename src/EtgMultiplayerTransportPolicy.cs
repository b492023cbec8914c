/*
 * Classifies network packets by the one-byte opcode at byte 4 of each packet. A fixed table maps
 * each known opcode to a channel, a delivery kind and a send lane derived from the channel. Type
 * initialization indexes that table once into a 256-entry lookup, so TryGet costs one array read,
 * and IsLossTolerant and ContainsRealtimeState build on it. ContainsRealtimeState parses a raw
 * buffer, unwrapping an optional 36-byte shard header and walking a length-prefixed batch, to
 * decide whether it carries frequent state updates. FillLanes gives callers the fixed per-lane
 * weights. Static initializers run in textual order, so Table must stay declared before
 * RowByOpcode.
 */
using System;

namespace EtgMultiplayer
{
    /// <summary>
    /// Every member is static; the only state is the LaneWeights array and the two arrays built
    /// during type initialization.
    /// </summary>
    internal static class EtgMultiplayerTransportPolicy
    {
        /// <summary>
        /// FillLanes requires caller arrays at least this long and writes only indexes 0 through 3
        /// of them. LaneWeights must hold at least this many entries.
        /// </summary>
        internal const int LaneCount = 4;
        /// <summary>
        /// FillLanes reads these by index, so entry i here becomes slot i of the caller's weights:
        /// slot 1 gets 8, twice slots 0 and 2 and eight times slot 3. The array reference is
        /// readonly but its elements are not, so a write here changes what every later FillLanes
        /// call copies.
        /// </summary>
        internal static readonly ushort[] LaneWeights = { 4, 8, 4, 1 };

        /// <summary>
        /// True for exactly four opcodes, found by literal comparison and not through Table.
        /// ContainsRealtimeState accepts a packet whose own type is one of these, and needs at
        /// least one of them inside a batch.
        /// </summary>
        internal static bool IsRealtimeState(byte opcode)
        {
            return opcode == 1 ||
                opcode == 16 ||
                opcode == 48 ||
                opcode == 119;
        }

        /// <summary>
        /// Tests the four fixed bytes at offset through offset+3 with no bounds check of its own,
        /// so each caller must already know those bytes exist.
        /// </summary>
        private static bool HasRealtimePacketMagic(byte[] packet, int offset)
        {
            // The && chain stops at the first mismatch, so a wrong first byte reads nothing
            // further.
            return packet[offset] == 'E' && packet[offset + 1] == 'T' &&
                packet[offset + 2] == 'G' && packet[offset + 3] == 'M';
        }

        /// <summary>
        /// Decides whether the slice packet[offset, offset+length) is, or carries, realtime state.
        /// It accepts a bare realtime packet, a shard wrapping one, or a batch of loss-tolerant
        /// state entries that includes at least one realtime type. Any malformed or out-of-range
        /// input returns false instead of throwing.
        /// </summary>
        internal static bool ContainsRealtimeState(byte[] packet, int offset, int length)
        {
            // Comparing offset with packet.Length - length, rather than offset + length with
            // packet.Length, cannot overflow int. The minimum of 8 guarantees that the header
            // bytes 0 through 7 read below are inside the slice.
            if (packet == null || offset < 0 || length < 8 || offset > packet.Length - length)
            {
                return false;
            }
            // The magic is checked before any field is read, so unrelated data of the right size
            // is rejected early.
            if (!HasRealtimePacketMagic(packet, offset))
            {
                return false;
            }
            // finish stays at the end of the slice even after offset moves past a shard header, so
            // the later size checks measure only what follows the inner packet's start.
            int finish = offset + length;
            // Type 15 is a wrapper: 36 header bytes followed by exactly one complete inner packet.
            // The inner packet is not unwrapped again, so an inner type of 15 falls through below
            // and is rejected.
            if (packet[offset + 4] == 15)
            {
                // 44 is the 36-byte wrapper plus the 8-byte minimum inner header. Without this
                // check, bytes 32 to 35 and the inner magic could lie past the slice.
                if (length < 44)
                {
                    return false;
                }
                // A little-endian 16-bit length: bytes 0x40 and 0x00 give 64.
                int shardLength = packet[offset + 32] | (packet[offset + 33] << 8);
                // The stated length must exactly fill the rest of the slice, so a 100-byte slice
                // needs shardLength 64. It must also lie within 8 to 1164, and bytes 34 and 35
                // must be zero.
                if (shardLength < 8 || shardLength > 1164 ||
                    shardLength != length - 36 || packet[offset + 34] != 0 || packet[offset + 35] != 0)
                {
                    return false;
                }
                // From here every offset refers to the inner packet, and the checks below treat it
                // as if it had arrived unwrapped.
                offset += 36;
                if (!HasRealtimePacketMagic(packet, offset))
                {
                    return false;
                }
            }
            // This is the bare packet's type, or the inner type after unwrapping.
            byte opcode = packet[offset + 4];
            // A realtime opcode at this level is accepted without looking at the body.
            if (IsRealtimeState(opcode))
            {
                return true;
            }
            // Otherwise only a batch of type 44 can qualify. Its size must not exceed 1164, where
            // finish - offset is the inner size after unwrapping or the whole slice otherwise.
            // Byte 5 must be 1 and byte 7 must be zero.
            if (opcode != 44 ||
                finish - offset > 1164 ||
                packet[offset + 5] != 1 || packet[offset + 7] != 0)
            {
                return false;
            }
            // Byte 6 holds the number of batched entries, so a batch with a single entry or with
            // more than 64 entries is rejected.
            int count = packet[offset + 6];
            if (count < 2 || count > 64)
            {
                return false;
            }
            // Entries start right after the 8-byte batch header. Each one is a 2-byte
            // little-endian length followed by that many bytes of a full packet with its own
            // header.
            int position = offset + 8;
            bool realtime = false;
            // Example: a count of 2 with entries of 20 and 30 bytes moves position by 2+20 and
            // then 2+30, ending at offset+62, so the batch must be exactly 62 bytes long.
            for (int index = 0; index < count; index++)
            {
                // This guards the two prefix bytes read next. A count larger than the number of
                // entries actually present ends here with false.
                if (finish - position < 2)
                {
                    return false;
                }
                // Little-endian, the same as the shard length above.
                int innerLength = packet[position] | (packet[position + 1] << 8);
                position += 2;
                // 1154 is the 1164 limit less the 8-byte batch header and the 2-byte prefix. The
                // clauses short-circuit left to right, so the magic is read only once innerLength
                // is known to fit. innerLength being at least 8 keeps the reads at position+4 and
                // position+6 inside the entry.
                if (innerLength < 8 || innerLength > 1154 ||
                    innerLength > finish - position || !HasRealtimePacketMagic(packet, position))
                {
                    return false;
                }
                byte innerType = packet[position + 4];
                // These entry types reject the whole batch. They include type 1, which is realtime
                // when sent bare, and types 15 and 44, so shards and batches never nest inside a
                // batch.
                switch (innerType)
                {
                    case 1:
                    case 15:
                    case 34:
                    case 44:
                    case 69:
                    case 96:
                    case 158:
                    case 207:
                    case 235:
                    case 245:
                        return false;
                    default: break;
                }
                TransportOpcodePolicy innerPolicy;
                // Each remaining entry must be a known opcode whose table row is on the State
                // channel with UnreliableNoDelay delivery. A single unknown or reliable entry
                // rejects the whole batch.
                if (!TryGet(innerType, out innerPolicy) || innerPolicy.Channel != ChannelId.State ||
                    innerPolicy.Delivery != DeliveryKind.UnreliableNoDelay)
                {
                    return false;
                }
                // For these two types the top bit of the entry's byte 6 must be clear; a value
                // such as 0x80 there rejects the batch.
                if (innerType == 48 ||
                    innerType == 119)
                {
                    if ((packet[position + 6] & 128) != 0)
                    {
                        return false;
                    }
                }
                // Type 1 was refused above, so only entries of type 16, 48 or 119 can set this
                // flag.
                realtime |= IsRealtimeState(innerType);
                // innerLength was already checked against finish, so position never passes finish
                // here.
                position += innerLength;
            }
            // Both conditions are needed. Trailing bytes after the last entry fail the first. A
            // batch of only non-realtime state entries, such as two type 29 entries, fails the
            // second.
            return position == finish && realtime;
        }

        /// <summary>
        /// Maps the four named channels one to one. Any other value, such as an out-of-range cast,
        /// falls back to the Event lane. Row calls this, so each table entry's Lane always follows
        /// its Channel.
        /// </summary>
        internal static TransportLane LaneOf(ChannelId channel)
        {
            switch (channel)
            {
                case ChannelId.State: return TransportLane.State;
                case ChannelId.Control: return TransportLane.Control;
                case ChannelId.Event: return TransportLane.Event;
                case ChannelId.Bulk: return TransportLane.Bulk;
                default: return TransportLane.Event;
            }
        }

        /// <summary>
        /// Picks a channel from fixed opcode sets without consulting Table, so the result can
        /// differ from a row's Channel: opcode 11 yields Event here but is Control in Table. The
        /// state set is checked first, then the bulk set, then the control ranges, and everything
        /// else is Event.
        /// </summary>
        internal static ChannelId LiveChannelFor(byte innerType)
        {
            if (innerType == 1 ||
                innerType == 16 ||
                innerType == 48 ||
                innerType == 53 ||
                innerType == 121)
            {
                return ChannelId.State;
            }
            if (innerType == 14 ||
                innerType == 77 ||
                innerType == 78 ||
                innerType == 79)
            {
                return ChannelId.Bulk;
            }
            // && binds tighter than ||, so this reads as 2 to 9 or 165 to 171. For example, 166
            // gives Control and 172 gives Event.
            return innerType >= 2 && innerType <= 9 ||
                innerType >= 165 && innerType <= 171
                    ? ChannelId.Control : ChannelId.Event;
        }

        /// <summary>
        /// Uses one array read indexed by the opcode byte; a byte never exceeds 255, so the
        /// 256-entry index cannot be overrun.
        /// </summary>
        internal static bool TryGet(byte opcode, out TransportOpcodePolicy policy)
        {
            // Stored values are row index plus one. Opcode 1 sits at index 6, so the lookup holds
            // 7 and Table[6] is returned.
            int row = RowByOpcode[opcode];
            if (row != 0)
            {
                policy = Table[row - 1];
                return true;
            }
            // Unknown opcodes get the default struct and false, so callers must check the return
            // value before using the fields.
            policy = default(TransportOpcodePolicy);
            return false;
        }

        /// <summary>
        /// True only for opcodes with a table row whose delivery is UnreliableNoDelay, whatever the
        /// channel. Opcode 181 is on the Event channel yet counts, while unknown opcodes return
        /// false.
        /// </summary>
        internal static bool IsLossTolerant(byte opcode)
        {
            TransportOpcodePolicy policy;
            return TryGet(opcode, out policy) && policy.Delivery == DeliveryKind.UnreliableNoDelay;
        }

        /// <summary>
        /// Builds one table entry. Lane is derived from the channel through LaneOf rather than
        /// passed in, so Lane and Channel cannot disagree inside Table.
        /// </summary>
        private static TransportOpcodePolicy Row(byte opcode, ChannelId channel,
            DeliveryKind delivery, TransportPolicySource source, string name)
        {
            return new TransportOpcodePolicy
            {
                Opcode = opcode, Channel = channel, Delivery = delivery,
                Lane = LaneOf(channel), Source = source, Name = name
            };
        }

        /// <summary>
        /// Runs once, during static initialization, through RowByOpcode's initializer. Walking
        /// backwards means that if an opcode appeared in two rows, the earlier row would be written
        /// last and win. Opcodes not listed keep 0, which TryGet reads as absent.
        /// </summary>
        private static ushort[] IndexRows()
        {
            ushort[] result = new ushort[256];
            for (int row = Table.Length - 1; row >= 0; row--)
            {
                // Adding one reserves 0 for absent; a ushort holds row numbers far beyond Table's
                // size.
                result[Table[row].Opcode] = (ushort)(row + 1);
            }
            return result;
        }

        /// <summary>
        /// Resets the first LaneCount priorities to 0 and copies the fixed weights into the
        /// caller's array, then returns how many lanes were filled. All argument checks run before
        /// any write, so a call that throws leaves both arrays untouched.
        /// </summary>
        internal static int FillLanes(int[] priorities, ushort[] weights)
        {
            if (priorities == null)
            {
                throw new ArgumentNullException("priorities");
            }
            if (weights == null)
            {
                throw new ArgumentNullException("weights");
            }
            // Longer arrays are allowed; elements past LaneCount are never changed.
            if (priorities.Length < LaneCount)
            {
                throw new ArgumentException("priorities needs room for " + LaneCount + " lanes", "priorities");
            }
            if (weights.Length < LaneCount)
            {
                throw new ArgumentException("weights needs room for " + LaneCount + " lanes", "weights");
            }
            // After a call with 4-element arrays, priorities is {0,0,0,0} and weights is
            // {4,8,4,1}. The caller gets copies of the values, not the LaneWeights array itself.
            for (int index = 0; index < LaneCount; index++)
            {
                priorities[index] = 0;
                weights[index] = LaneWeights[index];
            }
            return LaneCount;
        }

        /// <summary>
        /// Lookups go by opcode only, so a name repeated on different opcodes, such as MsgState,
        /// causes no conflict. Row order sets the indexes stored in RowByOpcode, and the earlier
        /// row would win if an opcode repeated. Every row here is marked Audited.
        /// </summary>
        private static readonly TransportOpcodePolicy[] Table =
        {
            Row(108, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "CrestOffering"),
            Row(245, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "PastSceneWire.Message"),
            Row(250, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPastSceneControl"),
            Row(240, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "GunSoulReset"),
            Row(241, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "GunSoulResetAck"),
            Row(242, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "GunSoulBonfire"),
            Row(1, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgPlayerState"),
            Row(2, ChannelId.Control, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgHeartbeat"),
            Row(3, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgSlotAssign"),
            Row(6, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgIdentity"),
            Row(7, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgRoster"),
            Row(8, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgReject"),
            Row(9, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgHello"),
            Row(11, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgFloorDescriptor"),
            Row(12, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgFloorReady"),
            Row(13, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgRecoveryHandshake"),
            Row(14, ChannelId.Bulk, DeliveryKind.Reliable, TransportPolicySource.Audited, "MsgCheckpoint"),
            Row(16, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgEnemySnap"),
            Row(17, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnemyRemove"),
            Row(18, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgRoomSeal"),
            Row(19, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnemySpawn"),
            Row(20, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnemyRequest"),
            Row(21, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnemyTerminalDefinition"),
            Row(22, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgTemplateCatalogRequest"),
            Row(23, ChannelId.Bulk, DeliveryKind.Reliable, TransportPolicySource.Audited, "MsgTemplateCatalog"),
            Row(24, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgWeaponDescriptor"),
            Row(25, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgWeaponDescriptorRequest"),
            Row(26, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnemyDeath"),
            Row(27, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnemyShardBurst"),
            Row(29, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgEnemyChildAnimation"),
            Row(32, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnemyHit"),
            Row(33, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnemyHitAck"),
            Row(34, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgRunStats"),
            Row(35, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgInstantSlow"),
            Row(48, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgProjectileSnapshot"),
            Row(49, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgProjectileRemove"),
            Row(50, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgProjectileContact"),
            Row(51, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgProjectileContactAck"),
            Row(52, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgVitalsReport"),
            Row(53, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgVitalsSnapshot"),
            Row(64, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCoinSpawn"),
            Row(65, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCoinClaim"),
            Row(66, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCoinGrant"),
            Row(67, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCoinRemove"),
            Row(68, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCoinGrantAck"),
            Row(69, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgCoinLedger"),
            Row(70, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCoinAnnounce"),
            Row(71, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCoinAdopt"),
            Row(72, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgGoopOps"),
            Row(73, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgGoopRequest"),
            Row(74, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCoinResult"),
            Row(75, ChannelId.Bulk, DeliveryKind.Reliable, TransportPolicySource.Audited, "MsgCoinBaseline"),
            Row(76, ChannelId.Bulk, DeliveryKind.Reliable, TransportPolicySource.Audited, "MsgGoopDefinitions"),
            Row(77, ChannelId.Bulk, DeliveryKind.Reliable, TransportPolicySource.Audited, "MsgGoopBaselineBegin"),
            Row(78, ChannelId.Bulk, DeliveryKind.Reliable, TransportPolicySource.Audited, "MsgGoopChunk"),
            Row(79, ChannelId.Bulk, DeliveryKind.Reliable, TransportPolicySource.Audited, "MsgGoopBaselineEnd"),
            Row(80, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPickupDrop"),
            Row(81, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPickupSpawn"),
            Row(82, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPickupClaim"),
            Row(83, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPickupRemove"),
            Row(84, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgSettlement"),
            Row(85, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPickupAck"),
            Row(86, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPickupDropAck"),
            Row(87, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPickupReject"),
            Row(88, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPickupShare"),
            Row(89, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPickupShareResult"),
            Row(90, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPickupRetract"),
            Row(91, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgActiveItemUse"),
            Row(92, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCloverReport"),
            Row(93, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgSellPickup"),
            Row(94, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgActiveItemUsed"),
            Row(95, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgDamageCredit"),
            Row(96, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgCoopLife"),
            Row(97, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgRescuePulse"),
            Row(98, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgSettlementAck"),
            Row(99, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgFinalStatsReady"),
            Row(100, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgSellControl"),
            Row(112, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgBossState"),
            Row(214, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "BossDialogueWire"),
            Row(113, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgRocketState"),
            Row(114, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgRocketEnd"),
            Row(115, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgRocketAck"),
            Row(116, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgRoomState"),
            Row(248, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "DrillRoomWire"),
            Row(117, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgBossAssembly"),
            Row(118, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgBossAssemblyAck"),
            Row(246, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "DoorLordSceneWire"),
            Row(119, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgPlayerShots"),
            Row(120, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPlayerShotEnds"),
            Row(121, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgPlayerMesh"),
            Row(122, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPlayerMeshEnds"),
            Row(123, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgPlayerViewport"),
            Row(124, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgTableFlip"),
            Row(125, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgEnvironmentState"),
            Row(126, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgLeaveSession"),
            Row(128, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgBlankUsed"),
            Row(129, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgSpectrePhase"),
            Row(130, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgPlayerName"),
            Row(131, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgRestartFoyer"),
            Row(132, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgBlankAck"),
            Row(133, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnvironmentAck"),
            Row(134, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgGoopBaselineApplied"),
            Row(135, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgCorpseState"),
            Row(136, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCorpseRemove"),
            Row(137, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCorpseKick"),
            Row(138, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCorpseBlastFx"),
            Row(139, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgEnemyStatus"),
            Row(140, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgMineCartRequest"),
            Row(141, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgMineCartState"),
            Row(142, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgMagnificenceState"),
            Row(143, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgMagnificencePickup"),
            Row(144, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgAssign"),
            Row(145, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgState"),
            Row(146, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPulse"),
            Row(147, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgState"),
            Row(148, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPlayerStats"),
            Row(149, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgPlayerStatsSnapshot"),
            Row(150, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgUse"),
            Row(151, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgState"),
            Row(152, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgStorage"),
            Row(153, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgDeposit"),
            Row(154, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgWithdraw"),
            Row(155, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgChestCarry"),
            Row(156, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgChestCarryAck"),
            Row(157, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgChestCarryRemove"),
            Row(158, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgState"),
            Row(159, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnds"),
            Row(160, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgDoorLockRequest"),
            Row(161, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgDoorLockState"),
            Row(162, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgMapTeleportRequest"),
            Row(163, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgMapTeleportVerdict"),
            Row(164, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgDeathAck"),
            Row(165, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgLobbyReady"),
            Row(166, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgLobbyState"),
            Row(167, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgLobbyAck"),
            Row(168, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgLobbyName"),
            Row(169, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgLobbyFoyerReady"),
            Row(170, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgLobbyGameplayBegin"),
            Row(171, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgLobbyKick"),
            Row(197, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgFoyerShortcutSync"),
            Row(172, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgBossParts"),
            Row(173, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgBossChildren"),
            Row(174, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgGenAuthority"),
            Row(175, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgBossDeathView"),
            Row(207, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgBossMusic"),
            Row(251, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCoopPastDuel"),
            Row(208, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgBossActorVisual"),
            Row(209, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnemyVfx"),
            Row(210, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgEnemyChildAnimator"),
            Row(211, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnemyDeathDrop"),
            Row(212, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgEnemyForm"),
            Row(222, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgStatusCrystals"),
            Row(236, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgChallengeRoom"),
            Row(237, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgAdrenaline"),
            Row(238, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgChallengeCircle"),
            Row(239, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgChallengeFriendlyFire"),
            Row(221, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgForgeHammer"),
            Row(224, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgGripMasterBanish"),
            Row(223, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgBelloReaction"),
            Row(213, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgTreadnaughtPresentation"),
            Row(243, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgFuselierTraps"),
            Row(252, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgLichCosmic"),
            Row(253, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgReinforcementVfx"),
            Row(254, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgSuperhotReport"),
            Row(217, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgSuperhotState"),
            Row(229, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgHuntProgress"),
            Row(230, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgHuntProgressAck"),
            Row(231, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnemyKillProgress"),
            Row(232, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnemyKillProgressAck"),
            Row(233, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgBossFlagProgress"),
            Row(234, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgBossFlagProgressAck"),
            Row(176, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgEnemyLaser"),
            Row(177, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgDaggerReticle"),
            Row(178, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgBeholsterCharge"),
            Row(179, ChannelId.Bulk, DeliveryKind.Reliable, TransportPolicySource.Audited, "MsgNpcTradeRequest"),
            Row(180, ChannelId.Bulk, DeliveryKind.Reliable, TransportPolicySource.Audited, "MsgNpcTradeReply"),
            Row(181, ChannelId.Event, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgEnemyExplosion"),
            Row(182, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgStatueEye"),
            Row(183, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgGullOutro"),
            Row(184, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgRoomLighting"),
            Row(28, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCoinPersonalCredit"),
            Row(185, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgBashelliskDeath"),
            Row(186, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgMimicBeam"),
            Row(187, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgDragunIntro"),
            Row(188, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgMineFlayerTrail"),
            Row(189, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgCannonbalrogSmoke"),
            Row(190, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgDemonWallDeath"),
            Row(191, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "AuthoredAudioDeliveryWire.Message"),
            Row(192, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "AuthoredAudioDeliveryWire.AckMessage"),
            Row(193, ChannelId.Control, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgProjectileReflectionTransport"),
            Row(194, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgEnemyHealth"),
            Row(196, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgEnemyChildAnim"),
            Row(195, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgEnemySubParts"),
            Row(198, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgEnemyChildPose"),
            Row(201, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgPlayerImpactAudio"),
            Row(215, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "PlayerBurnBurstWire.Message"),
            Row(216, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "PlayerItemPoofWire.Message"),
            Row(63, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "CompatWorldPointVfxWire.Message"),
            Row(218, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "KickableKickAudioWire.Message"),
            Row(219, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "ScarfMeshWire.Message"),
            Row(101, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "PlayerCheeseWire.Message"),
            Row(102, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "PlayerCardboardWire.Message"),
            Row(104, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgPlayerCigaretteState"),
            Row(105, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPlayerCigaretteEvent"),
            Row(200, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgPlayerDownwellAfterImageState"),
            Row(36, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPlayerDownwellAfterImageEvent"),
            Row(37, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "CompanionPetWire.Message"),
            Row(38, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgPlayerBattleStandardState"),
            Row(39, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgPlayerCosmic"),
            Row(62, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCompatPersistentVisual"),
            Row(40, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgPlayerRageFaceState"),
            Row(41, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPlayerRageFaceEvent"),
            Row(42, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgPlayerJetpackState"),
            Row(43, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgGunLightState"),
            Row(44, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "StateFrameCoalesceWire.Message"),
            Row(45, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgTalkingGunState"),
            Row(46, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgBlackHoleState"),
            Row(47, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgBlackHoleEnd"),
            Row(54, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgInstantSingleVisual"),
            Row(55, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "CoopSignalWire.Message"),
            Row(59, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "CompatAttachedVfxWire.Message"),
            Row(60, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCompatProjectileImpactVfx"),
            Row(61, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgCompatExploderVfx"),
            Row(103, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "ProjectileDestroyAudioWire.Message"),
            Row(220, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "PlayerDustWire.Message"),
            Row(106, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "NpcOxSourceWire.Message"),
            Row(107, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "NpcDoctorWire.Message"),
            Row(109, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "NpcTutorialWire.Message"),
            Row(110, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "BigShotgunWire.Message"),
            Row(30, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "ConsumablePickupVfxWire.Message"),
            Row(31, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgEnemyTransmogrify"),
            Row(202, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgMeduziVisual"),
            Row(203, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgMeduziEvent"),
            Row(199, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MeduziCorpseWire.Message"),
            Row(204, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgMeduziProjectileVisual"),
            Row(205, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgMeduziAnimation"),
            Row(244, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "BabyDragunWire.Message"),
            Row(111, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "BabyDragunWire.MsgBabyDragunPose"),
            Row(206, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgBulletKingToadie"),
            Row(247, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgHelicopterDeath"),
            Row(249, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgMinigameAuthority"),
            Row(235, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgSpiceState"),
            Row(225, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgPlayerArmorDrop"),
            Row(226, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgGhostShotIntent"),
            Row(227, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgGhostShotState"),
            Row(228, ChannelId.Event, DeliveryKind.ReliableNoNagle, TransportPolicySource.Audited, "MsgGhostShotEnd"),
            Row(127, ChannelId.State, DeliveryKind.UnreliableNoDelay, TransportPolicySource.Audited, "MsgMovingHazard"),
        };
        /// <summary>
        /// IndexRows reads Table, and static initializers run top to bottom. Moving this field
        /// above Table would make IndexRows read a null array, and type initialization would throw.
        /// </summary>
        private static readonly ushort[] RowByOpcode = IndexRows();
    }
}
