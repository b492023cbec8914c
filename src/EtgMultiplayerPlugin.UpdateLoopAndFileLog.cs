/*
 * Runs the plugin's per-frame driver and the logging plumbing around it. A per-process log file
 * receives timestamped lines from LogBoth and LogCritical. Those lines are buffered and flushed
 * about once a second from Update, or at once for critical lines, and an IOException turns the
 * file log off while console logging carries on. ParseArgs turns command-line switches into
 * fields, and StartListen then binds the UDP transport and writes a ready marker holding the bound
 * port. Update runs the game ticks in a fixed order inside workGovernor Enter/Exit pairs and
 * profiling sections, and LateUpdate flushes whatever was batched during the frame.
 */
using System;
namespace EtgMultiplayer
{
  using BepInEx;
  using BepInEx.Configuration;
  using HarmonyLib;
  using System.Diagnostics;
  using System.IO;
  using System.Net;
  using System.Net.Sockets;
  using System.Text;
  using UnityEngine;
  using System.Collections.Generic;
  public sealed partial class EtgMultiplayerPlugin : BaseUnityPlugin
  {
    /// <summary>
    /// Puts the file under etgm_logs in the plugin folder, named by process id, so several game
    /// instances on one machine each write their own file. Passing false for append truncates any
    /// file with the same name. The 16 KB buffer keeps lines in memory until FlushFileLog. If any
    /// step throws, only a warning is logged and fileLog is not assigned here, which leaves
    /// WriteFileLog returning early.
    /// </summary>
    private void OpenFileLog()
    {
      try
      {
        string logDirectory = Path.Combine(Paths.PluginPath, "etgm_logs");
        Directory.CreateDirectory(logDirectory);
        string fileName = "etgm_pid" + Process.GetCurrentProcess().Id + ".log";
        fileLog = new StreamWriter(
            Path.Combine(logDirectory, fileName),
            false,
            Encoding.UTF8,
            16384);
        // The native log hook is attached only after the writer opened, because any earlier
        // exception skips this line.
        Application.logMessageReceived += CaptureNativeFloorError;
      }
      catch (Exception ex)
      {
        Log.LogWarning("File log unavailable: " + ex.Message);
      }
    }
    /// <summary>
    /// The line goes into the file buffer without a flush and then to the BepInEx info log, so an
    /// info line may reach disk up to about a second later.
    /// </summary>
    private void LogBoth(string msg) { ProfileLog(); WriteFileLog(msg, false); Log.LogInfo(msg); }
    /// <summary>
    /// Repeatable status lines are throttled. The same text is dropped until RepeatAt, while
    /// different text logs at once and restarts the window. For example, with a 2-second window
    /// and "waiting" logged at now=10, a second "waiting" at 11 is dropped and one at 12 is logged.
    /// </summary>
    private void LogStatusSample(ref StatusLogSample sample, string message, float now, bool canRepeat)
    {
      // Verbose mode and one-off messages always log and clear the sample, so the next repeatable
      // message is never treated as a duplicate.
      if (verboseLogs || !canRepeat)
        sample = default(StatusLogSample);
      else
      {
        // The window set below is 120 seconds. For example, "waiting" at now=10 sets RepeatAt to
        // 130: a repeat at 11 is dropped, one at 130 is logged, and "ready" at 11 logs at once and
        // moves RepeatAt to 131.
        if (sample.Text == message && now < sample.RepeatAt)
          return;
        sample.Text = message;
        sample.RepeatAt = now + 120f;
      }
      LogBoth(message);
    }
    /// <summary>
    /// Unlike LogBoth, this flushes at once, so an error line is on disk even if the process ends
    /// before the next timed flush.
    /// </summary>
    private void LogCritical(string msg) { ProfileLog(); WriteFileLog(msg, true); Log.LogError(msg); }
    private void WriteFileLog(string msg, bool immediate)
    {
      if (fileLog == null) return;
      try
      {
        // Each line starts with local wall-clock time to the millisecond, for example
        // "14:03:07.250 message".
        fileLog.Write(DateTime.Now.ToString("HH:mm:ss.fff"));
        fileLog.Write(' ');
        fileLog.WriteLine(msg);
        // Marking the buffer dirty is what starts the countdown in TickFileLog.
        fileLogDirty = true;
      }
      catch (IOException ex)
      {
        // After a failed write the file log is gone for the rest of the process, and every later
        // call returns at the null check.
        DisableFileLog(ex);
      }
      // If the write just failed, DisableFileLog has cleared the dirty flag, so FlushFileLog
      // returns before touching the null writer.
      if (immediate) FlushFileLog();
    }
    /// <summary>
    /// Counts unscaled frame time only while unflushed text exists. Each flush resets the countdown
    /// to one second, so with a line logged every 16 ms frame the flush happens about every 63
    /// frames.
    /// </summary>
    private void TickFileLog(float dt)
    {
      if (!fileLogDirty) return;
      fileLogFlushIn -= dt;
      if (fileLogFlushIn <= 0f) FlushFileLog();
    }
    private void FlushFileLog()
    {
      if (!fileLogDirty) return;
      // The flag is cleared and the countdown restarted before Flush, so a flush that throws does
      // not leave the next frame retrying it.
      fileLogDirty = false;
      fileLogFlushIn = 1f;
      try { fileLog.Flush(); }
      catch (IOException ex) { DisableFileLog(ex); }
    }
    /// <summary>
    /// Detaches the writer from the field before disposing it, so any logging that runs afterwards
    /// sees null instead of the broken stream. An IOException from Dispose is ignored, because the
    /// buffered text may fail to write again.
    /// </summary>
    private void DisableFileLog(IOException error)
    {
      StreamWriter failed = fileLog;
      fileLog = null;
      fileLogDirty = false;
      try { failed.Dispose(); }
      catch (IOException) { }
      Log.LogWarning("File log disabled: " + error.Message);
    }
    private void CloseFileLog(string message)
    {
      // The closing message is written first, while the writer still exists; Close below pushes it
      // out together with anything else still buffered.
      WriteFileLog(message, false);
      // If the file log was never opened or was already disabled, only the console side of logging
      // remains and nothing is closed.
      if (fileLog == null) return;
      StreamWriter writer = fileLog;
      fileLog = null;
      fileLogDirty = false;
      try { writer.Close(); }
      catch (IOException ex) { Log.LogWarning("File log close failed: " + ex.Message); }
    }
    /// <summary>
    /// Scans the whole command line and matches switch names case-insensitively. Switches that take
    /// a value read the next argument but do not skip it, so that value is also compared against
    /// switch names. A later copy of a switch overwrites an earlier one. Any exception stops the
    /// scan but keeps what was already set.
    /// </summary>
    private void ParseArgs()
    {
      try
      {
        string[] a = Environment.GetCommandLineArgs();
        for (int i = 0; i < a.Length; i++)
        {
          string s = a[i];
          if (string.Compare(s, "-etgm-listen", true) == 0 && i + 1 < a.Length)
          {
            int p;
            // The port must be above zero and no larger than TrapOwnerFamily, otherwise the switch
            // is ignored and StartListen falls back to the configured listen port.
            if (int.TryParse(a[i + 1], out p) && p > 0 && p <= TrapOwnerFamily)
              requestedListenPort = p;
          }
          else if (string.Compare(s, "-etgm-connect", true) == 0 && i + 1 < a.Length)
          {
            IPEndPoint target;
            // cfgRemotePort.Value is passed along with the text, and the warning below names IPv4
            // or IPv4:port as the accepted forms.
            if (ParseConnectTarget(a[i + 1], cfgRemotePort.Value, out target))
            {
              pendingConnectEndpoint = target;
              ipField = target.Address.ToString();
              // Setting Connecting here is what makes StartListen keep the link in Connecting
              // instead of switching it to Listening.
              link = LinkState.Connecting;
            }
            else
              Log.LogWarning("-etgm-connect requires an IPv4 address or IPv4:port; ignoring invalid target.");
          }
          else if (string.Compare(s, "-etgm-autohost", true) == 0) hosting = true;
          else if (string.Compare(s, "-etgm-godmode", true) == 0 && i + 1 < a.Length)
          {
            bool requested;
            if (bool.TryParse(a[i + 1], out requested))
              godModeOverride = requested;
          }
          else if (string.Compare(s, "-etgm-perf", true) == 0) perfReportAlways = true;
          else if (string.Compare(s, "-etgm-verbose-logs", true) == 0) verboseLogs = true;
          else if (string.Compare(s, "-etgm-frame-series", true) == 0)
          {
            bool enabled;
            // A bare switch, or one followed by text that is not a boolean, turns this on. For
            // example, "-etgm-frame-series false" gives false, while "-etgm-frame-series
            // -etgm-debug" gives true.
            FrameSeriesEnabled = i + 1 < a.Length && bool.TryParse(a[i + 1], out enabled)
                ? enabled
                : true;
          }
          else if (string.Compare(s, "-etgm-debug", true) == 0)
          {
            bool enabled;
            // Same rule as the frame-series switch. The result becomes an override that
            // DebugModeEnabled prefers over the config value.
            debugModeOverride = i + 1 < a.Length && bool.TryParse(a[i + 1], out enabled)
                ? enabled
                : true;
          }
          else if (string.Compare(s, "-etgm-showui", true) == 0) panelOpen = true;
          else if (string.Compare(s, "-etgm-tag", true) == 0 && i + 1 < a.Length) tag = a[i + 1];
          else if (string.Compare(s, "-etgm-window", true) == 0 && i + 1 < a.Length)
          {
            // For example, "1280x720" gives winW 1280 and winH 720. Only a lowercase x separates
            // the parts, so "1280X720" splits into one part and is ignored.
            string[] d = a[i + 1].Split('x');
            int ww, wh;
            if (d.Length == 2 && int.TryParse(d[0], out ww) && int.TryParse(d[1], out wh))
            {
              winW = ww;
              winH = wh;
              wantWindow = true;
            }
          }
          else if (string.Compare(s, "-etgm-pos", true) == 0 && i + 1 < a.Length)
          {
            // For example, "100,50" gives winX 100 and winY 50. Anything other than exactly two
            // integers leaves the position request unset.
            string[] d = a[i + 1].Split(',');
            int ix, iy;
            if (d.Length == 2 && int.TryParse(d[0], out ix) && int.TryParse(d[1], out iy))
            {
              winX = ix;
              winY = iy;
              wantWindowPosition = true;
            }
          }
          else if (string.Compare(s, "-etgm-steam-backend", true) == 0 && i + 1 < a.Length)
          {
            string backend = a[i + 1];
            // "sockets" and "sns" select the sockets backend, while "p2p" and "legacy" select
            // legacy P2P. Any other value leaves requestedSteamBackend as it was.
            if (string.Compare(backend, "sockets", true) == 0 ||
                string.Compare(backend, "sns", true) == 0)
              requestedSteamBackend = SteamBackendKind.Sockets;
            else if (string.Compare(backend, "p2p", true) == 0 ||
                string.Compare(backend, "legacy", true) == 0)
              requestedSteamBackend = SteamBackendKind.LegacyP2P;
            else
              Log.LogWarning("-etgm-steam-backend got an unknown value " + backend +
                  "; keeping " + TransportName(TransportKind.Steam) + ".");
          }
        }
      }
      catch (Exception ex) { Log.LogWarning("Arg parse failed: " + ex.Message); }
    }
    private void StartListen()
    {
      // A port given on the command line gets one bind attempt at exactly that port. Otherwise the
      // configured port is used with 8 attempts passed to TryBind.
      int basePort = requestedListenPort > 0 ? requestedListenPort : cfgListenPort.Value;
      int tries = requestedListenPort > 0 ? 1 : 8;
      SocketError bindError = (SocketError)(-1);
      udpTransport = new UdpTransport();
      int port;
      string message;
      if (udpTransport.TryBind(
          basePort,
          tries,
          out port,
          out bindError,
          out message))
      {
        receiveBufferBytes = udpTransport.ReceiveBufferBytes;
        sendBufferBytes = udpTransport.SendBufferBytes;
        boundPort = port;
        listenFailed = false;
        // With a Steam transport in use, the UDP socket is still bound but is not made the active
        // transport.
        if (!UsesSteamTransport)
        {
          activeTransport = udpTransport;
          activeTransportKind = TransportKind.Udp;
        }
        // The pending connect target is applied and port-scoped identity is set only after a port
        // is known, and both run before the link state is settled.
        ApplyPendingConnectTarget();
        ApplyPortScopedIdentity();
        if (link != LinkState.Connecting) link = LinkState.Listening;
        LogBoth(message);

        // The file is keyed by PID and contains the exact bound port.
        try
        {
          string directory = Path.Combine(Paths.PluginPath, "etgm_logs");
          readyFilePath = Path.Combine(
              directory,
              "udp-ready-" + Process.GetCurrentProcess().Id + ".txt");
          // The marker holds the bind message on the first line and the bound port number on the
          // second.
          File.WriteAllText(
              readyFilePath,
              message + Environment.NewLine + port);
        }
        catch (Exception exception)
        {
          LogBoth("UDP ready marker failed: " + exception.Message);
        }
      }
      else
      {
        if (!string.IsNullOrEmpty(message)) LogBoth(message);
        // On failure the link drops to Idle, and linkError records the base port and socket error,
        // for example "UDP bind failed at 7777 (AddressAlreadyInUse)".
        listenFailed = true;
        link = LinkState.Idle;
        linkError = "UDP bind failed at " + basePort + " (" + bindError + ")";
        LogCritical("UDP listen failed: " + linkError);
      }
    }
    private void Update()
    {
      // Unscaled time keeps log flushing, network timers and god-mode checks running while the
      // game's time scale is changed or paused.
      float dt = Time.unscaledDeltaTime;
      ProfileBeginFrame(dt);
      double ps = Time.realtimeSinceStartup;
      ProfileBegin();
      TickFileLog(dt);
      PerfArms.Tick(Time.realtimeSinceStartup);
      TickCrestConversation();
      TickHudCorner();
      TickNpcResponses(false);
      TickNpcConversationLocks(false);
      TickNpcTransactions();
      // Until a GameManager exists, only the ticks above run, and the frame is closed out without
      // touching the governor, allocation tracking or sessionTick.
      if (!GameManager.HasInstance)
      {
        ProfileMark("prelude");
        ProfileFrame(Time.realtimeSinceStartup - ps);
        return;
      }
      SyncUiLanguageState();
      TickNpcGunslingTasks(false);
      TickNpcWinchesterGames();
      TickGunonReplays();
      TickGuideReplays();
      TickConvictReplays();
      AllocFrameBegin();
      // Governor timestamps are milliseconds built from Stopwatch ticks. For example, a timestamp
      // of 25,000,000 at a frequency of 10,000,000 gives 2500.0.
      workGovernor.BeginFrame(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      ResetEnvironmentScanBudget();
      ResetHostHitBudget();
      ProfileMark("prelude");
      TickContentPrewarm();
      sessionTick++;
      // Each workGovernor.Enter is closed by an Exit before the next Enter, and the numeric
      // argument is passed through as it stands.
      workGovernor.Enter(
          9,
          Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      // Allocation sampling for these early sections runs only when tickSectionAllocEnabled is
      // set, otherwise 0 is handed to TickSectionEnd. The later numbered sections call
      // TickSectionBegin without that check.
      long ta = tickSectionAllocEnabled ? TickSectionBegin() : 0L;
      EnforceWindowArrangement();
      TickSectionEnd(36, ta);
      workGovernor.Exit(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      ProfileMark("window");
      ta = tickSectionAllocEnabled ? TickSectionBegin() : 0L;
      TickKeyConflictNotice();
      TickSectionEnd(37, ta);
      // Hotkeys are not read while nativeRebindTarget is zero or higher. The drop-info key is also
      // ignored while a dfTextbox has focus, so typing into it does not toggle the panel.
      if (nativeRebindTarget < 0 && Input.GetKeyDown(cfgToggleKey.Value)) ToggleNetworkUi();
      if (nativeRebindTarget < 0 && cfgInviteKey != null &&
          Input.GetKeyDown(cfgInviteKey.Value)) SteamInviteFromGame();
      if (nativeRebindTarget < 0 && !(dfGUIManager.ActiveControl is dfTextbox) &&
          cfgDropInfoToggleKey != null && Input.GetKeyDown(cfgDropInfoToggleKey.Value))
        ToggleDropInfoPanelEnabled();
      coopCommsHud.Tick(this);
      // GodMode remains before receive; maintenance and transmission remain
      // after receive.
      ta = tickSectionAllocEnabled ? TickSectionBegin() : 0L;
      TickGodMode(dt);
      TickSectionEnd(38, ta);
      ta = tickSectionAllocEnabled ? TickSectionBegin() : 0L;
      TickSteamSocketsFlow();
      TickSectionEnd(TickAllocSlotSteamSocketsFlow, ta);
      ta = tickSectionAllocEnabled ? TickSectionBegin() : 0L;
      // Transport recovery runs before and after PumpReceive, and once more at the end of the
      // frame, so recovery work raised by received packets is handled within the same frame.
      ProcessTransportRecovery();
      TickSectionEnd(40, ta);
      workGovernor.Enter(
          0,
          Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      ta = tickSectionAllocEnabled ? TickSectionBegin() : 0L;
      PumpReceive();
      TickSectionEnd(41, ta);
      ta = tickSectionAllocEnabled ? TickSectionBegin() : 0L;
      ProcessTransportRecovery();
      TickSectionEnd(42, ta);
      workGovernor.Exit(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      ProfileMark("net");
      TickGunSoulReset();
      reconnectWait.Tick(this);
      // While a gun soul reset exists and its phase is below 3, the frame is cut short. Only
      // session exit, peer maintenance, sending and network emulation run, and the emulation trace
      // is not logged. A null reset takes the full path.
      if (gunSoulReset != null && gunSoulReset.frame.phase < 3)
      {
        TickNativeSessionExit();
        TickNativeSessionExitTeardown();
        TickPeerMaintenance(dt);
        TickSend(dt);
        if (udpTransport != null) udpTransport.TickNetworkEmulation();
        workGovernor.EndFrame(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency, dt * 1000.0);
        AllocFrameEnd();
        ProfileMark("reset");
        ProfileFrame(Time.realtimeSinceStartup - ps);
        return;
      }
      workGovernor.Enter(2, Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      // From here on each tick gets its own numbered section, and the numbers are what
      // TickSectionEnd reports under.
      long natExitSection = TickSectionBegin();
      TickNativeSessionExit();
      TickSectionEnd(0, natExitSection);
      natExitSection = TickSectionBegin();
      TickNativeSessionExitTeardown();
      TickSectionEnd(1, natExitSection);
      natExitSection = TickSectionBegin();
      TickPeerMaintenance(dt);
      TickSectionEnd(2, natExitSection);
      natExitSection = TickSectionBegin();
      TickRecoveryBarrier();
      TickSectionEnd(3, natExitSection);
      natExitSection = TickSectionBegin();
      TickParticipantHello(dt);
      TickSectionEnd(4, natExitSection);
      natExitSection = TickSectionBegin();
      TickClientRecovery(dt);
      TickSectionEnd(5, natExitSection);
      natExitSection = TickSectionBegin();
      TickHostCheckpoints(dt);
      TickSectionEnd(6, natExitSection);
      if (udpTransport != null)
      {
        natExitSection = TickSectionBegin();
        string traceMessage = udpTransport.TickNetworkEmulation();
        TickSectionEnd(7, natExitSection);
        // Emulation may return a trace line, and a null return means there is nothing to log this
        // frame.
        if (traceMessage != null) LogBoth(traceMessage);
      }
      natExitSection = TickSectionBegin();
      TickSend(dt);
      TickSectionEnd(8, natExitSection);
      natExitSection = TickSectionBegin();
      TickSession(dt);
      TickSectionEnd(9, natExitSection);
      TickSuperhot(dt);
      natExitSection = TickSectionBegin();
      TickSteamBridge(dt);
      TickSectionEnd(10, natExitSection);
      natExitSection = TickSectionBegin();
      TickGroundLootSweep();
      TickSectionEnd(11, natExitSection);
      natExitSection = TickSectionBegin();
      TickFoyerLobby(dt);
      TickSectionEnd(12, natExitSection);
      natExitSection = TickSectionBegin();
      TickFoyerGate(dt);
      TickSectionEnd(13, natExitSection);
      workGovernor.Exit(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      ProfileMark("session");

      AllocMarkSession();
      workGovernor.Enter(5, Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      // ProfileGhostBegin and ProfileGhostPart split ghost, companion, enemy and status work into
      // parts 0 to 4. The cosmetic ticks between them are counted in no part.
      long gp = ProfileGhostBegin();
      TickGhosts(dt);
      ProfileGhostPart(0, gp);
      TickPlayerCosmicSource();
      TickPlayerCosmicBodies();
      TickCompatPersistentVisuals();
      TickPlayerBattleStandard();
      TickPlayerRageFace();
      TickPlayerJetpack();
      TickGunLight();
      TickTalkingGun();
      TickBlackHolePresentation();
      TickPlayerCheese();
      TickPlayerCardboard();
      TickPlayerCigarette();
      TickPlayerDownwellAfterImage();
      gp = ProfileGhostBegin();
      TickCompanions(dt);
      ProfileGhostPart(1, gp);
      TickCompanionPetting();
      TickBabyDragun();
      gp = ProfileGhostBegin();
      TickEnemySync(dt);
      ProfileGhostPart(2, gp);
      gp = ProfileGhostBegin();
      TickEnemyStatus(dt);
      ProfileGhostPart(3, gp);
      gp = ProfileGhostBegin();
      TickStatusCrystals(dt);
      TickMagnificence(dt);
      TickSpice(dt);
      TickClover(dt);
      TickJammed(dt);
      TickLordOfTheJammed(dt);
      TickCorpseSync(dt);
      ProfileGhostPart(4, gp);
      ProfileMark("ghosts");

      // Each ProfileCombatMark charges the time since the previous mark to the named part, so
      // moving a tick across a mark changes which part it is reported under.
      ProfileCombatBegin();
      TickCombat(dt);
      TickEnemySubParts(dt);
      ProfileCombatMark(CombatProfilePart.Core);

      TickConsumablesHudScope();
      // The consumables HUD is ticked only when the game's UI root exists. The scope tick above it
      // runs either way.
      if (GameUIRoot.Instance != null) TickConsumablesHud(GameUIRoot.Instance);
      ProfileCombatMark(CombatProfilePart.ConsumablesHud);
      TickDeathSummary(dt);
      ProfileCombatMark(CombatProfilePart.DeathSummary);
      TickProjectileSync(dt);
      UpdateProjectileReflectionLeasePrefetch();
      TickProjectileReflectionTransport();
      ProfileCombatMark(CombatProfilePart.Projectiles);
      workGovernor.Exit(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      workGovernor.Enter(
          3,
          Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);

      TickPlayerShots(dt);
      TickBigShotgunPresentation();
      TickInstantSlow();
      TickPlayerImpactAudio(dt);
      TickPlayerBurnBurst();
      TickPlayerItemPoof();
      TickCompatAttachedVfx();
      TickCompatWorldPointVfx();
      TickKickableKickAudio();
      TickCatalogRequests(dt);
      ProfileCombatMark(CombatProfilePart.PlayerShots);
      workGovernor.Exit(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      workGovernor.Enter(
          6,
          Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      TickPlayerMeshes(dt);
      TickScarfMesh();
      ProfileCombatMark(CombatProfilePart.PlayerMeshes);
      workGovernor.Exit(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      workGovernor.Enter(3, Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      TickRocketSync(dt);
      ProfileCombatMark(CombatProfilePart.Rockets);
      TickBossSync(dt);
      TickBossDialogue();
      TickBossMusic();
      TickBossActorVisuals(dt);
      TickLichCosmic(dt);
      TickReplicaRenderReassert();
      TickBossChildren();
      TickBossDeathView();
      StepHelicopterDeaths();
      TickRoomLighting();
      TickBashelliskDeathCaptures();
      TickDemonWallDeathCaptures(false);
      TickDemonWallDeathStreams();
      TickDemonWallDeathSender();
      TickBashelliskDeathStreams();
      TickDragunIntroCaptures();
      TickDragunIntroStreams();
      TickCannonbalrogSmokeCaptures();
      TickCannonbalrogSmokeStreams();
      TickCannonbalrogSmokeSender();
      TickMineFlayerTrailCaptures();
      TickMineFlayerTrailStreams();
      TickMineFlayerTrailSender();
      ProfileCombatMark(CombatProfilePart.BossPresentation);
      TickEnemyLaserSights(dt);
      TickMimicBeams(dt);
      TickEnemyBeamHolds(dt);
      TickClientEnemyBeamDamage();
      TickClientGunjurerBulletAbsorb();
      TickDaggerReticles(dt);
      TickTreadnaughtPresentation(dt);
      TickBeholsterCharge(dt);
      TickEnemyExplosionVisuals();
      TickFuselierTraps();
      TickReinforcementVfx();
      TickAuthoredAudioTransport();
      TickStatueEyeGlow();
      TickGullOutro();
      ProfileCombatMark(CombatProfilePart.Telegraphs);
      workGovernor.Exit(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      ProfileMark("combat");
      workGovernor.Enter(
          5,
          Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      TickPlayerVitals(dt);
      TickPlayerViewport(dt);
      TickCoopLifecycle(dt);
      TickClientHotJoinAutoWarp();
      TickMidRunJoiners();
      TickGhostShots(dt);
      TickCoopPastDuel();
      TickNumberTwo();
      TickRemoteTargets(dt);
      workGovernor.Exit(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      ProfileMark("vitals");
      TickNetworkRooms(dt);
      TickNetworkChallengeRooms(dt);
      TickNpcOxSources(dt);
      TickNetworkAdrenaline(dt);
      TickRoomChallengePlaceables();
      TickForgeHammers();
      TickMovingHazards(dt);
      TickGripMasterBanish();
      TickBelloReactions();
      TickBelloPresentation();
      TickCircleBurstChallenge();
      TickRoomVisibilityDiagnostic();
      ProfileMark("rooms");

      long wsec = WorldTickSectionBegin();
      TickBossAssemblies(dt);
      WorldTickSectionEnd(0, wsec);
      // Meduzi corpse terminals are flushed between boss assemblies and room presentation, outside
      // any world section.
      FlushMeduziCorpseTerminals();
      wsec = WorldTickSectionBegin();
      TickRoomPresentation(dt);
      WorldTickSectionEnd(1, wsec);

      workGovernor.Enter(
          7,
          Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      wsec = WorldTickSectionBegin();
      TickEnvironment(dt);
      WorldTickSectionEnd(2, wsec);
      wsec = WorldTickSectionBegin();
      TickShrines(dt);
      WorldTickSectionEnd(3, wsec);
      TickHuntProgress();
      wsec = WorldTickSectionBegin();
      TickHeartStorage(dt);
      WorldTickSectionEnd(4, wsec);
      TickEnemyKillProgress();
      wsec = WorldTickSectionBegin();
      TickMinigameAuthority(dt);
      WorldTickSectionEnd(4, wsec);
      TickBossFlagProgress();
      wsec = WorldTickSectionBegin();
      TickMineCart(dt);
      WorldTickSectionEnd(5, wsec);
      wsec = WorldTickSectionBegin();
      TickDoorLock(dt);
      WorldTickSectionEnd(6, wsec);
      wsec = WorldTickSectionBegin();
      TickDoorLordScene();
      WorldTickSectionEnd(6, wsec);
      wsec = WorldTickSectionBegin();
      TickChestCarry(dt);
      WorldTickSectionEnd(7, wsec);
      wsec = WorldTickSectionBegin();
      TickMapTeleport(dt);
      WorldTickSectionEnd(8, wsec);
      workGovernor.Exit(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      workGovernor.Enter(
          3,
          Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      wsec = WorldTickSectionBegin();
      TickDeferredBlanks();
      WorldTickSectionEnd(9, wsec);
      wsec = WorldTickSectionBegin();
      TickActiveItemRequests(dt);
      WorldTickSectionEnd(10, wsec);
      wsec = WorldTickSectionBegin();
      TickActiveItemShieldBlock();
      WorldTickSectionEnd(11, wsec);
      wsec = WorldTickSectionBegin();
      TickDamageCreditLedger();
      WorldTickSectionEnd(12, wsec);
      wsec = WorldTickSectionBegin();
      PruneDeathDescriptors();
      PruneErasedActors();
      PruneFinalizedHostDeaths();
      WorldTickSectionEnd(13, wsec);
      wsec = WorldTickSectionBegin();
      TickSummonedEntities();
      WorldTickSectionEnd(14, wsec);
      workGovernor.Exit(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      wsec = WorldTickSectionBegin();
      FlushSlowHandlerSamples();
      WorldTickSectionEnd(15, wsec);
      // This governor scope stays open across the blank relay, spectre, UI and pickup ticks until
      // the Exit after the last transport recovery.
      workGovernor.Enter(
          9,
          Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
      wsec = WorldTickSectionBegin();
      TickBlankRelay();
      WorldTickSectionEnd(16, wsec);
      wsec = WorldTickSectionBegin();
      TickSpectrePhase(dt);
      WorldTickSectionEnd(17, wsec);
      ProfileMark("world");

      ta = TickSectionBegin();
      TickPlayerName(dt);
      TickSectionEnd(14, ta);
      ta = TickSectionBegin();
      TickPauseMenuLabel();
      TickSectionEnd(15, ta);
      ta = TickSectionBegin();
      TickReopenNetworkMenu();
      TickSectionEnd(16, ta);
      ta = TickSectionBegin();
      TickFoyerRestart();
      TickSectionEnd(17, ta);
      ta = TickSectionBegin();
      TickNativeKeyRebind();
      TickSectionEnd(18, ta);
      ProfileMark("ui");
      ta = TickSectionBegin();
      TickExitGate(dt);
      TickSectionEnd(TickSlotExitGate, ta);
      ta = TickSectionBegin();
      TickMasteryAndHiddenFloor();
      TickSectionEnd(20, ta);
      ta = TickSectionBegin();
      TickSharedPickups(dt);
      TickSectionEnd(21, ta);
      ta = TickSectionBegin();
      TickCurrency(dt);
      TickSectionEnd(22, ta);
      ta = TickSectionBegin();
      TickGoop();
      TickSectionEnd(TickSlotGoop, ta);
      ta = TickSectionBegin();
      TickGoopResend();
      TickSectionEnd(24, ta);
      ta = TickSectionBegin();
      TickGoopRequest();
      TickSectionEnd(TickSlotGoopRequest, ta);
      ta = TickSectionBegin();
      TickGoopRepair();
      TickSectionEnd(26, ta);
      ta = TickSectionBegin();
      TickGoopBaselineOutbox();
      TickSectionEnd(TickSlotGoopBaselineOutbox, ta);
      ta = TickSectionBegin();
      ServiceCatalogBroadcast();
      TickSectionEnd(28, ta);
      ta = TickSectionBegin();
      TickGoopBaselineInstall();
      TickSectionEnd(TickSlotGoopBaselineInstall, ta);
      ta = TickSectionBegin();
      TickPickupSharingInput();
      TickSectionEnd(30, ta);
      ta = TickSectionBegin();
      TickDropInfoText();
      TickSectionEnd(31, ta);
      ta = TickSectionBegin();
      TickPickupHighlight();
      TickSectionEnd(32, ta);
      ta = TickSectionBegin();
      TickSettlement(dt);
      TickSectionEnd(TickSlotSettlement, ta);
      ta = TickSectionBegin();
      TickFlipMonitor();
      TickSectionEnd(TickSlotFlipMonitor, ta);
      ta = TickSectionBegin();
      ProcessTransportRecovery();
      TickSectionEnd(TickSlotProcessTransportRecovery, ta);
      workGovernor.Exit(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);

      ProfileMark("tail");
      AllocMarkTail();
      // The frame length is given in milliseconds, for example dt 0.016 becomes 16.0.
      workGovernor.EndFrame(Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency, dt * 1000.0);
      TickLog(dt);
      AllocFrameEnd();
      ProfileMark("epilogue");
      ProfileFrame(Time.realtimeSinceStartup - ps);
    }

    /// <summary>
    /// Runs after every Update of the frame. It flushes the birth-group batch, the state coalescer
    /// and the Steam sockets frame, so output queued during Update is sent together once per frame.
    /// lp stays 0 when profiling is off.
    /// </summary>
    private void LateUpdate()
    {
      long lp = profileEnabled ? profileClock.ElapsedTicks : 0L;
      TickBlackHoleAuthority();
      TickNpcGunslingTasks(true);
      TickNpcWinchesterGames();
      TickDoctorPresentation();
      PrepareRemoteBabyDragun();
      TickPastScene();
      TickClientPilotPastPlay();
      AllocLateProbe();
      DrawSmoothing.Tick();
      FlushBirthGroupBatch(false);
      FlushStateCoalescer();
      if (steamSocketsTransport != null)
        steamSocketsTransport.FlushFrame();
      ProfileLateUpdate(lp);
    }

    /// <summary>
    /// A value from -etgm-debug, once set, wins over the config entry.
    /// </summary>
    private bool DebugModeEnabled
    {
      get
      {
        return debugModeOverride.HasValue ? debugModeOverride.Value : cfgDebugMode.Value;
      }
    }

    /// <summary>
    /// The command-line or runtime override wins over cfgGodMode, and SetDebugGodMode writes both
    /// so they agree.
    /// </summary>
    private bool DebugGodModeSelected
    {
      get
      {
        return godModeOverride.HasValue ? godModeOverride.Value : cfgGodMode.Value;
      }
    }

    /// <summary>
    /// Does nothing outside debug mode. Zeroing the timer and ticking with dt 0 applies the change
    /// at once instead of waiting for the next half-second check.
    /// </summary>
    private void SetDebugGodMode(bool enabled)
    {
      if (!DebugModeEnabled)
        return;

      godModeOverride = enabled;
      cfgGodMode.Value = enabled;
      godModeTimer = 0f;
      TickGodMode(0f);
    }

    // ===== GodMode =============================================================
    // GodMode only works in debug mode. Players it made invulnerable are
    // released again when it is turned off.
    private void TickGodMode(float dt)
    {
      // The player check runs at most every 0.5 seconds of summed unscaled time. The timer is
      // reset before the try block, so a swallowed exception is retried on the next check.
      if (!GameManager.HasInstance)
        return;
      godModeTimer -= dt;
      if (godModeTimer > 0f)
        return;
      godModeTimer = 0.5f;

      bool wantGod = DebugModeEnabled && DebugGodModeSelected;
      try
      {
        GameManager gm = GameManager.Instance;
        if (gm == null)
          return;
        for (int i = 0; i < gm.AllPlayers.Length; i++)
        {
          PlayerController pc = gm.AllPlayers[i];
          if (pc == null || pc.healthHaver == null)
            continue;

          // Only players not already protected are claimed and recorded in godModePlayers. Release
          // therefore touches only players that god mode itself made invulnerable, and Remove
          // returning false skips everyone else.
          if (wantGod && !pc.healthHaver.PreventAllDamage)
          {
            pc.healthHaver.PreventAllDamage = true;
            godModePlayers.Add(pc);
            LogBoth("GodMode: player " + i + " is now invulnerable.");
          }
          else if (!wantGod && godModePlayers.Remove(pc))
          {
            // A player held by downed or recovery protection keeps
            // PreventAllDamage; only the saved value is cleared.
            bool retainNativeFloorProtection = false;
            // Clearing the saved value means the downed or recovery protection no longer records
            // god-mode invulnerability as the player's earlier state.
            if (localDowned && pc == coopProtectedPlayer)
            {
              coopSavedPreventDamage = false;
              retainNativeFloorProtection = true;
            }
            if (pc == recoveryProtectedPlayer)
            {
              recoverySavedPreventDamage = false;
              retainNativeFloorProtection = true;
            }
            if (!retainNativeFloorProtection)
              pc.healthHaver.PreventAllDamage = false;
            LogBoth("GodMode: released player " + i + " invulnerability.");
          }
        }
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Always returns false.
    /// </summary>
    public static bool FocusSkip() { return false; }
  }
}
