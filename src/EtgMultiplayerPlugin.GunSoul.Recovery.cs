/*
 * Lets a multiplayer session keep Gun Soul recovery state and run team restarts, using Harmony
 * patches on the game's own restart, pile, bonfire, death and resurrection code. Native
 * QuickRestart calls are redirected into a host-only queue, and TickGunslingerRelay runs the
 * queued restart later, once no level is loading and no boss-flag progress is pending. The pile
 * hooks keep a registry of live piles and raise flags while items move between player and pile, so
 * CaptureGunSoulRecovery refuses to snapshot halfway through a transfer. Pickup, death and bonfire
 * hooks call PersistClientRecovery. Snapshots merge live scene state with the pending recovered
 * world, are written and read in one fixed field order with bounds checks, and are then applied to
 * the player.
 */
using BepInEx;
using HarmonyLib;
using Dungeonator;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace EtgMultiplayer;

public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
{
    /// <summary>
    /// True only while TickGunslingerRelay's own QuickRestart call runs; the finally block resets
    /// it even if the restart throws.
    /// </summary>
    private bool coordinatedRestart;
    /// <summary>
    /// Only one restart can be queued at a time: while this is set, later requests are dropped and
    /// the options of the first request are kept.
    /// </summary>
    private bool gunslingerRelayPending;
    private QuickRestartOptions gunslingerRelayOptions;
    /// <summary>
    /// True only during the DropPassiveItem call made by DropGunSoulIntoPile.
    /// </summary>
    private bool droppingGunSoulIntoPile;
    /// <summary>
    /// TickGunslingerRelay will not run a queued restart while any entry remains here.
    /// </summary>
    private readonly Dictionary<uint, Dictionary<PeerHandle, BossFlagProgressRecipient>> pendingBossFlagProgress = new Dictionary<uint, Dictionary<PeerHandle, BossFlagProgressRecipient>>();
    /// <summary>
    /// Holds Unity instance IDs. DropGunSoulIntoPile removes a dropped item's ID, but only when the
    /// drop produced debris.
    /// </summary>
    private readonly HashSet<int> retiredPickupObjects = new HashSet<int>();

    /// <summary>
    /// Swaps every call to GameManager.QuickRestart(QuickRestartOptions) for a static call to
    /// QueueGunslingerRelay. The instance's receiver and the options argument are already on the
    /// stack, so the static (GameManager, QuickRestartOptions) signature consumes them unchanged.
    /// </summary>
    public static IEnumerable<CodeInstruction> GunslingerRelayTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var restart = AccessTools.Method(typeof(GameManager), nameof(GameManager.QuickRestart), new[] { typeof(QuickRestartOptions) });
        var relay = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(QueueGunslingerRelay));
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(restart))
            {
                // The copy constructor keeps labels and exception blocks, so branches that target
                // the original call still land on the replacement.
                var replacement = new CodeInstruction(instruction);
                replacement.opcode = OpCodes.Call; replacement.operand = relay;
                yield return replacement;
            }
            else yield return instruction;
        }
    }

    /// <summary>
    /// With no plugin or no started session, the restart runs at once. On clients, on non-hosts, or
    /// when a restart is already pending, the request is dropped.
    /// </summary>
    public static void QueueGunslingerRelay(GameManager manager, QuickRestartOptions options)
    {
        var plugin = Instance;
        if (plugin == null || !plugin.sessionStarted) { manager.QuickRestart(options); return; }
        if (plugin.IsClient || !plugin.hosting || plugin.gunslingerRelayPending) return;
        plugin.gunslingerRelayOptions = options;
        plugin.gunslingerRelayPending = true;
    }

    private void TickGunslingerRelay()
    {
        // Waits while a level is loading or while boss-flag progress is still owed to peers, so
        // the restart never interrupts either.
        if (!gunslingerRelayPending || !sessionStarted || IsClient || !hosting || !GameManager.HasInstance
            || GameManager.Instance.IsLoadingLevel || pendingBossFlagProgress.Count > 0) return;
        var manager = GameManager.Instance;
        var options = gunslingerRelayOptions;
        // The flag is cleared before the restart, so a restart that throws is not retried on every
        // later tick.
        gunslingerRelayPending = false;
        ReleaseRecoveryProtection();
        // Enemies and NPC contributions are cleared and a new session is started before the native
        // restart runs.
        ClearEnemies(); ResetNpcContributions(); StartSession(true);
        nextFloorRestartsRun = true;
        // A SUPERBOSSRUSH run is switched to NORMAL before restarting.
        if (manager.CurrentGameMode == GameManager.GameMode.SUPERBOSSRUSH) manager.CurrentGameMode = GameManager.GameMode.NORMAL;
        int priorTarget = manager.TargetQuickRestartLevel;
        // TargetQuickRestartLevel is forced to -1 only for this call; the finally block restores
        // the earlier value even if QuickRestart throws.
        manager.TargetQuickRestartLevel = -1;
        coordinatedRestart = true;
        try { manager.QuickRestart(options); }
        finally { coordinatedRestart = false; manager.TargetQuickRestartLevel = priorTarget; }
        LogBoth("Gunslinger relay started a new team run through the native restart destination.");
    }

    /// <summary>
    /// Reflected field handles. GunSoulPilePickedUp is read as a bool on a pile instance;
    /// GunSoulBonfiredRooms is read with a null target as a static List&lt;RoomHandler&gt;.
    /// </summary>
    private static readonly FieldInfo GunSoulPilePickedUp;
    private static readonly FieldInfo GunSoulBonfiredRooms;
    /// <summary>
    /// Pre-incremented when assigned, so the first pile ID is 1, which fits ReadGunSoulRecovery's
    /// rule that IDs must be greater than zero.
    /// </summary>
    private int nextGunSoulPileRecoveryId;
    private bool gunSoulRecoveryPickupActive;
    private GunSoulRecoveryRevival gunSoulRecoveryRevival;
    private GunSoulRecoveryRevival startingGunSoulRecoveryRevival;
    private bool localGunSoulWaiting;
    private int localGunSoulCursedMaximum;
    private uint gunSoulCompletedSequence;
    private uint localBonfireSequence;
    /// <summary>
    /// When set, CaptureGunSoulRecovery reads the pending bonfire room from its bytes 12 and 14 as
    /// two Int16 values.
    /// </summary>
    private byte[] pendingGunSoulBonfire;

    /// <summary>
    /// Marks a pickup as active only when the primary player picks up a pile aimed at their own
    /// PlayerIDX that is not yet picked up. __state carries that choice to the postfix and the
    /// finalizer.
    /// </summary>
    public static void GunSoulRecoveryPickupPrefix(PileOfDarkSoulsPickup __instance, PlayerController player, out bool __state)
    {
        __state = false;
        var plugin = Instance;
        if (plugin == null || !plugin.sessionStarted || player != GameManager.Instance.PrimaryPlayer
            || __instance.TargetPlayerID != player.PlayerIDX || (bool)GunSoulPilePickedUp.GetValue(__instance)) return;
        plugin.gunSoulRecoveryPickupActive = true;
        __state = true;
    }

    public static void GunSoulRecoveryPickupPostfix(bool __state)
    {
        if (!__state) return;
        // The flag is cleared before persisting, because CaptureGunSoulRecovery refuses to run
        // while it is set.
        Instance.gunSoulRecoveryPickupActive = false;
        Instance.PersistClientRecovery();
    }

    /// <summary>
    /// Also runs when Pickup throws, clearing the flag so later captures are not blocked. The
    /// exception is returned unchanged and is therefore rethrown.
    /// </summary>
    public static Exception GunSoulRecoveryPickupFinished(Exception __exception, bool __state)
    {
        if (__state && Instance != null) Instance.gunSoulRecoveryPickupActive = false;
        return __exception;
    }

    /// <summary>
    /// Copies every instruction and redirects each call to
    /// PlayerController.DropPassiveItem(PassiveItem) to DropGunSoulIntoPile, whose static signature
    /// and DebrisObject return type match the original stack use.
    /// </summary>
    public static IEnumerable<CodeInstruction> GunSoulPileTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var drop = AccessTools.Method(typeof(PlayerController), nameof(PlayerController.DropPassiveItem), new[] { typeof(PassiveItem) });
        foreach (var original in instructions)
        {
            var instruction = new CodeInstruction(original);
            if (instruction.Calls(drop))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(DropGunSoulIntoPile));
            }
            yield return instruction;
        }
    }

    public static DebrisObject DropGunSoulIntoPile(PlayerController player, PassiveItem item)
    {
        var plugin = Instance;
        // Outside a session the drop runs unwrapped, so no flag is raised.
        if (plugin == null || !plugin.sessionStarted) return player.DropPassiveItem(item);
        plugin.droppingGunSoulIntoPile = true;
        try
        {
            var debris = player.DropPassiveItem(item);
            if (debris != null) plugin.retiredPickupObjects.Remove(item.GetInstanceID());
            return debris;
        }
        finally { plugin.droppingGunSoulIntoPile = false; }
    }

    /// <summary>
    /// Start and ToggleItems register piles, OnDestroy unregisters them, Pickup is wrapped by the
    /// prefix, postfix and finalizer trio, and death and bonfire updates trigger persistence.
    /// </summary>
    private void InstallGunSoulRecoveryHooks(Harmony harmony)
    {
        var type = typeof(EtgMultiplayerPlugin);
        harmony.Patch(AccessTools.Method(typeof(PileOfDarkSoulsPickup), "Start"),
            postfix: new HarmonyMethod(type, nameof(GunSoulRecoveryPileSeen)));
        harmony.Patch(AccessTools.Method(typeof(PileOfDarkSoulsPickup), "ToggleItems"),
            postfix: new HarmonyMethod(type, nameof(GunSoulRecoveryPileSeen)));
        harmony.Patch(AccessTools.Method(typeof(PileOfDarkSoulsPickup), "OnDestroy"),
            prefix: new HarmonyMethod(type, nameof(GunSoulRecoveryPileRemoved)));
        harmony.Patch(AccessTools.Method(typeof(PileOfDarkSoulsPickup), nameof(PileOfDarkSoulsPickup.Pickup)),
            prefix: new HarmonyMethod(type, nameof(GunSoulRecoveryPickupPrefix)),
            postfix: new HarmonyMethod(type, nameof(GunSoulRecoveryPickupPostfix)),
            finalizer: new HarmonyMethod(type, nameof(GunSoulRecoveryPickupFinished)));
        harmony.Patch(AccessTools.Method(typeof(PlayerController), nameof(PlayerController.Die)),
            postfix: new HarmonyMethod(type, nameof(GunSoulRecoveryDeathPostfix)));
        harmony.Patch(AccessTools.Method(typeof(ExtraLifeItem), "Update"),
            prefix: new HarmonyMethod(type, nameof(GunSoulRecoveryBonfirePrefix)),
            finalizer: new HarmonyMethod(type, nameof(GunSoulRecoveryBonfireFinished)));
        harmony.Patch(AccessTools.Method(typeof(PlayerController), "CoopResurrectInternal"),
            postfix: new HarmonyMethod(type, nameof(GunSoulRecoveryResurrectionPostfix)));
    }

    public static void GunSoulRecoveryPileSeen(PileOfDarkSoulsPickup __instance)
    {
        // Only piles in a valid scene are registered, which excludes prefab assets. The Contains
        // check stops the two registering hooks from adding a pile twice.
        if (__instance.gameObject.scene.IsValid() && !GunSoulRecoveryPile.LiveInstances.Contains(__instance))
            GunSoulRecoveryPile.LiveInstances.Add(__instance);
    }

    public static void GunSoulRecoveryPileRemoved(PileOfDarkSoulsPickup __instance) { GunSoulRecoveryPile.LiveInstances.Remove(__instance); }

    /// <summary>
    /// Wraps the native resurrection coroutine, but only for the player of the revival currently
    /// being started. Any other resurrection keeps its original enumerator.
    /// </summary>
    public static void GunSoulRecoveryResurrectionPostfix(PlayerController __instance, ref IEnumerator __result)
    {
        var revival = Instance == null ? null : Instance.startingGunSoulRecoveryRevival;
        if (revival == null || revival.player != __instance) return;
        revival.resurrection = new GunSoulRecoveryNativeIterator(Instance, revival, __result);
        __result = revival.resurrection;
    }

    public static void GunSoulRecoveryDeathPostfix(PlayerController __instance)
    {
        var plugin = Instance;
        if (plugin != null && plugin.sessionStarted && plugin.localGunSoulWaiting
            && GameManager.Instance.PrimaryPlayer == __instance) plugin.PersistClientRecovery();
    }

    /// <summary>
    /// Returns each recovered bonfired room to the game's static list once the owner stands in it.
    /// __state records the list size before Update runs, so the finalizer can tell whether Update
    /// added a room.
    /// </summary>
    public static void GunSoulRecoveryBonfirePrefix(ExtraLifeItem __instance, out int __state)
    {
        var rooms = (List<RoomHandler>)GunSoulBonfiredRooms.GetValue(null);
        var plugin = Instance;
        var world = plugin == null ? null : plugin.CurrentGunSoulRecoveryWorld();
        RoomHandler room = __instance.Owner == null ? null : __instance.Owner.CurrentRoom;
        // Remove succeeds only once per room, so each recovered room is re-added at most once, and
        // never when the list already contains it.
        if (world != null && room != null && world.bonfiredRooms.Remove(room.area.basePosition) && !rooms.Contains(room)) rooms.Add(room);
        __state = rooms.Count;
    }

    public static Exception GunSoulRecoveryBonfireFinished(ExtraLifeItem __instance, int __state, Exception __exception)
    {
        var plugin = Instance;
        // Does nothing unless Update finished cleanly for the primary player's item and the
        // bonfired-room count changed, meaning a bonfire was newly lit.
        if (__exception != null || plugin == null || !plugin.sessionStarted || __instance.Owner != GameManager.Instance.PrimaryPlayer
            || ((List<RoomHandler>)GunSoulBonfiredRooms.GetValue(null)).Count == __state) return __exception;
        var bonfire = ExtraLifeItem.LastActivatedBonfire;
        // The last activated bonfire gets a marker only if it has none yet and stands in the
        // owner's current room, so a bonfire elsewhere is not tagged.
        if (bonfire != null && bonfire.GetComponent<GunSoulRecoveryBonfire>() == null
            && bonfire.transform.position.GetAbsoluteRoom() == __instance.Owner.CurrentRoom)
        {
            var marker = bonfire.AddComponent<GunSoulRecoveryBonfire>();
            marker.pickupId = __instance.PickupObjectId;
            marker.room = __instance.Owner.CurrentRoom.area.basePosition;
        }
        plugin.PersistClientRecovery();
        return null;
    }

    private GunSoulRecovery CaptureGunSoulRecovery(PlayerController player, uint personalSequence)
    {
        // Capturing while a pickup or drop is in progress would record items in neither place or
        // in both, so it is refused.
        RequireRecovery(!gunSoulRecoveryPickupActive && !droppingGunSoulIntoPile,
            "Gun Soul contents are still moving between the player and a pile.");
        // waiting is saved only when the player is downed or dead and a Gun Soul wait is active.
        var saved = new GunSoulRecovery { waiting = (localDowned || player.healthHaver.IsDead) && localGunSoulWaiting,
            pendingCursedMaximum = localGunSoulCursedMaximum, hollow = player.IsDarkSoulsHollow,
            cursedMaximum = player.healthHaver.CursedMaximum, bonfireSequence = localBonfireSequence,
            bonfirePending = pendingGunSoulBonfire != null, personalSequence = personalSequence };
        var pending = CurrentGunSoulRecoveryWorld();
        var scenes = CurrentRecoveryScenes();
        var capturedPiles = new HashSet<int>();
        // Piles are scanned only when the player has some Gun Soul state. Otherwise saved.piles
        // holds just pending piles, and only if pending exists.
        bool eligible = player.IsDarkSoulsHollow || localGunSoulWaiting || pending != null || localBonfireSequence > 0 || gunSoulCompletedSequence > 0 || PlayerHasDarkSoulsExtraLife(player);
        if (eligible) foreach (var pile in GunSoulRecoveryPile.LiveInstances)
        {
            if (pile == null || !scenes.Contains(pile.gameObject) || pile.TargetPlayerID != player.PlayerIDX) continue;
            var marker = pile.GetComponent<GunSoulRecoveryPile>();
            // The IDs of picked-up piles still go into capturedPiles, so pending copies with those
            // IDs are not brought back, even though the piles themselves are not saved.
            if (marker != null) capturedPiles.Add(marker.id);
            if ((bool)GunSoulPilePickedUp.GetValue(pile)) continue;
            // Piles seen for the first time get a marker and a new ID here.
            if (marker == null) { marker = pile.gameObject.AddComponent<GunSoulRecoveryPile>(); marker.id = ++nextGunSoulPileRecoveryId; capturedPiles.Add(marker.id); }
            var entry = new GunSoulPileRecovery { id = marker.id, position = pile.transform.position, currency = pile.containedCurrency };
            foreach (var passive in pile.passiveItems) entry.passives.Add(CaptureRecoveryEquipment(passive));
            saved.piles.Add(entry);
        }
        // Pending piles are kept only when no live pile with the same ID was seen, so live state
        // wins.
        if (pending != null) foreach (var pile in pending.piles) if (!capturedPiles.Contains(pile.id)) saved.piles.Add(pile);
        // Sorting by ID makes the saved order independent of registry order.
        saved.piles.Sort((left, right) => left.id.CompareTo(right.id));
        foreach (var room in (List<RoomHandler>)GunSoulBonfiredRooms.GetValue(null)) saved.bonfiredRooms.Add(room.area.basePosition);
        if (pending != null) foreach (var room in pending.bonfiredRooms) if (!saved.bonfiredRooms.Contains(room)) saved.bonfiredRooms.Add(room);
        var bonfires = GunSoulRecoveryBonfire.LiveInstances;
        // The loop runs backwards so RemoveAt on destroyed bonfires does not skip entries.
        for (int index = bonfires.Count - 1; index >= 0; index--)
        {
            var bonfire = bonfires[index];
            if (bonfire == null) { bonfires.RemoveAt(index); continue; }
            if (!scenes.Contains(bonfire.gameObject)) continue;
            saved.bonfires.Add(new GunSoulBonfireRecovery { pickupId = bonfire.pickupId, room = bonfire.room, position = bonfire.transform.position });
        }
        if (pending != null) foreach (var bonfire in pending.bonfires)
            if (!saved.bonfires.Exists(existing => existing.room == bonfire.room)) saved.bonfires.Add(bonfire);
        saved.bonfires.Sort((left, right) => left.pickupId != right.pickupId ? left.pickupId.CompareTo(right.pickupId) : left.room.CompareTo(right.room));
        if (ExtraLifeItem.LastActivatedBonfire != null)
        { var lastRoom = ExtraLifeItem.LastActivatedBonfire.transform.position.GetAbsoluteRoom().area.basePosition; saved.lastBonfire = saved.bonfires.FindIndex(fire => fire.room == lastRoom); }
        // When the pending world's bonfire sequence equals the local one, its recorded last
        // bonfire overrides the live lookup.
        if (pending != null && pending.lastBonfire != null && pending.bonfireSequence == localBonfireSequence) saved.lastBonfire = saved.bonfires.FindIndex(fire => fire.pickupId == pending.lastBonfire.pickupId && fire.room == pending.lastBonfire.room);
        if (pendingGunSoulBonfire != null) saved.pendingBonfireRoom = new IntVector2(BitConverter.ToInt16(pendingGunSoulBonfire, 12), BitConverter.ToInt16(pendingGunSoulBonfire, 14));
        return saved;
    }

    /// <summary>
    /// The field order here must match ReadGunSoulRecovery exactly. A leading bool marks whether a
    /// record follows at all.
    /// </summary>
    private static void WriteGunSoulRecovery(BinaryWriter writer, GunSoulRecovery saved, RecoveryPickupRefs refs = null)
    {
        writer.Write(saved != null); if (saved == null) return;
        writer.Write(saved.waiting); writer.Write(saved.pendingCursedMaximum); writer.Write(saved.hollow); writer.Write(saved.cursedMaximum);
        writer.Write(saved.piles.Count);
        foreach (var pile in saved.piles)
        {
            writer.Write(pile.id); writer.Write(pile.currency);
            writer.Write(pile.position.x); writer.Write(pile.position.y); writer.Write(pile.position.z);
            WriteRecoveryEquipment(writer, pile.passives, 2, refs);
        }
        writer.Write(saved.bonfiredRooms.Count);
        foreach (var room in saved.bonfiredRooms) { writer.Write(room.x); writer.Write(room.y); }
        writer.Write(saved.bonfires.Count);
        // With refs, bonfire pickup IDs are written through refs.WriteId instead of raw.
        foreach (var bonfire in saved.bonfires) { writer.Write(refs == null ? bonfire.pickupId : refs.WriteId(bonfire.pickupId, 2)); writer.Write(bonfire.room.x); writer.Write(bonfire.room.y); writer.Write(bonfire.position.x); writer.Write(bonfire.position.y); writer.Write(bonfire.position.z); }
        writer.Write(saved.lastBonfire);
        writer.Write(saved.bonfireSequence); writer.Write(saved.bonfirePending); writer.Write(saved.pendingBonfireRoom.x); writer.Write(saved.pendingBonfireRoom.y);
        writer.Write(saved.personalSequence);
    }

    private static GunSoulRecovery ReadGunSoulRecovery(BinaryReader reader, RecoveryPickupRefs refs = null)
    {
        // With stamped refs a record is always expected. Otherwise, a stream already at its end is
        // read as no recovery.
        if (refs != null && refs.Stamped) { }
        else if (reader.BaseStream.Position == reader.BaseStream.Length) return null;
        if (!ReadCheckpointBool(reader)) return null;
        var saved = new GunSoulRecovery { waiting = ReadCheckpointBool(reader), pendingCursedMaximum = reader.ReadInt32(),
            hollow = ReadCheckpointBool(reader), cursedMaximum = reader.ReadSingle() };
        RequireRecovery(IsFinite(saved.cursedMaximum) && saved.cursedMaximum >= 0, "Invalid Gun Soul health cap.");
        int count = reader.ReadInt32();
        // The count is capped by remaining bytes divided by 22, so a corrupt count cannot drive a
        // huge loop. For example, with 220 bytes left, at most 10 piles are allowed.
        RequireRecovery(count >= 0 && count <= (reader.BaseStream.Length - reader.BaseStream.Position) / 22, "Invalid Gun Soul pile count.");
        var identifiers = new HashSet<int>();
        for (int index = 0; index < count; index++)
        {
            var pile = new GunSoulPileRecovery { id = reader.ReadInt32(), currency = reader.ReadInt32(),
                position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) };
            // Pile IDs must be positive, below int.MaxValue and unique. Currency must be
            // non-negative and every coordinate finite.
            RequireRecovery(pile.id > 0 && pile.id < int.MaxValue && identifiers.Add(pile.id) && pile.currency >= 0
                && IsFinite(pile.position.x) && IsFinite(pile.position.y) && IsFinite(pile.position.z), "Invalid Gun Soul pile.");
            ReadRecoveryEquipment(reader, pile.passives, 2, 256, refs);
            saved.piles.Add(pile);
        }
        count = reader.ReadInt32();
        // Each bonfired room takes 8 bytes, two Int32 values.
        RequireRecovery(count >= 0 && count <= (reader.BaseStream.Length - reader.BaseStream.Position) / 8, "Invalid Gun Soul bonfire room count.");
        var rooms = new HashSet<IntVector2>();
        for (int index = 0; index < count; index++)
        {
            var room = new IntVector2(reader.ReadInt32(), reader.ReadInt32());
            RequireRecovery(room.x >= 0 && room.y >= 0 && rooms.Add(room), "Invalid Gun Soul bonfire room.");
            saved.bonfiredRooms.Add(room);
        }
        count = reader.ReadInt32();
        // Each bonfire takes 24 bytes: a pickup ID, two room ints and three floats.
        RequireRecovery(count >= 0 && count <= (reader.BaseStream.Length - reader.BaseStream.Position) / 24, "Invalid Gun Soul bonfire count.");
        // rooms is reused, so from here it holds bonfire rooms, which the final check relies on.
        rooms.Clear();
        for (int index = 0; index < count; index++)
        {
            var bonfire = new GunSoulBonfireRecovery { pickupId = reader.ReadInt32(),
                room = new IntVector2(reader.ReadInt32(), reader.ReadInt32()), position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()) };
            if (refs != null) bonfire.pickupId = refs.ReadId(bonfire.pickupId, 2);
            // Each bonfire needs its own room, and that room must already appear in bonfiredRooms.
            RequireRecovery(bonfire.pickupId >= 0 && bonfire.pickupId <= TrapOwnerFamily && rooms.Add(bonfire.room) && saved.bonfiredRooms.Contains(bonfire.room)
                && IsFinite(bonfire.position.x) && IsFinite(bonfire.position.y) && IsFinite(bonfire.position.z), "Invalid Gun Soul bonfire.");
            saved.bonfires.Add(bonfire);
        }
        saved.lastBonfire = reader.ReadInt32();
        saved.bonfireSequence = reader.ReadUInt32();
        saved.bonfirePending = ReadCheckpointBool(reader);
        saved.pendingBonfireRoom = new IntVector2(reader.ReadInt32(), reader.ReadInt32());
        saved.personalSequence = reader.ReadUInt32();
        // lastBonfire runs from -1 to count-1. A pending bonfire needs a nonzero sequence and a
        // room that holds one of the read bonfires.
        RequireRecovery(saved.lastBonfire >= -1 && saved.lastBonfire < saved.bonfires.Count
            && (!saved.bonfirePending || (saved.bonfireSequence > 0 && rooms.Contains(saved.pendingBonfireRoom))), "Invalid Gun Soul bonfire notification.");
        return saved;
    }

    private void RestoreGunSoulRecoveryPlayer(PlayerController player, GunSoulRecovery saved)
    {
        // A null record leaves the player unchanged.
        if (saved == null) return;
        localGunSoulCursedMaximum = saved.pendingCursedMaximum;
        player.healthHaver.CursedMaximum = saved.cursedMaximum;
    }

    private void RestoreGunSoulRecoveryAppearance(PlayerController player, GunSoulRecovery saved)
    {
        if (saved == null) return;
        // Hollow appearance is restored separately from health, through the game's own transition
        // method.
        player.HandleDarkSoulsHollowTransition(saved.hollow);
    }

    /// <summary>
    /// A revival counts as current only while it is still the active one and the session epoch,
    /// floor, dungeon data and primary player all match the values it captured.
    /// </summary>
    private bool GunSoulRecoveryRevivalCurrent(GunSoulRecoveryRevival revival)
    {
        var manager = GameManager.Instance;
        return gunSoulRecoveryRevival == revival && sessionStarted && sessionEpoch == revival.epoch && myFloor == revival.floor
            && manager != null && manager.Dungeon != null && manager.Dungeon.data == revival.data && revival.player != null
            && manager.PrimaryPlayer == revival.player;
    }
}
