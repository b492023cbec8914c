// Stand-in for the game's assembly (Assembly-CSharp): guns and their modifiers. Plain types holding state; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Gun : PickupObject
{
    public override void Pickup(PlayerController player)
    {
        if (player.CharacterUsesRandomGuns)
        {
            player.ChangeToRandomGun();
            return;
        }
        player.inventory.AddGunToInventory(this, true);
    }

    public GameActor CurrentOwner;
    public bool IsHeroSword;
    public bool HeroSwordDoesntBlank;
    public bool blankDuringReload;
    public bool reflectDuringReload;
    public ProjectileModule DefaultModule;
    public int shellsToLaunchOnFire;
    public int shellCasingOnFireFrameDelay;
    public string shootAnimation;
    public Transform barrelOffset;
    public bool InfiniteAmmo;
    /// <summary>
    /// This always gives false here. The game decides from the gun's drop rules and the player.
    /// </summary>
    public bool CanActuallyBeDropped(PlayerController arg0) { return default(bool); }
    public tk2dBaseSprite GetSprite() { return sprite; }
    public void HandleSpriteFlip(bool flipped) { }
    public Projectile LastProjectile { get; set; }
    public bool IsReloading;
    public float reloadTime;
    public tk2dBaseSprite LaserSight;
    public bool LaserSightIsGreen;
    public bool GoopReloadsFree;
    public bool IgnoredByRat;
    public DebrisObject DropGun(float arg0) { return default(DebrisObject); }
    public List<int> DuctTapeMergedGunIDs = new List<int>();
    public float AdjustedReloadTime;
    public int shellsToLaunchOnReload;
    public int reloadShellLaunchFrame;
    public int clipsToLaunchOnReload;
    public int reloadClipLaunchFrame;
    public string reloadAnimation;
    public string emptyReloadAnimation;
    public bool IsInWorld;
    public bool HasBeenPickedUp;
    public bool HasEverBeenAcquiredByPlayer;
    public bool IsMinusOneGun;
    public int ammo;
    public int ClipShotsRemaining;
    public bool IsPreppedForThrow;
    public int DefaultSpriteID;
    public string idleAnimation;
    public bool IsFiring;
    public bool IsCharging;
    public bool IsTrickGun;
    public bool DidTransformGunThisFrame;
    public bool usesContinuousMuzzleFlash;
    public VFXPool muzzleFlashEffects;
    public VFXPool CriticalMuzzleFlashEffects;
    public VFXPool finalMuzzleFlashEffects;
    public bool preventRotation;
    public VFXPool reloadEffects;
    public VFXPool emptyReloadEffects;
    public Transform reloadOffset;
    public GameObject ObjectToInstantiateOnReload;
    public int CurrentAmmo;
    public bool DoubleWideLaserSight;
    public int AdjustedMaxAmmo;
    public float CurrentAngle;
    public ProjectileVolleyData alternateVolley;
    public ProjectileModule singleModule;
    public GunClass gunClass;
    public int ClipCapacity;
    public PickupObject.ItemQuality quality;
    public int PurchasePrice;
    public void ForceImmediateReload(bool arg0) { }
    public void RegisterMinimapIcon() { }
    public Light light;
    public bool PreventStartingOwnerFromDropping;
    public bool CanBeDropped;
    public event Action<Projectile> PostProcessProjectile;
    public bool PreventOutlines;
    public bool NoOwnerOverride;
    // The gun is given to its holder: its shots are the holder's.
    public void Initialize(GameActor owner) { CurrentOwner = owner; }
    public Transform PrimaryHandAttachPoint;
    public void ToggleRenderers(bool gunVisible) { }
    public bool CanBeSold;
    public void GetRidOfMinimapIcon() { }
    public string alternateReloadAnimation;
    public Dictionary<ProjectileModule, ModuleShootData> RuntimeModuleData = new Dictionary<ProjectileModule, ModuleShootData>();
    public List<ModuleShootData> ActiveBeams = new List<ModuleShootData>();
    public string gunSwitchGroup;
    public string alternateSwitchGroup;
    public string alternateShootAnimation;
    public string alternateIdleAnimation;
    public void ClearReloadData() { }
    public bool TrickGunAlternatesHandedness;
    public string finalShootAnimation;
    public string chargeAnimation;
    public string dischargeAnimation;
    public string emptyAnimation;
    public string introAnimation;
    public string dodgeAnimation;
    public string criticalFireAnimation;
    public string outOfAmmoAnimation;
    public string enemyPreFireAnimation;
    public void MidGameDeserialize(List<object> arg0) { }
    public bool CanCriticalFire;
    public bool LocalInfiniteAmmo;
    public void HandleAimRotation(Vector3 aimFromActive) { }
    public bool RequiresFundsToShoot;
    public int CurrencyCostPerShot;
    public void ContinueAttack() { }

    public ProjectileVolleyData Volley;
    public ProjectileVolleyData OptionalReloadVolley;
    public GameObject shellCasing;
    public GameObject clipObject;
    public void CeaseAttack(bool canAttack = true, ProjectileData overrideProjectileData = null)
    {
        AkSoundEngine.PostEvent("stop_state_volume_lower_01", gameObject);
        IsFiring = false;
    }
    /// <summary>
    /// This is always false here, so no synergy ever counts. The game checks whether the owning
    /// player has the synergy.
    /// </summary>
    public bool OwnerHasSynergy(CustomSynergyType synergy) { return false; }
    public void GainAmmo(int amount) { }
    public ProjectileVolleyData RawSourceVolley;
    /// <summary>
    /// This is always false here. The game looks through the gun's projectile modules for that
    /// shoot style.
    /// </summary>
    public bool HasShootStyle(ProjectileModule.ShootStyle shootStyle) { return false; }
    public Transform muzzleOffset;
    public ProjectileVolleyData modifiedVolley;
    public GunHandedness Handedness;
    public Projectile CriticalReplacementProjectile;
    public void MoveBulletsIntoClip(int numBullets) { }
    // The trigger is pulled: the current module fires its projectile, and the gun is firing until CeaseAttack. A gun
    // with no module or no bullet fires nothing.
    public AttackResult Attack(ProjectileData overrideProjectileData = null, GameObject overrideBulletObject = null)
    {
        // Nothing here checks ammo, the clip or any cooldown, and no ammo is spent, so every call
        // with a projectile fires. The game's Attack respects those limits and uses up ammo.
        AkSoundEngine.PostEvent("play_state_volume_lower_01", gameObject);
        if (DefaultModule == null || DefaultModule.GetCurrentProjectile() == null) return AttackResult.Fail;
        IsFiring = true;
        ShootSingleProjectile(DefaultModule, overrideProjectileData, overrideBulletObject);
        return AttackResult.Success;
    }
    public enum AttackResult
    {
        Success,
        Fail,
    }

    public bool CanGainAmmo;
    public bool IsLuteCompanionBuff;

    public bool UsesRechargeLikeActiveItem;
    public void ApplyActiveCooldownDamage(PlayerController player, float delta) { }

    public void HandleThrownGunGrounded(DebrisObject obj) { }
    public void ThrowGun() { }
    public GunHandedness m_cachedGunHandedness;
    public IntVector2 carryPixelOffset;
    public ProjectileVolleyData rawVolley;
    public Dictionary<ProjectileModule, ModuleShootData> m_moduleData = new Dictionary<ProjectileModule, ModuleShootData>();
    public void ClearBeams() { }
    private void DealSwordDamageToEnemy(SpeculativeRigidbody targetRigidbody, Vector2 arcOrigin, Vector2 contact, float angle, float overrideDamage = -1f, float overrideForce = -1f)
    {
        Projectile template = DefaultModule != null ? DefaultModule.GetCurrentProjectile() : null;
        HealthHaver health = targetRigidbody != null ? targetRigidbody.healthHaver : null;
        if (template == null || health == null) return;
        health.ApplyDamage(overrideDamage >= 0f ? overrideDamage : template.baseData.damage, Vector2.zero, "sword", CoreDamageTypes.None, DamageCategory.Normal, false, null, false);
    }
    private void HandleHeroSwordSlash(List<SpeculativeRigidbody> alreadyHit, Vector2 arcOrigin, int slashId)
    {
        // Reflects the projectiles in reach once per slash: the one ReflectBullet call and the slash-id tail the
        // plug-in's reflection rewrite finds. A projectile that the sword does not reflect dies in the air.
        foreach (Projectile p in new List<Projectile>(StaticReferenceManager.AllProjectiles))
        {
            if (p == null || p.LastReflectedSlashId == slashId || Vector2.Distance(p.transform.position, arcOrigin) >= 2f) continue;
            if (!p.IsReflectedBySword)
            {
                p.DieInAir(false, true, true, false);
                continue;
            }
            PassiveReflectItem.ReflectBullet(p, true, CurrentOwner, 10f, 1f, 1f, 0f);
            p.LastReflectedSlashId = slashId;
        }
    }
    public bool Reload()
    {
        // The clip refills at once, without waiting reloadTime and without drawing on ammo. In the
        // game a reload takes time, and the clip holds no more than the ammo left.
        if (ClipShotsRemaining >= ClipCapacity) return false;
        ClipShotsRemaining = ClipCapacity;
        PlayerController player = CurrentOwner as PlayerController;
        if (player != null) SilencerInstance.DestroyBulletsInRange(player.CenterPosition, 0f, true, false, player, false, null, false, null);
        return true;
    }
    public virtual void OnDestroy() { }
    // One shot of the module: a copy of its bullet at the gun, aimed along the gun, owned by the gun's holder, and handed
    // to a player holder's post-processing.
    public void ShootSingleProjectile(ProjectileModule module, ProjectileData overrideProjectileData = null, GameObject overrideBulletObject = null)
    {
        // The two override arguments are ignored. The gun's own PostProcessProjectile event is
        // never raised here; only a player owner's DoPostProcessProjectile is called. The game's
        // gun fires its own event for each shot.
        Projectile prefab = module != null ? module.GetCurrentProjectile() : null;
        if (prefab == null) return;
        Projectile shot = UnityEngine.Object.Instantiate(prefab, transform.position, Quaternion.Euler(0f, 0f, CurrentAngle));
        shot.Owner = CurrentOwner;
        LastProjectile = shot;
        PlayerController player = CurrentOwner as PlayerController;
        if (player != null) player.DoPostProcessProjectile(shot);
    }
    public void BeginFiringBeam(ProjectileModule module)
    {
        // No beam is spawned here; LastProjectile is just set to the prefab itself. In the game
        // this starts a live beam from the module.
        Projectile prefab = module != null ? module.GetCurrentProjectile() : null;
        if (prefab != null) LastProjectile = prefab;
    }
    public void DealDamageToEnemiesInArc(Vector2 arcOrigin, float arcAngle, float arcRadius, float overrideDamage, List<SpeculativeRigidbody> alreadyHit)
    {
        // This deals no damage and ignores the arc's angle and radius. It only adds every active
        // enemy in the player's room to alreadyHit. The game damages the enemies inside the arc.
        PlayerController player = CurrentOwner as PlayerController;
        List<AIActor> enemies = player != null && player.CurrentRoom != null ? player.CurrentRoom.GetActiveEnemies(Dungeonator.RoomHandler.ActiveEnemyType.All) : null;
        if (enemies == null) return;
        foreach (AIActor enemy in enemies)
        {
            if (enemy != null && enemy.specRigidbody != null && !alreadyHit.Contains(enemy.specRigidbody)) alreadyHit.Add(enemy.specRigidbody);
        }
    }
    public virtual void Update() { }
    /// <summary>
    /// This is always false here. The game tests whether a wall blocks the gun.
    /// </summary>
    public bool IsGunBlocked() { return default(bool); }
    public void TransformToTargetGun(Gun targetGun) { }
    public void FinishReload(bool arg0, bool arg1, bool arg2) { }
}

public class GunInventory
{
    public GunInventory(GameActor owner)
    {
        m_owner = owner;
    }

    private GameActor m_owner;
    public List<Gun> AllGuns { get { return m_guns; } }
    public void DestroyCurrentGun() { }
    public void RemoveGunFromInventory(Gun gun)
    {
        Gun owned = GetOwnedCopy(gun);
        if (owned == null) return;
        m_guns.Remove(owned);
        if (CurrentGun == owned) CurrentGun = m_guns.Count > 0 ? m_guns[0] : null;
    }
    public Gun AddGunToInventory(Gun input, bool makeActive = false)
    {
        if (input == null) return null;
        // The gun is held: its owner is the inventory's.
        input.CurrentOwner = m_owner;
        m_guns.Add(input);
        if (makeActive) CurrentGun = input;
        return input;
    }

    public bool ForceNoGun;
    public void ChangeGun(int arg0, bool arg1, bool arg2) { }
    public bool DualWielding;
    public Gun CurrentGun;
    public Gun CurrentSecondaryGun;
    public int maxGuns;
    public void DestroyAllGuns()
    {
        m_guns.Clear();
        CurrentGun = null;
    }
    public Gun GetTargetGunWithChange(int arg0) { return default(Gun); }
    public Gun m_currentSecondaryGun;
    public Gun m_currentGun;

    public List<Gun> m_guns = new List<Gun>();
    public Dictionary<Gun, float> m_gunStowedTime = new Dictionary<Gun, float>();

    public Gun GetOwnedCopy(Gun gun)
    {
        if (gun == null) return null;
        foreach (Gun owned in m_guns)
        {
            if (owned == gun || owned.PickupObjectId == gun.PickupObjectId) return owned;
        }
        return null;
    }
}

public class BarrageModule
{
    public float BarrageColumns;

    public ExplosionData barrageExplosionData;
    public float delayBetweenStrikes;

    public void AcquireBarrageTargets(Vector2 arg0, Vector2 arg1) { }

    public float BarrageLength;
}

public class GrappleModule
{


    public GameObject sourceGameObject;

    public PlayerController m_lastUser;
    public void ImpactedRigidbody(CollisionData arg0) { }
    public float DamageToEnemies;
    public float EnemyKnockbackForce;
}

public class TrackInputDirectionalPad : BraveBehaviour
{
    public GrappleModule grappleModule;
}

public static class VolleyUtility
{
    /// <summary>
    /// The body is empty, so no volley is fired. The game fires the volley's projectiles from the
    /// source position.
    /// </summary>
    public static void FireVolley(ProjectileVolleyData volley, Vector2 sourcePosition, Vector2 direction, GameActor owner, bool skipsModuleProcessing) { }
}

public class AuraOnReloadModifier : BraveBehaviour
{
    public bool HasRadiusSynergy;
    public CoreDamageTypes damageTypes;
    public bool IgnitesEnemies;

    public CustomSynergyType RadiusSynergy;
    public float RadiusSynergyRadius;
    public float AuraRadius;
    public float DamagePerSecond;
    public GameActorFireEffect IgniteEffect;

    public Gun m_gun;
    public HeatIndicatorController m_radialIndicator;
    public void DoAura() { }
}

public class LifeOrbGunModifier : BraveBehaviour
{


    public GameObject OverheadVFX;
    public GameObject OnBurstGunVFX;

    public void HandlePlayerDealtDamage(PlayerController arg0, float arg1, bool arg2, HealthHaver arg3) { }
    private void HandleReloadPressed(PlayerController player, Gun gun, bool manual)
    {
        if (player != null && player.CurrentRoom != null) player.CurrentRoom.ApplyActionToNearbyEnemies(player.CenterPosition, 10f, ProcessEnemy);
    }
    private void ProcessEnemy(AIActor enemy, float distance)
    {
        if (enemy != null && enemy.healthHaver != null)
            enemy.healthHaver.ApplyDamage(10f, Vector2.zero, "Life Orb", CoreDamageTypes.None, DamageCategory.Normal, false, null, false);
    }
    public PlayerController m_lastOwner;
}

public class PostShootProjectileModifier : BraveBehaviour
{
    public int NumberBouncesToSet;

    public void PostProcessProjectile(Projectile obj) { }
    public virtual void Start() { }
}

public class ShovelGunModifier : BraveBehaviour
{
    public GameObject HoleVFX;

    public void HandleDig(Gun arg0) { }
}

public class SpawnItemOnGunDepletion : BraveBehaviour
{
    public bool UsesSpecificItem;
    public bool IsSynergyContingent;

    public CustomSynergyType SynergyToCheck;

    public Gun m_gun;
    public virtual void Update() { }
}

public class SpawnObjectOnReloadPressed : BraveBehaviour
{
    public GameObject SpawnObject;
    public float DelayTime;
    public float tossForce;
    public bool preventRotation;

    public Gun m_gun;
    public IEnumerator DoSpawn(PlayerController arg0, float arg1) { yield break; }
}

public class TalkingGunModifier : BraveBehaviour
{
    public Transform talkPoint;

    public PlayerController m_owner;
    public void DoAmbientTalk() { }
    public virtual void Update() { }
    private void OnDisable() { }
    private void HandleDropped() { }
    private void OnDestroy() { }
}

public class ComplexProjectileModifier : PassiveItem
{
    public bool AddsLinearChainExplosionOnKill;
    public int LCEChainNumExplosions;
    public float LCEChainDuration;
    public Vector2 LCEChainDistance;
    public float TrailedObjectSpawnDistance;
    public float BlankRadius;

    public ExplosionData LinearChainExplosionData;

    public PlayerController m_player;
    public void DoMicroBlank(Vector2 arg0) { }
    public void DoTrailedSpawns(Projectile arg0, ref Vector2 arg1, ref float arg2) { }
}

public class BonusDamageToSpecificEnemies : PassiveItem
{
    public Array enemyGuids;

    public float damageFraction;

    public void HandleHitEnemy(Projectile arg0, SpeculativeRigidbody arg1, bool arg2) { }
}

public class GunHandController : BraveBehaviour
{
    public PlayerHandController handObject;

    public int GunId;
    public GunHandController GunFlipMaster;
}

public class HoveringGunController : BraveBehaviour
{
    private Gun m_targetGun;
    public PlayerController m_owner;
    public virtual void OnDestroy() { }
    public void UpdatePosition() { }
}

public class LaserSightController : BraveBehaviour
{
    public void UpdateCountdown() { }
    public void ResetCountdown() { }
}

public class PredatorGunController : BraveBehaviour
{
    public virtual void Update() { }
    public void ProcessNearestEnemy(AIActor arg0) { }
}

public class RailgunChargeEffectController : BraveBehaviour
{
    public List<LineRenderer> m_childLines = new List<LineRenderer>();
    public virtual void OnDespawned() { }
}

public class GunderfuryController : BraveBehaviour
{
    public tk2dSpriteAnimator idleVFX;

    public List<GunderfuryTier> tiers = new List<GunderfuryTier>();
}

public class HammerOfDawnController : BraveBehaviour
{
    public float DamageRadius;
    public float InitialDamage;
    public float DamagePerSecond;
    public float FireGoopRadius;

    public GoopDefinition FireGoop;

    public PlayerController m_owner;
    public Projectile m_projectile;
    public float InputScale;
    public bool m_hasDisposed;
    public virtual void Start() { }
    public virtual void Update() { }
}

public class ClockhairController : BraveBehaviour
{
    public bool m_shouldDesat;

    public float m_desatRadius;
    public float m_distortIntensity;
    public float m_distortRadius;
    public float m_edgeRadius;

    public virtual void Start() { }
}

public class UltraFortunesFavor : BraveBehaviour
{
    public GameObject sparkOctantVFX;
    public float vfxOffset;
    public float bulletRadius;
    public float bulletSpeedModifier;
    public float beamRadius;
    public float goopRadius;

    public virtual void Start() { }
    public SpeculativeRigidbody m_bulletBlocker;
    public SpeculativeRigidbody m_beamReflector;
}

public class BasicInteractItemGiver : BraveBehaviour, IPlayerInteractable
{
    public float GetOverrideMaxDistance() { return -1f; }
    public float GetDistanceToPoint(Vector2 point) { return Vector2.Distance(point, transform.position); }
    public GungeonFlags flagToSetOnAcquisition;
    public bool destroyThisOnAcquisition;

    public int pickupIdToGive;

    public bool m_pickedUp;
    public Dungeonator.RoomHandler m_room;
    public void Interact(PlayerController arg0) { }
}

public class CharacterCostumeSwapper : BraveBehaviour
{
    public int TargetCharacter;
    public bool m_active;

    public tk2dSprite AlternateCostumeSprite;
    public tk2dSprite CostumeSprite;

    public virtual void Update() { }
}

public enum GunHandedness
{
    OneHanded,
    TwoHanded,
}

public class GunderfuryTier
{
    public string IdleVFX;

    public int GunID;
}

public enum GunClass
{
    NONE,
}

public class GunIdleVFX : BraveBehaviour
{
    public tk2dSpriteAnimator idleVFX;
}

public class GunParticleSystemController : BraveBehaviour
{
    public bool DoesParticlesOnFire;
    public int MinParticlesOnFire;
    public int MaxParticlesOnFire;
    public bool DoesParticlesOnReload;
    public int MinParticlesOnReload;
    public int MaxParticlesOnReload;

    public ParticleSystem TargetSystem;
}

public class MimicGunMimicModifier : BraveBehaviour
{
}

public class BlackRevolverModifier : BraveBehaviour
{
    public void RedirectBullet(Projectile arg0, GameActor arg1, Vector2 arg2, float arg3, float arg4, float arg5, float arg6) { }
}

public class DevolverModifier : BraveBehaviour
{
    private void HandleHitEnemy(Projectile projectile, SpeculativeRigidbody enemy, bool killed)
    {
        if (enemy != null && enemy.aiActor != null && !killed) enemy.aiActor.Transmogrify(enemy.aiActor, null);
    }
}

public class HeatRingModule
{
    public void Trigger(float arg0, float arg1, GameActorFireEffect arg2, tk2dBaseSprite arg3) { }
}

public class ShellCasing : BraveBehaviour
{
    public bool usesCustomTargetHeight;
    public float customTargetHeight;
    public void Trigger() { }
}

public class ContentTeaserGun : Gun
{
}
