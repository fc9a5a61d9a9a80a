using Squall.Core;
using UnityEngine;

namespace Squall.AI
{
    /// <summary>
    /// Aiming that builds up focus on a target.
    /// </summary>
    public sealed class BotAim
    {
        /// <summary>A turn faster than this per second breaks focus: there's no way to observe such a movement.</summary>
        public const float FocusBreakingTurn = 100f;

        private Vector2 _error;
        private Vector2 _errorTarget;
        private float _focus;

        public float Yaw { get; private set; }
        public float Pitch { get; private set; }
        public Vector2 Error => _error;
        public float Focus => _focus;

        public void Reset(float yaw, float pitch = 0f)
        {
            Yaw = yaw;
            Pitch = pitch;
            _error = _errorTarget = Vector2.zero;
            _focus = 0f;
        }

        /// <summary>(Re)acquire a target: focus starts over with an unfocused aiming error.</summary>
        public void Acquire(DeterministicRandom random, float unfocusedError)
        {
            _focus = 0f;
            // Setting both to the same value makes the new error apply at once rather than being
            // smoothed in.
            _error = _errorTarget = random.InsideUnitCircle() * unfocusedError;
        }

        /// <summary>Take a new aiming error, which shrinks with enough focus.</summary>
        public void Wander(DeterministicRandom random, float focusedError, float unfocusedError, float focusTime)
        {
            // This gives focus as a 0..1 fraction of focusTime. A non-positive focusTime counts as
            // fully focused, so the error uses focusedError.
            float focus = focusTime > 0f ? Mathf.Clamp01(_focus / focusTime) : 1f;
            _errorTarget = random.InsideUnitCircle() * Mathf.Lerp(unfocusedError, focusedError, focus);
        }

        /// <summary>
        /// Turn towards a target, limited to <paramref name="maxTurn"/> per call.
        /// Accumulates focus (or breaks it if we turned too fast).
        /// </summary>
        public void TurnTowards(float yaw, float pitch, float maxTurn, float deltaTime, bool withError = true)
        {
            // Exponential smoothing toward the error target, independent of frame rate: about 1 -
            // e^-6 ≈ 99.75% of the gap closes per second, and deltaTime 0 leaves the error
            // unchanged.
            _error = Vector2.Lerp(_error, _errorTarget, 1f - Mathf.Exp(-6f * deltaTime));

            float tYaw = yaw + (withError ? _error.x : 0f);
            float tPitch = pitch + (withError ? _error.y : 0f);
            // The yaw difference is wrapped so the turn takes the short way around, while pitch is
            // not wrapped because it stays within ±80 degrees.
            float dYaw = MathUtil.WrapAngle(tYaw - Yaw);
            float dPitch = tPitch - Pitch;
            float total = Mathf.Sqrt(dYaw * dYaw + dPitch * dPitch);
            // The scale keeps the turn direction and caps its length at maxTurn. The tiny-length
            // guard avoids dividing by zero when maxTurn is zero or negative.
            if (total > maxTurn && total > 0.0001f)
            {
                dYaw *= maxTurn / total;
                dPitch *= maxTurn / total;
                total = maxTurn;
            }

            Yaw = Mathf.Repeat(Yaw + dYaw, 360f);
            Pitch = Mathf.Clamp(Pitch + dPitch, -80f, 80f);

            // The speed is the turn actually made this call. For example, a capped turn of 5
            // degrees over 0.02 seconds is 250 degrees per second, which resets focus. A zero
            // deltaTime neither breaks focus nor adds to it.
            if (deltaTime > 0f && total / deltaTime > FocusBreakingTurn)
                _focus = 0f;
            else
                _focus += deltaTime;
        }

        /// <summary>How far (angularly, in degrees) would the current aim have to turn to face this point?</summary>
        public float AngleTo(float yaw, float pitch)
        {
            float dYaw = MathUtil.WrapAngle(yaw - Yaw);
            float dPitch = pitch - Pitch;
            return Mathf.Sqrt(dYaw * dYaw + dPitch * dPitch);
        }

        /// <summary>Yaw and pitch (in degrees) of the direction from one point to another. Z is forward.</summary>
        public static void Angles(Vector3 from, Vector3 to, out float yaw, out float pitch)
        {
            Vector3 direction = to - from;
            yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            pitch = Mathf.Atan2(direction.y, new Vector2(direction.x, direction.z).magnitude) * Mathf.Rad2Deg;
        }
    }
}
