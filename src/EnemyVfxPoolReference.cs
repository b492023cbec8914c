/*
 * Lets a pooled VFX instance null out its own entries in a list that refers to it; SpawnedObjects
 * is a reflection handle on the private m_spawnedObjects field of VFXComplex.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    // Clears this object's slot in the owning list when the pooled VFX instance despawns.
    internal sealed class EnemyVfxPoolReference : MonoBehaviour
    {
        internal static readonly FieldInfo SpawnedObjects =
            AccessTools.Field(typeof(VFXComplex), "m_spawnedObjects");

        internal List<GameObject> references;

        void OnDespawned()
        {
            // The list is dropped after one pass, so any later despawn call returns here without
            // touching it.
            if (references == null) return;
            for (int i = 0; i < references.Count; i++)
            {
                if (object.ReferenceEquals(references[i], gameObject))
                {
                    references[i] = null;
                }
            }
            references = null;
        }
    }
}
