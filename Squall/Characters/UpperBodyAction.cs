namespace Squall.Characters
{
    /// <summary>Above the waist: driven by the player, everything else lets the body do it.</summary>
    public enum UpperBodyAction : byte
    {
        /// <summary>
        /// Values fit a byte so the action stays small to store.
        /// </summary>
        None,
        Aim,
        Fire,
        Reload,
        Hold,
        Swing,
        UseDrink,
        UseHeal,
    }
}
