/*
 * Catalogues the Dragun boss's visual resources and samples the live effect objects into
 * DragunIntroWire parts each frame. DragunIntroResources walks the boss prefab once and records
 * its sprite collections, particle objects and spotlight material under BossChildrenWire.Key
 * hashes. Anything it cannot represent makes it throw. Its Resolve method later maps an incoming
 * part back to the single local resource that can draw it. DragunIntroSampler gets
 * DeclaredParticles at construction and LiveRoots on each Sample call. It turns every sprite,
 * particle system and light under those roots into a part with a small per-sampler id, appends
 * optional screen parts from SampleScreen, and encodes the frame through DragunIntroWire.Encode.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
namespace EtgMultiplayer
{
/// <summary>
/// Built once per Dragun prefab. The constructor fills every table, and afterwards only LiveRoots
/// and Resolve read them.
/// </summary>
public sealed class DragunIntroResources
{
    /// <summary>
    /// Shared budget for sprite entries (Add) and particle entries (AddParticles), each capped at
    /// 1024. The spotlight light entry is not counted.
    /// </summary>
    private int count;
    /// <summary>
    /// Set only for an advanced controller that has both a spotlight sprite and a material.
    /// LiveRoots reads its private m_spotlight through SpotlightLightField.
    /// </summary>
    private readonly DraGunController spotlightController;
    /// <summary>
    /// A bucket holds one of three things: several sprite entries that all share one collection
    /// object, exactly one particle entry, or exactly one light entry. A clash between these kinds
    /// under one key throws in Add or AddParticles.
    /// </summary>
    private readonly Dictionary<uint, List<Resource>> resources = new Dictionary<uint, List<Resource>>();
    /// <summary>
    /// Every accepted particle object, in discovery order. It doubles as the de-duplication list
    /// for AddParticles.
    /// </summary>
    private readonly List<GameObject> particles = new List<GameObject>();
    /// <summary>
    /// Only the third-eye particle objects. LiveRoots returns these directly, alongside the pool
    /// instances.
    /// </summary>
    private readonly List<GameObject> liveParticles = new List<GameObject>();
    /// <summary>
    /// Distinct VFX pools taken from the AIAnimators' OtherVFX. LiveRoots enumerates their spawned
    /// instances.
    /// </summary>
    private readonly List<VFXPool> pools = new List<VFXPool>();
    private static readonly FieldInfo SpotlightLightField =
        typeof(DraGunController).GetField(
            "m_spotlight", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Takes one of three shapes: a sprite (Source and Collection), a particle (ParticlePrefab and
    /// its sorting order), or a light (LightMaterial only).
    /// </summary>
    public sealed class Resource
    {
        public tk2dSprite Source;
        public tk2dSpriteCollectionData Collection;
        public GameObject ParticlePrefab;
        public int ParticleSortingOrder;
        public Material LightMaterial;
        public bool IsParticle
        {
            get { return ParticlePrefab != null; }
        }
    }

    /// <summary>
    /// Throws unless the prefab carries a DraGunIntroDoer or a DraGunController. It then gathers
    /// the spotlight, then the animator VFX pools, then the third-eye particles.
    /// </summary>
    public DragunIntroResources(AIActor prefab)
    {
        if (prefab == null)
            throw new InvalidOperationException("Dragun prefab missing");
        if (prefab.GetComponent<DraGunIntroDoer>() == null &&
            prefab.GetComponent<DraGunController>() == null)
            throw new InvalidOperationException(
                "Dragun native controllers missing");
        DraGunController spotlight =
            prefab.GetComponent<DraGunController>();
        // The spotlight is registered only when all three conditions hold. Otherwise
        // spotlightController stays null and LiveRoots never adds a light.
        if (spotlight != null && spotlight.isAdvanced &&
            spotlight.SpotlightSprite != null &&
            spotlight.SpotlightMaterial != null)
        {
            spotlightController = spotlight;
            AddRoot(spotlight.SpotlightSprite);
            // This assignment runs after AddRoot, so it replaces rather than joins any bucket
            // already stored under the material's key.
            resources[BossChildrenWire.Key(
                spotlight.SpotlightMaterial.name)] =
                new List<Resource>
                {
                    new Resource { LightMaterial =
                        spotlight.SpotlightMaterial }
                };
        }
        // Passing true includes inactive children, so effects that are disabled on the prefab are
        // still declared.
        foreach (AIAnimator animator in prefab.GetComponentsInChildren<AIAnimator>(true))
        {
            if (animator == null || animator.OtherVFX == null) continue;
            foreach (AIAnimator.NamedVFXPool named in animator.OtherVFX)
            {
                // A pool that several animators share is recorded and walked only once.
                if (named != null && named.vfxPool != null && !pools.Contains(named.vfxPool))
                {
                    pools.Add(named.vfxPool);
                    AddPool(named.vfxPool);
                }
            }
        }
        // Third-eye particles are added both as declared particles and as live roots, because they
        // are not spawned from a pool.
        foreach (DraGunThirdEyeController eye in prefab.GetComponentsInChildren<DraGunThirdEyeController>(true))
        {
            if (eye != null && eye.particleSystems != null)
            {
                foreach (ParticleSystem particle in eye.particleSystems)
                {
                    if (particle != null)
                    {
                        AddParticles(particle.gameObject);
                        if (!liveParticles.Contains(particle.gameObject))
                            liveParticles.Add(particle.gameObject);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the objects the sampler should walk this frame: every current instance of each pool,
    /// the third-eye particle objects, and the spotlight's light object. Duplicates are removed
    /// with List.Contains.
    /// </summary>
    public List<GameObject> LiveRoots()
    {
        List<GameObject> roots = new List<GameObject>();
        foreach (VFXPool pool in pools)
            pool.ForEach(delegate(GameObject instance)
            {
                if (instance != null && !roots.Contains(instance))
                    roots.Add(instance);
            });
        foreach (GameObject particle in liveParticles)
        {
            if (particle != null && !roots.Contains(particle))
                roots.Add(particle);
        }
        if (spotlightController != null)
        {
            // The `as` cast yields null for any other component type, and that skips the
            // spotlight.
            AdditionalBraveLight light = SpotlightLightField.GetValue(
                spotlightController) as AdditionalBraveLight;
            // This tests activeSelf. The sampler separately requires activeInHierarchy before
            // emitting a light part.
            if (light != null && light.gameObject.activeSelf)
                roots.Add(light.gameObject);
        }
        return roots;
    }

    /// <summary>
    /// Feeds the effect prefab of every VFXObject inside every VFXComplex of the pool to AddRoot.
    /// Null levels are skipped.
    /// </summary>
    private void AddPool(VFXPool pool)
    {
        if (pool == null || pool.effects == null) return;
        foreach (VFXComplex complex in pool.effects)
        {
            if (complex == null || complex.effects == null) continue;
            foreach (VFXObject effect in complex.effects)
            {
                if (effect != null && effect.effect != null)
                    AddRoot(effect.effect);
            }
        }
    }

    /// <summary>
    /// Every tk2dBaseSprite under the root must be a tk2dSprite with a renderer, or construction
    /// fails. Each sprite registers its current collection and also every collection referenced by
    /// its animation frames, so any frame the animator may show later can be resolved.
    /// </summary>
    private void AddRoot(GameObject root)
    {
        if (root == null) return;
        foreach (tk2dBaseSprite raw in root.GetComponentsInChildren<tk2dBaseSprite>(true))
        {
            tk2dSprite sprite = raw as tk2dSprite;
            if (sprite == null || sprite.renderer == null)
                throw new InvalidOperationException(
                    "Dragun effect sprite type is not represented");
            Add(sprite, sprite.Collection);
            tk2dSpriteAnimator animator = sprite.GetComponent<tk2dSpriteAnimator>();
            if (animator == null || animator.Library == null ||
                animator.Library.clips == null) continue;
            foreach (tk2dSpriteAnimationClip clip in animator.Library.clips)
            {
                if (clip == null || clip.frames == null) continue;
                foreach (tk2dSpriteAnimationFrame frame in clip.frames)
                    if (frame != null) Add(sprite, frame.spriteCollection);
            }
        }
        // Particle systems nested inside the same effect are declared after its sprites.
        AddParticles(root);
    }

    /// <summary>
    /// Declares each particle renderer whose object also has a ParticleSystem. The object must pass
    /// ParticlePrefabSafe and have a non-empty name. Its key is the hash of "particle/" plus that
    /// name, so the sampler can rebuild the key from the name alone.
    /// </summary>
    private void AddParticles(GameObject root)
    {
        foreach (ParticleSystemRenderer renderer in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            if (renderer == null || renderer.gameObject == null)
                continue;
            ParticleSystem system = renderer.gameObject.GetComponent<ParticleSystem>();
            if (system == null)
                continue;
            if (!ParticlePrefabSafe(renderer.gameObject))
                throw new InvalidOperationException(
                    "Dragun particle effect is not a pure visual");
            string name = renderer.gameObject.name;
            if (string.IsNullOrEmpty(name))
                throw new InvalidOperationException(
                    "Dragun particle effect has no authored name");
            // An object already declared is validated again but not counted again.
            if (particles.Contains(renderer.gameObject))
                continue;
            // The counter is raised before the check. For example, with 1024 entries stored, the
            // next new entry pushes it to 1025 and throws.
            if (++count > 1024)
                throw new InvalidOperationException(
                    "Dragun resource capacity");
            particles.Add(renderer.gameObject);
            uint key = BossChildrenWire.Key("particle/" + name);
            if (key == 0u)
                throw new InvalidOperationException(
                    "Dragun particle key invalid");
            List<Resource> bucket;
            if (!resources.TryGetValue(key, out bucket))
                resources[key] = bucket = new List<Resource>();
            // Two distinct particle objects with the same name, or a name whose key collides with
            // a collection or the spotlight material, throw instead of sharing a bucket.
            if (bucket.Count != 0)
                throw new InvalidOperationException(
                    "Dragun particle resource ambiguous");
            bucket.Add(new Resource
                {
                    ParticlePrefab = renderer.gameObject,
                    ParticleSortingOrder = renderer.sortingOrder,
                    Collection = null
                });
        }
    }

    /// <summary>
    /// Returns the internal list itself. DragunIntroSampler copies it at construction.
    /// </summary>
    public IList<GameObject> DeclaredParticles
    {
        get { return particles; }
    }

    /// <summary>
    /// Accepts an object only if every component in its hierarchy is a Transform, ParticleSystem,
    /// ParticleSystemRenderer or ParticleKiller, and none is null. A null entry means a component
    /// that did not load.
    /// </summary>
    private static bool ParticlePrefabSafe(GameObject prefab)
    {
        if (prefab == null)
            return false;
        foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
        {
            if (component == null)
                return false;
            if (component is Transform || component is ParticleSystem ||
                component is ParticleSystemRenderer)
                continue;
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour == null)
                return false;
            if (!(behaviour is ParticleKiller))
                return false;
        }
        return prefab.GetComponentInChildren<SpeculativeRigidbody>(true) == null;
    }

    /// <summary>
    /// A null collection is ignored. Every entry in a bucket must reference the same collection
    /// object, so two collections whose names hash alike throw. For example, sprites A and B on
    /// collection C give the bucket [A/C, B/C]; adding A again returns at A's entry without
    /// counting.
    /// </summary>
    private void Add(tk2dSprite source, tk2dSpriteCollectionData collection)
    {
        if (collection == null) return;
        uint key = BossChildrenWire.Key(collection.name);
        if (key == 0u)
            throw new InvalidOperationException(
                "Dragun collection key invalid");
        List<Resource> bucket;
        if (!resources.TryGetValue(key, out bucket))
            resources[key] = bucket = new List<Resource>();
        foreach (Resource existing in bucket)
        {
            if (!object.ReferenceEquals(existing.Collection, collection))
                throw new InvalidOperationException(
                    "Dragun collection identity ambiguous");
            if (object.ReferenceEquals(existing.Source, source))
                return;
        }
        if (++count > 1024)
            throw new InvalidOperationException(
                "Dragun resource capacity");
        bucket.Add(new Resource { Source = source, Collection = collection });
    }

    /// <summary>
    /// Part kind 4 resolves to the spotlight light entry and kind 1 to a particle. Every other kind
    /// is treated as a sprite and matched by collection key, sprite index, layer and the
    /// override-material flag. Any mismatch throws rather than returning a guess.
    /// </summary>
    public Resource Resolve(DragunIntroWire.Part part)
    {
        if (part == null)
            throw new InvalidOperationException(
                "Dragun resource not declared");
        if (part.Kind == 4)
        {
            List<Resource> lights;
            if (!resources.TryGetValue(part.Collection, out lights) ||
                lights.Count != 1 || lights[0].LightMaterial == null)
                throw new InvalidOperationException(
                    "Dragun spotlight material not declared");
            return lights[0];
        }
        if (part.Kind == 1)
            return ResolveParticle(part);
        List<Resource> bucket;
        if (!resources.TryGetValue(part.Collection, out bucket))
            throw new InvalidOperationException(
                "Dragun resource not declared");
        Resource resource = null;
        int candidates = 0;
        // A candidate must match the part's override bit (16) and, unless Layer is 255, its exact
        // layer. For example, Flags 17 with Layer 255 keeps only override-material sprites on any
        // layer.
        foreach (Resource candidate in bucket)
        {
            tk2dSprite source = candidate.Source;
            if (source == null || source.renderer == null ||
                source.usesOverrideMaterial !=
                    ((part.Flags & 16) != 0))
                continue;
            if (part.Layer != 255 &&
                source.gameObject.layer != part.Layer)
                continue;
            candidates++;
            // Several candidates are allowed only if they would render identically: the same
            // layer, sorting order, tiltworld-depth flag and, for override sprites, the same
            // shared material. The last matching candidate is returned.
            if (resource != null &&
                (resource.Source.gameObject.layer !=
                     source.gameObject.layer ||
                 resource.Source.SortingOrder !=
                     source.SortingOrder ||
                 resource.Source.ignoresTiltworldDepth !=
                     source.ignoresTiltworldDepth ||
                 (source.usesOverrideMaterial &&
                  resource.Source.renderer.sharedMaterial !=
                      source.renderer.sharedMaterial)))
                throw new InvalidOperationException(
                    "Dragun material or layer ambiguous: collection=" +
                    resource.Collection.name +
                    " sprite=" + part.Sprite +
                    " a=" + resource.Source.gameObject.name + "@" +
                    resource.Source.gameObject.layer + "/" +
                    resource.Source.SortingOrder + "/" +
                    resource.Source.ignoresTiltworldDepth +
                    " b=" + source.gameObject.name + "@" +
                    source.gameObject.layer + "/" +
                    source.SortingOrder + "/" +
                    source.ignoresTiltworldDepth + "/override=" +
                    (source.usesOverrideMaterial ? 1 : 0));
            resource = candidate;
        }
        // This only distinguishes an unmatched explicit layer in the error message. A wildcard
        // layer with no match fails below instead.
        if (candidates == 0 && part.Layer != 255)
            throw new InvalidOperationException(
                "Dragun resource layer not declared: layer=" + part.Layer +
                " collection=" +
                (bucket[0] == null || bucket[0].Collection == null
                    ? "-" : bucket[0].Collection.name));
        // The sprite index comes off the wire, so it is bounds-checked against this collection's
        // definitions before use.
        if (resource == null || resource.Collection == null ||
            resource.Collection.spriteDefinitions == null ||
            part.Sprite >= resource.Collection.spriteDefinitions.Length ||
            resource.Collection.spriteDefinitions[part.Sprite] == null)
            throw new InvalidOperationException(
                "Dragun sprite resource unavailable");
        tk2dSpriteDefinition definition =
            resource.Collection.spriteDefinitions[part.Sprite];
        // Definitions that would build a Physics2D box collider are refused.
        if (definition.physicsEngine ==
                tk2dSpriteDefinition.PhysicsEngine.Physics2D &&
            definition.colliderType ==
                tk2dSpriteDefinition.ColliderType.Box)
            throw new InvalidOperationException(
                "Dragun sprite creates collider");
        // An override-material sprite is usable only if its renderer actually has a shared
        // material.
        if (resource.Source.usesOverrideMaterial &&
            resource.Source.renderer.sharedMaterial == null)
            throw new InvalidOperationException(
                "Dragun override material missing");
        return resource;
    }

    /// <summary>
    /// Returns the bucket's particle entry. Several particle entries are tolerated only if they
    /// point at the same prefab object.
    /// </summary>
    private Resource ResolveParticle(DragunIntroWire.Part part)
    {
        List<Resource> bucket;
        if (!resources.TryGetValue(part.Collection, out bucket))
            throw new InvalidOperationException(
                "Dragun resource not declared");
        Resource resource = null;
        foreach (Resource candidate in bucket)
        {
            if (candidate.IsParticle)
            {
                if (resource != null &&
                    !object.ReferenceEquals(resource.ParticlePrefab,
                        candidate.ParticlePrefab))
                    throw new InvalidOperationException(
                        "Dragun particle resource ambiguous");
                resource = candidate;
            }
        }
        if (resource == null || resource.ParticlePrefab == null)
            throw new InvalidOperationException(
                "Dragun particle resource unavailable");
        return resource;
    }

}

/// <summary>
/// Holds per-stream state: the frame sequence and the object-to-id table. One instance should serve
/// the whole intro so that ids and sequence numbers stay consistent between frames.
/// </summary>
public sealed class DragunIntroSampler
{
    private readonly List<GameObject> declaredParticles;
    /// <summary>
    /// Raised once per Sample and never left at 0. On wrap-around, 0xFFFFFFFF goes to 0 and is
    /// bumped to 1.
    /// </summary>
    private uint sequence;
    /// <summary>
    /// Order of first sighting defines ids as index + 3, so ids 1 and 2 stay free for the light and
    /// fade parts from SampleScreen.
    /// </summary>
    private readonly List<object> identities = new List<object>();
    /// <summary>
    /// A null argument gives an empty list. Every particle renderer met during sampling then
    /// throws.
    /// </summary>
    public DragunIntroSampler(IEnumerable<GameObject> declaredParticles)
    {
        this.declaredParticles = declaredParticles == null
            ? new List<GameObject>()
            : new List<GameObject>(declaredParticles);
    }

    /// <summary>
    /// Convenience overload with no screen parts. The encoded packets are discarded.
    /// </summary>
    public DragunIntroWire.Frame Sample(ushort enemy,
        IEnumerable<GameObject> roots, bool completed)
    {
        return Sample(enemy, roots, completed, null);
    }

    /// <summary>
    /// Discards the encoded packets but still encodes, so an unrepresentable frame throws here too.
    /// </summary>
    public DragunIntroWire.Frame Sample(ushort enemy,
        IEnumerable<GameObject> roots, bool completed,
        DragunIntroWire.Part[] screen)
    {
        byte[][] unusable;
        return Sample(enemy, roots, completed, screen, out unusable);
    }

    /// <summary>
    /// Walks each root three times: first its light, then every sprite including hidden ones, then
    /// the remaining renderers. The result is a frame plus its encoded packets. The seen sets keep
    /// overlapping roots from emitting the same object twice and let the renderer pass skip
    /// renderers that already belong to sprites.
    /// </summary>
    internal DragunIntroWire.Frame Sample(ushort enemy,
        IEnumerable<GameObject> roots, bool completed,
        DragunIntroWire.Part[] screen, out byte[][] packets)
    {
        List<DragunIntroWire.Part> parts = new List<DragunIntroWire.Part>();
        HashSet<Renderer> seenRenderers = new HashSet<Renderer>();
        HashSet<tk2dBaseSprite> seenSprites =
            new HashSet<tk2dBaseSprite>();
        HashSet<Renderer> seenParticles =
            new HashSet<Renderer>();
        bool activity = false;
        if (roots != null)
        {
            foreach (GameObject root in roots)
            {
                if (root == null) continue;
                AdditionalBraveLight light =
                    root.GetComponent<AdditionalBraveLight>();
                // Packs the light into the generic part fields: intensity goes in Angle, radius in
                // ScaleX, and the shader's _LightOrigin x and y in ScaleY and SpriteScaleX.
                if (light != null && root.activeInHierarchy)
                {
                    Vector3 position = light.transform.position;
                    Vector4 shader =
                        light.CustomLightMaterial.GetVector("_LightOrigin");
                    Color32 tint = light.LightColor;
                    parts.Add(new DragunIntroWire.Part
                    {
                        Kind = 4,
                        Id = (ushort)StableId(light),
                        Flags = 1,
                        Collection = BossChildrenWire.Key(
                            light.CustomLightMaterial.name),
                        X = position.x, Y = position.y, Z = position.z,
                        Angle = light.LightIntensity,
                        ScaleX = light.LightRadius,
                        ScaleY = shader.x,
                        SpriteScaleX = shader.y,
                        R = tint.r, G = tint.g, B = tint.b, A = tint.a
                    });
                    activity = true;
                }
                foreach (tk2dBaseSprite raw in root.GetComponentsInChildren<tk2dBaseSprite>(true))
                {
                    tk2dSprite sprite = raw as tk2dSprite;
                    // The sprite is marked seen before the type check. A sprite repeated across
                    // roots is therefore skipped silently, while the first occurrence is still
                    // validated.
                    if (!seenSprites.Add(raw))
                        continue;
                    if (sprite == null ||
                        sprite.Collection == null ||
                        sprite.renderer == null)
                        throw new InvalidOperationException(
                            "Dragun effect sprite type is not represented");
                    Renderer renderer = sprite.renderer;
                    seenRenderers.Add(renderer);
                    // Inactive or disabled sprites are still sent, with visibility bit 0, but only
                    // visible ones count as activity.
                    bool visible = sprite.enabled && renderer.enabled &&
                        sprite.gameObject.activeInHierarchy;
                    if (visible && !activity)
                        activity = true;
                    uint id = StableId(sprite);
                    if (id == 0u)
                        throw new InvalidOperationException(
                            "Dragun sprite exceeds part capacity");
                    // The flag bits are 1 visible, 2 flipX, 4 flipY, 8 perpendicular and 16
                    // override material. Resolve matches on bit 16. For example, a visible,
                    // horizontally flipped override sprite has flags 1|2|16 = 19.
                    DragunIntroWire.Part part =
                        new DragunIntroWire.Part
                        {
                            Kind = 0,
                            Id = (ushort)id,
                            Flags = (byte)((visible ? 1 : 0) |
                                (sprite.FlipX ? 2 : 0) |
                                (sprite.FlipY ? 4 : 0) |
                                (sprite.IsPerpendicular ? 8 : 0) |
                                (sprite.usesOverrideMaterial ? 16 : 0)),
                            Sprite = (ushort)sprite.spriteId,
                            Collection = BossChildrenWire.Key(
                                sprite.Collection.name)
                        };
                    Vector3 pos = sprite.transform.position;
                    Vector3 scale = sprite.transform.lossyScale;
                    part.X = pos.x; part.Y = pos.y; part.Z = pos.z;
                    part.Angle = sprite.transform.eulerAngles.z;
                    part.ScaleX = scale.x; part.ScaleY = scale.y;
                    part.SpriteScaleX = sprite.scale.x;
                    part.SpriteScaleY = sprite.scale.y;
                    part.Height = sprite.HeightOffGround;
                    int layer = sprite.gameObject.layer;
                    // 255 is reserved as the "any layer" wildcard that Resolve skips. Unity layers
                    // are 0 to 31, so they normally pass through unchanged.
                    part.Layer = layer >= 0 && layer < 255
                        ? (byte)layer : (byte)255;
                    Color32 color = sprite.color;
                    part.R = color.r; part.G = color.g;
                    part.B = color.b; part.A = color.a;
                    parts.Add(part);
                }
                Renderer[] renderers =
                    root.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer renderer in renderers)
                {
                    // Unlike sprites, disabled or inactive renderers here are skipped entirely.
                    // Any renderer that is left and is not a particle renderer fails the frame.
                    if (renderer == null || !renderer.enabled ||
                        !renderer.gameObject.activeInHierarchy ||
                        seenRenderers.Contains(renderer))
                        continue;
                    if (renderer is ParticleSystemRenderer)
                    {
                        if (!seenParticles.Add(renderer))
                            continue;
                        SampleParticle(parts, renderer);
                        activity = true;
                        continue;
                    }
                    throw new InvalidOperationException(
                        "Dragun non-sprite renderer is not represented: " +
                        renderer.name);
                }
            }
        }
        // Screen parts are appended only while the intro is still running, and they always count
        // as activity.
        if (!completed && screen != null)
        {
            for (int index = 0; index < screen.Length; index++)
            {
                if (screen[index] == null) continue;
                parts.Add(screen[index]);
                activity = true;
            }
        }
        DragunIntroWire.Frame frame = new DragunIntroWire.Frame();
        frame.Enemy = enemy;
        if (++sequence == 0u) sequence++;
        frame.Sequence = sequence;
        frame.Parts = parts.ToArray();
        // A frame ends only when the caller reports completion and nothing was active. For
        // example, if completed is true but a particle is still rendering, the frame is not ended
        // and its parts are kept. An ended frame carries no parts.
        frame.Ended = completed && !activity;
        if (frame.Ended)
            frame.Parts = new DragunIntroWire.Part[0];
        // A null result from Encode is treated as a frame that cannot be sent.
        packets = DragunIntroWire.Encode(frame, 255);
        if (packets == null)
            throw new InvalidOperationException(
                "Dragun frame not representable");
        return frame;
    }

    /// <summary>
    /// The renderer's object must be one of the declared particle objects by reference. Its key is
    /// rebuilt from the same "particle/" plus name as in AddParticles, so ResolveParticle finds it.
    /// Age and random seed travel with the transform.
    /// </summary>
    private void SampleParticle(List<DragunIntroWire.Part> parts, Renderer renderer)
    {
        GameObject particlePrefab = null;
        foreach (GameObject prefab in declaredParticles)
        {
            if (object.ReferenceEquals(prefab, renderer.gameObject))
            {
                particlePrefab = prefab;
                break;
            }
        }
        if (particlePrefab == null)
            throw new InvalidOperationException(
                "Dragun native particle renderer is not represented: " +
                renderer.name);
        ParticleSystem particleSystem =
            particlePrefab.GetComponent<ParticleSystem>();
        if (particleSystem == null)
            throw new InvalidOperationException(
                "Dragun particle effect missing system: " +
                particlePrefab.name);
        uint id = StableId(particlePrefab);
        if (id == 0u)
            throw new InvalidOperationException(
                "Dragun particle exceeds part capacity");
        // A negative or non-finite system time fails the frame rather than sending an unusable
        // age.
        float age = particleSystem.time;
        if (float.IsNaN(age) || float.IsInfinity(age) || age < 0f)
            throw new InvalidOperationException(
                "Dragun particle age unavailable");
        DragunIntroWire.Part part = new DragunIntroWire.Part
        {
            Kind = 1, Id = (ushort)id,
            Flags = (byte)((renderer.enabled &&
                particlePrefab.activeInHierarchy)
                ? 1 : 0),
            Collection = BossChildrenWire.Key("particle/" + particlePrefab.name)
        };
        Vector3 position = particlePrefab.transform.position;
        Vector3 scale = particlePrefab.transform.lossyScale;
        part.X = position.x; part.Y = position.y; part.Z = position.z;
        part.Angle = particlePrefab.transform.eulerAngles.z;
        part.AngleX = particlePrefab.transform.eulerAngles.x;
        part.AngleY = particlePrefab.transform.eulerAngles.y;
        part.ScaleX = scale.x; part.ScaleY = scale.y; part.ScaleZ = scale.z;
        // These sprite-only fields are zeroed so that particle parts carry no leftover values.
        part.SpriteScaleX = 0f; part.SpriteScaleY = 0f; part.Height = 0f;
        int layer = particlePrefab.layer;
        part.Layer = layer >= 0 && layer < 255
            ? (byte)layer : (byte)255;
        part.Age = age;
        part.Seed = particleSystem.randomSeed;
        parts.Add(part);
    }

    /// <summary>
    /// Linear search by reference. Ids run from 3 to 255, so at most 253 objects can be tracked.
    /// The 254th distinct owner gets 0, which callers turn into a capacity error.
    /// </summary>
    private uint StableId(object owner)
    {
        for (int index = 0; index < identities.Count; index++)
            if (object.ReferenceEquals(identities[index], owner))
                return (uint)(index + 3);
        if (identities.Count + 2 >= 255)
            return 0u;
        identities.Add(owner);
        return (uint)(identities.Count + 2);
    }

    /// <summary>
    /// Returns null unless the Dragun controller is near death or transitioning. Otherwise it
    /// returns a kind-2 ambient-light part with id 1, plus a kind-3 fade part with id 2 when the
    /// Pixelator has a fade material. Sample appends these through its screen argument.
    /// </summary>
    public DragunIntroWire.Part[] SampleScreen(AIActor actor)
    {
        if (actor == null) return null;
        DraGunController controller = actor.GetComponent<DraGunController>();
        if (controller == null || (!controller.IsNearDeath && !controller.IsTransitioning))
            return null;
        List<DragunIntroWire.Part> parts = new List<DragunIntroWire.Part>(2);
        Color ambient = RenderSettings.ambientLight;
        DragunIntroWire.Part light = new DragunIntroWire.Part();
        light.Kind = 2; light.Id = 1;
        light.Flags = 1; light.Collection = 1;
        // Ambient red, green and blue go in X, Y and Z. Angle becomes 1 only when the room's
        // prototype data uses a custom ambient.
        light.X = ambient.r; light.Y = ambient.g; light.Z = ambient.b;
        light.Angle = 0f;
        try
        {
            Dungeonator.RoomHandler room = actor.ParentRoom;
            if (room != null && room.area != null && room.area.runtimePrototypeData != null && room.area.runtimePrototypeData.usesCustomAmbient)
                light.Angle = 1f;
        }
        catch (Exception) { }
        parts.Add(light);
        Pixelator pixelator = Pixelator.HasInstance ? Pixelator.Instance : null;
        if (pixelator != null && pixelator.FadeMaterial != null)
        {
            DragunIntroWire.Part fade = new DragunIntroWire.Part();
            fade.Kind = 3; fade.Id = 2;
            fade.Flags = 1; fade.Collection = 1;
            // The fade amount goes in X, and the fade tint's red, green, blue and alpha go in Y,
            // Z, Angle and ScaleX.
            fade.X = pixelator.fade;
            Color tint = pixelator.FadeColor;
            fade.Y = tint.r; fade.Z = tint.g; fade.Angle = tint.b;
            fade.ScaleX = tint.a;
            parts.Add(fade);
        }
        return parts.ToArray();
    }
}
}
