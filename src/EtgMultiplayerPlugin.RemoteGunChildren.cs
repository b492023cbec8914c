/*
 * Builds and drives a render-only clone of gun-attached effects under a remote player's drawn gun
 * sprite, and relays gun lights between peers. For particles, AttachRemoteGunChildParticles clones
 * the template gun's particle system into an inactive stage, EnsureRemoteGunChildActivated turns
 * it on once any stripped components are gone and then keeps its parent checked, and
 * TickRemoteGunChildParticles emits a burst for each new fire or reload operation the peer
 * publishes. The tiered idle path maps the drawn sprite id to a tier and plays that tier's idle
 * clip. Failures add to per-record and global counters, and those that leave the stage unusable
 * retire the record, destroying its stage. Gun lights are sampled at the end of every frame and
 * sent when changed or due, while received frames are checked, only newer ones kept per slot and
 * gun index, and forwarded by the host to the other peers.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Takes the clone source from the template gun's particle controller, clones it under the
        /// drawn gun sprite, copies the controller's fire and reload burst sizes onto the record
        /// and adds a follower to the stage. Each early exit retires the record with its own reason
        /// string, so the log shows which stage failed. The stage is left inactive here;
        /// EnsureRemoteGunChildActivated turns it on.
        /// </summary>
        private void AttachRemoteGunChildParticles(
            RemoteGunChildPresentation record, Peer peer, RemoteGunVisual visual, Gun template)
        {
            GunParticleSystemController fxController = null;
            // An exception from the lookup is handled the same as a missing controller.
            try { fxController = template.GetComponent<GunParticleSystemController>(); }
            catch (System.Exception) { fxController = null; }
            if (fxController == null || fxController.TargetSystem == null)
            {
                // no planet source (stock gun, controller missing, or the
                // controller carries no target system): nothing to present.
                remoteGunChildIneligible++;
                record.failures++;
                RetireRemoteGunChildRecord(record, "planet-source-missing");
                return;
            }
            GameObject stage;
            int destroyed;
            // The stage is parented to visual.go's transform, the same transform
            // VerifyRemoteGunChildParent later requires as its parent; the slot in the name keeps
            // clones of different players apart in the hierarchy.
            if (!TryCreateRenderOnlyChild(
                    fxController.TargetSystem.gameObject, visual.go.transform,
                    "EtgmRemoteGunChild_" + record.slot, out stage, out destroyed))
            {
                remoteGunChildFailures++;
                record.failures++;
                RetireRemoteGunChildRecord(record, "planet-clone-failed");
                return;
            }
            // root is set before the particle check below, so a retire there still destroys this
            // stage.
            record.root = stage;
            record.destroyedBehaviours = destroyed;
            // The true argument includes inactive children, which is needed because the stage is
            // still inactive at this point.
            record.particles = stage.GetComponentInChildren<ParticleSystem>(true);
            record.particleRenderer = stage.GetComponentInChildren<ParticleSystemRenderer>(true);
            // Read from the source system rather than the clone, whose local pose was reset to
            // zero inside the wrapper.
            record.particleBaseLocal =
                fxController.TargetSystem.transform.localPosition;
            record.fireEnabled = fxController.DoesParticlesOnFire;
            record.fireMin = fxController.MinParticlesOnFire;
            record.fireMax = fxController.MaxParticlesOnFire;
            record.reloadEnabled = fxController.DoesParticlesOnReload;
            record.reloadMin = fxController.MinParticlesOnReload;
            record.reloadMax = fxController.MaxParticlesOnReload;
            // arm against the current operation: attaching mid-operation must
            // not Emit the burst of an operation already under way
            byte flags = peer.remoteOperationFlags;
            record.lastFireOperationId = peer.remoteOperationId;
            // Masked with the same 220 mask TickRemoteGunChildParticles applies, so the next tick
            // compares like with like and sees no change for the operation already in flight.
            record.lastFireFlags = (byte)(flags & 220);
            record.lastFireOverrideAddress = peer.remoteMuzzleOverrideAddress;
            // Storing the current id while the peer is in phase 2 blocks a burst for that reload;
            // otherwise 0 is stored, and since the tick ignores id 0, the next nonzero reload id
            // will emit.
            record.lastReloadOperationId = peer.remotePhase == 2
                ? peer.remoteOperationId : (ushort)0;
            if (record.particles == null)
            {
                remoteGunChildFailures++;
                record.failures++;
                RetireRemoteGunChildRecord(record, "planet-clone-incomplete");
                return;
            }
            // The follower receives the drawn sprite and the particle references; mode is set to 3
            // as given.
            EtgmRemoteGunChildFollower follower =
                stage.AddComponent<EtgmRemoteGunChildFollower>();
            follower.gunSprite = visual.sprite;
            follower.mode = 3;
            follower.particles = record.particles;
            follower.particleRenderer = record.particleRenderer;
            follower.particleTransform = stage.transform;
            follower.particleBaseLocal = record.particleBaseLocal;
            remoteGunChildAttached++;
            LogRemoteGunChild(record, "attached");
        }

        /// <summary>
        /// The first successful call activates the stage and checks its parent strictly; every
        /// later call only checks and repairs the parent. Without a root it does nothing, so
        /// retired records are harmless to tick.
        /// </summary>
        private void EnsureRemoteGunChildActivated(
            RemoteGunChildPresentation record, RemoteGunVisual visual)
        {
            if (record.root == null) return;
            if (!record.stageActivated)
            {
                // deferred one frame after attach so the components destroyed
                // on the clone are gone before it activates
                if (record.destroyedBehaviours > 0
                    && Time.frameCount == record.attachFrame) return;
                try
                {
                    record.root.SetActive(true);
                    record.stageActivated = true;
                }
                catch (System.Exception)
                {
                    // stageActivated stays false on a throw, so the next call retries the
                    // activation and counts another failure if it throws again.
                    remoteGunChildFailures++;
                    record.failures++;
                    return;
                }
                // initial is true here, so a parent mismatch found at activation retires instead
                // of repairing.
                VerifyRemoteGunChildParent(record, visual, true);
                return;
            }
            VerifyRemoteGunChildParent(record, visual, false);
        }

        /// <summary>
        /// Returns true while the stage sits directly under visual.go's transform. A mismatch
        /// counts a failure and logs; at activation the record is retired, later on the stage is
        /// reparented and kept if that works. A missing visual returns false without counting or
        /// retiring anything.
        /// </summary>
        private bool VerifyRemoteGunChildParent(
            RemoteGunChildPresentation record, RemoteGunVisual visual, bool initial)
        {
            if (record == null || record.root == null) return false;
            if (visual.go == null) return false;
            Transform sprite = visual.go.transform;
            if (record.root.transform.parent == sprite) return true;
            // the clone must never silently escape the gun sprite
            record.failures++;
            remoteGunChildFailures++;
            LogRemoteGunChild(record, initial ? "parent-drift-at-activate" : "parent-drift");
            if (initial)
            {
                RetireRemoteGunChildRecord(record, "parent-drift");
                return false;
            }
            // Unity's parent setter keeps the world pose, so the stage's local offsets can differ
            // from those set at creation.
            try { record.root.transform.parent = sprite; }
            catch (System.Exception)
            {
                RetireRemoteGunChildRecord(record, "parent-repair-failed");
                return false;
            }
            return true;
        }

        // ---- per-frame presentation ----

        private void TickRemoteGunChildIdleVfx(RemoteGunChildPresentation record)
        {
            // Keep-alive run each frame for an idle animator: it reactivates the stage, re-enables
            // the animator and restarts the default clip, each only when needed. Exceptions are
            // counted but the record is not retired, so the next frame tries again.
            if (record.root == null || record.idleAnimator == null) return;
            try
            {
                if (!record.root.activeSelf) record.root.SetActive(true);
                if (!record.idleAnimator.enabled) record.idleAnimator.enabled = true;
                if (!record.idleAnimator.IsPlaying(record.idleAnimator.DefaultClip))
                    record.idleAnimator.Play();
            }
            catch (System.Exception)
            {
                remoteGunChildFailures++;
                record.failures++;
            }
        }

        private void TickRemoteGunChildGunderfury(
            RemoteGunChildPresentation record, Gun template, RemoteGunVisual visual)
        {
            // Returns at once without a stage, an idle animator or a tiered controller on the
            // template.
            if (record.root == null || record.idleAnimator == null) return;
            GunderfuryController controller = null;
            try { controller = template.GetComponent<GunderfuryController>(); }
            catch (System.Exception) { controller = null; }
            if (controller == null) return;
            // Built once per record; BuildGunderfuryTierSpriteMap returns an empty map rather than
            // null when it cannot read the template, so an empty map is kept and every sprite then
            // goes unresolved.
            if (record.tierSpriteMap == null)
                record.tierSpriteMap = BuildGunderfuryTierSpriteMap(controller, template, record);
            int resolvedTier = -1;
            // The drawn sprite id selects the tier. Example: map {10→0, 22→1} with visual.spriteId
            // 22 resolves tier 1, which is then stored as the last known tier.
            bool resolved = record.tierSpriteMap != null
                && record.tierSpriteMap.TryGetValue(visual.spriteId, out resolvedTier);
            if (!resolved)
            {
                // sprite outside every tier: tier pass-through
                record.tierUnknown++;
                // Logged on the first miss and then every 120th, and LogRemoteGunChild adds its
                // own five-second throttle on top.
                if (record.tierUnknown == 1L || record.tierUnknown % 120 == 0)
                    LogRemoteGunChild(record, "tier-unresolved");
                // Until some sprite has resolved there is no tier to fall back on, so the stage is
                // hidden.
                if (!record.tierKnown)
                {
                    try { if (record.root.activeSelf) record.root.SetActive(false); }
                    catch (System.Exception) { remoteGunChildFailures++; }
                    return;
                }
                // Example: spriteId 57 is in no tier but tier 2 was seen before, so tier 2 is
                // applied again.
                resolvedTier = record.tier;
            }
            else
            {
                record.tier = resolvedTier;
                record.tierKnown = true;
            }
            ApplyGunderfuryTier(record, controller, resolvedTier);
        }

        private void ApplyGunderfuryTier(
            RemoteGunChildPresentation record, GunderfuryController controller, int tier)
        {
            // A tier outside the controller's list is ignored and leaves the current clip and
            // visibility as they are.
            if (controller == null || controller.tiers == null) return;
            if (tier < 0 || tier >= controller.tiers.Count) return;
            GunderfuryTier definition = controller.tiers[tier];
            string desired = definition != null && definition.IdleVFX != null
                ? definition.IdleVFX : string.Empty;
            // A tier with no idle clip hides the stage and records the empty clip; the log line is
            // written only when the clip changes, so staying on such a tier is silent.
            if (desired.Length == 0)
            {
                bool changed = desired != record.idleClip;
                record.idleClip = desired;
                try { if (record.root != null && record.root.activeSelf) record.root.SetActive(false); }
                catch (System.Exception) { remoteGunChildFailures++; }
                if (changed)
                    LogRemoteGunChild(record, "tier" + tier + "-no-idlevfx");
                return;
            }
            // Same clip as last applied: no restart, only making sure the animator is enabled and
            // the clip is playing.
            if (desired == record.idleClip)
            {
                if (desired.Length > 0 && record.root != null && record.root.activeSelf
                    && record.idleAnimator != null)
                {
                    // state-transition recovery: a poked idle clip can still be
                    // running when the form returns, so play() no-ops and the
                    // restart below never fires
                    try
                    {
                        if (!record.idleAnimator.enabled) record.idleAnimator.enabled = true;
                        if (!record.idleAnimator.IsPlaying(desired)) record.idleAnimator.Play(desired);
                    }
                    catch (System.Exception)
                    {
                        remoteGunChildFailures++;
                        record.failures++;
                    }
                }
                return;
            }
            // Recorded before the play, so the next frame on this tier takes the same-clip branch
            // above.
            record.idleClip = desired;
            try
            {
                if (record.root != null && !record.root.activeSelf) record.root.SetActive(true);
                if (!record.idleAnimator.enabled) record.idleAnimator.enabled = true;
                // A null result means the idle animator has no clip by this name; a failure is
                // counted and nothing is played.
                if (record.idleAnimator.GetClipByName(desired) == null)
                {
                    record.failures++;
                    remoteGunChildFailures++;
                    LogRemoteGunChild(record, "tier" + tier + "-clip-missing");
                    return;
                }
                record.idleAnimator.Play(desired);
            }
            catch (System.Exception)
            {
                remoteGunChildFailures++;
                record.failures++;
                LogRemoteGunChild(record, "tier" + tier + "-play-failed");
            }
        }

        // sprite id -> tier index, built from each tier form's animation clips
        // whose frames use the template gun's sprite collection. A sprite
        // listed by several tiers keeps the first tier that lists it
        private System.Collections.Generic.Dictionary<int, int> BuildGunderfuryTierSpriteMap(
            GunderfuryController controller, Gun template, RemoteGunChildPresentation record)
        {
            // Library and collection come from the template gun, while clip names come from each
            // tier's form gun looked up by GunID; a tier whose form gun is missing or not a Gun
            // adds nothing. Example: tier 0's idle clip and tier 1's shoot clip both use sprite
            // 10, so map[10] is 0 and each tier-1 frame showing it adds to tierAmbiguous.
            System.Collections.Generic.Dictionary<int, int> map =
                new System.Collections.Generic.Dictionary<int, int>();
            if (controller == null || controller.tiers == null || template == null) return map;
            tk2dSpriteAnimation library = null;
            tk2dSpriteCollectionData collection = null;
            try
            {
                if (template.spriteAnimator != null)
                    library = template.spriteAnimator.Library;
                if (template.sprite != null)
                    collection = template.sprite.Collection;
            }
            catch (System.Exception) { }
            for (int tier = 0; tier < controller.tiers.Count; tier++)
            {
                GunderfuryTier definition = controller.tiers[tier];
                Gun formGun = null;
                try
                {
                    if (definition != null)
                        formGun = PickupObjectDatabase.GetById(definition.GunID) as Gun;
                }
                catch (System.Exception) { formGun = null; }
                if (formGun == null) continue;
                tk2dSpriteAnimator formAnimator = null;
                try { formAnimator = formGun.spriteAnimator; } catch (System.Exception) { formAnimator = null; }
                // Each named animation of the form gun is scanned; unset names are skipped by the
                // callee.
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.idleAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.shootAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.reloadAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.emptyReloadAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.finalShootAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.chargeAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.dischargeAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.emptyAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.introAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.dodgeAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.criticalFireAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.outOfAmmoAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.enemyPreFireAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.alternateIdleAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.alternateShootAnimation, tier, record);
                AddGunderfuryTierClipFrames(map, library, formAnimator, collection, formGun.alternateReloadAnimation, tier, record);
            }
            return map;
        }

        private static void AddGunderfuryTierClipFrames(
            System.Collections.Generic.Dictionary<int, int> map,
            tk2dSpriteAnimation library, tk2dSpriteAnimator formAnimator,
            tk2dSpriteCollectionData collection, string clipName, int tier,
            RemoteGunChildPresentation record)
        {
            // A null map or an unset clip name contributes nothing.
            if (map == null || string.IsNullOrEmpty(clipName)) return;
            tk2dSpriteAnimationClip clip = null;
            try
            {
                // The template's library is searched first and the form gun's animator only when
                // that finds nothing, so a clip name present in both resolves to the template's
                // clip.
                if (library != null) clip = library.GetClipByName(clipName);
                if (clip == null && formAnimator != null) clip = formAnimator.GetClipByName(clipName);
            }
            catch (System.Exception) { clip = null; }
            if (clip == null || clip.frames == null) return;
            for (int i = 0; i < clip.frames.Length; i++)
            {
                tk2dSpriteAnimationFrame frame = clip.frames[i];
                // Frames with no entry or with a sprite id below 0 or above TrapOwnerFamily are
                // skipped.
                if (frame == null || frame.spriteId < 0 || frame.spriteId > TrapOwnerFamily) continue;
                // Sprite ids only mean something within one collection, so frames pointing at a
                // collection other than the template's are skipped; frames with no collection, or
                // any frame when the template collection is unknown, are accepted.
                if (collection != null && frame.spriteCollection != null
                    && !object.ReferenceEquals(frame.spriteCollection, collection)) continue;
                int owner;
                if (map.TryGetValue(frame.spriteId, out owner))
                {
                    // Only a different tier counts as ambiguous; a sprite repeated within the same
                    // tier's clips does not.
                    if (owner != tier && record != null) record.tierAmbiguous++;
                }
                else map[frame.spriteId] = tier;
            }
        }

        // particles emit once per new fire operation and once per new reload
        // operation id. When quality disallows them the operation is still
        // consumed without emitting
        private void TickRemoteGunChildParticles(RemoteGunChildPresentation record, Peer peer)
        {
            // Returns without a stage or particle system. A throw while reactivating or restarting
            // returns before the operation checks, so tracking fields stay unchanged and an
            // operation seen meanwhile is still new on the next tick.
            if (record.root == null || record.particles == null) return;
            try
            {
                if (!record.root.activeSelf) record.root.SetActive(true);
                if (!record.particles.isPlaying) record.particles.Play();
            }
            catch (System.Exception)
            {
                remoteGunChildFailures++;
                record.failures++;
                return;
            }
            // Quality is read once per tick and applies to both the fire and the reload check.
            bool qualityAllows = PlanetQualityAllows();
            byte flags = peer.remoteOperationFlags;
            byte fireBits = (byte)(flags & 220);
            // Bit 4 must be set, and a fire counts as new when the operation id, the bits under
            // mask 220 or the muzzle override address differ from the last ones recorded.
            if ((flags & 4) != 0
                && (peer.remoteOperationId != record.lastFireOperationId
                    || fireBits != record.lastFireFlags
                    || peer.remoteMuzzleOverrideAddress
                        != record.lastFireOverrideAddress))
            {
                // Tracking is updated before the emission check, so a fire seen while disabled or
                // at low quality is consumed and never replayed later.
                record.lastFireOperationId = peer.remoteOperationId;
                record.lastFireFlags = fireBits;
                record.lastFireOverrideAddress = peer.remoteMuzzleOverrideAddress;
                if (record.fireEnabled && qualityAllows)
                {
                    // The top two flag bits give the burst count. Example: flags 68 has bit 4 set
                    // and (68 & 192) >> 6 = 1, so 2 bursts; flags 196 gives 3 + 1 = 4 bursts. The
                    // clamps keep the count between 1 and 4.
                    int repeats = ((flags & 192)
                        >> 6) + 1;
                    if (repeats < 1) repeats = 1;
                    if (repeats > 4) repeats = 4;
                    for (int r = 0; r < repeats; r++)
                    {
                        EmitPlanetParticles(record, record.fireMin, record.fireMax);
                        record.fires++;
                        remoteGunChildFires++;
                    }
                }
            }
            // A reload emits once for each new nonzero operation id seen in phase 2; the id is
            // consumed whether or not it emits, as with fire.
            if (peer.remotePhase == 2
                && peer.remoteOperationId != 0
                && peer.remoteOperationId != record.lastReloadOperationId)
            {
                record.lastReloadOperationId = peer.remoteOperationId;
                if (record.reloadEnabled && qualityAllows)
                {
                    EmitPlanetParticles(record, record.reloadMin, record.reloadMax);
                    record.reloads++;
                    remoteGunChildReloads++;
                }
            }
        }

        private void EmitPlanetParticles(
            RemoteGunChildPresentation record, int min, int max)
        {
            if (record == null || record.particles == null) return;
            try
            {
                // The int overload of Random.Range excludes its upper bound, so max + 1 makes the
                // range inclusive. Example: min 2, max 5 gives 2 to 5 particles; min 0, max 0
                // gives 0, which emits nothing and adds nothing to the counters.
                int count = UnityEngine.Random.Range(min, max + 1);
                if (count <= 0) return;
                record.particles.Emit(count);
                record.emits += count;
                remoteGunChildEmits += count;
            }
            catch (System.Exception)
            {
                remoteGunChildFailures++;
                record.failures++;
            }
        }

        /// <summary>
        /// Allows particles only at MEDIUM or HIGH shader quality; a missing options object or an
        /// exception reads as not allowed, so bursts are then consumed silently.
        /// </summary>
        private static bool PlanetQualityAllows()
        {
            try
            {
                if (GameManager.Options == null) return false;
                GameOptions.GenericHighMedLowOption quality =
                    GameManager.Options.ShaderQuality;
                return quality == GameOptions.GenericHighMedLowOption.MEDIUM
                    || quality == GameOptions.GenericHighMedLowOption.HIGH;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        // ---- teardown / observability ----

        private void RetireRemoteGunChildPresentation(int slot)
        {
            RemoteGunChildPresentation record;
            if (!remoteGunChildPresentations.TryGetValue(slot, out record)) return;
            // Removed before the record is torn down, so the log line written during retirement
            // describes this slot as child=none.
            remoteGunChildPresentations.Remove(slot);
            RetireRemoteGunChildRecord(record, "retired");
        }

        private void RetireRemoteGunChildRecord(RemoteGunChildPresentation record, string reason)
        {
            // Destroys the stage and clears every reference the tick methods check, so later ticks
            // on this record return early. Counters and identity fields stay, which lets the log
            // line report totals. The record is not removed from remoteGunChildPresentations here;
            // only RetireRemoteGunChildPresentation does that.
            if (record == null) return;
            if (record.root != null)
            {
                try { UnityEngine.Object.Destroy(record.root); }
                catch (System.Exception) { }
            }
            record.root = null;
            record.stageActivated = false;
            record.idleAnimator = null;
            record.idleSprite = null;
            record.particles = null;
            record.particleRenderer = null;
            record.tierSpriteMap = null;
            remoteGunChildRetired++;
            LogRemoteGunChild(record, reason);
        }

        private void RetireAllRemoteGunChildPresentations(string reason)
        {
            // Returns before the scratch copy and the log line when nothing is held.
            if (remoteGunChildPresentations.Count == 0) return;
            // Slots are copied to a scratch list first because RetireRemoteGunChildPresentation
            // removes entries, and changing a Dictionary during foreach throws
            // InvalidOperationException.
            scratchGunChildSlots.Clear();
            foreach (System.Collections.Generic.KeyValuePair<int, RemoteGunChildPresentation> pair
                in remoteGunChildPresentations)
                scratchGunChildSlots.Add(pair.Key);
            for (int i = 0; i < scratchGunChildSlots.Count; i++)
                RetireRemoteGunChildPresentation(scratchGunChildSlots[i]);
            LogBoth("REMOTE-GUN-CHILD retire-all " + reason);
        }

        // inactive wrapper under parent, posed like the source; the source is
        // cloned into it with reset locals and stripped to render components
        private bool TryCreateRenderOnlyChild(
            GameObject source, Transform parent, string name,
            out GameObject stage, out int destroyed)
        {
            // Outputs are reset first so every false return leaves stage null and destroyed 0.
            stage = null;
            destroyed = 0;
            if (source == null || parent == null) return false;
            GameObject wrapper = null;
            try
            {
                Transform sourceTransform = source.transform;
                wrapper = new GameObject(name);
                // The wrapper takes the source's local position, rotation and scale relative to
                // the new parent, so it sits on the drawn gun where the source sat on the
                // template.
                wrapper.transform.parent = parent;
                wrapper.transform.localPosition = sourceTransform.localPosition;
                wrapper.transform.localRotation = sourceTransform.localRotation;
                wrapper.transform.localScale = sourceTransform.localScale;
                // Deactivated before cloning: an object instantiated under an inactive parent is
                // not active in the hierarchy, so its scripts get no Awake or OnEnable before they
                // are stripped.
                wrapper.SetActive(false);
                GameObject clone = UnityEngine.Object.Instantiate<GameObject>(
                    source, wrapper.transform);
                if (clone == null)
                {
                    UnityEngine.Object.Destroy(wrapper);
                    return false;
                }
                clone.name = name;
                // The clone's locals are reset so the wrapper alone carries the pose.
                clone.transform.localPosition = Vector3.zero;
                clone.transform.localRotation = Quaternion.identity;
                clone.transform.localScale = Vector3.one;
                // Stripped while still inactive; the count decides whether
                // EnsureRemoteGunChildActivated waits a frame.
                destroyed = StripNativeKillerComponents(clone);
                stage = wrapper;
                return true;
            }
            catch (System.Exception)
            {
                // Any throw destroys the partly built wrapper so nothing is left under the gun
                // sprite.
                if (wrapper != null)
                {
                    try { UnityEngine.Object.Destroy(wrapper); }
                    catch (System.Exception) { }
                }
                stage = null;
                return false;
            }
        }

        // disables and destroys every component not needed for rendering;
        // returns how many were destroyed
        private static int StripNativeKillerComponents(GameObject root)
        {
            // Walks the root and all children, inactive ones included. Behaviours are disabled
            // first because Object.Destroy only takes effect at the end of the frame, while
            // disabling stops them at once. A component whose removal throws is left in place and
            // not counted.
            if (root == null) return 0;
            int count = 0;
            Component[] components = root.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (component == null) continue;
                if (RenderOnlyChildComponentKept(component)) continue;
                try
                {
                    Behaviour behaviour = component as Behaviour;
                    if (behaviour != null) behaviour.enabled = false;
                    UnityEngine.Object.Destroy(component);
                    count++;
                }
                catch (System.Exception) { }
            }
            return count;
        }

        private static bool RenderOnlyChildComponentKept(Component component)
        {
            // Kept types are the transform and what drawing needs: renderers
            // (ParticleSystemRenderer and MeshRenderer among them), mesh filters, particle systems
            // and the tk2d sprite, animator and attach-point components. Everything else returns
            // false and is destroyed.
            if (component == null) return false;
            if (component is Transform) return true;
            if (component is Renderer) return true;
            if (component is MeshFilter) return true;
            if (component is ParticleSystem) return true;
            if (component is tk2dSpriteAnimator) return true;
            if (component is tk2dBaseSprite) return true;
            if (component is tk2dSpriteAttachPoint) return true;
            return false;
        }

        private string DescribeRemoteGunChild(int slot)
        {
            RemoteGunChildPresentation record;
            if (!remoteGunChildPresentations.TryGetValue(slot, out record) || record == null)
                return "child=none";
            // One-line status: kind, gun id, whether the stage was activated and is visible, the
            // tier or "-" when none is known, the idle clip, then ticks, unresolved and ambiguous
            // tier counts, fires, reloads, emitted particles and failures.
            return "child=k" + record.kind
                + ":gun" + record.gunId
                + ":stage" + (record.stageActivated ? 1 : 0)
                + ":vis" + (record.root != null && record.root.activeSelf ? 1 : 0)
                + ":tier" + (record.tierKnown ? record.tier.ToString() : "-")
                + ":clip" + (string.IsNullOrEmpty(record.idleClip) ? "-" : record.idleClip)
                + ":tk" + record.ticks
                + ":unk" + record.tierUnknown
                + ":amb" + record.tierAmbiguous
                + ":fire" + record.fires
                + ":rel" + record.reloads
                + ":emit" + record.emits
                + ":fail" + record.failures;
        }

        private void LogRemoteGunChild(RemoteGunChildPresentation record, string reason)
        {
            if (record == null) return;
            try
            {
                float now = Time.unscaledTime;
                // At most one line per record every five seconds of unscaled time; logAt 0 means
                // never logged. Suppressed reasons are dropped, so a retire shortly after an
                // attach line may not appear.
                if (record.logAt > 0f && now - record.logAt < 5f) return;
                record.logAt = now;
                LogBoth("REMOTE-GUN-CHILD slot" + record.slot + " " + reason
                    + " " + DescribeRemoteGunChild(record.slot));
            }
            catch (System.Exception) { }
        }

        // anchor for effects on a remote player's drawn gun: true only when the
        // drawn gun matches the requested gun and the published descriptor;
        // visible reports whether the gun is currently on screen
        private bool TryGetRemoteGunEffectAnchor(
            int slot, bool secondary, ushort gunId, ushort equipmentRevision,
            out Transform anchor, out bool visible)
        {
            // anchor is assigned before the descriptor check, so on a false return it may still be
            // set; only the return value says the anchor is usable.
            anchor = null;
            visible = false;
            RemoteGunVisual visual;
            System.Collections.Generic.Dictionary<int, RemoteGunVisual> visuals =
                secondary ? remoteSecondaryGunVisuals : remoteGunVisuals;
            // The drawn visual must exist, be draw-ready and show the requested gun.
            if (!visuals.TryGetValue(slot, out visual)
                || visual.go == null || visual.sprite == null
                || !visual.drawReady || visual.gunId != gunId) return false;
            anchor = visual.go.transform;
            // overlay refresh is async: the published equipment revision must
            // agree or the installed gun may be the previous one
            RemoteWeaponDescriptor w = DescriptorFor(slot);
            // For the secondary gun, bit 1 of secondaryFlags must be set and the secondary id must
            // match.
            if (w == null || w.equipmentRevision != equipmentRevision
                || (secondary
                    ? ((w.secondaryFlags & 1) == 0 || w.secondaryGunId != gunId)
                    : w.gunId != gunId)) return false;
            // On screen means active in the hierarchy with the sprite renderer enabled; a matched
            // but hidden gun still returns true.
            visible = visual.go.activeInHierarchy && visual.sprite.renderer.enabled;
            return true;
        }

        private void InstallGunLightHooks(Harmony harmony)
        {
            // Starts the end-of-frame sampling loop on this plugin.
            StartCoroutine(CaptureGunLightFrames());
        }

        private System.Collections.IEnumerator CaptureGunLightFrames()
        {
            // One WaitForEndOfFrame is reused for every frame. Frames are skipped before the
            // session starts, while recovery is blocked and during level loads; when local vitals
            // are not ready the sample runs with no owner, which yields frames without a light.
            var end = new WaitForEndOfFrame();
            while (true)
            {
                yield return end;
                if (!sessionStarted || ClientRecoveryBlocked
                    || GameManager.Instance.IsLoadingLevel)
                    continue;
                SampleGunLight(LocalVitalsReady()
                    ? GameManager.Instance.PrimaryPlayer : null);
            }
        }

        private void SampleGunLight(PlayerController owner)
        {
            // Index 0 is the primary gun and 1 the secondary, each with its own entry in
            // gunLightSources.
            for (int index = 0; index < 2; index++)
            {
                Gun gun = owner == null ? null
                    : index == 0 ? owner.CurrentGun : owner.CurrentSecondaryGun;
                GunLightWire.Frame candidate = CaptureGunLight(
                    owner, gun, index != 0);
                GunLightSource previous = gunLightSources[index];
                bool enabled = (candidate.Flags & 1) != 0;
                // A frame without a light is sent only after something was sent for that index, so
                // a gun that never had a light sends nothing.
                if (!enabled && !previous.Sent) continue;
                // gun is non-null here: CaptureGunLight sets bit 1 only after checking the gun and
                // its light.
                Light active = enabled ? gun.light : null;
                // Any change in the light object, flags, gun id or equipment revision sends at
                // once; otherwise the frame waits for NextSample.
                bool changed = !previous.Sent || previous.Light != active
                    || previous.Frame.Flags != candidate.Flags
                    || previous.Frame.GunId != candidate.GunId
                    || previous.Frame.EquipmentRevision
                        != candidate.EquipmentRevision;
                if (!changed && Time.unscaledTime < previous.NextSample)
                    continue;
                // Clients stamp their own slot and the host stamps slot 0; unchecked lets the
                // sequence and tick counters wrap instead of throwing.
                candidate.Slot = IsClient ? mySlot : (byte)0;
                candidate.Sequence = unchecked(++gunLightSequence);
                candidate.SourceTick = unchecked((uint)System.Environment.TickCount);
                byte[] encodedLight = GunLightWire.Encode(
                    candidate, WireRevision);
                // Clients send to the host over manualPeer; the host broadcasts to everyone.
                if (IsClient) SendWorldPacket(encodedLight, manualPeer);
                else BroadcastWorldPacket(encodedLight);
                previous.Sent = true;
                previous.Light = active;
                previous.Frame = candidate;
                // a present light resamples quickly; an absent one only
                // repeats at heartbeat cadence
                previous.NextSample = Time.unscaledTime
                    + (enabled ? 0.05f : 1f);
            }
        }

        private GunLightWire.Frame CaptureGunLight(PlayerController owner,
            Gun gun, bool secondary)
        {
            // The defaults describe no light: only bit 4 when secondary, the TrapOwnerFamily gun
            // id and the local equipment revision. This frame is returned as is when there is no
            // gun or light, the gun is not under the owner's transform, or the gun has no wire id;
            // gun is checked first, so owner.transform is not reached when no owner is passed.
            var frame = new GunLightWire.Frame {
                Flags = secondary ? (byte)4 : (byte)0,
                GunId = TrapOwnerFamily,
                EquipmentRevision = localEquipmentRevision
            };
            if (gun == null || gun.light == null
                || !gun.transform.IsChildOf(owner.transform))
                return frame;
            frame.GunId = ToWireGunId(gun.PickupObjectId);
            if (frame.GunId == TrapOwnerFamily) return frame;
            Light source = gun.light;
            Transform light = source.transform;
            Vector3 scale = light.lossyScale;
            Vector3 gunScale = gun.transform.lossyScale;
            // Bit 1 marks a light present; bit 2 adds that it is enabled and active in the
            // hierarchy.
            frame.Flags |= 1;
            if (source.enabled && source.gameObject.activeInHierarchy)
                frame.Flags |= 2;
            // Position and rotation are taken relative to the gun so the receiver can place the
            // light on its own copy of that gun.
            frame.Position = gun.transform.InverseTransformPoint(light.position);
            frame.Rotation = Quaternion.Inverse(gun.transform.rotation)
                * light.rotation;
            // Scale is the light's world scale divided per axis by the gun's. Example: light (2,
            // 2, 1) over gun (-1, 1, 1) gives (-2, 2, 1).
            frame.Scale = new Vector3(scale.x / gunScale.x,
                scale.y / gunScale.y, scale.z / gunScale.z);
            frame.Depth = light.position.z - light.position.y;
            frame.Layer = (byte)source.gameObject.layer;
            frame.Type = source.type;
            frame.Shadows = source.shadows;
            frame.RenderMode = source.renderMode;
            frame.CullingMask = source.cullingMask;
            frame.Color = source.color;
            frame.Intensity = source.intensity;
            frame.Range = source.range;
            frame.SpotAngle = source.spotAngle;
            frame.BounceIntensity = source.bounceIntensity;
            return frame;
        }

        private void HandleGunLightUplink(byte[] packet, Peer connection)
        {
            // Host side: byte 5 must equal the sender's assigned slot and the envelope binding
            // must match before ReceiveGunLight runs; by short-circuiting, a frame failing either
            // check is never applied or forwarded.
            if (packet[5] != connection.assignedSlot
                || currentEnvelopeBinding != connection.originBinding
                || !ReceiveGunLight(packet)) return;
            // Accepted frames are rewrapped with the host floor counter and the sender's binding
            // and sent to every other peer holding a slot above 0; the sender does not get its own
            // frame back.
            byte[] origin = WrapPoseForOrigin(packet,
                unchecked((ushort)hostFloorCounter), connection.originBinding);
            foreach (Peer other in peers.Values)
                if (!ReferenceEquals(other, connection) && other.assignedSlot > 0)
                    SendTo(origin, other.handle);
        }

        private bool ReceiveGunLight(byte[] packet)
        {
            // Rejects frames claiming this machine's own slot (its own slot on a client, 0 on the
            // host), from an unknown sender, or from a sender bound to another envelope.
            GunLightWire.Frame frame = GunLightWire.ReadValidated(packet);
            Peer sender = PlayerShotPeer(frame.Slot);
            if (frame.Slot == (IsClient ? mySlot : 0) || sender == null
                || sender.originBinding != currentEnvelopeBinding)
                return false;
            // Gun ids are translated only for frames carrying a light; one that cannot be mapped
            // rejects the frame.
            if ((frame.Flags & 1) != 0)
            {
                frame.GunId = FromWireGunId(frame.GunId);
                if (frame.GunId == TrapOwnerFamily) return false;
            }
            // Bit 4 picks the primary or secondary view for that slot.
            int index = (frame.Flags & 4) == 0 ? 0 : 1;
            GunLightView current = gunLightViews[frame.Slot, index];
            // A missing view or one from another binding is replaced, clearing the old visual, and
            // the new view takes the first frame whatever its sequence; otherwise a frame with an
            // equal or older sequence is dropped.
            if (current == null || current.Binding != currentEnvelopeBinding)
            {
                if (current != null) current.Visual.Clear();
                current = gunLightViews[frame.Slot, index]
                    = new GunLightView { Binding = currentEnvelopeBinding };
            }
            else if ((int)(frame.Sequence - current.Frame.Sequence) <= 0)
                return false;
            current.Frame = frame;
            // A frame without a light clears the visual but is still stored and counts as
            // accepted, so the host forwards it.
            if ((frame.Flags & 1) == 0)
                current.Visual.Clear();
            return true;
        }
    }
}
