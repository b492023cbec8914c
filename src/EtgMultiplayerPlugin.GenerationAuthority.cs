/*
 * Makes a client build the same dungeon floor as the host by replaying the answers the host's
 * generation got from its stat, flag, encounter and clover queries. While a floor is assembling,
 * the host's answers collect in genDiagSeen. FreezeGenerationAssemblyReads, run as a prefix on
 * Dungeon.FloorReached, copies them into hostAssemblyReads. CaptureHostGenAuthoritySnapshot then
 * adds the layout bytes and spice stage, encodes everything as tab-separated text and hashes it
 * with SHA-256. The broadcast tick streams it in 1100-byte chunks, and the client reassembles
 * them, checks the digest, validates the layout and fills clientGenAuthority. From then on the
 * Harmony prefixes return the host's values, so capture must follow the freeze and must come
 * before any sending. The same partial class also times wrapped camera callbacks and drives the GC
 * pacing tick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using UnityEngine;
using Dungeonator;
using HarmonyLib;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Snapshot key for the base64 dungeon layout. Its presence in clientGenAuthority is what
        /// ClientGenAuthorityReadyForFloor requires.
        /// </summary>
        private const string DungeonLayoutKey = "DL:1";
        private const string GenerationSpiceKey = "P:Spice";
        /// <summary>
        /// Clover answer the host ORs into its own check while assembly is open, in place of
        /// calling RemoteTeamHasClover.
        /// </summary>
        private bool generationRemoteClover;
        /// <summary>
        /// Layout bytes the host built. Capture refuses to publish unless floor, epoch and seed
        /// below all match the current floor.
        /// </summary>
        private byte[] hostDungeonLayout;
        private uint hostDungeonLayoutEpoch;
        private int hostDungeonLayoutSeed;
        /// <summary>
        /// One entry per hook method, found by linear search on its MethodInfo.
        /// </summary>
        static readonly List<HookTiming> hookTimings;
        private uint clientGenAuthorityEpoch;
        private long genAuthorityOverrides;
        private long genAuthorityMisses;
        /// <summary>
        /// Caps GENAUTH-MISS log lines at 32 per applied snapshot. ApplyHostGenAuthoritySnapshot
        /// and ClearGenAuthority reset it.
        /// </summary>
        private int genAuthorityMissLogged;
        private Dungeon generationAssemblyDungeon;
        /// <summary>
        /// Payload size per chunk. The receiver rejects any chunk offset that is not a multiple of
        /// this.
        /// </summary>
        private const int GenAuthorityChunkBytes = 1100;
        private Dictionary<string, string> hostAssemblyReads;
        /// <summary>
        /// Encoded text of the last snapshot. The byte and digest fields are its UTF-8 bytes and
        /// their SHA-256.
        /// </summary>
        private string hostGenAuthorityEncoded;
        private int hostGenAuthorityKeys;
        private byte[] hostGenAuthorityBytes, hostGenAuthorityDigest;
        /// <summary>
        /// Shared send position used by the legacy broadcast. The bounded broadcast keeps its own
        /// cursor per peer in GenAuthoritySendState.
        /// </summary>
        private int hostGenAuthorityCursor;
        /// <summary>
        /// Unscaled time before which neither broadcast path sends, which spaces passes at least
        /// 0.1 s apart.
        /// </summary>
        private float hostGenAuthorityNextSend;
        private uint hostGenAuthorityEpoch;
        /// <summary>
        /// When this entry exists and is false, the legacy broadcast runs. When it is null or true,
        /// the bounded broadcast runs.
        /// </summary>
        private BepInEx.Configuration.ConfigEntry<bool> cfgBoundedGenAuthority;
        /// <summary>
        /// Client reassembly buffer and the digest copied from the first chunk of the current
        /// transfer.
        /// </summary>
        private byte[] clientGenAuthBytes, clientGenAuthDigest;
        /// <summary>
        /// One flag per chunk index. clientGenAuthReceived counts the set flags.
        /// </summary>
        private bool[] clientGenAuthChunks;
        private int clientGenAuthReceived;
        private uint clientGenAuthEpoch;
        private bool clientGenAuthComplete;
        private float clientGenAuthorityWaitStartAt;
        private static int genDiagFloor;
        private static readonly Dictionary<string, string> genDiagSeen;
        private bool pendingFoyerRestart;
        /// <summary>
        /// Spice stage published by the host. The client overwrites it when parsing the snapshot
        /// and accepts values 0 to 4.
        /// </summary>
        private byte generationSpiceStage;
        private int hostDungeonLayoutFloor;
        /// <summary>
        /// Host answers applied on the client, keyed by the same prefixed strings the
        /// GenAuthorityKey helpers build.
        /// </summary>
        private readonly Dictionary<string, string> clientGenAuthority = new Dictionary<string, string>();
        private int clientGenAuthorityFloor;
        private int hostGenAuthorityFloor;
        private int clientGenAuthFloor;
        /// <summary>
        /// Time the current transfer's first chunk arrived. ClearGenAuthority sets it to -1, which
        /// makes ClientGenAuthorityPendingForFloor report false.
        /// </summary>
        private float clientGenAuthFirstChunkAt;
        private int clientGenAuthorityWaitStartFloor;

        /// <summary>
        /// Hook wrapper that attributes each Unity camera-completion run to the individual
        /// hook method. Each entry records method name plus the camera it ran (the gaps before/after
        /// are credited to the same pair).
        /// </summary>
        private Camera.CameraCallback WrapCameraHandler(Camera.CameraCallback handler, int markId)
        {
            // GapMark is called with markId before the handler and with markId + 10 after it. This
            // puts the time between hooks on either side of the handler's own measured time.
            return delegate (Camera camera)
            {
                GapMark(markId, camera); // credit gap-since-last-mark to this hook (with its camera)
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                handler(camera);
                // Raw Stopwatch ticks are stored. HookSummary converts them to milliseconds using
                // Stopwatch.Frequency.
                RecordHook(handler.Method, watch.ElapsedTicks, camera);
                GapMark(markId + 10, camera); // anything before the next mark is the remainder of this hook
            };
        }

        /// <summary>
        /// Adds to an existing entry for the method, or appends a new one. An existing entry keeps
        /// its previous camera name when the camera is null, while a new entry gets "-".
        /// </summary>
        private void RecordHook(MethodInfo method, long delta, Camera camera)
        {
            for (int i = 0; i < hookTimings.Count; i++)
            {
                if (hookTimings[i].method == method)
                {
                    hookTimings[i].ticks += delta;
                    hookTimings[i].calls += 1;
                    if (camera != null)
                    {
                        hookTimings[i].cam = camera.name;
                    }
                    return;
                }
            }
            HookTiming ht = new HookTiming
            {
                method = method,
                ticks = delta,
                calls = 1,
                cam = camera != null ? camera.name : "-",
            };
            hookTimings.Add(ht);
        }


        /// <summary>
        /// Zeroes ticks and calls but keeps the entries and their last camera names, so the list
        /// does not shrink between resets.
        /// </summary>
        internal void HookReset()
        {
            for (int i = 0; i < hookTimings.Count; i++)
            {
                hookTimings[i].ticks = 0L;
                hookTimings[i].calls = 0L;
            }
        }

        /// <summary>
        /// totalMs covers every hook, but only hooks at 1 ms or more appear in the text. With a
        /// frequency of 10,000,000, 25,000 ticks is listed as "2.5", while 5,000 ticks (0.5 ms) is
        /// only added to the total.
        /// </summary>
        internal string HookSummary(out double totalMs)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(400);
            long total = 0L;
            for (int i = 0; i < hookTimings.Count; i++)
            {
                long t = hookTimings[i].ticks;
                total += t;
                double ms = (t * 1000.0) / System.Diagnostics.Stopwatch.Frequency;
                if (ms < 1.0)
                {
                    continue;
                }
                sb.Append(" hook ")
                  .Append(hookTimings[i].method.DeclaringType.Name).Append('.').Append(hookTimings[i].method.Name)
                  .Append(" ms=").Append(ms.ToString("0.0"))
                  .Append(" cam=").Append(hookTimings[i].cam ?? "-");
            }
            totalMs = (total * 1000.0) / System.Diagnostics.Stopwatch.Frequency;
            return sb.ToString();
        }

        private void TickGcPace()
        {
            // Outside a started session the pacing tick is skipped entirely.
            if (!sessionStarted)
            {
                return;
            }
            EtgMultiplayerGcPace.Tick(LogBoth);
        }

        private void ResetGcPace()
        {
            EtgMultiplayerGcPace.Reset();
        }

        /// <summary>End the generation-assembly section when the floor is reached.</summary>
        public static void FreezeGenerationAssemblyReads()
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            // Runs as a Harmony prefix on Dungeon.FloorReached and does nothing unless both the
            // diagnostic section and the assembly section are open.
            if (plugin == null || !EtgMultiplayerPlugin.genDiagOpen || !plugin.generationAssemblyOpen)
            {
                return;
            }
            plugin.FreezeGeneratedEnvironmentIdentities();
            // Closing assembly here stops further reads being recorded, and it stops client
            // overrides because GenAuthorityTryOverride checks this flag.
            plugin.generationAssemblyOpen = false;
            plugin.generationAssemblyDungeon = null;
            // Only the host keeps the frozen reads, since only the host publishes snapshots.
            if (plugin.IsClient)
            {
                return;
            }
            // A separate copy is kept, so later writes to genDiagSeen do not change what gets
            // published for this floor.
            plugin.hostAssemblyReads = new Dictionary<string, string>(EtgMultiplayerPlugin.genDiagSeen);
            plugin.hostAssemblyReadsFloor = EtgMultiplayerPlugin.genDiagFloor;
            plugin.LogBoth("GENAUTH-ASSEMBLY frozen floor=" + EtgMultiplayerPlugin.genDiagFloor + " keys=" + plugin.hostAssemblyReads.Count);
        }

        private bool ClientHasGenAuthorityForCurrentFloor()
        {
            // Overrides require a snapshot applied for this exact floor generation and session
            // epoch. An empty map counts as no authority.
            return IsClient && currentFloorDescriptor != null &&
                   clientGenAuthorityFloor == currentFloorDescriptor.generation &&
                   clientGenAuthorityEpoch == sessionEpoch &&
                   clientGenAuthority.Count > 0;
        }

        /// <summary>Prefix helper for typed assembly reads: substitutes the host's authoritative value.</summary>
        private bool GenAuthorityTryOverride(string key, out string value)
        {
            // Returning false tells the calling prefix to let the original game method run.
            value = null;
            if (!genDiagOpen || !generationAssemblyOpen || !ClientHasGenAuthorityForCurrentFloor())
            {
                return false;
            }
            string v;
            if (clientGenAuthority.TryGetValue(key, out v))
            {
                genAuthorityOverrides += 1;
                value = v;
                return true;
            }
            // A key the host never read falls back to the local value and is counted as a miss.
            genAuthorityMisses += 1;
            if (genAuthorityMissLogged < 32)
            {
                genAuthorityMissLogged += 1;
                LogBoth("GENAUTH-MISS floor=" + clientGenAuthorityFloor + " key=" + key + " (host snapshot has no value; using local)");
            }
            return false;
        }

        private void ClearGenAuthority()
        {
            generationAssemblyOpen = false;
            generationAssemblyDungeon = null;
            hostAssemblyReads = null;
            hostAssemblyReadsFloor = -1;
            hostDungeonLayout = null;
            hostDungeonLayoutFloor = -1;
            hostDungeonLayoutEpoch = 0;
            hostDungeonLayoutSeed = 0;
            clientGenAuthority.Clear();
            clientGenAuthorityFloor = -1;
            clientGenAuthorityEpoch = 0;
            genAuthorityMissLogged = 0;
            clientGenAuthBytes = clientGenAuthDigest = null;
            clientGenAuthChunks = null;
            clientGenAuthReceived = 0;
            clientGenAuthFloor = -1;
            clientGenAuthEpoch = 0;
            clientGenAuthComplete = false;
            clientGenAuthFirstChunkAt = -1f;
            clientGenAuthorityWaitStartFloor = -1;
            clientGenAuthorityWaitStartAt = 0f;
            hostGenAuthorityEncoded = null;
            hostGenAuthorityBytes = hostGenAuthorityDigest = null;
            hostGenAuthorityFloor = -1;
            hostGenAuthorityEpoch = 0;
        }

        /// <summary>
        /// Publish the assembled generation snapshot for the current floor. The snapshot is
        /// the set of reads the host just performed while assembling its own dungeon, plus the
        /// dungeon layout and spice stage, so a client that answers the same questions from this
        /// snapshot gets the same answers and therefore builds the same floor.
        /// </summary>
        private void CaptureHostGenAuthoritySnapshot(int floor, Dictionary<string, string> seen, string inputs)
        {
            // A layout from an older floor, epoch or seed is refused. The previous snapshot fields
            // are left untouched on refusal.
            if (hostDungeonLayout == null || hostDungeonLayoutFloor != floor ||
                hostDungeonLayoutEpoch != sessionEpoch || currentFloorDescriptor == null ||
                hostDungeonLayoutSeed != currentFloorDescriptor.seed)
            {
                LogBoth("DUNGEON-LAYOUT missing authority output; snapshot publication refused.");
                return;
            }
            // Requires the assembly reads frozen for this same floor by
            // FreezeGenerationAssemblyReads.
            if (hostAssemblyReads == null || hostAssemblyReadsFloor != floor)
            {
                LogBoth("GENAUTH missing completed scene assembly; snapshot publication refused.");
                return;
            }
            // Builds a copy so the layout and spice keys are not added to hostAssemblyReads
            // itself.
            Dictionary<string, string> combined = new Dictionary<string, string>(hostAssemblyReads);
            combined[DungeonLayoutKey] = Convert.ToBase64String(hostDungeonLayout);
            combined[GenerationSpiceKey] = generationSpiceStage.ToString(CultureInfo.InvariantCulture);
            hostGenAuthorityEncoded = EncodeGenAuthoritySnapshot(combined);
            hostGenAuthorityFloor = floor;
            // Counts only the assembly reads. With 40 reads the log says keys=40, while the
            // encoded snapshot holds 42 entries.
            hostGenAuthorityKeys = hostAssemblyReads.Count;
            hostGenAuthorityBytes = Encoding.UTF8.GetBytes(hostGenAuthorityEncoded ?? "");
            hostGenAuthorityDigest = ComputeGenAuthSha256(hostGenAuthorityBytes);
            hostGenAuthorityEpoch = sessionEpoch;
            // Restarting the cursor and the send timer lets streaming begin from offset 0 on the
            // next tick.
            hostGenAuthorityCursor = 0;
            hostGenAuthorityNextSend = 0f;
            LogBoth("GENAUTH-CAPTURE floor=" + floor + " keys=" + hostGenAuthorityKeys +
                    " bytes=" + hostGenAuthorityBytes.Length + " inputs=[" + (inputs ?? "?") + "]");
        }

        /// <summary>
        /// Host: send the current floor's snapshot in chunks to each peer still waiting on this
        /// floor's layout, a bounded number per tick shared across the waiting peers. A peer's
        /// stream is skipped while its transport reports congestion and pauses for a second after
        /// each full pass.
        /// </summary>
        private void TickGenAuthorityBroadcast()
        {
            if (cfgBoundedGenAuthority != null && !cfgBoundedGenAuthority.Value)
            {
                TickGenAuthorityLegacyBroadcast();
                return;
            }
            if (IsClient || !hosting || !sessionStarted)
            {
                return;
            }
            // Sends nothing unless the snapshot belongs to the host's current floor counter and
            // current session epoch.
            if (hostGenAuthorityBytes == null || hostGenAuthorityBytes.Length == 0 ||
                hostGenAuthorityFloor != hostFloorCounter || hostGenAuthorityEpoch != sessionEpoch)
            {
                return;
            }
            float nowt = Time.unscaledTime;
            if (nowt < hostGenAuthorityNextSend)
            {
                return;
            }
            // Limits passes to one every 0.1 s.
            hostGenAuthorityNextSend = nowt + 0.1f;
            int waitingPeers = 0;
            foreach (Peer p in peers.Values)
            {
                if (GenAuthorityPeerWaiting(p))
                {
                    waitingPeers++;
                }
            }
            if (waitingPeers == 0)
            {
                return;
            }
            // Splits a budget of 24 chunks per tick among the waiting peers, with at least one
            // each. One peer gets 24, two get 12 each and three get 8 each.
            int chunksPerTickPerPeer = Math.Max(1, 24 / waitingPeers);
            // Transports that do not implement IPeerCongestionProbe are never treated as
            // congested.
            IPeerCongestionProbe congestionProbe = activeTransport as IPeerCongestionProbe;
            foreach (KeyValuePair<PeerHandle, Peer> entry in peers)
            {
                Peer p = entry.Value;
                if (!GenAuthorityPeerWaiting(p))
                {
                    continue;
                }
                GenAuthoritySendState state = p.genAuthoritySend;
                // The state is rebuilt when a new capture has replaced the snapshot array,
                // compared by reference, or when the peer's incarnation has changed.
                if (state == null || state.snapshot != hostGenAuthorityBytes || state.incarnation != p.incarnationId)
                {
                    state = new GenAuthoritySendState();
                    state.snapshot = hostGenAuthorityBytes;
                    state.incarnation = p.incarnationId;
                    p.genAuthoritySend = state;
                }
                if (nowt < state.retryAt || (congestionProbe != null && congestionProbe.IsPeerCongested(entry.Key)))
                {
                    continue;
                }
                for (int i = 0; i < chunksPerTickPerPeer; i++)
                {
                    SendResult result = TrySendWorldPacketToPeer(BuildGenAuthorityPacket(state.cursor), entry.Key);
                    // Stops this peer's pass at the first chunk not sent. The cursor is not
                    // advanced, so the same chunk is tried again on a later tick.
                    if (result != SendResult.Sent && result != SendResult.BufferConsumed)
                    {
                        break;
                    }
                    state.cursor += GenAuthorityChunkBytes;
                    // For a 2500-byte snapshot the cursor moves 0 → 1100 → 2200 → 3300, then wraps
                    // to 0 and holds for 1 s. Full passes repeat until the peer stops waiting.
                    if (state.cursor >= hostGenAuthorityBytes.Length)
                    {
                        state.cursor = 0;
                        state.retryAt = nowt + 1f;
                        break;
                    }
                }
            }
        }

        private bool GenAuthorityPeerWaiting(Peer peer)
        {
            // A peer waits if its slot is 1 to 3, its lastRx is below 8, and it either reports a
            // different layout floor or a zero layout hash.
            return peer.assignedSlot > 0 && peer.assignedSlot <= 3 && peer.lastRx < 8f &&
                (peer.layoutFloor != hostFloorCounter || peer.layoutHash == 0u);
        }

        /// <summary>Legacy endless transmitter retained only for the diagnostic flag-off baseline.</summary>
        private void TickGenAuthorityLegacyBroadcast()
        {
            // Broadcasts to all peers from the shared cursor. Its waiting test looks only at slot
            // and layout fields.
            if (IsClient || !hosting || !sessionStarted)
            {
                return;
            }
            if (hostGenAuthorityBytes == null || hostGenAuthorityBytes.Length == 0 || hostGenAuthorityFloor != hostFloorCounter)
            {
                return;
            }
            // Only worth sending while a joiner is still waiting on this floor's layout,
            // and only at a modest rate.
            bool anyWaiting = false;
            foreach (Peer p in peers.Values)
            {
                if (p.assignedSlot > 0 && (p.layoutFloor != hostFloorCounter || p.layoutHash == 0u))
                {
                    anyWaiting = true;
                    break;
                }
            }
            if (!anyWaiting)
            {
                return;
            }
            if (Time.unscaledTime < hostGenAuthorityNextSend)
            {
                return;
            }
            hostGenAuthorityNextSend = Time.unscaledTime + 0.1f;
            // Rounds the chunk count up. A 2500-byte snapshot has 3 chunks, so the whole snapshot
            // goes out every tick. Snapshots over 24 chunks advance across ticks, wrapping at the
            // end.
            int count = (hostGenAuthorityBytes.Length + GenAuthorityChunkBytes - 1) / GenAuthorityChunkBytes;
            int toSend = Math.Min(24, count);
            for (int i = 0; i < toSend; i++)
            {
                BroadcastWorldPacket(BuildGenAuthorityPacket(hostGenAuthorityCursor));
                hostGenAuthorityCursor += GenAuthorityChunkBytes;
                if (hostGenAuthorityCursor >= hostGenAuthorityBytes.Length)
                {
                    hostGenAuthorityCursor = 0;
                }
            }
        }

        private byte[] BuildGenAuthorityPacket(int offset)
        {
            // Callers keep offset below the snapshot length. The last chunk carries only the
            // remaining bytes.
            int len = Math.Min(GenAuthorityChunkBytes, hostGenAuthorityBytes.Length - offset);
            // Every chunk carries a 56-byte header: bytes 0-3 the magic, 4 the 0xAE type, 5-6
            // zero, 7 WireRevision, 8 floor, 12 epoch, 16 total snapshot length, 20 chunk
            // offset, 24-55 the SHA-256 of the whole snapshot, then the payload. A 2500-byte
            // snapshot goes out as chunks at offsets 0, 1100 and 2200, and the last packet is 56 +
            // 300 = 356 bytes.
            byte[] packet = new byte[56 + len];
            // Header integers use BitConverter, and the receiver decodes them with BitConverter in
            // the same byte order.
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 0xAE;
            packet[5] = 0;
            packet[6] = 0;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(hostGenAuthorityFloor), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(hostGenAuthorityEpoch), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(hostGenAuthorityBytes.Length), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(offset), 0, packet, 20, 4);
            Array.Copy(hostGenAuthorityDigest, 0, packet, 24, 32);
            Array.Copy(hostGenAuthorityBytes, offset, packet, 56, len);
            return packet;
        }

        private static bool IsCompleteGenAuthorityPacket(byte[] packet)
        {
            // A null packet is passed with length 0, which fails the size test before anything is
            // read.
            return IsCompleteGenAuthorityPacketRange(packet, 0, packet == null ? 0 : packet.Length);
        }

        private static bool IsCompleteGenAuthorityPacketRange(
            byte[] packet, int packetOffset, int packetLength)
        {
            // Rejects packets shorter than the 56-byte header, or with the wrong magic, type byte,
            // zero bytes or wire revision.
            if (packet == null || packetLength < 56 ||
                BitConverter.ToUInt32(packet, packetOffset) != Magic || packet[packetOffset + 4] != 0xAE ||
                packet[packetOffset + 5] != 0 || packet[packetOffset + 6] != 0 ||
                packet[packetOffset + 7] != WireRevision)
            {
                return false;
            }
            int floor = BitConverter.ToInt32(packet, packetOffset + 8);
            uint epoch = BitConverter.ToUInt32(packet, packetOffset + 12);
            int total = BitConverter.ToInt32(packet, packetOffset + 16);
            int chunkOffset = BitConverter.ToInt32(packet, packetOffset + 20);
            // The floor must be from 1 to TrapOwnerFamily, the epoch nonzero and the total at most
            // 1 MiB. The offset must be a chunk boundary inside the total, and the length must
            // match exactly: total 2500 at offset 2200 requires 56 + 300 = 356 bytes.
            return floor > 0 && floor <= TrapOwnerFamily && epoch != 0u &&
                total > 0 && total <= 1048576 && chunkOffset >= 0 && chunkOffset < total &&
                chunkOffset % GenAuthorityChunkBytes == 0 &&
                packetLength == 56 + Math.Min(GenAuthorityChunkBytes, total - chunkOffset);
        }

        private void HandleGenAuthorityChunk(byte[] packet)
        {
            if (!IsClient || !IsCompleteGenAuthorityPacket(packet))
            {
                return;
            }
            int floor = BitConverter.ToInt32(packet, 8);
            uint epoch = BitConverter.ToUInt32(packet, 12);
            int total = BitConverter.ToInt32(packet, 16);
            int chunkOffset = BitConverter.ToInt32(packet, 20);
            // Chunks for another session epoch or another floor generation are dropped.
            if (epoch != sessionEpoch || currentFloorDescriptor == null || floor != currentFloorDescriptor.generation)
            {
                return;
            }
            // A new floor, epoch or total length starts a fresh transfer. Its digest comes from
            // whichever chunk arrives first.
            if (clientGenAuthFloor != floor || clientGenAuthBytes == null || clientGenAuthBytes.Length != total || clientGenAuthEpoch != epoch)
            {
                clientGenAuthBytes = new byte[total];
                clientGenAuthDigest = new byte[32];
                clientGenAuthChunks = new bool[(total + GenAuthorityChunkBytes - 1) / GenAuthorityChunkBytes];
                clientGenAuthReceived = 0;
                clientGenAuthFloor = floor;
                clientGenAuthEpoch = epoch;
                clientGenAuthComplete = false;
                clientGenAuthFirstChunkAt = Time.unscaledTime;
                Array.Copy(packet, 24, clientGenAuthDigest, 0, 32);
                LogBoth("GENAUTH-RECEIVE floor=" + floor + " bytes=" + total);
            }
            // Chunks carrying a different digest from the one recorded for this transfer are
            // ignored.
            for (int i = 0; i < 32; i += 1)
            {
                if (clientGenAuthDigest[i] != packet[24 + i])
                {
                    return;
                }
            }
            // Valid offsets are multiples of the chunk size, so this division gives an exact chunk
            // index.
            int chunk = chunkOffset / GenAuthorityChunkBytes;
            if (!clientGenAuthChunks[chunk])
            {
                Array.Copy(packet, 56, clientGenAuthBytes, chunkOffset, packet.Length - 56);
                clientGenAuthChunks[chunk] = true;
                clientGenAuthReceived++;
            }
            else
            {
                // A repeated chunk must match the stored bytes. A differing copy is dropped
                // without changing the buffer.
                for (int i = 0; i < packet.Length - 56; i += 1)
                {
                    if (clientGenAuthBytes[chunkOffset + i] != packet[56 + i])
                    {
                        return;
                    }
                }
            }
            // Continues only when every chunk has arrived and this transfer has not already been
            // applied.
            if (clientGenAuthComplete || clientGenAuthReceived != clientGenAuthChunks.Length)
            {
                return;
            }
            byte[] digest = ComputeGenAuthSha256(clientGenAuthBytes);
            for (int i = 0; i < 32; i += 1)
            {
                if (digest[i] != clientGenAuthDigest[i])
                {
                    // On a digest mismatch all chunk flags are cleared, so every chunk must arrive
                    // again before another check. The old bytes are simply overwritten.
                    Array.Clear(clientGenAuthChunks, 0, clientGenAuthChunks.Length);
                    clientGenAuthReceived = 0;
                    return;
                }
            }
            // Marked complete before applying. The apply step resets this flag if the payload
            // fails validation.
            clientGenAuthComplete = true;
            ApplyHostGenAuthoritySnapshot(floor, epoch, Encoding.UTF8.GetString(clientGenAuthBytes));
        }

        private static byte[] ComputeGenAuthSha256(byte[] bytes)
        {
            using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
            {
                return sha256.ComputeHash(bytes);
            }
        }

        private bool ClientGenAuthorityReadyForFloor(int floor)
        {
            // Ready means the transfer finished, it matches the floor and current epoch, and the
            // applied map holds the layout key.
            return clientGenAuthComplete && clientGenAuthFloor == floor &&
                clientGenAuthEpoch == sessionEpoch && clientGenAuthority.ContainsKey(DungeonLayoutKey);
        }

        private bool ClientGenAuthorityPendingForFloor(int floor)
        {
            // Pending means at least one chunk of this floor's transfer has arrived but the
            // transfer has not yet completed.
            return clientGenAuthFloor == floor && clientGenAuthEpoch == sessionEpoch &&
                !clientGenAuthComplete && clientGenAuthFirstChunkAt >= 0f;
        }

        private void ApplyHostGenAuthoritySnapshot(int floor, uint epoch, string encoded)
        {
            clientGenAuthority.Clear();
            DecodeGenAuthoritySnapshot(encoded, clientGenAuthority);
            string layout;
            string spiceValue;
            byte[] decoded = null;
            // A malformed base64 layout leaves decoded null, and ValidatePayload then judges the
            // null payload.
            try
            {
                if (clientGenAuthority.TryGetValue(DungeonLayoutKey, out layout)) decoded = Convert.FromBase64String(layout);
            }
            catch (FormatException) { }
            string reason = "missing floor descriptor";
            // If the descriptor is null, the short-circuit skips ValidatePayload, so the logged
            // reason stays "missing floor descriptor". NumberStyles.None accepts plain digits
            // only: "3" passes, " 3" or "-1" fail, and "5" fails the range test. A failed TryParse
            // still overwrites generationSpiceStage with 0.
            if (currentFloorDescriptor == null ||
                !DungeonLayoutCodec.ValidatePayload(decoded, epoch, floor,
                    currentFloorDescriptor.seed, currentFloorDescriptor.scene, out reason) ||
                !clientGenAuthority.TryGetValue(GenerationSpiceKey, out spiceValue) ||
                !byte.TryParse(spiceValue, NumberStyles.None, CultureInfo.InvariantCulture, out generationSpiceStage) ||
                generationSpiceStage > 4)
            {
                // An invalid payload clears the applied map, so overrides stay off, and sets
                // pendingFoyerRestart.
                clientGenAuthority.Clear();
                clientGenAuthComplete = false;
                pendingFoyerRestart = true;
                LogBoth("DUNGEON-LAYOUT invalid authority payload; local generation refused: " + reason);
                return;
            }
            // Setting floor and epoch here is what turns on ClientHasGenAuthorityForCurrentFloor.
            clientGenAuthorityFloor = floor;
            clientGenAuthorityEpoch = epoch;
            genAuthorityMissLogged = 0;
            LogBoth("GENAUTH-APPLY floor=" + floor + " keys=" + clientGenAuthority.Count);
        }

        /// <summary>
        /// Keys are a prefix plus the enum name or GUID. A lookup hits only when the host recorded
        /// exactly the same text.
        /// </summary>
        private static string GenAuthorityKeyFlag(GungeonFlags flag) { return "F:" + flag; }
        private static string GenAuthorityKeyStat(TrackedStats stat) { return "S:" + stat; }
        private static string GenAuthorityKeyMax(TrackedMaximums stat) { return "M:" + stat; }
        private static string GenAuthorityKeyEncounter(string guid) { return "E:" + guid; }
        private static string GenAuthorityKeyRoom(string guid) { return "R:" + guid; }

        /// <summary>
        /// Harmony prefix on PassiveItem.IsFlagSetAtAll, where __0 is the queried type. Returning
        /// false skips the original and uses __result. Only SevenLeafCloverItem is overridden.
        /// </summary>
        public static bool GenAuthOverrideClover(Type __0, ref bool __result)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __0 != typeof(SevenLeafCloverItem))
            {
                return true;
            }
            string value;
            if (!plugin.GenAuthorityTryOverride("P:SevenLeafClover", out value))
            {
                return true;
            }
            __result = value == "1";
            return false;
        }

        /// <summary>
        /// Harmony postfix on the same method, which runs even when the prefix skipped the
        /// original. On the host it ORs in the remote team's clover, using the fixed
        /// generationRemoteClover during assembly.
        /// </summary>
        public static void GenAuthRecordClover(Type __0, ref bool __result)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || !plugin.sessionStarted || __0 != typeof(SevenLeafCloverItem))
            {
                return;
            }
            if (!plugin.IsClient)
            {
                __result = __result || (plugin.generationAssemblyOpen ? plugin.generationRemoteClover : plugin.RemoteTeamHasClover());
            }
            // Records the final answer while assembly is open, so the host's snapshot carries the
            // OR'ed value under "P:SevenLeafClover".
            if (EtgMultiplayerPlugin.genDiagOpen && plugin.generationAssemblyOpen)
            {
                EtgMultiplayerPlugin.genDiagSeen["P:SevenLeafClover"] = __result ? "1" : "0";
            }
        }

        public static bool GenAuthOverrideFlag(GungeonFlags flag, ref bool __result)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null)
            {
                return true;
            }
            string value;
            if (!plugin.GenAuthorityTryOverride(GenAuthorityKeyFlag(flag), out value))
            {
                return true;
            }
            // Only the exact text "1" reads as true. Any other value reads as false.
            __result = value == "1";
            return false;
        }

        public static bool GenAuthOverrideStat(TrackedStats stat, ref float __result)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null)
            {
                return true;
            }
            string value;
            if (!plugin.GenAuthorityTryOverride(GenAuthorityKeyStat(stat), out value))
            {
                return true;
            }
            float parsed;
            // The value is parsed with the invariant culture, so "12.5" gives 12.5, while
            // unparseable text still overrides the game value with 0.
            __result = TryParseGenAuthNum(value, out parsed) ? parsed : 0f;
            return false;
        }

        public static bool GenAuthOverrideMax(TrackedMaximums stat, ref float __result)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null)
            {
                return true;
            }
            string value;
            if (!plugin.GenAuthorityTryOverride(GenAuthorityKeyMax(stat), out value))
            {
                return true;
            }
            float parsed;
            __result = TryParseGenAuthNum(value, out parsed) ? parsed : 0f;
            return false;
        }

        public static bool GenAuthOverrideEncounterGuid(string encounterGuid, ref int __result)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null)
            {
                return true;
            }
            string value;
            if (!plugin.GenAuthorityTryOverride(GenAuthorityKeyEncounter(encounterGuid), out value))
            {
                return true;
            }
            int parsed;
            // An unparseable host value yields 0 rather than falling back to the local count.
            __result = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
            return false;
        }
        public static bool GenAuthOverrideEncounterEntry(EncounterDatabaseEntry et, ref int __result)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null)
            {
                return true;
            }
            string value;
            // A null entry is looked up under "E:null".
            if (!plugin.GenAuthorityTryOverride(GenAuthorityKeyEncounter(et == null ? "null" : et.myGuid), out value))
            {
                return true;
            }
            int parsed;
            __result = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
            return false;
        }
        public static bool GenAuthOverrideEncounterTrackable(EncounterTrackable et, ref int __result)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null)
            {
                return true;
            }
            string value;
            // A null trackable uses the same "E:null" key as a null entry.
            if (!plugin.GenAuthorityTryOverride(GenAuthorityKeyEncounter(et == null ? "null" : et.EncounterGuid), out value))
            {
                return true;
            }
            int parsed;
            __result = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
            return false;
        }
        public static bool GenAuthOverrideRoomGuid(string GUID, ref int __result)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null)
            {
                return true;
            }
            string value;
            if (!plugin.GenAuthorityTryOverride(GenAuthorityKeyRoom(GUID), out value))
            {
                return true;
            }
            int parsed;
            __result = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
            return false;
        }
        public static bool GenAuthOverrideRoomProto(PrototypeDungeonRoom prototype, ref int __result)
        {
            EtgMultiplayerPlugin plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null)
            {
                return true;
            }
            string value;
            // A null prototype is looked up under "R:null".
            if (!plugin.GenAuthorityTryOverride(GenAuthorityKeyRoom(prototype == null ? "null" : prototype.GUID), out value))
            {
                return true;
            }
            int parsed;
            __result = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
            return false;
        }

        private static bool TryParseGenAuthNum(string text, out float value)
        {
            // The invariant culture keeps the decimal point fixed as "." whatever the machine's
            // locale.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Writes one "key&lt;TAB&gt;value&lt;NEWLINE&gt;" line per entry, replacing tabs and
        /// newlines inside keys and values with spaces. A null value becomes empty, so "F:X"→"1" is
        /// written as "F:X\t1\n".
        /// </summary>
        private static string EncodeGenAuthoritySnapshot(Dictionary<string, string> seen)
        {
            StringBuilder sb = new StringBuilder(seen.Count * 32);
            foreach (KeyValuePair<string, string> kv in seen)
            {
                sb.Append(kv.Key.Replace("\t", " ").Replace("\n", " "));
                sb.Append('\t');
                // The client verifies the exact bytes produced here through the SHA-256 digest,
                // whatever order the dictionary enumerates in.
                sb.Append(kv.Value == null ? "" : kv.Value.Replace("\t", " ").Replace("\n", " "));
                sb.Append('\n');
            }
            return sb.ToString();
        }

        private static int DecodeGenAuthoritySnapshot(string text, Dictionary<string, string> target)
        {
            // Clears the target even when the text is empty, so an empty snapshot yields an empty
            // map.
            target.Clear();
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            // Values may legitimately be empty ("" after Replace), so split with
            // StringSplitOptions.None and skip only empty lines, not empty values.
            string[] lines = text.Split(new char[] { '\n' });
            int parsed = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                string ln = lines[i];
                if (ln.Length == 0)
                {
                    continue;
                }
                // Splits at the first tab. A line without a tab, or one with an empty key, is
                // skipped.
                int tab = ln.IndexOf('\t');
                if (tab < 0)
                {
                    continue;
                }
                string k = ln.Substring(0, tab);
                string v = ln.Substring(tab + 1);
                if (k.Length == 0)
                {
                    continue;
                }
                // A repeated key overwrites the earlier value, and parsed counts both lines.
                target[k] = v;
                parsed++;
            }
            return parsed;
        }

        /// <summary>
        /// Wire the host/client generation-authority overrides: the dungeon layout and clover
        /// hooks, the end-of-assembly freeze on FloorReached, and the GameStatsManager reads of
        /// the floor's generation assembly.
        /// </summary>
        private void InstallGenerationAuthorityHooks(Harmony harmony)
        {
            // Layout and clover hooks are installed first, then the FloorReached freeze prefix
            // that closes assembly.
            InstallDungeonLayoutHooks(harmony);
            InstallCloverHooks(harmony);
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(Dungeon), "FloorReached"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "FreezeGenerationAssemblyReads"), null, null);
            Type sgm = typeof(GameStatsManager);
            Type self = typeof(EtgMultiplayerPlugin);
            // The clover check gets both the override prefix and the recording postfix. The
            // GameStatsManager queries below get prefixes only.
            harmony.Patch(HarmonyLib.AccessTools.Method(typeof(PassiveItem), "IsFlagSetAtAll", new Type[] { typeof(Type) }),
                new HarmonyMethod(self, "GenAuthOverrideClover"), new HarmonyMethod(self, "GenAuthRecordClover"), null);
            PatchGenAuth(harmony, HarmonyLib.AccessTools.Method(sgm, "GetFlag", new Type[] { typeof(GungeonFlags) }), self, "GenAuthOverrideFlag");
            PatchGenAuth(harmony, HarmonyLib.AccessTools.Method(sgm, "GetPlayerStatValue", new Type[] { typeof(TrackedStats) }), self, "GenAuthOverrideStat");
            PatchGenAuth(harmony, HarmonyLib.AccessTools.Method(sgm, "GetPlayerMaximum", new Type[] { typeof(TrackedMaximums) }), self, "GenAuthOverrideMax");
            PatchGenAuth(harmony, HarmonyLib.AccessTools.Method(sgm, "QueryEncounterable", new Type[] { typeof(string) }), self, "GenAuthOverrideEncounterGuid");
            PatchGenAuth(harmony, HarmonyLib.AccessTools.Method(sgm, "QueryEncounterable", new Type[] { typeof(EncounterDatabaseEntry) }), self, "GenAuthOverrideEncounterEntry");
            PatchGenAuth(harmony, HarmonyLib.AccessTools.Method(sgm, "QueryEncounterable", new Type[] { typeof(EncounterTrackable) }), self, "GenAuthOverrideEncounterTrackable");
            PatchGenAuth(harmony, HarmonyLib.AccessTools.Method(sgm, "QueryRoomEncountered", new Type[] { typeof(string) }), self, "GenAuthOverrideRoomGuid");
            PatchGenAuth(harmony, HarmonyLib.AccessTools.Method(sgm, "QueryRoomEncountered", new Type[] { typeof(PrototypeDungeonRoom) }), self, "GenAuthOverrideRoomProto");
        }

        private void PatchGenAuth(Harmony harmony, MethodInfo target, Type self, string hook)
        {
            // AccessTools.Method returns null when no overload matches, so a missing target is
            // logged and skipped instead of patched.
            if (target == null)
            {
                LogBoth("GENAUTH hook target missing for " + hook);
                return;
            }
            // The hook is found by name among public static methods of the plugin type.
            harmony.Patch(target, new HarmonyMethod(self.GetMethod(hook, BindingFlags.Public | BindingFlags.Static)), null, null);
        }
    }
}
