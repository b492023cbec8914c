/*
 * Builds and reads the fixed binary layouts for pose and heartbeat datagrams, and tracks per-peer
 * datagram counts to estimate loss. It also draws the IMGUI co-op HUD and control panel, and
 * writes periodic link logs. Heartbeats carry the sender's running datagram count. This count is
 * compared with how many datagrams from that peer were decoded since a baseline, and the baseline
 * resets when the epoch or origin binding changes. OnGUI draws the HUD layers every frame and,
 * while the panel is open, a draggable window. Its buttons start or stop hosting, connect to a
 * parsed IPv4 endpoint, or send a loopback probe. TickLog counts down and emits link summaries
 * early when the link state or peer count changes.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.local.etg.multiplayer";
        public const string PluginName = "EtG Multiplayer";
        public const string PluginVersion = "0.392.5";

        // ===================== 网络层 =====================
        // 包头格式:
        //   off 0..3   magic 'ETGM'
        //   off 4      type      off 5 slot      off 6 flags      off 7 动画
        //   off 8..19  pos.xyz (3 × float)
        //   off 20     frameIdx  off 21 spriteX
        //   off 22-23  floor (uint16)
        private const int WindowId = 18253;
        /// <summary>
        /// Caps the panel width; the window uses the smaller of this and the screen width minus a
        /// 12px margin on each side.
        /// </summary>
        private const float ScreenshotPanelMaxWidth = 418f;

        /// <summary>
        /// A zero epoch keeps a client's Cancel Launch button disabled.
        /// </summary>
        private uint lobbyEpoch;
        /// <summary>
        /// Bitmask with one bit per slot; the host reads bit 0 and a client reads bit mySlot.
        /// </summary>
        private byte lobbyReady;
        private byte lobbyStage;
        /// <summary>
        /// Launch requires every bit set in lobbyMembers to also be set here.
        /// </summary>
        private byte lobbyFoyerMask;
        /// <summary>
        /// While true, the client cancel button is disabled and shows a confirming label.
        /// </summary>
        private bool lobbyReadyPending;
        private bool lobbyReturning;
        /// <summary>
        /// Reset to 0 whenever a blocking overlay hides the team vitals.
        /// </summary>
        private float teamVitalsBottom = 0f;
        /// <summary>
        /// Cleared to 0 whenever a blocking overlay suppresses the HUD.
        /// </summary>
        private int pingVisibleMask;

        // ---------------------- 配置 ----------------------
        private ConfigEntry<float> cfgLogInterval;
        /// <summary>
        /// Rebind target 4 in CommitRebindKey writes this entry.
        /// </summary>
        private ConfigEntry<KeyCode> cfgDropInfoToggleKey;

        // ---------------------- GUI/状态 ----------------------
        private Vector2 networkPanelScroll;

        // ---------------------- 多人状态 ----------------------
        private LinkState link = LinkState.Idle;

        /// <summary>
        /// Seconds left until TickLog's next scheduled line; it counts down by frame delta.
        /// </summary>
        private float logAccumulator;
        /// <summary>
        /// Compared with link in TickLog; a difference makes a log line come out before the
        /// countdown expires.
        /// </summary>
        private LinkState lastLoggedLink = (LinkState)(-1);
        /// <summary>
        /// Counts heartbeats rejected by HasHeartbeatDatagramCount because they were shorter than
        /// 28 bytes.
        /// </summary>
        private long heartbeatCountAbsent;
        /// <summary>
        /// When true, TickLog uses the detailed path even without verboseLogs.
        /// </summary>
        private bool perfReportAlways;
        private readonly CoopCommsHud coopCommsHud = new CoopCommsHud();

        /// <summary>
        /// A negative value means no follow-load wait is running; TryGetLocalPlayerPosition passes
        /// "timer &gt;= 0" to the pose gate.
        /// </summary>
        private float followLoadTimer = -1f;
        /// <summary>
        /// Reused by DescribeDatagramLoss so each call does not allocate a new builder.
        /// </summary>
        private readonly StringBuilder datagramLossText = new StringBuilder(64);

        private string poseGate = "idle"; // 姿态发送门控诊断:loading/no-player/ok/exception 等（供日志区分）

        // ---------------------- 调试 ----------------------
        private string tag = "";


        /// <summary>
        /// Starts at -1 so the first comparison against peers.Count always differs.
        /// </summary>
        private int lastLoggedPeerCount = -1;

        /// <summary>
        /// Fills the common 24-byte header: magic at 0..3, type/slot/flags/anim at 4..7, position
        /// floats at 8..19 and floor at 22..23. Byte 20 is zeroed. Byte 21 is not written here, so
        /// callers must set it themselves when they reuse a buffer.
        /// </summary>
        private static void WritePacketHeader(byte[] pkt, byte type, byte slot, Vector3 pos, byte identity, byte anim, ushort floor) {
            ProjectileWire.WriteUInt32(pkt, 0, Magic);
            pkt[4] = type;
            pkt[5] = slot;
            pkt[6] = identity;
            pkt[7] = anim;
            ProjectileWire.WriteSingle(pkt, 8, pos.x);
            ProjectileWire.WriteSingle(pkt, 12, pos.y);
            ProjectileWire.WriteSingle(pkt, 16, pos.z);
            pkt[20] = 0;
            ProjectileWire.WriteUInt16(pkt, 22, floor);
        }

        /// <summary>
        /// Heartbeat is type 2. The layout adds datagramsSent at 24, stampMs at 28 and echoStamp at
        /// 32, then a flags byte at 36 and four uint16 pings at 37..44. That means pkt needs at
        /// least 45 bytes and pingTable at least 4 entries. frameIdx overwrites the zero the header
        /// wrote at 20.
        /// </summary>
        private static void FillHeartbeatPacket(byte[] pkt, byte slot, Vector3 pos, byte flags, byte anim, byte frameIdx, byte sprX, ushort floor, uint datagramsSent, uint stampMs, uint echoStamp, byte pingTableFlags, ushort[] pingTable) {
            WritePacketHeader(pkt, 2, slot, pos, flags, anim, floor);
            pkt[20] = frameIdx;
            pkt[21] = sprX;
            ProjectileWire.WriteUInt32(pkt, 24, datagramsSent);
            ProjectileWire.WriteUInt32(pkt, 28, stampMs);
            ProjectileWire.WriteUInt32(pkt, 32, echoStamp);
            int pingOffset = 36;
            pkt[pingOffset] = pingTableFlags;
            for (int i = 0; i < 4; i++) {
                ProjectileWire.WriteUInt16(pkt, pingOffset + 1 + i * 2, pingTable[i]);
            }
        }

        /// <summary>
        /// Truncates real time since startup to whole milliseconds; for example, 12.3456 s gives
        /// 12345.
        /// </summary>
        private static uint NowStampMs() {
            return (uint)(Time.realtimeSinceStartup * 1000f);
        }

        /// <summary>
        /// Bytes 24..27 carry the sender's datagram count, so 28 bytes is the minimum. Null or
        /// shorter packets are counted as absent and rejected.
        /// </summary>
        private bool HasHeartbeatDatagramCount(byte[] data) {
            if (data != null && data.Length >= 28) {
                return true;
            }
            heartbeatCountAbsent++;
            return false;
        }

        /// <summary>
        /// At least 36 bytes means stampMs (28..31) and echoStamp (32..35) are both present.
        /// </summary>
        private static bool HasHeartbeatPing(byte[] data) {
            return data != null && data.Length >= 36;
        }

        /// <summary>
        /// Resets the baseline when none exists yet, or when the epoch or the peer's origin binding
        /// changed since the last one. On reset, the current sent count and decoded count become
        /// the zero points for DatagramLossOf. Otherwise the stored sent count only moves forward.
        /// For example, a late packet reporting 90 after 100 leaves 100.
        /// </summary>
        private void NotePeerDatagramsSent(Peer peer, uint sent, uint epoch) {
            if (!peer.hasDatagramBaseline || peer.datagramBaselineEpoch != epoch || peer.datagramBaselineBinding != peer.originBinding) {
                peer.hasDatagramBaseline = true;
                peer.datagramBaselineEpoch = epoch;
                peer.datagramBaselineBinding = peer.originBinding;
                peer.peerDatagramsSent = sent;
                peer.datagramSentBase = sent;
                peer.datagramDecodedBase = peer.peerDatagramsDecoded;
                return;
            }
            if (sent > peer.peerDatagramsSent) {
                peer.peerDatagramsSent = sent;
            }
        }

        /// <summary>
        /// Saturates at uint.MaxValue instead of wrapping back to zero.
        /// </summary>
        private static void NotePeerDatagramDecoded(Peer peer, byte type, byte channel) {
            if (peer.peerDatagramsDecoded != uint.MaxValue) {
                peer.peerDatagramsDecoded++;
            }
            NotePeerTrace(peer, type, channel, false);
        }

        /// <summary>
        /// Loss is the sent delta minus the decoded delta since the baseline, with both deltas
        /// floored at 0. Example: sent base 100, now 150, gives 50; decoded base 40, now 85, gives
        /// 45; loss is 5. If more were decoded than reported sent, the result is 0.
        /// </summary>
        private static uint DatagramLossOf(Peer peer) {
            uint sent = peer.peerDatagramsSent > peer.datagramSentBase ? peer.peerDatagramsSent - peer.datagramSentBase : 0u;
            uint decoded = peer.peerDatagramsDecoded > peer.datagramDecodedBase ? peer.peerDatagramsDecoded - peer.datagramDecodedBase : 0u;
            if (sent <= decoded) {
                return 0u;
            }
            return sent - decoded;
        }

        /// <summary>
        /// Produces "slot:loss" pairs joined by '/', such as "1:5/2:0". Peers without a baseline
        /// are skipped, and the result is "-" when there are no peers or none has a baseline.
        /// </summary>
        private string DescribeDatagramLoss() {
            if (peers.Count == 0) {
                return "-";
            }
            datagramLossText.Length = 0;
            bool first = true;
            foreach (KeyValuePair<PeerHandle, Peer> entry in peers) {
                if (entry.Value.hasDatagramBaseline) {
                    if (!first) {
                        datagramLossText.Append('/');
                    }
                    first = false;
                    datagramLossText.Append(entry.Value.assignedSlot).Append(':').Append(DatagramLossOf(entry.Value));
                }
            }
            if (!first) {
                return datagramLossText.ToString();
            }
            return "-";
        }

        /// <summary>
        /// Builds a 96-byte type-1 pose packet. Bytes 0..31 are always overwritten. When a buffer
        /// is reused, bytes 32..95 are cleared so data from an earlier, longer packet does not
        /// remain in the tail. A new array is already all zero.
        /// </summary>
        private static byte[] BuildPlayerStatePacket(byte slot, Vector3 pos, byte flags, byte clipIdx, byte frameIdx, byte sprX, ushort floor, uint seq, uint sourceTick, byte[] buffer = null) {
            byte[] pkt = buffer ?? new byte[96];
            if (buffer != null) {
                Array.Clear(pkt, 32, 64);
            }
            ProjectileWire.WriteUInt32(pkt, 0, Magic);
            pkt[4] = 1;
            pkt[5] = slot;
            pkt[6] = flags;
            pkt[7] = clipIdx;
            ProjectileWire.WriteSingle(pkt, 8, pos.x);
            ProjectileWire.WriteSingle(pkt, 12, pos.y);
            ProjectileWire.WriteSingle(pkt, 16, pos.z);
            pkt[20] = frameIdx;
            pkt[21] = sprX;
            ProjectileWire.WriteUInt16(pkt, 22, floor);
            ProjectileWire.WriteUInt32(pkt, 24, seq);
            ProjectileWire.WriteUInt32(pkt, 28, sourceTick);
            return pkt;
        }

        /// <summary>
        /// Returns false while a level is loading, while a client's floor gate is closed, or while
        /// there is no primary player. Each case records its reason in poseGate. Any exception is
        /// caught and recorded by type name, so a GUI or send caller never sees it.
        /// </summary>
        private bool TryGetLocalPlayerPosition(out Vector3 pos) {
            pos = Vector3.zero;
            try {
                GameManager game = GameManager.Instance;
                if (game == null || game.IsLoadingLevel) {
                    poseGate = "loading";
                    return false;
                }
                if (IsClient) {
                    // On clients, FloorWindowState.PoseGate decides from start-seen, follow-load
                    // and floor-established flags; a non-null result is the blocking reason.
                    string gate = FloorWindowState.PoseGate(pendingStartSeen, followLoadTimer >= 0f, pendingStartSeen && ClientFloorEstablished());
                    if (gate != null) {
                        poseGate = gate;
                        return false;
                    }
                }
                PlayerController player = game.PrimaryPlayer;
                if (player == null || player.gameObject == null) {
                    poseGate = "no-player";
                    return false;
                }
                pos = player.transform.position;
                poseGate = "ok";
                return true;
            } catch (Exception ex) {
                poseGate = "exception:" + ex.GetType().Name;
                return false;
            }
        }

        /// <summary>
        /// When a blocking overlay is open, only the drop-info panel is drawn from the HUD group,
        /// and the vitals layout and ping mask are reset. The comms HUD, notices and version badge
        /// draw either way.
        /// </summary>
        private void OnGUI() {
            DrawSystemClock();
            if (!IsBlockingOverlayUiOpen()) {
                DrawShooterContactCue();
                DrawTeamVitals();
                DrawDropInfoPanel();
                DrawExitGateHint();
                DrawFoyerGateHint();
                DrawBossAssemblyHint();
                DrawCoopLife();
                DrawRescueHints();
            } else {
                teamVitalsBottom = 0f;
                pingVisibleMask = 0;
                DrawDropInfoPanel();
            }
            coopCommsHud.Draw(this);
            // Regular notices are drawn only when the reconnect-wait overlay reports it drew
            // nothing.
            if (!reconnectWait.Draw(this)) {
                DrawNotices();
            }
            DrawSteamNotice();
            DrawLobbyLoadNotice();
            DrawClientFloorWaitNotice();
            DrawLayoutNotice();
            DrawSequentialPastTransition();
            DrawSettlement();
            DrawRecoveryNotice();
            DrawHostCheckpointNotice();
            DrawKeyConflictNotice();
            DrawDropInfoToggleNotice();
            if (panelOpen) {
                // The skin is swapped only for the panel and restored in finally, so an exception
                // inside the window does not leave other UI using the panel skin.
                GUISkin previousSkin = GUI.skin;
                GUI.skin = UiTheme.PanelSkin();
                try {
                    // Height is the smaller of 520 and the space above the version badge.
                    Rect rect = new Rect(12f, 12f, Mathf.Min(ScreenshotPanelMaxWidth, Screen.width - 24f), Mathf.Min(520f, PanelMaxHeightAboveBadge(Screen.height)));
                    GUI.Window(WindowId, rect, DrawPanel, MenuText("Co-op Panel  v", "联机面板  v") + PluginVersion + (tag.Length > 0 ? "  [" + tag + "]" : ""));
                } finally {
                    GUI.skin = previousSkin;
                }
            }
            DrawVersionBadge();
        }

        /// <summary>
        /// Maps targets 0..4 to the toggle, share, invite, pickup-cycle and drop-info keys. None
        /// and Escape cancel the rebind, and an unknown target returns before anything is saved.
        /// </summary>
        private void CommitRebindKey(int target, KeyCode pressed) {
            if (pressed == KeyCode.None || pressed == KeyCode.Escape) {
                return;
            }
            if (target == 0) {
                cfgToggleKey.Value = pressed;
            } else if (target == 1) {
                cfgShareKey.Value = pressed;
            } else if (target == 2) {
                cfgInviteKey.Value = pressed;
            } else if (target == 3) {
                cfgPickupCycleKey.Value = pressed;
            } else if (target == 4) {
                cfgDropInfoToggleKey.Value = pressed;
            } else {
                return;
            }
            // A failed save is only logged; the key stays changed in memory and conflict checks
            // still run.
            try {
                Config.Save();
            } catch (Exception ex) {
                LogBoth("保存按键设置失败: " + ex.Message);
            }
            LogBoth("按键已更新: " + MultiplayerKeyLabel(target) + " = " + pressed);
            RefreshKeyConflicts();
            ShowKeyConflict(target);
        }

        private void DrawPanel(int id) {
            GUILayout.BeginVertical();
            // Scroll height is the screen height minus 66, clamped to the range 120..458; for
            // example, a 400px screen gives 334.
            networkPanelScroll = GUILayout.BeginScrollView(networkPanelScroll, GUILayout.Height(Mathf.Max(120f, Mathf.Min(458f, Screen.height - 66f))));
            if (DebugModeEnabled) {
                bool godMode = GUILayout.Toggle(DebugGodModeSelected, MenuText("God Mode", "角色无敌"));
                if (godMode != DebugGodModeSelected) {
                    SetDebugGodMode(godMode);
                }
            }
            bool dropInfo = DropInfoEnabled;
            bool dropInfoToggled = GUILayout.Toggle(dropInfo, MenuText("Left Info Panel (" + DropInfoToggleKey + ")", "左侧图鉴面板 (" + DropInfoToggleKey + ")"));
            if (dropInfoToggled != dropInfo) {
                SetDropInfoPanelEnabled(dropInfoToggled);
            }
            bool asClient = HasManualPeer;
            string role = asClient ? MenuText("Client", "客户端") : MenuText("Host", "主机");
            string state;
            switch (link) {
            case LinkState.Listening:
                state = hosting ? MenuText("Hosting, waiting for players", "会话已开启,等待玩家") : MenuText("Listening 0.0.0.0:", "监听 0.0.0.0:") + boundPort;
                break;
            case LinkState.Connecting:
                state = MenuText("Waiting for host...", "等待主机开启...");
                break;
            case LinkState.Connected:
                state = MenuText("Session active", "会话进行中");
                break;
            default:
                state = listenFailed ? MenuText("Port unavailable", "端口不可用") : MenuText("Idle", "空闲");
                break;
            }
            // A client counts the remote players it has heard of, a host counts assigned slots,
            // and the local player adds 1.
            int playerCount = (IsClient ? remotePlayers.Count : CountAssigned()) + 1;
            GUILayout.Label(MenuText("Role: ", "角色: ") + role + MenuText("   Slot: ", "   槽位: ") + mySlot + MenuText("   Players: ", "   人数: ") + playerCount + "/4");
            GUILayout.Label(MenuText("State: ", "状态: ") + state);
            if (SteamHasLobby) {
                GUILayout.Label(MenuText("Steam Room: ", "Steam 房间: ") + SteamRoomSummary());
                string roster = SteamRosterText();
                if (!string.IsNullOrEmpty(roster)) {
                    GUILayout.Label(roster);
                }
                if (GUILayout.Button(MenuText("Invite Steam Friends (", "邀请 Steam 好友 (") + cfgInviteKey.Value + ")", GUILayout.Height(26f))) {
                    SteamInviteFromGame();
                }
            }
            if (!string.IsNullOrEmpty(linkError)) {
                GUILayout.Label(MenuText("Error: ", "错误: ") + linkError);
            }
            if (hosting || IsClient) {
                if (!sessionStarted && LocalFoyerReady()) {
                    // For example, a client in slot 2 tests mask 0b100, while the host always
                    // tests bit 0.
                    bool ownReady = (lobbyReady & (1 << (IsClient ? mySlot : 0))) != 0;
                    GUILayout.Label(ownReady ? MenuText("Assembled at the start gate", "已在出发入口集结") : MenuText("Move to the start gate to ready up", "请到出发入口集结"));
                    if (IsClient && lobbyStage != 0) {
                        // Cancelling needs no pending request, a nonzero epoch, either our own
                        // ready bit or known characters, and a slot above 0.
                        bool canCancel = !lobbyReadyPending && lobbyEpoch != 0u && (ownReady || LobbyCharactersKnown()) && (!IsClient || mySlot > 0);
                        // GUI.enabled is global IMGUI state, so it is set back to true right after
                        // the button.
                        GUI.enabled = canCancel;
                        if (GUILayout.Button(lobbyReadyPending ? MenuText("Confirming cancel...", "正在确认取消...") : MenuText("Cancel Launch", "取消本次出发"), GUILayout.Height(26f))) {
                            SetOwnLobbyReady(false);
                        }
                        GUI.enabled = true;
                    }
                }
            }
            if (!asClient) {
                GUILayout.Space(4f);
                if (!hosting) {
                    if (GUILayout.Button(MenuText("Start Host (Wait for Players)", "开启主机 (等待玩家加入)"), GUILayout.Height(30f))) {
                        BeginUnifiedHostSession("imgui-unified");
                    }
                } else {
                    if (GUILayout.Button(MenuText("Stop Host (Disconnect All)", "停止主机 (踢出所有玩家)"), UiTheme.PanelDangerButton ?? GUI.skin.button, GUILayout.Height(30f))) {
                        LeaveNetworkSession("panel-stop", true);
                        LogBoth("Host session STOPPED; peers notified and local session retired.");
                    }
                    GUILayout.Space(4f);
                    if (!sessionStarted) {
                        // When a launch is already staged, the button stays enabled so it can
                        // cancel. Otherwise FoyerLobbyRules.CanStart decides. Its foyer condition
                        // requires every member bit in the foyer mask: members 0b0111 with mask
                        // 0b0011 gives 0b0011, so launch stays disabled.
                        GUI.enabled = lobbyStage != 0 || FoyerLobbyRules.CanStart(hosting && !IsClient, sessionStarted, LocalFoyerReady() && LobbyAdmissionsClear() && LobbyCharactersKnown() && (lobbyFoyerMask & lobbyMembers) == lobbyMembers && !lobbyReturning, lobbyStage, lobbyMembers, lobbyReady);
                        if (GUILayout.Button(lobbyStage != 0 ? MenuText("Cancel Launch", "取消出发") : MenuText("Launch When All Ready", "全员集结后出发"), GUILayout.Height(30f))) {
                            if (lobbyStage != 0) {
                                CancelLobbyStart();
                            } else {
                                OnSessionStartPressed();
                            }
                        }
                        GUI.enabled = true;
                        GUILayout.Label(MenuText("Host and teammates must gather at the start gate; host confirms departure.", "房主与队员须到出发入口集结；出发由房主统一裁决。"));
                    } else {
                        // A side with a manual peer shows its own floor; otherwise the host's
                        // floor counter is shown.
                        GUILayout.Label(MenuText("Current Floor: ", "当前楼层: ") + (HasManualPeer ? myFloor : hostFloorCounter));
                        if (HostResumeRosterPending) {
                            DrawDepartedSeatReleaseControls();
                        }
                    }
                }
            }
            GUILayout.Space(6f);
            GUILayout.Label(MenuText("Players", "玩家信息"), UiTheme.PanelHeader ?? GUI.skin.label);
            Vector3 localPos;
            string localWhere = TryGetLocalPlayerPosition(out localPos) ? MenuText("In-game (", "游戏中 (") + localPos.x.ToString("F1") + ", " + localPos.y.ToString("F1") + ")" : MenuText("Foyer / Menu", "大厅/主菜单");
            GUILayout.Label("slot" + mySlot + "  " + MenuText("Local (", "本机 (") + role + ")  " + localWhere);
            if (remotePlayers.Count == 0) {
                GUILayout.Label(asClient ? MenuText("(No host data received yet)", "(尚未收到主机数据)") : MenuText("(No players connected yet)", "(尚无玩家 ping 本机)"));
            }
            foreach (KeyValuePair<int, Peer> entry in remotePlayers) {
                Peer peer = entry.Value;
                string where = peer.hasPos ? "(" + peer.lastPos.x.ToString("F1") + ", " + peer.lastPos.y.ToString("F1") + ")" : MenuText("Foyer", "大厅");
                string slotText = "slot" + entry.Key;
                // A lastRx of 3 or more is shown as a stale tag with whole seconds.
                string stale = peer.lastRx < 3f ? "" : MenuText(" [Stale ", " [丢线") + peer.lastRx.ToString("F0") + "s]";
                GUILayout.Label(slotText + "  " + (IsClient ? MenuText("via Host", "经主机") : peer.handle.ToString()) + "  " + where + stale);
            }
            GUILayout.Space(6f);
            GUILayout.Label(MenuText("Host IP or IP:Port (Public or LAN):", "对方 IP 或 IP:端口 (公网或局域网):"));
            ipField = GUILayout.TextField(ipField, 64);
            GUILayout.BeginHorizontal();
            // The button is evaluated first so IMGUI always lays it out; the connect call is
            // skipped when listening failed.
            if (GUILayout.Button(MenuText("Connect", "连接")) && !listenFailed) {
                BeginClientConnection(ipField);
            }
            if (GUILayout.Button(MenuText("Clear Session", "清空会话"))) {
                ClearPeerState();
                ClearEnemies();
                mySlot = 0;
                LogBoth("Peer table cleared.");
            }
            if (GUILayout.Button(MenuText("Loopback Test", "自测回环")) && !listenFailed) {
                // The probe uses slot 9, a fixed 111/222/333 position and sequence 1. It is sent
                // to this process's own bound port on loopback to check that the receive path
                // works.
                byte[] probe = BuildPlayerStatePacket(9, new Vector3(111f, 222f, 333f), 0, 0, 0, 128, 0, 1u, (uint)(Time.unscaledTime * 1000f));
                if (udpTransport != null) {
                    SendTo(WrapPosePacket(probe, 1), udpTransport.HandleFor(new IPEndPoint(IPAddress.Loopback, boundPort)));
                }
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
            string help = "Host must allow UDP " + boundPort + " (clients need no port forwarding). Press " + cfgToggleKey.Value + " to toggle panel.";
            GUILayout.Label(MenuText(help, "主机需放行 UDP " + boundPort + "(玩家无需公网)。按 " + cfgToggleKey.Value + " 开关面板。"));
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUI.DragWindow();
        }

        private static bool ParseConnectTarget(string text, int defaultPort, out IPEndPoint target) {
            target = null;
            if (string.IsNullOrEmpty(text)) {
                return false;
            }
            string address = text.Trim();
            if (address.Length == 0) {
                return false;
            }
            int port = defaultPort;
            int colon = address.LastIndexOf(':');
            if (colon > 0) {
                string hostText = address.Substring(0, colon);
                string portText = address.Substring(colon + 1);
                int parsedPort;
                IPAddress hostPart;
                if (portText.Length > 0 && portText.Length <= 5 && int.TryParse(portText, out parsedPort) && parsedPort > 0 && parsedPort <= TrapOwnerFamily && IPAddress.TryParse(hostText, out hostPart)) {
                    address = hostText;
                    port = parsedPort;
                }
            }
            IPAddress ip;
            if (!IPAddress.TryParse(address, out ip) || ip.AddressFamily != AddressFamily.InterNetwork) {
                return false;
            }
            // Also guards the default port, which did not pass through the range check above.
            if (port <= 0 || port > TrapOwnerFamily) {
                return false;
            }
            target = new IPEndPoint(ip, port);
            return true;
        }

        /// <summary>
        /// Counts down by dt. While time remains, detailed mode waits out the full interval. Normal
        /// mode returns early unless the link state or peer count changed, in which case it logs at
        /// once and restarts the timer. The timer restarts at the configured interval in detailed
        /// mode and at 30 seconds otherwise.
        /// </summary>
        private void TickLog(float dt) {
            logAccumulator -= dt;
            bool detailed = verboseLogs || perfReportAlways;
            if (logAccumulator > 0f) {
                if (detailed || lastLoggedLink == link && lastLoggedPeerCount == peers.Count) {
                    return;
                }
            }
            logAccumulator = detailed ? cfgLogInterval.Value : 30f;
            lastLoggedLink = link;
            lastLoggedPeerCount = peers.Count;
            if (detailed) {
                // The full diagnostic snapshot is written only in detailed mode, before the
                // one-line link summary.
                LogDiagnosticSnapshot();
            }
            LogBoth("LINK tag=" + (tag.Length > 0 ? tag : "-") + " link=" + link + " peers=" + peers.Count + " " + DescribePeerLinks());
        }
    }
}
