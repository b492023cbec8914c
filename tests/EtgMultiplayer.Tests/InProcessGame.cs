using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace EtgMultiplayer.Tests {
    [CollectionDefinition("InProcessGame", DisableParallelization = true)]
    public class InProcessGameCollection : ICollectionFixture<InProcessGame> { }

    /// <summary>
    /// The start, in this test process: the plug-in is loaded as stubs/GameHost loads it (BepInEx's paths under a
    /// folder of its own, the [BepInPlugin] class added to a GameObject so Awake installs its hooks, then the host
    /// program's game state), and frames run when a test asks. The hooks land on the game stand-in's methods here,
    /// so a test calls those methods as the game would. One plug-in a process: every test class that uses it is in
    /// the "InProcessGame" collection.
    /// </summary>
    public sealed class InProcessGame : IDisposable {
        internal const string StartHostLabel = "Start Host (Wait for Players)";
        internal const string LaunchLabel = "Launch When All Ready";
        private bool runStarted;
        private HostRun client;

        public InProcessGame() {
            Folder = Path.Combine(Path.GetTempPath(), "etgm-tests", "in-process-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Paths.SetGameRoot(Folder);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            ListenPort = HostRun.FreeUdpPort();
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.local.etg.multiplayer.cfg"), "[Network]\nListenPort = " + ListenPort + "\n");
            var holder = new GameObject(nameof(EtgMultiplayerPlugin));
            UnityEngine.Object.DontDestroyOnLoad(holder);
            Plugin = holder.AddComponent<EtgMultiplayerPlugin>();
            Chainloader.PluginInfos[Plugin.Info.Metadata.GUID] = Plugin.Info;
            EtgmGameHost.GameSetup.Create();
            RunFrames(2);
        }

        internal string Folder { get; }
        internal int ListenPort { get; }
        internal EtgMultiplayerPlugin Plugin { get; }
        internal PlayerController Player => GameManager.Instance.PrimaryPlayer;
        internal HostRun Client => client;

        internal string LogText {
            get {
                string path = Path.Combine(Paths.PluginPath, "etgm_logs", "etgm_pid" + Process.GetCurrentProcess().Id + ".log");
                if (!File.Exists(path)) return "";
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        /// <summary>The plug-in's private methods and fields, for the state that its jobs read.</summary>
        internal object Call(string name, params object[] args) =>
            typeof(EtgMultiplayerPlugin).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Plugin, args);

        internal object Field(string name) =>
            typeof(EtgMultiplayerPlugin).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin);

        /// <summary>Runs frames at about 60 a second, as the host program does.</summary>
        internal void RunFrames(int count) {
            for (int i = 0; i < count; i++) {
                EngineLoop.RunFrame(1f / 60f);
                Thread.Sleep(16);
            }
        }

        /// <summary>Runs frames until the condition holds or the time is up; answers the condition.</summary>
        internal bool RunUntil(Func<bool> condition, int milliseconds) {
            var clock = Stopwatch.StartNew();
            while (!condition()) {
                if (clock.ElapsedMilliseconds > milliseconds) return condition();
                RunFrames(1);
            }
            return true;
        }

        internal bool RunUntilLog(int milliseconds, params string[] parts) =>
            RunUntil(() => LogText.Split('\n').Any(line => parts.All(line.Contains)), milliseconds);

        /// <summary>A key pressed for one frame, as the host program's typed "key" line does.</summary>
        internal void PressKey(KeyCode key) {
            Input.SimulateKeyDown(key);
            RunFrames(1);
            Input.SimulateKeyUp(key);
            RunFrames(1);
        }

        /// <summary>Clicks the drawn control with this label (it must be drawn in the next frame).</summary>
        internal void Click(string label) {
            GUI.QueueClick(label);
            RunFrames(2);
        }

        /// <summary>
        /// Hosts from the F9 panel and, once, lets a client host program join from its own process; answers that
        /// client, admitted to slot 1.
        /// </summary>
        internal HostRun HostWithClient() {
            if (client != null) return client;
            PressKey(KeyCode.F9);
            Click(StartHostLabel);
            PressKey(KeyCode.F9);
            client = new HostRun("in-process-client");
            // Its diagnostics show what it holds: the full snapshot ([diag], every 5 s) and the sounds it plays.
            client.Env["ETGM_AUDIO_TRACE"] = "1";
            client.Start("-etgm-connect", "127.0.0.1:" + ListenPort, "-etgm-listen", HostRun.FreeUdpPort().ToString(), "-etgm-verbose-logs");
            Assert.True(RunUntilLog(240000, "Participant attached:", "slot=1"), LogText + client.Output);
            Assert.True(RunUntil(() => client.LogText.Contains("Host assigned us slot 1"), 120000), client.LogText);
            return client;
        }

        /// <summary>
        /// Once, after HostWithClient: the run starts as users start it. Both players walk up to the Foyer's gate
        /// (held arrow keys: the host program's player walks in the Foyer, the gate is in the room's top wall, the
        /// wall stops them at the gate), the host opens its F9 panel and launches (the gate has usually begun the
        /// departure by itself by then: its button reads "Cancel Launch" and is left alone), the party departs
        /// (prepare, acks, countdown), the host's session starts and loads the first floor, the client follows it,
        /// and gameplay begins on both ends (the host's "LOBBY-LOAD-BEGIN members=", the client's "LOBBY-LOAD-BEGIN
        /// received slot=1"). Later calls return at once while the run goes on; after a return to the Foyer they start
        /// the next run.
        /// </summary>
        internal void StartRun() {
            if (runStarted && !GameManager.Instance.IsFoyer) return;
            HostRun c = HostWithClient();
            int hostMark = LogText.Length, clientMark = c.LogText.Length; // a later run's lines come after these
            c.Send("keydown UpArrow");
            Input.SimulateKeyDown(KeyCode.UpArrow);
            RunFrames(150);
            Input.SimulateKeyUp(KeyCode.UpArrow);
            PressKey(KeyCode.F9);
            if (GUI.DrawnLabels.Contains(LaunchLabel)) Click(LaunchLabel);
            bool started = RunUntil(() => LogText.Substring(hostMark).Contains("Session START."), 120000);
            c.Send("keyup UpArrow");
            PressKey(KeyCode.F9);
            Assert.True(started, LogText + c.LogText);
            Assert.True(RunUntil(() => c.LogText.Substring(clientMark).Contains("LOBBY-LOAD-BEGIN received slot=1"), 120000), LogText + c.LogText);
            Assert.True(RunUntil(() => LogText.Substring(hostMark).Contains("LOBBY-LOAD-BEGIN members="), 60000), LogText);
            runStarted = true;
        }

        public void Dispose() {
            if (client != null) {
                try { client.Send("quit"); client.WaitForExit(20000); } catch (Exception) { }
                client.Dispose();
            }
            EngineLoop.Quit();
        }
    }
}
