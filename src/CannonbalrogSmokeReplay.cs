using System.Collections.Generic;
using System.Security.Cryptography;

namespace EtgMultiplayer {
// Per-enemy receive state for Cannonbalrog smoke frames (client, EtgMultiplayerPlugin.CannonbalrogSmoke.cs). The chunks of one
// sequence (CannonbalrogSmokeWire) are put together, checked against the SHA-256 digest every
// chunk carries, and decoded with CannonbalrogSmokeCodec. A newer sequence abandons a partial
// older one; a completed frame stays readable until it is StaleSeconds old or replaced.
public sealed class CannonbalrogSmokeReplay {
    // As many owners as the sender serves and the client keeps streams for.
    public const int MaxOwners = 32;
    // Bytes of partial payloads held at once, the sender's retained-byte cap.
    public const int MaxBytes = 8 * 1024 * 1024;
    // Tuning: a full frame is 358 chunks, sent 32 datagrams a pump, and frames follow every 0.2 s.
    public const float PendingSeconds = 1f;
    public const float StaleSeconds = 1f;
    sealed class Pending {
        public CannonbalrogSmokeWire.Header Header;
        public byte[] Bytes, Digest;
        public bool[] Seen;
        public int Received;
        public float Started;
    }
    sealed class Entry {
        public uint Latest;
        public bool Closed;
        public Pending Pending;
        public CannonbalrogSmokeCodec.Frame Frame;
        public float Received;
    }
    readonly Dictionary<ushort, Entry> entries = new Dictionary<ushort, Entry>();
    readonly CannonbalrogSmokeCodec codec = new CannonbalrogSmokeCodec();
    int bytes;
    float clock;

    // Time must not run backwards; an earlier or non-finite now is refused.
    bool Advance(float now) {
        if (!CannonbalrogSmokeWire.Finite(now) || now < clock) return false;
        clock = now;
        return true;
    }

    /// <summary>
    /// True when this chunk completes a frame, which is returned in complete. An ended frame
    /// closes the enemy's entry; later chunks for it are refused until Clear.
    /// </summary>
    public bool Receive(byte[] data, byte revision, float now, out CannonbalrogSmokeCodec.Frame complete) {
        complete = null;
        CannonbalrogSmokeWire.Header h;
        if (!CannonbalrogSmokeWire.TryHeader(data, revision, out h) || !Advance(now)) return false;
        Expire(now);
        Entry entry;
        if (!entries.TryGetValue(h.EnemyId, out entry)) {
            if (entries.Count >= MaxOwners) return false;
            entry = new Entry();
            entries.Add(h.EnemyId, entry);
        }
        if (entry.Closed) return false;
        if (h.Sequence != entry.Latest) {
            // Wrap-safe: a sequence not newer than the latest one is dropped. Latest 0 accepts any.
            if (entry.Latest != 0 && (int)(h.Sequence - entry.Latest) <= 0) return false;
            DropPending(entry);
            entry.Latest = h.Sequence;
            if (h.Length > MaxBytes - bytes) return false;
            byte[] digest = new byte[32];
            System.Buffer.BlockCopy(data, 24, digest, 0, 32);
            entry.Pending = new Pending { Header = h, Bytes = new byte[h.Length], Digest = digest,
                Seen = new bool[h.Chunks], Started = now };
            bytes += h.Length;
        }
        Pending pending = entry.Pending;
        if (pending == null) return false;
        // Any header or digest disagreement within one sequence discards the whole frame.
        if (!CannonbalrogSmokeWire.Same(pending.Header, h) ||
            !CannonbalrogSmokeWire.DigestEquals(pending.Digest, data, 24)) { DropPending(entry); return false; }
        if (pending.Seen[h.Chunk]) return false;
        System.Buffer.BlockCopy(data, CannonbalrogSmokeWire.HeaderSize, pending.Bytes,
            h.Chunk * CannonbalrogSmokeWire.ChunkBytes, data.Length - CannonbalrogSmokeWire.HeaderSize);
        pending.Seen[h.Chunk] = true;
        if (++pending.Received != h.Chunks) return false;
        DropPending(entry);
        byte[] digestNow;
        using (SHA256 sha = SHA256.Create()) digestNow = sha.ComputeHash(pending.Bytes);
        CannonbalrogSmokeCodec.Frame frame;
        if (!CannonbalrogSmokeWire.DigestEquals(digestNow, pending.Digest, 0) ||
            !codec.TryDecode(pending.Bytes, out frame) || frame.EnemyId != h.EnemyId ||
            frame.Sequence != h.Sequence || frame.Ended != h.Ended) return false;
        // An ended frame carries no systems and stores nothing to draw.
        entry.Closed = frame.Ended;
        entry.Frame = frame.Ended ? null : frame;
        entry.Received = now;
        complete = frame;
        return true;
    }

    /// <summary>
    /// Unknown ids, closed ids and entries without a fresh completed frame return false.
    /// </summary>
    public bool TryGet(ushort enemy, out CannonbalrogSmokeCodec.Frame frame, out float received) {
        Entry entry; bool found = entries.TryGetValue(enemy, out entry);
        frame = found ? entry.Frame : null; received = found ? entry.Received : 0f;
        return frame != null;
    }

    public void Expire(float now) {
        if (!Advance(now)) return;
        foreach (Entry entry in entries.Values) {
            if (entry.Pending != null && now - entry.Pending.Started >= PendingSeconds) DropPending(entry);
            if (entry.Frame != null && now - entry.Received >= StaleSeconds) entry.Frame = null;
        }
    }

    // Closes the enemy's entry: any partial and completed frame is dropped and later chunks are
    // refused. An unseen id gets a closed entry while the table has room.
    public bool Retire(ushort enemy) {
        Entry entry;
        if (!entries.TryGetValue(enemy, out entry)) {
            if (entries.Count >= MaxOwners) return false;
            entry = new Entry();
            entries.Add(enemy, entry);
        }
        DropPending(entry);
        entry.Frame = null;
        entry.Closed = true;
        return true;
    }

    void DropPending(Entry entry) {
        if (entry.Pending == null) return;
        bytes -= entry.Pending.Bytes.Length;
        entry.Pending = null;
    }

    // The clock returns to 0, so the next call accepts any finite time of zero or more.
    public void Clear() {
        entries.Clear();
        bytes = 0;
        clock = 0f;
    }
}
}
