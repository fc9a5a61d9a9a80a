/*
 * Enabling a station registers it with the current match, or with one found in the scene, and adds
 * it to a shared list of active stations; disabling undoes both. Interacting boards the rider onto
 * the line from this end, passing which end it is and the match clock's time.
 */
using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Vehicles
{
    /// <summary>
    /// One end of a <see cref="Zipline"/>: boarding here rides to the other end.
    /// </summary>
    public sealed class ZiplineStation : MonoBehaviour, ISimEntity, IInteractable
    {
        [SerializeField] private Zipline _line;
        [SerializeField, Tooltip("This is the line's first anchor (riders set off towards the second).")]
        private bool _atStart;
        /// <summary>
        /// Shared by every station: each enabled station adds itself once in OnEnable and removes
        /// itself in OnDisable.
        /// </summary>
        private static readonly System.Collections.Generic.List<ZiplineStation> s_active = new();

        public static System.Collections.Generic.IReadOnlyList<ZiplineStation> Active => s_active;

        private MatchSimulation _match;
        public MatchSimulation Match => _match;
        public int EntityId { get; private set; }

        public Zipline Line => _line;
        public bool AtStart => _atStart;

        /// <summary>The station waiting at the other end.</summary>
        public ZiplineStation Other => _line != null ? _atStart ? _line.EndStation : _line.StartStation : null;

        public void Configure(Zipline line, bool atStart)
        {
            _line = line;
            _atStart = atStart;
        }

        private void OnEnable()
        {
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : Object.FindAnyObjectByType<MatchSimulation>();
            if (_match != null)
            {
                _match.Register(this);
            }

            // Added even when no match was found, so Active can list stations that hold no entity
            // id.
            s_active.Add(this);
        }

        private void OnDisable()
        {
            s_active.Remove(this);
            if (_match != null)
            {
                _match.Unregister(this);
            }
        }

        public void AssignId(int id) => EntityId = id;

        public Vector3 Position => transform.position + Vector3.up;
        /// <summary>
        /// False without a line or while the line's component is disabled.
        /// </summary>
        public bool IsAvailable => _line != null && _line.isActiveAndEnabled;
        public float HoldTime => 0f;
        public string Prompt => "Ride the zipline";

        /// <summary>
        /// Fails if the id doesn't resolve to a character; otherwise the result is whatever the
        /// line's Board returns.
        /// </summary>
        public bool Interact(int characterId, MatchSimulation match)
            => match.TryGet(characterId, out SimCharacter rider) && _line.Board(rider, _atStart, match.Clock.Time);
    }
}
