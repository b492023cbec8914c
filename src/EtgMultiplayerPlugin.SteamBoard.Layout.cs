/*
 * Handles three jobs for the co-op plugin: resetting co-op state at a floor change or at session
 * end, drawing the in-run overlay for downed teammates, and running the Steam/LAN team-room board
 * in the main menu. PrepareCoopFloorLoad and ResetCoopSession share one run of clear calls; the
 * session reset also empties coopLives and every counter, while the floor reset keeps each life
 * entry and, on the host only, returns non-zero phases to phase 0 on the new floor. The board is
 * built lazily by EnsureSteamBoardControls, refreshed by TickSteamBoardPage, positioned by
 * LayoutSteamBoard and hidden by HideSteamBoardControls. All of them read networkMenuView and
 * TeamRoomOpen(), and the copy and switch buttons share foyerLanAddresses and foyerLanIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Configuration;
using Dungeonator;
using FullInspector;
using FullSerializer;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        // One floor transition runs this exact reset sequence before the next floor initializes.
        private void PrepareCoopFloorLoad(int floor)
        {
            // A transition is a floor boundary: per-run revival state bound to the previous floor
            // must not carry into the next one.
            coopSignals.Clear();
            // These clear calls match the start of ResetCoopSession, without the clone cancel,
            // past-queue reset and ghost-shot sequence reset, so session-wide counters carry
            // across a floor change.
            ClearBossRevival();
            ClearChestRevival();
            ClearCookieRevival();
            SetCoopChestMode(false);
            ClearHeroSacrifice();
            ClearGunSoulReset();
            ClearGunSoulRecoveryWorld();
            ClearGhostShots(-1);
            ClearGhostCorpses();
            ReleaseMinimapMarkers();
            ClearGhostExploration(null);
            // Any unresolved revival is discarded wholesale; the host resets every non-alive life
            // to a fresh start on the new floor.
            ghostExploredRooms.Clear();
            ClearRevivalTraversalTrace();
            // The revival kind is reset for every life on both host and client, while the phase
            // reset below runs on the host only.
            foreach (CoopLife life in coopLives.Values)
            {
                life.revival = CoopRevivalKind.Ordinary;
            }

            // Clients skip this block, so on a client each life entry keeps its phase and counters
            // here; only its revival kind changes.
            if (!IsClient)
            {
                foreach (CoopLife life in coopLives.Values)
                {
                    // Any non-zero phase is reset. Setting revivedDeaths to deaths leaves their
                    // difference at zero: for example, deaths 3 and revivedDeaths 2 both become 3.
                    if (life.phase != 0)
                    {
                        life.revivedDeaths = life.deaths;
                        life.reviveFloor = floor;
                        life.anchor = Vector2.zero;
                        life.anchorFloor = floor;
                        life.ghostSpeed = 0f;
                        life.progress = 0f;
                        // rescuer takes -1, the same value localRescueTarget is given at the end
                        // of this method.
                        life.rescuer = -1;
                        life.episodeTicks = 0f;
                        life.recoveryStart = 0f;
                        life.committedPublished = false;
                        // The phase is set only after every other field is cleared, so
                        // SetLifePhase sees a fully reset record.
                        SetLifePhase(life, 0, 8);
                    }
                }
            }
            // At most one of these restores runs: the downed path through RestoreCoopPlayer, or a
            // native restore for a primary player that is a ghost without being marked downed.
            if (localDowned)
            {
                RestoreCoopPlayer(true);
            }
            else if (GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null && GameManager.Instance.PrimaryPlayer.IsGhost)
            {
                PlayerController currentPlayer = GameManager.Instance.PrimaryPlayer;
                RestoreCoopPlayerNative(currentPlayer, false, false, false, true, Color.white, null);
            }
            localDownAnchor = Vector2.zero;
            localGhostSpeed = 0f;
            // When the player was downed, localLifePhase is not written here and keeps the value
            // that RestoreCoopPlayer left.
            if (!localDowned)
            {
                localLifePhase = 0;
            }
            localRecoveryStart = 0f;
            wipeHoldSeconds = 0f;
            coopLifeSendTimer = 0f;
            // Only the rescue channels are cleared; rescueSequences and the revision counters
            // survive the floor change and are zeroed only in ResetCoopSession.
            rescueChannels.Clear();
            localRescueTarget = -1;
        }

        /// <summary>
        /// Tears down all co-op state. Unlike the floor reset, it cancels any local clone and the
        /// sequential past queue first, and it empties coopLives rather than resetting its entries.
        /// </summary>
        private void ResetCoopSession()
        {
            CancelLocalClone();
            ResetSequentialPastQueue();
            coopSignals.Clear();
            ClearBossRevival();
            ClearChestRevival();
            ClearCookieRevival();
            SetCoopChestMode(false);
            ClearHeroSacrifice();
            ClearGunSoulReset();
            ClearGunSoulRecoveryWorld();
            ClearGhostShots(-1);
            // The received ghost-shot sequence returns to zero, so shot numbering starts again for
            // a new session.
            receivedGhostShotSequence = 0u;
            ClearGhostCorpses();
            ReleaseMinimapMarkers();
            ClearGhostExploration(null);
            ghostExploredRooms.Clear();
            ClearRevivalTraversalTrace();
            if (coopProtectedPlayer != null)
            {
                // Restore the protected player before rebuilding normal multiplayer.
                RestoreCoopPlayer(((BraveBehaviour)coopProtectedPlayer).healthHaver.IsDead);
            }
            else if (GameManager.HasInstance && GameManager.Instance.PrimaryPlayer != null
                     && GameManager.Instance.PrimaryPlayer.IsGhost)
            {
                // The body was hidden as a ghost rather than through coopProtectedPlayer;
                // restore the physical player explicitly.
                PlayerController currentPlayer = GameManager.Instance.PrimaryPlayer;
                RestoreCoopPlayerNative(currentPlayer, false, false, false, true, Color.white, null);
            }
            // These fields are cleared only after the restore above, which runs while
            // coopProtectedPlayer and localDowned still hold their old values.
            coopProtectedPlayerId = 0;
            localDowned = false;
            localDownAnchor = Vector2.zero;
            localGhostSpeed = 0f;
            localLifePhase = 0;
            localRecoveryStart = 0f;
            localCloneWaiting = false;
            clonePreparationPending = false;
            preparedCloneFloor = -1;
            // The chained assignment sets both teamCloneSlot and localCloneSlot to 0.
            teamCloneSlot = (localCloneSlot = 0);
            coopLives.Clear();
            gameOverRequested = false;
            victorySettlementRequested = false;
            suppressWipeDeathAnimation = false;
            wipeHoldSeconds = 0f;
            rescueChannels.Clear();
            rescueSequences.Clear();
            // The life revision, the received revision and the local rescue sequence all return to
            // 0, and hasCoopLifeRevision is cleared with them.
            coopLifeRevision = receivedCoopLifeRevision = localRescueSequence = 0u;
            hasCoopLifeRevision = false;
            localRescueTarget = -1;
            rescueSendTimer = coopLifeSendTimer = 0f;
            // The settlement reset runs last, after all life and rescue state is cleared.
            ResetSettlement();
        }

        /// <summary>
        /// Builds three stacked boxes above a screen point, totalling 58*scale in height: label,
        /// bar and hint. Example at scale 1, a 1920x1080 viewport at the origin, and point (100,
        /// 500): width 220, x = clamp(-10, 0, 1700) = 0, y = clamp(422, 0, 1022) = 422, giving
        /// label y 422, bar y 446 and hint y 454.
        /// </summary>
        private static void CoopHudRects(Vector2 screen, Rect pixels, float scale,
            out Rect label, out Rect progress, out Rect hint)
        {
            // Width shrinks to fit narrow pixel viewports.
            float width = Mathf.Min(220f * scale, pixels.width);
            // Camera pixel rects count y from the bottom while IMGUI counts from the top, so the
            // viewport's top edge is flipped to Screen.height - yMax.
            float top = Screen.height - pixels.yMax;
            float x = Mathf.Clamp(screen.x - width * 0.5f, pixels.x, pixels.xMax - width);
            // The Max keeps the upper bound at or above top, so the clamp cannot invert when the
            // viewport is shorter than the 58*scale block.
            float y = Mathf.Clamp(screen.y - 78f * scale, top,
                Mathf.Max(top, Screen.height - pixels.yMin - 58f * scale));
            label = new Rect(x, y, width, 22f * scale);
            progress = new Rect(x, y + 24f * scale, width, 4f * scale);
            hint = new Rect(x, y + 32f * scale, width, 26f * scale);
        }

        private void DrawCoopLife()
        {
            GameManager instance = GameManager.Instance;
            // Nothing is drawn without a started session, in the foyer, while a level loads, or
            // without a main camera controller.
            if (!sessionStarted || instance == null || instance.IsFoyer || instance.IsLoadingLevel || instance.MainCameraController == null)
            {
                return;
            }
            float scale = HudScale();
            // The local player gets a bottom tip while in ghost state; teammate markers are drawn
            // separately below.
            if (instance.PrimaryPlayer != null && instance.PrimaryPlayer.IsGhost)
            {
                UiSkin.DrawTip(new Rect(12f * scale, Screen.height - 44f * scale, Screen.width - 24f * scale, 30f * scale),
                    MenuText("Ghost state: items and Blanks disabled; wait for a teammate to revive you",
                    "幽灵状态：不能使用道具与 Blank，等待队友救援"), Mathf.Max(12,
                    Mathf.RoundToInt(12f * scale)));
            }
            // A marker is drawn for a life only when it is downed, has an anchor, and that anchor
            // projects onto the HUD.
            foreach (KeyValuePair<int, CoopLife> pair in coopLives)
            {
                Vector2 worldPosition;
                if (pair.Value.downed && TryCoopAnchor(pair.Key, out worldPosition))
                {
                    Camera camera = instance.MainCameraController.Camera;
                    Vector2 screenPosition;
                    if (WorldToHud(camera, worldPosition, out screenPosition))
                    {
                        // Keep the marker, label and rescue bar inside the camera's pixel rect.
                        Rect pixels = camera.pixelRect;
                        // Points outside the viewport are skipped outright; CoopHudRects only
                        // clamps boxes for points that pass this test.
                        if (screenPosition.x < pixels.x || screenPosition.x > pixels.xMax || screenPosition.y < Screen.height - pixels.yMax
                            || screenPosition.y > Screen.height - pixels.yMin) continue;
                        Rect label; Rect progress; Rect hint;
                        CoopHudRects(screenPosition, pixels, scale, out label, out progress, out hint);
                        UiSkin.DrawTip(label, FitHudLabel(DisplayName(pair.Key)) + MenuText(" DOWN", " 倒地"),
                            Mathf.Max(12, Mathf.RoundToInt(12f * scale)));
                        Color originalColor = GUI.color;
                        // Reuse one white texture instead of allocating GUI textures every frame.
                        GUI.color = new Color(CompanionStateInterval, CompanionStateInterval, CompanionStateInterval);
                        GUI.DrawTexture(progress, Texture2D.whiteTexture);
                        GUI.color = new Color(0.25f, 0.8f, 0.4f);
                        // Rescue progress fills over 3 units: a progress of 1.5 gives a half-width
                        // bar, and 3 or more gives a full one.
                        progress.width *= Mathf.Clamp01(pair.Value.progress / 3f);
                        GUI.DrawTexture(progress, Texture2D.whiteTexture);
                        // GUI.color is restored so later IMGUI drawing this frame is not tinted.
                        GUI.color = originalColor;
                    }
                }
            }
            // Life phase 5 draws a short fading screen border.
            if (localLifePhase == 5)
            {
                // The fade runs from 1 at localRecoveryStart to 0 after 0.75 unscaled seconds. For
                // example, 0.375 s later it is 0.5, giving an alpha of 0.125.
                float fade = Mathf.Clamp01(1f - (Time.unscaledTime - localRecoveryStart) / 0.75f);
                Color old = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, 0.25f * fade);
                // Four strips 6*scale thick are drawn: top, bottom, left and right.
                GUI.DrawTexture(new Rect(0f, 0f, Screen.width, 6f * scale), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(0f, Screen.height - 6f * scale, Screen.width, 6f * scale),
                    Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(0f, 0f, 6f * scale, Screen.height), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(Screen.width - 6f * scale, 0f, 6f * scale, Screen.height),
                    Texture2D.whiteTexture);
                GUI.color = old;
            }
        }

        /// <summary>
        /// Converts a layout scale measured against the virtual GUI height into real screen pixels.
        /// Example: layoutScale 1, virtual height 1080 and screen height 2160 give 2. A zero,
        /// negative or NaN virtual height returns 0, because !(x &gt; 0) is true for NaN.
        /// </summary>
        internal static float LobbyScreenScale(float layoutScale, float virtualHeight, float screenHeight)
        {
            if (!(virtualHeight > 0f)) return 0f;
            return layoutScale * screenHeight / virtualHeight;
        }

        internal static float LobbyTextScale(float pixels, int fontSize,
            float screenPixelsPerUnit)
        {
            // fontSize is floored at 1 to avoid division by zero. For example, 16 pixels at font
            // size 32 request 0.5.
            float requested = pixels / Mathf.Max(1, fontSize);
            if (!(screenPixelsPerUnit > 0f)) return requested;
            // With a positive pixels-per-unit the result never drops below one screen pixel: at 4
            // per unit the floor is 0.25, so 0.5 stays; at 1 per unit the result becomes 1.
            return Mathf.Max(requested, 1f / screenPixelsPerUnit);
        }

        // The top action row is floored so its 30px height maps to at least one effective pixel
        // per unit, clamped between 22 and 44.
        internal static float LobbyTopActionY(float screenScale)
        {
            // A non-positive scale would divide by zero or go negative, so it falls back to the
            // lower bound.
            if (screenScale <= 0f) return 22f;
            // Examples: scale 1 gives 30; scale 0.5 gives 60, capped to 44; scale 2 gives 15,
            // raised to 22.
            return Mathf.Min(44f, Mathf.Max(22f, 30f / screenScale));
        }

        // Fits the badge into the free strip left of the right-hand panel.
        internal static Rect LobbyBadgeSlot(float designWidth, float designHeight, float screenScale)
        {
            // The right panel starts 336 units from the right edge, and the slot spans x 506 up to
            // it. For example, a width of 1280 gives 944 - 506 = 438; a width of 800 would give a
            // negative width, so it is clamped to 0.
            float rightPanel = designWidth - 336f;
            return new Rect(506f * screenScale, (designHeight - 86f) * screenScale,
                Mathf.Max(0f, rightPanel - 506f) * screenScale, 86f * screenScale);
        }

        private bool SteamBoardActive()
        {
            // True only on the main-menu foyer, in the Steam view, with the team room open.
            return Foyer.DoMainMenu && networkMenuView == NetworkMenuView.Steam && TeamRoomOpen();
        }

        private void EnsureSteamBoardControls()
        {
            // A null networkMenu returns before the flag is set, so a later call can still build
            // the controls.
            if (steamBoardControlsBuilt || networkMenu == null)
            {
                return;
            }
            // The flag is set before building, so this method builds each control once per flag
            // lifetime.
            steamBoardControlsBuilt = true;
            teamRoomNotice = CreateNetworkMenuLabel("EtgmTeamNotice", 0f, 60f);
            teamRoomNotice.IsVisible = false;
            // Copies the room ID, the client's address, or the host's LAN address:port.
            networkSteamCopyButton = CreateNetworkMenuButton("EtgmSteamCopy", 224f, delegate (dfControl _, dfMouseEventArgs __)
            {
                if (networkMenuView != NetworkMenuView.Steam || !TeamRoomOpen())
                {
                    return;
                }
                ScanFoyerLanAddresses();
                // Picks, in order: the Steam lobby ID; for a client, the typed address; for a
                // host, the selected LAN address with boundPort. An empty string skips both the
                // copy and the feedback.
                string value = SteamHasLobby ? steamLobby.CurrentLobbyId
                    : IsClient ? ipField
                    : foyerLanAddresses.Count > 0 ? foyerLanAddresses[foyerLanIndex] + ":" + boundPort : "";
                if (value.Length > 0 && ClipboardBridge.SetText(value))
                {
                    // The feedback window lasts 2 unscaled seconds; TickSteamBoardPage shows the
                    // copied label while it is open.
                    steamBoardCopyFeedbackUntil = Time.unscaledTime + 2f;
                }
            });
            // Copies only the LAN address. It starts hidden, and TickSteamBoardPage shows it only
            // for a host lobby on UDP.
            networkLanCopyButton = CreateNetworkMenuButton("EtgmLanCopy", 224f, delegate (dfControl _, dfMouseEventArgs __)
            {
                if (networkMenuView != NetworkMenuView.Steam || !TeamRoomOpen())
                {
                    return;
                }
                ScanFoyerLanAddresses();
                string value = foyerLanAddresses.Count > 0 ? foyerLanAddresses[foyerLanIndex] + ":" + boundPort : "";
                if (value.Length > 0 && ClipboardBridge.SetText(value))
                {
                    lanCopyFeedbackUntil = Time.unscaledTime + 2f;
                }
            });
            networkLanCopyButton.IsVisible = false;
            networkLanSwitchButton = CreateNetworkMenuButton("EtgmLanSwitch", 224f, delegate (dfControl _, dfMouseEventArgs __)
            {
                if (networkMenuView != NetworkMenuView.Steam || !TeamRoomOpen())
                {
                    return;
                }
                ScanFoyerLanAddresses();
                // With zero or one address there is nothing to switch to, so the click does
                // nothing.
                if (foyerLanAddresses.Count > 1)
                {
                    // The index wraps around: with 3 addresses, index 2 goes to 0. LAN copy
                    // feedback is cleared so the label does not claim the new address was copied.
                    foyerLanIndex = (foyerLanIndex + 1) % foyerLanAddresses.Count;
                    lanCopyFeedbackUntil = 0f;
                }
            });
            networkLanSwitchButton.IsVisible = false;
            // The mid-run join button has its own null guard, so calling it here also covers views
            // where it was already created.
            EnsureMidRunJoinButton();
            // Each of the eight arrays holds 4 slots and is indexed by slot number in the loop
            // below.
            steamBoardSlotBg = new dfTextureSprite[4];
            steamBoardSlotIcon = new dfTextureSprite[4];
            steamBoardSlotName = new dfLabel[4];
            steamBoardSlotRole = new dfLabel[4];
            steamBoardCards = new LobbyFrame[4];
            steamBoardSlotStrip = new dfTextureSprite[4];
            steamBoardChipBg = new dfTextureSprite[4];
            steamBoardChipText = new dfLabel[4];
            // Each slot gets a card, strip, chip, icon, name and role; all start hidden.
            for (int i = 0; i < 4; i++)
            {
                LobbyFrame card = LobbyMakeFrame(networkMenu, "EtgmBoardCard" + i,
                    UiTheme.Border, UiTheme.SurfaceRaised, true);
                LobbyShowFrame(card, false);
                steamBoardCards[i] = card;
                // The slot background is the card's own fill sprite, so hiding steamBoardSlotBg
                // hides part of the same card.
                steamBoardSlotBg[i] = card.Fill;
                dfTextureSprite strip = LobbyImage(networkMenu, "EtgmBoardSlotStrip" + i,
                    Texture2D.whiteTexture, UiTheme.Border);
                strip.IsVisible = false;
                steamBoardSlotStrip[i] = strip;
                dfTextureSprite chipBackground = LobbyImage(networkMenu, "EtgmBoardSlotChipBg" + i,
                    Texture2D.whiteTexture, UiTheme.Sky);
                chipBackground.IsVisible = false;
                steamBoardChipBg[i] = chipBackground;
                dfLabel chip = CreateNetworkMenuLabel("EtgmBoardSlotChip" + i, 0f, 22f);
                chip.WordWrap = false;
                chip.TextAlignment = TextAlignment.Center;
                chip.VerticalAlignment = dfVerticalAlignment.Middle;
                chip.IsVisible = false;
                steamBoardChipText[i] = chip;
                dfTextureSprite icon = networkMenu.AddControl<dfTextureSprite>();
                icon.name = "EtgmBoardSlotIcon" + i;
                icon.IsInteractive = icon.CanFocus = false;
                icon.IsVisible = false;
                icon.Size = new Vector2(20f, 20f);
                steamBoardSlotIcon[i] = icon;
                dfLabel name = CreateNetworkMenuLabel("EtgmBoardSlotName" + i, 0f, 24f);
                name.WordWrap = false;
                name.TextAlignment = TextAlignment.Center;
                name.VerticalAlignment = dfVerticalAlignment.Middle;
                name.IsVisible = false;
                steamBoardSlotName[i] = name;
                dfLabel role = CreateNetworkMenuLabel("EtgmBoardSlotRole" + i, 0f, 22f);
                role.WordWrap = false;
                role.IsVisible = false;
                steamBoardSlotRole[i] = role;
            }
        }

        /// <summary>
        /// Built once, guarded by its null check. The click toggles mid-run join from the team-room
        /// board or from the SteamCreate and Choose views, and does nothing elsewhere.
        /// </summary>
        private void EnsureMidRunJoinButton()
        {
            if (networkMidRunJoinButton != null || networkMenu == null)
            {
                return;
            }
            networkMidRunJoinButton = CreateNetworkMenuButton("EtgmMidRunJoin", 112f, delegate (dfControl _, dfMouseEventArgs __)
            {
                bool teamRow = networkMenuView == NetworkMenuView.Steam && TeamRoomOpen();
                bool hostCreate = networkMenuView == NetworkMenuView.SteamCreate || networkMenuView == NetworkMenuView.Choose;
                if (!teamRow && !hostCreate)
                {
                    return;
                }
                ToggleAllowMidRunJoin();
            });
            networkMidRunJoinButton.Text = MenuText("MID-RUN JOIN", "允许中途加入");
            networkMidRunJoinButton.IsVisible = false;
        }

        /// <summary>
        /// Every array and element is checked for null, because this can run before
        /// EnsureSteamBoardControls has built anything.
        /// </summary>
        private void HideSteamBoardControls()
        {
            if (teamRoomNotice != null)
            {
                teamRoomNotice.IsVisible = false;
            }
            // The mid-run join button stays visible in the SteamCreate and Choose views, where its
            // click handler also works.
            if (networkMidRunJoinButton != null && networkMenuView != NetworkMenuView.SteamCreate
                && networkMenuView != NetworkMenuView.Choose)
            {
                networkMidRunJoinButton.IsVisible = false;
            }
            if (networkLanCopyButton != null)
            {
                networkLanCopyButton.IsVisible = false;
            }
            if (networkLanSwitchButton != null)
            {
                networkLanSwitchButton.IsVisible = false;
            }
            steamBoardUsingFallback = false;
            if (steamBoardSlotBg != null)
            {
                for (int i = 0; i < steamBoardSlotBg.Length; i++)
                {
                    if (steamBoardSlotBg[i] != null)
                    {
                        steamBoardSlotBg[i].IsVisible = false;
                    }
                }
            }
            if (steamBoardCards != null)
            {
                foreach (LobbyFrame card in steamBoardCards)
                {
                    LobbyShowFrame(card, false);
                }
            }
            if (steamBoardSlotStrip != null)
            {
                foreach (dfTextureSprite strip in steamBoardSlotStrip)
                {
                    if (strip != null)
                    {
                        strip.IsVisible = false;
                    }
                }
            }
            if (steamBoardChipBg != null)
            {
                foreach (dfTextureSprite chipBackground in steamBoardChipBg)
                {
                    if (chipBackground != null)
                    {
                        chipBackground.IsVisible = false;
                    }
                }
            }
            if (steamBoardChipText != null)
            {
                foreach (dfLabel chip in steamBoardChipText)
                {
                    if (chip != null)
                    {
                        chip.IsVisible = false;
                    }
                }
            }
            if (steamBoardSlotName != null)
            {
                for (int i = 0; i < steamBoardSlotName.Length; i++)
                {
                    if (steamBoardSlotName[i] != null)
                    {
                        steamBoardSlotName[i].IsVisible = false;
                    }
                }
            }
            if (steamBoardSlotIcon != null)
            {
                foreach (dfTextureSprite icon in steamBoardSlotIcon)
                {
                    if (icon != null)
                    {
                        icon.IsVisible = false;
                    }
                }
            }
            if (steamBoardSlotRole != null)
            {
                foreach (dfLabel role in steamBoardSlotRole)
                {
                    if (role != null)
                    {
                        role.IsVisible = false;
                    }
                }
            }
            if (networkSteamMembers != null)
            {
                networkSteamMembers.IsVisible = false;
            }
        }

        private void TickSteamBoardPage()
        {
            // The two guards match the checks in the button handlers, so the board is refreshed
            // only while they would respond.
            if (networkMenuView != NetworkMenuView.Steam)
            {
                return;
            }
            if (!TeamRoomOpen())
            {
                return;
            }
            // Controls are built lazily on the first tick that passes the guards.
            EnsureSteamBoardControls();
            // Only a host-side lobby on the UDP transport offers LAN copy/switch.
            bool usableLan = !IsClient && SteamHasLobby && UsesUdpTransport;
            if (networkSteamCopyButton != null)
            {
                // The label reads as copied while the feedback window is open, then shows the
                // room-ID or address wording again.
                networkSteamCopyButton.Text = Time.unscaledTime < steamBoardCopyFeedbackUntil
                    ? MenuText("COPIED", "已复制 ✓")
                    : SteamHasLobby ? MenuText("COPY ROOM ID", "复制房间号") : MenuText("COPY ADDRESS", "复制连接地址");
            }
            if (networkLanCopyButton != null)
            {
                networkLanCopyButton.IsVisible = usableLan;
                networkLanCopyButton.IsEnabled = usableLan;
                networkLanCopyButton.Text = Time.unscaledTime < lanCopyFeedbackUntil
                    ? MenuText("LAN COPIED", "已复制 IP ✓") : MenuText("COPY LAN IP", "复制局域网地址");
            }
            if (networkLanSwitchButton != null)
            {
                // LAN addresses are scanned once here, when foyerLanScanned is false; the click
                // handlers rescan on each press.
                if (usableLan && !foyerLanScanned)
                {
                    ScanFoyerLanAddresses();
                }
                bool switchUsable = usableLan && foyerLanAddresses.Count > 1;
                networkLanSwitchButton.IsVisible = switchUsable;
                networkLanSwitchButton.IsEnabled = switchUsable;
                // Shows a 1-based index over a count floored at 1: index 0 with no addresses reads
                // (1/1).
                networkLanSwitchButton.Text = MenuText("SWITCH NIC (", "切换网卡 (")
                    + (foyerLanIndex + 1) + "/" + Mathf.Max(1, foyerLanAddresses.Count) + ")";
            }
            if (networkMidRunJoinButton != null)
            {
                // Shown on the host side, but it can only be pressed until team entry is
                // committed.
                bool hostSide = !IsClient && (hosting || SteamIsHostSide());
                networkMidRunJoinButton.IsVisible = hostSide;
                networkMidRunJoinButton.IsEnabled = hostSide && !teamEntryCommitted;
                networkMidRunJoinButton.Text = MenuText("MID-RUN JOIN", "允许中途加入");
            }
            if (networkSteamStatus != null)
            {
                networkSteamStatus.Text = BoardSubtitle();
            }
            teamRoomNotice.Text = TeamRoomNoticeText();
            // The notice shows only when TeamRoomNoticeText returns non-empty text.
            teamRoomNotice.IsVisible = teamRoomNotice.Text.Length > 0;
            // Debug fake joins are adjusted with F7/F8 only while the debug option is enabled.
            if (cfgDebugFakeJoin != null && cfgDebugFakeJoin.Value)
            {
                if (Input.GetKeyDown(KeyCode.F7))
                {
                    // The fake join count stays in the range 0 to 3, and turning the debug option
                    // off resets it to 0.
                    steamBoardFakeCount = Mathf.Min(3, steamBoardFakeCount + 1);
                }
                if (Input.GetKeyDown(KeyCode.F8))
                {
                    steamBoardFakeCount = Mathf.Max(0, steamBoardFakeCount - 1);
                }
            }
            else
            {
                steamBoardFakeCount = 0;
            }
            if (networkSteamStartButton != null)
            {
                bool hostStart = hosting && !IsClient;
                networkSteamStartButton.Text = hostStart ? MenuText("START GAME", "开始游戏") : MenuText("WAITING FOR THE HOST TO START", "等待主机开始游戏…");
                // Start needs a host that is not a client, no committed team entry, and clear
                // lobby admissions.
                networkSteamStartButton.IsEnabled = hostStart && !teamEntryCommitted && LobbyAdmissionsClear();
            }
            // Without a Steam lobby this button switches the LAN IP instead of inviting. It is
            // enabled with a lobby or more than one address, and hidden for a client with no Steam
            // lobby.
            networkSteamHostButton.Text = SteamHasLobby ? MenuText("INVITE FRIENDS", "邀请好友") : MenuText("SWITCH LAN IP", "切换局域网地址");
            bool inviteUsable = SteamHasLobby || foyerLanAddresses.Count > 1;
            networkSteamHostButton.IsEnabled = inviteUsable;
            networkSteamHostButton.IsVisible = SteamHasLobby || !IsClient;
            // While the leave-confirm window is open the button asks for confirmation; otherwise
            // the host sees disband and everyone else sees leave.
            networkSteamJoinButton.Text = Time.unscaledTime < teamLeaveConfirmUntil
                ? MenuText("CONFIRM LEAVE", "确认退出") : hosting && !IsClient ? MenuText("DISBAND TEAM", "解散队伍") : MenuText("LEAVE TEAM", "离开队伍");
            if (networkSteamPublicButton != null)
            {
                networkSteamPublicButton.Text = steamRoomVisibility == SteamRoomVisibility.Public
                    ? MenuText("[x] PUBLIC", "[√] 公开") : MenuText("[ ] PUBLIC", "[ ] 公开");
                // Public visibility also needs the sockets backend; friends-only needs only
                // SteamVisibilityChangeAvailable.
                networkSteamPublicButton.IsEnabled = SteamVisibilityChangeAvailable()
                    && SelectedSteamBackendKind() == SteamBackendKind.Sockets;
            }
            if (networkSteamFriendsButton != null)
            {
                networkSteamFriendsButton.Text = steamRoomVisibility == SteamRoomVisibility.Friends
                    ? MenuText("[x] FRIENDS ONLY", "[√] 仅好友可见") : MenuText("[ ] FRIENDS ONLY", "[ ] 仅好友可见");
                networkSteamFriendsButton.IsEnabled = SteamVisibilityChangeAvailable();
            }
            // Slots are updated last, after the fake join count for this tick is settled.
            UpdateSteamBoardSlots();
        }

        /// <summary>
        /// Positions are given in design units and scaled by layoutScale, so the design size is the
        /// GUI size divided by that scale. It uses the same guards as TickSteamBoardPage.
        /// </summary>
        private void LayoutSteamBoard()
        {
            if (networkMenu == null || networkMenuView != NetworkMenuView.Steam || !TeamRoomOpen())
            {
                return;
            }
            // Without a GUI manager the panel design size is used, which gives a layout scale
            // based on the design dimensions.
            Vector2 guiSize = networkMenu.GUIManager == null
                ? new Vector2(PanelDesignWidth, PanelDesignHeight) : networkMenu.GUIManager.GetScreenSize();
            float layoutScale = PanelLayoutScale(guiSize);
            float designWidth = guiSize.x / layoutScale;
            float designHeight = guiSize.y / layoutScale;
            // The left area ends 350 units from the right edge, where the divider is drawn below.
            float rightWidth = designWidth - 350f;
            bool usableLan = !IsClient && SteamHasLobby && UsesUdpTransport;
            LobbyPlace(networkSteamPublicButton, 36f, 112f, 168f, 48f, layoutScale);
            LobbyPlace(networkSteamFriendsButton, 216f, 112f, 216f, 48f, layoutScale);
            if (networkMidRunJoinButton != null && networkMidRunJoinButton.IsVisible)
            {
                // With a Steam lobby the public and friends toggles fill x 36 to 432, so this
                // button moves to 448; otherwise it takes x 36.
                float x = SteamHasLobby ? 448f : 36f;
                LobbyPlace(networkMidRunJoinButton, x, 112f, 236f, 48f, layoutScale);
                LobbyButtonIcon(networkMidRunJoinButton, allowMidRunJoin ? "browser_check_on" : "browser_check_off", true, false);
            }
            if (usableLan && networkLanSwitchButton != null && networkLanSwitchButton.IsVisible)
            {
                LobbyPlace(networkLanSwitchButton, 696f, 112f, 180f, 48f, layoutScale);
                LobbyButtonIcon(networkLanSwitchButton, "icon_ip", false, false);
            }
            // The bottom row holds three narrower buttons when LAN copy applies, and two wider
            // ones otherwise.
            if (usableLan && networkLanCopyButton != null)
            {
                LobbyPlace(networkSteamCopyButton, 36f, designHeight - 66f, 184f, 48f, layoutScale);
                LobbyPlace(networkLanCopyButton, 232f, designHeight - 66f, 208f, 48f, layoutScale);
                LobbyPlace(networkSteamHostButton, 452f, designHeight - 66f, 180f, 48f, layoutScale);
                LobbyButtonIcon(networkLanCopyButton, "icon_ip", false, false);
            }
            else
            {
                LobbyPlace(networkSteamCopyButton, 36f, designHeight - 66f, 190f, 48f, layoutScale);
                LobbyPlace(networkSteamHostButton, 244f, designHeight - 66f, 250f, 48f, layoutScale);
            }
            LobbyPlace(networkSteamStartButton, designWidth - 324f, designHeight - 66f,
                288f, 48f, layoutScale);
            // The leave button's y comes from the real screen scale, so its 44-unit row stays at
            // least one screen pixel per unit.
            LobbyPlace(networkSteamJoinButton, designWidth - 366f,
                LobbyTopActionY(LobbyScreenScale(layoutScale, guiSize.y, Screen.height)), 220f, 44f, layoutScale);
            networkSteamBrowseButton.IsVisible = false;
            LobbyPlace(networkSteamStatus, 36f, designHeight - 120f, rightWidth - 72f, 32f, layoutScale);
            LobbyLabelStyle(networkSteamStatus, 16f);
            LobbyPlace(teamRoomNotice, 36f, designHeight - 186f, rightWidth - 72f, 60f, layoutScale);
            LobbyLabelStyle(teamRoomNotice, 16f);
            teamRoomNotice.WordWrap = true;
            teamRoomNotice.Color = LobbyCoral;
            LobbyButtonIcon(networkSteamCopyButton, "icon_copy", false, false);
            LobbyButtonIcon(networkSteamHostButton, SteamHasLobby ? "icon_invite" : "icon_ip", false, false);
            LobbyButtonIcon(networkSteamJoinButton, "icon_exit", false, false);
            // When this runs after TickSteamBoardPage, these plain labels replace the bracketed
            // ones set there, and the checkbox icons show the state instead.
            networkSteamPublicButton.Text = MenuText("PUBLIC", "公开");
            networkSteamFriendsButton.Text = MenuText("FRIENDS ONLY", "仅好友可见");
            LobbyButtonIcon(networkSteamPublicButton, steamRoomVisibility == SteamRoomVisibility.Public
                ? "browser_check_on" : "browser_check_off", true, false);
            LobbyButtonIcon(networkSteamFriendsButton, steamRoomVisibility == SteamRoomVisibility.Friends
                ? "browser_check_on" : "browser_check_off", true, false);
            // The gate is 288 wide at x rightWidth/2 - 144, which centres it in the left area; the
            // caption at 368 wide is centred the same way.
            LobbyPlace(menuGate, rightWidth / 2f - 144f, 200f, 288f, 288f, layoutScale);
            LobbyPlace(menuGateCaption, rightWidth / 2f - 184f, 490f, 368f, 38f, layoutScale);
            // The divider is 1 unit wide at rightWidth and runs from y 112 to 112 units above the
            // bottom.
            LobbyPlace(menuDivider, designWidth - 350f, 112f, 1f, designHeight - 224f, layoutScale);
            if (networkSteamMembers != null)
            {
                networkSteamMembers.IsVisible = false;
            }
        }
    }
}
