/*
 * Maps each boss actor's child sprites into "parts" keyed by a hash of a stable path, and carries
 * their crack/char material state and a roar override color through packet buffers at fixed
 * offsets. GetBossChildren builds and caches the map per enemy id: BossChildSources picks the
 * sprites, BossChildSourcePath names them, and BossChildrenWire.Key hashes the names. The sprite
 * collections and crack textures those parts may use are recorded beside them, and any key clash
 * marks the whole map invalid. SampleBossChildMaterial and WriteBossChildMaterial fill a packet
 * from local materials. ResolveBossChildMaterial must succeed before ApplyBossChildMaterial copies
 * values onto a part's own material. ApplyBossChildJammedMaterial then layers black-phantom
 * shading over whichever material the part currently uses.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Enemy guids compared with actor.EnemyGuid in BossChildSources and BossChildSourcePath to
        /// choose a fixed sprite set and fixed path names for that actor.
        /// </summary>
        private const string CannonbalrogEyeGuid = "5e0af7f7d9de4755a68d2fd3bbc15df4";
        private const string MeduziMuzzleGuid = "c367f00240a64d5d9f3c26484dc35833";
        private const int SettlementBacklogOffset = 68;
        /// <summary>
        /// Per enemy id, the part map built for one actor object; GetBossChildren rebuilds it when
        /// the id is seen with a different actor.
        /// </summary>
        private readonly Dictionary<int, BossChildren> bossChildren = new Dictionary<int, BossChildren>();
        /// <summary>
        /// Per enemy id, an actor kept reachable until its retirement lifetime finishes; these
        /// entries take precedence over live enemy state.
        /// </summary>
        private readonly Dictionary<int, BossChildrenRetirement> bossChildrenRetirements = new Dictionary<int, BossChildrenRetirement>();
        /// <summary>
        /// A retirement entry for the id decides the result by itself: it yields the retired actor
        /// while its lifetime runs, and false once finished, with no fallback to enemyStates.
        /// Otherwise the live state's actor is used unless the id is tombstoned.
        /// </summary>
        private bool TryGetBossChildrenActor(int id, out AIActor actor)
        {
            actor = null;
            BossChildrenRetirement retirement;
            if (bossChildrenRetirements.TryGetValue(id, out retirement))
            {
                if (!retirement.lifetime.Finished(Time.unscaledTime, BraveTime.ScaledTimeSinceStartup)) actor = retirement.actor;
                return actor != null;
            }
            EnemyState state;
            if (!IsEnemyTombstoned(id) && enemyStates.TryGetValue(id, out state)) actor = state.actor;
            return actor != null;
        }
        /// <summary>
        /// Walks up from child to root, excluding root, and prepends one "name[k]/" segment per
        /// level. k counts earlier siblings with the same name, so identically named siblings stay
        /// distinct. Example: under root, children "eye", "eye", "mouth" give "eye[1]/" for the
        /// second eye, and a nested hand gives "arm[0]/hand[0]/". Returns "" when child is root. If
        /// root is not an ancestor, the walk runs to the top of the hierarchy.
        /// </summary>
        private static string BossChildPath(Transform child, Transform root)
        {
            string path = "";
            while (child != null && child != root)
            {
                int sameNameIndex = 0;
                if (child.parent != null)
                {
                    for (int i = 0; i < child.GetSiblingIndex(); i++)
                        if (child.parent.GetChild(i).name == child.name) sameNameIndex++;
                }
                path = child.name + "[" + sameNameIndex + "]/" + path;
                child = child.parent;
            }
            return path;
        }
        /// <summary>
        /// Returns the one direct child sprite named "amulet" from the named collection, skipping
        /// the body sprite and outline sprites. Inactive children are included. Returns null when
        /// the actor has no HighPriestIntroDoer, or when two distinct sprites match, so an
        /// ambiguous amulet is never picked.
        /// </summary>
        private static tk2dBaseSprite FindHighPriestAmulet(AIActor actor)
        {
            if (actor == null || actor.GetComponent<HighPriestIntroDoer>() == null) return null;
            tk2dBaseSprite found = null;
            foreach (tk2dBaseSprite child in actor.GetComponentsInChildren<tk2dBaseSprite>(true))
            {
                if (child == null || child == actor.sprite || child.IsOutlineSprite ||
                    child.transform.parent != actor.transform || child.transform.name != "amulet" ||
                    child.Collection == null || child.Collection.name != "Boss_High_Priest_Collection") continue;
                if (found != null && found != child) return null;
                found = child;
            }
            return found;
        }
        /// <summary>
        /// Each special case returns only the sprites it names, possibly an empty list, and never
        /// falls through to the general scan. The general case takes every sprite under the actor,
        /// inactive ones included, and for boss statues adjusts that set.
        /// </summary>
        private static List<tk2dBaseSprite> BossChildSources(AIActor actor)
        {
            // Both eyes must be found. A missing eye, or a second distinct sprite with the same
            // eye name, yields an empty list rather than a partial one.
            if (actor.EnemyGuid == CannonbalrogEyeGuid)
            {
                tk2dBaseSprite left = null, right = null;
                foreach (tk2dBaseSprite child in actor.GetComponentsInChildren<tk2dBaseSprite>(true))
                {
                    if (child == null || child == actor.sprite || child.IsOutlineSprite ||
                        child.transform.parent != actor.transform || child.Collection == null ||
                        child.Collection.name != "Boss_Giant_Powderskull_Collection") continue;
                    if (child.transform.name == "left eye")
                    {
                        if (left != null && left != child) return new List<tk2dBaseSprite>();
                        left = child;
                    }
                    else if (child.transform.name == "right eye")
                    {
                        if (right != null && right != child) return new List<tk2dBaseSprite>();
                        right = child;
                    }
                }
                return left != null && right != null
                    ? new List<tk2dBaseSprite> { left, right }
                    : new List<tk2dBaseSprite>();
            }
            if (actor.EnemyGuid == "566ecca5f3b04945ac6ce1f26dedbf4f")
            {
                tk2dBaseSprite countdown = FindMineFlayerCountdown(actor);
                return countdown != null ? new List<tk2dBaseSprite> { countdown } : new List<tk2dBaseSprite>();
            }
            HighPriestIntroDoer highPriest = actor.GetComponent<HighPriestIntroDoer>();
            if (highPriest != null)
            {
                var source = new List<tk2dBaseSprite>();
                // Head sprite first, then the amulet; Contains stops the same sprite being added
                // twice.
                if (highPriest.head != null && highPriest.head.sprite != null) source.Add(highPriest.head.sprite);
                tk2dBaseSprite amulet = FindHighPriestAmulet(actor);
                if (amulet != null && !source.Contains(amulet)) source.Add(amulet);
                return source;
            }
            if (actor.EnemyGuid == MeduziMuzzleGuid)
            {
                tk2dBaseSprite crawl = FindMeduziCrawl(actor);
                return crawl != null ? new List<tk2dBaseSprite> { crawl } : new List<tk2dBaseSprite>();
            }
            MetalGearRatController ratCore = actor.GetComponent<MetalGearRatController>();
            if (ratCore != null)
            {
                var source = new List<tk2dBaseSprite>();
                if (ratCore.Tailgun != null && ratCore.Tailgun.AIAnimator != null && ratCore.Tailgun.AIAnimator.sprite != null)
                    source.Add(ratCore.Tailgun.AIAnimator.sprite);
                if (ratCore.Radome != null && ratCore.Radome.AIAnimator != null && ratCore.Radome.AIAnimator.sprite != null)
                    source.Add(ratCore.Radome.AIAnimator.sprite);
                return source;
            }
            // The general list still includes the actor's own body sprite; GetBossChildren decides
            // whether to keep it.
            var result = new List<tk2dBaseSprite>(actor.GetComponentsInChildren<tk2dBaseSprite>(true));
            BossStatueController statue = actor.GetComponent<BossStatueController>();
            if (statue != null)
            {
                BossStatuesIntroDoer statueDoer = statue.GetComponentInParent<BossStatuesIntroDoer>();
                if (statueDoer != null && statueDoer.eyeVfx != null)
                {
                    // Sprites under the intro doer's eye effects are removed from the statue's
                    // set, while the land and attack effect sprites are appended even though they
                    // may sit outside the actor's hierarchy.
                    var eyes = new HashSet<tk2dBaseSprite>();
                    statueDoer.eyeVfx.ForEach(delegate(GameObject go)
                    {
                        if (go != null)
                            foreach (tk2dBaseSprite sprite in go.GetComponentsInChildren<tk2dBaseSprite>(true)) eyes.Add(sprite);
                    });
                    result.RemoveAll(source => eyes.Contains(source));
                }
                foreach (tk2dSpriteAnimator animator in new[] { statue.landVfx, statue.attackVfx })
                    if (animator != null && animator.sprite != null && !result.Contains(animator.sprite)) result.Add(animator.sprite);
            }
            return result;
        }
        /// <summary>
        /// Sprites picked by the special cases in BossChildSources get fixed "$etgm-..." names, so
        /// their keys do not depend on where they sit in the hierarchy. Every other sprite uses its
        /// hierarchy path below the actor. The checks mirror the selection rules in
        /// BossChildSources.
        /// </summary>
        private static string BossChildSourcePath(tk2dBaseSprite source, AIActor actor)
        {
            if (actor.EnemyGuid == CannonbalrogEyeGuid && source.transform.parent == actor.transform &&
                source.Collection != null && source.Collection.name == "Boss_Giant_Powderskull_Collection")
            {
                if (source.transform.name == "left eye") return "$etgm-cannonbalrog/left-eye/";
                if (source.transform.name == "right eye") return "$etgm-cannonbalrog/right-eye/";
            }
            if (actor.EnemyGuid == "566ecca5f3b04945ac6ce1f26dedbf4f" && source == FindMineFlayerCountdown(actor))
                return "$etgm-mine-flayer/countdown/";
            HighPriestIntroDoer highPriest = actor.GetComponent<HighPriestIntroDoer>();
            if (highPriest != null)
            {
                if (highPriest.head != null && source == highPriest.head.sprite) return "$etgm-high-priest/head/";
                if (source == FindHighPriestAmulet(actor)) return "$etgm-high-priest/amulet/";
            }
            if (actor.EnemyGuid == MeduziMuzzleGuid && source == FindMeduziCrawl(actor)) return "$etgm-meduzi/crawl/";
            MetalGearRatController ratCore = actor.GetComponent<MetalGearRatController>();
            if (ratCore != null)
            {
                if (ratCore.Tailgun != null && ratCore.Tailgun.AIAnimator != null && source == ratCore.Tailgun.AIAnimator.sprite)
                    return "$etgm-metal-gear-rat/tailgun/";
                if (ratCore.Radome != null && ratCore.Radome.AIAnimator != null && source == ratCore.Radome.AIAnimator.sprite)
                    return "$etgm-metal-gear-rat/radome/";
            }
            BossStatueController statue = actor.GetComponent<BossStatueController>();
            if (statue != null)
            {
                if (statue.landVfx != null && source == statue.landVfx.sprite) return "$etgm-statue/land-vfx/";
                if (statue.attackVfx != null && source == statue.attackVfx.sprite) return "$etgm-statue/attack-vfx/";
            }
            return BossChildPath(source.transform, actor.transform);
        }
        /// <summary>
        /// Collections are keyed by the hash of their name. A different name landing on an existing
        /// key marks the map invalid. The same name simply overwrites the entry, even when it is a
        /// different collection object.
        /// </summary>
        private static void AddBossChildCollection(BossChildren children, tk2dSpriteCollectionData collection)
        {
            if (collection == null) return;
            uint key = BossChildrenWire.Key(collection.name);
            tk2dSpriteCollectionData existing;
            if (children.collections.TryGetValue(key, out existing) && existing.name != collection.name)
                children.valid = false;
            else
                children.collections[key] = collection;
        }
        /// <summary>
        /// A cached map is reused only when it belongs to this exact actor object. Otherwise the
        /// old map is dropped and a new one is built from the actor's sprites, the collections
        /// reachable through their animators, and their crack textures.
        /// </summary>
        private BossChildren GetBossChildren(int id, AIActor actor)
        {
            BossChildren children;
            if (bossChildren.TryGetValue(id, out children) && children.actor == actor) return children;
            DropBossChildren(id, false);
            children = new BossChildren { actor = actor };
            bossChildren[id] = children;
            // Crack textures listed on a DragunCracktonMap are registered before any part, so they
            // resolve even if no part's material references them.
            DragunCracktonMap dragunCracks = actor.GetComponent<DragunCracktonMap>();
            if (dragunCracks != null && dragunCracks.crackSprites != null)
                foreach (Texture crackTexture in dragunCracks.crackSprites) AddBossCrackTexture(children, crackTexture);
            Transform roarDummy = actor.GetComponent<AdvancedDraGunDeathController>() != null
                ? actor.transform.Find("RoarDummy") : null;
            foreach (tk2dBaseSprite source in BossChildSources(actor))
            {
                // Skipped sources: null sprites, outline sprites, sprites without a collection or
                // renderer, and the shadow object. The actor's own body sprite is skipped too,
                // except when the actor carries a DragunCracktonMap.
                if (source == null || (source == actor.sprite && dragunCracks == null) ||
                    source.IsOutlineSprite || source.Collection == null || source.renderer == null ||
                    (actor.ShadowObject != null && source.gameObject == actor.ShadowObject)) continue;
                string path = BossChildSourcePath(source, actor);
                // The key adds the sprite's index among the same-typed sprite components on its
                // game object; for example, path "head[0]/" with one sprite hashes "head[0]/#0". A
                // repeated key marks the map invalid and the later sprite is left out.
                tk2dBaseSprite[] matches = source.GetComponents<tk2dBaseSprite>();
                int sourceIndex = Array.IndexOf(matches, source);
                uint key = BossChildrenWire.Key(path + "#" + sourceIndex);
                if (children.parts.ContainsKey(key)) { children.valid = false; continue; }
                children.parts.Add(key, new BossChildView
                {
                    path = path,
                    key = key,
                    source = source,
                    outlines = SpriteOutlineManager.GetOutlineSprites(source),
                    roarDummy = roarDummy != null && source.transform == roarDummy
                });
                AddBossChildCollection(children, source.Collection);
                Material sharedMaterial = source.renderer.sharedMaterial;
                if (sharedMaterial != null && sharedMaterial.HasProperty("_CracksTex"))
                    AddBossCrackTexture(children, sharedMaterial.GetTexture("_CracksTex"));
                // Collections used by any frame of any clip in the sprite's animation library are
                // registered, not just the current one, so every frame the part may show can be
                // resolved by its collection key.
                tk2dSpriteAnimator animator = source.GetComponent<tk2dSpriteAnimator>();
                if (animator != null && animator.Library != null && animator.Library.clips != null)
                    foreach (tk2dSpriteAnimationClip clip in animator.Library.clips)
                    {
                        if (clip == null || clip.frames == null) continue;
                        foreach (tk2dSpriteAnimationFrame frame in clip.frames)
                            if (frame != null) AddBossChildCollection(children, frame.spriteCollection);
                    }
            }
            // Maps with more than 64 parts are flagged invalid, though still cached and returned.
            if (children.parts.Count > 64) children.valid = false;
            LogBoth("boss children mapped id=" + id + " guid=" + actor.EnemyGuid + " count=" + children.parts.Count + " valid=" + children.valid);
            return children;
        }
        /// <summary>
        /// Key 0 is refused and marks the map invalid, because a crack key of 0 in a packet means
        /// "no texture". A different texture object hashing to an existing key also invalidates the
        /// map; unlike collections, this compares objects, not names.
        /// </summary>
        private static void AddBossCrackTexture(BossChildren children, Texture texture)
        {
            if (texture == null) return;
            uint key = BossChildrenWire.Key(texture.name);
            Texture existing;
            if (key == 0 || (children.crackTextures.TryGetValue(key, out existing) && existing != texture))
                children.valid = false;
            else
                children.crackTextures[key] = texture;
        }
        /// <summary>
        /// Fills the sample only when the shared material has all four crack/char properties;
        /// otherwise the sample is left unchanged. A null crack texture is sent as key 0.
        /// </summary>
        private static void SampleBossChildMaterial(tk2dBaseSprite sprite, ref BossChildSample sample)
        {
            Material material = sprite.renderer.sharedMaterial;
            if (material == null || !material.HasProperty("_CharAmount") ||
                !material.HasProperty("_CrackAmount") || !material.HasProperty("_CracksTex") ||
                !material.HasProperty("_CrackBaseColor")) return;
            sample.material = 1;
            Texture crack = material.GetTexture("_CracksTex");
            sample.crackTexture = crack != null ? BossChildrenWire.Key(crack.name) : 0;
            sample.charAmount = material.GetFloat("_CharAmount");
            sample.crackAmount = material.GetFloat("_CrackAmount");
            sample.crackColor = material.GetColor("_CrackBaseColor");
        }
        /// <summary>
        /// Only roar-dummy parts carry an override color. Every other case, including a material
        /// without _OverrideColor, yields default(Color), all four components zero.
        /// </summary>
        private static Color SampleBossChildOverrideColor(BossChildView part)
        {
            if (!part.roarDummy || part.source == null || part.source.renderer == null) return default(Color);
            Material material = part.source.renderer.sharedMaterial;
            return material != null && material.HasProperty("_OverrideColor")
                ? material.GetColor("_OverrideColor") : default(Color);
        }
        /// <summary>
        /// Exact per-component float equality with no tolerance, so any tiny change counts as a
        /// different color.
        /// </summary>
        private static bool SameBossChildColor(Color left, Color right)
        {
            return left.r == right.r && left.g == right.g && left.b == right.b && left.a == right.a;
        }
        /// <summary>
        /// Writes r, g, b, a as four consecutive 4-byte floats, 16 bytes in all.
        /// </summary>
        private static void WriteBossChildColor(Color color, byte[] packet, int at)
        {
            ProjectileWire.WriteSingle(packet, at, color.r);
            ProjectileWire.WriteSingle(packet, at + 4, color.g);
            ProjectileWire.WriteSingle(packet, at + 8, color.b);
            ProjectileWire.WriteSingle(packet, at + 12, color.a);
        }
        /// <summary>
        /// Layout relative to at: flag byte at +11, crack texture key at +44, char amount at +48,
        /// crack amount at +52, crack color at +56 to +71. With no material sampled nothing is
        /// written, so the flag byte keeps whatever the buffer held.
        /// </summary>
        private static void WriteBossChildMaterial(ref BossChildSample sample, byte[] packet, int at)
        {
            if (sample.material == 0) return;
            packet[at + 11] = sample.material;
            ProjectileWire.WriteUInt32(packet, at + 44, sample.crackTexture);
            ProjectileWire.WriteSingle(packet, at + 48, sample.charAmount);
            ProjectileWire.WriteSingle(packet, at + 52, sample.crackAmount);
            WriteBossChildColor(sample.crackColor, packet, at + 56);
        }
        /// <summary>
        /// Returns true with a null texture when bit 0 of the flag byte is clear, since there is
        /// nothing to apply. Returns false when the part's local source material lacks any of the
        /// four properties. Otherwise a crack key of 0 succeeds with a null texture, and any other
        /// key must name a texture registered in this map.
        /// </summary>
        private static bool ResolveBossChildMaterial(BossChildren children, BossChildView part, byte[] packet, int at,
            out Texture texture)
        {
            texture = null;
            if ((packet[at + 11] & 1) == 0) return true;
            Material baseline = part.source != null && part.source.renderer != null ? part.source.renderer.sharedMaterial : null;
            if (baseline == null || !baseline.HasProperty("_CharAmount") || !baseline.HasProperty("_CrackAmount") ||
                !baseline.HasProperty("_CracksTex") || !baseline.HasProperty("_CrackBaseColor"))
                return false;
            uint crack = BitConverter.ToUInt32(packet, at + 44);
            return crack == 0 || children.crackTextures.TryGetValue(crack, out texture);
        }
        /// <summary>
        /// Expects ResolveBossChildMaterial to have succeeded first, since it uses the resolved
        /// texture and the source renderer. On first use the part's sprite gets its own copy of the
        /// source's shared material. Its mesh is then rebuilt with a second UV set, and later calls
        /// only update the copy.
        /// </summary>
        private static void ApplyBossChildMaterial(BossChildView part, Texture texture, byte[] packet, int at)
        {
            if ((packet[at + 11] & 1) == 0) return;
            if (part.material == null)
            {
                part.material = new Material(part.source.renderer.sharedMaterial);
                part.sprite.usesOverrideMaterial = true;
                part.sprite.renderer.sharedMaterial = part.material;
                part.sprite.GenerateUV2 = true;
                part.sprite.ForceBuild();
            }
            // A null texture, from crack key 0, clears the crack texture on the copy.
            part.material.SetTexture("_CracksTex", texture);
            part.material.SetFloat("_CharAmount", BitConverter.ToSingle(packet, at + 48));
            part.material.SetFloat("_CrackAmount", BitConverter.ToSingle(packet, at + 52));
            part.material.SetColor("_CrackBaseColor", new Color(
                BitConverter.ToSingle(packet, at + 56), BitConverter.ToSingle(packet, at + 60),
                BitConverter.ToSingle(packet, at + 64), BitConverter.ToSingle(packet, at + 68)));
        }
        /// <summary>
        /// Only roar-dummy parts are affected. The color is treated as present only when the packet
        /// ends exactly 16 bytes after at; any other length removes a previously applied override.
        /// </summary>
        private static void ApplyBossChildOverrideColor(BossChildView part, byte[] packet, int at)
        {
            if (!part.roarDummy) return;
            if (part.sprite == null || part.sprite.renderer == null) return;
            bool explicitOverride = packet.Length == at + 16;
            if (!explicitOverride)
            {
                if (part.overrideColorMaterial == null) return;
                // The saved baseline is put back only if the copy is still the renderer's
                // material, then the copy is destroyed and both references cleared.
                if (part.sprite.renderer.sharedMaterial == part.overrideColorMaterial)
                    part.sprite.renderer.sharedMaterial = part.overrideColorBaseline;
                UnityEngine.Object.Destroy(part.overrideColorMaterial);
                part.overrideColorMaterial = null; part.overrideColorBaseline = null;
                return;
            }
            if (part.overrideColorMaterial == null)
            {
                // The baseline is captured once, when the copy is first made. If it lacks
                // _OverrideColor no copy is created, and the next call repeats this check.
                part.overrideColorBaseline = part.sprite.renderer.sharedMaterial;
                if (part.overrideColorBaseline == null || !part.overrideColorBaseline.HasProperty("_OverrideColor")) return;
                part.overrideColorMaterial = new Material(part.overrideColorBaseline);
            }
            part.overrideColorMaterial.SetColor("_OverrideColor", new Color(
                BitConverter.ToSingle(packet, at), BitConverter.ToSingle(packet, at + 4),
                BitConverter.ToSingle(packet, at + 8), BitConverter.ToSingle(packet, at + 12)));
            part.sprite.renderer.material = part.overrideColorMaterial;
        }
        /// <summary>
        /// Decides which parts count as body sprites for phantom shading. Matches are the child
        /// animator's body sprite, a tank treader's hatch or guy sprite, a beholster's pupil, or
        /// the sprite of any beholster tentacle under the actor, inactive ones included.
        /// </summary>
        private static bool BossChildIsNativeBodySprite(AIActor actor, BossChildView part)
        {
            if (actor == null || part == null || part.source == null) return false;
            AIAnimator animator = actor.aiAnimator;
            if (animator != null && animator.ChildAnimator != null && animator.ChildAnimator.IsBodySprite &&
                animator.ChildAnimator.sprite == part.source) return true;
            TankTreaderController tank = actor.GetComponent<TankTreaderController>();
            if (tank != null &&
                ((tank.hatch != null && tank.hatch.sprite == part.source) ||
                 (tank.guy != null && tank.guy.sprite == part.source))) return true;
            BeholsterController beholster = actor.GetComponent<BeholsterController>();
            if (beholster != null && beholster.pupilSprite == part.source) return true;
            BeholsterTentacleController[] tentacles = actor.GetComponentsInChildren<BeholsterTentacleController>(true);
            for (int i = 0; i < tentacles.Length; i++)
                if (tentacles[i] != null && tentacles[i].sprite == part.source) return true;
            return false;
        }
        /// <summary>
        /// Starts from the part's crack copy when one exists, else the source's shared material.
        /// Phantom shading is used only for a black-phantom actor's body sprites, and only with a
        /// shader available plus either an override shader or phantom properties to read.
        /// </summary>
        private static void ApplyBossChildJammedMaterial(AIActor actor, BossChildView part)
        {
            if (part == null || part.sprite == null || part.sprite.renderer == null) return;

            Material baseMaterial = part.material != null ? part.material :
                part.source != null && part.source.renderer != null ? part.source.renderer.sharedMaterial : null;
            if (baseMaterial == null) return;

            bool phantom = actor != null && actor.IsBlackPhantom && BossChildIsNativeBodySprite(actor, part);
            Shader phantomShader = null;
            if (phantom)
            {
                phantomShader = actor.OverrideBlackPhantomShader != null ? actor.OverrideBlackPhantomShader :
                    ShaderCache.Acquire("Brave/LitCutoutUberPhantom");
                if (phantomShader == null) phantom = false;
                else if (actor.OverrideBlackPhantomShader == null && actor.BlackPhantomProperties == null) phantom = false;
            }

            // Leaving phantom mode restores the base material, or the status material when one
            // exists, only if a phantom material was ever made. The phantom copy is kept for reuse
            // rather than destroyed.
            if (!phantom)
            {
                if (part.phantomMaterial != null)
                {
                    if (part.statusMaterial != null)
                    {
                        baseMaterial = part.statusMaterial;
                        // The actor's current override color is copied only when the status
                        // material is not already on the renderer, so a color set while it was
                        // showing is not overwritten.
                        if (actor != null && part.sprite.renderer.sharedMaterial != baseMaterial)
                            baseMaterial.SetColor("_OverrideColor", actor.CurrentOverrideColor);
                    }
                    part.sprite.renderer.sharedMaterial = baseMaterial;
                }
                return;
            }

            // The phantom copy is made once from the base material at that moment, so later crack
            // values are re-copied from the part's crack material on every call.
            if (part.phantomMaterial == null) part.phantomMaterial = new Material(baseMaterial);
            if (part.statusMaterial != null && part.sprite.renderer.sharedMaterial != part.phantomMaterial)
                part.phantomMaterial.SetColor("_OverrideColor", actor.CurrentOverrideColor);
            Material phantomMaterial = part.phantomMaterial;
            phantomMaterial.shader = phantomShader;
            // Gradient, contrast and fade values are set from BlackPhantomProperties only for the
            // cached phantom shader; an actor-supplied override shader is left with its own
            // values.
            if (actor.OverrideBlackPhantomShader == null)
            {
                BlackPhantomProperties phantomProperties = actor.BlackPhantomProperties;
                if (phantomMaterial.HasProperty("_PhantomGradientScale"))
                    phantomMaterial.SetFloat("_PhantomGradientScale", phantomProperties.GradientScale);
                if (phantomMaterial.HasProperty("_PhantomContrastPower"))
                    phantomMaterial.SetFloat("_PhantomContrastPower", phantomProperties.ContrastPower);
                if (phantomMaterial.HasProperty("_ApplyFade")) phantomMaterial.SetFloat("_ApplyFade", 0f);
            }
            // Copies each crack, char and reflection value the two materials share, so the phantom
            // material shows the same crack state as the non-phantom crack copy.
            if (part.material != null)
            {
                if (phantomMaterial.HasProperty("_CracksTex") && part.material.HasProperty("_CracksTex"))
                    phantomMaterial.SetTexture("_CracksTex", part.material.GetTexture("_CracksTex"));
                if (phantomMaterial.HasProperty("_CharAmount") && part.material.HasProperty("_CharAmount"))
                    phantomMaterial.SetFloat("_CharAmount", part.material.GetFloat("_CharAmount"));
                if (phantomMaterial.HasProperty("_CrackAmount") && part.material.HasProperty("_CrackAmount"))
                    phantomMaterial.SetFloat("_CrackAmount", part.material.GetFloat("_CrackAmount"));
                if (phantomMaterial.HasProperty("_CrackBaseColor") && part.material.HasProperty("_CrackBaseColor"))
                    phantomMaterial.SetColor("_CrackBaseColor", part.material.GetColor("_CrackBaseColor"));
                if (phantomMaterial.HasProperty("_ReflectionYOffset") && part.material.HasProperty("_ReflectionYOffset"))
                    phantomMaterial.SetFloat("_ReflectionYOffset", part.material.GetFloat("_ReflectionYOffset"));
            }
            part.sprite.usesOverrideMaterial = true;
            part.sprite.renderer.sharedMaterial = phantomMaterial;
        }
    }
}
