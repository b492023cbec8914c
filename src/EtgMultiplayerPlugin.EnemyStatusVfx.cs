/*
 * Mirrors replicated enemy status onto local AIActors. A status byte and tint come in through
 * ApplyEnemyStatusToActor, which registers or removes override colours, copies the resulting
 * colour into per-renderer materials, and then calls SyncEnemyStatusVfx to spawn or remove
 * overhead effects, the stun swirl and the debuff marker. TickBurningSparks runs each frame and
 * draws fire from the red and green fire bits that the VFX sync stored. Hit flashes take over the
 * override colour while active; RestoreEnemyFlash hands it back. All of this state is kept in
 * dictionaries keyed by entity id. Snapshots for entities not yet known are parked in a pending
 * map until the actor arrives or the entry expires, and Harmony hooks add four-player scaling and
 * intercept stun and hit flash.
 */
using System;
using System.IO.Compression;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Net.Sockets;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// While a flash owns the override colour, this re-adds the first active flash found for
        /// this actor onto its body sprites. An independent flash goes only on its target sprite;
        /// any other flash goes on every body sprite. Only when no flash owns the colour is the
        /// status colour written into the materials.
        /// </summary>
        private void SyncRegisteredEnemyStatusBodies(AIActor actor)
        {
            if (actor.OverrideColorOverridden)
            {
                foreach (var kv in enemyFlashByEntity)
                {
                    // Entries with negative elapsed are inactive. The enemyStates lookup is what
                    // ties an entity id to this particular actor.
                    if (kv.Value.elapsed < 0f || !enemyStates.TryGetValue(kv.Key, out EnemyState owner) ||
                        owner.actor != actor)
                        continue;
                    foreach (tk2dBaseSprite body in actor.healthHaver.bodySprites)
                        if (!kv.Value.independent || body == kv.Value.targetSprite)
                            AddEnemyFlashSprite(actor, kv.Value, body, true);
                    // At most one flash is handled per call.
                    return;
                }
                // If the override is held but no matching flash exists, the materials are left
                // untouched rather than overwritten with the status colour.
                return;
            }
            SyncMirrorOverrideMaterial(actor);
        }

        /// <summary>
        /// Copies an active flash onto one boss child. Nothing happens when there is no flash, when
        /// it is inactive, or when it is still on its first frame. An independent flash reaches
        /// only the child whose source is its target sprite. Any other flash reaches children that
        /// have a status material or whose source is a body sprite.
        /// </summary>
        private void ApplyEnemyFlashToBossChild(int id, AIActor actor, BossChildView part)
        {
            if (!enemyFlashByEntity.TryGetValue(id, out EnemyFlashState flash) ||
                flash.elapsed < 0f || flash.firstFrame)
                return;
            tk2dBaseSprite source = part.source;
            tk2dBaseSprite sprite = part.sprite;
            if (flash.independent)
            {
                if (source != flash.targetSprite) return;
            }
            else if (part.statusMaterial == null &&
                     !actor.healthHaver.bodySprites.Contains(source))
                return;
            // The flash goes on the child's own sprite, not on the source it copies.
            AddEnemyFlashSprite(actor, flash, sprite, true);
        }

        /// <summary>
        /// Materials are restored only for an active flash. All three per-id records are then
        /// removed in every case, so no sequence number or predicted flash time for this id
        /// survives.
        /// </summary>
        private void DropEnemyFlash(int id, AIActor actor)
        {
            if (enemyFlashByEntity.TryGetValue(id, out EnemyFlashState flash) && flash.elapsed >= 0f)
                RestoreEnemyFlash(actor, flash);
            enemyFlashByEntity.Remove(id);
            enemyFlashSeqSeen.Remove(id);
            localPredictedFlashAt.Remove(id);
        }

        /// <summary>
        /// Ends the tint on every surface and clears the surface list, so a second call does
        /// nothing. If the actor's status colour changed while the flash was showing, the new
        /// colour is written into each non-outline surface that lacks it. With a null actor,
        /// statusChanged stays false, so the tints are only ended.
        /// </summary>
        private static void RestoreEnemyFlash(AIActor actor, EnemyFlashState flash)
        {
            Color status = actor != null ? actor.CurrentOverrideColor : new Color();
            bool statusChanged = actor != null && !status.Equals(flash.statusBefore);
            foreach (EnemyFlashSurface surface in flash.surfaces)
            {
                if (surface.tint == null) continue;
                Material mat = surface.tint.End(flash);
                // Example: the flash started with no status, and fire was registered mid-flash.
                // CurrentOverrideColor now differs from statusBefore, so each surface still
                // holding the old colour receives the fire colour.
                if (surface.outline || !statusChanged || mat == null ||
                    !mat.HasProperty("_OverrideColor") ||
                    mat.GetColor("_OverrideColor").Equals(status))
                    continue;
                // The sprite is kept on its override material so the colour written next stays in
                // effect.
                if (surface.sprite != null)
                    surface.sprite.usesOverrideMaterial = true;
                OwnedPresentationMaterial.Get(surface.renderer, false).SetColor(
                    "_OverrideColor", status);
            }
            flash.surfaces.Clear();
            // Releasing the flag lets SyncMirrorOverrideMaterial write status colours again.
            if (actor != null)
                actor.OverrideColorOverridden = false;
        }

        /// <summary>
        /// Each status identifier's wanted bit is compared with what the actor has registered, and
        /// the colour is registered or removed to match. A failure on one identifier is counted and
        /// the loop moves on to the next. Afterwards the targeting and freeze bits are applied,
        /// colours are pushed to the materials and boss-child status views, and the overhead VFX
        /// are brought in line.
        /// </summary>
        private void ApplyEnemyStatusToActor(int id, AIActor actor, byte flags, Color tint)
        {
            for (int i = 0; i < StatusIdentifiers.Length; i++)
            {
                bool wanted = (flags & StatusBits[i]) != 0;
                bool has = false;
                // If the query throws, that identifier is skipped entirely rather than changed
                // without knowing its current state.
                try { has = actor.HasSourcedOverrideColor(StatusIdentifiers[i]); }
                catch (Exception) { enemyStatusFailed++; continue; }
                try
                {
                    if (wanted && !has)
                    {
                        actor.RegisterOverrideColor(tint, StatusIdentifiers[i]);
                        enemyStatusApplied++;
                    }
                    else if (!wanted && has)
                    {
                        actor.DeregisterOverrideColor(StatusIdentifiers[i]);
                        enemyStatusCleared++;
                    }
                    else if (wanted && has)
                    {
                        // Re-assert every sync so an overlay overwritten elsewhere comes back.
                        actor.RegisterOverrideColor(tint, StatusIdentifiers[i]);
                    }
                }
                catch (Exception e)
                {
                    enemyStatusFailed++;
                    // Logging stops after four messages. enemyStatusLogged is shared with the VFX
                    // spawn failures, which stop at eight.
                    if (enemyStatusLogged < 4) { enemyStatusLogged++;
                        LogBoth("enemy status rx failed src=" + StatusIdentifiers[i] + " err=" +
                            e.GetType().Name + ":" + e.Message); }
                }
            }
            // Every call overwrites this setting: bit 8 set blocks targeting players, and bit 8
            // clear allows it.
            actor.CanTargetPlayers = (flags & 8) == 0;
            // A set bit 1 does not freeze anything here. Only a cleared bit releases an existing
            // freeze.
            if ((flags & 1) == 0 && actor.IsFrozen)
                actor.IsFrozen = false;
            SyncMirrorOverrideMaterial(actor);
            // Boss-child status views receive the colour only while no flash holds the override;
            // otherwise the flash owns their colour.
            if (!actor.OverrideColorOverridden && bossChildren.TryGetValue(id, out BossChildren children))
                foreach (BossChildView v in children.statusViews)
                {
                    Material status = OwnedPresentationMaterial.Get(v.sprite.renderer, false);
                    if (status != null) status.SetColor("_OverrideColor", actor.CurrentOverrideColor);
                }
            SyncEnemyStatusVfx(id, actor, flags);
        }

        private static AIActorDebuffEffect WolfDebuffVisualEffect()
        {
            if (wolfDebuffVisualEffect == null)
            {
                // Nothing is cached on failure, so the lookup is tried again on the next call.
                CompanionItem item = PickupObjectDatabase.GetById(492) as CompanionItem;
                if (item == null || string.IsNullOrEmpty(item.CompanionGuid))
                    return null;
                // The debuff effect is resolved from the companion's GUID and kept in a static
                // field for every later call.
                wolfDebuffVisualEffect = ResolveWolfDebuff(new System.Guid(item.CompanionGuid));
            }
            return wolfDebuffVisualEffect;
        }

        /// Effect definition for a wire identifier.  Green fire comes from gun 722's projectile; the
        /// others come from the goop definitions, matched by identifier with an overhead VFX, and
        /// plain fire falls back to any non-green fire effect.
        private GameActorEffect StatusEffectFor(string identifier)
        {
            // Only non-null results are cached, so an identifier with no effect is searched for
            // again on every call.
            if (enemyStatusEffectCache.TryGetValue(identifier, out GameActorEffect cached) && cached != null)
                return cached;
            if (identifier == "green_fire")
            {
                // Green fire is taken from the first projectile of the default module and is
                // cached without a null check.
                Gun greenBlob = (Gun)PickupObjectDatabase.GetById(722);
                GameActorFireEffect green = greenBlob.DefaultModule.projectiles[0].fireEffect;
                enemyStatusEffectCache[identifier] = green;
                return green;
            }
            // The first effect whose identifier matches and that has an overhead VFX wins. For
            // "fire", the first non-green fire effect is also remembered as a fallback, and it is
            // used only if no identifier match turns up.
            GameActorEffect identifierMatch = null, fireFallback = null;
            try
            {
                for (int i = 0; i < goopDefinitions.Count; i++)
                {
                    GoopDefinition goop = goopDefinitions[i];
                    if (goop == null) continue;
                    GameActorEffect[] roles = { goop.fireEffect, goop.HealthModifierEffect,
                        goop.SpeedModifierEffect, goop.CharmModifierEffect,
                        goop.CheeseModifierEffect };
                    for (int r = 0; r < roles.Length; r++)
                    {
                        GameActorEffect effect = roles[r];
                        if (effect == null) continue;
                        if (identifierMatch == null && effect.effectIdentifier == identifier && effect.OverheadVFX != null)
                            identifierMatch = effect;
                        if (fireFallback == null && identifier == "fire" &&
                            effect is GameActorFireEffect && !((GameActorFireEffect)effect).IsGreenFire)
                            fireFallback = effect;
                    }
                }
            }
            catch (Exception) { }
            // An exception ends the scan early but keeps whatever was found before it.
            GameActorEffect found = identifierMatch ?? fireFallback;
            if (found != null) enemyStatusEffectCache[identifier] = found;
            return found;
        }

        /// <summary>
        /// Keeps one EnemyStatusVfx record per entity in line with the status byte: bit 32 controls
        /// the stun swirl, bit 128 the debuff marker, bits 2 and 64 the fire flags, and the first
        /// four status identifiers their overhead objects. Spawned and removed objects are counted.
        /// </summary>
        private void SyncEnemyStatusVfx(int id, AIActor actor, byte flags)
        {
            if (actor == null) return;
            if (!enemyStatusVfxByEntity.TryGetValue(id, out EnemyStatusVfx vfx))
            {
                // Nothing active and nothing tracked: don't allocate — the common case on every sync.
                if (flags == 0 || flags == 16) return;
                vfx = new EnemyStatusVfx();
                enemyStatusVfxByEntity[id] = vfx;
            }
            // Stun: native swirl while the flag is set.
            if ((flags & 32) != 0 && vfx.stunVfx == null)
            {
                // The swirl is offset only vertically, from the actor's centre up to its sprite's
                // top centre. It is stored so later syncs don't spawn it again, and it is removed
                // with SpawnManager.Despawn rather than Destroy.
                vfx.stunVfx = actor.PlayEffectOnActor(
                    ResourceCache.Acquire("Global VFX/VFX_Stun") as GameObject,
                    (actor.sprite.WorldTopCenter - actor.CenterPosition).WithX(0f), true, true, false);
                enemyStatusVfxSpawned++;
            }
            else if ((flags & 32) == 0 && vfx.stunVfx != null)
            {
                SpawnManager.Despawn(vfx.stunVfx);
                vfx.stunVfx = null;
                enemyStatusVfxRemoved++;
            }
            // The fire bits are only stored here; TickBurningSparks draws the fire from them every
            // frame.
            vfx.redFire = (flags & 2) != 0;
            vfx.greenFire = (flags & 64) != 0;
            // If the debuff effect or its overhead VFX is unavailable, nothing is stored, so the
            // next sync tries again.
            if ((flags & 128) != 0 && vfx.debuffVfx == null)
            {
                AIActorDebuffEffect debuff = WolfDebuffVisualEffect();
                if (debuff != null && debuff.OverheadVFX != null)
                {
                    GameObject overhead = UnityEngine.Object.Instantiate(debuff.OverheadVFX);
                    overhead.transform.parent = actor.transform;
                    tk2dBaseSprite sprite = overhead.GetComponent<tk2dBaseSprite>();
                    // Bosses use the top centre of the hitbox. Other actors use the sprite's
                    // horizontal centre at the top of its bounds, quantized to 1/16 unit. For
                    // example, a bounds top of 1.53 becomes 1.5.
                    if (actor.healthHaver.IsBoss)
                        overhead.transform.position = actor.specRigidbody.HitboxPixelCollider.UnitTopCenter;
                    else
                    {
                        Bounds bounds = actor.sprite.GetBounds();
                        Vector3 bind = actor.transform.position + new Vector3(
                            (bounds.max.x + bounds.min.x) / 2f, bounds.max.y, 0f).Quantize(0.0625f);
                        overhead.transform.position = actor.sprite.WorldCenter.ToVector3ZUp(0f).WithY(bind.y);
                    }
                    sprite.HeightOffGround = 0.5f;
                    // Attaching the renderer ties the marker to the actor's sprite. The marker
                    // starts hidden if the actor is gone.
                    actor.sprite.AttachRenderer(sprite);
                    sprite.renderer.enabled = !actor.IsGone;
                    vfx.debuffVfx = sprite;
                    enemyStatusVfxSpawned++;
                }
            }
            else if ((flags & 128) == 0 && vfx.debuffVfx != null)
            {
                UnityEngine.Object.Destroy(vfx.debuffVfx.gameObject);
                vfx.debuffVfx = null;
                enemyStatusVfxRemoved++;
            }
            // identifiers and objects are parallel lists: entry k in one pairs with entry k in the
            // other.
            for (int i = 0; i < 4 && i < StatusIdentifiers.Length; i++)
            {
                string ident = StatusIdentifiers[i];
                bool wanted = (flags & StatusBits[i]) != 0;
                bool live = false;
                // Only the first entry for an identifier is checked. "fire" counts as live even
                // with its null marker. Any other identifier counts as live only while its object
                // exists; a destroyed Unity object compares equal to null, so the effect gets
                // spawned again.
                for (int k = 0; k < vfx.identifiers.Count; k++)
                    if (vfx.identifiers[k] == ident)
                    {
                        if (ident == "fire" || (k < vfx.objects.Count && vfx.objects[k] != null))
                        {
                            live = true;
                            break;
                        }
                        break;
                    }
                if (wanted == live) continue;
                if (wanted)
                {
                    GameActorEffect effect = StatusEffectFor(ident);
                    if (effect == null) { enemyStatusVfxMissing++; continue; }
                    try
                    {
                        // parts is 1 when an overhead object was spawned and 0 otherwise.
                        int parts = 0;
                        if (effect.OverheadVFX != null)
                        {
                            GameObject overhead = UnityEngine.Object.Instantiate(effect.OverheadVFX);
                            overhead.transform.parent = actor.transform;
                            tk2dBaseSprite sprite = overhead.GetComponent<tk2dBaseSprite>();
                            if (actor.sprite != null)
                            {
                                Bounds b = actor.sprite.GetBounds();
                                float y = actor.transform.position.y + b.max.y;
                                // Effects that play on the actor sit at the bottom of the sprite
                                // instead of the top.
                                if (effect.PlaysVFXOnActor) y = actor.transform.position.y + b.min.y;
                                overhead.transform.position = actor.sprite.WorldCenter.ToVector3ZUp(0f).WithY(y);
                            }
                            else overhead.transform.position = actor.transform.position;
                            if (sprite != null)
                            {
                                sprite.HeightOffGround = 0.5f;
                                if (actor.sprite != null) actor.sprite.AttachRenderer(sprite);
                            }
                            vfx.objects.Add(overhead); parts++;
                        }
                        // Fire effects are drawn by TickBurningSparks from the mirrored flags; record a
                        // marker so the identifier bookkeeping stays paired with the object list.
                        bool native = effect is GameActorFireEffect;
                        // A non-fire effect with no overhead records nothing, so it is counted as
                        // missing and tried again on the next sync.
                        if (parts == 0 && !native) { enemyStatusVfxMissing++; continue; }
                        if (parts == 0) vfx.objects.Add(null);
                        vfx.identifiers.Add(ident);
                        enemyStatusVfxSpawned += parts;
                    }
                    catch (Exception e)
                    {
                        enemyStatusVfxMissing++;
                        if (enemyStatusLogged < 8) { enemyStatusLogged++;
                            LogBoth("enemy status vfx spawn failed src=" + ident + " err=" + e.GetType().Name + ":" + e.Message); }
                    }
                }
                else
                {
                    // The list is walked backwards so RemoveAt doesn't shift entries that haven't
                    // been visited yet. Every entry for the identifier is removed together with
                    // its paired object, and fire's null marker destroys nothing.
                    for (int k = vfx.identifiers.Count - 1; k >= 0; k--)
                        if (vfx.identifiers[k] == ident)
                        {
                            vfx.identifiers.RemoveAt(k);
                            if (k < vfx.objects.Count)
                            {
                                GameObject o = vfx.objects[k];
                                vfx.objects.RemoveAt(k);
                                if (o != null)
                                {
                                    try { UnityEngine.Object.Destroy(o); enemyStatusVfxRemoved++; }
                                    catch (Exception) { }
                                }
                            }
                        }
                }
            }
        }

        /// Draws the burning embers and flames for mirrored actors every frame from the replicated
        /// fire bits: embers over the hitbox, flames over the hitbox rect widened by a manual hitbox
        /// collider and shrunk at the edges, scaled by the fire effect's flames per square unit.
        private void TickBurningSparks(float dt)
        {
            // sparkKeep is 1 only at HIGH shader quality. Any other setting, or an exception while
            // reading the options, turns embers off.
            if (dt <= 0f) return;
            float sparkKeep = 1f;
            try { sparkKeep = GameManager.Options != null &&
                GameManager.Options.ShaderQuality == GameOptions.GenericHighMedLowOption.HIGH ? 1f : 0f; }
            catch (Exception) { sparkKeep = 0f; }
            foreach (KeyValuePair<int, EnemyStatusVfx> kv in enemyStatusVfxByEntity)
            {
                EnemyStatusVfx vfx = kv.Value;
                // Only records with a fire bit are processed, and each also needs a live actor
                // with a hitbox collider.
                if (vfx == null || (!vfx.redFire && !vfx.greenFire)) continue;
                AIActor actor = null;
                try
                {
                    if (enemyStates.TryGetValue(kv.Key, out EnemyState es)) actor = es.actor;
                }
                catch (Exception) { actor = null; }
                if (actor == null || actor.specRigidbody == null || actor.specRigidbody.HitboxPixelCollider == null)
                    continue;
                // Embers use the raw hitbox. Flames start from the hitbox, are widened to cover a
                // manual hitbox collider, and are then inset. For example, a 2×1 hitbox gives hd
                // (1, 0.5), so the sides move in by 0.15, the bottom by 0.075 and the top by 0.075
                // + 0.05.
                Vector2 uBL = actor.specRigidbody.HitboxPixelCollider.UnitBottomLeft;
                Vector2 uTR = actor.specRigidbody.HitboxPixelCollider.UnitTopRight;
                Vector2 dim = actor.specRigidbody.HitboxPixelCollider.UnitDimensions;
                Vector2 hd = dim / 2f;
                Vector2 minV = uBL, maxV = uTR;
                PixelCollider pc = actor.specRigidbody.GetPixelCollider(ColliderType.HitBox);
                if (pc != null && pc.ColliderGenerationMode == PixelCollider.PixelColliderGeneration.Manual)
                {
                    minV = Vector2.Min(minV, pc.UnitBottomLeft);
                    maxV = Vector2.Max(maxV, pc.UnitTopRight);
                }
                minV += Vector2.Min(hd * 0.15f, new Vector2(0.25f, 0.25f));
                maxV -= Vector2.Min(hd * 0.15f, new Vector2(0.25f, 0.25f));
                maxV.y -= Mathf.Min(hd.y * 0.1f, 0.1f);
                // Pass 0 draws red fire and pass 1 draws green fire, each with its own ember and
                // flame counters.
                for (int pass = 0; pass < 2; pass++)
                {
                    bool green = pass == 1;
                    if (green ? !vfx.greenFire : !vfx.redFire) continue;
                    GameActorFireEffect fx = StatusEffectFor(green ? "green_fire" : "fire") as GameActorFireEffect;
                    // Embers only accumulate at high shader quality.
                    float ember = green ? vfx.greenEmberCounter : vfx.emberCounter;
                    if (sparkKeep > 0f)
                    {
                        // Embers accrue at 30 per second and the fractional part carries over. For
                        // example, dt 0.05 from 0 gives 1.5, which bursts 1 ember and keeps 0.5.
                        // Exactly 1.0 waits for the next frame because the test is strict.
                        ember += 30f * dt;
                        if (ember > 1f)
                        {
                            int n = Mathf.FloorToInt(ember);
                            ember -= n;
                            try
                            {
                                GlobalSparksDoer.DoRandomParticleBurst(n, uBL, uTR, new Vector3(1f, 1f, 0f),
                                    120f, 0.75f, null, null, null,
                                    GlobalSparksDoer.SparksType.EMBERS_SWIRLING);
                                enemyStatusBurningBursts++;
                            }
                            catch (Exception) { }
                        }
                    }
                    // At low quality the counter is written back unchanged, so it does not build
                    // up.
                    if (green) vfx.greenEmberCounter = ember; else vfx.emberCounter = ember;
                    if (fx != null)
                    {
                        // Flames per second equal flameNumPerSquareUnit × 0.5 × the hitbox area,
                        // with the area capped at 30, rounded. For example, a value of 10 on a 2×1
                        // hitbox gives 10 per second.
                        int flameN = Mathf.RoundToInt(fx.flameNumPerSquareUnit * 0.5f *
                            Mathf.Min(30f, dim.x * dim.y));
                        float flameAcc = (green ? vfx.greenFlameCounter : vfx.flameCounter) + dt * flameN;
                        if (flameAcc > 1f)
                        {
                            int n = Mathf.FloorToInt(flameAcc);
                            flameAcc -= n;
                            try
                            {
                                // The spark type follows the effect's IsGreenFire flag rather than
                                // the pass number.
                                GlobalSparksDoer.DoRandomParticleBurst(n, minV, maxV, Vector3.zero, 0f, 0f, null, null, null,
                                    fx.IsGreenFire ? GlobalSparksDoer.SparksType.STRAIGHT_UP_GREEN_FIRE :
                                        GlobalSparksDoer.SparksType.STRAIGHT_UP_FIRE);
                                enemyStatusBurningBursts++;
                            }
                            catch (Exception) { }
                        }
                        if (green) vfx.greenFlameCounter = flameAcc; else vfx.flameCounter = flameAcc;
                    }
                }
            }
        }

        /// <summary>
        /// Destroys every tracked overhead object, skipping fire markers, then despawns the stun
        /// swirl, destroys the debuff marker and removes the record. Nothing happens for an unknown
        /// id.
        /// </summary>
        private void DropEnemyStatusVfx(int id)
        {
            if (!enemyStatusVfxByEntity.TryGetValue(id, out EnemyStatusVfx vfx)) return;
            for (int k = 0; k < vfx.objects.Count; k++)
            {
                GameObject o = vfx.objects[k];
                if (o == null) continue;
                try { UnityEngine.Object.Destroy(o); enemyStatusVfxRemoved++; } catch (Exception) { }
            }
            if (vfx.stunVfx != null) { SpawnManager.Despawn(vfx.stunVfx); enemyStatusVfxRemoved++; }
            if (vfx.debuffVfx != null) { UnityEngine.Object.Destroy(vfx.debuffVfx.gameObject); enemyStatusVfxRemoved++; }
            enemyStatusVfxByEntity.Remove(id);
        }

        /// A snapshot named an entity that is not known here yet.  Held until the actor arrives or
        /// the 6 s expiry.
        private void DeferEnemyStatus(int id, byte flags, Color tint, byte flashSeq,
            int flashCollider = -1)
        {
            // The 6 s expiry runs on unscaled time, so pauses and time scaling do not stretch it.
            PendingEnemyStatus pend = new PendingEnemyStatus();
            pend.flags = flags;
            pend.tint = tint;
            pend.flashSeq = flashSeq;
            pend.flashCollider = flashCollider;
            pend.until = Time.unscaledTime + 6f;
            // At most 64 ids are held. An id already held is overwritten by its newest snapshot
            // even at the cap, but a new id beyond the cap is dropped and counted as expired.
            if (!enemyStatusPending.ContainsKey(id) && enemyStatusPending.Count >= 64)
            {
                enemyStatusDeferredExpired++;
                return;
            }
            enemyStatusPending[id] = pend;
            enemyStatusDeferred++;
            if (enemyStatusDeferLogged < 8) { enemyStatusDeferLogged++;
                LogBoth("enemy status deferred id=" + id + " flags=" + flags + " (definition not here yet)"); }
        }

        /// <summary>
        /// Consumes the pending entry once the actor exists. An expired entry is thrown away even
        /// if the periodic sweep has not reached it yet. The flash sequence is replayed before the
        /// status itself.
        /// </summary>
        private void ApplyPendingEnemyStatus(int id, AIActor actor)
        {
            if (actor == null) return;
            if (!enemyStatusPending.TryGetValue(id, out PendingEnemyStatus pend)) return;
            enemyStatusPending.Remove(id);
            if (Time.unscaledTime >= pend.until) { enemyStatusDeferredExpired++; return; }
            ReceiveEnemyFlashSequence(id, pend.flashSeq, pend.flashCollider);
            ApplyEnemyStatusToActor(id, actor, pend.flags, pend.tint);
            enemyStatusDeferredApplied++;
            if (enemyStatusDeferLogged < 8) { enemyStatusDeferLogged++;
                LogBoth("enemy status deferred applied id=" + id + " flags=" + pend.flags); }
        }

        /// <summary>
        /// Sweeps at most once per 0.5 s of accumulated dt, and any overshoot is discarded when the
        /// timer resets. Expired keys are collected first because removing entries while
        /// enumerating a Dictionary throws.
        /// </summary>
        private void TickPendingEnemyStatus(float dt)
        {
            if (enemyStatusPending.Count == 0) return;
            enemyStatusPendingTimer += dt;
            if (enemyStatusPendingTimer < 0.5f) return;
            enemyStatusPendingTimer = 0f;
            enemyStatusPendingScratch.Clear();
            foreach (KeyValuePair<int, PendingEnemyStatus> kv in enemyStatusPending)
                if (Time.unscaledTime >= kv.Value.until) enemyStatusPendingScratch.Add(kv.Key);
            for (int i = 0; i < enemyStatusPendingScratch.Count; i++)
            {
                enemyStatusPending.Remove(enemyStatusPendingScratch[i]);
                enemyStatusDeferredExpired++;
            }
        }

        /// <summary>
        /// Clears all send and receive bookkeeping. Active flashes are restored before their maps
        /// are cleared, so actors are not left holding flash tints with OverrideColorOverridden
        /// set.
        /// </summary>
        private void ResetEnemyStatusState()
        {
            enemyStatusErrorLogAt = 0f;
            enemyStatusPending.Clear();
            enemyStatusPendingTimer = 0f;
            enemyStatusLastSent.Clear();
            enemyStatusRefreshTimer = 0f;
            enemyStatusSequence = 0u;
            enemyStatusSequenceSeen.Clear();
            foreach (KeyValuePair<int, EnemyFlashState> kv in enemyFlashByEntity)
                if (kv.Value.elapsed >= 0f) RestoreEnemyFlash(
                    enemyStates.TryGetValue(kv.Key, out EnemyState enemy) ? enemy.actor : null,
                    kv.Value);
            enemyFlashByEntity.Clear();
            enemyFlashSeqSeen.Clear();
            localPredictedFlashAt.Clear();
            // The ids are copied out first because DropEnemyStatusVfx removes entries from the
            // dictionary being walked.
            enemyStatusVfxScratch.Clear();
            foreach (KeyValuePair<int, EnemyStatusVfx> kv in enemyStatusVfxByEntity)
                enemyStatusVfxScratch.Add(kv.Key);
            for (int i = 0; i < enemyStatusVfxScratch.Count; i++)
                DropEnemyStatusVfx(enemyStatusVfxScratch[i]);
            enemyStatusVfxByEntity.Clear();
            enemyStatusVfxScratch.Clear();
        }

        /// <summary>
        /// Index -1 stands for actor.sprite, followed by each body sprite, with a repeat of the
        /// main sprite skipped. The shared material is checked for _OverrideColor before the
        /// renderer's owned material is fetched and written. Any exception aborts the rest of the
        /// loop, counts a failure and skips the sync count.
        /// </summary>
        private void SyncMirrorOverrideMaterial(AIActor actor)
        {
            if (actor == null || actor.OverrideColorOverridden) return;
            try
            {
                List<tk2dBaseSprite> parts = actor.healthHaver.bodySprites;
                for (int i = -1; i < parts.Count; i++)
                {
                    tk2dBaseSprite sprite = i < 0 ? actor.sprite : parts[i];
                    if (i >= 0 && sprite == actor.sprite)
                        continue;
                    if (sprite == null || sprite.renderer == null) continue;
                    Material mat = sprite.renderer.sharedMaterial;
                    if (mat == null || !mat.HasProperty("_OverrideColor")) continue;
                    sprite.usesOverrideMaterial = true;
                    mat = OwnedPresentationMaterial.Get(sprite.renderer, false);
                    if (mat != null) mat.SetColor("_OverrideColor", actor.CurrentOverrideColor);
                }
                enemyStatusSyncs++;
            }
            catch (Exception) { enemyStatusFailed++; }
        }

        /// <summary>
        /// The local player is added to the count. A client counts remote players and a host counts
        /// assigned slots; for example, a host with 3 assigned slots gives 4, which returns true.
        /// Before the session starts this is always false.
        /// </summary>
        private bool FourPlayerTopology()
        {
            if (!sessionStarted) return false;
            int players = (IsClient ? remotePlayers.Count : CountAssigned()) + 1;
            return players >= 4;
        }

        /// With four or more players the enemy health modifier is raised by half.
        private static void EnemyHealthFourPlayerPostfix(ref float __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.FourPlayerTopology()) return;
            // For example, a modifier of 1.2 becomes 1.8.
            __result = __result * 1.5f;
        }

        /// <summary>
        /// Runs after HealthHaver.Start. Main bosses only (not sub-bosses) get the level
        /// definition's DPS cap doubled in the private field. The value is taken from the
        /// definition rather than the current field, so running again does not compound it. Levels
        /// without a positive cap are left alone.
        /// </summary>
        private static void BossDpsCapFourPlayerPostfix(HealthHaver __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.FourPlayerTopology() || __instance == null) return;
            if (!__instance.IsBoss || __instance.IsSubboss) return;
            GameManager gm = GameManager.Instance;
            GameLevelDefinition def = gm != null ? gm.GetLastLoadedLevelDefinition() : null;
            if (def == null || def.bossDpsCap <= 0f) return;
            System.Reflection.FieldInfo f = AccessTools.Field(typeof(HealthHaver), "m_bossDpsCap");
            if (f != null) f.SetValue(__instance, def.bossDpsCap * 2f);
        }

        /// <summary>
        /// Installs the stun prefix, the health-modifier and Start postfixes, and the FlashOnHit
        /// prefix. A missing getter or Start method is skipped silently. A missing FlashOnHit is
        /// logged, and the patches already applied stay in place.
        /// </summary>
        private void InstallEnemyStatusHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(BehaviorSpeculator), "Stun", new Type[] { typeof(float), typeof(bool) }, null),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "EnemyStunPrefix"));
            System.Reflection.MethodInfo scale = AccessTools.PropertyGetter(typeof(AIActor), "BaseLevelHealthModifier");
            if (scale != null)
                harmony.Patch(scale, postfix: new HarmonyMethod(AccessTools.Method(typeof(EtgMultiplayerPlugin),
                    "EnemyHealthFourPlayerPostfix", null, null)));
            System.Reflection.MethodInfo start = AccessTools.Method(typeof(HealthHaver), "Start", null, null);
            if (start != null)
                harmony.Patch(start, postfix: new HarmonyMethod(AccessTools.Method(typeof(EtgMultiplayerPlugin),
                    "BossDpsCapFourPlayerPostfix", null, null)));
            System.Reflection.MethodInfo m = AccessTools.Method(typeof(HealthHaver), "FlashOnHit",
                new Type[] { typeof(DamageCategory), typeof(PixelCollider) }, null);
            if (m == null) { LogBoth("enemy flash hook missing: HealthHaver.FlashOnHit not found"); return; }
            harmony.Patch(m, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("EnemyFlashPrefix")));
        }

        /// <summary>
        /// Returning false makes Harmony skip Stun. That happens only on a client in a started
        /// session, for actors that have an enemy id.
        /// </summary>
        public static bool EnemyStunPrefix(BehaviorSpeculator __instance)
        {
            EtgMultiplayerPlugin p = Instance;
            return p == null || !p.IsClient || !p.sessionStarted || p.EnemyIdForActor(__instance.aiActor) < 0;
        }

        /// <summary>
        /// A void prefix, so FlashOnHit always runs afterwards. This just hands the hit collider to
        /// NoteEnemyFlash first.
        /// </summary>
        public static void EnemyFlashPrefix(HealthHaver __instance, PixelCollider hitPixelCollider)
        {
            if (Instance == null) return;
            Instance.NoteEnemyFlash(__instance, hitPixelCollider);
        }
    }

}
