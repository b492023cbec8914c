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
    public void OnEffectApplied(GameActor actor, RuntimeGameActorEffectData effectData, float partialAmount) { }
    public void OnEffectRemoved(GameActor actor, RuntimeGameActorEffectData effectData) { }

    public bool AppliesTint;
    public bool AppliesOutlineTint;



    public List<GameObject> FreezeCrystals = new List<GameObject>();
    public List<GameObject> CheeseCrystals = new List<GameObject>();
}

public class GameActorHealthEffect : GameActorEffect
{
    public float DamagePerSecondToEnemies;
    public float ignitesGoops;
}

public class GameActorFireEffect : GameActorHealthEffect
{
    public bool IsGreenFire;
    public List<GameObject> FlameVfx;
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
}

public class GameActorCharmEffect : GameActorEffect
{
}

public class GameActorBleedEffect : GameActorEffect
{
}

public class AIActorDebuffEffect : GameActorEffect
{
}

public class RuntimeGameActorEffectData
{
    public List<Tuple<GameObject, float>> vfxObjects;

    public GameObject instanceOverheadVFX;
    public GameActor actor;
}

public class AppliedEffectBase : BraveBehaviour
{
}

public class KnifeShieldEffect : BraveBehaviour
{
}

public class StrafeBleedBuff : BraveBehaviour
{
}

public class StickyGrenadeBuff : BraveBehaviour
{
}

public class ThreeWishesBuff : BraveBehaviour
{
}

public class TetrisBuff : BraveBehaviour
{
}

public class HealthModificationBuff : BraveBehaviour
{
}

public class DelayedExplosiveBuff : BraveBehaviour
{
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
    public static bool Despawn(GameObject gameObject) { return default(bool); }
    public static GameObject SpawnDebris(GameObject prefab, Vector3 position, Quaternion identity) { return default(GameObject); }
    public static GameObject SpawnVFX(GameObject prefab, Vector3 position, Quaternion identity = default(Quaternion), bool ignoresPools = default(bool)) { return default(GameObject); }
    public static GameObject SpawnProjectile(GameObject gameObject, Vector3 position, Quaternion identity, bool deferInit) { return default(GameObject); }
    public static bool IsPooled(GameObject gameObject) { return default(bool); }

    public static SpawnManager Instance;
    public Transform VFX;
}
