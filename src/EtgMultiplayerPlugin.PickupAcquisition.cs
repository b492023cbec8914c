/*
 * Grants shared equipment by running the game's own pickup routine under a per-thread attempt
 * record, and separately picks and outlines one nearby pickup for the local player.
 * TryAcquireSharedEquipment publishes an attempt in the thread-static field and then calls Pickup.
 * Harmony transpilers rewrite the game's list insertions, Destroy calls, returns and random-gun
 * adds into static hooks, which write what really happened into that attempt. Attempts are cached
 * per state and become stale when the session epoch, generation, floor, dungeon or inventory
 * changes. The highlight half rescans candidates on a timer, keeps a manual choice by instance id,
 * cycles it on a key and keeps the outline on the selected sprite.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer {
// ---------------- Plugin ----------------
public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{

    /// <summary>
    /// The attempt whose Pickup call is running on this thread, or null. The static hooks can only
    /// reach the plugin through this field, so hooks on other threads, or outside a grant, do
    /// nothing.
    /// </summary>
    [ThreadStatic] private static PickupAcquisition pickupAcquisition;
    /// <summary>
    /// Stamped into each attempt at creation; once ClearPickupAcquisitions increments it, older
    /// attempts fail PickupAcquisitionCurrent.
    /// </summary>
    private uint pickupAcquisitionGeneration;
    /// <summary>
    /// Set only after every patch succeeded; a transpiler that throws on a changed shape leaves it
    /// false, and TryAcquireSharedEquipment then refuses all grants.
    /// </summary>
    private bool pickupAcquisitionReady;

    /// <summary>
    /// Ordering handed to Sort after each scan, so candidate 0 is the nearest one.
    /// </summary>
    private static readonly Comparison<PickupHighlightCandidate> PickupHighlightCandidateOrder;

    /// <summary>
    /// Outline currently applied, or null when nothing is outlined.
    /// </summary>
    private PickupHighlightBinding pickupHighlight;
    /// <summary>
    /// Instance id of the selected candidate, used to find it again after the list is rebuilt and
    /// reindexed.
    /// </summary>
    private int pickupHighlightSelectedId;
    private long pickupHighlightMissing;
    private long pickupHighlightDisabled;
    private long pickupHighlightCycles;
    private long pickupHighlightScans;
    private long pickupHighlightHitPeak;
    private long pickupHighlightDebrisSeen;
    /// <summary>
    /// Unscaled time at which the next candidate scan may run.
    /// </summary>
    private float pickupHighlightScanAt;
    /// <summary>
    /// Id already counted in pickupHighlightMissing, so a sprite that stays undrawn for many frames
    /// is counted once.
    /// </summary>
    private int pickupHighlightLastMissingId;
    /// <summary>
    /// Raised while a grant runs and restored to its earlier value afterwards, so nested grants do
    /// not clear it early.
    /// </summary>
    private bool applyingPickupGrant;
    private long pickupHighlightGroundSeen;
    private long pickupHighlightPedestalSeen;
    private long pickupHighlightShopSeen;
    private long pickupHighlightPedestalHits;
    private long pickupHighlightShopHits;
    private long pickupHighlightChildGunHits;

    private void InstallPickupAcquisitionHooks(Harmony harmony)
    {
        // The gun transpiler requires exactly one List<Gun>.Add and at least one return in
        // AddGunToInventory, or it throws and the install stops here.
        harmony.Patch(AccessTools.Method(typeof(GunInventory), "AddGunToInventory",
            new[] { typeof(Gun), typeof(bool) }), null, null,
            new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PickupGunAcquisitionTranspiler"));
        harmony.Patch(AccessTools.Method(typeof(PlayerController), "GetEquippedWith",
            new[] { typeof(PlayerItem), typeof(bool) }), null, null,
            new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PickupActiveAcquisitionTranspiler"));
        harmony.Patch(AccessTools.Method(typeof(PlayerController), "ChangeToRandomGun",
            Type.EmptyTypes), null, null,
            new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PickupRandomAcquisitionTranspiler"));
        // Gun.Pickup routes its ChangeToRandomGun call through PickupRandomEntry, which is what
        // allows the random-gun add hook to run at all.
        harmony.Patch(AccessTools.Method(typeof(Gun), "Pickup", new[] { typeof(PlayerController) }),
            null, null,
            new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PickupRandomEntryTranspiler"));
        // One transpiler instance serves both one-shot passive pickups; each Destroy(Object) in
        // their Pickup is redirected so consumption can be recorded.
        var oneShot = new HarmonyMethod(typeof(EtgMultiplayerPlugin), "PickupOneShotPassiveTranspiler");
        harmony.Patch(AccessTools.Method(typeof(GungeonMapItem), "Pickup",
            new[] { typeof(PlayerController) }), null, null, oneShot);
        harmony.Patch(AccessTools.Method(typeof(ItemBlueprintItem), "Pickup",
            new[] { typeof(PlayerController) }), null, null, oneShot);
        pickupAcquisitionReady = true;
    }

    /// <summary>
    /// An attempt stays valid only while this plugin is the live instance in the same session epoch
    /// and generation, on the same floor (myFloor for a client, hostFloorCounter for the host) and
    /// dungeon, and with the player still holding the same inventory object. If any of these
    /// changes mid-grant, the remaining steps bail out.
    /// </summary>
    private bool PickupAcquisitionCurrent(PickupAcquisition attempt)
    {
        return Instance == this && sessionStarted && attempt.epoch == sessionEpoch
            && attempt.generation == pickupAcquisitionGeneration
            && attempt.floor == (IsClient ? myFloor : hostFloorCounter)
            && GameManager.HasInstance
            && ReferenceEquals(attempt.dungeon, GameManager.Instance.Dungeon)
            && attempt.player != null
            && ReferenceEquals(attempt.inventory, attempt.player.inventory);
    }

    private void ClearPickupAcquisitions()
    {
        // The generation is bumped as well as the map cleared, so an attempt still held by a
        // running grant or hook also turns stale.
        pickupAcquisitionGeneration++;
        pickupAcquisitions.Clear();
    }

    /// <summary>
    /// ReferenceEquals tells "never recorded" apart from a Unity object that was recorded and then
    /// destroyed. With no insertion and no object, a consumed non-random pickup counts as owned,
    /// such as an active or one-shot passive item that was destroyed on use. Otherwise the acquired
    /// gun, active or passive must still be in the player's matching collection.
    /// </summary>
    private static bool PickupAcquisitionOwned(PickupAcquisition attempt)
    {
        if (!attempt.inserted && ReferenceEquals(attempt.acquired, null))
            return attempt.consumed && !attempt.random;
        if (attempt.acquired == null) return false;
        var gun = attempt.acquired as Gun;
        if (gun != null) return attempt.inventory.AllGuns.Contains(gun);
        var active = attempt.acquired as PlayerItem;
        if (active != null) return attempt.player.activeItems.Contains(active);
        var passive = attempt.acquired as PassiveItem;
        return passive != null && attempt.player.passiveItems.Contains(passive);
    }

    private bool TryAcquireSharedEquipment(PickupState state, PickupObject pickup,
        PlayerController player)
    {
        // A non-null thread-static attempt means a grant is already running on this thread, so a
        // nested grant is refused.
        if (!pickupAcquisitionReady || player == null || player.inventory == null
            || !GameManager.HasInstance || GameManager.Instance.Dungeon == null
            || pickupAcquisition != null) return false;
        PickupAcquisition attempt;
        if (!pickupAcquisitions.TryGetValue(state, out attempt))
        {
            // Caps the cache at 512 live attempts; beyond that, new states are refused instead of
            // added.
            if (pickupAcquisitions.Count >= 512) return false;
            attempt = new PickupAcquisition
            {
                plugin = this,
                state = state,
                player = player,
                inventory = player.inventory,
                epoch = sessionEpoch,
                generation = pickupAcquisitionGeneration,
                floor = IsClient ? myFloor : hostFloorCounter,
                dungeon = GameManager.Instance.Dungeon
            };
            pickupAcquisitions.Add(state, attempt);
        }
        // busy blocks re-entry into the same attempt, and an attempt is bound to the player who
        // created it.
        if (attempt.busy || !ReferenceEquals(attempt.player, player)
            || !PickupAcquisitionCurrent(attempt)) return false;
        // Rejected and completed outcomes are sticky, so repeat calls for the same state return
        // the same answer without running Pickup again.
        if (attempt.rejected) return false;
        if (attempt.completed) return true;
        bool previousGrant = applyingPickupGrant;
        GameObject sourceRoot = null;
        attempt.busy = true;
        pickupAcquisition = attempt;
        applyingPickupGrant = true;
        try
        {
            // Only the first call runs the native pickup; later calls for the same state only
            // verify ownership again.
            if (!attempt.attempted)
            {
                // A client with local drops still pending defers, and no attempted flag is set
                // yet.
                if (IsClient && pendingLocalDrops.Count > 0) return false;
                // With no world object given, a fresh copy of the database prefab is spawned at
                // the player's center. It is only used if its kind matches the state.
                if (pickup == null)
                {
                    var resource = PickupObjectDatabase.GetById(state.pickupId);
                    if (resource == null || EquipmentKind(resource) != state.kind)
                        return false;
                    sourceRoot = UnityEngine.Object.Instantiate(resource.gameObject,
                        player.CenterPosition, Quaternion.identity);
                    if (sourceRoot == null) return false;
                    pickup = sourceRoot.GetComponent<PickupObject>();
                }
                if (pickup == null || EquipmentKind(pickup) != state.kind
                    || pickup.PickupObjectId != state.pickupId) return false;
                // An object the player already owns is rejected rather than picked up twice.
                // sourceRoot is cleared so the finally block never destroys it.
                if (pickup is Gun && player.inventory.AllGuns.Contains((Gun)pickup)
                    || pickup is PlayerItem && player.activeItems.Contains((PlayerItem)pickup)
                    || pickup is PassiveItem && player.passiveItems.Contains((PassiveItem)pickup))
                {
                    sourceRoot = null;
                    attempt.rejected = PickupAcquisitionCurrent(attempt);
                    return false;
                }
                // Only a freshly spawned copy receives the saved state before pickup; a world
                // object already carries its own.
                if (sourceRoot != null) ApplyPickupState(pickup, state, false, false);
                if (!PickupAcquisitionCurrent(attempt)) return false;
                pickup.gameObject.SetActive(true);
                if (pickup is PlayerItem) ((PlayerItem)pickup).ForceAsExtant = true;
                // Activation and ForceAsExtant can run game code, so the pickup and the attempt
                // are checked again before the call.
                if (pickup == null || !PickupAcquisitionCurrent(attempt)) return false;
                attempt.source = pickup;
                bool returned = false;
                try
                {
                    // Set before the call, so an exception still counts as attempted and Pickup is
                    // never invoked twice for this state.
                    attempt.attempted = true;
                    pickup.Pickup(player);
                    returned = true;
                }
                catch (Exception exception)
                {
                    ReportNpcInteractionError(exception);
                }
                // Ordinary passive items have no insertion hook, so ownership is read straight
                // from passiveItems after the call.
                if (pickup is PassiveItem && player.passiveItems.Contains((PassiveItem)pickup))
                { attempt.acquired = pickup; attempt.inserted = true; attempt.consumed = true; }
                // A normal return with no hook reporting consumption means the game declined the
                // pickup, so the attempt is marked rejected. A thrown call is not rejected and can
                // be verified again later.
                if (returned && !attempt.consumed)
                {
                    attempt.rejected = PickupAcquisitionCurrent(attempt);
                    return false;
                }
            }
            if (!PickupAcquisitionCurrent(attempt) || !attempt.consumed
                || !PickupAcquisitionOwned(attempt)) return false;
            // The saved state goes onto the object the player actually received. Random-gun grants
            // are skipped because that gun is not the one the state describes.
            if (attempt.inserted && !attempt.random)
            {
                if (attempt.acquired == null) return false;
                ApplyPickupState(attempt.acquired, state, true, true);
                if (state.kind == 2)
                {
                    // masteryAttempted is set before counting, so a retry after the token was
                    // counted returns false instead of counting it again.
                    if (attempt.masteryAttempted) return false;
                    attempt.masteryAttempted = true;
                    CountMasteryTokenPickup(player, state);
                }
            }
            if (!PickupAcquisitionCurrent(attempt) || !PickupAcquisitionOwned(attempt))
                return false;
            // A consumed item with no surviving object falls back to the source pickup.
            MarkAcquiredEquipmentEncountered(attempt.acquired ?? attempt.source);
            attempt.completed = true;
            return true;
        }
        catch (Exception exception)
        {
            ReportNpcInteractionError(exception);
            return false;
        }
        finally
        {
            applyingPickupGrant = previousGrant;
            pickupAcquisition = null;
            attempt.busy = false;
            // An attempt that never reached Pickup and has gone stale is dropped, so a later call
            // can build a fresh one.
            if (!attempt.attempted && !attempt.rejected
                && !PickupAcquisitionCurrent(attempt))
                pickupAcquisitions.Remove(state);
            // A spawned copy is destroyed unless the game took it, or Pickup threw after being
            // attempted, leaving it in place.
            if (sourceRoot != null && !attempt.consumed
                && (!attempt.attempted || attempt.rejected))
                UnityEngine.Object.Destroy(sourceRoot);
        }
    }

    /// <summary>
    /// The first matching report wins; later ones return once consumed is set. The input must be
    /// the random substitute when one is active, or else the source gun, and the result must be in
    /// AllGuns.
    /// </summary>
    private static void RecordPickupGun(GunInventory inventory, Gun input,
        Gun result, bool inserted)
    {
        var attempt = pickupAcquisition;
        if (attempt == null) return;
        try
        {
            if (!attempt.plugin.PickupAcquisitionCurrent(attempt)
                || !ReferenceEquals(attempt.inventory, inventory)
                || !ReferenceEquals(input, attempt.randomInput ?? attempt.source)
                || result == null || !inventory.AllGuns.Contains(result))
                return;
            if (attempt.consumed) return;
            attempt.acquired = result;
            attempt.inserted = inserted;
            attempt.random = attempt.randomInput != null;
            attempt.consumed = true;
            attempt.plugin.ObserveNpcAcquisitionObject(attempt, result);
        }
        catch (Exception exception)
        {
            attempt.plugin.ReportNpcInteractionError(exception);
        }
    }

    /// <summary>
    /// Stands in for List&lt;Gun&gt;.Add with the list and gun already on the stack, plus the
    /// inventory and input gun pushed by AddPickupAcquisitionLoads. Adds to any other list are
    /// passed through and not recorded.
    /// </summary>
    public static void PickupGunInserted(List<Gun> list, Gun gun,
        GunInventory inventory, Gun input)
    {
        list.Add(gun);
        if (ReferenceEquals(list, inventory.AllGuns))
            RecordPickupGun(inventory, input, gun, true);
    }

    /// <summary>
    /// Runs before each return with the return value beneath the two loaded arguments, and hands
    /// the value back so the method still returns it. If Add already recorded an insertion, this
    /// report is ignored.
    /// </summary>
    public static Gun PickupGunReturned(Gun result, GunInventory inventory, Gun input)
    {
        RecordPickupGun(inventory, input, result, false);
        return result;
    }

    /// <summary>
    /// An insertion keeps the item as the acquired object; a consumption records consumed with no
    /// object.
    /// </summary>
    private static void RecordPickupActive(PlayerController player, PlayerItem input, bool inserted)
    {
        var attempt = pickupAcquisition;
        if (attempt == null) return;
        try
        {
            if (attempt.plugin.PickupAcquisitionCurrent(attempt)
                && ReferenceEquals(attempt.player, player)
                && ReferenceEquals(attempt.source, input)
                && !attempt.consumed)
            {
                attempt.acquired = inserted ? (PickupObject)input : null;
                attempt.inserted = inserted;
                attempt.consumed = true;
            }
        }
        catch (Exception exception)
        {
            attempt.plugin.ReportNpcInteractionError(exception);
        }
    }

    public static void PickupActiveInserted(List<PlayerItem> list, PlayerItem item,
        PlayerController player, PlayerItem input)
    {
        list.Add(item);
        if (ReferenceEquals(list, player.activeItems) && ReferenceEquals(item, input))
            RecordPickupActive(player, input, true);
    }

    /// <summary>
    /// Stands in for Destroy(Object). The target is compared with the item's own GameObject before
    /// destruction, and only that case counts as the active item being used up.
    /// </summary>
    public static void PickupActiveConsumed(UnityEngine.Object target,
        PlayerController player, PlayerItem input)
    {
        bool sourceRoot = ReferenceEquals(target, input.gameObject);
        UnityEngine.Object.Destroy(target);
        if (sourceRoot) RecordPickupActive(player, input, false);
    }

    /// <summary>
    /// Argument order follows the one-shot Pickup's own arguments: the item instance, then the
    /// player.
    /// </summary>
    public static void PickupOneShotPassiveConsumed(UnityEngine.Object target,
        PassiveItem input, PlayerController player)
    {
        bool sourceRoot = ReferenceEquals(target, input.gameObject);
        UnityEngine.Object.Destroy(target);
        var attempt = pickupAcquisition;
        if (sourceRoot && attempt != null && ReferenceEquals(attempt.source, input)
            && ReferenceEquals(attempt.player, player)
            && attempt.plugin.PickupAcquisitionCurrent(attempt))
            attempt.consumed = true;
    }

    /// <summary>
    /// Replaces AddGunToInventory inside ChangeToRandomGun; its static parameters match the
    /// instance call's stack layout. It only redirects when PickupRandomEntry opened the window for
    /// the same player's gun source. randomInput is set so RecordPickupGun matches the random gun,
    /// and it is restored afterwards for nesting.
    /// </summary>
    public static Gun PickupRandomGunAdd(GunInventory inventory, Gun input, bool makeActive)
    {
        var attempt = pickupAcquisition;
        if (attempt == null || !attempt.allowRandom || attempt.source == null
            || !(attempt.source is Gun) || !attempt.player.CharacterUsesRandomGuns
            || !ReferenceEquals(inventory, attempt.inventory))
            return inventory.AddGunToInventory(input, makeActive);
        var previous = attempt.randomInput;
        attempt.randomInput = input;
        try { return inventory.AddGunToInventory(input, makeActive); }
        finally { attempt.randomInput = previous; }
    }

    /// <summary>
    /// The player comes from the replaced call's stack and the gun from the loaded argument 0.
    /// allowRandom is raised only for the gun this attempt is picking up, and restored in finally.
    /// </summary>
    public static void PickupRandomEntry(PlayerController player, Gun input)
    {
        var attempt = pickupAcquisition;
        if (attempt == null || !ReferenceEquals(attempt.player, player)
            || !ReferenceEquals(attempt.source, input))
        {
            player.ChangeToRandomGun();
            return;
        }
        var previous = attempt.allowRandom;
        attempt.allowRandom = true;
        try { player.ChangeToRandomGun(); }
        finally { attempt.allowRandom = previous; }
    }

    /// <summary>
    /// Labels and exception-block starts move to the inserted load, so branches and try regions
    /// begin at the new first instruction; block ends stay on the call. Exactly one match is
    /// required.
    /// </summary>
    public static IEnumerable<CodeInstruction> PickupRandomEntryTranspiler(
        IEnumerable<CodeInstruction> original)
    {
        var call = AccessTools.Method(typeof(PlayerController), "ChangeToRandomGun", Type.EmptyTypes);
        var body = new List<CodeInstruction>();
        int replaced = 0;
        foreach (var source in original)
        {
            var item = new CodeInstruction(source);
            if (item.Calls(call))
            {
                var load = new CodeInstruction(OpCodes.Ldarg_0);
                load.labels.AddRange(item.labels);
                item.labels.Clear();
                for (int index = item.blocks.Count - 1; index >= 0; index--)
                {
                    if (item.blocks[index].blockType == ExceptionBlockType.EndExceptionBlock)
                        continue;
                    load.blocks.Insert(0, item.blocks[index]);
                    item.blocks.RemoveAt(index);
                }
                body.Add(load);
                item.opcode = OpCodes.Call;
                item.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                    "PickupRandomEntry");
                replaced++;
            }
            body.Add(item);
        }
        if (replaced != 1)
            throw new InvalidOperationException("Native pickup random entry shape changed.");
        return body;
    }

    /// <summary>
    /// Pushes the patched method's arguments 0 and 1 just before the given call or return. Walking
    /// the blocks backwards while inserting at index 0 keeps their order.
    /// </summary>
    private static void AddPickupAcquisitionLoads(List<CodeInstruction> body,
        CodeInstruction call)
    {
        var instance = new CodeInstruction(OpCodes.Ldarg_0);
        instance.labels.AddRange(call.labels);
        call.labels.Clear();
        for (int index = call.blocks.Count - 1; index >= 0; index--)
        {
            if (call.blocks[index].blockType == ExceptionBlockType.EndExceptionBlock)
                continue;
            instance.blocks.Insert(0, call.blocks[index]);
            call.blocks.RemoveAt(index);
        }
        body.Add(instance);
        body.Add(new CodeInstruction(OpCodes.Ldarg_1));
    }

    /// <summary>
    /// There is no count check here, so every Destroy(Object) in these Pickup bodies is redirected.
    /// </summary>
    public static IEnumerable<CodeInstruction> PickupOneShotPassiveTranspiler(
        IEnumerable<CodeInstruction> original)
    {
        var destroy = AccessTools.Method(typeof(UnityEngine.Object), "Destroy",
            new Type[] { typeof(UnityEngine.Object) });
        var body = new List<CodeInstruction>();
        foreach (var source in original)
        {
            var item = new CodeInstruction(source);
            if (item.Calls(destroy))
            {
                AddPickupAcquisitionLoads(body, item);
                item.opcode = OpCodes.Call;
                item.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                    "PickupOneShotPassiveConsumed");
            }
            body.Add(item);
        }
        return body;
    }

    /// <summary>
    /// Exactly one Add and at least one return are required. Each return also gets the returned-gun
    /// hook inserted just before it.
    /// </summary>
    public static IEnumerable<CodeInstruction> PickupGunAcquisitionTranspiler(
        IEnumerable<CodeInstruction> original)
    {
        var add = AccessTools.Method(typeof(List<Gun>), "Add");
        var body = new List<CodeInstruction>();
        int replaced = 0;
        int returned = 0;
        foreach (var source in original)
        {
            var item = new CodeInstruction(source);
            if (item.Calls(add))
            {
                AddPickupAcquisitionLoads(body, item);
                item.opcode = OpCodes.Call;
                item.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                    "PickupGunInserted");
                replaced++;
            }
            else if (item.opcode == OpCodes.Ret)
            {
                AddPickupAcquisitionLoads(body, item);
                body.Add(new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(EtgMultiplayerPlugin), "PickupGunReturned")));
                returned++;
            }
            body.Add(item);
        }
        if (replaced != 1 || returned == 0)
            throw new InvalidOperationException("Native gun acquisition shape changed.");
        return body;
    }

    /// <summary>
    /// Exactly one List&lt;PlayerItem&gt;.Add and one Destroy are required; each is swapped for its
    /// matching hook.
    /// </summary>
    public static IEnumerable<CodeInstruction> PickupActiveAcquisitionTranspiler(
        IEnumerable<CodeInstruction> original)
    {
        var add = AccessTools.Method(typeof(List<PlayerItem>), "Add");
        var destroy = AccessTools.Method(typeof(UnityEngine.Object), "Destroy",
            new Type[] { typeof(UnityEngine.Object) });
        var body = new List<CodeInstruction>();
        int replaced = 0;
        int consumed = 0;
        foreach (var source in original)
        {
            var item = new CodeInstruction(source);
            if (item.Calls(add) || item.Calls(destroy))
            {
                bool insertion = item.Calls(add);
                AddPickupAcquisitionLoads(body, item);
                item.opcode = OpCodes.Call;
                item.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                    insertion ? "PickupActiveInserted" : "PickupActiveConsumed");
                if (insertion) replaced++; else consumed++;
            }
            body.Add(item);
        }
        if (replaced != 1 || consumed != 1)
            throw new InvalidOperationException("Native active acquisition shape changed.");
        return body;
    }

    /// <summary>
    /// No extra loads are needed because the replacement takes the same stack values as the
    /// instance call it replaces.
    /// </summary>
    public static IEnumerable<CodeInstruction> PickupRandomAcquisitionTranspiler(
        IEnumerable<CodeInstruction> original)
    {
        var add = AccessTools.Method(typeof(GunInventory), "AddGunToInventory",
            new[] { typeof(Gun), typeof(bool) });
        var body = new List<CodeInstruction>();
        int replaced = 0;
        foreach (var source in original)
        {
            var item = new CodeInstruction(source);
            if (item.Calls(add))
            {
                item.opcode = OpCodes.Call;
                item.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                    "PickupRandomGunAdd");
                replaced++;
            }
            body.Add(item);
        }
        if (replaced != 1)
            throw new InvalidOperationException("Native random acquisition shape changed.");
        return body;
    }

    // ---- pickup selection and outline ----

    private KeyCode PickupCycleKey
    {
        // Falls back to V while the config entry is not bound.
        get { return cfgPickupCycleKey == null ? KeyCode.V : cfgPickupCycleKey.Value; }
    }

    /// <summary>
    /// Ties in distance fall back to instance id, so equal-distance pickups keep the same order
    /// from scan to scan.
    /// </summary>
    private static int ComparePickupHighlightCandidates(
        PickupHighlightCandidate a, PickupHighlightCandidate b)
    {
        if (a.distanceSquared < b.distanceSquared) return -1;
        if (a.distanceSquared > b.distanceSquared) return 1;
        return a.instanceId.CompareTo(b.instanceId);
    }

    /// <summary>
    /// Disabled outlines still let scanning and cycling run; only the outline is released and
    /// skipped. When a scan is not possible, the selection resets to automatic with nothing
    /// selected.
    /// </summary>
    private void TickPickupHighlight()
    {
        CleanupStalePickupHighlight();
        float now = Time.unscaledTime;
        bool outlinesDisabled = PickupHighlightOutlinesDisabled();
        if (outlinesDisabled)
        {
            if (pickupHighlight != null) pickupHighlightDisabled++;
            ReleasePickupHighlight("disabled");
        }
        Vector2 queryPosition;
        if (!PickupHighlightScanReady(out queryPosition))
        {
            pickupHighlightCandidates.Clear();
            pickupHighlightSelection = -1;
            pickupHighlightManual = false;
            EmitPickupHighlightLine(now);
            return;
        }
        if (now >= pickupHighlightScanAt)
        {
            // Rescans at most once per 0.05 seconds of unscaled time, so the scan keeps running
            // while the game's time scale is changed.
            pickupHighlightScanAt = now + 0.05f;
            CollectPickupHighlightCandidates(queryPosition, GameManager.Instance.PrimaryPlayer.CurrentRoom);
            ResolvePickupHighlightSelection();
        }
        if (PickupCycleKeyPressed()) CyclePickupHighlightSelection();
        if (!outlinesDisabled) SyncPickupOutline(queryPosition);
        EmitPickupHighlightLine(now);
    }

    /// <summary>
    /// A destroyed sprite compares equal to null in Unity, which is how a vanished pickup is
    /// detected.
    /// </summary>
    private void CleanupStalePickupHighlight()
    {
        if (pickupHighlight == null) return;
        if (pickupHighlight.sprite != null) return;
        ReleasePickupHighlight("gone");
    }

    private bool PickupHighlightScanReady(out Vector2 position)
    {
        position = Vector2.zero;
        var manager = GameManager.HasInstance ? GameManager.Instance : null;
        if (manager == null || manager.Dungeon == null || manager.IsLoadingLevel
            || manager.IsPaused) return false;
        var player = manager.PrimaryPlayer;
        if (player == null || player.specRigidbody == null || player.CurrentRoom == null)
            return false;
        position = player.CenterPosition;
        return true;
    }

    /// <summary>
    /// Ground and room sources both feed the same list within 6.25 units, and duplicates are
    /// removed before the distance sort.
    /// </summary>
    private void CollectPickupHighlightCandidates(Vector2 position, RoomHandler room)
    {
        pickupHighlightCandidates.Clear();
        pickupHighlightDebrisSeen = 0;
        pickupHighlightScans++;
        const float maxQueryDistance = 6.25f;
        int examined = 0;
        pickupHighlightGroundSeen = pickupHighlightPedestalSeen = pickupHighlightShopSeen = 0;
        pickupHighlightPedestalHits = pickupHighlightShopHits = 0;
        pickupHighlightChildGunHits = 0;
        CollectGroundPickupCandidates(position, room, maxQueryDistance, ref examined);
        CollectRoomPickupCandidates(position, room, maxQueryDistance, ref examined);
        DedupePickupHighlightCandidates();
        pickupHighlightCandidates.Sort(PickupHighlightCandidateOrder);
        int hits = pickupHighlightCandidates.Count;
        if (hits > pickupHighlightHitPeak) pickupHighlightHitPeak = hits;
    }

    /// <summary>
    /// A manual choice survives a rescan only while its instance id is still present; otherwise
    /// selection returns to automatic on the nearest candidate.
    /// </summary>
    private void ResolvePickupHighlightSelection()
    {
        int count = pickupHighlightCandidates.Count;
        if (count == 0)
        {
            pickupHighlightSelection = -1;
            pickupHighlightManual = false;
            return;
        }
        if (pickupHighlightManual)
        {
            for (int index = 0; index < count; index++)
            {
                if (pickupHighlightCandidates[index].instanceId != pickupHighlightSelectedId)
                    continue;
                pickupHighlightSelection = index;
                return;
            }
            pickupHighlightManual = false;
        }
        pickupHighlightSelection = 0;
        pickupHighlightSelectedId = pickupHighlightCandidates[0].instanceId;
    }

    /// <summary>
    /// An index still in range is not enough; the candidate's pickup or sprite may have been
    /// destroyed since the scan.
    /// </summary>
    private bool TryGetSelectedPickupHighlight(out PickupHighlightCandidate candidate)
    {
        candidate = new PickupHighlightCandidate();
        if (pickupHighlightSelection < 0 || pickupHighlightSelection >= pickupHighlightCandidates.Count)
            return false;
        candidate = pickupHighlightCandidates[pickupHighlightSelection];
        return candidate.pickup != null && candidate.sprite != null;
    }

    /// <summary>
    /// With 3 candidates, automatic mode starts from 0, so presses go 0 to 1 to 2 (manual) and then
    /// wrap to 0, which restores automatic mode.
    /// </summary>
    private void CyclePickupHighlightSelection()
    {
        int count = pickupHighlightCandidates.Count;
        if (count <= 1) return;
        int current = pickupHighlightManual ? pickupHighlightSelection : 0;
        if (current < 0 || current >= count) current = 0;
        int next = (current + 1) % count;
        pickupHighlightCycles++;
        if (next == 0)
        {
            // Candidate 0 is always the deterministic nearest. Wrapping there reverts
            // to automatic mode so a later fresh nearest drop becomes selected.
            pickupHighlightManual = false;
            pickupHighlightSelection = 0;
            pickupHighlightSelectedId = pickupHighlightCandidates[0].instanceId;
            return;
        }
        pickupHighlightManual = true;
        pickupHighlightSelection = next;
        pickupHighlightSelectedId = pickupHighlightCandidates[next].instanceId;
    }

    /// <summary>
    /// Ignored while a panel or settlement is open or input is overridden, and read only in the
    /// AllInput or NoMovement states.
    /// </summary>
    private bool PickupCycleKeyPressed()
    {
        if (panelOpen || settlementPending || settlementFinalized) return false;
        var manager = GameManager.HasInstance ? GameManager.Instance : null;
        var player = manager != null ? manager.PrimaryPlayer : null;
        if (player == null || player.IsInputOverridden) return false;
        switch (player.CurrentInputState)
        {
            case PlayerInputState.AllInput:
            case PlayerInputState.NoMovement:
                return Input.GetKeyDown(PickupCycleKey);
            default:
                return false;
        }
    }

    /// <summary>
    /// A different or missing selection releases the old outline first. The new outline starts only
    /// once the sprite is drawn, using the straight-line distance from the squared one, and each
    /// drawn frame reasserts it.
    /// </summary>
    private void SyncPickupOutline(Vector2 position)
    {
        PickupHighlightCandidate selected;
        bool desired = TryGetSelectedPickupHighlight(out selected);
        if (pickupHighlight != null && (!desired || pickupHighlight.candidateId != selected.instanceId))
            ReleasePickupHighlight(desired ? "switch" : "left");
        if (!desired)
        {
            pickupHighlightLastMissingId = 0;
            return;
        }
        if (pickupHighlight == null)
        {
            if (!PickupHighlightDrawn(selected.sprite))
            {
                // Keep the materials untouched and resample on the next frame.
                if (pickupHighlightLastMissingId != selected.instanceId)
                {
                    pickupHighlightLastMissingId = selected.instanceId;
                    pickupHighlightMissing++;
                }
                return;
            }
            pickupHighlightLastMissingId = 0;
            BeginPickupHighlight(selected, Mathf.Sqrt(selected.distanceSquared));
            return;
        }
        if (PickupHighlightDrawn(selected.sprite))
            ReassertPickupOutline(pickupHighlight);
    }
}
}
