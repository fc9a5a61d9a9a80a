namespace Squall.Characters
{
    /// <summary>
    /// How a character is affected by the physics.
    /// While riding, the <see cref="IRideable"/> carries him around.
    /// </summary>
    public enum MoveMode : byte
    {
        /// <summary>
        /// Byte-sized, in the same way as UpperBodyAction.
        /// </summary>
        Grounded,
        Airborne,
        Sliding,
        Swimming,
        /// <summary>
        /// Movement comes from the rideable, not from the character's own physics.
        /// </summary>
        Riding,
        Skydiving,

        /// <summary>Controlled glide with the parachute open.</summary>
        Gliding,

        Seated,
        Hanging,
    }
}
