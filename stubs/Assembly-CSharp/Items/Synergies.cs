// Stand-in for the game's assembly (Assembly-CSharp): synergies and their processors.
// Plain types holding state; no game logic. Members are written from their callers in the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

/// <summary>
/// Synergy entries and processor components keep their settings as fields and react to nothing. The
/// only processor with a working body spawns its companion from the enemy database at the owner's
/// position and keeps it in m_extantCompanion. It stops quietly when the GUID has no prefab.
/// </summary>
public class AdvancedSynergyEntry
{
    public string NameKey;
    public SynergyEntry.SynergyActivation ActivationStatus;
    public List<int> MandatoryGunIDs = new List<int>();
    public List<int> MandatoryItemIDs = new List<int>();
    public List<int> OptionalGunIDs = new List<int>();
    public List<int> OptionalItemIDs = new List<int>();

    /// <summary>
    /// Always false here, whatever either player holds, unlike the real class, whose answer depends
    /// on the player's guns and items.
    /// </summary>
    public bool SynergyIsActive(PlayerController p, PlayerController unusedPlayer)
    {
        return false;
    }
}

public class AdvancedSynergyDatabase
{
    public AdvancedSynergyEntry[] synergies = new AdvancedSynergyEntry[0];
}

public class AmbientProjectileSynergyProcessor : BraveBehaviour
{
    private Gun m_gun;

    private void Update()
    {
    }
}

public class AuraSynergyProcessor : BraveBehaviour
{
    public CustomSynergyType RequiredSynergy;
    public bool TriggeredOnReload;
    public bool HasOverrideDuration;
    public float OverrideDuration;
    public float AuraRadius;
    public bool DoPoison;
    public GameActorEffect PoisonEffect;
    public bool DoFreeze;
    public GameActorEffect FreezeEffect;
    public bool DoBurn;
    public GameActorEffect FireEffect;
    public bool DoCharm;
    public GameActorEffect CharmEffect;
    public bool DoSlow;
    public GameActorEffect SpeedEffect;
    public bool DoStun;
    public float StunDuration;

    private void HandleReload(PlayerController player, Gun gun, bool manual)
    {
    }
}

public class BarrageSynergyProcessor : BraveBehaviour
{
    public BarrageModule Barrage;
    private Gun m_gun;

    private void DoAmbientTargetedBarrage(PlayerController player)
    {
    }
}

public class CompanionSynergyProcessor : BraveBehaviour
{
    public string CompanionGuid;
    private GameObject m_extantCompanion;

    private void CreateCompanion(PlayerController owner)
    {
        AIActor prefab = EnemyDatabase.GetOrLoadByGuid(CompanionGuid);
        if (prefab == null)
        {
            return;
        }
        m_extantCompanion = UnityEngine.Object.Instantiate<GameObject>(prefab.gameObject, owner.transform.position, Quaternion.identity);
    }
}

public class DodgeRollSynergyProcessor : BraveBehaviour
{
    public bool LeavesGoopTrail;
    public CustomSynergyType GoopTrailRequiredSynergy;
    public GoopDefinition GoopTrailGoop;
    public float GoopTrailRadius;
    private PassiveItem m_item;
    private PlayerController m_player;

    private void HandleRollFrame(PlayerController player)
    {
    }
}

public class DualWieldSynergyProcessor : BraveBehaviour
{
    private Gun m_gun;
    private PlayerController m_cachedPlayer;

    private void CheckStatus()
    {
    }
}

public class GooperSynergyProcessor : BraveBehaviour
{
    public GoopDefinition goopDefinition;
    public float goopRadius;
    private PlayerController m_player;
    private PassiveItem m_item;

    private void HandleRollFrame(PlayerController player)
    {
    }
}

public class HoveringGunSynergyProcessor : BraveBehaviour
{
    private List<HoveringGunController> m_hovers = new List<HoveringGunController>();

    private void Enable(int index)
    {
    }
}

public class ModifyBeamSynergyProcessor : BraveBehaviour
{
    public bool AddsFreezeEffect;
    public GameActorFreezeEffect FreezeEffect;
}

public class ModifyProjectileSynergyProcessor : BraveBehaviour
{
    public bool Dejams;
    public bool AddsFreeze;
    public GameActorFreezeEffect FreezeEffect;
    public bool AddsPoison;
    public GameActorHealthEffect PoisonEffect;
    public bool AddsFire;
    public GameActorFireEffect FireEffect;

    private void DejamEnemy(Projectile p, SpeculativeRigidbody enemy, bool fatal)
    {
    }
}

public class OnActiveItemUsedSynergyProcessor : BraveBehaviour
{
    private List<HoveringGunController> m_hovers = new List<HoveringGunController>();

    private void EnableHoveringGun(int index)
    {
    }
}

public class OnKilledEnemySynergyProcessor : BraveBehaviour
{
    public CustomSynergyType SynergyToCheck;
    public bool TriggersEvenOnJustDamagedEnemy;
    public bool UsesCooldown;
    public float Cooldown;
    public bool DoesRadialBurst;
    public RadialBurstInterface RadialBurst;
    public bool DoesRadialSlow;
    public RadialSlowInterface RadialSlow;
    public bool AddsDroppedCurrency;
    public int MinCurrency;
    public int MaxCurrency;
    public bool SpawnsObject;
    public GameObject ObjectToSpawn;
    private float m_lastActiveTime;

    private void HandleHitEnemy(Projectile p, SpeculativeRigidbody enemy, bool fatal)
    {
    }
}

public class OrbitalSynergyProcessor : BraveBehaviour
{
    public PlayerOrbital OrbitalPrefab;
    public PlayerOrbitalFollower OrbitalFollowerPrefab;
    private GameObject m_extantOrbital;
}

public class ShootVolleyFromObjectSynergyProcessor : BraveBehaviour
{
    private PlayerController m_player;

    private void Update()
    {
    }
}
public enum CustomSynergyType
{
    PSIONIC_DECOY,
    NANOMACHINES,
    EXALTATION,
    DOUBLE_TELEPORTER,
}

public class SynergyEntry
{
    public enum SynergyActivation
    {
        INACTIVE,
        DEMOTED,
    }
}

public class TransformGunSynergyProcessor : BraveBehaviour
{
    public int NonSynergyGunId;
    public int SynergyGunId;
}
