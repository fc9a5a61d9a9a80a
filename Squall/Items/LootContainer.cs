/*
 * Implements a scene loot container that is both a simulation entity and an interactable. On its
 * first tick the authority rolls the spawn chance once and destroys the object if the roll fails;
 * IsAvailable stays false until that tick has run. Interact marks the container open, builds a
 * list of stacks according to its kind, scatters them ahead of it through LootSystem and raises
 * Opened. ShowOpened raises the same event without making any loot. Configure sets the kind and
 * tables from code and takes the open time and material range from the kind.
 */
using System.Collections.Generic;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Items
{
    /// <summary>
    /// A closed chest, ammo box or supply drop, placed by the scene. At match
    /// start the authority rolls its spawn chance: lose and the whole thing is
    /// destroyed. When opened it scatters its contents on the ground in front of
    /// it, where anyone can grab them.
    ///
    /// A chest or supply drop gives a weapon with its ammo, a consumable, its
    /// guaranteed items and some material. An ammo box gives a few ammo stacks.
    /// </summary>
    public sealed class LootContainer : MonoBehaviour, ISimEntity, IInteractable
    {
        [SerializeField] ContainerKind _kind;
        [SerializeField, Range(0f, 1f), Tooltip("Chance the container is there when the match starts.")]
        float _spawnChance = 1f;
        [SerializeField, Tooltip("Seconds the interact key must be held to open it.")] float _openTime = 0.5f;

        [Header("Contents")]
        [SerializeField, Tooltip("Chests: the weapon. Ammo boxes: unused.")] LootTable _weapons;
        [SerializeField, Tooltip("Chests: the consumable.")] LootTable _consumables;
        [SerializeField, Tooltip("Ammo boxes: which ammo types and how much (entries are ammo items; counts are rounds).")]
        LootTable _ammo;
        /// <summary>
        /// Number of rolls of _ammo when an ammo box opens.
        /// </summary>
        [SerializeField, Tooltip("Ammo boxes: how many ammo stacks.")] int _ammoStacks = 2;
        /// <summary>
        /// Material range (x to y) for chests and supply drops; Interact rolls Range(x, y + 1).
        /// </summary>
        [SerializeField, Tooltip("Chests: material given (min, max).")]
        Vector2Int _material = new Vector2Int(20, 40);

        [SerializeField, Tooltip("Chests and supply drops: given every time, besides what is rolled (a supply drop's medkit and big shield).")]
        Guaranteed[] _always = System.Array.Empty<Guaranteed>();

        [System.Serializable]
        public struct Guaranteed
        {
            public ItemDefinition Item;
            /// <summary>
            /// Interact also raises the count to at least 1.
            /// </summary>
            [Min(1)] public int Count;
        }

        MatchSimulation _match;
        /// <summary>
        /// Set on the first tick; IsAvailable needs it, so a container can't be opened before its
        /// spawn roll.
        /// </summary>
        bool _rolledSpawn;

        public int EntityId { get; private set; }
        public ContainerKind Kind => _kind;
        public bool IsOpen { get; private set; }

        public event System.Action<LootContainer> Opened;
        public event System.Action<LootContainer> Discarded;

        public Vector3 Position => transform.position;
        public bool IsAvailable => !IsOpen && _rolledSpawn && !Locked;
        public bool Locked { get; set; }
        public float HoldTime => _openTime;

        public string Prompt => _kind switch
        {
            ContainerKind.Chest => "Open chest",
            ContainerKind.SupplyDrop => "Open supply drop",
            _ => "Open ammo box",
        };

        /// <summary>Shows the container as opened without rolling its contents.</summary>
        public void ShowOpened()
        {
            // Repeated calls do nothing, and Interact refuses once IsOpen is set, so Opened fires
            // once per container.
            if (IsOpen)
            {
                return;
            }
            IsOpen = true;
            Opened?.Invoke(this);
        }

        public void Configure(ContainerKind kind, float spawnChance, LootTable weapons, LootTable consumables, LootTable ammo,
            Guaranteed[] always = null)
        {
            // A null list becomes empty, so the loop in Interact needs no null check.
            _always = always ?? System.Array.Empty<Guaranteed>();
            _kind = kind;
            _spawnChance = spawnChance;
            _weapons = weapons;
            _consumables = consumables;
            _ammo = ammo;
            // Hold times by kind: chest 0.5 s, supply drop 1 s, anything else 0.35 s. Supply drops
            // also give 40 to 60 material instead of 20 to 40.
            _openTime = kind switch
            {
                ContainerKind.Chest => 0.5f,
                ContainerKind.SupplyDrop => 1.0f,
                _ => 0.35f,
            };
            _material = kind == ContainerKind.SupplyDrop ? new Vector2Int(40, 60) : new Vector2Int(20, 40);
        }

        public void AssignId(int id) => EntityId = id;

        void OnEnable()
        {
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            _match.Register(this);
        }

        void OnDisable()
        {
            if (_match != null)
            {
                _match.Unregister(this);
            }
        }

        public void TickActions(in TickContext context)
        {
            if (_rolledSpawn)
            {
                return;
            }
            _rolledSpawn = true;

            // A certain spawn needs no roll, and only the authority rolls, so other sides never
            // destroy the container here. Each container runs this only once because _rolledSpawn
            // is set first.
            if (_spawnChance >= 1f || !context.Match.HasAuthority)
            {
                // Certain, or not this side's roll.
                return;
            }

            bool spawned = context.Match.HostRandom.Chance(_spawnChance);
            if (!spawned)
            {
                Discarded?.Invoke(this);
                // Discarded is raised before the Destroy call, while the object is still whole.
                Destroy(gameObject);
            }
        }

        public bool Interact(int characterId, MatchSimulation match)
        {
            if (IsOpen)
            {
                return false;
            }
            // Set right away, so any later call returns false and the loot is made only once.
            IsOpen = true;

            var rng = match.HostRandom;
            var loot = LootSystem.For(match);
            var catalog = loot.Catalog;
            var stacks = new List<ItemStack>(4);

            if (_kind is ContainerKind.Chest or ContainerKind.SupplyDrop)
            {
                // The weapon roll is added even when it is empty or when there is no weapon table.
                var weapon = _weapons != null ? _weapons.Roll(rng) : ItemStack.Empty;
                stacks.Add(weapon);
                if (weapon.Item is Squall.Weapons.WeaponDefinition definition && definition.UsesAmmo && catalog != null)
                {
                    var ammo = catalog.AmmoFor(definition.Ammo);
                    if (ammo != null)
                    {
                        // A rolled weapon that uses ammo comes with twice the pickup amount of its
                        // ammo type, double what a floor spot gives with its weapon.
                        stacks.Add(new ItemStack(ammo, null, AmmoRules.PickupAmount(definition.Ammo) * 2));
                    }
                }

                if (_consumables != null)
                {
                    stacks.Add(_consumables.Roll(rng));
                }

                foreach (var guaranteed in _always)
                {
                    if (guaranteed.Item != null)
                    {
                        stacks.Add(new ItemStack(guaranteed.Item, null, Mathf.Max(1, guaranteed.Count)));
                    }
                }
                if (catalog != null && catalog.Material != null)
                {
                    // With the default (20, 40) this call is Range(20, 41).
                    stacks.Add(new ItemStack(catalog.Material, null, rng.Range(_material.x, _material.y + 1)));
                }
            }
            else if (_ammo != null)
            {
                // Ammo boxes roll their table _ammoStacks times; with no ammo table they give
                // nothing.
                for (int index = 0; index < _ammoStacks; index++)
                {
                    stacks.Add(_ammo.Roll(rng));
                }
            }

            var forward = transform.forward;
            // Stacks spread from 0.2 units in front of the container along its forward axis, over
            // a radius of 0.9 for ammo boxes, 1.5 for supply drops and 1.1 for chests.
            loot.Scatter(stacks, Position + forward * 0.2f, forward,
                radius: _kind switch
                {
                    ContainerKind.AmmoBox => 0.9f,
                    ContainerKind.SupplyDrop => 1.5f,
                    _ => 1.1f,
                });
            // Opened fires only after the loot has been scattered.
            Opened?.Invoke(this);
            return true;
        }
    }
}
