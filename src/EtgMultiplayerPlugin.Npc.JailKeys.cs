/*
 * Gives NPC equipment rewards once per player and session, keeps the NPC jail keys, cells and
 * jailed NPCs' dialogue state consistent across a multiplayer session, and stops clients from
 * paying for the foyer challenge. Gifts go through a per-giver receipt that records each step, so
 * a call that fails partway resumes at the same point instead of granting the reward twice. Jail
 * progress is captured from the live game, serialized with bounded sizes, validated when read
 * back, and restored by topping up keys, setting flags, attaching a marker to each matching NPC
 * FSM and force-unlocking the saved cells. Harmony hooks feed this state: lock interactions
 * persist recovery, pitfall respawns of shared keys are recreated as owned pickups, and every FSM
 * that enables or starts is indexed and gets any pending restored state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using Dungeonator;
using FullInspector;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;
namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Pickup database id used to create fresh jail key copies when the saved key count is
        /// higher than the player's current count.
        /// </summary>
        private const int NpcJailKeyId = 392;
        private static readonly FieldInfo NpcJailKeyPicked;
        /// <summary>
        /// The only flags that jail recovery captures, and the only values accepted when it is read
        /// back; 9 entries, which also bounds the saved flag count.
        /// </summary>
        private static readonly GungeonFlags[] NpcJailFlags = {
            GungeonFlags.GUNGEON_NPC_JAIL_OPENER_1, GungeonFlags.GUNGEON_NPC_JAIL_OPENER_2, GungeonFlags.GUNGEON_NPC_JAIL_OPENER_3,
            GungeonFlags.GUNGEON_NPC_JAIL_CELLS_ONE_OPEN, GungeonFlags.GUNGEON_NPC_JAIL_CELLS_TWO_OPEN, GungeonFlags.GUNGEON_NPC_JAIL_SPIKE_TRAPS_OFF,
            GungeonFlags.GUNGEON_NPC_JAIL_EMPTY_CELL_OPEN_ONE, GungeonFlags.GUNGEON_NPC_JAIL_EMPTY_CELL_OPEN_TWO, GungeonFlags.GUNGEON_NPC_JAIL_EMPTY_CELL_OPEN_THREE
        };
        /// <summary>
        /// Progress of one giver's reward to one player. Each bool marks a completed step, so a
        /// repeated call skips what is already done.
        /// </summary>
        private sealed class NpcGiverReceipt
        {
            public PlayerController player;
            /// <summary>
            /// The session epoch, floor and dungeon saved here are what NpcReceiptCurrent compares
            /// against to decide whether the receipt still applies.
            /// </summary>
            public uint epoch;
            public int floor;
            public Dungeon dungeon;
            public bool busy;
            public Gun gun;
            public PickupObject item;
            /// <summary>
            /// Set once a grant has been tried. It is cleared again when the grant fails in a way
            /// that is safe to retry.
            /// </summary>
            public bool attempted;
            public bool picked;
            public bool flag;
            public bool deregistered;
            public bool confirmed;
            /// <summary>
            /// filterSeen and rejectedBeforeNative record the first pickup-filter decision seen for
            /// this receipt's item during Pickup.
            /// </summary>
            public bool filterSeen;
            public bool rejectedBeforeNative;
        }
        /// <summary>
        /// The receipt whose grant is in progress, so RecordNpcPickupDecision can link a filter
        /// decision to it. It is saved and restored around each grant so nested grants unwind
        /// correctly.
        /// </summary>
        private NpcGiverReceipt npcGiving;
        /// <summary>
        /// Carries a lock from the Interact prefix to its postfix on the same thread.
        /// </summary>
        [ThreadStatic] private static InteractableLock npcJailPendingLock;
        private readonly Dictionary<BasicInteractItemGiver, NpcGiverReceipt> npcGiverReceipts = new Dictionary<BasicInteractItemGiver, NpcGiverReceipt>();
        private readonly List<PlayMakerFSM> npcJailFsms = new List<PlayMakerFSM>();
        private readonly List<GameObject> npcJailRoots = new List<GameObject>();
        private readonly List<PlayMakerFSM> npcJailFsmScratch = new List<PlayMakerFSM>();
        private Dungeon npcJailFsmDungeon;
        private FloorScenes npcJailScenes;
        /// <summary>
        /// Shared pickups indexed by the Unity instance id of their item, used to recognize a key
        /// that belongs to the session.
        /// </summary>
        private readonly Dictionary<int, NetPickup> netPickupsByObject = new Dictionary<int, NetPickup>();

        /// <summary>
        /// Returns true only when the item is not a base-game gun, passive or active item. Every
        /// other path returns false (or throws at the capacity limit), having granted the reward
        /// itself when possible.
        /// </summary>
        private bool HandleNpcEquipmentGiver(BasicInteractItemGiver giver, PlayerController player)
        {
            if (giver == null) return false;
            // Destroyed givers compare equal to null under Unity's overload, so their receipts are
            // dropped before any lookup.
            var stale = default(List<BasicInteractItemGiver>);
            foreach (var key in npcGiverReceipts.Keys)
                if (key == null) (stale ?? (stale = new List<BasicInteractItemGiver>())).Add(key);
            if (stale != null) foreach (var key in stale) npcGiverReceipts.Remove(key);
            NpcGiverReceipt receipt;
            if (!npcGiverReceipts.TryGetValue(giver, out receipt))
            {
                // The giver's reflected picked field is already set with no receipt here, so its
                // reward was handled earlier and nothing is given.
                if ((bool)NpcGiverPicked.GetValue(giver)) return false;
                var item = PickupObjectDatabase.GetById(giver.pickupIdToGive);
                if (item == null) return false;
                if (item.GetType().Assembly != typeof(PickupObject).Assembly || !(item is Gun || item is PassiveItem || item is PlayerItem)) return true;
                // Throws once 512 live receipts exist instead of evicting one, since an evicted
                // receipt could let a reward be granted again.
                if (npcGiverReceipts.Count >= 512) throw new InvalidOperationException("NPC giver receipt capacity reached; live outcomes retained.");
                receipt = new NpcGiverReceipt { player = player, epoch = sessionEpoch, floor = IsClient ? myFloor : hostFloorCounter, dungeon = GameManager.Instance.Dungeon };
                npcGiverReceipts.Add(giver, receipt);
            }
            // A reentrant call for the same giver during a grant returns at once.
            if (receipt.busy) return false;
            if (!NpcReceiptCurrent(receipt, player))
            {
                // A stale receipt is rebound to the new player and session only if nothing has
                // been tried or granted yet, so a delivered reward is never repeated.
                if (receipt.attempted || receipt.confirmed) return false;
                receipt.player = player; receipt.epoch = sessionEpoch;
                receipt.floor = IsClient ? myFloor : hostFloorCounter; receipt.dungeon = GameManager.Instance.Dungeon;
            }
            // Reset in the finally block, so an exception inside cannot leave the giver locked out
            // for good.
            receipt.busy = true;
            try
            {
                if (!receipt.attempted)
                {
                    var item = PickupObjectDatabase.GetById(giver.pickupIdToGive);
                    // The room is read through a reflected field, and without it the giver cannot
                    // be deregistered later, so no grant is tried.
                    var room = NpcGiverRoom.GetValue(giver) as RoomHandler;
                    if (item == null || room == null) return false;
                    receipt.attempted = true;
                    var previous = npcGiving;
                    npcGiving = receipt;
                    // A gun's encounter is recorded before it is added, and a null result clears
                    // attempted so a later call can retry. For other items a copy is created at
                    // the origin and picked up, unless the receipt went stale first, which marks
                    // the copy as rejected before the native pickup.
                    try { if (item is Gun gun) { var tracker = gun.GetComponent<EncounterTrackable>(); if (tracker != null) tracker.HandleEncounter(); if (!NpcReceiptCurrent(receipt, player) || player.inventory == null) { receipt.attempted = false; return false; } receipt.gun = player.inventory.AddGunToInventory(gun, true); receipt.confirmed = receipt.gun != null && player.inventory.AllGuns.Contains(receipt.gun); if (receipt.gun == null) receipt.attempted = false; } else { receipt.item = UnityEngine.Object.Instantiate(item.gameObject, Vector3.zero, Quaternion.identity).GetComponent<PickupObject>(); if (receipt.item is PlayerItem activeItem) activeItem.ForceAsExtant = true; if (!NpcReceiptCurrent(receipt, player)) receipt.rejectedBeforeNative = true; else receipt.item.Pickup(player); receipt.confirmed = NpcRewardIsInInventory(receipt); } }
                    finally { npcGiving = previous; receipt.confirmed = receipt.confirmed || NpcRewardIsInInventory(receipt); if (!receipt.confirmed && receipt.rejectedBeforeNative) { if (receipt.item != null) UnityEngine.Object.Destroy(receipt.item.gameObject); receipt.item = null; receipt.attempted = receipt.filterSeen = receipt.rejectedBeforeNative = false; } }
                }
                // Later steps run only for a confirmed reward whose receipt still matches the
                // caller.
                if (!receipt.confirmed || !NpcReceiptCurrent(receipt, player)) return false;
                // Each of the picked, flag and deregistered steps runs once. A missing room
                // returns early with the earlier steps already recorded, so the next call resumes
                // at deregistration.
                if (!receipt.picked) { NpcGiverPicked.SetValue(giver, true); receipt.picked = true; }
                if (!receipt.flag)
                {
                    if (giver.flagToSetOnAcquisition != 0) GameStatsManager.Instance.SetFlag(giver.flagToSetOnAcquisition, true);
                    receipt.flag = true;
                }
                if (!receipt.deregistered)
                {
                    var room = NpcGiverRoom.GetValue(giver) as RoomHandler;
                    if (room == null) return false;
                    room.DeregisterInteractable(giver);
                    receipt.deregistered = true;
                }
                // Destroying the giver also removes it from the receipt map on the next call
                // through the stale-key sweep.
                if (giver.destroyThisOnAcquisition) { SpriteOutlineManager.RemoveOutlineFromSprite(giver.sprite, false); UnityEngine.Object.Destroy(giver.gameObject); }
                // Saves client recovery after the reward is fully applied.
                PersistClientRecovery();
                return false;
            }
            finally { receipt.busy = false; }
        }
        /// <summary>
        /// Checks inventory membership rather than trusting a call's result. A gun receipt checks
        /// AllGuns; otherwise the copy must be in the passive or active list that matches its type.
        /// </summary>
        private static bool NpcRewardIsInInventory(NpcGiverReceipt receipt)
        {
            if (receipt.player == null) return false;
            if (receipt.gun != null) return receipt.player.inventory != null && receipt.player.inventory.AllGuns.Contains(receipt.gun);
            if (receipt.item == null) return false;
            var passive = receipt.item as PassiveItem;
            var active = receipt.item as PlayerItem;
            return passive != null && receipt.player.passiveItems.Contains(passive) ||
                   active != null && receipt.player.activeItems.Contains(active);
        }
        /// <summary>
        /// Records only the first decision, and only for the item of the grant in progress. The
        /// decision is passed through unchanged.
        /// </summary>
        private bool RecordNpcPickupDecision(PickupObject pickup, bool allowed)
        {
            var receipt = npcGiving;
            if (receipt != null && receipt.item == pickup && !receipt.filterSeen) { receipt.filterSeen = true; receipt.rejectedBeforeNative = !allowed; }
            return allowed;
        }

        private void InstallNpcJailKeyHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(DebrisObject), "MaybeRespawnIfImportant"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    nameof(NpcJailKeyRespawnPrefix)));
            harmony.Patch(AccessTools.Method(typeof(InteractableLock), "Interact"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(NpcJailInteractPrefix)),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(NpcJailInteractPostfix)));
            // Hooking both OnEnable and Start lets the handler apply restored state on Start when
            // the FSM was not yet started at OnEnable.
            harmony.Patch(AccessTools.Method(typeof(PlayMakerFSM), "OnEnable"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(NpcJailFsmEnabled)));
            harmony.Patch(AccessTools.Method(typeof(PlayMakerFSM), "Start"), postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(NpcJailFsmEnabled)));
        }

        /// <summary>
        /// Remembers the lock only when a started client's primary player uses a still-locked NPC
        /// jail lock. Any other call stores null, clearing a stale value.
        /// </summary>
        public static void NpcJailInteractPrefix(InteractableLock __instance, PlayerController __0)
        {
            var mod = Instance;
            npcJailPendingLock = mod != null && mod.sessionStarted && mod.IsClient &&
                __0 == GameManager.Instance.PrimaryPlayer && __instance != null && __instance.IsLocked &&
                __instance.lockMode == InteractableLock.InteractableLockMode.NPC_JAIL ? __instance : null;
        }

        public static void NpcJailInteractPostfix(InteractableLock __instance)
        {
            // The pending lock is cleared before the check, so it never carries over to another
            // Interact call.
            var pending = npcJailPendingLock;
            npcJailPendingLock = null;
            if (pending != null && pending == __instance && !__instance.IsLocked)
                Instance.PersistClientRecovery();
        }

        /// <summary>
        /// Returning true lets the native respawn run. It is skipped only for an NPC cell key that
        /// respawns after a pitfall and is tracked as a shared pickup.
        /// </summary>
        public static bool NpcJailKeyRespawnPrefix(DebrisObject __instance)
        {
            var mod = Instance;
            if (mod == null || !mod.sessionStarted || !__instance.IsPickupObject) return true;
            var item = __instance.GetComponentInChildren<NPCCellKeyItem>();
            if (item == null || !item.RespawnsIfPitfall) return true;
            // The key is marked as being destroyed even when it is not shared and the native
            // respawn still runs.
            item.IsBeingDestroyed = true;
            NetPickup owned;
            if (!mod.netPickupsByObject.TryGetValue(item.GetInstanceID(), out owned)) return true;
            var player = GameManager.Instance.BestActivePlayer;
            // Spawns at the best active player's center, or, with no such player, at a clear 2x2
            // spot in the key's room.
            var position = player != null ? player.CenterPosition :
                item.transform.position.GetAbsoluteRoom().GetCenteredVisibleClearSpot(2, 2).ToVector2();
            mod.UnregisterPickup(owned, true);
            item.GetRidOfMinimapIcon();
            // The pickup is recreated with the same net id, state and owner, so the session keeps
            // one identity for the key. Only the host publishes the new definition.
            var respawned = mod.CreateOwnedSharedPickup(owned.netId, owned.state, position, owned.owner);
            if (respawned != null && !mod.IsClient) mod.PublishPickupDefinition(respawned);
            return false;
        }

        /// <summary>
        /// Saved dialogue state of one jailed NPC FSM, matched again on restore by FSM name and
        /// position.
        /// </summary>
        private sealed class NpcJailFsmRecovery
        {
            public Vector2 position;
            public string fsm;
            public string mode;
            public bool talked;
            public bool hasTalked;
        }

        private sealed class NpcJailRecovery
        {
            public readonly List<int> unlocked = new List<int>();
            public readonly List<GungeonFlags> flags = new List<GungeonFlags>();
            public readonly List<NpcJailFsmRecovery> npcs = new List<NpcJailFsmRecovery>();
            /// <summary>
            /// Count of jail keys the player holds among additional items.
            /// </summary>
            public int held;
        }

        private NpcJailRecovery CaptureNpcJailRecovery(PlayerController player)
        {
            var result = new NpcJailRecovery();
            foreach (var item in player.additionalItems)
                if (item is NPCCellKeyItem) result.held++;

            var jailRooms = new HashSet<RoomHandler>();
            foreach (var jailLock in StaticReferenceManager.AllLocks)
            {
                if (jailLock == null || jailLock.lockMode != InteractableLock.InteractableLockMode.NPC_JAIL ||
                    jailLock.IsLocked) continue;
                // Unlocked jail cells are stored as door ids built from the lock mode and
                // position, so restore can match the same locks on a rebuilt floor.
                result.unlocked.Add(DoorIdFor(1, (byte)jailLock.lockMode, jailLock.transform.position));
                jailRooms.Add(jailLock.transform.position.GetAbsoluteRoom());
            }
            // Sorting makes the saved order independent of the order in which locks are
            // enumerated.
            result.unlocked.Sort();
            foreach (var flag in NpcJailFlags)
                if (GameStatsManager.Instance.m_flags.Contains(flag)) result.flags.Add(flag);
            // Without an unlocked jail room no NPC FSM state is needed, so the FSM index is not
            // built.
            if (jailRooms.Count == 0) return result;
            // Reuses the cached index when the dungeon has not changed.
            CollectNpcJailFsms(GameManager.Instance.Dungeon, false);
            for (int i = 0; i < npcJailFsms.Count; i++)
            {
                var fsm = npcJailFsms[i];
                if (fsm == null || !fsm.enabled || !jailRooms.Contains(fsm.transform.position.GetAbsoluteRoom())) continue;
                var mode = fsm.FsmVariables.FindFsmString("currentMode");
                var talked = fsm.FsmVariables.FindFsmBool("talked");
                var hasTalked = fsm.FsmVariables.FindFsmBool("hasTalked");
                var restored = fsm.GetComponent<NpcJailRestoredFsm>();
                // A restore marker that has not yet been applied holds the real saved state.
                // Capturing from it keeps a save taken before the FSM starts from overwriting that
                // state with defaults.
                var useRestored = restored != null && restored.target == fsm && !restored.applied;
                result.npcs.Add(new NpcJailFsmRecovery {
                    position = fsm.transform.position,
                    fsm = fsm.FsmName,
                    mode = useRestored ? restored.mode : mode == null ? "" : mode.Value,
                    talked = useRestored ? restored.talked : talked != null && talked.Value,
                    hasTalked = useRestored ? restored.hasTalked : hasTalked != null && hasTalked.Value
                });
            }
            return result;
        }

        /// <summary>
        /// Builds the index of jail FSMs for the dungeon's scene roots, level by level, until
        /// ReadRoots returns false. Inactive children are included, so FSMs on disabled objects are
        /// indexed too.
        /// </summary>
        private void CollectNpcJailFsms(Dungeon dungeon, bool refresh)
        {
            if (!refresh && npcJailFsmDungeon == dungeon) return;
            npcJailFsmDungeon = dungeon;
            npcJailFsms.Clear();
            npcJailScenes = new FloorScenes(dungeon);
            for (int level = 0; npcJailScenes.ReadRoots(level, npcJailRoots); level++)
                foreach (var root in npcJailRoots)
                {
                    root.GetComponentsInChildren(true, npcJailFsmScratch);
                    foreach (var fsm in npcJailFsmScratch)
                        if (fsm != null && IsNpcJailFsm(fsm)) npcJailFsms.Add(fsm);
                }
            // The scratch lists are emptied so they keep no scene objects after the scan.
            npcJailRoots.Clear();
            npcJailFsmScratch.Clear();
        }

        /// <summary>
        /// With the dungeon reset to null, TrackNpcJailFsm adds nothing until the index is rebuilt.
        /// </summary>
        private void ClearNpcJailFsmIndex()
        {
            npcJailFsmDungeon = null;
            npcJailScenes = new FloorScenes();
            npcJailFsms.Clear();
        }

        /// <summary>
        /// Operator precedence groups this as two alternatives: an FSM with an "npcCellUnlocked"
        /// global transition, or a "Jail FSM" on an object whose name starts with "NPC_Synergrace".
        /// </summary>
        private static bool IsNpcJailFsm(PlayMakerFSM fsm)
        {
            return fsm.Fsm != null && fsm.Fsm.GlobalTransitions != null &&
                Array.Exists(fsm.Fsm.GlobalTransitions, transition => transition.EventName == "npcCellUnlocked") ||
                fsm.FsmName == "Jail FSM" && fsm.gameObject.name.StartsWith("NPC_Synergrace",
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Adds FSMs that enable after the index was built, but only from the indexed scenes and
        /// without duplicates.
        /// </summary>
        private void TrackNpcJailFsm(PlayMakerFSM fsm)
        {
            if (npcJailFsmDungeon != null && npcJailScenes.Contains(fsm.gameObject) && IsNpcJailFsm(fsm) && !npcJailFsms.Contains(fsm))
                npcJailFsms.Add(fsm);
        }

        /// <summary>
        /// Layout: presence flag, key count, unlocked ids, flag count and values, then each NPC's
        /// position, FSM name, mode and two bools. Sizes are checked first because the counts are
        /// narrowed to ushort or byte.
        /// </summary>
        private static void WriteNpcJailRecovery(BinaryWriter writer, NpcJailRecovery saved)
        {
            writer.Write(saved != null);
            if (saved == null) return;
            RequireRecovery(saved.held >= 0 && saved.held <= 256 && saved.unlocked.Count <= 256 &&
                saved.flags.Count <= NpcJailFlags.Length && saved.npcs.Count <= 256, "Invalid jail recovery size.");
            writer.Write((ushort)saved.held);
            writer.Write((ushort)saved.unlocked.Count);
            foreach (var id in saved.unlocked) writer.Write(id);
            writer.Write((byte)saved.flags.Count);
            foreach (var flag in saved.flags) writer.Write((int)flag);
            writer.Write((ushort)saved.npcs.Count);
            foreach (var npc in saved.npcs)
            {
                writer.Write(npc.position.x);
                writer.Write(npc.position.y);
                writer.Write(npc.fsm);
                writer.Write(npc.mode);
                writer.Write(npc.talked);
                writer.Write(npc.hasTalked);
            }
        }

        private static NpcJailRecovery ReadNpcJailRecovery(BinaryReader reader)
        {
            // The presence bool is read as a raw byte, so anything other than 0 or 1 is rejected
            // as corrupt.
            var marker = reader.ReadByte();
            RequireRecovery(marker <= 1, "Invalid jail recovery presence.");
            if (marker == 0) return null;
            var result = new NpcJailRecovery();
            result.held = reader.ReadUInt16();
            int count = reader.ReadUInt16();
            RequireRecovery(result.held <= 256 && count <= 256, "Invalid jail recovery count.");
            for (int i = 0; i < count; i++)
            {
                int id = reader.ReadInt32();
                // Door ids must be positive and unique.
                RequireRecovery(id > 0 && !result.unlocked.Contains(id), "Invalid recovered jail identity.");
                result.unlocked.Add(id);
            }
            count = reader.ReadByte();
            RequireRecovery(count <= NpcJailFlags.Length, "Invalid jail flag count.");
            for (int i = 0; i < count; i++)
            {
                var flag = (GungeonFlags)reader.ReadInt32();
                // Only flags listed in NpcJailFlags are accepted, each at most once.
                RequireRecovery(Array.IndexOf(NpcJailFlags, flag) >= 0 && !result.flags.Contains(flag), "Invalid jail flag.");
                result.flags.Add(flag);
            }
            count = reader.ReadUInt16();
            RequireRecovery(count <= 256, "Invalid jail NPC count.");
            for (int i = 0; i < count; i++)
            {
                var npc = new NpcJailFsmRecovery { position = new Vector2(reader.ReadSingle(), reader.ReadSingle()), fsm = reader.ReadString(), mode = reader.ReadString() };
                // The two bools are also read as raw bytes so they can be range-checked.
                marker = reader.ReadByte(); var talkedMarker = reader.ReadByte();
                // Positions must be finite with squared length under 1e10, so each coordinate is
                // under 1e5 in magnitude. FSM names must be 1 to 128 characters and modes at most
                // 128.
                RequireRecovery(IsFinite(npc.position.x) && IsFinite(npc.position.y) && npc.position.sqrMagnitude < 1e10f &&
                    npc.fsm.Length > 0 && npc.fsm.Length <= 128 && npc.mode.Length <= 128 && marker <= 1 && talkedMarker <= 1, "Invalid jail NPC state.");
                npc.talked = marker != 0; npc.hasTalked = talkedMarker != 0; result.npcs.Add(npc);
            }
            return result;
        }

        /// <summary>
        /// Flags are only ever set, never cleared. Keys are only ever added up to the saved count,
        /// never removed.
        /// </summary>
        private void RestoreNpcJailRecovery(ClientJournalRestore restore)
        {
            var saved = restore.snapshot.jail;
            if (saved == null) return;
            foreach (var flag in saved.flags)
                if (!GameStatsManager.Instance.m_flags.Contains(flag))
                    GameStatsManager.Instance.SetFlag(flag, true);
            int held = 0;
            foreach (var item in restore.player.additionalItems)
                if (item is NPCCellKeyItem) held++;
            for (; held < saved.held; held++)
            {
                var source = PickupObjectDatabase.GetById(NpcJailKeyId);
                RequireRecovery(source is NPCCellKeyItem, "The saved jail key asset is unavailable.");
                // Each copy is tracked in restore.created. Its component, collider and renderer
                // are turned off and it is marked picked through the reflected field, so only the
                // inventory holds it.
                var body = UnityEngine.Object.Instantiate(source.gameObject);
                restore.created.Add(body);
                var key = body.GetComponent<NPCCellKeyItem>();
                key.enabled = false;
                NpcJailKeyPicked.SetValue(key, true);
                key.specRigidbody.enabled = false;
                key.renderer.enabled = false;
                key.GetRidOfMinimapIcon();
                restore.player.AcquirePuzzleItem(key);
            }
            var rooms = new HashSet<RoomHandler>();
            var locks = new List<InteractableLock>();
            // Only locks that are still locked and whose door id was saved as unlocked are
            // selected, so a cell already open is left alone.
            foreach (var jailLock in StaticReferenceManager.AllLocks)
            {
                if (jailLock == null || jailLock.lockMode != InteractableLock.InteractableLockMode.NPC_JAIL ||
                    !jailLock.IsLocked || !saved.unlocked.Contains(DoorIdFor(1, (byte)jailLock.lockMode, jailLock.transform.position))) continue;
                rooms.Add(jailLock.transform.position.GetAbsoluteRoom());
                locks.Add(jailLock);
            }
            if (saved.npcs.Count != 0 && rooms.Count != 0)
                CollectNpcJailFsms(GameManager.Instance.Dungeon, true);
            foreach (var npc in saved.npcs)
            {
                if (!rooms.Contains(((Vector3)npc.position).GetAbsoluteRoom())) continue;
                for (int i = 0; i < npcJailFsms.Count; i++)
                {
                    var fsm = npcJailFsms[i];
                    // An FSM matches a saved NPC when its name is the same and its position is
                    // within 0.1 units (squared distance up to 0.01).
                    if (fsm == null || fsm.FsmName != npc.fsm ||
                        ((Vector2)fsm.transform.position - npc.position).sqrMagnitude > .01f) continue;
                    var marker = fsm.GetComponent<NpcJailRestoredFsm>();
                    if (marker == null) marker = fsm.gameObject.AddComponent<NpcJailRestoredFsm>();
                    marker.target = fsm;
                    marker.mode = npc.mode;
                    marker.talked = npc.talked;
                    marker.hasTalked = npc.hasTalked;
                    // Sibling FSMs with these names are disabled so they cannot drive the NPC away
                    // from its restored state.
                    foreach (var support in fsm.GetComponents<PlayMakerFSM>())
                        if (support != fsm && (support.FsmName == "Location Check FSM" || support.FsmName == "Dungeon FSM" ||
                                               support.FsmName == "Foyer FSM" || support.FsmName == "Jail FSM")) support.enabled = false;
                    var wasEnabled = fsm.enabled;
                    fsm.enabled = true;
                    // Enabling an FSM that is already enabled does not fire OnEnable, so the
                    // handler is called directly to apply the marker.
                    if (wasEnabled && fsm.gameObject.activeInHierarchy) NpcJailFsmEnabled(fsm);
                }
            }
            // Locks are unlocked only after every matching FSM has its marker.
            foreach (var jailLock in locks)
                jailLock.ForceUnlock();
            GameUIRoot.Instance.UpdatePlayerConsumables(restore.player.carriedConsumables);
        }

        public static void NpcJailFsmEnabled(PlayMakerFSM __instance)
        {
            var mod = Instance;
            if (mod != null) mod.TrackNpcJailFsm(__instance);
            var restored = __instance.GetComponent<NpcJailRestoredFsm>();
            // Applies the marker once, and only after the FSM has started, because setting its
            // state earlier would not take effect.
            if (restored == null || restored.target != __instance || restored.applied || !__instance.Fsm.Started) return;
            restored.applied = true;
            // Turning off RestartOnEnable keeps a later re-enable from resetting the restored
            // variables and state.
            __instance.Fsm.RestartOnEnable = false;
            if (__instance.FsmName == "Jail FSM")
                foreach (var support in __instance.GetComponents<PlayMakerFSM>())
                    if (support.FsmName == "Location Check FSM") support.Fsm.SetState("Set Jail FSM Active");
            var mode = __instance.FsmVariables.FindFsmString("currentMode"); if (mode != null) mode.Value = restored.mode;
            var talked = __instance.FsmVariables.FindFsmBool("talked"); if (talked != null) talked.Value = restored.talked;
            var hasTalked = __instance.FsmVariables.FindFsmBool("hasTalked"); if (hasTalked != null) hasTalked.Value = restored.hasTalked;
            // The Ledge Goblin FSM resumes in "Standing Around" and every other FSM in "Idle".
            __instance.Fsm.SetState(__instance.FsmName == "Ledge Goblin Dungeon FSM" ? "Standing Around" : "Idle");
        }

        private void InstallNpcModeServiceHooks(Harmony harmony)
        {
            harmony.Patch(AccessTools.DeclaredMethod(typeof(TakeConsumable), "OnEnter"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(NpcDaisukePaymentPrefix)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(CheckGunslingChallengeComplete), "OnEnter"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), nameof(NpcGunslingChallengeEntered)));
        }

        /// <summary>
        /// In the foyer, a client reaching Daisuke's "Take Metas" states is sent back with RESTART
        /// and shown a notice. The native payment is skipped, so the client is not charged.
        /// </summary>
        public static bool NpcDaisukePaymentPrefix(TakeConsumable __instance)
        {
            var mod = Instance;
            if (mod == null || !mod.IsClient || !GameManager.Instance.IsFoyer) return true;
            var owner = __instance.Owner.name;
            if ((owner != "NPC_Daisuke" && owner != "NPC_Daisuke(Clone)") ||
                __instance.Fsm.Name != "Foyer FSM" || (__instance.State.Name != "Take Metas" && __instance.State.Name != "Take Metas 2")) return true;
            __instance.Fsm.Event("RESTART");
            GameUIRoot.Instance.notificationController.DoCustomNotification(MenuText("Ask the host to start Challenge Mode", "请由房主发起挑战模式"), MenuText("Clients do not need to pay Hegemony Credits.", "客机无需支付霸权币。"), null, -1, UINotificationController.NotificationColor.SILVER, false, false);
            return false;
        }
    }
}
