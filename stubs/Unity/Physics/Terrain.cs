// Stand-in for Unity: Terrain and its data; the height field is flat at the terrain's position.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public float treeDistance { get; set; } = 5000f;

        public Vector3 GetPosition() => transform.position;

        // Height above the terrain's position.
        public float SampleHeight(Vector3 worldPosition) => 0f;

        public static void GetActiveTerrains(List<Terrain> terrainList)
        {
            terrainList.Clear();
            foreach (var t in Object.FindObjectsByType<Terrain>())
                if (t.enabled) terrainList.Add(t);
        }
    }

    public class TerrainData : Object
    {
        public Vector3 size { get; set; }
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];
        public TreeInstance[] treeInstances { get; set; } = new TreeInstance[0];
        public TreePrototype[] treePrototypes { get; set; } = new TreePrototype[0];
        /// <summary>
        /// Fixed at 1 in this stub, unlike Unity, which reports the terrain's splatmap resolution.
        /// </summary>
        public int alphamapWidth => 1;
        public int alphamapHeight => 1;

        /// <summary>
        /// Every weight is 0 in this stub, whereas Unity returns the painted layer weights.
        /// </summary>
        public float[,,] GetAlphamaps(int x, int y, int width, int height) => new float[height, width, terrainLayers.Length];
    }

    public class TerrainLayer : Object { }

    public struct TreeInstance
    {
        public Vector3 position { get; set; }
        public float widthScale { get; set; }
        public float heightScale { get; set; }
        public float rotation { get; set; }
        public int prototypeIndex { get; set; }
    }

    public class TreePrototype
    {
        public GameObject prefab { get; set; }
    }
}
