// Stand-in for the game's assembly (Assembly-CSharp): chest save data, reward pedestals and mimics.
// Plain types holding state; no game logic. Members are written from their callers in the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

public class CachedChestData
{
    public CachedChestData(Chest chest)
    {
    }

    public CachedChestData(string data)
    {
        Deserialize(data);
    }

    /// <summary>
    /// Serialize gives an empty string and Deserialize ignores its input. A chest cached through
    /// this stub therefore keeps nothing of its contents, unlike the game's cached data.
    /// </summary>
    public string Serialize()
    {
        return string.Empty;
    }

    public void Deserialize(string data)
    {
    }

    public void SpawnChest(IntVector2 position)
    {
    }
}

public class RewardPedestal : BraveBehaviour, IPlayerInteractable
{
    public PickupObject contents;
    public LootData lootTable;
    public bool pickedUp;
    public bool IsMimic;
    public string MimicGuid;
    public bool IsBossRewardPedestal;
    public bool ReturnCoopPlayerOnLand;
    public bool SpawnsTertiarySet;
    public bool UsesDelayedConfiguration;
    public bool UsesSpecificItem;
    public string spawnAnimName;
    public GameObject VFX_PreSpawn;
    private tk2dBaseSprite m_itemDisplaySprite;
    private RoomHandler m_registeredIconRoom;
    private GameObject minimapIconInstance;
    private RoomHandler m_room;

    public float GetOverrideMaxDistance()
    {
        return -1f;
    }

    public float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }

    public static RewardPedestal Spawn(RewardPedestal pedestalPrefab, IntVector2 basePosition, RoomHandler room)
    {
        if (pedestalPrefab == null)
        {
            return null;
        }
        GameObject instance = UnityEngine.Object.Instantiate(pedestalPrefab.gameObject, new Vector3(basePosition.x, basePosition.y, 0f), Quaternion.identity);
        RewardPedestal pedestal = instance.GetComponent<RewardPedestal>();
        pedestal.m_room = room;
        return pedestal;
    }

    public RoomHandler GetAbsoluteParentRoom()
    {
        return m_room;
    }

    public void ConfigureOnPlacement(RoomHandler room)
    {
        m_room = room;
    }

    public void ForceConfiguration()
    {
    }

    private IEnumerator SpawnBehavior_CR()
    {
        yield return null;
        bool returnCoopPlayer = ReturnCoopPlayerOnLand;
    }

    private void DetermineContents(PlayerController player)
    {
    }

    public void MaybeBecomeMimic()
    {
    }

    private void DoMimicTransformation(PickupObject overrideDeathRewards)
    {
    }

    private void OnDamaged(float damage)
    {
    }

    public void Interact(PlayerController player)
    {
    }

    private void DoPickup(PlayerController player)
    {
        pickedUp = true;
    }
}

public class WallMimicController : BraveBehaviour
{
    private bool m_isHidden;
    private DungeonData.Direction m_facingDirection;
    private GoopDoer m_goopDoer;

    public void ConfigureOnPlacement(RoomHandler room)
    {
    }

    private void Update()
    {
    }

    private void BecomeMimic()
    {
    }
}

public class BossDoorMimicIntroDoer : BraveBehaviour
{
    public DungeonDoorSubsidiaryBlocker PhantomDoorBlocker;
    private DungeonDoorController m_bossDoor;

    public void PlayerWalkedIn(PlayerController player, List<tk2dSpriteAnimator> animators)
    {
    }

    public void StartIntro(List<tk2dSpriteAnimator> animators)
    {
    }

    public void EndIntro()
    {
    }
}
