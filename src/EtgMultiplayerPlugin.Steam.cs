using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using Steamworks;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        #region Egress establishment and inbound admission hardening

        /// <summary>
        /// Returns true only when an outbound sockets attempt has been begun, connected on the
        /// transport and recorded with its peer. Each refusal returns false, and most of them set
        /// steamError. The recovering flag is stored in the flow's attempt record, so later
        /// failures of this attempt go to the reconnect backoff instead of leaving the lobby.
        /// </summary>
        private bool StartSteamClientConnect(ulong host, bool recovering)
        {
            // Only the sockets backend uses this path; other backends return false without
            // touching steamError.
            if (SelectedSteamBackendKind() != SteamBackendKind.Sockets)
            {
                return false;
            }

            // A session that is already leaving must not start a new outbound attempt.
            if (steamLobby != null && steamLobby.Phase == SteamLobbyPhase.Leaving)
            {
                steamError = "the Steam session is leaving; refusing a new connect attempt.";
                return false;
            }

            if (!UseSteamTransport())
            {
                return false;
            }

            if (steamSocketsTransport == null)
            {
                steamError = "Steam sockets transport unavailable.";
                SetSteamEvent("transport-not-selected");
                return false;
            }

            // The flow is created lazily on first use and then reused for every later attempt,
            // with SteamSocketsConnectTimeoutSeconds as its timeout.
            if (steamSocketsFlow == null)
            {
                steamSocketsFlow = new SteamConnectFlow(SteamSocketsConnectTimeoutSeconds);
            }

            // Only one attempt may be in flight; a second call is rejected rather than replacing
            // the running attempt.
            if (steamSocketsFlow.HasActiveAttempt)
            {
                steamError = "a Steam connect attempt is already in flight.";
                return false;
            }

            string reason;
            // Friend ICE is evaluated for this lobby and host in the outbound direction, and the
            // room policy is applied to the transport before any counter moves, so a policy
            // failure leaves the operation number unchanged.
            bool friendly = SteamSocketsRoomPolicy.AllowFriendIce(steamLobbyId, new CSteamID(host), outbound: true);
            if (!steamSocketsRoomPolicy.Configure(steamSocketsTransport, friendly, out reason))
            {
                steamError = reason;
                return false;
            }

            // The operation number is bumped for every attempt that passes policy, even when Begin
            // then refuses. HandleSteamSocketsEvent drops any event whose operation differs, so
            // after a bump from 4 to 5 a late event tagged 4 only increments
            // steamSocketsStaleEvents.
            steamSocketsOperation += 1;
            // Begin signals refusal by returning 0 and filling reason.
            long attempt = steamSocketsFlow.Begin(host, steamSocketsOperation, recovering, out reason);
            if (attempt == 0)
            {
                steamError = "Steam connect was not started: " + reason;
                return false;
            }

            // The current attempt number is what HandleSteamSocketsEvent compares nonzero event
            // attempt generations against, and what later Fail, IsRecovery and CompleteOnce calls
            // use.
            steamSocketsAttempt = attempt;
            PeerHandle peer;
            // 17 is passed as the virtual port and appears as such in the log. If the transport
            // refuses, the begun attempt is reported to the flow as failed before returning.
            if (!steamSocketsTransport.BeginConnect(host, 17, steamSocketsOperation, attempt, out peer, out reason))
            {
                steamSocketsFlow.Fail(attempt, "connect-refused");
                steamError = "Steam connect failed: " + reason;
                return false;
            }

            // RecordPeer ties the transport handle and start time to the attempt; TryGetPeer later
            // uses this link to tell the attempt's own Connected event from inbound ones.
            if (!steamSocketsFlow.RecordPeer(attempt, peer, Time.realtimeSinceStartup, out reason))
            {
                steamSocketsFlow.Fail(attempt, "peer-not-recorded");
                steamError = "Steam connect failed: " + reason;
                return false;
            }

            // CompleteSteamClientBinding rejects a Connected event whose remote Steam ID differs
            // from this host.
            steamSocketsAttemptHost = host;
            steamSocketsAttemptsStarted += 1;
            // The link switches to Connecting only after every step above has succeeded.
            link = LinkState.Connecting;
            linkError = "";
            LogBoth("Steam sockets connect started: host=" + host.ToString(CultureInfo.InvariantCulture)
                + " virtualPort=" + 17
                + " operation=" + steamSocketsOperation
                + " attempt=" + attempt
                + " peer=" + peer
                + " deadline=" + SteamSocketsConnectTimeoutSeconds.ToString("0", CultureInfo.InvariantCulture) + "s"
                + (recovering ? " (reconnect)" : ""));
            return true;
        }

        /// <summary>
        /// Marks the current attempt as failed and then branches. A reconnect stays in the lobby
        /// and asks BeginReconnect for the next slot, and leaves only when that refuses. A first
        /// connect reports the transport as not opened and leaves the lobby.
        /// </summary>
        private void FailSteamConnectAttempt(bool recovering, string reason)
        {
            if (steamSocketsFlow != null)
            {
                // The stored current attempt is failed, not an attempt passed in by the caller.
                steamSocketsFlow.Fail(steamSocketsAttempt, reason);
            }

            string message = recovering
                ? "Steam reconnect attempt failed: " + reason
                : "Steam connect failed: " + reason;

            if (recovering)
            {
                steamError = message;
                double waitSeconds;
                // BeginReconnect returning false means no further reconnect is allowed; otherwise
                // waitSeconds holds the delay before the next try.
                if (!steamLobby.BeginReconnect(Time.realtimeSinceStartup, out waitSeconds))
                {
                    LeaveSteamLobby("reconnect-exhausted");
                    return;
                }

                LogBoth("Steam reconnect failed (" + reason + "); next attempt in "
                    + waitSeconds.ToString("0.00", CultureInfo.InvariantCulture) + "s.");
                return;
            }

            // For a first connect, the session learns the transport never opened before the lobby
            // is left with the same reason.
            if (steamLobby != null)
            {
                steamLobby.NoteTransportOpened(false, reason);
            }

            LeaveSteamLobby(reason);
            steamError = message;
            SetSteamEvent("transport-failed:" + reason);
            LogBoth(message);
        }

        /// <summary>
        /// Per-frame driver for the sockets backend, in a fixed order: measure the frame gap, pump
        /// the transport, stop on a fatal error, drain every queued event, and then check timeouts.
        /// Timeouts run last, so a Connected event already in the queue completes its attempt
        /// before the attempt can expire.
        /// </summary>
        private void TickSteamSocketsFlow()
        {
            if (SelectedSteamBackendKind() != SteamBackendKind.Sockets || steamSocketsTransport == null)
            {
                return;
            }

            double now = Time.realtimeSinceStartup;
            // A negative steamLastFlowAt means there was no earlier tick, so the first tick only
            // records the time.
            if (steamLastFlowAt >= 0.0)
            {
                double gap = now - steamLastFlowAt;
                // A gap above 0.5s counts as a stall and defers both timeouts by the gap, capped
                // at the connect timeout. For example, a 3.0s gap seen at now=100.0 moves the
                // grace end to at least 103.0, and neither timeout fires before then.
                if (gap > 0.5)
                {
                    steamCallbackGaps += 1;
                    if (gap > steamWorstCallbackGapSeconds)
                    {
                        steamWorstCallbackGapSeconds = gap;
                    }

                    double credit = Math.Min(gap, SteamSocketsConnectTimeoutSeconds);
                    double until = now + credit;
                    // The grace end only moves forward, so a shorter later gap never cuts short a
                    // longer grace already granted.
                    if (until > steamTimeoutGraceUntil)
                    {
                        steamTimeoutGraceUntil = until;
                    }

                    LogBoth("Steam flow callback gap " + gap.ToString("0.00", CultureInfo.InvariantCulture)
                        + "s (level loading or a stall); the connect timeout is deferred by "
                        + credit.ToString("0.00", CultureInfo.InvariantCulture) + "s.");
                }
            }

            steamLastFlowAt = now;
            steamSocketsTransport.PumpEvents();
            // A fatal pump error sets steamSocketsFaulted, which makes InstallSteamBridge refuse
            // and SteamManagerAwakePostfix return early. Returning here also leaves the queued
            // events undrained.
            if (steamSocketsTransport.HasFatalError)
            {
                string detail = steamSocketsTransport.LastError;
                steamSocketsFaulted = true;
                LeaveSteamLobby("sockets-pump-failed");
                UninstallSteamBridge();
                steamError = detail;
                SetSteamEvent("sockets-pump-failed");
                LogBoth("Steam sockets pump failed; the sockets backend stays latched off until an explicit retry or a mod reload: " + detail);
                return;
            }

            SteamPeerEvent ev;
            // Every event queued this tick is handled before the timeout checks run.
            while (steamSocketsTransport.TryDequeueEvent(out ev))
            {
                HandleSteamSocketsEvent(ev);
            }

            TickSteamConnectTimeout();
            TickSteamInboundHandshakeTimeout(now);
        }

        /// <summary>
        /// Closes inbound peers that reached Connected (recorded by NoteSteamInboundConnected) but
        /// are still listed as pending 8 seconds later. It does nothing while the stall grace
        /// window is open.
        /// </summary>
        private void TickSteamInboundHandshakeTimeout(double now)
        {
            if (now < steamTimeoutGraceUntil)
            {
                return;
            }

            // Expired peers are collected first because removing from a dictionary while
            // enumerating it throws. A peer recorded at 50.0 expires at now=58.0 (58.0-50.0 ≥ 8.0)
            // but not at 57.9.
            foreach (KeyValuePair<PeerHandle, double> pending in pendingInboundHandshakeAt)
            {
                if (now - pending.Value >= 8.0)
                {
                    expiredInboundHandshakes.Add(pending.Key);
                }
            }

            // Each expired peer loses its pending entry and deferred packets, is forgotten by the
            // hybrid host transport when one exists, and is closed with Timeout.
            for (int i = 0; i < expiredInboundHandshakes.Count; i += 1)
            {
                PeerHandle peer = expiredInboundHandshakes[i];
                pendingInboundHandshakeAt.Remove(peer);
                DropDeferredPacketsFrom(peer);
                if (hybridHostTransport != null)
                {
                    hybridHostTransport.ForgetPeer(peer);
                }
                steamSocketsTransport.Close(peer, DisconnectReason.Timeout);
            }
            // The list is a reused field, so it is emptied for the next tick.
            expiredInboundHandshakes.Clear();
        }

        /// <summary>
        /// TryExpire decides against the current time whether the active attempt has passed its
        /// deadline. On expiry the peer is closed and the failure path uses the Recovering flag
        /// from the expired record.
        /// </summary>
        private void TickSteamConnectTimeout()
        {
            if (steamSocketsFlow == null || !steamSocketsFlow.HasActiveAttempt)
            {
                return;
            }

            double now = Time.realtimeSinceStartup;
            // While a stall grace window is open, no connect attempt can time out.
            if (now < steamTimeoutGraceUntil)
            {
                return;
            }

            SteamConnectFlow.AttemptRecord expired;
            string reason;
            if (!steamSocketsFlow.TryExpire(now, out expired, out reason))
            {
                return;
            }

            steamSocketsTransport.Close(expired.Peer, DisconnectReason.Timeout);
            LogBoth("Steam sockets connect attempt " + expired.Attempt.ToString(CultureInfo.InvariantCulture)
                + " timed out after " + SteamSocketsConnectTimeoutSeconds.ToString("0", CultureInfo.InvariantCulture) + "s.");
            FailSteamConnectAttempt(expired.Recovering, "connect-timeout");
        }

        /// <summary>
        /// Routes one transport event. Connected goes to either client binding or inbound tracking,
        /// IncomingConnection goes to admission, and Failed or Closed goes to attempt failure,
        /// host-side disconnect or client bound-peer loss.
        /// </summary>
        private void HandleSteamSocketsEvent(SteamPeerEvent ev)
        {
            steamSocketsEventsSeen += 1;
            // An event must carry the current operation. An attempt generation of 0 passes because
            // it is not tied to an outbound attempt; any other value must equal the current
            // attempt.
            if (ev.OperationGeneration != steamSocketsOperation
                || (ev.AttemptGeneration != 0 && ev.AttemptGeneration != steamSocketsAttempt))
            {
                steamSocketsStaleEvents += 1;
                return;
            }

            PeerHandle currentAttemptPeer;
            // This is true only when the flow holds a peer for the current attempt and the event's
            // valid peer equals it.
            bool matchesCurrentAttemptPeer = steamSocketsFlow != null
                && steamSocketsFlow.TryGetPeer(steamSocketsAttempt, out currentAttemptPeer)
                && ev.Peer.IsValid
                && ev.Peer.Equals(currentAttemptPeer);
            // A Connected event for the attempt's own peer binds the client; any other Connected
            // is treated as an inbound peer.
            if (ev.Kind == SteamPeerEventKind.Connected)
            {
                if (matchesCurrentAttemptPeer)
                {
                    CompleteSteamClientBinding(ev);
                }
                else
                {
                    NoteSteamInboundConnected(ev);
                }
                return;
            }

            if (ev.Kind == SteamPeerEventKind.IncomingConnection)
            {
                AdmitSteamIncoming(ev);
                return;
            }

            // A non-Connected event for the attempt's own peer fails the attempt; Failed maps to
            // connect-failed and any other kind to connect-closed.
            if (matchesCurrentAttemptPeer)
            {
                bool recovering = steamSocketsFlow.IsRecovery(steamSocketsAttempt);
                FailSteamConnectAttempt(recovering, ev.Kind == SteamPeerEventKind.Failed ? "connect-failed" : "connect-closed");
                return;
            }

            LogBoth("Steam sockets peer " + (ev.Kind == SteamPeerEventKind.Failed ? "failed" : "closed")
                + ": peer=" + ev.Peer
                + " reason=" + ev.EndReason
                + (string.IsNullOrEmpty(ev.EndDebug) ? "" : " debug=" + ev.EndDebug));

            // For other peers, the host side treats the close as a player disconnect. A client
            // reacts only when the peer is its bound host peer, and every other case is only
            // logged.
            if (SteamIsHostSide())
            {
                HandleSteamHostPeerDisconnected(ev.Peer);
            }
            else if (IsClient && steamSocketsBoundPeer.IsValid && ev.Peer.Equals(steamSocketsBoundPeer))
            {
                NoteSteamBoundPeerDisconnected(ev);
            }
        }

        /// <summary>
        /// Runs ordered admission checks on an inbound connection; every refusal closes the peer
        /// through RefuseSteamIncoming with a logged reason. Acceptance only tells the transport to
        /// proceed, and the peer is tracked once its Connected event arrives.
        /// </summary>
        private void AdmitSteamIncoming(SteamPeerEvent ev)
        {
            PeerHandle peer = ev.Peer;
            if (steamSocketsTransport == null || !peer.IsValid)
            {
                return;
            }

            // Refuse every inbound peer this instance has no business accepting:
            // the identity is missing, this instance is a client, the remote is
            // this user, or the remote is not an expected control peer.
            if (ev.RemoteSteamId == 0ul)
            {
                RefuseSteamIncoming(peer, "no-remote-identity", DisconnectReason.ProtocolError);
                return;
            }

            // Steam IDs are compared as invariant decimal text against OwnSteamId and the expected
            // control peers.
            string remote = SteamIdText(ev.RemoteSteamId);
            if (!SteamIsHostSide())
            {
                RefuseSteamIncoming(peer, "client-side-inbound:" + remote, DisconnectReason.LocalClose);
                return;
            }

            if (remote == OwnSteamId())
            {
                RefuseSteamIncoming(peer, "self-connection", DisconnectReason.LocalClose);
                return;
            }

            if (!IsSteamControlPeer(remote))
            {
                RefuseSteamIncoming(peer, "not-an-expected-peer:" + remote, DisconnectReason.LocalClose);
                return;
            }

            PeerHandle duplicate;
            // A second connection from a Steam ID that already has another live peer is refused;
            // this peer itself is excluded from the check.
            if (steamSocketsTransport.HasLivePeerForSteamId(ev.RemoteSteamId, peer, out duplicate))
            {
                RefuseSteamIncoming(peer, "duplicate-connection:" + remote, DisconnectReason.LocalClose);
                return;
            }

            // Shed inbound load: a bounded number of pending admissions.
            if (steamSocketsTransport.GetStats().IncomingPending > 3)
            {
                // Refusal starts once the transport reports more than 3 pending inbound
                // connections; with exactly 3, the peer goes on to be accepted.
                RefuseSteamIncoming(peer, "too-many-pending:" + remote, DisconnectReason.LocalClose);
                return;
            }

            string reason;
            // Friendly acceptance needs a friends-only room, a remote that was not removed from
            // the lobby, and friend ICE allowed inbound, so a public room always passes false.
            bool friendly = steamRoomVisibility == SteamRoomVisibility.Friends
                && !lobbyRemovedSteamIds.Contains(remote)
                && SteamSocketsRoomPolicy.AllowFriendIce(
                    steamLobbyId, new CSteamID(ev.RemoteSteamId), outbound: false);
            if (!steamSocketsTransport.TryAcceptIncoming(peer, friendly, out reason))
            {
                RefuseSteamIncoming(peer, "accept-failed:" + reason, DisconnectReason.LocalClose);
                return;
            }

            LogBoth("Steam sockets inbound accepted: peer=" + peer
                + " steamId=" + remote
                + " token=" + ev.ConnectionToken
                + " (waiting for Connected)");
        }

        /// <summary>
        /// Counts the refusal, logs the reason and closes with the chosen code: ProtocolError for a
        /// missing identity, and LocalClose for every other refusal.
        /// </summary>
        private void RefuseSteamIncoming(PeerHandle peer, string reason, DisconnectReason close)
        {
            steamSocketsIncomingRefused += 1;
            LogBoth("Steam sockets inbound refused: peer=" + peer + " reason=" + reason);
            if (steamSocketsTransport != null)
            {
                steamSocketsTransport.Close(peer, close);
            }
        }

        private void NoteSteamInboundConnected(SteamPeerEvent ev)
        {
            if (steamSocketsTransport == null)
            {
                return;
            }

            // Only events not tied to an outbound attempt start the handshake timer. The indexer
            // overwrites, so a repeat Connected for the same peer restarts its 8-second window.
            if (ev.AttemptGeneration == 0L)
            {
                pendingInboundHandshakeAt[ev.Peer] = Time.realtimeSinceStartup;
            }
            ulong remoteSteamId;
            // When the transport knows no Steam ID for the peer, "?" is logged instead.
            string remote = steamSocketsTransport.TryGetSteamId(ev.Peer, out remoteSteamId)
                ? SteamIdText(remoteSteamId)
                : "?";
            LogBoth("Steam sockets inbound connected: peer=" + ev.Peer
                + " steamId=" + remote
                + " (slot admission happens at the business handshake)");
        }

        /// <summary>
        /// Finishes the client's own outbound attempt. The peer must have an identity, be
        /// connected, be an expected member, equal the attempted host and equal the lobby's
        /// advertised host. Each failed check closes the peer and fails the attempt. After
        /// CompleteOnce succeeds, a reconnect rebinds the existing session; otherwise a fresh
        /// client session is set up on the peer.
        /// </summary>
        private void CompleteSteamClientBinding(SteamPeerEvent ev)
        {
            if (steamSocketsTransport == null)
            {
                return;
            }

            // The recovery flag is read before the checks so that their failures route correctly;
            // it is replaced with the record's own flag once CompleteOnce succeeds.
            bool recovering = steamSocketsFlow != null && steamSocketsFlow.IsRecovery(steamSocketsAttempt);
            if (ev.RemoteSteamId == 0ul || !steamSocketsTransport.IsPeerConnected(ev.Peer))
            {
                steamSocketsTransport.Close(ev.Peer, DisconnectReason.ProtocolError);
                FailSteamConnectAttempt(recovering, "connected-without-identity");
                return;
            }

            string remote = SteamIdText(ev.RemoteSteamId);
            // An attempt host of 0, as left by UninstallSteamBridge, rejects every Connected
            // event.
            if (!IsExpectedSteamMember(remote) || steamSocketsAttemptHost == 0ul || ev.RemoteSteamId != steamSocketsAttemptHost)
            {
                steamSocketsTransport.Close(ev.Peer, DisconnectReason.LocalClose);
                FailSteamConnectAttempt(recovering, "unexpected-peer:" + remote);
                return;
            }

            ulong advertisedHost;
            // The lobby's advertised host is parsed from text; a parse failure or a different ID
            // means the host changed while the connect was in flight.
            if (steamLobby == null || !ulong.TryParse(steamLobby.HostSteamId, out advertisedHost) || advertisedHost != ev.RemoteSteamId)
            {
                steamSocketsTransport.Close(ev.Peer, DisconnectReason.LocalClose);
                FailSteamConnectAttempt(recovering, "host-changed:" + remote);
                return;
            }

            // CompleteOnce proves that this is still the current, unique transition for
            // the exact operation/attempt/peer triple. No mutable binding is touched
            // before it succeeds, so stale Connected cannot inherit the next target.
            PeerHandle eventPeer = ev.Peer;
            SteamConnectFlow.AttemptRecord attempt;
            string rejectionReason = "";
            // When CompleteOnce rejects, the event is only logged, and the peer is neither closed
            // nor failed here.
            if (steamSocketsFlow == null || !steamSocketsFlow.CompleteOnce(steamSocketsAttempt, out attempt, out rejectionReason))
            {
                LogBoth("Steam sockets Connected without a current attempt ignored: peer=" + eventPeer
                    + " reason=" + (steamSocketsFlow == null ? "no attempt record" : rejectionReason));
                return;
            }
            recovering = attempt.Recovering;

            // A reconnect keeps the current session and only rebinds it to the new peer; a failed
            // rebind closes the peer and goes back to the reconnect backoff.
            if (recovering)
            {
                if (!RebindSteamClientForReconnect(eventPeer, ev.RemoteSteamId))
                {
                    steamSocketsTransport.Close(eventPeer, DisconnectReason.ProtocolError);
                    FailSteamConnectAttempt(true, "reconnect-rebind-failed");
                    return;
                }

                if (steamLobby != null)
                {
                    steamLobby.NoteReconnectEstablished();
                }

                LogBoth("Steam sockets reconnect established: peer=" + eventPeer + " steamId=" + remote);
                return;
            }

            // When ReconnectCurrentClient succeeds, the fresh-session setup below is skipped.
            if (ReconnectCurrentClient(eventPeer))
            {
                return;
            }

            // A fresh binding clears peer, enemy, hosting and session state before the new peer
            // becomes the manual peer and the bound host.
            PrepareClientRecovery(eventPeer);
            ClearPeerState();
            ClearEnemies();
            hosting = false;
            sessionStarted = false;

            SetManualPeer(eventPeer);
            steamSocketsBoundHost = ev.RemoteSteamId;
            steamSocketsBoundPeer = eventPeer;
            link = LinkState.Connecting;
            linkError = "";
            sinceLastRx = 999f;
            helloTimer = 0f;
            // The join request is finished once a transport session exists, so the pending join
            // flag and target are cleared.
            steamJoining = false;
            steamJoinLobbyTarget = "";

            if (steamLobby != null)
            {
                steamLobby.NoteTransportOpened(true, "sockets-connected");
            }
            SetSteamEvent("transport-open");
            LogBoth("Steam sockets client session: host=" + remote + " peer=" + eventPeer
                + " transport=" + TransportName(activeTransportKind)
                + " limit=" + SteamTransportLimitText());
        }

        /// <summary>
        /// Handles a close of the client's bound host peer. Only the peer handle is cleared, so the
        /// bound host stays known for the reconnect backoff, and a started client goes back to
        /// Connecting.
        /// </summary>
        private void NoteSteamBoundPeerDisconnected(SteamPeerEvent ev)
        {
            if (steamLobby != null)
            {
                steamLobby.NoteSessionFailure("sockets-bound-peer-closed");
            }

            steamSocketsBoundPeer = default(PeerHandle);
            if (IsClient && sessionStarted)
            {
                sinceLastRx = 8f;
                link = LinkState.Connecting;
                linkError = "";
            }

            LogBoth("Steam sockets bound peer lost: peer=" + ev.Peer
                + " reason=" + ev.EndReason
                + "; the stable host and the recovery journal are kept for the reconnect backoff.");
        }

        private void HandleSteamClientPeerTimeout()
        {
            // Applies only when the active transport is Steam. The sockets backend also drops its
            // bound peer and closes the manual peer with Timeout.
            if (activeTransportKind != TransportKind.Steam)
            {
                return;
            }

            if (SelectedSteamBackendKind() == SteamBackendKind.Sockets)
            {
                steamSocketsBoundPeer = default(PeerHandle);
                if (activeTransport != null)
                {
                    activeTransport.Close(manualPeer, DisconnectReason.Timeout);
                }
            }

            // A session that is already Suspended or Reconnecting is not given a second failure
            // for the same timeout.
            if (steamLobby != null && steamLobby.Phase != SteamLobbyPhase.Suspended
                && steamLobby.Phase != SteamLobbyPhase.Reconnecting)
            {
                steamLobby.NoteSessionFailure("peer-timeout");
            }
        }

        /// <summary>
        /// Handles a host-side peer loss. The pending handshake entry is removed for any handle,
        /// and unknown peers stop there. A known peer is removed and retired, its deferred packets
        /// are dropped, and then either its lobby seat is held or its connection is dropped as
        /// expired.
        /// </summary>
        private void HandleSteamHostPeerDisconnected(PeerHandle handle)
        {
            pendingInboundHandshakeAt.Remove(handle);

            Peer peer;
            if (!peers.TryGetValue(handle, out peer) || peer == null)
            {
                return;
            }

            RemovePeerAndRetire(handle);
            DropDeferredPacketsFrom(handle);
            if (TryHoldLobbySeat(handle, peer))
            {
                return;
            }

            DropConnection(handle, peer, "expired");
        }

        /// <summary>
        /// Gives the selected Steam transport's datagram limit in bytes, or "0B" when no transport
        /// is selected.
        /// </summary>
        private string SteamTransportLimitText()
        {
            ITransport transport = SelectedSteamTransportInstance();
            return (transport == null ? 0 : transport.MaxDatagramBytes) + "B";
        }

        private static string SteamIdText(ulong steamId)
        {
            return steamId.ToString(CultureInfo.InvariantCulture);
        }

        #endregion

        /// <summary>
        /// Receives the Steam manager's initialized flag and does nothing when Steam is not
        /// initialized, no plugin instance exists, or the sockets backend is faulted.
        /// </summary>
        private static void SteamManagerAwakePostfix(bool ___m_bInitialized)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (!___m_bInitialized || plugin == null || plugin.steamSocketsFaulted)
            {
                return;
            }
            // Steam is up now: the persona name that Awake ran too early for is taken here.
            if (string.IsNullOrEmpty(plugin.localPlayerName)) plugin.InitializePlayerName();

            // The retry wait is cleared when the bridge is not installed, or when Steam entry is
            // unavailable for a reason other than the two install-failure reasons; those two keep
            // the 5-second wait set by InstallSteamBridge.
            if (!plugin.steamBridgeInstalled
                || (plugin.steamLobby != null
                    && !plugin.steamLobby.SteamEntryAvailable
                    && plugin.steamAvailabilityReason != "bridge-install-failed"
                    && plugin.steamAvailabilityReason != "sockets-bridge-installation"))
            {
                plugin.steamAvailabilityRetryAt = 0f;
            }
        }

        /// <summary>
        /// Does nothing while installed and refuses while the sockets backend is faulted. Otherwise
        /// it creates the lobby session with the runtime's readiness and registers callbacks for
        /// the selected backend. Any exception tears everything down, installs an unavailable
        /// session and schedules a retry in 5 seconds.
        /// </summary>
        private void InstallSteamBridge()
        {
            if (steamBridgeInstalled)
            {
                return;
            }

            if (steamSocketsFaulted)
            {
                steamError = "Steam sockets backend is faulted; an explicit retry or a mod reload is required.";
                SetSteamEvent("sockets-faulted");
                return;
            }

            // SteamRuntimeReady fills steamAvailabilityReason, which explains an unavailable
            // install.
            bool ready = SteamRuntimeReady(out steamAvailabilityReason);
            steamLobby = new SteamLobbySession(ready);
            // The bridge counts as installed even when Steam is not ready, so repeated calls
            // return early until something uninstalls it.
            steamBridgeInstalled = true;
            steamLastEvent = ready ? "steam-ready" : "steam-unavailable";
            ReadSteamCommandLine();

            if (!ready)
            {
                // No Steam callback is created before the runtime is ready; IP entries stay usable.
                LogBoth("Steam lobby bridge installed UNAVAILABLE: reason=" + steamAvailabilityReason + " (IP entries stay usable).");
                return;
            }

            try
            {
                steamJoinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnSteamGameLobbyJoinRequested);
                steamRoomPresence.Install(ReceiveSteamLobbyInvite);
                steamChatUpdate = Callback<LobbyChatUpdate_t>.Create(OnSteamLobbyChatUpdate);
                // The sockets backend installs its own context; the other backend registers P2P
                // session callbacks, enables relay, and requests the relay warmup once.
                if (SelectedSteamBackendKind() == SteamBackendKind.Sockets)
                {
                    InstallSteamSocketsBackend();
                }
                else
                {
                    steamSessionRequest = Callback<P2PSessionRequest_t>.Create(OnSteamP2PSessionRequest);
                    steamSessionFail = Callback<P2PSessionConnectFail_t>.Create(OnSteamP2PSessionConnectFail);
                    SteamNetworking.AllowP2PPacketRelay(true);
                    steamRelayWarmup.RequestOnce(SteamSocketsBridgePath(), SteamSocketsBridgeRoot(), LogBoth);
                }
                // The content fingerprint is stored as 8-digit uppercase hexadecimal.
                steamContentHash = LocalContentFingerprint().ToString("X8", CultureInfo.InvariantCulture);
                string own = OwnSteamId();
                LogBoth("Steam lobby bridge installed: available=True own="
                    + (own.Length == 0 ? "none" : own) + " app=" + SteamUtils.GetAppID().m_AppId
                    + " content=" + steamContentHash
                    + " backend=" + TransportName(TransportKind.Steam)
                    + " capability=" + ActiveSteamTransportCapability
                    + " callbacks=lobby-created/lobby-enter/join-requested/rich-presence-join/chat-update"
                    + (SelectedSteamBackendKind() == SteamBackendKind.Sockets ? "+sockets-context" : "/p2p-request/p2p-fail"));
                steamError = "";
            }
            catch (Exception e)
            {
                // Teardown clears the installed flag, so it is set again here, and the bridge then
                // holds an unavailable session rather than none.
                UninstallSteamBridge();
                steamLobby = new SteamLobbySession(false);
                steamBridgeInstalled = true;
                // A sockets-bridge-installation reason is kept, and every other reason becomes
                // bridge-install-failed; SteamManagerAwakePostfix leaves the retry wait alone for
                // both.
                if (steamAvailabilityReason != "sockets-bridge-installation")
                {
                    steamAvailabilityReason = "bridge-install-failed";
                }
                // The retry time is 5 seconds on unscaled time, so it still advances while time
                // scale is zero.
                steamAvailabilityRetryAt = Time.unscaledTime + 5f;
                steamError = SteamAvailabilityDetail();
                SetSteamEvent("install-failed:" + e.Message);
                LogBoth("Steam lobby bridge install failed: " + e.Message);
            }
        }

        /// <summary>
        /// Tears down every Steam resource in turn: the cached own ID, presence, membership
        /// recovery, the directory, pending creates and joins, callbacks, the sockets backend, the
        /// legacy transport, and finally the attempt and binding state. Each risky step catches its
        /// own exception so later steps still run; steamError ends up holding the last message
        /// caught.
        /// </summary>
        private void UninstallSteamBridge()
        {
            cachedOwnSteamId = 0UL;
            cachedOwnSteamIdText = "";
            try
            {
                steamRoomPresence.Uninstall();
            }
            catch (Exception presenceError)
            {
                steamError = presenceError.Message;
            }

            CancelSteamMembershipRecovery();
            CancelSteamDirectory();
            directoryLocations.Dispose();
            steamPendingCreates.CancelAll();
            steamPendingJoins.CancelAll();

            // The installed flag is cleared before callbacks are unregistered, so it is cleared
            // even if unregistering throws.
            steamBridgeInstalled = false;
            try
            {
                if (steamJoinRequested != null) steamJoinRequested.Unregister();
                if (steamChatUpdate != null) steamChatUpdate.Unregister();
                if (steamSessionRequest != null) steamSessionRequest.Unregister();
                if (steamSessionFail != null) steamSessionFail.Unregister();
            }
            catch (Exception e)
            {
                steamError = e.Message;
            }

            steamJoinRequested = null;
            steamChatUpdate = null;
            steamSessionRequest = null;
            steamSessionFail = null;
            try { UninstallSteamSocketsBackend(); }
            catch (Exception sockets) { steamError = sockets.Message; }

            if (steamTransport != null)
            {
                // The active transport is detached only when it is this Steam transport, leaving
                // any other active transport in place.
                if (ReferenceEquals(activeTransport, steamTransport))
                {
                    activeTransport = null;
                    activeTransportKind = TransportKind.None;
                }

                try
                {
                    steamTransport.Dispose();
                }
                catch (Exception e)
                {
                    steamError = e.Message;
                }

                steamTransport = null;
            }

            // With the attempt host reset to 0, a late Connected event can no longer pass
            // CompleteSteamClientBinding.
            if (steamSocketsFlow != null)
            {
                steamSocketsFlow.Clear();
            }
            steamSocketsAttemptHost = 0ul;
            steamSocketsBoundHost = 0ul;
            steamSocketsBoundPeer = default(PeerHandle);
        }

        private void SetSteamEvent(string what)
        {
            steamLastEvent = what;
        }

        /// <summary>
        /// Counts each callback; stale ones are also counted separately and recorded with a
        /// "stale:" prefix.
        /// </summary>
        private void NoteSteamCallback(string what, bool stale)
        {
            steamCallbacks += 1;
            if (stale)
            {
                steamStaleResults += 1;
                steamLastEvent = "stale:" + what;
                return;
            }
            steamLastEvent = what;
        }

        /// <summary>
        /// Returns true only once CreateLobby has been issued; the result arrives later through
        /// HandleSteamLobbyCreated with the generation captured here.
        /// </summary>
        private bool BeginSteamHostLobby(string name, SteamRoomVisibility visibility)
        {
            InstallSteamBridge();
            if (steamLobby == null)
            {
                return false;
            }

            if (!steamLobby.SteamEntryAvailable)
            {
                steamError = SteamAvailabilityDetail();
                SetSteamEvent("unavailable");
                return false;
            }

            // None visibility and a name that cleans to empty are both refused with the same
            // visibility message.
            if (visibility == SteamRoomVisibility.None || SteamRoomText.Clean(name, 64).Length == 0)
            {
                steamError = MenuText("Choose public or friends only.", "请选择公开或仅好友可见。");
                return false;
            }

            // Public rooms need the sockets backend.
            if (visibility == SteamRoomVisibility.Public && SelectedSteamBackendKind() != SteamBackendKind.Sockets)
            {
                // Legacy P2P rooms are friends-only.
                steamError = MenuText("Legacy P2P supports friends-only rooms.", "Legacy P2P 仅支持好友房。");
                return false;
            }

            // A busy state refuses without setting steamError, and so does having 4 or more
            // unresolved creates or a lobby phase other than Idle.
            if (hosting || HasManualPeer || sessionStarted || steamPendingCreates.Count >= 4 || steamLobby.Phase != SteamLobbyPhase.Idle)
            {
                // An unresolved CreateLobby may still complete later; a second
                // concurrent create must not become an unowned visible lobby.
                return false;
            }

            uint contentHashValue = LocalContentFingerprint();
            // A zero fingerprint is taken to mean game content is not ready yet.
            if (contentHashValue == 0u)
            {
                steamError = MenuText("Game content is still loading.", "游戏内容仍在加载，请稍后重试。");
                return false;
            }

            steamContentHash = contentHashValue.ToString("X8", CultureInfo.InvariantCulture);
            steamRoomName = SteamRoomText.Clean(name, 64);
            steamRoomVisibility = visibility;
            string own = OwnSteamId();
            if (string.IsNullOrEmpty(own))
            {
                SetSteamEvent("no-steam-id");
                return false;
            }

            // The create request is made with a capacity of 4, matching the logged capacity.
            steamOperation = steamLobby.BeginCreateLobby(own);
            steamHostId = new CSteamID(OwnSteamIdValue());

            SteamLobbyCalls<LobbyCreated_t>.Slot slot = null;
            SteamAPICall_t apiCall;
            try
            {
                int generation = steamOperation;
                // The callback captures a local copy of the generation, so it reports the
                // generation of this request even after steamOperation changes.
                slot = steamPendingCreates.Reserve(delegate(LobbyCreated_t value, bool io) { HandleSteamLobbyCreated(generation, value, io); });
                apiCall = SteamMatchmaking.CreateLobby(
                    visibility == SteamRoomVisibility.Public ? ELobbyType.k_ELobbyTypePublic : ELobbyType.k_ELobbyTypeFriendsOnly,
                    4);
                slot.Set(apiCall);
                // HandleSteamLobbyCreated clears this 20-second unscaled deadline when the result
                // arrives.
                steamOperationDeadline = Time.unscaledTime + 20f;
            }
            catch (Exception create)
            {
                // When the call throws, the reserved slot is cancelled and the session is told
                // that this generation's create failed.
                if (slot != null)
                {
                    slot.Cancel();
                }
                steamError = create.Message;
                steamLobby.HandleLobbyCreated(steamOperation, false, "");
                SetSteamEvent("create-call-failed:" + create.Message);
                return false;
            }

            LogBoth("Steam lobby create requested: " + visibility + " capacity=" + 4 + " gen=" + steamOperation);
            return true;
        }

        /// <summary>
        /// A result whose generation no longer matches is stale, and the lobby it created is
        /// released. A current result is accepted only without I/O failure, with an OK result and
        /// with a nonzero lobby ID.
        /// </summary>
        private void HandleSteamLobbyCreated(int generation, LobbyCreated_t result, bool ioFailure)
        {
            bool stale = steamLobby == null || steamLobby.OperationGeneration != generation;
            NoteSteamCallback("lobby-created", stale);
            steamCreateResults += 1;
            if (stale)
            {
                ReleaseStaleSteamLobby(result.m_ulSteamIDLobby);
                return;
            }

            steamOperationDeadline = 0f;
            bool accepted = !ioFailure && result.m_eResult == EResult.k_EResultOK && result.m_ulSteamIDLobby != 0UL;
            string lobbyId = result.m_ulSteamIDLobby.ToString(CultureInfo.InvariantCulture);
            LogBoth("Steam lobby created callback: result=" + result.m_eResult + " io=" + ioFailure + " lobby=" + (accepted ? lobbyId : "none") + " gen=" + steamOperation);

            if (steamLobby == null)
            {
                return;
            }
            // The session can still reject the result; after acceptance, a failed publish leaves
            // the new lobby.
            bool current = steamLobby.HandleLobbyCreated(generation, accepted, lobbyId);
            if (!current)
            {
                SetSteamEvent("lobby-created-rejected");
                return;
            }

            steamLobbyId = new CSteamID(result.m_ulSteamIDLobby);
            if (!PublishSteamMetadata(steamLobbyId))
            {
                LeaveSteamLobby("publish-failed");
                steamError = MenuText("Room publication failed. Please retry.", "房间发布失败，请重试。");
                return;
            }
            SetSteamEvent("lobby-ready");
        }

        /// <summary>
        /// Keeps the lobby non-joinable while it publishes and verifies the non-joinable metadata,
        /// starts the host session, republishes and verifies the joinable metadata, publishes
        /// discovery, and only then opens the lobby. Any failure or exception returns false,
        /// leaving the lobby closed.
        /// </summary>
        private bool PublishSteamMetadata(CSteamID lobby)
        {
            try
            {
                if (!Steamworks.SteamMatchmaking.SetLobbyJoinable(lobby, false))
                {
                    return false;
                }

                string capability = ActiveSteamTransportCapability;
                if (string.IsNullOrEmpty(capability))
                {
                    steamMetadataFailed += 1;
                    SetSteamEvent("metadata-no-transport");
                    return false;
                }

                SteamLobbyMetadata meta = new SteamLobbyMetadata();
                // The version and a recovery value of 10 are fixed here, and
                // VerifySteamMetadataReadback checks for the same recovery value.
                meta.MetadataVersion = 2;
                meta.TransportCapability = capability;
                meta.Protocol = WireProtocol.CompatibilityRevision;
                meta.Recovery = 10;
                meta.ContentHash = steamContentHash;
                meta.HostSteamId = OwnSteamId();
                // The label is the first 8 characters of participantId's "N" format.
                meta.SessionLabel = SteamLobbyMetadata.SanitizeLabel(participantId.ToString("N").Substring(0, 8));
                meta.Joinable = false;

                if (!WriteSteamMetadata(lobby, meta, "publishing"))
                {
                    return false;
                }

                SteamLobbyMetadata parsedMetadata;
                if (!VerifySteamMetadataReadback(lobby, false, out parsedMetadata))
                {
                    return false;
                }

                // When a probe is requested, the host session is not started and publishing
                // continues.
                if (!SteamProbeRequested() && !BeginSteamHostSession())
                {
                    return false;
                }

                meta.Joinable = true;
                if (!WriteSteamMetadata(lobby, meta, "publishing"))
                {
                    return false;
                }

                if (!VerifySteamMetadataReadback(lobby, true, out parsedMetadata))
                {
                    return false;
                }

                // The discovery record is published before the lobby turns joinable.
                if (!PublishSteamDiscovery("lobby")
                    || !Steamworks.SteamMatchmaking.SetLobbyJoinable(lobby, true))
                {
                    return false;
                }

                RefreshSteamRoster();
                return true;
            }
            catch (Exception exception)
            {
                steamMetadataFailed += 1;
                steamError = exception.Message;
                SetSteamEvent("metadata-exception:" + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the whole metadata under the single lobby key "etgm" and republishes discovery
        /// under the given phase on every write. Only joinable writes increment
        /// steamMetadataPublished.
        /// </summary>
        private bool WriteSteamMetadata(CSteamID lobby, SteamLobbyMetadata meta, string phase)
        {
            string serialized = meta.Serialize();
            bool written = Steamworks.SteamMatchmaking.SetLobbyData(lobby, "etgm", serialized);
            if (!written || !PublishSteamDiscovery(phase))
            {
                steamMetadataFailed += 1;
                SetSteamEvent("metadata-write-failed");
                return false;
            }
            if (meta.Joinable)
            {
                steamMetadataPublished += 1;
            }
            LogBoth("Steam lobby metadata published: bytes=" + Encoding.UTF8.GetByteCount(serialized)
                + " v=" + meta.MetadataVersion
                + " t=" + meta.TransportCapability
                + " joinable=" + (meta.Joinable ? "1" : "0")
                + " label=" + meta.SessionLabel
                + " protocol=" + meta.Protocol
                + " recovery=" + meta.Recovery);
            SetSteamEvent("metadata-published");
            return true;
        }

        /// <summary>
        /// Reads "etgm" back and requires it to parse, to match the local protocol, recovery value,
        /// content hash and transport capability, and to show the expected joinable flag. Each
        /// failure counts once and records its own event.
        /// </summary>
        private bool VerifySteamMetadataReadback(CSteamID lobby, bool expectedJoinable, out SteamLobbyMetadata parsed)
        {
            parsed = null;
            string serialized = Steamworks.SteamMatchmaking.GetLobbyData(lobby, "etgm");
            string reason;
            if (!SteamLobbyMetadata.TryParse(serialized, out parsed, out reason))
            {
                steamMetadataFailed += 1;
                SetSteamEvent("metadata-readback:" + reason);
                return false;
            }

            if (!parsed.MatchesCapabilities(WireProtocol.CompatibilityRevision, 10, steamContentHash, ActiveSteamTransportCapability))
            {
                steamMetadataFailed += 1;
                SetSteamEvent("metadata-readback-mismatch");
                return false;
            }
            if (parsed.Joinable != expectedJoinable)
            {
                steamMetadataFailed += 1;
                SetSteamEvent("metadata-readback-joinable");
                return false;
            }
            return true;
        }
    }
}
