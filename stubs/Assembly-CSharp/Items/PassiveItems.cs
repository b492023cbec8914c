// Stand-in for the game's assembly (Assembly-CSharp): passive items.
// Plain types holding state; no game logic. Members are written from their callers in the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

/// <summary>
/// Passive item types here keep the fields and hooks their callers use; most bodies are empty, and
/// the few that act do only part of what the game's items do.
/// </summary>
public class AmazingChestAheadItem : PassiveItem
{
    public override void Pickup(PlayerController player)
    {
        base.Pickup(player);
    }

    public override DebrisObject Drop(PlayerController player)
    {
        return base.Drop(player);
    }

    private void OnDestroy()
    {
    }
}

public class BankBagItem : PassiveItem
{
    public static float cachedCoinLifespan;

    public override void Pickup(PlayerController player)
    {
        base.Pickup(player);
    }

    public override DebrisObject Drop(PlayerController player)
    {
        return base.Drop(player);
    }

    private void OnDestroy()
    {
    }
}

public class BankMaskItem : PassiveItem
{
    public tk2dSpriteAnimation OverrideAnimLib;
}

public class BattleStandardItem : PassiveItem
{
    public static float BattleStandardCompanionDamageMultiplier = 1f;
    public GameObject OverheadVFXSprite;
    private GameObject m_instanceOverhead;
    private tk2dSprite m_instanceOverheadSprite;
}

public class BilliardsStickItem : PassiveItem
{
    private void HandleHitEnemyHitEnemy(SpeculativeRigidbody enemyRigidbody)
    {
    }
}

public class BlankModificationItem : PassiveItem
{
    public bool MakeBlankDealDamage;
    public float BlankDamage;
    public float BlankDamageRadius;
    public float BlankForceMultiplier;
    public float BlankStunTime;
    public bool BlankReflectsEnemyBullets;
    public float RegainAmmoFraction;
}

public class BlinkPassiveItem : PassiveItem
{
    public ScarfAttachmentDoer ScarfPrefab;
    internal ScarfAttachmentDoer m_scarf;
}

public class BulletArmorItem : PassiveItem
{
    public tk2dSpriteAnimation knightLibrary;
}

public class BulletStatusEffectItem : PassiveItem
{
    public bool AppliesCharm;
    public bool AppliesDamageOverTime;
    public bool AppliesFire;
    public bool AppliesFreeze;
    public bool AppliesSpeedModifier;
    public bool AppliesTransmog;
    public GameActorCharmEffect CharmModifierEffect;
    public GameActorFireEffect FireModifierEffect;
    public GameActorFreezeEffect FreezeModifierEffect;
    public GameActorHealthEffect HealthModifierEffect;
    public GameActorSpeedEffect SpeedModifierEffect;
    public string TransmogTargetGuid;

    private void PostProcessBeamTick(BeamController beam, SpeculativeRigidbody hitRigidbody, float tickRate)
    {
    }
}

public class CathedralCrestItem : PassiveItem
{
}

public class ChaosBulletsItem : PassiveItem
{
    public float FreezeModifierWeight;
    public float PoisonModifierWeight;
    public float BurnModifierWeight;
    public float TransmogrifyModifierWeight;
    public GameActorCharmEffect CharmModifierEffect;
    public GameActorFireEffect FireModifierEffect;
    public GameActorFreezeEffect FreezeModifierEffect;
    public GameActorHealthEffect HealthModifierEffect;
    public GameActorSpeedEffect SpeedModifierEffect;
    public string TransmogTargetGuid;

    private void PostProcessBeamTick(BeamController beam, SpeculativeRigidbody hitRigidbody, float tickRate)
    {
    }
}

public class CheeseWheelItem : PassiveItem
{
    public float BossContactDamage;
    public GameObject TransformationVFX;

    private IEnumerator HandleDuration()
    {
        GameObject effect = Owner != null ? Owner.PlayEffectOnActor(TransformationVFX, Vector3.zero, true, false, false) : null;
        yield return null;
        if (effect != null)
        {
            SpawnManager.Despawn(effect);
        }
    }

    private void HandleRigidbodyCollision(CollisionData rigidbodyCollision)
    {
    }
}

public class ChestBrokenImprovementItem : PassiveItem
{
}

public class CompanionItem : PassiveItem
{
    public string CompanionGuid;
    public string DisplayName;
    public GameObject ExtantCompanion;
    public PlayerOrbitalItem OverridePlayerOrbitalItem;
    public bool BabyGoodMimicOrbitalOverridden;

    private void CreateCompanion(PlayerController owner)
    {
        AIActor prefab = EnemyDatabase.GetOrLoadByGuid(CompanionGuid);
        if (prefab == null)
        {
            return;
        }
        ExtantCompanion = UnityEngine.Object.Instantiate<GameObject>(prefab.gameObject, owner.transform.position, Quaternion.identity);
    }
}

public class ContentTeaserItem : PassiveItem
{
}

public class CoopPassiveItem : PassiveItem
{
}

public class DownwellBootsItem : PassiveItem
{
    public ExplosionData BlastBootsExplosion;
    public GameObject downwellAfterimage;
    private float m_cooldown;

    public override void Pickup(PlayerController player)
    {
        base.Pickup(player);
    }

    private void OnRollStarted(PlayerController player, Vector2 direction)
    {
    }
}

public class EnemyBulletSpeedItem : PassiveItem
{
    public float percentageSpeedReduction;
}

public class ExtraLifeItem : PassiveItem
{
    public enum ExtraLifeMode
    {
        DARK_SOULS,
    }

    public static GameObject LastActivatedBonfire;
    public ExtraLifeMode extraLifeMode;
    public GameObject BonfireSynergyBonfire;
    private static List<RoomHandler> s_bonfiredRooms = new List<RoomHandler>();

    private void Update()
    {
    }
}

public class GundromedaStrain : PassiveItem
{
    public float percentageHealthReduction;
}

public class GungeonEggItem : PassiveItem
{
    public string GudetamaGuid;
    public bool m_isBroken;
    public int m_numberElapsedFloors;

    public void HatchToDragun()
    {
    }

    private void CreateRewardItem()
    {
    }

    private void HandleTriggerCollision(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData)
    {
    }

    private bool IsPointOnFire(Vector2 testPos)
    {
        return false;
    }

    private IEnumerator HandleDelayedShards()
    {
        yield return null;
    }
}

public class KiPulseItem : PassiveItem
{
    public float DetectionRadius;
    public bool IsOnCooldown;
    private int m_activated;

    private void HandleRollFrame(PlayerController player)
    {
    }

    private IEnumerator Activate()
    {
        yield return null;
    }
}

public class KnifeShieldItem : PassiveItem
{
}

public class MachoBraceItem : PassiveItem
{
}

public class MetronomeItem : PassiveItem
{
}

public class MimicRingItem : PassiveItem
{
}

public class MimicToothNecklaceItem : PassiveItem
{
}

public class MulticompanionItem : PassiveItem
{
    public string CompanionGuid;
    private readonly List<GameObject> m_companions = new List<GameObject>();

    private void CreateNewCompanion(PlayerController owner)
    {
        AIActor prefab = EnemyDatabase.GetOrLoadByGuid(CompanionGuid);
        if (prefab == null)
        {
            return;
        }
        m_companions.Add(UnityEngine.Object.Instantiate<GameObject>(prefab.gameObject, owner.transform.position, Quaternion.identity));
    }
}

public class OnDamagedPassiveItem : PassiveItem
{
    public bool DoesDamageToEnemiesInRoom;
    public float DamageToEnemiesInRoom;
    public bool DoesEffectOnArmorLoss;

    private void PlayerTookDamage(float resultValue, float maxValue, CoreDamageTypes damageTypes, DamageCategory damageCategory, Vector2 damageDirection)
    {
    }
}

public class PassiveGooperItem : PassiveItem
{
    public enum Condition
    {
        OnDodgeRoll,
    }

    public class GooperSynergy
    {
        public GoopDefinition overrideGoopType;
    }

    public Condition condition;
    public bool IsDegooperator;
    public float goopRadius;
    public GoopDefinition goopType;
    public GooperSynergy[] Synergies;
    private GoopDefinition m_cachedGoopType;

    private void DoGoop()
    {
    }
}

public class PassiveReflectItem : PassiveItem
{
    public static void ReflectBullet(Projectile p, bool retargetReflectedBullet, GameActor newOwner, float minReflectedBulletSpeed, float scaleModifier, float damageModifier, float spread)
    {
        if (p == null)
        {
            return;
        }
        // Only the owner and shooter change in this stub, and the retarget, speed, scale, damage
        // and spread arguments are ignored, while the game's reflect also sends the bullet back
        // the other way.
        p.Owner = newOwner;
        p.Shooter = newOwner != null ? newOwner.specRigidbody : null;
    }

    public static int ReflectBulletsInRange(Vector2 centerPoint, float radius, bool retargetReflectedBullet, GameActor newOwner, float minReflectedBulletSpeed, float scaleModifier, float damageModifier, bool doPostProcessing)
    {
        int reflected = 0;
        List<Projectile> projectiles = new List<Projectile>(StaticReferenceManager.AllProjectiles);
        for (int i = 0; i < projectiles.Count; i++)
        {
            Projectile p = projectiles[i];
            if (p == null || Vector2.Distance((Vector2)p.transform.position, centerPoint) > radius)
            {
                continue;
            }
            ReflectBullet(p, retargetReflectedBullet, newOwner, minReflectedBulletSpeed, scaleModifier, damageModifier, 0f);
            reflected++;
            PlayerController player = newOwner as PlayerController;
            if (doPostProcessing && player != null)
            {
                SpawnManager.PoolManager.Remove(p.transform);
                player.CustomPostProcessProjectile(p, 1f);
            }
        }
        return reflected;
    }

    private void OnPreCollision(SpeculativeRigidbody myRigidbody, PixelCollider myCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherCollider)
    {
        if (Owner == null || Owner.spriteAnimator == null || !Owner.spriteAnimator.QueryInvulnerabilityFrame())
        {
            return;
        }
        Projectile p = otherRigidbody != null ? otherRigidbody.projectile : null;
        if (p == null)
        {
            return;
        }
        ReflectBullet(p, true, Owner, 0f, 1f, 1f, 0f);
    }
}

public class PuzzleBoxItem : PassiveItem
{
    public bool ShouldUseRitualEveryUse;
    public float DemonicRitualChance;
    public string DevilEnemyGuid;
    public string[] AdditionalEnemyGuids;
    public float MaxEnemiesToSpawn;

    private void CheckRitual(PlayerController player, bool isRitualUse)
    {
    }
}

public class RagePassiveItem : PassiveItem
{
    public GameObject instanceVFX;
    private PlayerController m_player;
    private bool m_isRaged;
    public GameObject OverheadVFX;

    private IEnumerator HandleRage()
    {
        yield return null;
    }

    private void HandleReceivedDamage(PlayerController player)
    {
    }
}

public class RatBootsItem : PassiveItem
{
    public tk2dSpriteAnimation RatAnimationLibrary;
}

public class RatPackItem : PassiveItem
{
    private void EatBullet(Projectile p)
    {
    }
}

public class RingOfResourcefulRatItem : PassiveItem
{
}

public class RobotArmItem : PassiveItem
{
    // Picking up the arm marks the piece as discovered (the flag read the plug-in reroutes per player).
    public override void Pickup(PlayerController player)
    {
        if (!GameStatsManager.Instance.GetFlag(GungeonFlags.DISCOVERED_ROBOT_ARM_PIECE))
            GameStatsManager.Instance.SetFlag(GungeonFlags.DISCOVERED_ROBOT_ARM_PIECE, true);
        base.Pickup(player);
    }
}

public class RobotArmBalloonsItem : PassiveItem
{
    public GameObject BalloonAttachPrefab;

    public override void Pickup(PlayerController player)
    {
        base.Pickup(player);
    }

    public void AttachBalloonToGameActor(GameActor target)
    {
    }
}

public class RobotUnlockTelevisionItem : PassiveItem
{
}

public class SevenLeafCloverItem : PassiveItem
{
    public override void Pickup(PlayerController player)
    {
        base.Pickup(player);
    }

    public override DebrisObject Drop(PlayerController player)
    {
        return base.Drop(player);
    }

    private void OnDestroy()
    {
    }
}

public class SpecialKeyItem : PassiveItem
{
    public enum SpecialKeyType
    {
        BOSS_KEY,
        RESOURCEFUL_RAT_LAIR,
    }

    public SpecialKeyType keyType;
}

public class SpikedArmorItem : PassiveItem
{
    public bool HasIgniteSynergy;
    public CustomSynergyType RequiredSynergy;
    public GameActorFireEffect IgniteEffect;

    private void HandleRigidbodyCollision(CollisionData rigidbodyCollision)
    {
    }
}

public class SunglassesItem : PassiveItem
{
    private void Update()
    {
    }
}

public class SuperhotItem : PassiveItem
{
    private void Update()
    {
        if (m_pickedUp)
        {
            // Holds the time-scale multiplier at 1 whenever the item is picked up, while the
            // game's item slows time when the player stands still.
            BraveTime.SetTimeScaleMultiplier(1f, gameObject);
        }
    }
}

public class TableFlipItem : PassiveItem
{
    public bool TableStunsEnemies;
    public float ChanceToStun;
    public float StunDuration;
    public float StunRadius;
    public bool StunsAllEnemiesInRoom;
    public bool TableHeat;
    public float TableHeatDuration;
    public float TableHeatRadius;
    public float TableHeatSynergyRadius;
    public GameActorEffect TableHeatEffect;
    public GameActorEffect TableHeatSynergyEffect;

    private void DoEffect(FlippableCover obj)
    {
    }

    private IEnumerator HandleTimeSlowDuration()
    {
        yield return null;
    }

    private void HandleStunEffect()
    {
    }

    private void HandleHeatEffects(FlippableCover table)
    {
    }

    private void HandleRageEffect()
    {
    }

    private void InternalForceBlank()
    {
    }

    private void HandleTableFlocking(FlippableCover table)
    {
    }
}

public class WingsItem : PassiveItem
{
    public bool IsCatThrone;
    public GameActorEffect CatCharmEffect;
    public List<string> CatThroneCharmGuids = new List<string>();
    public GoopDefinition RollGoop;
    public float RollGoopRadius;

    private void Update()
    {
    }

    private void DoGoop()
    {
    }
}

public class YellowChamberItem : PassiveItem
{
    public float ChanceToHappen;
    public GameActorEffect CharmEffect;
    public GameObject EraseVFX;
    private PlayerController m_player;

    private void OnEnteredCombat()
    {
    }

    private IEnumerator DelayedDestroyEnemy(AIActor enemy, tk2dSpriteAnimator vfxAnimator)
    {
        yield return null;
    }
}

public class Bloodthirst : BraveBehaviour
{
    private int m_currentNumKills;
    private int m_currentNumKillsRequired;
    private PlayerController m_player;

    private void HandlePostRigidbodyMovement(SpeculativeRigidbody inRigidbody, Vector2 unitDelta, IntVector2 pixelDelta)
    {
    }
}

public class BloodthirstSettings
{
    public int NumKillsAddedPerHealthGained;
    public int NumKillsRequiredCap;
    public float Radius;
    public float DamagePerSecond;
}

public class AuraItem : PassiveItem
{
    public float AuraRadius;
    public float DamagePerSecond;
    public bool DamageFallsOffInRadius;
    public CoreDamageTypes damageTypes;

    private void DoAura()
    {
    }

    private float GetRangeMultiplier()
    {
        return 1f;
    }

    private float GetDamageMultiplier()
    {
        return 1f;
    }
}
