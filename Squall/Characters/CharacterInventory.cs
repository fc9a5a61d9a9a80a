/*
 * Keeps a character's Inventory in step with a configured starting loadout. Restock empties the
 * inventory, refills it from the starting items, per-type ammo and material, then selects slot 0.
 * It runs in Awake, on every respawn through OnRespawned, and after CopyLoadout adopts another
 * component's settings. The explicit interface tick forwards to the class's own TickActions
 * overload.
 */
using System;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Characters
{
    /// <summary>
    /// A character's inventory as a lifecycle extension: just another ICharacterAbility — it
    /// restocks with the character on every (re)spawn, contributes its action tick, and carries
    /// the drop-on-elimination policy.
    /// </summary>
    public sealed partial class CharacterInventory : MonoBehaviour, ICharacterAbility
    {
        [SerializeField] private StartingItem[] _startingItems = Array.Empty<StartingItem>();

        [Tooltip("Starting ammo per type: Light, Medium, Heavy, Shells, Rockets.")]
        [SerializeField] private int[] _startingAmmo = new int[AmmoRules.TypeCount];

        [SerializeField] private int _startingMaterial;

        [Tooltip("When eliminated, everything carried falls to the ground (DESIGN.md 10).")]
        [SerializeField] private bool _dropsOnElimination = true;
        private int _slotBeforePickaxe;

        public Inventory Inventory { get; } = new Inventory();

        /// <summary>Whether everything carried falls to the ground on elimination.</summary>
        public bool DropsOnElimination { get => _dropsOnElimination; set => _dropsOnElimination = value; }

        public void Configure(StartingItem[] items, int[] ammo, int material, bool dropsOnElimination)
        {
            // Null arguments become empty arrays, so Restock can iterate and index them without
            // null checks.
            _startingItems = items ?? Array.Empty<StartingItem>();
            _startingAmmo = ammo ?? new int[AmmoRules.TypeCount];
            _startingMaterial = material;
            _dropsOnElimination = dropsOnElimination;
        }

        /// <summary>Adopts another inventory's whole loadout and restocks from it.</summary>
        public void CopyLoadout(CharacterInventory from)
        {
            // The arrays are cloned, so later edits to either component's loadout leave the
            // other's untouched.
            Configure((StartingItem[])from._startingItems.Clone(), (int[])from._startingAmmo.Clone(), from._startingMaterial, from._dropsOnElimination);
            Restock();
        }

        private void Awake()
        {
            Restock();
        }

        public void Restock()
        {
            // Clearing first makes Restock replace the contents rather than add to them, so
            // repeated respawns don't stack loadouts.
            Inventory.Clear();
            ItemStack dropped;
            foreach (StartingItem item in _startingItems)
            {
                if (item.Item != null)
                {
                    // Entries without an item are skipped, and a Count of zero or less still
                    // grants one; any stack the add reports as dropped is discarded.
                    Inventory.Add(new ItemStack(item.Item, item.Rarity, Mathf.Max(1, item.Count)), false, out dropped);
                }
            }
            // Index i maps to AmmoType by cast; a short array leaves later types unstocked, and
            // extra entries past TypeCount are ignored.
            for (int i = 0; i < AmmoRules.TypeCount && i < _startingAmmo.Length; i++)
            {
                Inventory.AddAmmo((AmmoType)i, _startingAmmo[i]);
            }
            Inventory.AddMaterial(_startingMaterial);
            Inventory.Select(0);
        }

        void ICharacterAbility.TickActions(SimCharacter character, in TickContext context)
        {
            TickActions(character, in context);
        }

        public void OnRespawned(SimCharacter character)
        {
            Restock();
        }

        [Serializable]
        public struct StartingItem
        {
            public ItemDefinition Item;
            public RarityDefinition Rarity;
            [Min(1)]
            public int Count;
        }
    }
}
