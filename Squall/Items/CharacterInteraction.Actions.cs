using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Items
{
    public sealed partial class CharacterInteraction
    {
        /// <summary>
        /// Radius of the nearby search; covers the match's interaction reach and the 1.2 m a
        /// pickup is walked over from.
        /// </summary>
        const float NearbyRadius = 3f;

        void BeforeActions(SimCharacter character, in TickContext context)
        {
            var match = context.Match;
            match.InteractablesNear(character.Position, NearbyRadius, _nearby);
            // Set before any ability acts, so Reviving is current for building and firing.
            bool revive = false;
            for (int index = 0; index < _nearby.Count && !revive; index++)
            {
                var candidate = _nearby[index];
                revive = candidate is SimCharacter && candidate.IsAvailableTo(character.EntityId, match)
                    && MatchSimulation.InReach(character.Position, candidate.Position);
            }
            character.ReviveInReach = revive;
        }

        void TickActions(SimCharacter character, in TickContext context)
        {
            var match = context.Match;
            var command = character.Command;
            CollectUnderfoot(character, match);
            if (command.DropSlot > 0)
            {
                Drop(character, match, command.DropSlot - 1);
            }

            // InteractTarget names an entity by its raw id; 0 picks the best one in reach.
            Target = Named(character, match, command.InteractTarget) ?? FindTarget(character, match, _nearby);
            bool held = command.IsHeld(CommandButtons.Interact);
            if (Target == null || Target.HoldTime <= 0f || !held)
            {
                // Letting go or looking elsewhere starts a hold over.
                _holdTarget = 0;
                HoldProgress = 0f;
                if (Target != null && Target.HoldTime <= 0f && command.WasPressed(CommandButtons.Interact))
                {
                    match.Interact(character.EntityId, Target);
                }
                return;
            }

            double now = context.Tick * (double)context.DeltaTime;
            if (_holdTarget != Target.EntityId)
            {
                _holdTarget = Target.EntityId;
                _holdStart = now;
            }
            HoldProgress = Mathf.Clamp01((float)((now - _holdStart) / Target.HoldTime));
            if (HoldProgress >= 1f)
            {
                _holdTarget = 0;
                HoldProgress = 0f;
                match.Interact(character.EntityId, Target);
            }
        }
    }
}
