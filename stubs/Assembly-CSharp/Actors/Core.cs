// Stand-in for the game's assembly (Assembly-CSharp): the behaviour base and the actors (players, enemies,
// health, bodies, knockback). Plain types holding state; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class BraveBehaviour : MonoBehaviour
{
    // The game's own transform accessor (the replica statue transpiler matches BraveBehaviour.get_transform).
    public new Transform transform { get { return base.transform; } }

    private T Find<T>(ref T cache) where T : class
    {
        if ((cache as UnityEngine.Object) == null) cache = GetComponent<T>();
        return cache;
    }
    private tk2dBaseSprite m_sprite;
    public tk2dBaseSprite sprite { get { return Find(ref m_sprite); } set { m_sprite = value; } }
    private tk2dSpriteAnimator m_spriteAnimator;
    public tk2dSpriteAnimator spriteAnimator { get { return Find(ref m_spriteAnimator); } set { m_spriteAnimator = value; } }
    private SpeculativeRigidbody m_specRigidbody;
    public SpeculativeRigidbody specRigidbody { get { return Find(ref m_specRigidbody); } set { m_specRigidbody = value; } }
    private HealthHaver m_healthHaver;
    public HealthHaver healthHaver { get { return Find(ref m_healthHaver); } set { m_healthHaver = value; } }
    private AIActor m_aiActor;
    public AIActor aiActor { get { return Find(ref m_aiActor); } set { m_aiActor = value; } }
    private GameActor m_gameActor;
    public GameActor gameActor { get { return Find(ref m_gameActor); } set { m_gameActor = value; } }
    private KnockbackDoer m_knockbackDoer;
    public KnockbackDoer knockbackDoer { get { return Find(ref m_knockbackDoer); } set { m_knockbackDoer = value; } }
    private AIAnimator m_aiAnimator;
    public AIAnimator aiAnimator { get { return Find(ref m_aiAnimator); } set { m_aiAnimator = value; } }
    private AIShooter m_aiShooter;
    public AIShooter aiShooter { get { return Find(ref m_aiShooter); } set { m_aiShooter = value; } }
    private BehaviorSpeculator m_behaviorSpeculator;
    public BehaviorSpeculator behaviorSpeculator { get { return Find(ref m_behaviorSpeculator); } set { m_behaviorSpeculator = value; } }
    private AIBulletBank m_bulletBank;
    public AIBulletBank bulletBank { get { return Find(ref m_bulletBank); } set { m_bulletBank = value; } }
    private MajorBreakable m_majorBreakable;
    public MajorBreakable majorBreakable { get { return Find(ref m_majorBreakable); } set { m_majorBreakable = value; } }
    private MinorBreakable m_minorBreakable;
    public MinorBreakable minorBreakable { get { return Find(ref m_minorBreakable); } set { m_minorBreakable = value; } }
    private DebrisObject m_debris;
    public DebrisObject debris { get { return Find(ref m_debris); } set { m_debris = value; } }
    private EncounterTrackable m_encounterTrackable;
    public EncounterTrackable encounterTrackable { get { return Find(ref m_encounterTrackable); } set { m_encounterTrackable = value; } }
    private Projectile m_projectile;
    public Projectile projectile { get { return Find(ref m_projectile); } set { m_projectile = value; } }
    private TalkDoerLite m_talkDoer;
    public TalkDoerLite talkDoer { get { return Find(ref m_talkDoer); } set { m_talkDoer = value; } }
    private UltraFortunesFavor m_ultraFortunesFavor;
    public UltraFortunesFavor ultraFortunesFavor { get { return Find(ref m_ultraFortunesFavor); } set { m_ultraFortunesFavor = value; } }
    private Renderer m_renderer;
    public Renderer renderer { get { return Find(ref m_renderer); } set { m_renderer = value; } }





    private ParticleSystem m_particleSystem;
    public ParticleSystem particleSystem { get { return Find(ref m_particleSystem); } set { m_particleSystem = value; } }

    /// <summary>
    /// Empty in this stub, so no PlayMaker event is sent.
    /// </summary>
    public void SendPlaymakerEvent(string eventName) { }
}

public abstract class GameActor : BraveBehaviour
{
    /// <summary>
    /// Both effect methods here return null and spawn nothing.
    /// </summary>
    public GameObject PlayFairyEffectOnActor(GameObject prefab, Vector3 offset, float duration, bool alreadyMiddleCenter) { return default(GameObject); }
    // The centre of its body (its transform's position without one), wherever the body now is.
    public Vector2 CenterPosition { get { return specRigidbody != null ? specRigidbody.UnitCenter : (Vector2)transform.position; } }
    public bool IsGone;
    public GameObject ShadowObject;
    public Gun CurrentGun;
    public bool IsFlying { get; set; }
    public GameObject PlayEffectOnActor(GameObject effect, Vector3 offset, bool attached = true, bool alreadyMiddleCenter = false, bool useHitbox = false) { return default(GameObject); }
    public List<MovingPlatform> SupportingPlatforms = new List<MovingPlatform>();
    public float FacingDirection;
    public bool StealthDeath;
    public void ApplyEffect(GameActorEffect effect, float sourcePartialAmount = 1f, Projectile sourceProjectile = null)
    {
        if (effect == null) return;
        RuntimeGameActorEffectData data = new RuntimeGameActorEffectData { actor = this };
        m_activeEffects.Add(effect);
        m_activeEffectData.Add(data);
        effect.OnEffectApplied(this, data, sourcePartialAmount);
    }

    public bool IsFrozen;
    public bool IsCheezen;

    private float m_runDustTimer;
    public virtual void Update()
    {
        // Run dust while moving on foot, at most every 0.25 s.
        m_runDustTimer -= BraveTime.DeltaTime;
        if (IsFlying || specRigidbody == null || specRigidbody.Velocity == Vector2.zero || m_runDustTimer > 0f) return;
        GameManager manager = GameManager.Instance;
        DustUpVFX dustups = manager != null && manager.Dungeon != null ? manager.Dungeon.dungeonDustups : null;
        if (dustups == null || dustups.runDustup == null) return;
        m_runDustTimer = 0.25f;
        SpawnManager.SpawnVFX(dustups.runDustup, transform.position, Quaternion.identity);
    }
    public List<GameActorEffect> m_activeEffects = new List<GameActorEffect>();
    public delegate void MovementModifier(ref Vector2 voluntaryVel, ref Vector2 involuntaryVel);
    public MovementModifier MovementModifiers;
    public void RemoveEffect(int index, bool ignoreDeathCheck = false)
    {
        if (index < 0 || index >= m_activeEffects.Count) return;
        GameActorEffect effect = m_activeEffects[index];
        RuntimeGameActorEffectData data = index < m_activeEffectData.Count ? m_activeEffectData[index] : null;
        m_activeEffects.RemoveAt(index);
        if (data != null) m_activeEffectData.RemoveAt(index);
        effect.OnEffectRemoved(this, data);
    }
    /// <summary>
    /// Always the zero vector in this stub. The registered MovementModifiers are never called and
    /// no velocity is computed.
    /// </summary>
    public Vector2 ApplyMovementModifiers() { return default(Vector2); }
    public void ToggleShadowVisiblity(bool value) { }
    public void RemoveEffect(GameActorEffect effect) { int index = m_activeEffects.IndexOf(effect); if (index >= 0) RemoveEffect(index, false); }
    public void OnOverrideColorsChanged() { }
    public virtual void OnDestroy() { }
    private void GenerateDefaultBlobShadow(float arg0) { }

    public List<RuntimeGameActorEffectData> m_activeEffectData = new List<RuntimeGameActorEffectData>();
}

public class PlayerController : GameActor
{
    public bool IsThief;
    public bool HasPickupID(int id) { return default(bool); }
    public PlayerConsumables carriedConsumables = new PlayerConsumables(); // every player carries its money and keys
    public bool UseArmorlessAnim;
    public bool IsGhost;
    public Dungeonator.RoomHandler CurrentRoom { get; set; }
    public PlayerInputState CurrentInputState { get; set; }
    public bool IsFalling;
    public DodgeRollState CurrentRollState;
    public bool HasActiveBonusSynergy(CustomSynergyType numberTwoSynergy, bool arg1 = default(bool)) { return default(bool); }
    public List<PassiveItem> passiveItems = new List<PassiveItem>();
    public List<PlayerItem> activeItems = new List<PlayerItem>();
    public Gun CurrentSecondaryGun;
    public GunInventory inventory;
    public PlayableCharacters characterIdentity;
    public TalkDoerLite TalkPartner;
    public bool IsTalking;
    public tk2dSpriteAnimation AlternateCostumeLibrary;
    public GameObject CustomDodgeRollEffect;
    public void ProcessHandAttachment() { }
    public void ClearOverrideShader() { }
    public List<AIActor> companions = new List<AIActor>();
    public void ClearInputOverride(string recoveryInput) { }
    public bool usingForcedInput;
    public bool DodgeRollIsBlink;
    public bool IsDodgeRolling;
    public PlayerStats stats;
    public int MasteryTokensCollectedThisRun;
    public bool CharacterUsesRandomGuns;
    public bool IsStealthed;
    public bool IsPrimaryPlayer;
    public Vector3 unadjustedAimPoint;
    public float RealtimeEnteredCurrentRoom;
    public void SetInputOverride(string recoveryInput) { }
    public bool HealthAndArmorSwapped;
    public List<PickupObject> additionalItems = new List<PickupObject>();
    public int PlayerIDX;
    public bool IsInputOverridden;
    public void DidUnstealthyAction() { }
    public void DoInitialFallSpawn(float delay) { }
    public bool IsDarkSoulsHollow;
    public void Reinitialize() { }
    public void ForceChangeRoom(Dungeonator.RoomHandler room) { }
    public bool IsInCombat;
    private OverridableBool m_hideGunRenderers = new OverridableBool();
    private OverridableBool m_hideHandRenderers = new OverridableBool();
    public void ToggleGunRenderers(bool arg0, string pastSceneInput)
    {
        if (arg0) m_hideGunRenderers.RemoveOverride(pastSceneInput); else m_hideGunRenderers.AddOverride(pastSceneInput);
    }
    public void ToggleHandRenderers(bool arg0, string pastSceneInput)
    {
        if (arg0) m_hideHandRenderers.RemoveOverride(pastSceneInput); else m_hideHandRenderers.AddOverride(pastSceneInput);
    }
    public bool IsOnFire;
    public float CurrentFireMeterValue;
    public float CurrentPoisonMeterValue;
    public float CurrentCurseMeterValue;
    public float CurrentDrainMeterValue;
    public void DropPileOfSouls()
    {
        foreach (PassiveItem item in new List<PassiveItem>(passiveItems)) DropPassiveItem(item);
    }
    public void HandleDarkSoulsHollowTransition(bool hollow) { }
    public void ChangeSpecialShaderFlag(int flagIndex, float val) { }
    public bool IsGunLocked;
    public bool IsEthereal;
    public void WarpToPoint(Vector2 position, bool poof, bool followers) { }
    public void ReuniteWithOtherPlayer(PlayerController local, bool arg1) { }
    /// <summary>
    /// Empty in this stub, so no item is removed for any id.
    /// </summary>
    public void RemovePassiveItem(int pickupObjectId) { }
    public GameObject minimapIconPrefab;
    /// <summary>
    /// Always null in this stub, and the item stays in passiveItems. DropPileOfSouls therefore
    /// removes nothing.
    /// </summary>
    public DebrisObject DropPassiveItem(PassiveItem item) { return default(DebrisObject); }
    public void ForceDropGun(Gun gun) { }
    public PlayerHandController primaryHand;
    public PlayerHandController secondaryHand;
    public bool IsVisible;
    public bool LastFollowerVisibilityState;
    public void DoSpinfallSpawn(float invisibleDelay) { }
    public bool InExitCell { get; set; }
    public void TeleportToPoint(Vector2 landing, bool arg1) { }
    public int DeathsThisRun;
    public bool ForceZeroHealthState;
    public bool CanBeGrabbed;
    public Transform gunAttachPoint;
    public bool IsTemporaryEeveeForUnlock { get; set; }
    public void AcquirePuzzleItem(PickupObject key) { }
    public bool HasFiredNonStartingGun;
    public void OnAnyEnemyReceivedDamage(float appliedDamage, bool killed, HealthHaver target) { }
    /// <summary>
    /// The game's ChangeToRandomGun swaps in a random gun. Here the current gun is only added to
    /// the inventory again, and nothing happens without an inventory or a current gun.
    /// </summary>
    public void ChangeToRandomGun()
    {
        // The replacement gun is the current one; the stand-in keeps no gun tables.
        Gun gun = CurrentGun;
        if (inventory == null || gun == null) return;
        inventory.AddGunToInventory(gun, true);
    }
    public void UsePuzzleItem(PickupObject item) { }
    public void WarpFollowersToPlayer(bool excludeCompanions) { }
    public Color CurrentOverrideColor;
    public GameObject lostAllArmorAltVfx;
    public bool AcceptingNonMotionInput;
    public bool SuppressThisClick;
    public int Blanks;
    public bool IsUsingAlternateCostume;
    public bool IsPetting { get; set; }
    public List<StatModifier> ownerlessStatModifiers = new List<StatModifier>();
    public MineCartController currentMineCart;
    public bool ZeroVelocityThisFrame;
    public bool FallingProhibited;
    public void AttemptTeleportToRoom(Dungeonator.RoomHandler target, bool arg1, bool arg2) { }
    public List<int> ActiveExtraSynergies = new List<int>();
    public void ClearDeadFlags() { }
    public void ApplyRollDamage(AIActor actor) { }

    public bool ForceRefreshInteractable;
    public bool IsCurrentlyCoopReviving;
    public void ResetToFactorySettings(bool arg0, bool arg1, bool arg2) { }
    public void ClearAllInputOverrides() { }
    public bool IsFiring;
    public Texture portalEeveeTex;
    public void ForceStopDodgeRoll() { }
    public Vector2 knockbackComponent;
    public Vector2 immutableKnockbackComponent;
    public Vector2 ImpartedVelocity;
    public void ChangeFlatColorOverride(Color targetColor) { }
    public bool FlatColorOverridden;
    public void RecoverFromFall() { }
    public float CurrentStoneGunTimer;
    public float FreezeAmount;
    public void WarpCompanionsToPlayer(bool roomSealWarp) { }
    public string ActorName;
    public bool IsInMinecart;
    public int spiceCount;
    public bool m_usesRandomStartingEquipment;
    public void OnRoomCleared() { }
    public List<PlayerOrbitalFollower> trailOrbitals = new List<PlayerOrbitalFollower>();
    public void ToggleFollowerRenderers(bool arg0) { }
    public void WarpToPointAndBringCoopPartner(Vector2 destination, bool poof, bool followers) { }
    public bool HasTakenDamageThisRun;
    public void RemoveAllPassiveItems() { }
    public void RemoveAllActiveItems() { }
    public void RemoveBrokenInteractable(IPlayerInteractable arg0) { }
    public bool PastAccessible;
    public Transform SecondaryGunPivot;
    public Dungeonator.RoomHandler m_currentRoom;

    public GoopDefinition CurrentGoop;
    public Vector3 SpriteBottomCenter;
    public AIActor m_pettingTarget;
    public object CurrentExitCell;
    public void EscapeRoom(EscapeSealedRoomStyle escapeStyle, bool resetCurrentRoom, Dungeonator.RoomHandler targetRoom = null) { }
    public enum EscapeSealedRoomStyle
    {
        TELEPORTER,
        ESCAPE_SPIN,
        GRIPMASTER_BANISH,
        GRIP_MASTER,
        GRATE,
    }
    public enum DodgeRollState
    {
        None,
        InAir,
    }
    /// <summary>
    /// Empty in this stub, so passiveItems does not grow.
    /// </summary>
    public void AcquirePassiveItem(PassiveItem item) { }
    public void BloopItemAboveHead(tk2dBaseSprite targetSprite, string overrideSpriteName = "") { }
    public GameObject lostAllArmorVFX;
    /// <summary>
    /// Returns the prefab itself in this stub, and the attach point and depth are ignored. No
    /// instance is created or attached to the player.
    /// </summary>
    public GameObject RegisterAttachedObject(GameObject prefab, string attachPoint, float depth = 0f) { return prefab; }
    public Action<PlayerController, Chest> OnChestBroken;
    public Color outlineColor;
    public Color baseFlatColorOverride;
    public MineCartController previousMineCart;
    public PlayerItem CurrentItem;
    public void SwapToAlternateCostume(tk2dSpriteAnimation overrideTargetLibrary = null) { }

    public void RespawnInPreviousRoom(bool arg0, PlayerController.EscapeSealedRoomStyle gRIPMASTER_BANISH, bool arg2, Dungeonator.RoomHandler destination) { }
    public void ToggleRenderer(bool arg0, string arg1) { }
    public List<IPlayerOrbital> orbitals = new List<IPlayerOrbital>();

    public void HandlePlayerInput()
    {
        if (m_activeActions == null) return;
        if (IsPetting && m_activeActions.InteractAction.WasPressed)
        {
            m_pettingTarget = null;
            return;
        }
        if (m_activeActions.InteractAction.WasPressed)
        {
            foreach (AIActor enemy in StaticReferenceManager.AllEnemies)
            {
                if (enemy != null && enemy.CompanionOwner == this) m_pettingTarget = enemy;
            }
        }
    }

    private bool m_wasDodgeRolling;
    public override void Update()
    {
        base.Update();
        if (IsPetting && m_pettingTarget == null) IsPetting = false;
        // Land dust when a dodge roll ends.
        if (m_wasDodgeRolling && !IsDodgeRolling)
        {
            GameManager manager = GameManager.Instance;
            DustUpVFX dustups = manager != null && manager.Dungeon != null ? manager.Dungeon.dungeonDustups : null;
            if (dustups != null) dustups.InstantiateLandDustup(transform.position);
        }
        m_wasDodgeRolling = IsDodgeRolling;
    }
    /// <summary>
    /// Empty in this stub. Even when a health component's OnDeath reaches it, no player death
    /// happens here.
    /// </summary>
    internal void Die(Vector2 finalDamageDirection) { }

    public void PlayDodgeRollAnimation(Vector2 direction)
    {
        DustUpVFX dustups = GameManager.Instance.Dungeon != null ? GameManager.Instance.Dungeon.dungeonDustups : null;
        if (dustups != null) dustups.InstantiateDodgeDustup(direction, transform.position);
    }
    // A blank at the player: a silencer clears the bullets around it.
    public void ForceBlank()
    {
        new GameObject("silencer").AddComponent<SilencerInstance>().TriggerSilencer(CenterPosition, 50f, 25f, null, 0.15f, 0.2f, 50f, 10f, 140f, 15f, 0.5f, this);
    }
    public DebrisObject DropActiveItem(PlayerItem item) { return default(DebrisObject); }
    public void ResurrectFromChest() { }
    public IEnumerator HandleCloneEffect()
    {
        yield return null;
        // The clone item's id is not kept by the stand-in; -1 names no item.
        RemovePassiveItem(-1);
        if (GameManager.Instance.CurrentGameMode == GameManager.GameMode.BOSSRUSH)
        {
            GameManager.Instance.DelayedLoadBossrushFloor(0.5f);
        }
        else
        {
            GameManager.Instance.SetNextLevelIndex(1);
            GameManager.Instance.DelayedLoadNextLevel(0.5f);
        }
    }
    public bool m_handlingQueuedAnimation;
    public Color m_ghostChargedColor;
    public Color m_ghostUnchargedColor;
    public Vector2 m_playerCommandedDirection;
    /// <summary>
    /// Always the zero vector in this stub, whatever the input or aim.
    /// </summary>
    public Vector3 DetermineAimPointInWorld() { return default(Vector3); }
    public void GetPreviousRoom() { }
    public IEnumerator HandleDeath_CR()
    {
        GameManager.Instance.PreventPausing = true;
        yield return null;
        GameManager.Instance.ForceUnpause();
        GameManager.Instance.PreventPausing = false;
        BraveTime.ClearMultiplier(gameObject);
        healthHaver.FullHeal();
        Exploder.DoRadialKnockback(CenterPosition, 50f, 5f);
        // A player who died falling comes back out of the pit.
        if (IsFalling) yield return StartCoroutine(PitRespawn(CenterPosition));
    }
    public IEnumerator PitRespawn(Vector2 splashPoint)
    {
        // The splash point is ignored in this stub. After one frame, a player not immune to pits
        // takes half a unit of pit damage, through a health component that here only lowers the
        // health number.
        return new PitRespawnIterator { owner = this };
    }
    // The old compiler's iterator of PitRespawn (CompilerName.cs): after one frame the pit damages a player
    // that is not immune to pits.
    [CompilerName("<PitRespawn>c__Iterator13")]
    private sealed class PitRespawnIterator : IEnumerator, IDisposable
    {
        [CompilerName("$this")] internal PlayerController owner;
        [CompilerName("$current")] internal object current;
        [CompilerName("$PC")] internal int pc;

        public object Current { get { return current; } }

        public bool MoveNext()
        {
            int state = pc;
            pc = -1;
            if (state == 0)
            {
                current = null;
                pc = 1;
                return true;
            }
            if (state == 1 && !owner.ImmuneToPits.Value)
                owner.healthHaver.ApplyDamage(0.5f, Vector2.zero, "pit", CoreDamageTypes.None, DamageCategory.Environment, true, null, false);
            return false;
        }

        public void Dispose() { pc = -1; }

        public void Reset() { throw new NotSupportedException(); }
    }
    public Action<PlayerController, float, bool, HealthHaver> OnDealtDamage;
    public Action<PlayerController, float, bool, HealthHaver> OnDealtDamageContext;
    public Action<PlayerController> OnKilledEnemy;
    public Action<PlayerController, HealthHaver> OnKilledEnemyContext;
    public int m_enemiesKilled;
    public float m_gunGameDamageThreshold;
    private OverridableBool m_disableInput;
    private int m_selectedItemIndex;
    public void HandleFallSpawn() { }
    private float m_facingDirection;
    public void TriggerDarkSoulsReset(bool dropItems, int cursedHealthMaximum) { }
    public void ContinueDarkSoulResetCoop() { }
    public Dungeonator.RoomHandler m_roomBeforeExit;
    public Dungeonator.RoomHandler m_previousExitLinkedRoom;
    public bool m_inExitLastFrame;
    public IEnumerator HandleResetAndRespawn_CR(Dungeonator.RoomHandler targetRoom, Vector2 targetPosition, bool resetRoom, EscapeSealedRoomStyle escapeStyle)
    {
        yield return null;
        if (GameManager.Instance.CurrentGameType == GameManager.GameType.COOP_2_PLAYER) ReuniteWithOtherPlayer(this, false);
        WarpToPoint(targetPosition, false, false);
    }
    public virtual void LateUpdate()
    {
        GameManager manager = GameManager.Instance;
        if (manager != null && manager.MainCameraController != null && manager.MainCameraController.ManualControl) return;
    }
    public void ToggleAttachedRenderers() { }
    public void Fall()
    {
        m_cachedLevelToLoadOnPitfall = LevelToLoadOnPitfall;
        StartCoroutine(FallDownCR());
    }
    public void ResurrectFromBossKill()
    {
        PlayerController other = GameManager.Instance.SecondaryPlayer;
        if (other == null || other == this) other = GameManager.Instance.PrimaryPlayer;
        if (other != null) other.StartCoroutine(other.CoopResurrectInternal());
    }
    private void OnPreRigidbodyCollision(SpeculativeRigidbody myRigidbody, PixelCollider myPixelCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherPixelCollider) { }
    public void GetEquippedWith(PlayerItem item, bool suppressNewItemVfx = false)
    {
        if (activeItems.Contains(item))
        {
            UnityEngine.Object.Destroy(item.gameObject);
            return;
        }
        activeItems.Add(item);
    }
    public IEnumerator CoopResurrectInternal() { yield break; }
    public string LevelToLoadOnPitfall;
    public string m_cachedLevelToLoadOnPitfall;
    public IEnumerator FallDownCR() { yield break; }
    public OverridableBool ImmuneToPits = new OverridableBool();
    private DodgeRollState m_dodgeRollState;
    private int m_currentDodgeRollDepth;
    private List<IPlayerInteractable> m_leapInteractables = new List<IPlayerInteractable>();
    private bool m_interruptingPitRespawn;
    public void HandleCloneItem() { }
    public void UseItem() { }
    // A player whose cell lies in another room leaves the current one and enters that one; then the room
    // is told the player's cell.
    public void HandleRoomProcessing()
    {
        Dungeonator.RoomHandler room = CurrentRoom;
        if (room == null) return;
        IntVector2 cell = CenterPosition.ToIntVector2();
        Dungeonator.Dungeon dungeon = GameManager.Instance.Dungeon;
        Dungeonator.RoomHandler cellRoom = dungeon != null && dungeon.data != null ? dungeon.data.GetAbsoluteRoomFromPosition(cell) : null;
        if (cellRoom != null && cellRoom != room)
        {
            room.PlayerExit(this);
            room.OnBecameInvisible(this);
            CurrentRoom = room = cellRoom;
            room.PlayerEnter(this);
            room.OnBecameVisible(this);
        }
        room.PlayerInCell(this, cell, Vector2.zero);
    }
    public string GetBaseAnimationName()
    {
        if (IsGhost) return "ghost_idle";
        return IsFlying ? "jetpack_idle" : "idle";
    }
    public void HandleFlipping()
    {
        if (IsGhost || IsFlying) return;
    }
    public virtual void Awake()
    {
        if (m_usesRandomStartingEquipment) CharacterUsesRandomGuns = true;
    }
    public IntVector2 SpawnEmergencyCrate(GenericLootTable overrideTable) { return default(IntVector2); }
    public void DoGhostBlank() { }
    public void DoConsumableBlank() { }
    public IEnumerator DestroyEnemyBulletsInCircleForDuration(Vector2 center, float radius, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            SilencerInstance.DestroyBulletsInRange(center, radius, true, false, this, false, null, false, null);
            elapsed += Time.deltaTime;
            yield return null;
        }
    }
    public void CustomPostProcessProjectile(Projectile p, float arg1) { }
    // A gun hands each shot here (the plug-in hooks it); kept a call of its own, never inlined into a gun's patched
    // ShootSingleProjectile compiled before the hook, so the hook runs for every shot.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DoPostProcessProjectile(Projectile p) { }
    private StatModifier m_turboSpeedModifier;
    private StatModifier m_turboRollSpeedModifier;
    private StatModifier m_turboEnemyBulletModifier;
    public virtual void Start() { if (healthHaver != null) healthHaver.OnDeath += Die; } // the player dies when its health does
    public void OnLostArmor()
    {
        if (lostAllArmorVFX == null) return;
        GameObject instance = SpawnManager.SpawnVFX(lostAllArmorVFX, false);
        DebrisObject debris = instance != null ? instance.GetComponent<DebrisObject>() : null;
        if (debris != null) debris.Trigger(Vector3.up, 1f, 0f);
    }

    private GungeonActions m_activeActions;

    public override void OnDestroy() { base.OnDestroy(); }

    private void OnDidDamage(float damageDone, bool fatal, HealthHaver target) { }
}

public class AIActor : GameActor
{
    public Dungeonator.RoomHandler ParentRoom;
    public Vector2 OverridePathVelocity;
    public bool IsBlackPhantom;
    public Color CurrentOverrideColor;
    public List<string> m_overrideColorSources = new List<string>();
    public bool OverrideColorOverridden;
    public bool HasBeenEngaged { get; set; }
    public string EnemyGuid;
    public void EraseFromExistence(bool suppressDeathSounds) { }
    public Texture optionalPalette;
    public GameObject CorpseObject;
    public bool IsFalling;
    public GoopDefinition CurrentGoop;
    public bool IsNormalEnemy;
    public bool IsHarmlessEnemy;
    public PlayerController CompanionOwner;
    public bool CanBeBloodthirsted;
    public GungeonFlags FlagToSetOnDeath;
    public string GetActorName() { return ActorName; }
    public void SetOutlines(bool hasOutline) { }
    public bool IgnoreForRoomClear;
    public void ClearPath() { }
    public void UnbecomeBlackPhantom() { IsBlackPhantom = false; }
    public void BecomeBlackPhantom() { IsBlackPhantom = true; }
    public SpeculativeRigidbody TargetRigidbody;
    public static float HealthModifier;
    public float LocalTimeScale;
    public bool IsMimicEnemy;
    public bool HasOverrideDodgeRollDeath;
    public string OverrideDodgeRollDeath;
    public bool PreventBlackPhantom;
    public bool ForceBlackPhantom;
    public static float BaseLevelHealthModifier { get; set; }
    public Dungeonator.RoomHandler GetAbsoluteParentRoom() { return default(Dungeonator.RoomHandler); }
    public bool CanTargetPlayers;
    public bool CanTargetEnemies;
    public SpeculativeRigidbody OverrideTarget;
    public bool SuppressTargetSwitch;
    /// <summary>
    /// Always true in this stub, with no raycast, so every target counts as visible.
    /// </summary>
    public bool HasLineOfSightToRigidbody(SpeculativeRigidbody targetRigidbody) { return true; }
    public bool IsTransmogrified;
    public void Transmogrify(AIActor EnemyPrefab, GameObject EffectVFX) { }
    public Shader OverrideBlackPhantomShader;
    public void MoveToSafeSpot(float arg0) { }
    public bool IsSignatureEnemy;
    public Dungeonator.CellTypes PathableTiles;
    /// <summary>
    /// The fall delay is ignored in this stub. Only the reticle sound plays, then a frame later the
    /// appear sound; the actor does not fall into the room.
    /// </summary>
    public void HandleReinforcementFallIntoRoom(float arg0) { StartCoroutine(HandleReinforcementFall_CR(arg0)); }
    public Vector2 EnemyScale;
    public float LocalDeltaTime;
    public string OverrideSpawnReticleAudio;
    public string OverrideSpawnAppearAudio;
    public bool IsInReinforcementLayer;
    public bool ManualKnockbackHandling;
    public bool procedurallyOutlined;
    public string EnemySwitchState;
    public bool CorpseShadow;
    public bool TransferShadowToCorpse;
    public bool HasShadow;
    public GameObject ShadowPrefab;
    public float CollisionDamage;
    public float CollisionKnockbackStrength;
    public void EraseFromExistenceWithRewards(bool arg0) { }
    public bool IsWorthShootingAt;
    public bool forceUsesTrimmedBounds;
    public string ActorName;
    public bool PreventAutoKillOnBossDeath;
    public float ShadowHeightOffGround;
    public Transform ShadowParent;

    /// <summary>
    /// Always false in this stub, whatever colour sources RegisterOverrideColor was given; that
    /// method is empty here too.
    /// </summary>
    public bool HasSourcedOverrideColor(string source) { return false; }
    /// <summary>
    /// Always null in this stub, even for effects that ApplyEffect has added to the active list.
    /// </summary>
    public GameActorEffect GetEffect(string effectIdentifier) { return null; }
    public ActorState State;
    public enum ActorState
    {
        Normal,
    }
    public GameActor PlayerTarget;
    public GameObject LosPoint;
    public IntVector2 Clearance;
    public enum AwakenAnimationType
    {
        Default,
    }
    public List<PickupObject> AdditionalSimpleItemDrops = new List<PickupObject>();
    public ReinforceType reinforceType;
    public enum ReinforceType
    {
        FullVfx,
    }
    public VFXPool OnCorpseVFX;
    public float BeamStatusAmount;
    public List<PickupObject> AdditionalSafeItemDrops = new List<PickupObject>();
    public void RegisterOverrideColor(Color overrideColor, string source) { }
    public void DeregisterOverrideColor(string source) { }
    public float shadowHeightOffset;
    public BlackPhantomProperties BlackPhantomProperties = new BlackPhantomProperties();
    /// <summary>
    /// Always null in this stub, which creates no actor; the game's Spawn instantiates the prefab
    /// in the room.
    /// </summary>
    public static AIActor Spawn(AIActor prefabActor, IntVector2 position, Dungeonator.RoomHandler source, bool correctForWalls = false, AwakenAnimationType awakenAnimType = AwakenAnimationType.Default, bool autoEngage = true) { return null; }

    public Vector2 WorldCenter;

    public void HandleAnimationEvent(tk2dSpriteAnimator arg0, tk2dSpriteAnimationClip arg1, int arg2)
    {
        // The frame's audio event: the one PostEvent call site the plug-in's authored-audio rewrite finds.
        tk2dSpriteAnimationFrame frame = arg1 == null || arg1.frames == null || arg2 < 0 || arg2 >= arg1.frames.Length ? null : arg1.frames[arg2];
        if (frame != null && !string.IsNullOrEmpty(frame.eventAudio)) AkSoundEngine.PostEvent(frame.eventAudio, gameObject);
    }
    private bool CheckTableRaycast(SpeculativeRigidbody myRigidbody, SpeculativeRigidbody otherRigidbody) { return false; }
    /// <summary>
    /// Empty in this stub, so the actor does not die.
    /// </summary>
    public void ForceDeath(Vector2 finalDamageDirection, bool allowCorpse) { }
    protected virtual void OnEnable() { }
    private void HandleRewards()
    {
        PlayerController rewarded = GameManager.Instance.BestActivePlayer;
        if (rewarded != null) HandleLootPinata(AdditionalSafeItemDrops.Count);
        if (healthHaver != null && healthHaver.IsBoss) GameStatsManager.Instance.SetFlag(GungeonFlags.NONE, true);
    }
    public void PreDeath()
    {
        if (IsBlackPhantom && healthHaver != null && healthHaver.IsBoss) GameManager.Instance.platformInterface.AchievementUnlock(Achievement.NONE, 0);
    }
    /// <summary>
    /// Only safe-item drops spawn here. Coins and regular items are not dropped, and the three
    /// players fetched are used only to stop when there is none.
    /// </summary>
    private void HandleLootPinata(int amount)
    {
        // Three reward draws (coins, items, safe items), each for the best active player.
        PlayerController coinTarget = GameManager.Instance.BestActivePlayer;
        PlayerController itemTarget = GameManager.Instance.BestActivePlayer;
        PlayerController safeTarget = GameManager.Instance.BestActivePlayer;
        if (coinTarget == null || itemTarget == null || safeTarget == null) return;
        if (PassiveItem.IsFlagSetAtAll(typeof(BankBagItem))) amount++;
        for (int i = 0; i < AdditionalSafeItemDrops.Count && i < amount; i++)
        {
            LootEngine.SpawnItem(AdditionalSafeItemDrops[i].gameObject, specRigidbody.UnitCenter, Vector2.up, 1f);
        }
    }
    public IEnumerator HandleReinforcementFall_CR(float arg0)
    {
        return new ReinforcementFallIterator { owner = this };
    }
    // The old compiler's iterator of HandleReinforcementFall_CR (CompilerName.cs): the spawn reticle, then
    // one frame later the appearance, each with its sound and a depth update of the actor's sprite.
    [CompilerName("<HandleReinforcementFall_CR>c__Iterator1")]
    private sealed class ReinforcementFallIterator : IEnumerator, IDisposable
    {
        [CompilerName("$this")] internal AIActor owner;
        [CompilerName("$current")] internal object current;
        [CompilerName("$PC")] internal int pc;

        public object Current { get { return current; } }

        public bool MoveNext()
        {
            int state = pc;
            tk2dBaseSprite sprite = owner.GetComponent<tk2dBaseSprite>();
            pc = -1;
            if (sprite == null) return false;
            if (state == 0)
            {
                AkSoundEngine.PostEvent(string.IsNullOrEmpty(owner.OverrideSpawnReticleAudio) ? "Play_ENM_spawn_reticle_01" : owner.OverrideSpawnReticleAudio, owner.gameObject);
                sprite.UpdateZDepth();
                current = null;
                pc = 1;
                return true;
            }
            if (state == 1)
            {
                AkSoundEngine.PostEvent(string.IsNullOrEmpty(owner.OverrideSpawnAppearAudio) ? "Play_ENM_spawn_appear_01" : owner.OverrideSpawnAppearAudio, owner.gameObject);
                sprite.UpdateZDepth();
            }
            return false;
        }

        public void Dispose() { pc = -1; }

        public void Reset() { throw new NotSupportedException(); }
    }
    public void GenerateDefaultBlobShadow(float arg0) { }

    public override void OnDestroy() { base.OnDestroy(); }

    public void CheckForBlackPhantomness() { }
}

public class AIActorDummy : AIActor
{
    public GameObject realPrefab;
}

public class HealthHaver : BraveBehaviour
{
    private float m_currentHealth;
    private float m_maxHealth;
    public float GetCurrentHealth() { return m_currentHealth; }
    public bool quantizeHealth;
    public float minimumHealth;
    public float GetMaxHealth() { return m_maxHealth; }
    /// <summary>
    /// Always zero in this stub, unlike the game, which gives current health as a fraction of
    /// maximum health.
    /// </summary>
    public float GetCurrentHealthPercentage() { return default(float); }
    public bool ManualDeathHandling;
    public bool IsDead { get; set; }
    public bool IsAlive;
    public bool IsBoss;
    public void ForceSetCurrentHealth(float health) { m_currentHealth = health; }
    public List<tk2dBaseSprite> bodySprites = new List<tk2dBaseSprite>();
    public bool persistsOnDeath;
    public event Action<Vector2> OnPreDeath;
    /// <summary>
    /// Here this only lowers current health by the damage, floored at zero. Unlike the game's
    /// HealthHaver, it makes no vulnerability, armor or invulnerability-frame check and raises no
    /// damage or death event, so health reaching zero does not kill the actor.
    /// </summary>
    public void ApplyDamage(float damage, Vector2 direction, string sourceName, CoreDamageTypes damageTypes, DamageCategory damageCategory, bool ignoreInvulnerabilityFrames, PixelCollider hitPixelCollider = default(PixelCollider), bool ignoreDamageCaps = default(bool)) { m_currentHealth = Mathf.Max(0f, m_currentHealth - damage); }
    public bool IsVulnerable { get; set; }
    public string overrideBossName;
    public bool UsesVerticalBossBar;
    public bool UsesSecondaryBossBar;
    public string bossHealthBar;
    public bool HasHealthBar;
    public bool PreventAllDamage;
    public float Armor { get; set; }
    public float CursedMaximum;
    public Vector2 lastIncurredDamageDirection;
    public bool spawnBulletScript;
    public string overrideDeathAnimBulletScript;
    public string overrideDeathAnimation;
    public tk2dSpriteAnimationClip GetDeathClip(float arg0) { return default(tk2dSpriteAnimationClip); }
    public bool PreventCooldownGainFromDamage;
    public void TriggerInvulnerabilityPeriod(float arg0) { }
    /// <summary>
    /// Empty in this stub, so current health is left as it was; the game's FullHeal restores health
    /// to its maximum.
    /// </summary>
    public void FullHeal() { }
    public event Action<Vector2> OnDeath;
    public bool HasCrest;
    /// <summary>
    /// Empty in this stub, so health never rises; the game's ApplyHealing adds the amount to
    /// current health.
    /// </summary>
    public void ApplyHealing(float amount) { }
    public void RegisterBodySprite(tk2dSprite handSprite, bool arg1, int arg2) { }
    public bool IsSubboss;

    public float quantizedIncrement;
    public float AllDamageMultiplier = 1f;
    public GameObject deathEffect;
    /// <summary>
    /// Sets only the maximum in this stub and ignores both the health-to-gain amount and the
    /// keep-percentage flag, so current health is untouched, unlike in the game.
    /// </summary>
    public void SetHealthMaximum(float targetValue, float? amountOfHealthToGain = null, bool keepHealthPercentage = false) { m_maxHealth = targetValue; }

    public bool NextDamageIgnoresArmor;
    public Dictionary<PixelCollider, tk2dBaseSprite> m_independentDamageFlashers = new Dictionary<PixelCollider, tk2dBaseSprite>();
    // The death concludes: the actor is dead and its death listeners (a player's Die) are told.
    public void FinalizeDeath()
    {
        IsDead = true;
        if (OnDeath != null) OnDeath(lastIncurredDamageDirection);
    }
    /// <summary>
    /// Here this only marks the actor dead and not vulnerable. OnDeath is not raised, unlike
    /// FinalizeDeath in this stub, so a player's Die is never reached this way.
    /// </summary>
    public void Die(Vector2 finalDamageDirection)
    {
        IsVulnerable = false;
        IsDead = true;
    }
    public void ApplyDamageDirectional(float damage, Vector2 direction, string damageSource, CoreDamageTypes damageTypes, DamageCategory damageCategory = DamageCategory.Normal, bool ignoreInvulnerabilityFrames = false, PixelCollider hitPixelCollider = null, bool ignoreDamageCaps = false)
    {
        NextDamageIgnoresArmor = false;
    }
    public bool BossHealthSanityCheck(float arg0) { return default(bool); }
    public float m_bossDpsCap;
    public virtual void Start() { }
    public void FlashOnHit(DamageCategory arg0, PixelCollider hitPixelCollider) { }
}

public class SpeculativeRigidbody : BraveBehaviour
{
    // The body's colliders, each where its transform and the collider's manual offset and size (in pixels, 16 a
    // unit) put it, placed again whenever the body or a collider of it is asked for. The first is the primary
    // collider, the one on a hitbox layer the hitbox. The body's box is its primary collider's (a point at its
    // transform without one).
    public List<PixelCollider> PixelColliders = new List<PixelCollider>();
    public Vector2 UnitBottomLeft { get { PixelCollider c = PrimaryPixelCollider; return c != null ? c.UnitBottomLeft : (Vector2)transform.position; } }
    public Vector2 UnitTopRight { get { PixelCollider c = PrimaryPixelCollider; return c != null ? c.UnitTopRight : (Vector2)transform.position; } }
    public Vector2 UnitCenter { get { PixelCollider c = PrimaryPixelCollider; return c != null ? c.UnitCenter : (Vector2)transform.position; } }
    public PixelCollider PrimaryPixelCollider { get { return PixelColliders != null && PixelColliders.Count > 0 ? Place(PixelColliders[0]) : null; } }
    public bool CollideWithTileMap;
    public IntVector2 ImpartedPixelsToMove;
    public PixelCollider HitboxPixelCollider
    {
        get
        {
            if (PixelColliders == null) return null;
            foreach (PixelCollider c in PixelColliders)
                if (c != null && (c.CollisionLayer == CollisionLayer.PlayerHitBox || c.CollisionLayer == CollisionLayer.EnemyHitBox)) return Place(c);
            return null;
        }
    }
    public bool CollideWithOthers;
    // After its body is moved: its colliders are placed on it again.
    public void Reinitialize() { PlaceColliders(); }
    public Vector2 Velocity;
    public Vector2 UnitBottomCenter { get { return new Vector2((UnitBottomLeft.x + UnitTopRight.x) / 2f, UnitBottomLeft.y); } }
    public Vector2 UnitTopLeft { get { return new Vector2(UnitBottomLeft.x, UnitTopRight.y); } }
    public bool m_initialized;
    public void Initialize() { PlaceColliders(); m_initialized = true; }
    public void RegisterGhostCollisionException(SpeculativeRigidbody body) { }
    public tk2dBaseSprite TK2DSprite;
    public bool CanPush;
    public bool CanBePushed;
    public bool UpdateCollidersOnRotation;
    public bool UpdateCollidersOnScale;
    private readonly List<SpeculativeRigidbody> m_specificCollisionExceptions = new List<SpeculativeRigidbody>();
    public void RegisterSpecificCollisionException(SpeculativeRigidbody specRigidbody) { if (!m_specificCollisionExceptions.Contains(specRigidbody)) m_specificCollisionExceptions.Add(specRigidbody); }
    public bool IsSpecificCollisionException(SpeculativeRigidbody specRigidbody) { return m_specificCollisionExceptions.Contains(specRigidbody); }
    public void AddCollisionLayerIgnoreOverride(int replicaPlayerBodyIgnoreMask) { }
    public bool CanBeCarried;
    public void RemoveCollisionLayerIgnoreOverride(int replicaPlayerBodyIgnoreMask) { }
    public void DeregisterCarriedRigidbody(SpeculativeRigidbody body) { }
    public bool ForceAlwaysUpdate;
    public Vector2 UnitDimensions { get { PixelCollider c = PrimaryPixelCollider; return c != null ? c.UnitDimensions : Vector2.zero; } }
    public void DeregisterSpecificCollisionException(SpeculativeRigidbody specRigidbody) { m_specificCollisionExceptions.Remove(specRigidbody); }
    public void UpdateColliderPositions() { PlaceColliders(); }
    public Action<SpeculativeRigidbody, Vector2, IntVector2> OnPostRigidbodyMovement;

    public delegate void OnPreRigidbodyCollisionDelegate(SpeculativeRigidbody myRigidbody, PixelCollider myPixelCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherPixelCollider);
    public delegate void OnPreTileCollisionDelegate(SpeculativeRigidbody myRigidbody, PixelCollider myPixelCollider, object tile, PixelCollider tilePixelCollider);
    public delegate void OnTriggerDelegate(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData);
    public delegate void MovementRestrictorDelegate(SpeculativeRigidbody specRigidbody, IntVector2 prevPixelOffset, IntVector2 pixelOffset, ref bool validLocation);
    /// <summary>
    /// Ignores the collider type in this stub and always gives the primary collider's centre. The
    /// game picks the collider that matches the type asked for.
    /// </summary>
    public Vector2 GetUnitCenter(ColliderType type) { return UnitCenter; }
    /// <summary>
    /// Ignores the collider type in this stub and always gives the primary collider. With no
    /// colliders the result is null.
    /// </summary>
    public PixelCollider GetPixelCollider(ColliderType type) { return PrimaryPixelCollider; }
    public void ForceRegenerate(bool? allowRotation = null, float? rotation = null) { PlaceColliders(); }

    private void PlaceColliders()
    {
        if (PixelColliders != null) foreach (PixelCollider c in PixelColliders) if (c != null) Place(c);
    }

    /// <summary>
    /// Placement uses only the manual offset and size on top of the transform's position rounded to
    /// pixels. Rotation, scale and the two update flags are ignored. For example, a transform at
    /// (1.5, 2) gives origin (24, 32); an offset of (2, 0) with size 8x4 then yields pixels (26,
    /// 32) to (33, 35) and a unit centre of (1.875, 2.125).
    /// </summary>
    private PixelCollider Place(PixelCollider c)
    {
        IntVector2 origin = PhysicsEngine.UnitToPixel((Vector2)transform.position);
        c.Width = c.ManualWidth;
        c.Height = c.ManualHeight;
        c.LowerLeft = new IntVector2(origin.x + c.ManualOffsetX, origin.y + c.ManualOffsetY);
        c.UpperRight = new IntVector2(c.LowerLeft.x + c.Width - 1, c.LowerLeft.y + c.Height - 1);
        c.UnitBottomLeft = PhysicsEngine.PixelToUnit(c.LowerLeft);
        c.UnitDimensions = new Vector2(c.Width / 16f, c.Height / 16f);
        c.UnitTopRight = c.UnitBottomLeft + c.UnitDimensions;
        c.UnitCenter = c.UnitBottomLeft + c.UnitDimensions / 2f;
        c.UnitLeft = c.UnitBottomLeft.x;
        c.UnitBottom = c.UnitBottomLeft.y;
        c.UnitRight = c.UnitTopRight.x;
        c.UnitTop = c.UnitTopRight.y;
        c.UnitTopCenter = new Vector2(c.UnitCenter.x, c.UnitTop);
        c.UnitBottomCenter = new Vector2(c.UnitCenter.x, c.UnitBottom);
        return c;
    }
    public OnTriggerDelegate OnEnterTrigger;
    public OnPreRigidbodyCollisionDelegate OnPreRigidbodyCollision;
    public OnPreTileCollisionDelegate OnPreTileCollision;
    public Action<CollisionData> OnRigidbodyCollision;
    public Action<CollisionData> OnTileCollision;
    public Action<CollisionData> OnCollision;
    public OnTriggerDelegate OnTriggerCollision;
    public bool CanCarry;
    public MovementRestrictorDelegate MovementRestrictor;
    public Position m_position;
    public Position Position { get { return m_position; } set { m_position = value; } }

    public void RegisterTemporaryCollisionException(SpeculativeRigidbody otherRigidbody, float arg1) { }
    public bool ReflectProjectiles;

    /// <summary>
    /// Always false in this stub, for any point, mask or trigger setting.
    /// </summary>
    public bool ContainsPoint(Vector2 point, int collisionMask = int.MaxValue, bool collideWithTriggers = false) { return false; }
}

public class PixelCollider
{
    /// <summary>
    /// Every pixel reads as empty in this stub, so no pixel-level overlap can be found through it.
    /// </summary>
    public bool this[int x, int y] { get { return false; } }

    public IntVector2 LowerLeft;
    public IntVector2 UpperRight;
    public bool Enabled;
    public Vector2 UnitBottomLeft;
    public Vector2 UnitTopRight;
    public int ManualWidth;
    public int ManualHeight;
    public int ManualOffsetX;
    public int ManualOffsetY;
    public bool IsTrigger;
    public CollisionLayer CollisionLayer;
    /// <summary>
    /// Always false in this stub; Overlaps below is the same, whatever the layers or positions.
    /// </summary>
    public bool CanCollideWith(PixelCollider playerCollider, bool arg1) { return default(bool); }
    public bool Overlaps(PixelCollider playerCollider) { return default(bool); }
    public int CollisionLayerIgnoreOverride;
    public tk2dSprite Sprite;
    public void Regenerate(Transform transform, bool updateCollidersOnRotation, bool updateCollidersOnScale) { }
    public Vector2 UnitCenter;
    public int Width;
    public int Height;
    public int MinX;
    public int MinY;
    public int MaxY;
    public int MaxX;
    public float UnitTop;
    public float UnitLeft;
    public float UnitRight;
    public float UnitBottom;
    public Vector2 UnitDimensions;

    public enum PixelColliderGeneration
    {
        Manual,
    }
    public bool CollisionLayerCollidableOverride;
    public PixelColliderGeneration ColliderGenerationMode;
    public bool BagleUseFirstFrameOnly;
    public string SpecifyBagelFrame;
    public int BagelColliderNumber;
    public int ManualDiameter;
    public int ManualLeftX;
    public int ManualLeftY;
    public int ManualRightX;
    public int ManualRightY;
    public List<TriggerCollisionData> TriggerCollisions = new List<TriggerCollisionData>();

    public Vector2 UnitTopCenter;

    public Vector2 UnitBottomCenter;
}

public class LinearCastResult
{
}

public class CollisionData : LinearCastResult
{
    public Vector2 Contact;
    public SpeculativeRigidbody OtherRigidbody;
    public SpeculativeRigidbody MyRigidbody;
    public Vector2 Normal;
    public PixelCollider OtherPixelCollider;
    public PixelCollider MyPixelCollider;

    public static ObjectPool<CollisionData> Pool = new ObjectPool<CollisionData>();
    public IntVector2 NewPixelsToMove;

    /// <summary>
    /// Both SetAll overloads are empty in this stub, so no fields are copied.
    /// </summary>
    public void SetAll(LinearCastResult arg0) { }
    public void SetAll(CollisionData arg0) { }
    /// <summary>
    /// Always null in this stub, whereas the game builds the mirrored collision for the other body.
    /// </summary>
    public CollisionData GetInverse() { return default(CollisionData); }
    public void Cleanup(CollisionData arg0) { }
}

public class KnockbackDoer : BraveBehaviour
{
    /// <summary>
    /// Empty in this stub, so no knockback moves the body; the other knockback methods of this
    /// class do nothing either.
    /// </summary>
    public void ApplyKnockback(Vector2 direction, float knockbackForcePlayers, bool arg2) { }
    public void SetImmobile(bool arg0, string coopDownInput) { }
    public void ApplySourcedKnockback(Vector2 arg0, float strength, GameObject gameObject, bool arg3) { }
    public float deathMultiplier;
    public float weight;

    public void TriggerTemporaryKnockbackInvulnerability(float arg0) { }

    /// <summary>
    /// Always zero in this stub and applies no force.
    /// </summary>
    public int ApplyContinuousKnockback(Vector2 arg0, float arg1) { return default(int); }
}

public class ActiveKnockbackData
{
}

public class PlayerStats : BraveBehaviour
{
    // The curse of every player, as their stats hold it.
    public static int GetTotalCurse()
    {
        int total = 0;
        if (GameManager.Instance == null) return total;
        foreach (PlayerController player in GameManager.Instance.AllPlayers)
            if (player != null && player.stats != null) total += Mathf.FloorToInt(player.stats.GetStatValue(StatType.Curse));
        return total;
    }
    public List<float> StatValues = new List<float>();

    public enum StatType
    {
        Health,
        Curse,
        DamageToBosses,
        AdditionalBlanksPerFloor,
    }
    /// <summary>
    /// A stat whose index falls past the end of StatValues reads as zero, so an empty list gives
    /// zero for every stat.
    /// </summary>
    public float GetStatValue(StatType stat) { return (int)stat < StatValues.Count ? StatValues[(int)stat] : 0f; }
    /// <summary>
    /// Always 1 in this stub, so no stat changes enemy bullet speed.
    /// </summary>
    public static float GetTotalEnemyProjectileSpeedMultiplier() { return 1f; }
    public List<float> BaseStatValues = new List<float>();

    /// <summary>
    /// Empty in this stub. Stat values change only when StatValues is written directly.
    /// </summary>
    public void RecalculateStats(PlayerController player, bool arg1, bool arg2) { }
    public float MovementSpeed;

    public int NumBlanksPerFloorCoop;
    public int NumBlanksPerFloor;

    public float m_magnificence;
    public float m_floorMagnificence;
    public void RecalculateStatsInternal(PlayerController owner)
    {
        if (owner == null) return;
        bool numberTwo = GameManager.Instance.CurrentGameType == GameManager.GameType.COOP_2_PLAYER && owner.HasActiveBonusSynergy(CustomSynergyType.PSIONIC_DECOY, false);
        if (numberTwo) BaseStatValues.Clear();
    }

    public void AddFloorMagnificence(float amount) { m_floorMagnificence += amount; }
}

public class StatModifier
{
    public float amount;
    public ModifyMethod modifyType;
    public PlayerStats.StatType statToBoost;
    public bool isMeatBunBuff;
    public bool ignoredForSaveData;

    public enum ModifyMethod
    {
        ADDITIVE,
        MULTIPLICATIVE,
    }
}

public class PlayerHandController : BraveBehaviour
{
    public float handHeightFromGun;

    public Transform attachPoint;
}

public enum PlayerInputState
{
    AllInput,
    OnlyMovement,
    NoMovement,
    NoInput,
}

[Flags]
public enum CoreDamageTypes
{
    None = 0,
    Void = 1,
    Fire = 2,
    Poison = 4,
    Water = 8,
    Ice = 16,
    Electric = 32,
}

public enum DamageCategory
{
    Normal,
    Environment,
    BossStomp,
    BlackBullet,
    Unstoppable,
}

public interface IPlayerInteractable
{
    float GetOverrideMaxDistance();
    float GetDistanceToPoint(Vector2 position);
}

public struct Position
{
    public Vector2 UnitPosition;

    public Position(Vector2 unitPosition)
    {
        UnitPosition = unitPosition;
    }

    public float UnitX { get { return UnitPosition.x; } set { UnitPosition.x = value; } }
    public float UnitY { get { return UnitPosition.y; } set { UnitPosition.y = value; } }
}

public enum CollisionLayer
{
    PlayerCollider,
    EnemyHitBox,
    PlayerHitBox,
    HighObstacle,
    LowObstacle,
    EnemyCollider,
    BulletBlocker,
    Trap,
    PlayerBlocker,
}

public interface IAttackBehaviorGroup
{
    int Count { get; }
    AttackBehaviorBase GetAttackBehavior(int index);
}

public class ObjectPool<T> where T : class, new()
{
    private readonly Stack<T> m_free = new Stack<T>();

    public T Allocate()
    {
        return m_free.Count > 0 ? m_free.Pop() : new T();
    }

    public void Free(ref T item)
    {
        if (item != null) m_free.Push(item);
        item = null;
    }
}

public enum ColliderType
{
    None,
    HitBox,
    Ground,
}

public class ScarfAttachmentDoer : BraveBehaviour
{

    internal Mesh m_mesh;
    internal MeshRenderer m_mr;

    public Material ScarfMaterial;
}

public class PhysicsEngine : MonoBehaviour
{
    public static PhysicsEngine Instance { get; set; }
    public static bool HasInstance { get { return Instance != null; } }
    public static IntVector2 UnitToPixel(Vector2 unit) { return new IntVector2(Mathf.RoundToInt(unit.x * 16f), Mathf.RoundToInt(unit.y * 16f)); }
    public static int UnitToPixel(float unit) { return Mathf.RoundToInt(unit * 16f); }
    public static Vector2 PixelToUnit(IntVector2 pixel) { return new Vector2(pixel.x / 16f, pixel.y / 16f); }
    public tk2dTileMap TileMap;
    public void RegisterOverlappingGhostCollisionExceptions(SpeculativeRigidbody specRigidbody, int? overrideCollisionMask = null, bool includeTriggers = false) { }
    /// <summary>
    /// Always a new empty list in this stub, so no overlap is ever reported.
    /// </summary>
    public List<SpeculativeRigidbody> GetOverlappingRigidbodies(SpeculativeRigidbody specRigidbody, int? overrideCollisionMask = null, bool includeTriggers = false) { return new List<SpeculativeRigidbody>(); }
    public void Deregister(SpeculativeRigidbody body) { }
    public void ClearAllCachedTiles() { }
    /// <summary>
    /// Always reports no hit in this stub and sets the result to null, so callers must not read the
    /// result after it.
    /// </summary>
    public bool Raycast(Vector2 unitOrigin, Vector2 direction, float dist, out RaycastResult result, bool collideWithTiles = true, bool collideWithRigidbodies = true, int rayMask = int.MaxValue, CollisionLayer? sourceLayer = null, bool collideWithTriggers = false, Func<SpeculativeRigidbody, bool> rigidbodyExcluder = null, SpeculativeRigidbody ignoreRigidbody = null) { result = null; return false; }
    // Moves each registered body by its velocity for the frame (read by the plug-in's physics transpiler).
    private void LateUpdate()
    {
        foreach (SpeculativeRigidbody body in AllRigidbodies)
            if (body != null) body.transform.position += (Vector3)(body.Velocity * Time.deltaTime);
    }
    private CollisionData SingleCollision(SpeculativeRigidbody rigidbody, PixelCollider collider, SpeculativeRigidbody otherRigidbody, PixelCollider otherCollider) { return null; }
    public static bool SkipCollision;
    public static bool CollisionHaltsVelocity;
    public static bool HaltRemainingMovement;

    public List<SpeculativeRigidbody> AllRigidbodies = new List<SpeculativeRigidbody>();
    public Action<SpeculativeRigidbody, Vector2, IntVector2> OnPostRigidbodyMovement;
}

public static class CollisionMask
{
    public static int StandardEnemyVisibilityMask = LayerToMask(CollisionLayer.HighObstacle, CollisionLayer.BulletBlocker);

    public static int LayerToMask(params CollisionLayer[] layers)
    {
        int mask = 0;
        foreach (CollisionLayer layer in layers) mask |= 1 << (int)layer;
        return mask;
    }
}

public static class StaticReferenceManager
{
    public static List<AIActor> AllEnemies = new List<AIActor>();

    public static List<Chest> AllChests = new List<Chest>();
    private static readonly List<Projectile> s_allProjectiles = new List<Projectile>();
    private static readonly System.Collections.ObjectModel.ReadOnlyCollection<Projectile> s_allProjectilesView = s_allProjectiles.AsReadOnly();
    public static System.Collections.ObjectModel.ReadOnlyCollection<Projectile> AllProjectiles { get { return s_allProjectilesView; } }
    public static List<BaseShopController> AllShops = new List<BaseShopController>();
    public static List<GameObject> AllCorpses = new List<GameObject>();
    public static List<ForgeHammerController> AllForgeHammers = new List<ForgeHammerController>();
    public static List<DeadlyDeadlyGoopManager> AllGoops = new List<DeadlyDeadlyGoopManager>();
    public static List<DebrisObject> AllDebris = new List<DebrisObject>();
    public static List<MinorBreakable> AllMinorBreakables = new List<MinorBreakable>();
    public static List<TalkDoerLite> AllNpcs = new List<TalkDoerLite>();
    public static List<InteractableLock> AllLocks = new List<InteractableLock>();
    public static List<BroController> AllBros = new List<BroController>();
    public static List<HealthHaver> AllHealthHavers = new List<HealthHaver>();
    public static void AddProjectile(Projectile p) { if (!s_allProjectiles.Contains(p)) s_allProjectiles.Add(p); }
    public static void RemoveProjectile(Projectile p) { s_allProjectiles.Remove(p); }
    /// <summary>
    /// Clears only projectiles, enemies, chests, debris and health components here; the shop,
    /// corpse, goop, NPC, lock and other lists keep their entries.
    /// </summary>
    public static void ForceClearAllStaticMemory() { s_allProjectiles.Clear(); AllEnemies.Clear(); AllChests.Clear(); AllDebris.Clear(); AllHealthHavers.Clear(); }
}
