// Stand-in for Unity: the geometry behind the physics queries (oriented boxes and capsules).
using System;

namespace UnityEngine
{
    // A box (centre C, unit axes X Y Z, half extents E) or, when Round, a capsule from A to B of radius R.
    internal struct Shape
    {
        internal bool Round;
        internal Vector3 C, X, Y, Z, E, A, B;
        internal float R;

        internal static Shape Box(Vector3 c, Quaternion q, Vector3 e) =>
            new Shape { C = c, X = q * Vector3.right, Y = q * Vector3.up, Z = q * Vector3.forward, E = e };

        internal static Shape Capsule(Vector3 a, Vector3 b, float r) => new Shape { Round = true, A = a, B = b, R = r, C = (a + b) * 0.5f };

        internal Bounds Bounds
        {
            get
            {
                if (Round)
                {
                    var b = new Bounds(A, Vector3.one * (2f * R));
                    b.Encapsulate(new Bounds(B, Vector3.one * (2f * R)));
                    return b;
                }
                return new Bounds(C, 2f * (Abs(X) * E.x + Abs(Y) * E.y + Abs(Z) * E.z));
            }
        }

        static Vector3 Abs(Vector3 v) => new Vector3(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));
        static float At(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        Vector3 Axis(int i) => i == 0 ? X : i == 1 ? Y : Z;
        Vector3 Local(Vector3 p) { var d = p - C; return new Vector3(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z)); }
        Vector3 World(Vector3 l) => X * l.x + Y * l.y + Z * l.z;
        float Extent(Vector3 l) => E.x * MathF.Abs(Vector3.Dot(X, l)) + E.y * MathF.Abs(Vector3.Dot(Y, l)) + E.z * MathF.Abs(Vector3.Dot(Z, l));

        static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a;
            float s = ab.sqrMagnitude;
            return s < 1e-12f ? a : a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / s, 0f, 1f);
        }

        // Signed distance from p to the surface (negative inside) and the outward normal there.
        internal float Distance(Vector3 p, out Vector3 n)
        {
            if (Round)
            {
                var v = p - OnSegment(A, B, p);
                float len = v.magnitude;
                n = len > 1e-6f ? v / len : Vector3.up;
                return len - R;
            }
            var l = Local(p);
            var o = new Vector3(MathF.Max(MathF.Abs(l.x) - E.x, 0f), MathF.Max(MathF.Abs(l.y) - E.y, 0f), MathF.Max(MathF.Abs(l.z) - E.z, 0f));
            if (o.sqrMagnitude > 0f)
            {
                var d = World(new Vector3(MathF.Sign(l.x) * o.x, MathF.Sign(l.y) * o.y, MathF.Sign(l.z) * o.z));
                float len = d.magnitude;
                n = d / len;
                return len;
            }
            int axis = 0;
            for (int i = 1; i < 3; i++)
                if (At(E, i) - MathF.Abs(At(l, i)) < At(E, axis) - MathF.Abs(At(l, axis))) axis = i;
            n = Axis(axis) * (At(l, axis) < 0f ? -1f : 1f);
            return MathF.Abs(At(l, axis)) - At(E, axis);
        }

        // The least distance from segment a-b (golden-section search; the distance is convex along it).
        internal float Distance(Vector3 a, Vector3 b, out Vector3 n, out Vector3 at)
        {
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 24; i++)
            {
                float m1 = lo + (hi - lo) * 0.382f, m2 = lo + (hi - lo) * 0.618f;
                if (Distance(a + (b - a) * m1, out _) <= Distance(a + (b - a) * m2, out _)) hi = m2;
                else lo = m1;
            }
            at = a + (b - a) * ((lo + hi) * 0.5f);
            return Distance(at, out n);
        }

        // The most upward face touching surface point q (walkability of box edges); n for capsules.
        internal Vector3 Face(Vector3 q, Vector3 n)
        {
            if (Round) return n;
            var l = Local(q);
            var best = n;
            bool any = false;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(At(l, i)) < At(E, i) - 1e-3f) continue;
                var f = Axis(i) * (At(l, i) < 0f ? -1f : 1f);
                if (!any || f.y > best.y) best = f;
                any = true;
            }
            return best;
        }

        // A sphere of radius r swept from o along unit d; false when it starts inside or misses within max.
        internal bool Ray(Vector3 o, Vector3 d, float r, float max, out float t, out Vector3 n)
        {
            t = float.PositiveInfinity;
            n = Vector3.zero;
            if (Distance(o, out _) < r) return false;
            if (Round)
            {
                if (!RayCapsule(o, d, A, B, R + r, ref t) || t > max) return false;
                var p = o + d * t;
                n = (p - OnSegment(A, B, p)).normalized;
                return true;
            }
            Vector3 lo = Local(o), ld = new Vector3(Vector3.Dot(d, X), Vector3.Dot(d, Y), Vector3.Dot(d, Z));
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = 0;
            for (int i = 0; i < 3; i++)
            {
                float oi = At(lo, i), di = At(ld, i), e = At(E, i) + r;
                if (MathF.Abs(di) < 1e-9f)
                {
                    if (MathF.Abs(oi) > e) return false;
                    continue;
                }
                float t1 = (-e - oi) / di, t2 = (e - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter) { enter = t1; axis = i; }
                exit = MathF.Min(exit, t2);
            }
            if (enter > exit || exit < 0f || enter > max) return false;
            if (enter >= 0f)
            {
                var at = lo + ld * enter;
                bool face = true;
                for (int i = 0; i < 3; i++)
                    if (i != axis && MathF.Abs(At(at, i)) > At(E, i)) face = false;
                if (face)
                {
                    t = enter;
                    n = Axis(axis) * (At(ld, axis) > 0f ? -1f : 1f);
                    return true;
                }
            }
            if (r <= 0f) return false;
            // Past a face the sphere meets an edge: the box grown by r is rounded there.
            Vector3 ea = default, eb = default;
            for (int i = 0; i < 3; i++)
                for (int k = 0; k < 4; k++)
                {
                    float u = (k & 1) == 0 ? -1f : 1f, w = (k & 2) == 0 ? -1f : 1f;
                    var a = i == 0 ? new Vector3(-E.x, u * E.y, w * E.z) : i == 1 ? new Vector3(u * E.x, -E.y, w * E.z) : new Vector3(u * E.x, w * E.y, -E.z);
                    var b = i == 0 ? new Vector3(E.x, a.y, a.z) : i == 1 ? new Vector3(a.x, E.y, a.z) : new Vector3(a.x, a.y, E.z);
                    if (RayCapsule(lo, ld, a, b, r, ref t)) { ea = a; eb = b; }
                }
            if (t > max) return false;
            var hit = lo + ld * t;
            n = World(hit - OnSegment(ea, eb, hit)).normalized;
            return true;
        }

        // Ray o + t d (unit d) against the capsule a-b of radius r, from outside; keeps the smaller t.
        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, ref float t)
        {
            float was = t, len = (b - a).magnitude;
            if (len > 1e-6f)
            {
                // The side, seen across the axis: a circle of radius r.
                var u = (b - a) / len;
                Vector3 ao = o - a, op = ao - u * Vector3.Dot(ao, u), dp = d - u * Vector3.Dot(d, u);
                float qa = dp.sqrMagnitude;
                if (qa > 1e-12f)
                {
                    float mid = -Vector3.Dot(op, dp) / qa, miss = r * r - (op + dp * mid).sqrMagnitude;
                    float tc = mid - MathF.Sqrt(MathF.Max(miss, 0f) / qa), s = Vector3.Dot(ao + d * tc, u);
                    if (miss >= 0f && tc >= 0f && s >= 0f && s <= len && tc < t) t = tc;
                }
            }
            RaySphere(o, d, a, r, ref t);
            RaySphere(o, d, b, r, ref t);
            return t < was;
        }

        static void RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, ref float t)
        {
            var m = o - c;
            float b = Vector3.Dot(m, d), miss = r * r - (m - d * b).sqrMagnitude;
            if (m.sqrMagnitude > r * r && b < 0f && miss >= 0f) t = MathF.Min(t, -b - MathF.Sqrt(miss));
        }

        // Box a moving by v (t from 0 to 1) against box b, by separating axes: the touching interval and the
        // normal of b where it starts. False when they never overlap.
        internal static bool Sat(in Shape a, Vector3 v, in Shape b, out float enter, out float exit, out Vector3 n)
        {
            enter = float.NegativeInfinity;
            exit = float.PositiveInfinity;
            n = -v.normalized;
            var c = b.C - a.C;
            for (int i = 0; i < 15; i++)
            {
                var l = i < 3 ? a.Axis(i) : i < 6 ? b.Axis(i - 3) : Vector3.Cross(a.Axis((i - 6) / 3), b.Axis((i - 6) % 3));
                if (l.sqrMagnitude < 1e-6f) continue;
                l = l.normalized;
                float r = a.Extent(l) + b.Extent(l), d = Vector3.Dot(c, l), s = Vector3.Dot(v, l);
                if (MathF.Abs(s) < 1e-9f)
                {
                    if (MathF.Abs(d) >= r) return false;
                    continue;
                }
                float t0 = (d - r) / s, t1 = (d + r) / s;
                if (t0 > t1) (t0, t1) = (t1, t0);
                if (t0 > enter) { enter = t0; n = s > 0f ? -l : l; }
                exit = MathF.Min(exit, t1);
                if (enter > exit) return false;
            }
            return true;
        }

        // Whether this box overlaps shape s.
        internal bool Overlaps(in Shape s) => s.Round ? Distance(s.A, s.B, out _, out _) < s.R : Sat(this, Vector3.zero, s, out _, out _, out _);

        // This box swept along unit d up to max against s: the distance (0 when overlapping at the start) and s's normal.
        internal bool Cast(Vector3 d, float max, in Shape s, out float t, out Vector3 n)
        {
            t = 0f;
            if (!s.Round)
            {
                if (!Sat(this, d * max, s, out float enter, out float exit, out n) || exit < 0f || enter > 1f) return false;
                t = MathF.Max(enter, 0f) * max;
                return true;
            }
            // Capsules: the gap is convex in t, so find its least value, then the first time it closes.
            Shape self = this, o = s;
            float Gap(float at, out Vector3 m) => self.Distance(o.A - d * at, o.B - d * at, out m, out _) - o.R;
            float lo = 0f, hi = max;
            for (int i = 0; i < 24; i++)
            {
                float m1 = lo + (hi - lo) * 0.382f, m2 = lo + (hi - lo) * 0.618f;
                if (Gap(m1, out _) <= Gap(m2, out _)) hi = m2;
                else lo = m1;
            }
            n = -d;
            if (Gap(0f, out _) < 0f) return true;
            if (Gap(hi, out _) >= 0f) return false;
            lo = 0f;
            for (int i = 0; i < 24; i++)
            {
                float mid = (lo + hi) * 0.5f;
                if (Gap(mid, out _) < 0f) hi = mid;
                else lo = mid;
            }
            t = hi;
            Gap(t, out n);
            n = -n;
            return true;
        }
    }
}
