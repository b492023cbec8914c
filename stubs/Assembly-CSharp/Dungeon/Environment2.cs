// Stand-in for the game's assembly (Assembly-CSharp): placeable environment pieces (arc lightning, cart turrets,
// secret triggers, crest doors, curse pots, fog, the dragun room, dungeon doors). Plain state holders; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

/// <summary>
/// The members here are plain state holders whose bodies only copy arguments into fields or flip
/// flags. BulletArcLightningController.Initialize stores the center, velocity, angle range and
/// starting radius. DungeonDoorController's open, close, seal and lock calls only set IsOpen,
/// IsSealed, isLocked and lockIsBusted. DraGunRoomPlaceable caches its room from the base room
/// lookup on the first step of Start.
/// </summary>
public class BulletArcLightningController : BraveBehaviour
{
    public Vector2 m_center;
    public float m_currentRadius;
    public float m_startAngle;
    public float m_endAngle;
    public float m_velocity;

    public void Initialize(Vector2 centerPoint, float velocity, string OwnerName, float startAngle = 0f, float endAngle = 360f, float startRadius = 0f)
    {
        m_center = centerPoint;
        m_velocity = velocity;
        m_startAngle = startAngle;
        m_endAngle = endAngle;
        m_currentRadius = startRadius;
    }

    public void UpdateRendering() { }

    public void OnDespawned() { }
}

public class CartTurretController : DungeonPlaceableBehaviour
{
    public Transform BarrelTransform;
    public float TimeBetweenShots = 1f;
    public float AwakeTimer = 1f;
    public bool Inactive;
    public bool m_active;
    public float m_awakeTimer;
    public float m_fireTimer;
    public RoomHandler m_parentRoom;
    public PlayerController m_targetPlayer;

    private void Update() { }

    public void FireBullet(Transform shootPoint, float angle, string bulletType) { }
}

public class ComplexSecretRoomTrigger : DungeonPlaceableBehaviour, IPlayerInteractable
{
    public RoomHandler parentRoom;
    public SecretRoomManager referencedSecretRoom;
}

public class CoopPastController : BraveBehaviour
{
    public Vector2 startingP1Position;
    public Vector2 startingP2Position;

    private void Start() { }

    private IEnumerator HandleIntro()
    {
        yield return null;
        GameStatsManager.Instance.SetFlag(GungeonFlags.NONE, true);
    }
}

public class CrestDoorController : DungeonPlaceableBehaviour
{
    public void Interact(PlayerController interactor) { }
    public SpeculativeRigidbody AltarRigidbody;
    public SpeculativeRigidbody SarcoRigidbody;
    public tk2dBaseSprite CrestSprite;
    private bool m_isOpen;
    private HutongGames.PlayMaker.FsmBool m_cryoBool;
    private float m_transitionTime;
    private float m_previousTransitionTime;

    private IEnumerator Start()
    {
        yield break;
    }

    public override float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }

    private IEnumerator HandleShrineConversation(PlayerController interactor)
    {
        yield return null;
    }

    private void HandleGoToCathedral(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData) { }

    private IEnumerator Open() { m_isOpen = true; yield break; }
}

public class CursePotController : DungeonPlaceableBehaviour
{
    private void Update() { }
    public string AnimToPlayWhenExcited;
    private List<PlayerController> m_cursedPlayers = new List<PlayerController>();
}

public class DimensionFogController : BraveBehaviour
{
    public enum State { Growing, Stable, Shrinking }

    public float radius;
    public float targetRadius;
    public State m_state;
    public ParticleSystem particleSystem;

    private void Update() { }

    public void UpdateParticleSystem() { }

    public void UpdateBitsParticleSystem() { }
}

public class DraGunRoomPlaceable : DungeonPlaceableBehaviour
{
    public static int HallHeight = 6;

    public bool DraGunKilled;
    public MovingPlatform m_deathBridge;
    public DraGunController m_dragunController;
    public RoomHandler m_room;

    private IEnumerator Start()
    {
        m_room = GetAbsoluteParentRoom();
        yield break;
    }

    private void Update() { }

    public void ExtendDeathBridge() { }

    public void FindPitBounds() { }
}

public class DungeonDoorController : DungeonPlaceableBehaviour
{
    public enum DungeonDoorMode { COMPLEX, BOSS_DOOR_ONLY_UNSEALS, SINGLE_DOOR, ONE_WAY_DOOR_ONLY_UNSEALS, FINAL_BOSS_DOOR }

    public DungeonDoorMode Mode;
    public RoomHandler upstreamRoom;
    public RoomHandler downstreamRoom;
    public DungeonDoorController subsidiaryDoor;
    public DungeonDoorSubsidiaryBlocker subsidiaryBlocker;
    public tk2dSpriteAnimator[] sealAnimators = new tk2dSpriteAnimator[0];
    public tk2dSpriteAnimator LockAnimator;
    public tk2dSpriteAnimator ChainsAnimator;
    public bool isLocked;
    public bool lockIsBusted;
    public bool KeepBossDoorSealed;
    private bool m_open;
    private bool m_isSealed;

    public bool IsOpen { get { return m_open; } }
    public bool IsSealed { get { return m_isSealed; } }

    private void Start() { }

    private void Update() { }

    private void UnsealInternal() { m_isSealed = false; }

    private void OnDestroy() { }

    public void Open(bool flipped = false) { m_open = true; }

    public void Close() { m_open = false; }

    public void DoSeal(RoomHandler sourceRoom) { SealInternal(); }

    public void DoUnseal(RoomHandler sourceRoom) { m_isSealed = false; }

    private void SealInternal() { m_isSealed = true; }

    public void SetSealedSilently(bool v) { m_isSealed = v; }

    public void Unlock() { isLocked = false; }

    public void BreakLock() { lockIsBusted = true; isLocked = false; }

    public void Interact(PlayerController interactor) { }

    public void AssignPressurePlate(PressurePlate source) { }

    private void OnPressurePlateTriggered(PressurePlate source) { }

    private void OnRigidbodyCollision(CollisionData rigidbodyCollision) { }
}

public class DungeonDoorSubsidiaryBlocker : DungeonPlaceableBehaviour
{
    public bool isSealed;

    public void Seal() { isSealed = true; }

    public void Unseal() { isSealed = false; }
}

public class GoopPlaceable : DungeonPlaceableBehaviour
{
    private void PlayerEntered(PlayerController playerController) { }
}
