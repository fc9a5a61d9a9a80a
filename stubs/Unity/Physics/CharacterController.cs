// Stand-in for Unity: CharacterController, an upright capsule moved by sweep-and-slide.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        const float Gap = 5e-4f, Touch = 2e-3f, Deep = 3e-3f, Spacing = 0.08f;
        static readonly List<Collider> s_near = new List<Collider>();

        Vector3 _center;
        float _height = 2f, _radius = 0.5f;

        public Vector3 center { get => _center; set { _center = value; Sync(); } }
        public float height { get => _height; set { _height = value; Sync(); } }
        public float radius { get => _radius; set { _radius = value; Sync(); } }
        public float skinWidth { get; set; } = 0.08f;
        public float stepOffset { get; set; } = 0.3f;
        public float slopeLimit { get; set; } = 45f;
        public bool detectCollisions { get; set; } = true;
        public bool isGrounded { get; private set; }

        float Half => MathF.Max(_height * 0.5f - _radius, 0f);

        internal override Shape Compute()
        {
            var c = transform.position + _center;
            return Shape.Capsule(c - Vector3.up * Half, c + Vector3.up * Half, _radius);
        }

        // The capsule keeps skinWidth from what it touches; climbs up to stepOffset (up, across, down passes).
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled || !gameObject.activeInHierarchy) return CollisionFlags.None;
            var p = transform.position;
            float reach = motion.magnitude + stepOffset + _height + _radius + skinWidth;
            Physics.Near(this, new Bounds(p + _center, Vector3.one * (2f * reach)), s_near);
            Depenetrate(ref p);
            var side = new Vector3(motion.x, 0f, motion.z);
            float step = isGrounded && side.sqrMagnitude > 0f ? stepOffset : 0f;
            var from = p;
            var flags = Passes(ref p, motion, side, step, out bool steep);
            // A step may not end on ground too steep to walk, nor keep the body from going under a low edge.
            if (step > 0f && (steep || (flags & CollisionFlags.Sides) != 0))
            {
                var q = from;
                var low = Passes(ref q, motion, side, 0f, out _);
                if (steep || new Vector3(q.x - from.x, 0f, q.z - from.z).sqrMagnitude > new Vector3(p.x - from.x, 0f, p.z - from.z).sqrMagnitude + 1e-8f)
                {
                    p = q;
                    flags = low;
                }
            }
            isGrounded = (flags & CollisionFlags.Below) != 0;
            transform.position = p;
            Sync();
            return flags;
        }

        CollisionFlags Passes(ref Vector3 p, Vector3 motion, Vector3 side, float step, out bool steep)
        {
            var flags = CollisionFlags.None;
            steep = false;
            float up = MathF.Max(motion.y, 0f), y = p.y;
            // A step may land only on what stands no higher than stepOffset above the feet.
            float top = step > 0f ? y + step : float.PositiveInfinity;
            if (up + step > 0f && Slide(ref p, Vector3.up * (up + step), 0, top, ref steep)) flags |= CollisionFlags.Above;
            if (Slide(ref p, side, 1, top, ref steep)) flags |= CollisionFlags.Sides;
            float down = MathF.Max(p.y - y - up, 0f) - MathF.Min(motion.y, 0f);
            if (down > 0f && Slide(ref p, Vector3.down * down, 2, top, ref steep)) flags |= CollisionFlags.Below;
            return flags;
        }

        // Pass 0 rises until a ceiling, pass 1 slides along walls, pass 2 falls until walkable ground.
        bool Slide(ref Vector3 p, Vector3 move, int pass, float top, ref bool steep)
        {
            bool hit = false;
            var last = Vector3.zero;
            float walkable = MathF.Cos(slopeLimit * Mathf.Deg2Rad);
            for (int i = 0; i < 4 && move.sqrMagnitude > 1e-10f; i++)
            {
                float distance = move.magnitude;
                var dir = move / distance;
                // What is within Touch of the end still counts as met.
                float t = Sweep(p, dir, distance + Touch, out Vector3 n, out Vector3 face, out float contact, out float gap);
                if (t >= distance + Touch)
                {
                    p += move;
                    break;
                }
                hit = true;
                t = MathF.Min(t, distance);
                p += dir * t + n * MathF.Max(Gap - gap, 0f);
                if (pass == 0 || pass == 2 && face.y >= walkable && contact <= top) break;
                if (pass == 2) steep = true;
                if (pass == 1) n = new Vector3(n.x, 0f, n.z).normalized;
                if (n == Vector3.zero) break;
                move = Vector3.ProjectOnPlane(move - dir * t, n);
                if (pass == 1) move.y = 0f;
                // In a corner, follow the crease of the two surfaces.
                var crease = Vector3.Cross(last, n).normalized;
                if (Vector3.Dot(move, last) < 0f) move = crease * Vector3.Dot(move, crease);
                last = n;
            }
            return hit;
        }

        // How far the capsule at p goes along dir before it meets something (distance when free).
        // gap: how far apart they are where they meet (the move stops there, or where already touching).
        float Sweep(Vector3 p, Vector3 dir, float distance, out Vector3 n, out Vector3 face, out float contact, out float gap)
        {
            float rho = _radius + skinWidth, span = 2f * Half, best = distance, into = 0f;
            n = face = Vector3.zero;
            contact = gap = 0f;
            var bottom = p + _center - Vector3.up * Half;
            // Along the axis only the leading end can touch first; otherwise spheres stand in for the capsule.
            bool axial = MathF.Abs(dir.y) > 0.9999f;
            int count = axial ? 1 : 1 + (int)MathF.Ceiling(span / Spacing);
            foreach (var c in s_near)
            {
                for (int k = 0; k < count; k++)
                {
                    var s = bottom + Vector3.up * (axial ? (dir.y > 0f ? span : 0f) : count > 1 ? span * k / (count - 1) : 0f);
                    float d = c._shape.Distance(s, out Vector3 m) - rho;
                    if (d < Touch)
                    {
                        float dot = Vector3.Dot(dir, m);
                        if (dot < -1e-4f && (best > 0f || dot < into))
                        {
                            best = 0f;
                            into = dot;
                            n = m;
                            var q = s - m * (d + rho);
                            face = c._shape.Face(q, m);
                            contact = q.y;
                            gap = d;
                        }
                    }
                    else if (best > 0f && c._shape.Ray(s, dir, rho, best, out float t, out m) && t < best)
                    {
                        best = t;
                        n = m;
                        var q = s + dir * t - m * rho;
                        face = c._shape.Face(q, m);
                        contact = q.y;
                        gap = 0f;
                    }
                }
            }
            return best;
        }

        void Depenetrate(ref Vector3 p)
        {
            float rho = _radius + skinWidth;
            for (int i = 0; i < 3; i++)
            {
                bool moved = false;
                foreach (var c in s_near)
                {
                    var a = p + _center - Vector3.up * Half;
                    float d = c._shape.Distance(a, a + Vector3.up * (2f * Half), out Vector3 n, out _) - rho;
                    if (d >= -Deep) continue;
                    p += n * (Gap - d);
                    moved = true;
                }
                if (!moved) break;
            }
        }
    }
}
