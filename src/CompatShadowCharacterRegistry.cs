using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Exact registered custom-character prefabs. An unknown identity must not
    /// silently become an arbitrary local prefab.
    /// </summary>
    internal sealed class CompatShadowCharacterRegistry
    {
        private readonly Dictionary<int, GameObject> prefabs = new Dictionary<int, GameObject>();

        /// <summary>
        /// Binds a prefab to its custom-character identity. The prefab must carry
        /// a PlayerController; a second, different prefab for the same identity is refused.
        /// </summary>
        internal bool Register(int characterIdentity, GameObject prefab)
        {
            if (!CompatShadowCharacter.IsCustomIdentity(characterIdentity))
                return false;
            if (prefab == null || prefab.GetComponent<PlayerController>() == null)
                return false;
            GameObject existing;
            // Registering the same prefab again succeeds. A different prefab for an identity
            // already taken is refused.
            if (prefabs.TryGetValue(characterIdentity, out existing))
                return ReferenceEquals(existing, prefab);
            prefabs.Add(characterIdentity, prefab);
            return true;
        }

        internal bool TryGet(int characterIdentity, out GameObject prefab)
        {
            prefab = null;
            if (!CompatShadowCharacter.IsCustomIdentity(characterIdentity)) return false;
            GameObject candidate;
            if (!prefabs.TryGetValue(characterIdentity, out candidate)) return false;
            // Checked again on lookup because Unity's null comparison is also true for a destroyed
            // prefab.
            if (candidate == null || candidate.GetComponent<PlayerController>() == null)
                return false;
            prefab = candidate;
            return true;
        }

        internal void Clear()
        {
            prefabs.Clear();
        }
    }
}
