using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// The default world-point VFX resolver: a one-to-one map between stable keys
    /// (CompatWorldPointVfxWire.IsValidStableKey) and local prefabs.
    /// </summary>
    public sealed class CompatWorldPointVfxRegistry : ICompatWorldPointVfxResolver
    {
        private readonly Dictionary<string, GameObject> byKey = new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private readonly Dictionary<GameObject, string> byPrefab = new Dictionary<GameObject, string>(ReferenceComparer.Instance);

        /// <summary>
        /// Registering the same key and prefab again returns true. It returns false and changes
        /// nothing when the key is bound to another prefab, or the prefab to another key.
        /// </summary>
        public bool Register(string stableKey, GameObject prefab)
        {
            if (ReferenceEquals(prefab, null) || !CompatWorldPointVfxWire.IsValidStableKey(stableKey)) return false;
            GameObject existing;
            if (byKey.TryGetValue(stableKey, out existing)) return ReferenceEquals(existing, prefab);
            string existingKey;
            if (byPrefab.TryGetValue(prefab, out existingKey)) return string.Equals(existingKey, stableKey, StringComparison.Ordinal);
            byKey.Add(stableKey, prefab);
            byPrefab.Add(prefab, stableKey);
            return true;
        }

        /// <summary>A prefab destroyed since registration does not resolve.</summary>
        public bool TryResolvePrefab(string stableKey, out GameObject prefab)
        {
            prefab = null;
            if (stableKey == null || !byKey.TryGetValue(stableKey, out prefab)) return false;
            if (prefab == null) { prefab = null; return false; }
            return true;
        }

        public bool TryGetStableKey(GameObject prefab, out string stableKey)
        {
            stableKey = null;
            return !ReferenceEquals(prefab, null) && byPrefab.TryGetValue(prefab, out stableKey);
        }

        private sealed class ReferenceComparer : IEqualityComparer<GameObject>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(GameObject x, GameObject y) { return ReferenceEquals(x, y); }
            public int GetHashCode(GameObject obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
        }
    }
}
