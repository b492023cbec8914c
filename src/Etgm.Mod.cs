/*
 * Drives the remote players' gun presentation: per-slot charge-effect state (levels holding cloned
 * VFX pools plus an anchor object under the player body), the per-slot gun sprite objects, and the
 * lookup of the sprite collections they draw from. Collections are found by gun id, by a 16-bit
 * collection hash, or through a gun's transform-synergy target, and each lookup has its own cache
 * capped at 128 entries. Teardown runs DisposeAllRemoteGunVisuals, then per-slot disposal, then
 * charge retirement, then InvalidateGunVisualResources. PruneRemoteGunVisuals drops slots whose
 * peer no longer owns the body a visual was built for. Slot-keyed dictionaries, reused scratch
 * lists and running counters are shared state, and DescribeRemoteGuns reports the counters.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Walks the list backwards so RemoveAt never skips the element after a removed one, and
        /// removes every entry at this level, not just the first. Each entry leaves the list before
        /// its clone's DestroyAll runs, so a swallowed exception cannot leave the entry behind. A
        /// null state does nothing.
        /// </summary>
        private void DestroyRemoteChargeLevel(RemoteChargeState state, int level)
        {
            if (state == null) return;
            for (int i = state.levels.Count - 1; i >= 0; i--)
            {
                RemoteChargeLevel entry = state.levels[i];
                if (entry == null || entry.level != level) continue;
                state.levels.RemoveAt(i);
                if (entry.clone != null) { try { entry.clone.DestroyAll(); } catch (Exception) { } }
            }
        }

        private void RetireRemoteCharge(int slot, string reason)
        {
            RemoteChargeState state;
            // A missing slot or a null state makes this a no-op.
            if (!remoteChargeStates.TryGetValue(slot, out state) || state == null) return;
            // The state leaves the map before cleanup starts, so a repeated call for the same slot
            // returns early and remoteChargeRetires counts each retirement once.
            remoteChargeStates.Remove(slot);
            remoteChargeRetires++;
            // The reason is kept only for the "last[...]" field of DescribeRemoteGuns.
            remoteChargeLastRetire = reason;
            for (int i = 0; i < state.levels.Count; i++)
            {
                RemoteChargeLevel entry = state.levels[i];
                if (entry != null && entry.clone != null) { try { entry.clone.DestroyAll(); } catch (Exception) { } }
            }
            state.levels.Clear();
            // The anchor is destroyed only after every clone, and the field is nulled so a later
            // check on this state sees no anchor.
            if (state.anchor != null) { try { UnityEngine.Object.Destroy(state.anchor); } catch (Exception) { } state.anchor = null; }
        }

        /// <summary>
        /// Keys are copied into scratchChargeSlots first because RetireRemoteCharge removes from
        /// remoteChargeStates, and changing a Dictionary while a foreach walks it makes the
        /// enumerator throw.
        /// </summary>
        private void RetireAllRemoteCharges(string reason)
        {
            scratchChargeSlots.Clear();
            foreach (KeyValuePair<int, RemoteChargeState> pair in remoteChargeStates) scratchChargeSlots.Add(pair.Key);
            for (int i = 0; i < scratchChargeSlots.Count; i++) RetireRemoteCharge(scratchChargeSlots[i], reason);
        }

        /// <summary>
        /// Returns the first module that is Charged and has at least one charge projectile, or
        /// null. For a volley of [semi-auto, charged with no charge projectiles, charged with two],
        /// the third module is returned.
        /// </summary>
        private static ProjectileModule ResolveChargedModule(Gun gun)
        {
            if (gun == null) return null;
            ProjectileVolleyData volley = gun.Volley;
            List<ProjectileModule> mods = volley != null ? volley.projectiles : null;
            int count = mods != null ? mods.Count : 1;
            for (int i = 0; i < count; i++)
            {
                ProjectileModule mod = mods != null ? mods[i] : gun.DefaultModule;
                if (mod == null || mod.shootStyle != ProjectileModule.ShootStyle.Charged) continue;
                if (mod.chargeProjectiles != null && mod.chargeProjectiles.Count > 0) return mod;
            }
            return null;
        }

        /// <summary>
        /// One clone per (slot, gun, level), so two players charging the same gun never share a
        /// pool.
        /// </summary>
        private VFXPool GetRemoteChargeClone(int slot, ushort gunId, int level, VFXPool template)
        {
            ChargePoolKey key = new ChargePoolKey(slot, gunId, level);
            VFXPool existing;
            if (remoteChargePools.TryGetValue(key, out existing) && existing != null) return existing;
            existing = CloneChargePool(template);
            if (existing == null) return null;
            // After 128 cached pools, new clones are still returned but are not stored, so
            // InvalidateGunVisualResources does not reach them.
            if (remoteChargePools.Count < 128) remoteChargePools[key] = existing;
            return existing;
        }

        /// <summary>
        /// Each clone gets fresh VFXComplex wrappers around the template's own inner effects
        /// arrays, which are reused by reference, not copied. Null complexes are skipped. The
        /// result is null when the template is null or empty, or when every complex is null.
        /// </summary>
        private static VFXPool CloneChargePool(VFXPool template)
        {
            if (template == null || template.effects == null || template.effects.Length == 0) return null;
            List<VFXComplex> complexes = new List<VFXComplex>(template.effects.Length);
            for (int i = 0; i < template.effects.Length; i++)
            {
                VFXComplex source = template.effects[i];
                if (source == null) continue;
                complexes.Add(new VFXComplex
                {
                    effects = source.effects
                });
            }
            if (complexes.Count == 0) return null;
            return new VFXPool
            {
                type = template.type,
                effects = complexes.ToArray()
            };
        }

        /// <summary>
        /// An existing anchor is reused and only re-mirrored when the mirror flag has changed, so
        /// the angle and descriptor are read only when the anchor is first built. A new anchor is a
        /// child of the body with identity rotation and unit scale, placed at the muzzle-minus-hand
        /// vector rotated by angle.
        /// </summary>
        private Transform EnsureRemoteChargeAnchor(RemoteChargeState state, GameObject go, RemoteWeaponDescriptor descriptor, float angle, bool mirrored)
        {
            if (state == null || go == null) return null;
            if (state.anchor != null)
            {
                if (state.lastMirrored != mirrored) FlipRemoteChargeAnchor(state, mirrored);
                return state.anchor.transform;
            }
            GameObject anchor = new GameObject("EtgmRemoteChargeAnchor_" + state.slot);
            anchor.transform.parent = go.transform;
            anchor.transform.localRotation = Quaternion.identity;
            anchor.transform.localScale = Vector3.one;
            Vector2 offset = Vector2.zero;
            if (descriptor != null)
            {
                Vector2 full = descriptor.muzzleAnchor - descriptor.handAnchor;
                // A vector shorter than about 0.001 counts as absent and leaves the anchor at the
                // body's origin.
                if (full.sqrMagnitude > 0.000001f)
                {
                    // Converts the angle from degrees to radians.
                    const float deg2rad = 0.01745329252f;
                    float rad = angle * deg2rad;
                    float cos = Mathf.Cos(rad);
                    float sin = Mathf.Sin(rad);
                    // This matrix turns the vector clockwise by angle. With full = (1, 0) and
                    // angle 90, cos = 0 and sin = 1, which gives offset (0, -1).
                    offset = new Vector2(cos * full.x + sin * full.y, -sin * full.x + cos * full.y);
                }
            }
            anchor.transform.localPosition = new Vector3(offset.x, offset.y, 0f);
            state.anchor = anchor;
            state.lastMirrored = mirrored;
            state.anchorOffset = offset;
            // Mirrored into a shared field only so the "aoff" diagnostic can show the most recent
            // value.
            remoteChargeLastAnchorOffset = offset;
            return anchor.transform;
        }

        /// <summary>
        /// Mirrors the anchor across the body's x axis by negating its local y, so (0.5, 0.2)
        /// becomes (0.5, -0.2), and a second flip restores it. The mirror flag is updated even when
        /// no anchor exists.
        /// </summary>
        private void FlipRemoteChargeAnchor(RemoteChargeState state, bool mirrored)
        {
            state.lastMirrored = mirrored;
            if (state.anchor == null) return;
            Vector3 position = state.anchor.transform.localPosition;
            position.y = -position.y;
            state.anchor.transform.localPosition = position;
            state.anchorOffset = new Vector2(position.x, position.y);
            remoteChargeLastAnchorOffset = state.anchorOffset;
        }

        /// <summary>
        /// False for a null resource or collection, and for a negative or out-of-range id.
        /// Otherwise the definition is drawable when it does not use Physics2D, or when it has no
        /// collider.
        /// </summary>
        private static bool GunSpriteDrawable(GunVisualResource resource, int spriteId)
        {
            if (resource == null || resource.collection == null || resource.collection.spriteDefinitions == null || spriteId < 0 || spriteId >= resource.collection.spriteDefinitions.Length) return false;
            tk2dSpriteDefinition definition = resource.collection.spriteDefinitions[spriteId];
            return definition != null && (definition.physicsEngine != tk2dSpriteDefinition.PhysicsEngine.Physics2D || definition.colliderType == tk2dSpriteDefinition.ColliderType.None);
        }

        /// <summary>
        /// visual is a struct passed by ref, so the write back to remoteGunVisuals is what saves
        /// the new spriteId. It returns false with no write-back when there is no sprite or the id
        /// is not drawable.
        /// </summary>
        private bool ApplyRemoteGunSprite(int slot, ref RemoteGunVisual visual, GunVisualResource resource, ushort spriteId)
        {
            try
            {
                if (visual.sprite == null || !GunSpriteDrawable(resource, spriteId)) return false;
                // The renderer is turned off before the sprite swap and stays off here.
                visual.sprite.renderer.enabled = false;
                visual.sprite.SetSprite(resource.collection, spriteId);
                visual.spriteId = spriteId;
                remoteGunSpriteUpdates++;
                remoteGunVisuals[slot] = visual;
                return true;
            }
            catch (Exception e)
            {
                if (visual.sprite != null && visual.sprite.renderer != null) visual.sprite.renderer.enabled = false;
                // Every failure is counted, but only the first eight are logged.
                if (++remoteGunSpriteFallbacks <= 8) LogBoth("remote gun sprite failed: " + e.Message);
                remoteGunVisuals[slot] = visual;
                return false;
            }
        }

        /// <summary>
        /// Builds an unparented GameObject with a hidden tk2dSprite for the peer's current gun. The
        /// visual is stored in remoteGunVisuals whether or not this succeeds, and on failure go is
        /// null while gunId and spriteId stay unset.
        /// </summary>
        private RemoteGunVisual CreateRemoteGunVisual(int slot, Peer peer, GunVisualResource resource, GameObject body, RemoteWeaponDescriptor origin)
        {
            RemoteGunVisual visual = new RemoteGunVisual { body = body, origin = origin };
            try
            {
                GameObject go = new GameObject("EtgmRemoteGun_" + slot);
                visual.go = go;
                go.transform.parent = null;
                tk2dSprite sprite = go.AddComponent<tk2dSprite>();
                visual.sprite = sprite;
                sprite.renderer.enabled = false;
                // Throwing here reuses the catch block's cleanup, which destroys the half-built
                // GameObject.
                if (!GunSpriteDrawable(resource, (int)peer.remoteGunSprite)) throw new InvalidOperationException("remote gun sprite unavailable");
                sprite.SetSprite(resource.collection, (int)peer.remoteGunSprite);
                visual.gunId = peer.remoteGunId;
                visual.spriteId = peer.remoteGunSprite;
                // Creation time in milliseconds of unscaled time, so game pauses and time scaling
                // do not affect it.
                visual.created = (long)(Time.unscaledTime * 1000f);
                remoteGunVisualsCreated++;
            }
            catch (Exception e)
            {
                LogBoth("remote gun visual failed for gun " + peer.remoteGunId + ": " + e.Message);
                if (visual.sprite != null && visual.sprite.renderer != null) visual.sprite.renderer.enabled = false;
                if (visual.go != null) UnityEngine.Object.Destroy(visual.go);
                visual.go = null;
            }
            remoteGunVisuals[slot] = visual;
            return visual;
        }

        /// <summary>
        /// Clears the slot's pending operation, then its charge state, then its presentation, then
        /// the visual itself. The first three run even when the slot has no visual.
        /// </summary>
        private void DisposeRemoteGunVisual(int slot, string reason)
        {
            if (remoteGunOperations.Remove(slot)) remoteGunOperationResets++;
            RetireRemoteCharge(slot, reason);
            RetireRemoteGunPresentation(slot, reason);
            RemoteGunVisual visual;
            if (!remoteGunVisuals.TryGetValue(slot, out visual)) return;
            // The retire callback is optional, and any exception it throws is swallowed so
            // disposal always completes.
            if (remoteGunVfxRetire != null) { try { remoteGunVfxRetire(slot); } catch (Exception) { } }
            if (visual.go != null)
            {
                if (visual.sprite != null && visual.sprite.renderer != null) visual.sprite.renderer.enabled = false;
                UnityEngine.Object.Destroy(visual.go);
                // Counts only visuals that actually had a GameObject.
                remoteGunVisualsDisposed++;
            }
            remoteGunVisuals.Remove(slot);
        }

        /// <summary>
        /// The per-slot loops work from key snapshots because each Dispose call removes its slot.
        /// Charges are retired again after the loops to catch slots that had a charge but no
        /// visual. The operation map is cleared for slots that never had a visual.
        /// </summary>
        private void DisposeAllRemoteGunVisuals(string reason)
        {
            RetireAllRemoteGunPresentations(reason);
            scratchGunSlots.Clear();
            foreach (int slot in remoteGunVisuals.Keys) scratchGunSlots.Add(slot);
            for (int i = 0; i < scratchGunSlots.Count; i++) DisposeRemoteGunVisual(scratchGunSlots[i], reason);
            scratchSecondaryGunSlots.Clear();
            foreach (int slot in remoteSecondaryGunVisuals.Keys) scratchSecondaryGunSlots.Add(slot);
            for (int i = 0; i < scratchSecondaryGunSlots.Count; i++) DisposeRemoteSecondaryGunVisual(scratchSecondaryGunSlots[i], reason);
            remoteSecondarySamples.Clear();
            RetireAllRemoteCharges(reason);
            InvalidateGunVisualResources();
            remoteGunLogAt.Clear();
            remoteGunDescriptors.Clear();
            remoteWeaponDescriptorHeads.Clear();
            remoteGunOperations.Clear();
        }

        /// <summary>
        /// Calls DestroyAll on every cached charge clone, then empties every resolution cache.
        /// Setting collectionIndexReady to false and both timers to zero makes the next hash lookup
        /// rebuild the collection index at once.
        /// </summary>
        private void InvalidateGunVisualResources()
        {
            foreach (KeyValuePair<ChargePoolKey, VFXPool> pool in remoteChargePools)
            {
                if (pool.Value != null) { try { pool.Value.DestroyAll(); } catch (Exception) { } }
            }
            remoteChargePools.Clear();
            gunVisualResources.Clear();
            gunVisualResourcesByHash.Clear();
            provenFormGunVisuals.Clear();
            collectionIndex.Clear();
            collectionIndexReady = false;
            gunAtlasRetryAt = 0f;
            gunAtlasPositiveRecheckAt = 0f;
        }

        /// <summary>
        /// Resolves a visual from the pickup database entry for gunId. A cache hit requires the
        /// same Gun object and the same collection, and nativeGun is recomputed on every hit. Any
        /// exception, or a gun without a sprite or collection, removes the cache entry and returns
        /// null.
        /// </summary>
        private GunVisualResource ResolveGunVisual(ushort gunId)
        {
            if (gunId == TrapOwnerFamily) return null;
            try
            {
                Gun gun = PickupObjectDatabase.GetById(gunId) as Gun;
                tk2dBaseSprite sprite = gun != null ? gun.GetSprite() : null;
                if (gun != null && sprite != null && sprite.Collection != null)
                {
                    Gun shadow = pickupWireMap != null ? pickupWireMap.ShadowGun(gunId) : null;
                    GunVisualResource cached;
                    if (gunVisualResources.TryGetValue(gunId, out cached) && cached != null
                        && object.ReferenceEquals(cached.spriteSource, gun)
                        && object.ReferenceEquals(cached.collection, sprite.Collection))
                    {
                        // nativeGun is set only when pickupWireMap's shadow gun is the very object
                        // from the database.
                        cached.nativeGun = ReferenceEquals(shadow, gun) ? gun : null;
                        return cached;
                    }
                    GunVisualResource resource = new GunVisualResource { spriteSource = gun, nativeGun = ReferenceEquals(shadow, gun) ? gun : null, collection = sprite.Collection };
                    resource.spriteId = gun.DefaultSpriteID;
                    // Falls back to the sprite's current id when the default id is not positive.
                    if (resource.spriteId <= 0 && sprite.spriteId > 0) resource.spriteId = sprite.spriteId;
                    resource.preventOutlines = gun.PreventOutlines;
                    // At 128 entries the whole cache is cleared, not trimmed.
                    if (gunVisualResources.Count >= 128) gunVisualResources.Clear();
                    gunVisualResources[gunId] = resource;
                    return resource;
                }
            }
            catch (Exception) { }
            gunVisualResources.Remove(gunId);
            return null;
        }
        /// <summary>
        /// Resolves a collection by its hash. Results, including negative (null) ones, are cached
        /// in gunVisualResourcesByHash until the next index rebuild.
        /// </summary>
        private GunVisualResource ResolveGunVisualByHash(ushort hash, ushort baseSprite)
        {
            if (hash == 0) return null;
            try
            {
                GunVisualResource cached;
                // Fast path: inside the 30-second window after a rebuild, a cached entry that
                // still checks out is returned without scanning. The returned resource is shared,
                // so setting spriteId changes it for every holder.
                if (collectionIndexReady && Time.unscaledTime < gunAtlasPositiveRecheckAt && gunVisualResourcesByHash.TryGetValue(hash, out cached)
                    && cached != null && GunHashResourceUsable(cached, hash, baseSprite))
                {
                    cached.spriteId = baseSprite; return cached;
                }
                // Rebuilds at most once per second. A rebuild at t=10 sets the retry time to 11
                // and the recheck time to 40, so a miss at t=10.5 reuses the old index and a miss
                // at t=12 rebuilds. A rebuild also clears every cached result, including negative
                // ones.
                if (!collectionIndexReady || Time.unscaledTime >= gunAtlasRetryAt)
                {
                    collectionIndexReady = true;
                    gunAtlasRetryAt = Time.unscaledTime + 1f;
                    gunAtlasPositiveRecheckAt = Time.unscaledTime + 30f;
                    collectionIndex.Clear();
                    gunVisualResourcesByHash.Clear();
                    collectionIndexBuilds++;
                    // Scans every loaded tk2dSpriteCollectionData and keeps only those that have
                    // sprite definitions.
                    UnityEngine.Object[] objects = Resources.FindObjectsOfTypeAll(typeof(tk2dSpriteCollectionData));
                    for (int i = 0; i < objects.Length; i++)
                    {
                        tk2dSpriteCollectionData data = objects[i] as tk2dSpriteCollectionData;
                        if (data != null && data.spriteDefinitions != null && data.spriteDefinitions.Length > 0) collectionIndex.Add(data);
                    }
                }
                GunVisualResource outcome;
                if (gunVisualResourcesByHash.TryGetValue(hash, out outcome))
                {
                    // A stored null is a cached negative result, so it returns without scanning.
                    if (outcome == null) return null;
                    if (GunHashResourceUsable(outcome, hash, baseSprite)) { outcome.spriteId = baseSprite; return outcome; }
                    // A stale positive entry is dropped, and the collection is looked up again.
                    gunVisualResourcesByHash.Remove(hash);
                }
                tk2dSpriteCollectionData matched = null;
                for (int i = 0; i < collectionIndex.Count; i++)
                {
                    tk2dSpriteCollectionData data = collectionIndex[i];
                    if (data == null || CollectionHash(data) != hash) continue;
                    // Two distinct collections with the same hash make the match ambiguous, so the
                    // answer is cached as null.
                    if (matched != null && !ReferenceEquals(matched, data))
                    {
                        if (gunVisualResourcesByHash.Count >= 128) gunVisualResourcesByHash.Clear();
                        gunVisualResourcesByHash[hash] = null;
                        return null;
                    }
                    matched = data;
                }
                // baseSprite must name a non-null definition in the matched collection.
                if (matched != null && matched.spriteDefinitions != null && baseSprite < matched.spriteDefinitions.Length && matched.spriteDefinitions[baseSprite] != null)
                {
                    GunVisualResource resource = new GunVisualResource { collection = matched, spriteId = baseSprite, fromHash = true };
                    if (gunVisualResourcesByHash.Count >= 128) gunVisualResourcesByHash.Clear();
                    gunVisualResourcesByHash[hash] = resource;
                    descriptorResolvedByHash++;
                    return resource;
                }
            }
            catch (Exception e)
            {
                LogBoth("atlas lookup for hash " + hash + " failed: " + e.Message);
            }
            if (gunVisualResourcesByHash.Count >= 128) gunVisualResourcesByHash.Clear();
            gunVisualResourcesByHash[hash] = null;
            return null;
        }

        /// <summary>
        /// Usable when the collection still yields the same CollectionHash and baseSprite names a
        /// non-null definition in it.
        /// </summary>
        private static bool GunHashResourceUsable(GunVisualResource resource, ushort hash, ushort baseSprite)
        {
            return resource.collection != null && CollectionHash(resource.collection) == hash
                && resource.collection.spriteDefinitions != null && baseSprite < resource.collection.spriteDefinitions.Length
                && resource.collection.spriteDefinitions[baseSprite] != null;
        }

        /// <summary>
        /// Finds the sprite collection for a gun's transformed form. It reads the gun's
        /// TransformGunSynergyProcessor components through reflection, takes targets whose
        /// NonSynergyGunId equals gunId and whose SynergyGunId is a different positive id, and
        /// accepts a target's collection when its hash is atlasHash and baseSprite is valid.
        /// Targets with different matching collections make the result null, and all failures
        /// return null.
        /// </summary>
        private GunVisualResource ResolveProvenFormGunVisual(ushort gunId, ushort atlasHash, ushort baseSprite)
        {
            if (gunId == TrapOwnerFamily || atlasHash == 0) return null;
            // Packs gunId above the low 16 bits and the hash into them, so gunId 5 with hash
            // 0x0102 gives key 0x50102.
            ulong key = ((ulong)gunId << 16) | atlasHash;
            try
            {
                GunVisualResource cached;
                if (provenFormGunVisuals.TryGetValue(key, out cached))
                {
                    if (cached != null && cached.collection != null && CollectionHash(cached.collection) == atlasHash
                        && cached.collection.spriteDefinitions != null && baseSprite < cached.collection.spriteDefinitions.Length
                        && cached.collection.spriteDefinitions[baseSprite] != null)
                    {
                        cached.spriteId = baseSprite;
                        return cached;
                    }
                    provenFormGunVisuals.Remove(key);
                }
                Gun gun = PickupObjectDatabase.GetById(gunId) as Gun;
                if (gun == null || !(gun is Component))
                    return null;
                // Tries the assembly-qualified name first, then every loaded assembly by simple
                // name.
                Type type = Type.GetType("TransformGunSynergyProcessor, Assembly-CSharp", false);
                if (type == null)
                {
                    Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                    for (int a = 0; a < assemblies.Length; a++)
                    {
                        if (assemblies[a] == null) continue;
                        type = assemblies[a].GetType("TransformGunSynergyProcessor", false);
                        if (type != null) break;
                    }
                }
                if (type == null)
                    return null;
                // The component type is only known at runtime, so GetComponents(Type) is called
                // through reflection.
                MethodInfo getComponents = typeof(Component).GetMethod("GetComponents", new Type[] { typeof(Type) });
                if (getComponents == null)
                    return null;
                Array components = getComponents.Invoke(gun, new object[] { type }) as Array;
                if (components == null)
                    return null;
                FieldInfo nonSynergy = type.GetField("NonSynergyGunId");
                FieldInfo synergy = type.GetField("SynergyGunId");
                if (nonSynergy == null || synergy == null)
                    return null;
                tk2dSpriteCollectionData matched = null;
                Gun selectedGun = null;
                for (int i = 0; i < components.Length; i++)
                {
                    object component = components.GetValue(i);
                    if (component == null)
                        continue;
                    object sourceObject = nonSynergy.GetValue(component);
                    object targetObject = synergy.GetValue(component);
                    // Fields that do not hold a boxed int are skipped.
                    if (!(sourceObject is int) || !(targetObject is int))
                        continue;
                    int sourceId = (int)sourceObject;
                    int targetId = (int)targetObject;
                    if (sourceId != gunId || targetId <= 0 || targetId == gunId)
                        continue;
                    Gun target = PickupObjectDatabase.GetById(targetId) as Gun;
                    tk2dBaseSprite sprite = target != null ? target.GetSprite() : null;
                    tk2dSpriteCollectionData collection = sprite != null ? sprite.Collection : null;
                    if (collection == null || CollectionHash(collection) != atlasHash || collection.spriteDefinitions == null
                        || baseSprite >= collection.spriteDefinitions.Length || collection.spriteDefinitions[baseSprite] == null)
                        continue;
                    // Several components giving the same collection are allowed, and the last such
                    // target becomes selectedGun.
                    if (matched != null && !ReferenceEquals(matched, collection))
                        return null;
                    matched = collection;
                    selectedGun = target;
                }
                if (matched == null)
                    return null;
                // nativeGun is set only when both the original gun and the target gun are their
                // own shadow guns in pickupWireMap.
                GunVisualResource resource = new GunVisualResource
                {
                    spriteSource = selectedGun,
                    nativeGun = pickupWireMap != null && ReferenceEquals(pickupWireMap.ShadowGun(gunId), gun)
                        && ReferenceEquals(pickupWireMap.ShadowGun(selectedGun.PickupObjectId), selectedGun) ? selectedGun : null,
                    collection = matched,
                    spriteId = baseSprite
                };
                if (provenFormGunVisuals.Count >= 128) provenFormGunVisuals.Clear();
                provenFormGunVisuals[key] = resource;
                return resource;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// A visual stays only if a remote peer holds its slot, that peer's ghost body is the same
        /// object the visual was built on, and WeaponDescriptorOriginCurrent accepts the stored
        /// origin. Disposal is gathered into scratch lists first because it mutates the
        /// dictionaries being walked.
        /// </summary>
        private void PruneRemoteGunVisuals()
        {
            scratchGunSlots.Clear();
            foreach (KeyValuePair<int, RemoteGunVisual> pair in remoteGunVisuals)
            {
                bool owned = false;
                foreach (KeyValuePair<int, Peer> p in remotePlayers)
                {
                    if (p.Value.assignedSlot != pair.Key) continue;
                    GameObject shadowBody;
                    // The loop stops at the first peer holding the slot, so only that peer decides
                    // whether the slot is kept.
                    if (!ghosts.TryGetValue(p.Key, out shadowBody) || shadowBody == null || !object.ReferenceEquals(pair.Value.body, shadowBody) || !WeaponDescriptorOriginCurrent(p.Value, pair.Value.origin)) break;
                    owned = true; break;
                }
                if (!owned) scratchGunSlots.Add(pair.Key);
            }
            for (int i = 0; i < scratchGunSlots.Count; i++) DisposeRemoteGunVisual(scratchGunSlots[i], "body-gone");
            scratchSecondaryGunSlots.Clear();
            foreach (KeyValuePair<int, RemoteGunVisual> pair in remoteSecondaryGunVisuals)
            {
                bool owned = false;
                foreach (KeyValuePair<int, Peer> p in remotePlayers)
                {
                    if (p.Value.assignedSlot != pair.Key) continue;
                    GameObject shadowBody;
                    if (!ghosts.TryGetValue(p.Key, out shadowBody) || shadowBody == null || !object.ReferenceEquals(pair.Value.body, shadowBody) || !WeaponDescriptorOriginCurrent(p.Value, pair.Value.origin)) break;
                    owned = true; break;
                }
                if (!owned) scratchSecondaryGunSlots.Add(pair.Key);
            }
            for (int i = 0; i < scratchSecondaryGunSlots.Count; i++)
            {
                DisposeRemoteSecondaryGunVisual(scratchSecondaryGunSlots[i], "body-gone");
                // Secondary samples are dropped together with their visual.
                remoteSecondarySamples.Remove(scratchSecondaryGunSlots[i]);
            }
            // Runs after primary disposal and retires charge states for slots that have no primary
            // visual.
            scratchChargeSlots.Clear();
            foreach (KeyValuePair<int, RemoteChargeState> pair in remoteChargeStates)
            {
                if (!remoteGunVisuals.ContainsKey(pair.Key)) scratchChargeSlots.Add(pair.Key);
            }
            for (int i = 0; i < scratchChargeSlots.Count; i++) RetireRemoteCharge(scratchChargeSlots[i], "body-gone");
            PruneRemoteGunOperations();
        }

        /// <summary>
        /// An operation stays only if the first peer holding its slot has a ghost, is the same Peer
        /// object stored as owner, and matches the current wire session, session epoch and origin
        /// binding. It reuses scratchGunSlots, which PruneRemoteGunVisuals is finished with before
        /// calling this.
        /// </summary>
        private void PruneRemoteGunOperations()
        {
            scratchGunSlots.Clear();
            foreach (KeyValuePair<int, RemoteGunOperation> pair in remoteGunOperations)
            {
                bool owned = false;
                foreach (KeyValuePair<int, Peer> p in remotePlayers)
                {
                    if (p.Value.assignedSlot != pair.Key) continue;
                    GameObject shadowBody;
                    if (!ghosts.TryGetValue(p.Key, out shadowBody) || shadowBody == null || !object.ReferenceEquals(pair.Value.owner, p.Value) || pair.Value.wireSession != wireSessionId || pair.Value.epoch != sessionEpoch || pair.Value.originBinding != p.Value.originBinding) break;
                    owned = true;
                    break;
                }
                if (!owned) scratchGunSlots.Add(pair.Key);
            }
            for (int i = 0; i < scratchGunSlots.Count; i++)
                if (remoteGunOperations.Remove(scratchGunSlots[i])) remoteGunOperationResets++;
        }

        /// <summary>
        /// "vis" counts entries whose GameObject exists, and the other fields are running counters.
        /// The anchor offset is formatted with the invariant culture so its decimal separator does
        /// not depend on the system locale.
        /// </summary>
        private string DescribeRemoteGuns()
        {
            int visible = 0;
            foreach (KeyValuePair<int, RemoteGunVisual> pair in remoteGunVisuals)
                if (pair.Value.go != null) visible++;
            int visibleSecondary = 0;
            foreach (KeyValuePair<int, RemoteGunVisual> pair in remoteSecondaryGunVisuals) if (pair.Value.go != null) visibleSecondary++;
            return "guns=vis" + visible
                + "/made" + remoteGunVisualsCreated + ":dis" + remoteGunVisualsDisposed + ":miss" + remoteGunFooterMisses
                + ":spr" + remoteGunSpriteUpdates + ":fb" + remoteGunSpriteFallbacks + ":sw" + localGunSwitches + ":ooh" + remoteGunOutOfHandFrames
                + ":ops" + remoteGunOperations.Count + ":seg" + remoteGunOperationSegments + ":rst" + remoteGunOperationResets
                + ":stale" + remoteGunOperationStale + ":rld" + remoteGunReloadWindows + ":empty" + remoteGunEmptyGuardedSamples + ":outline0"
                + ":sec=vis" + visibleSecondary + "/made" + remoteSecondaryVisualsCreated + ":dis" + remoteSecondaryVisualsDisposed
                + ":await" + remoteSecondaryAwaitingDescriptor + ":ret" + remoteSecondaryRetired + ":sw2" + localSecondarySwitches
                + ":smp" + secondaryPresenceSamples + "/" + remoteSecondarySamplesReceived + ":sfb" + remoteSecondarySpriteFallbacks + ":smis" + remoteSecondaryCollectionMismatches + ":smiss" + secondaryFooterMisses
                + " desc=ok" + descriptorAccepted + ":stale" + descriptorStale + ":hash" + descriptorHashMismatch
                + ":gate" + descriptorGated + ":req" + descriptorRequestsSent + "/" + descriptorRequestsAnswered
                + ":ref" + descriptorRefused + ":unres" + descriptorCollectionUnresolved
                + ":byhash" + descriptorResolvedByHash + ":drawnhash" + descriptorDrawnFromHash + ":idx" + collectionIndexBuilds
                + " gvfx=cap" + gunVfxCaptured + ":sp" + gunVfxSpawned + ":fin" + gunVfxFinalSpawned + ":crit" + gunVfxCriticalSpawned + ":rel" + gunVfxReloadSpawned + ":emp" + gunVfxEmptySpawned
                + ":ret" + gunVfxRetired + ":drop" + gunVfxDropped + ":over" + gunVfxOverCap
                + " rscene=cap" + reloadSceneCaptured + ":coa" + reloadSceneCoalesced + ":def" + reloadSceneDeferred + ":pend" + reloadScenePendingBits + ":pd" + reloadScenePendingDropped
                + ":recv" + reloadSceneRecv + ":sp" + reloadSceneSpawned + ":repl" + reloadSceneReplaced + ":keep" + reloadSceneKept
                + ":ho" + reloadSceneHandoff + ":noref" + reloadSceneNoRef + ":dedup" + reloadSceneDedup
                + ":drop" + reloadSceneDropped + ":ret" + reloadSceneRetired + ":last[" + descriptorLastRefusal + "]"
                + DescribeLifeOrb()
                + " chg=st" + remoteChargeStarts
                + ":lvl" + remoteChargeLevelChanges + ":spawn" + remoteChargeSpawns + ":ret" + remoteChargeRetires
                + ":na" + remoteChargeUnresolved + ":flags" + remoteChargeLastFlags
                + ":aoff" + remoteChargeLastAnchorOffset.x.ToString("F2", CultureInfo.InvariantCulture) + "," + remoteChargeLastAnchorOffset.y.ToString("F2", CultureInfo.InvariantCulture)
                + ":err" + remoteChargeErrors + ":last[" + remoteChargeLastRetire + "]";
        }

        /// <summary>
        /// Reports the first peer holding the slot, or "phase=none peer=-1" when no peer holds it.
        /// </summary>
        internal string DescribeRemotePhase(int slot)
        {
            foreach (KeyValuePair<int, Peer> pair in remotePlayers)
            {
                if (pair.Value.assignedSlot != slot) continue;
                Peer p = pair.Value;
                return "phase=" + p.remotePhase + " op=" + p.remoteOperationId + " flags=" + p.remoteOperationFlags
                    + DescribeRemoteGunOperation(slot);
            }
            return "phase=none peer=-1";
        }


    }
}
