using System;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Job 6, from the start: two host programs meet in a Steam room over the Steam stand-in (one lobby folder,
    // one Steam user each) with the legacy P2P backend.
    public class SteamRoomTests {
        [Fact]
        public void PanelStartHostOpensARoomAndAClientJoinsItByLobbyIdOverP2PAndGetsSlotOne() {
            const string HostId = "76561190000000001", ClientId = "76561190000000002";
            using (var host = new HostRun("steam-host"))
            using (var client = new HostRun("steam-client")) {
                host.Env["ETGM_STEAM_ID"] = HostId;
                host.Env["ETGM_STEAM_NAME"] = "Alice";
                client.Env["ETGM_STEAM_DIR"] = Path.Combine(host.Folder, "steam");
                client.Env["ETGM_STEAM_ID"] = ClientId;
                client.Env["ETGM_STEAM_NAME"] = "Bob";

                // The F9 panel's Start Host makes a Steam + LAN room while Steam is up: created, its data
                // published (first closed, then joinable), the host session opened on it.
                host.Start("-etgm-steam-backend", "p2p", "-etgm-showui", "-etgm-listen", HostRun.FreeUdpPort().ToString());
                host.Send("click Start Host (Wait for Players)");
                Assert.True(host.WaitForLog(240000, "Steam lobby metadata published:", "t=p2p1 joinable=1"), host.LogText);
                string lobby = Regex.Match(host.LogText, @"Steam host session OPENED \(lobby (\d+)\)").Groups[1].Value;
                Assert.NotEqual("", lobby);

                // A joiner's first P2P packet can reach the host before the host sees it enter the room (here an
                // empty packet on the bulk channel, in the Steam stand-in's datagram, sent early): the session
                // request is refused then, and comes again while the joiner keeps sending.
                string hostUser = File.ReadAllText(Path.Combine(host.Folder, "steam", "user-" + HostId + ".txt"));
                using (var early = new UdpClient()) {
                    byte[] datagram = new byte[12];
                    BitConverter.GetBytes(ulong.Parse(ClientId)).CopyTo(datagram, 0);
                    BitConverter.GetBytes(3).CopyTo(datagram, 8);
                    early.Send(datagram, datagram.Length, "127.0.0.1", int.Parse(Regex.Match(hostUser, @"port=(\d+)").Groups[1].Value));
                }
                Assert.True(host.WaitForLog(60000, "Steam P2P session request REFUSED from " + ClientId), host.LogText);

                // +connect_lobby: the client enters the room, checks its data and opens P2P to the host named there.
                client.Start("-etgm-steam-backend", "p2p", "-etgm-listen", HostRun.FreeUdpPort().ToString(), "+connect_lobby", lobby);
                Assert.True(client.WaitForLog(240000, "Steam lobby enter callback: response=1", "lobby=" + lobby), client.LogText);
                Assert.True(client.WaitForLog(60000, "Steam client session: host=" + HostId), client.LogText);
                Assert.True(host.WaitForLog(60000, "Steam P2P session request accepted from " + ClientId), host.LogText);
                // The hello over P2P admits the client to slot 1.
                Assert.True(host.WaitForLog(60000, "Participant attached:", "slot=1"), host.LogText);
                Assert.True(client.WaitForLog(60000, "Host assigned us slot 1"), client.LogText);

                // The client quits and leaves the room; the host sees the member go.
                client.Send("quit");
                Assert.Equal(0, client.WaitForExit(120000));
                Assert.True(host.WaitForLog(60000, "Steam lobby member left: " + ClientId), host.LogText);
                host.Send("quit");
                Assert.Equal(0, host.WaitForExit(120000));
            }
        }
    }
}
