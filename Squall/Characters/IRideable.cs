using Squall.Simulation;
using UnityEngine;

namespace Squall.Characters
{
    /// <summary>
    /// Bridge between the movement code and any rideable. The seat position is deterministic
    /// (for prediction), the grips are pure animation.
    /// </summary>
    public interface IRideable
    {
        /// <summary>
        /// Mode the rider switches to while carried.
        /// </summary>
        MoveMode RideMode { get; }

        /// <summary>Seat position at the simulation time.</summary>
        Vector3 SeatPosition(SimCharacter rider, double time);

        /// <summary>
        /// Read by the movement code together with Yaw, outside the time-based calls.
        /// </summary>
        Vector3 Velocity { get; }
        float Yaw { get; }

        /// <summary>Whether the doors are open at the simulation time.</summary>
        bool DoorsOpen(double time);

        /// <summary>Hands the rider's command to the rideable at the simulation time.</summary>
        bool Carry(SimCharacter rider, in CharacterCommand command, double time);
    }
}
