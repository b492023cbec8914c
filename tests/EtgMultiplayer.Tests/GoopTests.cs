using System.Reflection;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Job 20, goop: ops from the host applied out of order keep their causal order on a cell, through the hooks
    // that Awake put on DeadlyDeadlyGoopManager.AddGoopedPosition, RemoveGoopedPosition and ClearPerLevelData.
    [Collection("InProcessGame")]
    public class GoopTests {
        private readonly InProcessGame game;
        public GoopTests(InProcessGame game) { this.game = game; }

        private bool Apply(ushort definition, ulong opId, byte kind) =>
            (bool)game.Call("ApplyGoopOp", new GoopOpWire { opId = opId, kind = kind, definitionIndex = definition,
                remainingTicks = uint.MaxValue, ax = 3, ay = 4 }, false, false, 0f);

        [Fact]
        public void AnOlderOpAppliedLateLeavesTheCellANewerOpCreatedUntilTheLevelIsCleared() {
            var definition = new GoopDefinition { name = "goop-test" };
            ushort index = (ushort)game.Call("GoopDefinitionIndexFor", definition);
            var cell = new IntVector2(3, 4);
            var manager = DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(definition);
            Assert.True(Apply(index, 200, 11));
            Assert.True(Apply(index, 190, 12));
            Assert.True((bool)game.Call("GoopNativeCellExists", manager, cell));
            Assert.True(Apply(index, 210, 12));
            Assert.False((bool)game.Call("GoopNativeCellExists", manager, cell));

            Assert.True(Apply(index, 220, 11));
            DeadlyDeadlyGoopManager.ClearPerLevelData();
            var next = DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(definition);
            Assert.True(Apply(index, 215, 11));
            Assert.True((bool)game.Call("GoopNativeCellExists", next, cell));
        }
    }
}
