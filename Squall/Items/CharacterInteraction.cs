/*
 * Lets a character drop inventory items and pick what to interact with. FindTarget scores the
 * reachable interactables in a list, Named checks one entity id against the same availability and
 * reach rules, and CollectUnderfoot lets each nearby pickup try to collect itself. The component
 * hooks into the per-tick ability calls. Target, HoldProgress and the hold fields keep the current
 * interaction, and knock, elimination and boarding all clear them through Release. Remote
 * characters get Target and HoldProgress set through ShowRemote instead.
 */
using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Items
{
    /// <summary>
    /// Dropping items and interacting with loot and other players.
    /// </summary>
    public sealed partial class CharacterInteraction : MonoBehaviour, ICharacterAbility
    {
        const float DropDistance = 1.6f;

        readonly System.Collections.Generic.List<IInteractable> _nearby = new(16);

        /// <summary>
        /// Entity id of the interactable being held; Release resets it to 0.
        /// </summary>
        int _holdTarget;
        double _holdStart;

        /// <summary>What the character is set to interact with.</summary>
        public IInteractable Target { get; private set; }

        public float HoldProgress { get; private set; }

        /// <summary>Shows what a remote character is interacting with and how far along it is.</summary>
        public void ShowRemote(IInteractable target, float progress)
        {
            // A progress of zero or below means the remote character is not interacting, so both
            // the target and the progress are cleared.
            Target = progress > 0f ? target : null;
            HoldProgress = Target != null ? progress : 0f;
        }

        /// <summary>A knocked character can neither interact nor revive.</summary>
        public void OnKnocked(SimCharacter character) => Release(character);

        /// <summary>An eliminated character can neither hold the prompt nor revive.</summary>
        public void OnEliminated(SimCharacter character) => Release(character);

        /// <summary>Boarding a vehicle abandons any interaction in progress.</summary>
        public void OnBoarded(SimCharacter character) => Release(character);

        void ICharacterAbility.BeforeActions(SimCharacter character, in TickContext context) => BeforeActions(character, in context);

        void ICharacterAbility.TickActions(SimCharacter character, in TickContext context) => TickActions(character, in context);

        /// <summary>
        /// Shared reset for knock, elimination and boarding: clears the revive flag, the target,
        /// the held id and the progress.
        /// </summary>
        void Release(SimCharacter character)
        {
            character.ReviveInReach = false;
            Target = null;
            _holdTarget = 0;
            HoldProgress = 0f;
        }

        static void Drop(SimCharacter character, MatchSimulation match, int slot)
        {
            var inventory = character.GetComponent<CharacterInventory>();
            // Dropping is refused while airborne, in a vehicle, afloat or not standing.
            if (inventory == null || !character.IsStanding || character.Vehicle != null
                || character.Motor.Mode is MoveMode.Airborne or MoveMode.Skydiving or MoveMode.Gliding || character.Motor.Afloat)
            {
                return;
            }
            // int.MaxValue asks for everything in the slot, so the whole stack is dropped.
            var removed = inventory.Inventory.Remove(slot, int.MaxValue);
            if (removed.IsEmpty)
            {
                return;
            }

            // Uses the look yaw with 0 as the second angle, flattened and normalized, so looking
            // up or down does not change where the item lands.
            var forward = Squall.Core.MathUtil.Flat(Squall.Core.MathUtil.Direction(character.Command.LookYaw, 0f)).normalized;
            // Every side takes the item out of the inventory, but only the authority puts it into
            // the world, 1.6 units along the facing direction.
            if (match.HasAuthority)
            {
                LootSystem.For(match).Drop(removed, character.Position, forward * DropDistance);
            }
        }

        static IInteractable Named(SimCharacter character, MatchSimulation match, int id)
        {
            // Returns null when the id is unknown, the object refuses this character, or it is out
            // of reach.
            if (!match.TryGet(id, out IInteractable interactable) || !interactable.IsAvailableTo(character.EntityId, match))
            {
                return null;
            }
            return MatchSimulation.InReach(character.Position, interactable.Position) ? interactable : null;
        }

        void CollectUnderfoot(SimCharacter character, MatchSimulation match)
        {
            for (int index = 0; index < _nearby.Count; index++)
            {
                if (_nearby[index] is WorldPickup pickup)
                {
                    pickup.CollectIfUnderfoot(character, match);
                }
            }
        }

        /// <summary>
        /// Returns the reachable interactable with the lowest score: its distance, plus up to 1.5
        /// for facing away from it. Any character outranks every non-character. Example: a crate 1
        /// unit straight ahead scores 1.0, and one 0.8 units behind scores 0.8 + 2 × 0.75 = 2.3, so
        /// the crate ahead wins.
        /// </summary>
        static IInteractable FindTarget(SimCharacter character, MatchSimulation match, System.Collections.Generic.List<IInteractable> interactables)
        {
            var position = character.Position;
            var forward = Squall.Core.MathUtil.Flat(Squall.Core.MathUtil.Direction(character.Command.LookYaw, 0f)).normalized;
            IInteractable best = null;
            float bestScore = float.MaxValue;
            bool havePlayer = false;
            for (int index = 0; index < interactables.Count; index++)
            {
                var candidate = interactables[index];
                if (!candidate.IsAvailableTo(character.EntityId, match) || !MatchSimulation.InReach(position, candidate.Position))
                {
                    continue;
                }
                bool isPlayer = candidate is SimCharacter;
                if (havePlayer && !isPlayer)
                {
                    continue;
                }

                var toward = Squall.Core.MathUtil.Flat(candidate.Position - position);
                float distance = toward.magnitude;
                // Within 0.05 units the direction is not usable, so the candidate counts as
                // straight ahead.
                float facing = distance > 0.05f ? Vector3.Dot(toward / distance, forward) : 1f;
                float score = distance + (1f - facing) * 0.75f;
                // The first character found replaces a non-character best whatever its score;
                // after that only characters compete, by score.
                if (score < bestScore || (isPlayer && !havePlayer))
                {
                    bestScore = score;
                    best = candidate;
                    havePlayer = isPlayer;
                }
            }
            return best;
        }
    }
}
