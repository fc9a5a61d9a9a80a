/*
 * A Unity component that simulates a drivable car inside a fixed-tick match simulation. It
 * registers itself with the MatchSimulation when enabled, and each tick TickMovement (or Replay
 * during reconciliation) runs Step: it reads the driver's command from seat 0, updates speed and a
 * bicycle-style heading, sweeps the body against walls, rams characters, then settles on four
 * wheel probes or falls under gravity before placing riders and refiling itself. Riders board
 * through Interact and leave through Eject, which records the exit time for a reentry delay.
 * Damage lowers Health until Wreck ejects everyone and deals blast damage. The Puppet region
 * captures, restores or shows host-given state instead of simulating it.
 */
using System;
using System.Collections.Generic;
using Squall.Audio;
using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Vehicles
{
    /// <summary>
    /// Awake fetches this collider with GetComponent and sizes it, so the attribute guarantees it
    /// exists.
    /// </summary>
    [RequireComponent(typeof(BoxCollider))]
    public sealed class Car : MonoBehaviour, ISimEntity, IRideable, IInteractable, IDamageableObject
    {
        /// <summary>
        /// When left unassigned, Awake creates a default instance, so later code can read settings
        /// without a null check.
        /// </summary>
        [SerializeField] private CarSettings _settings;

        /// <summary>
        /// The car's own hit box: box casts skip it, and it is the object registered with the match
        /// for hit detection while the car is not wrecked.
        /// </summary>
        private BoxCollider _body;
        private MatchSimulation _match;

        /// <summary>
        /// Index 0 is the driver's seat. Awake reallocates the array to the length of the
        /// configured seats, so the initial length of 4 only applies before Awake.
        /// </summary>
        private SimCharacter[] _riders = new SimCharacter[4];
        /// <summary>
        /// Maps a character's entity id to the time it last left this car. Interact refuses to
        /// board that character again until ReentryDelay has passed. Each exit overwrites the
        /// entry.
        /// </summary>
        private readonly Dictionary<int, double> _leftAt = new Dictionary<int, double>();
        /// <summary>
        /// Maps a character's entity id to the simulated time it was last rammed, so one character
        /// is hit at most once per second.
        /// </summary>
        private readonly Dictionary<int, double> _rammedAt = new Dictionary<int, double>();
        /// <summary>
        /// Shared result buffer for the wall box cast and the wheel raycasts. Each query overwrites
        /// it, and any results beyond 16 are dropped.
        /// </summary>
        private readonly RaycastHit[] _hits = new RaycastHit[16];
        /// <summary>
        /// Shared by RunOver and CheckWater. Each query overwrites the buffer.
        /// </summary>
        private readonly Collider[] _overlaps = new Collider[16];

        // Simulated.
        private float _yaw;
        /// <summary>
        /// Degrees, positive nose up. The transform gets -_pitch as its Euler x, because a positive
        /// Unity x rotation tips the nose down.
        /// </summary>
        private float _pitch;
        private float _roll;
        /// <summary>
        /// Signed speed along the heading, negative while reversing.
        /// </summary>
        private float _speed;
        /// <summary>
        /// Current wheel angle in degrees. It moves toward its target at SteerRate rather than
        /// jumping to it.
        /// </summary>
        private float _steer;
        /// <summary>
        /// Non-zero only while airborne, and never below -60.
        /// </summary>
        private float _verticalSpeed;
        private bool _grounded = true;
        /// <summary>
        /// World velocity, derived from each tick's actual displacement. Riders inherit it, wall
        /// impacts are measured from it, and exits are pushed by it.
        /// </summary>
        private Vector3 _velocity;
        /// <summary>
        /// The last damage dealer and weapon. The wreck blast is credited to them.
        /// </summary>
        private int _lastInstigator;
        private int _lastWeapon;
        /// <summary>
        /// True only inside Replay, so Crash applies no damage a second time.
        /// </summary>
        private bool _replaying;
        private CharacterCommand _used;

        /// <summary>
        /// A resting car probes the ground only on ticks where (tick + EntityId) is a multiple of
        /// 15. For example, id 3 checks on ticks 12, 27, 42, so cars are spread over different
        /// ticks.
        /// </summary>
        private const int GroundCheckTicks = 15;

        public int EntityId { get; private set; }

        public CarSettings Settings => _settings;

        public int Health { get; private set; }

        public float Fuel { get; private set; }

        /// <summary>
        /// TakeDamage clamps Health at 0, so a wrecked car reads exactly 0.
        /// </summary>
        public bool Wrecked => Health <= 0;

        /// <summary>
        /// Updated by each moving Step and by ShowCondition. A resting car skips the water check
        /// and keeps the last value.
        /// </summary>
        public bool Drowned { get; private set; }

        /// <summary>
        /// The forward/back input after the fuel and water cutoff, in the range -1 to 1. It is
        /// zeroed while resting or wrecked.
        /// </summary>
        public float Throttle { get; private set; }

        public float Speed => _speed;

        public bool Grounded => _grounded;

        /// <summary>
        /// Pose at the end of the tick before the last one. Interpolated blends it toward Current.
        /// </summary>
        public Pose Previous { get; private set; }

        public Pose Current { get; private set; }

        public MatchSimulation Match => _match;

        public IReadOnlyList<SimCharacter> Riders => _riders;

        public SimCharacter Driver => _riders[0];

        /// <summary>The driver command the last step ran on.</summary>
        public CharacterCommand UsedCommand => _used;

        /// <summary>
        /// Carries the seat index when someone boards and -1 when they leave.
        /// </summary>
        public event Action<SimCharacter, int> SeatChanged;
        /// <summary>
        /// Carries the impact speed: speed into a wall, or falling speed on a hard landing.
        /// </summary>
        public event Action<float> Crashed;

        /// <summary>
        /// Raised when the car becomes wrecked, either by Wreck or by ShowCondition.
        /// </summary>
        public event Action Destroyed;

        /// <summary>
        /// Only swaps the reference. Collider size and seat count are read in Awake, so calling
        /// this after Awake does not resize them.
        /// </summary>
        public void Configure(CarSettings settings) => _settings = settings;

        /// <summary>
        /// Sizes the collider so its bottom sits BodyClearance above the transform origin. For
        /// example, a clearance of 0.4 and a height of 1.2 put the centre at y 1.0, with the box
        /// spanning 0.4 to 1.6.
        /// </summary>
        private void Awake()
        {
            if (_settings == null)
            {
                _settings = ScriptableObject.CreateInstance<CarSettings>();
            }

            gameObject.layer = GameLayers.Vehicle;

            _body = GetComponent<BoxCollider>();
            _body.size = _settings.BodySize;
            _body.center = new Vector3(0f, _settings.BodyClearance + _settings.BodySize.y * 0.5f, 0f);

            _riders = new SimCharacter[_settings.Seats.Length];

            Health = _settings.Health;
            Fuel = _settings.Fuel;

            // Keeps only the authored yaw and drops any pitch or roll, which the simulation later
            // derives from the ground.
            _yaw = transform.eulerAngles.y;
            transform.rotation = Quaternion.Euler(0f, _yaw, 0f);
        }

        private void OnEnable()
        {
            // Prefers the static current match and only falls back to a scene search.
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            if (_match == null)
            {
                Debug.LogError(name + ": no MatchSimulation in the scene.", this);
                return;
            }

            _match.Register(this);
            // A car already wrecked stays a simulation entity but is not registered as a
            // damageable object, so it cannot be hit again.
            if (!Wrecked)
            {
                _match.RegisterObject(_body, this);
            }

            // Setting both poses to the same value stops the first interpolation from blending
            // from a default pose at the origin.
            Previous = Current = TakePose();
        }

        private void OnDisable()
        {
            if (_match == null)
            {
                return;
            }

            // Ejects every seated rider so none is left attached to a disabled car. With no clock,
            // the exit is stamped at time 0.
            for (var seat = 0; seat < _riders.Length; seat++)
            {
                if (_riders[seat] != null)
                {
                    Eject(seat, _match.Clock != null ? _match.Clock.Time : 0.0);
                }
            }

            _match.UnregisterObject(this);
            _match.Unregister(this);
        }

        /// <summary>
        /// The id also staggers the periodic ground check in GroundGone.
        /// </summary>
        public void AssignId(int id) => EntityId = id;

        private Pose TakePose() => new Pose { Position = transform.position, Rotation = transform.rotation, Speed = _speed, Steer = _steer };

        #region Seats

        public int SeatCount => _riders.Length;

        /// <summary>
        /// Out-of-range seats give null instead of throwing.
        /// </summary>
        public SimCharacter RiderAt(int seat) => seat < 0 || seat >= _riders.Length ? null : _riders[seat];

        /// <summary>
        /// Returns -1 when the character is not in any seat.
        /// </summary>
        public int SeatOf(SimCharacter character)
        {
            for (var seat = 0; seat < _riders.Length; seat++)
            {
                if (_riders[seat] == character)
                {
                    return seat;
                }
            }

            return -1;
        }

        /// <summary>
        /// Returns the lowest empty seat, or -1 when all are full.
        /// </summary>
        private int FreeSeat()
        {
            for (var seat = 0; seat < _riders.Length; seat++)
            {
                if (_riders[seat] == null)
                {
                    return seat;
                }
            }

            return -1;
        }

        /// <summary>
        /// Converts through the full transform, so seats follow pitch and roll as well as yaw.
        /// </summary>
        private Vector3 SeatWorld(int seat) => transform.TransformPoint(_settings.Seats[seat]);

        #endregion

        #region IRideable

        public MoveMode RideMode => MoveMode.Seated;

        /// <summary>
        /// A character not seated here is given the car's origin.
        /// </summary>
        public Vector3 SeatPosition(SimCharacter rider, double time) => SeatOf(rider) < 0 ? transform.position : SeatWorld(SeatOf(rider));

        public Vector3 Velocity => _velocity;

        public float Yaw => _yaw;

        public bool DoorsOpen(double time) => true;

        /// <summary>
        /// Called for each carried rider every tick. Returns whether the rider stays carried. A
        /// character not found in any seat is released where it stands, with no push.
        /// </summary>
        public bool Carry(SimCharacter rider, in CharacterCommand command, double time)
        {
            var seat = SeatOf(rider);
            if (seat < 0)
            {
                rider.Motor.LeaveSeat(rider.Position, _yaw, Vector3.zero, rider.IsAlive);
                return false;
            }

            // Pressing Interact while seated is the way to get out, so the same button that boarded
            // the car also ejects the rider.
            if (!rider.IsStanding || Wrecked || command.WasPressed(CommandButtons.Interact))
            {
                Eject(seat, time);
                return false;
            }

            // Passing the car's velocity lets the rider's motor carry the car's motion.
            rider.Motor.Ride(SeatWorld(seat), _yaw, _velocity);
            return true;
        }

        /// <summary>
        /// Clears the seat before the null check, so Wreck, OnDisable and ShowCondition can call
        /// this on every seat, empty or not. The exit time it records drives Interact's reentry
        /// delay.
        /// </summary>
        private void Eject(int seat, double time)
        {
            var rider = _riders[seat];
            _riders[seat] = null;
            if (rider == null)
            {
                return;
            }

            _leftAt[rider.EntityId] = time;

            var spot = ExitSpot(seat);
            var push = MathUtil.Flat(_velocity);
            // The rider leaves with 40% of the car's horizontal velocity plus 1.5 upward. For
            // example, a car moving 20 forward launches the rider at 8 forward and 1.5 up.
            rider.Motor.LeaveSeat(spot, _yaw, (push * 0.4f) + Vector3.up * 1.5f, rider.IsAlive);
            rider.LeaveVehicle();
            SeatChanged?.Invoke(rider, -1);
        }

        /// <summary>
        /// Tries a spot ExitDistance out from the seat's own side, then the opposite side. Each
        /// spot is dropped onto static ground and tested for a free standing-sized capsule. If both
        /// are blocked, the rider is put 1.6 above the seat.
        /// </summary>
        private Vector3 ExitSpot(int seat)
        {
            var local = _settings.Seats[seat];
            // A seat at x exactly 0 counts as the right side.
            var side = local.x < 0f ? -1f : 1f;
            var rotation = Quaternion.Euler(0f, _yaw, 0f);
            // Uses yaw only and the car's origin height, so a tilted body does not tilt the exit
            // line.
            var anchor = transform.position + (rotation * new Vector3(local.x, 0f, local.z));

            for (var sidestep = 0; sidestep < 2; sidestep++)
            {
                var offset = sidestep == 0 ? side : -side;
                var spot = anchor + (rotation * new Vector3(offset * _settings.ExitDistance, 0f, 0f));

                // The ray starts 2 above the spot and reaches 4 down, so it finds ground within 2
                // above or below the spot. The result is lifted by 0.05.
                if (Physics.Raycast(spot + (Vector3.up * 2f), Vector3.down, out var hit, 4f, GameLayers.StaticMask, QueryTriggerInteraction.Ignore))
                {
                    spot.y = hit.point.y + 0.05f;
                }

                if (!Physics.CheckCapsule(spot + (Vector3.up * 0.45f), spot + (Vector3.up * 1.55f), 0.35f, GameLayers.EnvironmentMask, QueryTriggerInteraction.Ignore))
                {
                    return spot;
                }
            }

            return SeatWorld(seat) + (Vector3.up * 1.6f);
        }

        #endregion

        #region IInteractable

        /// <summary>
        /// The point interaction is measured from, 0.8 above the car's origin.
        /// </summary>
        public Vector3 Position => transform.position + (Vector3.up * 0.8f);

        public bool IsAvailable => !Wrecked && FreeSeat() >= 0;

        public float HoldTime => 0f;

        /// <summary>
        /// Offered as "Drive" while the driver's seat is empty, since Interact fills that seat
        /// first.
        /// </summary>
        public string Prompt => _riders[0] == null ? "Drive" : "Ride";

        /// <summary>
        /// Rejects unknown characters, characters not standing, characters already in a vehicle,
        /// and anyone who left this car less than ReentryDelay ago. For example, with a delay of
        /// 1.5 and an exit at 10.0, an attempt at 11.0 fails and one at 11.6 succeeds.
        /// </summary>
        public bool Interact(int characterId, MatchSimulation match)
        {
            if (!match.TryGet(characterId, out SimCharacter character) || !character.IsStanding || character.Vehicle != null)
            {
                return false;
            }

            var now = match.Clock.Time;
            if (_leftAt.TryGetValue(characterId, out var left) && (now - left) < _settings.ReentryDelay)
            {
                return false;
            }

            // The driver's seat is filled first. Otherwise the rider takes the lowest free
            // passenger seat.
            var free = _riders[0] == null ? 0 : FreeSeat();
            if (free < 0)
            {
                return false;
            }

            _riders[free] = character;
            character.Board(this);
            SeatChanged?.Invoke(character, free);
            return true;
        }

        #endregion

        #region IDamageableObject

        /// <summary>
        /// Ignored once wrecked, so Wreck runs only once. Explosion damage is scaled before
        /// rounding: 40 explosive damage with a multiplier of 1.5 removes 60 health.
        /// </summary>
        public void TakeDamage(in DamageRequest request)
        {
            if (Wrecked || request.Amount <= 0)
            {
                return;
            }

            var amount = request.Amount * (request.Type == DamageType.Explosion ? _settings.ExplosionMultiplier : 1f);
            Health = Mathf.Max(0, Health - Mathf.RoundToInt(amount));
            // Every accepted hit overwrites the credit. Crash and the fall-out-of-world check pass
            // no instigator, so they set it to 0.
            _lastInstigator = request.InstigatorId;
            _lastWeapon = request.WeaponId;

            if (Health <= 0)
            {
                Wreck();
            }
        }

        /// <summary>
        /// Ejects all riders and stops being damageable. On a match, it damages each living
        /// character within WreckRadius that static geometry does not block, then publishes the
        /// explosion event.
        /// </summary>
        private void Wreck()
        {
            Health = 0;

            var now = _match != null && _match.Clock != null ? _match.Clock.Time : 0.0;
            for (var seat = 0; seat < _riders.Length; seat++)
            {
                Eject(seat, now);
            }

            _match?.UnregisterObject(this);

            var core = transform.TransformPoint(_body.center);
            if (_match != null)
            {
                var living = _match.Hittables;
                for (var index = 0; index < living.Count; index++)
                {
                    if (!(living[index] is SimCharacter character) || !character.IsAlive)
                    {
                        continue;
                    }

                    var point = character.BlastPoint;
                    var distance = Vector3.Distance(core, point);
                    if (distance > _settings.WreckRadius || Physics.Linecast(core, point, GameLayers.StaticMask, QueryTriggerInteraction.Ignore))
                    {
                        continue;
                    }

                    // Damage falls linearly from 100% at the core to 40% at the edge. For example,
                    // WreckDamage 100, a radius of 8 and a distance of 4 give a falloff of 0.7 and
                    // 70 damage.
                    var falloff = 1f - (0.6f * (distance / _settings.WreckRadius));
                    var damage = new DamageRequest
                    {
                        TargetId = character.EntityId,
                        InstigatorId = _lastInstigator,
                        WeaponId = _lastWeapon,
                        Amount = Mathf.RoundToInt(_settings.WreckDamage * falloff),
                        Type = DamageType.Explosion,
                        Zone = HitZone.Body,
                        Point = point,
                        Direction = (point - core).normalized
                    };
                    _match.ApplyDamage(ref damage);
                }

                var explosion = new ExplosionEvent(_lastInstigator, _lastWeapon, core, _settings.WreckRadius, false);
                _match.PublishExplosion(ref explosion);
            }

            // The wreck keeps 30% of its speed and rolls on with no throttle.
            _speed *= 0.3f;
            Throttle = 0f;
            Destroyed?.Invoke();
        }

        #endregion

        #region Simulation

        /// <summary>
        /// Puppet cars are moved by host state instead. Without a driver, a default command means
        /// no input, so the car brakes by coasting.
        /// </summary>
        public void TickMovement(in TickContext context)
        {
            if (Puppet)
            {
                return;
            }

            var driver = _riders[0];
            Step(in context, driver != null ? driver.CommandBefore(context.Tick) : default);
        }

        /// <summary>
        /// Runs one tick from a committed driver command, for reconciliation. Crashes met during the
        /// replay are not applied again.
        /// </summary>
        public void Replay(in TickContext context, in CharacterCommand driverCommand)
        {
            _replaying = true;
            try
            {
                Step(in context, in driverCommand);
            }
            finally
            {
                // The flag is reset even if Step throws, so later live crashes still apply.
                _replaying = false;
            }
        }

        /// <summary>
        /// Runs in this order: drop lost riders, rest check, input, water and fuel cutoff, drive or
        /// air steering, wall sweep, run-over, vertical settle, transform update, velocity, fuel,
        /// fall check, rider placement and refiling.
        /// </summary>
        private void Step(in TickContext context, in CharacterCommand command)
        {
            _used = command;
            var delta = context.DeltaTime;
            // Simulated time from the tick count. For example, tick 600 at 1/60 s gives 10.0.
            // Exits and rams in Step are stamped with this time.
            var now = context.Tick * (double)delta;

            DropLostRiders(now);

            // At rest with the ground still under it: nothing to move.
            if (Resting && !GroundGone(context.Tick))
            {
                Throttle = 0f;
                _velocity = Vector3.zero;
                Refuel(context.DeltaTime);
                return;
            }

            var drive = 0f;
            var turn = 0f;
            var brake = false;
            var driver = _riders[0];
            if (driver != null && !Wrecked)
            {
                // Clamping keeps a diagonal stick within the unit circle. Holding Jump is the
                // handbrake.
                var input = Vector2.ClampMagnitude(command.Move, 1f);
                drive = input.y;
                turn = input.x;
                brake = command.IsHeld(CommandButtons.Jump);
            }

            Drowned = CheckWater();
            // An empty tank or deep water removes drive but leaves steering and braking.
            if (Fuel <= 0f || Drowned)
            {
                drive = 0f;
            }

            Throttle = drive;

            var position = transform.position;
            if (_grounded)
            {
                Drive(drive, turn, brake, delta);
            }
            else
            {
                // In the air the wheels have nothing to say about heading.
                _steer = Mathf.MoveTowards(_steer, 0f, _settings.SteerRate * delta);
            }

            var flatRotation = Quaternion.Euler(0f, _yaw, 0f);
            // On the ground only the horizontal part of slope travel is used: speed 10 on a 30°
            // slope moves 8.66 flat. In the air, last tick's horizontal velocity carries on.
            var forward = _grounded
                ? flatRotation * Vector3.forward * (_speed * Mathf.Cos(_pitch * Mathf.Deg2Rad))
                : MathUtil.Flat(_velocity);

            // Walls are resolved first, then characters against the resulting position, and then
            // the vertical settle sets the height.
            var moved = MoveHorizontally(position, forward * delta, flatRotation);
            moved = RunOver(position, moved, flatRotation, context.Match, now);
            moved = MoveVertically(moved, flatRotation, delta);

            transform.SetPositionAndRotation(moved, Quaternion.Euler(-_pitch, _yaw, _roll));
            // Syncing pushes the moved collider into physics at once, so later queries this tick
            // see the new position.
            Physics.SyncTransforms();

            // Taken from real displacement, so a wall stop shows as lost velocity. While airborne,
            // y is replaced by the vertical speed.
            _velocity = (moved - position) / delta;
            if (!_grounded)
            {
                _velocity.y = _verticalSpeed;
            }

            if (drive != 0f && !Wrecked)
            {
                // Burns fuel in proportion to throttle. For example, full throttle with
                // FuelPerSecond 0.5 at 1/60 s burns about 0.0083.
                Fuel = Mathf.Max(0f, Fuel - (Mathf.Abs(drive) * _settings.FuelPerSecond * delta));
            }

            Refuel(delta);

            // A car below y -60 is given damage equal to its Health, only where the match has
            // authority.
            if (!Wrecked && moved.y < -60f && context.Match.HasAuthority)
            {
                TakeDamage(new DamageRequest { Amount = Health, Type = DamageType.Fall });
            }

            // Riders are placed after the move so they sit at the new seat positions.
            PlaceRiders();
            context.Match.Refile(this);
        }

        // Checked only once every GroundCheckTicks ticks, staggered by the car's id.
        private bool GroundGone(long tick)
        {
            if ((tick + EntityId) % GroundCheckTicks != 0)
            {
                return false;
            }

            var position = transform.position;
            return !SampleGround(position, Quaternion.Euler(0f, _yaw, 0f), out var ground, out _, out _) || ground < position.y - 0.25f;
        }

        // Stationary, on the ground and without riders.
        public bool Resting
        {
            get
            {
                if (!_grounded || Mathf.Abs(_speed) > 0.01f || Mathf.Abs(_verticalSpeed) > 0.01f)
                {
                    return false;
                }

                foreach (var rider in _riders)
                {
                    if (rider != null)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        // Clears seats whose rider is gone or no longer seated in this car.
        private void DropLostRiders(double now)
        {
            for (var seat = 0; seat < _riders.Length; seat++)
            {
                var rider = _riders[seat];
                // The cast tests for a true null. The next check uses Unity's overloaded
                // comparison, which is false for a destroyed object, so a destroyed rider's seat
                // is freed without touching it.
                if ((object)rider == null)
                {
                    continue;
                }

                if (rider == false)
                {
                    _riders[seat] = null;
                    continue;
                }

                // Host-driven puppet riders are kept while active and on this car, whatever mode
                // their motor reports.
                if (rider.Puppet && rider.isActiveAndEnabled && rider.Vehicle == this)
                {
                    continue;
                }

                // A rider who is disabled, who boarded something else, or who is no longer seated
                // is dropped without an exit push.
                if (!rider.isActiveAndEnabled || rider.Vehicle != this || rider.Motor.Mode != MoveMode.Seated)
                {
                    _riders[seat] = null;
                    if (rider.Vehicle == this)
                    {
                        // A rider this car has dropped should not still think they are on it.
                        rider.LeaveVehicle();
                    }

                    SeatChanged?.Invoke(rider, -1);
                }
                else if (!rider.IsStanding)
                {
                    // A rider who is down is put out of the seat.
                    Eject(seat, now);
                }
            }
        }

        private void PlaceRiders()
        {
            for (var seat = 0; seat < _riders.Length; seat++)
            {
                if (_riders[seat] != null)
                {
                    _riders[seat].Motor.Ride(SeatWorld(seat), _yaw, _velocity);
                }
            }
        }

        /// <summary>
        /// Throttle has a 0.05 dead zone. Pushing against the current roll faster than 0.3 brakes
        /// first. Forward pull tapers linearly to zero at MaxSpeed: Acceleration 10, MaxSpeed 20
        /// and speed 15 at full throttle give a pull of 2.5. Reverse uses 60% of Acceleration and
        /// tapers to zero at -MaxReverse. No pull is applied once the slope reaches MaxClimb in the
        /// direction of travel.
        /// </summary>
        private void Drive(float throttle, float steer, bool handbrake, float dt)
        {
            var settings = _settings;
            var slope = _pitch;

            if (handbrake)
            {
                _speed = Mathf.MoveTowards(_speed, 0f, settings.Braking * dt);
            }
            else if (throttle > 0.05f)
            {
                if (_speed < -0.3f)
                {
                    // Pushing against the way it is rolling stops it first.
                    _speed = Mathf.MoveTowards(_speed, 0f, settings.Braking * throttle * dt);
                }
                else if (slope < settings.MaxClimb)
                {
                    var pull = settings.Acceleration * throttle;
                    pull *= Mathf.Clamp01(1f - (_speed / settings.MaxSpeed));
                    _speed += pull * dt;
                }
            }
            else if (throttle < -0.05f)
            {
                if (_speed > 0.3f)
                {
                    _speed = Mathf.MoveTowards(_speed, 0f, settings.Braking * -throttle * dt);
                }
                else if (-slope < settings.MaxClimb)
                {
                    var pull = settings.Acceleration * 0.6f * -throttle;
                    pull *= Mathf.Clamp01(1f + (_speed / settings.MaxReverse));
                    _speed -= pull * dt;
                }
            }
            else
            {
                // Coasting drag, raised to 8 while drowned.
                var drag = Drowned ? 8f : settings.Coasting;
                _speed = Mathf.MoveTowards(_speed, 0f, drag * dt);
            }

            // A car held still on a slope does not creep back down it.
            if (throttle == 0f && Mathf.Abs(_speed) < 0.5f && Mathf.Abs(slope) < 25f)
            {
                _speed = 0f;
            }
            else
            {
                // Gravity along the slope. A nose-up pitch slows forward speed; a 10° slope
                // removes about 1.70 per second.
                _speed -= 9.81f * Mathf.Sin(slope * Mathf.Deg2Rad) * dt;
            }

            // The clamp leaves room above the driven limits, up to 125% forward and 150% reverse,
            // for speed gained downhill.
            _speed = Mathf.Clamp(_speed, -_settings.MaxReverse * 1.5f, _settings.MaxSpeed * 1.25f);

            var fullLock = settings.LockAt(_speed);
            _steer = Mathf.MoveTowards(_steer, steer * fullLock, settings.SteerRate * dt);

            // Bicycle-model turn rate, speed over wheelbase times tan of the steer angle. Speed
            // 10, wheelbase 2.5 and 20° give about 1.46 rad/s, or roughly 83°/s. Reversing turns
            // the other way.
            var yawRate = (_speed / settings.Wheelbase) * Mathf.Tan(_steer * Mathf.Deg2Rad);
            _yaw = Mathf.Repeat(_yaw + (yawRate * Mathf.Rad2Deg * dt), 360f);
        }

        /// <summary>
        /// Sweeps a box from StepHeight up to the body's top, so anything lower than StepHeight
        /// passes under it and is left to the vertical settle. It makes up to two passes: stop 0.05
        /// short of the nearest wall, then slide the remainder along it. Leftover motion after both
        /// passes is dropped.
        /// </summary>
        private Vector3 MoveHorizontally(Vector3 position, Vector3 move, Quaternion flatRotation)
        {
            var settings = _settings;
            var bodyThickness = settings.BodyClearance + settings.BodySize.y;
            var step = settings.StepHeight;

            // With clearance 0.4, height 1.2 and step 0.5, the thickness is 1.6, and the box spans
            // 0.5 to 1.6 above the car's origin.
            var halfExtents = new Vector3(settings.BodySize.x * 0.5f, (bodyThickness - step) * 0.5f, settings.BodySize.z * 0.5f);
            var rotation = _grounded ? Quaternion.Euler(-_pitch, _yaw, _roll) : flatRotation;

            for (var pass = 0; pass < 2 && move.sqrMagnitude > 0.00000001f; pass++)
            {
                var start = position + (rotation * Vector3.up * ((bodyThickness + step) * 0.5f));
                var distance = move.magnitude;
                var direction = move / distance;

                var count = Physics.BoxCastNonAlloc(start, halfExtents, direction, _hits, rotation, distance + 0.05f, GameLayers.EnvironmentMask, QueryTriggerInteraction.Ignore);

                var nearest = -1;
                for (var index = 0; index < count; index++)
                {
                    var hit = _hits[index];
                    if (hit.collider == _body)
                    {
                        continue;
                    }

                    // Near-flat ground, and overlaps already present at the start of the cast, are not walls.
                    if (hit.normal.y > 0.6f || (hit.distance <= 0f && hit.point == Vector3.zero))
                    {
                        continue;
                    }

                    if (nearest < 0 || hit.distance < _hits[nearest].distance)
                    {
                        nearest = index;
                    }
                }

                if (nearest < 0)
                {
                    return position + move;
                }

                var wall = _hits[nearest];
                var travel = Mathf.Max(0f, wall.distance - 0.05f);
                position += direction * travel;

                var normal = MathUtil.Flat(wall.normal).normalized;
                // Impact is measured from the previous tick's velocity into the wall. For example,
                // 15 into the wall with CrashSpeed 10 and CrashDamage 4 gives 20 damage.
                var into = Vector3.Dot(_velocity, -normal);
                if (into > settings.CrashSpeed)
                {
                    Crash(Mathf.RoundToInt((into - settings.CrashSpeed) * settings.CrashDamage), into);
                }

                var facing = Vector3.Dot(direction, -normal);
                // A near head-on hit (facing above 0.7, within about 45°) bounces back at 15% of
                // speed. A glancing hit keeps 1 - 0.6 × facing, so facing 0.5 keeps 70%.
                _speed = facing > 0.7f ? -_speed * 0.15f : _speed * (1f - (0.6f * facing));

                // The unspent remainder is projected onto the wall's plane and kept flat for the
                // second pass.
                move = Vector3.ProjectOnPlane(move - (direction * travel), normal);
                move.y = 0f;
            }

            return position;
        }

        /// <summary>
        /// Checks a box slightly taller and longer than the body at the new position. Characters
        /// that are dead, riding a vehicle or seated here are ignored.
        /// </summary>
        private Vector3 RunOver(Vector3 start, Vector3 position, Quaternion flatRotation, MatchSimulation match, double now)
        {
            var settings = _settings;
            var half = new Vector3(settings.BodySize.x * 0.5f, (settings.BodySize.y * 0.5f) + 0.2f, (settings.BodySize.z * 0.5f) + 0.1f);
            var centre = position + (Vector3.up * (settings.BodyClearance + (settings.BodySize.y * 0.5f)));

            var count = Physics.OverlapBoxNonAlloc(centre, half, _overlaps, flatRotation, 1 << GameLayers.Character, QueryTriggerInteraction.Ignore);
            for (var index = 0; index < count; index++)
            {
                if (!_overlaps[index].TryGetComponent(out SimCharacter other) || !other.IsAlive || other.Vehicle != null || SeatOf(other) >= 0)
                {
                    continue;
                }

                // Above the body: not in the car's way.
                if (other.Position.y > position.y + settings.BodyClearance + (settings.BodySize.y * 0.6f))
                {
                    continue;
                }

                var ahead = flatRotation * Vector3.forward;
                if (Vector3.Dot(other.Position - position, ahead) * Mathf.Sign(_speed) < 0f)
                {
                    // Behind the car's direction of travel.
                    continue;
                }

                var speed = Mathf.Abs(_speed);
                // Returning the start position undoes this tick's horizontal move.
                if (speed < settings.RamSpeed)
                {
                    // Nudging it, not driving into it: the car stops rather than pushing it along.
                    _speed = 0f;
                    return start;
                }

                // The ram is skipped only when the stored time is earlier than now and less than a
                // second ago. When now is not later, as when an earlier tick is stepped again, the
                // ram goes ahead and overwrites the stored time.
                if (_rammedAt.TryGetValue(other.EntityId, out var last) && now > last && (now - last) < 1.0)
                {
                    continue;
                }

                _rammedAt[other.EntityId] = now;

                var push = ahead * Mathf.Sign(_speed);
                var side = MathUtil.Flat(other.Position - position);
                var outward = side.normalized;
                if (match.DamageEnabled && match.HasAuthority)
                {
                    // The knock points between the travel direction and straight out from the car,
                    // at 70% of the car's speed plus 6 upward.
                    other.Motor.Knock(((push + outward).normalized * speed * 0.7f) + (Vector3.up * 6f));
                }

                var damage = new DamageRequest
                {
                    TargetId = other.EntityId,
                    InstigatorId = Driver != null ? Driver.EntityId : 0,
                    Amount = Mathf.RoundToInt(speed * settings.RamDamage),
                    Type = DamageType.Vehicle,
                    Zone = HitZone.Body,
                    Point = other.Position + Vector3.up,
                    Direction = push
                };
                match.ApplyDamage(ref damage);

                // Each character hit costs the car 20% of its speed.
                _speed *= 0.8f;
            }

            return position;
        }

        /// <summary>
        /// While grounded, the car sticks to any ground not lower than a reach that grows with
        /// speed: at speed 20 and 1/60 s the reach is 0.25 + 0.25 = 0.5. Higher ground is snapped
        /// up onto. Pitch and roll ease toward the ground at 150°/s.
        /// </summary>
        private Vector3 MoveVertically(Vector3 position, Quaternion flatRotation, float dt)
        {
            var hadGround = SampleGround(position, flatRotation, out var groundY, out var pitch, out var roll);

            if (_grounded)
            {
                // Only given up on once there is real distance to fall.
                var reach = 0.25f + (Mathf.Abs(_speed) * dt * 0.75f);

                if (hadGround && groundY >= position.y - reach)
                {
                    position.y = groundY;
                    _verticalSpeed = 0f;
                    _pitch = Mathf.MoveTowardsAngle(_pitch, pitch, 150f * dt);
                    _roll = Mathf.MoveTowardsAngle(_roll, roll, 150f * dt);
                    return position;
                }

                _grounded = false;

                // Leaving an edge carries its slope out as vertical speed.
                _verticalSpeed = _speed * Mathf.Sin(_pitch * Mathf.Deg2Rad);
            }

            // Vertical speed is capped at -60.
            _verticalSpeed = Mathf.Max(_verticalSpeed - (_settings.Gravity * dt), -60f);
            position.y += _verticalSpeed * dt;

            // In the air the body carries nose up while rising and nose down while falling.
            _pitch = Mathf.MoveTowardsAngle(_pitch, Mathf.Clamp(_verticalSpeed * 1.2f, -25f, 20f), 30f * dt);
            _roll = Mathf.MoveTowardsAngle(_roll, 0f, 30f * dt);

            if (hadGround && position.y <= groundY)
            {
                // Landing faster than 14 downward crashes for (drop - 14) × 10 damage. A drop of
                // 20 gives 60 damage.
                if (_verticalSpeed < -14f)
                {
                    var drop = -_verticalSpeed;
                    Crash(Mathf.RoundToInt((drop - 14f) * 10f), drop);
                }

                position.y = groundY;
                _grounded = true;
                _verticalSpeed = 0f;
                _pitch = pitch;
                _roll = roll;
            }

            return position;
        }

        /// <summary>
        /// Probes the ground under the four wheel corners. Returns false if no probe hits. Height
        /// is the mean of the four. Pitch comes from front against rear over the wheelbase, and
        /// roll from right against left over the track.
        /// </summary>
        private bool SampleGround(Vector3 position, Quaternion flatRotation, out float groundY, out float pitch, out float roll)
        {
            var settings = _settings;
            var front = settings.Wheelbase * 0.5f;
            var reach = settings.StepHeight + 1.2f;
            var heights = new[]
            {
                // Front pair first, left before right.
                Probe(position, flatRotation, -settings.HalfTrack, front, reach),
                Probe(position, flatRotation, settings.HalfTrack, front, reach),
                Probe(position, flatRotation, -settings.HalfTrack, -front, reach),
                Probe(position, flatRotation, settings.HalfTrack, -front, reach)
            };

            var low = Mathf.Min(Mathf.Min(heights[0], heights[1]), Mathf.Min(heights[2], heights[3]));
            var high = Mathf.Max(Mathf.Max(heights[0], heights[1]), Mathf.Max(heights[2], heights[3]));
            if (float.IsNegativeInfinity(high))
            {
                groundY = pitch = roll = 0f;
                return false;
            }

            if (float.IsNegativeInfinity(low))
            {
                // One wheel off the edge pivots the car rather than leaving it low all the way round.
                var edge = high - 0.6f;
                for (var index = 0; index < heights.Length; index++)
                {
                    if (float.IsNegativeInfinity(heights[index]))
                    {
                        heights[index] = edge;
                    }
                }
            }

            groundY = (heights[0] + heights[1] + heights[2] + heights[3]) / 4f;
            // Front wheels 1.0 higher than rear on a 2.5 wheelbase give atan2(2, 5), about 21.8°
            // nose up.
            pitch = Mathf.Atan2(heights[0] + heights[1] - (heights[2] + heights[3]), 2f * settings.Wheelbase) * Mathf.Rad2Deg;
            roll = Mathf.Atan2(heights[1] + heights[3] - (heights[0] + heights[2]), 4f * settings.HalfTrack) * Mathf.Rad2Deg;
            return true;
        }

        /// <summary>
        /// Casts down from reach above the raised wheel point to reach below it. Returns the
        /// highest hit with a normal y of at least 0.3, or negative infinity when none qualifies.
        /// </summary>
        private float Probe(Vector3 position, Quaternion flatRotation, float x, float z, float reach)
        {
            // The ray is raised by the body's current slope, capped, so it still reaches the ground under
            // each wheel on a slope or a bank.
            var pitch = _grounded ? Mathf.Clamp(_pitch, -50f, 50f) : 0f;
            var roll = _grounded ? Mathf.Clamp(_roll, -50f, 50f) : 0f;
            var raise = (z * Mathf.Tan(pitch * Mathf.Deg2Rad)) + (x * Mathf.Tan(roll * Mathf.Deg2Rad));

            var origin = position + (flatRotation * new Vector3(x, 0f, z)) + (Vector3.up * (raise + reach));
            var count = Physics.RaycastNonAlloc(origin, Vector3.down, _hits, reach * 2f, GameLayers.StaticMask, QueryTriggerInteraction.Ignore);

            // Steep surfaces are walls, not ground.
            var best = float.NegativeInfinity;
            for (var index = 0; index < count; index++)
            {
                if (_hits[index].normal.y >= 0.3f)
                {
                    best = Mathf.Max(best, _hits[index].point.y);
                }
            }

            return best;
        }

        /// <summary>
        /// Finds water triggers touching a 0.3-radius sphere near the origin and takes the highest
        /// top as the surface. With no water the surface stays at negative infinity, so the result
        /// is false.
        /// </summary>
        private bool CheckWater()
        {
            var position = transform.position;
            var count = Physics.OverlapSphereNonAlloc(position + (Vector3.up * 0.3f), 0.3f, _overlaps, GameLayers.WaterMask, QueryTriggerInteraction.Collide);

            var surface = float.NegativeInfinity;
            for (var index = 0; index < count; index++)
            {
                if (_overlaps[index].bounds.max.y > surface)
                {
                    surface = _overlaps[index].bounds.max.y;
                }
            }

            return (surface - position.y) > _settings.WadeDepth;
        }

        /// <summary>
        /// Refuels only a car that is intact, not full, slower than 1 and within RefuelRange of a
        /// station.
        /// </summary>
        private void Refuel(float dt)
        {
            if (Wrecked || Fuel >= _settings.Fuel || Mathf.Abs(_speed) > 1f)
            {
                return;
            }

            if (FuelStation.Near(transform.position, _settings.RefuelRange))
            {
                Fuel = Mathf.Min(_settings.Fuel, Fuel + (_settings.RefuelRate * dt));
            }
        }

        #endregion

        #region Presentation

        /// <summary>
        /// Called after each tick, so Previous and Current always bracket the latest step.
        /// </summary>
        public void EndTick(in TickContext context)
        {
            Previous = Current;
            Current = TakePose();
        }

        /// <summary>
        /// Alpha 0 gives Previous and 1 gives Current.
        /// </summary>
        public Pose Interpolated(float alpha) => new Pose
        {
            Position = Vector3.Lerp(Previous.Position, Current.Position, alpha),
            Rotation = Quaternion.Slerp(Previous.Rotation, Current.Rotation, alpha),
            Speed = Mathf.Lerp(Previous.Speed, Current.Speed, alpha),
            Steer = Mathf.Lerp(Previous.Steer, Current.Steer, alpha)
        };

        #endregion

        /// <summary>
        /// Damage is applied only with authority or without a match, but the event is raised on
        /// every machine outside replay.
        /// </summary>
        private void Crash(int damage, float impact)
        {
            // A crash met again during a replay is not applied again.
            if (_replaying)
            {
                return;
            }

            if (_match == null || _match.HasAuthority)
            {
                TakeDamage(new DamageRequest { Amount = damage, Type = DamageType.Fall });
            }

            Crashed?.Invoke(impact);
        }

        /// <summary>Places the car at rest on whatever ground is under that point and facing that way.</summary>
        public void Place(Vector3 position, float yaw)
        {
            _yaw = yaw;
            _speed = _verticalSpeed = _steer = 0f;

            var rotation = Quaternion.Euler(0f, yaw, 0f);
            // Without ground under the point, the given height and the old pitch and roll are
            // kept, and the car is still marked grounded.
            if (SampleGround(position, rotation, out var groundY, out var pitch, out var roll))
            {
                position.y = groundY;
                _pitch = pitch;
                _roll = roll;
            }

            _grounded = true;
            transform.SetPositionAndRotation(position, Quaternion.Euler(-_pitch, _yaw, _roll));
            Physics.SyncTransforms();

            _velocity = Vector3.zero;
            Previous = Current = TakePose();
        }

        /// <summary>
        /// Clamped between empty and the configured capacity.
        /// </summary>
        public void SetFuel(float fuel) => Fuel = Mathf.Clamp(fuel, 0f, _settings.Fuel);

        #region Puppet

        /// <summary>
        /// While set, TickMovement does nothing, and state arrives through Restore or ShowState.
        /// </summary>
        public bool Puppet { get; set; }

        public float VerticalSpeed => _verticalSpeed;

        public SimState Capture() => new SimState
        {
            Position = transform.position,
            Yaw = _yaw,
            Pitch = _pitch,
            Roll = _roll,
            Speed = _speed,
            Steer = _steer,
            VerticalSpeed = _verticalSpeed,
            Grounded = _grounded,
            Velocity = _velocity
        };

        /// <summary>
        /// Rebuilds driving state from a pose. DeltaAngle maps Euler angles into -180 to 180, so an
        /// Euler x of 350 becomes a pitch of 10 nose up. Grounded velocity is rebuilt from heading
        /// and speed, and airborne velocity from the given flat velocity plus vertical speed.
        /// </summary>
        public static SimState StateFrom(in Pose pose, float verticalSpeed, bool grounded, Vector3 flatVelocity)
        {
            Vector3 angles = pose.Rotation.eulerAngles;
            var yaw = angles.y;

            var velocity = grounded
                ? Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * pose.Speed
                : new Vector3(flatVelocity.x, 0f, flatVelocity.z);

            return new SimState
            {
                Position = pose.Position,
                Yaw = yaw,
                Pitch = -Mathf.DeltaAngle(0f, angles.x),
                Roll = Mathf.DeltaAngle(0f, angles.z),
                Speed = pose.Speed,
                Steer = pose.Steer,
                VerticalSpeed = grounded ? 0f : verticalSpeed,
                Grounded = grounded,
                Velocity = velocity + (Vector3.up * (grounded ? 0f : verticalSpeed))
            };
        }

        /// <summary>
        /// Leaves Previous and Current untouched. SettlePose resets them when no blend across the
        /// jump is wanted.
        /// </summary>
        public void Restore(in SimState state)
        {
            _yaw = state.Yaw;
            _pitch = state.Pitch;
            _roll = state.Roll;
            _speed = state.Speed;
            _steer = state.Steer;
            _verticalSpeed = state.VerticalSpeed;
            _grounded = state.Grounded;
            _velocity = state.Velocity;

            transform.SetPositionAndRotation(state.Position, Quaternion.Euler(-_pitch, _yaw, _roll));
            Physics.SyncTransforms();

            // Riders are moved with the car and the match is told of the new position.
            PlaceRiders();
            _match?.Refile(this);
        }

        public void SettlePose() => Previous = Current = TakePose();

        /// <summary>Sets how the car looks for a tick the host settled it, without changing what it is.</summary>
        public void ShowState(in Pose pose, float throttle, int health, float fuel, bool grounded, bool drowned)
        {
            transform.SetPositionAndRotation(pose.Position, pose.Rotation);

            Vector3 angles = pose.Rotation.eulerAngles;
            _yaw = angles.y;
            _pitch = -Mathf.DeltaAngle(0f, angles.x);
            _roll = Mathf.DeltaAngle(0f, angles.z);
            _speed = pose.Speed;
            _steer = pose.Steer;
            _grounded = grounded;
            Throttle = throttle;
            // Velocity is approximated from heading and speed, with no vertical part.
            _velocity = Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward * _speed;

            ShowCondition(health, fuel, drowned);
        }

        /// <summary>The change to how the car drives and looks, without moving it.</summary>
        public void ShowCondition(int health, float fuel, bool drowned)
        {
            Drowned = drowned;
            Fuel = fuel;

            // Matches Wreck's ejection, unregistering and event, but with no blast and no speed
            // cut. Once wrecked, Health is not raised again.
            if (health <= 0 && !Wrecked)
            {
                Health = 0;
                for (var seat = 0; seat < _riders.Length; seat++)
                {
                    Eject(seat, _match != null && _match.Clock != null ? _match.Clock.Time : 0.0);
                }

                _match?.UnregisterObject(this);
                Destroyed?.Invoke();
            }
            else if (!Wrecked)
            {
                Health = health;
            }

            _match?.Refile(this);
        }

        /// <summary>Puts someone in a seat the host says they are in.</summary>
        public void ShowBoard(SimCharacter character, int seat)
        {
            if (seat < 0 || seat >= _riders.Length || character == null || SeatOf(character) == seat)
            {
                return;
            }

            if (_riders[seat] != null && _riders[seat] != character)
            {
                // A different occupant is removed from the seat without an exit push or event.
                _riders[seat] = null;
            }

            // Moving a character from one seat to another frees the old seat.
            var previous = SeatOf(character);
            if (previous >= 0)
            {
                _riders[previous] = null;
            }

            _riders[seat] = character;
            character.Board(this);
            SeatChanged?.Invoke(character, seat);
        }

        public void ShowLeave(SimCharacter character)
        {
            // Does nothing for a character not seated here.
            var seat = SeatOf(character);
            if (seat >= 0)
            {
                Eject(seat, _match != null && _match.Clock != null ? _match.Clock.Time : 0.0);
            }
        }

        #endregion

        /// <summary>Full driving state at a fixed tick, for snapshots and rewinding.</summary>
        public struct SimState
        {
            public UnityEngine.Vector3 Position;
            public float Yaw;
            public float Pitch;
            public float Roll;
            public float Speed;
            public float Steer;
            public float VerticalSpeed;
            public bool Grounded;
            public UnityEngine.Vector3 Velocity;
        }

        /// <summary>
        /// What interpolation and snapshots carry. Vertical speed and grounding are passed to
        /// StateFrom separately.
        /// </summary>
        public struct Pose
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public float Speed;
            public float Steer;
        }
    }
}
