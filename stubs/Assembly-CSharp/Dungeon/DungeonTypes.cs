// Stand-in for the game's assembly (Assembly-CSharp): dungeon-wide data (tilesets, room prototypes, room events,
// prerequisites, weighted collections, level definitions, run data). Plain declarations; no game logic.
using System;
using System.Collections;
using System.Collections.Generic;
using Dungeonator;
using UnityEngine;

public class GlobalDungeonData
{
    [Flags]
    public enum ValidTilesets
    {
        GUNGEON = 1, CASTLEGEON = 2, SEWERGEON = 4, CATHEDRALGEON = 8, MINEGEON = 16, CATACOMBGEON = 32,
        FORGEGEON = 64, HELLGEON = 128, SPACEGEON = 256, PHOBOSGEON = 512, WESTGEON = 1024, OFFICEGEON = 2048,
        BELLYGEON = 4096, JUNGLEGEON = 8192, FINALGEON = 16384, RATGEON = 32768
    }
}

public struct Tribool
{
    public int value;

    public Tribool(int value) { this.value = value; }
}

public class PrototypePlacedObjectData
{
    public DungeonPlaceable placeableContents;
    public DungeonPlaceableBehaviour nonenemyBehaviour;
    public List<int> linkedTriggerAreaIDs = new List<int>();
    public int assignedPathIDx = -1;
    public int assignedPathStartNode;
}

public class PrototypeRoomObjectLayer
{
    public List<PrototypePlacedObjectData> placedObjects = new List<PrototypePlacedObjectData>();
}

public class PrototypeDungeonRoom : UnityEngine.Object
{
    public enum RoomCategory { CONNECTOR, HUB, NORMAL, BOSS, REWARD, SPECIAL, SECRET, ENTRANCE, EXIT }
    public enum RoomNormalSubCategory { COMBAT, TRAP }
    public enum RoomBossSubCategory { FLOOR_BOSS, MINI_BOSS }
    public enum RoomSpecialSubCategory { UNSPECIFIED_SPECIAL, STANDARD_SHOP, WEIRD_SHOP, MAIN_STORY, NPC_STORY, CATACOMBS_BRIDGE_ROOM }

    public string GUID = string.Empty;
    public int Width;
    public int Height;
    public RoomCategory category = RoomCategory.NORMAL;
    public RoomNormalSubCategory subCategoryNormal;
    public RoomBossSubCategory subCategoryBoss;
    public PrototypeDungeonRoom MirrorSource;
    public GameObject doorTopDecorable;
    public PrototypeRoomExitData exitData = new PrototypeRoomExitData();
    public List<SerializedPath> paths = new List<SerializedPath>();
    public List<PrototypePlacedObjectData> placedObjects = new List<PrototypePlacedObjectData>();
    public List<PrototypeRoomObjectLayer> additionalObjectLayers = new List<PrototypeRoomObjectLayer>();
}

public enum RoomEventTriggerCondition { ON_ENTER, ON_EXIT, ON_ENEMIES_CLEARED, ON_ENTER_WITH_ENEMIES, TIMED }

public enum RoomEventTriggerAction { SEAL_ROOM, UNSEAL_ROOM, BECOME_TERRIFYING_AND_DARK, END_TERRIFYING_AND_DARK }

public interface IEventTriggerable
{
    void Trigger(int index);
}

public class RoomEventTriggerArea
{
    public HashSet<IntVector2> triggerCells = new HashSet<IntVector2>();
    public List<IEventTriggerable> events = new List<IEventTriggerable>();

    public void AddGameObject(GameObject obj)
    {
        foreach (IEventTriggerable t in obj.GetComponentsInChildren<IEventTriggerable>()) events.Add(t);
    }
}

public class DungeonPrerequisite
{
    public enum PrerequisiteType { ENCOUNTER, COMPARISON, CHARACTER, TILESET, FLAG, DEMO_MODE, MAXIMUM_COMPARISON, ENCOUNTER_OR_FLAG, NUMBER_PASTS_COMPLETED }
    public enum PrerequisiteOperation { LESS_THAN, EQUAL_TO, GREATER_THAN }

    public PrerequisiteType prerequisiteType;
    public PrerequisiteOperation prerequisiteOperation;
    public string encounteredObjectGuid;
    public PrototypeDungeonRoom encounteredRoom;
    public int requiredNumberOfEncounters = 1;
    public TrackedStats statToCheck;
    public TrackedMaximums maxToCheck;
    public float comparisonValue;
    public bool requireCharacter;
    public PlayableCharacters requiredCharacter;
    public bool requireTileset;
    public GlobalDungeonData.ValidTilesets requiredTileset;
    public GungeonFlags saveFlagToCheck;
    public bool requireFlag;

    public bool CheckConditionsFulfilled()
    {
        if (prerequisiteType == PrerequisiteType.FLAG)
            return GameStatsManager.Instance.GetFlag(saveFlagToCheck) == requireFlag;
        return true;
    }
}

public class WeightedGameObject
{
    public GameObject gameObject;
    public float weight = 1f;
    public bool forceDuplicatesPossible;
    public DungeonPrerequisite[] additionalPrerequisites = new DungeonPrerequisite[0];
}

public class WeightedGameObjectCollection
{
    public List<WeightedGameObject> elements = new List<WeightedGameObject>();

    /// <summary>
    /// Always gives the first element's object (null when the list is empty) and ignores every
    /// weight, whereas the game draws an element at random by weight.
    /// </summary>
    public GameObject SelectByWeight()
    {
        return elements.Count > 0 ? elements[0].gameObject : null;
    }

    /// <summary>
    /// Gives the first non-null object not already in extant, ignoring weights, prerequisites,
    /// weightModifier and useSeedRandom, where the game picks at random among the eligible
    /// elements.
    /// </summary>
    public GameObject SelectByWeightWithoutDuplicatesFullPrereqs(List<GameObject> extant, Func<GameObject, float, float> weightModifier, bool useSeedRandom = false)
    {
        for (int i = 0; i < elements.Count; i++)
            if (elements[i].gameObject != null && (extant == null || !extant.Contains(elements[i].gameObject)))
                return elements[i].gameObject;
        return null;
    }

    public GameObject SubshopStyleSelectByWeightWithoutDuplicatesFullPrereqs(List<GameObject> extant, Func<GameObject, float, float> weightModifier, int minElements, bool useSeedRandom = false)
    {
        return SelectByWeightWithoutDuplicatesFullPrereqs(extant, weightModifier, useSeedRandom);
    }
}

public class SharedDungeonSettings : MonoBehaviour
{
    public WeightedGameObjectCollection ChestsForBosses;
    public ExplosionData DefaultExplosionData;
    public float MimicChance;
    public float MimicChancePerCurseLevel;
    public List<DungeonPrerequisite> MimicPrerequisites = new List<DungeonPrerequisite>();
    public float PedestalMimicChance;
    public float PedestalMimicChancePerCurseLevel;
    public List<DungeonPrerequisite> PedestalMimicPrerequisites = new List<DungeonPrerequisite>();
    public GameObject additionalCheeseDustup;
    public GameObject additionalTableDustup;
    public GameObject additionalWebDustup;

    /// <summary>
    /// Both mimic checks always give false here, whatever the chance passed in, unlike the game,
    /// which rolls against its mimic chances.
    /// </summary>
    public bool RandomShouldBecomeMimic(float overrideChance = -1f) { return false; }

    public bool RandomShouldBecomePedestalMimic(float overrideChance = -1f) { return false; }
}

public class DungeonFlowLevelEntry
{
    public string flowPath;
    public bool forceUseIfAvailable;
}

public class GameLevelDefinition
{
    public string dungeonSceneName;
    public string dungeonPrefabPath;
    public float bossDpsCap = -1f;
    public List<DungeonFlowLevelEntry> flowEntries = new List<DungeonFlowLevelEntry>();
}

public class RunData
{
    public bool SpawnAngryToadie;
    public int[] AgdInjectionRunCounts;
}

public struct ShortcutDefinition
{
    public string targetLevelName;
    public string sherpaTextKey;
    public bool IsBossRush;
    public bool IsSuperBossRush;
}

public static class FlowDatabase
{
    private static readonly Dictionary<string, DungeonFlow> s_flows = new Dictionary<string, DungeonFlow>();

    /// <summary>
    /// Nothing ever adds to s_flows, so this always returns null instead of loading the named flow.
    /// </summary>
    public static DungeonFlow GetOrLoadByName(string name)
    {
        DungeonFlow flow;
        s_flows.TryGetValue(name, out flow);
        return flow;
    }
}

public static class ResourceManager
{
    internal static Dictionary<string, AssetBundle> LoadedBundles = new Dictionary<string, AssetBundle>();
}

public class BossManager { }

public class OccupiedCells
{
    private RoomHandler m_cachedRoom;
}

public class MidGameSaveData
{
    public static bool IsInitializingPlayerData;

    public void InitializePlayerData(PlayerController p1, PlayerController p2) { }
}

public class MonsterHuntQuest
{
    public List<string> ValidTargetMonsterGuids = new List<string>();

    public bool ContainsEnemy(string guid) { return ValidTargetMonsterGuids.Contains(guid); }
}

public class MonsterHuntProgress
{
    public MonsterHuntQuest ActiveQuest;

    public void ForceIncrementKillCount() { }

    public void ProcessKill(AIActor target) { }

    public void ProcessStatuesKill() { }
}

public static class DungeonPlaceableUtility
{
    /// <summary>
    /// Only copies the object and places it at the room's base plus location; deferConfiguration,
    /// awakenAnimType and autoEngage are ignored here.
    /// </summary>
    public static GameObject InstantiateDungeonPlaceable(GameObject objectToInstantiate, RoomHandler targetRoom, IntVector2 location, bool deferConfiguration = false, AIActor.AwakenAnimationType awakenAnimType = AIActor.AwakenAnimationType.Default, bool autoEngage = false)
    {
        if (objectToInstantiate == null) return null;
        GameObject result = UnityEngine.Object.Instantiate(objectToInstantiate);
        result.transform.position = (targetRoom != null ? targetRoom.area.basePosition + location : location).ToVector3();
        return result;
    }

    public static GameObject InstantiateDungeonPlaceableOnlyActors(GameObject objectToInstantiate, RoomHandler targetRoom, IntVector2 location, bool deferConfiguration)
    {
        return objectToInstantiate != null && objectToInstantiate.GetComponent<AIActor>() != null
            ? InstantiateDungeonPlaceable(objectToInstantiate, targetRoom, location, deferConfiguration)
            : null;
    }
}

public static class FloodFillUtility
{
    private static readonly HashSet<IntVector2> s_filled = new HashSet<IntVector2>();

    /// <summary>
    /// Marks every cell of the room's rectangle and ignores startPosition and wallTolerance, rather
    /// than flooding outward from the start through reachable cells.
    /// </summary>
    public static void PreprocessContiguousCells(RoomHandler room, IntVector2 startPosition, int wallTolerance = 0)
    {
        s_filled.Clear();
        if (room == null) return;
        for (int x = 0; x < room.area.dimensions.x; x++)
            for (int y = 0; y < room.area.dimensions.y; y++)
                s_filled.Add(room.area.basePosition + new IntVector2(x, y));
    }

    public static bool WasFilled(IntVector2 cell) { return s_filled.Contains(cell); }
}

// Builds the floor's tilemap; the stand-in has none to build.
public class TK2DDungeonAssembler
{
    public IEnumerator ConstructTK2DDungeon(Dungeon d, tk2dTileMap map)
    {
        yield break;
    }
}

// The mine-cart prefab source; the stand-in holds no prefabs.
public static class RobotDave
{
    public static DungeonPlaceableBehaviour GetMineCartPrefab() { return null; }
}

// Marks a rigidbody's cells as blocked for pathfinding; the stand-in keeps no pathfinding grid.
public static class PathBlocker
{
    public static void BlockRigidbody(SpeculativeRigidbody rigidbody, bool value) { }
}
