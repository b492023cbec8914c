/*
 * Guards NPC conversations during a multiplayer session with Harmony patches around the game's
 * conversation start, end and forced-end code. The begin and end prefixes check that the NPC, its
 * FSM, the talking player, the dungeon, floor and session epoch still agree, then store a
 * per-thread call record that lasts until the finalizer clears it. The transpiler rewrites the
 * native conversation methods so each watched side effect is followed by a check that can return
 * early, UI and input overrides use a per-lease key, and native lock writes go through a recorder.
 * Leases are kept per NPC until a clean close or a tick finds the conversation irreversibly ended.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.CodeDom.Compiler;
using Tk2dSpriteAnimationClip = tk2dSpriteAnimationClip;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The conversation call now running on this thread; while it is non-null, any nested begin
        /// or end is rejected and the rewritten native code checks this record.
        /// </summary>
        [ThreadStatic]
        private static NpcConversationCall npcConversationCall;
        /// <summary>
        /// Pending lock write made through SetNpcConversationNativeLock; the native-lock prefix
        /// reads it once and clears it.
        /// </summary>
        [ThreadStatic]
        private static NpcConversationLockWrite npcConversationLockWrite;
        /// <summary>
        /// Re-entrancy guard so a tick triggered from inside cleanup does not walk the leases a
        /// second time.
        /// </summary>
        private bool tickingNpcConversationLocks;
        /// <summary>
        /// Reflected OverridableBool fields from which CloseNpcConversationLock removes this
        /// lease's key-based overrides on the UI and player.
        /// </summary>
        private static readonly FieldInfo NpcConversationLowerOverride;
        private static readonly FieldInfo NpcConversationCoreOverride;
        private static readonly FieldInfo NpcConversationInputOverride;
        /// <summary>
        /// At most one lease per NPC; the begin prefix refuses to go past 256 entries.
        /// </summary>
        private readonly Dictionary<TalkDoerLite, NpcConversationLock> npcConversationLocks =
            new Dictionary<TalkDoerLite, NpcConversationLock>();
        /// <summary>
        /// Reused buffer that lets a tick remove dictionary entries while it walks them.
        /// </summary>
        private readonly List<NpcConversationLock> npcConversationLockSnapshot =
            new List<NpcConversationLock>();

        /// <summary>
        /// Returns false to skip the native BeginConversation after finishing the action; __state
        /// carries the call record to the finalizer.
        /// </summary>
        public static bool NpcConversationBeginPrefix(
            HutongGames.PlayMaker.Actions.BeginConversation __instance,
            bool __runOriginal,
            out object __state)
        {
            __state = null;
            var plugin = Instance;
            // !__runOriginal means an earlier prefix already skipped the call; a live call record
            // means this is nested inside another guarded conversation.
            if (!__runOriginal || npcConversationCall != null)
            {
                return RejectNpcConversationAction(__instance);
            }
            // Outside a started session the native behaviour runs untouched.
            if (plugin == null || !plugin.sessionStarted)
            {
                return true;
            }
            try
            {
                var npc = __instance.Owner.GetComponent<TalkDoerLite>();
                // The action must be the active state's action in a running FSM on an active NPC,
                // or the begin is stale.
                if (npc == null || !npc.gameObject.activeInHierarchy
                    || !__instance.Fsm.Active || __instance.Fsm.Finished || !__instance.Active
                    || __instance.Finished || !ReferenceEquals(__instance.Fsm.ActiveState, __instance.State))
                {
                    return RejectNpcConversationAction(__instance);
                }
                // A null TalkingPlayer marks a fresh conversation that is claimed for the primary
                // player, which must then be free; otherwise the player must already be paired
                // with this NPC and talking.
                var player = npc.TalkingPlayer;
                bool existing = player == null;
                if (existing && GameManager.HasInstance)
                {
                    player = GameManager.Instance.PrimaryPlayer;
                }
                if (!plugin.CanUseLocalNpc(player)
                    || (existing
                        ? player.TalkPartner != null || player.IsTalking || npc.HasPlayerLocked
                        : !ReferenceEquals(player.TalkPartner, npc) || !player.IsTalking))
                {
                    return RejectNpcConversationAction(__instance);
                }
                var ui = GameUIRoot.Instance;
                if (ui == null)
                {
                    return RejectNpcConversationAction(__instance);
                }

                // Only unlocked conversations, or FromState ones of NPC type, get a lease; every
                // other kind runs natively.
                bool unlocked = __instance.locked == HutongGames.PlayMaker.Actions.BeginConversation.LockedConversation.Unlocked
                    || (__instance.locked == HutongGames.PlayMaker.Actions.BeginConversation.LockedConversation.FromState
                        && __instance.conversationType == HutongGames.PlayMaker.Actions.BeginConversation.ConversationType.NPC);
                if (!unlocked)
                {
                    return true;
                }
                NpcConversationLock lease;
                // A closed lease is dropped only after it was reassociated, all three cleanups
                // succeeded and the NPC lock is free; any other closed lease keeps the slot and
                // rejects new begins.
                if (plugin.npcConversationLocks.TryGetValue(npc, out lease)
                    && lease.closed && lease.reassociated && lease.inputClean
                    && lease.lowerClean && lease.coreClean && !npc.HasPlayerLocked)
                {
                    // Closure is one-way; only a passed clean FSM/session can release the slot.
                    plugin.npcConversationLocks.Remove(npc);
                }
                if (plugin.npcConversationLocks.TryGetValue(npc, out lease))
                {
                    // A lease made for a different FSM on the same NPC blocks this begin.
                    if (!ReferenceEquals(__instance.Fsm, lease.fsm))
                    {
                        return RejectNpcConversationAction(__instance);
                    }
                    // A lease that is no longer current is closed, which also undoes its
                    // overrides, before the begin is refused.
                    if (!NpcConversationLockCurrent(lease))
                    {
                        plugin.CloseNpcConversationLock(lease);
                        return RejectNpcConversationAction(__instance);
                    }
                }
                else
                {
                    // An NPC locked by code with no lease is left to the native behaviour.
                    if (npc.HasPlayerLocked)
                    {
                        return true;
                    }
                    // Thrown inside the try, so the catch reports it and rejects the action.
                    if (plugin.npcConversationLocks.Count >= 256)
                    {
                        throw new InvalidOperationException(
                            "NPC conversation lock capacity reached");
                    }
                    // The key, "etgm-npc-conversation-" plus a 32-hex-digit GUID, is the override
                    // key the native code receives through NpcConversationReason.
                    lease = new NpcConversationLock
                    {
                        plugin = plugin,
                        npc = npc,
                        player = player,
                        ui = ui,
                        fsm = __instance.Fsm,
                        dungeon = GameManager.Instance.Dungeon,
                        epoch = plugin.sessionEpoch,
                        floor = plugin.IsClient ? plugin.myFloor : plugin.hostFloorCounter,
                        key = "etgm-npc-conversation-" + Guid.NewGuid().ToString("N")
                    };
                    // Both sides of the pairing are set before the check because
                    // NpcConversationLockCurrent requires them to point at each other. A failed
                    // check undoes them.
                    if (existing)
                    {
                        npc.TalkingPlayer = player;
                        player.TalkPartner = npc;
                        player.IsTalking = true;
                    }
                    if (!NpcConversationLockCurrent(lease))
                    {
                        if (existing)
                        {
                            npc.TalkingPlayer = null;
                            player.TalkPartner = null;
                            player.IsTalking = false;
                        }
                        return RejectNpcConversationAction(__instance);
                    }
                    plugin.npcConversationLocks.Add(npc, lease);
                }
                // From here until the finalizer, the rewritten native body consults this record.
                npcConversationCall = new NpcConversationCall
                {
                    lease = lease,
                    beginAction = __instance
                };
                __state = npcConversationCall;
                return true;
            }
            catch (Exception e)
            {
                plugin.ReportNpcInteractionError(e);
                return RejectNpcConversationAction(__instance);
            }
        }

        /// <summary>
        /// Always returns false so Harmony skips the original, and finishes the action first so the
        /// FSM does not wait on it forever.
        /// </summary>
        private static bool RejectNpcConversationAction(
            HutongGames.PlayMaker.FsmStateAction action)
        {
            var active = npcConversationCall;
            if (action != null && !action.Finished)
            {
                // Internal stale-close calls would otherwise make the host's finish a no-op.
                if (active == null || (!ReferenceEquals(action, active.beginAction)
                    && !ReferenceEquals(action, active.endAction)))
                {
                    action.Finish();
                }
            }
            return false;
        }

        /// <summary>
        /// Harmony prefix for EndConversation; it uses the same nesting rules as the begin prefix,
        /// then shares its checks with the forced-end path.
        /// </summary>
        public static bool NpcConversationEndPrefix(
            HutongGames.PlayMaker.Actions.EndConversation __instance,
            bool __runOriginal,
            out object __state)
        {
            __state = null;
            if (!__runOriginal || npcConversationCall != null)
            {
                return RejectNpcConversationAction(__instance);
            }
            var npc = __instance.Owner == null
                ? null
                : __instance.Owner.GetComponent<TalkDoerLite>();
            return BeginNpcConversationEnd(npc, __instance, out __state);
        }

        /// <summary>
        /// Forced end receives the NPC as its first argument and has no FSM action to finish or
        /// check.
        /// </summary>
        public static bool NpcConversationForceEndPrefix(TalkDoerLite __0, out object __state)
        {
            return BeginNpcConversationEnd(__0, null, out __state);
        }

        /// <summary>
        /// Validates an end against the NPC's lease and, when it passes, records an ending call so
        /// the finalizer closes the lease afterwards.
        /// </summary>
        private static bool BeginNpcConversationEnd(
            TalkDoerLite npc,
            HutongGames.PlayMaker.Actions.EndConversation action,
            out object state)
        {
            state = null;
            if (npcConversationCall != null)
            {
                return RejectNpcConversationAction(action);
            }
            var plugin = Instance;
            if (plugin == null || !plugin.sessionStarted)
            {
                return true;
            }
            // A forced end with no NPC runs natively; an EndConversation action with no NPC is
            // rejected.
            if (npc == null)
            {
                return action == null || RejectNpcConversationAction(action);
            }
            NpcConversationLock lease;
            // An NPC without a lease ends natively.
            if (!plugin.npcConversationLocks.TryGetValue(npc, out lease))
            {
                return true;
            }
            // ending=true lets a closed lease through; an action must also be the current state of
            // the lease's own FSM.
            if (!NpcConversationLockCurrent(lease, true)
                || (action != null && (!ReferenceEquals(action.Fsm, lease.fsm)
                    || !action.Active || action.Finished
                    || !ReferenceEquals(action.Fsm.ActiveState, action.State))))
            {
                plugin.CloseNpcConversationLock(lease);
                return RejectNpcConversationAction(action);
            }
            npcConversationCall = new NpcConversationCall
            {
                lease = lease,
                ending = true,
                endAction = action
            };
            state = npcConversationCall;
            return true;
        }

        /// <summary>
        /// Checks that everything captured at lease creation still holds: same plugin, epoch,
        /// floor, dungeon and UI root, and an active NPC and FSM with the NPC and player still
        /// paired. A closed lease passes only when ending; the NPC lock may be set only if this
        /// lease set it. For example, a client that moves to another floor changes myFloor, so the
        /// stored floor no longer matches and the lease is stale.
        /// </summary>
        private static bool NpcConversationLockCurrent(
            NpcConversationLock lease, bool ending = false)
        {
            return (ending || !lease.closed)
                && !lease.reassociated
                && ReferenceEquals(Instance, lease.plugin)
                && lease.plugin.CanUseLocalNpc(lease.player)
                && lease.epoch == lease.plugin.sessionEpoch
                && lease.floor == (lease.plugin.IsClient
                    ? lease.plugin.myFloor
                    : lease.plugin.hostFloorCounter)
                && ReferenceEquals(lease.dungeon, GameManager.Instance.Dungeon)
                && ReferenceEquals(lease.ui, GameUIRoot.Instance)
                && lease.npc != null
                && (!lease.npc.HasPlayerLocked || lease.ownsNativeLock)
                && lease.npc.gameObject.activeInHierarchy
                && lease.fsm.Active && !lease.fsm.Finished
                && ReferenceEquals(lease.npc.TalkingPlayer, lease.player)
                && ReferenceEquals(lease.player.TalkPartner,
                                   lease.npc)
                && lease.player.IsTalking;
        }

        /// <summary>
        /// The first call for a leased NPC marks the lease reassociated, clears the NPC lock when
        /// this lease set it for the same player, and closes the lease. The original then runs only
        /// if TalkingPlayer is unchanged after that cleanup.
        /// </summary>
        public static bool NpcConversationAssociationPrefix(TalkDoerLite __instance)
        {
            var plugin = Instance;
            NpcConversationLock lease;
            if (plugin != null
                && plugin.npcConversationLocks.TryGetValue(__instance, out lease)
                && !lease.reassociated)
            {
                var association = __instance.TalkingPlayer;
                lease.reassociated = true;
                if (lease.ownsNativeLock && ReferenceEquals(association, lease.player))
                {
                    plugin.NpcConversationCleanup(() => { __instance.HasPlayerLocked = false; });
                }
                plugin.CloseNpcConversationLock(lease);
                return ReferenceEquals(__instance.TalkingPlayer, association);
            }
            return true;
        }

        /// <summary>
        /// Consumes the pending write record: ownership is kept only when the write came through
        /// SetNpcConversationNativeLock for this lease with a true, non-ending value, so any other
        /// write clears it.
        /// </summary>
        public static void NpcConversationNativeLockPrefix(TalkDoerLite __instance)
        {
            var plugin = Instance;
            NpcConversationLock lease;
            if (plugin != null && plugin.npcConversationLocks.TryGetValue(__instance, out lease))
            {
                var write = npcConversationLockWrite;
                npcConversationLockWrite = null;
                lease.ownsNativeLock = write != null && ReferenceEquals(write.lease, lease)
                    && write.value;
            }
        }

        /// <summary>
        /// Replaces the native HasPlayerLocked setter calls; it records which lease made the write
        /// before setting the value, and the finally restores the outer record so nested writes do
        /// not leak.
        /// </summary>
        public static void SetNpcConversationNativeLock(TalkDoerLite npc, bool value)
        {
            var previous = npcConversationCall;
            var previousWrite = npcConversationLockWrite;
            try
            {
                // Only a write made during a call for this same NPC is attributed; a write made
                // while ending records false.
                npcConversationLockWrite = previous != null
                    && ReferenceEquals(previous.lease.npc, npc)
                    ? new NpcConversationLockWrite
                    {
                        lease = previous.lease,
                        value = value && !previous.ending
                    }
                    : null;
                npc.HasPlayerLocked = value;
            }
            finally
            {
                npcConversationLockWrite = previousWrite;
            }
        }
        /// <summary>
        /// Stands in for the "conversation" literal so each lease's overrides use its own key and
        /// can be removed by that key alone.
        /// </summary>
        public static string NpcConversationReason()
        {
            return npcConversationCall != null ? npcConversationCall.lease.key : "conversation";
        }

        /// <summary>
        /// Called after each watched side effect; false makes the rewritten method return early.
        /// With no active call it always allows the method to continue.
        /// </summary>
        public static bool NpcConversationCanContinue()
        {
            return npcConversationCall == null
                || (NpcConversationLockCurrent(npcConversationCall.lease,
                                                 npcConversationCall.ending)
                    && (npcConversationCall.endAction == null
                        || (npcConversationCall.endAction.Active
                            && !npcConversationCall.endAction.Finished
                            && ReferenceEquals(npcConversationCall.endAction.Fsm.ActiveState,
                                               npcConversationCall.endAction.State))));
        }

        /// <summary>
        /// Rewrites a native conversation method: swaps the lock setter and the reason literal, and
        /// after each watched void call inserts a check that returns early when the lease is stale.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcConversationLockTranspiler(
            IEnumerable<CodeInstruction> instructions,
            ILGenerator generator,
            MethodBase __originalMethod)
        {
            // IL forbids ret inside a protected region, so the inserted early returns require
            // methods without try blocks.
            if (__originalMethod.GetMethodBody().ExceptionHandlingClauses.Count != 0)
            {
                throw new InvalidOperationException(
                    "NPC conversation locks require unprotected native methods");
            }
            var result = new List<CodeInstruction>();
            int operationGates = 0;
            int pointLabels = 0;
            int nativeBoundaries = 0;
            foreach (var instruction in instructions)
            {
                // The copy keeps the original labels and blocks, so branches into this instruction
                // still land on it.
                var copy = new CodeInstruction(instruction);
                var method = instruction.operand as MethodInfo;
                if (copy.opcode == OpCodes.Call || copy.opcode == OpCodes.Callvirt)
                {
                    if (method != null && method.DeclaringType == typeof(TalkDoerLite)
                        && method.Name == "set_HasPlayerLocked")
                    {
                        // The instance and bool already on the stack become the two arguments of
                        // the static replacement, so callvirt becomes call.
                        copy.opcode = OpCodes.Call;
                        copy.operand = AccessTools.Method(
                            typeof(EtgMultiplayerPlugin), "SetNpcConversationNativeLock");
                        nativeBoundaries += 1;
                    }
                }
                // A call that pushes a string leaves the stack the same shape as ldstr.
                if (copy.opcode == OpCodes.Ldstr && (string)copy.operand == "conversation")
                {
                    copy.opcode = OpCodes.Call;
                    copy.operand = AccessTools.Method(
                        typeof(EtgMultiplayerPlugin), "NpcConversationReason");
                    operationGates += 1;
                }
                result.Add(copy);
                // Only void calls are guarded, so the stack holds no call result when the guard
                // runs; every void call in BeginConversation counts as a boundary.
                if (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                {
                    if (method != null && method.ReturnType == typeof(void))
                    {
                        var ownerType = method.DeclaringType;
                        bool observableBoundary = ReferenceEquals(
                                __originalMethod.DeclaringType, typeof(
                                    HutongGames.PlayMaker.Actions.BeginConversation))
                            || ownerType == typeof(PlayerController)
                                && (method.Name == "SetInputOverride"
                                    || method.Name == "ClearInputOverride")
                            || ownerType == typeof(GameUIRoot)
                                && (method.Name == "HideCoreUI"
                                    || method.Name == "ShowCoreUI"
                                    || method.Name == "ToggleLowerPanels")
                            || ownerType == typeof(Pixelator)
                                && method.Name == "LerpToLetterbox"
                            || ownerType == typeof(CameraController)
                                && method.Name == "SetManualControl"
                            || ownerType == typeof(TextBoxManager)
                                && method.Name == "ClearTextBox"
                            || ownerType == typeof(PauseMenuController)
                                && method.Name == "ForceRevealMetaCurrencyPanel"
                            || ownerType == typeof(HutongGames.PlayMaker.Actions.EndConversation)
                                && method.Name == "ClearAlternativeTalkerFromPrevious";
                        if (observableBoundary)
                        {
                            var pointGuard = generator.DefineLabel();
                            result.Add(new CodeInstruction(OpCodes.Call,
                                AccessTools.Method(typeof(EtgMultiplayerPlugin),
                                                   "NpcConversationCanContinue")));
                            // A false result falls through to ret; a true one jumps to the
                            // labelled nop and the original code resumes.
                            result.Add(new CodeInstruction(OpCodes.Brtrue, pointGuard));
                            result.Add(new CodeInstruction(OpCodes.Ret));
                            var guardedPoint = new CodeInstruction(OpCodes.Nop);
                            guardedPoint.labels.Add(pointGuard);
                            result.Add(guardedPoint);
                            pointLabels += 1;
                        }
                    }
                }
            }
            // The rewrite expects exactly three reason literals, one lock write and at least five
            // guards, and throws instead of returning a partly rewritten body.
            if (operationGates != 3 || pointLabels < 5 || nativeBoundaries != 1)
            {
                throw new InvalidOperationException(
                    "NPC conversation lock layout mismatch: "
                    + operationGates + "/" + pointLabels + "/" + nativeBoundaries);
            }
            return result;
        }

        /// <summary>
        /// Harmony finalizer: it returns the incoming exception unchanged and otherwise closes or
        /// removes the lease as the call's outcome requires.
        /// </summary>
        public static Exception NpcConversationLockFinalizer(
            object __state, Exception __exception)
        {
            var lease = __state as NpcConversationCall;
            if (lease == null)
            {
                return __exception;
            }
            try
            {
                try
                {
                    // An end, a thrown call or a lease made stale by the call itself all close the
                    // lease.
                    if (lease.ending || __exception != null
                        || !NpcConversationLockCurrent(lease.lease))
                    {
                        lease.lease.plugin.CloseNpcConversationLock(lease.lease);
                    }
                    // After a clean end that left the NPC without a talking player, the slot is
                    // freed at once.
                    if (lease.ending && __exception == null && lease.lease.npc != null
                        && lease.lease.npc.TalkingPlayer == null)
                    {
                        lease.lease.plugin.npcConversationLocks.Remove(lease.lease.npc);
                    }
                }
                catch (Exception e)
                {
                    lease.lease.plugin.ReportNpcInteractionError(e);
                }
            }
            finally
            {
                // Cleared only if it is still this record, so an outer call's record is kept.
                if (ReferenceEquals(npcConversationCall, lease))
                {
                    npcConversationCall = null;
                }
            }
            if (__exception == null)
            {
                // Runs after the record is cleared, so the exemption for the active call no longer
                // applies and the action gets finished; the result is ignored.
                RejectNpcConversationAction(lease.beginAction ?? lease.endAction);
            }
            return __exception;
        }

        /// <summary>
        /// Closing is one-way. Each of the three cleanups sets its flag only on success, so a
        /// failed one is retried on the next close or tick.
        /// </summary>
        private void CloseNpcConversationLock(NpcConversationLock lease)
        {
            lease.closed = true;
            if (!lease.inputClean)
            {
                lease.inputClean = NpcConversationCleanup(() =>
                {
                    if (lease.player != null)
                    {
                        ((OverridableBool)NpcConversationInputOverride.GetValue(
                            lease.player)).RemoveOverride(lease.key);
                    }
                });
            }
            if (!lease.lowerClean)
            {
                // Restores the lower panels only while the same UI root is live; only the override
                // removal below decides lowerClean.
                NpcConversationCleanup(() =>
                {
                    if (GameManager.HasInstance && lease.ui != null
                        && ReferenceEquals(lease.ui, GameUIRoot.Instance))
                    {
                        lease.ui.ToggleLowerPanels(true, false, lease.key);
                    }
                });
                lease.lowerClean = NpcConversationCleanup(() =>
                {
                    if (lease.ui != null)
                    {
                        ((OverridableBool)NpcConversationLowerOverride.GetValue(lease.ui))
                            .RemoveOverride(lease.key);
                    }
                });
            }
            if (!lease.coreClean)
            {
                // Likewise the core UI is shown again only on the same root, and coreClean depends
                // only on the override removal.
                NpcConversationCleanup(() =>
                {
                    if (GameManager.HasInstance && lease.ui != null
                        && ReferenceEquals(lease.ui, GameUIRoot.Instance))
                    {
                        lease.ui.ShowCoreUI(lease.key);
                    }
                });
                lease.coreClean = NpcConversationCleanup(() =>
                {
                    if (lease.ui != null)
                    {
                        ((OverridableBool)NpcConversationCoreOverride.GetValue(lease.ui))
                            .RemoveOverride(lease.key);
                    }
                });
            }
        }

        /// <summary>
        /// Runs one cleanup step, reports any exception and returns whether it succeeded, so one
        /// failing step does not stop the rest.
        /// </summary>
        private bool NpcConversationCleanup(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e)
            {
                ReportNpcInteractionError(e);
                return false;
            }
        }

        /// <summary>
        /// True for a reset, a gone or inactive NPC, or a missing, inactive or finished FSM.
        /// </summary>
        private static bool NpcConversationLockIrreversiblyEnded(
            NpcConversationLock lease, bool reset)
        {
            return reset || lease.npc == null || !lease.npc.gameObject.activeInHierarchy
                || lease.fsm == null || !lease.fsm.Active || lease.fsm.Finished;
        }

        /// <summary>
        /// Undoes only the native state this lease locked itself, and only once, because ownership
        /// is cleared before anything else.
        /// </summary>
        private void ReleaseIrreversibleNpcConversationLock(NpcConversationLock lease)
        {
            if (!lease.ownsNativeLock)
            {
                return;
            }
            bool npc = lease.npc != null;
            // Unity's overloaded != makes a destroyed NPC count as null here; in that case the
            // pairing is judged from the player's side.
            bool owned = npc
                ? ReferenceEquals(lease.npc.TalkingPlayer, lease.player)
                : lease.player != null && ReferenceEquals(lease.player.TalkPartner, lease.npc);
            lease.ownsNativeLock = false;
            if (!owned)
            {
                return;
            }
            if (npc)
            {
                NpcConversationCleanup(() => { lease.npc.HasPlayerLocked = false; });
                NpcConversationCleanup(() => { lease.npc.IsTalking = false; });
                NpcConversationCleanup(() =>
                {
                    if (ReferenceEquals(lease.npc.TalkingPlayer, lease.player))
                    {
                        lease.npc.TalkingPlayer = null;
                    }
                });
            }
            else if (lease.player != null && ReferenceEquals(lease.player.TalkPartner, lease.npc))
            {
                NpcConversationCleanup(() =>
                {
                    lease.player.TalkPartner = null;
                    lease.player.IsTalking = false;
                });
            }
            // Minimap, letterbox and camera are reset whether or not the NPC still exists.
            NpcConversationCleanup(() =>
            {
                if (Minimap.Instance != null)
                {
                    Minimap.Instance.TemporarilyPreventMinimap = false;
                }
            });
            NpcConversationCleanup(() =>
            {
                if (Pixelator.Instance != null)
                {
                    Pixelator.Instance.LerpToLetterbox(0.5f, 0.25f);
                    Pixelator.Instance.DoFinalNonFadedLayer = false;
                }
            });
            NpcConversationCleanup(() =>
            {
                if (GameManager.HasInstance && GameManager.Instance.MainCameraController != null)
                {
                    GameManager.Instance.MainCameraController.SetManualControl(false, true);
                }
            });
        }

        /// <summary>
        /// Called with reset=true to close and drop every lease; otherwise closes stale ones and
        /// drops those whose conversation cannot resume.
        /// </summary>
        private void TickNpcConversationLocks(bool reset)
        {
            if (tickingNpcConversationLocks)
            {
                return;
            }
            tickingNpcConversationLocks = true;
            try
            {
                // Co-op interaction leases are ticked first, inside the same guard.
                TickNpcCoopInteractionLeases(reset);
                npcConversationLockSnapshot.Clear();
                npcConversationLockSnapshot.AddRange(npcConversationLocks.Values);
                foreach (var lease in npcConversationLockSnapshot)
                {
                    bool ended = NpcConversationLockIrreversiblyEnded(lease, reset);
                    // Every stale lease is closed, but only an irreversibly ended one also loses
                    // its native lock and its slot.
                    if (reset || !NpcConversationLockCurrent(lease))
                    {
                        CloseNpcConversationLock(lease);
                    }
                    if (ended)
                    {
                        ReleaseIrreversibleNpcConversationLock(lease);
                    }
                    // ReferenceEquals avoids Unity's overloaded comparison, so an entry for a
                    // destroyed NPC is still removed by its non-null reference.
                    if (ended && !ReferenceEquals(lease.npc, null))
                    {
                        npcConversationLocks.Remove(lease.npc);
                    }
                }
            }
            finally
            {
                npcConversationLockSnapshot.Clear();
                tickingNpcConversationLocks = false;
            }
        }
    }

}
