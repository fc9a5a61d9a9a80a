/*
 * Bundles what one instant trace reports about its impact, as a plain struct copied by value when
 * passed.
 */
using Squall.Simulation;
using UnityEngine;

namespace Squall.Weapons
{
    public struct HitscanResult
    {
        public ShotHit Kind;
        public Vector3 Point;
        /// <summary>Surface normal at the impact.</summary>
        public Vector3 Normal;
        public float Distance;
        public int TargetId;
        public HitZone Zone;
        public Collider Collider;
    }
}
