/*
 * Packs a claimant slot and a 24-bit counter into one claim id, and tracks a single coin claim
 * from Open until a host CoinClaimResult or exhausted retries resolves it. TryScheduleRetry is
 * called while the claim is Open to count attempts and set the next send time. ApplyResult checks
 * that a result fits this claim, then maps its outcome onto a resolved State.
 */
namespace EtgMultiplayer
{
    public static class CoinClaimIdNamespace
    {
        public const int SlotShift = 24; public const uint CounterMask = 0x00ffffffu;
        public static uint Compose(byte slot, uint counter)
        {
            // Counter 0 becomes 1, so slot 0 with counter 0 composes id 1 rather than 0. Only the
            // counter's low 24 bits are kept; for example, slot 3 with counter 5 gives 0x03000005.
            if (counter == 0) counter = 1;
            return ((uint)slot << SlotShift) | (counter & CounterMask);
        }
        public static byte SlotOf(uint claimId) { return (byte)(claimId >> SlotShift); }
        public static uint CounterOf(uint claimId) { return claimId & CounterMask; }
    }

    public sealed class CoinClaimTransaction
    {
        /// <summary>
        /// Open is the only unresolved state; every other value means the claim is settled.
        /// </summary>
        public const byte Open = 0, ReceiptReceived = 1, Collected = 2, Rejected = 3, Expired = 4, Mismatched = 5, Gone = 6;
        /// <summary>
        /// TerminalState holds a CoinLifecycle value, set only by Gone-type results.
        /// </summary>
        public uint ClaimId, CoinId; public byte State; public uint ResultRevision; public byte TerminalState; public float FirstSentAt, NextRetryAt; public int Attempts;
        public float OriginalReceivedAt; public bool Latched, Starved;
        public bool IsOpen { get { return State == Open; } }
        public bool IsResolved { get { return State != Open; } }

        public bool TryScheduleRetry(float now, float interval, int maxAttempts)
        {
            if (State != Open) return false;
            // Reaching maxAttempts resolves the claim as Expired. For example, with maxAttempts 3
            // the first three calls schedule a retry and the fourth expires the claim.
            if (Attempts >= maxAttempts) { State = Expired; return false; }
            Attempts += 1; NextRetryAt = now + interval; return true;
        }

        public bool ApplyResult(CoinClaimResult result)
        {
            // A result for another claim, an unnamed outcome, a Gone outcome without a revision,
            // or a Duplicate without a commit sequence is ignored and leaves State unchanged. A
            // result is still applied when the claim is already resolved.
            if (result.ClaimId != ClaimId) return false;
            if (result.Outcome != CoinClaimOutcome.Accepted && result.Outcome != CoinClaimOutcome.Rejected
                && result.Outcome != CoinClaimOutcome.Expired && result.Outcome != CoinClaimOutcome.Duplicate
                && result.Outcome != CoinClaimOutcome.RejectedGone && result.Outcome != CoinClaimOutcome.GoneCollected
                && result.Outcome != CoinClaimOutcome.GoneExpired) return false;
            if ((result.Outcome == CoinClaimOutcome.GoneCollected || result.Outcome == CoinClaimOutcome.GoneExpired) && result.ResultRevision == 0) return false;
            if (result.Outcome == CoinClaimOutcome.Duplicate && result.CommitSeq == 0) return false;
            // The same claim id with a different coin resolves as Mismatched and clears Latched.
            if (result.CoinId != CoinId) { State = Mismatched; Latched = false; return false; }
            ResultRevision = result.ResultRevision;
            // Duplicate, which must carry a commit sequence, resolves as Collected just like
            // Accepted.
            if (result.Outcome == CoinClaimOutcome.Accepted || result.Outcome == CoinClaimOutcome.Duplicate) { State = Collected; Latched = false; return true; }
            if (result.Outcome == CoinClaimOutcome.Rejected) { State = Rejected; Latched = false; return true; }
            // Unlike the other outcomes, Expired leaves Latched as it was.
            if (result.Outcome == CoinClaimOutcome.Expired) { State = Expired; return true; }
            // GoneCollected and GoneExpired store the matching CoinLifecycle value, and
            // RejectedGone stores 0.
            if (result.Outcome == CoinClaimOutcome.RejectedGone || result.Outcome == CoinClaimOutcome.GoneCollected || result.Outcome == CoinClaimOutcome.GoneExpired)
            { TerminalState = result.Outcome == CoinClaimOutcome.GoneCollected ? CoinLifecycle.Collected : (result.Outcome == CoinClaimOutcome.GoneExpired ? CoinLifecycle.Expired : (byte)0); State = Gone; Latched = false; return true; }
            return false;
        }

        public string Describe() { return "claim=" + ClaimId + " coin=" + CoinId + " state=" + State + " attempts=" + Attempts + " latched=" + Latched; }
    }
}
