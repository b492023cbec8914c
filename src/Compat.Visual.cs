/*
 * Keeps track of persistent visuals that are attached to player slots and moves them between peers
 * as compact byte packets. The asset registry maps stable text keys to asset objects in both
 * directions. The wire class encodes and validates attach, detach and snapshot packets with a
 * fixed little-endian layout. The controller holds the active records keyed by slot and instance
 * id and refuses packets whose per-slot sequence is stale. It resolves each record's key through a
 * resolver and calls the visual host while a replay depth is raised, so that local attach and
 * detach are refused during those callbacks.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace EtgMultiplayer
{
    /// <summary>
    /// Two dictionaries are kept as mirrors of each other, so each key maps to exactly one asset
    /// and each asset maps back to exactly one key.
    /// </summary>
    public sealed class CompatPersistentVisualAssetRegistry : ICompatVisualAssetResolver
    {
        /// <summary>
        /// These bounds are counted in characters by IsValidStableKey and in bytes by
        /// IsValidStableKeyBytes. They agree because a valid key holds only single-byte ASCII
        /// characters.
        /// </summary>
        internal const int MinKeyBytes = 3;
        internal const int MaxKeyBytes = 128;

        private readonly Dictionary<string, object> byKey = new Dictionary<string, object>(StringComparer.Ordinal);
        /// <summary>
        /// Assets are compared by reference, so two distinct objects stay separate entries even if
        /// their Equals override says they are equal.
        /// </summary>
        private readonly Dictionary<object, string> byAsset = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Returns true for a new pair and also for re-registering the exact same pair. It returns
        /// false for a null asset, a malformed key, a key already bound to another object, or an
        /// asset already bound to another key.
        /// </summary>
        public bool Register(string key, object asset)
        {
            if (asset == null || !CompatPersistentVisualAssetRegistry.IsValidStableKey(key))
                return false;

            object existing;
            if (byKey.TryGetValue(key, out existing))
                return object.ReferenceEquals(existing, asset);

            string existingKey;
            if (byAsset.TryGetValue(asset, out existingKey))
                return string.Equals(existingKey, key, StringComparison.Ordinal);

            // Both adds happen only after both lookups miss, which keeps the two maps in step.
            byKey.Add(key, asset);
            byAsset.Add(asset, key);
            return true;
        }

        public bool TryResolve(string key, out object asset)
        {
            asset = null;
            // A malformed key fails here before any lookup, so it can never match an entry.
            if (!CompatPersistentVisualAssetRegistry.IsValidStableKey(key))
                return false;
            return byKey.TryGetValue(key, out asset);
        }

        public bool TryGetKey(object asset, out string key)
        {
            key = null;
            return asset != null && byAsset.TryGetValue(asset, out key);
        }

        public void Clear()
        {
            byKey.Clear();
            byAsset.Clear();
        }

        /// <summary>
        /// A key is 3 to 128 characters from letters, digits, '.', '-' and '_', with exactly one
        /// ':' that is neither first nor last and no two dots in a row. For example "ab:c.d" is
        /// valid, while ":ab", "ab:", "a:b:c" and "a..b:c" are not.
        /// </summary>
        public static bool IsValidStableKey(string key)
        {
            if (key == null || key.Length < MinKeyBytes || key.Length > MaxKeyBytes)
                return false;

            // Holds the index of the colon, or -1 until one is seen.
            int separators = -1;
            char previous = '\0';
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                if (c == ':')
                {
                    if (separators >= 0)
                        return false;
                    separators = i;
                }
                else if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '_')
                {
                    // previous is updated after every accepted character, including ':', so ".:."
                    // passes and only adjacent dots fail.
                    if (c == '.' && previous == '.')
                        return false;
                }
                else
                    return false;
                previous = c;
            }
            // With "ab:cd" separators is 2, which is above 0 and below 4, so the key passes. A key
            // with no colon leaves -1 and fails.
            return separators > 0 && separators < key.Length - 1;
        }

        /// <summary>
        /// Applies the same rules to raw packet bytes, so a key from the wire is checked before any
        /// string is built from it.
        /// </summary>
        internal static bool IsValidStableKeyBytes(byte[] data, int offset, int length)
        {
            // Writing the bound as offset > data.Length - length avoids the int overflow that
            // offset + length could hit.
            if (data == null || length < MinKeyBytes || length > MaxKeyBytes || offset < 0 || offset > data.Length - length)
                return false;

            int separators = -1;
            byte previous = 0;
            for (int i = 0; i < length; i++)
            {
                byte c = data[offset + i];
                if (c == (byte)':')
                {
                    if (separators >= 0)
                        return false;
                    separators = i;
                }
                else if ((c >= (byte)'a' && c <= (byte)'z') || (c >= (byte)'A' && c <= (byte)'Z') || (c >= (byte)'0' && c <= (byte)'9') || c == (byte)'.' || c == (byte)'-' || c == (byte)'_')
                {
                    if (c == (byte)'.' && previous == (byte)'.')
                        return false;
                }
                else
                    return false;
                previous = c;
            }
            return separators > 0 && separators < length - 1;
        }
    }

    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        internal static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
        public bool Equals(object x, object y) { return object.ReferenceEquals(x, y); }
        /// <summary>
        /// RuntimeHelpers.GetHashCode gives the identity hash and ignores any GetHashCode override,
        /// which matches the reference-based Equals.
        /// </summary>
        public int GetHashCode(object obj) { return obj == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
    }

    /// <summary>
    /// Header bytes: 0-3 magic, 4 message id, 5 slot, 6 revision, 7 kind, 8-11 sequence. Integers
    /// are little-endian, and floats use BitConverter's platform byte order for both writing and
    /// reading.
    /// </summary>
    internal static class CompatPersistentVisualWire
    {
        internal const byte Message = 62;
        internal const uint PacketMagic = 0x4D475445u; // "ETGM" little-endian
        internal const byte KindAttach = 1;
        internal const byte KindDetach = 2;
        internal const byte KindSnapshot = 3;
        internal const byte FlagVisible = 1;
        internal const byte FlagFlipX = 2;
        internal const byte FlagFlipY = 4;
        internal const byte FlagAttachToBody = 8;
        /// <summary>
        /// Any flag bit outside this mask makes a record or entry invalid.
        /// </summary>
        internal const byte KnownFlagsMask = FlagVisible | FlagFlipX | FlagFlipY | FlagAttachToBody;
        internal const byte MaxSlot = 3;
        internal const int MaxEntriesPerSlot = 16;
        internal const int MaxSnapshotEntries = 32;
        internal const int HeaderSize = 12;
        /// <summary>
        /// A detach packet is the 12-byte header plus a 4-byte instance id.
        /// </summary>
        internal const int DetachPacketSize = 16;
        /// <summary>
        /// A snapshot adds a count byte at 12, and bytes 13-15 must be zero.
        /// </summary>
        internal const int SnapshotHeaderSize = 16;
        /// <summary>
        /// Entry layout: slot, flags, key length, a zero reserved byte, instance id at 4, six
        /// floats at 8-31 (offset xyz, then scale xyz), RGBA at 32-35, sorting order as int16 at
        /// 36-37. The ASCII key follows.
        /// </summary>
        internal const int EntryFixedSize = 38;
        internal const float MaxOffsetAbs = 64f;
        internal const float MinScale = 0.01f;
        internal const float MaxScaleAbs = 32f;

        internal static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }

        internal static bool IsValidTransform(float ox, float oy, float oz, float sx, float sy, float sz)
        {
            if (!IsFinite(ox) || !IsFinite(oy) || !IsFinite(oz) || !IsFinite(sx) || !IsFinite(sy) || !IsFinite(sz)) return false;
            if (Math.Abs(ox) > MaxOffsetAbs || Math.Abs(oy) > MaxOffsetAbs || Math.Abs(oz) > MaxOffsetAbs) return false;
            // Every scale axis must lie between 0.01 and 32, so zero and negative scales are
            // rejected.
            if (sx < MinScale || sy < MinScale || sz < MinScale) return false;
            if (sx > MaxScaleAbs || sy > MaxScaleAbs || sz > MaxScaleAbs) return false;
            return true;
        }

        internal static bool IsValidRecord(ref CompatPersistentVisualRecord record)
        {
            if (record.Slot > MaxSlot) return false;
            // Instance id 0 is never accepted, so 0 never names a visual.
            if (record.InstanceId == 0u) return false;
            if ((record.Flags & ~KnownFlagsMask) != 0) return false;
            if (!CompatPersistentVisualAssetRegistry.IsValidStableKey(record.AssetKey)) return false;
            return IsValidTransform(record.OffsetX, record.OffsetY, record.OffsetZ, record.ScaleX, record.ScaleY, record.ScaleZ);
        }

        internal static byte[] EncodeAttach(ref CompatPersistentVisualRecord record, uint sequence, byte revision)
        {
            if (!IsValidRecord(ref record)) return null;
            int keyLength = record.AssetKey.Length;
            // A key "ab:cd" of 5 characters gives a packet of 12 + 38 + 5 = 55 bytes.
            byte[] packet = new byte[HeaderSize + EntryFixedSize + keyLength];
            WriteHeader(packet, record.Slot, revision, KindAttach, sequence);
            WriteEntry(packet, HeaderSize, ref record);
            return packet;
        }

        internal static byte[] EncodeDetach(byte slot, uint instanceId, uint sequence, byte revision)
        {
            if (slot > MaxSlot || instanceId == 0u) return null;
            byte[] packet = new byte[DetachPacketSize];
            WriteHeader(packet, slot, revision, KindDetach, sequence);
            WriteUInt32(packet, HeaderSize, instanceId);
            return packet;
        }

        internal static byte[] EncodeSnapshot(IList<CompatPersistentVisualRecord> records, uint sequence, byte revision)
        {
            // A null list encodes as an empty snapshot of 16 bytes with count 0.
            int expectedCount = records == null ? 0 : records.Count;
            // The 32-entry limit keeps the count within the single count byte.
            if (expectedCount > MaxSnapshotEntries) return null;
            int byteCount = SnapshotHeaderSize;
            // The first pass validates every record and sums sizes, so one bad record yields null
            // rather than a partial packet.
            for (int i = 0; i < expectedCount; i++)
            {
                CompatPersistentVisualRecord record = records[i];
                if (!IsValidRecord(ref record)) return null;
                byteCount += EntryFixedSize + record.AssetKey.Length;
            }
            byte[] packet = new byte[byteCount];
            // The header slot of a snapshot is 0, and ValidRange requires exactly that.
            WriteHeader(packet, 0, revision, KindSnapshot, sequence);
            packet[HeaderSize] = (byte)expectedCount;
            packet[13] = 0; packet[14] = 0; packet[15] = 0;
            int offset = SnapshotHeaderSize;
            for (int i = 0; i < expectedCount; i++)
            {
                CompatPersistentVisualRecord record = records[i];
                // WriteEntry returns the bytes it wrote, which moves the offset to the next entry.
                offset += WriteEntry(packet, offset, ref record);
            }
            return packet;
        }

        internal static bool Valid(byte[] packet, byte revision)
        {
            int length = packet == null ? 0 : packet.Length;
            return ValidRange(packet, 0, length, revision);
        }

        /// <summary>
        /// start and packetLength mark a sub-range of the array. Every offset inside an entry is
        /// relative to start.
        /// </summary>
        internal static bool ValidRange(byte[] packet, int start, int packetLength, byte revision)
        {
            if (packet == null || packetLength < HeaderSize) return false;
            // The magic is read little-endian from the first four bytes. packetLength of at least
            // 12 guarantees those bytes exist.
            if (ReadUInt32(packet, start) != PacketMagic) return false;
            if (packet[start + 4] != Message) return false;
            byte slot = packet[start + 5];
            if (slot > MaxSlot) return false;
            if (packet[start + 6] != revision) return false;
            byte kind = packet[start + 7];
            if (kind == KindDetach)
            {
                if (packetLength != DetachPacketSize) return false;
                uint instanceId = ReadUInt32(packet, start + HeaderSize);
                return instanceId != 0u;
            }
            if (kind == KindAttach)
            {
                int next;
                if (!ValidateEntryBytesRange(packet, start, packetLength, HeaderSize, out next)) return false;
                // The single entry must end exactly at the packet's end. Trailing bytes are
                // rejected.
                if (next != packetLength) return false;
                byte previousSlot = packet[start + HeaderSize];
                // The slot inside the entry must match the header slot.
                return previousSlot == packet[start + 5];
            }
            if (kind == KindSnapshot)
            {
                if (packetLength < SnapshotHeaderSize || slot != 0) return false;
                if (packet[start + 13] != 0 || packet[start + 14] != 0 || packet[start + 15] != 0) return false;
                int count = packet[start + HeaderSize];
                if (count > MaxSnapshotEntries) return false;
                int offset = SnapshotHeaderSize;
                for (int i = 0; i < count; i++)
                {
                    int next;
                    if (!ValidateEntryBytesRange(packet, start, packetLength, offset, out next)) return false;
                    offset = next;
                }
                // Entries must chain to exactly packetLength. For example, two entries with 5-byte
                // keys require 16 + 43 + 43 = 102 bytes.
                return offset == packetLength;
            }
            return false;
        }

        /// <summary>
        /// Checks only kind, length and entry contents, not magic, message id or revision. The
        /// controller calls Valid before reaching this reader.
        /// </summary>
        internal static bool TryReadAttach(byte[] packet, out uint sequence, out CompatPersistentVisualRecord record)
        {
            sequence = 0u;
            record = default(CompatPersistentVisualRecord);
            if (packet == null || packet.Length < HeaderSize + EntryFixedSize || packet[7] != KindAttach)
                return false;
            sequence = ReadUInt32(packet, 8);
            int next;
            return ReadEntry(packet, HeaderSize, out record, out next) && next == packet.Length;
        }

        internal static bool TryReadDetach(byte[] packet, out byte slot, out uint sequence, out uint instanceId)
        {
            slot = 0; sequence = 0u; instanceId = 0u;
            if (packet == null || packet.Length != DetachPacketSize || packet[7] != KindDetach) return false;
            slot = packet[5];
            sequence = ReadUInt32(packet, 8);
            instanceId = ReadUInt32(packet, HeaderSize);
            return instanceId != 0u;
        }

        internal static bool TryReadSnapshot(byte[] packet, List<CompatPersistentVisualRecord> dst, out uint sequence)
        {
            sequence = 0u;
            if (dst == null || packet == null || packet.Length < SnapshotHeaderSize || packet[7] != KindSnapshot) return false;
            // dst is cleared first, so its previous contents never mix with the decoded entries.
            dst.Clear();
            sequence = ReadUInt32(packet, 8);
            int count = packet[HeaderSize];
            if (count > MaxSnapshotEntries) return false;
            int offset = SnapshotHeaderSize;
            for (int i = 0; i < count; i++)
            {
                CompatPersistentVisualRecord record; int next;
                // Clearing on failure means a bad entry leaves no partial list behind.
                if (!ReadEntry(packet, offset, out record, out next)) { dst.Clear(); return false; }
                dst.Add(record);
                offset = next;
            }
            return offset == packet.Length;
        }

        private static bool ValidateEntryBytes(byte[] packet, int offset, out int nextOffset)
        {
            return ValidateEntryBytesRange(packet, 0, packet.Length, offset, out nextOffset);
        }

        private static bool ValidateEntryBytesRange(byte[] packet, int start, int packetLength, int offset, out int nextOffset)
        {
            nextOffset = offset;
            // The 38 fixed bytes must fit before any of them, including the key length, is read.
            if (offset < 0 || offset > packetLength - EntryFixedSize) return false;
            byte slot = packet[start + offset];
            byte flags = packet[start + offset + 1];
            byte length = packet[start + offset + 2];
            byte reserved = packet[start + offset + 3];
            if (slot > MaxSlot || (flags & ~KnownFlagsMask) != 0 || reserved != 0) return false;
            if (length < CompatPersistentVisualAssetRegistry.MinKeyBytes || length > CompatPersistentVisualAssetRegistry.MaxKeyBytes) return false;
            // Only now is the key length known, so the total span is checked again here.
            if (offset + EntryFixedSize + length > packetLength) return false;
            uint id = ReadUInt32(packet, start + offset + 4);
            if (id == 0u) return false;
            float ox = BitConverter.ToSingle(packet, start + offset + 8);
            float oy = BitConverter.ToSingle(packet, start + offset + 12);
            float oz = BitConverter.ToSingle(packet, start + offset + 16);
            float sx = BitConverter.ToSingle(packet, start + offset + 20);
            float sy = BitConverter.ToSingle(packet, start + offset + 24);
            float sz = BitConverter.ToSingle(packet, start + offset + 28);
            if (!IsValidTransform(ox, oy, oz, sx, sy, sz)) return false;
            if (!CompatPersistentVisualAssetRegistry.IsValidStableKeyBytes(packet, start + offset + EntryFixedSize, length)) return false;
            // An entry at offset 16 with a 10-byte key gives a next offset of 16 + 38 + 10 = 64.
            nextOffset = offset + EntryFixedSize + length;
            return true;
        }

        private static int WriteEntry(byte[] packet, int offset, ref CompatPersistentVisualRecord record)
        {
            // A validated key has at most 128 ASCII characters, so its length fits in one byte and
            // each character fits in one byte.
            int keyLength = record.AssetKey.Length;
            packet[offset + 0] = record.Slot;
            packet[offset + 1] = record.Flags;
            packet[offset + 2] = (byte)keyLength;
            packet[offset + 3] = 0;
            WriteUInt32(packet, offset + 4, record.InstanceId);
            WriteSingle(packet, offset + 8, record.OffsetX);
            WriteSingle(packet, offset + 12, record.OffsetY);
            WriteSingle(packet, offset + 16, record.OffsetZ);
            WriteSingle(packet, offset + 20, record.ScaleX);
            WriteSingle(packet, offset + 24, record.ScaleY);
            WriteSingle(packet, offset + 28, record.ScaleZ);
            packet[offset + 32] = record.ColorR;
            packet[offset + 33] = record.ColorG;
            packet[offset + 34] = record.ColorB;
            packet[offset + 35] = record.ColorA;
            // The int16 is stored low byte first.
            packet[offset + 36] = (byte)(record.SortingOrder & 0xFF);
            packet[offset + 37] = (byte)((record.SortingOrder >> 8) & 0xFF);
            for (int i = 0; i < keyLength; i++) packet[offset + EntryFixedSize + i] = (byte)record.AssetKey[i];
            return EntryFixedSize + keyLength;
        }

        private static bool ReadEntry(byte[] packet, int offset, out CompatPersistentVisualRecord record, out int nextOffset)
        {
            record = default(CompatPersistentVisualRecord);
            nextOffset = offset;
            // Validation runs before any field is read and also sets nextOffset.
            if (!ValidateEntryBytes(packet, offset, out nextOffset)) return false;
            int keyLength = packet[offset + 2];
            record.Slot = packet[offset + 0];
            record.Flags = packet[offset + 1];
            record.InstanceId = ReadUInt32(packet, offset + 4);
            record.OffsetX = BitConverter.ToSingle(packet, offset + 8);
            record.OffsetY = BitConverter.ToSingle(packet, offset + 12);
            record.OffsetZ = BitConverter.ToSingle(packet, offset + 16);
            record.ScaleX = BitConverter.ToSingle(packet, offset + 20);
            record.ScaleY = BitConverter.ToSingle(packet, offset + 24);
            record.ScaleZ = BitConverter.ToSingle(packet, offset + 28);
            record.ColorR = packet[offset + 32];
            record.ColorG = packet[offset + 33];
            record.ColorB = packet[offset + 34];
            record.ColorA = packet[offset + 35];
            // Sign is restored by the short cast: -2 is stored as FE FF, so 0xFE | 0xFF00 =
            // 0xFFFE, which casts back to -2.
            record.SortingOrder = (short)(packet[offset + 36] | (packet[offset + 37] << 8));
            // The key bytes were already limited to the allowed ASCII set, so decoding gives back
            // the characters that were written.
            record.AssetKey = Encoding.ASCII.GetString(packet, offset + EntryFixedSize, keyLength);
            return true;
        }

        private static void WriteHeader(byte[] packet, byte slot, byte revision, byte kind, uint sequence)
        {
            WriteUInt32(packet, 0, PacketMagic);
            packet[4] = Message; packet[5] = slot; packet[6] = revision; packet[7] = kind;
            WriteUInt32(packet, 8, sequence);
        }
        /// <summary>
        /// The shifts fix the byte order as little-endian whatever the platform's byte order is.
        /// </summary>
        private static void WriteUInt32(byte[] packet, int offset, uint value)
        {
            packet[offset + 0] = (byte)(value & 0xFF); packet[offset + 1] = (byte)((value >> 8) & 0xFF);
            packet[offset + 2] = (byte)((value >> 16) & 0xFF); packet[offset + 3] = (byte)((value >> 24) & 0xFF);
        }
        private static uint ReadUInt32(byte[] packet, int offset)
        {
            return (uint)packet[offset + 0] | ((uint)packet[offset + 1] << 8) | ((uint)packet[offset + 2] << 16) | ((uint)packet[offset + 3] << 24);
        }
        private static void WriteSingle(byte[] packet, int offset, float value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            packet[offset + 0] = bytes[0]; packet[offset + 1] = bytes[1]; packet[offset + 2] = bytes[2]; packet[offset + 3] = bytes[3];
        }
    }

    /// <summary>
    /// Tracks active persistent visuals for every slot, applies remote attach, detach and snapshot
    /// packets to the host, and encodes local changes. replayDepth stays above zero while host
    /// callbacks run. Local attach and detach are refused during that time, so applying a remote
    /// change cannot produce a new outgoing packet.
    /// </summary>
    /// <summary>
    /// The plug-in's tick sizes its copy of the active records by ActiveCap, the most records one
    /// snapshot carries (the controller's own scratch lists use the same).
    /// </summary>
    internal static class CompatPersistentVisualState
    {
        internal const int ActiveCap = CompatPersistentVisualWire.MaxSnapshotEntries;
    }

    public sealed class CompatPersistentVisualController
    {
        private readonly ICompatVisualAssetResolver resolver;
        private readonly ICompatPersistentVisualHost host;
        /// <summary>
        /// Keys are built by MakeKey, so one dictionary holds every slot's records.
        /// </summary>
        private readonly Dictionary<ulong, CompatPersistentVisualRecord> activeByKey = new Dictionary<ulong, CompatPersistentVisualRecord>();
        /// <summary>
        /// Holds the last accepted sequence for each slot 0-3. A value of 0 means nothing has been
        /// accepted yet, so the next nonzero sequence wins.
        /// </summary>
        private readonly uint[] slotSequences = new uint[CompatPersistentVisualWire.MaxSlot + 1];
        /// <summary>
        /// The scratch collections are reused by BuildSnapshotPacket, ApplySnapshot and ClearSlot,
        /// and each of them clears them when done.
        /// </summary>
        private readonly List<CompatPersistentVisualRecord> snapshotScratch = new List<CompatPersistentVisualRecord>(CompatPersistentVisualWire.MaxSnapshotEntries);
        private readonly List<ulong> keysScratch = new List<ulong>(CompatPersistentVisualWire.MaxSnapshotEntries);
        private readonly HashSet<ulong> snapshotSeenScratch = new HashSet<ulong>();
        /// <summary>
        /// One counter serves both local attach and local detach. Because it is pre-incremented,
        /// the first packet carries sequence 1.
        /// </summary>
        private uint localSequence;
        /// <summary>
        /// Incremented for each snapshot built, but ApplySnapshot never compares a snapshot's
        /// sequence.
        /// </summary>
        private uint hostSnapshotSequence;
        private int replayDepth;
        /// <summary>
        /// Counts the local attach and detach calls that were refused because a host callback was
        /// running.
        /// </summary>
        private int replayGuardBlockedCount;

        public CompatPersistentVisualController(ICompatVisualAssetResolver resolver, ICompatPersistentVisualHost host)
        {
            this.resolver = resolver;
            this.host = host;
        }

        public bool IsReplaying { get { return replayDepth > 0; } }
        public int ActiveCount { get { return activeByKey.Count; } }
        public int ReplayGuardBlockedCount { get { return replayGuardBlockedCount; } }

        /// <summary>
        /// When the controller was built with a null resolver, CompatApi.ActiveVisualAssetResolver
        /// is read on every use.
        /// </summary>
        private ICompatVisualAssetResolver EffectiveResolver { get { return resolver ?? CompatApi.ActiveVisualAssetResolver; } }

        /// <summary>
        /// The slot goes in the upper 32 bits. For example, slot 2 with instance 5 gives
        /// 0x0000000200000005.
        /// </summary>
        private static ulong MakeKey(byte slot, uint instanceId) { return ((ulong)slot << 32) | instanceId; }

        public bool TryGetActive(byte slot, uint instanceId, out CompatPersistentVisualRecord record)
        {
            return activeByKey.TryGetValue(MakeKey(slot, instanceId), out record);
        }

        /// <summary>
        /// Scans every active key, so the cost grows with the total number of active records across
        /// all slots.
        /// </summary>
        private int CountForSlot(byte slot)
        {
            int count = 0;
            foreach (ulong key in activeByKey.Keys)
                if ((byte)(key >> 32) == slot) count++;
            return count;
        }

        public bool TryLocalAttach(ref CompatPersistentVisualRecord record, byte revision, out byte[] packet)
        {
            packet = null;
            // Refusing here means a host callback cannot generate an outgoing packet while a
            // remote change is being applied.
            if (IsReplaying) { replayGuardBlockedCount++; return false; }
            if (!CompatPersistentVisualWire.IsValidRecord(ref record)) return false;
            object asset;
            // A record whose key does not resolve to a non-null asset is never tracked or sent.
            if (!EffectiveResolver.TryResolve(record.AssetKey, out asset) || asset == null) return false;
            ulong key = MakeKey(record.Slot, record.InstanceId);
            // Each slot may hold at most 16 distinct instances, but updating an instance that
            // already exists is still allowed at the cap.
            if (!activeByKey.ContainsKey(key) && CountForSlot(record.Slot) >= CompatPersistentVisualWire.MaxEntriesPerSlot) return false;
            uint sequence = ++localSequence;
            byte[] candidate = CompatPersistentVisualWire.EncodeAttach(ref record, sequence, revision);
            if (candidate == null) return false;
            // State is committed only after encoding succeeds, so a failed call leaves activeByKey
            // and slotSequences unchanged.
            activeByKey[key] = record;
            slotSequences[record.Slot] = sequence;
            packet = candidate;
            return true;
        }

        public bool TryLocalDetach(byte slot, uint instanceId, byte revision, out byte[] packet)
        {
            packet = null;
            if (IsReplaying) { replayGuardBlockedCount++; return false; }
            if (slot > CompatPersistentVisualWire.MaxSlot || instanceId == 0u) return false;
            ulong key = MakeKey(slot, instanceId);
            // Detach is only sent for an instance this controller currently holds.
            if (!activeByKey.ContainsKey(key)) return false;
            uint sequence = ++localSequence;
            byte[] candidate = CompatPersistentVisualWire.EncodeDetach(slot, instanceId, sequence, revision);
            if (candidate == null) return false;
            activeByKey.Remove(key);
            slotSequences[slot] = sequence;
            packet = candidate;
            return true;
        }

        /// <summary>
        /// Accepts only attach or detach packets from expectedSlot. shouldRelay is set true only
        /// when the change was applied.
        /// </summary>
        public bool HandleHostUplink(byte[] packet, byte expectedSlot, byte revision, out bool shouldRelay)
        {
            shouldRelay = false;
            // expectedSlot must be 1 to 3, so slot 0 is never accepted here.
            if (expectedSlot < 1 || expectedSlot > CompatPersistentVisualWire.MaxSlot) return false;
            if (!CompatPersistentVisualWire.Valid(packet, revision)) return false;
            byte kind = packet[7];
            // Snapshots are refused on this path.
            if (kind == CompatPersistentVisualWire.KindSnapshot) return false;
            // The header slot must name the expected sender, and the decoded slot is checked again
            // below.
            if (packet[5] != expectedSlot) return false;
            if (kind == CompatPersistentVisualWire.KindAttach)
            {
                uint seq; CompatPersistentVisualRecord record;
                if (!CompatPersistentVisualWire.TryReadAttach(packet, out seq, out record)) return false;
                if (record.Slot != expectedSlot) return false;
                // localSlot 0 is passed on, so ApplyRemoteAttach refuses only slot-0 records,
                // which expectedSlot has already ruled out.
                if (!ApplyRemoteAttach(ref record, seq, 0)) return false;
                shouldRelay = true;
                return true;
            }
            if (kind == CompatPersistentVisualWire.KindDetach)
            {
                byte slot; uint seq, instanceId;
                if (!CompatPersistentVisualWire.TryReadDetach(packet, out slot, out seq, out instanceId)) return false;
                if (slot != expectedSlot) return false;
                if (!ApplyRemoteDetach(slot, instanceId, seq, 0)) return false;
                shouldRelay = true;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Applies attach, detach and snapshot packets. Records for localSlot are skipped, so the
        /// receiver's own visuals are never overwritten.
        /// </summary>
        public bool ApplyFromHost(byte[] packet, byte localSlot, byte revision)
        {
            if (localSlot > CompatPersistentVisualWire.MaxSlot) return false;
            if (!CompatPersistentVisualWire.Valid(packet, revision)) return false;
            byte kind = packet[7];
            if (kind == CompatPersistentVisualWire.KindAttach)
            {
                uint seq; CompatPersistentVisualRecord record;
                if (!CompatPersistentVisualWire.TryReadAttach(packet, out seq, out record)) return false;
                return ApplyRemoteAttach(ref record, seq, localSlot);
            }
            if (kind == CompatPersistentVisualWire.KindDetach)
            {
                byte slot; uint seq, instanceId;
                if (!CompatPersistentVisualWire.TryReadDetach(packet, out slot, out seq, out instanceId)) return false;
                return ApplyRemoteDetach(slot, instanceId, seq, localSlot);
            }
            if (kind == CompatPersistentVisualWire.KindSnapshot) return ApplySnapshot(packet, localSlot);
            return false;
        }

        /// <summary>
        /// Up to 4 slots × 16 = 64 records can be active, but a snapshot carries only the first 32
        /// in dictionary enumeration order.
        /// </summary>
        public byte[] BuildSnapshotPacket(byte revision)
        {
            snapshotScratch.Clear();
            foreach (KeyValuePair<ulong, CompatPersistentVisualRecord> pair in activeByKey)
            {
                if (snapshotScratch.Count >= CompatPersistentVisualWire.MaxSnapshotEntries) break;
                snapshotScratch.Add(pair.Value);
            }
            uint sequence = ++hostSnapshotSequence;
            byte[] packet = CompatPersistentVisualWire.EncodeSnapshot(snapshotScratch, sequence, revision);
            snapshotScratch.Clear();
            return packet;
        }

        /// <summary>
        /// Rejects records for the own slot, stale sequences, unresolved assets and slots at the
        /// cap. Otherwise it stores the record and then calls the host.
        /// </summary>
        private bool ApplyRemoteAttach(ref CompatPersistentVisualRecord rec, uint seq, byte localSlot)
        {
            if (rec.Slot == localSlot) return false;
            if (!IsSequenceNewer(rec.Slot, seq)) return false;
            object asset;
            if (!EffectiveResolver.TryResolve(rec.AssetKey, out asset) || asset == null) return false;
            ulong key = MakeKey(rec.Slot, rec.InstanceId);
            if (!activeByKey.ContainsKey(key) && CountForSlot(rec.Slot) >= CompatPersistentVisualWire.MaxEntriesPerSlot) return false;
            // State is written before the host callback runs, so TryGetActive inside the callback
            // already sees the new record.
            slotSequences[rec.Slot] = seq;
            activeByKey[key] = rec;
            if (host != null)
            {
                // try/finally restores the depth even when the host throws, so later local calls
                // are not blocked forever.
                replayDepth++;
                try { host.AttachOrUpdateVisual(rec.Slot, rec.InstanceId, asset, ref rec); }
                finally { replayDepth--; }
            }
            return true;
        }

        private bool ApplyRemoteDetach(byte slot, uint instanceId, uint seq, byte localSlot)
        {
            if (slot == localSlot) return false;
            if (!IsSequenceNewer(slot, seq)) return false;
            // The sequence advances and the host is called even when no such instance was tracked.
            slotSequences[slot] = seq;
            ulong key = MakeKey(slot, instanceId);
            activeByKey.Remove(key);
            if (host != null)
            {
                replayDepth++;
                try { host.DetachVisual(slot, instanceId); }
                finally { replayDepth--; }
            }
            return true;
        }

        /// <summary>
        /// Snapshots neither check nor update slotSequences. Every non-local record that is missing
        /// from the snapshot is detached.
        /// </summary>
        private bool ApplySnapshot(byte[] packet, byte localSlot)
        {
            uint seq;
            if (!CompatPersistentVisualWire.TryReadSnapshot(packet, snapshotScratch, out seq)) return false;
            snapshotSeenScratch.Clear();
            // The depth is raised across both phases, because both phases call the host.
            replayDepth++;
            try
            {
                for (int i = 0; i < snapshotScratch.Count; i++)
                {
                    CompatPersistentVisualRecord rec = snapshotScratch[i];
                    if (rec.Slot == localSlot) continue;
                    object asset;
                    if (!EffectiveResolver.TryResolve(rec.AssetKey, out asset) || asset == null) continue;
                    ulong key = MakeKey(rec.Slot, rec.InstanceId);
                    // A record skipped here, because its asset did not resolve or its slot is at
                    // the cap, is left out of snapshotSeenScratch. Any existing entry with that
                    // key is therefore detached below.
                    if (!activeByKey.ContainsKey(key) && CountForSlot(rec.Slot) >= CompatPersistentVisualWire.MaxEntriesPerSlot) continue;
                    activeByKey[key] = rec;
                    snapshotSeenScratch.Add(key);
                    if (host != null) host.AttachOrUpdateVisual(rec.Slot, rec.InstanceId, asset, ref rec);
                }
                // Keys are collected first because removing from activeByKey while enumerating its
                // Keys would throw.
                keysScratch.Clear();
                foreach (ulong key in activeByKey.Keys)
                {
                    byte slot = (byte)(key >> 32);
                    if (slot == localSlot) continue;
                    if (!snapshotSeenScratch.Contains(key)) keysScratch.Add(key);
                }
                for (int i = 0; i < keysScratch.Count; i++)
                {
                    ulong key = keysScratch[i];
                    activeByKey.Remove(key);
                    // The slot comes from the upper 32 bits and the instance id from the lower 32
                    // bits of the key.
                    if (host != null) host.DetachVisual((byte)(key >> 32), (uint)(key & 0xFFFFFFFFUL));
                }
            }
            finally
            {
                replayDepth--;
                snapshotScratch.Clear();
                keysScratch.Clear();
                snapshotSeenScratch.Clear();
            }
            return true;
        }

        /// <summary>
        /// Uses wrap-around comparison. With latest 0xFFFFFFFF and seq 1, seq - latest is 2, so seq
        /// is newer. With latest 10 and seq 5, the difference is -5, so seq is stale. An equal
        /// sequence is also rejected.
        /// </summary>
        private bool IsSequenceNewer(byte slot, uint seq)
        {
            uint latest = slotSequences[slot];
            if (latest == 0u) return seq != 0u;
            return unchecked((int)(seq - latest)) > 0;
        }

        /// <summary>
        /// The destination is cleared and then filled in dictionary enumeration order.
        /// </summary>
        public void CopyActiveRecords(List<CompatPersistentVisualRecord> destination)
        {
            if (destination == null) return;
            destination.Clear();
            foreach (CompatPersistentVisualRecord record in activeByKey.Values) destination.Add(record);
        }

        public void ClearSlot(byte slot)
        {
            if (slot > CompatPersistentVisualWire.MaxSlot) return;
            // Resetting to 0 lets the next packet from this slot be accepted with any nonzero
            // sequence.
            slotSequences[slot] = 0u;
            keysScratch.Clear();
            // Keys are collected before removal for the same enumeration reason as in
            // ApplySnapshot.
            foreach (ulong key in activeByKey.Keys) if ((byte)(key >> 32) == slot) keysScratch.Add(key);
            for (int i = 0; i < keysScratch.Count; i++) activeByKey.Remove(keysScratch[i]);
            keysScratch.Clear();
            if (host != null)
            {
                replayDepth++;
                try { host.ClearSlotVisuals(slot); }
                finally { replayDepth--; }
            }
        }

        /// <summary>
        /// Resets all records, sequences and scratch state, then tells the host to clear everything
        /// under the replay guard. localSequence and hostSnapshotSequence are not reset.
        /// </summary>
        public void ClearAll()
        {
            activeByKey.Clear();
            Array.Clear(slotSequences, 0, slotSequences.Length);
            keysScratch.Clear();
            snapshotScratch.Clear();
            snapshotSeenScratch.Clear();
            if (host != null)
            {
                replayDepth++;
                try { host.ClearAllVisuals(); }
                finally { replayDepth--; }
            }
        }
    }
}
