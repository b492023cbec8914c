/*
 * Replays enemy deaths on this side and carries the reliable stream that delivers death packets to
 * clients. ReplayEnemyDeathVisuals reserves a retiring-visual entry keyed by the body's instance
 * id, spawns the death particles and starts a death coroutine tracked in activeEnemyDeaths.
 * BuildNativeCorpse spawns corpse debris and records it in corpseObjects, which
 * ReleaseNativeCorpses later empties. On the client, OfferDeathPacketToStream parks packets by
 * sequence, ConsumeDeathHoldInOrder releases them in order, TickDeathStreamGap recovers a lost
 * head, and SendDeathAckIfDue reports progress; the host stores those acks and resends retained
 * packets past them. ClearDeathFx and ClearDeathStreamState reset this shared state.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using HutongGames.PlayMaker;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Starts the local death presentation for a replicated enemy. The body's instance id keys
        /// both the retiring-visual reservation and the activeEnemyDeaths entry, so later cleanup
        /// can find the running coroutine by that id.
        /// </summary>
        private void ReplayEnemyDeathVisuals(EnemyState st, EnemyDeathDescriptor? descriptor)
        {
            // With no usable body there is no instance id, so the retiring entry is disposed under
            // id 0 as a missing entry and nothing is replayed.
            if (st == null || st.actor == null || st.actor.gameObject == null)
            {
                retiringVisuals.Dispose(0, RetiringVisualReason.MissingEntry, Time.unscaledTime);
                return;
            }
            AIActor actor = st.actor;
            int instanceId = actor.gameObject.GetInstanceID();
            // Reserve before any cleanup; a rejected admission skips the replay.
            if (!retiringVisuals.Begin(instanceId, Time.unscaledTime))
            {
                // A refused reservation returns before any state is touched, leaving the actor
                // exactly as it was.
                return;
            }
            // Any exception in the steps below is logged; the id is then removed from
            // activeEnemyDeaths, the body is destroyed and the reservation is disposed, so a
            // failed replay leaves no half-tracked death behind.
            try
            {
                if (st.replica != null && st.replica.rootPlayback != null)
                {
                    // The replica's root playback is restored first, so the material and outline
                    // changes below are applied on top of the restored presentation.
                    st.replica.rootPlayback.Restore();
                }
                // The body counts as a displacer image when IsDisplacerImage says so, or when bit
                // 8 of the descriptor flags is set. A missing descriptor only drops the second
                // source.
                bool displacerImage = IsDisplacerImage(st, actor) || (descriptor.HasValue && (descriptor.Value.flags & 8) != 0);
                // Only actors with this guid go through the fade, outline and shadow reset.
                // IsDisplacerImage checks the same guid.
                if (st.guid == "45192ff6d6cb43ed8f1a874ab6bef316")
                {
                    Material bodyMaterial = OwnedPresentationMaterial.Get(actor.renderer, false);
                    if (bodyMaterial != null)
                    {
                        // Sets the fade property to 0 on the body's own material; a null material
                        // skips the step.
                        bodyMaterial.SetFloat(DisplacerFadeProperty, 0f);
                    }
                    actor.sprite.usesOverrideMaterial = false;
                    // Image bodies skip the outline block, so only the real body gets outlines
                    // switched on and recolored.
                    if (!displacerImage)
                    {
                        actor.SetOutlines(true);
                        tk2dSprite[] outlineSprites = SpriteOutlineManager.GetOutlineSprites(actor.sprite);
                        // The outline array can be empty, or its first slot can be null; either
                        // case leaves the outline material untouched.
                        if (outlineSprites.Length != 0 && outlineSprites[0] != null)
                        {
                            Material outlineMaterial = OwnedPresentationMaterial.Get(outlineSprites[0].renderer, false);
                            if (outlineMaterial != null)
                            {
                                outlineMaterial.SetColor("_OverrideColor", new Color(0f, 11f, 33f, 1f));
                                outlineMaterial.EnableKeyword(DisplacerOutlineKeyword);
                                outlineMaterial.DisableKeyword("INCLUDE_INTERIOR");
                            }
                        }
                    }
                    // The shadow's alpha is forced to 1 while its RGB is kept.
                    if (actor.ShadowObject != null)
                    {
                        tk2dSprite shadow = actor.ShadowObject.GetComponent<tk2dSprite>();
                        if (shadow != null)
                        {
                            Color shadowColor = shadow.color;
                            shadowColor.a = 1f;
                            shadow.color = shadowColor;
                        }
                    }
                }
                // The replay is counted before the particles are spawned, so this counter grows
                // even when PresentDeathParticles reports a missing effect.
                deathFxReplays++;
                PresentDeathParticles(actor, descriptor);
                if (descriptor.HasValue) { deathDescriptorsApplied++; }
                EnemyDeathPlayback playback = new EnemyDeathPlayback { body = actor.gameObject };
                // The coroutine is created before the playback is registered, so ClearDeathFx can
                // always stop the routine stored on any registered entry.
                playback.routine = PlayDeathAnimationThenCorpse(actor, st.guid, instanceId, descriptor, st.wireId, displacerImage);
                activeEnemyDeaths.Add(instanceId, playback);
                StartCoroutine(playback.routine);
            }
            catch (Exception ex) { LogBoth("death fx replay failed: " + ex.Message); activeEnemyDeaths.Remove(instanceId); if (actor != null && actor.gameObject != null) UnityEngine.Object.Destroy(actor.gameObject); retiringVisuals.Dispose(instanceId, RetiringVisualReason.MissingEntry, Time.unscaledTime); }
        }

        // A displacer image is flagged on the wire or carries a local
        // DisplacedImageController.
        private static bool IsDisplacerImage(EnemyState state, AIActor actor)
        {
            return state != null && state.guid == "45192ff6d6cb43ed8f1a874ab6bef316" &&
                (state.displacerImage || (actor != null && actor.GetComponent<DisplacedImageController>() != null));
        }

        /// <summary>
        /// Spawns up to two visual effects: the health haver's own death effect, then an ember
        /// burst that only fire deaths get. Each outcome raises a spawned or missing/skipped
        /// counter.
        /// </summary>
        private void PresentDeathParticles(AIActor actor, EnemyDeathDescriptor? descriptor)
        {
            // A null actor counts as a missing effect and also skips the ember step.
            if (actor == null) { deathEffectMissing++; return; }
            // 1. The native death effect.
            try
            {
                if (actor.healthHaver != null && actor.healthHaver.deathEffect != null)
                {
                    // Spawned at the actor's position with no rotation; an exception is counted as
                    // missing rather than thrown.
                    SpawnManager.SpawnVFX(actor.healthHaver.deathEffect, actor.transform.position, Quaternion.identity);
                    deathEffectSpawned++;
                }
                else { deathEffectMissing++; }
            }
            catch (Exception) { deathEffectMissing++; }

            // 2. The fire-cause ember burst, gated on high shader quality;
            //    the cause comes from the descriptor.
            bool fire = descriptor.HasValue && (descriptor.Value.causeFlags & 2) != 0;
            if (!fire || GameManager.Options.ShaderQuality != GameOptions.GenericHighMedLowOption.HIGH)
            {
                deathEmberBurstsSkipped++;
                return;
            }
            try
            {
                SpeculativeRigidbody body = actor.specRigidbody;
                // Without a hitbox collider there is no area to fill, so the burst is counted as
                // skipped.
                if (body == null || body.HitboxPixelCollider == null) { deathEmberBurstsSkipped++; return; }
                Vector2 bottomLeft = body.HitboxPixelCollider.UnitBottomLeft;
                Vector2 topRight = body.HitboxPixelCollider.UnitTopRight;
                // The particle count scales with hitbox area at 75 per square unit. For example, a
                // 2 by 1.5 unit box gives 3 × 75 = 225 particles, while a 0.1 by 0.1 box gives
                // 0.75, which truncates to 0 and is raised to 1 by Mathf.Max.
                float unitArea = (topRight.x - bottomLeft.x) * (topRight.y - bottomLeft.y);
                GlobalSparksDoer.DoRandomParticleBurst(Mathf.Max(1, (int)(75f * unitArea)),
                    bottomLeft, topRight, new Vector3(1f, 1f, 0f), 120f, 0.75f, null, null, null, GlobalSparksDoer.SparksType.EMBERS_SWIRLING);
                deathEmberBursts++;
            }
            catch (Exception) { deathEmberBurstsSkipped++; }
        }

        /// <summary>
        /// Spawns the actor's corpse prefab as debris, styles it and registers it. Returns false
        /// when there is no prefab or the spawn fails; returns true once the corpse is in
        /// corpseObjects and has a follower registered under entityId.
        /// </summary>
        private bool BuildNativeCorpse(AIActor actor, tk2dBaseSprite body, string guid, ushort entityId, EnemyDeathDescriptor? descriptor)
        {
            if (actor == null || actor.CorpseObject == null) { deathFxCorpseNoPrefab++; return false; }
            GameObject corpseObj = null;
            // A spawn exception is logged and returns false without touching the no-prefab
            // counter.
            try { corpseObj = SpawnManager.SpawnDebris(actor.CorpseObject, actor.transform.position, Quaternion.identity); }
            catch (Exception ex) { LogBoth("native corpse spawn failed: " + ex.Message); return false; }
            if (corpseObj == null) { deathFxCorpseNoPrefab++; return false; }
            corpseObj.name = "EtgmCorpse_" + guid;
            DebrisObject debris = corpseObj.GetComponent<DebrisObject>();
            // Corpse debris gets Critical priority while any CorpseExplodeActiveItem flag is set;
            // failures here are ignored.
            try { if (debris != null) { debris.IsCorpse = true; if (PassiveItem.IsFlagSetAtAll(typeof(CorpseExplodeActiveItem))) { debris.Priority = EphemeralObject.EphemeralPriority.Critical; } } }
            catch (Exception) {}
            // The Contains check keeps a corpse from being listed twice in the global corpse list.
            try { if (!StaticReferenceManager.AllCorpses.Contains(corpseObj)) StaticReferenceManager.AllCorpses.Add(corpseObj); }
            catch (Exception) {}
            CorpseSpawnController controller = corpseObj.GetComponent<CorpseSpawnController>();
            try { if (controller != null) { controller.Init(actor); } }
            catch (Exception) {}
            tk2dSprite sprite = corpseObj.GetComponent<tk2dSprite>();
            // When the prefab has a CorpseSpawnController, the body's material is preserved onto
            // the corpse sprite and the manual styling below is skipped.
            if (controller != null && sprite != null && body != null)
            {
                OwnedPresentationMaterial.PreserveBorrowedMaterial(body.renderer, sprite.renderer);
            }
            // colored stays true unless a tint is applied. It decides whether the black fade runs
            // further down, so a tinted corpse keeps its tint.
            bool colored = true;
            // Without a controller, the corpse copies the body's current frame and flip, so it
            // shows the pose the body died in.
            if (controller == null && sprite != null && body != null)
            {
                try
                {
                    sprite.SetSprite(body.Collection, body.spriteId);
                    sprite.FlipX = body.FlipX;
                    sprite.OverrideMaterialMode = tk2dBaseSprite.SpriteMaterialOverrideMode.OVERRIDE_MATERIAL_COMPLEX;
                }
                catch (Exception) {}
                try
                {
                    if (body.renderer != null)
                    {
                        Material source = body.renderer.sharedMaterial;
                        bool paletted = actor.optionalPalette != null;
                        // A tint needs a descriptor with bit 1 of tintFlags set.
                        bool tinted = descriptor.HasValue && (descriptor.Value.tintFlags & 1) != 0;
                        if (actor.CorpseShadow)
                        {
                            if (tinted)
                            {
                                // The tint goes onto an owned copy of the body's material. A copy
                                // without an _OverrideColor property counts as a missing tint and
                                // keeps colored true.
                                Material corpseMaterial = OwnedPresentationMaterial.Copy(sprite.renderer, source, true);
                                if (corpseMaterial != null && corpseMaterial.HasProperty("_OverrideColor"))
                                {
                                    corpseMaterial.SetColor("_OverrideColor", descriptor.Value.deathTint);
                                    // Flag bit 16 narrows the value range to 0.2–0.6. It also
                                    // swaps a non-paletted PixelShadow shader for the lit cutout
                                    // shader.
                                    if ((descriptor.Value.flags & 16) != 0)
                                    {
                                        corpseMaterial.SetFloat("_ValueMaximum", 0.6f);
                                        corpseMaterial.SetFloat("_ValueMinimum", 0.2f);
                                        if (!paletted && corpseMaterial.shader.name.Contains("PixelShadow"))
                                        {
                                            corpseMaterial.shader = ShaderCache.Acquire("Brave/LitCutoutUber");
                                        }
                                    }
                                    // Brightness clamping is turned on and emission turned off on
                                    // the tinted copy.
                                    corpseMaterial.DisableKeyword("BRIGHTNESS_CLAMP_OFF");
                                    corpseMaterial.EnableKeyword("BRIGHTNESS_CLAMP_ON");
                                    corpseMaterial.DisableKeyword("EMISSIVE_ON");
                                    corpseMaterial.EnableKeyword("EMISSIVE_OFF");
                                    colored = false;
                                    deathCorpseTintApplied++;
                                }
                                else
                                {
                                    deathCorpseTintMissing++;
                                }
                            }
                            else
                            {
                                // Untinted shadow corpses take one of the two shaders that
                                // PrewarmCorpseShaders acquires, chosen by whether the actor has a
                                // palette. Paletted ones also get the source's main and palette
                                // textures.
                                Material corpseMaterial = OwnedPresentationMaterial.Get(sprite.renderer, true);
                                corpseMaterial.shader = ShaderCache.Acquire(paletted ? CorpseShadowPaletteShader : CorpseShadowShader);
                                if (paletted)
                                {
                                    corpseMaterial.SetTexture("_MainTex", source.GetTexture("_MainTex"));
                                    corpseMaterial.SetTexture("_PaletteTex", source.GetTexture("_PaletteTex"));
                                }
                            }
                        }
                        else if (paletted)
                        {
                            // Paletted corpses without a corpse shadow still get their own copy of
                            // the body material.
                            OwnedPresentationMaterial.Copy(sprite.renderer, source, true);
                        }
                    }
                    // The sprite is laid flat at height -1 and its depth recomputed after these
                    // changes.
                    sprite.IsPerpendicular = false;
                    sprite.HeightOffGround = -1f;
                    sprite.UpdateZDepth();
                }
                catch (Exception) {}
                // The shadow transfer happens only on this controller-less path.
                TransferNativeCorpseShadow(actor, corpseObj);
            }
            if (debris != null)
            {
                // The impulse stays zero unless the descriptor gives a usable angle, as the
                // comment below describes.
                Vector2 impulseDirection = Vector2.zero;
                // An impulse is applied only when a descriptor exists, its angle is not
                // 255, and bit 32 is clear; otherwise the debris triggers with a
                // zero direction.
                if (descriptor.HasValue && descriptor.Value.angle != 255 && (descriptor.Value.flags & 32) == 0)
                {
                    // AngleOf turns the wire angle into degrees. For example, 90 degrees gives the
                    // direction (cos 90°, sin 90°) = (0, 1).
                    float radians = EnemyDeathProfiles.AngleOf(descriptor.Value.angle) * Mathf.Deg2Rad;
                    impulseDirection = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
                }
                debris.Trigger((Vector3)impulseDirection, 0.1f, 1f);
                // Untinted corpses fade toward 60% opaque black over 0.25.
                if (colored) debris.FadeToOverrideColor(new Color(0f, 0f, 0f, 0.6f), 0.25f, 0f);
                debris.AssignFinalWorldDepth(-1.25f);
            }
            deathFxCorpsesBuilt++;
            deathFxNativeCorpses++;
            // corpseObjects owns the corpse until ReleaseNativeCorpses, and the follower
            // registration ties it to the enemy's entity id.
            corpseObjects.Add(corpseObj);
            RegisterCorpseFollower(entityId, corpseObj);
            return true;
        }

        // Reparents the actor's shadow to the corpse when the actor transfers its
        // shadow on death and the corpse has a sprite.
        private static void TransferNativeCorpseShadow(AIActor actor, GameObject corpse)
        {
            if (actor != null && corpse != null && corpse.GetComponent<tk2dSprite>() != null
                && actor.TransferShadowToCorpse && actor.ShadowObject != null)
            {
                actor.ShadowObject.transform.parent = corpse.transform;
            }
        }

        /// <summary>
        /// Removes every tracked corpse from the global corpse list and despawns it, falling back
        /// to Destroy when Despawn throws. Entries already destroyed are skipped, but the logged
        /// count still includes them.
        /// </summary>
        private void ReleaseNativeCorpses(string reason)
        {
            if (corpseObjects.Count == 0) return;
            for (int i = 0; i < corpseObjects.Count; i++)
            {
                GameObject corpse = corpseObjects[i];
                if (corpse == null) continue;
                try { StaticReferenceManager.AllCorpses.Remove(corpse); }
                catch (Exception) {}
                try { SpawnManager.Despawn(corpse); }
                catch (Exception) { UnityEngine.Object.Destroy(corpse); }
            }
            int count = corpseObjects.Count;
            corpseObjects.Clear();
            LogBoth("native corpses released (" + reason + "): " + count);
        }

        // Spawns the configured FreezeOnDeath shatter vfx for freeze and shatter kills.
        private void SpawnVariantVfx(AIActor actor, byte variant)
        {
            // Only variants 1, 2 and 3 have a shatter effect; any other value counts as missing.
            if (variant != 1 && variant != 2
                && variant != 3) { deathShatterVfxMissing++; return; }
            if (actor == null || actor.gameObject == null) { deathShatterVfxMissing++; return; }
            FreezeOnDeath freeze = null;
            try
            {
                // Inactive children are searched too, and the first FreezeOnDeath found supplies
                // the effect.
                FreezeOnDeath[] found = actor.gameObject.GetComponentsInChildren<FreezeOnDeath>(true);
                if (found != null && found.Length > 0) freeze = found[0];
            }
            catch (Exception) {}
            GameObject vfx = freeze != null ? freeze.shatterVfx : null;
            if (vfx == null) { deathShatterVfxMissing++; return; }
            try
            {
                Vector3 position = actor.transform.position;
                // The effect is instantiated directly at the actor's position. Its prefab name is
                // kept in deathLastVariantVfx.
                UnityEngine.Object.Instantiate(vfx, position, Quaternion.identity);
                deathShatterVfxSpawned++;
                deathLastVariantVfx = vfx.name;
            }
            catch (Exception) { deathShatterVfxMissing++; }
        }

        // The kill authority's chosen clip, resolved from the configured FreezeOnDeath
        // tri-clips by name; non-variant kills and unmatched names resolve null and the
        // native clip selection owns the animation.
        private tk2dSpriteAnimationClip VariantClip(AIActor actor, tk2dSpriteAnimator animator, byte variant)
        {
            if (actor == null || actor.gameObject == null || animator == null)
            { deathVariantControllerMissing++; return null; }
            FreezeOnDeath freeze = null;
            try
            {
                FreezeOnDeath[] found = actor.gameObject.GetComponentsInChildren<FreezeOnDeath>(true);
                if (found != null && found.Length > 0) freeze = found[0];
            }
            catch (Exception) {}
            if (freeze == null)
            { deathVariantControllerMissing++; return null; }
            // Any variant other than 1 or 2 selects the instant-shatter name. Variants outside 1
            // to 3 are then refused, so the native clip choice plays.
            string name = variant == 1 ? freeze.deathFreezeAnim
                : variant == 2 ? freeze.deathShatterAnim
                : freeze.deathInstantShatterAnim;
            // Worked case: variant 0 picks the instant-shatter name by the fall-through above,
            // then this check refuses it and returns null.
            if (variant < 1 || variant > 3 || string.IsNullOrEmpty(name)) { deathVariantClipMissing++; return null; }
            tk2dSpriteAnimationClip clip = null;
            // A lookup exception is treated like a missing clip.
            try { clip = animator.GetClipByName(name); } catch (Exception) {}
            if (clip == null) deathVariantClipMissing++;
            return clip;
        }

        /// <summary>
        /// Maps a playing clip back to a label by comparing its name with the first FreezeOnDeath's
        /// three clip names, checked in the order freeze, shatter, quickshatter. A null or unnamed
        /// clip, or one with no match, yields "normal", and when two names are equal the earlier
        /// check wins.
        /// </summary>
        private static string DeathVariantOf(AIActor actor, tk2dSpriteAnimationClip clip)
        {
            if (clip == null || string.IsNullOrEmpty(clip.name) || actor == null) return "normal";
            FreezeOnDeath freeze = null;
            try
            {
                if (actor.gameObject != null)
                {
                    FreezeOnDeath[] found = actor.gameObject.GetComponentsInChildren<FreezeOnDeath>(true);
                    if (found != null && found.Length > 0) freeze = found[0];
                }
            }
            catch (Exception) {}
            if (freeze == null) return "normal";
            if (clip.name == freeze.deathFreezeAnim) return "freeze";
            if (clip.name == freeze.deathShatterAnim) return "shatter";
            if (clip.name == freeze.deathInstantShatterAnim) return "quickshatter";
            return "normal";
        }

        /// <summary>
        /// Picks the death clip by priority. First comes the health haver's override name, then a
        /// directional "death" animation, then GetDeathClip(22.5f), and last the clip named "die".
        /// Each candidate is used only if it resolves to a non-null clip.
        /// </summary>
        private tk2dSpriteAnimationClip FindDeathClip(AIActor actor, tk2dSpriteAnimator animator)
        {
            if (animator == null || animator.Library == null || animator.Library.clips == null) return null;
            HealthHaver health = actor.healthHaver;
            if (health != null && !string.IsNullOrEmpty(health.overrideDeathAnimation))
            {
                tk2dSpriteAnimationClip overrideClip = animator.GetClipByName(health.overrideDeathAnimation);
                if (overrideClip != null) return overrideClip;
            }
            if (actor.aiAnimator != null && actor.aiAnimator.HasDirectionalAnimation("death"))
            {
                tk2dSpriteAnimationClip directional = animator.GetClipByName("death");
                if (directional != null) return directional;
            }
            if (health != null)
            {
                tk2dSpriteAnimationClip clip = health.GetDeathClip(22.5f);
                if (clip != null) return clip;
            }
            tk2dSpriteAnimationClip die = animator.GetClipByName("die");
            return die;
        }

        /// <summary>
        /// Sinks the corpse 0.55 units per second and fades it linearly as dark gray. For example,
        /// with a lifetime of 2, alpha is 0.75 at 0.5 s and 0 at 2 s. When the loop ends, the
        /// corpse is taken out of deathFxCorpses and destroyed.
        /// </summary>
        private IEnumerator FadeDeathFxCorpse(GameObject corpse)
        {
            Transform body = corpse.transform;
            Color tint = Color.black;
            float elapsed = 0f;
            tk2dBaseSprite sprite = corpse.GetComponent<tk2dBaseSprite>();
            // The loop also ends as soon as the corpse is destroyed elsewhere, so the body and
            // sprite references are never used after destruction.
            while (corpse != null && elapsed < DeathFxLifetime)
            {
                elapsed += BraveTime.DeltaTime;
                body.position = body.position + Vector3.down * (0.55f * BraveTime.DeltaTime);
                if (sprite != null)
                {
                    tint.a = Mathf.Clamp01(1f - elapsed / DeathFxLifetime);
                    sprite.color = new Color(0.1f, 0.1f, 0.1f, tint.a);
                }
                yield return null;
            }
            // Only a corpse that is still alive is removed from the list here; ClearDeathFx skips
            // null entries.
            if (corpse != null)
            {
                deathFxCorpses.Remove(corpse);
                UnityEngine.Object.Destroy(corpse);
            }
        }

        /// <summary>
        /// Acquires both shaders that the untinted corpse-shadow path selects, then sets the
        /// prewarmed flag that ClearDeathFx resets.
        /// </summary>
        private void PrewarmCorpseShaders()
        {
            ShaderCache.Acquire(CorpseShadowShader);
            ShaderCache.Acquire(CorpseShadowPaletteShader);
            corpseShadersPrewarmed = true;
        }

        /// <summary>
        /// Tears down all death visuals: pending descriptors and queued bodies, running death
        /// coroutines with their bodies, transient corpses, native corpses, and finally every
        /// retiring-visual entry under the Reset reason.
        /// </summary>
        private void ClearDeathFx()
        {
            corpseShadersPrewarmed = false;
            pendingDeathDescriptors.Clear();
            // Bodies still waiting in the queue are destroyed here, since no coroutine will ever
            // own them.
            while (pendingEnemyDeathVisuals.Count != 0)
            {
                EnemyState pendingState = pendingEnemyDeathVisuals.Dequeue().state;
                if (pendingState != null && pendingState.actor != null)
                {
                    UnityEngine.Object.Destroy(pendingState.actor.gameObject);
                }
            }
            // Stop before destroying: the transient body's routine must not finish
            // into a dead handle after teardown took the body down under it.
            foreach (EnemyDeathPlayback playback in activeEnemyDeaths.Values)
            {
                StopCoroutine(playback.routine);
                if (playback.body != null) UnityEngine.Object.Destroy(playback.body);
            }
            activeEnemyDeaths.Clear();
            bulletKingNativeShows.Clear();
            for (int i = 0; i < deathFxCorpses.Count; i++)
            {
                if (deathFxCorpses[i] != null)
                {
                    try { UnityEngine.Object.Destroy(deathFxCorpses[i]); } catch { }
                }
            }
            deathFxCorpses.Clear();
            ReleaseNativeCorpses("death fx cleared");
            // Reclaiming runs last, after every body it could refer to has already been stopped or
            // destroyed.
            retiringVisuals.ReclaimAll(RetiringVisualReason.Reset, Time.unscaledTime);
        }

        // Address of the current death stream: wire session, origin, floor,
        // death section.
        private ReliableStreamRegistry.NamespaceKey DeathStreamNamespace(ushort floor)
        {
            // Section 4 is the same death section used in the transaction key of
            // OfferDeathPacketToStream and in DropWhere of ClearDeathStreamState.
            return new ReliableStreamRegistry.NamespaceKey(
                wireSessionId, WireProtocol.OriginKey(0u), floor, 4);
        }

        /// <summary>
        /// Clients use their own floor and the host its floor counter. A value of zero or below
        /// maps to 0, so -1 gives 0 and 3 gives 3.
        /// </summary>
        private ushort NormalizedDeathFloor()
        {
            int floorNumber = IsClient ? myFloor : hostFloorCounter;
            return floorNumber > 0 ? (ushort)floorNumber : (ushort)0;
        }

        private ReliableTransactionReceiver DeathStreamReceiver()
        {
            // Autocreated per floor by the shared registry.
            return blankStreams.ReceiverFor(DeathStreamNamespace(NormalizedDeathFloor()));
        }

        /// <summary>
        /// Pre-increment means the first sequence after a reset is 1. That matches nextDeathConsume
        /// starting at 1, and sequence 0 being refused on receive.
        /// </summary>
        private uint NextDeathStreamSeq() { return ++deathStreamSeq; }

        /// <summary>
        /// Client only: checks a death packet against the floor's reliable receiver, then parks
        /// accepted packets for in-order release. Duplicates are dropped, and a checkpoint refusal
        /// is kept as a rebase candidate.
        /// </summary>
        private void OfferDeathPacketToStream(byte[] data)
        {
            if (!IsClient) { return; }
            uint seq = DeathStreamWire.ReadStreamSeq(data);
            // A sequence of 0 is never valid, because numbering starts at 1.
            if (seq == 0u) { deathStreamRefused++; return; }
            ReliableTransactionReceiver stream = DeathStreamReceiver();
            TransactionReceiveResult result = stream.Receive(seq,
                new TransactionKey(CurrentBranchId(), WireProtocol.OriginKey(0u), 4, seq),
                DeathStreamWire.PayloadHash(data), Time.unscaledTime, true);
            if (result.Outcome == TransactionReceiveOutcome.Duplicate) { deathStreamDuplicates++; return; }
            if (result.Outcome == TransactionReceiveOutcome.AcceptedFuture || result.Outcome == TransactionReceiveOutcome.AcceptedContiguous)
            {
                deathStreamAccepted++;
                // Release order is independent of arrival order: park by sequence and drain
                // contiguously. A full hold refuses the packet.
                if (deathStreamHold.Count >= 512) { deathStreamRefused++; return; }
                // The hold is keyed by sequence, so a second packet with the same sequence
                // replaces the first.
                deathStreamHold[seq] = data;
                if (result.Outcome == TransactionReceiveOutcome.AcceptedFuture) { deathStreamHeld++; }
                ConsumeDeathHoldInOrder(stream);
                return;
            }
            if (result.Outcome == TransactionReceiveOutcome.RefusedCheckpointRequired)
            {
                // Remember the lowest refused sequence as the baseline candidate.
                if (deathStreamBaselineSince < 0f) { deathStreamBaselineSince = Time.unscaledTime; }
                if (deathStreamMinObservedSeq == 0UL || seq < deathStreamMinObservedSeq)
                {
                    deathStreamMinObservedSeq = seq;
                    deathStreamBaselinePacket = data;
                }
            }
            // Every remaining outcome, including a checkpoint refusal, ends up counted as refused.
            deathStreamRefused++;
        }

        // Parse and forget every now-releasable death packet in strict sequence order.
        private void ConsumeDeathHoldInOrder(ReliableTransactionReceiver stream)
        {
            byte[] data;
            // Releases packets only while the next expected sequence is held. For example, with
            // {3, 4, 6} held and next at 3, packets 3 and 4 are released and the loop stops at the
            // missing 5, leaving 6 parked.
            while (deathStreamHold.TryGetValue(nextDeathConsume, out data))
            {
                deathStreamHold.Remove(nextDeathConsume);
                // Commit runs before parsing, so the receiver records the sequence as done even if
                // parsing throws.
                stream.Commit(nextDeathConsume, DeathStreamWire.PayloadHash(data));
                ParseDeathRecords(data);
                nextDeathConsume++;
                deathStreamConsumed++;
                deathAckDirty = true;
                // Releasing any packet closes the current gap, so the abandon timer restarts from
                // zero.
                deathStreamGapSince = -1f;
                if (deathStreamBaselineSince >= 0f)
                {
                    // While packets keep flowing, a pending baseline's timer is pushed forward, so
                    // only a stream that has gone idle can be rebased.
                    deathStreamBaselineSince = Time.unscaledTime;
                }
            }
        }

        // Client: recovers a death stream whose head packet was lost. A refused
        // baseline packet rebases an idle stream after 3 s, or is re-offered once it
        // falls inside the window; a head that stays missing for 3 s is abandoned
        // and the hold drained.
        private void TickDeathStreamGap(float dt)
        {
            // Outside a client session, all gap and baseline tracking is reset.
            if (!IsClient || !sessionStarted) { deathStreamGapSince = -1f; deathStreamBaselineSince = -1f; deathStreamMinObservedSeq = 0UL; deathStreamBaselinePacket = null; return; }
            ReliableTransactionReceiver stream = DeathStreamReceiver();
            // Rebase needs four things: no tracked entries, a pending baseline, a lowest refused
            // sequence at least 256 past the terminal prefix, and more than 3 s of idleness. For
            // example, with a prefix of 10 and a lowest refused sequence of 300, which is at least
            // 266, the base moves to 300.
            if (stream.TrackedCount == 0 && deathStreamBaselineSince >= 0f && deathStreamMinObservedSeq >= stream.TerminalPrefix + 256UL && (Time.unscaledTime - deathStreamBaselineSince) > 3f)
            {
                stream.SetBase(deathStreamMinObservedSeq);
                nextDeathConsume = stream.TerminalPrefix;
                deathAckDirty = true;
            }
            byte[] holdBaseline;
            // Once the baseline lies within 256 of the prefix, it is cleared and re-offered. If it
            // has already fallen below the prefix, it is stale and dropped without an offer.
            if (deathStreamBaselinePacket != null
                && deathStreamMinObservedSeq < stream.TerminalPrefix + 256UL)
            {
                holdBaseline = deathStreamBaselinePacket;
                bool isolated = deathStreamMinObservedSeq < stream.TerminalPrefix;
                deathStreamBaselinePacket = null;
                deathStreamBaselineSince = -1f;
                deathStreamMinObservedSeq = 0UL;
                if (!isolated)
                {
                    OfferDeathPacketToStream(holdBaseline);
                }
            }
            // A gap means entries are tracked but the head sequence is still free, so nothing can
            // drain.
            bool holdGap = stream.TrackedCount > 0 && stream.StateOfSequence(stream.TerminalPrefix) == TransactionState.Free;
            if (!holdGap) { deathStreamGapSince = -1f; return; }
            // The first tick that sees a gap only starts the timer.
            if (deathStreamGapSince < 0f) { deathStreamGapSince = Time.unscaledTime; return; }
            if ((Time.unscaledTime - deathStreamGapSince) <= 3f) { return; }
            // At most 256 missing heads are abandoned per tick. Each one moves nextDeathConsume to
            // the new prefix, so the drain that follows can release what was parked behind it.
            int budget = 256;
            while (budget-- > 0 && stream.TrackedCount > 0 && stream.StateOfSequence(stream.TerminalPrefix) == TransactionState.Free && stream.AbandonMissingHead(stream.TerminalPrefix, 1))
            {
                deathStreamAbandons++;
                nextDeathConsume = stream.TerminalPrefix;
                deathAckDirty = true;
            }
            ConsumeDeathHoldInOrder(stream);
            deathStreamGapSince = -1f;
        }

        // Client: periodic ack (rate-limited cumulative, default cadence 5 s) plus immediate
        // post-release ack. The ack names the highest sequence consumed in the unbroken prefix.
        private void SendDeathAckIfDue()
        {
            if (!IsClient || !HasManualPeer || !sessionStarted) { return; }
            float now = Time.unscaledTime;
            // Acks are spaced at least 0.1 s apart, even when dirty.
            if (now < deathAckNextSendAt) { return; }
            // A clean stream still repeats its ack every 5 s.
            if (!deathAckDirty && (now - deathAckLastSent) < 5f) { return; }
            // The ack names the last sequence consumed. For example, with next at 8 the ack is 7,
            // and with next at 1 (nothing consumed yet) the ack is 0.
            uint prefix = nextDeathConsume > 1UL ? (uint)(nextDeathConsume - 1UL) : 0u;
            SendWorldPacket(DeathStreamWire.BuildAck(mySlot, prefix), manualPeer);
            deathAckDirty = false;
            deathAckLastSent = now;
            deathAckNextSendAt = now + 0.1f;
            deathStreamAcksSent++;
        }

        // Host: records a peer's cumulative death-stream ack; a stored ack never moves back.
        private void HandleDeathAckPacket(byte[] data, Peer connection)
        {
            byte slot; uint prefixSeq;
            // A packet that fails to parse counts as refused.
            if (!DeathStreamWire.ReadAck(data, WireRevision, out slot, out prefixSeq)) { deathStreamRefused++; return; }
            // The stored ack is keyed by the connection's assigned slot, and unassigned
            // connections are ignored.
            if (connection == null || connection.assignedSlot <= 0) { return; }
            int key = connection.assignedSlot;
            uint current;
            // For example, with 40 stored and 35 arriving, a regression is counted and 40 is kept.
            if (deathAckBySlot.TryGetValue(key, out current) && prefixSeq < current) { deathStreamAckRegressions++; prefixSeq = current; }
            deathAckBySlot[key] = prefixSeq;
            deathStreamAcksReceived++;
        }

        // Host: re-send retained death packets past a peer's cumulative ack, oldest-first,
        // up to 8 per pass at a per-peer 0.5 s cadence.
        private void DrainDeathStreamRedelivery(float now)
        {
            if (recentDeathDescriptors.Count == 0) { return; }
            foreach (Peer connection in peers.Values)
            {
                // Peers with no slot, or whose lastRx is 8 or more, are passed over.
                if (connection == null || connection.assignedSlot <= 0 || connection.lastRx >= 8f) { continue; }
                float nextAt;
                if (deathRedeliverNextAt.TryGetValue(connection.assignedSlot, out nextAt) && now < nextAt) { continue; }
                uint ack;
                if (!deathAckBySlot.TryGetValue(connection.assignedSlot, out ack)) { ack = 0u; }
                int sent = 0;
                // Only packets past the peer's ack are resent, at most 8 per pass. For example,
                // with ack 10 and retained sequences 9 to 20, this pass sends 11 to 18 and the
                // next pass sends 19 and 20.
                for (int i = 0; i < recentDeathDescriptors.Count && sent < 8; i++)
                {
                    PendingDeathResend recent = recentDeathDescriptors[i];
                    if (recent.packet == null || recent.seq <= ack) { continue; }
                    SendWorldPacket(recent.packet, connection.handle);
                    deathStreamRedeliveries++;
                    deathDescriptorResendsSent++;
                    sent++;
                }
                if (sent > 0) { deathStreamRedeliverPasses++; }
                // The next pass time is set even when nothing was sent, so each peer is scanned at
                // most every 0.5 s.
                deathRedeliverNextAt[connection.assignedSlot] = now + 0.5f;
            }
        }

        /// <summary>
        /// Clears a slot's ack and cadence, so a later peer in that slot starts from ack 0 and is
        /// eligible for resends right away.
        /// </summary>
        private void ForgetDeathAckForSlot(int slot)
        {
            deathAckBySlot.Remove(slot);
            deathRedeliverNextAt.Remove(slot);
        }

        private void ClearDeathStreamState()
        {
            // The death-section namespaces of this wire session are dropped from the shared
            // registry; the count is logged only when some were found.
            int death = blankStreams.DropWhere(wireSessionId, System.Guid.Empty, 0, 4);
            if (death > 0) { LogBoth("Death stream namespaces dropped on floor reset: " + death); }
            deathStreamSeq = 0u;
            // Sequencing restarts on both sides: the sender's counter goes back to 0, so the next
            // packet is 1, and the receiver waits for 1.
            nextDeathConsume = 1UL;
            deathStreamHold.Clear();
            deathStreamGapSince = -1f;
            deathStreamBaselineSince = -1f;
            deathStreamMinObservedSeq = 0UL;
            deathStreamBaselinePacket = null;
            deathAckDirty = false;
            deathAckBySlot.Clear();
            deathRedeliverNextAt.Clear();
            recentDeathDescriptors.Clear();
        }

        /// <summary>
        /// Reuses one scratch builder for the diagnostic line. The stream counters come in the
        /// order consumed, held, duplicates, refused, redeliveries, abandons, followed by acks
        /// sent, received and regressions.
        /// </summary>
        private string DescribeDeathStream()
        {
            StringBuilder sb = deathStreamDiagScratch;
            sb.Length = 0;
            sb.Append("dstrm=");
            sb.Append(deathStreamConsumed).Append('/').Append(deathStreamHeld).Append('/').Append(deathStreamDuplicates).Append('/').Append(deathStreamRefused).Append('/').Append(deathStreamRedeliveries).Append('/').Append(deathStreamAbandons);
            sb.Append(":dack=").Append(deathStreamAcksSent).Append('/').Append(deathStreamAcksReceived).Append('/').Append(deathStreamAckRegressions);
            return sb.ToString();
        }
    }
}
