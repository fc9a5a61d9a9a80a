using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Squall.World.Presentation
{
    /// <summary>
    /// Draws every terrain tree as instanced meshes instead of leaving them to
    /// the terrain.
    ///
    /// Each prototype's own meshes and materials are drawn, one per LOD level,
    /// the level chosen by the distance to the camera. The trees are sorted
    /// into a grid of cells; a cell out of range or outside the view frustum
    /// is skipped whole. The terrain itself draws no trees any more.
    /// Instancing needs GPU instancing in the shader.
    /// </summary>
    [DefaultExecutionOrder(500)]
    public sealed class TreeRenderer : MonoBehaviour
    {
        [Tooltip("Full detail closer than this (m).")]
        [SerializeField] private float _lod1Distance = 45;
        [Tooltip("The simplest level beyond this (m).")]
        [SerializeField] private float _lod2Distance = 170;
        [Tooltip("Nothing drawn beyond this (m): the fog has it.")]
        [SerializeField] private float _maxDistance = 1700;
        [Tooltip("Size of the culling cells (m).")]
        [SerializeField] private float _cellSize = 100;
        [SerializeField] private bool _castShadows = true;

        private readonly Plane[] _planes = new Plane[6];

        private Prototype[] _prototypes;
        private Matrix4x4[] _matrices;
        private Vector3[] _positions;
        private int[] _prototype;
        private Cell[] _cells;
        private List<Matrix4x4>[][] _batches;   // [prototype][mesh]
        private Bounds _worldBounds;

        public int TreeCount => _matrices?.Length ?? 0;

        /// <summary>
        /// Gather runs in Start rather than Awake so the terrains' tree instances already exist
        /// when it reads them.
        /// </summary>
        private void Start()
        {
            // After the terrains have painted and grown themselves.
            Gather();
        }

        /// <summary>Harvests the trees from every terrain. Call again after
        /// placing more, or after changing a terrain's prototype list.</summary>
        public void Gather()
        {
            var prototypes = new List<Prototype>();
            var byPrefab = new Dictionary<GameObject, int>();
            var positions = new List<Vector3>();
            var matrices = new List<Matrix4x4>();
            var kinds = new List<int>();
            _worldBounds = default;
            bool first = true;

            foreach (Terrain terrain in FindObjectsByType<Terrain>())
            {
                TerrainData data = terrain.terrainData;

                // Prototype -> our index, reading each prefab's LOD levels once.
                var local = new int[data.treePrototypes.Length];
                for (int i = 0; i < local.Length; i++)
                {
                    GameObject prefab = data.treePrototypes[i].prefab;
                    // Each distinct prefab is read once across all terrains. Terrains sharing a
                    // prefab share one prototype index, and a null or unreadable prefab maps to -1
                    // and its trees are skipped.
                    if (prefab == null || !byPrefab.TryGetValue(prefab, out local[i]))
                    {
                        local[i] = prefab != null ? prototypes.Count : -1;
                        Prototype p = prefab != null ? Read(prefab) : null;
                        if (p == null) { local[i] = -1; continue; }
                        byPrefab[prefab] = prototypes.Count;
                        prototypes.Add(p);
                    }
                }

                Vector3 terrainPosition = terrain.transform.position;
                foreach (TreeInstance tree in data.treeInstances)
                {
                    int kind = tree.prototypeIndex < local.Length ? local[tree.prototypeIndex] : -1;
                    if (kind < 0) continue;

                    // TreeInstance.position is normalised; the instance position
                    // is this times the terrain's size, offset by its own.
                    Vector3 p = terrainPosition + Vector3.Scale(tree.position, data.size);
                    var scale = new Vector3(tree.widthScale, tree.heightScale, tree.widthScale);
                    positions.Add(p);
                    matrices.Add(Matrix4x4.TRS(p, Quaternion.Euler(0, tree.rotation * Mathf.Rad2Deg, 0), scale));
                    kinds.Add(kind);

                    if (first) { _worldBounds = new Bounds(p, Vector3.one); first = false; }
                    else _worldBounds.Encapsulate(p);
                }

                // The terrain draws none of its trees itself.
                terrain.treeDistance = 0;
            }

            // The bounds start at a tree's position, so the 60 m margin covers the canopies. These
            // bounds are also the culling bounds for every draw.
            _worldBounds.Expand(60);   // margin for the trees' size
            _prototypes = prototypes.ToArray();
            BuildCells(positions, matrices, kinds);

            // Each batch list is sized per prototype's LOD count, and LateUpdate clamps the LOD to
            // that count.
            _batches = new List<Matrix4x4>[_prototypes.Length][];
            for (int p = 0; p < _prototypes.Length; p++)
            {
                _batches[p] = new List<Matrix4x4>[_prototypes[p].Meshes.Length];
                for (int m = 0; m < _batches[p].Length; m++)
                    _batches[p][m] = new List<Matrix4x4>(256);
            }
        }

        /// <summary>
        /// One prefab's meshes and materials, one per LOD level (the first
        /// renderer of each). A prefab without a LODGroup is its own
        /// MeshRenderer, one mesh at every distance.
        /// </summary>
        private static Prototype Read(GameObject prefab)
        {
            var group = prefab.GetComponent<LODGroup>();
            var renderers = new List<MeshRenderer>();
            if (group != null)
            {
                foreach (LOD lod in group.GetLODs())
                    if (lod.renderers.Length > 0 && lod.renderers[0] is MeshRenderer r)
                        renderers.Add(r);
            }
            else if (prefab.TryGetComponent(out MeshRenderer single))
                renderers.Add(single);
            if (renderers.Count == 0) return null;

            var p = new Prototype
            {
                Meshes = new Mesh[renderers.Count],
                Materials = new Material[renderers.Count][]
            };
            for (int i = 0; i < renderers.Count; i++)
            {
                p.Meshes[i] = renderers[i].GetComponent<MeshFilter>().sharedMesh;
                p.Materials[i] = renderers[i].sharedMaterials;
            }
            // The radius comes from the first LOD mesh's bounds, with 5 m when that mesh is
            // missing. It only pads the culling cells.
            p.Radius = p.Meshes[0] != null ? p.Meshes[0].bounds.extents.magnitude : 5f;
            return p;
        }

        // The instances are sorted into a grid of cells, each culled as one box.

        private void BuildCells(List<Vector3> positions, List<Matrix4x4> matrices, List<int> kinds)
        {
            // Bucketed into cells, so each cell's instances are contiguous.
            Vector3 origin = _worldBounds.min;
            // At least one column and one row are always made, so an empty or flat set of bounds
            // still gives a valid grid.
            int cols = Mathf.Max(1, Mathf.CeilToInt(_worldBounds.size.x / _cellSize));
            int rows = Mathf.Max(1, Mathf.CeilToInt(_worldBounds.size.z / _cellSize));

            var byCell = new List<int>[cols * rows];
            for (int i = 0; i < positions.Count; i++)
            {
                // A tree on the far edge would index one past the grid, so the clamp keeps it in
                // the last cell.
                int cx = Mathf.Clamp((int)((positions[i].x - origin.x) / _cellSize), 0, cols - 1);
                int cz = Mathf.Clamp((int)((positions[i].z - origin.z) / _cellSize), 0, rows - 1);
                (byCell[cz * cols + cx] ??= new List<int>()).Add(i);
            }

            var cells = new List<Cell>();
            _positions = new Vector3[positions.Count];
            _matrices = new Matrix4x4[positions.Count];
            _prototype = new int[positions.Count];

            int slot = 0;
            foreach (List<int> members in byCell)
            {
                if (members == null) continue;
                var b = new Bounds(positions[members[0]], Vector3.zero);
                int start = slot;
                foreach (int m in members)
                {
                    _positions[slot] = positions[m];
                    _matrices[slot] = matrices[m];
                    _prototype[slot] = kinds[m];
                    // Half a tree either side, for the box.
                    float r = _prototypes[kinds[m]].Radius * Mathf.Max(matrices[m].lossyScale.x, matrices[m].lossyScale.y);
                    b.Encapsulate(new Bounds(positions[m] + Vector3.up * r * 0.5f, Vector3.one * r * 2));
                    slot++;
                }
                // Cells are stored in row-major order, and each cell owns the contiguous range
                // Start..Start+Count in the reordered arrays.
                cells.Add(new Cell { Bounds = b, Start = start, Count = members.Count });
            }

            _cells = cells.ToArray();
        }

        // ------------------------------------------------------------- drawing

        private void LateUpdate()
        {
            if (_cells == null || _cells.Length == 0) return;
            // Without instancing support, nothing is drawn at all, because the terrain's own tree
            // drawing was switched off in Gather.
            if (!SystemInfo.supportsInstancing) return;

            Camera cam = Camera.main;
            if (cam == null) return;
            GeometryUtility.CalculateFrustumPlanes(cam, _planes);
            Vector3 eye = cam.transform.position;
            float d1 = _lod1Distance * _lod1Distance;
            float d2 = _lod2Distance * _lod2Distance;
            float maxD = _maxDistance * _maxDistance;

            // Cull whole cells first; only surviving cells' instances are
            // tested individually, and only those are appended.
            foreach (List<Matrix4x4>[] perMesh in _batches)
                foreach (List<Matrix4x4> batch in perMesh)
                    batch.Clear();

            foreach (Cell cell in _cells)
            {
                // The cell box's nearest point is used, so a cell is dropped only when all of it
                // lies beyond _maxDistance.
                if (cell.Bounds.SqrDistance(eye) > maxD) continue;
                if (!GeometryUtility.TestPlanesAABB(_planes, cell.Bounds)) continue;

                for (int i = cell.Start; i < cell.Start + cell.Count; i++)
                {
                    float d = (_positions[i] - eye).sqrMagnitude;
                    if (d > maxD) continue;
                    List<Matrix4x4>[] meshes = _batches[_prototype[i]];
                    // Levels map to LOD 0, 1 and 2 by distance, clamped to the prototype's last
                    // mesh. A prefab with one mesh draws it at every distance.
                    int lod = d < d1 ? 0 : d < d2 ? 1 : 2;
                    meshes[Mathf.Min(lod, meshes.Length - 1)].Add(_matrices[i]);
                }
            }

            for (int p = 0; p < _prototypes.Length; p++)
            {
                Prototype proto = _prototypes[p];
                for (int m = 0; m < proto.Meshes.Length; m++)
                {
                    List<Matrix4x4> batch = _batches[p][m];
                    if (batch.Count == 0) continue;
                    Mesh mesh = proto.Meshes[m];
                    if (mesh == null) continue;

                    Material[] shared = proto.Materials[m];
                    // Submeshes without a material, and materials without a submesh, are skipped.
                    for (int s = 0; s < mesh.subMeshCount && s < shared.Length; s++)
                    {
                        var rp = new RenderParams(shared[s])
                        {
                            worldBounds = _worldBounds,
                            // Only the two nearest levels cast shadows.
                            shadowCastingMode = _castShadows && m < 2 ? ShadowCastingMode.On : ShadowCastingMode.Off,
                            receiveShadows = true,
                            layer = gameObject.layer
                        };
                        // One instanced call per 1023 (the per-draw constant
                        // limit).
                        for (int from = 0; from < batch.Count; from += 1023)
                            Graphics.RenderMeshInstanced(rp, mesh, s, batch,
                                Mathf.Min(1023, batch.Count - from), from);
                    }
                }
            }
        }

        private sealed class Prototype
        {
            public Mesh[] Meshes;
            public Material[][] Materials;
            public float Radius;
        }

        private struct Cell
        {
            public Bounds Bounds;
            public int Start;
            public int Count;
        }
    }
}
