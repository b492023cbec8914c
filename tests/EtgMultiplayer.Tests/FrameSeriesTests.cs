using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace EtgMultiplayer.Tests {
    // Job 12, from the start: the diagnostics flags turn the frame profiler on.
    public class FrameSeriesTests {
        [Fact]
        public void FrameSeriesFlagWritesTheCsvAtQuitAndPerfFlagLogsPerfWindows() {
            using (var series = new HostRun("frame-series"))
            using (var perf = new HostRun("perf")) {
                series.Start("-etgm-frame-series", "--frames", "240");
                perf.Start("-etgm-perf");

                // At quit the series is dumped: a header, then one row per profiled frame, numbered from 0.
                Assert.Equal(0, series.WaitForExit(240000));
                string log = series.LogText;
                Match dumped = Regex.Match(log, @"FRAMESERIES dumped frames=(\d+) path=(\S+)");
                Assert.True(dumped.Success, log);
                int frames = int.Parse(dumped.Groups[1].Value, CultureInfo.InvariantCulture);
                Assert.InRange(frames, 200, 240);
                string[] lines = File.ReadAllLines(dumped.Groups[2].Value);
                Assert.Equal("frame,ms", lines[0]);
                Assert.Equal(frames + 1, lines.Length);
                for (int i = 1; i < lines.Length; i++) {
                    string[] cells = lines[i].Split(',');
                    Assert.Equal((i - 1).ToString(CultureInfo.InvariantCulture), cells[0]);
                    Assert.True(double.Parse(cells[1], CultureInfo.InvariantCulture) >= 0, lines[i]);
                }
                Assert.DoesNotContain("NullReferenceException", log);

                // -etgm-perf alone: tick-section windows every 10 s and a PERF line every 15 s, and no series.
                Assert.True(perf.WaitForLog(240000, "TICKS window=", "role=host"), perf.LogText);
                Assert.True(perf.WaitForLog(240000, "PERF frames="), perf.LogText);
                perf.Send("quit");
                Assert.Equal(0, perf.WaitForExit(120000));
                Assert.DoesNotContain("NullReferenceException", perf.LogText);
                Assert.False(Directory.GetFiles(perf.LogsFolder, "frame-series-*").Any());
            }
        }
    }
}
