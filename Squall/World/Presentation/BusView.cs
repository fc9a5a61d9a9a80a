using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.World.Presentation
{
    /// <summary>
    /// The drop plane's show (DESIGN.md 12.1, 14.6): follows the bus while a drop is flying,
    /// spins its propellers, and keeps the engine running over it for the whole flight.
    /// </summary>
    public sealed class BusView : MonoBehaviour
    {
        [SerializeField] FlyingBus _bus;
        [SerializeField] Transform[] _propellers = System.Array.Empty<Transform>();
        [SerializeField] AudioSource _engine;
        [SerializeField, Tooltip("Propeller turns per second.")] float _propellerSpeed = 6f;

        MatchSimulation _match;
        float _engineVolume;

        /// <summary>The bus's rig, set once its model is spawned.</summary>
        public void Configure(FlyingBus bus, Transform[] propellers, AudioSource engine)
        {
            _bus = bus;
            _propellers = propellers;
            _engine = engine;
        }

        void Start()
        {
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            if (_engine != null) _engineVolume = _engine.volume;
        }

        void LateUpdate()
        {
            // What the server flies is what every guest sees: from the simulated time of the frame's last tick
            bool onRun = _bus.Launched && _match != null;
            if (onRun)
            {
                var clock = _match.Clock;
                // This is interpolated between the last two ticks, using Alpha, to match the rest
                // of the rendered simulation.
                double t = (double)(clock.Tick - 1 + clock.Alpha) * clock.TickDelta;
                transform.SetPositionAndRotation(_bus.PositionAt(t), Quaternion.Euler(0f, _bus.Yaw, 0f));
                // The bus stays shown for 20 s after its route ends, so it can fly out of view.
                onRun = t < _bus.EndTime + 20.0;
            }
            // Children are hidden rather than the object itself, so that LateUpdate keeps running.
            foreach (Transform child in transform)
                if (child.gameObject.activeSelf != onRun) child.gameObject.SetActive(onRun);
            if (!onRun) return;

            if (_engine != null && _engine.clip != null)
            {
                // The volume is reapplied every frame to follow changes in user settings.
                // _engineVolume is the authored level captured in Start.
                _engine.volume = _engineVolume * UserSettings.Volume(SoundCategory.Effects);
                if (!_engine.isPlaying) _engine.Play();
            }
            float spin = _propellerSpeed * 360f * Time.deltaTime;
            foreach (Transform p in _propellers)
                if (p != null) p.Rotate(0f, 0f, spin, Space.Self);
        }
    }
}
