/*
 * Tags loot spawned by certain NPC interactions and chests as personal to one player, and builds
 * the client request that asks the host for a personal chest variant. Harmony transpilers reroute
 * chosen Chest.Spawn and LootEngine calls inside NPC actions and chest code to static wrappers.
 * Each wrapper sets a thread-static spawn player (and, for the rat, an owner Guid), calls the
 * original, and restores the previous value in finally. A clone transpiler and a SpawnInternal
 * prefix attach an NpcPersonalRewardSource to each GameObject instantiated while that state is
 * set. NpcPersonalSource later reads the tag back and ignores items that have already been picked
 * up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Per-thread player that newly spawned rewards are tagged with. Each wrapper saves the
        /// prior value and restores it in finally, so a nested or throwing spawn leaves the outer
        /// value intact.
        /// </summary>
        [ThreadStatic] static PlayerController npcPersonalSpawnPlayer;

        /// <summary>
        /// Reflected Chest field that RequestNpcPersonalVariant sets to true once its request is
        /// dispatched.
        /// </summary>
        static readonly FieldInfo NpcPersonalUnopenable;
        /// <summary>
        /// Winchester games tracked by this plugin instance. The rat wrapper walks each game's
        /// reward-chest ground entries to repoint stolen pickups.
        /// </summary>
        readonly List<NpcWinchesterGame> npcWinchesterGames = new List<NpcWinchesterGame>();

        /// <summary>
        /// Installs every hook on the given Harmony instance. Reward-site transpilers swap spawn
        /// calls for wrappers, clone transpilers tag instantiated objects, and prefixes and
        /// postfixes carry tags through saves, recovery and mimic handling.
        /// </summary>
        void InstallNpcPersonalRewardHooks(Harmony harmony)
        {
            Type self = typeof(EtgMultiplayerPlugin);
            // Synergrace's chest spawn is rerouted to NpcSynergraceSpawnChest.
            harmony.Patch(AccessTools.Method(typeof(HutongGames.PlayMaker.Actions.SynergraceGiveSelectedPickup), "OnEnter"),
                transpiler: new HarmonyMethod(self, nameof(NpcPersonalRewardSiteTranspiler)), finalizer: null);
            // Every nested type named like the HandleReward iterator gets its MoveNext rewritten,
            // so the Winchester reward chest is spawned through NpcDodgerSpawnChest.
            foreach (Type nested in typeof(ArtfulDodgerRoomController).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (nested.Name.StartsWith("<HandleReward>", StringComparison.Ordinal))
                    harmony.Patch(AccessTools.Method(nested, "MoveNext"), transpiler: new HarmonyMethod(self, nameof(NpcPersonalRewardSiteTranspiler)), finalizer: null);
            }
            harmony.Patch(AccessTools.Method(typeof(HutongGames.PlayMaker.Actions.SpawnPickup), "OnEnter"),
                transpiler: new HarmonyMethod(self, nameof(NpcPersonalRewardSiteTranspiler)), finalizer: null);
            harmony.Patch(AccessTools.Method(typeof(Chest), nameof(Chest.SpewContentsOntoGround)),
                transpiler: new HarmonyMethod(self, nameof(NpcPersonalRewardSiteTranspiler)), finalizer: null);
            // EnumeratorMoveNext resolves the MoveNext behind the HandleGrabby iterator, where the
            // rat re-drops the item it took.
            harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(HutongGames.PlayMaker.Actions.ThievingRatGrabby), "HandleGrabby")),
                transpiler: new HarmonyMethod(self, nameof(NpcPersonalRewardSiteTranspiler)), finalizer: null);
            // Chest spawn behaviour, room entry, damage and the mimic idle animation are all
            // passed through CoopChestModeTranspiler.
            harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Chest), "SpawnBehavior_CR")),
                transpiler: new HarmonyMethod(self, nameof(CoopChestModeTranspiler)), finalizer: null);
            harmony.Patch(AccessTools.Method(typeof(Chest), "RoomEntered"), transpiler: new HarmonyMethod(self, nameof(CoopChestModeTranspiler)), finalizer: null);
            harmony.Patch(AccessTools.Method(typeof(Chest), "OnDamaged"), transpiler: new HarmonyMethod(self, nameof(CoopChestModeTranspiler)), finalizer: null);
            harmony.Patch(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(Chest), "MimicIdleAnimCR")), transpiler: new HarmonyMethod(self, nameof(CoopChestModeTranspiler)), finalizer: null);
            // The four-argument Chest.Spawn and both SpewLoot overloads get the clone transpiler,
            // so objects they instantiate while a spawn player or owner is set get tagged.
            harmony.Patch(AccessTools.Method(typeof(Chest), nameof(Chest.Spawn), new[] {typeof(Chest), typeof(Vector3), typeof(Dungeonator.RoomHandler), typeof(bool)}),
                transpiler: new HarmonyMethod(self, nameof(NpcPersonalCloneTranspiler)), finalizer: null);
            harmony.Patch(AccessTools.Method(typeof(LootEngine), nameof(LootEngine.SpewLoot),
                    new[] {typeof(System.Collections.Generic.List<GameObject>), typeof(Vector3)}),
                transpiler: new HarmonyMethod(self, nameof(NpcPersonalCloneTranspiler)), finalizer: null);
            harmony.Patch(AccessTools.Method(typeof(LootEngine), nameof(LootEngine.SpewLoot), new[] {typeof(GameObject), typeof(Vector3)}),
                transpiler: new HarmonyMethod(self, nameof(NpcPersonalCloneTranspiler)), finalizer: null);
            // SpawnInternal is tagged through a prefix on its first argument instead of a
            // transpiler.
            harmony.Patch(AccessTools.Method(typeof(LootEngine), "SpawnInternal"),
                prefix: new HarmonyMethod(self, nameof(NpcPersonalSpawnInternalPrefix)), finalizer: null);
            // These four patches carry personal-reward state through chest caching, Chest
            // Teleporter save data, item state copies and restored inventories.
            harmony.Patch(AccessTools.Method(typeof(CachedChestData), nameof(CachedChestData.Serialize)),
                postfix: new HarmonyMethod(self, nameof(NpcPersonalChestSerializedPostfix)), finalizer: null);
            harmony.Patch(AccessTools.Method(typeof(ChestTeleporterItem), "MidGameDeserialize"),
                transpiler: new HarmonyMethod(self, nameof(NpcPersonalChestDeserializeTranspiler)), finalizer: null);
            harmony.Patch(AccessTools.Method(typeof(PlayerItem), nameof(PlayerItem.CopyStateFrom)),
                postfix: new HarmonyMethod(self, nameof(NpcPersonalChestCopyPostfix)), finalizer: null);
            harmony.Patch(AccessTools.Method(typeof(MidGameSaveData), "InitializePlayerData"),
                postfix: new HarmonyMethod(self, nameof(NpcPersonalInventoryRestoredPostfix)), finalizer: null);
            // The plugin's own recovery and host-continuation methods are patched as well, so the
            // personal-reward handling runs around them.
            harmony.Patch(AccessTools.Method(self, nameof(PublishClientRecoveryCompletion)),
                postfix: new HarmonyMethod(self, nameof(NpcPersonalRecoveryCompletedPostfix)), finalizer: null);
            harmony.Patch(AccessTools.Method(self, nameof(TickHostContinuation)),
                prefix: new HarmonyMethod(self, nameof(NpcPersonalHostContinuationPrefix)),
                postfix: new HarmonyMethod(self, nameof(NpcPersonalHostContinuationPostfix)), finalizer: null);
            // Mimic transformation gets both a prefix and a transpiler, and
            // AIActor.HandleLootPinata a transpiler, for chests that become mimics.
            harmony.Patch(AccessTools.Method(typeof(Chest), nameof(Chest.DoMimicTransformation)),
                prefix: new HarmonyMethod(self, nameof(NpcPersonalMimicPrefix)),
                transpiler: new HarmonyMethod(self, nameof(NpcPersonalMimicTranspiler)), finalizer: null);
            harmony.Patch(AccessTools.Method(typeof(AIActor), "HandleLootPinata"),
                transpiler: new HarmonyMethod(self, nameof(NpcPersonalMimicLootTranspiler)), finalizer: null);
        }

        /// <summary>
        /// Rewrites call sites one instruction at a time. A call is matched by the called method
        /// together with the patched method's declaring type. On a match, ldarg_0 is pushed just
        /// before the call and the operand is swapped for a plugin wrapper. The original arguments
        /// are already on the stack, so the pushed value becomes the wrapper's trailing parameter.
        /// Unmatched instructions pass through as copies.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcPersonalRewardSiteTranspiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            foreach (CodeInstruction original in instructions)
            {
                // Works on a copy, so clearing labels and changing the operand affect only the
                // emitted instruction.
                CodeInstruction instruction = new CodeInstruction(original);
                MethodInfo called = instruction.operand as MethodInfo;
                string replacement = null;
                FieldInfo iteratorOwner = null;
                // Chest.Spawn is matched by name only. The overload used at each site must
                // therefore match the leading parameters of the wrapper chosen here.
                if (called != null && called.DeclaringType == typeof(Chest) && called.Name == nameof(Chest.Spawn))
                {
                    if (__originalMethod.DeclaringType == typeof(HutongGames.PlayMaker.Actions.SynergraceGiveSelectedPickup))
                        replacement = nameof(NpcSynergraceSpawnChest);
                    else
                    {
                        replacement = nameof(NpcDodgerSpawnChest);
                        // In the Dodger iterator, ldarg_0 is the iterator object, so the field
                        // typed ArtfulDodgerRoomController is located to load the controller. If
                        // several fields have that type, the last one listed wins.
                        foreach (FieldInfo field in __originalMethod.DeclaringType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                            if (field.FieldType == typeof(ArtfulDodgerRoomController))
                                iteratorOwner = field;
                    }
                }
                else if (called != null && called.DeclaringType == typeof(LootEngine))
                {
                    // SpawnPickup actions get different wrappers for SpawnItem and
                    // TryGivePrefabToPlayer. For Chest, ldarg_0 is the chest itself, which
                    // NpcPersonalChestSpewLoot receives.
                    if (__originalMethod.DeclaringType == typeof(HutongGames.PlayMaker.Actions.SpawnPickup) && called.Name == nameof(LootEngine.SpawnItem))
                        replacement = nameof(NpcBlacksmithSpawnItem);
                    else if (__originalMethod.DeclaringType == typeof(HutongGames.PlayMaker.Actions.SpawnPickup) && called.Name == nameof(LootEngine.TryGivePrefabToPlayer))
                        replacement = nameof(NpcPersonalGivePrefab);
                    else if (__originalMethod.DeclaringType == typeof(Chest) && called.Name == nameof(LootEngine.SpewLoot))
                        replacement = nameof(NpcPersonalChestSpewLoot);
                    else if (__originalMethod.DeclaringType.DeclaringType == typeof(HutongGames.PlayMaker.Actions.ThievingRatGrabby) && called.Name == nameof(LootEngine.SpawnItem))
                    {
                        replacement = nameof(NpcPersonalRatSpawnItem);
                        foreach (FieldInfo field in __originalMethod.DeclaringType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                            if (field.FieldType == typeof(HutongGames.PlayMaker.Actions.ThievingRatGrabby))
                                iteratorOwner = field;
                    }
                }
                if (replacement != null)
                {
                    // Retarget the method token only, preserving all PlayMaker argument setup
                    // and the pushed DebrisObject/pickup-list result.
                    CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                    // Labels move to the inserted load, so any branch that targeted the call now
                    // lands at the start of the new sequence and still pushes the extra argument.
                    load.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return load;
                    // For iterators, the field load replaces the iterator on the stack with the
                    // owning controller or action.
                    if (iteratorOwner != null) yield return new CodeInstruction(OpCodes.Ldfld, iteratorOwner);
                    // The wrapper is looked up by name alone, without parameter types.
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), replacement);
                }
                yield return instruction;
            }
        }
        /// <summary>
        /// Appends a call to NpcPersonalRewardSpawned after each Object.Instantiate that returns
        /// GameObject. The helper takes the object and returns it, so the stack is unchanged for
        /// the instructions that follow.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcPersonalCloneTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                MethodInfo called = instruction.operand as MethodInfo;
                if (called != null && called.DeclaringType == typeof(UnityEngine.Object) && called.Name == nameof(UnityEngine.Object.Instantiate) && called.ReturnType == typeof(GameObject))
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(EtgMultiplayerPlugin), nameof(NpcPersonalRewardSpawned)));
            }
        }
        /// <summary>
        /// Tags spawned with the current thread's spawn player and owner when either is set.
        /// Currency pickups are skipped. An existing tag is reused and overwritten rather than
        /// adding a second component, so a respawned object carries the latest values. Null passes
        /// through unchanged.
        /// </summary>
        public static GameObject NpcPersonalRewardSpawned(GameObject spawned)
        {
            if (npcPersonalSpawnPlayer != null || npcPersonalSpawnOwner != System.Guid.Empty)
            {
                if (spawned != null && spawned.GetComponent<CurrencyPickup>() == null)
                {
                    NpcPersonalRewardSource source = spawned.GetComponent<NpcPersonalRewardSource>();
                    if (source == null) source = spawned.AddComponent<NpcPersonalRewardSource>();
                    source.player = npcPersonalSpawnPlayer;
                    source.owner = npcPersonalSpawnOwner;
                }
            }
            return spawned;
        }
        /// <summary>
        /// SpawnInternal's first argument is the object being spawned; the helper's return value is
        /// discarded here.
        /// </summary>
        public static void NpcPersonalSpawnInternalPrefix(GameObject __0) { NpcPersonalRewardSpawned(__0); }

        /// <summary>
        /// Returns player only when the plugin instance exists, its session has started, a
        /// GameManager exists and player is the primary player; otherwise it returns null. For
        /// example, any player other than the primary player yields null, which leaves the spawn
        /// untagged unless an owner is set.
        /// </summary>
        static PlayerController NpcPersonalServicePlayer(PlayerController player)
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin == null || !plugin.sessionStarted || !GameManager.HasInstance || player != GameManager.Instance.PrimaryPlayer ? null : player;
        }
        /// <summary>
        /// Takes the talking player from the TalkDoerLite on the action's owner as the spawn
        /// player, then calls the two-argument Chest.Spawn.
        /// </summary>
        public static Chest NpcSynergraceSpawnChest(Chest prefab, IntVector2 position, HutongGames.PlayMaker.Actions.SynergraceGiveSelectedPickup action)
        {
            PlayerController previous = npcPersonalSpawnPlayer;
            npcPersonalSpawnPlayer = NpcPersonalServicePlayer(action.Owner.GetComponent<TalkDoerLite>().TalkingPlayer);
            try { return Chest.Spawn(prefab, position); }
            finally { npcPersonalSpawnPlayer = previous; }
        }
        /// <summary>
        /// Same pattern for the Winchester reward chest, using the controller's playing player. The
        /// spawned chest is registered with TrackNpcWinchesterChest while the tag scope is still
        /// active.
        /// </summary>
        public static Chest NpcDodgerSpawnChest(Chest prefab, IntVector2 position, Dungeonator.RoomHandler room,
            bool forceNoMimic, ArtfulDodgerRoomController controller)
        {
            PlayerController previous = npcPersonalSpawnPlayer;
            npcPersonalSpawnPlayer = NpcPersonalServicePlayer(controller.gamePlayingPlayer);
            try
            {
                Chest spawned = Chest.Spawn(prefab, position, room, forceNoMimic);
                TrackNpcWinchesterChest(spawned, prefab, room);
                return spawned;
            }
            finally { npcPersonalSpawnPlayer = previous; }
        }
        /// <summary>
        /// Tags the item in one blacksmith case only: an owner object named NPC_Blacksmith or its
        /// clone, SpawnPickupOnly mode, pickup id 303, spawned in front of the player. Every other
        /// SpawnPickup item spawns with the spawn player cleared, so an enclosing tag scope cannot
        /// leak onto it.
        /// </summary>
        public static DebrisObject NpcBlacksmithSpawnItem(GameObject item, Vector3 position, Vector2 direction,
            float force, bool invalidUntilGrounded, bool doDefaultItemPoof, bool disableHeightBoost,
            HutongGames.PlayMaker.Actions.SpawnPickup action)
        {
            PlayerController previous = npcPersonalSpawnPlayer;
            npcPersonalSpawnPlayer = null;
            string owner = action.Owner.name;
            if ((owner == "NPC_Blacksmith" || owner == "NPC_Blacksmith(Clone)") && action.mode == HutongGames.PlayMaker.Actions.SpawnPickup.Mode.SpawnPickupOnly
                && action.pickupId.Value == 303 && action.spawnLocation == HutongGames.PlayMaker.Actions.SpawnPickup.SpawnLocation.SpawnInFrontOfPlayer)
            {
                PlayerController talking = action.Owner.GetComponent<TalkDoerLite>().TalkingPlayer;
                // With no talking player, it falls back to the primary player, which
                // NpcPersonalServicePlayer accepts only while a session is running.
                PlayerController player = talking != null ? talking : GameManager.Instance.PrimaryPlayer;
                npcPersonalSpawnPlayer = NpcPersonalServicePlayer(player);
            }
            try
            {
                return LootEngine.SpawnItem(item, position, direction, force, invalidUntilGrounded, doDefaultItemPoof, disableHeightBoost);
            }
            finally { npcPersonalSpawnPlayer = previous; }
        }
        /// <summary>
        /// The chest's own unclaimed tag decides the spawn player, so loot from a personal chest
        /// inherits that chest's player, while an untagged chest clears it. The spewed loot is then
        /// tracked against the item count.
        /// </summary>
        public static List<DebrisObject> NpcPersonalChestSpewLoot(List<GameObject> items, Vector3 position, Chest chest)
        {
            PlayerController previous = npcPersonalSpawnPlayer;
            NpcPersonalRewardSource source = NpcPersonalSource(chest);
            npcPersonalSpawnPlayer = source == null ? null : source.player;
            try
            {
                List<DebrisObject> spewed = LootEngine.SpewLoot(items, position);
                TrackNpcWinchesterChestLoot(chest, items.Count, spewed);
                return spewed;
            }
            finally { npcPersonalSpawnPlayer = previous; }
        }
        /// <summary>
        /// Copies both player and owner from the stolen object's tag, so the re-spawned item keeps
        /// its personal tag. An untagged target clears both values.
        /// </summary>
        public static DebrisObject NpcPersonalRatSpawnItem(GameObject item, Vector3 position, Vector2 direction,
            float force, bool invalidUntilGrounded, bool doDefaultItemPoof, bool disableHeightBoost,
            HutongGames.PlayMaker.Actions.ThievingRatGrabby action)
        {
            NpcPersonalRewardSource source = NpcPersonalSource(action.TargetObject);
            PlayerController previous = npcPersonalSpawnPlayer;
            System.Guid previousOwner = npcPersonalSpawnOwner;
            npcPersonalSpawnPlayer = source == null ? null : source.player;
            npcPersonalSpawnOwner = source == null ? System.Guid.Empty : source.owner;
            try
            {
                DebrisObject debris = LootEngine.SpawnItem(item, position, direction, force, invalidUntilGrounded, doDefaultItemPoof, disableHeightBoost);
                // Any Winchester reward entry still pointing at the stolen pickup is repointed to
                // the pickup inside the returned debris, keeping the tracking valid after the
                // swap.
                if (Instance != null && Instance.sessionStarted)
                    foreach (NpcWinchesterGame game in Instance.npcWinchesterGames)
                        if (game.rewardChest != null)
                            foreach (NpcWinchesterChestItem entry in game.rewardChest.ground)
                                if (entry.pickup == action.TargetObject) entry.pickup = debris.GetComponentInChildren<PickupObject>();
                return debris;
            }
            finally
            {
                npcPersonalSpawnPlayer = previous;
                npcPersonalSpawnOwner = previousOwner;
            }
        }
        /// <summary>
        /// Tags a given prefab only for listed dialogue gifts, and only when spawnLocation is
        /// World. dialogueDonation is an OR of three NPC/state/mode combinations, since &amp;&amp;
        /// binds tighter than ||, and it also needs the Dungeon FSM. For example, Lost Adventurer
        /// in the Gift state with Give mode, World location and the Dungeon FSM is tagged with the
        /// primary player.
        /// </summary>
        public static bool NpcPersonalGivePrefab(GameObject item, PlayerController player, bool attemptForce, HutongGames.PlayMaker.Actions.SpawnPickup action)
        {
            string owner = action.Owner.name;
            bool dialogueDonation = (owner == "NPC_Doctor_Greet" || owner == "NPC_Doctor_Greet(Clone)")
                    && action.State.Name == "Empty Bottle" && action.mode == HutongGames.PlayMaker.Actions.SpawnPickup.Mode.SpawnPickupOnly
                    && action.pickupId.Value == 558
                || (owner == "NPC_LostAdventurer" || owner == "NPC_LostAdventurer(Clone)")
                    && action.State.Name == "Gift" && action.mode == HutongGames.PlayMaker.Actions.SpawnPickup.Mode.Give
                || (owner == "NPC_Manservantes" || owner == "NPC_Manservantes(Clone)")
                    && action.State.Name == "Gift and End" && action.mode == HutongGames.PlayMaker.Actions.SpawnPickup.Mode.Give;
            // Monster Manuel's gift qualifies in the tutorial FSM's Set Mode state with Give, with
            // no Dungeon FSM check.
            bool sharedFallbackGift = (owner == "NPC_Monster_Manuel" || owner == "NPC_Monster_Manuel(Clone)")
                && action.Fsm.Name == "Tutorial Knight Intro FSM" && action.State.Name == "Set Mode"
                && action.mode == HutongGames.PlayMaker.Actions.SpawnPickup.Mode.Give;
            PlayerController previousPlayer = npcPersonalSpawnPlayer;
            npcPersonalSpawnPlayer = action.spawnLocation == HutongGames.PlayMaker.Actions.SpawnPickup.SpawnLocation.World
                && ((action.Fsm.Name == "Dungeon FSM" && dialogueDonation) || sharedFallbackGift) ? NpcPersonalServicePlayer(player) : null;
            try { return LootEngine.TryGivePrefabToPlayer(item, player, attemptForce); }
            finally { npcPersonalSpawnPlayer = previousPlayer; }
        }

        /// <summary>
        /// Returns true when the pickup carries an unclaimed personal tag. On the host, a tag with
        /// a non-empty owner also registers the pickup as owned by that Guid; clients only report
        /// the result.
        /// </summary>
        bool RegisterNpcPersonalMimicDrop(PickupObject pickup)
        {
            NpcPersonalRewardSource source = NpcPersonalSource(pickup);
            if (source == null) return false;
            if (!IsClient && source.owner != System.Guid.Empty) RegisterOwnedHostPickup(pickup.PickupObjectId, pickup, source.owner, null);
            return true;
        }
        /// <summary>
        /// Reads the tag on the component's GameObject. A gun, passive or active item that has
        /// already been picked up counts as untagged, so claimed items lose personal status without
        /// the component being removed. Components that are not pickups just return their tag.
        /// </summary>
        static NpcPersonalRewardSource NpcPersonalSource(Component component)
        {
            if (component == null) return null;
            NpcPersonalRewardSource source = component.GetComponent<NpcPersonalRewardSource>();
            if (source == null) return null;
            PickupObject pickup = component.GetComponent<PickupObject>();
            Gun gun = pickup as Gun;
            PassiveItem passive = pickup as PassiveItem;
            PlayerItem active = pickup as PlayerItem;
            if (gun != null && gun.HasBeenPickedUp || passive != null && (bool)PassivePickedThisRun.GetValue(passive)
                || active != null && (bool)ActivePickedThisRun.GetValue(active)) return null;
            return source;
        }
        static bool IsNpcPersonalReward(Component component) { return NpcPersonalSource(component) != null; }
        /// <summary>
        /// A variant packet is recognized by a length of at least 40 and byte 25 equal to 16, the
        /// marker RequestNpcPersonalVariant writes. Full checks are in
        /// ValidNpcPersonalVariantPacketSlice.
        /// </summary>
        static bool IsNpcPersonalVariantPacket(byte[] packet) { return IsNpcPersonalVariantPacketSlice(new PacketSlice(packet)); }
        static bool IsNpcPersonalVariantPacketSlice(PacketSlice packet)
        {
            return packet.Length >= 40 && packet[25] == 16;
        }
        static bool ValidNpcPersonalVariantPacket(byte[] packet) { return ValidNpcPersonalVariantPacketSlice(new PacketSlice(packet)); }
        /// <summary>
        /// Accepts only the layout RequestNpcPersonalVariant writes: current WireRevision at byte
        /// 7, byte 24 of 4, glitch flag 0 or 1, template 0..5, positive chest id and non-zero
        /// request id. Length must be exactly 54 plus two bytes per item and at most 1164 bytes.
        /// For example, 3 items require 60 bytes, and the cap allows up to 555 items.
        /// </summary>
        static bool ValidNpcPersonalVariantPacketSlice(PacketSlice packet)
        {
            if (packet.Length < 54 || packet[7] != WireRevision || packet[24] != 4
                || packet[26] > 1 || packet[27] > 5 || packet.ReadInt32(8) <= 0
                || packet.ReadUInt32(12) == 0 || packet.Length != 54 + packet.ReadUInt16(52) * 2
                || packet.Length > 1164) return false;
            // Offsets 16 and 20 hold the chest position; a NaN or infinite coordinate rejects the
            // packet.
            for (int offset = 16; offset <= 20; offset += 4) if (!IsFinite(packet.ReadSingle(offset))) return false;
            // A glitch request must list no contents.
            return packet[26] == 0 || packet.ReadUInt16(52) == 0;
        }
        // Template index 0..5 maps the D..Synergy reward chests.
        static Chest NpcPersonalChestTemplate(byte template)
        {
            // Any value outside 1..5, including 0, yields D_Chest.
            RewardManager rewards = GameManager.Instance.RewardManager;
            switch (template)
            {
                case 1: return rewards.C_Chest;
                case 2: return rewards.B_Chest;
                case 3: return rewards.A_Chest;
                case 4: return rewards.S_Chest;
                case 5: return rewards.Synergy_Chest;
                default: return rewards.D_Chest;
            }
        }

        /// <summary>
        /// Sends a client request for a personal chest variant. The chest must resolve through
        /// NpcPersonalSource, because source is used without a null check. Returns false before
        /// changing any state if a request for this chest is outstanding, the transport or manual
        /// peer is unavailable, 256 or more environment sends are pending, or any content has no
        /// wire id.
        /// </summary>
        bool RequestNpcPersonalVariant(Chest chest, List<PickupObject> contents, bool glitch)
        {
            NpcPersonalRewardSource source = NpcPersonalSource(chest);
            if (source.variantRequest != 0 || !TransportReady || !HasManualPeer || pendingEnvironmentSends.Count >= 256) return false;
            int count = contents?.Count ?? 0;
            // Oversized contents throw instead of returning false, unlike the other rejections.
            if (54 + count * 2 > 1164)
                throw new InvalidOperationException("Personal chest contents exceed the environment request payload.");
            byte recognized = 0;
            // The tier is found by name prefix against chest templates 1..5. A later match
            // overwrites an earlier one, and no match leaves 0, the D tier.
            for (byte index = 1; index <= 5; index++) if (chest.name.StartsWith(NpcPersonalChestTemplate(index).name, StringComparison.Ordinal)) recognized = index;
            byte[] packet = new byte[54 + count * 2];
            for (int index = 0; index < count; index++)
            {
                PickupObject pickup = contents[index];
                // A null pickup, a missing wire map or a negative mapped id aborts before the
                // request counter moves.
                int wire = pickup == null || pickupWireMap == null ? -1 : pickupWireMap.ToWirePickupId(pickup.PickupObjectId, false);
                if (wire < 0) return false;
                BitConverter.GetBytes((ushort)wire).CopyTo(packet, 54 + index * 2);
            }
            // Layout: magic at 0, byte 125 at 4, sender slot at 5, revision at 7, chest id at 8,
            // request id at 12, position at 16 and 20, markers at 24 and 25, glitch at 26,
            // template at 27, mimic offset at 28 and 32, mimic Guid at 36..51, item count at 52,
            // item ids from 54.
            BitConverter.GetBytes(Magic).CopyTo(packet, 0);
            packet[4] = 125;
            packet[5] = mySlot;
            packet[7] = WireRevision;
            // The instance id is masked to a non-negative value before it is sent.
            int clientChest = chest.GetInstanceID() & int.MaxValue;
            // Zero is skipped because a variantRequest of 0 means no outstanding request and the
            // validator rejects it. For example, a counter at uint.MaxValue wraps to 0 and is
            // bumped again to 1.
            uint request = ++environmentRequestCounter;
            if (request == 0) request = ++environmentRequestCounter;
            BitConverter.GetBytes(clientChest).CopyTo(packet, 8);
            BitConverter.GetBytes(request).CopyTo(packet, 12);
            BitConverter.GetBytes(chest.transform.position.x).CopyTo(packet, 16);
            BitConverter.GetBytes(chest.transform.position.y).CopyTo(packet, 20);
            packet[24] = 4;
            packet[25] = 16;
            packet[26] = (byte)(glitch ? 1 : 0);
            packet[27] = recognized;
            BitConverter.GetBytes(chest.mimicOffset.x).CopyTo(packet, 28);
            BitConverter.GetBytes(chest.mimicOffset.y).CopyTo(packet, 32);
            // Glitch requests skip the mimic Guid, leaving bytes 36..51 as allocated.
            if (!glitch) new Guid(chest.MimicGuid).ToByteArray().CopyTo(packet, 36);
            BitConverter.GetBytes((ushort)count).CopyTo(packet, 52);
            // Recorded before dispatch, so any further call for this chest returns false until
            // variantRequest is reset.
            source.variantRequest = request;
            DispatchEnvironmentRequest(packet, clientChest, request);
            // After dispatch, the chest is flagged through the reflected field, made temporarily
            // invulnerable and has its fuse killed, holding it in place while the request is out.
            NpcPersonalUnopenable.SetValue(chest, true);
            chest.majorBreakable.TemporarilyInvulnerable = true;
            chest.ForceKillFuse();
            return true;
        }
    }
}
