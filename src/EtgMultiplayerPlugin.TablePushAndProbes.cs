/*
 * Keeps flipped tables, breakables and other environment objects in step between a host and its
 * clients, and writes one-off diagnostic dumps of environment ids and scene destructibles. Clients
 * replay queued table flips under a per-call budget, report tables they pushed out of place, and
 * resend pending environment requests with growing delays until each is answered or expires. The
 * host checks each push report against the table's current revision, its facing and the sender's
 * reach, moves the table, and republishes it. The host also turns breakable damage into revisioned
 * state packets that it broadcasts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Sockets;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Dungeonator;
using Pathfinding;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {

        /// <summary>
        /// Snapshot of pendingTableFlips that the drain walks with pendingTableFlipCursor, so one
        /// pass over the queue can be spread across several calls.
        /// </summary>
        private System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, byte[]>> pendingTableFlipScratch = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, byte[]>>();
        private readonly List<int> environmentIdsDumpScratch = new List<int>();
        private readonly List<string> environmentProbeNameScratch = new List<string>();
        private readonly List<string> environmentProbeEntryScratch = new List<string>();
        private bool environmentIdsWarmPending;
        private float hostTablePushTimer;
        private int pendingTableFlipCursor;

        /// <summary>
        /// Only replays actually attempted use up the budget. Entries that were removed since the
        /// snapshot, or are still waiting for their retry time, are skipped for free. Ids added to
        /// pendingTableFlips during a pass wait until the next snapshot.
        /// </summary>
        private void DrainPendingTableFlips(int budget)
        {
            // The snapshot is only rebuilt once the previous pass has been fully consumed. With an
            // empty queue the snapshot stays empty and the loop does nothing.
            if (pendingTableFlipCursor >= pendingTableFlipScratch.Count)
            {
                pendingTableFlipScratch.Clear();
                foreach (System.Collections.Generic.KeyValuePair<int, byte[]> pair in pendingTableFlips)
                    pendingTableFlipScratch.Add(pair);
                pendingTableFlipCursor = 0;
            }
            while (pendingTableFlipCursor < pendingTableFlipScratch.Count && budget > 0)
            {
                int id = pendingTableFlipScratch[pendingTableFlipCursor++].Key;
                byte[] packet;
                // The id may have left pendingTableFlips since the snapshot was taken, so the
                // dictionary is checked again rather than trusting the snapshot's byte array.
                if (!pendingTableFlips.TryGetValue(id, out packet)) continue;
                float retryAt;
                if (pendingTableFlipRetryAt.TryGetValue(id, out retryAt) && Time.unscaledTime < retryAt)
                    continue;
                budget--;
                int flipAttempts;
                pendingTableFlipAttempts.TryGetValue(id, out flipAttempts);
                // The attempt count is raised before the replay, so an entry's first replay
                // records 1.
                pendingTableFlipAttempts[id] = flipAttempts + 1;
                HandleTableFlip(packet);
                // If the id is still queued after the replay, the flip has not landed. Once its
                // episode is exhausted it is dropped, with a 5 second retry stamp and a give-up
                // count, and only the first 8 give-ups are logged. Otherwise it is retried after
                // 0.75 seconds.
                if (pendingTableFlips.ContainsKey(id))
                {
                    if (EnvironmentTableFlipEpisodeExhausted(id))
                    {
                        pendingTableFlips.Remove(id);
                        EnvironmentTableFlipEpisodeClear(id);
                        pendingTableFlipRetryAt[id] = Time.unscaledTime + 5f;
                        tableFlipsGaveUp++;
                        if (environmentTableFlipsGiveUpLogged < 8)
                        {
                            environmentTableFlipsGiveUpLogged++;
                            LogBoth("ENV-FLIP-GIVEUP id=" + id);
                        }
                    }
                    else
                        pendingTableFlipRetryAt[id] = Time.unscaledTime + 0.75f;
                }
            }
        }

        private long environmentRequestRetries;
        private long environmentRequestExpired;
        private long tablePushReports;
        private long tableFlipsGaveUp;
        private int environmentTableFlipsGiveUpLogged;
        private bool environmentIdsDumped;
        /// <summary>
        /// Bit (1 &lt;&lt; kind) is set for each kind 1 to 3 whose index has been rebuilt. All
        /// three together make 2 | 4 | 8 = 14, which the probe requires.
        /// </summary>
        private byte environmentKindsRebuiltMask;
        private bool environmentProbeDumped;
        /// <summary>
        /// A value of zero or below means the warm-up window has not started yet.
        /// </summary>
        private float environmentIdsWarmDeadline;
        private long environmentIdsDumpSkips;

        /// <summary>
        /// Any value other than 1 to 4, including 0, is labelled "state".
        /// </summary>
        private static string EnvironmentSourceName(byte source)
        {
            if (source == 1) return "reporter";
            if (source == 2) return "drain";
            if (source == 3) return "hostpush";
            if (source == 4) return "hostreq";
            return "state";
        }

        /// <summary>
        /// Runs only while a warm-up is pending and no dump has happened yet. The first call just
        /// opens a 15 second window. Later calls try to rebuild the first kind 1 to 3 not yet
        /// marked in the mask, stopping for this call as soon as a rebuild returns true or reports
        /// complete. If the window runs out first, the ids are dumped and flagged as skipped for
        /// budget.
        /// </summary>
        private void WarmEnvironmentKindsForIdsDump()
        {
            if (environmentIdsDumped || !environmentIdsWarmPending)
                return;
            float now = Time.unscaledTime;
            if (environmentIdsWarmDeadline <= 0f)
            {
                environmentIdsWarmDeadline = now + 15f;
                return;
            }
            if (now >= environmentIdsWarmDeadline)
            {
                environmentIdsDumped = true;
                environmentIdsWarmPending = false;
                environmentIdsDumpSkips++;
                DumpEnvironmentIds(true);
                return;
            }
            // A kind whose rebuild returns false without completing lets the loop move on to the
            // next kind in the same call. Reaching the end of the loop ends the warm-up without
            // dumping.
            for (byte kind = 1; kind <= 3; kind++)
            {
                if ((environmentKindsRebuiltMask & (byte)(1 << kind)) != 0) continue;
                bool complete = false;
                if (EnvironmentIndexRebuild(kind, 0f, out complete) || complete)
                    return;
            }
            environmentIdsWarmPending = false;
        }
        /// <summary>
        /// The flag is set before the mask check, so even the skipped-for-budget line is logged at
        /// most once.
        /// </summary>
        private void ProbeEnvironmentDestructibles()
        {
            if (environmentProbeDumped)
                return;
            environmentProbeDumped = true;
            StringBuilder sb = new StringBuilder();
            sb.Append("ENV-PROBE floor=").Append(myFloor);
            // Kinds 1, 2 and 3 map to bits 2, 4 and 8, giving 14. Missing any of them means the
            // per-kind lists may be incomplete, so the probe only reports the skip.
            int needed = (1 << 1) | (1 << 2) | (1 << 3);
            if ((environmentKindsRebuiltMask & needed) != needed)
            {
                sb.Append(" skipped=budget");
                LogBoth(sb.ToString());
                return;
            }
            AppendEnvironmentProbeKind(sb, "minor", EnvironmentProbeKind.Minor);
            AppendEnvironmentProbeKind(sb, "major", EnvironmentProbeKind.Major);
            AppendEnvironmentProbeKind(sb, "object", EnvironmentProbeKind.Object);
            AppendEnvironmentProbeColumns(sb);
            LogBoth(sb.ToString());
        }

        /// <summary>
        /// Scans the whole scene for BreakableColumn objects. An exception from the search is
        /// treated as finding none. The count includes every non-null column, but only up to 32
        /// distinct name, position and sprite-id lines are listed.
        /// </summary>
        private void AppendEnvironmentProbeColumns(StringBuilder sb)
        {
            environmentProbeEntryScratch.Clear();
            BreakableColumn[] columns = null;
            try
            {
                columns = UnityEngine.Object.FindObjectsOfType<BreakableColumn>();
            }
            catch
            {
                columns = null;
            }
            int count = 0;
            if (columns != null)
            {
                for (int i = 0; i < columns.Length; i++)
                {
                    BreakableColumn c = columns[i];
                    if (c == null) continue;
                    count++;
                    IntVector2 pos = c.PlacedPosition;
                    string spriteId = "?";
                    tk2dBaseSprite cs = c.sprite;
                    if (cs != null)
                        spriteId = cs.spriteId.ToString();
                    string line = c.name + "@" + pos.x + "," + pos.y + ":" + spriteId;
                    // Duplicates still raise the count. For example, 40 columns with distinct
                    // lines list 32 of them, followed by the marker and n=40.
                    if (!environmentProbeEntryScratch.Contains(line) && environmentProbeEntryScratch.Count < 32)
                        environmentProbeEntryScratch.Add(line);
                }
            }
            sb.Append(" col=").Append(count).Append(" [");
            for (int j = 0; j < environmentProbeEntryScratch.Count; j++)
            {
                if (j > 0) sb.Append(',');
                sb.Append(environmentProbeEntryScratch[j]);
            }
            // Once the list has reached its cap, the marker and the real total are appended so the
            // log shows that the list is partial.
            if (environmentProbeEntryScratch.Count >= 32)
                sb.Append("...<截断> n=").Append(count);
            sb.Append(']');
        }

        /// <summary>
        /// Lists one of the three breakable registries in the same capped form as the columns. For
        /// generic breakable objects the runtime type name is used, so subclasses show under their
        /// own names.
        /// </summary>
        private void AppendEnvironmentProbeKind(StringBuilder sb, string label, EnvironmentProbeKind kind)
        {
            environmentProbeNameScratch.Clear();
            int count = 0;
            int registrySize = kind == EnvironmentProbeKind.Minor
                ? minorList.Count : (kind == EnvironmentProbeKind.Major ? majorList.Count : breakableList.Count);
            for (int i = 0; i < registrySize; i++)
            {
                string name = null;
                string typeName = null;
                Component liveComp = null;
                if (kind == EnvironmentProbeKind.Minor)
                {
                    MinorBreakable mb = minorList[i];
                    liveComp = mb;
                    if (mb != null) { name = mb.name; typeName = "MinorBreakable"; }
                }
                else if (kind == EnvironmentProbeKind.Major)
                {
                    MajorBreakable mb = majorList[i];
                    liveComp = mb;
                    if (mb != null) { name = mb.name; typeName = "MajorBreakable"; }
                }
                else
                {
                    BreakableObject bo = breakableList[i];
                    liveComp = bo;
                    if (bo != null)
                    {
                        name = bo.name;
                        typeName = bo.GetType().Name;
                    }
                }
                // Unity's overloaded null check also treats destroyed components as null, so stale
                // registry entries are neither counted nor listed.
                if (liveComp == null) continue;
                count++;
                string line = name + "(" + typeName + ")";
                if (!environmentProbeNameScratch.Contains(line) && environmentProbeNameScratch.Count < 32)
                    environmentProbeNameScratch.Add(line);
            }
            sb.Append(' ').Append(label).Append('=').Append(count).Append(" [");
            for (int j = 0; j < environmentProbeNameScratch.Count; j++)
            {
                if (j > 0) sb.Append(',');
                sb.Append(environmentProbeNameScratch[j]);
            }
            if (environmentProbeNameScratch.Count >= 32)
                sb.Append("...<截断> n=").Append(count);
            sb.Append(']');
        }

        /// <summary>
        /// For each kind 1 to 3, collects the positive frozen ids of that kind, sorts them, and
        /// logs at most 64 per kind. After that it runs the destructible probe, which itself runs
        /// only once.
        /// </summary>
        private void DumpEnvironmentIds(bool budgetSkipped)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("ENV-IDS floor=").Append(myFloor);
            for (byte kind = 1; kind <= 3; kind++)
            {
                environmentIdsDumpScratch.Clear();
                foreach (System.Collections.Generic.KeyValuePair<int, FrozenEnvironmentId> pair in environmentFrozenIdByInstance)
                {
                    FrozenEnvironmentId f = pair.Value;
                    if (f != null && f.kind == kind && f.id > 0)
                        environmentIdsDumpScratch.Add(f.id);
                }
                environmentIdsDumpScratch.Sort();
                int n = environmentIdsDumpScratch.Count;
                // With 70 ids of a kind, 64 are printed and then the marker with n=70. With 64 or
                // fewer ids, all are printed with no marker.
                int shown = n <= 64 ? n : 64;
                sb.Append(" k").Append(kind).Append('=').Append(n).Append(" [");
                for (int i = 0; i < shown; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(environmentIdsDumpScratch[i]);
                }
                if (shown < n)
                    sb.Append("...<截断> n=").Append(n);
                sb.Append(']');
            }
            if (budgetSkipped)
                sb.Append(" skipped=budget");
            LogBoth(sb.ToString());
            ProbeEnvironmentDestructibles();
        }

        /// <summary>
        /// Every 0.1 seconds the host checks each recorded flipped table. It republishes any table
        /// whose live position has drifted from the recorded one, with source 0. The timer is reset
        /// to a fixed value, so any overshoot is dropped rather than carried over.
        /// </summary>
        private void TickHostTablePush(float dt)
        {
            hostTablePushTimer -= dt;
            if (hostTablePushTimer > 0f)
                return;
            hostTablePushTimer = 0.1f;
            tablePushScratch.Clear();
            // Looping over a copy keeps the enumeration valid even if publishing changes
            // tableFlipPositions.
            tablePushScratch.AddRange(tableFlipPositions);
            foreach (System.Collections.Generic.KeyValuePair<int, Vector2> pair in tablePushScratch)
            {
                FlippableCover c = FindTable(pair.Key, pair.Value, 2);
                if (c == null || !c.IsFlipped)
                    continue; // We never broadcast an upright table.
                // A squared distance of 0.04 means a drift of more than 0.2 units.
                if ((TableWorldPosition(c) - pair.Value).sqrMagnitude > 0.04f)
                    PublishTableFlip(c, 0);
            }
        }

        private float tablePushReportTimer;

        /// <summary>
        /// The client counterpart runs on the same 0.1 second cadence. It only reports while there
        /// is a peer and the local player is alive. A report goes out for a table that is known
        /// flipped, has moved more than 0.2 units from its recorded spot, and is within the local
        /// player's reach.
        /// </summary>
        private void TickClientTablePush(float dt)
        {
            tablePushReportTimer -= dt;
            if (tablePushReportTimer > 0f)
                return;
            tablePushReportTimer = 0.1f;
            if (tableFlipPositions.Count == 0 || !HasManualPeer)
                return;
            GameManager gm = GameManager.Instance;
            PlayerController player = gm != null ? gm.PrimaryPlayer : null;
            if (player == null || player.healthHaver == null || player.healthHaver.IsDead)
                return;
            Vector2 clientPos = player.CenterPosition;
            tablePushScratch.Clear();
            tablePushScratch.AddRange(tableFlipPositions);
            foreach (System.Collections.Generic.KeyValuePair<int, Vector2> pair in tablePushScratch)
            {
                byte direction;
                uint revision;
                // A report needs both the table's direction and its revision, because the host
                // rejects reports whose revision is not current.
                if (!tableDirections.TryGetValue(pair.Key, out direction) ||
                    !tableRevisions.TryGetValue(pair.Key, out revision))
                    continue;
                FlippableCover table = FindTable(pair.Key, pair.Value, 1);
                if (table == null || !table.IsFlipped || table.specRigidbody == null)
                    continue;
                Vector2 localPosition = TableWorldPosition(table);
                if ((localPosition - pair.Value).sqrMagnitude <= 0.04f)
                    continue;
                if (TablePushInReach(table, localPosition, clientPos))
                    SendTablePushReport(pair.Key, direction, revision, localPosition);
            }
        }

        /// <summary>
        /// Builds the 32-byte push report: magic at 0 to 3, type 124 at 4, 1 at 6, wire revision at
        /// 7, id at 8, revision at 12, x and y floats at 16 and 20, direction at 24, and 1 at 25.
        /// Every other byte stays zero. The sent revision is remembered as pending for the table.
        /// </summary>
        private void SendTablePushReport(int id, byte direction, uint revision, Vector2 position)
        {
            if (!HasManualPeer)
                return;
            byte[] report = new byte[32];
            Array.Copy(BitConverter.GetBytes(Magic), report, 4);
            report[4] = 124;
            report[6] = 1;
            report[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(id), 0, report, 8, 4);
            Array.Copy(BitConverter.GetBytes(revision), 0, report, 12, 4);
            Array.Copy(BitConverter.GetBytes(position.x), 0, report, 16, 4);
            Array.Copy(BitConverter.GetBytes(position.y), 0, report, 20, 4);
            report[24] = direction;
            report[25] = 1;
            tablePendingPushRevisions[id] = revision;
            SendWorldPacket(report, manualPeer);
        }

        /// <summary>
        /// Test entry point that only works for a client in a started session with a positive id.
        /// It skips the distance and reach checks that the periodic tick applies.
        /// </summary>
        public void ReportTablePushForTest(int id, Vector2 position)
        {
            if (!sessionStarted || !IsClient || id <= 0)
                return;
            byte direction;
            uint revision;
            if (!tableDirections.TryGetValue(id, out direction) ||
                !tableRevisions.TryGetValue(id, out revision))
                return;
            SendTablePushReport(id, direction, revision, position);
        }

        /// <summary>
        /// The host accepts a push only if every check passes: the exact size and header bytes, a
        /// positive id, a nonzero revision equal to the table's current one, finite coordinates, a
        /// flipped table near the reported spot facing the reported direction, and a sender slot
        /// with a known position in reach of the table. Any failure drops the report silently.
        /// </summary>
        private void HandleClientTablePush(byte[] packet, Peer connection)
        {
            if (packet.Length != 32 || packet[6] != 1 || packet[7] != WireRevision)
                return;
            int id = BitConverter.ToInt32(packet, 8);
            uint revision = BitConverter.ToUInt32(packet, 12);
            byte direction = packet[24];
            if (id <= 0 || revision == 0 || packet[25] != 1 || !IsEnvironmentDirection(direction))
                return;
            uint current;
            if (!tableRevisions.TryGetValue(id, out current) || revision != current)
                return;
            Vector2 remotePosition = new Vector2(BitConverter.ToSingle(packet, 16),
                                                 BitConverter.ToSingle(packet, 20));
            if (!IsFinite(remotePosition.x) || !IsFinite(remotePosition.y))
                return;
            FlippableCover table = FindTable(id, remotePosition, 3);
            if (table == null || !table.IsFlipped || table.specRigidbody == null)
                return;
            if ((byte)table.DirectionFlipped != direction)
                return;
            Peer owner;
            if (connection == null || !remotePlayers.TryGetValue(connection.assignedSlot, out owner) || !owner.hasPos ||
                !TablePushInReach(table, remotePosition, owner.netPos))
                return;
            // The position is saved first so that a move which throws leaves the table where it
            // was.
            Vector3 before = table.transform.position;
            try
            {
                // The replay flag stays raised only around the move and is always cleared in
                // finally, including on failure.
                replayingTableFlip = true;
                MoveTableToWorldPosition(table, remotePosition);
            }
            catch (Exception ex)
            {
                table.transform.position = before;
                EnvironmentLogThrottled("table-push-apply", "Table push apply failed: " + ex.Message);
                return;
            }
            finally
            {
                replayingTableFlip = false;
            }
            tablePushReports++;
            // The sender's slot is passed as the publish source, so the republished flip names the
            // client that pushed it.
            PublishTableFlip(table, (byte)connection.assignedSlot);
            EnvironmentLogThrottled("table-push-report", "Pushed table id=" + id + " accepted from slot " +
                                    connection.assignedSlot + " at " + remotePosition);
        }

        /// <summary>
        /// Client only. With onlyKind 0 every pending request is processed and unsent chest keys
        /// are cancelled first. A nonzero onlyKind limits work to requests whose packet byte 25
        /// matches. A classification of 2 expires the request, 1 resends it, and anything else
        /// leaves it waiting.
        /// </summary>
        private void TickEnvironmentRequests(byte onlyKind = 0)
        {
            if (!IsClient)
                return;
            float now = Time.unscaledTime;
            if (onlyKind == 0)
                CancelUnsentChestKeys(now);
            TickEnvironmentSends(onlyKind);
            // Expired keys are gathered in a separate list and removed after the loop, because a
            // dictionary cannot be changed while foreach is enumerating it.
            List<uint> expired = null;
            foreach (System.Collections.Generic.KeyValuePair<uint, ClientEnvironmentRequest> pair in pendingEnvironmentRequests)
            {
                ClientEnvironmentRequest request = pair.Value;
                if (onlyKind != 0 && request.packet[25] != onlyKind)
                    continue;
                int requestStepKind = ClassifyEnvironmentRequest(now, request.firstSentAt, request.nextRetryAt);
                if (requestStepKind == 2)
                {
                    if (expired == null)
                        expired = new List<uint>();
                    expired.Add(pair.Key);
                }
                else if (requestStepKind == 1)
                {
                    request.attempts++;
                    // After the increment, the delay is 0.35 × grace^(attempts − 1), capped at the
                    // grace time. With a grace of 2 seconds, successive retries wait 0.35, 0.7,
                    // 1.4, then 2 seconds.
                    float delay = Mathf.Min(CompanionProxyGraceSeconds,
                                            0.35f *
                                            Mathf.Pow(CompanionProxyGraceSeconds, request.attempts - 1));
                    request.nextRetryAt = now + delay;
                    environmentRequestRetries++;
                    ProfileRetry();
                    SendWorldPacket(request.packet, manualPeer);
                }
            }
            if (expired == null)
                return;
            for (int i = 0; i < expired.Count; i++)
            {
                // An expired request is settled with result 0. Kind 18 also completes its
                // big-shotgun transaction and NPC personal-variant packets complete theirs, so
                // whatever is waiting on the transaction does not hang.
                ClientEnvironmentRequest request = pendingEnvironmentRequests[expired[i]];
                pendingEnvironmentRequests.Remove(expired[i]);
                SettleChestKey(request.txn, 0);
                if (request.packet[25] == 18)
                    CompleteBigShotgun(request.txn, 0);
                if (IsNpcPersonalVariantPacket(request.packet))
                    CompleteNpcPersonalVariant(request.txn, 0);
                environmentRequestExpired++;
                EnvironmentLogThrottled("expired", "Environment request expired without a host response, id=" + request.id +
                                        " txn=" + request.txn + " attempts=" + request.attempts);
            }
        }
        /// <summary>
        /// Registries read by the probe's per-kind listing, which skips null or destroyed entries.
        /// </summary>
        private readonly List<MinorBreakable> minorList = new List<MinorBreakable>();
        private readonly List<MajorBreakable> majorList = new List<MajorBreakable>();
        private readonly List<BreakableObject> breakableList = new List<BreakableObject>();
        /// <summary>
        /// Scratch copy shared by the host and client push ticks so they can iterate while
        /// tableFlipPositions may change.
        /// </summary>
        private readonly List<System.Collections.Generic.KeyValuePair<int, Vector2>> tablePushScratch =
            new List<System.Collections.Generic.KeyValuePair<int, Vector2>>();

        /// <summary>
        /// Harmony postfix that runs on the host in a started session. For a MajorBreakable that is
        /// not destroyed, it republishes the current hit points as kind 2 without marking the
        /// object destroyed.
        /// </summary>
        public static void MajorDamagePostfix(MajorBreakable __instance)
        {
            EtgMultiplayerPlugin p = Instance;
            if (p == null || p.IsClient || !p.sessionStarted || __instance == null || __instance.IsDestroyed) return;
            p.PublishBreakable(__instance, 2, false, __instance.HitPoints);
        }

        /// <summary>
        /// Host only. NPC personal rewards and objects without a positive id are ignored. The first
        /// publish for an id creates its state. Every publish refreshes position, hit points and
        /// the coop-chest flag, raises the revision and broadcasts with status 1 once the object
        /// has ever been destroyed.
        /// </summary>
        private void PublishBreakable(Component component, byte kind, bool destroyed, float hitPoints)
        {
            if (component == null || !sessionStarted || IsClient || IsNpcPersonalReward(component)) return;
            int id = EnvironmentId(kind, component);
            if (id <= 0) return;
            EnvironmentState state;
            if (!environmentStates.TryGetValue(id, out state))
            {
                state = new EnvironmentState { id = id, kind = kind, position = component.transform.position };
                environmentStates[id] = state;
            }
            state.kind = kind;
            state.position = component.transform.position;
            state.hitPoints = hitPoints;
            Chest chest = component.GetComponent<Chest>();
            state.coopChest = chest != null && chest.overrideOpenAnimName == "coop_chest_open";
            // Destroyed is sticky: a later publish with destroyed false cannot clear it.
            state.destroyed |= destroyed;
            state.revision++;
            // Revision 0 is skipped on wraparound, because receivers such as the push handler
            // treat 0 as invalid.
            if (state.revision == 0) state.revision = 1;
            if (verboseLogs)
                LogBoth("Environment publish id=" + id + " kind=" + kind + " destroyed=" + destroyed +
                        " revision=" + state.revision + " pos=" + state.position);
            PublishEnvironmentState(state, state.destroyed ? (byte)1 : (byte)0);
        }

        /// <summary>
        /// Kind 16 is sent through the sell-pit snapshot path instead of a broadcast. The status
        /// and time are recorded either way.
        /// </summary>
        private void PublishEnvironmentState(EnvironmentState state, byte status, byte direction = 0)
        {
            byte[] packet = BuildEnvironmentStatePacket(state, status, direction);
            if (state.kind == 16)
                SendSellPitSnapshot(state, packet);
            else
                BroadcastWorldPacket(packet);
            state.lastStatus = status;
            state.lastPublished = Time.unscaledTime;
        }

        /// <summary>
        /// Builds a 40-byte state packet, or one of the boss-reward size when a reward chest is
        /// attached. The layout is magic, type 125 at 4, wire revision at 7, id, revision, x, y,
        /// status at 24, kind at 25, optional direction at 26, flag bits at 27 (coop 1, revival 2,
        /// truth 4, reward 8) and hit points at 28.
        /// </summary>
        private byte[] BuildEnvironmentStatePacket(EnvironmentState state, byte status, byte direction = 0)
        {
            ShrineChestResult reward = state.bossRewardChest;
            byte[] packet = new byte[reward == null ? 40 : BossRewardChestPacketSize];
            Array.Copy(BitConverter.GetBytes(Magic), packet, 4);
            packet[4] = 125;
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(state.id), 0, packet, 8, 4);
            Array.Copy(BitConverter.GetBytes(state.revision), 0, packet, 12, 4);
            Array.Copy(BitConverter.GetBytes(state.position.x), 0, packet, 16, 4);
            Array.Copy(BitConverter.GetBytes(state.position.y), 0, packet, 20, 4);
            packet[24] = status;
            packet[25] = state.kind;
            packet[27] =
                (byte)((state.coopChest ? 1 : 0) |
                       (state.chestRevival ? 2 : 0) |
                       (state.truthChest ? 4 : 0) |
                       (reward != null ? 8 : 0));
            Array.Copy(BitConverter.GetBytes(state.hitPoints), 0, packet, 28, 4);
            if (direction != 0)
                packet[26] = direction;
            // For a kind 5 packet with status 7, byte 26 carries the carry slot instead of any
            // direction, and the carry token goes at 32. For a kind 4 packet with status 2, the
            // table source goes at 32 instead.
            if (state.kind == 5 && status == 7)
            {
                packet[26] = state.chestCarrySlot;
                Array.Copy(BitConverter.GetBytes(state.chestCarryToken), 0, packet, 32, 4);
            }
            else if (state.kind == 4 && status == 2)
                BitConverter.GetBytes(state.tableSourceWire).CopyTo(packet, 32);
            // Reward fields follow the 40-byte base: prefab, loot kind, chest type and identifier
            // at 40 to 43, flags at 44 and z at 46.
            if (reward != null)
            {
                packet[40] = reward.prefab;
                packet[41] = reward.lootKind;
                packet[42] = reward.chestType;
                packet[43] = reward.identifier;
                BitConverter.GetBytes(reward.flags).CopyTo(packet, 44);
                BitConverter.GetBytes(reward.z).CopyTo(packet, 46);
            }
            return packet;
        }
    }
}
