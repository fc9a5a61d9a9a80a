using Squall.Simulation;
using UnityEngine;

namespace Squall.Items
{
    /// <summary>
    /// A spot on the floor that might have something lying on it. At match
    /// start, with the chance it is given, it rolls a loot table and places
    /// what comes out (or nothing, if the roll is empty).
    /// </summary>
    public sealed class FloorLootSpot : MonoBehaviour, ISimEntity
    {
        [SerializeField] LootTable _table;
        [SerializeField, Range(0f, 1f)] float _chance = 0.5f;

        MatchSimulation _match;
        bool _done;

        public int EntityId { get; private set; }

        public void Configure(LootTable table, float chance)
        {
            _table = table;
            _chance = chance;
        }

        public void AssignId(int id) => EntityId = id;

        /// <summary>
        /// A spot that has already rolled is not registered again when re-enabled.
        /// </summary>
        void OnEnable()
        {
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            if (!_done)
            {
                _match.Register(this);
            }
        }

        void OnDisable()
        {
            if (_match != null)
            {
                _match.Unregister(this);
            }
        }

        /// <summary>
        /// Runs once: the first tick marks the spot done and unregisters it on every side, and only
        /// the authority then rolls and spawns.
        /// </summary>
        public void TickActions(in TickContext context)
        {
            if (_done)
            {
                return;
            }
            _done = true;
            context.Match.Unregister(this);

            if (!context.Match.HasAuthority)
            {
                return;
            }
            // Chance and table rolls come from the host random source, so placing them is left to
            // the authority alone.
            var rng = context.Match.HostRandom;
            if (_table == null || !rng.Chance(_chance))
            {
                return;
            }
            var stack = _table.Roll(rng);
            if (stack.IsEmpty)
            {
                return;
            }

            var loot = LootSystem.For(context.Match);
            // When the ammo item cannot be found, the weapon is still spawned on its own below.
            if (stack.Item is Squall.Weapons.WeaponDefinition weapon && weapon.UsesAmmo && loot.Catalog != null)
            {
                // A weapon comes out with its own ammo alongside.
                var ammo = loot.Catalog.AmmoFor(weapon.Ammo);
                if (ammo is not null)
                {
                    // A floor weapon brings one pickup amount of ammo; a chest gives twice that.
                    var ammoStack = new ItemStack(ammo, null, AmmoRules.PickupAmount(weapon.Ammo));
                    loot.Scatter(new[] { stack, ammoStack }, transform.position, transform.forward, radius: 0.45f);
                    return;
                }
            }
            loot.Spawn(stack, transform.position);
        }

        void OnDrawGizmos()
        {
            Gizmos.color = new Color(1f, 0.8f, 0.2f, 0.8f);
            Gizmos.DrawWireCube(transform.position + Vector3.up * 0.1f, new Vector3(0.5f, 0.2f, 0.5f));
        }
    }
}
