/*
 * Serializes and validates the fixed binary messages exchanged between multiplayer peers, and
 * keeps the timing and ordering state used to replay them. Every builder writes multi-byte fields
 * with BitConverter, so they use the machine's byte order, and each matching validator reads them
 * back the same way. It rejects packets whose length, type byte, revision or reserved bytes don't
 * match. PlayoutHistory buffers sequenced position samples and interpolates them at a render time.
 * The catalog and manifest helpers order content canonically and hash it with FNV-1a, so peers can
 * compare fingerprints and exchange compact 1-based catalog ids. The audio classes limit and send
 * projectile-destroy sound cues.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Ring buffer of up to Capacity sequenced position frames, oldest at first. Stamps are kept
    /// strictly increasing so that Sample can bracket a render time between two neighbours.
    /// </summary>
    public sealed class PlayoutHistory
    {
        public const int Capacity = 16;
        public const float MaxExtrapolation = 0.1f;
        const float TeleportStepSquared = 64f;
        readonly float[] stamp = new float[Capacity];
        readonly uint[] seq = new uint[Capacity];
        readonly PlayoutFrame[] frames = new PlayoutFrame[Capacity];
        int count;
        int first;

        public int Count { get { return count; } }
        public void Clear() { count = 0; first = 0; }
        /// <summary>
        /// Maps a logical position (0 = oldest) to a physical slot; with first = 14 and i = 3 the
        /// slot is (14 + 3) % 16 = 1.
        /// </summary>
        int Index(int i) { return (first + i) % Capacity; }

        /// <summary>
        /// Returns false only when the sequence is rejected as older than the newest stored one.
        /// </summary>
        public bool Add(float sampleStamp, uint sampleSeq, PlayoutFrame frame)
        {
            if (count > 0)
            {
                int newest = Index(count - 1);
                if (sampleSeq == seq[newest])
                {
                    // A repeated sequence replaces the newest stored frame.
                    frames[newest] = frame;
                    return true;
                }
                // Out-of-order samples are refused, so the buffer stays in sequence order.
                if (!PositionSampleHistory.IsSeqNewer(sampleSeq, seq[newest]))
                {
                    return false;
                }
                // Forcing a later stamp keeps spans positive; a sample stamped 2.0 after a stored
                // 2.0 is stored at 2.001.
                if (sampleStamp <= stamp[newest]) sampleStamp = stamp[newest] + 0.001f;
            }
            // When full, the oldest sample is dropped by moving first forward, so the newest
            // sixteen survive.
            if (count == Capacity) { first = (first + 1) % Capacity; count--; }
            int i = Index(count);
            stamp[i] = sampleStamp; seq[i] = sampleSeq; frames[i] = frame; count++;
            return true;
        }

        /// <summary>
        /// Returns false only on an empty buffer. Before the oldest stamp, or with a single sample,
        /// the position is held; past the newest it is extrapolated; otherwise it is blended
        /// between the two bracketing samples.
        /// </summary>
        public bool Sample(float renderTime, out float positionX, out float positionY,
            out PlayoutFrame state, out bool extrapolated)
        {
            positionX = positionY = 0f; state = default(PlayoutFrame); extrapolated = false;
            if (count == 0) return false;
            int oldest = Index(0), newest = Index(count - 1);
            if (count == 1 || renderTime <= stamp[oldest])
            {
                state = frames[count == 1 ? newest : oldest];
                positionX = state.x; positionY = state.y;
                return true;
            }
            if (renderTime >= stamp[newest])
            {
                state = frames[newest]; positionX = state.x; positionY = state.y;
                int previous = Index(count - 2);
                float dt = stamp[newest] - stamp[previous];
                float dx = frames[newest].x - frames[previous].x;
                float dy = frames[newest].y - frames[previous].y;
                // Extrapolation uses the velocity of the last two samples, and is skipped when
                // they were stamped too close together or are more than 8 units apart (squared
                // distance above 64).
                if (dt > 0.0001f && dx * dx + dy * dy <= TeleportStepSquared)
                {
                    // Prediction is capped at MaxExtrapolation: with stamps 1.0 and 1.1 and x
                    // going 0 to 2 (velocity 20), a render time of 1.3 clamps extra to 0.1 and
                    // yields x = 4, not 6.
                    float extra = Math.Min(renderTime - stamp[newest], MaxExtrapolation);
                    positionX += dx / dt * extra; positionY += dy / dt * extra;
                    extrapolated = extra > 0f;
                }
                return true;
            }
            // Scanning from the newest pair backward finds the latest sample at or before
            // renderTime; state always comes from that older sample of the pair.
            for (int i = count - 2; i >= 0; i--)
            {
                int a = Index(i), b = Index(i + 1);
                if (renderTime < stamp[a])
                    continue;
                state = frames[a];
                float dx = frames[b].x - frames[a].x;
                float dy = frames[b].y - frames[a].y;
                // A jump of more than 8 units is treated as a teleport, so the older position is
                // held rather than sliding through the gap.
                if (dx * dx + dy * dy > TeleportStepSquared)
                {
                    positionX = frames[a].x; positionY = frames[a].y; return true;
                }
                float span = stamp[b] - stamp[a];
                // With stamps 1.0 and 1.1, x from 0 to 2 and renderTime 1.05, fraction is 0.5 and
                // x is 1.
                float fraction = span > 0.0001f ? (renderTime - stamp[a]) / span : 1f;
                positionX = frames[a].x + dx * fraction;
                positionY = frames[a].y + dy * fraction; return true;
            }
            state = frames[oldest]; positionX = state.x; positionY = state.y; return true;
        }
    }

    /// <summary>
    /// Fixed 40-byte pressure-door message: magic at 0, message type at 4, slot at 5, protocol at
    /// 7, door id, sequence and door position at 8 to 23, status at 24, kind at 25, held flag at
    /// 26, plate position at 28 to 35. Bytes 6, 27 and 36 to 39 stay zero.
    /// </summary>
    internal static class PressureDoorWire
    {
        public const int Size = 40;
        public const byte EnvironmentKind = 8;
        const byte Message = 125;
        const byte RequestStatus = 6;
        const byte StateStatus = 5;

        /// <summary>
        /// Throws ArgumentException instead of encoding an event that TryRead would refuse, so
        /// every built packet reads back.
        /// </summary>
        public static byte[] Build(uint magic, byte protocol, bool request,
            PressureDoorEvent value)
        {
            if (!Valid(value, request)) throw new ArgumentException(
                "Invalid pressure door event", "value");
            var packet = new byte[Size];
            Put(packet, 0, BitConverter.GetBytes(magic));
            packet[4] = Message;
            packet[5] = value.Slot;
            packet[7] = protocol;
            Put(packet, 8, BitConverter.GetBytes(value.DoorId));
            Put(packet, 12, BitConverter.GetBytes(value.Sequence));
            Put(packet, 16, BitConverter.GetBytes(value.DoorX));
            Put(packet, 20, BitConverter.GetBytes(value.DoorY));
            // The status byte tells a request from a state broadcast, and TryRead checks it
            // against the caller's expectation.
            packet[24] = request ? RequestStatus : StateStatus;
            packet[25] = EnvironmentKind;
            packet[26] = value.Held ? (byte)1 : (byte)0;
            Put(packet, 28, BitConverter.GetBytes(value.PlateX));
            Put(packet, 32, BitConverter.GetBytes(value.PlateY));
            return packet;
        }

        public static bool TryRead(byte[] packet, uint magic, byte protocol, bool request,
            out PressureDoorEvent value)
        {
            value = default(PressureDoorEvent);
            // Zero reserved bytes and a held byte of exactly 0 or 1 are part of the format;
            // requests must also carry held = 0.
            if (packet == null || packet.Length != Size
                || BitConverter.ToUInt32(packet, 0) != magic || packet[4] != Message
                || packet[7] != protocol || packet[6] != 0
                || packet[24] != (request ? RequestStatus : StateStatus)
                || packet[25] != EnvironmentKind || packet[26] > 1
                || (request && packet[26] != 0) || packet[27] != 0
                || BitConverter.ToUInt32(packet, 36) != 0u) return false;
            var result = new PressureDoorEvent {
                DoorId = BitConverter.ToInt32(packet, 8),
                Sequence = BitConverter.ToUInt32(packet, 12),
                Slot = packet[5],
                Held = packet[26] == 1,
                DoorX = BitConverter.ToSingle(packet, 16),
                DoorY = BitConverter.ToSingle(packet, 20),
                PlateX = BitConverter.ToSingle(packet, 28),
                PlateY = BitConverter.ToSingle(packet, 32)
            };
            // Field checks run again after decoding, so a well-formed packet with a zero door id,
            // zero sequence or non-finite coordinate is still rejected.
            if (!Valid(result, request)) return false;
            value = result;
            return true;
        }

        /// <summary>
        /// Requests come from slots 1 to 3 and never report held; state messages always use slot 0.
        /// Door ids must be positive and sequences non-zero.
        /// </summary>
        static bool Valid(PressureDoorEvent value, bool request)
        {
            return value.DoorId > 0 && value.Sequence != 0u
                && (request ? value.Slot >= 1 && value.Slot <= 3 && !value.Held
                    : value.Slot == 0)
                && Finite(value.DoorX) && Finite(value.DoorY)
                && Finite(value.PlateX) && Finite(value.PlateY);
        }

        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        static void Put(byte[] packet, int offset, byte[] value)
        {
            Array.Copy(value, 0, packet, offset, value.Length);
        }
    }

    /// <summary>
    /// Equality key for projectile resources. Source is kept only for kinds 0 and 3, so keys of
    /// other kinds compare equal whatever source they were built with.
    /// </summary>
    public struct ProjectileResourceKey : IEquatable<ProjectileResourceKey>
    {
        public readonly string Source;
        public readonly ushort Template;
        public readonly byte Kind;
        public readonly byte Module;
        public readonly byte Variant;
        public ProjectileResourceKey(string source, ushort template, byte kind, byte module, byte variant)
        {
            // A null source becomes empty, so Equals and the hash never see null.
            Source = kind == 0 || kind == 3
                ? source ?? "" : "";
            Template = template; Kind = kind; Module = module; Variant = variant;
        }
        public bool Equals(ProjectileResourceKey other)
        {
            return Template == other.Template && Kind == other.Kind && Module == other.Module
                && Variant == other.Variant && string.Equals(Source, other.Source,
                    StringComparison.Ordinal);
        }
        public override bool Equals(object obj)
        {
            return obj is ProjectileResourceKey && Equals((ProjectileResourceKey)obj);
        }
        public override int GetHashCode()
        {
            unchecked
            {
                // Overflow wraps inside unchecked; the source characters are folded first, then
                // each numeric field multiplied by 397.
                int hash = 17; string safe = Source ?? ""; for (int i = 0; i < safe.Length; i++) hash = hash * 31 + safe[i];
                hash = hash * 397 + Template; hash = hash * 397 + Kind;
                hash = hash * 397 + Module; hash = hash * 397 + Variant; return hash;
            }
        }
        public override string ToString()
        {
            return "source=" + (string.IsNullOrEmpty(Source) ? "-" : Source)
                + " template=" + Template + " kind=" + Kind + " module=" + Module
                + " variant=" + Variant;
        }
    }

    /// <summary>
    /// Describes the projectile template catalog, which is sent in chunks of at most 16 entries. It
    /// also defines a canonical order whose 1-based positions are used as catalog ids.
    /// </summary>
    public static class ProjectileDescriptorCatalog
    {
        public enum CatalogError
        {
            None,
            NullOrShort,
            WrongType,
            WrongRevision,
            PartRange,
            CountRange,
            EntryRange,
            GuidLength
        }
        public const byte MsgTemplateCatalogRequest = 22;
        public const byte MsgTemplateCatalog = 23;
        public const int ChunkHeaderSize = 16;
        public const int EntryFixedSize = 6;
        public const int MaxEntriesPerChunk = 16;
        public const int MaxGuidLength = 64;
        public const int MaxCatalogEntries = 4096;
        public const byte RequestSize = 14;

        /// <summary>
        /// Request layout: magic at 0, type at 4, revision at 5, floor at 6 and 7, fingerprint at 8
        /// to 11; bytes 12 and 13 stay zero.
        /// </summary>
        public static byte[] BuildCatalogRequest(uint magic, byte revision, ushort floor, uint fingerprint)
        {
            var packet = new byte[RequestSize];
            Array.Copy(BitConverter.GetBytes(magic), 0, packet, 0, 4);
            packet[4] = MsgTemplateCatalogRequest;
            packet[5] = revision;
            Array.Copy(BitConverter.GetBytes(floor), 0, packet, 6, 2);
            Array.Copy(BitConverter.GetBytes(fingerprint), 0, packet, 8, 4);
            return packet;
        }

        /// <summary>
        /// Outputs are zeroed first, so a failed check never leaves stale floor or fingerprint
        /// values.
        /// </summary>
        public static bool ValidateCatalogRequest(byte[] data, byte revision, out ushort floor,
            out uint fingerprint, out CatalogError error)
        {
            floor = 0; fingerprint = 0;
            if (data == null || data.Length != RequestSize) { error = CatalogError.NullOrShort; return false; }
            if (data[4] != MsgTemplateCatalogRequest) { error = CatalogError.WrongType; return false; }
            if (data[5] != revision) { error = CatalogError.WrongRevision; return false; }
            floor = BitConverter.ToUInt16(data, 6); fingerprint = BitConverter.ToUInt32(data, 8);
            error = CatalogError.None; return true;
        }

        /// <summary>
        /// Returns null when the slice falls outside entries, holds more than MaxEntriesPerChunk
        /// items, or has a GUID longer than MaxGuidLength. A chunk with two entries whose GUIDs are
        /// 32 and 0 characters long is 16 + 38 + 6 = 60 bytes.
        /// </summary>
        public static byte[] BuildCatalogChunk(uint magic, byte revision, ushort floor,
            int part, int parts, int totalEntries, uint fingerprint,
            IList<ProjectileDescriptorWire2> entries, int start, int count)
        {
            if (entries == null || start < 0 || count < 0 || start + count > entries.Count)
                return null;
            if (count > MaxEntriesPerChunk) return null;
            // Each GUID length is validated before it adds to the packet size.
            int length = ChunkHeaderSize;
            for (int i = 0; i < count; i++)
            {
                string imported = entries[start + i].guid;
                int importedLength = string.IsNullOrEmpty(imported) ? 0 : imported.Length;
                if (importedLength > MaxGuidLength) return null;
                length += EntryFixedSize + importedLength;
            }
            var packet = new byte[length];
            Array.Copy(BitConverter.GetBytes(magic), 0, packet, 0, 4);
            packet[4] = MsgTemplateCatalog; packet[5] = revision;
            Array.Copy(BitConverter.GetBytes(floor), 0, packet, 6, 2);
            packet[8] = (byte)part; packet[9] = (byte)parts;
            // The total is stored in two bytes; ReadCatalogChunk refuses totals above
            // MaxCatalogEntries.
            Array.Copy(BitConverter.GetBytes((ushort)totalEntries), 0, packet, 10, 2);
            Array.Copy(BitConverter.GetBytes(fingerprint), 0, packet, 12, 4);
            int p = ChunkHeaderSize;
            for (int i = 0; i < count; i++)
            {
                var item = entries[start + i];
                string guid = item.guid ?? "";
                packet[p] = item.kind;
                Array.Copy(BitConverter.GetBytes(item.template), 0, packet, p + 1, 2);
                // The length byte is written from the GUID's character count, and the bytes are
                // written with ASCII encoding at one byte per character, so both agree.
                packet[p + 3] = item.module; packet[p + 4] = item.variant; packet[p + 5] = (byte)guid.Length;
                if (guid.Length > 0)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(guid);
                    Array.Copy(bytes, 0, packet, p + 6, bytes.Length);
                }
                p += EntryFixedSize + guid.Length;
            }
            return packet;
        }

        /// <summary>
        /// A null array is passed with length 0 and fails the header-size check as NullOrShort.
        /// </summary>
        public static bool ValidateCatalogChunk(byte[] data, byte revision, out ushort floor,
            out int part, out int parts, out int totalEntries, out uint fingerprint,
            out List<ProjectileDescriptorWire2> entries, out CatalogError error)
        {
            return ReadCatalogChunk(data, 0, data == null ? 0 : data.Length, revision,
                true, out floor, out part, out parts, out totalEntries,
                out fingerprint, out entries, out error);
        }

        /// <summary>
        /// Validates a chunk embedded at offset in a larger buffer without allocating a decoded
        /// entry list.
        /// </summary>
        internal static bool ValidateCatalogShape(byte[] data, int offset, int length, byte revision)
        {
            ushort floor; int part, parts, total;
            uint ignored; List<ProjectileDescriptorWire2> entries; CatalogError error;
            return ReadCatalogChunk(data, offset, length, revision, false, out floor,
                out part, out parts, out total, out ignored, out entries, out error);
        }

        /// <summary>
        /// Walks the header, then each variable-length entry, stopping at the first structural
        /// fault with a matching error code. Decoding is optional, so callers can check shape only.
        /// </summary>
        static bool ReadCatalogChunk(byte[] data, int start, int length, byte revision,
            bool decode, out ushort floor, out int part, out int parts,
            out int totalEntries, out uint fingerprint,
            out List<ProjectileDescriptorWire2> entries, out CatalogError error)
        {
            floor = 0; part = 0; parts = 0; totalEntries = 0; fingerprint = 0; entries = null;
            if (length < ChunkHeaderSize) { error = CatalogError.NullOrShort; return false; }
            if (data[start + 4] != MsgTemplateCatalog) { error = CatalogError.WrongType; return false; }
            if (data[start + 5] != revision) { error = CatalogError.WrongRevision; return false; }
            floor = BitConverter.ToUInt16(data, start + 6);
            part = data[start + 8]; parts = data[start + 9];
            totalEntries = BitConverter.ToUInt16(data, start + 10);
            fingerprint = BitConverter.ToUInt32(data, start + 12);
            // Part is zero-based and must be below parts, so parts = 3 allows parts 0, 1 and 2.
            if (parts < 1 || part >= parts) { error = CatalogError.PartRange; return false; }
            if (totalEntries < 0 || totalEntries > ProjectileDescriptorCatalog.MaxCatalogEntries)
            { error = CatalogError.CountRange; return false; }
            if (decode) entries = new List<ProjectileDescriptorWire2>();
            int p = start + ChunkHeaderSize, end = start + length; int count = 0;
            while (p < end)
            {
                // Each entry needs six fixed bytes before its length byte can be read.
                if (p > end - EntryFixedSize) { error = CatalogError.EntryRange; return false; }
                int guidLength = data[p + 5];
                if (guidLength > MaxGuidLength) { error = CatalogError.GuidLength; return false; }
                // The fit check includes the GUID bytes, so an entry can't overrun the declared
                // length. Kinds above 3 are refused.
                if (p > end - EntryFixedSize - guidLength || data[p] > 3)
                { error = CatalogError.EntryRange; return false; }
                if (decode)
                {
                    entries.Add(new ProjectileDescriptorWire2 {
                        kind = data[p], template = BitConverter.ToUInt16(data, p + 1),
                        module = data[p + 3], variant = data[p + 4],
                        guid = guidLength == 0 ? "" : Encoding.ASCII.GetString(data, p + EntryFixedSize, guidLength)
                    });
                }
                count++;
                p += EntryFixedSize + guidLength;
            }
            // The per-chunk limit is checked after the walk, so a chunk with seventeen well-formed
            // entries still fails as EntryRange.
            if (count > ProjectileDescriptorCatalog.MaxEntriesPerChunk)
            { error = CatalogError.EntryRange; return false; }
            error = CatalogError.None; return true;
        }

        /// <summary>
        /// Canonical order: kind, template, module, variant, then ordinal GUID, with null ranked as
        /// empty. This order defines catalog ids and the fingerprint.
        /// </summary>
        public static int Compare(ProjectileDescriptorWire2 a, ProjectileDescriptorWire2 b)
        {
            if (a.kind != b.kind) return a.kind < b.kind ? -1 : 1;
            if (a.template != b.template) return a.template < b.template ? -1 : 1;
            if (a.module != b.module) return a.module < b.module ? -1 : 1;
            if (a.variant != b.variant) return a.variant < b.variant ? -1 : 1;
            return string.CompareOrdinal(a.guid ?? "", b.guid ?? "");
        }

        /// <summary>
        /// Sorts a copy with Compare and writes it back, so the caller's list is reordered in
        /// place.
        /// </summary>
        public static void Sort(IList<ProjectileDescriptorWire2> entries)
        {
            var sorted = new List<ProjectileDescriptorWire2>(entries);
            sorted.Sort(Compare);
            entries.Clear();
            foreach (var e in sorted) entries.Add(e);
        }

        /// <summary>
        /// FNV-1a over a sorted copy, so two peers holding the same entries in any order get the
        /// same value. Each GUID is hashed as one length byte plus the low byte of each character.
        /// </summary>
        public static uint Fingerprint(IList<ProjectileDescriptorWire2> entries)
        {
            var sorted = new List<ProjectileDescriptorWire2>(entries);
            sorted.Sort(Compare);
            uint hash = 0x811C9DC5u;
            foreach (var entry in sorted)
            {
                hash = MixByte(hash, entry.kind);
                hash = MixByte(hash, (byte)entry.template);
                hash = MixByte(hash, (byte)(entry.template >> 8));
                hash = MixByte(hash, entry.module);
                hash = MixByte(hash, entry.variant);
                string guid = entry.guid ?? "";
                hash = MixByte(hash, (byte)guid.Length);
                for (int i = 0; i < guid.Length; i++) hash = MixByte(hash, (byte)guid[i]);
            }
            return hash;
        }

        /// <summary>
        /// One FNV-1a step: XOR the byte in, then multiply by the FNV prime with 32-bit wraparound.
        /// </summary>
        public static uint MixByte(uint hash, byte value) { return (hash ^ value) * 0x01000193u; }

        /// <summary>
        /// Ids are 1-based positions in canonical, found by linear search; 0 means the entry is not
        /// present.
        /// </summary>
        public static uint IdOf(IList<ProjectileDescriptorWire2> canonical,
            ProjectileDescriptorWire2 entry)
        {
            for (int i = 0; i < canonical.Count; i++)
                if (Compare(canonical[i], entry) == 0) return (uint)(i + 1);
            return 0u;
        }

        /// <summary>
        /// Inverse of IdOf: id 1 maps to canonical[0], and 0 or anything past the end fails.
        /// </summary>
        public static bool TryResolve(IList<ProjectileDescriptorWire2> canonical, uint id,
            out ProjectileDescriptorWire2 entry)
        {
            entry = default(ProjectileDescriptorWire2);
            if (canonical == null || id == 0u || id > (uint)canonical.Count) return false;
            entry = canonical[(int)id - 1]; return true;
        }

        public static ProjectileDescriptorWire2 DescriptorFor(ProjectileResourceKey key,
            ProjectileDescriptorWire2 template)
        {
            return new ProjectileDescriptorWire2 {
                kind = key.Kind, template = key.Template, module = key.Module,
                variant = key.Variant, guid = key.Source
            };
        }
        /// <summary>
        /// Goes through the key's constructor, so GUIDs of kinds other than 0 and 3 are dropped.
        /// </summary>
        public static ProjectileResourceKey KeyFor(ProjectileDescriptorWire2 entry)
        {
            return new ProjectileResourceKey(entry.guid, entry.template, entry.kind,
                entry.module, entry.variant);
        }
    }

    /// <summary>
    /// Describes the hello message layout and fingerprints the local content set, so peers can
    /// detect mismatched enemy and gun lists and report which enemies are absent.
    /// </summary>
    public static class ContentManifest
    {
        public const int HelloFingerprintOffset = 40;
        public const int HelloAttemptOffset = 44;
        public const int HelloCompatibilityOffset = 60;
        public const int HelloSize = 64;
        public const int LegacyHelloSize = 40;
        public static bool IsHelloShape(byte[] data, byte revision)
        {
            return data != null && (data.Length == HelloSize || data.Length == 80) && data[6] == revision;
        }

        /// <summary>
        /// FNV-1a over the sorted, non-empty enemy GUIDs and the sorted gun ids, each list preceded
        /// by its count's low two bytes. Input order doesn't change the result, but duplicates do.
        /// </summary>
        public static uint Fingerprint(IList<string> enemyGuids, IList<int> gunIds)
        {
            var enemies = new List<string>();
            if (enemyGuids != null) foreach (var guid in enemyGuids)
                if (!string.IsNullOrEmpty(guid)) enemies.Add(guid);
            enemies.Sort(StringComparer.Ordinal);
            var guns = new List<int>();
            if (gunIds != null) guns.AddRange(gunIds);
            guns.Sort();

            uint hash = 2166136261u;
            hash = Mix(hash, (byte)enemies.Count);
            hash = Mix(hash, (byte)(enemies.Count >> 8));
            foreach (var guid in enemies)
            {
                hash = Mix(hash, (byte)guid.Length);
                for (int i = 0; i < guid.Length; i++) hash = Mix(hash, (byte)guid[i]);
            }
            hash = Mix(hash, (byte)guns.Count);
            hash = Mix(hash, (byte)(guns.Count >> 8));
            foreach (var id in guns)
            {
                // Ids are mixed low byte first by explicit shifts, so the fingerprint doesn't
                // depend on machine byte order.
                hash = Mix(hash, (byte)id);
                hash = Mix(hash, (byte)(id >> 8));
                hash = Mix(hash, (byte)(id >> 16));
                hash = Mix(hash, (byte)(id >> 24));
            }
            return hash;
        }

        /// <summary>
        /// Same FNV-1a step as ProjectileDescriptorCatalog.MixByte; 16777619 is the FNV prime.
        /// </summary>
        public static uint Mix(uint hash, byte value) { return (hash ^ value) * 16777619u; }

        /// <summary>
        /// Returns the required GUIDs absent from local, without blanks or repeats, sorted
        /// ordinally so both sides list them in the same order. Null lists count as empty.
        /// </summary>
        public static List<string> Missing(IList<string> required, IList<string> local)
        {
            var available = new HashSet<string>(StringComparer.Ordinal);
            if (local != null)
                foreach (var e in local) if (!string.IsNullOrEmpty(e)) available.Add(e);
            var missing = new List<string>();
            if (required != null)
                foreach (var e in required)
                    if (!string.IsNullOrEmpty(e) && !available.Contains(e)
                        && !missing.Contains(e)) missing.Add(e);
            missing.Sort(StringComparer.Ordinal);
            return missing;
        }
    }

    /// <summary>
    /// Encodes the 16-byte message that names a projectile template by catalog id: magic, type,
    /// revision, owner at 6, catalog id at 8 and fingerprint at 12.
    /// </summary>
    public static class ProjectileDescriptorWire
    {
        public enum DescriptorError
        {
            None,
            NullOrShort,
            WrongType,
            WrongRevision,
            CatalogId
        }
        public const byte MsgEnemyTerminalDefinition = 21;
        public const int TerminalDefinitionSize = 16;

        public static byte[] BuildTerminalDefinition(uint magic, byte revision, ushort owner,
            uint catalogId, uint fingerprint)
        {
            // Id 0 is IdOf's not-found value, so no packet is built for it.
            if (catalogId == 0u) return null;
            var packet = new byte[TerminalDefinitionSize];
            Array.Copy(BitConverter.GetBytes(magic), 0, packet, 0, 4);
            packet[4] = MsgEnemyTerminalDefinition; packet[5] = revision;
            Array.Copy(BitConverter.GetBytes(owner), 0, packet, 6, 2);
            Array.Copy(BitConverter.GetBytes(catalogId), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(fingerprint), 0, packet, 12, 4);
            return packet;
        }

        public static bool ValidateTerminalDefinition(byte[] data, byte revision, out ushort owner,
            out uint catalogId, out uint fingerprint, out DescriptorError error)
        {
            return ValidateTerminalDefinitionRange(data, 0, data == null ? 0 : data.Length,
                revision, out owner, out catalogId, out fingerprint, out error);
        }

        /// <summary>
        /// Reads a message embedded at start; packetLength must be exactly TerminalDefinitionSize.
        /// </summary>
        internal static bool ValidateTerminalDefinitionRange(byte[] data, int start,
            int packetLength, byte revision, out ushort owner,
            out uint catalogId, out uint fingerprint, out DescriptorError error)
        {
            owner = 0; catalogId = 0; fingerprint = 0;
            if (data == null || packetLength != TerminalDefinitionSize) { error = DescriptorError.NullOrShort; return false; }
            if (data[start + 4] != MsgEnemyTerminalDefinition) { error = DescriptorError.WrongType; return false; }
            if (data[start + 5] != revision) { error = DescriptorError.WrongRevision; return false; }
            owner = BitConverter.ToUInt16(data, start + 6);
            catalogId = BitConverter.ToUInt32(data, start + 8);
            fingerprint = BitConverter.ToUInt32(data, start + 12);
            if (catalogId == 0) { error = DescriptorError.CatalogId; return false; }
            error = DescriptorError.None; return true;
        }

        // This convenience form validates length, type, revision, and catalog id.
        public static bool ValidateShape(byte[] data, byte revision)
        {
            ushort owner; uint a, b; DescriptorError error;
            return ValidateTerminalDefinition(data, revision, out owner, out a, out b, out error);
        }
    }

    /// <summary>
    /// Decides what happens to a projectile datagram whose template may not have been resolved yet.
    /// </summary>
    public static class PendingProjectilePolicy
    {
        public enum Decision { Retry, DropTemplateMissing, DropOverflow }
        // A datagram may race its catalog chunk.
        public const float TemplateDeadlineSeconds = 1.5f;
        public const int PendingCapacity = 512;
        /// <summary>
        /// Checks run in order: a resolved template always retries, then overflow, then age. With
        /// 513 pending the result is DropOverflow at any age. With 10 pending, age 1.5 still
        /// retries and age 1.6 is dropped; both limits use a strict greater-than.
        /// </summary>
        public static Decision Decide(bool templateResolved, float ageSeconds, int pendingCount)
        {
            if (templateResolved) return Decision.Retry;
            if (pendingCount > PendingCapacity) return Decision.DropOverflow;
            if (ageSeconds > TemplateDeadlineSeconds) return Decision.DropTemplateMissing;
            return Decision.Retry;
        }
    }

    /// <summary>
    /// Component on a one-shot sound object; it destroys its own GameObject after the sound engine
    /// reports the event has ended.
    /// </summary>
    sealed class ProjectileDestroyAudioEmitter : MonoBehaviour
    {
        internal List<GameObject> activeEmitters;
        volatile bool ended;

        /// <summary>
        /// Wwise end-of-event callback. The cookie must be the emitter component itself, and the
        /// flag is only read later by Update.
        /// </summary>
        internal static void OnEnded(object cookie, AkCallbackType type,
            AkCallbackInfo info)
        {
            ((ProjectileDestroyAudioEmitter)cookie).ended = true;
        }

        void Update()
        {
            // Destruction is deferred to the next Update, so the callback itself never destroys
            // the object.
            if (ended) UnityEngine.Object.Destroy(gameObject);
        }
        void OnDestroy()
        {
            // Keeps the owner's list of live emitters in step; activeEmitters must be assigned
            // before the object is destroyed.
            activeEmitters.Remove(gameObject);
        }
    }

    /// <summary>
    /// Throttles projectile-destroy sounds in two ways. It caps how many play in a fixed time
    /// window, and it drops a repeat in the same 2-unit cell within 40 ms. Only accepted sounds
    /// count or are remembered.
    /// </summary>
    sealed class ProjectileDestroyAudioBurstLimiter
    {
        internal const float CellSize = 2f;
        internal const double SpatialCoalesceSeconds = 0.04;

        internal const double WindowSeconds = 0.05;
        internal const int RingCapacity = 16;
        readonly int maxPerWindow;
        double windowStart = double.NegativeInfinity;
        int windowCount;
        int cursor = 0;
        readonly Slot[] ring = new Slot[RingCapacity];
        struct Slot { internal int CellX, CellY; internal double At; internal bool Active; }

        /// <summary>
        /// Tuning: the plug-in's limiters allow 6 sounds a window.
        /// </summary>
        internal ProjectileDestroyAudioBurstLimiter() : this(6) { }

        internal ProjectileDestroyAudioBurstLimiter(int maxPerWindow)
        {
            // Values of zero or less become 1, so at least one sound per window always passes.
            this.maxPerWindow = maxPerWindow > 0 ? maxPerWindow : 1;
        }

        /// <summary>
        /// Stopwatch ticks divided by ticks per second give a monotonic clock in seconds.
        /// </summary>
        internal static double MonotonicSeconds()
        {
            return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
        }

        internal bool Allow(double nowSeconds, float posX, float posY)
        {
            if (double.IsNaN(nowSeconds) || double.IsInfinity(nowSeconds)) return false;
            // The window is fixed, not sliding: it starts at the first call after expiry, and time
            // going backwards also restarts it.
            if (windowStart == double.NegativeInfinity || nowSeconds < windowStart ||
                nowSeconds - windowStart >= WindowSeconds)
            { windowStart = nowSeconds; windowCount = 0; }
            if (windowCount >= maxPerWindow) return false;
            // Floor division puts negative coordinates in their own cell: (3.9, -0.1) falls in
            // cell (1, -1).
            int cx = (int)Math.Floor(posX / CellSize);
            int cy = (int)Math.Floor(posY / CellSize);
            // Only the last sixteen accepted sounds are remembered; older ones are overwritten in
            // ring order.
            for (int i = 0; i < RingCapacity; i++)
            {
                Slot slot = ring[i];
                if (slot.Active && slot.CellX == cx && slot.CellY == cy &&
                    nowSeconds >= slot.At && nowSeconds - slot.At < SpatialCoalesceSeconds)
                    return false;
            }
            ring[cursor].CellX = cx; ring[cursor].CellY = cy;
            ring[cursor].At = nowSeconds; ring[cursor].Active = true;
            cursor = (cursor + 1) % RingCapacity;
            windowCount++;
            return true;
        }

        /// <summary>
        /// Resets both window and ring state, so the next call starts a fresh window.
        /// </summary>
        internal void Clear()
        {
            Array.Clear(ring, 0, ring.Length); cursor = 0;
            windowStart = double.NegativeInfinity; windowCount = 0;
        }
    }

    /// <summary>
    /// Fixed 24-byte projectile-destroy sound message. It has its own magic at 0, type at 4, a zero
    /// byte at 5, a one at 6, revision at 7, projectile id at 8 and three position floats at 12 to
    /// 23.
    /// </summary>
    internal static class ProjectileDestroyAudioWire
    {
        internal const byte Message = 103;
        internal const int Size = 24;
        internal const string EventName = "Play_BOSS_lichC_zap_01";
        const uint Magic = 1296520261u;

        internal static byte[] Build(uint projectileId, float positionX, float positionY,
            float positionZ, byte revision)
        {
            var packet = new byte[Size];
            Buffer.BlockCopy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = Message; packet[6] = 1; packet[7] = revision;
            Buffer.BlockCopy(BitConverter.GetBytes(projectileId), 0, packet, 8, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(positionX), 0, packet, 12, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(positionY), 0, packet, 16, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(positionZ), 0, packet, 20, 4);
            return packet;
        }

        internal static bool Valid(byte[] packet, byte revision)
        {
            return ValidRange(packet, 0, packet == null ? 0 : packet.Length, revision);
        }

        /// <summary>
        /// Reads a message embedded at start. The projectile id must be non-zero and every
        /// coordinate finite.
        /// </summary>
        internal static bool ValidRange(byte[] packet, int start, int packetLength, byte revision)
        {
            if (packet == null || packetLength != Size || BitConverter.ToUInt32(packet, start) != Magic
                || packet[start + 4] != Message || packet[start + 5] != 0 || packet[start + 6] != 1
                || packet[start + 7] != revision || BitConverter.ToUInt32(packet, start + 8) == 0)
                return false;
            // Offsets 12, 16 and 20 cover the X, Y and Z floats.
            for (int offset = 12; offset < Size; offset += 4)
            {
                float value = BitConverter.ToSingle(packet, start + offset);
                if (float.IsNaN(value) || float.IsInfinity(value)) return false;
            }
            return true;
        }
    }
}
