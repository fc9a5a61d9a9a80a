using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Items
{
    /// <summary>
    /// A lootable item on the ground: a stack entity resting on the terrain, a building piece
    /// or water, collected on walking over it or by interaction. Behaviour lives here; the view
    /// only shows it.
    /// </summary>
    public sealed class WorldPickup : MonoBehaviour, ISimEntity, IInteractable
    {
        private const float CollectRadius = 1.2f;

        [SerializeField] private ItemStack _stack;

        private MatchSimulation _match;
        private bool _collected;

        public int EntityId { get; private set; }
        public ItemStack Stack => _stack;
        public Vector3 Position => transform.position;
        /// <summary>
        /// The pickup is unavailable once collected, or when its stack is empty, even before
        /// Destroy runs.
        /// </summary>
        public bool IsAvailable => !_collected && !_stack.IsEmpty;
        public float HoldTime => 0f;

        public string Prompt => "Pick up " + Describe(_stack);

        /// <summary>Ammo and material pool: walking over them takes them.</summary>
        private bool AutoCollect =>
            _stack.Item != null
            && (_stack.Item.Category == ItemCategory.Ammo || _stack.Item.Category == ItemCategory.Material);

        /// <summary>
        /// Stackable consumables top the wearer's stock up when walked over — no prompt.
        /// </summary>
        private bool TopsUp =>
            _stack.Item != null && _stack.Item.Category == ItemCategory.Consumable && _stack.Item.MaxStack > 1;

        public event System.Action<WorldPickup> StackChanged;

        public void Configure(ItemStack stack)
        {
            _stack = stack;
        }

        public void AssignId(int id)
        {
            EntityId = id;
        }

        private void OnEnable()
        {
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            _match.Register(this);
        }

        private void OnDisable()
        {
            if (_match != null)
            {
                _match.Unregister(this);
            }
        }

        /// <summary>Checks a character standing nearby; on the authority, walking over the pickup takes it.</summary>
        public void CollectIfUnderfoot(SimCharacter character, MatchSimulation match)
        {
            // Only the authority collects, and only ammo, material or stackable consumables, for a
            // standing character.
            if (!match.HasAuthority || (!AutoCollect && !TopsUp) || !IsAvailable || !character.IsStanding)
            {
                return;
            }

            // Radius AND a body-height band: a fallen character lying under a drop is
            // not "walked over" it.
            var gap = character.Position - Position;
            // A character 1.0 away horizontally and 0.5 below is taken. One 2 below, or 1.3 away
            // horizontally, is not.
            if (Mathf.Abs(gap.y) > 1.5f || new Vector2(gap.x, gap.z).sqrMagnitude > CollectRadius * CollectRadius)
            {
                return;
            }

            // Ammo and material pool; consumables top up what is already held.
            if (AutoCollect)
            {
                Collect(character, match);
            }
            else
            {
                TopUp(character, match);
            }
        }

        /// <summary>
        /// Walking over a consumable that shares an available stack tops the wearer's
        /// stock up without a prompt. Only what actually fits is taken — the rest stays for someone else.
        /// </summary>
        private void TopUp(SimCharacter character, MatchSimulation match)
        {
            var component = character.GetComponent<CharacterInventory>();
            // The pickup is skipped early when nothing of this item fits in the existing stacks.
            if (component == null || component.Inventory.RoomInStacks(_stack.Item) <= 0)
            {
                return;
            }

            var rest = component.Inventory.TopUp(_stack);
            var taken = _stack.Count - rest.Count;
            if (taken <= 0)
            {
                return;
            }

            // The event carries only the amount taken. The pickup keeps the rest.
            var delta = _stack;
            delta.Count = taken;
            var pickupEvent = new PickupEvent(character.EntityId, delta, Position);
            match.PublishPickup(ref pickupEvent);
            SetStack(rest);
        }

        public bool Interact(int characterId, MatchSimulation match)
        {
            return match.TryGet(characterId, out SimCharacter character) && Collect(character, match);
        }

        private bool Collect(SimCharacter character, MatchSimulation match)
        {
            var component = character.GetComponent<CharacterInventory>();
            if (component == null)
            {
                return false;
            }

            var offered = _stack;
            var swapped = default(ItemStack);
            // Add may eject a held stack into swapped, and that stack is respawned on the ground
            // below.
            var taken = component.Inventory.Add(offered, true, out swapped);
            var changed = offered.Count - taken.Count;
            // A swap alone still counts as a collection, even when no count moved.
            if (changed <= 0 && swapped.IsEmpty)
            {
                return false;
            }

            var delta = offered;
            delta.Count = changed;
            var pickupEvent = new PickupEvent(character.EntityId, delta, Position);
            match.PublishPickup(ref pickupEvent);

            if (!swapped.IsEmpty)
            {
                // The swapped-out stack spawns at this pickup's position, snapped to the ground.
                LootSystem.For(match).Spawn(swapped, Position);
            }

            SetStack(taken);
            return true;
        }

        private void SetStack(ItemStack left)
        {
            _stack = left;
            if (_stack.IsEmpty)
            {
                // _collected is set before Destroy, which is deferred to the end of the frame.
                // Calls before then see the pickup as unavailable.
                _collected = true;
                Taken?.Invoke(this);
                Destroy(gameObject);
                return;
            }

            StackChanged?.Invoke(this);
        }

        /// <summary>The stack ran out and the pickup is gone.</summary>
        public event System.Action<WorldPickup> Taken;

        /// <summary>
        /// Sets this pickup's count from outside. Zero counts as empty — the stack is taken, same as a
        /// normal collection.
        /// </summary>
        public void ShowCount(int count)
        {
            if (_collected)
            {
                return;
            }

            var snapshot = _stack;
            // Negative counts become 0, which takes the pickup.
            snapshot.Count = Mathf.Max(0, count);
            SetStack(snapshot.Count > 0 ? snapshot : ItemStack.Empty);
        }

        public static string Describe(ItemStack stack)
        {
            if (stack.IsEmpty)
            {
                // Empty stacks describe as an empty string, so the prompt reads just "Pick up ".
                return "";
            }

            var prefix = stack.Rarity != null ? stack.Rarity.DisplayName + " " : "";
            var count = stack.Count > 1 ? $" ×{stack.Count}" : "";
            return prefix + stack.Item.DisplayName + count;
        }
    }
}
