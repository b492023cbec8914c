/*
 * Keeps a one-to-one registry between string keys and GoopDefinition objects and gives each its
 * wire identity: the name "compat:" plus the key, and a 64-bit FNV-1a hash. Register fills two
 * dictionaries together, one by key and one by object identity, so every lookup direction sees the
 * same entries. The sending side uses TryGetWireIdentity, and the receiving side uses
 * TryResolveWireEntry, which rebuilds the hash from the key and checks it against the sent value.
 * The hash depends only on the key text and a fixed domain string. Clear empties both maps
 * together.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace EtgMultiplayer
{
    /// <summary>Registered GoopDefinition keys; wire name compat:&lt;key&gt; with FNV-1a 64 content hash.</summary>
    internal sealed class CompatCustomGoopRegistry
    {
        internal const string WirePrefix = "compat:";
        /// <summary>
        /// With the 7-character prefix this caps a wire name at 64 characters.
        /// </summary>
        internal const int MaxKeyBytes = 57;

        private readonly Dictionary<string, Entry> byKey = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// The reference comparer keys this map by object identity, so two distinct definitions
        /// that compare equal still count as separate entries.
        /// </summary>
        private readonly Dictionary<GoopDefinition, Entry> byDefinition =
            new Dictionary<GoopDefinition, Entry>(ReferenceComparer.Instance);

        private sealed class Entry
        {
            public readonly string Key;
            public readonly string WireName;
            public readonly ulong ContentHash;
            public readonly GoopDefinition Definition;

            public Entry(string key, string wireName, ulong contentHash, GoopDefinition definition)
            {
                Key = key;
                WireName = wireName;
                ContentHash = contentHash;
                Definition = definition;
            }
        }

        internal int Count => byKey.Count;

        internal static bool IsWireKey(string wireName)
        {
            return wireName != null && wireName.StartsWith(WirePrefix, StringComparison.Ordinal);
        }

        internal static bool IsValidKey(string key)
        {
            if (key == null) return false;
            int len = key.Length;
            // Keys must be namespace:name with exactly one colon and only ASCII letters, digits,
            // '.', '-' and '_'. Example: "mymod:acid_goop" passes, while ".a:b", "a:b." and
            // "a..b:c" fail.
            if (len < 3 || len > MaxKeyBytes) return false;

            int colon = -1;
            for (int i = 0; i < len; i++)
            {
                char c = key[i];
                if (c == ':')
                {
                    if (colon >= 0) return false;
                    colon = i;
                    continue;
                }
                if (c >= 'a' && c <= 'z') continue;
                if (c >= 'A' && c <= 'Z') continue;
                if (c >= '0' && c <= '9') continue;
                if (c == '.' || c == '-' || c == '_') continue;
                return false;
            }

            // A colon of -1 means none was found and 0 means an empty namespace, so both fail
            // here, as does an empty name after the colon.
            if (colon <= 0 || colon == len - 1) return false;
            if (key[0] == '.' || key[colon - 1] == '.') return false;
            if (key[colon + 1] == '.' || key[len - 1] == '.') return false;
            if (key.IndexOf("..", StringComparison.Ordinal) >= 0) return false;

            // A colon at index 6 or 7 together with these prefixes means the namespace is exactly
            // "compat" or "journal", and keys in those namespaces cannot be registered.
            if (colon == 6 && key.StartsWith(WirePrefix, StringComparison.Ordinal)) return false;
            if (colon == 7 && key.StartsWith("journal:", StringComparison.Ordinal)) return false;
            return true;
        }

        internal static ulong ComputeWireContentHash(string key)
        {
            // These are the standard 64-bit FNV-1a offset basis and prime.
            const ulong Offset = 14695981039346656037UL;
            const ulong Prime = 1099511628211UL;
            ulong hash = Offset;
            // Mixing in this domain string, NUL terminator included, before the key keeps these
            // hashes apart from plain FNV-1a hashes of the same text.
            const string Domain = "compat-goop-v1\0";
            for (int i = 0; i < Domain.Length; i++)
            {
                hash ^= (byte)Domain[i];
                hash *= Prime;
            }

            for (int i = 0; i < key.Length; i++)
            {
                // Each char is cast to a byte, which loses nothing for keys that passed IsValidKey
                // because those are ASCII only.
                hash ^= (byte)key[i];
                hash *= Prime;
            }
            // A computed zero is changed to 1, so a real hash never equals the 0 that
            // TryGetWireIdentity reports on failure.
            return hash == 0UL ? 1UL : hash;
        }

        internal bool Register(string key, GoopDefinition definition)
        {
            if (definition == null || !IsValidKey(key)) return false;
            // Registering the same key with the same object again returns true and changes
            // nothing; the same key with another object returns false.
            if (byKey.TryGetValue(key, out Entry existing))
            {
                return ReferenceEquals(existing.Definition, definition);
            }
            // A definition already filed under a different key is refused, which keeps the two
            // maps one-to-one.
            if (byDefinition.ContainsKey(definition)) return false;

            string wire = WirePrefix + key;
            ulong hash = ComputeWireContentHash(key);
            var entry = new Entry(key, wire, hash, definition);
            // Both maps are filled only after every check has passed, so they never go out of
            // step.
            byKey.Add(key, entry);
            byDefinition.Add(definition, entry);
            return true;
        }

        internal bool TryGetKey(GoopDefinition definition, out string key)
        {
            key = null;
            // The empty-map test returns early before the lookup is attempted.
            if (definition == null || byDefinition.Count == 0) return false;
            if (!byDefinition.TryGetValue(definition, out Entry entry)) return false;
            key = entry.Key;
            return true;
        }

        internal bool TryResolve(string key, out GoopDefinition definition)
        {
            definition = null;
            // Invalid keys are refused before the lookup, so malformed text gives false without
            // touching the map.
            if (!IsValidKey(key) || byKey.Count == 0) return false;
            if (!byKey.TryGetValue(key, out Entry entry)) return false;
            definition = entry.Definition;
            return true;
        }

        internal bool TryGetWireIdentity(GoopDefinition definition, out string wireName, out ulong contentHash)
        {
            wireName = null;
            contentHash = 0UL;
            if (definition == null || byDefinition.Count == 0) return false;
            if (!byDefinition.TryGetValue(definition, out Entry entry)) return false;
            wireName = entry.WireName;
            contentHash = entry.ContentHash;
            return true;
        }

        internal bool MatchesWireIdentity(GoopDefinition definition, string wireName, ulong contentHash)
        {
            if (definition == null || byDefinition.Count == 0) return false;
            if (!byDefinition.TryGetValue(definition, out Entry entry)) return false;
            return string.Equals(entry.WireName, wireName, StringComparison.Ordinal) &&
                   entry.ContentHash == contentHash;
        }

        internal CompatCustomGoopResolveResult TryResolveWireEntry(
            string wireName, ulong contentHash, out GoopDefinition definition)
        {
            definition = null;
            // Checks run from cheapest to most specific: prefix, key syntax, then hash. Because
            // the hash is recomputed from the key alone, a mismatch is found even for keys not
            // registered here.
            if (!IsWireKey(wireName)) return CompatCustomGoopResolveResult.InvalidKey;
            string key = wireName.Substring(WirePrefix.Length);
            if (!IsValidKey(key)) return CompatCustomGoopResolveResult.InvalidKey;
            if (contentHash != ComputeWireContentHash(key)) return CompatCustomGoopResolveResult.HashMismatch;
            // Only a well-formed key with a correct hash that is missing locally reports
            // Unregistered.
            if (!byKey.TryGetValue(key, out Entry entry))
            {
                return CompatCustomGoopResolveResult.Unregistered;
            }
            definition = entry.Definition;
            return CompatCustomGoopResolveResult.Resolved;
        }

        internal void Clear()
        {
            byKey.Clear();
            byDefinition.Clear();
        }

        private sealed class ReferenceComparer : IEqualityComparer<GoopDefinition>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();

            public bool Equals(GoopDefinition x, GoopDefinition y) => ReferenceEquals(x, y);

            /// <summary>
            /// RuntimeHelpers.GetHashCode ignores any overridden GetHashCode, which keeps hashing
            /// consistent with the ReferenceEquals test above.
            /// </summary>
            public int GetHashCode(GoopDefinition obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
