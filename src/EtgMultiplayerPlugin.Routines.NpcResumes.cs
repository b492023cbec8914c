/*
 * Wraps native game coroutines so co-op rules can stop them midway, and resumes or supervises NPC
 * and ending activity on the host or after client recovery. The doctor and shrine wrappers
 * register a lease, check session and authority conditions before each native MoveNext, and in a
 * finally block dispose the native enumerator and close the lease. The chest carry routine swaps
 * the item's chest list and spawn player around each native step. The Winchester resume waits out
 * recovery blocking, and the ending watchdog forces a victory settlement when credits finish with
 * no settlement started.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Net.Sockets;
using Dungeonator;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using HarmonyLib;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
        private static IEnumerator ObserveDoctorWaitPosition(
            EtgMultiplayerPlugin plugin,
            IEnumerator native,
            SmashTentController tent,
            PlayerController player) {
            LocalDoctorActionLease lease = new LocalDoctorActionLease { tent = tent, player = player, isSmash = false };
            // The lease is registered before the first step so it is visible while the native
            // coroutine runs; the finally block passes it to CloseLocalDoctorLease whether the
            // loop ended by abort, closure, completion or disposal of this wrapper.
            plugin.localDoctorLeases.Add(lease);
            try {
                while (true) {
                    // Checked before every step, so a lease closed elsewhere stops the native
                    // coroutine before it advances again.
                    if (lease.closed) {
                        break;
                    }
                    bool tentActive = tent != null && tent.gameObject.activeInHierarchy;
                    // localAuthored is false once this plugin is no longer the static Instance,
                    // even if the player could still use the NPC.
                    bool localAuthored = ReferenceEquals(Instance, plugin) && plugin.CanUseLocalNpc(player);
                    // A nonzero localBossBoardingKey is what marks client context here.
                    bool clientContext = plugin.localBossBoardingKey != 0;
                    if (NpcCoopRules.ShouldAbortDoctorSmash(
                        plugin.sessionStarted,
                        localAuthored,
                        clientContext,
                        tentActive,
                        false)) {
                        break;
                    }
                    // MoveNext runs only after the checks, so an abort leaves the native coroutine
                    // at its last yield instead of advancing it; completed is set only when it
                    // runs to its end.
                    if (!native.MoveNext()) {
                        lease.completed = true;
                        break;
                    }
                    yield return native.Current;
                }
            } finally {
                // Disposing lets the native coroutine run its own cleanup when it is stopped
                // early.
                if (native is IDisposable disposable) {
                    disposable.Dispose();
                }
                plugin.CloseLocalDoctorLease(lease);
            }
        }

        private static IEnumerator ObserveLocalShrineConversation(
            EtgMultiplayerPlugin plugin,
            IEnumerator native,
            MonoBehaviour shrine,
            PlayerController interactor,
            Transform talkPoint,
            FieldInfo useCountField,
            FieldInfo parentRoomField,
            bool restoreOnAbort) {
            LocalShrineConversationLease lease = new LocalShrineConversationLease {
                shrine = shrine, interactor = interactor, talkPoint = talkPoint,
                useCountField = useCountField, parentRoomField = parentRoomField, restoreOnAbort = restoreOnAbort
            };
            plugin.localShrineLeases.Add(lease);
            bool restore = false;
            try {
                while (true) {
                    if (lease.closed) { break; }
                    bool shrineUsable = shrine != null && shrine.gameObject.activeInHierarchy;
                    bool localAuthored = ReferenceEquals(Instance, plugin) && plugin.CanUseLocalNpc(interactor);
                    bool clientContext = plugin.localBossBoardingKey != 0;
                    if (NpcCoopRules.ShouldAbortShrineConversation(plugin.sessionStarted, localAuthored, clientContext, shrineUsable)) {
                        // Restore is requested only when the shrine is still active in the
                        // hierarchy at abort time; the lease also carries restoreOnAbort for
                        // CloseLocalShrineLease.
                        restore = shrineUsable;
                        break;
                    }
                    // activeLocalShrineLease is static and points at this lease only while the
                    // native step runs, so code reached from inside that step can tell which
                    // conversation it belongs to; the prior value is put back even if MoveNext
                    // throws.
                    LocalShrineConversationLease prior = activeLocalShrineLease;
                    activeLocalShrineLease = lease;
                    bool moved;
                    try { moved = native.MoveNext(); } finally { activeLocalShrineLease = prior; }
                    if (moved) {
                        // The UI root and bar generation are captured once, on the first step
                        // where the conversation bar is showing; a capturedBarGen of zero means
                        // nothing has been captured yet.
                        if (lease.capturedBarGen == 0L && GameUIRoot.HasInstance && GameUIRoot.Instance != null
                            && GameUIRoot.Instance.DisplayingConversationBar) {
                            lease.ui = GameUIRoot.Instance;
                            lease.capturedBarGen = plugin.conversationBarGeneration;
                        }
                        yield return native.Current;
                        continue;
                    }
                    lease.completed = true;
                    break;
                }
            } finally {
                if (native is IDisposable disposable) { disposable.Dispose(); }
                plugin.CloseLocalShrineLease(lease, restore);
            }
        }

        private IEnumerator RunNpcPersonalChestCarry(ChestTeleporterItem item, List<CachedChestData> personal) {
            IEnumerator chestLaunch = (IEnumerator)NpcPersonalChestLaunch.Invoke(item, null);
            try {
                while (true) {
                    // Each step re-reads the shared list and drops personal chests no longer in
                    // it, so chests taken elsewhere are not launched.
                    List<CachedChestData> shared = ChestCarryChestos(item);
                    personal.RemoveAll(chest => !shared.Contains(chest));
                    if (personal.Count == 0) { yield break; }
                    // Snapshot of the personal chests before the step, used afterwards to see
                    // which ones the step consumed.
                    CachedChestData[] expected = personal.ToArray();
                    PlayerController priorPlayer = npcPersonalSpawnPlayer;
                    // During the step the item sees only the personal list and the spawn player is
                    // the NPC service player; both are restored in the finally even if MoveNext
                    // throws.
                    chestCarryChestosField.SetValue(item, personal);
                    npcPersonalSpawnPlayer = NpcPersonalServicePlayer(GameManager.Instance.PrimaryPlayer);
                    bool moved;
                    try { moved = chestLaunch.MoveNext(); }
                    finally { npcPersonalSpawnPlayer = priorPlayer; chestCarryChestosField.SetValue(item, shared); }
                    // Chests the step removed from the personal list are removed from the shared
                    // list too. Example: personal {A, B}, the step launches A and removes it, so
                    // shared loses A and keeps B.
                    foreach (CachedChestData chest in expected) {
                        if (!personal.Contains(chest)) { shared.Remove(chest); }
                    }
                    if (!moved) { yield break; }
                    yield return chestLaunch.Current;
                }
            } finally {
                if (chestLaunch is IDisposable disposable) { disposable.Dispose(); }
                if (item != null) {
                    // The carry-spawning flag on the item is cleared however the routine ends.
                    NpcPersonalCarrySpawning.SetValue(item, false);
                }
            }
        }

        private IEnumerator ResumeNpcWinchesterGame(NpcWinchesterGame game) {
            // Nothing is reinstalled while client recovery is blocked.
            while (ClientRecoveryBlocked) {
                yield return null;
            }
            if (game.controller == null) {
                yield break;
            }
            InstallNpcWinchesterMachine(game);
            if (game.rewardChest != null && game.rewardChest.resumePresentation
                && game.rewardChest.chest != null) {
                // The flag is cleared before PresentItem starts, so one resume starts the
                // presentation only once.
                game.rewardChest.resumePresentation = false;
                Chest presentedChest = game.rewardChest.chest;
                presentedChest.StartCoroutine((IEnumerator)AccessTools.Method(typeof(Chest), "PresentItem")
                    .Invoke(presentedChest, null));
            }
            yield return ResumeNpcWinchesterShots(game);
            if (game.phase == NpcWinchesterPhase.Waiting && !game.controller.Completed) {
                // The wait ends when the last projectile is gone or the countdown reaches zero;
                // the countdown only drops while recovery is not blocked. Example: 0.5 with 0.2 s
                // frames goes 0.3, 0.1, 0.
                while (game.lastProjectile && game.lastProjectile.gameObject && game.waitingRemaining > 0f) {
                    if (!ClientRecoveryBlocked) {
                        game.waitingRemaining = Mathf.Max(0f, game.waitingRemaining - BraveTime.DeltaTime);
                    }
                    yield return null;
                }
                while (ClientRecoveryBlocked) yield return null;
                // Completed is checked again because the game may have finished during the wait.
                if (!game.controller.Completed) {
                    game.controller.DoHandleReward();
                }
                yield break;
            }
            // Phases other than Waiting and Reward need no further resume work.
            if (game.phase != NpcWinchesterPhase.Reward) {
                yield break;
            }
            yield return ResumeNpcWinchesterReward(game);
        }

        private static IEnumerator ResumeNpcWinchesterShots(NpcWinchesterGame game) {
            if (game != null) {
                foreach (NpcWinchesterShot shot in game.shotsInFlight) {
                    if (shot.projectile && shot.projectile.gameObject) {
                        shot.projectile.gameObject.SetActive(true);
                    }
                }
            }
            yield break;
        }

        private IEnumerator HostEndingSettlementWatchdogCR(int floorAtStart, uint epochAtStart) {
            try {
                float credits = 0f;
                // Stage one allows up to 15 unscaled seconds for the time tube credits to start;
                // if they never start, it moves straight to the final grace period.
                while (credits < 15f && !TimeTubeCreditsController.IsTimeTubing) {
                    if (!sessionStarted || IsClient
                        || hostFloorCounter != floorAtStart || sessionEpoch != epochAtStart
                        || hostSequentialPastTransitioning || hostSequentialPastQueue.Count > 0) {
                        yield break;
                    }
                    credits += Time.unscaledDeltaTime;
                    yield return null;
                }
                // Stage two waits out the credits with no time limit while the same abort checks
                // hold.
                while (TimeTubeCreditsController.IsTimeTubing) {
                    if (!sessionStarted || IsClient
                        || hostFloorCounter != floorAtStart || sessionEpoch != epochAtStart
                        || hostSequentialPastTransitioning || hostSequentialPastQueue.Count > 0) {
                        yield break;
                    }
                    yield return null;
                }
                float complete = 0f;
                while (complete < 30f) {
                    // The final 30 second grace also ends early when a settlement is already
                    // pending, finalized or requested, so the watchdog forces one only if nothing
                    // else did.
                    if (!sessionStarted || IsClient
                        || hostFloorCounter != floorAtStart || sessionEpoch != epochAtStart
                        || settlementPending || settlementFinalized
                        || victorySettlementRequested || hostSequentialPastTransitioning
                        || hostSequentialPastQueue.Count > 0) {
                        yield break;
                    }
                    complete += Time.unscaledDeltaTime;
                    yield return null;
                }
                // Conditions are checked again because the grace loop exits on time alone.
                if (sessionStarted && !IsClient
                    && hostFloorCounter == floorAtStart && sessionEpoch == epochAtStart
                    && !settlementPending && !settlementFinalized
                    && !victorySettlementRequested && !hostSequentialPastTransitioning
                    && hostSequentialPastQueue.Count == 0) {
                    LogBoth("ENDING-WATCHDOG: forcing victory settlement after Lich/Past credits completed.");
                    PublishHostVictoryOutcome();
                    RequestVictorySettlement(2, false);
                }
            } finally {
                // The active flag is cleared on every exit, including early yield breaks and
                // disposal of the coroutine.
                hostEndingWatchdogActive = false;
            }
        }
    }
}
