/*
 * Turns the sprites and native particle renderers of a Bashellisk death effect into one
 * BashelliskDeathWire.Frame per Sample call, giving each sampled object a wire Id that stays the
 * same across calls. The constructor records particle objects declared inside effect prefabs.
 * RegisterEffect binds the matching clones inside a spawned instance to those particles and adds
 * the instance's sprites. RetireEffect drops everything under an instance and marks it so Sample
 * skips it. Sample walks the given roots plus every registered clone and sprite, and once a
 * completed call finds nothing active, or after Dispose, it latches ended and emits only empty
 * frames.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EtgMultiplayer
{
    // Stateful collector: holds identity registries across ticks so a part keeps a stable ID for
    // its lifetime.
    public sealed class BashelliskDeathSampler : IDisposable
    {
        /// <summary>
        /// With no declared particles, no clone can be registered, so Sample throws on any enabled,
        /// active renderer that is not a tk2d sprite's.
        /// </summary>
        public BashelliskDeathSampler() { }

        /// <summary>
        /// declaredParticles are objects inside prefab hierarchies; null and repeated entries are
        /// dropped. When both callbacks are given, captureMaterialWithPart is used and
        /// captureMaterial is ignored.
        /// </summary>
        public BashelliskDeathSampler(
            IEnumerable<GameObject> declaredParticles,
            Func<tk2dBaseSprite, BashelliskDeathWire.MaterialState> captureMaterial = null,
            bool capturePresentation = false,
            Func<tk2dBaseSprite, BashelliskDeathWire.Part, BashelliskDeathWire.MaterialState>
                captureMaterialWithPart = null)
        {
            this.capturePresentation = capturePresentation;
            this.captureMaterialWithPart = captureMaterialWithPart;
            this.captureMaterial = captureMaterial;
            // A null sequence only means no particles; the callbacks and presentation setting are
            // still kept.
            if (declaredParticles == null)
                return;
            foreach (GameObject particle in declaredParticles)
                if (particle != null && !particles.Contains(particle))
                    particles.Add(particle);
        }

        /// <summary>
        /// The list index is the wire Id. Entries are sprites or particle GameObjects. A retired
        /// entry becomes null instead of being removed, so later Ids do not shift; null slots are
        /// never reused, so the 255 cap counts them too.
        /// </summary>
        private readonly List<object> identities = new List<object>();
        private readonly List<GameObject> particles = new List<GameObject>();
        /// <summary>
        /// Maps an instantiated particle clone to the declared prefab particle it was found from;
        /// the prefab particle's name forms the part's Collection key.
        /// </summary>
        private readonly Dictionary<GameObject, GameObject> particleInstances
            = new Dictionary<GameObject, GameObject>();
        /// <summary>
        /// Sprites found under registered instances; they are sampled even when the caller's roots
        /// do not contain them.
        /// </summary>
        private readonly List<tk2dBaseSprite> effectSprites = new List<tk2dBaseSprite>();
        /// <summary>
        /// Objects that Sample skips as roots, sprites or renderers; registering an effect again
        /// removes its entries.
        /// </summary>
        private readonly HashSet<GameObject> retired = new HashSet<GameObject>();
        /// <summary>
        /// Scratch list so that RetireEffect does not change particleInstances while enumerating
        /// its keys.
        /// </summary>
        private readonly List<GameObject> retiredParticles = new List<GameObject>();
        private Func<tk2dBaseSprite, BashelliskDeathWire.MaterialState> captureMaterial;
        private Func<tk2dBaseSprite, BashelliskDeathWire.Part, BashelliskDeathWire.MaterialState>
            captureMaterialWithPart;
        private uint sequence;
        /// <summary>
        /// Only Sample and Dispose set this and nothing clears it; once true, registration and
        /// retirement return early.
        /// </summary>
        private bool ended;
        private bool capturePresentation;

        /// <summary>
        /// Every check runs in the first two loops, and state changes only after them, so a throw
        /// leaves the sampler as it was.
        /// </summary>
        public void RegisterEffect(GameObject prefab, GameObject instance)
        {
            if (ended || prefab == null || instance == null || object.ReferenceEquals(prefab, instance))
                return;
            List<tk2dBaseSprite> sprites = new List<tk2dBaseSprite>();
            Dictionary<GameObject, GameObject> registered = new Dictionary<GameObject, GameObject>();
            foreach (tk2dBaseSprite sprite in instance.GetComponentsInChildren<tk2dBaseSprite>(true))
            {
                if (sprite != null && !effectSprites.Contains(sprite))
                {
                    // Counts existing plus pending sprites: with 250 bound and 5 pending, the next
                    // new sprite throws.
                    if (effectSprites.Count + sprites.Count >= 255)
                        throw new InvalidOperationException(
                            "Bashellisk effect sprite binding capacity exceeded");
                    sprites.Add(sprite);
                }
            }
            // Climbs from each declared particle to the prefab root, recording the path; a
            // particle whose ancestors never reach the prefab belongs to another prefab and is
            // skipped.
            foreach (GameObject particle in particles)
            {
                if (particle == null)
                    continue;
                List<Transform> path = new List<Transform>();
                Transform node = particle.transform;
                while (node != null && node != prefab.transform)
                {
                    path.Add(node);
                    node = node.parent;
                }
                if (node == null)
                    continue;

                // Walks down the instance by the same sibling indices from the top. For
                // prefab/A(index 1)/B(index 0) the path is [B, A], so it takes GetChild(1) then
                // GetChild(0), and the names must match A then B.
                Transform clone = instance.transform;
                for (int element = path.Count - 1; element >= 0; element--)
                {
                    int index = path[element].GetSiblingIndex();
                    if (index >= clone.childCount)
                        throw new InvalidOperationException(
                            "Bashellisk particle clone path unavailable");
                    clone = clone.GetChild(index);
                    if (!string.Equals(
                        clone.gameObject.name, path[element].gameObject.name,
                        StringComparison.Ordinal))
                        throw new InvalidOperationException(
                            "Bashellisk particle clone path mismatch");
                }
                GameObject cloned = clone.gameObject;
                // A clone must keep both a ParticleSystem and its renderer, since Sample reads the
                // system and finds the clone through the renderer.
                if (cloned.GetComponent<ParticleSystem>() == null
                    || cloned.GetComponent<ParticleSystemRenderer>() == null)
                    throw new InvalidOperationException(
                        "Bashellisk particle clone components unavailable");
                GameObject bound;
                // Binding a clone again to the same particle is allowed and does not count toward
                // capacity; binding it to a different particle throws.
                if (particleInstances.TryGetValue(cloned, out bound) && bound != particle)
                    throw new InvalidOperationException(
                        "Bashellisk particle clone resource changed");
                if (!particleInstances.ContainsKey(cloned)
                    && particleInstances.Count + registered.Count >= 255)
                    throw new InvalidOperationException(
                        "Bashellisk particle binding capacity exceeded");
                registered[cloned] = particle;
            }
            // Commit phase: nothing below can throw.
            foreach (tk2dBaseSprite sprite in sprites)
            {
                // Binding is enemy-scoped, not per-effect-instance; reactivate retired clones.
                effectSprites.Add(sprite);
                retired.Remove(sprite.gameObject);
            }
            foreach (KeyValuePair<GameObject, GameObject> pair in registered)
            {
                particleInstances[pair.Key] = pair.Value;
                retired.Remove(pair.Key);
            }
            // Removes the instance itself from retired, since RetireEffect may have added it.
            retired.Remove(instance);
        }

        /// <summary>
        /// True when root is instance itself or any of its ancestors, found by following parent
        /// transforms upward.
        /// </summary>
        public static bool IsInEffect(GameObject instance, GameObject root)
        {
            if (instance == null || root == null)
                return false;
            for (Transform node = instance.transform; node != null; node = node.parent)
                if (object.ReferenceEquals(node, root.transform))
                    return true;
            return false;
        }

        /// <summary>
        /// Removes from the sprite, particle and identity tracking everything under instance and
        /// adds it to retired. The instance is marked retired only if something under it was
        /// tracked; a marked instance is then skipped even when it is passed to Sample as a root.
        /// </summary>
        public void RetireEffect(GameObject instance)
        {
            if (instance == null || ended)
                return;
            bool retiredAny = false;
            for (int i = effectSprites.Count - 1; i >= 0; i--)
            {
                tk2dBaseSprite sprite = effectSprites[i];
                if (sprite == null || !IsInEffect(sprite.gameObject, instance))
                    continue;
                retired.Add(sprite.gameObject);
                effectSprites.RemoveAt(i);
                retiredAny = true;
            }
            retiredParticles.Clear();
            foreach (GameObject key in particleInstances.Keys)
                if (IsInEffect(key, instance))
                    retiredParticles.Add(key);
            foreach (GameObject key in retiredParticles)
            {
                retired.Add(key);
                particleInstances.Remove(key);
                retiredAny = true;
            }
            retiredParticles.Clear();
            // Nulling the slot keeps other Ids stable; a retired object seen again later gets a
            // new appended Id.
            for (int i = 0; i < identities.Count; i++)
            {
                tk2dBaseSprite sprite = identities[i] as tk2dBaseSprite;
                // A slot holds either a sprite, checked through its GameObject, or a particle
                // GameObject; a null slot gives a null candidate, which IsInEffect rejects.
                GameObject candidate = sprite == null ? identities[i] as GameObject : sprite.gameObject;
                if (!IsInEffect(candidate, instance))
                    continue;
                retired.Add(candidate);
                identities[i] = null;
                retiredAny = true;
            }
            if (retiredAny)
                retired.Add(instance);
        }

        public bool CapturePresentation { get { return capturePresentation; } }

        /// <summary>
        /// Ends the sampler: later Sample calls skip traversal and return Ended frames with no
        /// parts, and the capture callbacks are released.
        /// </summary>
        public void Dispose()
        {
            ended = true;
            identities.Clear();
            particles.Clear();
            particleInstances.Clear();
            effectSprites.Clear();
            retired.Clear();
            retiredParticles.Clear();
            captureMaterial = null;
            captureMaterialWithPart = null;
        }

        // Samples every active sprite and authoritative native-particle renderer under the given
        // death-effect root instances. Completion is accepted only once no sampled root is active.
        public BashelliskDeathWire.Frame Sample(
            ushort enemy, IEnumerable<GameObject> roots, bool completed)
        {
            // Checks the frame with ValidFrame instead of encoding it.
            byte[][] ignored;
            return Sample(enemy, roots, completed, out ignored, false);
        }

        /// <summary>
        /// The root list is extended with registered clones and effect sprites; the seen sets stop
        /// an object reachable from several roots from being emitted twice.
        /// </summary>
        internal BashelliskDeathWire.Frame Sample(
            ushort enemy, IEnumerable<GameObject> roots, bool completed,
            out byte[][] packets, bool publish = false)
        {
            List<BashelliskDeathWire.Part> parts = new List<BashelliskDeathWire.Part>();
            HashSet<tk2dBaseSprite> seenSprites = new HashSet<tk2dBaseSprite>();
            HashSet<GameObject> seenParticles = new HashSet<GameObject>();
            HashSet<Renderer> seenRenderers = new HashSet<Renderer>();
            bool activeRenderer = false;
            List<GameObject> sampleRoots = new List<GameObject>(roots);
            foreach (GameObject particle in particleInstances.Keys)
                if (particle != null)
                    sampleRoots.Add(particle);
            foreach (tk2dBaseSprite sprite in effectSprites)
                if (sprite != null)
                    sampleRoots.Add(sprite.gameObject);
            // When already ended, nothing is visited and activeRenderer stays false.
            if (!ended)
                foreach (GameObject effect in sampleRoots)
            {
                if (effect == null || retired.Contains(effect))
                    continue;
                // Any non-retired root that is active in the hierarchy, including appended clones
                // and sprites, blocks completion.
                activeRenderer |= effect.activeInHierarchy;
                // Inactive children are included, so a hidden sprite still emits a part with the
                // enabled bit clear and keeps its Id.
                foreach (tk2dBaseSprite sprite in effect.GetComponentsInChildren<tk2dBaseSprite>(true))
                {
                    if (sprite == null || sprite.renderer == null || retired.Contains(sprite.gameObject))
                        continue;
                    // Recorded before the duplicate check so the renderer pass below skips every
                    // tk2d sprite's renderer.
                    seenRenderers.Add(sprite.renderer);
                    if (!seenSprites.Add(sprite))
                        continue;
                    // The sprite id must fit the ushort Sprite field.
                    if (sprite.Collection == null || sprite.spriteId < 0 || sprite.spriteId > ushort.MaxValue)
                        throw new InvalidOperationException("Bashellisk sprite resource unavailable");
                    // Reference lookup keeps the Id stable; a new sprite is appended, up to 255
                    // entries.
                    int id = identities.FindIndex(prior => object.ReferenceEquals(prior, sprite));
                    if (id < 0)
                    {
                        if (identities.Count >= 255)
                            throw new InvalidOperationException(
                                "Bashellisk sprite identity capacity exceeded");
                        id = identities.Count;
                        identities.Add(sprite);
                    }
                    bool enabled = sprite.renderer.enabled && sprite.gameObject.activeInHierarchy;
                    Vector3 position = sprite.transform.position;
                    Vector3 worldScale = sprite.transform.lossyScale;
                    Vector3 spriteScale = sprite.scale;
                    Color32 color = sprite.color;
                    tk2dClippedSprite clipped = sprite as tk2dClippedSprite;
                    // Only tk2dSprite and tk2dClippedSprite are supported: Kind 0 for plain, 2 for
                    // clipped.
                    if (!(sprite is tk2dSprite) && clipped == null)
                        throw new InvalidOperationException("Bashellisk sampled sprite type unavailable");
                    // Flags bits: 1 enabled, 2 FlipX, 4 FlipY, 8 perpendicular, 16 override
                    // material, with 32 added below for presentation. An unclipped sprite gets the
                    // full 0..1 clip rectangle.
                    BashelliskDeathWire.Part part = new BashelliskDeathWire.Part
                    {
                        Id = (ushort)id,
                        Kind = clipped == null ? (byte)0 : (byte)2,
                        Flags = (byte)((enabled ? 1 : 0) | (sprite.FlipX ? 2 : 0)
                            | (sprite.FlipY ? 4 : 0) | (sprite.IsPerpendicular ? 8 : 0)
                            | (sprite.usesOverrideMaterial ? 16 : 0)),
                        Sprite = (ushort)sprite.spriteId,
                        Collection = BossChildrenWire.Key(sprite.Collection.name),
                        X = position.x, Y = position.y, Z = position.z,
                        Angle = sprite.transform.eulerAngles.z,
                        ScaleX = worldScale.x, ScaleY = worldScale.y,
                        SpriteScaleX = spriteScale.x, SpriteScaleY = spriteScale.y,
                        Height = sprite.HeightOffGround,
                        R = color.r, G = color.g, B = color.b, A = color.a,
                        ClipLeft = clipped == null ? 0f : clipped.clipBottomLeft.x,
                        ClipBottom = clipped == null ? 0f : clipped.clipBottomLeft.y,
                        ClipRight = clipped == null ? 1f : clipped.clipTopRight.x,
                        ClipTop = clipped == null ? 1f : clipped.clipTopRight.y
                    };
                    if (capturePresentation)
                    {
                        part.Flags |= 32;
                        part.HasPresentation = true;
                        part.SortingLayer = sprite.renderer.sortingLayerID;
                        // The checked cast throws OverflowException when SortingOrder is outside
                        // the short range.
                        part.SortingOrder = checked((short)sprite.SortingOrder);
                        part.IgnoreTilt = sprite.ignoresTiltworldDepth;
                        if (sprite.gameObject.layer < 0 || sprite.gameObject.layer > 31)
                            throw new InvalidOperationException(
                                "Bashellisk presentation layer unavailable");
                        part.Layer = (byte)sprite.gameObject.layer;
                    }
                    try
                    {
                        // The callback receives the part with flags and presentation fields
                        // already set; any exception it throws is wrapped with the sprite's name,
                        // collection and id.
                        part.Material = captureMaterialWithPart != null
                            ? captureMaterialWithPart(sprite, part)
                            : captureMaterial == null ? null : captureMaterial(sprite);
                    }
                    catch (Exception error)
                    {
                        throw new InvalidOperationException(
                            "Bashellisk material capture failed for sprite=" +
                            (sprite.gameObject == null ? "-" : sprite.gameObject.name) +
                            " collection=" +
                            (sprite.Collection == null ? "-" : sprite.Collection.name) +
                            " id=" + sprite.spriteId + ": " +
                            error.GetType().Name + " " + error.Message,
                            error);
                    }
                    parts.Add(part);
                }
                // Every enabled, active renderer not already handled as a sprite must be a
                // registered particle clone; any other renderer throws, so nothing visible goes
                // unsampled.
                foreach (Renderer renderer in
                    effect.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer == null || retired.Contains(renderer.gameObject) || !renderer.enabled
                        || !renderer.gameObject.activeInHierarchy || seenRenderers.Contains(renderer))
                        continue;
                    GameObject particle = ParticleRoot(renderer);
                    if (particle != null)
                    {
                        // Each clone yields one Kind 1 part per frame, carrying its full rotation,
                        // 3D scale, system time as Age, and random seed.
                        if (seenParticles.Add(particle))
                        {
                            Transform transform = particle.transform;
                            Vector3 position = transform.position;
                            Vector3 worldScale = transform.lossyScale;
                            int id = identities.FindIndex(
                                prior => object.ReferenceEquals(prior, particle));
                            if (id < 0)
                            {
                                if (identities.Count >= 255)
                                    throw new InvalidOperationException(
                                        "Bashellisk sprite identity capacity exceeded");
                                id = identities.Count;
                                identities.Add(particle);
                            }
                            ParticleSystem parent = particle.GetComponent<ParticleSystem>();
                            float age = parent == null ? 0f : parent.time;
                            uint seed = parent == null ? 0u : parent.randomSeed;
                            // Age must be finite and non-negative.
                            if (float.IsNaN(age) || float.IsInfinity(age) || age < 0f)
                                throw new InvalidOperationException(
                                    "Bashellisk particle age unavailable");
                            parts.Add(new BashelliskDeathWire.Part
                            {
                                Id = (ushort)id,
                                Kind = 1,
                                Flags = 1,
                                Sprite = 0,
                                Collection = BossChildrenWire.Key(
                                    "particle/" + particleInstances[particle].name),
                                X = position.x, Y = position.y, Z = position.z,
                                Angle = transform.eulerAngles.z,
                                AngleX = transform.eulerAngles.x,
                                AngleY = transform.eulerAngles.y,
                                ScaleX = worldScale.x, ScaleY = worldScale.y,
                                ScaleZ = worldScale.z,
                                Age = age, Seed = seed
                            });
                        }
                        // Recorded so the same renderer reached from another root is skipped.
                        seenRenderers.Add(renderer);
                        continue;
                    }
                    // An unregistered particle renderer is reported by name; any other renderer
                    // kind throws a general error.
                    if (renderer is ParticleSystemRenderer)
                        throw new InvalidOperationException(
                            "Bashellisk native particle renderer is not represented: " +
                            renderer.gameObject.name);
                    throw new InvalidOperationException("Bashellisk non-sprite renderer is not represented");
                }
            }
            // Latches: completed=true while a lingering particle clone is still active leaves
            // ended false, and frames continue until a completed call finds nothing active.
            ended |= completed && !activeRenderer;
            if (ended)
                parts.Clear();
            // Wraps from uint.MaxValue to 0 and then to 1, so no frame carries sequence 0.
            if (++sequence == 0)
                sequence++;
            BashelliskDeathWire.Frame frame = new BashelliskDeathWire.Frame
            {
                Enemy = enemy,
                Sequence = sequence,
                Ended = ended,
                Parts = parts.ToArray()
            };
            // Publishing encodes the frame and treats a null result as rejection; otherwise
            // ValidFrame decides. Either way LastRejection and the part count go into the message.
            packets = publish ? BashelliskDeathWire.Encode(frame, 255) : null;
            bool tooLarge;
            if (publish ? packets == null : !BashelliskDeathWire.ValidFrame(frame, out tooLarge))
            {
                throw new InvalidOperationException("Bashellisk sampled pose rejected [" +
                    BashelliskDeathWire.LastRejection + " parts=" + frame.Parts.Length + "]");
            }
            return frame;
        }

        /// <summary>
        /// Returns the renderer's GameObject only when it is a ParticleSystemRenderer on a
        /// registered clone itself, not on a child of one.
        /// </summary>
        private GameObject ParticleRoot(Renderer renderer)
        {
            if (!(renderer is ParticleSystemRenderer)
                || !particleInstances.ContainsKey(renderer.gameObject))
                return null;
            return renderer.gameObject;
        }
    }
}
