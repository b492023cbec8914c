// Stand-in for the game's assembly (Assembly-CSharp): goop (definitions and the per-goop-type cell manager).
// Plain state holders: cells are kept in a dictionary; no spreading, burning or damage rules.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One DeadlyDeadlyGoopManager per goop definition is created on demand by
/// GetGoopManagerForGoopType and kept in a static list, and the static ignite, freeze and electrify
/// calls pass through to every manager in it; ClearPerLevelData empties that list and the static
/// map from cell to owner. World points map to cells by dividing by GOOP_GRID_SIZE and flooring, so
/// with 0.25 the point (1.1, -0.1) is cell (4, -1). Each add call marks only the cell under one
/// point (both ends for a line), ignoring radius and duration, resets that cell's lifespan from the
/// definition and makes this manager the cell's owner; removing a cell clears the owner entry only
/// if it is still this manager. ProcessGameActor reports whether the actor stands on a gooped cell,
/// and first caps a player's cell lifespan when the definition lets player steps shorten it.
/// </summary>
public class GoopDamageTypeInteraction
{
    public enum GoopIgnitionMode { NONE, IGNITE, DOUSE }

    public CoreDamageTypes damageType;
    public GoopIgnitionMode ignitionMode;
    public bool electrifiesGoop;
    public bool freezesGoop;
}

public class GoopDefinition : UnityEngine.ScriptableObject
{
    public bool usesLifespan = true;
    public float lifespan = 10f;
    public float fadePeriod = 2f;
    public float lifespanRadialReduction;
    public bool eternal;
    public bool damagesPlayers;
    public float damageToPlayers;
    public float delayBeforeDamageToPlayers;
    public bool damagesEnemies;
    public float damagePerSecondtoEnemies;
    public CoreDamageTypes damageTypes;
    public bool CanBeIgnited;
    public bool CanBeFrozen;
    public bool CanBeElectrified;
    public bool SelfIgnites;
    public float selfIgniteDelay;
    public bool UsesGreenFire;
    public bool isOily;
    public bool ignitionChangesLifetime;
    public float ignitedLifetime;
    public float igniteSpreadTime;
    public bool fireBurnsEnemies;
    public float fireDamagePerSecondToEnemies;
    public float fireDamageToPlayer;
    public GameActorFireEffect fireEffect;
    public float freezeLifespan;
    public float freezeSpreadTime;
    public float electrifiedTime;
    public float electrifiedDamageToPlayer;
    public float electrifiedDamagePerSecondToEnemies;
    public bool playerStepsChangeLifetime;
    public float playerStepsLifetime;
    public bool DrainsAmmo;
    public float PercentAmmoDrainPerSecond;
    public bool AppliesSpeedModifier;
    public bool AppliesSpeedModifierContinuously;
    public GameActorSpeedEffect SpeedModifierEffect;
    public bool AppliesDamageOverTime;
    public GameActorHealthEffect HealthModifierEffect;
    public bool AppliesCharm;
    public GameActorCharmEffect CharmModifierEffect;
    public bool AppliesCheese;
    public GameActorCheeseEffect CheeseModifierEffect;
    public List<GoopDamageTypeInteraction> goopDamageTypeInteractions = new List<GoopDamageTypeInteraction>();
}

public class DeadlyDeadlyGoopManager : MonoBehaviour
{
    internal class GoopPositionData
    {
        public IntVector2 goopPosition;
        public bool IsOnFire;
        public bool IsElectrified;
        public bool IsFrozen;
        public bool eternal;
        public bool selfIgnites;
        public bool lifespanOverridden;
        public bool HasPlayedFireIntro;
        public bool HasPlayedFireOutro;
        public bool unfrozeLastFrame;
        public int hasBeenFrozen;
        public float remainingLifespan;
        public float remainingFireTimer;
        public float remainingFreezeTimer;
        public float remainingElecTimer;
        public float remainingElectrifiedTime;
        public float remainingTimeTilSelfIgnition;
        public float totalOnFireTime;
        public float totalFrozenTime;
        public uint elecTriggerSemaphore;
        public int lastSourceID = -1;
        public int frameGooped;

        public GoopPositionData(IntVector2 position) { goopPosition = position; }
    }

    public static float GOOP_GRID_SIZE = 0.25f;
    public static Dictionary<IntVector2, DeadlyDeadlyGoopManager> allGoopPositionMap = new Dictionary<IntVector2, DeadlyDeadlyGoopManager>();
    private static readonly List<DeadlyDeadlyGoopManager> m_registeredManagers = new List<DeadlyDeadlyGoopManager>();

    public GoopDefinition goopDefinition;
    internal Dictionary<IntVector2, GoopPositionData> m_goopedCells = new Dictionary<IntVector2, GoopPositionData>();

    public static DeadlyDeadlyGoopManager GetGoopManagerForGoopType(GoopDefinition goopDef)
    {
        for (int i = 0; i < m_registeredManagers.Count; i++)
            if (m_registeredManagers[i] && m_registeredManagers[i].goopDefinition == goopDef) return m_registeredManagers[i];
        GameObject go = new GameObject("Goop");
        DeadlyDeadlyGoopManager manager = go.AddComponent<DeadlyDeadlyGoopManager>();
        manager.goopDefinition = goopDef;
        m_registeredManagers.Add(manager);
        return manager;
    }

    public static void ClearPerLevelData()
    {
        allGoopPositionMap.Clear();
        m_registeredManagers.Clear();
    }

    public static void DelayedClearGoopsInRadius(Vector2 centerPosition, float radius) { }

    public static void ForceClearGoopsInCell(IntVector2 cellPosition)
    {
        DeadlyDeadlyGoopManager manager;
        if (allGoopPositionMap.TryGetValue(cellPosition, out manager) && manager) manager.RemoveGoopedPosition(cellPosition);
    }

    public static void IgniteGoopsCircle(Vector2 position, float radius)
    {
        for (int i = 0; i < m_registeredManagers.Count; i++) if (m_registeredManagers[i]) m_registeredManagers[i].IgniteGoopCircle(position, radius);
    }

    public static void IgniteGoopsLine(Vector2 p1, Vector2 p2, float radius)
    {
        for (int i = 0; i < m_registeredManagers.Count; i++) if (m_registeredManagers[i]) m_registeredManagers[i].IgniteGoopLine(p1, p2, radius);
    }

    public static void FreezeGoopsLine(Vector2 p1, Vector2 p2, float radius)
    {
        for (int i = 0; i < m_registeredManagers.Count; i++) if (m_registeredManagers[i]) m_registeredManagers[i].FreezeGoopLine(p1, p2, radius);
    }

    public static void ElectrifyGoopsLine(Vector2 p1, Vector2 p2, float radius)
    {
        for (int i = 0; i < m_registeredManagers.Count; i++) if (m_registeredManagers[i]) m_registeredManagers[i].ElectrifyGoopLine(p1, p2, radius);
    }

    private static IntVector2 Cell(Vector2 p)
    {
        return new IntVector2(Mathf.FloorToInt(p.x / GOOP_GRID_SIZE), Mathf.FloorToInt(p.y / GOOP_GRID_SIZE));
    }

    public void AddGoopedPosition(IntVector2 pos, float radiusFraction = 0f, bool suppressSplashes = false, int sourceId = -1, int sourceFrameCount = -1)
    {
        if (!m_goopedCells.ContainsKey(pos)) m_goopedCells.Add(pos, new GoopPositionData(pos));
        GoopPositionData data = m_goopedCells[pos];
        data.remainingLifespan = goopDefinition != null ? goopDefinition.lifespan : 0f;
        data.lastSourceID = sourceId;
        data.frameGooped = sourceFrameCount;
        allGoopPositionMap[pos] = this;
    }

    public void RemoveGoopedPosition(IntVector2 entry)
    {
        m_goopedCells.Remove(entry);
        DeadlyDeadlyGoopManager owner;
        if (allGoopPositionMap.TryGetValue(entry, out owner) && owner == this) allGoopPositionMap.Remove(entry);
    }

    public void SetDirty(IntVector2 goopPosition) { }

    public void AddGoopCircle(Vector2 center, float radius, int sourceID = -1, bool suppressSplashes = false, int sourceFrameCount = -1)
    {
        AddGoopedPosition(Cell(center), 0f, suppressSplashes, sourceID, sourceFrameCount);
    }

    public void AddGoopRing(Vector2 center, float minRadius, float maxRadius, int sourceID = -1, bool suppressSplashes = false, int sourceFrameCount = -1)
    {
        AddGoopedPosition(Cell(center), 0f, suppressSplashes, sourceID, sourceFrameCount);
    }

    public void AddGoopLine(Vector2 p1, Vector2 p2, float radius)
    {
        AddGoopedPosition(Cell(p1));
        AddGoopedPosition(Cell(p2));
    }

    public void AddGoopRect(Vector2 min, Vector2 max)
    {
        AddGoopedPosition(Cell(min));
    }

    public void AddGoopPoints(List<Vector2> points, float radius, Vector2 excludeCenter, float excludeRadius)
    {
        for (int i = 0; i < points.Count; i++) AddGoopedPosition(Cell(points[i]));
    }

    public void RemoveGoopCircle(Vector2 center, float radius)
    {
        RemoveGoopedPosition(Cell(center));
    }

    public void TimedAddGoopCircle(Vector2 center, float radius, float duration = 0.5f, bool suppressSplashes = false)
    {
        AddGoopCircle(center, radius, -1, suppressSplashes);
    }

    public void TimedAddGoopLine(Vector2 p1, Vector2 p2, float radius, float duration)
    {
        AddGoopLine(p1, p2, radius);
    }

    public void TimedAddGoopArc(Vector2 origin, float radius, float arcDegrees, Vector2 direction, float duration = 0.5f, AnimationCurve goopCurve = null)
    {
        AddGoopCircle(origin, radius);
    }

    public void TimedAddGoopRect(Vector2 min, Vector2 max, float duration)
    {
        StartCoroutine(TimedAddGoopRect_CR(min, max, duration));
    }

    private IEnumerator TimedAddGoopRect_CR(Vector2 min, Vector2 max, float duration)
    {
        AddGoopRect(min, max);
        yield return null;
    }

    public void IgniteGoopCircle(Vector2 center, float radius) { }
    public void FreezeGoopCircle(Vector2 center, float radius) { }
    public void ElectrifyGoopCircle(Vector2 center, float radius) { }
    public void IgniteGoopLine(Vector2 p1, Vector2 p2, float radius) { }
    public void FreezeGoopLine(Vector2 p1, Vector2 p2, float radius) { }
    public void ElectrifyGoopLine(Vector2 p1, Vector2 p2, float radius) { }

    public void IgniteCell(IntVector2 cellIndex)
    {
        GoopPositionData data;
        if (m_goopedCells.TryGetValue(cellIndex, out data)) data.IsOnFire = true;
    }

    public void FreezeCell(IntVector2 cellIndex)
    {
        GoopPositionData data;
        if (m_goopedCells.TryGetValue(cellIndex, out data)) data.IsFrozen = true;
    }

    private void HandleRecursiveElectrification(IntVector2 cellIndex)
    {
        GoopPositionData data;
        if (m_goopedCells.TryGetValue(cellIndex, out data)) data.IsElectrified = true;
    }

    public bool ProcessGameActor(GameActor actor)
    {
        IntVector2 cell = Cell(actor.transform.position);
        GoopPositionData data;
        if (!m_goopedCells.TryGetValue(cell, out data)) return false;
        if (actor is PlayerController && goopDefinition != null && goopDefinition.playerStepsChangeLifetime)
            data.remainingLifespan = Mathf.Min(data.remainingLifespan, goopDefinition.playerStepsLifetime);
        if (data.remainingLifespan > 0f) DoGoopEffect(actor, cell);
        return true;
    }

    public void ProcessProjectile(Projectile p) { }

    private void DoGoopEffect(GameActor actor, IntVector2 goopPosition) { }

    private void DoTimelessGoopEffect(GameActor actor, IntVector2 goopPosition) { }

    private void LateUpdate() { }
}
