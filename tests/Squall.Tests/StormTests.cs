using Squall.Characters;
using Squall.Input;
using Xunit;

namespace Squall.Tests
{
    public class StormTests
    {
        [Fact]
        public void TheStormSparesTheBusRiders()
        {
            Game.Start("Island");
            var player = Game.Find<PlayerInputSource>().Character;
            Game.Run(150);
            Assert.Equal(MoveMode.Riding, player.Motor.Mode);
            Assert.Equal(100, player.Vitals.Health);
        }
    }
}
