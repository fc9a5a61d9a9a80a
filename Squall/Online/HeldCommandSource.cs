using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Online
{
    /// <summary>
    /// The command for a tick whose own command is not available.
    /// <para>
    /// Every axis, held button and press is cleared, along with slot selection and interaction.
    /// The one exception: while the character is in <see cref="MoveMode.Skydiving"/> and no higher
    /// than <see cref="OpenHeight"/> above the ground, a Jump press is issued.
    /// </para>
    /// </summary>
    public sealed class HeldCommandSource : ICommandSource
    {
        /// <summary>How high above the ground still counts as low.</summary>
        public const float OpenHeight = 90f;

        private readonly SimCharacter _character;

        /// <summary>A command source for a character. <paramref name="character"/> is this
        /// character's own simulation, for reading where it is.</summary>
        public HeldCommandSource(SimCharacter character)
        {
            // Read on each call, so the command follows the character's current motor state.
            _character = character;
        }

        public void FillCommand(long tick, ref CharacterCommand command)
        {
            // Clears every input field before anything is set. The tick argument plays no part.
            command.Move = default;
            command.Held = 0;
            command.Pressed = 0;
            command.SelectSlot = 0;
            command.CycleSlot = 0;
            command.InteractTarget = default;

            var motor = _character.Motor;
            // A Jump press is the only input this source ever issues. It is issued only in free fall
            // and at most OpenHeight above the ground; in any other mode the command stays fully
            // empty.
            if (motor.Mode == MoveMode.Skydiving && motor.HeightAboveGround <= OpenHeight)
            {
                command.Pressed |= CommandButtons.Jump;
            }
        }
    }
}
