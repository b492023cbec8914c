/*
 * Begin records a start time per nonzero token, and Dispose closes it, bumping a per-reason
 * counter and recording the elapsed time as latency. ReclaimAll closes every open token at once.
 * Every counter only grows. Active is the number of tokens begun and not yet closed. Times come in
 * as seconds supplied by the caller; latencies are stored in milliseconds.
 */
using System.Collections.Generic;

namespace EtgMultiplayer
{
    /// <summary>
    /// Values 0 to 9 index the ten counters in byReason. A value outside that range is ignored by
    /// Dispose and ReclaimAll, and Count returns 0 for it.
    /// </summary>
    public enum RetiringVisualReason : byte
    {
        Completed = 0,
        ClipDone = 1,
        Timeout = 2,
        MissingEntry = 3,
        MissingVisual = 4,
        TokenMismatch = 5,
        Reset = 6,
        Cancelled = 7,
        Failed = 8,
        Transition = 9,
    }

    // Local lifetime accounting for clones hidden instead of destroyed. It
    // owns no object identity and never touches wire state.
    public sealed class RetiringVisualLedger
    {
        private readonly Dictionary<int, float> startedAt = new Dictionary<int, float>();
        private readonly long[] byReason = new long[10];
        private long begun, disposed, reclaimed, mismatches;
        private float lastLatencyMs, maxLatencyMs;
        public int Active { get { return startedAt.Count; } }
        public long Begun { get { return begun; } }
        public long Disposed { get { return disposed; } }
        public long Reclaimed { get { return reclaimed; } }
        public long Mismatches { get { return mismatches; } }
        public float LastLatencyMs { get { return lastLatencyMs; } }
        public float MaxLatencyMs { get { return maxLatencyMs; } }
        public long Count(RetiringVisualReason reason) { int i = (int)reason; return i < 0 || i >= byReason.Length ? 0 : byReason[i]; }
        /// <summary>
        /// Token 0 and tokens already open are refused, so a token can only begin again after it is
        /// disposed.
        /// </summary>
        public bool Begin(int token, float now) { if (token == 0 || startedAt.ContainsKey(token)) return false; startedAt[token] = now; begun++; return true; }
        public RetiringVisualReason Dispose(int token, RetiringVisualReason reason, float now)
        {
            // An unknown or already closed token counts as a mismatch and returns TokenMismatch in
            // place of the given reason. byReason and latency are left unchanged.
            float started; if (!startedAt.TryGetValue(token, out started)) { mismatches++; return RetiringVisualReason.TokenMismatch; }
            startedAt.Remove(token); disposed++; int i = (int)reason; if (i >= 0 && i < byReason.Length) byReason[i]++;
            RecordLatency(now - started);
            return reason;
        }
        public int ReclaimAll(RetiringVisualReason reason, float now)
        {
            if (startedAt.Count == 0) return 0;
            int count = startedAt.Count; float oldest = float.MaxValue;
            // Only the oldest start feeds latency, so it records the longest wait among those
            // reclaimed. For example, starts at 1.0 and 2.5 reclaimed at 4.0 record 3000 ms.
            foreach (KeyValuePair<int, float> kv in startedAt) if (kv.Value < oldest) oldest = kv.Value;
            startedAt.Clear();
            reclaimed += count; disposed += count; int i = (int)reason; if (i >= 0 && i < byReason.Length) byReason[i] += count;
            RecordLatency(now - oldest);
            return count;
        }
        private void RecordLatency(float elapsedSeconds)
        {
            // A now earlier than the start time would give a negative elapsed value, which is
            // clamped to 0 ms.
            float ms = elapsedSeconds * 1000f; if (ms < 0) ms = 0; lastLatencyMs = ms; if (ms > maxLatencyMs) maxLatencyMs = ms;
        }
    }
}
