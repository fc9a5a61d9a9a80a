namespace Squall.Weapons
{
    /// <summary>Whether the trigger acts on hold or on each press.</summary>
    public enum FireMode
    {
        /// <summary>
        /// Explicit values keep stored numbers stable if members are reordered.
        /// </summary>
        Automatic = 0,
        SemiAutomatic = 1,
    }
}
