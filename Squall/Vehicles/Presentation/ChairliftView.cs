using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Vehicles.Presentation
{
    /// <summary>
    /// Poses each <see cref="ChairliftChair"/> from the simulation and gives every seat an anchor for
    /// its passengers to sit on. Presentation only.
    ///
    /// The seat anchors are children of their chair, so whoever is aboard rides with the chair and
    /// turns when the chair turns.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class ChairliftView : MonoBehaviour
    {
        [SerializeField] private ChairliftChair[] _chairs = System.Array.Empty<ChairliftChair>();

        private MatchSimulation _match;
        // [chair][seat]: the anchors themselves, made once rather than looked up per seat change.
        private Transform[][] _anchors;

        /// <param name="chairs">Every chair of the lift.</param>
        public void Configure(ChairliftChair[] chairs)
        {
            _chairs = chairs;
            // Awake has already run, so build the anchors for these chairs now.
            if (_anchors != null)
            {
                Awake();
            }
        }

        private void Awake()
        {
            // Built in Awake, and again by Configure when it sets the chairs after Awake.
            _anchors = new Transform[_chairs.Length][];
            for (int chair = 0; chair < _chairs.Length; chair++)
            {
                ChairliftChair c = _chairs[chair];
                if (c == null)
                {
                    continue;
                }

                // A null chair leaves its row null; both loops skip null chairs the same way.
                _anchors[chair] = new Transform[c.Seats.Count];
                for (int seat = 0; seat < c.Seats.Count; seat++)
                {
                    Transform anchor = new GameObject($"Seat{seat}").transform;
                    anchor.SetParent(c.transform, false);
                    anchor.localPosition = c.Seats[seat];
                    _anchors[chair][seat] = anchor;
                }

                // A copy per iteration so each handler keeps its own chair index.
                int index = chair;
                // Never unsubscribed; the handler lives as long as the chair does.
                c.SeatChanged += (rider, seat) => OnSeatChanged(index, rider, seat);
            }
        }

        private void OnSeatChanged(int chair, SimCharacter rider, int seat)
        {
            CharacterPresenter presenter = rider.GetComponentInChildren<CharacterPresenter>();
            if (presenter != null)
            {
                // Trusts the chair to report only seats within its own seat count; a negative seat
                // clears the anchor.
                presenter.SeatAnchor = seat >= 0 ? _anchors[chair][seat] : null;
            }
        }

        private void Update()
        {
            if (_match == null)
            {
                _match = MatchSimulation.Current != null ? MatchSimulation.Current : Object.FindAnyObjectByType<MatchSimulation>();
            }

            if (_match == null || _match.Clock == null)
            {
                return;
            }

            // Interpolated, so the chairs (and so their riders) move
            // smoothly at any frame rate, from one fixed tick behind the present.
            SimulationClock clock = _match.Clock;
            // Tick - 1 + Alpha lands between the previous and the current tick; e.g. tick 100,
            // alpha 0.25 and 0.02 s per tick give 1.985 s.
            double time = (double)(clock.Tick - 1 + clock.Alpha) * clock.TickDelta;
            foreach (ChairliftChair chair in _chairs)
            {
                if (chair == null)
                {
                    continue;
                }

                chair.PoseAt(time, out Vector3 position, out float yaw);
                chair.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            }
        }
    }
}
