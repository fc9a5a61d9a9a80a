using UnityEngine;
using Squall.Simulation;

namespace Squall.World
{
    /// <summary>
    /// Demo-only circle: once the match runs, the storm is started and held on a fixed circle.
    /// </summary>
    public sealed class StormDemo : MonoBehaviour
    {
        /// <summary>
        /// Without a storm, Update does nothing.
        /// </summary>
        [SerializeField] StormSystem _storm;
        [SerializeField] Vector3 _center;
        [SerializeField] float _radius = 500f;

        /// <summary>
        /// The radius is in metres. ForceCircle drops the centre's height.
        /// </summary>
        public void Configure(StormSystem storm, Vector3 center, float radius)
        {
            _storm = storm;
            _center = center;
            _radius = radius;
        }

        /// <summary>
        /// Begin runs the first phase on the authority. ForceCircle is then applied every frame, so
        /// that phase's close never moves the circle.
        /// </summary>
        void Update()
        {
            if (_storm == null) return;
            var match = MatchSimulation.Current;
            // This waits until a match and its clock exist, because Begin needs a start time.
            if (!_storm.Active && match != null && match.Clock != null)
                _storm.Begin(match.Clock.Time);
            if (_storm.Active) _storm.ForceCircle(_center, _radius);
        }
    }
}
