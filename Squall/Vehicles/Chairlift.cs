using UnityEngine;

namespace Squall.Vehicles
{
    /// <summary>
    /// The cable a ski lift's chairs ride: one loop of points, each chair a fixed
    /// distance around it, all at the lift's speed.
    /// </summary>
    public sealed class Chairlift : MonoBehaviour
    {
        [SerializeField, Tooltip("The cable's grip line as a closed loop (world), in the direction the chairs travel.")]
        private Vector3[] _path = System.Array.Empty<Vector3>();
        [SerializeField, Tooltip("Distances along the loop where riders are put off onto a station's deck (m).")]
        private float[] _unloadAt = System.Array.Empty<float>();
        [SerializeField, Tooltip("Cable speed (m/s).")]
        private float _speed = 4f;

        /// <summary>
        /// Running length up to each point. The extra last entry closes the loop back to the first
        /// point, so it equals Length.
        /// </summary>
        private float[] _distances;

        public float Speed => _speed;
        public float Length { get; private set; }
        /// <summary>Distances along the loop where riders are put off.</summary>
        public float[] UnloadAt => _unloadAt;

        public void Configure(Vector3[] path, float[] unloadAt, float speed)
        {
            _path = path;
            _unloadAt = unloadAt;
            _speed = speed;
            // Clearing the table makes the next Prepare rebuild it for the new path.
            _distances = null;
        }

        private void Prepare()
        {
            // Rebuilt if the path changed length.
            if (_distances != null && _distances.Length == _path.Length + 1) return;
            // The modulo adds the closing segment from the last point back to the first, so the
            // path is always treated as a loop.
            _distances = new float[_path.Length + 1];
            for (int i = 0; i < _path.Length; i++)
                _distances[i + 1] = _distances[i] + Vector3.Distance(_path[i], _path[(i + 1) % _path.Length]);
            Length = _distances[_path.Length];
        }

        /// <summary>Where a chair is on the loop at a match time, given its place when the match started.</summary>
        public float DistanceAt(float offset, double time)
        {
            Prepare();
            // An empty or one-point path has zero length; returning early avoids a modulo by zero.
            if (Length <= 0f) return 0f;
            // Worked in double so large match times keep precision. With Length 400, offset 30,
            // time 100 and speed 4: 430 % 400 = 30. A negative offset can leave a negative
            // remainder, which the next line shifts into range.
            double d = (offset + time * _speed) % Length;
            return (float)(d < 0d ? d + Length : d);
        }

        /// <summary>The cable's point and direction of travel at a distance along it.</summary>
        public void Sample(float distance, out Vector3 position, out Vector3 forward)
        {
            Prepare();
            // Fewer than two points make no segment to sample.
            if (_path.Length < 2)
            {
                position = transform.position;
                forward = Vector3.forward;
                return;
            }
            // Binary search for the segment that holds the distance.
            int i = 0;
            // The search runs over the point entries only, so a distance equal to Length lands in
            // the last (closing) segment with t = 1.
            int hi = _path.Length;
            while (hi - i > 1)
            {
                int mid = (i + hi) / 2;
                if (_distances[mid] <= distance) i = mid;
                else hi = mid;
            }
            Vector3 a = _path[i], b = _path[(i + 1) % _path.Length];
            float span = _distances[i + 1] - _distances[i];
            // A zero-length segment from repeated points would divide by zero; it takes the
            // segment's start instead.
            float t = span > 0f ? (distance - _distances[i]) / span : 0f;
            position = Vector3.Lerp(a, b, t);
            // Not normalized; callers normalize or only take its angle.
            forward = b - a;
        }

        /// <summary>Does moving from one distance to another pass an unload point, wrapping around the loop?</summary>
        public bool PassesUnload(float from, float to)
        {
            foreach (float d in _unloadAt)
            {
                // When from > to the chair has crossed distance zero, so a point counts if it lies
                // past from or at or before to. The range is (from, to], so a point hit exactly is
                // counted in one step only.
                bool ahead = from <= to ? d > from && d <= to : d > from || d <= to;
                if (ahead) return true;
            }
            return false;
        }
    }
}
