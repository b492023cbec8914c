/*
 * Uses Harmony patches so that, on a client in a started session, melee and reload blanks report
 * which remotely mapped projectiles they destroyed, and rewires the main menu and pause menu for
 * multiplayer. The melee transpilers reroute projectile-destruction calls into static wrappers.
 * Each wrapper looks up the projectile's remote id, runs the original destruction, and queues a
 * contact for any id whose mapping vanished during it. The menu hooks turn an existing main-menu
 * button into the multiplayer entry, relayout and relink keyboard navigation, and open a modal
 * network menu styled from copies of the New Game button. The pause hooks relabel the exit button
 * during a session and send it through a leave path that flushes recovery writes, notifies peers,
 * resets state and loads the main menu; a tick method then reopens the network menu once that menu
 * is ready.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System.Text.RegularExpressions;

namespace EtgMultiplayer
{
    public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
    {
        // 通知对端离开会话
        private const byte MsgLeaveSession = 126;
        /// <summary>
        /// Holds the coroutine that waits for pending reward ACKs before leaving, so a second leave
        /// request does not start another wait.
        /// </summary>
        private Coroutine coopPastExitWaitRoutine;
        /// <summary>
        /// Reset to 0 when the UI language changes, which forces the next scan to run at once.
        /// </summary>
        private float keyConflictScanAt;
        /// <summary>
        /// The main-menu controller the multiplayer entry was last configured on; when a different
        /// controller arrives, the old native network menu is cleared first.
        /// </summary>
        private MainMenuFoyerController networkMainMenu;
        /// <summary>
        /// The multiplayer button on the main menu is visible only while this is Closed.
        /// </summary>
        private NetworkMenuView networkMenuView = NetworkMenuView.Closed;
        /// <summary>
        /// Pause menu captured after its Start, so its exit button can be relabelled later.
        /// </summary>
        private PauseMenuController configuredPauseMenu;
        /// <summary>
        /// Re-entrancy guard for the leave path; it is always cleared in the finally block,
        /// including when the leave is aborted.
        /// </summary>
        private bool leavingSession;
        /// <summary>
        /// Together with uiLanguageInitialized, lets SyncUiLanguageState do work only on the first
        /// call or on a real language change.
        /// </summary>
        private static bool lastUiLanguageEn;
        private static bool uiLanguageInitialized;
        /// <summary>
        /// Set once a leave succeeds past the recovery flush; TickReopenNetworkMenu consumes it
        /// when the main menu becomes usable.
        /// </summary>
        private bool reopenNetworkMenuAfterLeave;
        /// <summary>
        /// Cleared on a language change so that it is built again with the new strings.
        /// </summary>
        private SettlementViewModel settlementView;
        /// <summary>
        /// Earliest unscaled time for the next reopen attempt; pushed one second ahead after a
        /// failed attempt and set to -1 after a success.
        /// </summary>
        private float reopenNetworkMenuAt;

        /// <summary>
        /// Patches both melee paths and reload: HandleHeroSwordSlash and
        /// KnifeShieldEffect.HandleCollision swap their DieInAir calls, and Gun.Reload swaps its
        /// DestroyBulletsInRange call.
        /// </summary>
        private void InstallMeleeBlankHooks(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(Gun), "HandleHeroSwordSlash"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "MeleeBlankTranspiler"));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(KnifeShieldEffect), "HandleCollision"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "MeleeBlankTranspiler"));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(Gun), "Reload"),
                transpiler: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "MeleeReloadBlankTranspiler"));
        }

        /// <summary>
        /// The original call's arguments are already on the stack when the call is reached. Pushing
        /// ldarg_0 (the Gun instance of Reload) appends one extra argument, which MeleeReloadBlank
        /// receives as its last parameter.
        /// </summary>
        private static IEnumerable<CodeInstruction> MeleeReloadBlankTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var destroy = AccessTools.Method(typeof(SilencerInstance), "DestroyBulletsInRange");
            var blank = AccessTools.Method(typeof(EtgMultiplayerPlugin), "MeleeReloadBlank");
            foreach (var instruction in instructions)
            {
                if (!instruction.Calls(destroy))
                {
                    yield return instruction;
                    continue;
                }
                // The new instruction takes over the call's labels and exception blocks, so
                // branches that targeted the call now land on the pushed argument instead of
                // skipping it.
                var owner = new CodeInstruction(OpCodes.Ldarg_0);
                owner.labels.AddRange(instruction.labels);
                owner.blocks.AddRange(instruction.blocks);
                yield return owner;
                yield return new CodeInstruction(OpCodes.Call, blank);
            }
        }

        /// <summary>
        /// Falls straight through to the vanilla destroy unless this is a client in a started
        /// session and the gun belongs to the primary player, so remote or offline reloads behave
        /// as before.
        /// </summary>
        private static void MeleeReloadBlank(
            Vector2 centerPoint,
            float radius,
            bool destroysEnemyBullets,
            bool destroysPlayerBullets,
            PlayerController user,
            bool reflectsBullets,
            float? previousRadius,
            bool useCallback,
            Action<Projectile> callback,
            Gun gun)
        {
            var plugin = EtgMultiplayerPlugin.Instance;
            var owner = gun.CurrentOwner as PlayerController;
            if (plugin == null
                || !plugin.IsClient
                || !plugin.sessionStarted
                || owner == null
                || owner != GameManager.Instance.PrimaryPlayer)
            {
                SilencerInstance.DestroyBulletsInRange(
                    centerPoint,
                    radius,
                    destroysEnemyBullets,
                    destroysPlayerBullets,
                    user,
                    reflectsBullets,
                    previousRadius,
                    useCallback,
                    callback);
                return;
            }

            // Pairs each projectile with the remote id it had when the blank reached it; the id
            // must be read before destruction, because the mapping can be gone afterwards.
            var contacts = new List<KeyValuePair<Projectile, uint>>();
            // Wraps the caller's callback: it records mapped projectiles, then forwards to the
            // original callback only when the caller had asked for callbacks, which keeps the
            // vanilla behaviour while the callback path is forced on.
            Action<Projectile> tracked = projectile =>
            {
                if (plugin.remoteProjectileIds.TryGetValue(projectile, out var id))
                    contacts.Add(new KeyValuePair<Projectile, uint>(projectile, id));
                if (useCallback && callback != null)
                    callback(projectile);
            };
            // Always use the callback path so destroyed remote projectiles can be tracked.
            SilencerInstance.DestroyBulletsInRange(
                centerPoint,
                radius,
                destroysEnemyBullets,
                destroysPlayerBullets,
                user,
                reflectsBullets,
                previousRadius,
                true,
                tracked);
            // Only projectiles whose mapping was removed by the destroy are reported, each as
            // killed early. For example, if three mapped bullets were hit and two lost their ids,
            // two contacts are queued.
            foreach (var contact in contacts)
            {
                if (!plugin.remoteProjectileIds.ContainsKey(contact.Key))
                    plugin.QueueProjectileContact(contact.Value, true);
            }
        }

        /// <summary>
        /// Static call replaces the instance call, with the projectile as the receiver becoming the
        /// wrapper's first parameter followed by the same arguments, so the stack layout is
        /// unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> MeleeBlankTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var death = AccessTools.Method(typeof(Projectile), "DieInAir");
            var blank = AccessTools.Method(typeof(EtgMultiplayerPlugin), "MeleeBlankProjectile");
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(death))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = blank;
                }
                yield return instruction;
            }
        }

        private static void MeleeBlankProjectile(
            Projectile projectile,
            bool suppressInAirEffects,
            bool allowActorSpawns,
            bool allowProjectileSpawns,
            bool killedEarly)
        {
            var plugin = EtgMultiplayerPlugin.Instance;
            // The id is captured before DieInAir runs, since the mapping may be released during
            // it.
            uint id = 0;
            bool tracked = plugin != null
                && plugin.IsClient
                && plugin.sessionStarted
                && plugin.remoteProjectileIds.TryGetValue(projectile, out id);
            projectile.DieInAir(
                suppressInAirEffects,
                allowActorSpawns,
                allowProjectileSpawns,
                killedEarly);
            // Report the contact once the projectile's id mapping has been released.
            if (tracked && !plugin.remoteProjectileIds.ContainsKey(projectile))
                plugin.QueueProjectileContact(id, killedEarly);
        }

        /// <summary>
        /// Patches the main-menu controller for layout, selection, update and disable, and the
        /// pause menu for start, exit and quick restart, then installs the result, gun-select,
        /// personal pause and Steam hooks.
        /// </summary>
        private void InstallNetworkMenuHooks(Harmony harmony)
        {
            // All three layout entry points share one postfix, so the multiplayer entry is
            // reapplied whichever one rebuilt the buttons.
            foreach (var name in new[] { "FixButtonPositions", "UpdateMainMenuText", "InitializeMainMenu" })
                harmony.Patch(
                    AccessTools.Method(typeof(MainMenuFoyerController), name),
                    postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("NetworkMenuLayoutPostfix")));
            harmony.Patch(
                AccessTools.Method(typeof(MainMenuFoyerController), "SignInToPlatform"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("NetworkMenuSelectedPrefix")));
            harmony.Patch(
                AccessTools.Method(typeof(MainMenuFoyerController), "Update"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("NetworkMenuUpdatePrefix")));
            harmony.Patch(
                AccessTools.Method(typeof(MainMenuFoyerController), "DisableMainMenu"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("NetworkMenuDisabledPrefix")));
            harmony.Patch(
                AccessTools.Method(typeof(PauseMenuController), "Start"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PauseMenuStartedPostfix")));
            harmony.Patch(
                AccessTools.Method(typeof(PauseMenuController), "DoExitToMainMenu"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PauseRoomExitPrefix")));
            harmony.Patch(
                AccessTools.Method(typeof(PauseMenuController), "DoQuickRestart"),
                prefix: new HarmonyMethod(typeof(EtgMultiplayerPlugin).GetMethod("PauseQuickRestartPrefix")));
            InstallResultRestartHooks(harmony);
            InstallPersonalGunSelectHooks(harmony);
            InstallPersonalPauseHooks(harmony);
            harmony.Patch(
                AccessTools.Method(typeof(SteamManager), "Awake"),
                postfix: new HarmonyMethod(typeof(EtgMultiplayerPlugin), "SteamManagerAwakePostfix"));
            LogBoth("Native multiplayer menu installed below New Game; pause leave hook installed.");
        }

        private static bool UiLanguageIsChinese()
        {
            // Missing options during boot stay Chinese.
            return GameManager.Options == null
                || GameManager.Options.CurrentLanguage == StringTableManager.GungeonSupportedLanguages.CHINESE;
        }

        /// <summary>
        /// Stores the English flag in AppDomain data as the string True, or removes it for Chinese;
        /// MenuText reads only whether the key is non-null. Example: the first call in English sets
        /// the data with changed false; a later switch to Chinese sets changed true and resets the
        /// overlay state.
        /// </summary>
        private static void SyncUiLanguageState()
        {
            bool en = !UiLanguageIsChinese();
            if (uiLanguageInitialized && en == lastUiLanguageEn) return;
            bool changed = uiLanguageInitialized && en != lastUiLanguageEn;
            uiLanguageInitialized = true;
            lastUiLanguageEn = en;
            AppDomain.CurrentDomain.SetData("ETGM_UI_EN", en ? bool.TrueString : null);
            // Force overlay rebuild on language change
            if (changed && Instance != null)
            {
                Instance.keyConflictScanAt = 0f;
                Instance.settlementView = null;
            }
        }

        /// <summary>
        /// Chooses the string purely by the presence of the AppDomain key, so it reflects the last
        /// SyncUiLanguageState call and not the current options.
        /// </summary>
        private static string MenuText(string english, string chinese)
        {
            return AppDomain.CurrentDomain.GetData("ETGM_UI_EN") != null ? english : chinese;
        }

        /// <summary>
        /// Uniform scale that fits the design size inside the screen by taking the smaller axis
        /// ratio; for example, ratios 1.5 and 1.2 give 1.2. A zero or negative screen size falls
        /// back to 1.
        /// </summary>
        private static float PanelLayoutScale(Vector2 screen)
        {
            if (screen.x <= 0f || screen.y <= 0f) return 1f;
            return Mathf.Min(screen.x / PanelDesignWidth, screen.y / PanelDesignHeight);
        }

        /// <summary>
        /// Opens the network menu only after every readiness check passes: main menu active, menu
        /// found, no level loading, the delay elapsed, the controller initialized, the GUI and its
        /// camera enabled, and the diorama revealed. A check that fails returns without clearing
        /// the flag, so the next tick tries again.
        /// </summary>
        private void TickReopenNetworkMenu()
        {
            if (!reopenNetworkMenuAfterLeave || !Foyer.DoMainMenu) return;
            var menu = UnityEngine.Object.FindObjectOfType<MainMenuFoyerController>();
            if (menu == null || GameManager.Instance == null || GameManager.Instance.IsLoadingLevel) return;
            if (Time.unscaledTime < reopenNetworkMenuAt) return;
            try
            {
                // Initialized is read and IsDioramaRevealed is invoked through reflection; any
                // failure there is caught and retried one second later.
                bool initialized = (bool)AccessTools.Field(typeof(MainMenuFoyerController), "Initialized").GetValue(menu);
                if (!initialized || menu.NewGameButton == null) return;
                var gui = menu.NewGameButton.GUIManager;
                if (gui == null || !gui.enabled || gui.RenderCamera == null || !gui.RenderCamera.enabled) return;
                var revealed = (bool)AccessTools.Method(typeof(MainMenuFoyerController), "IsDioramaRevealed")
                    .Invoke(menu, new object[] { true });
                if (!revealed) return;
                OpenNativeNetworkMenu(menu);
                reopenNetworkMenuAfterLeave = false;
                reopenNetworkMenuAt = -1f;
                LogBoth("Returned to the multiplayer menu after leaving the session.");
            }
            catch (Exception ex)
            {
                reopenNetworkMenuAt = Time.unscaledTime + 1f;
                LogBoth("Reopen multiplayer menu failed: " + ex.Message);
            }
        }

        // --- Pause menu ------------------------------------------------------

        // Capture the native pause menu after Start and apply our label.
        public static void PauseMenuStartedPostfix(PauseMenuController __instance)
        {
            // Ignores menus without an exit button, because every later relabel works on that
            // button.
            var plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || __instance == null || __instance.ExitToMainMenuButton == null) return;
            plugin.configuredPauseMenu = __instance;
            plugin.TickPauseMenuLabel();
        }

        // Intercept the vanilla "exit" action only while we own a live multiplayer session.
        // Offline pause menus keep the unmodified exit flow.
        public static bool PauseRoomExitPrefix()
        {
            // The leave path is taken while the session is started, a manual peer exists, or
            // hosting is on; returning false skips the vanilla exit.
            var plugin = EtgMultiplayerPlugin.Instance;
            if (plugin == null || (!plugin.sessionStarted && !plugin.HasManualPeer && !plugin.hosting))
                return true; // vanilla pause exit
            plugin.LeaveMultiplayerToMainMenu();
            return false;
        }

        public static bool PauseQuickRestartPrefix(PauseMenuController __instance)
        {
            // The native quick restart proceeds only if PrepareMenuQuickRestart returns true.
            return PrepareMenuQuickRestart(__instance.QuickRestartButton);
        }

        /// <summary>
        /// Returns the first pause row, in visual order, that has a font; it falls back to the
        /// given button only if that also has a font, and otherwise returns null.
        /// </summary>
        private static dfButton FirstFontedPauseRow(PauseMenuController menu, dfButton fallback)
        {
            dfButton[] rows =
            {
                menu.ReturnToGameButton,
                menu.BestiaryButton,
                menu.OptionsButton,
                menu.QuickRestartButton,
                menu.ExitToMainMenuButton,
                menu.QuitGameButton
            };
            for (int i = 0; i < rows.Length; i++)
            {
                if (rows[i] != null && rows[i].Font != null) return rows[i];
            }
            return fallback != null && fallback.Font != null ? fallback : null;
        }

        // Reapply the room label and keyboard navigation.
        private void TickPauseMenuLabel()
        {
            // Outside a session the label is left as the game set it.
            if (configuredPauseMenu == null || configuredPauseMenu.ExitToMainMenuButton == null) return;
            if (sessionStarted || HasManualPeer || hosting)
            {
                // 房主=解散、协客=退出。
                configuredPauseMenu.ExitToMainMenuButton.Text =
                    hosting && !IsClient ? MenuText("DISBAND ROOM", "\u89E3\u6563\u623F\u95F4") : MenuText("LEAVE ROOM", "\u9000\u51FA\u623F\u95F4");
                configuredPauseMenu.ExitToMainMenuButton.Enable();
                // The exit button's neighbours are pointed back at it, which keeps up and down
                // navigation through it intact.
                var leave = configuredPauseMenu.ExitToMainMenuButton.GetComponent<UIKeyControls>();
                if (leave != null)
                {
                    // Relink the neighbouring rows to the exit button.
                    if (leave.up != null && leave.up.GetComponent<UIKeyControls>() != null)
                        leave.up.GetComponent<UIKeyControls>().down = configuredPauseMenu.ExitToMainMenuButton;
                    if (leave.down != null && leave.down.GetComponent<UIKeyControls>() != null)
                        leave.down.GetComponent<UIKeyControls>().up = configuredPauseMenu.ExitToMainMenuButton;
                }
            }
        }

        // Flush recovery writes, notify peers, reset local session state, and return to MainMenu.
        private void LeaveMultiplayerToMainMenu()
        {
            LeaveMultiplayerToMainMenuInternal(skipRewardAckWait: false);
        }

        // skipRewardAckWait=false — the host waits for pending reward ACKs before tearing down.
        private void LeaveMultiplayerToMainMenuInternal(bool skipRewardAckWait)
        {
            // A host with pending reward ACKs defers the leave to a coroutine and returns before
            // taking the guard. The routine field stops a repeat request from starting a second
            // wait.
            if (!skipRewardAckWait && hosting && !IsClient
                && HasPendingCoopPastRewardAcks(out int leavePend))
            {
                if (coopPastExitWaitRoutine == null)
                    coopPastExitWaitRoutine = StartCoroutine(WaitCoopPastRewardsThenExitCR(false));
                return;
            }
            if (leavingSession) return;
            leavingSession = true;
            try
            {
                // Leave aborts while recovery writes are incomplete; the session stays up, and the
                // menu reopen flag is not set.
                if (!FlushRecoveryWrites(true, true))
                {
                    LogBoth("Cannot leave multiplayer before recovery writes complete; session retained.");
                    return;
                }
                reopenNetworkMenuAfterLeave = true;
                LogBoth("Leaving multiplayer session by pause-menu request.");
                DumpFrameSeries();
                // Peers are notified before ReleaseRecoveryProtection, the state reset and the
                // Steam teardown run. The host sends once to each peer that has a slot above 0 and
                // a valid handle.
                if (hosting && !IsClient)
                {
                    byte[] leave = BuildPacket(MsgLeaveSession, 0, Vector3.zero, 0, 0, 0);
                    foreach (var peer in peers.Values)
                    {
                        if (peer.assignedSlot <= 0 || !peer.handle.IsValid) continue;
                        SendTo(leave, peer.handle);
                    }
                }
                else if (IsClient && HasManualPeer)
                {
                    byte[] leave = BuildPacket(MsgLeaveSession, 0, Vector3.zero, 0, 0, 0);
                    // A client sends the leave packet three times to the manual peer, which gives
                    // it repeated chances to arrive.
                    for (int send = 0; send < 3; send++) SendTo(leave, manualPeer);
                    LogBoth("Pause-menu save-and-exit: MsgLeaveSession to host x" + 3 + " (client leave path).");
                }
                ReleaseRecoveryProtection();
                ResetSequentialPastQueue();
                ResetLocalSessionState();
                SteamSessionTeardown("leave-multiplayer");
                linkError = "";
                if (GameManager.HasInstance)
                {
                    var manager = GameManager.Instance;
                    // Unpauses before loading the main menu, so the load does not start in a
                    // paused game.
                    if (manager.IsPaused) manager.ForceUnpause();
                    manager.LoadMainMenu();
                }
            }
            catch (Exception ex) { LogBoth("Leave multiplayer cleanup failed: " + ex); }
            finally { leavingSession = false; }
        }

        public static void NetworkMenuLayoutPostfix(MainMenuFoyerController __instance)
        {
            if (Instance != null) Instance.ConfigureNetworkMenuEntry(__instance);
        }

        /// <summary>
        /// Repurposes XboxLiveButton as the multiplayer entry and places the rows at fixed 51-unit
        /// steps from Quit. Example: Quit at y 400 gives Controls 349, Multiplayer 298, New Game
        /// 247 and Continue 196.
        /// </summary>
        private void ConfigureNetworkMenuEntry(MainMenuFoyerController menu)
        {
            if (menu == null || menu.XboxLiveButton == null || menu.NewGameButton == null) return;
            if (networkMainMenu != menu)
            {
                ClearNativeNetworkMenu();
                networkMainMenu = menu;
            }
            SyncUiLanguageState();
            var multiplayer = menu.XboxLiveButton;
            multiplayer.Text = MenuText("MULTIPLAYER", "\u591A\u4EBA\u8054\u673A");
            multiplayer.IsEnabled = true;
            // Hidden while any network menu view is open.
            multiplayer.IsVisible = networkMenuView == NetworkMenuView.Closed;
            var quit = menu.QuitGameButton.RelativePosition;
            // Insert 多人联机 in the middle band; Continue stays above New Game.
            menu.NewGameButton.RelativePosition =
                new Vector3(quit.x, quit.y - 153f, quit.z);
            multiplayer.RelativePosition = new Vector3(quit.x, quit.y - 102f, quit.z);
            menu.ControlsButton.RelativePosition = new Vector3(quit.x, quit.y - 51f, quit.z);
            menu.ContinueGameButton.RelativePosition =
                new Vector3(quit.x, quit.y - 204f, quit.z);
            // Navigation order skips Continue when it is disabled, so focus never lands on it.
            var order = new List<dfControl>();
            if (menu.ContinueGameButton.IsEnabled) order.Add(menu.ContinueGameButton);
            order.Add(menu.NewGameButton);
            order.Add(multiplayer);
            order.Add(menu.ControlsButton);
            order.Add(menu.QuitGameButton);
            SetMenuNavigation(order);
        }

        /// <summary>
        /// Links the controls into a wrapping vertical ring, adding UIKeyControls where it is
        /// missing. With five controls, index 0 goes up to index 4 and index 4 goes down to index
        /// 0; left and right are cleared, and TabIndex follows the list order.
        /// </summary>
        private static void SetMenuNavigation(List<dfControl> controls)
        {
            for (int index = 0; index < controls.Count; index++)
            {
                var controller = controls[index].GetComponent<UIKeyControls>();
                if (controller == null) controller = controls[index].gameObject.AddComponent<UIKeyControls>();
                controller.up = controls[(index + controls.Count - 1) % controls.Count];
                controller.down = controls[(index + 1) % controls.Count];
                controller.left = controller.right = null;
                controller.selectOnAction = controls[index] is dfButton;
                controls[index].TabIndex = index;
            }
        }

        /// <summary>
        /// Replaces SignInToPlatform entirely whenever the plugin exists: it always returns false,
        /// and opens the network menu only when the menu is not faded and the diorama is revealed.
        /// </summary>
        public static bool NetworkMenuSelectedPrefix(MainMenuFoyerController __instance)
        {
            if (Instance == null) return true;
            if (!Foyer.DoMainMenu || GameManager.Instance.IsLoadingLevel
                || (bool)AccessTools.Field(typeof(MainMenuFoyerController), "m_faded").GetValue(__instance)
                || (bool)AccessTools.Field(typeof(MainMenuFoyerController), "m_wasFadedThisFrame").GetValue(__instance))
                return false;
            bool revealed = (bool)AccessTools.Method(typeof(MainMenuFoyerController), "IsDioramaRevealed")
                .Invoke(__instance, new object[] { true });
            if (revealed) Instance.OpenNativeNetworkMenu(__instance);
            return false;
        }

        /// <summary>
        /// Reconfigures the entry first, which hides the multiplayer button once the view changes.
        /// It then creates the menu lazily, pushes it onto the modal stack only if it is absent,
        /// and starts on the Steam browser view.
        /// </summary>
        private void OpenNativeNetworkMenu(MainMenuFoyerController menu)
        {
            ConfigureNetworkMenuEntry(menu);
            if (networkMenu == null) CreateNativeNetworkMenu(menu);
            SetNativeMenuButtonsVisible(false);
            networkMenu.IsVisible = true;
            if (!dfGUIManager.ModalStackContainsControl(networkMenu))
                dfGUIManager.PushModal(networkMenu);
            panelOpen = false;
            InstallSteamBridge();
            SetNetworkMenuView(NetworkMenuView.SteamBrowser);
        }

        /// <summary>
        /// Copies the New Game button's font, colours, shadow and padding, so the new rows match
        /// the native menu. The button is left-aligned, spans the full width of the network menu
        /// and is 48 units tall at the given y.
        /// </summary>
        private dfButton CreateNetworkMenuButton(string name, float y, MouseEventHandler action)
        {
            var source = networkMainMenu.NewGameButton;
            var button = networkMenu.AddControl<LobbyMenuButton>();
            button.name = name;
            button.Font = source.Font;
            button.Atlas = source.Atlas;
            button.TextScale = ApplyNetworkMenuTextScale(source.TextScale);
            button.TextScaleMode = source.TextScaleMode;
            button.TextColor = source.TextColor;
            button.FocusTextColor = source.FocusTextColor;
            button.HoverTextColor = source.HoverTextColor;
            button.PressedTextColor = source.PressedTextColor;
            button.DisabledTextColor = source.DisabledTextColor;
            button.Shadow = source.Shadow;
            button.ShadowColor = source.ShadowColor;
            button.ShadowOffset = source.ShadowOffset;
            // A new RectOffset is built, so later changes to this button's padding do not alter
            // the source button.
            button.Padding = new RectOffset(
                source.Padding.left,
                source.Padding.right,
                source.Padding.top,
                source.Padding.bottom);
            button.Pivot = dfPivotPoint.TopLeft;
            button.AutoSize = false;
            button.TextAlignment = TextAlignment.Left;
            button.VerticalAlignment = dfVerticalAlignment.Middle;
            button.RelativePosition = new Vector3(0f, y, 0f);
            button.Size = new Vector2(networkMenu.Width, 48f);
            button.IsInteractive = true;
            button.CanFocus = true;
            button.Click += action;
            // Focus plays the menu select sound on the main menu object.
            button.GotFocus += delegate {
                AkSoundEngine.PostEvent("Play_UI_menu_select_01", networkMainMenu.gameObject);
            };
            return button;
        }

        /// <summary>
        /// Returns the scale unchanged; buttons pass the source scale, and labels pass 0.65 of it.
        /// </summary>
        private static float ApplyNetworkMenuTextScale(float baseScale)
        {
            return baseScale;
        }

        /// <summary>
        /// Label shares the button style at 0.65 of its text scale, so a source scale of 3 gives
        /// 1.95. It word-wraps with markup off, and it is not interactive so focus skips it.
        /// </summary>
        private dfLabel CreateNetworkMenuLabel(string name, float y, float height)
        {
            var source = networkMainMenu.NewGameButton;
            var label = networkMenu.AddControl<dfLabel>();
            label.name = name;
            LabelFont.Apply(label, source.Font);
            label.TextScale = ApplyNetworkMenuTextScale(source.TextScale * 0.65f);
            label.AutoSize = false;
            label.WordWrap = true;
            label.ProcessMarkup = false;
            label.Color = source.TextColor;
            label.Shadow = source.Shadow;
            label.ShadowColor = source.ShadowColor;
            label.ShadowOffset = source.ShadowOffset;
            label.IsInteractive = false;
            label.Pivot = dfPivotPoint.TopLeft;
            label.Size = new Vector2(networkMenu.Width, height);
            label.RelativePosition = new Vector3(0f, y, 0f);
            return label;
        }
    }
}
