// Stand-in for the game's assembly (Assembly-CSharp): active items and the objects they throw or spawn.
// Plain types holding state; no game logic. Members are written from their callers in the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

public class ActiveShieldItem : PlayerItem
{
    public float MaxShieldTime;

    private void PreventBulletCollisions(SpeculativeRigidbody myRigidbody, PixelCollider myPixelCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherPixelCollider)
    {
    }

    /// <summary>
    /// Empty here: using the item has no effect in this stub, unlike the game's item, which applies
    /// its effect on use.
    /// </summary>
    protected override void DoEffect(PlayerController user)
    {
    }

    private void DoActiveEffect(PlayerController user)
    {
    }
}

public class ActiveSummonItem : PlayerItem
{
    public float Lifespan;
    private GameObject m_extantCompanion;
    public string CompanionGuid;

    /// <summary>
    /// Always true in this stub, with no check of the user or the item's state. The game's override
    /// can refuse use.
    /// </summary>
    public override bool CanBeUsed(PlayerController user)
    {
        return true;
    }

    private IEnumerator HandleLifespan(GameObject summonedObject, PlayerController owner)
    {
        // Yields one frame and ends, so it neither waits out Lifespan nor removes the summon, as
        // the game's routine does.
        yield return null;
    }

    private void DestroyCompanion()
    {
    }

    private void CreateCompanion(PlayerController owner)
    {
        AIActor prefab = EnemyDatabase.GetOrLoadByGuid(CompanionGuid);
        if (prefab == null)
        {
            return;
        }
        if (m_extantCompanion == null)
        {
            m_extantCompanion = UnityEngine.Object.Instantiate<GameObject>(prefab.gameObject, owner.transform.position, Quaternion.identity);
        }
        else
        {
            Vector3 position = m_extantCompanion.transform.position;
            UnityEngine.Object.Destroy(m_extantCompanion);
            m_extantCompanion = UnityEngine.Object.Instantiate<GameObject>(prefab.gameObject, position, Quaternion.identity);
        }
    }
}

public class AffectEnemiesInRadiusItem : PlayerItem
{
    public float EffectRadius;

    protected override void DoEffect(PlayerController user)
    {
    }
}

public class RadialCharmItem : AffectEnemiesInRadiusItem
{
    public bool DoCharm;
    public GameActorCharmEffect CharmEffect;
    public GameObject OnTargetEffectVFX;
    public bool HasProjectileSynergy;
    public CustomSynergyType ProjectileSynergyRequired;
    public ProjectileVolleyData SynergyVolley;
}

public class AffectEnemiesInRoomItem : PlayerItem
{
    protected override void DoEffect(PlayerController user)
    {
    }
}

public class ShrinkEnemiesInRoomItem : AffectEnemiesInRoomItem
{
    public bool AffectsBosses;
    public bool DepixelatesTargets;
    public float DamageMultiplier;
    public Vector2 TargetScale;
    public float ShrinkTime;
    public float HoldTime;
    public float RegrowTime;
}

public class BombCompanionAppItem : PlayerItem
{
    // The user's projectiles in flight die in the air (the call the plug-in's rewrite reroutes).
    protected override void DoEffect(PlayerController user)
    {
        foreach (Projectile p in new List<Projectile>(StaticReferenceManager.AllProjectiles))
            if (p != null && p.Owner == user) p.DieInAir(false, true, true, false);
    }
}

public class CardboardBoxItem : PlayerItem
{
    public GameObject prefabToAttachToPlayer;

    protected override void DoEffect(PlayerController user)
    {
        user.RegisterAttachedObject(prefabToAttachToPlayer, string.Empty, 0f);
    }

    private bool CanAnyBossSee(PlayerController user)
    {
        return false;
    }
}

public class ChestTeleporterItem : PlayerItem
{
    public GameObject TeleportVFX;
    private List<CachedChestData> m_chestos = new List<CachedChestData>();
    private bool m_isSpawning;

    public static RoomHandler FindBossFoyer()
    {
        return null;
    }

    protected override void DoEffect(PlayerController user)
    {
    }

    private void HandleNewFloorLoaded(PlayerController player)
    {
    }

    private IEnumerator LaunchChestSpawns()
    {
        yield return null;
    }

    public override void MidGameDeserialize(List<object> data)
    {
        m_chestos.Clear();
        foreach (object entry in data)
        {
            m_chestos.Add(new CachedChestData((string)entry));
        }
    }
}

public class ConsumableStealthItem : PlayerItem
{
}

public class CorpseExplodeActiveItem : PlayerItem
{
    public ExplosionData CorpseExplosionData;
    public GameObject ShieldForCrisisStoneSynergy;

    protected override void DoEffect(PlayerController user)
    {
    }
}

public class DamageEnemiesInRadiusItem : PlayerItem
{
    public float EffectRadius;
    public float Damage;
    public bool PreventsReinforcements;
    public GameObject OnTargetEffectVFX;

    protected override void DoEffect(PlayerController user)
    {
    }
}

public class DirectionalAttackActiveItem : PlayerItem
{
    public bool doesBarrage;
    public int BarrageColumns;
    public float barrageRadius;
    public float delayBetweenStrikes;
    public float startDistance;
    public float attackLength;
    public float initialWidth;
    public float finalWidth;
    public ExplosionData barrageExplosionData;
    public bool doesGoop;
    public GoopDefinition goopDefinition;
    private bool m_isDoingBarrage;

    private void DoActiveEffect(PlayerController user)
    {
    }
}

public class EmptyBottleItem : PlayerItem
{
    public enum EmptyBottleContents
    {
        SOULS,
    }

    public EmptyBottleContents Contents;
    public float SoulDamage;
    public GameObject OnBurstDamageVFX;

    public override bool CanBeUsed(PlayerController user)
    {
        return true;
    }

    private bool BottleFullCanBeConsumed(PlayerController user)
    {
        return false;
    }

    protected override void DoEffect(PlayerController user)
    {
    }
}

public class EscapeRopeItem : PlayerItem
{
    protected override void DoEffect(PlayerController user)
    {
    }
}

public class FoldingTableItem : PlayerItem
{
    public FlippableCover TableToSpawn;

    protected override void DoEffect(PlayerController user)
    {
    }
}

public class FortuneFavorItem : PlayerItem
{
    public float duration;
    public float pushRadius;
    public float secondRadius;
    public float finalRadius;
    public float pushStrength;

    protected override void DoEffect(PlayerController user)
    {
    }
}

public class GrapplingHookItem : PlayerItem
{
    public float DamageToEnemies;
    public float EnemyKnockbackForce;
}

public class HealPlayerItem : PlayerItem
{
    public float healingAmount;
    public bool HealsBothPlayers;
    public bool DoesRevive;
    public bool HasHealingSynergy;
    public bool ProvidesTemporaryDamageBuff;
    public bool IsOrange;

    protected override void DoEffect(PlayerController user)
    {
    }
}

public class IronCoinItem : PlayerItem
{
    public GameObject OnUsedVFX;

    protected override void DoEffect(PlayerController user)
    {
    }

    private IEnumerator SlaughterRoom(RoomHandler room)
    {
        yield return null;
    }
}

public class JetpackItem : PlayerItem
{
    private GameObject instanceJetpack;
    public GameObject prefabToAttachToPlayer;
    private tk2dSprite instanceJetpackSprite;

    private void Update()
    {
    }

    private void DoActiveEffect(PlayerController user)
    {
    }
}

public class MagazineRackItem : PlayerItem
{
    public GameObject MagazineRackPrefab;
    private GameObject m_instanceRack;

    protected override void DoEffect(PlayerController user)
    {
    }
}

public class MonsterBallItem : PlayerItem
{
    public GameActorCharmEffect CharmEffect;
    private bool m_containsEnemy;
    private string m_storedEnemyGuid;

    private void HandleTossedBallGrounded(DebrisObject obj)
    {
    }

    private void HandleActiveTossedBallGrounded(DebrisObject obj)
    {
    }
}

public class PaydayDrillItem : PlayerItem
{
    public GameObject DrillVFXPrefab;
    public VFXPool DisappearDrillPoof;
    public PrototypeDungeonRoom GenericFallbackCombatRoom;
    private static readonly string[] c_rewardRoomObjects = new string[0];
    private bool m_inEffect;
    private Vector3 m_baseChestOffset;
    private Vector3 m_largeChestOffset;

    protected override void DoEffect(PlayerController user)
    {
    }

    public override bool CanBeUsed(PlayerController user)
    {
        return true;
    }

    // The drilled chest's room grows into the combat room: the user's input is held while the room expands,
    // then given back (the player, input and warp calls the plug-in's drill rewrite hands to every participant).
    private IEnumerator HandleSeamlessTransitionToCombatRoom(RoomHandler sourceRoom, Chest sourceChest)
    {
        PlayerController player = GameManager.Instance.BestActivePlayer;
        player.SetInputOverride("drill");
        yield return null;
        ExpandRoom(sourceRoom);
        player.ClearInputOverride("drill");
    }

    // Without room to grow, the user is faded out, warped to the fallback combat room's spot (here the
    // source room's centre) with the camera held there, and faded back in.
    private IEnumerator HandleTransitionToFallbackCombatRoom(RoomHandler sourceRoom, Chest sourceChest)
    {
        PlayerController player = GameManager.Instance.BestActivePlayer;
        player.SetInputOverride("drill");
        Pixelator.Instance.FadeToColor(0.25f, Color.black, false, 0f);
        yield return null;
        Vector2 target = sourceRoom.GetCenterCell().ToVector2();
        player.WarpToPoint(target, false, false);
        GameManager.Instance.MainCameraController.SetManualControl(true, false);
        GameManager.Instance.MainCameraController.OverridePosition = target;
        Pixelator.Instance.FadeToColor(0.25f, Color.black, true, 0f);
        player.ClearInputOverride("drill");
    }

    private void ExpandRoom(RoomHandler room)
    {
    }

    private void ShrinkRoom(RoomHandler room)
    {
    }

    private void MoveObjectBetweenRooms(Transform foundObject, RoomHandler fromRoom, RoomHandler toRoom)
    {
    }
}

public class ReflectShieldPlayerItem : PlayerItem
{
    private void OnPreCollision(SpeculativeRigidbody myRigidbody, PixelCollider myCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherCollider)
    {
    }
}

public class RelodestoneItem : PlayerItem
{
    public float duration;
    public float EffectRadius;
    public float GravitationalForce;

    protected override void DoEffect(PlayerController user)
    {
    }

    private void OnItemSwitched(PlayerController user)
    {
    }

    private void OnPreDrop(PlayerController user)
    {
    }
}

public class RemoteMineItem : PlayerItem
{
    public GameObject objectToSpawn;
    private RemoteMineController m_extantEffect;

    private void DoActiveEffect(PlayerController user)
    {
    }
}

public class SenseOfDirectionItem : PlayerItem
{
    public GameObject arrowVFX;

    /// <summary>
    /// Always an empty list here; the game's version returns the chain of rooms from origin to
    /// target.
    /// </summary>
    public static List<RoomHandler> FindPathBetweenNodes(RoomHandler origin, RoomHandler target, List<RoomHandler> allRooms)
    {
        return new List<RoomHandler>();
    }

    protected override void DoEffect(PlayerController user)
    {
    }
}

public class SpawnObjectPlayerItem : PlayerItem
{
    public GameObject objectToSpawn;
    public GameObject SynergyObjectToSpawn;
    public GameObject spawnedPlayerObject;
    public string enemyGuidToSpawn;
    public float tossForce;
    public bool IsCigarettes;
    public bool IsKageBunshinItem;
    public bool SpawnRadialCopies;
    public bool HasOverrideSynergyItem;
    public bool RequireEnemiesInRoom;

    public override bool CanBeUsed(PlayerController user)
    {
        return true;
    }

    protected void DoSpawn(PlayerController user, float angleFromAim)
    {
    }

    protected override void DoEffect(PlayerController user)
    {
        DoSpawn(user, 0f);
    }
}

public class SpiceItem : PlayerItem
{
    protected override void DoEffect(PlayerController user)
    {
    }
}

public class SupplyDropItem : PlayerItem
{
    public GenericLootTable itemTableToUse;
    public CustomSynergyType improvementSynergy;
    public GenericLootTable synergyItemTableToUse01;
    public GenericLootTable synergyItemTableToUse02;

    protected override void DoEffect(PlayerController user)
    {
    }
}

public class TargetedAttackPlayerItem : PlayerItem
{
    public ExplosionData strikeExplosionData;
    public float maxDistance;
    public bool doesGoop;
    public GoopDefinition goopDefinition;
    public float goopRadius;
    public bool TransmogrifySurvivors;
    public float TransmogrifyChance;
    public float TransmogrifyRadius;
    public string TransmogrifyTargetGuid;
    private tk2dBaseSprite m_extantReticleQuad;

    private void DoActiveEffect(PlayerController user)
    {
    }
}

public class TeleporterPrototypeItem : PlayerItem
{
    public float ChanceToGoToNextFloor;
    public float ChanceToGoToEyeballRoom;
    public float ChanceToGoToSpecialRoom;
    public float ChanceToGoToBossFoyer;
    public float ChanceToGoToSecretFloor;

    private void PlayTeleporterEffect(PlayerController p)
    {
    }

    private void TelefragRandomEnemy(RoomHandler room)
    {
    }

    private void TelefragRoom(RoomHandler room)
    {
    }

    protected override void DoEffect(PlayerController user)
    {
    }
}

public class CigaretteItem : BraveBehaviour
{
    public GameObject smokeSystem;

    private void OnBounced(DebrisObject obj)
    {
    }
}

public class ThrownGoopItem : BraveBehaviour
{
    public GoopDefinition goop;
    public float goopRadius;

    private void OnBounced(DebrisObject obj)
    {
    }
}

public class StunEnemiesInRoomItem : BraveBehaviour
{
    public float StunDuration;
    public bool DoChaffParticles;
    public bool AllowStealing;

    private void OnHitGround(DebrisObject obj)
    {
    }
}

public class EmergencyCrateController : BraveBehaviour
{
    public GenericLootTable gunTable;

    public void Trigger(Vector3 startingVelocity, Vector3 startingPosition, RoomHandler room, bool usesGunTable)
    {
    }
}

public class InputGuidedProjectile : Projectile
{
    public float dumbfireTime;
    public float m_dumbfireTimer;
    public float trackingSpeed;

    protected void Move()
    {
    }
}

public class RadialSlowItem : AffectEnemiesInRadiusItem
{
    public float EffectTime;
    public float InTime;
    public float HoldTime;
    public float OutTime;
    public float MaxTimeModifier;
}

public class SilencerItem : PlayerItem
{
}
