/*
 * Keeps a floor's moving path hazards in step between host and clients. The host rescans
 * PathMovers, gives each a hash id and broadcasts its position, velocity, pause flag and node wait
 * ten times a second. A client files the newest record per id, then on its own tick snaps movers
 * that drifted and sets their body velocity. A Harmony transpiler sends the physics step's
 * Velocity reads through a hook that returns the host's velocity for bodies a record was applied
 * to. Scanning runs before sending or applying because both look movers up by id, and
 * ClearMovingHazards resets all of it, sequences included.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        // Moving path hazards (message 127, MovingHazardWire): the host sends every PathMover of
        // the floor ten times a second; a client snaps its own movers to the host's place, speed,
        // pause flag and node wait.
        private const byte MovingPathHazardKind = 1;
        /// <summary>
        /// Hazards of the current floor by MovingHazardId, on host and client alike;
        /// ScanMovingHazards is the only place entries are added.
        /// </summary>
        private readonly Dictionary<int, MovingPathHazardEntry> movingPathHazards = new Dictionary<int, MovingPathHazardEntry>();
        /// <summary>
        /// Client: the newest host record per hazard id still waiting to be applied.
        /// </summary>
        private readonly Dictionary<int, MovingHazardCorrection> movingHazardCorrections = new Dictionary<int, MovingHazardCorrection>();
        // Client: the last host record applied to each hazard's rigidbody, read by the physics step.
        private readonly Dictionary<SpeculativeRigidbody, MovingHazardCorrection> movingHazardBodies = new Dictionary<SpeculativeRigidbody, MovingHazardCorrection>();
        /// <summary>
        /// Host send counter; it skips 0 on wrap because the receiver reads 0 as nothing received
        /// yet.
        /// </summary>
        private uint movingHazardSequence;
        private uint movingHazardReceivedSequence;
        private float movingHazardSendTimer;
        private float movingHazardScanAt;
        /// <summary>
        /// -1 means no floor scanned yet, so the next scan clears and rebuilds everything.
        /// </summary>
        private int movingHazardScanFloor = -1;

        /// <summary>Stable id of a mover: its kind, its room and its first path node, which do not
        /// change while it moves.</summary>
        private static int MovingHazardId(PathMover mover)
        {
            RoomHandler room = mover.RoomHandler;
            IntVector2 roomBase = room != null ? room.area.basePosition : IntVector2.Zero;
            Vector2 node = mover.GetPositionOfNode(0);
            // FNV-1a constants, mixed over whole 32-bit values rather than bytes.
            uint hash = 2166136261u;
            hash = (hash ^ MovingPathHazardKind) * 16777619u;
            hash = (hash ^ (uint)roomBase.x) * 16777619u;
            hash = (hash ^ (uint)roomBase.y) * 16777619u;
            // Node coordinates are rounded to half units, so a node at (3.26, 1.0) mixes in 7 and
            // 2 and small float differences between machines give the same id.
            hash = (hash ^ (uint)Mathf.RoundToInt(node.x * 2f)) * 16777619u;
            hash = (hash ^ (uint)Mathf.RoundToInt(node.y * 2f)) * 16777619u;
            // Clearing the sign bit keeps ids non-negative, and 0 is remapped to 1.
            int id = (int)hash & int.MaxValue;
            return id != 0 ? id : 1;
        }

        /// <summary>Collects the floor's movers again every 2 s (or when the floor changed).</summary>
        private void ScanMovingHazards(int floor)
        {
            // On the same floor a rescan happens at most every 2 s; a floor change rescans at
            // once.
            if (floor == movingHazardScanFloor && Time.unscaledTime < movingHazardScanAt) return;
            if (!EnvironmentScanAllowed()) return;
            movingHazardScanAt = Time.unscaledTime + 2f;
            // Entries from the previous floor are dropped so their ids cannot match this floor's
            // movers.
            if (floor != movingHazardScanFloor) { movingPathHazards.Clear(); movingHazardBodies.Clear(); }
            movingHazardScanFloor = floor;
            // Destroyed movers go first, so a new mover with the same id can take the slot below.
            List<int> gone = new List<int>();
            foreach (KeyValuePair<int, MovingPathHazardEntry> pair in movingPathHazards)
                if (pair.Value.mover == null) gone.Add(pair.Key);
            foreach (int id in gone) movingPathHazards.Remove(id);
            foreach (PathMover mover in UnityEngine.Object.FindObjectsOfType<PathMover>())
            {
                if (mover == null) continue;
                int id = MovingHazardId(mover);
                // An id already present keeps its entry; if two movers hash alike, only the first
                // found is tracked.
                if (movingPathHazards.ContainsKey(id)) continue;
                movingPathHazards[id] = new MovingPathHazardEntry
                {
                    id = id, kind = MovingPathHazardKind, room = mover.RoomHandler, mover = mover, body = mover.specRigidbody
                };
            }
        }

        private void TickMovingHazards(float dt)
        {
            if (!sessionStarted || !EnvironmentSceneReady()) return;
            // The floor tag lets a client drop packets meant for another floor.
            int floor = IsClient ? myFloor : hostFloorCounter;
            ScanMovingHazards(floor);
            // A client only applies host records and never sends.
            if (IsClient) { ApplyMovingHazardCorrections(); return; }
            if (!hosting || movingPathHazards.Count == 0) return;
            movingHazardSendTimer -= dt;
            if (movingHazardSendTimer > 0f) return;
            // The timer is reset rather than carried over, so sends are at least 0.1 s apart and
            // follow frame timing.
            movingHazardSendTimer = 0.1f;
            // Past MaxRecords hazards, the same array is reused and the batch goes out as several
            // packets, each with its own sequence.
            MovingHazardWire.Record[] records = new MovingHazardWire.Record[MovingHazardWire.MaxRecords];
            int count = 0;
            foreach (MovingPathHazardEntry entry in movingPathHazards.Values)
            {
                PathMover mover = entry.mover;
                if (mover == null) continue;
                Vector2 velocity = entry.body != null ? entry.body.Velocity : Vector2.zero;
                MovingHazardNodeWait wait;
                // Remaining node wait uses scaled Time.time, clamped at zero.
                bool waiting = movingHazardNodeWaits.TryGetValue(mover, out wait) && wait != null;
                records[count++] = new MovingHazardWire.Record
                {
                    Id = entry.id, Kind = entry.kind, Flags = mover.Paused ? MovingHazardWire.FlagPaused : (byte)0,
                    NodeIndex = Math.Max(0, mover.CurrentIndex), PathPosition = mover.GetParametrizedPathPosition(),
                    X = mover.transform.position.x, Y = mover.transform.position.y,
                    VelocityX = velocity.x, VelocityY = velocity.y,
                    NodeWaitSequence = waiting ? wait.sequence : 0u,
                    NodeWaitRemaining = waiting ? Mathf.Max(0f, wait.deadline - Time.time) : 0f
                };
                if (count == MovingHazardWire.MaxRecords) { SendMovingHazards(records, count, floor); count = 0; }
            }
            if (count > 0) SendMovingHazards(records, count, floor);
        }

        private void SendMovingHazards(MovingHazardWire.Record[] records, int count, int floor)
        {
            // Pre-increment with a skip of 0, so the first packet carries 1.
            if (++movingHazardSequence == 0) movingHazardSequence = 1;
            byte[] packet = MovingHazardWire.Build(movingHazardSequence, floor, records, count, WireRevision);
            if (packet != null) BroadcastWorldPacket(packet);
        }

        /// <summary>Client: keeps the newest record per hazard of this floor.</summary>
        private void HandleMovingHazards(byte[] packet)
        {
            uint sequence;
            int floor;
            MovingHazardWire.Record[] records;
            if (!MovingHazardWire.TryRead(packet, WireRevision, out sequence, out floor, out records)) return;
            if (floor != myFloor) return;
            // The signed difference handles wrap: last 0xFFFFFFFF and new 1 give 2, which is
            // accepted; equal or older sequences are dropped.
            if (movingHazardReceivedSequence != 0 && (int)(sequence - movingHazardReceivedSequence) <= 0) return;
            movingHazardReceivedSequence = sequence;
            for (int i = 0; i < records.Length; i++)
            {
                MovingPathHazardEntry entry;
                // The entry may be null when the local scan has not found that mover yet;
                // ApplyMovingHazardCorrections resolves it again later.
                movingPathHazards.TryGetValue(records[i].Id, out entry);
                // Overwriting keeps only the newest record per id.
                movingHazardCorrections[records[i].Id] = new MovingHazardCorrection
                {
                    entry = entry, record = records[i], receivedAt = Time.unscaledTime,
                    movingPixels = records[i].VelocityX != 0f || records[i].VelocityY != 0f
                };
            }
        }

        private void ApplyMovingHazardCorrections()
        {
            if (movingHazardCorrections.Count == 0) return;
            List<int> done = new List<int>();
            foreach (KeyValuePair<int, MovingHazardCorrection> pair in movingHazardCorrections)
            {
                MovingHazardCorrection correction = pair.Value;
                // Looks the mover up again, for example after a rescan replaced a destroyed one.
                if (correction.entry == null || correction.entry.mover == null)
                {
                    MovingPathHazardEntry entry;
                    if (movingPathHazards.TryGetValue(pair.Key, out entry)) correction.entry = entry;
                }
                // A record no mover here answers to is kept for a second, then dropped.
                if (correction.entry == null || correction.entry.mover == null)
                {
                    // A record that no local mover matches is kept for a second, then dropped.
                    if (Time.unscaledTime - correction.receivedAt > 1f) done.Add(pair.Key);
                    continue;
                }
                PathMover mover = correction.entry.mover;
                MovingHazardWire.Record record = correction.record;
                mover.Paused = (record.Flags & MovingHazardWire.FlagPaused) != 0;
                Vector3 position = mover.transform.position;
                // A snap happens only when either axis is off by more than 0.25 units; smaller
                // drift is left to the velocity, and z is kept.
                if (Mathf.Abs(position.x - record.X) > 0.25f || Mathf.Abs(position.y - record.Y) > 0.25f)
                {
                    mover.transform.position = new Vector3(record.X, record.Y, position.z);
                    if (correction.entry.body != null) correction.entry.body.Reinitialize();
                }
                if (correction.entry.body != null)
                {
                    correction.entry.body.Velocity = new Vector2(record.VelocityX, record.VelocityY);
                    // This map keeps the last record per body after the correction is removed, so
                    // the physics hook holds the host velocity until the next record.
                    movingHazardBodies[correction.entry.body] = correction;
                }
                // Applied records are removed even when the mover has no body.
                done.Add(pair.Key);
            }
            foreach (int id in done) movingHazardCorrections.Remove(id);
        }

        private void ClearMovingHazards()
        {
            movingPathHazards.Clear();
            movingHazardCorrections.Clear();
            movingHazardBodies.Clear();
            movingHazardNodeWaits.Clear();
            // Resetting both sequences lets a new session start at 1 and be accepted by the
            // receiver.
            movingHazardSequence = 0;
            movingHazardReceivedSequence = 0;
            movingHazardSendTimer = 0f;
            movingHazardScanAt = 0f;
            movingHazardScanFloor = -1;
        }

        /// <summary>
        /// Patched on PhysicsEngine.LateUpdate: each read of a rigidbody's Velocity becomes a call to
        /// MovingHazardPhysicsVelocity, which takes the same rigidbody from the stack, so the physics step
        /// moves a hazard the host moves at the host's velocity rather than the one its local PathMover set.
        /// </summary>
        private static IEnumerable<CodeInstruction> MovingHazardPhysicsTranspiler(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo velocity = AccessTools.Field(typeof(SpeculativeRigidbody), "Velocity");
            MethodInfo hook = AccessTools.Method(typeof(EtgMultiplayerPlugin), "MovingHazardPhysicsVelocity");
            foreach (CodeInstruction original in instructions)
            {
                // Only loads of this exact field are replaced; address loads and stores stay. The
                // static call takes the same rigidbody reference the ldfld would and leaves a
                // Vector2, so the stack keeps its shape.
                if (original.opcode != OpCodes.Ldfld || !object.Equals(original.operand, velocity)) { yield return original; continue; }
                // A copy keeps the labels and exception blocks of the instruction it replaces.
                yield return new CodeInstruction(original) { opcode = OpCodes.Call, operand = hook };
            }
        }

        /// <summary>Client: a hazard the host moves gets the host's last velocity, or stands still when the
        /// host's hazard stands still; any other body keeps its own.</summary>
        private static Vector2 MovingHazardPhysicsVelocity(SpeculativeRigidbody body)
        {
            EtgMultiplayerPlugin p = Instance;
            MovingHazardCorrection correction;
            // The host, and bodies no record was applied to, get their own Velocity field.
            if (p == null || body == null || !p.IsClient || !p.movingHazardBodies.TryGetValue(body, out correction)) return body.Velocity;
            // A hazard the host reports as still stands still here, even if its local PathMover
            // would move it.
            if (!correction.movingPixels) return Vector2.zero;
            return new Vector2(correction.record.VelocityX, correction.record.VelocityY);
        }

        /// <summary>A destroyed mover leaves no node wait behind (patched on PathMover.OnDestroy by
        /// InstallMovingHazardPhysics).</summary>
        private static void MovingHazardPathDestroyedPrefix(PathMover __instance)
        {
            // Drops the node-wait entry keyed by the destroyed mover.
            if (Instance != null) Instance.movingHazardNodeWaits.Remove(__instance);
        }
    }
}
