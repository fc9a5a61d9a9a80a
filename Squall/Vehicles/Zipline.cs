/*
 * Carries riders along a sagging cable between two anchors at a fixed speed, in either direction.
 * Each rider's place is a fraction Along (0 at the start anchor, 1 at the end) with a Direction of
 * +1 or −1, kept in _riders, with the matching characters in the parallel _riderCharacters list.
 * Board or ShowBoard adds a rider. Carry then advances them by speed × tick / Length each tick and
 * holds them HangDepth below the cable point, releasing them at the far end gap, on a jump or
 * interact press, or when they go down. TickMovement only prunes riders who are no longer
 * attached. Release records leave times in _leftAt for the reentry delay.
 */
using System.Collections.Generic;
using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Vehicles
{
    /// <summary>
    /// A cable along a slope: takes riders at either anchor and carries them along it
    /// at a fixed speed, each hanging below the line (<see cref="MoveMode.Hanging"/>
    /// pins them to the pulley). Riders can share the line; each picks their side.
    /// </summary>
    public sealed class Zipline : MonoBehaviour, ISimEntity, IRideable
    {
        [SerializeField, Tooltip("Where the cable is tied at the first anchor (world).")]
        private Vector3 _start;
        [SerializeField, Tooltip("Where the cable is tied at the second anchor (world).")]
        private Vector3 _end;
        /// <summary>
        /// CablePoint lowers the line by sag × 4t(1 − t). That is the full 5 m at t = 0.5, 3.75 m
        /// at t = 0.25, and 0 at the anchors.
        /// </summary>
        [SerializeField, Tooltip("How far the middle of the cable hangs below the straight line (m).")]
        private float _sag = 5f;
        /// <summary>
        /// Because Along is a fraction, a tick moves it by speed × tickDelta / Length. At 45 m/s,
        /// 1/30 s and 300 m that is 0.005, which is 1.5 m.
        /// </summary>
        [SerializeField, Tooltip("Speed along the cable (m/s), either way.")]
        private float _speed = 45f;
        [SerializeField]
        private ZiplineStation _startStation;
        [SerializeField]
        private ZiplineStation _endStation;
        [SerializeField, Tooltip("After letting go, the same character cannot grab this line again for this long (s).")]
        private float _reentryDelay = 1.5f;

        /// <summary>
        /// The rider hangs this far below the cable point, in metres.
        /// </summary>
        public const float HangDepth = 2.25f;
        /// <summary>
        /// Riders get on and off this many metres in from each anchor, and Board refuses lines
        /// shorter than three of these (4.5 m).
        /// </summary>
        public const float EndGap = 1.5f;

        /// <summary>
        /// This list and _riderCharacters share indices, so every add and remove changes both
        /// together.
        /// </summary>
        private readonly List<Rider> _riders = new List<Rider>();
        private readonly List<SimCharacter> _riderCharacters = new List<SimCharacter>();
        private readonly System.Collections.Generic.Dictionary<int, double> _leftAt =
            new System.Collections.Generic.Dictionary<int, double>();
        private MatchSimulation _match;
        /// <summary>
        /// This holds one value for the whole line, set by the latest boarding to face the far
        /// anchor, and Yaw returns it.
        /// </summary>
        private float _boardingYaw;

        public int EntityId { get; private set; }
        public Vector3 Start => _start;
        public Vector3 End => _end;
        public float Sag => _sag;
        public float Speed => _speed;
        public ZiplineStation StartStation => _startStation;
        public ZiplineStation EndStation => _endStation;
        /// <summary>
        /// This is the straight distance between the anchors, not the sagging arc, and every Along
        /// step is divided by it.
        /// </summary>
        public float Length => Vector3.Distance(_start, _end);
        public IReadOnlyList<SimCharacter> Riders => _riderCharacters;

        public void Configure(Vector3 start, Vector3 end, float sag, float speed,
            ZiplineStation startStation, ZiplineStation endStation)
        {
            _start = start;
            _end = end;
            _sag = sag;
            _speed = speed;
            _startStation = startStation;
            _endStation = endStation;
        }

        public Vector3 CablePoint(float t) => CablePoint(_start, _end, _sag, t);

        /// <summary>
        /// t runs from 0 at start to 1 at end. The sag term is a parabola that is zero at both
        /// anchors.
        /// </summary>
        public static Vector3 CablePoint(Vector3 start, Vector3 end, float sag, float t) =>
            Vector3.Lerp(start, end, t) + Vector3.down * (sag * 4f * t * (1f - t));

        /// <summary>The cable's direction of travel at a position along it (the sag's slope folded in).</summary>
        public Vector3 CableDirection(float t) =>
            (_end - _start + Vector3.down * (_sag * 4f * (1f - 2f * t))).normalized;

        // --- ISimEntity ---

        private void OnEnable()
        {
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            if (_match == null)
            {
                Debug.LogError(name + ": no MatchSimulation.", this);
                return;
            }
            _match.Register(this);
        }

        private void OnDisable()
        {
            if (_match == null) return;
            // The loop walks backwards because Release removes the entry at the index.
            for (int i = _riders.Count - 1; i >= 0; i--) Release(i, Time(), Vector3.zero);
            _match.Unregister(this);
        }

        public void AssignId(int id) => EntityId = id;

        /// <summary>
        /// This falls back to 0 when no match or clock is present.
        /// </summary>
        private double Time() => _match != null && _match.Clock != null ? _match.Clock.Time : 0d;

        /// <summary>Takes <paramref name="character"/> onto the line at the chosen end, heading for the other.</summary>
        public bool Board(SimCharacter character, bool atStart, double time)
        {
            if (character == null || !character.IsStanding || character.Vehicle != null || Length < EndGap * 3f)
                return false;
            if (_leftAt.TryGetValue(character.EntityId, out double leftAt) && time - leftAt < _reentryDelay) return false;
            // This is EndGap as a fraction of the line. On a 300 m line it is 0.005, so boarding
            // at the start sets Along to 0.005 going +1.
            float end = EndGap / Length;
            _riders.Add(new Rider
            {
                Character = character,
                Along = atStart ? end : 1f - end,
                Direction = atStart ? 1 : -1,
            });
            _riderCharacters.Add(character);
            // The yaw faces the anchor the rider is heading for.
            _boardingYaw = YawOf(atStart ? _end - _start : _start - _end);
            character.Board(this);
            return true;
        }

        /// <summary>Where a rider is on the line and which way they are going.</summary>
        public bool TryGetRide(SimCharacter character, out float along, out int direction)
        {
            int index = IndexOf(character);
            along = index >= 0 ? _riders[index].Along : 0f;
            direction = index >= 0 ? _riders[index].Direction : 0;
            return index >= 0;
        }

        /// <summary>Show-only rider: put aboard at a recorded place, then carried forward to now, at most 900 ticks.</summary>
        public void ShowBoard(SimCharacter character, float along, int direction, long tick, long now)
        {
            if (character == null || IndexOf(character) >= 0 || direction == 0) return;
            float tickDelta = _match != null && _match.Clock != null ? _match.Clock.TickDelta : (1f / 30f);
            // Along is advanced once per elapsed tick, capped at 900 steps, which is 30 s at 1/30.
            // From tick 100 to 130 at 45 m/s on 300 m this adds 30 × 0.005 = 0.15. No end clamp is
            // applied here, so the next Carry releases a rider who has gone past the gap.
            for (long t = tick; t < now && t < tick + 900L; t++)
                along += direction * _speed * tickDelta / Length;
            _riders.Add(new Rider { Character = character, Along = along, Direction = direction });
            _riderCharacters.Add(character);
            _boardingYaw = YawOf(direction > 0 ? _end - _start : _start - _end);
            character.Board(this);
        }

        public void ShowLeave(SimCharacter character)
        {
            int index = IndexOf(character);
            if (index >= 0) Release(index, Time(), Vector3.zero);
        }

        private int IndexOf(SimCharacter character)
        {
            for (int i = 0; i < _riders.Count; i++) if (_riders[i].Character == character) return i;
            return -1;
        }

        // --- IRideable ---

        public MoveMode RideMode => MoveMode.Hanging;
        public Vector3 Velocity => Vector3.zero;
        public float Yaw => _boardingYaw;
        public bool DoorsOpen(double time) => true;
        private static float YawOf(Vector3 direction) => Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;

        public Vector3 SeatPosition(SimCharacter rider, double time)
        {
            int index = IndexOf(rider);
            // A character not on the line gets its own position back.
            return index >= 0 ? HangPoint(_riders[index].Along) : rider.Position;
        }

        private Vector3 HangPoint(float along) => CablePoint(along) + Vector3.down * HangDepth;

        public bool Carry(SimCharacter rider, in CharacterCommand command, double time)
        {
            int index = IndexOf(rider);
            if (index < 0)
            {
                // The character still points at this line but is not in the list, so it is put
                // down where it stands with its own yaw.
                rider.Motor.LeaveSeat(rider.Position, rider.Motor.Yaw, Vector3.zero, rider.IsAlive);
                return false;
            }
            Rider state = _riders[index];
            // CableDirection is the slope of CablePoint, with the sag term 4 × sag × (1 − 2t)
            // added downward. It is flipped for riders going −1, and at t = 0.5 it is the straight
            // chord.
            Vector3 tangent = CableDirection(state.Along) * state.Direction;
            Vector3 velocity = tangent * _speed;
            if (!rider.IsStanding) { Release(index, time, Vector3.zero); return false; }
            // Letting go keeps half the cable velocity.
            if (command.WasPressed(CommandButtons.Jump) || command.WasPressed(CommandButtons.Interact))
            { Release(index, time, velocity * 0.5f); return false; }
            float tickDelta = _match != null && _match.Clock != null ? _match.Clock.TickDelta : (1f / 30f);
            // Rider is a class, so this change lands in the list entry with no write-back.
            state.Along += state.Direction * _speed * tickDelta / Length;
            float end = EndGap / Length;
            // Reaching either end gap clamps Along onto it, so the rider is put off there rather
            // than past it, with a push of 3 along the normalized tangent.Flat().
            if (state.Along >= 1f - end || state.Along <= end)
            {
                state.Along = Mathf.Clamp(state.Along, end, 1f - end);
                Release(index, time, tangent.Flat().normalized * 3f);
                return false;
            }
            // The rider faces the direction of travel, so riders going opposite ways face opposite
            // ways.
            rider.Motor.Ride(HangPoint(state.Along), YawOf(tangent), velocity);
            return true;
        }

        /// <summary>
        /// The line forgets the rider; if the character is still aboard, it is put off
        /// at its hang point with the given velocity.
        /// </summary>
        private void Release(int index, double time, Vector3 velocity)
        {
            Rider rider = _riders[index];
            // The entry leaves both lists first. A null character stops after that and records no
            // leave time.
            _riders.RemoveAt(index);
            _riderCharacters.RemoveAt(index);
            SimCharacter character = rider.Character;
            if (character == null) return;
            _leftAt[character.EntityId] = time;
            // The character is put off at the hang point facing the travel direction only if it
            // still rides this line.
            if (character.Vehicle == (IRideable)this)
            {
                character.Motor.LeaveSeat(HangPoint(rider.Along), YawOf(CableDirection(rider.Along) * rider.Direction),
                    velocity, character.IsAlive);
                character.LeaveVehicle();
            }
        }

        /// <summary>
        /// Movement happens per rider in Carry. This only removes riders who are null, disabled,
        /// riding something else or no longer hanging, walking backwards so removals keep earlier
        /// indices valid.
        /// </summary>
        public void TickMovement(in TickContext context)
        {
            for (int i = _riders.Count - 1; i >= 0; i--)
            {
                SimCharacter character = _riders[i].Character;
                if (character == null || !character.isActiveAndEnabled || character.Vehicle != (IRideable)this
                    || character.Motor.Mode != MoveMode.Hanging)
                {
                    _riders.RemoveAt(i);
                    _riderCharacters.RemoveAt(i);
                    if (character != null && character.Vehicle == (IRideable)this) character.LeaveVehicle();
                }
            }
        }

        /// <summary>
        /// Per-rider state. It is a reference type so Carry can update it in place.
        /// </summary>
        private sealed class Rider
        {
            public SimCharacter Character;
            /// <summary>
            /// This is the fraction of Length from the start anchor, kept between the two end gaps
            /// while riding.
            /// </summary>
            public float Along;
            /// <summary>
            /// +1 heads for the end anchor and −1 for the start anchor.
            /// </summary>
            public int Direction;
        }
    }
}
