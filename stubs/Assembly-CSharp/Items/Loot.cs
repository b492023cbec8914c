// Stand-in for the game's assembly (Assembly-CSharp): loot tables, reward manager, pickup database and loot spawning.
// Plain types holding state; no game logic. Members are written from their callers in the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

public class GenericLootTable
{
    /// <summary>
    /// Always empty in this stub, while the game's table compiles its weighted entries.
    /// </summary>
    public List<WeightedGameObject> GetCompiledRawItems()
    {
        return new List<WeightedGameObject>();
    }

    /// <summary>
    /// Returns an empty collection whatever the spice total, so no draw from it can give an item.
    /// The game's version builds the weighted collection from the table.
    /// </summary>
    public WeightedGameObjectCollection GetCompiledCollection()
    {
        // The spice the players carry (the primary's, then the second player's) weighs on the loot.
        int spice = GameManager.Instance.PrimaryPlayer.spiceCount;
        if (GameManager.Instance.SecondaryPlayer != null) spice += GameManager.Instance.SecondaryPlayer.spiceCount;
        return new WeightedGameObjectCollection();
    }
}

public class LootData
{
    public GenericLootTable lootTable;
    public bool canDropMultipleItems;
    public List<GenericLootTable> overrideItemLootTables = new List<GenericLootTable>();
    public List<PickupObject.ItemQuality> overrideItemQualities = new List<PickupObject.ItemQuality>();
    public bool CompletesSynergy;

    public GameObject GetItemForPlayer(PlayerController player, GenericLootTable tableToUse, List<GameObject> excludedObjects, int tierShift, bool excludeGuns, PickupObject.ItemQuality? overrideQuality, System.Random generatorRandom)
    {
        // The spice the players carry (the primary's, then the second player's) weighs on the loot.
        int spice = GameManager.Instance.PrimaryPlayer.spiceCount;
        if (GameManager.Instance.SecondaryPlayer != null) spice += GameManager.Instance.SecondaryPlayer.spiceCount;
        // Always null here: the spice is summed but not used, and no item is chosen, unlike the
        // game's loot data.
        return null;
    }
}

public class RewardManager
{
    public enum RewardSource
    {
        UNSPECIFIED,
    }

    public GenericLootTable GunsLootTable;
    public GenericLootTable ItemsLootTable;
    public float ItemVsGunChanceBossReward;
    public FloorRewardData CurrentRewardData;
    public GameObject BowlerNotePostRainbow;
    public Chest D_Chest;
    public Chest C_Chest;
    public Chest B_Chest;
    public Chest A_Chest;
    public Chest S_Chest;
    public Chest Rainbow_Chest;
    public Chest Synergy_Chest;

    public GameObject GetItemForPlayer(PlayerController player, GenericLootTable tableToUse, PickupObject.ItemQuality targetQuality, List<GameObject> excludedObjects, bool ignorePlayerTraits = false, System.Random safeRandom = null, bool bossStyle = false, List<GameObject> additionalExcludedObjects = null, bool forceSynergyCompletion = false, RewardSource rewardSource = RewardSource.UNSPECIFIED)
    {
        // The spice the players carry (the primary's, then the second player's) weighs on the loot.
        int spice = GameManager.Instance.PrimaryPlayer.spiceCount;
        if (GameManager.Instance.SecondaryPlayer != null) spice += GameManager.Instance.SecondaryPlayer.spiceCount;
        // Always null in this stub, whereas the game's reward manager picks an item of the target
        // quality from the table.
        return null;
    }

    public GameObject GetRawItem(GenericLootTable tableToUse, PickupObject.ItemQuality targetQuality, List<GameObject> excludedObjects, bool ignorePlayerTraits = false, System.Random safeRandom = null)
    {
        return null;
    }

    public GameObject GetRewardObjectBossStyle(PlayerController player)
    {
        return null;
    }

    /// <summary>
    /// The three chest spawners create nothing here and always return null.
    /// </summary>
    public Chest SpawnTotallyRandomChest(IntVector2 position)
    {
        return null;
    }

    public Chest SpawnRewardChestAt(IntVector2 position)
    {
        return null;
    }

    public Chest SpawnRoomClearChestAt(IntVector2 position)
    {
        return null;
    }
}

public class PickupObjectDatabase : ObjectDatabase<PickupObject>
{
    private static PickupObjectDatabase m_instance;

    public static PickupObjectDatabase Instance
    {
        get
        {
            if (m_instance == null)
            {
                // The database the game's resources hold, with every pickup already in it.
                m_instance = BraveResources.Load<PickupObjectDatabase>("PickupObjectDatabase", ".asset") ?? new PickupObjectDatabase();
            }
            return m_instance;
        }
        set { m_instance = value; }
    }

    public static bool HasInstance
    {
        get { return m_instance != null; }
    }

    public static PickupObject GetById(int id)
    {
        if (m_instance == null || id < 0 || id >= m_instance.Objects.Count)
        {
            return null;
        }
        return m_instance.Objects[id];
    }
}

public class FloorRewardManifest
{
    public List<PickupObject> PregeneratedBossRewards = new List<PickupObject>();
    public List<PickupObject> PregeneratedBossRewardsGunsOnly = new List<PickupObject>();
    private int m_bossIndex;
    private int m_bossGunIndex;

    public PickupObject GetNextBossReward(bool forceGun)
    {
        return null;
    }
}

public class FloorRewardData
{
    public PickupObject.ItemQuality GetRandomBossTargetQuality(System.Random safeRandom)
    {
        return PickupObject.ItemQuality.D;
    }

    public float DetermineCurrentMagnificence(bool isGenerationForMagnificence)
    {
        return 0f;
    }
}

public static class LootEngine
{
    public static DebrisObject SpawnItem(GameObject item, Vector3 spawnPosition, Vector2 spawnDirection, float force, bool invalidUntilGrounded = true, bool doDefaultItemPoof = false, bool disableHeightBoost = false)
    {
        return SpawnInternal(item, spawnPosition, spawnDirection, force, invalidUntilGrounded, doDefaultItemPoof, disableHeightBoost, false);
    }

    /// <summary>
    /// spawnDirection, force and the poof and height flags are ignored here. The method only
    /// returns a DebrisObject already on the object (null if there is none), whereas the game's
    /// loot engine tosses the item along the direction with the given force.
    /// </summary>
    private static DebrisObject SpawnInternal(GameObject item, Vector3 spawnPosition, Vector2 spawnDirection, float force, bool invalidUntilGrounded, bool doDefaultItemPoof, bool disableHeightBoost, bool isInstantiated)
    {
        if (item == null)
        {
            return null;
        }
        GameObject instance = isInstantiated ? item : UnityEngine.Object.Instantiate(item, spawnPosition, Quaternion.identity);
        return instance.GetComponent<DebrisObject>();
    }

    public static DebrisObject DropItemWithoutInstantiating(GameObject item, Vector3 spawnPosition, Vector2 spawnDirection, float force, bool invalidUntilGrounded, bool doDefaultItemPoof, bool disablePostprocessing, bool disableHeightBoost)
    {
        return SpawnInternal(item, spawnPosition, spawnDirection, force, invalidUntilGrounded, doDefaultItemPoof, disableHeightBoost, true);
    }

    public static List<DebrisObject> SpewLoot(List<GameObject> itemsToSpawn, Vector3 spawnPosition)
    {
        List<DebrisObject> spawned = new List<DebrisObject>();
        foreach (GameObject item in itemsToSpawn)
        {
            if (item == null)
            {
                continue;
            }
            GameObject instance = UnityEngine.Object.Instantiate<GameObject>(item, spawnPosition, Quaternion.identity);
            spawned.Add(DropItemWithoutInstantiating(instance, spawnPosition, Vector2.zero, 0f, true, false, false, false));
        }
        return spawned;
    }

    public static DebrisObject SpewLoot(GameObject itemToSpawn, Vector3 spawnPosition)
    {
        if (itemToSpawn == null)
        {
            return null;
        }
        GameObject instance = UnityEngine.Object.Instantiate<GameObject>(itemToSpawn, spawnPosition, Quaternion.identity);
        return DropItemWithoutInstantiating(instance, spawnPosition, Vector2.zero, 0f, true, false, false, false);
    }

    public static void GivePrefabToPlayer(GameObject item, PlayerController player)
    {
    }

    /// <summary>
    /// Always false and gives nothing in this stub; GivePrefabToPlayer above is empty too.
    /// </summary>
    public static bool TryGivePrefabToPlayer(GameObject item, PlayerController player, bool attemptForce = false)
    {
        return false;
    }

    public static void SpawnCurrency(Vector2 centerPoint, int amountToDrop, bool isMetaCurrency)
    {
    }

    public static void SpawnBowlerNote(GameObject note, Vector2 position, RoomHandler parentRoom, bool doPoof = false)
    {
    }

    public static void DoDefaultItemPoof(Vector2 worldPosition, bool ignoreTimeScale = false, bool muteAudio = false)
    {
    }

    public static void DoDefaultPurplePoof(Vector2 worldPosition, bool ignoreTimeScale = false)
    {
    }
}

public static class MagnificenceConstants
{
    /// <summary>
    /// Returns the target quality unchanged here, while the game's version can shift it by the
    /// current magnificence.
    /// </summary>
    public static PickupObject.ItemQuality ModifyQualityByMagnificence(PickupObject.ItemQuality targetQuality, float currentMagnificence)
    {
        return targetQuality;
    }
}
public class ObjectDatabase<T> : UnityEngine.ScriptableObject where T : UnityEngine.Object
{
    public List<T> Objects = new List<T>();
}

public class AssetBundleDatabase<T, U> where T : UnityEngine.Object
{
    public List<U> Entries = new List<U>();
}

public class EnemyDatabaseEntry
{
    public string myGuid;
    public string name;
    public UnityEngine.Object loadedPrefab;

    public T GetPrefab<T>() where T : UnityEngine.Object
    {
        return loadedPrefab as T;
    }
}

public class EnemyDatabase : AssetBundleDatabase<AIActor, EnemyDatabaseEntry>
{
    private static EnemyDatabase m_instance;

    public static EnemyDatabase Instance
    {
        get { return m_instance; }
        set { m_instance = value; }
    }

    public static bool HasInstance
    {
        get { return m_instance != null; }
    }

    public static AIActor GetOrLoadByGuid(string guid)
    {
        EnemyDatabaseEntry entry = GetEntry(guid);
        return entry != null ? entry.GetPrefab<AIActor>() : null;
    }

    public static EnemyDatabaseEntry GetEntry(string guid)
    {
        if (m_instance == null)
        {
            return null;
        }
        foreach (EnemyDatabaseEntry entry in m_instance.Entries)
        {
            if (entry != null && entry.myGuid == guid)
            {
                return entry;
            }
        }
        return null;
    }
}
