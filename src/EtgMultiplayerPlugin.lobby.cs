/*
 * Drives the Steam room browser page of the network menu and publishes Bullet King toadie events
 * from the host. EnsureBrowserControls builds the browser widgets once, and they start hidden.
 * UpdateBrowser then runs on each refresh: LayoutBrowser positions everything in design units,
 * RefreshBrowserFilter rebuilds browserFiltered from directoryRooms, and the visible rows and the
 * detail panel are filled from that list. browserFiltered, browserPage (five rooms per page) and
 * browserSelectedId are shared by the row, paging and join handlers. InstallBulletKingHooks
 * attaches Harmony postfixes whose events are deduplicated per enemy id and kind, then broadcast
 * three times. ResetBulletKingToadieState clears that deduplication.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using DaikonForge.Tween;
using FullInspector;
using HarmonyLib;
using InControl;
using Pathfinding;
using UnityEngine;
using System.Net.Sockets;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        #region ---------------------------------------------------------------------- Battle directory and frame chrome

        private void EnsureBrowserControls()
        {
            // Returns early when the menu is absent or the search box already exists, so repeated
            // calls build the widgets only once; browserSearch serves as the "already built"
            // marker.
            if (networkMenu == null || browserSearch != null)
            {
                return;
            }
            browserSearch = networkMenu.AddControl<NetworkAddressTextbox>();
            browserSearch.name = "EtgmBrowserSearch";
            browserSearch.Font = networkMainMenu.NewGameButton.Font;
            browserSearch.Atlas = networkAddressInput.Atlas;
            // Both the background and the selection sprite use the same fill, so the box looks the
            // same whether or not it is focused.
            browserSearch.BackgroundSprite = browserSearch.SelectionSprite = "input-fill";
            browserSearch.TextScale = networkMainMenu.NewGameButton.TextScale * 0.65f;
            LobbyInputStyle(browserSearch);
            browserSearch.Padding = new RectOffset(40, 12, 6, 4);
            browserSearch.Pivot = dfPivotPoint.TopLeft;
            // This size is only a starting value; LayoutBrowser re-places the box in design units
            // on every update.
            browserSearch.Size = new Vector2(networkMenu.Width, 34.0f);
            browserSearch.MaxLength = 48;
            browserSearch.Text = "";
            browserSearch.SelectOnFocus = true;
            browserSearch.CanFocus = browserSearch.IsInteractive = true;
            browserSearch.IsVisible = false;

            browserSearchIcon = networkMenu.AddControl<dfTextureSprite>();
            browserSearchIcon.name = "EtgmBrowserSearchIcon";
            browserSearchIcon.Texture = LobbySprite("browser_search", true);
            browserSearchIcon.IsInteractive = false;
            browserSearchIcon.Size = new Vector2(16.0f, 16.0f);

            browserStateIcon = networkMenu.AddControl<dfTextureSprite>();
            browserStateIcon.name = "EtgmBrowserStateIcon";
            browserStateIcon.IsInteractive = false;
            browserStateIcon.Size = new Vector2(24.0f, 24.0f);

            // Each filter toggle does the same four things. It flips its flag, returns to the
            // first page, and marks the filter dirty so the next RefreshBrowserFilter rebuilds the
            // list even if the search term is unchanged. It also asks for a new Steam directory
            // query.
            browserJoinable = CreateNetworkMenuButton("EtgmBrowserJoinable", 0.0f, delegate(dfControl control, dfMouseEventArgs args) {
                directoryOnlyJoinable = !directoryOnlyJoinable;
                browserPage = 0;
                browserFilterDirty = true;
                RequestSteamDirectory(true);
            });
            browserCompatible = CreateNetworkMenuButton("EtgmBrowserCompatible", 0.0f, delegate(dfControl control, dfMouseEventArgs args) {
                directoryOnlyCompatible = !directoryOnlyCompatible;
                browserPage = 0;
                browserFilterDirty = true;
                RequestSteamDirectory(true);
            });
            browserDistance = CreateNetworkMenuButton("EtgmBrowserDistance", 0.0f, delegate(dfControl control, dfMouseEventArgs args) {
                directoryNearby = !directoryNearby;
                browserPage = 0;
                browserFilterDirty = true;
                RequestSteamDirectory(true);
            });
            // The previous and next buttons only move within the filtered list;
            // RefreshBrowserFilter clamps the page again whenever the list shrinks.
            browserPrevious = CreateNetworkMenuButton("EtgmBrowserPrevious", 0.0f, delegate(dfControl control, dfMouseEventArgs args) {
                if (browserPage > 0)
                {
                    browserPage--;
                }
            });
            browserNext = CreateNetworkMenuButton("EtgmBrowserNext", 0.0f, delegate(dfControl control, dfMouseEventArgs args) {
                // With 5 rows per page, 12 filtered rooms allow pages 0 to 2. On page 2, (2 + 1) *
                // 5 = 15 is not less than 12, so the page stops there.
                if ((browserPage + 1) * 5 < browserFiltered.Count)
                {
                    browserPage++;
                }
            });
            browserJoin = CreateNetworkMenuButton("EtgmBrowserJoin", 0.0f, delegate(dfControl control, dfMouseEventArgs args) {
                // Join acts only on a selected room that is still in the filtered list and marked
                // joinable.
                SteamRoomListing selected = SelectedBrowserRoom();
                if (selected != null && selected.Joinable)
                {
                    JoinDirectoryRoom(selected.Id);
                }
            });

            browserDetails = CreateNetworkMenuLabel("EtgmBrowserDetails", 352.0f, 40.0f);
            browserDetails.ProcessMarkup = false;
            // There is one icon per existing room-row button. The 30-unit left padding on each row
            // leaves space for its icon.
            browserIcons = new dfTextureSprite[networkSteamRoomRows.Length];
            for (int i = 0; i < browserIcons.Length; i++)
            {
                browserIcons[i] = networkMenu.AddControl<dfTextureSprite>();
                browserIcons[i].name = "EtgmBrowserRoomIcon" + i;
                browserIcons[i].IsInteractive = false;
                browserIcons[i].CanFocus = false;
                browserIcons[i].Size = new Vector2(16.0f, 16.0f);
                browserIcons[i].IsVisible = false;
                networkSteamRoomRows[i].Padding = new RectOffset(30, 8, 0, 0);
            }

            // The five column titles match the headers laid out with columnRatios in
            // LayoutBrowser. Their text is set again in UpdateBrowser, so a language change takes
            // effect.
            browserColumnTitles = new dfLabel[5];
            string[] columns = { "ROOM", "PLAYERS", "PING", "VERSION", "STATUS" };
            string[] columnsZh = { "房间", "人数", "预测延迟", "版本", "状态" };
            for (int i = 0; i < columns.Length; i++)
            {
                browserColumnTitles[i] = CreateNetworkMenuLabel("EtgmBrowserColumn" + i, 0.0f, 24.0f);
                browserColumnTitles[i].Text = MenuText(columns[i], columnsZh[i]);
            }
            // Each row has six cells. Cells 0 and 1 stack the room name and host line in the first
            // column, and cells 2 to 5 line up under the PLAYERS, PING, VERSION and STATUS titles.
            browserCells = new dfLabel[5, 6];
            for (int row = 0; row < 5; row++)
            {
                for (int column = 0; column < 6; column++)
                {
                    browserCells[row, column] = CreateNetworkMenuLabel("EtgmBrowserCell" + row + "_" + column, 0.0f, 24.0f);
                }
            }
            browserDetailTitle = CreateNetworkMenuLabel("EtgmBrowserDetailTitle", 0.0f, 32.0f);
            browserDetailTitle.Text = MenuText("ROOM DETAILS", "房间详情");
            browserPageLabel = CreateNetworkMenuLabel("EtgmBrowserPage", 0.0f, 24.0f);
            browserEmptyLabel = CreateNetworkMenuLabel("EtgmBrowserEmpty", 0.0f, 60.0f);
            browserEmptyLabel.TextAlignment = TextAlignment.Center;
            // The selection stripe and row separators are the plain white texture tinted with
            // theme colours, so no sprite asset is needed.
            browserSelection = LobbyImage(networkMenu, "EtgmDecorSelection", Texture2D.whiteTexture, UiTheme.Brass);
            browserRowLines = new dfTextureSprite[5];
            for (int i = 0; i < 5; i++)
            {
                browserRowLines[i] = LobbyImage(networkMenu, "EtgmDecorRowLine" + i, Texture2D.whiteTexture, UiTheme.Line);
            }
            // Every widget starts hidden until the browser view asks to show it.
            SetBrowserControlsVisible(false);
        }

        /// <summary>
        /// Every field is null-checked, so this can run before EnsureBrowserControls or after
        /// ClearBrowserPresentation has dropped the arrays.
        /// </summary>
        private void SetBrowserControlsVisible(bool visible)
        {
            dfControl[] controls = {
                browserSearch, browserJoinable, browserCompatible, browserDistance,
                browserPrevious, browserNext, browserJoin, browserDetails,
                browserSearchIcon, browserStateIcon
            };
            for (int index = 0; index < controls.Length; index++)
            {
                dfControl control = controls[index];
                if (control != null)
                {
                    control.IsVisible = visible;
                }
            }
            if (browserColumnTitles != null)
            {
                foreach (dfLabel label in browserColumnTitles)
                {
                    label.IsVisible = visible;
                }
            }
            if (browserCells != null)
            {
                foreach (dfLabel label in browserCells)
                {
                    label.IsVisible = visible;
                }
            }
            dfControl[] remaining = { browserDetailTitle, browserPageLabel, browserEmptyLabel, browserSelection };
            for (int index = 0; index < remaining.Length; index++)
            {
                dfControl control = remaining[index];
                if (control != null)
                {
                    control.IsVisible = visible;
                }
            }
            if (browserRowLines != null)
            {
                foreach (dfTextureSprite rule in browserRowLines)
                {
                    rule.IsVisible = visible;
                }
            }
            // Row icons are only forced off here. When the browser is shown, UpdateBrowser decides
            // each icon's visibility from whether its row holds a room.
            if (!visible && browserIcons != null)
            {
                foreach (dfTextureSprite icon in browserIcons)
                {
                    icon.IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Searches by Id in the filtered list, not in all rooms. A selected room that the current
        /// filters hide gives null here, which empties the detail panel and disables Join, while
        /// browserSelectedId keeps its value.
        /// </summary>
        private SteamRoomListing SelectedBrowserRoom()
        {
            foreach (SteamRoomListing room in browserFiltered)
            {
                if (room.Id == browserSelectedId)
                {
                    return room;
                }
            }
            return null;
        }

        private void LayoutBrowser()
        {
            // Layout runs only while the Steam browser view is active and its controls exist.
            if (networkMenuView != NetworkMenuView.SteamBrowser || browserSearch == null)
            {
                return;
            }
            // Without a GUI manager, the design panel size stands in for the screen size.
            Vector2 virtualScreen = networkMenu.GUIManager == null
                ? new Vector2(PanelDesignWidth, PanelDesignHeight)
                : networkMenu.GUIManager.GetScreenSize();
            float scale = PanelLayoutScale(virtualScreen);
            // Dividing by the scale turns the screen into design units. All coordinates below are
            // design units, and LobbyPlace multiplies them by scale again.
            float screenWidth = virtualScreen.x / scale;
            float screenHeight = virtualScreen.y / scale;
            // The list takes the screen width minus 406 units reserved for margins and the detail
            // frame on the right. For example, a 1600-unit-wide screen gives a 1194-unit list.
            float ruleWidth = screenWidth - 406.0f;
            LobbyPlace(networkSteamStatus, 36.0f, 216.0f, screenWidth - 72.0f, 28f, scale);
            LobbyLabelStyle(networkSteamStatus, 14.0f);
            networkSteamStatus.Color = LobbyMuted;

            // The search box stretches, while the three filter toggles and the refresh button sit
            // at fixed offsets from the right edge, so they never overlap the box.
            LobbyPlace(browserSearch, 36.0f, 168.0f, screenWidth - 830.0f, 44.0f, scale);
            browserSearch.TextScale = LobbyTextScale(18.0f, browserSearch.Font.FontSize, LobbyPixelsPerUnit(browserSearch));
            LobbySyncRing(menuSearchRing, browserSearch, scale);
            LobbyPlace(browserSearchIcon, 48.0f, 178.0f, 24.0f, 24.0f, scale);
            LobbyPlace(browserJoinable, screenWidth - 770.0f, 168.0f, 158.0f, 44.0f, scale);
            LobbyPlace(browserCompatible, screenWidth - 602.0f, 168.0f, 166.0f, 44.0f, scale);
            LobbyPlace(browserDistance, screenWidth - 422.0f, 168.0f, 218.0f, 44.0f, scale);
            LobbyPlace(networkSteamBrowseButton, screenWidth - 188.0f, 168.0f, 152.0f, 44.0f, scale);

            LobbyPlaceFrame(menuListFrame, 32.0f, 244.0f, screenWidth - 398.0f, 362.0f, scale);
            LobbyPlaceFrame(menuDetailFrame, screenWidth - 350.0f, 244.0f, 314.0f, 362.0f, scale);
            // LobbyPlaceRaw receives values that are already scaled, unlike the LobbyPlace calls
            // around it.
            LobbyPlaceRaw(menuHeaderRule, 36.0f * scale, 280.0f * scale, ruleWidth * scale, LobbyLine(scale));
            float[] columnRatios = { 0.05f, CoopPastDuelHitboxHalfWidth, 0.60f, 0.73f, 0.86f };
            for (int column = 0; column < 5; column++)
            {
                // The ROOM title gets 40% of the list width, and each other title gets 13%,
                // starting at its ratio of ruleWidth.
                LobbyPlace(browserColumnTitles[column], 36.0f + ruleWidth * columnRatios[column], 252.0f, column == 0 ? ruleWidth * 0.4f : ruleWidth * 0.13f, 26.0f, scale);
                LobbyLabelStyle(browserColumnTitles[column], 14.0f);
                browserColumnTitles[column].Color = LobbyMuted;
            }
            for (int row = 0; row < networkSteamRoomRows.Length; row++)
            {
                // Rows are 64 units apart: a 62-unit button plus a 1-unit separator at +63. Row 2,
                // for example, starts at 286 + 128 = 414.
                float rowTop = 286 + 64 * row;
                LobbyPlace(networkSteamRoomRows[row], 36.0f, rowTop, ruleWidth, 62.0f, scale);
                LobbyPlace(browserRowLines[row], 36.0f, rowTop + 63.0f, ruleWidth, 1.0f, scale);
                LobbyPlace(browserIcons[row], 46.0f, rowTop + 20.0f, 20.0f, 20.0f, scale);
                for (int column = 0; column < 6; column++)
                {
                    // Cells 0 and 1 share the first column ratio, and cell n (n ≥ 2) uses ratio n
                    // - 1. So cell 2 (players) sits under PLAYERS and cell 5 (status) sits under
                    // STATUS.
                    float left = 36.0f + ruleWidth * columnRatios[column < 2 ? 0 : column - 1];
                    // Within the row, the name sits at +6, the host line at +34 with a 22-unit
                    // height, and the other cells are centred at +20.
                    LobbyPlace(browserCells[row, column], left, rowTop + (column == 0 ? 6 : column == 1 ? 34 : 20), column < 2 ? ruleWidth * 0.41f : ruleWidth * 0.13f - 4.0f, column == 1 ? 22.0f : 28.0f, scale);
                    LobbyLabelMetrics(browserCells[row, column], column == 1 ? 14 : column == 0 ? 20 : 16);
                }
            }
            // The 96-unit state icon is centred horizontally over the list area: half of
            // ruleWidth, minus half the icon.
            LobbyPlace(browserStateIcon, 36.0f + ruleWidth / 2.0f - 48.0f, 354.0f, 96.0f, 96.0f, scale);
            bool disabled = steamAvailabilityReason == "sockets-bridge-installation";
            // When the availability reason is "sockets-bridge-installation", the empty label grows
            // into a tall word-wrapped block higher up, so it can hold the longer availability
            // text.
            LobbyPlace(browserEmptyLabel, 76.0f, disabled ? 326.0f : 466.0f, ruleWidth - 80.0f, disabled ? 230.0f : 66.0f, scale);
            LobbyLabelStyle(browserEmptyLabel, disabled ? 18 : 20);
            browserEmptyLabel.WordWrap = disabled;
            browserEmptyLabel.Color = !string.IsNullOrEmpty(directoryError) ? LobbyCoral : LobbyMuted;
            LobbyPlace(browserDetailTitle, screenWidth - 332.0f, 264.0f, 278.0f, 32.0f, scale);
            LobbyHeading(browserDetailTitle, 22.0f);
            LobbyPlace(menuGate, screenWidth - 257.0f, 306.0f, 128.0f, 128.0f, scale);
            // The details label fills down to 546 units above the bottom edge, leaving room for
            // the page label and the Join button.
            LobbyPlace(browserDetails, screenWidth - 332.0f, 452.0f, 278.0f, screenHeight - 546.0f, scale);
            LobbyLabelStyle(browserDetails, 18.0f);
            browserDetails.WordWrap = true;
            LobbyPlace(browserPageLabel, 36.0f, screenHeight - 106.0f, 520.0f, 22.0f, scale);
            LobbyLabelStyle(browserPageLabel, 14.0f);
            browserPageLabel.Color = LobbyMuted;
            LobbyPlace(browserPrevious, screenWidth - 470.0f, screenHeight - 112.0f, 48.0f, 26.0f, scale);
            LobbyPlace(browserNext, screenWidth - 414.0f, screenHeight - 112.0f, 48.0f, 26.0f, scale);
            LobbyPlace(browserJoin, screenWidth - 324.0f, screenHeight - 66.0f, 288f, 48.0f, scale);
            LobbyPlace(networkSteamCreateButton, screenWidth - 366.0f, LobbyTopActionY(LobbyScreenScale(scale, virtualScreen.y, Screen.height)), 220.0f, 44.0f, scale);
        }


        /// <summary>
        /// A rebuild is due at once when something marked the filter dirty or the directory
        /// revision changed. A changed search term only triggers a rebuild after its debounce time
        /// passes; a negative due time means no term change is waiting.
        /// </summary>
        private bool BrowserFilterDue()
        {
            if (browserFilterDirty || browserFilterRevision != directoryRevision)
            {
                return true;
            }
            return browserSearchApplied != browserSearchTerm && browserSearchDueAt >= 0.0f &&
                Time.unscaledTime >= browserSearchDueAt;
        }

        private void RefreshBrowserFilter()
        {
            // The cleaned term is capped at 48 characters, the same as the text box MaxLength.
            string term = SteamRoomText.Clean(browserSearch == null ? "" : browserSearch.Text, 48);
            if (term != browserSearchTerm)
            {
                browserSearchTerm = term;
                // Typing pushes the due time 0.3 s past the last change, so the list is rebuilt
                // once typing pauses rather than on every keystroke.
                browserSearchDueAt = Time.unscaledTime + 0.3f;
            }
            if (!BrowserFilterDue())
            {
                return;
            }
            // The filter uses the current term even when the rebuild was caused by a dirty flag or
            // a new revision, so a term still waiting is applied early in that case.
            browserFiltered.Clear();
            foreach (SteamRoomListing room in directoryRooms)
            {
                // All three tests must pass: a case-insensitive substring match on the room name
                // only (an empty term matches all rooms), then the joinable toggle, then the
                // compatible toggle.
                if (term.Length == 0 || room.Name.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (!directoryOnlyJoinable || room.Joinable)
                    {
                        if (!directoryOnlyCompatible || room.Compatible)
                        {
                            browserFiltered.Add(room);
                        }
                    }
                }
            }
            browserSearchApplied = term;
            browserSearchDueAt = -1.0f;
            browserFilterDirty = false;
            // Recording the revision and clearing the flags keeps BrowserFilterDue false until
            // something changes again.
            browserFilterRevision = directoryRevision;
            // Clamps the page to the new list. For 12 rooms, the last page is (12 - 1) / 5 = 2.
            // For 0 rooms, integer division gives 0, so the page resets to 0.
            browserPage = Mathf.Clamp(browserPage, 0, Math.Max(0, (browserFiltered.Count - 1) / 5));
        }

        /// <summary>
        /// The "standard" mode gets a short localized label. Other mode strings are fitted to a
        /// display width of 8.
        /// </summary>
        private static string BrowserModeText(SteamRoomListing room)
        {
            if (room == null || string.IsNullOrEmpty(room.Mode))
            {
                return "";
            }
            return room.Mode == "standard"
                ? MenuText("STD", "标准")
                : SteamRoster.FitDisplayWidth(room.Mode, 8);
        }

        private string BrowserRefreshNote()
        {
            // No note is shown until a directory query has completed and recorded its clock text.
            if (directoryCompletedAt < 0.0f || directoryCompletedClock.Length == 0)
            {
                return "";
            }
            // Appended to the status line, with an out-of-date warning when directoryStale is set.
            return MenuText("  refreshed ", "  上次刷新 ") + directoryCompletedClock +
                (directoryStale ? MenuText(" (may be out of date)", "（可能已过期）") : "");
        }

        private void UpdateBrowser()
        {
            if (browserSearch == null)
            {
                return;
            }
            LayoutBrowser();
            RefreshBrowserFilter();
            // zh is true when the UI language is not Chinese. The hand-written ternaries below
            // then pick the English string, while MenuText chooses for itself.
            bool zh = !UiLanguageIsChinese();
            bool disabled = steamAvailabilityReason == "sockets-bridge-installation";
            browserColumnTitles[0].Text = MenuText("ROOM", "房间");
            browserColumnTitles[1].Text = MenuText("PLAYERS", "人数");
            browserColumnTitles[2].Text = zh ? "Predicted ping" : "预测延迟";
            browserColumnTitles[3].Text = MenuText("VERSION", "版本");
            browserColumnTitles[4].Text = MenuText("STATUS", "状态");
            browserDetailTitle.Text = MenuText("ROOM DETAILS", "房间详情");
            browserJoinable.Text = MenuText("JOINABLE ONLY", "仅可加入");
            browserCompatible.Text = MenuText("COMPATIBLE", "仅兼容版本");
            browserDistance.Text = directoryNearby ? MenuText("SCOPE: NEARBY", "范围：附近") : MenuText("SCOPE: WORLDWIDE", "范围：全球");
            networkSteamPublicButton.Text = MenuText("PUBLIC ROOMS", "公开房间");
            networkSteamFriendsButton.Text = MenuText("FRIENDS ROOMS", "好友房间");
            // The selection stripe is hidden first and shown again only if the selected room lies
            // on the current page.
            browserSelection.IsVisible = false;
            for (int row = 0; row < networkSteamRoomRows.Length; row++)
            {
                // Maps the on-screen row to the filtered list. For example, page 1 row 3 is index
                // 8.
                int index = browserPage * 5 + row;
                dfButton button = networkSteamRoomRows[row];
                // A row shows only when Steam sockets are usable, it is one of the first five
                // rows, and the page has a room for it.
                bool visible = !disabled && row < 5 && index < browserFiltered.Count;
                button.IsVisible = visible;
                browserIcons[row].IsVisible = visible;
                // The fifth row has no separator beneath it.
                browserRowLines[row].IsVisible = visible && row < 4;
                for (int column = 0; column < 6; column++)
                {
                    browserCells[row, column].IsVisible = visible;
                }
                if (!visible)
                {
                    continue;
                }
                SteamRoomListing room = browserFiltered[index];
                button.IsEnabled = true;
                button.Text = "";
                // Rooms that cannot be joined use the disabled colour whether or not they are
                // selected. Otherwise the selected room is drawn raised.
                button.NormalBackgroundColor = !room.Joinable
                    ? UiTheme.Disabled
                    : room.Id == browserSelectedId ? UiTheme.SurfaceRaised : UiTheme.Surface;
                browserCells[row, 0].Text = FitLobbyLabel(browserCells[row, 0], room.Name);
                browserCells[row, 1].Text = FitLobbyLabel(browserCells[row, 1], MenuText("Host · ", "房主 · ") + room.Host);
                browserCells[row, 2].Text = room.Members + " / " + room.Capacity;
                browserCells[row, 3].Text = room.PingText(zh);
                browserCells[row, 4].Text = room.Compatible ? (zh ? "Match" : "一致") : (zh ? "Mismatch" : "不兼容");
                // A room that is not joinable reads "Full" when members have reached capacity;
                // otherwise it reads "Closed".
                browserCells[row, 5].Text = room.Joinable ? MenuText("Waiting", "等待中") : room.Members >= room.Capacity ? MenuText("Full", "已满员") : MenuText("Closed", "不可加入");
                browserCells[row, 0].Color = room.Joinable ? LobbyInk : LobbyMuted;
                browserCells[row, 1].Color = LobbyMuted;
                browserCells[row, 2].Color = room.Compatible ? LobbyInk : LobbyMuted;
                browserCells[row, 3].Color = room.Compatible ? LobbyInk : LobbyMuted;
                browserCells[row, 4].Color = room.Compatible ? LobbyMint : LobbyCoral;
                browserCells[row, 5].Color = room.Joinable ? LobbyMint : LobbyMuted;
                if (room.Id == browserSelectedId)
                {
                    browserSelection.IsVisible = true;
                    browserSelection.RelativePosition = button.RelativePosition;
                    // The stripe is a 3-unit bar, scaled to the panel, laid over the left edge of
                    // the selected row's button at the button's height.
                    browserSelection.Size = new Vector2(3.0f * PanelLayoutScale(networkMenu.Size), button.Height);
                }
                // Joinable rooms show a friends or public icon, chosen by which directory was
                // queried. Other rooms show "full" when the versions match and a version icon when
                // they don't. A missing sprite falls back to a faint white square.
                Texture2D icon = LobbySprite(room.Joinable ? (directoryFriends ? "browser_friends" : "browser_public") : room.Compatible ? "browser_full" : "browser_version", true);
                browserIcons[row].Texture = icon == null ? Texture2D.whiteTexture : icon;
                browserIcons[row].Color = icon == null ? UiTheme.Faint : Color.white;
            }
            SteamRoomListing current = SelectedBrowserRoom();
            // While a query is busy, this cycles frames 0 to 3 eight times per second. At t = 1.3
            // s, for example, (int)10.4 % 4 = 2 selects "browser_busy_2".
            int busyFrame = directoryBusy ? (int)(Time.unscaledTime * 8.0f) % 4 : 0;
            // A selected room takes priority, then a busy query, then an error stamp, and finally
            // the empty stamp. The icon itself only shows when the filtered list is empty.
            Texture2D state = LobbySprite(current != null
                ? (current.Joinable ? "browser_join" : "browser_full")
                : (directoryBusy ? "browser_busy_" + busyFrame : (!string.IsNullOrEmpty(directoryError) ? "browser_stamp_error" : "browser_stamp_empty")), true);
            browserStateIcon.Texture = state == null ? Texture2D.whiteTexture : state;
            browserStateIcon.Color = state == null ? UiTheme.Faint : Color.white;
            browserStateIcon.IsVisible = browserFiltered.Count == 0 && !disabled;
            // The message area appears whenever sockets are unusable or no room passes the filter.
            // The sockets message comes before the busy, error and empty messages.
            browserEmptyLabel.IsVisible = disabled || browserFiltered.Count == 0;
            browserEmptyLabel.Text = disabled ? SteamAvailabilityDetail() :
                directoryBusy ? MenuText("Searching rooms...", "正在查询房间...") :
                !string.IsNullOrEmpty(directoryError) ? MenuText("Room search failed", "房间查询失败") : MenuText("No matching rooms found", "暂无符合条件的房间");
            browserDetails.Text = current == null
                ? MenuText("No room selected", "未选择房间")
                : FitLobbyLabel(browserDetails, current.Name) + "\n" +
                  MenuText("Host     ", "房主  ") + SteamRoster.FitDisplayWidth(current.Host, 18) + "\n" +
                  MenuText("Players  ", "人数  ") + current.Members + " / " + current.Capacity + "\n" +
                  MenuText("Mode     ", "模式  ") + BrowserModeText(current) + "\n" + (zh ? "Predicted ping: " : "预测延迟：") + current.PingText(zh) + "\n" +
                  current.VersionText(zh, ActiveSteamTransportCapability, 10);
            // A non-empty directoryJoinTarget means a join is being verified. It relabels the
            // button and disables it, as does a busy query.
            bool joining = directoryJoinTarget.Length > 0;
            browserJoin.IsEnabled = !disabled && current != null && current.Joinable && !directoryBusy && !joining;
            browserJoin.Text = joining ? MenuText("VERIFYING...", "验证房间...") : MenuText("JOIN SELECTED", "加入房间");
            browserPrevious.Text = "<";
            browserNext.Text = ">";
            browserPrevious.IsEnabled = browserPage > 0;
            browserNext.IsEnabled = (browserPage + 1) * 5 < browserFiltered.Count;
            // Shows the 1-based range on the page. For 12 rooms on page 2, this reads "11 - 12 /
            // 12".
            browserPageLabel.Text = browserFiltered.Count == 0
                ? "0 / 0"
                : (browserPage * 5 + 1) + " - " + Math.Min((browserPage + 1) * 5, browserFiltered.Count) + " / " + browserFiltered.Count;
            string refreshNote = BrowserRefreshNote();
            // An unusable-sockets state replaces the whole status line. Otherwise it shows busy,
            // the error text, no match or the result count, always followed by the refresh note.
            networkSteamStatus.Text = disabled
                ? (zh ? "Steam Sockets unavailable" : "Steam Sockets 不可用")
                : (directoryBusy ? MenuText("SEARCHING ROOMS...", "正在查询房间…") :
                   !string.IsNullOrEmpty(directoryError) ? directoryError :
                   browserFiltered.Count == 0 ? MenuText("NO ROOMS MATCH.", "没有符合条件的房间。") : browserFiltered.Count + MenuText(" RESULTS IN THIS SEARCH", " 条本次查询结果")) + refreshNote;
            LobbyButtonIcon(browserJoinable, directoryOnlyJoinable ? "browser_check_on" : "browser_check_off", true, false);
            LobbyButtonIcon(browserCompatible, directoryOnlyCompatible ? "browser_check_on" : "browser_check_off", true, false);
            LobbyButtonIcon(networkSteamBrowseButton, "browser_refresh", true, false);
            LobbyButtonIcon(browserJoin, "browser_join", true, false);
            LobbyButtonIcon(networkSteamCreateButton, "browser_create", true, false);
            LobbyButtonIcon(menuRoomIdButton, "browser_join", true, false);
            LobbyQuietButton(browserJoinable);
            LobbyQuietButton(browserCompatible);
            LobbyQuietButton(networkSteamBrowseButton);
        }

        /// <summary>
        /// Converts a row clicked on the current page to a filtered index. Clicks beyond the list
        /// leave the previous selection unchanged.
        /// </summary>
        private void SelectBrowserRow(int visibleIndex)
        {
            int index = browserPage * 5 + visibleIndex;
            if (index >= 0 && index < browserFiltered.Count)
            {
                browserSelectedId = browserFiltered[index].Id;
            }
        }

        /// <summary>
        /// Drops only the references to titles, cells, labels, stripe and separators. browserSearch
        /// and the buttons stay set, so EnsureBrowserControls still treats the browser as built.
        /// </summary>
        private void ClearBrowserPresentation()
        {
            browserColumnTitles = null;
            browserCells = null;
            browserEmptyLabel = browserDetailTitle = browserPageLabel = null;
            browserSelection = null;
            browserRowLines = null;
        }

        #endregion

        #region ---------------------------------------------------------------------- Bullet King toadie event observation

        /// <summary>
        /// Clearing the sent map lets the same enemy ids publish their scepter and hat events
        /// again, for example on a new session or floor.
        /// </summary>
        private void ResetBulletKingToadieState()
        {
            toadieEventsSent.Clear();
            toadieEventsReplayed.Clear();
            pendingToadieEvents.Clear();
        }

        private void InstallBulletKingHooks(Harmony harmony)
        {
            // Both reflected target methods must be found; otherwise hooking fails loudly, and the
            // message says which one is missing.
            if (ToadieDropScepterMethod == null || ToadieLoseHatMethod == null)
            {
                throw new MissingMemberException("Bullet King toadie observation: drop=" +
                    (ToadieDropScepterMethod == null ? "missing" : "ok") + " hat=" +
                    (ToadieLoseHatMethod == null ? "missing" : "ok"));
            }
            // Harmony finds each postfix by name on this class, so renaming either public static
            // method breaks the patch.
            harmony.Patch(ToadieDropScepterMethod, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ToadieDropScepterPostfix"));
            harmony.Patch(ToadieLoseHatMethod, postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "ToadieLoseHatPostfix"));
        }

        /// <summary>
        /// A dropped scepter is published as kind 1, with no direction.
        /// </summary>
        public static void ToadieDropScepterPostfix(BulletKingToadieController __instance)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin != null)
            {
                plugin.PublishToadieEvent(__instance, 1,
                    Vector2.zero, false);
            }
        }

        public static void ToadieLoseHatPostfix(BulletKingToadieController __instance,
            object[] __args)
        {
            EtgMultiplayerPlugin plugin = Instance;
            if (plugin == null)
            {
                return;
            }
            Vector2 direction = Vector2.zero;
            bool hasDirection = false;
            // Harmony's __args holds the patched method's arguments. A Vector2 as the first
            // argument is taken as the hat's direction and normalized; any other shape publishes
            // kind 2 without a direction.
            if (__args != null && __args.Length > 0 && __args[0] is Vector2)
            {
                direction = ((Vector2)__args[0]).normalized;
                hasDirection = true;
            }
            plugin.PublishToadieEvent(__instance, 2,
                direction, hasDirection);
        }

        private void PublishToadieEvent(BulletKingToadieController controller, byte kind,
            Vector2 direction, bool hasDirection)
        {
            // Only the host of a started session publishes these events; clients and idle menus
            // return at once.
            if (controller == null || IsClient || !hosting || !sessionStarted)
            {
                return;
            }
            try
            {
                AIActor actor = controller.GetComponent<AIActor>();
                int id;
                // Toadies that cannot be mapped to a tracked network enemy id are ignored.
                if (actor == null || !TryFindEnemyActor(actor, out id))
                {
                    return;
                }
                EnemyState tracked;
                // The tracked state must belong to this same actor and to the host's current
                // floor. That stops an id reused from another floor or actor from carrying the
                // event.
                if (!enemyStates.TryGetValue(id, out tracked) || tracked == null ||
                    tracked.actor != actor || tracked.floor != hostFloorCounter)
                {
                    return;
                }
                // Each kind gets one bit per enemy id: kind 1 uses bit 2 and kind 2 uses bit 4. An
                // id that publishes both ends at 6, and a repeat of either kind returns here.
                int bit = 1 << kind;
                int sent;
                if (toadieEventsSent.TryGetValue(id, out sent) && (sent & bit) != 0)
                {
                    return;
                }
                // The bit is recorded before encoding, so an event whose packet later fails to
                // encode is not attempted again for that id.
                toadieEventsSent[id] = sent | bit;
                toadieEventSequence++;
                // The sequence skips 0 when it wraps, so every published record carries a non-zero
                // sequence.
                if (toadieEventSequence == 0)
                {
                    toadieEventSequence = 1;
                }
                // The id is narrowed to ushort for the wire. The direction components are
                // quantized only when a direction exists; otherwise they are zero and flag bit 0
                // is clear.
                BulletKingToadieWire.Record record = new BulletKingToadieWire.Record {
                    Id = (ushort)id,
                    Kind = kind,
                    Flags = (byte)(hasDirection ? 1 : 0),
                    DirectionX = hasDirection ? BulletKingToadieWire.QuantizeDirection(direction.x) : (short)0,
                    DirectionY = hasDirection ? BulletKingToadieWire.QuantizeDirection(direction.y) : (short)0,
                    Sequence = (uint)toadieEventSequence,
                };
                byte[] packet = BulletKingToadieWire.Encode(new BulletKingToadieWire.Batch {
                    Records = new BulletKingToadieWire.Record[] { record },
                }, WireRevision);
                if (packet == null)
                {
                    return;
                }
                // Only the first eight publishes are logged, and likewise the first eight
                // failures, which keeps the log short during long sessions.
                if (++toadieEventsPublished <= 8)
                {
                    LogBoth("BK-toadie publish id=" + id + " kind=" + kind +
                        " dir=" + record.DirectionX + "," + record.DirectionY);
                }
                // The packet is handed to a coroutine that sends it again, instead of being
                // broadcast once here.
                StartCoroutine(ResendToadieEvent(packet));
            }
            catch (Exception error)
            {
                if (++toadieEventErrors <= 8)
                {
                    LogBoth("BK-toadie publish failed: " + error.Message);
                }
            }
        }

        private System.Collections.IEnumerator ResendToadieEvent(byte[] packet)
        {
            // Broadcasts the same packet up to three times, 0.1 s apart. It stops early as soon as
            // a broadcast reports failure, and the receiver can tell the copies apart by their
            // shared sequence number.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (!BroadcastWorldPacket(packet))
                {
                    yield break;
                }
                yield return new WaitForSeconds(0.1f);
            }
        }

        #endregion
    }
}
