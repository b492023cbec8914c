/*
 * Gates NPC conversations and NPC gun trades while a multiplayer session runs, and reads
 * checkpointed shop state. Harmony hooks wrap TalkDoerLite.Interact in an admission: the prefix
 * checks the player/NPC pairing and stores a thread-static record, the transpiler routes the
 * single native TalkingPlayer assignment and the single SendPlaymakerEvent call through guarded
 * helpers, and the finalizer undoes an unused pairing and clears the record. Hooks on the
 * TalkingPlayer setter, SendPlaymakerEvent and OnDisable invalidate the admission or release stale
 * pairings. Gun-munching and cauldron services get a Guid derived from floor, room, type, position
 * and transform path, and a gun-trade action is admitted by matching or creating an open NpcTrade
 * before submission.
 */
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Record of the Interact call in progress on this thread. Only the prefix sets it, after
        /// every check passes, and the finalizer clears it. While it is non-null, a nested Interact
        /// prefix returns false, so a thread never holds two admissions.
        /// </summary>
        [ThreadStatic] private static NpcTalkAdmission npcTalkAdmission;
        /// <summary>
        /// Held true while NpcTalkAssociationPrefix clears a previous partner's TalkingPlayer. Any
        /// setter call reached during that time skips the release step.
        /// </summary>
        [ThreadStatic] private static bool releasingPreviousTalkPartner;
        /// <summary>
        /// Set only after all four patches in InstallNpcTalkAdmissionHooks are applied. While it is
        /// false in a started session, every Interact is refused with "hooks-not-ready".
        /// </summary>
        private bool npcTalkAdmissionReady;
        /// <summary>
        /// Checked on the host only. While it is true, AdmitAuthorizedNpcAction returns before
        /// looking up or creating any trade.
        /// </summary>
        private bool npcTradeHostInventoryMismatch;
        /// <summary>
        /// Pending trade actions keyed by the PlayMaker gun action. An entry is stored as rejected
        /// before any check runs, so a failed check leaves a rejected entry rather than no entry.
        /// </summary>
        private readonly Dictionary<NpcGunAction, NpcTradeAction> npcTradeActions = new Dictionary<NpcGunAction, NpcTradeAction>();

        /// <summary>
        /// Fields are read in a fixed sequence with no tags or lengths. Reordering or resizing any
        /// read shifts every later field. Validation runs only after the whole header is read.
        /// </summary>
        private static NpcShopState ReadNpcShopState(BinaryReader reader, RecoveryPickupRefs refs)
        {
            var state = new NpcShopState
            {
                position = new Vector2(reader.ReadSingle(), reader.ReadSingle()),
                kind = reader.ReadByte(),
                state = reader.ReadByte(),
                purchased = reader.ReadInt32(), stolen = reader.ReadInt32(),
                hits = reader.ReadInt32(), firstTypeCount = reader.ReadInt32(),
                stealChance = reader.ReadSingle(), hitTimer = reader.ReadSingle(),
                teleportTimer = reader.ReadSingle(), entered = ReadCheckpointBool(reader),
                firstTime = ReadCheckpointBool(reader), caught = ReadCheckpointBool(reader),
                preventTeleport = ReadCheckpointBool(reader), interactable = ReadCheckpointBool(reader),
                suppressEvents = ReadCheckpointBool(reader), fsmEnabled = ReadCheckpointBool(reader),
                bodyEnabled = ReadCheckpointBool(reader), catActive = ReadCheckpointBool(reader),
                talked = ReadCheckpointBool(reader), presentationOwned = ReadCheckpointBool(reader),
                fortune = ReadCheckpointBool(reader), behavior = ReadCheckpointBool(reader),
                animator = ReadCheckpointBool(reader), spriteAnimator = ReadCheckpointBool(reader),
                spriteHeight = reader.ReadSingle(), animationPlaying = ReadCheckpointBool(reader),
                clipTime = reader.ReadSingle(), forceNonInteractable = ReadCheckpointBool(reader),
                interactableTimer = reader.ReadSingle(),
                mode = ReadCheckpointString(reader, 128), clip = ReadCheckpointString(reader, 128),
                animationFrame = reader.ReadInt32()
            };
            // A leading flag says whether the Bello block follows. When the flag is false,
            // state.bello keeps its default.
            if (ReadCheckpointBool(reader))
            {
                state.bello = new NpcShopBelloState
                {
                    betrayed = ReadCheckpointBool(reader),
                    idleAnimation = ReadCheckpointString(reader, 128),
                    idleChat = ReadCheckpointString(reader, 128),
                    idleChatStopper = ReadCheckpointString(reader, 128),
                    purchaseAnimation = ReadCheckpointString(reader, 128),
                    purchaseChat = ReadCheckpointString(reader, 128),
                    talkAnimation = ReadCheckpointString(reader, 128)
                };
            }
            // Bounds: sqrMagnitude under 1e10 keeps position within 100000 units of the origin.
            // kind must be 0–8 but not 6, state 0–6, and stealChance within [0,1]. spriteHeight
            // and interactableTimer only have to be finite and may be negative.
            RequireRecovery(IsFinite(state.position.x) && IsFinite(state.position.y) &&
                state.position.sqrMagnitude < 10000000000f && state.kind <= 8 && state.kind != 6 && state.state <= 6 &&
                state.purchased >= 0 && state.stolen >= 0 && state.hits >= 0 &&
                state.firstTypeCount >= 0 && state.firstTypeCount <= 128 &&
                IsFinite(state.stealChance) && state.stealChance >= 0f && state.stealChance <= 1f &&
                IsFinite(state.hitTimer) && state.hitTimer >= 0f && IsFinite(state.teleportTimer) && state.teleportTimer >= 0f &&
                IsFinite(state.spriteHeight) && IsFinite(state.clipTime) && state.clipTime >= 0f &&
                state.animationFrame >= 0 && IsFinite(state.interactableTimer),
                "Invalid shop state.");
            // The count is read as an unsigned 16-bit value and then capped at 128.
            int slots = reader.ReadUInt16();
            RequireRecovery(slots <= 128, "Invalid shop shelf count.");
            // Duplicates are found through HashSet.Add returning false. indexes collects shelf
            // indexes of filled shelves and slotPositions collects every shelf position.
            var indexes = new HashSet<int>();
            var slotPositions = new HashSet<Vector2>();
            for (int j = 0; j < slots; j++)
            {
                var slot = new NpcShopSlot
                {
                    position = new Vector2(reader.ReadSingle(), reader.ReadSingle()),
                    pickup = reader.ReadInt32(), index = reader.ReadInt32(),
                    price = reader.ReadInt32(), overridePrice = reader.ReadInt32(),
                    stealFlag = reader.ReadInt32(), facing = reader.ReadByte(),
                    currency = reader.ReadByte(), acquired = ReadCheckpointBool(reader),
                    sign = ReadCheckpointBool(reader), locked = ReadCheckpointBool(reader),
                    hasOverride = ReadCheckpointBool(reader), setsFlag = ReadCheckpointBool(reader),
                    noDiscounts = ReadCheckpointBool(reader)
                };
                // -1 marks an empty shelf and is kept as is. Any other id is translated through
                // refs before the range check below.
                if (refs != null && slot.pickup != -1) slot.pickup = refs.ReadId(slot.pickup);
                // An empty shelf (pickup < 0) must have index -1. A filled shelf needs a unique
                // index in [0, slots). Every position must be unique. overridePrice is checked
                // only when hasOverride is set, stealFlag only when setsFlag is set, and currency
                // must be 0–3.
                RequireRecovery(IsFinite(slot.position.x) && IsFinite(slot.position.y) &&
                    slot.position.sqrMagnitude < 10000000000f && slotPositions.Add(slot.position) &&
                    slot.pickup >= -1 && slot.pickup <= TrapOwnerFamily && slot.price >= 0 &&
                    (!slot.hasOverride || slot.overridePrice >= 0) &&
                    (slot.pickup < 0 ? slot.index == -1 :
                    slot.index >= 0 && slot.index < slots && indexes.Add(slot.index)) &&
                    Enum.IsDefined(typeof(DungeonData.Direction), (int)slot.facing) &&
                    slot.currency <= 3 && (!slot.setsFlag || Enum.IsDefined(typeof(GungeonFlags), slot.stealFlag)),
                    "Invalid shop shelf.");
                state.slots.Add(slot);
            }
            // The indexes of filled shelves must be exactly 0..n-1. For example, with slots = 4
            // and filled shelves indexed {0,1,3}, Count is 3, the check for 2 fails, and the read
            // is rejected. Empty shelves add nothing here.
            for (int i = 0; i < indexes.Count; i++)
            {
                RequireRecovery(indexes.Contains(i), "Invalid shop shelf order.");
            }
            return state;
        }

        /// <summary>
        /// If Interact or OnDisable is missing, the method throws before anything is patched. The
        /// ready flag is set only after the last patch, so an exception partway leaves every
        /// Interact refused during a session.
        /// </summary>
        private void InstallNpcTalkAdmissionHooks(Harmony harmony)
        {
            var interactMethod = AccessTools.DeclaredMethod(typeof(TalkDoerLite), "Interact", new Type[] { typeof(PlayerController) });
            if (interactMethod == null)
                throw new MissingMemberException("TalkDoerLite.Interact");
            var disableMethod = AccessTools.DeclaredMethod(typeof(TalkDoerLite), "OnDisable");
            if (disableMethod == null)
                throw new MissingMemberException("TalkDoerLite.OnDisable");
            harmony.Patch(interactMethod,
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcTalkAdmissionPrefix"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcTalkAdmissionTranspiler"),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcTalkAdmissionFinalizer"));
            harmony.Patch(disableMethod,
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcTalkOnDisablePostfix"));
            harmony.Patch(AccessTools.PropertySetter(typeof(TalkDoerLite), "TalkingPlayer"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcTalkAssociationPrefix"));
            harmony.Patch(AccessTools.Method(typeof(TalkDoerLite), "SendPlaymakerEvent", new Type[] { typeof(string) }),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcTalkEventPrefix"));
            npcTalkAdmissionReady = true;
        }

        /// <summary>
        /// After an NPC with no player locked is disabled, this clears its TalkingPlayer if that
        /// player still names this NPC as partner. Errors are reported, not rethrown.
        /// </summary>
        public static void NpcTalkOnDisablePostfix(TalkDoerLite __instance)
        {
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance == null || __instance.HasPlayerLocked) return;
            try
            {
                PlayerController player = __instance.TalkingPlayer;
                if (player == null) return;
                if (ReferenceEquals(player.TalkPartner, __instance))
                {
                    __instance.TalkingPlayer = null;
                    plugin.LogNpcTalkAdmissionRecovery(null, __instance, "on-disable-unlocked");
                }
            }
            catch (Exception exception) { plugin.ReportNpcInteractionError(exception); }
        }

        /// <summary>
        /// Clears leftovers from an earlier conversation so that the busy checks in the prefix
        /// judge only live pairings.
        /// </summary>
        private static void ReleaseStaleTalkPartner(EtgMultiplayerPlugin plugin, TalkDoerLite target, PlayerController player)
        {
            if (player == null) return;
            TalkDoerLite priorPartner = player.TalkPartner;
            // ReferenceEquals catches a truly absent partner. The following `!priorPartner` test
            // uses Unity's overloaded bool, which is also true for a destroyed object whose C#
            // reference remains.
            if (ReferenceEquals(priorPartner, null))
            {
                if (player.IsTalking)
                {
                    player.IsTalking = false;
                    plugin.LogNpcTalkAdmissionRecovery(target, null, "orphan-talking-flag");
                }
                return;
            }
            if (!priorPartner)
            {
                player.TalkPartner = null;
                player.IsTalking = false;
                plugin.LogNpcTalkAdmissionRecovery(target, priorPartner, "destroyed-partner");
                return;
            }
            // The same NPC again, or a prior NPC that holds the player locked, is left untouched.
            if (ReferenceEquals(priorPartner, target) || priorPartner.HasPlayerLocked) return;

            bool priorInactive = priorPartner.gameObject == null || !priorPartner.gameObject.activeInHierarchy;
            bool prior = ReferenceEquals(priorPartner.TalkingPlayer, player);
            // The prior NPC is released only if it is inactive in the hierarchy, or if it still
            // points back at this player while in any state other than Conversation.
            bool priorDialogActive = prior && priorPartner.State != TalkDoerLite.TalkingState.Conversation;
            if (!priorInactive && !priorDialogActive) return;

            string reason = priorInactive ? "inactive-partner" :
                priorPartner.State == TalkDoerLite.TalkingState.Passive ? "passive-partner" : "idle-partner";
            // Each side is cleared only if it still points at the other, so a pairing that has
            // since moved elsewhere is not broken.
            if (ReferenceEquals(priorPartner.TalkingPlayer, player)) priorPartner.TalkingPlayer = null;
            if (ReferenceEquals(player.TalkPartner, priorPartner))
            {
                player.TalkPartner = null;
                player.IsTalking = false;
            }
            plugin.LogNpcTalkAdmissionRecovery(target, priorPartner, reason);
        }

        /// <summary>
        /// Returning false skips the native Interact. __state carries the admission to the
        /// finalizer, and stays null when Interact is skipped or runs outside a session.
        /// </summary>
        public static bool NpcTalkAdmissionPrefix(TalkDoerLite __instance, PlayerController __0, out object __state)
        {
            __state = null;
            // A re-entrant Interact on this thread is skipped even outside a session, because an
            // admission is still open.
            if (npcTalkAdmission != null) return false;
            EtgMultiplayerPlugin plugin = Instance;
            // Without a live session the native method runs unguarded.
            if (plugin == null || !plugin.sessionStarted) return true;
            try
            {
                if (!plugin.npcTalkAdmissionReady)
                {
                    plugin.LogNpcTalkAdmissionRejection(__instance, __0, "hooks-not-ready");
                    return false;
                }
                if (!plugin.CanUseLocalNpc(__0) || __instance == null)
                {
                    plugin.LogNpcTalkAdmissionRejection(__instance, __0, __instance == null ? "null-npc" : "local-npc-denied");
                    return false;
                }
                // Stale pairings are released first, so an abandoned conversation does not show up
                // as "busy" below.
                ReleaseStaleTalkPartner(plugin, __instance, __0);
                if (__instance.TalkingPlayer != null && !ReferenceEquals(__instance.TalkingPlayer, __0))
                {
                    plugin.LogNpcTalkAdmissionRejection(__instance, __0, "npc-busy-other-player");
                    return false;
                }
                if (__0.TalkPartner != null && !ReferenceEquals(__0.TalkPartner, __instance))
                {
                    plugin.LogNpcTalkAdmissionRejection(__instance, __0, "player-has-active-partner");
                    return false;
                }
                if (__0.IsTalking && __0.TalkPartner == null)
                {
                    plugin.LogNpcTalkAdmissionRejection(__instance, __0, "player-talking-no-partner");
                    return false;
                }
                // floor comes from myFloor on a client and from hostFloorCounter on the host,
                // matching NpcTalkAdmissionCurrent. wasAssociated marks a pairing that already
                // existed, which the finalizer must not undo.
                var admission = new NpcTalkAdmission
                {
                    plugin = plugin, npc = __instance, player = __0, dungeon = GameManager.Instance.Dungeon,
                    epoch = plugin.sessionEpoch, floor = plugin.IsClient ? plugin.myFloor : plugin.hostFloorCounter,
                    wasAssociated = ReferenceEquals(__instance.TalkingPlayer, __0)
                };
                // The full currency check runs once here, so an NPC that is not interactable is
                // refused before Interact starts.
                if (!NpcTalkAdmissionCurrent(admission))
                {
                    plugin.LogNpcTalkAdmissionRejection(__instance, __0, "admission-not-current");
                    return false;
                }
                npcTalkAdmission = admission;
                __state = admission;
                return true;
            }
            catch (Exception exception)
            {
                // Any exception refuses the interaction instead of letting the native method run
                // unchecked.
                plugin.ReportNpcInteractionError(exception);
                return false;
            }
        }

        /// <summary>
        /// Repeated at every guarded step, because the session, floor, dungeon or NPC can change
        /// between the prefix and later calls inside Interact.
        /// </summary>
        private static bool NpcTalkAdmissionCurrent(NpcTalkAdmission entry)
        {
            return !entry.invalidated && ReferenceEquals(Instance, entry.plugin) && entry.plugin.CanUseLocalNpc(entry.player) &&
                entry.epoch == entry.plugin.sessionEpoch &&
                entry.floor == (entry.plugin.IsClient ? entry.plugin.myFloor : entry.plugin.hostFloorCounter) &&
                ReferenceEquals(entry.dungeon, GameManager.Instance.Dungeon) &&
                entry.npc != null && entry.npc.gameObject.activeInHierarchy &&
                entry.npc.IsInteractable && !entry.npc.ForceNonInteractable && !entry.npc.PreventInteraction;
        }

        /// <summary>
        /// Copies Interact's IL and swaps the SendPlaymakerEvent call and the TalkingPlayer setter
        /// for static helpers that take the same stack (instance first). It inserts a return right
        /// after the association unless NpcTalkCanContinue approves. Methods are matched by module
        /// and metadata token, not by MethodInfo identity.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcTalkAdmissionTranspiler(
            IEnumerable<CodeInstruction> original, ILGenerator generator, MethodBase __originalMethod)
        {
            // An inserted ret is not valid IL inside a protected region, so a method with any
            // exception clause is refused.
            if (__originalMethod.GetMethodBody().ExceptionHandlingClauses.Count != 0)
                throw new InvalidOperationException("NPC talk admission requires an unprotected native entry.");
            MethodInfo sendPlaymakerEvent = AccessTools.Method(
                typeof(TalkDoerLite), "SendPlaymakerEvent", new Type[] { typeof(string) });
            MethodInfo talkingPlayerSetter = AccessTools.PropertySetter(typeof(TalkDoerLite), "TalkingPlayer");
            if (sendPlaymakerEvent == null) throw new MissingMemberException("TalkDoerLite.SendPlaymakerEvent");
            var instructions = new List<CodeInstruction>();
            int eventsReplaced = 0, associationsReplaced = 0;
            foreach (CodeInstruction item in original)
            {
                // The copy keeps the original labels and blocks, so branches into replaced
                // instructions still land.
                var instruction = new CodeInstruction(item);
                MethodBase method = instruction.operand as MethodBase;
                bool isCallable = instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt;
                bool isTalkingPlayerSetter = isCallable && method != null &&
                    method.Module == talkingPlayerSetter.Module &&
                    method.MetadataToken == talkingPlayerSetter.MetadataToken;
                if (isCallable && method != null && method.Module == sendPlaymakerEvent.Module &&
                    method.MetadataToken == sendPlaymakerEvent.MetadataToken)
                {
                    // Callvirt becomes call because the replacement is static. The NPC already on
                    // the stack becomes its first parameter.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "NpcTalkAdmittedEvent");
                    eventsReplaced++;
                }
                else if (isTalkingPlayerSetter)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "NpcTalkAssociate");
                    associationsReplaced++;
                }
                instructions.Add(instruction);
                if (isTalkingPlayerSetter)
                {
                    // Ldarg_0 is the NPC and Ldarg_1 the player argument. The labelled Nop is the
                    // resume point when the check passes.
                    Label ownsAdmission = generator.DefineLabel();
                    instructions.Add(new CodeInstruction(OpCodes.Ldarg_0));
                    instructions.Add(new CodeInstruction(OpCodes.Ldarg_1));
                    instructions.Add(new CodeInstruction(OpCodes.Call,
                        AccessTools.Method(typeof(EtgMultiplayerPlugin), "NpcTalkCanContinue")));
                    instructions.Add(new CodeInstruction(OpCodes.Brtrue, ownsAdmission));
                    instructions.Add(new CodeInstruction(OpCodes.Ret));
                    var resume = new CodeInstruction(OpCodes.Nop);
                    resume.labels.Add(ownsAdmission);
                    instructions.Add(resume);
                }
            }
            // Exactly one of each call must be replaced. Otherwise patching fails instead of
            // running Interact with only part of the guard.
            if (eventsReplaced != 1 || associationsReplaced != 1)
                throw new InvalidOperationException("NPC talk admission requires one native association and event call: " +
                    associationsReplaced + "/" + eventsReplaced + ".");
            return instructions;
        }

        /// <summary>
        /// With no admission, continuing is allowed only outside a session. With an admission, both
        /// sides must point at each other, the player must be talking, and the admission must still
        /// be current.
        /// </summary>
        public static bool NpcTalkCanContinue(TalkDoerLite npc, PlayerController player)
        {
            NpcTalkAdmission entry = npcTalkAdmission;
            if (entry == null)
                return Instance == null || !Instance.sessionStarted;
            return ReferenceEquals(entry.npc, npc) && ReferenceEquals(entry.player, player) &&
                NpcTalkAdmissionCurrent(entry) && ReferenceEquals(npc.TalkingPlayer, player) &&
                ReferenceEquals(player.TalkPartner, npc) && player.IsTalking;
        }

        /// <summary>
        /// With no admission this is the plain assignment. A mismatched or stale admission skips
        /// the assignment silently, and the check inserted next then returns from Interact.
        /// </summary>
        public static void NpcTalkAssociate(TalkDoerLite npc, PlayerController player)
        {
            NpcTalkAdmission entry = npcTalkAdmission;
            if (entry == null)
            {
                npc.TalkingPlayer = player;
                return;
            }
            if (!ReferenceEquals(entry.npc, npc) || !ReferenceEquals(entry.player, player) ||
                !NpcTalkAdmissionCurrent(entry)) return;
            // setting marks this assignment as the admission's own, so NpcTalkAssociationPrefix
            // does not invalidate it. The try/finally resets the mark even if the setter throws.
            entry.setting = true;
            entry.associated = true;
            try { npc.TalkingPlayer = player; }
            finally { entry.setting = false; }
        }

        /// <summary>
        /// Runs before every TalkingPlayer assignment, including the admission's own.
        /// </summary>
        public static void NpcTalkAssociationPrefix(TalkDoerLite __instance, PlayerController __0)
        {
            NpcTalkAdmission entry = npcTalkAdmission;
            // A direct assignment outside an admission first releases a previous partner that
            // still pairs back to this player and holds no player lock.
            if (entry == null && !releasingPreviousTalkPartner && __0 != null)
            {
                EtgMultiplayerPlugin plugin = Instance;
                TalkDoerLite priorPartner = __0.TalkPartner;
                if (plugin != null && plugin.sessionStarted && !ReferenceEquals(priorPartner, null) &&
                    priorPartner && !ReferenceEquals(priorPartner, __instance) && !priorPartner.HasPlayerLocked &&
                    ReferenceEquals(priorPartner.TalkingPlayer, __0))
                {
                    releasingPreviousTalkPartner = true;
                    try
                    {
                        priorPartner.TalkingPlayer = null;
                        plugin.LogNpcTalkAdmissionRecovery(__instance, priorPartner, "direct-reassociate-previous");
                    }
                    finally { releasingPreviousTalkPartner = false; }
                }
            }
            // During an admission, a foreign assignment that touches the admitted NPC or player
            // invalidates it. Later currency checks fail, and the finalizer no longer sees an
            // association to undo.
            if (entry == null || entry.setting) return;
            if (ReferenceEquals(entry.npc, __instance) || ReferenceEquals(entry.player, __0))
            {
                entry.invalidated = true;
                entry.associated = false;
            }
        }

        /// <summary>
        /// Marks dispatch for any event the admitted NPC sends, whether rerouted or not. After
        /// that, the rerouted call is dropped and the finalizer keeps the pairing.
        /// </summary>
        public static void NpcTalkEventPrefix(BraveBehaviour __instance)
        {
            NpcTalkAdmission entry = npcTalkAdmission;
            if (entry != null && ReferenceEquals(entry.npc, __instance)) entry.dispatched = true;
        }

        /// <summary>
        /// With no admission the event is forwarded only outside a session. In a session it is
        /// dropped.
        /// </summary>
        public static void NpcTalkAdmittedEvent(TalkDoerLite npc, string eventName)
        {
            NpcTalkAdmission entry = npcTalkAdmission;
            if (entry == null)
            {
                if (Instance == null || !Instance.sessionStarted) npc.SendPlaymakerEvent(eventName);
                return;
            }
            // Pairing is validated before association. One native association may
            // emit one — and only one — immediate player-owned event.
            if (entry.dispatched || !ReferenceEquals(entry.npc, npc) || eventName != "playerInteract" ||
                !NpcTalkAdmissionCurrent(entry) ||
                !ReferenceEquals(npc.TalkingPlayer, entry.player) || !ReferenceEquals(entry.player.TalkPartner, npc) ||
                !entry.player.IsTalking) return;
            // Set before sending, so the event prefix and any nested call already see the event as
            // used.
            entry.dispatched = true;
            npc.SendPlaymakerEvent(eventName);
        }

        /// <summary>
        /// Runs whether or not Interact threw and returns the original exception unchanged. A
        /// pairing made by this admission is undone only if no event went out and both sides still
        /// point at each other. A pairing that existed before the call is kept.
        /// </summary>
        public static Exception NpcTalkAdmissionFinalizer(object __state, Exception __exception)
        {
            var entry = __state as NpcTalkAdmission;
            if (entry == null) return __exception;
            try
            {
                if (!entry.dispatched && entry.associated && !entry.wasAssociated &&
                    entry.npc != null && entry.player != null &&
                    ReferenceEquals(entry.npc.TalkingPlayer, entry.player) && ReferenceEquals(entry.player.TalkPartner, entry.npc))
                    entry.npc.TalkingPlayer = null;
            }
            catch (Exception exception) { entry.plugin.ReportNpcInteractionError(exception); }
            finally { if (ReferenceEquals(npcTalkAdmission, entry)) npcTalkAdmission = null; }
            return __exception;
        }

        /// <summary>
        /// kind is 1 for a muncher needing two guns, 2 for other munchers and 3 for cauldrons. Any
        /// other component, an inactive object, or a position outside a valid room yields
        /// Guid.Empty.
        /// </summary>
        private Guid NpcServiceIdentity(Component service, out byte kind, out bool reusable)
        {
            kind = 0;
            reusable = false;
            GunberMuncherController munch = service as GunberMuncherController;
            WitchCauldronController witch = service as WitchCauldronController;
            if (munch != null)
            {
                kind = (byte)(munch.RequiredNumberOfGuns == 2 ? 1 : 2);
                reusable = munch.CanBeReused;
            }
            else if (witch != null)
            {
                kind = 3;
                reusable = true;
            }
            if (kind == 0 || !service.gameObject.activeInHierarchy || !GameManager.HasInstance ||
                GameManager.Instance.Dungeon == null || GameManager.Instance.Dungeon.data == null) return Guid.Empty;
            Vector2 position = service.transform.position;
            IntVector2 cell = position.ToIntVector2();
            var data = GameManager.Instance.Dungeon.data;
            if (!data.CheckInBoundsAndValid(cell)) return Guid.Empty;
            RoomHandler room = data.GetAbsoluteRoomFromPosition(cell);
            if (room == null) return Guid.Empty;
            var path = new StringBuilder();
            Transform transform = service.transform;
            // Walks up to 24 transforms from the service toward the root, appending each name
            // followed by '/'.
            for (int depth = 0; transform != null && depth < 24; depth++, transform = transform.parent) path.Append(transform.name).Append('/');
            // Position is rounded to sixteenths of a unit. For example, (10.5, 3.25) becomes
            // "168,52", so small float drift maps to the same token.
            string token = string.Format(CultureInfo.InvariantCulture,
                "etgm-npc-service-v1|{0}|{1},{2}|{3},{4}|{5}|{6}|{7}|{8}",
                IsClient ? myFloor : hostFloorCounter,
                room.area.basePosition.x, room.area.basePosition.y,
                room.area.dimensions.x, room.area.dimensions.y, room.GetRoomName(),
                service.GetType().FullName,
                Mathf.RoundToInt(position.x * 16f) + "," + Mathf.RoundToInt(position.y * 16f),
                path);
            return DeriveGuid(token);
        }

        /// <summary>
        /// Returns null if no live object matches the identity, if the match disagrees on kind or
        /// reusability, if a second match exists, or if its position differs by more than 1/16 unit
        /// on either axis.
        /// </summary>
        private Component ResolveNpcService(NpcTrade trade)
        {
            Component service = null;
            Type serviceType = trade.kind == 3 ? typeof(WitchCauldronController) : typeof(GunberMuncherController);
            foreach (UnityEngine.Object candidateObject in UnityEngine.Object.FindObjectsOfType(serviceType))
            {
                Component candidate = candidateObject as Component;
                if (candidate == null || NpcServiceIdentity(candidate, out byte kind, out bool reusable) != trade.service) continue;
                if (kind != trade.kind || reusable != trade.reusable || service != null) return null;
                Vector2 position = candidate.transform.position;
                if (Mathf.Abs(position.x - trade.x) > 0.0625f || Mathf.Abs(position.y - trade.y) > 0.0625f) return null;
                service = candidate;
            }
            return service;
        }

        /// <summary>
        /// requireGun adds the checks that the stored gun is still current and still exactly held
        /// in the stored inventory.
        /// </summary>
        private bool NpcTradeActionCurrent(NpcTradeAction pending, bool requireGun)
        {
            NpcGunAction entry = pending.action;
            return NpcGunActionCurrent(entry) && pending.service != null && pending.talk != null &&
                entry.player != null && CanUseLocalNpc(entry.player) &&
                ReferenceEquals(pending.talk.TalkingPlayer, entry.player) &&
                ReferenceEquals(pending.talk.gameObject, entry.action.Owner) &&
                ReferenceEquals(pending.ui, GameUIRoot.Instance) && ReferenceEquals(entry.owner, pending.service) &&
                ReferenceEquals(pending.inventory, entry.player.inventory) &&
                (!requireGun || (pending.gun != null && ReferenceEquals(entry.player.CurrentGun, pending.gun) &&
                    NpcHasExactGun(pending.inventory, pending.gun)));
        }

        /// <summary>
        /// run is cleared first, so the native action never runs from here. The pending entry is
        /// stored as rejected and stays that way unless a path below changes it.
        /// </summary>
        private void AdmitAuthorizedNpcAction(NpcGunAction entry, ref bool run)
        {
            run = false;
            var pending = new NpcTradeAction
            {
                action = entry, rejected = true, deadline = Time.unscaledTime + 12f,
                ui = GameUIRoot.Instance
            };
            npcTradeActions[entry] = pending;
            try
            {
                // MunchCurrentGun looks for the muncher on the talking object. Any other action
                // looks for a cauldron on its parent.
                TalkDoerLite talk = entry.action.Owner == null ? null : entry.action.Owner.GetComponent<TalkDoerLite>();
                Component service = null;
                if (talk != null)
                {
                    service = entry.action is HutongGames.PlayMaker.Actions.MunchCurrentGun
                       ? (Component)talk.GetComponent<GunberMuncherController>()
                       : talk.transform.parent == null ? null
                       : (Component)talk.transform.parent.GetComponent<WitchCauldronController>();
                }
                pending.talk = talk;
                pending.service = service;
                // Setting owner ties the action to this service for the owner check in
                // NpcTradeActionCurrent.
                entry.owner = service;
                entry.player = talk == null ? null : talk.TalkingPlayer;
                if (entry.player != null)
                {
                    pending.gun = entry.player.CurrentGun;
                    pending.inventory = entry.player.inventory;
                }
                if (!NpcTradeStorageReady() || !NpcTradeActionCurrent(pending, true) ||
                    (!IsClient && (!EnsureNpcHostTransactions() || npcTradeHostInventoryMismatch))) return;
                // The gun must be droppable, and cauldrons refuse infinite-ammo guns. Currency is
                // checked again after those game calls.
                if (!pending.gun.CanActuallyBeDropped(entry.player) ||
                    (service is WitchCauldronController && pending.gun.InfiniteAmmo) ||
                    !NpcTradeActionCurrent(pending, true)) return;

                Guid serviceId = NpcServiceIdentity(service, out byte kind, out bool reusable);
                if (serviceId == Guid.Empty) return;
                NpcTrade trade = null;
                // Looks for an open trade by this participant on the same service, branch, epoch
                // and floor that has no result and holds the service.
                foreach (NpcTrade item in npcTrades)
                {
                    if (item.participant != participantId || item.service != serviceId || item.branch != NpcAuthorityBranch() ||
                        item.epoch != sessionEpoch || item.floor != entry.floor || item.result != null ||
                        !NpcTradeCodec.HoldsService(item)) continue;
                    // A second match is ambiguous, and the action stays rejected.
                    if (trade != null) return;
                    if (!NpcTradeCodec.CanAppendPayment(item))
                    {
                        // When no payment can be appended but the prior authority can be awaited,
                        // the action is parked on that trade's id and marked not rejected.
                        if (!NpcTradeCodec.CanAwaitPaymentAuthority(item)) return;
                        pending.operation = item.id;
                        pending.awaitingPriorAuthority = true;
                        pending.rejected = false;
                        return;
                    }
                    // Works on a copy, so the stored trade is unchanged until submission.
                    trade = NpcTradeCodec.Copy(item);
                }
                if (trade == null)
                {
                    trade = new NpcTrade
                    {
                        id = Guid.NewGuid(), host = IsClient ? ParticipantForSlot(0) : participantId,
                        branch = NpcAuthorityBranch(), participant = participantId, service = serviceId,
                        epoch = sessionEpoch, floor = entry.floor, kind = kind, reusable = reusable,
                        x = service.transform.position.x, y = service.transform.position.y
                    };
                }

                SubmitNpcTradeAction(pending, trade);
            }
            catch (Exception exception) { pending.rejected = true; ReportNpcInteractionError(exception); }
        }
    }
}
