// Stand-in for the game's assembly (Assembly-CSharp): the punch-out minigame, the rat's lair pieces, secret rooms
// and floors, the sell pit, the Breach shortcut elevator, the doctor's tent, teleporters, torches, trap
// spawners, the witch's cauldron and the zone-control challenge. Plain state holders; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

/// <summary>
/// Holds the fields of the punch-out fight, the rat's lair maze and trapdoor, secret rooms and
/// floors, the sell pit, the shortcut elevator, the smash tent, torches, traps, the cauldron and
/// two challenge modifiers, and most method bodies here are empty or return fixed values. The maze
/// controller's Update runs only after Initialize and while the maze is active: it requires
/// GameManager's BestActivePlayer to be alive, not a ghost and in the current room of the series.
/// Reaching an exit cell then advances the index, and passing the last room warps the players to
/// that room's center. HandleFailure counts an error and warps them back to the first room. The
/// public RotateRight wraps the selected index over the available shortcuts (3 shortcuts, index 2,
/// change +1 gives 0) and stores that target's level name in the game options. A blank in the
/// trapdoor's room sets its reveal to full and marks the blend texture dirty, and the next
/// LateUpdate applies it once.
/// </summary>
public class PunchoutGameActor : BraveBehaviour
{
    public float Health = 100f;
    public dfSprite HealthBarUI;
}

public class PunchoutAIActor : PunchoutGameActor
{
    public int Phase;
    public int NumKeysDropped;
    public List<int> DroppedRewardIds = new List<int>();
    public dfSprite RatUiSprite;
}

public class PunchoutPlayerController : PunchoutGameActor
{
    public int PlayerID;
    public int Stars;
    public dfSprite PlayerUiSprite;

    private bool WasPressedRaw(int action) { return false; }
}

public class PunchoutController : BraveBehaviour
{
    public PunchoutPlayerController Player;
    public PunchoutAIActor Opponent;
    public GameObject CoopCultist;
    public dfPanel UiPanel;
    public dfSprite PlayerHealthBarBase;
    public dfSprite RatHealthBarBase;
    public GameObject PlayerLostNotePrefab;
    public GameObject PlayerWonRatNPC;
    public float Timer;
    public float HideUiAmount;
    public float HideControlsUiAmount;

    public void Init() { }

    private void DoWinFade(bool skipDelay = false) { }

    private void DoLoseFade(bool skipDelay = false) { }

    private void DoBombFade() { }

    private void TeardownPunchout() { }

    private void PlaceNPC() { }

    private void PlaceNote() { }
}

public class PunchoutGunController : BraveBehaviour
{
    private void HandleEnemyHit(Projectile obj, SpeculativeRigidbody enemy, bool fatal) { }

    private void RemoveAllStars() { }
}

public class ResourcefulRatBossRoomController : BraveBehaviour
{
    public tk2dSpriteAnimator grateAnimator;
    private RoomHandler m_ratRoom;

    private IEnumerator LateStart()
    {
        yield return null;
    }

    public void OpenGrate() { }

    public void EnablePitfalls(bool value) { }

    private void PitfallIntoMetalGearRatRoom() { }

    private void OnDarkSoulsReset() { }

    private void SpecialSealRoom(bool isSealed) { }
}

public class ResourcefulRatMazeSystemController : BraveBehaviour
{
    private List<RoomHandler> m_centralRoomSeries = new List<RoomHandler>();
    private int m_currentLivingRoomIndex;
    private int m_currentTargetDirectionIndex;
    private int m_errors;
    private bool m_isInitialized;
    private bool m_mazeIsActive;
    private bool m_playerHasLeftEntrance;

    public void Initialize() { m_isInitialized = true; }

    // The maze follows the best living player: reaching the exit cell of the current maze room moves it on
    // (the player, ghost, death, room and exit reads the plug-in's maze rewrite finds).
    private void Update()
    {
        if (!m_isInitialized || !m_mazeIsActive) return;
        PlayerController player = GameManager.Instance.BestActivePlayer;
        if (player == null || player.IsGhost || player.healthHaver.IsDead) return;
        if (m_currentLivingRoomIndex >= m_centralRoomSeries.Count || player.CurrentRoom != m_centralRoomSeries[m_currentLivingRoomIndex]) return;
        HandleNearestExitOcclusion(player);
        if (player.InExitCell) HandleContinuance();
    }

    private void HandleNearestExitOcclusion(PlayerController p) { }

    // The next maze room; past the last one the maze is won.
    private void HandleContinuance()
    {
        PlayerController player = GameManager.Instance.BestActivePlayer;
        if (m_currentLivingRoomIndex >= m_centralRoomSeries.Count || player.CurrentRoom != m_centralRoomSeries[m_currentLivingRoomIndex]) return;
        m_currentLivingRoomIndex++;
        if (m_currentLivingRoomIndex >= m_centralRoomSeries.Count) HandleVictory();
    }

    // Won: the players are warped to the last maze room.
    private void HandleVictory()
    {
        m_mazeIsActive = false;
        PlayerController player = GameManager.Instance.BestActivePlayer;
        if (player.CurrentRoom == null || m_centralRoomSeries.Count == 0) return;
        player.WarpToPointAndBringCoopPartner(m_centralRoomSeries[m_centralRoomSeries.Count - 1].GetCenterCell().ToVector2(), false, true);
    }

    // Lost: the players are warped back to the first maze room.
    private void HandleFailure()
    {
        m_errors++;
        PlayerController player = GameManager.Instance.BestActivePlayer;
        if (player.CurrentRoom == null || m_centralRoomSeries.Count == 0) return;
        player.WarpToPointAndBringCoopPartner(m_centralRoomSeries[0].GetCenterCell().ToVector2(), false, true);
    }
}

public class ResourcefulRatMinesHiddenTrapdoor : DungeonPlaceableBehaviour
{
    public Material BlendMaterial;
    public Material LockBlendMaterial;
    public InteractableLock Lock;
    public GameObject MinimapIcon;
    public float ExplosionReactDistance = 8f;
    public float RevealPercentage;
    private Texture2D m_blendTex;
    private Color[] m_blendTexColors;
    private bool m_blendTexDirty;
    private RoomHandler m_createdRoom;
    private bool m_hasCreatedRoom;

    // The revealed area is uploaded to the blend texture when it changed.
    private void LateUpdate()
    {
        if (!m_blendTexDirty || m_blendTex == null) return;
        m_blendTex.Apply();
        m_blendTexDirty = false;
    }

    // A blank in the trapdoor's room reveals it.
    public void OnBlank()
    {
        PlayerController player = GameManager.Instance.PrimaryPlayer;
        if (player == null || player.CurrentRoom != GetAbsoluteParentRoom()) return;
        RevealPercentage = 1f;
        m_blendTexDirty = true;
    }

    public void OnNearbyExplosion(Vector3 center) { }

    public void Open() { }

    private bool SoftUpdateRadius(IntVector2 centerPoint, int radius, float amount) { return false; }

    private void UpdateGoopedCells() { }

    private void UpdatePlayerDustups() { }

    private void UpdatePlayerPositions() { }
}

public class SecretFloorInteractableController : DungeonPlaceableBehaviour
{
    public bool IsResourcefulRatPit;
    public string targetLevelName;
    private bool m_hasOpened;
    private bool m_isLoading;
    private HutongGames.PlayMaker.FsmBool m_cryoBool;

    private void HandleFlightCollider(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData) { }

    private void HandleTriggerRemain(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData) { }

    public void Interact(PlayerController interactor) { }

    private bool IsValidForUse() { return !m_hasOpened; }
}

public class SecretRoomManager : BraveBehaviour
{
    public enum SecretRoomRevealStyle { SimpleSecret, ComplexSecret, ShootToBreak, FireplacePuzzle }

    public SecretRoomRevealStyle revealStyle;
    public List<SecretRoomDoorBeer> doorObjects = new List<SecretRoomDoorBeer>();
    private bool m_isOpen;

    public bool IsOpen { get { return m_isOpen; } }

    public void OpenDoor() { m_isOpen = true; }

    public void HandleDoorBrokenOpen(SecretRoomDoorBeer doorBroken) { m_isOpen = true; }
}

public class SecretRoomDoorBeer : BraveBehaviour
{
    public void BreakOpen() { }
}

public class SimpleSecretRoomTrigger : BraveBehaviour, IPlayerInteractable
{
    private void HandleTriggerCollision(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData) { }
    public void Interact(PlayerController interactor) { }
    public RoomHandler parentRoom;
    public SecretRoomManager referencedSecretRoom;

    public float GetOverrideMaxDistance() { return -1f; }

    public float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }
}

public class SellCellController : DungeonPlaceableBehaviour
{
    public tk2dSprite CellTopSprite;
    public string ExplodedSellSpriteName;
    public GameObject SellExplosionVFX;
    public TalkDoerLite SellPitDweller;
    private bool m_isExploded;

    public int GetWidth() { return placeableWidth; }

    public int GetHeight() { return placeableHeight; }

    public void AttemptSellItem(PickupObject targetItem) { }

    private IEnumerator HandleSellPitOpening()
    {
        yield return null;
    }

    private void OnDisable() { }
}

public class ShortcutElevatorController : DungeonPlaceableBehaviour
{
    public ShortcutDefinition[] definedShortcuts = new ShortcutDefinition[0];
    public tk2dSpriteAnimator Elevator;
    public tk2dSpriteAnimator RotatorBase;
    public tk2dSpriteAnimator RotatorShells;
    public SpeculativeRigidbody ElevatorFloor;
    public SpeculativeRigidbody PlayerBlocker;
    public PressurePlate RotateLeftPlate;
    public PressurePlate RotateRightPlate;
    private List<ShortcutDefinition> availableShortcuts = new List<ShortcutDefinition>();
    private int m_selectedShortcutIndex;
    private bool m_bossRushValid;
    private bool m_isRotating;
    private bool m_isDeparting;
    private bool m_queuedRotationLeft;
    private bool m_queuedRotationRight;

    private IEnumerator Start()
    {
        yield return null;
    }

    private void RotateLeft(PressurePlate obj) { }

    private void RotateRight(PressurePlate obj) { }

    // Turns to the next shortcut and saves it as the last used one.
    public IEnumerator RotateRight(string animA, string animB, int change, int targetIndex = -1)
    {
        yield return null;
        if (availableShortcuts.Count == 0) yield break;
        m_selectedShortcutIndex = targetIndex >= 0 ? targetIndex : (m_selectedShortcutIndex + change + availableShortcuts.Count) % availableShortcuts.Count;
        GameManager.Options.lastUsedShortcutTarget = availableShortcuts[m_selectedShortcutIndex].targetLevelName;
    }

    private void CheckPlayerPositions() { }

    public IEnumerator TriggerShortcut()
    {
        m_isDeparting = true;
        yield return null;
    }

    private void SetSherpaText(string key) { }

    public void UpdateFloorSprite(ShortcutDefinition currentShortcut) { }

    private void SetBossRushPaymentValid() { m_bossRushValid = true; }

    private void OnElevatorTriggerEnter(SpeculativeRigidbody otherSpecRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData) { }

    private void HandleRushTriggerEntered(SpeculativeRigidbody otherSpecRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData) { }
}

public class SkyRocketChallengeModifier : ChallengeModifier
{
    public GameObject Rocket;
    private int m_spawnedRockets;

    private void FireRocket() { }

    private void Cleanup() { }
}

public class SmashTentController : DungeonPlaceableBehaviour
{
    public TalkDoerLite DrGreet;
    public TalkDoerLite DrSmash;
    public GameObject BottleSmashVFX;
    public Transform PlayerStandPoint;
    public tk2dBaseSprite TableBottleSprite;
    public bool IsProcessing;
    public bool HasSmashed;

    private IEnumerator HandleSmash(PlayerController targetPlayer)
    {
        yield return null;
    }

    private IEnumerator WaitForPlayerPosition(PlayerController targetPlayer)
    {
        yield return null;
    }

    private void HandleSmashEvent(tk2dSpriteAnimator animator, tk2dSpriteAnimationClip clip, int frameNo)
    {
        if (BottleSmashVFX != null) UnityEngine.Object.Instantiate(BottleSmashVFX, transform.position, Quaternion.identity);
        PlayerController player = GameManager.Instance.PrimaryPlayer;
        if (player != null && HasSmashed) player.PlayFairyEffectOnActor(BottleSmashVFX, Vector3.zero, 1f, false);
    }
}

public class SpinningTrapController : BasicTrapController
{
    private float m_rotation;
}

public class TeleporterController : DungeonPlaceableBehaviour
{
    private RoomHandler m_room;
    private bool m_activated;

    private void Update() { }

    private void Activate() { m_activated = true; }
}

public class TorchController : DungeonPlaceableBehaviour
{
    public CellData Cell;
    public bool anyProjectileBreaks;
    public bool canBeRelit;
    public bool createsShardsOnDouse;
    public ShardCluster[] douseShards = new ShardCluster[0];
    public bool disappearAfterDouse;
    public Transform douseOffset;
    public VFXPool douseVfx;
    public VFXPool sparkVfx;
    public string dousedAnim;
    public string flameAnim;
    public tk2dSpriteAnimator flameAnimator;
    public bool deployGoop;
    public GoopDefinition goopToDeploy;
    public float goopRadius = 1f;
    public bool igniteGoop;
    public float igniteRadius = 1f;
    public Renderer[] renderers = new Renderer[0];
    public RoomHandlerVisibilityManager visibilityManager;
    public bool m_isLit = true;

    private void Start() { }

    private void AnyCollision(Projectile p) { }

    private void BeamCollision(Projectile p) { }

    private void OnEnterTrigger(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData)
    {
        Projectile p = specRigidbody != null ? specRigidbody.projectile : null;
        if (p != null) AnyCollision(p);
    }
}

public class RoomHandlerVisibilityManager : BraveBehaviour
{
    private readonly List<Renderer> m_ignored = new List<Renderer>();

    public void AddIgnoredRenderer(Renderer r) { if (!m_ignored.Contains(r)) m_ignored.Add(r); }

    public void RemoveIgnoredRenderer(Renderer r) { m_ignored.Remove(r); }
}

public class TrapEnemyConfigurator : BraveBehaviour
{
    public void Activate() { }
    private void Update() { }
    public bool m_isActive;
    public RoomHandler m_parentRoom;
}

public class TrapSpawnerController : DungeonPlaceableBehaviour
{
    public GameObject Trap;
    public GameObject PoofVfx;
    public float AdditionalTriggerDelayTime;
    private List<GameObject> m_traps = new List<GameObject>();

    private IEnumerator SpawnTrap(Vector2 position) { yield break; }

    private IEnumerator DestroyTrap(GameObject trap) { m_traps.Remove(trap); yield break; }
}

public class WitchCauldronController : DungeonPlaceableBehaviour
{
    public bool IsGunInPot;

    public bool TossPlayerEquippedGun(PlayerController player)
    {
        IsGunInPot = true;
        return true;
    }

    private IEnumerator DelayedItemSpawn(GameObject item, float delay)
    {
        yield return new WaitForSeconds(delay);
        LootEngine.SpawnItem(item, transform.position, Vector2.down, 1f);
    }
}

public class ZoneControlChallengeModifier : ChallengeModifier
{
    public DungeonPlaceable BoxPlaceable;
    public float AuraRadius = 3f;
    public float WinTimer = 10f;
    public int DecayScale = 1;
    private FlippableCover[] m_instanceBox;
    private float m_timeElapsed;

    private void Start() { }

    private void Update() { }

    private void OnDestroy() { }

    private void PopBox() { }

    private IEnumerator HandleBoxPop(FlippableCover box) { yield break; }

    private void UpdateAnimation(tk2dSpriteAnimator animator, bool active) { }
}
