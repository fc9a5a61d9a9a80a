/*
 * Enumerations classifying items by ammo kind, category and rarity.
 */
namespace Squall.Simulation
{
    public enum AmmoType
    {
        /// <summary>
        /// None is -1, so default(AmmoType) is Light, not None.
        /// </summary>
        None = -1,
        Light = 0,
        Medium = 1,
        Heavy = 2,
        Shells = 3,
        Rockets = 4
    }

    public enum ItemCategory
    {
        Weapon,
        Consumable,
        Ammo,
        Material
    }

    /// <summary>
    /// Values rise from Common at 0 to Legendary at 4.
    /// </summary>
    public enum Rarity
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary
    }
}
