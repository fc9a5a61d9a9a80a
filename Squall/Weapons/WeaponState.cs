using Squall.Audio;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Weapons
{
    /// <summary>A weapon instance's firing state.</summary>
    public sealed class WeaponState
    {
        public WeaponState(WeaponDefinition definition, RarityDefinition rarity, int magazine = -1)
        {
            Definition = definition;
            Rarity = rarity;
            // A negative magazine, which is the default, means a full magazine. Any value zero or
            // above is kept as given, including 0.
            Magazine = magazine < 0 ? definition.MagazineSize : magazine;
        }
        public WeaponDefinition Definition      { get; }
        public RarityDefinition Rarity          { get; }
        public int Magazine;
        public bool Reloading;
        public double ReloadEndTime;
        public double NextFireTime;
        public float Spin;
        public float Bloom;
        public float RecoilPitch;
        public float RecoilYaw;
        /// <summary>
        /// Negative infinity makes the first shot count as after a pause, and lets recovery start
        /// at once.
        /// </summary>
        public double LastShotTime = double.NegativeInfinity;
        /// <summary>True once the trigger has been let go since the last shot.</summary>
        public bool TriggerReleased = true;
        /// <summary>When the held trigger started the barrels spinning; -1 when idle.</summary>
        public double SpinStart = -1d;

        /// <summary>Seconds this reload takes, the rarity's multiplier applied.</summary>
        public float ReloadDuration => Definition.ReloadTime *
                                       (Rarity != null ? Rarity.ReloadTimeMultiplier : 1f);

        /// <summary>
        /// A missing rarity counts as 1, the same as ReloadDuration does.
        /// </summary>
        public float DamageMultiplier => Rarity != null ? Rarity.DamageMultiplier : 1f;
    }
}
