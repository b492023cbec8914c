/*
 * Coordinates the Gun Soul death-and-reset across co-op slots, and rebuilds its revived player and
 * world objects after recovery. Harmony hooks stop a local death from resetting anything by itself
 * and only mark the local player as waiting. TryBeginGunSoulReset builds one shared plan once
 * every counted slot is down, then pauses the game and prepares the selected player.
 * RunGunSoulWorld then drives the game's own reset coroutine and records progress in the plan's
 * receipts. On the recovery side, PrepareGunSoulRecoveryRevival is called repeatedly, advancing a
 * revival through its stages, while queued piles, bonfired rooms and bonfires are recreated by
 * TickGunSoulRecoveryWorld as their rooms resolve.
 */
using BepInEx;
using Dungeonator;
using FullInspector;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Saved world state waiting to be recreated; CurrentGunSoulRecoveryWorld drops it as soon
        /// as the session, epoch, floor, dungeon data or primary player no longer match.
        /// </summary>
        PendingGunSoulRecoveryWorld pendingGunSoulRecoveryWorld;
        /// <summary>
        /// Pre-incremented when a plan is built, so the first plan carries sequence 1.
        /// </summary>
        uint gunSoulSequence;
        GameObject observedGunSoulBonfire;
        /// <summary>
        /// Zeroed whenever a plan is created or finishes its world step.
        /// </summary>
        float gunSoulSendAt;
        /// <summary>
        /// Zeroed whenever a fresh bonfire activation frame is built from saved data.
        /// </summary>
        float gunSoulBonfireSendAt;
        IEnumerator gunSoulRoutine;
        /// <summary>
        /// Snapshot set up around ProtectForRecovery; the player reference and instance id are
        /// compared together so the saved collision and colour values are only trusted for that
        /// exact player object.
        /// </summary>
        PlayerController coopProtectedPlayer;
        bool coopSavedCollisions;
        Color coopSavedColor;
        int coopProtectedPlayerId;
        ClientJournalRestore pendingTeleporterJournalPosition;
        /// <summary>
        /// Sequences of plans whose native world reset has finished locally.
        /// </summary>
        readonly HashSet<uint> gunSoulWorldAppliedPlans = new HashSet<uint>();
        /// <summary>
        /// The dungeon reset coroutine is patched through its MoveNext, because a transpiler on an
        /// iterator method itself would only see the code that constructs the enumerator, not the
        /// body that runs.
        /// </summary>
        void InstallGunSoulResetHooks(Harmony harmony)
        {
            Type type = typeof(EtgMultiplayerPlugin);
            harmony.Patch(AccessTools.Method(typeof(PlayerController), "TriggerDarkSoulsReset"),
                prefix: new HarmonyMethod(type, nameof(NetworkGunSoulDeathPrefix)));
            harmony.Patch(AccessTools.Method(typeof(Dungeon), "DarkSoulsReset"),
                prefix: new HarmonyMethod(type, nameof(GunSoulDungeonResetPrefix)));
            harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(
                typeof(Dungeon), "HandleDarkSoulsReset_CR")),
                transpiler: new HarmonyMethod(type, nameof(GunSoulWorldTranspiler)));
            harmony.Patch(AccessTools.Method(typeof(RoomHandler), "ResetPredefinedRoomLikeDarkSouls"),
                transpiler: new HarmonyMethod(type, nameof(GunSoulRoomTranspiler)));
            harmony.Patch(AccessTools.Method(typeof(ExtraLifeItem), "Update"),
                postfix: new HarmonyMethod(type, nameof(GunSoulBonfirePostfix)));
        }
        /// <summary>
        /// Prefix on the player's reset trigger. Returning true lets the native reset run for
        /// non-primary players or outside a session; otherwise the native reset is skipped, so the
        /// coordinated plan must perform it.
        /// </summary>
        public static bool NetworkGunSoulDeathPrefix(PlayerController __instance, bool dropItems, int cursedHealthMaximum)
        {
            EtgMultiplayerPlugin instance = Instance;
            if (instance == null || !instance.sessionStarted || GameManager.Instance.PrimaryPlayer != __instance)
                return true;
            // A second trigger while already waiting is swallowed without redoing the cleanup
            // below.
            if (instance.localGunSoulWaiting)
                return false;
            instance.localGunSoulWaiting = true;
            // Kept so RunGunSoulWorld can pass it to the native reset when this player is the
            // selected one.
            instance.localGunSoulCursedMaximum = cursedHealthMaximum;
            __instance.IsOnFire = false;
            __instance.CurrentFireMeterValue = __instance.CurrentPoisonMeterValue = 0f;
            __instance.CurrentCurseMeterValue = __instance.CurrentDrainMeterValue = 0f;
            AkSoundEngine.PostEvent("Stop_OBJ_paydaydrill_loop_01", GameManager.Instance.gameObject);
            // Items only drop here, so the pile of souls and hollow transition appear immediately
            // rather than waiting for the whole group.
            if (dropItems)
            {
                __instance.DropPileOfSouls();
                __instance.HandleDarkSoulsHollowTransition(true);
            }
            return false;
        }
        /// <summary>
        /// Returns true if a plan exists or is created now, false while any counted slot is still
        /// up or nobody is waiting. Slots 0 to 3 are scanned; slot 0 has no peer and uses the local
        /// waiting flag, and a peer counts as waiting when value 32 is set in its vitals flags.
        /// Peers in drill room recovery are left out entirely. Example: slots 0 and 2 connected and
        /// down, only slot 2 waiting: members becomes 1|4 = 5 and selected becomes 2.
        /// </summary>
        bool TryBeginGunSoulReset()
        {
            if (gunSoulReset != null)
                return true;
            int selected = -1;
            byte members = 0;
            for (int slot = 0; slot <= 3; slot++)
            {
                if (!CoopSlotConnected(slot))
                    continue;
                var peer = slot == 0 ? null : FindPeerBySlot(slot);
                if (peer != null && DrillRoomRecoveryActive(peer))
                    continue;
                // The member bit is set before the down check, but a single slot that is still up
                // ends the scan with no plan.
                members |= (byte)(1 << slot);
                if (!IsCoopDown(slot))
                    return false;
                PlayerVitals vitals;
                bool waiting = slot == 0
                    ? localGunSoulWaiting
                    : playerVitals.TryGetValue(slot, out vitals)
                      && (vitals.flags & 32) != 0;
                // Only the lowest waiting slot is selected.
                if (waiting && selected < 0)
                    selected = slot;
            }
            if (selected < 0) return false;
            gunSoulReset = new GunSoulResetPlan
            {
                frame = new GunSoulResetWire.Frame
                {
                    sequence = ++gunSoulSequence,
                    phase = 1,
                    selected = (byte)selected,
                    members = members,
                    participant = ParticipantForSlot(selected),
                    deaths = GetCoopLife(selected).deaths
                }
            };
            // The game is paused before the selected player is revived, so the revival runs with
            // the game paused.
            GameManager.Instance.PauseRaw(true);
            PrepareGunSoulPlayer();
            // Only localReady depends on the pending bonfire; the send timer is reset in every
            // case on this line.
            if (pendingGunSoulBonfire == null) gunSoulReset.localReady = true; gunSoulSendAt = 0f;
            return true;
        }
        /// <summary>
        /// Runs the revival only where the selected slot is this machine's own (mySlot on a client,
        /// 0 on the host). A client first replaces its revival record with one seeded from the
        /// plan's deaths and sequence, so later recovery can match it. The private coop revival is
        /// invoked with cookieRevivingPlayer and startingGunSoulRecoveryRevival swapped in, and the
        /// finally block restores the previous values even if the reflective call throws.
        /// </summary>
        void PrepareGunSoulPlayer()
        {
            var plan = gunSoulReset;
            var player = GameManager.Instance.PrimaryPlayer;
            if (plan.frame.selected == (IsClient ? mySlot : 0))
            {
                RecoverCoopPitFall(player);
                RestoreCoopStatusLayer(player);
                if (IsClient)
                {
                    ClearGunSoulRecoveryRevival();
                    gunSoulRecoveryRevival = new GunSoulRecoveryRevival
                    {
                        player = player,
                        data = GameManager.Instance.Dungeon.data,
                        deaths = plan.frame.deaths,
                        floor = myFloor,
                        epoch = sessionEpoch,
                        sequence = plan.frame.sequence
                    };
                }
                var previous = cookieRevivingPlayer;
                var previousRevival = startingGunSoulRecoveryRevival;
                cookieRevivingPlayer = player;
                startingGunSoulRecoveryRevival = IsClient
                    ? gunSoulRecoveryRevival : null;
                try
                {
                    AccessTools.Method(typeof(PlayerController),
                        "ContinueDarkSoulResetCoop").Invoke(player, null);
                }
                finally
                {
                    cookieRevivingPlayer = previous;
                    startingGunSoulRecoveryRevival = previousRevival;
                }
                // Input stays off until the shared world reset takes over.
                player.CurrentInputState = PlayerInputState.NoInput;
            }
            // Not ready while a bonfire activation frame is still pending.
            plan.localReady = pendingGunSoulBonfire == null;
            // Receipt value 1 marks this machine's own slot as prepared; RunGunSoulWorld raises it
            // to 2.
            plan.receipts[IsClient ? mySlot : 0] = 1;
            gunSoulRoutine = null;
        }
        /// <summary>
        /// Wraps the game's private reset coroutine and yields each of its steps. The selected
        /// player passes the cursed maximum stored at death and every other player passes 0. The
        /// plan's worldStarted and running flags bracket the run.
        /// </summary>
        IEnumerator RunGunSoulWorld()
        {
            var plan = gunSoulReset;
            plan.worldStarted = true;
            plan.running = true;
            var player = GameManager.Instance.PrimaryPlayer;
            bool selected = plan.frame.selected == (IsClient ? mySlot : 0);
            var native = (IEnumerator)AccessTools.Method(typeof(Dungeon), "HandleDarkSoulsReset_CR")
                .Invoke(GameManager.Instance.Dungeon, new object[] { player, false, selected ? localGunSoulCursedMaximum : 0 });
            // The finally disposes the native enumerator and clears running even if a step throws.
            try { while (native.MoveNext()) yield return native.Current; }
            finally { ((IDisposable)native).Dispose(); plan.running = false; }
            // Pausing is disabled once the reset finishes, so the pause taken when the plan was
            // built cannot be repeated.
            GameManager.Instance.PreventPausing = true;
            plan.localDone = true;
            gunSoulWorldAppliedPlans.Add(plan.frame.sequence);
            // Only the host advances the plan to phase 2; a client just reports its receipt.
            if (!IsClient) plan.frame.phase = 2;
            plan.receipts[IsClient ? mySlot : 0] = 2;
            gunSoulRoutine = null; gunSoulSendAt = 0f;
        }
        /// <summary>
        /// Resumable: callers invoke it repeatedly until it returns true. False means a stage is
        /// still running or the revival has failed. True with appliedSequence 0 means there was
        /// nothing to apply; true with a sequence means the revival finished. The stages are native
        /// resurrection, one-time placement of the result, the fall-spawn landing, then commit.
        /// Each stage is recorded on the revival object, so later calls skip what is already done.
        /// </summary>
        bool PrepareGunSoulRecoveryRevival(GunSoulRecovery saved,
            int journalDeaths, int journalFloor, uint requestedSequence,
            Vector3 requestedPosition, out uint appliedSequence)
        {
            appliedSequence = 0;
            var revival = gunSoulRecoveryRevival;
            // An existing revival is discarded when it is stale, tied to a different saved record,
            // or was made for other deaths, floor or sequence.
            if (revival != null && (!GunSoulRecoveryRevivalCurrent(revival)
                || (revival.saved != null && !ReferenceEquals(revival.saved, saved))
                || revival.deaths != journalDeaths || revival.floor != journalFloor
                || revival.sequence != requestedSequence))
            {
                ClearGunSoulRecoveryRevival();
                revival = null;
            }
            // No saved data, or data for another floor: report success without reviving.
            if (saved == null || journalFloor != myFloor) return true;
            // A revival started by PrepareGunSoulPlayer carries no saved record yet; it adopts
            // this one and its position.
            if (revival != null && revival.saved == null)
            {
                revival.saved = saved;
                revival.position = requestedPosition;
            }
            // Once failed, later calls return false without retrying.
            if (revival != null && revival.failed) return false;
            if (revival != null && revival.completed)
            {
                appliedSequence = revival.sequence;
                return true;
            }
            try
            {
                if (revival == null)
                {
                    // A sequence not newer than the saved personal one was already applied.
                    // Example: personalSequence 4 with requested 4 returns true and creates
                    // nothing.
                    if (requestedSequence <= saved.personalSequence) return true;
                    var game = GameManager.Instance;
                    var player = game.PrimaryPlayer;
                    revival = new GunSoulRecoveryRevival
                    {
                        player = player,
                        data = game.Dungeon.data,
                        saved = saved,
                        deaths = journalDeaths,
                        floor = journalFloor,
                        epoch = sessionEpoch,
                        sequence = requestedSequence,
                        position = requestedPosition
                    };
                    gunSoulRecoveryRevival = revival;
                    ProtectForRecovery();
                    // Only trusts the protection snapshot when it was taken for this very player
                    // instance.
                    bool savedExpectation = coopProtectedPlayer == player
                        && coopProtectedPlayerId == player.GetInstanceID();
                    RestoreCoopPlayerNative(player, false, savedExpectation,
                        true, coopSavedCollisions, coopSavedColor, null);
                    RestoreCoopStatusLayer(player);
                    var previous = cookieRevivingPlayer;
                    var previousRevival = startingGunSoulRecoveryRevival;
                    cookieRevivingPlayer = player;
                    startingGunSoulRecoveryRevival = revival;
                    try
                    {
                        AccessTools.Method(typeof(PlayerController),
                            "ContinueDarkSoulResetCoop").Invoke(player, null);
                    }
                    finally
                    {
                        cookieRevivingPlayer = previous;
                        startingGunSoulRecoveryRevival = previousRevival;
                    }
                    // The reflective revival is expected to have recorded the resurrection
                    // iterator on the revival object; RequireRecovery checks that it did.
                    RequireRecovery(revival.resurrection != null,
                        "Gun Soul native resurrection was not observed.");
                }
                // The resurrection iterator runs on its own; later calls return here until it
                // reports completion.
                if (revival.failed || !revival.resurrection.completed)
                    return false;
                // resultPrepared makes the move, room change, health and camera steps run once,
                // even though this method is called repeatedly.
                if (!revival.resultPrepared)
                {
                    var player = revival.player;
                    player.ChangeSpecialShaderFlag(0, 0);
                    pendingTeleporterJournalPosition = null;
                    player.transform.position = revival.position;
                    player.Reinitialize();
                    player.ForceChangeRoom(
                        revival.position.GetAbsoluteRoom());
                    // A saved cursed maximum is applied only when positive, and either it or the
                    // saved hollow flag puts the player into the hollow state.
                    if (saved.pendingCursedMaximum > 0)
                        player.healthHaver.CursedMaximum =
                            saved.pendingCursedMaximum;
                    player.HandleDarkSoulsHollowTransition(
                        saved.hollow || saved.pendingCursedMaximum > 0);
                    if (player.characterIdentity == PlayableCharacters.Robot)
                        player.healthHaver.Armor = 2;
                    GameManager.Instance.MainCameraController
                        .ForceToPlayerPosition(player);
                    revival.resultPrepared = true;
                }
                // The fall-spawn coroutine is started once and wrapped so its completion and
                // failure are visible on the revival; later calls only poll it.
                if (revival.landing == null)
                {
                    var player = revival.player;
                    var method = AccessTools.Method(typeof(PlayerController),
                        "HandleFallSpawn");
                    var enumerator = (IEnumerator)method.Invoke(player,
                        new object[] { 0f });
                    revival.landing = new GunSoulRecoveryNativeIterator(
                        this, revival, enumerator);
                    player.StartCoroutine(revival.landing);
                }
                if (revival.failed || !revival.landing.completed)
                    return false;
                // Committed before completed is set, so a throwing commit falls into the catch and
                // marks the revival failed instead.
                CommitGunSoulRecoveryRevival(revival.sequence);
                revival.completed = true;
                appliedSequence = revival.sequence;
                return true;
            }
            catch (Exception ex)
            {
                // Marking failure keeps later calls from rerunning the stages; the message goes to
                // the recovery error.
                if (revival != null) revival.failed = true;
                SetRecoveryError("Gun Soul recovery result failed: " + ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Detaches the revival from the field first, then stops each running iterator on the
        /// player if the player still exists, and disposes it.
        /// </summary>
        void ClearGunSoulRecoveryRevival()
        {
            var revival = gunSoulRecoveryRevival;
            gunSoulRecoveryRevival = null;
            if (revival == null) return;
            var iterators = new[] { revival.resurrection, revival.landing };
            foreach (var iterator in iterators)
            {
                if (iterator == null) continue;
                if (revival.player != null)
                    revival.player.StopCoroutine(iterator);
                iterator.Dispose();
            }
        }
        /// <summary>
        /// Returns the pending world only while it still matches the current session epoch, floor,
        /// dungeon data instance and primary player; on any mismatch the field is cleared and null
        /// is returned.
        /// </summary>
        PendingGunSoulRecoveryWorld CurrentGunSoulRecoveryWorld()
        {
            var world = pendingGunSoulRecoveryWorld;
            if (world == null) return null;
            var game = GameManager.Instance;
            if (!sessionStarted || sessionEpoch != world.epoch
                || myFloor != world.floor || game == null
                || game.Dungeon == null || !ReferenceEquals(
                    game.Dungeon.data, world.data) || world.player == null
                || game.PrimaryPlayer != world.player)
                pendingGunSoulRecoveryWorld = null;
            return pendingGunSoulRecoveryWorld;
        }
        /// <summary>
        /// Replaces any pending world. Nothing is queued for missing data or another floor. Saved
        /// lists are copied so the world can drain them independently.
        /// </summary>
        void QueueGunSoulRecoveryWorld(GunSoulRecovery saved,
            int savedFloor, PlayerController player)
        {
            pendingGunSoulRecoveryWorld = null;
            if (saved == null || savedFloor != myFloor) return;
            var world = new PendingGunSoulRecoveryWorld
            {
                player = player,
                floor = savedFloor,
                epoch = sessionEpoch,
                data = GameManager.Instance.Dungeon.data,
                bonfireSequence = saved.bonfireSequence,
                lastBonfire = saved.lastBonfire < 0
                    ? null : saved.bonfires[saved.lastBonfire]
            };
            world.piles.AddRange(saved.piles);
            world.bonfiredRooms.AddRange(saved.bonfiredRooms);
            world.bonfires.AddRange(saved.bonfires);
            // Raises the pile id counter to at least the largest saved id.
            foreach (var pile in world.piles)
                nextGunSoulPileRecoveryId = Math.Max(
                    nextGunSoulPileRecoveryId, pile.id);
            var activeScenes = CurrentRecoveryScenes();
            // Piles already live in an active scene for this player are removed from the queue, so
            // they are not duplicated.
            foreach (var pile in GunSoulRecoveryPile.LiveInstances)
            {
                if (pile == null || !activeScenes.Contains(pile.gameObject)
                    || pile.TargetPlayerID != player.PlayerIDX)
                    continue;
                var binding = pile.GetComponent<GunSoulRecoveryPile>();
                if (binding != null)
                    world.piles.RemoveAll(contents => contents.id == binding.id);
            }
            // Sequences are compared through a wrapping signed difference: saved 2 against local
            // 0xFFFFFFFF gives 3, so the saved value is accepted as newer, and equal values are
            // accepted too.
            if (unchecked((int)(saved.bonfireSequence - localBonfireSequence)) >= 0)
            {
                localBonfireSequence = saved.bonfireSequence;
                // Any older pending frame is dropped; a new one is built only when the saved state
                // had one pending.
                pendingGunSoulBonfire = null;
                if (saved.bonfirePending)
                {
                    // Frame layout: bytes 0-3 hold Magic, byte 4 the message type, byte 7
                    // WireRevision, bytes 8-11 the bonfire sequence, 12-13 the room x and
                    // 14-15 the room y as shorts. Bytes 5-6 stay zero. BitConverter writes in
                    // machine byte order.
                    pendingGunSoulBonfire = new byte[16];
                    Array.Copy(BitConverter.GetBytes(Magic), pendingGunSoulBonfire, 4);
                    pendingGunSoulBonfire[4] = (byte)MessageType.ActivateBonfire;
                    pendingGunSoulBonfire[7] = WireRevision;
                    Array.Copy(BitConverter.GetBytes(saved.bonfireSequence), 0, pendingGunSoulBonfire, 8, 4);
                    Array.Copy(BitConverter.GetBytes((short)saved.pendingBonfireRoom.x), 0, pendingGunSoulBonfire, 12, 2);
                    Array.Copy(BitConverter.GetBytes((short)saved.pendingBonfireRoom.y), 0, pendingGunSoulBonfire, 14, 2);
                    gunSoulBonfireSendAt = 0f;
                }
            }
            pendingGunSoulRecoveryWorld = world;
        }
        /// <summary>
        /// Called repeatedly; skipped while a level loads. Each pass recreates queued piles,
        /// bonfired rooms and bonfires whose cells resolve to a room, removes applied entries and
        /// keeps the rest for later passes. The pending world is cleared once everything is
        /// drained. applyingRecovery is raised for the pass and restored in finally.
        /// </summary>
        void TickGunSoulRecoveryWorld()
        {
            var world = CurrentGunSoulRecoveryWorld();
            if (world == null || GameManager.Instance.IsLoadingLevel) return;
            var player = world.player;
            var data = world.data;
            var activeScenes = CurrentRecoveryScenes();
            var bonfires = new Dictionary<IntVector2, GameObject>();
            var liveBonfires = GunSoulRecoveryBonfire.LiveInstances;
            // Reverse iteration allows removing destroyed bonfires from the shared live list in
            // place; the map then gives each room's existing bonfire in an active scene.
            for (int index = liveBonfires.Count - 1; index >= 0; index--)
            {
                var bonfire = liveBonfires[index];
                if (bonfire == null) { liveBonfires.RemoveAt(index); continue; }
                if (!activeScenes.Contains(bonfire.gameObject)) continue;
                bonfires[bonfire.room] = bonfire.gameObject;
            }
            // The game's static list of rooms that already had a bonfire, read through reflection.
            var bonfiredRooms = (List<RoomHandler>)GunSoulBonfiredRooms.GetValue(null);
            var createdWorldObjects = new List<GameObject>();
            bool previousApplying = applyingRecovery;
            applyingRecovery = true;
            try
            {
                for (int index = world.piles.Count - 1; index >= 0; index--)
                {
                    var saved = world.piles[index];
                    if (HasLiveGunSoulRecoveryPile(saved.id, player))
                    {
                        world.piles.RemoveAt(index);
                        continue;
                    }
                    var cell = new IntVector2(
                        Mathf.FloorToInt(saved.position.x),
                        Mathf.FloorToInt(saved.position.y));
                    // A cell outside the map or outside any room is kept in the queue for a later
                    // pass.
                    if (!data.CheckInBoundsAndValid(cell)
                        || (object)data.GetAbsoluteRoomFromPosition(cell) == null)
                        continue;
                    var pileObject = (GameObject)UnityEngine.Object.Instantiate(
                        (UnityEngine.Object)BraveResources.Load(
                            "Global Prefabs/PileOfSouls", ".prefab"),
                        saved.position, Quaternion.identity);
                    createdWorldObjects.Add(pileObject);
                    var pile = pileObject.GetComponent<PileOfDarkSoulsPickup>();
                    pile.containedCurrency = saved.currency;
                    // Every stored passive must be a Dark Souls extra-life item. Each is created,
                    // placed on the pile, detached from pickup interaction and has its debris
                    // physics disabled before joining the pile.
                    foreach (var contents in saved.passives)
                    {
                        var life = PickupObjectDatabase.GetById(
                            contents.state.pickupId) as ExtraLifeItem;
                        RequireRecovery(life != null && life.extraLifeMode
                            == ExtraLifeItem.ExtraLifeMode.DARK_SOULS,
                            "The saved Gun Soul asset is unavailable.");
                        var passive = (PassiveItem)CreateRecoveryItem(
                            contents, player);
                        createdWorldObjects.Add(passive.gameObject);
                        passive.transform.position = saved.position;
                        DetachPickupInteraction(passive);
                        var debris = passive.GetComponent<DebrisObject>();
                        if (debris != null) debris.enabled = false;
                        pile.passiveItems.Add(passive);
                    }
                    pile.ToggleItems(false);
                    // The recovery id tag is what HasLiveGunSoulRecoveryPile and
                    // QueueGunSoulRecoveryWorld match to avoid duplicates.
                    pileObject.AddComponent<GunSoulRecoveryPile>().id = saved.id;
                    pile.TargetPlayerID = player.PlayerIDX;
                    GunSoulRecoveryPileSeen(pile);
                    RoomHandler.unassignedInteractableObjects.Add(pile);
                    // Cleared once the pile is fully registered, so a later failure destroys only
                    // the objects of the entry in progress.
                    createdWorldObjects.Clear();
                    world.piles.RemoveAt(index);
                }
                for (int index = world.bonfiredRooms.Count - 1; index >= 0;
                    index--)
                {
                    var cell = world.bonfiredRooms[index];
                    var room = data.GetAbsoluteRoomFromPosition(cell);
                    if (room == null) continue;
                    // The saved cell must be the room's base position exactly, not just any cell
                    // inside it.
                    if (room.area.basePosition != cell) continue;
                    if (!bonfiredRooms.Contains(room)) bonfiredRooms.Add(room);
                    world.bonfiredRooms.RemoveAt(index);
                }
                for (int index = world.bonfires.Count - 1; index >= 0; index--)
                {
                    var saved = world.bonfires[index];
                    var room = data.GetAbsoluteRoomFromPosition(saved.room);
                    if (room == null) continue;
                    if (room.area.basePosition != saved.room) continue;
                    // A room that already shows a bonfire gets no second one, but the entry is
                    // still consumed.
                    if (!bonfires.ContainsKey(saved.room))
                    {
                        var life = PickupObjectDatabase.GetById(saved.pickupId)
                            as ExtraLifeItem;
                        RequireRecovery(life != null
                            && life.BonfireSynergyBonfire != null,
                            "The saved Gun Soul bonfire asset is unavailable.");
                        var bonfire = (GameObject)UnityEngine.Object.Instantiate(
                            life.BonfireSynergyBonfire, saved.position,
                            Quaternion.identity);
                        createdWorldObjects.Add(bonfire);
                        // The new bonfire body is registered with the physics engine's overlapping
                        // ghost collision exceptions.
                        PhysicsEngine.Instance.RegisterOverlappingGhostCollisionExceptions(
                            bonfire.GetComponent<SpeculativeRigidbody>());
                        var recovery = bonfire.AddComponent<GunSoulRecoveryBonfire>();
                        recovery.pickupId = saved.pickupId;
                        recovery.room = saved.room;
                        bonfires.Add(saved.room, bonfire);
                        createdWorldObjects.Clear();
                    }
                    world.bonfires.RemoveAt(index);
                }
                // The last activated bonfire is restored only while the bonfire sequence is
                // unchanged; otherwise it is dropped. If its room has no bonfire yet, it waits for
                // a later pass.
                if (world.lastBonfire != null)
                {
                    if (localBonfireSequence != world.bonfireSequence)
                        world.lastBonfire = null;
                    else if (bonfires.TryGetValue(world.lastBonfire.room,
                                 out GameObject last))
                    {
                        ExtraLifeItem.LastActivatedBonfire =
                            observedGunSoulBonfire = last;
                        world.lastBonfire = null;
                    }
                }
                if (world.piles.Count == 0 && world.bonfiredRooms.Count == 0
                    && world.bonfires.Count == 0
                    && world.lastBonfire == null)
                    pendingGunSoulRecoveryWorld = null;
            }
            catch (Exception ex)
            {
                // Objects of the entry that failed are destroyed; entries completed earlier in
                // this pass stay.
                foreach (var created in createdWorldObjects)
                    UnityEngine.Object.Destroy(created);
                SetRecoveryError("Gun Soul world recovery failed: " + ex.Message);
            }
            finally { applyingRecovery = previousApplying; }
        }
        /// <summary>
        /// Resets all recovery state: the revival and its iterators, the queued world and the jail
        /// index.
        /// </summary>
        void ClearGunSoulRecoveryWorld()
        {
            ClearGunSoulRecoveryRevival();
            pendingGunSoulRecoveryWorld = null;
            ClearNpcJailFsmIndex();
        }
        /// <summary>
        /// Matches the id among live recovery piles in an active scene that target the given
        /// player.
        /// </summary>
        static bool HasLiveGunSoulRecoveryPile(int id, PlayerController player)
        {
            var activeScenes = CurrentRecoveryScenes();
            foreach (var pile in GunSoulRecoveryPile.LiveInstances)
            {
                if (pile == null || !activeScenes.Contains(pile.gameObject)
                    || pile.TargetPlayerID != player.PlayerIDX)
                    continue;
                var binding = pile.GetComponent<GunSoulRecoveryPile>();
                if (binding != null && binding.id == id) return true;
            }
            return false;
        }
        /// <summary>
        /// True only when some passive item is an extra life in Dark Souls mode; a null player or
        /// item list gives false.
        /// </summary>
        static bool PlayerHasDarkSoulsExtraLife(PlayerController player)
        {
            if (player == null || player.passiveItems == null) return false;
            for (int index = 0; index < player.passiveItems.Count; index++)
            {
                var life = player.passiveItems[index] as ExtraLifeItem;
                if (life != null && life.extraLifeMode
                        == ExtraLifeItem.ExtraLifeMode.DARK_SOULS)
                    return true;
            }
            return false;
        }
    }
}
