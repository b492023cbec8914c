// Stand-in for the game's assembly (Assembly-CSharp): guns and their modifiers. Plain types holding state; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Gun : PickupObject
{
    public override void Pickup(PlayerController player)
    {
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
    public bool CanActuallyBeDropped(PlayerController arg0) { return default(bool); }
    public tk2dBaseSprite GetSprite() { return default(tk2dBaseSprite); }
    public void HandleSpriteFlip(bool flip) { }
    public Projectile LastProjectile;
    public bool IsReloading;
    public float reloadTime;
    public tk2dBaseSprite LaserSight;
    public bool LaserSightIsGreen;
    public bool GoopReloadsFree;
    public bool IgnoredByRat;
    public DebrisObject DropGun(float arg0) { return default(DebrisObject); }
    public List<int> DuctTapeMergedGunIDs;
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
    public float AdjustedMaxAmmo;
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
    public void Initialize(GameActor owner) { }
    public Transform PrimaryHandAttachPoint;
    public void ToggleRenderers(bool gunVisible) { }
    public bool CanBeSold;
    public void GetRidOfMinimapIcon() { }
    public string alternateReloadAnimation;
    public Dictionary<ProjectileModule, ModuleShootData> RuntimeModuleData;
    public List<ModuleShootData> ActiveBeams;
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
    public float CurrencyCostPerShot;
    public void ContinueAttack() { }

    public ProjectileVolleyData Volley;
    public ProjectileVolleyData OptionalReloadVolley;
    public GameObject shellCasing;
    public GameObject clipObject;
    public void CeaseAttack(bool canAttack = true, ProjectileData overrideProjectileData = null) { }
    public bool OwnerHasSynergy(CustomSynergyType synergy) { return false; }
    public void GainAmmo(int amount) { }
    public ProjectileVolleyData RawSourceVolley;
    public bool HasShootStyle(ProjectileModule.ShootStyle shootStyle) { return false; }
    public Transform muzzleOffset;
    public ProjectileVolleyData modifiedVolley;
    public GunHandedness Handedness;
    public Projectile CriticalReplacementProjectile;
    public void MoveBulletsIntoClip(int numBullets) { }
    public AttackResult Attack(ProjectileData overrideProjectileData = null, GameObject overrideBulletObject = null) { return AttackResult.Fail; }
    public enum AttackResult
    {
        Success,
        Fail,
    }

    public bool CanGainAmmo;
    public bool IsLuteCompanionBuff;

    public bool UsesRechargeLikeActiveItem;
    public void ApplyActiveCooldownDamage(PlayerController player, float delta) { }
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
    public void RemoveGunFromInventory(Gun gun) { }
    public Gun AddGunToInventory(Gun input, bool makeActive) { return default(Gun); }

    public bool ForceNoGun;
    public void ChangeGun(int arg0, bool arg1, bool arg2) { }
    public bool DualWielding;
    public Gun CurrentGun;
    public Gun CurrentSecondaryGun;
    public int maxGuns;
    public void DestroyAllGuns() { }
    public Gun GetTargetGunWithChange(int arg0) { return default(Gun); }
    public Gun m_currentSecondaryGun;
    public Gun m_currentGun;

    public List<Gun> m_guns = new List<Gun>();
    public Dictionary<Gun, float> m_gunStowedTime = new Dictionary<Gun, float>();
}

public class BarrageModule
{
    public float BarrageColumns;

    public ExplosionData barrageExplosionData;
    public float delayBetweenStrikes;
}

public class GrappleModule
{


    public GameObject sourceGameObject;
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
}

public class LifeOrbGunModifier : BraveBehaviour
{


    public GameObject OverheadVFX;
    public GameObject OnBurstGunVFX;
}

public class PostShootProjectileModifier : BraveBehaviour
{
    public int NumberBouncesToSet;
}

public class ShovelGunModifier : BraveBehaviour
{
    public GameObject HoleVFX;
}

public class SpawnItemOnGunDepletion : BraveBehaviour
{
    public bool UsesSpecificItem;
    public bool IsSynergyContingent;

    public CustomSynergyType SynergyToCheck;
}

public class SpawnObjectOnReloadPressed : BraveBehaviour
{
    public GameObject SpawnObject;
    public float DelayTime;
    public float tossForce;
    public bool preventRotation;
}

public class TalkingGunModifier : BraveBehaviour
{
    public Transform talkPoint;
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
}

public class BonusDamageToSpecificEnemies : PassiveItem
{
    public Array enemyGuids;

    public float damageFraction;
}

public class GunHandController : BraveBehaviour
{
    public PlayerHandController handObject;

    public int GunId;
    public GunHandController GunFlipMaster;
}

public class HoveringGunController : BraveBehaviour
{
}

public class LaserSightController : BraveBehaviour
{
}

public class PredatorGunController : BraveBehaviour
{
}

public class RailgunChargeEffectController : BraveBehaviour
{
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
}

public class ClockhairController : BraveBehaviour
{
    public bool m_shouldDesat;

    public float m_desatRadius;
    public float m_distortIntensity;
    public float m_distortRadius;
    public float m_edgeRadius;
}

public class UltraFortunesFavor : BraveBehaviour
{
    public GameObject sparkOctantVFX;
    public float vfxOffset;
    public float bulletRadius;
    public float bulletSpeedModifier;
    public float beamRadius;
    public float goopRadius;
}

public class BasicInteractItemGiver : BraveBehaviour
{
    public GungeonFlags flagToSetOnAcquisition;
    public bool destroyThisOnAcquisition;

    public int pickupIdToGive;
}

public class CharacterCostumeSwapper : BraveBehaviour
{
    public int TargetCharacter;
    public bool m_active;

    public tk2dSprite AlternateCostumeSprite;
    public tk2dSprite CostumeSprite;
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
}

public class DevolverModifier : BraveBehaviour
{
}

public class HeatRingModule
{
}

public class ShellCasing : BraveBehaviour
{
    public bool usesCustomTargetHeight;
    public float customTargetHeight;
    public void Trigger() { }
}
