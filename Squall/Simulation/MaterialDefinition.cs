/*
 * Item asset in the material category, which inventories pour into the shared material pool.
 */
using UnityEngine;

namespace Squall.Simulation
{
    [CreateAssetMenu(menuName = "Squall/Material Definition", fileName = "Material")]
    public sealed class MaterialDefinition : ItemDefinition
    {
        public override ItemCategory Category => ItemCategory.Material;
    }
}
