using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Jobs 7 (recovery), 8 (player names) and 10 (command-line flags).
    public class RecoveryAndNamesTests {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        private static object Call(string name, params object[] args) {
            try { return typeof(EtgMultiplayerPlugin).GetMethod(name, Private).Invoke(null, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        private static void WriteConfig(HostRun run, string text) {
            string folder = Path.Combine(run.Folder, "BepInEx", "config");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "com.local.etg.multiplayer.cfg"), text);
        }

        // Jobs 7 and 10 from the start: a client that drops keeps its seat for 30 s; a newcomer in that time gets the
        // next seat, and the dropped participant (same -etgm-client-id, new process) is given its held seat back.
        [Fact]
        public void DroppedClientGetsItsHeldSeatBackWhileANewcomerTakesTheNext() {
            int hostPort = HostRun.FreeUdpPort();
            string identity = Guid.NewGuid().ToString("N");
            using (var host = new HostRun("seat-host"))
            using (var first = new HostRun("seat-first"))
            using (var newcomer = new HostRun("seat-newcomer"))
            using (var returning = new HostRun("seat-returning")) {
                // The newcomer and the returning client connect later from the F9 panel, to the config's RemotePort.
                WriteConfig(newcomer, "[Network]\nRemotePort = " + hostPort + "\n");
                WriteConfig(returning, "[Network]\nRemotePort = " + hostPort + "\n");
                host.Start("-etgm-autohost", "-etgm-listen", hostPort.ToString(), "--seconds", "150");
                first.Start("-etgm-connect", "127.0.0.1:" + hostPort, "-etgm-listen", HostRun.FreeUdpPort().ToString(),
                    "-etgm-client-id", identity, "--seconds", "150");
                newcomer.Start("-etgm-listen", HostRun.FreeUdpPort().ToString(), "--seconds", "150");
                returning.Start("-etgm-listen", HostRun.FreeUdpPort().ToString(), "-etgm-client-id", identity, "--seconds", "150");

                // -etgm-client-id is the identity the host admits.
                Assert.True(host.WaitForLog(90000, "Participant attached: " + identity, "slot=1"), host.LogText);
                first.Send("quit");
                Assert.Equal(0, first.WaitForExit(30000));
                Assert.True(host.WaitForLog(30000, "P2 lost connection; seat held 30s"), host.LogText);

                Assert.True(newcomer.WaitForLog(60000, "EtG Multiplayer v"), newcomer.Output);
                newcomer.Send("key F9");
                newcomer.Send("click Connect");
                Assert.True(newcomer.WaitForLog(20000, "Host assigned us slot 2"), newcomer.LogText + host.LogText);

                Assert.True(returning.WaitForLog(60000, "EtG Multiplayer v"), returning.Output);
                returning.Send("key F9");
                returning.Send("click Connect");
                Assert.True(returning.WaitForLog(20000, "Host assigned us slot 1"), returning.LogText + host.LogText);
                Assert.True(host.WaitForLog(5000, "P2 reconnected"), host.LogText);
            }
        }

        private static bool WaitForOutput(HostRun run, int milliseconds, string text) {
            var clock = Stopwatch.StartNew();
            while (!run.Output.Contains(text) && clock.ElapsedMilliseconds < milliseconds) System.Threading.Thread.Sleep(100);
            return run.Output.Contains(text);
        }

        /// <summary>Clicks through the title screen's MULTIPLAYER menu to its direct / resume page, then the button.</summary>
        private static void ClickOnResumePage(HostRun run, string button) {
            Assert.True(run.WaitForLog(90000, "EtG Multiplayer v"), run.Output);
            foreach (string control in new[] { "MULTIPLAYER", "EtgmIpTab", button }) {
                int clicks = run.Output.Split(new[] { "[GameHost] clicked " }, StringSplitOptions.None).Length;
                var clock = Stopwatch.StartNew();
                do {
                    run.Send("dfclick " + control);
                    System.Threading.Thread.Sleep(500);
                } while (run.Output.Split(new[] { "[GameHost] clicked " }, StringSplitOptions.None).Length == clicks && clock.ElapsedMilliseconds < 20000);
                Assert.True(clock.ElapsedMilliseconds < 20000, "no shown control " + control + ":\n" + run.Output);
            }
        }

        // Job 7 from the start. A host and a client (each with its own -etgm-recovery-dir) launch the run from the
        // Foyer: when the host leaves for the first floor every player's state is gathered into the host checkpoint
        // (host-<id>-slot-A.bin), and the client keeps its journal (client-<id>-slot-A.bin). Both programs then end.
        // Started again on the title screen (same identities, same ports, the save of slot A loaded at boot), the
        // host's MULTIPLAYER menu offers CONTINUE LAST RUN, which reopens the session on the checkpoint's floor with
        // both players; the client's offers REJOIN LAST RUN, which connects to the journal's host, is seated in its
        // old slot and receives its part of the host checkpoint.
        [Fact]
        public void RunWritesTheHostCheckpointAndClientJournalAndRestartedProgramsContinueAndRejoinFromThem() {
            int hostPort = HostRun.FreeUdpPort(), clientPort = HostRun.FreeUdpPort();
            string hostId = Guid.NewGuid().ToString("N"), clientId = Guid.NewGuid().ToString("N");
            string recovery = Path.Combine(Path.GetTempPath(), "etgm-tests", "recovery-" + hostId.Substring(0, 8));
            string hostFolder = Path.Combine(recovery, "host"), clientFolder = Path.Combine(recovery, "client");
            string checkpoint = Path.Combine(hostFolder, "host-" + hostId + "-slot-A.bin");
            string journal = Path.Combine(clientFolder, "client-" + clientId + "-slot-A.bin");
            string[] hostArgs = { "-etgm-listen", hostPort.ToString(), "-etgm-client-id", hostId, "-etgm-recovery-dir", hostFolder, "--seconds", "180" };
            string[] clientArgs = { "-etgm-listen", clientPort.ToString(), "-etgm-client-id", clientId, "-etgm-recovery-dir", clientFolder, "--seconds", "180" };

            using (var host = new HostRun("recovery-host"))
            using (var client = new HostRun("recovery-client")) {
                host.Start(new[] { "-etgm-autohost" }.Concat(hostArgs).ToArray());
                client.Start(new[] { "-etgm-connect", "127.0.0.1:" + hostPort }.Concat(clientArgs).ToArray());
                Assert.True(host.WaitForLog(120000, "Participant attached: " + clientId, "slot=1"), host.LogText + client.Output);
                Assert.True(client.WaitForLog(30000, "Host assigned us slot 1"), client.LogText);
                // Both walk to the Foyer's gate; the host launches from its F9 panel (unless the gate already began).
                client.Send("keydown UpArrow");
                host.Send("keydown UpArrow");
                System.Threading.Thread.Sleep(6000);
                host.Send("keyup UpArrow");
                host.Send("key F9");
                System.Threading.Thread.Sleep(1000);
                host.Send("click " + InProcessGame.LaunchLabel);
                Assert.True(host.WaitForLog(60000, "Checkpoint barrier started: destination=tt_castle players=2"), host.LogText + client.LogText);
                Assert.True(host.WaitForLog(30000, "Complete host checkpoint published: floor=1 players=2"), host.LogText + client.LogText);
                Assert.True(client.WaitForLog(30000, "LOBBY-LOAD-BEGIN received slot=1"), client.LogText);
                var clock = Stopwatch.StartNew();
                while (!File.Exists(journal) && clock.ElapsedMilliseconds < 30000) System.Threading.Thread.Sleep(200);
                Assert.True(File.Exists(journal), client.LogText);
                Assert.True(File.Exists(checkpoint), host.LogText);

                // The client is killed mid-run; started again on the title screen, its REJOIN LAST RUN restores its
                // journal and is seated in its old slot on the running host, playable.
                client.Dispose();
                using (var restarted = new HostRun("recovery-client-restarted")) {
                    restarted.Start(new[] { "--title" }.Concat(clientArgs).ToArray());
                    ClickOnResumePage(restarted, "EtgmRejoin");
                    Assert.True(restarted.WaitForLog(90000, "Client recovery acknowledged; original slot 1 is playable."), restarted.LogText + host.LogText);
                    Assert.DoesNotContain("Client restore failed", restarted.LogText);
                    restarted.Send("quit");
                    Assert.Equal(0, restarted.WaitForExit(30000));
                }
                host.Send("quit");
                Assert.Equal(0, host.WaitForExit(30000));
            }

            using (var host = new HostRun("recovery-host-again"))
            using (var client = new HostRun("recovery-client-again")) {
                host.Start(new[] { "--title" }.Concat(hostArgs).ToArray());
                client.Start(new[] { "--title" }.Concat(clientArgs).ToArray());
                ClickOnResumePage(host, "EtgmContinueHost");
                Assert.True(host.WaitForLog(30000, "Host continuation opened:", "destination=tt_castle players=2"), host.LogText + host.Output);
                Assert.True(host.WaitForLog(30000, "Host continuation restored original inventory, statistics and layout at floor 1"), host.LogText);
                ClickOnResumePage(client, "EtgmRejoin");
                Assert.True(client.WaitForLog(30000, "Connecting to 127.0.0.1:" + hostPort), client.LogText + client.Output);
                Assert.True(host.WaitForLog(60000, "Participant attached: " + clientId, "slot=1"), host.LogText);
                Assert.True(client.WaitForLog(30000, "Received authoritative host checkpoint: slot=1"), client.LogText);
                Assert.True(client.WaitForLog(30000, "Host checkpoint inventory prepared before native loading"), client.LogText);
                Assert.True(host.WaitForLog(60000, "Host acknowledged recovery handshake: slot=1"), host.LogText + client.LogText);
                Assert.True(client.WaitForLog(30000, "Client recovery acknowledged; original slot 1 is playable."), client.LogText);
            }
            Directory.Delete(recovery, true);
        }

        // Job 10: -etgm-connect (and the panel's Connect) take an IPv4 address with an optional port in 1..65535;
        // without one the configured RemotePort is used; anything else is refused.
        [Theory]
        [InlineData("127.0.0.1:7790", 7777, "127.0.0.1:7790")]
        [InlineData(" 127.0.0.1 ", 7778, "127.0.0.1:7778")]
        [InlineData("127.0.0.1:0", 7777, null)]
        [InlineData("127.0.0.1:65536", 7777, null)]
        [InlineData("127.0.0.1:", 7777, null)]
        [InlineData("localhost:7777", 7777, null)]
        [InlineData("::1", 7777, null)]
        [InlineData("127.0.0.1", 0, null)]
        [InlineData("", 7777, null)]
        public void ConnectTargetIsAnIPv4AddressWithAnOptionalPort(string text, int configuredPort, string expected) {
            object[] args = { text, configuredPort, null };
            bool parsed = (bool)typeof(EtgMultiplayerPlugin).GetMethod("ParseConnectTarget", Private).Invoke(null, args);
            Assert.Equal(expected != null, parsed);
            Assert.Equal(expected, args[2] == null ? null : args[2].ToString());
        }

        // Job 7: the recovery codec. Every file is magic, format, kind, a zero byte, the payload length and its
        // SHA-256; the reader hands back exactly what was packed and refuses anything else.
        [Fact]
        public void RecoveryFileReadsBackWhatWasPackedAndRefusesADamagedOne() {
            byte[] payload = Encoding.UTF8.GetBytes("journal body: slot 1, floor 3, 120 coins");
            foreach (byte kind in new byte[] { 1, 2, 3, 4 }) {
                byte[] packed = (byte[])Call("PackRecoveryFile", kind, payload);
                Assert.Equal(44 + payload.Length, packed.Length);
                Assert.Equal(payload, (byte[])Call("UnpackRecoveryFile", kind, packed));
                // Read as another kind: refused.
                Assert.Null(Call("UnpackRecoveryFile", (byte)(kind % 4 + 1), packed));
            }
            // A payload whose first 16 bytes are zero packs with the next format and still reads back.
            byte[] zeros = new byte[20];
            zeros[19] = 7;
            Assert.Equal(zeros, (byte[])Call("UnpackRecoveryFile", (byte)2, (byte[])Call("PackRecoveryFile", (byte)2, zeros)));

            byte[] good = (byte[])Call("PackRecoveryFile", (byte)2, payload);
            Func<Action<byte[]>, byte[]> damaged = change => { byte[] copy = (byte[])good.Clone(); change(copy); return copy; };
            Assert.Null(Call("UnpackRecoveryFile", (byte)2, damaged(b => b[0] ^= 1)));             // magic
            Assert.Null(Call("UnpackRecoveryFile", (byte)2, damaged(b => b[4] = 3)));              // format
            Assert.Null(Call("UnpackRecoveryFile", (byte)2, damaged(b => b[7] = 1)));              // reserved byte
            Assert.Null(Call("UnpackRecoveryFile", (byte)2, damaged(b => b[8]++)));                // length
            Assert.Null(Call("UnpackRecoveryFile", (byte)2, damaged(b => b[20] ^= 1)));            // hash
            Assert.Null(Call("UnpackRecoveryFile", (byte)2, damaged(b => b[b.Length - 1] ^= 1)));  // payload
            byte[] cut = new byte[good.Length - 1];
            Array.Copy(good, cut, cut.Length);
            Assert.Null(Call("UnpackRecoveryFile", (byte)2, cut));
            Assert.Null(Call("UnpackRecoveryFile", (byte)2, new byte[43]));
            // Older formats stay readable: kind 2 files written with format 12..17, kind 1 with 16.
            Assert.Equal(payload, (byte[])Call("UnpackRecoveryFile", (byte)2, damaged(b => b[4] = 12)));
            byte[] host = (byte[])Call("PackRecoveryFile", (byte)1, payload);
            host[4] = 16;
            Assert.Equal(payload, (byte[])Call("UnpackRecoveryFile", (byte)1, host));

            Assert.Throws<InvalidDataException>(() => Call("PackRecoveryFile", (byte)2, new byte[1048577]));
        }

        // Job 7: files on disk. A write replaces the old file whole (the old one kept as .bak), the reader gets the
        // newest payload, and a missing or cut-off file reads as nothing.
        [Fact]
        public void RecoveryFileOnDiskIsReplacedWholeAndACutFileReadsAsNothing() {
            string folder = Path.Combine(Path.GetTempPath(), "etgm-tests", "recovery-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string path = Path.Combine(folder, "nested", "client-x-slot-A.bin");
            Assert.Null(Call("ReadRecoveryFile", path, (byte)2));
            Call("WriteRecoveryFileCore", path, (byte)2, new byte[] { 1, 2, 3 });
            Call("WriteRecoveryFileCore", path, (byte)2, new byte[] { 4, 5, 6, 7 });
            Assert.Equal(new byte[] { 4, 5, 6, 7 }, (byte[])Call("ReadRecoveryFile", path, (byte)2));
            Assert.True(File.Exists(path + ".bak"));
            Assert.False(File.Exists(path + ".tmp"));
            Assert.Null(Call("ReadRecoveryFile", path, (byte)1));
            byte[] whole = File.ReadAllBytes(path);
            byte[] cut = new byte[whole.Length - 2];
            Array.Copy(whole, cut, cut.Length);
            File.WriteAllBytes(path, cut);
            Assert.Null(Call("ReadRecoveryFile", path, (byte)2));
            Directory.Delete(folder, true);
        }

        // Job 7: the background writer writes in submission order, keeps each write's failure on that write (the
        // later ones still run), and Stop finishes what was queued.
        [Fact]
        public void RecoveryWriterKeepsOrderReportsEachFailureAndDrainsOnStop() {
            var written = new System.Collections.Generic.List<string>();
            var writer = new RecoveryFileWriter((path, kind, payload) => {
                System.Threading.Thread.Sleep(5);
                if (path == "bad") throw new UnauthorizedAccessException("denied");
                lock (written) written.Add(path + ":" + kind + ":" + payload.Length);
            });
            RecoveryFileWriter.Write first = writer.Enqueue("a", 2, new byte[1]);
            RecoveryFileWriter.Write bad = writer.Enqueue("bad", 2, new byte[2]);
            RecoveryFileWriter.Write last = writer.Enqueue("c", 3, new byte[3]);
            writer.RequireSuccess(first);
            IOException failure = Assert.Throws<IOException>(() => writer.RequireSuccess(bad));
            Assert.IsType<UnauthorizedAccessException>(failure.InnerException);
            writer.Stop();
            Assert.True(writer.IsCompleted(last));
            Assert.Null(last.Error);
            Assert.Equal(new[] { "a:2:1", "c:3:3" }, written.ToArray());
            // A write after Stop starts the worker again.
            writer.RequireSuccess(writer.Enqueue("d", 1, new byte[4]));
            Assert.Equal("d:1:4", written[2]);
            writer.Stop();
        }

        // Job 8: message 130 carries one slot's name; only a packet that the sender's own builder could have
        // made (slot 0-3, 1-24 bytes, exact length, valid UTF-8, already cleaned) is taken.
        [Fact]
        public void NamePacketIsTakenOnlyWhenWholeAndClean() {
            byte[] packet = (byte[])Call("BuildPlayerNamePacket", 2, "  Ana <b>[x]</b>  ");
            Assert.Equal("Ana bx/b", Encoding.UTF8.GetString(packet, 8, packet[6]));
            Assert.Equal(2, packet[5]);
            Func<byte[], bool> complete = bytes => (bool)Call("IsCompletePlayerNamePacketSlice", new PacketSlice(bytes));
            Assert.True(complete(packet));
            // Names are cut at 24 bytes of UTF-8, never inside a character.
            byte[] longName = (byte[])Call("BuildPlayerNamePacket", 1, "a" + new string('\u20AC', 10));
            Assert.Equal(8 + 1 + 7 * 3, longName.Length);
            Assert.True(complete(longName));
            Assert.Null(Call("BuildPlayerNamePacket", 1, " \t<>"));

            Func<Action<byte[]>, byte[]> changed = change => { byte[] copy = (byte[])packet.Clone(); change(copy); return copy; };
            Assert.False(complete(changed(b => b[0] ^= 1)));       // magic
            Assert.False(complete(changed(b => b[5] = 4)));        // slot
            Assert.False(complete(changed(b => b[6]--)));          // length disagrees
            Assert.False(complete(changed(b => b[7] = 0)));        // capability byte
            Assert.False(complete(changed(b => b[8] = (byte)'<'))); // markup the sender would have cleaned
            Assert.False(complete(changed(b => b[8] = 0xC3)));     // broken UTF-8
            byte[] padded = (byte[])Call("BuildPlayerNamePacket", 0, "Bo");
            padded[9] = (byte)' ';
            Assert.False(complete(padded));                        // trailing space: not cleaned
            byte[] tooLong = new byte[8 + 25];
            Array.Copy(longName, tooLong, 8);
            tooLong[6] = 25;
            for (int i = 8; i < tooLong.Length; i++) tooLong[i] = (byte)'a';
            Assert.False(complete(tooLong));
        }
    }

    // Jobs 7 and 8 inside the host: the plug-in loaded in this process, a client host program joined.
    [Collection("InProcessGame")]
    public class RecoveryAndNamesTestsInGame {
        private readonly InProcessGame game;
        public RecoveryAndNamesTestsInGame(InProcessGame game) { this.game = game; }

        // Job 7: when the game loads a save (GameStatsManager.Load, hooked; the host program loads its slot at boot), the
        // plug-in reads that save slot's client journal and host checkpoint from its recovery folder, refuses damaged
        // ones, and names old files that carry no save slot without taking them.
        [Fact]
        public void SaveLoadReadsTheSlotsRecoveryFilesAndRefusesDamagedOrSlotlessOnes() {
            string identity = null;
            foreach (string line in game.LogText.Split('\n'))
                if (line.Contains("Participant identity derived for port " + game.ListenPort + ": "))
                    identity = line.Substring(line.LastIndexOf(' ') + 1).Trim();
            Assert.NotNull(identity);
            string folder = Path.Combine(Paths.ConfigPath, "EtgMultiplayerRecovery");
            Directory.CreateDirectory(folder);
            SaveManager.SaveSlot loaded = SaveManager.CurrentSaveSlot;
            // Two slots other than the loaded one: a load of the same slot again reads nothing new.
            SaveManager.SaveSlot damagedSlot = loaded == SaveManager.SaveSlot.B ? SaveManager.SaveSlot.C : SaveManager.SaveSlot.B;
            SaveManager.SaveSlot slotlessSlot = loaded == SaveManager.SaveSlot.D ? SaveManager.SaveSlot.A : SaveManager.SaveSlot.D;
            string[] damaged = {
                Path.Combine(folder, "client-" + identity + "-slot-" + damagedSlot + ".bin"),
                Path.Combine(folder, "host-" + identity + "-slot-" + damagedSlot + ".bin") };
            string[] slotless = { Path.Combine(folder, "client-" + identity + ".bin"), Path.Combine(folder, "host-" + identity + ".bin") };
            foreach (string path in damaged) File.WriteAllBytes(path, new byte[64]);
            try {
                SaveManager.CurrentSaveSlot = damagedSlot;
                GameStatsManager.Load();
                Assert.True(game.RunUntilLog(10000, "Recovery: Recovery file is damaged or incompatible."), game.LogText);
                Assert.True(game.RunUntilLog(10000, "Host checkpoint: Host checkpoint is damaged or incompatible."), game.LogText);

                foreach (string path in slotless) File.WriteAllBytes(path, new byte[64]);
                SaveManager.CurrentSaveSlot = slotlessSlot;
                GameStatsManager.Load();
                Assert.True(game.RunUntilLog(10000, "Recovery: Legacy co-op recovery file has no save slot info"), game.LogText);
                Assert.True(game.RunUntilLog(10000, "Host checkpoint: Legacy host continuation file has no save slot info"), game.LogText);
            } finally {
                foreach (string path in damaged) File.Delete(path);
                foreach (string path in slotless) File.Delete(path);
                SaveManager.CurrentSaveSlot = loaded;
                GameStatsManager.Load();
            }
        }

        // Job 8: the host takes a name only for a connected client's slot; a packet naming its own slot or an empty
        // seat changes nothing.
        [Fact]
        public void HostTakesNamesOnlyForConnectedClientSlots() {
            game.HostWithClient();
            var names = (System.Collections.Generic.Dictionary<int, string>)typeof(EtgMultiplayerPlugin)
                .GetField("playerNames", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game.Plugin);
            MethodInfo handle = typeof(EtgMultiplayerPlugin).GetMethod("HandlePlayerNamePacket", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo build = typeof(EtgMultiplayerPlugin).GetMethod("BuildPlayerNamePacket", BindingFlags.NonPublic | BindingFlags.Static);
            handle.Invoke(game.Plugin, new[] { build.Invoke(null, new object[] { 0, "Mallory" }) });
            handle.Invoke(game.Plugin, new[] { build.Invoke(null, new object[] { 3, "Ghost" }) });
            Assert.False(names.ContainsKey(0));
            Assert.False(names.ContainsKey(3));
            handle.Invoke(game.Plugin, new[] { build.Invoke(null, new object[] { 1, "Alice" }) });
            Assert.Equal("Alice", names[1]);
        }

        // Job 8: once the run starts, the host learns the client's Steam name for slot 1 and the client the host's
        // for slot 0 (message 130).
        [Fact]
        public void HostAndClientLearnEachOthersNamesOnceTheRunStarts() {
            game.StartRun();
            HostRun client = game.Client;
            Assert.True(game.RunUntilLog(30000, "Player name: slot 1 = Player" + client.Pid), game.LogText);
            string hostName = "Player" + Process.GetCurrentProcess().Id;
            Assert.True(game.RunUntil(() => client.LogText.Contains("Player name: slot 0 = " + hostName), 30000), client.LogText);
        }
    }
}
