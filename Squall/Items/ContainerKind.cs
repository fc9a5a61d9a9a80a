using UnityEngine;
using Squall.Characters;
using Squall.Simulation;

namespace Squall.Items
{
    /// <summary>Kinds of loot container.</summary>
    public enum ContainerKind { Chest, AmmoBox, SupplyDrop }
}
