/*
 * Tunable values for the third-person camera, kept as an editable asset and read by
 * PlayerCameraRig every LateUpdate: distances and pivot heights picked by movement mode, shoulder
 * offsets and distance blended by how far aiming has progressed, the scope threshold, damping
 * rates and shot kick.
 */
using UnityEngine;

namespace Squall.Input
{
    [CreateAssetMenu(menuName = "Squall/Player Camera Settings", fileName = "PlayerCameraSettings")]
    public sealed class PlayerCameraSettings : ScriptableObject
    {
        [Header("Mouse")]
        [Tooltip("Degrees turned per mouse count.")]
        public float Sensitivity = 0.08f;
        [Tooltip("Sensitivity multiplier while aiming.")]
        [Range(0.1f, 1f)] public float AimSensitivityMultiplier = 0.6f;
        [Tooltip("Through a scope the turn per mouse count shrinks with the zoom, so the view " +
                 "crosses the screen as fast as unzoomed; this scales it further.")]
        [Range(0.25f, 2f)] public float ScopeSensitivityMultiplier = 1f;
        public float MinPitch = -75f;
        public float MaxPitch = 80f;
        public bool InvertY;

        [Header("Framing")]
        [Tooltip("Vertical field of view when not aiming (degrees). Aiming divides it by the weapon's zoom.")]
        public float FieldOfView = 62f;
        [Tooltip("Height of the orbit pivot above the feet (metres).")]
        public float PivotHeight = 1.6f;
        public float CrouchPivotHeight = 1.1f;
        public float SwimPivotHeight = 1.35f;
        [Tooltip("Shoulder offset from the pivot: x to the side (mirrored on swap), y up.")]
        public Vector2 ShoulderOffset = new Vector2(0.6f, 0.12f);
        public Vector2 AimShoulderOffset = new Vector2(0.5f, 0.1f);
        /// <summary>
        /// On foot the rig lerps from this to AimDistance by the aim blend. An eased mode distance
        /// still above this plus 0.2 m, such as one settling down from the bus, is kept until it
        /// comes back.
        /// </summary>
        [Tooltip("Distance behind the shoulder (metres).")]
        public float Distance = 2.8f;
        public float AimDistance = 1.5f;
        [Tooltip("Distance while riding the bus: the camera frames the whole bus (metres).")]
        public float BusDistance = 24f;
        [Tooltip("Distance in free fall and under the glider (metres).")]
        public float DropDistance = 5f;
        [Tooltip("Distance in a car seat: the car fills the lower half of the view (metres).")]
        public float CarDistance = 6.5f;
        /// <summary>
        /// Used only when SystemInfo.usesReversedZBuffer is false; otherwise the camera keeps the
        /// near plane it started with.
        /// </summary>
        [Tooltip("Near clip plane while riding the bus, where the depth buffer has no reversed Z (WebGL) (metres).")]
        public float BusNearClip = 2f;
        [Tooltip("Near clip plane in free fall and under the glider, where the depth buffer has no reversed Z (WebGL) (metres).")]
        public float DropNearClip = 1f;

        [Header("Scope")]
        [Tooltip("How far in front of the head pivot the eye sits when looking through a scope (metres).")]
        public float ScopeEyeForward = 0.2f;
        [Tooltip("Aim blend (0 to 1) past which the view is through the scope.")]
        [Range(0.1f, 1f)] public float ScopeInAt = 0.6f;

        [Header("Smoothing")]
        public float AimBlendSharpness = 16f;
        public float ShoulderSwapSharpness = 10f;
        public float StanceBlendSharpness = 10f;

        [Header("Collision")]
        public float CollisionRadius = 0.2f;

        [Header("Shot feedback")]
        [Tooltip("Multiplies each weapon's visual camera kick.")]
        public float KickScale = 1f;
        [Tooltip("How fast the visual kick settles (higher is faster).")]
        public float KickRecovery = 16f;
    }
}
