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

    // A companion being pet keeps to its petter while the petter is near, instead of following
    // (the petting reads the plug-in's pet rewrite finds).
    public override BehaviorResult Update()
    {
        CompanionController companion = m_aiActor ? m_aiActor.GetComponent<CompanionController>() : null;
        if (companion == null || !companion.IsBeingPet) return BehaviorResult.Continue;
        Vector2 petterCenter = companion.m_pettingDoer.specRigidbody.UnitCenter;
        return Vector2.Distance(petterCenter, m_aiActor.CenterPosition) < 2f ? BehaviorResult.RunContinuous : BehaviorResult.Continue;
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

    /// <summary>
    /// Empty here, so m_currentTarget is never set in this stub, while the game's orbital picks an
    /// enemy to aim at.
    /// </summary>
    private void AcquireTarget()
    {
    }

    // A shot hitting the orbital damages the enemies near it in the owner's room (the room query the
    // plug-in's rewrite reroutes).
    private void HandleRigidbodyCollision(CollisionData rigidbodyCollision)
    {
        if (!DamagesEnemiesOnShot || m_owner == null || m_owner.CurrentRoom == null) return;
        m_owner.CurrentRoom.ApplyActionToNearbyEnemies((Vector2)transform.position, 3f, (enemy, distance) =>
            enemy.healthHaver.ApplyDamage(DamageToEnemiesOnShot, Vector2.zero, "orbital", CoreDamageTypes.None, DamageCategory.Normal, false, null, false));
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
