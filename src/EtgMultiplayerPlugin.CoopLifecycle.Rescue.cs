/*
 * Runs the cooperative down, rescue and revive cycle, with the host as the authority. Each peer's
 * TickLocalRescueInput sends a rescue pulse while interact is held near a downed teammate. The
 * host checks pulses in AcceptRescuePulse, builds progress in TickHostRescues, commits in
 * CommitCoopRevival and publishes every slot in a 256-byte packet from BuildCoopLifePacket.
 * Clients check and adopt those records in HandleCoopLife, and ApplyLocalCoopRevival then acts on
 * the local slot's record. TickCoopLifecycle is the per-frame entry that calls these in order; it
 * also detects team wipes. A transpiler stops the interact press from reaching pickups while a
 * rescue target is in reach.
 */
using Dungeonator;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using InControl;
using UnityEngine;
using Random = UnityEngine.Random;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private const int BossRewardChestPacketSize = 50;
        private const int CoinGrantAckPacketSize = 51;

        private IEnumerator bossRevival;
        /// <summary>
        /// Revision of the last accepted life packet; hasCoopLifeRevision lets the first packet
        /// through whatever its value.
        /// </summary>
        private uint receivedCoopLifeRevision;
        private bool hasCoopLifeRevision;
        /// <summary>
        /// Incremented before each rescue pulse is sent, so the first pulse carries 1 and the
        /// receiver can reject sequence 0.
        /// </summary>
        private uint localRescueSequence;
        private float rescueSendTimer;
        private float coopLifeSendTimer;
        /// <summary>
        /// Counts successful local revives; it is only incremented and logged here.
        /// </summary>
        private long coopReviveCameraFeedback;
        private long coopReviveRetries;
        private long coopLifeStaleSlots;
        private long coopWipeStateReleases;
        private bool victorySettlementRequested;
        /// <summary>
        /// Continuous time the team has been seen wiped; any frame without a wipe resets it.
        /// </summary>
        private float wipeHoldSeconds;
        private bool settlementVisibleTrace;
        private bool settlementVisible;
        private bool nativeDeathPageOwnsSettlement;
        private byte[] finalSettlementPacket;
        private byte terminalSettlementPhase;
        /// <summary>
        /// Last accepted pulse sequence per rescuer slot, used to drop duplicate and out-of-order
        /// pulses.
        /// </summary>
        private readonly Dictionary<int, uint> rescueSequences = new Dictionary<int, uint>();
        /// <summary>
        /// Target of the previously sent pulse. After the target is lost, one more pulse goes out
        /// carrying 255, and then sending stops.
        /// </summary>
        private int localRescueTarget;
        private string coopWipeVerdictSnapshot;
        private readonly ReconnectWait reconnectWait = new ReconnectWait();

        private void ApplyLocalCoopRevival()
        {
            // Nothing happens while a gun-soul reset or a reconnect wait is active, or while the
            // player is up, settled or has no vitals.
            if (gunSoulReset != null || reconnectWait.Slot != 0) { return; }
            if (!localDowned || settlementFinalized || !LocalVitalsReady()) { return; }
            // A hero sacrifice for the current identity and death on the current floor
            // runs its own routine while the player is still down.
            CoopLife sac;
            // The sacrifice record must match this participant, this death count and the floor
            // this peer is on. Clients use myFloor and the host uses hostFloorCounter. Otherwise
            // the ordinary receipt checks below apply.
            if (coopLives.TryGetValue(mySlot, out sac)
                && sac.revival == CoopRevivalKind.HeroSacrifice
                && sac.identity == participantId
                && sac.deaths == localVitals.deaths
                && sac.reviveFloor == (IsClient ? myFloor : hostFloorCounter))
            {
                // The null check on heroSacrificeRoutine keeps a second coroutine from starting on
                // later ticks; the return always skips the ordinary paths.
                if (sac.downed && heroSacrificeRoutine == null) { heroSacrificePlayer = GameManager.Instance.PrimaryPlayer; heroSacrificeRoutine = RunHeroSacrifice(heroSacrificePlayer); StartCoroutine(heroSacrificeRoutine); }
                return;
            }
            CoopLife rev;
            // A usable receipt is for this identity and is no longer downed. Its phase is 4, 5 or
            // 0. Its death count and revived-death count both equal the local death count, which
            // must be above zero, and its floor matches. This stops an old receipt from reviving a
            // newer death.
            if (!coopLives.TryGetValue(mySlot, out rev) || rev.identity != participantId || rev.downed
                || (rev.phase != 4 && rev.phase != 5
                    && rev.phase != 0)
                || localVitals.deaths <= 0 || rev.deaths != localVitals.deaths
                || rev.revivedDeaths != localVitals.deaths
                || rev.reviveFloor != (IsClient ? myFloor : hostFloorCounter))
            {
                return;
            }
            if (rev.revival == CoopRevivalKind.FriendshipCookie)
            {
                // Each special revival kind is guarded by its own in-progress player reference, so
                // a repeated receipt on later ticks starts only one coroutine per kind.
                if (cookieRevivingPlayer != null) { return; }
                cookieRevivingPlayer = GameManager.Instance.PrimaryPlayer;
                cookieRevival = RunCookieRevival(cookieRevivingPlayer);
                StartCoroutine(cookieRevival);
                return;
            }
            if (rev.revival == CoopRevivalKind.Chest || rev.revival == CoopRevivalKind.ChestImmediate)
            {
                if (chestRevivingPlayer != null) { return; }
                chestRevivingPlayer = GameManager.Instance.PrimaryPlayer;
                // The final argument is true only for Chest and false for ChestImmediate.
                chestRevival = RunChestRevival(chestRevivingPlayer, rev.anchor,
                    rev.revival == CoopRevivalKind.Chest);
                StartCoroutine(chestRevival);
                return;
            }
            if (rev.revival == CoopRevivalKind.Boss)
            {
                if (bossRevivingPlayer != null) { return; }
                bossRevivingPlayer = GameManager.Instance.PrimaryPlayer;
                bossRevival = RunBossRevival(bossRevivingPlayer);
                StartCoroutine(bossRevival);
                return;
            }
            var wasDown = localDowned;
            var player = GameManager.Instance.PrimaryPlayer;
            // Every death reason except 8 moves the player to the revival anchor and
            // resets the player's room references to the anchor's room.
            if (rev.reason != 8)
            {
                // The offset is taken from the hitbox center, not the transform, so the hitbox
                // center lands on the anchor. Reinitialize re-syncs the rigidbody to the moved
                // transform.
                UnityEngine.Vector2 delta = rev.anchor - player.specRigidbody.GetUnitCenter(ColliderType.HitBox);
                player.transform.position += (UnityEngine.Vector3)delta;
                player.specRigidbody.Reinitialize();
                var anchorRoom = rev.anchor.GetAbsoluteRoom();
                // The private room and exit fields are set by reflection so the game's room
                // tracking names the anchor's room, rather than the room where the player fell or
                // an exit they were in.
                HarmonyLib.AccessTools.Field(typeof(PlayerController), "m_currentRoom").SetValue(player, anchorRoom);
                HarmonyLib.AccessTools.Field(typeof(PlayerController), "m_roomBeforeExit").SetValue(player, anchorRoom);
                HarmonyLib.AccessTools.Field(typeof(PlayerController), "m_previousExitLinkedRoom").SetValue(player, null);
                HarmonyLib.AccessTools.Field(typeof(PlayerController), "m_inExitLastFrame").SetValue(player, false);
                player.InExitCell = false;
                player.CurrentExitCell = null;
            }
            RestoreCoopPlayer(true);
            if (localDowned)
            {
                // The restore did not take; it is retried on later ticks.
                if (coopReviveRetries++ % 30 == 0)
                {
                    LogBoth("Player REVIVE-PENDING slot=" + mySlot + " death=" + localVitals.deaths
                        + " paused=" + GameManager.Instance.IsPaused + " retries=" + coopReviveRetries);
                }
                return;
            }
            // Reason 8 goes straight to phase 0 with no recovery window. Any other reason enters
            // local phase 5, which UpdateLocalRecovery clears.
            localLifePhase = rev.reason == 8 ? (byte)0 : (byte)5;
            localRecoveryStart = rev.reason == 8 ? 0f : UnityEngine.Time.unscaledTime;
            ++coopReviveCameraFeedback;
            BeginRevivalTraversalTrace();
            LogBoth("Player REVIVED slot=" + mySlot + " death=" + localVitals.deaths
                + " phase=Recovering receiptPhase=" + rev.phase
                + " receiptRevision=" + rev.lifeRevision + " receiptFloor=" + rev.reviveFloor
                + " cameraFeedback=" + coopReviveCameraFeedback + (wasDown ? "" : " (already up)"));
        }

        private void UpdateLocalRecovery()
        {
            // Phase 5 is set by ApplyLocalCoopRevival. The phase returns to 0 once 0.75 s of
            // unscaled time has passed and the check below passes.
            if (localLifePhase != 5) { return; }
            var player = GameManager.Instance != null ? GameManager.Instance.PrimaryPlayer : null;
            // Minimum grace time plus a vulnerable frame.
            var grace = UnityEngine.Time.unscaledTime - localRecoveryStart >= 0.75f;
            // Despite its name, this check passes when the player or its health component is
            // missing. It also passes when the player is vulnerable and not on an invulnerability
            // animation frame.
            var invulnerable = player == null || player.healthHaver == null
                || (player.healthHaver.IsVulnerable && (player.spriteAnimator == null
                    || !player.spriteAnimator.QueryInvulnerabilityFrame()));
            if (!grace || !invulnerable) { return; }
            localLifePhase = 0;
            LogBoth("Player RECOVERED slot=" + mySlot + " death=" + localVitals.deaths + " phase=Alive");
        }

        private static bool RescueInRange(UnityEngine.Vector2 rescuer, UnityEngine.Vector2 target, float radius)
        {
            // Non-finite coordinates or a radius that is zero or less always fail. Squared
            // distance is compared, so a radius of 2.5 accepts a squared distance up to 6.25.
            return IsFinite(rescuer.x) && IsFinite(rescuer.y) && IsFinite(target.x) && IsFinite(target.y)
                && IsFinite(radius) && radius > 0f && (rescuer - target).sqrMagnitude <= radius * radius;
        }

        private bool RescueActionHeld(PlayerController player)
        {
            // True only while the interact action is held down, not just on the frame it was
            // pressed.
            var input = BraveInput.GetInstanceForPlayer(player.PlayerIDX);
            return input != null && input.ActiveActions != null
                && input.ActiveActions.InteractAction.IsPressed;
        }

        private int FindLocalRescueTarget(PlayerController player)
        {
            // Returns -1 unless the local primary player is up and has full, normal input. It must
            // also not be dodge rolling, no settlement or panel may be active, the game must not
            // be paused, and interact must be held.
            if (!LocalVitalsReady() || player != GameManager.Instance.PrimaryPlayer || localDowned
                || settlementPending || settlementFinalized || GameManager.Instance.IsPaused || panelOpen
                || settlementVisible || player.CurrentInputState != PlayerInputState.AllInput
                || player.IsInputOverridden || player.IsDodgeRolling || !RescueActionHeld(player))
            {
                return -1;
            }
            int target = -1;
            // 6.25 is 2.5 squared, so the in-range test below already bounds candidates. Because
            // the comparison is <=, the later slot wins a tie in distance.
            float best = 6.25f;
            UnityEngine.Vector2 anchor;
            var center = player.specRigidbody.GetUnitCenter(ColliderType.HitBox);
            foreach (var pair in coopLives)
            {
                // A candidate must be another slot that is downed. Its identity must be set and
                // match the slot's current participant, it must have an anchor, and that anchor
                // must lie in the player's current room within 2.5 units.
                if (pair.Key == mySlot || !pair.Value.downed || pair.Value.identity == Guid.Empty
                    || pair.Value.identity != ParticipantForSlot(pair.Key) || !TryCoopAnchor(pair.Key, out anchor)
                    || anchor.GetAbsoluteRoom() != player.CurrentRoom || !RescueInRange(center, anchor, 2.5f))
                {
                    continue;
                }
                float distance = (anchor - center).sqrMagnitude;
                if (distance <= best) { best = distance; target = pair.Key; }
            }
            return target;
        }

        // The interact press counts for pickups only when no rescue target is in reach.
        public static bool CoopInteractionPressed(PlayerAction action, PlayerController player)
        {
            // With no plugin instance, the plain WasPressed result is returned unchanged.
            return action.WasPressed && (Instance == null || Instance.FindLocalRescueTarget(player) < 0);
        }

        /// <summary>
        /// Rewrites each "load InteractAction field, then call WasPressed" pair into "load field,
        /// ldarg.0, call CoopInteractionPressed". The action stays on the stack and the patched
        /// method's first argument is passed as the player.
        /// </summary>
        public static IEnumerable<CodeInstruction> CoopInteractionInputTranspiler(IEnumerable<CodeInstruction> original)
        {
            var interact = AccessTools.Field(typeof(GungeonActions), "InteractAction");
            var wasPressed = AccessTools.DeclaredPropertyGetter(typeof(OneAxisInputControl), "WasPressed");
            var replacement = AccessTools.Method(typeof(EtgMultiplayerPlugin), "CoopInteractionPressed");
            var replaced = new List<CodeInstruction>();
            CodeInstruction previous = null;
            int count = 0;
            foreach (var current in original)
            {
                // Each instruction is copied so that moving labels and blocks does not change the
                // instructions Harmony passed in.
                var instruction = new CodeInstruction(current);
                if (previous != null && previous.opcode == OpCodes.Ldfld
                    && Equals(previous.operand, interact) && instruction.Calls(wasPressed))
                {
                    // Labels and opening blocks move to the inserted load; block ends stay on the call.
                    var load = new CodeInstruction(OpCodes.Ldarg_0);
                    // Branches that targeted the call now land on the inserted load. The argument
                    // is then pushed on every path that reaches the call.
                    load.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    // The loop walks backwards and inserts at index 0, which keeps the moved
                    // blocks in their original order.
                    for (int i = instruction.blocks.Count - 1; i >= 0; i--)
                    {
                        if (instruction.blocks[i].blockType == ExceptionBlockType.EndExceptionBlock) { continue; }
                        load.blocks.Insert(0, instruction.blocks[i]);
                        instruction.blocks.RemoveAt(i);
                    }
                    replaced.Add(load);
                    // The receiver is still already on the stack: call the predicate instead.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    ++count;
                }
                replaced.Add(instruction);
                // previous holds the unmodified original instruction, so the match looks at the
                // original opcode and operand.
                previous = current;
            }
            // Exactly two call sites are expected. Any other count throws instead of returning a
            // body that is only partly rewritten.
            if (count != 2) { throw new InvalidOperationException("Cooperative interaction input call sites changed"); }
            return replaced;
        }

        private void TickLocalRescueInput(float dt)
        {
            rescueSendTimer -= dt;
            // The timer limits pulses to one every 0.1 s. It is reset only when a pulse is
            // considered, so it stays at or below zero while vitals are not ready.
            if (rescueSendTimer > 0f || !LocalVitalsReady()) { return; }
            rescueSendTimer = 0.1f;
            var player = GameManager.Instance.PrimaryPlayer;
            int target = FindLocalRescueTarget(player);
            if (target < 0 && localRescueTarget < 0) { return; }
            localRescueTarget = target;
            // The target's death count goes into the pulse, so the host can ignore a pulse meant
            // for an earlier down of the same slot.
            int death = target >= 0 ? GetCoopLife(target).deaths : 0;
            // Pulse layout: bytes 8-11 hold the sequence, byte 12 holds the target slot or 255 for
            // none, and bytes 16-19 hold the death count.
            var packet = BuildPacket(97, mySlot, UnityEngine.Vector3.zero, 0, 0, 0);
            Array.Copy(BitConverter.GetBytes(++localRescueSequence), 0, packet, 8, 4);
            packet[12] = (byte)(target >= 0 ? target : 255);
            Array.Copy(BitConverter.GetBytes(death), 0, packet, 16, 4);
            // The host does not send to itself; it feeds its own pulse straight into
            // AcceptRescuePulse as rescuer 0.
            if (IsClient) { SendWorldPacket(packet, manualPeer); }
            else { AcceptRescuePulse(0, packet); }
        }

        private void AcceptRescuePulse(int rescuer, byte[] packet)
        {
            if (settlementPending || settlementFinalized || CheckpointLocalBlocked
                || rescuer < 0 || rescuer > 3) { return; }
            uint sequence = BitConverter.ToUInt32(packet, 8);
            uint previous;
            // The signed difference handles wraparound. With previous 0xFFFFFFFF and sequence 1
            // the difference is 2, so the pulse is accepted. A repeat of the same sequence gives 0
            // and is dropped.
            if (sequence == 0 || (rescueSequences.TryGetValue(rescuer, out previous) && (int)(sequence - previous) <= 0)) { return; }
            rescueSequences[rescuer] = sequence;
            int target = packet[12]; int death = BitConverter.ToInt32(packet, 16);
            // A blank pulse, an invalid target or death, or a rescuer out of range
            // cancels this rescuer's own channel.
            if (target == 255) { CancelRescueChannel(rescuer, 5); return; }
            // The rescuer may not target itself or be downed. The target must be a downed slot
            // whose current death count matches the pulse.
            if (target > 3 || target == rescuer || IsCoopDown(rescuer) || !coopLives.TryGetValue(target, out CoopLife life)
                || !life.downed || death != life.deaths) { CancelRescueChannel(rescuer, 5); return; }
            UnityEngine.Vector2 rescuerCenter, anchor;
            if (!TryCoopPosition(rescuer, out rescuerCenter) || !TryCoopAnchor(target, out anchor)
                || !RescueInRange(rescuerCenter, anchor, 2.5f)) { CancelRescueChannel(rescuer, 5); return; }
            // A new channel starts only when the target or death changes. It records where the
            // rescuer stood and its damage total at that moment, and TickHostRescues checks both
            // later.
            if (!rescueChannels.TryGetValue(rescuer, out RescueChannel channel) || channel.target != target || channel.death != death)
            {
                CancelRescueChannel(rescuer, 5);
                channel = new RescueChannel { target = target, death = death, anchor = rescuerCenter,
                    damageAtStart = GetRunStats(rescuer).damageTaken };
                rescueChannels[rescuer] = channel;
            }
            // Each accepted pulse only refreshes lastPulse. Progress is added by TickHostRescues,
            // which cancels the channel after 0.5 s without a pulse.
            channel.lastPulse = UnityEngine.Time.unscaledTime;
        }

        private void CancelRescueChannel(int rescuer, byte reason)
        {
            RescueChannel channel;
            // The target's phase changes only if the channel had made progress and the target is
            // still down for the same death. Zeroing the send timer then broadcasts the cancel on
            // the next host tick.
            if (rescueChannels.TryGetValue(rescuer, out channel) && channel.progress > 0f)
            {
                var life = GetCoopLife(channel.target);
                if (life.downed && LifeIsDown(life.phase) && life.deaths == channel.death)
                {
                    SetLifePhase(life, 3, reason);
                    coopLifeSendTimer = 0f;
                    LogBoth("Rescue CANCELLED target=" + channel.target + " death=" + channel.death
                        + " rescuer=" + rescuer + " reason=" + reason);
                }
            }
            // The channel is removed in every case, even when no progress had been made.
            rescueChannels.Remove(rescuer);
        }

        private void TickTeamWipeRelease(float dt)
        {
            // A team wipe that holds for half a second requests the cooperative game over.
            if (!sessionStarted || gameOverRequested || CoopPastDuelActive()) { wipeHoldSeconds = 0f; return; }
            var manager = GameManager.Instance;
            if (manager == null || manager.IsFoyer || manager.IsLoadingLevel
                || (IsClient && (mySlot == 0 || ClientRecoveryBlocked))) { wipeHoldSeconds = 0f; return; }
            if (!CoopTeamWiped(-1))
            {
                wipeHoldSeconds = 0f;
                return;
            }
            wipeHoldSeconds += dt;
            // The wipe must last 0.5 s without a break, about 30 frames at 60 fps, before the game
            // over is requested. The counter is then reset.
            if (wipeHoldSeconds < 0.5f) { return; }
            wipeHoldSeconds = 0f;
            ++coopWipeReleases;
            ++coopWipeStateReleases;
            // The slot summary at the moment of the verdict is kept in coopWipeVerdictSnapshot as
            // well as logged.
            coopWipeVerdictSnapshot = CoopSlotSummary();
            LogBoth("Team wipe observed by state for " + 0.5f + "s: slots=" + coopWipeVerdictSnapshot
                + " -> custom multiplayer settlement (release #" + coopWipeStateReleases + ")");
            RequestCoopGameOver();
        }

        private void TickHostRescues(float dt)
        {
            // Every slot's published progress and rescuer is cleared each tick and rebuilt from
            // live channels. A slot with no channel therefore shows zero progress.
            foreach (var life in coopLives.Values) { life.progress = 0f; life.rescuer = -1; }
            if (rescueChannels.Count == 0) { return; }
            // The loop runs over a copy because cancelling or committing removes entries from
            // rescueChannels.
            foreach (var pair in new List<KeyValuePair<int, RescueChannel>>(rescueChannels))
            {
                var channel = pair.Value; var life = GetCoopLife(channel.target);
                UnityEngine.Vector2 anchor = UnityEngine.Vector2.zero;
                UnityEngine.Vector2 position;
                bool haveCoordinates = TryCoopPosition(pair.Key, out position) && TryCoopAnchor(channel.target, out anchor);
                // Progress needs a fresh pulse, the rescuer in range of the anchor and
                // still near where the channel began, and no damage taken since.
                bool proximityOk = !settlementPending && !settlementFinalized && !GameManager.Instance.IsPaused
                                   && life.downed && channel.death == life.deaths
                                   && !IsCoopDown(pair.Key)
                                   && UnityEngine.Time.unscaledTime - channel.lastPulse <= 0.5f
                                   && haveCoordinates && RescueInRange(position, anchor, 2.5f)
                                   && (position - channel.anchor).sqrMagnitude <= 0.25f * 0.25f;
                // Despite its name, this is true when the rescuer's damage total is unchanged
                // since the channel started.
                bool damagePresent = GetRunStats(pair.Key).damageTaken == channel.damageAtStart;
                if (!proximityOk || !damagePresent)
                {
                    bool stale = !haveCoordinates || IsCoopDown(pair.Key)
                        || UnityEngine.Time.unscaledTime - channel.lastPulse > 0.5f;
                    // The cancel reason is 5 for a stale channel (no coordinates, rescuer downed,
                    // or no pulse for 0.5 s) and 4 when the rescuer took damage. For anything
                    // else, such as moving, leaving range or a pause, it is 3.
                    byte reason = stale ? (byte)5
                        : GetRunStats(pair.Key).damageTaken != channel.damageAtStart
                            ? (byte)4 : (byte)3;
                    CancelRescueChannel(pair.Key, reason);
                    continue;
                }
                // Each tick adds at most 0.1 s and never a negative amount. A 3 s rescue takes
                // about 180 frames at 60 fps, and a 0.5 s hitch adds only 0.1.
                channel.progress += UnityEngine.Mathf.Min(UnityEngine.Mathf.Max(0f, dt), 0.1f);
                if (channel.progress >= 3f)
                {
                    // The channel is removed whether or not the commit succeeds.
                    CommitCoopRevival(channel.target, channel.death, pair.Key, hostFloorCounter);
                    rescueChannels.Remove(pair.Key);
                }
                else
                {
                    // The most advanced rescuer defines the published progress.
                    if (channel.progress > life.progress) { life.progress = channel.progress; life.rescuer = pair.Key; }
                    // Phase 2 is set once, when a down slot first gains progress, and the change
                    // is broadcast at once.
                    if (life.phase != 2 && LifeIsDown(life.phase)) { SetLifePhase(life, 2, 2); coopLifeSendTimer = 0f; }
                }
            }
        }

        private bool CommitCoopRevival(int slot, int death, int rescuer, int floor,
            CoopRevivalKind revival = CoopRevivalKind.Ordinary)
        {
            var life = GetCoopLife(slot);
            // Returns false if the slot is not down for this exact death, if that death was
            // already revived, or if a settlement has begun. Checking revivedDeaths stops a second
            // commit for the same death.
            if (!life.downed || life.deaths != death || life.revivedDeaths >= death || settlementPending || settlementFinalized) { return false; }
            life.downed = false;
            life.revivedDeaths = death;
            life.reviveFloor = floor;
            life.revival = revival;
            life.progress = 0f;
            life.rescuer = -1;
            SetLifePhase(life, 4, 6);
            // Clearing the flag holds the slot in phase 4 until BuildCoopLifePacket has sent it at
            // least once.
            life.committedPublished = false;
            // The rescuer is credited with the revive.
            if (rescuer >= 0)
            {
                var save = GetRunStats(rescuer);
                ++save.revives;
                ++save.revision;
                statsRevision++;
                statsTimer = 0f;
            }
            // Slot 0 is the host's own player, so its revival is applied at once instead of
            // waiting for a packet.
            if (slot == 0) { ApplyLocalCoopRevival(); }
            BroadcastCoopLife();
            LogBoth("Rescue committed target=" + slot + " death=" + death + " rescuer=" + rescuer);
            return true;
        }

        private byte[] BuildCoopLifePacket()
        {
            UpdateCoopChestMode();
            var packet = new byte[256];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            // Header: magic in bytes 0-3, type 96 in byte 4, and chest mode in byte 5. Byte 6 is
            // the slot count, always 4. Byte 7 is the settlement state: 0 none, 1 pending, 2
            // finalized.
            packet[4] = 96; packet[5] = coopChestMode ? (byte)1 : (byte)0; packet[6] = 4; packet[7] = settlementFinalized ? (byte)2 : (settlementPending ? (byte)1 : (byte)0);
            // The revision goes up on every build, so each broadcast is newer than the last even
            // when nothing changed.
            Array.Copy(BitConverter.GetBytes(++coopLifeRevision), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(hostFloorCounter), 0, packet, 12, 4);
            for (int slot = 0; slot < 4; slot++)
            {
                var life = GetCoopLife(slot);
                // A committed revival is marked published once it has gone out in a packet.
                if (life.phase == 4)
                {
                    life.committedPublished = true;
                }
                else if (life.phase == 5 && !life.committedPublished)
                {
                    SetLifePhase(life, 4, 6);
                }
                // The episode age is sent in seconds, not as a local timestamp, because unscaled
                // time differs between machines.
                life.episodeTicks = life.phase == 0 || life.episodeStart <= 0f
                    ? 0f : UnityEngine.Mathf.Max(0f, UnityEngine.Time.unscaledTime - life.episodeStart);
                // Records are 60 bytes starting at offset 16, so four slots fill the 256-byte
                // packet exactly: 16 + 4 × 60 = 256.
                int at = 16 + slot * 60;
                packet[at] = (byte)slot; packet[at + 1] = life.phase;
                packet[at + 2] = life.rescuer < 0 ? (byte)255 : (byte)life.rescuer; packet[at + 3] = life.reason;
                Array.Copy(BitConverter.GetBytes(life.deaths), 0, packet, at + 4, 4);
                Array.Copy(BitConverter.GetBytes(life.revivedDeaths), 0, packet, at + 8, 4);
                Array.Copy(BitConverter.GetBytes(life.episodeTicks), 0, packet, at + 12, 4);
                Array.Copy(life.identity.ToByteArray(), 0, packet, at + 16, 16);
                Array.Copy(BitConverter.GetBytes(life.lifeRevision), 0, packet, at + 32, 4);
                Array.Copy(BitConverter.GetBytes(life.reviveFloor), 0, packet, at + 36, 4);
                Array.Copy(BitConverter.GetBytes(life.anchor.x), 0, packet, at + 40, 4);
                Array.Copy(BitConverter.GetBytes(life.anchor.y), 0, packet, at + 44, 4);
                packet[at + 48] = life.profile;
                packet[at + 49] = life.downed ? (byte)1 : (byte)0; packet[at + 50] = life.phase == 0 ? (byte)0 : (byte)1;
                packet[at + 51] = (byte)life.revival;
                Array.Copy(BitConverter.GetBytes(life.progress), 0, packet, at + 52, 4);
                Array.Copy(BitConverter.GetBytes(life.ghostSpeed), 0, packet, at + 56, 4);
            }
            return packet;
        }

        private void BroadcastCoopLife()
        {
            // Only the running host sends; on clients and before the session starts this does
            // nothing.
            if (hosting && !IsClient && sessionStarted) { BroadcastRunPacket(BuildCoopLifePacket()); }
        }

        private void HandleCoopLife(byte[] packet)
        {
            // The declared slot count must be 4 or less, and the packet must hold that many
            // 60-byte records.
            if (packet == null || packet.Length < 16 || packet[6] > 4 || packet.Length < 16 + packet[6] * 60) { return; }
            uint incomingRevision = BitConverter.ToUInt32(packet, 8);
            // Packets at or below the last accepted revision are stale.
            if (hasCoopLifeRevision && unchecked((int)(incomingRevision - receivedCoopLifeRevision)) <= 0) { return; }
            int hostFloor = BitConverter.ToInt32(packet, 12);
            // The settlement state and chest flag must be in range. A host floor below this peer's
            // floor is rejected, and so is one above TrapOwnerFamily.
            if (packet[7] > 2 || packet[5] > 1 || hostFloor < myFloor || hostFloor > TrapOwnerFamily) { return; }
            var parsed = new Dictionary<int, CoopLife>();
            for (int i = 0; i < packet[6]; i++)
            {
                int at = 16 + i * 60;
                int slot = packet[at];
                var life = new CoopLife { phase = packet[at + 1], rescuer = packet[at + 2] == 255 ? -1 : packet[at + 2],
                    reason = packet[at + 3], deaths = BitConverter.ToInt32(packet, at + 4),
                    revivedDeaths = BitConverter.ToInt32(packet, at + 8),
                    episodeTicks = BitConverter.ToSingle(packet, at + 12),
                    identity = ReadParticipantId(packet, at + 16),
                    lifeRevision = BitConverter.ToUInt32(packet, at + 32), reviveFloor = BitConverter.ToInt32(packet, at + 36),
                    anchor = new UnityEngine.Vector2(BitConverter.ToSingle(packet, at + 40),
                        BitConverter.ToSingle(packet, at + 44)), anchorFloor = hostFloor,
                    profile = packet[at + 48],
                    downed = packet[at + 49] == 1, revival = (CoopRevivalKind)packet[at + 51],
                    progress = BitConverter.ToSingle(packet, at + 52),
                    ghostSpeed = BitConverter.ToSingle(packet, at + 56) };
                // Reject malformed lifecycle ordering before touching host/client state.
                if (slot > 3 || parsed.ContainsKey(slot) || life.phase > 5
                    || (life.rescuer > 3) || life.deaths < 0 || life.deaths > 1000000
                    || life.revivedDeaths < 0 || life.revivedDeaths > life.deaths || !IsFinite(life.progress)
                    || life.progress < 0f || life.progress > 3f || !IsFinite(life.episodeTicks)
                    || life.episodeTicks < 0f || life.episodeTicks > 86400f
                    || !IsFinite(life.anchor.x) || !IsFinite(life.anchor.y) || life.anchor.sqrMagnitude > 1e+07f
                    || !IsFinite(life.ghostSpeed) || life.ghostSpeed < 0f || life.profile > 3 || life.reason > 9
                    || packet[at + 49] > 1 || packet[at + 50] > 1 || packet[at + 51] > 5
                    || life.reviveFloor < 0 || life.reviveFloor > TrapOwnerFamily
                    || LifeIsDown(life.phase) != life.downed
                    || (life.downed && life.reason != 9 && life.deaths <= life.revivedDeaths))
                { return; }
                CoopLife current;
                // A record whose per-slot revision is older than the stored one is skipped, but
                // the rest of the packet still applies. An equal revision is accepted.
                if (coopLives.TryGetValue(slot, out current) && current.lifeRevision != 0
                    && unchecked((int)(life.lifeRevision - current.lifeRevision)) < 0) { coopLifeStaleSlots++; continue; }
                // Convert the sender's age into an equivalent local age.
                life.episodeStart = life.phase == 0 || life.episodeTicks <= 0f
                    ? 0f : UnityEngine.Time.unscaledTime - life.episodeTicks;
                parsed[slot] = life;
            }
            // The packet revision is recorded and the records are stored only after every record
            // has passed validation.
            receivedCoopLifeRevision = incomingRevision; hasCoopLifeRevision = true;
            foreach (var pair in parsed) { coopLives[pair.Key] = pair.Value; }
            // Chest mode is turned on only when the host's floor is this peer's floor.
            SetCoopChestMode(packet[5] == 1 && hostFloor == myFloor);
            terminalSettlementPhase = packet[7];
            // A pending settlement from the host starts one here only if none has started locally
            // and no final settlement packet is held. If an ending replay is required, it also
            // needs a victory request or the whole roster dead.
            if (terminalSettlementPhase == 1 && !settlementFinalized && !settlementPending && finalSettlementPacket == null
                && (!ClientEndingReplayRequired || victorySettlementRequested || RosterAllDead()))
            {
                if (personalPauseActive) { EndPersonalBook(); HandoffPersonalPause(); }
                settlementPending = true;
                // A native death page keeps ownership of the settlement display.
                settlementVisible = !nativeDeathPageOwnsSettlement;
                panelOpen = false;
            }
            // These three run after the new records are stored, so each acts on the updated state.
            ApplyHeroSacrificePause();
            ApplyHostDirectedGhostWait();
            ApplyLocalCoopRevival();
        }

        private void TraceSettlementVisible()
        {
            // Only changes of settlementVisible are logged, tracked through
            // settlementVisibleTrace.
            if (settlementVisibleTrace == settlementVisible) { return; }
            var wasVisible = settlementVisibleTrace;
            settlementVisibleTrace = settlementVisible;
            var manager = GameManager.HasInstance ? GameManager.Instance : null;
            LogBoth("settlement visible " + (settlementVisible ? "on" : "off")
                + " paused=" + (manager != null && manager.IsPaused)
                + " finalized=" + settlementFinalized + " pending=" + settlementPending
                + " frame=" + UnityEngine.Time.frameCount);
            if (wasVisible && !settlementVisible)
            {
                // On a hide, the first ten stack frames are logged to show which code turned the
                // display off.
                var lines = Environment.StackTrace.Split('\n');
                var stack = new StringBuilder();
                for (int i = 0; i < lines.Length && i < 10; i++) { stack.Append(lines[i].Trim()).Append(" | "); }
                LogBoth("settlement hide stack: " + stack);
            }
        }

        private void TickCoopLifecycle(float dt)
        {
            if (!sessionStarted) { return; }
            TraceSettlementVisible();
            if (localDowned && coopProtectedPlayer != null && !localHeroFinished)
            {
                // Damage stays blocked every frame while the local player is downed, unless the
                // hero sequence has finished.
                coopProtectedPlayer.healthHaver.PreventAllDamage = true;
            }
            // While waiting for a reconnect only the host's periodic broadcast continues.
            if (reconnectWait.Slot != 0)
            {
                // The early return skips all local revive and rescue work while the wait lasts,
                // but clients keep seeing the host's state.
                if (hosting && !IsClient && ((coopLifeSendTimer -= dt) <= 0f)) { coopLifeSendTimer = 0.1f; BroadcastCoopLife(); }
                return;
            }
            // These steps run on both host and client; the steps after the next return run only on
            // a host that is in a level.
            ApplyHostDirectedGhostWait();
            ApplyLocalCoopRevival();
            UpdateLocalRecovery();
            TickCoopStrandedGunHide();
            TickCoopDodgeEndGunHide();
            TickRevivalTraversalTrace();
            TickLocalRescueInput(dt);
            TickTeamWipeRelease(dt);
            var manager = GameManager.Instance;
            if (IsClient || !hosting || manager == null || manager.IsFoyer || manager.IsLoadingLevel) { return; }
            UpdateCoopChestMode();
            foreach (var life in coopLives.Values)
            {
                if (life.phase == 4 && life.committedPublished)
                {
                    // A commit already sent moves to phase 5, and the send timer is zeroed so the
                    // change goes out this tick.
                    SetLifePhase(life, 5, 6);
                    coopLifeSendTimer = 0f;
                }
                else if (life.phase == 5
                    && life.revival != CoopRevivalKind.HeroSacrifice
                    && life.revival != CoopRevivalKind.Chest
                    && life.revival != CoopRevivalKind.ChestImmediate
                    && life.revival != CoopRevivalKind.Boss
                    && UnityEngine.Time.unscaledTime - life.recoveryStart >= 0.75f)
                {
                    // Sacrifice, chest and boss revivals end their recovery elsewhere.
                    SetLifePhase(life, 0, 7);
                    coopLifeSendTimer = 0f;
                }
            }
            // Rescues run after the phase updates, and the broadcast comes last. Every change this
            // tick goes out in one packet, at most 0.1 s apart or at once when a step zeroed the
            // timer.
            TickHostRescues(dt);
            if ((coopLifeSendTimer -= dt) <= 0f) { coopLifeSendTimer = 0.1f; BroadcastCoopLife(); }
        }

    }
}
