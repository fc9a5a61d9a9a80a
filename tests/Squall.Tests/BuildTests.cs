/*
 * Tests building. Most checks run in a bare match, where a body is driven by Orders: the Wall
 * helper selects the wall piece and holds Fire. The tests check what a piece costs, what blocks it
 * and how a damaged ramp moves. One test uses the Practice scene to check that the ghost preview
 * swaps between valid and invalid materials.
 */
using Squall.Building;
using Squall.Input;
using Squall.Simulation;
using Squall.UI;
using UnityEngine;
using Xunit;

namespace Squall.Tests
{
    public class BuildTests
    {
        [Fact]
        public void AWallGoesUpForItsMaterialAndNotWithoutIt()
        {
            var match = World.Match();
            var builder = World.Body("Builder", Vector3.zero);
            // The builder gets exactly one piece's cost, so the first wall goes up and the second
            // cannot.
            builder.Pocket().AddMaterial(BuildSystem.For(match).PieceCost);
            var orders = Wall(builder);
            match.Run(2);
            Assert.Equal(BuildPieceKind.Wall, Assert.Single(BuildSystem.For(match).Pieces).Kind);
            Assert.Equal(0, builder.Pocket().Material);

            // Turning round aims at a fresh spot, so the only reason left for failure is the lack
            // of material.
            orders.Next.LookYaw = 180f;
            match.Run(2);
            Assert.Equal(PlacementResult.NoMaterial, builder.GetComponent<CharacterBuilder>().TargetResult);
            Assert.Single(BuildSystem.For(match).Pieces);
        }

        [Fact]
        public void NoPieceGoesUpWhereSomebodyStands()
        {
            var match = World.Match();
            var builder = World.Body("Builder", Vector3.zero);
            builder.Pocket().AddMaterial(50);
            // Stands on the spot where the wall ahead of a builder at the origin would go.
            World.Body("InTheWay", new Vector3(2f, 0f, 4f)); // where the wall ahead of the builder goes
            Wall(builder);
            match.Run(2);
            Assert.Equal(PlacementResult.Blocked, builder.GetComponent<CharacterBuilder>().TargetResult);
            Assert.Empty(BuildSystem.For(match).Pieces);
            // A blocked placement leaves all 50 material in the pocket.
            Assert.Equal(50, builder.Pocket().Material);
        }

        [Fact]
        public void TheBuildGhostTurnsInvalidWhereAPieceCannotGo()
        {
            Game.Start(GameScenes.Practice);
            var input = Game.Find<PlayerInputSource>();
            input.Character.Pocket().AddMaterial(50);
            input.SimulatePress(CommandButtons.BuildMode);
            Game.Run(4);
            // Looks the preview up again on each call and asserts that exactly one exists.
            MeshRenderer Ghost() => Assert.Single(Object.FindObjectsByType<MeshRenderer>(), r => r.name.StartsWith("Preview_"));
            Assert.Equal(("Preview_Wall", "Build valid"), (Ghost().name, Ghost().sharedMaterial.name));

            input.SimulatePress(CommandButtons.Fire);
            Game.Run(4);
            Assert.Single(BuildSystem.For(input.Character.Match).Pieces);
            // After the wall is placed, the ghost still aims at the now-filled spot, so its
            // material turns invalid.
            Assert.Equal("Build invalid", Ghost().sharedMaterial.name);
        }

        [Fact]
        public void AHitRampShuddersItsModelAndNotItsCollider()
        {
            var match = World.Match();
            var builder = World.Body("Builder", Vector3.zero);
            builder.Pocket().AddMaterial(50);
            var orders = World.Orders(builder);
            orders.Next.SelectPiece = (int)BuildPieceKind.Ramp;
            orders.Next.Held = CommandButtons.Fire;
            match.Run(2);
            BuildPiece ramp = Assert.Single(BuildSystem.For(match).Pieces);
            // Both positions are taken before the damage so the test can compare them afterwards.
            Vector3 collider = ramp.Collider.transform.position, model = ramp.transform.GetChild(0).position;

            BuildSystem.For(match).Damage(ramp, 10, ramp.Center);
            Game.Run(2);
            Assert.Equal(collider, ramp.Collider.transform.position);
            // The model, the ramp's first child, has moved while the collider has stayed where it
            // was.
            Assert.NotEqual(model, ramp.transform.GetChild(0).position);
        }

        /// <summary>
        /// Returns the orders so a caller can change what the body does next.
        /// </summary>
        private static Orders Wall(Squall.Characters.SimCharacter builder)
        {
            var orders = World.Orders(builder);
            orders.Next.SelectPiece = (int)BuildPieceKind.Wall;
            orders.Next.Held = CommandButtons.Fire;
            return orders;
        }
    }
}
