/*
 * Ray tests against character hit volumes, each a capsule or a sphere in world space.
 * HitboxSet.Raycast tests its head, body and optional legs volumes through Intersection.Ray and
 * keeps the closest zone in range. Intersection.Ray sends a degenerate capsule to RaySphere and
 * any other capsule to RayCapsule. RayCapsule combines the side of an infinite cylinder, accepted
 * only between the two end points, with sphere tests at both ends. The math treats direction as a
 * unit vector, so every distance is in the same units as the positions.
 */
using UnityEngine;

namespace Squall.Simulation
{
    /// <summary>
    /// Capsule in world space; a sphere when A and B meet.
    /// </summary>
    public struct Hitbox
    {
        public HitZone Zone;
        public Vector3 A, B;
        public float Radius;

        public Hitbox(HitZone zone, Vector3 a, Vector3 b, float radius)
        {
            Zone = zone;
            A = a;
            B = b;
            Radius = radius;
        }
    }

    /// <summary>The body and the head always, legs when present.</summary>
    public struct HitboxSet
    {
        public Hitbox Body, Head, Legs;

        /// <summary>Nearest positive hit: head first (it can win a near tie), body, legs last.</summary>
        public readonly bool Raycast(Vector3 origin, Vector3 direction, float maxDistance,
            out float distance, out HitZone zone)
        {
            zone = HitZone.None;
            // Starting at maxDistance makes it the range limit: the head counts even at exactly
            // that distance, while body and legs must come closer still.
            distance = maxDistance;
            if (Intersection.Ray(origin, direction, Head, out float f) && f <= distance)
            {
                distance = f;
                zone = HitZone.Head;
            }

            // Body and legs replace an earlier hit only when nearer by more than 0.01, so a head
            // hit at 5.005 beats a body hit at 5.0, since 5.0 is not below 4.995.
            if (Intersection.Ray(origin, direction, Body, out float b) && b < distance - 0.01f)
            {
                distance = b;
                zone = HitZone.Body;
            }

            // A Legs box whose zone is None marks a set without legs, and it is not tested.
            if (Legs.Zone != HitZone.None
                && Intersection.Ray(origin, direction, Legs, out float l) && l < distance - 0.01f)
            {
                distance = l;
                zone = HitZone.Legs;
            }

            return zone != HitZone.None;
        }
    }

    public static class Intersection
    {
        public static bool Ray(Vector3 origin, Vector3 direction, in Hitbox box,
            out float distance)
        {
            // End points closer than 1e-4 apart (squared length below 1e-8) are treated as a
            // single sphere at A.
            if ((box.B - box.A).sqrMagnitude < 1e-8f)
                return RaySphere(origin, direction, box.A, box.Radius, out distance);
            return RayCapsule(origin, direction, box.A, box.B, box.Radius, out distance);
        }

        public static bool RaySphere(Vector3 origin, Vector3 direction, Vector3 center,
            float radius, out float distance)
        {
            Vector3 offset = origin - center;
            float b = Vector3.Dot(offset, direction);
            float c = Vector3.Dot(offset, offset) - radius * radius;
            // With a unit direction the quadratic's leading term is 1, so this is the
            // quarter-discriminant of |offset + t·direction|² = radius².
            float discriminant = b * b - c;
            distance = 0;
            if (discriminant < 0)
                return false;
            discriminant = Mathf.Sqrt(discriminant);
            distance = -b - discriminant;
            // A negative near root means the origin is inside the sphere, so the far exit root is
            // used; if both roots are negative the sphere lies behind the ray and the test fails.
            if (distance < 0)
                distance = -b + discriminant;
            return distance >= 0;
        }

        /// <summary>Quadratic on the infinite cylinder, clamped to the segment, with sphere tests at the caps.</summary>
        public static bool RayCapsule(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b,
            float radius, out float distance)
        {
            Vector3 axis = b - a;
            Vector3 relative = origin - a;
            float axisSq = Vector3.Dot(axis, axis);
            float alongDir = Vector3.Dot(axis, direction);
            float alongOrigin = Vector3.Dot(axis, relative);
            // This is direction·relative, the linear term of the cylinder quadratic.
            float dirDotRelative = Vector3.Dot(direction, relative);
            float originSq = Vector3.Dot(relative, relative);

            // Squared length of the direction's part perpendicular to the axis, times axisSq; near
            // 0 when the ray runs parallel to the capsule, in which case only the end spheres can
            // hit.
            float quadA = axisSq - alongDir * alongDir;
            distance = float.MaxValue;
            bool hit = false;

            if (quadA > 1e-8f)
            {
                float halfB = axisSq * dirDotRelative - alongOrigin * alongDir;
                float c = axisSq * originSq - alongOrigin * alongOrigin
                    - radius * radius * axisSq;
                float discriminant = halfB * halfB - quadA * c;
                if (discriminant >= 0)
                {
                    float t = (-halfB - Mathf.Sqrt(discriminant)) / quadA;
                    // z is the hit point's position along the axis scaled by axisSq, so 0 < z <
                    // axisSq keeps the side hit between A and B; only the nearer root is tried.
                    float z = alongOrigin + t * alongDir;
                    if (t >= 0 && z > 0 && z < axisSq)
                    {
                        distance = t;
                        hit = true;
                    }
                }
            }

            // The end spheres form the rounded caps and replace the side hit only when closer.
            if (RaySphere(origin, direction, a, radius, out float da) && da < distance)
            {
                distance = da;
                hit = true;
            }

            if (RaySphere(origin, direction, b, radius, out float db) && db < distance)
            {
                distance = db;
                hit = true;
            }

            return hit;
        }
    }
}
