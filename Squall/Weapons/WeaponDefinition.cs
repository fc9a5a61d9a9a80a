/*
 * Holds a weapon's tunable data as a ScriptableObject asset created from the asset menu.
 * WeaponRules reads the damage, falloff, spread, bloom and recoil fields. WeaponState takes the
 * magazine size and reload time, applying the rarity multiplier. The presentation classes read the
 * ballistics, explosion radius, pose and sound sets to decide what to show and play. The computed
 * members at the end derive the fire interval, ammo use and starting charge from these fields.
 */
using Squall.Audio;
using Squall.Characters.Presentation;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Weapons
{
    /// <summary>A weapon: hitscan, projectile or melee ballistics, with damage falloff,
    /// bloom, recoil, magazine, reload, spin-up and the sounds and models that present it.</summary>
    [CreateAssetMenu(menuName = "Squall/Weapon Definition", fileName = "Weapon")]
    public sealed class WeaponDefinition : ItemDefinition
    {
        [Header("Weapon")]
        public WeaponKind Kind = WeaponKind.AssaultRifle;
        public FireMode FireMode;
        public Ballistics Ballistics;
        public AmmoType Ammo = AmmoType.Medium;
        [Tooltip("Seconds the trigger must be held before the first shot (a minigun's " +
                 "barrels spinning up); 0 for none. While spinning or firing the " +
                 "carrier walks.")]
        public float SpinUpTime;

        [Header("Damage")]
        public int BaseDamage = 30;
        /// <summary>
        /// Any radius above 0 also makes BulletImpactAudio skip impact sounds. For example, with
        /// radius 4, distance 2, edge 0.3 and base 30, blast damage is 30 × 0.65 = 19.5, which
        /// rounds to 20.
        /// </summary>
        [Tooltip("Explosion radius (m); 0 for a plain bullet.")]
        public float ExplosionRadius;
        /// <summary>
        /// Presentation plays one flash and fire sound per shot, triggered by the first pellet,
        /// regardless of the pellet count.
        /// </summary>
        [Min(1)] public int Pellets = 1;
        /// <summary>
        /// Zone multipliers apply after rarity and falloff, and the result rounds to at least 1.
        /// For example, 30 base at full range gives a 45 headshot or a 22.5 leg hit that rounds to
        /// 22.
        /// </summary>
        public float HeadshotMultiplier = 1.5f;
        [Tooltip("Damage multiplier for hits below the hips.")]
        [Range(0.1f, 1f)] public float LegsMultiplier = 0.75f;
        /// <summary>
        /// Between start and end the multiplier falls linearly. With 50, 100 and 0.7, a hit at 75 m
        /// deals ×0.85. An end at or before the start disables falloff.
        /// </summary>
        [Tooltip("Full damage up to this distance (metres).")]
        public float FalloffStart = 50f;
        [Tooltip("Damage reaches its minimum at this distance (metres).")]
        public float FalloffEnd = 100f;
        [Range(0f, 1f)] public float FalloffMinMultiplier = 0.7f;
        public float MaxRange = 300f;

        [Header("Handling")]
        [Tooltip("Shots per second.")]
        public float FireRate = 5.5f;
        public int MagazineSize = 30;
        /// <summary>
        /// WeaponState multiplies this by the rarity's ReloadTimeMultiplier, or by 1 without a
        /// rarity.
        /// </summary>
        [Tooltip("Seconds, before the rarity multiplier.")]
        public float ReloadTime = 2.3f;
        [Tooltip("Seconds after switching to the weapon before it can fire.")]
        public float EquipTime = 0.4f;

        [Header("Accuracy (cone half-angle, degrees)")]
        public float HipSpread = 2.2f;
        public float AimSpread = 0.35f;
        /// <summary>
        /// Bloom grows by this per shot, capped at MaxBloom. After RecoveryDelay it shrinks by
        /// BloomRecovery × deltaTime toward 0.
        /// </summary>
        [Tooltip("Spread added by each shot (bloom).")]
        public float SpreadPerShot = 0.35f;
        [Tooltip("Largest bloom on top of the base spread.")]
        public float MaxBloom = 3.5f;
        [Tooltip("How fast bloom recovers once firing stops (degrees per second).")]
        public float BloomRecovery = 7f;
        public float MovingSpreadMultiplier = 1.5f;
        public float AirborneSpreadMultiplier = 2.5f;
        public float CrouchSpreadMultiplier = 0.7f;
        [Tooltip("When aiming and standing still, the first shot after a pause goes exactly " +
                 "to the crosshair.")]
        public bool FirstShotAccurate = true;
        [Tooltip("Pause that re-arms the accurate first shot (seconds).")]
        public float FirstShotDelay = 0.35f;

        [Header("Recoil (degrees)")]
        [Tooltip("Upward kick of the aim per shot.")]
        public float RecoilPitchPerShot = 0.3f;
        [Tooltip("Random sideways kick per shot, ± this.")]
        public float RecoilYawPerShot = 0.25f;
        [Tooltip("Largest upward offset the recoil can build.")]
        public float MaxRecoilPitch = 5f;
        [Tooltip("How fast the aim settles back after firing stops (degrees per second).")]
        public float RecoilRecovery = 10f;
        [Tooltip("Recoil multiplier while aiming.")]
        public float AimRecoilMultiplier = 0.7f;
        [Tooltip("Time after the last shot before recoil and bloom start to recover " +
                 "(seconds). Keep it above the time between shots so both build up during " +
                 "sustained fire.")]
        public float RecoveryDelay = 0.25f;

        [Header("Projectile (Ballistics = Projectile)")]
        [Tooltip("Launch speed (m/s).")]
        public float ProjectileSpeed = 450f;
        [Tooltip("Downward acceleration (m/s²); 0 flies straight.")]
        public float ProjectileGravity = 10f;
        [Tooltip("Seconds before an unexploded projectile disappears.")]
        public float ProjectileLifetime = 4f;
        [Tooltip("Damage multiplier at the edge of the explosion.")]
        [Range(0f, 1f)] public float ExplosionEdgeMultiplier = 0.3f;

        [Header("Melee (Ballistics = Melee)")]
        public float MeleeRange = 2.2f;
        public float MeleeRadius = 0.35f;
        [Tooltip("Seconds from the click to the blow landing, matching the swing " +
                 "animation's strike.")]
        public float MeleeImpactDelay = 0.3f;

        [Header("Aiming")]
        [Tooltip("Camera zoom factor while aiming (field of view divides by this).")]
        public float AimZoom = 1.35f;
        [Tooltip("Aiming looks through a scope: the view moves to the eyes, the body is " +
                 "hidden and a scope reticle covers the screen.")]
        public bool Scoped;

        [Header("Presentation")]
        [Tooltip("Model drawn for the projectile in flight; none draws a bright streak " +
                 "(sniper bullets).")]
        public GameObject ProjectilePrefab;
        public HeldPose Pose = HeldPose.Rifle;
        public SoundSet FireSound;
        public SoundSet ReloadSound;
        public SoundSet EmptySound;
        public SoundSet EquipSound;
        [Tooltip("Played on the projectile while it flies (looping), e.g. a rocket's roar.")]
        public SoundSet ProjectileSound;
        [Tooltip("Played where the projectile explodes or a melee swing lands.")]
        public SoundSet ImpactSound;
        [Tooltip("Played instead of the impact sound when a melee swing lands on a " +
                 "character; none uses the impact sound.")]
        public SoundSet ImpactCharacterSound;
        [Tooltip("Played instead of the impact sound when a melee swing lands on wood " +
                 "(trees, logs, built pieces); none uses the impact sound.")]
        public SoundSet ImpactWoodSound;
        [Tooltip("Visual camera kick per shot (degrees); does not move the aim.")]
        public float CameraKick = 0.8f;
        [Tooltip("Seconds a tracer stays visible.")]
        public float TracerDuration = 0.06f;

        /// <summary>
        /// FireRate is floored at 0.01, so the interval never exceeds 100 s and never divides by
        /// zero. For example, 5.5 gives about 0.182 s.
        /// </summary>
        public float FireInterval => 1f / Mathf.Max(0.01f, FireRate);
        /// <summary>
        /// Melee weapons never use ammo, whatever Ammo is set to.
        /// </summary>
        public bool UsesAmmo => Ammo != AmmoType.None && Ballistics != Ballistics.Melee;

        public override ItemCategory Category => ItemCategory.Weapon;
        /// <summary>
        /// Ammo weapons start with a full magazine, and all others start with 0.
        /// </summary>
        public override int InitialCharge => UsesAmmo ? MagazineSize : 0;
    }
}
