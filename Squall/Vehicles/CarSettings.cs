/*
 * Holds one car's driving, steering, body, health, fuel, crash and seating numbers as an editable
 * asset. Only two derived values are computed here: LockAt eases the full steering lock down as
 * speed rises, and TurningRadius turns that angle into a circle size through the wheelbase.
 */
using UnityEngine;

namespace Squall.Vehicles
{
    /// <summary>
    /// How a car drives. Authored per car; the arcade numbers are here, not in code,
    /// so a new car is a new asset (and a new model), not a copied class.
    /// </summary>
    [CreateAssetMenu(menuName = "Squall/Car Settings", fileName = "CarSettings")]
    public sealed class CarSettings : ScriptableObject
    {
        /// <summary>
        /// Speeds are in m/s and accelerations in m/s², as the tooltips give them, so the figures
        /// here are in physical units.
        /// </summary>
        [Header("Engine")]
        [Tooltip("Top speed forwards (m/s); 26 m/s is about 94 km/h.")]
        public float MaxSpeed = 26f;
        [Tooltip("Top speed in reverse (m/s).")]
        public float MaxReverse = 8f;
        [Tooltip("Acceleration at full throttle (m/s²), easing off towards top speed.")]
        public float Acceleration = 9f;
        [Tooltip("Deceleration when braking or reversing against the motion (m/s²).")]
        public float Braking = 20f;
        [Tooltip("Deceleration when coasting (m/s²).")]
        public float Coasting = 3f;
        [Tooltip("Slopes steeper than this cannot be climbed under power (degrees).")]
        public float MaxClimb = 34f;
        [Tooltip("In water deeper than this the engine drowns (m).")]
        public float WadeDepth = 0.9f;
        [Tooltip("Gravity in the air (m/s²).")]
        public float Gravity = 22f;

        [Header("Steering")]
        [Tooltip("Front wheel angle at full lock, at a standstill (degrees).")]
        public float MaxSteer = 30f;
        /// <summary>
        /// LockAt uses this as the Lerp end. With MaxSteer 30 and this 0.25, the lock at 13 m/s is
        /// 30 × Lerp(1, 0.25, 0.5) = 18.75°, and at 26 m/s it is 7.5°. Mathf.Lerp clamps its
        /// fraction, so speeds above MaxSpeed keep 7.5°, and Abs makes reverse speeds count the
        /// same.
        /// </summary>
        [Tooltip("Share of the lock left at top speed."), Range(0f, 1f)]
        public float SteerAtSpeed = 0.25f;
        [Tooltip("How fast the wheels turn towards the input (degrees per second).")]
        public float SteerRate = 140f;
        [Tooltip("How far the body leans into a full-lock turn at speed (degrees, shown only); 0 for cars, a motorbike leans.")]
        public float LeanAngle = 0f;
        /// <summary>
        /// TurningRadius divides this by the tangent of the lock. With the defaults, 2.7 / tan 30°
        /// ≈ 4.7 m at a standstill and 2.7 / tan 7.5° ≈ 20.5 m at top speed. A MaxSteer of 0 makes
        /// the tangent 0 and the radius infinite.
        /// </summary>
        [Tooltip("Distance between the axles (m).")]
        public float Wheelbase = 2.7f;
        [Tooltip("Half the distance between the left and right wheels (m).")]
        public float HalfTrack = 0.88f;
        public float WheelRadius = 0.45f;

        /// <summary>
        /// The front wheel angle when arriving at this speed with the stick held over:
        /// the full lock at a standstill, eased off towards the top speed.
        /// </summary>
        public float LockAt(float speed) =>
            MaxSteer * Mathf.Lerp(1f, SteerAtSpeed, Mathf.Abs(speed) / MaxSpeed);

        /// <summary>
        /// The smallest circle the car drives at this speed.
        /// </summary>
        public float TurningRadius(float speed) =>
            Wheelbase / Mathf.Tan(LockAt(speed) * Mathf.Deg2Rad);

        [Header("Body")]
        [Tooltip("The tub's box: size (m), its bottom this high above the ground.")]
        public Vector3 BodySize = new(1.6f, 0.75f, 4.2f);
        /// <summary>
        /// This is the height the BodySize tooltip refers to, the gap between the ground and the
        /// bottom of the box.
        /// </summary>
        public float BodyClearance = 0.35f;
        [Tooltip("Steps up to this height are driven over; higher ones stop the car (m).")]
        public float StepHeight = 0.6f;

        [Header("Health and fuel")]
        public int Health = 600;
        [Tooltip("Explosions do this many times their damage to the car.")]
        public float ExplosionMultiplier = 2f;
        public float Fuel = 100f;
        /// <summary>
        /// With the default tank of 100 this gives 100 / 0.5 = 200 s at full throttle.
        /// </summary>
        [Tooltip("Fuel burnt per second at full throttle; about three and a half minutes of driving.")]
        public float FuelPerSecond = 0.5f;
        [Tooltip("Fuel per second while stopped beside a petrol pump.")]
        public float RefuelRate = 20f;
        [Tooltip("How close to a pump the car refuels (m).")]
        public float RefuelRange = 6f;

        [Header("Crashes")]
        [Tooltip("Hitting something faster than this damages the car (m/s).")]
        public float CrashSpeed = 12f;
        /// <summary>
        /// The amount is charged only above CrashSpeed. A 20 m/s hit is 8 m/s over, and 8 × 8 = 64
        /// of the default 600 health.
        /// </summary>
        [Tooltip("Damage to the car per m/s above the crash speed.")]
        public float CrashDamage = 8f;
        [Tooltip("Running into a character faster than this hurts it (m/s).")]
        public float RamSpeed = 6f;
        [Tooltip("Damage to a character per m/s of the car's speed.")]
        public float RamDamage = 2.5f;
        [Tooltip("Blast radius and damage at the centre when the car is destroyed.")]
        public float WreckRadius = 7f;
        public int WreckDamage = 70;

        [Header("Riders")]
        [Tooltip("Seats, local to the car: where a rider's feet go; the first one drives.")]
        public Vector3[] Seats =
        {
            new(-0.38f, 0.30f, 0.12f), new(0.38f, 0.30f, 0.12f),
            new(-0.38f, 0.30f, -0.82f), new(0.38f, 0.30f, -0.82f),
        };
        [Tooltip("Getting out: this far out from the seat's side (m).")]
        public float ExitDistance = 1.5f;
        /// <summary>
        /// This is measured from the moment the character got out.
        /// </summary>
        [Tooltip("After getting out, the same character cannot get back in for this long (s).")]
        public float ReentryDelay = 0.5f;
    }
}
