/*
 * Holds the envelope constants, field offsets and per-message scope rules, builds a schema
 * fingerprint, and supplies small shared helpers: a session key, a table mapping participant
 * incarnations to numeric origin bindings, and tick arithmetic that handles wraparound. ScopeOf
 * sorts inner message types into control, run or floor scope, and IsPayloadLegalInScope requires
 * the envelope's scope to equal that class. The static constructor builds the fingerprint text
 * from the revision and the schema field list, then hashes it with 64-bit FNV-1a.
 */
using System;
using System.Text;

namespace EtgMultiplayer {
    // The single source of truth for revision 255 wire primitives.
    public static class WireProtocol {
        public const byte Revision = 255;
        public const int CompatibilityRevision = 392;

        public const int EnvelopeSize = 36;
        public const int DatagramBudget = 1200;
        /// <summary>
        /// 1200 - 36 = 1164 bytes left for the inner payload.
        /// </summary>
        public const int MaxInnerPayload = DatagramBudget - EnvelopeSize;

        public const uint Magic = 1296520261;
        public const ushort ReservedMustBeZero = 0;

        public const byte MsgWorldEnvelope = 15;
        public const byte MsgEnemyTransmogrify = 31;

        /// <summary>
        /// Envelope layout: magic 0-3, type 4, scope 5, floor 6-7, epoch 8-11, session id 12-27,
        /// origin binding 28-31, inner length 32-33, reserved 34-35, for 36 bytes.
        /// </summary>
        public const int OffsetMagic = 0;
        public const int OffsetEnvelopeType = 4;
        public const int OffsetScope = 5;
        public const int OffsetFloor = 6;
        public const int OffsetSessionEpoch = 8;
        public const int OffsetWireSessionId = 12;
        public const int OffsetOriginBinding = 28;
        public const int OffsetInnerLength = 32;
        public const int OffsetReserved = 34;

        public const byte ScopeControl = 0;
        public const byte ScopeRun = 1;
        public const byte ScopeFloor = 2;
        public const byte ScopeUnknown = 255;

        /// <summary>
        /// Types that belong to a whole run. Any type in neither list is treated as floor scope.
        /// </summary>
        private static readonly byte[] RunScopedTypes = {
            108, 92, 245, 250, 235, 66, 68, 69, 75, 28, 80, 83, 84, 85, 179,
            180, 207, 86, 90, 96, 98, 99, 34, 33, 32, 158, 159, 229, 230, 231,
            232, 233, 234,
        };

        private static readonly byte[] ControlScopedTypes = {
            2, 3, 6, 7, 8, 9, 11, 12, 13, 14, 126, 131, 165, 166, 167, 168, 169,
            170, 171, 197,
        };

        private static readonly string[] SchemaFields = {
            "magic:u32", "envelopeType:u8", "scope:u8", "floor:u16",
            "sessionEpoch:u32", "wireSessionId:16B", "originBindingId:u32",
            "innerPayloadLength:u16", "reserved:u16=0",
        };

        private static readonly string fingerprint;
        private static readonly byte[] fingerprintBytes;

        /// <summary>
        /// The world envelope type itself has no scope. For example, 28 gives run, 2 gives control
        /// and 48 gives floor.
        /// </summary>
        public static byte ScopeOf(byte innerType) {
            if (innerType == MsgWorldEnvelope) {
                return ScopeUnknown;
            }
            for (int i = 0; i < RunScopedTypes.Length; i++) {
                if (RunScopedTypes[i] == innerType) {
                    return ScopeRun;
                }
            }
            for (int i = 0; i < ControlScopedTypes.Length; i++) {
                if (ControlScopedTypes[i] == innerType) {
                    return ScopeControl;
                }
            }
            return ScopeFloor;
        }

        public static bool IsKnownScope(byte scope) {
            return scope == ScopeControl || scope == ScopeRun || scope == ScopeFloor;
        }

        /// <summary>
        /// For a known scope this comes down to scope == ScopeOf(innerType); the world envelope
        /// type is never legal. Type 2 sent in floor scope fails.
        /// </summary>
        public static bool IsPayloadLegalInScope(byte innerType, byte scope) {
            if (!IsKnownScope(scope)) {
                return false;
            }
            byte actual = ScopeOf(innerType);
            if (actual == ScopeUnknown) {
                return false;
            }
            if (actual == ScopeControl) {
                return scope == ScopeControl;
            }
            if (actual == ScopeRun) {
                return scope == ScopeRun;
            }
            return scope == ScopeFloor;
        }

        public static bool IsRunScopedType(byte innerType) {
            return ScopeOf(innerType) == ScopeRun;
        }

        public static Guid OriginKey(uint binding) {
            // The binding fills the first 32-bit field, with its bits kept through the int cast,
            // and the other fields are fixed, so each binding maps to its own Guid every time.
            return new Guid((int) binding, unchecked((short) 0x524F), 0x4749,
                0, 0, 0, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// Runs once before first use. It builds text such as
        /// "etgm-wire-v255|magic:u32,envelopeType:u8,...", so changing Revision or SchemaFields
        /// changes the fingerprint.
        /// </summary>
        static WireProtocol() {
            var builder = new StringBuilder();
            builder.Append("etgm-wire-v").Append(Revision).Append('|');
            for (int i = 0; i < SchemaFields.Length; i++) {
                if (i > 0) {
                    builder.Append(',');
                }
                builder.Append(SchemaFields[i]);
            }
            fingerprint = builder.ToString();

            // 64-bit FNV-1a over the string's UTF-16 char values, one char at a time rather than
            // one byte at a time.
            ulong hash = 14695981039346656037UL;
            for (int i = 0; i < fingerprint.Length; i++) {
                hash ^= fingerprint[i];
                hash *= 1099511628211UL;
            }
            // BitConverter uses the machine's byte order, and SchemaFingerprintHash reads the
            // bytes back the same way, so the hash round-trips.
            fingerprintBytes = BitConverter.GetBytes(hash);
        }

        public static string SchemaFingerprint {
            get { return fingerprint; }
        }

        public static byte[] SchemaFingerprintBytes() {
            // Returns a copy so that callers cannot change the stored fingerprint.
            var result = new byte[fingerprintBytes.Length];
            Array.Copy(fingerprintBytes, result, result.Length);
            return result;
        }

        public static ulong SchemaFingerprintHash {
            get { return BitConverter.ToUInt64(fingerprintBytes, 0); }
        }
    }

    /// <summary>
    /// Identifies a wire session together with its epoch. IsValid needs a non-empty id and a
    /// nonzero epoch.
    /// </summary>
    public struct WireSessionKey : IEquatable<WireSessionKey> {
        public Guid WireSessionId;
        public uint SessionEpoch;

        public WireSessionKey(Guid wireSessionId, uint sessionEpoch) {
            WireSessionId = wireSessionId;
            SessionEpoch = sessionEpoch;
        }

        public bool IsValid {
            get { return WireSessionId != Guid.Empty && SessionEpoch != 0; }
        }

        public bool Equals(WireSessionKey other) {
            return WireSessionId.Equals(other.WireSessionId) && SessionEpoch == other.SessionEpoch;
        }

        public override bool Equals(object obj) {
            return obj is WireSessionKey && Equals((WireSessionKey) obj);
        }

        public override int GetHashCode() {
            return WireSessionId.GetHashCode() ^ (int) SessionEpoch;
        }

        public override string ToString() {
            return ShortId(WireSessionId) + "/" + SessionEpoch;
        }

        public static string ShortId(Guid value) {
            string text = value.ToString("N");
            // The "N" format gives 32 hex digits; only the first 8 are kept for short display.
            return text.Length < 8 ? text : text.Substring(0, 8);
        }
    }

    /// <summary>
    /// Keeps two views of the same pairs: a list for lookups by participant and incarnation, and a
    /// dictionary for lookups by binding. Bind, Release and Clear update both.
    /// </summary>
    public sealed class OriginBindingTable {
        private struct Entry {
            public Guid Participant;
            public Guid Incarnation;
            public uint Binding;
        }

        private readonly System.Collections.Generic.List<Entry> entries =
            new System.Collections.Generic.List<Entry>();
        private readonly System.Collections.Generic.Dictionary<uint, Entry> byBinding =
            new System.Collections.Generic.Dictionary<uint, Entry>();
        /// <summary>
        /// 0 means "no binding", so numbering starts at 1. After uint.MaxValue is handed out,
        /// unchecked arithmetic wraps the counter to 0 and the table reports exhaustion.
        /// </summary>
        private uint nextBinding = 1;
        /// <summary>
        /// Counts Bind calls refused after exhaustion; Clear does not reset it.
        /// </summary>
        private long exhausted;

        public int Count {
            get { return entries.Count; }
        }

        public uint NextBinding {
            get { return nextBinding; }
        }

        public long ExhaustedCount {
            get { return exhausted; }
        }

        public bool IsExhausted {
            get { return nextBinding == 0; }
        }

        /// <summary>
        /// Empty Guids give 0. A pair that is already present gets its existing binding back
        /// through a linear scan. A released binding is not issued again, because nextBinding only
        /// grows until Clear.
        /// </summary>
        public uint Bind(Guid participant, Guid incarnation) {
            if (participant == Guid.Empty || incarnation == Guid.Empty) {
                return 0;
            }
            for (int i = 0; i < entries.Count; i++) {
                if (entries[i].Participant == participant && entries[i].Incarnation == incarnation) {
                    return entries[i].Binding;
                }
            }
            if (nextBinding == 0) {
                exhausted++;
                return 0;
            }
            var entry = new Entry { Participant = participant, Incarnation = incarnation, Binding = nextBinding };
            entries.Add(entry);
            byBinding[entry.Binding] = entry;
            nextBinding++;
            return entry.Binding;
        }

        public bool TryResolve(uint binding, out Guid participant, out Guid incarnation) {
            participant = Guid.Empty;
            incarnation = Guid.Empty;
            Entry entry;
            // Binding 0 is never stored, so it always fails.
            if (binding == 0 || !byBinding.TryGetValue(binding, out entry)) {
                return false;
            }
            participant = entry.Participant;
            incarnation = entry.Incarnation;
            return true;
        }

        public uint BindingOf(Guid participant, Guid incarnation) {
            // Linear scan that returns 0 when the pair is absent; it never creates a binding.
            for (int i = 0; i < entries.Count; i++) {
                if (entries[i].Participant == participant && entries[i].Incarnation == incarnation) {
                    return entries[i].Binding;
                }
            }
            return 0;
        }

        /// <summary>
        /// Removes the binding from both the dictionary and the list. An unknown binding or 0
        /// returns false.
        /// </summary>
        public bool Release(uint binding) {
            if (binding == 0 || !byBinding.ContainsKey(binding)) {
                return false;
            }
            byBinding.Remove(binding);
            for (int i = 0; i < entries.Count; i++) {
                if (entries[i].Binding == binding) {
                    entries.RemoveAt(i);
                    break;
                }
            }
            return true;
        }

        public void Clear() {
            entries.Clear();
            byBinding.Clear();
            // Restarts numbering at 1, so bindings issued before the clear can be issued again.
            nextBinding = 1;
        }
    }

    public struct SourceTickCodec {
        public const uint MaxPlausibleGapMs = 60000;

        public static bool IsNewer(uint candidate, uint reference) {
            // The candidate is newer when it is less than 2^31 ahead after wraparound. Candidate 5
            // against reference 0xFFFFFFF0 gives a difference of 21, so it is newer.
            return candidate != reference && (int) (candidate - reference) > 0;
        }

        public static uint ForwardDistance(uint newer, uint older) {
            // Wraps modulo 2^32; the example above gives 21.
            return unchecked(newer - older);
        }

        /// <summary>
        /// The first tick seeds the value. Each later tick must be newer than the low 32 bits, and
        /// its forward distance is added so the total keeps growing past 2^32. From 0xFFFFFFF0,
        /// tick 5 adds 21 to reach 4294967301; an older or equal tick returns false and changes
        /// nothing.
        /// </summary>
        public static bool Advance(ref ulong unwrappedMs, ref bool hasUnwrapped, uint tick) {
            if (!hasUnwrapped) {
                unwrappedMs = tick;
                hasUnwrapped = true;
                return true;
            }
            uint reference = (uint) unwrappedMs;
            if (!IsNewer(tick, reference)) {
                return false;
            }
            unwrappedMs += ForwardDistance(tick, reference);
            return true;
        }
    }
}
