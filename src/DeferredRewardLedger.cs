/*
 * Tracks chest and loot rewards that could not be spawned yet, retrying them until a deliver
 * callback reports a terminal outcome. Entries live in a fixed array allocated once and reused.
 * Enqueue fills a non-Pending slot or evicts an old Pending one. Tick walks the array round-robin,
 * calling deliver on due entries, while the Abandon methods and MarkSpawned move entries out of
 * Pending. pendingCount mirrors the number of Pending entries, so Tick, WakeAll and
 * AbandonOtherFloors can return at once when nothing is waiting.
 */
using System;
using UnityEngine;

namespace EtgMultiplayer {
    /// <summary>
    /// One unresolved chest/loot reward obligation. Identity is floor + stable source + session.
    /// </summary>
    public sealed class DeferredRewardEntry {
        public int floorGeneration;
        public DeferredRewardSourceKind sourceKind;
        public int sourceId;
        public uint sessionId;
        public byte teamKeys;
        public int[] rewardList;
        public uint deliveredMask;
        public DeferredRewardDeliveryState state;
        /// <summary>
        /// Tick skips the entry until this time. It is set to the enqueue time, then pushed out by
        /// backoff after each non-terminal delivery.
        /// </summary>
        public float retryAt;
        /// <summary>
        /// Counts non-terminal deliveries so far and drives NextBackoffSeconds.
        /// </summary>
        public int attempts;
        /// <summary>
        /// Enqueue order, starting at 1; overflow eviction picks the lowest.
        /// </summary>
        public ulong sequence;
        /// <summary>
        /// Cleared along with hasCachedAnchor when the entry leaves Pending through MarkSpawned or
        /// AbandonEntry.
        /// </summary>
        public Dungeonator.RoomHandler cachedRoom;
        public Vector3 cachedBasePos;
        public bool hasCachedAnchor;
        /// Optional opaque request object (captured AIActor / chest instance).
        public object context;

        /// <summary>
        /// Returns every field to its default, so a reused slot carries nothing over from its
        /// previous obligation.
        /// </summary>
        public void Reset() {
            floorGeneration = 0;
            sourceKind = DeferredRewardSourceKind.None;
            sourceId = 0;
            sessionId = 0;
            teamKeys = 0;
            rewardList = null;
            deliveredMask = 0u;
            state = DeferredRewardDeliveryState.None;
            retryAt = 0f;
            attempts = 0;
            sequence = 0uL;
            cachedRoom = null;
            cachedBasePos = Vector3.zero;
            hasCachedAnchor = false;
            context = null;
        }
    }

    /// <summary>
    /// Bounded replayable reward ledger. deliver callback performs the real spawn and returns
    /// whether the delivery is terminal. log may be null.
    /// </summary>
    public sealed class DeferredRewardLedger {
        public const int DefaultCapacity = 32;
        public const float FastRetrySeconds = 0.35f;
        public const float SlowRetrySeconds = 2f;
        public const int FastRetryThreshold = 5;

        /// <summary>
        /// Preallocated at construction and never resized; slots are recycled by state rather than
        /// removed.
        /// </summary>
        private readonly DeferredRewardEntry[] entries;
        /// <summary>
        /// The index where the next Tick starts scanning; it advances by one slot per Tick.
        /// </summary>
        private int cursor;
        /// <summary>
        /// Count of Pending entries, kept in step by every transition into or out of Pending.
        /// </summary>
        private int pendingCount;
        /// <summary>
        /// Never reset, not even by ClearAll, so sequences keep rising across clears.
        /// </summary>
        private ulong nextSequence;

        public DeferredRewardLedger() : this(DefaultCapacity) { }

        /// <summary>
        /// A ledger for one source's rewards, with the default capacity. Each entry carries its own
        /// source kind (given to Enqueue), so the ledger keeps none.
        /// </summary>
        public DeferredRewardLedger(DeferredRewardSourceKind sourceKind) : this(DefaultCapacity) { }

        public DeferredRewardLedger(int capacity) {
            // A zero or negative capacity falls back to 32, so the array is never empty and Tick's
            // modulo is safe.
            int n = capacity > 0 ? capacity : DefaultCapacity;
            entries = new DeferredRewardEntry[n];
            for (int i = 0; i < n; i++) entries[i] = new DeferredRewardEntry();
        }

        public int Capacity { get { return entries.Length; } }
        public int PendingCount { get { return pendingCount; } }

        public static float NextBackoffSeconds(int attemptsAfterFailure) {
            // Receives the count Tick has just incremented: failures 1 to 4 wait 0.35 s, and the
            // fifth and later wait 2 s.
            return attemptsAfterFailure < FastRetryThreshold ? FastRetrySeconds : SlowRetrySeconds;
        }

        public DeferredRewardEntry FindPending(int floorGeneration, DeferredRewardSourceKind sourceKind,
                                               int sourceId, uint sessionId) {
            // Returns the first Pending match in array order; all four identity parts must match.
            for (int i = 0; i < entries.Length; i++) {
                DeferredRewardEntry e = entries[i];
                if (e.state != DeferredRewardDeliveryState.Pending) continue;
                if (e.floorGeneration != floorGeneration || e.sourceKind != sourceKind ||
                    e.sourceId != sourceId || e.sessionId != sessionId) continue;
                return e;
            }
            return null;
        }

        /// <summary>
        /// Ignores floor and session, so when several Pending entries match, the one with the
        /// lowest array index wins.
        /// </summary>
        public DeferredRewardEntry FindPendingBySource(DeferredRewardSourceKind sourceKind, int sourceId) {
            for (int i = 0; i < entries.Length; i++) {
                DeferredRewardEntry e = entries[i];
                if (e.state != DeferredRewardDeliveryState.Pending) continue;
                if (e.sourceKind != sourceKind || e.sourceId != sourceId) continue;
                return e;
            }
            return null;
        }

        public DeferredRewardEntry Enqueue(int floorGeneration, DeferredRewardSourceKind sourceKind, int sourceId,
                                           uint sessionId, byte teamKeys, int[] rewardList, float now,
                                           object context, Action<string> log) {
            DeferredRewardEntry existing = FindPending(floorGeneration, sourceKind, sourceId, sessionId);
            // Re-enqueueing the same identity refreshes payload and context but keeps retryAt,
            // attempts and sequence. It neither resets backoff nor counts as newer.
            if (existing != null) {
                existing.teamKeys = teamKeys;
                existing.rewardList = rewardList;
                existing.context = context;
                return existing;
            }
            DeferredRewardEntry slot = null;
            // Takes the first non-Pending slot by index; Spawned and Abandoned slots are free for
            // reuse.
            for (int i = 0; i < entries.Length; i++) {
                if (entries[i].state != DeferredRewardDeliveryState.Pending) { slot = entries[i]; break; }
            }
            if (slot == null) {
                // Overflow: prefer oldest Pending from another floor; else oldest Pending.
                DeferredRewardEntry oldestSame = null;
                DeferredRewardEntry oldestCross = null;
                for (int i = 0; i < entries.Length; i++) {
                    DeferredRewardEntry e = entries[i];
                    if (e.state != DeferredRewardDeliveryState.Pending) continue;
                    if (oldestSame == null || e.sequence < oldestSame.sequence) oldestSame = e;
                    if (e.floorGeneration != floorGeneration && (oldestCross == null || e.sequence < oldestCross.sequence))
                        oldestCross = e;
                }
                // Every slot is Pending here, so with capacity at least 1 a victim always exists,
                // and another floor's oldest entry is preferred. For example, floor 3 enqueueing
                // while floor 2 holds entries with sequences 4 and 9 evicts sequence 4.
                slot = oldestCross != null ? oldestCross : oldestSame;
                if (slot != null) {
                    string why = oldestCross != null ? "capacity-cross-floor-evict" : "capacity-same-floor-evict";
                    if (log != null) log("DEFERRED-REWARD-ABANDONED: kind=" + slot.sourceKind + " floor="
                        + slot.floorGeneration + " session=" + slot.sessionId + " source=" + slot.sourceId
                        + " reason=" + why);
                    slot.state = DeferredRewardDeliveryState.Abandoned;
                    if (pendingCount > 0) pendingCount--;
                }
            }
            // Reset also clears the evicted entry's cached anchor and context before the slot is
            // refilled.
            slot.Reset();
            slot.floorGeneration = floorGeneration;
            slot.sourceKind = sourceKind;
            slot.sourceId = sourceId;
            slot.sessionId = sessionId;
            slot.teamKeys = teamKeys;
            slot.rewardList = rewardList;
            slot.deliveredMask = 0u;
            slot.state = DeferredRewardDeliveryState.Pending;
            // Setting retryAt to now makes the new entry due on the next Tick.
            slot.retryAt = now;
            slot.attempts = 0;
            slot.sequence = ++nextSequence;
            slot.context = context;
            pendingCount++;
            return slot;
        }

        public void MarkSpawned(DeferredRewardEntry entry) {
            // Only Pending entries change, so a second call or a call on an abandoned entry does
            // nothing. rewardList and teamKeys stay readable afterwards.
            if (entry == null || entry.state != DeferredRewardDeliveryState.Pending) return;
            entry.state = DeferredRewardDeliveryState.Spawned;
            entry.cachedRoom = null;
            entry.hasCachedAnchor = false;
            entry.context = null;
            if (pendingCount > 0) pendingCount--;
        }

        public bool AbandonEntry(DeferredRewardEntry entry, string reason, Action<string> log) {
            // Returns false, and logs nothing, for null or already non-Pending entries.
            if (entry == null || entry.state != DeferredRewardDeliveryState.Pending) return false;
            if (log != null) log("DEFERRED-REWARD-ABANDONED: kind=" + entry.sourceKind + " floor="
                + entry.floorGeneration + " session=" + entry.sessionId + " source=" + entry.sourceId
                + " reason=" + reason);
            entry.state = DeferredRewardDeliveryState.Abandoned;
            entry.cachedRoom = null;
            entry.hasCachedAnchor = false;
            entry.context = null;
            if (pendingCount > 0) pendingCount--;
            return true;
        }

        /// Abandon any Pending entries whose context reference matches the given one.
        public int AbandonByContext(object context, string reason, Action<string> log) {
            int n = 0;
            for (int i = 0; i < entries.Length; i++) {
                DeferredRewardEntry e = entries[i];
                // Uses ReferenceEquals, so a null context matches every Pending entry stored
                // without one.
                if (e.state != DeferredRewardDeliveryState.Pending || !ReferenceEquals(e.context, context)) continue;
                AbandonEntry(e, reason, log);
                n++;
            }
            return n;
        }

        public int AbandonOtherFloors(int currentFloorGeneration, string reason, Action<string> log) {
            if (pendingCount == 0) return 0;
            int n = 0;
            for (int i = 0; i < entries.Length; i++) {
                DeferredRewardEntry e = entries[i];
                if (e.state != DeferredRewardDeliveryState.Pending || e.floorGeneration == currentFloorGeneration) continue;
                AbandonEntry(e, reason, log);
                n++;
            }
            return n;
        }

        public int ClearAll(string reason, Action<string> log) {
            int n = 0;
            for (int i = 0; i < entries.Length; i++) {
                DeferredRewardEntry e = entries[i];
                // Pending entries are logged as abandoned, then every slot, whatever its state, is
                // reset to None; the cursor returns to 0.
                if (e.state == DeferredRewardDeliveryState.Pending) { AbandonEntry(e, reason, log); n++; }
                e.Reset();
            }
            pendingCount = 0;
            cursor = 0;
            return n;
        }

        public void WakeAll(float now) {
            if (pendingCount == 0) return;
            for (int i = 0; i < entries.Length; i++) {
                DeferredRewardEntry e = entries[i];
                if (e.state != DeferredRewardDeliveryState.Pending) continue;
                // Only pulls retry times earlier; an entry that is already due keeps its older
                // retryAt.
                if (e.retryAt > now) e.retryAt = now;
            }
        }

        /// <summary>
        /// deliver returns true only for terminal outcomes: then the entry becomes Spawned.
        /// Other outcomes keep the entry Pending with bounded backoff.
        /// </summary>
        public void Tick(int currentFloorGeneration, float now, Func<DeferredRewardEntry, bool> deliver, Action<string> log) {
            if (pendingCount == 0 || deliver == null) return;
            int n = entries.Length;
            // Each Tick visits every slot once, starting one slot later than the previous Tick, so
            // no slot is always served first.
            int start = cursor % n;
            for (int offset = 0; offset < n; offset++) {
                int i = (start + offset) % n;
                DeferredRewardEntry e = entries[i];
                if (e.state != DeferredRewardDeliveryState.Pending) continue;
                // Entries from another floor are abandoned here as floor-exit rather than
                // delivered.
                if (e.floorGeneration != currentFloorGeneration) { AbandonEntry(e, "floor-exit", log); continue; }
                if (now < e.retryAt) continue;
                bool terminalOutcome = false;
                // An exception from deliver is logged and treated as non-terminal, so the entry
                // retries with backoff.
                try { terminalOutcome = deliver(e); }
                catch (Exception ex) {
                    if (log != null) log("DEFERRED-REWARD-DELIVER-ERROR: kind=" + e.sourceKind + " floor="
                        + e.floorGeneration + " session=" + e.sessionId + " source=" + e.sourceId + " error=" + ex.Message);
                    terminalOutcome = false;
                }
                // deliver may itself spawn or abandon the entry; if the entry has left Pending,
                // neither MarkSpawned nor the backoff applies.
                if (e.state != DeferredRewardDeliveryState.Pending) continue;
                if (terminalOutcome) { MarkSpawned(e); continue; }
                e.attempts++;
                // For example, a first failure at now 10 sets attempts to 1 and retryAt to 10.35.
                e.retryAt = now + NextBackoffSeconds(e.attempts);
            }
            cursor = (start + 1) % n;
        }
    }
}
