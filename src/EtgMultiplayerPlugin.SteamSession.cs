/*
 * Runs the Steam lobby side of the plugin's session lifecycle. ConsumeSteamDecisions,
 * ConsumePendingSteamInvite and ConsumeSteamMenuAction turn lobby decisions, invites and menu
 * choices into actions. An invite is written into pendingSteamMenuAction as "join:<id>", and
 * ConsumeSteamMenuAction reads that field and clears it. TickSteamReconnect drives client recovery
 * after a lobby enters Suspended, and the two P2P callbacks accept or close sessions. Every peer
 * and packet check goes through the roster that RefreshSteamMembership caches. The rest builds
 * menu status and diagnostics strings and runs a staged self-test probe that writes its findings
 * to a TSV file.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    partial class EtgMultiplayerPlugin
    {
        /// <summary>
        /// Acts on the lobby's ready decision. When the decision does not ask for a host session,
        /// nothing happens. In probe mode the start is recorded but no session runs. A host-side
        /// instance records the start and opens the team room; the host session itself is begun
        /// later, in StartSteamHostFromRoom.
        /// </summary>
        private void ConsumeSteamDecisions()
        {
            // The session-start guard: a lobby created only for probing
            // must never become a live host session.  This is checked here,
            // in the plugin, rather than trusting whichever code path asked.
            SteamLobbyDecision decision = steamLobby.LobbyReadyDecision();
            if (!decision.StartHostSession)
            {
                return;
            }
            if (SteamProbeRequested())
            {
                // The lobby session is still told the host session started. Only the live session
                // itself is skipped in probe mode.
                steamLobby.NoteHostSessionStarted();
                LogBoth("Steam probe: host session NOT started on purpose "
                    + "(lobby=" + steamLobby.CurrentLobbyId
                    + " phase=" + SteamLobbySession.PhaseName(steamLobby.Phase) + ").");
                return;
            }
            if (SteamIsHostSide() && !SteamProbeRequested())
            {
                // The way in is the native room, so a ready lobby opens
                // it instead of creating a second host session behind it.
                steamLobby.NoteHostSessionStarted();
                // Opening the room is the only visible effect of a ready lobby.
                // BeginSteamHostSession is not called on this path.
                ShowTeamRoom();
            }
        }

        /// <summary>
        /// Starts the host session from the lobby room and sends the team
        /// into character selection.  Returns false when the host cannot
        /// start now.
        /// </summary>
        public bool StartSteamHostFromRoom()
        {
            // A start is refused on the client side, with no lobby, with the room closed, or while
            // the lobby is Suspended or Reconnecting. This keeps a host start from overlapping the
            // two phases that TickSteamReconnect handles.
            if (!SteamIsHostSide() || steamLobby == null || !TeamRoomOpen()
                || steamLobby.Phase == SteamLobbyPhase.Suspended
                || steamLobby.Phase == SteamLobbyPhase.Reconnecting)
            {
                return false;
            }
            // A ready lobby records the host session once; if that record
            // is refused, the session is not started.
            if (steamLobby.Phase == SteamLobbyPhase.LobbyReady
                && !steamLobby.NoteHostSessionStarted())
            {
                return false;
            }
            // The steps run in order and stop at the first one that returns false. Steps that
            // already succeeded are not reversed here.
            if (!BeginSteamHostSession())
            {
                return false;
            }
            // The lobby room owns the status area here, and it must tell a
            // host that the team is entering the character selection hall.
            if (!StartTeamCharacterSelection())
            {
                return false;
            }
            // The counter rises only after all three steps succeed, and it appears as hostsess in
            // SteamDiagnosticsLine. steamHostReadyLogged is cleared for the new session.
            steamHostSessions++;
            steamHostReadyLogged = false;
            SetSteamNotice(MenuText("The team is entering character selection.", "队伍正在进入选角前厅。"), 5f);
            return true;
        }

        /// <summary>
        /// Turns at most one held invite into a join action. doorOpen requires the Idle phase, a
        /// ready Steam runtime, and a game manager that exists and is not loading a level.
        /// TryConsumePendingInvite decides from that flag whether an invite is released.
        /// </summary>
        private void ConsumePendingSteamInvite()
        {
            if (steamLobby.PendingInviteCount == 0)
            {
                return;
            }
            // Invites are held until the lobby is genuinely idle and the
            // front door is actually reachable: an in-progress attempt is
            // never disturbed, and a second invite is never guessed at.
            bool doorOpen = steamLobby.Phase == SteamLobbyPhase.Idle
                && SteamRuntimeReady()
                && GameManager.HasInstance && !GameManager.Instance.IsLoadingLevel;
            string lobbyId;
            if (!steamLobby.TryConsumePendingInvite(doorOpen, out lobbyId))
            {
                return;
            }
            LogBoth("Pending Steam invite consumed: lobby=" + lobbyId);
            // The "join:" prefix is the format ConsumeSteamMenuAction parses; the lobby id follows
            // it unchanged. For example, lobby 123 becomes "join:123".
            pendingSteamMenuAction = "join:" + lobbyId;
        }

        /// <summary>
        /// Reads the single pending action and clears the field before acting. An action therefore
        /// runs at most once, even if the handler fails or queues another action.
        /// </summary>
        private void ConsumeSteamMenuAction()
        {
            string action = pendingSteamMenuAction;
            pendingSteamMenuAction = "";
            // host-session acts only while the foyer main menu is showing. Otherwise it is
            // dropped, because the field was already cleared.
            if (action == "host-session")
            {
                // The front-door button only commits a host session; the
                // lobby-ready present to the host happens when the lobby
                // callback arrives (see ConsumeSteamDecisions).
                if (Foyer.DoMainMenu && BeginSteamHostSession())
                {
                    ShowTeamRoom();
                }
                return;
            }
            // Ordinal comparison keeps the prefix match independent of culture. Any other string,
            // including the empty one left after clearing, does nothing.
            if (action.StartsWith("join:", StringComparison.Ordinal))
            {
                BeginSteamJoinLobby(action.Substring("join:".Length));
            }
        }

        /// <summary>
        /// Runs client recovery as a two-step loop. From Suspended it schedules an attempt through
        /// BeginReconnect and returns. From Reconnecting, once the attempt is due, it tries to
        /// reach the host and reschedules through BeginReconnect on failure. Whenever
        /// BeginReconnect returns false, the lobby is left with reason reconnect-exhausted.
        /// </summary>
        private void TickSteamReconnect(float dt)
        {
            if (steamLobby.Phase != SteamLobbyPhase.Suspended
                && steamLobby.Phase != SteamLobbyPhase.Reconnecting)
            {
                return;
            }
            // realtimeSinceStartup is not affected by Unity's time scale, so slowed or paused game
            // time does not stall the schedule.
            double now = Time.realtimeSinceStartup;
            if (steamLobby.Phase == SteamLobbyPhase.Suspended)
            {
                double delay;
                // A false result means no further attempt is allowed. On success, the returned
                // delay is only logged.
                if (!steamLobby.BeginReconnect(now, out delay))
                {
                    LeaveSteamLobby("reconnect-exhausted");
                    return;
                }
                LogBoth("Steam reconnect scheduled in "
                    + delay.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                    + "s attempt=" + steamLobby.ReconnectAttempts);
                return;
            }
            if (!steamLobby.ReconnectDue(now))
            {
                return;
            }
            // A host that reaches a due attempt returns without rescheduling. Its phase is left
            // for its own lobby handling.
            if (SteamIsHostSide())
            {
                // The host does not reconnect to anyone; it continues its
                // own lobby instead.
                return;
            }
            // While the host is missing from the roster, waiting still uses up an attempt through
            // BeginReconnect. A host that never returns therefore ends in reconnect-exhausted.
            if (!IsActualSteamMember(steamLobby.HostSteamId))
            {
                steamError = MenuText(
                    "Waiting for the original room host.",
                    "正在等待原房主恢复连接。");
                double retryDelay;
                if (!steamLobby.BeginReconnect(now, out retryDelay))
                {
                    LeaveSteamLobby("reconnect-exhausted");
                }
                return;
            }
            if (!IsActualSteamMember(OwnSteamId()))
            {
                // Returning after being absent from the room roster:
                // discard the old participant socket and channel set.
                BeginSteamMembershipRecovery();
                return;
            }
            // The Sockets backend reconnects through StartSteamClientConnect instead of the P2P
            // transport. The lobby visibility check below is never reached for it.
            if (SelectedSteamBackendKind() == SteamBackendKind.Sockets)
            {
                // The attempt timeout owns failure classification. Never
                // supersede a responsive attempt.
                if (steamSocketsFlow != null && steamSocketsFlow.HasActiveAttempt)
                {
                    return;
                }
                ulong socketsHost;
                double sockRetryDelay;
                // A host id that does not parse, or a connect that fails to start, costs an
                // attempt. A started connect returns here, and its own timeout judges it.
                if (!ulong.TryParse(steamLobby.HostSteamId, out socketsHost)
                    || !StartSteamClientConnect(socketsHost, true))
                {
                    if (!steamLobby.BeginReconnect(now, out sockRetryDelay))
                    {
                        LeaveSteamLobby("reconnect-exhausted");
                    }
                }
                return;
            }
            // A lobby that reports itself as a legacy public room is left
            // instead of silently reconnecting through the compatibility path.
            string reconnectVisibility = Steamworks.SteamMatchmaking.GetLobbyData(
                steamLobbyId, "etgm_visibility");
            if (reconnectVisibility == "public")
            {
                LeaveLegacyPublicRoom();
                return;
            }
            ulong reconnectHost;
            string error;
            // The P2P link resumes only for a friends room whose host id parses, with a transport
            // present, and when Accept succeeds. The conditions are checked left to right, so
            // Accept runs only when all earlier ones hold.
            if (reconnectVisibility == "friends"
                && ulong.TryParse(steamLobby.HostSteamId, out reconnectHost)
                && steamTransport != null
                && steamTransport.Accept(
                    new Steamworks.CSteamID(reconnectHost), out error))
            {
                // The link resumes with the hello timer reset; the host's
                // snapshot reaches the player automatically.
                helloTimer = 0f;
                // The link resumes; the durable participant identity is
                // restored from its host-authoritative record.
                steamLobby.NoteReconnectEstablished();
            }
            else
            {
                // This failure path covers a bad host id, a missing transport and a refused Accept
                // alike. Each one costs one attempt.
                double retryDelay;
                if (!steamLobby.BeginReconnect(now, out retryDelay))
                {
                    LeaveSteamLobby("reconnect-exhausted");
                }
            }
        }

        /// <summary>
        /// Handles an incoming Steam P2P session request. A remote is expected only when
        /// IsSteamControlPeer accepts it against the cached roster. A client also requires a
        /// friends-visible lobby, and leaves a legacy public room outright. Expected peers are
        /// accepted on the transport; others are only recorded in steamError, the event and the
        /// log.
        /// </summary>
        private void OnSteamP2PSessionRequest(Steamworks.P2PSessionRequest_t request)
        {
            NoteSteamCallback("p2p-session-request", false);
            steamSessionRequests++;
            // The id is formatted with InvariantCulture so it matches the decimal strings that the
            // roster snapshot stores.
            string remote = request.m_steamIDRemote.m_SteamID
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            bool expected = IsSteamControlPeer(remote);
            if (expected && !SteamIsHostSide())
            {
                string sessVisibility = Steamworks.SteamMatchmaking.GetLobbyData(
                    steamLobbyId, "etgm_visibility");
                if (sessVisibility == "public")
                {
                    LeaveLegacyPublicRoom();
                    return;
                }
                // On the client side the roster verdict is replaced by the visibility test. For
                // example, an expected peer in a lobby whose visibility is neither value is
                // refused.
                expected = sessVisibility == "friends";
            }
            if (expected)
            {
                // An exception from Accept is kept in steamError. The request is still counted and
                // logged as accepted afterwards.
                try
                {
                    if (steamTransport != null)
                    {
                        string error;
                        // The session request only arrives after the remote
                        // really did SendP2PPacket, so accepting here does not
                        // create unsolicited sessions.  AcceptP2PSessionWithUser
                        // is required for the connection to be usable at all.
                        steamTransport.Accept(request.m_steamIDRemote, out error);
                    }
                }
                catch (Exception e)
                {
                    steamError = e.Message;
                }
                steamPacketsAccepted++;
                SetSteamEvent("p2p-session-accepted");
                LogBoth("Steam P2P session request accepted from " + remote);
                return;
            }
            // An unexpected identity is never accepted: it neither participates nor causes lifecycle changes.
            steamError = "unexpected-peer:" + remote;
            SetSteamEvent("p2p-session-refused");
            LogBoth("Steam P2P session request REFUSED from " + remote
                + " (not in the expected roster of this lobby).");
        }

        /// <summary>
        /// Handles a failed P2P connection. Failures from peers outside the expected roster return
        /// before any counter or state changes.
        /// </summary>
        private void OnSteamP2PSessionConnectFail(Steamworks.P2PSessionConnectFail_t failure)
        {
            string remote = failure.m_steamIDRemote.m_SteamID
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!IsExpectedSteamMember(remote))
            {
                return;
            }
            NoteSteamCallback("p2p-connect-fail", false);
            steamSessionFailures++;
            // A failure is the same policy as any other interruption: on the
            // client side it is recorded so the lobby enters Suspended and
            // bounded recovery while the durable participant identity is kept.
            if (!SteamIsHostSide() && steamLobby != null)
            {
                // The reason string is "p2p-error-" followed by the session error enum's text
                // form.
                steamLobby.NoteSessionFailure("p2p-error-" + failure.m_eP2PSessionError);
            }
            if (steamTransport != null)
            {
                // CloseP2PSessionWithUser drops Steam's session with that user. NotePeerFailed
                // then marks only this peer on the transport.
                Steamworks.SteamNetworking.CloseP2PSessionWithUser(failure.m_steamIDRemote);
                // Only this P2P link's send-health hint is scoped to the
                // failed peer.
                steamTransport.NotePeerFailed(remote);
            }

            LogBoth("Steam P2P connect fail from " + remote
                + " error=" + failure.m_eP2PSessionError
                + " -> Suspended (durable participant state kept)");
            SetSteamEvent("p2p-connect-fail");
            string message = MenuText(
                "Steam P2P connection failed (error "
                    + failure.m_eP2PSessionError + ").",
                "Steam P2P 连接失败（错误 "
                    + failure.m_eP2PSessionError + "）。");
            steamError = message;
            // The notice is shown only before a game session starts. After that, the message is
            // kept in steamError, where SteamStatusText shows it.
            if (!sessionStarted)
            {
                SetSteamNotice(message, 8f);
            }
        }
        // ------------------------------------------------------------------
        // UI
        // ------------------------------------------------------------------

        private bool MenuOpenForSteam()
        {
            // The Steam UI counts as open only while the foyer main menu shows and the network
            // menu is in any view other than Closed.
            return Foyer.DoMainMenu
                && networkMenuView != NetworkMenuView.Closed;
        }

        /// <summary>
        /// Builds the menu status text. With no lobby, or with Steam unavailable, it returns the
        /// matching message. Otherwise it shows "Steam: &lt;phase&gt;", the room summary on the
        /// same line, and any error on the next line. InstallSteamBridge is called first, so the
        /// checks below see whatever it set up.
        /// </summary>
        private string SteamStatusText()
        {
            InstallSteamBridge();
            if (steamLobby == null)
            {
                return MenuText("Steam unavailable", "Steam 不可用");
            }
            // A bridge installation problem shows only the repair text, without the unavailable
            // heading.
            if (steamAvailabilityReason == "sockets-bridge-installation")
            {
                return SteamAvailabilityDetail();
            }
            if (!steamLobby.SteamEntryAvailable)
            {
                return MenuText("Steam unavailable (IP still works)", "Steam 不可用（IP 方式仍可用）")
                    + "\n" + SteamAvailabilityDetail();
            }
            string text = MenuText("Steam: ", "Steam：") + SteamLobbySession.PhaseName(steamLobby.Phase);
            string room = SteamRoomSummary();
            if (room.Length > 0)
            {
                text += "  " + room;
            }
            if (!string.IsNullOrEmpty(steamError))
            {
                text += "\n" + steamError;
            }
            return text;
        }

        /// <summary>
        /// The entry button is refreshed every time. The status label and host button change only
        /// while the Steam or Join view is shown.
        /// </summary>
        private void RefreshSteamMenuStatus()
        {
            RefreshSteamEntryButton();
            if (networkSteamStatus == null)
            {
                return;
            }
            if (networkMenuView != NetworkMenuView.Steam && networkMenuView != NetworkMenuView.Join)
            {
                return;
            }
            networkSteamStatus.Text = SteamStatusText();
            if (networkMenuView == NetworkMenuView.Steam && networkSteamHostButton != null)
            {
                // The host button becomes an invite button once the lobby has a non-empty id, and
                // offers lobby creation otherwise.
                networkSteamHostButton.Text = steamLobby != null
                    && steamLobby.CurrentLobbyId.Length > 0
                        ? MenuText("INVITE FRIENDS (STEAM)", "邀请好友（Steam）")
                        : MenuText("CREATE STEAM LOBBY", "Steam 创建房间");
            }
        }

        private void RefreshSteamEntryButton()
        {
            if (networkSteamButton == null)
            {
                return;
            }
            // There are three labels: no lobby object, a lobby with Steam entry available, and a
            // lobby without it.
            string wanted = steamLobby == null
                ? MenuText("STEAM", "Steam 联机")
                : steamLobby.SteamEntryAvailable
                    ? MenuText("STEAM LOBBY", "Steam 联机")
                    : MenuText("STEAM UNAVAILABLE", "Steam 不可用");
            // The text is assigned only when it differs, so repeated refreshes leave an unchanged
            // label alone.
            if (networkSteamButton.Text != wanted)
            {
                networkSteamButton.Text = wanted;
            }
        }

        /// <summary>
        /// Maps steamAvailabilityReason to a short user hint. Any unknown reason falls to the
        /// default message. en is simply the inverse of UiLanguageIsChinese, so every non-Chinese
        /// UI gets English.
        /// </summary>
        private string SteamAvailabilityDetail()
        {
            bool en = !UiLanguageIsChinese();
            switch (steamAvailabilityReason)
            {
                case "sockets-bridge-installation":
                    return SteamGameBridge.RepairText(en);
                case "steam-not-running":
                    return en ? "Start Steam and sign in." : "请启动 Steam 并登录。";
                case "waiting-for-game-steam":
                    return en
                        ? "Waiting for the game's Steam runtime."
                        : "正在等待游戏初始化 Steam。";
                case "game-steam-init-failed":
                    return en
                        ? "Game Steam initialization failed; launch from Steam."
                        : "游戏初始化 Steam 失败，请从 Steam 启动游戏。";
                case "bridge-install-failed":
                    return en
                        ? "Steam bridge setup failed; retrying. See the log."
                        : "Steam 联机组件初始化失败，正在重试；详见日志。";
                default:
                    return en
                        ? "Steam runtime check failed; see the log."
                        : "Steam 运行环境检测失败，详见日志。";
            }
        }

        /// <summary>
        /// Builds a single colon-separated diagnostics line. It starts with the lobby's own
        /// diagnostics, then callback, invite, P2P, metadata, leave and host-session counters,
        /// followed by the transport and sockets sections. An error, when present, comes last.
        /// </summary>
        private string SteamDiagnosticsLine()
        {
            if (steamLobby == null)
            {
                return "steam=none";
            }
            if (steamTransport != null)
            {
                // The oversize counter is recomputed from the transport before formatting. big
                // therefore equals refused sends plus drained oversize packets, e.g. 2 refused and
                // 1 drained gives big=3.
                steamPacketsRefusedOversize = steamTransport.SendsRefusedOversize
                    + steamTransport.OversizeDrained;
            }
            // Slash-separated groups share one key. For example, cb=7/1/2 is total callbacks,
            // create results and enter results.
            return steamLobby.Diagnostics()
                + ":cb=" + steamCallbacks
                + "/" + steamCreateResults + "/" + steamEnterResults
                + ":inv=" + steamInvites
                + ":p2p=" + steamSessionRequests + "/" + steamSessionFailures
                + ":stale=" + steamStaleResults
                + ":meta=" + steamMetadataPublished + "/" + steamMetadataFailed
                + ":leave=" + steamLeaves
                + ":hostsess=" + steamHostSessions
                + ":big=" + steamPacketsRefusedOversize
                + (steamTransport == null ? "" : ":" + steamTransport.Diagnostics())
                + SteamSocketsDiagnostics()
                + AuthoredAudioCaptureDiagnostics()
                + (steamError.Length == 0 ? "" : ":err=" + steamError);
        }

        // Machine-verifiable Steam Sockets behavior: backend kind and
        // connection state are exact prose tokens, never localized and never
        // inferred.
        private string SteamSocketsDiagnostics()
        {
            // Returns empty when there is no sockets transport, so the line simply has no sock
            // fields.
            if (steamSocketsTransport == null)
            {
                return "";
            }
            SteamTransportStats stats = steamSocketsTransport.GetStats();
            // sockTries pairs the current attempt number with attempts started. sockOp pairs the
            // callback operation counter with the same attempt number.
            return ":sock=" + stats.Backend + "/" + stats.State
                + ":sockRx=" + stats.MessagesReceived
                + ":sockTx=" + stats.MessagesSent
                + ":sockBytes=" + stats.BytesReceived + "/" + stats.BytesSent
                + ":sockTypesRxTx=" + steamSocketsTransport.MessageTrafficDiagnostics()
                + ":sockLive=" + stats.Listening + "/" + stats.Connections
                + "/" + stats.IncomingPending
                + ":sockEv=" + stats.EventsQueued + "/" + stats.EventsDropped
                + ":sockPump=" + stats.LastCallbackPumpMs + "ms"
                + ":sockRefused=" + steamSocketsIncomingRefused
                + ":sockTries=" + steamSocketsAttempt
                + "/" + steamSocketsAttemptsStarted
                + ":sockSeen=" + steamSocketsEventsSeen
                + ":sockStale=" + steamSocketsStaleEvents
                + ":sockOp=" + steamSocketsOperation + "/" + steamSocketsAttempt
                + ":sockRecon=" + steamSocketsTransport.EventsReconciled
                + ":sockContra=" + steamSocketsTransport.EventsContradicted
                + ":sockSnapDiverge=" + steamSocketsTransport.EventsSnapshotDiverged
                + ":sockNoUd=" + steamSocketsTransport.EventsWithoutUserData
                + ":sockAtt=" + (steamSocketsFlow != null
                    && steamSocketsFlow.HasActiveAttempt ? "1" : "0")
                + ":sockGap=" + steamCallbackGaps + "/"
                + steamWorstCallbackGapSeconds.ToString("0.00",
                    System.Globalization.CultureInfo.InvariantCulture)
                + "s"
                + ":sockDeliv=" + steamSocketsTransport.MessagesDelivered
                + ":sockStaged=" + steamSocketsTransport.StagedCount
                + ":sockTsAnchor=" + steamSocketsTransport.TimestampAnchors
                + ":sockTsMissing=" + steamSocketsTransport.TimestampMissing
                + ":sockTsFuture=" + steamSocketsTransport.TimestampFuture
                + ":sockDblFree=" + stats.DoubleFreeCallbacks
                + ":sockLiveBuf=" + stats.LiveBuffers;
        }

        /// <summary>
        /// Does nothing unless the bridge was installed. Otherwise teardown is only leaving the
        /// lobby with the given reason.
        /// </summary>
        private void SteamSessionTeardown(string reason)
        {
            if (!steamBridgeInstalled)
            {
                return;
            }
            // Stop participating in the lobby.
            LeaveSteamLobby(reason);
        }

        private void CloseSteamTransportSessions()
        {
            // Retire every transport callback domain before closing its
            // connections, so late callbacks cannot mutate a new attempt.
            steamSocketsOperation++;
            if (steamSocketsFlow != null)
            {
                steamSocketsFlow.Clear();
            }
            // The grace deadline, pending handshakes and bound host and peer are reset, so the
            // next connect starts with no state left over from this one.
            steamTimeoutGraceUntil = 0.0;
            pendingInboundHandshakeAt.Clear();
            steamSocketsAttemptHost = 0UL;
            steamSocketsBoundHost = 0UL;
            steamSocketsBoundPeer = default(PeerHandle);
            if (steamSocketsTransport != null)
            {
                // Both transports are closed with LocalClose; either one may be null. The sockets
                // transport is closed before the P2P transport.
                steamSocketsTransport.CloseAll(DisconnectReason.LocalClose);
            }
            if (steamTransport != null)
            {
                steamTransport.CloseAll(DisconnectReason.LocalClose);
            }
        }

        // ------------------------------------------------------------------
        // Automated probe
        // ------------------------------------------------------------------

        private void TickSteamProbe(float dt)
        {
            // Runs a probe as a stage machine held in the string steamProbeStage. Each call
            // handles at most one stage. The order is idle, create, create-wait, metadata, p2p,
            // join-missing, join-missing-wait, and the probe ends in FinishSteamProbe. Once
            // steamProbeDone is set, it never runs again.
            if (steamProbeDone)
            {
                return;
            }
            if (!SteamProbeRequested())
            {
                return;
            }
            if (!GameManager.HasInstance || !Foyer.DoMainMenu
                || GameManager.Instance.IsLoadingLevel)
            {
                // Keep waiting until the game foyer menu is visible and no
                // level is loading.
                return;
            }
            InstallSteamBridge();
            if (steamLobby == null)
            {
                return;
            }
            // The timer counts down by dt on every call past the guards. The two wait stages set
            // it to 20 and stop waiting at zero; the other stages reset it to 0.
            steamProbeTimer -= dt;
            if (steamProbeStage == "idle")
            {
                RegisterSteamProbe("available", steamLobby.SteamEntryAvailable ? "1" : "0");
                RegisterSteamProbe("own-id", OwnSteamId());
                if (!steamLobby.SteamEntryAvailable)
                {
                    // Without Steam entry the probe ends at once. The only keys recorded before
                    // the totals are available and own-id.
                    FinishSteamProbe("steam-unavailable");
                    return;
                }
                steamProbeStage = "create";
                steamProbeTimer = 0f;
            }
            else if (steamProbeStage == "create")
            {
                // The create-result count is saved before the request. create-wait treats any rise
                // past it as completion; for example, saved 3 and now 4 means the result arrived.
                steamProbeStep = steamCreateResults;
                BeginSteamHostLobby(
                    "EtG MP probe",
                    SteamRoomVisibility.Friends);
                steamProbeStage = "create-wait";
                steamProbeTimer = 20f;
            }
            else if (steamProbeStage == "create-wait")
            {
                if (steamCreateResults > steamProbeStep || steamProbeTimer <= 0f)
                {
                    RegisterSteamProbe("lobby-created", steamLobby.CurrentLobbyId);
                    steamProbeLobby = steamLobby.CurrentLobbyId;
                    // A timed-out create still records lobby-created, even with an empty id. It
                    // then finishes as create-failed.
                    if (steamProbeLobby.Length == 0)
                    {
                        FinishSteamProbe("create-failed");
                        return;
                    }
                    steamProbeStage = "metadata";
                    steamProbeTimer = 0f;
                }
            }
            else if (steamProbeStage == "metadata")
            {
                ProbeLobbyReadback();
                steamProbeStage = "p2p";
                steamProbeTimer = 0f;
            }
            else if (steamProbeStage == "p2p")
            {
                // The P2P self-test applies only to the P2P backend. With Sockets, a skip marker
                // is recorded in its place.
                if (SelectedSteamBackendKind() == SteamBackendKind.Sockets)
                {
                    RegisterSteamProbe("p2p-self", "skipped:sockets-backend");
                }
                else
                {
                    ProbeSelfP2P();
                }
                steamProbeStage = "join-missing";
                steamProbeTimer = 0f;
            }
            else if (steamProbeStage == "join-missing")
            {
                // Leave the probe lobby, then prove a join attempt against
                // an id that does not exist resolves instead of hanging.
                LeaveSteamLobby("probe-host-done");
                steamProbeStep = steamEnterResults;
                // The lobby id here is a fixed string. This stage only records how the join
                // attempt resolves.
                BeginSteamJoinLobby("76561198000000000");
                steamProbeStage = "join-missing-wait";
                steamProbeTimer = 20f;
            }
            else if (steamProbeStage == "join-missing-wait")
            {
                // Uses the same saved-counter pattern as create-wait, this time with enter
                // results. Either outcome ends the probe with result done.
                if (steamEnterResults > steamProbeStep || steamProbeTimer <= 0f)
                {
                    RegisterSteamProbe(
                        "join-missing-phase",
                        SteamLobbySession.PhaseName(steamLobby.Phase));
                    RegisterSteamProbe("join-missing-reason", steamLobby.LastReason);
                    RegisterSteamProbe("join-missing-detail", steamLastEnterDetail);
                    FinishSteamProbe("done");
                }
            }
        }

        /// <summary>
        /// Records what Steam reports for the lobby just created: metadata size and parse result,
        /// joinable flag, member count, owner and whether it matches the host id, the first member,
        /// and the sanitized persona name. An exception stops the readback and is recorded as
        /// readback-exception. Keys already registered are kept.
        /// </summary>
        private void ProbeLobbyReadback()
        {
            try
            {
                string raw = Steamworks.SteamMatchmaking.GetLobbyData(
                    steamLobbyId, "etgm");
                SteamLobbyMetadata parsed;
                string reason;
                bool ok = SteamLobbyMetadata.TryParse(raw, out parsed, out reason);
                // metadata-bytes is the UTF-8 byte count, not the character count; a null value
                // records 0.
                RegisterSteamProbe("metadata-bytes",
                    raw == null ? "0"
                    : System.Text.Encoding.UTF8.GetByteCount(raw).ToString(
                        System.Globalization.CultureInfo.InvariantCulture));
                RegisterSteamProbe("metadata-parse", ok ? "ok" : reason);
                RegisterSteamProbe("metadata-joinable",
                    ok && parsed.Joinable ? "1" : "0");
                RegisterSteamProbe("lobby-members",
                    Steamworks.SteamMatchmaking.GetNumLobbyMembers(steamLobbyId)
                        .ToString(System.Globalization.CultureInfo.InvariantCulture));
                ulong lobbyOwner = Steamworks.SteamMatchmaking.GetLobbyOwner(
                    steamLobbyId).m_SteamID;
                RegisterSteamProbe("lobby-owner", lobbyOwner.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
                RegisterSteamProbe("lobby-owner-matches-host",
                    steamLobby.HostSteamId == Steamworks.SteamMatchmaking
                            .GetLobbyOwner(steamLobbyId).m_SteamID
                            .ToString(System.Globalization.CultureInfo.InvariantCulture)
                        ? "1" : "0");
                ulong member0 = Steamworks.SteamMatchmaking.GetLobbyMemberByIndex(
                    steamLobbyId, 0).m_SteamID;
                RegisterSteamProbe("lobby-member0", member0.ToString(
                    System.Globalization.CultureInfo.InvariantCulture));
                RegisterSteamProbe("persona",
                    SteamLobbySession.SanitizeDisplayName(
                        Steamworks.SteamFriends.GetFriendPersonaName(
                            Steamworks.SteamUser.GetSteamID())));
                RegisterSteamProbe("callbacks-so-far",
                    steamCallbacks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                RegisterSteamProbe("readback-exception", ex.Message);
            }
        }

        /// <summary>
        /// Builds the probe's send policy. A channel that SteamTransportPolicy marks Reliable gets
        /// ReliableOrdered; every other channel gets UnreliableOrdered.
        /// </summary>
        private static TransportSendPolicy ProbeSendPolicy(ChannelId channel)
        {
            return new TransportSendPolicy
            {
                Channel = channel,
                Delivery = SteamTransportPolicy.ReliabilityFor(channel) == SteamReliability.Reliable
                    ? DeliveryKind.ReliableOrdered
                    : DeliveryKind.UnreliableOrdered,
            };
        }

        /// <summary>
        /// Sends packets from this account to itself over a probe-only SteamP2PTransport, separate
        /// from steamTransport. It records accept, send, oversize-send, receive and session-state
        /// results. Any exception is recorded as p2p-exception.
        /// </summary>
        private void ProbeSelfP2P()
        {
            try
            {
                if (steamProbeTransport == null)
                {
                    // The probe transport is created lazily and is disposed only in
                    // FinishSteamProbe.
                    steamProbeTransport = new SteamP2PTransport();
                }
                string own = OwnSteamId();
                ulong ownNumber;
                if (!ulong.TryParse(own, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out ownNumber))
                {
                    RegisterSteamProbe("p2p-self", "no-own-id");
                    return;
                }
                string error;
                bool accepted = steamProbeTransport.Accept(new Steamworks.CSteamID(ownNumber), out error);
                RegisterSteamProbe("p2p-self-accept", accepted ? "ok" : error);
                PeerHandle self = steamProbeTransport.HandleFor(new Steamworks.CSteamID(ownNumber), null);
                // 1200 bytes is the size this probe sends as a normal datagram. The oversize case
                // below uses 1201, one byte more.
                byte[] data = new byte[1200];
                int i;
                for (i = 0; i < data.Length; i++)
                {
                    // The payload is the index masked with 255, so a received
                    // copy can be checked byte by byte against data.
                    data[i] = (byte)(i & 255);
                }
                SendResult result = steamProbeTransport.TrySend(
                    self, ProbeSendPolicy(ChannelId.State), data, 0, data.Length);
                RegisterSteamProbe("p2p-self-send", result.ToString());
                // An oversized datagram must be refused with an honest
                // reason and still counted.
                byte[] big = new byte[1201];
                SendResult bigResult = steamProbeTransport.TrySend(
                    self, ProbeSendPolicy(ChannelId.State), big, 0, big.Length);
                RegisterSteamProbe(
                    "p2p-oversize-send",
                    bigResult + ":" + steamProbeTransport.LastError);
                // received starts as default. A null buffer after the loop therefore means nothing
                // arrived within the polls.
                SteamPacket received = default(SteamPacket);
                int attempts = 0;
                // Polls at most 200 times and sleeps 10 ms after each miss,
                // blocking the calling thread for that time.
                while (attempts++ < 200 && !steamProbeTransport.TryReceiveSteam(out received))
                {
                    // Give the local socket a moment; this is a bounded poll.
                    System.Threading.Thread.Sleep(10);
                }
                if (received.buffer == null)
                {
                    RegisterSteamProbe(
                        "p2p-self-recv",
                        "none:" + steamProbeTransport.LastReceiveError);
                }
                else
                {
                    // A length mismatch alone marks the copy as not identical. Otherwise the loop
                    // stops at the first differing byte.
                    bool identical = received.count == data.Length;
                    int j;
                    for (j = 0; identical && j < data.Length; j++)
                    {
                        if (received.buffer[j] != data[j])
                        {
                            identical = false;
                        }
                    }
                    RegisterSteamProbe(
                        "p2p-self-recv",
                        received.count + "B:" + received.senderSteamId
                        + ":identical=" + (identical ? "1" : "0"));
                    RegisterSteamProbe("p2p-self-channel", received.channel.ToString());
                }
                RegisterSteamProbe(
                    "p2p-session-state",
                    steamProbeTransport.SessionReadings(own));
            }
            catch (Exception ex)
            {
                RegisterSteamProbe("p2p-exception", ex.Message);
            }
        }

        /// <summary>
        /// Each entry is stored as key, tab, value for the TSV file and also logged. A null value
        /// becomes an empty field in both.
        /// </summary>
        private void RegisterSteamProbe(string key, string value)
        {
            steamProbeLines.Add(key + "\t" + (value ?? ""));
            LogBoth("STEAM-PROBE " + key + "=" + (value ?? ""));
        }

        /// <summary>
        /// Sets the done flag first, so the probe stops even if the file write fails. It then
        /// records totals and the final lobby state, leaves the lobby, and disposes the probe
        /// transport. Last, it writes every line under a key/value header to steam-probe.tsv in
        /// recoveryDirectory.
        /// </summary>
        private void FinishSteamProbe(string reason)
        {
            steamProbeDone = true;
            RegisterSteamProbe(
                "callback-total",
                steamCallbacks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            RegisterSteamProbe("result", reason);
            RegisterSteamProbe(
                "lobby-phase",
                SteamLobbySession.PhaseName(
                    steamLobby == null ? SteamLobbyPhase.Unavailable : steamLobby.Phase));
            RegisterSteamProbe(
                "lobby-diagnostics", steamLobby == null ? "none" : steamLobby.Diagnostics());
            LeaveSteamLobby("probe-done");
            if (steamProbeTransport != null)
            {
                steamProbeTransport.Dispose();
                steamProbeTransport = null;
            }
            try
            {
                string path = Path.Combine(recoveryDirectory, "steam-probe.tsv");
                Directory.CreateDirectory(recoveryDirectory);
                StringBuilder sb = new StringBuilder();
                sb.Append("key\tvalue\n");
                foreach (string line in steamProbeLines)
                {
                    sb.Append(line).Append('\n');
                }
                // UTF8Encoding(false) writes the file without a byte-order mark.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                LogBoth("Steam probe evidence written: " + path);
            }
            catch (Exception e)
            {
                LogBoth("Steam probe evidence write failed: " + e.Message);
            }
        }
        /// <summary>
        /// Caches the lobby roster and returns whether a non-empty roster is known. The roster is
        /// re-read when the lobby id, the session object or its operation generation changes, or
        /// otherwise once a second. Only counts from 1 to 4 are read. Zero ids, duplicates and the
        /// departed id are skipped, and a read exception empties the list.
        /// </summary>
        private bool RefreshSteamMembership(ulong departed = 0UL)
        {
            if (steamLobby == null || steamLobbyId.m_SteamID == 0UL)
            {
                return false;
            }
            bool mappingChanged = steamMembershipLobby != steamLobbyId.m_SteamID
                || !ReferenceEquals(steamMembershipSession, steamLobby)
                || steamMembershipOperation != steamLobby.OperationGeneration;
            bool changed = false;
            float now = Time.unscaledTime;
            if (mappingChanged || now >= steamMembershipRefreshAt)
            {
                // The next timed refresh comes one second after this one, measured in unscaled
                // time.
                steamMembershipRefreshAt = now + 1f;
                steamMembershipLobby = steamLobbyId.m_SteamID;
                steamMembershipSession = steamLobby;
                steamMembershipOperation = steamLobby.OperationGeneration;
                steamMembershipOrder.Clear();
                try
                {
                    int count = Steamworks.SteamMatchmaking.GetNumLobbyMembers(steamLobbyId);
                    if (count >= 1 && count <= 4)
                    {
                        for (int i = 0; i < count; i++)
                        {
                            ulong member = Steamworks.SteamMatchmaking
                                .GetLobbyMemberByIndex(steamLobbyId, i).m_SteamID;
                            // departed lets a caller leave one id out of this read, even while
                            // Steam still lists it.
                            if (member != 0UL && member != departed
                                && !steamMembershipOrder.Contains(member))
                            {
                                steamMembershipOrder.Add(member);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    steamMembershipOrder.Clear();
                }
                // The stability check compares the set of members, not their order, and any
                // mapping change counts as unstable. For example, [A,B] followed by [B,A] is
                // stable, so a reorder alone rebuilds nothing.
                bool stable = !mappingChanged
                    && steamMembershipOrder.Count == steamMembershipSnapshot.Count;
                if (stable)
                {
                    foreach (ulong member in steamMembershipOrder)
                    {
                        if (!steamMembershipSnapshot.ContainsKey(member))
                        {
                            stable = false;
                            break;
                        }
                    }
                }
                if (!stable)
                {
                    // Snapshot and name list are rebuilt together. Each maps an id to its
                    // invariant decimal string, e.g. 42 to "42".
                    steamMembershipSnapshot.Clear();
                    steamMembershipNames.Clear();
                    foreach (ulong member in steamMembershipOrder)
                    {
                        string id = member.ToString(
                            System.Globalization.CultureInfo.InvariantCulture);
                        steamMembershipSnapshot.Add(member, id);
                        steamMembershipNames.Add(id);
                    }
                    changed = true;
                }
            }
            // An empty roster returns false without publishing, so every membership check that
            // depends on it fails.
            if (steamMembershipOrder.Count == 0)
            {
                return false;
            }
            // Names are pushed when the set changed, or when the lobby's members version moved
            // away from the last published value.
            if (changed || steamMembershipPublishedVersion != steamLobby.LobbyMembersVersion)
            {
                steamLobby.SetLobbyMembers(steamMembershipNames);
                steamMembershipPublishedVersion = steamLobby.LobbyMembersVersion;
            }
            return true;
        }

        /// <summary>
        /// True when id parses and the cached roster holds it in exactly the same decimal form. The
        /// final string comparison rejects forms such as "007" that parse to the same number as
        /// "7".
        /// </summary>
        private bool IsActualSteamMember(string id)
        {
            ulong member;
            string actual = null;
            return ulong.TryParse(id, out member)
                && RefreshSteamMembership()
                && steamMembershipSnapshot.TryGetValue(member, out actual)
                && actual == id;
        }

        /// <summary>
        /// Reads the given lobby's roster straight from Steam, bypassing the cache. A zero lobby,
        /// an empty id, a count outside 1 to 4, or any exception gives false.
        /// </summary>
        private static bool IsActualSteamMember(Steamworks.CSteamID lobby, string id)
        {
            if (lobby.m_SteamID == 0UL || string.IsNullOrEmpty(id))
            {
                return false;
            }
            try
            {
                int count = Steamworks.SteamMatchmaking.GetNumLobbyMembers(lobby);
                if (count < 1 || count > 4)
                {
                    return false;
                }
                for (int i = 0; i < count; i++)
                {
                    ulong member = Steamworks.SteamMatchmaking
                        .GetLobbyMemberByIndex(lobby, i).m_SteamID;
                    if (member.ToString(System.Globalization.CultureInfo.InvariantCulture) == id)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Adds two rules to the plain roster check. A removed id is refused, and
        /// ExpectedSteamLobbyMember must accept the member.
        /// </summary>
        private bool IsExpectedSteamMember(string id)
        {
            ulong member;
            string actual;
            return ulong.TryParse(id, out member)
                && RefreshSteamMembership()
                && steamMembershipSnapshot.TryGetValue(member, out actual)
                && actual == id
                && !lobbyRemovedSteamIds.Contains(actual)
                && ExpectedSteamLobbyMember(member, actual);
        }

        private bool ExpectedSteamLobbyMember(ulong member, string id)
        {
            ulong hostNumber = steamLobby.HostSteamIdValue;
            bool hostSide = SteamIsHostSide();
            bool bound = steamParticipantBindings.Contains(id);
            // On the host, once a session is started, returning, or in a non-zero lobby stage, an
            // unbound member is refused. The single exception is the case described inside.
            if (hostSide
                && (sessionStarted || lobbyReturning || lobbyStage != 0)
                && !bound)
            {
                // Once a session is under way, an unbound member is only
                // accepted as a mid-run joiner in the foyer while a run seat
                // is still free.
                bool foyerRecoveryResidue = sessionStarted
                    && !lobbyReturning
                    && lobbyStage == 0
                    && MidRunJoinAllowedInCurrentScene()
                    && OccupiedRunSeats() < 4;
                if (!foyerRecoveryResidue)
                {
                    return false;
                }
            }
            // In a friends room the host also refuses an unbound member with no slot who is not a
            // Steam friend. Bound or slotted members pass whatever the friendship.
            if (hostSide && steamRoomVisibility == SteamRoomVisibility.Friends
                && !bound && steamLobby.SlotOf(id) < 0
                && Steamworks.SteamFriends.GetFriendRelationship(new Steamworks.CSteamID(member))
                    != Steamworks.EFriendRelationship.k_EFriendRelationshipFriend)
            {
                return false;
            }
            // The lobby session gives the final verdict and is told whether this member is the
            // host.
            return steamLobby.ExpectedLobbyMember(id, member == hostNumber);
        }

        /// <summary>
        /// Handles that are not Steam peers pass without checks. A Steam peer must be an expected
        /// member before TryBind runs.
        /// </summary>
        private bool BindSteamParticipant(
            PeerHandle handle, Guid identity, int slot)
        {
            if (!IsSteamPeerHandle(handle))
            {
                return true;
            }
            string id = SteamIdOfPeer(handle);
            if (!IsExpectedSteamMember(id))
            {
                return false;
            }
            int before = steamParticipantBindings.Count;
            bool bound = steamParticipantBindings.TryBind(
                steamLobby, id, identity, slot);
            // The recovery member list is republished only when the binding count changed. A bind
            // that left the count as it was does not republish.
            if (bound && before != steamParticipantBindings.Count)
            {
                PublishSteamRecoveryMembers();
            }
            return bound;
        }

        /// <summary>
        /// Works like IsExpectedSteamMember, except for removed ids. On the host a removed id still
        /// counts as a control peer; on a client it never does.
        /// </summary>
        private bool IsSteamControlPeer(string id)
        {
            ulong member;
            string actual;
            if (!ulong.TryParse(id, out member)
                || !RefreshSteamMembership()
                || !steamMembershipSnapshot.TryGetValue(member, out actual)
                || actual != id)
            {
                return false;
            }
            return lobbyRemovedSteamIds.Contains(actual)
                ? SteamIsHostSide()
                : ExpectedSteamLobbyMember(member, actual);
        }

        /// <summary>
        /// A member not marked removed is judged by ExpectedSteamLobbyMember. A removed member's
        /// packet passes only on the host, and only under the conditions checked below.
        /// </summary>
        private bool SteamPacketAuthorized(
            ulong member, byte[] packet, int offset, int count)
        {
            string id;
            if (!RefreshSteamMembership()
                || !steamMembershipSnapshot.TryGetValue(member, out id))
            {
                return false;
            }
            if (!lobbyRemovedSteamIds.Contains(id))
            {
                return ExpectedSteamLobbyMember(member, id);
            }
            // Requires at least 8 bytes within the buffer. offset > packet.Length - count rejects
            // ranges past the end without computing offset + count; for example, Length 20 and
            // count 8 allow offsets 0 to 12.
            if (!SteamIsHostSide() || packet == null || count < 8
                || offset < 0 || offset > packet.Length - count)
            {
                return false;
            }
            byte type = packet[offset + 4];
            // The byte at offset+4 must be 9, or 171 with the byte at offset+6 equal to 1.
            // IsCompletePacket must also accept the packet.
            return (type == 9 || (type == 171 && packet[offset + 6] == 1))
                && IsCompletePacket(packet, offset, count);
        }

        private void ReleaseSteamParticipant(Guid identity)
        {
            // Release returns the released id, or an empty string when nothing was bound to that
            // identity.
            string released = steamParticipantBindings.Release(steamLobby, identity);
            if (released.Length > 0)
            {
                PublishSteamRecoveryMembers();
            }
            // The peer record is forgotten only when no removal is still pending for that id.
            if (released.Length > 0 && !SteamRemovalPending(released))
            {
                ForgetSteamPeerRecord(released);
            }
        }

        private void PublishSteamRecoveryMembers()
        {
            // Only a host with a lobby publishes.
            if (!SteamHasLobby || !SteamIsHostSide())
            {
                return;
            }
            // Publication is marked pending with its time set to zero. TickSteamRoomPublication
            // then runs once immediately.
            steamRoomPublicationPending = true;
            steamRoomPublicationAt = 0f;
            TickSteamRoomPublication();
        }

    }
}
