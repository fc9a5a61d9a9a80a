using System.Collections.Generic;
using Squall.AI;
using Squall.Characters;
using Squall.Simulation;
using Squall.UI;
using Squall.World;
using Squall.World.Presentation;
using Xunit;

namespace Squall.Tests
{
    public class SoundTestTests
    {
        [Fact]
        public void TheRunnerStepsOnEverySurfaceAndTheShootersFireEveryWeapon()
        {
            Game.Start(GameScenes.SoundTest);
            var runner = Game.Find<FootstepTestRunner>().GetComponent<SimCharacter>();
            var surfaces = new HashSet<Surface>();
            var weapons = new HashSet<int>();
            void Step(SimCharacter who, float loudness)
            {
                if (who == runner) surfaces.Add(SurfaceEffects.SurfaceAt(who.transform.position));
            }
            SurfaceEffects.Stepped += Step;
            Game.Find<MatchSimulation>().ShotFired += shot => weapons.Add(shot.WeaponId);
            Game.RunUntil(() => surfaces.Count == 6 && weapons.Count == 4, 120, 1f / 6f);
            SurfaceEffects.Stepped -= Step;

            Assert.Equal(6, surfaces.Count);
            Assert.Equal(4, weapons.Count);
        }

        [Fact]
        public void TheStormDemoClosesTheStormOnItsOwn()
        {
            Game.Start(GameScenes.SoundTest);
            var storm = Game.Find<StormSystem>();
            Game.Run(30, 1f / 6f);

            Assert.True(storm.Active);
            Assert.Equal(60f, storm.Radius);
            Assert.Equal(1, storm.Phase);
        }
    }
}
