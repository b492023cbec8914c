/*
 * Keeps the Resourceful Rat mines hidden trapdoor in sync between host and clients, and manages
 * the client's crash-recovery journal and its reconnect handshake. For the trapdoor, clients batch
 * their digging and goop marks into request messages every 0.1 s. The host applies them with
 * ApplyRatTrapdoorRequest and broadcasts the blend mask in 16 sequenced chunks, along with reveal
 * and open state and rolling snapshots. Clients merge these into a mirror and push it onto the
 * local door. While a client replays Open, the shared ratTrapdoorReplay field steers the Harmony
 * patches so the room is placed where the host put it. The recovery half picks the journal file
 * for the current save slot and loads and matches it. It also builds a nonce handshake that is
 * only valid while every captured session and player reference is unchanged.
 */
using BepInEx;
using Dungeonator;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Host side of a client request. It returns 4 when the id is unknown or the door object is
        /// gone, and 1 otherwise, including for operation codes it does not handle. Only operations
        /// 6 to 9 act on the door.
        /// </summary>
        private byte ApplyRatTrapdoorRequest(RatTrapdoorMessage value)
        {
            RatTrapdoorBinding binding;
            if (!ratTrapdoors.TryGetValue(value.Id, out binding) || binding.Door == null) return 4;
            ResourcefulRatMinesHiddenTrapdoor door = binding.Door;
            // Each dig packs a cell of a 64-wide grid into one number, so Pixel 130 becomes
            // IntVector2(2, 2). The private soft-radius method is invoked by reflection once per
            // dig, in the order the digs were sent.
            if (value.Operation == 6) foreach (RatTrapdoorDig dig in value.Digs) RatSoftRadius.Invoke(door, new object[] { new IntVector2(dig.Pixel % 64, dig.Pixel / 64), (int)dig.Radius, dig.Amount });
            else if (value.Operation == 7)
            {
                Color[] colors = (Color[])RatBlendColors.GetValue(door);
                // The 32-byte Pixels field is a 256-bit set over a 16x16 grid. Each set bit
                // whitens a 4x4 block of the 64-wide colour array. For example, bit 17 is cell
                // column 1, row 1, so it writes x 4..7 and y 4..7, at indices (4+y)*64+4+x.
                for (int pixel = 0; pixel < 256; pixel++) if ((value.Pixels[pixel / 8] & (1 << pixel % 8)) != 0) for (int x = 0; x < 4; x++) for (int y = 0; y < 4; y++) colors[((pixel / 16) * 4 + y) * 64 + (pixel % 16) * 4 + x] = Color.white;
                // The colours were changed in place through the reflected array, so the dirty flag
                // is set by reflection as well.
                RatBlendDirty.SetValue(door, true);
            }
            else if (value.Operation == 8)
            {
                // ratTrapdoorBlank names this door only while OnBlank runs. The finally block
                // clears it even if OnBlank throws, so it cannot leak into later frames.
                ratTrapdoorBlank = door;
                try { door.OnBlank(); } finally { ratTrapdoorBlank = null; }
            }
            else if (value.Operation == 9) door.OnNearbyExplosion(new Vector3(value.ExplosionX, value.ExplosionY, 0f));
            return 1;
        }
        /// <summary>
        /// As a Harmony prefix, returning false skips the patched method. A client in a started
        /// session therefore runs it only inside the replay window that ApplyRatTrapdoorMirror
        /// opens by setting ratTrapdoorReplay. Hosts, single player and pre-session play always run
        /// it.
        /// </summary>
        public static bool RatTrapdoorOpenPrefix()
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin == null || !plugin.sessionStarted || !plugin.IsClient
                || plugin.ratTrapdoorReplay != null;
        }
        /// <summary>
        /// Runs only during a client replay that has a pending teleporter journal restore. The
        /// restore coroutine starts only if the saved position rounds to a valid FLOOR cell whose
        /// room is in the cluster just returned, so the player is not restored into a room that
        /// does not exist yet.
        /// </summary>
        public static void RatTrapdoorClusterPostfix(Dungeon __instance, List<RoomHandler> __result)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.ratTrapdoorReplay == null) return;
            ClientJournalRestore restore = plugin.pendingTeleporterJournalPosition;
            if (restore == null) return;
            IntVector2 position = restore.snapshot.position.ToIntVector2(VectorConversions.Round);
            DungeonData data = __instance.data;
            if (data.CheckInBoundsAndValid(position) && data[position].type == CellType.FLOOR
                && __result.Contains(data[position].parentRoom))
                plugin.StartCoroutine(plugin.RestoreTeleporterJournalPosition(restore));
        }
        /// <summary>
        /// Works on copies of each instruction, so labels and exception blocks are kept. Only the
        /// first DungeonData.Width read is redirected. Its callvirt becomes a static call, and the
        /// DungeonData instance already on the stack becomes the argument. Every
        /// MultidimensionalArrayResize&lt;CellData&gt; call is swapped for RatTrapdoorResizeCells,
        /// which has the same parameter order.
        /// </summary>
        public static IEnumerable<CodeInstruction> RatTrapdoorClusterTranspiler(IEnumerable<CodeInstruction> original)
        {
            MethodInfo width = AccessTools.PropertyGetter(typeof(DungeonData), "Width");
            bool originRead = false;
            foreach (CodeInstruction instruction in original)
            {
                CodeInstruction copy = new CodeInstruction(instruction);
                if (!originRead && copy.Calls(width))
                {
                    originRead = true;
                    copy.opcode = OpCodes.Call;
                    copy.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "RatTrapdoorClusterWidth");
                }
                MethodInfo method = copy.operand as MethodInfo;
                if (copy.opcode == OpCodes.Call && method != null && method.DeclaringType == typeof(BraveUtility)
                    && method.Name == "MultidimensionalArrayResize" && method.IsGenericMethod
                    && method.GetGenericArguments()[0] == typeof(CellData))
                    copy.operand = AccessTools.Method(typeof(EtgMultiplayerPlugin), "RatTrapdoorResizeCells");
                yield return copy;
            }
        }
        /// <summary>
        /// Outside a replay it returns the real width. During a replay it returns the host's
        /// TargetX minus 6; for example, TargetX 100 gives 94.
        /// </summary>
        public static int RatTrapdoorClusterWidth(DungeonData data)
        {
            EtgMultiplayerPlugin plugin = Instance;
            return plugin == null || plugin.ratTrapdoorReplay == null
                ? data.Width : plugin.ratTrapdoorReplay.TargetX - 6;
        }
        /// <summary>
        /// During a replay the growth the caller asked for is kept, but it is re-based on the
        /// host's target. With oldWidth 200, a requested newWidth of 250 and TargetX 300, the new
        /// width is max(200, 50 + 294) = 344. Height never shrinks, and width never drops below the
        /// old width.
        /// </summary>
        public static CellData[][] RatTrapdoorResizeCells(
            CellData[][] cells, int oldWidth, int oldHeight, int newWidth, int newHeight)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null && plugin.ratTrapdoorReplay != null)
                newWidth = Math.Max(oldWidth, newWidth - oldWidth + plugin.ratTrapdoorReplay.TargetX - 6);
            return BraveUtility.MultidimensionalArrayResize(cells, oldWidth, oldHeight, newWidth, Math.Max(oldHeight, newHeight));
        }
        /// <summary>
        /// Called with the frame delta, which this method does not use; timing comes from
        /// Time.unscaledTime. On clients, mirrors are applied every call, before the throttle.
        /// Sending happens at most once per 0.1 s for each door.
        /// </summary>
        private void TickRatTrapdoors(float dt)
        {
            foreach (RatTrapdoorBinding binding in ratTrapdoors.Values)
            {
                if (binding.Door == null) continue;
                RatTrapdoorMirror mirror;
                if (IsClient && ratTrapdoorMirrors.TryGetValue(binding.Id, out mirror)) ApplyRatTrapdoorMirror(binding, mirror);
                if (Time.unscaledTime < binding.SendAt) continue;
                binding.SendAt = Time.unscaledTime + 0.1f;
                if (IsClient)
                {
                    if (binding.Digs.Count > 0)
                    {
                        // Digs are keyed by packed pixel, so repeated digs on one pixel were
                        // already merged. Entries with zero or negative amounts are dropped. A
                        // message is flushed every 128 digs, so 300 digs go out as 128, 128 and
                        // 44.
                        List<RatTrapdoorDig> find = new List<RatTrapdoorDig>();
                        foreach (KeyValuePair<int, float> dig in binding.Digs)
                        {
                            if (dig.Value <= 0f) continue;
                            // The key is cast to ushort, which fits the 64x64 grid's 4096 pixels.
                            // The radius is fixed at 10 for every client dig.
                            find.Add(new RatTrapdoorDig { Pixel = (ushort)dig.Key, Radius = 10, Amount = dig.Value });
                            if (find.Count == 128) { SendRatTrapdoorRequest(binding, new RatTrapdoorMessage { Operation = 6, Digs = find.ToArray() }); find.Clear(); }
                        }
                        if (find.Count > 0) SendRatTrapdoorRequest(binding, new RatTrapdoorMessage { Operation = 6, Digs = find.ToArray() });
                        binding.Digs.Clear();
                    }
                    // The goop bitset is sent whole, then cleared in place, because the same array
                    // is reused for the next interval.
                    if (binding.GoopPending)
                    { SendRatTrapdoorRequest(binding, new RatTrapdoorMessage { Operation = 7, Pixels = binding.PendingGoop }); Array.Clear(binding.PendingGoop, 0, binding.PendingGoop.Length); binding.GoopPending = false; }
                }
                else PublishRatTrapdoor(binding);
            }
        }

        /// <summary>
        /// The host compares the live door against the last state it sent and broadcasts only the
        /// chunks that differ. It then trickles out the remaining chunks as a snapshot, so late or
        /// lossy clients converge. The same RatTrapdoorMessage object is mutated and rebuilt for
        /// every packet.
        /// </summary>
        private void PublishRatTrapdoor(RatTrapdoorBinding binding)
        {
            ResourcefulRatMinesHiddenTrapdoor door = binding.Door;
            RatTrapdoorMessage state = binding.State;
            bool[] changed = binding.ChangedChunks;
            Array.Clear(changed, 0, changed.Length);
            // A zero Sequence means nothing has been sent yet, so the first publish always
            // broadcasts.
            bool anything = state.Sequence == 0;
            if (binding.MaskChanged)
            {
                Color[] colors = (Color[])RatBlendColors.GetValue(door);
                for (int i = 0; i < colors.Length; i++)
                {
                    // Each pixel is stored as two bytes, red then green, quantised to 0..255; blue
                    // and alpha are not sent. Pixel i lands in chunk i/256, so each chunk covers
                    // 512 bytes and 16 chunks cover 4096 pixels.
                    byte red = (byte)Mathf.RoundToInt(Mathf.Clamp01(colors[i].r) * 255f), green = (byte)Mathf.RoundToInt(Mathf.Clamp01(colors[i].g) * 255f);
                    if (state.Pixels[i * 2] != red || state.Pixels[i * 2 + 1] != green)
                    { state.Pixels[i * 2] = red; state.Pixels[i * 2 + 1] = green; changed[i / 256] = true; anything = true; }
                }
                binding.MaskChanged = false;
            }
            RoomHandler created = (RoomHandler)RatCreatedRoom.GetValue(door);
            // Bit 1 means the hidden room has been created, and bit 2 means the lock is no longer
            // suppressed.
            byte flags = (byte)((created == null ? 0 : 1) | (door.Lock.Suppress ? 0 : 2));
            if (state.Reveal != door.RevealPercentage || state.Flags != flags)
            {
                state.Reveal = door.RevealPercentage; state.Flags = flags;
                // The target is the created room's base position, or (0, 0) before creation.
                // Clients feed it to the width patches during replay.
                state.TargetX = created == null ? 0 : created.area.basePosition.x;
                state.TargetY = created == null ? 0 : created.area.basePosition.y;
                // Reveal, flags and target are sent with every chunk, but a change to them is
                // reported through chunk 0.
                changed[0] = true; anything = true;
            }
            if (anything)
            {
                state.Sequence++;
                // The sequence skips 0 on wraparound, because receivers treat a chunk sequence of
                // 0 as never received.
                if (state.Sequence == 0) state.Sequence++;
                for (byte chunk = 0; chunk < 16; chunk++) if (changed[chunk])
                { state.Chunk = chunk; BroadcastWorldPacket(RatTrapdoorWire.Build(state, WireRevision)); }
            }
            // Every 3 s a snapshot pass starts at chunk 0.
            if (binding.SnapshotCursor < 0 && Time.unscaledTime >= binding.SnapshotAt) binding.SnapshotCursor = 0;
            // Once the door is fully revealed the mask is no longer needed, so the pass sends only
            // chunk 0 (unless it was just sent) and then schedules the next pass.
            if (binding.SnapshotCursor >= 0 && state.Reveal >= 1f)
            {
                if (!anything || !changed[0])
                { state.Chunk = 0; BroadcastWorldPacket(RatTrapdoorWire.Build(state, WireRevision)); }
                binding.SnapshotCursor = -1; binding.SnapshotAt = Time.unscaledTime + 3f; return;
            }
            // A pass sends at most two chunks per call and skips chunks already broadcast this
            // call. At 0.1 s per call, the 16 chunks take about 0.8 s. The cursor then returns to
            // -1 and the next pass is scheduled 3 s later.
            for (int sent = 0; sent < 2 && binding.SnapshotCursor >= 0; )
            {
                int chunk; binding.SnapshotCursor = (chunk = binding.SnapshotCursor) + 1;
                if (!anything || !changed[chunk])
                { state.Chunk = (byte)chunk; BroadcastWorldPacket(RatTrapdoorWire.Build(state, WireRevision)); sent++; }
                if (binding.SnapshotCursor == 16) { binding.SnapshotCursor = -1; binding.SnapshotAt = Time.unscaledTime + 3f; }
            }
        }

        /// <summary>
        /// A mirror is created the first time an id is seen, even if the packet is then rejected.
        /// Packets whose chunk index or byte range would fall outside the mirror are dropped.
        /// </summary>
        private void HandleRatTrapdoorState(RatTrapdoorMessage value)
        {
            RatTrapdoorMirror mirror;
            if (!ratTrapdoorMirrors.TryGetValue(value.Id, out mirror))
            { mirror = new RatTrapdoorMirror(); ratTrapdoorMirrors[value.Id] = mirror; }
            if (value.Pixels == null || value.Chunk >= mirror.ChunkSequences.Length
                || value.Chunk * 512 + value.Pixels.Length > mirror.Pixels.Length) return;
            // Sequences are compared through a wrapped signed difference. A last sequence of
            // 0xFFFFFFFF followed by 1 gives a difference of 2, so 1 counts as newer. The
            // whole-door state follows the newest packet from any chunk.
            if (mirror.State == null || unchecked((int)(value.Sequence - mirror.State.Sequence)) > 0) mirror.State = value;
            uint last = mirror.ChunkSequences[value.Chunk];
            // Each chunk keeps its own sequence, so out-of-order or duplicate chunk packets cannot
            // roll back mask bytes that newer ones already wrote.
            if (last != 0 && unchecked((int)(value.Sequence - last)) <= 0) return;
            mirror.ChunkSequences[value.Chunk] = value.Sequence;
            int offset = value.Chunk * 512;
            // MaskChanged is raised only when a byte actually differs, so a snapshot that repeats
            // known data causes no texture upload.
            for (int i = 0; i < value.Pixels.Length; i++) if (mirror.Pixels[offset + i] != value.Pixels[i])
            { mirror.Pixels[offset + i] = value.Pixels[i]; mirror.MaskChanged = true; }
        }

        /// <summary>
        /// Runs every tick on clients. It returns early when no new mask bytes arrived and this
        /// sequence was already applied.
        /// </summary>
        private void ApplyRatTrapdoorMirror(RatTrapdoorBinding binding, RatTrapdoorMirror mirror)
        {
            ResourcefulRatMinesHiddenTrapdoor door = binding.Door;
            RatTrapdoorMessage state = mirror.State;
            if (state == null || (!mirror.MaskChanged && binding.AppliedSequence == state.Sequence)) return;
            if (mirror.MaskChanged)
            {
                Color[] colors = (Color[])RatBlendColors.GetValue(door);
                for (int i = 0; i < colors.Length; i++)
                {
                    float green = mirror.Pixels[i * 2 + 1] / 255f;
                    // Green is copied into blue, and alpha is fixed at 1, because only red and
                    // green travel on the wire.
                    colors[i] = new Color(mirror.Pixels[i * 2] / 255f, green, green, 1f);
                }
                Texture2D texture = (Texture2D)RatBlendTexture.GetValue(door);
                // SetPixels only stages the colours; Apply uploads them to the GPU texture.
                texture.SetPixels(colors); texture.Apply();
                mirror.MaskChanged = false;
            }
            if (door.RevealPercentage != state.Reveal)
            {
                door.RevealPercentage = state.Reveal;
                // Both blend materials get the same minimum, so the door and its lock reveal
                // together. The private dust update is then invoked by reflection.
                door.BlendMaterial.SetFloat("_BlendMin", state.Reveal);
                door.LockBlendMaterial.SetFloat("_BlendMin", state.Reveal);
                RatUpdateDust.Invoke(door, null);
            }
            // Unsuppressing the lock is one-way. A later state cannot suppress it again here, and
            // the minimap icon is registered only on that first change.
            if ((state.Flags & 2) != 0 && door.Lock.Suppress)
            {
                door.Lock.Suppress = false;
                Minimap.Instance.RegisterRoomIcon(door.transform.position.GetAbsoluteRoom(), door.MinimapIcon, false);
            }
            // Open is replayed only while the door has no created room. ratTrapdoorReplay is set
            // for the duration so that the prefix lets Open run, and so the cluster patches use
            // the host's TargetX.
            if ((state.Flags & 1) != 0 && !(bool)RatHasCreatedRoom.GetValue(door))
            {
                ratTrapdoorReplay = state;
                try { door.Open(); } finally { ratTrapdoorReplay = null; }
            }
            // Recording the sequence lets the early return skip identical states on later ticks.
            binding.AppliedSequence = state.Sequence;
        }

        /// <summary>
        /// Drops all bindings and mirrors, and both replay and blank markers, so no door reference
        /// survives into the next session or floor.
        /// </summary>
        private void ClearRatTrapdoors()
        {
            ratTrapdoors.Clear();
            ratTrapdoorMirrors.Clear();
            ratTrapdoorReplay = null;
            ratTrapdoorBlank = null;
        }

        /// <summary>
        /// True only for the live client instance in a started session with an assigned slot, ids,
        /// epoch and origin binding, on the floor it follows, and not during floor loading or a
        /// journal restore. The player's inventory, consumables and health must exist, and its coop
        /// life must carry this participant id. There are two modes. In host-resume mode the local
        /// recovery must be finished and a prepared checkpoint must carry a real id. Otherwise a
        /// pending journal must be applied and committed.
        /// </summary>
        private bool RecoveryHandshakeOwnerReady()
        {
            if (Instance != this || !recoveryRuntimeEnabled || !IsClient || !sessionStarted || clientJournalRestoreActive
                || mySlot == 0 || wireSessionId == Guid.Empty || participantId == Guid.Empty || localOriginBinding == 0
                || sessionEpoch == 0 || !GameManager.HasInstance || currentFloorDescriptor == null
                || clientLoadingFloor != null || lastFollowedFloor != myFloor) return false;
            GameManager manager = GameManager.Instance;
            PlayerController player = manager.PrimaryPlayer;
            if (manager.IsFoyer || manager.IsLoadingLevel || manager.Dungeon == null || manager.Dungeon.data == null
                || player == null || player.inventory == null || player.carriedConsumables == null || player.healthHaver == null) return false;
            CoopLife life;
            if (!coopLives.TryGetValue(mySlot, out life) || life == null || life.identity != participantId) return false;
            if (clientHostResumeRequired)
                return !clientRecoveryRequired && clientHostResumeApplied && clientHostResumePrepared
                    && clientHostCheckpoint != null && clientHostCheckpoint.id != Guid.Empty;
            return clientRecoveryRequired && clientRecoveryApplied && pendingClientJournal != null
                && ClientJournalRestoreCommitted(pendingClientJournal);
        }

        /// <summary>
        /// A stored handshake stays valid only while every object and id captured at send time is
        /// unchanged. This covers the game manager, player parts, dungeon data, floor descriptor,
        /// session ids, journal and checkpoint, and the slot-0 transport and identity peers down to
        /// their generations. Any swap makes it stale.
        /// </summary>
        private bool ClientRecoveryHandshakeCurrent(ClientRecoveryHandshake pending)
        {
            if (pending == null || !RecoveryHandshakeOwnerReady()) return false;
            GameManager manager = GameManager.Instance;
            PlayerController player = pending.player;
            if (!ReferenceEquals(manager, pending.manager) || player == null || !ReferenceEquals(manager.PrimaryPlayer, player)
                || !ReferenceEquals(player.inventory, pending.inventory) || !ReferenceEquals(player.carriedConsumables, pending.consumables)
                || !ReferenceEquals(player.healthHaver, pending.health)
                || !ReferenceEquals(manager.Dungeon, pending.dungeon) || !ReferenceEquals(manager.Dungeon.data, pending.data)
                || !ReferenceEquals(currentFloorDescriptor, pending.descriptor)) return false;
            if (wireSessionId != pending.wire || runId != pending.run || participantId != pending.participant
                || sessionEpoch != pending.epoch || localOriginBinding != pending.binding || mySlot != pending.slot
                || myFloor != pending.floor || ParticipantForSlot(0) != pending.host || !manualPeer.Equals(pending.connection)
                || clientHostResumeRequired != pending.hostResume || !ReferenceEquals(pendingClientJournal, pending.journal)
                || !ReferenceEquals(clientHostCheckpoint, pending.checkpoint) || clientHostTransfer != pending.transfer) return false;
            // The checkpoint's id, epoch and layout are also compared with the values copied at
            // capture, because the same checkpoint object could be mutated in place.
            if (pending.checkpoint != null && (pending.checkpoint.id != pending.checkpointId
                || pending.checkpoint.epoch != pending.checkpointEpoch || pending.checkpoint.layout != pending.checkpointLayout)) return false;
            Peer transport, identity;
            // The host must be reachable both as the transport peer under the manual connection
            // and as the admitted identity in slot 0, with the same handle, generation and binding
            // as when captured.
            return peers.TryGetValue(pending.connection, out transport) && ReferenceEquals(transport, pending.transport) && transport != null
                && transport.handle.Equals(pending.connection) && transport.assignedSlot == 0 && !transport.transportRecoveryPending
                && transport.connectionGeneration == pending.transportGeneration && transport.originBinding == pending.transportBinding
                && transport.participantId == pending.transportParticipant
                && remotePlayers.TryGetValue(0, out identity) && ReferenceEquals(identity, pending.identity) && identity != null
                && identity.handle.Equals(pending.connection) && identity.assignedSlot == 0
                && identity.connectionGeneration == pending.identityGeneration && identity.originBinding == pending.identityBinding
                && identity.participantId == pending.host && RemoteIdentityAdmitted(0, pending.identityBinding, identity);
        }

        /// <summary>
        /// Sends or re-sends the client half of the recovery handshake. A still-current handshake
        /// is reused, so retries carry the same nonce. Otherwise a fresh snapshot is taken and
        /// validated before it is kept.
        /// </summary>
        private void SendClientRecoveryHandshake()
        {
            if (clientRecoveryCompletionActive) return;
            // Drops any stored handshake as soon as the owner stops being ready, so an old nonce
            // can never be re-sent later.
            if (!RecoveryHandshakeOwnerReady()) { clientRecoveryHandshake = null; return; }
            if (!ClientRecoveryHandshakeCurrent(clientRecoveryHandshake))
            {
                clientRecoveryHandshake = null;
                Peer transport, identity;
                if (!peers.TryGetValue(manualPeer, out transport) || transport == null
                    || !remotePlayers.TryGetValue(0, out identity) || identity == null) return;
                GameManager manager = GameManager.Instance;
                PlayerController player = manager.PrimaryPlayer;
                ClientRecoveryHandshake pending = new ClientRecoveryHandshake
                {
                    nonce = Guid.NewGuid(), wire = wireSessionId, run = runId, participant = participantId,
                    host = ParticipantForSlot(0), epoch = sessionEpoch, binding = localOriginBinding, slot = mySlot, floor = myFloor,
                    connection = manualPeer, transport = transport, identity = identity,
                    transportParticipant = transport.participantId, transportBinding = transport.originBinding,
                    transportGeneration = transport.connectionGeneration,
                    identityBinding = identity.originBinding, identityGeneration = identity.connectionGeneration,
                    manager = manager, player = player, inventory = player.inventory, consumables = player.carriedConsumables,
                    health = player.healthHaver, dungeon = manager.Dungeon, data = manager.Dungeon.data,
                    descriptor = currentFloorDescriptor, hostResume = clientHostResumeRequired, journal = pendingClientJournal,
                    checkpoint = clientHostCheckpoint, transfer = clientHostTransfer,
                    checkpointId = clientHostCheckpoint == null ? Guid.Empty : clientHostCheckpoint.id,
                    checkpointEpoch = clientHostCheckpoint == null ? 0u : clientHostCheckpoint.epoch,
                    checkpointLayout = clientHostCheckpoint == null ? 0u : clientHostCheckpoint.layout
                };
                // Checking the new snapshot at once rejects it when the host participant is
                // unknown, or when the slot-0 identity is not admitted or does not line up with
                // the transport.
                if (pending.host == Guid.Empty || !ClientRecoveryHandshakeCurrent(pending)) return;
                clientRecoveryHandshake = pending;
            }
            byte[] packet = BuildRecoveryHandshake(1, mySlot, sessionEpoch, myFloor, connectionProcessId);
            // The nonce is written into the packet after it is built, at the fixed nonce offset.
            Array.Copy(clientRecoveryHandshake.nonce.ToByteArray(), 0, packet, RecoveryHandshakeNonceOffset, 16);
            SendTo(packet, manualPeer);
        }

        /// <summary>
        /// A reply counts only if it comes from the manual peer, the stored handshake is still
        /// current, and the reply carries our nonce at the same offset.
        /// </summary>
        private bool ClientRecoveryHandshakeMatches(byte[] packet, PeerHandle source)
        {
            return source.Equals(manualPeer) && ClientRecoveryHandshakeCurrent(clientRecoveryHandshake)
                && ReadParticipantId(packet, RecoveryHandshakeNonceOffset) == clientRecoveryHandshake.nonce;
        }

        /// <summary>
        /// A broader gate than ClientUplinkMuted. It also blocks while the GunSoul world is
        /// recovering, or when nothing has been received for over 2 s.
        /// </summary>
        private bool ClientRecoveryBlocked
        {
            get
            {
                return recoveryRuntimeEnabled && IsClient && sessionStarted
                    && (clientRecoveryRequired || clientHostResumeRequired || gunSoulWorldRecovering || mySlot == 0 || sinceLastRx > 2f);
            }
        }

        private bool ClientUplinkMuted
        {
            get
            {
                return recoveryRuntimeEnabled && IsClient && sessionStarted
                    && (clientRecoveryRequired || clientHostResumeRequired || mySlot == 0);
            }
        }

        /// <summary>
        /// The recovery directory defaults to a folder under the BepInEx config path. The
        /// -etgm-recovery-dir argument overrides it, and if it is given more than once the last one
        /// wins. GetFullPath resolves a relative override against the current directory.
        /// </summary>
        private void InitializeRecovery()
        {
            recoveryDirectory = Path.Combine(Paths.ConfigPath, "EtgMultiplayerRecovery");
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++) if (args[i] == "-etgm-recovery-dir") recoveryDirectory = args[i + 1];
            recoveryDirectory = Path.GetFullPath(recoveryDirectory);
            recoveryRuntimeEnabled = true;
            // If the stats manager is not up yet, the slot is picked up later by the save-slot
            // postfix.
            if (GameStatsManager.HasInstance) RefreshRecoverySaveSlot();
        }

        public static void RecoverySaveSlotLoadedPostfix()
        {
            if (Instance != null) Instance.RefreshRecoverySaveSlot();
        }

        /// <summary>
        /// The name joins role, participant id as 32 hex digits without hyphens, and the save
        /// slot's string form, so each participant and slot has its own file.
        /// </summary>
        private string RecoverySlotPath(string role, SaveManager.SaveSlot saveSlot)
        {
            return Path.Combine(recoveryDirectory, role + "-" + participantId.ToString("N") + "-slot-" + saveSlot + ".bin");
        }

        /// <summary>
        /// Does nothing while the save slot is unchanged. On a change it first waits for pending
        /// recovery writes, then clears every host checkpoint, continuation and client journal
        /// field. Only then does it point at the new slot's file, so no state from the old slot can
        /// be written or applied under the new one.
        /// </summary>
        private void RefreshRecoverySaveSlot()
        {
            SaveManager.SaveSlot slot = SaveManager.CurrentSaveSlot;
            if (recoverySaveSlot == slot) return;
            CompleteClientRecoveryWrite(true);
            WaitForIncomeRecoveryWrite();
            ReleaseRecoveryProtection();
            continuingHostCheckpoint = null;
            availableHostCheckpoint = pendingHostCheckpoint = null;
            hostContinuationPending = hostContinuationPrepared = hostSelectingCharacter = false;
            hostCheckpointBarrier = null;
            clientCheckpointNativeRestore = null;
            activeCheckpointNativeRestore = hostCheckpointNativeRestore = null;
            checkpointNativeRestores.Clear();
            ResetClientHostContinuation();
            ReleaseClientCheckpoint();
            lastClientCheckpoint = Guid.Empty;
            availableClientJournal = pendingClientJournal = null;
            clientRecoveryReloadRequired = false;
            lastClientJournalBytes = bufferedClientJournal = null;
            clientRecoveryRequired = clientRecoveryApplied = recoverySelectingCharacter = false;
            clientRecoveryCompletedEpoch = 0;
            ClearClientInventoryPreparation();
            clientJournalRestores.Clear();
            clientRecoveryCompletions.Clear();
            clientJournalRestoreActive = clientRecoveryCompletionActive = false;
            recoveryError = hostCheckpointError = "";
            hostCheckpointRetry = hostCheckpointNoticeUntil = 0f;
            recoverySaveSlot = slot;
            clientRecoveryPath = RecoverySlotPath("client", slot);
            // A write that failed earlier for this path is retried before the file is read, so a
            // newer pending journal is not shadowed by a stale one on disk.
            RetryFailedClientRecoveryWrite(clientRecoveryPath);
            try
            {
                bufferedClientJournal = ReadRecoveryFile(clientRecoveryPath, 2);
                // A file that exists but decodes to null is reported as damaged. A missing slot
                // file next to an old file without a slot is reported as unmigratable and left
                // untouched.
                if (File.Exists(clientRecoveryPath) && bufferedClientJournal == null)
                    SetRecoveryError("Recovery file is damaged or incompatible.");
                else if (!File.Exists(clientRecoveryPath) && File.Exists(Path.Combine(recoveryDirectory, "client-" + participantId.ToString("N") + ".bin")))
                    SetRecoveryError(MenuText("Legacy co-op recovery file has no save slot info and cannot be migrated automatically.", "旧联机续局记录没有存档槽信息，无法判定归属，不会自动迁移。"));
            }
            catch (Exception error)
            {
                SetRecoveryError("Cannot read recovery file: " + error.Message);
            }
            InitializeHostCheckpoint();
            // A buffered journal takes priority over contacting a peer; the early return skips
            // PrepareClientRecovery.
            if (bufferedClientJournal != null) { TryLoadBufferedClientJournal(); return; }
            if (HasManualPeer) PrepareClientRecovery(manualPeer);
        }

        private void TryLoadBufferedClientJournal()
        {
            // Decoding needs the pickup wire map, so the bytes stay buffered until it exists. If a
            // write to this path is still failing, the buffer is dropped instead, because the disk
            // copy is older than what the write holds.
            if (bufferedClientJournal == null || pickupWireMap == null) return;
            if (clientRecoveryPath != null && failedClientRecoveryWrites.ContainsKey(clientRecoveryPath)) { bufferedClientJournal = null; return; }
            LoadBufferedClientJournal();
            // The journal becomes pending only when it has not ended and its stored address
            // matches the current manual peer.
            if (HasManualPeer && availableClientJournal != null && !availableClientJournal.ended
                && ConnectionMatches(manualPeer, availableClientJournal.address))
                pendingClientJournal = availableClientJournal;
        }

        private void LoadBufferedClientJournal()
        {
            if (bufferedClientJournal == null || pickupWireMap == null) return;
            byte[] bytes = bufferedClientJournal;
            // The buffer is cleared before decoding, so a journal that throws or is rejected is
            // not retried on every call.
            bufferedClientJournal = null;
            try
            {
                ClientRecoveryJournal journal = DecodeClientJournal(bytes);
                if (journal == null) SetRecoveryError("Recovery journal is damaged or incompatible.");
                else if (journal.nativeSaveSlot != recoverySaveSlot)
                    SetRecoveryError(MenuText("This co-op recovery journal belongs to a different save slot; switch back to its original slot.", "这份联机续局记录不属于当前存档槽，请在原槽继续。"));
                else if (journal.identity == participantId && !journal.ended)
                {
                    availableClientJournal = journal;
                    clientRecoveryReloadRequired = false;
                }
            }
            catch (Exception error)
            {
                SetRecoveryError("Cannot read recovery file: " + error.Message);
            }
        }

        private void SetRecoveryError(string error)
        {
            // Logs only when the message changes, so a repeated error is written once.
            if (recoveryError != error) LogBoth("Recovery: " + error);
            recoveryError = error;
        }

        /// <summary>
        /// Matches a journal saved over a different connection by session facts rather than
        /// address. Identity, slot, epoch and host participant must all agree. It returns true
        /// without changes when a journal is already pending.
        /// </summary>
        private bool TryMatchCrossTransportClientJournal()
        {
            if (pendingClientJournal != null || availableClientJournal == null || availableClientJournal.ended)
                return pendingClientJournal != null;
            if (!IsClient || mySlot <= 0 || sessionEpoch == 0) return false;
            Guid host = ParticipantForSlot(0);
            if (host == Guid.Empty) return false;
            if (availableClientJournal.identity != participantId || availableClientJournal.slot != mySlot
                || availableClientJournal.epoch != sessionEpoch || availableClientJournal.host != host) return false;
            pendingClientJournal = availableClientJournal;
            LogBoth("Recovery: matched cross-transport client journal epoch=" + sessionEpoch + " slot=" + mySlot + " host=" + host);
            return true;
        }

        /// <summary>
        /// Resets all client recovery and revival state for a new connection attempt, then selects
        /// a journal for target. The journal is reloaded from disk when a reload was requested,
        /// none is held, or a write for the path failed.
        /// </summary>
        private void PrepareClientRecovery(PeerHandle target)
        {
            CompleteClientRecoveryWrite(true);
            WaitForIncomeRecoveryWrite();
            ClearBossRevival();
            ClearChestRevival();
            ClearCookieRevival();
            SetCoopChestMode(false);
            ClearHeroSacrifice();
            ResetClientHostContinuation();
            ReleaseRecoveryProtection();
            pendingClientJournal = null;
            clientRecoveryRequired = clientRecoveryApplied = recoverySelectingCharacter = false;
            ClearClientInventoryPreparation();
            clientRecoveryCompletedEpoch = 0;
            lastClientJournalBytes = null;
            if (clientRecoveryPath != null && (clientRecoveryReloadRequired || availableClientJournal == null
                || failedClientRecoveryWrites.ContainsKey(clientRecoveryPath)))
            {
                bufferedClientJournal = null;
                RetryFailedClientRecoveryWrite(clientRecoveryPath);
                // If the failed write still does not go through, nothing is read and no journal is
                // made pending.
                if (failedClientRecoveryWrites.ContainsKey(clientRecoveryPath)) return;
                try { bufferedClientJournal = ReadRecoveryFile(clientRecoveryPath, 2); }
                catch (Exception error) { SetRecoveryError("Cannot read recovery file: " + error.Message); return; }
                availableClientJournal = null;
                LoadBufferedClientJournal();
            }
            if (availableClientJournal != null && !availableClientJournal.ended && ConnectionMatches(target, availableClientJournal.address))
                pendingClientJournal = availableClientJournal;
        }

        private void ProtectForRecovery()
        {
            if (!GameManager.HasInstance) return;
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            if (player == null || player.healthHaver == null || player.specRigidbody == null) return;
            if (recoveryProtectedPlayer != player)
            {
                ReleaseRecoveryProtection();
                recoveryProtectedPlayer = player;
                // The original PreventAllDamage value is saved only when protection moves to a new
                // player. If coop protection already holds this player, the coop-saved value is
                // used, because the live flag is already overridden.
                recoverySavedPreventDamage = coopProtectedPlayer == player ? coopSavedPreventDamage : player.healthHaver.PreventAllDamage;
            }
            // Called repeatedly. Each call reapplies the input override, damage immunity and zero
            // velocity, and stops any firing.
            player.SetInputOverride(RecoveryInput);
            player.healthHaver.PreventAllDamage = true;
            player.specRigidbody.Velocity = Vector2.zero;
            Gun gun = player.CurrentGun;
            if (gun == null) return;
            // Guns prepped for a throw or with no owner are skipped and counted instead of calling
            // CeaseAttack.
            if (gun.IsPreppedForThrow || gun.CurrentOwner == null) { recoveryCeaseSkipped++; return; }
            try { gun.CeaseAttack(false, null); }
            catch (Exception error)
            {
                recoveryCeaseFailures++;
                // Failures are counted on every call, but only the first one is logged.
                if (recoveryCeaseFailures == 1) LogBoth("recovery cease-attack failed once and is now counted: " + error.Message);
            }
        }

        private bool IsPastSceneCutsceneScene()
        {
            FloorDescriptor descriptor = currentFloorDescriptor;
            return descriptor != null && IsPastScene(descriptor.scene);
        }
    }
}
