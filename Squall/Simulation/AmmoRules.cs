/*
 * Per-type ammo rules kept in three parallel tables indexed by the AmmoType value: reserve cap,
 * the amount one pickup grants, and display name. AmmoType.None gives 0 or an empty string without
 * indexing.
 */
namespace Squall.Simulation
{
    public static class AmmoRules
    {
        public const int TypeCount = 5;

        private static readonly int[] Caps = { 300, 300, 30, 60, 12 };

        private static readonly int[] PickupAmounts = { 30, 30, 6, 10, 2 };

        private static readonly string[] Names = { "Light", "Medium", "Heavy", "Shells", "Rockets" };

        public static int Cap(AmmoType type) => type == AmmoType.None ? 0 : Caps[(int)type];

        public static int PickupAmount(AmmoType type) => type == AmmoType.None ? 0 : PickupAmounts[(int)type];

        public static string Name(AmmoType type) => type == AmmoType.None ? "" : Names[(int)type];
    }
}
