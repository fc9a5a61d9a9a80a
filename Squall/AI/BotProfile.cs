/*
 * Holds one bot's tuning as a ScriptableObject asset, made from the Squall/Bot Profile asset menu,
 * with its fields grouped in the inspector under Perception, Aim and Behaviour. The values are
 * plain public fields that other code reads. BotSenses turns SightRange, FieldOfView and
 * AwarenessRadius into the checks that decide which combatants a bot sees.
 */
using UnityEngine;

namespace Squall.AI
{
    /// <summary>
    /// One bot's tuning: how far he sees and hears, how well and how soon he
    /// aims, and how he behaves in a fight.
    /// </summary>
    [CreateAssetMenu(menuName = "Squall/Bot Profile", fileName = "BotProfile")]
    public sealed class BotProfile : ScriptableObject
    {
        /// <summary>Name of this skill level.</summary>
        public string SkillName = "average";

        /// <summary>
        /// BotSenses.SightRange multiplies this by the match's sight factor but never returns less
        /// than AwarenessRadius, so a low factor cannot hide anyone who is inside the awareness
        /// radius.
        /// </summary>
        [Header("Perception")]
        [Tooltip("How far the bot sees other combatants (m).")]
        public float SightRange = 110f;

        /// <summary>
        /// BotSenses.Look halves this and compares it with the flat angle between the look yaw and
        /// the offset to the other person. With the default of 150, anyone up to 75 degrees to
        /// either side is inside the cone.
        /// </summary>
        [Tooltip("Width of the vision cone (degrees).")]
        public float FieldOfView = 150f;

        /// <summary>
        /// This only waives the cone check. The person must still be within the sight range and
        /// have a chest or head that can be reached by a line free of the environment.
        /// </summary>
        [Tooltip("Anyone this close is noticed, whatever the direction (m).")]
        public float AwarenessRadius = 6f;

        [Tooltip("How far gunshots are heard (m).")]
        public float HearingRange = 90f;

        [Tooltip("Seconds between decisions at full detail.")]
        public float ThinkInterval = 0.15f;

        [Tooltip("Seconds a lost contact is remembered.")]
        public float MemoryTime = 8f;

        [Header("Aim")]
        [Tooltip("Seconds from first seeing an enemy to the first shot.")]
        public float ReactionTime = 0.4f;

        [Tooltip("Typical aim error once focused on a target (degrees).")]
        public float AimError = 1.6f;

        [Tooltip("Aim error right after the view swings fast, on a new target or one running past up close (degrees).")]
        public float UnfocusedError = 6f;

        [Tooltip("Seconds of steady view to narrow the aim from the unfocused error to the focused one.")]
        public float FocusTime = 2.5f;

        [Tooltip("How fast the view turns (degrees per second).")]
        public float TurnSpeed = 320f;

        [Tooltip("Seconds between looks at where a moving target is; in between the aim carries on its last way, so a dodge throws it off.")]
        public float TrackingInterval = 0.2f;

        /// <summary>
        /// Range only bounds the inspector slider; code that sets these fields directly is not
        /// clamped to 0–1.
        /// </summary>
        [Range(0f, 1f), Tooltip("Share of engagements aimed at the head.")]
        public float HeadshotChance = 0.15f;

        [Range(0f, 1f), Tooltip("How much of the weapon's recoil is pulled down.")]
        public float RecoilControl = 0.6f;

        [Range(0f, 1f), Tooltip("How well moving targets and bullet drop are led.")]
        public float LeadSkill = 0.6f;

        [Tooltip("Pause between shots of a semi-automatic weapon (s).")]
        public float TapInterval = 0.25f;

        [Header("Behaviour")]
        [Range(0f, 1f), Tooltip("Keeps fighting when hurt and pushes closer.")]
        public float Aggression = 0.5f;

        [Tooltip("Heals when safe below this much health plus shield.")]
        public int HealBelow = 150;

        [Tooltip("Runs from a fight below this health, with no shield left and nothing to heal with.")]
        public int FleeBelow = 30;

        [Range(0f, 1f), Tooltip("Chance to crouch when stopping to shoot.")]
        public float CrouchChance = 0.2f;

        [Tooltip("Jumps per second, on average, while strafing in a fight.")]
        public float JumpRate = 0.1f;

        [Range(0f, 1f), Tooltip("Chance to put up a wall when shot in the open, or a ramp when stuck at a ledge.")]
        public float BuildChance = 0.45f;
    }
}
