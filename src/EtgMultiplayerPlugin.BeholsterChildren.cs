/*
 * Gives the Beholster boss a fixed set of child sprites and paths for the plugin's boss-child
 * methods, which are intercepted through Harmony prefixes and postfixes. For an actor with the
 * matching enemy GUID and a BeholsterController, a BeholsterChildSet is built lazily and holds
 * fourteen parts: the eye, the pupil, then each of the six tentacles' body and gun sprites in
 * hierarchy order, each paired with a fixed path string. On clients the gun sprites are hidden
 * local copies built from the gun pickup prefabs. GetBossChildren records its id so
 * DropBossChildren can later release that set, and ClearBossChildren tears down every set, client
 * gun and projectile hook. On the host, a ready set subscribes to each tentacle gun's
 * PostProcessProjectile and registers matching shots with a variant equal to the tentacle's
 * position in wire-gun-id order, which ResolveBeholsterProjectilePrefab uses to map a received
 * projectile back to that tentacle's override projectile.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony id for these patches; UnpatchSelf in UninstallBeholsterChildHooks removes only
        /// the patches made under this id.
        /// </summary>
        private const string BeholsterChildHarmonyId = "etgm.beholster.children";
        private static Harmony beholsterChildHarmony;
        /// <summary>
        /// Together with beholsterChildFailed this makes installation run at most once: success is
        /// remembered, and a failure blocks retries until UninstallBeholsterChildHooks resets both
        /// flags.
        /// </summary>
        private static bool beholsterChildInstalled;
        private static bool beholsterChildFailed;
        /// <summary>
        /// Id last passed to GetBossChildren for a ready Beholster. BuildBeholsterChildSet copies
        /// it into a set unconditionally, and BeholsterChildSources copies it when it is not
        /// negative, so ReleaseBeholsterChildSetByEnemyId can later find the set by that id.
        /// </summary>
        private static int beholsterChildCurrentId;
        /// <summary>
        /// Static count of gun-creation failure logs, capped at 6 across all actors.
        /// </summary>
        private static int beholsterChildGunLogs;
        /// <summary>
        /// Sets keyed by the actor's GetInstanceID; each entry also stores the actor so a stale key
        /// can be detected.
        /// </summary>
        private static readonly Dictionary<int, BeholsterChildSet> beholsterChildSets;
        /// <summary>
        /// Client-only gun sprites per actor instance id, one per tentacle in sorted tentacle
        /// order; they are cached apart from the sets so a rebuilt set reuses them instead of
        /// creating new objects.
        /// </summary>
        private static readonly Dictionary<int, List<tk2dSprite>> beholsterClientGuns;
        /// <summary>
        /// Shared buffer of keys, so the dictionaries are never modified while being enumerated.
        /// </summary>
        private static readonly List<int> beholsterChildScratch;
        /// <summary>
        /// Returned to every caller when no set is ready, so anything added to it would be seen for
        /// all actors.
        /// </summary>
        private static readonly List<tk2dBaseSprite> beholsterChildNoSources;
        private int beholsterProjectileCaptureLogs;
        /// <summary>
        /// Keyed by the tentacle Gun's instance id; each entry keeps the PostProcessProjectile
        /// handler so it can be unsubscribed later.
        /// </summary>
        private readonly Dictionary<int, BeholsterProjectileSource> beholsterProjectileSources = new Dictionary<int, BeholsterProjectileSource>();
        /// <summary>
        /// Together with hostProjectileIds, consulted by CaptureBeholsterProjectile to skip shots
        /// that are already tracked.
        /// </summary>
        private readonly Dictionary<Projectile, PlayerShot> localPlayerShots = new Dictionary<Projectile, PlayerShot>();
        private readonly Dictionary<Projectile, uint> hostProjectileIds = new Dictionary<Projectile, uint>();

        /// <summary>
        /// Resolves six target methods and six patch methods by name, then patches them. It returns
        /// true once installed and false after a failure without trying again.
        /// </summary>
        private static bool InstallBeholsterChildHooks()
        {
            if (beholsterChildInstalled)
            {
                return true;
            }
            if (beholsterChildFailed)
            {
                return false;
            }

            try
            {
                Type type = typeof(EtgMultiplayerPlugin);
                // Targets are matched by name and exact parameter types; the patch methods below
                // are matched by name only.
                MethodInfo hasBeholster = AccessTools.Method(type, "HasMirroredBossChildren", new Type[] { typeof(AIActor) });
                MethodInfo beholsterSources = AccessTools.Method(type, "BossChildSources", new Type[] { typeof(AIActor) });
                MethodInfo beholsterPath = AccessTools.Method(type, "BossChildSourcePath", new Type[] { typeof(tk2dBaseSprite), typeof(AIActor) });
                MethodInfo beholsterChildren = AccessTools.Method(type, "GetBossChildren", new Type[] { typeof(int), typeof(AIActor) });
                MethodInfo beholsterDrop = AccessTools.Method(type, "DropBossChildren", new Type[] { typeof(int), typeof(bool) });
                MethodInfo beholsterClear = AccessTools.Method(type, "ClearBossChildren", new Type[0]);
                MethodInfo prefixHasBeholster = AccessTools.Method(type, "BeholsterChildHasMirroredPrefix");
                MethodInfo prefixSources = AccessTools.Method(type, "BeholsterChildSourcesPrefix");
                MethodInfo prefixPath = AccessTools.Method(type, "BeholsterChildSourcePathPrefix");
                MethodInfo prefixChildren = AccessTools.Method(type, "BeholsterChildGetBossChildrenPrefix");
                MethodInfo postDrop = AccessTools.Method(type, "BeholsterChildDropPostfix");
                MethodInfo postClear = AccessTools.Method(type, "BeholsterChildClearPostfix");
                // Any failed lookup becomes an exception so it takes the same failure path as a
                // patching error.
                if (hasBeholster == null ||
                    beholsterSources == null ||
                    beholsterPath == null ||
                    beholsterChildren == null ||
                    beholsterDrop == null ||
                    beholsterClear == null ||
                    prefixHasBeholster == null ||
                    prefixSources == null ||
                    prefixPath == null ||
                    prefixChildren == null ||
                    postDrop == null ||
                    postClear == null)
                {
                    throw new MissingMethodException("beholster children hook target missing");
                }

                // Patching starts only after all twelve lookups have succeeded.
                Harmony harmony = new Harmony(BeholsterChildHarmonyId);
                harmony.Patch(hasBeholster, prefix: new HarmonyMethod(prefixHasBeholster));
                harmony.Patch(beholsterSources, prefix: new HarmonyMethod(prefixSources));
                harmony.Patch(beholsterPath, prefix: new HarmonyMethod(prefixPath));
                harmony.Patch(beholsterChildren, prefix: new HarmonyMethod(prefixChildren));
                harmony.Patch(beholsterDrop, postfix: new HarmonyMethod(postDrop));
                harmony.Patch(beholsterClear, postfix: new HarmonyMethod(postClear));
                beholsterChildHarmony = harmony;
                beholsterChildInstalled = true;
                BeholsterChildLog("BEHOLSTER-CHILDREN installed=1 guid=4b992de5b4274168a8878ef9bf7ea36b");
                return true;
            }
            catch (Exception e)
            {
                // The flag stays set, so later calls return false right away until an uninstall
                // clears it.
                beholsterChildFailed = true;
                BeholsterChildLog("BEHOLSTER-CHILDREN installed=0 " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Errors from UnpatchSelf are swallowed and all three fields are reset regardless, so a
        /// later install call starts from scratch.
        /// </summary>
        private static void UninstallBeholsterChildHooks()
        {
            try
            {
                if (beholsterChildHarmony != null)
                {
                    beholsterChildHarmony.UnpatchSelf();
                }
            }
            catch (Exception)
            {
            }
            beholsterChildHarmony = null;
            beholsterChildInstalled = false;
            beholsterChildFailed = false;
        }

        /// <summary>
        /// Both the GUID and a BeholsterController component are required; the cheap string
        /// comparison runs first.
        /// </summary>
        private static bool IsBeholsterChildActor(AIActor actor)
        {
            if (actor == null ||
                actor.EnemyGuid != "4b992de5b4274168a8878ef9bf7ea36b")
            {
                return false;
            }
            return actor.GetComponent<BeholsterController>() != null;
        }

        /// <summary>
        /// Harmony prefix rule used by all four prefixes: returning false skips the original and
        /// the value written to __result is used, while returning true runs the original. Actors
        /// that are not the Beholster always fall through to the original.
        /// </summary>
        private static bool BeholsterChildHasMirroredPrefix(AIActor actor, ref bool __result)
        {
            if (!IsBeholsterChildActor(actor))
            {
                return true;
            }
            __result = true;
            return false;
        }

        private static bool BeholsterChildSourcesPrefix(AIActor actor, ref List<tk2dBaseSprite> __result)
        {
            if (!IsBeholsterChildActor(actor))
            {
                return true;
            }
            __result = BeholsterChildSources(actor);
            return false;
        }

        private static bool BeholsterChildSourcePathPrefix(tk2dBaseSprite source, AIActor actor, ref string __result)
        {
            if (!IsBeholsterChildActor(actor))
            {
                return true;
            }
            __result = BeholsterChildSourcePath(source, actor);
            return false;
        }

        /// <summary>
        /// A ready set lets the original GetBossChildren run after the id is recorded for
        /// BeholsterChildSources. A set that is not ready yields a BossChildren with valid=false,
        /// so the original never runs on an incomplete part list.
        /// </summary>
        private static bool BeholsterChildGetBossChildrenPrefix(int id, AIActor actor, ref BossChildren __result)
        {
            if (!IsBeholsterChildActor(actor))
            {
                return true;
            }
            if (BeholsterChildReady(actor))
            {
                beholsterChildCurrentId = id;
                return true;
            }

            BossChildren invalid = new BossChildren();
            invalid.actor = actor;
            invalid.valid = false;
            __result = invalid;
            return false;
        }

        /// <summary>
        /// Runs after the original drop and releases every set whose stored enemyId equals id.
        /// </summary>
        private static void BeholsterChildDropPostfix(int id)
        {
            ReleaseBeholsterChildSetByEnemyId(id);
        }

        private static void BeholsterChildClearPostfix()
        {
            ClearBeholsterChildSets();
        }

        /// <summary>
        /// True only when a set exists and passed every check in BuildBeholsterChildSet.
        /// </summary>
        private static bool BeholsterChildReady(AIActor actor)
        {
            BeholsterChildSet set = GetBeholsterChildSet(actor);
            return set != null && set.ready;
        }

        /// <summary>
        /// Returns the ready set, or null while it cannot be built, and throttles rebuilds to one
        /// every 0.5 seconds of unscaled time. Example: a build fails at t=10.0, so retryAt is
        /// 10.5; a call at 10.2 returns null without building, and a call at 10.6 rebuilds.
        /// </summary>
        private static BeholsterChildSet GetBeholsterChildSet(AIActor actor)
        {
            if (actor == null)
            {
                return null;
            }

            int key = actor.GetInstanceID();
            BeholsterChildSet found;
            // The actor check guards against a key whose stored actor is another object or has
            // been destroyed (Unity's == treats a destroyed object as null); in that case a fresh
            // set replaces the entry.
            if (beholsterChildSets.TryGetValue(key, out found) && found.actor == actor)
            {
                if (found.ready)
                {
                    return found;
                }
                if (Time.unscaledTime < found.retryAt)
                {
                    return null;
                }
                BuildBeholsterChildSet(actor, found);
                found.retryAt = Time.unscaledTime + 0.5f;
                return found.ready ? found : null;
            }

            found = new BeholsterChildSet();
            found.actor = actor;
            beholsterChildSets[key] = found;
            BuildBeholsterChildSet(actor, found);
            found.retryAt = Time.unscaledTime + 0.5f;
            return found.ready ? found : null;
        }

        /// <summary>
        /// Returns an empty list when no set is ready, otherwise the set's own source list in part
        /// order.
        /// </summary>
        private static List<tk2dBaseSprite> BeholsterChildSources(AIActor actor)
        {
            BeholsterChildSet set = GetBeholsterChildSet(actor);
            if (set == null)
            {
                return beholsterChildNoSources;
            }
            // Stamps the set with the id from the latest GetBossChildren so a later
            // DropBossChildren with that id releases it.
            if (beholsterChildCurrentId >= 0)
            {
                set.enemyId = beholsterChildCurrentId;
            }
            return set.sources;
        }

        /// <summary>
        /// Looks the sprite up in the parallel sources and paths lists. Sprites outside the set
        /// fall back to the generic BossChildPath relative to the actor, and a null source or actor
        /// gives an empty string.
        /// </summary>
        private static string BeholsterChildSourcePath(tk2dBaseSprite source, AIActor actor)
        {
            BeholsterChildSet set = GetBeholsterChildSet(actor);
            if (set != null && source != null)
            {
                int index = set.sources.IndexOf(source);
                if (index >= 0 && index < set.paths.Count)
                {
                    return set.paths[index];
                }
            }
            if (source != null && actor != null)
            {
                return BossChildPath(source.transform, actor.transform);
            }
            return "";
        }

        /// <summary>
        /// Builds fixed paths that do not depend on the object hierarchy: kind 0 is the eye, 1 the
        /// pupil, 2 a tentacle body and 3 a tentacle gun. The index matters only for kinds 2 and 3
        /// and must be 0 to 5; for example, kind 3 with index 4 gives
        /// "$etgm-beholster/tentacle/4/gun/", and anything out of range gives "".
        /// </summary>
        private static string BeholsterChildPath(int kind, int index)
        {
            switch (kind)
            {
                case 0:
                    return "$etgm-beholster/eye/";
                case 1:
                    return "$etgm-beholster/pupil/";
                case 2:
                    if (index < 0 || index >= 6)
                    {
                        return "";
                    }
                    return "$etgm-beholster/tentacle/" + index + "/body/";
                case 3:
                    if (index < 0 || index >= 6)
                    {
                        return "";
                    }
                    return "$etgm-beholster/tentacle/" + index + "/gun/";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Clears the set first, so any early return leaves it empty and not ready;
        /// GetBeholsterChildSet then retries after its delay.
        /// </summary>
        private static void BuildBeholsterChildSet(AIActor actor, BeholsterChildSet set)
        {
            set.ready = false;
            set.sources.Clear();
            set.paths.Clear();

            BeholsterController controller = actor.GetComponent<BeholsterController>();
            if (controller == null || controller.eyeSprite == null || controller.pupilSprite == null)
            {
                BeholsterChildSkip(set, "eye");
                return;
            }

            // Inactive tentacles are included, so the count does not change with their active
            // state.
            BeholsterTentacleController[] found = actor.GetComponentsInChildren<BeholsterTentacleController>(true);
            List<BeholsterTentacleController> tentacles = new List<BeholsterTentacleController>(found);
            // Exactly six tentacles are required; the paths and the part count of 14 depend on it.
            if (tentacles.Count != 6)
            {
                BeholsterChildSkip(set, "tentacles=" + tentacles.Count);
                return;
            }
            // Orders tentacles by their sibling-index path under the actor, so tentacle index i,
            // and with it the paths assigned below, is tied to its place in the hierarchy.
            tentacles.Sort(delegate(BeholsterTentacleController left, BeholsterTentacleController right)
            {
                return string.CompareOrdinal(
                    BeholsterChildSortKey(left.transform, actor.transform),
                    BeholsterChildSortKey(right.transform, actor.transform));
            });

            // On clients the gun parts come from EnsureBeholsterChildGuns rather than from
            // tentacles[i].Gun.
            bool client = Instance != null && Instance.IsClient;
            List<tk2dSprite> localGuns = null;
            if (client)
            {
                localGuns = EnsureBeholsterChildGuns(actor, tentacles);
                if (localGuns == null)
                {
                    BeholsterChildSkip(set, "guns");
                    return;
                }
            }

            // Parts are collected in local lists and copied into the set only after every check
            // passes.
            List<tk2dBaseSprite> sources = new List<tk2dBaseSprite>();
            List<string> paths = new List<string>();
            sources.Add(controller.eyeSprite);
            paths.Add(BeholsterChildPath(0, 0));
            sources.Add(controller.pupilSprite);
            paths.Add(BeholsterChildPath(1, 0));
            // Part order is eye, pupil, body0, gun0, body1, gun1 and so on; tentacle i's body sits
            // at index 2+2i and its gun at 3+2i.
            for (int i = 0; i < tentacles.Count; i++)
            {
                tk2dBaseSprite body = tentacles[i].sprite;
                tk2dBaseSprite gun = client
                    ? localGuns[i]
                    : tentacles[i].Gun != null ? tentacles[i].Gun.sprite : null;
                if (body == null || gun == null)
                {
                    BeholsterChildSkip(set, "part=" + i);
                    return;
                }
                sources.Add(body);
                paths.Add(BeholsterChildPath(2, i));
                sources.Add(gun);
                paths.Add(BeholsterChildPath(3, i));
            }

            // A sprite listed twice would make IndexOf in BeholsterChildSourcePath always return
            // the first path, and two paths whose BossChildrenWire.Key values of path+"#0" collide
            // are also rejected.
            HashSet<tk2dBaseSprite> unique = new HashSet<tk2dBaseSprite>();
            HashSet<uint> keys = new HashSet<uint>();
            for (int i = 0; i < sources.Count; i++)
            {
                if (!unique.Add(sources[i]))
                {
                    BeholsterChildSkip(set, "duplicate");
                    return;
                }
                if (!keys.Add(BossChildrenWire.Key(paths[i] + "#0")))
                {
                    BeholsterChildSkip(set, "key");
                    return;
                }
            }
            // 14 is 2 eye parts plus 6 tentacles times 2 parts.
            if (sources.Count != 14)
            {
                BeholsterChildSkip(set, "count=" + sources.Count);
                return;
            }

            set.sources.AddRange(sources);
            set.paths.AddRange(paths);
            // Only the host hooks tentacle gun projectiles.
            if (!client && Instance != null)
            {
                Instance.AttachBeholsterProjectileSources(actor);
            }
            set.ready = true;
            set.enemyId = beholsterChildCurrentId;
            BeholsterChildLog("beholster children ready id=" +
                (set.enemyId >= 0 ? set.enemyId.ToString() : "?") +
                " owner=" + (client ? "client" : "host") +
                " parts=" + set.sources.Count);
        }

        /// <summary>
        /// Builds a path of zero-padded sibling indices from root down to transform. Example:
        /// root's child 1, then that child's child 12, gives "/001/012". Three-digit padding keeps
        /// ordinal comparison equal to numeric order below 1000 siblings, and reaching root or a
        /// null parent ends the recursion with "".
        /// </summary>
        private static string BeholsterChildSortKey(Transform transform, Transform root)
        {
            if (transform == null || transform == root)
            {
                return "";
            }
            return BeholsterChildSortKey(transform.parent, root) + "/" +
                transform.GetSiblingIndex().ToString("D3");
        }

        /// <summary>
        /// At most 3 logs per set; the counter lives on the set, which persists across retries, so
        /// the 0.5-second rebuilds don't repeat the message.
        /// </summary>
        private static void BeholsterChildSkip(BeholsterChildSet set, string reason)
        {
            if (set.skipLogs >= 3)
            {
                return;
            }
            set.skipLogs++;
            BeholsterChildLog("beholster children skipped actor=" +
                (set.actor != null ? set.actor.name : "?") +
                " reason=" + reason);
        }

        /// <summary>
        /// Reuses the cached list when it has one sprite per tentacle and none is null or
        /// destroyed; otherwise the old list is destroyed and a new one is built.
        /// </summary>
        private static List<tk2dSprite> EnsureBeholsterChildGuns(AIActor actor, List<BeholsterTentacleController> tentacles)
        {
            int actorId = actor.GetInstanceID();
            List<tk2dSprite> existing;
            if (beholsterClientGuns.TryGetValue(actorId, out existing) &&
                existing != null &&
                existing.Count == tentacles.Count)
            {
                bool valid = true;
                for (int i = 0; i < existing.Count; i++)
                {
                    if (existing[i] == null)
                    {
                        valid = false;
                        break;
                    }
                }
                if (valid)
                {
                    return existing;
                }
                DestroyBeholsterChildGuns(existing);
                beholsterClientGuns.Remove(actorId);
            }

            // All or nothing: if any gun fails, the guns already created are destroyed and null is
            // returned, so nothing partial is cached.
            List<tk2dSprite> guns = new List<tk2dSprite>();
            for (int i = 0; i < tentacles.Count; i++)
            {
                tk2dSprite gun = CreateBeholsterChildGun(actor, tentacles[i], i);
                if (gun == null)
                {
                    DestroyBeholsterChildGuns(guns);
                    return null;
                }
                guns.Add(gun);
            }
            beholsterClientGuns[actorId] = guns;
            return guns;
        }

        /// <summary>
        /// Copies the look of the tentacle gun's pickup sprite onto a new object under the
        /// tentacle's "gun" child; returns null when the attach point, the pickup or a usable
        /// sprite is missing.
        /// </summary>
        private static tk2dSprite CreateBeholsterChildGun(AIActor actor, BeholsterTentacleController tentacle, int index)
        {
            Transform parent = tentacle != null ? tentacle.transform.Find("gun") : null;
            if (parent == null)
            {
                BeholsterChildSkipGun("attach=" + index);
                return null;
            }

            PickupObject pickup = null;
            // Exceptions from the database lookup are logged and treated like a missing pickup.
            try
            {
                pickup = PickupObjectDatabase.GetById(tentacle.GunId);
            }
            catch (Exception e)
            {
                BeholsterChildSkipGun("prefab=" + index + " " + e.Message);
                return null;
            }
            if (pickup == null)
            {
                BeholsterChildSkipGun("prefab=" + index + " gunId=" + tentacle.GunId);
                return null;
            }

            Gun sourceGun = pickup as Gun;
            // Prefers the Gun's own sprite and falls back to any tk2dSprite under the pickup,
            // inactive ones included.
            tk2dBaseSprite sourceSprite = sourceGun != null ? sourceGun.sprite : null;
            if (sourceSprite == null)
            {
                sourceSprite = pickup.GetComponentInChildren<tk2dSprite>(true);
            }
            if (sourceSprite == null || sourceSprite.Collection == null || sourceSprite.renderer == null)
            {
                BeholsterChildSkipGun("sprite=" + index + " gunId=" + tentacle.GunId);
                return null;
            }

            GameObject child = new GameObject("EtgmBeholsterGun" + index);
            child.layer = actor.gameObject.layer;
            // Passing false keeps local values, so the pose set below is relative to the "gun"
            // transform.
            child.transform.SetParent(parent, false);

            // The local pose is the sprite's pose relative to the gun root. Example: a sprite 0.5
            // units along the gun's x axis gets localPosition (0.5, 0, 0) under "gun". Without a
            // Gun transform, the sprite's world position and rotation are used directly as local
            // values.
            Vector3 position = sourceSprite.transform.position;
            Quaternion rotation = sourceSprite.transform.rotation;
            if (sourceGun != null && sourceGun.transform != null)
            {
                position = sourceGun.transform.InverseTransformPoint(sourceSprite.transform.position);
                rotation = Quaternion.Inverse(sourceGun.transform.rotation) * sourceSprite.transform.rotation;
            }
            child.transform.localPosition = position;
            child.transform.localRotation = rotation;
            child.transform.localScale = sourceSprite.transform.localScale;

            // Uses the same sprite collection and sprite id, then copies the depth, orientation,
            // color and sorting settings.
            tk2dSprite sprite = tk2dSprite.AddComponent(child, sourceSprite.Collection, sourceSprite.spriteId);
            sprite.IsPerpendicular = sourceSprite.IsPerpendicular;
            sprite.independentOrientation = sourceSprite.independentOrientation;
            sprite.ignoresTiltworldDepth = sourceSprite.ignoresTiltworldDepth;
            sprite.depthUsesTrimmedBounds = sourceSprite.depthUsesTrimmedBounds;
            // The height off the ground is fixed rather than copied from the source sprite.
            sprite.HeightOffGround = 0.05f;
            sprite.color = sourceSprite.color;
            sprite.renderer.sortingLayerID = sourceSprite.renderer.sortingLayerID;
            sprite.renderer.sortingOrder = sourceSprite.renderer.sortingOrder;
            if (sourceSprite.usesOverrideMaterial)
            {
                sprite.usesOverrideMaterial = true;
                sprite.renderer.sharedMaterial = sourceSprite.renderer.sharedMaterial;
            }
            // The outline is added before the renderers are disabled, so the loop below also
            // covers any renderer the outline adds under this object.
            SpriteOutlineManager.AddOutlineToSprite(sprite, Color.black, 0.35f);

            // The copy starts hidden: every renderer on it and its children is disabled.
            Renderer[] renderers = child.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null)
                {
                    renderers[i].enabled = false;
                }
            }
            return sprite;
        }

        private static void BeholsterChildSkipGun(string reason)
        {
            if (beholsterChildGunLogs >= 6)
            {
                return;
            }
            beholsterChildGunLogs++;
            BeholsterChildLog("beholster client guns unavailable " + reason);
        }

        /// <summary>
        /// Null or destroyed entries are skipped, and Object.Destroy removes the game objects at
        /// the end of the frame.
        /// </summary>
        private static void DestroyBeholsterChildGuns(List<tk2dSprite> guns)
        {
            if (guns == null)
            {
                return;
            }
            for (int i = 0; i < guns.Count; i++)
            {
                if (guns[i] != null && guns[i].gameObject != null)
                {
                    UnityEngine.Object.Destroy(guns[i].gameObject);
                }
            }
        }

        /// <summary>
        /// Keys are gathered before releasing because ReleaseBeholsterChildSet removes dictionary
        /// entries, and changing a Dictionary during foreach throws. Every set with a matching
        /// enemyId is released, not only the first.
        /// </summary>
        private static void ReleaseBeholsterChildSetByEnemyId(int enemyId)
        {
            beholsterChildScratch.Clear();
            foreach (KeyValuePair<int, BeholsterChildSet> pair in beholsterChildSets)
            {
                if (pair.Value.enemyId == enemyId)
                {
                    beholsterChildScratch.Add(pair.Key);
                }
            }
            for (int i = 0; i < beholsterChildScratch.Count; i++)
            {
                ReleaseBeholsterChildSet(beholsterChildScratch[i]);
            }
            beholsterChildScratch.Clear();
        }

        /// <summary>
        /// Unhooks projectile sources, removes the set, then takes the cached guns out of the
        /// dictionary before destroying them; a key with no set or guns is harmless.
        /// </summary>
        private static void ReleaseBeholsterChildSet(int actorInstanceId)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null)
            {
                plugin.ReleaseBeholsterProjectileSources(actorInstanceId);
            }
            beholsterChildSets.Remove(actorInstanceId);
            List<tk2dSprite> guns;
            if (beholsterClientGuns.TryGetValue(actorInstanceId, out guns))
            {
                beholsterClientGuns.Remove(actorInstanceId);
                DestroyBeholsterChildGuns(guns);
            }
        }

        /// <summary>
        /// Collects keys from both dictionaries, since a cached client gun list can exist without a
        /// matching set. The Contains check stops any key from being released twice.
        /// </summary>
        private static void ClearBeholsterChildSets()
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null)
            {
                plugin.ClearBeholsterProjectileSources();
            }
            beholsterChildScratch.Clear();
            foreach (KeyValuePair<int, BeholsterChildSet> pair in beholsterChildSets)
            {
                beholsterChildScratch.Add(pair.Key);
            }
            foreach (KeyValuePair<int, List<tk2dSprite>> pair in beholsterClientGuns)
            {
                if (!beholsterChildScratch.Contains(pair.Key))
                {
                    beholsterChildScratch.Add(pair.Key);
                }
            }
            for (int i = 0; i < beholsterChildScratch.Count; i++)
            {
                ReleaseBeholsterChildSet(beholsterChildScratch[i]);
            }
            beholsterChildScratch.Clear();
        }

        /// <summary>
        /// Orders the six tentacles by ascending wire gun id with an insertion sort, so the index
        /// does not depend on the hierarchy. Returns null for a non-Beholster actor, a count other
        /// than six, a null tentacle, a wire id equal to TrapOwnerFamily, or two tentacles with the
        /// same gun id. Example: sorted [12, 30] with 20 arriving: at goes from 2 to 1, giving [12,
        /// 20, 30].
        /// </summary>
        private List<BeholsterTentacleController> BeholsterProjectileTentacles(AIActor actor)
        {
            if (!IsBeholsterChildActor(actor))
            {
                return null;
            }

            BeholsterTentacleController[] found = actor.GetComponentsInChildren<BeholsterTentacleController>(true);
            if (found == null || found.Length != 6)
            {
                return null;
            }

            List<BeholsterTentacleController> sorted =
                new List<BeholsterTentacleController>(found.Length);
            for (int i = 0; i < found.Length; i++)
            {
                // A null tentacle is mapped to TrapOwnerFamily so it is rejected by the same test.
                ushort wire = found[i] != null ? ToWireGunId(found[i].GunId) : (ushort)TrapOwnerFamily;
                if (wire == TrapOwnerFamily)
                {
                    return null;
                }
                int at = sorted.Count;
                while (at > 0 && ToWireGunId(sorted[at - 1].GunId) > wire)
                {
                    at--;
                }
                // The insertion stops after entries with an equal wire id, so a duplicate would
                // sit just before at.
                if (at > 0 && sorted[at - 1].GunId == found[i].GunId)
                {
                    return null;
                }
                sorted.Insert(at, found[i]);
            }
            return sorted;
        }

        /// <summary>
        /// Receiving side: maps a projectile state back to the override projectile of the tentacle
        /// it came from, or returns null when anything fails to line up.
        /// </summary>
        private Projectile ResolveBeholsterProjectilePrefab(NetworkProjectile state, EnemyState owner)
        {
            // Only gun-kind shots with module 0 are handled; these are the ones the override
            // branch of CaptureBeholsterProjectile registers.
            if (state == null || state.kind != NetworkProjectileKind.Gun || state.module != 0)
            {
                return null;
            }

            // A live owner actor is preferred; otherwise an enemy template is resolved from
            // state.owner.
            AIActor actor = owner != null && owner.actor != null
                ? owner.actor
                : ResolveEnemyTemplate(state.owner);
            List<BeholsterTentacleController> tentacles = BeholsterProjectileTentacles(actor);
            // The variant is the tentacle's position in wire-id order; for example, variant 2
            // selects the tentacle with the third-lowest wire gun id.
            if (tentacles == null || state.variant >= tentacles.Count)
            {
                return null;
            }
            BeholsterTentacleController tentacle = tentacles[state.variant];
            ushort gunId = FromWireGunId(state.template);
            // The template must decode to that tentacle's own gun id, or the state is not treated
            // as a Beholster shot.
            if (gunId == TrapOwnerFamily || tentacle.GunId != gunId)
            {
                return null;
            }
            return tentacle.OverrideProjectile;
        }

        /// <summary>
        /// Host-only; it checks every tentacle gun before subscribing to any, so either all six
        /// guns are hooked or none.
        /// </summary>
        private void AttachBeholsterProjectileSources(AIActor actor)
        {
            if (!sessionStarted || !hosting || IsClient)
            {
                return;
            }
            int owner;
            if (!TryFindEnemyActor(actor, out owner))
            {
                return;
            }
            List<BeholsterTentacleController> tentacles = BeholsterProjectileTentacles(actor);
            if (tentacles == null)
            {
                return;
            }
            for (int i = 0; i < tentacles.Count; i++)
            {
                Gun gun = tentacles[i] != null ? tentacles[i].Gun : null;
                // Every gun must currently be held by this actor; a single mismatch stops the
                // method before anything is attached.
                if (gun == null || !ReferenceEquals(gun.CurrentOwner, actor))
                {
                    return;
                }
            }
            for (int i = 0; i < tentacles.Count; i++)
            {
                // The variant byte is the tentacle's index in wire-id order, 0 to 5.
                AttachBeholsterProjectileSource(actor, owner, tentacles[i], (byte)i);
            }
        }

        private void AttachBeholsterProjectileSource(
            AIActor actor,
            int owner,
            BeholsterTentacleController tentacle,
            byte index)
        {
            Gun gun = tentacle.Gun;
            int key = gun.GetInstanceID();
            BeholsterProjectileSource existing;
            // A gun already hooked with the same object keeps its single handler, so each shot is
            // captured only once.
            if (beholsterProjectileSources.TryGetValue(key, out existing) &&
                ReferenceEquals(existing.gun, gun))
            {
                return;
            }
            // Reaching here with a non-null existing means an entry under the same key held a
            // different gun object; its handler is removed before it is replaced.
            if (existing != null && existing.gun != null && existing.observer != null)
            {
                existing.gun.PostProcessProjectile -= existing.observer;
            }

            BeholsterProjectileSource next = new BeholsterProjectileSource();
            next.actor = actor;
            next.gun = gun;
            next.owner = owner;
            // The closure captures the tentacle and its index, so each capture knows which variant
            // to register.
            next.observer = delegate(Projectile shot)
            {
                CaptureBeholsterProjectile(tentacle, index, shot);
            };
            gun.PostProcessProjectile += next.observer;
            beholsterProjectileSources[key] = next;
        }

        private void CaptureBeholsterProjectile(
            BeholsterTentacleController tentacle,
            byte index,
            Projectile shot)
        {
            // Capture runs only on a started, hosting, non-client session.
            if (!sessionStarted || !hosting || IsClient || shot == null)
            {
                return;
            }
            // Beams and shots already tracked as local player shots, host projectiles or remote
            // projectiles are skipped, so no projectile is registered twice.
            if (shot.GetComponent<BeamController>() != null ||
                localPlayerShots.ContainsKey(shot) ||
                hostProjectileIds.ContainsKey(shot) ||
                remoteProjectileIds.ContainsKey(shot))
            {
                return;
            }

            Gun gun = tentacle != null ? tentacle.Gun : null;
            BeholsterProjectileSource source;
            // Checks that this handler's hook is still the current one for the gun.
            if (gun == null ||
                !beholsterProjectileSources.TryGetValue(gun.GetInstanceID(), out source) ||
                !ReferenceEquals(source.gun, gun))
            {
                return;
            }
            // Shots from a companion-owned actor, or from a gun that has changed owner, are
            // ignored.
            if (source.actor == null || source.actor.CompanionOwner != null ||
                !ReferenceEquals(gun.CurrentOwner, source.actor))
            {
                return;
            }

            // A shot matching the override projectile is registered as Gun kind with the gun's
            // wire id, module 0 and the tentacle index as variant, which is exactly what
            // ResolveBeholsterProjectilePrefab checks. Example: tentacle index 3 yields variant 3
            // and module 0.
            if (tentacle.OverrideProjectile != null &&
                ProjectileMatches(tentacle.OverrideProjectile, shot, false))
            {
                ushort template = ToWireGunId(gun.PickupObjectId);
                if (template == TrapOwnerFamily)
                {
                    return;
                }
                RegisterHostProjectile(
                    shot,
                    source.owner,
                    NetworkProjectileKind.Gun,
                    template,
                    0,
                    index);
                NoteBeholsterProjectileCapture(gun, shot);
                return;
            }

            // Otherwise DescribeGunShot is tried for modules 0 and 1, and the first description
            // found is registered as is.
            for (int module = 0; module < 2; module++)
            {
                NetworkProjectile state = DescribeGunShot(gun, shot, module, false);
                if (state != null)
                {
                    RegisterHostProjectile(
                        shot,
                        source.owner,
                        state.kind,
                        state.template,
                        state.module,
                        state.variant);
                    NoteBeholsterProjectileCapture(gun, shot);
                    return;
                }
            }
        }

        private void NoteBeholsterProjectileCapture(Gun gun, Projectile shot)
        {
            // At most 12 capture logs per plugin instance.
            if (beholsterProjectileCaptureLogs >= 12)
            {
                return;
            }
            beholsterProjectileCaptureLogs++;
            uint id;
            // The id is read after registration; if the shot is not found, it prints as 0.
            hostProjectileIds.TryGetValue(shot, out id);
            LogBoth("BEHOLSTER-PROJECTILE captured id=" + id +
                " gun=" + gun.PickupObjectId + " name=" + shot.name +
                " logs=" + beholsterProjectileCaptureLogs);
        }

        /// <summary>
        /// Matches entries by the actor's instance id; an entry whose actor is null or destroyed
        /// does not match. Keys are removed after the loop because changing the dictionary during
        /// foreach throws, and the key list is allocated only when something matches.
        /// </summary>
        private void ReleaseBeholsterProjectileSources(int actorInstanceId)
        {
            List<int> drop = null;
            foreach (KeyValuePair<int, BeholsterProjectileSource> pair in beholsterProjectileSources)
            {
                BeholsterProjectileSource source = pair.Value;
                if (source.actor == null || source.actor.GetInstanceID() != actorInstanceId)
                {
                    continue;
                }
                if (source.gun != null && source.observer != null)
                {
                    source.gun.PostProcessProjectile -= source.observer;
                }
                if (drop == null)
                {
                    drop = new List<int>();
                }
                drop.Add(pair.Key);
            }
            if (drop == null)
            {
                return;
            }
            for (int i = 0; i < drop.Count; i++)
            {
                beholsterProjectileSources.Remove(drop[i]);
            }
        }
    }
}
