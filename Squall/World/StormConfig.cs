using UnityEngine;

namespace Squall.World
{
    /// <summary>The storm's phases (DESIGN.md 10).</summary>
    [CreateAssetMenu(menuName = "Squall/Storm Config", fileName = "StormConfig")]
    public sealed class StormConfig : ScriptableObject
    {
        /// <summary>
        /// One phase is a hold of Wait seconds, then a close of Shrink seconds to Diameter. Its
        /// damage applies for both the hold and the close.
        /// </summary>
        [System.Serializable]
        public struct Phase
        {
            /// <summary>Seconds the circle holds before closing.</summary>
            [Tooltip("Seconds the circle holds before closing.")]
            public float Wait;
            /// <summary>Seconds it takes to close.</summary>
            [Tooltip("Seconds it takes to close.")]
            public float Shrink;
            /// <summary>Diameter of the circle once closed (m).</summary>
            [Tooltip("Diameter of the circle once closed (m).")]
            public float Diameter;
            /// <summary>Damage per second outside the circle during this phase (ignores shield).</summary>
            [Tooltip("Damage per second outside the circle during this phase (ignores shield).")]
            public int DamagePerSecond;
        }

        /// <summary>Diameter of the circle before the first phase: it covers the whole map.</summary>
        [Tooltip("Diameter of the circle before the first phase: it covers the whole map.")]
        public float InitialDiameter = 4300f;
        /// <summary>
        /// Only x and z matter for the circle's edge. The first phase picks its centre at random
        /// within InitialDiameter/2 of this point.
        /// </summary>
        public Vector3 InitialCenter = Vector3.zero;
        /// <summary>
        /// Each Diameter should not exceed the one before it. A smaller radius is also the largest
        /// random offset for the next centre, so a growing circle gives an offset of 0. The last
        /// phase closes to 0, and its damage then lasts for the rest of the match.
        /// </summary>
        public Phase[] Phases =
        {
            new Phase { Wait = 150f, Shrink = 120f, Diameter = 2400f, DamagePerSecond = 1 },
            new Phase { Wait = 90f,  Shrink = 90f,  Diameter = 1500f, DamagePerSecond = 1 },
            new Phase { Wait = 75f,  Shrink = 75f,  Diameter = 900f,  DamagePerSecond = 2 },
            new Phase { Wait = 60f,  Shrink = 60f,  Diameter = 500f,  DamagePerSecond = 5 },
            new Phase { Wait = 50f,  Shrink = 50f,  Diameter = 250f,  DamagePerSecond = 8 },
            new Phase { Wait = 40f,  Shrink = 40f,  Diameter = 100f,  DamagePerSecond = 10 },
            new Phase { Wait = 30f,  Shrink = 40f,  Diameter = 0f,    DamagePerSecond = 10 },
        };

        /// <summary>Supply drops per phase, from the second phase on (DESIGN.md 10).</summary>
        [Tooltip("Supply drops per phase, from the second phase on (DESIGN.md 10).")]
        public int SupplyDropsPerPhase = 1;

        /// <summary>
        /// A phase about to start is skipped when its circle would leave each survivor more room
        /// than this (m²): the storm closes straight to the following phase's circle. About what
        /// 100 players have in the first circle; 0 never skips.
        /// </summary>
        [Tooltip("A phase about to start is skipped when its circle would leave each survivor more room than this (m²): the storm closes straight to the following phase's circle. About what 100 players have in the first circle; 0 never skips.")]
        public float SkipAboveRoom = 45000f;
    }
}
