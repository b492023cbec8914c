/*
 * Runs two host–client protocols. The first is a checkpoint barrier in which every client and the
 * host stop, snapshot their player and then take the same native floor transition. The second is
 * chest carry, in which chests cached by the chest teleporter item are announced to the host and
 * spawned the same way on every end. Checkpoint packets enter through HandleCheckpointPacket, and
 * TickCheckpointBarrier drives both sides each frame until CompleteCheckpointBarrier or
 * CancelCheckpointTransactions clears the barrier. Harmony prefixes replace the item's own
 * spawning during a session. Clients keep each announce pending under a token, retrying on a
 * backoff until acknowledged and resolved by remove packets.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using BepInEx;
using Brave.BulletScript;
using Dungeonator;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reads a fixed layout: phase at byte 5, target slot at 6, epoch at 8, floor at 12,
        /// checkpoint, host and receiver GUIDs at 16, 32 and 48. The int at 64 is only checked for
        /// sign, and a length class sits at byte 72. Clients validate against their own barrier;
        /// the host validates against its roster.
        /// </summary>
        private void HandleCheckpointPacket(byte[] packet, PeerHandle source)
        {
            // Any packet is dropped while recovery is off or when IsCompleteCheckpointPacket
            // rejects its shape.
            if (!recoveryRuntimeEnabled || !IsCompleteCheckpointPacket(packet)) return;
            byte phase = packet[5];
            uint epoch = BitConverter.ToUInt32(packet, 8);
            int floor = BitConverter.ToInt32(packet, 12);
            Guid checkpoint = ReadParticipantId(packet, 16);
            Guid host = ReadParticipantId(packet, 32);
            Guid receiver = ReadParticipantId(packet, 48);
            if (IsClient)
            {
                // A client only accepts packets from its manual peer, addressed to its own process
                // id and slot, never while it holds slot 0, and only when the host GUID matches
                // the participant in slot 0.
                if (!manualPeer.Equals(source) || receiver != connectionProcessId || packet[6] != mySlot || mySlot == 0 || ParticipantForSlot(0) != host)
                    return;
                // Phase 7 restore chunks bypass the barrier checks below and go straight to
                // HandleHostRestoreChunk.
                if (phase == 7)
                {
                    Peer chunkSender = PeerForSlot(0);
                    // A negative value at offset 64 is accepted only when the slot 0 peer
                    // advertises checkpointDeflate.
                    if (BitConverter.ToInt32(packet, 64) < 0 && (chunkSender == null || !chunkSender.checkpointDeflate))
                        return;
                    HandleHostRestoreChunk(packet);
                    return;
                }
                if (phase == 1)
                {
                    // Phase 1 opens a barrier only for a new id, with no recovery pending, and for
                    // the next floor. In a started session the epoch must match and the floor must
                    // be myFloor + 1, so at myFloor 3 only floor 4 passes; before the session
                    // starts only floor 1 passes.
                    if (checkpoint == lastClientCheckpoint || clientHostResumeRequired || clientRecoveryRequired || (sessionStarted ? epoch != sessionEpoch || floor != myFloor + 1 : floor != 1)) return;
                    // Repeated phase 1 packets for an already open barrier skip creation and only
                    // refresh lastSeen below.
                    if (clientCheckpointBarrier == null)
                    {
                        clientCheckpointBarrier = new ClientCheckpointBarrier { id = checkpoint, host = host, epoch = epoch, floor = floor, slot = mySlot, lastSeen = Time.unscaledTime };
                        localRescueTarget = -1;
                        byte lengthClass = packet[72];
                        // A nonzero length class starts a local clone for the target floor.
                        if (lengthClass != 0) BeginLocalClone(floor, lengthClass);
                        ProtectForRecovery();
                    }
                }
                ClientCheckpointBarrier local = clientCheckpointBarrier;
                // Every later phase must match the open barrier's id, epoch and floor, so packets
                // from an older checkpoint are ignored.
                if (local == null || local.id != checkpoint || local.epoch != epoch || local.floor != floor) return;
                local.lastSeen = Time.unscaledTime;
                if (phase == 3) local.capture = true;
                if (phase == 5) local.acknowledged = true;
                // Phases 6 and 8 both close the barrier; the recorded id then makes a replayed
                // phase 1 for it a no-op.
                if (phase == 6 || phase == 8) ReleaseClientCheckpoint();
                return;
            }

            HostCheckpointBarrier barrier = hostCheckpointBarrier;
            // The host only handles packets for its live barrier, its current epoch and floor
            // generation, and its own participant id.
            if (!hosting || barrier == null || epoch != sessionEpoch || floor != barrier.floor.generation || checkpoint != barrier.id || host != participantId) return;
            // The sender must still be the exact Peer object captured in the barrier roster, with
            // matching process identity and slot; a reconnected peer with a new object is refused.
            if (!peers.TryGetValue(source, out var clientPeer) || !barrier.roster.TryGetValue(clientPeer.participantId, out var expected) || !ReferenceEquals(expected, clientPeer) || clientPeer.processIdentity != receiver || clientPeer.assignedSlot != packet[6]) return;
            // Resetting lastRx keeps this peer under the 8 second liveness limit checked by
            // TickCheckpointBarrier.
            clientPeer.lastRx = 0f;
            // Phase 2 marks the client quiet; chunks (phase 4) are only taken once the host has
            // started capturing.
            if (phase == 2) barrier.quiet.Add(clientPeer.participantId);
            else if (phase == 4 && barrier.capturing)
            {
                // Same rule as on the client: a negative value at offset 64 needs
                // checkpointDeflate on this peer.
                if (BitConverter.ToInt32(packet, 64) < 0 && !clientPeer.checkpointDeflate) return;
                // Assembly is passed by ref and written back, because ReceiveCheckpointChunk may
                // create or replace the per-participant buffer.
                barrier.receivers.TryGetValue(clientPeer.participantId, out var assembly);
                bool complete = ReceiveCheckpointChunk(ref assembly, packet);
                barrier.receivers[clientPeer.participantId] = assembly;
                if (!complete) return;
                // Only the first complete snapshot per slot is decoded; later duplicates skip
                // decoding and are simply acknowledged again.
                if (!barrier.players.ContainsKey(clientPeer.assignedSlot))
                {
                    CheckpointPlayer remote = DecodeCheckpointPlayer(assembly.bytes);
                    // A mismatching snapshot gets no phase 5 ack, so the client keeps resending
                    // until the barrier times out.
                    if (!NpcCheckpointMatches(remote, clientPeer.participantId, (byte)clientPeer.assignedSlot, epoch, floor)) return;
                    barrier.players.Add(remote.slot, remote);
                    AcceptPlayerVitals(remote.slot, remote.vitals);
                }
                // Phase 5 sets acknowledged on the client, which stops its chunk stream.
                SendTo(BuildCheckpointPacket(5, (byte)clientPeer.assignedSlot, epoch, floor, checkpoint, participantId, receiver), source);
            }
        }

        /// <summary>
        /// Remembers the finished id so it cannot reopen, and lifts recovery protection only when
        /// neither recovery nor a local checkpoint block still needs it.
        /// </summary>
        private void ReleaseClientCheckpoint()
        {
            if (clientCheckpointBarrier != null) lastClientCheckpoint = clientCheckpointBarrier.id;
            clientCheckpointBarrier = null;
            if (!ClientRecoveryBlocked && !CheckpointLocalBlocked) ReleaseRecoveryProtection();
        }

        /// <summary>
        /// Client half first: it times out, captures once when asked, streams chunks and sends
        /// quiet heartbeats. Host half second: it checks roster liveness, captures itself after a
        /// stable quiet period, then finishes once every snapshot is in.
        /// </summary>
        private void TickCheckpointBarrier()
        {
            ClientCheckpointBarrier client = clientCheckpointBarrier;
            if (client != null)
            {
                // The client barrier ends when this process is no longer a client, when the host
                // has been silent for 8 seconds, or when the session already reached the barrier's
                // floor.
                if (!IsClient || Time.unscaledTime - client.lastSeen > 8f || (sessionStarted && sessionEpoch == client.epoch && myFloor >= client.floor))
                { ReleaseClientCheckpoint(); return; }
                // Protection is reasserted every frame while the barrier is open.
                ProtectForRecovery();
                // The null sender check makes the capture happen once. If capture throws, sender
                // stays null and the next quiet tick tries again.
                if (client.capture && client.sender == null && LocalCheckpointQuiet())
                {
                    try
                    {
                        CheckpointPlayer captured = CaptureCheckpointPlayer(client.floor == 1);
                        ValidateNpcCheckpoint(captured, client.epoch, client.floor);
                        Peer chunkPath = PeerForSlot(0);
                        // Compression is enabled only when the slot 0 peer advertises
                        // checkpointDeflate; the encoded size is bounded by
                        // MaxCheckpointPlayerBytes.
                        client.sender = new CheckpointSender(EncodeCheckpointPlayer(captured), chunkPath != null && chunkPath.checkpointDeflate, MaxCheckpointPlayerBytes);
                    }
                    catch (Exception ex) { SetRecoveryError("Cannot snapshot player: " + ex.Message); }
                }
                // Chunks are resent every tick until the host's phase 5 ack arrives.
                if (client.sender != null && !client.acknowledged)
                    SendCheckpointChunks(client.sender, 4, client.slot, client.epoch, client.floor, client.id, client.host, connectionProcessId, manualPeer);
                // Quiet heartbeats (phase 2) go out at most every 0.25 seconds and only while the
                // local state is quiet.
                if (Time.unscaledTime - client.lastSend >= 0.25f && LocalCheckpointQuiet())
                { client.lastSend = Time.unscaledTime; SendTo(BuildCheckpointPacket(2, client.slot, client.epoch, client.floor, client.id, client.host, connectionProcessId), manualPeer); }
            }

            HostCheckpointBarrier host = hostCheckpointBarrier;
            if (host == null) return;
            // A host barrier from another epoch, or one surviving loss of hosting, is cancelled,
            // which also sends phase 8 to the roster.
            if (!hosting || IsClient || !sessionStarted || host.floor.epoch != sessionEpoch)
            { CancelCheckpointTransactions(); return; }
            ProtectForRecovery();
            bool ready = true;
            // The &= form checks every roster peer. One missing, replaced, silent (lastRx 8 or
            // more) or recovering peer fails the whole barrier.
            foreach (Peer expected in host.roster.Values)
                ready &= expected.handle.IsValid && peers.TryGetValue(expected.handle, out Peer current) && ReferenceEquals(current, expected) && expected.lastRx < 8f && !expected.recoveryRequired;
            // The barrier also fails 20 seconds after it started, whatever the roster state.
            if (!ready || Time.unscaledTime - host.started > 20f)
            {
                SetHostCheckpointError("Checkpoint skipped: snapshot barrier timed out; the previous checkpoint is intact.");
                CompleteCheckpointBarrier(false); return;
            }
            if (!host.capturing)
            {
                // The host must stay quiet for 0.35 seconds without a break before capturing. For
                // example, quiet from t=10.0 captures at the first tick at or after 10.35; any
                // non-quiet tick resets stableSince to -1.
                if (!HostCheckpointQuiet(host)) host.stableSince = -1f;
                else if (host.stableSince < 0f) host.stableSince = Time.unscaledTime;
                else if (Time.unscaledTime - host.stableSince >= 0.35f)
                {
                    // The host snapshot always takes slot 0. Setting capturing switches broadcasts
                    // to phase 3 and lets client chunks be accepted.
                    try { CheckpointPlayer hostPlayer = CaptureCheckpointPlayer(host.floor.generation == 1); host.players.Add(0, hostPlayer); AcceptPlayerVitals(0, hostPlayer.vitals); host.capturing = true; }
                    catch (Exception ex) { SetHostCheckpointError("Cannot snapshot host: " + ex.Message); CompleteCheckpointBarrier(false); return; }
                }
            }
            // Done once the host plus every roster peer has a snapshot; with three clients that is
            // four players.
            if (host.capturing && host.players.Count == host.roster.Count + 1) { CompleteCheckpointBarrier(true); return; }
            // Broadcasts are throttled to one round every 0.25 seconds.
            if (Time.unscaledTime - host.lastSend < 0.25f) return; host.lastSend = Time.unscaledTime;
            // Phase 1 is sent before capture and phase 3 after; cloneSlot is passed along with
            // both.
            foreach (Peer p in host.roster.Values)
                SendTo(BuildCheckpointPacket(host.capturing ? (byte)3 : (byte)1, (byte)p.assignedSlot, sessionEpoch, host.floor.generation, host.id, participantId, p.processIdentity, null, 0, host.floor.cloneSlot), p.handle);
        }

        /// <summary>
        /// Sends phase 8 to every roster peer, drops both the live barrier and any assembled
        /// checkpoint, and closes this process's client barrier too.
        /// </summary>
        private void CancelCheckpointTransactions()
        {
            HostCheckpointBarrier host = hostCheckpointBarrier;
            if (host != null) foreach (Peer p in host.roster.Values)
                SendTo(BuildCheckpointPacket(8, (byte)p.assignedSlot, host.floor.epoch, host.floor.generation, host.id, participantId, p.processIdentity), p.handle);
            hostCheckpointBarrier = null; pendingHostCheckpoint = null;
            ReleaseClientCheckpoint();
        }

        private void CompleteCheckpointBarrier(bool captured)
        {
            HostCheckpointBarrier host = hostCheckpointBarrier; if (host == null) return;
            // If assembly throws, the barrier is downgraded to failure, so clients get phase 8
            // instead of 6 and no pending checkpoint is kept.
            if (captured) { try { pendingHostCheckpoint = AssembleHostCheckpoint(host); } catch (Exception ex) { captured = false; SetHostCheckpointError("Cannot assemble checkpoint: " + ex.Message); } }
            // The stored checkpoint carries cloneSlot 0 whatever the barrier used.
            if (captured) pendingHostCheckpoint.floor.cloneSlot = 0;
            foreach (Peer p in host.roster.Values)
                SendTo(BuildCheckpointPacket(captured ? (byte)6 : (byte)8, (byte)p.assignedSlot, sessionEpoch, host.floor.generation, host.id, participantId, p.processIdentity), p.handle);
            // The barrier is cleared before the load, so the tick cannot re-enter completion
            // during the transition.
            hostCheckpointBarrier = null;
            if (!CheckpointLocalBlocked) ReleaseRecoveryProtection();
            // checkpointLoadBypass is true only for the load calls below; finally clears it even
            // when the load throws.
            checkpointLoadBypass = true;
            try
            {
                // Boss rush modes outside the ordinary loader use the native floor destination;
                // otherwise the barrier's next flag picks LoadNextLevel or the named custom level.
                if (!BossRushRoutes.UsesOrdinaryLoader(host.floor.bossRushMode)) InvokeNativeFloorDestination(host.floor);
                else if (host.next) GameManager.Instance.LoadNextLevel();
                else GameManager.Instance.LoadCustomLevel(host.custom);
            }
            catch (Exception ex) { SetHostCheckpointError("Native checkpoint transition failed: " + ex.Message); }
            finally { checkpointLoadBypass = false; }
        }

        /// <summary>
        /// Each of the three patches is applied only if its target method is found; the log reports
        /// how many were installed.
        /// </summary>
        private void InstallChestCarryHooks(Harmony harmony)
        {
            Type self = typeof(EtgMultiplayerPlugin);
            int installed = 0;
            MethodInfo effect = AccessTools.Method(typeof(ChestTeleporterItem), "DoEffect", new Type[] { typeof(PlayerController) });
            if (effect != null)
            {
                harmony.Patch(effect, prefix: new HarmonyMethod(self.GetMethod("ChestCarryEffectPrefix")));
                installed++;
            }
            MethodInfo floor = AccessTools.Method(typeof(ChestTeleporterItem), "HandleNewFloorLoaded", new Type[] { typeof(PlayerController) });
            if (floor != null)
            {
                harmony.Patch(floor, prefix: new HarmonyMethod(self.GetMethod("ChestCarryFloorPrefix")));
                installed++;
            }
            MethodInfo midGame = AccessTools.Method(typeof(ChestTeleporterItem), "MidGameDeserialize", new Type[] { typeof(List<object>) });
            if (midGame != null)
            {
                harmony.Patch(midGame, prefix: new HarmonyMethod(self.GetMethod("ChestCarryMidGamePrefix")), postfix: new HarmonyMethod(self.GetMethod("ChestCarryMidGamePostfix")));
                installed++;
            }
            LogBoth("Chest carry hooks applied (" + installed + "/3): the host decides where the teleported chests appear and every end spawns the same ones.");
        }

        /// <summary>
        /// Looks up the private m_chestos list once by reflection and caches the field in a static.
        /// It returns null when the item or field is missing.
        /// </summary>
        static List<CachedChestData> ChestCarryChestos(ChestTeleporterItem item)
        {
            if (item == null) return null;
            if (chestCarryChestosField == null)
                chestCarryChestosField = AccessTools.Field(typeof(ChestTeleporterItem), "m_chestos");
            if (chestCarryChestosField == null) return null;
            return chestCarryChestosField.GetValue(item) as List<CachedChestData>;
        }

        /// <summary>
        /// Writes the private m_isSpawning flag through a cached reflected field; it does nothing
        /// when the item or field is missing.
        /// </summary>
        static void ChestCarrySetSpawning(ChestTeleporterItem item, bool value)
        {
            if (item == null) return;
            if (chestCarryIsSpawningField == null)
                chestCarryIsSpawningField = AccessTools.Field(typeof(ChestTeleporterItem), "m_isSpawning");
            if (chestCarryIsSpawningField == null) return;
            chestCarryIsSpawningField.SetValue(item, value);
        }

        /// <summary>
        /// Returning false skips the item's own DoEffect during a session with chest carry
        /// authority; __0 is the using player, handed to SubmitChestCarrySource.
        /// </summary>
        public static bool ChestCarryEffectPrefix(ChestTeleporterItem __instance, PlayerController __0)
        {
            EtgMultiplayerPlugin self = Instance;
            if (self == null || !self.sessionStarted || !chestCarryAuthorityEnabled) return true;
            self.SubmitChestCarrySource(__instance, __0);
            return false;
        }

        /// <summary>
        /// The original floor handler still runs outside a session, without authority, or on the
        /// END_TIMES level; otherwise the plugin takes over the carry for the new floor.
        /// </summary>
        public static bool ChestCarryFloorPrefix(ChestTeleporterItem __instance)
        {
            EtgMultiplayerPlugin self = Instance;
            if (self == null || !self.sessionStarted) return true;
            if (!chestCarryAuthorityEnabled) return true;
            GameManager gm = GameManager.HasInstance ? GameManager.Instance : null;
            if (gm == null || gm.CurrentLevelOverrideState == GameManager.LevelOverrideState.END_TIMES) return true;
            self.StartNpcPersonalChestCarry(__instance);
            self.OnChestCarryFloorLoaded(__instance);
            return false;
        }

        /// <summary>
        /// Holds m_isSpawning true while MidGameDeserialize runs.
        /// </summary>
        public static void ChestCarryMidGamePrefix(ChestTeleporterItem __instance)
        {
            EtgMultiplayerPlugin self = Instance;
            if (self == null || !self.sessionStarted || !chestCarryAuthorityEnabled) return;
            ChestCarrySetSpawning(__instance, true);
        }

        /// <summary>
        /// Clears the flag after deserialization and hands the restored cache to
        /// TakeOverChestCarry.
        /// </summary>
        public static void ChestCarryMidGamePostfix(ChestTeleporterItem __instance)
        {
            EtgMultiplayerPlugin self = Instance;
            if (self == null || !self.sessionStarted || !chestCarryAuthorityEnabled) return;
            ChestCarrySetSpawning(__instance, false);
            self.TakeOverChestCarry(__instance);
        }

        /// <summary>
        /// Acts only while the item is still in its owner's active items and has cached chests.
        /// </summary>
        void TakeOverChestCarry(ChestTeleporterItem item)
        {
            if (!sessionStarted || !chestCarryAuthorityEnabled || item.LastOwner == null) return;
            if (!item.LastOwner.activeItems.Contains(item)) return;
            List<CachedChestData> chestos = ChestCarryChestos(item);
            if (chestos == null || chestos.Count == 0) return;
            chestCarryScratch.Clear();
            for (int i = 0; i < chestos.Count; i++)
            {
                // NPC personal chests are never carried here. Clients also skip entries already in
                // an unresolved pending announce, so nothing is announced twice.
                if (chestos[i] is NpcPersonalChestData) continue;
                if (IsClient && HasLiveCarry(chestos[i])) continue;
                chestCarryScratch.Add(chestos[i]);
            }
            if (chestCarryScratch.Count == 0) return;
            bool doubleTeleporters = LocalHasDoubleTeleporters(item.LastOwner);
            if (IsClient)
            {
                AnnounceChestCarry(item, chestCarryScratch, doubleTeleporters);
                // A client also schedules a reannounce half a second later.
                chestCarryReannounceAt = Time.unscaledTime + 0.5f;
                chestCarryReannouncePending = true;
            }
            else
            {
                RegisterHostLocalCarry(item, chestCarryScratch, doubleTeleporters);
                // The host registers the chests locally and plans placement one second later for
                // the current floor.
                chestCarryFloor = hostFloorCounter;
                chestCarryPlanAt = Time.unscaledTime + 1f;
            }
        }

        /// <summary>
        /// Falls back to the primary player when none is given; a missing player or any exception
        /// counts as no synergy.
        /// </summary>
        bool LocalHasDoubleTeleporters(PlayerController player)
        {
            try
            {
                if (player == null && GameManager.HasInstance) player = GameManager.Instance.PrimaryPlayer;
                if (player == null) return false;
                return player.HasActiveBonusSynergy(CustomSynergyType.DOUBLE_TELEPORTER, false);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Clients only schedule a reannounce; the host re-registers every non-NPC cached chest and
        /// schedules planning.
        /// </summary>
        void OnChestCarryFloorLoaded(ChestTeleporterItem item)
        {
            if (IsClient)
            {
                chestCarryReannounceAt = Time.unscaledTime + 0.5f;
                chestCarryReannouncePending = true;
                return;
            }
            chestCarryFloor = hostFloorCounter;
            chestCarryPlanAt = Time.unscaledTime + 1f;
            List<CachedChestData> chestos = ChestCarryChestos(item);
            if (chestos == null || chestos.Count == 0) return;
            chestCarryScratch.Clear();
            for (int i = 0; i < chestos.Count; i++)
                if (!(chestos[i] is NpcPersonalChestData)) chestCarryScratch.Add(chestos[i]);
            bool doubleTeleporters = LocalHasDoubleTeleporters(item.LastOwner);
            RegisterHostLocalCarry(item, chestCarryScratch, doubleTeleporters);
        }

        void AnnounceChestCarry(ChestTeleporterItem item, List<CachedChestData> chests, bool doubleTeleporters, Chest source = null)
        {
            if (!IsClient || !HasManualPeer || chests == null || chests.Count == 0) return;
            // At most 4 records go into one packet. With 6 cached chests only the first 4 become
            // pending; the other 2 stay unlive and are picked up by a later ReannounceHeldCarries.
            int count = Math.Min(chests.Count, 4);
            chestCarryRecordScratch.Clear();
            for (int i = 0; i < count; i++)
            {
                string data = chests[i] != null ? chests[i].Serialize() : null;
                ChestCarryWire.Record record;
                // One unparsable entry aborts the whole announce; nothing is registered or sent.
                if (!ChestCarryWire.TryParseSerialized(data, out record))
                {
                    chestCarryAnnounceFailures++;
                    ChestCarryLog("announce", "CHESTCARRY: announce skipped, unparsable cache entry (" + (data != null ? data : "null") + ")");
                    return;
                }
                // The double teleporter synergy is sent as pad 1.
                if (doubleTeleporters) record.pad = 1;
                // With a source chest, each record carries its environment id, the current floor
                // and the chest's position.
                if (source != null)
                {
                    record.sourceId = EnvironmentId(5, source);
                    record.sourceFloor = myFloor;
                    record.x = source.transform.position.x;
                    record.y = source.transform.position.y;
                }
                chestCarryRecordScratch.Add(record);
            }
            uint token = ++chestCarryRequestCounter;
            // Zero is skipped when the counter wraps.
            if (token == 0) token = ++chestCarryRequestCounter;
            byte[] packet = ChestCarryWire.BuildCarry(token, mySlot, chestCarryRecordScratch);
            if (packet == null) { chestCarryAnnounceFailures++; return; }
            PendingChestCarry pending = new PendingChestCarry();
            pending.token = token;
            pending.packet = packet;
            pending.item = item;
            pending.source = source;
            // Only the first record's sourceId is kept; ChestCarryPendingStillHeld uses it to
            // choose how liveness is judged.
            pending.sourceId = chestCarryRecordScratch[0].sourceId;
            for (int i = 0; i < count; i++)
            {
                pending.records.Add(chestCarryRecordScratch[i]);
                pending.chests.Add(chests[i]);
                pending.resolved.Add(false);
            }
            pending.firstSentAt = Time.unscaledTime;
            // The first retry comes 0.5 seconds after the initial send.
            pending.nextRetryAt = pending.firstSentAt + 0.5f;
            pending.attempts = 1;
            pendingChestCarries[token] = pending;
            pendingChestCarryOrder.Add(token);
            chestCarryAnnounces++;
            SendWorldPacket(packet, manualPeer);
            ChestCarryLog("announce", "CHESTCARRY: announce token=" + token + " slot=" + mySlot + " count=" + count + " syn=" + (doubleTeleporters ? 1 : 0) + " chests=[" + string.Join(", ", chests.GetRange(0, count).ConvertAll(c => c != null ? c.Serialize() : "null").ToArray()) + "]");
        }

        /// <summary>
        /// Walks pending announces backwards so RemoveAt keeps the remaining indexes valid, then
        /// runs any due reannounce.
        /// </summary>
        void TickChestCarryAnnounces()
        {
            float now = Time.unscaledTime;
            for (int i = pendingChestCarryOrder.Count - 1; i >= 0; i--)
            {
                uint token = pendingChestCarryOrder[i];
                PendingChestCarry pending;
                if (!pendingChestCarries.TryGetValue(token, out pending))
                {
                    pendingChestCarryOrder.RemoveAt(i);
                    continue;
                }
                // Entries whose chests are no longer held are dropped without notifying the host.
                if (!ChestCarryPendingStillHeld(pending))
                {
                    pendingChestCarries.Remove(token);
                    pendingChestCarryOrder.RemoveAt(i);
                    continue;
                }
                if (now < pending.nextRetryAt) continue;
                // After 5 seconds without an ack, the entry switches once to slow mode with 3
                // second retries and counts as a failure.
                if (!pending.acknowledged && !pending.slow && now - pending.firstSentAt >= 5f)
                {
                    pending.slow = true;
                    pending.nextRetryAt = now + 3f;
                    chestCarryAnnounceFailures++;
                    ChestCarryLog("announce", "CHESTCARRY: announce token=" + token + " has had no answer for " + 5f + "s, switching to slow retries");
                    SendWorldPacket(pending.packet, manualPeer);
                    continue;
                }
                // Acknowledged but unresolved entries are handled by the resolve path, which
                // returns true whenever it takes over.
                if (TickChestCarryResolve(pending, token, now)) continue;
                if (!pending.acknowledged || pending.slow)
                {
                    // Fast retries wait min(2, 0.5 × CompanionProxyGraceSeconds^(attempts − 1))
                    // seconds, so the first one waits 0.5; slow mode always waits 3. Acknowledged
                    // entries not in slow mode are not resent here.
                    float backoff = pending.slow ? 3f : Mathf.Min(2f, 0.5f * Mathf.Pow(CompanionProxyGraceSeconds, pending.attempts - 1));
                    pending.nextRetryAt = now + backoff;
                    pending.attempts++;
                    chestCarryAnnounceRetries++;
                    SendWorldPacket(pending.packet, manualPeer);
                }
            }
            if (chestCarryReannouncePending && now >= chestCarryReannounceAt)
            {
                chestCarryReannouncePending = false;
                ReannounceHeldCarries();
            }
        }

        /// <summary>
        /// Re-asks the host every 3 seconds for an acknowledged entry with unresolved chests. After
        /// 30 seconds from the first send it stops resending but keeps the entry, logging the
        /// timeout once.
        /// </summary>
        bool TickChestCarryResolve(PendingChestCarry pending, uint token, float now)
        {
            if (!pending.acknowledged || pending.slow || !ChestCarryPendingHasUnresolved(pending)) return false;
            if (now - pending.firstSentAt >= 30f)
            {
                if (!pending.resolveGiveUpLogged)
                {
                    pending.resolveGiveUpLogged = true;
                    chestCarryResolveTimeouts++;
                    ChestCarryLog("resolve", "CHESTCARRY: token=" + token + " unresolved for " + 30f + "s, stopping the announce retries (entry stays registered; the next floor re-announces leftovers)");
                }
                return true;
            }
            pending.nextRetryAt = now + 3f;
            chestCarryResolveResends++;
            ChestCarryLog("resolve", "CHESTCARRY: token=" + token + " registered but unresolved; re-asking");
            SendWorldPacket(pending.packet, manualPeer);
            return true;
        }

        /// <summary>
        /// An entry tied to an unaccepted source chest stays alive while that chest is unopened or
        /// while its recorded floor is below the current one. Otherwise it lives while any
        /// unresolved chest is still in the item's cache.
        /// </summary>
        bool ChestCarryPendingStillHeld(PendingChestCarry pending)
        {
            if (pending.item == null) return false;
            if (pending.sourceId != 0 && !pending.sourceAccepted)
            {
                return pending.records[0].sourceFloor < myFloor || (pending.source != null && !pending.source.IsOpen);
            }
            List<CachedChestData> chestos = ChestCarryChestos(pending.item);
            if (chestos == null) return false;
            for (int i = 0; i < pending.chests.Count; i++)
                if (!pending.resolved[i] && pending.chests[i] != null && chestos.Contains(pending.chests[i])) return true;
            return false;
        }

        static bool ChestCarryPendingHasUnresolved(PendingChestCarry pending)
        {
            for (int i = 0; i < pending.resolved.Count; i++)
                if (!pending.resolved[i]) return true;
            return false;
        }

        /// <summary>
        /// Finds every teleporter item whose last owner is the local primary player and announces
        /// any non-NPC cached chest not already in a live pending entry.
        /// </summary>
        void ReannounceHeldCarries()
        {
            if (!IsClient || !HasManualPeer) return;
            PlayerController local = GameManager.HasInstance ? GameManager.Instance.PrimaryPlayer : null;
            if (local == null) return;
            List<ChestTeleporterItem> owned = new List<ChestTeleporterItem>();
            ChestTeleporterItem[] all = FindObjectsOfType<ChestTeleporterItem>();
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].LastOwner == local) owned.Add(all[i]);
            for (int i = 0; i < owned.Count; i++)
            {
                List<CachedChestData> chestos = ChestCarryChestos(owned[i]);
                if (chestos == null || chestos.Count == 0) continue;
                chestCarryScratch.Clear();
                for (int j = 0; j < chestos.Count; j++)
                    if (!(chestos[j] is NpcPersonalChestData) && !HasLiveCarry(chestos[j]))
                        chestCarryScratch.Add(chestos[j]);
                if (chestCarryScratch.Count == 0) continue;
                AnnounceChestCarry(owned[i], chestCarryScratch, LocalHasDoubleTeleporters(local));
            }
        }

        /// <summary>
        /// Matches by reference, and only unresolved slots count, so a resolved chest may be
        /// announced again.
        /// </summary>
        bool HasLiveCarry(CachedChestData data)
        {
            for (int i = 0; i < pendingChestCarryOrder.Count; i++)
            {
                PendingChestCarry pending;
                if (!pendingChestCarries.TryGetValue(pendingChestCarryOrder[i], out pending)) continue;
                for (int j = 0; j < pending.chests.Count; j++)
                    if (ReferenceEquals(pending.chests[j], data) && !pending.resolved[j]) return true;
            }
            return false;
        }

        /// <summary>
        /// Matches an ack to its pending token. An echo must either be empty or have exactly one
        /// record per pending record.
        /// </summary>
        void HandleChestCarryAck(byte[] packet)
        {
            if (!IsClient) return;
            uint token;
            byte status, reason;
            List<ChestCarryWire.Record> echoed;
            if (!ChestCarryWire.ReadAck(packet, out token, out status, out reason, out echoed)) return;
            PendingChestCarry pending;
            if (!pendingChestCarries.TryGetValue(token, out pending)) return;
            if (echoed.Count != 0 && echoed.Count != pending.records.Count) return;
            chestCarryAcks++;
            // Status 3 is a rejection. Reason 6 drops the entry, reason 5 is treated as
            // acknowledged while waiting for the resolve, and any other reason keeps the same
            // token with slow retries.
            if (status == 3)
            {
                chestCarryRejected++;
                if (reason == 6)
                {
                    pendingChestCarries.Remove(token);
                    pendingChestCarryOrder.Remove(token);
                    return;
                }
                if (reason == 5)
                {
                    pending.acknowledged = true;
                    ChestCarryLog("ack", "CHESTCARRY: announce token=" + token + " answered stale (already resolved upstream), waiting for the resolve");
                    return;
                }
                pending.slow = true;
                pending.nextRetryAt = Time.unscaledTime + 3f;
                ChestCarryLog("ack", "CHESTCARRY: announce rejected token=" + token + " reason=" + reason + " (will retry slowly with the same token)");
                return;
            }
            // The host's echoed quality, flags and pad overwrite each unresolved record and the
            // cached chest itself. The rebuilt packet makes later retries carry the host's values.
            if (echoed.Count > 0)
            {
                for (int i = 0; i < echoed.Count; i++)
                {
                    if (pending.resolved[i]) continue;
                    ChestCarryWire.Record original = pending.records[i];
                    original.quality = echoed[i].quality;
                    original.flags = echoed[i].flags;
                    original.pad = echoed[i].pad;
                    pending.records[i] = original;
                    pending.chests[i].Deserialize(ChestCarryWire.Serialize(original.quality, original.flags));
                }
                pending.packet = ChestCarryWire.BuildCarry(token, mySlot, pending.records);
                pending.authorityReceived = true;
                AcceptChestCarrySource(pending);
            }
            // Clearing slow hands the entry to the resolve path in TickChestCarryAnnounces.
            pending.acknowledged = true;
            pending.slow = false;
            ChestCarryLog("ack", "CHESTCARRY: announce " + (status == 2 ? "duplicate" : "registered") + " token=" + token);
        }

        /// <summary>
        /// Spawns chests the host has placed and resolves this client's own pending entries when
        /// the origin slot is its own.
        /// </summary>
        void HandleChestCarryRemove(byte[] packet)
        {
            if (!IsClient) return;
            uint token;
            List<ChestCarryWire.RemoveRecord> records;
            if (!ChestCarryWire.ReadRemove(packet, out token, out records)) return;
            // Byte 5 holds the slot that originated the carry.
            byte originSlot = packet[5];
            PendingChestCarry ownPending = null;
            if (originSlot == mySlot) pendingChestCarries.TryGetValue(token, out ownPending);
            for (int i = 0; i < records.Count; i++)
            {
                ChestCarryWire.RemoveRecord rec = records[i];
                // The ordinal fills the low 16 bits and the origin/token key the bits above, so
                // each chest of each announce has its own key.
                long key = (ChestCarryKey(originSlot, token) << 16) | rec.ordinal;
                // Already-resolved keys are skipped, so a repeated remove packet never spawns a
                // second chest.
                if (chestCarryResolvedKeys.Contains(key))
                {
                    chestCarryIgnored++;
                    continue;
                }
                string data = ChestCarryWire.Serialize(rec.quality, rec.flags);
                // A record placed on a floor below the current one is resolved without spawning.
                bool laterThanMe = rec.floor < myFloor;
                bool spawned = false;
                try
                {
                    // A chest spawns only when the record's floor is the current one. A record for
                    // a later floor is neither spawned nor remembered, so a repeat can still place
                    // it there.
                    if (rec.floor == myFloor && data != null)
                    {
                        CachedChestData cached = new CachedChestData(data);
                        // Coordinates are truncated to an integer cell, and the cell is marked
                        // occupied after spawning.
                        IntVector2 cell = new IntVector2((int)rec.x, (int)rec.y);
                        cached.SpawnChest(cell);
                        MarkChestCarryOccupied(cell);
                        spawned = true;
                        chestCarrySpawned++;
                    }
                }
                catch (Exception ex) { LogBoth("Chest carry spawn failed: " + ex.Message); }
                // A spawn that throws on the current floor leaves the key unremembered, so a
                // resend can retry it.
                if (spawned || laterThanMe)
                {
                    RememberResolvedCarry(key);
                    // The ordinal is bounds-checked against this client's own pending entry before
                    // touching its lists.
                    if (ownPending != null && rec.ordinal < ownPending.chests.Count)
                    {
                        CachedChestData cached = ownPending.chests[(int)rec.ordinal];
                        if (!ownPending.resolved[(int)rec.ordinal])
                        {
                            ownPending.resolved[(int)rec.ordinal] = true;
                            // The chest leaves the item's cache only once, on its first
                            // resolution.
                            RemoveCachedChest(ownPending.item, cached);
                        }
                        bool allResolved = true;
                        for (int r = 0; r < ownPending.resolved.Count; r++)
                            if (!ownPending.resolved[r]) { allResolved = false; break; }
                        // When every slot is resolved, the pending entry and its order slot are
                        // removed.
                        if (allResolved)
                        {
                            pendingChestCarries.Remove(token);
                            pendingChestCarryOrder.Remove(token);
                        }
                    }
                    chestCarryResolvesReceived++;
                    int ends = 1;
                    ChestCarryLog("resolve", "CHESTCARRY: token=" + token + " ordinal=" + rec.ordinal + " cell=" + (int)rec.x + "," + (int)rec.y + " quality=" + ChestCarrryQualityName(rec.quality) + " flags=" + rec.flags + " pad=" + rec.pad + " placedFloor=" + rec.floor + " spawned=" + (spawned ? 1 : 0) + " ends=" + ends);
                }
            }
        }
    }
}
