using System.Collections.Generic;
using UnityEngine;

namespace Squall.Vehicles
{
    /// <summary>
    /// A petrol pump: what a stopped car near it refuels from.
    /// </summary>
    public sealed class FuelStation : MonoBehaviour
    {
        /// <summary>
        /// Static, so it holds every enabled pump across all scenes.
        /// </summary>
        private static readonly List<FuelStation> s_all = new();
        public static IReadOnlyList<FuelStation> All => s_all;

        private void OnEnable() => s_all.Add(this);
        private void OnDisable() => s_all.Remove(this);

        /// <summary>Is any pump within this many metres of a point, ignoring height?</summary>
        public static bool Near(Vector3 position, float range)
        {
            float range2 = range * range;
            for (int i = 0; i < s_all.Count; i++)
            {
                Vector3 d = s_all[i].transform.position - position;
                // Height is ignored, so a pump on a raised base still counts.
                d.y = 0f;
                // Compared squared to skip the square root: a 6 m range tests against 36.
                if (d.sqrMagnitude <= range2) return true;
            }
            return false;
        }
    }
}
