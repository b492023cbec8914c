/*
 * Mirrors enemy death debris from host to clients and relays explosion visuals and their default
 * sound. On the host, CaptureDeathDrop gathers records that FlushDeathDropBatch broadcasts in
 * packets of eight. On the client, HandleEnemyDeathDrop decodes them and ReplayDeathDrop finds the
 * body and respawns the matching prefab with the recorded force. Records whose body is not found
 * wait up to six seconds in a pending list that TickEnemyDeathDrop retries. Explosion frames are
 * queued and resent by the host, then accepted, queued by sequence and drawn by the client while
 * the player stays in the same room.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        private int deathDropCaptureDepth;
        /// <summary>
        /// Death-drop totals. Dropped counts failed sends, records refused because the pending list
        /// was full, and pending records that timed out.
        /// </summary>
        private long deathDropCaptured;
        private long deathDropSent;
        private long deathDropReceived;
        private long deathDropReplayed;
        private long deathDropMissing;
        private long deathDropDropped;
        private long deathDropInvalid;
        private long deathDropBonesCaptured;
        private long deathDropBonesReplayed;
        private long deathDropBonesMissing;
        /// <summary>
        /// Caps LogEnemyDeathDrop at 24 lines; ClearEnemyDeathDrop does not reset it.
        /// </summary>
        private int deathDropLogLines;
        private bool deathDropHookLogged;
        /// <summary>
        /// Frame of the last client report; the deathDropLogged fields below hold the counter
        /// values it printed, so unchanged reports can be skipped.
        /// </summary>
        private int deathDropClientLogFrame;
        private long deathDropLoggedRecv;
        private long deathDropLoggedReplay;
        private long deathDropLoggedMissing;
        private long deathDropLoggedShardRecv;
        private long deathDropLoggedShardReplay;
        /// <summary>
        /// Shard counters; in this code they are only read, for the client report.
        /// </summary>
        private long shardRecordsReceived;
        private long shardReplays;
        private long shardReplayMissing;
        private long shardDropped;
        private long shardInvalid;
        /// <summary>
        /// Unscaled time after which the next verbose explosion summary may be logged; it only
        /// moves forward when a summary is written.
        /// </summary>
        private float explosionDiagAt;
        private long explosionObserved;
        private long explosionWarningsObserved;
        private long explosionObservationErrors;
        private long explosionReceived;
        private long explosionRendered;
        private long explosionExpired;
        private long explosionResourceMissing;
        private long explosionSendOverflow;
        private long explosionSoundPlayed;
        private long explosionSoundSkipped;
        private long explosionSoundErrors;
        /// <summary>
        /// Sum and maximum of Stopwatch ticks spent posting the default explosion sound, for timing
        /// the sound engine call.
        /// </summary>
        private long explosionSoundTicks;
        private long explosionSoundTicksMax;

        /// <summary>
        /// Host-side records not yet broadcast; CaptureDeathDrop flushes once eight accumulate.
        /// </summary>
        private readonly List<EnemyDeathDropWire.Record> deathDropBatch =
            new List<EnemyDeathDropWire.Record>();
        /// <summary>
        /// Parallel to deathDropPendingAt: the same index holds a record that could not be replayed
        /// and its deadline, which is its receipt time plus six seconds. At most 128 entries.
        /// </summary>
        private readonly List<EnemyDeathDropWire.Record> deathDropPending =
            new List<EnemyDeathDropWire.Record>();
        private readonly List<float> deathDropPendingAt = new List<float>();
        /// <summary>
        /// Cleared together with the other per-session death-drop state in ClearEnemyDeathDrop.
        /// </summary>
        private readonly HashSet<int> deathDropBeforeIds = new HashSet<int>();
        private readonly Dictionary<int, ushort> deathDropDeathIds = new Dictionary<int, ushort>();
        private readonly Dictionary<int, float> deathDropDeathIdAt = new Dictionary<int, float>();
        /// <summary>
        /// Host resend schedule for explosion frames, capped at 256 entries by
        /// QueueEnemyExplosionVisual.
        /// </summary>
        private readonly List<ExplosionSend> explosionSends = new List<ExplosionSend>();
        /// <summary>
        /// Client views keyed by frame sequence; TickEnemyExplosionVisuals destroys them once they
        /// expire or the player leaves their room.
        /// </summary>
        private readonly Dictionary<uint, ExplosionView> explosionViews = new Dictionary<uint, ExplosionView>();
        /// <summary>
        /// Its Accept call decides whether an incoming frame is taken and reports the frame's age
        /// in milliseconds.
        /// </summary>
        private readonly EnemyExplosionWire.Replay explosionReplay = new EnemyExplosionWire.Replay();
        /// <summary>
        /// Received explosion frames waiting to be drawn, keyed by sequence;
        /// HandleEnemyExplosionVisual refuses new ones at 256.
        /// </summary>
        private readonly PendingCreationQueue<uint, PendingExplosionVisual> pendingExplosionVisuals =
            new PendingCreationQueue<uint, PendingExplosionVisual>();
        /// <summary>
        /// Cache of prefab checks keyed by instance id; each entry keeps the prefab reference so a
        /// hit also needs the same object.
        /// </summary>
        private readonly Dictionary<int, ExplosionPrefabSafety> explosionPrefabSafety =
            new Dictionary<int, ExplosionPrefabSafety>();

        /// <summary>
        /// Concatenates the debrisSources arrays of every ExplosionDebrisLauncher under the actor,
        /// inactive ones included, in component order. Null entries are kept, so list positions
        /// match array positions. With launchers holding 2 and 3 sources, index 3 is the second
        /// source of the second launcher. A null actor gives an empty list.
        /// </summary>
        private static List<DebrisObject> FlattenDebrisSources(AIActor actor)
        {
            List<DebrisObject> sources = new List<DebrisObject>();
            if (actor == null || actor.gameObject == null)
            {
                return sources;
            }
            ExplosionDebrisLauncher[] launchers =
                actor.gameObject.GetComponentsInChildren<ExplosionDebrisLauncher>(true);
            for (int index = 0; index < launchers.Length; index++)
            {
                ExplosionDebrisLauncher launcher = launchers[index];
                if (launcher == null || launcher.debrisSources == null)
                {
                    continue;
                }
                for (int source = 0; source < launcher.debrisSources.Length; source++)
                {
                    sources.Add(launcher.debrisSources[source]);
                }
            }
            return sources;
        }

        // The native instance name is the prefab name with one "(Clone)" appended.
        // Entries of an array can share a prefab, so bind only when exactly one
        // entry fits.
        static int IndexOfDebrisSource(List<DebrisObject> sources, DebrisObject spawned)
        {
            if (sources == null || spawned == null || spawned.gameObject == null)
            {
                return -1;
            }
            string name = spawned.gameObject.name;
            int hit = -1;
            for (int index = 0; index < sources.Count; index++)
            {
                DebrisObject entry = sources[index];
                if (entry == null || entry.gameObject == null)
                {
                    continue;
                }
                string expected = entry.gameObject.name;
                // Matches the bare name or the name with exactly one "(Clone)" appended, compared
                // ordinally, so "Bone(Clone)(Clone)" does not match an entry named "Bone".
                if (string.Equals(name, expected + "(Clone)", StringComparison.Ordinal) ||
                    string.Equals(name, expected, StringComparison.Ordinal))
                {
                    if (hit >= 0)
                    {
                        return -1;
                    }
                    hit = index;
                }
            }
            return hit;
        }

        /// <summary>
        /// Returns the helmet's position among all HelmetController components under the actor,
        /// inactive ones included, found by reference. ReplayDeathDrop indexes the same enumeration
        /// for kind 0, so the index only fits a body whose helmets come in the same order. Returns
        /// -1 on null input or when the helmet is not found.
        /// </summary>
        static int HelmetIndexFor(AIActor actor, HelmetController helmet)
        {
            if (actor == null || actor.gameObject == null || helmet == null)
            {
                return -1;
            }
            HelmetController[] found = actor.gameObject.GetComponentsInChildren<HelmetController>(true);
            for (int index = 0; index < found.Length; index++)
            {
                if (ReferenceEquals(found[index], helmet))
                {
                    return index;
                }
            }
            return -1;
        }

        /// <summary>
        /// Counts and queues one record on the host, traces it when tracing is on, and flushes the
        /// batch as soon as it reaches eight.
        /// </summary>
        private void CaptureDeathDrop(EnemyDeathDropWire.Record record)
        {
            deathDropCaptured++;
            deathDropBatch.Add(record);
            if (CanTraceDeathDrop())
            {
                DeathDropTrace("tx id=" + record.id +
                    " guid=" + DeathDropGuidFor(record.id) +
                    " kind=" + DeathDropKindName(record.kind) + "(" + record.kind + ")" +
                    " index=" + record.index +
                    " hframe=" + record.hostFrame +
                    " tc=" + DeathDropClock());
            }
            // This threshold equals the chunk size in FlushDeathDropBatch, so a flush started here
            // sends a single packet.
            if (deathDropBatch.Count >= 8)
            {
                FlushDeathDropBatch();
            }
        }

        /// <summary>
        /// Broadcasts the batch in chunks. On the first failed build or send it stops and counts
        /// that chunk as dropped, but removes only records already sent, so unsent records stay in
        /// the batch. Example: 20 records go as 8, 8 and 4; if the second packet fails, done is 8
        /// and 12 records remain.
        /// </summary>
        private void FlushDeathDropBatch()
        {
            if (deathDropBatch.Count == 0)
            {
                return;
            }
            int total = deathDropBatch.Count;
            // Chunk size; this evaluates to 8.
            int maxPer = Math.Min(8, 36);
            IList<EnemyDeathDropWire.Record> pending = deathDropBatch;
            // When more than one chunk is needed, packets are built from an array copy, so the
            // indices refer to a fixed set of records for the whole loop.
            if (total > maxPer)
            {
                pending = deathDropBatch.ToArray();
            }
            int done = 0;
            while (done < total)
            {
                int count = Math.Min(maxPer, total - done);
                byte[] packet = EnemyDeathDropWire.BuildBatch(WireRevision, pending, done, count);
                if (packet == null || !BroadcastWorldPacket(packet))
                {
                    deathDropDropped += count;
                    break;
                }
                deathDropSent += count;
                done += count;
            }
            if (done > 0)
            {
                // Removes only the sent prefix; Math.Min keeps the range within the list's current
                // length.
                deathDropBatch.RemoveRange(0, Math.Min(done, deathDropBatch.Count));
            }
        }

        /// <summary>
        /// Logs the first captured kind once for the plugin's lifetime; the flag is not reset by
        /// ClearEnemyDeathDrop.
        /// </summary>
        private void LogDeathDropOnce(string what)
        {
            if (deathDropHookLogged)
            {
                return;
            }
            deathDropHookLogged = true;
            LogBoth("DEATH-DROP capture first kind=" + what + " frame=" + Time.frameCount);
        }

        /// <summary>
        /// Runs on clients only. After Valid accepts the packet, each record is read by index; a
        /// record that fails to read is counted invalid and the rest are still processed. Each
        /// record is replayed at once; if that fails it is parked with a six-second deadline, or
        /// dropped when 128 are already waiting.
        /// </summary>
        private void HandleEnemyDeathDrop(byte[] data)
        {
            if (!IsClient)
            {
                return;
            }
            if (!EnemyDeathDropWire.Valid(data, WireRevision))
            {
                deathDropInvalid++;
                return;
            }
            // The record count is taken from byte 5 of the packet.
            int count = data[5];
            for (int index = 0; index < count; index++)
            {
                EnemyDeathDropWire.Record record;
                if (!EnemyDeathDropWire.TryRead(data, index, out record))
                {
                    deathDropInvalid++;
                    continue;
                }
                deathDropReceived++;
                bool replayed = ReplayDeathDrop(record, true);
                if (CanTraceDeathDrop())
                {
                    DeathDropTrace("rx id=" + record.id +
                        " guid=" + DeathDropGuidFor(record.id) +
                        " kind=" + DeathDropKindName(record.kind) + "(" + record.kind + ")" +
                        " index=" + record.index +
                        " hframe=" + record.hostFrame +
                        " ok=" + (replayed ? 1 : 0) +
                        " pending=" + (replayed ? 0 : 1) +
                        " tc=" + DeathDropClock());
                }
                if (!replayed)
                {
                    if (deathDropPending.Count >= 128)
                    {
                        deathDropDropped++;
                    }
                    else
                    {
                        deathDropPending.Add(record);
                        deathDropPendingAt.Add(Time.unscaledTime + 6f);
                    }
                }
            }
        }

        /// <summary>
        /// Looks for the body in a fixed order: the tracked enemy state, then a boss child actor,
        /// then the dying-body lookup. The first two count only with a live gameObject; the last
        /// result is returned as is and may be null.
        /// </summary>
        private AIActor DeathDropBodyFor(ushort id)
        {
            EnemyState state;
            if (enemyStates.TryGetValue(id, out state) && state != null && state.actor != null &&
                state.actor.gameObject != null)
            {
                return state.actor;
            }
            AIActor child;
            if (TryGetBossChildrenActor(id, out child) && child != null &&
                child.gameObject != null)
            {
                return child;
            }
            return EnemyVfxDyingBodyFor(id);
        }

        /// <summary>
        /// Respawns one recorded debris piece on the body that dropped it. Spawn position, force,
        /// height and spin are decoded from their wire forms. Kind 0 takes a helmet effect, kind 2
        /// a bone prefab, and any other kind a launcher debris source. Each path checks the index
        /// and the name hash, so a different prefab at the same index is refused. Retries from
        /// TickEnemyDeathDrop pass countMissing false, so a waiting record is not counted missing
        /// on every tick.
        /// </summary>
        private bool ReplayDeathDrop(EnemyDeathDropWire.Record record, bool countMissing)
        {
            // Adding 0 or 1 lets every failure path share the same counting line.
            int missCounter = countMissing ? 1 : 0;
            AIActor body = DeathDropBodyFor(record.id);
            if (body == null || body.gameObject == null)
            {
                deathDropMissing += missCounter;
                return false;
            }
            Vector3 at = new Vector3(EnemyDeathDropWire.SpawnOf(record.spawnX),
                EnemyDeathDropWire.SpawnOf(record.spawnY), 0f);
            Vector3 force = new Vector3(EnemyDeathDropWire.ForceOf(record.forceX),
                EnemyDeathDropWire.ForceOf(record.forceY),
                EnemyDeathDropWire.ForceOf(record.forceZ));
            float height = EnemyDeathDropWire.HeightOf(record.height);
            float spin = EnemyDeathDropWire.SpinOf(record.spin);
            GameObject spawned = null;
            if (record.kind == 0)
            {
                HelmetController[] helmets = body.gameObject.GetComponentsInChildren<HelmetController>(true);
                if (record.index >= helmets.Length)
                {
                    deathDropMissing += missCounter;
                    return false;
                }
                HelmetController helmet = helmets[record.index];
                if (helmet == null || helmet.helmetEffect == null)
                {
                    deathDropMissing += missCounter;
                    return false;
                }
                // The name hash confirms that the helmet at this index carries the same effect the
                // host spawned.
                if (EnemyDeathDropWire.NameHash(helmet.helmetEffect.name) != record.nameHash)
                {
                    deathDropMissing += missCounter;
                    return false;
                }
                spawned = SpawnManager.SpawnDebris(helmet.helmetEffect, at, Quaternion.identity);
            }
            else if (record.kind == 2)
            {
                // Kind 2 records are counted a second time in the bone-specific totals.
                GameObject prefab = BonePrefabAt(body, record.index);
                if (prefab == null)
                {
                    deathDropMissing += missCounter;
                    deathDropBonesMissing += missCounter;
                    return false;
                }
                if (EnemyDeathDropWire.NameHash(prefab.name) != record.nameHash)
                {
                    deathDropMissing += missCounter;
                    deathDropBonesMissing += missCounter;
                    return false;
                }
                spawned = SpawnManager.SpawnDebris(prefab, at, Quaternion.identity);
            }
            else
            {
                // Covers kind 1 and every other value except 0 and 2.
                List<DebrisObject> sources = FlattenDebrisSources(body);
                if (record.index >= sources.Count)
                {
                    deathDropMissing += missCounter;
                    return false;
                }
                DebrisObject source = sources[record.index];
                if (source == null || source.gameObject == null)
                {
                    deathDropMissing += missCounter;
                    return false;
                }
                if (EnemyDeathDropWire.NameHash(source.gameObject.name) != record.nameHash)
                {
                    deathDropMissing += missCounter;
                    return false;
                }
                spawned = SpawnManager.SpawnDebris(source.gameObject, at, Quaternion.identity);
            }
            if (spawned == null)
            {
                deathDropMissing += missCounter;
                return false;
            }
            // A spawned object without a DebrisObject cannot be launched, so it is destroyed
            // rather than left in the scene.
            DebrisObject debris = spawned.GetComponent<DebrisObject>();
            if (debris == null)
            {
                UnityEngine.Object.Destroy(spawned);
                deathDropMissing += missCounter;
                return false;
            }
            // A decoded spin of zero or less is replaced by 1.
            debris.Trigger(force, height, spin > 0f ? spin : 1f);
            // Set after Trigger, and only for launcher debris (kind 1).
            if (record.kind == 1)
            {
                debris.additionalHeightBoost =
                    EnemyDeathDropWire.AdditionalHeightBoostOf(record.additionalHeightBoost);
            }
            deathDropReplayed++;
            if (record.kind == 2)
            {
                deathDropBonesReplayed++;
            }
            return true;
        }

        /// <summary>
        /// Maps an index to a fixed bone list. A DraGunDeathController body gives finger, neck and
        /// skull (0 to 2); an AdvancedDraGunDeathController body gives finger and neck (0 to 1).
        /// The first controller is checked first. A negative or out-of-range index, or a body with
        /// neither controller, gives null.
        /// </summary>
        static GameObject BonePrefabAt(AIActor body, int index)
        {
            if (body == null || index < 0)
            {
                return null;
            }
            DraGunDeathController old = body.GetComponent<DraGunDeathController>();
            if (old != null)
            {
                GameObject[] entries = new[]
                {
                    old.fingerDebris, old.neckDebris, old.skullDebris,
                };
                return index < entries.Length ? entries[index] : null;
            }
            AdvancedDraGunDeathController advanced = body.GetComponent<AdvancedDraGunDeathController>();
            if (advanced != null)
            {
                GameObject[] entries = new[]
                {
                    advanced.fingerDebris, advanced.neckDebris,
                };
                return index < entries.Length ? entries[index] : null;
            }
            return null;
        }

        /// <summary>
        /// Writes a client summary only when received, replayed, missing, shard-received or
        /// shard-replayed counts changed since the last report, and then at most once per 15
        /// frames. A change only in dropped or invalid counts does not trigger a report.
        /// </summary>
        private void LogEnemyDeathDropClient()
        {
            if (!IsClient)
            {
                return;
            }
            if (deathDropReceived == deathDropLoggedRecv &&
                deathDropReplayed == deathDropLoggedReplay &&
                deathDropMissing == deathDropLoggedMissing &&
                shardRecordsReceived == deathDropLoggedShardRecv &&
                shardReplays == deathDropLoggedShardReplay)
            {
                return;
            }
            if (Time.frameCount - deathDropClientLogFrame < 15 && deathDropLoggedRecv >= 0)
            {
                return;
            }
            deathDropClientLogFrame = Time.frameCount;
            deathDropLoggedRecv = deathDropReceived;
            deathDropLoggedReplay = deathDropReplayed;
            deathDropLoggedMissing = deathDropMissing;
            deathDropLoggedShardRecv = shardRecordsReceived;
            deathDropLoggedShardReplay = shardReplays;
            // tc is the millisecond tick count read as unsigned, so it wraps instead of going
            // negative.
            LogBoth("DEATH-DROP-CLIENT tc=" + unchecked((uint)Environment.TickCount) +
                " recv=" + deathDropReceived + " replay=" + deathDropReplayed +
                " missing=" + deathDropMissing + " dropped=" + deathDropDropped +
                " invalid=" + deathDropInvalid +
                " shardRecv=" + shardRecordsReceived + " shardReplay=" + shardReplays +
                " shardMissing=" + shardReplayMissing + " shardDropped=" + shardDropped +
                " shardInvalid=" + shardInvalid +
                " bonesReplay=" + deathDropBonesReplayed +
                " bonesMissing=" + deathDropBonesMissing);
        }

        /// <summary>
        /// Prints the client report, then walks the pending list backward so RemoveAt never shifts
        /// entries not yet visited. Entries past their deadline are dropped; the rest are retried
        /// without counting missing. Example: a record received at t=10 has deadline 16 and is
        /// dropped on the first tick after 16.
        /// </summary>
        private void TickEnemyDeathDrop()
        {
            LogEnemyDeathDropClient();
            if (deathDropPending.Count == 0)
            {
                return;
            }
            float now = Time.unscaledTime;
            for (int index = deathDropPending.Count - 1; index >= 0; index--)
            {
                // An index with no deadline in the parallel list is treated as expired, so the two
                // lists cannot be read out of step.
                if (index >= deathDropPendingAt.Count || now > deathDropPendingAt[index])
                {
                    deathDropPending.RemoveAt(index);
                    if (index < deathDropPendingAt.Count)
                    {
                        deathDropPendingAt.RemoveAt(index);
                    }
                    deathDropDropped++;
                    continue;
                }
                if (ReplayDeathDrop(deathDropPending[index], false))
                {
                    if (CanTraceDeathDrop())
                    {
                        // Read before RemoveAt, which would move a different record into this
                        // index.
                        EnemyDeathDropWire.Record late = deathDropPending[index];
                        DeathDropTrace("rx-late id=" + late.id +
                            " guid=" + DeathDropGuidFor(late.id) +
                            " kind=" + DeathDropKindName(late.kind) + "(" + late.kind + ")" +
                            " index=" + late.index +
                            " hframe=" + late.hostFrame +
                            " ok=1 pending=0" +
                            " tc=" + DeathDropClock());
                    }
                    deathDropPending.RemoveAt(index);
                    deathDropPendingAt.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Resets per-session queues and the capture depth. Counters and log throttles are kept, so
        /// totals run across sessions.
        /// </summary>
        private void ClearEnemyDeathDrop()
        {
            deathDropBatch.Clear();
            deathDropPending.Clear();
            deathDropPendingAt.Clear();
            deathDropBeforeIds.Clear();
            deathDropDeathIds.Clear();
            deathDropDeathIdAt.Clear();
            deathDropCaptureDepth = 0;
        }

        /// <summary>
        /// Static read-outs that give 0 when no plugin instance exists.
        /// </summary>
        public static long DeathDropCaptured { get { return Instance == null ? 0 : Instance.deathDropCaptured; } }
        public static long DeathDropSent { get { return Instance == null ? 0 : Instance.deathDropSent; } }
        public static long DeathDropReceived { get { return Instance == null ? 0 : Instance.deathDropReceived; } }
        public static long DeathDropReplayed { get { return Instance == null ? 0 : Instance.deathDropReplayed; } }
        public static long DeathDropMissing { get { return Instance == null ? 0 : Instance.deathDropMissing; } }
        public static long DeathDropDropped { get { return Instance == null ? 0 : Instance.deathDropDropped; } }
        public static long DeathDropInvalid { get { return Instance == null ? 0 : Instance.deathDropInvalid; } }

        /// <summary>
        /// Writes the host summary, at most 24 lines in total.
        /// </summary>
        private void LogEnemyDeathDrop()
        {
            if (deathDropLogLines >= 24)
            {
                return;
            }
            deathDropLogLines++;
            LogBoth("DEATH-DROP captured=" + deathDropCaptured +
                " sent=" + deathDropSent + " recv=" + deathDropReceived +
                " replay=" + deathDropReplayed + " missing=" + deathDropMissing +
                " dropped=" + deathDropDropped + " invalid=" + deathDropInvalid +
                " bonesCaptured=" + deathDropBonesCaptured +
                " bonesReplay=" + deathDropBonesReplayed +
                " bonesMissing=" + deathDropBonesMissing);
        }

        /// <summary>
        /// Unscaled time of the next kind 0 pulse frame.
        /// </summary>
        private float explosionPulseAt;

        /// <summary>
        /// Runs only on a hosting, started session with a valid frame. It sends the frame at once
        /// and schedules resends. When 256 sends are already scheduled, the frame is counted as
        /// overflow and not sent at all. Creation time is kept in scaled game time for
        /// PhaseSeconds. Example: queued at t=5.00, it goes out again around 5.10, 5.30, 5.50 and
        /// 5.70, and is removed after 5.75.
        /// </summary>
        private void QueueEnemyExplosionVisual(EnemyExplosionWire.Frame frame)
        {
            if (IsClient || !hosting || !sessionStarted || !EnemyExplosionWire.ValidFrame(frame)) return;
            if (explosionSends.Count >= 256) { explosionSendOverflow++; return; }
            BroadcastWorldPacket(EnemyExplosionWire.Encode(frame, WireRevision));
            explosionSends.Add(new ExplosionSend { frame = frame, next = Time.unscaledTime + 0.10f, expires = Time.unscaledTime + 0.75f, createdGameTime = BraveTime.ScaledTimeSinceStartup });
        }

        /// <summary>
        /// Host part: resends scheduled frames every 0.2 s with fresh SentMs, and PhaseSeconds for
        /// every kind but 4, then broadcasts a timestamp-only kind 0 pulse every 0.2 s. After an
        /// optional ten-second summary, it draws pending client frames. Then it plays any queued
        /// sound for each view and destroys views that no longer apply.
        /// </summary>
        private void TickEnemyExplosionVisuals()
        {
            float now = Time.unscaledTime;
            if (!IsClient && hosting && sessionStarted && CanCreateEnemyDummies())
            {
                for (int i = explosionSends.Count - 1; i >= 0; i--)
                {
                    ExplosionSend send = explosionSends[i];
                    if (now > send.expires) { explosionSends.RemoveAt(i); continue; }
                    if (now >= send.next)
                    {
                        send.next = now + 0.2f;
                        send.frame.SentMs = unchecked((uint)Environment.TickCount);
                        if (send.frame.Kind != 4)
                        {
                            send.frame.PhaseSeconds = BraveTime.ScaledTimeSinceStartup - send.createdGameTime;
                        }
                        BroadcastWorldPacket(EnemyExplosionWire.Encode(send.frame, WireRevision));
                    }
                }
                if (now >= explosionPulseAt)
                {
                    explosionPulseAt = now + 0.2f;
                    uint sent = unchecked((uint)Environment.TickCount);
                    BroadcastWorldPacket(EnemyExplosionWire.Encode(new EnemyExplosionWire.Frame { Kind = 0, CreatedMs = sent, SentMs = sent }, WireRevision));
                }
            }
            if (verboseLogs && now >= explosionDiagAt)
            {
                // The summary waits until something has been observed or received; until then
                // explosionDiagAt does not advance.
                if (explosionObserved != 0 || explosionReceived != 0)
                {
                    explosionDiagAt = now + 10f;
                    LogBoth("Native explosion sync observed=" + explosionObserved +
                        " warnings=" + explosionWarningsObserved + " rx=" + explosionReceived +
                        " rendered=" + explosionRendered + " expired=" + explosionExpired +
                        " resourceMissing=" + explosionResourceMissing +
                        " observerErrors=" + explosionObservationErrors +
                        " overflow=" + explosionSendOverflow + " views=" + explosionViews.Count +
                        " soundPlayed=" + explosionSoundPlayed +
                        " soundSkipped=" + explosionSoundSkipped +
                        " soundErrors=" + explosionSoundErrors +
                        " soundTicks=" + explosionSoundTicks +
                        " soundTicksMax=" + explosionSoundTicksMax);
                }
            }
            DrainPendingEnemyExplosionVisuals(now);
            if (explosionViews.Count == 0) return;
            PlayerController player = GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null ? GameManager.Instance.PrimaryPlayer : null;
            RoomHandler currentRoom = player == null ? null : player.CurrentRoom;
            // Iterates over a snapshot of the keys so views can be destroyed inside the loop.
            foreach (uint sequence in new List<uint>(explosionViews.Keys))
            {
                ExplosionView view = explosionViews[sequence];
                // The flag is cleared before playing, so a view whose sound call throws is not
                // tried again.
                if (view.soundPending)
                {
                    view.soundPending = false;
                    view.soundFrame = Time.frameCount;
                    try { PresentNativeExplosionDefaultSound(view); }
                    catch (Exception ex) { explosionSoundErrors++; if (explosionSoundErrors <= 8) LogBoth("native explosion default sound failed: " + ex); }
                }
                // A view is destroyed on the host, when the session or dummy creation is off, when
                // its object is gone, when scaled time passes its expiry, or when the player's
                // room base position differs from the one recorded.
                if (!IsClient || !sessionStarted || !CanCreateEnemyDummies() || view.go == null || BraveTime.ScaledTimeSinceStartup >= view.expires || currentRoom == null || currentRoom.area.basePosition.x != view.roomX || currentRoom.area.basePosition.y != view.roomY) DestroyExplosionView(sequence);
            }
        }

        /// <summary>
        /// Plays the default blast sound only when the view's data asks for it and has an effect.
        /// It posts the event on a temporary emitter, times the call with a Stopwatch, logs the
        /// first 32 plays, and destroys the emitter after five seconds even if posting threw.
        /// </summary>
        private void PresentNativeExplosionDefaultSound(ExplosionView view)
        {
            if (view.data == null || !view.data.playDefaultSFX || view.data.effect == null)
            {
                explosionSoundSkipped++;
                return;
            }
            GameObject emitter = null;
            try
            {
                emitter = new GameObject("EtgmExplosionSound");
                // The z coordinate is set from the y value, as the log line also reports.
                emitter.transform.position = new Vector3(view.soundX, view.soundY, view.soundY);
                Stopwatch soundWatch = Stopwatch.StartNew();
                uint playing = AkSoundEngine.PostEvent("Play_WPN_grenade_blast_01", emitter);
                soundWatch.Stop();
                long soundTicks = soundWatch.ElapsedTicks;
                explosionSoundPlayed++;
                explosionSoundTicks += soundTicks;
                if (soundTicks > explosionSoundTicksMax) explosionSoundTicksMax = soundTicks;
                if (explosionSoundPlayed <= 32)
                {
                    LogBoth("EXPLOSION SOUND side=" + (IsClient ? "client" : "host") +
                        " seq=" + view.soundSequence + " kind=" + view.soundKind +
                        " default=" + view.soundDefault + " playingId=" + playing +
                        " x=" + view.soundX + " y=" + view.soundY + " z=" + view.soundY +
                        " frame=" + view.soundFrame + " created=" + view.soundCreatedMs +
                        " sent=" + view.soundSentMs + " ageMs=" + view.soundAgeMs +
                        " delayFrames=" + (Time.frameCount - view.soundFrame) +
                        " ticks=" + soundTicks + " ms=" + soundTicks * 1000.0 / Stopwatch.Frequency);
                }
            }
            catch (Exception ex)
            {
                explosionSoundErrors++;
                if (explosionSoundErrors <= 8) LogBoth("native explosion default sound failed: " + ex);
            }
            finally
            {
                if (emitter != null) UnityEngine.Object.Destroy(emitter, 5f);
            }
        }

        /// <summary>
        /// On clients, reads a frame and keeps it only if the replay filter accepts it. Kind 4
        /// removes the view and any pending entry named by Target. Other kinds are queued only
        /// while the player is in the room whose base position matches the frame's, and only below
        /// 256 entries; otherwise they count as expired. The age is converted from milliseconds to
        /// seconds.
        /// </summary>
        private void HandleEnemyExplosionVisual(byte[] packet)
        {
            if (!IsClient) return;
            EnemyExplosionWire.Frame frame; uint age;
            if (!EnemyExplosionWire.TryRead(packet, WireRevision, out frame) || !explosionReplay.Accept(frame, unchecked((uint)Environment.TickCount), out age)) return;
            explosionReceived++;
            if (frame.Kind == 4)
            {
                pendingExplosionVisuals.Remove(frame.Target);
                DestroyExplosionView(frame.Target);
                return;
            }
            PlayerController player = GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null ? GameManager.Instance.PrimaryPlayer : null;
            RoomHandler currentRoom = player == null ? null : player.CurrentRoom;
            if (!sessionStarted || !CanCreateEnemyDummies() || currentRoom == null || currentRoom.area.basePosition.x != frame.RoomX || currentRoom.area.basePosition.y != frame.RoomY) { explosionExpired++; return; }
            if (pendingExplosionVisuals.Count >= 256) { explosionExpired++; return; }
            pendingExplosionVisuals.Set(frame.Sequence, new PendingExplosionVisual { frame = frame, room = currentRoom, receivedAt = Time.unscaledTime, age = age * 0.001f });
        }

        /// <summary>
        /// Draws at most 16 queued frames per call, removing each before presenting it, so a
        /// throwing frame is not retried. Effective age is the sender's age plus the local wait.
        /// Example: 0.3 s on arrival plus 0.6 s waiting gives 0.9, which is over 0.8 and expires. A
        /// room change, compared by reference, also expires the entry.
        /// </summary>
        private void DrainPendingEnemyExplosionVisuals(float now)
        {
            if (pendingExplosionVisuals.Count == 0) return;
            PlayerController player = GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null ? GameManager.Instance.PrimaryPlayer : null;
            // The room is null unless this is a client in a started session allowed to create
            // dummies, so every queued entry expires in that case.
            RoomHandler room = IsClient && sessionStarted && CanCreateEnemyDummies() && player != null ? player.CurrentRoom : null;
            KeyValuePair<uint, PendingExplosionVisual> pending;
            for (int presented = 0; presented < 16 && pendingExplosionVisuals.TryPeek(out pending); presented++)
            {
                pendingExplosionVisuals.Remove(pending.Key);
                PendingExplosionVisual value = pending.Value;
                float effectiveAge = value.age + (now - value.receivedAt);
                if (!ReferenceEquals(room, value.room) || effectiveAge > 0.8f) { explosionExpired++; continue; }
                try { PresentNativeExplosionVisual(value.frame, effectiveAge); }
                catch (Exception ex) { explosionResourceMissing++; if (explosionResourceMissing <= 8) LogBoth("native explosion visual failed: " + ex); }
            }
        }

        /// <summary>
        /// Accepts a prefab only if every MonoBehaviour under it is on a fixed list, and no
        /// SpeculativeRigidbody lies anywhere below it. Launchers must not launch on death,
        /// pre-death or animation events. Their debris sources, and any bounce effect on debris,
        /// are checked the same way one level deeper. Debris that stops bullets is refused. The
        /// root is depth 0, and anything nested deeper than 3 fails.
        /// </summary>
        private static bool ExplosionVisualPrefabSafe(GameObject prefab, int depth)
        {
            if (prefab == null || depth > 3) return false;
            MonoBehaviour[] components = prefab.GetComponentsInChildren<MonoBehaviour>(true);
            for (int index = 0; index < components.Length; index++)
            {
                MonoBehaviour component = components[index];
                // A missing script shows up as a null entry with no type to
                // inspect; reject the prefab.
                if (component == null) return false;
                if (component is tk2dBaseSprite || component is tk2dSpriteAnimator || component is tk2dSpriteAnimation || component is tk2dSpriteCollectionData) continue;
                ExplosionDebrisLauncher launcher = component as ExplosionDebrisLauncher;
                if (launcher != null)
                {
                    if (launcher.LaunchOnActorDeath || launcher.LaunchOnActorPreDeath || launcher.LaunchOnAnimationEvent) return false;
                    if (launcher.debrisSources != null)
                    {
                        for (int debris = 0; debris < launcher.debrisSources.Length; debris++) if (launcher.debrisSources[debris] != null && !ExplosionVisualPrefabSafe(launcher.debrisSources[debris].gameObject, depth + 1)) return false;
                    }
                    continue;
                }
                DebrisObject debrisObject = component as DebrisObject;
                if (debrisObject != null)
                {
                    if (debrisObject.collisionStopsBullets || (debrisObject.optionalBounceVFX != null && !ExplosionVisualPrefabSafe(debrisObject.optionalBounceVFX, depth + 1))) return false;
                    continue;
                }
                string typeName = component.GetType().Name;
                // These types are matched by simple class name only, without namespace.
                if (typeName == "SpriteAnimatorKiller" || typeName == "ParticleKiller" || typeName == "TimedObjectKiller" || typeName == "ExplosionRadiusDefiner" || typeName == "EmissionSettings" || typeName == "TileSpriteClipper" || typeName == "DecalObject" || typeName == "ObjectHeightController") continue;
                return false;
            }
            return prefab.GetComponentInChildren<SpeculativeRigidbody>(true) == null;
        }

        /// <summary>
        /// Returns null when the prefab passes, otherwise its name and component type list, with
        /// missing scripts listed as "missing-script". The result, pass or fail, is cached per
        /// instance id. A null prefab returns "null" and is not cached.
        /// </summary>
        private string ExplosionVisualPrefabRejection(GameObject prefab)
        {
            if (prefab == null) return "null";
            int id = prefab.GetInstanceID();
            ExplosionPrefabSafety cached;
            if (explosionPrefabSafety.TryGetValue(id, out cached) && ReferenceEquals(cached.prefab, prefab)) return cached.rejection;
            string rejection = null;
            if (!ExplosionVisualPrefabSafe(prefab, 0))
            {
                List<string> types = new List<string>();
                MonoBehaviour[] components = prefab.GetComponentsInChildren<MonoBehaviour>(true);
                for (int index = 0; index < components.Length; index++) types.Add(components[index] == null ? "missing-script" : components[index].GetType().Name);
                rejection = prefab.name + " components=" + string.Join(",", types.ToArray());
            }
            explosionPrefabSafety[id] = new ExplosionPrefabSafety { prefab = prefab, rejection = rejection };
            return rejection;
        }

    }
}
