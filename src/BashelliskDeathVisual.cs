/*
 * Rebuilds one enemy's Bashellisk death animation from wire frames, showing each part as either a
 * tk2d sprite or a paused particle effect that is simulated by hand. Apply first resolves a
 * resource for every part, then creates, reuses or replaces the sprite, material and effect
 * objects for each part id, and finally destroys the ids the frame no longer lists. The three
 * dictionaries keyed by part id are shared by Apply, PrepareMaterial, DropMaterial and Dispose. An
 * exception inside Apply disposes the whole visual, and so does an Ended frame; after that, Apply
 * returns false for every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace EtgMultiplayer {
    public sealed class BashelliskDeathVisual : IDisposable {
        /// <summary>
        /// The enemy id is fixed for the object's lifetime, and the sequence starts at zero until a
        /// frame is accepted.
        /// </summary>
        public BashelliskDeathVisual(ushort enemy, BashelliskDeathResources resources) {
            if (resources == null) throw new ArgumentNullException("resources");
            this.enemy = enemy;
            this.resources = resources;
        }
        /// <summary>
        /// The public overload always runs ValidFrame; the internal one skips that check when
        /// assembled is true.
        /// </summary>
        public bool Apply(BashelliskDeathWire.Frame frame) { return Apply(frame, false); }
        internal bool Apply(BashelliskDeathWire.Frame frame, bool assembled) {
            // A frame is rejected without touching any state when the visual is disposed, the
            // frame is null, it belongs to another enemy, or IsNewer says its sequence is not past
            // the last accepted one.
            if (disposed || frame == null || frame.Enemy != enemy
                || !BossChildrenWire.IsNewer(frame.Sequence, sequence)) return false;
            bool ended;
            if (!assembled && !BashelliskDeathWire.ValidFrame(frame, out ended)) return false;
            try {
                // The sequence is recorded before Dispose, so the ended frame still counts as
                // accepted and true is returned.
                if (frame.Ended) { sequence = frame.Sequence; Dispose(); return true; }
                // Every part is resolved before any scene object changes, which keeps admitted[i]
                // aligned with Parts[i]. A resolve failure is rethrown with the enemy, sequence
                // and index added, and the outer catch then disposes the visual.
                for (int i = 0; i < frame.Parts.Length; i++) {
                    try { admitted.Add(resources.Resolve(frame.Parts[i])); }
                    catch (InvalidOperationException caught) {
                        throw new InvalidOperationException("Bashellisk frame resource rejected: enemy="
                            + frame.Enemy + " sequence=" + frame.Sequence + " index=" + i
                            + " parts=" + frame.Parts.Length + "; " + caught.Message, caught);
                    }
                }
                for (int i = 0; i < frame.Parts.Length; i++) {
                    var part = frame.Parts[i];
                    BashelliskDeathResources.Resource resource = admitted[i];
                    // Kind 1 is a particle effect. Every other kind is a sprite, and Kind 2
                    // selects a clipped sprite.
                    if (part.Kind == 1) {
                        usedEffects.Add(part.Id);
                        Effect staging;
                        // An effect is reused only if it came from the same prefab object with the
                        // same kind; otherwise the old staging object is destroyed and a fresh one
                        // replaces it under the same id.
                        if (!effects.TryGetValue(part.Id, out staging)
                            || !object.ReferenceEquals(staging.Resource, resource.ParticlePrefab)
                            || staging.Kind != part.Kind) {
                            if (staging != null) DestroyEffect(staging.Staging);
                            staging = InstantiateEffect(resource.ParticlePrefab, part.Id, resource.ParticleSortingOrder);
                            effects[part.Id] = staging;
                        }
                        staging.Staging.transform.position = new Vector3(part.X, part.Y, part.Z);
                        staging.Staging.transform.rotation = Quaternion.Euler(part.AngleX, part.AngleY, part.Angle);
                        staging.Staging.transform.localScale = new Vector3(part.ScaleX, part.ScaleY, part.ScaleZ);
                        // If the effect was hidden last frame, it is marked unseated so it gets
                        // re-simulated from scratch rather than advanced from a stale age.
                        if (!staging.Staging.activeSelf) staging.Seated = false;
                        SetEffectVisible(staging.Staging, (part.Flags & 1) != 0);
                        if (staging.System != null) {
                            // The effect is re-seated when it is unseated, when the seed changed,
                            // or when the age went backwards. A later age only advances by the
                            // difference: with a stored Age of 0.5 and a part Age of 0.8, Simulate
                            // runs for 0.3 without restarting. An equal age does nothing.
                            if (!staging.Seated || part.Seed != staging.Seed || part.Age < staging.Age) {
                                Seat(staging, part.Seed, part.Age);
                            } else if (part.Age > staging.Age) {
                                staging.System.Simulate(part.Age - staging.Age, true, false);
                                staging.Age = part.Age;
                            }
                        }
                        continue;
                    }
                    used.Add(part.Id);
                    tk2dBaseSprite sprite;
                    // The component type must match the kind, a tk2dClippedSprite only for Kind 2.
                    // On a mismatch the sprite and its material are dropped so the code below
                    // builds new ones.
                    if (sprites.TryGetValue(part.Id, out sprite)
                        && ((sprite is tk2dClippedSprite) != (part.Kind == 2))) {
                        Destroy(sprite);
                        DropMaterial(part.Id);
                        sprites.Remove(part.Id);
                        sprite = null;
                    }
                    if (sprite == null) {
                        // If adding the component throws, the new GameObject is destroyed before
                        // rethrowing, so no orphan object is left in the scene.
                        var body = new GameObject("EtgmBashelliskDeath_" + enemy + '_' + part.Id);
                        try {
                            sprite = part.Kind == 2
                                ? (tk2dBaseSprite)body.AddComponent<tk2dClippedSprite>()
                                : (tk2dBaseSprite)body.AddComponent<tk2dSprite>();
                            sprites.Add(part.Id, sprite);
                        } catch {
                            UnityEngine.Object.Destroy(body);
                            throw;
                        }
                    }
                    // The renderer stays off while the sprite is being configured. It is switched
                    // on only in the last pass, after cleanup, according to flag bit 1.
                    sprite.renderer.enabled = false;
                    PrepareMaterial(part, resource, sprite);
                    sprite.SetSprite(resource.Collection, (int)part.Sprite);
                    var clipped = sprite as tk2dClippedSprite;
                    if (clipped != null) {
                        clipped.CreateBoxCollider = false;
                        clipped.clipBottomLeft = new Vector2(part.ClipLeft, part.ClipBottom);
                        clipped.clipTopRight = new Vector2(part.ClipRight, part.ClipTop);
                    }
                    sprite.transform.position = new Vector3(part.X, part.Y, part.Z);
                    sprite.transform.rotation = Quaternion.Euler(0, 0, part.Angle);
                    sprite.transform.localScale = new Vector3(part.ScaleX, part.ScaleY, 1);
                    sprite.scale = new Vector3(part.SpriteScaleX, part.SpriteScaleY, 1);
                    sprite.HeightOffGround = part.Height;
                    sprite.FlipX = (part.Flags & 2) != 0;
                    sprite.FlipY = (part.Flags & 4) != 0;
                    bool perpendicular = (part.Flags & 8) != 0;
                    // Non-clipped sprites go through the ReplaySpriteMesh that PrepareMaterial
                    // creates for Kind 0. Clipped sprites only set IsPerpendicular, and only when
                    // it differs.
                    if (clipped == null) materials[part.Id].Mesh.Apply(sprite, perpendicular);
                    else if (sprite.IsPerpendicular != perpendicular) sprite.IsPerpendicular = perpendicular;
                    sprite.color = new Color32(part.R, part.G, part.B, part.A);
                    // Depth is computed from Z plus Height, using the perpendicular state just set
                    // above.
                    sprite.UpdateZDepthAttached(part.Z + part.Height, part.Y, sprite.IsPerpendicular);
                    // Wire material state is applied after the sprite frame is set. The
                    // presentation block below runs later, so its layer and sorting values
                    // override the material's.
                    if (part.Material != null) {
                        ApplyMaterial(part, materials[part.Id]);
                        sprite.renderer.sortingLayerID = part.Material.SortingLayer;
                        sprite.SortingOrder = part.Material.SortingOrder;
                    }
                    if (part.HasPresentation) {
                        sprite.gameObject.layer = part.Layer;
                        sprite.renderer.sortingLayerID = part.SortingLayer;
                        sprite.SortingOrder = part.SortingOrder;
                    }
                }
                // Stale ids are gathered into unused first because a dictionary cannot be modified
                // while its keys are being enumerated.
                foreach (ushort id in sprites.Keys) if (!used.Contains(id)) unused.Add(id);
                foreach (ushort id in unused) {
                    Destroy(sprites[id]);
                    DropMaterial(id);
                    sprites.Remove(id);
                }
                unused.Clear();
                // unused is cleared and reused for effect ids, so the two cleanup passes do not
                // mix their ids.
                foreach (ushort id in effects.Keys) if (!usedEffects.Contains(id)) unused.Add(id);
                foreach (ushort id in unused) {
                    DestroyEffect(effects[id].Staging);
                    effects.Remove(id);
                }
                // Visibility is applied only after all creation and cleanup have succeeded, so a
                // frame that throws midway never shows half-configured sprites.
                foreach (var part in frame.Parts) {
                    if (part.Kind == 1) continue;
                    sprites[part.Id].renderer.enabled = (part.Flags & 1) != 0;
                }
                sequence = frame.Sequence;
                return true;
            } catch { Dispose(); throw; }
            finally {
                // The scratch collections are emptied on both success and failure, so every call
                // starts from empty sets.
                admitted.Clear();
                used.Clear(); usedEffects.Clear(); unused.Clear();
            }
        }
        private void PrepareMaterial(BashelliskDeathWire.Part part,
            BashelliskDeathResources.Resource resource, tk2dBaseSprite sprite) {
            SpriteMaterial staging;
            materials.TryGetValue(part.Id, out staging);
            // A legacy material is taken from the resource's source renderer only when the part
            // carries no wire material and flag bit 16 is set; otherwise it is null.
            Material legacyMaterial = part.Material == null
                && (part.Flags & 16) != 0 ? resource.Source.renderer.sharedMaterial : null;
            // The existing entry is kept only if the collection matches and, with a wire material,
            // a binding exists for the same MaterialId. Without a wire material, there must be no
            // binding and the same legacy source reference, so a null source matches a null
            // source.
            bool reusable = staging != null && staging.Collection == part.Collection
                && (part.Material != null
                    ? staging.Binding != null && staging.MaterialId == part.Material.MaterialId
                    : staging.Binding == null && staging.LegacySource == legacyMaterial);
            if (!reusable) {
                // The renderer is detached first so it no longer references the owned material
                // that DropMaterial is about to destroy.
                sprite.renderer.sharedMaterial = null;
                DropMaterial(part.Id);
                staging = new SpriteMaterial { Collection = part.Collection, LegacySource = legacyMaterial };
                // Only Kind 0 sprites get a ReplaySpriteMesh; clipped sprites handle their
                // geometry differently.
                if (part.Kind == 0) staging.Mesh = new ReplaySpriteMesh();
                materials.Add(part.Id, staging);
                if (part.Material != null) {
                    staging.MaterialId = part.Material.MaterialId;
                    staging.Binding = resources.CreateMaterialBinding(part);
                    staging.Binding.PrepareViewMaterial();
                } else if (legacyMaterial != null)
                    staging.LegacyOwned = new Material(legacyMaterial);
            }
            // With no owned material, the override mode is NONE and the renderer falls back to the
            // sprite definition's materialInst for the requested sprite index.
            sprite.OverrideMaterialMode = staging.Owned == null
                ? tk2dBaseSprite.SpriteMaterialOverrideMode.NONE
                : tk2dBaseSprite.SpriteMaterialOverrideMode.OVERRIDE_MATERIAL_COMPLEX;
            sprite.renderer.sharedMaterial = staging.Owned
                ?? resource.Collection.inst.spriteDefinitions[(int)part.Sprite].materialInst;
            // Each presentation value uses the same precedence: the part's own presentation
            // fields, then the resource source when there is no wire material, else the wire
            // material.
            sprite.gameObject.layer = part.HasPresentation ? part.Layer
                : part.Material == null ? resource.Source.gameObject.layer : part.Material.Layer;
            sprite.ignoresTiltworldDepth = part.HasPresentation ? part.IgnoreTilt
                : part.Material == null ? resource.Source.ignoresTiltworldDepth
                : part.Material.IgnoreTilt;
            sprite.SortingOrder = part.HasPresentation ? part.SortingOrder
                : part.Material == null ? resource.Source.SortingOrder : part.Material.SortingOrder;
            sprite.renderer.sortingLayerID = part.HasPresentation ? part.SortingLayer
                : part.Material == null ? resource.Source.renderer.sortingLayerID
                : part.Material.SortingLayer;
        }
        private void ApplyMaterial(BashelliskDeathWire.Part part, SpriteMaterial material) {
            // Wire data is decoded into the one reused materialState. A decode or binding failure
            // throws, and Apply turns that throw into a full dispose.
            if (!BashelliskDeathMaterials.FromWire(part.Material, materialState)
                || !material.Binding.Apply(part.Sprite, materialState))
                throw new InvalidOperationException("Bashellisk visual material apply rejected");
        }
        /// <summary>
        /// Does nothing if no material exists for the id, so callers may drop freely.
        /// </summary>
        private void DropMaterial(ushort id) {
            SpriteMaterial material;
            if (!materials.TryGetValue(id, out material)) return;
            material.Dispose();
            materials.Remove(id);
        }
        /// <summary>
        /// Holds one sprite's material ownership. Owned is the binding's material when a binding
        /// exists, otherwise the legacy copy.
        /// </summary>
        private sealed class SpriteMaterial : IDisposable {
            public ReplaySpriteMesh Mesh;
            public uint Collection;
            public ushort MaterialId;
            public BashelliskDeathMaterials.SpriteBinding Binding;
            public Material LegacySource;
            public Material LegacyOwned;
            public Material Owned { get { return Binding != null ? Binding.Owned : LegacyOwned; } }
            public void Dispose() {
                if (Binding != null) Binding.Dispose();
                if (LegacyOwned != null) UnityEngine.Object.Destroy(LegacyOwned);
                LegacyOwned = null;
            }
        }
        /// <summary>
        /// The prefab is cloned under an inactive parent, so it does not run or play before its
        /// behaviours are removed and its system is stopped and cleared. On failure the staging
        /// object is destroyed.
        /// </summary>
        private static Effect InstantiateEffect(GameObject prefab, ushort id, int sortingOrder) {
            if (prefab == null) throw new InvalidOperationException("Bashellisk particle resource unavailable");
            var staging = new GameObject("EtgmBashelliskDeathFx_" + id);
            staging.SetActive(false);
            try {
                GameObject instance = UnityEngine.Object.Instantiate(prefab, staging.transform);
                instance.name = "EtgmBashelliskDeathFx_" + id + '_' + prefab.name;
                instance.transform.localPosition = Vector3.zero;
                instance.transform.localRotation = Quaternion.identity;
                instance.transform.localScale = new Vector3(1f, 1f, 1f);
                // Child audio/damage/behaviour cannot outlive the interpolation path or clone the source.
                foreach (MonoBehaviour behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true))
                    if (behaviour != null) UnityEngine.Object.DestroyImmediate(behaviour);
                var system = instance.GetComponent<ParticleSystem>();
                if (system == null) throw new InvalidOperationException("Bashellisk particle system missing");
                ParticleSystem.MainModule main = system.main;
                main.playOnAwake = false;
                // Automatic seeding is turned off so that Seat can set randomSeed and make the
                // replayed particles depend on the wire seed.
                system.useAutoRandomSeed = false;
                system.Stop(true);
                system.Clear(true);
                var renderer = instance.GetComponent<ParticleSystemRenderer>();
                if (renderer == null) throw new InvalidOperationException("Bashellisk particle renderer missing");
                renderer.sortingOrder = sortingOrder;
                staging.SetActive(true);
                return new Effect { Staging = staging, System = system, Resource = prefab, Kind = 1 };
            } catch { UnityEngine.Object.Destroy(staging); throw; }
        }
        /// <summary>
        /// randomSeed is written only when the effect was never seeded or the seed changed.
        /// Negative ages clamp to 0. The system restarts, simulates to that age and pauses, so it
        /// moves only when Apply advances it.
        /// </summary>
        private static void Seat(Effect effect, uint seed, float age) {
            if (!effect.Seeded || effect.Seed != seed) effect.System.randomSeed = seed;
            effect.Seeded = true;
            effect.Seed = seed;
            float delta = age < 0f ? 0f : age;
            effect.System.Simulate(delta, true, true);
            effect.System.Pause(true);
            effect.Seated = true;
            effect.Age = delta;
        }
        private static void SetEffectVisible(GameObject staging, bool visible) {
            if (staging == null) return;
            if (staging.activeSelf != visible) staging.SetActive(visible);
        }
        private static void DestroyEffect(GameObject staging) {
            if (staging != null) UnityEngine.Object.Destroy(staging);
        }
        /// <summary>
        /// The renderer is disabled at once because Object.Destroy takes effect only at the end of
        /// the frame.
        /// </summary>
        private static void Destroy(tk2dBaseSprite sprite) {
            if (sprite == null) return;
            if (sprite.renderer != null) sprite.renderer.enabled = false;
            UnityEngine.Object.Destroy(sprite.gameObject);
        }
        /// <summary>
        /// Dispose can be called more than once; the disposed flag also makes every later Apply
        /// return false.
        /// </summary>
        public void Dispose() {
            if (disposed) return;
            disposed = true;
            foreach (tk2dBaseSprite sprite in sprites.Values) Destroy(sprite);
            sprites.Clear();
            foreach (SpriteMaterial material in materials.Values) material.Dispose();
            materials.Clear();
            foreach (Effect effect in effects.Values) DestroyEffect(effect.Staging);
            effects.Clear();
        }
        private sealed class Effect {
            public GameObject Staging, Resource;
            public ParticleSystem System;
            public byte Kind;
            public bool Seated, Seeded;
            public uint Seed;
            public float Age;
        }
        /// <summary>
        /// The three dictionaries are keyed by wire part id, and a sprite id and an effect id are
        /// tracked separately.
        /// </summary>
        readonly Dictionary<ushort, tk2dBaseSprite> sprites = new Dictionary<ushort, tk2dBaseSprite>();
        readonly Dictionary<ushort, Effect> effects = new Dictionary<ushort, Effect>();
        readonly Dictionary<ushort, SpriteMaterial> materials = new Dictionary<ushort, SpriteMaterial>();
        readonly BashelliskDeathMaterials.State materialState = new BashelliskDeathMaterials.State();
        /// <summary>
        /// admitted, used, usedEffects and unused are per-call scratch collections, and Apply's
        /// finally block empties them.
        /// </summary>
        readonly List<BashelliskDeathResources.Resource> admitted = new List<BashelliskDeathResources.Resource>();
        readonly HashSet<ushort> used = new HashSet<ushort>();
        readonly HashSet<ushort> usedEffects = new HashSet<ushort>();
        readonly List<ushort> unused = new List<ushort>();
        readonly ushort enemy;
        readonly BashelliskDeathResources resources;
        /// <summary>
        /// Holds the sequence of the last accepted frame, which IsNewer compares each incoming
        /// frame against.
        /// </summary>
        uint sequence;
        bool disposed;
    }
}
