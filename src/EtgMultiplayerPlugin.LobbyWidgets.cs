/*
 * Lays out, restyles and captions the Steam lobby board and the widgets around it.
 * UpdateSteamBoardSlots reads the seat entries from TeamRoomEntries and works out a layout scale
 * from the GUI screen size. It then moves and tints each seat's frame, color strip, reconnect
 * chip, name, role and icon. Two placement helpers differ in their units: LobbyPlaceFrame and
 * LobbyPlace multiply design units by the scale, while LobbyPlaceRaw takes real pixels.
 * LobbyMakeFrame and LobbyStackFrame build frame pieces in back-to-front order, and LobbySendBack
 * applies that order as depth. LobbyKindFor chooses a palette kind for a button, and
 * LobbyButtonStyle applies that kind's tints.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// Yardstick of the Steam room board: everything is laid out on this 1280x720 art canvas and
        /// scaled once.
        private const float PanelDesignWidth = 1280f;
        private const float PanelDesignHeight = 720f;

        /// <summary>
        /// Paging buttons are styled Secondary; the joinable, compatible and distance filters are
        /// styled Quiet by LobbyKindFor.
        /// </summary>
        private dfButton browserPrevious;
        private dfButton browserNext;
        private dfButton browserJoinable;
        private dfButton browserCompatible;
        private dfButton browserDistance;
        // Which of the host's LAN addresses the panel shows, and the four per-player seat views.
        private int foyerLanIndex;
        /// <summary>
        /// Parallel per-seat arrays indexed by slot number. The length of steamBoardSlotBg sets how
        /// many seats UpdateSteamBoardSlots walks, so the other arrays must be at least that long.
        /// Role labels are used without a null check.
        /// </summary>
        private dfTextureSprite[] steamBoardSlotBg;
        private dfTextureSprite[] steamBoardSlotIcon;
        private dfLabel[] steamBoardSlotName;
        private dfLabel[] steamBoardSlotRole;
        // Each card is built from frame-shaped panels: edge, fill and optional corner rivets.
        private EtgMultiplayerPlugin.LobbyFrame[] steamBoardCards;
        // Color strip across the card top, plus a reconnecting chip tucked against the right edge.
        private dfTextureSprite[] steamBoardSlotStrip;
        /// <summary>
        /// Either chip array may be null; the refresh then skips the chip for every seat.
        /// </summary>
        private dfTextureSprite[] steamBoardChipBg;
        private dfLabel[] steamBoardChipText;
        // Mid-run participation toggle.
        private dfButton networkMidRunJoinButton;
        /// <summary>
        /// Both LAN buttons take the Secondary palette.
        /// </summary>
        private dfButton networkLanCopyButton;
        private dfButton networkLanSwitchButton;
        /// True while the board renders the Steam member-name fallback instead of valid rows.
        private bool steamBoardUsingFallback;
        /// <summary>
        /// Ink is the default text color, Muted marks absent or reconnecting seats, Green marks the
        /// local player, Faint is disabled button text. The danger pair tints Danger-kind buttons.
        /// </summary>
        private static readonly Color32 LobbyInk;
        private static readonly Color32 LobbyMuted;
        private static readonly Color32 LobbyGreen;
        private static readonly Color32 LobbyFaint;
        private static readonly Color32 LobbyDangerHover;
        private static readonly Color32 LobbyDangerPressed;
        /// <summary>
        /// The IP tab switches between Tab and TabActive; the room-id button is Secondary.
        /// </summary>
        private dfButton menuIpTab;
        private dfButton menuRoomIdButton;
        // ------------------------------------------------------------------
        // Native-panel multiplayer menu.
        // ------------------------------------------------------------------
        private dfPanel networkMenu;
        private dfButton networkBackButton;
        private dfButton networkReconnectButton;
        private dfButton networkContinueHostButton;
        private dfButton networkSteamHostButton;
        private dfButton networkSteamJoinButton;
        private dfButton networkSteamBrowseButton;
        private dfButton networkSteamPublicButton;
        private dfButton networkSteamFriendsButton;
        /// <summary>
        /// Any button found in this array is styled as a Row.
        /// </summary>
        private dfButton[] networkSteamRoomRows;
        private dfLabel networkSteamMembers;
        private dfButton networkSteamCopyButton;
        /// <summary>
        /// Its CurrentLobbyId is printed in the board subtitle whenever a Steam lobby exists.
        /// </summary>
        private SteamLobbySession steamLobby;
        /// <summary>
        /// Host-side flag: the subtitle shows Mid-Run ON or OFF from it, and the mid-run button
        /// shows as Selected when it is set.
        /// </summary>
        private bool allowMidRunJoin;
        /// <summary>
        /// Appended after the LAN address to form the endpoint text shown in the subtitle.
        /// </summary>
        private int boundPort;
        // ------------------------------------------------------------------
        // Steam board slot/row refresh: rewrites the seat cards, names, roles, sources and
        // reconnect status.
        // ------------------------------------------------------------------
        private void UpdateSteamBoardSlots()
        {
            // Needs both the menu and the slot arrays; before those exist there is nothing to
            // place.
            if (networkMenu == null || steamBoardSlotBg == null) return;
            // Entries may be null or shorter than the slot count. A missing slot gets a default
            // entry whose Present is false, so it draws as an open seat.
            LobbyBoardEntry[] entries = TeamRoomEntries();
            // Without a GUI manager the layout falls back to the 1280x720 design size.
            Vector2 screen = networkMenu.GUIManager == null
                ? new Vector2(PanelDesignWidth, PanelDesignHeight) : networkMenu.GUIManager.GetScreenSize();
            float scale = PanelLayoutScale(screen);
            // Switching back to the card view clears the fallback flag and hides the plain member
            // list.
            steamBoardUsingFallback = false;
            if (networkSteamMembers != null) networkSteamMembers.IsVisible = false;
            // Same 284-unit width that the frame is given, so strip and name widths stay inside
            // the card.
            float cardWidth = 284f * scale;
            for (int i = 0; i < steamBoardSlotBg.Length; i++)
            {
                LobbyBoardEntry entry = entries != null && i < entries.Length ? entries[i] : default(LobbyBoardEntry);
                dfTextureSprite icon = steamBoardSlotIcon[i];
                dfLabel name = steamBoardSlotName[i];
                dfLabel role = steamBoardSlotRole[i];
                // Cards hang from the right edge, starting 320 design units in, and stack every
                // 104 units from y=144. For example, at scale 1 slot 2 starts at y=352; with
                // 88-unit cards this leaves 16 units between cards.
                float x = screen.x - 320f * scale;
                float y = (144f + i * 104f) * scale;
                LobbyFrame frame = steamBoardCards != null && i < steamBoardCards.Length ? steamBoardCards[i] : null;
                if (frame != null)
                {
                    LobbyShowFrame(frame, true);
                    // LobbyPlaceFrame multiplies by the scale itself, so the already-scaled x and
                    // y are divided back to design units here.
                    LobbyPlaceFrame(frame, x / scale, y / scale, 284f, 88f, scale);
                    // Only the local player's present seat gets a brass edge; a present seat gets
                    // the raised fill and an empty one the plain surface.
                    LobbyFrameColors(frame, entry.Present && entry.Self ? UiTheme.Brass : UiTheme.Border,
                        entry.Present ? UiTheme.SurfaceRaised : UiTheme.Surface);
                }
                dfTextureSprite strip = steamBoardSlotStrip != null ? steamBoardSlotStrip[i] : null;
                if (strip != null)
                {
                    // The strip is measured in whole device lines. At scale 1.5 a line is 2 px, so
                    // the strip sits 8 px in from the card's top-left, is 8 px tall and is 16 px
                    // narrower than the card.
                    float line = LobbyLine(scale);
                    strip.IsVisible = true;
                    strip.RelativePosition = new Vector3(x + 4f * line, y + 4f * line, 0f);
                    strip.Size = new Vector2(cardWidth - 8f * line, 4f * line);
                    // A reconnecting seat keeps its slot color at 40% alpha; an empty seat uses
                    // the neutral line color.
                    strip.Color = (Color32)(entry.Present
                        ? UiTheme.WithAlpha(SlotColor(i), entry.Reconnecting ? 0.4f : 1f)
                        : (UnityEngine.Color)UiTheme.Line);
                }
                bool reconnecting = entry.Present && entry.Reconnecting;
                dfTextureSprite chip = steamBoardChipBg != null ? steamBoardChipBg[i] : null;
                dfLabel chipText = steamBoardChipText != null ? steamBoardChipText[i] : null;
                if (chip != null && chipText != null)
                {
                    // The chip and its text show only for a seat that is present and reconnecting.
                    chip.IsVisible = chipText.IsVisible = reconnecting;
                    if (reconnecting)
                    {
                        // Spans 212 to 276 design units across the 284-unit card, leaving an
                        // 8-unit right margin.
                        chip.RelativePosition = new Vector3(x + 212f * scale, y + 14f * scale, 0f);
                        chip.Size = new Vector2(64f * scale, 22f * scale);
                        // The text takes the chip's exact rectangle so it sits on top of it.
                        chipText.RelativePosition = chip.RelativePosition;
                        chipText.Size = chip.Size;
                        LobbyLabelStyle(chipText, 14f);
                        chipText.Color = UiTheme.Backdrop;
                        chipText.Text = MenuText("REJOIN", "重连中");
                    }
                }
                if (name != null)
                {
                    name.IsVisible = true;
                    name.RelativePosition = new Vector3(x + 42f * scale, y + 12f * scale, 0f);
                    // When the chip shows, the name loses 126 rather than 54 design units so it
                    // ends before the chip. At scale 1 that is 158 instead of 230 units wide.
                    name.Size = new Vector2(cardWidth - (reconnecting ? 126f : 54f) * scale, 32f * scale);
                    name.TextAlignment = TextAlignment.Left;
                    LobbyLabelStyle(name, 18f);
                    // Clip the name to what fits this card; the full value rides the tooltip.
                    string label = entry.Present ? SteamRoster.FitDisplayWidth(entry.Name, 24)
                        : MenuText("WAITING FOR PLAYER", "等待玩家加入");
                    // The name is first cut to 24 display columns, then FitLobbyLabel trims it
                    // further to the label's pixel width.
                    name.Text = FitLobbyLabel(name, label);
                    // Precedence: absent or reconnecting is muted first, then the local player is
                    // green, and everyone else gets ink.
                    name.Color = !entry.Present || entry.Reconnecting ? LobbyMuted : entry.Self ? LobbyGreen : LobbyInk;
                }
                // The role row doubles as the per-seat source row (LAN/Steam for non-host members).
                role.IsVisible = true;
                // No null check here, unlike name and icon, so every slot needs a role label.
                role.RelativePosition = new Vector3(x + 42f * scale, y + 48f * scale, 0f);
                role.Size = new Vector2(cardWidth - 54f * scale, 24f * scale);
                LobbyLabelStyle(role, 14f);
                role.Color = LobbyMuted;
                // The source tag is empty for open seats, for the host, and for any origin other
                // than LAN or Steam.
                string hereBy = !entry.Present || entry.Host ? ""
                    : entry.Origin == PeerTransportOrigin.Lan ? MenuText(" · LAN", " · 局域网")
                    : entry.Origin == PeerTransportOrigin.Steam ? " · Steam" : "";
                // For example, a present non-host local player on LAN who is reconnecting reads
                // "PLAYER · YOU · LAN · RECONNECTING".
                role.Text = !entry.Present ? MenuText("OPEN SEAT", "开放席位")
                    : (entry.Host ? MenuText("HOST", "房主") : MenuText("PLAYER", "队员"))
                    + (entry.Self ? MenuText(" · YOU", " · 你") : "") + hereBy
                    + (entry.Reconnecting ? MenuText(" · RECONNECTING", " · 重连中") : "");
                // The leading icon shows the seat's source: waiting, host, LAN or Steam.
                if (icon != null)
                {
                    icon.IsVisible = true;
                    icon.RelativePosition = new Vector3(x + 8f * scale, y + 20f * scale, 0f);
                    icon.Size = new Vector2(20f * scale, 20f * scale);
                    // When the origin is neither LAN nor Steam, the icon falls back to Steam if a
                    // Steam lobby exists and to the IP icon otherwise.
                    string badge = !entry.Present ? "icon_wait"
                        : entry.Host ? "icon_host"
                        : entry.Origin == PeerTransportOrigin.Lan ? "icon_ip"
                        : entry.Origin == PeerTransportOrigin.Steam ? "icon_steam"
                        : SteamHasLobby ? "icon_steam" : "icon_ip";
                    Texture2D sprite = LobbySprite(badge, false);
                    // A missing sprite becomes a plain white square tinted brass, so the seat
                    // still shows a marker.
                    icon.Texture = sprite != null ? (Texture)sprite : Texture2D.whiteTexture;
                    icon.Color = sprite != null ? (Color32)UnityEngine.Color.white : (Color32)UiTheme.Brass;
                }
            }
        }
        /// Board fallback text: one line per slot, listed by display name.
        private string SteamBoardFallbackText(LobbyBoardEntry[] entries)
        {
            // Always exactly four lines, one per seat; entries past the fourth are ignored and
            // missing ones read as waiting.
            StringBuilder text = new StringBuilder();
            for (int i = 0; i <= 3; i++)
            {
                LobbyBoardEntry entry = entries != null && i < entries.Length ? entries[i] : default(LobbyBoardEntry);
                // Newlines go between lines only, so the text has no trailing break.
                if (i > 0) text.Append('\n');
                text.Append(MenuText("SLOT ", "座位 ")).Append(i + 1).Append("  ");
                if (!entry.Present) text.Append(MenuText("WAITING FOR PLAYERS...", "等待玩家加入…"));
                else
                {
                    text.Append(entry.Name);
                    if (entry.Host) text.Append(MenuText(" [host]", "（房主）"));
                    // The self marker exists only in the Chinese text; the English form adds
                    // nothing.
                    if (entry.Self) text.Append(MenuText("", "（你）"));
                    if (entry.Reconnecting) text.Append(MenuText(" (reconnecting)", "（重连中）"));
                }
            }
            return text.ToString();
        }


        /// Board subtitle: where the room lives (Steam room, host address or LAN endpoint), the
        /// member count and, for the host, the mid-run join setting.
        private string BoardSubtitle()
        {
            // Counts only entries marked Present, so open seats do not add to the member total.
            LobbyBoardEntry[] entries = TeamRoomEntries();
            int members = 0;
            if (entries != null)
                for (int i = 0; i < entries.Length; i++)
                    if (entries[i].Present) members++;
            // The address list is refreshed before it is indexed, so foyerLanIndex must lie within
            // it whenever it is non-empty. An empty list prints "--" before the port.
            ScanFoyerLanAddresses();
            string lanEndpoint = (foyerLanAddresses.Count > 0 ? foyerLanAddresses[foyerLanIndex] : "--")
                + ":" + boundPort;
            string where;
            // Order of cases: a Steam lobby hosted over UDP shows the room and the LAN endpoint.
            // Any other Steam lobby shows only the room, a client without Steam shows the typed
            // host, and anything else shows the LAN endpoint.
            if (SteamHasLobby && !IsClient && UsesUdpTransport)
                where = MenuText("Steam+LAN · Room ", "Steam+局域网 · 房间 ") + steamLobby.CurrentLobbyId
                    + " · " + lanEndpoint;
            else if (SteamHasLobby)
                where = MenuText("ROOM ", "房间 ") + steamLobby.CurrentLobbyId;
            else if (IsClient)
                where = MenuText("HOST ", "主机 ") + ipField;
            else
                where = MenuText("LAN ", "局域网 ") + lanEndpoint;
            // Clients get no mid-run text, because the setting belongs to the host.
            string midRun = IsClient ? "" :
                (allowMidRunJoin ? MenuText(" · Mid-Run:ON", " · 中途加入:开")
                                 : MenuText(" · Mid-Run:OFF", " · 中途加入:关"));
            // Capacity is printed as a fixed 4, for example "ROOM <id>  3/4 · Mid-Run:ON".
            return where + "  " + members + "/" + 4 + midRun;
        }

        // ------------------------------------------------------------------
        // Native-looking lobby skin.
        // ------------------------------------------------------------------
        private static void LobbyPlace(dfControl control, float x, float y, float w, float h, float s)
        {
            // Design units to pixels: at s=1.5, (10,20,100,40) becomes position (15,30) and size
            // 150x60.
            if (control == null) return;
            control.RelativePosition = new Vector3(x * s, y * s, 0f);
            control.Size = new Vector2(w * s, h * s);
        }

        /// Logical art pixel -> real screen pixel, clamped so every line lands on at least one
        /// full real pixel.
        private static float LobbyLine(float s)
        {
            // Rounds the scale to whole pixels with a floor of 1: s=0.75 gives 1, s=1.4 gives 1,
            // and s=1.6 gives 2.
            return Mathf.Max(1f, Mathf.Round(s));
        }

        /// Places a control in real pixels, without the layout scale; negative sizes clamp to zero.
        private static void LobbyPlaceRaw(dfControl control, float x, float y, float w, float h)
        {
            if (control == null) return;
            control.RelativePosition = new Vector3(x, y, 0f);
            // Negative sizes can arise when a frame is narrower than two lines and its fill is
            // inset by one line per side.
            control.Size = new Vector2(Mathf.Max(0f, w), Mathf.Max(0f, h));
        }

        /// The frame-shaped panel: flat panels for edge and fill, plus optional corner rivets,
        /// declared back-to-front.
        private static LobbyFrame LobbyMakeFrame(dfPanel parent, string name, Color32 edge, Color32 fill, bool rivets)
        {
            // Edge is created before fill and rivets, the back-to-front order the comment above
            // describes. Rivets share the edge color.
            LobbyFrame frame = new LobbyFrame();
            frame.Edge = LobbyImage(parent, name + "Edge", Texture2D.whiteTexture, edge);
            frame.Fill = LobbyImage(parent, name + "Fill", Texture2D.whiteTexture, fill);
            if (rivets)
            {
                frame.Rivets = new dfTextureSprite[4];
                for (int i = 0; i < 4; i++)
                    frame.Rivets[i] = LobbyImage(parent, name + "Rivet" + i, Texture2D.whiteTexture, edge);
            }
            return frame;
        }

        /// Relocate one frame: the edge sits on the box, the fill is inset by one device line and,
        /// when rivets are present, four square corner rivets three device lines wide.
        private static void LobbyPlaceFrame(LobbyFrame frame, float x, float y, float w, float h,
            float s)
        {
            if (frame == null) return;
            float line = LobbyLine(s);
            // Example at s=2: the line is 2 and the box (10,10,100,50) becomes (20,20,200,100).
            // The fill then sits at (22,22) sized 196x96, and each rivet is 6x6 in a corner.
            float rx = x * s, ry = y * s, rw = w * s, rh = h * s;
            LobbyPlaceRaw(frame.Edge, rx, ry, rw, rh);
            LobbyPlaceRaw(frame.Fill, rx + line, ry + line, rw - 2f * line, rh - 2f * line);
            if (frame.Rivets == null) return;
            float rv = 3f * line;
            LobbyPlaceRaw(frame.Rivets[0], rx, ry, rv, rv);
            LobbyPlaceRaw(frame.Rivets[1], rx + rw - rv, ry, rv, rv);
            LobbyPlaceRaw(frame.Rivets[2], rx, ry + rh - rv, rv, rv);
            LobbyPlaceRaw(frame.Rivets[3], rx + rw - rv, ry + rh - rv, rv, rv);
        }

        private static void LobbyShowFrame(LobbyFrame frame, bool visible)
        {
            if (frame == null) return;
            // Edge and Fill are assumed non-null, as LobbyMakeFrame always sets them.
            frame.Edge.IsVisible = visible;
            frame.Fill.IsVisible = visible;
            if (frame.Rivets != null)
                foreach (dfTextureSprite rivet in frame.Rivets) rivet.IsVisible = visible;
        }

        private static void LobbyFrameColors(LobbyFrame frame, Color32 edge, Color32 fill)
        {
            if (frame == null) return;
            // Rivets follow the edge color so the corners read as part of the border.
            frame.Edge.Color = edge;
            frame.Fill.Color = fill;
            if (frame.Rivets != null)
                foreach (dfTextureSprite rivet in frame.Rivets) rivet.Color = edge;
        }

        /// Control depth inside the lobby panel follows the backToFront list order (dfControl.SendToBack).
        private static void LobbySendBack(List<dfControl> backToFront)
        {
            // Walking from the last item to the first and sending each one back leaves the first
            // item furthest back. For [A,B,C], C goes back first, then B behind it, then A behind
            // both.
            for (int i = backToFront.Count - 1; i >= 0; i--)
                if (backToFront[i] != null) backToFront[i].SendToBack();
        }

        /// Append a frame's pieces to a depth list, back-to-front: edge, fill, rivets.
        private static void LobbyStackFrame(List<dfControl> stack, LobbyFrame frame)
        {
            if (frame == null) return;
            // The edge goes behind the fill, so the inset fill leaves a one-line border showing
            // around it.
            stack.Add(frame.Edge);
            stack.Add(frame.Fill);
            if (frame.Rivets != null)
                foreach (dfTextureSprite rivet in frame.Rivets) stack.Add(rivet);
        }

        /// Mirror a widget's keyboard focus onto a one-line-wider ring behind it: brass when
        /// focused, border color otherwise.
        private static void LobbySyncRing(dfTextureSprite ring, dfControl box, float s)
        {
            if (ring == null || box == null) return;
            float line = LobbyLine(s);
            // The ring is one line larger on every side and copies the box's visibility and focus
            // only at the moment this runs.
            ring.RelativePosition = new Vector3(box.RelativePosition.x - line, box.RelativePosition.y - line, 0f);
            ring.Size = new Vector2(box.Size.x + 2f * line, box.Size.y + 2f * line);
            ring.IsVisible = box.IsVisible;
            ring.Color = box.HasFocus ? UiTheme.Brass : UiTheme.Border;
        }

        /// Device pixels per screen layout unit, so a label can be sized on its font's native raster.
        private static float LobbyPixelsPerUnit(dfControl control)
        {
            // Without a GUI manager this returns 0, and that 0 is passed on to LobbyTextScale.
            dfGUIManager manager = control == null ? null : control.GUIManager;
            if (manager == null) return 0f;
            // Converts one layout unit using the GUI's virtual screen height against the real
            // screen height.
            return LobbyScreenScale(1f, manager.GetScreenSize().y, UnityEngine.Screen.height);
        }

        /// Pins a label's sizing mode, text scale and shadow so the board keeps one look
        /// whatever its engine default was.
        private static void LobbyLabelMetrics(dfLabel label, float pixels)
        {
            // Turning off engine scaling means TextScale alone sets the size; a label without a
            // font is assumed to use a 16-point font.
            label.TextScaleMode = dfTextScaleMode.None;
            label.TextScale = LobbyTextScale(pixels,
                label.Font == null ? 16 : label.Font.FontSize, LobbyPixelsPerUnit(label));
            label.Shadow = false;
            label.WordWrap = false;
            label.AutoSize = false;
            // Plain labels neither take clicks nor focus, so input reaches the controls beneath
            // them.
            label.IsInteractive = label.CanFocus = false;
            label.ProcessMarkup = false;
        }

        /// Native-style label: ink color on the light plate.
        private static void LobbyLabelStyle(dfLabel label, float pixels)
        {
            LobbyLabelMetrics(label, pixels);
            // Metrics are set first and the ink color after; LobbyHeading then overrides the color
            // in turn.
            label.Color = LobbyInk;
        }

        /// The board's room title: bright brass against the dark board.
        private static void LobbyHeading(dfLabel label, float pixels)
        {
            LobbyLabelStyle(label, pixels);
            label.Color = UiTheme.BrassBright;
        }

        /// Drop shadow (1px dark, down-right) for labels that sit on the artwork with no plate
        /// behind them.
        private static void LobbyLabelShadow(dfLabel label)
        {
            label.Shadow = true;
            label.ShadowColor = UiTheme.Backdrop;
            label.ShadowOffset = new Vector2(1f, -1f);
        }

        /// The full value always rides the tooltip, while the printed text is cut to what fits
        /// `label`'s box at its rendered text scale (an ellipsis marks the cut).
        private static string FitLobbyLabel(dfLabel label, string value)
        {
            // The tooltip receives the cleaned value, limited to 96 by SteamRoomText.Clean, not
            // the raw input.
            string text = SteamRoomText.Clean(value, 96);
            label.Tooltip = text;
            if (text.Length == 0) return "";
            // With no usable font, pixel measuring is impossible, so the text is cut by display
            // width to 20 instead.
            if (label.Font == null || !label.Font.IsValid) return SteamRoster.FitDisplayWidth(text, 20);
            using (dfFontRendererBase renderer = label.Font.ObtainRenderer())
            {
                // Measures at the label's own scale, on one line with no wrap and an effectively
                // unlimited box, so each character width is counted as it renders.
                renderer.TextScale = label.TextScale;
                renderer.PixelRatio = 1f;
                renderer.MaxSize = new Vector2(100000f, 100000f);
                renderer.ProcessMarkup = renderer.WordWrap = false;
                float[] widths = renderer.GetCharacterWidths(text);
                float total = 0f;
                foreach (float width in widths) total += (float)width;
                if (total <= label.Width) return text;
                float ellipsisWidth = 0f;
                foreach (float width in renderer.GetCharacterWidths("...")) ellipsisWidth += (float)width;
                int end = text.Length;
                while (end > 0 && total + ellipsisWidth > label.Width) total -= widths[--end];
                return text.Substring(0, end) + "...";
            }
        }

        /// Action icon drawn inside a button, either beside the caption or as the only content.
        private void LobbyButtonIcon(dfButton button, string sprite, bool browser, bool iconOnly)
        {
            // The icon child is found by name and reused, so restyling a button repeatedly never
            // adds duplicate icons.
            dfTextureSprite icon = button.Find<dfTextureSprite>("EtgmActionIcon");
            if (icon == null)
            {
                icon = button.AddControl<dfTextureSprite>();
                icon.name = "EtgmActionIcon";
                icon.IsInteractive = icon.CanFocus = false;
            }
            icon.Texture = LobbySprite(sprite, browser);
            // Hidden when the sprite cannot be loaded; the caption is then kept even for icon-only
            // buttons.
            icon.IsVisible = icon.Texture != null;
            icon.Color = (Color32)(button.IsEnabled ? UnityEngine.Color.white : (UnityEngine.Color)UiTheme.Faint);
            // The square icon is at most 24 px and leaves 6 px above and below; a 30-px-high
            // button gets an 18-px icon.
            float size = Mathf.Min(24f, button.Height - 12f);
            icon.Size = new Vector2(size, size);
            icon.RelativePosition = new Vector3(iconOnly ? (button.Width - size) / 2f : 14f,
                (button.Height - size) / 2f, 0f);
            // The caption is cleared only when an icon really shows; otherwise it stays as text.
            if (iconOnly && icon.Texture != null)
            {
                button.Text = "";
                return;
            }
            // The 44-px left padding keeps the caption clear of the icon (14 + 24 = 38, plus a
            // gap). LobbyButtonStyle resets padding to 12 and hides this icon, so call this after
            // it.
            button.Padding = new RectOffset(44, 12, 0, 0);
        }

        /// Borderless button: no fill at rest, a hover/focus fill as the cue.
        private static void LobbyQuietButton(dfButton button)
        {
            // Only the normal, hover and focus tints change; the pressed and disabled colors keep
            // whatever they had.
            button.NormalBackgroundColor = (Color32)UnityEngine.Color.clear;
            button.HoverBackgroundColor = button.FocusBackgroundColor = UiTheme.SurfaceHover;
        }

        /// One visual language for the lobby buttons; the default kind is primary.
        private static void LobbyButtonStyle(dfButton button, dfAtlas atlas, string fill)
        {
            LobbyButtonStyle(button, atlas, fill, LobbyButtonKind.Primary);
        }

        /// Tones: brass for a committing action, raised dark-brass for browsing/selection, crimson
        /// for danger, clear for quiet controls and tabs.
        private static void LobbyButtonStyle(dfButton button, dfAtlas atlas, string fill,
            LobbyButtonKind kind)
        {
            // Any action icon is hidden here; LobbyButtonIcon shows it again when called
            // afterwards.
            dfTextureSprite previousIcon = button.Find<dfTextureSprite>("EtgmActionIcon");
            if (previousIcon != null) previousIcon.IsVisible = false;
            button.Atlas = atlas;
            // Every state uses the same sprite, so states differ only by tint.
            button.BackgroundSprite = button.HoverSprite = button.PressedSprite = button.FocusSprite
                = button.DisabledSprite = fill;
            // Normal and hover text default to ink unless a kind overrides them.
            Color32 backgroundColor, hoverColor, pressedColor, textColor = LobbyInk, hoverText = LobbyInk;
            switch (kind)
            {
                case LobbyButtonKind.Secondary:
                    backgroundColor = UiTheme.SurfaceRaised; hoverColor = UiTheme.SurfaceHover;
                    pressedColor = UiTheme.Surface; hoverText = UiTheme.BrassBright; break;
                case LobbyButtonKind.Danger:
                    backgroundColor = UiTheme.CrimsonDeep; hoverColor = LobbyDangerHover;
                    pressedColor = LobbyDangerPressed; break;
                case LobbyButtonKind.Quiet:
                    backgroundColor = UnityEngine.Color.clear; hoverColor = UiTheme.SurfaceHover;
                    pressedColor = UiTheme.SurfaceRaised; hoverText = UiTheme.BrassBright; break;
                case LobbyButtonKind.Tab:
                    backgroundColor = UnityEngine.Color.clear; hoverColor = UiTheme.SurfaceHover;
                    pressedColor = UiTheme.SurfaceRaised; textColor = LobbyMuted; break;
                case LobbyButtonKind.TabActive:
                    backgroundColor = UnityEngine.Color.clear; hoverColor = UiTheme.SurfaceHover;
                    pressedColor = UiTheme.SurfaceRaised; textColor = hoverText = UiTheme.BrassBright; break;
                case LobbyButtonKind.Selected:
                    backgroundColor = UiTheme.BrassDeep; hoverColor = UiTheme.BrassHover;
                    pressedColor = UiTheme.BrassPressed; textColor = hoverText = UiTheme.BrassBright; break;
                case LobbyButtonKind.Row:
                    backgroundColor = UiTheme.Surface; hoverColor = UiTheme.SurfaceHover;
                    pressedColor = UiTheme.SurfaceRaised; break;
                // Covers Primary and any kind without its own case.
                default:
                    backgroundColor = UiTheme.BrassDeep; hoverColor = UiTheme.BrassHover;
                    pressedColor = UiTheme.BrassPressed; hoverText = UiTheme.BrassBright; break;
            }
            button.NormalBackgroundColor = backgroundColor;
            button.HoverBackgroundColor = button.FocusBackgroundColor = hoverColor;
            button.PressedBackgroundColor = pressedColor;
            button.DisabledColor = UiTheme.Disabled; button.TextColor = textColor;
            button.HoverTextColor = button.FocusTextColor = button.PressedTextColor = hoverText;
            button.DisabledTextColor = LobbyFaint;
            button.TextScaleMode = dfTextScaleMode.None;
            // Button captions are fixed at 18 px, converted to a scale for the button's font.
            button.TextScale = LobbyTextScale(18f, button.Font == null ? 16 : button.Font.FontSize,
                LobbyPixelsPerUnit(button));
            button.Padding = new RectOffset(12, 12, 0, 0);
            button.TextAlignment = TextAlignment.Center;
            button.VerticalAlignment = dfVerticalAlignment.Middle;
            button.Shadow = false;
        }

        private static void LobbyInputStyle(dfTextbox box)
        {
            if (box == null) return;
            box.Color = UiTheme.Backdrop; box.TextColor = LobbyInk;
            box.CursorColor = UiTheme.BrassBright;
            // Selection uses the brass hover hue at alpha 200, so selected text stays readable.
            box.SelectionBackgroundColor = new Color32(
                UiTheme.BrassHover.r, UiTheme.BrassHover.g, UiTheme.BrassHover.b, 200);
        }

        /// Flat fill panel: a plain tinted texture sprite, non-interactive, pivoted top-left.
        private static dfTextureSprite LobbyImage(dfPanel parent, string name, Texture texture,
            UnityEngine.Color color)
        {
            dfTextureSprite image = parent.AddControl<dfTextureSprite>();
            image.name = name;
            image.Texture = texture;
            image.Color = color;
            // A top-left pivot makes RelativePosition the control's top-left corner, which the
            // placement math assumes.
            image.Pivot = dfPivotPoint.TopLeft;
            image.IsInteractive = image.CanFocus = false;
            return image;
        }

        /// Button -> palette class.
        private LobbyButtonKind LobbyKindFor(dfButton button, bool browser, bool choose, bool board, dfButton activeTab)
        {
            // Order of the checks matters: the back button is always Quiet, and the board flag
            // turns host into Secondary and join into Danger. Unmatched buttons default to
            // Primary.
            if (button == networkBackButton)
                return LobbyButtonKind.Quiet;
            bool dialogContent = browser || choose;
            if (button == menuIpTab) return button == activeTab ? LobbyButtonKind.TabActive : LobbyButtonKind.Tab;
            if (button == networkSteamPublicButton || button == networkSteamFriendsButton)
            {
                // Inside the browser or chooser dialogs the two visibility buttons act as tabs
                // instead of settings.
                if (dialogContent) return button == activeTab ? LobbyButtonKind.TabActive : LobbyButtonKind.Tab;
                bool visibilityOn = button == networkSteamPublicButton
                    ? steamRoomVisibility == SteamRoomVisibility.Public
                    : steamRoomVisibility == SteamRoomVisibility.Friends;
                // The selected visibility scope shows as selected.
                return visibilityOn ? LobbyButtonKind.Selected : LobbyButtonKind.Secondary;
            }
            if (button == browserJoinable || button == browserCompatible || button == browserDistance)
                return LobbyButtonKind.Quiet;
            if (button == networkSteamBrowseButton)
                return browser ? LobbyButtonKind.Quiet : LobbyButtonKind.Primary;
            if (button == networkMidRunJoinButton)
                return allowMidRunJoin ? LobbyButtonKind.Selected : LobbyButtonKind.Secondary;
            if (button == browserPrevious || button == browserNext || button == networkSteamCopyButton
                || button == networkLanCopyButton || button == networkLanSwitchButton || button == menuRoomIdButton
                || button == networkReconnectButton || (button == networkContinueHostButton))
                return LobbyButtonKind.Secondary;
            if (button == networkSteamHostButton)
                return board ? LobbyButtonKind.Secondary : LobbyButtonKind.Primary;
            if (button == networkSteamJoinButton)
                return board ? LobbyButtonKind.Danger : LobbyButtonKind.Primary;
            if (networkSteamRoomRows != null)
                foreach (dfButton row in networkSteamRoomRows)
                    if (button == row) return LobbyButtonKind.Row;
            return LobbyButtonKind.Primary;
        }
    }
}
