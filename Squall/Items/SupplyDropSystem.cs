using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Items
{
    /// <summary>
    /// The care-package policy: when a shrink phase begins, packages fly to random points
    /// inside the next safe zone (authority-side spawn, so every replica sees the same schedule).
    /// Dev placement shares the spawn primitive.
    /// </summary>
    public sealed class SupplyDropSystem : MonoBehaviour
    {
        private const int SurfaceMask = GameLayers.EnvironmentMask;

        [SerializeField] private SupplyDrop _prefab;

        [SerializeField, Tooltip("First phase with drops (1-based).")]
        private int _firstPhase = 2;

        [SerializeField, Tooltip("Height above the ground where drops appear (m).")]
        private float _startHeight = 180f;

        [SerializeField] private int _dropsPerPhase = 1;

        private MatchSimulation _match;
        private IStorm _storm;

        public event System.Action<SupplyDrop> Spawned;

        /// <summary>Bootstrap hook: the prefab and how many drops each phase brings.</summary>
        public void Configure(SupplyDrop prefab, int dropsPerPhase)
        {
            _prefab = prefab;
            _dropsPerPhase = dropsPerPhase;
        }

        private void OnEnable()
        {
            _match = GetComponent<MatchSimulation>();
            _match.TickCompleted += OnTick;
        }

        private void OnDisable()
        {
            if (_match != null)
            {
                _match.TickCompleted -= OnTick;
            }

            if (_storm != null)
            {
                _storm.PhaseStarted -= OnPhaseStarted;
                _storm = null;
            }
        }

        private void OnTick(long tick)
        {
            // The storm may not exist when this system is enabled. The first tick that sees it
            // subscribes, once.
            if (_storm != null || _match.Storm == null)
            {
                return;
            }

            _storm = _match.Storm;
            _storm.PhaseStarted += OnPhaseStarted;
        }

        private void OnPhaseStarted(int phase)
        {
            // Only the authority places drops, and nothing happens before _firstPhase (1-based).
            if (phase < _firstPhase || _prefab == null || !_match.HasAuthority)
            {
                return;
            }

            for (var i = 0; i < _dropsPerPhase; i++)
            {
                // Within 70% of the next radius: the package lands well inside the coming safe zone.
                var point = _match.Random.InsideUnitCircle() * (_storm.NextRadius * 0.7f);
                // The circle's (x, y) maps onto world (x, z).
                var ground = _storm.NextCenter + new Vector3(point.x, 0f, point.y);

                // The surface height under the chosen point.
                var surface = Physics.Raycast(new Vector3(ground.x, 3000f, ground.z), Vector3.down, out RaycastHit hit,
                                              6000f,
                                              SurfaceMask, QueryTriggerInteraction.Ignore)
                    ? hit.point.y
                    : 0f;

                // The yaw is drawn after the point from the same stream. Reordering these draws
                // changes every replica's schedule.
                Place(new Vector3(ground.x, surface + _startHeight, ground.z), _match.Random.Range(0f, 360f),
                      "SupplyDrop_Phase" + phase + "_" + i);
            }
        }

        public SupplyDrop Place(Vector3 position, float yaw, string name)
        {
            if (_prefab == null)
            {
                return null;
            }

            var drop = Instantiate(_prefab, position, Quaternion.Euler(0f, yaw, 0f));
            drop.name = name;
            Spawned?.Invoke(drop);
            return drop;
        }
    }
}
