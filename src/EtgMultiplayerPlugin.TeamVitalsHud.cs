/*
 * Coordinates host checkpoint recovery, the team vitals HUD and replication of Monster Hunt
 * progress for the multiplayer plugin. TickHostCheckpoints is the recovery entry point: it
 * advances the checkpoint barrier, host continuation and restore transfers, then the client's own
 * resume, and on the host it writes a pending checkpoint to disk once the live floor matches it.
 * The IMGUI drawing methods place a per-slot name, ping, health and armor stack below the native
 * heart and armor column, which they measure through the native UI controls, and they show
 * checkpoint banners. Hunt progress flows from Harmony postfixes on the host into per-peer
 * packets, which clients apply once per event id and acknowledge, and the acks clear the host's
 * pending table.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Client side of resuming from a host checkpoint, run as a chain of gates that return
        /// early until each is met: the checkpoint has arrived, a character is chosen, the floor is
        /// loaded and followed, the layout hash matches, the rat maze baseline applies, and our own
        /// co-op life is present. Only after all of these does it send the recovery handshake.
        /// </summary>
        private void TickClientHostContinuation(float dt)
        {
            // Stays idle while recovery completion or a native checkpoint restore is running, so
            // the two do not act on the same state at once.
            if (clientRecoveryCompletionActive || activeCheckpointNativeRestore != null) return;
            // Slot 0 returns here, and it is also the slot FindAbsentHostSeat never offers for
            // release.
            if (!IsClient || !clientHostResumeRequired || !sessionStarted || mySlot == 0) return;
            // Runs on every gated tick before any wait branch, so it also runs while the
            // checkpoint is still arriving.
            ProtectForRecovery();
            if (clientHostCheckpoint == null)
            {
                // One shared timer throttles the three wait diagnostics to one log line every 2
                // seconds, whichever wait is current.
                clientHostResumeDiagTimer -= dt;
                if (clientHostResumeDiagTimer <= 0f) { clientHostResumeDiagTimer = 2f; LogBoth("HOST-RESUME-DIAG waiting-for-checkpoint required=" + clientHostResumeRequired + " prepared=" + clientHostResumePrepared + " applied=" + clientHostResumeApplied + " epoch=" + sessionEpoch + " myFloor=" + myFloor + " lastFollowed=" + lastFollowedFloor + " loading=" + (clientLoadingFloor != null) + " transferGap=" + (clientHostTransfer == Guid.Empty)); }
                return;
            }
            // The flag takes SelectCheckpointCharacter's result, so a false result leaves it unset
            // and the selection is tried again on the next tick.
            if (GameManager.HasInstance && GameManager.Instance.PrimaryPlayer == null && !clientHostSelectingCharacter)
                clientHostSelectingCharacter = SelectCheckpointCharacter(
                    clientHostCheckpoint.players[mySlot].inventory.character);
            // The floor counts as ready only when preparation is done, no floor is loading, the
            // followed floor equals myFloor and the native floor reports ready.
            if (!clientHostResumePrepared || clientLoadingFloor != null || lastFollowedFloor != myFloor || !NativeFloorReady(currentFloorDescriptor))
            {
                clientHostResumeDiagTimer -= dt;
                // The breakdown describes the loading descriptor when one exists, otherwise the
                // current one.
                if (clientHostResumeDiagTimer <= 0f) { clientHostResumeDiagTimer = 2f; LogBoth("HOST-RESUME-DIAG waiting-for-floor prepared=" + clientHostResumePrepared + " loading=" + (clientLoadingFloor != null) + " lastFollowed=" + lastFollowedFloor + " myFloor=" + myFloor + " floorReady=" + NativeFloorReady(currentFloorDescriptor) + " descriptor=" + (currentFloorDescriptor == null ? "none" : currentFloorDescriptor.generation + "/" + currentFloorDescriptor.scene) + " [" + NativeFloorReadyBreakdown(clientLoadingFloor ?? currentFloorDescriptor) + "]"); }
                return;
            }
            // Compares against the layout hash the host stored when it published, in
            // TickHostCheckpoints. A mismatch records an error and returns without clearing any
            // resume flags here.
            if (CheckpointLayoutHash() != clientHostCheckpoint.layout)
            {
                SetRecoveryError("The restored floor layout does not match the host checkpoint.");
                return;
            }
            checkpointGenerationContext = null;
            // The baseline is reset only on the first pass, because Applied is set on the next
            // line. Later ticks retry ApplyRatMazeBaseline without resetting it again.
            if (!clientHostResumeApplied) ResetRatMazeRecoveryBaseline();
            clientHostResumeApplied = true;
            // A false result stops here, and the apply is retried on the next tick.
            if (!ApplyRatMazeBaseline()) return;
            CoopLife life;
            // When TryGetValue fails, life is null, which is why the diagnostic below checks for
            // null before reading identity.
            if (!coopLives.TryGetValue(mySlot, out life) || life.identity != participantId)
            {
                clientHostResumeDiagTimer -= dt;
                if (clientHostResumeDiagTimer <= 0f) { clientHostResumeDiagTimer = 2f; LogBoth("HOST-RESUME-DIAG waiting-for-own-coop-life have=" + (life != null) + " identityMatch=" + (life != null && life.identity == participantId) + " slot=" + mySlot); }
                return;
            }
            // The first handshake goes out as soon as the timer is at or below zero. After that it
            // repeats every 0.3 s for as long as this method keeps reaching this point.
            recoveryHandshakeTimer -= dt;
            if (recoveryHandshakeTimer <= 0f)
            {
                recoveryHandshakeTimer = 0.3f; SendClientRecoveryHandshake();
            }
        }
        /// <summary>
        /// Returns every client-resume field to its idle value, including the completed epoch,
        /// which goes back to 0. It also drops any received checkpoint, receiver and transfer id.
        /// </summary>
        private void ResetClientHostContinuation()
        {
            clientRecoveryHandshake = null;
            clientHostResumeRequired = clientHostResumePrepared = clientHostResumeApplied = clientHostSelectingCharacter = false;
            clientHostCheckpoint = null; clientHostReceiver = null;
            clientHostTransfer = Guid.Empty;
            clientHostResumeCompletedEpoch = 0;
            checkpointGenerationContext = null;
        }

        /// <summary>
        /// Order matters: barrier, host continuation and transfers run before the client
        /// continuation, and all four run on both roles with their own internal checks. Only the
        /// publish step below is host-only.
        /// </summary>
        private void TickHostCheckpoints(float dt)
        {
            if (!recoveryRuntimeEnabled) return;
            TickCheckpointBarrier();
            TickHostContinuation();
            TickHostRestoreTransfers();
            TickClientHostContinuation(dt);
            if (IsClient || !hosting || !sessionStarted) return;
            // Once settlement is final, no new checkpoint is published, and a published checkpoint
            // from the current epoch is ended.
            if (settlementFinalized)
            {
                pendingHostCheckpoint = null;
                if (availableHostCheckpoint != null && availableHostCheckpoint.epoch == sessionEpoch)
                    EndHostCheckpoint();
                return;
            }
            // Publishes only a checkpoint taken in this epoch for the floor generation now loaded,
            // once the live level is ready and any retry delay has passed. For example, a failure
            // at t=100 blocks publishing until t=105.
            if (pendingHostCheckpoint == null || pendingHostCheckpoint.epoch != sessionEpoch ||
                currentFloorDescriptor == null || pendingHostCheckpoint.floor.generation != hostFloorCounter ||
                !CheckpointLayoutReady(currentFloorDescriptor) || Time.unscaledTime < hostCheckpointRetry)
                return;
            try
            {
                // The layout hash is captured at publish time; clients compare their restored
                // floor against it.
                pendingHostCheckpoint.layout = CheckpointLayoutHash();
                // The file is written first, and pending is promoted to available only if the
                // write succeeds. On an exception, pending stays queued and the earlier available
                // checkpoint is kept, which matches the "previous save kept" banner.
                WriteRecoveryFile(hostCheckpointPath, 1, EncodeHostCheckpoint(pendingHostCheckpoint, null));
                availableHostCheckpoint = pendingHostCheckpoint;
                pendingHostCheckpoint = null; hostCheckpointWrites++; hostCheckpointError = "";
                // Opens the 4-second window in which DrawHostCheckpointNotice shows the saved or
                // failed banner on the host.
                hostCheckpointNoticeUntil = Time.unscaledTime + 4f;
                LogBoth("Complete host checkpoint published: floor=" + hostFloorCounter + " players=" + availableHostCheckpoint.players.Count + " layout=" + availableHostCheckpoint.layout);
            }
            catch (Exception e) { hostCheckpointRetry = Time.unscaledTime + 5f; SetHostCheckpointError("Cannot publish host checkpoint: " + e.Message); }
        }

        /// <summary>
        /// Ready means a dungeon with data and a primary player exists, outside the foyer, level
        /// loading and generation, and the last loaded level's scene name equals the descriptor's
        /// scene.
        /// </summary>
        private static bool CheckpointLayoutReady(FloorDescriptor floor)
        {
            if (!GameManager.HasInstance) return false;
            GameManager g = GameManager.Instance; GameLevelDefinition level = g.GetLastLoadedLevelDefinition();
            return floor != null && !g.IsFoyer && !g.IsLoadingLevel && !Dungeonator.Dungeon.IsGenerating && g.Dungeon != null && g.Dungeon.data != null && g.PrimaryPlayer != null && level != null && level.dungeonSceneName == floor.scene;
        }

        /// <summary>
        /// A seat counts as absent only on a started host session, for slots 1 to 3, when no
        /// connected peer holds it and a participant record for that slot still needs host resume
        /// with a non-empty id that is not our own.
        /// </summary>
        private Peer FindAbsentHostSeat(int slot)
        {
            if (!hosting || IsClient || !sessionStarted || slot < 1 || slot > 3) return null;
            // Any live peer in the slot means the seat is occupied, so it is not offered for
            // release.
            foreach (Peer x in peers.Values) if (x.assignedSlot == slot) return null;
            foreach (Peer x in participants.Values)
                if (x.assignedSlot == slot && x.hostResumeRequired && x.participantId != Guid.Empty && x.participantId != participantId)
                    return x;
            return null;
        }

        /// <summary>
        /// Returns false when the seat is not absent. Otherwise it releases the seat, then either
        /// clears a reconnect wait on this slot or bumps rosterRevision directly, and broadcasts
        /// the roster.
        /// </summary>
        private bool ReleaseAbsentHostSeat(int slot)
        {
            Peer absent = FindAbsentHostSeat(slot); if (absent == null) return false;
            ReleaseDepartedSeat(absent, "host-release-missing");
            if (reconnectWait.Slot == slot) reconnectWait.Clear(this);
            else rosterRevision++;
            BroadcastRoster(); return true;
        }

        /// <summary>
        /// Draws one button per absent seat. After a release it breaks, so the rest of the loop
        /// does not run against a roster that has just changed in the same GUI pass.
        /// </summary>
        private void DrawDepartedSeatReleaseControls()
        {
            for (int slot = 1; slot <= 3; slot++)
                if (FindAbsentHostSeat(slot) != null &&
                    GUILayout.Button(MenuText("Release absent teammate (seat ", "释放缺席队员（席位 ") + slot + MenuText(")", "）"), GUILayout.Height(26)))
                { ReleaseAbsentHostSeat(slot); break; }
        }

        /// <summary>
        /// Shows one banner, in this priority order: continuation restoring or failed, waiting for
        /// the roster, a barrier in progress, then the host-only saved or not-updated notice during
        /// its 4-second window.
        /// </summary>
        private void DrawHostCheckpointNotice()
        {
            if (!recoveryRuntimeEnabled || Foyer.DoMainMenu) return;
            string notice = null;
            if (hostContinuationPending) notice = string.IsNullOrEmpty(hostCheckpointError) ? MenuText("RESTORING HOST CHECKPOINT", "正在恢复主机检查点") : MenuText("HOST CHECKPOINT RESTORE FAILED", "主机检查点恢复失败");
            else if (HostResumeRosterPending) notice = MenuText("Waiting for teammates; release absent seats in the co-op panel", "等待队友恢复；可在联机面板释放缺席席位");
            else if (hostCheckpointBarrier != null || clientCheckpointBarrier != null) notice = MenuText("SAVING PARTY CHECKPOINT", "正在保存全队检查点");
            else if (!IsClient && Time.unscaledTime < hostCheckpointNoticeUntil) notice = string.IsNullOrEmpty(hostCheckpointError) ? MenuText("PARTY CHECKPOINT SAVED", "全队检查点已保存") : MenuText("CHECKPOINT NOT UPDATED; PREVIOUS SAVE KEPT", "本次检查点未更新,已保留上一份存档");
            // The width is 520 scaled, but never closer than 32 scaled to the screen width. At
            // 1920x1080 with scale 1 that gives min(520, 1888) = 520. The font never goes below
            // 14.
            if (notice == null) return; float hs = HudScale();
            float w = Mathf.Min(520f * hs, Screen.width - 32f * hs);
            UiSkin.DrawBanner(UiSkin.BannerRect(Screen.width * 0.5f, 130f * hs, w, 44f * hs), notice, Mathf.Max(14, Mathf.RoundToInt(14f * hs)));
        }

        /// <summary>
        /// Converts the main camera's bottom-left pixel rect into a top-left IMGUI origin. For
        /// example, a rect at y=60 with height 960 on a 1080 screen has yMax 1020, so the origin y
        /// is 60. With no camera or an empty rect it falls back to (0, 0).
        /// </summary>
        private Vector2 HudOrigin()
        {
            Camera cam = Camera.main;
            if (cam == null) return Vector2.zero;
            Rect r = cam.pixelRect;
            if (r.width <= 0f || r.height <= 0f) return Vector2.zero;
            return new Vector2(r.x, Screen.height - r.yMax);
        }

        // World-space point projected into our Y-DOWN IMGUI HUD space (top-left origin).
        // Returns false when the point is behind the camera, where WorldToViewportPoint
        // would otherwise mirror it on-screen.
        private static bool WorldToHud(Camera camera, Vector3 world, out Vector2 hud)
        {
            hud = Vector2.zero;
            if (camera == null) return false;
            Vector3 vp = camera.WorldToViewportPoint(world);
            if (vp.z < 0f) return false; // behind the camera
            Rect pr = camera.pixelRect;
            if (pr.width <= 0f || pr.height <= 0f) return false;
            // Viewport y grows upward, so it is flipped inside the camera rect. For example, vp
            // (0.5, 0.25) with rect (0, 0, 1920, 1080) on a 1080 screen gives (960, 810).
            hud = new Vector2(pr.x + vp.x * pr.width, Screen.height - pr.yMax + (1f - vp.y) * pr.height);
            return true;
        }

        /// <summary>
        /// The team HUD uses an 11-character cap.
        /// </summary>
        private static string FitHudLabel(string name)
        {
            return FitHudLabel(name, 11);
        }

        internal static string FitHudLabel(string name, int maxChars)
        {
            if (string.IsNullOrEmpty(name)) return name;
            if (name.Length <= maxChars) return name;
            // Cuts one character earlier when the cut would split a surrogate pair. A 12-character
            // name with cap 11 otherwise becomes its first 11 characters plus an ellipsis.
            if (maxChars > 0 && char.IsHighSurrogate(name[maxChars - 1]) && char.IsLowSurrogate(name[maxChars])) maxChars--;
            return name.Substring(0, maxChars) + "…";
        }

        /// <summary>
        /// The default branch gives slot 0, and any value outside 1 to 3, the green color.
        /// </summary>
        internal static Color SlotColor(int slot)
        {
            switch (slot)
            {
                case 1: return new Color(0.4f, 0.9f, 1f);
                case 2: return new Color(1f, 0.55f, 0.3f);
                case 3: return new Color(1f, 0.45f, 0.7f);
                default: return new Color(0.5f, 0.95f, 0.45f);
            }
        }

        /// <summary>
        /// The height of the stack last drawn, measured from the HUD origin. It is 0 when
        /// DrawTeamVitals returned early.
        /// </summary>
        internal float TeamVitalsBottom() { return teamVitalsBottom; }

        /// <summary>
        /// Takes the lowest screen edge of the visible native health, blank, key, coin and
        /// special-key controls inside a column at the left of the HUD. It returns true only when
        /// that edge lies below the HUD origin.
        /// </summary>
        private bool NativeHealthBottom(out float bottom)
        {
            bottom = 0f;
            GameUIRoot ui = GameUIRoot.Instance;
            if (ui == null) return false;
            Vector2 origin = HudOrigin();
            float scale = HudScale();
            // The native stack starts at screen x=12 and is < 150 px wide at every
            // supported UI scale. Keep controls from unrelated columns out.
            Rect column = new Rect(origin.x + 12f * scale, origin.y, 160f * scale, Screen.height - origin.y);
            // Hearts are measured through their dfPanel, blanks through each live sprite, and the
            // key, coin and special-key labels through their parent controls.
            if (ui.heartControllers != null)
                foreach (GameUIHeartController heart in ui.heartControllers)
                    if (heart != null) IncludeNativeHudBottom(heart.GetComponent<dfPanel>(), column, ref bottom);
            if (ui.blankControllers != null)
                foreach (GameUIBlankController blank in ui.blankControllers)
                    if (blank != null && blank.extantBlanks != null)
                        foreach (dfSprite sprite in blank.extantBlanks)
                            IncludeNativeHudBottom(sprite, column, ref bottom);
            if (ui.p_playerKeyLabel != null) IncludeNativeHudBottom(ui.p_playerKeyLabel.Parent, column, ref bottom);
            if (ui.p_playerCoinLabel != null) IncludeNativeHudBottom(ui.p_playerCoinLabel.Parent, column, ref bottom);
            if (ui.p_specialKeySprite != null) IncludeNativeHudBottom(ui.p_specialKeySprite.Parent, column, ref bottom);
            return bottom > origin.y;
        }

        /// <summary>
        /// Hidden, disabled, inactive or fully transparent controls are ignored, as are rects 1 px
        /// or smaller and rects outside the column. Only a lower yMax can raise bottom.
        /// </summary>
        private static void IncludeNativeHudBottom(dfControl control, Rect column, ref float bottom)
        {
            if (control == null || !control.IsVisible || !control.enabled || !control.gameObject.activeInHierarchy || control.Opacity <= 0f) return;
            Rect r = control.GetScreenRect();
            if (r.width <= 1f || r.height <= 1f || !r.Overlaps(column)) return;
            bottom = Mathf.Max(bottom, r.yMax);
        }

        /// <summary>
        /// The scale is screen height over 1080, clamped to between 1 and 2. For example, 720 gives
        /// 1, 1440 gives about 1.33, and 2160 or more gives 2. A change of more than 0.001 nulls
        /// the cached styles so their font sizes are rebuilt.
        /// </summary>
        private float HudScale()
        {
            float next = Mathf.Clamp(Screen.height / 1080f, 1f, 2f);
            // teamValueStyle is not nulled here, but it is rebuilt along with teamNameStyle
            // because that rebuild is keyed on teamNameStyle being null.
            if (Mathf.Abs(next - hudScale) > 0.001f) { hudScale = next; teamNameStyle = null; teamLatencyStyle = null; }
            return Mathf.Clamp(hudScale, 1f, 2f);
        }

        /// <summary>
        /// In verbose mode, logs at most every 5 seconds. It reads pingVisibleMask, whose bits
        /// DrawTeamVitals sets only for rows drawn in the latest pass, so an undrawn slot logs
        /// "--".
        /// </summary>
        private void LogPingRows()
        {
            if (!verboseLogs || Time.unscaledTime < nextPingProbeAt) return;
            nextPingProbeAt = Time.unscaledTime + 5f;
            LogBoth("HUD-PING role=" + (IsClient ? "client" : "host") +
                " s0=" + (((pingVisibleMask & 1) != 0) ? pingRowText[0] : "--") +
                " s1=" + (((pingVisibleMask & 2) != 0) ? pingRowText[1] : "--") +
                " s2=" + (((pingVisibleMask & 4) != 0) ? pingRowText[2] : "--") +
                " s3=" + (((pingVisibleMask & 8) != 0) ? pingRowText[3] : "--") +
                " visible=" + pingVisibleMask + " own=" + mySlot +
                " local[" + PingText(LocalPingMs(0)) + "," + PingText(LocalPingMs(1)) + "," + PingText(LocalPingMs(2)) + "," + PingText(LocalPingMs(3)) +
                "] table[" + PingText(DisplayedPingMs(0)) + "," + PingText(DisplayedPingMs(1)) + "," + PingText(DisplayedPingMs(2)) + "," + PingText(DisplayedPingMs(3)) + "] " +
                PingChainProbe());
        }

        private static string PingText(float value)
        {
            // A negative value means no measurement and shows "--". For example, 42.6 shows
            // "43ms".
            return value < 0f ? "--" : Mathf.RoundToInt(value) + "ms";
        }

        /// <summary>
        /// Combines native pause, the personal pause, the fullscreen minimap and an open or opening
        /// Ammonomicon, and leaves the decision to OverlayGateRules.
        /// </summary>
        private bool IsBlockingOverlayUiOpen()
        {
            GameManager game = GameManager.HasInstance ? GameManager.Instance : null;
            bool nativePause = game != null && game.IsPaused;
            bool bigMap = Minimap.HasInstance && Minimap.Instance != null && Minimap.Instance.IsFullscreen;
            bool ammonomicon = AmmonomiconController.HasInstance && AmmonomiconController.Instance != null && (AmmonomiconController.Instance.IsOpen || AmmonomiconController.Instance.IsOpening);
            return OverlayGateRules.ShouldSuppressWorldHudOverlay(nativePause, personalPauseActive, bigMap, ammonomicon);
        }

        /// <summary>
        /// Clears the reported bottom and the ping mask before any early return, so a skipped frame
        /// reports nothing drawn.
        /// </summary>
        private void DrawTeamVitals()
        {
            teamVitalsBottom = 0f;
            pingVisibleMask = 0;
            GameManager g = GameManager.Instance;
            GameUIRoot ui = GameUIRoot.Instance;
            // IsCoreUIVisible covers the bossfight letterbox (hidden without pausing)
            if (!sessionStarted || g == null || g.IsFoyer || g.IsLoadingLevel || GameManager.IsBossIntro ||
                g.IsPaused || settlementVisible || gameOverRequested || ui == null || !ui.IsCoreUIVisible() ||
                ui.Manager == null || !ui.Manager.enabled ||
                ui.Manager.RenderCamera == null || !ui.Manager.RenderCamera.enabled ||
                playerVitals.Count == 0) return;

            float hudScale = HudScale();
            if (teamNameStyle == null)
            {
                float scale = hudScale > 0f ? hudScale : HudScale();
                teamNameStyle = new GUIStyle(GUI.skin.label);
                teamNameStyle.fontSize = Mathf.RoundToInt(12f * scale);
                teamNameStyle.normal.textColor = Color.white;
                teamValueStyle = new GUIStyle(teamNameStyle);
                teamValueStyle.alignment = TextAnchor.UpperLeft;
                teamValueStyle.fontSize = Mathf.RoundToInt(11f * scale);
                teamLatencyStyle = new GUIStyle(teamNameStyle);
                teamLatencyStyle.fontSize = Mathf.RoundToInt(11f * scale);
            }
            Vector2 origin = HudOrigin();
            // vanilla GUIPanel starts at y=8: 4 hearts at base size 10, or 2 hearts at
            // size 13. Armor is a sibling stack below.
            float y = origin.y + 108f * hudScale;
            float nativeBottom;
            // Native hearts/armor are laid out through the UI scale. Never use the
            // old fixed geometry once the active controls are measurable.
            if (NativeHealthBottom(out nativeBottom)) y = nativeBottom + 6f * hudScale;
            // Slots 0 to 3 are drawn in order. A slot without vitals is skipped without reserving
            // space, so the rows below move up.
            for (int s = 0; s < 4; s++)
            {
                PlayerVitals row;
                if (!playerVitals.TryGetValue(s, out row)) continue;
                bool self = s == mySlot;
                // The mirror flag selects a red bar when a body is present and a gray bar when
                // only the source numbers are known.
                bool hasMirror = (self && sessionStarted) || remotePlayers.ContainsKey(s);
                // Source hearts show; the body mirror may be absent while another floor is loading.
                string name = teamRowText[s].Label(slotLabels[s], DisplayName(s));
                Color old = GUI.color;
                GUI.color = SlotColor(s);
                GUI.Label(new Rect(origin.x + 12f * hudScale, y, 130f * hudScale, 19f * hudScale), name, teamNameStyle);
                GUI.color = old;
                float ping = DisplayedPingMs(s);
                // The ping string is rebuilt only when the value differs from the last one drawn,
                // which avoids allocating on every GUI pass.
                if (pingRowText[s] == null || pingRowProbe[s] != ping) { pingRowProbe[s] = ping; pingRowText[s] = PingText(ping); }
                pingVisibleMask |= 1 << s; Color oldPing = GUI.color;
                // Thresholds: negative is gray, above 300 is red, above 150 is orange, otherwise
                // green. For example, 200 ms is orange and exactly 150 ms is green.
                GUI.color = ping < 0f ? new Color(0.65f, 0.65f, 0.65f) :
                    ping > 300f ? new Color(1f, 0.45f, 0.4f) :
                    ping > 150f ? new Color(1f, 0.55f, 0.35f) : new Color(0.55f, 1f, 0.55f);
                GUI.Label(new Rect(origin.x + 112f * hudScale, y, 56f * hudScale, 19f * hudScale), pingRowText[s], teamLatencyStyle);
                GUI.color = oldPing;
                y += 19f * hudScale;
                Color old2 = GUI.color;
                GUI.color = new Color(0.18f, 0.18f, 0.18f, 0.8f);
                GUI.DrawTexture(new Rect(origin.x + 12f * hudScale, y, 76f * hudScale, 6f * hudScale), Texture2D.whiteTexture);
                GUI.color = hasMirror ? new Color(0.9f, 0.2f, 0.24f) : Color.gray;
                // The fill is health over max(0.5, maximum), clamped to 0..1. For example, 3 of 6
                // gives 38 px at scale 1. A maximum of 0 divides by 0.5 instead of by zero.
                GUI.DrawTexture(new Rect(origin.x + 12f * hudScale, y, 76f * Mathf.Clamp01(row.health / Mathf.Max(0.5f, row.maximum)) * hudScale, 6f * hudScale), Texture2D.whiteTexture);
                GUI.color = old2;
                string label = teamRowText[s].Value(row.health, row.maximum, hasMirror, IsCoopDown(s));
                GUI.Label(new Rect(origin.x + 112f * hudScale, y - 6f * hudScale, 60f * hudScale, 18f * hudScale), label, teamValueStyle);
                GUI.color = new Color(0.28f, 0.78f, 0.96f);
                // Armor draws one pip per started point, capped at 12. For example, 2.5 armor
                // gives 3 pips, each 4 px wide on a 6 px pitch.
                for (int a = 0; a < Mathf.Min(12, Mathf.CeilToInt(row.armor)); a++)
                    GUI.DrawTexture(new Rect(origin.x + (12f + a * 6f) * hudScale, y + 9f * hudScale, 4f * hudScale, 4f * hudScale), Texture2D.whiteTexture);
                GUI.color = old2;
                // Each slot uses 19 + 23 = 42 scaled pixels.
                y += 23f * hudScale;
            }
            // For example, two rows under the fallback start at scale 1 give 108 + 84 = 192.
            teamVitalsBottom = y - origin.y;
            LogPingRows();
        }

        /// <summary>
        /// A rect crowds the corner when its right edge passes into the clock inset from the right
        /// screen edge, it starts left of the screen edge, and it spans the band from 6 to 46 px
        /// from the top.
        /// </summary>
        internal static bool HudCornerCrowded(float screenWidth, float left, float top, float right, float bottom)
        {
            float sideBand = 46f;
            return right > screenWidth - HudClockLeftInset && left < screenWidth &&
                   bottom > 6f && top < sideBand;
        }

        // How far the native pause-meta block under the clock occupies the
        // top-right HUD corner (px, 0 = free).
        internal static float HudCornerShiftFor(bool crowded, float blockerBottom)
        {
            if (!crowded) return 0f;
            // The net shift is the blocker's bottom itself, floored at 0. For example, a bottom of
            // 40 gives 40.
            float shift = (blockerBottom + 6f) - 6f;
            return shift > 0f ? shift : 0f;
        }

        /// <summary>
        /// Any measuring failure becomes 0, so the stored shift is overwritten on every call and
        /// never left stale.
        /// </summary>
        internal void TickHudCorner()
        {
            float next = 0f;
            try { next = MeasureHudCornerShift(); }
            catch (Exception) { next = 0f; }
            hudCornerShift = next;
        }

        /// <summary>
        /// Measures only while the UI render camera is active and the pause menu's meta currency
        /// panel is visible. Otherwise the shift is 0.
        /// </summary>
        private float MeasureHudCornerShift()
        {
            GameUIRoot ui = GameUIRoot.Instance;
            if (ui == null || ui.Manager == null) return 0f;
            Camera cam = ui.Manager.RenderCamera;
            if (cam == null || !cam.enabled || !cam.gameObject.activeInHierarchy) return 0f;
            dfPanel meta = PauseMenuMetaPanel(ui);
            if (meta == null || !meta.IsVisible) return 0f;
            float bottom = 0f;
            bool crowded = false;
            CollectHudCornerCrowding(meta, ref crowded, ref bottom);
            return HudCornerShiftFor(crowded, bottom);
        }

        private static dfPanel PauseMenuMetaPanel(GameUIRoot ui)
        {
            if (ui.PauseMenuPanel == null) return null;
            PauseMenuController pm = ui.PauseMenuPanel.GetComponent<PauseMenuController>();
            return pm == null ? null : pm.metaCurrencyPanel;
        }

        // Depth-first, but only *leaf* visuals count as occupants: the native
        // panels are transparent containers whose rects span whole sub-menu
        // columns, which would phantom-occupy the whole corner.
        private static void CollectHudCornerCrowding(dfControl control, ref bool crowded, ref float bottom)
        {
            // A control with at least one visible child adds only through its children. Hidden
            // children do not stop a container from being measured itself.
            if (control == null || !control.IsVisible) return;
            dfList<dfControl> children = control.Controls;
            bool hasChildren = false;
            if (children != null)
                for (int i = 0; i < children.Count; i++)
                {
                    if (children[i] == null || !children[i].IsVisible) continue;
                    hasChildren = true;
                    CollectHudCornerCrowding(children[i], ref crowded, ref bottom);
                }
            if (hasChildren) return;
            Rect r = control.GetScreenRect();
            if (r.width <= 1f || r.height <= 1f) return;
            if (HudCornerCrowded(Screen.width, r.x, r.y, r.x + r.width, r.y + r.height))
            {
                crowded = true;
                float rb = r.y + r.height;
                if (rb > bottom) bottom = rb;
            }
        }

        /// <summary>
        /// Keyed by session id and epoch. A new run clears the pending and applied tables and
        /// restarts the event counter, so ids from an earlier run cannot suppress or acknowledge
        /// new events.
        /// </summary>
        private void RefreshHuntProgressRun()
        {
            var run = new WireSessionKey(wireSessionId, sessionEpoch);
            if (huntProgressRun.Equals(run)) return;
            pendingHuntProgress.Clear(); appliedHuntProgress.Clear(); huntProgressEvent = 0u;
            huntProgressRun = run;
        }

        // Monster Hunt progress is a backend-global singleton; the host publishes
        // each counted kill to the clients.
        public static void HuntProgressPostfix(AIActor __0)
        {
            // Host only. An enemy with an empty GUID is not published.
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted || mod.IsClient) return;
            if (__0.EnemyGuid == string.Empty)
                return;
            mod.PublishHuntProgress(0, __0.EnemyGuid);
        }

        /// <summary>
        /// Statue kills are published as kind 1 with no enemy GUID.
        /// </summary>
        public static void StatueHuntProgressPostfix()
        {
            EtgMultiplayerPlugin mod = Instance;
            if (mod == null || !mod.sessionStarted || mod.IsClient) return;
            mod.PublishHuntProgress(1, string.Empty);
        }

        private void PublishHuntProgress(byte kind, string enemyGuid)
        {
            RefreshHuntProgressRun();
            // Pre-increment makes the first event in a run 1. That matters because the validator
            // rejects event 0.
            uint progressEvent = ++huntProgressEvent;
            var targets = new Dictionary<PeerHandle, HuntProgressRecipient>();
            foreach (KeyValuePair<PeerHandle, Peer> kv in peers)
            {
                Peer x = kv.Value;
                // Skips peers without a seat, peers whose lastRx is 8 or more, and peers that are
                // not sendable.
                if (x.assignedSlot <= 0 || x.lastRx >= 8f || !PeerSendable(kv.Key)) continue;
                // Each peer gets its own buffer because the binding at bytes 12 to 15 differs per
                // peer. Byte 5 stays 0, as the validator requires.
                byte[] packet = new byte[kind == 0 ? 48 : 16];
                Array.Copy(BitConverter.GetBytes(Magic), 0, packet, 0, 4);
                packet[4] = 229; packet[6] = kind; packet[7] = WireRevision;
                Array.Copy(BitConverter.GetBytes(progressEvent), 0, packet, 8, 4);
                Array.Copy(BitConverter.GetBytes(x.originBinding), 0, packet, 12, 4);
                // The enemy GUID fills the 32 ASCII bytes from offset 16.
                if (kind == 0) System.Text.Encoding.ASCII.GetBytes(enemyGuid, 0, 32, packet, 16);
                targets.Add(kv.Key, new HuntProgressRecipient {
                    binding = x.originBinding,
                    packet = packet,
                    nextSend = Time.unscaledTime + 0.35f
                });
                SendWorldPacket(packet, kv.Key);
            }
            // An event is recorded for resending only when at least one peer was targeted. Each
            // recipient's next send is set 0.35 s ahead.
            if (targets.Count != 0) pendingHuntProgress.Add(progressEvent, targets);
        }

        private static bool HuntProgressPacketValid(byte[] data) { return HuntProgressPacketValidSlice(new PacketSlice(data)); }

        private static bool HuntProgressPacketValidSlice(PacketSlice data)
        {
            // Layout: 0..3 Magic, 4 type (230 is the ack), 5 must be zero, 6 kind, 7
            // WireRevision, 8..11 event, 12..15 binding. Acks are 12 bytes with kind 0.
            // Statue events (kind 1) are 16 bytes. Enemy events (kind 0) are 48 bytes.
            if (data[7] != WireRevision || data[5] != 0) return false;
            // An ack has type 230, kind 0, exactly 12 bytes and a non-zero event id. Its binding
            // is not checked here.
            if (data[4] == 230) return data[6] == 0 && data.Length == 12 && data.ReadUInt32(8) != 0u;
            if (data[6] == 1) return data.Length == 16 && data.ReadUInt32(8) != 0u && data.ReadUInt32(12) != 0u;
            if (data[6] != 0) return false;
            if (data.Length != 48 || data.ReadUInt32(8) == 0u || data.ReadUInt32(12) == 0u) return false;
            for (int i = 16; i < 48; i++)
                if (data[i] < '0' || (data[i] > '9' && data[i] < 'a') || data[i] > 'f') return false;
            return true;
        }

        /// <summary>
        /// Drops packets bound to another origin, without acknowledging them. Applies each event id
        /// once per run and acknowledges every accepted copy, including duplicates, so the host can
        /// stop resending.
        /// </summary>
        private void HandleHuntProgress(byte[] packet)
        {
            RefreshHuntProgressRun();
            if (BitConverter.ToUInt32(packet, 12) != localOriginBinding) return;
            uint progressEvent = BitConverter.ToUInt32(packet, 8);
            if (!appliedHuntProgress.Contains(progressEvent))
            {
                MonsterHuntProgress progress = GameStatsManager.Instance.huntProgress;
                if (packet[6] == 1) progress.ProcessStatuesKill();
                else if (progress.ActiveQuest != null && progress.ActiveQuest.ContainsEnemy(System.Text.Encoding.ASCII.GetString(packet, 16, 32))) progress.ForceIncrementKillCount();
                appliedHuntProgress.Add(progressEvent);
            }
            // The original event only identifies the remote origin; correlate by
            // the receiving connection rather than echoing its local port.
            byte[] ack = new byte[12]; Array.Copy(packet, 0, ack, 0, 12); ack[4] = 230; ack[6] = 0;
            SendWorldPacket(ack, manualPeer);
        }

        /// <summary>
        /// Removes a recipient only when the event is pending, the connection is among its targets,
        /// and the stored binding equals both the current envelope's binding and the connection's
        /// origin binding. The event is dropped once every target has acked.
        /// </summary>
        private void HandleHuntProgressAck(byte[] packet, Peer connection)
        {
            RefreshHuntProgressRun();
            uint progressEvent = BitConverter.ToUInt32(packet, 8);
            Dictionary<PeerHandle, HuntProgressRecipient> targets;
            HuntProgressRecipient recipient;
            if (!pendingHuntProgress.TryGetValue(progressEvent, out targets) ||
                !targets.TryGetValue(connection.handle, out recipient) ||
                recipient.binding != currentEnvelopeBinding ||
                recipient.binding != connection.originBinding) return;
            targets.Remove(connection.handle);
            if (targets.Count == 0) pendingHuntProgress.Remove(progressEvent);
        }
    }
}
