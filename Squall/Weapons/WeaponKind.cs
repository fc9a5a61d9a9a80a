/*
 * Names nine weapon kinds; with no explicit values, members are numbered from zero in order.
 */
namespace Squall.Weapons
{
    /// <summary>The weapon archetypes.</summary>
    public enum WeaponKind
    {
        Pistol,
        SMG,
        AssaultRifle,
        Shotgun,
        SniperRifle,
        RocketLauncher,
        Pickaxe,
        Minigun,
        GrenadeLauncher,
    }
}
