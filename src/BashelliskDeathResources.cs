/*
 * Builds, from a Bashellisk enemy prefab, a registry of the tk2d sprite collections and particle
 * prefabs reachable from its death visuals, and then answers lookups against it. The constructor
 * walks the prefab, the death controller's head VFX pool, and each segment prefab with its break
 * VFX. It files sprites under a key hashed from the collection name and particle objects under a
 * key hashed from "particle/" plus the object name. Only after that walk does it build the
 * material catalog over the gathered collections. CaptureMaterial turns a live sprite into a wire
 * material state or checks that a legacy match exists, and Resolve maps an incoming part back to
 * one stored Resource; every broken rule throws InvalidOperationException with bracketed
 * diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer
{
    /// <summary>
    /// Owns the catalog and all lookup tables; after Dispose every public lookup throws.
    /// </summary>
    public sealed class BashelliskDeathResources : IDisposable
    {
        /// <summary>
        /// An entry is either a sprite source with its collection or a particle object with its
        /// renderer's sorting order. IsParticle tells the two apart, and a particle entry leaves
        /// Source and Collection null.
        /// </summary>
        public sealed class Resource
        {
            public tk2dBaseSprite Source;
            public tk2dSpriteCollectionData Collection;
            public GameObject ParticlePrefab;
            public int ParticleSortingOrder;
            public bool IsParticle { get { return ParticlePrefab != null; } }
        }

        /// <summary>
        /// Built last in the constructor from the finished collections list, so it knows only
        /// collections admitted by Add; Dispose releases it.
        /// </summary>
        private BashelliskDeathMaterials.Catalog materials;
        /// <summary>
        /// Maps a name key to every entry filed under it. Under a sprite key all entries must share
        /// one collection object, so two collections whose names hash alike make construction
        /// throw.
        /// </summary>
        private readonly Dictionary<uint, List<Resource>> resources =
            new Dictionary<uint, List<Resource>>();
        /// <summary>
        /// Distinct particle objects in discovery order, exposed through DeclaredParticles.
        /// </summary>
        private readonly List<GameObject> particles = new List<GameObject>();
        /// <summary>
        /// Distinct admitted collections; CaptureMaterial refuses any sprite whose current
        /// collection is not in this list.
        /// </summary>
        private readonly List<tk2dSpriteCollectionData> collections =
            new List<tk2dSpriteCollectionData>();
        /// <summary>
        /// Reused buffer that materials.Capture overwrites on each CaptureMaterial call, so its
        /// contents are turned into a wire state before that call returns.
        /// </summary>
        private readonly BashelliskDeathMaterials.State scratch =
            new BashelliskDeathMaterials.State();
        private bool disposed;
        /// <summary>
        /// New entries so far across sprites and particles combined; the 1025th one raises the
        /// capacity error.
        /// </summary>
        private int count;

        public BashelliskDeathResources(AIActor prefab)
        {
            if (prefab == null) throw new InvalidOperationException("Bashellisk prefab missing");
            BashelliskHeadController head = prefab.GetComponent<BashelliskHeadController>();
            BashelliskDeathController death = prefab.GetComponent<BashelliskDeathController>();
            // Both controllers are required, because the VFX pools and segment prefabs are read
            // from them.
            if (head == null || death == null) throw new InvalidOperationException("Bashellisk native controllers missing");
            // The order of roots decides list order within a key, which matters because both
            // resolvers keep the last matching entry.
            AddRoot(prefab.gameObject);
            AddPool(death.HeadVfx);
            if (head.segmentPrefabs != null)
            {
                for (int i = 0; i < head.segmentPrefabs.Count; i++)
                {
                    BashelliskSegment segment = head.segmentPrefabs[i];
                    if (segment == null) continue;
                    AddRoot(segment.gameObject);
                    // Null segments are skipped, and a segment's break VFX is added only when it
                    // has a major breakable.
                    if (segment.majorBreakable != null) AddPool(segment.majorBreakable.breakVfx);
                }
            }
            // Runs after every AddRoot so the catalog sees the complete collection list; the two
            // shader names are passed as they stand.
            materials = new BashelliskDeathMaterials.Catalog(collections, ShaderCache.Acquire(
                "Brave/Internal/SinglePassOutline"), ShaderCache.Acquire("tk2d/SpriteOutlineCutout"));
        }

        /// <summary>
        /// Walks pool, then complex, then object, and registers each effect GameObject as a root.
        /// Null pools, arrays or entries are skipped silently, whereas a bad sprite inside a root
        /// throws.
        /// </summary>
        private void AddPool(VFXPool pool)
        {
            if (pool == null || pool.effects == null) return;
            for (int i = 0; i < pool.effects.Length; i++)
            {
                VFXComplex complex = pool.effects[i];
                if (complex == null || complex.effects == null) continue;
                for (int j = 0; j < complex.effects.Length; j++)
                {
                    VFXObject effect = complex.effects[j];
                    if (effect != null && effect.effect != null) AddRoot(effect.effect);
                }
            }
        }

        private void AddRoot(GameObject root)
        {
            // Passing true includes inactive children, so disabled parts of the hierarchy are
            // registered as well.
            tk2dBaseSprite[] sprites = root.GetComponentsInChildren<tk2dBaseSprite>(true);
            for (int i = 0; i < sprites.Length; i++)
            {
                tk2dBaseSprite sprite = sprites[i];
                // Any sprite without a renderer, or of a type other than tk2dSprite or
                // tk2dClippedSprite, aborts the whole construction.
                if (sprite == null || sprite.renderer == null || (!(sprite is tk2dSprite) &&
                    !(sprite is tk2dClippedSprite))) throw new InvalidOperationException(
                        "Bashellisk resource sprite type unavailable");
                tk2dClippedSprite clipped = sprite as tk2dClippedSprite;
                // A clipped sprite set to build a box collider is refused outright.
                if (clipped != null && clipped.CreateBoxCollider) throw new InvalidOperationException(
                    "Bashellisk clipped resource creates collider");
                // The sprite is filed under its current collection and again under every
                // collection its animation frames reference. A sprite that animates across two
                // collections therefore appears under both keys.
                Add(sprite, sprite.Collection);
                tk2dSpriteAnimator animator = sprite.GetComponent<tk2dSpriteAnimator>();
                if (animator == null || animator.Library == null || animator.Library.clips == null) continue;
                tk2dSpriteAnimationClip[] clips = animator.Library.clips;
                for (int clipIndex = 0; clipIndex < clips.Length; clipIndex++)
                {
                    tk2dSpriteAnimationClip clip = clips[clipIndex];
                    if (clip == null || clip.frames == null) continue;
                    for (int frame = 0; frame < clip.frames.Length; frame++)
                    {
                        tk2dSpriteAnimationFrame authored = clip.frames[frame];
                        // Frames without a collection reach Add with null and are ignored there;
                        // repeated collections collapse to one entry.
                        if (authored != null) Add(sprite, authored.spriteCollection);
                    }
                }
            }
            // Particles are scanned per root after its sprites and draw on the same shared count.
            AddParticles(root);
        }

        private void AddParticles(GameObject root)
        {
            ParticleSystemRenderer[] renderers = root.GetComponentsInChildren<ParticleSystemRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                ParticleSystemRenderer renderer = renderers[i];
                if (renderer == null || renderer.gameObject == null) continue;
                ParticleSystem particle = renderer.gameObject.GetComponent<ParticleSystem>();
                if (particle == null) throw new InvalidOperationException("Bashellisk particle renderer without a particle system");
                if (!ParticlePrefabSafe(renderer.gameObject)) throw new InvalidOperationException("Bashellisk particle effect is not a pure visual");
                string name = renderer.gameObject.name;
                if (name == null || name.Length == 0) throw new InvalidOperationException("Bashellisk particle effect has no authored name");
                // An object reached through two roots is registered once. The check comes before
                // the increment, so a repeat does not use up capacity.
                if (particles.Contains(renderer.gameObject)) continue;
                if (++count > 1024) throw new InvalidOperationException("Bashellisk resource capacity");
                particles.Add(renderer.gameObject);
                // The "particle/" prefix separates particle keys from collection-name keys unless
                // the hashes collide; a zero key is rejected as invalid.
                uint key = BossChildrenWire.Key("particle/" + name);
                if (key == 0) throw new InvalidOperationException("Bashellisk particle key invalid");
                List<Resource> entries;
                if (!resources.TryGetValue(key, out entries)) resources.Add(key, entries = new List<Resource>());
                for (int existing = 0; existing < entries.Count; existing++)
                {
                    Resource candidate = entries[existing];
                    if (candidate.IsParticle && object.ReferenceEquals(candidate.ParticlePrefab, renderer.gameObject)) return;
                }
                // The sorting order is copied from the renderer at registration time.
                entries.Add(new Resource{ParticlePrefab = renderer.gameObject, ParticleSortingOrder = renderer.sortingOrder});
            }
        }

        /// <summary>
        /// Passes only when every component in the hierarchy, inactive ones included, is a
        /// Transform, ParticleSystem, ParticleSystemRenderer or ParticleKiller, and no
        /// SpeculativeRigidbody is present.
        /// </summary>
        private static bool ParticlePrefabSafe(GameObject prefab)
        {
            if (prefab == null) return false;
            Component[] components = prefab.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                // A null entry in the component list, such as one left by a missing script, fails
                // the check.
                if (component == null) return false;
                if (component is Transform || component is ParticleSystem ||
                    component is ParticleSystemRenderer) continue;
                MonoBehaviour behaviour = component as MonoBehaviour;
                // Any component other than the three listed types and ParticleKiller fails here,
                // whether or not it is a MonoBehaviour.
                if (behaviour == null || !(behaviour is ParticleKiller)) return false;
            }
            return prefab.GetComponentInChildren<SpeculativeRigidbody>(true) == null;
        }

        private void Add(tk2dBaseSprite source, tk2dSpriteCollectionData collection)
        {
            // Null collections, such as those from frames that name none, are skipped without
            // counting.
            if (collection == null) return;
            uint key = BossChildrenWire.Key(collection.name);
            if (key == 0) throw new InvalidOperationException("Bashellisk collection key invalid");
            List<Resource> entries;
            if (!resources.TryGetValue(key, out entries)) resources.Add(key, entries = new List<Resource>());
            for (int i = 0; i < entries.Count; i++)
            {
                Resource candidate = entries[i];
                // Every existing entry under this key must reference this exact collection object;
                // a different collection with a colliding key throws.
                if (!object.ReferenceEquals(candidate.Collection, collection))
                    throw new InvalidOperationException("Bashellisk collection identity ambiguous");
                // The same sprite reached again, for example through a second frame in the same
                // collection, is a no-op.
                if (object.ReferenceEquals(candidate.Source, source)) return;
            }
            // The capacity check runs only for genuinely new entries.
            if (++count > 1024) throw new InvalidOperationException("Bashellisk resource capacity");
            entries.Add(new Resource{Source = source, Collection = collection});
            if (!collections.Contains(collection)) collections.Add(collection);
        }

        /// <summary>
        /// Same as the two-argument form with no presentation, so the legacy fallback then rejects
        /// any second distinct candidate.
        /// </summary>
        public BashelliskDeathWire.MaterialState CaptureMaterial(tk2dBaseSprite sprite)
        {
            return CaptureMaterial(sprite, null);
        }

        /// <summary>
        /// Returns a wire material state when the catalog recognizes the sprite's material.
        /// Otherwise it verifies that a legacy resource can be resolved and returns null.
        /// </summary>
        public BashelliskDeathWire.MaterialState CaptureMaterial(
            tk2dBaseSprite sprite, BashelliskDeathWire.Part presentation)
        {
            // A disposed instance, a null sprite or an unregistered collection all give the same
            // error, with a description of the sprite.
            if (disposed || sprite == null || sprite.Collection == null ||
                !collections.Contains(sprite.Collection)) {
                throw new InvalidOperationException(
                    "Bashellisk sampled collection not admitted [" +
                    DescribeSampledMaterial(sprite) + "]");
            }
            uint key = BossChildrenWire.Key(sprite.Collection.name);
            ushort layer;
            uint collection;
            // The catalog's result counts only when the collection key it reports equals the key
            // hashed from this sprite's collection name. The captured state and layer are then
            // combined with the game object layer, sorting layer, sorting order and tilt flag.
            if (materials.Capture(sprite, scratch, out collection, out layer) && collection == key) {
                BashelliskDeathWire.MaterialState state = BashelliskDeathMaterials.ToWire(
                    scratch, layer, sprite.gameObject.layer,
                    sprite.renderer.sortingLayerID, sprite.SortingOrder, sprite.ignoresTiltworldDepth);
                // A null result from ToWire is treated as an invalid descriptor, not as "no
                // material".
                if (state != null) return state;
                throw new InvalidOperationException(
                    "Bashellisk sampled material descriptor invalid [" +
                    DescribeSampledMaterial(sprite) + "]");
            }
            // The legacy lookup runs only to throw when no single usable resource exists, and its
            // result is discarded; null means no material state.
            ResolveLegacyForCapture(sprite, key, presentation);
            return null;
        }

        /// <summary>
        /// Scans the entries for the sprite's key and keeps the last one that fits. To fit, the
        /// entry's collection must have a definition at the sprite's id, its clipped kind and
        /// override flag must match the sprite, and its override material must exist when it uses
        /// one.
        /// </summary>
        private Resource ResolveLegacyForCapture(
            tk2dBaseSprite sprite, uint key, BashelliskDeathWire.Part presentation)
        {
            List<Resource> entries;
            if (!resources.TryGetValue(key, out entries)) {
                throw new InvalidOperationException(
                    "Bashellisk resource not declared [collection=" + key.ToString("X8") + "]");
            }
            bool clipped = sprite is tk2dClippedSprite;
            Resource selected = null;
            for (int i = 0; i < entries.Count; i++) {
                Resource entry = entries[i];
                tk2dBaseSprite candidate = entry.Source;
                if (candidate == null || candidate.renderer == null ||
                    entry.Collection == null ||
                    entry.Collection.spriteDefinitions == null || sprite.spriteId < 0 ||
                    sprite.spriteId >= entry.Collection.spriteDefinitions.Length ||
                    entry.Collection.spriteDefinitions[sprite.spriteId] == null ||
                    (candidate is tk2dClippedSprite) != clipped ||
                    candidate.usesOverrideMaterial != sprite.usesOverrideMaterial ||
                    (candidate.usesOverrideMaterial && candidate.renderer.sharedMaterial == null)) {
                    continue;
                }
                // A second distinct match is tolerated only when a presentation exists and, for
                // override sprites, both share the same material. For example, two plain
                // tk2dSprites under one key throw without a presentation but pass with one, and
                // the later sprite wins.
                if (selected != null && !object.ReferenceEquals(selected.Source, candidate) &&
                    (presentation == null || !presentation.HasPresentation ||
                     (candidate.usesOverrideMaterial &&
                      selected.Source.renderer.sharedMaterial !=
                      candidate.renderer.sharedMaterial))) {
                    throw new InvalidOperationException(
                        "Bashellisk legacy capture candidate ambiguous [" +
                        DescribeSampledMaterial(sprite) + "]");
                }
                selected = entry;
            }
            // With no match, each candidate's layer, sort, sorting layer, override, clipped, tilt
            // and definition count are appended, so the error shows which filter failed.
            if (selected == null) {
                StringBuilder candidates = new StringBuilder();
                for (int i = 0; i < entries.Count; i++) {
                    Resource entry = entries[i];
                    tk2dBaseSprite candidate = entry.Source;
                    if (candidate == null) {
                        candidates.Append(" candidate=null");
                    } else {
                        candidates.Append(" candidate={layer:")
                            .Append(candidate.gameObject.layer)
                            .Append(",sort:").Append(candidate.SortingOrder)
                            .Append(",sortLayer:").Append(candidate.renderer == null
                                ? 0 : candidate.renderer.sortingLayerID)
                            .Append(",override:").Append(candidate.usesOverrideMaterial ? 1 : 0)
                            .Append(",clipped:").Append(candidate is tk2dClippedSprite ? 1 : 0)
                            .Append(",tilt:").Append(candidate.ignoresTiltworldDepth ? 1 : 0)
                            .Append(",defs:").Append(entry.Collection == null ||
                                entry.Collection.spriteDefinitions == null
                                    ? -1 : entry.Collection.spriteDefinitions.Length)
                            .Append("}");
                    }
                }
                throw new InvalidOperationException(
                    "Bashellisk legacy capture candidate unavailable [" +
                    DescribeSampledMaterial(sprite) + "]" + candidates.ToString());
            }
            return selected;
        }

        /// <summary>
        /// Builds a bracketed diff between a live sprite and a legacy entry, listing only the
        /// fields that differ. The expected material is the legacy source's material for override
        /// sprites and the definition's material instance otherwise.
        /// </summary>
        private static string DescribeLegacyDifference(tk2dBaseSprite sprite, Resource legacy)
        {
            StringBuilder text = new StringBuilder();
            text.Append(" [sprite=")
                .Append(Diagnostic(sprite.gameObject == null ? null : sprite.gameObject.name))
                .Append(" collection=")
                .Append(Diagnostic(sprite.Collection == null ? null : sprite.Collection.name))
                .Append(" id=").Append(sprite.spriteId)
                .Append(" override=").Append(sprite.usesOverrideMaterial ? 1 : 0);
            // Without a legacy source only the sprite summary is returned.
            if (legacy == null || legacy.Source == null) return text.Append(" legacy=null]").ToString();
            if (sprite.renderer == null) text.Append(",renderer:null");
            if (sprite.gameObject != null && legacy.Source.gameObject != null &&
                sprite.gameObject.layer != legacy.Source.gameObject.layer) {
                text.Append(",layer:").Append(sprite.gameObject.layer).Append("!=")
                    .Append(legacy.Source.gameObject.layer);
            }
            if (sprite.SortingOrder != legacy.Source.SortingOrder) {
                text.Append(",sortingOrder:").Append(sprite.SortingOrder).Append("!=")
                    .Append(legacy.Source.SortingOrder);
            }
            if (sprite.renderer != null && legacy.Source.renderer != null &&
                sprite.renderer.sortingLayerID != legacy.Source.renderer.sortingLayerID) {
                text.Append(",sortingLayerID:").Append(sprite.renderer.sortingLayerID)
                    .Append("!=").Append(legacy.Source.renderer.sortingLayerID);
            }
            if (sprite.ignoresTiltworldDepth != legacy.Source.ignoresTiltworldDepth) {
                text.Append(",ignoresTiltworldDepth:")
                    .Append(sprite.ignoresTiltworldDepth ? 1 : 0).Append("!=")
                    .Append(legacy.Source.ignoresTiltworldDepth ? 1 : 0);
            }
            if (sprite.renderer != null) {
                Material expected = sprite.usesOverrideMaterial
                    ? (legacy.Source.renderer == null ? null
                       : legacy.Source.renderer.sharedMaterial)
                    : sprite.Collection.inst.spriteDefinitions[sprite.spriteId].materialInst;
                Material actual = sprite.renderer.sharedMaterial;
                if (!object.ReferenceEquals(actual, expected)) {
                    text.Append(",material:").Append(DiagnosticMaterial(actual))
                        .Append("!=expected:").Append(DiagnosticMaterial(expected));
                }
            }
            return text.Append(" legacySource=")
                .Append(Diagnostic(legacy.Source.gameObject == null ? null : legacy.Source.gameObject.name))
                .Append("]").ToString();
        }

        /// <summary>
        /// One-line sprite summary for error text; a missing game object gives layer -1 and a
        /// missing renderer gives material "null".
        /// </summary>
        private static string DescribeSampledMaterial(tk2dBaseSprite sprite)
        {
            if (sprite == null) return "sprite=null";
            Material material = sprite.renderer == null
                ? null : sprite.renderer.sharedMaterial;
            return "sprite=" + Diagnostic(sprite.gameObject == null ? null : sprite.gameObject.name) +
                " id=" + sprite.spriteId +
                " override=" + (sprite.usesOverrideMaterial ? 1 : 0) +
                " material=" + DiagnosticMaterial(material) +
                " layer=" + (sprite.gameObject == null ? -1 : sprite.gameObject.layer) +
                " sortingOrder=" + sprite.SortingOrder;
        }

        /// <summary>
        /// Formats a material as sanitized material name, a slash, then sanitized shader name, or
        /// "null".
        /// </summary>
        private static string DiagnosticMaterial(Material material)
        {
            if (material == null) return "null";
            return Diagnostic(material.name) + "/" + Diagnostic(material.shader == null
                ? null : material.shader.name);
        }

        /// <summary>
        /// Delegates to the catalog with the part's collection key, sprite id and material id. A
        /// part without a material descriptor cannot be bound and throws.
        /// </summary>
        public BashelliskDeathMaterials.SpriteBinding CreateMaterialBinding(
            BashelliskDeathWire.Part part)
        {
            if (disposed || part == null || part.Material == null)
                throw new InvalidOperationException("Bashellisk material binding unavailable");
            return materials.CreateBinding(part.Collection, part.Sprite, part.Material.MaterialId);
        }

        /// <summary>
        /// Rethrows any lookup failure with the same message plus a bracketed part description,
        /// keeping the original as the inner exception.
        /// </summary>
        public Resource Resolve(BashelliskDeathWire.Part part)
        {
            try { return ResolveCore(part); }
            catch (InvalidOperationException ex) { throw new InvalidOperationException(ex.Message + " [" + DescribeFailure(part) + "]", ex); }
        }

        /// <summary>
        /// For sprite kinds this reports how many entries survive each filter that ResolveCore
        /// applies: a live renderer, the clipped kind (kind 2), the override flag from bit 16 of
        /// Flags, and a definition at the sprite id. For example, "kindMatch=1 overrideMatch=0"
        /// points at the override flag.
        /// </summary>
        private string DescribeFailure(BashelliskDeathWire.Part part)
        {
            if (part == null) return "part=null";
            StringBuilder text = new StringBuilder();
            text.Append("part=").Append(part.Id).Append(" kind=").Append(part.Kind)
                .Append(" collection=").Append(part.Collection.ToString("X8"))
                .Append(" sprite=").Append(part.Sprite).Append(" flags=").Append(part.Flags);
            List<Resource> entries;
            if (!resources.TryGetValue(part.Collection, out entries)) return text.Append(" candidates=0").ToString();
            // Kind 1 parts are particles, so only the count of particle entries is relevant.
            if (part.Kind == 1) {
                int particleCandidates = 0;
                for (int particle = 0; particle < entries.Count; particle++) if (entries[particle].IsParticle) particleCandidates++;
                return text.Append(" candidates=").Append(entries.Count)
                    .Append(" particleCandidates=").Append(particleCandidates).ToString();
            }
            int live = 0; int kinds = 0; int overrides = 0; int definitions = 0;
            foreach (Resource entry in entries) {
                tk2dBaseSprite candidate = entry.Source;
                if (candidate == null || candidate.renderer == null) continue;
                live++;
                if ((candidate is tk2dClippedSprite) != (part.Kind == 2)) continue;
                kinds++;
                if (candidate.usesOverrideMaterial != ((part.Flags & 16) != 0)) continue;
                overrides++;
                tk2dSpriteCollectionData collection = entry.Collection;
                if (collection != null && collection.spriteDefinitions != null &&
                    part.Sprite < collection.spriteDefinitions.Length &&
                    collection.spriteDefinitions[part.Sprite] != null) definitions++;
            }
            text.Append(" candidates=").Append(entries.Count).Append(" live=")
                .Append(live).Append(" kindMatch=").Append(kinds)
                .Append(" overrideMatch=").Append(overrides)
                .Append(" definitionMatch=").Append(definitions);
            // At most four candidates are detailed, which keeps the message bounded.
            for (int candidateIndex = 0; candidateIndex < entries.Count && candidateIndex < 4; candidateIndex++) {
                Resource entry = entries[candidateIndex];
                tk2dBaseSprite source = entry.Source;
                text.Append(" candidate").Append(candidateIndex).Append("={collection:")
                    .Append(Diagnostic(entry.Collection == null ? null : entry.Collection.name));
                if (source == null) text.Append(",source:null}");
                else text.Append(",name:").Append(Diagnostic(source.gameObject == null
                        ? null : source.gameObject.name)).Append(",clipped:")
                    .Append(source is tk2dClippedSprite ? 1 : 0)
                    .Append(",override:").Append(source.usesOverrideMaterial ? 1 : 0)
                    .Append(",layer:").Append(source.gameObject == null ? -1 : source.gameObject.layer)
                    .Append(",sort:").Append(source.SortingOrder)
                    .Append(",renderer:").Append(source.renderer == null ? 0 : 1)
                    .Append(",definitions:").Append(entry.Collection == null || entry.Collection.spriteDefinitions == null
                        ? -1 : entry.Collection.spriteDefinitions.Length).Append("}");
            }
            return text.ToString();
        }

        /// <summary>
        /// Truncates to 48 characters and replaces control characters, braces and brackets with
        /// '?', so names cannot break the bracketed message layout. For example, "a[b]" becomes
        /// "a?b?", and null gives "-".
        /// </summary>
        private static string Diagnostic(string value)
        {
            if (value == null) return "-";
            int length = Math.Min(value.Length, 48);
            StringBuilder safe = new StringBuilder(length);
            for (int i = 0; i < length; i++) {
                char character = value[i];
                safe.Append(char.IsControl(character) || character == '{' || character == '}' ||
                    character == '[' || character == ']' ? '?' : character);
            }
            return safe.ToString();
        }

        /// <summary>
        /// Part kinds are 0 for a plain sprite, 1 for a particle and 2 for a clipped sprite; any
        /// other kind throws.
        /// </summary>
        private Resource ResolveCore(BashelliskDeathWire.Part part)
        {
            if (disposed || part == null)
                throw new InvalidOperationException("Bashellisk resource not declared");
            // A material descriptor is refused on particles, and otherwise it must be valid both
            // in wire form and in the catalog for this collection and sprite.
            if (part.Material != null) {
                if (part.Kind == 1 || !BashelliskDeathWire.ValidMaterial(part.Material) ||
                    !materials.Valid(part.Collection, part.Sprite, part.Material.MaterialId))
                    throw new InvalidOperationException("Bashellisk material descriptor not admitted");
            }
            if (part.Kind == 1) return ResolveParticle(part);
            if (part.Kind != 0 && part.Kind != 2)
                throw new InvalidOperationException("Bashellisk sprite kind unavailable");
            List<Resource> entries;
            if (part == null || !resources.TryGetValue(part.Collection, out entries))
                throw new InvalidOperationException("Bashellisk resource not declared");
            Resource candidate = null;
            for (int i = 0; i < entries.Count; i++)
            {
                Resource entry = entries[i];
                tk2dBaseSprite source = entry.Source;
                // Entries whose source or renderer is gone are skipped, and so are particle
                // entries, which have no Source.
                if (source == null || source.renderer == null) continue;
                if ((source is tk2dClippedSprite) != (part.Kind == 2)) continue;
                // Without a material descriptor, bit 16 of Flags must equal the source's override
                // flag; with one, the flag is not compared.
                if (part.Material == null && source.usesOverrideMaterial != ((part.Flags & 16) != 0)) continue;
                // Without a material descriptor, a later match is ambiguous if it differs from the
                // current one in layer, sorting order, sorting layer, tilt flag or override
                // material. The exception is a part with a presentation whose new source uses no
                // override material or shares it. The last surviving entry wins.
                if (candidate != null && part.Material == null &&
                    (candidate.Source.gameObject.layer != source.gameObject.layer ||
                     candidate.Source.SortingOrder != source.SortingOrder ||
                     candidate.Source.renderer.sortingLayerID != source.renderer.sortingLayerID ||
                     candidate.Source.ignoresTiltworldDepth != source.ignoresTiltworldDepth ||
                     (source.usesOverrideMaterial && candidate.Source.renderer.sharedMaterial !=
                      source.renderer.sharedMaterial)) &&
                    !(part.HasPresentation && (!source.usesOverrideMaterial ||
                     candidate.Source.renderer.sharedMaterial ==
                     source.renderer.sharedMaterial)))
                    throw new InvalidOperationException("Bashellisk material or layer ambiguous");
                candidate = entry;
            }
            // With a material descriptor any matching source is returned, because materials.Valid
            // already checked the collection and sprite above.
            if (part.Material != null) {
                if (candidate == null) throw new InvalidOperationException("Bashellisk sprite resource unavailable");
                return candidate;
            }
            // Without a descriptor, the chosen collection must hold a non-null definition at the
            // part's sprite id.
            if (candidate == null || candidate.Collection == null ||
                candidate.Collection.spriteDefinitions == null || part.Sprite >= candidate.Collection.spriteDefinitions.Length ||
                candidate.Collection.spriteDefinitions[part.Sprite] == null)
                throw new InvalidOperationException("Bashellisk sprite resource unavailable");
            tk2dSpriteDefinition definition = candidate.Collection.spriteDefinitions[part.Sprite];
            // A definition set up for a Physics2D box collider is refused.
            if (definition.physicsEngine == tk2dSpriteDefinition.PhysicsEngine.Physics2D &&
                definition.colliderType == tk2dSpriteDefinition.ColliderType.Box)
                throw new InvalidOperationException("Bashellisk sprite creates collider");
            if (candidate.Source.usesOverrideMaterial && candidate.Source.renderer.sharedMaterial == null)
                throw new InvalidOperationException("Bashellisk override material missing");
            return candidate;
        }

        /// <summary>
        /// All particle entries under the key must be the same object; sprite entries filed under
        /// it are ignored.
        /// </summary>
        private Resource ResolveParticle(BashelliskDeathWire.Part part)
        {
            List<Resource> entries;
            if (!resources.TryGetValue(part.Collection, out entries))
                throw new InvalidOperationException("Bashellisk resource not declared");
            Resource result = null;
            for (int i = 0; i < entries.Count; i++)
            {
                Resource entry = entries[i];
                if (!entry.IsParticle) continue;
                if (result != null && !object.ReferenceEquals(result.ParticlePrefab, entry.ParticlePrefab))
                    throw new InvalidOperationException("Bashellisk particle resource ambiguous");
                result = entry;
            }
            if (result == null || result.ParticlePrefab == null)
                throw new InvalidOperationException("Bashellisk particle resource unavailable");
            return result;
        }

        /// <summary>
        /// Returns the backing list itself, not a copy, so Dispose also empties what callers hold.
        /// </summary>
        public IList<GameObject> DeclaredParticles { get { return particles; } }

        /// <summary>
        /// A second call does nothing. Afterwards CaptureMaterial, CreateMaterialBinding and
        /// Resolve throw because of the disposed flag.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (materials != null) materials.Dispose();
            resources.Clear();
            particles.Clear();
            collections.Clear();
        }
    }
}
