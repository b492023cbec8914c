using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    // Local companion presentation, projected onto managed remote avatars.
    //
    // The receiver instantiates its own installed prefab, removes all
    // script/rigidbody/collider components from that copy, and renders it as a
    // sprite-only cosmetic.

    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// How long after the last state update a proxy may still be drawn. Past this,
        /// TickCompanionProxies destroys its GameObject but leaves the entry in its map. Only the
        /// 15-second limit, or a cursor that is no longer current, removes the entry itself.
        /// </summary>
        private const float CompanionProxyGraceSeconds = 1.6f;

        // Ticks a hover proxy could not be drawn because there was no anchor.
        private long companionHoverProxyAwaitingAnchor;

        /// <summary>
        /// Incremented once for each GameObject built by BuildCompanionProxy. It is never reset in
        /// this code.
        /// </summary>
        private long companionSpawned;
        /// <summary>
        /// Incremented only when DestroyCompanionProxy actually destroys a GameObject.
        /// LogCompanionProxy reports it as "ends".
        /// </summary>
        private long companionDestroyed;
        /// <summary>
        /// Reset to zero at the start of every TickCompanionProxies call, then counted up for each
        /// proxy that still has a GameObject after being driven. It therefore describes the last
        /// tick only.
        /// </summary>
        private int companionProxiesLive;

        /// <summary>
        /// Per-slot cursor state. It is emptied together with the prefab caches whenever
        /// ClearCompanionProxies runs.
        /// </summary>
        private readonly Dictionary<int, CompanionCursor> companionCursors = new Dictionary<int, CompanionCursor>();
        /// <summary>
        /// Only its Count is read here: LogCompanionEntry prints it as "ends".
        /// </summary>
        private readonly List<uint> companionRemovedKeys = new List<uint>();
        /// <summary>
        /// Reused instead of allocating a collection copy every tick solely so the
        /// dictionary being enumerated can be mutated.
        /// </summary>
        private readonly List<int> companionScratchSlots = new List<int>();
        /// <summary>
        /// Holds the keys of the inner map being walked, so that entries are destroyed only after
        /// the foreach over that map has ended. ClearCompanionProxies and TickCompanionProxies both
        /// use it, along with companionScratchSlots.
        /// </summary>
        private readonly List<uint> companionScratchKeys = new List<uint>();
        /// <summary>
        /// A prefab cache keyed by string. ClearCompanionProxies empties it together with
        /// companionPrefabMissing.
        /// </summary>
        private readonly Dictionary<string, GameObject> companionPrefabs = new Dictionary<string, GameObject>();
        private readonly HashSet<string> companionPrefabMissing = new HashSet<string>();
        /// <summary>
        /// Overwritten with a one-line description of the latest build or destroy, just before
        /// LogCompanionProxy runs.
        /// </summary>
        private string companionLastEvent;


        /// <summary>
        /// Finds the item by id and returns the GameObject of an orbital prefab from its
        /// OrbitalSynergyProcessor components. It returns null if the lookup throws, finds no item,
        /// or no processor qualifies. For example, index 1 on an item with two processors yields
        /// the second processor's prefab, or null if that processor has none; index -1 yields the
        /// first prefab found in any processor.
        /// </summary>
        private static GameObject CompanionProcessorPrefab(int itemId, int index)
        {
            PickupObject item = null;
            // A lookup that throws is treated the same as an id with no item.
            try { item = PickupObjectDatabase.GetById(itemId); } catch (Exception) { }
            if (item == null) { return null; }
            OrbitalSynergyProcessor[] processors = item.GetComponents<OrbitalSynergyProcessor>();
            if (processors == null) { return null; }
            // A non-negative index asks for that exact processor; otherwise the
            // first processor with a prefab is used.
            if (index >= 0)
            {
                // An index past the end returns null instead of falling back to the scan below.
                if (index >= processors.Length) { return null; }
                OrbitalSynergyProcessor processor = processors[index];
                return processor != null && processor.OrbitalPrefab != null
                    ? processor.OrbitalPrefab.gameObject
                    : null;
            }
            for (int i = 0; i < processors.Length; i++)
            {
                if (processors[i] != null && processors[i].OrbitalPrefab != null)
                {
                    return processors[i].OrbitalPrefab.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// Instantiates the local prefab's visual state and strips every
        /// authority-bearing component. The sprite animator is disabled but left
        /// attached so its library clips stay available to the proxy.
        /// </summary>
        private void BuildCompanionProxy(CompanionProxy proxy, GameObject prefab)
        {
            // The previous value of spawningDummy is kept and restored in a finally block. This
            // means an exception during Instantiate still leaves the flag and the prefab's active
            // state as they were.
            GameObject go = null;

            // Keep the prefab inactive while it is instantiated so the copy's
            // Awake does not run before it has been stripped, then restore the
            // prefab's active state.
            bool originalSpawningDummy = spawningDummy;
            // Read before the prefab is deactivated so the restore matches the prefab's real
            // state. A null prefab counts as inactive.
            bool prefabWasActive = prefab != null && prefab.activeSelf;
            spawningDummy = true;
            try
            {
                if (prefabWasActive) { prefab.SetActive(false); }
                go = UnityEngine.Object.Instantiate<GameObject>(prefab);
            }
            finally
            {
                if (prefabWasActive) { prefab.SetActive(true); }
                spawningDummy = originalSpawningDummy;
            }
            // If nothing was instantiated, the proxy keeps its old fields and no counter moves.
            if (go == null) { return; }
            // Slot and key in the name tell clones of the same prefab apart in the scene
            // hierarchy.
            go.name = "EtgmCompanion_" + proxy.slot + "_" + proxy.key;
            // This must run before the stripping below, because it reads BabyDragunController,
            // CompanionController and PlayerOrbital data from components that the following loops
            // disable or destroy.
            ReadCompanionProxySettings(proxy, go);

            // Inactive children are included. Each body stops colliding and is disabled, so the
            // clone takes no part in collision while the body still exists.
            SpeculativeRigidbody[] bodies = go.GetComponentsInChildren<SpeculativeRigidbody>(true);
            for (int officialCollider = 0; officialCollider < bodies.Length; officialCollider++)
            {
                SpeculativeRigidbody body = bodies[officialCollider];
                body.CollideWithOthers = false;
                body.CollideWithTileMap = false;
                body.enabled = false;
                // Deregistration is skipped when no physics engine instance exists.
                if (PhysicsEngine.HasInstance) { PhysicsEngine.Instance.Deregister(body); }
            }
            AIShooter[] aiShooters = go.GetComponentsInChildren<AIShooter>(true);
            for (int shooterIndex = 0; shooterIndex < aiShooters.Length; shooterIndex++)
            {
                if (aiShooters[shooterIndex] != null)
                {
                    // DestroyImmediate removes these at once, so they are gone before the
                    // MonoBehaviour scan below collects components.
                    UnityEngine.Object.DestroyImmediate(aiShooters[shooterIndex]);
                }
            }
            MonoBehaviour[] companionScripts = go.GetComponentsInChildren<MonoBehaviour>(true);
            for (int script = 0; script < companionScripts.Length; script++)
            {
                // Sprites stay enabled; every other script is disabled, and all
                // but the animator and the rigidbodies are destroyed.
                if (companionScripts[script] == null) { continue; }
                // Sprites are the only scripts left enabled, since they are what draws the proxy.
                if (companionScripts[script] is tk2dBaseSprite) { continue; }
                companionScripts[script].enabled = false;
                if (!(companionScripts[script] is tk2dSpriteAnimator)
                    && !(companionScripts[script] is SpeculativeRigidbody))
                {
                    // Destroy takes effect at the end of the frame, which is why each script is
                    // disabled first.
                    UnityEngine.Object.Destroy(companionScripts[script]);
                }
            }
            if (bodies.Length > 0)
            {
                // The SpeculativeRigidbody components spared by the loop above are handed to a
                // coroutine started on this plugin. No coroutine starts when the clone has no
                // bodies.
                StartCoroutine(RemoveCompanionBodiesAfterScripts(bodies));
            }

            // Colliders and rigidbodies are disabled or made inert before Destroy, because Destroy
            // only takes effect at the end of the frame and they would otherwise act until then.
            Collider[] baseColliders = go.GetComponentsInChildren<Collider>(true);
            for (int index = 0; index < baseColliders.Length; index++)
            {
                baseColliders[index].enabled = false;
                UnityEngine.Object.Destroy(baseColliders[index]);
            }
            Collider2D[] twoDColliders = go.GetComponentsInChildren<Collider2D>(true);
            for (int index = 0; index < twoDColliders.Length; index++)
            {
                twoDColliders[index].enabled = false;
                UnityEngine.Object.Destroy(twoDColliders[index]);
            }
            Rigidbody[] rigidbodies = go.GetComponentsInChildren<Rigidbody>(true);
            for (int index = 0; index < rigidbodies.Length; index++)
            {
                rigidbodies[index].detectCollisions = false;
                rigidbodies[index].isKinematic = true;
                UnityEngine.Object.Destroy(rigidbodies[index]);
            }
            Rigidbody2D[] twoDRigidbodies = go.GetComponentsInChildren<Rigidbody2D>(true);
            for (int index = 0; index < twoDRigidbodies.Length; index++)
            {
                twoDRigidbodies[index].simulated = false;
                twoDRigidbodies[index].isKinematic = true;
                UnityEngine.Object.Destroy(twoDRigidbodies[index]);
            }

            // The root's sprite is preferred. Otherwise the first one found among the children,
            // including inactive ones, is used; the animator is found the same way.
            tk2dBaseSprite sprite = go.GetComponent<tk2dBaseSprite>();
            if (sprite == null)
            {
                sprite = go.GetComponentInChildren<tk2dBaseSprite>(true);
            }
            tk2dSpriteAnimator animator = go.GetComponent<tk2dSpriteAnimator>();
            if (animator == null)
            {
                animator = go.GetComponentInChildren<tk2dSpriteAnimator>(true);
            }
            // For a clone with a BabyDragunController, the head's sprite and animator recorded by
            // ReadCompanionProxySettings replace the root ones, so frame changes go to the head.
            if (proxy.babyHeadSprite != null) { sprite = proxy.babyHeadSprite; }
            if (proxy.babyHeadAnimator != null)
            {
                animator = proxy.babyHeadAnimator;
            }
            if (animator != null)
            {
                // The animator stops playing on its own, but its Library stays readable, so
                // ApplyCompanionFrame can set frames from those clips directly.
                animator.enabled = false;
            }

            proxy.go = go;
            proxy.sprite = sprite;
            // This is null when there is no animator or no library. ApplyCompanionFrame then has
            // nothing to apply until a clip is set.
            proxy.clips = animator != null && animator.Library != null
                ? animator.Library.clips
                : null;
            proxy.clip = null;
            // No clamped frame index equals -1, so the next ApplyCompanionFrame always sets the
            // sprite.
            proxy.appliedFrame = -1;
            // Resetting this puts the fresh proxy inside the grace window, so the next tick does
            // not destroy it straight away.
            proxy.lastStateAt = Time.unscaledTime;
            proxy.framesApplied = 0;
            go.transform.position = new Vector3(proxy.pos.x, proxy.pos.y, 0f);
            // The clone was created inactive because the prefab was disabled during Instantiate.
            // It is switched on only if the prefab had been active, and again under spawningDummy.
            if (prefabWasActive)
            {
                spawningDummy = true;
                try { go.SetActive(true); }
                finally { spawningDummy = originalSpawningDummy; }
            }
            // Renderers are collected after activation, inactive ones included. The stored visible
            // flag is then reapplied to them and to any aura renderers.
            proxy.renderers = go.GetComponentsInChildren<Renderer>(true);
            SetCompanionProxyVisible(proxy, proxy.visible);

            companionSpawned++;
            companionLastEvent = "rebuild slot=" + proxy.slot + " key=" + proxy.key +
                " kind=" + CompanionKindName(proxy.kind) + " physics=disabled";
            LogCompanionProxy(proxy);
        }

        /// <summary>
        /// Copies what the proxy needs from components on the clone before they are stripped: the
        /// baby dragun head and chain, pet collider offsets for kind 1, and orbital rotation
        /// settings for everything else.
        /// </summary>
        private void ReadCompanionProxySettings(CompanionProxy proxy, GameObject go)
        {
            BabyDragunController dragun = go.GetComponent<BabyDragunController>();
            if (dragun != null)
            {
                proxy.babyHeadSprite = dragun.HeadAnimator != null
                    ? dragun.HeadAnimator.sprite : null;
                proxy.babyHeadAnimator = dragun.HeadAnimator != null
                    ? dragun.HeadAnimator.spriteAnimator : null;
                if (dragun.Segments != null && dragun.Segments.Count > 0)
                {
                    // ToArray copies the segment list, so later changes to the controller's list
                    // do not reach the proxy.
                    proxy.babySegments = dragun.Segments.ToArray();
                    proxy.babySegmentDistances = new float[proxy.babySegments.Length];
                    // Each distance is measured from the previous link, starting
                    // at the root.
                    Vector2 chainParent = go.transform.position.XY();
                    for (int index = 0; index < proxy.babySegments.Length; index++)
                    {
                        Transform segment = proxy.babySegments[index];
                        if (segment == null) { continue; }
                        Vector2 segmentPosition = segment.position.XY();
                        float distance = Vector2.Distance(chainParent, segmentPosition);
                        // A gap of 0.05 or less is replaced by 0.35. For example, a segment
                        // sitting exactly on the root measures 0 and is stored as 0.35. A null
                        // segment leaves chainParent unchanged, so the next segment is measured
                        // from the last non-null one.
                        proxy.babySegmentDistances[index] = distance > 0.05f
                            ? distance : 0.35f;
                        chainParent = segmentPosition;
                    }
                }
            }
            // Kind 1 returns here, so orbital settings are never read for it.
            if (proxy.kind == 1)
            {
                CompanionController companionController = go.GetComponent<CompanionController>();
                // canBePet is false when the clone has no CompanionController.
                proxy.canBePet = companionController != null && companionController.CanBePet;
                if (proxy.canBePet && companionController.specRigidbody != null)
                {
                    SpeculativeRigidbody body = companionController.specRigidbody;
                    PixelCollider bodyCollider = body.PrimaryPixelCollider;
                    PixelCollider hitboxCollider = body.HitboxPixelCollider;
                    if (bodyCollider != null)
                    {
                        // The collider is regenerated against the clone's transform before its
                        // UnitCenter is read. The offset is stored relative to the root position
                        // so it can later be added to the proxy's position.
                        bodyCollider.Regenerate(
                            body.transform,
                            body.UpdateCollidersOnRotation,
                            body.UpdateCollidersOnScale);
                        proxy.petBodyOffset = bodyCollider.UnitCenter - go.transform.position.XY();
                    }
                    if (hitboxCollider != null)
                    {
                        hitboxCollider.Regenerate(
                            body.transform,
                            body.UpdateCollidersOnRotation,
                            body.UpdateCollidersOnScale);
                        proxy.petHitboxOffset = hitboxCollider.UnitCenter - go.transform.position.XY();
                    }
                    // Without a hitbox collider the body collider stands in.
                    else if (bodyCollider != null)
                    {
                        // When there is neither a hitbox nor a body collider, both pet offsets
                        // keep their previous values.
                        proxy.petHitboxOffset = proxy.petBodyOffset;
                    }
                }
                return;
            }
            PlayerOrbital orbital = go.GetComponent<PlayerOrbital>();
            if (orbital != null)
            {
                // A centre offset is recorded only for orbitals that shoot and have a rigidbody
                // with a primary collider.
                if (orbital.shootProjectile != null && orbital.specRigidbody != null)
                {
                    SpeculativeRigidbody source = orbital.specRigidbody;
                    PixelCollider sourceCollider = source.PrimaryPixelCollider;
                    if (sourceCollider != null)
                    {
                        sourceCollider.Regenerate(
                            source.transform,
                            source.UpdateCollidersOnRotation,
                            source.UpdateCollidersOnScale);
                        proxy.orbitalCenterOffset = sourceCollider.UnitCenter - go.transform.position.XY();
                    }
                }
                proxy.shouldRotate = orbital.shouldRotate;
                // Only a positive speed overwrites orbitSpeed. Otherwise the proxy keeps whatever
                // speed it already had.
                if (orbital.orbitDegreesPerSecond > 0f)
                {
                    proxy.orbitSpeed = orbital.orbitDegreesPerSecond;
                }
                // sineMotion is true only for the CheeseWheel special id.
                proxy.sineMotion = orbital.SpecialID == PlayerOrbital.SpecialOrbitalIdentifier.CheeseWheel;
            }
        }

        /// <summary>
        /// The flag is stored even when there is no GameObject, so BuildCompanionProxy can reapply
        /// it after a rebuild. Both the body renderers and the aura renderers follow it.
        /// </summary>
        private void SetCompanionProxyVisible(CompanionProxy proxy, bool visible)
        {
            proxy.visible = visible;
            if (proxy.go == null) { return; }
            SetCompanionRendererVisibility(proxy.renderers, visible);
            SetCompanionRendererVisibility(proxy.luteRenderers, visible);
        }

        /// <summary>
        /// Sets `Renderer.enabled` on every cached renderer, skipping destroyed
        /// entries.
        /// </summary>
        private static void SetCompanionRendererVisibility(Renderer[] renderers, bool visible)
        {
            if (renderers == null) { return; }
            for (int index = 0; index < renderers.Length; index++)
            {
                if (renderers[index] != null)
                {
                    renderers[index].enabled = visible;
                }
            }
        }

        /// <summary>
        /// Releases a proxy's scene objects and references. When map is null, the entry stays in
        /// its dictionary and only the visuals go; TickCompanionProxies uses this to suspend a
        /// proxy. A GameObject is destroyed and counted only when babyAnimations is null, but every
        /// reference is cleared either way.
        /// </summary>
        private void DestroyCompanionProxy(
            Dictionary<uint, CompanionProxy> map,
            uint key,
            CompanionProxy proxy,
            string reason)
        {
            if (proxy == null) { return; }
            if (proxy.go != null && proxy.babyAnimations == null)
            {
                UnityEngine.Object.Destroy(proxy.go);
                companionDestroyed++;
            }

            proxy.go = null;
            proxy.renderers = null;
            proxy.luteRenderers = null;
            proxy.sprite = null;
            proxy.babyAnimations = null;
            proxy.luteVfx = null;
            proxy.clips = null;
            proxy.clip = null;
            // nextBuildAt is reset to zero along with the other references.
            proxy.nextBuildAt = 0f;

            // The entry is removed from its map only when a map is passed in.
            if (map != null) { map.Remove(key); }
            companionLastEvent = "destroy slot=" + proxy.slot + " key=" + key + " (" + reason + ")";
            LogCompanionProxy(proxy);
        }

        /// <summary>
        /// Drops every owner's reconstructed companion tree.
        /// </summary>
        private void ClearCompanionProxies(string reason)
        {
            // Petting state and the cursor and prefab caches are cleared even when there are no
            // proxies to destroy.
            ClearCompanionPetting();
            companionCursors.Clear();
            companionPrefabs.Clear();
            companionPrefabMissing.Clear();

            if (companionProxies.Count == 0)
            {
                return;
            }
            // Slots are copied first, and then each inner map's keys. DestroyCompanionProxy
            // removes entries from that inner map, which must not happen while it is being
            // enumerated.
            companionScratchSlots.Clear();
            foreach (KeyValuePair<int, Dictionary<uint, CompanionProxy>> outer in companionProxies)
            {
                companionScratchSlots.Add(outer.Key);
            }
            for (int index = 0; index < companionScratchSlots.Count; index++)
            {
                Dictionary<uint, CompanionProxy> proxies = companionProxies[
                    companionScratchSlots[index]];
                companionScratchKeys.Clear();
                foreach (KeyValuePair<uint, CompanionProxy> pair in proxies)
                {
                    companionScratchKeys.Add(pair.Key);
                }
                for (int keyIndex = 0; keyIndex < companionScratchKeys.Count; keyIndex++)
                {
                    // TryGetValue guards against a key that is already gone from the map.
                    if (proxies.TryGetValue(
                            companionScratchKeys[keyIndex], out CompanionProxy proxy))
                    {
                        DestroyCompanionProxy(
                            proxies, companionScratchKeys[keyIndex], proxy, reason);
                    }
                }
            }
            // The outer map is emptied only after every inner entry has been destroyed. The live
            // count drops to zero immediately rather than waiting for the next tick.
            companionProxies.Clear();
            companionProxiesLive = 0;
        }

        /// <summary>
        /// For each proxy, checks run in this order. Entries with babyAnimations are left alone. A
        /// stale cursor or more than 15 seconds without state removes the entry. Kind 4 follows its
        /// hover anchor. Everything else follows the avatar anchor, is suspended after the grace
        /// time, or is driven.
        /// </summary>
        private void TickCompanionProxies(float dt)
        {
            companionProxiesLive = 0;
            if (companionProxies.Count == 0)
            {
                return;
            }
            companionScratchSlots.Clear();
            foreach (KeyValuePair<int, Dictionary<uint, CompanionProxy>> outer in companionProxies)
            {
                companionScratchSlots.Add(outer.Key);
            }

            for (int index = 0; index < companionScratchSlots.Count; index++)
            {
                int slot = companionScratchSlots[index];
                Dictionary<uint, CompanionProxy> proxies = companionProxies[slot];
                // The avatar anchor and cursor check are computed once per slot and shared by all
                // of that slot's proxies.
                bool anchored = TryCompanionAnchor(slot, out Vector2 anchor);
                bool cursorLive = CompanionCursorCurrent(slot);
                companionScratchKeys.Clear();
                foreach (KeyValuePair<uint, CompanionProxy> pair in proxies)
                {
                    CompanionProxy proxy = pair.Value;
                    // Proxies with babyAnimations are neither driven, counted nor removed in this
                    // tick.
                    if (proxy.babyAnimations != null)
                    {
                        continue;
                    }
                    else if (!cursorLive
                        || Time.unscaledTime - proxy.lastStateAt > 15f)
                    {
                        // Removal is deferred until after the foreach; only the key is collected
                        // here.
                        companionScratchKeys.Add(pair.Key);
                    }
                    else if (proxy.kind == 4)
                    {
                        Vector2 hoverAnchor;
                        // Hover proxies depend on TryCompanionHoverAnchor, not on the avatar
                        // anchor, so they can be drawn even when the avatar anchor fails.
                        if (Time.unscaledTime - proxy.lastStateAt > CompanionProxyGraceSeconds)
                        {
                            if (proxy.go != null)
                            {
                                // Passing a null map destroys only the visuals. The entry and its
                                // state stay in place.
                                DestroyCompanionProxy(
                                    null, pair.Key, proxy, "presentation suspended");
                            }
                        }
                        else if (!TryCompanionHoverAnchor(slot, out hoverAnchor))
                        {
                            if (proxy.go != null)
                            {
                                DestroyCompanionProxy(
                                    null, pair.Key, proxy, "presentation suspended");
                            }
                            // This counts every tick that a hover proxy lacks an anchor, whether
                            // or not it had a GameObject.
                            companionHoverProxyAwaitingAnchor++;
                        }
                        else
                        {
                            DriveCompanionHoverProxy(proxy, hoverAnchor, dt);
                            if (proxy.go != null) { companionProxiesLive++; }
                        }
                    }
                    else if (!anchored
                        || Time.unscaledTime - proxy.lastStateAt > CompanionProxyGraceSeconds)
                    {
                        if (proxy.go != null)
                        {
                            DestroyCompanionProxy(
                                null, pair.Key, proxy, "presentation suspended");
                        }
                    }
                    else
                    {
                        DriveCompanionProxy(proxy, anchor, dt);
                        if (proxy.go != null)
                        {
                            companionProxiesLive++;
                        }
                    }
                }
                for (int keyIndex = 0; keyIndex < companionScratchKeys.Count; keyIndex++)
                {
                    uint key = companionScratchKeys[keyIndex];
                    if (proxies.TryGetValue(key, out CompanionProxy removed))
                    {
                        // "owner stopped reporting" means the avatar anchor held, so the cause was
                        // stale state or a cursor that is no longer current. Otherwise the owner's
                        // avatar could not be found at all.
                        DestroyCompanionProxy(
                            proxies,
                            key,
                            removed,
                            anchored ? "owner stopped reporting" : "owner link gone");
                    }
                }
                // Empty slot maps are dropped so later ticks skip them. This is safe because the
                // loop walks the scratch list, not companionProxies.
                if (proxies.Count == 0)
                {
                    companionProxies.Remove(slot);
                }
            }
        }

        /// <summary>
        /// Fails when the peer is missing or null, lacks a position or identity, has sent nothing
        /// for over 3 seconds, or is on another floor. A client compares against myFloor, the host
        /// against hostFloorCounter.
        /// </summary>
        private bool TryCompanionAnchor(int slot, out Vector2 center)
        {
            center = Vector2.zero;
            if (!remotePlayers.TryGetValue(slot, out Peer peer) || peer == null)
            {
                return false;
            }
            if (!peer.hasPos || !peer.hasIdentity)
            {
                return false;
            }
            if (Time.unscaledTime - peer.lastPacketTime > 3f)
            {
                return false;
            }
            if (peer.floor != (IsClient ? myFloor : hostFloorCounter))
            {
                return false;
            }

            // Anchor on where the avatar is drawn rather than the raw snapshot.
            Vector3 at = peer.netPos;
            GameObject ghost;
            if (ghosts.TryGetValue(slot, out ghost) && ghost != null)
            {
                at = ghost.transform.position;
            }
            // The default offset is (0, 0.5), used unless the vitals report a hitbox whose squared
            // size exceeds 0.01. For example, an avatar drawn at (10, 4) with no vitals gives an
            // anchor of (10, 4.5).
            Vector2 hitboxOffset = new Vector2(0f, 0.5f);
            if (playerVitals.TryGetValue(slot, out PlayerVitals vitals)
                && vitals != null
                && vitals.hitboxSize.sqrMagnitude > 0.01f)
            {
                hitboxOffset = vitals.hitboxOffset;
            }
            center = new Vector2(at.x, at.y) + hitboxOffset;
            return true;
        }

        /// <summary>
        /// Advances position, orbit rotation, animation frame and chain segments of
        /// a proxy, and keeps its buff aura attached.
        /// </summary>
        private void DriveCompanionProxy(CompanionProxy proxy, Vector2 center, float dt)
        {
            // Nothing is driven for a proxy that currently has no GameObject.
            if (proxy.go == null) { return; }
            bool orbital = IsCompanionOrbital(proxy.kind);
            // With dt of zero, the position and orbit are not resampled, but the frame, transform,
            // segments and aura are still applied.
            if (dt > 0f)
            {
                float target;
                float toward;
                PlayoutFrame frame;
                bool extrapolating;
                // The render time is capped at latestPositionTime, so sampling never asks for a
                // time past the newest received position. If Sample fails, the previous position
                // is kept.
                if (proxy.positionHistory.Sample(
                        Math.Min(
                            proxy.positionClock.RenderTime(Time.unscaledTime),
                            proxy.latestPositionTime),
                        out target, out toward, out frame, out extrapolating))
                {
                    proxy.pos = new Vector2(target, toward);
                }
                if (orbital && proxy.shouldRotate)
                {
                    // The first sample sets the phase; later samples pull it
                    // toward the reported angle.
                    float sampledPhase = CompanionsWire.AngleFromByte(proxy.wireAngle)
                        - proxy.orbitSampleTime * proxy.orbitSpeed;
                    if (!proxy.orbitPhaseSet)
                    {
                        proxy.orbitPhase = sampledPhase;
                        proxy.orbitPhaseSet = true;
                    }
                    else if (proxy.orbitSamplePending)
                    {
                        proxy.orbitPhase += CompanionsWire.ShortestAngleDelta(
                            proxy.orbitPhase, sampledPhase) * 0.3f;
                    }
                    // Clearing the pending flag stops the same sample from nudging the phase again
                    // next frame.
                    proxy.orbitSamplePending = false;
                    proxy.go.transform.localRotation = Quaternion.Euler(
                        0f, 0f,
                        proxy.orbitPhase + BraveTime.ScaledTimeSinceStartup * proxy.orbitSpeed);
                }
            }
            // The frame is advanced and applied before the transform moves, so sprite, position
            // and segments all update within one call.
            AdvanceCompanionFrame(proxy, dt);
            ApplyCompanionFrame(proxy);
            proxy.go.transform.position = new Vector3(proxy.pos.x, proxy.pos.y, 0f);
            // Lay each chain segment at its recorded distance from the previous one.
            if (proxy.babySegments != null
                && proxy.babySegmentDistances != null)
            {
                // Each segment is pulled along its current direction until it sits at its recorded
                // distance from its parent. For example, a parent at (0,0), a segment at (3,4) and
                // a limit of 0.35 give a step of 5 and a new position of (0.21, 0.28). A segment
                // on top of its parent is placed limit units to the left; z is kept.
                Vector2 chainParent = proxy.pos;
                for (int index = 0; index < proxy.babySegments.Length; index++)
                {
                    Transform segment = proxy.babySegments[index];
                    if (segment == null) { continue; }
                    Vector2 current = segment.position.XY();
                    Vector2 delta = current - chainParent;
                    float step = delta.magnitude;
                    float limit = proxy.babySegmentDistances[index];
                    if (step > 0.0001f)
                    {
                        current = chainParent + delta * (limit / step);
                    }
                    else
                    {
                        current = chainParent + new Vector2(-limit, 0f);
                    }
                    segment.position = new Vector3(
                        current.x,
                        current.y,
                        segment.position.z);
                    chainParent = current;
                }
            }
            if (proxy.sprite != null)
            {
                // The aura is spawned once, while luteBuff is set and none exists. It is parented
                // to the proxy so it moves and is destroyed with it. For non-orbitals it sits 1.25
                // above the sprite centre and is attached to the sprite's renderer.
                if (proxy.luteBuff && proxy.luteVfx == null)
                {
                    GameObject luteVfxPrefab =
                        (GameObject)ResourceCache.Acquire("Global VFX/VFX_Buff_Status");
                    proxy.luteVfx = SpawnManager.SpawnVFX(luteVfxPrefab, false);
                    tk2dBaseSprite auraSprite =
                        proxy.luteVfx.GetComponent<tk2dBaseSprite>();
                    if (!orbital)
                    {
                        Vector2 auraAnchor = proxy.sprite.WorldCenter;
                        auraSprite.transform.position = new Vector3(
                            auraAnchor.x,
                            auraAnchor.y + 1.25f,
                            0f);
                    }
                    proxy.luteVfx.transform.parent = proxy.go.transform;
                    proxy.luteRenderers =
                        proxy.luteVfx.GetComponentsInChildren<Renderer>(true);
                    if (!orbital)
                    {
                        auraSprite.HeightOffGround = 0.2f;
                    }
                    SetCompanionRendererVisibility(proxy.luteRenderers, proxy.visible);
                    if (!orbital)
                    {
                        proxy.sprite.AttachRenderer(auraSprite);
                    }
                }
                else if (!proxy.luteBuff && proxy.luteVfx != null)
                {
                    // The aura and its cached renderers are dropped as soon as luteBuff clears.
                    UnityEngine.Object.Destroy(proxy.luteVfx);
                    proxy.luteVfx = null;
                    proxy.luteRenderers = null;
                }
                proxy.sprite.UpdateZDepth();
                // An orbital's aura is placed every call at the position plus the collider centre
                // offset, snapped to 1/16 unit and raised by 1. Its rotation is reset so the orbit
                // spin of its parent does not turn it.
                if (orbital && proxy.luteVfx != null)
                {
                    Vector2 v = proxy.pos + proxy.orbitalCenterOffset;
                    proxy.luteVfx.transform.position = dfVectorExtensions.Quantize(
                            Vector2Extensions.ToVector3ZisY(v, 0f), 0.0625f)
                        + new Vector3(0f, 1f, 0f);
                    proxy.luteVfx.transform.rotation = Quaternion.identity;
                }
            }
        }

        /// <summary>
        /// Advances the proxy's frame by the whole frames elapsed at the clip's
        /// rate. Once, Single and RandomFrame clamp at the last frame, PingPong
        /// bounces, LoopSection loops from its loop start, others wrap.
        /// </summary>
        private void AdvanceCompanionFrame(CompanionProxy proxy, float dt)
        {
            // A proxy with no clip or an empty clip keeps its current frame.
            if (proxy.clip == null
                || proxy.clip.frames == null
                || proxy.clip.frames.Length == 0)
            {
                return;
            }

            int count = proxy.clip.frames.Length;
            if (count <= 1) { proxy.frame = 0; return; }

            // A clip without a positive fps plays at 12 frames per second.
            float clipFps = proxy.clip.fps > 0f ? proxy.clip.fps : 12f;
            tk2dSpriteAnimationClip.WrapMode wrap = proxy.clip.wrapMode;
            bool clampedPlayback = wrap == tk2dSpriteAnimationClip.WrapMode.Once
                || wrap == tk2dSpriteAnimationClip.WrapMode.Single
                || wrap == tk2dSpriteAnimationClip.WrapMode.RandomFrame;
            // A clamped clip already on its last frame stops accumulating time.
            if (clampedPlayback && proxy.frame >= count - 1) { return; }

            // The fractional part carries over between calls. For example, at 12 fps with a dt of
            // 0.2 the clock reaches 2.4, so it advances 2 frames and keeps 0.4.
            proxy.frameClock += dt * clipFps;
            if (proxy.frameClock < 1f) { return; }

            int wholeSteps = (int)proxy.frameClock;
            proxy.frameClock -= wholeSteps;

            if (clampedPlayback)
            {
                proxy.frame = Mathf.Min(proxy.frame + wholeSteps, count - 1);
                return;
            }
            if (wrap == tk2dSpriteAnimationClip.WrapMode.PingPong)
            {
                // PingPong tracks its own position over a cycle of twice the last index. For a
                // 4-frame clip the cycle is 6, and position 4 shows frame 6 - 4 = 2.
                int last = Mathf.Max(1, count - 1);
                int position = (proxy.pingPongPosition + wholeSteps) % (last * 2);
                proxy.pingPongPosition = position;
                proxy.frame = position <= last ? position : last * 2 - position;
                return;
            }
            // Until the frame reaches loopStart it advances normally. After that it cycles within
            // the section. For example, with 8 frames and loopStart 3, frame 6 plus 3 steps gives
            // 3 + (6 % 5) = 4.
            if (wrap == tk2dSpriteAnimationClip.WrapMode.LoopSection
                && proxy.frame + wholeSteps >= proxy.clip.loopStart)
            {
                proxy.frame = proxy.clip.loopStart
                    + (proxy.frame + wholeSteps - proxy.clip.loopStart)
                    % (count - proxy.clip.loopStart);
                return;
            }
            // All other modes wrap over the whole clip.
            proxy.frame = (proxy.frame + wholeSteps) % count;
        }

        /// <summary>
        /// Distance in frames between two frames of a clip, measured the short way
        /// round for clips that wrap.
        /// </summary>
        private static int CompanionFrameDrift(tk2dSpriteAnimationClip clip, int first, int second)
        {
            // With a null clip or no frames this is the plain difference. For a wrapping 10-frame
            // clip, frames 1 and 9 differ by 8 directly but by 2 the short way round, so the
            // result is 2.
            int drift = Mathf.Abs(first - second);
            if (clip == null || clip.frames == null)
            {
                return drift;
            }
            int length = clip.frames.Length;
            tk2dSpriteAnimationClip.WrapMode wrap = clip.wrapMode;
            if (wrap == tk2dSpriteAnimationClip.WrapMode.LoopSection)
            {
                // For LoopSection, both frames must be past loopStart before the section length is
                // used; otherwise the plain difference is returned.
                if (first < clip.loopStart || second < clip.loopStart)
                {
                    return drift;
                }
                length -= clip.loopStart;
            }
            bool wraps = !(wrap == tk2dSpriteAnimationClip.WrapMode.Once
                || wrap == tk2dSpriteAnimationClip.WrapMode.Single
                || wrap == tk2dSpriteAnimationClip.WrapMode.PingPong
                || wrap == tk2dSpriteAnimationClip.WrapMode.RandomFrame);
            // Only wrapping clips longer than 2 frames take the short way round.
            if (wraps && length > 2 && length - drift < drift)
            {
                drift = length - drift;
            }
            return drift;
        }

        private void ApplyCompanionFrame(CompanionProxy proxy)
        {
            if (proxy.sprite == null
                || proxy.clip == null
                || proxy.clip.frames == null
                || proxy.clip.frames.Length == 0)
            {
                return;
            }
            // The frame is clamped so a frame index beyond the clip cannot index past its end.
            int index = Mathf.Clamp(proxy.frame, 0, proxy.clip.frames.Length - 1);
            // Flip is applied on every call, even when the frame has not changed.
            if (proxy.sprite.FlipX != proxy.flip)
            {
                proxy.sprite.FlipX = proxy.flip;
            }
            // When the frame is already applied, the sprite is not touched again. The early
            // returns below leave appliedFrame unchanged, so the same frame is retried on the next
            // call.
            if (index == proxy.appliedFrame)
            {
                return;
            }
            tk2dSpriteAnimationFrame frame = proxy.clip.frames[index];
            if (frame == null)
            {
                return;
            }
            // The sprite id is an index into the frame's own collection when it
            // has one.
            tk2dSpriteCollectionData collection = frame.spriteCollection != null
                ? frame.spriteCollection
                : proxy.sprite.Collection;
            if (collection == null || collection.spriteDefinitions == null)
            {
                return;
            }
            if (frame.spriteId < 0 || frame.spriteId >= collection.spriteDefinitions.Length)
            {
                return;
            }
            // SetSprite runs only when the sprite id or the collection actually differs.
            if (proxy.sprite.spriteId != frame.spriteId || proxy.sprite.Collection != collection)
            {
                proxy.sprite.SetSprite(collection, frame.spriteId);
            }
            proxy.appliedFrame = index;
            proxy.framesApplied++;
        }

        /// <summary>
        /// Writes one log line for a local companion entry. The block field is always 0, and the
        /// hover fields are added only for kind 4.
        /// </summary>
        private void LogCompanionEntry(LocalCompanion entry, bool spawned)
        {
            LogBoth("COMPANION: key=" + entry.key +
                " kind=" + CompanionKindName(entry.kind) +
                " id=" + CompanionIdentity(entry) +
                " owner=" + CompanionOwnerSlot() +
                " spawned=" + (spawned ? 1 : 0) +
                " ends=" + companionRemovedKeys.Count +
                " local=" + companionLocalLive.Count +
                " clip=" + entry.clip +
                " frame=" + entry.frame +
                " angle=" + entry.angle +
                " block=0" +
                (entry.kind == 4
                    ? " hoverGun=" + entry.hoverTargetGunId +
                      " hoverSprite=" + entry.hoverSpriteId +
                      " aim=" + entry.hoverAim.ToString("F1") +
                      " rel=" + entry.hoverRelX.ToString("F2") + "," + entry.hoverRelY.ToString("F2") +
                      " hoverFlip=" + (entry.hoverFlipY ? 1 : 0) +
                      " creator=" + entry.hoverCreatorKind + ":" + entry.hoverCreatorIndex
                    : ""));
        }

        /// <summary>
        /// Writes one log line for a proxy. Physics bodies and colliders are counted on the live
        /// GameObject each time. Because Destroy is deferred, a line written right after
        /// BuildCompanionProxy can still count components that are about to be removed.
        /// </summary>
        private void LogCompanionProxy(CompanionProxy proxy)
        {
            if (proxy == null) { return; }
            LogBoth("COMPANION: key=" + proxy.key +
                " kind=" + CompanionKindName(proxy.kind) +
                " id=" + (proxy.kind == 4
                    ? "hover:" + proxy.hoverGunId + ":" + proxy.hoverCreatorKind + ":" + proxy.hoverCreatorIndex
                    : proxy.kind == 2 ? "orbital" : "actor") +
                " owner=" + proxy.slot +
                " spawned=" + (proxy.go != null ? 1 : 0) +
                " ends=" + companionDestroyed +
                " clip=" + proxy.wireClip +
                " frame=" + proxy.frame +
                " wireFrame=" + proxy.wireFrame +
                " angle=" + proxy.wireAngle +
                " clipName=" + (proxy.clip != null && !string.IsNullOrEmpty(proxy.clip.name)
                    ? proxy.clip.name : "none") +
                " physicsBodies=" + (proxy.go != null
                    ? proxy.go.GetComponentsInChildren<SpeculativeRigidbody>(true).Length : 0) +
                " colliders=" + (proxy.go != null
                    ? proxy.go.GetComponentsInChildren<Collider>(true).Length : 0) +
                " pos=(" + proxy.pos.x.ToString("F2") + "," + proxy.pos.y.ToString("F2") + ")" +
                (proxy.kind == 4
                    ? " hoverSprite=" + proxy.hoverSpriteId +
                      " aim=" + proxy.hoverAim.ToString("F1") +
                      " rel=" + proxy.hoverRelX.ToString("F2") + "," + proxy.hoverRelY.ToString("F2") +
                      " hoverFlip=" + (proxy.hoverFlipY ? 1 : 0)
                    : ""));
        }
    }
}
