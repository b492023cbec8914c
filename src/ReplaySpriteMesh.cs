/*
 * Keeps one cache entry per key in a dictionary the caller owns. For creates the entry lazily on
 * first use, and Apply does the comparison and the write.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    // Cache a reusable sprite's last perpendicular, rotation and scale state
    // and reapply the perpendicular flag only when any of them changes.
    internal sealed class ReplaySpriteMesh
    {
        private tk2dBaseSprite owner; private Quaternion rotation; private Vector3 scale;
        /// <summary>
        /// A null owner never equals a live sprite, so the next Apply after Reset always writes the
        /// flag.
        /// </summary>
        internal void Reset() { owner = null; rotation = default(Quaternion); scale = Vector3.zero; }
        public static ReplaySpriteMesh For<TKey>(Dictionary<TKey, ReplaySpriteMesh> meshes, TKey key)
        {
            ReplaySpriteMesh mesh;
            if (!meshes.TryGetValue(key, out mesh))
                meshes.Add(key, mesh = new ReplaySpriteMesh());
            return mesh;
        }
        public void Apply(tk2dBaseSprite sprite, bool perpendicular)
        {
            bool current = sprite.IsPerpendicular; Transform transform = sprite.transform; Quaternion rotation = transform.rotation; Vector3 scale = transform.lossyScale;
            // The comparison is exact, per component. Any change to world rotation or lossy scale,
            // however small, triggers a write, as do a different sprite or a flag altered
            // elsewhere; the write also refreshes the cache.
            if (current != perpendicular || owner != sprite || this.rotation.x != rotation.x || this.rotation.y != rotation.y || this.rotation.z != rotation.z || this.rotation.w != rotation.w || this.scale.x != scale.x || this.scale.y != scale.y || this.scale.z != scale.z)
            { sprite.IsPerpendicular = perpendicular; owner = sprite; this.rotation = rotation; this.scale = scale; }
        }
    }
}
