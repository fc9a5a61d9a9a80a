/*
 * Two tests run the Island scene. One checks that a player still on the bus after 150 has not been
 * hurt. The other checks that a supply-drop system toggled off and on still spawns a drop when a
 * storm phase is shown.
 */
using Squall.Characters;
using Squall.Input;
using Squall.Items;
using Squall.World;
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
            // Full health of 100 while still `Riding` shows the storm dealt no damage to bus
            // riders.
            Assert.Equal(100, player.Vitals.Health);
        }

        [Fact]
        public void ASupplyDropSystemSwitchedOffAndOnStillDropsWithTheNextPhase()
        {
            Game.Start("Island");
            Game.Run(5);
            var drops = Game.Find<SupplyDropSystem>();
            int spawned = 0;
            // The counter is hooked up before the toggle, so any spawn caused by the phase below
            // is counted.
            drops.Spawned += _ => spawned++;
            drops.enabled = false;
            // Switching `enabled` off and back on puts the component through its disable and
            // enable handling before the phase arrives.
            drops.enabled = true;
            Game.Run(3);
            // The phase is shown directly, shrinking from radius 100 to 50, rather than waiting
            // for the storm to reach it.
            Game.Find<StormSystem>().ShowPhase(new StormPhaseInfo { Index = 1, FromRadius = 100f, ToRadius = 50f });
            Assert.True(spawned > 0);
        }
    }
}
