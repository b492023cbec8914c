// Stand-in for the game's assembly (Assembly-CSharp): challenge mode (the manager and its modifiers).
// Plain state holders; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

/// <summary>
/// Challenge-mode state holders in which ChallengeManager sets itself as the static Instance once
/// its Start coroutine runs and clears it in OnDestroy only if it is still that instance, and
/// TriggerNewChallenges adds a copy of the first non-null entry of PossibleChallenges to
/// ActiveChallenges, but only when a player stands in the given room and starts are not suppressed.
/// </summary>
public class ChallengeModifier : BraveBehaviour
{
    public dfSprite IconSprite;
    public dfLabel IconLabel;
    public bool IconShattered;

    public void ShatterIcon(GameObject burstClip) { IconShattered = true; }
}

public enum ChallengeModeType { None, ChallengeMode, ChallengeMegaMode, GunslingKingTemporary }

public class ChallengeDataEntry
{
    public ChallengeModifier challenge;
}

public class BossChallengeData
{
    public string[] BossGuids = new string[0];
    public List<ChallengeModifier> Modifiers = new List<ChallengeModifier>();
}

public class ChallengeFloorData
{
    public GlobalDungeonData.ValidTilesets floorID;
    public int minChallenges;
    public int maxChallenges;
}

public class ChallengeManager : BraveBehaviour
{
    private static ChallengeManager m_instance;
    private static ChallengeModeType m_challengeModeType;

    public static ChallengeManager Instance
    {
        get { return m_instance; }
    }

    public static ChallengeModeType ChallengeModeType
    {
        get { return m_challengeModeType; }
        set { m_challengeModeType = value; }
    }

    public static bool CHALLENGE_MODE_ACTIVE { get { return m_challengeModeType != ChallengeModeType.None; } }

    public ChallengeModeType ChallengeMode;
    public List<ChallengeModifier> ActiveChallenges = new List<ChallengeModifier>();
    public List<ChallengeDataEntry> PossibleChallenges = new List<ChallengeDataEntry>();
    public List<BossChallengeData> BossChallenges = new List<BossChallengeData>();
    public List<ChallengeFloorData> FloorData = new List<ChallengeFloorData>();
    public RoomHandler GunslingTargetRoom;
    public GameObject ChallengeBurstClip;
    public string ChallengeInSFX;

    public bool SuppressChallengeStart { get; set; }

    private IEnumerator Start()
    {
        m_instance = this;
        yield break;
    }

    private void Update() { }

    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    private void EnteredCombat() { }

    private void CleanupChallenges(RoomHandler room) { ActiveChallenges.Clear(); }

    public void ForceStop() { ActiveChallenges.Clear(); }

    private void TriggerNewChallenges(RoomHandler room)
    {
        if (SuppressChallengeStart || ChallengeManager.Instance != this) return;
        PlayerController[] players = GameManager.Instance.AllPlayers;
        bool occupied = false;
        for (int i = 0; i < players.Length; i++)
            if (players[i] && players[i].CurrentRoom == room) occupied = true;
        if (!occupied) return;
        for (int i = 0; i < PossibleChallenges.Count; i++)
        {
            ChallengeModifier prefab = PossibleChallenges[i].challenge;
            if (prefab == null) continue;
            GameObject instance = UnityEngine.Object.Instantiate(prefab.gameObject);
            ActiveChallenges.Add(instance.GetComponent<ChallengeModifier>());
            break;
        }
    }

    // The announcement holds a time-scale multiplier while it shows; the stand-in's factor leaves time unchanged.
    private IEnumerator HandleNewChallengeAnnouncements()
    {
        BraveTime.RegisterTimeScaleMultiplier(1f, gameObject);
        yield return null;
        BraveTime.ClearMultiplier(gameObject);
    }
}

public class ChainLightningModifier : BraveBehaviour
{
    public GameObject LinkVFXPrefab;
    public Projectile ForcedLinkProjectile;
    public Projectile BackLinkProjectile;
    public bool DamagesPlayers;
    public bool DamagesEnemies = true;
    public bool RequiresSameProjectileClass;
    public bool UseForcedLinkProjectile;
    public bool UsesDispersalParticles = true;
    public float damageCooldown = 1f;
    public float damagePerHit = 5f;
    public CoreDamageTypes damageTypes;
    public float maximumLinkDistance = 20f;
    private tk2dTiledSprite m_extantLink;

    // Engaged enemies near the chain's segment take its hit, then the players when the chain hurts them.
    private void ApplyLinearDamage(Vector2 p1, Vector2 p2)
    {
        Vector2 middle = (p1 + p2) * 0.5f;
        float reach = Vector2.Distance(p1, p2) * 0.5f + 0.5f;
        foreach (AIActor enemy in new List<AIActor>(StaticReferenceManager.AllEnemies))
            if (enemy && enemy.HasBeenEngaged && enemy.healthHaver && Vector2.Distance(enemy.CenterPosition, middle) <= reach)
                enemy.healthHaver.ApplyDamage(damagePerHit, Vector2.zero, "chain lightning", damageTypes, DamageCategory.Normal, false, null, false);
        if (!DamagesPlayers) return;
        foreach (PlayerController player in GameManager.Instance.AllPlayers)
            if (player && player.healthHaver && Vector2.Distance(player.CenterPosition, middle) <= reach)
                player.healthHaver.ApplyDamage(0.5f, Vector2.zero, "chain lightning", damageTypes, DamageCategory.Normal, false, null, false);
    }

    private void ClearLink() { }

    private void UpdateLinkToProjectile(Projectile targetProjectile) { }
}

public class CircleBurstChallengeModifier : ChallengeModifier
{
    public GameObject tellVFX;
    public GameObject ChainLightningVFX;
    private List<ChainLightningModifier> m_clms = new List<ChainLightningModifier>();

    private IntVector2? GetAppropriateSpawnPointForChallengeBurst(RoomHandler room, float tooCloseRadius, float tooFarRadius)
    {
        return room != null ? (IntVector2?)room.GetCenterCell() : null;
    }

    private void OnBulletCreated(Brave.BulletScript.Bullet bullet, Projectile projectile) { }
}

public class CursePotChallengeModifier : ChallengeModifier
{
    public DungeonPlaceable CursePot;
    public int RoughAreaPerCursePot = 50;

    private void Start() { }
}

public class DodgeRollGameSpeedChallengeModifier : ChallengeModifier
{
    public float SpeedGain = 0.05f;
    public float SpeedMax = 1.5f;
    public float BossSpeedGain = 0.025f;
    public float BossSpeedMax = 1.25f;

    private void OnDodgeRoll(PlayerController player, Vector2 dodgeDir) { }

    private void OnDestroy() { BraveTime.ClearMultiplier(gameObject); }
}
