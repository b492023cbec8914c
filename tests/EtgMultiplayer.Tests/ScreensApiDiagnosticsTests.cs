using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Job 9, from the start: the F9 co-op panel, its buttons, and the F8 and F10 keys in one run of the host program.
    public class ScreensApiDiagnosticsTests {
        [Fact]
        public void F9PanelDrawsItsButtonsAndEachButtonDoesItsJob() {
            int port = HostRun.FreeUdpPort();
            using (var host = new HostRun("screens")) {
                host.Start("-etgm-listen", port.ToString(), "--seconds", "120");
                // Awake takes ~15 s alone, minutes on a loaded machine.
                Assert.True(host.WaitForLog(240000, "EtG Multiplayer v", "initialized"), host.Output);

                host.Send("key F9");
                Assert.True(host.WaitForLog(30000, "network panel opened"), host.LogText);
                string drawn = WaitForDrawn(host, "Start Host (Wait for Players)");
                foreach (string label in new[] { "Co-op Panel", "State: Listening 0.0.0.0:" + port, "Connect", "Clear Session", "Loopback Test" })
                    Assert.Contains(label, drawn);

                host.Send("click Clear Session");
                Assert.True(host.WaitForLog(30000, "Peer table cleared."), host.LogText);
                host.Send("click Loopback Test");
                // Frames pass before the next click, so the probe is read back before the host session starts.
                Thread.Sleep(2000);
                WaitForDrawn(host, InProcessGame.StartHostLabel);

                host.Send("click " + InProcessGame.StartHostLabel);
                Assert.True(host.WaitForLog(30000, "Host session OPENED", "on udp port " + port), host.LogText);
                Assert.Contains("State: Hosting, waiting for players", WaitForDrawn(host, "Stop Host (Disconnect All)"));

                // F8 turns the left info panel off (it starts on); the panel says how to bring it back.
                host.Send("key F8");
                Assert.True(host.WaitForLog(30000, "DROP-INFO toggle enabled=False"), host.LogText);
                WaitForDrawn(host, "Left Info Panel: OFF (Press F8 to show)");
                // F10 invites Steam friends into the session's room; a direct-IP session has none, and the banner says so.
                host.Send("key F10");
                WaitForDrawn(host, "No Steam room in this session.");

                host.Send("click Stop Host (Disconnect All)");
                Assert.True(host.WaitForLog(30000, "Host session STOPPED"), host.LogText);
                WaitForDrawn(host, InProcessGame.StartHostLabel);

                host.Send("key F9");
                Assert.True(host.WaitForLog(30000, "network panel closed"), host.LogText);
                host.Send("quit");
                Assert.Equal(0, host.WaitForExit(120000));
                // Loopback Test sent one pose to the program's own port, and it came back (nothing else is sent here).
                Assert.Matches(@"transport closed\. rx=[1-9]\d*, tx=[1-9]", host.LogText);
            }
        }

        /// <summary>Asks for the drawn labels until a listing holds the text; answers that listing.</summary>
        private static string WaitForDrawn(HostRun host, string text) {
            for (int i = 0; i < 80; i++) {
                host.Send("labels");
                Thread.Sleep(250);
                string listing = host.Output.Split('\n').LastOrDefault(line => line.StartsWith("[GameHost] drawn:") && line.Contains(text));
                if (listing != null) return listing;
            }
            throw new Xunit.Sdk.XunitException("no drawn listing holds '" + text + "':\n" + host.Output);
        }

        // The Launch button is enabled only by this rule: the host, not yet in a run, in the foyer, no
        // launch staged, itself a member, slots 0-3 only, two or more members, every member ready.
        [Theory]
        [InlineData(true, false, true, 0, 0b0011, 0b0011, true)]
        [InlineData(true, false, true, 0, 0b1011, 0b1011, true)]
        [InlineData(true, false, true, 0, 0b0011, 0b0111, true)]  // a non-member's ready bit is ignored
        [InlineData(false, false, true, 0, 0b0011, 0b0011, false)] // not the host
        [InlineData(true, true, true, 0, 0b0011, 0b0011, false)]   // already in a run
        [InlineData(true, false, false, 0, 0b0011, 0b0011, false)] // not at the foyer
        [InlineData(true, false, true, 1, 0b0011, 0b0011, false)]  // a launch is staged
        [InlineData(true, false, true, 0, 0b0001, 0b0001, false)]  // alone
        [InlineData(true, false, true, 0, 0b0110, 0b0110, false)]  // host not a member
        [InlineData(true, false, true, 0, 0b0011, 0b0001, false)]  // a member not ready
        [InlineData(true, false, true, 0, 0b10001, 0b10001, false)] // a slot above 3
        public void LaunchIsOfferedOnlyWhenTheWholePartyIsReady(bool host, bool inRun, bool foyerReady, byte stage, byte members, byte ready, bool expected) {
            Assert.Equal(expected, FoyerLobbyRules.CanStart(host, inRun, foyerReady, stage, members, ready));
        }
    }

    // Job 12, from the start: -etgm-verbose-logs turns on the full diagnostic snapshot rows in the log, at the
    // config's [Debug] LogInterval, under the -etgm-tag name; -etgm-steam-probe writes steam-probe.tsv.
    public class ScreensApiDiagnosticsTestsRecorders {
        [Fact]
        public void VerboseLogsFlagWritesDiagnosticSnapshotsAtTheConfiguredInterval() {
            int port = HostRun.FreeUdpPort();
            using (var host = new HostRun("diagnostics")) {
                Directory.CreateDirectory(Path.Combine(host.Folder, "BepInEx", "config"));
                File.WriteAllText(Path.Combine(host.Folder, "BepInEx", "config", "com.local.etg.multiplayer.cfg"), "[Debug]\nLogInterval = 1\n");
                // On the title screen the Steam probe runs too, and writes its evidence into a recovery folder
                // that does not exist yet.
                string recovery = Path.Combine(host.Folder, "new-recovery");
                host.Start("-etgm-listen", port.ToString(), "-etgm-verbose-logs", "-etgm-tag", "diagrun", "--title", "-etgm-steam-probe",
                    "-etgm-recovery-dir", recovery, "--seconds", "8");
                Assert.Equal(0, host.WaitForExit(300000));
                Assert.StartsWith("key\tvalue\n", File.ReadAllText(Path.Combine(recovery, "steam-probe.tsv")));
                string[] lines = host.LogText.Split('\n');
                // One snapshot a second for 8 s; the default interval (5 s) would give at most two.
                int snapshots = lines.Count(line => line.Contains("[diag] tag=diagrun, link=Listening, listen=" + port + ","));
                Assert.True(snapshots >= 4, "snapshots=" + snapshots + "\n" + host.LogText);
                Assert.Contains(lines, line => line.Contains("LINK tag=diagrun link=Listening"));
                // The allocation recorder is on by default, in light mode, and says so once.
                Assert.Single(lines, line => line.Contains("ALLOC-RECORDER role=host mode=light source=default heavy=disabled"));
            }
        }

        // Job 12, from the start: in a started run the snapshot rows count the run stats the host broadcasts once a
        // second (records sent, records changed since the last one) and those its client receives and applies.
        [Fact]
        public void RunStatsCountersShowTheHostsBroadcastsAndTheClientsReceipts() {
            int hostPort = HostRun.FreeUdpPort(), clientPort = HostRun.FreeUdpPort();
            using (var host = new HostRun("diagnostics-host"))
            using (var client = new HostRun("diagnostics-client")) {
                foreach (HostRun run in new[] { host, client }) {
                    Directory.CreateDirectory(Path.Combine(run.Folder, "BepInEx", "config"));
                    File.WriteAllText(Path.Combine(run.Folder, "BepInEx", "config", "com.local.etg.multiplayer.cfg"), "[Debug]\nLogInterval = 1\n");
                }
                host.Start("-etgm-autohost", "-etgm-listen", hostPort.ToString(), "-etgm-verbose-logs");
                Assert.True(host.WaitForLog(240000, "UDP_READY"), host.Output);
                client.Start("-etgm-connect", "127.0.0.1:" + hostPort, "-etgm-listen", clientPort.ToString(), "-etgm-verbose-logs");
                Assert.True(client.WaitForLog(240000, "Host assigned us slot 1"), client.LogText);
                // Both players walk up to the Foyer's gate, which starts the run.
                host.Send("keydown UpArrow");
                client.Send("keydown UpArrow");
                Assert.True(host.WaitForLog(240000, "Session START."), host.LogText);
                host.Send("keyup UpArrow");
                client.Send("keyup UpArrow");

                // rs=pkt:after:hwp:disp app=try:stale:ok last[revision] st=bc:chg last/max:sent
                var counters = new System.Text.RegularExpressions.Regex(@"rs=pkt(\d+):after(\d+):hwp(\d+):disp\d+ app=try(\d+):stale(\d+):ok(\d+) last\[(\d+)\] st=bc(\d+):chg\d+/(\d+):sent(\d+)");
                Func<HostRun, int[]> last = run => {
                    var found = counters.Matches(run.LogText).Cast<System.Text.RegularExpressions.Match>().LastOrDefault();
                    return found == null ? null : Enumerable.Range(1, 10).Select(i => int.Parse(found.Groups[i].Value)).ToArray();
                };
                int[] got = null;
                for (int waited = 0; waited < 60000 && (got == null || got[0] < 3); waited += 200) { Thread.Sleep(200); got = last(client); }
                // Each records packet (two players) is counted once, applied, and followed by one equipment page a player.
                Assert.True(got != null && got[0] >= 3, client.LogText);
                Assert.Equal(new[] { 0, got[0], 0, 2 * got[0] }, new[] { got[1], got[3], got[4], got[5] });
                Assert.True(got[2] >= got[0] && got[6] > 0, string.Join(",", got));
                int[] sent = last(host);
                Assert.True(sent != null && sent[7] >= 3 && sent[9] == 2 * sent[7] && sent[8] >= 1 && sent[8] <= 2, host.LogText);

                client.Send("quit");
                Assert.Equal(0, client.WaitForExit(120000));
                host.Send("quit");
                Assert.Equal(0, host.WaitForExit(120000));
            }
        }

        // ETGM_RECORDER_MODE picks the allocation recorder's mode; its receipt line names mode and source.
        [Theory]
        [InlineData(null, false, "light", "default", false)]
        [InlineData("  ", false, "light", "default", false)]
        [InlineData(" HEAVY ", true, "heavy", "env", false)]
        [InlineData("light", false, "light", "env", false)]
        [InlineData("fast", false, "light", "env", true)]
        public void RecorderModeFallsBackToLightAndFlagsUnknownValues(string raw, bool heavy, string mode, string source, bool unknown) {
            AllocRecorderMode.Parsed parsed = AllocRecorderMode.ParseValue(raw);
            Assert.Equal(heavy, parsed.Heavy);
            Assert.Equal(mode, parsed.ModeName);
            Assert.Equal(source, parsed.Source);
            Assert.Equal(unknown, parsed.UnknownValue);
        }
    }

    // Job 11: another mod calls the public CompatApi once the plug-in is loaded (in this process, as the host
    // program loads it), and the answers come from the plug-in's state.
    [Collection("InProcessGame")]
    public class ScreensApiDiagnosticsTestsModApi {
        private readonly InProcessGame game;

        public ScreensApiDiagnosticsTestsModApi(InProcessGame game) { this.game = game; }

        [Fact]
        public void AModBindsAHostChestToItsCustomVisualAndThePluginTracksIt() {
            Chest prefab = new GameObject("ModChestPrefab").AddComponent<Chest>();
            Chest chest = new GameObject("ModChest").AddComponent<Chest>();
            Chest other = new GameObject("OtherChest").AddComponent<Chest>();
            chest.transform.position = new Vector3(10f, 12f, 0f);
            other.transform.position = new Vector3(20f, 12f, 0f);
            try {
                Assert.NotNull(EtgMultiplayerPlugin.Instance);
                Assert.True(CompatApi.RegisterCustomChestVisual("testmod:chest.gold", prefab));
                Assert.False(CompatApi.TryGetCustomChestVisualKey(chest, out _));
                Assert.False(CompatApi.BindCustomChestVisual(chest, "testmod:chest.unknown"));

                Assert.True(CompatApi.BindCustomChestVisual(chest, "testmod:chest.gold"));
                // The instance is not the registered prefab: only the plug-in's binding knows its key.
                Assert.True(CompatApi.TryGetCustomChestVisualKey(chest, out string key));
                Assert.Equal("testmod:chest.gold", key);
                Assert.True(CompatApi.SetCustomChestOpenState(chest, true));
                Assert.True(CompatApi.SetCustomChestOpenState(chest, true));
                Assert.False(CompatApi.SetCustomChestOpenState(other, true));
                Assert.False(CompatApi.TryGetCustomChestVisualKey(other, out _));
                // The world packet the host sends for it passes the check that a client makes of every packet before
                // its handlers see it.
                object chestId = ((System.Collections.IDictionary)game.Field("hostCustomChestIdByInstance"))[chest];
                object binding = ((System.Collections.IDictionary)game.Field("hostCustomChestBindings"))[chestId];
                object sent = binding.GetType().GetField("CachedPacket").GetValue(binding);
                Assert.True((bool)typeof(EtgMultiplayerPlugin).GetMethod("IsCompletePacket", BindingFlags.NonPublic | BindingFlags.Static,
                    null, new[] { typeof(byte[]) }, null).Invoke(null, new[] { sent }));
            } finally {
                UnityEngine.Object.Destroy(prefab.gameObject);
                UnityEngine.Object.Destroy(chest.gameObject);
                UnityEngine.Object.Destroy(other.gameObject);
                game.RunFrames(1);
            }
        }

        // A mod's asset registered by key is found again from a packet's key bytes in any ASCII case: the
        // attached-VFX index falls back to the visual-asset registry through its digest.
        [Fact]
        public void AModsVisualAssetIsFoundFromPacketKeyBytesInAnyCase() {
            GameObject halo = new GameObject("ModHalo"), other = new GameObject("OtherHalo");
            try {
                Assert.True(CompatApi.RegisterVisualAsset("ApiMod:Halo", halo));
                Assert.True(CompatApi.RegisterVisualAsset("apimod:halo", halo));
                Assert.False(CompatApi.RegisterVisualAsset("apimod:other", halo));
                Assert.False(CompatApi.RegisterVisualAsset("APIMOD:HALO", other));
                Assert.True(CompatApi.TryGetVisualAssetKey(halo, out string key));
                Assert.Equal("apimod:halo", key);
                Assert.True(CompatApi.TryGetVisualAssetDigest("APIMOD:Halo", out ulong digest));
                Assert.Equal(CompatVisualAssetRegistry.ComputeDigest("apimod:halo"), digest);
                Assert.True(CompatApi.TryResolveVisualAssetDigest(digest, out GameObject byDigest));
                Assert.Same(halo, byDigest);
                Assert.False(CompatApi.TryResolveVisualAsset("apimod:halo", out Transform _));

                // The index the plug-in reads attached-VFX keys from (CompatApi's default resolver).
                var index = (CompatAttachedVfxLocalResolver)typeof(CompatApi)
                    .GetField("DefaultAttachedVfxResolver", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                byte[] packet = Encoding.ASCII.GetBytes("##ApiMod:HALO##");
                Assert.True(index.TryResolveKeyBytes(packet, 2, 11, out string effectKey, out object prefab));
                Assert.Equal("apimod:halo", effectKey);
                Assert.Same(halo, prefab);
                Assert.False(index.TryResolveKeyBytes(Encoding.ASCII.GetBytes("apimod:halo2"), 0, 12, out _, out _));
                Assert.True(index.TryResolveEffectKey(halo, out effectKey));
                Assert.Equal("apimod:halo", effectKey);
            } finally {
                UnityEngine.Object.Destroy(halo);
                UnityEngine.Object.Destroy(other);
                game.RunFrames(1);
            }
        }

        // Persistent visuals resolve through the active resolver: a mod's own resolver replaces the default
        // registry (whose entries it then does not see) until null restores the default.
        [Fact]
        public void PersistentVisualsResolveThroughTheActiveResolverUntilNullRestoresTheDefault() {
            FieldInfo active = typeof(CompatApi).GetField("customVisualAssetResolver", BindingFlags.NonPublic | BindingFlags.Static);
            object before = active.GetValue(null);
            object cape = new object(), hood = new object();
            var custom = new OneAssetResolver("pvother:hood", hood);
            try {
                CompatApi.SetVisualAssetResolver(null);
                Assert.True(CompatApi.RegisterPersistentVisualAsset("pvmod:cape", cape));
                Assert.False(CompatApi.RegisterPersistentVisualAsset("pvmod:cape", hood));
                Assert.False(CompatApi.RegisterPersistentVisualAsset("pvmod:cape2", cape));
                Assert.False(CompatApi.RegisterPersistentVisualAsset("pvmod:ca..pe", hood));
                Assert.True(CompatApi.TryResolvePersistentVisualAsset("pvmod:cape", out object asset));
                Assert.Same(cape, asset);
                Assert.True(CompatApi.TryGetPersistentVisualAssetKey(cape, out string key));
                Assert.Equal("pvmod:cape", key);

                CompatApi.SetVisualAssetResolver(custom);
                Assert.False(CompatApi.TryResolvePersistentVisualAsset("pvmod:cape", out _));
                Assert.True(CompatApi.TryResolvePersistentVisualAsset("pvother:hood", out asset));
                Assert.Same(hood, asset);

                CompatApi.SetVisualAssetResolver(null);
                Assert.True(CompatApi.TryResolvePersistentVisualAsset("pvmod:cape", out asset));
                Assert.False(CompatApi.TryResolvePersistentVisualAsset("pvother:hood", out _));
            } finally {
                active.SetValue(null, before);
            }
        }

        // A mod attaches a persistent visual to its player only while a run is on, only with an asset that resolves
        // here, and detaches what it attached once.
        [Fact]
        public void AModPublishesAPersistentVisualOnlyDuringARun() {
            GameObject cape = new GameObject("ModCape");
            Color32 white = new Color32(255, 255, 255, 255);
            try {
                Assert.True(CompatApi.RegisterPersistentVisualAsset("sessionmod:cape", cape));
                bool started = (bool)typeof(EtgMultiplayerPlugin).GetField("sessionStarted", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game.Plugin);
                if (!started)
                    Assert.False(CompatApi.PublishLocalPersistentVisualAttach(7, "sessionmod:cape", Vector3.zero, Vector3.one, white, true, false, false, true, 0));
                game.StartRun();
                Assert.True(CompatApi.PublishLocalPersistentVisualAttach(7, "sessionmod:cape", Vector3.zero, Vector3.one, white, true, false, false, true, 0));
                Assert.False(CompatApi.PublishLocalPersistentVisualAttach(8, "sessionmod:unknown", Vector3.zero, Vector3.one, white, true, false, false, true, 0));
                Assert.False(CompatApi.PublishLocalPersistentVisualAttach(0, "sessionmod:cape", Vector3.zero, Vector3.one, white, true, false, false, true, 0));
                Assert.True(CompatApi.PublishLocalPersistentVisualDetach(7));
                Assert.False(CompatApi.PublishLocalPersistentVisualDetach(7));
                Assert.False(CompatApi.PublishLocalPersistentVisualDetach(8));
                game.RunFrames(2);
            } finally {
                UnityEngine.Object.Destroy(cape);
                game.RunFrames(1);
            }
        }

        private sealed class OneAssetResolver : ICompatVisualAssetResolver {
            private readonly string key;
            private readonly object asset;
            internal OneAssetResolver(string key, object asset) { this.key = key; this.asset = asset; }
            public bool TryResolve(string k, out object a) { a = k == key ? asset : null; return a != null; }
            public bool TryGetKey(object a, out string k) { k = ReferenceEquals(a, asset) ? key : null; return k != null; }
        }

        // A custom floor is one key for one local scene, both ways, so a peer's floor key lands on one scene.
        [Fact]
        public void AModsFloorKeyMapsToExactlyOneLocalScene() {
            Assert.True(CompatApi.RegisterCustomFloor("floormod:caves", "fm_caves"));
            Assert.True(CompatApi.RegisterCustomFloor("floormod:caves", "fm_caves"));
            Assert.False(CompatApi.RegisterCustomFloor("floormod:caves", "fm_caves_b"));
            Assert.False(CompatApi.RegisterCustomFloor("floormod:caves2", "fm_caves"));
            Assert.False(CompatApi.RegisterCustomFloor("floormod:a..b", "fm_dots"));
            Assert.False(CompatApi.RegisterCustomFloor("floormod:x", "fm:x"));
            Assert.False(CompatApi.RegisterCustomFloor("floormod:x", ""));
            Assert.True(CompatApi.TryGetCustomFloorKey("fm_caves", out string key));
            Assert.Equal("floormod:caves", key);
            Assert.True(CompatApi.TryResolveCustomFloorScene("floormod:caves", out string scene));
            Assert.Equal("fm_caves", scene);
            Assert.False(CompatApi.TryResolveCustomFloorScene("floormod:caves2", out _));
            Assert.False(CompatApi.TryGetCustomFloorKey("fm_caves_b", out _));
            Assert.False(CompatApi.TryGetCustomFloorKey(null, out _));
        }

        // Goop keys travel as "compat:<key>" (at most 64 bytes), so the reserved namespaces and edge dots are refused.
        [Fact]
        public void AModsGoopKeysFollowTheWireNameRules() {
            var keys = new[] {
                ("goopmod:acid", true), ("g:a", true), ("goopmod:" + new string('a', 49), true),
                ("goopmod:" + new string('a', 50), false), ("compat:acid", false), ("journal:acid", false),
                (".goopmod:acid", false), ("goopmod.:acid", false), ("goopmod:.acid", false), ("goopmod:acid.", false),
                ("goopmod:ac..id", false), ("goopmod:a:b", false), ("goopmod", false), (":acid", false),
            };
            foreach (var (candidate, valid) in keys)
                Assert.True(valid == CompatApi.RegisterGoop(candidate, new GoopDefinition()), candidate);

            var acid = new GoopDefinition();
            Assert.True(CompatApi.RegisterGoop("goopmod:green", acid));
            Assert.True(CompatApi.RegisterGoop("goopmod:green", acid));
            Assert.False(CompatApi.RegisterGoop("goopmod:green", new GoopDefinition()));
            Assert.False(CompatApi.RegisterGoop("goopmod:green2", acid));
            Assert.False(CompatApi.RegisterGoop("goopmod:none", null));
            Assert.True(CompatApi.TryGetGoopKey(acid, out string key));
            Assert.Equal("goopmod:green", key);
            Assert.True(CompatApi.TryResolveGoop("goopmod:green", out GoopDefinition resolved));
            Assert.Same(acid, resolved);
            Assert.False(CompatApi.TryResolveGoop("goopmod:green2", out _));
        }

        // Once the plug-in has built its content manifest the pickup table is frozen: a late registration is
        // refused, so both ends keep hashing the same table; a mapping made before the freeze is still confirmed.
        [Fact]
        public void PickupRegistrationIsFrozenAfterTheContentManifest() {
            Assert.True(game.RunUntilLog(10000, "Content manifest ready"), game.LogText);
            // Before the manifest installs its table (as a mod registering from its own Awake), a registration is taken.
            CompatPickupCatalog installed = CompatApi.InstalledPickups;
            CompatApi.InstalledPickups = null;
            try { Assert.True(CompatApi.RegisterPickup("testmod:early.gun", 4320)); }
            finally { CompatApi.InstalledPickups = installed; }
            Assert.True(CompatApi.RegisterPickup("testmod:early.gun", 4320));
            Assert.False(CompatApi.RegisterPickup("testmod:late.gun", 4321));
            Assert.False(CompatApi.RegisterShadowSafeGun("testmod:late.gun", 4321));
            Assert.False(CompatApi.TryGetPickupKey(4321, out _));
        }

        [Fact]
        public void ChestVisualRegistryKeepsOneKeyPerPrefabAndRefusesConflicts() {
            Chest first = new GameObject("FirstShell").AddComponent<Chest>();
            Chest second = new GameObject("SecondShell").AddComponent<Chest>();
            try {
                first.spawnAnimName = "closed";
                first.openAnimName = "open";
                Assert.True(CompatApi.RegisterCustomChestVisual("rulesmod:a", first));
                // Empty clip names fall back to the prefab's own: a repeat that names them is the same entry.
                Assert.True(CompatApi.RegisterCustomChestVisual("rulesmod:a", first, "closed", "open"));
                Assert.False(CompatApi.RegisterCustomChestVisual("rulesmod:a", first, "closed", "other"));
                Assert.False(CompatApi.RegisterCustomChestVisual("rulesmod:a", second));
                Assert.False(CompatApi.RegisterCustomChestVisual("rulesmod:b", first));
                Assert.False(CompatApi.RegisterCustomChestVisual("rulesmod:c", null));
                Assert.False(CompatApi.RegisterCustomChestVisual("journal:c", second));
                Assert.True(CompatApi.TryGetCustomChestVisualKey(first, out string key));
                Assert.Equal("rulesmod:a", key);
                Assert.False(CompatApi.TryGetCustomChestVisualKey(second, out _));
            } finally {
                UnityEngine.Object.Destroy(first.gameObject);
                UnityEngine.Object.Destroy(second.gameObject);
                game.RunFrames(1);
            }
        }
    }

    // Job 9, the T phrase wheel (EtgMultiplayerPlugin.Types.CompatHudAndCrest.cs) in a run, typed on the client host program as a user does: holding T opens the
    // wheel, the mouse moved onto a phrase selects it, releasing T sends it; the host shows the client's phrase.
    [Collection("InProcessGame")]
    public class ScreensApiDiagnosticsTestsPhraseWheel {
        private readonly InProcessGame game;

        public ScreensApiDiagnosticsTestsPhraseWheel(InProcessGame game) { this.game = game; }

        [Fact]
        public void AClientHoldingTPointsAtAPhraseAndTheHostShowsIt() {
            game.StartRun();
            HostRun client = game.Client;
            Assert.DoesNotContain("Need a key", GUI.DrawnLabels);
            client.Send("keydown T");
            try {
                LeaveAndDownedTests.WaitForDrawn(client, "Need a key");
                client.Send("mouse Need a key");
            } finally {
                client.Send("keyup T");
            }
            Assert.True(game.RunUntil(() => GUI.DrawnLabels.Contains("Need a key"), 10000), string.Join(" | ", GUI.DrawnLabels));
        }
    }

    // Job 9: Options -> Controls. The native options menu's keyboard tab gets the mod's five key rows; a click on
    // the panel row arms a rebind and the next key becomes the panel key.
    [Collection("InProcessGame")]
    public class ScreensApiDiagnosticsTestsMenus {
        private readonly InProcessGame game;

        public ScreensApiDiagnosticsTestsMenus(InProcessGame game) { this.game = game; }

        // Job 9 in a run: H on the client pings the world under its mouse through the main camera's view; the ping is
        // held for the client's slot on the host.
        [Fact]
        public void APingTheClientsPlayerMakesWithHReachesTheHost() {
            game.StartRun();
            Assert.True(game.RunUntil(() => !GameManager.Instance.IsFoyer && !GameManager.Instance.IsLoadingLevel, 30000), game.LogText);
            object[] ping = { 1, 0f, 0f };
            Assert.True(game.RunUntil(() => {
                if ((bool)game.Call("TryGetCoopPing", ping)) return true;
                game.Client.Send("key H");
                game.RunFrames(30);
                return false;
            }, 20000), game.Client.Output + game.Client.LogText);
        }

        [Fact]
        public void OptionsMenuGetsTheModsKeyRowsAndRebindsThePanelKey() {
            // The menu as the game lays it out: visible, a keyboard tab holding one native row, the
            // confirm/cancel/reset buttons and the modal key dialog.
            GameObject menu = new GameObject("OptionsMenu");
            dfPanel menuPanel = menu.AddComponent<dfPanel>();
            FullOptionsMenuController options = menu.AddComponent<FullOptionsMenuController>();
            options.TabKeyboardBindings = menuPanel.AddControl<dfPanel>();
            dfPanel nativeRowPanel = options.TabKeyboardBindings.AddControl<dfPanel>();
            KeyboardBindingMenuOption nativeRow = nativeRowPanel.gameObject.AddComponent<KeyboardBindingMenuOption>();
            nativeRow.CommandLabel = nativeRowPanel.AddControl<dfLabel>();
            nativeRow.KeyButton = KeyButton(nativeRowPanel);
            nativeRow.AltKeyButton = KeyButton(nativeRowPanel);
            options.PrimaryConfirmButton = KeyButton(menuPanel);
            options.PrimaryCancelButton = KeyButton(menuPanel);
            options.PrimaryResetDefaultsButton = KeyButton(menuPanel);
            options.ModalKeyBindingDialog = menuPanel.AddControl<dfPanel>();
            options.ModalKeyBindingDialog.IsVisible = false;
            options.ModalKeyBindingDialog.AddControl<dfLabel>().name = "TopLabel";
            options.ModalKeyBindingDialog.AddControl<dfLabel>().name = "SecondaryLabel";
            try {
                options.FullyReinitializeKeyboardBindings();
                Assert.True(game.RunUntilLog(5000, "Multiplayer key rows added to the native options menu"), game.LogText);
                string[] rows = options.TabKeyboardBindings.GetComponentsInChildren<KeyboardBindingMenuOption>(true).Select(row => row.name).ToArray();
                foreach (string row in new[] { "panel", "share", "invite", "cycle", "dropinfo" })
                    Assert.Contains("EtgmKeyBindingRow_" + row, rows);

                Rebind(options, KeyCode.F7);
                Assert.True(game.RunUntilLog(5000, "= F7"), game.LogText);
                Assert.Equal("F7", PanelRow(options).KeyButton.Text);
                Assert.False(options.ModalKeyBindingDialog.IsVisible);
                // The new key toggles the panel (twice: open, then closed as it was), whichever state it was in.
                int toggles = Toggles();
                game.PressKey(KeyCode.F7);
                game.PressKey(KeyCode.F7);
                Assert.True(game.RunUntil(() => Toggles() == toggles + 2, 5000), game.LogText);
            } finally {
                // The other in-process tests open the panel with F9.
                if (options.TabKeyboardBindings.GetComponentsInChildren<KeyboardBindingMenuOption>(true).Any(row => row.name == "EtgmKeyBindingRow_panel")
                    && PanelRow(options).KeyButton.Text != "F9") {
                    Rebind(options, KeyCode.F9);
                    game.RunUntilLog(5000, "= F9");
                }
                UnityEngine.Object.Destroy(menu);
                game.RunFrames(1);
            }
        }

        // The game's main menu gets the MULTIPLAYER entry (its Xbox Live button) between New Game and Controls,
        // laid out up from Quit and linked into the menu's up/down navigation, which wraps.
        [Fact]
        public void MainMenuGetsTheMultiplayerEntryBetweenNewGameAndControls() {
            GameObject holder = new GameObject("MainMenu");
            dfPanel root = holder.AddComponent<dfPanel>();
            MainMenuFoyerController menu = holder.AddComponent<MainMenuFoyerController>();
            menu.ContinueGameButton = root.AddControl<dfButton>();
            menu.NewGameButton = root.AddControl<dfButton>();
            menu.XboxLiveButton = root.AddControl<dfButton>();
            menu.ControlsButton = root.AddControl<dfButton>();
            menu.QuitGameButton = root.AddControl<dfButton>();
            menu.XboxLiveButton.IsEnabled = false;
            menu.ContinueGameButton.IsEnabled = false; // no run to continue
            menu.QuitGameButton.RelativePosition = new Vector3(10f, 400f, 0f);
            try {
                // The game lays out its menu here (a private method: called as the game calls it).
                typeof(MainMenuFoyerController).GetMethod("InitializeMainMenu", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, null);
                Assert.Equal("MULTIPLAYER", menu.XboxLiveButton.Text);
                Assert.True(menu.XboxLiveButton.IsEnabled && menu.XboxLiveButton.IsVisible);
                Assert.Equal(new Vector3(10f, 247f, 0f), menu.NewGameButton.RelativePosition);
                Assert.Equal(new Vector3(10f, 298f, 0f), menu.XboxLiveButton.RelativePosition);
                Assert.Equal(new Vector3(10f, 349f, 0f), menu.ControlsButton.RelativePosition);
                // Navigation skips the disabled Continue: New Game -> Multiplayer -> Controls -> Quit -> New Game.
                dfButton[] order = { menu.NewGameButton, menu.XboxLiveButton, menu.ControlsButton, menu.QuitGameButton };
                for (int i = 0; i < order.Length; i++) {
                    UIKeyControls keys = order[i].GetComponent<UIKeyControls>();
                    Assert.Same(order[(i + 1) % order.Length], keys.down);
                    Assert.Same(order[(i + order.Length - 1) % order.Length], keys.up);
                    Assert.Equal(i, order[i].TabIndex);
                }
                Assert.Null(menu.ContinueGameButton.GetComponent<UIKeyControls>());
            } finally {
                UnityEngine.Object.Destroy(holder);
                game.RunFrames(1);
            }
        }

        private int Toggles() =>
            game.LogText.Split('\n').Count(line => line.Contains("network panel opened") || line.Contains("network panel closed"));

        private static dfButton KeyButton(dfControl parent) {
            dfButton button = parent.AddControl<dfButton>();
            button.gameObject.AddComponent<UIKeyControls>();
            return button;
        }

        private static KeyboardBindingMenuOption PanelRow(FullOptionsMenuController options) =>
            options.TabKeyboardBindings.GetComponentsInChildren<KeyboardBindingMenuOption>(true).Single(row => row.name == "EtgmKeyBindingRow_panel");

        private void Rebind(FullOptionsMenuController options, KeyCode key) {
            dfButton button = PanelRow(options).KeyButton;
            button.OnClick(new dfMouseEventArgs(button));
            Assert.True(options.ModalKeyBindingDialog.IsVisible);
            game.RunFrames(20); // the press that opened the dialog is ignored for 0.25 s
            game.PressKey(key);
        }
    }

    // Job 11's rules that need no game objects: key shapes and the attached-VFX index.
    public class ScreensApiDiagnosticsTestsKeys {
        // The catalog's two key checks.
        private static readonly Func<string, bool> IsValidKey = CompatCustomChestVisualCatalog.IsValidKey;
        private static readonly Func<byte[], int, int, bool> IsValidKeyBytes = CompatCustomChestVisualCatalog.IsValidKeyBytes;

        [Theory]
        [InlineData("mod:chest", true)]
        [InlineData("a:b", true)]
        [InlineData("My_Mod-1.0:gold.chest", true)]
        [InlineData("ab", false)]            // too short
        [InlineData("nocolon", false)]
        [InlineData(":abc", false)]          // empty mod part
        [InlineData("abc:", false)]          // empty local part
        [InlineData("a:b:c", false)]         // a second ':'
        [InlineData("mod:gold chest", false)]
        [InlineData("mod:é", false)]
        [InlineData("journal:x", false)]     // reserved
        [InlineData(null, false)]
        public void ChestVisualKeysAndTheirPacketTwinAgree(string key, bool valid) {
            Assert.Equal(valid, IsValidKey(key));
            if (key == null) return;
            // The packet side reads the same key from bytes, at an offset inside a larger buffer.
            byte[] raw = Encoding.UTF8.GetBytes(key);
            byte[] packet = new byte[raw.Length + 6];
            Array.Copy(raw, 0, packet, 3, raw.Length);
            Assert.Equal(valid, IsValidKeyBytes(packet, 3, raw.Length));
        }

        [Fact]
        public void ChestVisualKeyLengthAndPacketBoundsAreChecked() {
            string longest = "m:" + new string('k', 126);
            Assert.True(IsValidKey(longest));
            Assert.False(IsValidKey(longest + "k"));
            byte[] packet = Encoding.ASCII.GetBytes("xxmod:keyyy");
            Assert.True(IsValidKeyBytes(packet, 2, 7));
            Assert.False(IsValidKeyBytes(packet, 5, 7));   // runs past the end
            Assert.False(IsValidKeyBytes(packet, -1, 7));
            Assert.False(IsValidKeyBytes(packet, int.MaxValue, 7));
            Assert.False(IsValidKeyBytes(null, 0, 7));
        }

        [Fact]
        public void AttachedVfxIndexMapsKeysAndPrefabsOneToOne() {
            var index = new CompatAttachedVfxLocalResolver { ExternalKeyBytesLookup = null };
            object flash = new object(), smoke = new object();
            Assert.True(index.Register("mod:flash", flash));
            Assert.True(index.Register("mod:flash", flash, true));   // a repeat may only set the covered flag
            Assert.True(index.Register("mod:flash", flash, false));
            Assert.True(index.IsCoveredByExistingChannel(flash, null));
            Assert.False(index.Register("mod:flash", smoke));        // key taken by another prefab
            Assert.False(index.Register("mod:smoke2", flash));       // prefab taken by another key
            Assert.False(index.Register("bad key", smoke));
            Assert.False(index.Register("mod:smoke", null));
            Assert.True(index.Register("mod:smoke", smoke));
            Assert.False(index.IsCoveredByExistingChannel(smoke, "mod:smoke"));

            Assert.True(index.TryResolveEffectKey(smoke, out string key));
            Assert.Equal("mod:smoke", key);
            byte[] packet = Encoding.ASCII.GetBytes("..mod:smoke..");
            Assert.True(index.TryResolveKeyBytes(packet, 2, 9, out key, out object prefab));
            Assert.Same(smoke, prefab);
            Assert.False(index.TryResolveKeyBytes(Encoding.ASCII.GetBytes("MOD:SMOKE"), 0, 9, out _, out _)); // exact bytes only
            Assert.False(index.TryResolveKeyBytes(packet, 6, 9, out _, out _));
            Assert.False(index.TryResolveKeyBytes(packet, 0, 2, out _, out _));
        }

        [Fact]
        public void AttachedVfxByteLookupFallsBackToTheExternalPrefabLookupOnlyWithoutAByteLookup() {
            object external = new object();
            var index = new CompatAttachedVfxLocalResolver {
                ExternalKeyBytesLookup = null,
                ExternalPrefabLookup = key => key == "ext:ring" ? external : null,
            };
            byte[] packet = Encoding.ASCII.GetBytes("ext:ring");
            Assert.True(index.TryResolveKeyBytes(packet, 0, packet.Length, out string found, out object prefab));
            Assert.Equal("ext:ring", found);
            Assert.Same(external, prefab);

            // A byte lookup, once set, has the final word: its refusal is not retried through the string lookup.
            index.ExternalKeyBytesLookup = (byte[] b, int o, int l, out string k, out object p) => { k = null; p = null; return false; };
            Assert.False(index.TryResolveKeyBytes(packet, 0, packet.Length, out _, out _));
            // An external answer with an invalid key is refused.
            index.ExternalKeyBytesLookup = (byte[] b, int o, int l, out string k, out object p) => { k = "bad key"; p = external; return true; };
            Assert.False(index.TryResolveKeyBytes(packet, 0, packet.Length, out _, out _));
        }
    }
}
