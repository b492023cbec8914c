/*
 * Keeps at most one live death frame per demon wall enemy, ordered by sequence and aged out by a
 * clock that only moves forward. Receive validates and stores frames, TryGet returns the live one
 * and Expire drops old ones. Retire, or an ended frame, closes an entry for good.
 */
using System.Collections.Generic;

namespace EtgMultiplayer {
// Per-enemy replay state for demon wall death frames. Frames older than StaleSeconds
// are dropped so an entry whose end frame was lost does not replay forever.
public sealed class DemonWallDeathReplay {
    public const int MaxOwners = 32;
    public const float StaleSeconds = 0.35f;
    sealed class Entry { public uint Sequence; public bool Closed; public float Received; public DemonWallDeathWire.Frame Frame; }
    readonly Dictionary<ushort, Entry> entries = new Dictionary<ushort, Entry>();
    float clock;

    public int Count { get { return entries.Count; } }

    public bool Receive(byte[] data, byte revision, float now, out DemonWallDeathWire.Frame frame) {
        frame = null;
        // A now earlier than the last seen time is refused, so the clock never runs backwards.
        if (!DemonWallDeathWire.Validate(data, revision) || !Advance(now)) return false;
        Expire(now);
        ushort enemy = DemonWallDeathWire.EnemyOf(data);
        uint sequence = DemonWallDeathWire.SequenceOf(data);
        Entry entry;
        if (entries.TryGetValue(enemy, out entry)) {
            // Closed entries refuse every frame, and the signed difference lets sequences wrap.
            if (entry.Closed || (entry.Sequence != 0 && (int)(sequence - entry.Sequence) <= 0)) return false;
        } else {
            if (entries.Count >= MaxOwners) return false;
            entry = new Entry(); entries.Add(enemy, entry);
        }
        frame = DemonWallDeathWire.ReadValidated(data);
        // An ended frame is still handed to the caller but is not stored, and it closes the entry.
        entry.Sequence = sequence; entry.Received = now; entry.Closed = frame.Ended; entry.Frame = frame.Ended ? null : frame;
        return true;
    }

    public bool TryGet(ushort enemy, out DemonWallDeathWire.Frame frame, out float received) {
        Entry entry; bool found = entries.TryGetValue(enemy, out entry);
        frame = found ? entry.Frame : null; received = found ? entry.Received : 0f;
        // received is filled whenever the enemy is known, but the result is true only while a
        // frame is stored.
        return frame != null;
    }

    public void Expire(float now) {
        if (!Advance(now)) return;
        foreach (Entry entry in entries.Values)
            if (entry.Frame != null && now - entry.Received >= StaleSeconds) entry.Frame = null;
    }

    // Closes the enemy's entry so it stops replaying and ignores further frames.
    public bool Retire(ushort enemy) {
        Entry entry;
        if (!entries.TryGetValue(enemy, out entry)) {
            // Closed entries stay until Clear and keep counting toward MaxOwners.
            if (entries.Count >= MaxOwners) return false;
            entry = new Entry(); entries.Add(enemy, entry);
        }
        entry.Closed = true; entry.Frame = null;
        return true;
    }

    public void Clear() { entries.Clear(); clock = 0f; }

    bool Advance(float now) {
        if (!DemonWallDeathWire.Finite(now) || now < clock) return false;
        clock = now; return true;
    }
}
}
