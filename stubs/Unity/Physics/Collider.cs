// Stand-in for Unity: colliders (boxes, spheres, capsules, terrain) as shapes for the physics queries.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        internal bool _enabled = true;
        internal Shape _shape;
        internal Bounds _box;

        public Collider() { Physics.s_dirty = true; }

        public bool enabled
        {
            get => _enabled;
            set { _enabled = value; Sync(); }
        }

        public bool isTrigger { get; set; }

        /// <summary>
        /// Computed from the current transform even while the collider is disabled or its object
        /// inactive, unlike Unity, which gives an empty bounding box then.
        /// </summary>
        public Bounds bounds => Compute().Bounds;

        public Vector3 ClosestPoint(Vector3 position)
        {
            float d = Compute().Distance(position, out Vector3 n);
            return d <= 0f ? position : position - n * d;
        }

        internal virtual Shape Compute() => default;

        // Takes the current transform into the physics scene.
        internal void Sync()
        {
            if (_go == null) return;
            _shape = Compute();
            _box = _shape.Bounds;
        }

        internal static float MaxAbs(float a, float b) => MathF.Max(MathF.Abs(a), MathF.Abs(b));
    }

    public class BoxCollider : Collider
    {
        Vector3 _center, _size = Vector3.one;

        public Vector3 center { get => _center; set { _center = value; Sync(); } }
        public Vector3 size { get => _size; set { _size = value; Sync(); } }

        internal override Shape Compute()
        {
            var t = transform;
            var e = Vector3.Scale(_size, t.lossyScale) * 0.5f;
            return Shape.Box(t.TransformPoint(_center), t.rotation, new Vector3(MathF.Abs(e.x), MathF.Abs(e.y), MathF.Abs(e.z)));
        }
    }

    public class SphereCollider : Collider
    {
        Vector3 _center;
        float _radius = 0.5f;

        public Vector3 center { get => _center; set { _center = value; Sync(); } }
        public float radius { get => _radius; set { _radius = value; Sync(); } }

        internal override Shape Compute()
        {
            var s = transform.lossyScale;
            var c = transform.TransformPoint(_center);
            return Shape.Capsule(c, c, _radius * MaxAbs(MaxAbs(s.x, s.y), s.z));
        }
    }

    // Upright (along the transform's up) only.
    public class CapsuleCollider : Collider
    {
        Vector3 _center;
        float _radius = 0.5f, _height = 2f;

        public Vector3 center { get => _center; set { _center = value; Sync(); } }
        public float radius { get => _radius; set { _radius = value; Sync(); } }
        public float height { get => _height; set { _height = value; Sync(); } }

        internal override Shape Compute()
        {
            var t = transform;
            var s = t.lossyScale;
            float r = _radius * MaxAbs(s.x, s.z), h = MathF.Max(_height * MathF.Abs(s.y) * 0.5f - r, 0f);
            var c = t.TransformPoint(_center);
            var up = t.rotation * Vector3.up;
            return Shape.Capsule(c - up * h, c + up * h, r);
        }
    }

    // The flat surface of its Terrain's field, solid below.
    public class TerrainCollider : Collider
    {
        const float Depth = 50f;

        internal override Shape Compute()
        {
            var terrain = GetComponent<Terrain>();
            var size = terrain != null && terrain.terrainData != null ? terrain.terrainData.size : Vector3.zero;
            var half = new Vector3(size.x * 0.5f, Depth, size.z * 0.5f);
            // The top lies at the transform's height whatever the heights in the terrain data,
            // unlike Unity, whose terrain collider follows the heightmap; the solid reaches 2 ×
            // Depth = 100 units below it, and with no Terrain or no data the box has zero width.
            return Shape.Box(transform.position + new Vector3(half.x, -Depth, half.z), Quaternion.identity, half);
        }
    }
}
