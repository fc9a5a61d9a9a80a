namespace Squall.Characters
{
    /// <summary>
    /// The project's physics layer numbers (cf. TagManager.asset), as a compile-time
    /// constant instead of magic numbers.
    /// </summary>
    public static class GameLayers
    {
        /// <summary>
        /// These numbers must match the layer slots set in the project; changing one here does not
        /// move any object.
        /// </summary>
        public const int Default = 0;
        public const int Water = 4;
        public const int Character = 8;
        public const int Building = 9;
        public const int Pickup = 10;
        public const int Vehicle = 11;

        /// <summary>Buildings and terrain.</summary>
        public const int StaticMask = (1 << Building) | (1 << Default);

        /// <summary>Buildings, terrain and vehicles.</summary>
        public const int EnvironmentMask = StaticMask | (1 << Vehicle);

        public const int VehicleMask = 1 << Vehicle;

        public const int WaterMask = 1 << Water;
    }
}
