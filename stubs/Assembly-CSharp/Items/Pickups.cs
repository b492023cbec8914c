// Stand-in for the game's assembly (Assembly-CSharp): pickups on the floor (health, ammo, keys, soul piles) and their movers.
// Plain types holding state; no game logic. Members are written from their callers in the plug-in.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Dungeonator;

public class HealthPickup : PickupObject
{
    public float healAmount;
    public int armorAmount;
    public GameObject healVFX;
    public GameObject armorVFX;
    private bool m_pickedUp;

    // The heal's effect plays on the player (the effect call the plug-in's pickup rewrite finds).
    public override void Pickup(PlayerController player)
    {
        m_pickedUp = true;
        if (healVFX != null) player.PlayEffectOnActor(healVFX, Vector3.zero, true, false, false);
    }

    public void PrePickupLogic(SpeculativeRigidbody otherRigidbody)
    {
    }

    public void OnTrigger(SpeculativeRigidbody specRigidbody, SpeculativeRigidbody sourceSpecRigidbody, CollisionData collisionData)
    {
    }

    public void Interact(PlayerController interactor)
    {
    }
}

public class AmmoPickup : PickupObject
{
    public enum AmmoPickupMode
    {
    }

    public AmmoPickupMode mode;
    public bool pickedUp;
    public GameObject pickupVFX;

    // The pickup's effect plays on the player (the effect call the plug-in's pickup rewrite finds).
    public override void Pickup(PlayerController player)
    {
        pickedUp = true;
        if (pickupVFX != null) player.PlayEffectOnActor(pickupVFX, Vector3.zero, true, false, false);
    }
}

public class KeyBulletPickup : PickupObject
{
    public int numberKeyBullets = 1;
    public bool IsRatKey;
    private bool m_hasBeenPickedUp;

    public override void Pickup(PlayerController player)
    {
        m_hasBeenPickedUp = true;
    }

    private void OnPreCollision(SpeculativeRigidbody otherRigidbody, PixelCollider otherCollider, SpeculativeRigidbody myRigidbody, PixelCollider myCollider)
    {
    }
}

public class PileOfDarkSoulsPickup : PickupObject, IPlayerInteractable
{
    public int TargetPlayerID = -1;
    public int containedCurrency;
    public List<PassiveItem> passiveItems = new List<PassiveItem>();
    private bool m_pickedUp;

    public float GetOverrideMaxDistance()
    {
        return -1f;
    }

    public float GetDistanceToPoint(Vector2 point)
    {
        return Vector2.Distance(point, (Vector2)transform.position);
    }

    private void Start()
    {
    }

    public override void Pickup(PlayerController player)
    {
        m_pickedUp = true;
    }

    public void ToggleItems(bool on)
    {
    }

    private void OnDestroy()
    {
    }
}

public class NPCCellKeyItem : PickupObject
{
    public bool IsBeingDestroyed;
    public bool RespawnsIfPitfall;
    private bool m_pickedUp;

    public override void Pickup(PlayerController player)
    {
        m_pickedUp = true;
    }

    public void DropLogic()
    {
    }

    public void GetRidOfMinimapIcon()
    {
    }
}

public class PickupMover : BraveBehaviour
{
    private void Update()
    {
    }
}

public class GungeonMapItem : PassiveItem
{
    // A one-shot item: its effect is had on pickup and the item is destroyed.
    public override void Pickup(PlayerController player)
    {
        base.Pickup(player);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class ItemBlueprintItem : PassiveItem
{
    // A one-shot item: its effect is had on pickup and the item is destroyed.
    public override void Pickup(PlayerController player)
    {
        base.Pickup(player);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class BulletThatCanKillThePast : PickupObject
{
}
