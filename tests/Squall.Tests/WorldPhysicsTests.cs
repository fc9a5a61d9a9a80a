/*
 * These tests place colliders and bodies in a bare match and step it tick by tick. They check
 * standing, walking into a wall, jumping and fall damage through the motor's modes and position.
 * They also check that a hitscan ray returns the first thing it meets, and that a bot sent to a
 * point reaches it.
 */
using Squall.AI;
using Squall.Characters;
using Squall.Simulation;
using Squall.UI;
using Squall.Weapons;
using UnityEngine;
using Xunit;

namespace Squall.Tests
{
    public class WorldPhysicsTests
    {
        [Fact]
        public void ACharacterStandsWalksUpToAWallJumpsAndIsHurtByALongFall()
        {
            var match = World.Match();
            // The wall's near face is at z 5.5, so walking forward for 80 ticks must end pressed
            // against it, checked as z 4.5–5.5.
            World.Put<BoxCollider>("Wall", new Vector3(0f, 1.5f, 6f)).size = new Vector3(10f, 3f, 1f);
            var character = World.Body("A", Vector3.zero);
            var orders = World.Orders(character);
            // Ten ticks let the body settle into `Grounded` at height about 0.
            match.Run(10);
            Assert.Equal(MoveMode.Grounded, character.Motor.Mode);
            Assert.InRange(character.Position.y, -0.05f, 0.05f);

            orders.Next.Move = Vector2.up;
            match.Run(80);
            Assert.InRange(character.Position.z, 4.5f, 5.5f);

            orders.Next.Move = Vector2.zero;
            orders.Next.Pressed = CommandButtons.Jump;
            // Six ticks after the jump the body must be airborne and above 0.3; the 40 more ticks
            // let it land.
            match.Run(6);
            Assert.Equal(MoveMode.Airborne, character.Motor.Mode);
            Assert.True(character.Position.y > 0.3f);
            match.Run(40);
            Assert.Equal(MoveMode.Grounded, character.Motor.Mode);

            float fell = 0f;
            // `Landed` reports the fall height; a drop from y 20 must report 19.5–20.5.
            character.Landed += (_, height) => fell = height;
            character.Teleport(new Vector3(0f, 20f, 0f), 0f);
            match.Run(90);
            Assert.InRange(fell, 19.5f, 20.5f);
            // The health loss must equal `FallDamage` of that measured height, taken from 100.
            Assert.Equal(100 - DefaultAssets.Movement.FallDamage(fell), character.Vitals.Health);
        }

        [Fact]
        public void AHitscanRayStopsAtAWallBeforeACharacterBehindIt()
        {
            var match = World.Match();
            // The wall fills z 4.75–5.25 and height 0–4, between the eye at (0, 1.5, 0) and the
            // target at z 8.
            var wall = World.Put<BoxCollider>("Wall", new Vector3(0f, 2f, 5f));
            wall.size = new Vector3(4f, 4f, 0.5f);
            var shooter = World.Body("Shooter", Vector3.zero);
            var target = World.Body("Target", Vector3.forward * 8f);
            // One tick runs before the rays are cast, and each ray is resolved at the clock's
            // current tick.
            match.Run(1);
            var eye = new Vector3(0f, 1.5f, 0f);

            var hit = Hitscan.Resolve(match, shooter.EntityId, eye, Vector3.forward, 100f, match.Clock.Tick);
            // A world hit carries target id 0 and the wall's collider.
            Assert.Equal((ShotHit.World, 0, wall), (hit.Kind, hit.TargetId, hit.Collider));
            // With the wall inactive, the same ray must reach the character behind it.
            wall.gameObject.SetActive(false);
            hit = Hitscan.Resolve(match, shooter.EntityId, eye, Vector3.forward, 100f, match.Clock.Tick);
            Assert.Equal((ShotHit.Character, target.EntityId), (hit.Kind, hit.TargetId));
        }

        [Fact]
        public void ABotSentToAPointWalksThere()
        {
            var match = World.Match();
            // The body starts inactive so `BotBrain` is added and configured before Unity runs its
            // activation callbacks.
            var body = World.Body("Bot", Vector3.zero, active: false);
            var bot = body.gameObject.AddComponent<BotBrain>();
            bot.Configure(DefaultAssets.Bots[0]);
            body.gameObject.SetActive(true);
            var point = new Vector3(20f, 0f, 10f);
            bot.GoTo(point);
            // The loop runs one tick at a time for at most 300 and stops within 3 of the point,
            // which starts about 22.4 away.
            for (int i = 0; i < 300 && Vector3.Distance(body.Position, point) > 3f; i++) match.Run(1);
            Assert.True(Vector3.Distance(body.Position, point) <= 3f);
        }
    }
}
