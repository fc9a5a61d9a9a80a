/*
 * Holds the tunable numbers for how a character moves, as a Unity asset made from the Create menu
 * so that several characters can share one instance. Nearly every member is a plain public field
 * edited in the Inspector and grouped by the headers. Only two members compute anything. One is
 * the launch speed of a standing jump, found from gravity and apex height by v = √(2gh); with the
 * defaults, √(2 × 22 × 1.3) ≈ 7.56 m/s. The other is the damage of a landing, worked out from the
 * height of the fall.
 */
using UnityEngine;

namespace Squall.Characters
{
    /// <summary>
    /// Everything that decides how a character moves (DESIGN.md 5).
    /// One settings asset per character size; the same numbers drive the player, the
    /// bots and the replay.
    /// </summary>
    [CreateAssetMenu(menuName = "Squall/Movement Settings", fileName = "MovementSettings")]
    public sealed class MovementSettings : ScriptableObject
    {
        [Header("Speeds (m/s)")]
        [Tooltip("While aiming.")]      public float WalkSpeed = 3.5f;
        [Tooltip("Default movement.")]  public float RunSpeed = 6.5f;
        [Tooltip("Holding sprint while moving forward.")]
        public float SprintSpeed = 8.0f;
        public float CrouchSpeed = 2.0f;
        public float SwimSpeed = 3.0f;

        /// <summary>
        /// The Range attributes here and below bound only what the Inspector lets a designer enter;
        /// a value assigned from code is not clamped.
        /// </summary>
        [Tooltip("Multiplier for moving backwards (1 = same as forwards).")]
        [Range(0.5f, 1f)] public float BackwardSpeedMultiplier = 1f;
        [Tooltip("Sprint only counts when the stick points within this angle of forward (degrees).")]
        [Range(0f, 90f)]  public float SprintMaxAngle = 50f;

        [Header("Acceleration (m/s²)")]
        public float GroundAcceleration = 50f;   // reaching run speed in ~0.13 s
        public float GroundDeceleration = 45f;
        public float AirAcceleration = 14f;      // steering while in the air; little momentum change

        [Header("Jump and gravity")]
        [Tooltip("Apex height of a standing jump, metres.")]
        public float JumpHeight = 1.3f;
        /// <summary>
        /// A positive magnitude, not a signed acceleration. JumpVelocity is derived from it and
        /// JumpHeight, so changing it changes the launch speed rather than the configured apex.
        /// </summary>
        public float Gravity = 22f;
        public float MaxFallSpeed = 55f;
        [Tooltip("A jump pressed this long before landing still happens (seconds).")]
        public float JumpBufferTime = 0.12f;
        [Tooltip("A jump still works this long after walking off a ledge (seconds).")]
        public float CoyoteTime = 0.1f;

        [Header("Body")]
        public float StandingHeight = 1.8f;
        public float CrouchHeight = 1.2f;
        public float Radius = 0.35f;
        public float StepOffset = 0.4f;
        [Range(0, 89)] public float SlopeLimit = 45f; // grades above this do not hold the character
        [Tooltip("How far below the feet the ground is looked for to stay glued to slopes and stairs.")]
        public float GroundSnapDistance = 0.45f;

        [Header("Slide (crouch while sprinting)")]
        [Tooltip("Minimum speed to start a slide.")] public float SlideStartSpeed = 6f;
        [Tooltip("Speed kept when the slide ends.")] public float SlideEndSpeed = 2.5f;
        [Tooltip("Deceleration on flat ground (m/s²).")]         public float SlideFriction = 5f;
        [Tooltip("How much of gravity along the slope accelerates the slide.")]
        public float SlideGravityScale = 1f;
        public float SlideMaxSpeed = 16f;
        [Tooltip("How fast the slide turns towards the stick (degrees per second).")]
        public float SlideSteering = 60f;

        [Header("Swimming")]
        [Tooltip("Water deeper than this at the feet makes the character swim (metres).")]
        public float SwimDepth = 1.3f;
        [Tooltip("While swimming the feet float this far below the surface (metres).")]
        public float FloatDepth = 1.35f;
        [Tooltip("Upward speed of a jump out of the water (m/s).")]
        public float WaterJumpSpeed = 5.5f;
        [Tooltip("Water at least this deep breaks a fall; a hard fall into shallower water (the river) ends on its bed, as on the ground (metres).")]
        public float FallBreakDepth = 3f;

        [Header("Drop: free fall and glider (DESIGN.md 5)")]
        [Tooltip("Falling speed in free fall (m/s).")] public float SkydiveFallSpeed = 45f;
        [Tooltip("Falling speed diving head first: looking down with forward held (m/s).")]
        public float DiveFallSpeed = 70f;
        [Tooltip("Steering speed in free fall to the sides and backwards (m/s).")]
        public float SkydiveMoveSpeed = 25f;
        [Tooltip("Forward speed in free fall with forward held and the view level or slightly down: riding the air (m/s).")]
        public float SkydiveTrackSpeed = 55f;
        [Tooltip("Falling speed while riding the air forwards (m/s).")]
        public float TrackFallSpeed = 35f;
        [Tooltip("Forward speed diving head first (m/s).")] public float DiveMoveSpeed = 15f;
        [Tooltip("How fast free-fall velocity approaches what is asked (m/s²).")]
        public float SkydiveAcceleration = 40f;
        [Tooltip("Sinking speed under the glider (m/s).")] public float GliderSinkSpeed = 7f;
        [Tooltip("Forward speed under the glider with forward held (m/s).")]
        public float GliderSpeed = 16f;
        [Tooltip("Forward drift under the glider with nothing held (m/s).")]
        public float GliderMinSpeed = 7f;
        [Tooltip("How fast the glider's velocity approaches what is asked (m/s²).")]
        public float GliderAcceleration = 12f;
        [Tooltip("How hard opening the glider brakes the fall (m/s²).")]
        public float GliderBraking = 60f;

        [Header("Fall damage")]
        [Tooltip("Falls shorter than this do no damage (metres).")] public float FallDamageMinHeight = 12f;
        [Tooltip("Damage at exactly the minimum height.")]          public int FallDamageAtMinHeight = 10;
        [Tooltip("Extra damage per metre above the minimum.")]      public float FallDamagePerMetre = 6f;
        /// <summary>
        /// With the defaults the hard landing starts at 6 m while damage starts only at 12 m, so
        /// falls between the two play the hard landing without costing health.
        /// </summary>
        [Tooltip("Landings from this height or more play the hard landing (metres).")]
        public float HardLandingHeight = 6f;

        /// <summary>Vertical speed of a standing jump.</summary>
        public float JumpVelocity => Mathf.Sqrt(2f * Gravity * JumpHeight);

        /// <summary>
        /// Returns the hit points a landing costs after falling fallHeight metres. It is zero below
        /// the threshold, then a fixed base plus a linear amount per extra metre. With the
        /// defaults, a 15 m fall gives 10 + round(3 × 6) = 28.
        /// </summary>
        public int FallDamage(float fallHeight)
        {
            // The test is strictly less-than, so a fall of exactly FallDamageMinHeight already
            // deals FallDamageAtMinHeight. A zero or negative height returns 0.
            if (fallHeight < FallDamageMinHeight)
                return 0;
            // Mathf.RoundToInt sends halves to the even integer. With the defaults, a 12.25 m fall
            // gives an extra 1.5, which rounds to 2, for 12 damage in total. Nothing caps the
            // result, so it keeps growing with height.
            return FallDamageAtMinHeight
                + Mathf.RoundToInt((fallHeight - FallDamageMinHeight) * FallDamagePerMetre);
        }
    }
}
