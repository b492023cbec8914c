/*
 * Reassembles chunked trail datagrams into complete per-projectile frames on the receiving side.
 * Receive parses a header, advances a monotonic clock and runs expiry. It then either starts a new
 * pending snapshot for a newer sequence or decodes one more chunk into the current one. Once every
 * chunk has arrived, the pending mesh becomes the entry's Frame and is returned; TryGet reads it
 * afterward. The retained byte total and pending count are shared by all entries and change only
 * in Receive, DropPending, DropFrame and Clear.
 */
using System.Collections.Generic;

namespace EtgMultiplayer
{
    // Pending snapshots never touch their prior mesh.  All visible mutation is
    // one pointer swap inside this class; Unity callers only copy immutable
    // references on the main thread.
    public sealed class MineFlayerTrailReplay
    {
        /// <summary>
        /// Caps the number of distinct projectile ids. Entries are removed only by Clear, so closed
        /// and retired ids keep counting toward it.
        /// </summary>
        public const int MaxTracked = 4096;
        public const int MaxPending = 256;
        /// <summary>
        /// Ceiling for the sum of reserved pending targets and completed frame charges held in
        /// bytes.
        /// </summary>
        public const int MaxBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Ages in receiver clock seconds: an incomplete snapshot is discarded 0.25 s after it
        /// started, and a completed frame 0.35 s after it completed.
        /// </summary>
        public const float PendingSeconds = .25f;
        public const float StaleSeconds = .35f;

        private sealed class Pending
        {
            public MineFlayerTrailWire.Header Header;
            public MineFlayerTrailSampler.Snapshot Mesh;
            /// <summary>
            /// One flag per chunk, indexed by the header's Chunk. Received counts distinct chunks,
            /// so a duplicate can never complete a snapshot early.
            /// </summary>
            public bool[] Seen;
            public int Received;
            /// <summary>
            /// Charge reserved when the snapshot started; on completion it moves to Entry.Bytes
            /// instead of being released.
            /// </summary>
            public int Bytes;
            public float Started;
        }
        private sealed class Entry
        {
            public ushort Owner, Template;
            /// <summary>
            /// Newest sequence accepted for this id; zero until the first datagram.
            /// </summary>
            public uint Latest;
            /// <summary>
            /// Set by an ended sequence or by Retire; Receive refuses every later datagram for a
            /// closed entry.
            /// </summary>
            public bool Closed;
            public Pending Pending;
            public MineFlayerTrailWire.Frame Frame;
            public int Bytes;
            public float Received;
        }

        private readonly Dictionary<uint, Entry> entries = new Dictionary<uint, Entry>();
        private int bytes, pendingCount;
        /// <summary>
        /// nextExpiry is the earliest time any pending snapshot or frame can age out, so Expire
        /// skips the scan until then.
        /// </summary>
        private float clock, nextExpiry = float.PositiveInfinity;
        public int Count { get { return entries.Count; } }
        public bool Contains(uint id) { return entries.ContainsKey(id); }
        public int PendingCount { get { return pendingCount; } }
        public int RetainedBytes { get { return bytes; } }
        /// <summary>
        /// Rejects NaN or infinite times and times before the last accepted one. An equal time
        /// passes, which lets Receive call Expire with the same now.
        /// </summary>
        private bool Advance(float now)
        {
            // Start at zero, but later datagrams must not travel backward.
            if (!MineFlayerTrailWire.Finite(now) || now < clock) return false;
            clock = now; return true;
        }
        public void Expire(float now)
        {
            // Fixed start times only.  Duplicate packets cannot invent time:
            // pending age is measured from the first valid same-sequence
            // snapshot, and frame freshness from its first completion.
            if (!Advance(now) || now < nextExpiry) return;
            // Reset here and lowered again by ScheduleExpiry for every pending snapshot or frame
            // that survives the scan.
            nextExpiry = float.PositiveInfinity;
            foreach (Entry entry in entries.Values)
            {
                if (entry.Pending != null && now - entry.Pending.Started >= PendingSeconds)
                    DropPending(entry);
                if (entry.Frame != null && now - entry.Received >= StaleSeconds)
                    DropFrame(entry);
                if (entry.Pending != null)
                    ScheduleExpiry(entry.Pending.Started + PendingSeconds);
                if (entry.Frame != null)
                    ScheduleExpiry(entry.Received + StaleSeconds);
            }
        }
        private void ScheduleExpiry(float at) { if (at < nextExpiry) nextExpiry = at; }
        public bool TryGet(uint id, out MineFlayerTrailWire.Frame frame, out float received)
        {
            // Unknown ids, and entries whose frame was dropped or never completed, report false
            // with received 0.
            Entry entry; bool hit = entries.TryGetValue(id, out entry);
            frame = hit ? entry.Frame : null;
            received = hit ? entry.Received : 0;
            return frame != null;
        }

        // Every datagram uses the receiver's monotonic clock.  The upstream
        // capture time is sequencing/delta input only and cannot age a pending
        // snapshot into visibility.
        public bool Receive(byte[] data, byte revision, float now, out MineFlayerTrailWire.Frame complete)
        {
            complete = null;
            MineFlayerTrailWire.Header h;
            if (!MineFlayerTrailWire.TryHeader(data, revision, out h) || !Advance(now)) return false;
            Expire(now);
            Entry entry;
            if (!entries.TryGetValue(h.ProjectileId, out entry))
            {
                if (entries.Count >= MaxTracked) return false;
                entry = new Entry { Owner = h.Owner, Template = h.Template };
                entries.Add(h.ProjectileId, entry);
            }
            if (entry.Closed || entry.Owner != h.Owner || entry.Template != h.Template) return false;

            // The signed difference below handles wraparound: with Latest 0xFFFFFFFF and Sequence
            // 1 the difference is 2, so the packet counts as newer, while an older sequence gives
            // a negative value.
            if (h.Sequence != entry.Latest)
            {
                // A zero latest sequence means nothing has been received yet.
                if (entry.Latest != 0 && (int)(h.Sequence - entry.Latest) <= 0) return false;
                // A newer sequence abandons any partly received older one. Latest advances before
                // the budget check, so if the reservation below fails, the remaining chunks of
                // this sequence find no pending snapshot and are refused.
                DropPending(entry);
                entry.Latest = h.Sequence;
                if (h.Ended)
                {
                    // An ended header closes the id and returns a frame that has no mesh and is
                    // flagged Ended.
                    DropFrame(entry); entry.Closed = true;
                    complete = new MineFlayerTrailWire.Frame { ProjectileId = h.ProjectileId, Sequence = h.Sequence, Owner = h.Owner, Template = h.Template, Ended = true };
                    return true;
                }
                // Reserve the complete decode target plus seen flags before
                // allocating any progressive receive state.
                int target = h.Count * 36 + h.Chunks + MaxPending;
                // Comparing against MaxBytes minus bytes checks the remaining budget without
                // adding to bytes first.
                if (pendingCount >= MaxPending || target > MaxBytes - bytes) return false;
                entry.Pending = new Pending { Header = h, Mesh = MineFlayerTrailWire.Allocate(h), Seen = new bool[h.Chunks], Bytes = target, Started = now };
                bytes += target;
                pendingCount++;
                ScheduleExpiry(now + PendingSeconds);
            }
            Pending pending = entry.Pending;
            if (pending == null) return false;
            // Any header disagreement within one sequence discards the whole snapshot.
            if (!MineFlayerTrailWire.Same(pending.Header, h)) { DropPending(entry); return false; }
            if (pending.Seen[h.Chunk])
            {
                // A repeated chunk is only compared with what was already decoded; differing
                // content discards the snapshot.
                if (!MineFlayerTrailWire.MatchesSlice(data, h, pending.Mesh)) DropPending(entry);
                return false;
            }
            // Decode into the off-visible mesh, leaving the prior frame
            // untouched.
            MineFlayerTrailWire.DecodeSlice(data, h, pending.Mesh);
            pending.Seen[h.Chunk] = true;
            pending.Received++;
            if (pending.Received != h.Chunks) return false;
            // The old frame's charge is released and the pending charge carries over, so bytes
            // changes only by the difference between the two.
            DropFrame(entry);
            complete = new MineFlayerTrailWire.Frame { ProjectileId = h.ProjectileId, Sequence = h.Sequence, Owner = h.Owner, Template = h.Template, Mesh = pending.Mesh };
            entry.Frame = complete; entry.Bytes = pending.Bytes; entry.Received = now;
            ScheduleExpiry(now + StaleSeconds);
            entry.Pending = null; pendingCount--;
            return true;
        }
        public bool Retire(uint id)
        {
            // Id zero is refused. An unknown id gets a fresh closed entry, so datagrams arriving
            // later for it are rejected; this fails when the table is full.
            if (id == 0) return false; Entry entry;
            if (!entries.TryGetValue(id, out entry))
            {
                if (entries.Count >= MaxTracked) return false;
                entry = new Entry(); entries.Add(id, entry);
            }
            DropPending(entry); DropFrame(entry); entry.Closed = true; return true;
        }
        private void DropPending(Entry entry)
        {
            if (entry.Pending == null) return;
            bytes -= entry.Pending.Bytes; pendingCount--; entry.Pending = null;
        }
        /// <summary>
        /// Also safe to call with no frame, because Bytes is zero then.
        /// </summary>
        private void DropFrame(Entry entry) { bytes -= entry.Bytes; entry.Bytes = 0; entry.Frame = null; }
        public void Clear()
        {
            // The clock is reset to zero too, so earlier times are accepted again.
            entries.Clear(); bytes = 0; pendingCount = 0; clock = 0;
            nextExpiry = float.PositiveInfinity;
        }
    }
}
