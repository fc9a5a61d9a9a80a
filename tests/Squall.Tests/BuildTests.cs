using Squall.Building;
using Squall.Simulation;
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
            builder.Pocket().AddMaterial(BuildSystem.For(match).PieceCost);
            var orders = Wall(builder);
            match.Run(2);
            Assert.Equal(BuildPieceKind.Wall, Assert.Single(BuildSystem.For(match).Pieces).Kind);
            Assert.Equal(0, builder.Pocket().Material);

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
            World.Body("InTheWay", new Vector3(2f, 0f, 4f)); // where the wall ahead of the builder goes
            Wall(builder);
            match.Run(2);
            Assert.Equal(PlacementResult.Blocked, builder.GetComponent<CharacterBuilder>().TargetResult);
            Assert.Empty(BuildSystem.For(match).Pieces);
            Assert.Equal(50, builder.Pocket().Material);
        }

        private static Orders Wall(Squall.Characters.SimCharacter builder)
        {
            var orders = World.Orders(builder);
            orders.Next.SelectPiece = (int)BuildPieceKind.Wall;
            orders.Next.Held = CommandButtons.Fire;
            return orders;
        }
    }
}
