/*
 * Collects per-window profiling counters and prints them as PROFILE log lines, and manages
 * projectile state that outlives a single shot: host-to-client replay of projectile destroy
 * sounds, undoing temporary changes on pooled projectiles, and client-side trail visuals for
 * remote projectiles. Report reads every counter and Reset zeroes them for the next window, so
 * Reset is expected to follow each Report. On the host, BeginProjectileDestroyAudio captures
 * session identity before destruction and PostProjectileDestroyAudio checks that capture before
 * broadcasting. On clients, HandleProjectileDestroyAudio deduplicates by projectile id and
 * throttles emitters, while the pooled-projectile methods record collision bits and disabled
 * components so RestoreReusedComponentState can undo exactly those changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Dungeonator;
#pragma warning disable CS0618, CS0618

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {



        /// <summary>
        /// Logged by Report as recvBufferBytes and, unlike the window counters, not cleared by
        /// Reset.
        /// </summary>
        private int receiveBufferBytes;

        /// <summary>
        /// Worst frame time of the window in milliseconds; Report rounds it to whole milliseconds.
        /// </summary>
        private double profileFrameMaxMs;
        private int profileFrames;
        /// <summary>
        /// Phase name to accumulated time in seconds, since Report multiplies each value by 1000 to
        /// print milliseconds.
        /// </summary>
        private readonly Dictionary<string, double> profileTotals = new Dictionary<string, double>();
        /// <summary>
        /// The five tables below are keyed by message type byte and grown through Bump; a missing
        /// key reads as zero.
        /// </summary>
        private readonly Dictionary<byte, long> profileRecvCount = new Dictionary<byte, long>();
        private readonly Dictionary<byte, long> profileRecvBytes = new Dictionary<byte, long>();
        private readonly Dictionary<byte, long> profileRecvInvalid = new Dictionary<byte, long>();
        /// <summary>
        /// Handler times are raw ticks, turned into seconds by ProfileSeconds when reported.
        /// </summary>
        private readonly Dictionary<byte, long> profileHandlerTicks = new Dictionary<byte, long>();
        private readonly Dictionary<byte, long> profileHandlerMaxTicks = new Dictionary<byte, long>();
        /// <summary>
        /// One slot per possible opcode byte, so any byte value indexes it without a bounds check.
        /// </summary>
        private readonly CoalescedChildProfile[] profileCoalescedChildren = new CoalescedChildProfile[256];
        private long profileRecvTotal, profileRecvInvalidTotal;
        private long profileEntityRecords;
        /// <summary>
        /// Report prints the average as total divided by samples in integer arithmetic, e.g. 1000
        /// bytes over 3 samples prints 333.
        /// </summary>
        private long profileQueueDepthMax, profileQueueDepthTotal, profileQueueSamples;
        private long profileRetries, profileDeferred, profileMerged, profileStaleSamples;
        private long profileSends, profileSendBytes, profileSpawns, profileLookups, profileLogs;
        private int profileLoadFrames;
        private double profileLoadMs;
        private long perfCombatHitSamples;
        private double perfCombatHitApplyMs, perfCombatHitApplyMaxMs;
        private double perfCombatHitIndexMs, perfCombatHitIndexMaxMs;
        private uint loadingBeginFrame, loadingEndFrame;
        private long loadingPhases;
        private double loadingSpanMs;
        /// <summary>
        /// Sixteen buckets, cleared bucket by bucket in Reset.
        /// </summary>
        private readonly long[] profileQueueHistogram = new long[16];
        /// <summary>
        /// These four arrays share one index per combat ghost, bounded by MAX_COMBAT_GHOSTS.
        /// </summary>
        private readonly long[] ghostProfileCount = new long[MAX_COMBAT_GHOSTS];
        private readonly double[] ghostProfileTotalMs = new double[MAX_COMBAT_GHOSTS];
        private readonly double[] ghostProfileMaxMs = new double[MAX_COMBAT_GHOSTS];
        private readonly int[] ghostProfilePeakFrame = new int[MAX_COMBAT_GHOSTS];

        private long projectileDestroyAudioReplayed;
        private long projectileDestroyAudioDuplicates, projectileDestroyAudioReplayFailed;
        private long projectileDestroyAudioReceiveThrottled, projectileDestroyAudioCaptured,
            projectileDestroyAudioSendFailed, projectileDestroyAudioThrottled;
        /// <summary>
        /// Projectile ids already handled on this client; duplicates are counted and dropped, and
        /// the set only empties in ClearProjectileDestroyAudio.
        /// </summary>
        private readonly HashSet<uint> projectileDestroyAudioSeen =
            new HashSet<uint>();
        /// <summary>
        /// Live replay emitters; its length drives the throttle in HandleProjectileDestroyAudio and
        /// the list is also handed to each emitter component as activeEmitters.
        /// </summary>
        private readonly List<GameObject> projectileDestroyAudioEmitters =
            new List<GameObject>();
        /// <summary>
        /// Receiver and sender use separate limiter instances so one side's bursts never consume
        /// the other's allowance.
        /// </summary>
        private readonly ProjectileDestroyAudioBurstLimiter projectileDestroyAudioReceiverLimiter =
            new ProjectileDestroyAudioBurstLimiter();
        private readonly ProjectileDestroyAudioBurstLimiter projectileDestroyAudioSenderLimiter =
            new ProjectileDestroyAudioBurstLimiter();
        /// <summary>
        /// Components a pooled projectile had disabled, filled through the list
        /// BeginDisabledComponentTracking returns and re-enabled by RestoreReusedComponentState.
        /// </summary>
        private readonly Dictionary<Projectile, List<MonoBehaviour>> pooledDisabledComponents =
            new Dictionary<Projectile, List<MonoBehaviour>>();
        /// <summary>
        /// Only the collision-ignore bits this code added, per projectile, so restoring removes
        /// them without touching bits that were already set.
        /// </summary>
        private readonly Dictionary<Projectile, PooledCollisionIgnoreEntry> pooledCollisionIgnoreDeltas =
            new Dictionary<Projectile, PooledCollisionIgnoreEntry>();
        /// <summary>
        /// Recycled presentation objects; StopRemoteProjectilePresentation stops pushing once 256
        /// are held.
        /// </summary>
        private readonly Stack<RemoteProjectilePresentation> remoteProjectilePresentationPool =
            new Stack<RemoteProjectilePresentation>();
        private readonly Dictionary<Projectile, RemoteProjectilePresentation> remoteProjectilePresentation =
            new Dictionary<Projectile, RemoteProjectilePresentation>();
        private readonly List<ClientReflectionPending> clientReflectionPending =
            new List<ClientReflectionPending>();
        /// <summary>
        /// Cleared before and after each use in RestoreReusedComponentState so it keeps no
        /// component references between calls.
        /// </summary>
        private readonly List<Rigidbody2D> scratchProjectileRigidbodies = new List<Rigidbody2D>();

        /// <summary>
        /// Window is the report span in seconds; phases are sorted by descending time so the
        /// summary and the per-phase line list the costliest first.
        /// </summary>
        private void Report(double window)
        {
            double plugin = 0;
            var phases = new List<KeyValuePair<string, double>>(profileTotals);
            phases.Sort(delegate(KeyValuePair<string, double> a, KeyValuePair<string, double> b)
            { return b.Value.CompareTo(a.Value); });
            // Sums all phases into plugin milliseconds, e.g. phases of 0.004 s and 0.0012 s give
            // 5.2, printed as 5ms.
            for (int i = 0; i < phases.Count; i++) plugin += phases[i].Value * 1000.0;
            var s = new StringBuilder();
            s.Append("PROFILE window=").Append(window.ToString("0.0")).Append("s frames=").Append(profileFrames)
             .Append(" worst=").Append(profileFrameMaxMs.ToString("0")).Append("ms plugin=")
             .Append(plugin.ToString("0")).Append("ms")
             .Append(" recv=").Append(profileRecvTotal)
             .Append(" invalid=").Append(profileRecvInvalidTotal)
             .Append(" retries=").Append(profileRetries).Append(" deferred=").Append(profileDeferred)
             .Append(" merged=").Append(profileMerged).Append(" records=").Append(profileEntityRecords)
             .Append(" stale=").Append(profileStaleSamples);
            // Skipped when nothing was sampled, which also keeps the average from dividing by
            // zero.
            if (profileQueueSamples > 0)
                s.Append(" kernelPendingBytesAvg=").Append(profileQueueDepthTotal / profileQueueSamples)
                 .Append(" kernelPendingBytesP95=").Append(ProfileQueueQuantile(0.95))
                 .Append(" kernelPendingBytesMax=").Append(profileQueueDepthMax);
            s.Append(" pumpOverflow=").Append(pumpOverflow).Append(" pumpOverflowBytes=").Append(pumpOverflowBytes)
             .Append(" pumpHardStop=").Append(pumpHardStop).Append(" pumpLeftoverPeak=").Append(pumpLeftoverPeak)
             .Append(" recvBufferBytes=").Append(receiveBufferBytes)
             .Append(" recvPhys=").Append(receivePhys).Append(" recvStaged=").Append(receiveStaged)
             .Append(" recvStagedFrames=").Append(receiveStagedFrames);
            // Averages divide by the sample count, so the block only runs when at least one combat
            // hit was timed.
            if (perfCombatHitSamples > 0)
                s.Append(" combatHitN=").Append(perfCombatHitSamples)
                 .Append(" combatHitApplyAvg=").Append((perfCombatHitApplyMs / perfCombatHitSamples).ToString("0.###"))
                 .Append(" combatHitApplyMax=").Append(perfCombatHitApplyMaxMs.ToString("0.###"))
                 .Append(" combatHitIndexAvg=").Append((perfCombatHitIndexMs / perfCombatHitSamples).ToString("0.###"))
                 .Append(" combatHitIndexMax=").Append(perfCombatHitIndexMaxMs.ToString("0.###"));
            s.Append(" tx=").Append(profileSends).Append(" txBytes=").Append(profileSendBytes)
             .Append(" spawns=").Append(profileSpawns).Append(" lookups=").Append(profileLookups)
             .Append(" logs=").Append(profileLogs);
            if (profileLoadFrames > 0)
                s.Append(" loadFrames=").Append(profileLoadFrames).Append(" loadMs=")
                 .Append(profileLoadMs.ToString("0")).Append(" loadPhases=").Append(loadingPhases)
                 .Append(" loadBeginFrame=").Append(loadingBeginFrame).Append(" loadEndFrame=").Append(loadingEndFrame)
                 .Append(" loadSpanMs=").Append(loadingSpanMs.ToString("0"));
            LogBoth(s.ToString());

            var line = new StringBuilder("PROFILE   phases:");
            // At most the eight costliest phases, and any under half a millisecond is left out.
            for (int i = 0; i < Math.Min(8, phases.Count); i++)
                if (phases[i].Value > 0.0005)
                    line.Append(' ').Append(phases[i].Key).Append('=')
                        .Append((phases[i].Value * 1000.0).ToString("0")).Append("ms");
            LogBoth(line.ToString());
            ReportCombatProfile();
            ReportGhostProfile();

            // Message types are ranked by total handler ticks, highest first, and only the top six
            // with non-zero time are logged.
            var types = new List<byte>(profileHandlerTicks.Keys);
            types.Sort(delegate(byte a, byte b)
            {
                long ta, tb;
                profileHandlerTicks.TryGetValue(a, out ta);
                profileHandlerTicks.TryGetValue(b, out tb);
                return tb.CompareTo(ta);
            });
            for (int i = 0; i < Math.Min(6, types.Count); i++)
            {
                byte type = types[i];
                long n, total, max, bytes, invalid;
                profileRecvCount.TryGetValue(type, out n);
                profileHandlerTicks.TryGetValue(type, out total);
                profileHandlerMaxTicks.TryGetValue(type, out max);
                profileRecvBytes.TryGetValue(type, out bytes);
                profileRecvInvalid.TryGetValue(type, out invalid);
                // A type counted as received but never timed has zero total and gets no line.
                if (total > 0)
                LogBoth("PROFILE   type=0x" + type.ToString("X2") + " n=" + n + " bytes=" + bytes +
                        " total=" + (ProfileSeconds(total) * 1000.0).ToString("0") + "ms" +
                        " max=" + (ProfileSeconds(max) * 1000.0).ToString("0.000") + "ms" +
                        (invalid > 0 ? " invalid=" + invalid : ""));
            }
            ReportCoalescedChildren();
        }

        /// <summary>
        /// Builds a single line for every opcode with a non-zero count and appends the one with the
        /// largest single-call time; nothing is logged when all counts are zero.
        /// </summary>
        private void ReportCoalescedChildren()
        {
            StringBuilder line = null;
            int slowest = 0;
            // Starting below zero lets the first opcode with any count win even if its max is
            // zero; the strict comparison keeps the lower opcode on ties.
            long slowestMax = -1;
            for (int opcode = 0; opcode < profileCoalescedChildren.Length; opcode++)
            {
                CoalescedChildProfile child = profileCoalescedChildren[opcode];
                if (child.count == 0) continue;
                if (line == null)
                    line = new StringBuilder("PROFILE   coalesced-children(opcode,n,totalMs,maxMs):");
                line.Append(" 0x").Append(opcode.ToString("X2")).Append(',')
                    .Append(child.count).Append(',')
                    .Append((ProfileSeconds(child.totalTicks) * 1000.0).ToString("0.000")).Append(',')
                    .Append((ProfileSeconds(child.maxTicks) * 1000.0).ToString("0.000"));
                if (child.maxTicks > slowestMax)
                {
                    slowest = opcode;
                    slowestMax = child.maxTicks;
                }
            }
            if (line != null)
                LogBoth(line.Append(" slowest=0x").Append(slowest.ToString("X2")).Append(" max=")
                    .Append((ProfileSeconds(slowestMax) * 1000.0).ToString("0.000")).Append("ms").ToString());
        }

        /// <summary>
        /// Returns every window counter to zero so the next Report covers only the new window.
        /// </summary>
        private void Reset()
        {
            ResetCombatProfileWindow();
            System.Array.Clear(ghostProfileCount, 0, ghostProfileCount.Length);
            System.Array.Clear(ghostProfileTotalMs, 0, ghostProfileTotalMs.Length);
            System.Array.Clear(ghostProfileMaxMs, 0, ghostProfileMaxMs.Length);
            System.Array.Clear(ghostProfilePeakFrame, 0, ghostProfilePeakFrame.Length);
            profileTotals.Clear();
            profileRecvCount.Clear(); profileRecvBytes.Clear(); profileRecvInvalid.Clear();
            profileHandlerTicks.Clear(); profileHandlerMaxTicks.Clear();
            Array.Clear(profileCoalescedChildren, 0, profileCoalescedChildren.Length);
            profileFrameMaxMs = 0;
            profileFrames = 0;
            profileRecvTotal = profileRecvInvalidTotal = 0;
            profileEntityRecords = 0;
            profileQueueDepthMax = 0;
            profileQueueDepthTotal = 0;
            profileQueueSamples = 0;
            profileRetries = profileDeferred = profileMerged = profileStaleSamples = 0;
            profileSends = profileSendBytes = profileSpawns = profileLookups = profileLogs = 0;
            profileLoadFrames = 0;
            profileLoadMs = 0;
            for (int i = 0; i < 16; i++) profileQueueHistogram[i] = 0;
            ResetTickSectionWindow();
        }

        /// <summary>
        /// Adds to a counter, treating a missing key as zero, e.g. an absent key bumped by 5 then
        /// by 3 holds 8.
        /// </summary>
        private static void Bump(Dictionary<byte, long> table, byte key, long amount)
        {
            long old;
            table.TryGetValue(key, out old);
            table[key] = old + amount;
        }

        /// <summary>
        /// A null buffer yields type 0, the same as a too-short one.
        /// </summary>
        private static byte InnerMessageType(byte[] data)
        {
            return data == null ? (byte)0 : InnerMessageType(data, 0, data.Length);
        }

        /// <summary>
        /// Reads the type byte at position 4 of the span; spans under 8 bytes give 0. For type 15
        /// with at least 44 bytes, the type is instead read 40 bytes in, the same +4 position
        /// inside a header starting 36 bytes in; with offset 0 and 44 bytes that is data[40], and a
        /// shorter type-15 span just returns 15.
        /// </summary>
        private static byte InnerMessageType(byte[] data, int offset, int count)
        {
            if (count < 8) return 0;
            byte type = data[offset + 4];
            return type == 15 && count >= 44 ? data[offset + 36 + 4] : type;
        }

        /// <summary>
        /// Reads the projectile id at byte 8 and the position as three floats at bytes 12, 16 and
        /// 20, so the packet must already be known to hold at least 24 bytes.
        /// </summary>
        private void HandleProjectileDestroyAudio(byte[] packet)
        {
            uint id = BitConverter.ToUInt32(packet, 8);
            // The id is marked seen before the throttle check, so a throttled sound is not
            // replayed if the same id arrives again.
            if (!projectileDestroyAudioSeen.Add(id))
            {
                projectileDestroyAudioDuplicates++;
                return;
            }
            Vector3 position = new Vector3(BitConverter.ToSingle(packet, 12),
                BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20));
            // Sixteen live emitters always drop the sound; from four to fifteen the receiver
            // limiter decides by time and position; below four every sound plays.
            if (projectileDestroyAudioEmitters.Count >= 16 ||
                (projectileDestroyAudioEmitters.Count >= 4 &&
                 !projectileDestroyAudioReceiverLimiter.Allow(
                     ProjectileDestroyAudioBurstLimiter.MonotonicSeconds(), position.x, position.y)))
            {
                projectileDestroyAudioReceiveThrottled++;
                return;
            }

            GameObject emitter = new GameObject("EtgmProjectileDestroyAudio_" + id);
            emitter.transform.position = position;
            // An emitter the sound engine refuses is destroyed at once, before any component or
            // list entry is added.
            if (AkSoundEngine.RegisterGameObj(emitter) != AKRESULT.AK_Success)
            {
                projectileDestroyAudioReplayFailed++;
                UnityEngine.Object.Destroy(emitter);
                return;
            }
            emitter.AddComponent<OwnedAudioEmitter>();
            ProjectileDestroyAudioEmitter owner = emitter.AddComponent<ProjectileDestroyAudioEmitter>();
            owner.activeEmitters = projectileDestroyAudioEmitters;
            // The emitter joins the live list before posting, so the failure path below destroys
            // an object that is still listed; ClearProjectileDestroyAudio skips such destroyed
            // entries through its null check.
            projectileDestroyAudioEmitters.Add(emitter);
            // A zero playing id from PostEvent means the event did not start; OnEnded receives the
            // owner component as its cookie.
            if (AkSoundEngine.SetObjectPosition(emitter, position.x, position.y, position.z, 0f, 0f,
                        1f, 0f, 1f, 0f) != AKRESULT.AK_Success ||
                AkSoundEngine.PostEvent("Play_BOSS_lichC_zap_01", emitter, 1u,
                    ProjectileDestroyAudioEmitter.OnEnded, owner) == 0)
            {
                projectileDestroyAudioReplayFailed++;
                UnityEngine.Object.Destroy(emitter);
                return;
            }
            projectileDestroyAudioReplayed++;
        }

        /// <summary>
        /// Forgets seen ids and limiter state, then stops and destroys every tracked emitter.
        /// </summary>
        private void ClearProjectileDestroyAudio()
        {
            projectileDestroyAudioSeen.Clear();
            projectileDestroyAudioSenderLimiter.Clear();
            projectileDestroyAudioReceiverLimiter.Clear();
            // Walks backward so RemoveAt never shifts an entry not yet visited; Unity's null check
            // also skips emitters already destroyed.
            for (int i = projectileDestroyAudioEmitters.Count - 1; i >= 0; i--)
            {
                GameObject emitter = projectileDestroyAudioEmitters[i];
                projectileDestroyAudioEmitters.RemoveAt(i);
                if (emitter == null) continue;
                // Stopping is only attempted while the sound engine is initialized, but the
                // emitter is destroyed either way.
                if (AkSoundEngine.IsInitialized()) AkSoundEngine.StopAll(emitter);
                UnityEngine.Object.Destroy(emitter);
            }
        }

        /// <summary>
        /// Patches Projectile.HandleDestruction with the ProjectileDestroyAudioTranspiler method of
        /// this class.
        /// </summary>
        private void InstallProjectileDestroyAudioHooks(Harmony harmony)
        {
            MethodInfo method = AccessTools.Method(typeof(Projectile), "HandleDestruction");
            harmony.Patch(method,
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ProjectileDestroyAudioTranspiler"));
        }

        /// <summary>
        /// Returns a default capture, whose projectile is null, unless this instance is a started
        /// host session that tracks the projectile; PostProjectileDestroyAudio then only plays the
        /// sound locally.
        /// </summary>
        private static ProjectileDestroyAudioCapture BeginProjectileDestroyAudio(Projectile projectile)
        {
            EtgMultiplayerPlugin plugin = Instance;
            uint id;
            if (plugin == null || !plugin.hosting || plugin.IsClient || !plugin.sessionStarted ||
                !plugin.hostProjectileIds.TryGetValue(projectile, out id)) return default(ProjectileDestroyAudioCapture);
            // Epoch, wire session and floor counter are captured so a later post can tell whether
            // the session changed in between.
            return new ProjectileDestroyAudioCapture { plugin = plugin,
                projectile = plugin.hostProjectiles[id], epoch = plugin.sessionEpoch,
                session = plugin.wireSessionId, floor = plugin.hostFloorCounter };
        }

        /// <summary>
        /// Always posts the event and returns its playing id; the broadcast is a side effect for
        /// the host.
        /// </summary>
        private static uint PostProjectileDestroyAudio(string eventName, GameObject emitter,
            ProjectileDestroyAudioCapture capture)
        {
            // Position is read before posting; the zero vector is only used when there is no
            // capture, in which case nothing is broadcast.
            Vector3 position = capture.projectile == null ? Vector3.zero : emitter.transform.position;
            uint playingId = AkSoundEngine.PostEvent(eventName, emitter);
            // Broadcasts only for that one event name, only when it actually started playing, and
            // only once per projectile.
            if (playingId == 0 || capture.projectile == null ||
                eventName != "Play_BOSS_lichC_zap_01" || capture.projectile.destroyAudioPosted) return playingId;
            EtgMultiplayerPlugin plugin = capture.plugin;
            // Any change of epoch, session id or floor since capture, or a stopped session,
            // suppresses the broadcast so a sound is never sent into a different session or floor.
            if (plugin.sessionEpoch != capture.epoch || plugin.wireSessionId != capture.session ||
                plugin.hostFloorCounter != capture.floor || !plugin.sessionStarted) return playingId;
            // Marked before the throttle check, so a throttled projectile does not try again on a
            // later post.
            capture.projectile.destroyAudioPosted = true;
            // The sender limiter is only consulted with twelve or more host projectiles; with five
            // alive, every destroy sound is broadcast.
            if (plugin.hostProjectiles.Count >= 12 &&
                !plugin.projectileDestroyAudioSenderLimiter.Allow(
                    ProjectileDestroyAudioBurstLimiter.MonotonicSeconds(),
                    position.x, position.y))
            {
                plugin.projectileDestroyAudioThrottled++;
                return playingId;
            }
            plugin.projectileDestroyAudioCaptured++;
            if (!plugin.BroadcastWorldPacket(ProjectileDestroyAudioWire.Build(capture.projectile.id,
                    position.x, position.y, position.z, WireRevision)))
                plugin.projectileDestroyAudioSendFailed++;
            return playingId;
        }

        /// <summary>
        /// Adds mask bits to every collider's ignore override and records only the bits that were
        /// newly set. Example: current 0b0101 with mask 0b0110 gives delta 0b0010 and a new value
        /// of 0b0111, and a later restore clears just 0b0010, leaving 0b0101.
        /// </summary>
        internal void AddTrackedCollisionLayerIgnoreOverride(Projectile projectile, int mask)
        {
            // A zero mask or a projectile without colliders changes nothing and records nothing.
            if (projectile == null || mask == 0) return;
            SpeculativeRigidbody body = projectile.specRigidbody;
            if (body == null) return;
            List<PixelCollider> colliders = body.PixelColliders;
            if (colliders == null || colliders.Count == 0) return;
            PooledCollisionIgnoreEntry pending;
            pooledCollisionIgnoreDeltas.TryGetValue(projectile, out pending);
            bool recorded = false;
            for (int i = 0; i < colliders.Count; i++)
            {
                PixelCollider collider = colliders[i];
                if (collider == null) continue;
                int current = collider.CollisionLayerIgnoreOverride;
                int delta = mask & ~current;
                if (delta == 0) continue;
                collider.CollisionLayerIgnoreOverride = current | delta;
                recorded = true;
                // The first collider to gain bits uses the single slot; further colliders go to
                // extraDeltas, merged by reference so each collider has one accumulated delta.
                if (pending.singleCollider == null || ReferenceEquals(pending.singleCollider, collider))
                {
                    pending.singleCollider = collider;
                    pending.singleDelta |= delta;
                    continue;
                }
                if (pending.extraDeltas == null)
                    pending.extraDeltas = new List<KeyValuePair<PixelCollider, int>>();
                bool merged = false;
                for (int j = 0; j < pending.extraDeltas.Count; j++)
                {
                    var entry = pending.extraDeltas[j];
                    if (!ReferenceEquals(entry.Key, collider)) continue;
                    pending.extraDeltas[j] = new KeyValuePair<PixelCollider, int>(
                        collider, pending.extraDeltas[j].Value | delta);
                    merged = true;
                    break;
                }
                if (!merged)
                    pending.extraDeltas.Add(new KeyValuePair<PixelCollider, int>(collider, delta));
            }
            // The entry is stored only when some bit was actually added, so a projectile whose
            // colliders already had every bit gets no entry.
            if (recorded) pooledCollisionIgnoreDeltas[projectile] = pending;
        }

        /// <summary>
        /// Clears exactly the recorded bits from each collider, then drops the entry, so a second
        /// call finds nothing and does nothing.
        /// </summary>
        internal void RestorePooledCollisionIgnoreDeltas(Projectile projectile)
        {
            if (projectile == null) return;
            PooledCollisionIgnoreEntry entry;
            if (!pooledCollisionIgnoreDeltas.TryGetValue(projectile, out entry)) return;
            if (entry.singleCollider != null && entry.singleDelta != 0)
                entry.singleCollider.CollisionLayerIgnoreOverride &= ~entry.singleDelta;
            if (entry.extraDeltas != null)
            {
                for (int i = 0; i < entry.extraDeltas.Count; i++)
                {
                    PixelCollider collider = entry.extraDeltas[i].Key;
                    int delta = entry.extraDeltas[i].Value;
                    if (collider != null && delta != 0)
                        collider.CollisionLayerIgnoreOverride &= ~delta;
                }
                entry.extraDeltas.Clear();
            }
            pooledCollisionIgnoreDeltas.Remove(projectile);
        }

        /// <summary>
        /// Hands back an emptied list, reusing any existing one for the projectile; callers add the
        /// components they disable so they can be re-enabled on reuse. Returns null for a null
        /// projectile.
        /// </summary>
        internal List<MonoBehaviour> BeginDisabledComponentTracking(Projectile projectile)
        {
            if (projectile == null) return null;
            List<MonoBehaviour> disabled;
            if (!pooledDisabledComponents.TryGetValue(projectile, out disabled))
            {
                disabled = new List<MonoBehaviour>();
                pooledDisabledComponents[projectile] = disabled;
            }
            disabled.Clear();
            return disabled;
        }

        /// <summary>
        /// Ends any client presentation, then, if the projectile was registered under a different
        /// remote id, removes that old registration.
        /// </summary>
        internal void ForgetReusedProjectileIdentity(Projectile projectile, uint newId)
        {
            if (projectile == null) return;
            StopRemoteProjectilePresentation(projectile, false, 0);
            uint oldId;
            if (remoteProjectileIds.TryGetValue(projectile, out oldId) && oldId != newId)
            {
                RetireClientReflectionExecution(projectile);
                remoteProjectileIds.Remove(projectile);
                NetworkProjectile old;
                // The old id's entry is only retired when it still refers to this same projectile,
                // so a newer projectile that took over the old id is left alone.
                if (remoteProjectiles.TryGetValue(oldId, out old) &&
                    object.ReferenceEquals(old.projectile, projectile))
                {
                    RetireMineFlayerTrail(oldId);
                    ForgetMeduziProjectileVisual(oldId);
                    RememberClientReflectionProjection(projectile, oldId);
                    remoteProjectiles.Remove(oldId);
                }
            }
        }

        /// <summary>
        /// Undoes changes made while the projectile sat in the pool: replica physics, tracked
        /// disabled components, then recorded collision bits.
        /// </summary>
        internal void RestoreReusedComponentState(Projectile projectile)
        {
            RetireClientReflectionExecution(projectile);
            if (projectile == null) return;
            // With visual-only replicas the projectile, its speculative body and every Rigidbody2D
            // in its children, inactive ones included, are switched back on.
            if (visualOnlyReplicas)
            {
                projectile.enabled = true;
                if (projectile.specRigidbody != null) projectile.specRigidbody.enabled = true;
                scratchProjectileRigidbodies.Clear();
                projectile.GetComponentsInChildren(true, scratchProjectileRigidbodies);
                for (int i = 0; i < scratchProjectileRigidbodies.Count; i++)
                    if (scratchProjectileRigidbodies[i] != null)
                        scratchProjectileRigidbodies[i].simulated = true;
                scratchProjectileRigidbodies.Clear();
            }
            List<MonoBehaviour> disabled;
            if (pooledDisabledComponents.TryGetValue(projectile, out disabled))
            {
                for (int i = 0; i < disabled.Count; i++)
                    if (disabled[i] != null) disabled[i].enabled = true;
                disabled.Clear();
                pooledDisabledComponents.Remove(projectile);
            }
            RestorePooledCollisionIgnoreDeltas(projectile);
        }

        /// <summary>
        /// Returns true only when SpawnManager.Despawn reports success; an exception from it is
        /// swallowed and also gives false.
        /// </summary>
        internal bool TryReturnProjectileToPool(Projectile projectile)
        {
            if (projectile == null) return false;
            try
            {
                if (SpawnManager.Despawn(projectile.gameObject)) return true;
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Drops tracking without restoring anything, so disabled components and added collision
        /// bits stay as they are.
        /// </summary>
        internal void ForgetPooledProjectileState(Projectile projectile)
        {
            RetireClientReflectionExecution(projectile);
            if (projectile == null) return;
            pooledDisabledComponents.Remove(projectile);
            pooledCollisionIgnoreDeltas.Remove(projectile);
        }

        /// <summary>
        /// Closes each pending reflection's endpoint before clearing the list, then drops all
        /// pooled tracking without restoring it.
        /// </summary>
        internal void ClearPooledProjectileState()
        {
            foreach (ClientReflectionPending pending in clientReflectionPending)
                if (pending.endpoint != null) pending.endpoint.Close();
            clientReflectionPending.Clear();
            pooledDisabledComponents.Clear();
            pooledCollisionIgnoreDeltas.Clear();
        }

        /// <summary>
        /// Client only, and a no-op when the projectile is already being presented; reuses a pooled
        /// presentation, which is reset before use.
        /// </summary>
        private void StartRemoteProjectilePresentation(Projectile projectile)
        {
            if (!IsClient || projectile == null || remoteProjectilePresentation.ContainsKey(projectile)) return;
            RemoteProjectilePresentation presentation = remoteProjectilePresentationPool.Count > 0
                ? remoteProjectilePresentationPool.Pop() : new RemoteProjectilePresentation();
            presentation.Reset();
            presentation.projectile = projectile;
            projectile.GetComponentsInChildren(true, presentation.spawned);
            projectile.GetComponentsInChildren(true, presentation.trailControllers);
            projectile.GetComponentsInChildren(true, presentation.tiledTrails);
            remoteProjectilePresentation.Add(projectile, presentation);
            // The remote id is recorded alongside only when the projectile is registered with one.
            uint id;
            if (remoteProjectileIds.TryGetValue(projectile, out id))
                remoteProjectilePresentationIds[projectile] = id;
            for (int i = 0; i < presentation.spawned.Count; i++)
                if (presentation.spawned[i] != null) presentation.spawned[i].enabled = true;
            for (int i = 0; i < presentation.trailControllers.Count; i++)
                if (presentation.trailControllers[i] != null)
                    presentation.trailControllers[i].enabled = true;
            // Tiled trails are only switched on when the projectile's object is not currently
            // pooled; the flag is fixed here and also gates TickRemoteProjectilePresentation.
            presentation.trailControllerSafe = presentation.tiledTrails.Count > 0 &&
                projectile.gameObject != null && !SpawnManager.IsPooled(projectile.gameObject);
            for (int i = 0; i < presentation.tiledTrails.Count; i++)
                if (presentation.tiledTrails[i] != null && presentation.trailControllerSafe)
                    presentation.tiledTrails[i].enabled = true;
            if (projectile.ParticleTrail != null) BraveUtility.EnableEmission(projectile.ParticleTrail, true);
            if (projectile.TrailRenderer != null) projectile.TrailRenderer.enabled = true;
            if (projectile.CustomTrailRenderer != null) projectile.CustomTrailRenderer.enabled = true;
        }

        /// <summary>
        /// Each tick re-enables any collected component that has been switched off since the last
        /// tick.
        /// </summary>
        private void TickRemoteProjectilePresentation(Projectile projectile, float delta)
        {
            RemoteProjectilePresentation presentation;
            if (projectile == null ||
                !remoteProjectilePresentation.TryGetValue(projectile, out presentation)) return;
            // A presentation outliving client mode or the session, or now mapped to a different
            // projectile, is stopped instead of refreshed.
            if (!IsClient || !sessionStarted ||
                !object.ReferenceEquals(presentation.projectile, projectile))
            {
                StopRemoteProjectilePresentation(projectile, false, 0);
                return;
            }
            for (int i = 0; i < presentation.spawned.Count; i++)
                if (presentation.spawned[i] != null && !presentation.spawned[i].enabled) presentation.spawned[i].enabled = true;
            for (int i = 0; i < presentation.trailControllers.Count; i++)
                if (presentation.trailControllers[i] != null &&
                    !presentation.trailControllers[i].enabled)
                    presentation.trailControllers[i].enabled = true;
            for (int i = 0; i < presentation.tiledTrails.Count; i++)
                if (presentation.tiledTrails[i] != null && !presentation.tiledTrails[i].enabled &&
                    presentation.trailControllerSafe) presentation.tiledTrails[i].enabled = true;
        }

        /// <summary>
        /// Terminal stops on a client first replay the terminal effects, then the presentation is
        /// unregistered, its components disabled and trails cleared.
        /// </summary>
        private void StopRemoteProjectilePresentation(Projectile projectile, bool terminal, byte effects,
            bool nativeDestruction = false)
        {
            RemoteProjectilePresentation presentation;
            if (projectile == null || !remoteProjectilePresentation.TryGetValue(projectile, out presentation)) return;
            if (terminal && IsClient) ReplayRemoteProjectileTerminal(projectile, effects);
            remoteProjectilePresentation.Remove(projectile);
            remoteProjectilePresentationIds.Remove(projectile);
            for (int i = 0; i < presentation.spawned.Count; i++)
                if (presentation.spawned[i] != null) presentation.spawned[i].enabled = false;
            for (int i = 0; i < presentation.trailControllers.Count; i++)
                if (presentation.trailControllers[i] != null)
                    presentation.trailControllers[i].enabled = false;
            for (int i = 0; i < presentation.tiledTrails.Count; i++)
                if (presentation.tiledTrails[i] != null) presentation.tiledTrails[i].enabled = false;
            if (projectile.ParticleTrail != null) BraveUtility.EnableEmission(projectile.ParticleTrail, false);
            if (projectile.TrailRenderer != null) projectile.TrailRenderer.Clear();
            if (projectile.CustomTrailRenderer != null) projectile.CustomTrailRenderer.Clear();
            // Arc projectiles get OnDespawned here unless the stop comes from the projectile's own
            // destruction.
            if (!nativeDestruction && projectile is ArcProjectile) projectile.OnDespawned();
            presentation.Reset();
            // Presentations beyond 256 pooled ones are dropped instead of kept.
            if (remoteProjectilePresentationPool.Count < 256)
                remoteProjectilePresentationPool.Push(presentation);
        }
    }
}
