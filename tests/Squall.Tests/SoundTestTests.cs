/*
 * These tests start the sound-test scene and let it run by itself. Steps and shots are counted
 * through the static `SurfaceEffects.Stepped` event and the match's `ShotFired` event. Each
 * handler is attached before `Game.RunUntil` and the step handler is removed afterwards. The
 * second test reads the audio player's private map from source to sound set by reflection, so it
 * can match each step to the set that is playing where the step landed. The last test runs a fixed
 * time and checks the storm's state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Squall.AI;
using Squall.Audio;
using Squall.Characters;
using Squall.Simulation;
using Squall.UI;
using Squall.World;
using Squall.World.Presentation;
using UnityEngine;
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
            // Only the runner's steps count, so the shooters' steps add no surfaces; the surface
            // is sampled at the runner's position at the moment of the step.
            void Step(SimCharacter who, float loudness)
            {
                if (who == runner) surfaces.Add(SurfaceEffects.SurfaceAt(who.transform.position));
            }
            // `Stepped` is reached through the type, so it is static; unsubscribing after the run
            // keeps this handler from firing in later tests in the same process.
            SurfaceEffects.Stepped += Step;
            Game.Find<MatchSimulation>().ShotFired += shot => weapons.Add(shot.WeaponId);
            // The run stops as soon as six surfaces and four weapon ids are seen; `RunUntil`'s
            // result is ignored, so a timeout shows up only in the asserts below.
            Game.RunUntil(() => surfaces.Count == 6 && weapons.Count == 4, 120, 1f / 6f);
            SurfaceEffects.Stepped -= Step;

            Assert.Equal(6, surfaces.Count);
            Assert.Equal(4, weapons.Count);
        }

        [Fact]
        public void EachOfTheRunnersStepsPlaysTheSetOfTheSurfaceUnderIt()
        {
            Game.Start(GameScenes.SoundTest);
            var runner = Game.Find<FootstepTestRunner>().GetComponent<SimCharacter>();
            // Reflection ties this test to the private field `_sourceSets`: `GetField` returns
            // null if the field is renamed, and the cast throws if its type changes.
            var played = (Dictionary<AudioSource, SoundSet>)typeof(AudioPlayer)
                .GetField("_sourceSets", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AudioPlayer.Instance);
            var steps = new List<(Vector3 at, Surface under)>();
            var heard = new HashSet<SoundSet>();
            void Step(SimCharacter who, float loudness)
            {
                // The expected source position is 0.1 above the runner's feet, e.g. a step at (5,
                // 0, 3) is looked for at (5, 0.1, 3).
                if (who == runner) steps.Add((who.transform.position + Vector3.up * 0.1f, SurfaceEffects.SurfaceAt(who.transform.position)));
            }
            SurfaceEffects.Stepped += Step;
            Game.RunUntil(() =>
            {
                // The sound each step started where it was: the surface's own set.
                foreach (var (at, under) in steps)
                {
                    // `Single` throws unless exactly one playing source sits at that point;
                    // Unity's `Vector3 ==` compares approximately, so tiny float drift still
                    // matches.
                    SoundSet set = played.Single(p => p.Key.isPlaying && p.Key.transform.position == at).Value;
                    // The surface enum's integer value indexes `DefaultAssets.Steps`, so enum
                    // order and array order must agree.
                    Assert.Same(DefaultAssets.Steps[(int)under], set);
                    heard.Add(set);
                }
                // Clearing checks each step once, on the tick after it fired, while its sound is
                // still playing; a wrong set fails the test at once instead of timing out.
                steps.Clear();
                return heard.Count == 6;
            }, 120, 1f / 6f);
            SurfaceEffects.Stepped -= Step;

            Assert.Equal(6, heard.Count);
        }

        [Fact]
        public void TheStormDemoClosesTheStormOnItsOwn()
        {
            Game.Start(GameScenes.SoundTest);
            var storm = Game.Find<StormSystem>();
            // No input is given; the scene must start the storm and close it to radius 60 in phase
            // 1 by itself.
            Game.Run(30, 1f / 6f);

            Assert.True(storm.Active);
            Assert.Equal(60f, storm.Radius);
            Assert.Equal(1, storm.Phase);
        }
    }
}
