using UnityEngine;

namespace Squall.Core
{
    // Shared classifier for modeled collision pieces; a "_Collision" child is named after its parent.
    public static class LevelMaterials
    {
        public static string ModelName(Transform transform)
        {
            string name = transform.name;
            // Only a name ending in "_Collision" with a parent is replaced; a root collision piece
            // keeps its own name.
            if (name.EndsWith("_Collision") && transform.parent != null) name = transform.parent.name;
            return name;
        }

        /// <summary>
        /// Matching is a case-insensitive substring test, so "Rockface" and "stonewall" both count.
        /// </summary>
        public static bool IsStone(string modelName) =>
            Contains(modelName, "Rock", "Cliff", "Stone", "Boulder", "Gravel");

        /// <summary>
        /// A name may match both lists; callers decide which test wins.
        /// </summary>
        public static bool IsTree(string modelName) =>
            Contains(modelName, "Log", "Stump", "Tree", "Pine", "Oak", "Birch", "Palm", "Mangrove");

        // True when the point lies more than a quarter unit above the terrain surface.
        public static bool OnTerrainTree(Terrain terrain, Vector3 point) =>
            point.y > terrain.SampleHeight(point) + terrain.GetPosition().y + 0.25f;

        /// <summary>
        /// No words gives false. A null name throws on the first IndexOf.
        /// </summary>
        static bool Contains(string name, params string[] words)
        {
            foreach (string word in words)
                if (name.IndexOf(word, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
