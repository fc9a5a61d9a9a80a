// Stand-in for Unity: NavMesh with no baked data: walkable ground is found by rays, paths are straight.
using System;

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public class NavMeshPath
    {
        internal Vector3[] _corners = new Vector3[0];

        public NavMeshPathStatus status { get; internal set; }

        public int GetCornersNonAlloc(Vector3[] results)
        {
            int n = Math.Min(_corners.Length, results.Length);
            Array.Copy(_corners, results, n);
            return n;
        }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        static readonly RaycastHit[] s_hits = new RaycastHit[32];

        // The nearest walkable point on Default-layer ground straight above or below, within maxDistance.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            // areaMask is ignored here, unlike Unity, which samples only the navmesh areas it
            // names.
            int count = Physics.RaycastNonAlloc(sourcePosition + Vector3.up * maxDistance, Vector3.down, s_hits, 2f * maxDistance, 1, QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity;
            for (int i = 0; i < count; i++)
            {
                float d = MathF.Abs(s_hits[i].point.y - sourcePosition.y);
                if (s_hits[i].normal.y < 0.7f || d > maxDistance || d >= best) continue;
                best = d;
                hit.position = s_hits[i].point;
            }
            return best <= maxDistance;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            // Always true with a complete straight path, through obstacles and off the ground
            // alike; Unity can report a partial or invalid path and return false.
            path._corners = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }

        // Nothing obstructs a straight line.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition };
            return false;
        }
    }
}
