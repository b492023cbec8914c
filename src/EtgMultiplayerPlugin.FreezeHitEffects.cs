/*
 * Gives each status effect a compact source key so that a peer can rebuild the same freeze,
 * poison, fire, charm or cheese effect on an enemy from that key alone. The key is made of pickup
 * id, source kind, projectile kind, module, variant and component. A static catalog is built
 * lazily from the pickup database, and every describe and resolve method searches it in order, so
 * earlier entries win. ApplyRemoteFreezeHits turns received actions into debuffs, transformations,
 * stuns and effects on one enemy, and marks the hitting slot in instance fields while each effect
 * is applied. The same class handles the Friendship Cookie revival: a prefix gates item use, a
 * transpiler redirects other-player and UI calls, and a coroutine drives the native resurrection
 * and then restores the player.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Player being revived through the boss path. CookieRevivalOtherPlayer and
        /// CookieRevivalPlayerUI treat it the same way as the cookie and chest revivers.
        /// </summary>
        private PlayerController bossRevivingPlayer;
        /// <summary>
        /// Catalog shared by every instance. It stays null until FreezeEffectSources finds a pickup
        /// database; after that the same list is returned on every call.
        /// </summary>
        private static List<FreezeEffectSourceEntry> freezeEffectSources;
        /// <summary>
        /// Player whose cookie revival is running. RunCookieRevival's finally block and
        /// ClearCookieRevival both reset it to null, which ends the redirects in
        /// CookieRevivalOtherPlayer and CookieRevivalPlayerUI.
        /// </summary>
        private PlayerController cookieRevivingPlayer;
        /// <summary>
        /// Enumerator of the running cookie revival coroutine, kept so that ClearCookieRevival can
        /// stop and dispose it.
        /// </summary>
        private IEnumerator cookieRevival;
        /// <summary>
        /// Reflected trap list field. InstallFuselierTrapHooks refuses to patch anything while it
        /// is null.
        /// </summary>
        private static readonly FieldInfo FuselierTrapList;

        /// <summary>
        /// Slot whose freeze or health hit is being applied right now. ApplyRemoteFreezeHits sets
        /// one of them only around each ApplyEffect call, so the value can be read during that call
        /// and is put back afterwards.
        /// </summary>
        private int applyingFreezeHitSlot, applyingHealthHitSlot;

        /// <summary>
        /// Replays a batch of status actions received for one enemy, dispatching on action.kind: 8
        /// is a wolf debuff, 0 a transformation, 3 a stun, 9 a direct gun status, and every other
        /// kind a freeze or health effect. A null array does nothing. An unresolved resource is
        /// logged and skipped, and the rest of the batch still runs.
        /// </summary>
        private void ApplyRemoteFreezeHits(AIActor actor, FreezeHitAction[] actions, int slot)
        {
            if (actions == null)
                return;
            // Captured once before the loop, so an action that kills the enemy partway through
            // does not block later alive-gated actions in the same batch. A batch for an already
            // dead enemy still applies wolf debuffs, stuns whose flags carry bit 2, and kinds 2, 6
            // and 7.
            bool wasAlive = !actor.healthHaver.IsDead;
            foreach (var action in actions)
            {
                // The debuff is applied at strength 1 whether or not the enemy was alive.
                if (action.kind == 8)
                {
                    var debuff = ResolveWolfDebuff(action.target);
                    if (debuff != null)
                        actor.ApplyEffect(debuff, 1f, null);
                    else
                        LogBoth("Wolf debuff resource unresolved: " + action.target);
                    continue;
                }
                // This kind checks IsDead afresh instead of using wasAlive, so the transformation
                // is skipped if an earlier action in this batch killed the enemy. If the enemy
                // cannot be found for the target, nothing happens and nothing is logged.
                if (action.kind == 0)
                {
                    if (!actor.healthHaver.IsDead)
                    {
                        var transform = EnemyDatabase.GetOrLoadByGuid(action.target.ToString("N"));
                        if (transform != null)
                            TransformDevolverEnemy(
                                actor,
                                transform,
                                (GameObject)ResourceCache.Acquire(
                                    "Global VFX/VFX_Item_Spawn_Poof"),
                                slot);
                    }
                    continue;
                }
                // Bit 1 of stunFlags becomes the boolean argument of ApplyStunHit, and bit 2 lets
                // the stun land even on an enemy that was dead when the batch began. For example,
                // flags 3 does both, and flags 0 stuns only an enemy that was alive. Enemies
                // without a behaviorSpeculator are skipped.
                if (action.kind == 3)
                {
                    if (((action.stunFlags & 2) != 0 ||
                         wasAlive) && actor.behaviorSpeculator != null)
                        ApplyStunHit(
                            actor.behaviorSpeculator,
                            action.stunDuration,
                            (action.stunFlags & 1) != 0,
                            slot);
                    continue;
                }
                // Direct gun statuses are the charm and cheese catalog entries. They are applied
                // only to enemies alive at the start of the batch, at the action's partial
                // strength, and the shared catalog instance is passed in as it is.
                if (action.kind == 9)
                {
                    if (wasAlive)
                    {
                        var effect = ResolveDirectGunStatus(action.source);
                        if (effect != null)
                            actor.ApplyEffect(
                                effect,
                                action.partial,
                                null);
                        else
                            LogBoth("Direct gun status unresolved: " +
                                    action.source.pickup + "/" + action.source.variant);
                    }
                    continue;
                }
                // At this point kinds 2 and 6 and above always apply, while kinds 1, 4 and 5 need
                // the enemy to have been alive at the start of the batch. Kinds above 2 resolve a
                // health effect, with 5 and 7 choosing the fire type. Kinds 1 and 2 resolve a
                // fresh freeze copy that carries action.amount. For example, kind 7 on a dead
                // enemy still applies a fire effect.
                if (action.kind == 2 ||
                    action.kind >= 6 ||
                    wasAlive)
                {
                    GameActorEffect effect;
                    if (action.kind > 2)
                        effect = ResolveHealthEffect(
                            action.source,
                            action.kind == 5 ||
                            action.kind == 7);
                    else
                        effect = ResolveFreezeEffect(
                            action.source,
                            action.amount);
                    if (effect != null)
                    {
                        // Both slots are saved before either is overwritten and restored in
                        // finally. That way a nested call leaves the outer slot intact, and an
                        // exception from ApplyEffect does not leave this hit's slot behind.
                        int previousFreezeSlot = applyingFreezeHitSlot;
                        int previousHealthSlot = applyingHealthHitSlot;
                        if (action.kind <= 2)
                            applyingFreezeHitSlot = slot;
                        else
                            applyingHealthHitSlot = slot;
                        try
                        {
                            actor.ApplyEffect(
                                effect,
                                action.partial,
                                null);
                        }
                        finally
                        {
                            applyingFreezeHitSlot = previousFreezeSlot;
                            applyingHealthHitSlot = previousHealthSlot;
                        }
                    }
                    else
                        LogBoth("Status hit resource unresolved: " +
                                action.source.pickup + "/" +
                                action.source.kind);
                }
            }
        }

        /// <summary>
        /// Typed entry point for freeze effects. The health variant below shares the same catalog
        /// search.
        /// </summary>
        internal static bool TryDescribeFreezeEffect(GameActorFreezeEffect effect,
                                                     out FreezeEffectSource source)
        {
            return TryDescribeEffectSource(effect, out source);
        }

        internal static bool TryDescribeHealthEffect(GameActorHealthEffect effect,
                                                     out FreezeEffectSource source)
        {
            return TryDescribeEffectSource(effect, out source);
        }

        /// <summary>
        /// Searches in two passes. The identity pass lets an effect taken straight from a catalog
        /// object find its own entry, even when another entry has an equal configuration. The
        /// second pass needs the exact runtime type plus a field-by-field match, which catches
        /// copies such as those made by CopyFreezeEffect. The first hit in catalog order wins. A
        /// null effect returns false with a default source.
        /// </summary>
        private static bool TryDescribeEffectSource(GameActorEffect effect,
                                                    out FreezeEffectSource source)
        {
            source = default(FreezeEffectSource);
            if (effect == null)
                return false;
            var catalog = FreezeEffectSources();
            for (int i = 0; i < catalog.Count; i++)
            {
                var entry = catalog[i];
                if (object.ReferenceEquals(effect, entry.effect))
                {
                    source = entry.source;
                    return true;
                }
            }
            for (int i = 0; i < catalog.Count; i++)
            {
                var entry = catalog[i];
                if (effect.GetType() != entry.effect.GetType())
                    continue;
                // The wrappers pass only freeze or health effects, so anything that is not a
                // freeze effect is compared as a health effect, fire included. The exact-type
                // check above guarantees that the catalog entry casts the same way.
                var freeze = effect as GameActorFreezeEffect;
                bool same = freeze != null
                    ? SameFreezeEffectConfiguration(
                        freeze,
                        (GameActorFreezeEffect)entry.effect)
                    : SameHealthEffectConfiguration(
                        (GameActorHealthEffect)effect,
                        (GameActorHealthEffect)entry.effect);
                if (same)
                {
                    source = entry.source;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps the status applied by a fired shot to the catalog entries that carry a direct
        /// projectile. These are the charm and cheese entries. The shot needs a source gun, and an
        /// entry must have the gun's pickup id, the same exact effect type, a projectile that
        /// passes ProjectileMatches, and the same base configuration. Returns false, with a default
        /// source, when the gun or effect is null or no entry matches.
        /// </summary>
        private static bool TryDescribeDirectGunStatus(Projectile shot,
                                                       GameActorEffect effect,
                                                       out FreezeEffectSource source)
        {
            source = default(FreezeEffectSource);
            var gun = shot.PossibleSourceGun;
            if (gun == null || effect == null)
                return false;
            foreach (var entry in FreezeEffectSources())
            {
                if (entry.directProjectile == null ||
                    entry.source.pickup != gun.PickupObjectId ||
                    effect.GetType() != entry.effect.GetType() ||
                    !ProjectileMatches(
                        entry.directProjectile,
                        shot,
                        true) ||
                    !SameEffectConfiguration(
                        effect,
                        entry.effect))
                    continue;
                // Cheese carries goop and crystal fields that SameEffectConfiguration does not
                // compare. A difference in any of them moves on to the next entry instead of
                // failing the whole lookup. Charm entries need only the base fields to match.
                var cheese = effect as GameActorCheeseEffect;
                if (cheese != null)
                {
                    var catalogCheese =
                        (GameActorCheeseEffect)entry.effect;
                    if (cheese.CheeseAmount !=
                            catalogCheese.CheeseAmount ||
                        cheese.CheeseGoop !=
                            catalogCheese.CheeseGoop ||
                        cheese.CheeseGoopRadius !=
                            catalogCheese.CheeseGoopRadius ||
                        !SameFreezeCrystals(
                            cheese.CheeseCrystals,
                            catalogCheese.CheeseCrystals) ||
                        cheese.crystalNum !=
                            catalogCheese.crystalNum ||
                        cheese.crystalRot !=
                            catalogCheese.crystalRot ||
                        cheese.crystalVariation.x !=
                            catalogCheese.crystalVariation.x ||
                        cheese.crystalVariation.y !=
                            catalogCheese.crystalVariation.y ||
                        cheese.debrisMinForce !=
                            catalogCheese.debrisMinForce ||
                        cheese.debrisMaxForce !=
                            catalogCheese.debrisMaxForce ||
                        cheese.debrisAngleVariance !=
                            catalogCheese.debrisAngleVariance ||
                        cheese.vfxExplosion !=
                            catalogCheese.vfxExplosion)
                        continue;
                }
                source = entry.source;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inverse of TryDescribeDirectGunStatus. Returns the first direct-projectile entry with an
        /// identical key, as the shared catalog instance rather than a copy. Returns null when no
        /// entry matches, and ApplyRemoteFreezeHits logs that case.
        /// </summary>
        private static GameActorEffect ResolveDirectGunStatus(
            FreezeEffectSource source)
        {
            foreach (var entry in FreezeEffectSources())
            {
                if (entry.directProjectile != null &&
                    SameFreezeEffectSource(source, entry.source))
                    return entry.effect;
            }
            return null;
        }

        /// <summary>
        /// Accepts only entries whose runtime type is exactly GameActorFreezeEffect, so subclasses
        /// under the same key are skipped. Each hit gets a new copy carrying its own amount, so the
        /// catalog instance is never changed. For example, amount 12.5 yields a new effect with
        /// FreezeAmount 12.5 and every other copied field equal to the entry's.
        /// </summary>
        internal static GameActorFreezeEffect ResolveFreezeEffect(
            FreezeEffectSource source,
            float freezeAmount)
        {
            var catalog = FreezeEffectSources();
            for (int i = 0; i < catalog.Count; i++)
            {
                var entry = catalog[i];
                if (SameFreezeEffectSource(source, entry.source) &&
                    entry.effect.GetType() == typeof(GameActorFreezeEffect))
                    return CopyFreezeEffect(
                        (GameActorFreezeEffect)entry.effect,
                        freezeAmount);
            }
            return null;
        }

        /// <summary>
        /// When fire is true, only an exact GameActorFireEffect matches; otherwise only an exact
        /// GameActorHealthEffect matches. The catalog instance itself is returned without copying,
        /// so every caller shares it.
        /// </summary>
        internal static GameActorHealthEffect ResolveHealthEffect(
            FreezeEffectSource source,
            bool fire)
        {
            var type = fire
                ? typeof(GameActorFireEffect)
                : typeof(GameActorHealthEffect);
            var catalog = FreezeEffectSources();
            for (int i = 0; i < catalog.Count; i++)
            {
                var entry = catalog[i];
                if (SameFreezeEffectSource(source, entry.source) &&
                    entry.effect.GetType() == type)
                    return (GameActorHealthEffect)entry.effect;
            }
            return null;
        }

        /// <summary>
        /// Builds the catalog on first use. If the pickup database is not available yet, a
        /// throwaway empty list is returned without caching, so a later call tries again. The field
        /// is assigned before the loop because AddEffectSource appends to the field directly.
        /// Entries follow database order: for a gun, each module's regular projectiles come before
        /// its charge projectiles, and then come that pickup's item entries.
        /// </summary>
        private static List<FreezeEffectSourceEntry> FreezeEffectSources()
        {
            if (freezeEffectSources != null)
                return freezeEffectSources;
            var database = PickupObjectDatabase.Instance;
            if (database == null)
                return new List<FreezeEffectSourceEntry>();
            freezeEffectSources = new List<FreezeEffectSourceEntry>();
            foreach (var pickup in database.Objects)
            {
                // Null pickups and ids outside 0 to TrapOwnerFamily get no entries, so their
                // effects can never be described or resolved.
                if (pickup == null ||
                    pickup.PickupObjectId < 0 ||
                    pickup.PickupObjectId > TrapOwnerFamily)
                    continue;
                var gun = pickup as Gun;
                if (gun != null)
                    for (int module = 0; module <= 255;
                         module++)
                    {
                        ProjectileModule shotModule;
                        if (!TryGunShotModule(gun, module, out shotModule))
                            break;
                        if (shotModule == null) continue;
                        // The final projectile counts as one extra regular variant. For example,
                        // three projectiles plus a final projectile give variants 0 to 3, each
                        // passed to GunShotProjectileAt with projectile kind 1.
                        int projectileCount = shotModule.projectiles.Count +
                            (shotModule.finalProjectile != null ? 1 : 0);
                        for (int variant = 0;
                             variant < projectileCount &&
                             variant <= 255;
                             variant++)
                            AddProjectileEffectSources(
                                gun,
                                module,
                                1,
                                variant,
                                GunShotProjectileAt(
                                    shotModule,
                                    1,
                                    variant));
                        // Charge projectiles are keyed with projectile kind 2, and a null charge
                        // list counts as zero.
                        int chargeCount =
                            shotModule.chargeProjectiles != null
                                ? shotModule.chargeProjectiles.Count
                                : 0;
                        for (int variant = 0;
                             variant < chargeCount &&
                             variant <= 255;
                             variant++)
                            AddProjectileEffectSources(
                                gun,
                                module,
                                2,
                                variant,
                                GunShotProjectileAt(
                                    shotModule,
                                    2,
                                    variant));
                    }
                // Item statuses use source kind 3 with zeros for every other key field, so the
                // pickup id alone distinguishes them. The freeze, poison and fire entries of one
                // item therefore share a key and differ only by effect type, which is why the
                // resolvers also check type.
                var itemStatus = pickup as BulletStatusEffectItem;
                if (itemStatus != null)
                {
                    if (itemStatus.AppliesFreeze)
                        AddEffectSource(
                            pickup,
                            3,
                            0,
                            0,
                            0,
                            0,
                            itemStatus.FreezeModifierEffect);
                    if (itemStatus.AppliesDamageOverTime)
                        AddEffectSource(
                            pickup,
                            3,
                            0,
                            0,
                            0,
                            0,
                            itemStatus.HealthModifierEffect);
                    if (itemStatus.AppliesFire)
                        AddEffectSource(
                            pickup,
                            3,
                            0,
                            0,
                            0,
                            0,
                            itemStatus.FireModifierEffect);
                }
                // Chaos entries use kind 4. The freeze effect is added without a weight check,
                // while poison and burn are added only when their weight is positive.
                // AddEffectSource drops any null effect.
                var chaos = pickup as ChaosBulletsItem;
                if (chaos != null)
                {
                    AddEffectSource(
                        pickup,
                        4,
                        0,
                        0,
                        0,
                        0,
                        chaos.FreezeModifierEffect);
                    if (chaos.PoisonModifierWeight > 0f)
                        AddEffectSource(
                            pickup,
                            4,
                            0,
                            0,
                            0,
                            0,
                            chaos.HealthModifierEffect);
                    if (chaos.BurnModifierWeight > 0f)
                        AddEffectSource(
                            pickup,
                            4,
                            0,
                            0,
                            0,
                            0,
                            chaos.FireModifierEffect);
                }
                // Among orbital stones, only the garlic identifier gets an entry, keyed with
                // source kind 5.
                var garlic = pickup as IounStoneOrbitalItem;
                if (garlic != null &&
                    garlic.Identifier == IounStoneOrbitalItem
                        .IounStoneIdentifier.GARLIC)
                    AddEffectSource(
                        pickup,
                        5,
                        0,
                        0,
                        0,
                        0,
                        garlic.DefaultFreezeEffect);
            }
            return freezeEffectSources;
        }

        /// <summary>
        /// Catalogs every status one projectile can apply, using source kind 0 for effects on the
        /// projectile itself, 1 for ModifyProjectileSynergyProcessor components, 2 for
        /// ModifyBeamSynergyProcessor components and 6 for freeze explosions from
        /// ExplosiveModifier. The component field is the index among components of the same type,
        /// capped at 255 to fit the key byte. A null projectile adds nothing.
        /// </summary>
        private static void AddProjectileEffectSources(
            Gun gun,
            int module,
            int projectileKind,
            int variant,
            Projectile projectile)
        {
            if (projectile == null)
                return;
            // These two entries keep the projectile, which lets TryDescribeDirectGunStatus also
            // compare the shot itself. They share source kind 0 with the projectile's own freeze,
            // poison and fire entries and are told apart only by effect type.
            if (gun.PickupObjectId == 200 &&
                projectileKind == 2 &&
                projectile.AppliesCharm)
                AddEffectSource(
                    gun,
                    0,
                    projectileKind,
                    module,
                    variant,
                    0,
                    projectile.charmEffect,
                    projectile);
            if (gun.PickupObjectId == 626 &&
                projectileKind == 1 &&
                projectile.AppliesCheese)
                AddEffectSource(
                    gun,
                    0,
                    projectileKind,
                    module,
                    variant,
                    0,
                    projectile.cheeseEffect,
                    projectile);
            if (projectile.AppliesFreeze)
                AddEffectSource(
                    gun,
                    0,
                    projectileKind,
                    module,
                    variant,
                    0,
                    projectile.freezeEffect);
            if (projectile.AppliesPoison)
                AddEffectSource(
                    gun,
                    0,
                    projectileKind,
                    module,
                    variant,
                    0,
                    projectile.healthEffect);
            if (projectile.AppliesFire)
                AddEffectSource(
                    gun,
                    0,
                    projectileKind,
                    module,
                    variant,
                    0,
                    projectile.fireEffect);
            // Each synergy processor can add freeze, poison and fire under one key, and the
            // entries differ by effect type.
            var synergyStatuses =
                projectile.GetComponents<ModifyProjectileSynergyProcessor>();
            for (int component = 0;
                 component < synergyStatuses.Length &&
                 component <= 255;
                 component++)
            {
                var status = synergyStatuses[component];
                if (status.AddsFreeze)
                    AddEffectSource(
                        gun,
                        1,
                        projectileKind,
                        module,
                        variant,
                        component,
                        status.FreezeEffect);
                if (status.AddsPoison)
                    AddEffectSource(
                        gun,
                        1,
                        projectileKind,
                        module,
                        variant,
                        component,
                        status.PoisonEffect);
                if (status.AddsFire)
                    AddEffectSource(
                        gun,
                        1,
                        projectileKind,
                        module,
                        variant,
                        component,
                        status.FireEffect);
            }
            // Beam synergy processors contribute only a freeze effect, keyed by the component's
            // index among beam processors.
            var beamStatuses =
                projectile.GetComponents<ModifyBeamSynergyProcessor>();
            for (int component = 0;
                 component < beamStatuses.Length &&
                 component <= 255;
                 component++)
            {
                var status = beamStatuses[component];
                if (status.AddsFreezeEffect)
                    AddEffectSource(
                        gun,
                        2,
                        projectileKind,
                        module,
                        variant,
                        component,
                        status.FreezeEffect);
            }
            var explosives =
                projectile.GetComponents<ExplosiveModifier>();
            for (int component = 0;
                 component < explosives.Length &&
                 component <= 255;
                 component++)
            {
                var explosive = explosives[component];
                // Only explosions that are enabled, have data and are marked as freeze explosions
                // are cataloged.
                if (explosive.doExplosion &&
                    explosive.explosionData != null &&
                    explosive.explosionData.isFreezeExplosion)
                    AddEffectSource(
                        gun,
                        6,
                        projectileKind,
                        module,
                        variant,
                        component,
                        explosive.explosionData.freezeEffect);
            }
        }

        /// <summary>
        /// Appends one entry to the static catalog, skipping null effects so that callers can pass
        /// fields unchecked. The narrowing casts to byte rely on the callers keeping projectile
        /// kind, module, variant and component at 255 or below. The list must already exist, which
        /// FreezeEffectSources ensures before any call reaches here.
        /// </summary>
        private static void AddEffectSource(
            PickupObject pickup,
            byte kind,
            int projectileKind,
            int module,
            int variant,
            int component,
            GameActorEffect effect,
            Projectile directProjectile = null)
        {
            if (effect == null)
                return;
            var source = new FreezeEffectSource
            {
                pickup = pickup.PickupObjectId,
                kind = kind,
                projectileKind = (byte)projectileKind,
                module = (byte)module,
                variant = (byte)variant,
                component = (byte)component
            };
            freezeEffectSources.Add(
                new FreezeEffectSourceEntry
                {
                    source = source,
                    effect = effect,
                    directProjectile = directProjectile
                });
        }

        /// <summary>
        /// Two keys are equal only when all six fields match.
        /// </summary>
        private static bool SameFreezeEffectSource(FreezeEffectSource left,
                                                   FreezeEffectSource right)
        {
            return left.pickup == right.pickup &&
                   left.kind == right.kind &&
                   left.projectileKind == right.projectileKind &&
                   left.module == right.module &&
                   left.variant == right.variant &&
                   left.component == right.component;
        }

        /// <summary>
        /// Compares the fields shared by every GameActorEffect. The identifier uses ordinal string
        /// comparison, durations use exact float equality, and colors are compared channel by
        /// channel. A difference in any one field makes the two effects distinct.
        /// </summary>
        private static bool SameEffectConfiguration(GameActorEffect left,
                                                    GameActorEffect right)
        {
            return left.AffectsPlayers == right.AffectsPlayers &&
                   left.AffectsEnemies == right.AffectsEnemies &&
                   string.Equals(left.effectIdentifier,
                                 right.effectIdentifier,
                                 StringComparison.Ordinal) &&
                   left.resistanceType == right.resistanceType &&
                   left.stackMode == right.stackMode &&
                   left.duration == right.duration &&
                   left.maxStackedDuration == right.maxStackedDuration &&
                   left.AppliesTint == right.AppliesTint &&
                   SameFreezeColor(left.TintColor, right.TintColor) &&
                   left.AppliesDeathTint == right.AppliesDeathTint &&
                   SameFreezeColor(left.DeathTintColor,
                                   right.DeathTintColor) &&
                   left.AppliesOutlineTint == right.AppliesOutlineTint &&
                   SameFreezeColor(left.OutlineTintColor,
                                   right.OutlineTintColor) &&
                   left.OverheadVFX == right.OverheadVFX &&
                   left.PlaysVFXOnActor == right.PlaysVFXOnActor;
        }

        /// <summary>
        /// Adds damage per second to enemies and goop ignition to the base comparison. When left is
        /// a fire effect, right is cast to fire too; callers check exact types first, so both sides
        /// match. Fire effects also compare flame visuals, density, buffer, animation variation,
        /// move chance and the green flag.
        /// </summary>
        private static bool SameHealthEffectConfiguration(
            GameActorHealthEffect left,
            GameActorHealthEffect right)
        {
            if (!SameEffectConfiguration(left, right) ||
                left.DamagePerSecondToEnemies !=
                    right.DamagePerSecondToEnemies ||
                left.ignitesGoops != right.ignitesGoops)
                return false;
            var leftFire = left as GameActorFireEffect;
            if (leftFire == null)
                return true;
            var rightFire = (GameActorFireEffect)right;
            return SameFreezeCrystals(leftFire.FlameVfx,
                                      rightFire.FlameVfx) &&
                   leftFire.flameNumPerSquareUnit ==
                       rightFire.flameNumPerSquareUnit &&
                   leftFire.flameBuffer.x ==
                       rightFire.flameBuffer.x &&
                   leftFire.flameBuffer.y ==
                       rightFire.flameBuffer.y &&
                   leftFire.flameFpsVariation ==
                       rightFire.flameFpsVariation &&
                   leftFire.flameMoveChance ==
                       rightFire.flameMoveChance &&
                   leftFire.IsGreenFire == rightFire.IsGreenFire;
        }

        /// <summary>
        /// FreezeAmount is not compared, so a copy made by CopyFreezeEffect with any amount still
        /// matches the entry it came from.
        /// </summary>
        private static bool SameFreezeEffectConfiguration(
            GameActorFreezeEffect left,
            GameActorFreezeEffect right)
        {
            return SameEffectConfiguration(left, right) &&
                   left.UnfreezeDamagePercent ==
                       right.UnfreezeDamagePercent &&
                   SameFreezeCrystals(left.FreezeCrystals,
                                      right.FreezeCrystals) &&
                   left.crystalNum == right.crystalNum &&
                   left.crystalRot == right.crystalRot &&
                   left.crystalVariation.x ==
                       right.crystalVariation.x &&
                   left.crystalVariation.y ==
                       right.crystalVariation.y &&
                   left.debrisMinForce == right.debrisMinForce &&
                   left.debrisMaxForce == right.debrisMaxForce &&
                   left.debrisAngleVariance ==
                       right.debrisAngleVariance &&
                   left.vfxExplosion == right.vfxExplosion;
        }

        /// <summary>
        /// The same list instance, including two nulls, counts as equal. Otherwise both lists must
        /// be non-null, of equal length and hold equal objects at each index, so order matters: [a,
        /// b] does not match [b, a].
        /// </summary>
        private static bool SameFreezeCrystals(List<GameObject> left,
                                               List<GameObject> right)
        {
            if (object.ReferenceEquals(left, right))
                return true;
            if (left == null || right == null || left.Count != right.Count)
                return false;
            for (int i = 0; i < left.Count; i++)
            {
                if (left[i] != right[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Exact equality on every channel, alpha included, so even a tiny difference in one
        /// channel counts as a different color.
        /// </summary>
        private static bool SameFreezeColor(Color left, Color right)
        {
            return left.r == right.r &&
                   left.g == right.g &&
                   left.b == right.b &&
                   left.a == right.a;
        }

        /// <summary>
        /// Builds a new effect field by field and takes only FreezeAmount from the caller. The
        /// FreezeCrystals list is shared with the catalog entry, not cloned, so changing that list
        /// on the copy changes the entry as well.
        /// </summary>
        private static GameActorFreezeEffect CopyFreezeEffect(
            GameActorFreezeEffect source,
            float freezeAmount)
        {
            var copy = new GameActorFreezeEffect();
            copy.AffectsPlayers = source.AffectsPlayers;
            copy.AffectsEnemies = source.AffectsEnemies;
            copy.effectIdentifier = source.effectIdentifier;
            copy.resistanceType = source.resistanceType;
            copy.stackMode = source.stackMode;
            copy.duration = source.duration;
            copy.maxStackedDuration = source.maxStackedDuration;
            copy.AppliesTint = source.AppliesTint;
            copy.TintColor = source.TintColor;
            copy.AppliesDeathTint = source.AppliesDeathTint;
            copy.DeathTintColor = source.DeathTintColor;
            copy.AppliesOutlineTint = source.AppliesOutlineTint;
            copy.OutlineTintColor = source.OutlineTintColor;
            copy.OverheadVFX = source.OverheadVFX;
            copy.PlaysVFXOnActor = source.PlaysVFXOnActor;
            copy.FreezeAmount = freezeAmount;
            copy.UnfreezeDamagePercent = source.UnfreezeDamagePercent;
            copy.FreezeCrystals = source.FreezeCrystals;
            copy.crystalNum = source.crystalNum;
            copy.crystalRot = source.crystalRot;
            copy.crystalVariation = source.crystalVariation;
            copy.debrisMinForce = source.debrisMinForce;
            copy.debrisMaxForce = source.debrisMaxForce;
            copy.debrisAngleVariance = source.debrisAngleVariance;
            copy.vfxExplosion = source.vfxExplosion;
            return copy;
        }

        /// <summary>
        /// Written as a Harmony prefix. Returning true lets the original run, which happens outside
        /// a session or for any item other than 412. Returning false skips the original, and
        /// __result decides. During a session the item is usable only when local vitals are ready,
        /// the user is the primary player, the local slot (mySlot on a client, 0 on the host) is
        /// not down, and FindCookieTarget finds someone.
        /// </summary>
        public static bool FriendshipCookieCanBeUsed(
            HealPlayerItem __instance,
            PlayerController user,
            ref bool __result)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted ||
                __instance.PickupObjectId != 412)
                return true;
            __result = plugin.LocalVitalsReady() &&
                       user == GameManager.Instance.PrimaryPlayer &&
                       !plugin.IsCoopDown(plugin.IsClient ? plugin.mySlot : 0) &&
                       plugin.FindCookieTarget(
                           user.CenterPosition,
                           plugin.IsClient ? plugin.mySlot : 0) >= 0;
            return false;
        }

        /// <summary>
        /// Returns the nearest downed slot other than the initiator that has a known position and
        /// an unrevived death: reason is not 9, deaths is at least 1, and revivedDeaths is below
        /// deaths. Returns -1 when none qualifies. Squared distance avoids a square root, and the
        /// strict comparison keeps the lower slot on ties. For example, from (0,0), slot 1 at (3,0)
        /// scores 9 and slot 2 at (0,2) scores 4, so slot 2 is chosen.
        /// </summary>
        private int FindCookieTarget(Vector2 origin, int initiator)
        {
            int result = -1;
            float bestDistance = float.MaxValue;
            for (int slot = 0; slot <= 3; slot++)
            {
                Vector2 position;
                if (slot == initiator || !IsCoopDown(slot) ||
                    !TryCoopPosition(slot, out position))
                    continue;
                CoopLife life = GetCoopLife(slot);
                if (life.reason == 9 ||
                    life.deaths <= 0 ||
                    life.revivedDeaths >= life.deaths)
                    continue;
                float distance = (position - origin).sqrMagnitude;
                if (distance >= bestDistance)
                    continue;
                bestDistance = distance;
                result = slot;
            }
            return result;
        }

        /// <summary>
        /// A downed initiator cannot revive anyone. The target's current death count and
        /// hostFloorCounter are passed with the FriendshipCookie kind, and the result is whatever
        /// CommitCoopRevival reports.
        /// </summary>
        private bool ExecuteCookieRevival(Vector2 origin, int initiator)
        {
            if (IsCoopDown(initiator))
                return false;
            int target = FindCookieTarget(origin, initiator);
            if (target < 0)
                return false;
            CoopLife life = GetCoopLife(target);
            return CommitCoopRevival(target,
                                     life.deaths,
                                     initiator,
                                     hostFloorCounter,
                                     CoopRevivalKind.FriendshipCookie);
        }

        /// <summary>
        /// Copies every instruction and swaps calls to GameManager.GetOtherPlayer and
        /// GameUIRoot.ReenableCoopPlayerUI for the static helpers below. Each helper takes the
        /// original instance as its first parameter and then the original argument, so the
        /// evaluation stack is unchanged. The opcode becomes Call because the helpers are static.
        /// </summary>
        public static IEnumerable<CodeInstruction> CookieRevivalTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo otherPlayer = AccessTools.Method(
                typeof(GameManager), "GetOtherPlayer");
            MethodInfo playerUI = AccessTools.Method(
                typeof(GameUIRoot), "ReenableCoopPlayerUI");
            foreach (CodeInstruction instruction in instructions)
            {
                CodeInstruction replacement =
                    new CodeInstruction(instruction);
                if (replacement.Calls(otherPlayer))
                {
                    replacement.opcode = OpCodes.Call;
                    replacement.operand = AccessTools.Method(
                        typeof(EtgMultiplayerPlugin),
                        "CookieRevivalOtherPlayer");
                }
                else if (replacement.Calls(playerUI))
                {
                    replacement.opcode = OpCodes.Call;
                    replacement.operand = AccessTools.Method(
                        typeof(EtgMultiplayerPlugin),
                        "CookieRevivalPlayerUI");
                }
                yield return replacement;
            }
        }

        /// <summary>
        /// While this player is in a cookie, chest or boss revival, returns the player itself
        /// instead of the other player, so the redirected code acts on the reviving player. Without
        /// a plugin instance, or for any other player, the original lookup runs.
        /// </summary>
        public static PlayerController CookieRevivalOtherPlayer(
            GameManager game,
            PlayerController player)
        {
            var plugin = Instance;
            return plugin != null && (plugin.cookieRevivingPlayer == player ||
                   plugin.chestRevivingPlayer == player ||
                   plugin.bossRevivingPlayer == player)
                ? player
                : game.GetOtherPlayer(player);
        }

        /// <summary>
        /// Players who are not reviving get the original UI re-enable. For a reviving player, only
        /// the ammo and item controllers at index 0 are made visible, and their temporary
        /// visibility block is cleared.
        /// </summary>
        public static void CookieRevivalPlayerUI(
            GameUIRoot ui,
            PlayerController player)
        {
            var plugin = Instance;
            if (plugin == null || (plugin.cookieRevivingPlayer != player &&
                plugin.chestRevivingPlayer != player &&
                plugin.bossRevivingPlayer != player))
            {
                ui.ReenableCoopPlayerUI(player);
                return;
            }
            ui.ammoControllers[0].GetComponent<dfPanel>().IsVisible = true;
            ui.ammoControllers[0].ToggleRenderers(true);
            ui.itemControllers[0].GetComponent<dfPanel>().IsVisible = true;
            ui.itemControllers[0].ToggleRenderers(true);
            ui.itemControllers[0].temporarilyPreventVisible = false;
        }

        /// <summary>
        /// Drives the private native CoopResurrectInternal enumerator, obtained by reflection, and
        /// forwards each yielded value so that Unity waits on it as it would for the native
        /// coroutine. The player stays invulnerable and coop chests are toggled off while it runs.
        /// The chest_recover clip is used when the animator has it, otherwise pitfall_return, and
        /// either one takes its armorless variant when UseArmorlessAnim is set.
        /// </summary>
        private IEnumerator RunCookieRevival(PlayerController player)
        {
            IEnumerator native = null;
            try
            {
                RecoverCoopPitFall(player);
                RestoreCoopStatusLayer(player);
                player.healthHaver.IsVulnerable = false;
                Chest.ToggleCoopChests(false);
                tk2dSpriteAnimationClip clip =
                    player.spriteAnimator.GetClipByName("chest_recover") == null
                        ? player.spriteAnimator.GetClipByName(
                              player.UseArmorlessAnim
                                  ? "pitfall_return_armorless"
                                  : "pitfall_return")
                        : player.spriteAnimator.GetClipByName(
                              player.UseArmorlessAnim
                                  ? "chest_recover_armorless"
                                  : "chest_recover");
                native = (IEnumerator)AccessTools.Method(
                    typeof(PlayerController),
                    "CoopResurrectInternal")
                    .Invoke(player, new object[] {
                        player.transform.position, clip, false });
                while (native.MoveNext())
                    yield return native.Current;
                // This runs only when the native enumerator finishes normally. It restores the
                // player, sets life phase 5, and records the recovery start in unscaled time so
                // that pausing or slow motion does not shift it.
                cookieRevival = null;
                RestoreCoopPlayer(false);
                localLifePhase = 5;
                localRecoveryStart = Time.unscaledTime;
                BeginRevivalTraversalTrace();
                LogBoth("Friendship Cookie native revival completed for slot " +
                        mySlot);
            }
            finally
            {
                // Runs on completion, on an exception, and when the enumerator is disposed by
                // ClearCookieRevival. It clears the reviving state, disposes a native enumerator
                // that is still mid-run, lifts the revivepause input override, clears the revive
                // and dead flags, and makes the player vulnerable again.
                cookieRevivingPlayer = null;
                cookieRevival = null;
                (native as IDisposable)?.Dispose();
                if (player != null)
                {
                    player.ClearInputOverride("revivepause");
                    player.IsCurrentlyCoopReviving = false;
                    player.ClearDeadFlags();
                    if (player.healthHaver != null)
                        player.healthHaver.IsVulnerable = true;
                }
            }
        }

        /// <summary>
        /// The fields are cleared first, so the player stops counting as reviving even before any
        /// cleanup runs. StopCoroutine alone does not run an iterator's finally blocks, but
        /// disposing a C# iterator does, and RunCookieRevival restores the player in its finally
        /// block. With nothing stored, only the fields are cleared.
        /// </summary>
        private void ClearCookieRevival()
        {
            var cookie = cookieRevival;
            cookieRevival = null;
            cookieRevivingPlayer = null;
            if (cookie == null)
                return;
            StopCoroutine(cookie);
            (cookie as IDisposable)?.Dispose();
        }

        /// <summary>
        /// Resolves SpawnTrap(Vector2), DestroyTrap(GameObject) and SpawnVFX(GameObject, Vector3,
        /// Quaternion) by exact signature. All three, plus the reflected trap list, must resolve
        /// before anything is patched; otherwise MissingMemberException is thrown and none of the
        /// hooks are installed. Each one then gets a postfix looked up by name on this class.
        /// </summary>
        private void InstallFuselierTrapHooks(Harmony harmony)
        {
            MethodInfo spawn = AccessTools.Method(
                typeof(TrapSpawnerController),
                "SpawnTrap",
                new[] { typeof(Vector2) });
            MethodInfo destroy = AccessTools.Method(
                typeof(TrapSpawnerController),
                "DestroyTrap",
                new[] { typeof(GameObject) });
            MethodInfo vfx = AccessTools.Method(
                typeof(SpawnManager),
                "SpawnVFX",
                new[] { typeof(GameObject), typeof(Vector3),
                        typeof(Quaternion) });
            if (spawn == null || destroy == null || vfx == null ||
                FuselierTrapList == null)
                throw new MissingMemberException(
                    "Fuselier trap lifecycle");
            harmony.Patch(spawn,
                          postfix: new HarmonyMethod(
                              typeof(EtgMultiplayerPlugin),
                              "FuselierSpawnTrapPostfix"));
            harmony.Patch(destroy,
                          postfix: new HarmonyMethod(
                              typeof(EtgMultiplayerPlugin),
                              "FuselierDestroyTrapPostfix"));
            harmony.Patch(vfx,
                          postfix: new HarmonyMethod(
                              typeof(EtgMultiplayerPlugin),
                              "FuselierSpawnVfxPostfix"));
        }
    }
}
