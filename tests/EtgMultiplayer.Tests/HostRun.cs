/*
 * Launches GameHost.exe under mono in a fresh temporary folder, gathers its standard output and
 * error into one shared buffer, and lets tests type lines to its input. Start must be called
 * first, since Pid, LogText, Send, WaitForExit, WaitForLog and Find all use the process it
 * creates. The log and config readers look under BepInEx inside the run folder, so they show only
 * what the program has written there so far. Dispose kills the process if it is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace EtgMultiplayer.Tests {
    /// <summary>
    /// Runs the start (stubs/GameHost, built beside the tests) under Mono in a working folder of its own, as the
    /// README's commands do, and reads what the plug-in writes there.
    /// </summary>
    internal sealed class HostRun : IDisposable {
        /// <summary>
        /// Two reader threads and the test code all use this buffer, so every access locks it.
        /// </summary>
        private readonly StringBuilder output = new StringBuilder();
        private Process process;

        internal HostRun(string name) {
            // The random eight-character hex suffix keeps repeated or parallel runs with the same
            // name in separate folders, for example "smoke-1a2b3c4d".
            Folder = Path.Combine(Path.GetTempPath(), "etgm-tests", name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Folder);
        }

        internal string Folder { get; }
        internal Dictionary<string, string> Env { get; } = new Dictionary<string, string>(); // set over the defaults in Start
        internal int Pid => process.Id;
        internal string Output { get { lock (output) { return output.ToString(); } } }
        internal string LogsFolder => Path.Combine(Folder, "BepInEx", "plugins", "etgm_logs");
        internal string ConfigText => File.ReadAllText(Path.Combine(Folder, "BepInEx", "config", "com.local.etg.multiplayer.cfg"));

        internal string LogText {
            get {
                // The file name carries this process's id, so only this run's log is read; until
                // that file exists the result is an empty string.
                string path = Path.Combine(LogsFolder, "etgm_pid" + Pid + ".log");
                if (!File.Exists(path)) return "";
                // ReadWrite and Delete sharing lets the log be read while the plug-in still holds
                // it open for writing.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var reader = new StreamReader(stream)) return reader.ReadToEnd();
            }
        }

        internal static int FreeUdpPort() {
            // Binding to port 0 lets the system pick an unused port, and the port is released when
            // the socket closes on return.
            using (var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) return ((IPEndPoint)socket.Client.LocalEndPoint).Port;
        }

        internal void Start(params string[] args) {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GameHost.exe");
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) {
                WorkingDirectory = Folder, UseShellExecute = false,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // This default steam folder sits inside the run folder, and an Env entry with the same
            // key, applied next, replaces it.
            info.EnvironmentVariables["ETGM_STEAM_DIR"] = Path.Combine(Folder, "steam");
            foreach (var pair in Env) info.EnvironmentVariables[pair.Key] = pair.Value;
            process = Process.Start(info);
            // Lines arrive on background threads, and a null Data marks the end of the stream, so
            // it is skipped.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        internal void Send(string line) {
            process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        internal int WaitForExit(int milliseconds) {
            // On timeout the process is killed and the exception message carries all captured
            // output.
            if (!process.WaitForExit(milliseconds)) {
                process.Kill();
                throw new TimeoutException("the host program did not stop:\n" + Output);
            }
            // The parameterless wait also lets the asynchronous readers drain, so Output is
            // complete before the exit code is returned.
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>Waits until the plug-in's log holds a line that contains every one of the parts.</summary>
        internal bool WaitForLog(int milliseconds, params string[] parts) {
            var clock = Stopwatch.StartNew();
            do {
                // A match needs one single line that contains all the parts, in any order.
                if (LogText.Split('\n').Any(line => parts.All(line.Contains))) return true;
                Thread.Sleep(100);
            } while (clock.ElapsedMilliseconds < milliseconds && !process.HasExited);
            // This last check catches a line written just before the deadline passed or the
            // process exited.
            return LogText.Split('\n').Any(line => parts.All(line.Contains));
        }

        /// <summary>Asks the program where the live objects of this name are (its typed "find" line); answers its reply.</summary>
        internal string Find(string name) {
            // Both the found and the not-found reply count, so either one ends the wait.
            Func<string[]> replies = () => Output.Split('\n').Where(line => line.StartsWith("[GameHost] " + name + " at ") || line.StartsWith("[GameHost] no object '" + name + "'")).ToArray();
            int before = replies().Length;
            Send("find " + name);
            var clock = Stopwatch.StartNew();
            while (replies().Length == before && clock.ElapsedMilliseconds < 5000 && !process.HasExited) Thread.Sleep(10);
            // Only replies after the earlier count belong to this request; the result is empty if
            // none came within five seconds or before exit.
            return replies().Skip(before).LastOrDefault() ?? "";
        }

        public void Dispose() {
            // The catch covers the process exiting between the HasExited check and Kill.
            try { if (process != null && !process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
        }
    }
}
