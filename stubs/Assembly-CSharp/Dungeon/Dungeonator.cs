// Stand-in for the game's assembly (Assembly-CSharp): the Dungeonator namespace (dungeon, its cell grid, areas, exits).
// Plain state holders; the host program builds one room with one player. No game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Dungeonator
{
    public enum CellType { WALL, FLOOR, PIT }

    [Flags]
    public enum CellTypes { WALL = 1, FLOOR = 2, PIT = 4 }

    public class CellVisualData
    {
        public bool IsFeatureCell;
        public GameObject lightObject;
    }

    public class CellOcclusionData
    {
        public RuntimeExitDefinition occlusionParentDefintion;
        public float cellOcclusion;
        public bool cellOcclusionDirty;
        public int cellRoomVisiblityCount;
        public int cellRoomVisitedCount;
        public float cellVisibleTargetOcclusion;
        public float cellVisitedTargetOcclusion;
        public bool overrideOcclusion;
        public float remainingDelay;
        public bool sharedRoomAndExitCell;
    }

    public class CellData
    {
        public IntVector2 position;
        public CellType type;
        public RoomHandler parentRoom;
        public RoomHandler nearestRoom;
        public RoomHandler connectedRoom1;
        public RoomHandler connectedRoom2;
        public bool isExitCell;
        public bool containsTrap;
        public bool isOccupied;
        public bool isDoorFrameCell;
        public bool isRoomInternal = true;
        public bool isSecretRoomCell;
        public bool isWallMimicHideout;
        public bool isOccludedByTopWall;
        public bool fallingPrevented;
        public bool IsPlayerInaccessible;
        public bool IsTrapZone;
        public bool PreventRewardSpawn;
        public CellVisualData cellVisualData = new CellVisualData();
        public CellOcclusionData occlusionData = new CellOcclusionData();

        public CellData(int x, int y, CellType t = CellType.FLOOR) { position = new IntVector2(x, y); type = t; }
        public CellData(IntVector2 p, CellType t = CellType.FLOOR) { position = p; type = t; }

        public bool IsPassable { get { return type != CellType.WALL && !isOccupied; } }

        /// <summary>
        /// Always false in this stub, so no cell is ever treated as a face wall.
        /// </summary>
        public bool IsAnyFaceWall() { return false; }
    }

    public class PrototypeRoomExit
    {
        public enum ExitType { NO_RESTRICTION, ENTRANCE_ONLY, EXIT_ONLY }
        public enum ExitGroup { A, B, C, D, E, F, G, H }

        public DungeonData.Direction exitDirection;
        public ExitType exitType;
        public ExitGroup exitGroup;
        public bool containsDoor = true;
        public int exitLength = 3;
        public DungeonDoorController specifiedDoor;
        public List<Vector2> containedCells = new List<Vector2>();
    }

    public class PrototypeRoomExitData
    {
        public List<PrototypeRoomExit> exits = new List<PrototypeRoomExit>();
    }

    public enum DoorType { STANDARD, ONE_WAY, LOCKED }

    public class RuntimeRoomExitData
    {
        public PrototypeRoomExit referencedExit;
        public RuntimeRoomExitData linkedExit;
        public GameObject warpWingPortal;
        public int additionalExitLength;
        public bool jointedExit;
        public bool oneWayDoor;
        public bool isLockedDoor;
        public bool isCriticalPath;
        public bool isWarpWingStart;
        public DoorType forcedDoorType;

        public RuntimeRoomExitData(PrototypeRoomExit exit) { referencedExit = exit; }
    }

    public class RuntimeExitDefinition
    {
        public RoomHandler upstreamRoom;
        public RoomHandler downstreamRoom;
        public RuntimeRoomExitData upstreamExit;
        public RuntimeRoomExitData downstreamExit;
        public DungeonDoorController linkedDoor;
        public IntVector2 upstreamNearDoorPosition;
        public IntVector2 downstreamNearDoorPosition;
        public IntVector2 upstreamBasePosition;

        public RoomHandler.VisibilityStatus Visibility
        {
            get
            {
                RoomHandler.VisibilityStatus up = upstreamRoom != null ? upstreamRoom.visibility : RoomHandler.VisibilityStatus.OBSCURED;
                RoomHandler.VisibilityStatus down = downstreamRoom != null ? downstreamRoom.visibility : RoomHandler.VisibilityStatus.OBSCURED;
                return up > down ? up : down;
            }
        }

        public IntVector2 GetUpstreamBasePosition() { return upstreamBasePosition; }
        public IntVector2 GetUpstreamNearDoorPosition() { return upstreamNearDoorPosition; }
        public IntVector2 GetDownstreamNearDoorPosition() { return downstreamNearDoorPosition; }
    }

    public class CellArea
    {
        public IntVector2 basePosition;
        public IntVector2 dimensions;
        public Vector2 weightedOverlapMovementVector;
        public int variableBorderSizeX;
        public int variableBorderSizeY;
        public int borderDistance;
        public bool IsProceduralRoom;
        public string PrototypeRoomName;
        public PrototypeDungeonRoom.RoomCategory PrototypeRoomCategory = PrototypeDungeonRoom.RoomCategory.NORMAL;
        public PrototypeDungeonRoom.RoomNormalSubCategory PrototypeRoomNormalSubcategory;
        public PrototypeDungeonRoom.RoomSpecialSubCategory PrototypeRoomSpecialSubcategory;
        public PrototypeDungeonRoom.RoomBossSubCategory PrototypeRoomBossSubcategory;
        public bool PrototypeLostWoodsRoom;
        public PrototypeDungeonRoom prototypeRoom;
        public RuntimePrototypeRoomData runtimePrototypeData;
        public List<IntVector2> proceduralCells = new List<IntVector2>();
        public List<PrototypeRoomExit> instanceUsedExits = new List<PrototypeRoomExit>();
        public Dictionary<PrototypeRoomExit, RuntimeRoomExitData> exitToLocalDataMap = new Dictionary<PrototypeRoomExit, RuntimeRoomExitData>();

        public CellArea(IntVector2 p, IntVector2 d, int borderDistance = 0)
        {
            basePosition = p;
            dimensions = d;
            this.borderDistance = borderDistance;
        }

        public Vector2 UnitBottomLeft { get { return basePosition.ToVector2(); } }
        public Vector2 UnitTopRight { get { return (basePosition + dimensions).ToVector2(); } }
        public Vector2 UnitCenter { get { return basePosition.ToVector2() + dimensions.ToVector2() * 0.5f; } }
    }

    public class RuntimePrototypeRoomData
    {
        public List<RoomEventDefinition> roomEvents = new List<RoomEventDefinition>();
        public IntVector2 rewardChestSpawnPosition;
        public bool DoesUnsealOnClear() { return true; }
        public bool usesCustomAmbient;
        public Color customAmbient;
        public List<SerializedPath> paths = new List<SerializedPath>();
        public List<PrototypePlacedObjectData> placedObjects = new List<PrototypePlacedObjectData>();
        public List<PrototypeRoomObjectLayer> additionalObjectLayers = new List<PrototypeRoomObjectLayer>();
    }

    public class RoomEventDefinition
    {
        public RoomEventTriggerCondition condition;
        public RoomEventTriggerAction action;

        public RoomEventDefinition(RoomEventTriggerCondition c, RoomEventTriggerAction a) { condition = c; action = a; }
    }

    public class FlowActionLine
    {
        public Vector2 point1;
        public Vector2 point2;

        public FlowActionLine(Vector2 p1, Vector2 p2) { point1 = p1; point2 = p2; }
    }

    public class DungeonData
    {
        public enum Direction { NORTH, NORTHEAST, EAST, SOUTHEAST, SOUTH, SOUTHWEST, WEST, NORTHWEST }
        public enum LightGenerationStyle { STANDARD, FORCE_COLOR, RAT_HALLWAY }

        public CellData[][] cellData;
        public List<RoomHandler> rooms = new List<RoomHandler>();
        public RoomHandler Entrance;
        public RoomHandler Exit;

        public DungeonData(CellData[][] data)
        {
            cellData = data;
        }

        // The grid's size follows cellData, which runtime rooms resize.
        public int Width { get { return cellData != null ? cellData.Length : 0; } }
        public int Height { get { return cellData != null && cellData.Length > 0 && cellData[0] != null ? cellData[0].Length : 0; } }

        public CellData this[IntVector2 key]
        {
            get { return cellData[key.x][key.y]; }
            set { cellData[key.x][key.y] = value; }
        }

        public CellData this[int x, int y]
        {
            get { return cellData[x][y]; }
            set { cellData[x][y] = value; }
        }

        public void InitializeCoreData(List<RoomHandler> r)
        {
            rooms = r;
        }

        public static IntVector2 GetIntVector2FromDirection(Direction dir)
        {
            switch (dir)
            {
                case Direction.NORTH: return IntVector2.Up;
                case Direction.NORTHEAST: return IntVector2.One;
                case Direction.EAST: return IntVector2.Right;
                case Direction.SOUTHEAST: return new IntVector2(1, -1);
                case Direction.SOUTH: return IntVector2.Down;
                case Direction.SOUTHWEST: return IntVector2.NegOne;
                case Direction.WEST: return IntVector2.Left;
                default: return new IntVector2(-1, 1);
            }
        }

        public bool CheckInBounds(IntVector2 pos) { return CheckInBounds(pos.x, pos.y); }
        public bool CheckInBounds(int x, int y) { return x >= 0 && y >= 0 && x < Width && y < Height; }
        public bool CheckInBoundsAndValid(IntVector2 pos) { return CheckInBoundsAndValid(pos.x, pos.y); }
        public bool CheckInBoundsAndValid(int x, int y) { return CheckInBounds(x, y) && cellData[x][y] != null; }

        public CellData GetCellSafe(IntVector2 pos) { return CheckInBounds(pos) ? cellData[pos.x][pos.y] : null; }
        public CellData GetCellSafe(int x, int y) { return CheckInBounds(x, y) ? cellData[x][y] : null; }

        public List<CellData> GetCellNeighbors(CellData d, bool getDiagonals = false)
        {
            var result = new List<CellData>();
            IntVector2[] dirs = getDiagonals ? IntVector2.CardinalsAndOrdinals : IntVector2.Cardinals;
            for (int i = 0; i < dirs.Length; i++) result.Add(GetCellSafe(d.position + dirs[i]));
            return result;
        }

        public RoomHandler GetAbsoluteRoomFromPosition(IntVector2 pos)
        {
            CellData cell = GetCellSafe(pos);
            if (cell != null && cell.parentRoom != null) return cell.parentRoom;
            for (int i = 0; i < rooms.Count; i++)
                if (rooms[i].ContainsPosition(pos)) return rooms[i];
            return null;
        }

        public RoomHandler GetRoomFromPosition(IntVector2 pos) { return GetAbsoluteRoomFromPosition(pos); }

        /// <summary>
        /// These wall queries always give false here, whatever the cell.
        /// </summary>
        public bool isTopWall(int x, int y) { return false; }
        public bool isFaceWallLower(int x, int y) { return false; }
        public bool isFaceWallHigher(int x, int y) { return false; }

        /// <summary>
        /// Yields at once and paints no tiles onto tilemapRef.
        /// </summary>
        public IEnumerator Apply(TileIndices indices, TilemapDecoSettings decoSettings, tk2dTileMap tilemapRef)
        {
            yield break;
        }

        /// <summary>
        /// Empty here, so no puzzle items are ever placed.
        /// </summary>
        public void DistributeComplexSecretPuzzleItems(List<PickupObject> requiredObjects, RoomHandler puzzleRoom, bool preferSignatureEnemies = false, float chanceToSpawnInNormalRoom = 0f) { }
    }

    public class TileIndices
    {
        public GlobalDungeonData.ValidTilesets tilesetId;
    }

    public class TilemapDecoSettings { }

    public class DungeonFlow : UnityEngine.Object { }

    public class DungeonPlaceableVariant
    {
        public GameObject nonenemyBehaviour;
        public string enemyPlaceableGuid;

        public GameObject GetOrLoadPlaceableObject { get { return nonenemyBehaviour; } }
    }

    public class DungeonPlaceable : UnityEngine.Object
    {
        public List<DungeonPlaceableVariant> variantTiers = new List<DungeonPlaceableVariant>();

        public GameObject InstantiateObject(RoomHandler targetRoom, IntVector2 location, bool onlyInstantiateAIActors = false, bool deferConfiguration = false)
        {
            int variant;
            return InstantiateObject(targetRoom, location, out variant);
        }

        /// <summary>
        /// Takes variant 0 unless forceVariant is set, instead of choosing among the tiers;
        /// onlyInstantiateAIActors and deferConfiguration are ignored, and an index past the list
        /// gives null.
        /// </summary>
        public GameObject InstantiateObject(RoomHandler targetRoom, IntVector2 location, out int variantIndex, int forceVariant = -1, bool onlyInstantiateAIActors = false, bool deferConfiguration = false)
        {
            variantIndex = forceVariant >= 0 ? forceVariant : 0;
            if (variantIndex >= variantTiers.Count) return null;
            return InstantiateInternal(variantTiers[variantIndex], targetRoom, location, deferConfiguration);
        }

        /// <summary>
        /// Only nonenemyBehaviour is copied, so a variant known only by enemyPlaceableGuid gives
        /// null, and the copy sits at location with no room base offset added.
        /// </summary>
        private GameObject InstantiateInternal(DungeonPlaceableVariant selectedVariant, RoomHandler targetRoom, IntVector2 location, bool deferConfiguration)
        {
            if (selectedVariant == null || selectedVariant.nonenemyBehaviour == null) return null;
            GameObject result = UnityEngine.Object.Instantiate(selectedVariant.nonenemyBehaviour);
            result.transform.position = location.ToVector3();
            return result;
        }
    }

    public class DungeonDebugSettings
    {
        public bool DISABLE_OUTLINES;
    }

    public class Dungeon : MonoBehaviour
    {
        public static bool IsGenerating;

        public DungeonData data;
        public TileIndices tileIndices = new TileIndices();
        public SharedDungeonSettings sharedSettingsPrefab;
        public DungeonPlaceable phantomBlockerDoorObjects;
        public DungeonDebugSettings debugSettings;
        public DustUpVFX dungeonDustups;
        private tk2dTileMap m_mainTilemap;

        public tk2dTileMap MainTilemap { get { return m_mainTilemap; } set { m_mainTilemap = value; } }
        public string DungeonShortName = string.Empty;
        public GameManager.LevelOverrideState LevelOverrideType;
        public int BossMasteryTokenItemId = -1;
        public bool HasGivenMasteryToken;
        public bool HasGivenBossrushGun;
        public bool IsEndTimes;
        public bool IsGlitchDungeon;
        public bool CurseReaperActive;
        public bool SuppressEmergencyCrates;
        public bool PreventPlayerLightInDarkTerrifyingRooms;
        public bool PlayerIsLight;
        public Color PlayerLightColor = Color.white;
        public float PlayerLightIntensity = 3f;
        public float PlayerLightRadius = 5f;
        public float GeneratedMagnificence;
        public Action OnAnyRoomVisited;

        public RoomHandler GetRoomFromPosition(IntVector2 pos) { return data != null ? data.GetAbsoluteRoomFromPosition(pos) : null; }

        public bool ShouldReallyFall(Vector2 position)
        {
            IntVector2 cell = new IntVector2(Mathf.FloorToInt(position.x), Mathf.FloorToInt(position.y));
            CellData d = data != null ? data.GetCellSafe(cell) : null;
            return d != null && d.type == CellType.PIT && !d.fallingPrevented;
        }

        public void SpawnCurseReaper() { CurseReaperActive = true; }

        public void FloorReached() { }
        public void FloorCleared()
        {
            GameStatsManager.Instance.SetFlag(GungeonFlags.NONE, true);
        }
        public void DarkSoulsReset(PlayerController primaryPlayer, bool dropItems = true, int cursedHealthMaximum = -1)
        {
            StartCoroutine(HandleDarkSoulsReset_CR(primaryPlayer, dropItems, cursedHealthMaximum));
        }

        // The screen fades out, the player is held and put back at the last lit bonfire (else the entrance),
        // the room is reset, the player's armor cleared, and the player falls back in as the screen fades in
        // (the calls the plug-in's reset rewrite reroutes).
        private IEnumerator HandleDarkSoulsReset_CR(PlayerController p, bool dropItems, int cursedHealthMaximum)
        {
            RoomHandler target = data != null ? data.Entrance : null;
            Pixelator.Instance.FadeToBlack(0.5f, false, 0f);
            GameManager.Instance.ForceUnpause();
            yield return null;
            if (target == null || p == null) yield break;
            p.CurrentInputState = PlayerInputState.NoInput;
            GameObject bonfire = ExtraLifeItem.LastActivatedBonfire;
            IntVector2 cell = target.GetCenteredVisibleClearSpot(2, 2);
            p.transform.position = bonfire != null ? bonfire.transform.position : cell.ToVector3();
            target.ResetPredefinedRoomLikeDarkSouls();
            p.healthHaver.Armor = 0f;
            p.DoInitialFallSpawn(0.5f);
            p.CurrentInputState = PlayerInputState.AllInput;
            Pixelator.Instance.FadeToBlack(0.5f, true, 0f);
        }

        // Generation: the layout from a generator seeded with the run's seed, then its rooms assembled into the
        // scene (each gets its exit definitions: none).
        public IEnumerator Regenerate(bool cleanup)
        {
            IsGenerating = true;
            try
            {
                LoopDungeonGenerator generator = new LoopDungeonGenerator(this, GameManager.Instance.CurrentRunSeed);
                foreach (object step in generator.GenerateDungeonLayoutDeferred()) yield return step;
                data = generator.DeferredGeneratedData;
                foreach (RoomHandler room in data.rooms)
                    if (room.exitDefinitionsByExit == null) room.exitDefinitionsByExit = new Dictionary<RoomHandler, RuntimeExitDefinition>();
            }
            finally
            {
                IsGenerating = false;
            }
        }

        private IEnumerator PostDungeonGenerationCleanup()
        {
            yield break;
        }

        // Runtime rooms: each new room is placed to the right of the current grid, which grows to hold it; the
        // room is added to data.rooms and returned.
        public RoomHandler AddRuntimeRoom(IntVector2 dimensions, GameObject roomPrefab)
        {
            IntVector2 basePosition = new IntVector2(data.Width, 0);
            data.cellData = BraveUtility.MultidimensionalArrayResize(data.cellData, data.Width, data.Height,
                Math.Max(data.Width, basePosition.x + dimensions.x), Math.Max(data.Height, basePosition.y + dimensions.y));
            return AddRoom(new CellArea(basePosition, dimensions));
        }

        public RoomHandler AddRuntimeRoom(PrototypeDungeonRoom prototype, Action<RoomHandler> postProcessCellData = null, DungeonData.LightGenerationStyle lightStyle = DungeonData.LightGenerationStyle.STANDARD)
        {
            if (prototype == null) return null;
            IntVector2 dimensions = new IntVector2(prototype.Width, prototype.Height);
            IntVector2 basePosition = new IntVector2(data.Width, 0);
            data.cellData = BraveUtility.MultidimensionalArrayResize(data.cellData, data.Width, data.Height,
                Math.Max(data.Width, basePosition.x + dimensions.x), Math.Max(data.Height, basePosition.y + dimensions.y));
            RoomHandler room = AddRoom(new CellArea(basePosition, dimensions) { prototypeRoom = prototype });
            if (postProcessCellData != null) postProcessCellData(room);
            return room;
        }

        // basePositions are relative to the cluster's origin, the grid's current width.
        public List<RoomHandler> AddRuntimeRoomCluster(List<PrototypeDungeonRoom> prototypes, List<IntVector2> basePositions, Action<List<RoomHandler>> postProcessCellData = null, DungeonData.LightGenerationStyle lightStyle = DungeonData.LightGenerationStyle.STANDARD)
        {
            int originX = data.Width;
            int extentX = 0, extentY = 0;
            for (int i = 0; i < prototypes.Count; i++)
            {
                extentX = Math.Max(extentX, basePositions[i].x + prototypes[i].Width);
                extentY = Math.Max(extentY, basePositions[i].y + prototypes[i].Height);
            }
            data.cellData = BraveUtility.MultidimensionalArrayResize(data.cellData, data.Width, data.Height,
                data.Width + extentX, Math.Max(data.Height, extentY));
            List<RoomHandler> result = new List<RoomHandler>();
            for (int i = 0; i < prototypes.Count; i++)
            {
                CellArea area = new CellArea(new IntVector2(originX + basePositions[i].x, basePositions[i].y),
                    new IntVector2(prototypes[i].Width, prototypes[i].Height));
                area.prototypeRoom = prototypes[i];
                result.Add(AddRoom(area));
            }
            if (postProcessCellData != null) postProcessCellData(result);
            return result;
        }

        /// <summary>
        /// Makes an empty room of the given size at the grid's right edge; basePosition,
        /// sourceRoom, tilemapExpansion and ignoreOtherRoomCells are ignored, so nothing is copied
        /// from the source chunk.
        /// </summary>
        public RoomHandler RuntimeDuplicateChunk(IntVector2 basePosition, IntVector2 dimensions, int tilemapExpansion, RoomHandler sourceRoom = null, bool ignoreOtherRoomCells = false)
        {
            IntVector2 newBasePosition = new IntVector2(data.Width, 0);
            data.cellData = BraveUtility.MultidimensionalArrayResize(data.cellData, data.Width, data.Height,
                Math.Max(data.Width, newBasePosition.x + dimensions.x), Math.Max(data.Height, newBasePosition.y + dimensions.y));
            return AddRoom(new CellArea(newBasePosition, dimensions));
        }

        private RoomHandler AddRoom(CellArea area)
        {
            RoomHandler room = new RoomHandler(area);
            data.rooms.Add(room);
            return room;
        }
    }

    public class LoopDungeonGenerator
    {
        private const int RoomCells = 32;
        private DungeonFlow m_assignedFlow;
        private int m_lastAssignedSeed;
        public DungeonData DeferredGeneratedData;

        // A generator for this dungeon and seed; its flow is the dungeon's own.
        public LoopDungeonGenerator(Dungeon d, int dungeonSeed)
        {
            m_assignedFlow = new DungeonFlow { name = d.name };
            // The seed is stored, but the layout below never reads it, so every seed gives the
            // same single room.
            m_lastAssignedSeed = dungeonSeed;
        }

        // The layout, before any scene assembly: one room of 32 cells square at the origin of a grid one cell
        // larger, the room both entrance and exit.
        public IEnumerable GenerateDungeonLayoutDeferred()
        {
            CellData[][] cells = new CellData[RoomCells + 1][];
            for (int x = 0; x <= RoomCells; x++)
            {
                cells[x] = new CellData[RoomCells + 1];
                for (int y = 0; x < RoomCells && y < RoomCells; y++) cells[x][y] = new CellData(x, y);
            }
            RoomHandler room = new RoomHandler(new CellArea(new IntVector2(0, 0), new IntVector2(RoomCells, RoomCells)));
            DungeonData data = new DungeonData(cells);
            data.rooms.Add(room);
            data.Entrance = room;
            data.Exit = room;
            DeferredGeneratedData = data;
            yield break;
        }
    }
}

namespace Dungeonator.TileSystem { internal static class NamespaceAnchor { } }
namespace Dungeonator.SerializedPathfinding { internal static class NamespaceAnchor { } }
