/*
 * Carries multiplayer state for enemy reinforcement spawn effects, client-side enemy bodies and
 * the body segments of a segmented boss. For reinforcements, a Harmony patch on the
 * reinforcement-fall coroutine and an audio hook pair each spawn sound with the sprite that plays
 * it. The host then snapshots those sprites once per frame and broadcasts them, and the client
 * rebuilds matching effect objects, timed against a host-clock offset. On the client, leases tear
 * down enemy bodies that nothing else still claims. The host also packs segment poses into raw
 * packets, and the client keeps only the newest packet per enemy. Two helpers write and read
 * recovery files by replacing the file atomically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {

        /// <summary>
        /// Layer mask that replica segment hitboxes are told to ignore, so they do not touch player
        /// blockers or player hitboxes.
        /// </summary>
        private static readonly int ReplicaPlayerBodyIgnoreMask =
            CollisionMask.LayerToMask(CollisionLayer.PlayerBlocker, CollisionLayer.PlayerHitBox);

        private uint reinforcementSnapshotSequence;
        private IdleBroadcastCadence reinforcementBroadcast;
        /// <summary>
        /// Set when a spawn sound is captured, so the next host tick counts as active even if no
        /// sprite is being tracked yet.
        /// </summary>
        private bool reinforcementAudioWake;
        /// <summary>
        /// Milliseconds to subtract from (local tick minus host tick) to get a snapshot's age. It
        /// is seeded as that difference minus half the RTT, then only ever lowered.
        /// </summary>
        private double reinforcementClockOffset;
        private bool reinforcementClockSeeded;
        /// <summary>
        /// Local Environment.TickCount when the current snapshot was accepted. Combined with
        /// HostMs, it gives the transit delay.
        /// </summary>
        private uint reinforcementSnapshotLocalMs;
        private float reinforcementSnapshotAge;
        private float reinforcementSnapshotArrived;
        /// <summary>
        /// bossPartsSequence is shared by every boss and skips 0. replicaDiscardFallbacks counts
        /// bodies that a lease tore down itself.
        /// </summary>
        private uint bossPartsSequence; private long replicaDiscardFallbacks;
        private readonly Dictionary<int, EnemyDeathPlayback> activeEnemyDeaths = new Dictionary<int, EnemyDeathPlayback>();
        /// <summary>
        /// Keyed by object reference, so each live actor instance holds at most one pending capture
        /// sequence. A newer sound for the same actor overwrites the older one.
        /// </summary>
        private readonly Dictionary<AIActor, ulong> reinforcementAudioCaptures =
            new Dictionary<AIActor, ulong>(ReferenceEqualityComparer.Instance);
        private readonly Dictionary<ulong, ReinforcementVfxSource> reinforcementSources =
            new Dictionary<ulong, ReinforcementVfxSource>();
        private readonly Dictionary<ulong, ReinforcementVfxView> reinforcementViews =
            new Dictionary<ulong, ReinforcementVfxView>();
        private readonly List<ReinforcementVfxWire.Record> reinforcementSnapshotRecords =
            new List<ReinforcementVfxWire.Record>();
        private readonly List<ulong> reinforcementEndedSources = new List<ulong>();
        private readonly HashSet<ulong> reinforcementLiveSequences = new HashSet<ulong>();
        private readonly List<ulong> reinforcementViewKeys = new List<ulong>();
        private ReinforcementVfxWire.Receiver reinforcementReceiver =
            new ReinforcementVfxWire.Receiver();
        /// <summary>
        /// Last Time.frameCount on which the host built a snapshot. -1 means none yet.
        /// </summary>
        private int reinforcementSnapshotFrame = -1;
        private readonly List<ReplicaDiscardLease> replicaDiscardBodies = new List<ReplicaDiscardLease>();
        private readonly Dictionary<int, ReplicaBodyFrame> replicaBodyFrames = new Dictionary<int, ReplicaBodyFrame>();

        /// <summary>
        /// Writes the whole file to a sibling .tmp first, then swaps it in. A crash during the
        /// write therefore leaves the previous file intact, and an existing file is kept as .bak by
        /// File.Replace.
        /// </summary>
        private static void WriteRecoveryFileCore(string path, byte kind, byte[] payload) {
            path = Path.GetFullPath(path);
            string tmp = path + ".tmp";
            byte[] data = PackRecoveryFile(kind, payload);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream file = new FileStream(tmp, FileMode.Create,
                FileAccess.Write, FileShare.None, 4096, (FileOptions)JammedNoInstanceKey)) {
                file.Write(data, 0, data.Length);
                file.Flush();
            }
            if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
            else File.Move(tmp, path);
        }

        /// <summary>
        /// Returns null if the file is missing, too small, too large or cut short. Otherwise it
        /// returns whatever UnpackRecoveryFile returns for the expected kind.
        /// </summary>
        private static byte[] ReadRecoveryFile(string path, byte kind) {
            if (!File.Exists(path)) return null;
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                // The size bounds are checked before allocating, so a buffer is never larger than
                // 1 MiB plus 44 bytes.
                if (file.Length < 44L || file.Length > 1024L * 1024L + 44L) return null;
                byte[] bytes = new byte[(int)file.Length];
                int total = 0;
                while (total < bytes.Length) {
                    int read = file.Read(bytes, total, bytes.Length - total);
                    // A zero-byte read before the buffer is full means the file shrank while being
                    // read, so the file is treated as unreadable.
                    if (read == 0) return null;
                    total += read;
                }
                return UnpackRecoveryFile(kind, bytes);
            }
        }

        /// <summary>
        /// Patches MoveNext of the reinforcement-fall coroutine with a transpiler. Any lookup or
        /// patch failure is only logged, which leaves reinforcement effects unsynchronised but the
        /// plugin running.
        /// </summary>
        private void InstallReinforcementVfx(Harmony harmony) {
            try {
                MethodInfo start = AccessTools.Method(typeof(AIActor), "HandleReinforcementFall_CR",
                    new[] { typeof(float) }, null);
                MethodInfo move = start != null ? AccessTools.EnumeratorMoveNext(start) : null;
                // If the enumerator lookup fails, this falls back to finding the nested iterator
                // type by its name.
                if (move == null)
                    move = AccessTools.Method(AccessTools.Inner(typeof(AIActor), "<HandleReinforcementFall_CR>c__Iterator1"),
                        "MoveNext");
                if (move == null) throw new MissingMethodException("AIActor.HandleReinforcementFall_CR.MoveNext");
                harmony.Patch(move, null, null,
                    new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ObserveReinforcementVfxTranspiler"), null);
            } catch (Exception ex) { LogBoth("Reinforcement VFX hook failed: " + ex.Message); }
        }

        /// <summary>
        /// Matches a sound against the actor's reticle and appear spawn sounds, using the built-in
        /// names when the actor's override is empty.
        /// </summary>
        private static bool ReinforcementAudioName(AIActor actor, string name) {
            String reticle = String.IsNullOrEmpty(actor.OverrideSpawnReticleAudio)
                ? "Play_ENM_spawn_reticle_01" : actor.OverrideSpawnReticleAudio;
            String appear = String.IsNullOrEmpty(actor.OverrideSpawnAppearAudio)
                ? "Play_ENM_spawn_appear_01" : actor.OverrideSpawnAppearAudio;
            return name == reticle || name == appear;
        }

        private void RememberReinforcementAudio(AIActor actor, String name, ulong sequence) {
            // Only full-VFX reinforcements that are still in the reinforcement layer are captured.
            // Other sounds with these names are ignored.
            if (actor.reinforceType == AIActor.ReinforceType.FullVfx
                    && actor.IsInReinforcementLayer && ReinforcementAudioName(actor, name)) {
                reinforcementAudioCaptures[actor] = sequence;
                reinforcementAudioWake = true;
            }
        }

        /// <summary>
        /// Host-side observer that links a spawn-effect sprite to the audio capture recorded for
        /// its actor. The capture is removed before the checks, so if the actor has no network id
        /// or no room, that capture is dropped for good.
        /// </summary>
        public static void ObserveNativeReinforcementVfx(AIActor actor, tk2dBaseSprite sprite, int kind) {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.IsClient || !plugin.hosting || !plugin.sessionStarted) return;
            ulong sequence;
            if (!plugin.reinforcementAudioCaptures.TryGetValue(actor, out sequence)) return;
            plugin.reinforcementAudioCaptures.Remove(actor);
            int network = plugin.EnemyIdForActor(actor);
            RoomHandler room = actor.ParentRoom;
            if (network < 0 || room == null) return;
            // RoomX and RoomY hold the room's base position, so a client can show the effect only
            // while its player is in the same room.
            plugin.reinforcementSources[sequence] = new ReinforcementVfxSource {
                sprite = sprite,
                animator = sprite.GetComponent<tk2dSpriteAnimator>(),
                record = new ReinforcementVfxWire.Record {
                    AudioSequence = sequence, Enemy = (ushort)network, Kind = (byte)kind,
                    RoomX = room.area.basePosition.x, RoomY = room.area.basePosition.y
                }
            };
        }

        /// <summary>
        /// On the client this only applies the latest snapshot. On the host it builds at most one
        /// snapshot per frame, even if it is called more than once.
        /// </summary>
        private void TickReinforcementVfx() {
            if (IsClient) { ApplyReinforcementVfx(); return; }
            if (!hosting || !sessionStarted || hostFloorCounter <= 0) return;
            if (Time.frameCount == reinforcementSnapshotFrame) return;
            reinforcementSnapshotFrame = Time.frameCount;
            List<ReinforcementVfxWire.Record> records = reinforcementSnapshotRecords;
            List<ulong> ended = reinforcementEndedSources;
            records.Clear(); ended.Clear();
            foreach (KeyValuePair<ulong, ReinforcementVfxSource> pair in reinforcementSources) {
                ReinforcementVfxSource source = pair.Value;
                // A source whose sprite was destroyed or deactivated has ended. It is removed
                // after the loop because the dictionary can't change while it is being enumerated.
                if (source.sprite == null || !source.sprite.gameObject.activeInHierarchy) {
                    ended.Add(pair.Key); continue;
                }
                tk2dSpriteAnimationClip clip = source.animator.CurrentClip ?? source.animator.DefaultClip;
                Vector3 position = source.sprite.transform.position;
                Vector3 scale = source.sprite.transform.localScale;
                ReinforcementVfxWire.Record record = source.record;
                record.Phase = source.animator.clipTime;
                // Uses the animator's own rate when it is positive, otherwise the clip's authored
                // fps.
                record.Fps = source.animator.ClipFps > 0f ? source.animator.ClipFps : clip.fps;
                record.Frames = clip.frames.Length;
                record.Paused = source.animator.Paused || tk2dSpriteAnimator.g_Paused ||
                    !source.animator.enabled;
                record.X = position.x; record.Y = position.y; record.Z = position.z;
                record.Height = source.sprite.HeightOffGround;
                record.ScaleX = scale.x; record.ScaleY = scale.y; record.ScaleZ = scale.z;
                records.Add(record);
            }
            foreach (ulong sequence in ended) reinforcementSources.Remove(sequence);
            ended.Clear();
            // The cadence gets a wake hint while effects are live or a sound was just captured,
            // and decides whether this frame sends.
            bool wake = records.Count > 0 || reinforcementAudioWake;
            reinforcementAudioWake = false;
            if (!reinforcementBroadcast.ShouldSend(Time.unscaledTime, wake)) return;
            uint next = ++reinforcementSnapshotSequence;
            // Sequence 0 is skipped when the counter wraps.
            if (next == 0) next = ++reinforcementSnapshotSequence;
            ReinforcementVfxWire.Snapshot snapshot = new ReinforcementVfxWire.Snapshot {
                Sequence = next, HostMs = unchecked((uint)Environment.TickCount),
                ScaledTime = BraveTime.ScaledTimeSinceStartup, TimeScale = Time.timeScale,
                Records = records.ToArray()
            };
            // Integer division gives 17 records per packet. With 40 records, packets start at
            // indexes 0, 17 and 34. The do-while sends one packet even with no records, so clients
            // still learn that every effect has ended.
            const int InterestCapacity = 255 / 15;
            int first = 0;
            do {
                BroadcastWorldPacket(ReinforcementVfxWire.Encode(snapshot, first, WireRevision));
                first += InterestCapacity;
            } while (first < records.Count);
            records.Clear();
        }

        /// <summary>
        /// Accepts a snapshot only if it parses and the receiver accepts it, passing the 16-bit
        /// value at byte 12 of the packet. It then stamps the local arrival tick and time.
        /// </summary>
        private void HandleReinforcementVfx(byte[] packet) {
            ReinforcementVfxWire.Snapshot snapshot; int reason;
            if (!ReinforcementVfxWire.TryRead(packet, WireRevision, out snapshot, out reason) ||
                    !reinforcementReceiver.Accept(snapshot, reason,
                        BitConverter.ToUInt16(packet, 12))) return;
            reinforcementSnapshotLocalMs = unchecked((uint)Environment.TickCount);
            reinforcementSnapshotArrived = Time.unscaledTime;
            // The tick difference is cast to a signed int, so the delay stays correct across
            // TickCount wrap-around.
            double delay = unchecked((int)(reinforcementSnapshotLocalMs - snapshot.HostMs));
            // Once seeded, the offset keeps the smallest delay seen, which tracks the fastest
            // transit. Slower packets then show a positive age.
            if (reinforcementClockSeeded && delay < reinforcementClockOffset) reinforcementClockOffset = delay;
        }

        /// <summary>
        /// Places one local effect object for each record in the latest snapshot and advances its
        /// animation to the host's phase plus the elapsed time. Objects whose records are gone are
        /// destroyed.
        /// </summary>
        private void ApplyReinforcementVfx() {
            ReinforcementVfxWire.Snapshot snapshot = reinforcementReceiver.Current;
            if (snapshot == null) return;
            // The clock is seeded only once the manual peer has a measured RTT, until then nothing
            // is shown. Example: local-minus-host of 5120 ms with an 80 ms RTT gives an offset of
            // 5080 ms.
            if (!reinforcementClockSeeded) {
                Peer peer;
                if (!peers.TryGetValue(manualPeer, out peer) || peer.rttMs < 0f) return;
                reinforcementClockOffset = unchecked((int)(reinforcementSnapshotLocalMs - snapshot.HostMs)) -
                    peer.rttMs * .5;
                reinforcementClockSeeded = true;
            }
            // Age in seconds, clamped at 0. For a 5150 ms difference against a 5080 ms offset, the
            // age is 0.07 s.
            reinforcementSnapshotAge = (float)Math.Max(0.0,
                unchecked((int)(reinforcementSnapshotLocalMs - snapshot.HostMs)) -
                reinforcementClockOffset) * .001f;
            // Adds the unscaled time since arrival, so the phase keeps advancing between
            // snapshots.
            float localOffset = reinforcementSnapshotAge +
                Time.unscaledTime - reinforcementSnapshotArrived;
            HashSet<ulong> live = reinforcementLiveSequences; live.Clear();
            PlayerController player = GameManager.Instance.PrimaryPlayer;
            RoomHandler room = player == null ? null : player.CurrentRoom;
            foreach (ReinforcementVfxWire.Record record in snapshot.Records) {
                live.Add(record.AudioSequence);
                ReinforcementVfxView view;
                if (!reinforcementViews.TryGetValue(record.AudioSequence, out view)) {
                    view = new ReinforcementVfxView();
                    reinforcementViews.Add(record.AudioSequence, view);
                }
                float phase = ReinforcementVfxWire.PhaseSeconds(record, localOffset, snapshot.TimeScale);
                // The effect is shown only in the player's current room and until its phase
                // reaches the clip length (Frames / Fps). The negated >= also treats a NaN
                // comparison as still playing.
                if (room != null && room.area.basePosition.x == record.RoomX &&
                        room.area.basePosition.y == record.RoomY &&
                        !(phase >= record.Frames / record.Fps)) {
                    // The view is built only once. If the prefab has no animator, it stays null
                    // and later passes skip it.
                    if (!view.created) {
                        GameObject vfx = (GameObject)UnityEngine.Object.Instantiate(
                            ResourceCache.Acquire(record.Kind == 0 ? "Global VFX/VFX_SpawnEnemy_Reticle" : "Global VFX/VFX_Bullet_Spawn"));
                        vfx.transform.parent = room.hierarchyParent;
                        view.animator = vfx.GetComponent<tk2dSpriteAnimator>();
                        // The animator runs on unscaled time, because the host's time scale is
                        // applied through the playback fps below.
                        view.animator.ignoreTimeScale = true;
                        view.created = true;
                    }
                    if (view.animator == null) continue;
                    tk2dBaseSprite sprite = view.animator.Sprite;
                    sprite.transform.position = new Vector3(record.X, record.Y, record.Z);
                    sprite.transform.localScale = new Vector3(record.ScaleX, record.ScaleY, record.ScaleZ);
                    sprite.HeightOffGround = record.Height;
                    sprite.UpdateZDepth();
                    // A paused record freezes the view. Otherwise fps is multiplied by the host
                    // time scale, for example 12 fps at scale 0.5 plays at 6.
                    float scale = record.Paused ? 0f : snapshot.TimeScale;
                    view.animator.deferNextStartClip = true;
                    view.animator.Play(view.animator.DefaultClip, 0f,
                        record.Fps * (scale > 0f ? scale : 1f), true);
                    // Jumps straight to the host's frame. A phase of 0.5 s at 12 fps lands on
                    // frame 6.
                    view.animator.SetFrame((int)(phase * record.Fps), false);
                    view.animator.clipTime = phase * record.Fps;
                    view.animator.Paused = scale == 0f;
                }
            }
            // Keys are copied to a list first, so that entries can be removed from the dictionary
            // inside the loop.
            List<ulong> stale = reinforcementViewKeys; stale.Clear();
            stale.AddRange(reinforcementViews.Keys);
            foreach (ulong sequence in stale) {
                if (!live.Contains(sequence)) {
                    ReinforcementVfxView view = reinforcementViews[sequence];
                    if (view.animator != null) Destroy(view.animator.gameObject);
                    reinforcementViews.Remove(sequence);
                }
            }
            live.Clear(); stale.Clear();
        }

        /// <summary>
        /// Classifies an authored audio frame. It returns 0 for anything other than a full-VFX
        /// reinforcement spawn sound with Kind 1 and Site 3. It returns -1 when there is no seeded
        /// snapshot, no room, or no local view. It returns 2 when the effect is finished or in
        /// another room, and 1 when a local view exists.
        /// </summary>
        private int ReinforcementAudioDisposition(AuthoredAudioDeliveryWire.Frame frame) {
            if (frame.Kind != 1 || frame.Site != 3) return 0;
            AIActor prefab = ResolveEnemyResourcePrefab(frame.Guid);
            if (prefab == null || prefab.reinforceType != AIActor.ReinforceType.FullVfx ||
                    !ReinforcementAudioName(prefab, frame.Name)) return 0;
            ReinforcementVfxWire.Snapshot snapshot = reinforcementReceiver.Current;
            if (snapshot == null || !reinforcementClockSeeded) return -1;
            foreach (ReinforcementVfxWire.Record record in snapshot.Records)
                if (record.AudioSequence == frame.CaptureSequence) {
                    float age = reinforcementSnapshotAge + Time.unscaledTime - reinforcementSnapshotArrived;
                    float phase = ReinforcementVfxWire.PhaseSeconds(record, age, snapshot.TimeScale);
                    PlayerController player = GameManager.Instance.PrimaryPlayer;
                    RoomHandler room = player == null ? null : player.CurrentRoom;
                    if (room == null) return -1;
                    if (phase >= record.Frames / record.Fps || room.area.basePosition.x != record.RoomX ||
                            room.area.basePosition.y != record.RoomY) return 2;
                    ReinforcementVfxView view;
                    return reinforcementViews.TryGetValue(record.AudioSequence, out view) &&
                        view.animator != null ? 1 : -1;
                }
            // When no record matches, the result is 2 if the snapshot was taken after the frame
            // was created (signed difference, wrap-safe) and -1 otherwise.
            return unchecked((int)(snapshot.HostMs - frame.CreatedMs)) > 0 ? 2 : -1;
        }

        /// <summary>
        /// Destroys every local effect object and resets reinforcement state. A fresh receiver and
        /// an unseeded clock mean the next snapshot is timed from a new RTT, and frame -1 keeps the
        /// next host tick from being skipped.
        /// </summary>
        private void ClearReinforcementVfx() {
            foreach (ReinforcementVfxView view in reinforcementViews.Values)
                if (view.animator != null) Destroy(view.animator.gameObject);
            reinforcementViews.Clear(); reinforcementSources.Clear();
            reinforcementAudioCaptures.Clear();
            reinforcementSnapshotRecords.Clear();
            reinforcementEndedSources.Clear(); reinforcementLiveSequences.Clear();
            reinforcementViewKeys.Clear();
            reinforcementReceiver = new ReinforcementVfxWire.Receiver();
            reinforcementClockSeeded = false; reinforcementSnapshotFrame = -1;
            reinforcementBroadcast = new IdleBroadcastCadence();
            reinforcementAudioWake = false;
        }

        /// <summary>
        /// Attaches a lease that gives an active body 3 unscaled seconds before the client may tear
        /// it down. No second lease is added if an existing one already owns this actor's body.
        /// </summary>
        private void ScheduleReplicaDiscard(EnemyState state) {
            if (state == null || state.actor == null || !state.actor.gameObject.activeInHierarchy) return;
            for (int i = 0; i < replicaDiscardBodies.Count; i++) {
                ReplicaDiscardLease existing = replicaDiscardBodies[i];
                if (existing != null && existing.ownsBody && ReferenceEquals(existing.actor, state.actor)) return;
            }
            ReplicaDiscardLease lease = state.actor.gameObject.AddComponent<ReplicaDiscardLease>();
            lease.actor = state.actor; lease.deadline = Time.unscaledTime + 3f;
            replicaDiscardBodies.Add(lease);
        }

        /// <summary>
        /// Walks the list backwards so RemoveAt doesn't shift entries still to be visited. Leases
        /// that are not yet due are left alone, and a lease destroyed by Unity is just dropped.
        /// </summary>
        private void TickReplicaDiscards() {
            if (!IsClient || replicaDiscardBodies.Count == 0) return;
            for (int i = replicaDiscardBodies.Count - 1; i >= 0; i--) {
                ReplicaDiscardLease lease = replicaDiscardBodies[i];
                if (lease != null && Time.unscaledTime < lease.deadline) continue;
                replicaDiscardBodies.RemoveAt(i);
                if (lease == null) continue;
                AIActor actor = lease.actor; bool owned = false;
                if (actor != null) {
                    // The body is still claimed if any of these holds: a non-terminal enemy state
                    // references it, a death playback keyed by its instance id uses this same
                    // object, or a pending death visual points at it.
                    foreach (EnemyState state in enemyStates.Values)
                        if (state != null && ReferenceEquals(state.actor, actor) && !state.clientTerminal) {
                            owned = true; break;
                        }
                    EnemyDeathPlayback death;
                    owned |= activeEnemyDeaths.TryGetValue(actor.gameObject.GetInstanceID(), out death) &&
                        death.body == actor.gameObject;
                    if (!owned)
                        foreach (PendingEnemyDeathVisual pending in pendingEnemyDeathVisuals)
                            if (pending.state != null && ReferenceEquals(pending.state.actor, actor)) {
                                owned = true; break;
                            }
                }
                if (lease.ownsBody && actor != null && !owned) {
                    DropReplicaBodyPartsFor(actor);
                    DrawSmoothing.Clear(actor);
                    // Tries to return the body to the pool first, and destroys it outright when
                    // Despawn returns false or throws.
                    try { if (!SpawnManager.Despawn(actor.gameObject)) Destroy(actor.gameObject); }
                    catch (Exception) { Destroy(actor.gameObject); }
                    replicaDiscardFallbacks++;
                }
                // The lease component is removed in every case, whether or not the body was torn
                // down.
                Destroy(lease);
            }
        }

        /// <summary>
        /// Destroys each owned body without the claim checks used by the tick, then drops every
        /// lease.
        /// </summary>
        private void ClearReplicaDiscards() {
            foreach (ReplicaDiscardLease lease in replicaDiscardBodies)
                if (lease != null) {
                    if (lease.ownsBody && lease.actor != null) Destroy(lease.actor.gameObject);
                    Destroy(lease);
                }
            replicaDiscardBodies.Clear();
        }
        private bool ScheduleReplicaBodyParts(AIActor actor) {
            // True only for actors that carry a Bashellisk head controller.
            return actor != null && actor.GetComponent<BashelliskHeadController>() != null;
        }
        /// <summary>
        /// Builds a hitbox on the given sprite by copying only the template's EnemyHitBox colliders
        /// and binding them to that sprite. Returns null when there are none to copy.
        /// </summary>
        private static SpeculativeRigidbody CreateReplicaBodyHitbox(GameObject template, tk2dSprite sprite, AIActor actor) {
            SpeculativeRigidbody source = template.GetComponent<SpeculativeRigidbody>();
            if (source == null || source.PixelColliders == null) return null;
            List<PixelCollider> copies = new List<PixelCollider>();
            foreach (PixelCollider p in source.PixelColliders) {
                if (p.CollisionLayer != CollisionLayer.EnemyHitBox) continue;
                copies.Add(new PixelCollider { Enabled = p.Enabled, CollisionLayer = p.CollisionLayer,
                    IsTrigger = p.IsTrigger, ColliderGenerationMode = p.ColliderGenerationMode,
                    BagleUseFirstFrameOnly = p.BagleUseFirstFrameOnly, SpecifyBagelFrame = p.SpecifyBagelFrame,
                    BagelColliderNumber = p.BagelColliderNumber, ManualOffsetX = p.ManualOffsetX,
                    ManualOffsetY = p.ManualOffsetY, ManualWidth = p.ManualWidth, ManualHeight = p.ManualHeight,
                    ManualDiameter = p.ManualDiameter, ManualLeftX = p.ManualLeftX, ManualLeftY = p.ManualLeftY,
                    ManualRightX = p.ManualRightX, ManualRightY = p.ManualRightY, Sprite = sprite });
            }
            if (copies.Count == 0) return null;
            SpeculativeRigidbody body = sprite.gameObject.AddComponent<SpeculativeRigidbody>();
            body.PixelColliders = copies; body.TK2DSprite = sprite;
            body.healthHaver = actor.healthHaver; body.aiActor = actor; body.gameActor = actor;
            // The body never collides with tiles or other bodies, ignores the player layers, and
            // can't push or carry. It only stands in as a hit target linked to the actor's health.
            body.CollideWithTileMap = body.CollideWithOthers = false;
            body.AddCollisionLayerIgnoreOverride(ReplicaPlayerBodyIgnoreMask);
            body.CanPush = body.CanBePushed = body.CanCarry = body.CanBeCarried = false;
            body.UpdateCollidersOnRotation = source.UpdateCollidersOnRotation;
            body.UpdateCollidersOnScale = source.UpdateCollidersOnScale;
            return body;
        }

        /// <summary>
        /// First looks for a prefab whose name matches the segment, with or without Unity's
        /// "(Clone)" suffix, then for one with the same sprite collection. The lowest index wins,
        /// and -1 means no match.
        /// </summary>
        private static int BodyPrefabIndex(BashelliskHeadController head, BashelliskSegment segment) {
            for (int i = 0; i < head.segmentPrefabs.Count; i++)
                if (segment.name == head.segmentPrefabs[i].name || segment.name == head.segmentPrefabs[i].name + "(Clone)") return i;
            for (int i = 0; i < head.segmentPrefabs.Count; i++) {
                tk2dBaseSprite prefab = head.segmentPrefabs[i].GetComponent<tk2dBaseSprite>();
                if (prefab != null && segment.sprite != null && prefab.Collection == segment.sprite.Collection) return i;
            }
            return -1;
        }

        /// <summary>
        /// For each live Bashellisk boss, sends one packet with a 16-byte header and 32 bytes per
        /// segment. Header bytes are: 0-3 Magic, 4 set to 172, 6 segment count, 7 revision, 8-11
        /// sequence, 12-13 enemy id.
        /// </summary>
        private void BroadcastBossParts() {
            if (IsClient || !hosting || !sessionStarted || !HasLiveBosses) return;
            foreach (KeyValuePair<int, EnemyState> pair in hostBossCandidates) {
                AIActor boss = pair.Value.actor; if (boss == null) continue;
                BashelliskHeadController head = boss.GetComponent<BashelliskHeadController>(); if (head == null) continue;
                List<BashelliskSegment> segments = new List<BashelliskSegment>();
                foreach (BashelliskSegment s in head.Body) if (s != null && s != head && s.sprite != null) segments.Add(s);
                // At most 32 segments are sent, so a full packet is 16 + 32 × 32 = 1040 bytes.
                // Bosses with more segments are skipped.
                if (segments.Count > 32) continue;
                byte[] packet = new byte[16 + segments.Count * 32];
                Array.Copy(BitConverter.GetBytes(Magic), packet, 4); packet[4] = 172; packet[6] = (byte)segments.Count; packet[7] = WireRevision;
                if (++bossPartsSequence == 0) bossPartsSequence++;
                Array.Copy(BitConverter.GetBytes(bossPartsSequence), 0, packet, 8, 4);
                Array.Copy(BitConverter.GetBytes(unchecked((ushort)pair.Key)), 0, packet, 12, 2);
                bool writable = true;
                for (int i = 0; i < segments.Count; i++) {
                    BashelliskSegment source = segments[i]; tk2dBaseSprite sprite = source.sprite;
                    // If any segment can't be matched to a prefab index that fits in a byte, the
                    // whole boss is left out of this round.
                    int prefab = BodyPrefabIndex(head, source);
                    if (prefab < 0 || prefab > 255) { writable = false; break; }
                    // Three segments give a 112-byte packet, and the third segment starts at byte
                    // 16 + 2 × 32 = 80.
                    int offset = 16 + i * 32;
                    packet[offset] = (byte)prefab;
                    // Flag bits: 1 means visible (renderer on and active), 2 flip X, 4 flip Y, 8
                    // perpendicular.
                    packet[offset + 1] = (byte)((sprite.renderer.enabled && sprite.gameObject.activeInHierarchy ? 1 : 0) |
                        (sprite.FlipX ? 2 : 0) | (sprite.FlipY ? 4 : 0) | (sprite.IsPerpendicular ? 8 : 0));
                    Array.Copy(BitConverter.GetBytes(unchecked((ushort)sprite.spriteId)), 0, packet, offset + 2, 2);
                    Vector2 local = sprite.transform.position - boss.transform.position;
                    Vector3 scale = sprite.transform.lossyScale;
                    // Six floats at +4 through +27: offset from the boss, z rotation, lossy scale
                    // x and y, and height off ground. Colour follows at +28 as RGBA.
                    float[] values = { local.x, local.y, sprite.transform.eulerAngles.z, scale.x, scale.y, sprite.HeightOffGround };
                    for (int value = 0; value < values.Length; value++)
                        Array.Copy(BitConverter.GetBytes(values[value]), 0, packet, offset + 4 + value * 4, 4);
                    Color32 color = sprite.color;
                    packet[offset + 28] = color.r; packet[offset + 29] = color.g; packet[offset + 30] = color.b; packet[offset + 31] = color.a;
                }
                if (writable) BroadcastWorldPacket(packet);
            }
        }

        /// <summary>
        /// Keeps only the newest valid packet per enemy, ignoring tombstoned enemies. No more than
        /// 32 enemies are tracked, and packets for any beyond that are dropped.
        /// </summary>
        private void HandleBossParts(byte[] packet) {
            if (!IsClient || !BossPartsWire.Valid(packet, WireRevision)) return;
            int enemy = BitConverter.ToUInt16(packet, 12);
            if (IsEnemyTombstoned(enemy)) return;
            uint sequence = BitConverter.ToUInt32(packet, 8);
            ReplicaBodyFrame frame;
            if (!replicaBodyFrames.TryGetValue(enemy, out frame)) {
                if (replicaBodyFrames.Count >= 32) return;
                replicaBodyFrames[enemy] = frame = new ReplicaBodyFrame();
            }
            // The signed difference rejects duplicates and older packets across wrap-around. For
            // example, 1 after 0xFFFFFFFF gives +2 and is accepted.
            if (frame.sequence != 0 && unchecked((int)(sequence - frame.sequence)) <= 0) return;
            // The pose is rebuilt rather than continued when this is the first packet, the segment
            // count changed, or more than 0.25 s passed since the last packet.
            if (frame.packet == null || frame.packet[6] != packet[6] || Time.unscaledTime - frame.receivedAt > .25f)
                frame.resetPose = true;
            // The received array itself is stored, not a copy.
            frame.sequence = sequence; frame.packet = packet; frame.receivedAt = Time.unscaledTime;
        }
    }
}
