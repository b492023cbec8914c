/*
 * Rebuilds an intro sequence's visuals for one enemy from wire frames, where each part in a frame
 * becomes a sprite copy, a particle effect, a spotlight, or an override of the global ambient
 * light or screen fade. Apply checks the frame, resolves every part to a resource, then creates or
 * updates one object per part id and destroys objects whose id is missing from the frame. Screen
 * overrides save the original value the first time they are used and put it back when a frame
 * omits them, or on Dispose. Frames must arrive with increasing sequence numbers, and nothing may
 * be applied after Dispose.
 */
using System;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed class DragunIntroVisual : IDisposable
    {
        /// <summary>
        /// Frames whose Enemy differs are rejected; the value also goes into the names of created
        /// objects.
        /// </summary>
        readonly ushort enemy;
        readonly DragunIntroResources resources;
        /// <summary>
        /// Keyed by part id; Apply keeps a sprites entry and an effects entry from coexisting under
        /// one id.
        /// </summary>
        readonly Dictionary<ushort, SpriteView> sprites = new Dictionary<ushort, SpriteView>();
        readonly Dictionary<ushort, Effect> effects = new Dictionary<ushort, Effect>();
        readonly Dictionary<ushort, AdditionalBraveLight> spotlights = new Dictionary<ushort, AdditionalBraveLight>();
        /// <summary>
        /// Sequence of the last frame applied in full; it starts at 0.
        /// </summary>
        uint sequence;
        bool disposed;

        public DragunIntroVisual(ushort enemy, DragunIntroResources resources)
        {
            this.enemy = enemy;
            this.resources = resources;
        }

        public ushort Enemy { get { return enemy; } }

        public void Apply(DragunIntroWire.Frame frame) { Apply(frame, false); }

        /// <summary>
        /// When assembled is true, the Encode round-trip check is skipped.
        /// </summary>
        internal void Apply(DragunIntroWire.Frame frame, bool assembled)
        {
            if (disposed) throw new ObjectDisposedException("DragunIntroVisual");
            if (frame == null) throw new ArgumentNullException("frame");
            if (frame.Enemy != enemy) throw new InvalidOperationException("Dragun frame enemy mismatch");
            if (!BossChildrenWire.IsNewer(frame.Sequence, sequence)) throw new InvalidOperationException("Dragun frame is not newer");
            // Any other frame must encode at limit 255; a null result rejects it before anything
            // changes.
            if (!assembled && DragunIntroWire.Encode(frame, 255) == null) throw new InvalidOperationException("Dragun frame not representable");
            int count = frame.Parts.Length;
            // The scratch arrays only grow; otherwise their first count entries are cleared so
            // resources from an earlier frame cannot carry over.
            if (resolvedScratch.Length < count) { resolvedScratch = new DragunIntroResources.Resource[count]; visibleScratch = new bool[count]; }
            else { Array.Clear(resolvedScratch, 0, count); Array.Clear(visibleScratch, 0, count); }
            DragunIntroResources.Resource[] resolved = resolvedScratch;
            bool[] visible = visibleScratch;
            // Resolving every part before touching the scene means an exception from Resolve
            // aborts the frame with no object changed; screen parts need no resource, and a null
            // resources leaves all other parts unresolved.
            for (int i = 0; i < count; i++)
            {
                DragunIntroWire.Part part = frame.Parts[i];
                if (part.Kind == 2) continue;
                if (part.Kind == 3) continue;
                if (resources == null) continue;
                resolved[i] = resources.Resolve(part);
                visible[i] = (part.Flags & 1) != 0;
            }
            // Every id goes into seen, screen parts included, so Prune keeps any object whose id
            // appears under any kind.
            HashSet<ushort> seen = seenScratch;
            seen.Clear();
            bool sawScreen = false;
            bool sawFade = false;
            for (int i = 0; i < count; i++)
            {
                DragunIntroWire.Part part = frame.Parts[i];
                seen.Add(part.Id);
                if (part.Kind == 2) { sawScreen = true; ApplyScreenAmbient(part); continue; }
                if (part.Kind == 3) { sawFade = true; ApplyScreenFade(part); continue; }
                // An unresolved part is skipped, but its id is already in seen, so an existing
                // object for it stays as it was.
                if (resolved[i] == null) continue;
                // Kind 4 reuses fields: Angle is intensity, ScaleX is radius, and ScaleY with
                // SpriteScaleX form the light origin written to the cloned material.
                if (part.Kind == 4)
                {
                    AdditionalBraveLight row;
                    if (!spotlights.TryGetValue(part.Id, out row))
                    {
                        GameObject spotlight = new GameObject("EtgmDragunSpotlight_" + enemy + "_" + part.Id);
                        row = spotlight.AddComponent<AdditionalBraveLight>();
                        // The material is cloned per spotlight so SetVector below changes only
                        // this light.
                        row.CustomLightMaterial = new Material(resolved[i].LightMaterial);
                        row.UsesCustomMaterial = true;
                        row.Initialize();
                        spotlights[part.Id] = row;
                    }
                    row.transform.position = new Vector3(part.X, part.Y, part.Z);
                    row.LightIntensity = part.Angle;
                    row.LightRadius = part.ScaleX;
                    row.LightColor = new Color32(part.R, part.G, part.B, part.A);
                    row.CustomLightMaterial.SetVector("_LightOrigin", new Vector4(part.ScaleY, part.SpriteScaleX, 0f, 0f));
                    row.gameObject.SetActive(visible[i]);
                    continue;
                }
                // Kind 1 is a particle effect and retires any sprite with the same id; kinds other
                // than 1 to 4 draw as sprites and retire any effect.
                if (part.Kind == 1)
                {
                    SpriteView retiredSprite;
                    if (sprites.TryGetValue(part.Id, out retiredSprite)) { DestroySprite(retiredSprite); sprites.Remove(part.Id); }
                    ApplyParticle(part, resolved[i], visible[i]);
                }
                else
                {
                    Effect retiredEffect;
                    if (effects.TryGetValue(part.Id, out retiredEffect)) { DisposeEffect(retiredEffect); effects.Remove(part.Id); }
                    ApplySprite(part, resolved[i], visible[i]);
                }
            }
            Prune(sprites, seen);
            Prune(effects, seen);
            Prune(spotlights, seen);
            // An override absent from this frame is undone at once, not held until the sequence
            // ends.
            if (!sawScreen) RestoreScreenAmbient();
            if (!sawFade) RestoreScreenFade();
            // The room's custom ambient is put back only when the frame ends the sequence, not
            // when a frame merely lacks a screen part.
            if (frame.Ended) RestoreRoomCustomAmbient();
            // Stored only after every part applied; if anything threw, the old value stays and the
            // same frame can be applied again.
            sequence = frame.Sequence;
        }

        /// <summary>
        /// X, Y and Z are the RGB colour; Angle above 0.5 also copies that colour into the current
        /// room's custom ambient.
        /// </summary>
        void ApplyScreenAmbient(DragunIntroWire.Part part)
        {
            // Saved only on the first override, so repeated frames never overwrite the original
            // with an override value.
            if (!screenAmbientApplied) { screenSavedAmbient = RenderSettings.ambientLight; screenAmbientApplied = true; }
            RenderSettings.ambientLight = new Color(part.X, part.Y, part.Z);
            if (part.Angle > 0.5f) ApplyRoomCustomAmbient(new Color(part.X, part.Y, part.Z));
        }
        bool screenAmbientApplied;
        Color screenSavedAmbient;

        /// <summary>
        /// Works only for non-procedural rooms with runtime prototype data; the room's own settings
        /// are saved once and the counter rises on each mirrored write.
        /// </summary>
        void ApplyRoomCustomAmbient(Color target)
        {
            if (currentRoom == null || currentRoom.area == null || currentRoom.area.IsProceduralRoom || currentRoom.area.runtimePrototypeData == null) return;
            RuntimePrototypeRoomData custom = currentRoom.area.runtimePrototypeData;
            if (!roomAmbientApplied) { roomAmbientApplied = true; roomAmbientSavedUses = custom.usesCustomAmbient; roomAmbientSavedColor = custom.customAmbient; }
            custom.usesCustomAmbient = true;
            custom.customAmbient = target;
            roomAmbientMirrors++;
        }
        /// <summary>
        /// Must be set before frames that mirror ambient; the restore writes into whichever room is
        /// current at that time.
        /// </summary>
        public RoomHandler CurrentRoom { get { return currentRoom; } set { currentRoom = value; } }
        RoomHandler currentRoom;
        bool roomAmbientApplied;
        bool roomAmbientSavedUses;
        internal int RoomAmbientMirrors { get { return roomAmbientMirrors; } }
        int roomAmbientMirrors;
        Color roomAmbientSavedColor;

        void RestoreRoomCustomAmbient()
        {
            // The flag clears even if the room is gone, in which case the saved values are
            // dropped.
            if (!roomAmbientApplied) return;
            roomAmbientApplied = false;
            if (currentRoom == null || currentRoom.area == null || currentRoom.area.runtimePrototypeData == null) return;
            currentRoom.area.runtimePrototypeData.usesCustomAmbient = roomAmbientSavedUses;
            currentRoom.area.runtimePrototypeData.customAmbient = roomAmbientSavedColor;
        }

        /// <summary>
        /// X is the fade amount and Y, Z, Angle and ScaleX are the fade colour's RGBA; without a
        /// usable Pixelator, or while YieldToDeathView returns true, nothing is written or saved.
        /// </summary>
        void ApplyScreenFade(DragunIntroWire.Part part)
        {
            Pixelator pixelator = UsablePixelator();
            if (pixelator == null) return;
            if (YieldToDeathView != null && YieldToDeathView()) return;
            if (!screenFadeApplied) { screenSavedFade = pixelator.fade; screenSavedFadeColor = pixelator.FadeColor; screenFadeApplied = true; }
            pixelator.fade = part.X;
            pixelator.FadeColor = new Color(part.Y, part.Z, part.Angle, part.ScaleX);
        }
        /// <summary>
        /// Optional; while it returns true, fade writes and fade restores are skipped.
        /// </summary>
        public System.Func<bool> YieldToDeathView;

        static Pixelator UsablePixelator()
        {
            // Also requires a fade material, so a Pixelator without one is treated as absent.
            return Pixelator.HasInstance && Pixelator.Instance != null && Pixelator.Instance.FadeMaterial != null ? Pixelator.Instance : null;
        }

        void RestoreScreenAmbient()
        {
            if (!screenAmbientApplied) return;
            screenAmbientApplied = false;
            RenderSettings.ambientLight = screenSavedAmbient;
        }

        void RestoreScreenFade()
        {
            if (!screenFadeApplied) return;
            // The flag clears before the checks, so when no Pixelator is usable or the death view
            // wins, the saved fade is discarded and not restored later.
            screenFadeApplied = false;
            Pixelator pixelator = UsablePixelator();
            if (pixelator == null) return;
            if (YieldToDeathView != null && YieldToDeathView()) return;
            pixelator.fade = screenSavedFade;
            pixelator.FadeColor = screenSavedFadeColor;
        }
        bool screenFadeApplied;
        float screenSavedFade = 1f;
        Color screenSavedFadeColor = Color.white;
        DragunIntroResources.Resource[] resolvedScratch = new DragunIntroResources.Resource[0];
        bool[] visibleScratch = new bool[0];
        readonly HashSet<ushort> seenScratch = new HashSet<ushort>();

        /// <summary>
        /// A new copy is built when none exists, the old one was destroyed, or the part now
        /// resolves to a different source sprite.
        /// </summary>
        void ApplySprite(DragunIntroWire.Part part, DragunIntroResources.Resource resource, bool shown)
        {
            SpriteView view;
            if (!sprites.TryGetValue(part.Id, out view) || view.Sprite == null || !ReferenceEquals(view.Source, resource.Source))
            {
                if (view != null) DestroySprite(view);
                GameObject staging = new GameObject("EtgmDragunIntroSprite_" + enemy + "_" + part.Id);
                // The object stays inactive and its renderer disabled while it is set up; the
                // renderer is only shown at the end of this method.
                staging.SetActive(false);
                try
                {
                    staging.layer = resource.Source.gameObject.layer;
                    tk2dSprite sprite = tk2dSprite.AddComponent(staging, resource.Collection, part.Sprite);
                    sprite.renderer.enabled = false;
                    sprite.SortingOrder = resource.Source.SortingOrder;
                    sprite.ignoresTiltworldDepth = resource.Source.ignoresTiltworldDepth;
                    staging.SetActive(true);
                    view = new SpriteView { Sprite = sprite, Staging = staging, Source = resource.Source };
                }
                catch { UnityEngine.Object.Destroy(staging); throw; }
                sprites[part.Id] = view;
            }
            tk2dSprite source = resource.Source;
            tk2dSprite draw = view.Sprite;
            draw.OverrideMaterialMode = source.OverrideMaterialMode;
            // With an override material, a private copy of the source renderer's material is used;
            // it is recreated only when the source material changes, and its properties are copied
            // again every frame.
            Material sourceMaterial = draw.usesOverrideMaterial ? source.renderer.sharedMaterial : null;
            if (!ReferenceEquals(view.SourceMaterial, sourceMaterial))
            {
                if (view.OwnedMaterial != null) UnityEngine.Object.Destroy(view.OwnedMaterial);
                view.SourceMaterial = sourceMaterial;
                view.OwnedMaterial = sourceMaterial == null ? null : new Material(sourceMaterial);
            }
            if (view.OwnedMaterial != null) { view.OwnedMaterial.shader = sourceMaterial.shader; view.OwnedMaterial.CopyPropertiesFromMaterial(sourceMaterial); draw.renderer.sharedMaterial = view.OwnedMaterial; }
            draw.SetSprite(resource.Collection, part.Sprite);
            // Without an override material the sprite's own material is refreshed; with the simple
            // override mode, the copy takes the current sprite's texture.
            if (!draw.usesOverrideMaterial || draw.renderer.sharedMaterial == null) draw.ForceUpdateMaterial();
            else if (draw.OverrideMaterialMode == tk2dBaseSprite.SpriteMaterialOverrideMode.OVERRIDE_MATERIAL_SIMPLE)
                draw.renderer.sharedMaterial.mainTexture = draw.CurrentSprite.materialInst.mainTexture;
            // Flag bits: 2 flips X, 4 flips Y, and 8 is passed to the mesh step.
            draw.FlipX = (part.Flags & 2) != 0;
            draw.FlipY = (part.Flags & 4) != 0;
            draw.scale = new Vector3(part.SpriteScaleX, part.SpriteScaleY, 1f);
            draw.HeightOffGround = part.Height;
            draw.color = new Color32(part.R, part.G, part.B, part.A);
            Vector3 position = new Vector3(part.X, part.Y, part.Z);
            draw.transform.position = position;
            draw.transform.rotation = Quaternion.Euler(0f, 0f, part.Angle);
            draw.transform.localScale = new Vector3(part.ScaleX, part.ScaleY, 1f);
            view.Mesh.Apply(draw, (part.Flags & 8) != 0);
            draw.renderer.enabled = shown;
            // Depth comes from z plus the part's height, with y as the second input.
            draw.UpdateZDepthAttached(position.z + part.Height, position.y, draw.IsPerpendicular);
        }

        /// <summary>
        /// The effect is rebuilt when the resolved prefab changes; its state is then driven only by
        /// seed and age. E.g. age 1.0 then 1.5 simulates just 0.5 more, while a later age 0.8
        /// reseeds and simulates 0.8 from the start.
        /// </summary>
        void ApplyParticle(DragunIntroWire.Part part, DragunIntroResources.Resource resource, bool shown)
        {
            Effect effect;
            if (!effects.TryGetValue(part.Id, out effect) || !ReferenceEquals(effect.Resource, resource.ParticlePrefab))
            {
                if (effect != null) DisposeEffect(effect);
                effect = InstantiateEffect(resource.ParticlePrefab, part.Id, resource.ParticleSortingOrder);
                effects[part.Id] = effect;
            }
            effect.Staging.transform.position = new Vector3(part.X, part.Y, part.Z);
            effect.Staging.transform.rotation = Quaternion.Euler(part.AngleX, part.AngleY, part.Angle);
            effect.Staging.transform.localScale = new Vector3(part.ScaleX, part.ScaleY, part.ScaleZ);
            // Deactivation clears the particles, so an effect shown again after being hidden is
            // seated afresh at the frame's age.
            if (shown && !effect.Staging.activeSelf) effect.Seated = false;
            SetEffectVisible(effect, shown);
            if (!shown) return;
            if (!effect.Seated || !effect.Seeded || effect.Seed != part.Seed || part.Age < effect.Age)
                Seat(effect, part.Seed, part.Age);
            else if (part.Age > effect.Age) effect.System.Simulate(part.Age - effect.Age, true, false);
            effect.Age = part.Age;
        }

        /// <summary>
        /// The prefab is copied under an inactive object, and every MonoBehaviour is removed before
        /// activation so only the particle system remains.
        /// </summary>
        Effect InstantiateEffect(GameObject prefab, ushort id, int sortingOrder)
        {
            GameObject staging = new GameObject("EtgmDragunIntroEffect_" + enemy + "_" + id);
            staging.SetActive(false);
            GameObject copy;
            ParticleSystem system;
            ParticleSystem.MainModule main;
            ParticleSystemRenderer renderer;
            try
            {
                copy = UnityEngine.Object.Instantiate(prefab, staging.transform);
                copy.name = prefab.name;
                foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(behaviour);
                system = copy.GetComponent<ParticleSystem>();
                if (system == null) throw new InvalidOperationException("Dragun particle effect missing system");
                main = system.main;
                main.playOnAwake = false;
                // Auto seeding is turned off so the seed from the frame decides the pattern.
                system.useAutoRandomSeed = false;
                copy.transform.localPosition = Vector3.zero;
                copy.transform.localRotation = Quaternion.identity;
                copy.transform.localScale = new Vector3(1f, 1f, 1f);
                // Stop and Clear leave the system empty until Seat simulates it to the frame's
                // age.
                system.Stop(true);
                system.Clear(true);
                renderer = system.GetComponent<ParticleSystemRenderer>();
                if (renderer == null) throw new InvalidOperationException("Dragun particle effect missing renderer");
                renderer.sortingOrder = sortingOrder;
                staging.SetActive(true);
                return new Effect { Staging = staging, System = system, Resource = prefab };
            }
            catch { UnityEngine.Object.Destroy(staging); throw; }
        }

        /// <summary>
        /// Restarts and simulates to the given age, then pauses so the system does not advance by
        /// itself between frames.
        /// </summary>
        static void Seat(Effect effect, uint seed, float age)
        {
            effect.System.useAutoRandomSeed = false;
            // The seed is written only when it changes, keeping one pattern for repeated seats.
            if (!effect.Seeded || effect.Seed != seed) { effect.System.randomSeed = seed; effect.Seed = seed; effect.Seeded = true; }
            effect.System.Simulate(age, true, true);
            effect.System.Pause(true);
            effect.Age = age;
            effect.Seated = true;
        }

        static void SetEffectVisible(Effect effect, bool shown) { if (effect.Staging != null) effect.Staging.SetActive(shown); }

        /// <summary>
        /// Keys are gathered first because entries cannot be removed while the dictionary is
        /// enumerated; each entry is disposed by its runtime type.
        /// </summary>
        void Prune<T>(Dictionary<ushort, T> dict, HashSet<ushort> seen) where T : class
        {
            List<ushort> remove = null;
            foreach (KeyValuePair<ushort, T> pair in dict)
                if (!seen.Contains(pair.Key)) { if (remove == null) remove = new List<ushort>(); remove.Add(pair.Key); }
            if (remove == null) return;
            foreach (ushort id in remove)
            {
                T retired = dict[id];
                SpriteView sprite = retired as SpriteView;
                if (sprite != null) DestroySprite(sprite);
                Effect effect = retired as Effect;
                if (effect != null) DisposeEffect(effect);
                AdditionalBraveLight spotlight = retired as AdditionalBraveLight;
                if (spotlight != null) DestroySpotlight(spotlight);
                dict.Remove(id);
            }
        }

        static void DestroySprite(SpriteView view)
        {
            // The fields are nulled afterwards so a view still held elsewhere reads as destroyed,
            // which ApplySprite checks.
            if (view.Staging != null) UnityEngine.Object.Destroy(view.Staging);
            if (view.OwnedMaterial != null) UnityEngine.Object.Destroy(view.OwnedMaterial);
            view.OwnedMaterial = null; view.SourceMaterial = null;
            view.Sprite = null; view.Staging = null;
        }

        static void DisposeEffect(Effect effect)
        {
            // The object is destroyed and the fields cleared; the system is not stopped first.
            if (effect.Staging != null) UnityEngine.Object.Destroy(effect.Staging);
            effect.System = null; effect.Resource = null; effect.Staging = null;
        }

        public void Dispose()
        {
            // Repeated calls do nothing; the overrides are restored before the created objects are
            // destroyed.
            if (disposed) return;
            disposed = true;
            RestoreScreenAmbient();
            RestoreScreenFade();
            RestoreRoomCustomAmbient();
            foreach (SpriteView view in sprites.Values) DestroySprite(view);
            foreach (Effect effect in effects.Values) DisposeEffect(effect);
            foreach (AdditionalBraveLight spotlight in spotlights.Values) DestroySpotlight(spotlight);
            sprites.Clear(); effects.Clear(); spotlights.Clear();
        }

        static void DestroySpotlight(AdditionalBraveLight light)
        {
            // The light is removed from the Pixelator's list when one exists, then its cloned
            // material and object are destroyed.
            if (Pixelator.HasInstance) Pixelator.Instance.AdditionalBraveLights.Remove(light);
            UnityEngine.Object.Destroy(light.CustomLightMaterial);
            UnityEngine.Object.Destroy(light.gameObject);
        }

        /// <summary>
        /// Source is the sprite being copied; SourceMaterial records which material OwnedMaterial
        /// was cloned from, so a change can be detected.
        /// </summary>
        sealed class SpriteView
        {
            public tk2dSprite Sprite;
            public GameObject Staging;
            public tk2dSprite Source;
            public Material SourceMaterial;
            public Material OwnedMaterial;
            public readonly ReplaySpriteMesh Mesh = new ReplaySpriteMesh();
        }

        /// <summary>
        /// Seated means the system was simulated to Age; Seeded means its randomSeed holds Seed.
        /// </summary>
        sealed class Effect
        {
            public GameObject Staging;
            public ParticleSystem System;
            public GameObject Resource;
            public bool Seated;
            public bool Seeded;
            public uint Seed;
            public float Age;
        }
    }
}
