// Stand-in for Unity: physics queries (rays, sweeps, overlaps) against the colliders of active objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// There is no UseGlobal member, unlike Unity, where it is the zero value and the default for
    /// queries, so every query here must name Ignore or Collide.
    /// </summary>
    public enum QueryTriggerInteraction { Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        // Colliders keep the pose taken at the last refresh: each frame, on SyncTransforms, or when one is added.
        internal static bool s_dirty = true;
        static int s_frame = -1;
        static Collider[] s_all = new Collider[0];
        static readonly List<RaycastHit> s_hits = new List<RaycastHit>();

        public static void SyncTransforms() => s_dirty = true;

        static Collider[] All()
        {
            if (s_dirty || s_frame != Time.frameCount)
            {
                s_dirty = false;
                s_frame = Time.frameCount;
                s_all = Object.FindObjectsByType<Collider>(FindObjectsInactive.Include);
                foreach (var c in s_all) c.Sync();
            }
            return s_all;
        }

        static bool Live(Collider c) =>
            !c._destroyed && c._enabled && c._go.activeInHierarchy && !(c is CharacterController { detectCollisions: false });

        static bool Accept(Collider c, int mask, QueryTriggerInteraction q) =>
            (mask & (1 << c._go.layer)) != 0 && (!c.isTrigger || q == QueryTriggerInteraction.Collide) && Live(c);

        static bool Meets(Bounds a, Bounds b)
        {
            Vector3 amin = a.min, amax = a.max, bmin = b.min, bmax = b.max;
            return amin.x <= bmax.x && amax.x >= bmin.x && amin.y <= bmax.y && amax.y >= bmin.y && amin.z <= bmax.z && amax.z >= bmin.z;
        }

        // The solid colliders near an area, for a controller's move (never itself).
        internal static void Near(Collider self, Bounds area, List<Collider> into)
        {
            into.Clear();
            foreach (var c in All())
                if (c != self && Meets(area, c._box) && !c.isTrigger && Live(c)) into.Add(c);
        }

        static Bounds Swept(Vector3 a, Vector3 b, float r, Vector3 dir, float max)
        {
            var box = new Bounds(a, Vector3.one * (2f * r));
            box.Encapsulate(new Bounds(b, Vector3.one * (2f * r)));
            // The search box reaches at most 1e6 along dir, so colliders farther than that are
            // never tested, even when maxDistance is infinite, which Unity allows.
            if (max > 1e6f) max = 1e6f;
            var end = new Bounds(box.center + dir * max, box.size);
            box.Encapsulate(end);
            return box;
        }

        // Every collider hit by a sphere of radius r (0 for a ray) swept along dir.
        static List<RaycastHit> Cast(Vector3 origin, float r, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            s_hits.Clear();
            if (dir.sqrMagnitude < 1e-12f) return s_hits;
            dir = dir.normalized;
            var area = Swept(origin, origin, r, dir, max);
            foreach (var c in All())
            {
                if (!Meets(area, c._box) || !Accept(c, mask, q) || !c._shape.Ray(origin, dir, r, max, out float t, out Vector3 n)) continue;
                s_hits.Add(new RaycastHit { collider = c, normal = n, point = origin + dir * t - n * r, distance = t });
            }
            return s_hits;
        }

        static bool Nearest(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = default;
            foreach (var h in hits)
                if (hit.collider == null || h.distance < hit.distance) hit = h;
            return hit.collider != null;
        }

        static int Copy<T>(List<T> from, T[] to)
        {
            int n = Math.Min(from.Count, to.Length);
            from.CopyTo(0, to, 0, n);
            return n;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(origin, 0f, direction, maxDistance, layerMask, q).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Nearest(Cast(origin, 0f, direction, maxDistance, layerMask, q), out hitInfo);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Cast(ray.origin, 0f, ray.direction, maxDistance, layerMask, q).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Copy(Cast(origin, 0f, direction, maxDistance, layerMask, q), results);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, q);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Nearest(Cast(origin, radius, direction, maxDistance, layerMask, q), out hitInfo);

        // Colliders already overlapping at the start report distance 0, point zero and the reversed direction.
        public static int BoxCastNonAlloc(Vector3 center, Vector3 halfExtents, Vector3 direction, RaycastHit[] results, Quaternion orientation, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            s_hits.Clear();
            var dir = direction.normalized;
            var box = Shape.Box(center, orientation, halfExtents);
            var area = box.Bounds;
            area.Encapsulate(new Bounds(area.center + dir * maxDistance, area.size));
            foreach (var c in All())
            {
                if (!Meets(area, c._box) || !Accept(c, layerMask, q) || !box.Cast(dir, maxDistance, c._shape, out float t, out Vector3 n)) continue;
                var at = center + dir * t;
                float gap = MathF.Max(c._shape.Distance(at, out Vector3 m), 0f);
                s_hits.Add(t <= 0f
                    ? new RaycastHit { collider = c, normal = -dir }
                    : new RaycastHit { collider = c, normal = n, point = at - m * gap, distance = t });
            }
            return Copy(s_hits, results);
        }

        static readonly List<Collider> s_found = new List<Collider>();

        // Colliders overlapping a capsule a-b of radius r (a sphere when a == b), or a box when box is set.
        static List<Collider> Overlap(Vector3 a, Vector3 b, float r, Shape? box, int mask, QueryTriggerInteraction q)
        {
            s_found.Clear();
            var area = box?.Bounds ?? Swept(a, b, r, Vector3.zero, 0f);
            foreach (var c in All())
            {
                if (!Meets(area, c._box) || !Accept(c, mask, q)) continue;
                if (box.HasValue ? box.Value.Overlaps(c._shape) : c._shape.Distance(a, b, out _, out _) < r) s_found.Add(c);
            }
            return s_found;
        }

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask, QueryTriggerInteraction q) =>
            Overlap(center, center, 0f, Shape.Box(center, orientation, halfExtents), layermask, q).Count > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction q) =>
            Overlap(start, end, radius, null, layerMask, q).Count > 0;

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction q) =>
            Copy(Overlap(center, center, 0f, Shape.Box(center, orientation, halfExtents), mask, q), results);

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q) =>
            Copy(Overlap(point0, point1, radius, null, layerMask, q), results);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction q) =>
            Copy(Overlap(position, position, radius, null, layerMask, q), results);
    }
}
