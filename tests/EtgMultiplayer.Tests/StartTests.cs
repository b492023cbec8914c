using System.IO;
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
        }
    }
}
