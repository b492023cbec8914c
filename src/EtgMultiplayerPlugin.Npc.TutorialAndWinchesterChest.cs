/*
 * Keeps NPC-related multiplayer state consistent across hosts, clients and recovery checkpoints.
 * The host restores NPC trade authority from a checkpoint and checks every participant's trades
 * against it. In the tutorial, the host detects the death of the enemy spawned by the tutorial
 * knight and broadcasts a sequenced kill packet. Clients feed that packet into the knight's state
 * machine, or hold it until the knight is bound and waiting. Harmony hooks track the Winchester
 * game's reward chest from spawn to presentation, and its state is snapshotted and written to, or
 * read from, a binary recovery stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Collections.Concurrent;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Host-side counter stamped on each broadcast tutorial kill; clients compare values with
        /// wraparound-safe subtraction.
        /// </summary>
        private uint npcTutorialSequence;
        /// <summary>
        /// Unscaled time before which TickNpcTutorial does nothing, which limits NPC scanning to
        /// about once per second.
        /// </summary>
        private float npcTutorialScanAt;
        /// <summary>
        /// Reflection handles for chest state that CaptureNpcWinchesterChest reads by GetValue;
        /// both must be resolved before a snapshot is taken.
        /// </summary>
        private static readonly FieldInfo NpcWinchesterSecretRevealed;
        private static readonly FieldInfo NpcWinchesterForceRainbowDrop;
        /// <summary>
        /// Tutorial knight bindings keyed by NetworkRoomKey of the room's base position, so host
        /// and client agree on the key without sharing object references.
        /// </summary>
        private readonly Dictionary<int, NpcTutorialBinding> npcTutorialBindings = new Dictionary<int, NpcTutorialBinding>();
        /// <summary>
        /// Client-only kill packets that could not yet be applied, one per room key, retried on
        /// bind and on each tick.
        /// </summary>
        private readonly Dictionary<int, NpcTutorialKill> npcTutorialPending = new Dictionary<int, NpcTutorialKill>();
        /// <summary>
        /// HealthHaver instance IDs already examined by CaptureNpcTutorialKill, so one death is
        /// never broadcast twice.
        /// </summary>
        private readonly HashSet<int> npcTutorialFinalized = new HashSet<int>();

        /// <summary>
        /// Only trades from an earlier floor generation are accepted, because the current floor is
        /// regenerated. Reserved payments are resolved conservatively: a payment that was
        /// authorized may have gone through, so it becomes Uncertain, and one that was never
        /// authorized is cancelled on both sides.
        /// </summary>
        private void RestoreHostNpcTrades(HostCheckpoint checkpoint)
        {
            List<NpcTrade> trades = NpcTradeCodec.DecodeOptional(checkpoint.npcTransactions);
            Guid branch = CurrentBranchId();
            foreach (NpcTrade trade in trades) {
                RequireRecovery(trade.host == participantId && trade.floor < checkpoint.floor.generation, "NPC authority checkpoint belongs to another host or floor.");
                trade.epoch = sessionEpoch;
                trade.branch = branch;
                foreach (NpcTradePayment payment in trade.payments) {
                    if (payment.stage != NpcTradePaymentStage.Reserved) continue;
                    payment.stage = payment.authorized ? NpcTradePaymentStage.Uncertain : NpcTradePaymentStage.Cancelled;
                    if (!payment.authorized) payment.local = NpcTradeLocalPayment.Cancelled;
                }
            }
            // The restored list is tagged with the current epoch and branch, and the checkpoint is
            // re-encoded so its stored copy matches the rebound trades.
            npcTrades = trades; npcTradeLoadedEpoch = sessionEpoch; npcTradeLoadedBranch = branch;
            checkpoint.npcTransactions = NpcTradeCodec.Encode(trades, null); checkpoint.incomeBranch = branch;
            // Raises the next pickup network ID above every restored pickup, so new pickups cannot
            // reuse an ID. For example, trade pickups 7 and 12 leave it at least 13. The checked
            // addition throws instead of wrapping.
            foreach (NpcTrade trade in trades) if (trade.pickupId > 0) nextPickupNetId = Math.Max(nextPickupNetId, checked(trade.pickupId + 1));
            npcTradeHostInventoryMismatch = false; ++npcTradeGeneration;
            // Each participant's trades must either match a host trade with the same identity or
            // be harmless unreserved ones; any other trade fails recovery.
            foreach (CheckpointPlayer player in checkpoint.players.Values) {
                List<NpcTrade> participantTrades = NpcTradeCodec.DecodeOptional(player.npcTransactions);
                foreach (NpcTrade trade in participantTrades) {
                    trade.epoch = sessionEpoch; trade.branch = branch;
                    NpcTrade authority = NpcTradeCodec.Find(npcTrades, trade.id);
                    RequireRecovery(authority != null && NpcTradeCodec.SameIdentity(authority, trade) || HarmlessUnreservedNpcTrade(trade), "NPC participant checkpoint is not represented by host authority.");
                }
                player.npcTransactions = NpcTradeCodec.Encode(participantTrades, null);
            }
        }
        /// <summary>
        /// Clears every trade table, the loaded epoch and branch marks, and the mismatch flag.
        /// Incrementing the generation lets code that compares generations notice the reset.
        /// </summary>
        private void ResetNpcTransactions()
        { npcTrades.Clear(); npcTradeHostCandidate = null; npcTradeNativePayments.Clear(); npcTradeRecoveredClaims.Clear(); npcTradeLoadedBranch = Guid.Empty; npcTradeLoadedEpoch = 0; npcTradeHostInventoryMismatch = false; ++npcTradeGeneration; ResetNpcTradeRuntime(); }
        /// <summary>
        /// Matches the tutorial knight by name, with or without Unity's "(Clone)" suffix.
        /// </summary>
        private static bool IsNpcTutorialKnight(TalkDoerLite npc)
        { return npc != null && (npc.name == "NPC_Tutorial_Knight_007_boss" || npc.name == "NPC_Tutorial_Knight_007_boss(Clone)"); }
        /// <summary>
        /// Returns the existing binding if this room already holds the same NPC object. Otherwise
        /// it makes a new one, replacing any stale entry for the room. Returns null if the knight
        /// lacks the expected PlayMakerFSM.
        /// </summary>
        private NpcTutorialBinding BindNpcTutorial(TalkDoerLite npc)
        {
            if (!IsNpcTutorialKnight(npc) || npc.ParentRoom == null) return null;
            int id = NetworkRoomKey(npc.ParentRoom.area.basePosition); NpcTutorialBinding binding;
            if (npcTutorialBindings.TryGetValue(id, out binding) && binding.Npc == npc) return binding;
            PlayMakerFSM machine = Array.Find(npc.GetComponents<PlayMakerFSM>(), candidate => candidate.FsmName == "Tutorial Knight 003 pits");
            if (machine == null) return null;
            binding = new NpcTutorialBinding { Id = id, Npc = npc, Machine = machine };
            npcTutorialBindings[id] = binding;
            NpcTutorialKill pending;
            // A kill packet can arrive before the client has bound the knight. It is applied here,
            // and is dropped from pending only if the state machine accepted it.
            if (IsClient && npcTutorialPending.TryGetValue(id, out pending)) {
                ApplyNpcTutorialKill(binding, pending);
                if (binding.AppliedSequence == pending.Sequence) npcTutorialPending.Remove(id);
            }
            return binding;
        }
        /// <summary>
        /// Runs on the host only, in the tutorial. Engine lookups are wrapped in try/catch so a
        /// half-destroyed object is skipped quietly. An instance ID of 0 counts as unknown.
        /// </summary>
        private void CaptureNpcTutorialKill(HealthHaver health)
        {
            GameManager manager = GameManager.Instance;
            if (manager == null || !manager.InTutorial || !sessionStarted || IsClient) return;
            AIActor actor = null;
            try { actor = health != null ? health.aiActor : null; } catch (Exception) { }
            if (actor == null || actor.ParentRoom == null) return;
            int instance = 0;
            try { instance = health.GetInstanceID(); } catch (Exception) { }
            // The instance is recorded before the knight check, so any death, knight-related or
            // not, is examined only once.
            if (instance == 0 || !npcTutorialFinalized.Add(instance)) return;
            RoomHandler room = actor.ParentRoom;
            bool knightActor = false;
            // The dead actor counts only if a tutorial knight in the same room holds it as its
            // HostileObject, which ties the kill to that knight's fight.
            foreach (TalkDoerLite npc in StaticReferenceManager.AllNpcs)
                if (IsNpcTutorialKnight(npc) && npc.ParentRoom == room && ReferenceEquals(npc.HostileObject, actor)) { knightActor = true; break; }
            if (!knightActor) return;
            // The packet carries only the sequence and the room's base position; the client
            // rebuilds the room key from these coordinates.
            BroadcastWorldPacket(NpcTutorialWire.Write(new NpcTutorialKill {
                Sequence = ++npcTutorialSequence,
                RoomX = room.area.basePosition.x,
                RoomY = room.area.basePosition.y
            }, WireRevision));
        }
        /// <summary>
        /// Clients only. The sequence test casts the uint difference to int, so it still works
        /// after wraparound. For example, new 1 minus old uint.MaxValue gives 2, which is positive,
        /// so 1 counts as newer.
        /// </summary>
        private void HandleNpcTutorialKill(byte[] packet)
        {
            if (!IsClient) return;
            NpcTutorialKill value;
            if (!NpcTutorialWire.TryRead(packet, WireRevision, out value)) return;
            int id = NetworkRoomKey(new IntVector2(value.RoomX, value.RoomY)); NpcTutorialBinding binding;
            // If there is no usable binding yet, the packet is kept only when it is newer than the
            // one already pending.
            if (!npcTutorialBindings.TryGetValue(id, out binding) || binding.Npc == null || binding.Machine == null) {
                NpcTutorialKill existingPending;
                if (!npcTutorialPending.TryGetValue(id, out existingPending) || unchecked((int)(value.Sequence - existingPending.Sequence)) > 0)
                    npcTutorialPending[id] = value;
                return;
            }
            NpcTutorialKill superseded; bool hadSuperseded = npcTutorialPending.TryGetValue(id, out superseded);
            bool applied = false;
            // An AppliedSequence of 0 means nothing has been applied yet. A packet no newer than
            // the applied one counts as already handled.
            if (binding.AppliedSequence != 0 && unchecked((int)(value.Sequence - binding.AppliedSequence)) <= 0) applied = true;
            else { ApplyNpcTutorialKill(binding, value); applied = binding.AppliedSequence == value.Sequence; }
            // A pending entry is removed only if this packet is at least as new as it, so a newer
            // pending kill is not lost.
            if (applied) { if (hadSuperseded && unchecked((int)(value.Sequence - superseded.Sequence)) >= 0) npcTutorialPending.Remove(id); }
            else npcTutorialPending[id] = value;
        }
        /// <summary>
        /// Changes nothing unless the FSM is started, active and in "Wait For Fight End".
        /// AppliedSequence is set before the event is sent, and callers detect success by comparing
        /// it with the packet's sequence.
        /// </summary>
        private static void ApplyNpcTutorialKill(NpcTutorialBinding binding, NpcTutorialKill value)
        {
            if (binding.AppliedSequence != 0 && unchecked((int)(value.Sequence - binding.AppliedSequence)) <= 0) return;
            if (!binding.Machine.Fsm.Started || !binding.Machine.Fsm.Active || binding.Machine.Fsm.ActiveState == null || binding.Machine.Fsm.ActiveState.Name != "Wait For Fight End") return;
            binding.AppliedSequence = value.Sequence;
            binding.Machine.Fsm.Event("enemyKilled");
        }
        /// <summary>
        /// Rebinds the knight on host and client alike, then on clients retries pending kills that
        /// may now apply because the FSM has reached its waiting state.
        /// </summary>
        private void TickNpcTutorial()
        {
            if (!sessionStarted || Time.unscaledTime < npcTutorialScanAt) return; npcTutorialScanAt = Time.unscaledTime + 1f;
            foreach (TalkDoerLite npc in StaticReferenceManager.AllNpcs) BindNpcTutorial(npc);
            if (!IsClient) return;
            List<int> resolved = null;
            foreach (KeyValuePair<int, NpcTutorialKill> pending in npcTutorialPending) {
                NpcTutorialBinding binding;
                if (!npcTutorialBindings.TryGetValue(pending.Key, out binding) || binding.Npc == null || binding.Machine == null)
                    continue;
                // Entries already covered by an applied sequence are dropped without refiring the
                // event.
                if (binding.AppliedSequence != 0 && unchecked((int)(pending.Value.Sequence - binding.AppliedSequence)) <= 0) { if (resolved == null) resolved = new List<int>(); resolved.Add(pending.Key); continue; }
                ApplyNpcTutorialKill(binding, pending.Value);
                if (binding.AppliedSequence == pending.Value.Sequence) { if (resolved == null) resolved = new List<int>(); resolved.Add(pending.Key); }
            }
            // Keys are removed after the loop, because a Dictionary cannot be changed while it is
            // being enumerated.
            if (resolved != null) foreach (int id in resolved) npcTutorialPending.Remove(id);
        }
        /// <summary>
        /// Resets the sequence to 0 as well, so the next broadcast starts at 1 and is never taken
        /// for "nothing applied".
        /// </summary>
        private void ClearNpcTutorial()
        { npcTutorialBindings.Clear(); npcTutorialPending.Clear(); npcTutorialFinalized.Clear(); npcTutorialSequence = 0; npcTutorialScanAt = 0; }
        /// <summary>
        /// Chest.Initialize and BecomeRainbowChest share one transpiler, and Initialize's runs
        /// last. PresentItem and SpewContentsOntoGround get postfixes that move the saved chest's
        /// flag from presenting to presented. DetermineContents gets a prefix that can skip the
        /// original.
        /// </summary>
        private void InstallNpcWinchesterChestRecoveryHooks(Harmony harmony)
        {
            Type owner = typeof(EtgMultiplayerPlugin);
            harmony.Patch(AccessTools.Method(typeof(Chest), "Initialize"), null, null, new HarmonyMethod(owner, "NpcWinchesterChestInitializeTranspiler") { priority = Priority.Last });
            harmony.Patch(AccessTools.Method(typeof(Chest), "BecomeRainbowChest"), null, null, new HarmonyMethod(owner, "NpcWinchesterChestInitializeTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(Chest), "PresentItem"), null, new HarmonyMethod(owner, "NpcWinchesterChestPresenting"));
            harmony.Patch(AccessTools.Method(typeof(Chest), "SpewContentsOntoGround"), null, new HarmonyMethod(owner, "NpcWinchesterChestPresented"));
            harmony.Patch(AccessTools.Method(typeof(Chest), "DetermineContents"), new HarmonyMethod(owner, "NpcWinchesterChestContentsPrefix"));
        }
        /// <summary>
        /// Only personal reward chests in a room with a Winchester game are tracked. Template is
        /// the index from 0 to 5 whose prefab matches; the last match wins, and the default is 0.
        /// </summary>
        private static void TrackNpcWinchesterChest(Chest chest, Chest prefab, RoomHandler room)
        {
            if (Instance == null || !Instance.sessionStarted || chest == null || !IsNpcPersonalReward(chest)) return;
            NpcWinchesterGame game = Instance.FindNpcWinchesterGame(NetworkRoomKey(room.area.basePosition));
            if (game == null) return;
            byte template = 0;
            for (byte i = 0; i <= 5; ++i) if (NpcPersonalChestTemplate(i) == prefab) template = i;
            game.rewardChest = new NpcWinchesterChest { spawned = true, template = template, chest = chest, dungeon = GameManager.Instance.Dungeon.gameObject };
        }
        /// <summary>
        /// Finds the room through the chest's reflected native-room field, not its current
        /// position. A snapshot is returned only if it refers to this same chest object.
        /// </summary>
        private static NpcWinchesterChest FindNpcWinchesterChest(Chest chest)
        {
            if (Instance == null || !Instance.sessionStarted || chest == null) return null;
            RoomHandler natural = (RoomHandler)NpcPersonalNativeRoom.GetValue(chest);
            if (natural == null) return null;
            NpcWinchesterGame game = Instance.FindNpcWinchesterGame(NetworkRoomKey(natural.area.basePosition));
            if (game == null || game.rewardChest == null || game.rewardChest.chest != chest) return null;
            return game.rewardChest;
        }
        /// <summary>
        /// Adds to the spewed-content count and records the live pickups inside the spawned debris,
        /// so CaptureNpcWinchesterChest can save them later.
        /// </summary>
        private static void TrackNpcWinchesterChestLoot(Chest chest, int count, List<DebrisObject> spawned)
        {
            NpcWinchesterChest saved = FindNpcWinchesterChest(chest);
            if (saved == null) return;
            saved.spewedContents += count;
            foreach (DebrisObject debris in spawned) {
                PickupObject pickup = debris == null ? null : debris.GetComponentInChildren<PickupObject>();
                if (pickup != null) saved.ground.Add(new NpcWinchesterChestItem { pickup = pickup });
            }
        }
        private static void NpcWinchesterChestPresenting(Chest __instance)
        {
            NpcWinchesterChest saved = FindNpcWinchesterChest(__instance);
            if (saved != null) saved.presenting = true;
        }
        /// <summary>
        /// Marks the chest as presented and persists client recovery straight away, so a restart
        /// after this point does not present the chest again.
        /// </summary>
        private static void NpcWinchesterChestPresented(Chest __instance)
        {
            NpcWinchesterChest saved = FindNpcWinchesterChest(__instance);
            if (saved == null) return;
            saved.presenting = false;
            saved.presented = true;
            Instance.PersistClientRecovery();
        }
        /// <summary>
        /// Returning true runs the original DetermineContents. It returns false, keeping the
        /// restored contents, only when a tracked chest has a non-empty saved content list and is
        /// not broken.
        /// </summary>
        private static bool NpcWinchesterChestContentsPrefix(Chest __instance)
        {
            NpcWinchesterChest saved = FindNpcWinchesterChest(__instance);
            return saved == null || saved.contentIds == null || saved.contentIds.Count == 0 || __instance.IsBroken;
        }
        /// <summary>
        /// Copies the runtime record, cloning its lists, then overwrites the values with live chest
        /// state where the chest still exists. A spawned chest whose object is gone is saved as
        /// taken.
        /// </summary>
        private static NpcWinchesterChest CaptureNpcWinchesterChest(NpcWinchesterChest runtime)
        {
            if (runtime == null) return null;
            NpcWinchesterChest saved = new NpcWinchesterChest {
                spawned = runtime.spawned, template = runtime.template, open = runtime.open,
                broken = runtime.broken, taken = runtime.taken, presenting = runtime.presenting, presented = runtime.presented,
                position = runtime.position, spewedContents = runtime.spewedContents,
                contentIds = runtime.contentIds == null ? null : new List<int>(runtime.contentIds),
                forceContentIds = new List<int>(runtime.forceContentIds),
                rainbow = runtime.rainbow, glitch = runtime.glitch, identifier = runtime.identifier,
                chestType = runtime.chestType, magnificence = runtime.magnificence,
                secretRevealed = runtime.secretRevealed, locked = runtime.locked, lockBroken = runtime.lockBroken,
                sealedChest = runtime.sealedChest, preventFuse = runtime.preventFuse,
                forceDropForRainbow = runtime.forceDropForRainbow, rainbowHighFirst = runtime.rainbowHighFirst
            };
            Chest chest = runtime.chest;
            if (chest != null) {
                saved.position = chest.transform.position;
                saved.open = chest.IsOpen;
                saved.broken = chest.IsBroken;
                saved.taken = chest.pickedUp;
                saved.rainbow = chest.IsRainbowChest;
                saved.glitch = chest.IsGlitched;
                saved.identifier = (int)chest.ChestIdentifier;
                saved.chestType = (int)chest.ChestType;
                saved.magnificence = chest.GeneratedMagnificence;
                saved.locked = chest.IsLocked;
                saved.lockBroken = chest.IsLockBroken;
                saved.sealedChest = chest.IsSealed;
                saved.preventFuse = chest.PreventFuse;
                saved.secretRevealed = (bool)NpcWinchesterSecretRevealed.GetValue(chest);
                saved.forceDropForRainbow = (bool)NpcWinchesterForceRainbowDrop.GetValue(chest);
                // True only when the loot table's first override quality is S.
                saved.rainbowHighFirst = chest.lootTable.overrideItemQualities != null && chest.lootTable.overrideItemQualities.Count > 0 && chest.lootTable.overrideItemQualities[0] == PickupObject.ItemQuality.S;
                saved.forceContentIds = new List<int>(chest.forceContentIds);
                saved.contentIds = chest.contents == null ? null : chest.contents.ConvertAll(item => item.PickupObjectId);
                // An opened chest that still has contents but is not yet presented is saved as
                // mid-presentation.
                if (chest.IsOpen && !runtime.presented && chest.contents != null)
                    saved.presenting = true;
            } else if (runtime.spawned) {
                saved.taken = true;
            }
            foreach (NpcWinchesterChestItem item in runtime.ground) {
                // Skips destroyed pickups, and guns or items that have no personal source.
                PickupObject pickup = item.pickup; if (pickup == null || (pickup is Gun || pickup is PassiveItem || pickup is PlayerItem) && NpcPersonalSource(pickup) == null) continue;
                // The picked-up flag is read from whichever private field the pickup type has;
                // pickups already collected are left out.
                FieldInfo pickedUp = AccessTools.Field(pickup.GetType(), "m_pickedUp") ?? AccessTools.Field(pickup.GetType(), "m_hasBeenPickedUp"); if (pickedUp != null && (bool)pickedUp.GetValue(pickup)) continue;
                PickupState state = CapturePickupState(pickup); if (state == null) continue;
                saved.ground.Add(new NpcWinchesterChestItem { state = state, position = pickup.transform.position,
                    mimic = pickup.GetComponent<MimicGunMimicModifier>() != null,
                    ignoredByRat = pickup.IgnoredByRat, clearIgnoredByRatOnPickup = pickup.ClearIgnoredByRatFlagOnPickup });
            }
            return saved;
        }
        /// <summary>
        /// The field order here must match ReadNpcWinchesterChest exactly. A leading bool marks
        /// null. A content count of -1 means the content list is null, which differs from an empty
        /// list. When refs is given, pickup IDs are written through it.
        /// </summary>
        private static void WriteNpcWinchesterChest(BinaryWriter writer, NpcWinchesterChest saved, RecoveryPickupRefs refs = null)
        {
            writer.Write(saved != null);
            if (saved == null) return;
            writer.Write(saved.spawned); writer.Write(saved.open); writer.Write(saved.broken);
            writer.Write(saved.taken); writer.Write(saved.presenting); writer.Write(saved.template);
            writer.Write(saved.position.x); writer.Write(saved.position.y); writer.Write(saved.position.z);
            writer.Write(saved.rainbow); writer.Write(saved.glitch); writer.Write(saved.secretRevealed);
            writer.Write(saved.locked); writer.Write(saved.lockBroken); writer.Write(saved.sealedChest);
            writer.Write(saved.preventFuse); writer.Write(saved.forceDropForRainbow);
            writer.Write(saved.rainbowHighFirst); writer.Write(saved.identifier); writer.Write(saved.chestType); writer.Write(saved.magnificence);
            writer.Write(saved.spewedContents); writer.Write(saved.contentIds == null ? -1 : saved.contentIds.Count);
            if (saved.contentIds != null) foreach (int id in saved.contentIds) writer.Write(refs == null ? id : refs.WriteId(id, 0));
            writer.Write(saved.forceContentIds.Count); foreach (int id in saved.forceContentIds) writer.Write(refs == null ? id : refs.WriteId(id, 0));
            writer.Write(saved.ground.Count);
            foreach (NpcWinchesterChestItem item in saved.ground) {
                // Each ground item's pickup state is prefixed with its byte length, so the reader
                // can bound and slice it.
                byte[] state = EncodeRecoveryPickupState(item.state, refs); writer.Write(state.Length); writer.Write(state);
                writer.Write(item.position.x); writer.Write(item.position.y); writer.Write(item.position.z);
                writer.Write(item.mimic); writer.Write(item.ignoredByRat); writer.Write(item.clearIgnoredByRatOnPickup);
            }
        }
        /// <summary>
        /// Reads in the writer's order and checks each field range before use; any violation fails
        /// through RequireRecovery.
        /// </summary>
        private static NpcWinchesterChest ReadNpcWinchesterChest(BinaryReader reader, RecoveryPickupRefs refs = null)
        {
            if (!reader.ReadBoolean()) return null;
            NpcWinchesterChest saved = new NpcWinchesterChest {
                spawned = reader.ReadBoolean(), open = reader.ReadBoolean(), broken = reader.ReadBoolean(), taken = reader.ReadBoolean(), presenting = reader.ReadBoolean(),
                template = reader.ReadByte(), position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                rainbow = reader.ReadBoolean(), glitch = reader.ReadBoolean(), secretRevealed = reader.ReadBoolean(),
                locked = reader.ReadBoolean(), lockBroken = reader.ReadBoolean(), sealedChest = reader.ReadBoolean(),
                preventFuse = reader.ReadBoolean(), forceDropForRainbow = reader.ReadBoolean(),
                rainbowHighFirst = reader.ReadBoolean(), identifier = reader.ReadInt32(), chestType = reader.ReadInt32(),
                magnificence = reader.ReadSingle(), spewedContents = reader.ReadInt32()
            };
            RequireRecovery(saved.template <= 5 && saved.identifier >= 0 && saved.identifier <= 2 &&
                saved.chestType >= 0 && saved.chestType <= 2 && saved.spewedContents >= 0 &&
                IsFinite(saved.position.x) && IsFinite(saved.position.y) && IsFinite(saved.position.z) &&
                IsFinite(saved.magnificence), "Invalid Winchester chest state.");
            int count = reader.ReadInt32();
            // Each ID takes 4 bytes, so the count is capped by the remaining bytes divided by 4.
            // For example, 40 bytes left allows at most 10 IDs, which blocks oversized allocations
            // from corrupt data.
            RequireRecovery(count >= -1 && count <= (reader.BaseStream.Length - reader.BaseStream.Position) / 4,
                "Invalid Winchester chest contents.");
            if (count >= 0) {
                saved.contentIds = new List<int>();
                for (int i = 0; i < count; ++i) {
                    int id = reader.ReadInt32(); if (refs != null) id = refs.ReadId(id, 0);
                    // IDs are mapped back through refs when present, then bounded to
                    // 0..TrapOwnerFamily.
                    RequireRecovery(id >= 0 && id <= TrapOwnerFamily, "Invalid Winchester chest content.");
                    saved.contentIds.Add(id);
                }
            }
            count = reader.ReadInt32();
            RequireRecovery(count >= 0 && count <= (reader.BaseStream.Length - reader.BaseStream.Position) / 4,
                "Invalid Winchester forced contents.");
            for (int i = 0; i < count; ++i) {
                int id = reader.ReadInt32(); if (refs != null) id = refs.ReadId(id, 0);
                RequireRecovery(id >= 0 && id <= TrapOwnerFamily, "Invalid Winchester forced content.");
                saved.forceContentIds.Add(id);
            }
            count = reader.ReadInt32();
            // Each ground item uses at least one byte, so the count cannot exceed the bytes left
            // in the stream.
            RequireRecovery(count >= 0 && count <= reader.BaseStream.Length - reader.BaseStream.Position,
                "Invalid Winchester ground item count.");
            for (int i = 0; i < count; ++i) {
                int length = reader.ReadInt32();
                // Each state blob must be at least 31 bytes and at most MaxPickupStateBytes.
                RequireRecovery(length >= 31 && length <= MaxPickupStateBytes, "Invalid Winchester ground item size.");
                byte[] bytes = reader.ReadBytes(length);
                NpcWinchesterChestItem item = new NpcWinchesterChestItem {
                    state = DecodeRecoveryPickupState(bytes, refs),
                    position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                    mimic = reader.ReadBoolean(), ignoredByRat = reader.ReadBoolean(),
                    clearIgnoredByRatOnPickup = reader.ReadBoolean()
                };
                RequireRecovery(item.state != null && IsFinite(item.position.x) &&
                    IsFinite(item.position.y) && IsFinite(item.position.z), "Invalid Winchester ground item.");
                saved.ground.Add(item);
            }
            return saved;
        }
    }
}
