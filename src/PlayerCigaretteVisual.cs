/*
 * Rebuilds a remote player's cigarette locally from PlayerCigaretteWire frames: a tk2d sprite for
 * the cigarette and a hand-built particle system for its smoke, both styled from a prefab. Apply
 * handles the root and the smoke separately, creating each on first use, updating it from the
 * frame, or destroying it when its presence flag is clear. Only a root frame that fails its bounds
 * checks makes Apply return false, and the smoke is still updated then. The pool reference
 * component clears a CigaretteSource's Smoke when its object is despawned.
 */
using UnityEngine;

namespace EtgMultiplayer
{
    internal sealed class PlayerCigarettePoolReference : MonoBehaviour
    {
        internal EtgMultiplayerPlugin.CigaretteSource Source;
        /// <summary>
        /// A component with no source does nothing; otherwise the source's Smoke is cleared before
        /// the back reference is dropped.
        /// </summary>
        private void OnDespawned()
        {
            if (Source == null) return;
            Source.Smoke = null;
            Source = null;
        }
    }

    internal sealed class PlayerCigaretteVisual
    {
        private readonly GameObject prefab;
        /// <summary>
        /// One material per visual, created on first use and refreshed from the collection's
        /// template every frame, so edits go to this copy rather than the collection's material.
        /// </summary>
        private Material rootMaterial;
        internal tk2dSprite Root;
        internal ParticleSystem Smoke;
        internal PlayerCigaretteVisual(GameObject prefab) { this.prefab = prefab; }
        private bool ApplyRoot(PlayerCigaretteWire.Frame frame)
        {
            tk2dSprite source = prefab.GetComponent<tk2dSprite>();
            tk2dSpriteAnimator animator = prefab.GetComponent<tk2dSpriteAnimator>();
            tk2dSpriteCollectionData collection = source.Collection.inst;
            // Flag bits: 1 root present, 2 smoke present, 4 root visible, 8 smoke visible, 64 and
            // 128 flip, 256 perpendicular, 512 pitfall shader with override color.
            if ((frame.Flags & 1) != 0)
            {
                // A clip of ushort.MaxValue means the prefab sprite's own collection is used;
                // otherwise the collection comes from that clip frame.
                if (frame.Clip != ushort.MaxValue)
                {
                    // Out-of-range indices return false before Root is created or changed, so the
                    // previous look stays in place.
                    if (frame.Clip >= animator.Library.clips.Length) return false;
                    tk2dSpriteAnimationClip clip = animator.Library.clips[frame.Clip];
                    if (frame.AnimationFrame >= clip.frames.Length) return false;
                    collection = clip.frames[frame.AnimationFrame].spriteCollection.inst;
                }
                if (frame.Sprite >= collection.spriteDefinitions.Length ||
                    frame.Material >= collection.materialInsts.Length) return false;
                if (Root == null)
                {
                    Root = new GameObject("EtgmCigarette_" + frame.Slot + "_" + frame.Instance).AddComponent<tk2dSprite>();
                    Root.ignoresTiltworldDepth = true;
                }
                if (Root.Collection != collection || Root.spriteId != frame.Sprite)
                    Root.SetSprite(collection, frame.Sprite);
                Root.scale = frame.SpriteScale;
                Root.HeightOffGround = frame.Height;
                Root.FlipX = (frame.Flags & 64) != 0;
                Root.FlipY = (frame.Flags & 128) != 0;
                Root.IsPerpendicular = (frame.Flags & 256) != 0;
                Root.color = frame.Color;
                Root.OverrideMaterialMode = tk2dBaseSprite.SpriteMaterialOverrideMode.OVERRIDE_MATERIAL_COMPLEX;
                Material template = collection.materialInsts[frame.Material];
                if (rootMaterial == null) rootMaterial = new Material(template);
                // Properties are copied every frame so the copy follows the template even when the
                // frame's material index changes.
                rootMaterial.CopyPropertiesFromMaterial(template);
                rootMaterial.shader = (frame.Flags & 512) != 0 ?
                    ShaderCache.Acquire("Brave/DebrisPitfallShader") : template.shader;
                rootMaterial.mainTexture = template.mainTexture; rootMaterial.mainTextureScale = frame.TextureScale;
                rootMaterial.mainTextureOffset = frame.TextureOffset;
                rootMaterial.renderQueue = frame.RenderQueue;
                if ((frame.Flags & 512) != 0)
                    rootMaterial.SetColor("_OverrideColor", frame.OverrideColor);
                Root.renderer.sharedMaterial = rootMaterial;
                Root.renderer.sortingLayerID = frame.RootSortingLayer;
                Root.renderer.sortingOrder = frame.RootSortingOrder;
                Root.gameObject.layer = frame.RootLayer;
                ApplyPose(Root.transform, frame.Root);
                Root.ForceRotationRebuild();
                Root.renderer.enabled = (frame.Flags & 4) != 0;
            }
            else if (Root != null)
            {
                // With root presence cleared, the sprite and its material are both destroyed, so a
                // later frame starts fresh.
                Root.renderer.enabled = false;
                Object.Destroy(Root.gameObject);
                Root = null;
                Object.Destroy(rootMaterial);
                rootMaterial = null;
            }
            return true;
        }
        internal bool Apply(PlayerCigaretteWire.Frame frame)
        {
            bool rootValid = ApplyRoot(frame);
            if ((frame.Flags & 2) != 0)
            {
                if (Smoke == null)
                {
                    GameObject prefabSmoke = prefab.GetComponent<CigaretteItem>().smokeSystem;
                    ParticleSystem sourcePs = prefabSmoke.GetComponent<ParticleSystem>();
                    ParticleSystemRenderer sourceRenderer = prefabSmoke.GetComponent<ParticleSystemRenderer>();
                    GameObject clone = new GameObject("EtgmCigSmokeTrail_" + frame.Slot + "_" + frame.Instance);
                    // Built inactive so nothing runs before play-on-awake, emission and shape are
                    // turned off; the system then shows only particles pushed from frames, drawn
                    // with the prefab smoke's renderer settings.
                    clone.SetActive(false);
                    Smoke = clone.AddComponent<ParticleSystem>();
                    ParticleSystem.MainModule main = Smoke.main;
                    main.playOnAwake = false; main.maxParticles = sourcePs.main.maxParticles;
                    main.scalingMode = sourcePs.main.scalingMode;
                    ParticleSystem.EmissionModule emission = Smoke.emission; emission.enabled = false;
                    ParticleSystem.ShapeModule shape = Smoke.shape; shape.enabled = false;
                    ParticleSystemRenderer cloneRenderer = clone.GetComponent<ParticleSystemRenderer>();
                    cloneRenderer.sharedMaterial = sourceRenderer.sharedMaterial;
                    cloneRenderer.renderMode = sourceRenderer.renderMode;
                    cloneRenderer.alignment = sourceRenderer.alignment;
                    cloneRenderer.sortMode = sourceRenderer.sortMode;
                    cloneRenderer.minParticleSize = sourceRenderer.minParticleSize;
                    cloneRenderer.maxParticleSize = sourceRenderer.maxParticleSize;
                    cloneRenderer.normalDirection = sourceRenderer.normalDirection;
                    cloneRenderer.sortingFudge = sourceRenderer.sortingFudge;
                    cloneRenderer.pivot = sourceRenderer.pivot;
                    // Stopped and cleared before activation, then paused so the system does not
                    // simulate on its own.
                    Smoke.Stop(false);
                    Smoke.Clear(false);
                    clone.SetActive(true);
                    Smoke.Pause(false);
                }
                ApplyPose(Smoke.transform, frame.Smoke);
                ParticleSystem.MainModule smokeMain = Smoke.main;
                smokeMain.simulationSpace = (ParticleSystemSimulationSpace)frame.SimulationSpace;
                // The array is rebuilt every frame from the frame's particles; an empty list
                // leaves no particles.
                ParticleSystem.Particle[] particles = new ParticleSystem.Particle[frame.Particles.Length];
                for (int index = 0; index < particles.Length; index++)
                {
                    PlayerCigaretteWire.Particle source = frame.Particles[index];
                    particles[index] = new ParticleSystem.Particle {
                        position = source.Position, startSize = source.Size, rotation = source.Rotation,
                        startLifetime = source.StartLifetime, remainingLifetime = source.RemainingLifetime,
                        startColor = source.Color, randomSeed = source.Seed
                    };
                }
                Smoke.SetParticles(particles, particles.Length);
                // Paused again after SetParticles so the particles stay where the frame put them
                // until the next frame.
                Smoke.Pause(false);
                Smoke.gameObject.layer = frame.SmokeLayer;
                ParticleSystemRenderer renderer = Smoke.GetComponent<ParticleSystemRenderer>();
                renderer.sortingLayerID = frame.SmokeSortingLayer; renderer.sortingOrder = frame.SmokeSortingOrder;
                renderer.enabled = (frame.Flags & 8) != 0;
            }
            else if (Smoke != null)
            {
                Smoke.gameObject.SetActive(false);
                Object.Destroy(Smoke.gameObject);
                Smoke = null;
            }
            return rootValid;
        }
        private static void ApplyPose(Transform transform, PlayerCigaretteWire.Pose pose)
        {
            // Position and rotation are set in world space while scale is local; the objects built
            // here have no parent, so both mean the same.
            transform.position = pose.Position;
            transform.rotation = Quaternion.Euler(pose.Euler);
            transform.localScale = pose.Scale;
        }
        internal void Clear()
        {
            // Each object is deactivated first because Destroy completes only at the end of the
            // frame.
            if (Root != null) { Root.gameObject.SetActive(false); Object.Destroy(Root.gameObject); Root = null; }
            if (rootMaterial != null) { Object.Destroy(rootMaterial); rootMaterial = null; }
            if (Smoke != null) { Smoke.gameObject.SetActive(false); Object.Destroy(Smoke.gameObject); Smoke = null; }
        }
    }
}
