using UnityEngine;

namespace Squall.World
{
    /// <summary>
    /// Where each location's sound lives on the map: a coarse weight grid over
    /// the island, four location kinds to a texel, sampled bilinearly so a
    /// listener walking from one zone into another hears one fade into the
    /// other rather than step.
    /// </summary>
    /// <remarks>
    /// A map without a filled grid samples as all lake.
    /// </remarks>
    public sealed class AmbienceMap : ScriptableObject
    {
        [Tooltip("Side of the square the grid covers, centred on the origin (m).")]
        public float Size = 3000f;

        public int Resolution = 64;

        /// <summary>x = lake, y = town, z = industry, w = water, per texel.</summary>
        [HideInInspector] public Color32[] Weights;

        /// <summary>The four weights at a point on the map, as fractions.</summary>
        public Vector4 Sample(Vector3 position)
        {
            // A missing grid, or one whose size disagrees with Resolution, reads as pure lake
            // rather than indexing out of range.
            if (Weights == null || Weights.Length != Resolution * Resolution) return new Vector4(1f, 0f, 0f, 0f);
            // Map coordinates -Size/2…+Size/2 are mapped to texels 0…Resolution-1. For example, x
            // = 0 with Resolution 64 gives fx = 31.5.
            var fx = (position.x / Size + 0.5f) * (Resolution - 1);
            var fz = (position.z / Size + 0.5f) * (Resolution - 1);
            // The cell origin is clamped to Resolution-2 so the +1 neighbours stay in the grid.
            // Points off the map take the edge texels.
            var x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, Resolution - 2);
            var z0 = Mathf.Clamp(Mathf.FloorToInt(fz), 0, Resolution - 2);
            var tx = Mathf.Clamp01(fx - x0);
            var tz = Mathf.Clamp01(fz - z0);
            var a = Read(x0, z0);
            var b = Read(x0 + 1, z0);
            var c = Read(x0, z0 + 1);
            var d = Read(x0 + 1, z0 + 1);
            return Vector4.Lerp(Vector4.Lerp(a, b, tx), Vector4.Lerp(c, d, tx), tz);
        }

        private Vector4 Read(int x, int z)
        {
            var c = Weights[z * Resolution + x];
            // The bytes 0–255 become the fractions 0–1.
            return new Vector4(c.r, c.g, c.b, c.a) / 255f;
        }
    }
}
