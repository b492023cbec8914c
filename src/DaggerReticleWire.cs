/*
 * Encodes, decodes and checks packets carrying one enemy's dagger reticle lines, and keeps the
 * newest frame per enemy. Encode lays out a 16-byte header and one 52-byte record per line.
 * TryRead reverses that layout and returns only frames that pass ValidFrame, while ValidRange
 * applies the same rules straight to raw bytes. Replay keeps one entry per enemy with its receipt
 * time, and Fresh judges whether that time is still recent.
 */
namespace EtgMultiplayer {
public static class DaggerReticleWire {
    public const byte Message = 177, Rat = 1, Knife = 2;
    /// <summary>
    /// A packet with n lines is exactly HeaderSize + n * RecordSize bytes, so 20 lines give 1056.
    /// </summary>
    public const int HeaderSize = 16, RecordSize = 52, MaxLines = 20, MaxOwners = 128;
    public const float SampleInterval = .05f, StaleAfter = .35f, EndReplayFor = .75f;
    /// <summary>
    /// Defaults give unit scale, width 5 and opaque white.
    /// </summary>
    public sealed class Line { public uint Id, Collection; public ushort Sprite; public byte Kind, Flags; public float X, Y, Z, Angle, ScaleX = 1, ScaleY = 1, Height, Length, Width = 5; public byte R = 255, G = 255, B = 255, A = 255; }
    public sealed class Frame { public ushort Enemy; public uint Sequence; public Line[] Lines = new Line[0]; }
    /// <summary>
    /// Rejects NaN, infinities and magnitudes above limit; with float.MaxValue as the limit it
    /// rejects only the first two.
    /// </summary>
    static bool Finite(float value, float limit) { return !float.IsNaN(value) && !float.IsInfinity(value) && System.Math.Abs(value) <= limit; }
    static bool ValidLine(uint collection, byte kind, byte flags, float x, float y, float z, float angle, float scaleX, float scaleY, float height, float length, float width) {
        // Flags may use only the low three bits, so 5 passes and 8 fails. Length must be 0..2048
        // and Width above 0. Sprite and the colour bytes are not checked.
        return collection != 0 && (kind == Rat || kind == Knife) && (flags & ~7) == 0 &&
            Finite(x, 10000f) && Finite(y, 10000f) && Finite(z, 10000f) && Finite(angle, 360f) &&
            Finite(scaleX, 16f) && Finite(scaleY, 16f) && Finite(height, 128f) && Finite(length, 2048f) && length >= 0 &&
            Finite(width, 16f) && width > 0;
    }
    public static bool ValidFrame(Frame frame) {
        if (frame == null || frame.Sequence == 0 || frame.Lines == null || frame.Lines.Length > MaxLines) return false;
        var ids = new System.Collections.Generic.HashSet<uint>();
        foreach (Line line in frame.Lines) {
            // HashSet.Add returns false for a repeated Id, so two lines sharing an Id void the
            // whole frame.
            if (line == null || line.Id == 0 || !ids.Add(line.Id) || !ValidLine(line.Collection, line.Kind, line.Flags, line.X, line.Y, line.Z,
                line.Angle, line.ScaleX, line.ScaleY, line.Height, line.Length, line.Width)) return false;
        }
        return true;
    }
    public static byte[] Encode(Frame frame, byte revision) {
        if (!ValidFrame(frame)) return null;
        var data = new byte[HeaderSize + frame.Lines.Length * RecordSize];
        // Header: 0-3 magic word, 4 type, 6 line count, 7 revision, 8-11 sequence, 12-13 enemy.
        // Bytes 5, 14 and 15 stay zero, as ValidHeader requires. BitConverter uses the host byte
        // order.
        System.Array.Copy(System.BitConverter.GetBytes(1296520261u), data, 4);
        data[4] = Message; data[6] = (byte)frame.Lines.Length; data[7] = revision;
        System.Array.Copy(System.BitConverter.GetBytes(frame.Sequence), 0, data, 8, 4);
        System.Array.Copy(System.BitConverter.GetBytes(frame.Enemy), 0, data, 12, 2);
        for (int i = 0; i < frame.Lines.Length; i++) {
            // Record: +0 Id, +4 Collection, +8 Sprite, +10 Kind, +11 Flags, +12..+47 nine floats
            // in the order listed below, +48 RGBA.
            Line line = frame.Lines[i]; int at = HeaderSize + i * RecordSize;
            System.Array.Copy(System.BitConverter.GetBytes(line.Id), 0, data, at, 4);
            System.Array.Copy(System.BitConverter.GetBytes(line.Collection), 0, data, at + 4, 4);
            System.Array.Copy(System.BitConverter.GetBytes(line.Sprite), 0, data, at + 8, 2);
            data[at + 10] = line.Kind; data[at + 11] = line.Flags;
            float[] values = { line.X, line.Y, line.Z, line.Angle, line.ScaleX, line.ScaleY, line.Height, line.Length, line.Width };
            for (int field = 0; field < values.Length; field++) System.Array.Copy(System.BitConverter.GetBytes(values[field]), 0, data, at + 12 + field * 4, 4);
            data[at + 48] = line.R; data[at + 49] = line.G; data[at + 50] = line.B; data[at + 51] = line.A;
        }
        return data;
    }
    public static bool TryRead(byte[] data, byte revision, out Frame frame) {
        frame = null;
        if (data == null || !ValidHeader(data, 0, data.Length, revision)) return false;
        Frame value = new Frame { Enemy = System.BitConverter.ToUInt16(data, 12), Sequence = System.BitConverter.ToUInt32(data, 8), Lines = new Line[data[6]] };
        for (int i = 0; i < value.Lines.Length; i++) {
            int at = HeaderSize + i * RecordSize;
            value.Lines[i] = new Line {
                Id = System.BitConverter.ToUInt32(data, at), Collection = System.BitConverter.ToUInt32(data, at + 4),
                Sprite = System.BitConverter.ToUInt16(data, at + 8), Kind = data[at + 10], Flags = data[at + 11],
                X = System.BitConverter.ToSingle(data, at + 12), Y = System.BitConverter.ToSingle(data, at + 16), Z = System.BitConverter.ToSingle(data, at + 20),
                Angle = System.BitConverter.ToSingle(data, at + 24), ScaleX = System.BitConverter.ToSingle(data, at + 28), ScaleY = System.BitConverter.ToSingle(data, at + 32),
                Height = System.BitConverter.ToSingle(data, at + 36), Length = System.BitConverter.ToSingle(data, at + 40), Width = System.BitConverter.ToSingle(data, at + 44),
                R = data[at + 48], G = data[at + 49], B = data[at + 50], A = data[at + 51]
            };
        }
        // Sequence, ids and line ranges are checked on the decoded frame; frame stays null on
        // failure.
        if (!ValidFrame(value)) return false;
        frame = value;
        return true;
    }
    static bool ValidHeader(byte[] data, int offset, int length, byte revision) {
        // A count of 2 needs exactly 120 bytes, and a buffer with trailing bytes is refused.
        return length >= HeaderSize && System.BitConverter.ToUInt32(data, offset) == 1296520261u &&
            data[offset + 4] == Message && data[offset + 5] == 0 && data[offset + 6] <= MaxLines && data[offset + 7] == revision &&
            data[offset + 14] == 0 && data[offset + 15] == 0 && length == HeaderSize + data[offset + 6] * RecordSize;
    }
    public static bool Valid(byte[] data, byte revision) { return data != null && ValidRange(data, 0, data.Length, revision); }
    /// <summary>
    /// Applies the same rules as TryRead followed by ValidFrame, read in place from a slice of a
    /// larger buffer. The caller must keep offset+length within data.
    /// </summary>
    internal static bool ValidRange(byte[] data, int offset, int length, byte revision) {
        if (!ValidHeader(data, offset, length, revision) || System.BitConverter.ToUInt32(data, offset + 8) == 0) return false;
        int start = offset + HeaderSize;
        for (int at = start; at < offset + length; at += RecordSize) {
            uint id = System.BitConverter.ToUInt32(data, at);
            if (id == 0 || !ValidLine(System.BitConverter.ToUInt32(data, at + 4), data[at + 10], data[at + 11], System.BitConverter.ToSingle(data, at + 12),
                System.BitConverter.ToSingle(data, at + 16), System.BitConverter.ToSingle(data, at + 20), System.BitConverter.ToSingle(data, at + 24),
                System.BitConverter.ToSingle(data, at + 28), System.BitConverter.ToSingle(data, at + 32), System.BitConverter.ToSingle(data, at + 36),
                System.BitConverter.ToSingle(data, at + 40), System.BitConverter.ToSingle(data, at + 44))) return false;
            // In-place counterpart of ValidFrame's HashSet: each Id is compared with every earlier
            // record.
            for (int other = start; other < at; other += RecordSize) if (System.BitConverter.ToUInt32(data, other) == id) return false;
        }
        return true;
    }
    /// <summary>
    /// Entries returns the dictionary itself, so it must not be enumerated while Accept, Remove or
    /// Clear run.
    /// </summary>
    public sealed class Replay {
        public sealed class Entry { public Frame Frame; public float At; }
        readonly System.Collections.Generic.Dictionary<ushort, Entry> frames = new System.Collections.Generic.Dictionary<ushort, Entry>();
        public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<ushort, Entry>> Entries { get { return frames; } }
        public bool Accept(Frame frame, float now, bool tombstoned) {
            if (!ValidFrame(frame) || tombstoned || !Finite(now, float.MaxValue)) return false;
            // The signed difference handles wraparound: a stored 4294967295 and an incoming 1
            // differ by 2, so the frame is accepted, while an equal or older sequence is dropped.
            // A new enemy is refused once MaxOwners are held.
            Entry previous; if (frames.TryGetValue(frame.Enemy, out previous)) { if ((int)(frame.Sequence - previous.Frame.Sequence) <= 0) return false; }
            else if (frames.Count >= MaxOwners) return false;
            frames[frame.Enemy] = new Entry { Frame = frame, At = now }; return true;
        }
        /// <summary>
        /// Forgets the last sequence, so the enemy's next valid frame is accepted whatever its
        /// number.
        /// </summary>
        public void Remove(ushort enemy) { frames.Remove(enemy); }
        public void Clear() { frames.Clear(); }
    }
    /// <summary>
    /// Fresh when 0 &lt;= now - at &lt;= 0.35. A frame accepted at 10.0 is fresh at 10.3 and stale
    /// at 10.4, and it also counts as stale when now is earlier than at.
    /// </summary>
    public static bool Fresh(float at, float now) { return Finite(at, float.MaxValue) && Finite(now, float.MaxValue) && now >= at && now - at <= StaleAfter; }
}
}
