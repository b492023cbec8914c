// Stand-in for the game's assembly (Assembly-CSharp): Dungeonator.RoomHandler, a room of the dungeon and what it keeps
// (enemies, interactables, doors, seal and visibility state, events). Plain state holder; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace Dungeonator
{
    public class RoomHandler
    {
        public enum VisibilityStatus { OBSCURED, VISITED, CURRENT, REOBSCURED }
        public enum ActiveEnemyType { All, RoomClear }
        public enum RewardLocationStyle { CameraCenter, PlayerCenter, Original }
        public enum NPCSealState { SealNone, SealAll, SealPrior, SealNext }
        public enum RoomType { NORMAL, CONNECTOR, SECRET }
        public enum ProceduralLockType { NONE, BASE_SHOP }

        public delegate void OnEnteredEventHandler(PlayerController p);
        public delegate void OnExitedEventHandler();

        public static List<IPlayerInteractable> unassignedInteractableObjects = new List<IPlayerInteractable>();

        public CellArea area;
        public Transform hierarchyParent;
        public VisibilityStatus visibility;
        public List<RoomHandler> connectedRooms = new List<RoomHandler>();
        public List<DungeonDoorController> connectedDoors = new List<DungeonDoorController>();
        public List<RoomHandler> childRooms = new List<RoomHandler>();
        public RoomHandler parentRoom;
        public RoomHandler injectionTarget;
        public RoomHandler TargetPitfallRoom;
        public SecretRoomManager secretRoomManager;
        public List<RoomHandler> DarkSoulsRoomResetDependencies = new List<RoomHandler>();
        public List<BossTriggerZone> bossTriggerZones = new List<BossTriggerZone>();
        public int distanceFromEntrance;
        public bool PlayerHasTakenDamageInThisRoom;
        public bool IsDarkAndTerrifying;
        public bool PreventMinimapUpdates;
        public bool CompletelyPreventLeaving;
        public bool RevealedOnMap;
        public bool WasEverSecretRoom;
        public bool IsShop;
        public IntVector2? OverrideBossPedestalLocation;
        public GameObject ExtantEmergencyCrate;
        public NPCSealState npcSealState;
        public bool IsLoopMember;
        public bool LoopIsUnidirectional;
        public Guid LoopGuid;
        public float opulence;
        public RoomType roomType;
        public bool CanReceiveCaps;
        public ProceduralLockType ProceduralLockingType;
        public bool ShouldAttemptProceduralLock;
        public float AttemptProceduralLockChance;
        public bool IsOnCriticalPath;
        public int DungeonWingID = -1;
        public bool PrecludeTilemapDrawing;
        public bool DrawPrecludedCeilingTiles;
        public bool ForcePreventChannels;
        public bool OverrideVisibility;
        public bool PreventRevealEver;
        public bool forceTeleportersActive;
        public bool PreventStandardRoomReward;
        private int m_roomVisualType;
        public bool ForcePitfallForFliers;
        public int AdditionalRoomState;
        public bool EverHadEnemies;
        public bool IsGunslingKingChallengeRoom;
        public bool IsWildWestEntrance;
        public bool hasEverBeenVisited;
        public IntVector2 Epicenter;
        public FlowActionLine flowActionLine;
        public GameObject OptionalDoorTopDecorable;
        public tk2dTileMap OverrideTilemap;
        public Action OnTargetPitfallRoom;
        public List<RoomHandler> injectionFrameData = new List<RoomHandler>();
        public Dictionary<PrototypeRoomExit, RoomHandler> connectedRoomsByExit = new Dictionary<PrototypeRoomExit, RoomHandler>();
        public Dictionary<RoomHandler, RuntimeExitDefinition> exitDefinitionsByExit; // set when the room is assembled into the scene
        private List<IntVector2> roomCells = new List<IntVector2>();
        private List<IntVector2> roomCellsWithoutExits = new List<IntVector2>();

        private List<AIActor> activeEnemies = new List<AIActor>();
        private List<IPlayerInteractable> interactableObjects = new List<IPlayerInteractable>();
        private List<RoomEventTriggerArea> eventTriggerAreas = new List<RoomEventTriggerArea>();
        private Dictionary<int, RoomEventTriggerArea> eventTriggerMap = new Dictionary<int, RoomEventTriggerArea>();
        private bool m_isSealed;
        private bool m_roomActive = true;
        private bool m_currentlyVisible;
        private bool m_hasGivenReward;
        private int numberOfTimedWavesOnDeck;
        private int remainingReinforcementLayers;

        public event OnEnteredEventHandler Entered;
        public event OnExitedEventHandler Exited;
        public Action OnEnemiesCleared;
        public event Action<AIActor> OnEnemyRegistered;
        public Action OnDarkSoulsReset;
        public event Action<bool> OnChangedTerrifyingDarkState;

        public RoomHandler(CellArea a)
        {
            area = a;
        }

        public bool IsSealed { get { return m_isSealed; } }
        public bool IsSecretRoom { get { return secretRoomManager != null; } }
        public bool IsVisible { get { return m_currentlyVisible; } }
        public List<IntVector2> Cells { get { return roomCells; } }
        public List<IntVector2> CellsWithoutExits { get { return roomCellsWithoutExits; } }
        public bool IsStandardRoom { get { return area != null && area.PrototypeRoomCategory == PrototypeDungeonRoom.RoomCategory.NORMAL; } }
        public bool TeleportersActive { get { return forceTeleportersActive || !IsSealed; } }

        public bool UnsealConditionsMet() { return !HasActiveEnemies(ActiveEnemyType.RoomClear); }

        public bool SetRoomActive(bool active)
        {
            bool changed = m_roomActive != active;
            m_roomActive = active;
            return changed;
        }

        public void ResetEnemyHPPercentage() { }

        public void AddDarkSoulsRoomResetDependency(RoomHandler room)
        {
            if (DarkSoulsRoomResetDependencies == null) DarkSoulsRoomResetDependencies = new List<RoomHandler>();
            if (!DarkSoulsRoomResetDependencies.Contains(room)) DarkSoulsRoomResetDependencies.Add(room);
        }

        /// <summary>
        /// Ignores position, maxDistance and player and gives the first registered interactable, or
        /// null when none are registered, where the game's room picks the closest one within
        /// maxDistance.
        /// </summary>
        public IPlayerInteractable GetNearestInteractable(Vector2 position, float maxDistance, PlayerController player)
        {
            return interactableObjects.Count > 0 ? interactableObjects[0] : null;
        }

        public void OnBecameVisible(PlayerController p) { m_currentlyVisible = true; }

        public void OnBecameInvisible(PlayerController p) { m_currentlyVisible = false; }

        public void PlayerInCell(PlayerController p, IntVector2 playerCellPosition, Vector2 cellOffset) { }

        public void ClearReinforcementLayers() { remainingReinforcementLayers = 0; }

        public void TriggerNextReinforcementLayer() { if (remainingReinforcementLayers > 0) remainingReinforcementLayers--; }

        public void EnsureUpstreamLocksUnlocked() { }

        public HashSet<IntVector2> GetCellsAndAllConnectedExitsSlow(bool includeExitCells = false) { return new HashSet<IntVector2>(roomCells); }

        public RuntimeExitDefinition GetExitDefinitionForConnectedRoom(RoomHandler otherRoom)
        {
            RuntimeExitDefinition def = null;
            if (exitDefinitionsByExit != null) exitDefinitionsByExit.TryGetValue(otherRoom, out def);
            return def;
        }

        public List<T> GetComponentsInRoom<T>() where T : Component
        {
            var result = new List<T>();
            if (hierarchyParent != null) result.AddRange(hierarchyParent.GetComponentsInChildren<T>(true));
            return result;
        }

        public List<T> GetComponentsAbsoluteInRoom<T>() where T : Component
        {
            var result = new List<T>();
            foreach (T c in UnityEngine.Object.FindObjectsOfType<T>())
                if (ContainsPosition(new IntVector2(Mathf.FloorToInt(c.transform.position.x), Mathf.FloorToInt(c.transform.position.y)))) result.Add(c);
            return result;
        }

        /// <summary>
        /// Ignores rewardSize, locationStyle and giveChestBuffer and always gives the centre cell
        /// (base plus half the dimensions), where the game's room searches for a clear spot that
        /// fits the reward.
        /// </summary>
        public IntVector2 GetBestRewardLocation(IntVector2 rewardSize, RewardLocationStyle locationStyle = RewardLocationStyle.CameraCenter, bool giveChestBuffer = true)
        {
            return GetCenterCell();
        }

        public IntVector2 GetBestRewardLocation(IntVector2 rewardSize, Vector2 idealPoint, bool giveChestBuffer = true)
        {
            return new IntVector2(Mathf.FloorToInt(idealPoint.x), Mathf.FloorToInt(idealPoint.y));
        }

        public IntVector2? GetNearestAvailableCell(Vector2 nearbyPoint, IntVector2? footprint = null, CellTypes? passableCellTypes = null, bool canPassOccupied = false, Pathfinding.CellValidator cellValidator = null)
        {
            return new IntVector2(Mathf.FloorToInt(nearbyPoint.x), Mathf.FloorToInt(nearbyPoint.y));
        }

        public IntVector2? GetRandomVisibleClearSpot(int footprintX, int footprintY) { return GetCenterCell(); }

        /// <summary>
        /// Ignores direction and angleTolerance and defers to GetNearestEnemy, so an enemy behind
        /// the position can be returned; the game's room only considers enemies within the angle of
        /// the direction.
        /// </summary>
        public AIActor GetNearestEnemyInDirection(Vector2 position, Vector2 direction, float angleTolerance, ref float nearestDistance)
        {
            return GetNearestEnemy(position, ref nearestDistance);
        }

        public bool ContainsPosition(IntVector2 pos)
        {
            return area != null && pos.x >= area.basePosition.x && pos.y >= area.basePosition.y
                && pos.x < area.basePosition.x + area.dimensions.x && pos.y < area.basePosition.y + area.dimensions.y;
        }

        public string GetRoomName() { return area != null ? area.PrototypeRoomName : null; }

        public IntVector2 GetCenterCell() { return area.basePosition + area.dimensions / 2; }

        public void RegisterEnemy(AIActor enemy)
        {
            if (activeEnemies == null) activeEnemies = new List<AIActor>();
            if (activeEnemies.Contains(enemy)) return;
            activeEnemies.Add(enemy);
            if (OnEnemyRegistered != null) OnEnemyRegistered(enemy);
        }

        public void DeregisterEnemy(AIActor enemy, bool suppressClearChecks = false)
        {
            if (activeEnemies == null) return;
            activeEnemies.Remove(enemy);
            if (!suppressClearChecks && activeEnemies.Count == 0 && OnEnemiesCleared != null) OnEnemiesCleared();
        }

        /// <summary>
        /// Ignores type and hands back the room's own list. The game's room narrows RoomClear to
        /// enemies that count toward clearing the room.
        /// </summary>
        public List<AIActor> GetActiveEnemies(ActiveEnemyType type)
        {
            return activeEnemies;
        }

        public void GetActiveEnemies(ActiveEnemyType type, ref List<AIActor> outList)
        {
            outList.Clear();
            if (activeEnemies != null) outList.AddRange(activeEnemies);
        }

        public int GetActiveEnemiesCount(ActiveEnemyType type)
        {
            return activeEnemies != null ? activeEnemies.Count : 0;
        }

        /// <summary>
        /// Ignores type, so in this stub any registered enemy makes UnsealConditionsMet false,
        /// while the game's room counts only enemies that matter for clearing when asked for
        /// RoomClear.
        /// </summary>
        public bool HasActiveEnemies(ActiveEnemyType type)
        {
            return activeEnemies != null && activeEnemies.Count > 0;
        }

        /// <summary>
        /// Always gives the first registered enemy, whatever allowHarmless is, or null when none
        /// are registered; the game's room picks one at random.
        /// </summary>
        public AIActor GetRandomActiveEnemy(bool allowHarmless = true)
        {
            return activeEnemies != null && activeEnemies.Count > 0 ? activeEnemies[0] : null;
        }

        public AIActor GetNearestEnemy(Vector2 position, ref float nearestDistance, bool includeBosses = true, bool excludeDying = false)
        {
            nearestDistance = float.MaxValue;
            AIActor best = null;
            if (activeEnemies == null) return null;
            for (int i = 0; i < activeEnemies.Count; i++)
            {
                AIActor enemy = activeEnemies[i];
                if (!enemy) continue;
                float d = Vector2.Distance(position, (Vector2)enemy.transform.position);
                if (d < nearestDistance) { nearestDistance = d; best = enemy; }
            }
            return best;
        }

        public void ApplyActionToNearbyEnemies(Vector2 position, float radius, Action<AIActor, float> lambda)
        {
            if (activeEnemies == null) return;
            for (int i = 0; i < activeEnemies.Count; i++)
            {
                AIActor enemy = activeEnemies[i];
                if (!enemy) continue;
                float d = Vector2.Distance(position, (Vector2)enemy.transform.position);
                if (radius < 0f || d < radius) lambda(enemy, d);
            }
        }

        public void RegisterInteractable(IPlayerInteractable interactable)
        {
            if (!interactableObjects.Contains(interactable)) interactableObjects.Add(interactable);
        }

        public void DeregisterInteractable(IPlayerInteractable interactable)
        {
            interactableObjects.Remove(interactable);
        }

        public bool IsRegistered(IPlayerInteractable interactable) { return interactableObjects.Contains(interactable); }

        public ReadOnlyCollection<IPlayerInteractable> GetRoomInteractables() { return interactableObjects.AsReadOnly(); }

        public void SealRoom() { m_isSealed = true; }
        public void UnsealRoom() { m_isSealed = false; }

        public void PlayerEnter(PlayerController playerEntering)
        {
            if (Entered != null) Entered(playerEntering);
        }

        public void PlayerExit(PlayerController playerExiting)
        {
            if (Exited != null) Exited();
        }

        public void OnEntered(PlayerController p)
        {
            SetRoomActive(true);
            if (OverrideTilemap != null && PhysicsEngine.Instance != null && PhysicsEngine.Instance.TileMap != OverrideTilemap)
            {
                PhysicsEngine.Instance.ClearAllCachedTiles();
                PhysicsEngine.Instance.TileMap = OverrideTilemap;
            }
            else if (OverrideTilemap == null && PhysicsEngine.Instance != null && PhysicsEngine.Instance.TileMap != GameManager.Instance.Dungeon.MainTilemap)
            {
                PhysicsEngine.Instance.ClearAllCachedTiles();
                PhysicsEngine.Instance.TileMap = GameManager.Instance.Dungeon.MainTilemap;
            }
            if (GameManager.Instance.CurrentLevelOverrideState != GameManager.LevelOverrideState.FOYER) visibility = VisibilityStatus.CURRENT;
            PlayerEnter(p);
        }

        public void OnExited(PlayerController p) { PlayerExit(p); }

        public void HandleRoomClearReward()
        {
            if (m_hasGivenReward || PreventStandardRoomReward) return;
            m_hasGivenReward = true;
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            float coolness = player != null && player.stats != null ? player.stats.GetStatValue((PlayerStats.StatType)4) : 0f;
            bool chestAhead = PassiveItem.IsFlagSetAtAll(typeof(AmazingChestAheadItem));
            if (coolness >= 0f || chestAhead) SpawnRoomRewardChest(null, GetBestRewardLocation(new IntVector2(2, 1), RewardLocationStyle.CameraCenter));
        }

        public void HandleBossClearReward()
        {
            GameManager manager = GameManager.Instance;
            PlayerController player = manager.BestActivePlayer;
            if (player == null || m_hasGivenReward) return;
            m_hasGivenReward = true;
            SharedDungeonSettings settings = manager.Dungeon != null ? manager.Dungeon.sharedSettingsPrefab : null;
            GameObject chestObject = settings != null && settings.ChestsForBosses != null ? settings.ChestsForBosses.SelectByWeight() : null;
            IntVector2 spot = GetBestRewardLocation(new IntVector2(2, 1), RewardLocationStyle.CameraCenter);
            // The boss reward is a pedestal or a chest. In co-op, a partner who fell in the fight comes back
            // (the pedestal spawn and the game-type reads the plug-in's boss-reward rewrite finds).
            RewardPedestal pedestalPrefab = chestObject != null ? chestObject.GetComponent<RewardPedestal>() : null;
            if (pedestalPrefab != null) RewardPedestal.Spawn(pedestalPrefab, spot, this);
            Chest chestPrefab = chestObject != null ? chestObject.GetComponent<Chest>() : null;
            if (chestPrefab != null && manager.CurrentGameType == GameManager.GameType.SINGLE_PLAYER) Chest.Spawn(chestPrefab, spot);
            else if (chestPrefab != null) Chest.Spawn(chestPrefab, spot, this, false);
            if (manager.CurrentGameType == GameManager.GameType.COOP_2_PLAYER && manager.SecondaryPlayer != null && manager.SecondaryPlayer.healthHaver.IsDead)
                player.ResurrectFromBossKill();
        }

        public void ProcessRoomEvents(RoomEventTriggerCondition eventCondition) { }

        public void HandleRoomAction(RoomEventTriggerAction action) { }

        public void HandleFields(PrototypePlacedObjectData placedObjectData, GameObject placedObject) { }

        public void ResetPredefinedRoomLikeDarkSouls()
        {
            if (OnDarkSoulsReset == null || DarkSoulsRoomResetDependencies == null)
            {
                m_hasGivenReward = false;
            }
            else
            {
                for (int i = 0; i < DarkSoulsRoomResetDependencies.Count; i++)
                    if (DarkSoulsRoomResetDependencies[i] != null) DarkSoulsRoomResetDependencies[i].m_hasGivenReward = false;
            }
            if (area.IsProceduralRoom)
            {
                PlayerHasTakenDamageInThisRoom = false;
            }
            else
            {
                if (activeEnemies != null) activeEnemies.Clear();
                PrototypeDungeonRoom prototype = area.prototypeRoom;
                List<PrototypePlacedObjectData> placedObjects = prototype != null ? prototype.placedObjects : new List<PrototypePlacedObjectData>();
                for (int i = 0; i < placedObjects.Count; i++)
                {
                    PrototypePlacedObjectData placed = placedObjects[i];
                    GameObject created = null;
                    if (placed.placeableContents != null)
                    {
                        created = placed.placeableContents.InstantiateObject(this, area.basePosition, false, false);
                    }
                    else if (placed.nonenemyBehaviour != null)
                    {
                        DungeonPlaceableBehaviour behaviour = placed.nonenemyBehaviour;
                        if (behaviour != null && behaviour.GetComponent<AIActor>() != null) created = behaviour.InstantiateObjectOnlyActors(this, area.basePosition, false);
                        else if (behaviour != null) created = behaviour.InstantiateObject(this, area.basePosition, false);
                    }
                    if (created != null) HandleFields(placed, created);
                }
            }
            Pixelator pixelator = Pixelator.Instance;
            if (pixelator != null) pixelator.ProcessOcclusionChange(GetCenterCell(), 1f, this, false);
            if (OnDarkSoulsReset != null) OnDarkSoulsReset();
        }

        /// <summary>
        /// Sets the flag and raises OnChangedTerrifyingDarkState at once, then ends without
        /// waiting; duration and both intensities are ignored, where the game's coroutine fades the
        /// room's lighting over the duration.
        /// </summary>
        public IEnumerator HandleBecomeTerrifyingDarkRoom(float duration, float goalIntensity = 0.1f, float lightIntensity = 1f, bool reverse = false)
        {
            IsDarkAndTerrifying = !reverse;
            if (OnChangedTerrifyingDarkState != null) OnChangedTerrifyingDarkState(IsDarkAndTerrifying);
            yield break;
        }

        public bool WillSealOnEntry() { return false; }

        public IntVector2 GetCenteredVisibleClearSpot(int footprintX, int footprintY)
        {
            return GetCenterCell();
        }

        public IntVector2 GetCenteredVisibleClearSpot(int footprintX, int footprintY, ref bool success, bool excludeWalls = false)
        {
            success = true;
            return GetCenterCell();
        }

        public IntVector2? GetRandomAvailableCell(IntVector2? footprint = null, CellTypes? passableCellTypes = null, bool canPassOccupied = false, Pathfinding.CellValidator cellValidator = null)
        {
            return GetCenterCell();
        }

        /// <summary>
        /// Spawns nothing and always returns null, whatever the collection and position, so
        /// HandleRoomClearReward here only marks the reward as given; the game's room spawns a
        /// reward chest at pos.
        /// </summary>
        public Chest SpawnRoomRewardChest(WeightedGameObjectCollection chestCollection, IntVector2 pos)
        {
            return null;
        }
    }
}
