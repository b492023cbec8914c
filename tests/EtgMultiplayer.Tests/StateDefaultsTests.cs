using Xunit;

namespace EtgMultiplayer.Tests {
    // First values of the plug-in's state, where a wrong one shows: a field the code reads as "nothing yet" must
    // start null.
    [Collection("InProcessGame")]
    public class StateDefaultsTests {
        private readonly InProcessGame game;
        public StateDefaultsTests(InProcessGame game) { this.game = game; }

        // The drop panel's words come from the built-in table (built on first use, then cached) until a text file
        // is bound; the plug-in also writes that table as the template file and reads it back. A cache that starts
        // as an empty table leaves the panel without a title and the cycle hint throwing.
        [Fact]
        public void TheDropPanelHasItsBuiltInWords() {
            game.RunFrames(3);
            Assert.Contains(game.Plugin.DropInfoTextTitle(), new[] { "Drop", "掉落物" });
            Assert.Contains(game.Plugin.DropInfoTextQualityLabel(), new[] { "Tier", "品质" });
            Assert.False(string.IsNullOrEmpty(game.Plugin.DropInfoTextCycleHint()));
        }
    }
}
