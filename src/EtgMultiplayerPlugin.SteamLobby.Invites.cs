/*
 * Drives the Steam side of joining and running a room: it turns overlay invites and a command-line
 * lobby id into join requests, issues the Steam lobby join, and routes each lobby-enter result
 * through generation and id checks into a decision from steamLobby. That decision either opens a
 * gameplay transport (the Sockets backend or the legacy P2P path) and starts a client session, or
 * releases the half-built join. Lobby chat updates and a one-second roster tick keep the member
 * list, board entries, room presence and session-failure state current. TickSteamBridge calls the
 * per-frame work in a fixed order, and it shares steamLobby, steamLobbyId, steamError and the
 * notice fields with every other method here.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using EtgMultiplayer;
using Steamworks;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns false on every refusal. Unavailable Steam, a bad id and a failed call also set
        /// an event or steamError. A busy state (hosting, a manual peer, a started session, a phase
        /// other than Idle, or four pending join callbacks) returns false without setting either.
        /// </summary>
        public bool BeginSteamJoinLobby(string lobbyId)
        {
            // Cleared first so that a message from an earlier attempt does not outlive a request
            // that goes through.
            steamError = "";
            InstallSteamBridge();
            if (steamLobby == null || !steamLobby.SteamEntryAvailable) {
                steamError = SteamAvailabilityDetail();
                SetSteamEvent("unavailable"); return false;
            }
            if (hosting || HasManualPeer || sessionStarted || steamLobby.Phase != SteamLobbyPhase.Idle
                || steamPendingJoins.Count >= 4) return false;
            // A null id becomes empty. The trimmed text must parse as an invariant decimal ulong,
            // so " 123 " is accepted and "12a" ends with bad-lobby-id. The trimmed text is also
            // kept as the id the callback must match.
            string text = (lobbyId ?? "").Trim();
            ulong rawLobby;
            if (!ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out rawLobby)) {
                SetSteamEvent("bad-lobby-id"); return false;
            }
            // A zero fingerprint means content is not ready, so the join is refused. Any other
            // value is stored as eight uppercase hex digits: 0x1A2B becomes "00001A2B".
            uint content = LocalContentFingerprint();
            if (content == 0) {
                steamError = MenuText("Game content is still loading.", "游戏内容仍在加载，请稍后重试。"); return false;
            }
            steamContentHash = content.ToString("X8", CultureInfo.InvariantCulture);
            // The generation returned here is what HandleSteamLobbyEnter later compares against
            // steamLobby.OperationGeneration.
            steamOperation = steamLobby.BeginJoinLobby(text);
            SteamLobbyCalls<LobbyEnter_t>.Slot slot = null;
            SteamAPICall_t call;
            try {
                // Copied into locals so the lambda captures this attempt's values and not fields
                // that later calls overwrite.
                int generation = steamOperation;
                string expected = text;
                // The slot is reserved before JoinLobby runs, and the returned call handle is
                // bound to it afterwards. The 20-second unscaled deadline is checked by
                // TickSteamBridge, and a successful, non-stale callback resets it to zero.
                slot = steamPendingJoins.Reserve((entered, io) =>
                    HandleSteamLobbyEnter(generation, expected, entered, io));
                call = SteamMatchmaking.JoinLobby(new CSteamID(rawLobby));
                slot.Set(call);
                steamOperationDeadline = Time.unscaledTime + 20f;
            } catch (Exception e) {
                if (slot != null) slot.Cancel();
                steamError = e.Message;
                steamLobby.HandleLobbyEnter(steamOperation, false, "", "", 0, WireProtocol.CompatibilityRevision, 10,
                    steamContentHash, ActiveSteamTransportCapability, false, false);
                SetSteamEvent("join-call-failed:" + e.Message); return false;
            }
            LogBoth("Steam lobby join requested: lobby=" + text + " gen=" + steamOperation);
            return true;
        }

        /// <summary>
        /// Handles the lobby-enter result for one join attempt. A result is stale when steamLobby
        /// is gone, a newer generation has started, or the lobby id differs from the requested
        /// text. Stale results are still counted, then released through ReleaseStaleSteamLobby, and
        /// they leave the timeout deadline untouched.
        /// </summary>
        private void HandleSteamLobbyEnter(int generation, string expected,
                                           LobbyEnter_t result, bool ioFailure)
        {
            bool stale = steamLobby == null || steamLobby.OperationGeneration != generation
                || result.m_ulSteamIDLobby.ToString(CultureInfo.InvariantCulture) != expected;
            NoteSteamCallback("lobby-enter", stale);
            steamEnterResults++;
            if (stale) { ReleaseStaleSteamLobby(result.m_ulSteamIDLobby); return; }
            steamOperationDeadline = 0f;
            // Success needs both no IO failure and the Success response. The host id ("etgm" lobby
            // data) and the member count are read only on success; on failure they stay "" and 0.
            bool success = !ioFailure && result.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            CSteamID room = new CSteamID(result.m_ulSteamIDLobby);
            string lobby = result.m_ulSteamIDLobby.ToString(CultureInfo.InvariantCulture);
            string hostId = success ? SteamMatchmaking.GetLobbyData(room, "etgm") : "";
            int members = success ? SteamMatchmaking.GetNumLobbyMembers(room) : 0;
            steamLastEnterDetail = "response=" + result.m_EChatRoomEnterResponse
                + " locked=" + (result.m_bLocked ? 1 : 0)
                + " io=" + (ioFailure ? 1 : 0)
                + " members=" + members;
            LogBoth("Steam lobby enter callback: response=" + result.m_EChatRoomEnterResponse
                    + " io=" + ioFailure + " lobby=" + lobby + " members=" + members + " gen=" + steamOperation);
            if (steamLobby == null) return;
            bool invalidAuthority = false;
            // A false return leaves both the Steam lobby and steamLobby, then stops. A true return
            // can still set invalidAuthority, which is then passed on to HandleLobbyEnter and
            // blocks the mid-join offer.
            if (success && !ValidateSteamRoomAuthority(room, hostId, out invalidAuthority)) {
                SteamMatchmaking.LeaveLobby(room); steamLobby.Leave("authority-or-discovery-invalid");
                steamError = MenuText("Room unavailable or incompatible.", "房间已失效、权限不足或版本不兼容。"); return;
            }
            int limit = success ? SteamMatchmaking.GetLobbyMemberLimit(room) : 0;
            // A mid-join offer needs a running room ("in_run"), mid-join enabled ("1") and a
            // positive limit not exceeded by the count. With limit 4 and 3 members it is offered;
            // with limit 0 it never is.
            bool midJoinOffer = success && !invalidAuthority
                && SteamMatchmaking.GetLobbyData(room, "etgm_phase") == "in_run"
                && SteamMatchmaking.GetLobbyData(room, "etgm_midjoin") == "1"
                && limit > 0 && members <= limit;
            SteamLobbyDecision next = steamLobby.HandleLobbyEnter(generation, success, lobby, hostId,
                members, WireProtocol.CompatibilityRevision, 10, steamContentHash, ActiveSteamTransportCapability, invalidAuthority, midJoinOffer);
            // steamLobbyId holds the room only after a successful enter; otherwise it returns to
            // the zero id, which other methods read as "no lobby".
            steamLobbyId = success && !stale ? room : default(CSteamID);
            if (success) {
                // The room name is cleaned to at most 64 characters. Any visibility value other
                // than "public", including a missing one, is read as friends-only.
                steamRoomName = SteamRoomText.Clean(SteamMatchmaking.GetLobbyData(room, "etgm_name"), 64);
                steamRoomVisibility = SteamMatchmaking.GetLobbyData(room, "etgm_visibility") == "public"
                    ? SteamRoomVisibility.Public : SteamRoomVisibility.FriendsOnly;
                RefreshSteamRoster();
            }
            // OpenTransport takes priority over ReleaseHalfBuilt. A decision with neither flag
            // only records its reason.
            SetSteamEvent(next.Reason);
            if (next.OpenTransport) OpenSteamTransport(steamLobby.HostSteamId);
            else if (next.ReleaseHalfBuilt) LeaveSteamLobby(next.Reason);
        }

        /// <summary>
        /// Picks the client transport by backend. The Sockets path only starts a connect and
        /// returns at transport-connecting without beginning a client session here. The P2P path
        /// accepts the host session and then begins the client session at once. Either path fails
        /// the attempt when the host id is not a decimal ulong.
        /// </summary>
        private void OpenSteamTransport(string hostSteamId)
        {
            InstallSteamTransport();
            if (SelectedSteamBackendKind() == SteamBackendKind.Sockets) {
                ulong socketHost;
                if (steamSocketsTransport == null || !ulong.TryParse(hostSteamId, out socketHost)) {
                    FailSteamConnectAttempt(false, "no-host-id"); return;
                }
                if (!StartSteamClientConnect(socketHost, false)) {
                    // The failure reason prefers whatever StartSteamClientConnect left in
                    // steamError, and falls back to a generic text when that is empty.
                    string socketFailure = steamError.Length == 0 ? "connect-start-failed" : steamError;
                    FailSteamConnectAttempt(false, socketFailure); return;
                }
                SetSteamEvent("transport-connecting"); return;
            }
            string failure = "";
            ulong hostRawId;
            if (steamTransport == null || !ulong.TryParse(hostSteamId, out hostRawId)) {
                FailSteamConnectAttempt(false, "no-host-id"); return;
            }
            bool opened = steamTransport.Accept(new CSteamID(hostRawId), out failure);
            LogBoth("Steam P2P session open to host " + hostSteamId + ": ok=" + opened
                    + (opened ? "" : " error=" + failure) + " limit=" + 1200 + "B mode=per-policy");
            if (!opened) { FailSteamConnectAttempt(false, failure); return; }
            // steamLobby is told the transport opened before the event and the session start, so
            // its phase moves ahead of the client link.
            if (steamLobby != null) steamLobby.NoteTransportOpened(true, failure);
            SetSteamEvent("transport-open");
            BeginSteamClientSession(new CSteamID(hostRawId));
        }

        /// <summary>
        /// Needs the Steam transport and a valid peer handle, and sets an error and event
        /// otherwise. If ReconnectCurrentClient accepts the handle, the existing client state is
        /// kept and nothing below runs.
        /// </summary>
        private void BeginSteamClientSession(CSteamID host)
        {
            if (!UseSteamTransport()) { steamError = "Steam transport unavailable."; SetSteamEvent("transport-not-selected"); return; }
            PeerHandle peer = steamTransport.HandleFor(host, null);
            if (!peer.IsValid) { steamError = "Steam peer handle unavailable."; SetSteamEvent("transport-no-handle"); return; }
            if (ReconnectCurrentClient(peer)) return;
            // Recovery is prepared with the new peer before the peer, enemy and session state are
            // wiped and the manual peer is set.
            PrepareClientRecovery(peer);
            ClearPeerState(); ClearEnemies(); hosting = false; sessionStarted = false;
            SetManualPeer(peer);
            link = LinkState.Connecting; linkError = ""; sinceLastRx = 999; helloTimer = 0;
            steamJoining = false; steamJoinLobbyTarget = "";
            LogBoth("Steam client session: host=" + host.m_SteamID.ToString(CultureInfo.InvariantCulture)
                    + " transport=" + TransportName(activeTransportKind) + " limit=" + 1200 + "B");
        }

        /// <summary>
        /// Returns true at once when already hosting over Steam, so repeated calls do not reopen
        /// the listener. A refused listener leaves all host state unchanged and records the failure
        /// text.
        /// </summary>
        private bool BeginSteamHostSession()
        {
            if (hosting && UsesSteamTransport) return true;
            if (!UseHybridHostTransport()) return false;
            string failure;
            if (!BeginSteamHostListener(out failure)) {
                steamError = "Steam host session refused: " + failure; SetSteamEvent("host-listen-failed");
                LogBoth(steamError); return false;
            }
            ClearPeerState(); ClearEnemies(); ClearManualPeer(); sessionStarted = false;
            hosting = true; link = LinkState.Listening; linkError = ""; EnsureWireSession();
            // Only the non-Sockets backend gets the IsSteamControlPeer predicate installed on the
            // P2P transport.
            if (SelectedSteamBackendKind() != SteamBackendKind.Sockets && steamTransport != null)
                steamTransport.Authorize = IsSteamControlPeer;
            LogBoth("Steam host session OPENED (lobby " + (steamLobby == null ? "?" : steamLobby.CurrentLobbyId) + ") transport=" + TransportName(activeTransportKind) + " limit=" + SteamTransportLimitText() + " backend=" + ActiveSteamTransportCapability);
            return true;
        }

        private void OnSteamGameLobbyJoinRequested(GameLobbyJoinRequested_t request)
        {
            // The lobby id is passed on as an invariant decimal string, the same form
            // BeginSteamJoinLobby parses.
            ReceiveSteamLobbyInvite(request.m_steamIDLobby.m_SteamID.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Callbacks and invites are counted before any refusal. This method only records a join
        /// decision in steamLobby and sets notices; it does not call BeginSteamJoinLobby itself.
        /// </summary>
        private void ReceiveSteamLobbyInvite(string lobbyId)
        {
            NoteSteamCallback("join-requested", false);
            steamInvites++;
            // Readiness also requires a GameManager that is not loading a level. The value is
            // computed even when the session check below refuses the invite.
            bool runtimeReady = SteamRuntimeReady()
                && GameManager.HasInstance && !GameManager.Instance.IsLoadingLevel;
            if (hosting || HasManualPeer || sessionStarted) {
                SetSteamNotice(MenuText("Leave the current session before joining another room.", "请先退出当前联机，再加入其他房间。"), 8f); return;
            }
            // The bridge is installed lazily here, so an invite that arrives before the periodic
            // retry can still be handled.
            if (steamLobby == null) InstallSteamBridge();
            SteamJoinDecision decision = steamLobby == null
                ? SteamJoinDecision.RefusedUnavailable
                : steamLobby.HandleJoinRequested(lobbyId, runtimeReady);
            LogBoth("Steam invite received (lobby " + lobbyId + " gen untouched): " + decision
                    + " runtimeReady=" + runtimeReady + " phase=" + (steamLobby == null
                        ? "none" : SteamLobbySession.PhaseName(steamLobby.Phase)));
            switch (decision) {
            case SteamJoinDecision.RequiresExplicitLeave:
                SetSteamNotice(MenuText("Already in a session: leave multiplayer before accepting an invite.", "已在一局里：请先退出联机再接受邀请。"), 10f);
                steamError = MenuText("Leave the current session before accepting an invite.", "已在一局里：请先退出联机再接受邀请。");
                break;
            case SteamJoinDecision.RefusedUnavailable:
                steamError = MenuText("Steam is unavailable.", "Steam 不可用。"); break;
            // Every decision other than the two refusals gets the same "invited" notice.
            default:
                SetSteamNotice(MenuText("A friend invited you to a Steam room...", "收到好友的 Steam 房间邀请，正在进入…"), 10f);
                break;
            }
        }

        private void OnSteamLobbyChatUpdate(LobbyChatUpdate_t update)
        {
            // Updates for other lobbies, or any update while no lobby is held (zero id), are
            // ignored.
            if (steamLobbyId.m_SteamID == 0 || update.m_ulSteamIDLobby != steamLobbyId.m_SteamID) return;
            // Forces the next membership refresh to be due right away.
            steamMembershipRefreshAt = -1f;
            NoteSteamCallback("chat-update", false);
            try {
                CSteamID room = new CSteamID(update.m_ulSteamIDLobby);
                string changed = update.m_ulSteamIDUserChanged.ToString(CultureInfo.InvariantCulture);
                bool joined = (update.m_rgfChatMemberStateChange
                               & (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered) != 0;
                // Any of Left, Disconnected, Kicked or Banned counts as leaving. Entered is
                // tracked separately and is only logged.
                bool left = (update.m_rgfChatMemberStateChange
                             & (uint)(EChatMemberStateChange.k_EChatMemberStateChangeLeft
                                      | EChatMemberStateChange.k_EChatMemberStateChangeDisconnected
                                      | EChatMemberStateChange.k_EChatMemberStateChangeKicked
                                      | EChatMemberStateChange.k_EChatMemberStateChangeBanned)) != 0;
                // The roster is refreshed below, so the one-second tick is pushed back rather than
                // running again at once.
                steamRosterAt = Time.unscaledTime + 1f;
                if (joined) LogBoth("Steam lobby member entered: " + changed);
                if (left) LogBoth("Steam lobby member left: " + changed);
                // Membership is refreshed for the departed user before the roster is rebuilt and
                // before steamLobby forgets the peer.
                if (left) RefreshSteamMembership(update.m_ulSteamIDUserChanged);
                RefreshSteamRoster();
                if (left && steamLobby != null) steamLobby.ForgetPeer(changed);
                // Kicked or Banned means OUR slot is gone: leave the lobby now.
                if (left && changed == OwnSteamId()
                    && (update.m_rgfChatMemberStateChange
                        & (uint)(EChatMemberStateChange.k_EChatMemberStateChangeKicked
                                 | EChatMemberStateChange.k_EChatMemberStateChangeBanned)) != 0) {
                    LogBoth("Steam lobby removed us (" + changed + "); leaving without auto-rejoin.");
                    SetSteamNotice(MenuText("You were removed from the Steam room.", "你已被移出 Steam 房间。"), 8f);
                    steamError = MenuText("Removed from the Steam room.", "已被移出 Steam 房间。");
                    LeaveSteamLobby("removed-from-lobby");
                    return;
                }
                // A client that lost its own membership fails the session.
                if (left && IsClient && (changed == OwnSteamId()))
                    steamLobby.NoteSessionFailure("own-lobby-membership-lost");
                // Host is gone: the session fails rather than running on a dead authority.
                if (left && steamLobby != null && steamLobby.HostSteamId.Length > 0
                    && changed == steamLobby.HostSteamId) {
                    steamLobby.NoteSessionFailure("host-left-lobby");
                    SetSteamNotice(MenuText("The host left the Steam room.", "房主已离开 Steam 房间。"), 8f);
                    LogBoth("Steam host " + changed + " left the lobby; session moved to Suspended.");
                }
                // The lobby owner can change without a membership change.
                CSteamID owner = SteamMatchmaking.GetLobbyOwner(room);
                string ownerId = owner.m_SteamID.ToString(CultureInfo.InvariantCulture);
                // Compared on every update, because an owner change arrives as a chat update even
                // when no member left. The returned flag is only logged.
                if (steamLobby != null && ownerId != steamLobby.LobbyOwnerSteamId) {
                    bool hostUnchanged = steamLobby.NoteLobbyOwnerChanged(ownerId);
                    LogBoth("Steam lobby owner changed to " + ownerId + "; gameplay authority kept="
                            + hostUnchanged);
                }
            } catch (Exception e) { steamError = e.Message; }
        }

        /// <summary>
        /// Requires a held lobby (non-zero id). Success sets steamLastEvent directly instead of
        /// calling SetSteamEvent.
        /// </summary>
        public bool SteamInviteFriends()
        {
            if (steamLobbyId.m_SteamID == 0) { SetSteamEvent("invite-without-lobby"); return false; }
            try {
                SteamFriends.ActivateGameOverlayInviteDialog(steamLobbyId);
                steamLastEvent = "invite-dialog"; return true;
            } catch (Exception e) { steamError = e.Message; SetSteamEvent("invite-failed:" + e.Message); return false; }
        }

        private bool SteamIsHostSide()
        {
            // A zero host id never counts as host side, so an unset host id cannot match an unset
            // own id.
            return steamLobby != null && steamLobby.HostSteamIdValue != 0
                   && steamLobby.HostSteamIdValue == OwnSteamIdValue();
        }
/// <summary>
/// Reads steamLobby's CurrentLobbyId, not steamLobbyId, so it can differ from what
/// SteamInviteFriends checks.
/// </summary>
public bool SteamHasLobby { get { return steamLobby != null && steamLobby.CurrentLobbyId.Length > 0; } }

        /// <summary>
        /// Does nothing once a lobby has been found or queued. A usable +connect_lobby value is
        /// only stored here; SteamQueueColdStartInvite hands it to steamLobby later. An unusable
        /// value is only logged.
        /// </summary>
        private void ReadSteamCommandLine()
        {
            if (steamColdStartLobby.Length > 0 || steamColdStartQueued) return;
            string reason;
            string lobby = SteamCommandLine.FindConnectLobby(Environment.GetCommandLineArgs(), out reason);
            if (lobby.Length > 0) {
                steamColdStartLobby = lobby;
                LogBoth("Steam cold-start join request found in the command line (+connect_lobby=" + lobby + ").");
                return;
            }
            if (reason.Length > 0)
                LogBoth("Steam command line carried an unusable +connect_lobby argument ("
                        + reason + "); the IP entries stay usable and nothing is queued.");
        }

        private void SteamQueueColdStartInvite()
        {
            // Waits until Steam entry is available and the phase is Idle. The queued flag is set
            // before the request, so the stored lobby is handed over at most once, with runtime
            // readiness passed as true.
            if (steamColdStartLobby.Length == 0 || steamColdStartQueued) return;
            if (steamLobby == null || !steamLobby.SteamEntryAvailable) return;
            if (steamLobby.Phase != SteamLobbyPhase.Idle) return;
            steamColdStartQueued = true;
            SteamJoinDecision decision = steamLobby.HandleJoinRequested(steamColdStartLobby, true);
            LogBoth("Steam cold-start join queued: lobby=" + steamColdStartLobby + " decision=" + decision);
            SetSteamNotice(MenuText("Joining the Steam room a friend invited you to...", "正在进入好友邀请的 Steam 房间…"), 10f);
        }

        private void LeaveLegacyPublicRoom()
        {
            // The network session is left first, then the message is stored in linkError and shown
            // as an 8-second notice.
            LeaveNetworkSession("legacy-room-became-public", false);
            linkError = MenuText("Left the public room. Legacy P2P supports friends-only rooms.", "房间已改为公开，已离开。Legacy P2P 仅支持好友房。");
            SetSteamNotice(linkError, 8f);
        }

        private void TickSteamRoster()
        {
            // Runs at most once per unscaled second; chat updates also push this time forward.
            if (Time.unscaledTime < steamRosterAt) return;
            steamRosterAt = Time.unscaledTime + 1f;
            RefreshSteamRoster();
            // A client whose host is still listed but who is no longer a member
            // itself fails the session.
            if (IsClient && steamLobby != null && (steamLobby.Phase == SteamLobbyPhase.Playing
                    || steamLobby.Phase == SteamLobbyPhase.BaselineSync
                    || steamLobby.Phase == SteamLobbyPhase.SessionHandshake)
                && IsActualSteamMember(steamLobby.HostSteamId)
                && !IsActualSteamMember(OwnSteamId()))
                steamLobby.NoteSessionFailure("own-lobby-membership-lost");
        }

        private void RefreshSteamRoster()
        {
            // Outputs are cleared first, so every early return and every exception leaves an empty
            // roster.
            steamRosterText = "";
            steamRosterCount = 0;
            steamRosterMembers.Clear();
            try {
                if (steamLobby == null || steamLobbyId.m_SteamID == 0) {
                    // Without a lobby, published presence is cleared only while the Steam runtime
                    // is ready.
                    if (steamRoomPresence.Published && SteamRuntimeReady()) steamRoomPresence.Clear();
                    return;
                }
                // A Steam client on the legacy P2P backend leaves as soon as the room reports
                // public visibility.
                if (activeTransportKind == TransportKind.Steam && IsClient
                    && SelectedSteamBackendKind() == SteamBackendKind.LegacyP2P
                    && SteamMatchmaking.GetLobbyData(steamLobbyId, "etgm_visibility") == "public") {
                    LeaveLegacyPublicRoom(); return;
                }
                if (!RefreshSteamMembership(0)) {
                    if (steamRoomPresence.Published) steamRoomPresence.Clear();
                    return;
                }
                int count = steamMembershipOrder.Count;
                steamRosterCount = count;
                CSteamID owner = SteamMatchmaking.GetLobbyOwner(steamLobbyId);
                string ownSteamId = OwnSteamId();
                List<SteamRosterMember> sample = new List<SteamRosterMember>();
                // At most four members are sampled in membership order. With six members
                // steamRosterCount is 6 but only four are sampled, and SteamRoster.Overflow
                // supplies the "and N more" count.
                for (int i = 0; i < count && i < 4; i++) {
                    ulong raw = steamMembershipOrder[i];
                    CSteamID player = new CSteamID(raw);
                    SteamRosterMember entry = new SteamRosterMember();
                    entry.SteamId = steamMembershipSnapshot[raw];
                    entry.Name = SteamFriends.GetFriendPersonaName(player);
                    entry.IsOwner = player == owner;
                    entry.IsSelf = entry.SteamId == ownSteamId;
                    entry.IsHost = entry.SteamId == steamLobby.HostSteamId;
                    sample.Add(entry);
                }
                // Slots maps each display position to a sample index, and a negative index draws
                // as an empty slot.
                int[] slots = SteamRoster.Slots(sample, 4);
                StringBuilder text = new StringBuilder();
                for (int slot = 0; slot < slots.Length; slot++) {
                    if (slot > 0) text.Append('\n');
                    text.Append(slot + 1).Append(". ");
                    int sourceIndex = slots[slot];
                    if (sourceIndex < 0) text.Append(MenuText("(empty)", "（空位）"));
                    else {
                        SteamRosterMember entry = sample[sourceIndex];
                        text.Append(SteamRoster.FitDisplayWidth(SteamRoster.CleanName(entry.Name), 22));
                        // The host label wins over the owner label. The Chinese text is the same
                        // for both.
                        if (entry.IsHost) text.Append(MenuText(" [host]", "（房主）"));
                        else if (entry.IsOwner) text.Append(MenuText(" [owner]", "（房主）"));
                        if (entry.IsSelf) text.Append(MenuText(" (you)", "（你）"));
                    }
                }
                int overflow = SteamRoster.Overflow(sample, 4);
                if (overflow > 0)
                    text.Append('\n').Append(MenuText("and " + overflow + " more", "还有 " + overflow + " 人未显示"));
                steamRosterText = text.ToString();
                // sample is assigned only after the text is built, so a mid-build exception leaves
                // the cleared member list.
                steamRosterMembers = sample;
                // The final flag holds only before the session starts, with no lobby return, lobby
                // stage 0, no pending publication, and a phase other than Suspended, Reconnecting
                // or Leaving.
                steamRoomPresence.Refresh(steamLobbyId, steamMembershipNames, count,
                    ownSteamId, steamLobby.HostSteamId, owner.m_SteamID.ToString(CultureInfo.InvariantCulture),
                    !sessionStarted && !lobbyReturning && lobbyStage == 0
                    && !steamRoomPublicationPending && steamLobby.Phase != SteamLobbyPhase.Suspended
                    && steamLobby.Phase != SteamLobbyPhase.Reconnecting
                    && steamLobby.Phase != SteamLobbyPhase.Leaving);
            } catch (Exception e) { steamError = e.Message; steamRosterText = ""; }
        }

        public string SteamRosterText() { return steamRosterText; }
        // The transport-neutral board shape for the shared panel: the live
        // Steam sample in slot order, padded to 4 by the staging dummies.
        public LobbyBoardEntry[] SteamLobbyBoardEntries()
        {
            // Real members fill from index 0, and host or owner both mark Host. Dummies follow
            // while room remains: with 2 members and a dummy count of 3, indexes 2 and 3 get GUEST
            // 1 and GUEST 2 and the third dummy is dropped. Unfilled positions stay null.
            LobbyBoardEntry[] entries = new LobbyBoardEntry[4];
            for (int i = 0; i < entries.Length; i++) {
                if (i >= steamRosterMembers.Count) break;
                SteamRosterMember m = steamRosterMembers[i];
                entries[i] = new LobbyBoardEntry {
                    Present = true,
                    Name = SteamRoster.CleanName(m.Name),
                    Host = m.IsHost || m.IsOwner,
                    Self = m.IsSelf,
                    Origin = PeerTransportOrigin.Steam
                };
            }
            if (steamBoardFakeCount > 0)
                for (int i = 0; i < steamBoardFakeCount
                     && steamRosterMembers.Count + i < entries.Length; i++)
                    entries[steamRosterMembers.Count + i] = new LobbyBoardEntry {
                        Present = true, Name = MenuText("GUEST ", "假人 ") + (i + 1)
                    };
            return entries;
        }
        public int SteamRosterCount() { return steamRosterCount; }

        private void SetSteamNotice(string text, float seconds)
        {
            // Empty text is ignored and the current notice keeps running. Otherwise expiry is set
            // from unscaled time.
            if (string.IsNullOrEmpty(text)) return;
            steamNotice = text;
            steamNoticeUntil = Time.unscaledTime + seconds;
        }

        private void TickSteamNotice()
        {
            if (steamLobby == null) return;
            // The marker combines phase, lobby id and reject-log count, so a notice fires once per
            // change of any of these. Phases with no case still update the marker and show
            // nothing.
            string marker = SteamLobbySession.PhaseName(steamLobby.Phase) + ":"
                + steamLobby.CurrentLobbyId + ":" + steamLobby.RejectLog.Count;
            if (marker == steamNoticeShownFor) return;
            steamNoticeShownFor = marker;
            bool host = SteamIsHostSide();
            switch (steamLobby.Phase) {
            case SteamLobbyPhase.LobbyReady:
                SetSteamNotice(MenuText("Steam room created. Invite friends from the room page.", "Steam 房间已创建，可在房间页邀请好友。"), 8f); break;
            case SteamLobbyPhase.SessionHandshake:
                // The host text uses the count from the most recent roster refresh.
                string text = host
                    ? MenuText("Steam room ready (" + steamRosterCount + "/" + 4 + "). Friends can join from their friends list.", "Steam 房间已就绪（" + steamRosterCount + "/" + 4 + "）。好友可从好友列表直接加入。")
                    : MenuText("Entered the Steam room; the gameplay link is being opened over Steam P2P.", "已进入 Steam 房间，正在通过 Steam P2P 建立玩法连接…");
                SetSteamNotice(text, 10f); break;
            case SteamLobbyPhase.Idle:
                // In Idle, the closed notice appears only when the last reason starts with
                // "leave:" or "lobby-".
                if (steamLobby.LastReason.StartsWith("leave:", StringComparison.Ordinal)
                    || steamLobby.LastReason.StartsWith("lobby-", StringComparison.Ordinal)) {
                    SetSteamNotice(MenuText("Steam room closed.", "已离开 Steam 房间。"), 5f);
                }
                break;
            case SteamLobbyPhase.CreatingLobby:
                break;
            }
        }

        private void DrawSteamNotice()
        {
            // Drawn only while the notice is non-empty and unexpired.
            if (steamNotice.Length == 0 || Time.unscaledTime >= steamNoticeUntil) return;
            // The Steam board draws its own top banner; drawing both would overlap.
            if (SteamBoardActive()) return;
            float scale = HudScale();
            // Width is capped by the screen margin. At scale 1 on a 400-pixel-wide screen it is
            // min(460, 360) = 360, with the font never below 15.
            float width = Mathf.Min(460f * scale, Screen.width - 40f * scale);
            float y = Screen.height * 0.14f;
            Rect box = UiSkin.BannerRect(Screen.width * 0.5f, y, width, 66f * scale);
            UiSkin.DrawBanner(box, steamNotice,
                Mathf.Max(15, Mathf.RoundToInt(15f * scale)));
        }

        // Invite from inside the run without opening the overlay.
        public bool SteamInviteFromGame()
        {
            steamError = "";
            // The lobby check uses SteamHasLobby, while SteamInviteFriends checks steamLobbyId, so
            // either can refuse, and a refusal from either ends in a notice.
            if (!SteamHasLobby) {
                SetSteamNotice(MenuText("No Steam room in this session.", "本局没有 Steam 房间（只有从房间页开局才有）。"), 6f);
                return false;
            }
            bool opened = SteamInviteFriends();
            SetSteamNotice(opened ? MenuText("Steam invite dialog opened.", "已打开 Steam 邀请面板。")
                                  : MenuText("Could not open the Steam invite dialog.", "无法打开 Steam 邀请面板。"), 6f);
            return opened;
        }

        public string SteamRoomSummary()
        {
            if (steamLobby == null) return "";
            string lobby = steamLobby.CurrentLobbyId;
            if (lobby.Length == 0) return "";
            // With lobby "123" and three roster members the summary reads "Room 123  3/4".
            return MenuText("Room " + lobby + "  ", "房间 " + lobby + "  ") +
                                              steamRosterCount + "/" + 4;
        }

        // Voluntary exit from a lobby/room. Does NOT restart the Steam API.
        public void LeaveSteamLobby(string reason)
        {
            // Recovery is cancelled and steamError cleared even when steamLobby is null;
            // everything else needs steamLobby.
            CancelSteamMembershipRecovery();
            steamError = "";
            if (steamLobby == null) return;
            ClearSteamParticipantBindings();
            // Only the host side closes the room to new joins and removes its ping-location data
            // before leaving.
            if (steamLobbyId.m_SteamID != 0 && SteamIsHostSide()) {
                try { SteamMatchmaking.SetLobbyJoinable(steamLobbyId, false); }
                catch (Exception e) { steamError = e.Message; }
                // Keep host ping-location fresh only while a room is being run.
                try { SteamMatchmaking.DeleteLobbyData(steamLobbyId, "etgm_ping_location"); } catch (Exception) { }
            }
            // Each Steam call has its own try block, so a failure still lets the later steps run;
            // steamError keeps the last message.
            try { if (steamLobbyId.m_SteamID != 0) SteamMatchmaking.LeaveLobby(steamLobbyId); }
            catch (Exception e) { steamError = e.Message; }
            // Close only our Steam sessions; the game's own Steam lifecycle stays untouched.
            try { CloseSteamTransportSessions(); }
            catch (Exception e) { steamError = e.Message; }
            steamLeaves++;
            // The zero id stops chat updates and invites for this lobby, and the zero deadline
            // disarms the operation timeout.
            steamLobbyId = default(CSteamID);
            steamOperation = -1;
            steamOperationDeadline = 0;
            steamLobby.Leave(reason);
            // A hybrid host drops back to the UDP transport, and so does a stopped join with no
            // session, hosting or manual peer. Both clear the state coalescer when they switch.
            if (hosting && activeTransportKind == TransportKind.Hybrid && udpTransport != null) {
                stateCoalescer.Clear();
                activeTransport = udpTransport; activeTransportKind = TransportKind.Udp;
                hybridHostTransport = null;
            }
            // A stopped join falls back to the UDP transport for the next join.
            if (!sessionStarted && !hosting && !HasManualPeer && udpTransport != null) {
                stateCoalescer.Clear();
                activeTransport = udpTransport; activeTransportKind = TransportKind.Udp;
                hybridHostTransport = null;
            }
            SetSteamEvent("leave:" + reason);
            LogBoth("Steam lobby left (" + reason + "); IP entries and the game's Steam runtime are untouched. "
                    + SteamDiagnosticsLine());
        }

        private bool SteamProbeRequested()
        {
            // The command-line lookup for the first probe argument runs once and is cached for
            // every later tick.
            if (!steamProbeRequestChecked) {
                steamProbeRequestChecked = true;
                steamProbeRequestFlag =
                    Array.IndexOf(Environment.GetCommandLineArgs(), SteamProbeArgs[0]) >= 0;
            }
            return steamProbeRequestFlag;
        }

        private void TickSteamClientEntry()
        {
            // The entry timer is reset whenever this is not a connected Steam client with a slot,
            // or the main-menu foyer is not usable.
            if (activeTransportKind != TransportKind.Steam || !IsClient || mySlot == 0
                || link != LinkState.Connected) { steamClientEnterAt = -1f; return; }
            if (!Foyer.DoMainMenu || !GameManager.HasInstance
                || GameManager.Instance.IsLoadingLevel) { steamClientEnterAt = -1f; return; }
            // Joining is not team entry. Stay in the Steam room view until
            // team entry is granted.
            if (!clientTeamEntryGranted && !clientRecoveryRequired && !clientHostResumeRequired
                && !sessionStarted) {
                steamClientEnterAt = -1f;
                if (networkMenuView != NetworkMenuView.Steam) ShowTeamRoom();
                return;
            }
            // Never overwrite the Connecting view with foyer entry.
            if (networkMenuView == NetworkMenuView.Connecting) return;
            // The first qualifying tick only arms a 0.35-second delay. Armed at 10.00, the foyer
            // is entered on the first tick at or after 10.35.
            if (steamClientEnterAt < 0) { steamClientEnterAt = Time.unscaledTime + 0.35f; return; }
            if (Time.unscaledTime < steamClientEnterAt) return;
            steamClientEnterAt = -1f;
            LogBoth("Steam client connected (slot " + mySlot + "); entering the foyer.");
            EnterFoyerFromNetworkMenu();
        }

        private void TickSteamBridge(float dt)
        {
            // The command line is read on the first tick only.
            if (!steamStartupChecked) {
                steamStartupChecked = true;
                ReadSteamCommandLine();
            }
            // The game can finish Steam init after its first title frame. Retry
            // periodically; never retry once the sockets faulted.
            if (!steamBridgeInstalled && Time.unscaledTime >= steamAvailabilityRetryAt) {
                steamAvailabilityRetryAt = Time.unscaledTime + 5f;
                if (!steamSocketsFaulted && SteamRuntimeReady()) InstallSteamBridge();
            }
            if (SteamProbeRequested() && !steamBridgeInstalled && !steamSocketsFaulted) InstallSteamBridge();
            // This availability retry shares steamAvailabilityRetryAt with the install retry
            // above.
            if (steamBridgeInstalled && steamLobby != null && !steamLobby.SteamEntryAvailable) RetrySteamAvailability();
            if (!steamBridgeInstalled) return;
            if (steamLobby == null) return;
            TickSteamDirectory();
            TickSteamRoomPublication();
            TickSteamMembershipRecovery();
            // The error is set after LeaveSteamLobby because that call clears steamError.
            if (steamOperationDeadline > 0 && Time.unscaledTime >= steamOperationDeadline) {
                LeaveSteamLobby("operation-timeout");
                steamError = MenuText("Steam request timed out. Please retry.", "Steam 请求超时，请重试。");
            }
            // The cold-start lobby is queued before decisions and pending invites are consumed, so
            // a queued request can be acted on in the same tick.
            SteamQueueColdStartInvite();
            ConsumeSteamDecisions();
            ConsumePendingSteamInvite();
            if (!string.IsNullOrEmpty(pendingSteamMenuAction)) ConsumeSteamMenuAction();
            TickSteamReconnect(dt);
            TickSteamClientEntry();
            TickSteamRoster();
            TickSteamNotice();
            TickSteamProbe(dt);
            // Keep the visible lobby page status honest while Steam is busy.
            steamNextStatusAt -= dt;
            // While the menu is open for Steam, the countdown refreshes the status once per
            // second; it keeps running down while the menu is closed.
            if (steamNextStatusAt <= 0f && MenuOpenForSteam()) { steamNextStatusAt = 1f; RefreshSteamMenuStatus(); }
        }

        private void RetrySteamAvailability()
        {
            // Runs at most every five unscaled seconds. Only a change in the failure reason is
            // logged.
            if (Time.unscaledTime < steamAvailabilityRetryAt) return;
            steamAvailabilityRetryAt = Time.unscaledTime + 5f;
            string reason;
            if (!SteamRuntimeReady(out reason)) {
                if (reason != steamAvailabilityReason)
                    LogBoth("Steam availability changed: " + reason);
                steamAvailabilityReason = reason;
                return;
            }
            // Steam became ready after an earlier failed check; reinstall so the
            // main-menu Steam block can appear without restarting the game.
            UninstallSteamBridge();
            InstallSteamBridge();
        }
    }
}
