/*
 * Packs chest fuse, trap replay, mine cart switch, brazier, baby dragun jail and invisible bridge
 * states into small byte codes, applies torch lit or doused visuals, and, on the host only, tracks
 * the sprites spawned by TankTreaderController hatch pops. The Harmony hooks wrap the hatch pop
 * coroutine and set a thread-static flag while the owner's hatchPopVfx spawns, so the SpawnVFX
 * postfix records the spawned sprite into a per-enemy owner record. Despawn and pool-reuse hooks
 * remove sources by instance, so a recycled GameObject is dropped from old records. The key
 * builders at the end hash sprite frames, materials and particle systems into uint keys, and
 * TreadnaughtResolveSprite matches those keys back against local prefabs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Counts every rejection; TreadnaughtRejected logs only the first 12, so later failures
        /// are still counted but silent.
        /// </summary>
        private int treadnaughtMissing;
        /// <summary>
        /// Owner whose hatch pop is in scope on this thread; every hook re-checks it with
        /// TreadnaughtCurrent before using it.
        /// </summary>
        [ThreadStatic] private static TreadnaughtOwner treadnaughtScope;
        /// <summary>
        /// True only inside a VFXPool.SpawnAtLocalPosition call that TreadnaughtPoolPrefix matched
        /// to the scoped owner's hatch pop.
        /// </summary>
        [ThreadStatic] private static bool treadnaughtPoolScope;

        /// <summary>
        /// The sourceVelocity argument only steers the douse shards, which are thrown opposite to
        /// it.
        /// </summary>
        private static void TorchApply(TorchController torch, bool lit, Vector2 sourceVelocity)
        {
            // Repeating the current state returns at once, so replaying a douse does not respawn
            // its effects.
            if ((bool)torchLitField.GetValue(torch) == lit) return;
            torchLitField.SetValue(torch, lit);
            for (int i = 0; i < torch.renderers.Length; i++)
            {
                torch.renderers[i].enabled = lit;
                if (lit) torch.visibilityManager.RemoveIgnoredRenderer(torch.renderers[i]);
                else torch.visibilityManager.AddIgnoredRenderer(torch.renderers[i]);
            }
            if (torch.Cell != null && torch.Cell.cellVisualData.lightObject != null)
                torch.Cell.cellVisualData.lightObject.SetActive(lit);
            if (lit)
            {
                // Relighting clears douse VFX that may still be showing before the flame animation
                // restarts.
                torch.douseVfx.DestroyAll();
                torch.flameAnimator.GetComponent<Renderer>().enabled = true;
                torch.flameAnimator.Play(torch.flameAnim);
                return;
            }
            // Douse effects spawn at douseOffset when it is set, otherwise at the rigidbody
            // center.
            Vector3 p = torch.douseOffset ? torch.douseOffset.position : (Vector3)torch.specRigidbody.UnitCenter;
            torch.douseVfx.SpawnAtPosition(p, 0f, null, null, null, null, true, null, torch.sprite, false);
            if (torch.createsShardsOnDouse)
                for (int i = 0; i < torch.douseShards.Length; i++)
                    torch.douseShards[i].SpawnShards((Vector2)(torch.douseOffset.position + (sourceVelocity * -1f).normalized.ToVector3ZUp(0f)),
                        sourceVelocity * -1f, -30f, 30f, 0f, 0.5f, 1f, null);
            // With disappearAfterDouse, a torch that cannot be relit loses its flame object. A
            // relightable torch only hides its renderer, so a later lit call can show it again.
            if (torch.disappearAfterDouse)
            {
                if (!torch.canBeRelit)
                {
                    if (!string.IsNullOrEmpty(torch.dousedAnim)) torch.flameAnimator.PlayAndDestroyObject(torch.dousedAnim, null);
                    else Destroy(torch.flameAnimator.gameObject);
                }
                else if (!string.IsNullOrEmpty(torch.dousedAnim)) torch.flameAnimator.PlayAndDisableRenderer(torch.dousedAnim);
                else torch.flameAnimator.GetComponent<Renderer>().enabled = false;
            }
            else if (!string.IsNullOrEmpty(torch.dousedAnim)) torch.flameAnimator.Play(torch.dousedAnim);
        }

        /// <summary>
        /// Keyed by enemy id; TrackTreadnaught caps this at 32 distinct ids.
        /// </summary>
        private readonly Dictionary<int, TreadnaughtOwner> treadnaughtOwners = new Dictionary<int, TreadnaughtOwner>();
        /// <summary>
        /// Compared by reference only, so owners stamped with another object fail
        /// TreadnaughtCurrent and are replaced by TrackTreadnaught.
        /// </summary>
        private object treadnaughtGeneration;

        internal static bool IsChestFuseStatus(byte status)
        {
            return status == 9 || status == 10 || status == 11;
        }

        internal static int ClassifyBasicTrapReplayState(int currentState, bool isTimerTrap)
        {
            // For example, a timer trap in state 3 yields 2, and a non-timer trap in state 3
            // yields 0.
            if (currentState == 0) return 1;
            if (isTimerTrap && currentState == 3) return 2;
            return 0;
        }

        internal static bool ShouldApplyChestFuseTransition(bool chestBroken, bool chestOpen, byte currentFuseStatus, byte incomingStatus)
        {
            if (!IsChestFuseStatus(incomingStatus)) return false;

            // Status 11 overrides open chests and any earlier fuse status; only a broken chest
            // blocks it.
            if (incomingStatus == 11)
                return !chestBroken;

            // Other statuses are dropped once the chest is broken or open or the fuse has reached
            // 11, so the fuse cannot move backward.
            if (chestBroken || chestOpen || currentFuseStatus == 11)
                return false;
            // A repeated 9 is ignored; current 10 with incoming 9 still returns true.
            if (incomingStatus == 9 &&
                currentFuseStatus == 9)
                return false;
            return true;
        }

        internal static byte EncodeMineCartSwitchDirection(bool useAlternate)
        {
            // Zero stays unused, so an unset byte fails to decode.
            return (byte)(useAlternate
                ? 2
                : 1);
        }

        internal static bool TryDecodeMineCartSwitchDirection(byte direction, out bool useAlternate)
        {
            if (direction == 1)
            {
                useAlternate = false;
                return true;
            }
            if (direction == 2)
            {
                useAlternate = true;
                return true;
            }
            useAlternate = false;
            return false;
        }

        internal static byte EncodeBrazierFlipVector(float dx, float dy)
        {
            // The dominant axis wins and a tie goes to x; dx -3, dy 3 encodes as 14, which decodes
            // to (-1, 0).
            if (Math.Abs(dx) >= Math.Abs(dy))
                return dx >= 0f ? (byte)12 : (byte)14;
            return dy >= 0f ? (byte)11 : (byte)13;
        }

        internal static bool TryDecodeBrazierAction(byte action, out bool isBreak, out float dirX, out float dirY)
        {
            if (action == 11)
            {
                isBreak = false;
                dirX = 0f;
                dirY = 1f;
                return true;
            }
            if (action == 12)
            {
                isBreak = false;
                dirX = 1f;
                dirY = 0f;
                return true;
            }
            if (action == 13)
            {
                isBreak = false;
                dirX = 0f;
                dirY = -1f;
                return true;
            }
            if (action == 14)
            {
                isBreak = false;
                dirX = -1f;
                dirY = 0f;
                return true;
            }
            // The encoder emits only 11 to 14; 15 carries a break with a zero direction.
            if (action == 15)
            {
                isBreak = true;
                dirX = 0f;
                dirY = 0f;
                return true;
            }
            isBreak = false;
            dirX = 0f;
            dirY = 0f;
            return false;
        }

        internal static byte EncodeBabyDragunJailAction(int itemsEaten, bool released)
        {
            // Release takes precedence over the count, and the decoder reports a released jail as
            // 4 items eaten.
            if (released) return 25;
            // Counts are clamped to 0 to 4, giving codes 20 to 24; itemsEaten 7 encodes as 24 and
            // -2 as 20.
            int clamped = itemsEaten < 0 ? 0 : (itemsEaten > 4 ? 4 : itemsEaten);
            return (byte)(20 + clamped);
        }

        internal static bool TryDecodeBabyDragunJailAction(byte action, out int itemsEaten, out bool released)
        {
            if (action == 25)
            {
                itemsEaten = 4;
                released = true;
                return true;
            }
            if (action >= 20 && action <= 20 + 4)
            {
                itemsEaten = action - 20;
                released = false;
                return true;
            }
            itemsEaten = 0;
            released = false;
            return false;
        }

        // Stable FNV-1a hash; a zero result is remapped to one.
        internal static int ComputeInvisibleBridgeSeed(int floorSeed, int baseX, int baseY, int generation)
        {
            // Unchecked lets the multiplications wrap modulo 2^32. Each input is folded in as one
            // whole 32-bit word rather than byte by byte, so the result differs from byte-wise
            // FNV-1a.
            unchecked
            {
                uint hash = 2166136261u;
                hash = (hash ^ (uint)floorSeed) * 16777619u;
                hash = (hash ^ (uint)baseX) * 16777619u;
                hash = (hash ^ (uint)baseY) * 16777619u;
                hash = (hash ^ (uint)generation) * 16777619u;
            // Masking the sign bit keeps the seed non-negative.
            int value = (int)(hash & int.MaxValue);
            return value == 0 ? 1 : value;
            }
        }

        internal static byte EncodeInvisibleBridgeGeneration(int generation)
        {
            // The double modulo maps negative generations into 0 to 29: -1 becomes 29 and encodes
            // as 59, and 31 wraps to 1 and encodes as 31.
            int clamped = ((generation % 30) + 30) %
                30;
            return (byte)(30 + clamped);
        }

        internal static bool TryDecodeInvisibleBridgeGeneration(byte action, out int generation)
        {
            // Accepts exactly the 30 to 59 range the encoder emits; the result is the generation
            // modulo 30, not the original value.
            if (action >= 30 &&
                action < 30 + 30)
            {
                generation = action - 30;
                return true;
            }
            generation = 0;
            return false;
        }

        private void InstallTreadnaughtPresentationHooks(Harmony harmony)
        {
            Type patches = typeof(EtgMultiplayerPlugin);
            // The postfix replaces the hatch pop coroutine with a wrapping iterator once the enemy
            // is tracked.
            harmony.Patch(AccessTools.Method(typeof(TankTreaderController), "PopHatchCR"), postfix: new HarmonyMethod(patches, "TreadnaughtPopIteratorPostfix"));
            // A prefix and a finalizer bracket this overload, so the scope flag lasts for the call
            // and is restored even if the call throws.
            harmony.Patch(AccessTools.Method(typeof(VFXPool), "SpawnAtLocalPosition",
                    new[] { typeof(Vector3), typeof(float), typeof(Transform), typeof(Vector2?), typeof(Vector2?), typeof(bool), typeof(VFXComplex.SpawnMethod), typeof(bool) }),
                new HarmonyMethod(patches, "TreadnaughtPoolPrefix"), null, null, new HarmonyMethod(patches, "TreadnaughtPoolFinalizer"), null);
            // Sees every spawned VFX instance, but records a sprite only while the pool scope flag
            // is set.
            harmony.Patch(AccessTools.Method(typeof(SpawnManager), "SpawnVFX",
                    new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(bool) }),
                null, new HarmonyMethod(patches, "TreadnaughtPopSpawnPostfix"));

            // Both Despawn overloads and the pool's DespawnInstance and SpawnInstance all feed the
            // same removal, so a pooled instance that is retired or handed out again leaves every
            // owner.
            Type[][] kinds = new[] { new[] { typeof(GameObject) }, new[] { typeof(GameObject), typeof(PathologicalGames.PrefabPool) } };
            foreach (Type[] signature in kinds)
                harmony.Patch(AccessTools.Method(typeof(SpawnManager), "Despawn", signature), new HarmonyMethod(patches, "TreadnaughtEffectRetired"));
            harmony.Patch(AccessTools.Method(typeof(PathologicalGames.PrefabPool), "DespawnInstance", new[] { typeof(Transform), typeof(bool) }),
                new HarmonyMethod(patches, "TreadnaughtPooledRetired"));
            harmony.Patch(AccessTools.Method(typeof(PathologicalGames.PrefabPool), "SpawnInstance", new[] { typeof(Vector3), typeof(Quaternion) }),
                null, new HarmonyMethod(patches, "TreadnaughtPooledBorrowed"));
        }

        private void TreadnaughtRejected(string reason)
        {
            // Pre-increment means the first rejection logs as missing=1 and the twelfth is the
            // last one logged.
            if (++treadnaughtMissing <= 12) LogBoth("TREADNAUGHT-VISUAL missing=" + treadnaughtMissing + " reason=" + reason);
        }

        private bool TreadnaughtCurrent(TreadnaughtOwner owner)
        {
            EnemyState state;
            // Valid only while this process hosts a started session, the generation object and
            // floor match, the enemy is not tombstoned, and enemyStates still maps the id to the
            // same actor on the same floor. Unity's overloaded equality makes a destroyed
            // controller compare equal to null.
            return owner != null && !IsClient && hosting && sessionStarted && CanCreateEnemyDummies() &&
                ReferenceEquals(owner.generation, treadnaughtGeneration) && owner.floor == hostFloorCounter &&
                !IsEnemyTombstoned(owner.id) && enemyStates.TryGetValue(owner.id, out state) && state.actor == owner.actor &&
                state.floor == owner.floor && owner.controller != null;
        }

        private TreadnaughtOwner TrackTreadnaught(int id, EnemyState state)
        {
            // Ids outside 0 to TrapOwnerFamily, actors on other floors, tombstoned enemies and
            // companion-owned actors are not tracked.
            if (id < 0 || id > TrapOwnerFamily || state.actor == null || state.floor != hostFloorCounter ||
                IsEnemyTombstoned(id) || state.actor.CompanionOwner != null) return null;
            TankTreaderController controller = state.actor.GetComponent<TankTreaderController>();
            if (controller == null) return null;
            TreadnaughtOwner owner;
            // The existing record is reused only when actor, controller and generation all still
            // match; otherwise a new record replaces it.
            if (treadnaughtOwners.TryGetValue(id, out owner) && owner.actor == state.actor && owner.controller == controller &&
                ReferenceEquals(owner.generation, treadnaughtGeneration)) return owner;
            // Capacity counts distinct ids, so replacing the record for a known id still works
            // when 32 ids are held.
            if (!treadnaughtOwners.ContainsKey(id) && treadnaughtOwners.Count >= 32)
            {
                TreadnaughtRejected("owner-capacity");
                return null;
            }
            treadnaughtOwners[id] = owner = new TreadnaughtOwner { id = id, actor = state.actor, controller = controller,
                floor = state.floor, generation = treadnaughtGeneration };
            return owner;
        }

        private static void TreadnaughtPopIteratorPostfix(TankTreaderController __instance, ref IEnumerator __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // Clients and inactive sessions get the original coroutine unchanged.
            if (plugin == null || plugin.IsClient || !plugin.hosting || !plugin.sessionStarted ||
                !plugin.CanCreateEnemyDummies() || __instance == null || __result == null) return;
            try
            {
                int id;
                EnemyState state;
                if (!plugin.TryFindEnemyActor(__instance.GetComponent<AIActor>(), out id) || !plugin.enemyStates.TryGetValue(id, out state)) return;
                TreadnaughtOwner owner = plugin.TrackTreadnaught(id, state);
                if (!plugin.TreadnaughtCurrent(owner)) return;
                // The wrapper is given the original enumerator, which it wraps.
                __result = new TreadnaughtIterator(plugin, owner, __result);
            }
            catch (Exception error) { plugin.TreadnaughtRejected("iterator-" + error.Message); }
        }

        /// <summary>
        /// Returns null unless the pool holds exactly one complex with exactly one effect, so
        /// ambiguous pools are not captured.
        /// </summary>
        private static GameObject TreadnaughtPopPrefab(TankTreaderController controller)
        {
            VFXPool pool = controller == null ? null : controller.hatchPopVfx;
            if (pool == null || pool.effects == null || pool.effects.Length != 1 || pool.effects[0] == null ||
                pool.effects[0].effects == null || pool.effects[0].effects.Length != 1 || pool.effects[0].effects[0] == null) return null;
            return pool.effects[0].effects[0].effect;
        }

        private static void TreadnaughtPoolPrefix(VFXPool __instance, Transform parent, out bool __state)
        {
            // The outer flag is saved in __state and cleared, so a nested spawn starts out of
            // scope and the finalizer can restore the outer value.
            __state = treadnaughtPoolScope;
            treadnaughtPoolScope = false;
            EtgMultiplayerPlugin plugin = Instance;
            try
            {
                if (plugin == null || !plugin.TreadnaughtCurrent(treadnaughtScope)) return;
                // Scope is set only when this pool is the owner's hatchPopVfx, the parent is the
                // owner's hatch transform and the pop prefab resolves.
                treadnaughtPoolScope = ReferenceEquals(__instance, treadnaughtScope.controller.hatchPopVfx) &&
                    treadnaughtScope.controller.hatch != null && parent == treadnaughtScope.controller.hatch.transform &&
                    TreadnaughtPopPrefab(treadnaughtScope.controller) != null;
            }
            catch (Exception error) { if (plugin != null) plugin.TreadnaughtRejected("pool-" + error.Message); }
        }

        private static Exception TreadnaughtPoolFinalizer(Exception __exception, bool __state)
        {
            // Runs even when the call throws; returning __exception unchanged lets the error
            // propagate as before.
            treadnaughtPoolScope = __state;
            return __exception;
        }

        private static void TreadnaughtPopSpawnPostfix(GameObject prefab, GameObject __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient) return;
            try
            {
                // Any record of this instance is dropped first, because a pooled spawn can return
                // an object already captured for an earlier pop.
                TreadnaughtEffectRetired(__result);
                if (!treadnaughtPoolScope || !plugin.TreadnaughtCurrent(treadnaughtScope)) return;
                if (!ReferenceEquals(prefab, TreadnaughtPopPrefab(treadnaughtScope.controller)))
                {
                    plugin.TreadnaughtRejected("undeclared-pop-prefab");
                    return;
                }
                // Kind 2 marks a pop effect, which the resolver maps through TreadnaughtPopPrefab;
                // kind 1 maps through hatchPopObject.
                plugin.CaptureTreadnaughtSprite(treadnaughtScope, prefab, __result, 2);
            }
            catch (Exception error) { plugin.TreadnaughtRejected("pop-" + error.Message); }
        }

        private static void TreadnaughtEffectRetired(GameObject instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || instance == null) return;
            foreach (TreadnaughtOwner owner in plugin.treadnaughtOwners.Values)
                owner.sources.RemoveAll(source => source.instance == instance);
        }

        private static void TreadnaughtPooledRetired(Transform xform)
        {
            TreadnaughtEffectRetired(xform == null ? null : xform.gameObject);
        }

        /// <summary>
        /// An instance the pool hands out again is detached from old records before it can be
        /// captured anew.
        /// </summary>
        private static void TreadnaughtPooledBorrowed(Transform __result)
        {
            TreadnaughtEffectRetired(__result == null ? null : __result.gameObject);
        }

        /// <summary>
        /// Captures a hatch pop flyer as kind 1 against hatchPopObject; a missing prefab or
        /// instance only logs a rejection.
        /// </summary>
        private void CaptureTreadnaughtFlyer(TreadnaughtOwner owner, tk2dSprite found)
        {
            GameObject prefab = owner.controller.hatchPopObject;
            if (prefab == null) { TreadnaughtRejected("flyer-prefab-missing"); return; }
            if (found == null) { TreadnaughtRejected("flyer-instance-missing"); return; }
            CaptureTreadnaughtSprite(owner, prefab, found.gameObject, 1);
        }

        private void CaptureTreadnaughtSprite(TreadnaughtOwner owner, GameObject prefab, GameObject instance,
            byte kind)
        {
            // Passing the prefab asset itself as the instance is rejected, so the shared asset is
            // never recorded.
            if (instance == null || prefab == null || ReferenceEquals(instance, prefab)) { TreadnaughtRejected("sprite-instance-missing"); return; }
            tk2dSprite[] sprites = instance.GetComponentsInChildren<tk2dSprite>(true);
            // The tree, inactive children included, must hold exactly one non-outline tk2dSprite,
            // the same uniqueness rule TreadnaughtResolveSprite applies to the prefab.
            if (sprites.Length != 1 || sprites[0] == null || sprites[0].IsOutlineSprite) { TreadnaughtRejected("sprite-tree-not-unique"); return; }
            // Capturing a sprite that is already held does nothing.
            foreach (TreadnaughtSource source in owner.sources) if (source.sprite == sprites[0]) return;
            // Destroyed or inactive sprites are removed before the limit of 8 is checked, which
            // frees slots.
            owner.sources.RemoveAll(source => source.sprite == null || !source.sprite.gameObject.activeInHierarchy);
            if (owner.sources.Count >= 8) { TreadnaughtRejected("sprite-capacity"); return; }
            uint id;
            // The nextId counter wraps on overflow; the check below refuses a wrapped id that a
            // live source still holds.
            unchecked { id = owner.nextId++; }
            foreach (TreadnaughtSource source in owner.sources) if (source.id == id) { TreadnaughtRejected("sprite-id-wrap-conflict"); return; }
            owner.sources.Add(new TreadnaughtSource { id = id, kind = kind, sprite = sprites[0], instance = instance });
        }

        private static string TreadnaughtMaterialName(Material material)
        {
            if (material == null || material.shader == null) return null;
            string name = material.name;
            // Removes the 11-character " (Instance)" suffix Unity adds to instantiated materials,
            // so "Foo (Instance)" and its shared "Foo" give the same name.
            if (name != null && name.EndsWith(" (Instance)", StringComparison.Ordinal)) name = name.Substring(0, name.Length - 11);
            return name + "|" + material.shader.name + "|" + (material.mainTexture == null ? "-" : material.mainTexture.name);
        }

        private static uint TreadnaughtMaterialKey(Material material)
        {
            return TreadnaughtPresentationWire.Key(TreadnaughtMaterialName(material));
        }

        private static uint TreadnaughtCollectionKey(tk2dSpriteCollectionData collection, int frame)
        {
            // Zero means no key; the resolver rejects parts whose Collection is 0, so an invalid
            // frame never matches.
            if (collection == null || collection.spriteDefinitions == null || frame < 0 ||
                frame >= collection.spriteDefinitions.Length) return 0u;
            tk2dSpriteDefinition d = collection.spriteDefinitions[frame];
            if (d == null || d.colliderType != tk2dSpriteDefinition.ColliderType.None) return 0u;
            StringBuilder builder = new StringBuilder(collection.name).Append('|')
                .Append(collection.spriteDefinitions.Length).Append('|').Append(frame)
                .Append('|').Append(d.name).Append('|').Append(TreadnaughtMaterialName(d.material));
            // Definitions with no uvs or more than 64 uvs are refused, which bounds the key text.
            if (d.uvs == null || d.uvs.Length > 64) return 0u;
            // Writing floats with "R" and the invariant culture gives the same text, and so the
            // same key, under any locale.
            foreach (Vector3 v in new[] { d.position0, d.position1, d.position2, d.position3 })
                builder.Append('|').Append(v.x.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(v.y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                    .Append(v.z.ToString("R", CultureInfo.InvariantCulture));
            foreach (Vector2 v in d.uvs) builder.Append('|').Append(v.x.ToString("R", CultureInfo.InvariantCulture)).Append(',').Append(v.y.ToString("R", CultureInfo.InvariantCulture));
            return TreadnaughtPresentationWire.Key(builder.ToString());
        }

        private static bool TreadnaughtResolveSprite(TankTreaderController controller, TreadnaughtPresentationWire.Sprite part, out tk2dSprite source,
            out tk2dSpriteCollectionData collection, out Material material)
        {
            source = null; collection = null; material = null;
            // Zero keys, layers above 31 and kinds other than 1 or 2 are rejected up front.
            if (part == null || part.Collection == 0u || part.Material == 0u || part.Layer > 31 ||
                (part.Kind != 1 &&
                 part.Kind != 2)) return false;
            GameObject root = controller == null ? null : part.Kind == 1 ?
                controller.hatchPopObject : TreadnaughtPopPrefab(controller);
            if (root == null) return false;
            tk2dSprite[] sprites = root.GetComponentsInChildren<tk2dSprite>(true);
            // The layer must match, except that a kind 2 part claiming layer 22 is accepted
            // whatever the prefab's layer.
            if (sprites.Length != 1 || sprites[0] == null || sprites[0].renderer == null ||
                (sprites[0].gameObject.layer != part.Layer &&
                 (part.Kind != 2 || part.Layer != 22))) return false;
            source = sprites[0];
            // Candidates are the sprite's own collection plus every collection its default clip
            // references. A null collection keys to zero and so never matches.
            HashSet<tk2dSpriteCollectionData> candidates = new HashSet<tk2dSpriteCollectionData>();
            candidates.Add(source.Collection);
            tk2dSpriteAnimator animator = source.GetComponent<tk2dSpriteAnimator>();
            tk2dSpriteAnimationClip clip = animator == null ? null : animator.DefaultClip;
            if (animator != null && (clip == null || clip.frames == null)) return false;
            int frames = 0;
            if (clip != null) foreach (tk2dSpriteAnimationFrame frame in clip.frames) {
                // Clips over 512 frames, or more than 8 distinct collections, are refused to bound
                // the hashing.
                if (++frames > 512) return false;
                if (frame != null) candidates.Add(frame.spriteCollection);
            }
            if (candidates.Count > 8) return false;
            foreach (tk2dSpriteCollectionData candidate in candidates)
                // The selected frame's geometry must hash to the sender's key,
                // then its material identity must match too.
                if (TreadnaughtCollectionKey(candidate, part.Frame) == part.Collection)
                {
                    // With an override material the renderer's shared material is compared;
                    // otherwise the matched frame's material is compared.
                    Material candidateMaterial = source.usesOverrideMaterial ?
                        source.renderer.sharedMaterial : candidate.spriteDefinitions[part.Frame].material;
                    if (TreadnaughtMaterialKey(candidateMaterial) != part.Material) continue;
                    // A second match makes the result ambiguous, so the whole resolve fails rather
                    // than choosing one.
                    if (collection != null) return false;
                    collection = candidate; material = candidateMaterial;
                }
            if (collection != null) return material != null;
            return false;
        }

        private static string TreadnaughtPath(Transform root, Transform node)
        {
            // For node B under root/A, the parts collect as [B, A] and reverse to "A/B".
            if (root == node) return ".";
            List<string> parts = new List<string>();
            for (; node != null && node != root; node = node.parent)
            {
                string name = node.gameObject.name;
                // Empty names, names containing '/', or a depth above 32 would make the path
                // ambiguous or unbounded.
                if (string.IsNullOrEmpty(name) || name.IndexOf('/') >= 0 || parts.Count >= 32) return null;
                parts.Add(name);
            }
            // Reaching null without meeting root means node is not under root.
            if (node != root) return null;
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        // Structural particle identity intentionally excludes seed/start speed.
        private static uint TreadnaughtParticleResource(ParticleSystem system)
        {
            Renderer renderer = system.GetComponent<Renderer>();
            // Needs exactly one renderer and a material with a shader; otherwise 0, meaning no
            // key.
            if (renderer == null || system.GetComponents<Renderer>().Length != 1 ||
                TreadnaughtMaterialName(renderer.sharedMaterial) == null) return 0u;
            ParticleSystem.MainModule m = system.main;
            // Hashes the object name, max particles, simulation space, scaling mode, round-trip
            // duration, loop flag, renderer layer and material name.
            return TreadnaughtPresentationWire.Key(system.gameObject.name + "|" + m.maxParticles + "|" +
                m.simulationSpace + "|" + m.scalingMode + "|" + m.duration.ToString("R",
                    CultureInfo.InvariantCulture) + "|" + m.loop + "|" + renderer.gameObject.layer + "|" +
                TreadnaughtMaterialName(renderer.sharedMaterial));
        }
    }
}
