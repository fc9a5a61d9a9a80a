using Squall.Simulation;
using UnityEngine;

namespace Squall.Items
{
    /// <summary>
    /// The project's table of what ammo exists and what the generic materials item
    /// is, reached through LootSystem.
    /// </summary>
    [CreateAssetMenu(menuName = "Squall/Loot Catalog", fileName = "LootCatalog")]
    public sealed class LootCatalog : ScriptableObject
    {
        [Tooltip("One per AmmoType, in order: Light, Medium, Heavy, Shells, Rockets.")]
        public AmmoDefinition[] Ammo = new AmmoDefinition[AmmoRules.TypeCount];

        public MaterialDefinition Material;

        public AmmoDefinition AmmoFor(AmmoType type)
        {
            // Out-of-range types and a missing array give null, which callers treat as no ammo to
            // add.
            return type >= 0 && Ammo != null && (int)type < Ammo.Length ? Ammo[(int)type] : null;
        }
    }
}
