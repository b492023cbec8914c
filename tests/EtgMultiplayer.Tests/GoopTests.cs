using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Job 20, goop: goop the host lays reaches the client; ops from the host applied out of order keep their causal
    // order on a cell, through the hooks that Awake put on DeadlyDeadlyGoopManager.AddGoopedPosition,
    // RemoveGoopedPosition and ClearPerLevelData.
    [Collection("InProcessGame")]
    public class GoopTests {
        private readonly InProcessGame game;
        public GoopTests(InProcessGame game) { this.game = game; }

        // The client's goop counters, from its latest diagnostics snapshot: ops received and applied.
        private static long[] ClientGoopCounters(HostRun client) {
            Match last = Regex.Matches(client.LogText, @":ops(\d+)/(\d+):").Cast<Match>().LastOrDefault();
            return last == null ? new long[2] : new[] { long.Parse(last.Groups[1].Value), long.Parse(last.Groups[2].Value) };
        }

        // Job 20 from the start: goop the host lays with a definition the game holds is applied on the client, which
        // finds the same definition among the game's.
        [Fact]
        public void GoopLaidOnTheHostIsAppliedOnTheClient() {
            game.StartRun();
            Assert.True(game.RunUntil(() => !GameManager.Instance.IsLoadingLevel, 30000));
            HostRun client = game.Client;
            GoopDefinition water = Resources.FindObjectsOfTypeAll<GoopDefinition>().Single(definition => definition.name == "water goop");
            long applied = ClientGoopCounters(client)[1];

            DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(water).AddGoopCircle(game.Player.CenterPosition + new Vector2(2f, 0f), 1f);

            Assert.True(game.RunUntil(() => ClientGoopCounters(client)[1] > applied, 30000), client.LogText);
            Assert.DoesNotContain(client.LogText.Split('\n'), line => line.Contains("UNRESOLVED") && line.Contains("'water goop'"));
        }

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

        // Job 20: a freeze circle smaller than a cell, on a gooped cell's corner, changes that cell, so the host
        // publishes it.
        [Fact]
        public void ASmallFreezeOnAGoopedCellsCornerIsPublished() {
            game.StartRun();
            var manager = DeadlyDeadlyGoopManager.GetGoopManagerForGoopType(new GoopDefinition { name = "goop-freeze-test", CanBeFrozen = true });
            manager.AddGoopCircle(new Vector2(3.1f, 4.1f), 0.1f);
            long stamps = (long)game.Field("goopStamps");
            manager.FreezeGoopCircle(new Vector2(3.01f, 4.01f), 0.05f);
            Assert.Equal(stamps + 1, (long)game.Field("goopStamps"));
        }
    }
}
