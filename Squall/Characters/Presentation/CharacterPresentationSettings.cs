using UnityEngine;

namespace Squall.Characters.Presentation
{
    /// <summary>
    /// The tunables for the full-body result (DESIGN.md 11, 14): how far the
    /// feet may turn away from the way you look while moving, and how the
    /// remaining look is shared between the body parts below the head. One asset
    /// per prefab, as with the other presentation assets - the numbers are
    /// feature feel, not engine defaults.
    /// </summary>
    [CreateAssetMenu(menuName = "Squall/Character Presentation Settings",
                     fileName = "CharacterPresentationSettings")]
    public sealed class CharacterPresentationSettings : ScriptableObject
    {
        [Header("Legs")]
        [Tooltip("The legs turn towards the movement direction by at most this "
            + "much (degrees); the spine turns back to keep aiming.")]
        [Range(0, 110)] public float MaxLegAngle = 80;
        /// <summary>
        /// A rate, not a time; higher values close the gap faster.
        /// </summary>
        [Tooltip("How quickly the legs turn (higher is snappier).")]
        public float LegTurnSharpness = 12;
        [Tooltip("Below this speed the legs line up with the aim (m/s).")]
        public float LegTurnMinSpeed = 0.4f;

        [Header("Spine")]
        [Tooltip("Share of the twist and aim correction given to Spine, Chest "
            + "and UpperChest.")]
        public Vector3 SpineWeights = new Vector3(0.25f, 0.35f, 0.4f);
        [Tooltip("Share of the look pitch applied to the spine when not aiming "
            + "(the head takes the rest).")]
        [Range(0, 1)] public float RelaxedPitchShare = 0.45f;
        [Tooltip("Largest correction applied to point the weapon at the "
            + "crosshair (degrees).")]
        [Range(0, 90)] public float MaxAimCorrection = 60;

        /// <summary>
        /// Rates like LegTurnSharpness: higher blends faster.
        /// </summary>
        [Header("Blends")]
        public float UpperBodyBlendSharpness = 14;
        public float HandIKBlendSharpness = 12;

        [Tooltip("Swimming lifts the body towards the surface by up to this "
            + "much at full speed (metres).")]
        public float SwimLift = 0.7f;
    }
}
