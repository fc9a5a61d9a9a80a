namespace Squall.Weapons
{
    /// <summary>How a weapon's shot travels: an instant trace, a flying projectile, or a melee hit.</summary>
    public enum Ballistics
    {
        /// <summary>
        /// Explicit values keep stored or sent numbers stable if members are reordered.
        /// </summary>
        Hitscan = 0,
        Projectile = 1,
        Melee = 2,
    }
}
