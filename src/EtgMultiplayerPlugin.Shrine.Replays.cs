/*
 * Replays host-accepted shrine outcomes and state changes, runs the per-frame shrine tick, and
 * reroutes Beholster shrine flag reads and writes through the plugin's donation ledger. Relay
 * packets and EnqueueShrineReplay attach ShrineReplayEntry records to a key-owned
 * ShrineAcceptedState and queue them. TickShrines expires or resends pending local uses, runs
 * deferred shrine effects, and drains queued replays. On the host it also re-broadcasts the
 * Beholster recipe and spent shrine states. Nearly every step re-checks a captured ShrineLease
 * with ShrineLeaseCurrent and abandons the work once it stops matching. Reentrancy flags and
 * shrineNativeInvocation keep the tick, drain and deferred-effect loops from nesting inside each
 * other or inside a native shrine call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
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
        /// Acts only when TryShrineHostLease yields a lease and the packet decodes under
        /// WireRevision with decision 12; any other packet is dropped without a reply.
        /// </summary>
        void HandleShrineUseRelayPacket(byte[] data)
        {
            ShrineLease lease;
            ShrineUseFields use;
            if (!TryShrineHostLease(out lease) || !ShrineRules.ReadUse(data, WireRevision, out use)
                || use.decision != 12) return;
            // Update or create the key-owned replay from the newest lease.
            ShrineTransactionKey key = new ShrineTransactionKey(use.shrineId, use.senderSlot,
                use.requesterBinding, use.txn);
            // A key seen for the first time gets a new accepted state recorded as Granted,
            // carrying the packet's chest flags and the current lease.
            ShrineAcceptedState exact;
            if (!acceptedShrineStates.TryGetValue(key, out exact))
            {
                // The accepted-state table is capped at 4096 keys; once full, unseen keys are
                // ignored rather than evicting older ones.
                if (acceptedShrineStates.Count >= 4096) return;
                exact = NewShrineAcceptedState(key, use.chest.stateFlags, lease,
                    ShrineVerdict.Granted);
                acceptedShrineStates.Add(key, exact);
            }
            // A key keeps the flags it was first accepted with, so a later packet for the same key
            // with different flags is ignored.
            if (exact.flags != use.chest.stateFlags) return;
            // A repeated relay for a key never builds a second entry. A finished replay only
            // re-notes completion, and an unfinished one is reopened, renewed and queued again.
            if (exact.outcomeReplay != null)
            {
                if (exact.outcomeReplay.done) NoteShrineReplayDone(exact.outcomeReplay);
                else QueueShrineReplay(RenewShrineReplay(
                    ReopenShrineReplay(exact.outcomeReplay)));
                return;
            }
            // The new entry is a spawn (outcome) replay. On clients, ReplayShrineOutcome uses its
            // chestResult both to find the room and to spawn the chest.
            ShrineReplayEntry entry = new ShrineReplayEntry();
            entry.key = key;
            entry.shrineId = key.shrineId;
            entry.txn = key.txn;
            entry.accepted = exact;
            entry.stateFlags = exact.flags;
            entry.lease = lease;
            entry.spawn = true;
            entry.outcome = (ShrineOutcome)ShrineRules.OutcomeOf(use.flags);
            entry.cell = new IntVector2((int)use.x, (int)use.y);
            entry.chestResult = use.chest;
            entry.queuedAt = Time.unscaledTime;
            // The entry is linked to the accepted state before it is queued, so the next duplicate
            // packet takes the branch above.
            exact.outcomeReplay = entry;
            QueueShrineReplay(entry);
        }

        /// <summary>
        /// Returns false when the lease is stale, the key has no accepted state, the flags differ
        /// from the accepted ones, or the settlement identity no longer matches. Each accepted
        /// state holds at most one spawn replay (outcomeReplay) and one state replay (stateReplay).
        /// </summary>
        bool EnqueueShrineReplay(ShrineTransactionKey key, byte stateFlags, bool spawn, IntVector2 cell,
            ShrineOutcome outcome, ShrineLease lease)
        {
            if (!ShrineLeaseCurrent(lease)) return false;
            ShrineAcceptedState exact;
            if (!TryAcceptedShrineState(key, out exact) || exact.flags != stateFlags
                || !ShrineSettlementIdentityCurrent(exact.lease, lease)) return false;
            ShrineReplayEntry active = spawn ? exact.outcomeReplay : exact.stateReplay;
            if (active != null)
            {
                // A second request for an existing replay must name the same outcome and cell; a
                // conflicting request is refused rather than overwriting the first.
                if (active.outcome != outcome || active.cell.x != cell.x || active.cell.y != cell.y)
                    return false;
                if (active.done) NoteShrineReplayDone(active);
                else
                {
                    // The existing entry is reused; the result reports the entry's failed flag as
                    // it stands after it was reopened and requeued.
                    QueueShrineReplay(RenewShrineReplay(ReopenShrineReplay(active)));
                    return !active.failed;
                }
                return true;
            }
            ShrineReplayEntry entry = new ShrineReplayEntry();
            entry.key = key;
            entry.lease = lease;
            entry.accepted = exact;
            entry.shrineId = key.shrineId;
            entry.stateFlags = stateFlags;
            entry.txn = key.txn;
            entry.spawn = spawn;
            entry.cell = cell;
            entry.outcome = outcome;
            entry.queuedAt = Time.unscaledTime;
            // The spawn flag decides which of the two slots on the accepted state owns the new
            // entry.
            if (spawn) exact.outcomeReplay = entry; else exact.stateReplay = entry;
            QueueShrineReplay(entry);
            return true;
        }

        /// <summary>
        /// Does nothing while a drain is already running or a native shrine call is in progress.
        /// With a budget of 1, at most one due entry with a current lease is replayed per call.
        /// Entries that are not due or whose lease is stale leave the list, with queued cleared,
        /// without using the budget.
        /// </summary>
        void DrainShrineReplays()
        {
            if (shrineReplayActive || shrineNativeInvocation != null) return;
            shrineReplayActive = true;
            try
            {
                RefillShrineReplays();
                int budget = 1;
                while (budget > 0 && pendingShrineReplays.Count > 0)
                {
                    ShrineReplayEntry entry = pendingShrineReplays[0];
                    pendingShrineReplays.RemoveAt(0);
                    entry.queued = false;
                    if (!ShrineReplayDue(entry) || !ShrineLeaseCurrent(entry.lease)) continue;
                    --budget;
                    try
                    {
                        bool result = entry.spawn ? ReplayShrineOutcome(entry) : ApplyShrineStateReplay(entry);
                        // Success counts only if the lease is still current after the replay call
                        // returns, not just when it started.
                        entry.done = result && ShrineLeaseCurrent(entry.lease);
                        // An entry that reached its attempt stage and did not finish is marked
                        // failed for good; one that never got that far stays retryable.
                        if (entry.done) NoteShrineReplayDone(entry);
                        else if (entry.attempted) entry.failed = true;
                    }
                    catch (Exception exception)
                    {
                        // An exception marks the entry failed only if it had already been
                        // attempted, mirroring the non-exception path.
                        entry.failed = entry.attempted;
                        LogBoth("Shrine replay failed: " + exception.Message);
                    }
                    // Backoff applies only to entries that never reached an attempt: delays run
                    // 0.25, 0.5, 1, 2, 2… seconds, doubling and capped at 2.
                    if (!entry.done && !entry.failed && !entry.attempted)
                    {
                        entry.retryDelay = entry.retryDelay == 0f ? 0.25f
                            : Math.Min(2f, entry.retryDelay * 2f);
                        entry.nextAttemptAt = Time.unscaledTime + entry.retryDelay;
                    }
                }
                RefillShrineReplays();
            }
            finally
            {
                // Cleared in finally so an exception cannot leave the drain locked out for later
                // ticks.
                shrineReplayActive = false;
            }
        }

        /// <summary>
        /// Finds the local pending use by transaction, then requires matching shrine id, slot,
        /// binding and a committed request. A spawn replay marks the relay received and a state
        /// replay marks the state applied. The pending use is removed once its effect is done, its
        /// state is applied, and the relay has arrived if one was expected.
        /// </summary>
        void NoteShrineReplayDone(ShrineReplayEntry entry)
        {
            PendingShrineInteraction pending;
            if (!pendingShrineUses.TryGetValue(entry.key.txn, out pending)
                || !PendingShrineCurrent(pending) || pending.shrineId != entry.key.shrineId
                || pending.lease.localSlot != entry.key.slot
                || pending.lease.localBinding != entry.key.binding || !pending.committed) return;
            if (entry.spawn) pending.relayReceived = true; else pending.stateApplied = true;
            if (pending.effectDone && pending.stateApplied && (!pending.expectRelay || pending.relayReceived))
                RemovePendingShrine(pending, false);
        }

        /// <summary>
        /// Mirrors a consumed or donated shrine state onto the local shrine object, capturing a
        /// lease now when none is passed. Returns false if the lease goes stale at any checkpoint
        /// along the way.
        /// </summary>
        bool ApplyShrineConsumedLocally(int shrineId, byte stateFlags, Component exactShrine = null,
            ShrineLease lease = null, bool mirrorDonation = true)
        {
            if (lease == null) lease = CaptureShrineLease(null);
            if (!ShrineLeaseCurrent(lease)) return false;
            // ReferenceEquals skips Unity's overloaded null test, so a passed shrine is used even
            // if destroyed; the Unity == null check that follows then rejects destroyed or missing
            // shrines.
            Component shrine = object.ReferenceEquals(exactShrine, null)
                ? FindShrine(shrineId) : exactShrine;
            if (shrine == null || ShrineIdOf(shrine) != shrineId) return false;
            // Because && binds tighter than ||, the donation is mirrored only when mirrorDonation
            // is set, but the lease is re-checked either way.
            if (mirrorDonation && !ApplyShrineDonation(stateFlags) || !ShrineLeaseCurrent(lease))
                return false;
            BeholsterShrineController beholster = shrine as BeholsterShrineController;
            // With bit 128 clear, only the donation is mirrored, a Beholster refreshes its
            // sprites, and the method returns true without consuming the shrine.
            if (beholster != null && mirrorDonation && (stateFlags & 128) == 0)
                InvokeNoArg(beholster, typeof(BeholsterShrineController), "UpdateSpriteVisibility");
            if ((stateFlags & 128) == 0) return true;
            try
            {
                // Types are tried in order: advanced, plain, challenge, then Beholster. Each
                // branch sets the use count to 100 and calls the type's own private methods
                // through reflection.
                AdvancedShrineController advanced = shrine as AdvancedShrineController;
                if (advanced != null)
                {
                    advanced.CanBeReused = false;
                    SetShrineUseCount(advanced, 100);
                    InvokeNoArg(advanced, typeof(AdvancedShrineController), "GetRidOfMinimapIcon");
                    return ShrineLeaseCurrent(lease);
                }
                ShrineController plain = shrine as ShrineController;
                if (plain != null)
                {
                    SetShrineUseCount(plain, 100);
                    InvokeNoArg(plain, typeof(ShrineController), "GetRidOfMinimapIcon");
                    if (!ShrineLeaseCurrent(lease)) return false;
                    // If the reflected parent-room field is unavailable or holds no room,
                    // deregistration is skipped and the result depends only on the lease.
                    RoomHandler parent = ShrineParentRoomField != null ? ShrineParentRoomField.GetValue(plain) as RoomHandler : null;
                    if (parent != null) parent.DeregisterInteractable(plain);
                    return ShrineLeaseCurrent(lease);
                }
                ChallengeShrineController challenge = shrine as ChallengeShrineController;
                if (challenge != null)
                {
                    SetShrineUseCount(challenge, 100);
                    InvokeNoArg(challenge, typeof(ChallengeShrineController), "GetRidOfMinimapIcon");
                    if (!ShrineLeaseCurrent(lease)) return false;
                    RoomHandler parent = ChallengeParentRoomField != null
                        ? ChallengeParentRoomField.GetValue(challenge) as RoomHandler : null;
                    if (parent != null) parent.DeregisterInteractable(challenge);
                    return ShrineLeaseCurrent(lease);
                }
                // A Beholster runs its completion-visuals coroutine only when mirroring donations;
                // any other shrine type falls through to the final lease check.
                if (beholster != null)
                {
                    SetShrineUseCount(beholster, 100);
                    if (mirrorDonation)
                    {
                        IEnumerator completion = (IEnumerator)AccessTools.Method(typeof(BeholsterShrineController),
                            "HandleShrineCompletionVisuals").Invoke(beholster, null);
                        beholster.StartCoroutine(completion);
                    }
                }
                return ShrineLeaseCurrent(lease);
            }
            catch (Exception exception) { LogBoth("Shrine consume replay failed: " + exception.Message); }
            return false;
        }

        /// <summary>
        /// Looks up a parameterless method by name and does nothing if none exists; an exception
        /// thrown inside the target reaches the caller wrapped by reflection.
        /// </summary>
        static void InvokeNoArg(object target, Type type, string method)
        {
            MethodInfo info = AccessTools.Method(type, method, Type.EmptyTypes);
            if (info != null) info.Invoke(target, null);
        }

        /// <summary>
        /// Slots outside 1..6, including 0, carry no donation and count as success. A missing
        /// GameStatsManager counts as failure, so the caller reports the shrine as not applied.
        /// </summary>
        bool ApplyShrineDonation(byte stateFlags)
        {
            byte slot = ShrineRules.StateDonationSlotOf(stateFlags);
            if (slot < 1 || slot > 6) return true;
            if (!GameStatsManager.HasInstance) return false;
            try
            {
                GameStatsManager.Instance.SetFlag(BeholsterFlagForSlot(slot), true);
                ++shrineDonationsMirrored;
                return true;
            }
            catch (Exception exception) { LogBoth("Beholster flag mirror failed: " + exception.Message); }
            return false;
        }

        // Contiguous 60001..60006 game flags, one per donation slot.
        static GungeonFlags BeholsterFlagForSlot(byte slot) { switch (slot)
        { case 1: return (GungeonFlags)60001;
          case 2: return (GungeonFlags)60002;
          case 3: return (GungeonFlags)60003;
          case 4: return (GungeonFlags)60004;
          case 5: return (GungeonFlags)60005;
          // Any slot other than 1 to 5, including 0, maps to the last flag; the callers here keep
          // slots within 1..6.
          default: return (GungeonFlags)60006; } }

        /// <summary>
        /// Restores checkpoint meta first, so a restored non-zero revision blocks reseeding. After
        /// that, only a host with revision 0 seeds the donation mask from the game's flags, once.
        /// </summary>
        void InitializeBeholsterRecipe()
        {
            ApplyRestoredShrineMeta();
            if (IsClient || shrineLedger.beholsterDonationRevision != 0
                || !GameStatsManager.HasInstance) return;
            for (byte slot = 1; slot <= 6; ++slot)
                if (GameStatsManager.Instance.m_flags.Contains(BeholsterFlagForSlot(slot)))
                    shrineLedger.beholsterDonationMask |= (byte)(1 << slot - 1);
            shrineLedger.beholsterDonationRevision = 1;
            beholsterVisualsDirty = true;
        }

        /// <summary>
        /// Harmony prefix: returning true lets the original method run. When authority is on and
        /// the recipe revision is still 0, it forces a false result and skips the original.
        /// </summary>
        public static bool BeholsterRecipeReadyPrefix(ref bool __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.ShrineAuthorityOn()) return true;
            plugin.InitializeBeholsterRecipe();
            if (plugin.shrineLedger.beholsterDonationRevision != 0) return true;
            __result = false; return false;
        }

        /// <summary>
        /// Replaces GetFlag inside the patched shrine code. The mask comes from this shrine's
        /// completion mask, else from the active native invocation's mask when it targets this same
        /// shrine, else from the ledger mask.
        /// </summary>
        public static bool BeholsterReadFlag(GameStatsManager stats, GungeonFlags flag,
            BeholsterShrineController shrine)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.ShrineAuthorityOn()) return stats.GetFlag(flag);
            plugin.InitializeBeholsterRecipe();
            byte mask;
            if (!plugin.beholsterCompletionMasks.TryGetValue(shrine, out mask))
            {
                ShrineNativeInvocation invocation = plugin.shrineNativeInvocation;
                mask = invocation != null && object.ReferenceEquals(invocation.shrine, shrine)
                    ? invocation.donationMask : plugin.shrineLedger.beholsterDonationMask;
            }
            // The bit index is the flag's offset from the slot-1 flag: flag 60004 tests bit 3,
            // value 8.
            return ((mask & (1 << ((int)flag - (int)BeholsterFlagForSlot(1)))) != 0);
        }

        public static void BeholsterCompletionPostfix(BeholsterShrineController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || !plugin.ShrineAuthorityOn()) return;
            // After completion, all six bits are set for this shrine, so its reads report every
            // slot donated until flag writes clear them.
            plugin.beholsterCompletionMasks[__instance] = 0x3F;
            InvokeNoArg(__instance, typeof(BeholsterShrineController), "UpdateSpriteVisibility");
        }

        /// <summary>
        /// Replaces SetFlag in the completion routine. The real game flag is still written; then,
        /// only if this shrine has a completion mask, the flag's bit is cleared whatever value was
        /// written.
        /// </summary>
        public static void BeholsterClearFlag(GameStatsManager stats, GungeonFlags flag, bool value,
            BeholsterShrineController shrine)
        {
            stats.SetFlag(flag, value);
            EtgMultiplayerPlugin plugin = Instance;
            byte mask;
            if (plugin != null && plugin.beholsterCompletionMasks.TryGetValue(shrine, out mask))
                plugin.beholsterCompletionMasks[shrine] = (byte)(mask
                    & ~(1 << ((int)flag - (int)BeholsterFlagForSlot(1))));
        }

        // Reroutes the shrine's flag reads and the completion routine's flag writes
        // through the plugin, passing the owning shrine along.
        public static IEnumerable<CodeInstruction> BeholsterFlagTranspiler(
            IEnumerable<CodeInstruction> original, MethodBase __originalMethod)
        {
            // Completion is true when the patched method lives on a type other than the shrine
            // controller. The shrine instance is then read from that type's first instance field
            // of shrine type.
            bool completion = (__originalMethod.DeclaringType !=
                typeof(BeholsterShrineController));
            MethodInfo native = AccessTools.Method(typeof(GameStatsManager),
                completion ? "SetFlag" : "GetFlag");
            MethodInfo replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin),
                completion ? "BeholsterClearFlag" : "BeholsterReadFlag");
            FieldInfo owner = completion
                ? Array.Find(__originalMethod.DeclaringType.GetFields(BindingFlags.Instance |
                    BindingFlags.Public | BindingFlags.NonPublic),
                @field => @field.FieldType == typeof(BeholsterShrineController)) : null;
            foreach (CodeInstruction instruction in original)
            {
                // Each instruction is copied, so the original enumeration is not modified.
                CodeInstruction copy = new CodeInstruction(instruction);
                if (Equals(copy.operand, native) && (copy.opcode == OpCodes.Call
                    || copy.opcode == OpCodes.Callvirt))
                {
                    // Labels move to the inserted load so any jump to the call now lands before
                    // the extra argument is pushed, keeping the stack balanced. The shrine, or the
                    // owner field's value, becomes the replacement's last argument after the flag
                    // (and value) already on the stack.
                    CodeInstruction load = new CodeInstruction(OpCodes.Ldarg_0);
                    load.labels.AddRange(copy.labels);
                    copy.labels.Clear(); yield return load;
                    if (completion) yield return new CodeInstruction(OpCodes.Ldfld, owner);
                    // Callvirt becomes Call because the replacement is static.
                    copy.opcode = OpCodes.Call; copy.operand = replacement;
                }
                yield return copy;
            }
        }

        /// <summary>
        /// On clients the target is checked only if the accepted state bound one. On the host the
        /// target must be current and the state replay must have finished without failing, so a
        /// chest is spawned only after the state was applied.
        /// </summary>
        bool ReplayShrineOutcome(ShrineReplayEntry entry)
        {
            if (entry.outcome == ShrineOutcome.None) return false;
            if (IsClient && entry.accepted.targetBound && !ShrineReplayTargetCurrent(entry))
                return false;
            if (!IsClient && (!ShrineReplayTargetCurrent(entry) || !entry.accepted.stateDone
                || entry.accepted.stateFailed)) return false;
            ShrineReplayEntry existing;
            // A key already replayed counts as a dedup. It reports success only if that earlier
            // replay finished with the same outcome and cell.
            if (replayedShrineOutcomes.TryGetValue(entry.key, out existing))
            {
                ++shrineRelaysDeduped;
                return existing.done && existing.outcome == entry.outcome
                    && existing.cell.x == entry.cell.x && existing.cell.y == entry.cell.y;
            }
            // Refuses new work when 4096 outcomes are recorded or a native shrine call is running;
            // the entry stays unattempted and so can be retried.
            if (replayedShrineOutcomes.Count >= 4096
                || shrineNativeInvocation != null) return false;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.RewardManager == null) return false;
            RoomHandler room = Vector3Extensions.GetAbsoluteRoom(IsClient
                ? new Vector2(entry.chestResult.x, entry.chestResult.y)
                : (Vector2)entry.cell);
            if (room == null) return false;
            // The entry is marked attempted and recorded before spawning. A failure or exception
            // after this point is therefore permanent: a later replay of the key hits the dedup
            // branch and gets false because the entry is not done.
            entry.attempted = true;
            replayedShrineOutcomes.Add(entry.key, entry);
            try
            {
                Chest chest = IsClient ? SpawnShrineChestResult(entry.chestResult, room)
                    : AuthorShrineChestResult(entry);
                if (chest == null || !ShrineLeaseCurrent(entry.lease)) { entry.failed = true; return false; }
                if (room != null)
                {
                    chest.RegisterChestOnMinimap(room);
                    if (!ShrineLeaseCurrent(entry.lease)) { entry.failed = true; return false; }
                }
                entry.done = true;
                ++shrineRelaysApplied;
                return true;
            }
            catch (Exception exception)
            {
                entry.failed = true;
                LogBoth("Shrine outcome replay quarantined: " + exception.Message);
            }
            return false;
        }

        /// <summary>
        /// Acts only on a held conversation whose effect has not started and whose lock was not yet
        /// released. lockReleased is set before the remaining checks, so a use with a live
        /// conversation or stale held state is marked released without releasing the lock.
        /// </summary>
        void RollbackLocalShrine(PendingShrineInteraction pending)
        {
            if (pending == null || pending.effectStarted || pending.lockReleased
                || !pending.conversationHeld || pending.shrine == null
                || !ShrineNativeContextCurrent(pending.lease)) return;
            pending.lockReleased = true;
            if (pending.conversation != null) return;
            if (!ShrineHeldStateCurrent(pending)) return;
            ++shrineRollbacks;
            try { ReleaseShrineConversationLock(pending.shrine); }
            catch (Exception exception) { LogBoth("Shrine rollback failed: " + exception.Message); }
        }

        /// <summary>
        /// Runs once per frame. The floor is tracked before the authority check, so context changes
        /// retire work even when authority is off; the finally block clears the reentry flag on
        /// every early return.
        /// </summary>
        void TickShrines(float dt)
        {
            if (shrineTickActive) return; // A nested/reentrant Update never doubles work
            shrineTickActive = true;
            try
            {
            // Resets the per-tick delivery budget that the delivery code spends later in this
            // tick.
            shrineDeliveryBudget = 4;
            TrackShrineFloor();
            if (!ShrineAuthorityOn()) return;
            InitializeBeholsterRecipe();
            RestoreShrineSettlements();
            if (!IsClient && hosting) TickHostShrineUses();
            float now = Time.unscaledTime;
            if (pendingShrineUses.Count > 0)
            {
                List<PendingShrineInteraction> active =
                    new List<PendingShrineInteraction>(pendingShrineUses.Values);
                foreach (PendingShrineInteraction pending in active)
                {
                    if (!PendingShrineCurrent(pending))
                    {
                        RemovePendingShrine(pending, true);
                        continue;
                    }
                    if (pending.admitting || pending.conversation != null) continue;
                    if (pending.effectStarted && !pending.effectDone && !pending.failed) continue;
                    // An unstarted request expires after 5 seconds, or at once if its first-send
                    // time lies in the future: sent at 10 and seen at 15.2, it is cancelled and
                    // rolled back.
                    if (!pending.effectStarted && !pending.cancelled && !pending.failed
                        && (now < pending.firstSentAt || now - pending.firstSentAt >= 5f))
                    {
                        ++shrineRequestsExpired;
                        pending.cancelled = true;
                        RollbackLocalShrine(pending);
                        // The pending use is checked again after the rollback before asking the
                        // host for the outcome.
                        if (PendingShrineCurrent(pending)) RequestShrineOutcome(pending);
                        continue;
                    }
                    // Granted uses that are not settlement-only are queued for their local effect,
                    // which RunDeferredShrineEffects runs within its budget.
                    if (pending.granted && !pending.failed && !pending.cancelled
                        && !pending.settlementOnly)
                        pending.effectQueued = true;
                }
                RunDeferredShrineEffects();
                // The snapshot is rebuilt after the deferred effects ran, so the send pass sees
                // the dictionary as it now stands.
                active = new List<PendingShrineInteraction>(pendingShrineUses.Values);
                // Sorting by next retry time gives the four sends per tick to the requests that
                // have waited longest.
                active.Sort(delegate(PendingShrineInteraction left, PendingShrineInteraction right)
                { return left.nextRetryAt.CompareTo(right.nextRetryAt); });
                int sendBudget = 4;
                foreach (PendingShrineInteraction pending in active)
                {
                    if (sendBudget == 0) break;
                    if (!PendingShrineCurrent(pending) || pending.admitting
                        || pending.conversation != null || pending.packet == null
                        || now < pending.nextRetryAt) continue;
                    --sendBudget;
                    // Resends happen every 0.35 seconds; the attempt is counted and rescheduled
                    // even if the send throws.
                    pending.nextRetryAt = now + 0.35f;
                    ++pending.attempts;
                    try { TrySendWorldPacketToPeer(pending.packet, pending.lease.host); ++shrineRequestsSent; }
                    catch (Exception exception) { LogBoth("Shrine send deferred: " + exception.Message); }
                }
            }
            DrainShrineReplays();
            if (!IsClient && hosting) RefreshShrineChestDeliveries();
            // Set when the recipe is seeded; every Beholster in the scene refreshes its sprites
            // once, and then the flag is cleared.
            if (beholsterVisualsDirty)
            {
                beholsterVisualsDirty = false;
                BeholsterShrineController[] beholsters = UnityEngine.Object.FindObjectsOfType<BeholsterShrineController>();
                for (int b = 0; b < beholsters.Length; ++b)
                    InvokeNoArg(beholsters[b], typeof(BeholsterShrineController), "UpdateSpriteVisibility");
            }
            if (!IsClient && hosting)
            {
                // Once seeded, the host re-sends the recipe every 3 seconds under an all-zero
                // shrine, slot and transaction key with its own binding.
                if (shrineLedger.beholsterDonationRevision != 0 && now >= beholsterRecipeSendAt)
                {
                    beholsterRecipeSendAt = now + 3f;
                    byte[] recipe = ShrineRules.BuildState(WireRevision, 0, 0,
                        ShrineVerdict.Recipe, 0, 0, 0, LocalOriginBinding(),
                        shrineLedger.beholsterDonationMask,
                        shrineLedger.beholsterDonationRevision,
                        shrineLedger.beholsterCompletedRevision);
                    RetainShrineDelivery(new ShrineTransactionKey(0, 0, LocalOriginBinding(), 0),
                        CaptureShrineLease(null), recipe, null, new PeerHandle(), true);
                }
                RepeatSpentShrineStates();
                FlushShrineDeliveries();
            }
            // Logs readiness only while the stored time is not positive; storing the current time
            // then suppresses later logs.
            if (shrineReadyLogged <= 0f)
            {
                shrineReadyLogged = now;
                LogBoth("Shrine authority ready | " + shrineLedger.Describe());
            }
            }
            finally
            {
                shrineTickActive = false;
            }
        }

        /// <summary>
        /// Runs at most two queued effects per call, and none while a native call, a replay drain
        /// or another deferred pass is active.
        /// </summary>
        void RunDeferredShrineEffects()
        {
            if (pendingShrineUses.Count == 0 || shrineNativeInvocation != null
                || shrineReplayActive || shrineDeferredActive) return;
            shrineDeferredActive = true;
            try
            {
                int budget = 2;
                List<PendingShrineInteraction> active = new List<PendingShrineInteraction>(pendingShrineUses.Values);
                foreach (PendingShrineInteraction pending in active)
                {
                    if (budget == 0) break;
                    if (!PendingShrineCurrent(pending) || pending.admitting || pending.conversation != null
                        || !pending.granted || !pending.effectQueued
                        || pending.effectStarted || pending.effectDone || pending.failed
                        || pending.cancelled) continue;
                    --budget;
                    RunDeferredShrineEffect(pending);
                }
            }
            finally
            {
                shrineDeferredActive = false;
            }
        }

        /// <summary>
        /// Re-validates the shrine, the player, the held state and, when payment is required, that
        /// the payment gun is still the current gun; any mismatch cancels, rolls back and reports
        /// to the host.
        /// </summary>
        bool RunDeferredShrineEffect(PendingShrineInteraction pending)
        {
            if (!PendingShrineCurrent(pending)) return false;
            Component shrine = pending.shrine;
            if (shrine == null || pending.player == null || ShrineIdOf(shrine) != pending.shrineId
                || !ShrineHeldStateCurrent(pending)
                || pending.requiresPaymentGun && !object.ReferenceEquals(pending.paymentGun,
                    pending.player.CurrentGun))
            {
                ++shrineEffectsSkipped;
                pending.cancelled = true;
                RollbackLocalShrine(pending);
                if (PendingShrineCurrent(pending)) RequestShrineOutcome(pending);
                return false;
            }
            ShrineKind kind = ShrineRules.Classify(ShrineMarkersOf(shrine));
            ShrineRule rule = ShrineRules.RuleOf(kind);
            // When the host executes the rule or rolled the result, no native effect runs here;
            // once committed, the use is marked started and done.
            if (rule.hostExecutes || pending.hostRoll)
            {
                if (!pending.committed) return false;
                pending.effectStarted = true; pending.effectDone = true;
                return true;
            }
            bool localGate;
            try
            {
                localGate = ShrineLocalGateFailed(shrine, pending.player);
                if (!PendingShrineCurrent(pending)) return false;
                // The same checks repeat after the local gate call, and a gate failure is handled
                // as a cancellation.
                if (localGate || shrine == null || ShrineIdOf(shrine) != pending.shrineId
                    || !ShrineHeldStateCurrent(pending)
                    || pending.requiresPaymentGun && !object.ReferenceEquals(pending.paymentGun, pending.player.CurrentGun))
                {
                    pending.cancelled = true;
                    RollbackLocalShrine(pending);
                    if (PendingShrineCurrent(pending)) RequestShrineOutcome(pending);
                    return false;
                }
            }
            catch (Exception exception)
            {
                pending.cancelled = true;
                RollbackLocalShrine(pending);
                if (PendingShrineCurrent(pending)) RequestShrineOutcome(pending);
                LogBoth("Shrine deferred admission rejected: " + exception.Message);
                return false;
            }
            // The effect method is looked up on the shrine's runtime type with a single
            // PlayerController parameter; a shrine without one is cancelled.
            MethodInfo method = AccessTools.Method(shrine.GetType(), "DoShrineEffect", new Type[] { typeof(PlayerController) });
            if (method == null)
            {
                pending.cancelled = true;
                RollbackLocalShrine(pending);
                if (PendingShrineCurrent(pending)) RequestShrineOutcome(pending);
                return false;
            }
            pending.effectStarted = true;
            ShrineOutcome outcome; IntVector2 cell; bool stateChanged;
            bool ok = InvokeReservedShrineNative(shrine, pending.player, pending.lease, false,
                rule.worldObjectBenefit, out outcome, out cell, out stateChanged,
                pending.donationMask);
            if (!PendingShrineCurrent(pending)) return false;
            if (!ok) { pending.failed = true; RequestShrineOutcome(pending); return false; }
            // A state change during the native call resets effectStarted and treats the use as
            // cancelled rather than failed, so it is rolled back instead of quarantined.
            if (stateChanged)
            {
                // A lifecycle boundary is not an effect failure.
                pending.effectStarted = false; pending.cancelled = true;
                RollbackLocalShrine(pending);
                if (PendingShrineCurrent(pending)) RequestShrineOutcome(pending);
                return false;
            }
            // An exception while advancing the conversation marks the use failed without a
            // rollback, because the effect already ran.
            try { AdvanceDeferredShrineConversation(pending); }
            catch (Exception exception)
            {
                pending.failed = true;
                LogBoth("Shrine continuation quarantined: " + exception.Message);
                if (PendingShrineCurrent(pending)) RequestShrineOutcome(pending);
                return false;
            }
            if (!PendingShrineCurrent(pending)) return false;
            pending.outcome = outcome;
            pending.outcomeCell = cell;
            // A relay is expected only when the effect produced an outcome; NoteShrineReplayDone
            // waits for it before removing the pending use.
            pending.expectRelay = outcome != ShrineOutcome.None;
            pending.effectDone = true;
            ++shrineEffectsRun;
            RequestShrineOutcome(pending);
            return true;
        }

        /// <summary>
        /// Re-broadcasts spent shrine states round-robin: at most two per tick, and each id at most
        /// once every 3 seconds.
        /// </summary>
        void RepeatSpentShrineStates()
        {
            if (shrineLedger.SpentCount == 0) return;
            ShrineLease lease = CaptureShrineLease(null);
            if (!ShrineLeaseCurrent(lease)) return;
            float now = Time.unscaledTime;
            List<int> spent = new List<int>();
            shrineLedger.CopySpentIds(spent);
            int sends = Math.Min(2, spent.Count);
            while (sends-- > 0)
            {
                if (!ShrineLeaseCurrent(lease)) return;
                // The cursor persists across ticks and wraps when the list shrinks. With spent ids
                // [a, b, c] and the cursor at 2, c is sent, then a.
                if (shrineSpentRepeatCursor >= spent.Count) shrineSpentRepeatCursor = 0;
                int instanceId = spent[shrineSpentRepeatCursor++];
                float repeatAt;
                if (spentShrineRepeatAt.TryGetValue(instanceId, out repeatAt) && now < repeatAt) continue;
                ShrineTransactionKey key; byte shrineKind;
                if (!shrineLedger.TrySpent(instanceId, out key, out shrineKind)) continue;
                spentShrineRepeatAt[instanceId] = now + 3f;
                byte[] state = ShrineRules.BuildState(WireRevision, 0, instanceId, ShrineVerdict.Spent,
                    ShrineRepeatTxn, (byte)key.slot, shrineKind, key.binding,
                    shrineLedger.beholsterDonationMask, shrineLedger.beholsterDonationRevision,
                    shrineLedger.beholsterCompletedRevision);
                // Repeats use the fixed repeat transaction, so every resend of a shrine shares one
                // delivery key.
                ShrineTransactionKey repeatKey = new ShrineTransactionKey(instanceId, key.slot,
                    key.binding, ShrineRepeatTxn);
                RetainShrineDelivery(repeatKey, lease, state, null, new PeerHandle(), true);
            }
        }

        /// <summary>
        /// Compares the stored context with a fresh capture. A changed wire, epoch, client or start
        /// flag retires work as a replaced epoch, and a moved native context also sets the second
        /// flag; any other field change retires with both flags false.
        /// </summary>
        void TrackShrineFloor()
        {
            ShrineLease previous = shrineContext;
            ShrineLease now = CaptureShrineLease(null);
            if (previous != null)
            {
                bool replacedEpoch = previous.wire != now.wire || previous.epoch != now.epoch
                    || previous.client != now.client || previous.started != now.started;
                bool nativeMoved = !ShrineNativeContextCurrent(previous);
                bool changed = previous.enabled != now.enabled || previous.hosting != now.hosting
                    || previous.transportReady != now.transportReady
                    || previous.recoveryBlocked != now.recoveryBlocked
                    || previous.localBinding != now.localBinding
                    || previous.localSlot != now.localSlot
                    || previous.localParticipant != now.localParticipant
                    || !object.ReferenceEquals(previous.localPlayer, now.localPlayer)
                    || !previous.host.Equals(now.host)
                    || !object.ReferenceEquals(previous.hostPeer, now.hostPeer)
                    || previous.hostGeneration != now.hostGeneration
                    || previous.hostBinding != now.hostBinding
                    || previous.hostParticipant != now.hostParticipant
                    || previous.hostTransportBinding != now.hostTransportBinding
                    || previous.hostTransportParticipant != now.hostTransportParticipant
                    || !object.ReferenceEquals(previous.hostIdentity, now.hostIdentity)
                    || previous.hostIdentityGeneration != now.hostIdentityGeneration;
                if (replacedEpoch || nativeMoved || changed)
                {
                    RetireShrineWork(replacedEpoch, replacedEpoch || nativeMoved);
                }
            }
            // The lease is captured again after retirement rather than reusing the earlier
            // capture.
            shrineContext = CaptureShrineLease(null);
            shrineFloorDungeon = shrineContext.dungeon;
        }

        /// <summary>
        /// Installs checkpoint shrine meta once per checkpoint context object, compared by
        /// reference.
        /// </summary>
        void ApplyRestoredShrineMeta()
        {
            CheckpointNativeContext context = checkpointGenerationContext;
            if (context == null || object.ReferenceEquals(context, shrineAppliedContext)) return;
            shrineAppliedContext = context;
            InstallShrineMetaFromCheckpoint(context.shrine);
        }

        /// <summary>
        /// Seeds the recipe first, so a host's captured meta includes the mask read from existing
        /// game flags.
        /// </summary>
        ShrineMeta ShrineMetaForCheckpoint()
        {
            InitializeBeholsterRecipe();
            return shrineLedger.CaptureMeta();
        }
    }
}
