/*
 * Replicates table flips and object breaks between a host and its clients, and admits clients'
 * environment requests on the host. The Harmony patch methods (those taking `__instance`) work in
 * two ways. On the host, postfixes publish flips and breaks as world packets. On clients, prefixes
 * stop local breaks and damage and send a request to the host instead. Each table flip packet
 * carries a per-table revision: clients drop older revisions and keep a copy of any flip they
 * cannot apply yet. The host checks each request packet by its kind bytes and against the
 * connection's transaction ledger, then queues it per connection and answers with 40-byte acks.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using BepInEx;
using Dungeonator;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Written as the first four bytes of every packet built here.
        /// </summary>
        private const uint Magic = 1296520261u;
        /// <summary>
        /// Equals uint.MaxValue, the transaction number that marks a shrine repeat.
        /// </summary>
        private const uint ShrineRepeatTxn = 4294967295u;
        private const int TickSlotGoopBaselineOutbox = 27;

        /// <summary>
        /// When this lies in the future, a trap request still waiting for an answer retries at this
        /// time (capped at its expiry) instead of half a second later.
        /// </summary>
        private static float trapIndexRefreshAt;

        /// <summary>
        /// The queued request being resolved right now; SendEnvironmentAck stores the status on it,
        /// so TryApplyQueuedEnvironmentTrapRequest can tell whether the request got an answer or
        /// must retry.
        /// </summary>
        private PendingEnvironmentRequest resolvingEnvironmentTrap;
        private long environmentRequestsDeferred;
        private long environmentRequestDuplicates;
        private long environmentAcksSent;
        private long environmentQueueRejects;
        private long environmentTerminalAtAdmission;
        private long environmentFlipRejects;
        private long environmentFlipsApplied;
        /// <summary>
        /// Compared with the pushing-slot byte of incoming flips to recognise the local player's
        /// own push; zero never matches.
        /// </summary>
        private byte mySlot;
        /// <summary>
        /// Last revision per table id: on the host it rises by one per publish, and on a client it
        /// is the last revision accepted.
        /// </summary>
        private readonly Dictionary<int, uint> tableRevisions = new Dictionary<int, uint>();
        private readonly Dictionary<int, byte> tableDirections = new Dictionary<int, byte>();
        private readonly Dictionary<int, UnityEngine.Vector2> tableFlipPositions =
            new Dictionary<int, UnityEngine.Vector2>();
        private readonly Dictionary<int, byte> tablePushAuthors = new Dictionary<int, byte>();
        /// <summary>
        /// Revision that was current when a local push was sent; HandleTableFlip uses it to accept
        /// the next revision as an authoritative correction, then removes it.
        /// </summary>
        private readonly Dictionary<int, uint> tablePendingPushRevisions = new Dictionary<int, uint>();
        private readonly Dictionary<int, float> tableFlipSentAt = new Dictionary<int, float>();
        /// <summary>
        /// Copies of flip packets that could not be applied, keyed by table id and capped at 4096
        /// tables.
        /// </summary>
        private readonly Dictionary<int, byte[]> pendingTableFlips = new Dictionary<int, byte[]>();
        /// <summary>
        /// While a table's retry time is in the future, a repeat of its current revision is
        /// ignored.
        /// </summary>
        private readonly Dictionary<int, float> pendingTableFlipRetryAt = new Dictionary<int, float>();
        /// <summary>
        /// Origin slot and binding per table, read by clients from packet bytes 27 and 28 and
        /// written into host packets by WriteTableFlipOrigin.
        /// </summary>
        private readonly Dictionary<int, TableFlipOrigin> tableFlipOrigins =
            new Dictionary<int, TableFlipOrigin>();

        /// <summary>
        /// Builds a 40-byte ack with the status at byte 6, the wire revision at 7, the txn at 8,
        /// the id at 12 and the applied value at 16. If the ack answers the request being resolved
        /// (same txn and source), the status is also stored on that request. A status 4 sent five
        /// or more seconds after receipt becomes 3: received at 10.0 and acked at 15.2 gives 3.
        /// </summary>
        private void SendEnvironmentAck(PeerHandle source, byte status, uint txn, int id,
            float applied)
        {
            // An invalid handle records nothing, sends nothing and leaves the ack counter
            // unchanged.
            if (!source.IsValid) return;
            PendingEnvironmentRequest traps = resolvingEnvironmentTrap;
            if (traps != null && traps.txn == txn && traps.source.Equals(source))
            {
                if (status == 4 &&
                    Time.unscaledTime >= traps.receivedAt + 5f)
                    status = 3;
                traps.trapAck = status;
            }
            byte[] packet = new byte[40];
            Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
            packet[4] = 133; // world environment ack
            packet[6] = status;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(txn), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(id), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(applied), 0, packet, 16, 4);
            SendWorldPacket(packet, source); environmentAcksSent++;
        }
        /// <summary>
        /// Uses the rigidbody's transform when there is one, otherwise the root transform;
        /// MoveTableToWorldPosition measures its offset from this same point.
        /// </summary>
        private static UnityEngine.Vector2 TableWorldPosition(
            FlippableCover cover)
        {
            return cover.specRigidbody != null
                ? (UnityEngine.Vector2)cover.specRigidbody.transform.position
                : (UnityEngine.Vector2)cover.transform.position;
        }

        /// <summary>
        /// Measures the squared distance from the player to the table's collider box, with the box
        /// shifted so the table stands at bodyPosition; reach is 4 units. For a box spanning x 0..2
        /// with the player level in y: at x 5, dx is 3 and 9 ≤ 16, so the player is in reach; at x
        /// 7, 25 &gt; 16, so the player is out of reach.
        /// </summary>
        private static bool TablePushInReach(FlippableCover cover,
            UnityEngine.Vector2 bodyPosition, UnityEngine.Vector2 playerPosition)
        {
            if (cover == null || cover.specRigidbody == null) return false;
            // The current body position is subtracted, so the box is taken as if the table stood
            // at bodyPosition rather than where it is now.
            UnityEngine.Vector2 minimum = cover.specRigidbody.UnitBottomLeft +
                bodyPosition - TableWorldPosition(cover);
            UnityEngine.Vector2 maximum = minimum + cover.specRigidbody.UnitDimensions;
            // Inside the box both terms are non-positive and the inner Max yields 0; on either
            // side, exactly one term is the positive gap.
            float dx = Math.Max(minimum.x - playerPosition.x,
                Math.Max(0f, playerPosition.x - maximum.x));
            float dy = Math.Max(minimum.y - playerPosition.y,
                Math.Max(0f, playerPosition.y - maximum.y));
            return dx * dx + dy * dy <= 16f;
        }

        /// <summary>
        /// Shifts the root transform by the gap between the table's reference point and the target,
        /// keeping z, so the reference point lands on the target. Needs a non-null specRigidbody;
        /// TryApplyTableFlip checks this before calling.
        /// </summary>
        private static void MoveTableToWorldPosition(FlippableCover cover,
            UnityEngine.Vector2 position)
        {
            UnityEngine.Vector2 delta = position - TableWorldPosition(cover);
            Vector3 rootPos = cover.transform.position;
            cover.transform.position = new Vector3(rootPos.x + delta.x,
                rootPos.y + delta.y, rootPos.z);
            // The rigidbody is reinitialised after the move so its collider follows the new
            // transform, and its velocity is zeroed so it stays put.
            cover.specRigidbody.Reinitialize();
            EtgMultiplayerPlugin.OnTeleportedObstacleReinitialized(cover.specRigidbody);
            cover.specRigidbody.Velocity = Vector2.zero;
        }

        public static void TableFlipPostfix(FlippableCover __instance)
        {
            EtgMultiplayerPlugin p = Instance;
            // Runs only on a host in a started session; while replayingTableFlip is set, the flip
            // came from the network and is not published again.
            if (p == null || p.replayingTableFlip || p.IsClient || !p.sessionStarted ||
                __instance == null) return;
            p.PublishTableFlip(__instance);
        }

        /// <summary>
        /// Bumps the table's revision, records its direction, position, pusher and send time, then
        /// broadcasts a 32-byte packet. Revisions wrap past uint.MaxValue to 1, never 0, because
        /// clients reject revision 0.
        /// </summary>
        private void PublishTableFlip(FlippableCover cover, byte pushingSlot = 0)
        {
            if (cover == null || !cover.IsFlipped) return;
            int id = TableId(cover);
            // Clients drop non-positive ids and non-environment directions, so these are never
            // sent.
            if (id <= 0 || !IsEnvironmentDirection((byte)cover.DirectionFlipped)) return;
            byte direction = (byte)cover.DirectionFlipped;
            uint current; uint revision = tableRevisions.TryGetValue(id, out current) ? unchecked(current + 1u) : 1u;
            if (revision == 0) revision = 1u;
            tableRevisions[id] = revision;
            tableDirections[id] = direction;
            UnityEngine.Vector2 position = TableWorldPosition(cover);
            tableFlipPositions[id] = position;
            tablePushAuthors[id] = pushingSlot;
            tableFlipSentAt[id] = Time.unscaledTime;
            byte[] packet = new byte[32];
            // With no offsets given, the magic goes to bytes 0–3.
            Array.Copy(BitConverter.GetBytes(Magic), packet, 4);
            packet[4] = 124; packet[7] = WireRevision; Array.Copy(BitConverter.GetBytes(id), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(revision), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(position.x), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(position.y), 0, packet, 20, 4);
            // Byte 25 is always 1 here, since unflipped tables returned early; clients accept only
            // 1.
            packet[24] = direction; packet[25] = cover.IsFlipped ? (byte)1 : (byte)0;
            packet[26] = pushingSlot; WriteTableFlipOrigin(packet, id);
            BroadcastWorldPacket(packet);
            ReindexTableAfterMove(cover);
        }

        /// <summary>
        /// Client side. A newer revision is accepted by wrapping comparison. A repeat of the stored
        /// revision is handled again only while a deferred copy or retry entry exists and its retry
        /// time has passed. The flip is then applied, kept as an authoritative correction, or
        /// deferred.
        /// </summary>
        private void HandleTableFlip(byte[] packet)
        {
            if (!IsClient || packet.Length != 32 || packet[7] != WireRevision) return;
            int id = BitConverter.ToInt32(packet, 8);
            uint revision = BitConverter.ToUInt32(packet, 12);
            byte direction = packet[24];
            if (id <= 0 || revision == 0 || packet[25] != 1 ||
                packet[26] > 3 || !IsEnvironmentDirection(direction)) return;
            uint current;
            if (tableRevisions.TryGetValue(id, out current))
            {
                // The signed difference handles wrap: stored 4294967295 and incoming 1 give +2, so
                // it is accepted; stored 5 and incoming 3 give -2, so it is dropped.
                if (unchecked((int)(revision - current)) < 0 ||
                    (revision == current && !pendingTableFlips.ContainsKey(id) &&
                     !pendingTableFlipRetryAt.ContainsKey(id))) return;
            }
            // With no stored revision, current stays 0; revision 0 was already rejected, so a
            // first packet always counts as a new revision below.
            float retryAt;
            if (revision == current && pendingTableFlipRetryAt.TryGetValue(id, out retryAt) &&
                Time.unscaledTime < retryAt) return;
            UnityEngine.Vector2 position = new UnityEngine.Vector2(
                BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20));
            if (!IsFinite(position.x) || !IsFinite(position.y)) return;
            // A new revision ends any deferral episode left from an older one.
            if (revision != current) EnvironmentTableFlipEpisodeClear(id);
            FlippableCover target = FindTable(id, position, 0);
            uint pendingRevision;
            // Matches the local player's own push when the table already shows the same direction,
            // the pending push revision equals the stored one, the incoming revision is the next
            // (MaxValue wraps to 1), and positions are under 2 units apart. Example: pending 7,
            // stored 7, incoming 8, table 1.5 units off: accepted without moving the table.
            bool authoritativeCorrection = packet[26] == mySlot && mySlot != 0 &&
                target != null && target.IsFlipped && (byte)target.DirectionFlipped == direction &&
                tablePendingPushRevisions.TryGetValue(id, out pendingRevision) &&
                pendingRevision == current && revision == (current == uint.MaxValue ? 1u : unchecked(current + 1u)) &&
                (TableWorldPosition(target) - position).sqrMagnitude < 4f;
            // A table not found locally and not yet deferred is dropped once 4096 tables are
            // deferred, before any state is written.
            if (target == null && !pendingTableFlips.ContainsKey(id) &&
                pendingTableFlips.Count >= 4096) return;
            tableFlipOrigins[id] = new TableFlipOrigin { slot = packet[27], binding = BitConverter.ToUInt32(packet, 28) };
            // A found table that fails to apply is also deferred, so the cap is checked again
            // below.
            bool deferred = target == null || (!authoritativeCorrection &&
                !TryApplyTableFlip(target, position, direction));
            if (deferred && !pendingTableFlips.ContainsKey(id) &&
                pendingTableFlips.Count >= 4096) return;
            tablePendingPushRevisions.Remove(id);
            tableRevisions[id] = revision; tableDirections[id] = direction; tableFlipPositions[id] = position;
            if (deferred)
            {
                byte[] existing;
                // The stored copy is a clone, unless the packet is already that stored array.
                if (!pendingTableFlips.TryGetValue(id, out existing) || !ReferenceEquals(packet, existing))
                    pendingTableFlips[id] = (byte[])packet.Clone();
                EnvironmentTableFlipEpisodeStart(id);
                EnvironmentLogThrottled("table-deferred",
                    "Table flip deferred: missing or unapplied table id=" + id +
                    " pos=" + position);
            }
            else
            {
                pendingTableFlips.Remove(id);
                EnvironmentTableFlipEpisodeClear(id);
            }
        }

        /// <summary>
        /// Sets replayingTableFlip so the flip postfix does not publish again; finally clears it
        /// even on an exception. An unflipped table is flipped first. Success needs the resulting
        /// direction to match and a rigidbody to exist, so a table already flipped the other way
        /// returns false and stays deferred.
        /// </summary>
        private bool TryApplyTableFlip(FlippableCover target, UnityEngine.Vector2 position,
            byte direction)
        {
            try
            {
                replayingTableFlip = true;
                if (!target.IsFlipped)
                {
                    MarkRemoteTableFlip();
                    target.ForceSetFlipper(GameManager.Instance.PrimaryPlayer);
                    target.Flip((Dungeonator.DungeonData.Direction)direction);
                }
                if (!target.IsFlipped || (byte)target.DirectionFlipped != direction ||
                    target.specRigidbody == null) return false;
                MoveTableToWorldPosition(target, position);
                ReindexTableAfterMove(target);
                return true;
            }
            catch (Exception e)
            {
                EnvironmentLogThrottled("table-replay-failed", "Table flip replay failed: " + e.Message);
                return false;
            }
            finally { replayingTableFlip = false; }
        }
        /// <summary>
        /// Looks up environment kind 4; `as` yields null when the object found is not a
        /// FlippableCover.
        /// </summary>
        private FlippableCover FindTable(int id, UnityEngine.Vector2 position, byte source)
        {
            return FindEnvironmentObject(id, 4, position, source, false) as FlippableCover;
        }

        private bool IsRemotePlayerBody(SpeculativeRigidbody body)
        {
            if (body == null) return false;
            // Linear scan over every remote body.
            foreach (KeyValuePair<int, SpeculativeRigidbody> entry in remoteTargetBodies)
                if (entry.Value == body) return true;
            return false;
        }

        /// <summary>
        /// On the host, a remote target body with no game actor passes through impermeable
        /// breakables with the physics collision skipped. Against invulnerable or kickable ones,
        /// only the original handler is skipped. On a client, projectiles listed in
        /// remoteProjectileIds never collide with minor breakables.
        /// </summary>
        public static bool MinorProjectileCollisionPrefix(MinorBreakable __instance,
            SpeculativeRigidbody otherRigidbody)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.sessionStarted || __instance == null ||
                otherRigidbody == null || __instance.IsBroken) return true;
            if (!p.IsClient && otherRigidbody.gameActor == null &&
                p.IsRemoteTargetBody(otherRigidbody))
            {
                if (__instance.isImpermeableToGameActors)
                {
                    PhysicsEngine.SkipCollision = true;
                    return false;
                }
                if (__instance.isInvulnerableToGameActors ||
                    FindKickable(__instance) != null) return false;
            }
            Projectile projectile = otherRigidbody.projectile;
            if (!p.IsClient || projectile == null || !p.remoteProjectileIds.ContainsKey(projectile)) return true;
            PhysicsEngine.SkipCollision = true;
            return false;
        }

        /// <summary>
        /// On a client outside a replay, the local break never runs. When the scene is ready, it
        /// becomes a kind 1 request with health 100000; otherwise it is dropped.
        /// </summary>
        public static bool MinorBreakPrefix(MinorBreakable __instance)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.sessionStarted || !p.IsClient || p.replayingEnvironment)
                return true;
            if (!p.EnvironmentSceneReady()) return false;
            p.SendEnvironmentRequest(__instance, 1, 100000f, default(UnityEngine.Vector2),
                false, false, false);
            return false;
        }

        /// <summary>
        /// Personal NPC reward sources break only when no variant request is pending, on host and
        /// client alike. Chests that are terminal carry sources never break. Client breaks turn
        /// into kind 2 requests carrying the hit vector.
        /// </summary>
        public static bool MajorBreakPrefix(MajorBreakable __instance, Vector2 __0)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.sessionStarted) return true;
            NpcPersonalRewardSource personalSource = NpcPersonalSource(__instance);
            if (personalSource != null)
                return personalSource.variantRequest == 0u;
            Chest chestSource = __instance.GetComponent<Chest>();
            if (chestSource != null && p.IsChestCarrySourceTerminal(
                    EnvironmentId(5, chestSource))) return false;
            if (!p.IsClient || p.replayingEnvironment) return true;
            if (!p.EnvironmentSceneReady()) return false;
            p.SendEnvironmentRequest(__instance, 2, 100000f, __0, false, false, true);
            return false;
        }

        /// <summary>
        /// Curse pot state is dropped on both sides once the pot is broken; only the host then
        /// publishes the break and records the kickable break.
        /// </summary>
        public static void MinorBreakPostfix(MinorBreakable __instance)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p != null && p.sessionStarted && __instance != null && __instance.IsBroken)
                p.DropCursePotState(__instance);
            if (p == null || p.IsClient || !p.sessionStarted || __instance == null) return;
            p.PublishBreakable(__instance, 1, true, 0f);
            p.CaptureKickableBreak(__instance);
        }

        public static void MajorBreakPostfix(MajorBreakable __instance)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || p.IsClient || !p.sessionStarted || __instance == null) return;
            Chest chestSource = __instance.GetComponent<Chest>();
            // Matches MajorBreakPrefix: terminal chest carry sources are not published.
            if (chestSource != null && p.IsChestCarrySourceTerminal(
                    EnvironmentId(5, chestSource))) return;
            p.PublishBreakable(__instance, 2, true, 0f);
        }

        /// <summary>
        /// On a client, damage is sent to the host with its amount, vector and three flags, and is
        /// not applied locally.
        /// </summary>
        public static bool MajorDamagePrefix(MajorBreakable __instance, float __0,
            Vector2 __1, bool __2, bool __3, bool __4)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || !p.sessionStarted || !p.IsClient || p.replayingEnvironment) return true;
            NpcPersonalRewardSource personalSource = NpcPersonalSource(__instance);
            if (personalSource != null)
                return personalSource.variantRequest == 0u;
            p.SendEnvironmentRequest(__instance, 2, __0, __1, __2, __3, __4);
            return false;
        }

        public static void BreakableObjectPostfix(BreakableObject __instance)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || p.IsClient || !p.sessionStarted || __instance == null) return;
            p.PublishBreakable(__instance, 3, true, 0f);
        }

        /// <summary>
        /// Host side: accepts only connections with an assigned slot. Byte 25 is the request kind
        /// and byte 24 the object kind. NPC variant, rat maze and curse pot requests go to their
        /// own handlers. The rest are checked, so that any slot they carry must be the sender's
        /// own, then checked against the ledger, answered at once when no work is needed, and
        /// otherwise queued.
        /// </summary>
        private void HandleEnvironmentRequest(byte[] packet,
            EtgMultiplayerPlugin.Peer connection)
        {
            if (IsClient || !hosting || connection == null || connection.assignedSlot <= 0) return;
            if (IsNpcPersonalVariantPacket(packet))
            {
                HandleNpcPersonalVariantRequest(packet, connection);
                return;
            }
            // Packets must be exactly 40 bytes, except exit gate requests (kind 19), which may be
            // longer.
            if (packet == null || packet.Length < 40 || packet[7] != WireRevision ||
                (packet.Length != 40 && packet[25] != 19)) return;
            if (packet[25] == 20)
            {
                HandleRatMazeInput(packet, connection);
                return;
            }
            bool exitGateRequest = packet[25] == 19;
            // Exit gate requests reject object kind 1 and must name the sender's slot at byte 5.
            if (exitGateRequest &&
                (packet[24] == 1 || packet[5] != (byte)connection.assignedSlot))
                return;
            if (packet[25] == 13)
            {
                HandleCursePotRequest(packet, connection);
                return;
            }
            bool fireplaceRequest = packet[25] == 9;
            bool shrineComplete = packet[25] == 17;
            bool cursePotReport = packet[25] == 18;
            if (cursePotReport && packet[5] != (byte)connection.assignedSlot) return;
            if (shrineComplete &&
                (packet[24] != 6 ||
                 packet[5] != (byte)connection.assignedSlot)) return;
            bool crestDoorRequest = packet[25] == 11;
            if (crestDoorRequest &&
                (packet[24] != 7 ||
                 packet[5] != (byte)connection.assignedSlot)) return;
            bool kickableRequest = packet[25] == 10;
            bool torchRequest = packet[25] == 14;
            TorchEvent torchIntent = torchRequest ? TorchWire.Read(packet) : default(TorchEvent);
            if (torchRequest && (!torchIntent.Request ||
                torchIntent.Slot != (byte)connection.assignedSlot)) return;
            bool demonFaceWaterRequest =
                packet[25] == 15;
            DemonFaceWaterEvent demonFaceWaterIntent = demonFaceWaterRequest
                ? DemonFaceWaterWire.Read(packet)
                : default(DemonFaceWaterEvent);
            if (demonFaceWaterRequest && (!demonFaceWaterIntent.Request ||
                demonFaceWaterIntent.Slot != (byte)connection.assignedSlot)) return;
            FireplaceEvent fireplaceIntent;
            if (fireplaceRequest && (!FireplaceWire.TryRead(packet, Magic,
                    WireRevision, true, out fireplaceIntent) ||
                    fireplaceIntent.Slot != (byte)connection.assignedSlot)) return;
            KickableEvent kickableIntent;
            if (kickableRequest && (!KickableWire.TryRead(packet, Magic,
                    WireRevision, true, out kickableIntent) ||
                    kickableIntent.Slot != (byte)connection.assignedSlot)) return;
            byte kind = packet[24];
            bool mirrorRequest = kind == 9;
            if (mirrorRequest && (packet[25] != 6 ||
                    packet[5] != connection.assignedSlot)) return;
            bool tableFlipRequest = packet[25] == 5 && kind == 8;
            // Only object kinds 4, 5 and 6, mirrors, table flips (request 5 on object 8) and the
            // special requests listed go further.
            if (!torchRequest && !demonFaceWaterRequest && !crestDoorRequest && !exitGateRequest &&
                !mirrorRequest && kind != 4 && kind != 5 && kind != 6 && !tableFlipRequest) return;
            CrestDoorEvent crestRequest = default(CrestDoorEvent);
            if (crestDoorRequest && !CrestDoorWire.TryReadRequest(packet, Magic,
                WireRevision, (byte)connection.assignedSlot, out crestRequest)) return;
            // Torch, demon face water and crest door requests take id, txn and position from their
            // parsed events; all others read bytes 8, 12, 16 and 20.
            int id = torchRequest ? torchIntent.Id : demonFaceWaterRequest
                ? demonFaceWaterIntent.Id : crestDoorRequest ? crestRequest.Id
                : BitConverter.ToInt32(packet, 8);
            byte requestKind = packet[25];
            float requestedHealth = torchRequest || demonFaceWaterRequest ||
                exitGateRequest
                ? 0f : BitConverter.ToSingle(packet, 28);
            uint txn = torchRequest ? torchIntent.Revision : demonFaceWaterRequest ? demonFaceWaterIntent.Sequence :
                crestDoorRequest ? crestRequest.Sequence : BitConverter.ToUInt32(packet, 12);
            UnityEngine.Vector2 requestPosition = torchRequest ? new UnityEngine.Vector2(torchIntent.X, torchIntent.Y) :
                demonFaceWaterRequest ? new UnityEngine.Vector2(demonFaceWaterIntent.X,
                demonFaceWaterIntent.Y) :
                crestDoorRequest ? new UnityEngine.Vector2(crestRequest.X, crestRequest.Y) :
                new UnityEngine.Vector2(BitConverter.ToSingle(packet, 16),
                BitConverter.ToSingle(packet, 20));
            // Generic check for requests without their own parser: a positive id (a curse pot
            // report may use 0); request kind 1–6, unless fireplace, kickable, shrine or curse pot
            // report; a non-zero txn; and a finite position.
            if (!torchRequest && !demonFaceWaterRequest && !crestDoorRequest && !exitGateRequest &&
                ((cursePotReport ? id < 0 : id <= 0) ||
                requestKind < 1 ||
                (!fireplaceRequest && !kickableRequest && !shrineComplete && !cursePotReport &&
                    requestKind > 6) ||
                txn == 0 || !IsFinite(requestPosition.x) || !IsFinite(requestPosition.y))) return;
            // Object kind 6 accepts only request 6 or the special requests named here.
            if (kind == 6 && requestKind != 6 &&
                !fireplaceRequest && !kickableRequest && !demonFaceWaterRequest && !shrineComplete &&
                !cursePotReport && !exitGateRequest) return;
            if (kind == 5)
            {
                // Kind 5 must be request 4 with an environment direction at byte 26 and 0/1 flags
                // at bytes 27 and 28, the bytes ApplyEnvironmentFlipRequest reads.
                if (requestKind != 4 ||
                    !IsEnvironmentDirection(packet[26]) || packet[27] > 1 ||
                    packet[28] > 1)
                    return;
            }
            else if (kind == 4)
            {
                if (float.IsNaN(requestedHealth) ||
                    float.IsInfinity(requestedHealth) || requestedHealth <= 0f)
                    return;
            }
            if (kind == 4 && requestKind == 2)
            {
                // Byte 27 may use only its low three bits (5 passes, 8 fails); the floats at 32
                // and 36 must be finite.
                if ((packet[27] & ~7) != 0 ||
                    !IsFinite(BitConverter.ToSingle(packet, 32)) ||
                    !IsFinite(BitConverter.ToSingle(packet, 36))) return;
            }
            EnvironmentTransactionLedger ledger = connection.environmentLedger;
            byte known = ledger.StatusOf(txn);
            // A status the ledger knows, other than 5, is resent as a duplicate. An unknown txn
            // that is not new and lies 64 or more below the highest is stale and gets 3. With
            // highest 200, unknown txn 130 is stale (70 ≥ 64), while 150 is admitted.
            if (known != 5 && (known != TransactionLedger.Unknown ||
                !ledger.IsNew(txn) && ledger.Highest - txn >= 64u))
            {
                if (known != TransactionLedger.Unknown)
                {
                    environmentRequestDuplicates++;
                    SendEnvironmentAck(connection.handle, known, txn, id, 0f);
                    return;
                }
                environmentRequestsStale++;
                SendEnvironmentAck(connection.handle, 3, txn, id, 0f);
                return;
            }
            // Plain break and damage requests whose outcome is already settled get their terminal
            // reply at once; the ledger keeps it unless it is 4.
            if (!tableFlipRequest && !fireplaceRequest && !shrineComplete && !cursePotReport &&
                !crestDoorRequest && !demonFaceWaterRequest && !torchRequest &&
                !kickableRequest && !mirrorRequest &&
                !exitGateRequest && EnvironmentRequestAnswersWithoutWork(id, requestKind))
            {
                environmentTerminalAtAdmission++;
                byte terminalStatus = ReplyEnvironmentTerminalState(id, txn, connection.handle);
                if (terminalStatus != 4) ledger.Update(txn, terminalStatus);
                return;
            }
            // Caps: 1024 queued in total and 256 in flight per connection. The txn gets a 4 but no
            // ledger entry, so a later retry with the same txn can still be admitted.
            if (pendingHostEnvironmentCount >= 1024 ||
                connection.environmentInFlight >= 256)
            {
                environmentQueueRejects++;
                SendEnvironmentAck(connection.handle, 4, txn, id, 0f);
                return;
            }
            environmentRequestsDeferred++; connection.environmentInFlight++;
            // Marking the txn with 4 means repeats while queued are answered as duplicates with 4.
            ledger.Admit(txn, 4);
            PendingEnvironmentRequest pending = new PendingEnvironmentRequest();
            pending.torch = torchIntent;
            pending.demonFaceWater = demonFaceWaterIntent;
            pending.packet = (byte[])packet.Clone(); pending.slot = connection.assignedSlot; pending.txn = txn;
            pending.floor = hostFloorCounter; pending.epoch = sessionEpoch;
            pending.connectionGeneration = connection.connectionGeneration;
            pending.receivedAt = Time.unscaledTime; pending.source = connection.handle;
            // One queue per connection, created on first use.
            HostEnvironmentQueue queue = HostEnvironmentQueueFor(connection);
            queue.requests.Enqueue(pending);
            pendingHostEnvironmentCount++;
        }

        /// <summary>
        /// Drops the connection's curse pot ledger and its queue. The queue's request count is
        /// taken off the total, floored at 0. The loop runs backwards so RemoveAt skips nothing,
        /// and the cursor resets to 0 if it now points past the end.
        /// </summary>
        private void DiscardHostEnvironmentQueue(EtgMultiplayerPlugin.Peer connection)
        {
            cursePotReportLedgers.Remove(connection);
            for (int i = pendingHostEnvironmentRequests.Count - 1; i >= 0; i--)
            {
                if (!ReferenceEquals(pendingHostEnvironmentRequests[i].connection, connection))
                    continue;
                pendingHostEnvironmentCount -= pendingHostEnvironmentRequests[i].requests.Count;
                if (pendingHostEnvironmentCount < 0) pendingHostEnvironmentCount = 0;
                pendingHostEnvironmentRequests.RemoveAt(i);
                if (pendingHostEnvironmentCursor >= pendingHostEnvironmentRequests.Count)
                    pendingHostEnvironmentCursor = 0;
            }
        }

        private HostEnvironmentQueue HostEnvironmentQueueFor(EtgMultiplayerPlugin.Peer connection)
        {
            for (int i = 0; i < pendingHostEnvironmentRequests.Count; i++)
                if (ReferenceEquals(pendingHostEnvironmentRequests[i].connection, connection))
                    return pendingHostEnvironmentRequests[i];
            HostEnvironmentQueue queue = new HostEnvironmentQueue();
            queue.connection = connection;
            pendingHostEnvironmentRequests.Add(queue);
            return queue;
        }
        /// <summary>
        /// Returns the status it acks. A missing table gets the terminal-state reply. The sender
        /// must be known and within 4 units of the table's root transform, or the request is
        /// refused with 3. A table already flipped is acked 1 without flipping again.
        /// </summary>
        private byte ApplyEnvironmentFlipRequest(byte[] packet, int id, int slot, uint txn, PeerHandle source)
        {
            byte direction = packet[26];
            UnityEngine.Vector2 position = new UnityEngine.Vector2(
                BitConverter.ToSingle(packet, 16), BitConverter.ToSingle(packet, 20));
            FlippableCover target = FindTable(id, position, 4);
            if (target == null) return ReplyEnvironmentTerminalState(id, txn, source);
            Peer sender; if (!remotePlayers.TryGetValue(slot, out sender) || !sender.hasPos ||
                ((UnityEngine.Vector2)sender.netPos - (UnityEngine.Vector2)target.transform.position).sqrMagnitude > 16f)
            { environmentFlipRejects++; SendEnvironmentAck(source, 3, txn, id, 0f); return 3; }
            if (target.IsFlipped)
            { SendEnvironmentAck(source, 1, txn, id, 0f); return 1; }
            try
            {
                // Persist the push attribution before Flip fires the postfix
                // that publishes the change, so the packet the host writes
                // records who actually pushed it.
                GameManager flipManager = GameManager.HasInstance ? GameManager.Instance : null;
                // With byte 28 set, the flip is credited to the sender's slot and binding;
                // otherwise the origin slot is 255.
                tableFlipOrigins[id] = packet[28] != 0
                    ? new TableFlipOrigin { slot = (byte)slot, binding = sender.originBinding }
                    : new TableFlipOrigin { slot = 255 };
                target.ForceSetFlipper(flipManager != null ? flipManager.PrimaryPlayer : null);
                // Byte 27 set gives the table a ForceBlank(2, 0.5) before it flips.
                if (packet[27] != 0) target.ForceBlank(2f, 0.5f);
                target.Flip((Dungeonator.DungeonData.Direction)direction);
                environmentFlipsApplied++;
                LogBoth("Environment flip request applied: id=" + id + " slot=" + slot +
                    " direction=" + direction + " at " + target.transform.position);
            }
            catch (Exception ex)
            {
                LogBoth("Environment flip request failed: " + ex.Message);
                SendEnvironmentAck(source, 3, txn, id, 0f);
                return 3;
            }
            SendEnvironmentAck(source, 1, txn, id, 0f);
            return 1;
        }

        /// <summary>
        /// Returns false to keep the request queued and true once the ledger is updated. Nothing
        /// happens before trapRetryAt. The sender becomes the environment actor for 4 seconds. The
        /// request becomes resolvingEnvironmentTrap so acks land in trapAck, and the previous value
        /// is restored afterwards. If trapAck is still 4 after the apply, it retries until 5
        /// seconds after receipt and then gets 3.
        /// </summary>
        private bool TryApplyQueuedEnvironmentTrapRequest(
            PendingEnvironmentRequest request, EnvironmentTransactionLedger ledger)
        {
            float now = Time.unscaledTime;
            if (now < request.trapRetryAt) return false;
            float expiresAt = request.receivedAt + 5f;
            byte[] packet = request.packet;
            int id = BitConverter.ToInt32(packet, 8);
            environmentActorSlot = request.slot;
            environmentActorExpiresAt = now + 4f;
            PendingEnvironmentRequest previous = resolvingEnvironmentTrap;
            request.trapAck = 4;
            resolvingEnvironmentTrap = request;
            try
            {
                // The last argument says whether the request is still inside its five-second
                // window.
                ApplyEnvironmentTrapRequest(id, request.slot, request.txn, request.source,
                    new UnityEngine.Vector2(BitConverter.ToSingle(packet, 16),
                        BitConverter.ToSingle(packet, 20)), packet[26], packet,
                    now < expiresAt);
            }
            finally { resolvingEnvironmentTrap = previous; }
            if (request.trapAck == 4)
            {
                if (now < expiresAt)
                {
                    // Received at 10 with no index refresh pending: at now 12 the retry is 12.5;
                    // at 14.8 it is min(15, 15.3) = 15.
                    request.trapRetryAt = Math.Min(expiresAt, trapIndexRefreshAt >
                        now ? trapIndexRefreshAt : now + 0.5f);
                    return false;
                }
                // Once the window has passed, the request is closed with status 3 and an ack is
                // sent.
                request.trapAck = 3;
                SendEnvironmentAck(request.source, request.trapAck, request.txn, id, 0f);
            }
            ledger.Update(request.txn, request.trapAck);
            return true;
        }

    }
}
