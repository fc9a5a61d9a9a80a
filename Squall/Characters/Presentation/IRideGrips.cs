using UnityEngine;

namespace Squall.Characters.Presentation
{
    /// <summary>
    /// Where a rider's hands and feet go: on the cockpit, the wheel, the footrest.
    /// Pure animation – the seat transform is deterministic
    /// (<see cref="IRideable.SeatPosition"/>).
    /// </summary>
    public interface IRideGrips
    {
        /// <summary>
        /// false: the vehicle has no grips.
        /// </summary>
        bool Grips(SimCharacter rider, out RideGrips grips);
    }

    /// <summary>IK goals in world space.</summary>
    public struct RideGrips
    {
        /// <summary>
        /// Any of these may be set or not; a goal is only read when Grips returns true.
        /// </summary>
        public Transform LeftHand;
        public Transform RightHand;
        public Transform LeftFoot;
        public Transform RightFoot;
    }
}
