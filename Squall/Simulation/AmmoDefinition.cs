/*
 * Item asset that always files under the ammo category and names which ammo type it refills.
 */
using UnityEngine;

namespace Squall.Simulation
{
    [CreateAssetMenu(menuName = "Squall/Ammo Definition", fileName = "Ammo")]
    public sealed class AmmoDefinition : ItemDefinition
    {
        public override ItemCategory Category => ItemCategory.Ammo;

        public AmmoType Type = AmmoType.Medium;
    }
}
