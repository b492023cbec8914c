using System;
using System.Collections.Generic;
using System.Text;

namespace EtgMultiplayer
{
    /// <summary>
    /// Unity objects that other mods register under stable external keys. Keys are stored in
    /// normalized form (TryNormalizeKey), each with its 64-bit digest (ComputeDigest), so a peer can
    /// name an asset by key or, when the key is too long to send, by digest.
    /// </summary>
    public sealed class CompatVisualAssetRegistry
    {
        private readonly Dictionary<string, UnityEngine.Object> byKey =
            new Dictionary<string, UnityEngine.Object>(StringComparer.Ordinal);
        private readonly Dictionary<UnityEngine.Object, string> byAsset =
            new Dictionary<UnityEngine.Object, string>(ReferenceComparer.Instance);
        private readonly Dictionary<ulong, string> byDigest = new Dictionary<ulong, string>();

        public int Count { get { return byKey.Count; } }

        /// <summary>
        /// Folds ASCII A-Z to lowercase and then requires a stable key as the persistent visual
        /// registry defines it (CompatPersistentVisualAssetRegistry.IsValidStableKey), so
        /// "MyMod:Halo" becomes "mymod:halo".
        /// </summary>
        public static bool TryNormalizeKey(string key, out string normalized)
        {
            normalized = null;
            if (key == null) return false;
            char[] chars = key.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (chars[i] >= 'A' && chars[i] <= 'Z') chars[i] = (char)(chars[i] + 32);
            string folded = new string(chars);
            if (!CompatPersistentVisualAssetRegistry.IsValidStableKey(folded)) return false;
            normalized = folded;
            return true;
        }

        /// <summary>
        /// 64-bit FNV-1a over the key's UTF-8 bytes with ASCII A-Z folded to lowercase, the same
        /// digest the attached-VFX byte lookup computes from a packet.
        /// </summary>
        public static ulong ComputeDigest(string key)
        {
            ulong value = 14695981039346656037UL;
            if (key == null) return value;
            byte[] bytes = Encoding.UTF8.GetBytes(key);
            for (int i = 0; i < bytes.Length; i++)
            {
                byte character = bytes[i];
                if (character >= 65 && character <= 90) character += 32;
                value ^= character;
                value *= 1099511628211UL;
            }
            return value;
        }

        /// <summary>
        /// Registering the same key and asset again returns true. It returns false and changes
        /// nothing for an invalid key, a key or asset already bound elsewhere, or a key whose digest
        /// another key already holds.
        /// </summary>
        public bool Register(string key, UnityEngine.Object asset)
        {
            string normalized;
            if (ReferenceEquals(asset, null) || !TryNormalizeKey(key, out normalized)) return false;
            UnityEngine.Object existing;
            if (byKey.TryGetValue(normalized, out existing)) return ReferenceEquals(existing, asset);
            string existingKey;
            if (byAsset.TryGetValue(asset, out existingKey)) return string.Equals(existingKey, normalized, StringComparison.Ordinal);
            ulong digest = ComputeDigest(normalized);
            if (byDigest.ContainsKey(digest)) return false;
            byKey.Add(normalized, asset);
            byAsset.Add(asset, normalized);
            byDigest.Add(digest, normalized);
            return true;
        }

        public bool TryResolve(string key, out UnityEngine.Object asset)
        {
            asset = null;
            string normalized;
            return TryNormalizeKey(key, out normalized) && byKey.TryGetValue(normalized, out asset);
        }

        /// <summary>False also when the registered asset is not a T.</summary>
        public bool TryResolve<T>(string key, out T asset) where T : UnityEngine.Object
        {
            UnityEngine.Object found;
            asset = TryResolve(key, out found) ? found as T : null;
            return !ReferenceEquals(asset, null);
        }

        /// <summary>The normalized key the asset was registered under.</summary>
        public bool TryGetKey(UnityEngine.Object asset, out string key)
        {
            key = null;
            return !ReferenceEquals(asset, null) && byAsset.TryGetValue(asset, out key);
        }

        /// <summary>The digest of a registered key.</summary>
        public bool TryGetDigest(string key, out ulong digest)
        {
            digest = 0;
            string normalized;
            if (!TryNormalizeKey(key, out normalized) || !byKey.ContainsKey(normalized)) return false;
            digest = ComputeDigest(normalized);
            return true;
        }

        public bool TryResolveDigest(ulong digest, out UnityEngine.Object asset)
        {
            asset = null;
            string key;
            return byDigest.TryGetValue(digest, out key) && byKey.TryGetValue(key, out asset);
        }

        public bool TryResolveDigest<T>(ulong digest, out T asset) where T : UnityEngine.Object
        {
            UnityEngine.Object found;
            asset = TryResolveDigest(digest, out found) ? found as T : null;
            return !ReferenceEquals(asset, null);
        }

        private sealed class ReferenceComparer : IEqualityComparer<UnityEngine.Object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(UnityEngine.Object x, UnityEngine.Object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(UnityEngine.Object obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
        }
    }
}
