/*
 * Turns each tick's command into build state (mode, piece, rotation); while building, and only if
 * the match has a build system, it aims a piece from the feet and look, checks fit and cost, and
 * places it when Fire is down and the placement interval has passed.
 */
using Squall.Characters;
using Squall.Simulation;

namespace Squall.Building
{
    public sealed partial class CharacterBuilder
    {
        /// <summary>Build mode, piece and rotation from the command; Fire places the aimed piece.</summary>
        void ICharacterAbility.TickActions(SimCharacter character, in TickContext context)
        {
            CharacterCommand command = character.Command;
            if (command.WasPressed(CommandButtons.BuildMode))
            {
                Active = !Active;
            }
            // Choosing a piece always enters build mode.
            if (command.SelectPiece != 0)
            {
                Active = true;
                Piece = (BuildPieceKind)command.SelectPiece;
            }
            if (Active && command.WasPressed(CommandButtons.BuildRotate))
            {
                // Masking with 3 wraps the rotation through 0..3: from 3, (3 + 1) & 3 gives 0.
                Rotation = (Rotation + 1) & 3;
            }
            character.Building = Active;

            // With build mode off or no build system, HasTarget goes false and Target and
            // TargetResult keep their previous values.
            BuildSystem system = Active ? BuildSystem.For(context.Match) : null;
            HasTarget = system != null;
            if (!HasTarget)
            {
                return;
            }
            Target = BuildGrid.Target(Piece, new BuildGrid.Aim
            {
                Feet = character.Position,
                Yaw = command.LookYaw,
                Pitch = command.LookPitch,
                Rotation = Rotation,
                LatticeOffset = system.LatticeOffset(character.Position),
            }, _settings);
            PlacementResult result = system.Check(Target, character.EntityId);
            // The check leaves out the builder's pocket; a piece it cannot pay for is shown as such.
            if (result == PlacementResult.Ok && _inventory.Inventory.Material < system.PieceCost)
            {
                result = PlacementResult.NoMaterial;
            }
            TargetResult = result;

            // Match time in seconds: tick 90 at a delta of 1/30 gives 3.0.
            double now = context.Tick * (double)context.DeltaTime;
            if ((command.IsHeld(CommandButtons.Fire) || command.WasPressed(CommandButtons.Fire)) && now >= _nextPlace && CanPlace)
            {
                // Held Fire places at most once per PlaceInterval: a placement at 3.0 with an
                // interval of 0.1 blocks the next until 3.1.
                _nextPlace = now + _settings.PlaceInterval;
                system.TryPlace(character.EntityId, Target, out result);
                // The placement's own result replaces the check's.
                TargetResult = result;
            }
        }
    }
}
