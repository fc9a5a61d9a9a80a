/*
 * Defines a consumable item asset: its health and shield amounts, their caps, whether it is drunk
 * or applied, its use time and sounds. It can also tell whether using it now would change a
 * character's vitals.
 */
using Squall.Audio;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Items
{
    /// <summary>A thing in the bag with a use time: something drunk or applied by hand, granting health and shield.</summary>
    [CreateAssetMenu(menuName = "Squall/Consumable Definition", fileName = "Consumable")]
    public sealed class ConsumableDefinition : ItemDefinition
    {
        [Header("Effect")]
        public int Health;
        public int Shield;

        [Tooltip("Health never goes above this when using the item.")]
        public int HealthCap = 100;

        [Tooltip("Shield never goes above this when using the item.")]
        public int ShieldCap = 100;

        [Tooltip("Drunk (potions) or applied by hand (bandages, medkits); picks the animation.")]
        public bool IsDrink;

        [Header("Use")]
        [Tooltip("Seconds of use before the effect applies.")]
        public float UseTime = 3f;

        [Header("Presentation")]
        public SoundSet UseSound;
        public SoundSet CompleteSound;

        public override ItemCategory Category => ItemCategory.Consumable;

        /// <summary>
        /// Helps only if a positive amount has room below both its cap and the character's maximum.
        /// With HealthCap 75 and MaxHealth 100, a character at 80 health gets no health from it.
        /// </summary>
        public bool WouldHelp(Vitals vitals)
        {
            return (Health > 0 && vitals.Health < Mathf.Min(HealthCap, vitals.MaxHealth))
                || (Shield > 0 && vitals.Shield < Mathf.Min(ShieldCap, vitals.MaxShield));
        }
    }
}
