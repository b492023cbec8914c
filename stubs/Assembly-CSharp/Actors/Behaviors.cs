// Stand-in for the game's assembly (Assembly-CSharp): enemy AI: animators, shooters, behaviours. Plain types holding state; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class AIAnimator : BraveBehaviour
{
    public class NamedVFXPool
    {
        public string name;
        public VFXPool vfxPool;

        public Transform anchorTransform;
    }

    public class NamedDirectionalAnimation
    {
        public DirectionalAnimation anim;
        public string name;
    }

    public float CurrentClipProgress;
    public AIAnimator ChildAnimator;
    public List<AIAnimator.NamedVFXPool> OtherVFX = new List<AIAnimator.NamedVFXPool>();
    public bool LockFacingDirection { get; set; }
    public float FacingDirection { get; set; }
    public bool EndAnimationIf(string name) { return false; }
    public bool IsPlaying(string name) { return default(bool); }
    public bool HasDirectionalAnimation(string arg0) { return default(bool); }
    public bool IsIdle() { return default(bool); }
    public List<AIAnimator.NamedDirectionalAnimation> OtherAnimations = new List<AIAnimator.NamedDirectionalAnimation>();
    public string OverrideIdleAnimation { get; set; }
    public string OverrideMoveAnimation { get; set; }
    public void PlayVfx(string name, Vector2? sourceNormal = null, Vector2? sourceVelocity = null, Vector2? position = null) { }
    public void StopVfx(string name) { }
    public void EndAnimation() { }
    public float CurrentClipLength;
    public bool ForceKillVfxOnPreDeath;

    public class NamedScreenShake
    {
        public string name;
    }
    /// <summary>
    /// This stub plays nothing and always returns true. IsPlaying and IsIdle always return false,
    /// so code that waits on an animation finishing cannot use them here, unlike the game, where
    /// these report the animator's real state.
    /// </summary>
    public bool PlayUntilFinished(string name, bool suppressHitStates = false, string overrideHitState = null, float warpClipDuration = -1f, bool skipChildAnimators = false) { return true; }
    public List<NamedScreenShake> OtherScreenShake = new List<NamedScreenShake>();
    public bool PlayUntilCancelled(string name, bool suppressHitStates = false, string overrideHitState = null, float warpClipDuration = -1f, bool skipChildAnimators = false) { return true; }

    public tk2dBaseSprite Sprite;
    public bool IsBodySprite;

    public virtual void Update() { }
    public object m_currentActionState;
    public void OnPreDeath(Vector2 arg0) { }

    public DirectionalAnimation IdleAnimation = new DirectionalAnimation();
}

public class AIShooter : BraveBehaviour
{
    public Gun CurrentGun;
    public event Action<Projectile> PostProcessProjectile;
    public int equippedGunId;
    public void Initialize() { }
    public void ToggleGunAndHandRenderers(bool gunHand, string arg1) { }

    public Transform gunAttachPoint;
    public Gun EquippedGun;
    public PlayerHandController handObject;
    public GunInventory Inventory;

    public Vector3 attachPointCachedPosition;
    public Vector3 attachPointCachedFlippedPosition;
    public List<PlayerHandController> m_attachedHands = new List<PlayerHandController>();
}

public class AIBulletBank : BraveBehaviour
{
    public class Entry
    {
        public GameObject BulletObject;
        public string Name;
        public bool PlayAudio;
        public string AudioEvent;

        public string AudioSwitch;
    }

    public List<AIBulletBank.Entry> Bullets = new List<AIBulletBank.Entry>();
    public SpeculativeRigidbody FixedPlayerRigidbody;
    public Animation GetUnityAnimation() { return default(Animation); }
    public event Action<Projectile> OnProjectileCreated;
    public event Action<Brave.BulletScript.Bullet, Projectile> OnBulletSpawned;
    public bool PlayAudio;

    public Entry GetBullet(string bulletName = "")
    {
        foreach (Entry entry in Bullets)
        {
            if (entry.Name == bulletName) return entry;
        }
        return null;
    }
    public bool FixedPlayerPosition;



    public GameObject CreateProjectileFromBank(Vector2 position, float direction, string bulletName, string spawnTransform = null, bool suppressVfx = false, bool firstBulletOfAttack = true, bool forceBlackBullet = false)
    {
        if (!suppressVfx) AkSoundEngine.PostEvent("Play_ENM_shot_01", gameObject);
        // A copy of the named entry's bullet at the given place, turned to the given angle and owned by this bank's actor.
        Entry entry = GetBullet(bulletName);
        if (entry == null || entry.BulletObject == null) return null;
        GameObject created = UnityEngine.Object.Instantiate(entry.BulletObject, position, Quaternion.Euler(0f, 0f, direction));
        // The shot sound is posted before the bullet entry is looked up, so it plays even when no
        // bullet is created, and it is always the fixed "Play_ENM_shot_01" event rather than the
        // entry's own event; in the game the entry's AudioEvent is played only when its PlayAudio
        // is set.
        Projectile projectile = created.GetComponent<Projectile>();
        if (projectile != null)
        {
            projectile.Owner = gameActor;
            projectile.Shooter = specRigidbody;
            projectile.Direction = BraveMathCollege.DegreesToVector(direction);
        }
        return created;
    }

    public Vector2 PlayerPosition() { return default(Vector2); }
    public void PostWwiseEvent(string audioEvent, string audioSwitch = null)
    {
        // audioSwitch is ignored in this stub and only the event is posted; the game first sets
        // the given Wwise switch on this object.
        AkSoundEngine.PostEvent(audioEvent, gameObject);
    }
    public void BulletSpawnedHandler(Brave.BulletScript.Bullet bullet) { }
}

public class AIBeamShooter : BraveBehaviour
{
    public BeamController LaserBeam;
    public Vector2 LaserFiringCenter;
    public float firingEllipseA;
    public float firingEllipseB;
    public float eyeballFudgeAngle;
    public bool IsFiringLaser;
    public bool PreventBeamContinuation;
    public float northAngleTolerance;

    public Projectile beamProjectile;
    public ProjectileModule beamModule;
    public float heightOffset;
    public float otherRampHeight;
    public float northRampHeight;

    public virtual void LateUpdate() { }
    public void StartFiringLaser(float arg0) { }
    public void StopFiringLaser() { }
}

public class BehaviorSpeculator : BraveBehaviour
{
    public bool IsStunned;
    public void UpdateStun(float stunSeconds) { }
    public List<BehaviorBase> OverrideBehaviors = new List<BehaviorBase>();
    public List<BehaviorBase> TargetBehaviors = new List<BehaviorBase>();
    public List<BehaviorBase> MovementBehaviors = new List<BehaviorBase>();
    public List<AttackBehaviorBase> AttackBehaviors = new List<AttackBehaviorBase>();
    public List<BehaviorBase> OtherBehaviors = new List<BehaviorBase>();
    public void Interrupt() { }
    public void RefreshBehaviors() { }
    public void InterruptAndDisable() { }
    public BehaviorBase ActiveContinuousAttackBehavior;

    public GameObject m_extantStunVFX;
    /// <summary>
    /// This stub does nothing here: IsStunned stays unchanged and no stun VFX is created, unlike
    /// the game, where Stun stuns the actor for the given duration.
    /// </summary>
    public void Stun(float duration, bool createVFX = true) { }

    public virtual void Update() { }
    public SpeculativeRigidbody TargetRigidbody { get; set; }
    public Vector2 TargetVelocity { get; set; }
}

public class BehaviorBase
{
    public virtual BehaviorResult Update() { return BehaviorResult.Continue; }
    public virtual ContinuousBehaviorResult ContinuousUpdate() { return ContinuousBehaviorResult.Continue; }
    internal AIActor m_aiActor;
    public bool m_updateEveryFrame;
}

public class AttackBehaviorBase : BehaviorBase
{
}

public class BasicAttackBehavior : AttackBehaviorBase
{
}

public class AttackBehaviorGroup : AttackBehaviorBase, IAttackBehaviorGroup
{
    public int Count { get { return AttackBehaviors.Count; } }

    public AttackBehaviorBase GetAttackBehavior(int index) { return AttackBehaviors[index].Behavior; }

    public class AttackGroupItem
    {
        public float Probability;

        public AttackBehaviorBase Behavior;
    }

    public List<AttackGroupItem> AttackBehaviors = new List<AttackGroupItem>();

    public AttackBehaviorBase CurrentBehavior;
}

public class GripMasterBehavior : BasicAttackBehavior
{
    public void ForceBlank(float arg0, float arg1) { }

    public enum State
    {
        Grip,
        Attack,
    }

    public int RoomsToSendBackward;
    public string MissAnim;

    public GripMasterBehavior.State m_state;
    public bool m_sentPlayerBack;
    public IEnumerator ForceAnimateCR() { yield break; }
    public void AnimationEventTriggered(tk2dSpriteAnimator spriteAnimator, tk2dSpriteAnimationClip clip, int frameNo) { }

    private GripMasterController m_gripMasterController;
    private Vector2 m_targetPosition;
    private bool m_hasHit;

    public override ContinuousBehaviorResult ContinuousUpdate() { return base.ContinuousUpdate(); }
}

public class HelicopterSeekTargetBehavior : BehaviorBase
{
    public float m_deltaTime;
    public float m_timer;
    public float MaxSpeed;
    public bool m_isMoving;

    public Vector2 period;
    public Vector2 minPoint;
    public Vector2 maxPoint;


    public override BehaviorResult Update() { return base.Update(); }
}

public class HighPriestMergoBehavior : BasicAttackBehavior
{
    public float Cooldown;
}

public class MeduziStoneEyesBehavior : BasicAttackBehavior
{
    public float distortionIntensity;
    public float distortionThickness;
    public float distortionMaxRadius;
    public float distortionDuration;

    public Transform shootPoint;

    public void AnimationEventTriggered(tk2dSpriteAnimator arg0, tk2dSpriteAnimationClip clip, int frame) { }
    public float m_timer;
}

public class MetalGearRatBeamsBehavior : BasicAttackBehavior
{
    public float firingTime;



    public List<AIBeamShooter> specificBeamShooters = new List<AIBeamShooter>();
}

public class SackKnightAttackBehavior : BasicAttackBehavior
{
    public float SquireAttackDamage;
    public float HedgeKnightAttackDamage;
    public float KnightAttackDamage;
    public float KnightLieutenantAttackDamage;
    public float KnightCommanderAttackDamage;
    public float HolyKnightAttackDamage;
    public float MechAttackDamage;

    public GameActorHealthEffect PoisonEffectForTrashSynergy;

    public SackKnightController m_knight;
    public void DoAttack() { }
}

public class SackKnightShieldBehavior : BasicAttackBehavior
{
    public float BlankRadius;

    public void DoMicroBlank() { }
}

public class ShieldPlayerBehavior : BehaviorBase
{
    public float BlankRadius;

    public void DoMicroBlank() { }
}

public class SpectreTeleportBehavior : BasicAttackBehavior
{
    public float HauntDistance;



    public List<AIAnimator> HauntCopies = new List<AIAnimator>();
    public ShadowSupport shadowSupport;
    public enum ShadowSupport
    {
        None,
        FadeShadow,
    }

    public GripMasterBehavior.State m_state;
    public float m_hauntAngle;
    public void DoTeleport() { }
}

public class StunEnemiesBehavior : BasicAttackBehavior
{
    public override BehaviorResult Update() { return base.Update(); }
    public override ContinuousBehaviorResult ContinuousUpdate() { return base.ContinuousUpdate(); }
}

public class ZeldaChargeBehavior : BasicAttackBehavior
{
    public float leadAmount;
    public float chargeRange;

    public float m_primeAnimTime;
    public Vector2? m_chargeDir;
    public void BeginState(ChargeState state) { State = state; }

    public enum ChargeState
    {
        Idle,
        Charging,
    }
    public ChargeState State { get; set; }

    public override BehaviorResult Update()
    {
        base.Update();
        return BehaviorResult.Continue;
    }
}

public class OnDeathBehavior : BraveBehaviour
{
    public enum DeathType
    {
        Death,
    }
}

public class ExplodeOnDeath : OnDeathBehavior
{
    public GameObject ChainTargetSprite;
    public string LinearChainExplosion;
    public ExplosionData LinearChainExplosionData;
    public bool immuneToIBombApp;

    public OnDeathBehavior.DeathType deathType;
    public ExplosionData explosionData;

    // The death explosion, at the dying actor.
    public void OnTrigger() { Exploder.Explode(aiActor != null ? (Vector3)aiActor.CenterPosition : transform.position, explosionData, Vector2.zero); }
    public IEnumerator HandleChainExplosion() { yield break; }
}

public class SpawnShardsOnDeath : BraveBehaviour
{



    public ShardCluster[] shardClusters;

    public void HandleShardSpawns() { }
}

public class BalloonAttachmentDoer : BraveBehaviour
{
    public GameActor AttachTarget;
    public void Initialize(GameActor parentActor) { }
}

public class SimpleTurretController : BraveBehaviour
{
    private void Update() { }
    public Dungeonator.RoomHandler m_parentRoom;
    public bool m_active;

    public float m_awakeTimer;
    public float m_fireTimer;
    public Transform BarrelTransform;
    public void FireBullet(Transform shootPoint, Vector2 dirVec, string bulletType) { }
    public Vector2 ShootDirection;
    public float TimeBetweenShots;
}

public class MicroCuccoController : BraveBehaviour
{
    public float Damage;

    public PlayerController m_owner;
    public AIActor m_target;
    public virtual void Update() { }
}

public class EphemeralObject : BraveBehaviour
{
    public enum EphemeralPriority
    {
        Critical,
    }

    public EphemeralPriority Priority;
}

public class DebrisObject : EphemeralObject
{
    /// <summary>
    /// Empty in this stub: the debris is not launched, HasBeenTriggered stays false and OnGrounded
    /// is never raised, unlike the game, where Trigger throws the debris with the given force and
    /// height.
    /// </summary>
    public void Trigger(Vector3 force, float height, float angularVelocityModifier) { }
    public bool IsCorpse;
    public bool IsPickupObject;
    public float additionalHeightBoost;
    public bool Static;
    public bool HasBeenTriggered;
    public Action<DebrisObject> OnGrounded;
    public bool collisionStopsBullets;
    public GameObject optionalBounceVFX;
    public bool shouldUseSRBMotion;
    public float angularVelocity;
    public bool canRotate;
    public bool PreventFallingInPits;
    public Vector3 m_currentPosition;
    public void ClearVelocity() { }
    public void ApplyVelocity(Vector2 v) { }
    public void FadeToOverrideColor(Color arg0, float arg1, float arg2) { }
    public void AssignFinalWorldDepth(float arg0) { }
    public void ForceReinitializePosition() { }
    public float inertialMass;

    public static List<SpeculativeRigidbody> SRB_Pits = new List<SpeculativeRigidbody>();
    public Vector3 UnadjustedDebrisPosition;





    public float m_startingHeightOffGround;
    public void MaybeRespawnIfImportant() { }
    public Vector3 m_velocity;

}

public class WizardSpinShootBehavior : BasicAttackBehavior
{
    public float BulletCircleRadius;

    public Transform ShootPoint;

    private int m_state;
    private bool m_isCharmed;
}

public class KeybulletFleeBehavior : BehaviorBase
{
    public override BehaviorResult Update() { return base.Update(); }
    public void GetFleePoint() { Vector2 from = GameManager.Instance.BestActivePlayer.CenterPosition; }
    public void Flee() { }

    private int m_state;
}

public class TeleportBehavior : BasicAttackBehavior
{
    public bool AllowCrossRoomTeleportation;
    public float MinDistanceFromPlayer;
    public float MaxDistanceFromPlayer;

    /// <summary>
    /// Always true in this stub, while the game also checks the behaviour's cooldown before it may
    /// run.
    /// </summary>
    public bool IsReady() { return true; }
    public void DoTeleport() { }
}

public class TransformBehavior : BasicAttackBehavior
{
    private int m_state;
}

public class TargetPlayerBehavior : BehaviorBase
{
    public bool ObjectPermanence;

    public override BehaviorResult Update()
    {
        // In this stub the target becomes the first active enemy in the actor's room, and it is
        // left unchanged when the room has no active enemies; the game's TargetPlayerBehavior
        // targets a player.
        Dungeonator.RoomHandler room = m_aiActor != null ? m_aiActor.ParentRoom : null;
        List<AIActor> enemies = room != null ? room.GetActiveEnemies(Dungeonator.RoomHandler.ActiveEnemyType.All) : null;
        if (enemies != null && enemies.Count > 0) m_aiActor.PlayerTarget = enemies[0];
        return BehaviorResult.Continue;
    }
}

public class SummonEnemyBehavior : BasicAttackBehavior
{
    public void PrepareSpawn() { }
}

public class SpawnReinforcementsBehavior : BasicAttackBehavior
{
    public bool HideGun;
    public string DirectionalAnimation;
}

public class DazedBehavior : BehaviorBase
{
    public float PointReachedPauseTime;
    public float PathInterval;
}

public class BulletBroRepositionBehavior : BasicAttackBehavior
{
    public bool HideGun;
    public string primeAnim;
    public string chargeAnim;
    public string hitAnim;
}

public class TargetEnemiesBehavior : BehaviorBase
{
    public override BehaviorResult Update() { return base.Update(); }
}

public class SequentialAttackBehaviorGroup : AttackBehaviorBase, IAttackBehaviorGroup
{
    public int Count { get { return AttackBehaviors.Count; } }

    public AttackBehaviorBase GetAttackBehavior(int index) { return AttackBehaviors[index]; }


    public List<AttackBehaviorBase> AttackBehaviors = new List<AttackBehaviorBase>();
}

public class RemoteShootBehavior : BasicAttackBehavior
{
    public void ChooseSpawnLocation() { }
}

public class DashBehavior : BasicAttackBehavior
{
    // The dash's sound (its name a placeholder), the call that the plug-in's enemy dash audio hook rewrites.
    public void BeginState() { if (m_aiActor != null) AkSoundEngine.PostEvent("Play_ENM_dash", m_aiActor.gameObject); }
}

public class ShootProjectileOnGunfireDoer : BraveBehaviour
{
    public string inAnimation;
    public string idleAnimation;

    public void HandleProjectileFired(Projectile arg0) { }
}

public class BodyPartController : BraveBehaviour
{
}

public class CorpseSpawnController : BraveBehaviour
{
    public void Init(AIActor actor) { }
}

public class SpawnEnemyOnDeath : BraveBehaviour
{
    public void HandleSpawn(AIActor spawnedActor) { }
}

public class ShardCluster
{

    public DebrisObject[] clusterObjects;
    public float rotationMultiplier;

    public void SpawnShards(Vector2 position, Vector2 direction, float minAngle, float maxAngle, float verticalSpeed, float minMagnitude, float maxMagnitude, tk2dBaseSprite sourceSprite = null) { }
}

public class UnlockPlayableBulletManBehavior : BehaviorBase
{
    public override BehaviorResult Update() { return base.Update(); }
}

public class WolfCompanionAttackBehavior : AttackBehaviorBase
{
    public AIActorDebuffEffect EnemyDebuff;

    public void EndContinuousUpdate()
    {
        AIActor target = m_aiActor != null ? m_aiActor.PlayerTarget as AIActor : null;
        if (target == null || target.healthHaver == null) return;
        target.healthHaver.ApplyDamage(5f, Vector2.zero, "Wolf", CoreDamageTypes.None, DamageCategory.Normal, false, null, false);
        if (EnemyDebuff != null) target.ApplyEffect(EnemyDebuff, 1f, null);
    }
}

public class CompanionShootsRadialBurstBehavior : AttackBehaviorBase
{
    public override BehaviorResult Update() { return base.Update(); }
}

public class CompanionRadialBurstBehavior : AttackBehaviorBase
{
    public override BehaviorResult Update() { return base.Update(); }
}

public class BreakableShieldController : BraveBehaviour
{
    public string introAnimation;
    public string idleAnimation;

    public PlayerController ownerPlayer;
}

public class PortableTurretController : BraveBehaviour
{
    public float maxDuration;
}

public class CharacterAnimationRandomizer : BraveBehaviour
{
    public List<tk2dSpriteAnimation> AnimationLibraries = new List<tk2dSpriteAnimation>();
}
