// Stand-in for the game's assembly (Assembly-CSharp): NPCs, shrines and the characters' pasts.
// Plain types holding state; no game logic. Members are written from their callers in the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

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

    protected void DoShrineEffect(PlayerController player)
    {
    }

    private bool CheckCanBeUsed(PlayerController interactor)
    {
        return false;
    }

    private bool NeedsGun(int gunId)
    {
        return false;
    }

    private void UpdateSpriteVisibility()
    {
    }

    private IEnumerator HandleShrineCompletionVisuals()
    {
        yield return null;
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
    private void HandlePuzzleSetup()
    {
    }

    private void CombineBalloonsWithArm()
    {
    }
}

public class GuidePastController : BraveBehaviour
{
    private PlayerController m_guide;
    private AIActor m_dog;

    private IEnumerator Start()
    {
        yield return null;
    }

    private void TriggerBoss()
    {
    }

    private void OnBossKilled()
    {
        StartCoroutine(HandleBossKilled());
    }

    private IEnumerator HandleBossKilled()
    {
        yield return null;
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

    private IEnumerator Start()
    {
        yield return null;
    }

    private IEnumerator HandleBossStart()
    {
        yield return null;
    }

    private void OnBossKilled()
    {
        StartCoroutine(HandleBossKilled());
    }

    private IEnumerator HandleBossKilled()
    {
        yield return null;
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

    private IEnumerator OnBossKilled_CR()
    {
        yield return null;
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
