// Stand-in for the game's assembly (Assembly-CSharp): the pickup base classes, chests, NPC talk and companions.
// Plain types holding state; no game logic. Members are written from their callers in the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

public class PickupObject : BraveBehaviour
{
    public enum ItemQuality
    {
        EXCLUDED = -100,
        SPECIAL = -50,
        COMMON = 0,
        D = 1,
        C = 2,
        B = 3,
        A = 4,
        S = 5,
    }

    public static bool RatBeatenAtPunchout;
    public int PickupObjectId = -1;
    public ItemQuality quality;
    public int PurchasePrice;
    public bool CanBeSold = true;
    public bool IsBeingSold;
    public bool PersistsOnPurchase;
    public bool PreventSaveSerialization;
    public bool IgnoredByRat;
    public bool ClearIgnoredByRatFlagOnPickup;
    public bool HasBeenStatProcessed;
    public bool HasProcessedStatMods;
    public bool ItemRespectsHeartMagnificence;
    public float additionalMagnificenceModifier;
    public int contentSource;
    private int m_numberTimesRatTheftAttempted;

    public string EncounterNameOrDisplayName
    {
        get { return name; }
    }

    public virtual void Pickup(PlayerController player)
    {
    }

    /// <summary>
    /// Fixed false in this stub, so no item is ever taken by the rat here; the game's check can
    /// return true and let the rat steal the item.
    /// </summary>
    public bool ShouldBeTakenByRat(Vector2 point)
    {
        return false;
    }

    public void HandleMagnficence()
    {
    }

    public virtual void MidGameSerialize(List<object> data)
    {
    }

    public virtual void MidGameDeserialize(List<object> data)
    {
    }
}

public class PassiveItem : PickupObject
{
    public static Dictionary<PlayerController, Dictionary<Type, int>> ActiveFlagItems = new Dictionary<PlayerController, Dictionary<Type, int>>();
    protected PlayerController m_owner;
    protected bool m_pickedUp;
    protected bool m_pickedUpThisRun;

    public PlayerController Owner
    {
        get { return m_owner; }
    }

    public bool PickedUp
    {
        get { return m_pickedUp; }
    }

    public static bool IsFlagSetAtAll(Type flagType)
    {
        if (ActiveFlagItems == null)
        {
            return false;
        }
        foreach (PlayerController player in ActiveFlagItems.Keys)
        {
            if (IsFlagSetForCharacter(player, flagType))
            {
                return true;
            }
        }
        return false;
    }

    public static bool IsFlagSetForCharacter(PlayerController player, Type flagType)
    {
        Dictionary<Type, int> flags;
        int count;
        return ActiveFlagItems != null && player != null && ActiveFlagItems.TryGetValue(player, out flags) && flags != null && flags.TryGetValue(flagType, out count) && count > 0;
    }

    public override void Pickup(PlayerController player)
    {
        m_owner = player;
        m_pickedUp = true;
        m_pickedUpThisRun = true;
    }

    public virtual DebrisObject Drop(PlayerController player)
    {
        m_owner = null;
        m_pickedUp = false;
        return null;
    }

    public virtual bool CanActuallyBeDropped(PlayerController player)
    {
        return true;
    }

    public void GetRidOfMinimapIcon()
    {
    }

    public override void MidGameDeserialize(List<object> data)
    {
    }
}

public class PlayerItem : PickupObject
{
    public bool consumable;
    public bool UsesNumberOfUsesBeforeCooldown;
    public int numberOfUses;
    public int roomCooldown;
    public float timeCooldown;
    public float damageCooldown;
    public float CurrentTimeCooldown;
    public float CurrentDamageCooldown;
    public int CurrentRoomCooldown;
    public bool ForceAsExtant;
    public PlayerController LastOwner;
    protected bool m_pickedUp;
    protected bool m_pickedUpThisRun;
    protected bool m_isCurrentlyActive;
    protected float m_activeElapsed;
    protected float m_activeDuration;

    public bool PickedUp
    {
        get { return m_pickedUp; }
    }

    public bool IsCurrentlyActive
    {
        get { return m_isCurrentlyActive; }
        set { m_isCurrentlyActive = value; }
    }

    public override void Pickup(PlayerController player)
    {
        LastOwner = player;
        m_pickedUp = true;
        m_pickedUpThisRun = true;
    }

    /// <summary>
    /// Always returns false with a destroy time of -1 in this stub, and DoEffect has an empty body,
    /// so using an item does nothing here; in the game, using an active item applies its effect.
    /// </summary>
    public virtual bool Use(PlayerController user, out float destroyTime)
    {
        destroyTime = -1f;
        return false;
    }

    protected virtual void DoEffect(PlayerController user)
    {
    }

    public virtual bool CanBeUsed(PlayerController user)
    {
        return true;
    }

    protected void ApplyCooldown(PlayerController user)
    {
    }

    public void ClearCooldowns()
    {
        CurrentTimeCooldown = 0f;
        CurrentDamageCooldown = 0f;
        CurrentRoomCooldown = 0;
    }

    public void DidDamage(PlayerController owner, float damageDone)
    {
    }

    public void GetRidOfMinimapIcon()
    {
    }

    public virtual void CopyStateFrom(PlayerItem other)
    {
    }
}

public class CurrencyPickup : PickupObject
{
    public int currencyValue = 1;
    public bool IsMetaCurrency;
    public bool PreventPickup;
    public string overrideBloopSpriteName;
    private bool m_hasBeenPickedUp;

    private void Start()
    {
    }

    public override void Pickup(PlayerController player)
    {
        m_hasBeenPickedUp = true;
    }

    private void OnPreCollision(SpeculativeRigidbody otherRigidbody, PixelCollider otherCollider, SpeculativeRigidbody myRigidbody, PixelCollider myCollider)
    {
    }
}

public class Chest : BraveBehaviour, IPlayerInteractable
{
    public enum SpecialChestIdentifier
    {
        NORMAL,
        SECRET_RAINBOW,
        RAT,
    }

    public enum GeneralChestType
    {
        UNSPECIFIED,
        WEAPON,
        ITEM,
    }

    public SpecialChestIdentifier ChestIdentifier;
    public GeneralChestType ChestType;
    public LootData lootTable;
    public List<PickupObject> contents = new List<PickupObject>();
    public List<int> forceContentIds = new List<int>();
    public bool IsLocked;
    public bool IsOpen;
    public bool IsBroken;
    public bool IsSealed;
    public bool IsLockBroken;
    public bool IsRainbowChest;
    public bool IsTruthChest;
    public bool IsMirrorChest;
    public bool ForceGlitchChest;
    public bool PreventFuse;
    public bool pickedUp;
    public float GeneratedMagnificence;
    public string MimicGuid;
    public IntVector2 mimicOffset;
    public string openAnimName;
    public string spawnAnimName;
    public string breakAnimName;
    public string overrideOpenAnimName;
    public tk2dSpriteAnimator LockAnimator;
    public string LockOpenAnim;
    public tk2dSprite ShadowSprite;
    public List<tk2dSpriteAnimator> SubAnimators = new List<tk2dSpriteAnimator>();
    public bool m_hasBeenCheckedForFuses;
    public ChestFuseController extantFuse;
    private static bool m_IsCoopMode;
    private bool m_cachedLockedState;
    private RoomHandler m_room;
    private bool m_isMimic;
    private bool m_isGlitchChest;
    private bool m_temporarilyUnopenable;
    private bool m_secretRainbowRevealed;
    private bool m_forceDropOkayForRainbowRun;

    public bool IsMimic
    {
        get { return m_isMimic; }
        set { m_isMimic = value; }
    }

    public bool IsGlitched
    {
        get { return m_isGlitchChest; }
        set { m_isGlitchChest = value; }
    }

    public bool TemporarilyUnopenable
    {
        get { return m_temporarilyUnopenable; }
        set { m_temporarilyUnopenable = value; }
    }

    public static Chest Spawn(Chest chestPrefab, IntVector2 basePosition)
    {
        return Spawn(chestPrefab, basePosition, null, false);
    }

    public static Chest Spawn(Chest chestPrefab, IntVector2 basePosition, RoomHandler room, bool ignoreWeights)
    {
        return Spawn(chestPrefab, new Vector3(basePosition.x, basePosition.y, 0f), room, ignoreWeights);
    }

    public static Chest Spawn(Chest chestPrefab, Vector3 basePosition, RoomHandler room, bool ignoreWeights)
    {
        if (chestPrefab == null)
        {
            return null;
        }
        GameObject instance = UnityEngine.Object.Instantiate(chestPrefab.gameObject, basePosition, Quaternion.identity);
        Chest chest = instance.GetComponent<Chest>();
        chest.m_room = room;
        return chest;
    }

    public static void ToggleCoopChests(bool coopDead)
    {
    }

    public float GetOverrideMaxDistance()
    {
        return -1f;
    }

    public float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }

    public RoomHandler GetAbsoluteParentRoom()
    {
        return m_room;
    }

    public void RegisterChestOnMinimap(RoomHandler room)
    {
    }

    public void DeregisterChestOnMinimap()
    {
    }

    private void Initialize()
    {
        float roll = UnityEngine.Random.value;
        MaybeBecomeMimic();
    }

    private void HandleSpawnBehavior()
    {
        StartCoroutine(SpawnBehavior_CR());
    }

    private IEnumerator SpawnBehavior_CR()
    {
        yield return null;
        if (m_IsCoopMode)
        {
            BecomeCoopChest();
        }
    }

    private void RoomEntered(PlayerController enterer)
    {
        if (m_IsCoopMode)
        {
            BecomeCoopChest();
        }
    }

    public void Interact(PlayerController player)
    {
        Open(player);
    }

    /// <summary>
    /// Only marks the chest as open in this stub; the game's chest also hands out its contents when
    /// opened.
    /// </summary>
    public void Open(PlayerController player)
    {
        IsOpen = true;
    }

    public void ForceUnlock()
    {
        IsLocked = false;
    }

    public void Unlock()
    {
        IsLocked = false;
    }

    public void BreakLock()
    {
        IsLockBroken = true;
    }

    public void RevealSecretRainbow()
    {
    }

    // A roll decides whether the rainbow chest may still turn out a mimic.
    public void BecomeRainbowChest()
    {
        IsRainbowChest = true;
        if (UnityEngine.Random.value < 0.5f) MaybeBecomeMimic();
    }

    public void BecomeGlitchChest()
    {
        m_isGlitchChest = true;
    }

    public void BecomeCoopChest()
    {
    }

    public void GiveCoopPartnerBack(bool doDestroy)
    {
    }

    private IEnumerator HandleCoopChestTransform(bool coopDead)
    {
        yield return null;
    }

    private IEnumerator MimicIdleAnimCR()
    {
        while (m_isMimic && !m_IsCoopMode)
        {
            yield return null;
        }
    }

    private void DetermineContents(PlayerController player)
    {
    }

    private IEnumerator HandleRainbowRunLootProcessing(List<DebrisObject> items)
    {
        yield return null;
    }

    public void MaybeBecomeMimic()
    {
    }

    private void OnBroken()
    {
        IsBroken = true;
    }

    private void OnDamaged(float damage)
    {
        if (m_IsCoopMode)
        {
            BecomeCoopChest();
        }
    }

    public void TriggerCountdownTimer()
    {
    }

    public void ForceKillFuse()
    {
    }

    private IEnumerator HandleExplosionCountdown(ChestFuseController fuse)
    {
        yield return null;
    }

    public void ExplodeInSadness()
    {
    }

    private IEnumerator PresentItem()
    {
        yield return null;
    }

    public void SpewContentsOntoGround()
    {
        List<GameObject> items = new List<GameObject>();
        if (contents != null)
        {
            foreach (PickupObject item in contents)
            {
                if (item != null)
                {
                    items.Add(item.gameObject);
                }
            }
        }
        LootEngine.SpewLoot(items, transform.position);
    }

    public void DoMimicTransformation(List<PickupObject> overrideDeathRewards)
    {
        AIActor mimicPrefab = EnemyDatabase.GetOrLoadByGuid(MimicGuid);
        AIActor.Spawn(mimicPrefab, new IntVector2((int)transform.position.x, (int)transform.position.y) + mimicOffset, m_room);
    }
}

public class ChestFuseController : BraveBehaviour
{
}

public class TalkDoerLite : BraveBehaviour, IPlayerInteractable
{
    public enum TalkingState
    {
        Passive,
        Conversation,
    }

    public bool IsTalking;
    public bool IsDoingForcedSpeech;
    public bool IsInteractable = true;
    public bool ForceNonInteractable;
    public bool PreventInteraction;
    public bool SuppressRoomEnterExitEvents;
    public bool PreventCoopInteraction;
    public float playerApproachRadius;
    public TalkingState State;
    public PlayerController CompletedTalkingPlayer;
    public AIActor HostileObject;
    public RoomHandler ParentRoom;
    public GameObject OverheadUIElementOnPreInteract;
    public TalkDoerLite echo1;
    public TalkDoerLite echo2;
    public bool usesOverrideInteractionRegion;
    public Vector2 overrideRegionOffset;
    public Vector2 overrideRegionDimensions;
    private PlayerController m_talkingPlayer;
    private float m_setInteractableTimer;
    private bool m_hasPlayerLocked;

    public PlayerController TalkingPlayer
    {
        get { return m_talkingPlayer; }
        set { m_talkingPlayer = value; }
    }

    public bool HasPlayerLocked
    {
        get { return m_hasPlayerLocked; }
        set { m_hasPlayerLocked = value; }
    }

    public float GetOverrideMaxDistance()
    {
        return -1f;
    }

    public float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }

    public RoomHandler GetAbsoluteParentRoom()
    {
        return ParentRoom;
    }

    public PlayMakerFSM GetDungeonFSM()
    {
        return GetComponent<PlayMakerFSM>();
    }

    public void Interact(PlayerController interactor)
    {
        TalkingPlayer = interactor;
        SendPlaymakerEvent("playerInteract");
    }

    public void SendPlaymakerEvent(string eventName)
    {
    }

    public void RegenerateCache()
    {
    }

    private void PlayerEnteredRoom(PlayerController player)
    {
    }

    private void PlayerExitedRoom()
    {
    }

    private void UpdateOutlines()
    {
    }

    private void OnDisable()
    {
    }
}

public class CompanionController : BraveBehaviour
{
    public enum CompanionIdentifier
    {
        NONE,
    }

    public CompanionIdentifier companionID;
    public bool CanBePet;
    public bool IsCop;
    public Vector2 m_petOffset;
    private PlayerController m_owner;
    public PlayerController m_pettingDoer;
    private GameObject m_luteOverheadVfx;
    private bool m_hasLuteBuff;

    public bool IsBeingPet
    {
        get { return m_pettingDoer != null; }
    }

    public void DoPet(PlayerController player)
    {
        m_pettingDoer = player;
    }

    public void StopPet()
    {
        m_pettingDoer = null;
    }

    private void Update()
    {
    }

    private bool PlayerRoomHasActiveEnemies()
    {
        return false;
    }

    private void HandleCompanionPostProcessProjectile(Projectile obj)
    {
    }
}
