using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Jobs 1 and 2, from the start: the host program loads the plug-in as BepInEx and Unity would.
    public class StartTests {
        [Fact]
        public void AwakeBindsTheConfigOpensTheLogAndInstallsItsHooks() {
            using (var host = new HostRun("load")) {
                host.Start("--seconds", "3");
                Assert.Equal(0, host.WaitForExit(240000));
                string config = host.ConfigText;
                foreach (string section in new[] { "[Network]", "[UI]", "[Debug]", "[Gameplay]" }) Assert.Contains(section, config);
                Assert.Contains("ListenPort = 7777", config);
                string log = host.LogText;
                // The version line comes after the last hook group: a group that fails logs it and startup goes on.
                Assert.Contains("EtG Multiplayer v" + EtgMultiplayerPlugin.PluginVersion + " protocol", log);
            }
        }

        [Fact]
        public void AutohostListensOnTheGivenPortAndSaysSo() {
            int port = HostRun.FreeUdpPort();
            using (var host = new HostRun("host")) {
                host.Start("-etgm-autohost", "-etgm-listen", port.ToString(), "--seconds", "3");
                Assert.Equal(0, host.WaitForExit(240000));
                Assert.True(File.Exists(Path.Combine(host.LogsFolder, "udp-ready-" + host.Pid + ".txt")), host.Output);
            }
            // A port in use is noticed: with the configured ListenPort taken, the host binds the next one.
            using (var taken = new UdpClient(new IPEndPoint(IPAddress.Any, port)))
            using (var host = new HostRun("host-port-taken")) {
                Directory.CreateDirectory(Path.Combine(host.Folder, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(host.Folder, "BepInEx", "config", "com.local.etg.multiplayer.cfg"), "[Network]\nListenPort = " + port + "\n");
                host.Start("-etgm-autohost", "--seconds", "3");
                Assert.Equal(0, host.WaitForExit(240000));
                Assert.Contains("UDP_READY requested=" + port + " bound=" + (port + 1) + " ", host.LogText);
            }
        }
    }
}
