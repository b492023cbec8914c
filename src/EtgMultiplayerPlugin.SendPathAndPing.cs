/*
 * Sends this plugin's outbound datagrams and measures round-trip time to each peer. Heartbeats
 * carry either a fresh millisecond stamp or an echo of the peer's stamp, and NoteHeartbeatPing
 * turns matching echoes into a smoothed per-peer RTT. Every 5 seconds the host builds a four-slot
 * ping table from those RTTs, stores it locally and flags it to ride on that batch's heartbeats,
 * which clients read back with NotePingReport. Single sends pass through RejectSendTo's gates,
 * then the transport, then CompleteSendTo's bookkeeping; broadcasts, batched sends and coalesced
 * state slices reuse the same gates and counters. Repeated local drops of reliable datagrams queue
 * a peer for ProcessTransportRecovery, and a native save-and-exit blocks all sends until the
 * deferred teardown runs.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using HarmonyLib;
using System.Linq;
using Dungeonator;
using System.Reflection.Emit;
using Steamworks;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        // Sends one heartbeat to every send target. The host also refreshes and publishes its ping table
        // on a fixed interval and flags it for inclusion in this batch.
        void SendHeartbeatBatch(Vector3 pos, byte flags, byte clipIdx, byte frameIdx, byte sprX)
        {
            gameplayHeartbeatTimer = 0f;
            // heartbeatAttempts counts batches, one per call, however many send targets there are.
            heartbeatAttempts++;
            // A client stamps its own floor; the host stamps its floor counter.
            ushort floor = (ushort)(IsClient ? myFloor : hostFloorCounter);
            // Only the host publishes. ClearPingSnapshot and InvalidatePingSlot zero
            // nextPingReportAt, so the next batch publishes at once. Example: a batch at 12.0s
            // publishes and schedules the next for 17.0s, and batches in between skip this block.
            if (!IsClient && Time.unscaledTime >= nextPingReportAt)
            {
                nextPingReportAt = Time.unscaledTime + 5f;
                // The host piggybacks every client's measured RTT on the outbound heartbeats of this batch.
                BuildPingTable();
                // The host stores its own snapshot with the same timestamp, so DisplayedPingMs
                // reads the same way on the host as on clients.
                PublishPingSnapshot(heartbeatPingTable, Time.unscaledTime);
                pingTableBroadcastDue = true;
            }
            // The finally clears the flag even if a send throws, so a later lone heartbeat, such
            // as one from PromptHeartbeatReply, never carries the table outside this batch.
            try
            {
                for (int i = 0; i < sendTargets.Count; i++)
                    SendHeartbeatTo(sendTargets[i], mySlot, pos, flags, clipIdx, frameIdx, sprX, floor);
            }
            finally
            {
                pingTableBroadcastDue = false;
            }
        }

        // A heartbeat carries a fresh ping stamp when one is due, or echoes the peer's stamp back when
        // `echo` is non-zero. The ping table rides along while a broadcast is due.
        void SendHeartbeatTo(PeerHandle to, byte slot, Vector3 pos, byte flags, byte anim, byte frameIdx, byte sprX, ushort floor, uint echo = 0)
        {
            Peer peer;
            peers.TryGetValue(to, out peer);
            // Each known peer keeps its own 45-byte buffer, and all unknown handles share one
            // fallback buffer. The buffer is reused and overwritten on every call.
            byte[] pkt = peer != null ? peer.heartbeatPacket : heartbeatFallbackPacket;
            if (pkt == null)
            {
                pkt = new byte[45];
                if (peer != null) peer.heartbeatPacket = pkt;
                else heartbeatFallbackPacket = pkt;
            }
            uint pingStamp = 0;
            // Echo replies never carry a new stamp, and unknown peers are never stamped because
            // there would be nowhere to record the stamp. nextPingAt limits stamps to one per
            // second per peer.
            if (echo == 0 && peer != null && Time.unscaledTime >= peer.nextPingAt)
            {
                uint now = NowStampMs();
                // The uint subtraction stays correct when the millisecond clock wraps. Example:
                // lastSentStamp 4294967000 and now 200 give a difference of 496.
                if (peer.lastSentStamp == 0 || (float)(now - peer.lastSentStamp) >= RttStaleMs)
                {
                    // An unanswered stamp is aged out so it cannot shut off RTT measurement.
                    pingStamp = now;
                }
            }
            // reportPresent is 1 only inside a SendHeartbeatBatch that refreshed the table. The
            // table array is passed on every call whatever the flag says.
            byte reportPresent = pingTableBroadcastDue ? (byte)1 : (byte)0;
            // datagramsSentTo is the count before this send, because CompleteSendTo increments it
            // only after the transport accepts the packet.
            FillHeartbeatPacket(pkt, slot, pos, flags, anim, frameIdx, sprX, floor,
                (uint)(peer != null ? peer.datagramsSentTo : 0), pingStamp, echo,
                reportPresent, heartbeatPingTable);
            SendResult sent = SendTo(pkt, to);
            // The stamp is recorded only when the transport accepted the packet. After a failed
            // send nextPingAt is unchanged, so the next heartbeat tries again. peer is non-null
            // here because pingStamp is only set when a peer exists.
            if (pingStamp != 0 && (sent == SendResult.Sent || sent == SendResult.BufferConsumed))
            {
                peer.lastSentStamp = pingStamp;
                peer.nextPingAt = Time.unscaledTime + 1f;
            }
        }

        // Records what an inbound heartbeat told us and grades any echo of our own stamp. A timestamp
        // that isn't the one we last sent isn't graded.
        void NoteHeartbeatPing(Peer peer, uint stamp, uint echo, uint now)
        {
            if (peer == null) return;
            // PromptHeartbeatReply echoes the stamp saved here. A zero stamp overwrites it, so no
            // reply is prompted for that heartbeat.
            peer.lastPeerStamp = stamp;
            if (echo == 0) return;
            // A miss is counted for any echo that doesn't match the outstanding stamp. That
            // includes a second echo of a stamp already graded, because grading resets
            // lastSentStamp to 0, and an echo of a stamp that aging out has replaced.
            if (peer.lastSentStamp == 0 || echo != peer.lastSentStamp)
            {
                peer.rttEchoMisses++;
                return;
            }
            // Clearing the outstanding stamp makes a duplicate echo count as a miss instead of a
            // second sample. It also lets SendHeartbeatTo stamp again on its one-second schedule.
            peer.lastSentStamp = 0;
            float sample = (float)(now - echo);
            // An over-age sample is discarded, but its stamp has already been consumed above.
            if (sample > RttStaleMs) return;
            // A stale or absent sample restarts the average, so a new RTT is not averaged against an old value.
            peer.rttMs = peer.rttMs < 0f || Time.unscaledTime - peer.lastRttSampleAt > 15f
                ? sample : peer.rttMs + (sample - peer.rttMs) * 0.3f;
            peer.lastRttSampleAt = Time.unscaledTime;
        }

        // One reply to the peer that carries its last stamp back as the echo.
        void PromptHeartbeatReply(PeerHandle to, Peer peer)
        {
            // With no pending peer stamp there is nothing to echo. The reply carries a zero
            // position and zero flags, animation and sprite bytes.
            if (peer == null || peer.lastPeerStamp == 0) return;
            SendHeartbeatTo(to, mySlot, Vector3.zero, 0, 0, 0, 0,
                (ushort)(IsClient ? myFloor : hostFloorCounter), peer.lastPeerStamp);
            // Cleared after one reply, so each received stamp is echoed at most once through this
            // path.
            peer.lastPeerStamp = 0;
        }

        // Every slot starts unmeasured; each peer with a fresh RTT sample fills its assigned slot 1..3.
        void BuildPingTable()
        {
            // The loop only fills assigned slots 1..3, so slot 0 always stays unmeasured in the
            // table built here.
            heartbeatPingTable[0] = TrapOwnerFamily;
            for (int s = 1; s < 4; s++) heartbeatPingTable[s] = TrapOwnerFamily;
            foreach (KeyValuePair<PeerHandle, Peer> kv in peers)
            {
                Peer p = kv.Value;
                if (p == null || p.assignedSlot <= 0 || p.assignedSlot > 3) continue;
                // This uses the same 15-second freshness as NoteHeartbeatPing and DisplayedPingMs,
                // so an older RTT is published as unmeasured.
                if (p.rttMs < 0f || Time.unscaledTime - p.lastRttSampleAt > 15f) continue;
                // The RTT is rounded and clamped to 0..60000 to fit a ushort. Example: 87.6 ms
                // becomes 88.
                heartbeatPingTable[p.assignedSlot] = (ushort)Mathf.Clamp(Mathf.RoundToInt(p.rttMs), 0, 60000);
            }
        }

        // Diagnostic only: each peer's slot, RTT, stamps and echo misses.
        internal string PingChainProbe()
        {
            // Each peer appends slot:rtt/lastSent/lastPeer/misses. Example: "chain[1:88/0/12345/2
            // ]". An unmeasured RTT prints as -1.
            string s = "chain[";
            foreach (KeyValuePair<PeerHandle, Peer> kv in peers)
            {
                Peer p = kv.Value;
                if (p != null) s += p.assignedSlot + ":" + Mathf.RoundToInt(p.rttMs) + "/" + p.lastSentStamp + "/" + p.lastPeerStamp + "/" + p.rttEchoMisses + " ";
            }
            return s + "]";
        }

        // The round trip this end measured against `slot`'s player, in milliseconds, or -1 with no player
        // in that slot.
        internal float LocalPingMs(int slot)
        {
            // Slot 0 always gives -1 here. The first peer holding the slot wins, and its rttMs is
            // returned as is: it can be -1 if never measured, and no 15-second freshness check
            // applies, unlike DisplayedPingMs.
            if (slot <= 0 || slot > 3) return -1f;
            foreach (KeyValuePair<PeerHandle, Peer> kv in peers)
            {
                Peer p = kv.Value;
                if (p == null || p.assignedSlot != slot) continue;
                return p.rttMs;
            }
            return -1f;
        }

        // The reported ping for a slot, or -1 when it is unmeasured or too old.
        internal float DisplayedPingMs(int slot)
        {
            // Unlike LocalPingMs, slot 0 is accepted here. The 15-second age is counted from the
            // time the snapshot was stored, not from when the RTT was sampled.
            if (slot < 0 || slot > 3 || reportedPingMs[slot] < 0f) return -1f;
            if (UnityEngine.Time.unscaledTime - reportedPingAt[slot] > 15f) return -1f;
            return reportedPingMs[slot];
        }

        /// <summary>
        /// Stores all four entries with one shared timestamp. The table must have at least four
        /// entries.
        /// </summary>
        void PublishPingSnapshot(ushort[] table, float now)
        {
            for (int i = 0; i < 4; i++)
                StorePingSnapshotSlot(i, table[i], now);
            if (verboseLogs) LogBoth("PING-PUBLISH table=" + PingTableText(table));
        }

        /// <summary>
        /// Sentinel entries print as "--". Example: "--/88/--/120".
        /// </summary>
        static string PingTableText(ushort[] table)
        {
            return (table[0] == TrapOwnerFamily ? "--" : table[0].ToString()) + "/" +
                   (table[1] == TrapOwnerFamily ? "--" : table[1].ToString()) + "/" +
                   (table[2] == TrapOwnerFamily ? "--" : table[2].ToString()) + "/" +
                   (table[3] == TrapOwnerFamily ? "--" : table[3].ToString());
        }

        void StorePingSnapshotSlot(int index, ushort value, float now)
        {
            // Only the TrapOwnerFamily sentinel maps to -1. Any other value, zero included, is
            // kept as milliseconds.
            reportedPingMs[index] = value == TrapOwnerFamily ? -1f : value;
            reportedPingAt[index] = now;
        }

        // Forgets every reported ping and makes the host republish on its next heartbeat.
        void ClearPingSnapshot()
        {
            for (int i = 0; i < 4; i++)
            {
                reportedPingMs[i] = -1f;
                reportedPingAt[i] = 0f;
            }
            // With nextPingReportAt zeroed, the host's next SendHeartbeatBatch rebuilds and
            // rebroadcasts the table. A client never reads this field in SendHeartbeatBatch.
            nextPingReportAt = 0f;
        }

        // Only that slot is returned to unmeasured; no neighbouring estimate changes.
        void InvalidatePingSlot(int slot)
        {
            // Slot 0 is valid here, and out-of-range slots are ignored. Zeroing nextPingReportAt
            // forces the host to republish on its next batch.
            if (slot < 0 || slot > 3) return;
            reportedPingMs[slot] = -1f;
            reportedPingAt[slot] = 0f;
            nextPingReportAt = 0f;
        }

        // A client's read of the host's table. An unmeasured slot is stored as -1, never zero.
        void NotePingReport(byte[] data, int offset)
        {
            // Only clients apply a received table; the host's own snapshot comes from
            // BuildPingTable.
            if (!IsClient) return;
            // Nine bytes are needed from offset: one flag byte, then four 16-bit entries.
            if (data == null || data.Length < offset + 9) return;
            // With bit 0 clear, no table is present and the stored snapshot is left as it was.
            if ((data[offset] & 1) == 0) return;
            float now = Time.unscaledTime;
            for (int i = 0; i < 4; i++)
            {
                // BitConverter reads in the machine's byte order. Entry i sits at offset + 1 + 2i,
                // so entry 3 is at offset + 7.
                ushort v = BitConverter.ToUInt16(data, offset + 1 + i * 2);
                // The scratch copy exists only so the verbose log can print the received table.
                pingRecvScratch[i] = v;
                StorePingSnapshotSlot(i, v, now);
            }
            if (verboseLogs) LogBoth("PING-RECV table=" + PingTableText(pingRecvScratch));
        }

        void ResetLocalSessionState()
        {
            // Clears queued coalesced state before the peers it was addressed to are cleared
            // further down. Then per-feature session state, enemies, floors, peers, identity and
            // progress are reset in turn, and the link is set back to idle.
            stateCoalescer.Clear();
            personalGunSelectSources.Clear();
            RetireSessionRecovery();
            ClearHostChestCarries();
            CloseCrestConversation(crestConversation);
            TickNpcResponses(true);
            TickNpcConversationLocks(true);
            ResetNpcContributions();
            ResetNpcGunActions();
            ResetNpcShopRecovery();
            ResetNpcWinchesterGames();
            ResetCombatSession();
            ClearEnemies();
            ResetFloorDescriptors();
            ResetSequentialPastQueue();
            ClearPeerState();
            ClearManualPeer();
            wireSessionId = Guid.Empty;
            ResetIdentityAnnouncements();
            hosting = false;
            sessionStarted = false;
            sessionEpoch = 0;
            OnCultistSessionLeftInFoyer();
            ResetIncomeState();
            ResetHeartStorageSession();
            RefreshHuntProgressRun();
            RefreshEnemyKillProgressRun();
            RefreshBossFlagProgressRun();
            // Both floor counters return to 0, so heartbeats sent after a reset stamp floor 0.
            hostFloorCounter = myFloor = 0;
            pendingStartSeen = false;
            followLoadTimer = startLoadTimer = -1f;
            // A listen failure seen earlier survives the reset as ListenFailed instead of showing
            // as Idle.
            link = listenFailed ? LinkState.ListenFailed : LinkState.Idle;
            localSessionLeftNatively = false;
            nativeSessionExitTeardownPending = false;
        }

        // Native Esc menu → Save and Quit: fires once for the whole in-multiplayer run. The peer is notified
        // (host: everyone; client: its host) while transport stays up; local session state tears down in
        // TickNativeSessionExitTeardown once the level has finished loading.
        internal void TickNativeSessionExit()
        {
            // localSessionLeftNatively makes this run once; ResetLocalSessionState clears it
            // again.
            if (localSessionLeftNatively) return;
            if (!GameManager.HasInstance || !GameManager.IsReturningToBreach) return;
            // With no started session, no hosting and no manual peer, there is nobody to notify.
            if (!sessionStarted && !hosting && !HasManualPeer) return;
            // The recovery flush runs before the leave is sent. A failure is only logged, and the
            // exit goes ahead.
            if (!FlushRecoveryWrites(true, true))
                LogBoth("Recovery save-and-exit flush incomplete; previous durable state retained.");

            // TickNativeSessionExitTeardown polls this flag to run the deferred teardown.
            nativeSessionExitTeardownPending = true;
            byte[] leave = BuildPacket(126, 0, Vector3.zero);
            if (IsClient)
            {
                int n = 0;
                // Lossy unordered UDP, so the leave is sent several times.
                if (HasManualPeer) { for (int k = 0; k < 3; k++) { SendTo(leave, manualPeer); n++; } }
                // Set only after the leave sends, because RejectSendTo refuses every send once
                // this is true.
                localSessionLeftNatively = true;
                LogBoth("Native save-and-exit (IsReturningToBreach): told the host we left (sends=" + n + "); sends stop here.");
            }
            else
            {
                int n = 0;
                foreach (KeyValuePair<PeerHandle, Peer> kv in peers)
                {
                    // Only peers with a slot and a valid handle are told. n counts peers, and each
                    // peer gets three datagrams.
                    if (kv.Value.assignedSlot <= 0 || !kv.Value.handle.IsValid) continue;
                    for (int k = 0; k < 3; k++) SendTo(leave, kv.Key);
                    n++;
                }
                LogBoth("Native save-and-exit (IsReturningToBreach): session ended, MsgLeaveSession to " + n + " peer(s) x3; sends stop here.");
                localSessionLeftNatively = true;
            }
        }

        void TickNativeSessionExitTeardown()
        {
            if (!nativeSessionExitTeardownPending) return;
            var gm = GameManager.HasInstance ? GameManager.Instance : null;
            // Teardown waits while a level loads or a dungeon generates. Without a GameManager it
            // runs at once.
            if (gm != null && (gm.IsLoadingLevel || Dungeon.IsGenerating)) return;
            // Cleared before the work starts, so the teardown runs only once per exit.
            nativeSessionExitTeardownPending = false;
            LogBoth("Native save-and-exit: releasing multiplayer session state.");
            DumpFrameSeries();
            ReleaseRecoveryProtection();
            ResetLocalSessionState();
            // Also leave the Steam session, not just the local peer state.
            SteamSessionTeardown("native-save-exit");
            // Clears the link error left by the teardown.
            linkError = "";
        }

        SendResult SendTo(byte[] pkt, PeerHandle to)
        {
            return TrySendTo(pkt, to);
        }

        SendResult TrySendTo(byte[] pkt, PeerHandle to)
        {
            TransportSendPolicy policy;
            // null means every gate passed and policy is filled. A value is the final result,
            // returned without touching the transport or CompleteSendTo.
            SendResult? rejected = RejectSendTo(pkt, to, out policy);
            if (rejected.HasValue) return rejected.Value;
            // Always sends the whole packet from offset 0.
            SendResult result = activeTransport.TrySend(to, policy, pkt, 0, pkt.Length);
            return CompleteSendTo(pkt, to, policy, result);
        }

        SendResult? RejectSendTo(byte[] pkt, PeerHandle to, out TransportSendPolicy policy)
        {
            policy = default(TransportSendPolicy);
            // After a native save-and-exit, every further send is suppressed until the deferred teardown runs.
            if (localSessionLeftNatively)
            {
                // Blocked sends after a native leave have their own counter and are not counted in
                // sendAttempts.
                nativeLeaveSendsBlocked++;
                return SendResult.NotConnected;
            }
            // sendAttempts counts only sends that got past the native-leave gate.
            sendAttempts++;
            Peer recoveryPeer;
            if (peers.TryGetValue(to, out recoveryPeer) && recoveryPeer != null && recoveryPeer.transportRecoveryPending)
            {
                // Nothing more goes to a peer whose transport recovery is pending.
                sendNotConnected++;
                return SendResult.NotConnected;
            }
            // The log lines in this method and in CompleteSendTo read pkt[4], so anything shorter
            // than 5 bytes is rejected first.
            if (pkt == null || pkt.Length < 5)
            {
                sendInvalidPackets++;
                // Logs the first rejection and then every 500th (1, 500, 1000, …) to keep the log
                // bounded.
                if (sendInvalidPackets == 1 || sendInvalidPackets % 500 == 0)
                    LogBoth("SEND REJECTED type=<none> len=" + (pkt == null ? 0 : pkt.Length) +
                        " result=" + SendResult.InvalidPacket + " rejected=" + sendInvalidPackets);
                return SendResult.InvalidPacket;
            }
            // No transport to receive the packet is a failed send.
            if (activeTransport == null || !to.IsValid)
            {
                sendErrors++;
                packetsOutDroppedNoTransport++;
                return SendResult.NotConnected;
            }
            TransportOpcodePolicy opcodePolicy;
            // Unlike ChannelIdOf, which falls back to a live channel, an opcode without a policy
            // is refused here.
            if (!EtgMultiplayerTransportPolicy.TryGet(InnerTypeOf(pkt), out opcodePolicy))
            {
                // A packet kind without a transport policy is not sent.
                sendUnknownOpcodes++;
                if (sendUnknownOpcodes == 1 || sendUnknownOpcodes % 500 == 0)
                    LogBoth("SEND REJECTED type=0x" + pkt[4].ToString("X2") + " len=" + pkt.Length +
                        " result=" + SendResult.InvalidPacket + " unknownOpcodes=" + sendUnknownOpcodes);
                return SendResult.InvalidPacket;
            }
            policy.Channel = opcodePolicy.Channel;
            policy.Delivery = opcodePolicy.Delivery;
            // Only the Bulk channel checks for congestion. A transport without
            // IPeerCongestionProbe never pauses bulk traffic.
            if (policy.Channel == ChannelId.Bulk)
            {
                IPeerCongestionProbe congestionProbe = activeTransport as IPeerCongestionProbe;
                bool saturated = congestionProbe != null && congestionProbe.IsPeerCongested(to);
                if (saturated)
                {
                    // Bulk traffic yields while the peer is congested.
                    sendBulkPaused++;
                    if (sendBulkPaused == 1 || sendBulkPaused % 500 == 0)
                        LogBoth("BULK PAUSED by peer congestion: type=0x" + pkt[4].ToString("X2") + " len=" + pkt.Length +
                            " paused=" + sendBulkPaused + " peer=" + to.id +
                            " sdk=1");
                    // This WouldBlock returns before CompleteSendTo, so it is counted in
                    // sendBulkPaused and not in sendWouldBlock.
                    return SendResult.WouldBlock;
                }
            }
            return null;
        }

        SendResult CompleteSendTo(byte[] pkt, PeerHandle to, TransportSendPolicy policy, SendResult result)
        {
            // NotAttempted is neither a success nor a failure: no peer state and no error counter
            // changes.
            if (result == SendResult.NotAttempted)
            {
                sendNotAttempted++;
                return result;
            }
            if (result == SendResult.Sent || result == SendResult.BufferConsumed)
            {
                // Only accepted sends update the peer's last transmit time, its trace and its
                // datagram count.
                packetsOut++;
                Peer txPeer;
                if (peers.TryGetValue(to, out txPeer) && txPeer != null)
                {
                    txPeer.lastTxAt = Time.unscaledTime;
                    NotePeerTrace(txPeer, pkt[4], (byte)policy.Channel, true);
                    // Stops at uint.MaxValue instead of wrapping; this count is stamped into
                    // outgoing heartbeats.
                    if (txPeer.datagramsSentTo != uint.MaxValue)
                        txPeer.datagramsSentTo++;
                }
                ProfileSend(pkt.Length);
                return result;
            }
            // Expected outcomes get their own counters and don't count as errors. WouldBlock and
            // Dropped on the State channel also record backpressure time.
            if (result == SendResult.NotConnected || result == SendResult.WouldBlock || result == SendResult.InvalidPacket || result == SendResult.Dropped)
            {
                if (result == SendResult.NotConnected) sendNotConnected++;
                else if (result == SendResult.WouldBlock)
                {
                    sendWouldBlock++;
                    if (policy.Channel == ChannelId.State) lastStateBackpressureAt = Time.unscaledTime;
                }
                else if (result == SendResult.InvalidPacket) sendInvalidPackets++;
                else
                {
                    sendDropped++;
                    if (policy.Channel == ChannelId.State) lastStateBackpressureAt = Time.unscaledTime;
                }
                if (result == SendResult.InvalidPacket && (sendInvalidPackets == 1 || sendInvalidPackets % 500 == 0))
                    LogBoth("SEND REJECTED type=0x" + pkt[4].ToString("X2") + " len=" + pkt.Length +
                        " result=" + result + " rejected=" + sendInvalidPackets);
                return result;
            }
            // Any other result counts as an error, logged on the first and every 500th occurrence.
            sendErrors++;
            if (sendErrors == 1 || sendErrors % 500 == 0)
                LogBoth("SEND FAILED type=0x" + pkt[4].ToString("X2") + " len=" + pkt.Length + " result=" + result + " errors=" + sendErrors);
            return result;
        }

        TransportSendPolicy TransportPolicyFor(byte[] pkt)
        {
            // Delivery here comes from the channel's Steam reliability (Reliable gives Ordered,
            // anything else Realtime), not from the opcode policy's Delivery that RejectSendTo
            // uses.
            TransportSendPolicy policy = new TransportSendPolicy();
            policy.Channel = ChannelIdOf(pkt);
            // Delivery follows the Steam reliability of the channel.
            policy.Delivery = SteamTransportPolicy.ReliabilityFor(policy.Channel) ==
                              SteamReliability.Reliable ? DeliveryKind.Ordered : DeliveryKind.Realtime;
            return policy;
        }

        // Malformed packets map to the Control channel; otherwise the opcode's policy decides, falling back
        // to the live channel for the opcode.
        ChannelId ChannelIdOf(byte[] pkt)
        {
            // Packets too short to carry a type byte map to Control.
            if (pkt == null || pkt.Length < 5) return ChannelId.Control;
            byte inner = InnerTypeOf(pkt);
            TransportOpcodePolicy policy;
            if (EtgMultiplayerTransportPolicy.TryGet(inner, out policy)) return policy.Channel;
            return EtgMultiplayerTransportPolicy.LiveChannelFor(inner);
        }

        // A peer awaiting transport recovery is never sendable; otherwise the transport's connection probe
        // decides when it has one.
        bool PeerSendable(PeerHandle peer)
        {
            Peer peerState;
            // A pending transport recovery overrides whatever the connection probe would say.
            if (peers.TryGetValue(peer, out peerState) && peerState != null && peerState.transportRecoveryPending)
                return false;
            IPeerConnectionProbe probe = activeTransport as IPeerConnectionProbe;
            // A transport without IPeerConnectionProbe is treated as always connected.
            if (probe == null) return true;
            return probe.IsPeerConnected(peer);
        }

        void NoteUntoleratedDrop(Peer peer, byte opcode, string where)
        {
            // The global counter counts every drop, even for a null peer or one already pending
            // recovery.
            untoleratedDrops++;
            if (peer == null || peer.transportRecoveryPending) return;
            // The per-peer count stops at uint.MaxValue instead of wrapping.
            if (peer.untoleratedDrops != uint.MaxValue) peer.untoleratedDrops++;
            long dropped = peer.untoleratedDrops;
            // Example: a peer's drops are logged at counts 1, 16 and 32, and at 32 the peer is
            // escalated below.
            if (dropped == 1 || dropped % 16 == 0)
                LogBoth("Local drop of a reliable datagram: where=" + where + " type=0x" + opcode.ToString("X2") +
                    " peer=" + peer.handle.id + " dropped=" + dropped + " total=" + untoleratedDrops);
            if (dropped < 32) return;
            // The counter restarts at 0, and the peer is queued in pendingTransportRecovery for
            // ProcessTransportRecovery to handle.
            peer.untoleratedDrops = 0;
            untoleratedDropEscalations++;
            LogBoth("Local reliable drops exceeded the limit: where=" + where + " peer=" + peer.handle.id +
                " limit=" + UntoleratedDropLimit + " escalations=" + untoleratedDropEscalations);
            peer.transportRecoveryPending = true;
            pendingTransportRecovery[peer.handle] = peer;
        }

        void ProcessTransportRecovery()
        {
            if (pendingTransportRecovery.Count == 0) return;
            // Sweep a snapshot, each time checking identity against the live peer table.
            List<KeyValuePair<PeerHandle, Peer>> snapshot = new List<KeyValuePair<PeerHandle, Peer>>(pendingTransportRecovery);
            // The sweep walks a copied list and the queue is cleared first, so entries added
            // during the sweep wait for the next call.
            pendingTransportRecovery.Clear();
            for (int i = 0; i < snapshot.Count; i++)
            {
                PeerHandle handle = snapshot[i].Key;
                Peer peer = snapshot[i].Value;
                Peer live;
                // Skips a peer that has been removed, or replaced by a different object under the
                // same handle, since it was queued.
                if (!peers.TryGetValue(handle, out live) || !object.ReferenceEquals(live, peer) || !live.handle.Equals(handle)) continue;
                // The peer is removed and its deferred packets dropped before the transport
                // connection is closed with ProtocolError.
                RemovePeerAndRetire(handle);
                DropDeferredPacketsFrom(handle);
                if (activeTransport != null) activeTransport.Close(handle, DisconnectReason.ProtocolError);
                if (IsClient)
                {
                    DiscardConnectionWork(peer);
                    // On UDP the client re-targets its manual peer at the same endpoint, so
                    // reconnecting goes back to the same host.
                    if (activeTransportKind == TransportKind.Udp) SetManualPeer(udpTransport.HandleFor(handle.endpoint));
                    if (steamLobby != null) steamLobby.NoteSessionFailure("reliable-overflow");
                    // The client returns to Connecting with the link error cleared.
                    sinceLastRx = 8f;
                    link = LinkState.Connecting;
                    linkError = "";
                }
                else if (!TryHoldLobbySeat(handle, peer))
                {
                    DropConnection(handle, peer, "reliable-overflow");
                }
            }
        }

        void BroadcastPacket(byte[] pkt)
        {
            if (!TransportReady) return;
            if (IsClient)
            {
                // A client broadcast goes only to its host. A send the host can't take is skipped
                // without a drop being noted.
                if (HasManualPeer && PeerSendable(manualPeer)) SendTo(pkt, manualPeer);
                return;
            }
            // Batching is used only with more than one peer and a transport that implements
            // IReadySendBatch.
            IReadySendBatch readyBatch = peers.Count > 1 ? activeTransport as IReadySendBatch : null;
            // Control traffic is never batched.
            if (readyBatch != null && ChannelIdOf(pkt) == ChannelId.Control)
                readyBatch = null;
            int readyCount = 0;
            byte[] transmogrifyWithoutVfx = null;
            foreach (KeyValuePair<PeerHandle, Peer> kv in peers)
            {
                // A peer gets the packet only if it holds a slot, was heard within the last 8
                // seconds and is sendable.
                if (kv.Value.assignedSlot > 0 && kv.Value.lastRx < 8f && PeerSendable(kv.Key))
                {
                    broadcastPeerSends++;
                    byte[] target = pkt;
                    // A client without relay support gets a copy of the transmogrify packet without its VFX.
                    bool peerCanRelayPoof = kv.Value.stablePoof;
                    // The test looks at inner type 15, a length of at least 61, byte 40 equal to
                    // 31 and bit 3 of byte 41. The stripped copy is built once per broadcast and
                    // shared by every peer that needs it.
                    if (!peerCanRelayPoof && pkt[4] == 15 && pkt.Length >= 61 &&
                        pkt[40] == 31 && (pkt[41] & 8) != 0)
                    {
                        if (transmogrifyWithoutVfx == null)
                            transmogrifyWithoutVfx = EnemyTransmogrifyWire.WithoutRegisteredVfx(pkt);
                        target = transmogrifyWithoutVfx;
                    }
                    if (readyBatch == null)
                    {
                        SendTo(target, kv.Key);
                    }
                    else
                    {
                        TransportSendPolicy policy;
                        // In batch mode a rejected peer is skipped. RejectSendTo has already
                        // updated its counters.
                        if (RejectSendTo(target, kv.Key, out policy).HasValue) continue;
                        // broadcastSends must have room for every eligible peer.
                        broadcastSends[readyCount++] = new SteamSocketSend { Peer = kv.Key, Policy = policy, Buffer = target, Count = target.Length };
                    }
                }
                else
                {
                    broadcastPeerSkips++;
                    // A datagram that cannot be sent to an attached peer counts as a drop unless it is loss-tolerant.
                    if (kv.Value.assignedSlot > 0 && kv.Value.lastRx < 8f &&
                        pkt != null && pkt.Length >= 8)
                    {
                        byte opcode = InnerTypeOf(pkt);
                        if (!EtgMultiplayerTransportPolicy.IsLossTolerant(opcode))
                            NoteUntoleratedDrop(kv.Value, opcode, "broadcast-gate");
                    }
                    // Only the first skipped type-16 broadcast is logged.
                    if (!broadcastSkipLogged && pkt[4] == 16)
                    {
                        broadcastSkipLogged = true;
                        LogBoth("BROADCAST SKIPPED 0x10 slot=" + kv.Value.assignedSlot + " lastRx=" +
                            kv.Value.lastRx.ToString("0.0") + "s peers=" + peers.Count);
                    }
                }
            }
            // Submitted once after the loop. continueSkipped is false, so NotAttempted items are
            // counted but not retried one by one.
            if (readyCount > 0) SubmitReadySends(readyBatch, broadcastSends, readyCount, false);
        }

        void SubmitReadySends(IReadySendBatch batch, SteamSocketSend[] sends, int count, bool continueSkipped)
        {
            // After the batch call, each item is retried alone only when continueSkipped is set
            // and it came back NotAttempted. Every item then goes through CompleteSendTo, and the
            // finally clears the array so it holds no buffers between calls.
            try
            {
                batch.TrySendBatch(sends, count);
                for (int i = 0; i < count; i++)
                {
                    SteamSocketSend send = sends[i];
                    if (continueSkipped && send.Result == SendResult.NotAttempted)
                    {
                        sendNotAttempted++;
                        send.Result = activeTransport.TrySend(send.Peer, send.Policy, send.Buffer, send.Offset, send.Count);
                    }
                    CompleteSendTo(send.Buffer, send.Peer, send.Policy, send.Result);
                }
            }
            finally { System.Array.Clear(sends, 0, count); }
        }

        bool TryCoalesceWorldBroadcast(byte[] inner)
        {
            // false tells the caller the packet wasn't taken for coalescing and must be sent some
            // other way.
            if (localSessionLeftNatively || !TransportReady || inner == null) return false;
            if (!StateFrameCoalesceWire.IsEligible(inner, 0, inner.Length)) return false;

            EnsureCoalesceDelegates();
            ushort floor = (ushort)(IsClient ? myFloor : hostFloorCounter);
            uint defaultOriginBinding = LocalOriginBinding();
            if (IsClient)
            {
                // A client with no sendable host returns true, so the packet counts as handled and
                // is dropped.
                if (!HasManualPeer || !PeerSendable(manualPeer)) return true;
                return stateCoalescer.TryEnqueue(
                    manualPeer, inner, 0, inner.Length, floor, sessionEpoch, wireSessionId, defaultOriginBinding,
                    cachedCoalesceSingleSend);
            }
            bool fit = true;
            foreach (KeyValuePair<PeerHandle, Peer> kv in peers)
            {
                if (kv.Value.assignedSlot > 0 && kv.Value.lastRx < 8f && PeerSendable(kv.Key))
                {
                    broadcastPeerSends++;
                    if (!stateCoalescer.TryEnqueue(
                            kv.Key, inner, 0, inner.Length, floor, sessionEpoch, wireSessionId,
                            defaultOriginBinding, cachedCoalesceSingleSend))
                    {
                        // A peer whose coalesce queue can't take the packet gets it wrapped and
                        // sent on its own right away.
                        fit = false;
                        byte[] wire = WrapWorldPacket(inner, false);
                        if (wire != null) SendTo(wire, kv.Key);
                    }
                }
                else
                {
                    broadcastPeerSkips++;
                }
            }
            return fit || peers.Count > 0;
        }

        bool TryCoalesceWorldSend(byte[] inner, PeerHandle target)
        {
            // Enqueues for a single peer; a full queue returns false for the caller to handle.
            if (localSessionLeftNatively || !TransportReady || inner == null || !target.IsValid) return false;
            if (!StateFrameCoalesceWire.IsEligible(inner, 0, inner.Length)) return false;
            EnsureCoalesceDelegates();
            ushort floor = (ushort)(IsClient ? myFloor : hostFloorCounter);
            return stateCoalescer.TryEnqueue(
                target, inner, 0, inner.Length, floor, sessionEpoch, wireSessionId, LocalOriginBinding(),
                cachedCoalesceSingleSend);
        }

        void FlushStateCoalescer()
        {
            // When nothing can be sent, queued slices are discarded instead of held for later.
            if (localSessionLeftNatively || !TransportReady) { stateCoalescer.Clear(); return; }
            EnsureCoalesceDelegates();
            IReadySendBatch batch = activeTransport as IReadySendBatch;
            stateCoalescer.FlushFrame(cachedCoalesceSingleSend, batch, cachedCoalesceBatchComplete);
        }

        void EnsureCoalesceDelegates()
        {
            // Caching the delegates avoids building new delegate objects on every enqueue and
            // flush.
            if (cachedCoalesceSingleSend == null) cachedCoalesceSingleSend = SendCoalescedSliceTo;
            if (cachedCoalesceBatchComplete == null) cachedCoalesceBatchComplete = CompleteCoalescedBatchItem;
        }

        SendResult SendCoalescedSliceTo(
            PeerHandle to, TransportSendPolicy policy, byte[] buffer, int offset, int count)
        {
            // Repeats RejectSendTo's native-leave, recovery and transport gates, but not its
            // length or opcode-policy checks, since the coalescer supplies the policy.
            if (localSessionLeftNatively) { nativeLeaveSendsBlocked++; return SendResult.NotConnected; }
            sendAttempts++;
            Peer peer;
            if (peers.TryGetValue(to, out peer) && peer != null && peer.transportRecoveryPending)
            { sendNotConnected++; return SendResult.NotConnected; }
            if (activeTransport == null || !to.IsValid)
            {
                sendErrors++;
                packetsOutDroppedNoTransport++;
                return SendResult.NotConnected;
            }
            SendResult result = activeTransport.TrySend(to, policy, buffer, offset, count);
            return CompleteCoalescedSliceSend(buffer, offset, count, to, policy, result);
        }

        void CompleteCoalescedBatchItem(
            PeerHandle to, TransportSendPolicy policy, byte[] buffer, int count, SendResult result)
        {
            // Batch items bypass SendCoalescedSliceTo, so their attempt is counted here.
            sendAttempts++;
            CompleteCoalescedSliceSend(buffer, 0, count, to, policy, result);
        }

        SendResult CompleteCoalescedSliceSend(
            byte[] pkt, int offset, int count, PeerHandle to, TransportSendPolicy policy, SendResult result)
        {
            // Success bookkeeping matches CompleteSendTo. Failures are counted without logging or
            // recording State backpressure time.
            if (result == SendResult.NotAttempted) { sendNotAttempted++; return result; }
            if (result == SendResult.Sent || result == SendResult.BufferConsumed)
            {
                packetsOut++;
                Peer transmitted;
                if (peers.TryGetValue(to, out transmitted) && transmitted != null)
                {
                    transmitted.lastTxAt = Time.unscaledTime;
                    // The slice's type byte sits at offset + 4 within the shared buffer.
                    NotePeerTrace(transmitted, pkt[offset + 4], (byte)policy.Channel, true);
                    if (transmitted.datagramsSentTo != uint.MaxValue)
                        transmitted.datagramsSentTo++;
                }
                ProfileSend(count);
                return result;
            }
            if (result == SendResult.NotConnected) sendNotConnected++;
            else if (result == SendResult.WouldBlock) sendWouldBlock++;
            else if (result == SendResult.InvalidPacket) sendInvalidPackets++;
            else if (result == SendResult.Dropped) sendDropped++;
            else sendErrors++;
            return result;
        }

        void HandleStateCoalescedBatch(byte[] data, PeerHandle source, bool clientReceiving)
        {
            int rejectedSlices;
            if (!StateFrameCoalesceWire.TryUnpackSlices(
                    data, 0, data.Length, coalescedUnpackScratch, out rejectedSlices))
            {
                // An envelope that won't unpack is counted and profiled as invalid, and none of
                // its slices are dispatched.
                envelopeRejects++;
                ProfileInvalidPacket(44);
                return;
            }
            // The count reported by TryUnpackSlices sets how many scratch entries are dispatched.
            DispatchStateCoalescedBatch(data, source, clientReceiving, rejectedSlices);
        }

        void DispatchStateCoalescedBatch(byte[] data, PeerHandle source, bool clientReceiving, int count)
        {
            bool timingEnabled = profileEnabled;
            for (int i = 0; i < count; i++)
            {
                StateFrameCoalesceWire.CoalescedSubPacket item = coalescedUnpackScratch[i];
                bool shape;
                bool validShape = TryValidatePacketShape(data, item.Offset, item.Length, item.Opcode, out shape);
                // A child is skipped only when validation succeeds but reports shape as false. A
                // child that fails validation still gets a chance through IsCompletePacket below.
                if (!validShape || shape)
                {
                    // A valid child of a borrowable kind reuses a buffer of its length; anything else gets its own.
                    bool reuseBuffer = validShape && CanBorrowEnvelopeInner(item.Opcode);
                    // Buffers are cached one per length, so a later child of the same length
                    // overwrites this one.
                    byte[] child = reuseBuffer
                        ? coalescedRealtimeBuffers[item.Length] : null;
                    if (child == null)
                    {
                        child = new byte[item.Length];
                        if (reuseBuffer) coalescedRealtimeBuffers[item.Length] = child;
                    }
                    System.Buffer.BlockCopy(data, item.Offset, child, 0, item.Length);
                    if (validShape || IsCompletePacket(child))
                    {
                        long applyStart = timingEnabled ? profileClock.ElapsedTicks : 0;
                        // The direction picks the handler: a client applies host world packets,
                        // and the host applies client world packets.
                        if (clientReceiving) HandleWorldPacket(child, source);
                        else HandleClientWorldPacket(child, source);
                        if (timingEnabled)
                            ProfileCoalescedChild(item.Opcode, profileClock.ElapsedTicks - applyStart);
                    }
                }
            }
        }

        // The host describes the destination floor before the native level load and starts it for the session.
        internal void OnBeforeLoadNextLevel()
        {
            // Only the host of a started session prepares the next floor.
            if (!hosting || !sessionStarted) return;
            FloorDescriptor next = DescribeNativeDestination(null, true);
            // With no descriptor for the destination, no host floor is begun.
            if (next != null) BeginHostFloor(next);
        }

        internal void OnSessionStartPressed()
        {
            RequestLobbyStart();
        }

        static byte[] BuildPacket(byte type, byte slot, Vector3 pos, byte identity = 0, byte anim = 0, ushort floor = 0)
        {
            // Always a 24-byte packet: WritePacketHeader fills the header, and bytes it doesn't
            // write stay zero.
            byte[] b = new byte[24];
            WritePacketHeader(b, type, slot, pos, identity, anim, floor);
            return b;
        }
    }
}
