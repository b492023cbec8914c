/*
 * Harmony patches that make the Gunber Muncher and witch cauldron gun payments remove one exact
 * gun instance, and that pick the Gunsling King challenge room during a session.
 * NpcGunPaymentPrefix checks the player, NPC and gun, then publishes an NpcGunPayment in a
 * thread-static slot. While that slot is set, the rewritten DestroyCurrentGun and GetOwnedCopy
 * call sites, plus the RemoveGunFromInventory prefix and finalizer, debit only that gun and record
 * whether it left the inventory. NpcGunPaymentFinalizer then settles the payment, marking it
 * uncertain when the debit cannot be confirmed, and clears the slot. FSM action prefixes hold
 * tracked NPC actions until authority is settled, and pruning retires actions left from an old
 * session, floor or dungeon.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        /// <summary>
        /// GunInventory.GetOwnedCopy, matched by the removal transpiler and bound into npcOwnedGun;
        /// installing the hooks throws when it is null.
        /// </summary>
        private static readonly MethodInfo NpcGetOwnedGun;
        /// <summary>
        /// Calls the unpatched GetOwnedCopy for any removal that is not the tracked payment.
        /// </summary>
        private static NpcOwnedGun npcOwnedGun;

        /// <summary>
        /// The payment in flight on the current thread. While it is set, a nested payment entry is
        /// skipped, and the removal hooks apply only to its inventory.
        /// </summary>
        [ThreadStatic] private static NpcGunPayment npcGunPayment;
        /// <summary>
        /// Set only after every hook installs, so payments are refused until then, and stay refused
        /// if any install step throws.
        /// </summary>
        private bool npcGunPaymentReady;
        /// <summary>
        /// The dungeon that gunslingNpcCache was filled from; a different dungeon forces a rescan.
        /// </summary>
        private Dungeon gunslingNpcCacheDungeon;
        private TalkDoerLite[] gunslingNpcCache;
        /// <summary>
        /// Realtime before which an empty or fully destroyed cache is not rescanned.
        /// </summary>
        private float gunslingNpcNextEmptyScanAt;

#region NPC machines
        /// <summary>
        /// Reused buffer for the keys to remove, because the dictionary cannot change while it is
        /// being enumerated.
        /// </summary>
        private readonly List<FsmStateAction> npcGunActionPruneScratch = new List<FsmStateAction>();
        /// <summary>
        /// Weak references, so retired actions can still be recognised without keeping them from
        /// being collected.
        /// </summary>
        private readonly List<WeakReference> retiredNpcGunActions = new List<WeakReference>();
        /// <summary>
        /// Tracked Muncher actions never run their native update. They wait, or close and fire the
        /// reward or no-reward event themselves. An untracked action runs natively only before the
        /// session starts and only if it was never retired.
        /// </summary>
        public static bool NpcMuncherActionUpdatePrefix(MunchCurrentGun __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return true;
            NpcGunAction action;
            if (!plugin.npcGunActions.TryGetValue(__instance, out action)) return !plugin.sessionStarted && !plugin.NpcGunActionRetired(__instance, false);
            if (!NpcGunActionCurrent(action)) return false;
            bool waiting = false;
            plugin.WaitForNpcActionAuthority(action, ref waiting);
            if (waiting) return false;
            GunberMuncherController controller = action.owner as GunberMuncherController;
            // A reward needs a completed action whose payment is still current for this session,
            // floor, dungeon and player.
            bool reward = action.completed && action.payment != null && controller != null && NpcGunPaymentCurrent(action.payment);
            // While the Muncher is still processing, returning false leaves the action in its
            // state, so the check repeats on the next update.
            if (reward && controller.IsProcessing) return false;
            CloseNpcGunAction(action);
            action.fsm.Event(reward && controller.ShouldGiveReward ? __instance.rewardGivenEvent : __instance.noRewardEvent);
            return false;
        }
        /// <summary>
        /// Tracked cauldron actions run their native update only once authority is no longer
        /// pending.
        /// </summary>
        public static bool NpcWitchActionUpdatePrefix(TossCurrentGunInPot __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null) return true;
            NpcGunAction action;
            if (!plugin.npcGunActions.TryGetValue(__instance, out action)) return !plugin.sessionStarted && !plugin.NpcGunActionRetired(__instance, false);
            if (!NpcGunActionCurrent(action)) return false;
            bool waiting = false;
            plugin.WaitForNpcActionAuthority(action, ref waiting);
            return !waiting;
        }
        /// <summary>
        /// Runs when a tracked action's state exits. It drops the action without recording it as
        /// retired, unlike pruning.
        /// </summary>
        public static void NpcGunActionExitPrefix(FsmStateAction __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            NpcGunAction action;
            if (plugin == null || !plugin.npcGunActions.TryGetValue(__instance, out action)) return;
            plugin.AbandonAuthorizedNpcAction(action);
            CloseNpcGunAction(action);
            plugin.npcGunActions.Remove(__instance);
        }
        /// <summary>
        /// Every entry is closed first, so the prune that follows removes and retires all of them.
        /// </summary>
        private void ResetNpcGunActions() {
            foreach (NpcGunAction action in npcGunActions.Values) CloseNpcGunAction(action);
            PruneNpcGunActions();
        }
        /// <summary>
        /// Clearing the references keeps closed entries from holding the dungeon, NPC, player or
        /// payment alive.
        /// </summary>
        private static void CloseNpcGunAction(NpcGunAction entry) {
            entry.closed = true;
            entry.dungeon = null;
            entry.owner = null;
            entry.player = null;
            entry.payment = null;
        }
        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries, sweeping collected references along
        /// the way. Passing null only sweeps, because a live target never equals null.
        /// </summary>
        private bool NpcGunActionRetired(FsmStateAction action, bool forget) {
            for (int i = retiredNpcGunActions.Count - 1; i >= 0; i--) {
                object alive = retiredNpcGunActions[i].Target;
                if (alive == null) { retiredNpcGunActions.RemoveAt(i); continue; }
                if (!ReferenceEquals(alive, action)) continue;
                if (forget) retiredNpcGunActions.RemoveAt(i);
                return true;
            }
            return false;
        }
        /// <summary>
        /// An entry survives only if it is open, the session is running, and its epoch, floor
        /// (myFloor on a client, hostFloorCounter on the host) and dungeon object all still match.
        /// Everything else is abandoned, closed, retired once and removed.
        /// </summary>
        private void PruneNpcGunActions() {
            NpcGunActionRetired(null, false);
            npcGunActionPruneScratch.Clear();
            foreach (KeyValuePair<FsmStateAction, NpcGunAction> item in npcGunActions) {
                NpcGunAction action = item.Value;
                if (!action.closed && sessionStarted && action.epoch == sessionEpoch &&
                    action.floor == (IsClient ? myFloor : hostFloorCounter) && GameManager.HasInstance && ReferenceEquals(action.dungeon, GameManager.Instance.Dungeon)) continue;
                AbandonAuthorizedNpcAction(action);
                CloseNpcGunAction(action);
                if (!NpcGunActionRetired(item.Key, false)) retiredNpcGunActions.Add(new WeakReference(item.Key));
                npcGunActionPruneScratch.Add(item.Key);
            }
            for (int i = 0; i < npcGunActionPruneScratch.Count; i++) npcGunActions.Remove(npcGunActionPruneScratch[i]);
            npcGunActionPruneScratch.Clear();
        }
        /// <summary>
        /// Fails fast with MissingMemberException when a native target cannot be resolved. Both
        /// TossPlayerEquippedGun methods get the payment prefix and finalizer, but only the Muncher
        /// gets the debit transpiler.
        /// </summary>
        private void InstallNpcGunPaymentHooks(Harmony harmony) {
            if (NpcGetOwnedGun == null) throw new MissingMemberException("GunInventory.GetOwnedCopy");
            npcOwnedGun = (NpcOwnedGun)Delegate.CreateDelegate(typeof(NpcOwnedGun), NpcGetOwnedGun);
            MethodInfo muncher = AccessTools.Method(typeof(GunberMuncherController), "TossPlayerEquippedGun", new Type[]{typeof(PlayerController)});
            MethodInfo witch = AccessTools.Method(typeof(WitchCauldronController), "TossPlayerEquippedGun", new Type[]{typeof(PlayerController)});
            foreach (MethodInfo target in new[]{muncher, witch}) {
                if (target == null) throw new MissingMemberException("NPC gun payment entry");
                harmony.Patch(target, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcGunPaymentPrefix"),
                    finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcGunPaymentFinalizer"));
            }
            harmony.Patch(muncher, transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcMuncherDebitTranspiler"));
            MethodInfo remove = AccessTools.Method(typeof(GunInventory), "RemoveGunFromInventory", new Type[]{typeof(Gun)});
            harmony.Patch(remove, prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcGunRemovalPrefix"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcGunRemovalTranspiler"),
                finalizer: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "NpcGunRemovalFinalizer"));
            InstallNpcGunActionHooks(harmony);
            InstallNpcMuncherCycleHooks(harmony);
            npcGunPaymentReady = true;
        }
        /// <summary>
        /// Returns false, skipping the native toss, on every refusal. __state carries the payment
        /// to the finalizer only when the native toss is allowed to run.
        /// </summary>
        public static bool NpcGunPaymentPrefix(UnityEngine.Object __instance, PlayerController __0, out object __state) {
            __state = null;
            if (npcGunPayment != null) return false;
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted) return true;
            if (!plugin.npcGunPaymentReady || !plugin.CanUseLocalNpc(__0)) return false;
            try {
                // Destroyed Unity objects compare equal to null, so NPCs that are gone no longer
                // block anything or count toward the 256 limit.
                plugin.npcUncertainGunPayments.RemoveWhere(owner => owner == null);
                if (__instance == null || plugin.npcUncertainGunPayments.Contains(__instance) || plugin.npcUncertainGunPayments.Count >= 256) return false;
                GunberMuncherController dispenser = __instance as GunberMuncherController;
                WitchCauldronController cauldron = __instance as WitchCauldronController;
                // A cauldron starts as ready. A Muncher must be idle with no pending reward, and
                // CanBeginNpcMuncherPayment may still veto it.
                bool readyForPayment = dispenser == null || (!dispenser.IsProcessing && !dispenser.ShouldGiveReward);
                if (dispenser != null) plugin.CanBeginNpcMuncherPayment(dispenser, ref readyForPayment);
                if (!readyForPayment || (cauldron != null && cauldron.IsGunInPot)) return false;
                Gun currentGunRef = __0.CurrentGun;
                // The equipped gun must be the same instance held in the inventory. The cauldron
                // also refuses guns with infinite ammo.
                if (currentGunRef == null || __0.inventory == null || !NpcHasExactGun(__0.inventory, currentGunRef) ||
                    (cauldron != null && currentGunRef.InfiniteAmmo)) return false;
                // Snapshots the epoch, floor and dungeon so NpcGunPaymentCurrent can later detect
                // a session, floor or level change.
                NpcGunPayment payment = new NpcGunPayment { plugin = plugin, owner = __instance, player = __0, inventory = __0.inventory,
                    gun = currentGunRef, epoch = plugin.sessionEpoch, floor = plugin.IsClient ? plugin.myFloor : plugin.hostFloorCounter, dungeon = GameManager.Instance.Dungeon };
                // The payment is published before the remaining checks, and every refusal below
                // clears it again.
                npcGunPayment = payment;
                if (!currentGunRef.CanActuallyBeDropped(__0) || !NpcGunPaymentCurrent(payment) || !ReferenceEquals(__0.CurrentGun, currentGunRef) || !NpcHasExactGun(payment.inventory, currentGunRef)) { npcGunPayment = null; return false; }
                bool authorized = true;
                plugin.RequireNpcPaymentAuthority(payment, ref authorized);
                if (!authorized) { npcGunPayment = null; return false; }
                plugin.BeginNpcContribution(payment, ref authorized);
                if (!authorized) { npcGunPayment = null; return false; }
                __state = payment;
                plugin.EnterNpcPaymentNativeScope(payment);
                return true;
            } catch (Exception error) { npcGunPayment = null; plugin.ReportNpcInteractionError(error); return false; }
        }
        private static bool NpcHasExactGun(GunInventory inventory, Gun gun) { foreach (Gun candidate in inventory.AllGuns) if (ReferenceEquals(candidate, gun)) return true; return false; }
        /// <summary>
        /// True only while this plugin is still Instance, the player can still use a local NPC, the
        /// snapshot matches, and the player's inventory is the same object.
        /// </summary>
        private static bool NpcGunPaymentCurrent(NpcGunPayment payment) {
            EtgMultiplayerPlugin plugin = payment.plugin;
            return Instance == plugin && plugin.CanUseLocalNpc(payment.player) && payment.epoch == plugin.sessionEpoch &&
                payment.floor == (plugin.IsClient ? plugin.myFloor : plugin.hostFloorCounter) &&
                ReferenceEquals(payment.dungeon, GameManager.Instance.Dungeon) && ReferenceEquals(payment.inventory, payment.player.inventory);
        }
        /// <summary>
        /// Returning __exception lets Harmony rethrow any native error unchanged. Payments that
        /// never ran natively pass straight through.
        /// </summary>
        public static Exception NpcGunPaymentFinalizer(object __state, Exception __exception) {
            NpcGunPayment payment = __state as NpcGunPayment;
            if (payment == null) return __exception;
            bool completed = false;
            try {
                // Example: the toss returns normally but removed is false, so the outcome is
                // uncertain. The NPC is then blocked from further payments until it is destroyed,
                // and completed stays false.
                bool uncertain = __exception != null || !payment.removed || !NpcGunPaymentCurrent(payment);
                if (uncertain) { payment.plugin.npcUncertainGunPayments.Add(payment.owner); payment.plugin.ReportNpcInteractionError(__exception ?? new InvalidOperationException("NPC gun debit outcome is uncertain; no retry or refund inferred.")); }
                payment.plugin.CompleteNpcPaymentNativeScope(payment, uncertain);
                payment.plugin.FinishNpcContribution(payment, uncertain);
                completed = !uncertain;
            } catch (Exception error) { payment.plugin.ReportNpcInteractionError(error); }
            finally {
                // Each observer has its own try, so one failing does not skip the other or the
                // slot reset.
                try { payment.plugin.ObserveNpcMuncherPayment(payment, completed); } catch (Exception error) { payment.plugin.ReportNpcInteractionError(error); }
                try { payment.plugin.ObserveNpcActionPayment(payment, completed); } catch (Exception error) { payment.plugin.ReportNpcInteractionError(error); }
                finally { if (ReferenceEquals(npcGunPayment, payment)) npcGunPayment = null; }
            }
            return __exception;
        }
        /// <summary>
        /// Rewrites the single DestroyCurrentGun call into NpcDestroyContributedGun(inventory,
        /// gun). The GunInventory already on the stack becomes the first argument, and the method's
        /// only Gun local is pushed as the second.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcMuncherDebitTranspiler(IEnumerable<CodeInstruction> original, MethodBase __originalMethod) {
            int gunLocal = -1;
            foreach (var local in __originalMethod.GetMethodBody().LocalVariables)
                if (local.LocalType == typeof(Gun)) { if (gunLocal >= 0) throw new InvalidOperationException("Ambiguous native Muncher gun local."); gunLocal = local.LocalIndex; }
            if (gunLocal < 0) throw new MissingMemberException("Native Muncher gun local.");
            MethodInfo destroy = AccessTools.Method(typeof(GunInventory), "DestroyCurrentGun", Type.EmptyTypes);
            var code = new List<CodeInstruction>(); int seen = 0;
            foreach (CodeInstruction cloned in original) { var instruction = new CodeInstruction(cloned);
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && Equals(instruction.operand, destroy)) {
                    // Branch labels move to the inserted load so jumps still reach the start of
                    // the call sequence.
                    var load = new CodeInstruction(OpCodes.Ldloc, gunLocal); load.labels.AddRange(instruction.labels); instruction.labels.Clear();
                    // Exception-block starts move to the load, in their original order, while
                    // block ends stay on the call.
                    for (int b = instruction.blocks.Count - 1; b >= 0; b--) if (instruction.blocks[b].blockType != ExceptionBlockType.EndExceptionBlock) { load.blocks.Insert(0, instruction.blocks[b]); instruction.blocks.RemoveAt(b); }
                    code.Add(load); instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "NpcDestroyContributedGun"); seen++;
                }
                code.Add(instruction); }
            // Zero or several matches would leave the debit unprotected or ambiguous, so the patch
            // aborts.
            if (seen != 1) throw new InvalidOperationException("NPC payment requires one native DestroyCurrentGun call.");
            return code;
        }
        /// <summary>
        /// With no payment it behaves natively. Otherwise it removes the contributed gun through
        /// the patched RemoveGunFromInventory and destroys the object only after confirming the gun
        /// is gone.
        /// </summary>
        public static void NpcDestroyContributedGun(GunInventory inventory, Gun gun) {
            NpcGunPayment payment = npcGunPayment;
            if (payment == null) { inventory.DestroyCurrentGun(); return; }
            if (!ReferenceEquals(payment.inventory, inventory) || !ReferenceEquals(payment.gun, gun)) throw new InvalidOperationException("NPC contribution changed before debit.");
            inventory.RemoveGunFromInventory(gun);
            if (!payment.removed || NpcHasExactGun(inventory, gun)) throw new InvalidOperationException("NPC contribution was not removed; destruction refused.");
            UnityEngine.Object.Destroy(gun.gameObject);
        }
        /// <summary>
        /// Replaces GetOwnedCopy inside RemoveGunFromInventory with a static call that takes the
        /// same two stack values.
        /// </summary>
        public static IEnumerable<CodeInstruction> NpcGunRemovalTranspiler(IEnumerable<CodeInstruction> original) {
            var code = new List<CodeInstruction>(); int seen = 0;
            foreach (CodeInstruction cloned in original) { var instruction = new CodeInstruction(cloned);
                if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt) && Equals(instruction.operand, NpcGetOwnedGun)) {
                    instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "NpcResolveContributedGun"); seen++; }
                code.Add(instruction); }
            if (seen != 1) throw new InvalidOperationException("NPC payment requires one native GetOwnedCopy call.");
            return code;
        }
        /// <summary>
        /// Inside a payment's single removal, this returns the contributed instance itself instead
        /// of delegating to GetOwnedCopy, after checking it is still held.
        /// </summary>
        public static Gun NpcResolveContributedGun(GunInventory inventory, Gun gun) {
            NpcGunPayment payment = npcGunPayment;
            if (payment == null || !ReferenceEquals(payment.inventory, inventory)) return npcOwnedGun(inventory, gun);
            if (payment.removalDepth != 1 || !ReferenceEquals(payment.gun, gun) || !NpcHasExactGun(inventory, gun)) throw new InvalidOperationException("NPC contribution instance is no longer owned.");
            return gun;
        }
        /// <summary>
        /// Allows one debit per payment. Throwing here leaves __state null, so the finalizer passes
        /// the exception on and the payment finalizer treats the debit as uncertain.
        /// </summary>
        public static void NpcGunRemovalPrefix(GunInventory __instance, Gun __0, out object __state) {
            __state = null;
            NpcGunPayment payment = npcGunPayment;
            if (payment == null || !ReferenceEquals(payment.inventory, __instance)) return;
            if (payment.removalDepth != 0 || payment.debitEntered || !ReferenceEquals(payment.gun, __0) || !NpcGunPaymentCurrent(payment) || !NpcHasExactGun(__instance, __0)) throw new InvalidOperationException("NPC debit is reentrant, stale, or no longer owns the contributed gun.");
            payment.debitEntered = true; payment.removalDepth++; __state = payment;
        }
        /// <summary>
        /// Recomputes removed from the inventory. When the removal returned normally but the gun is
        /// still held, it substitutes a new exception. The depth is always restored.
        /// </summary>
        public static Exception NpcGunRemovalFinalizer(object __state, Exception __exception) {
            NpcGunPayment payment = __state as NpcGunPayment; if (payment == null) return __exception;
            try { payment.removed = !NpcHasExactGun(payment.inventory, payment.gun); if (__exception == null && !payment.removed) return new InvalidOperationException("Native NPC removal did not debit the exact gun."); }
            catch (Exception error) { return __exception ?? error; }
            finally { payment.removalDepth--; }
            return __exception;
        }
        /// <summary>
        /// Destroyed NPCs compare equal to null, so a cache holding only destroyed NPCs counts as
        /// empty.
        /// </summary>
        private static bool HasAliveGunslingNpc(TalkDoerLite[] cache) {
            if (cache == null) return false;
            for (int i = 0; i < cache.Length; i++) {
                if (cache[i] != null) return true;
            }
            return false;
        }
        /// <summary>
        /// Records the challenge room only for NPC-type Gunsling challenges.
        /// </summary>
        public static void NpcGunslingChallengeEntered(CheckGunslingChallengeComplete __instance) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.sessionStarted || __instance.ChallengeType != GunslingChallengeType.NPC) return;
            plugin.localNpcGunslingTarget = __instance.ChallengeRoom;
        }
        /// <summary>
        /// Key 0 means no target, and an active challenge mode is left untouched. The target room
        /// must still have active room-clear enemies.
        /// </summary>
        private void AcceptNpcGunslingTarget(int targetKey) {
            if (targetKey == 0 || ChallengeManager.ChallengeModeType != ChallengeModeType.None) return;
            Dungeon dungeon = GameManager.Instance.Dungeon;
            RoomHandler target = null;
            List<RoomHandler> rooms = dungeon.data.rooms;
            for (int i = 0; i < rooms.Count; i++) {
                RoomHandler candidate = rooms[i];
                if (candidate != null && NetworkRoomKey(candidate.area.basePosition) == targetKey) { target = candidate; break; }
            }
            if (target == null || !target.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear)) return;
            // Avoid whole-scene object enumeration on every call; an empty cache is rescanned at most once per five seconds.
            if (!ReferenceEquals(gunslingNpcCacheDungeon, dungeon) || gunslingNpcCache == null || (!HasAliveGunslingNpc(gunslingNpcCache) &&
                (Time.realtimeSinceStartup == 0 || Time.realtimeSinceStartup >= gunslingNpcNextEmptyScanAt))) {
                // Example: an empty scan at realtime 100 blocks rescans until 105, unless the
                // dungeon changes first.
                TalkDoerLite[] npcs = UnityEngine.Object.FindObjectsOfType<TalkDoerLite>();
                var found = new List<TalkDoerLite>(4);
                if (npcs != null) {
                    for (int i = 0; i < npcs.Length; i++) {
                        TalkDoerLite candidate = npcs[i];
                        if (candidate == null) continue;
                        if (candidate.name == "NPC_GunslingKing" || candidate.name == "NPC_GunslingKing(Clone)") found.Add(candidate);
                    }
                }
                gunslingNpcCache = found.ToArray();
                gunslingNpcCacheDungeon = dungeon;
                gunslingNpcNextEmptyScanAt = Time.realtimeSinceStartup + 5;
            }
            for (int i = 0; i < gunslingNpcCache.Length; i++) {
                TalkDoerLite npc = gunslingNpcCache[i];
                if (npc == null) continue;
                RoomHandler npcRoom = npc.GetAbsoluteParentRoom();
                if (npcRoom == null) continue;
                // The NPC's room is matched through its injectionTarget, the logical room it
                // belongs to.
                RoomHandler logicalRoom = npcRoom.injectionTarget;
                bool acceptedByNative = ReferenceEquals(logicalRoom, target);
                bool visited = logicalRoom != null && logicalRoom.visibility != RoomHandler.VisibilityStatus.OBSCURED && logicalRoom.visibility != RoomHandler.VisibilityStatus.REOBSCURED;
                CheckNpcRoomExplored(logicalRoom, ref visited);
                if (!acceptedByNative && logicalRoom != null) {
                    // Fallback: if the logical room is visited and cleared and the NPC room lies
                    // deeper, the first connected room that lies deeper still and ever had enemies
                    // decides the match.
                    if (visited && !logicalRoom.HasActiveEnemies(RoomHandler.ActiveEnemyType.RoomClear) && npcRoom.distanceFromEntrance > logicalRoom.distanceFromEntrance) {
                        List<RoomHandler> connected = npcRoom.connectedRooms;
                        for (int j = 0; j < connected.Count; j++) {
                            RoomHandler candidate = connected[j];
                            if (candidate != null && candidate.distanceFromEntrance > npcRoom.distanceFromEntrance && candidate.EverHadEnemies) { acceptedByNative = ReferenceEquals(candidate, target); break; }
                        }
                    }
                }
                if (!acceptedByNative) continue;
                // Starts the temporary Gunsling King mode on the target and zeroes
                // challengeSnapshotTimer.
                ChallengeManager.ChallengeModeType = ChallengeModeType.GunslingKingTemporary;
                ChallengeManager.Instance.GunslingTargetRoom = target;
                target.IsGunslingKingChallengeRoom = true;
                challengeSnapshotTimer = 0;
                return;
            }
        }
        /// <summary>
        /// Hooks payment, mode switching, challenge entry and resolution, rewards, loot spew, and
        /// the FSM lifecycle.
        /// </summary>
        private void InstallNpcGunslingTaskHooks(Harmony harmony) {
            Type patch = typeof(EtgMultiplayerPlugin);
            harmony.Patch(AccessTools.Method(typeof(TakeConsumable), "OnEnter"), prefix: new HarmonyMethod(patch, "NpcGunslingPaymentPrefix"),
                transpiler: new HarmonyMethod(patch, "NpcGunslingPaymentTranspiler"));
            harmony.Patch(AccessTools.Method(typeof(ModeSwitchboard), "OnEnter"), prefix: new HarmonyMethod(patch, "NpcGunslingSwitchboardPrefix"));
            harmony.Patch(AccessTools.Method(typeof(CheckGunslingChallengeComplete), "OnEnter"), postfix: new HarmonyMethod(patch, "NpcGunslingTaskEntered"));
            foreach (string method in new[]{"Succeed","Fail"})
                harmony.Patch(AccessTools.Method(typeof(CheckGunslingChallengeComplete), method), postfix: new HarmonyMethod(patch, "NpcGunslingTaskResolved"));
            harmony.Patch(AccessTools.Method(typeof(SetMode), "OnEnter"), postfix: new HarmonyMethod(patch, "NpcGunslingModeChanged"));
            foreach (Type action in new[]{typeof(SpawnPickup),typeof(GiveConsumable),typeof(ChangeSaveStat)}) harmony.Patch(AccessTools.Method(action, "OnEnter"),
                prefix: new HarmonyMethod(patch, "NpcGunslingRewardPrefix"), postfix: new HarmonyMethod(patch, "NpcGunslingRewardPostfix"),
                finalizer: new HarmonyMethod(patch, "NpcGunslingRewardFinished"));
            harmony.Patch(AccessTools.Method(typeof(LootEngine), "SpewLoot", new Type[]{typeof(GameObject),typeof(Vector3)}), postfix: new HarmonyMethod(patch, "NpcGunslingRewardSpewed"));
            foreach (string method in new[]{"Start","OnEnable"}) harmony.Patch(AccessTools.Method(typeof(PlayMakerFSM), method), postfix: new HarmonyMethod(patch, "NpcGunslingFsmEnabled"));
            harmony.Patch(AccessTools.Method(typeof(PlayMakerFSM), "OnDestroy"), prefix: new HarmonyMethod(patch, "NpcGunslingFsmDestroyed"));
        }
        /// <summary>
        /// Matches only while a session runs, in an FSM named "Dungeon FSM", on the named owner or
        /// its "(Clone)" instance.
        /// </summary>
        private static bool IsNpcGunslingAction(FsmStateAction action, string owner) { return Instance != null && Instance.sessionStarted && action.Fsm.Name == "Dungeon FSM" && (action.Owner.name == owner || action.Owner.name == owner + "(Clone)"); }
        /// <summary>
        /// Tasks are keyed by the network room key of the NPC's room base position. It returns null
        /// when no task matches.
        /// </summary>
        private NpcGunslingTask FindNpcGunslingTask(FsmStateAction action) {
            RoomHandler room = action.Owner.GetComponent<TalkDoerLite>().GetAbsoluteParentRoom();
            int key = NetworkRoomKey(room.area.basePosition);
            return npcGunslingTasks.Find(task => task.source == key);
        }
        /// <summary>
        /// Returns the first action of type T in state order, or null.
        /// </summary>
        private static T NpcGunslingAction<T>(PlayMakerFSM machine) where T : FsmStateAction {
            foreach (FsmState state in machine.Fsm.States) foreach (FsmStateAction action in state.Actions) if (action is T) return (T)action;
            return null;
        }
        /// <summary>
        /// NPCs whose last payment had an uncertain outcome. The prefix refuses further payments to
        /// them and refuses all payments once 256 are held.
        /// </summary>
        private readonly HashSet<UnityEngine.Object> npcUncertainGunPayments = new HashSet<UnityEngine.Object>();
        private readonly List<NpcGunslingTask> npcGunslingTasks = new List<NpcGunslingTask>();
#endregion
    }
}
