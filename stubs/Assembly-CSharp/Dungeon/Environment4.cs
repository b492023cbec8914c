// Stand-in for the game's assembly (Assembly-CSharp): placeable environment pieces (doors and locks, bridges,
// kickables, breakables, the rat's rooms, mine carts, mirrors, platforms and path movers, blockers, pressure
// plates, trail zones, projectile traps). Plain state holders; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

/// <summary>
/// Most members are empty or only flip a flag: Interact, Open, ForceUnlock, BreakLock and the
/// cart's occupy and evacuate calls set the state read back through IsValidForUse, IsLocked,
/// IsBusted and occupation. MajorBreakable.ApplyDamage subtracts damage unless
/// TemporarilyInvulnerable and calls Break once HitPoints is zero or below, so a 100-point object
/// breaks on a hit of 100, and later hits keep lowering HitPoints. MinorBreakable.Break sets its
/// flag and calls OnBreakContext only on the first call, and the directional overload just forwards
/// to it. KickableObject measures plain distance to its transform position, and GetFlipDirection
/// always gives the first cardinal with quadrant 0. PathMover.PathTargetReached defers
/// PathToNextNode through Unity's Invoke with no delay, and WarpToStart resets CurrentIndex to
/// PathStartNode.
/// </summary>
public class InteractableDoorController : DungeonPlaceableBehaviour
{
    public void Interact(PlayerController interactor) { }
    public bool m_hasOpened;

    public bool IsValidForUse() { return !m_hasOpened; }

    public void Open() { m_hasOpened = true; }
}

public class InteractableLock : BraveBehaviour
{
    public enum InteractableLockMode { NORMAL, RESOURCEFUL_RAT, NPC_JAIL, RAT_REWARD }

    public InteractableLockMode lockMode;
    public bool IsLocked = true;
    public bool IsBusted;
    public bool Suppress;

    private void Awake() { }

    public void Interact(PlayerController player) { IsLocked = false; }

    public void ForceUnlock() { IsLocked = false; }

    public void BreakLock() { IsBusted = true; }
}

public class InvisibleBridgeMaker : DungeonPlaceableBehaviour
{
    private void HandlePlayerDamaged(PlayerController player) { }
    public void RegenerateBridge() { }
}

public class KickableObject : DungeonPlaceableBehaviour, IPlayerInteractable
{
    public string RollingBreakAnim;
    public bool RollingDestroysSafely;
    public string[] impactAnimations = new string[0];
    public GameObject timerVFX;

    private void Start() { }

    private void Update() { }

    public override float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }

    public void Interact(PlayerController player) { Kick(player.specRigidbody); }

    private void Kick(SpeculativeRigidbody kickerRigidbody) { }

    private void StopRolling(bool bounceBack) { }

    private IntVector2 GetFlipDirection(SpeculativeRigidbody kickerRigidbody, out int quadrant)
    {
        quadrant = 0;
        return IntVector2.Cardinals[quadrant];
    }

    private void OnPlayerCollision(CollisionData rigidbodyCollision) { }

    public void ForceDeregister() { }
}

public class KingEnemyChallengeModifier : ChallengeModifier
{
    public GameObject CrownVFX;
    private HealthHaver m_king;

    // One enemy of the player's room is crowned king and its death is watched (the room read and the
    // crown effect the plug-in's challenge rewrite finds).
    private void Start()
    {
        RoomHandler room = GameManager.Instance.PrimaryPlayer.CurrentRoom;
        List<AIActor> enemies = room != null ? room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All) : null;
        if (enemies == null || enemies.Count == 0 || enemies[0].healthHaver == null) return;
        m_king = enemies[0].healthHaver;
        enemies[0].PlayEffectOnActor(CrownVFX, new Vector3(0f, 1f, 0f), true, false, false);
        m_king.OnDeath += OnKingDeath;
    }

    private void OnKingDeath(Vector2 obj) { }
}

public class MajorBreakable : BraveBehaviour
{
    private void Start() { }
    public float HitPoints = 100f;
    public bool TemporarilyInvulnerable;
    public bool IsSecretDoor;
    public bool usesTemporaryZeroHitPointsState;
    public VFXPool breakVfx;
    private bool m_isBroken;

    public bool IsDestroyed { get { return m_isBroken; } }

    public void ApplyDamage(float damage, Vector2 sourceDirection, bool isSourceEnemy, bool isExplosion = false, bool ForceDamageOverride = false)
    {
        if (TemporarilyInvulnerable) return;
        HitPoints -= damage;
        if (HitPoints <= 0f) Break(sourceDirection);
    }

    public void Break(Vector2 sourceDirection) { m_isBroken = true; }
}

public class MeduziUnderwaterBehavior : AttackBehaviorBase
{
    public enum State { Idle, Diving, Crawling, Rising }

    public tk2dSpriteAnimator crawlAnimator;
    public GameObject crawlSprite;
    public float crawlSpeed = 5f;
    public string disappearAnim;
    public string reappearAnim;
    private State m_state;
    private Shader m_cachedShader;
}

public class MetalGearRatDeathController : BraveBehaviour
{
    public List<GameObject> explosionVfx = new List<GameObject>();
    public GameObject PunchoutMinigamePrefab;

    private IEnumerator OnDeathExplosionsCR()
    {
        yield return null;
    }
}

public class MetalGearRatRoomController : BraveBehaviour
{
    public void EnablePitfalls(bool value) { }

    public void TransformToDestroyedRoom() { }

    private void HandlePitfallIntoReward() { }
}

public class MineCartController : DungeonPlaceableBehaviour, IPlayerInteractable
{
    public enum CartOccupationState { EMPTY, PLAYER, ENEMY, CARGO }

    public CartOccupationState occupation;
    public bool AlwaysMoving;
    public bool ForceActive;
    public float MaxSpeed = 7f;
    public string HorizontalAnimationName;
    public string VerticalAnimationName;
    public Transform attachTransform;
    public SpeculativeRigidbody carriedCargo;
    public tk2dSpriteAnimator childAnimator;

    public void Interact(PlayerController interactor) { BecomeOccupied(interactor); }

    public void BecomeOccupied(PlayerController player) { occupation = CartOccupationState.PLAYER; }

    public void EvacuateSpecificPlayer(PlayerController p, bool usePitfallLogic = false) { occupation = CartOccupationState.EMPTY; }

    private void LateUpdate() { }
}

public class MineCartSwitch : DungeonPlaceableBehaviour
{
    private void OnRigidbodyCollision(CollisionData rigidbodyCollision) { }
}

public class MinorBreakable : BraveBehaviour
{
    private void Start() { }
    public string breakAnimName;
    public bool canSpawnFairy;
    public bool destroyOnBreak = true;
    public bool explodesOnBreak;
    public bool goopsOnBreak;
    public bool makeParallelOnBreak;
    public bool isImpermeableToGameActors;
    public bool isInvulnerableToGameActors;
    public bool IgnoredForPotShotsModifier;
    public Action<MinorBreakable> OnBreakContext;
    private bool m_isBroken;

    public bool IsBroken { get { return m_isBroken; } }

    public Vector2 CenterPoint { get { return transform.position; } }

    public void Break()
    {
        if (m_isBroken) return;
        m_isBroken = true;
        if (OnBreakContext != null) OnBreakContext(this);
    }

    public void Break(Vector2 direction) { Break(); }

    private void OnPreCollision(SpeculativeRigidbody myRigidbody, PixelCollider myCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherCollider) { }
}

public class MirrorController : DungeonPlaceableBehaviour, IPlayerInteractable
{
    public float CURSE_EXPOSED = 0.5f;
    public tk2dBaseSprite ChestSprite;
    public GameObject ShatterSystem;

    private void Start() { }

    public void Interact(PlayerController player) { }

    private void HandleRigidbodyCollisionWithMirror(CollisionData rigidbodyCollision) { }

    private IEnumerator HandleShatter(PlayerController interactor, bool skipInitialWait = false)
    {
        yield return null;
    }
}

public class MovingPlatform : DungeonPlaceableBehaviour
{
    protected void OnDestroy() { }
}

public class PathMover : BraveBehaviour
{
    public SerializedPath Path;
    public int PathStartNode;
    public float PathSpeed = 1f;
    public bool Paused;
    public bool IsUsingAlternateTargets;
    public RoomHandler RoomHandler;
    private int m_currentIndex;
    private int m_currentIndexDelta = 1;

    public int CurrentIndex { get { return m_currentIndex; } }

    public Vector2 GetPositionOfNode(int index) { return transform.position; }

    public float GetParametrizedPathPosition() { return 0f; }

    public void WarpToStart() { m_currentIndex = PathStartNode; }

    private void PathTargetReached()
    {
        Invoke("PathToNextNode", 0f);
    }

    private void PathToNextNode() { }

    private void OnDestroy() { }
}

public class PathingTrapController : BasicTrapController
{
    protected new void Damage(SpeculativeRigidbody rigidbody) { }
}

public class PitTrapController : BasicTrapController
{
    protected void BeginState(State newState) { state = newState; }
}

public class PlacedBlockerConfigurable : DungeonPlaceableBehaviour
{
    private List<OccupiedCells> m_allOccupiedCells = new List<OccupiedCells>();

    public void ConfigureOnPlacement(RoomHandler room) { }
}

public class PlayerSpaceshipController : PlayerController
{
    public Texture PaletteTex;
    public tk2dSpriteAnimation TimefallCorpseLibrary;
    private float m_aimAngle;

    public new void Die(Vector2 finalDamageDirection) { }

    private void FireMissileVolley() { }

    private void FireProjectiles() { }
}

public class PoisonTrailChallengeModifier : ChallengeModifier
{
    public float DampSmoothTime = 0.5f;
    public float MaxSmoothSpeed = 10f;

    private void Update() { }

    private void DoGoop(Vector2 position) { }
}

public class PressurePlate : DungeonPlaceableBehaviour
{
    public bool CanUnpress;
    public string depressAnimationName;
    public Action<PressurePlate> OnPressurePlateDepressed;
    private List<SpeculativeRigidbody> m_currentDepressors = new List<SpeculativeRigidbody>();

    private void HandleEnterTriggerCollision(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData) { }
}

public class ProjectileTrailDamageZone : BraveBehaviour
{
    public float delayTime;
    public float damageToDeal = 1f;
    public bool AppliesFire;
    public GameActorFireEffect FireEffect;

    public void OnSpawned() { }
}

public class ProjectileTrapController : BasicTrapController
{
    public ProjectileModule projectileModule;
    public DungeonData.Direction shootDirection;
    public Transform shootPoint;

    protected void TriggerTrap(SpeculativeRigidbody target) { }
}
