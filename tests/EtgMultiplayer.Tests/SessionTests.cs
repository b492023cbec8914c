using Xunit;

namespace EtgMultiplayer.Tests {
    // Jobs 3, 4 and 5, from the start: two host programs on this machine play together over 127.0.0.1.
    public class SessionTests {
        [Fact]
        public void ClientIsAdmittedToSlotOnePosesFlowBothWaysAndTheHostSeesItGo() {
            int hostPort = HostRun.FreeUdpPort(), clientPort = HostRun.FreeUdpPort();
            using (var host = new HostRun("session-host"))
            using (var client = new HostRun("session-client")) {
                host.Start("-etgm-autohost", "-etgm-listen", hostPort.ToString());
                Assert.True(host.WaitForLog(240000, "UDP_READY"), host.Output);
                client.Start("-etgm-connect", "127.0.0.1:" + hostPort, "-etgm-listen", clientPort.ToString());

                // Hello (9) -> admission and slot assignment (3).
                Assert.True(host.WaitForLog(240000, "Participant attached:", "slot=1"), host.LogText);
                Assert.True(client.WaitForLog(240000, "Host assigned us slot 1"), client.LogText);
                // Poses (1) arrive on both ends.
                Assert.True(host.WaitForLog(240000, "pose availability slot=1 hasPos false->true"), host.LogText);
                Assert.True(client.WaitForLog(240000, "pose availability slot=0 hasPos false->true"), client.LogText);

                client.Send("quit");
                Assert.Equal(0, client.WaitForExit(120000));
                // The client stops sending: after the 8 s peer timeout the host drops it and holds its seat.
                Assert.True(host.WaitForLog(60000, "P2 lost connection"), host.LogText);
                host.Send("quit");
                Assert.Equal(0, host.WaitForExit(120000));
            }
        }
    }
}
