/*
 * Plain struct of one car's network id, pose, speed, driver inputs, health, velocities, fuel
 * share, and grounded and drowned flags.
 */
using UnityEngine;

namespace Squall.Online
{
    public struct CarState
    {
        public int NetId;
        public Vector3 Position;
        public Quaternion Rotation;
        public float Speed;
        public float Steer;
        public float Throttle;
        public int Health;
        public float VerticalSpeed;
        public Vector3 FlatVelocity;
        public float FuelShare;
        public bool Grounded;
        public bool Drowned;
    }
}
