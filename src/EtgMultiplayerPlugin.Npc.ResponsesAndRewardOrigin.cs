/*
 * Lets NPC dialogue choices and NPC reward spawns through only while a multiplayer session can
 * still vouch for them, and tracks reward pickups from the moment they spawn. Each DialogueBox
 * action can have a response scope in npcResponses. The Harmony hooks here read the chosen reply,
 * defer Finish, and send the event only if the scope still matches the current conversation bar
 * generation and UI; otherwise the scope is closed. For rewards, two iterator coroutines are
 * rewritten to call NpcRewardSpawnItem. It creates an origin and hands it to the patched
 * LootEngine.SpawnItem through the static npcSpawnPending and npcSpawnFrame stack, records the
 * cloned pickup and its debris, and then validates the returned debris before queueing delivery.
 * InstallNpcRewardOriginHooks must succeed before any origin is created, because it fills
 * NpcRewardSites and sets npcRewardOriginReady.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Swaps the caller's routine for a wrapper only when an opening scope exists for this same
        /// UI in the current generation. The wrapper is stored on the scope so CloseNpcResponse can
        /// later pass it to CloseOwnedConversationBar.
        /// </summary>
        private void ObserveNpcResponseRoutine(GameUIRoot ui, ref IEnumerator routine) {
            NpcResponse scope = openingNpcResponse;
            if (scope != null && object.ReferenceEquals(scope.ui, ui) && scope.generation == conversationBarGeneration) {
                routine = new NpcResponseRoutine(this, scope, routine);
                scope.routine = routine;
            }
        }

        /// <summary>
        /// Takes the place of GetPlayerConversationResponse. With no plugin it defers to the native
        /// read. For a dialogue with no scope, the native read is allowed only outside a session,
        /// so during a session an unregistered box never yields a reply. A registered box must
        /// still be current and on the same UI. The chosen index must also point to the very
        /// FsmEvent captured when the scope opened. For example, with 3 captured events, a reply of
        /// 3 or a swapped event object closes the scope and returns false.
        /// </summary>
        public static bool ReadNpcResponse(GameUIRoot ui, out int response, DialogueBox action) {
            // Keeps the out value at -1 on the early false returns that happen before any native
            // read.
            response = -1;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) {
                return ui.GetPlayerConversationResponse(out response);
            }
            NpcResponse scope;
            // A scope that goes stale here is closed but left in npcResponses; TickNpcResponses or
            // the enter prefix removes it later.
            if (!plugin.npcResponses.TryGetValue(action, out scope)) {
                return !plugin.sessionStarted && ui.GetPlayerConversationResponse(out response);
            }
            if (!plugin.NpcResponseCurrent(scope) || scope.generation != plugin.conversationBarGeneration || !object.ReferenceEquals(scope.ui, ui)) {
                plugin.CloseNpcResponse(scope);
                return false;
            }
            if (!ui.GetPlayerConversationResponse(out response)) {
                return false;
            }
            if (response < 0 || response >= scope.events.Length || action.events == null || action.events.Length != scope.events.Length || !object.ReferenceEquals(action.events[response], scope.events[response])) {
                plugin.CloseNpcResponse(scope);
                return false;
            }
            // Recorded so SendNpcResponse can check that the event it is asked to send matches
            // this reply.
            scope.response = response;
            return true;
        }

        /// <summary>
        /// Takes the place of ClearInputOverride(reason). For a scoped dialogue it clears the
        /// scope's own override key, not the given reason, and does so once, guarded by the input
        /// flag that CloseNpcResponse also checks. It returns true only if the scope is still
        /// current. Unscoped dialogues get the native clear only with no plugin or outside a
        /// session; inside a session nothing is cleared and the result is false.
        /// </summary>
        public static bool ClearNpcResponseInput(PlayerController player, string reason, DialogueBox action) {
            EtgMultiplayerPlugin plugin = Instance;
            NpcResponse scope;
            if (plugin != null && plugin.npcResponses.TryGetValue(action, out scope)) {
                if (scope.input) {
                    scope.input = false;
                    scope.player.ClearInputOverride(scope.key);
                }
                if (!plugin.NpcResponseCurrent(scope) || scope.generation != plugin.conversationBarGeneration) {
                    plugin.CloseNpcResponse(scope);
                    return false;
                }
                return true;
            }
            if (plugin == null || !plugin.sessionStarted) {
                player.ClearInputOverride(reason);
                return true;
            }
            return false;
        }

        /// <summary>
        /// For a scoped dialogue, Finish is deferred by setting finishPending, and SendNpcResponse
        /// performs it together with the event. Every other action finishes at once.
        /// </summary>
        public static void FinishNpcResponse(FsmStateAction action) {
            EtgMultiplayerPlugin plugin = Instance;
            NpcResponse scope;
            DialogueBox dialogue = action as DialogueBox;
            if (plugin != null && dialogue != null && plugin.npcResponses.TryGetValue(dialogue, out scope)) {
                scope.finishPending = true;
                return;
            }
            action.Finish();
        }

        /// <summary>
        /// Takes the place of fsm.Event. Outside a session, or with no plugin, it sends as usual;
        /// during a session, an unscoped dialogue sends nothing. A scoped event goes out only on
        /// the first attempt, after a deferred Finish, on the scope's own Fsm, and only if it is
        /// the event for the recorded reply. The finally block closes the scope on every path,
        /// rejection included, so each scope gets at most one dispatch attempt.
        /// </summary>
        public static void SendNpcResponse(Fsm fsm, FsmEvent value, DialogueBox action) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) {
                fsm.Event(value);
                return;
            }
            NpcResponse scope;
            if (!plugin.npcResponses.TryGetValue(action, out scope)) {
                if (!plugin.sessionStarted) {
                    fsm.Event(value);
                }
                return;
            }
            try {
                if (scope.dispatched || !scope.finishPending || !plugin.NpcResponseCurrent(scope) || scope.generation != plugin.conversationBarGeneration || !object.ReferenceEquals(fsm, scope.fsm) || scope.response < 0 || !object.ReferenceEquals(value, scope.events[scope.response])) {
                    return;
                }
                // Set before Finish and Event so that a call re-entering from inside fsm.Event
                // fails the dispatched check instead of sending twice.
                scope.dispatched = true;
                action.Finish();
                fsm.Event(value);
            } finally {
                plugin.CloseNpcResponse(scope);
            }
        }

        /// <summary>
        /// Harmony prefix on DialogueBox update. Returning false skips the original update, so a
        /// stale scope is closed and its box stops running for that frame. Boxes with no scope run
        /// normally.
        /// </summary>
        public static bool NpcResponseUpdatePrefix(DialogueBox __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            NpcResponse scope;
            if (plugin == null || !plugin.npcResponses.TryGetValue(__instance, out scope)) {
                return true;
            }
            if (plugin.NpcResponseCurrent(scope) && scope.generation == plugin.conversationBarGeneration) {
                return true;
            }
            plugin.CloseNpcResponse(scope);
            return false;
        }

        /// <summary>
        /// Closes the scope when the update throws. Returning the same exception leaves Harmony's
        /// propagation unchanged.
        /// </summary>
        public static Exception NpcResponseUpdateFinalizer(DialogueBox __instance, Exception __exception) {
            if (__exception != null) {
                NpcResponseExitFinalizer(__instance, __exception);
            }
            return __exception;
        }

        /// <summary>
        /// Runs on entry so that each pass through the action starts without the scope left over
        /// from an earlier pass; the old scope is closed before it is removed.
        /// </summary>
        public static void NpcResponseEnterPrefix(DialogueBox __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            NpcResponse scope;
            if (plugin != null && plugin.npcResponses.TryGetValue(__instance, out scope)) {
                plugin.CloseNpcResponse(scope);
                plugin.npcResponses.Remove(__instance);
            }
        }

        /// <summary>
        /// Closes the scope on exit, whether or not an exception occurred, without removing its
        /// registration.
        /// </summary>
        public static Exception NpcResponseExitFinalizer(DialogueBox __instance, Exception __exception) {
            EtgMultiplayerPlugin plugin = Instance;
            NpcResponse scope;
            if (plugin != null && plugin.npcResponses.TryGetValue(__instance, out scope)) {
                plugin.CloseNpcResponse(scope);
            }
            return __exception;
        }

        /// <summary>
        /// Idempotent through the closed flag, so the several hooks and the tick may all call it.
        /// The input override is released inside the CrestCleanup callback, which checks player for
        /// null before clearing. The conversation bar is then closed for the scope's UI, generation
        /// and wrapped routine. Registration in npcResponses is not touched here.
        /// </summary>
        private void CloseNpcResponse(NpcResponse scope) {
            if (scope.closed) {
                return;
            }
            scope.closed = true;
            if (scope.input) {
                scope.input = false;
                CrestCleanup(() => {
                    if (scope.player != null) {
                        scope.player.ClearInputOverride(scope.key);
                    }
                });
            }
            CloseOwnedConversationBar(scope.ui, scope.generation, scope.routine);
        }

        private void TickNpcResponses(bool closeAll) {
            // The flag blocks re-entry from a close that leads back into this tick.
            if (tickingNpcResponses || npcResponses.Count == 0) {
                return;
            }
            tickingNpcResponses = true;
            try {
                // Iterating a snapshot lets the loop remove entries from npcResponses, which would
                // break enumeration of the dictionary itself. The list is a reused field and is
                // emptied in finally.
                npcResponseTickSnapshot.AddRange(npcResponses.Values);
                foreach (NpcResponse scope in npcResponseTickSnapshot) {
                    // When closeAll is true, every scope is closed; otherwise only those no longer
                    // current or from an older bar generation.
                    if (closeAll || !NpcResponseCurrent(scope) || scope.generation != conversationBarGeneration) {
                        CloseNpcResponse(scope);
                    }
                    NpcResponse registered;
                    // Drops the registration only once the NPC object is destroyed, and only if
                    // the action still maps to this same scope. A newer scope registered for the
                    // same action is left alone. Closed scopes whose NPC is alive stay registered.
                    if (scope.npc == null && npcResponses.TryGetValue(scope.action, out registered) && object.ReferenceEquals(registered, scope)) {
                        npcResponses.Remove(scope.action);
                    }
                }
            } finally {
                npcResponseTickSnapshot.Clear();
                tickingNpcResponses = false;
            }
        }

        /// <summary>
        /// The authorized path gets the first chance. An origin-tracked pickup is then claimed by
        /// setting handled, even if routing is refused. The first debris to ground is bound to the
        /// delivery; a later grounding with a different debris object is ignored.
        /// </summary>
        private void HandleNpcRewardGrounded(PickupObject pickup, DebrisObject debris, ref bool handled) {
            HandleAuthorizedNpcGrounded(pickup, debris, ref handled);
            if (handled) {
                return;
            }
            NpcRewardOrigin origin;
            if (!npcRewardOrigins.TryGetValue(pickup, out origin) || !object.ReferenceEquals(origin.pickup, pickup)) {
                return;
            }
            handled = true;
            NpcRewardDelivery delivery = GetNpcRewardDelivery(origin);
            if (delivery.grounded != null && !object.ReferenceEquals(delivery.grounded, debris)) {
                return;
            }
            delivery.grounded = debris;
            TryRouteNpcReward(delivery);
        }

        /// <summary>
        /// Creates at most one delivery per pickup, lazily, keyed by the origin's pickup.
        /// </summary>
        private NpcRewardDelivery GetNpcRewardDelivery(NpcRewardOrigin origin) {
            NpcRewardDelivery delivery;
            if (!npcRewardDeliveries.TryGetValue(origin.pickup, out delivery)) {
                delivery = new NpcRewardDelivery { origin = origin };
                npcRewardDeliveries.Add(origin.pickup, delivery);
            }
            return delivery;
        }

        /// <summary>
        /// Routes only while this exact origin is still registered for its pickup. An origin
        /// replaced by a later observation of the same pickup, or pruned, is dropped.
        /// </summary>
        private void QueueNpcRewardDelivery(NpcRewardOrigin origin) {
            if (origin.pickup == null) {
                return;
            }
            NpcRewardOrigin registered;
            if (!npcRewardOrigins.TryGetValue(origin.pickup, out registered) || !object.ReferenceEquals(registered, origin)) {
                return;
            }
            TryRouteNpcReward(GetNpcRewardDelivery(origin));
        }

        /// <summary>
        /// True only on the host (not IsClient), for a current origin with live owner, pickup and
        /// debris. The grounded debris must be the same object SpawnInternal returned, both the
        /// operation and participant ids must be non-empty, and CanUseLocalNpc must accept the
        /// origin's player.
        /// </summary>
        private bool NpcRewardDeliveryCurrent(NpcRewardDelivery delivery) {
            NpcRewardOrigin origin = delivery.origin;
            return !IsClient && NpcRewardOriginCurrent(origin) && origin.owner != null && origin.pickup != null && origin.debris != null && delivery.grounded != null && object.ReferenceEquals(delivery.grounded, origin.debris) && origin.operation != Guid.Empty && participantId != Guid.Empty && CanUseLocalNpc(origin.player);
        }

        private void TryRouteNpcReward(NpcRewardDelivery delivery) {
            // The handled result from routing is discarded; callers only need the attempt.
            bool handled = false;
            RouteAuthorizedNpcReward(delivery, ref handled);
        }

        /// <summary>
        /// Pickups with no recorded origin are left to the authorized gate alone. For a tracked
        /// pickup, collection is blocked unless its delivery is published and current. The net
        /// pickup entry found under this pickup's instance id must also be the very entry the
        /// delivery published; a missing or replaced entry keeps it blocked.
        /// </summary>
        private void NpcRewardPickupGate(PickupObject pickup, ref bool blocked) {
            bool handled = false;
            AuthorizedNpcRewardGate(pickup, ref handled, ref blocked);
            if (handled) {
                return;
            }
            NpcRewardOrigin origin;
            if (!npcRewardOrigins.TryGetValue(pickup, out origin) || !object.ReferenceEquals(origin.pickup, pickup)) {
                return;
            }
            NpcRewardDelivery delivery;
            NetPickup entry;
            blocked = !npcRewardDeliveries.TryGetValue(pickup, out delivery) || !delivery.published || !NpcRewardDeliveryCurrent(delivery) || !netPickupsByObject.TryGetValue(pickup.GetInstanceID(), out entry) || !object.ReferenceEquals(entry, delivery.entry);
        }

        private void TickNpcRewardDelivery() {
            if (npcRewardDeliveries.Count == 0) {
                return;
            }
            // Iterates a copy because stale deliveries are removed during the loop. Live, current
            // deliveries are retried each tick.
            foreach (NpcRewardDelivery delivery in new List<NpcRewardDelivery>(npcRewardDeliveries.Values)) {
                if (delivery.origin.pickup == null || !NpcRewardOriginCurrent(delivery.origin)) {
                    npcRewardDeliveries.Remove(delivery.origin.pickup);
                } else {
                    TryRouteNpcReward(delivery);
                }
            }
        }

        /// <summary>
        /// Acts only on published deliveries. It removes both the delivery and the origin, so the
        /// pickup gate and grounding hook no longer treat the object as an NPC reward.
        /// </summary>
        private void CommitNpcRewardPickup(PickupObject pickup) {
            if (pickup == null) {
                return;
            }
            NpcRewardDelivery delivery;
            if (!npcRewardDeliveries.TryGetValue(pickup, out delivery) || !delivery.published) {
                return;
            }
            npcRewardDeliveries.Remove(pickup);
            npcRewardOrigins.Remove(pickup);
        }

        /// <summary>
        /// Clears only deliveries; ResetNpcRewardOrigins clears origins and bumps the generation.
        /// </summary>
        private void ResetNpcRewardDelivery() {
            npcRewardDeliveries.Clear();
        }

        /// <summary>
        /// Any missing method, ambiguous iterator or failed transpiler throws before
        /// npcRewardOriginReady is set, which leaves origin creation off. The delegate binds the
        /// native SpawnInternal, which NpcRewardSpawnInternal calls after observing the clone. The
        /// muncher iterator must expose a PlayerController field; the cauldron one need not.
        /// </summary>
        private void InstallNpcRewardOriginHooks(Harmony harmony) {
            if (NpcSpawnItemMethod == null || NpcSpawnInternalMethod == null) {
                throw new MissingMemberException("LootEngine NPC reward spawn signatures");
            }
            npcSpawnInternal = (NpcSpawnInternal)Delegate.CreateDelegate(typeof(NpcSpawnInternal), NpcSpawnInternalMethod);
            MethodInfo muncherReward = FindNpcRewardIterator(typeof(GunberMuncherController), "DoReward", true);
            MethodInfo cauldronReward = FindNpcRewardIterator(typeof(WitchCauldronController), "DelayedItemSpawn", false);
            harmony.Patch(NpcSpawnItemMethod,
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcSpawnItemPrefix"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcSpawnItemTranspiler"),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcSpawnItemFinalizer"));
            foreach (MethodInfo site in new MethodInfo[] { muncherReward, cauldronReward }) {
                harmony.Patch(site, transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcRewardSiteTranspiler"));
            }
            npcRewardOriginReady = true;
        }

        /// <summary>
        /// Finds the single nested iterator type whose name starts with "&lt;" + factory + "&gt;",
        /// for example "&lt;DoReward&gt;" for DoReward. It requires exactly one field of the owner
        /// type and, when hasPlayer is set, exactly one PlayerController field. It also requires an
        /// instance MoveNext returning bool. The site is registered under the iterator type so
        /// CreateNpcRewardOrigin can recognise the routine object by its runtime type.
        /// </summary>
        private static MethodInfo FindNpcRewardIterator(Type owner, string factory, bool hasPlayer) {
            Type iterator = null;
            foreach (Type nested in owner.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic)) {
                if (nested.Name.StartsWith("<" + factory + ">", StringComparison.Ordinal)) {
                    if (iterator != null) {
                        throw new InvalidOperationException("Ambiguous NPC reward iterator: " + factory);
                    }
                    iterator = nested;
                }
            }
            if (iterator == null) {
                throw new MissingMemberException(owner.Name, factory + " iterator");
            }
            NpcRewardSite site = new NpcRewardSite { name = owner.Name + "." + factory };
            foreach (FieldInfo field in iterator.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
                if (field.FieldType == owner) {
                    if (site.owner != null) {
                        throw new InvalidOperationException("Ambiguous NPC reward owner");
                    }
                    site.owner = field;
                }
                if (hasPlayer && field.FieldType == typeof(PlayerController)) {
                    if (site.player != null) {
                        throw new InvalidOperationException("Ambiguous NPC reward player");
                    }
                    site.player = field;
                }
            }
            MethodInfo moveNext = AccessTools.Method(iterator, "MoveNext", Type.EmptyTypes);
            if (site.owner == null || (hasPlayer && site.player == null) || moveNext == null || moveNext.IsStatic || moveNext.ReturnType != typeof(bool)) {
                throw new MissingMemberException("NPC reward iterator fields: " + factory);
            }
            NpcRewardSites[iterator] = site;
            return moveNext;
        }

        /// <summary>
        /// Requires exactly one direct SpawnItem call in MoveNext, then inserts ldarg.0 just before
        /// it. The iterator instance thus becomes an extra trailing argument, and the call is
        /// retargeted to NpcRewardSpawnItem, whose last parameter is that routine.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcRewardSiteTranspiler(IEnumerable<CodeInstruction> original) {
            List<CodeInstruction> codes = new List<CodeInstruction>();
            int calls = 0;
            foreach (CodeInstruction instruction in original) {
                codes.Add(new CodeInstruction(instruction));
                if (instruction.opcode == OpCodes.Call && object.Equals(instruction.operand, NpcSpawnItemMethod)) {
                    calls++;
                }
            }
            if (calls != 1) {
                throw new InvalidOperationException("NPC reward requires exactly one native SpawnItem call.");
            }
            for (int i = 0; i < codes.Count; i++) {
                CodeInstruction call = codes[i];
                if (call.opcode != OpCodes.Call || !object.Equals(call.operand, NpcSpawnItemMethod)) {
                    continue;
                }
                CodeInstruction loadRoutine = new CodeInstruction(OpCodes.Ldarg_0, null);
                // Branches that targeted the call now land on the inserted load, so the extra
                // argument is pushed on every path into the call.
                loadRoutine.labels.AddRange(call.labels);
                call.labels.Clear();
                // Block-begin markers move onto the load so it sits inside the same protected
                // region; end markers stay on the call. Walking backwards while inserting at 0
                // keeps their original order.
                for (int j = call.blocks.Count - 1; j >= 0; j--) {
                    if (call.blocks[j].blockType != ExceptionBlockType.EndExceptionBlock) {
                        loadRoutine.blocks.Insert(0, call.blocks[j]);
                        call.blocks.RemoveAt(j);
                    }
                }
                call.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "NpcRewardSpawnItem");
                codes.Insert(i, loadRoutine);
                break;
            }
            return codes;
        }

        /// <summary>
        /// Retargets the single SpawnInternal call inside SpawnItem to NpcRewardSpawnInternal,
        /// which has the same parameters. Any other count throws and aborts the patch.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcSpawnItemTranspiler(IEnumerable<CodeInstruction> original) {
            List<CodeInstruction> codes = new List<CodeInstruction>();
            int calls = 0;
            foreach (CodeInstruction instruction in original) {
                CodeInstruction copy = new CodeInstruction(instruction);
                if (copy.opcode == OpCodes.Call && object.Equals(copy.operand, NpcSpawnInternalMethod)) {
                    copy.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "NpcRewardSpawnInternal");
                    calls++;
                }
                codes.Add(copy);
            }
            if (calls != 1) {
                throw new InvalidOperationException("NPC reward requires exactly one native SpawnInternal call.");
            }
            return codes;
        }

        /// <summary>
        /// Origin creation failures are reported, and the spawn still proceeds untracked. The
        /// previous pending value is restored in finally, so nested or re-entrant calls see their
        /// own value. A throwing SpawnItem is still reported to ObserveNpcRewardReturn as a failure
        /// and then rethrown to the coroutine.
        /// </summary>
        public static DebrisObject NpcRewardSpawnItem(GameObject item, Vector3 position, Vector2 direction, float force, bool invalid, bool poof, bool disableHeightBoost, object routine) {
            NpcRewardOrigin previous = npcSpawnPending;
            EtgMultiplayerPlugin plugin = Instance;
            NpcRewardOrigin origin = null;
            if (plugin != null && plugin.npcRewardOriginReady && plugin.sessionStarted) {
                try {
                    origin = plugin.CreateNpcRewardOrigin(item, routine);
                } catch (Exception ex) {
                    plugin.ReportNpcInteractionError(ex);
                }
            }
            npcSpawnPending = origin;
            try {
                DebrisObject result;
                try {
                    result = LootEngine.SpawnItem(item, position, direction, force, invalid, poof, disableHeightBoost);
                } catch (Exception ex) {
                    ObserveNpcRewardReturn(origin, null, ex);
                    throw;
                }
                ObserveNpcRewardReturn(origin, result, null);
                return result;
            } finally {
                npcSpawnPending = previous;
            }
        }

        /// <summary>
        /// Completion runs only for an origin still current after the spawn. Its errors are
        /// reported rather than thrown, so the returned debris reaches the game either way.
        /// </summary>
        private static void ObserveNpcRewardReturn(NpcRewardOrigin origin, DebrisObject result, Exception failure) {
            if (origin == null) {
                return;
            }
            try {
                if (origin.plugin.NpcRewardOriginCurrent(origin)) {
                    origin.plugin.CompleteNpcContributionReward(origin, result, failure);
                }
            } catch (Exception ex) {
                origin.plugin.ReportNpcInteractionError(ex);
            }
        }

        /// <summary>
        /// Pushes a frame when an origin is pending, or when an outer frame already exists.
        /// Consuming npcSpawnPending means a SpawnItem nested inside a tracked one gets a frame
        /// with a null origin. For example, outer frame A carries the origin and inner frame B
        /// carries null, so B's clone is not attributed to the reward.
        /// </summary>
        public static void NpcSpawnItemPrefix(out object __state) {
            __state = null;
            if (npcSpawnPending == null && npcSpawnFrame == null) {
                return;
            }
            NpcSpawnFrame frame = new NpcSpawnFrame { previous = npcSpawnFrame, origin = npcSpawnPending };
            npcSpawnPending = null;
            npcSpawnFrame = frame;
            __state = frame;
        }

        /// <summary>
        /// Pops only if this frame is still on top, so an unmatched finalizer cannot unwind frames
        /// it did not push.
        /// </summary>
        public static Exception NpcSpawnItemFinalizer(object __state, Exception __exception) {
            NpcSpawnFrame frame = __state as NpcSpawnFrame;
            if (frame != null && object.ReferenceEquals(npcSpawnFrame, frame)) {
                npcSpawnFrame = frame.previous;
            }
            return __exception;
        }

        /// <summary>
        /// Only the first SpawnInternal in a frame reports its item to ObserveNpcRewardClone. The
        /// debris from the native call is stored on the origin after every call in a frame that has
        /// one.
        /// </summary>
        public static DebrisObject NpcRewardSpawnInternal(GameObject item, Vector3 position, Vector2 direction, float force, bool invalid, bool poof, bool disablePostprocessing, bool disableHeightBoost) {
            NpcSpawnFrame frame = npcSpawnFrame;
            if (frame != null && !frame.cloneSeen) {
                frame.cloneSeen = true;
                NpcRewardOrigin origin = frame.origin;
                if (origin != null) {
                    try {
                        origin.plugin.ObserveNpcRewardClone(origin, item);
                    } catch (Exception ex) {
                        origin.plugin.ReportNpcInteractionError(ex);
                    }
                }
            }
            DebrisObject debris = npcSpawnInternal(item, position, direction, force, invalid, poof, disablePostprocessing, disableHeightBoost);
            if (frame != null && frame.origin != null) {
                frame.origin.debris = debris;
            }
            return debris;
        }

        private NpcRewardOrigin CreateNpcRewardOrigin(GameObject requested, object routine) {
            NpcRewardSite site;
            // Untracked cases return null: no routine, an unregistered routine type, no
            // GameManager, or a level loading.
            if (routine == null || !NpcRewardSites.TryGetValue(routine.GetType(), out site) || !GameManager.HasInstance || GameManager.Instance.IsLoadingLevel) {
                return null;
            }
            UnityEngine.Object owner = site.owner.GetValue(routine) as UnityEngine.Object;
            if (owner == null) {
                return null;
            }
            PickupObject requestedPickup = requested != null ? requested.GetComponent<PickupObject>() : null;
            // Epoch, floor and generation are snapshots that NpcRewardOriginCurrent compares
            // later. Floor is myFloor on a client and hostFloorCounter on the host. The sequence
            // is pre-incremented, so the first origin gets 1. requestedId is -1 when the requested
            // object has no PickupObject.
            NpcRewardOrigin origin = new NpcRewardOrigin {
                plugin = this,
                owner = owner,
                player = site.player != null ? site.player.GetValue(routine) as PlayerController : null,
                source = site.name,
                sequence = ++npcRewardOriginSequence,
                epoch = sessionEpoch,
                floor = IsClient ? myFloor : hostFloorCounter,
                generation = npcRewardOriginGeneration,
                requestedId = requestedPickup != null ? requestedPickup.PickupObjectId : -1
            };
            BindNpcRewardContribution(origin, routine);
            return origin;
        }

        /// <summary>
        /// Any session restart, epoch or floor change, call to ResetNpcRewardOrigins (which bumps
        /// the generation), loss of GameManager, or level load makes every earlier origin stale.
        /// </summary>
        private bool NpcRewardOriginCurrent(NpcRewardOrigin origin) {
            if (origin.plugin == this && Instance == this && sessionStarted && origin.epoch == sessionEpoch) {
                if (origin.floor == (IsClient ? myFloor : hostFloorCounter) && origin.generation == npcRewardOriginGeneration && GameManager.HasInstance) {
                    return !GameManager.Instance.IsLoadingLevel;
                }
            }
            return false;
        }

        /// <summary>
        /// Stale entries (destroyed keys or non-current origins) are pruned first. The 256 cap is
        /// checked afterwards, so only live origins count toward it. The throw is caught and
        /// reported by NpcRewardSpawnInternal, leaving the pickup untracked. A pickup observed
        /// again overwrites its earlier origin.
        /// </summary>
        private void ObserveNpcRewardClone(NpcRewardOrigin origin, GameObject clone) {
            if (!NpcRewardOriginCurrent(origin) || clone == null) {
                return;
            }
            PickupObject pickup = clone.GetComponent<PickupObject>();
            if (pickup == null) {
                return;
            }
            List<PickupObject> stale = null;
            foreach (KeyValuePair<PickupObject, NpcRewardOrigin> pair in npcRewardOrigins) {
                if (pair.Key == null || !NpcRewardOriginCurrent(pair.Value)) {
                    if (stale == null) {
                        stale = new List<PickupObject>();
                    }
                    stale.Add(pair.Key);
                }
            }
            if (stale != null) {
                foreach (PickupObject key in stale) {
                    npcRewardOrigins.Remove(key);
                }
            }
            if (npcRewardOrigins.Count >= 256) {
                throw new InvalidOperationException("NPC reward observation capacity reached; no pickup permission inferred.");
            }
            origin.pickup = pickup;
            npcRewardOrigins[pickup] = origin;
            RecordNpcContributionReward(origin);
        }

        private void TraceNpcRewardOrigin(PickupObject pickup, string stage, DebrisObject debris = null) {
            try {
                NpcRewardOrigin origin;
                // Logs at most 16 traces, because the counter is never reset here. Only pickups
                // bound to a current origin are logged.
                if (pickup == null || !npcRewardOrigins.TryGetValue(pickup, out origin) || !object.ReferenceEquals(origin.pickup, pickup) || !NpcRewardOriginCurrent(origin) || npcRewardOriginLogs >= 16) {
                    return;
                }
                npcRewardOriginLogs++;
                LogBoth("NPC reward origin seq=" + origin.sequence +
                    " source=" + origin.source +
                    " owner=" + (origin.owner != null ? origin.owner.GetInstanceID() : 0) +
                    " player=" + (origin.player != null ? origin.player.GetInstanceID() : 0) +
                    " requested=" + origin.requestedId +
                    " actual=" + pickup.PickupObjectId +
                    " object=" + pickup.GetInstanceID() +
                    " epoch=" + origin.epoch +
                    " floor=" + origin.floor +
                    " debris=" + (debris != null ? debris.GetInstanceID() : 0) +
                    " stage=" + stage +
                    " authority=unverified");
            } catch (Exception ex) {
                ReportNpcInteractionError(ex);
            }
        }

        /// <summary>
        /// Deliveries and muncher cycles are reset before origins. The generation bump then
        /// invalidates any origin still held elsewhere, such as in an active spawn frame.
        /// </summary>
        private void ResetNpcRewardOrigins() {
            ResetNpcRewardDelivery();
            ResetNpcMuncherCycles();
            npcRewardOrigins.Clear();
            npcRewardOriginGeneration++;
        }

        /// <summary>
        /// Does nothing unless the origin is bound to an operation with at least one contribution.
        /// It checks that the spawn succeeded and returned exactly the debris SpawnInternal
        /// produced. That debris must hold the observed Gun among its children, inactive ones
        /// included, and every contribution must still agree with the first observation. Any
        /// failure marks all of them Uncertain. For example, with two contributions and one holding
        /// a different rewardId, both become Uncertain. The receipt is persisted and delivery
        /// queued in every case.
        /// </summary>
        private void CompleteNpcContributionReward(NpcRewardOrigin origin, DebrisObject result, Exception failure) {
            if (origin.operation == Guid.Empty) {
                return;
            }
            List<NpcContribution> contributions = new List<NpcContribution>();
            foreach (NpcContribution contribution in npcContributions) {
                if (contribution.operation == origin.operation) {
                    contributions.Add(contribution);
                }
            }
            if (contributions.Count == 0) {
                return;
            }
            try {
                if (failure != null || result == null || !object.ReferenceEquals(origin.debris, result) || origin.pickup == null || !(origin.pickup is Gun)) {
                    throw new InvalidOperationException("NPC native reward did not return its observed gun debris.");
                }
                bool contained = false;
                foreach (PickupObject child in result.GetComponentsInChildren<PickupObject>(true)) {
                    if (object.ReferenceEquals(child, origin.pickup)) {
                        contained = true;
                    }
                }
                if (!contained) {
                    throw new InvalidOperationException("NPC returned debris does not contain the observed reward.");
                }
                foreach (NpcContribution contribution in contributions) {
                    if (contribution.rewardEvidence != NpcRewardEvidence.Observed || !object.ReferenceEquals(contribution.reward, origin.pickup) || contribution.rewardId != origin.pickup.PickupObjectId) {
                        throw new InvalidOperationException("NPC native reward conflicts with its first observation.");
                    }
                }
                RecoveryEquipment equipment = CaptureRecoveryEquipment(origin.pickup);
                // The equipment is written and read back once, so the stored value is the form
                // that survives the recovery format rather than the live capture.
                using (MemoryStream stream = new MemoryStream()) {
                    WriteRecoveryEquipment(new BinaryWriter(stream), new List<RecoveryEquipment> { equipment }, 1, null);
                    stream.Position = 0L;
                    List<RecoveryEquipment> restored = new List<RecoveryEquipment>();
                    ReadRecoveryEquipment(new BinaryReader(stream), restored, 1, 1, null);
                    equipment = restored[0];
                }
                // Serialization may be slow enough for the session or floor to change, so currency
                // is checked again before anything is marked Returned.
                if (!NpcRewardOriginCurrent(origin)) {
                    throw new InvalidOperationException("NPC reward context changed during result serialization.");
                }
                foreach (NpcContribution contribution in contributions) {
                    contribution.rewardEquipment = equipment;
                    contribution.rewardEvidence = NpcRewardEvidence.Returned;
                }
                CaptureAuthorizedNpcResult(origin, equipment);
            } catch (Exception ex) {
                foreach (NpcContribution contribution in contributions) {
                    contribution.rewardEvidence = NpcRewardEvidence.Uncertain;
                }
                ReportNpcInteractionError(ex);
            }
            PersistNpcRewardReceipt();
            QueueNpcRewardDelivery(origin);
        }

        /// <summary>
        /// Downgrades every contribution of the operation, whatever its evidence, then persists.
        /// </summary>
        private void MarkNpcRewardUncertain(Guid operation) {
            foreach (NpcContribution contribution in npcContributions) {
                if (contribution.operation == operation) {
                    contribution.rewardEvidence = NpcRewardEvidence.Uncertain;
                }
            }
            PersistNpcRewardReceipt();
        }

        /// <summary>
        /// A failed write is reported as an IOException instead of thrown, so the callers still go
        /// on to queue delivery.
        /// </summary>
        private void PersistNpcRewardReceipt() {
            if (!PersistNpcContributionState()) {
                ReportNpcInteractionError(new IOException("NPC result receipt write deferred; no delivery or refund authorized."));
            }
        }
    }
}
