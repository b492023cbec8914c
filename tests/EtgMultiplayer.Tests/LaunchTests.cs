using System.Reflection;
using Xunit;

namespace EtgMultiplayer.Tests {
    // The run's start from the Foyer (F9 panel's launch, the lobby stages of EtgMultiplayerPlugin.FoyerLobby.Ui.cs,
    // StartSession, the load barrier): host and client gather at the gate, the party departs, both ends start the
    // session, the host loads the first floor and publishes its layout, the client loads the same floor, and
    // gameplay begins on both ends.
    [Collection("InProcessGame")]
    public class LaunchTests {
        private readonly InProcessGame game;
        public LaunchTests(InProcessGame game) { this.game = game; }

        [Fact]
        public void GatheringAtTheGateAndLaunchingStartsTheRunOnBothEndsOnTheFirstFloor() {
            game.StartRun();
            string host = game.LogText, client = game.Client.LogText;
            Assert.True(host.IndexOf("LOBBY_EVENT Depart requested") >= 0 && host.IndexOf("LOBBY_EVENT Depart requested") < host.IndexOf("Session START."), host);
            Assert.Contains("Host world ready: 1 tt_castle", host);
            Assert.Contains("LOBBY-LOAD-BEGIN members=3 ready=3", host);
            Assert.Contains("floor descriptor 1 destination=tt_castle", client);
            Assert.Contains("DUNGEON-LAYOUT REPLAY floor=1", client);
            Assert.Contains("FLOOR-NATIVE-READY floor=1", client);
            // The host stands on the first floor, and the gameplay hooks that wait for it now run.
            Assert.False(GameManager.Instance.IsFoyer);
            Assert.Equal("tt_castle", GameManager.Instance.GetLastLoadedLevelDefinition().dungeonSceneName);
            Assert.True((bool)typeof(EtgMultiplayerPlugin).GetMethod("LocalVitalsReady", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(game.Plugin, null));
        }
    }
}
