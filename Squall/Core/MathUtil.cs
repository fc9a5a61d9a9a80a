/*
 * Angle wrapping, frame-rate independent smoothing and direction helpers for gameplay math.
 */
using UnityEngine;

namespace Squall.Core
{
    public static class MathUtil
    {
        public static float WrapAngle(float degrees)
        {
            // % keeps the sign, so one correction brings the result into [-180, 180); e.g. 540
            // gives 180, then -180, and -190 gives 170.
            degrees %= 360f;
            if (degrees >= 180f) degrees -= 360f;
            else if (degrees < -180f) degrees += 360f;
            return degrees;
        }

        /// <summary>
        /// The factor 1 - e^(-sharpness*dt) makes two half steps equal one full step; e.g.
        /// sharpness 10 and dt 0.1 move about 63% of the way.
        /// </summary>
        public static float Damp(float current, float target, float sharpness, float deltaTime) =>
            Mathf.Lerp(current, target, 1f - Mathf.Exp(-sharpness * deltaTime));

        public static Vector3 Damp(Vector3 current, Vector3 target, float sharpness, float deltaTime) =>
            Vector3.Lerp(current, target, 1f - Mathf.Exp(-sharpness * deltaTime));

        // Wrap-aware variant: moves the short way round instead of through 360 degrees.
        public static float DampAngle(float current, float target, float sharpness, float deltaTime) =>
            current + WrapAngle(target - current) * (1f - Mathf.Exp(-sharpness * deltaTime));

        // Yaw turns about world up; pitch positive means nose up.
        public static Vector3 Direction(float yaw, float pitch) =>
            Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;

        /// <summary>
        /// Zeroes y without renormalizing, so the length shrinks.
        /// </summary>
        public static Vector3 Flat(this Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
