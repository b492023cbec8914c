// Stand-in for the game's assembly (Assembly-CSharp): shops and their items.
// Plain types holding state; no game logic. Members are written from their callers in the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

/// <summary>
/// Shop controllers and shop items keep their fields here with few side effects. A purchase of a
/// non-null item counts up and spawns a copy of the item's object. The mid-game save carries only
/// the empty-future-shops flag, through a static field. The shop's state changes only through State
/// or BeginState.
/// </summary>
public class MidGameStaticShopData
{
    public float MainShopkeepStealChance;
    public int MainShopkeepItemsStolen;
    public bool EmptyFutureShops;
    public bool HasDroppedSerJunkan;
}

public class BaseShopController : BraveBehaviour
{
    public enum AdditionalShopType
    {
        NONE,
        GOOP,
        BLANK,
        KEY,
        CURSE,
        TRUCK,
        FOYER_META,
        BLACKSMITH,
        RESRAT_SHORTCUT,
    }

    public enum ShopState
    {
    }

    private static bool s_emptyFutureShops;
    public AdditionalShopType baseShopType;
    public bool IsBeetleMerchant;
    public GameObject cat;
    public PlayMakerFSM shopkeepFSM;
    public Transform[] spawnPositions = new Transform[0];
    public List<GameObject> shopItemsGroup2 = new List<GameObject>();
    public Transform[] spawnPositionsGroup2 = new Transform[0];
    private RoomHandler m_room;
    private ShopState m_state;
    private float m_stealChance;
    private bool m_capableOfBeingStolenFrom;
    public bool PreventTeleportingPlayerAway;
    private TalkDoerLite m_shopkeep;
    private List<GameObject> m_shopItems = new List<GameObject>();
    private List<ShopItemController> m_itemControllers = new List<ShopItemController>();
    private int m_numberThingsPurchased;
    private bool m_hasBeenEntered;
    private bool firstTime = true;
    private int m_numberOfFirstTypeItems;
    private bool m_wasCaughtStealing;
    private int m_itemsStolen;
    private int m_hitCount;
    private float m_timeSinceLastHit;
    private float m_preTeleportTimer;

    public ShopState State
    {
        get { return m_state; }
        set { m_state = value; }
    }

    public int ItemsStolen
    {
        get { return m_itemsStolen; }
        set { m_itemsStolen = value; }
    }

    public bool WasCaughtStealing
    {
        get { return m_wasCaughtStealing; }
        set { m_wasCaughtStealing = value; }
    }

    public float StealChance
    {
        get { return m_stealChance; }
        set { m_stealChance = value; }
    }

    public Vector2 CenterPosition
    {
        get { return (Vector2)transform.position; }
    }

    public static MidGameStaticShopData GetStaticShopDataForMidGameSave()
    {
        return new MidGameStaticShopData { EmptyFutureShops = s_emptyFutureShops };
    }

    public static void LoadFromMidGameSave(MidGameStaticShopData data)
    {
        s_emptyFutureShops = data.EmptyFutureShops;
    }

    public RoomHandler GetAbsoluteParentRoom()
    {
        return m_room;
    }

    public void SetCapableOfBeingStolenFrom(bool value, string reason, float? duration = null)
    {
        m_capableOfBeingStolenFrom = value;
    }

    protected IEnumerator Start()
    {
        yield return null;
        StealChance = 0f;
        State = default(ShopState);
    }

    // While hostile (state 2) the shop looks for a player in its room; the plug-in's rewrite widens the
    // starting "no one here" to a remote player's presence.
    private void Update()
    {
        bool playerPresent = State != (ShopState)2 ? m_hasBeenEntered : false;
        if (playerPresent) m_hasBeenEntered = true;
    }

    protected void DoSetup()
    {
    }

    public void PurchaseItem(ShopItemController item, bool allowSign = true)
    {
        if (item == null || item.item == null)
        {
            return;
        }
        m_numberThingsPurchased++;
        UnityEngine.Object.Instantiate((UnityEngine.Object)item.item.gameObject);
    }

    private void HandleEnter(PlayerController player)
    {
    }

    private void BeginState(ShopState newState)
    {
        m_state = newState;
        List<ShopItemController> items = m_itemControllers;
    }

    public void NotifyStealFailed()
    {
    }

    private void PlayerFired()
    {
    }

    private void LockItems()
    {
    }

    private void OnProjectileCreated(Projectile projectile)
    {
    }
}

public class ShopController : BaseShopController
{
    protected void OnRoomEnter(PlayerController p)
    {
    }

    protected void OnRoomExit()
    {
    }
}

public class MetaShopController : BraveBehaviour
{
    protected void OnRoomEnter(PlayerController p)
    {
    }
}

public class ShopItemController : BraveBehaviour, IPlayerInteractable
{
    public enum ShopCurrencyType
    {
    }

    public PickupObject item;
    public ShopCurrencyType CurrencyType;
    public int CurrentPrice;
    public int ModifiedPrice;
    public int? OverridePrice;
    public bool PrecludeAllDiscounts;
    public bool Locked;
    public bool Acquired;
    public bool SetsFlagOnSteal;
    public GungeonFlags FlagToSetOnSteal;
    public DungeonData.Direction itemFacing;
    private bool pickedUp;

    public float GetOverrideMaxDistance()
    {
        return -1f;
    }

    public float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }

    public void Initialize(PickupObject i, BaseShopController parent)
    {
        item = i;
    }

    public void Interact(PlayerController player)
    {
    }

    public void ForceSteal(PlayerController player)
    {
    }

    public void ForceOutOfStock()
    {
    }
}

public class ShopSubsidiaryZone : BraveBehaviour
{
    public Transform[] spawnPositions = new Transform[0];

    public void HandleSetup(BaseShopController controller, RoomHandler room, List<GameObject> shopItemObjects, List<ShopItemController> shopItemControllers)
    {
    }
}
