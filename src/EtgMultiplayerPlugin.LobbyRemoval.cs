/*
 * Builds and lays out the multiplayer network menu, runs the host-side queue that tells a removed
 * or rejected client it has left the lobby, and hooks the game's Lord of the Jammed spawn. The
 * menu decor is created once by EnsureMenuPresentation, and LayoutMenuPresentation then positions,
 * styles and shows or hides every control for the current NetworkMenuView on each call.
 * QueueLobbyRemoval keeps at most one pending removal per identity and sends its packet at once.
 * TickLobbyRemovals resends it every half second until HandleRemovedPeerPacket sees the client's
 * acknowledgement or the 30-second lease runs out, and FinishLobbyRemoval is the common exit that
 * forgets any Steam peer record. On the client, AcceptLobbyRemoval answers with that
 * acknowledgement, tears the session down and returns to the main menu.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;
using BepInEx;
using Dungeonator;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        // ------------------------------------------------------------------ menu / lobby
        private void EnsureMenuPresentation()
        {
            // The shared controls are created once; menu pages only change their visibility.
            if (menuBackdrop != null) { return; }
            // menuBackdrop is assigned first and is the control the null check above tests, so
            // later calls skip all creation once it exists.
            menuBackdrop = LobbyImage(networkMenu, "EtgmDecorBackground", Texture2D.whiteTexture, UiTheme.Surface);
            menuTopBand = LobbyImage(networkMenu, "EtgmDecorTop", Texture2D.whiteTexture, UiTheme.Band);
            menuBottomBand = LobbyImage(networkMenu, "EtgmDecorBottom", Texture2D.whiteTexture, UiTheme.Band);
            menuTopRule = LobbyImage(networkMenu, "EtgmDecorTopRule", Texture2D.whiteTexture, LobbyRule);
            menuBottomRule = LobbyImage(networkMenu, "EtgmDecorBottomRule", Texture2D.whiteTexture, LobbyRule);
            menuTitleBar = LobbyImage(networkMenu, "EtgmDecorTitleBar", Texture2D.whiteTexture, UiTheme.Brass);
            menuDivider = LobbyImage(networkMenu, "EtgmDecorDivider", Texture2D.whiteTexture, UiTheme.Border);
            menuTabRule = LobbyImage(networkMenu, "EtgmDecorTabRule", Texture2D.whiteTexture, UiTheme.Line);
            menuGateFrame = LobbyMakeFrame(networkMenu, "EtgmDecorGateFrame", UiTheme.Border, UiTheme.Band, true);
            menuListFrame = LobbyMakeFrame(networkMenu, "EtgmDecorListFrame", UiTheme.Border, UiTheme.Band, true);
            menuDetailFrame = LobbyMakeFrame(networkMenu, "EtgmDecorDetailFrame", UiTheme.Border, UiTheme.Band, true);
            menuHeaderRule = LobbyImage(networkMenu, "EtgmDecorHeaderRule", Texture2D.whiteTexture, UiTheme.Line);
            menuSearchRing = LobbyImage(networkMenu, "EtgmDecorSearchRing", Texture2D.whiteTexture, UiTheme.Border);
            menuAddressRing = LobbyImage(networkMenu, "EtgmDecorAddressRing", Texture2D.whiteTexture, UiTheme.Border);
            menuRoomNameRing = LobbyImage(networkMenu, "EtgmDecorRoomNameRing", Texture2D.whiteTexture, UiTheme.Border);
            // The gate is the only decor layer drawn from a sprite rather than the plain white
            // texture; a white tint leaves the sprite's own colours unchanged.
            menuGate = LobbyImage(networkMenu, "EtgmDecorGate", LobbySprite("gate_0", false), Color.white);
            // Gathers the flat decor layers so that a single LobbySendBack call handles them
            // together. The three frames add their parts through LobbyStackFrame, and the header
            // rule and input rings are appended after them.
            List<dfControl> backgroundLayers = new List<dfControl> {
                menuBackdrop, menuTopBand, menuBottomBand, menuTopRule, menuBottomRule,
                menuTitleBar, menuDivider, menuTabRule
            };
            LobbyStackFrame(backgroundLayers, menuGateFrame);
            LobbyStackFrame(backgroundLayers, menuListFrame);
            LobbyStackFrame(backgroundLayers, menuDetailFrame);
            backgroundLayers.Add(menuHeaderRule);
            backgroundLayers.Add(menuSearchRing);
            backgroundLayers.Add(menuAddressRing);
            backgroundLayers.Add(menuRoomNameRing);
            LobbySendBack(backgroundLayers);
            // The text labels are created after the decor, so they are not part of the list handed
            // to LobbySendBack.
            menuSubtitle = CreateNetworkMenuLabel("EtgmPageSubtitle", 0f, 22f);
            menuFieldTitle = CreateNetworkMenuLabel("EtgmPageFieldTitle", 0f, 28f);
            menuVisibilityTitle = CreateNetworkMenuLabel("EtgmPageVisibility", 0f, 28f);
            // The facts block holds four newline-separated rows, so it is given extra height and
            // word wrap.
            menuFacts = CreateNetworkMenuLabel("EtgmPageFacts", 0f, 160f);
            menuFacts.WordWrap = true;
            menuGateCaption = CreateNetworkMenuLabel("EtgmPageGateCaption", 0f, 36f);
            menuGateCaption.TextAlignment = TextAlignment.Center;
            // The IP tab and the room-ID button only switch the menu view; the view change is what
            // drives the next layout pass.
            menuIpTab = CreateNetworkMenuButton("EtgmIpTab", 0f, delegate(dfControl item, dfMouseEventArgs args) {
                this.SetNetworkMenuView(NetworkMenuView.Choose);
            });
            menuRoomIdButton = CreateNetworkMenuButton("EtgmRoomIdJoin", 0f, delegate(dfControl item, dfMouseEventArgs args) {
                this.SetNetworkMenuView(NetworkMenuView.Join);
            });
            menuIpTab.Text = MenuText("DIRECT / RESUME", "直连 / 续档");
            menuRoomIdButton.Text = MenuText("JOIN BY ID / IP", "房间号 / IP 加入");
            // The mid-run join button may still be null after this call, which is why every use of
            // it in LayoutMenuPresentation checks for null first.
            EnsureMidRunJoinButton();
        }

        /// <summary>
        /// Repositions and restyles the whole menu for the current view. It is safe to call
        /// repeatedly, because EnsureMenuPresentation creates controls only once and every
        /// visibility flag is set again on each pass.
        /// </summary>
        private void LayoutMenuPresentation()
        {
            if (networkMenu == null) { return; }
            EnsureMenuPresentation();
            Vector2 screen = networkMenu.GUIManager.GetScreenSize();
            // units converts layout units to screen pixels. LobbyPlace takes layout units and
            // scales them by units, while LobbyPlaceRaw takes pixels. For example, a 1920x1080
            // screen with units 1.5 gives a 1280x720 layout.
            float units = PanelLayoutScale(screen);
            float width = screen.x / units;
            float height = screen.y / units;
            float sizeScale = LobbyScreenScale(units, screen.y, UnityEngine.Screen.height);
            lobbyBadgeSlot = LobbyBadgeSlot(width, height, sizeScale);
            // Each flag is tied to one view. lanRoom also needs an open team room, so the Steam
            // view with no open room falls through to the fallback layout near the end.
            bool directory = this.networkMenuView == NetworkMenuView.SteamBrowser;
            bool teamRoom = this.networkMenuView == NetworkMenuView.SteamCreate;
            bool choose = this.networkMenuView == NetworkMenuView.Choose;
            bool lanRoom = this.networkMenuView == NetworkMenuView.Steam && TeamRoomOpen();
            bool join = this.networkMenuView == NetworkMenuView.Join || this.networkMenuView == NetworkMenuView.Connecting;
            networkMenu.RelativePosition = Vector3.zero;
            networkMenu.Size = screen;
            networkMenu.BringToFront();
            // Rule thickness in pixels, never below one. With units 1.5 it comes to 3 pixels, and
            // with units 0.4 it rounds to 0.8 and is then raised to 1.
            float line = Mathf.Max(1f, Mathf.Round(2f * units));
            LobbyPlace(menuBackdrop, 0f, 0f, width, height, units);
            // The top band and its rule both take their height from GenAuthorityWaitSeconds, so
            // the rule stays on the band's lower edge. The bottom band is 86 units tall and its
            // rule sits on its upper edge.
            LobbyPlace(menuTopBand, 0f, 0f, width, GenAuthorityWaitSeconds, units);
            LobbyPlace(menuBottomBand, 0f, height - 86f, width, 86f, units);
            LobbyPlaceRaw(menuTopRule, 0f, GenAuthorityWaitSeconds * units, screen.x, line);
            LobbyPlaceRaw(menuBottomRule, 0f, (height - 86f) * units, screen.x, line);
            LobbyPlace(menuTitleBar, 36f, 22f, 4f, 58f, units);
            LobbyPlace(networkMenuTitle, 52f, 20f, 544f, 36f, units);
            LobbyLabelStyle(networkMenuTitle, 28f);
            LobbyPlace(menuSubtitle, 54f, 60f, 614f, 22f, units);
            // The error line replaces the subtitle only when there is no manual peer, no hosting
            // and no Steam join in progress. This is how the message set in AcceptLobbyRemoval
            // becomes visible after the client is sent back to the menu.
            bool login = !HasManualPeer && !hosting && !steamJoining &&
                !string.IsNullOrEmpty(linkError);
            LobbyLabelStyle(menuSubtitle, login ? 16 : 14);
            // A pending link error is shown in red in place of the subtitle.
            menuSubtitle.Color = login ? LobbyCoral : LobbyMuted;
            menuSubtitle.Text = login ? linkError :
                MenuText("STEAM + LAN HYBRID  /  MID-RUN JOIN READY", "STEAM + 局域网双通  /  支持中途加入");
            // Anchored from the right edge, so the back button follows the screen width; its
            // vertical position comes from LobbyTopActionY.
            LobbyPlace(networkBackButton, width - 112f, LobbyTopActionY(sizeScale), 76f, 44f, units);
            // The gate frame is a right-hand column 384 units wide and 238 units shorter than the
            // layout height. It is hidden on the directory and team-room pages.
            LobbyPlaceFrame(menuGateFrame, width - 420f, 118f, 384f, height - 238f, units);
            LobbyShowFrame(menuGateFrame, !directory && !lanRoom);
            LobbyShowFrame(menuListFrame, directory);
            LobbyShowFrame(menuDetailFrame, directory);
            menuHeaderRule.IsVisible = directory;
            menuDivider.IsVisible = lanRoom;
            // The tab rule spans the width minus a 36-unit margin on each side and is placed in
            // pixels directly.
            LobbyPlaceRaw(menuTabRule, 36f * units, 146f * units, (width - 72f) * units, LobbyLine(units));
            menuTabRule.IsVisible = directory || choose;
            // The search ring only belongs to the directory page.
            if (!directory) { menuSearchRing.IsVisible = false; }
            LobbyPlace(menuGate, width - 372f, 188f, 288f, 288f, units);
            LobbyPlace(menuGateCaption, width - 412f, 494f, 368f, 36f, units);
            menuGateCaption.Text = MenuText("ASSEMBLY FOYER", "集结前厅");
            LobbyHeading(menuGateCaption, 24f);
            // In the open team room the title and caption are replaced. Only the host, meaning
            // hosting and not a client, is told to start the game.
            if (lanRoom)
            {
                networkMenuTitle.Text = MenuText("TEAM ROOM", "集结队伍");
                menuGateCaption.Text = hosting && !IsClient ? MenuText("START WHEN READY", "队员到齐后开始游戏") : MenuText("WAITING FOR HOST", "等待房主开始游戏");
            }
            menuFieldTitle.IsVisible = teamRoom || join || choose;
            menuVisibilityTitle.IsVisible = teamRoom;
            menuFacts.IsVisible = teamRoom || choose;
            menuGateCaption.IsVisible = !directory;
            menuGate.IsVisible = true;
            menuIpTab.IsVisible = choose || directory;
            menuRoomIdButton.IsVisible = directory;
            networkSteamButton.IsVisible = false;
            // Choose selects the IP tab, and the directory selects the friends or public button
            // according to directoryFriends. In every other view no tab is selected and all tab
            // underlines are hidden below.
            dfButton selectedNetworkTab = null;
            if (choose || directory)
            {
                selectedNetworkTab = choose ? menuIpTab : this.directoryFriends ? networkSteamFriendsButton : networkSteamPublicButton;
            }
            // Every button child of the menu is restyled on each pass. LobbyKindFor picks the
            // style from the view flags and the selected tab.
            foreach (dfControl item in networkMenu.Controls)
            {
                dfButton button = item as dfButton;
                if (button == null) { continue; }
                LobbyButtonStyle(button, networkAddressInput.Atlas, "input-fill",
                    LobbyKindFor(button, directory, choose, lanRoom, selectedNetworkTab));
            }
            networkBackButton.Tooltip = this.networkMenuView == NetworkMenuView.Connecting
                ? MenuText("Cancel", "取消连接") : MenuText("Back", "返回");
            // `back` is the navigation asset even when tooltips are localized.
            LobbyButtonIcon(networkBackButton, "browser_back", true, true);
            LobbyPlace(menuIpTab, 340f, 104f, 152f, 42f, units);
            LobbyPlace(menuRoomIdButton, 36f, height - 66f, 260f, 48f, units);
            if (choose || directory)
            {
                networkMenuTitle.Text = MenuText("MULTIPLAYER", "联机大厅");
                networkSteamPublicButton.IsVisible = networkSteamFriendsButton.IsVisible = true;
                networkSteamPublicButton.IsEnabled = networkSteamFriendsButton.IsEnabled = true;
                networkSteamPublicButton.Text = MenuText("PUBLIC ROOMS", "公开房间");
                networkSteamFriendsButton.Text = MenuText("FRIENDS ROOMS", "好友房间");
                LobbyPlace(networkSteamPublicButton, 36f, 104f, 138f, 42f, units);
                LobbyPlace(networkSteamFriendsButton, 188f, 104f, 138f, 42f, units);
            }
            // In the team room this block is skipped, so the mid-run button keeps whatever
            // visibility it had. It is disabled while the Steam lobby is still being created.
            if (networkMidRunJoinButton != null && !lanRoom)
            {
                bool showMidRun = teamRoom || choose;
                networkMidRunJoinButton.IsVisible = showMidRun;
                if (showMidRun)
                {
                    bool midRunBusy = teamRoom && steamLobby != null && steamLobby.Phase == SteamLobbyPhase.CreatingLobby;
                    networkMidRunJoinButton.IsEnabled = !midRunBusy;
                    networkMidRunJoinButton.Text = MenuText("MID-RUN JOIN", "允许中途加入");
                }
            }
            // Built once so the choose page and the create page show the same mid-run wording.
            string networkMidRunLabel = allowMidRunJoin
                ? MenuText("On (Clear-room revive + gear catch-up)", "允许（清房复活 + 楼层补偿）")
                : MenuText("Off (Pre-run lobby only)", "关闭（仅开局前可加入）");
            if (choose)
            {
                menuFieldTitle.Text = MenuText("HOST / DIRECT & RESUME", "直连与续档");
                LobbyPlace(menuFieldTitle, 68f, 192f, 480f, 36f, units);
                LobbyHeading(menuFieldTitle, 24f);
                networkHostButton.Text = MenuText("HOST ROOM", "创建联机房间");
                networkJoinButton.Text = MenuText("JOIN BY ID / IP", "房间号 / IP 加入");
                LobbyPlace(networkHostButton, 68f, 246f, 284f, 58f, units);
                LobbyPlace(networkJoinButton, 370f, 246f, 284f, 58f, units);
                LobbyButtonIcon(networkHostButton, "browser_create", true, false);
                LobbyButtonIcon(networkJoinButton, "browser_join", true, false);
                if (networkMidRunJoinButton != null && networkMidRunJoinButton.IsVisible)
                {
                    LobbyPlace(networkMidRunJoinButton, 68f, 322f, 260f, 46f, units);
                    LobbyButtonIcon(networkMidRunJoinButton,
                        allowMidRunJoin ? "browser_check_on" : "browser_check_off", true, false);
                }
                menuFacts.Text = MenuText(
                    "Transport      Auto Steam + LAN (offline LAN fallback)\n" +
                    "Max Players    4 players\n" +
                    "Mid-Run Join   " + networkMidRunLabel + "\n" +
                    "Tip            Use Create Room to customize Steam visibility",
                    "连接方式       仅局域网（IP / UDP）\n" +
                    "人数上限       4 人\n" +
                    "中途加入       " + networkMidRunLabel + "\n" +
                    "提示           Steam + 局域网双通请点「创建房间」");
                LobbyPlace(menuFacts, 68f, 388f, 660f, 146f, units);
                LobbyLabelStyle(menuFacts, 17f);
                LobbyPlace(networkSteamCreateButton, width - 366f, LobbyTopActionY(sizeScale), 220f, 44f, units);
                LobbyButtonIcon(networkSteamCreateButton, "browser_create", true, false);
                LobbyPlace(networkReconnectButton, 68f, 548f, 280f, 44f, units);
                LobbyPlace(networkContinueHostButton, 370f, 548f, 280f, 44f, units);
                LobbyPlace(networkMenuStatus, 36f, height - 64f, width - 72f, 48f, units);
                LobbyLabelStyle(networkMenuStatus, 16f);
            }
            if (teamRoom)
            {
                // Both form columns end 540 units short of the right edge. With width 1280,
                // fieldWidth is 740, and each visibility button is (740 - 12) / 2 = 364 wide. The
                // second button starts at 80 + 364 = 444, which is 68 + 364 + 12, leaving a
                // 12-unit gap.
                float fieldWidth = width - 540f;
                menuFieldTitle.Text = MenuText("ROOM NAME", "房间名称");
                LobbyPlace(menuFieldTitle, 68f, 134f, fieldWidth, 28f, units);
                LobbyHeading(menuFieldTitle, 22f);
                LobbyPlace(networkSteamRoomNameInput, 68f, 172f, fieldWidth, 54f, units);
                menuVisibilityTitle.Text = MenuText("VISIBILITY (STEAM + LAN HYBRID)", "房间可见性（默认 Steam + 局域网双通）");
                LobbyPlace(menuVisibilityTitle, 68f, 246f, fieldWidth, 28f, units);
                LobbyHeading(menuVisibilityTitle, 22f);
                LobbyPlace(networkSteamPublicButton, 68f, 284f, (fieldWidth - 12f) / 2f, 68f, units);
                LobbyPlace(networkSteamFriendsButton, 80f + (fieldWidth - 12f) / 2f, 284f, (fieldWidth - 12f) / 2f, 68f, units);
                if (networkMidRunJoinButton != null && networkMidRunJoinButton.IsVisible)
                {
                    LobbyPlace(networkMidRunJoinButton, 68f, 370f, 260f, 48f, units);
                    LobbyButtonIcon(networkMidRunJoinButton,
                        allowMidRunJoin ? "browser_check_on" : "browser_check_off", true, false);
                }
                // This availability reason produces a long status message, so the status grows to
                // 140 units and the facts block is hidden to make room for it.
                bool sandboxBlocked = steamAvailabilityReason == "sockets-bridge-installation";
                LobbyPlace(networkSteamStatus, 68f, 430f, fieldWidth, sandboxBlocked ? 140 : 48, units);
                LobbyLabelStyle(networkSteamStatus, 16f);
                networkSteamStatus.WordWrap = true;
                menuFacts.IsVisible = !sandboxBlocked;
                menuFacts.Text = MenuText(
                    "Transport      Steam + LAN Hybrid\n" +
                    "Max Players    4 players  ·  Mode  Standard\n" +
                    "Mid-Run Join   " + networkMidRunLabel + "\n" +
                    "Checksums      Verified on room creation",
                    "连接方式       Steam + 局域网双通道\n" +
                    "人数上限       4 人    ·    游戏模式       普通\n" +
                    "中途加入       " + networkMidRunLabel + "\n" +
                    "版本与内容     创建后自动校验");
                LobbyPlace(menuFacts, 68f, 486f, fieldWidth, 132f, units);
                LobbyLabelStyle(menuFacts, 17f);
                LobbyPlace(networkSteamCreateButton, width - 324f, height - 66f, 288f, 48f, units);
                networkSteamRoomNameInput.TextScale = LobbyTextScale(20f, networkSteamRoomNameInput.Font.FontSize, LobbyPixelsPerUnit(networkSteamRoomNameInput));
                networkSteamRoomNameInput.Color = UiTheme.Backdrop;
                // The form is locked while the Steam lobby is being created. The public choice
                // also needs the Sockets backend to be selected.
                bool busyCreate = steamLobby != null && steamLobby.Phase == SteamLobbyPhase.CreatingLobby;
                networkSteamFriendsButton.IsEnabled = !busyCreate;
                networkSteamPublicButton.IsEnabled = !busyCreate &&
                    SelectedSteamBackendKind() == SteamBackendKind.Sockets;
                networkSteamRoomNameInput.ReadOnly = busyCreate;
                networkSteamPublicButton.Text = MenuText("PUBLIC", "公开");
                networkSteamFriendsButton.Text = MenuText("FRIENDS ONLY", "仅好友可见");
                LobbyButtonIcon(networkSteamPublicButton, "browser_public", true, false);
                LobbyButtonIcon(networkSteamFriendsButton, "browser_friends", true, false);
                LobbyButtonIcon(networkSteamCreateButton, "browser_create", true, false);
            }
            // The menu status moves down with the height of the Steam status. A blocked status
            // spans 300 to 470 and the menu status starts at 480; otherwise the status ends at 372
            // and the menu status starts at 384.
            if (join)
            {
                menuFieldTitle.IsVisible = false;
                LobbyPlace(networkAddressLabel, 68f, 160f, width - 540f, 32f, units);
                LobbyHeading(networkAddressLabel, 20f);
                LobbyPlace(networkAddressInput, 68f, 210f, width - 540f, 56f, units);
                networkAddressInput.TextScale = LobbyTextScale(20f, networkAddressInput.Font.FontSize, LobbyPixelsPerUnit(networkAddressInput));
                bool sandboxBlocked = steamAvailabilityReason == "sockets-bridge-installation";
                LobbyPlace(networkSteamStatus, 68f, 300f, width - 540f, sandboxBlocked ? 170 : 72, units);
                LobbyPlace(networkMenuStatus, 68f, sandboxBlocked ? 480 : 384, width - 540f, 130f, units);
                LobbyLabelStyle(networkSteamStatus, 18f);
                LobbyLabelStyle(networkMenuStatus, 18f);
                networkMenuStatus.WordWrap = networkSteamStatus.WordWrap = true;
                LobbyPlace(networkConnectButton, width - 324f, height - 66f, 288f, 48f, units);
            }
            // Fallback layout for any view none of the flags covers, such as the Steam view with
            // no open team room.
            if (!directory && !teamRoom && !choose && !lanRoom && !join)
            {
                LobbyPlace(networkSteamStatus, 68f, 142f, width - 540f, 120f, units);
                LobbyLabelStyle(networkSteamStatus, 16f);
                networkSteamStatus.WordWrap = true;
                LobbyPlace(networkSteamHostButton, 68f, 270f, width - 540f, 52f, units);
                LobbyPlace(networkSteamJoinButton, 68f, 338f, width - 540f, 52f, units);
                LobbyPlace(networkSteamBrowseButton, 68f, 406f, width - 540f, 52f, units);
            }
            if (choose || directory)
            {
                // Only the selected tab gets the brass underline; tab action icons are hidden.
                float tabLineHeight = Mathf.Max(2f, Mathf.Round(3f * units));
                foreach (dfButton tab in new dfButton[] { menuIpTab, networkSteamPublicButton, networkSteamFriendsButton })
                {
                    // The underline is created the first time it is needed and found again by name
                    // on later passes, so each tab carries only one.
                    dfTextureSprite tabLine = tab.Find<dfTextureSprite>("EtgmTabLine");
                    if (tabLine == null)
                    {
                        tabLine = tab.AddControl<dfTextureSprite>();
                        tabLine.name = "EtgmTabLine";
                        tabLine.Texture = Texture2D.whiteTexture;
                        tabLine.IsInteractive = tabLine.CanFocus = false;
                    }
                    tabLine.Color = UiTheme.Brass;
                    tabLine.RelativePosition = new Vector3(0f, tab.Height - tabLineHeight, 0f);
                    tabLine.Size = new Vector2(tab.Width, tabLineHeight);
                    tabLine.IsVisible = tab == selectedNetworkTab;
                    dfTextureSprite icon = tab.Find<dfTextureSprite>("EtgmActionIcon");
                    if (icon != null) { icon.IsVisible = false; }
                }
            }
            else
            {
                // On other pages the public and friends buttons serve as visibility choices, so
                // their action icons come back and any underline is hidden. The IP tab is left out
                // here because it is already hidden outside choose and directory.
                foreach (dfButton tab in new dfButton[] { networkSteamPublicButton, networkSteamFriendsButton })
                {
                    dfTextureSprite tabLine = tab.Find<dfTextureSprite>("EtgmTabLine");
                    if (tabLine != null) { tabLine.IsVisible = false; }
                    dfTextureSprite icon = tab.Find<dfTextureSprite>("EtgmActionIcon");
                    if (icon != null) { icon.IsVisible = true; }
                }
            }
            // The focus rings are placed again on every pass so they follow the input fields they
            // surround.
            LobbySyncRing(menuAddressRing, networkAddressInput, units);
            LobbySyncRing(menuRoomNameRing, networkSteamRoomNameInput, units);
            MatchMenuLayer(networkMenu);
        }

        // Build one removal (or rejection) packet for the given slot and attempt.
        private byte[] BuildLobbyRemoval(Guid attempt, int slot, bool rejection)
        {
            // Fixed 40-byte layout: byte 4 holds the kind (8 for a rejection, 171 for a removal),
            // byte 7 the wire revision, bytes 8 to 11 lobbyEpoch, byte 12 the slot truncated to
            // one byte, and bytes 24 to 39 the attempt GUID that the acknowledgement must echo.
            byte[] packet = new byte[40];
            WritePacketHeader(packet, rejection ? (byte)8 : (byte)171, 0, Vector3.zero, rejection ? (byte)5 : (byte)0, 0, 0);
            packet[7] = WireRevision;
            Array.Copy(BitConverter.GetBytes(lobbyEpoch), 0, packet, 8, 4);
            packet[12] = (byte)slot;
            Array.Copy(attempt.ToByteArray(), 0, packet, 24, 16);
            return packet;
        }

        // Queue one removal block per identity. Re-queueing the same handle updates the
        // attempt; a different handle replaces the old entry.
        private void QueueLobbyRemoval(Guid identity, Guid attempt, PeerHandle handle, int slot, bool rejection)
        {
            // Empty identities, empty attempts and invalid handles are ignored, and nothing is
            // sent for them.
            if (identity == Guid.Empty || attempt == Guid.Empty || !handle.IsValid) { return; }
            PendingLobbyRemoval pending;
            if (pendingLobbyRemovals.TryGetValue(identity, out pending))
            {
                // For the same handle with a new attempt, the packet is rebuilt and the lease
                // reset to 30 seconds. The resend schedule is kept and nothing is sent at once.
                if (pending.handle.Equals(handle))
                {
                    if (pending.attempt != attempt)
                    {
                        pending.attempt = attempt;
                        pending.packet = BuildLobbyRemoval(attempt, slot, rejection);
                        pending.expiresAt = Time.unscaledTime + 30f;
                        return;
                    }
                    // The same attempt may still be upgraded to a rejection.
                    if (rejection && pending.packet[4] != 8)
                    {
                        pending.packet = BuildLobbyRemoval(attempt, slot, true);
                    }
                    return;
                }
                // A different handle for this identity ends the old entry, including its Steam
                // cleanup, before the new one is created below.
                FinishLobbyRemoval(identity);
            }
            // If another identity holds this handle (reused transport handle), replace it.
            Guid replaceId = Guid.Empty;
            foreach (KeyValuePair<Guid, PendingLobbyRemoval> kv in pendingLobbyRemovals)
            {
                if (kv.Value.handle.Equals(handle)) { replaceId = kv.Key; break; }
            }
            if (replaceId != Guid.Empty) { pendingLobbyRemovals.Remove(replaceId); }
            // At most four entries are kept. With four held, expiring at 12, 18, 25 and 31, the
            // one at 12 is finished to make room.
            if (pendingLobbyRemovals.Count >= 4)
            {
                // At capacity, the entry closest to expiry is released.
                Guid oldest = Guid.Empty;
                float oldestAt = float.MaxValue;
                foreach (KeyValuePair<Guid, PendingLobbyRemoval> kv in pendingLobbyRemovals)
                {
                    if (kv.Value.expiresAt < oldestAt) { oldest = kv.Key; oldestAt = kv.Value.expiresAt; }
                }
                FinishLobbyRemoval(oldest);
            }
            pending = new PendingLobbyRemoval();
            pending.handle = handle;
            pending.attempt = attempt;
            // Non-Steam handles store an empty Steam ID, which FinishLobbyRemoval takes to mean
            // there is no Steam record to forget.
            pending.steamId = IsSteamPeerHandle(handle) ? SteamIdOfPeer(handle) : "";
            pending.packet = BuildLobbyRemoval(attempt, slot, rejection);
            // The first resend is due half a second after the immediate send at the end of this
            // method.
            pending.nextSendAt = Time.unscaledTime + 0.5f;
            pending.expiresAt = Time.unscaledTime + 30f;
            pendingLobbyRemovals[identity] = pending;
            SendTo(pending.packet, handle); // immediate first
        }

        // True if a queued removal block targets this Steam member.
        private bool SteamRemovalPending(string sender)
        {
            // Linear scan; the queue never holds more than four entries.
            foreach (PendingLobbyRemoval pending in pendingLobbyRemovals.Values)
            {
                if (pending.steamId == sender) { return true; }
            }
            return false;
        }

        // True if a removal block is already queued for this handle.
        private bool HasPendingLobbyRemovalForHandle(PeerHandle handle)
        {
            foreach (KeyValuePair<Guid, PendingLobbyRemoval> kv in pendingLobbyRemovals)
            {
                if (kv.Value.handle.Equals(handle)) { return true; }
            }
            return false;
        }

        // Remove one pending entry and perform its revocation cleanup exactly once.
        private void FinishLobbyRemoval(Guid identity)
        {
            PendingLobbyRemoval pending;
            // Unknown identities are a no-op, so a second finish for the same entry does nothing.
            if (!pendingLobbyRemovals.TryGetValue(identity, out pending)) { return; }
            pendingLobbyRemovals.Remove(identity);
            if (pending.steamId.Length > 0) { ForgetSteamPeerRecord(pending.steamId); }
        }

        // Release every queued removal block.
        private void ClearLobbyRemovals()
        {
            // The keys are copied first because FinishLobbyRemoval removes entries from the
            // dictionary being walked.
            List<Guid> ids = new List<Guid>(pendingLobbyRemovals.Keys);
            foreach (Guid id in ids) { FinishLobbyRemoval(id); }
            // Reset together with the queue whenever every removal is released.
            lobbyRemovalTickDeadline = 0f;
        }

        // Resend each queued removal block every half second until it is acknowledged
        // or its lease runs out.
        private void TickLobbyRemovals()
        {
            // Only an active host resends removals. A queue left on a client just waits until it
            // is cleared.
            if (!hosting || IsClient || pendingLobbyRemovals.Count == 0) { return; }
            float now = Time.unscaledTime;
            // The keys are snapshotted because an expiry removes entries during the loop.
            List<Guid> ids = new List<Guid>(pendingLobbyRemovals.Keys);
            foreach (Guid id in ids)
            {
                PendingLobbyRemoval pending = pendingLobbyRemovals[id];
                // Expiry is checked first, so an entry whose lease has run out is finished without
                // one last resend. For an entry queued at t=10, resends fall on the first ticks at
                // or after 10.5, 11.0 and so on, and it ends at t=40.
                if (now >= pending.expiresAt)
                {
                    FinishLobbyRemoval(id);
                }
                else if (now >= pending.nextSendAt)
                {
                    pending.nextSendAt = now + 0.5f;
                    SendTo(pending.packet, pending.handle);
                }
            }
        }

        // Host side: match a client's acknowledgement against its queued removal block.
        // Returns whether the packet belongs to the removal flow.
        private bool HandleRemovedPeerPacket(byte[] packet, PeerHandle from, int offset = 0)
        {
            // Returns false on clients and when not hosting, so the packet is handled as usual.
            if (IsClient || !hosting) { return false; }
            byte kind = packet[offset + 4];
            Guid matched = Guid.Empty;
            foreach (KeyValuePair<Guid, PendingLobbyRemoval> kv in pendingLobbyRemovals)
            {
                PendingLobbyRemoval pending = kv.Value;
                if (!pending.handle.Equals(from)) { continue; }
                // The acknowledgement is the removal packet echoed back with kind 171, byte 6 set
                // to 1 and the same attempt at byte 24, exactly as AcceptLobbyRemoval builds it.
                if (kind == 171 && packet[offset + 6] == 1 &&
                    ReadParticipantId(packet, offset + 24) == pending.attempt)
                {
                    matched = kv.Key;
                    break;
                }
                // Any other packet from a handle being removed is claimed, and so dropped by the
                // caller, except kind 9, which is passed through.
                return kind != 9;
            }
            if (matched != Guid.Empty) { FinishLobbyRemoval(matched); }
            // With no entry for the sender, a stray removal packet (kind 171) is still claimed so
            // it does not reach normal handling.
            return kind == 171;
        }

        private void AcceptLobbyRemoval(byte[] packet)
        {
            // The client acts only on the removal for its current admission attempt. Packets for
            // an older attempt are ignored, and the GUID here is read at a fixed offset of 24.
            if (!IsClient || admissionAttemptId == Guid.Empty ||
                ReadParticipantId(packet, 24) != admissionAttemptId) { return; }
            // The copy becomes the acknowledgement. A rejection (kind 8) is also answered as kind
            // 171, which is the only kind the host matches.
            byte[] ack = (byte[])packet.Clone();
            ack[4] = 171;
            ack[6] = 1;
            // The acknowledgement is sent a few times since the link is about to be torn down.
            for (int i = 0; i < 3; i++)
            {
                SendTo(ack, manualPeer);
            }
            // The acknowledgements are sent before teardown while the manual peer is still set.
            // After teardown the client stops retrying and returns to the main menu.
            ReleaseRecoveryProtection();
            ResetLocalSessionState();
            SteamSessionTeardown("removed-from-lobby");
            linkError = MenuText("Removed by room host.", "已被房主移出房间。");
            LogBoth("LOBBY_REMOVED terminal; automatic retries stopped.");
            // The game is unpaused before the main menu loads.
            if (GameManager.HasInstance && GameManager.Instance.IsPaused) { GameManager.Instance.ForceUnpause(); }
            if (GameManager.HasInstance)
            {
                GameManager.Instance.LoadMainMenu();
                // Set only when a GameManager exists, since only then does the client leave for
                // the main menu.
                reopenNetworkMenuAfterLeave = true;
            }
        }

        /// <summary>
        /// Patches Dungeon.SpawnCurseReaper with the named prefix and postfix, and writes a trace
        /// line with the process ID first.
        /// </summary>
        private void InstallLordOfTheJammedHooks(Harmony harmony)
        {
            InstallTrace("---- lord of the jammed install begin pid=" + Process.GetCurrentProcess().Id);
            InstallPatch(harmony, "Dungeon.SpawnCurseReaper", typeof(Dungeonator.Dungeon), "SpawnCurseReaper",
                "LordOfTheJammedSpawnPrefix", "LordOfTheJammedSpawnPostfix");
        }

        /// <summary>
        /// Harmony prefix: returning true lets the game's own spawn run, and false skips it. With
        /// no plugin instance or no dungeon, the game spawns as usual.
        /// </summary>
        public static bool LordOfTheJammedSpawnPrefix(Dungeonator.Dungeon __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null || __instance == null) { return true; }
            // If the decision fails, the native spawn runs.
            try { return plugin.LordOfTheJammedDecideNativeSpawn(__instance); }
            catch (Exception e) { plugin.LogBoth("LOTJ decide failed: " + e.Message); return true; }
        }
    }
}
