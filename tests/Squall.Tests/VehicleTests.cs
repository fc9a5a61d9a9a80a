/*
 * These tests place the player on the Island and feed simulated input. `Press` is used as a
 * `RunUntil` predicate that taps Interact each tick until the player's vehicle state flips, which
 * boards or leaves a car, chairlift or zipline. Held inputs then drive the ride, and the asserts
 * check fuel, speed, health, crash impact and move mode. The last test fires rockets at the car
 * and checks that wrecking it does not change how many ticks a run takes.
 */
using Squall.Characters;
using Squall.Input;
using Squall.Simulation;
using Squall.UI;
using Squall.Vehicles;
using Squall.Weapons;
using UnityEngine;
using Xunit;

namespace Squall.Tests
{
    public class VehicleTests
    {
        [Fact]
        public void TheCarIsBoardedDrivenOnFuelRefuelledAtThePumpCrashedAndLeft()
        {
            var input = Island.OnFoot(new Vector3(18.5f, 0f, 0f));
            var player = input.Character;
            var car = Game.Find<Car>();
            // Interact is pressed each tick while the player has no vehicle, for at most 10; the
            // car must be in reach of the spawn point.
            Assert.True(Game.RunUntil(() => Press(input, player.Vehicle == null), 10));
            Assert.Equal((player, MoveMode.Seated), (car.Driver, player.Motor.Mode));

            input.SimulateHold(Vector2.up, CommandButtons.None);
            Game.Run(30);
            // Driving forward for 30 must burn some fuel and reach more than 3 in speed.
            Assert.True(car.Fuel < car.Settings.Fuel && car.Speed > 3f);
            input.SimulateHold(Vector2.zero, CommandButtons.Jump);
            // With no move input and Jump held, the run waits until the tank is full again, which
            // the next line ties to being within refuel range of a station.
            Assert.True(Game.RunUntil(() => car.Fuel == car.Settings.Fuel, 60));
            Assert.True(FuelStation.Near(car.transform.position, car.Settings.RefuelRange));

            float impact = 0f;
            car.Crashed += speed => impact = speed;
            // The wall spans x 16–24 and height 0–3 at z 45, across the car's path forward.
            World.Put<BoxCollider>("Wall", new Vector3(20f, 1.5f, 45f)).size = new Vector3(8f, 3f, 1f);
            input.SimulateHold(Vector2.up, CommandButtons.None);
            Assert.True(Game.RunUntil(() => impact > 0f, 300));
            // The failure message carries the impact speed and car health so a miss shows by how
            // much.
            Assert.True(impact > car.Settings.CrashSpeed && car.Health < car.Settings.Health, impact + " " + car.Health);

            input.SimulateHold(Vector2.zero, CommandButtons.None);
            // This time Interact is pressed while the player is still in the car, which makes them
            // leave it.
            Assert.True(Game.RunUntil(() => Press(input, player.Vehicle != null), 30));
            Assert.Null(car.Driver);
            Assert.True(Game.RunUntil(() => player.Motor.Mode == MoveMode.Grounded, 60));
        }

        [Fact]
        public void TheChairliftCarriesUpToItsTopStationAndTheZiplineAcross()
        {
            var input = Island.OnFoot(new Vector3(36.6f, 0f, 44f));
            var player = input.Character;
            // A limit of 300 gives time to board; the tap repeats until a vehicle is set.
            Assert.True(Game.RunUntil(() => Press(input, player.Vehicle == null), 300));
            // `IsType` fails unless the vehicle is a `ChairliftChair` and returns it typed for the
            // check below.
            var chair = Assert.IsType<ChairliftChair>(player.Vehicle);
            Assert.True(Game.RunUntil(() => player.Vehicle == null, 120, Island.Step));
            Assert.True(player.Position.z > 95f, "put off at " + player.Position.z);
            // Both the player and the chair's transform must have reached the top, so the shown
            // chair moves with the ride.
            Assert.True(chair.transform.position.z > 90f, "the chair shown at " + chair.transform.position.z);

            // The player is moved to the zipline start before boarding it with the same tap loop.
            Island.Land(player, new Vector3(-20f, 0f, 21.5f));
            Assert.True(Game.RunUntil(() => Press(input, player.Vehicle == null), 10));
            Assert.Equal(MoveMode.Hanging, player.Motor.Mode);
            Assert.True(Game.RunUntil(() => player.Motor.Mode == MoveMode.Grounded, 300));
            // Health 100 after landing shows letting go of the zipline causes no fall damage.
            Assert.True(player.Position.z > 75f && player.Vitals.Health == 100, "let go at " + player.Position.z);
        }

        [Fact]
        public void ACarWreckedByRocketsBurnsWhileTheMatchRunsOnAtItsPace()
        {
            var player = Island.OnFoot(new Vector3(0f, 0f, -10f)).Character;
            var match = player.Match;
            var car = Game.Find<Car>();
            foreach (float y in new[] { 0.6f, 0.7f, 0.8f })
                ProjectileSystem.For(match).Spawn(player.EntityId, DefaultAssets.Launcher, 1f, car.transform.position + new Vector3(0f, y, 10f), Vector3.back, match.Clock.Time);
            long tick = match.Clock.Tick;
            Game.Run(60);
            Assert.True(car.Wrecked);
            // `Game.Run(60)` must advance the match by exactly `TickRate` ticks even while the
            // wreck burns.
            Assert.Equal(tick + match.Clock.TickRate, match.Clock.Tick);
            // The flames are looked up as a child named `WreckFlames` under the car's `Model`.
            Assert.NotNull(car.transform.Find("Model/WreckFlames"));
        }

        /// <summary>Presses Interact while <paramref name="still"/> holds; true once it no longer does.</summary>
        internal static bool Press(PlayerInputSource input, bool still)
        {
            // Example: on foot, `still` is true, so one Interact press is queued and false keeps
            // `RunUntil` going; on the first tick after boarding, `still` is false and true ends
            // the run with no press.
            if (still) input.SimulatePress(CommandButtons.Interact);
            return !still;
        }
    }
}
