using UnityEngine;

namespace Squall.Characters.Presentation
{
    /// <summary>
    /// The Animator's parameters for a character (DESIGN.md 9), hashed once: the parameter
    /// names the controller asset is wired against, so the names live here and nowhere else.
    /// </summary>
    public static class CharacterAnimatorParams
    {
        // Locomotion.
        public const string SpeedName = "Speed";
        public const string LocomotionRateName = "LocomotionRate";
        public const string PoseUnarmedName = "PoseUnarmed";
        public const string PoseRifleName = "PoseRifle";
        public const string PosePistolName = "PosePistol";
        public const string WeaponSetName = "WeaponSet";
        public const string CrouchedName = "Crouched";
        public const string AirborneName = "Airborne";
        public const string SwimmingName = "Swimming";
        public const string SlidingName = "Sliding";
        public const string SkydivingName = "Skydiving";
        public const string GlidingName = "Gliding";
        public const string SeatedName = "Seated";                   // riding or seated (DESIGN.md 8)
        public const string UpperBodyName = "UpperBody";

        // The death clip (DESIGN.md 9).
        public const string DeadName = "Dead";
        public const string DeathVariantName = "DeathVariant";       // CrawlDeathVariant when knocked down
        // A falling body's clip follows its vertical speed (DESIGN.md 9).
        public const string VerticalSpeedName = "VerticalSpeed";

        // The held tool's clip speeds (DESIGN.md 9).
        public const string ReloadRateName = "ReloadRate";
        public const string SwingRateName = "SwingRate";

        // Triggers.
        public const string HardLandName = "HardLand";
        public const string HitName = "Hit";

        // The knock-down's own states (DESIGN.md 8).
        public const string KnockedName = "Knocked";
        public const string KnockDownName = "KnockDown";

        /// <summary>
        /// Each hash has to match a parameter name in the controller asset. A renamed parameter
        /// silently stops being driven.
        /// </summary>
        public static readonly int Speed = Animator.StringToHash(SpeedName);
        public static readonly int LocomotionRate = Animator.StringToHash(LocomotionRateName);
        public static readonly int PoseUnarmed = Animator.StringToHash(PoseUnarmedName);
        public static readonly int PoseRifle = Animator.StringToHash(PoseRifleName);
        public static readonly int PosePistol = Animator.StringToHash(PosePistolName);
        public static readonly int WeaponSet = Animator.StringToHash(WeaponSetName);
        public static readonly int Crouched = Animator.StringToHash(CrouchedName);
        public static readonly int Airborne = Animator.StringToHash(AirborneName);
        public static readonly int Swimming = Animator.StringToHash(SwimmingName);
        public static readonly int Sliding = Animator.StringToHash(SlidingName);
        public static readonly int Skydiving = Animator.StringToHash(SkydivingName);
        public static readonly int Gliding = Animator.StringToHash(GlidingName);
        public static readonly int Seated = Animator.StringToHash(SeatedName);
        public static readonly int UpperBody = Animator.StringToHash(UpperBodyName);
        public static readonly int Dead = Animator.StringToHash(DeadName);
        public static readonly int DeathVariant = Animator.StringToHash(DeathVariantName);
        public static readonly int VerticalSpeed = Animator.StringToHash(VerticalSpeedName);
        public static readonly int ReloadRate = Animator.StringToHash(ReloadRateName);
        public static readonly int SwingRate = Animator.StringToHash(SwingRateName);
        public static readonly int HardLand = Animator.StringToHash(HardLandName);
        public static readonly int Hit = Animator.StringToHash(HitName);
        public static readonly int Knocked = Animator.StringToHash(KnockedName);
        public static readonly int KnockDown = Animator.StringToHash(KnockDownName);

        /// <summary>The upper-body layer's index in the controller (DESIGN.md 9).</summary>
        public const int UpperBodyLayer = 1;

        /// <summary>The reaction layer's index: the hit flinch.</summary>
        public const int ReactionLayer = 2;

        public const int UpperBodyHold = 4;

        /// <summary>The death variant of the knocked-down crawl (DESIGN.md 8).</summary>
        public const int CrawlDeathVariant = -1;
    }

    /// <summary>
    /// The locomotion clip speeds (DESIGN.md 9): the movement speed at which each clip's
    /// feet match the ground when it plays at its recorded rate.
    /// </summary>
    public static class CharacterAnimationSpeeds
    {
        public const float Walk = 1.72f;          // UnarmedWalk.fbx
        public const float Run = 5.55f;
        /// <summary>
        /// As a check, 0.711 m × 1.52 strides/s ≈ 1.08 m/s.
        /// </summary>
        public const float RifleWalk = 1.08f;     // RifleWalking.fbx: stride 0.711 m, 1.52 strides/s
        public const float RifleRun = 4f;         // RifleRun.fbx
        /// <summary>
        /// As a check, 2.003 m × 3.24 strides/s ≈ 6.49 m/s.
        /// </summary>
        public const float RifleSprint = 6.5f;    // RifleSprint.fbx: stride 2.003 m, 3.24 strides/s
        public const float PistolRun = 4.3f;
        /// <summary>
        /// As a check, 0.61 m × 2.1 strides/s ≈ 1.28 m/s.
        /// </summary>
        public const float CrouchWalk = 1.28f;    // CrouchWalking.fbx: stride 0.61 m, 2.1 strides/s
        public const float Swim = 3f;             // SwimForward.fbx
        public const float Crawl = 0.6f;          // Crawling.fbx

        /// <summary>A clip duration, measured: the rifle reload and the pickaxe swing (DESIGN.md 9).</summary>
        public const float RifleReloadLength = 3.3f;
        public const float PickaxeSwingLength = 2.267f;

        /// <summary>The clip speed at a character's top speed and gait (CharacterMotor: run,
        /// sprint, crouch walk, swim — DESIGN.md 5).</summary>
        public static float TopSpeed(HeldPose pose, bool crouched, bool swimming)
        {
            // Swimming takes precedence over crouching, and both take precedence over the held
            // pose.
            if (swimming) return Swim;
            if (crouched) return CrouchWalk;
            // A rifle's top speed is matched to its sprint clip, while the pistol and the unarmed
            // set use their run clips.
            return pose switch
            {
                HeldPose.Rifle => RifleSprint,
                HeldPose.Pistol => PistolRun,
                _ => Run,
            };
        }

        /// <summary>Which set a pose locomotes in: the rifle and the pistol their own, any other pose the unarmed one (DESIGN.md 9).</summary>
        public static HeldPose LocomotionSet(HeldPose pose)
            => pose is HeldPose.Rifle or HeldPose.Pistol ? pose : HeldPose.Unarmed;
    }
}
