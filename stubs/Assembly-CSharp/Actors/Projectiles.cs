// Stand-in for the game's assembly (Assembly-CSharp): projectiles, beams and their modifiers. Plain types holding state; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Projectiles add themselves to StaticReferenceManager's shared list when they start and leave it
/// when destroyed. SilencerInstance.DestroyBulletsInRange walks a copy of that list, so it can kill
/// or reflect bullets inside the loop, and clears every projectile in the radius that is not immune
/// to blanks. A rigidbody hit runs HandleDamage, which applies baseData.damage to the struck
/// HealthHaver and then stun, charm or cheese to an AI actor; a target that survives can then be
/// transmogrified. Cerebral bores, matter-antimatter hits and ExplosiveModifier all go through
/// Exploder.Explode, which ignores null data and otherwise makes a one-second object whose
/// coroutine waits a frame, then damages every engaged enemy. Most other members are bare fields or
/// empty methods.
/// </summary>
public class Projectile : BraveBehaviour
{
    // The owner's setter stays a call of its own, never inlined into a caller compiled before the plug-in hooks it (a
    // gun's patched ShootSingleProjectile), so a shot that sets its owner runs the setter's hooks.
    public GameActor Owner { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    public string OwnerName;
    public CoreDamageTypes damageTypes;
    public Gun PossibleSourceGun;
    public Vector2 Direction;
    public float Speed;
    public float GetElapsedDistance() { return default(float); }
    public SpeculativeRigidbody Shooter;
    // A live bullet is among all projectiles (a blank finds it there) until it is destroyed.
    public virtual void Start() { StaticReferenceManager.AddProjectile(this); }
    public void SendInDirection(Vector2 direction, bool arg1, bool arg2) { }
    public bool IsReflectedBySword;
    public ProjectileImpactVFXPool hitEffects;
    // It dies where it flies: gone.
    public void DieInAir(bool suppressInAirEffects, bool allowActorSpawns, bool allowProjectileSpawns = default(bool), bool killedEarly = default(bool)) { UnityEngine.Object.Destroy(gameObject); }
    public bool IsBlackBullet;
    public bool collidesWithPlayer;
    public ProjectileTrailRendererController TrailRendererController;
    public bool collidesWithEnemies;
    public bool ImmuneToBlanks { get; set; }
    public Vector2 LastVelocity;
    public static float BaseEnemyBulletSpeedMultiplier;
    public float ModifiedDamage;
    public int NumberHealthHaversHit;
    public bool ForcePlayerBlankable;
    public bool ignoreDamageCaps;
    public bool HasFixedKnockbackDirection;
    public bool AppliesSpeedModifier;
    public float SpeedApplyChance;
    public bool AppliesFire;
    public GameActorFireEffect fireEffect;
    public float FireApplyChance;
    public void UpdateCollisionMask() { }
    public virtual void OnDespawned() { }
    public bool AppliesBleed;
    public GameActorBleedEffect bleedEffect;
    public bool HasImpactedEnemy;
    public bool HasDiedInAir;
    public Action<Projectile, SpeculativeRigidbody, bool> OnHitEnemy;
    public bool SkipDistanceElapsedCheck;
    public bool SuppressHitEffects;
    public bool IsBulletScript;
    public void RemoveBulletScriptControl() { }
    public bool shouldRotate;
    public static float CurrentProjectileDepth;
    public bool HasDefaultTint;
    public Color32 DefaultTintColor;
    public float AdditionalScaleMultiplier;
    public bool collidesWithProjectiles;
    public CustomTrailRenderer CustomTrailRenderer;
    public bool AppliesCharm;
    public GameActorEffect charmEffect;
    public bool AppliesCheese;
    public GameActorCheeseEffect cheeseEffect;
    public bool AppliesFreeze;
    public GameActorEffect freezeEffect;
    public bool AppliesPoison;
    public GameActorEffect healthEffect;
    public void OnSpawned() { }
    public void BecomeBlackBullet() { }
    public void ReturnFromBlackBullet() { }
    public void SetNewShooter(SpeculativeRigidbody specRigidbody) { }
    public static float EnemyBulletSpeedMultiplier;
    public static void SetGlobalProjectileDepth(float arg0) { }
    public static void ResetGlobalProjectileDepth() { }
    public bool allowSelfShooting;
    public void ResetDistance() { }
    public void Reflected() { }
    public bool collidesOnlyWithPlayerProjectiles;
    public int projectileHitHealth;
    public bool pierceMinorBreakables;
    public bool AppliesStun;
    public static bool s_delayPlayerDamage;
    public void HandleKnockback(SpeculativeRigidbody body, PlayerController player, bool killedTarget, bool alreadyPlayerDelayed) { }
    public int LastReflectedSlashId { get; set; }
    public bool CanTransmogrify;
    public bool CanBeCaught;
    public string additionalStartEventName;

    public ProjectileData baseData = new ProjectileData();
    public event Action<Projectile> OnDestruction;
    public BulletScriptSettings BulletScriptSettings;
    public float FixedKnockbackDirection;
    public GameActorSpeedEffect speedEffect;
    public List<GameActorEffect> statusEffectsToApply = new List<GameActorEffect>();
    public ParticleSystem ParticleTrail;
    public void SetOwnerSafe(GameActor owner, string ownerName) { Owner = owner; }
    public ProjectileMotionModule OverrideMotionModule;





    private float m_distance;
    public virtual void Update() { }
    private bool m_hasPierced;
    private int m_healthHaverHitCount;
    private bool m_hasImpactedEnemy;
    public void HandleNormalProjectileDeath() { }
    public void HandleDamage(SpeculativeRigidbody rigidbody, PixelCollider hitPixelCollider, out bool killedTarget, PlayerController player, bool alreadyPlayerDelayed = false)
    {
        killedTarget = false;
        HealthHaver health = rigidbody != null ? rigidbody.healthHaver : null;
        if (health == null) return;
        health.ApplyDamage(baseData.damage, specRigidbody != null ? specRigidbody.Velocity : Vector2.zero, "projectile", CoreDamageTypes.None, DamageCategory.Normal, false, hitPixelCollider, false);
        killedTarget = health.IsDead;
        AIActor enemy = rigidbody.aiActor;
        if (enemy == null) return;
        if (AppliesStun && enemy.behaviorSpeculator != null) enemy.behaviorSpeculator.Stun(1f, true);
        if (AppliesCharm) enemy.ApplyEffect(charmEffect, 1f, this);
        if (AppliesCheese) enemy.ApplyEffect(cheeseEffect, 1f, this);
    }
    public void HandleHitEffectsTileMap(CollisionData lcr, bool playProjectileDeathVfx) { }
    public void HandleHitEffectsEnemy(CollisionData lcr, bool playProjectileDeathVfx) { }
    public void HandleHitEffectsObject(CollisionData lcr, bool playProjectileDeathVfx) { }
    public void HandleDestruction(CollisionData lcr, bool allowActorSpawns = true, bool allowProjectileSpawns = true)
    {
        AkSoundEngine.PostEvent("Play_WPN_bullet_impact_01", gameObject);
        UnityEngine.Object.Destroy(gameObject);
    }
    public virtual void OnDestroy() { StaticReferenceManager.RemoveProjectile(this); }
    private void OnRigidbodyCollision(CollisionData rigidbodyCollision)
    {
        bool killedTarget;
        HandleDamage(rigidbodyCollision.OtherRigidbody, rigidbodyCollision.OtherPixelCollider, out killedTarget, Owner as PlayerController, false);
        AIActor hitActor = rigidbodyCollision.OtherRigidbody != null ? rigidbodyCollision.OtherRigidbody.aiActor : null;
        if (CanTransmogrify && !killedTarget && hitActor != null) hitActor.Transmogrify(hitActor, null);
    }
    public void BeamCollision(Projectile arg0) { }
    public void OnTileCollision(CollisionData arg0) { }

    public TrailRenderer TrailRenderer;
}

public class ProjectileModule
{
    public List<Projectile> projectiles = new List<Projectile>();
    public ShootStyle shootStyle;
    public bool IsDuctTapeModule;
    public bool isExternalAddedModule;
    public float cooldownTime;
    public int burstShotCount;
    public float burstCooldownTime;
    public float LongestChargeTime;
    public float angleVariance;
    public float GetEstimatedShotsPerSecond(float reloadTime) { return default(float); }

    public class ChargeProjectile
    {
        public bool DelayedVFXDestruction;
        public bool UsesVfx;
        public VFXPool VfxPool;
        public Projectile Projectile;
        public float ChargeTime;
        public bool UsesOverrideMuzzleFlashVfxPool;
        public VFXPool OverrideMuzzleFlashVfxPool;
        public bool ReflectsIncomingBullets;
    }
    public enum ShootStyle
    {
        SemiAutomatic,
        Automatic,
        Beam,
        Charged,
        Burst,
    }
    public Projectile GetCurrentProjectile() { return projectiles.Count > 0 ? projectiles[0] : null; }
    public ChargeProjectile GetChargeProjectile(float chargeTime) { return chargeProjectiles.Count > 0 ? chargeProjectiles[0] : null; }
    public List<ChargeProjectile> chargeProjectiles = new List<ChargeProjectile>();
    public ProjectileVolleyData finalVolley;
    public Projectile finalProjectile;
    public int GetModNumberOfShotsInClip(GameActor owner) { return 0; }
}

public class ModuleShootData
{
    public bool needsReload;
    public int numberShotsFired;
    public int numberShotsFiredThisBurst;
    public BeamController beam;
    public bool onCooldown;
    public int beamKnockbackID;
}

public class ProjectileImpactVFXPool
{
    public bool alwaysUseMidair;
    public bool suppressMidairDeathVfx;
    public bool midairInheritsRotation;
    public bool midairInheritsFlip;
    public float overrideMidairZHeight;
    public bool midairInheritsVelocity;
    public bool suppressHitEffectsIfOffscreen;
    public bool HasProjectileDeathVFX;
    public void HandleProjectileDeathVFX(Vector3 position, float arg1, Transform arg2, Vector2 zero, Vector2 velocity, bool hasVelocity = true) { }

    public GameObject overrideMidairDeathVFX;
    public GameObject overrideEarlyDeathVfx;
    public void HandleEnemyImpact(Vector3 position, float rotation, Transform enemyTransform, Vector2 localOrigin, Vector2 velocity, bool playProjectileDeathVfx, bool isAirborne = false) { }
    public void HandleTileMapImpactHorizontal(Vector3 position, float heightOffset, Vector2 normal, Vector2 velocity, bool hasVelocity = true, Transform parent = null, VFXComplex.SpawnMethod spawnMethod = null, VFXComplex.SpawnMethod spawnMethodAlt = null) { }
    public void HandleTileMapImpactVertical(Vector3 position, float heightOffset, float rotation, Vector2 normal, Vector2 velocity, bool hasVelocity = true, Transform parent = null, VFXComplex.SpawnMethod spawnMethod = null, VFXComplex.SpawnMethod spawnMethodAlt = null) { }

    public bool CenterDeathVFXOnProjectile;
}

public class CerebralBoreProjectile : Projectile
{
    public ExplosionData explosionData;
    public bool m_hasExploded;

    public AIActor m_targetEnemy;
    public ParticleSystem SparksSystem;

    public void AcquireTarget()
    {
        PlayerController player = Owner as PlayerController;
        List<AIActor> enemies = player != null && player.CurrentRoom != null ? player.CurrentRoom.GetActiveEnemies(Dungeonator.RoomHandler.ActiveEnemyType.All) : null;
        m_targetEnemy = enemies != null && enemies.Count > 0 ? enemies[0] : null;
    }
    public void HandleBoring()
    {
        if (m_targetEnemy == null) return;
        Exploder.Explode(m_targetEnemy.CenterPosition, null, Vector2.zero);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (m_targetEnemy != null) Exploder.Explode(transform.position, null, Vector2.zero);
    }
}

public class SharkProjectile : Projectile
{
    public void HandleHitEnemy(Projectile arg0, SpeculativeRigidbody arg1, bool arg2) { }

    private IEnumerator FindTarget() { yield break; }
}

public class InstantDamageOneEnemyProjectile : Projectile
{
    public GameObject DamagedEnemyVFX;



    public void Move()
    {
        PlayerController player = Owner as PlayerController;
        Dungeonator.RoomHandler room = player != null ? player.CurrentRoom : null;
        List<AIActor> enemies = room != null ? room.GetActiveEnemies(Dungeonator.RoomHandler.ActiveEnemyType.All) : null;
        if (enemies == null) return;
        foreach (AIActor enemy in enemies)
        {
            if (enemy != null && enemy.isActiveAndEnabled) { ProcessEnemy(enemy, 0f); break; }
        }
        Pixelator.Instance.FadeToColor(0.1f, Color.white, true, 0f);
        Pixelator.Instance.TimedFreezeFrame(0.1f, 0.05f);
        StickyFrictionManager.Instance.RegisterCustomStickyFriction(0.1f, 0f, false, false);
    }
    public void ProcessEnemy(AIActor enemy, float distance)
    {
        if (enemy == null || enemy.healthHaver == null) return;
        enemy.healthHaver.ApplyDamage(baseData.damage, Vector2.zero, "projectile", CoreDamageTypes.None, DamageCategory.Normal, false, null, false);
        HandleKnockback(enemy.specRigidbody, Owner as PlayerController, false, false);
    }
}

public class InstantlyDamageAllProjectile : Projectile
{
    public bool DoesRadialSlow;
    public float RadialSlowInTime;
    public float RadialSlowHoldTime;
    public float RadialSlowOutTime;
    public float RadialSlowTimeModifier;

    public void Move()
    {
        PlayerController player = Owner as PlayerController;
        if (player != null && player.CurrentRoom != null) player.CurrentRoom.ApplyActionToNearbyEnemies(transform.position, 100f, ProcessEnemy);
    }
    public void ProcessEnemy(AIActor arg0, float arg1) { }
    public void ApplySlowToEnemy(AIActor target) { }
}

public class AgunimReflectProjectile : BraveBehaviour
{
    public int[] NumBounces;

    public float[] SpeedIncreases;
    public float[] AnimSpeedMultipliers;
    public float[] BossReflectSpreads;
    public float[] PlayerReflectFriction;
    public float[] BossReflectFriction;

    public int m_playerReflects;

    private void OnPreRigidbodyCollision(SpeculativeRigidbody myRigidbody, PixelCollider myPixelCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherPixelCollider) { }
}

public class BeamController : BraveBehaviour
{
    public GameActor Owner;
    public void DestroyBeam() { }
    public bool HitsPlayers;

    public Gun Gun;
}

public class BasicBeamController : BeamController
{
    public void CeaseAttack() { }
    public static void SetGlobalBeamHeight(float arg0) { }
    public static void ResetGlobalBeamHeight() { }
    public bool angularKnockback;
    public bool HitsEnemies;
    public float DamageModifier;
    public bool SkipPostProcessing;
    public bool doesScreenDistortion;
    public string startAudioEvent;
    public string endAudioEvent;
    public bool ShowImpactOnMaxDistanceEnd;
    public bool SelfUpdate;
    public Vector2 Origin;
    public void LateUpdatePosition(Vector3 origin) { }

    public enum BeamBoneType
    {
        Straight,
    }
    public BeamBoneType boneType;
    public enum BeamState
    {
        Firing,
    }
    public BeamState State;
    public Vector2 Direction;
    public float HeightOffset;
    public float RampHeightOffset;
    public bool ContinueBeamArtToWall;

    private float m_distance;
    public List<BeamBone> m_bones = new List<BeamBone>();
    public class BeamBone
    {
    }
    public void GetBonePosition() { }
    public void FrameUpdate()
    {
        if (projectile == null || !projectile.AppliesStun) return;
        foreach (AIActor enemy in StaticReferenceManager.AllEnemies)
        {
            if (enemy != null && enemy.behaviorSpeculator != null) { enemy.behaviorSpeculator.Stun(1f, true); break; }
        }
    }
    public void HandleIgnitionAndFreezing() { }
    public void HandleBeamFrame(Vector2 arg0, Vector2 arg1, bool arg2, bool arg3, bool arg4, ref PixelCollider arg5, SpeculativeRigidbody[] arg6) { }
}

public class BounceProjModifier : BraveBehaviour
{
    public int numberOfBounces;
    public float chanceToDieOnBounce;

    public void AdjustBounceVector(Projectile arg0, Vector2 arg1, SpeculativeRigidbody arg2) { }
}

public class HungryProjectileModifier : BraveBehaviour
{
    public Projectile m_projectile;
    public bool m_sated;
    public void EatBullet(Projectile arg0) { }
}

public class KilledEnemiesBecomeProjectileModifier : BraveBehaviour
{
    public void HandleHitEnemyHitEnemy(SpeculativeRigidbody arg0) { }
}

public class MatterAntimatterProjectileModifier : BraveBehaviour
{
    private void OnPreCollision(SpeculativeRigidbody myRigidbody, PixelCollider myPixelCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherPixelCollider)
    {
        if (otherRigidbody != null && otherRigidbody.projectile != null) Exploder.Explode(transform.position, null, Vector2.zero);
    }
}

public class ModifyProjectileOnEnemyImpact : BraveBehaviour
{
    public bool ApplyRandomBounceOffEnemy;
    public float ChanceToSeekEnemyOnBounce;
    public bool NormalizeAcrossFireRate;
    public float ActivationsPerSecond;
    public float MinActivationChance;

    public void HandleProjectileHitEnemy(Projectile arg0, SpeculativeRigidbody arg1, bool arg2) { }
}

public class ProjectileSpawnedTrailModifier : BraveBehaviour
{
    public float SpawnPeriod;
    public GameObject TrailPrefab;
    public Vector3 WorldSpaceSpawnOffset;

    public Transform InFlightSpawnTransform;
}

public class ProjectileTrailRendererController : BraveBehaviour
{
    public CustomTrailRenderer customTrailRenderer;
    public bool isStopping;







    public TrailRenderer trailRenderer;
}

public class KthuliberProjectileController : BraveBehaviour
{
    public float BossDamage;
    public float DamageToRoom;

    public SpeculativeRigidbody m_soulEnemy;
    public void HandlePreRigidbodySoulCollision(SpeculativeRigidbody arg0, PixelCollider arg1, SpeculativeRigidbody arg2, PixelCollider arg3) { }
}

public class ExplosiveModifier : BraveBehaviour
{
    public bool doExplosion;
    public ExplosionData explosionData;
    public bool doDistortionWave;

    public void Explode(Vector2 sourceNormal, CollisionData cd)
    {
        Exploder.Explode(transform.position, explosionData, sourceNormal);
    }
}

public class InstantProjectileEffectModifier
{


    public Projectile projectile;

    public virtual IEnumerator Start()
    {
        yield return null;
        PlayerController player = projectile != null ? projectile.Owner as PlayerController : null;
        if (player == null || player.CurrentRoom == null) yield break;
        player.CurrentRoom.ApplyActionToNearbyEnemies(projectile.transform.position, 5f, (enemy, distance) =>
        {
            if (enemy != null && enemy.healthHaver != null) enemy.healthHaver.ApplyDamage(5f, Vector2.zero, "projectile", CoreDamageTypes.None, DamageCategory.Normal, false, null, false);
        });
    }
}

public class ExplosionData
{
    public bool useDefaultExplosion;
    public float GetDefinedDamageRadius() { return default(float); }
    public bool doDamage;
    public float damageToPlayer;
    public float explosionDelay;
    public GameObject effect;
    public bool playDefaultSFX;
    public bool rotateEffectToNormal;
    public bool doScreenShake;
    public bool isFreezeExplosion;
    public float damageRadius;
    public void CopyFrom(ExplosionData source) { }
    public float damage;
    public bool forceUseThisRadius;
    public bool doForce;
    public bool breakSecretWalls;
    public bool forcePreventSecretWallDamage;
    public bool doDestroyProjectiles;
    public bool doStickyFriction;



    public GameActorEffect freezeEffect;



    public bool doExplosionRing;

    public ScreenShakeSettings ss;
}

public class VFXPool
{
    public void ToggleRenderers(bool arg0) { }
    public VFXComplex[] effects;
    public void RemoveDespawnedVfx() { }
    public VFXPoolType type;
    public void DestroyAll() { }



    public void SpawnAtPosition(Vector3 position, float zRotation = 0f, Transform parent = null, Vector2? sourceNormal = null, Vector2? sourceVelocity = null, float? heightOffGround = null, bool keepReferences = false, VFXComplex.SpawnMethod spawnMethod = null, tk2dBaseSprite spriteParent = null, bool ignoresPools = false) { }
    public void ForEach(Action<GameObject> action) { }

    public void SpawnAtLocalPosition(Vector3 arg0, float arg1, Transform parent, Vector2? arg3, Vector2? arg4, bool arg5, VFXComplex.SpawnMethod arg6, bool arg7) { }
}

public enum VFXPoolType
{
    None,
}

public enum VFXAlignment
{
}

public class VFXObject
{
    public GameObject effect;

    public bool orphaned;
    public bool attached;
    public bool persistsOnDeath;
    public bool usesZHeight;
    public float zHeight;
    public VFXAlignment alignment;
    public bool destructible;
}

public class VFXComplex
{
    public VFXObject[] effects;

    public delegate void SpawnMethod(GameObject obj, Vector3 position, Quaternion rotation, bool ignoresPools);

    public List<GameObject> m_spawnedObjects = new List<GameObject>();
}

public class DustUpVFX
{
    public void InstantiateLandDustup(Vector3 position)
    {
        if (rollLandDustup != null) SpawnManager.SpawnVFX(rollLandDustup, position, Quaternion.identity);
    }
    public void InstantiateDodgeDustup(Vector2 velocity, Vector3 position)
    {
        if (rollLandDustup != null) SpawnManager.SpawnVFX(rollLandDustup, position, Quaternion.identity);
    }

    public GameObject runDustup;
    public GameObject waterDustup;
    public GameObject additionalWaterDustup;
    public GameObject rollNorthDustup;
    public GameObject rollNorthEastDustup;
    public GameObject rollEastDustup;
    public GameObject rollSouthEastDustup;
    public GameObject rollSouthDustup;
    public GameObject rollSouthWestDustup;
    public GameObject rollWestDustup;
    public GameObject rollNorthWestDustup;
    public GameObject rollLandDustup;
}

public class BlackHoleDoer : BraveBehaviour
{
    public PlayerController SpawningPlayer;
    public float radius;
    public float gravitationalForce;
    public float gravitationalForceActors;
    public float damageRadius;
    public float damageToEnemiesPerSecond;
    public bool destroysBullets;
    public void OuterLimitsProcessEnemy(AIActor enemy, float distance)
    {
        if (enemy != null && enemy.healthHaver != null)
            enemy.healthHaver.ApplyDamage(10f, Vector2.zero, "Black Hole", CoreDamageTypes.None, DamageCategory.Normal, false, null, false);
    }
    public bool affectsBullets;
    public bool affectsEnemies;
    public bool affectsPlayer;
    public float damageToPlayerPerSecond;
    public bool affectsDebris;
    public bool destroysDebris;

    public GameObject OuterLimitsVFX;

    public float m_radiusSquared;
    public int m_planetsEaten;
    public bool m_cachedOuterLimitsSynergy;
    private Vector2 GetFrameAccelerationForRigidbody(SpeculativeRigidbody other)
    {
        return (specRigidbody.UnitCenter - other.UnitCenter).normalized * gravitationalForce;
    }
    private bool AdjustRigidbodyVelocity(SpeculativeRigidbody other)
    {
        if (other == null || specRigidbody == null || other == specRigidbody) return false;
        if ((specRigidbody.UnitCenter - other.UnitCenter).sqrMagnitude > m_radiusSquared) return false;
        // With the outer-limits synergy, a projectile pulled into the core is eaten; past two eaten, the hole
        // bursts (the "more than 2" check the plug-in's rewrite replaces).
        if (m_cachedOuterLimitsSynergy && other.projectile != null && Vector2.Distance(specRigidbody.UnitCenter, other.UnitCenter) < damageRadius)
        {
            m_planetsEaten++;
            if (m_planetsEaten > 2)
            {
                m_planetsEaten = 0;
                if (OuterLimitsVFX != null) UnityEngine.Object.Instantiate(OuterLimitsVFX, transform.position, Quaternion.identity);
            }
        }
        other.Velocity += GetFrameAccelerationForRigidbody(other) * BraveTime.DeltaTime;
        return true;
    }
    private bool AdjustDebrisVelocity(DebrisObject debris)
    {
        if (debris == null || !affectsDebris) return false;
        return (specRigidbody.UnitCenter - (Vector2)debris.transform.position).sqrMagnitude <= m_radiusSquared;
    }
    public virtual void LateUpdate() { }
    public virtual void OnDestroy() { }

    private int m_currentPhase;
    private bool m_currentPhaseInitiated;
    private float m_currentPhaseTimer;
    private Material m_distortMaterial;
}

public class SkyRocket : BraveBehaviour
{
    public bool DoExplosion;
    public ExplosionData ExplosionData;
    public void DieInAir()
    {
        // The landing marker's cleanup: the one despawn call the plug-in's rocket transpiler reroutes.
        SpawnManager.Despawn(m_landingTarget);
        m_landingTarget = null;
    }
    public GameObject SpawnObject;

    public SpeculativeRigidbody Target;
    public Vector2 TargetVector2;
    public GameObject LandingTargetSprite;
    public enum SkyRocketState
    {
        DONE,
    }
    public bool IgnoreExplosionQueues;
    public VFXPool SpawnVfx;

    private Vector3 m_target;
    public virtual void Update()
    {
        if (m_state != SkyRocketState.DONE || m_landingTarget == null) return;
        SpawnManager.Despawn(m_landingTarget);
        m_landingTarget = null;
    }
    public SkyRocket.SkyRocketState m_state;
    public float m_timer;
    public GameObject m_landingTarget;
}

public class TemporaryRadialIgniter : BraveBehaviour
{
    public GameActorFireEffect igniteEffect;
    public float Radius;
    public float Lifespan;

    public virtual void Start() { }
}

public class RadialSlowInterface
{
    public float RadialSlowInTime;
    public float RadialSlowHoldTime;
    public float RadialSlowOutTime;
    public float RadialSlowTimeModifier;
    public float EffectRadius;
    public bool UpdatesForNewEnemies;

    public void DoRadialSlow(Vector2 arg0, Dungeonator.RoomHandler arg1) { }
}

public class SilencerInstance : BraveBehaviour
{
    public static float? s_MaxRadiusLimiter;
    public static void DestroyBulletsInRange(Vector2 centerPoint, float radius, bool destroysEnemyBullets, bool destroysPlayerBullets, PlayerController user, bool reflectsBullets, float? previousRadius, bool useCallback, Action<Projectile> callback)
    {
        foreach (Projectile p in new List<Projectile>(StaticReferenceManager.AllProjectiles))
        {
            if (p == null || p.ImmuneToBlanks) continue;
            if (Vector2.Distance(p.transform.position, centerPoint) > radius) continue;
            if (reflectsBullets) PassiveReflectItem.ReflectBullet(p, true, user, 10f, 1f, 1f, 0f);
            else p.DieInAir(false, true, true, false);
            if (useCallback && callback != null) callback(p);
        }
    }
    public bool ForceNoDamage;



    public void TriggerSilencer(Vector2 centerPoint, float expandSpeed, float maxRadius, GameObject silencerVFX, float distIntensity, float distRadius, float pushForce, float pushRadius, float knockbackForce, float knockbackRadius, float additionalTimeAtMaxRadius, PlayerController user, bool breaksWalls = true, bool skipBreakables = true)
    {
        Exploder.DoRadialDamage(0f, centerPoint, maxRadius, false, true, false, null);
        StartCoroutine(HandleSilence(centerPoint, maxRadius, user, false));
    }

    public void ProcessBlankModificationItemAdditionalEffects(BlankModificationItem bmi, Vector2 centerPoint, PlayerController user)
    {
        float fraction = bmi != null ? bmi.RegainAmmoFraction : 0f;
        if (fraction > 0f && user != null && user.CurrentGun != null) user.CurrentGun.GainAmmo(Mathf.CeilToInt(user.CurrentGun.AdjustedMaxAmmo * fraction));
    }
    public IEnumerator HandleSilence(Vector2 centerPoint, float maxRadius, PlayerController user, bool shouldReflectInstead)
    {
        return new HandleSilenceIterator { centerPoint = centerPoint, maxRadius = maxRadius, user = user, shouldReflectInstead = shouldReflectInstead, owner = this };
    }
    // The old compiler's iterator of HandleSilence (CompilerName.cs): clears the bullets in range at once.
    [CompilerName("<HandleSilence>c__Iterator0")]
    private sealed class HandleSilenceIterator : IEnumerator, IDisposable
    {
        internal Vector2 centerPoint;
        internal float maxRadius;
        internal PlayerController user;
        internal bool shouldReflectInstead;
        [CompilerName("$this")] internal SilencerInstance owner;
        [CompilerName("$current")] internal object current;
        [CompilerName("$PC")] internal int pc;

        public object Current { get { return current; } }

        public bool MoveNext()
        {
            int state = pc;
            pc = -1;
            if (state == 0)
            {
                DestroyBulletsInRange(centerPoint, maxRadius, true, false, user, shouldReflectInstead, null, false, null);
                // The blank is over: the silencer goes.
                UnityEngine.Object.Destroy(owner.gameObject);
            }
            return false;
        }

        public void Dispose() { pc = -1; }

        public void Reset() { throw new NotSupportedException(); }
    }
}

public class ExplosionDebrisLauncher : BraveBehaviour
{
    public AIActor SpecifyActor;
    public bool LaunchOnActorDeath;
    public bool LaunchOnActorPreDeath;
    public bool LaunchOnAnimationEvent;

    public DebrisObject[] debrisSources;


    public void Launch(Vector2 normal) { }
    public void Launch() { }
}

public class ProjectileVolleyData
{
    public List<ProjectileModule> projectiles = new List<ProjectileModule>();
    public bool ModulesAreTiers;
    public bool UsesShotgunStyleVelocityRandomizer;
}

public class Exploder : BraveBehaviour
{
    public static void DoRadialMinorBreakableBreak(Vector3 arg0, float arg1) { }
    public static void DoRadialKnockback(Vector2 position, float force, float radius) { }
    public static void DoRadialDamage(float damage, Vector3 position, float radius, bool damagePlayers, bool damageEnemies, bool ignoreDamageCaps, VFXPool hitVFX) { }
    public static void DoDistortionWave(Vector2 center, float arg1, float arg2, float radius, float duration) { }

    public static void DoRadialIgnite(GameActorFireEffect fire, Vector3 position, float radius, VFXPool hitVFX = null) { }

    public IEnumerator HandleExplosion(ExplosionData data, Vector2 sourceNormal, CoreDamageTypes damageTypes)
    {
        yield return null;
        if (data == null) yield break;
        if (data.effect != null) SpawnManager.SpawnVFX(data.effect, transform.position, Quaternion.identity);
        foreach (AIActor enemy in new List<AIActor>(StaticReferenceManager.AllEnemies))
        {
            if (enemy == null || !enemy.HasBeenEngaged || enemy.healthHaver == null) continue;
            enemy.healthHaver.ApplyDamage(data.damage, sourceNormal, "Explosion", damageTypes, DamageCategory.Normal, false, null, false);
            if (data.freezeEffect != null) enemy.ApplyEffect(data.freezeEffect, 1f, null);
        }
    }
    // An explosion: its own object at the position, whose effect and damage come on the next frame.
    public static void Explode(Vector3 position, ExplosionData data, Vector2 sourceNormal, Action onExplosionBegin = null, bool ignoreQueues = false, CoreDamageTypes damageTypes = CoreDamageTypes.None, bool ignoreDamageCaps = false)
    {
        if (data == null) return;
        Exploder exploder = new GameObject("Explosion").AddComponent<Exploder>();
        exploder.transform.position = position;
        exploder.StartCoroutine(exploder.HandleExplosion(data, sourceNormal, damageTypes));
        UnityEngine.Object.Destroy(exploder.gameObject, 1f);
    }
    public IEnumerator HandleBulletDeletionFrames(Vector3 centerPosition, float bulletDeletionSqrRadius, float duration)
    {
        yield break;
    }
}

public class PierceProjModifier : BraveBehaviour
{
    public bool preventPenetrationOfActors;
    public int penetration;
    public bool penetratesBreakables;

    public BeastModeStatus BeastModeLevel;
    public enum BeastModeStatus
    {
        NOT_BEAST_MODE,
        BEAST_MODE_LEVEL_ONE,
    }
}

public class HomingModifier : BraveBehaviour
{
    public float AngularVelocity;

    public Vector2 ModifyVelocity(Vector2 inVel)
    {
        PlayerController player = m_projectile != null ? m_projectile.Owner as PlayerController : null;
        List<AIActor> enemies = player != null && player.CurrentRoom != null ? player.CurrentRoom.GetActiveEnemies(Dungeonator.RoomHandler.ActiveEnemyType.All) : null;
        return inVel;
    }
    public Projectile m_projectile;
}

public class SpawnProjModifier : BraveBehaviour
{
    public bool spawnProjectilesInFlight;
    public bool spawnProjectilesOnCollision;
    public bool spawnProjecitlesOnDieInAir;
    public bool spawnCollisionProjectilesOnBounce;

    public virtual void Update()
    {
        PlayerController player = p != null ? p.Owner as PlayerController : null;
        AIActor target = player != null && player.CurrentRoom != null ? player.CurrentRoom.GetRandomActiveEnemy(false) : null;
    }
    public Projectile p;
}

public class RobotechProjectile : Projectile
{
    public Vector2? initialOverrideTargetPoint;

    public void Move() { }
}

public class ArcProjectile : Projectile
{
}

public class TigerProjectile : Projectile
{
    private IEnumerator FindTarget() { yield break; }
}

public class BeeProjectile : Projectile
{
    private IEnumerator FindTarget() { yield break; }
}

public class OrbitingSubprojectile : Projectile
{
}

public class HomingProjectile : Projectile
{
    public void Move() { }
}

public class WaveProjectile : Projectile
{
}

public class HelixProjectile : Projectile
{
}

public class GrenadeProjectile : Projectile
{
}

public class ConvergeProjectile : Projectile
{
}

public class ShaderProjModifier : BraveBehaviour
{
    public bool ProcessProperty;
    public float StartValue;
    public float EndValue;
    public float LerpTime;
    public bool ColorAttribute;
    public Color StartColor;
    public Color EndColor;

    public string ShaderProperty;
}

public class ChainBulletsModifier : BraveBehaviour
{
    public void DoChain(Projectile p1, Projectile p2)
    {
        PlayerController player = p1 != null ? p1.Owner as PlayerController : null;
        List<AIActor> enemies = player != null && player.CurrentRoom != null ? player.CurrentRoom.GetActiveEnemies(Dungeonator.RoomHandler.ActiveEnemyType.All) : null;
        if (enemies == null || enemies.Count == 0) return;
    }
}

public class KeyProjModifier : BraveBehaviour
{
}

public class LockOnHomingModifier : BraveBehaviour
{
}

public class GoopModifier : BraveBehaviour
{
    public bool SpawnGoopInFlight;
    public bool SpawnGoopOnCollision;
    public bool SpawnAtBeamEnd;
}

public class RadialBurstInterface
{
    public void GetNearestEnemy(Vector2 arg0) { }

    public void DoBurst(PlayerController user, Vector2? overrideCenter = null, Vector2? overrideOffset = null) { }
}

public class TriggerCollisionData
{
    public PixelCollider PixelCollider;
    public SpeculativeRigidbody SpecRigidbody;
}

public class RaycastResult
{

    public SpeculativeRigidbody SpeculativeRigidbody;
    public static ObjectPool<RaycastResult> Pool = new ObjectPool<RaycastResult>();
}

public class ProjectileData
{
    public float range;
    public float damage;
    public float force;
    public float speed;

    public static float FixedFallbackDamageToEnemies = 10f;
}

public class BulletScriptSettings
{
    public bool surviveRigidbodyCollisions;
    public bool preventPooling;
}

public abstract class ProjectileMotionModule
{
}

public class ProximityMine : BraveBehaviour
{
    private IEnumerator Start() { yield break; }
    private void Update() { }
}

public class RemoteMineController : BraveBehaviour
{
    public ExplosionData explosionData;
}

public class Decoy : BraveBehaviour
{
    private void OnBreak() { }
    private IEnumerator Start() { yield break; }
}

public class SimpleMover : BraveBehaviour
{
    public Vector2 velocity;

    public Vector2 acceleration;
}

public class KeyBullet : BraveBehaviour
{
}

public class ParticleKiller : BraveBehaviour
{
}

public class PowderSkullParticleController : BraveBehaviour
{
    public AIAnimator ParentAnimator;
    public Transform RotationChild;
}
