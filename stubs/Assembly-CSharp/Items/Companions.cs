// Stand-in for the game's assembly (Assembly-CSharp): companions and orbitals.
// Plain types holding state; no game logic. Members are written from their callers in the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

public class PlayerOrbitalItem : PassiveItem
{
    public PlayerOrbital OrbitalPrefab;
    public GameObject UpgradeOrbitalPrefab;
    private GameObject m_extantOrbital;
    private bool m_synergyUpgradeActive;
}

public class IounStoneOrbitalItem : PlayerOrbitalItem
{
    public enum IounStoneIdentifier
    {
        GARLIC,
    }

    public IounStoneIdentifier Identifier;
    public GameActorEffect DefaultFreezeEffect;
    public bool SynergyCharmsEnemiesOnDamage;
    public GameActorCharmEffect CharmEffect;

    private void OwnerHitByProjectile(Projectile incomingProjectile, PlayerController player)
    {
    }
}

public class CompanionFollowPlayerBehavior : BehaviorBase
{
    public bool DisableInCombat;

    public override BehaviorResult Update()
    {
        return BehaviorResult.Continue;
    }
}

public class PlayerOrbital : BraveBehaviour, IPlayerOrbital
{
    public enum SpecialOrbitalIdentifier
    {
        CheeseWheel,
    }

    public SpecialOrbitalIdentifier SpecialID;
    public PlayerOrbitalItem SourceItem;
    public float orbitDegreesPerSecond;
    public bool shouldRotate;
    public Projectile shootProjectile;
    public bool ExplodesOnTriggerCollision;
    public ExplosionData TriggerExplosionData;
    public bool DamagesEnemiesOnShot;
    public float DamageToEnemiesOnShot;
    private PlayerController m_owner;
    private AIActor m_currentTarget;
    private float m_retargetTimer;
    private GameObject m_luteOverheadVfx;
    private float m_lastExplosionTime;
    private float m_damageOnShotCooldown;

    public PlayerController Owner
    {
        get { return m_owner; }
    }

    public void DecoupleBabyDragun()
    {
    }

    private void AcquireTarget()
    {
    }

    private void HandleRigidbodyCollision(CollisionData rigidbodyCollision)
    {
    }

    private void HandleTriggerCollisionExplosion(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData)
    {
    }

    private void OnDestroy()
    {
    }

    public Transform GetTransform()
    {
        return transform;
    }
}

public class PlayerOrbitalFollower : BraveBehaviour, IPlayerOrbital
{
    public float BlankRadius;
    private PlayerController m_owner;
    private AIActor m_currentTarget;
    private float m_retargetTimer;

    private void AcquireTarget()
    {
    }

    private void DoMicroBlank()
    {
    }

    public Transform GetTransform()
    {
        return transform;
    }
}

public class MultiTemporaryOrbitalLayer
{
    public float collisionDamage;
    private PlayerController m_player;

    private void HandleCollision(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData)
    {
    }
}
public interface IPlayerOrbital
{
    Transform GetTransform();
}
