/*
 * Checks that a jump pressed while airborne is not kept and then fired once a teleport puts the
 * body back on the ground.
 */
using Squall.Characters;
using Squall.Simulation;
using UnityEngine;
using Xunit;

namespace Squall.Tests
{
    public class MovementTests
    {
        sealed class Presses : ICommandSource
        {
            public CommandButtons Next;
            /// <summary>
            /// Sends only Pressed and clears Next, so each press lasts exactly one tick.
            /// </summary>
            public void FillCommand(long tick, ref CharacterCommand command) { command.Pressed = Next; Next = 0; }
        }

        [Fact]
        public void AJumpPressedInTheAirDoesNotFireAfterATeleport()
        {
            UnityEngine.StandIn.PlayerLoop.Reset();
            var match = new GameObject("Match").AddComponent<MatchSimulation>();
            match.ManualStepping = true;
            var ground = new GameObject("Ground").AddComponent<BoxCollider>();
            ground.size = new Vector3(50f, 1f, 50f);
            ground.transform.position = Vector3.down * 0.5f;
            var body = new GameObject("Body").AddComponent<SimCharacter>();
            var presses = new Presses();
            body.CommandSource = presses;
            // Five ticks let the body settle onto the ground box, whose top is at height 0.
            for (int i = 0; i < 5; i++) match.StepTick();
            presses.Next = CommandButtons.Jump;
            match.StepTick();
            Assert.Equal(MoveMode.Airborne, body.Motor.Mode);
            presses.Next = CommandButtons.Jump;
            match.StepTick();
            // The second Jump was pressed in the air. After the teleport the body stays Grounded,
            // so that press was dropped rather than fired on landing.
            body.Teleport(new Vector3(5f, 0f, 5f), 0f);
            match.StepTick();
            Assert.Equal(MoveMode.Grounded, body.Motor.Mode);
        }
    }
}
