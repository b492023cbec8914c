/*
 * Runs a free-for-all duel between connected players in the coop past scene as a numbered phase
 * machine: 0 waits for peers, 1 plays opening dialogue, 2 is the fight, 3 plays closing dialogue,
 * and 4 is a terminal state. TickCoopPastDuel starts the duel when a CoopPastController appears,
 * clears it when the scene is left, and otherwise hands each frame to the host or client tick. The
 * host decides everything: it picks participants and role slots, places players, validates and
 * applies hits, and chooses a winner, overtime or abort. The client tick only forwards dialogue
 * presses, reports its own projectiles and updates the camera. Shared state lives in the
 * coopPastDuel* fields and duel* collections, with per-slot bitmasks where bit n is slot n and
 * slot 0 is the host.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns every duel field to its idle value. Player, camera and lives cleanup runs only
        /// when a duel was active or still holds the input lock or manual camera, so calling this
        /// while idle only resets fields. In the reset values, -1 means no slot or no timestamp and
        /// 255 means no dialogue speaker.
        /// </summary>
        private void ClearCoopPastDuel()
        {
            if (coopPastDuelActive || coopPastDuelInputLocked || coopPastDuelCameraManual)
            {
                GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
                if (manager != null && manager.PrimaryPlayer != null)
                {
                    // The lock is cleared before presentation is restored, so the player's input
                    // override is already gone when the player becomes visible and collidable
                    // again.
                    SetCoopPastDuelInputLock(manager.PrimaryPlayer, false);
                    RestoreLocalDuelPlayerPresentation(manager.PrimaryPlayer);
                }
                ReleaseCoopPastDuelCamera();
                // Duel deaths do not go through normal coop downing, so lives are brought back to
                // a consistent state before co-op play resumes.
                AlignCoopLivesAfterDuelExit();
            }
            coopPastController = null;
            coopPastDuelActive = false;
            coopPastDuelPhase = 0;
            coopPastDuelSequence = 0;
            coopPastDuelOvertimeGraceUntil = -1f;
            coopPastDuelRound = 0;
            coopPastDuelAliveMask = 0;
            coopPastDuelParticipantMask = 0;
            coopPastDuelConnectedMask = 0;
            coopPastDuelSpectatorMask = 0;
            coopPastDuelOvertimeMask = 0;
            coopPastDuelFlags = 0;
            coopPastDuelWinner = -1;
            coopPastDuelCultistSlot = -1;
            coopPastDuelLeadNonCultistSlot = -1;
            coopPastDuelSpectateTarget = -1;
            coopPastDuelLocalSpectator = false;
            coopPastDuelLocalDead = false;
            coopPastDuelRewardsPublished = false;
            coopPastDuelCreditsTriggered = false;
            coopPastDuelWaitingSince = -1f;
            coopPastDuelDialogueStep = 0;
            coopPastDuelDialogueSpeaker = 255;
            coopPastDuelDialogueLineStartedAt = -1f;
            coopPastDuelActiveDialogueText = null;
            coopPastDuelTerminalCandidateActive = false;
            coopPastDuelTerminalDeadline = -1f;
            coopPastDuelTerminalBatchStartAliveMask = 0;
            coopPastDuelArenaReady = false;
            // Per-round hit and shot tracking is cleared here as in EnterDuelPhaseFight. The last
            // three collections below are cleared only on full exit, so blanker slots, locked
            // participants and cached spawns survive overtime rounds.
            duelLocalProjectiles.Clear();
            duelRemoteShotStates.Clear();
            duelConsumedHits.Clear();
            duelBlankTerminatedShots.Clear();
            duelQueuedClientHits.Clear();
            duelBatchHits.Clear();
            duelBeamLastStepAt.Clear();
            duelBeamStepCounter.Clear();
            duelLastSwordSlashToken = null;
            duelLastSwordSlashShotId = 0;
            duelBlankerSlots.Clear();
            duelLockedParticipants.Clear();
            duelAssignedSpawns.Clear();
        }

        /// <summary>
        /// Sets every non-null coop life to not downed, with no revive in progress and no rescuer.
        /// Copying deaths into revivedDeaths makes the two counters equal, so no death is left
        /// counted as awaiting a revive.
        /// </summary>
        private void AlignCoopLivesAfterDuelExit()
        {
            foreach (KeyValuePair<int, CoopLife> pair in coopLives)
            {
                CoopLife life = pair.Value;
                if (life != null)
                {
                    life.downed = false;
                    life.revivedDeaths = life.deaths;
                    life.progress = 0f;
                    life.rescuer = -1;
                }
            }
        }

        /// <summary>
        /// Keeps exactly one "coop_past_duel" input override per lock, tracked by
        /// coopPastDuelInputLocked. Repeated lock or unlock calls do nothing, so set and clear
        /// calls on the player always pair up. With a null player only the flag is reset and no
        /// player is touched.
        /// </summary>
        private void SetCoopPastDuelInputLock(PlayerController player, bool locked)
        {
            if (player == null)
            {
                coopPastDuelInputLocked = false;
                return;
            }
            if (locked)
            {
                if (!coopPastDuelInputLocked)
                {
                    player.SetInputOverride("coop_past_duel");
                    coopPastDuelInputLocked = true;
                }
            }
            else if (coopPastDuelInputLocked)
            {
                player.ClearInputOverride("coop_past_duel");
                coopPastDuelInputLocked = false;
            }
        }

        /// <summary>
        /// Returns true when the duel takes over a death of the local player, so the caller should
        /// not run its normal death handling. Outside an active duel, or with no player, it returns
        /// false. The first claimed death marks the player dead, reports an achievement and turns
        /// the player into a spectator. Later calls return true without repeating any of that.
        /// </summary>
        private bool CoopPastDuelClaimsDeath(PlayerController player)
        {
            if (!CoopPastDuelActive() || player == null)
            {
                return false;
            }
            if (coopPastDuelLocalDead)
            {
                return true;
            }

            coopPastDuelLocalDead = true;
            if (GameManager.HasInstance && GameManager.Instance != null && GameManager.Instance.platformInterface != null)
            {
                GameManager.Instance.platformInterface.AchievementUnlock((Achievement)52, 0);
            }
            EnterLocalDuelSpectator(player);
            // Only the host, and only during the fight phase, edits the alive mask here. It
            // removes slot 0 because the host is always slot 0. Clients leave mask changes to the
            // host.
            if (!IsClient && coopPastDuelPhase == 2)
            {
                coopPastDuelAliveMask = CoopPastDuelRules.RemoveSlot(coopPastDuelAliveMask, 0);
                coopPastDuelSpectatorMask = CoopPastDuelWire.ComputeSpectatorMask(
                    coopPastDuelAliveMask, coopPastDuelConnectedMask);
            }
            return true;
        }

        /// <summary>
        /// Hides the local player, makes them invulnerable and non-colliding, locks their input and
        /// selects someone to watch. The spectator flag is set even when player is null, so camera
        /// and scan logic still treat the local player as out.
        /// </summary>
        private void EnterLocalDuelSpectator(PlayerController player)
        {
            coopPastDuelLocalSpectator = true;
            if (player == null)
            {
                return;
            }
            player.IsVisible = false;
            if (player.healthHaver != null)
            {
                player.healthHaver.IsVulnerable = false;
            }
            if (player.specRigidbody != null)
            {
                player.specRigidbody.CollideWithOthers = false;
            }
            SetCoopPastDuelInputLock(player, true);
            PickNextSpectatorTarget();
        }

        /// <summary>
        /// Reverses EnterLocalDuelSpectator and clears the local dead flag. Collision is switched
        /// back on before Reinitialize so the rigidbody rebuilds with collisions enabled.
        /// OnCoopPastDuelPlayerRestored is then notified with the rebuilt body.
        /// </summary>
        private void RestoreLocalDuelPlayerPresentation(PlayerController player)
        {
            coopPastDuelLocalSpectator = false;
            coopPastDuelLocalDead = false;
            if (player == null)
            {
                return;
            }
            player.IsVisible = true;
            if (player.healthHaver != null)
            {
                player.healthHaver.IsVulnerable = true;
            }
            if (player.specRigidbody != null)
            {
                player.specRigidbody.CollideWithOthers = true;
                player.specRigidbody.Reinitialize();
                OnCoopPastDuelPlayerRestored(player.specRigidbody);
            }
        }

        /// <summary>
        /// Computes the arena center once and caches it until ClearCoopPastDuel resets
        /// coopPastDuelArenaReady. It returns false, and can be called again next frame, while a
        /// level is loading or the dungeon, player or current room is missing. The room's center
        /// cell is the default. If the controller has any non-zero starting position, the midpoint
        /// of the two starting positions is used instead. For example, (10,20) and (20,20) give a
        /// center of (15,20).
        /// </summary>
        private bool EnsureCoopPastArenaReady()
        {
            if (coopPastDuelArenaReady)
            {
                return true;
            }
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.IsLoadingLevel
                || manager.Dungeon == null || manager.Dungeon.data == null
                || manager.PrimaryPlayer == null || manager.PrimaryPlayer.CurrentRoom == null)
            {
                return false;
            }
            RoomHandler room = manager.PrimaryPlayer.CurrentRoom;
            coopPastDuelArenaCenter = room.GetCenterCell().ToCenterVector2();
            if (coopPastController != null)
            {
                if (coopPastController.startingP1Position != Vector2.zero
                    || coopPastController.startingP2Position != Vector2.zero)
                {
                    Vector2 p0 = coopPastController.startingP1Position;
                    Vector2 p1 = coopPastController.startingP2Position;
                    coopPastDuelArenaCenter = (p0 + p1) * 0.5f;
                }
            }
            coopPastDuelArenaReady = true;
            return true;
        }

        /// <summary>
        /// Accepts a point only if the point and eight probes around it all pass the cell checks.
        /// The probes sit at about 0.75 units in the four axis and four diagonal directions, and
        /// 0.525 on each axis is roughly 0.75 divided by the square root of two. Each probe cell
        /// must be in bounds, floor, outside a trap zone, unoccupied and not a falling spot.
        /// Returns false when no dungeon is loaded.
        /// </summary>
        private static bool IsSafeDuelSpawnPoint(Vector2 candidate)
        {
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null
                || manager.Dungeon == null || manager.Dungeon.data == null)
            {
                return false;
            }

            Dungeon dungeon = manager.Dungeon;
            Vector2[] footprints = new Vector2[]
            {
                Vector2.zero,
                new Vector2(0.75f, 0f),
                new Vector2(-0.75f, 0f),
                new Vector2(0f, 0.75f),
                new Vector2(0f, -0.75f),
                new Vector2(0.525f, 0.525f),
                new Vector2(-0.525f, 0.525f),
                new Vector2(0.525f, -0.525f),
                new Vector2(-0.525f, -0.525f)
            };

            for (int index = 0; index < footprints.Length; index++)
            {
                Vector2 probe = candidate + footprints[index];
                IntVector2 c = probe.ToIntVector2();
                if (!dungeon.data.CheckInBoundsAndValid(c))
                {
                    return false;
                }
                CellData cell = dungeon.data[c];
                if (cell == null || cell.type != CellType.FLOOR || cell.IsTrapZone || cell.isOccupied)
                {
                    return false;
                }
                if (dungeon.ShouldReallyFall(probe))
                {
                    return false;
                }
            }

            // The pit test uses only the candidate point, not the probes. Each enabled pit
            // collider's box is widened by 0.75 on every side, so a candidate at pit.right + 0.5
            // is rejected and one at pit.right + 1 passes.
            if (DebrisObject.SRB_Pits != null)
            {
                for (int pit = 0; pit < DebrisObject.SRB_Pits.Count; pit++)
                {
                    SpeculativeRigidbody body = DebrisObject.SRB_Pits[pit];
                    if (body == null || !body.enabled)
                    {
                        continue;
                    }
                    PixelCollider collider = body.PrimaryPixelCollider;
                    if (collider == null)
                    {
                        continue;
                    }
                    float pitMarginForCoopPastSafeSpawn = 0.75f;
                    Vector2 min = collider.UnitBottomLeft - new Vector2(pitMarginForCoopPastSafeSpawn, pitMarginForCoopPastSafeSpawn);
                    Vector2 max = collider.UnitTopRight + new Vector2(pitMarginForCoopPastSafeSpawn, pitMarginForCoopPastSafeSpawn);
                    if (candidate.x >= min.x && candidate.x <= max.x
                        && candidate.y >= min.y && candidate.y <= max.y)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Gives each slot a spawn that stays fixed for the whole duel, cached in
        /// duelAssignedSpawns. The slot's index in ConnectedSlots sets a starting angle so
        /// participants spread evenly around the arena center. For example, with [0,2,3], slot 2
        /// has index 1, count 3 and a base angle of 120°, so its first try is center + (-2, 3.46)
        /// at radius 4. Radii are tried in the listed order, each with 12 headings 30° apart. If
        /// none is safe, the center is used and cached. A slot not in the list uses index 0, and
        /// count is at least 2 so the angle step stays defined.
        /// </summary>
        private Vector2 ComputeSafeDuelSpawnForSlot(int slot, byte participantMask)
        {
            Vector2 assigned;
            if (duelAssignedSpawns.TryGetValue(slot, out assigned))
            {
                return assigned;
            }

            int[] connected = CoopPastDuelRules.ConnectedSlots(participantMask);
            int ringIndex = 0;
            for (int i = 0; i < connected.Length; i++)
            {
                if (connected[i] == slot)
                {
                    ringIndex = i;
                    break;
                }
            }
            int count = Math.Max(2, connected.Length);
            float baseAngle = ringIndex * (360f / count) * Mathf.Deg2Rad;
            float[] radii = new float[] { 4.0f, 3.2f, 4.8f, 2.5f, 5.5f, 1.8f };
            for (int r = 0; r < radii.Length; r++)
            {
                for (int a = 0; a < 12; a++)
                {
                    float angle = baseAngle + a * 30f * Mathf.Deg2Rad;
                    Vector2 candidate = coopPastDuelArenaCenter
                        + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radii[r];
                    if (IsSafeDuelSpawnPoint(candidate))
                    {
                        duelAssignedSpawns[slot] = candidate;
                        return candidate;
                    }
                }
            }

            duelAssignedSpawns[slot] = coopPastDuelArenaCenter;
            return coopPastDuelArenaCenter;
        }

        /// <summary>
        /// Moves the local player to its slot's spawn, keeping the current z. Nothing happens until
        /// the arena center is ready. The rigidbody is reinitialized after the teleport and the
        /// restore hook is notified.
        /// </summary>
        private void PlaceLocalPlayerAtSafeDuelSpawn(byte participantMask)
        {
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager == null || manager.PrimaryPlayer == null)
            {
                return;
            }
            PlayerController player = manager.PrimaryPlayer;
            if (!EnsureCoopPastArenaReady())
            {
                return;
            }

            Vector2 spawn = ComputeSafeDuelSpawnForSlot(CoopPastLocalSlot(), participantMask);
            player.transform.position = new Vector3(spawn.x, spawn.y, player.transform.position.z);
            if (player.specRigidbody != null)
            {
                player.specRigidbody.Reinitialize();
                OnCoopPastDuelPlayerRestored(player.specRigidbody);
            }
        }

        /// <summary>
        /// Bit 0, the host, is always set, and peers 1 to 3 add their bits when connected. For
        /// example, host plus slot 2 gives 0b0101 = 5.
        /// </summary>
        private byte CurrentDuelConnectedMask()
        {
            byte mask = 1;
            for (int peer = 1; peer <= 3; peer++)
            {
                if (CoopSlotConnected(peer))
                {
                    mask |= (byte)(1 << peer);
                }
            }
            return mask;
        }

        /// <summary>
        /// True when the arena is ready, the native floor is ready, and every tracked peer has
        /// finished loading the host's current floor. A peer that is missing, null, or has lastRx
        /// of 8 or more is skipped and does not hold up the start. A remaining peer that needs
        /// recovery or has a loadedFloor other than hostFloorCounter blocks the start.
        /// </summary>
        private bool AllConnectedPeersFloorReadyForDuel()
        {
            if (!EnsureCoopPastArenaReady())
            {
                return false;
            }
            if (!NativeFloorReady(currentFloorDescriptor))
            {
                return false;
            }
            for (int peer = 1; peer <= 3; peer++)
            {
                Peer remote;
                if (!remotePlayers.TryGetValue(peer, out remote) || remote == null)
                {
                    continue;
                }
                if (remote.lastRx >= 8f)
                {
                    continue;
                }
                if (remote.recoveryRequired || remote.loadedFloor != hostFloorCounter)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Picks one cultist slot and one lead non-cultist slot from the participants. The host
        /// reads slot 0's identity from its own player, and remote identities come from the peer. A
        /// missing peer, or an identity of 255, counts as Pilot, which is a non-cultist. The first
        /// participant with each role wins.
        /// </summary>
        private void ResolveDuelRoleSlots(byte participantMask)
        {
            coopPastDuelCultistSlot = -1;
            coopPastDuelLeadNonCultistSlot = -1;
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            for (int slot = 0; slot <= 3; slot++)
            {
                if (!CoopPastDuelRules.IsSlotInMask(participantMask, slot))
                {
                    continue;
                }
                PlayableCharacters identity = PlayableCharacters.Pilot;
                if (slot == 0)
                {
                    if (manager != null && manager.PrimaryPlayer != null)
                    {
                        identity = manager.PrimaryPlayer.characterIdentity;
                    }
                }
                else
                {
                    Peer remote;
                    if (remotePlayers.TryGetValue(slot, out remote)
                        && remote != null && remote.charIdentity != 255)
                    {
                        identity = (PlayableCharacters)remote.charIdentity;
                    }
                }
                if (identity == PlayableCharacters.CoopCultist
                    && coopPastDuelCultistSlot < 0)
                {
                    coopPastDuelCultistSlot = slot;
                }
                else if (identity != PlayableCharacters.CoopCultist
                    && coopPastDuelLeadNonCultistSlot < 0)
                {
                    coopPastDuelLeadNonCultistSlot = slot;
                }
            }
            // Fallbacks so both roles always name a participant. With no cultist, the lowest slot
            // becomes the cultist. With no other non-cultist, the first other participant becomes
            // lead. For example, slots 0 and 1 both playing the cultist give cultist 0 and lead 1.
            // A lone participant fills both roles.
            if (coopPastDuelCultistSlot < 0)
            {
                coopPastDuelCultistSlot = CoopPastDuelRules.LowestSlot(participantMask);
            }
            if (coopPastDuelLeadNonCultistSlot < 0)
            {
                for (int slot = 0; slot <= 3; slot++)
                {
                    if (CoopPastDuelRules.IsSlotInMask(participantMask, slot)
                        && slot != coopPastDuelCultistSlot)
                    {
                        coopPastDuelLeadNonCultistSlot = slot;
                        break;
                    }
                }
            }
            if (coopPastDuelLeadNonCultistSlot < 0)
            {
                coopPastDuelLeadNonCultistSlot = coopPastDuelCultistSlot;
            }
        }

        /// <summary>
        /// Frame entry point, which does nothing before the session starts. An inactive duel starts
        /// as soon as the coop past scene holds a CoopPastController. An active duel is torn down
        /// when the scene is no longer the coop past scene.
        /// </summary>
        private void TickCoopPastDuel()
        {
            if (!sessionStarted)
            {
                return;
            }
            if (!coopPastDuelActive)
            {
                if (IsCoopPastScene())
                {
                    CoopPastController controller = UnityEngine.Object.FindObjectOfType<CoopPastController>();
                    if (controller != null)
                    {
                        BeginCoopPastDuel(controller);
                    }
                }
                return;
            }
            if (!IsCoopPastScene())
            {
                ClearCoopPastDuel();
                return;
            }
            if (IsClient)
            {
                TickClientCoopPastDuel();
                return;
            }
            TickHostCoopPastDuel();
        }

        /// <summary>
        /// Host frame. The connected mask is rebuilt every frame, so disconnects are seen by the
        /// fight logic and by state broadcasts.
        /// </summary>
        private void TickHostCoopPastDuel()
        {
            float now = UnityEngine.Time.unscaledTime;
            coopPastDuelConnectedMask = CurrentDuelConnectedMask();

            if (coopPastDuelPhase == 0)
            {
                bool ready = AllConnectedPeersFloorReadyForDuel();
                // The 15 second timeout only counts when coopPastDuelWaitingSince is non-negative.
                // After ClearCoopPastDuel it is -1, and the host keeps waiting for readiness.
                bool timedOut = coopPastDuelWaitingSince >= 0f
                    && now - coopPastDuelWaitingSince >= 15f;
                if (!ready && !timedOut)
                {
                    return;
                }

                byte participants = coopPastDuelConnectedMask;
                // With fewer than two connected players there is no duel. The lowest connected
                // slot, usually the host, is recorded as winner and settlement runs right away.
                if (CoopPastDuelRules.BitCount(participants) < 2)
                {
                    LogBoth("COOP-PAST-FFA: fewer than 2 connected players at fs_coop start; ending cleanly.");
                    coopPastDuelPhase = 4;
                    coopPastDuelWinner = CoopPastDuelRules.LowestSlot(participants);
                    TriggerCoopPastFinalSettlement();
                    return;
                }

                // Participants are frozen as the connected mask at start. Everyone starts alive,
                // with no spectators or overtime, before roles, spawn and intro are set up in that
                // order.
                coopPastDuelRound = 1;
                coopPastDuelParticipantMask = participants;
                coopPastDuelAliveMask = participants;
                coopPastDuelSpectatorMask = 0;
                coopPastDuelOvertimeMask = 0;
                coopPastDuelWinner = -1;
                ResolveDuelRoleSlots(participants);
                PlaceLocalPlayerAtSafeDuelSpawn(participants);
                EnterDuelPhaseIntro();
                return;
            }

            // In every phase after waiting, including the terminal phase 4, full state is
            // rebroadcast every 0.25 seconds. This lets peers that missed a packet catch up.
            if (now >= coopPastDuelStateResendAt)
            {
                BroadcastHostCoopPastDuelState(false);
                coopPastDuelStateResendAt = now + 0.25f;
            }

            if (coopPastDuelPhase == 1)
            {
                UpdateDuelDialogueInput(true);
                UpdateDuelCamera();
                return;
            }
            if (coopPastDuelPhase == 2)
            {
                TickHostCoopPastFight(now);
                UpdateDuelCamera();
                return;
            }
            if (coopPastDuelPhase == 3)
            {
                UpdateDuelDialogueInput(false);
                UpdateDuelCamera();
            }
        }

        /// <summary>
        /// Clients never change phase here. They forward dialogue presses, with the phase 1 check
        /// choosing intro or outro lines. During the fight, a client that is not spectating reports
        /// its own projectiles.
        /// </summary>
        private void TickClientCoopPastDuel()
        {
            if (coopPastDuelPhase == 1 || coopPastDuelPhase == 3)
            {
                UpdateDuelDialogueInput(coopPastDuelPhase == 1);
                UpdateDuelCamera();
                return;
            }
            if (coopPastDuelPhase == 2)
            {
                if (!coopPastDuelLocalSpectator)
                {
                    ScanLocalDuelProjectilesAndReport(true);
                }
                UpdateDuelCamera();
            }
        }

        /// <summary>
        /// Looks the line up in CoopPastIntroLineIsCultist. Steps past the end of that table are
        /// given to the lead non-cultist.
        /// </summary>
        private int ResolveIntroSpeaker(byte step)
        {
            bool isCultistLine = step < CoopPastIntroLineIsCultist.Length && CoopPastIntroLineIsCultist[step];
            return isCultistLine ? coopPastDuelCultistSlot : coopPastDuelLeadNonCultistSlot;
        }

        /// <summary>
        /// When the cultist won, the cultist speaks every outro line. Otherwise the cultist speaks
        /// step 0 and the winner speaks the rest.
        /// </summary>
        private int ResolveOutroSpeaker(byte step)
        {
            bool cultistWon = coopPastDuelWinner == coopPastDuelCultistSlot;
            if (cultistWon)
            {
                return coopPastDuelCultistSlot;
            }
            return step == 0 ? coopPastDuelCultistSlot : coopPastDuelWinner;
        }

        /// <summary>
        /// The outro line set depends on whether the cultist won. A step past the end of the chosen
        /// array returns null, which ShowDuelDialogueLine treats as "clear the box".
        /// </summary>
        private string ResolveDialogueKey(bool isIntro, byte step)
        {
            if (isIntro)
            {
                return step < CoopPastIntroLines.Length ? CoopPastIntroLines[step] : null;
            }
            bool cultistWon = coopPastDuelWinner == coopPastDuelCultistSlot;
            string[] keys = cultistWon ? CoopPastCultistWinLines : CoopPastOtherWinLines;
            return step < keys.Length ? keys[step] : null;
        }

        /// <summary>
        /// Sets phase, step, speaker and line start time before the line is shown, so the advance
        /// checks in TryHostAdvanceDialogue see the new line. The local player is locked during
        /// dialogue. The forced broadcast tells peers right away instead of waiting for the 0.25
        /// second resend.
        /// </summary>
        private void EnterDuelPhaseIntro()
        {
            coopPastDuelPhase = 1;
            coopPastDuelDialogueStep = 0;
            coopPastDuelDialogueSpeaker = ResolveIntroSpeaker(0);
            coopPastDuelDialogueLineStartedAt = UnityEngine.Time.unscaledTime;
            ShowDuelDialogueLine(true, 0, coopPastDuelDialogueSpeaker);
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager != null && manager.PrimaryPlayer != null)
            {
                SetCoopPastDuelInputLock(manager.PrimaryPlayer, true);
            }
            BroadcastHostCoopPastDuelState(true);
        }

        /// <summary>
        /// Starts or restarts the fight, and is reached on clients as well as the host. An overtime
        /// reset keeps the given overtime mask and sets flag 1. A normal start clears both.
        /// Per-round shot and hit tracking is wiped, so dedupe keys from an earlier round cannot
        /// block hits in this one. The alive mask is left as it is.
        /// </summary>
        private void EnterDuelPhaseFight(bool isOvertimeReset, byte overtimeMask)
        {
            ClearDuelDialogueBox();
            coopPastDuelPhase = 2;
            coopPastDuelOvertimeMask = isOvertimeReset ? overtimeMask : (byte)0;
            coopPastDuelFlags = isOvertimeReset ? (byte)1 : (byte)0;
            coopPastDuelTerminalCandidateActive = false;
            coopPastDuelTerminalDeadline = -1f;
            duelLocalProjectiles.Clear();
            duelRemoteShotStates.Clear();
            duelConsumedHits.Clear();
            duelBlankTerminatedShots.Clear();
            duelQueuedClientHits.Clear();
            duelBatchHits.Clear();
            duelBeamLastStepAt.Clear();
            duelBeamStepCounter.Clear();
            duelLastSwordSlashToken = null;
            duelLastSwordSlashShotId = 0;

            int localSlot = CoopPastLocalSlot();
            bool localAlive = CoopPastDuelRules.IsSlotInMask(coopPastDuelAliveMask, localSlot);
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            PlayerController primary = manager != null ? manager.PrimaryPlayer : null;

            // Only players listed in the overtime mask are reset, and that happens before the
            // alive or spectator decision below.
            if (isOvertimeReset && CoopPastDuelRules.IsSlotInMask(overtimeMask, localSlot))
            {
                ResetLocalPlayerForOvertime(primary);
            }

            // Whether the local player fights or watches comes only from the alive mask. Alive
            // players get their presentation back, are unlocked and get the normal camera. Others
            // go, or stay, in spectator mode.
            if (localAlive)
            {
                RestoreLocalDuelPlayerPresentation(primary);
                SetCoopPastDuelInputLock(primary, false);
                ReleaseCoopPastDuelCamera();
            }
            else
            {
                EnterLocalDuelSpectator(primary);
            }

            if (!IsClient)
            {
                BroadcastHostCoopPastDuelState(true);
            }
        }

        /// <summary>
        /// Records the winner, moves to phase 3 with flag 2, and starts the outro at step 0 with
        /// its speaker. Participants are locked and local input is frozen before the line is shown.
        /// Only the host sends the winner packet. The sequence is incremented before the build, so
        /// each winner packet carries a new number.
        /// </summary>
        private void EnterDuelPhaseOutro(int winnerSlot)
        {
            coopPastDuelWinner = winnerSlot;
            coopPastDuelPhase = 3;
            coopPastDuelFlags = 2;
            coopPastDuelDialogueStep = 0;
            coopPastDuelDialogueSpeaker = ResolveOutroSpeaker(0);
            coopPastDuelDialogueLineStartedAt = UnityEngine.Time.unscaledTime;
            LockEligibleParticipantsOnChampion();
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager != null && manager.PrimaryPlayer != null)
            {
                SetCoopPastDuelInputLock(manager.PrimaryPlayer, true);
            }
            ShowDuelDialogueLine(false, 0, coopPastDuelDialogueSpeaker);
            if (!IsClient)
            {
                byte[] packet = CoopPastDuelWire.BuildWinner(
                    ++coopPastDuelSequence, coopPastDuelRound, coopPastDuelAliveMask,
                    coopPastDuelParticipantMask, coopPastDuelConnectedMask, coopPastDuelWinner,
                    coopPastDuelFlags, coopPastDuelDialogueStep, coopPastDuelDialogueSpeaker,
                    WireRevision);
                if (packet != null)
                {
                    BroadcastWorldPacket(packet);
                }
            }
        }

        /// <summary>
        /// The text box is attached to the controller's transform when it exists, otherwise to the
        /// local player. With neither, dialogue is tracked but nothing is drawn.
        /// </summary>
        private Transform ResolveDuelDialogueAnchor()
        {
            if (coopPastController != null)
            {
                return coopPastController.transform;
            }
            GameManager manager = GameManager.HasInstance ? GameManager.Instance : null;
            if (manager != null && manager.PrimaryPlayer != null)
            {
                return manager.PrimaryPlayer.transform;
            }
            return null;
        }

        /// <summary>
        /// Shows one dialogue line. The key is localized through StringTableManager, and the raw
        /// key is shown if lookup returns empty or throws. The box sits 1.8 units above the
        /// speaker's duel position, or above the arena center when that slot has no known position.
        /// Any previous box on the anchor is cleared first.
        /// </summary>
        private void ShowDuelDialogueLine(bool isIntro, byte step, int speakerSlot)
        {
            string key = ResolveDialogueKey(isIntro, step);
            if (string.IsNullOrEmpty(key))
            {
                ClearDuelDialogueBox();
                return;
            }
            string text = key;
            try
            {
                string localized = StringTableManager.GetString(key);
                if (!string.IsNullOrEmpty(localized))
                {
                    text = localized;
                }
            }
            catch
            {
                text = key;
            }
            coopPastDuelActiveDialogueText = text;

            Vector3 pos = coopPastDuelArenaCenter;
            Vector2 slotPos;
            if (TryGetDuelSlotPosition(speakerSlot, out slotPos))
            {
                pos = slotPos;
            }
            Vector3 anchorPoint = new Vector3(pos.x, pos.y + 1.8f, 0f);

            Transform anchor = ResolveDuelDialogueAnchor();
            if (anchor != null)
            {
                TextBoxManager.ClearTextBox(anchor);
                TextBoxManager.ShowTextBox(anchorPoint, anchor, -1f, text, string.Empty);
            }
        }

        /// <summary>
        /// Clears the stored text even when no anchor exists, so tracked dialogue state and the
        /// drawn box cannot disagree about there being a line.
        /// </summary>
        private void ClearDuelDialogueBox()
        {
            coopPastDuelActiveDialogueText = null;
            Transform anchor = ResolveDuelDialogueAnchor();
            if (anchor != null)
            {
                TextBoxManager.ClearTextBox(anchor);
            }
        }

        /// <summary>
        /// Space, Return, E or the left mouse button advance dialogue. Presses within 0.25 seconds
        /// of the last accepted one are ignored, so one tap cannot skip two lines.
        /// </summary>
        private bool LocalPressedDialogueAdvance()
        {
            if (UnityEngine.Time.unscaledTime - coopPastDuelLastAdvancePressAt < 0.25f)
            {
                return false;
            }
            bool pressed = Input.GetKeyDown(KeyCode.Space)
                || Input.GetKeyDown(KeyCode.Return)
                || Input.GetKeyDown(KeyCode.E)
                || Input.GetMouseButtonDown(0);
            if (pressed)
            {
                coopPastDuelLastAdvancePressAt = UnityEngine.Time.unscaledTime;
            }
            return pressed;
        }

        /// <summary>
        /// A client sends its current phase and step to the host as a request and does not change
        /// anything locally. The host applies its own press directly as slot 0. Both go through
        /// TryHostAdvanceDialogue's checks.
        /// </summary>
        private void UpdateDuelDialogueInput(bool isIntro)
        {
            if (!LocalPressedDialogueAdvance())
            {
                return;
            }
            int localSlot = CoopPastLocalSlot();
            if (IsClient)
            {
                byte[] packet = CoopPastDuelWire.BuildDialogueAdvance(
                    ++coopPastDuelLocalAttackSeq, coopPastDuelRound, coopPastDuelPhase,
                    coopPastDuelDialogueStep, localSlot, WireRevision);
                if (packet != null && HasManualPeer)
                {
                    SendWorldPacket(packet, manualPeer);
                }
            }
            else
            {
                TryHostAdvanceDialogue(0, coopPastDuelPhase, coopPastDuelDialogueStep);
            }
        }

        /// <summary>
        /// Only the host advances dialogue. A request whose phase or step differs from the current
        /// line is dropped, so presses from several players for the same line advance it once.
        /// CoopPastDuelRules.CanAdvanceDialogue decides who may advance, given the sender, the
        /// speaker, whether the speaker is connected and the time elapsed on this line, with a 20
        /// second limit.
        /// </summary>
        private void TryHostAdvanceDialogue(int senderSlot, byte phase, byte step)
        {
            if (IsClient || !coopPastDuelActive || phase != coopPastDuelPhase
                || step != coopPastDuelDialogueStep)
            {
                return;
            }
            bool speakerConnected = CoopPastDuelRules.IsSlotInMask(
                coopPastDuelConnectedMask, coopPastDuelDialogueSpeaker);
            float elapsed = coopPastDuelDialogueLineStartedAt >= 0f
                ? UnityEngine.Time.unscaledTime - coopPastDuelDialogueLineStartedAt
                : 0f;
            if (!CoopPastDuelRules.CanAdvanceDialogue(senderSlot, coopPastDuelDialogueSpeaker,
                speakerConnected, elapsed, 20f))
            {
                return;
            }

            bool intro = phase == 1;
            byte nextStep = (byte)(coopPastDuelDialogueStep + 1);
            // The outro always has two lines. For an intro with N lines, the press on step N-1
            // gives nextStep N, which is not below N, so the fight starts.
            int totalLines = intro ? CoopPastIntroLines.Length : 2;
            if (nextStep < totalLines)
            {
                coopPastDuelDialogueStep = nextStep;
                coopPastDuelDialogueSpeaker = intro
                    ? ResolveIntroSpeaker(nextStep)
                    : ResolveOutroSpeaker(nextStep);
                coopPastDuelDialogueLineStartedAt = UnityEngine.Time.unscaledTime;
                ShowDuelDialogueLine(intro, nextStep, coopPastDuelDialogueSpeaker);
                BroadcastHostCoopPastDuelState(true);
                return;
            }

            // The intro hands off to the fight. After the last outro line, the box is cleared,
            // rewards are published and final settlement runs, in that order.
            if (intro)
            {
                EnterDuelPhaseFight(false, 0);
            }
            else
            {
                ClearDuelDialogueBox();
                PublishLockedCoopPastRewards();
                TriggerCoopPastFinalSettlement();
            }
        }

        /// <summary>
        /// Runs one authoritative fight batch on the host. The alive mask is saved before anything
        /// else, so every hit in this batch is checked against who was alive when the batch began,
        /// even if a hit earlier in the same batch kills someone.
        /// </summary>
        private void TickHostCoopPastFight(float now)
        {
            byte expectedAlive = coopPastDuelAliveMask;
            // Alive players who have disconnected drop out of the alive mask, and spectators are
            // recomputed. expectedAlive still contains them, which matters for the terminal check
            // below.
            byte nowDisconnectedAlive = (byte)(coopPastDuelAliveMask & ~coopPastDuelConnectedMask);
            if (nowDisconnectedAlive != 0)
            {
                coopPastDuelAliveMask &= coopPastDuelConnectedMask;
                coopPastDuelSpectatorMask = CoopPastDuelWire.ComputeSpectatorMask(
                    coopPastDuelAliveMask, coopPastDuelConnectedMask);
            }

            duelBatchHits.Clear();
            if (!coopPastDuelLocalSpectator)
            {
                ScanLocalDuelProjectilesAndReport(false);
            }
            ScanHostRemoteTeammateShots();

            // Client-reported hits queued since the last batch join the host's own scans. The
            // queue is emptied so each reported hit is considered in exactly one batch.
            for (int i = 0; i < duelQueuedClientHits.Count; i++)
            {
                duelBatchHits.Add(duelQueuedClientHits[i]);
            }
            duelQueuedClientHits.Clear();

            for (int i = 0; i < duelBatchHits.Count; i++)
            {
                DuelPendingHit hit = duelBatchHits[i];
                // A hit is skipped when the attacker or target was not alive at batch start, or
                // when it is a self-hit.
                if (!CoopPastDuelRules.IsSlotInMask(expectedAlive, hit.Attacker)
                    || !CoopPastDuelRules.IsSlotInMask(expectedAlive, hit.Target)
                    || hit.Attacker == hit.Target)
                {
                    continue;
                }
                // Shots ended by a blank never land, even if a hit for them arrives later.
                if (duelBlankTerminatedShots.Contains(PlayerShotKey(hit.Attacker, hit.ShotId)))
                {
                    continue;
                }
                ulong dedupeKey = DuelHitDedupeKey(
                    hit.Attacker, hit.Target, hit.ShotId, hit.HitStep);
                // The dedupe key combines attacker, target, shot id and hit step, and
                // duelConsumedHits is kept for the whole round. The same hit reported by both host
                // scan and client, or sent twice, is applied only once.
                if (!duelConsumedHits.Add(dedupeKey))
                {
                    continue;
                }
                ApplyAuthoritativeDuelHit(hit);
            }

            RefreshHostAliveMaskFromVitals();

            int alive = CoopPastDuelRules.BitCount(coopPastDuelAliveMask);
            // With one or no player left, a 0.4 second window opens instead of deciding at once,
            // so hits still arriving can count. The window's start alive mask is recorded only
            // when it opens. For example, with 0b0111 alive and slots 1 and 2 killed, the recorded
            // mask is 0b0111, not 0b0001.
            if (alive <= 1)
            {
                if (!coopPastDuelTerminalCandidateActive)
                {
                    coopPastDuelTerminalCandidateActive = true;
                    coopPastDuelTerminalDeadline = now + 0.4f;
                    coopPastDuelTerminalBatchStartAliveMask = expectedAlive;
                    BroadcastHostCoopPastDuelState(true);
                }
                // The decision is made early when nobody is alive and none of the players alive at
                // window start is still connected, because waiting would change nothing.
                bool noConnectedAlive = alive == 0 &&
                    (coopPastDuelConnectedMask & coopPastDuelTerminalBatchStartAliveMask) == 0;
                bool expired = CoopPastDuelRules.TerminalCandidateExpired(
                    now, coopPastDuelTerminalDeadline);
                if (noConnectedAlive || expired)
                {
                    coopPastDuelTerminalCandidateActive = false;

                    int winnerSlot;
                    byte overtimeMask;
                    CoopPastDuelRules.DuelBatchDecision decision =
                        CoopPastDuelRules.EvaluateDuelBatchOutcome(
                            coopPastDuelTerminalBatchStartAliveMask,
                            coopPastDuelAliveMask,
                            noConnectedAlive,
                            out winnerSlot,
                            out overtimeMask);
                    // Any decision other than these three leaves the phase unchanged with the
                    // window closed, so a later batch with one or no player alive opens a new
                    // window.
                    if (decision == CoopPastDuelRules.DuelBatchDecision.DeclareWinner)
                    {
                        EnterDuelPhaseOutro(winnerSlot);
                        return;
                    }
                    if (decision == CoopPastDuelRules.DuelBatchDecision.StartOvertime)
                    {
                        StartOvertimeRound(overtimeMask);
                        return;
                    }
                    if (decision == CoopPastDuelRules.DuelBatchDecision.AbortNoParticipants)
                    {
                        coopPastDuelPhase = 4;
                        coopPastDuelWinner = -1;
                        TriggerCoopPastFinalSettlement();
                        return;
                    }
                }
            }
            else if (coopPastDuelTerminalCandidateActive)
            {
                // When more than one player is alive again, any pending window is dropped and its
                // deadline cleared.
                coopPastDuelTerminalCandidateActive = false;
                coopPastDuelTerminalDeadline = -1f;
            }
        }
    }
}
