/*
 * Validates, serializes and transports a journal of NPC service trades. Each trade holds
 * identified payments, an optional proposed and committed result, and claim state. NpcTradeCodec
 * checks a list against count, size and state rules and encodes it to a versioned binary form.
 * Decode reverses this and runs the same Validate, and state helpers plus ValidateSuccessor keep a
 * newer journal moving only forward. NpcTradeWire prefixes one trade with a payment id, splits it
 * into hashed fixed-header packets, and NpcTradeInbox reassembles them per sender, binding and
 * transfer. An optional projectEquipment callback rewrites every byte blob on write (flag true)
 * and read (flag false).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace EtgMultiplayer
{
    // Bounded binary codec for participant NPC service trades.
    internal static class NpcTradeCodec
    {
        /// <summary>
        /// Written as the first ushort of every encoding; Decode rejects any other value.
        /// </summary>
        public const ushort Format = 1;
        public const int MaxTrades = 256;
        /// <summary>
        /// Bounds the payments of one trade and also the total summed across the whole list in
        /// Validate.
        /// </summary>
        public const int MaxPayments = 256;
        /// <summary>
        /// Upper length for every length-prefixed blob: payment equipment, proposed result and
        /// result.
        /// </summary>
        public const int MaxEquipment = 8192;
        /// <summary>
        /// One mebibyte; caps an encoded journal, a wire payload and the declared total of an
        /// assembled packet set.
        /// </summary>
        public const int MaxBytes = 1048576;

        /// <summary>
        /// Every rule violation in this file surfaces as InvalidDataException with this prefix, so
        /// callers catch one exception type.
        /// </summary>
        public static void Require(bool value, string reason)
        {
            if (!value) throw new InvalidDataException("NPC trade: " + reason);
        }

        /// <summary>
        /// Byte-wise equality where two nulls count as equal through ReferenceEquals and a single
        /// null never does.
        /// </summary>
        public static bool Same(byte[] a, byte[] b)
        {
            if (object.ReferenceEquals(a, b)) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Besides the identity and state rules, this sums the exact encoded size before
        /// projection, with kind written as one byte. The count is 4 header bytes, 24 per payment
        /// plus its equipment, and 120 per trade plus its result blobs. The total must stay 16
        /// bytes under MaxBytes, the size of the payment id that NpcTradeWire.Payload prepends.
        /// </summary>
        public static void Validate(IList<NpcTrade> trades)
        {
            Require(trades != null && trades.Count <= MaxTrades, "trade capacity");
            var operations = new HashSet<Guid>();
            var payments = new HashSet<Guid>();
            var pickups = new HashSet<int>();
            // Starts at 4 for the ushort format and ushort trade count.
            int paymentCount = 0; long bytes = 4;
            foreach (NpcTrade trade in trades)
            {
                // Operation ids must be non-empty and unique across the whole list.
                Require(trade != null && trade.id != Guid.Empty && operations.Add(trade.id), "duplicate or empty operation");
                // Floor must fit the ushort it is encoded as, and epoch zero is rejected.
                Require(trade.host != Guid.Empty && trade.branch != Guid.Empty && trade.participant != Guid.Empty &&
                    trade.service != Guid.Empty && trade.epoch != 0 && trade.floor > 0 && trade.floor <= ushort.MaxValue, "authority identity");
                // Kind 1 to 3 decides how many Paid payments a result needs. Coordinates must be
                // finite, so float equality in SameIdentity is meaningful.
                Require(trade.kind >= 1 && trade.kind <= 3 && !float.IsNaN(trade.x) && !float.IsInfinity(trade.x) &&
                    !float.IsNaN(trade.y) && !float.IsInfinity(trade.y), "service definition");
                // The assignment inside the condition accumulates across trades, so the whole list
                // holds at most 256 payments, not 256 per trade.
                Require(trade.payments.Count > 0 && trade.payments.Count <= MaxPayments && (paymentCount += trade.payments.Count) <= MaxPayments,
                    "payment capacity");
                // paid counts Paid-stage payments; holding counts Reserved or Uncertain ones, and
                // any held payment forbids a result.
                int paid = 0, holding = 0;
                foreach (NpcTradePayment payment in trade.payments)
                {
                    // Payment ids must be unique across every trade in the list, not just within
                    // this trade.
                    Require(payment != null && payment.id != Guid.Empty && payments.Add(payment.id), "payment identity");
                    // inventoryIndex stays below 128 so the single byte written by Encode
                    // round-trips; empty equipment is rejected.
                    Require(payment.inventoryIndex >= 0 && payment.inventoryIndex < 128 && payment.equipment != null &&
                        payment.equipment.Length > 0 && payment.equipment.Length <= MaxEquipment, "payment equipment");
                    // Range checks matter because Decode casts raw bytes to these enums without
                    // checking them.
                    Require(payment.stage >= NpcTradePaymentStage.Reserved && payment.stage <= NpcTradePaymentStage.Cancelled &&
                        payment.local >= 0 && payment.local <= NpcTradeLocalPayment.Rejected, "payment state");
                    // A payment without host authorization may only be Reserved or Cancelled, with
                    // local None or Cancelled. For example, stage Paid with authorized false fails
                    // here.
                    Require(payment.authorized || ((payment.stage == NpcTradePaymentStage.Reserved ||
                        payment.stage == NpcTradePaymentStage.Cancelled) && (payment.local == NpcTradeLocalPayment.None ||
                        payment.local == NpcTradeLocalPayment.Cancelled)), "native payment lacks a host reservation");
                    // 16-byte id, four one-byte fields and the 4-byte length prefix make 24.
                    bytes += 24 + payment.equipment.Length;
                    if (payment.stage == NpcTradePaymentStage.Paid) paid++;
                    if (payment.stage == NpcTradePaymentStage.Reserved || payment.stage == NpcTradePaymentStage.Uncertain) holding++;
                    Require(payment.stage != NpcTradePaymentStage.Cancelled || payment.local != NpcTradeLocalPayment.Paid,
                        "cancelled payment is locally paid");
                }
                // Reward coordinates must be finite; a proposed result is either null or 1 to
                // MaxEquipment bytes.
                Require(!float.IsNaN(trade.rewardX) && !float.IsInfinity(trade.rewardX) &&
                    !float.IsNaN(trade.rewardY) && !float.IsInfinity(trade.rewardY) && (trade.proposedResult == null ||
                    (trade.proposedResult.Length > 0 && trade.proposedResult.Length <= MaxEquipment)), "proposed result");
                Require(trade.claim >= NpcTradeClaim.None && trade.claim <= NpcTradeClaim.Acknowledged &&
                    trade.localClaim >= NpcTradeLocalClaim.None && trade.localClaim <= NpcTradeLocalClaim.Acknowledged, "claim state");
                // 120 bytes cover the five GUIDs, the fixed scalar fields, two blob length
                // prefixes and the ushort payment count.
                bytes += 120 + (trade.proposedResult == null ? 0 : trade.proposedResult.Length) + (trade.result == null ? 0 : trade.result.Length);
                // Checked after each trade so an oversized list fails as soon as it crosses the
                // limit.
                Require(bytes <= MaxBytes - 16, "journal capacity");
                // Without a result, a trade may carry no pickup id and no host or local claim.
                if (trade.result == null)
                    Require(trade.pickupId == 0 && trade.claim == NpcTradeClaim.None && trade.localClaim == NpcTradeLocalClaim.None, "claim without result");
                else
                {
                    // Pickup ids must be positive and unique among all trades in the list that
                    // have a result.
                    Require(trade.result.Length > 0 && trade.result.Length <= MaxEquipment && trade.pickupId > 0 && pickups.Add(trade.pickupId), "result identity");
                    // When a proposal exists, the committed result must equal it byte for byte.
                    Require(trade.proposedResult == null || Same(trade.proposedResult, trade.result), "native result differs from proposal");
                    // Kind 1 needs exactly two Paid payments, kind 3 exactly one, and kind 2 at
                    // least one, all with none held. Paid, Paid, Cancelled passes for kind 1;
                    // Paid, Reserved fails on holding.
                    Require(holding == 0 && (trade.kind == 1 ? paid == 2 : trade.kind == 3 ? paid == 1 : paid >= 1),
                        "result without paid native recipe");
                    // A local claim is only allowed once the host claim is non-None.
                    Require(trade.localClaim == NpcTradeLocalClaim.None || trade.claim != NpcTradeClaim.None,
                        "local claim lacks host commit");
                }
            }
        }

        /// <summary>
        /// Validates first, then writes fields in the exact order Decode reads them. Each blob
        /// passes through projectEquipment with flag true inside WriteBytes.
        /// </summary>
        public static byte[] Encode(IList<NpcTrade> trades, Func<byte[], bool, byte[]> projectEquipment = null)
        {
            Validate(trades);
            using (var memory = new MemoryStream())
            using (var writer = new BinaryWriter(memory))
            {
                writer.Write(Format);
                // Validate bounded the count to 256, so it fits the ushort.
                writer.Write((ushort)trades.Count);
                foreach (NpcTrade trade in trades)
                {
                    WriteGuid(writer, trade.id); WriteGuid(writer, trade.host); WriteGuid(writer, trade.branch);
                    WriteGuid(writer, trade.participant); WriteGuid(writer, trade.service); writer.Write(trade.epoch);
                    // Validate bounded floor to the ushort range before this cast.
                    writer.Write((ushort)trade.floor); writer.Write(trade.kind); writer.Write((byte)(trade.reusable ? 1 : 0));
                    writer.Write(trade.x); writer.Write(trade.y); writer.Write(trade.pickupId);
                    writer.Write((byte)trade.claim); writer.Write((byte)trade.localClaim);
                    writer.Write(trade.rewardX); writer.Write(trade.rewardY);
                    // Null blobs are written as length -1 with no body.
                    WriteBytes(writer, trade.proposedResult, projectEquipment);
                    WriteBytes(writer, trade.result, projectEquipment); writer.Write((ushort)trade.payments.Count);
                    foreach (NpcTradePayment payment in trade.payments)
                    {
                        WriteGuid(writer, payment.id); writer.Write((byte)payment.inventoryIndex);
                        writer.Write((byte)payment.stage); writer.Write((byte)payment.local); writer.Write((byte)(payment.authorized ? 1 : 0));
                        WriteBytes(writer, payment.equipment, projectEquipment);
                    }
                }
                // Checked again because projection can change blob sizes after Validate's
                // estimate.
                Require(memory.Length <= MaxBytes, "journal capacity");
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Reads in Encode's order and bounds each count and length before allocating. It requires
        /// the input to be fully consumed, then leaves the semantic rules, including enum ranges,
        /// to Validate.
        /// </summary>
        public static List<NpcTrade> Decode(byte[] bytes, Func<byte[], bool, byte[]> projectEquipment = null)
        {
            // Four bytes is the smallest encoding: format plus an empty trade count.
            Require(bytes != null && bytes.Length >= 4 && bytes.Length <= MaxBytes, "journal length");
            using (var memory = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(memory))
            {
                Require(reader.ReadUInt16() == Format, "journal format");
                // The ushort count can reach 65535, so it is bounded before the loop allocates
                // anything.
                int count = reader.ReadUInt16(); Require(count <= MaxTrades, "trade capacity");
                var trades = new List<NpcTrade>();
                for (int i = 0; i < count; i++)
                {
                    var trade = new NpcTrade { id = ReadGuid(reader), host = ReadGuid(reader), branch = ReadGuid(reader),
                        participant = ReadGuid(reader), service = ReadGuid(reader), epoch = reader.ReadUInt32(), floor = reader.ReadUInt16(),
                        kind = reader.ReadByte() };
                    // Flag bytes must be exactly 0 or 1, so each flag value has only one accepted
                    // encoding.
                    byte reusable = reader.ReadByte(); Require(reusable <= 1, "reusable flag"); trade.reusable = reusable == 1;
                    trade.x = reader.ReadSingle(); trade.y = reader.ReadSingle(); trade.pickupId = reader.ReadInt32();
                    trade.claim = (NpcTradeClaim)reader.ReadByte(); trade.localClaim = (NpcTradeLocalClaim)reader.ReadByte();
                    trade.rewardX = reader.ReadSingle(); trade.rewardY = reader.ReadSingle();
                    trade.proposedResult = ReadBytes(reader, projectEquipment); trade.result = ReadBytes(reader, projectEquipment);
                    // Zero payments are rejected here as in Validate.
                    int payments = reader.ReadUInt16(); Require(payments > 0 && payments <= MaxPayments, "payment capacity");
                    for (int j = 0; j < payments; j++)
                    {
                        var payment = new NpcTradePayment { id = ReadGuid(reader), inventoryIndex = reader.ReadByte(),
                            stage = (NpcTradePaymentStage)reader.ReadByte(), local = (NpcTradeLocalPayment)reader.ReadByte() };
                        byte authorized = reader.ReadByte(); Require(authorized <= 1, "reservation flag"); payment.authorized = authorized == 1;
                        payment.equipment = ReadBytes(reader, projectEquipment); trade.payments.Add(payment);
                    }
                    trades.Add(trade);
                }
                // Trailing bytes are rejected, so an accepted journal is exactly one encoding with
                // nothing appended.
                Require(memory.Position == memory.Length, "trailing journal data");
                Validate(trades); return trades;
            }
        }


        /// <summary>
        /// Produces the 4-byte encoding of zero trades: format followed by count 0.
        /// </summary>
        public static byte[] Empty() { return Encode(new List<NpcTrade>()); }
        /// <summary>
        /// Null or zero-length input means no trades; anything else must be a complete valid
        /// journal or Decode throws.
        /// </summary>
        public static List<NpcTrade> DecodeOptional(byte[] bytes)
        { return bytes == null || bytes.Length == 0 ? new List<NpcTrade>() : Decode(bytes); }

        // Writes a length-prefixed journal whose bytes are always one valid encoding.
        public static byte[] WriteJournal(BinaryWriter writer, byte[] bytes, Func<byte[], bool, byte[]> projectEquipment = null)
        {
            // Null or empty input is stored as Empty() so a reader always sees at least 4 bytes,
            // matching ReadJournal's length check. Decode then rejects an invalid journal before
            // anything is written.
            byte[] stored = bytes == null || bytes.Length == 0 ? Empty() : bytes;
            List<NpcTrade> trades = Decode(stored);
            // Re-encodes with projection only when there are trades; an empty journal is written
            // unchanged.
            if (projectEquipment != null && trades.Count != 0) stored = Encode(trades, projectEquipment);
            // Int32 length prefix then the bytes; the returned array is exactly what was written.
            writer.Write(stored.Length); writer.Write(stored); return stored;
        }

        /// <summary>
        /// Bounds the length prefix to 4 to MaxBytes before reading and detects truncation. When a
        /// projection is given and trades exist, the decoded (projected) trades are re-encoded
        /// without projection; otherwise the raw bytes are returned.
        /// </summary>
        public static byte[] ReadJournal(BinaryReader reader, Func<byte[], bool, byte[]> projectEquipment = null)
        {
            int length = reader.ReadInt32(); Require(length >= 4 && length <= MaxBytes, "nested journal length");
            byte[] bytes = reader.ReadBytes(length); Require(bytes.Length == length, "truncated nested journal");
            List<NpcTrade> trades = Decode(bytes, projectEquipment);
            return projectEquipment != null && trades.Count != 0 ? Encode(trades) : bytes;
        }

        /// <summary>
        /// Every trade must belong to the given participant and epoch and sit on a floor no higher
        /// than the given one; an empty or null journal passes.
        /// </summary>
        public static void ValidateOwner(byte[] bytes, Guid participant, uint epoch, int floor)
        {
            foreach (NpcTrade trade in DecodeOptional(bytes))
                Require(trade.participant == participant && trade.epoch == epoch && trade.floor <= floor, "recipient journal binding");
        }

        // Lossless mutable copies.
        public static List<NpcTrade> Copy(IList<NpcTrade> trades)
        { return Decode(Encode(trades)); }

        /// <summary>
        /// Throws if the single trade fails Validate.
        /// </summary>
        public static NpcTrade Copy(NpcTrade trade)
        { return Copy(new List<NpcTrade> { trade })[0]; }

        /// <summary>
        /// Returns the first trade with the id, or null when none matches.
        /// </summary>
        public static NpcTrade Find(IList<NpcTrade> trades, Guid id)
        {
            foreach (NpcTrade trade in trades)
                if (trade.id == id) return trade;
            return null;
        }

        /// <summary>
        /// Returns the first trade whose Payment lookup finds the id, or null.
        /// </summary>
        public static NpcTrade FindPayment(IList<NpcTrade> trades, Guid payment)
        { foreach (NpcTrade trade in trades) if (trade.Payment(payment) != null) return trade; return null; }

        /// <summary>
        /// Compares only the fields fixed at creation; payments, results, rewards and claims are
        /// excluded so a trade can progress and still match.
        /// </summary>
        public static bool SameIdentity(NpcTrade a, NpcTrade b)
        {
            return a != null && b != null && a.id == b.id && a.host == b.host && a.branch == b.branch &&
                a.participant == b.participant && a.service == b.service && a.epoch == b.epoch && a.floor == b.floor &&
                a.kind == b.kind && a.reusable == b.reusable && a.x == b.x && a.y == b.y;
        }

        /// <summary>
        /// Returns false once a result or proposal exists and needs at least one Reserved payment.
        /// For example, Paid plus Reserved with local Paid gives true, while only Paid payments
        /// give false.
        /// </summary>
        public static bool CanAwaitPaymentAuthority(NpcTrade trade)
        {
            // True when every reserved payment has local terminal evidence and
            // no payment is uncertain.
            if (trade.result != null || trade.proposedResult != null) return false;
            bool authorized = false;
            foreach (NpcTradePayment payment in trade.payments)
            {
                if (payment.stage == NpcTradePaymentStage.Uncertain || payment.local == NpcTradeLocalPayment.Uncertain) return false;
                if (payment.stage == NpcTradePaymentStage.Reserved)
                {
                    if (payment.local == NpcTradeLocalPayment.Paid || payment.local == NpcTradeLocalPayment.Cancelled) authorized = true;
                    else return false;
                }
            }
            return authorized;
        }

        // A further payment is allowed only while no payment is pending and the
        // service's paid quantity has not been reached.
        public static bool CanAppendPayment(NpcTrade trade)
        {
            // A trade with a result or proposal takes no more payments.
            if (trade.result != null || trade.proposedResult != null) return false;
            int committed = 0;
            foreach (NpcTradePayment payment in trade.payments)
            {
                if (payment.stage == NpcTradePaymentStage.Reserved || payment.stage == NpcTradePaymentStage.Uncertain) return false;
                if (payment.stage == NpcTradePaymentStage.Paid) committed++;
            }
            // Kind 2 is unbounded, kind 1 stops at two Paid and kind 3 at one. For example, kind 1
            // with Paid and Cancelled has committed 1, which is below 2, so it returns true.
            return trade.kind == 2 || committed < (trade.kind == 1 ? 2 : 1);
        }

        /// <summary>
        /// With a result, only a non-reusable service stays held. Without one, any payment that is
        /// not Cancelled holds it.
        /// </summary>
        public static bool HoldsService(NpcTrade trade)
        {
            if (trade.result != null) return !trade.reusable;
            foreach (NpcTradePayment payment in trade.payments)
                if (payment.stage != NpcTradePaymentStage.Cancelled) return true;
            return false;
        }

        /// <summary>
        /// Repeating the current stage is allowed, Uncertain may only become Paid, and Reserved may
        /// move to any other stage. Paid and Cancelled never change, so Uncertain to Cancelled
        /// returns false.
        /// </summary>
        public static bool CanAdvancePayment(NpcTradePaymentStage current, NpcTradePaymentStage next)
        {
            if (current == next) return true;
            if (current == NpcTradePaymentStage.Uncertain && next == NpcTradePaymentStage.Paid) return true;
            return current == NpcTradePaymentStage.Reserved && next != NpcTradePaymentStage.Reserved;
        }

        /// <summary>
        /// The payment must exist, the trade must have no result, and the target must be in range.
        /// An unauthorized payment can only be cancelled. Repeating the current stage returns
        /// without change.
        /// </summary>
        public static void MarkPayment(NpcTrade trade, Guid id, NpcTradePaymentStage next)
        {
            NpcTradePayment payment = trade.Payment(id);
            Require(payment != null && trade.result == null && next >= NpcTradePaymentStage.Reserved &&
                next <= NpcTradePaymentStage.Cancelled && (payment.authorized || next == NpcTradePaymentStage.Cancelled),
                "payment not reserved");
            if (payment.stage == next) return;
            Require(CanAdvancePayment(payment.stage, next), "payment terminal conflict");
            payment.stage = next;
        }

        /// <summary>
        /// A second call with the same pickup id, bytes and reward position is accepted as a no-op;
        /// any difference throws. The first call validates a deep copy carrying the new result, so
        /// a failed rule leaves the trade untouched.
        /// </summary>
        public static void CommitResult(NpcTrade trade, int pickupId, byte[] result, float x, float y)
        {
            if (trade.result != null)
            {
                Require(trade.pickupId == pickupId && Same(trade.result, result) &&
                    trade.rewardX == x && trade.rewardY == y, "different second native result");
                return;
            }
            NpcTrade candidate = Copy(trade);
            // Cloned so later changes to the caller's array cannot alter the committed result.
            candidate.result = result == null ? null : (byte[])result.Clone();
            candidate.pickupId = pickupId; candidate.rewardX = x; candidate.rewardY = y;
            Validate(new List<NpcTrade> { candidate });
            // Assigned only after Validate accepted the candidate.
            trade.result = candidate.result; trade.pickupId = pickupId; trade.rewardX = x; trade.rewardY = y;
        }

        /// <summary>
        /// Only the owning participant may claim an existing result. None becomes Committed;
        /// Committed or Acknowledged stay as they are.
        /// </summary>
        public static void CommitClaim(NpcTrade trade, Guid participant)
        {
            Require(trade.participant == participant && trade.result != null, "unowned or missing reward");
            if (trade.claim == NpcTradeClaim.None) trade.claim = NpcTradeClaim.Committed;
        }

        /// <summary>
        /// Requires a committed claim, and repeated calls leave the claim Acknowledged.
        /// </summary>
        public static void Acknowledge(NpcTrade trade, Guid participant)
        {
            Require(trade.participant == participant && trade.result != null && trade.claim != NpcTradeClaim.None, "ACK without committed claim");
            trade.claim = NpcTradeClaim.Acknowledged;
        }

        /// <summary>
        /// Both lists must be valid, and every old trade must still exist with the same identity;
        /// new trades may be added. Claims may not decrease, and a set result or proposal may not
        /// change. Old payments keep inventory slot and equipment, follow CanAdvancePayment, keep
        /// authorization and follow LocalPaymentSuccessor.
        /// </summary>
        public static void ValidateSuccessor(IList<NpcTrade> before, IList<NpcTrade> after)
        {
            Validate(before); Validate(after);
            foreach (NpcTrade old in before)
            {
                // A missing trade makes Find return null, which SameIdentity rejects.
                NpcTrade next = Find(after, old.id); Require(SameIdentity(old, next), "lost or rebound operation");
                Require(next.claim >= old.claim && next.localClaim >= old.localClaim, "claim regression");
                if (old.result != null) Require(next.pickupId == old.pickupId && Same(next.result, old.result) &&
                    next.rewardX == old.rewardX && next.rewardY == old.rewardY, "result replacement");
                if (old.proposedResult != null) Require(Same(next.proposedResult, old.proposedResult) && next.rewardX == old.rewardX &&
                    next.rewardY == old.rewardY, "native proposal replacement");
                foreach (NpcTradePayment oldPayment in old.payments)
                {
                    NpcTradePayment nextPayment = next.Payment(oldPayment.id);
                    Require(nextPayment != null && nextPayment.inventoryIndex == oldPayment.inventoryIndex &&
                        Same(nextPayment.equipment, oldPayment.equipment), "lost or rebound payment");
                    Require(CanAdvancePayment(oldPayment.stage, nextPayment.stage), "payment terminal regression");
                    Require(!oldPayment.authorized || nextPayment.authorized, "reservation revoked");
                    Require(LocalPaymentSuccessor(oldPayment.local, nextPayment.local), "local evidence regression");
                }
            }
        }

        /// <summary>
        /// Unchanged evidence is allowed, and Paid, Cancelled and Uncertain are final. Any other
        /// value may only move to one not lower in enum order, up to Rejected.
        /// </summary>
        public static bool LocalPaymentSuccessor(NpcTradeLocalPayment before, NpcTradeLocalPayment after)
        {
            if (before == after) return true;
            if (before == NpcTradeLocalPayment.Paid || before == NpcTradeLocalPayment.Cancelled ||
                before == NpcTradeLocalPayment.Uncertain) return false;
            return after >= before && after <= NpcTradeLocalPayment.Rejected;
        }

        /// <summary>
        /// Guid.ToByteArray yields 16 bytes; ReadGuid rejects a short read instead of building a
        /// partial id.
        /// </summary>
        public static void WriteGuid(BinaryWriter writer, Guid id) { writer.Write(id.ToByteArray()); }
        public static Guid ReadGuid(BinaryReader reader) { var b = reader.ReadBytes(16); Require(b.Length == 16, "truncated identity"); return new Guid(b); }

        /// <summary>
        /// Projection runs before the capacity check, so the projected size is what is bounded and
        /// written.
        /// </summary>
        private static void WriteBytes(BinaryWriter writer, byte[] bytes, Func<byte[], bool, byte[]> projectEquipment)
        {
            if (projectEquipment != null && bytes != null) bytes = projectEquipment(bytes, true);
            Require(bytes == null || bytes.Length <= MaxEquipment, "equipment capacity");
            writer.Write(bytes == null ? -1 : bytes.Length);
            if (bytes != null) writer.Write(bytes);
        }

        /// <summary>
        /// Length -1 means null, and zero is rejected. The projected bytes are copied back into the
        /// read buffer over the original length, so the returned array keeps the encoded length.
        /// </summary>
        private static byte[] ReadBytes(BinaryReader reader, Func<byte[], bool, byte[]> projectEquipment)
        {
            int length = reader.ReadInt32(); if (length == -1) return null;
            Require(length > 0 && length <= MaxEquipment, "equipment length");
            byte[] bytes = reader.ReadBytes(length); Require(bytes.Length == length, "truncated equipment");
            if (projectEquipment != null)
            {
                byte[] projected = projectEquipment(bytes, false);
                if (!object.ReferenceEquals(projected, bytes)) Buffer.BlockCopy(projected, 0, bytes, 0, length);
            }
            return bytes;
        }
    }

    // Splits operation payloads into bounded packets that each carry the hash
    // of the whole payload.
    internal static class NpcTradeWire
    {
        /// <summary>
        /// Request and Reply are the packet type byte at offset 4, and Version is the byte at
        /// offset 5.
        /// </summary>
        public const byte Request = 179, Reply = 180, Version = 1;
        /// <summary>
        /// Header layout: magic 0–3, type 4, version 5, command 6, zero byte 7, transfer id 8–23,
        /// total 24–27, index 28–29, count 30–31, SHA-256 32–63. Chunk is the largest body per
        /// packet.
        /// </summary>
        public const int Header = 64, Chunk = 1100;

        public static bool Complete(byte[] packet)
        {
            return packet != null && CompleteRange(packet, 0, packet.Length);
        }

        // Checks the packet shape within a range of a larger buffer.
        internal static bool CompleteRange(byte[] packet, int offset, int size)
        {
            // Rejects a packet with an empty or oversize body, wrong magic, type or version, or a
            // command outside 1 to 9. Requests must use a command below 7, the reserved byte must
            // be zero, and the transfer id must be non-zero.
            if (size <= Header || size > Header + Chunk || BitConverter.ToUInt32(packet, offset) != 0x4D475445u ||
                (packet[offset + 4] != Request && packet[offset + 4] != Reply) || packet[offset + 5] != Version ||
                packet[offset + 6] < 1 || packet[offset + 6] > 9 || (packet[offset + 4] == Request && packet[offset + 6] >= 7) ||
                packet[offset + 7] != 0 || (BitConverter.ToUInt64(packet, offset + 8) | BitConverter.ToUInt64(packet, offset + 16)) == 0) return false;
            int total = BitConverter.ToInt32(packet, offset + 24), index = BitConverter.ToUInt16(packet, offset + 28),
                count = BitConverter.ToUInt16(packet, offset + 30);
            // The count and size must agree with total. For example, total 2500 gives count 3, so
            // index 2 must be 64 + min(1100, 300) = 364 bytes. The minimum of 20 matches the
            // 16-byte payment id plus a 4-byte header.
            return total >= 20 && total <= NpcTradeCodec.MaxBytes && count == (total + Chunk - 1) / Chunk && index < count &&
                size == Header + Math.Min(Chunk, total - index * Chunk);
        }

        /// <summary>
        /// Lays out the 16-byte payment id followed by a one-trade journal, which ReadPayload
        /// splits the same way.
        /// </summary>
        public static byte[] Payload(NpcTrade trade, Guid payment, Func<byte[], bool, byte[]> projectEquipment = null)
        {
            byte[] body = NpcTradeCodec.Encode(new List<NpcTrade> { trade }, projectEquipment);
            byte[] bytes = new byte[16 + body.Length]; Array.Copy(payment.ToByteArray(), 0, bytes, 0, 16); Array.Copy(body, 0, bytes, 16, body.Length);
            NpcTradeCodec.Require(bytes.Length <= NpcTradeCodec.MaxBytes, "wire capacity"); return bytes;
        }

        public static NpcTrade ReadPayload(byte[] payload, out Guid payment, Func<byte[], bool, byte[]> projectEquipment = null)
        {
            // The 20-byte minimum is the payment id plus the smallest journal header.
            NpcTradeCodec.Require(payload != null && payload.Length >= 20 && payload.Length <= NpcTradeCodec.MaxBytes, "wire payload length");
            byte[] id = new byte[16]; Array.Copy(payload, id, 16); payment = new Guid(id);
            byte[] body = new byte[payload.Length - 16]; Array.Copy(payload, 16, body, 0, body.Length);
            List<NpcTrade> trades = NpcTradeCodec.Decode(body, projectEquipment);
            // A wire payload must carry exactly one trade.
            NpcTradeCodec.Require(trades.Count == 1, "wire operation count"); return trades[0];
        }

        public static List<byte[]> Encode(byte type, NpcTradeCommand command, byte[] payload)
        {
            // Requests may not carry commands from Rejected upward, mirroring the check in
            // CompleteRange.
            NpcTradeCodec.Require((type == Request || type == Reply) && command >= NpcTradeCommand.Reserve && command <= NpcTradeCommand.Deferred &&
                (type != Request || command < NpcTradeCommand.Rejected) && payload != null && payload.Length >= 20 && payload.Length <= NpcTradeCodec.MaxBytes, "wire command");
            // A fresh transfer id per call means sending the same payload twice produces two
            // separate assemblies at the inbox.
            Guid transfer = Guid.NewGuid(); byte[] hash;
            using (SHA256 sha = SHA256.Create()) hash = sha.ComputeHash(payload);
            // Ceiling division: 1100 bytes need one packet, 1101 need two, the second with a
            // 1-byte body.
            int count = (payload.Length + Chunk - 1) / Chunk; List<byte[]> packets = new List<byte[]>();
            for (int i = 0; i < count; i++)
            {
                int n = Math.Min(Chunk, payload.Length - i * Chunk); byte[] packet = new byte[Header + n];
                // Header integers come from BitConverter on both sides, so they are in host byte
                // order.
                Array.Copy(BitConverter.GetBytes(0x4D475445u), packet, 4); packet[4] = type; packet[5] = Version; packet[6] = (byte)command;
                Array.Copy(transfer.ToByteArray(), 0, packet, 8, 16); Array.Copy(BitConverter.GetBytes(payload.Length), 0, packet, 24, 4);
                Array.Copy(BitConverter.GetBytes((ushort)i), 0, packet, 28, 2); Array.Copy(BitConverter.GetBytes((ushort)count), 0, packet, 30, 2);
                Array.Copy(hash, 0, packet, 32, 32); Array.Copy(payload, i * Chunk, packet, Header, n); packets.Add(packet);
            }
            return packets;
        }
    }

    // Tolerates identical duplicate fragments, rejects conflicting ones,
    // enforces all bounds before assembly and verifies the complete operation
    // hash exactly once.
    internal sealed class NpcTradeInbox
    {
        /// <summary>
        /// At most 8 concurrent assemblies and 2 MiB (2 &lt;&lt; 20) of reserved buffers across
        /// them.
        /// </summary>
        const int MaxAssemblies = 8, MaxBufferedBytes = 2 << 20;
        /// <summary>
        /// Per-transfer reassembly state. Type, command, hash and sizes come from the first packet,
        /// received marks the chunks seen, count counts distinct chunks, and updated is the time of
        /// the last accepted packet.
        /// </summary>
        sealed class Assembly
        {
            public Guid sender, transfer; public uint binding; public byte type, command;
            public byte[] bytes, hash; public bool[] received; public int count; public float updated;
        }
        readonly List<Assembly> entries = new List<Assembly>();
        /// <summary>
        /// Returns the full payload and its command only when the last missing chunk arrives and
        /// the hash matches; otherwise it returns null with command 0. Malformed packets are
        /// dropped without error.
        /// </summary>
        public byte[] Accept(Guid sender, uint binding, byte[] packet, float now, out NpcTradeCommand command)
        {
            command = 0;
            if (sender == Guid.Empty || binding == 0 || !NpcTradeWire.Complete(packet) ||
                float.IsNaN(now) || float.IsInfinity(now)) return null;
            // Assemblies idle for more than 10 in the units of now, or stamped later than now, are
            // discarded before the lookup.
            entries.RemoveAll(delegate(Assembly value) { return now - value.updated > 10f || now < value.updated; });
            byte[] idBytes = new byte[16]; Array.Copy(packet, 8, idBytes, 0, 16); Guid transfer = new Guid(idBytes);
            int total = BitConverter.ToInt32(packet, 24), index = BitConverter.ToUInt16(packet, 28), count = BitConverter.ToUInt16(packet, 30);
            byte[] hash = new byte[32]; Array.Copy(packet, 32, hash, 0, 32); Assembly state = null; int buffered = 0;
            // The same transfer id from a different sender or binding is a separate assembly.
            foreach (Assembly value in entries) { buffered += value.bytes.Length; if (value.sender == sender && value.binding == binding && value.transfer == transfer) state = value; }
            if (state == null)
            {
                // A new assembly is refused at 8 entries or when its full buffer would push the
                // total past 2 MiB; for example, 1.5 MiB buffered plus a 0.6 MiB total is refused.
                if (entries.Count >= MaxAssemblies || buffered + total > MaxBufferedBytes) return null;
                state = new Assembly { sender = sender, binding = binding, transfer = transfer, type = packet[4], command = packet[6],
                    bytes = new byte[total], hash = hash, received = new bool[count], updated = now };
                entries.Add(state);
            }
            // Later packets must match the first packet's total, count, type, command and hash. A
            // mismatch drops only that packet and leaves the assembly in place.
            if (state.bytes.Length != total || state.received.Length != count || state.type != packet[4] ||
                state.command != packet[6] || !NpcTradeCodec.Same(state.hash, hash)) return null;
            // CompleteRange already tied the body length to the index, so the copy stays inside
            // the buffer.
            int offset = index * NpcTradeWire.Chunk, payload = packet.Length - NpcTradeWire.Header;
            // A duplicate chunk with identical bytes changes nothing, while a conflicting one is
            // rejected.
            if (state.received[index])
            { for (int i = 0; i < payload; i++) if (state.bytes[offset + i] != packet[NpcTradeWire.Header + i]) return null; }
            else { Array.Copy(packet, NpcTradeWire.Header, state.bytes, offset, payload); state.received[index] = true; state.count++; }
            // The idle timer is refreshed even by duplicates.
            state.updated = now; if (state.count != count) return null;
            // The assembly is removed before hashing, so a hash mismatch discards it and the hash
            // is computed once.
            entries.Remove(state);
            byte[] actual; using (SHA256 sha = SHA256.Create()) actual = sha.ComputeHash(state.bytes);
            if (!NpcTradeCodec.Same(actual, state.hash)) return null;
            command = (NpcTradeCommand)state.command; return state.bytes;
        }
        /// <summary>
        /// Drops every partial assembly.
        /// </summary>
        public void Clear() { entries.Clear(); }
    }
}
