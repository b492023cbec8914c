/*
 * Lets each remote peer's hidden shadow PlayerController fire real guns for their visuals while
 * removing their gameplay effects, and tracks which form or transform target the local player's
 * trick guns are in. Patch hooks check IsShadowPlayer and the shared counters shadowActionDepth
 * and shadowEffectDepth. With them they make gun checks report false, skip Start, OnDestroy and
 * stat recalculation for shadows, and turn explosions, knockback and other effects into no-ops or
 * visual-only copies while a shadow action or effect scope is open. A projectile that gets a
 * shadow owner is neutralized. A kept shot loses damage and status effects, but a shot whose
 * motion needs the authoritative relay, or any shot fired while a relay window is active, is
 * hidden and destroyed. CreateShadowPeerRig builds the clone, and SwapShadowTrickGunForm re-forms
 * a shadow trick gun before it fires.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {


        /// <summary>
        /// Counts of new projectiles and beams put into the shadow sets; raised here only when the
        /// set's Add reports a new entry.
        /// </summary>
        private static int shadowProjectilesCreated;
        private static int shadowBeamsCreated;
        /// <summary>
        /// Reflection handle to the projectile's destruction callback field, nulled on discarded
        /// shots.
        /// </summary>
        private static readonly FieldInfo ShadowProjOnDestructionField;
        /// <summary>
        /// Built lazily by MakeSilentNoOpExplosion and shared by every caller, so it must not be
        /// edited in place.
        /// </summary>
        private static ExplosionData shadowSilentNoOpExplosion;
        /// <summary>
        /// Reusable lists for collecting child components while discarding; cleared before and
        /// after each use so they hold no references between calls.
        /// </summary>
        private static readonly List<TrailController> shadowDiscardTrailsScratch;
        private static readonly List<UnityEngine.Renderer> shadowDiscardRenderersScratch;
        /// <summary>
        /// Passed as the dynamic-relay flag to ShouldDiscardShadowProjectile; while true, every
        /// non-beam shadow projectile is discarded.
        /// </summary>
        private static bool shadowDiscardActiveShot;
        /// <summary>
        /// Reflection handles into Gun internals; each use checks for null and skips its step when
        /// the member was not found.
        /// </summary>
        private static readonly FieldInfo GunCachedHandednessField;
        private static readonly FieldInfo GunCarryPixelOffsetField;
        private static readonly FieldInfo GunRawVolleyField;
        private static readonly FieldInfo GunModuleDataField;
        private static readonly MethodInfo GunClearBeamsMethod;

        /// <summary>
        /// Shadow rigs keyed by peer slot.
        /// </summary>
        private readonly Dictionary<int, ShadowPeerRig> shadowPeers = new Dictionary<int, ShadowPeerRig>();
        /// <summary>
        /// Unity instance ID of a local gun mapped to the pickup ID it transformed into.
        /// </summary>
        private readonly Dictionary<int, int> transformedGunTargetIds = new Dictionary<int, int>();
        /// <summary>
        /// Unity instance ID of a local trick gun mapped to whether its last recorded form is the
        /// alternate one.
        /// </summary>
        private readonly Dictionary<int, bool> localTrickGunAlternate = new Dictionary<int, bool>();

        /// <summary>
        /// As a patch prefix: returning false with __result false skips the patched check and makes
        /// it report false. This happens inside a shadow action or for a shadow-owned gun, while a
        /// null gun runs the original.
        /// </summary>
        public static bool ShadowGunBlockedPrefix(Gun __instance, ref bool __result)
        {
            if (__instance != null)
            {
                GameActor shadowCheck = __instance.CurrentOwner;
                if (shadowActionDepth > 0 || IsShadowPlayer(shadowCheck))
                {
                    __result = false;
                    return false;
                }
            }
            return true;
        }

        // remember an instanced local trick gun's selected form: each completed reload toggles it
        public static void LocalGunFinishReloadPostfix(Gun __instance, bool __1)
        {
            EtgMultiplayerPlugin plugin = Instance;
            // A true second argument leaves the recorded form unchanged, as do null or non-trick
            // guns.
            if (plugin == null || __instance == null || __1 || !__instance.IsTrickGun) return;
            if (IsShadowPlayer(__instance.CurrentOwner)) return;
            int id = __instance.GetInstanceID();
            // Past 256 entries the whole map is dropped, so earlier guns lose their recorded form
            // and read as normal.
            if (plugin.localTrickGunAlternate.Count > 256) plugin.localTrickGunAlternate.Clear();
            // A missing entry reads as false, so the first counted reload records the alternate
            // form.
            bool alt; plugin.localTrickGunAlternate.TryGetValue(id, out alt);
            plugin.localTrickGunAlternate[id] = !alt;
        }

        // compare the instance's raw volley and reload animation with the database template,
        // then fall back to the remembered form
        internal bool IsLocalTrickGunAlternate(Gun gun)
        {
            if (gun == null || !gun.IsTrickGun) return false;
            // The database template holds the reference volleys and animations of both forms.
            Gun db = PickupObjectDatabase.GetById(gun.PickupObjectId) as Gun;
            if (db != null)
            {
                if (GunRawVolleyField != null && db.alternateVolley != null)
                {
                    // The raw volley field is read through reflection and compared by reference
                    // with the template's two volleys; any other object leaves the question open.
                    ProjectileVolleyData vol = GunRawVolleyField.GetValue(gun) as ProjectileVolleyData;
                    if (vol != null)
                    {
                        if (ReferenceEquals(vol, db.alternateVolley)) return true;
                        ProjectileVolleyData normalVol = GunRawVolleyField.GetValue(db) as ProjectileVolleyData;
                        if (normalVol != null && ReferenceEquals(vol, normalVol)) return false;
                    }
                }
                if (!string.IsNullOrEmpty(db.alternateReloadAnimation))
                {
                    // Ordinal string match on the reload animation; the check is skipped when the
                    // template has no alternate animation.
                    if (string.Equals(gun.reloadAnimation, db.alternateReloadAnimation, StringComparison.Ordinal)) return true;
                    if (string.Equals(gun.reloadAnimation, db.reloadAnimation, StringComparison.Ordinal)) return false;
                }
            }
            bool latest;
            // Last resort is the reload toggle record; an unknown gun counts as the normal form.
            if (localTrickGunAlternate.TryGetValue(gun.GetInstanceID(), out latest)) return latest;
            return false;
        }

        private static void ResetOrAddShadowModuleShootData(Dictionary<ProjectileModule, ModuleShootData> moduleData, ProjectileModule mod)
        {
            ModuleShootData data;
            // A missing entry and a null entry are both replaced with new data before the reset.
            if (!moduleData.TryGetValue(mod, out data) || data == null)
            {
                data = new ModuleShootData();
                moduleData[mod] = data;
            }
            // Resets firing progress: no pending reload, zero shots in total and in the burst, no
            // beam, not cooling down, and knockback ID -1.
            data.needsReload = false;
            data.numberShotsFired = 0;
            data.numberShotsFiredThisBurst = 0;
            data.beam = null;
            data.onCooldown = false;
            data.beamKnockbackID = -1;
        }

        // make sure every module of the current volley has fresh shoot data
        private static void EnsureShadowGunModuleData(Gun gun)
        {
            if (gun == null) return;
            Dictionary<ProjectileModule, ModuleShootData> data = gun.RuntimeModuleData;
            // With no runtime dictionary a new one is created and stored through reflection; it is
            // filled even when the field handle is missing.
            if (data == null)
            {
                data = new Dictionary<ProjectileModule, ModuleShootData>();
                if (GunModuleDataField != null) GunModuleDataField.SetValue(gun, data);
            }
            // Modules of the current volley take priority, and singleModule is used only when
            // there is no volley or no module list; entries for other modules stay untouched.
            ProjectileVolleyData volley = gun.Volley;
            if (volley != null && volley.projectiles != null)
            {
                for (int i = 0; i < volley.projectiles.Count; i++)
                {
                    ProjectileModule mod = volley.projectiles[i];
                    if (mod != null) ResetOrAddShadowModuleShootData(data, mod);
                }
            }
            else if (gun.singleModule != null)
            {
                ResetOrAddShadowModuleShootData(data, gun.singleModule);
            }
        }

        // re-form the one shadow trick gun to the wanted form before firing
        private static void SwapShadowTrickGunForm(ShadowPeerRig rig, Gun gun, bool wantAlt,
            ref bool currentAlt, ref bool wasFiring)
        {
            // Nothing happens for null or non-trick guns or when the gun is already in the wanted
            // form.
            if (gun == null || !gun.IsTrickGun || wantAlt == currentAlt) return;
            gun.CeaseAttack(false, null);
            // Clearing wasFiring makes the caller treat the next shot as a fresh trigger press.
            wasFiring = false;
            // Beam controllers are copied out first because the active-beam list is cleared before
            // they are destroyed.
            List<BeamController> stale = null;
            List<ModuleShootData> beams = gun.ActiveBeams;
            if (beams != null && beams.Count > 0)
            {
                stale = new List<BeamController>(beams.Count);
                for (int i = 0; i < beams.Count; i++)
                {
                    ModuleShootData d = beams[i];
                    if (d != null && d.beam != null) stale.Add(d.beam);
                }
            }
            if (GunClearBeamsMethod != null)
            {
                // Exceptions from the reflected clear are swallowed so the swap continues.
                try { GunClearBeamsMethod.Invoke(gun, null); }
                catch (Exception) {}
            }
            // The list is cleared directly as well, in case the reflected method is missing or
            // failed.
            if (beams != null && beams.Count > 0) beams.Clear();
            if (stale != null)
            {
                for (int i = 0; i < stale.Count; i++)
                {
                    BeamController bc = stale[i];
                    if (bc != null)
                    {
                        // Each stale beam is destroyed and dropped from shadowBeams, even if
                        // DestroyBeam throws.
                        try { bc.DestroyBeam(); }
                        catch (Exception) {}
                        shadowBeams.Remove(bc);
                    }
                }
            }
            // Switch groups swap only when both are set; reload and shoot animations always swap;
            // idle swaps only when an alternate idle exists. Because these are swaps, a second
            // call restores the first form.
            if (!string.IsNullOrEmpty(gun.gunSwitchGroup) && !string.IsNullOrEmpty(gun.alternateSwitchGroup))
                BraveUtility.Swap(ref gun.gunSwitchGroup, ref gun.alternateSwitchGroup);
            BraveUtility.Swap(ref gun.reloadAnimation, ref gun.alternateReloadAnimation);
            BraveUtility.Swap(ref gun.shootAnimation, ref gun.alternateShootAnimation);
            if (!string.IsNullOrEmpty(gun.alternateIdleAnimation))
                BraveUtility.Swap(ref gun.idleAnimation, ref gun.alternateIdleAnimation);
            // The raw volley trades places with alternateVolley, so the template volley of the
            // other form becomes current.
            if (GunRawVolleyField != null)
            {
                ProjectileVolleyData v = GunRawVolleyField.GetValue(gun) as ProjectileVolleyData;
                GunRawVolleyField.SetValue(gun, gun.alternateVolley);
                gun.alternateVolley = v;
            }
            // Clearing modifiedVolley leaves no modified volley built from the old form; new
            // module data and cleared reload data follow.
            gun.modifiedVolley = null;
            EnsureShadowGunModuleData(gun);
            gun.ClearReloadData();
            // flip cached handedness (and the carry offset with it), then redo the hand computation
            if (rig != null && rig.pc != null && gun.TrickGunAlternatesHandedness
                && GunCachedHandednessField != null)
            {
                // TwoHanded becomes OneHanded with carry offset (10,0), and OneHanded becomes
                // TwoHanded with (0,0). Other handedness values are left alone, but the hand
                // attachment is still recomputed.
                if (gun.Handedness == GunHandedness.TwoHanded)
                {
                    GunCachedHandednessField.SetValue(gun, GunHandedness.OneHanded);
                    if (GunCarryPixelOffsetField != null)
                        GunCarryPixelOffsetField.SetValue(gun, new IntVector2(10, 0));
                }
                else if (gun.Handedness == GunHandedness.OneHanded)
                {
                    GunCachedHandednessField.SetValue(gun, GunHandedness.TwoHanded);
                    if (GunCarryPixelOffsetField != null)
                        GunCarryPixelOffsetField.SetValue(gun, new IntVector2(0, 0));
                }
                rig.pc.ProcessHandAttachment();
            }
            // Writes the new form back into the caller's state so repeat calls with the same wish
            // do nothing.
            currentAlt = wantAlt;
        }

        // a shadow player's trick gun must never re-form itself
        public static bool ShadowGunTransformPrefix(Gun __instance)
        {
            // A null gun runs the transform; a shadow-owned one skips it.
            return __instance == null || !IsShadowPlayer(__instance.CurrentOwner);
        }

        // record the pickup id a local gun transformed into
        public static void LocalGunTransformPostfix(Gun __instance, Gun targetGun)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null || IsShadowPlayer(__instance.CurrentOwner))
                return;
            int id = __instance.GetInstanceID();
            // The toggle record no longer describes a transformed gun, so it is dropped in every
            // case.
            plugin.localTrickGunAlternate.Remove(id);
            // A missing target, a non-positive ID or a transform into the same pickup removes any
            // mapping instead of storing one.
            if (targetGun == null || targetGun.PickupObjectId <= 0
                || targetGun.PickupObjectId == __instance.PickupObjectId)
            {
                plugin.transformedGunTargetIds.Remove(id);
                return;
            }
            // Same 256-entry cap as the trick-gun map: overflow drops every stored target.
            if (plugin.transformedGunTargetIds.Count > 256) plugin.transformedGunTargetIds.Clear();
            plugin.transformedGunTargetIds[id] = targetGun.PickupObjectId;
        }

        /// <summary>
        /// Returns the recorded transform target if one above zero exists, else the gun's own
        /// pickup ID, and -1 for null; a gun 100 recorded as turned into 200 yields 200.
        /// </summary>
        private int EffectiveGunPickupId(Gun gun)
        {
            if (gun == null) return -1;
            int target;
            if (transformedGunTargetIds.TryGetValue(gun.GetInstanceID(), out target) && target > 0)
                return target;
            return gun.PickupObjectId;
        }

/// <summary>
/// Skips Start for shadows and for any controller created while CreateShadowPeerRig is
/// instantiating, so the clone never runs the normal player setup.
/// </summary>
public static bool ShadowPlayerStartPrefix(PlayerController __instance)
{
    if (creatingShadowPlayer || IsShadowPlayer(__instance)) return false;
    return true;
}

public static bool ShadowPlayerOnDestroyPrefix(PlayerController __instance)
{
    // A shadow is removed from the shadow set and skips the normal OnDestroy; other players run
    // it.
    if (IsShadowPlayer(__instance)) { shadowPlayerSet.Remove(__instance); return false; }
    return true;
}

// restore the stat values from the base list on every recalc
static void CopyBaseStatsToShadow(PlayerStats stats)
{
    // The stat list is reused when present and refilled from BaseStatValues, so modifiers never
    // stack on a shadow; an empty base leaves it empty.
    if (stats == null || stats.BaseStatValues == null) return;
    List<float> sv = stats.StatValues;
    if (sv == null)
    {
        sv = new List<float>();
        stats.StatValues = sv;
    }
    sv.Clear();
    for (int i = 0; i < stats.BaseStatValues.Count; i++) sv.Add(stats.BaseStatValues[i]);
}

public static bool ShadowPlayerRecalculateStatsPrefix(PlayerStats __instance, PlayerController __0)
{
    // __0 is the player being recalculated; for shadows the base copy replaces the original
    // recalculation.
    if (!IsShadowPlayer(__0)) return true;
    CopyBaseStatsToShadow(__instance);
    return false;
}

public static void ShadowProjectileOwnerSet(Projectile __instance, GameActor __0)
{
    if (__instance == null) return;
    // Projectiles the host has registered in hostProjectileIds are left as they are while hosting.
    if (Instance != null && Instance.hosting && !Instance.IsClient
        && Instance.hostProjectileIds.ContainsKey(__instance)) return;
    // Any owner set during a shadow action is treated as a shadow shot, whoever the owner is.
    if (shadowActionDepth > 0 || IsShadowPlayer(__0))
    {
        NeutralizeShadowProjectile(__instance);
        return;
    }
    // For an owner other than the primary player, any firedShotSources entry for this projectile
    // is dropped.
    if (Instance != null && Instance.firedShotSources.Count != 0
        && (!(__0 is PlayerController) || __0 != GameManager.Instance.PrimaryPlayer))
        Instance.firedShotSources.Remove(__instance);
}

internal static bool ShadowShotRequiresAuthoritativeRelay(Projectile p)
{
    if (p == null) return false;
    // Beams never need the relay. The listed projectile types, an override motion module, homing
    // components, or any bounce or bounce-death chance do, because their paths can't be rebuilt
    // from the shot alone.
    if (p.GetComponent<BeamController>() != null) return false;
    if (p is InputGuidedProjectile || p is RobotechProjectile || p is HomingProjectile
        || p is BeeProjectile || p is BoomerangProjectile || p is CerebralBoreProjectile
        || p is SharkProjectile || p is TigerProjectile || p is OrbitingSubprojectile
        || p is HelixProjectile || p is WaveProjectile || p is ConvergeProjectile
        || p is ArcProjectile || p is GrenadeProjectile)
        return true;
    if (p.OverrideMotionModule != null) return true;
    if (p.GetComponent<HomingModifier>() != null) return true;
    if (p.GetComponent<LockOnHomingModifier>() != null) return true;
    BounceProjModifier bounce = p.GetComponent<BounceProjModifier>();
    // A bounce modifier with zero bounces and zero death chance does not count.
    if (bounce != null && (bounce.numberOfBounces > 0 || bounce.chanceToDieOnBounce > 0f)) return true;
    return false;
}

internal static bool ShouldDiscardShadowProjectile(bool intrinsicRequiresRelay, bool dynamicAuthoritativeRelayActive)
{
    // Equivalent to intrinsic OR dynamic: intrinsic relay shots are discarded, others only while a
    // dynamic relay window is active.
    if (!intrinsicRequiresRelay) return dynamicAuthoritativeRelayActive;
    return true;
}

internal static bool StepSemiAutoHoldTimer(bool wantFire, bool sustainedHold, bool isSemiAutomatic,
    bool isCharged, float deltaTime, float repeatCooldown, ref float timer)
{
    // Any failed condition resets the timer to zero and returns false.
    if (!wantFire || !sustainedHold || !isSemiAutomatic || isCharged)
    {
        timer = 0f;
        return false;
    }
    // Non-positive deltas are ignored. With repeatCooldown 0.5 and steps of 0.25 the timer reads
    // 0.25, 0.5 and 0.75, returning true only on the third step because the check is strict. Since
    // the timer is not reset on true, it keeps returning true while held.
    if (deltaTime > 0f) timer += deltaTime;
    return timer > repeatCooldown;
}

private void NoteTeammateAuthoritativeShot(int slot, PlayerShot shot)
{
    // Shell shots and shots without a frame are ignored.
    if (!ShadowPlayerGunsEnabled || shot == null || shot.shell || shot.frame == null) return;
    ShadowPeerRig rig;
    if (!shadowPeers.TryGetValue(slot, out rig) || rig == null) return;
    int gunId = FromWireGunId(shot.frame.template);
    if (gunId < 0) return;
    // The wire gun ID must match the rig's active or secondary gun; both flags can be true at
    // once.
    bool active = rig.activeGun != null && rig.activeGunId == gunId;
    bool secondary = rig.secondaryGun != null && rig.secondaryGunId == gunId;
    if (!active && !secondary) return;
    Projectile prefab = ResolvePlayerShotPrefab(shot.frame);
    // Shots that always need the relay are discarded anyway, so they open no window.
    if (prefab == null || ShadowShotRequiresAuthoritativeRelay(prefab)) return;
    // Opens a 0.75-second window in unscaled time, so pauses or time scaling don't stretch or
    // shrink it.
    float until = Time.unscaledTime + 0.75f;
    if (active) rig.activeDynamicRelayUntil = until;
    if (secondary) rig.secondaryDynamicRelayUntil = until;
}

private static ExplosionData MakeSilentNoOpExplosion()
{
    if (shadowSilentNoOpExplosion == null)
    {
        shadowSilentNoOpExplosion = new ExplosionData
        {
            useDefaultExplosion = false,
            doDamage = false,
            doForce = false,
            doDestroyProjectiles = false,
            doScreenShake = false,
            doExplosionRing = false,
            playDefaultSFX = false,
            damage = 0f,
            damageToPlayer = 0f,
            breakSecretWalls = false,
            doStickyFriction = false,
            effect = null
        };
    }
    return shadowSilentNoOpExplosion;
}

private static void DisarmShadowCerebralBore(CerebralBoreProjectile bore, bool discard)
{
    if (bore == null) return;
    // Discarding marks the bore as already exploded with the silent explosion, drops its target
    // and stops its sparks; otherwise it keeps a visual-only copy of its explosion.
    if (discard)
    {
        bore.explosionData = MakeSilentNoOpExplosion();
        bore.m_hasExploded = true;
        bore.m_targetEnemy = null;
        if (bore.SparksSystem != null) bore.SparksSystem.Stop(true);
    }
    else if (bore.explosionData != null)
    {
        bore.explosionData = MakeVisualOnlyExplosion(bore.explosionData);
    }
}

private static void NeutralizeShadowProjectile(Projectile p)
{
    // Neutralization is done in place on the live projectile; counting happens only on first
    // registration.
    if (shadowProjectiles.Add(p)) shadowProjectilesCreated++;
    BeamController beam = p.GetComponent<BeamController>();
    // Beams are never discarded, only defanged below.
    bool discard = beam == null
        && ShouldDiscardShadowProjectile(ShadowShotRequiresAuthoritativeRelay(p), shadowDiscardActiveShot);
    if (p.baseData != null)
    {
        // Damage is always zeroed. Force is kept only on the hosting non-client side for shots
        // that stay alive.
        p.baseData.damage = 0f;
        EtgMultiplayerPlugin plugin = Instance;
        if (discard || plugin == null || !plugin.hosting || plugin.IsClient) p.baseData.force = 0f;
        if (discard)
        {
            // Discarded shots also lose speed and range.
            p.baseData.speed = 0f;
            p.baseData.range = 0f;
        }
    }
    p.collidesWithPlayer = false;
    p.pierceMinorBreakables = false;
    p.AppliesPoison = false;
    p.AppliesFire = false;
    p.AppliesFreeze = false;
    p.AppliesStun = false;
    p.AppliesBleed = false;
    p.AppliesCheese = false;
    p.AppliesCharm = false;
    BlackHoleDoer blackHole = p.GetComponent<BlackHoleDoer>();
    if (blackHole != null)
    {
        blackHole.affectsBullets = false;
        blackHole.destroysBullets = false;
        blackHole.affectsEnemies = false;
        blackHole.damageToEnemiesPerSecond = 0f;
        blackHole.affectsPlayer = false;
        blackHole.damageToPlayerPerSecond = 0f;
        blackHole.affectsDebris = false;
        blackHole.destroysDebris = false;
        // The black hole loses all effects in both cases, and its component is disabled too when
        // discarding.
        if (discard) blackHole.enabled = false;
    }
    ExplosiveModifier explosive = p.GetComponent<ExplosiveModifier>();
    if (explosive != null)
    {
        // Discarded shots get the shared silent explosion with the modifier switched off; kept
        // ones get a visual-only copy of their explosion.
        if (discard)
        {
            explosive.doExplosion = false;
            explosive.doDistortionWave = false;
            explosive.enabled = false;
            explosive.explosionData = MakeSilentNoOpExplosion();
        }
        else if (explosive.explosionData != null)
        {
            explosive.explosionData = MakeVisualOnlyExplosion(explosive.explosionData);
        }
    }
    CerebralBoreProjectile bore = p as CerebralBoreProjectile;
    if (bore != null) DisarmShadowCerebralBore(bore, discard);
    if (discard)
    {
        // Beyond this point the shot is shut down for removal: spawning, movement, collision,
        // physics registration, trails and renderers are all switched off.
        SpawnProjModifier spawn = p.GetComponent<SpawnProjModifier>();
        if (spawn != null)
        {
            spawn.spawnProjectilesInFlight = false;
            spawn.spawnProjectilesOnCollision = false;
            spawn.spawnProjecitlesOnDieInAir = false;
            spawn.spawnCollisionProjectilesOnBounce = false;
            spawn.enabled = false;
        }
        p.enabled = false;
        p.SuppressHitEffects = true;
        p.collidesWithEnemies = false;
        p.collidesWithProjectiles = false;
        // Clearing the destruction callback keeps its handlers from running when the object is
        // destroyed.
        if (ShadowProjOnDestructionField != null) ShadowProjOnDestructionField.SetValue(p, null);
        if (p.specRigidbody != null)
        {
            p.specRigidbody.Velocity = Vector2.zero;
            p.specRigidbody.CollideWithOthers = false;
            p.specRigidbody.CollideWithTileMap = false;
            p.specRigidbody.enabled = false;
            if (PhysicsEngine.HasInstance) PhysicsEngine.Instance.Deregister(p.specRigidbody);
        }
        // The scratch list is cleared again after use so it does not keep references to the doomed
        // children.
        shadowDiscardTrailsScratch.Clear();
        p.GetComponentsInChildren<TrailController>(true, shadowDiscardTrailsScratch);
        for (int i = 0; i < shadowDiscardTrailsScratch.Count; i++)
            if (shadowDiscardTrailsScratch[i] != null) shadowDiscardTrailsScratch[i].enabled = false;
        shadowDiscardTrailsScratch.Clear();
        shadowDiscardRenderersScratch.Clear();
        p.GetComponentsInChildren<UnityEngine.Renderer>(true, shadowDiscardRenderersScratch);
        for (int i = 0; i < shadowDiscardRenderersScratch.Count; i++)
            if (shadowDiscardRenderersScratch[i] != null) shadowDiscardRenderersScratch[i].enabled = false;
        shadowDiscardRenderersScratch.Clear();
        // Destroy is deferred by Unity, so the disabling above hides the shot for the rest of this
        // frame.
        UnityEngine.Object.Destroy(p.gameObject);
        return;
    }
    // Kept shots fly on, with the distance-elapsed check skipped.
    p.SkipDistanceElapsedCheck = true;
    if (beam != null)
    {
        // Kept beams join shadowBeams, stop hitting players, and lose angular knockback if they
        // are basic beams.
        if (shadowBeams.Add(beam)) shadowBeamsCreated++;
        beam.HitsPlayers = false;
        BasicBeamController basicBeam = beam as BasicBeamController;
        if (basicBeam != null) basicBeam.angularKnockback = false;
    }
}

private static ExplosionData MakeVisualOnlyExplosion(ExplosionData source)
{
    // Works on a copy so the source data stays unchanged. Visual fields such as the effect, ring
    // and default sound keep the source's values, while damage, force, projectile destruction,
    // shake, wall breaking and sticky friction are cleared.
    ExplosionData data = new ExplosionData();
    data.CopyFrom(source);
    data.doDamage = false;
    data.doForce = false;
    data.doDestroyProjectiles = false;
    data.doScreenShake = false;
    data.damage = 0f;
    data.damageToPlayer = 0f;
    data.breakSecretWalls = false;
    data.doStickyFriction = false;
    return data;
}

public static void ShadowProjectileEffectEnter(Projectile __instance)
{
    // Only shadow projectiles push a frame; the matching exit then finds nothing for others and
    // does nothing.
    if (IsShadowProjectile(__instance))
    {
        shadowEffectFrames.Add(__instance);
        shadowEffectDepth++;
    }
}

public static void ShadowProjectileEffectExit(Projectile __instance)
{
    PopShadowEffectFrame(__instance);
}

public static bool ShadowBeamEffectEnter(BeamController __instance)
{
    // A beam counts as shadow when it is in the beam set or its owner is a shadow player; without
    // a gun, -1 is passed as the ID.
    bool shadow = IsShadowBeam(__instance) || (__instance != null && IsShadowPlayer(__instance.Owner));
    if (shadow)
    {
        int gunId = __instance != null && __instance.Gun != null ? __instance.Gun.PickupObjectId : -1;
        CompatPickupWireMap map = Instance != null ? Instance.pickupWireMap : null;
        // When the relay policy refuses, the beam's frame update is skipped entirely and no frame
        // is pushed.
        if (!CompatBeamRelayPolicy.AllowShadowBeamFrameUpdate(map, true, gunId)) return false;
        shadowEffectFrames.Add(__instance);
        shadowEffectDepth++;
    }
    return true;
}

public static void ShadowBeamEffectExit(BeamController __instance)
{
    PopShadowEffectFrame(__instance);
}

// drop the newest frame pushed for this source and leave its effect scope
private static void PopShadowEffectFrame(UnityEngine.Object source)
{
    // Searches from the newest frame so nested scopes of the same source unwind innermost first;
    // depth never drops below zero, and an unmatched source changes nothing.
    for (int i = shadowEffectFrames.Count - 1; i >= 0; i--)
    {
        if (!ReferenceEquals(shadowEffectFrames[i], source)) continue;
        shadowEffectFrames.RemoveAt(i);
        if (shadowEffectDepth > 0) shadowEffectDepth--;
        return;
    }
}

public static bool ShadowEffectVoidPrefix()
{
    // The patched effect runs only when no shadow action or effect scope is open.
    return shadowActionDepth == 0 && shadowEffectDepth == 0;
}

public static bool ShadowKnockbackContinuousPrefix(ref int __result)
{
    if (shadowActionDepth > 0 || shadowEffectDepth > 0)
    {
        // Inside a scope the knockback is skipped and -1 is reported as its result.
        __result = -1;
        return false;
    }
    return true;
}

public static void ShadowExplodePrefix(ref ExplosionData data)
{
    // Swaps the explosion argument for a visual-only copy inside a scope; null data is left as is.
    if ((shadowActionDepth > 0 || shadowEffectDepth > 0) && data != null)
        data = MakeVisualOnlyExplosion(data);
}

// a body-only, invulnerable, non-colliding controller cloned from the peer's character prefab
private ShadowPeerRig CreateShadowPeerRig(Peer p, GameObject ghost)
{
    // Returns null when shadow guns are off, the ghost wants a ship, input is missing, or no
    // prefab resolves for the character.
    if (!ShadowPlayerGunsEnabled || GhostWantsShip() || p == null || ghost == null) return null;
    GameObject prefab = CompatShadowCharacter.ResolvePrefab(p.charIdentity);
    if (prefab == null) return null;
    GameObject body = null;
    PlayerController pc = null;
    // Both flags stay raised for the whole build, so the Start prefix skips and any owner set
    // during setup is treated as shadow; the finally block restores them on return or exception.
    creatingShadowPlayer = true;
    shadowActionDepth++;
    try
    {
        try
        {
            body = UnityEngine.Object.Instantiate<GameObject>(prefab);
            if (body == null) return null;
            pc = body.GetComponent<PlayerController>();
            if (pc == null)
            {
                UnityEngine.Object.Destroy(body);
                return null;
            }
            // Registered before the rest of setup so patched methods reached during setup already
            // see a shadow player.
            shadowPlayerSet.Add(pc);
            pc.enabled = false;
            // Disabled and given player index -1, with audio listeners destroyed and renderers
            // hidden, so it has a body but no input, sound or visible sprite.
            pc.PlayerIDX = -1;
            body.name = "EtgmShadowPlayer_slot" + p.assignedSlot;
            pc.ActorName = ShadowPlayerActorName;
            foreach (AkAudioListener listener in body.GetComponentsInChildren<AkAudioListener>(true))
                UnityEngine.Object.Destroy(listener);
            foreach (UnityEngine.Renderer renderer in body.GetComponentsInChildren<UnityEngine.Renderer>(true))
                renderer.enabled = false;
            // A fresh empty flag-item table and empty item, synergy, modifier and consumable lists
            // are set up for this controller.
            if (PassiveItem.ActiveFlagItems == null)
                PassiveItem.ActiveFlagItems = new Dictionary<PlayerController, Dictionary<Type, int>>();
            PassiveItem.ActiveFlagItems[pc] = new Dictionary<Type, int>();
            pc.passiveItems = new List<PassiveItem>();
            pc.activeItems = new List<PlayerItem>();
            pc.ActiveExtraSynergies = new List<int>();
            pc.ownerlessStatModifiers = new List<StatModifier>();
            pc.carriedConsumables = new PlayerConsumables();
            pc.carriedConsumables.Initialize();
            // Stats are set straight from the base values, matching the recalculation prefix.
            CopyBaseStatsToShadow(pc.stats);
            pc.inventory = new GunInventory(pc);
            // The new inventory can hold four guns.
            pc.inventory.maxGuns = 4;
            if (pc.healthHaver != null)
            {
                // Health is set to at least 6, then made invulnerable with all damage prevented
                // and the component disabled.
                pc.healthHaver.SetHealthMaximum(6f, null, false);
                pc.healthHaver.ForceSetCurrentHealth(Mathf.Max(6f, pc.healthHaver.GetMaxHealth()));
                pc.healthHaver.IsVulnerable = false;
                pc.healthHaver.PreventAllDamage = true;
                pc.healthHaver.enabled = false;
            }
            if (pc.specRigidbody != null)
            {
                // The rigidbody is initialized before it is cut off from collisions and
                // deregistered from physics.
                pc.specRigidbody.Initialize();
                pc.specRigidbody.CollideWithOthers = false;
                pc.specRigidbody.CollideWithTileMap = false;
                pc.specRigidbody.enabled = false;
                if (PhysicsEngine.HasInstance) PhysicsEngine.Instance.Deregister(pc.specRigidbody);
            }
            body.transform.position = ghost.transform.position;
            SyncShadowBodyPosition(pc, ghost.transform.position);
        }
        catch
        {
            // A failed build undoes the set and flag-table registration and destroys the body,
            // then rethrows.
            if (pc != null)
            {
                shadowPlayerSet.Remove(pc);
                if (PassiveItem.ActiveFlagItems != null) PassiveItem.ActiveFlagItems.Remove(pc);
            }
            if (body != null) UnityEngine.Object.Destroy(body);
            throw;
        }
    }
    finally
    {
        creatingShadowPlayer = false;
        shadowActionDepth--;
    }
    return new ShadowPeerRig { pc = pc, root = body, charIdentity = p.charIdentity };
}

private static void SyncShadowBodyPosition(PlayerController pc, Vector3 worldPos)
{
    // Skips when there is no rigidbody or X and Y already match; Z is ignored. Otherwise it writes
    // the world position into m_position and updates the collider positions to follow.
    if (pc == null || pc.specRigidbody == null) return;
    Position pos = pc.specRigidbody.Position;
    if (pos.UnitX == worldPos.x && pos.UnitY == worldPos.y) return;
    pos.UnitX = worldPos.x;
    pos.UnitY = worldPos.y;
    pc.specRigidbody.m_position = pos;
    pc.specRigidbody.UpdateColliderPositions();
}
    }
}
