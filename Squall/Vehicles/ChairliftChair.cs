/*
 * Moves one chair along a looped cable and carries riders fixed to its seats. The chair's pose is
 * worked out from match time alone: the lift turns the chair's starting offset plus time × speed
 * into a distance and samples the loop there, so the pose can be rebuilt for any tick. Each tick,
 * TickMovement first drops riders who are no longer attached, then places the chair and refiles it
 * as an interactable. Carry, per rider, either holds them to their seat or puts them off on a jump
 * or interact press, when they go down, or when the chair crosses an unload distance. Interact
 * boards a character into the nearest free seat, and ShowBoard and ShowLeave mirror changes made
 * elsewhere. _riders (one slot per seat) and _leftAt (leave times per character, for the reentry
 * delay) are the state these paths share.
 */
using System;
using System.Collections.Generic;
using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Vehicles
{
    /// <summary>
    /// One chair of a ski lift: rides the cable, takes up to two riders, and puts
    /// them off at a station's deck.
    /// </summary>
    /// <remarks>
    /// Riders are pinned to the seats and carried along the cable at the cable's speed.
    /// </remarks>
    public sealed class ChairliftChair : MonoBehaviour, ISimEntity, IRideable, IInteractable
    {
        /// <summary>
        /// OnEnable logs an error and skips registering when this is missing.
        /// </summary>
        [SerializeField]
        private Chairlift _lift;
        /// <summary>
        /// The lift wraps offset + time × speed into its loop length. For example, offset 10 with
        /// speed 4 puts the chair 30 m along at time 5 s.
        /// </summary>
        [SerializeField, Tooltip("This chair's place on the loop at match time 0 (m).")]
        private float _offset;
        /// <summary>
        /// These are local to the grip and are turned by yaw only. Their count sets capacity,
        /// because Awake sizes _riders from it.
        /// </summary>
        [SerializeField, Tooltip("Where each rider's feet go, from the grip, facing the direction of travel.")]
        private Vector3[] _seats = { new(-0.62f, -3.06f, 0.15f), new(-0.02f, -3.06f, 0.15f) };
        [SerializeField, Tooltip("After getting off, the same character cannot get back on this chair for this long (s).")]
        private float _reentryDelay = 1.5f;

        /// <summary>
        /// The index is the seat, and null means the seat is free.
        /// </summary>
        private SimCharacter[] _riders;
        private MatchSimulation _match;
        /// <summary>
        /// The grip and yaw are cached by Place at the last tick. Position and Interact read them,
        /// while Carry and SeatPosition recompute the pose for the time they are given.
        /// </summary>
        private Vector3 _grip;
        private float _yaw;
        /// <summary>
        /// This follows the full cable direction, including its slope, normalized and scaled to the
        /// lift speed.
        /// </summary>
        private Vector3 _velocity;
        /// <summary>
        /// This maps a character's entity id to the match time they left. Interact refuses that
        /// character until _reentryDelay has passed.
        /// </summary>
        private readonly Dictionary<int, double> _leftAt = new();

        public int EntityId { get; private set; }
        public Chairlift Lift => _lift;
        public IReadOnlyList<Vector3> Seats => _seats;

        /// <summary>Someone boarded (the seat) or got off (-1).</summary>
        public event Action<SimCharacter, int> SeatChanged;

        /// <summary>
        /// _riders is sized only in Awake, so seats set here after Awake leave it at its earlier
        /// length.
        /// </summary>
        public void Configure(Chairlift lift, float offset, Vector3[] seats)
        {
            _lift = lift;
            _offset = offset;
            _seats = seats;
        }

        private void Awake() => _riders = new SimCharacter[_seats.Length];

        private void OnEnable()
        {
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            if (_match == null || _lift == null)
            {
                Debug.LogError(name + ": no MatchSimulation or chairlift.", this);
                return;
            }
            // Placing before Register means the grip, yaw and velocity hold real values before the
            // first tick reads them.
            Place(_match.Clock != null ? _match.Clock.Time : 0d);
            _match.Register((ISimEntity)this);
        }

        private void OnDisable()
        {
            if (_match == null) return;
            double time = _match.Clock != null ? _match.Clock.Time : 0d;
            // Each seat is emptied with no push at the current pose. Eject returns early on empty
            // seats.
            for (int seat = 0; seat < _riders.Length; seat++) Eject(seat, time, Vector3.zero);
            _match.Unregister((ISimEntity)this);
        }

        public void AssignId(int id) => EntityId = id;

        /// <summary>Where the chair's grip point and seat line are at a match time — the view reads this, so the body lands where the seats do.</summary>
        public void PoseAt(double time, out Vector3 grip, out float yaw)
        {
            _lift.Sample(_lift.DistanceAt(_offset, time), out grip, out Vector3 direction);
            // A yaw of 0 faces +z, and a direction of (1, 0, 0) gives 90°.
            yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        }

        private void Place(double time)
        {
            _lift.Sample(_lift.DistanceAt(_offset, time), out _grip, out Vector3 direction);
            _yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            _velocity = direction.normalized * _lift.Speed;
        }

        /// <summary>One rider's feet spot at a pose — the seat rotated with the chair.</summary>
        private Vector3 SeatWorld(int seat, Vector3 grip, float yaw) =>
            grip + Quaternion.Euler(0f, yaw, 0f) * _seats[seat];

        public int SeatOf(SimCharacter character)
        {
            for (int seat = 0; seat < _riders.Length; seat++)
                if (_riders[seat] == character) return seat;
            return -1;
        }

        private int FreeSeat()
        {
            for (int seat = 0; seat < _riders.Length; seat++)
                if (_riders[seat] == null) return seat;
            return -1;
        }

        // --- IRideable ---

        public MoveMode RideMode => MoveMode.Seated;
        /// <summary>
        /// This is the cable velocity from the last Place, not from the time passed to Carry.
        /// </summary>
        public Vector3 Velocity => _velocity;
        public float Yaw => _yaw;
        /// <summary>
        /// Boarding is never blocked by time here.
        /// </summary>
        public bool DoorsOpen(double time) => true;

        public Vector3 SeatPosition(SimCharacter rider, double time)
        {
            // A character with no seat gets seat 0's spot instead of an index of −1.
            int seat = Mathf.Max(0, SeatOf(rider));
            PoseAt(time, out Vector3 grip, out float yaw);
            return SeatWorld(seat, grip, yaw);
        }

        public bool Carry(SimCharacter rider, in CharacterCommand command, double time)
        {
            int seat = SeatOf(rider);
            if (seat < 0)
            {
                // The character is still set to ride this chair but holds no seat, so it is put
                // down where it stands and given no velocity.
                rider.Motor.LeaveSeat(rider.Position, _yaw, Vector3.zero, rider.IsAlive);
                return false;
            }
            PoseAt(time, out Vector3 grip, out float yaw);
            // Built from yaw alone, this velocity is horizontal. It leaves out the cable's slope,
            // which _velocity includes.
            Vector3 velocity = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * _lift.Speed;
            if (!rider.IsStanding)
            {
                Eject(seat, time, Vector3.zero);
                return false;
            }
            if (command.WasPressed(CommandButtons.Jump) || command.WasPressed(CommandButtons.Interact))
            {
                // Leaving by choice keeps the cable velocity and adds a 2 m/s upward hop.
                Eject(seat, time, velocity + Vector3.up * 2f);
                return false;
            }
            float tickDelta = _match != null && _match.Clock != null ? _match.Clock.TickDelta : (1f / 30f);
            // The chair's distance one tick ago is compared with its distance now, so the lift
            // checks only the stretch travelled this tick, wrap included. On a 500 m loop with an
            // unload point at 0, going from 499.9 to 0.03 matches through the wrapped branch, 0 ≤
            // 0.03.
            if (_lift.PassesUnload(_lift.DistanceAt(_offset, time - tickDelta), _lift.DistanceAt(_offset, time)))
            {
                Unload(seat, time, grip, yaw);
                return false;
            }
            rider.Motor.Ride(SeatWorld(seat, grip, yaw), yaw, velocity);
            return true;
        }

        /// <summary>Puts one rider ashore, a step forward of the seat, on whatever the raycast finds.</summary>
        private void Unload(int seat, double time, Vector3 grip, float yaw)
        {
            // The spot is 0.8 m ahead of the seat. The ray starts 1.5 m above it and reaches 3 m
            // down against static layers, ignoring triggers, so only ground within 1.5 m either
            // way counts. On a hit the rider is set 0.05 m above it; on a miss the seat height is
            // kept.
            SimCharacter rider = _riders[seat];
            Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Vector3 to = SeatWorld(seat, grip, yaw) + forward * 0.8f;
            if (Physics.Raycast(to + Vector3.up * 1.5f, Vector3.down,
                    out RaycastHit hit, 3f, GameLayers.StaticMask, QueryTriggerInteraction.Ignore))
                to.y = hit.point.y + 0.05f;
            // The seat is cleared and the leave time stored before LeaveSeat and LeaveVehicle run.
            _riders[seat] = null;
            _leftAt[rider.EntityId] = time;
            // The rider steps off moving forward at half the cable speed, so 2 m/s at the default
            // 4.
            rider.Motor.LeaveSeat(to, yaw, forward * _lift.Speed * 0.5f, rider.IsAlive);
            rider.LeaveVehicle();
            SeatChanged?.Invoke(rider, -1);
        }

        private void Eject(int seat, double time, Vector3 velocity)
        {
            // An empty seat does nothing, which lets OnDisable call this on every seat.
            SimCharacter rider = _riders[seat];
            if (rider == null) return;
            _riders[seat] = null;
            _leftAt[rider.EntityId] = time;
            PoseAt(time, out Vector3 grip, out float yaw);
            rider.Motor.LeaveSeat(SeatWorld(seat, grip, yaw), yaw, velocity, rider.IsAlive);
            rider.LeaveVehicle();
            SeatChanged?.Invoke(rider, -1);
        }

        // --- IInteractable: boarding ---

        public Vector3 Position => SeatWorld(0, _grip, _yaw)
            * 0.5f + SeatWorld(_seats.Length - 1, _grip, _yaw) * 0.5f;

        /// <summary>Is any seat free?</summary>
        public bool IsAvailable => FreeSeat() >= 0;

        public float HoldTime => 0f;

        public string Prompt => "Ride the chairlift";

        /// <summary>
        /// A character is refused if not found, down or already in a vehicle, then if still inside
        /// its reentry delay.
        /// </summary>
        public bool Interact(int characterId, MatchSimulation match)
        {
            if (!match.TryGet(characterId, out SimCharacter character)
                || !character.IsStanding || character.Vehicle != null)
                return false;
            double now = match.Clock.Time;
            if (_leftAt.TryGetValue(characterId, out double leftAt) && now - leftAt < _reentryDelay)
                return false;
            int seat = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < _riders.Length; i++)
            {
                float distance = Vector3.Distance(SeatWorld(i, _grip, _yaw), character.Position);
                // Occupied seats are skipped even when nearer, so the closest free seat wins.
                if (_riders[i] == null && distance < bestDistance) { bestDistance = distance; seat = i; }
            }
            if (seat < 0) return false;
            _riders[seat] = character;
            character.Board(this);
            SeatChanged?.Invoke(character, seat);
            return true;
        }

        /// <summary>Show-only: someone boarded on the authority's word.</summary>
        public void ShowBoard(SimCharacter character, int seat)
        {
            // Unlike Interact, there is no standing, vehicle or delay check here. Only a bad
            // index, a null character or the same seat already held is ignored.
            if (seat < 0 || seat >= _riders.Length || character == null || SeatOf(character) == seat) return;
            _riders[seat] = character;
            character.Board(this);
            SeatChanged?.Invoke(character, seat);
        }

        /// <summary>Show-only: someone got off on the authority's word.</summary>
        public void ShowLeave(SimCharacter character)
        {
            int seat = SeatOf(character);
            if (seat >= 0)
                Eject(seat, _match != null && _match.Clock != null ? _match.Clock.Time : 0d, Vector3.zero);
        }

        public void TickMovement(in TickContext context)
        {
            // Time comes from the tick count, not the clock: tick 300 at 1/30 s is 10 s. This
            // keeps the pose tied to the tick being simulated.
            double time = context.Tick * (double)context.DeltaTime;
            DropLostRiders(time);
            Place(time);
            // The chair is refiled after Place so lookups by position see where the chair now is.
            context.Match.Refile((IInteractable)this);
        }

        /// <summary>Forgets riders that were disabled or are no longer riding this chair; ejects any that are down.</summary>
        private void DropLostRiders(double now)
        {
            for (int seat = 0; seat < _riders.Length; seat++)
            {
                SimCharacter rider = _riders[seat];
                if (rider == null) continue;
                // A rider is gone if disabled, riding something else or no longer in seated
                // mode. Gone riders are only forgotten, not moved.
                bool gone = !rider.isActiveAndEnabled || rider.Vehicle != (IRideable)this
                    || rider.Motor.Mode != MoveMode.Seated;
                if (gone)
                {
                    _riders[seat] = null;
                    // The rider's vehicle is cleared only if it still points at this chair, so a
                    // ride the character has since taken elsewhere is left alone.
                    if (rider.Vehicle == (IRideable)this) rider.LeaveVehicle();
                    SeatChanged?.Invoke(rider, -1);
                }
                else if (!rider.IsStanding)
                    Eject(seat, now, Vector3.zero);
            }
        }
    }
}
