// Stand-in for the game's assembly (Assembly-CSharp): more challenge modifiers and environment pieces (the past's
// tunnel, the rat's reward room, the Breach gun shrine, mine cart factories, spot lights, breakable chunks).
// Plain state holders; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

/// <summary>
/// Most types here are empty or hold fields only. The past controllers record a past kill for their
/// character by setting flags and adding 1 to a tracked stat; the pilot's controller does this
/// after a one-frame wait. HeartDispenser keeps its stored half hearts in a static counter shared
/// by all dispensers: Interact starts a spawn only when the count is above zero, and the coroutine
/// takes one off a frame later before dropping the prefab, if one is set.
/// </summary>
public class BestForLastChallengeModifier : ChallengeModifier
{
    private GameObject m_instanceVFX;
}

public class BossStatuesChallengeModifier : ChallengeModifier { }

public class DarknessChallengeModifier : ChallengeModifier { }

public class DemonWallChallengeModifier : ChallengeModifier
{
    private AIActor m_sniper1;
    private AIActor m_sniper2;
}

public class DragunRageChallengeModifier : ChallengeModifier
{
    private void HandleProjectiles(Brave.BulletScript.Bullet bullet, Projectile projectile) { }
}

public class EnemyDeathBurstChallengeModifier : ChallengeModifier
{
    private void OnEnemyDamaged(float damage, bool fatal, HealthHaver enemyHealth) { }
}

public class ExplodingEnemiesChallengeModifier : ChallengeModifier
{
    private void OnEnemyDamaged(float damage, bool fatal, HealthHaver enemyHealth) { }
}

public class GunQueueChallengeModifier : ChallengeModifier
{
    public bool IsValid(RoomHandler room) { return true; }
}

public class HauntedChallengeModifier : ChallengeModifier
{
    private void OnEnemyDamaged(float damage, bool fatal, HealthHaver enemyHealth) { }
}

public class HighStressChallengeModifier : ChallengeModifier { }

public class TunnelThatCanKillThePast : BraveBehaviour
{
    public Kvant.Tunnel targetTunnel;
}

public class ResourcefulRatRewardRoomController : DungeonPlaceableBehaviour { }

public class FoyerAlternateGunShrineController : BraveBehaviour { }

public class MineCartFactory : DungeonPlaceableBehaviour { }

public class SpotLightHelper : BraveBehaviour
{
    public float rotationSpeed;
}

public class BreakableChunk : BraveBehaviour
{
    public void Trigger(bool destroyAfterTrigger, Vector3 sourcePosition) { }
}

public class PilotPastController : BraveBehaviour
{
    private void OnBossDeath() { }
    public PlayerController m_pilot;
    public PlayerController m_coop;

    private void OnBossKilled(Transform bossTransform) { }

    private IEnumerator Start()
    {
        yield return null;
    }

    private IEnumerator HandleBossKilled()
    {
        yield return null;
        GameStatsManager.Instance.SetFlag(GungeonFlags.NONE, true);
        GameStatsManager.Instance.SetCharacterSpecificFlag(PlayableCharacters.Pilot, CharacterSpecificGungeonFlags.KILLED_PAST, true);
        GameStatsManager.Instance.RegisterStatChange(TrackedStats.TIMES_KILLED_PAST, 1f);
    }

    private IEnumerator EndPastSuccess()
    {
        yield return null;
        GameStatsManager.Instance.SetCharacterSpecificFlag(PlayableCharacters.Pilot, CharacterSpecificGungeonFlags.KILLED_PAST, true);
        GameStatsManager.Instance.RegisterStatChange(TrackedStats.META_PAST_KILLS, 1f);
    }
}

public class PastLabMarineController : BraveBehaviour
{
    private void OnBossDeath() { }
    private void Update() { }
    private IEnumerator Start()
    {
        yield return null;
    }

    private void OnBossKilled(Transform bossTransform)
    {
        GameStatsManager.Instance.SetFlag(GungeonFlags.NONE, true);
        GameStatsManager.Instance.SetCharacterSpecificFlag(PlayableCharacters.Soldier, CharacterSpecificGungeonFlags.KILLED_PAST, true);
        GameStatsManager.Instance.RegisterStatChange(TrackedStats.TIMES_KILLED_PAST, 1f);
    }
}

public class ParadoxPortalController : BraveBehaviour
{
    public Texture CosmicTex;
}

public class HeartDispenser : DungeonPlaceableBehaviour
{
    public static bool DispenserOnFloor;
    private static int m_halfHeartsStored;
    private GameObject m_halfHeartPrefab;

    public static int CurrentHalfHeartsStored
    {
        get { return m_halfHeartsStored; }
        set { m_halfHeartsStored = value; }
    }

    public static void ClearPerLevelData() { DispenserOnFloor = false; }

    public void Interact(PlayerController interactor)
    {
        if (CurrentHalfHeartsStored > 0) StartCoroutine(DelayedSpawnHalfHeart());
    }

    private IEnumerator DelayedSpawnHalfHeart()
    {
        yield return null;
        CurrentHalfHeartsStored = CurrentHalfHeartsStored - 1;
        if (m_halfHeartPrefab != null) LootEngine.SpawnItem(m_halfHeartPrefab, transform.position, Vector2.down, 1f, true, false, false);
    }
}

public class GoopDoer : BraveBehaviour
{
    public enum UpdateTiming { Always, IfMoving, TriggerOnly, DEATH }

    public GoopDefinition goopDefinition;
    public float defaultGoopRadius = 1f;
    public bool isTimed;
    public bool updateOnPreDeath;
    public UpdateTiming updateTiming;
}

public class NoteDoer : DungeonPlaceableBehaviour { }

// Found by name (typeof(AIActor).Assembly.GetType("MeduziWaterHelper")); the plug-in reads these fields and
// calls ToggleToState by reflection.
public class MeduziWaterHelper : BraveBehaviour
{
    public Material floorWaterMaterial;
    private bool m_cachedReflectionsEnabled;
    private MeshRenderer m_quadInstance;
    private RoomHandler m_room;

    private void ToggleToState(bool reflections) { m_cachedReflectionsEnabled = reflections; }
}

// The plug-in finds these past-scene controllers by name (AccessTools.TypeByName) and patches their OnBossDeath.
public class CoopBossDirector : BraveBehaviour
{
    private void OnBossDeath() { }
}

public class TabletPastController : BraveBehaviour
{
    private void OnBossDeath() { }
}

public class GunslingerPastDirector : BraveBehaviour
{
    private void OnBossDeath() { }
}
