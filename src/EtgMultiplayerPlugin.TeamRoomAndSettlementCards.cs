/*
 * Runs the team-room lobby, draws the post-run settlement screen and hooks runtime room creation,
 * all as part of the plugin class. The lobby roster merges Steam lobby entries with LAN peers.
 * Otherwise it builds a four-slot board from the member, hold and Steam-origin bit masks, where
 * bit n stands for slot n. TickTeamRoom runs each frame while the room is open: the host
 * republishes membership and holds, and a client counts down a 30-second host-loss timeout. The
 * settlement screen is immediate-mode GUI laid out on a fixed design canvas scaled to the screen.
 * ComputeSettlementBest fills settlementBest before any card reads it to mark top stats.
 */
using System;
using System.Collections.Generic;
using Dungeonator;
using HarmonyLib;
using System.Linq;

using UnityEngine;
using BepInEx;





namespace EtgMultiplayer {
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin {
                // Team lobby member roster.
        private LobbyBoardEntry[] TeamRoomEntries() {
            // With a Steam lobby, the Steam roster is the base list and LAN-only members are
            // appended into its unused entries.
            if (SteamHasLobby) {
                // This can be null, and null is returned unchanged because the merge below is
                // skipped.
                LobbyBoardEntry[] steamEntries = SteamLobbyBoardEntries();
                // occupied counts only the leading Present entries, so it stops at the first empty
                // entry and later appends start there.
                if (steamEntries != null) {
                    int occupied = 0;
                    while (occupied < steamEntries.Length && steamEntries[occupied].Present) occupied++;
                    // Only a host on the UDP transport can see LAN peers directly in its peer
                    // table.
                    if (hosting && !IsClient && UsesUdpTransport) {
                        int lanMask = 0;
                        // Example: with two Steam members (occupied = 2) and a LAN peer in slot 2,
                        // the peer fills entry 2, lanMask becomes 4 and occupied becomes 3.
                        foreach (KeyValuePair<PeerHandle, Peer> item in peers) {
                            if (occupied >= steamEntries.Length) break;
                            Peer peer = item.Value;
                            // Only slots 1 to 3 are shown here, because slot 0 is the host and is
                            // already among the Steam entries.
                            if (peer == null || peer.assignedSlot < 1 || peer.assignedSlot > 3) continue;
                            // Peers reached through Steam are skipped because the Steam roster
                            // already lists them.
                            if (IsSteamPeerHandle(item.Key)) continue;
                            // lanMask records the slots already added, so the slot pass below does
                            // not list them a second time.
                            lanMask |= 1 << peer.assignedSlot;
                            string displayName;
                            // A missing or empty lobby name falls back to "LAN Player" plus the
                            // one-based slot number.
                            if (!lobbyNames.TryGetValue(peer.assignedSlot, out displayName) || String.IsNullOrEmpty(displayName))
                                displayName = MenuText("LAN Player ", "局域网队员 ") + (peer.assignedSlot + 1);
                            steamEntries[occupied++] = new LobbyBoardEntry {
                                Present = true,
                                Name = displayName,
                                Host = false,
                                Self = false,
                                Reconnecting = (lobbyHoldMask & (1 << peer.assignedSlot)) != 0,
                                Origin = PeerTransportOrigin.Lan
                            };
                        }
                        // The second pass covers slots that have no live LAN peer but are still
                        // members or held for reconnection, excluding slots the Steam side owns.
                        byte steamOriginMask = ConnectedLobbySteamOriginMask();
                        for (int slot = 1; slot <= 3 && occupied < steamEntries.Length; slot++) {
                            int bit = 1 << slot;
                            // A slot already added by the peer pass or owned by the Steam side is
                            // skipped.
                            if ((lanMask & bit) != 0 || (steamOriginMask & bit) != 0) continue;
                            // Slots that are neither held nor members are empty and get no entry.
                            if ((lobbyHoldMask & bit) == 0 && (lobbyMembers & bit) == 0) continue;
                            string displayName;
                            if (!lobbyNames.TryGetValue(slot, out displayName) || String.IsNullOrEmpty(displayName))
                                displayName = MenuText("LAN Player ", "局域网队员 ") + (slot + 1);
                            steamEntries[occupied++] = new LobbyBoardEntry {
                                Present = true,
                                Name = displayName,
                                Host = false,
                                Self = false,
                                Reconnecting = (lobbyHoldMask & bit) != 0,
                                Origin = PeerTransportOrigin.Lan
                            };
                        }
                    } else if (IsClient && lobbyMembers != 0) {
                        // A client may not have its assigned slot yet, so it falls back to the
                        // slot remembered when the room opened.
                        int mySlotNow = mySlot > 0 ? mySlot : teamOwnSlot;
                        // A client has no peer table for LAN members, so it lists every member
                        // slot the host published that is not marked as Steam-origin.
                        for (int slot = 1; slot <= 3 && occupied < steamEntries.Length; slot++) {
                            int bit = 1 << slot;
                            if ((lobbyMembers & bit) == 0) continue;
                            // Steam-origin members are already in the Steam roster.
                            if ((lobbySteamOriginMask & bit) != 0) continue;
                            string displayName;
                            if (!lobbyNames.TryGetValue(slot, out displayName) || String.IsNullOrEmpty(displayName))
                                displayName = MenuText("LAN Player ", "局域网队员 ") + (slot + 1);
                            steamEntries[occupied++] = new LobbyBoardEntry {
                                Present = true,
                                Name = displayName,
                                Host = false,
                                Self = slot == mySlotNow,
                                Reconnecting = (lobbyHoldMask & bit) != 0,
                                Origin = PeerTransportOrigin.Lan
                            };
                        }
                    }
                }
                return steamEntries;
            }
            // Without a Steam lobby, the board always has exactly four entries, one per slot, and
            // Present tells which are filled.
            LobbyBoardEntry[] entries = new LobbyBoardEntry[4];
            // The host reads live connections, while a client relies on the member mask the host
            // last sent.
            byte mask = hosting && !IsClient ? ConnectedLobbyMembers() : lobbyMembers;
            // A host's own slot is 0; a client uses its assigned slot or the remembered one.
            int own = IsClient ? (mySlot > 0 ? mySlot : teamOwnSlot) : 0;
            for (int slot = 0; slot < 4; slot++) {
                string name;
                // Default names: the local player's own name for its own slot, "Host" for slot 0,
                // and "Player" plus the one-based slot for the others.
                if (!lobbyNames.TryGetValue(slot, out name) || String.IsNullOrEmpty(name))
                    name = slot == own ? localPlayerName : (slot == 0 ? MenuText("Host", "房主") :
                        MenuText("Player ", "队员 ") + (slot + 1));
                // The own slot is always Present even if the mask lacks it. Host slot 0 also shows
                // as reconnecting while a client has lost the host.
                entries[slot] = new LobbyBoardEntry {
                    Present = ((mask >> slot) & 1) != 0 || slot == own,
                    Name = name,
                    Self = slot == own,
                    Host = slot == 0,
                    Reconnecting = ((lobbyHoldMask >> slot) & 1) != 0 || (slot == 0 && TeamHostDisconnected()),
                    Origin = ((lobbySteamOriginMask >> slot) & 1) != 0 ? PeerTransportOrigin.Steam : PeerTransportOrigin.Lan
                };
            }
            return entries;
        }
        /// <summary>
        /// Runs once per frame and does nothing unless the team room is open.
        /// </summary>
        private void TickTeamRoom() {
            if (!TeamRoomOpen()) return;
            // Client side: it keeps teamOwnSlot in sync and runs the host-loss timeout.
            if (IsClient) {
                if (mySlot > 0) teamOwnSlot = mySlot;
                // lobbyHostLostAt stays at -1 while connected. The first disconnected frame stamps
                // the time, and 30 seconds later the client leaves and notifies peers.
                if (TeamHostDisconnected()) {
                    if (lobbyHostLostAt < 0f) lobbyHostLostAt = Time.unscaledTime;
                    if (Time.unscaledTime - lobbyHostLostAt >= 30f) {
                        CloseTeamRoom(MenuText("Host connection lost; left the team.",
                            "房主连接中断，重连超时，已离开队伍。"), true);
                        return;
                    }
                } else lobbyHostLostAt = -1f;
            }
            // Host side: it refreshes holds, makes sure a nonzero epoch exists, and publishes
            // changes to membership or holds.
            if (hosting && !IsClient) {
                UpdateLobbyHolds();
                // A zero epoch means none has been chosen yet, so one is seeded from the tick
                // count and the revision restarts at 1.
                if (lobbyEpoch == 0) {
                    lobbyEpoch = unchecked((uint)Environment.TickCount);
                    // Zero and the retired epoch are skipped by +1.
                    if (lobbyEpoch == 0 || lobbyEpoch == lobbyRetiredEpoch) lobbyEpoch += 1;
                    // This covers the +1 wrapping past the largest uint value back to zero, so the
                    // epoch is never zero.
                    if (lobbyEpoch == 0) lobbyEpoch = 1;
                    lobbyRevision = 1;
                }
                // The connected mask is compared with the last published membership to detect
                // joins and drops.
                byte connected = ConnectedLobbyMembers();
                bool holdChanged = lastPublishedLobbyHoldMask != lobbyHoldMask;
                // A change in membership resets everyone's readiness. A change only in holds
                // republishes without resetting readiness.
                if (lobbyMembers != connected || holdChanged) {
                    if (lobbyMembers != connected) {
                        lobbyMembers = connected;
                        ResetLobbyReadiness();
                    }
                    lastPublishedLobbyHoldMask = lobbyHoldMask;
                    // The Steam host side re-asserts that the lobby is joinable whenever
                    // membership or holds change.
                    if (SteamHasLobby && SteamIsHostSide())
                        SetSteamRoomJoinable(true, "lobby");
                }
                // Lobby state is broadcast whenever the scheduled time lobbyBroadcastAt has been
                // reached.
                if (Time.unscaledTime >= lobbyBroadcastAt) SendLobbyState();
            } else if (Time.unscaledTime >= lobbyNameAt) {
                SendOwnLobbyName();
                lobbyNameAt = Time.unscaledTime + 1f;
            }
        }
        /// <summary>
        /// Opens the lobby view over the main-menu foyer. It needs the foyer controller and quietly
        /// does nothing if none is found.
        /// </summary>
        private void ShowTeamRoom() {
            if (networkMainMenu == null) networkMainMenu = UnityEngine.Object.FindObjectOfType<MainMenuFoyerController>();
            if (networkMainMenu == null) return;
            teamRoomJoined = true;
            teamOwnSlot = IsClient ? mySlot : 0;
            // The network menu is created on first use and reused afterwards.
            if (networkMenu == null) CreateNativeNetworkMenu(networkMainMenu);
            SetNativeMenuButtonsVisible(false);
            networkMenu.IsVisible = true;
            // The menu is pushed onto the modal stack only if it is not already there, so repeated
            // calls do not stack it twice.
            if (!dfGUIManager.ModalStackContainsControl(networkMenu)) dfGUIManager.PushModal(networkMenu);
            SetNetworkMenuView(NetworkMenuView.Steam);
        }
        /// <summary>
        /// Always false on the host. A client treats the host as lost when it has no slot, when the
        /// link is down, or when on Steam the lobby is missing, suspended or reconnecting.
        /// </summary>
        private bool TeamHostDisconnected() {
            return IsClient && (mySlot == 0 || link != LinkState.Connected ||
                (activeTransportKind == TransportKind.Steam && (steamLobby == null ||
                !SteamHasLobby || steamLobby.Phase == SteamLobbyPhase.Suspended ||
                steamLobby.Phase == SteamLobbyPhase.Reconnecting)));
        }
        /// <summary>
        /// Picks one line of status text: the host-loss countdown first, then any Steam error, then
        /// a temporary notice until steamNoticeUntil.
        /// </summary>
        private string TeamRoomNoticeText() {
            if (TeamHostDisconnected()) {
                // Example: host lost 12.3 seconds ago leaves 17.7 seconds, shown as "18s". Before
                // the timer is stamped it shows the full 30 seconds, and it is clamped at 0.
                float remaining = Mathf.Max(0f, 30f - (lobbyHostLostAt < 0f ? 0f : Time.unscaledTime - lobbyHostLostAt));
                return MenuText("Host connection lost. Reconnecting: ", "房主连接中断，正在重连：") + Mathf.CeilToInt(remaining) + "s";
            }
            if (SteamHasLobby && !String.IsNullOrEmpty(steamError)) return steamError;
            return Time.unscaledTime < steamNoticeUntil ? steamNotice : "";
        }
        /// <summary>
        /// Host-only action that moves the whole team into the foyer. It refuses while already
        /// committed, while a level is loading, or while lobby admissions are still pending.
        /// </summary>
        private bool StartTeamCharacterSelection() {
            if (!hosting || IsClient || !TeamRoomOpen() || teamEntryCommitted ||
                !GameManager.HasInstance || GameManager.Instance.IsLoadingLevel ||
                !LobbyAdmissionsClear())
                return false;
            if (networkMainMenu == null) networkMainMenu = UnityEngine.Object.FindObjectOfType<MainMenuFoyerController>();
            if (networkMainMenu == null) return false;
            // teamEntryCommitted makes the transition one-shot, since the guard above rejects any
            // second call.
            teamEntryCommitted = true;
            foyerLobbyCollapsed = true;
            // Only peers with a slot and verified content get the assignment again.
            foreach (KeyValuePair<PeerHandle, Peer> item in peers) {
                // Re-send the slot assignment to each verified peer.
                if (item.Value.assignedSlot > 0 && item.Value.contentVerified)
                    SendTo(BuildSlotAssignment(item.Value), item.Key);
            }
            // Zeroing the announce timer brings the next peer announce forward.
            peerAnnounceTimer = 0f;
            EnterFoyerFromNetworkMenu();
            return true;
        }
        // Leaving (a second press confirms)
        private void LeaveTeamRoom() {
            // Leaving needs two presses within 3 seconds.
            if (!TeamRoomOpen()) return;
            // Example: a press at t = 10 arms the window until 13. A second press at 12 leaves,
            // while a press at 14 only arms the window again.
            if (Time.unscaledTime > teamLeaveConfirmUntil) {
                teamLeaveConfirmUntil = Time.unscaledTime + 3f;
                return;
            }
            // An empty message clears the status line when the user leaves on purpose.
            CloseTeamRoom("", true);
        }
        // Shared departure path: notify peers, then tear the session down
        void LeaveNetworkSession(string reason, bool notifyPeers) {
            // One departure packet is built and reused for every send below.
            byte[] departure = BuildPacket(126, 0, Vector3.zero, 0, 0, 0);
            // The host tells every slotted peer. Each send is repeated three times, which gives
            // the departure more than one chance to arrive.
            if (notifyPeers && hosting && !IsClient) {
                foreach (KeyValuePair<PeerHandle, Peer> item in peers) {
                    if (item.Value.assignedSlot <= 0) continue;
                    for (int send = 0; send < 3; send++) SendTo(departure, item.Key);
                }
            } else if (notifyPeers && HasManualPeer) {
                // A client or manual connection only has its single manual peer to tell.
                for (int send = 0; send < 3; send++) SendTo(departure, manualPeer);
            }
            // Local session state is reset before the Steam session is torn down with the given
            // reason. The Steam join and notice fields are then cleared so the next session starts
            // without stale text.
            ResetLocalSessionState();
            SteamSessionTeardown(reason);
            steamJoining = false;
            steamJoinLobbyTarget = "";
            steamNotice = "";
            steamNoticeUntil = 0f;
        }
        /// <summary>
        /// Leaves the session and returns the menu to the choose view, putting the message in both
        /// linkError and the visible status.
        /// </summary>
        void CloseTeamRoom(string message, bool notifyPeers) {
            LeaveNetworkSession("team-leave", notifyPeers);
            linkError = message;
            SetNetworkMenuView(NetworkMenuView.Choose);
            networkMenuStatus.Text = message;
        }
        // ================================================================================
        // Post-run settlement
        // ================================================================================
        private static int SettlementPx(float pixels, float scale) { return Mathf.Max(9, Mathf.RoundToInt(pixels * scale)); }
        /// <summary>
        /// Maps design-canvas coordinates to screen space: origin plus the coordinate times scale.
        /// SettlementPx above scales a font size and never goes below 9, so 12 at scale 0.5 gives 9
        /// rather than 6.
        /// </summary>
        private static Rect SettlementRect(Vector2 origin, float scale, float x, float y, float w, float h) {
            return new Rect(origin.x + x * scale, origin.y + y * scale, w * scale, h * scale);
        }
        /// <summary>
        /// A row counts as a participant when the player is present or their stats carry a
        /// non-empty participant id. This is how offline players who took part still get a card.
        /// </summary>
        private bool TeamSettlementParticipant(SettlementViewRow row) {
            if (row == null) return false;
            PlayerRunStats stats = RowStatsOf(row);
            return row.present || (stats != null && stats.participantId != Guid.Empty);
        }
        /// <summary>
        /// Draws the whole settlement screen each GUI frame. The panel is centered by scaling the
        /// design width and height and splitting the leftover screen space evenly.
        /// </summary>
        private void DrawTeamSettlement(SettlementViewModel view) {
            if (view == null) return;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            // The cursor is freed and unlocked so the buttons below can be clicked.
            float scale = PanelLayoutScale(new Vector2(Screen.width, Screen.height));
            Vector2 origin = new Vector2((Screen.width - PanelDesignWidth * scale) / 2f,
                (Screen.height - PanelDesignHeight * scale) / 2f);
            // The code treats reason 3 as the cultist-duel ending and reason 2, or a pending
            // victory request, as a cleared run. A duel ending is never shown as a victory.
            bool final = settlementReason == 3;
            bool victory = !final && (settlementReason == 2 || victorySettlementRequested);
            // GUI.color is saved here and restored at the end, because icon drawing below changes
            // it.
            Color guiColor = GUI.color;
            // One legible brass header plus a double rule — the band is a frame, not the subject.
            UiTheme.VerticalGradient(new Rect(0f, 0f, Screen.width, Screen.height),
                new Color32(31, 32, 42, 255), UiTheme.Backdrop, 24);
            // The header band ends at design y 118 and the footer band starts at 632. Each band
            // gets a brass rule at least 1 screen pixel thick.
            float rule = Mathf.Max(1f, Mathf.Round(2f * scale));
            float band = origin.y + 118f * scale;
            float bandBottom = origin.y + 632f * scale;
            UiTheme.Fill(new Rect(0f, 0f, Screen.width, band), UiTheme.WithAlpha(UiTheme.Band, 0.92f));
            UiTheme.Fill(new Rect(0f, band, Screen.width, rule), UiTheme.WithAlpha(UiTheme.Brass, 0.55f));
            UiTheme.Fill(new Rect(0f, bandBottom, Screen.width, Screen.height - bandBottom), UiTheme.WithAlpha(UiTheme.Band, 0.92f));
            UiTheme.Fill(new Rect(0f, bandBottom, Screen.width, rule), UiTheme.WithAlpha(UiTheme.Brass, 0.55f));
            UiTheme.Fill(SettlementRect(origin, scale, 36f, 30f, 6f, 58f),
                victory ? UiTheme.BrassBright : UiTheme.Crimson);
            UiTheme.ShadowedLabel(SettlementRect(origin, scale, 56f, 24f, 620f, 46f),
                final ? MenuText("CULTIST DUEL ENDED", "邪教徒决斗结束") :
                (victory ? MenuText("GUNGEON CLEARED", "地牢已破") : MenuText("RUN ENDED", "本局结束")),
                SettlementPx(34f, scale), victory ? UiTheme.BrassBright : UiTheme.Ink,
                TextAnchor.MiddleLeft, true, scale);
            // In a duel ending, the winner is shown one-based (index 0 as "P1"), and a negative
            // index means no winner.
            string outcome = final ?
                (coopPastDuelWinner >= 0 ? MenuText("WINNER P", "冠军 P") + (coopPastDuelWinner + 1) : MenuText("NO WINNER", "无冠军")) :
                MenuText("ENTER THE GUNGEON  ·  CO-OP SUMMARY", "ENTER THE GUNGEON  ·  四人联机结算");
            UiTheme.Label(SettlementRect(origin, scale, 58f, 70f, 620f, 22f), outcome,
                SettlementPx(13f, scale), UiTheme.Muted, TextAnchor.MiddleLeft, false);
            DrawSettlementSummary(SettlementRect(origin, scale, 790f, 26f, 140f, 62f), MenuText("Team Damage", "团队伤害"), view.summaryDamage, scale);
            DrawSettlementSummary(SettlementRect(origin, scale, 942f, 26f, 140f, 62f), MenuText("Time", "用时"), view.summaryDuration, scale);
            DrawSettlementSummary(SettlementRect(origin, scale, 1094f, 26f, 140f, 62f), MenuText("Bosses", "击败首领"), view.summaryBosses, scale);
            if (!String.IsNullOrEmpty(view.detailLine))
                UiTheme.Label(SettlementRect(origin, scale, 64f, 94f, 644f, 18f), view.detailLine,
                    SettlementPx(12f, scale), UiTheme.Faint, TextAnchor.MiddleRight, false);
            // At least one card's width is always reserved, so the width math below never divides
            // by zero.
            int participants = 0;
            for (int i = 0; i < view.rows.Count; i++) if (TeamSettlementParticipant(view.rows[i])) participants++;
            participants = Math.Max(1, participants);
            // Icons are prepared and best values computed before any card is drawn, since the
            // cards read both.
            PrepareSettlementItemIcons();
            ComputeSettlementBest(view, participants);
            // single row: up to 4 player cards, width shrinks instead of wrapping
            float cardW = Mathf.Min(300f, (1208f - (participants - 1) * 20f) / participants);
            // Cards share the 1208-wide row with 20-pixel gaps, at most 300 wide, centered from x
            // 36. Four cards: (1208 - 60) / 4 = 287 wide, starting at 36. Two cards: capped at
            // 300, total 620, starting at 36 + 294 = 330.
            float startX = 36f + (1208f - (participants * cardW + (participants - 1) * 20f)) / 2f;
            int drewCards = 0;
            // Only participant rows get a card, and drewCards counts them so each card takes the
            // next position.
            for (int i = 0; i < view.rows.Count; i++) {
                SettlementViewRow row = view.rows[i];
                if (TeamSettlementParticipant(row)) {
                    DrawSettlementPlayerCard(row, startX + drewCards * (cardW + 20f), 140f, cardW, 470f, scale, origin);
                    drewCards++;
                    // settlementCardsDrawn grows on every frame the screen is drawn, while
                    // drewCards counts this frame only.
                    settlementCardsDrawn++;
                }
            }
            // The status line shows whether run data is still syncing, and then whether this side
            // is a waiting client or the connected host.
            string status = !settlementFinalized ? MenuText("Syncing run data...", "正在同步本局数据") :
                (IsClient ? MenuText("Waiting for host to return to foyer", "等待房主返回集结前厅") :
                MenuText("Party connected", "队伍保持连接"));
            Color32 statusColor = !settlementFinalized ? UiTheme.Sky : (IsClient ? UiTheme.Brass : UiTheme.Mint);
            UiTheme.Fill(SettlementRect(origin, scale, 38f, 670f, 10f, 10f), statusColor);
            UiTheme.Label(SettlementRect(origin, scale, 58f, 656f, 660f, 38f), status,
                SettlementPx(15f, scale), UiTheme.Muted, TextAnchor.MiddleLeft, false);
            if (IsClient) {
                if (UiTheme.Button(SettlementRect(origin, scale, 1004f, 650f, 240f, 50f),
                    MenuText("Leave Room", "退出房间"), SettlementPx(17f, scale), true, UiButtonKind.Secondary))
                    LeaveMultiplayerToMainMenu();
            } else {
                if (UiTheme.Button(SettlementRect(origin, scale, 744f, 650f, 240f, 50f),
                    MenuText("Disband Room", "解散房间"), SettlementPx(17f, scale), true, UiButtonKind.Danger))
                    LeaveMultiplayerToMainMenu();
                // Return to Foyer can only be pressed once the settlement is finalized. Disband,
                // like a client's Leave, goes straight to the main menu.
                if (UiTheme.Button(SettlementRect(origin, scale, 1004f, 650f, 240f, 50f),
                    MenuText("Return to Foyer", "返回集结前厅"), SettlementPx(17f, scale), settlementFinalized, UiButtonKind.Primary))
                    RestartToFoyer();
            }
            // The saved GUI color is restored so later GUI code is unaffected.
            GUI.color = guiColor;
            // Records the card count and screen size from this frame in settlementCardReport.
            settlementCardReport = "cards=" + drewCards + " style=brass-plum size=" + Screen.width + "x" + Screen.height;
        }
        /// <summary>
        /// Draws one header stat box, with the caption in the upper part and the larger value below
        /// it.
        /// </summary>
        private static void DrawSettlementSummary(Rect rect, string caption, string value, float s) {
            UiTheme.Panel(rect, UiTheme.SurfaceRaised, UiTheme.Border, s);
            UiTheme.Label(new Rect(rect.x, rect.y + 7f * s, rect.width, 16f * s), caption,
                SettlementPx(12f, s), UiTheme.Muted, TextAnchor.MiddleCenter, false);
            UiTheme.Label(new Rect(rect.x, rect.y + 24f * s, rect.width, 30f * s), value,
                SettlementPx(22f, s), UiTheme.Ink, TextAnchor.MiddleCenter, true);
        }
        // Best values per highlighted stat: participants only, skipping missing and non-positive stats.
        private void ComputeSettlementBest(SettlementViewModel view, int participants) {
            // Every slot is reset to NaN first, and NaN means the stat gets no highlight.
            for (int i = 0; i < settlementBest.Length; i++) settlementBest[i] = Double.NaN;
            // With fewer than two participants nothing is compared, so nothing is highlighted.
            if (participants < 2) return;
            for (int rowIndex = 0; rowIndex < view.rows.Count; rowIndex++) {
                SettlementViewRow row = view.rows[rowIndex];
                if (!TeamSettlementParticipant(row)) continue;
                for (int stat = 0; stat < row.statNumbers.Count && stat < settlementBest.Length; stat++) {
                    double value = row.statNumbers[stat];
                    // Only stats flagged in SettlementHighlightStat count, and missing (NaN), zero
                    // or negative values never become the best.
                    if (!SettlementHighlightStat[stat] || Double.IsNaN(value) || value <= 0) continue;
                    // Example: participant values 5, 8 and 0 leave the best at 8. Cards mark a
                    // value with >=, so players tied at the best are all highlighted.
                    if (Double.IsNaN(settlementBest[stat]) || value > settlementBest[stat]) settlementBest[stat] = value;
                }
            }
        }
        /// <summary>
        /// Draws one player card at design position x, y with size w by h. Its parts are stacked
        /// from fixed offsets: header chips, portrait, name, character tag, up to six stat rows,
        /// item strip and footer.
        /// </summary>
        private void DrawSettlementPlayerCard(SettlementViewRow row, float x, float y, float w, float h, float s, Vector2 o) {
            // The card is marked as the viewer's own when its slot matches mySlot, which gives it
            // the brass border and the YOU chip.
            bool self = row.slot == mySlot;
            // A row that is not present is drawn dimmed with an OFFLINE chip but is still shown.
            bool offline = !row.present;
            Color slotColor = SlotColor(row.slot);
            UiTheme.Panel(SettlementRect(o, s, x, y, w, h),
                offline ? UiTheme.Surface : UiTheme.SurfaceRaised,
                self ? UiTheme.Brass : UiTheme.Border, s);
            // A thin slot-color rule only — color is an accent, never a game-color flood.
            UiTheme.Fill(SettlementRect(o, s, x + 4f, y + 4f, w - 8f, 4f), UiTheme.WithAlpha(slotColor, offline ? 0.4f : 1f));
            UiTheme.Chip(SettlementRect(o, s, x + 14f, y + 16f, 34f, 20f), "P" + (row.slot + 1),
                SettlementPx(12f, s), UiTheme.WithAlpha(slotColor, offline ? 0.5f : 1f), UiTheme.Backdrop);
            if (self) UiTheme.Chip(SettlementRect(o, s, x + 52f, y + 16f, 36f, 20f), MenuText("YOU", "你"),
                SettlementPx(12f, s), UiTheme.Brass, UiTheme.Backdrop);
            if (offline) UiTheme.Chip(SettlementRect(o, s, x + w - 70f, y + 16f, 56f, 20f), MenuText("OFFLINE", "离线"),
                SettlementPx(12f, s), UiTheme.CrimsonDeep, UiTheme.Ink);
            // Portrait in a framed placard, dimmed while offline.
            Rect portrait = SettlementRect(o, s, x + (w - 92f) / 2f, y + 40f, 92f, 92f);
            // The placard is filled before the portrait is drawn inset by 4 pixels. When offline,
            // a translucent backdrop is laid over it afterwards to dim it.
            UiTheme.Fill(portrait, UiTheme.Backdrop);
            UiTheme.Frame(portrait, UiTheme.WithAlpha(slotColor, offline ? 0.4f : 0.8f), Mathf.Round(2f * s));
            DrawCardPortrait(row, SettlementRect(o, s, x + (w - 92f) / 2f + 4f, y + 44f, 84f, 84f));
            if (offline) UiTheme.Fill(portrait, UiTheme.WithAlpha(UiTheme.Backdrop, 0.45f));
            UiTheme.Label(SettlementRect(o, s, x + 12f, y + 138f, w - 24f, 26f), row.label,
                SettlementPx(19f, s), offline ? UiTheme.Muted : (self ? UiTheme.BrassBright : UiTheme.Ink),
                TextAnchor.MiddleCenter, true);
            // character name + participation badge as a quiet sub-tag
            PlayerRunStats cardStats = RowStatsOf(row);
            // A character code of 255 gives no short name, and then only the badge is shown.
            string charShort = cardStats != null && cardStats.character != 255 ? ShortNameOf(cardStats.character) : "";
            UiTheme.Label(SettlementRect(o, s, x + 12f, y + 164f, w - 24f, 18f),
                charShort.Length > 0 ? charShort + "  ·  " + row.badge : row.badge, SettlementPx(13f, s), UiTheme.Muted, TextAnchor.MiddleCenter, false);
            UiTheme.Fill(SettlementRect(o, s, x + 16f, y + 188f, w - 32f, 1f), UiTheme.Line);
            // Label and value boxes are each 60% of the column and overlap in the middle. The
            // label is left-aligned and the value right-aligned, so they share the width.
            float colW = w - 36f;
            // At most six stat rows of 30 pixels fit from y + 194, ending at y + 374 just above
            // the item strip at y + 380. Odd rows get a darker stripe.
            for (int i = 0; i < row.statLabels.Count && i < 6; i++) {
                float rowY = y + 194f + i * 30f;
                if (i % 2 == 1) UiTheme.Fill(SettlementRect(o, s, x + 8f, rowY, w - 16f, 30f), UiTheme.WithAlpha(UiTheme.Backdrop, 0.35f));
                // A stat is marked best when both it and the team best are numbers and it reaches
                // the best. The best is NaN whenever highlighting is off.
                bool best = i < row.statNumbers.Count && !Double.IsNaN(settlementBest[i])
                    && !Double.IsNaN(row.statNumbers[i]) && row.statNumbers[i] >= settlementBest[i];
                if (best) UiTheme.Fill(SettlementRect(o, s, x + 8f, rowY + 7f, 3f, 16f), UiTheme.Brass);
                UiTheme.Label(SettlementRect(o, s, x + 18f, rowY, colW * 0.60f, 30f), row.statLabels[i], SettlementPx(13f, s), UiTheme.Muted, TextAnchor.MiddleLeft, false);
                // The value column starts at 40% of the column width so right-aligned values end
                // at the card's inner edge.
                UiTheme.Label(SettlementRect(o, s, x + 18f + colW * 0.40f, rowY, colW * 0.60f, 30f), row.statValues[i], SettlementPx(17f, s),
                    best ? UiTheme.BrassBright : UiTheme.Ink, TextAnchor.MiddleRight, true);
            }
            DrawSettlementCardItems(row, x + 12f, y + 380f, w - 24f, 48f, s, o);
            string footer;
            // With resource lines, the footer joins the non-empty ones with two-space gaps, and
            // Trim removes the trailing gap. Otherwise it shows the participation text.
            if (row.hasResources) {
                footer = "";
                if (row.healthLine.Length > 0) footer += MenuText("HP ", "生命 ") + row.healthLine + "  ";
                if (row.armorLine.Length > 0) footer += MenuText("Armor ", "护甲 ") + row.armorLine + "  ";
                if (row.keysLine.Length > 0) footer += MenuText("Keys ", "钥匙 ") + row.keysLine + "  ";
                if (row.currencyLine.Length > 0) footer += MenuText("Shells ", "金币 ") + row.currencyLine + "  ";
                if (row.blanksLine.Length > 0) footer += MenuText("Blanks ", "空白弹 ") + row.blanksLine;
            } else footer = MenuText("Active ", "参战 ") + row.participation;
            UiTheme.Label(SettlementRect(o, s, x + 12f, y + h - 30f, w - 24f, 22f),
                footer.Trim(), SettlementPx(12f, s), UiTheme.Faint, TextAnchor.MiddleCenter, false);
        }
        // Recorded items as a compact icon row; overflow collapses into a "+N" chip.
        private void DrawSettlementCardItems(SettlementViewRow row, float x, float y, float w, float h, float s, Vector2 o) {
            // Draws a framed strip for one player's items, centering fixed 28-pixel chips at a
            // 32-pixel pitch.
            Rect panel = SettlementRect(o, s, x, y, w, h);
            UiTheme.Fill(panel, UiTheme.WithAlpha(UiTheme.Backdrop, 0.55f));
            UiTheme.Frame(panel, UiTheme.Line, Mathf.Max(1f, Mathf.Round(s)));
            // A null row, missing list or empty list shows a placeholder text instead of icons.
            if (row == null || row.items == null || row.items.Count == 0) {
                UiTheme.Label(panel, MenuText("No gear recorded", "无装备记录"),
                    SettlementPx(11f, s), UiTheme.Faint, TextAnchor.MiddleCenter, false);
                return;
            }
            // Capacity is floor((w - 8) / 32) and at least 1. Example: a 287-wide card gives w =
            // 263, so (263 - 8) / 32 = 7.97, which is 7 chips.
            int capacity = Mathf.Max(1, Mathf.FloorToInt((w - 12f + 4f) / 32f));
            bool overflow = row.items.Count > capacity;
            // On overflow, the last chip becomes a "+N" counter. Ten items at capacity 7 show 6
            // icons and "+4".
            int iconCount = overflow ? Mathf.Max(1, capacity - 1) : row.items.Count;
            int chipCount = iconCount + (overflow ? 1 : 0);
            float chipPitch = 4f;
            // The chip row width is chips times 28 plus 4-pixel gaps (7 chips: 196 + 24 = 220),
            // which is used to center the row horizontally.
            float chipW = chipCount * 28f + Mathf.Max(0, chipCount - 1) * chipPitch;
            float startX = x + (w - chipW) * 0.5f;
            float chipY = y + (h - 28f) * 0.5f;
            Color guiColor = GUI.color;
            for (int i = 0; i < iconCount; ++i) {
                int itemId = row.items[i];
                Rect chip = SettlementRect(o, s, startX + i * 32f, chipY, 28f, 28f);
                UiTheme.Fill(chip, UiTheme.Surface);
                UiTheme.Frame(chip, UiTheme.WithAlpha(UiTheme.Border, 0.7f), Mathf.Max(1f, Mathf.Round(s)));
                SettlementIcon icon;
                // Runtime weapon icons win, and the static icon table is used only when no usable
                // runtime texture exists for the id.
                if (!settlementRuntimeWeaponIcons.TryGetValue(itemId, out icon) || icon == null ||
                    icon.texture == null) settlementIcons.TryGetValue(itemId, out icon);
                if (icon != null && icon.texture != null) {
                    Rect fit = new Rect(chip.x + 2f * s, chip.y + 2f * s, chip.width - 4f * s, chip.height - 4f * s);
                    // An aspect at or below 0.01 is treated as square. Wider icons shrink in
                    // height and narrower ones in width, centered in the chip. Example: aspect 2
                    // in a 24-square fit gives height 12 moved down by 6.
                    float aspect = icon.aspect > 0.01f ? icon.aspect : 1f;
                    if (aspect > 1f) { float fitH = fit.height / aspect; fit.y += (fit.height - fitH) * 0.5f; fit.height = fitH; }
                    else if (aspect < 1f) { float fitW = fit.width * aspect; fit.x += (fit.width - fitW) * 0.5f; fit.width = fitW; }
                    // Color is forced to white so the texture draws untinted, then restored after
                    // the draw.
                    GUI.color = Color.white;
                    // A failed icon draw is skipped instead of breaking the whole panel.
                    try {
                        GUI.DrawTextureWithTexCoords(fit, icon.texture, icon.uv, true);
                    } catch (Exception) { }
                    GUI.color = guiColor;
                }
            }
            // The overflow chip sits in the slot right after the last icon and shows how many
            // items were left out.
            if (overflow) {
                Rect chip = SettlementRect(o, s, startX + iconCount * 32f, chipY, 28f, 28f);
                UiTheme.Chip(chip, "+" + (row.items.Count - iconCount), SettlementPx(11f, s),
                    UiTheme.BrassDeep, UiTheme.BrassBright);
            }
            GUI.color = guiColor;
        }


        /// <summary>
        /// Patches the AddRuntimeRoom overload that takes a position and a prefab, adding a postfix
        /// and a transpiler with no prefix or finalizer.
        /// </summary>
        void InstallTeleporterEyeHooks(HarmonyLib.Harmony harmony) {
            harmony.Patch(AccessTools.Method(typeof(Dungeon), "AddRuntimeRoom",
                new Type[] { typeof(IntVector2), typeof(GameObject) }), null,
                new HarmonyMethod(typeof(EtgMultiplayerPlugin),
                    "TeleporterEyeRoomCreatedPostfix"),
                new HarmonyMethod(typeof(EtgMultiplayerPlugin), "DrillRuntimeRoomTranspiler"),
                null, null);
        }
        // Adds the creepy-eye runtime room and registers its area with the pathfinder.
        RoomHandler CreateTeleporterEyeRoom() {
            // Adds a 24 by 24 room from the creepy-eye prefab and then initializes the pathfinder
            // over that room's area so navigation covers it. On the host, the AddRuntimeRoom call
            // also fires the postfix below.
            Dungeon dungeon = GameManager.Instance.Dungeon;
            RoomHandler room = dungeon.AddRuntimeRoom(new IntVector2(24, 24), BraveResources.Load(
                "Global Prefabs/CreepyEye_Room", ".prefab") as GameObject);
            Pathfinding.Pathfinder.Instance.InitializeRegion(dungeon.data, room.area.basePosition, room.area.dimensions);
            return room;
        }
        // The host records each created room in the room history with the next sequence number.
        public static void TeleporterEyeRoomCreatedPostfix(RoomHandler __result) {
            // Static Harmony callback, so it reaches plugin state through Instance and returns at
            // once when there is no instance, no started session, or the caller is not the host.
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted || mod.IsClient || !mod.hosting) return;
            // The counter is incremented before it is stored, so each event's sequence is one
            // higher than the last one sent. Every call of the patched overload is logged as a
            // CreepyEye operation with the new room's base position and size.
            mod.drillRoomHistory.Add(new DrillRoomEvent {
                Operation = DrillRoomOperation.CreepyEye,
                Sequence = ++mod.drillRoomSentSequence,
                TargetX = __result.area.basePosition.x,
                TargetY = __result.area.basePosition.y,
                Width = __result.area.dimensions.x,
                Height = __result.area.dimensions.y
            });
        }
    }
}
