using System.Collections.Generic;
using Squall.Core;
using UnityEngine;
using UnityEngine.AI;

namespace Squall.AI
{
    /// <summary>
    /// Plans NavMesh paths for a bot and steers it along their corners, marking
    /// the corners that take a climb, watching whether the bot makes progress
    /// and planning on from the end of a partial path.
    /// </summary>
    public sealed class BotNavigator
    {
        /// <summary>Close enough to a corner to step on to the next one.</summary>
        const float CornerReach = 0.6f;

        /// <summary>How far from the NavMesh a point may be and still be snapped onto it.</summary>
        const float SnapDistance = 4f;

        /// <summary>Progress (metres) over one check below which the bot counts as stuck.</summary>
        const float StuckProgress = 0.35f;

        /// <summary>Seconds between progress checks.</summary>
        const double StuckCheckInterval = 0.8;
        /// <summary>
        /// Reused across plans so NavMesh.CalculatePath does not allocate a new path each time.
        /// </summary>
        NavMeshPath _path;
        readonly List<Vector3> _corners = new List<Vector3>(32);
        /// <summary>
        /// Index of the corner being steered to; corners before it have been passed.
        /// </summary>
        int _corner;
        double _nextProgressCheck;
        Vector3 _progressPosition;
        int _stuckChecks;

        public bool HasPath { get; private set; }
        public Vector3 Destination { get; private set; }
        public double PathTime { get; private set; }
        public int StuckChecks => _stuckChecks;

        public IReadOnlyList<Vector3> Corners
        {
            get { return _corners; }
        }

        /// <summary>
        /// Rise (metres) over the previous corner that, with the NavMesh line
        /// between the two blocked, makes a corner a climb.
        /// </summary>
        const float ClimbRise = 0.35f;

        /// <summary>How close (metres) to a climb corner the bot has to be before ClimbAhead reports it.</summary>
        const float ClimbJumpDistance = 1.3f;

        /// <summary>How far above or below the feet a close snap onto the NavMesh may land.</summary>
        const float FeetSnapHeight = 1f;
        /// <summary>
        /// Caps how often Steer plans on from the end of a partial path, so an unreachable goal
        /// cannot replan forever.
        /// </summary>
        const int MaxContinuations = 12;

        /// <summary>
        /// Distance (metres) within which the end of a partial path counts as
        /// having got nowhere.
        /// </summary>
        const float UnreachableHeadway = 2f;
        /// <summary>
        /// One path shared by every caller of Connected; it is only used within that call.
        /// </summary>
        static NavMeshPath s_connection;
        int _continuations;
        bool _partial;

        /// <summary>Per corner, whether reaching it takes a climb.</summary>
        readonly List<bool> _climbs = new List<bool>(32);
        /// <summary>
        /// Grows by doubling in Plan when a path fills it, and is never shrunk.
        /// </summary>
        Vector3[] _cornerBuffer = new Vector3[64];

        /// <summary>
        /// Within this distance of a corner the bot already moves on to the next
        /// one when the NavMesh line to it is open, unless that next corner is a climb.
        /// </summary>
        const float CornerReached = 0.15f;

        /// <summary>Whether the next corner is a climb and the bot is close enough to take it.</summary>
        public bool ClimbAhead(Vector3 position) =>
            HasPath && _corner < _climbs.Count && _climbs[_corner] &&
            Squall.Core.MathUtil.Flat(_corners[_corner] - position).magnitude < ClimbJumpDistance;

        /// <summary>Plans a new path between two points; false when there is none.</summary>
        public bool SetDestination(Vector3 from, Vector3 to, double now)
        {
            // Only a fresh destination resets the continuation count; replans from Steer keep
            // counting.
            _continuations = 0;
            return Plan(from, to, now);
        }

        bool Plan(Vector3 from, Vector3 to, double now)
        {
            // Everything is reset before the early returns, so a failed plan leaves no path and a
            // fresh stuck timer.
            HasPath = false;
            _corners.Clear();
            _climbs.Clear();
            _corner = 0;
            Destination = to;
            PathTime = now;
            _stuckChecks = 0;
            _nextProgressCheck = now + StuckCheckInterval;
            _progressPosition = from;
            if (!SnapFeet(from, out NavMeshHit origin) || !NavMesh.SamplePosition(to, out NavMeshHit goal, SnapDistance, NavMesh.AllAreas))
                return false;

            if (_path == null)
                _path = new NavMeshPath();
            // PathPartial is kept here; it is handled below and by continuation in Steer.
            if (!NavMesh.CalculatePath(origin.position, goal.position, NavMesh.AllAreas, _path) || _path.status == NavMeshPathStatus.PathInvalid)
                return false;

            int count = _path.GetCornersNonAlloc(_cornerBuffer);
            // A full buffer may mean corners were cut off, so it is doubled and the corners read
            // again; with 64 slots a 64-corner path is read again into 128.
            if (count == _cornerBuffer.Length)
            {
                _cornerBuffer = new Vector3[_cornerBuffer.Length * 2];
                count = _path.GetCornersNonAlloc(_cornerBuffer);
            }

            for (int i = 0; i < count; i++)
                _corners.Add(_cornerBuffer[i]);

            _partial = _path.status == NavMeshPathStatus.PathPartial;
            // A partial path that ends next to the start while the goal is still a
            // good way off leads nowhere.
            if (_partial && count > 0 && Squall.Core.MathUtil.Flat(_corners[_corners.Count - 1] - origin.position).magnitude < UnreachableHeadway &&
                Squall.Core.MathUtil.Flat(goal.position - _corners[_corners.Count - 1]).magnitude > UnreachableHeadway)
            {
                // Climbs and HasPath are already cleared above, so the navigator stays pathless.
                _corners.Clear();
                return false;
            }

            for (int k = 0; k < count; k++)
            {
                // A corner is a climb when it rises above the previous one and the
                // NavMesh line between the two is blocked.
                _climbs.Add(k > 0 && _corners[k].y - _corners[k - 1].y > ClimbRise &&
                    NavMesh.Raycast(_corners[k - 1], _corners[k], out _, NavMesh.AllAreas));
            }

            HasPath = _corners.Count > 0;
            return HasPath;
        }

        static bool SnapFeet(Vector3 from, out NavMeshHit hit)
        {
            // Close samples near the feet first, then a wider one at any height.
            if (NavMesh.SamplePosition(from, out hit, FeetSnapHeight, NavMesh.AllAreas) &&
                Mathf.Abs(hit.position.y - from.y) < FeetSnapHeight)
                return true;
            // Wider search still wants a hit within a metre of the feet before falling back to any
            // height up to SnapDistance.
            if (NavMesh.SamplePosition(from, out hit, 2f, NavMesh.AllAreas) &&
                Mathf.Abs(hit.position.y - from.y) < FeetSnapHeight)
                return true;
            return NavMesh.SamplePosition(from, out hit, SnapDistance, NavMesh.AllAreas);
        }

        /// <summary>
        /// Whether a complete NavMesh path joins two spots. True when either
        /// spot cannot be snapped onto the NavMesh.
        /// </summary>
        public static bool Connected(Vector3 from, Vector3 to)
        {
            // Off-mesh spots count as connected so callers do not rule them out.
            if (!SnapFeet(from, out NavMeshHit fromHit) || !SnapFeet(to, out NavMeshHit toHit))
                return true;

            if (s_connection == null)
                s_connection = new NavMeshPath();
            return NavMesh.CalculatePath(fromHit.position, toHit.position, NavMesh.AllAreas, s_connection) &&
                   s_connection.status == NavMeshPathStatus.PathComplete;
        }

        /// <summary>Whether no wall stands between two spots on the NavMesh (true when the first is off it).</summary>
        static bool LineOpen(Vector3 from, Vector3 to) =>
            !NavMesh.SamplePosition(from, out NavMeshHit hit, 1f, NavMesh.AllAreas) || Mathf.Abs(hit.position.y - from.y) >= 1f ||
            !NavMesh.Raycast(hit.position, to, out _, NavMesh.AllAreas);

        /// <summary>Whether a bot at a spot has a step of standing room ahead of it.</summary>
        public static bool RoomToStep(Vector3 from, Vector3 direction, float distance)
        {
            var flat = new Vector3(direction.x, 0f, direction.z);
            // A zero direction or a spot off the NavMesh counts as having room.
            if (flat.sqrMagnitude < 0.0001f || !NavMesh.SamplePosition(from, out NavMeshHit hit, 1f, NavMesh.AllAreas) || Mathf.Abs(hit.position.y - from.y) >= 1f)
                return true;
            return !NavMesh.Raycast(hit.position, hit.position + flat.normalized * distance, out _, NavMesh.AllAreas);
        }

        /// <summary>Whether a complete path leads to within a distance of a point.</summary>
        public bool LeadsNear(Vector3 point, float distance) => HasPath && !_partial &&
            (Destination - point).Flat().magnitude <= distance && Mathf.Abs(Destination.y - point.y) < 1.5f;

        /// <summary>Throws the path away so the next destination is planned from scratch.</summary>
        public void Clear()
        {
            HasPath = false;
            _corners.Clear();
            _climbs.Clear();
            _stuckChecks = 0;
        }

        /// <summary>Flat distance left along the path's remaining corners.</summary>
        public float RemainingDistance(Vector3 position)
        {
            // Infinity lets callers compare distances without checking HasPath first.
            if (!HasPath)
                return float.PositiveInfinity;

            float total = 0f;
            Vector3 previous = position;
            for (int k = _corner; k < _corners.Count; k++)
            {
                // Measured flat, from the bot to the current corner and then corner to corner;
                // height changes add nothing.
                total += Vector3.Distance(previous.Flat(), _corners[k].Flat());
                previous = _corners[k];
            }
            return total;
        }

        /// <summary>The direction to walk towards, or zero (and arrived) when there is nowhere left to go.</summary>
        public Vector3 Steer(Vector3 position, double now, float arriveRadius, out bool arrived)
        {
            arrived = false;
            if (!HasPath)
                return Vector3.zero;

            // The last corner is never skipped here; reaching it is decided by arriveRadius below.
            while (_corner < _corners.Count - 1)
            {
                float distance = (_corners[_corner] - position).Flat().magnitude;
                bool climbNext = _corner + 1 < _climbs.Count && _climbs[_corner + 1];
                // Inside CornerReach the bot moves on early only when the line to the next corner
                // is open and it is no climb; inside CornerReached it moves on regardless.
                if (distance >= CornerReach || (distance > CornerReached && (climbNext || !LineOpen(position, _corners[_corner + 1]))))
                    break;
                _corner++;
            }

            Vector3 goal = (_corners[_corners.Count - 1] - position).Flat();
            if (_corner == _corners.Count - 1 && goal.magnitude <= arriveRadius)
            {
                if (_partial && _continuations < MaxContinuations)
                {
                    // The mesh only reached this far: plan on from here, a limited
                    // number of times.
                    Vector3 stop = _corners[_corners.Count - 1];
                    _continuations++;
                    // Plan clears the corners and resets the stuck count and progress timer.
                    if (Plan(position, Destination, now))
                    {
                        Vector3 newEnd = _corners[_corners.Count - 1];
                        // A new end within UnreachableHeadway of the old one means the mesh still
                        // stops there, so it counts as no progress.
                        if ((newEnd - stop).Flat().magnitude > UnreachableHeadway)
                            return Steer(position, now, arriveRadius, out arrived);
                    }
                    // No new path, or one that ends where this one did: stop here.
                    HasPath = false;
                    return Vector3.zero;
                }

                arrived = true;
                _stuckChecks = 0;
                return Vector3.zero;
            }

            // The stuck check only runs while the bot still has somewhere to go, so standing at
            // the goal never counts as stuck.
            if (now >= _nextProgressCheck)
            {
                float progress = (position - _progressPosition).Flat().magnitude;
                // Counts consecutive checks with under StuckProgress of flat movement; any good
                // check resets it to zero.
                _stuckChecks = progress < StuckProgress ? _stuckChecks + 1 : 0;
                _progressPosition = position;
                _nextProgressCheck = now + StuckCheckInterval;
            }

            Vector3 ahead = (_corners[_corner] - position).Flat();
            // Guards against normalizing a near-zero vector when standing on the corner.
            return ahead.sqrMagnitude > 1e-6f ? ahead.normalized : Vector3.zero;
        }

        /// <summary>A random point on the NavMesh near a centre, for idling.</summary>
        public static bool RandomPoint(Vector3 center, float radius, DeterministicRandom random, out Vector3 point)
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                Vector2 circle = random.InsideUnitCircle() * radius;
                if (NavMesh.SamplePosition(center + new Vector3(circle.x, 0f, circle.y), out NavMeshHit hit, 6f, NavMesh.AllAreas))
                {
                    point = hit.position;
                    return true;
                }
            }
            // After eight missed samples the centre itself is returned with false.
            point = center;
            return false;
        }
    }
}
