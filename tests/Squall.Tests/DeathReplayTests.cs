/*
 * Tests the death replay. Shots and an elimination are recorded during live play, then the player
 * presses "Watch my death" after dying. The match is checked to stay paused while the recorded
 * shots replay. In the car case, the car's view is checked to show where the car drove, along with
 * the rockets in flight.
 */
using System.Collections.Generic;
using System.Linq;
using Squall.AI;
using Squall.Input;
using Squall.Simulation;
using Squall.UI;
using Squall.Vehicles;
using Squall.Vehicles.Presentation;
using Squall.Weapons;
using UnityEngine;
using Xunit;

namespace Squall.Tests
{
    public class DeathReplayTests
    {
        [Fact]
        public void WatchingYourDeathReplaysTheRecordedShotsWhileTheMatchWaits()
        {
            Game.Start("Island");
            var player = Game.Find<PlayerInputSource>().Character;
            var killer = Game.Find<BotBrain>().Character;
            var match = player.Match;
            Game.Run(60);
            // A recorded shot from the killer, published just before the fatal damage, so the
            // replay has something to show.
            match.PublishShot(new ShotEvent { ShooterId = killer.EntityId, Hit = ShotHit.Character, TargetId = player.EntityId, FirstPellet = true });
            Game.Run(2);
            match.ApplyDamage(new DamageRequest { TargetId = player.EntityId, InstigatorId = killer.EntityId, Amount = 500, Type = DamageType.Bullet });
            // Runs 300 frames so the death screen with its replay button is up.
            Game.Run(300);
            var shown = new List<ShotEvent>();
            int fired = 0;
            // Subscribed only after the death, so just the replayed shots are counted.
            match.ShotShown += shown.Add;
            match.ShotFired += _ => fired++;

            Game.Click("Watch my death");
            var replay = Game.Find<DeathReplay>();
            Assert.True(replay.Playing && match.Paused);
            Assert.Contains("REPLAY", Game.Screen());
            Assert.True(Game.RunUntil(() => !replay.Playing, 600));
            var recorder = Game.Find<ReplayRecorder>();
            // The replay runs to SecondsAfter past the elimination tick. For example, tick 400
            // with 2 seconds at 30 ticks a second ends at 460.
            long end = recorder.Eliminations.Single(e => e.Event.TargetId == player.EntityId).Tick + (long)(DeathReplay.SecondsAfter * match.Clock.TickRate);
            // Exactly the recorded shots up to that tick, in order, must be shown.
            Assert.Equal(recorder.Shots.Where(s => s.Tick <= end).Select(s => s.Event), shown);
            Assert.Contains(shown, s => s.ShooterId == killer.EntityId);
            // No live shot is fired during the replay, and the match is running again once it
            // ends.
            Assert.Equal((0, false), (fired, match.Paused));
        }

        [Fact]
        public void TheReplayOfADeathByRocketsAtTheWheelShowsTheCarWhereItDroveAndTheRocketsInFlight()
        {
            var input = Island.OnFoot(new Vector3(18.5f, 0f, 0f));
            var player = input.Character;
            var match = player.Match;
            var car = Game.Find<Car>();
            // Presses interact until the player is in a vehicle, then holds forward so the car
            // drives.
            Assert.True(Game.RunUntil(() => VehicleTests.Press(input, player.Vehicle == null), 10));
            input.SimulateHold(Vector2.up, CommandButtons.None);
            Game.Run(60);
            var rockets = ProjectileSystem.For(match);
            foreach (float y in new[] { 0.7f, 0.9f })
                rockets.Spawn(Game.Find<BotBrain>().Character.EntityId, DefaultAssets.Launcher, 1f, car.transform.position + new Vector3(0f, y, 30f), Vector3.back, match.Clock.Time);
            Assert.True(Game.RunUntil(() => !player.IsAlive, 60));
            Game.Run(300);

            Game.Click("Watch my death");
            var view = Game.Find<CarView>();
            Transform model = view.transform.Find("Model");
            // Waits until the model sits at the replay pose, more than 3 m from the car's live
            // position, which shows the car where it was.
            Assert.True(Game.RunUntil(() => view.ReplayPose.HasValue && model.position == view.ReplayPose.Value.Position
                && Vector3.Distance(model.position, car.transform.position) > 3f, 60));
            // Rockets in flight are drawn as LineRenderers named "Bullet".
            Assert.True(Game.RunUntil(() => Object.FindObjectsByType<LineRenderer>().Any(l => l.name == "Bullet"), 600));
        }
    }
}
