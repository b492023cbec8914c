// Stand-in for the game's assembly (Assembly-CSharp): NPCs, shrines and the characters' pasts.
// Plain types holding state; no game logic. Members are written from their callers in the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

/// <summary>
/// Shrine, quest and past-scene types here keep the fields and member signatures their callers use,
/// but nearly every method body is empty or returns a fixed value; only the save-flag and stat
/// calls in a few methods do anything.
/// </summary>
public class TalkDoer : BraveBehaviour
{
}

public class ShrineController : BraveBehaviour, IPlayerInteractable
{
    public Transform talkPoint;
    public bool takesCurrentGun;
    private int m_useCount;
    private RoomHandler m_parentRoom;

    public float GetOverrideMaxDistance()
    {
        return -1f;
    }

    public float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }

    /// <summary>
    /// Does nothing in this stub, while interacting with a shrine in the game starts its
    /// conversation.
    /// </summary>
    public void Interact(PlayerController interactor)
    {
    }

    private IEnumerator HandleShrineConversation(PlayerController interactor)
    {
        yield return null;
    }

    protected void DoShrineEffect(PlayerController player)
    {
    }

    public void GetRidOfMinimapIcon()
    {
    }
}

public class AdvancedShrineController : BraveBehaviour, IPlayerInteractable
{
    public Transform talkPoint;
    public bool CanBeReused;
    public bool IsBlankShrine;
    public bool IsRNGShrine;
    public bool IsHealthArmorSwapShrine;
    public bool IsJunkShrine;
    public bool IsBloodShrine;
    public bool IsGlassShrine;
    public bool IsCleanseShrine;
    public bool IsLegendaryHeroShrine;
    public bool IncrementMoneyCostEachUse;
    public List<ShrineCost> Costs = new List<ShrineCost>();
    public List<ShrineBenefit> Benefits = new List<ShrineBenefit>();
    public bool ShattersOnUse;
    public tk2dBaseSprite ShatterSpriteDisable;
    public GameObject ShatterSystem;
    public GameObject onPlayerVFX;
    public Vector3 playerVFXOffset;
    private int m_totalUseCount;
    private int m_useCount;

    public float GetOverrideMaxDistance()
    {
        return -1f;
    }

    public float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }

    public void Interact(PlayerController interactor)
    {
    }

    private IEnumerator HandleShrineConversation(PlayerController interactor)
    {
        yield return null;
    }

    private IEnumerator HandleSpentText(PlayerController interactor)
    {
        yield return null;
    }

    protected void DoShrineEffect(PlayerController player)
    {
    }

    private bool CheckCosts(PlayerController interactor)
    {
        return true;
    }

    private bool CheckAndApplyCosts(PlayerController interactor)
    {
        return true;
    }

    private void OnBlank()
    {
    }

    public void GetRidOfMinimapIcon()
    {
    }
}

public class ChallengeShrineController : BraveBehaviour, IPlayerInteractable
{
    public Transform talkPoint;
    private int m_useCount;
    private RoomHandler m_parentRoom;
    private float m_noEnemySealTime;

    public float GetOverrideMaxDistance()
    {
        return -1f;
    }

    public float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }

    public void Interact(PlayerController interactor)
    {
    }

    private IEnumerator HandleShrineConversation(PlayerController interactor)
    {
        yield return null;
    }

    protected void DoShrineEffect(PlayerController player)
    {
    }

    private void Update()
    {
    }

    public void GetRidOfMinimapIcon()
    {
    }
}

public class BeholsterShrineController : BraveBehaviour, IPlayerInteractable
{
    public Transform talkPoint;
    public int Gun01ID;
    public int Gun02ID;
    public int Gun03ID;
    public int Gun04ID;
    public int Gun05ID;
    public int Gun06ID;
    private int m_useCount;

    public float GetOverrideMaxDistance()
    {
        return -1f;
    }

    public float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }

    public void Interact(PlayerController interactor)
    {
    }

    private IEnumerator HandleShrineConversation(PlayerController interactor)
    {
        yield return null;
    }

    private IEnumerator HandleSpentText(PlayerController interactor)
    {
        yield return null;
    }

    // The shrine's six gun flags are the save flags 60001..60006 (read by the plug-in's flag rewrite).
    protected void DoShrineEffect(PlayerController player)
    {
        if (GameStatsManager.Instance.GetFlag((GungeonFlags)60001)) UpdateSpriteVisibility();
    }

    private bool CheckCanBeUsed(PlayerController interactor)
    {
        return false;
    }

    private bool NeedsGun(int gunId)
    {
        return gunId == Gun01ID && !GameStatsManager.Instance.GetFlag((GungeonFlags)60001);
    }

    private void UpdateSpriteVisibility()
    {
        GameStatsManager.Instance.GetFlag((GungeonFlags)60001);
    }

    // Clears the gun flags once the shrine is complete.
    private IEnumerator HandleShrineCompletionVisuals()
    {
        yield return null;
        GameStatsManager.Instance.SetFlag((GungeonFlags)60001, false);
        UpdateSpriteVisibility();
    }
}

public class ShrineCost
{
    public enum CostType
    {
        CURRENT_GUN,
        HEALTH_STATS,
    }

    public CostType costType;
    public StatModifier[] statMods = new StatModifier[0];
}

public class ShrineBenefit
{
    public enum BenefitType
    {
        STATS,
        FULL_HEALTH,
        GUN_AMMO_PERCENT,
        ARMOR,
        SPAWN_CHEST,
        PEDESTAL_STRING,
    }

    public BenefitType benefitType;
    public StatModifier[] statMods = new StatModifier[0];

    public void ApplyBenefit(PlayerController interactor)
    {
    }
}

public class BeholsterTentacleController : BraveBehaviour
{
    public Gun Gun;
    public int GunId;
    public Projectile OverrideProjectile;
}

public class BroController : BraveBehaviour
{
    public string enrageAnim;
    public GameObject enrageVfx;
    public Transform enrageVfxTransform;
    public GameObject overheadVfx;
    public bool m_isEnraged;
    public GameObject m_overheadVfxInstance;
    public float m_overheadVfxTimer;
}

public class GunberMuncherController : BraveBehaviour
{
    public bool CanBeReused;
    public bool IsProcessing;
    public bool ShouldGiveReward;
    public int RequiredNumberOfGuns;
    private Gun m_first;
    private Gun m_second;
    private int m_gunsTossed;

    public void TossPlayerEquippedGun(PlayerController player)
    {
        Gun gun = player.CurrentGun;
        if (gun == null)
        {
            return;
        }
        m_gunsTossed++;
        if (m_first == null)
        {
            m_first = gun;
        }
        else
        {
            m_second = gun;
        }
        player.inventory.DestroyCurrentGun();
    }

    /// <summary>
    /// Always null in this stub, so DoReward never spawns anything, while the game's Gunber Muncher
    /// hands out a gun after being fed its guns.
    /// </summary>
    private PickupObject GetItemForPlayer(PlayerController player)
    {
        return null;
    }

    private IEnumerator DoReward(PlayerController player)
    {
        yield return null;
        PickupObject reward = GetItemForPlayer(player);
        if (reward != null)
        {
            LootEngine.SpawnItem(reward.gameObject, transform.position, Vector2.zero, 0f);
        }
    }
}

public class RobotArmQuestController : BraveBehaviour
{
    // Until the robot is unlocked and while the arm has not been found this run, the arm is handed to
    // an enemy on the floor (the flag, stat and allocation calls the plug-in reroutes per player).
    private void HandlePuzzleSetup()
    {
        if (GameStatsManager.Instance.GetFlag(GungeonFlags.METAGAME_ACCEPTED_ROBOT)) return;
        if (GameStatsManager.Instance.GetPlayerStatValue((TrackedStats)69) > 0f) return;
        List<PickupObject> required = new List<PickupObject> { PickupObjectDatabase.GetById(GlobalItemIds.RobotArm) };
        GameManager.Instance.Dungeon.data.DistributeComplexSecretPuzzleItems(required, null, true, 0f);
    }

    private void CombineBalloonsWithArm()
    {
    }
}

public class GuidePastController : BraveBehaviour
{
    private PlayerController m_guide;
    private AIActor m_dog;

    // The past fades in, then the scene's fighters are counted (the calls the plug-in's past rewrite finds).
    private IEnumerator Start()
    {
        yield return null;
        Pixelator.Instance.TriggerPastFadeIn();
        int fighters = StaticReferenceManager.AllHealthHavers.Count;
        yield return null;
    }

    private void TriggerBoss()
    {
    }

    private void OnBossKilled()
    {
        StartCoroutine(HandleBossKilled());
    }

    // The past is won: its boss flag, the character's past flag and the past kill stat are saved.
    private IEnumerator HandleBossKilled()
    {
        yield return null;
        GameStatsManager.Instance.SetFlag((GungeonFlags)2002, true);
        GameStatsManager.Instance.SetCharacterSpecificFlag(PlayableCharacters.Guide, CharacterSpecificGungeonFlags.KILLED_PAST, true);
        GameStatsManager.Instance.RegisterStatChange(TrackedStats.TIMES_KILLED_PAST, 1f);
    }

    private IEnumerator HandleDogGoingNuts()
    {
        yield break;
    }

    private void OnBossDeath()
    {
    }
}

public class ConvictPastController : BraveBehaviour
{
    public tk2dSpriteAnimator Car;
    public TalkDoer BaldoBossTalkDoer;

    // The scene's fighters are counted at the start and when the boss fight begins (the reads the
    // plug-in's past rewrite finds).
    private IEnumerator Start()
    {
        yield return null;
        int fighters = StaticReferenceManager.AllHealthHavers.Count;
    }

    private IEnumerator HandleBossStart()
    {
        yield return null;
        int fighters = StaticReferenceManager.AllHealthHavers.Count;
    }

    private void OnBossKilled()
    {
        StartCoroutine(HandleBossKilled());
    }

    // The past is won: its boss flag, the character's past flag and the past kill stat are saved.
    private IEnumerator HandleBossKilled()
    {
        yield return null;
        GameStatsManager.Instance.SetFlag((GungeonFlags)2002, true);
        GameStatsManager.Instance.SetCharacterSpecificFlag(PlayableCharacters.Convict, CharacterSpecificGungeonFlags.KILLED_PAST, true);
        GameStatsManager.Instance.RegisterStatChange(TrackedStats.TIMES_KILLED_PAST, 1f);
    }

    private void OnBossDeath()
    {
    }
}

public class RobotPastController : BraveBehaviour
{
    public Dictionary<string, GameObject> m_extantRobots = new Dictionary<string, GameObject>();

    private void Start()
    {
    }

    private void LateUpdate()
    {
    }

    private void OnBossKilled(Transform bossTransform) { }

    // The past is won: the character's past flag and the past kill stat are saved.
    private IEnumerator OnBossKilled_CR()
    {
        yield return null;
        GameStatsManager.Instance.SetCharacterSpecificFlag(PlayableCharacters.Robot, CharacterSpecificGungeonFlags.KILLED_PAST, true);
        GameStatsManager.Instance.RegisterStatChange(TrackedStats.TIMES_KILLED_PAST, 1f);
    }

    private void OnBossDeath()
    {
    }
}

public class BulletPastRoomController : BraveBehaviour
{
    public enum BulletRoomCategory
    {
        BOSS_ROOM,
        GUNON_BOSS,
        MEGA_DEATH_MAN,
    }

    public class PastExitWarp : BraveBehaviour
    {
        public bool DISABLED_TEMPORARILY;
    }

    public BulletRoomCategory RoomIdentifier;
    public SpeculativeRigidbody AgunimFlightCollider;
    public GameObject AgunimFloorChunk;
    public Vector2 m_agunimFloorBasePosition;
    public GameObject BulletmanEndingQuad;
    public SpeculativeRigidbody ThroneRoomDoorTrigger;
    public PastExitWarp ExitWarp;

    private void Start()
    {
    }

    public void HandleFlightCollider(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData)
    {
    }

    public void TriggerAgumimFloorBreak()
    {
    }

    private void HandleRoomBCleared()
    {
    }

    private void PitfallIntoGunonRoom()
    {
    }

    private void HandleAgunimDeath()
    {
    }

    private void EnteredThroneDoorTrigger()
    {
    }

    private void TriggerBulletmanEnding()
    {
        GameStatsManager.Instance.SetCharacterSpecificFlag(CharacterSpecificGungeonFlags.KILLED_PAST, true);
        StartCoroutine(TriggerBulletmanEnding_CR());
    }

    private IEnumerator TriggerBulletmanEnding_CR()
    {
        yield return null;
    }

    private void OnBossDeath()
    {
    }
}
