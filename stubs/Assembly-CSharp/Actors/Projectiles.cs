// Stand-in for the game's assembly (Assembly-CSharp): projectiles, beams and their modifiers. Plain types holding state; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Projectile : BraveBehaviour
{
    public GameActor Owner;
    public string OwnerName;
    public CoreDamageTypes damageTypes;
    public Gun PossibleSourceGun;
    public Vector2 Direction;
    public float Speed;
    public float GetElapsedDistance() { return default(float); }
    public SpeculativeRigidbody Shooter;
    public void Start() { }
    public void SendInDirection(Vector2 direction, bool arg1, bool arg2) { }
    public bool IsReflectedBySword;
    public ProjectileImpactVFXPool hitEffects;
    public void DieInAir(bool suppressInAirEffects, bool allowActorSpawns, bool allowProjectileSpawns = default(bool), bool killedEarly = default(bool)) { }
    public bool IsBlackBullet;
    public bool collidesWithPlayer;
    public ProjectileTrailRendererController TrailRendererController;
    public bool collidesWithEnemies;
    public bool ImmuneToBlanks;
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
    public void OnDespawned() { }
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
    public int LastReflectedSlashId;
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




}

public class ProjectileModule
{
    public List<Projectile> projectiles;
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
    public void HandleTileMapImpactVertical(Vector3 position, float heightOffset, float rotation, Vector2 normal, Vector2 velocity, bool hasVelocity, Transform parent = null, VFXComplex.SpawnMethod spawnMethod = null, VFXComplex.SpawnMethod spawnMethodAlt = null) { }

    public bool CenterDeathVFXOnProjectile;
}

public class CerebralBoreProjectile : Projectile
{
    public ExplosionData explosionData;
    public bool m_hasExploded;

    public AIActor m_targetEnemy;
    public ParticleSystem SparksSystem;
}

public class SharkProjectile : Projectile
{
}

public class InstantDamageOneEnemyProjectile : Projectile
{
    public GameObject DamagedEnemyVFX;


}

public class InstantlyDamageAllProjectile : Projectile
{
    public bool DoesRadialSlow;
    public float RadialSlowInTime;
    public float RadialSlowHoldTime;
    public float RadialSlowOutTime;
    public float RadialSlowTimeModifier;
}

public class AgunimReflectProjectile : BraveBehaviour
{
    public List<int> NumBounces;

    public float[] SpeedIncreases;
    public float[] AnimSpeedMultipliers;
    public float[] BossReflectSpreads;
    public float[] PlayerReflectFriction;
    public float[] BossReflectFriction;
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
}

public class BounceProjModifier : BraveBehaviour
{
    public int numberOfBounces;
    public float chanceToDieOnBounce;
}

public class HungryProjectileModifier : BraveBehaviour
{
}

public class KilledEnemiesBecomeProjectileModifier : BraveBehaviour
{
}

public class MatterAntimatterProjectileModifier : BraveBehaviour
{
}

public class ModifyProjectileOnEnemyImpact : BraveBehaviour
{
    public bool ApplyRandomBounceOffEnemy;
    public float ChanceToSeekEnemyOnBounce;
    public bool NormalizeAcrossFireRate;
    public float ActivationsPerSecond;
    public float MinActivationChance;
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






}

public class KthuliberProjectileController : BraveBehaviour
{
    public float BossDamage;
    public float DamageToRoom;
}

public class ExplosiveModifier : BraveBehaviour
{
    public bool doExplosion;
    public ExplosionData explosionData;
    public bool doDistortionWave;
}

public class InstantProjectileEffectModifier
{


    public Projectile projectile;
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
    public List<VFXComplex> effects;
    public void RemoveDespawnedVfx() { }
    public int type;
    public void DestroyAll() { }



    public void SpawnAtPosition(Vector3 position, float zRotation = 0f, Transform parent = null, Vector2? sourceNormal = null, Vector2? sourceVelocity = null, float? heightOffGround = null, bool keepReferences = false, VFXComplex.SpawnMethod spawnMethod = null, tk2dBaseSprite spriteParent = null, bool ignoresPools = false) { }
    public void ForEach(Action<GameObject> action) { }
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
    public List<VFXObject> effects;

    public delegate void SpawnMethod(GameObject obj, Vector3 position, Quaternion rotation, bool ignoresPools);
}

public class DustUpVFX
{
    public void InstantiateLandDustup(Vector3 position) { }
    public void InstantiateDodgeDustup(Vector2 velocity, Vector3 position) { }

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
    public void OuterLimitsProcessEnemy(AIActor enemy, float distance) { }
    public bool affectsBullets;
    public bool affectsEnemies;
    public bool affectsPlayer;
    public float damageToPlayerPerSecond;
    public bool affectsDebris;
    public bool destroysDebris;

    public GameObject OuterLimitsVFX;
}

public class SkyRocket : BraveBehaviour
{
    public bool DoExplosion;
    public ExplosionData ExplosionData;
    public void DieInAir() { }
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
}

public class TemporaryRadialIgniter : BraveBehaviour
{
    public GameActorFireEffect igniteEffect;
    public float Radius;
    public float Lifespan;
}

public class RadialSlowInterface
{
    public float RadialSlowInTime;
    public float RadialSlowHoldTime;
    public float RadialSlowOutTime;
    public float RadialSlowTimeModifier;
    public float EffectRadius;
    public bool UpdatesForNewEnemies;
}

public class SilencerInstance : BraveBehaviour
{
    public static float? s_MaxRadiusLimiter;
    public static void DestroyBulletsInRange(Vector2 centerPoint, float radius, bool destroysEnemyBullets, bool destroysPlayerBullets, PlayerController user, bool reflectsBullets, float? previousRadius, bool useCallback, Action<Projectile> callback) { }
    public bool ForceNoDamage;



    public void TriggerSilencer(Vector2 centerPoint, float expandSpeed, float maxRadius, GameObject silencerVFX, float distIntensity, float distRadius, float pushForce, float pushRadius, float knockbackForce, float knockbackRadius, float additionalTimeAtMaxRadius, PlayerController user, bool breaksWalls = true, bool skipBreakables = true) { }
}

public class ExplosionDebrisLauncher : BraveBehaviour
{
    public AIActor SpecifyActor;
    public bool LaunchOnActorDeath;
    public bool LaunchOnActorPreDeath;
    public bool LaunchOnAnimationEvent;

    public DebrisObject[] debrisSources;

    public void Launch(Vector2 normal = default(Vector2)) { }
}

public class ProjectileVolleyData
{
    public List<ProjectileModule> projectiles;
    public bool ModulesAreTiers;
    public bool UsesShotgunStyleVelocityRandomizer;
}

public class Exploder
{
    public static void Explode(Vector2 position, ExplosionData data, Vector2 zero, Action onExplosionBegin = default(Action), bool ignoreQueues = default(bool), CoreDamageTypes none = default(CoreDamageTypes), bool ignoreDamageCaps = default(bool)) { }
    public static void DoRadialMinorBreakableBreak(Vector3 arg0, float arg1) { }
    public static void DoRadialKnockback(Vector2 position, float force, float radius) { }
    public static void DoRadialDamage(float damage, Vector3 position, float radius, bool damagePlayers, bool damageEnemies, bool ignoreDamageCaps, VFXPool hitVFX) { }
    public static void DoDistortionWave(Vector2 center, float arg1, float arg2, float radius, float duration) { }

    public static void DoRadialIgnite(GameActorFireEffect fire, Vector3 position, float radius, VFXPool hitVFX = null) { }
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
}

public class SpawnProjModifier : BraveBehaviour
{
    public bool spawnProjectilesInFlight;
    public bool spawnProjectilesOnCollision;
    public bool spawnProjecitlesOnDieInAir;
    public bool spawnCollisionProjectilesOnBounce;
}

public class RobotechProjectile : Projectile
{
    public Vector2 initialOverrideTargetPoint;
}

public class ArcProjectile : Projectile
{
}

public class TigerProjectile : Projectile
{
}

public class BeeProjectile : Projectile
{
}

public class OrbitingSubprojectile : Projectile
{
}

public class HomingProjectile : Projectile
{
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
