/*
 * Gives extra players in a multiplayer session their own mine carts by planting parked copies of a
 * room's native cart on that cart's own path. A throttled plan tick finds keyed carts on
 * room-authored paths. It freezes each room once two passes in a row report the same cart keys,
 * then plants carts at start nodes picked by a fixed rule. It also rebuilds the set of managed
 * carts and makes their bodies ignore one another. A separate reconcile tick keeps managed carts
 * that were never ridden parked on their start cells. ClearMineCartSeats resets the plan state,
 * and LocalCartCrushDamage checks whether a target is near the local player's occupied cart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Dungeonator;
using Brave.BulletScript;
using FullSerializer;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;
using HarmonyLib;
using System.Runtime.CompilerServices;

namespace EtgMultiplayer
{
    // ========================================================================
    //  Mine cart seats.
    //
    //  A room whose own authored path carries a native mine cart gets extra
    //  carts planted on that same path until every session player has a
    //  seat (at most 4 per room). Every end computes the same plan from the
    //  same room data, so the seats agree without a wire format.
    // ========================================================================
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Read only by the reconcile tick: a managed key found here is moved into cartSeatRidden
        /// and is not parked or warped from then on.
        /// </summary>
        private readonly Dictionary<int, List<int>> cartRiders = new Dictionary<int, List<int>>();
        /// <summary>
        /// Signature of the managed set when collision exceptions were last registered; it is reset
        /// to 0 by ClearMineCartSeats, so the next set is registered again.
        /// </summary>
        private int cartSeatPairsSignature;
        /// <summary>
        /// Frozen native cart keys per room key, sorted ascending; a room is never refrozen once
        /// present here.
        /// </summary>
        private readonly Dictionary<int, List<int>> cartSeatNativeKeys = new Dictionary<int, List<int>>();
        /// <summary>
        /// Start node of each frozen native cart, at the same index as its key; -1 when the cart's
        /// handle or path was missing at freeze time.
        /// </summary>
        private readonly Dictionary<int, List<int>> cartSeatNativeStarts = new Dictionary<int, List<int>>();
        /// <summary>
        /// Start cell of each frozen native cart, parallel to the keys; IntVector2.NegOne marks an
        /// unknown cell, which the planner skips.
        /// </summary>
        private readonly Dictionary<int, List<IntVector2>> cartSeatNativeCells = new Dictionary<int, List<IntVector2>>();
        /// <summary>
        /// Start node of each planted slot per room, in slot order; its count is how many slots are
        /// already done, so later calls resume from there.
        /// </summary>
        private readonly Dictionary<int, List<int>> cartSeatSlotStart = new Dictionary<int, List<int>>();
        /// <summary>
        /// Start cell of each planted slot, parallel to cartSeatSlotStart; these cells count as
        /// used when placing further slots.
        /// </summary>
        private readonly Dictionary<int, List<IntVector2>> cartSeatSlotCells = new Dictionary<int, List<IntVector2>>();
        /// <summary>
        /// Sorted keys of the planted carts per room; only carts whose key came back positive are
        /// listed.
        /// </summary>
        private readonly Dictionary<int, List<int>> cartSeatRoomExtras = new Dictionary<int, List<int>>();
        /// <summary>
        /// The previous observation per room, waiting for a matching pass before the room is
        /// frozen.
        /// </summary>
        private readonly Dictionary<int, List<int>> cartSeatPendingKeys = new Dictionary<int, List<int>>();
        /// <summary>
        /// This pass's observation, rebuilt from scratch by ObserveSeatCandidates.
        /// </summary>
        private readonly Dictionary<int, List<int>> cartSeatObserved = new Dictionary<int, List<int>>();
        /// <summary>
        /// Keys of managed carts that have ever had an entry in cartRiders; only ClearMineCartSeats
        /// empties it.
        /// </summary>
        private readonly HashSet<int> cartSeatRidden = new HashSet<int>();
        /// <summary>
        /// Sorted keys of all live managed carts, native and planted, rebuilt on every
        /// SpawnSeatCarts call.
        /// </summary>
        private readonly List<int> cartSeatManagedList = new List<int>();
        /// <summary>
        /// Scratch list of occupied cells, refilled for each slot placement.
        /// </summary>
        private readonly List<IntVector2> cartSeatUsedCells = new List<IntVector2>();
        /// <summary>
        /// Rigidbodies of at most the first 16 managed carts, the set that collision exceptions are
        /// registered for.
        /// </summary>
        private readonly List<SpeculativeRigidbody> cartSeatBodies = new List<SpeculativeRigidbody>();
        private float cartSeatNextPassAt;
        private int cartSeatPlayers;
        /// <summary>
        /// Sum of the capped seat targets of all frozen rooms, recomputed on each SpawnSeatCarts
        /// call.
        /// </summary>
        private int cartSeatPlanTarget;
        // The floor settles once; it runs again only when the session grows
        // beyond the player count the floor was settled at, so the created
        // carts can be topped up to the new seat count.
        private Dungeon cartSeatSettledDungeon;
        private bool cartSeatFloorSettled;
        /// <summary>
        /// Consecutive passes that found no observed, frozen or pending room; two of them settle
        /// the floor.
        /// </summary>
        private int cartSeatEmptyPasses;
        private int cartSeatSettledPlayers;
        /// <summary>
        /// Running counters and the last failure text; ClearMineCartSeats resets only the failure
        /// text, not these counts.
        /// </summary>
        private long cartSeatSpawned;
        private long cartSeatFailures;
        private long cartSeatPairRegistrations;
        private string cartSeatLastFailure;

        /// <summary>
        /// Returns null for a non-positive key, a key with no cached handle, or a handle whose cart
        /// has been destroyed, so callers only need one null check.
        /// </summary>
        private EtgMultiplayerPlugin.MineCartHandle CachedMineCartHandle(int key)
        {
            MineCartHandle handle;
            if (key <= 0 || !mineCartHandles.TryGetValue(key, out handle)) return null;
            if (handle == null || handle.cart == null) return null;
            return handle;
        }

        /// <summary>
        /// Hashes a fixed seed and the room's base cell with the 32-bit FNV offset and prime, then
        /// masks off the sign bit. Rooms at the same base cell get the same key on every peer.
        /// Returns 0 for a missing room, and callers skip a key of 0.
        /// </summary>
        private static int MineCartRoomKey(RoomHandler room)
        {
            if (room == null || room.area == null) return 0;
            IntVector2 basePosition = room.area.basePosition;
            uint hash = 2166136261u;
            hash = (hash ^ 200u) * 16777619u;
            hash = (hash ^ (uint)basePosition.x) * 16777619u;
            hash = (hash ^ (uint)basePosition.y) * 16777619u;
            return (int)(hash & 0x7fffffffu);
        }

        /// <summary>
        /// True only when the given path object is listed among the room's runtime prototype paths
        /// or its prototype room's paths, which excludes paths that come from elsewhere.
        /// </summary>
        private static bool IsRoomPrototypePath(RoomHandler room, SerializedPath path)
        {
            if (room == null || room.area == null || path == null) return false;
            RuntimePrototypeRoomData runtimeData = room.area.runtimePrototypeData;
            if (runtimeData != null && runtimeData.paths != null && runtimeData.paths.Contains(path)) return true;
            PrototypeDungeonRoom prototype = room.area.prototypeRoom;
            if (prototype != null && prototype.paths != null && prototype.paths.Contains(path)) return true;
            return false;
        }

        private static bool RoomHasMineCartFactory(RoomHandler room)
        {
            return room != null && room.GetComponentsAbsoluteInRoom<MineCartFactory>().Count > 0;
        }

        /// <summary>
        /// Keeps the list ascending and free of duplicates. BinarySearch returns the complement of
        /// the insertion point on a miss. Example: for [3,7], inserting 5 gives ~1, so 5 goes in at
        /// index 1; inserting 7 again does nothing.
        /// </summary>
        private static void InsertSorted(List<int> list, int value)
        {
            int index = list.BinarySearch(value);
            if (index >= 0) return;
            list.Insert(~index, value);
        }

        private static bool SameKeys(List<int> left, List<int> right)
        {
            // A null side never matches, so a room seen for the first time only becomes pending.
            if (left == null || right == null || left.Count != right.Count) return false;
            for (int i = 0; i < left.Count; i++)
            {
                if (left[i] != right[i]) return false;
            }
            return true;
        }

        private static string JoinKeys(List<int> keys)
        {
            // Formats keys for log lines only, with "-" for none.
            if (keys == null || keys.Count == 0) return "-";
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0) builder.Append(',');
                builder.Append(keys[i].ToString(CultureInfo.InvariantCulture));
            }
            return builder.ToString();
        }

        // ------------------------------------------------------------------
        //  Plan. Runs every half second once a level is loaded, the dungeon
        //  is not generating and a primary player stands in a room, and only
        //  while the session has more than one player.
        // ------------------------------------------------------------------
        private void TickMineCartSeatPlan()
        {
            float now = Time.unscaledTime;
            if (now < cartSeatNextPassAt) return;
            // Throttles the plan to one pass per half second of unscaled time, so it keeps running
            // while game time is paused.
            cartSeatNextPassAt = now + 0.5f;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.IsLoadingLevel) return;
            Dungeon dungeon = gm.Dungeon;
            if (dungeon == null || Dungeon.IsGenerating) return;
            PlayerController primary = gm.PrimaryPlayer;
            if (primary == null || primary.IsGhost || primary.CurrentRoom == null) return;
            // A new dungeon object restarts the settle state. The per-room dictionaries stay as
            // they are, keyed by room key, until ClearMineCartSeats runs.
            if (!object.ReferenceEquals(cartSeatSettledDungeon, dungeon))
            {
                cartSeatSettledDungeon = dungeon;
                cartSeatFloorSettled = false;
                cartSeatEmptyPasses = 0;
                cartSeatSettledPlayers = 0;
            }
            cartSeatPlayers = SessionPlayerCount();
            // A solo session plans nothing and does not settle either.
            if (cartSeatPlayers <= 1) return;
            if (cartSeatFloorSettled)
            {
                // A session grown past the floor it settled needs its carts
                // topped up.
                if (cartSeatPlayers > cartSeatSettledPlayers)
                {
                    // Top-ups run only when some room was frozen. The settled count is raised
                    // either way, so each larger session size triggers at most one top-up.
                    if (cartSeatNativeKeys.Count > 0) SpawnSeatCarts();
                    cartSeatSettledPlayers = cartSeatPlayers;
                }
                return;
            }
            // While EnvironmentScanAllowed returns false, the unsettled floor skips the whole
            // pass.
            if (!EnvironmentScanAllowed()) return;
            ObserveSeatCandidates();
            FreezeStableRooms();
            SpawnSeatCarts();
            // A floor with no cart rooms settles after two empty passes in a row. Example: empty,
            // empty gives settled on the second pass; empty, a room seen, empty starts the count
            // over.
            if (cartSeatObserved.Count == 0 && cartSeatNativeKeys.Count == 0 && cartSeatPendingKeys.Count == 0)
            {
                cartSeatEmptyPasses++;
                if (cartSeatEmptyPasses >= 2)
                {
                    cartSeatFloorSettled = true;
                    cartSeatSettledPlayers = cartSeatPlayers;
                }
            }
            else
            {
                cartSeatEmptyPasses = 0;
                // A floor with cart rooms settles once nothing is pending confirmation and at
                // least one room is frozen. A room first seen this pass is still pending, so
                // settling waits at least one more pass.
                if (cartSeatPendingKeys.Count == 0 && cartSeatNativeKeys.Count > 0)
                {
                    cartSeatFloorSettled = true;
                    cartSeatSettledPlayers = cartSeatPlayers;
                }
            }
        }

        // Collects every keyed cart that sits on one of its room's own
        // authored paths, grouped by room key; rooms with a cart factory are
        // left alone.
        private void ObserveSeatCandidates()
        {
            // Rebuilt from scratch each pass, so carts that are gone drop out of the observation.
            cartSeatObserved.Clear();
            foreach (MineCartController cart in UnityEngine.Object.FindObjectsOfType<MineCartController>())
            {
                if (cart == null) continue;
                // Only carts with a path identity are considered; a missing or non-positive key
                // skips the cart below too.
                if (!IsMineCartKeyed(cart)) continue;
                PathMover mover = ((Component)cart).GetComponent<PathMover>();
                if (mover == null || mover.Path == null) continue;
                RoomHandler room = ((BraveBehaviour)cart).transform.position.GetAbsoluteRoom();
                if (room == null || RoomHasMineCartFactory(room)) continue;
                if (!IsRoomPrototypePath(room, mover.Path)) continue;
                int key = MineCartKey(cart);
                if (key <= 0) continue;
                // The cart is registered before the room key check, so a keyed cart is cached even
                // if its room yields no usable key.
                RegisterKeyedCart(cart, key);
                int roomKey = MineCartRoomKey(room);
                if (roomKey == 0) continue;
                List<int> keys;
                if (!cartSeatObserved.TryGetValue(roomKey, out keys))
                {
                    keys = new List<int>();
                    cartSeatObserved[roomKey] = keys;
                }
                InsertSorted(keys, key);
            }
        }

        // The freeze point. A room's native carts are frozen only once the
        // observation of this pass agrees with the previous observation of
        // the same room; their start nodes and cells are captured with them.
        private void FreezeStableRooms()
        {
            foreach (KeyValuePair<int, List<int>> kvp in cartSeatObserved)
            {
                int roomKey = kvp.Key;
                // Frozen rooms keep their first frozen keys even if later observations differ.
                if (cartSeatNativeKeys.ContainsKey(roomKey)) continue;
                List<int> previous;
                if (cartSeatPendingKeys.TryGetValue(roomKey, out previous) && SameKeys(previous, kvp.Value))
                {
                    // Copies are stored, because cartSeatObserved's lists are rebuilt on the next
                    // pass.
                    List<int> keys = new List<int>(kvp.Value);
                    List<int> starts = new List<int>();
                    List<IntVector2> cells = new List<IntVector2>();
                    for (int i = 0; i < keys.Count; i++)
                    {
                        MineCartHandle handle = CachedMineCartHandle(keys[i]);
                        if (handle == null || handle.mover == null || handle.mover.Path == null)
                        {
                            // Placeholders keep starts and cells aligned with keys by index.
                            starts.Add(-1);
                            cells.Add(IntVector2.NegOne);
                            continue;
                        }
                        int start = handle.mover.PathStartNode;
                        starts.Add(start);
                        cells.Add(start >= 0 && start < handle.mover.Path.nodes.Count
                            ? handle.mover.Path.nodes[start].position
                            : IntVector2.NegOne);
                    }
                    cartSeatNativeKeys[roomKey] = keys;
                    cartSeatNativeStarts[roomKey] = starts;
                    cartSeatNativeCells[roomKey] = cells;
                    cartSeatPendingKeys.Remove(roomKey);
                    LogBoth("Mine cart seats: room key=" + roomKey + " has " + keys.Count
                        + " native cart(s) on a room path (keys=" + JoinKeys(keys)
                        + "); the seat plan tops it up to the session size ("
                        + cartSeatPlayers + ").");
                }
                else
                {
                    // A first sighting or a mismatch replaces the pending keys, so freezing needs
                    // two consecutive identical observations.
                    cartSeatPendingKeys[roomKey] = new List<int>(kvp.Value);
                }
            }
        }

        // Tops every frozen room up to its seat count and rebuilds the list of
        // managed carts (native and planted alike). The collision exceptions
        // are registered again only when that set changes.
        private void SpawnSeatCarts()
        {
            // The managed list and bodies are rebuilt from the frozen rooms on each call, so
            // destroyed carts fall out of both.
            cartSeatManagedList.Clear();
            cartSeatBodies.Clear();
            cartSeatPlanTarget = 0;
            foreach (KeyValuePair<int, List<int>> kvp in cartSeatNativeKeys)
            {
                int roomKey = kvp.Key;
                List<int> natives = kvp.Value;
                // At least one seat per session player, capped at 4; more
                // native carts than players just fill every cart.
                int target = Mathf.Max(natives.Count, cartSeatPlayers);
                if (target > 4) target = 4;
                cartSeatPlanTarget += target;
                int wanted = target - natives.Count;
                if (wanted > 0) SpawnSeatSlots(roomKey, natives, wanted);
                for (int i = 0; i < natives.Count; i++)
                {
                    // Only carts whose handle is still live are managed.
                    if (CachedMineCartHandle(natives[i]) != null) InsertSorted(cartSeatManagedList, natives[i]);
                }
                List<int> extras;
                if (cartSeatRoomExtras.TryGetValue(roomKey, out extras))
                {
                    for (int i = 0; i < extras.Count; i++)
                    {
                        if (CachedMineCartHandle(extras[i]) != null) InsertSorted(cartSeatManagedList, extras[i]);
                    }
                }
            }
            // Only the first 16 managed keys in sorted order contribute bodies, which bounds the
            // pairwise registration below to 120 pairs.
            for (int i = 0; i < cartSeatManagedList.Count && i < 16; i++)
            {
                MineCartHandle handle = CachedMineCartHandle(cartSeatManagedList[i]);
                if (handle == null) continue;
                SpeculativeRigidbody body = ((BraveBehaviour)handle.cart).specRigidbody;
                if (body != null) cartSeatBodies.Add(body);
            }
            int signature = SeatSetSignature();
            // Collision exceptions are registered again only when the sorted key set hashes
            // differently from the last registered set.
            if (signature == cartSeatPairsSignature) return;
            cartSeatPairsSignature = signature;
            RegisterSeatCollisionExceptions();
        }

        private int SeatSetSignature()
        {
            uint hash = 2166136261u;
            hash = (hash ^ 200u) * 16777619u;
            // The hash is order-sensitive, but the list is always sorted, so equal sets hash
            // alike.
            for (int i = 0; i < cartSeatManagedList.Count; i++) hash = (hash ^ (uint)cartSeatManagedList[i]) * 16777619u;
            return (int)(hash & 0x7fffffffu);
        }

        private void SpawnSeatSlots(int roomKey, List<int> natives, int wanted)
        {
            List<int> slots;
            if (!cartSeatSlotStart.TryGetValue(roomKey, out slots))
            {
                slots = new List<int>();
                cartSeatSlotStart[roomKey] = slots;
                cartSeatSlotCells[roomKey] = new List<IntVector2>();
            }
            // Resumes at the first slot not yet planted, so repeated calls never replant. It stops
            // at the first failure, and a later top-up call retries from that slot.
            for (int slot = slots.Count; slot < wanted; slot++)
            {
                if (!SpawnSeatSlot(roomKey, natives, slot, slots)) return;
            }
        }

        // One cart per slot. The base cart of slot `slot` cycles through the
        // room's native carts, and every end plants the slots in the same
        // order, so the plan is the same on every peer.
        private bool SpawnSeatSlot(int roomKey, List<int> natives, int slot, List<int> slots)
        {
            // Example: with 2 native carts, slot 3 uses native index 1, and round below becomes 1
            // + 3/2 = 2.
            int baseIndex = slot % natives.Count;
            MineCartHandle baseHandle = CachedMineCartHandle(natives[baseIndex]);
            if (baseHandle == null || baseHandle.mover == null || baseHandle.mover.Path == null)
            {
                SeatFailure("the base cart of a seat slot is gone (key=" + natives[baseIndex] + ")");
                return false;
            }
            PathMover baseMover = baseHandle.mover;
            SerializedPath path = baseMover.Path;
            if (path.nodes == null || path.nodes.Count < 2)
            {
                SeatFailure("the room path has fewer than two nodes (nodes=" + (path.nodes != null ? path.nodes.Count : -1) + ")");
                return false;
            }
            // Used cells are the known native start cells plus every slot cell already planted in
            // this room, so a new seat keeps clear of all of them.
            List<int> nativeStarts = cartSeatNativeStarts[roomKey];
            List<IntVector2> nativeCells = cartSeatNativeCells[roomKey];
            cartSeatUsedCells.Clear();
            for (int i = 0; i < nativeCells.Count; i++)
            {
                if (nativeCells[i] != IntVector2.NegOne) cartSeatUsedCells.Add(nativeCells[i]);
            }
            List<IntVector2> slotCells = cartSeatSlotCells[roomKey];
            for (int i = 0; i < slotCells.Count; i++) cartSeatUsedCells.Add(slotCells[i]);
            // Falls back to the live start node when the frozen start was unknown.
            int baseStart = baseIndex < nativeStarts.Count ? nativeStarts[baseIndex] : -1;
            if (baseStart < 0) baseStart = baseMover.PathStartNode;
            int round = 1 + slot / natives.Count;
            // Each round starts its search two nodes further along the path
            // from the base cart's start node.
            int startNode = PickSeatStartNode(path, baseStart, round, cartSeatUsedCells);
            if (startNode < 0)
            {
                SeatFailure("no free start node on the room path (room key=" + roomKey + ", slot=" + slot + ")");
                return false;
            }
            RoomHandler baseRoom = ((BraveBehaviour)baseHandle.cart).transform.position.GetAbsoluteRoom();
            MineCartController seat = SpawnSeatCart(baseRoom, baseMover, startNode);
            // A failed spawn leaves the slot unrecorded, so it is retried on a later call.
            if (seat == null) return false;
            if (((BraveBehaviour)seat).transform.position.GetAbsoluteRoom() != baseRoom)
            {
                // Recorded, not fatal.
                SeatFailure("the planted cart did not land in the room it was planted for (room key=" + roomKey + ")");
            }
            // The slot is recorded even when the key check below fails, so that slot is not
            // planted again; such a cart is simply not managed.
            slots.Add(startNode);
            slotCells.Add(path.nodes[startNode].position);
            int key = MineCartKey(seat);
            if (key <= 0)
            {
                SeatFailure("the planted cart has no path identity (start node=" + startNode + ")");
                return true;
            }
            List<int> extras;
            if (!cartSeatRoomExtras.TryGetValue(roomKey, out extras))
            {
                extras = new List<int>();
                cartSeatRoomExtras[roomKey] = extras;
            }
            InsertSorted(extras, key);
            cartSeatSpawned++;
            LogBoth("Mine cart seats: planted a seat cart in room key=" + roomKey + " on the same path (start node=" + startNode
                + ", key=" + key + "); every end computes the same seat, so four players can each drive their own cart.");
            return true;
        }

        private void SeatFailure(string message)
        {
            cartSeatFailures++;
            // Every failure is counted, but a message is logged only when it differs from the
            // previous one, which stops repeats every half second.
            if (cartSeatLastFailure == message) return;
            cartSeatLastFailure = message;
            MineCartLog("seat", "Mine cart seats: " + message);
        }

        // The first node, searched forward from the round's offset, whose
        // cell is at least two cells (then, failing that, one cell) away from
        // every used cell.
        private static int PickSeatStartNode(SerializedPath path, int baseStart, int round, List<IntVector2> used)
        {
            int count = path.nodes.Count;
            if (count <= 0) return -1;
            // The double modulo keeps a negative base start in range. Example: 10 nodes, base
            // start 9, round 1 gives (9 + 2) % 10 = 1; base start -1 gives ((1 % 10) + 10) % 10 =
            // 1.
            int first = ((baseStart + 2 * round) % count + count) % count;
            for (int pass = 0; pass < 2; pass++)
            {
                // The first pass wants a gap of at least two cells; the second accepts one, which
                // still rules out a used cell itself. Returns -1 only when every node sits on a
                // used cell.
                int minDistance = pass == 0 ? 2 : 1;
                for (int offset = 0; offset < count; offset++)
                {
                    int node = (first + offset) % count;
                    if (SeatNodeIsClear(path.nodes[node].position, used, minDistance)) return node;
                }
            }
            return -1;
        }

        private static bool SeatNodeIsClear(IntVector2 cell, List<IntVector2> used, int minDistance)
        {
            for (int i = 0; i < used.Count; i++)
            {
                // Chebyshev distance, so diagonal neighbours count as one cell apart. Example:
                // used (5,5) and cell (6,7) are 2 apart, so they are clear at a minimum of 2.
                int distance = Mathf.Max(Mathf.Abs(used[i].x - cell.x), Mathf.Abs(used[i].y - cell.y));
                if (distance < minDistance) return false;
            }
            return true;
        }

        // ------------------------------------------------------------------
        //  The clone. The game's own mine-cart prefab is instantiated at the
        //  chosen node, put on the base cart's path, parked and registered
        //  with the room as an interactable.
        // ------------------------------------------------------------------
        private MineCartController SpawnSeatCart(RoomHandler room, PathMover baseMover, int startNode)
        {
            // Each early return records a failure and returns null, so SpawnSeatSlot stops that
            // room's slots for now.
            if (room == null) { SeatFailure("the base cart is not in a room"); return null; }
            DungeonPlaceableBehaviour prefab = null;
            try { prefab = RobotDave.GetMineCartPrefab(); }
            catch (Exception exception)
            {
                SeatFailure("RobotDave.GetMineCartPrefab threw: " + exception.Message);
                return null;
            }
            if (prefab == null) { SeatFailure("the game's own mine-cart prefab is not reachable"); return null; }
            // On the path itself; the base cart's position if the node has
            // no usable position.
            Vector2 spawnAt = baseMover.GetPositionOfNode(startNode);
            if (!IsFinite(spawnAt.x) || !IsFinite(spawnAt.y)) spawnAt = (Vector2)((BraveBehaviour)baseMover).transform.position;
            // Spawned at z 0 with no rotation, before the path fields are set below.
            GameObject go = UnityEngine.Object.Instantiate(((Component)prefab).gameObject, new Vector3(spawnAt.x, spawnAt.y, 0f), Quaternion.identity);
            MineCartController cart = go.GetComponent<MineCartController>();
            PathMover mover = go.GetComponent<PathMover>();
            if (cart == null || mover == null)
            {
                SeatFailure("the game's mine-cart prefab carries no MineCartController/PathMover");
                // A prefab missing either component gives an object that cannot be used, so it is
                // destroyed rather than left in the scene.
                UnityEngine.Object.Destroy(go);
                return null;
            }
            SpeculativeRigidbody body = go.GetComponentInChildren<SpeculativeRigidbody>();
            if (body != null) body.Initialize();
            // The clone shares the base cart's path object and room, so it moves along the same
            // track once released.
            mover.Path = baseMover.Path;
            mover.PathStartNode = startNode;
            mover.RoomHandler = room;
            // Parked, riderless, with no speed.
            mover.PathSpeed = 0f;
            mover.Paused = true;
            cart.AlwaysMoving = false;
            cart.ForceActive = false;
            try { room.RegisterInteractable(cart); }
            catch (Exception exception) { SeatFailure("RegisterInteractable threw: " + exception.Message); }
            return cart;
        }

        // Seat carts ignore each other's bodies, so two boarded seat carts do
        // not push each other. Walls and everything else are untouched, and
        // the exception is registered on both bodies.
        private void RegisterSeatCollisionExceptions()
        {
            for (int i = 0; i < cartSeatBodies.Count; i++)
            {
                for (int j = i + 1; j < cartSeatBodies.Count; j++)
                {
                    SpeculativeRigidbody a = cartSeatBodies[i];
                    SpeculativeRigidbody b = cartSeatBodies[j];
                    // Skips destroyed bodies and a body listed twice.
                    if (a == null || b == null || a == b) continue;
                    try
                    {
                        a.RegisterSpecificCollisionException(b);
                        b.RegisterSpecificCollisionException(a);
                        cartSeatPairRegistrations++;
                    }
                    catch (Exception exception) { SeatFailure("collision exception threw: " + exception.Message); }
                }
            }
        }

        // ------------------------------------------------------------------
        //  Reconcile. A managed cart that has never been ridden, is empty,
        //  not forced to move and not the local player's cart is kept paused,
        //  and is warped back to its start node when it has drifted off it.
        // ------------------------------------------------------------------
        private void TickMineCartSeatReconcile()
        {
            // Nothing is reconciled until SpawnSeatCarts has built the managed list.
            if (cartSeatManagedList.Count == 0) return;
            PlayerController recent = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            for (int i = 0; i < cartSeatManagedList.Count; i++)
            {
                int key = cartSeatManagedList[i];
                // Once a cart has had a rider it is never parked or warped again, even after it
                // empties.
                if (cartRiders.ContainsKey(key)) { cartSeatRidden.Add(key); continue; }
                if (cartSeatRidden.Contains(key)) continue;
                MineCartHandle handle = CachedMineCartHandle(key);
                if (handle == null) continue;
                MineCartController cart = handle.cart;
                PathMover mover = handle.mover;
                if (cart == null || mover == null || mover.Path == null) continue;
                if (cart.occupation != MineCartController.CartOccupationState.EMPTY || cart.AlwaysMoving || cart.ForceActive) continue;
                // The local player's current cart is never touched, so a boarding player is not
                // warped.
                if (recent != null && recent.currentMineCart == cart) continue;
                if (mover.RoomHandler == null) continue;
                // A start node outside the path's node range cannot be warped to, so the cart is
                // left alone.
                if (mover.Path.nodes == null || mover.PathStartNode < 0 || mover.PathStartNode >= mover.Path.nodes.Count) continue;
                if (!mover.Paused) mover.Paused = true;
                Vector2 home = mover.GetPositionOfNode(mover.PathStartNode);
                if (!IsFinite(home.x) || !IsFinite(home.y)) continue;
                // Within a quarter unit of home (0.25 squared is 0.0625) the cart counts as in
                // place.
                if (((Vector2)((BraveBehaviour)cart).transform.position - home).sqrMagnitude <= 0.0625f) continue;
                // After the warp the cart is held at speed 0 and paused again.
                mover.WarpToStart();
                mover.PathSpeed = 0f;
                mover.Paused = true;
                MineCartLog("seat-settle", "Mine cart seats: an unridden seat cart drifted off its start node, warping it back (key=" + key + ")");
            }
        }

        /// <summary>
        /// Resets the plan state for a fresh start; cartRiders, the handle cache and the spawned,
        /// failure and pair counters are left untouched.
        /// </summary>
        private void ClearMineCartSeats()
        {
            cartSeatNativeKeys.Clear(); cartSeatNativeStarts.Clear(); cartSeatNativeCells.Clear();
            cartSeatSlotStart.Clear(); cartSeatSlotCells.Clear(); cartSeatRoomExtras.Clear();
            cartSeatPendingKeys.Clear(); cartSeatObserved.Clear(); cartSeatRidden.Clear(); cartSeatManagedList.Clear();
            cartSeatUsedCells.Clear();
            cartSeatBodies.Clear();
            cartSeatPairsSignature = 0;
            cartSeatNextPassAt = 0f;
            cartSeatPlayers = 0;
            cartSeatPlanTarget = 0;
            cartSeatLastFailure = null;
            cartSeatSettledDungeon = null;
            cartSeatFloorSettled = false;
            cartSeatEmptyPasses = 0;
            cartSeatSettledPlayers = 0;
        }

        // True when the local primary player rides a cart and the target's
        // body (or, without one, its sprite center) lies within 2.5 units of
        // that cart's center.
        private bool LocalCartCrushDamage(HealthHaver health)
        {
            // Only a live, non-ghost local primary player whose current cart has a body and
            // reports PLAYER occupation counts; every other case returns false.
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController primary = gm != null ? gm.PrimaryPlayer : null;
            if (primary == null || primary.IsGhost) return false;
            MineCartController cart = primary.currentMineCart;
            if (cart == null || ((BraveBehaviour)cart).specRigidbody == null) return false;
            if (cart.occupation != MineCartController.CartOccupationState.PLAYER) return false;
            Vector2 cartCenter = ((BraveBehaviour)cart).specRigidbody.UnitCenter;
            Vector2 targetCenter;
            // Uses the target's body center when it has one, otherwise its sprite center; a target
            // with neither never counts.
            if (health != null && health.specRigidbody != null) targetCenter = health.specRigidbody.UnitCenter;
            else if (health != null && health.sprite != null) targetCenter = health.sprite.WorldCenter;
            else return false;
            if (!IsFinite(cartCenter.x) || !IsFinite(cartCenter.y)
                || !IsFinite(targetCenter.x) || !IsFinite(targetCenter.y)) return false;
            const float range = 2.5f;
            // Compares squared distances, so 2.5 units becomes 6.25; a target exactly 2.5 units
            // away still counts.
            return (targetCenter - cartCenter).sqrMagnitude <= range * range;
        }
    }
}
