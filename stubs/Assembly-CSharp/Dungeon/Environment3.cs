// Stand-in for the game's assembly (Assembly-CSharp): placeable environment pieces (floor music, elevators, the
// nebula, fireplaces, tables, forge traps, the Breach and its character flags, sparks, hanging objects, helmets).
// Plain state holders; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

/// <summary>
/// The members here mostly just record state. The floor music controller clears its victory flag
/// when a room with room-clear enemies is entered or boss music starts, and sets it again when boss
/// music ends. The hammer, elevator, nebula, cover and hanging pieces keep their last requested
/// state in fields. Foyer.Instance searches the scene for a Foyer on first use and caches it. The
/// fireplace's Interact only invokes OnInteract when a handler is attached.
/// </summary>
public class DungeonFloorMusicController : MonoBehaviour
{
    private bool m_isVictoryState;

    public void NotifyEnteredNewRoom(RoomHandler newRoom)
    {
        if (newRoom != null && newRoom.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear)) m_isVictoryState = false;
    }

    public void NotifyCurrentRoomEnemiesCleared() { }

    public void NotifyRoomSuddenlyHasEnemies(RoomHandler newRoom)
    {
        if (newRoom != null && newRoom.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear)) m_isVictoryState = false;
    }

    public void SwitchToBossMusic(string bossMusicString, GameObject source) { m_isVictoryState = false; }

    public void EndBossMusic() { m_isVictoryState = true; }

    public void EndBossMusicNoVictory() { }

    public void SwitchToDragunTwo() { }

    public void SwitchToEndTimesMusic() { }
}

public class ElevatorDepartureController : DungeonPlaceableBehaviour
{
    public GameObject elevatorFloor;
    public Transform spawnTransform;
    private Tribool m_arrivalState;

    public void ConfigureOnPlacement(RoomHandler room) { }

    public void DoDeparture() { m_arrivalState = new Tribool(2); }

    public void DoArrival() { m_arrivalState = new Tribool(1); }
}

public class EndTimesNebulaController : BraveBehaviour
{
    public Camera NebulaCamera;
    public bool m_isActive;
    public RenderTexture m_partiallyActiveRenderTarget;
    public Material m_portalMaterial;

    public void BecomeActive() { m_isActive = true; }

    public void BecomePartiallyActive() { }

    public void BecomeInactive(bool destroy = true) { m_isActive = false; }
}

public class FireplaceController : DungeonPlaceableBehaviour
{
    public GameObject FireObject;
    public SpeculativeRigidbody GrateRigidbody;
    public Action OnInteract;
    private bool m_flipped;

    private IEnumerator Start()
    {
        yield break;
    }

    public override float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }

    public void Interact(PlayerController interactor)
    {
        if (OnInteract != null) OnInteract();
    }

    private void OnFireExtinguished() { }
}

public class FlameTrapChallengeModifier : ChallengeModifier
{
    public DungeonPlaceable FlameTrap;
    public float ChanceToTrap = 0.1f;
    public float TrapChanceDecrementPerFloor = 0.01f;

    private void Start() { }

    private void OnDestroy() { }
}

public class FlippableCover : DungeonPlaceableBehaviour
{
    private void Start() { }
    public void Flip(SpeculativeRigidbody flipperRigidbody) { }
    public GameObject outlineEast;
    public bool PreventPitFalls;
    private PlayerController m_flipperPlayer;
    private bool m_flipped;
    private bool m_broken;
    private DungeonData.Direction m_flipDirection;

    public bool IsFlipped { get { return m_flipped; } }
    public bool IsBroken { get { return m_broken; } }
    public DungeonData.Direction DirectionFlipped { get { return m_flipDirection; } }

    public void Flip(DungeonData.Direction flipDirection)
    {
        m_flipped = true;
        m_flipDirection = flipDirection;
    }

    public void ForceSetFlipper(PlayerController flipper) { m_flipperPlayer = flipper; }

    public void ForceBlank(float overrideRadius = 25f, float overrideTimeAtMaxRadius = 0.5f) { }

    private void CheckForPitDeath(IntVector2 dir) { }

    public void DestroyCover(bool fellInPit = false, IntVector2? pitPos = null) { m_broken = true; }
}

public class FloorShockwaveChallengeModifier : ChallengeModifier
{
    private void LaunchWave(Vector2 startPoint) { }
}

public class ForgeCrushDoorController : DungeonPlaceableBehaviour
{
    private void HandleAnimationEvent(tk2dSpriteAnimator animator, tk2dSpriteAnimationClip clip, int frameNo) { }
    private void HandleTriggerCollision(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData) { }
    public bool DoScreenShake;
    public ScreenShakeSettings ScreenShake;
    public float KnockbackForcePlayers = 10f;
    public bool m_isCrushing;

    public IEnumerator HandleCrush()
    {
        m_isCrushing = true;
        yield break;
    }
}

public class ForgeFlamePipeController : DungeonPlaceableBehaviour
{
    private void HandleBeamCollision(BeamController beam) { }
    private void OnRigidbodyCollision(CollisionData rigidbodyCollision) { }
    public bool m_hasBurst;

    public IEnumerator HandleBurst()
    {
        m_hasBurst = true;
        yield break;
    }
}

public class ForgeHammerController : DungeonPlaceableBehaviour
{
    public enum HammerState { InitialDelay, PreSwing, Swing, Grounded, UpSwing, Gone }

    public bool TracksPlayer = true;
    public bool ForceLeft;
    public bool ForceRight;
    public float FlashDurationBeforeAttack = 0.5f;
    public float MinTimeBetweenAttacks = 2f;
    public float MaxTimeBetweenAttacks = 4f;
    public float KnockbackForcePlayers = 10f;
    public float LocalTimeScale = 1f;
    public string Hammer_Anim_In_Left;
    public string Hammer_Anim_In_Right;
    public string Hammer_Anim_Out_Left;
    public string Hammer_Anim_Out_Right;
    public tk2dSpriteAnimator TargetAnimator;
    public tk2dSpriteAnimator ShadowAnimator;
    public tk2dSpriteAnimator HitEffectAnimator;
    public bool m_isActive;
    public bool m_attackIsLeft;
    public string m_inAnim;
    public string m_outAnim;
    public float m_timer;
    public float m_additionalTrackTimer;
    public Vector2 m_targetOffset;
    public RoomHandler m_room;
    public HammerState m_state = HammerState.Gone;

    private void Start() { }

    private void Update() { }

    private void OnDestroy() { }

    public void Activate() { m_isActive = true; }

    public void Deactivate() { m_isActive = false; }

    public void ForceStop() { m_isActive = false; m_state = HammerState.Gone; }

    public void UpdateState(HammerState state) { m_state = state; }

    private void BeginState(HammerState state) { m_state = state; }

    private void HandleAnimationEvent(tk2dSpriteAnimator animator, tk2dSpriteAnimationClip clip, int frameNo) { }

    public void OnPostRigidbodyMovement(SpeculativeRigidbody specRigidbody, Vector2 unitDelta, IntVector2 pixelDelta) { }
}

public class Foyer : BraveBehaviour
{
    public static bool DoMainMenu = true;
    public static bool IsCurrentlyPlayingCharacterSelect;

    private static Foyer m_instance;
    public static Foyer Instance
    {
        get
        {
            if (m_instance == null) m_instance = UnityEngine.Object.FindObjectOfType<Foyer>();
            return m_instance;
        }
    }

    public FoyerCharacterSelectFlag CurrentSelectedCharacterFlag;
    public Action<PlayerController> OnPlayerCharacterChanged;
    public Action OnCoopModeChanged;

    private List<FoyerCharacterSelectFlag> SetUpCharacterCallbacks()
    {
        return new List<FoyerCharacterSelectFlag>(UnityEngine.Object.FindObjectsOfType<FoyerCharacterSelectFlag>());
    }

    // Character selection waits while the game is paused.
    private IEnumerator HandleCharacterSelect()
    {
        yield return null;
        while (GameManager.Instance.IsPaused) yield return null;
    }

    private void DisableActiveCharacterSelectCharacter() { }

    public void ProcessPlayerEnteredFoyer(PlayerController p) { }

    public IEnumerator OnSelectedCharacter(float delayTime, FoyerCharacterSelectFlag flag)
    {
        CurrentSelectedCharacterFlag = flag;
        yield break;
    }
}

public class FoyerCharacterSelectFlag : BraveBehaviour
{
    public string CharacterPrefabPath;
    public bool IsCoopCharacter;
    public bool IsGunslinger;
    public bool IsEevee;
    public bool IsAlternateCostume;
    public GameObject OverheadElement;
    private bool m_active;
    private GameObject m_extantOverheadUIElement;

    private void Update() { }

    public bool PrerequisitesFulfilled() { return true; }

    public FoyerInfoPanelController CreateOverheadElement() { return null; }

    public void ToggleOverheadElementVisibility(bool value) { }

    public void ToggleSelf(bool activate) { m_active = activate; }

    private void ChangeToAlternateCostume() { IsAlternateCostume = !IsAlternateCostume; }

    public void OnSelectedCharacterCallback(PlayerController newCharacter) { }

    public void OnCoopChangedCallback() { }
}

public class FoyerGungeonDoor : BraveBehaviour
{
    public bool LoadsCharacterSelect;
    public bool LoadsCustomLevel;
    public bool ReturnToFoyerFromTutorial;
    public bool southernDoor;

    private void OnTriggered(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData) { }
}

public class FriendlyFireChallengeModifier : ChallengeModifier
{
    private void OnFirstBounce(BounceProjModifier mod, SpeculativeRigidbody otherRigidbody) { }
}

public static class GlobalSparksDoer
{
    public enum SparksType { SPARKS_ADDITIVE_DEFAULT, BLACK_PHANTOM_SMOKE, EMBERS_SWIRLING, FLOATY_CHAFF, STRAIGHT_UP_FIRE, STRAIGHT_UP_GREEN_FIRE }

    public static void DoRandomParticleBurst(int num, Vector3 minPosition, Vector3 maxPosition, Vector3 direction, float angleVariance, float magnitudeVariance, float? startSize = null, float? startLifetime = null, Color? startColor = null, SparksType systemType = SparksType.SPARKS_ADDITIVE_DEFAULT) { }

    public static void DoRadialParticleBurst(int num, Vector3 minPosition, Vector3 maxPosition, float angleVariance, float baseMagnitude, float magnitudeVariance, float? startSize = null, float? startLifetime = null, Color? startColor = null, SparksType systemType = SparksType.SPARKS_ADDITIVE_DEFAULT) { }
}

public class GunOverheatChallengeModifier : ChallengeModifier
{
    public GoopDefinition Goop;
    public float Radius = 2f;

    private void HandleGunReloaded(PlayerController player, Gun playerGun) { }

    private void ForceGoop(PlayerController player) { }
}

public enum GunslingChallengeType { NPC, TRAP_OWNER, TRAP_LIKE_OWNER, SHOOT_THE_UNSEEN }

public class HammerTimeChallengeModifier : ChallengeModifier
{
    public DungeonPlaceable HammerPlaceable;
    public float MinTimeBetweenAttacks = 2f;
    public float MaxTimeBetweenAttacks = 4f;

    private void Start() { }
}

public class HangingObjectController : DungeonPlaceableBehaviour
{
    public void Interact(PlayerController interactor) { }
    private void TriggerFall(int direction) { }
    public bool m_hasFallen;
    private HangingObjectController m_subsidiary;

    public override float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }

    private void TriggerFallInteracted(PlayerController p) { m_hasFallen = true; }
}

public class HellDragZoneController : DungeonPlaceableBehaviour
{
    public GameObject HoleObject;
    private HutongGames.PlayMaker.FsmBool m_cryoBool;
    private bool m_holeIsActive;

    private void ProcessTriggerEntered(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody) { }

    private void ProcessTriggerFrame(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody) { }
}

public class HelmetController : BraveBehaviour
{
    public GameObject helmetEffect;
    public float helmetForce = 5f;

    private void OnPreDeath(Vector2 finalDamageDirection) { }
}

public class HighPriestChallengeModifier : ChallengeModifier
{
    private void HandleDarkStateChange(bool isDark) { }

    private void OnDestroy() { }
}
