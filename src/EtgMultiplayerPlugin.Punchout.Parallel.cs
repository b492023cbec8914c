/*
 * Runs a co-op punchout session in which every connected slot fights its own local
 * PunchoutController at the same time, while the host gathers the results. The host starts a
 * session, broadcasts a start packet and sends it again each second until every participant has
 * reported. Clients build their own instance, send progress every half second, and send their
 * final report every second until a terminal packet arrives. The host folds all reports into
 * parallelPunchoutState and settles once all are done. It then broadcasts the terminal, applies
 * the team outcome, and queues the team's keys and rewards in a deferred ledger that is retried on
 * later ticks. The file also tears down the shared minigame view, authority and input locks.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Input-override key for locking and unlocking player input; the Set and Clear calls must
        /// pass the same string or the lock stays on.
        /// </summary>
        private const string MinigameInput = "etgm-minigame";
        /// <summary>
        /// Passed to ExpireTimedOut as the third argument, next to the 180-second limit, in the
        /// host branch of TickParallelPunchout.
        /// </summary>
        private const float ParallelPunchoutMaxWaitAfterFirstSeconds = 135f;

        MinigameOutcome minigamePendingOutcome = MinigameOutcome.None;
        MinigameOutcome parallelPunchoutPendingOutcome = MinigameOutcome.None;
        /// <summary>
        /// Goes up once per host session and skips 0 when it wraps (255 -&gt; 0 -&gt; 1), so 0 can
        /// keep meaning "no session" in every handler.
        /// </summary>
        byte parallelPunchoutSessionCounter;
        /// <summary>
        /// Start and terminal packets carrying this id are ignored, so copies that arrive after
        /// settlement cannot restart the session or apply it twice.
        /// </summary>
        byte parallelPunchoutSettledSessionId;
        /// <summary>
        /// Bit 0 is set when there is more than one participant; every peer turns its CoopCultist
        /// on or off from this bit.
        /// </summary>
        byte parallelPunchoutStartFlags;
        float parallelPunchoutStartResendTimer;
        /// <summary>
        /// Shared countdown: 0.5 s between progress or status sends, and 1 s between resends of a
        /// client's final report.
        /// </summary>
        float parallelPunchoutSyncTimer;
        ParallelPunchoutStatus parallelPunchoutLastStatus;
        bool parallelPunchoutPostFightSpawned;
        /// <summary>
        /// Kept so TickParallelPunchout can send the same final report again each second until a
        /// terminal for the session arrives.
        /// </summary>
        ParallelPunchoutReport parallelPunchoutClientFinalReport;
        static readonly MethodInfo PunchoutTeardownMethod;
        /// <summary>
        /// Four entries, zeroed whenever the host records a new terminal in
        /// SettleHostParallelPunchout.
        /// </summary>
        readonly float[] parallelPunchoutTerminalRetryAt = new float[4];
        /// <summary>
        /// Holds settled keys and rewards until they can be spawned; it outlives a session and is
        /// ticked before a new one starts.
        /// </summary>
        readonly DeferredRewardLedger parallelPunchoutRewardLedger = new DeferredRewardLedger();
        /// <summary>
        /// Last room seen by TickPendingParallelPunchoutLoot; when the room changes, the ledger
        /// wakes all of its entries.
        /// </summary>
        RoomHandler parallelPunchoutLastWakeRoom;
        /// <summary>
        /// Created once and reused, so each ledger tick gets the same delegate instance instead of
        /// converting the method group again.
        /// </summary>
        Func<DeferredRewardEntry, bool> parallelPunchoutDeliverDelegate;
        Action<string> parallelPunchoutLogDelegate;

        void ClearMinigameResult()
        {
            minigameResultTimer = 0f;
            if (minigameResultLabel != null)
                UnityEngine.Object.Destroy(minigameResultLabel.gameObject);
            minigameResultLabel = null;
        }
        /// <summary>
        /// Returns at once when there is no view. Otherwise it releases the camera and shows the
        /// client UI again before destroying the arena, sprites and HUD. Clearing the collection
        /// caches and minigameSourcePrefab makes the next view collect its source again.
        /// </summary>
        void DestroyPunchoutView()
        {
            if (minigameView == null) return;
            ReleasePunchoutCamera();
            SetPunchoutClientUiHidden(false);
            if (minigameView.arena != null) UnityEngine.Object.Destroy(minigameView.arena);
            if (minigameView.player.sprite != null) UnityEngine.Object.Destroy(minigameView.player.sprite.gameObject);
            if (minigameView.opponent.sprite != null) UnityEngine.Object.Destroy(minigameView.opponent.sprite.gameObject);
            if (minigameView.hud != null) UnityEngine.Object.Destroy(minigameView.hud.gameObject);
            minigameView = null;
            minigameCollections.Clear();
            minigameCollectionMap.Clear();
            minigameCollectionRefresh = 0f;
            minigameSourceCollected = false;
            minigameSourcePrefab = null;
        }
        /// <summary>
        /// With native true it also clears the result label and the parallel runtime, and unlocks
        /// input for every player. With native false only the local player's override is cleared
        /// and the parallel session state is kept.
        /// </summary>
        public void ClearMinigameAuthority(bool native)
        {
            minigamePunchout = null;
            minigameOpponent = null;
            DestroyPunchoutView();
            if (native)
            {
                ClearMinigameResult();
                ClearParallelPunchoutRuntime(true);
            }
            ClearMinigamePressed();
            minigameActionSlot = minigameActionRound = 0;
            minigameStateTimer = 0f; minigameTerminalSent = false; minigamePendingOutcome = MinigameOutcome.None;
            minigameAuthority.Clear();
            UnlockMinigameLocalPlayer();
            if (native) UnlockMinigamePlayers();
        }
        void ClearMinigamePressed()
        {
            for (int b = 0; b < minigamePressed.Length; b++) minigamePressed[b] = false;
        }
        /// <summary>
        /// Builds two bitmasks from slot numbers: all has every connected slot, and mask leaves out
        /// the controller. Example: connected {0,2,3} with controller 0 gives all=13 (0b1101) and
        /// mask=12 (0b1100).
        /// </summary>
        void RebuildMinigameSpectatorMask(byte[] connected)
        {
            byte mask = 0;
            byte all = 0;
            for (int b = 0; connected != null && b < connected.Length; b++)
            {
                all |= (byte)(1 << connected[b]);
                if (connected[b] != minigameAuthority.ControllerSlot) mask |= (byte)(1 << connected[b]);
            }
            // Changes only the two masks; kind, phase, controller and round are passed back
            // unchanged.
            minigameAuthority.Apply(minigameAuthority.Kind, minigameAuthority.Phase,
                minigameAuthority.ControllerSlot, mask, minigameAuthority.Round, all);
        }
        void LockMinigameLocalPlayer()
        {
            PlayerController p = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (p != null) p.SetInputOverride(MinigameInput);
        }
        void UnlockMinigameLocalPlayer()
        {
            PlayerController p = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (p != null) p.ClearInputOverride(MinigameInput);
        }
        void UnlockMinigamePlayers()
        {
            PlayerController[] players = GameManager.HasInstance ? GameManager.Instance.AllPlayers : null;
            if (players == null) return;
            for (int b = 0; b < players.Length; b++)
                if (players[b] != null) players[b].ClearInputOverride(MinigameInput);
        }
        /// <summary>
        /// Sets one bit for each connected co-op slot from 0 to 3; slots 0 and 2 give 5. The host
        /// uses it to drop participants who have left.
        /// </summary>
        byte ConnectedSlotMask()
        {
            byte mask = 0;
            for (byte b = 0; b <= 3; b++)
                if (CoopSlotConnected(b)) mask |= (byte)(1 << b);
            return mask;
        }

        /// <summary>
        /// Host entry point. It needs at least one connected slot. It allocates a session id, seeds
        /// the shared state, broadcasts the start, and then either plays locally or reports itself
        /// as aborted.
        /// </summary>
        void StartHostParallelPunchout(PunchoutController instance)
        {
            byte[] participants = ConnectedMinigameSlots();
            if (participants.Length == 0) return;
            // Leftover loot from an earlier session is ticked once, and the runtime is reset with
            // false before the new session overwrites the session fields.
            if (parallelPunchoutRewardLedger.PendingCount > 0)
            {
                LogBoth("PARALLEL-PUNCHOUT-LOOT-NEW-SESSION: retaining pending settled rewards count=" + parallelPunchoutRewardLedger.PendingCount);
                TickPendingParallelPunchoutLoot();
                ClearParallelPunchoutRuntime(false);
            }
            parallelPunchoutSessionCounter = (byte)(parallelPunchoutSessionCounter + 1);
            if (parallelPunchoutSessionCounter == 0) parallelPunchoutSessionCounter++;
            // If Begin refuses, the method returns before any field or packet changes, though the
            // counter has already moved on.
            if (!parallelPunchoutState.Begin(parallelPunchoutSessionCounter, participants, participants.Length))
                return;
            ClearMinigameResult();
            parallelPunchoutActiveSessionId = parallelPunchoutState.SessionId;
            parallelPunchoutSettledSessionId = 0;
            parallelPunchoutHasLastTerminal = false;
            parallelPunchoutPostFightSpawned = false;
            parallelPunchoutClientFinished = false;
            parallelPunchoutLocal = instance;
            parallelPunchoutPendingOutcome = MinigameOutcome.None;
            // Single-participant sessions leave the cultist off on every peer.
            parallelPunchoutStartFlags = participants.Length > 1 ? (byte)1 : (byte)0;
            parallelPunchoutStartResendTimer = 1f;
            parallelPunchoutSyncTimer = .5f;
            // Flags are host-authored so every client enables the matching instance.
            if (instance.CoopCultist != null)
                instance.CoopCultist.gameObject.SetActive(parallelPunchoutStartFlags != 0);
            // Held while the session runs and released only on settlement on both the host and the
            // client.
            SetParallelPunchoutPitfallHeld(true);
            BroadcastWorldPacket(MinigameAuthorityWire.BuildParallelStart(
                ++minigameSequence, WireRevision,
                parallelPunchoutActiveSessionId, parallelPunchoutState.ParticipantMask,
                parallelPunchoutStartFlags));
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController localPlayer = gm == null ? null : gm.PrimaryPlayer;
            // && binds tighter than ||, so a health check counts only when a healthHaver exists.
            bool downedLocal = localDowned || localPlayer == null ||
                localPlayer.IsGhost || localPlayer.healthHaver != null && localPlayer.healthHaver.IsDead;
            // A host that cannot play marks slot 0 as finished and skipped with Aborted, so
            // settlement never waits on it.
            if (downedLocal)
            {
                ClearParallelPunchoutLocalInstance();
                parallelPunchoutState.ApplyReport(0, parallelPunchoutActiveSessionId, true, true,
                    MinigameOutcome.Aborted, 0, 0, 0, null);
            }
            else SampleLocalParallelProgress(0, false, false, MinigameOutcome.None);
            BroadcastParallelPunchoutStatus();
        }

        /// <summary>
        /// Client side of the start. Resent copies of the active session and the already settled
        /// session are ignored, so the second-by-second resends cannot rebuild the local fight.
        /// </summary>
        void HandleParallelPunchoutStart(byte[] data)
        {
            byte session, participantMask, flags;
            MinigameAuthorityWire.ReadParallelStart(data, out session, out participantMask, out flags);
            if (session == 0 || session == parallelPunchoutActiveSessionId ||
                session == parallelPunchoutSettledSessionId) return;
            ClearMinigameResult();
            ClearParallelPunchoutLocalInstance();
            parallelPunchoutActiveSessionId = session;
            parallelPunchoutStartFlags = flags;
            parallelPunchoutPendingOutcome = MinigameOutcome.None;
            parallelPunchoutClientFinished = false;
            parallelPunchoutPostFightSpawned = false;
            parallelPunchoutSyncTimer = .5f;
            SetParallelPunchoutPitfallHeld(true);
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController player = gm == null ? null : gm.PrimaryPlayer;
            bool downed = localDowned || player == null || player.IsGhost ||
                player.healthHaver != null && player.healthHaver.IsDead;
            // When not downed, player is non-null, which means gm is non-null too, so gm can be
            // dereferenced here without a check.
            if (!downed)
            {
                if (gm.MainCameraController != null)
                {
                    gm.MainCameraController.SetZoomScaleImmediate(1f);
                    gm.MainCameraController.LockToRoom = false;
                }
                var metal = UnityEngine.Object.FindObjectOfType<MetalGearRatRoomController>();
                if (metal != null)
                {
                    metal.TransformToDestroyedRoom();
                    metal.EnablePitfalls(false);
                    WarpPlayerAroundRatRoom(player, metal.transform.position, mySlot);
                }
                // The source prefab is collected lazily on the first session that needs it.
                if (minigameSourcePrefab == null) CollectMinigameSourceCollections();
                if (minigameSourcePrefab != null)
                {
                    GameObject obj = UnityEngine.Object.Instantiate(minigameSourcePrefab);
                    PunchoutController client = obj == null ? null : obj.GetComponent<PunchoutController>();
                    if (client != null)
                    {
                        parallelPunchoutLocal = client;
                        client.Init();
                        if (client.CoopCultist != null)
                            client.CoopCultist.gameObject.SetActive((flags & 1) != 0);
                        // The first progress report is phase 0, full health and no keys. The
                        // return leaves the sync timer to drive later reports.
                        SendClientParallelProgress(0, 100, 0);
                        return;
                    }
                    // An instantiated object that has no PunchoutController is destroyed, and the
                    // method falls through to the aborted report below.
                    if (obj != null) UnityEngine.Object.Destroy(obj);
                }
            }
            // Publish a terminal participant report immediately so an incapacitated
            // player or a failed local instance cannot hang settlement.
            parallelPunchoutClientFinished = true;
            // Flags 3 here and Flags 1 for a played finish follow the host's own
            // finished-and-skipped self-report in StartHostParallelPunchout.
            parallelPunchoutClientFinalReport = new ParallelPunchoutReport
            {
                SessionId = session, Slot = mySlot, Flags = 3,
                Outcome = MinigameOutcome.Aborted, Phase = 0, HealthPct = 0, KeysDropped = 0
            };
            SendWorldPacket(MinigameAuthorityWire.BuildParallelReport(++minigameSequence,
                WireRevision, parallelPunchoutClientFinalReport),
                manualPeer);
            // From now on the tick sends this final report again each second.
            parallelPunchoutSyncTimer = 1f;
            UpdateParallelPunchoutWaitingHud(parallelPunchoutLastStatus);
        }

        /// <summary>
        /// Statuses from other sessions are dropped. The waiting HUD refreshes only once the local
        /// fight is over or was never created.
        /// </summary>
        void HandleParallelPunchoutStatus(byte[] data)
        {
            ParallelPunchoutStatus status = MinigameAuthorityWire.ReadParallelStatus(data);
            if (status.SessionId == 0 || status.SessionId != parallelPunchoutActiveSessionId) return;
            parallelPunchoutLastStatus = status;
            if (parallelPunchoutClientFinished || parallelPunchoutLocal == null)
                UpdateParallelPunchoutWaitingHud(status);
        }

        /// <summary>
        /// Settles the client. If the rewards cannot be localized, nothing is marked settled, so a
        /// later copy of the terminal can still be applied.
        /// </summary>
        void HandleParallelPunchoutTerminal(byte[] data)
        {
            ParallelPunchoutTerminal terminal = MinigameAuthorityWire.ReadParallelTerminal(data);
            if (terminal.SessionId == 0 || terminal.SessionId == parallelPunchoutSettledSessionId ||
                !TryLocalizePunchoutRewards(terminal.Rewards)) return;
            // The settled id is recorded before teardown, so repeated terminals stop at the check
            // above.
            parallelPunchoutSettledSessionId = terminal.SessionId;
            parallelPunchoutActiveSessionId = 0;
            parallelPunchoutClientFinished = false;
            ClearParallelPunchoutLocalInstance();
            SetParallelPunchoutPitfallHeld(false);
            HideParallelWaitingHud();
            ApplyParallelPunchoutTeamOutcome(terminal);
            ShowParallelMinigameResult(terminal);
        }

        /// <summary>
        /// The field is cleared before teardown, so code reached during teardown sees no active
        /// local instance. The teardown method is called by reflection only when it was resolved.
        /// </summary>
        void ClearParallelPunchoutLocalInstance()
        {
            if (parallelPunchoutLocal == null) return;
            PunchoutController instance = parallelPunchoutLocal;
            parallelPunchoutLocal = null;
            // Empty the opponent's drops before teardown so the native path cannot pay out again.
            if (instance.Opponent != null)
            {
                instance.Opponent.NumKeysDropped = 0;
                if (instance.Opponent.DroppedRewardIds != null) instance.Opponent.DroppedRewardIds.Clear();
            }
            if (PunchoutTeardownMethod != null) PunchoutTeardownMethod.Invoke(instance, null);
        }

        /// <summary>
        /// Records the finishing result of a local instance. An outcome still None becomes Aborted,
        /// keys are clamped to 0..6, and at most 8 reward ids are copied. The opponent's drops are
        /// then emptied so only the settlement path pays out. The host applies the result straight
        /// to slot 0, and a client sends it as its final report.
        /// </summary>
        void CaptureParallelLocalTeardown(PunchoutController instance)
        {
            MinigameOutcome authoritativeOutcome = parallelPunchoutPendingOutcome == MinigameOutcome.None ? MinigameOutcome.Aborted : parallelPunchoutPendingOutcome;
            byte phase = instance.Opponent != null ? ClampPhase(instance.Opponent.Phase) : (byte)0;
            byte health = instance.Player != null ? ClampHealthPct(instance.Player.Health) : (byte)0;
            byte keys = instance.Opponent != null ? (byte)Math.Min(6, Math.Max(0, instance.Opponent.NumKeysDropped)) : (byte)0;
            int[] rewards = instance.Opponent == null ? null : CopyPunchoutRewards(instance.Opponent.DroppedRewardIds, 8, IsClient);
            if (instance.Opponent != null)
            {
                instance.Opponent.NumKeysDropped = 0;
                if (instance.Opponent.DroppedRewardIds != null) instance.Opponent.DroppedRewardIds.Clear();
            }
            parallelPunchoutPendingOutcome = MinigameOutcome.None;
            SetParallelPunchoutPitfallHeld(true);
            if (!IsClient && hosting)
            {
                parallelPunchoutState.ApplyReport(0, parallelPunchoutActiveSessionId, true, false,
                    authoritativeOutcome, phase, health, keys, rewards);
                // Once everyone is done the broadcast is skipped, and the next
                // TickParallelPunchout settles the session.
                if (parallelPunchoutState.AllDone) return;
                BroadcastParallelPunchoutStatus();
                UpdateParallelPunchoutWaitingHud(parallelPunchoutLastStatus);
            }
            else
            {
                parallelPunchoutClientFinished = true;
                parallelPunchoutClientFinalReport = new ParallelPunchoutReport
                {
                    SessionId = parallelPunchoutActiveSessionId, Slot = mySlot,
                    Flags = 1,
                    Outcome = authoritativeOutcome, Phase = phase, HealthPct = health,
                    KeysDropped = keys, Rewards = rewards
                };
                SendWorldPacket(MinigameAuthorityWire.BuildParallelReport(++minigameSequence,
                    WireRevision, parallelPunchoutClientFinalReport),
                    manualPeer);
                parallelPunchoutSyncTimer = 1f;
                UpdateParallelPunchoutWaitingHud(parallelPunchoutLastStatus);
            }
        }

        /// <summary>
        /// On a client it only sends reports: the final report every second once finished, or live
        /// progress every half second. On the host it ticks pending loot, prunes disconnected
        /// slots, expires timeouts, resends the start, samples its own progress, and settles or
        /// broadcasts status.
        /// </summary>
        void TickParallelPunchout(float dt)
        {
            if (IsClient)
            {
                if (parallelPunchoutActiveSessionId == 0) return;
                parallelPunchoutSyncTimer -= dt;
                if (parallelPunchoutSyncTimer > 0f) return;
                if (parallelPunchoutClientFinished)
                {
                    parallelPunchoutSyncTimer = 1f;
                    SendWorldPacket(MinigameAuthorityWire.BuildParallelReport(++minigameSequence,
                        WireRevision, parallelPunchoutClientFinalReport),
                        manualPeer);
                    UpdateParallelPunchoutWaitingHud(parallelPunchoutLastStatus);
                    return;
                }
                if (parallelPunchoutLocal != null)
                {
                    parallelPunchoutSyncTimer = .5f;
                    byte phase = parallelPunchoutLocal.Opponent != null ? ClampPhase(parallelPunchoutLocal.Opponent.Phase) : (byte)0;
                    // Health falls back to 100 here when there is no player, while
                    // CaptureParallelLocalTeardown falls back to 0.
                    byte health = parallelPunchoutLocal.Player != null ? ClampHealthPct(parallelPunchoutLocal.Player.Health) : (byte)100;
                    byte keys = parallelPunchoutLocal.Opponent != null
                        ? (byte)Math.Min(6, Math.Max(0, parallelPunchoutLocal.Opponent.NumKeysDropped)) : (byte)0;
                    SendClientParallelProgress(phase, health, keys);
                }
                return;
            }
            if (!hosting) return;
            if (parallelPunchoutRewardLedger.PendingCount > 0) TickPendingParallelPunchoutLoot();
            if (!parallelPunchoutState.IsActive) return;
            // A participant who disconnects can never emit a terminal report.
            bool participantsChanged = parallelPunchoutState.PruneDisconnected(ConnectedSlotMask());
            // Finite guard for a peer that never returns a terminal report.
            bool timedOut = parallelPunchoutState.ExpireTimedOut(dt, 180f,
                ParallelPunchoutMaxWaitAfterFirstSeconds);
            // The start is resent while anyone has not reported, so a peer that missed the first
            // packet still joins.
            if (!parallelPunchoutState.AllReported)
            {
                parallelPunchoutStartResendTimer -= dt;
                if (parallelPunchoutStartResendTimer <= 0f)
                {
                    parallelPunchoutStartResendTimer = 1f;
                    BroadcastWorldPacket(MinigameAuthorityWire.BuildParallelStart(
                        ++minigameSequence, WireRevision,
                        parallelPunchoutActiveSessionId, parallelPunchoutState.ParticipantMask,
                        parallelPunchoutStartFlags));
                }
            }
            parallelPunchoutSyncTimer -= dt;
            // The host's own row is refreshed on the same expired timer that triggers the status
            // broadcast below, or at once when the roster changes or a timeout fires.
            if (parallelPunchoutLocal != null && (parallelPunchoutSyncTimer <= 0f ||
                participantsChanged || timedOut))
                SampleLocalParallelProgress(0, false, false, MinigameOutcome.None);
            // Settlement is checked before the status broadcast, so no status goes out once the
            // result is decided.
            if (parallelPunchoutState.AllDone)
            {
                SettleHostParallelPunchout();
                return;
            }
            // The timer is reset only here, so the sampling above and this broadcast both fire on
            // the same expiry.
            if (participantsChanged || timedOut || parallelPunchoutSyncTimer <= 0f)
            {
                parallelPunchoutSyncTimer = .5f;
                BroadcastParallelPunchoutStatus();
                if (parallelPunchoutLocal == null)
                    UpdateParallelPunchoutWaitingHud(parallelPunchoutLastStatus);
            }
        }

        /// <summary>
        /// Callers pass slot 0, the host's slot. Reward ids are never sampled here; they are taken
        /// only in CaptureParallelLocalTeardown.
        /// </summary>
        void SampleLocalParallelProgress(byte slot, bool finished, bool skipped, MinigameOutcome outcome)
        {
            if (parallelPunchoutLocal == null) return;
            byte phase = parallelPunchoutLocal.Opponent != null ? ClampPhase(parallelPunchoutLocal.Opponent.Phase) : (byte)0;
            byte health = parallelPunchoutLocal.Player != null ? ClampHealthPct(parallelPunchoutLocal.Player.Health) : (byte)100;
            byte keys = parallelPunchoutLocal.Opponent != null
                ? (byte)Math.Min(6, Math.Max(0, parallelPunchoutLocal.Opponent.NumKeysDropped)) : (byte)0;
            parallelPunchoutState.ApplyReport(slot, parallelPunchoutActiveSessionId, finished,
                skipped, outcome, phase, health, keys, null);
        }

        void SendClientParallelProgress(byte phase, byte healthPct, byte keys)
        {
            ParallelPunchoutReport report = new ParallelPunchoutReport
            {
                SessionId = parallelPunchoutActiveSessionId, Slot = mySlot,
                Phase = phase, HealthPct = healthPct, KeysDropped = keys
            };
            SendWorldPacket(MinigameAuthorityWire.BuildParallelReport(++minigameSequence,
                WireRevision, report), manualPeer);
        }

        /// <summary>
        /// Stores the status it sends, so the host's own waiting HUD shows the same data as the
        /// clients.
        /// </summary>
        void BroadcastParallelPunchoutStatus()
        {
            if (!parallelPunchoutState.IsActive) return;
            parallelPunchoutLastStatus = parallelPunchoutState.BuildStatus();
            BroadcastWorldPacket(MinigameAuthorityWire.BuildParallelStatus(++minigameSequence,
                WireRevision, parallelPunchoutLastStatus));
        }

        /// <summary>
        /// Entries tied to another floor are dropped first. Delivery then waits for unpaused time,
        /// and the ledger's Tick decides which entries are due.
        /// </summary>
        void TickPendingParallelPunchoutLoot()
        {
            if (parallelPunchoutRewardLedger.PendingCount == 0) return;
            if (parallelPunchoutLogDelegate == null) parallelPunchoutLogDelegate = LogParallelPunchoutDeferred;
            if (parallelPunchoutDeliverDelegate == null) parallelPunchoutDeliverDelegate = DeliverParallelPunchoutEntry;
            parallelPunchoutRewardLedger.AbandonOtherFloors(hostFloorCounter, "floor-exit", parallelPunchoutLogDelegate);
            if (parallelPunchoutRewardLedger.PendingCount == 0) return;
            // Pending loot waits while the game is paused.
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            // Reads as (gm != null && paused) || timeScale <= 0; either one stops delivery.
            if (gm != null && gm.IsPaused || Time.timeScale <= 0f) return;
            float unscaled = Time.unscaledTime;
            // A room change wakes the ledger; the first observed room only seeds the tracker.
            PlayerController localForRoom = gm == null ? null : gm.BestActivePlayer;
            RoomHandler roomNow = localForRoom == null ? null : localForRoom.CurrentRoom;
            // Example: the first room seen only sets the tracker. Moving from room A to room B
            // wakes every entry, so it retries on this tick and does not wait for its backoff.
            if (roomNow != null && !ReferenceEquals(roomNow, parallelPunchoutLastWakeRoom))
            {
                bool seeded = parallelPunchoutLastWakeRoom != null;
                parallelPunchoutLastWakeRoom = roomNow;
                if (seeded) parallelPunchoutRewardLedger.WakeAll(unscaled);
            }
            parallelPunchoutRewardLedger.Tick(hostFloorCounter, unscaled,
                parallelPunchoutDeliverDelegate, parallelPunchoutLogDelegate);
        }

        void LogParallelPunchoutDeferred(string message)
        {
            // Route every routine deferral observation through the same dual logger;
            // terminal settlement logs its initial miss separately as
            // PARALLEL-PUNCHOUT-LOOT-DEFERRED.
            LogBoth(message);
        }

        /// <summary>
        /// A null entry reports true so the ledger can drop it. An entry from another floor reports
        /// false and is never spawned on this floor.
        /// </summary>
        bool DeliverParallelPunchoutEntry(DeferredRewardEntry entry)
        {
            if (entry == null) return true;
            if (entry.floorGeneration != hostFloorCounter) return false;
            return SpawnParallelPunchoutLootEntry(entry);
        }

        /// <summary>
        /// Runs at most once per session. It computes and records the terminal, keeps a copy with
        /// copied rewards for resends, tears down the local fight, broadcasts the terminal, and
        /// then tries to spawn the loot at once, leaving it queued when that fails.
        /// </summary>
        void SettleHostParallelPunchout()
        {
            if (!hosting || !parallelPunchoutState.IsActive || parallelPunchoutState.IsSettled) return;
            ParallelPunchoutTerminal terminal = parallelPunchoutState.ComputeTerminal();
            parallelPunchoutState.MarkSettled();
            parallelPunchoutSettledSessionId = terminal.SessionId;
            parallelPunchoutActiveSessionId = 0;
            parallelPunchoutLastTerminal = terminal;
            // The copy for resends is separate from the list handed to the ledger below, so
            // changes to one never touch the other.
            parallelPunchoutLastTerminal.Rewards = CopyPunchoutRewards(terminal.Rewards, 8, true);
            Array.Clear(parallelPunchoutTerminalRetryAt, 0, parallelPunchoutTerminalRetryAt.Length);
            parallelPunchoutHasLastTerminal = true;
            ClearParallelPunchoutLocalInstance();
            SetParallelPunchoutPitfallHeld(false);
            HideParallelWaitingHud();
            ApplyParallelPunchoutTeamOutcome(terminal);
            BroadcastWorldPacket(MinigameAuthorityWire.BuildParallelTerminal(++minigameSequence,
                WireRevision, parallelPunchoutLastTerminal));
            ShowParallelMinigameResult(terminal);

            // Keys are capped at 6 and rewards at 8. The log shows the uncapped values, and a
            // settlement with nothing to drop returns before anything is queued.
            int keys = Math.Min((int)terminal.TeamKeys, 6);
            int rewardCount = terminal.Rewards == null ? 0 : Math.Min(terminal.Rewards.Length, 8);
            LogBoth("PARALLEL-PUNCHOUT-SETTLE outcome=" + (byte)terminal.TeamOutcome +
                " winner=" + terminal.WinnerSlot + " keys=" + terminal.TeamKeys +
                " winMask=" + terminal.WinMask + " rewards=" + (terminal.Rewards == null ? 0 : terminal.Rewards.Length));
            if (keys == 0 && rewardCount == 0) return;
            if (parallelPunchoutLogDelegate == null) parallelPunchoutLogDelegate = LogParallelPunchoutDeferred;
            float unscaled = Time.unscaledTime;
            DeferredRewardEntry entry = parallelPunchoutRewardLedger.Enqueue(
                hostFloorCounter, DeferredRewardSourceKind.ParallelPunchout, 0, terminal.SessionId,
                terminal.TeamKeys, CopyPunchoutRewards(terminal.Rewards, 8, false), unscaled, null,
                parallelPunchoutLogDelegate);
            bool delivered = false;
            // An exception while spawning is treated like an unresolved anchor, so the entry stays
            // queued and is not lost.
            try { delivered = SpawnParallelPunchoutLootEntry(entry); }
            catch (Exception error)
            {
                LogBoth("DEFERRED-REWARD-DELIVER-ERROR: kind=" + entry.sourceKind +
                    " floor=" + entry.floorGeneration + " session=" + entry.sessionId +
                    " error=" + error.Message);
                delivered = false;
            }
            if (delivered) parallelPunchoutRewardLedger.MarkSpawned(entry);
            else
            {
                // The first retry is 0.35 s later on the unscaled clock, and it is counted as one
                // attempt already made.
                entry.attempts = 1;
                entry.retryAt = unscaled + 0.35f;
                LogBoth("PARALLEL-PUNCHOUT-LOOT-DEFERRED: session=" + terminal.SessionId +
                    " anchor/floor unavailable; retrying in " + 0.35f + "s");
            }
        }

        bool parallelPunchoutLootPending { get { return parallelPunchoutRewardLedger.PendingCount > 0; } }

        /// <summary>
        /// The anchor is resolved once and cached on the entry, so retries drop loot in the same
        /// room. It tries the rat room controller first, then the best active player, with base =
        /// player position − (22.25, 14.5). Fails when there is no dungeon, no anchor source or no
        /// room.
        /// </summary>
        bool TryResolveParallelPunchoutAnchor(DeferredRewardEntry entry, out RoomHandler targetRoom,
            out Vector3 basePos, out Vector2 fallbackPos)
        {
            targetRoom = null; basePos = Vector3.zero; fallbackPos = Vector2.zero;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.Dungeon == null || gm.Dungeon.data == null) return false;
            PlayerController player = gm.BestActivePlayer;
            if (entry != null && entry.hasCachedAnchor && entry.cachedRoom != null)
            {
                targetRoom = entry.cachedRoom; basePos = entry.cachedBasePos;
            }
            else
            {
                MetalGearRatRoomController metal = UnityEngine.Object.FindObjectOfType<MetalGearRatRoomController>();
                if (metal != null)
                {
                    basePos = metal.transform.position;
                    targetRoom = basePos.GetAbsoluteRoom();
                }
                else
                {
                    if (player == null) return false;
                    basePos = player.transform.position - new Vector3(22.25f, 14.5f, 0f);
                    targetRoom = player.CurrentRoom;
                }
                if (targetRoom == null) return false;
                if (entry != null)
                {
                    entry.cachedRoom = targetRoom; entry.cachedBasePos = basePos; entry.hasCachedAnchor = true;
                }
            }
            // The fallback is the room's centre. Example: base (10,20) and size (30,40) give
            // (25,40). Without a room area it uses the player, and then base + (22.25, 14.5),
            // which undoes the player offset.
            if (targetRoom != null && targetRoom.area != null)
                fallbackPos = new Vector2(targetRoom.area.basePosition.x + targetRoom.area.dimensions.x * .5f,
                    targetRoom.area.basePosition.y + targetRoom.area.dimensions.y * .5f);
            else if (player != null) fallbackPos = player.transform.position;
            else fallbackPos = (Vector2)basePos + new Vector2(22.25f, 14.5f);
            return true;
        }

        /// <summary>
        /// Tries three times in order: the requested spot unoccupied, the requested spot occupied,
        /// then the fallback spot occupied. An occupied spot is accepted only if its cell's
        /// parentRoom is the target room. fallbackCount goes up only on the third kind of success.
        /// </summary>
        static bool ResolveParallelPunchoutDrop(RoomHandler targetRoom, Vector2 requested, Vector2 fallbackPos,
            out Vector2 resolved, ref int fallbackCount)
        {
            // First accept a real passable/unoccupied spot, then an occupied cell
            // that still belongs to the target room.
            if (GroundDropPosition.TryResolve(targetRoom, requested, false, out resolved))
                return true;
            // Reads GameManager.Instance directly; callers get here only after the anchor
            // resolved, which required a dungeon.
            DungeonData data = GameManager.Instance.Dungeon.data;
            if (GroundDropPosition.TryResolve(targetRoom, requested, true, out resolved) &&
                data[Mathf.FloorToInt(resolved.x), Mathf.FloorToInt(resolved.y)].parentRoom == targetRoom)
                return true;
            // Last room-local recovery around the fallback position.
            if (GroundDropPosition.TryResolve(targetRoom, fallbackPos, true, out resolved) &&
                data[Mathf.FloorToInt(resolved.x), Mathf.FloorToInt(resolved.y)].parentRoom == targetRoom)
            {
                fallbackCount++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Wraps the keys and rewards in a one-off entry that is not in the ledger and has no
        /// cached anchor, so the anchor is resolved afresh on each call.
        /// </summary>
        bool SpawnParallelPunchoutLoot(byte teamKeys, int[] rewards)
        {
            DeferredRewardEntry entry = new DeferredRewardEntry
            {
                floorGeneration = hostFloorCounter,
                sourceKind = DeferredRewardSourceKind.ParallelPunchout,
                teamKeys = teamKeys,
                rewardList = rewards
            };
            return SpawnParallelPunchoutLootEntry(entry);
        }
    }
}
