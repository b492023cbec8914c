/*
 * Runs the plugin's multiplayer panel inside the main menu. SetNetworkMenuView is the one place
 * that switches between the choose, join, connecting, Steam room, Steam create and room-browser
 * views. For the chosen view it rewrites every label, visibility flag, size, position and the
 * controller navigation order. Button handlers start a UDP connection, a Steam join or a host
 * session and then call it; the create and browser tick helpers poll lobby state and switch view
 * when that state changes. The shared networkMenuView field is what every method checks, with
 * Closed meaning the native menu runs alone. Two static Harmony-style prefixes tie the panel's
 * lifetime and per-frame update to MainMenuFoyerController.
 */
using System;
using System.Collections.Generic;
using System.Net;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin
    {
        /// <summary>
        /// Rebuilds the whole panel for one view. It is also called again with the current view to
        /// refresh it, for example from RefreshSteamRoomPage and TickSteamCreatePage, so every step
        /// must be safe to repeat.
        /// </summary>
        void SetNetworkMenuView(NetworkMenuView view)
        {
            // Leaving the browser cancels the pending directory query; entering it starts a new
            // request near the end of this method.
            if (networkMenuView == NetworkMenuView.SteamBrowser && view != NetworkMenuView.SteamBrowser)
                CancelSteamDirectory();
            networkMenuView = view;
            bool choose = view == NetworkMenuView.Choose;
            bool steam = view == NetworkMenuView.Steam;
            bool steamCreate = view == NetworkMenuView.SteamCreate;
            bool steamBrowser = view == NetworkMenuView.SteamBrowser;
            // TickSteamCreatePage disables this button while a lobby is being created or the form
            // is incomplete, so it is re-enabled for the views that use it as a plain entry.
            if ((steamBrowser || choose) && networkSteamCreateButton != null)
                networkSteamCreateButton.IsEnabled = true;
            SetBrowserControlsVisible(steamBrowser);
            bool connecting = view == NetworkMenuView.Connecting;
            bool join = view == NetworkMenuView.Join || connecting;
            bool room = TeamRoomOpen();
            // Join and Connecting share the join title, and the Steam view reads "team room" only
            // while a team room is open.
            networkMenuTitle.Text = steamCreate ? MenuText("CREATE ROOM", "创建联机房间") : steamBrowser ? MenuText("MULTIPLAYER LOBBY", "联机大厅") : view == NetworkMenuView.Join || connecting ? MenuText("JOIN BY ROOM ID / IP", "房间号 / IP 加入") : steam ? (room ? MenuText("TEAM ROOM", "集结队伍") : MenuText("MULTIPLAYER", "联机大厅")) : MenuText("MULTIPLAYER", "联机大厅");
            networkHostButton.Text = MenuText("HOST GAME", "作为主机");
            networkJoinButton.Text = MenuText("JOIN GAME", "加入游戏");
            networkReconnectButton.Text = MenuText("REJOIN LAST RUN (SLOT ", "重新加入上一局（槽 ") + SaveManager.CurrentSaveSlot + MenuText(")", "）");
            networkContinueHostButton.Text = MenuText("CONTINUE LAST RUN (SLOT ", "继续上一局（槽 ") + SaveManager.CurrentSaveSlot + MenuText(")", "）");
            networkAddressLabel.Text = MenuText("STEAM LOBBY ID OR LAN IP[:PORT]", "输入 Steam 房间号或局域网 IP[:端口]");
            networkSteamHostButton.Text = room ? MenuText("INVITE FRIENDS (STEAM)", "邀请好友（Steam）") : MenuText("CREATE STEAM LOBBY", "Steam 创建房间");
            networkSteamJoinButton.Text = room ? MenuText("LEAVE STEAM ROOM", "离开 Steam 房间") : MenuText("JOIN STEAM ROOM", "加入 Steam 房间");
            networkSteamBrowseButton.Text = steamBrowser ? MenuText("REFRESH ROOMS", "刷新房间") : MenuText("BROWSE PUBLIC ROOMS", "浏览公开房间");
            networkSteamPublicButton.Text = steamRoomVisibility == SteamRoomVisibility.Public ? MenuText("[x] PUBLIC", "[√] 公开") : MenuText("[ ] PUBLIC", "[ ] 公开");
            networkSteamFriendsButton.Text = steamRoomVisibility == SteamRoomVisibility.Friends ? MenuText("[x] FRIENDS ONLY", "[√] 仅好友可见") : MenuText("[ ] FRIENDS ONLY", "[ ] 仅好友可见");
            networkSteamCreateButton.Text = MenuText("CREATE ROOM", "创建房间");
            // team is the Steam view with a room open; only then are the start, copy and board
            // controls shown.
            bool team = steam && room;
            networkSteamStartButton.Text = MenuText("ENTER ASSEMBLY FOYER", "进入集结前厅");
            networkSteamStartButton.IsVisible = team;
            RefreshSteamEntryButton();
            networkConnectButton.Text = MenuText("CONNECT", "连接");
            networkBackButton.Text = connecting ? MenuText("CANCEL", "取消") : MenuText("BACK", "返回");
            // The recovery error is shown only in the choose view when there is no client journal
            // to rejoin. The status chain further down can still overwrite it.
            networkMenuStatus.Text = choose && availableClientJournal == null && !string.IsNullOrEmpty(recoveryError) ? recoveryError : "";
            networkHostButton.IsVisible = networkJoinButton.IsVisible = choose;
            networkSteamHostButton.IsVisible = networkSteamJoinButton.IsVisible = steam;
            networkSteamBrowseButton.IsVisible = steam || steamBrowser;
            networkSteamCreateButton.IsVisible = steamCreate || steamBrowser || choose;
            // In the team view the visibility toggles appear only once a Steam lobby exists.
            networkSteamPublicButton.IsVisible = networkSteamFriendsButton.IsVisible = steamCreate || steamBrowser || (team && SteamHasLobby);
            networkSteamRoomNameInput.IsVisible = steamCreate;
            // Supplies a default room name so the create button's non-empty-name rule can pass
            // without typing.
            if (steamCreate && string.IsNullOrEmpty(networkSteamRoomNameInput.Text))
                networkSteamRoomNameInput.Text = MenuText("My Room", "我的联机房间");
            if (networkSteamRoomRows != null)
                for (int i = 0; i < networkSteamRoomRows.Length; ++i) networkSteamRoomRows[i].IsVisible = steamBrowser;
            networkSteamButton.IsVisible = choose;
            if (networkSteamCopyButton != null)
                networkSteamCopyButton.IsVisible = team;
            if (!team)
                HideSteamBoardControls();
            // The Steam status line also shows in the plain Join view, though not while
            // connecting.
            networkSteamStatus.IsVisible = steam || steamCreate || steamBrowser || view == NetworkMenuView.Join;
            // Priority for the Steam status text: board subtitle in a team room, then browser busy
            // or error text, then the create hint, otherwise the general Steam status.
            if (networkSteamStatus.IsVisible)
                networkSteamStatus.Text = team ? BoardSubtitle() : steamBrowser ? (directoryBusy ? MenuText("SEARCHING ROOMS...", "正在查询房间…") : string.IsNullOrEmpty(directoryError) ? MenuText("SELECT A ROOM TO JOIN.", "选择一个房间加入。") : directoryError) : steamCreate ? MenuText("Choose visibility before creating.", "创建前请选择房间可见性。") : SteamStatusText();
            networkMenuStatus.IsVisible = !steam && !steamCreate && !steamBrowser;
            if (view == NetworkMenuView.Join) networkMenuStatus.Text = "";
            networkSteamMembers.IsVisible = false;
            networkSteamMembers.Text = "";
            networkReconnectButton.IsVisible = choose && availableClientJournal != null;
            networkContinueHostButton.IsVisible = choose && availableHostCheckpoint != null;
            // The choose-view status follows a priority chain: host checkpoint, then
            // host-checkpoint error when there is no rejoin, then the rejoin hint. The "no
            // checkpoint" hint is written only when nothing earlier, such as the recovery error,
            // filled the text.
            if (networkContinueHostButton.IsVisible) networkMenuStatus.Text = MenuText("Slot ", "存档槽 ") + SaveManager.CurrentSaveSlot + " · " + MenuText("FLOOR CHECKPOINT ", "关卡起点检查点 ") + availableHostCheckpoint.floor.generation;
            else if (choose && !networkReconnectButton.IsVisible && !string.IsNullOrEmpty(hostCheckpointError)) networkMenuStatus.Text = hostCheckpointError;
            else if (choose && networkReconnectButton.IsVisible) networkMenuStatus.Text = MenuText("Slot ", "存档槽 ") + SaveManager.CurrentSaveSlot + MenuText(" · Rejoin your last run.", " · 重新加入本人上一局。");
            else if (choose && !networkReconnectButton.IsVisible && string.IsNullOrEmpty(networkMenuStatus.Text)) networkMenuStatus.Text = MenuText("Save slot ", "当前存档槽 ") + SaveManager.CurrentSaveSlot + MenuText(" has no multiplayer checkpoint; saves from other slots are kept separate.", " 没有可继续的联机记录；其他槽的记录不会代入。");
            Vector2 screen = networkMainMenu.NewGameButton.GUIManager.GetScreenSize();
            // Every layout constant below is in unscaled units multiplied by s, so the panel keeps
            // its proportions at any screen size.
            float s = PanelLayoutScale(screen);
            // Rows are 51 units apart starting at 180, and each optional recovery button adds a
            // row. With both showing, menuTopY is 282, so statusY is 333*s and the back button
            // sits at 401*s.
            float menuTopY = networkContinueHostButton.IsVisible ? (networkReconnectButton.IsVisible ? 282f : 231f) : networkReconnectButton.IsVisible ? 231f : 180f;
            float statusY = (menuTopY + 51f) * s;
            float chooseBackY = statusY + 68f * s;
            networkReconnectButton.RelativePosition = new Vector3(0f, 231f * s, 0f);
            // The continue button drops one row below the rejoin button when both are shown,
            // otherwise it takes the rejoin slot at 231.
            networkContinueHostButton.RelativePosition = new Vector3(0f, (networkReconnectButton.IsVisible ? 282f : 231f) * s, 0f);
            networkHostButton.RelativePosition = new Vector3(0f, 78f * s, 0f);
            networkJoinButton.RelativePosition = new Vector3(0f, 129f * s, 0f);
            networkSteamButton.RelativePosition = new Vector3(0f, 180f * s, 0f);
            networkHostButton.Height = networkJoinButton.Height = 40f * s;
            networkReconnectButton.Height = networkContinueHostButton.Height = 40f * s;
            networkSteamButton.Height = 40f * s;
            networkAddressLabel.Height = 38f * s;
            networkAddressInput.Height = 54f * s;
            networkConnectButton.Height = 40f * s;
            networkSteamRoomNameInput.Height = 48f * s;
            // Join and Connecting share the same back position of 339*s.
            float backY = steamCreate ? 345f * s : steamBrowser ? 471f * s : steam ? 328f * s : choose ? chooseBackY : (connecting ? 339f : 339f) * s;
            networkBackButton.RelativePosition = new Vector3(0f, backY, 0f);
            // The browser uses a fixed height because its rows and paging controls extend past the
            // back button. Every other view ends 66 units below the back button.
            networkMenu.Height = steamBrowser ? 508f * s : backY + 66f * s;
            // The Steam status sits near the top in the Steam views and lower, at 158, in the
            // plain Join view.
            networkSteamStatus.RelativePosition = new Vector3(0f, (steamCreate || steamBrowser ? 47f : steam ? 47f : 158f) * s, 0f);
            networkSteamStatus.Height = (steam || steamCreate || steamBrowser ? 48f : 40f) * s;
            networkSteamHostButton.RelativePosition = new Vector3(0f, 226f * s, 0f);
            networkSteamJoinButton.RelativePosition = new Vector3(0f, 277f * s, 0f);
            networkSteamHostButton.Height = networkSteamJoinButton.Height = 40f * s;
            networkSteamBrowseButton.Height = 40f * s;
            networkSteamCreateButton.Height = 40f * s;
            networkSteamPublicButton.Height = networkSteamFriendsButton.Height = 40f * s;
            networkAddressLabel.RelativePosition = new Vector3(0f, 55f * s, 0f);
            networkAddressInput.RelativePosition = new Vector3(0f, 98f * s, 0f);
            if (steamCreate)
            {
                networkSteamRoomNameInput.RelativePosition = new Vector3(0f, 100f * s, 0f);
                networkSteamPublicButton.RelativePosition = new Vector3(0f, 157f * s, 0f);
                networkSteamFriendsButton.RelativePosition = new Vector3(0f, 208f * s, 0f);
                networkSteamCreateButton.RelativePosition = new Vector3(0f, 277f * s, 0f);
            }
            if (steamBrowser)
            {
                networkSteamPublicButton.RelativePosition = new Vector3(0f, 93f * s, 0f);
                networkSteamFriendsButton.RelativePosition = new Vector3(0f, 93f * s, 0f);
                // In the browser the two visibility toggles share one row: each is half the panel
                // width minus an 8-unit gap. Friends starts after Public plus that gap.
                networkSteamPublicButton.Size = networkSteamFriendsButton.Size = new Vector2((networkMenu.Width - 8f*s) * 0.5f, 42f * s);
                networkSteamFriendsButton.RelativePosition = new Vector3((networkMenu.Width - 8f*s) * 0.5f + 8f*s, 93f * s, 0f);
                for (int i = 0; i < networkSteamRoomRows.Length; ++i)
                {
                    // Room rows are spaced 38 units apart from 142, so the fifth row (i = 4) sits
                    // at 294*s, just above the create button at 342*s.
                    networkSteamRoomRows[i].RelativePosition = new Vector3(0f, (142f + i * 38f)*s, 0f);
                    networkSteamRoomRows[i].Size = new Vector2(networkMenu.Width, 34f*s);
                }
                networkSteamCreateButton.RelativePosition = new Vector3(0f, 342f*s, 0f);
            }
            // The menu status moves with the optional recovery rows in the choose view and is
            // fixed at 204 elsewhere.
            networkMenuStatus.RelativePosition = new Vector3(0f, choose ? statusY : 204f * s, 0f);
            networkMenuStatus.Height = (choose ? 62f : 76f) * s;
            networkAddressLabel.IsVisible = networkAddressInput.IsVisible = join;
            networkConnectButton.IsVisible = join;
            networkConnectButton.RelativePosition = new Vector3(0f, 288f * s, 0f);
            // While connecting, the address is locked and only Back (shown as Cancel) stays
            // usable.
            networkConnectButton.IsEnabled = !connecting;
            networkAddressInput.ReadOnly = connecting;
            networkAddressInput.IsInteractive = !connecting;
            // Records the room state this layout was built for; RefreshSteamRoomPage compares
            // against it to decide when to rebuild.
            steamRoomPageOpen = room;
            // Base navigation order per view. team is tested before the create, browser and plain
            // Steam cases, so an open room always gets the team order.
            var order = choose
                ? new List<dfControl> { networkHostButton, networkJoinButton, networkBackButton }
                : team
                ? new List<dfControl> { networkSteamPublicButton, networkSteamFriendsButton, networkSteamCopyButton, networkSteamHostButton, networkSteamStartButton, networkSteamJoinButton, networkSteamBrowseButton, networkBackButton }
                : steamCreate
                ? new List<dfControl> { networkSteamRoomNameInput, networkSteamPublicButton, networkSteamFriendsButton, networkSteamCreateButton, networkBackButton }
                : steamBrowser
                ? new List<dfControl> { networkSteamPublicButton, networkSteamFriendsButton, browserSearch, browserJoinable, browserCompatible, browserDistance, networkSteamRoomRows[0], networkSteamRoomRows[1], networkSteamRoomRows[2], networkSteamRoomRows[3], networkSteamRoomRows[4], browserPrevious, browserNext, networkSteamBrowseButton, browserJoin, networkSteamCreateButton, networkBackButton }
                : steam
                ? new List<dfControl> { networkSteamHostButton, networkSteamJoinButton, networkSteamBrowseButton, networkBackButton }
                : (connecting
                    ? new List<dfControl> { networkBackButton }
                    : new List<dfControl> { networkAddressInput, networkConnectButton, networkBackButton });
            // Both recovery buttons go in at index 2, after host and join. Continue is inserted
            // last, so it lands before rejoin: host, join, continue, rejoin, back.
            if (choose && networkReconnectButton.IsVisible)
                order.Insert(2, networkReconnectButton);
            if (choose && networkContinueHostButton.IsVisible)
                order.Insert(2, networkContinueHostButton);
            // These layout and tick calls run before the optional mid-run, LAN copy and LAN switch
            // buttons are added below, because those additions read their IsVisible flags
            // afterwards.
            LayoutNativeNetworkMenu();
            TickSteamBoardPage();
            LayoutSteamBoard();
            LayoutBrowser();
            if (team)
            {
                if (networkMidRunJoinButton != null && networkMidRunJoinButton.IsVisible) order.Insert(2, networkMidRunJoinButton);
                // The LAN copy button follows the Steam copy button; if the Steam copy button is
                // not in the list, IndexOf gives -1 and the insert lands at index 0.
                if (networkLanCopyButton != null && networkLanCopyButton.IsVisible) order.Insert(order.IndexOf(networkSteamCopyButton) + 1, networkLanCopyButton);
                if (networkLanSwitchButton != null && networkLanSwitchButton.IsVisible) order.Add(networkLanSwitchButton);
            }
            else if (steamCreate || choose)
            {
                // Mathf.Min keeps the insert index inside the list, which may be shorter than
                // three entries.
                if (networkMidRunJoinButton != null && networkMidRunJoinButton.IsVisible) order.Insert(Mathf.Min(3, order.Count), networkMidRunJoinButton);
            }
            // Both views start navigation with Public, Friends and the IP tab in that order. The
            // removals first keep the browser list free of duplicates, and they do nothing in the
            // choose list, which lacks these toggles.
            if (choose || steamBrowser)
            {
                order.Remove(networkSteamPublicButton);
                order.Remove(networkSteamFriendsButton);
                order.Insert(0, menuIpTab);
                order.Insert(0, networkSteamFriendsButton);
                order.Insert(0, networkSteamPublicButton);
                if (steamBrowser) order.Add(menuRoomIdButton);
            }
            // The navigation helper takes the new order and is then refreshed against the panel.
            networkLobbyNavigation.Reset(order);
            networkLobbyNavigation.Refresh(networkMenu);
            if (order.Count > 0)
            {
                // The choose view always focuses Host. Other views focus the first control in
                // navigation order that is visible, enabled, focusable and interactive.
                if (choose) networkHostButton.Focus(true);
                else
                    foreach (var f in order)
                        if (f != null && f.IsVisible && f.IsEnabled && f.CanFocus && f.IsInteractive) { f.Focus(true); break; }
            }
            // Entering the browser marks the directory visible and requests a room list, and every
            // other view clears the flag.
            if (steamBrowser)
            {
                directoryVisible = true;
                RequestSteamDirectory(false);
            }
            else directoryVisible = false;
            // Only a shown panel is moved onto the native menu's layer.
            if (networkMenu.IsVisible)
                MatchMenuLayer(networkMenu);
        }
        /// <summary>
        /// Copies the layer of the native New Game button onto the control and all its descendants,
        /// so the panel shares the native menu's layer. It does nothing while the menu controller
        /// or its button is missing.
        /// </summary>
        void MatchMenuLayer(dfControl control)
        {
            if (control == null || networkMainMenu == null || networkMainMenu.NewGameButton == null)
                return;
            int layer = networkMainMenu.NewGameButton.gameObject.layer;
            SetLayerRecursive(control, layer);
        }
        static void SetLayerRecursive(dfControl control, int layer)
        {
            if (control == null)
                return;
            // Writes only when the layer differs, which avoids touching objects that already
            // match.
            if (control.gameObject.layer != layer)
                control.gameObject.layer = layer;
            foreach (dfControl child in control.Controls)
                SetLayerRecursive(child, layer);
        }
        /// <summary>
        /// Per-frame step for the browser. It is a no-op in other views or before the room rows
        /// exist.
        /// </summary>
        void TickSteamBrowserPage()
        {
            if (networkMenuView != NetworkMenuView.SteamBrowser || networkSteamRoomRows == null)
                return;
            TickSteamDirectory(); UpdateBrowser();
        }
        /// <summary>
        /// Per-frame step for the create page: it keeps the create button and status in step with
        /// the lobby, and leaves the page once the lobby is ready.
        /// </summary>
        void TickSteamCreatePage()
        {
            if (networkMenuView != NetworkMenuView.SteamCreate || networkSteamCreateButton == null)
                return;
            bool creating = steamLobby != null && steamLobby.Phase == SteamLobbyPhase.CreatingLobby;
            // Creation needs no lobby already being created, a chosen visibility, and a room name
            // that is non-empty after SteamRoomText.Clean with a limit of 64.
            networkSteamCreateButton.IsEnabled = !creating && steamRoomVisibility != SteamRoomVisibility.Unset && SteamRoomText.Clean(networkSteamRoomNameInput.Text, 64).Length > 0;
            networkSteamCreateButton.Text = creating ? MenuText("CREATING", "创建中...") : MenuText("CREATE ROOM", "创建房间");
            // Status priority: creating, then Steam entry unavailable, then the last Steam error.
            // Otherwise the existing text is left alone.
            if (creating) networkSteamStatus.Text = MenuText("CREATING ROOM...", "正在创建房间…");
            else if (steamLobby != null && !steamLobby.SteamEntryAvailable) networkSteamStatus.Text = SteamAvailabilityDetail();
            else if (!string.IsNullOrEmpty(steamError)) networkSteamStatus.Text = steamError;
            // A ready lobby with an ID means the room exists, so the panel moves to the Steam
            // view, which then shows the team room.
            if (steamLobby != null && steamLobby.CurrentLobbyId.Length > 0 && steamLobby.Phase == SteamLobbyPhase.LobbyReady)
                SetNetworkMenuView(NetworkMenuView.Steam);
        }

        /// <summary>
        /// Rebuilds the Steam view only when the team room has opened or closed since the last
        /// build, so an unchanged state costs only the comparison.
        /// </summary>
        void RefreshSteamRoomPage()
        {
            if (networkSteamMembers == null) return;
            bool open = TeamRoomOpen();
            if (open != steamRoomPageOpen && networkMenuView == NetworkMenuView.Steam) SetNetworkMenuView(NetworkMenuView.Steam);
        }


        /// <summary>
        /// Starts a UDP client connection to a typed address. It returns false with linkError set
        /// when the port failed, the address is not IPv4[:port], UDP cannot be selected, or no peer
        /// handle is obtained.
        /// </summary>
        bool BeginClientConnection(string address)
        {
            if (listenFailed) { linkError = MenuText("UDP port unavailable.", "UDP 端口不可用。"); return false; }
            IPEndPoint endpoint;
            // cfgRemotePort supplies the port when the address has none.
            if (!ParseConnectTarget(address, cfgRemotePort.Value, out endpoint)) { linkError = MenuText("Enter an IPv4 address or IPv4:port; IPv6 is not supported.", "请输入 IPv4 地址或 IPv4:端口；不支持 IPv6。"); return false; }
            if (!UseUdpTransport()) { linkError = udpTransport == null ? MenuText("UDP port unavailable.", "UDP 端口不可用。") : MenuText("Leave the current session before using LAN/IP.", "请先离开当前会话，再使用局域网/IP 连接。"); return false; }
            PeerHandle handle = udpTransport != null ? udpTransport.HandleFor(endpoint) : new PeerHandle();
            if (!handle.IsValid) { linkError = MenuText("UDP port unavailable.", "UDP 端口不可用。"); return false; }
            // If the target is handled as a reconnect of the current client, no state is reset.
            if (ReconnectCurrentClient(handle)) return true;
            // A running host session or a different manual peer is torn down completely. Otherwise
            // only peer and enemy state is cleared before reconnecting.
            if (hosting || (HasManualPeer && !manualPeer.Equals(handle))) LeaveNetworkSession("replace-session", true);
            else { ClearPeerState(); ClearEnemies(); }
            // Recovery is prepared for the new peer before the flags are reset to a fresh, not yet
            // started client session.
            PrepareClientRecovery(handle); hosting = false; sessionStarted = false; clientTeamEntryGranted = false;
            // Link state moves to Connecting with a cleared error and reset timers, and the
            // trimmed address is kept in ipField.
            SetManualPeer(handle); link = LinkState.Connecting; linkError = ""; sinceLastRx = 999f; helloTimer = 0f; ipField = address.Trim();
            LogBoth("Connecting to " + ConnectionText(handle) + " over udp ..."); return true;
        }

        /// <summary>
        /// Handles Connect in the Join view by routing the typed text. Text classified as a Steam
        /// lobby ID goes to the Steam join; anything else goes to the UDP client path.
        /// </summary>
        void BeginMenuJoining()
        {
            if (networkMenuView != NetworkMenuView.Join) return;
            connectionFromBrowser = false;
            string address = networkAddressInput.Text == null ? "" : networkAddressInput.Text.Trim();
            if (SteamJoinTargets.Classify(address) == SteamJoinTarget.SteamLobbyId)
            {
                if (!BeginSteamJoinLobby(address))
                {
                    // On Steam join failure the status is left empty when the availability reason
                    // is "sockets-bridge-installation". Otherwise it shows the Steam error or a
                    // generic message.
                    networkMenuStatus.Text = steamAvailabilityReason == "sockets-bridge-installation" ? "" : string.IsNullOrEmpty(steamError) ? MenuText("STEAM JOIN UNAVAILABLE", "Steam 加入不可用") : steamError;
                    return;
                }
                steamJoining = true; steamJoinLobbyTarget = address;
                // Both branches record the start time, reset networkConnectedAt to -1 and switch
                // to the Connecting view. steamJoining tells the Cancel path whether a Steam lobby
                // must also be left.
                networkConnectStarted = Time.unscaledTime; networkConnectedAt = -1f; SetNetworkMenuView(NetworkMenuView.Connecting); return;
            }
            if (!BeginClientConnection(address)) { networkMenuStatus.Text = linkError; return; }
            steamJoining = false; networkConnectStarted = Time.unscaledTime; networkConnectedAt = -1f; SetNetworkMenuView(NetworkMenuView.Connecting);
        }

        /// <summary>
        /// Hosting is accepted only from the choose view.
        /// </summary>
        void BeginMenuHosting()
        {
            if (networkMenuView != NetworkMenuView.Choose) return;
            BeginUnifiedHostSession("native-menu-unified");
        }

        /// <summary>
        /// Tries a combined Steam lobby first and falls back to a plain LAN host session. The
        /// fallback happens when the bridge is unavailable or not idle, there is no own Steam ID,
        /// the content fingerprint is 0, or the lobby fails to start.
        /// </summary>
        void BeginUnifiedHostSession(string source)
        {
            if (steamLobby == null) InstallSteamBridge();
            if (steamLobby != null && steamLobby.SteamEntryAvailable && steamLobby.Phase == SteamLobbyPhase.Idle && !string.IsNullOrEmpty(OwnSteamId()) && LocalContentFingerprint() != 0u)
            {
                // An unset visibility defaults to friends-only, and an empty or unusable room name
                // falls back to the default title.
                SteamRoomVisibility visibility = steamRoomVisibility == SteamRoomVisibility.Unset ? SteamRoomVisibility.Friends : steamRoomVisibility;
                string title = networkSteamRoomNameInput != null && SteamRoomText.Clean(networkSteamRoomNameInput.Text, 64).Length > 0 ? networkSteamRoomNameInput.Text : MenuText("My Room", "我的联机房间");
                if (BeginSteamHostLobby(title, visibility)) { if (networkMenuStatus != null) networkMenuStatus.Text = MenuText("Opening Steam + LAN room...", "正在创建 Steam + 局域网房间..."); return; }
            }
            StartHostSession(source + "-lan-fallback");
        }

        /// <summary>
        /// Opens a LAN host session on the UDP transport and then shows the team room. On failure
        /// it writes the error to the menu status and changes no session state.
        /// </summary>
        void StartHostSession(string source)
        {
            if (listenFailed) { networkMenuStatus.Text = MenuText("UDP port unavailable.", "UDP 端口不可用。"); return; }
            if (!UseUdpTransport()) { linkError = udpTransport == null ? MenuText("UDP port unavailable.", "UDP 端口不可用。") : MenuText("Leave the current session before using LAN/IP.", "请先离开当前会话，再使用局域网/IP 连接。"); networkMenuStatus.Text = linkError; return; }
            // Any previous peer, enemies and manual peer are cleared before the session is marked
            // hosting and listening.
            ClearPeerState(); ClearEnemies(); ClearManualPeer(); sessionStarted = false; hosting = true; link = LinkState.Listening; linkError = "";
            LogBoth("Host session OPENED (" + source + ") on " + TransportName(activeTransportKind) + " port " + boundPort + ".");
            ShowTeamRoom();
        }

        /// <summary>
        /// Starts a new single-player game from the main menu. It uses the cached menu controller
        /// or, failing that, finds one in the scene, then calls its private NewGameInternal through
        /// reflection.
        /// </summary>
        void EnterFoyerFromNetworkMenu()
        {
            MainMenuFoyerController instance = networkMainMenu;
            if (instance == null)
                instance = UnityEngine.Object.FindObjectOfType<MainMenuFoyerController>();
            if (instance == null)
            {
                LogBoth("Cannot enter the foyer: the main menu controller was not found.");
                return;
            }
            networkMainMenu = instance;
            // The game type is forced to single player and the injected flow path cleared before
            // the native new-game routine runs.
            GameManager.Instance.CurrentGameType = GameManager.GameType.SINGLE_PLAYER;
            GameManager.Instance.InjectedFlowPath = null;
            AccessTools.Method(typeof(MainMenuFoyerController), "NewGameInternal").Invoke(instance, null);
        }

        /// <summary>
        /// Steps back one level, with a different target for each view.
        /// </summary>
        void BackFromNetworkMenu()
        {
            // The frame guard makes a second Back in the same frame do nothing, so one press never
            // skips two levels.
            if (networkMenuView == NetworkMenuView.Closed || networkMenuBackFrame == Time.frameCount)
                return;
            networkMenuBackFrame = Time.frameCount;
            // In the Steam view with a team room open, Back leaves the room instead of changing
            // view.
            if (networkMenuView == NetworkMenuView.Steam && TeamRoomOpen())
            { LeaveTeamRoom(); return; }
            if (networkMenuView == NetworkMenuView.Connecting)
            {
                if (HasManualPeer)
                {
                    // Three copies of the leave packet are sent because UDP gives no delivery
                    // guarantee.
                    byte[] leave = BuildPacket(126, 0, Vector3.zero, 0, 0, 0);
                    for (int i = 0; i < 3; ++i) SendTo(leave, manualPeer);
                }
                ResetLocalSessionState(); linkError = "";
                if (steamJoining || (steamLobby != null && steamLobby.CurrentLobbyId.Length > 0)) LeaveSteamLobby("menu-cancel");
                steamJoining = false; steamJoinLobbyTarget = "";
                // Returns to the browser when the connection was started there, and to the Join
                // view otherwise.
                SetNetworkMenuView(connectionFromBrowser ? NetworkMenuView.SteamBrowser : NetworkMenuView.Join);
                connectionFromBrowser = false;
                return;
            }
            if (networkMenuView == NetworkMenuView.Join)
            { SetNetworkMenuView(NetworkMenuView.Choose); return; }
            if (networkMenuView == NetworkMenuView.SteamCreate)
            { if (steamLobby != null && steamLobby.Phase == SteamLobbyPhase.CreatingLobby) LeaveSteamLobby("create-cancel"); SetNetworkMenuView(browserCreatingRoom ? NetworkMenuView.SteamBrowser : NetworkMenuView.Steam); return; }
            if (networkMenuView == NetworkMenuView.SteamBrowser)
            { CloseNativeNetworkMenu(true); return; }
            if (networkMenuView == NetworkMenuView.Steam)
            { SetNetworkMenuView(NetworkMenuView.Choose); return; }
            CloseNativeNetworkMenu(true);
        }

        /// <summary>
        /// Shows or hides the native main-menu buttons around the panel. A button is shown only
        /// while it is enabled, so disabled native buttons stay hidden.
        /// </summary>
        void SetNativeMenuButtonsVisible(bool visible)
        {
            if (networkMainMenu == null)
                return;
            dfButton[] buttons =
            {
                networkMainMenu.NewGameButton,
                networkMainMenu.ControlsButton,
                networkMainMenu.XboxLiveButton,
                networkMainMenu.QuitGameButton,
                networkMainMenu.ContinueGameButton,
            };
            for (int i = 0; i < buttons.Length; ++i)
            {
                dfButton button = buttons[i];
                // AutoFocus is cleared while visibility changes and then restored to the value it
                // had before.
                bool focus = button.AutoFocus;
                button.AutoFocus = false;
                button.IsVisible = visible && button.IsEnabled;
                button.AutoFocus = focus;
            }
        }

        /// <summary>
        /// Cancels the directory query, pops the panel off the modal stack if present, hides it and
        /// marks the view Closed. With restore, the native buttons are shown again, the entry is
        /// reconfigured and focus returns to the Xbox Live button.
        /// </summary>
        void CloseNativeNetworkMenu(bool restore)
        {
            CancelSteamDirectory();
            if (networkMenu != null)
            {
                if (dfGUIManager.ModalStackContainsControl(networkMenu))
                    dfGUIManager.PopModalToControl(networkMenu, true);
                networkMenu.IsVisible = false;
            }
            networkMenuView = NetworkMenuView.Closed;
            if (restore && networkMainMenu != null)
            {
                SetNativeMenuButtonsVisible(true);
                ConfigureNetworkMenuEntry(networkMainMenu);
                networkMainMenu.XboxLiveButton.Focus(true);
            }
        }

        /// <summary>
        /// When the tracked menu controller is disabled, the panel closes without restoring native
        /// buttons.
        /// </summary>
        public static void NetworkMenuDisabledPrefix(MainMenuFoyerController __instance)
        {
            if (Instance != null && Instance.networkMainMenu == __instance)
                Instance.CloseNativeNetworkMenu(false);
        }

        /// <summary>
        /// Return value follows the Harmony prefix rule: true lets the native update run. That
        /// happens when the panel is not open for this controller or the plugin's tick closed it,
        /// otherwise the native update is skipped for that frame.
        /// </summary>
        public static bool NetworkMenuUpdatePrefix(MainMenuFoyerController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || plugin.networkMainMenu != __instance || plugin.networkMenuView == NetworkMenuView.Closed)
                return true;
            plugin.TickNativeNetworkMenu();
            return plugin.networkMenuView == NetworkMenuView.Closed;
        }


    }
}
