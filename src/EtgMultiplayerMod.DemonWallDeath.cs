/*
 * Captures the DemonWall death presentation as snapshots of seven sprite parts and rebuilds it
 * elsewhere as standalone sprites. DemonWallDeathSampler checks the actor's sprite hierarchy once
 * in its constructor. Each Sample call then records every part's sprite, material, pose and
 * sorting into a double-buffered Frame. DemonWallDeathResources checks the template's collection
 * and shadow tables and turns a sampled material into a key: 1 or 2 for the boss collection slots,
 * 3 for the shadow, 0 when unresolvable. It also maps a key back to a collection and material
 * instance. DemonWallDeathVisual applies DemonWallDeathWire frames for one enemy id in sequence
 * order, keeping one tk2dSprite per part, and disposes everything when a frame ends or any step
 * throws.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using System;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace EtgMultiplayer
{
    // DemonWall death is represented by its spawner shell and seven
    // authored child sprites.
    public sealed class DemonWallDeathResources
    {
        /// <summary>
        /// The collection reference that live sprites report. It is compared by reference against
        /// sampled states, while its inst (the next field) supplies the material and definition
        /// tables.
        /// </summary>
        private readonly tk2dSpriteCollectionData sourceCollection;
        private readonly tk2dSpriteCollectionData collection;
        /// <summary>
        /// Clones of the two-slot material tables taken at construction. SafeDefinition compares
        /// the live tables against these copies, so replacing either slot later makes every lookup
        /// fail.
        /// </summary>
        private readonly Material[] authored;
        private readonly Material[] instances;
        /// <summary>
        /// The shadow counterparts of the fields above. Only slot 0 of the shadow tables is used.
        /// </summary>
        private readonly tk2dSpriteCollectionData shadowSource;
        private readonly tk2dSpriteCollectionData shadowCollection;
        private readonly Material shadowAuthored;
        private readonly Material shadowInstance;

        public DemonWallDeathResources(AIActor template)
        {
            // Constructing a sampler runs all of its structural checks, which throw if the
            // template's children, shadow or renderers differ. The instance itself is not kept.
            new DemonWallDeathSampler(template);
            shadowSource = DemonWallDeathSampler.AuthoredShadow(template).Collection;
            shadowCollection = shadowSource.inst;
            // Exactly two slots are required in both shadow tables, matching the check SafeShadow
            // repeats on every lookup.
            if (shadowCollection == null || shadowCollection.materials == null ||
                shadowCollection.materialInsts == null ||
                shadowCollection.materials.Length != 2 ||
                shadowCollection.materialInsts.Length != 2)
                throw new InvalidOperationException("DemonWall shadow material table unavailable");
            shadowAuthored = shadowCollection.materials[0];
            shadowInstance = shadowCollection.materialInsts[0];
            // Must run after both shadow material fields are set, because SafeShadow compares the
            // table entries against them.
            if (!SafeShadow(0))
                throw new InvalidOperationException("DemonWall shadow definition unsupported");

            sourceCollection = template.sprite.Collection;
            collection = sourceCollection.inst;
            if (collection == null || collection.materials == null ||
                collection.materialInsts == null ||
                collection.materials.Length != 2 ||
                collection.materialInsts.Length != 2 ||
                collection.spriteDefinitions == null ||
                collection.spriteDefinitions.Length == 0)
                throw new InvalidOperationException("DemonWall material table unavailable");
            authored = (Material[])collection.materials.Clone();
            instances = (Material[])collection.materialInsts.Clone();
            // Each material is later matched back to its slot by reference, so the two slots must
            // be non-null and distinct. With two slots, 1 - i is always the other index.
            for (int i = 0; i < authored.Length; i++)
            {
                if (authored[i] == null || instances[i] == null ||
                    authored[i] == authored[1 - i] ||
                    instances[i] == instances[1 - i])
                    throw new InvalidOperationException("DemonWall material table ambiguous");
            }
            // Every definition is checked up front, so a later lookup can only fail if the tables
            // change or the id is out of range.
            for (int i = 0; i < collection.spriteDefinitions.Length; i++)
            {
                if (!SafeDefinition(i))
                    throw new InvalidOperationException("DemonWall sprite definition unsupported: " + i);
            }
        }

        /// <summary>
        /// Returns 0 for anything that cannot be resolved, 3 for the shadow, and slot + 1 for the
        /// boss collection. TryResolve inverts this mapping.
        /// </summary>
        public uint MaterialKey(
            int part,
            DemonWallDeathSampler.SpriteState state)
        {
            // The shadow counts only if it is sprite 0 of the prefab's collection and carries slot
            // 0's authored or instance material.
            if (part == (int)DemonWallDeathSampler.Part.Shadow)
            {
                if (!state.Present || state.Collection != shadowSource ||
                    !SafeShadow(state.SpriteId) ||
                    (state.Material != shadowAuthored &&
                     state.Material != shadowInstance))
                    return 0;
                return 3u;
            }
            if (part < 0 || part >= DemonWallDeathSampler.PartCount ||
                !state.Present || state.Collection != sourceCollection ||
                state.Material == null || !SafeDefinition(state.SpriteId))
                return 0;
            // A renderer can show either the authored material or its runtime instance. Both map
            // to the same key, e.g. instances[1] gives 2.
            for (int i = 0; i < authored.Length; i++)
            {
                if (state.Material == authored[i] ||
                    state.Material == instances[i])
                    return (uint)(i + 1);
            }
            // When the material is neither slot's material, the key falls back to the definition's
            // own slot. For example, materialId 1 gives key 2.
            return (uint)(collection.spriteDefinitions[state.SpriteId].materialId + 1);
        }

        /// <summary>
        /// Dispatches by part index. Shadow (index 6) uses the shadow tables, and every other part
        /// goes through the collection overload below.
        /// </summary>
        public bool TryResolve(
            int part,
            int spriteId,
            uint key,
            out tk2dSpriteCollectionData sprites,
            out Material material)
        {
            sprites = null;
            material = null;
            if (part < 0 || part >= DemonWallDeathSampler.PartCount)
                return false;
            if (part != (int)DemonWallDeathSampler.Part.Shadow)
                return TryResolve(spriteId, key, out sprites, out material);
            // Only key 3 is accepted for the shadow, and it always resolves to the shadow runtime
            // instance material.
            if (key != 3u ||
                !SafeShadow(spriteId))
                return false;
            sprites = shadowCollection;
            material = shadowInstance;
            return true;
        }

        /// <summary>
        /// Re-validates the shadow tables against the captured materials on every call. Only sprite
        /// id 0, with definition name demonwall_shadow_001, slot 0 and Physics3D, is accepted.
        /// </summary>
        private bool SafeShadow(int spriteId)
        {
            if (spriteId != 0 || shadowSource == null ||
                shadowCollection == null ||
                shadowSource.inst != shadowCollection ||
                shadowAuthored == null || shadowInstance == null ||
                shadowCollection.materials == null ||
                shadowCollection.materialInsts == null ||
                shadowCollection.materials.Length != 2 ||
                shadowCollection.materialInsts.Length != 2 ||
                shadowCollection.materials[0] != shadowAuthored ||
                shadowCollection.materialInsts[0] != shadowInstance ||
                shadowCollection.spriteDefinitions == null ||
                shadowCollection.spriteDefinitions.Length == 0)
                return false;
            tk2dSpriteDefinition d = shadowCollection.spriteDefinitions[0];
            return d != null && d.name == "demonwall_shadow_001" &&
                   d.materialId == 0 &&
                   d.physicsEngine == tk2dSpriteDefinition.PhysicsEngine.Physics3D &&
                   d.material == shadowAuthored && d.materialInst == shadowInstance;
        }

        /// <summary>
        /// Accepts keys 1 to authored.Length. Key 1 yields instances[0] and key 2 yields
        /// instances[1], while 0 or 3 fail here because the shadow is handled separately.
        /// </summary>
        public bool TryResolve(
            int spriteId,
            uint key,
            out tk2dSpriteCollectionData sprites,
            out Material material)
        {
            sprites = null;
            material = null;
            // Key 0 is rejected first so that key - 1 cannot underflow as an unsigned index.
            if (key == 0 || key > authored.Length || !SafeDefinition(spriteId))
                return false;
            sprites = collection;
            material = instances[key - 1];
            return material != null;
        }

        /// <summary>
        /// Passes only when the live collection still uses the same inst and the same two material
        /// tables seen at construction. The definition must be in range, use a valid slot, be
        /// Physics3D and reference exactly that slot's materials.
        /// </summary>
        private bool SafeDefinition(int spriteId)
        {
            if (sourceCollection == null || collection == null ||
                sourceCollection.inst != collection ||
                collection.materials == null ||
                collection.materialInsts == null ||
                collection.materials.Length != authored.Length ||
                collection.materialInsts.Length != instances.Length ||
                collection.spriteDefinitions == null ||
                spriteId < 0 ||
                spriteId >= collection.spriteDefinitions.Length)
                return false;
            for (int i = 0; i < authored.Length; i++)
            {
                if (authored[i] == null || instances[i] == null ||
                    collection.materials[i] != authored[i] ||
                    collection.materialInsts[i] != instances[i])
                    return false;
            }
            tk2dSpriteDefinition d = collection.spriteDefinitions[spriteId];
            if (d == null || d.materialId < 0 ||
                d.materialId >= authored.Length)
                return false;
            return d.physicsEngine == tk2dSpriteDefinition.PhysicsEngine.Physics3D &&
                   d.material == authored[d.materialId] &&
                   d.materialInst == instances[d.materialId];
        }
    }

    public sealed class DemonWallDeathSampler
    {
        /// <summary>
        /// The enemy id the constructor requires of the actor, compared as an exact string.
        /// </summary>
        public const string Guid =
            "f3b04a067a65492f8b279130323b41f0";
        public const string CollectionName = "Boss_Demonwall_Collection";
        public const string ShadowCollectionName = "Shadow_Collection";
        /// <summary>
        /// Equals the number of Part members. Every per-part array is indexed by (int)Part.
        /// </summary>
        public const int PartCount = 7;

        public enum Part
        {
            Body, DeathEyes, DeathOil, Eyes, Mouth, Spew, Shadow
        }

        /// <summary>
        /// One snapshot of all parts. Ended is set once the root object is gone, and then every
        /// part is absent.
        /// </summary>
        public sealed class Frame
        {
            public float SampledAt;
            public bool Ended;
            public readonly SpriteState[] Parts = new SpriteState[PartCount];
        }

        /// <summary>
        /// The default value has Present false, which is how an absent or missing part is recorded.
        /// </summary>
        public struct SpriteState
        {
            public bool Present, Visible, FlipX, FlipY, Perpendicular;
            public tk2dSpriteCollectionData Collection;
            public Material Material;
            public int SpriteId, Layer, SortingLayer, SortingOrder;
            public Vector3 Position, TransformScale, SpriteScale;
            public Quaternion Rotation;
            public Color Color;
            public float Height;
        }

        private readonly GameObject root;
        private readonly tk2dSpriteCollectionData collection;
        private readonly tk2dSpriteCollectionData shadowCollection;
        private readonly tk2dBaseSprite[] sources;
        /// <summary>
        /// Two frames are swapped on each Sample, so Current is never partly written. A caller
        /// holding Current sees it overwritten two samples later.
        /// </summary>
        public Frame Current { get { return current; } }
        private Frame current = new Frame();
        private Frame scratch = new Frame();
        /// <summary>
        /// Starts at -1 so a first sample at time 0 passes the monotonic check.
        /// </summary>
        private float lastSample = -1f;

        /// <summary>
        /// Throws rather than returning a partial sampler. The actor must have the expected id,
        /// death controller references, collection name and authored shadow, and every renderer
        /// under the root must map to a part or be skipped.
        /// </summary>
        public DemonWallDeathSampler(AIActor actor)
        {
            if (actor == null || actor.EnemyGuid != Guid ||
                actor.sprite == null)
                throw new InvalidOperationException(
                    "DemonWall capture actor unavailable");
            DemonWallDeathController controller =
                actor.GetComponent<DemonWallDeathController>();
            if (controller == null || controller.deathEyes == null ||
                controller.deathOil == null)
                throw new InvalidOperationException(
                    "DemonWall death references unavailable");
            root = actor.gameObject;
            collection = actor.sprite.Collection;
            if (collection == null || collection.name != CollectionName)
                throw new InvalidOperationException(
                    "DemonWall collection unavailable");
            tk2dBaseSprite authoredShadow = AuthoredShadow(actor);
            shadowCollection = authoredShadow.Collection;
            // The order must match the Part enum, because sources[i] is read as part (Part)i
            // everywhere.
            sources = new tk2dBaseSprite[]
            {
                actor.sprite, Resolve("death eyes"), Resolve("death"),
                Resolve("eyes"), Resolve("mouth"), Resolve("spew"),
                ResolveShadow(actor, authoredShadow)
            };
            // The named children must be the same objects the death controller references, so the
            // sampled parts are the ones the death sequence drives.
            if (sources[0].gameObject != root ||
                sources[1].gameObject != controller.deathEyes ||
                sources[2].gameObject != controller.deathOil)
                throw new InvalidOperationException(
                    "DemonWall death references differ from authored children");
            // The shadow source may be null when no shadow instance exists. Any other part, and a
            // present shadow, must be a plain tk2dSprite on the expected collection with a
            // material and no outline flag.
            for (int i = 0; i < PartCount; i++)
            {
                tk2dBaseSprite sprite = sources[i];
                if ((i != (int)Part.Shadow || sprite != null) && (sprite == null ||
                    sprite.GetType() != typeof(tk2dSprite) ||
                    sprite.Collection != CollectionFor((Part)i) ||
                    sprite.renderer == null ||
                    sprite.renderer.sharedMaterial == null ||
                    sprite.IsOutlineSprite))
                    throw new InvalidOperationException(
                        "DemonWall sprite resource unavailable: " + (Part)i);
            }
            // GetComponentsInChildren includes inactive and disabled renderers.
            // Outline renderers and transient status VFX are skipped; every
            // other unrepresented renderer throws.
            foreach (Renderer renderer in
                root.GetComponentsInChildren<Renderer>(true))
            {
                // An outline renderer is recognized only when its own sprite is flagged as an
                // outline and owns this renderer.
                tk2dBaseSprite ownerOutline =
                    renderer.GetComponent<tk2dBaseSprite>();
                if (ownerOutline != null &&
                    ownerOutline.IsOutlineSprite && ownerOutline.renderer == renderer)
                    continue;
                if (IsTransientStatusVfxRenderer(renderer, ownerOutline))
                    continue;
                bool representedBySource = false;
                foreach (tk2dBaseSprite source in sources)
                {
                    if (source != null && source.renderer == renderer)
                    {
                        representedBySource = true;
                        break;
                    }
                }
                if (representedBySource)
                    continue;
                // An unmatched renderer would be visible on the actor but missing from the
                // snapshots, so construction fails with a bounded description of it.
                throw new InvalidOperationException(
                    "DemonWall renderer not represented: " +
                    DescribeRenderer(renderer));
            }
        }

        /// <summary>
        /// Matches case-insensitively. For example, a collection named "EnemyVFX" or an object
        /// named "Fire_Burst" counts as transient, while "eyes" does not.
        /// </summary>
        internal static bool IsTransientStatusVfxName(
            string goName, string collectionName)
        {
            if (!string.IsNullOrEmpty(collectionName) &&
                collectionName.IndexOf(
                    "VFX", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (!string.IsNullOrEmpty(goName) &&
                (goName.StartsWith("VFX_",
                        StringComparison.OrdinalIgnoreCase) ||
                 goName.IndexOf("Status",
                     StringComparison.OrdinalIgnoreCase) >= 0 ||
                 goName.IndexOf("Poison",
                     StringComparison.OrdinalIgnoreCase) >= 0 ||
                 goName.IndexOf("Fire",
                     StringComparison.OrdinalIgnoreCase) >= 0 ||
                 goName.IndexOf("Freeze",
                     StringComparison.OrdinalIgnoreCase) >= 0))
                return true;
            return false;
        }

        private static bool IsTransientStatusVfxRenderer(
            Renderer renderer, tk2dBaseSprite sprite)
        {
            // A null renderer has nothing to draw, so it is treated as skippable.
            if (renderer == null)
                return true;
            string collectionName = sprite != null && sprite.Collection != null
                ? sprite.Collection.name : null;
            string goName = renderer.gameObject != null
                ? renderer.gameObject.name : null;
            return IsTransientStatusVfxName(goName, collectionName);
        }

        /// <summary>
        /// Requires an enabled shadow whose prefab is named DemonWallShadow and whose single sprite
        /// is sprite 0 of Shadow_Collection with definition demonwall_shadow_001. Anything else
        /// throws.
        /// </summary>
        internal static tk2dBaseSprite AuthoredShadow(AIActor actor)
        {
            if (!actor.HasShadow || actor.ShadowPrefab == null ||
                actor.ShadowPrefab.name != "DemonWallShadow")
                throw new InvalidOperationException(
                    "DemonWall authored shadow unavailable");
            tk2dBaseSprite prefab = ShadowSprite(actor.ShadowPrefab);
            if (prefab.Collection == null ||
                prefab.Collection.name != ShadowCollectionName ||
                prefab.spriteId != 0 ||
                prefab.Collection.spriteDefinitions == null ||
                prefab.Collection.spriteDefinitions.Length == 0 ||
                prefab.Collection.spriteDefinitions[0] == null ||
                prefab.Collection.spriteDefinitions[0].name !=
                    "demonwall_shadow_001")
                throw new InvalidOperationException(
                    "DemonWall authored shadow identity differs");
            return prefab;
        }

        /// <summary>
        /// The node must be a leaf holding exactly one plain, non-outline tk2dSprite and exactly
        /// one renderer, which must be that sprite's renderer and have a material.
        /// </summary>
        private static tk2dBaseSprite ShadowSprite(GameObject node)
        {
            tk2dBaseSprite[] sprites = node.GetComponents<tk2dBaseSprite>();
            Renderer[] renderers = node.GetComponents<Renderer>();
            if (node.transform.childCount != 0 || sprites.Length != 1 ||
                sprites[0].GetType() != typeof(tk2dSprite) ||
                sprites[0].IsOutlineSprite ||
                renderers.Length != 1 ||
                renderers[0] != sprites[0].renderer ||
                renderers[0].sharedMaterial == null)
                throw new InvalidOperationException(
                    "DemonWall shadow structure differs");
            return sprites[0];
        }

        private tk2dBaseSprite ResolveShadow(
            AIActor actor, tk2dBaseSprite prefab)
        {
            // A missing shadow instance is allowed and leaves the Shadow part absent in every
            // frame.
            if (actor.ShadowObject == null) return null;
            // The instance must be a separate object parented directly under the root, showing the
            // same collection and sprite id as the prefab.
            if (actor.ShadowObject == actor.ShadowPrefab ||
                actor.ShadowObject.transform.parent != root.transform)
                throw new InvalidOperationException(
                    "DemonWall shadow instance differs");
            tk2dBaseSprite sprite = ShadowSprite(actor.ShadowObject);
            if (sprite.Collection != prefab.Collection ||
                sprite.spriteId != prefab.spriteId)
                throw new InvalidOperationException(
                    "DemonWall shadow resource differs");
            return sprite;
        }

        private tk2dSpriteCollectionData CollectionFor(Part part)
        {
            return part == Part.Shadow ? shadowCollection : collection;
        }

        /// <summary>
        /// Builds a one-line description using instance ids, a leaf-to-root path, at most 12
        /// component types, and material and shader names. Every name goes through DiagnosticName.
        /// </summary>
        private string DescribeRenderer(Renderer renderer)
        {
            StringBuilder b = new StringBuilder();
            b.Append("rootId=").Append(root.GetInstanceID());
            b.Append(" rendererId=").Append(renderer.GetInstanceID());
            b.Append(" type=")
                .Append(DiagnosticName(renderer.GetType().FullName));
            b.Append(" enabled=").Append(renderer.enabled);
            b.Append(" active=")
                .Append(renderer.gameObject.activeInHierarchy);
            b.Append(" layer=").Append(renderer.gameObject.layer);
            b.Append(" pathLeafToRoot=");
            Transform node = renderer.transform;
            // The walk is limited to 16 nodes. "/..." marks a path that stopped before reaching
            // the root.
            int guard = 0;
            while (node != null && guard++ < 16)
            {
                b.Append('/').Append(DiagnosticName(node.name));
                b.Append('#').Append(node.GetInstanceID());
                if (node == root.transform)
                    break;
                node = node.parent;
            }
            if (node != root.transform)
                b.Append("/...");
            b.Append(" components=");
            Component[] components =
                renderer.GetComponents<Component>();
            for (int i = 0; i < components.Length && i < 12; i++)
            {
                if (i != 0)
                    b.Append(',');
                b.Append(components[i] == null
                    ? "missing"
                    : DiagnosticName(components[i].GetType().FullName));
            }
            if (components.Length > 12)
                b.Append(",...");
            tk2dBaseSprite sprite = renderer.GetComponent<tk2dBaseSprite>();
            if (sprite != null)
            {
                b.Append(" sprite=").Append(sprite.spriteId);
                b.Append(" collection=")
                    .Append(DiagnosticName(sprite.Collection == null
                        ? null : sprite.Collection.name));
                b.Append(" outline=")
                    .Append(sprite.IsOutlineSprite);
                b.Append(" ownsRenderer=")
                    .Append(sprite.renderer == renderer);
            }
            Material material = renderer.sharedMaterial;
            b.Append(" materialId=")
                .Append(material == null ? 0 : material.GetInstanceID());
            b.Append(" material=")
                .Append(DiagnosticName(material == null
                    ? null : material.name));
            b.Append(" shader=")
                .Append(DiagnosticName(material == null ||
                    material.shader == null
                    ? null : material.shader.name));
            return b.ToString();
        }

        /// <summary>
        /// Null becomes "none", names longer than 96 characters are cut with "...", and CR, LF and
        /// tab become '?' so the message stays on one line.
        /// </summary>
        private static string DiagnosticName(string name)
        {
            if (name == null)
                return "none";
            if (name.Length > 96)
                name = name.Substring(0, 96) + "...";
            return name.Replace('\r', '?').Replace('\n', '?')
                .Replace('\t', '?');
        }

        /// <summary>
        /// Scans only direct children. A name matching twice, a child with more or fewer than one
        /// sprite, or a child with its own children throws, as does no match.
        /// </summary>
        private tk2dBaseSprite Resolve(string name)
        {
            tk2dBaseSprite sprite = null;
            for (int i = 0; i < root.transform.childCount; i++)
            {
                Transform child = root.transform.GetChild(i);
                if (child.name != name) continue;
                tk2dBaseSprite[] found =
                    child.GetComponents<tk2dBaseSprite>();
                if (sprite != null || found.Length != 1 ||
                    child.childCount != 0)
                    throw new InvalidOperationException(
                        "DemonWall child ambiguous: " + name);
                sprite = found[0];
            }
            if (sprite == null)
                throw new InvalidOperationException(
                    "DemonWall child missing: " + name);
            return sprite;
        }

        /// <summary>
        /// Times must be finite, non-negative and non-decreasing, and an equal time is allowed. For
        /// example, after Sample(2.5), Sample(2.4) throws while Sample(2.5) succeeds.
        /// </summary>
        public void Sample(float now)
        {
            if (!Finite(now) || now < 0f || now < lastSample)
                throw new ArgumentOutOfRangeException("now");
            // A destroyed Unity object compares equal to null, so a destroyed actor yields an
            // Ended frame whose parts are all absent.
            bool ended = root == null;
            for (int i = 0; i < PartCount; i++)
            {
                tk2dBaseSprite sprite = sources[i];
                SpriteState state = new SpriteState();
                // The live sprite is re-checked on every sample because it may have switched
                // collection or sprite id since construction.
                if (!ended && sprite != null)
                {
                    if (sprite.Collection != CollectionFor((Part)i) ||
                        sprite.renderer == null ||
                        sprite.renderer.sharedMaterial == null ||
                        sprite.spriteId < 0 ||
                        sprite.Collection.spriteDefinitions == null ||
                        sprite.spriteId >=
                            sprite.Collection.spriteDefinitions.Length ||
                        sprite.Collection.spriteDefinitions[sprite.spriteId] ==
                            null)
                        throw new InvalidOperationException(
                            "DemonWall live sprite unavailable: " + (Part)i);
                    Transform t = sprite.transform;
                    Renderer r = sprite.renderer;
                    // Visible requires both an enabled renderer and an active object in the
                    // hierarchy. A disabled but present part is still recorded, with its pose.
                    state = new SpriteState {
                        Present = true,
                        Visible = r.enabled &&
                            sprite.gameObject.activeInHierarchy,
                        Collection = sprite.Collection,
                        Material = r.sharedMaterial,
                        SpriteId = sprite.spriteId,
                        Layer = sprite.gameObject.layer,
                        SortingLayer = r.sortingLayerID,
                        SortingOrder = r.sortingOrder,
                        Position = t.position, Rotation = t.rotation,
                        TransformScale = t.lossyScale,
                        SpriteScale = sprite.scale,
                        Color = sprite.color,
                        Height = sprite.HeightOffGround,
                        FlipX = sprite.FlipX, FlipY = sprite.FlipY,
                        Perpendicular = sprite.IsPerpendicular,
                    };
                    // A NaN or infinite value in any pose, scale, color or height field aborts the
                    // sample instead of storing it.
                    if (!Valid(state))
                        throw new InvalidOperationException(
                            "DemonWall nonfinite sprite pose: " + (Part)i);
                }
                // Absent parts store a default state, which overwrites whatever the scratch frame
                // held two samples earlier.
                scratch.Parts[i] = state;
            }
            scratch.SampledAt = now;
            scratch.Ended = ended;
            // The swap happens only after every part succeeded, so a throw leaves Current and
            // lastSample unchanged.
            Frame swap = current; current = scratch; scratch = swap;
            lastSample = now;
        }

        private static bool Valid(SpriteState state)
        {
            return Finite(state.Position) &&
                Finite(state.TransformScale) && Finite(state.SpriteScale) &&
                Finite(state.Rotation.x) && Finite(state.Rotation.y) &&
                Finite(state.Rotation.z) && Finite(state.Rotation.w) &&
                Finite(state.Color.r) && Finite(state.Color.g) &&
                Finite(state.Color.b) && Finite(state.Color.a) &&
                Finite(state.Height);
        }

        private static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }

        /// <summary>
        /// Rejects NaN and both infinities.
        /// </summary>
        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }

    /// <summary>
    /// Rebuilds one enemy's death parts from wire frames. It owns the created GameObjects and
    /// material copies, and releases them through DestroyPart and Dispose.
    /// </summary>
    public sealed class DemonWallDeathVisual : IDisposable
    {
        /// <summary>
        /// Frames whose Enemy differs from this id are ignored.
        /// </summary>
        private readonly ushort enemy;
        private readonly DemonWallDeathResources resources;
        private readonly tk2dSprite[] sprites =
            new tk2dSprite[DemonWallDeathSampler.PartCount];
        private readonly GameObject[] roots =
            new GameObject[DemonWallDeathSampler.PartCount];
        private readonly Material[] materials =
            new Material[DemonWallDeathSampler.PartCount];
        private readonly uint[] materialKeys =
            new uint[DemonWallDeathSampler.PartCount];
        private readonly ReplaySpriteMesh[] meshes =
            new ReplaySpriteMesh[DemonWallDeathSampler.PartCount];
        /// <summary>
        /// Per-call scratch filled by the resolve pass and cleared in finally, so no resolved
        /// reference outlives an Apply.
        /// </summary>
        private readonly tk2dSpriteCollectionData[] admittedCollections =
            new tk2dSpriteCollectionData[
                DemonWallDeathSampler.PartCount];
        private readonly Material[] admittedMaterials =
            new Material[DemonWallDeathSampler.PartCount];
        /// <summary>
        /// The last applied sequence. It is meaningful only once hasSequence is set.
        /// </summary>
        private uint sequence;
        private bool hasSequence;
        private bool disposed;

        public DemonWallDeathVisual(
            ushort enemy, DemonWallDeathResources resources)
        {
            if (resources == null) throw new ArgumentNullException("resources");
            this.enemy = enemy;
            this.resources = resources;
        }

        /// <summary>
        /// Returns false for ignored frames and true once a frame is applied or an end frame
        /// disposes the visual. Any failure while applying disposes everything and rethrows.
        /// </summary>
        public bool Apply(DemonWallDeathWire.Frame frame)
        {
            // The sequence comparison is wrap-safe. With sequence 0xFFFFFFFF, frame 1 gives a
            // difference of 2 and is accepted, while an equal or older sequence gives 0 or less
            // and is dropped. Sequence 0 is never valid.
            if (disposed || frame == null || frame.Enemy != enemy ||
                frame.Sequence == 0 ||
                (hasSequence && unchecked((int)(frame.Sequence - sequence)) <= 0) ||
                !DemonWallDeathWire.ValidFrame(frame))
                return false;
            try
            {
                // An end frame disposes the visual, and every later Apply returns false.
                if (frame.Ended) { Dispose(); return true; }
                // Every present part is resolved before any object is touched, so a resource
                // failure throws before this frame changes any sprite.
                for (int i = 0; i < sprites.Length; i++)
                {
                    if (frame.Parts[i].Present && !resources.TryResolve(
                            i, frame.Parts[i].SpriteId,
                            frame.Parts[i].MaterialKey,
                            out admittedCollections[i],
                            out admittedMaterials[i]))
                        throw new InvalidOperationException(
                            "DemonWall visual resource unavailable: " + i);
                }
                for (int i = 0; i < sprites.Length; i++)
                {
                    DemonWallDeathWire.Part p = frame.Parts[i];
                    if (!p.Present) { DestroyPart(i); continue; }
                    // A part with no sprite is cleared first, so any stale root or material left
                    // from an earlier frame is destroyed before new ones are made.
                    if (sprites[i] == null)
                    {
                        DestroyPart(i);
                        GameObject go = new GameObject("EtgmDemonWallDeath_" +
                            enemy + "_" + i);
                        roots[i] = go;
                        meshes[i] = new ReplaySpriteMesh();
                        // If AddComponent throws, the new object is destroyed here. roots[i] still
                        // refers to it, and Dispose later destroys that reference too.
                        try { sprites[i] = go.AddComponent<tk2dSprite>(); }
                        catch { UnityEngine.Object.Destroy(go); throw; }
                    }
                    tk2dSprite sprite = sprites[i];
                    if (sprite.renderer == null)
                        throw new InvalidOperationException(
                            "DemonWall visual renderer unavailable: " + i);
                    // The renderer stays hidden while its fields change and is enabled only in the
                    // final pass below.
                    sprite.renderer.enabled = false;

                    // A material instance is allocated only for a changed
                    // content-addressed key.
                    if (materials[i] == null || materialKeys[i] != p.MaterialKey)
                    {
                        // The copy is made before the old material is destroyed, so a throw in the
                        // constructor leaves the previous material in place.
                        Material material =
                            new Material(admittedMaterials[i]);
                        if (materials[i] != null) UnityEngine.Object.Destroy(materials[i]);
                        materials[i] = material;
                        materialKeys[i] = p.MaterialKey;
                    }

                    // Install collection/material and the replacement mesh
                    // selected by the recorded sprite flags.
                    sprite.OverrideMaterialMode =
                        tk2dBaseSprite.SpriteMaterialOverrideMode
                            .OVERRIDE_MATERIAL_COMPLEX;
                    sprite.renderer.sharedMaterial = materials[i];
                    sprite.ignoresTiltworldDepth = true;
                    // Scale, flips and transform must be set before the mesh is applied, so the
                    // replacement mesh sees the recorded layout.
                    sprite.SetSprite(admittedCollections[i], p.SpriteId);
                    sprite.scale = p.SpriteScale;
                    sprite.FlipX = p.FlipX;
                    sprite.FlipY = p.FlipY;
                    sprite.transform.rotation = p.Rotation;
                    sprite.transform.localScale = p.TransformScale;
                    meshes[i].Apply(sprite, p.Perpendicular);
                    sprite.HeightOffGround = p.Height;
                    sprite.color = p.Color;
                    // Position is set before the depth update, which takes the recorded z plus
                    // height and y, and set again after it so the recorded position is what
                    // remains on the transform.
                    sprite.transform.position = p.Position;
                    sprite.UpdateZDepthAttached(
                        p.Position.z + p.Height, p.Position.y,
                        p.Perpendicular);
                    sprite.transform.position = p.Position;
                    sprite.gameObject.layer = p.Layer;
                    sprite.renderer.sortingLayerID = p.SortingLayer;
                    sprite.renderer.sortingOrder = p.SortingOrder;
                }
                // Visibility is applied only after all parts are updated, so parts appear together
                // in one consistent state.
                for (int i = 0; i < sprites.Length; i++)
                    if (sprites[i] != null)
                        sprites[i].renderer.enabled =
                            frame.Parts[i].Visible;
                // The sequence advances only on success, so a frame that threw can be followed by
                // a retry only on a new visual.
                sequence = frame.Sequence;
                hasSequence = true;
                return true;
            }
            catch { Dispose(); throw; }
            finally
            {
                // Runs on success, failure and the end-frame path alike.
                Array.Clear(admittedCollections, 0, admittedCollections.Length);
                Array.Clear(admittedMaterials, 0, admittedMaterials.Length);
            }
        }

        /// <summary>
        /// The renderer is disabled first because Unity's Destroy takes effect only after the
        /// current frame. Clearing the key forces a new material copy if the part is rebuilt.
        /// </summary>
        private void DestroyPart(int i)
        {
            if (sprites[i] != null && sprites[i].renderer != null)
                sprites[i].renderer.enabled = false;
            if (roots[i] != null) UnityEngine.Object.Destroy(roots[i]);
            if (materials[i] != null) UnityEngine.Object.Destroy(materials[i]);
            roots[i] = null; sprites[i] = null; materials[i] = null;
            materialKeys[i] = 0; meshes[i] = null;
        }

        /// <summary>
        /// Idempotent. After the first call, Apply rejects every frame.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            for (int i = 0; i < sprites.Length; i++) DestroyPart(i);
        }
    }
}
