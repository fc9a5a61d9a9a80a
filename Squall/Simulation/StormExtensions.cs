using UnityEngine;

namespace Squall.Simulation
{
    public static class StormExtensions
    {
        /// <summary>Horizontal: the storm is a circle on the playfield, not a sphere.</summary>
        public static bool IsOutside(this IStorm storm, Vector3 position)
        {
            // A missing or inactive storm never counts anyone as outside.
            if (storm == null || !storm.Active)
                return false;
            Vector3 ground = position - storm.Center;
            ground.y = 0;
            // Compares squared values to avoid a square root; with radius 0 any horizontal offset
            // is outside.
            return ground.sqrMagnitude > storm.Radius * storm.Radius;
        }

        /// <summary>How far beyond the boundary, horizontally; 0 when inside.</summary>
        public static float DistanceOutside(this Vector3 position, Vector3 center, float radius)
        {
            // Height is ignored like in IsOutside.
            Vector3 ground = Flat(position - center);
            return Mathf.Max(0, ground.magnitude - radius);
        }

        private static Vector3 Flat(Vector3 v)
        {
            return new(v.x, 0, v.z);
        }
    }
}
