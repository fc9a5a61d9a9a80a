using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.World
{
    /// <summary>
    /// The match's flying bus: a transport crossing the map on a line above it,
    /// on a course the match's seeded random picks, from which the competitors
    /// drop in.
    /// </summary>
    /// <remarks>
    /// Where the bus is follows from the match's clock alone, so it is the same
    /// line for everyone and at any frame rate: a rider is carried along it and
    /// a jumper is thrown out of it.
    /// </remarks>
    public sealed class FlyingBus : MonoBehaviour, IRideable
    {
        [SerializeField] private float _altitude = 800f;
        [SerializeField] private float _speed = 75f;

        [SerializeField, Tooltip("Half the width of the square map (m).")]
        private float _mapHalfSize = 1500f;

        [SerializeField, Tooltip("The path starts and ends this far outside the map (m).")]
        private float _margin = 150f;

        [SerializeField, Range(0f, 1f),
         Tooltip("The path passes at most this share of the half-size away from the centre.")]
        private float _offCentre = 0.5f;

        [SerializeField, Tooltip("Stragglers are thrown out this far before the bus leaves the map (m).")]
        private float _exitWarning = 200f;

        [SerializeField, Tooltip("Where jumpers appear, from the coach floor's centre along the path: behind the rear door (m).")]
        private Vector3 _exitOffset = new(0f, -0.5f, -6.5f);

        private Vector3 _start;
        private Vector3 _direction = Vector3.forward;
        private double _launchTime = double.NaN;
        private float _length;

        public bool Launched => !double.IsNaN(_launchTime);

        /// <summary>One end of the path, above the map and outside it.</summary>
        public Vector3 Start => _start;

        /// <summary>The other end of the path, above the map and outside it.</summary>
        public Vector3 End => _start + _direction * _length;

        /// <summary>The unit heading along the path.</summary>
        public Vector3 Direction => _direction;

        /// <summary>Metres a second.</summary>
        public float Speed => _speed;

        /// <summary>The height of the path above the sea.</summary>
        public float Altitude => _altitude;

        public Vector3 Velocity => _direction * _speed;

        /// <summary>Yaw (degrees) a rider faces: along the path.</summary>
        public float Yaw => Mathf.Atan2(_direction.x, _direction.z) * Mathf.Rad2Deg;

        /// <summary>The match's clock at which the path reaches <see cref="End"/>.</summary>
        public double EndTime => _launchTime + (_length - _margin) / _speed;

        /// <summary>
        /// This is meant to be called before a launch, because LaunchAlong reads the half-size and
        /// altitude when it lays the path.
        /// </summary>
        public void Configure(float mapHalfSize, float altitude = 800f, float speed = 75f)
        {
            _mapHalfSize = mapHalfSize;
            _altitude = altitude;
            _speed = speed;
        }

        /// <summary>Draws where the bus flies; the match calls this, everyone is carried by it.</summary>
        public void Launch(double now, DeterministicRandom random)
        {
            var angle = random.Range(0f, 360f);
            var side = random.Range(-1f, 1f);
            LaunchAlong(now, angle, side);
        }

        /// <summary>The heading, in degrees on the map (x east = 0, north = 90).</summary>
        public float LaunchAngle { get; private set; }

        /// <summary>How far to one side the path runs, from -1 to 1.</summary>
        public float LaunchSide { get; private set; }

        /// <summary>
        /// Lays the path by hand: the match draws it, a client takes the echo.
        /// </summary>
        /// <remarks>
        /// The angle crosses the wire rather than being drawn again, so every
        /// client flies the same course.
        /// </remarks>
        public void LaunchAlong(double now, float angle, float sideShare)
        {
            LaunchAngle = angle;
            LaunchSide = sideShare;
            // A yaw of 0 faces +z and turns towards +x, so this rotation is the angle measured
            // from north, clockwise.
            _direction = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;

            var right = Vector3.Cross(Vector3.up, _direction);
            // With a half-size of 1500 and a share of 0.5, a side of 1 shifts the path 750 m to
            // the right of the centre and -1 shifts it 750 m to the left.
            var offset = sideShare * _mapHalfSize * _offCentre;
            // The path spans the map's diagonal plus the margin on each side, so any heading
            // clears the corners: 1500 × √2 + 150 ≈ 2271 m each way from the midpoint, 4543 m in
            // all.
            var reach = _mapHalfSize * Mathf.Sqrt(2f) + _margin;

            // The path is centred on the point offset sideways from the origin, then walked back
            // by reach, so Start lies outside the map on any heading.
            _start = right * offset - _direction * reach + Vector3.up * _altitude;
            _length = reach * 2f;
            _launchTime = now;
        }

        /// <summary>Where the bus is at a match clock; a fixed point until it launches.</summary>
        public Vector3 PositionAt(double time)
        {
            // Until launch the bus sits at Start; _start is zero until LaunchAlong runs.
            if (!Launched) return _start;
            // The clamp holds the bus at Start before launch time and at End after it, so a late
            // or early clock never runs it past the path.
            var along = Mathf.Clamp((float)((time - _launchTime) * _speed), 0f, _length);
            return _start + _direction * along;
        }

        /// <summary>
        /// The map is the axis-aligned square of ±_mapHalfSize centred on the origin.
        /// </summary>
        private bool OverMap(Vector3 position) =>
            Mathf.Abs(position.x) <= _mapHalfSize && Mathf.Abs(position.z) <= _mapHalfSize;

        // ---- IRideable ------------------------------------------------------

        public MoveMode RideMode => MoveMode.Riding;

        public Vector3 SeatPosition(SimCharacter rider, double time) => PositionAt(time);

        public bool Carry(SimCharacter rider, in CharacterCommand command, double time)
        {
            // Stragglers are forced out even without pressing Jump; otherwise Jump only counts
            // while the doors are open.
            var exiting = MustExit(time) ||
                          DoorsOpen(time) && command.WasPressed(CommandButtons.Jump);
            if (exiting) rider.Motor.Skydive(ExitPosition(time), Velocity);
            else rider.Motor.Ride(PositionAt(time), Yaw, Velocity);
            // Returning false tells the caller the rider has left the bus.
            return !exiting;
        }

        /// <summary>Where jumpers are dropped: the coach's rear door, flying with the bus.</summary>
        public Vector3 ExitPosition(double time) =>
            PositionAt(time) + Quaternion.LookRotation(_direction) * _exitOffset;

        /// <summary>
        /// Whether jumping works in the step just taken: only while the bus is
        /// over the island itself, so a rider gets off over the map, not past
        /// the coast.
        /// </summary>
        public bool DoorsOpen(double time) => Launched && OverMap(PositionAt(time));

        /// <summary>
        /// Stragglers are thrown out before the bus leaves the map, a little in
        /// front of the coach, and at the latest at the path's end.
        /// </summary>
        public bool MustExit(double time)
        {
            if (!Launched) return false;
            var along = (float)((time - _launchTime) * _speed);
            // The look-ahead test only applies on the second half of the path, so the bus that is
            // still flying in from the far coast does not throw anyone out early. It then fires
            // once a point _exitWarning metres ahead has left the map.
            return along >= _length * 0.5f && !OverMap(PositionAt(time) + _direction * _exitWarning) ||
                   along >= _length;
        }

        /// <summary>How close the path comes to a point on the ground, and when.</summary>
        public double ClosestApproach(Vector3 point, out float distance)
        {
            // Both the path and the point are flattened first, so altitude plays no part; the
            // projection is clamped to the path's ends.
            var along = Mathf.Clamp(Vector3.Dot((point - _start).Flat(), _direction), 0f, _length);
            var nearest = _start.Flat() + _direction * along;
            distance = Vector3.Distance(nearest, point.Flat());
            // This gives the clock time at which the bus passes nearest the point; it is only
            // meaningful after launch.
            return _launchTime + along / _speed;
        }
    }
}
