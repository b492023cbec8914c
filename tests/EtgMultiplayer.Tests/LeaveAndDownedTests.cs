using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Job 5, from the start: a host with a client in its session presses F9 → "Stop Host (Disconnect All)"
    // (LeaveNetworkSession); the client gets the leave (type 126, HandleRemoteLeave/TickRemoteLeave)
    // and retires its session at once, without waiting for the 8 s peer timeout, and returns to the main menu.
    public class LeaveAndDownedTests {
        [Fact]
        public void StopHostTellsTheClientWhichLeavesTheSessionAtOnce() {
            int hostPort = HostRun.FreeUdpPort(), clientPort = HostRun.FreeUdpPort();
            using (var host = new HostRun("leave-host"))
            using (var client = new HostRun("leave-client")) {
                host.Start("-etgm-autohost", "-etgm-listen", hostPort.ToString());
                Assert.True(host.WaitForLog(240000, "UDP_READY"), host.Output);
                client.Start("-etgm-connect", "127.0.0.1:" + hostPort, "-etgm-listen", clientPort.ToString());
                Assert.True(host.WaitForLog(240000, "Participant attached:", "slot=1"), host.LogText);
                Assert.True(client.WaitForLog(240000, "Host assigned us slot 1"), client.LogText);

                host.Send("key F9");
                Assert.True(host.WaitForLog(30000, "network panel opened"), host.LogText);
                WaitForDrawn(host, "Stop Host (Disconnect All)");
                host.Send("click Stop Host (Disconnect All)");
                Assert.True(host.WaitForLog(30000, "Host session STOPPED"), host.LogText);

                // The leave arrives well inside the peer timeout: the client ends its session on the host's word.
                Assert.True(client.WaitForLog(6000, "Host requested cooperative leave."), client.LogText);
                Assert.DoesNotContain("Host timed out", client.LogText);
                // It is back at the main menu, with the multiplayer menu open again.
                Assert.True(client.WaitForLog(30000, "Returned to the multiplayer menu after leaving the session."), client.LogText);
                // Its F9 panel says why, and with the session gone it offers hosting again.
                client.Send("key F9");
                string drawn = WaitForDrawn(client, "Error: Host left the multiplayer session.");
                Assert.True(drawn.Contains(InProcessGame.StartHostLabel) && drawn.Contains("Players: 1/4") && drawn.Contains("(No players connected yet)"), drawn);

                client.Send("quit");
                Assert.Equal(0, client.WaitForExit(120000));
                host.Send("quit");
                Assert.Equal(0, host.WaitForExit(120000));
            }
        }

        /// <summary>Asks for the drawn labels until a listing holds the text; answers that listing.</summary>
        internal static string WaitForDrawn(HostRun run, string text) {
            for (int i = 0; i < 120; i++) {
                run.Send("labels");
                Thread.Sleep(250);
                string listing = run.Output.Split('\n').LastOrDefault(line => line.StartsWith("[GameHost] drawn:") && line.Contains(text));
                if (listing != null) return listing;
            }
            throw new Xunit.Sdk.XunitException("no drawn listing holds '" + text + "':\n" + run.Output);
        }
    }

    // Job 22 on the in-process host with the client process in slot 1, in the run: the host's player dies as the
    // game's HealthHaver.Die runs (hooks: the Die transpiler hands the death to FinalizeDeath, the prefix on
    // PlayerController.Die downs the player instead of the game over); with the client standing it is downed,
    // not a wipe; the client process, standing by it, holds interact (E): its rescue pulses (message 97) reach the
    // host, whose tick commits the rescue after 3 s, healed.
    [Collection("InProcessGame")]
    public class LeaveAndDownedTestsInRun {
        private readonly InProcessGame game;
        public LeaveAndDownedTestsInRun(InProcessGame game) { this.game = game; }


        [Fact]
        public void TheHostsPlayerKilledWhileTheClientStandsIsDownedThenRescuedByTheClient() {
            game.StartRun();
            PlayerController player = game.Player;
            HealthHaver health = player.healthHaver;
            Assert.True(game.RunUntil(() => ((string)game.Call("CoopSlotSummary")).StartsWith("0:upalive,1:upalive,"), 10000), (string)game.Call("CoopSlotSummary"));
            bool preventDamage = health.PreventAllDamage, vulnerable = health.IsVulnerable;
            float maxHealth = health.GetMaxHealth(), current = health.GetCurrentHealth();
            int deaths = player.DeathsThisRun;
            // The host's player falls where the client stands (players walk only in the Foyer), so the client can reach it.
            Vector3 position = player.transform.position;
            object peer = ((IDictionary)game.Field("remotePlayers"))[1];
            player.transform.position = (Vector3)peer.GetType().GetField("netPos").GetValue(peer);
            try {
                health.SetHealthMaximum(3f);
                health.ForceSetCurrentHealth(1f);
                health.ApplyDamage(5f, Vector2.down, "test-bullet", CoreDamageTypes.None, DamageCategory.Normal, true);
                Assert.Equal(0f, health.GetCurrentHealth());
                health.Die(Vector2.down);

                // Downed, not dead and over: a ghost that takes no damage, its death counted, no wipe.
                Assert.True((bool)game.Field("localDowned"), game.LogText);
                Assert.True(player.IsGhost);
                Assert.True(health.PreventAllDamage);
                Assert.Equal(deaths + 1, player.DeathsThisRun);
                // The verdict is taken as the host falls: the client stands, so it is no wipe; after it, slot 0 is down.
                Assert.StartsWith("wiped=0 slots=0:upalive,1:upalive,", (string)game.Field("coopDeathVerdict"));
                Assert.StartsWith("0:updown,1:upalive,", (string)game.Call("CoopSlotSummary"));
                Assert.False((bool)game.Field("gameOverRequested"));
                Assert.True(game.RunUntilLog(5000, "Player DOWN slot=0 death="), game.LogText);
                Assert.DoesNotContain("Team wipe entered multiplayer settlement.", game.LogText);

                // The client, standing by, holds interact: its pulses (message 97) come every 0.1 s and the host's
                // tick commits the rescue after 3 s of them.
                game.Client.Send("keydown E");
                Assert.True(game.RunUntil(() => !(bool)game.Field("localDowned"), 15000), game.LogText + game.Client.LogText);
                Assert.True(game.RunUntilLog(5000, "Rescue committed target=0 death=", " rescuer=1"), game.LogText);
                Assert.False(player.IsGhost);
                Assert.Equal(preventDamage, health.PreventAllDamage);
                Assert.Equal(1f, health.GetCurrentHealth());                 // healed to one heart of three
                Assert.True(health.IsVulnerable);
            } finally {
                game.Client.Send("keyup E");
                if ((bool)game.Field("localDowned")) game.Call("RestoreCoopPlayer", true);
                // The stand-in's IsDead is a plain flag (the game's follows the health): put the player back as found.
                health.IsDead = false;
                health.IsVulnerable = vulnerable;
                health.SetHealthMaximum(maxHealth);
                health.ForceSetCurrentHealth(current);
                player.transform.position = position;
            }
        }


        // Job 22, the settlement screen (EtgMultiplayerPlugin.TeamRoomAndSettlementCards.cs) after a team wipe: the client's link stalls (its process stopped) past
        // the 8 s that the host waits, so the host's player is the only one connected when it dies: a wipe. The host's
        // settlement screen draws Return to Foyer as a label under an unlabeled button (UiTheme.Button); clicked where
        // the label is, RestartToFoyer tells the client (message 131) and both ends go back to the Foyer.
        [Fact]
        public void ReturnToFoyerOnTheSettlementScreenAfterATeamWipeTakesBothPlayersToTheFoyer() {
            game.StartRun();
            HealthHaver health = game.Player.healthHaver;
            bool vulnerable = health.IsVulnerable;
            float current = health.GetCurrentHealth();
            Assert.True(game.RunUntil(() => ((string)game.Call("CoopSlotSummary")).StartsWith("0:upalive,1:upalive,"), 10000), (string)game.Call("CoopSlotSummary"));
            try {
                Process.Start("kill", "-STOP " + game.Client.Pid).WaitForExit();
                try {
                    Assert.True(game.RunUntil(() => ((string)game.Call("CoopSlotSummary")).StartsWith("0:upalive,1:-"), 15000), (string)game.Call("CoopSlotSummary"));
                    health.ForceSetCurrentHealth(0f);
                    health.Die(Vector2.down);
                    Assert.True(game.RunUntilLog(5000, "Team wipe entered multiplayer settlement."), game.LogText);
                } finally {
                    Process.Start("kill", "-CONT " + game.Client.Pid).WaitForExit();
                }
                // The client comes back into the settlement; once it is final the host can return.
                Assert.True(game.RunUntil(() => game.Client.LogText.Contains("Final settlement received"), 30000), game.Client.LogText);
                Assert.True(game.RunUntil(() => (bool)game.Field("settlementFinalized") && GUI.DrawnLabels.Contains("Return to Foyer"), 10000), string.Join(" | ", GUI.DrawnLabels));
                int mark = game.LogText.Length;
                game.Click("Return to Foyer");
                Assert.True(game.RunUntilLog(5000, "Host requested a coordinated return to the foyer."), game.LogText);
                Assert.True(game.RunUntil(() => GameManager.Instance.IsFoyer, 10000));
                Assert.True(game.RunUntil(() => game.Client.LogText.Contains("Returned to the foyer after the run; the session stays connected."), 10000), game.Client.LogText);
                // Both are in the Foyer, in the same session, for the host's gate.
                Assert.True(game.RunUntil(() => game.LogText.Substring(mark).Split('\n').Any(line => line.Contains("Foyer gate refused:") && line.Contains("foyer=3 members=3")), 10000), game.LogText.Substring(mark));
            } finally {
                // The next run's player is whole again (the stand-in's IsDead is a plain flag).
                health.IsDead = false;
                health.IsVulnerable = vulnerable;
                health.ForceSetCurrentHealth(current);
            }
        }
    }
}
