/*
 * Two renderer components that change how a renderer is drawn and later put it back.
 * OwnedPresentationMaterial gives a renderer its own copy of a material, remembers the material it
 * replaced, and on release restores that material if the copy is still shown, then destroys the
 * copy. ScopedPresentationTint sets _OverrideColor through a property block for one scope object,
 * for clamped tk2d sprites swapping in a copy with brightness clamping turned off, and on End or
 * disable restores the earlier property block and material. Each component is added once per
 * renderer and reused by later calls.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    internal sealed class OwnedPresentationMaterial : MonoBehaviour
    {
        private Renderer owner;
        private Material baseline;
        private Material owned;
        /// <summary>
        /// When true the copy is released as soon as the component is disabled, not only when it is
        /// destroyed.
        /// </summary>
        private bool pooled;

        internal static Material Get(Renderer renderer, bool pooled = false)
        {
            return renderer == null ? null : Copy(renderer, renderer.sharedMaterial, pooled);
        }

        internal static Material Copy(Renderer renderer, Material source, bool pooled = false)
        {
            if (renderer == null || source == null) return null;
            OwnedPresentationMaterial marker = renderer.GetComponent<OwnedPresentationMaterial>();
            if (marker == null) marker = renderer.gameObject.AddComponent<OwnedPresentationMaterial>();
            // A repeat call for a renderer already showing its own copy returns that copy instead
            // of making another.
            if (marker.owned == source && renderer.sharedMaterial == source) return source;
            // The copy is made before Release because source can be the previous copy that Release
            // destroys.
            Material material = new Material(source);
            marker.Release();
            marker.owner = renderer;
            // Read after Release, which has already put the earlier baseline back if the old copy
            // was showing, so the baseline stays the material from before any copy rather than an
            // older copy.
            marker.baseline = renderer.sharedMaterial;
            marker.owned = material;
            marker.pooled = pooled;
            renderer.sharedMaterial = material;
            return material;
        }

        /// <summary>
        /// When destination shows the copy owned by source, gives destination its own pooled copy
        /// and hands it source's baseline, so releasing destination restores the original material
        /// rather than the shared copy.
        /// </summary>
        internal static void PreserveBorrowedMaterial(Renderer source, Renderer destination)
        {
            if (source == null || destination == null) return;
            OwnedPresentationMaterial marker = source.GetComponent<OwnedPresentationMaterial>();
            if (marker != null && marker.owned != null && destination.sharedMaterial == marker.owned)
            {
                Copy(destination, marker.owned, true);
                destination.GetComponent<OwnedPresentationMaterial>().baseline = marker.baseline;
            }
        }

        private void Release()
        {
            if (owned != null)
            {
                // The baseline is put back only if the renderer still shows this copy, so a
                // material set by another writer meanwhile is left in place.
                if (owner != null && owner.sharedMaterial == owned) owner.sharedMaterial = baseline;
                UnityEngine.Object.Destroy(owned);
            }
            owner = null;
            baseline = null;
            owned = null;
        }

        private void OnDisable() { if (pooled) Release(); }
        private void OnDestroy() { Release(); }
    }

    internal sealed class ScopedPresentationTint : MonoBehaviour
    {
        /// <summary>
        /// Scratch block reused by every Paint and cleared afterwards; previousColors is per
        /// instance and holds the block captured in Begin.
        /// </summary>
        private static readonly MaterialPropertyBlock colors = new MaterialPropertyBlock();
        private readonly MaterialPropertyBlock previousColors = new MaterialPropertyBlock();
        private static class SpriteMaterialRefresh
        {
            /// <summary>
            /// Binds the non-public UpdateMaterial of tk2dBaseSprite by reflection on first use of
            /// this nested class; Release calls it so a sprite picks up a frame material that
            /// changed while the tint was active.
            /// </summary>
            internal static readonly Action<tk2dBaseSprite> Update =
                (Action<tk2dBaseSprite>)Delegate.CreateDelegate(
                    typeof(Action<tk2dBaseSprite>),
                    typeof(tk2dBaseSprite).GetMethod("UpdateMaterial", BindingFlags.Instance | BindingFlags.NonPublic));
        }
        private Renderer owner;
        private object scope;
        private Material baseline;
        private Material unclamped;
        private Material originalFrameMaterial;
        private tk2dBaseSprite sprite;
        private bool restoreMode;
        private bool replaced;

        /// <summary>
        /// Returns null, changing nothing, when the renderer's material lacks _OverrideColor. Any
        /// earlier scope on the same renderer is released first, so at most one scope is active per
        /// renderer.
        /// </summary>
        internal static ScopedPresentationTint Begin(Renderer renderer, object scope, tk2dBaseSprite flashSprite)
        {
            Material material = renderer.sharedMaterial;
            if (material == null || !material.HasProperty("_OverrideColor")) return null;
            ScopedPresentationTint owner = renderer.GetComponent<ScopedPresentationTint>();
            if (owner == null) owner = renderer.gameObject.AddComponent<ScopedPresentationTint>();
            owner.Release();
            owner.owner = renderer;
            owner.scope = scope;
            owner.baseline = renderer.sharedMaterial;
            // Capture the renderer's existing property block so Release can restore it.
            renderer.GetPropertyBlock(owner.previousColors);
            if (flashSprite != null && owner.baseline.IsKeywordEnabled("BRIGHTNESS_CLAMP_ON"))
            {
                // Remember the sprite's override state and current frame material, then
                // present with an unclamped copy of the clamped material. Release restores
                // the override flag and reconciles the frame material.
                owner.sprite = flashSprite;
                owner.restoreMode = !flashSprite.usesOverrideMaterial;
                tk2dSpriteDefinition definition = flashSprite.CurrentSprite;
                owner.originalFrameMaterial = definition == null ? null : definition.materialInst;
                if (owner.restoreMode) flashSprite.usesOverrideMaterial = true;
                owner.unclamped = new Material(owner.baseline);
                owner.unclamped.DisableKeyword("BRIGHTNESS_CLAMP_ON");
                owner.unclamped.EnableKeyword("BRIGHTNESS_CLAMP_OFF");
                renderer.sharedMaterial = owner.unclamped;
            }
            return owner;
        }

        internal void Paint(object key, Color color)
        {
            // Calls with another scope key, or after release, do nothing.
            if (!object.ReferenceEquals(scope, key) || owner == null) return;
            // The renderer no longer shows the material Begin set up, so another writer replaced
            // it: the unclamped copy is dropped, the new material becomes the baseline, and
            // replaced makes End return null instead of a material.
            if (!OwnsMaterial())
            {
                if (unclamped != null) UnityEngine.Object.Destroy(unclamped);
                unclamped = null;
                baseline = owner.sharedMaterial;
                replaced = true;
                if (baseline == null || !baseline.HasProperty("_OverrideColor"))
                {
                    Release();
                    return;
                }
            }
            // Merging into the renderer's current block keeps its other properties, and clearing
            // the scratch block keeps this color out of the next Paint.
            owner.GetPropertyBlock(colors);
            colors.SetColor("_OverrideColor", color);
            owner.SetPropertyBlock(colors);
            colors.Clear();
        }

        /// <summary>
        /// Returns the material Release chose to restore, or null for a mismatched key or when
        /// another writer replaced the material.
        /// </summary>
        internal Material End(object key)
        {
            return object.ReferenceEquals(scope, key) ? Release() : null;
        }

        private bool OwnsMaterial()
        {
            // With an unclamped copy in place the renderer should be showing that copy; otherwise
            // it should still be showing the baseline.
            return owner.sharedMaterial == (unclamped != null ? unclamped : baseline);
        }

        private Material Release()
        {
            Material restore = null;
            tk2dBaseSprite staged = null;
            if (owner != null)
            {
                // An empty captured block is restored as null, which removes the block the tint
                // set.
                owner.SetPropertyBlock(previousColors.isEmpty ? null : previousColors);
                if (OwnsMaterial())
                {
                    restore = baseline;
                    if (unclamped != null)
                    {
                        // For sprites with a material per frame the frame may have changed during
                        // the tint. In restoreMode, if the frame material at Begin was the
                        // baseline, the current frame's material is restored instead; otherwise a
                        // frame material that differs from the one at Begin marks the sprite for
                        // an UpdateMaterial refresh.
                        if (sprite != null && sprite.OverrideMaterialMode == tk2dBaseSprite.SpriteMaterialOverrideMode.SHARED_MATERIAL_PER_FRAME)
                        {
                            tk2dSpriteDefinition definition = sprite.CurrentSprite;
                            Material staging = definition == null ? null : definition.materialInst;
                            if (restoreMode)
                            {
                                sprite.usesOverrideMaterial = false;
                                if (originalFrameMaterial == baseline && staging != null) restore = staging;
                            }
                            else if (staging != null && staging != originalFrameMaterial)
                            {
                                staged = sprite;
                            }
                        }
                        owner.sharedMaterial = restore;
                    }
                }
            }
            // Also covers the paths where the material was no longer owned or the sprite is not
            // per-frame, so in restoreMode the override flag is turned off on every release.
            if (sprite != null && restoreMode) sprite.usesOverrideMaterial = false;
            if (unclamped != null) UnityEngine.Object.Destroy(unclamped);
            owner = null;
            scope = null;
            baseline = unclamped = originalFrameMaterial = null;
            sprite = null;
            restoreMode = false;
            previousColors.Clear();
            // If Paint found the material replaced by another writer, the old baseline is
            // not handed back.
            if (replaced) restore = null;
            replaced = false;
            // The refresh runs only after this component's fields are cleared.
            if (staged != null) SpriteMaterialRefresh.Update(staged);
            return restore;
        }
        private void OnDisable() { Release(); }
        private void OnDestroy() { Release(); }
    }
}
