// Stand-in for the game's assembly (Assembly-CSharp): status effects. Plain types holding state; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GameActorEffect
{
    public bool PlaysVFXOnActor;
    public bool AppliesDeathTint;
    public Color DeathTintColor;
    public string effectIdentifier;
    public bool AffectsPlayers;
    public float AffectsEnemies;
    public int resistanceType;
    public int stackMode;
    public float duration;
    public float maxStackedDuration;
    public Color TintColor;
    public Color OutlineTintColor;
    public GameObject OverheadVFX;
    public virtual void OnEffectApplied(GameActor actor, RuntimeGameActorEffectData effectData, float partialAmount = 1f) { }
    public virtual void OnEffectRemoved(GameActor actor, RuntimeGameActorEffectData effectData) { }
    public virtual void EffectTick(GameActor actor, RuntimeGameActorEffectData effectData) { }

    protected void DestroyCrystalObjects(RuntimeGameActorEffectData effectData)
    {
        if (effectData == null || effectData.vfxObjects == null) return;
        foreach (Tuple<GameObject, float> vfx in effectData.vfxObjects)
            if (vfx.First != null) UnityEngine.Object.Destroy(vfx.First);
        effectData.vfxObjects = null;
    }

    public bool AppliesTint;
    public bool AppliesOutlineTint;



    public List<GameObject> FreezeCrystals = new List<GameObject>();
    public List<GameObject> CheeseCrystals = new List<GameObject>();
}

public class GameActorHealthEffect : GameActorEffect
{
    public float DamagePerSecondToEnemies;
    public float ignitesGoops;

    public override void EffectTick(GameActor actor, RuntimeGameActorEffectData effectData) { }
}

public class GameActorFireEffect : GameActorHealthEffect
{
    public bool IsGreenFire;
    public List<GameObject> FlameVfx = new List<GameObject>();
    public float flameNumPerSquareUnit;

    public Vector2 flameBuffer;
    public float flameFpsVariation;
    public float flameMoveChance;
}

public class GameActorSpeedEffect : GameActorEffect
{
    public float SpeedMultiplier;
    public float CooldownMultiplier;
    public float OnlyAffectPlayerWhenGrounded;
}

public class GameActorFreezeEffect : GameActorSpeedEffect
{
    public float FreezeAmount;

    public float UnfreezeDamagePercent;
    public int crystalNum;
    public int crystalRot;
    public Vector2 crystalVariation;
    public float debrisMinForce;
    public float debrisMaxForce;
    public float debrisAngleVariance;
    public VFXPool vfxExplosion;


    // A frozen actor that dies plays the shatter sound (the closure below).
    public override void OnEffectApplied(GameActor actor, RuntimeGameActorEffectData effectData, float partialAmount = 1f)
    {
        OnEffectAppliedClosure closure = new OnEffectAppliedClosure { actor = actor };
        if (actor != null && actor.healthHaver != null) actor.healthHaver.OnPreDeath += closure.OnPreDeath;
    }
    // The old compiler's closure class of OnEffectApplied (CompilerName.cs).
    [CompilerName("<OnEffectApplied>c__AnonStorey0")]
    private sealed class OnEffectAppliedClosure
    {
        internal GameActor actor;

        [CompilerName("<>m__1")]
        internal void OnPreDeath(Vector2 finalDirection)
        {
            AkSoundEngine.PostEvent("Play_freeze_shatter", actor.gameObject);
        }
    }
    public override void OnEffectRemoved(GameActor actor, RuntimeGameActorEffectData effectData) { }
    // Crystals are spawned once per effect data (one SpawnVFX call) and kept in effectData.vfxObjects.
    public override void EffectTick(GameActor actor, RuntimeGameActorEffectData effectData)
    {
        if (actor == null || effectData == null || effectData.vfxObjects != null || FreezeCrystals.Count == 0) return;
        effectData.vfxObjects = new List<Tuple<GameObject, float>>();
        for (int i = 0; i < crystalNum; i++)
        {
            GameObject crystal = SpawnManager.SpawnVFX(FreezeCrystals[i % FreezeCrystals.Count], actor.transform.position, Quaternion.identity, true);
            effectData.vfxObjects.Add(new Tuple<GameObject, float>(crystal, 0f));
        }
    }
    public void DestroyCrystals(RuntimeGameActorEffectData effectData) { DestroyCrystalObjects(effectData); }
}

public class GameActorCheeseEffect : GameActorSpeedEffect
{
    public float CheeseAmount;
    public float CheeseGoopRadius;

    public GoopDefinition CheeseGoop;
    public int crystalNum;
    public int crystalRot;
    public Vector2 crystalVariation;
    public float debrisMinForce;
    public float debrisMaxForce;
    public float debrisAngleVariance;
    public VFXPool vfxExplosion;

    // Crystals are spawned once per effect data (one SpawnVFX call) and kept in effectData.vfxObjects.
    public override void EffectTick(GameActor actor, RuntimeGameActorEffectData effectData)
    {
        if (actor == null || effectData == null || effectData.vfxObjects != null || CheeseCrystals.Count == 0) return;
        effectData.vfxObjects = new List<Tuple<GameObject, float>>();
        for (int i = 0; i < crystalNum; i++)
        {
            GameObject crystal = SpawnManager.SpawnVFX(CheeseCrystals[i % CheeseCrystals.Count], actor.transform.position, Quaternion.identity, true);
            effectData.vfxObjects.Add(new Tuple<GameObject, float>(crystal, 0f));
        }
    }
    public void DestroyCrystals(RuntimeGameActorEffectData effectData) { DestroyCrystalObjects(effectData); }
}

public class GameActorCharmEffect : GameActorEffect
{
    // The charmed actor plays the charm sound (the sound call the plug-in's audio rewrite finds).
    public override void OnEffectApplied(GameActor actor, RuntimeGameActorEffectData effectData, float partialAmount = 1f)
    {
        // The stub only posts the sound. In the game a charm also turns the enemy to fight on the
        // player's side.
        AkSoundEngine.PostEvent("Play_charm", actor.gameObject);
    }
}

public class GameActorBleedEffect : GameActorEffect
{
}

public class AIActorDebuffEffect : GameActorEffect
{
}

public class RuntimeGameActorEffectData
{
    public List<Tuple<GameObject, float>> vfxObjects = new List<Tuple<GameObject, float>>();

    public GameObject instanceOverheadVFX;
    public GameActor actor;
}

public class AppliedEffectBase : BraveBehaviour
{
}

public class KnifeShieldEffect : BraveBehaviour
{
    private void HandleCollision(SpeculativeRigidbody otherRigidbody)
    {
        if (otherRigidbody == null) return;
        if (otherRigidbody.projectile != null)
        {
            otherRigidbody.projectile.DieInAir(false, true, true, false);
            return;
        }
        if (otherRigidbody.healthHaver != null)
            otherRigidbody.healthHaver.ApplyDamage(5f, Vector2.zero, "Knife Shield", CoreDamageTypes.None, DamageCategory.Normal, false, null, false);
    }
    public PlayerController m_player;
    public void DestroyKnife(SpeculativeRigidbody arg0) { }

    private void OnPreCollision(SpeculativeRigidbody myRigidbody, PixelCollider myPixelCollider, SpeculativeRigidbody otherRigidbody, PixelCollider otherPixelCollider) { }
}

public class StrafeBleedBuff : BraveBehaviour
{
    public void Initialize(AppliedEffectBase arg0) { }
    public void DoEffect() { }
    public virtual void OnDestroy() { }
}

public class StickyGrenadeBuff : BraveBehaviour
{
    public void Initialize(AppliedEffectBase arg0) { }
    public void DoEffect() { }
    public virtual void OnDestroy() { }
}

public class ThreeWishesBuff : BraveBehaviour
{
    public void AddSelfToTarget() { }
    public IEnumerator DelayedDamage() { yield break; }
}

public class TetrisBuff : BraveBehaviour
{
    public void Initialize(IntVector2 arg0) { }
    public IEnumerator ApplyModification() { yield break; }
}

public class HealthModificationBuff : BraveBehaviour
{
    public void Initialize(IntVector2 arg0) { }
    public IEnumerator ApplyModification() { yield break; }
}

public class DelayedExplosiveBuff : BraveBehaviour
{
    public void Initialize(IntVector2 arg0) { }
    public IEnumerator ApplyModification() { yield break; }
}

public class FakeGameActorEffectHandler : BraveBehaviour
{

    public void ApplyEffect(GameActorEffect effect) { }
}

public class BlackPhantomProperties
{
    public static float GlobalPercentIncrease;
    public static float GlobalFlatIncrease;
    public static float GlobalBossPercentIncrease;
    public static float GlobalBossFlatIncrease;
    public float MaxTotalHealth;
    public float CooldownMultiplier;
    public float MovementSpeedMultiplier;
    public float BonusHealthPercentIncrease;
    public float BonusHealthFlatIncrease;
    public float GradientScale;
    public float ContrastPower;
    public float LocalTimeScaleMultiplier;
}

public class DisplacedImageController : BraveBehaviour
{
}

public class SpawnManager : BraveBehaviour
{
    /// <summary>
    /// Both Despawn overloads destroy the object outright, and the pool argument is ignored. The
    /// game's SpawnManager returns a pooled instance to its pool instead.
    /// </summary>
    public static bool Despawn(GameObject instance) { if (instance == null) return false; UnityEngine.Object.Destroy(instance); return true; }
    public static bool Despawn(GameObject instance, PathologicalGames.PrefabPool pool) { if (instance == null) return false; UnityEngine.Object.Destroy(instance); return true; }
    public static GameObject SpawnDebris(GameObject prefab, Vector3 position, Quaternion identity) { return prefab != null ? UnityEngine.Object.Instantiate(prefab, position, identity) : null; }
    public static GameObject SpawnProjectile(GameObject prefab, Vector3 position, Quaternion rotation, bool ignoresPools = true) { return prefab != null ? UnityEngine.Object.Instantiate(prefab, position, rotation) : null; }
    /// <summary>
    /// This is always false here. The game reports whether the object came from a spawn pool.
    /// </summary>
    public static bool IsPooled(GameObject gameObject) { return default(bool); }

    public static SpawnManager Instance;
    public static PathologicalGames.SpawnPool PoolManager { get { return s_poolManager; } }
    private static readonly PathologicalGames.SpawnPool s_poolManager = new PathologicalGames.SpawnPool();
    public Transform VFX;

    public static GameObject SpawnVFX(GameObject prefab, Vector3 position, Quaternion rotation) { return SpawnVFX(prefab, position, rotation, false); }
    /// <summary>
    /// Every overload instantiates a fresh copy, and ignoresPools is never read. The game draws
    /// instances from its spawn pools unless ignoresPools is set. SpawnProjectile and SpawnDebris
    /// behave the same way.
    /// </summary>
    public static GameObject SpawnVFX(GameObject prefab, Vector3 position, Quaternion rotation, bool ignoresPools) { return prefab != null ? UnityEngine.Object.Instantiate(prefab, position, rotation) : null; }
    public static GameObject SpawnVFX(GameObject prefab, bool ignoresPools = false) { return prefab != null ? UnityEngine.Object.Instantiate(prefab) : null; }
}

public class HeatIndicatorController : BraveBehaviour
{
    public float CurrentRadius;
    public void EndEffect() { }
}
