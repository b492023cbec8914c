using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Jobs 6 and 9 on the title screen (`--title`): the plug-in's MULTIPLAYER panel (EtgMultiplayerPlugin.NetworkMenu.*.cs,
    // .MetersAndAllocTimers.cs, .lobby.cs, .SteamLobby.Invites.cs, .SteamSession.cs, .SteamDirectory.cs), clicked as a user clicks its df controls, from creating a Steam room
    // to START GAME taking the team to the Foyer.
    public class MainMenuTests {
        [Fact]
        public void FromTheTitleARoomIsMadeJoinedFromTheBrowserAndByIpAndStartGameTakesTheTeamToTheFoyer() {
            using (var host = new HostRun("title-host"))
            using (var client = new HostRun("title-client"))
            using (var lan = new HostRun("title-lan")) {
                int hostPort = HostRun.FreeUdpPort();
                host.Env["ETGM_STEAM_ID"] = "76561190000000001";
                host.Env["ETGM_STEAM_NAME"] = "Alice";
                client.Env["ETGM_STEAM_DIR"] = Path.Combine(host.Folder, "steam");
                client.Env["ETGM_STEAM_ID"] = "76561190000000002";
                client.Env["ETGM_STEAM_NAME"] = "Bob";
                lan.Env["ETGM_STEAM_NAME"] = "Carol";
                host.Start("--title", "-etgm-steam-backend", "p2p", "-etgm-listen", hostPort.ToString(), "--seconds", "150");
                client.Start("--title", "-etgm-steam-backend", "p2p", "-etgm-listen", HostRun.FreeUdpPort().ToString(), "--seconds", "150");
                lan.Start("--title", "-etgm-listen", HostRun.FreeUdpPort().ToString(), "--seconds", "150");

                // The title menu, its platform button relabelled MULTIPLAYER; it opens the panel's room browser, whose
                // CREATE ROOM asks for a visibility, then makes the room: the host is in its team room.
                Assert.True(Shows(host, 90000, "NewGameButton=NEW GAME", "XboxLiveButton=MULTIPLAYER"), host.Output);
                host.Send("dfclick MULTIPLAYER");
                host.Send("dfclick EtgmSteamCreate");
                host.Send("dfclick EtgmSteamFriends");
                host.Send("dfclick EtgmSteamCreate");
                Assert.True(host.WaitForLog(30000, "Steam host session OPENED (lobby"), host.LogText);
                Assert.True(Shows(host, 20000, "EtgmMenuTitle=TEAM ROOM"), host.Output);

                // The client browses its friends' rooms, sees Alice's, selects it and joins from the browser.
                Assert.True(Shows(client, 90000, "XboxLiveButton=MULTIPLAYER"), client.Output);
                client.Send("dfclick MULTIPLAYER");
                client.Send("dfclick EtgmSteamFriends");
                Assert.True(Shows(client, 20000, "EtgmBrowserCell0_0=My Room", "EtgmBrowserCell0_1=Host · Alice", "EtgmBrowserCell0_2=1 / 4"), client.Output);
                client.Send("dfclick EtgmSteamRoom0");
                Assert.True(Shows(client, 20000, "EtgmBrowserJoin=JOIN SELECTED |"), client.Output);
                client.Send("dfclick EtgmBrowserJoin");
                Assert.True(client.WaitForLog(30000, "Host assigned us slot 1"), client.LogText);

                // The third has no Steam room to browse: on the panel's JOIN BY ID / IP page it clears the address box
                // with Backspace (the click selects the box's text), and CONNECT refuses the empty address in words.
                Assert.True(Shows(lan, 60000, "XboxLiveButton=MULTIPLAYER"), lan.Output);
                lan.Send("dfclick MULTIPLAYER");
                lan.Send("dfclick JOIN BY ID / IP");
                Assert.True(Shows(lan, 20000, "EtgmHostAddress=127.0.0.1", "EtgmConnect=CONNECT"), lan.Output);
                lan.Send("dfclick EtgmHostAddress");
                lan.Send("key Backspace");
                Assert.True(Shows(lan, 20000, "| EtgmHostAddress | "), lan.Output);
                lan.Send("dfclick EtgmConnect");
                Assert.True(Shows(lan, 20000, "EtgmConnectionStatus=Enter an IPv4 address or IPv4:port; IPv6 is not supported."), lan.Output);
                // Then it types the host's address and port into the box.
                lan.Send("dfclick EtgmHostAddress");
                lan.Send("type 127.0.0.1:" + hostPort);
                Assert.True(Shows(lan, 20000, "EtgmHostAddress=127.0.0.1:" + hostPort + " |"), lan.Output);
                lan.Send("dfclick EtgmConnect");
                Assert.True(lan.WaitForLog(30000, "Connecting to 127.0.0.1:" + hostPort + " over udp"), lan.LogText);
                Assert.True(lan.WaitForLog(30000, "Host assigned us slot 2"), lan.LogText);

                // All three wait in the team room, until the host presses START GAME.
                Assert.True(Shows(client, 20000, "EtgmMenuTitle=TEAM ROOM", "3/4", "EtgmSteamStart=WAITING FOR THE HOST TO START (disabled)"), client.Output);
                // Each one's own seat card carries its Steam persona name.
                Assert.True(Shows(lan, 20000, "EtgmMenuTitle=TEAM ROOM", "3/4", "EtgmBoardSlotName2=Carol |"), lan.Output);
                Assert.True(Shows(host, 20000, "3/4", "EtgmSteamStart=START GAME |"), host.Output);
                Assert.DoesNotContain("Announced identity", host.LogText + client.LogText + lan.LogText);
                host.Send("dfclick EtgmSteamStart");

                // The title is left on every end: each has its character in the Foyer, and the host counts all three
                // members there.
                Assert.True(host.WaitForLog(30000, "Foyer gate refused:", "foyer=7 members=7"), host.LogText);
                Assert.True(client.WaitForLog(10000, "Announced identity"), client.LogText);
                Assert.True(lan.WaitForLog(10000, "Announced identity"), lan.LogText);
                Assert.True(Shows(client, 10000), client.Output);

                foreach (HostRun run in new[] { host, client, lan }) run.Send("quit");
                foreach (HostRun run in new[] { host, client, lan }) Assert.Equal(0, run.WaitForExit(30000));
            }
        }

        // Job 9: on the JOIN BY ID / IP page, the address copied with Ctrl+C (the click selects it) and erased with
        // Backspace is pasted back with Ctrl+V.
        [Fact]
        public void TheAddressCopiedWithCtrlCIsPastedBackWithCtrlV() {
            using (var lan = new HostRun("title-paste")) {
                lan.Start("--title", "-etgm-listen", HostRun.FreeUdpPort().ToString(), "--seconds", "120");
                Assert.True(Shows(lan, 90000, "XboxLiveButton=MULTIPLAYER"), lan.Output);
                lan.Send("dfclick MULTIPLAYER");
                lan.Send("dfclick JOIN BY ID / IP");
                Assert.True(Shows(lan, 20000, "EtgmHostAddress=127.0.0.1"), lan.Output);
                lan.Send("dfclick EtgmHostAddress");
                lan.Send("keydown LeftControl");
                lan.Send("key C");
                Thread.Sleep(500);
                lan.Send("keyup LeftControl");
                lan.Send("key Backspace");
                Assert.True(Shows(lan, 20000, "| EtgmHostAddress | "), lan.Output);
                lan.Send("keydown LeftControl");
                lan.Send("key V");
                Assert.True(Shows(lan, 20000, "EtgmHostAddress=127.0.0.1"), lan.Output);
                lan.Send("quit");
                Assert.Equal(0, lan.WaitForExit(30000));
            }
        }

        // Asks the host program for the shown df controls until one answer holds every part (no parts: nothing shown).
        private static bool Shows(HostRun run, int milliseconds, params string[] parts) {
            var clock = Stopwatch.StartNew();
            do {
                int mark = run.Output.Length;
                run.Send("dflabels");
                Thread.Sleep(500);
                foreach (string line in run.Output.Substring(mark).Split('\n').Select(l => l.TrimEnd('\r')))
                    if (line.StartsWith("[GameHost] shown:") && (parts.Length == 0 ? line == "[GameHost] shown: " : parts.All(line.Contains)))
                        return true;
            } while (clock.ElapsedMilliseconds < milliseconds);
            return false;
        }
    }
}
