using UnityEngine;

namespace Squall.Characters.Presentation
{
    /// <summary>
    /// Two-bone IK with a hint (Cosine Theorem): pulls an arm/leg so that the end
    /// lies on a target point and the elbow/knee points toward the hint.
    /// </summary>
    public static class TwoBoneIK
    {
        public static void Solve(
            Transform upper, Transform lower, Transform end,
            Vector3 target, Vector3? hint, float weight)
        {
            // Zero or negative weight leaves all three bones untouched.
            if (weight <= 0f) return;

            var a = upper.position;
            var b = lower.position;
            var t = end.position;

            // Allow partial influence by interpolating the target.
            var goalPosition = Vector3.Lerp(t, target, weight);

            var ab = b - a;
            var bc = t - b;
            var ac = t - a;
            var toGoal = goalPosition - a;
            var upperLength = ab.magnitude;
            var lowerLength = bc.magnitude;
            // Clamped just short of full reach so the triangle never goes degenerate; with bones
            // of 0.4 and 0.5 the goal is at most 0.899 away.
            var goalDistance = Mathf.Clamp(toGoal.magnitude,
                0.001f, upperLength + lowerLength - 0.001f);

            // Current and desired interior knee angle in radians (pi = straight).
            var currentAngle = TriangleAngle(ac.magnitude, upperLength, lowerLength);
            // Bones of 0.4 and 0.5 with a goal at 0.5 give a cosine of 0.4 and about 66 degrees.
            var goalAngle = TriangleAngle(goalDistance, upperLength, lowerLength);

            // The axis of rotation perpendicular to the plane the bones are in.
            var axis = Vector3.Cross(ab, bc);
            // Straight or folded bones have no plane, so the cross product is near zero and
            // another axis is needed.
            if (axis.sqrMagnitude < 1e-8f)
            {
                // Parallel/reaching: take the hint as an anchor, otherwise any axis.
                axis = hint.HasValue
                    ? Vector3.Cross(hint.Value - a, bc)
                    : Vector3.Cross(ab, Vector3.up);
            }
            // Second fallback for when the first choice is also parallel, such as a vertical limb
            // with no hint.
            if (axis.sqrMagnitude < 1e-8f)
                axis = Vector3.Cross(ab, Vector3.forward);
            axis.Normalize();

            // Knee by the angle difference.
            lower.rotation = Quaternion.AngleAxis((currentAngle - goalAngle) * Mathf.Rad2Deg,
                                                  axis) * lower.rotation;

            // Thigh so that the end aims at the goal.
            ac = end.position - a;
            // Rereads the end after the knee turned, because the knee rotation moved it.
            upper.rotation = Quaternion.FromToRotation(ac, goalPosition - a) * upper.rotation;

            // Hint: Rotate upper arm/thigh around the goal axis so that the
            // Elbow/knee points toward the hint.
            if (hint.HasValue)
            {
                var goalAxis = (goalPosition - a).normalized;
                var bend = Vector3.ProjectOnPlane(lower.position - a, goalAxis);
                var wanted = Vector3.ProjectOnPlane(hint.Value - a, goalAxis);
                // Skipped when the elbow or the hint lies on the goal axis, where the projection
                // has no direction.
                if (bend.sqrMagnitude > 1e-6f && wanted.sqrMagnitude > 1e-6f)
                {
                    // Scaled by weight so a partial blend twists only partly toward the hint.
                    var twist = Vector3.SignedAngle(bend, wanted, goalAxis) * weight;
                    upper.rotation = Quaternion.AngleAxis(twist, goalAxis) * upper.rotation;
                }
            }
        }

        private static float TriangleAngle(float opposite, float side1, float side2)
        {
            var cosine = (side1 * side1 + side2 * side2 - opposite * opposite)
                         / (2f * side1 * side2);
            // Clamped because float error can push the cosine just past plus or minus one, where
            // Acos returns NaN.
            return Mathf.Acos(Mathf.Clamp(cosine, -1f, 1f));
        }
    }
}
