using Squall.Characters;
using Squall.Input;
using Squall.UI;
using UnityEngine;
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
            Game.Run(36 * 30, 1f / 30f);
            Assert.NotEqual(MoveMode.Riding, player.Motor.Mode);
            Assert.True(player.Position.y < 10f, "still aloft at " + player.Position.y);
        }
    }
}
