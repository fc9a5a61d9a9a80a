/*
 * Tracks a character's use of one consumable, with Using and Progress describing the use under
 * way. Complete applies the definition's healing through the match and removes one item from the
 * stored slot. Cancel ends the use without using anything up. Each outcome raises its own event,
 * and damage taken while the component is enabled sets the _damaged flag.
 */
using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Items
{
    /// <summary>Uses an equipped consumable over its use time.</summary>
    [RequireComponent(typeof(CharacterInventory))]
    public sealed partial class ConsumableUser : MonoBehaviour, ICharacterAbility
    {
        public ConsumableDefinition Using { get; private set; }
        public float Progress { get; private set; }
        public event System.Action<ConsumableUser> Started;
        public event System.Action<ConsumableUser, ConsumableDefinition> Completed;
        public event System.Action<ConsumableUser> Cancelled;

        CharacterInventory _inventory;
        SimCharacter _character;
        int _slot;
        double _startTime;
        /// <summary>
        /// Set by any damage with a positive total; events with zero damage leave it unchanged.
        /// </summary>
        bool _damaged;

        void Awake()
        {
            _inventory = GetComponent<CharacterInventory>();
            _character = GetComponent<SimCharacter>();
        }

        void OnEnable() => _character.Damaged += OnDamaged;
        void OnDisable() => _character.Damaged -= OnDamaged;

        void ICharacterAbility.TickActions(SimCharacter character, in TickContext context) => TickActions(character, in context);

        void OnDamaged(SimCharacter character, DamageEvent damage)
        {
            if (damage.Total > 0f)
            {
                _damaged = true;
            }
        }

        void Complete(SimCharacter character, MatchSimulation match, Inventory inventory)
        {
            // Using is saved and cleared first, so Completed handlers already see the user as idle
            // and still receive the definition that was consumed.
            var definition = Using;
            Using = null;
            match.ApplyHealing(character.EntityId, definition.Health, definition.HealthCap, definition.Shield, definition.ShieldCap);
            inventory.Remove(_slot, 1);
            Completed?.Invoke(this, definition);
        }

        void Cancel()
        {
            Using = null;
            Cancelled?.Invoke(this);
        }

        /// <summary>An eliminated character can neither use a consumable nor hold one mid-use.</summary>
        public void OnEliminated(SimCharacter character)
        {
            // Cancelling only when something is in use stops Cancelled from firing for an idle
            // user.
            if (Using != null)
            {
                Cancel();
            }
        }

        /// <summary>A character in a vehicle can't drink or bandage.</summary>
        public void OnBoarded(SimCharacter character) => OnEliminated(character);
    }
}
