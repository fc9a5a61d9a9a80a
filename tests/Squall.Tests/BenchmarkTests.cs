/*
 * Runs the Benchmark component on the Island scene, added by hand as its start hook would add it.
 * One test checks that it drops the player from the bus. The other runs the whole lap, then reads
 * the benchmark.txt it writes beside the data folder and checks that it asked to quit.
 */
using System.IO;
using Squall.Characters;
using Squall.Input;
using Squall.UI;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Squall.Tests
{
    public class BenchmarkTests
    {
        [Fact]
        public void TheBenchmarkJumpsFromTheBusOnceItsBusStopIsOver()
        {
            Game.Start("Island");
            var player = Game.Find<PlayerInputSource>().Character;
            new GameObject("Benchmark").AddComponent<Benchmark>(); // as its start hook does under -benchmark
            // 36 × 30 frames at 1/30 s each is 36 simulated seconds.
            Game.Run(36 * 30, 1f / 30f);
            Assert.NotEqual(MoveMode.Riding, player.Motor.Mode);
            Assert.True(player.Position.y < 10f, "still aloft at " + player.Position.y);
        }

        [Fact]
        public void TheLapRunsItsStopsWritesBenchmarkTxtAndQuits()
        {
            string report = Path.Combine(Path.GetDirectoryName(Application.dataPath), "benchmark.txt");
            // Deleted first, so a report left by an earlier run cannot pass the check.
            File.Delete(report);
            Game.Start("Island");
            new GameObject("Benchmark").AddComponent<Benchmark>();
            // Whole-second frames: the lap's clock runs on frame time, the match at most five ticks a frame.
            Assert.True(Game.RunUntil(() => PlayerLoop.QuitRequested, 300, 1f));
            string text = File.ReadAllText(report);
            File.Delete(report);
            foreach (string stop in new[] { "Bus, 100 aboard: ", "Oakvale square: ", "Storm wall, 60 m off: ", "Inside the storm: " })
                Assert.Matches(stop + @"1 fps average, 1 fps 1% low, 1000\.0 ms worst, \d+ frames", text);
        }
    }
}
