/*
 * Coordinates a co-op boss gathering. While a gate is in phase 0, players are held at a meeting
 * point. Once EvaluateBossAssembly and PrepareBossLanding succeed, the host moves the gate to
 * phase 1 with a fresh token and one landing cell per slot, and it rebroadcasts the gate state
 * every 0.25 s. Each machine warps its own player to its landing cell under an input override, and
 * clients answer with a type 118 acknowledgement that the host accepts only after checking the
 * peer's position itself. When every eligible slot has acknowledged, or after 7 s, the host starts
 * the boss intro and commits phase 2, which lifts the override. The file also keeps boss child
 * objects alive through streamed death sequences.
 */
using BepInEx;
using BepInEx.Logging;
using Dungeonator;
using HarmonyLib;
using Pathfinding;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using Random = UnityEngine.Random;
using TriggerZone = BossTriggerZone;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Chooses one landing cell for each slot set in gate.mask and records the participant for
        /// that slot. Cells nearest gate.inside are preferred, and cells chosen for different slots
        /// are kept at least 2 units apart. Returns false as soon as a masked slot finds no usable
        /// cell or has no participant. Slots already filled before that failure keep their new
        /// values.
        /// </summary>
        private bool PrepareBossLanding(BossAssembly gate)
        {
            DungeonData data = GameManager.Instance.Dungeon.data;
            List<Vector2> cells = new List<Vector2>();
            // The bounds stop one short on each axis so that x+1 and y+1 stay inside the room's
            // area for the 2x2 test below.
            for (int x = gate.room.area.basePosition.x; x < gate.room.area.basePosition.x + gate.room.area.dimensions.x - 1; x++)
            {
                for (int y = gate.room.area.basePosition.y; y < gate.room.area.basePosition.y + gate.room.area.dimensions.y - 1; y++)
                {
                    bool clear = true;
                    for (int dx = 0; dx < 2; dx++)
                    {
                        for (int dy = 0; dy < 2; dy++)
                        {
                            int cellX = x + dx;
                            int cellY = y + dy;
                            // All four cells of the 2x2 block must be valid, unoccupied, trap-free
                            // floor that belongs to this room, not to a neighbouring room
                            // overlapping the area.
                            if (!data.CheckInBoundsAndValid(cellX, cellY) || data[cellX, cellY].type != CellType.FLOOR ||
                                data[cellX, cellY].isOccupied || data[cellX, cellY].containsTrap ||
                                data.GetAbsoluteRoomFromPosition(new IntVector2(cellX, cellY)) != gate.room)
                            {
                                clear = false;
                            }
                        }
                    }
                    if (clear)
                    {
                        // The stored point is the centre of the block's lower-left cell, not the
                        // centre of the 2x2 block.
                        cells.Add(new Vector2(x + 0.5f, y + 0.5f));
                    }
                }
            }
            // Nearest-first ordering means each slot takes the closest free block that is still
            // far enough from the earlier picks.
            cells.Sort(delegate (Vector2 a, Vector2 b)
            {
                return (a - gate.inside).sqrMagnitude.CompareTo((b - gate.inside).sqrMagnitude);
            });
            List<Vector2> used = new List<Vector2>();
            // Slots are walked in order 0..3, so lower slots get the closer cells.
            for (int slot = 0; slot <= 3; slot++)
            {
                if ((gate.mask & (1 << slot)) == 0)
                {
                    continue;
                }
                bool selected = false;
                foreach (Vector2 cell in cells)
                {
                    bool independent = true;
                    foreach (Vector2 previous in used)
                    {
                        // A squared distance of 4 equals a distance of 2. For example, (3.5,3.5)
                        // against (4.5,4.5) gives 2 and is rejected, while (3.5,3.5) against
                        // (5.5,3.5) gives exactly 4 and is accepted.
                        if ((cell - previous).sqrMagnitude < 4f)
                        {
                            independent = false;
                        }
                    }
                    if (!independent)
                    {
                        continue;
                    }
                    gate.landing[slot] = cell;
                    used.Add(cell);
                    selected = true;
                    gate.identities[slot] = ParticipantForSlot(slot);
                    break;
                }
                if (!selected || gate.identities[slot] == Guid.Empty)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Serialises the gate into a fixed 128-byte packet. The layout is: bytes 0–3 magic, 4 type
        /// 117, 5 phase, 6 present, 7 wire revision, 8 key, 12 sequence, 16 token, 20/24 meeting
        /// point, 28 required, 29 mask, 30 acknowledgement bits, 32–63 four landing points of 8
        /// bytes, and 64–127 four 16-byte participant ids. HandleBossAssembly reads exactly these
        /// offsets.
        /// </summary>
        private byte[] BuildBossAssemblyPacket(BossAssembly gate)
        {
            byte[] packet = new byte[128];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 117;
            packet[5] = gate.phase;
            packet[6] = gate.present;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(gate.key), 0, packet, 8, 4);
            // The sequence is pre-incremented on every build, including rebroadcasts, so receivers
            // can drop stale or repeated packets. The first packet after a reset carries 1, which
            // keeps clear of the 0 that HandleBossAssembly rejects.
            Array.Copy(BitConverter.GetBytes(++bossAssemblySequence), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(gate.token), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(gate.meeting.x), 0, packet, 20, 4);
            Array.Copy(BitConverter.GetBytes(gate.meeting.y), 0, packet, 24, 4);
            packet[28] = gate.required;
            packet[29] = gate.mask;
            packet[30] = gate.acknowledgements;
            for (int slot = 0; slot < 4; slot++)
            {
                Array.Copy(BitConverter.GetBytes(gate.landing[slot].x), 0, packet, 32 + slot * 8, 4);
                Array.Copy(BitConverter.GetBytes(gate.landing[slot].y), 0, packet, 36 + slot * 8, 4);
                Array.Copy(gate.identities[slot].ToByteArray(), 0, packet, 64 + slot * 16, 16);
            }
            return packet;
        }

        /// <summary>
        /// Client-side receiver for type 117 packets. It validates the whole packet before touching
        /// any state, so a rejected packet leaves the stored gate unchanged. A gate is created on
        /// demand for an unknown key, but it holds only its key until local room binding fills in
        /// the rest.
        /// </summary>
        private void HandleBossAssembly(byte[] packet)
        {
            int roomKey = BitConverter.ToInt32(packet, 8);
            uint sequence = BitConverter.ToUInt32(packet, 12);
            uint token = BitConverter.ToUInt32(packet, 16);
            byte phase = packet[5];
            byte mask = packet[29];
            // Range checks: phase must be 0–2, present ≤ required ≤ 4, the mask may use only the
            // low four bits, and acknowledgement bits must be a subset of the mask. Phase 0 must
            // carry token 0, and phases 1–2 must carry a non-zero token and mask.
            if (roomKey <= 0 || sequence == 0 || phase > 2 || packet[6] > packet[28] ||
                packet[28] > 4 || (mask & ~0x0F) != 0 || (packet[30] & ~mask) != 0 || (phase > 0 && (token == 0 || mask == 0)) || (phase == 0 && token != 0))
            {
                return;
            }
            Vector2 meeting = new Vector2(BitConverter.ToSingle(packet, 20), BitConverter.ToSingle(packet, 24));
            Vector2[] landing = new Vector2[4];
            Guid[] identities = new Guid[4];
            if (!IsFinite(meeting.x) || !IsFinite(meeting.y))
            {
                return;
            }
            for (int slot = 0; slot < 4; slot++)
            {
                landing[slot] = new Vector2(BitConverter.ToSingle(packet, 32 + slot * 8), BitConverter.ToSingle(packet, 36 + slot * 8));
                identities[slot] = ReadParticipantId(packet, 64 + slot * 16);
                // Every landing must be finite even for unmasked slots. Once boarding has begun,
                // each masked slot must name a participant.
                if (!IsFinite(landing[slot].x) || !IsFinite(landing[slot].y) ||
                    (phase > 0 && (mask & (1 << slot)) != 0 && identities[slot] == Guid.Empty))
                {
                    return;
                }
            }
            BossAssembly gate;
            if (!bossAssemblies.TryGetValue(roomKey, out gate))
            {
                gate = new BossAssembly();
                gate.key = roomKey;
                bossAssemblies[roomKey] = gate;
            }
            // The sequence is compared by wrapped difference so the counter can roll over. For
            // example, a stored 0xFFFFFFFF against an incoming 1 gives a difference of 2, which
            // counts as newer.
            int comparison = unchecked((int)(sequence - gate.sequence));
            // Drops packets that are not newer, that move the phase backwards, or that belong to a
            // different boarding token. A non-zero stored token therefore also rejects later
            // phase-0 packets, since those must carry token 0.
            if (comparison <= 0 || phase < gate.phase || gate.token != 0 && gate.token != token)
            {
                return;
            }
            gate.sequence = sequence;
            gate.token = token;
            gate.phase = phase;
            gate.meeting = meeting;
            gate.present = packet[6];
            gate.required = packet[28];
            gate.mask = mask;
            gate.acknowledgements = packet[30];
            for (int slot = 0; slot < 4; slot++)
            {
                gate.landing[slot] = landing[slot];
                gate.identities[slot] = identities[slot];
            }
            // A commit received from the host lifts the local input lock right away, even before
            // the next tick.
            if (phase == 2)
            {
                ReleaseBossBoarding(gate);
            }
        }

        /// <summary>
        /// Decides whether a slot's player stands within 0.75 units of its landing cell. The local
        /// slot (mySlot on a client, 0 on the host) is read from the primary player and must also
        /// be in the gate's room. Any other slot is read from remotePlayers.
        /// </summary>
        private bool BossArrivalMatches(BossAssembly gate, int slot)
        {
            GameManager manager = GameManager.Instance;
            if (slot == (IsClient ? mySlot : 0))
            {
                if (manager.PrimaryPlayer.CurrentRoom != gate.room)
                {
                    return false;
                }
                Vector2 delta = (Vector2)manager.PrimaryPlayer.transform.position - gate.landing[slot];
                return delta.sqrMagnitude <= 0.75f * 0.75f;
            }
            Peer peer;
            // Remote positions count only when they are from the host's current floor and were
            // refreshed within the last 1.5 s. Otherwise a stale position near the cell could pass
            // as an arrival.
            if (!remotePlayers.TryGetValue(slot, out peer) || !peer.hasPos || peer.floor != hostFloorCounter ||
                Time.unscaledTime - peer.lastPacketTime > 1.5f)
            {
                return false;
            }
            Vector2 remoteDelta = (Vector2)peer.netPos - gate.landing[slot];
            return remoteDelta.sqrMagnitude <= 0.75f * 0.75f;
        }

        /// <summary>
        /// Runs on every machine for gates past phase 0. It warps the local player to its own
        /// landing cell once per token, then reports arrival: the host sets its own acknowledgement
        /// bit, and a client sends a throttled type 118 packet to the host.
        /// </summary>
        private void ApplyBossBoarding(BossAssembly gate)
        {
            if (gate.phase == 2)
            {
                ReleaseBossBoarding(gate);
            }
            int slot = IsClient ? mySlot : 0;
            // Only the participant named for this slot is moved, and never while downed,
            // recovering or without ready vitals. In those cases the call simply retries on the
            // next tick.
            if (gate.token == 0 || (gate.mask & (1 << slot)) == 0 || gate.identities[slot] != participantId ||
                gate.room == null || localDowned || ClientRecoveryBlocked || !LocalVitalsReady())
            {
                return;
            }
            // localToken records the token already applied, so the warp happens once per boarding
            // rather than every tick.
            if (gate.localToken != gate.token)
            {
                // In phase 2 a warp is skipped while a different gate still holds the local
                // boarding lock. This gate's own lock was already released above.
                if (gate.phase == 2 && localBossBoardingKey != 0)
                {
                    return;
                }
                Vector2 cell = gate.landing[slot];
                DungeonData data = GameManager.Instance.Dungeon.data;
                // The landing point is rounded to a cell and rechecked against current dungeon
                // data, because it may have come from the network.
                IntVector2 intCell = cell.ToIntVector2(VectorConversions.Round);
                if (!data.CheckInBoundsAndValid(intCell) || data[intCell].type != CellType.FLOOR ||
                    data.GetAbsoluteRoomFromPosition(intCell) != gate.room)
                {
                    return;
                }
                PlayerController player = GameManager.Instance.PrimaryPlayer;
                // The input override is set only in phase 1. A player first boarding after the
                // commit is still warped but not locked.
                if (gate.phase == 1)
                {
                    localBossBoardingKey = gate.key;
                    player.SetInputOverride("etgm-boss-assembly");
                }
                // applyingBossBoarding marks the warp as coming from this code. TickBossAssemblies
                // checks the flag so it does not start its own meeting-point warp during this one.
                applyingBossBoarding = true;
                try { player.WarpToPoint(cell, false, true); }
                finally { applyingBossBoarding = false; }
                player.specRigidbody.Velocity = Vector2.zero;
                // The camera rig, its rendering camera and its override position are all moved to
                // the cell so the view lands with the player instead of panning across the room.
                CameraController camera = GameManager.Instance.MainCameraController;
                if (camera != null)
                {
                    Vector3 body = camera.transform.position;
                    camera.OverridePosition = new Vector3(cell.x, cell.y, body.z);
                    if (camera.Camera != null)
                    {
                        Vector3 render = camera.Camera.transform.position;
                        camera.Camera.transform.position = new Vector3(cell.x, cell.y, render.z);
                    }
                    camera.transform.position = new Vector3(cell.x, cell.y, body.z);
                }
                gate.localToken = gate.token;
                // TickBossAssemblies compares this counter before and after the call to detect
                // that a warp happened and log it.
                bossBoardingsApplied++;
            }
            if (gate.phase == 2)
            {
                return;
            }
            if (!BossArrivalMatches(gate, slot))
            {
                return;
            }
            if (!IsClient)
            {
                gate.acknowledgements |= (byte)(1 << slot);
                return;
            }
            // Client acknowledgements are resent at most every 0.2 s for as long as the player
            // stays on the cell. Repeats cost nothing because the host only ORs a bit.
            if (Time.unscaledTime < gate.nextAck)
            {
                return;
            }
            gate.nextAck = Time.unscaledTime + 0.2f;
            byte[] ack = BuildPickupControl(118, gate.key);
            // The boarding token goes at offset 12 of the control packet, and
            // HandleBossAssemblyAck compares it with the gate's current token.
            Array.Copy(BitConverter.GetBytes(gate.token), 0, ack, 12, 4);
            SendWorldPacket(ack, manualPeer);
        }

        /// <summary>
        /// Lifts the local input lock only when this gate is the one that set it, so releasing one
        /// gate cannot unlock a boarding held by another.
        /// </summary>
        private void ReleaseBossBoarding(BossAssembly gate)
        {
            if (localBossBoardingKey == gate.key)
            {
                localBossBoardingKey = 0;
                if (GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null)
                {
                    GameManager.Instance.PrimaryPlayer.ClearInputOverride("etgm-boss-assembly");
                }
            }
        }

        /// <summary>
        /// Host-side test of whether a slot must be waited for. The slot has to be in the mask and
        /// not co-op downed. Slot 0 is the host's own player. Any other slot needs a connected peer
        /// bound to that slot with the matching participant id, traffic within 8 s and no pending
        /// recovery.
        /// </summary>
        private bool BossBoardingSlotEligible(BossAssembly gate, int slot)
        {
            if ((gate.mask & (1 << slot)) == 0 || IsCoopDown(slot))
            {
                return false;
            }
            if (slot == 0)
            {
                return gate.identities[0] == participantId && !localDowned && LocalVitalsReady();
            }
            foreach (Peer peer in peers.Values)
            {
                if (peer.assignedSlot == slot && peer.participantId == gate.identities[slot] && peer.lastRx < 8f &&
                    !peer.recoveryRequired && !peer.hostResumeRequired && !peer.transportRecoveryPending)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Host receiver for client acknowledgements. The bit is set only if the sender's assigned
        /// slot, participant id and token all match the active phase-1 gate, and the host's own
        /// view of that peer shows it on its landing cell.
        /// </summary>
        private void HandleBossAssemblyAck(byte[] packet, PeerHandle source)
        {
            Peer peer;
            BossAssembly gate;
            if (!peers.TryGetValue(source, out peer) || peer.assignedSlot <= 0 ||
                !bossAssemblies.TryGetValue(BitConverter.ToInt32(packet, 8), out gate) || gate.phase != 1 ||
                gate.token != BitConverter.ToUInt32(packet, 12))
            {
                return;
            }
            int slot = peer.assignedSlot;
            if (gate.identities[slot] != peer.participantId || !BossBoardingSlotEligible(gate, slot) ||
                !BossArrivalMatches(gate, slot))
            {
                return;
            }
            gate.acknowledgements |= (byte)(1 << slot);
        }

        /// <summary>
        /// Picks the intro component that will present a gathered boss, or returns null when
        /// nothing can start yet. Intro doers on boss actors are tried first, and a single
        /// room-level GenericIntroDoer is the fallback.
        /// </summary>
        private static Component FindAssembledBossIntro(RoomHandler room)
        {
            List<AIActor> active = room.GetActiveEnemies(RoomHandler.ActiveEnemyType.All);
            bool doerReady = true;
            if (active != null)
            {
                foreach (AIActor actor in active)
                {
                    if (actor == null || actor.healthHaver == null || !actor.healthHaver.IsBoss)
                    {
                        continue;
                    }
                    GenericIntroDoer sharedDoer = actor.GetComponent<GenericIntroDoer>();
                    // Bosses whose intro waits on a trigger zone are forced visible, because
                    // players warped straight onto landing cells may never have revealed them.
                    if (actor.gameObject.activeInHierarchy && sharedDoer != null && sharedDoer.enabled &&
                        sharedDoer.triggerType == GenericIntroDoer.TriggerType.BossTriggerZone)
                    {
                        ObjectVisibilityManager visibility = actor.GetComponent<ObjectVisibilityManager>();
                        if (visibility != null)
                        {
                            visibility.ChangeToVisibility(RoomHandler.VisibilityStatus.CURRENT, true);
                        }
                    }
                    BulletBrosIntroDoer bulletBrosIntro = actor.GetComponent<BulletBrosIntroDoer>();
                    // If any boss's BulletBrosIntroDoer is disabled, inactive or not initialised,
                    // the whole search returns null so that the intro is retried on a later tick
                    // rather than started early.
                    if (bulletBrosIntro != null &&
                        (!bulletBrosIntro.enabled || !bulletBrosIntro.gameObject.activeInHierarchy || !bulletBrosIntro.m_initialized))
                    {
                        doerReady = false;
                    }
                }
            }
            if (!doerReady)
            {
                return null;
            }
            if (active != null)
            {
                foreach (AIActor candidate in active)
                {
                    if (candidate == null || candidate.healthHaver == null || !candidate.healthHaver.IsBoss ||
                        !candidate.gameObject.activeInHierarchy)
                    {
                        continue;
                    }
                    GenericIntroDoer sharedDoer = candidate.GetComponent<GenericIntroDoer>();
                    // Skips bosses that are disabled or that should have a shadow but have not
                    // created it yet.
                    if (!candidate.enabled || (candidate.HasShadow && candidate.ShadowObject == null))
                    {
                        continue;
                    }
                    // A GatlingGullIntroDoer takes precedence over an enabled GenericIntroDoer on
                    // the same actor. The first boss that has either one wins.
                    Component presentation = candidate.GetComponent<GatlingGullIntroDoer>();
                    if (presentation == null && sharedDoer != null && sharedDoer.enabled)
                    {
                        presentation = sharedDoer;
                    }
                    if (presentation != null)
                    {
                        return presentation;
                    }
                }
            }
            // Priority goes to an actor's intro doer. A room component is only a fallback
            // and is dropped when more than one competes for the room.
            GenericIntroDoer selected = null;
            foreach (GenericIntroDoer candidate in room.GetComponentsAbsoluteInRoom<GenericIntroDoer>())
            {
                if (candidate == null || !candidate.enabled || !candidate.gameObject.activeInHierarchy ||
                    candidate.GetComponent<AIActor>() != null)
                {
                    continue;
                }
                RoomHandler ownedRoom = BossIntroRoom(candidate);
                if (ownedRoom != room)
                {
                    continue;
                }
                if (selected != null)
                {
                    return null;
                }
                selected = candidate;
            }
            return selected;
        }

        /// <summary>
        /// Host-side start of the boss presentation. It returns without changes when pausing is
        /// prevented or no intro is ready, leaving phase and introPending as they were so the next
        /// tick retries. On success it commits phase 2 if needed and then triggers the chosen doer.
        /// </summary>
        private void StartAssembledBossIntro(BossAssembly gate)
        {
            if (GameManager.Instance.PreventPausing)
            {
                return;
            }
            Component selectedIntro = FindAssembledBossIntro(gate.room);
            if (selectedIntro == null)
            {
                return;
            }
            // The selected intro is kept on the gate so that BossStateIntro can later map boss
            // actors to a room-level doer.
            gate.selectedIntro = selectedIntro;
            gate.introPending = false;
            if (gate.phase == 1)
            {
                // The commit comes before the intro sequence so that every player's input lock is
                // released and the phase 2 packet is out before the cutscene runs.
                CommitBossBoarding(gate);
            }
            GenericIntroDoer sharedIntro = selectedIntro as GenericIntroDoer;
            if (sharedIntro != null)
            {
                sharedIntro.SkipWalkIn();
                sharedIntro.TriggerSequence(GameManager.Instance.PrimaryPlayer);
            }
            else
            {
                ((GatlingGullIntroDoer)selectedIntro).TriggerSequence(GameManager.Instance.PrimaryPlayer);
            }
            // Retire the room's trigger zones only after the assembled doer starts.
            if (sharedIntro != null && sharedIntro.triggerType == GenericIntroDoer.TriggerType.BossTriggerZone &&
                gate.room.bossTriggerZones != null)
            {
                foreach (BossTriggerZone zone in gate.room.bossTriggerZones)
                {
                    if (zone != null && zone.ParentRoom == gate.room)
                    {
                        zone.HasTriggered = true;
                    }
                }
            }
            bossAssemblyIntrosStarted++;
            LogBoth("Boss assembly committed: " + gate.room.GetRoomName() + " token=" + gate.token +
                " intro=" + selectedIntro.name + " actor=" + (selectedIntro.GetComponent<AIActor>() != null));
        }
        /// <summary>
        /// Moves the gate to phase 2 and lifts the host's own input lock. The state is broadcast
        /// immediately instead of waiting for the 0.25 s timer.
        /// </summary>
        private void CommitBossBoarding(BossAssembly gate)
        {
            gate.phase = 2;
            ReleaseBossBoarding(gate);
            BroadcastWorldPacket(BuildBossAssemblyPacket(gate));
        }

        /// <summary>
        /// Host-side phase-1 decision. When canStartIntro is true, the intro starts once every
        /// eligible slot has acknowledged or once the 7 s deadline has passed. If the deadline
        /// passes while the intro still cannot start, the gate is committed anyway with
        /// introPending set, so TickBossAssemblies starts the intro later.
        /// </summary>
        private void TickBossBoardingCommit(BossAssembly gate, bool canStartIntro)
        {
            if (gate.phase != 1)
            {
                return;
            }
            bool deadlineExpired = Time.unscaledTime >= gate.boardingDeadline;
            if (canStartIntro)
            {
                // If no slot is eligible, the mask is 0 and the comparison below passes
                // immediately. For example, with slots 0 and 2 eligible (mask 0b0101) and
                // acknowledgements 0b0111, the intro starts.
                byte requiredEligible = 0;
                for (int slot = 0; slot <= 3; slot++)
                {
                    if (BossBoardingSlotEligible(gate, slot))
                    {
                        requiredEligible |= (byte)(1 << slot);
                    }
                }
                if (deadlineExpired || (gate.acknowledgements & requiredEligible) == requiredEligible)
                {
                    StartAssembledBossIntro(gate);
                }
            }
            // StartAssembledBossIntro may already have moved the gate to phase 2, and in that case
            // there is nothing left to commit.
            if (!deadlineExpired || gate.phase != 1)
            {
                return;
            }
            gate.introPending = true;
            CommitBossBoarding(gate);
        }

        /// <summary>
        /// Host-side check that at least one player who counts is inside the boss room. In phase 1
        /// that means an eligible slot, and otherwise any slot that is not co-op downed. Slot 0 is
        /// read from the primary player and the other slots from their co-op positions.
        /// </summary>
        private bool BossAssemblyHasLivingArrival(BossAssembly gate)
        {
            for (int slot = 0; slot <= 3; slot++)
            {
                bool eligible = gate.phase == 1 ? BossBoardingSlotEligible(gate, slot) : !IsCoopDown(slot);
                if (!eligible)
                {
                    continue;
                }
                if (slot == 0)
                {
                    if (GameManager.Instance.PrimaryPlayer.CurrentRoom == gate.room)
                    {
                        return true;
                    }
                }
                else
                {
                    Vector2 position;
                    if (TryCoopPosition(slot, out position) && position.GetAbsoluteRoom() == gate.room)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the room's single room-level GenericIntroDoer owned by this room, or null when
        /// the room is null, has none, or has more than one. Unlike the fallback in
        /// FindAssembledBossIntro, it does not require the doer to be enabled or active.
        /// </summary>
        private static GenericIntroDoer FindRoomBossPresentationIntro(RoomHandler room)
        {
            if (room == null)
            {
                return null;
            }
            GenericIntroDoer selected = null;
            foreach (GenericIntroDoer candidate in room.GetComponentsAbsoluteInRoom<GenericIntroDoer>())
            {
                if (candidate == null || candidate.GetComponent<AIActor>() != null)
                {
                    continue;
                }
                if (BossIntroRoom(candidate) != room)
                {
                    continue;
                }
                if (selected != null)
                {
                    return null;
                }
                selected = candidate;
            }
            return selected;
        }

        /// <summary>
        /// Resolves the intro doer to associate with a boss actor. The actor's own doer wins.
        /// Failing that, the room-level doer retained by a committed gate is used, but only for an
        /// actor in that gate's room and only if the doer is still owned by that room.
        /// </summary>
        private static GenericIntroDoer BossStateIntro(AIActor actor, BossAssembly gate)
        {
            GenericIntroDoer ownIntro = actor.GetComponent<GenericIntroDoer>();
            if (ownIntro != null)
            {
                return ownIntro;
            }
            if (gate == null || gate.phase != 2 || gate.room != actor.ParentRoom)
            {
                return null;
            }
            GenericIntroDoer retained = gate.selectedIntro as GenericIntroDoer;
            if (retained == null || retained.GetComponent<AIActor>() != null || BossIntroRoom(retained) != actor.ParentRoom)
            {
                return null;
            }
            return retained;
        }

        /// <summary>
        /// Per-frame driver. It binds gates to rooms, keeps boss doors sealed until the commit,
        /// holds players at the meeting point in phase 0, advances the host through boarding and
        /// intro, and rebroadcasts gate state every 0.25 s.
        /// </summary>
        private void TickBossAssemblies(float dt)
        {
            if (!sessionStarted || settlementPending || settlementFinalized)
            {
                return;
            }
            // When enemy dummies cannot be created, the host still runs the deadline logic with
            // canStartIntro false, so a stalled boarding is committed with introPending and not
            // left locked.
            if (!CanCreateEnemyDummies())
            {
                if (!IsClient)
                {
                    foreach (BossAssembly transitional in bossAssemblies.Values)
                    {
                        TickBossBoardingCommit(transitional, false);
                    }
                }
                return;
            }
            GameManager manager = GameManager.Instance;
            foreach (RoomHandler room in manager.Dungeon.data.rooms)
            {
                GetBossAssembly(room);
            }
            bossAssemblyTimer -= dt;
            bool sendState = bossAssemblyTimer <= 0f;
            if (sendState)
            {
                bossAssemblyTimer = 0.25f;
            }
            // Iterates over a copy so that entries added to bossAssemblies during the pass cannot
            // invalidate the enumeration.
            scratchBossAssemblySnapshot.Clear();
            foreach (BossAssembly observed in bossAssemblies.Values)
            {
                scratchBossAssemblySnapshot.Add(observed);
            }
            foreach (BossAssembly gate in scratchBossAssemblySnapshot)
            {
                if (gate.room == null || !gate.bound)
                {
                    continue;
                }
                // Until the commit, an active boss door that is not sealed is sealed again on each
                // tick.
                if (gate.phase < 2 && gate.door != null && gate.door.gameObject.activeInHierarchy && !BossGateDoorSealed(gate.door))
                {
                    gate.door.DoSeal(gate.room);
                }
                if (gate.phase == 0)
                {
                    // In phase 0 the local player is pulled back to the meeting point whenever it
                    // is inside the boss room. The flag prevents this from re-entering while
                    // another boarding warp is in progress.
                    if (manager.PrimaryPlayer != null && manager.PrimaryPlayer.CurrentRoom == gate.room && !applyingBossBoarding)
                    {
                        applyingBossBoarding = true;
                        try { manager.PrimaryPlayer.WarpToPoint(gate.meeting, false, true); }
                        finally { applyingBossBoarding = false; }
                    }
                    // Only the host, and only when not paused, opens boarding. Each boarding gets
                    // a new token, and its deadline is 7 s after the moment of opening.
                    if (!IsClient && !manager.IsPaused && EvaluateBossAssembly(gate) && PrepareBossLanding(gate))
                    {
                        gate.phase = 1;
                        gate.token = ++nextBossBoardingToken;
                        gate.boardingDeadline = Time.unscaledTime + 7f;
                        BroadcastWorldPacket(BuildBossAssemblyPacket(gate));
                    }
                }
                if (gate.phase > 0)
                {
                    long beforeBoarding = bossBoardingsApplied;
                    ApplyBossBoarding(gate);
                    PlayerController boardedPlayer = manager.PrimaryPlayer;
                    if (bossBoardingsApplied != beforeBoarding && boardedPlayer != null)
                    {
                        LogBoth("Boss boarding: room=" + gate.room.GetRoomName() + " slot=" + (IsClient ? mySlot : 0) +
                            " token=" + gate.token + " phase=" + gate.phase +
                            " at=" + boardedPlayer.transform.position.x.ToString("F2") + "," +
                            boardedPlayer.transform.position.y.ToString("F2"));
                    }
                }
                if (!IsClient)
                {
                    // introPending keeps the host retrying the intro after a deadline commit,
                    // until a living player is in the room and a doer is ready.
                    if (gate.phase == 1 || gate.introPending)
                    {
                        bool arrivalReady = !manager.IsPaused && manager.PrimaryPlayer != null && BossAssemblyHasLivingArrival(gate);
                        if (gate.introPending && arrivalReady)
                        {
                            StartAssembledBossIntro(gate);
                        }
                        TickBossBoardingCommit(gate, arrivalReady);
                    }
                }
                if (!IsClient && sendState)
                {
                    BroadcastWorldPacket(BuildBossAssemblyPacket(gate));
                }
            }
        }

        /// <summary>
        /// Draws a hint at each unfinished gate's meeting point showing how many players are
        /// present out of the number required, for example 2/4. Gates with required 0 are skipped.
        /// </summary>
        private void DrawBossAssemblyHint()
        {
            if (!sessionStarted)
            {
                return;
            }
            foreach (BossAssembly gate in bossAssemblies.Values)
            {
                if (gate.phase < 2 && gate.required > 0)
                {
                    DrawAssemblyHint(gate.meeting, "首领待全员就位 " + gate.present + "/" + gate.required);
                }
            }
        }
        /// <summary>
        /// Tears down all gate state. It lifts the input lock and reopens any door that was still
        /// sealed for a gate below phase 2, but skips the door while quitting, while a level is
        /// loading or while the dungeon is generating. Counters are reset so that the next boarding
        /// starts from token and sequence 1.
        /// </summary>
        private void ClearBossAssemblies()
        {
            GameManager manager = !applicationQuitting && GameManager.HasInstance ? GameManager.Instance : null;
            if (manager != null && manager.PrimaryPlayer != null)
            {
                manager.PrimaryPlayer.ClearInputOverride("etgm-boss-assembly");
            }
            foreach (BossAssembly gate in bossAssemblies.Values)
            {
                // A gate is set to phase 2 before its door is unsealed, which matches the state
                // that TickBossAssemblies treats as finished.
                if (gate.phase < 2 && gate.door != null && gate.room != null && !gate.room.IsSealed &&
                    manager != null && !manager.IsLoadingLevel && !Dungeon.IsGenerating)
                {
                    gate.phase = 2;
                    gate.door.DoUnseal(gate.room);
                }
            }
            bossAssemblies.Clear();
            bossAssemblySequence = nextBossBoardingToken = 0;
            bossAssemblyTimer = 0f;
            localBossBoardingKey = 0;
            heliWalkInPendingId = 0;
            heliWalkInPendingFrames = 0;
        }
        /// <summary>
        /// True for bosses that bring child objects, recognised by one of the listed intro doers or
        /// controllers, or by one of the listed enemy GUIDs. A null actor returns false.
        /// </summary>
        private static bool HasMirroredBossChildren(AIActor actor)
        {
            return actor != null && (actor.GetComponent<BulletKingIntroDoer>() != null ||
                actor.EnemyGuid == OldKingGuid ||
                actor.EnemyGuid == MeduziMuzzleGuid ||
                actor.EnemyGuid == "566ecca5f3b04945ac6ce1f26dedbf4f" ||
                actor.EnemyGuid == CannonbalrogEyeGuid ||
                actor.GetComponent<BossDoorMimicIntroDoer>() != null ||
                actor.GetComponent<DraGunIntroDoer>() != null ||
                actor.GetComponent<AdvancedDraGunIntroDoer>() != null ||
                actor.GetComponent<MetalGearRatController>() != null ||
                actor.GetComponent<HighPriestIntroDoer>() != null ||
                actor.GetComponent<TankTreaderController>() != null ||
                actor.GetComponent<BossStatueController>() != null);
        }
        /// <summary>
        /// True only for an actor that has both a DragunCracktonMap and either a DraGun or an
        /// AdvancedDraGun death controller.
        /// </summary>
        private static bool HasStreamedBossDeath(AIActor actor)
        {
            if (actor == null || actor.GetComponent<DragunCracktonMap>() == null)
            {
                return false;
            }
            return actor.GetComponent<DraGunDeathController>() != null ||
                actor.GetComponent<AdvancedDraGunDeathController>() != null;
        }
        /// <summary>
        /// Flag bit value 2 asks for the terminal frame to be kept. The death view begins only when
        /// the children could be retained.
        /// </summary>
        private bool TryRetainStreamedBossTerminal(int id, AIActor actor, byte flags)
        {
            if ((flags & 2) == 0 ||
                !RetainBossChildrenForDeath(id, actor, true))
            {
                return false;
            }
            BeginBossDeathView(id, actor);
            return true;
        }
        /// <summary>
        /// Registers a boss whose death is streamed so that its children stay until the retirement
        /// finishes. A repeat call for the same id returns true without changes. New entries are
        /// refused beyond 32, or when the boss children cannot be resolved.
        /// </summary>
        private bool RetainBossChildrenForDeath(int id, AIActor actor, bool replica)
        {
            if (!HasStreamedBossDeath(actor))
            {
                return false;
            }
            if (bossChildrenRetirements.ContainsKey(id))
            {
                return true;
            }
            if (bossChildrenRetirements.Count >= 32 ||
                !GetBossChildren(id, actor).valid)
            {
                return false;
            }
            // Replicas are keyed by the GameObject's instance id and host-side retirements by 0. A
            // replica also fails if retiringVisuals refuses to begin for that key.
            int token = replica ? actor.gameObject.GetInstanceID() : 0;
            if (replica)
            {
                if (!retiringVisuals.Begin(token, Time.unscaledTime))
                {
                    return false;
                }
                // Every rigidbody, including those on inactive children, is stopped and removed
                // from collision so the replica cannot push players or collide with the tile map
                // while it plays out.
                foreach (SpeculativeRigidbody body in actor.GetComponentsInChildren<SpeculativeRigidbody>(true))
                {
                    body.Velocity = Vector2.zero;
                    body.CollideWithOthers = false;
                    body.CollideWithTileMap = false;
                    body.enabled = false;
                }
            }
            BossChildrenRetirement retirement = new BossChildrenRetirement();
            retirement.actor = actor;
            retirement.token = token;
            // The room's base position is stored, or the default value when the actor has no
            // parent room.
            retirement.room = actor.ParentRoom != null ? actor.ParentRoom.area.basePosition : default(IntVector2);
            retirement.lifetime = new BossPresentationLifetime(replica, Time.unscaledTime, BraveTime.ScaledTimeSinceStartup);
            bossChildrenRetirements.Add(id, retirement);
            BossChildrenFrame childrenFrame;
            // If a children frame already buffered for this id has 0 at byte 6, it is passed to
            // the new lifetime straight away.
            if (replica && bossChildrenFrames.TryGetValue(id, out childrenFrame) && childrenFrame.packet != null &&
                childrenFrame.packet[6] == 0)
            {
                retirement.lifetime.AcceptFrame(Time.unscaledTime, BraveTime.ScaledTimeSinceStartup, false);
            }
            LogBoth("boss children death retained id=" + id + " replica=" + replica + " advanced=" +
                (actor.GetComponent<AdvancedDraGunDeathController>() != null ? 1 : 0));
            return true;
        }
    }
}
