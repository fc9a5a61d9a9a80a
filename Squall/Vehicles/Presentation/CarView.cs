using Squall.Audio;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Vehicles.Presentation
{
    /// <summary>
    /// Draws a <see cref="Car"/> host: the model follows the body, the roller wheels spin, the front
    /// wheels turn, seated riders' models follow their seat anchors, and a wrecked car changes to
    /// its burnt-out look. Presentation only; the host's transform and Rigidbody are driven by the
    /// simulation, never by this.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public sealed class CarView : MonoBehaviour, IRideGrips
    {
        [SerializeField] private Car _car;
        [SerializeField] private Transform _model;
        [SerializeField, Tooltip("Front left, front right, rear left, rear right.")]
        private Transform[] _wheels = new Transform[4];
        [SerializeField, Tooltip("Where each rider's feet go, one per seat, under the model.")]
        private Transform[] _seats = new Transform[4];
        [SerializeField, Tooltip("The driver's hand and foot targets under the model (left hand, right hand, left foot, right foot): a motorbike's grips and pegs; none for a car.")]
        private Transform[] _driverGrips = System.Array.Empty<Transform>();
        [SerializeField, Tooltip("Body paint picked at random per vehicle.")]
        private Color[] _paints = System.Array.Empty<Color>();
        [SerializeField, Tooltip("The body's paint material, the one recoloured.")]
        private string _paintMaterial = "Paint_Orange";
        [SerializeField] private SoundSet _engine;
        [SerializeField] private SoundSet _door;
        [SerializeField] private SoundSet _crash;
        [SerializeField] private Material _burnt;
        [SerializeField, Tooltip("Played where the car blows up.")]
        private SoundSet _explosion;
        [SerializeField, Tooltip("The wreck's flames.")]
        private Material _fire;
        [SerializeField, Tooltip("The wreck's smoke.")]
        private Material _smoke;

        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        public System.Nullable<Car.Pose> ReplayPose { get; set; }

        public Car Car => _car;

        private float _spin;
        private float _lean;
        /// <summary>
        /// Also gates UpdateWreck: below zero nothing burns, past SmokeTime nothing is updated any
        /// more.
        /// </summary>
        private float _wreckAge = -1f;            // -1: not wrecked; otherwise seconds burning.
        private ParticleSystem _flames;
        private ParticleSystem _smokeColumn;
        private Light _glow;
        private const float BurnTime = 25f;       // The flames live this long.
        private const float SmokeTime = 60f;      // The smoke keeps going after they've died.
        private const float Jolt = 0.7f;
        private const float JoltTime = 0.8f;
        private AudioSource _engineSource;
        // Eased throttle, separate from the car's raw input, so the engine note rises and falls like a lever rather than stepping on every key press.
        private float _engineLoad;
        private bool _wreckShown;
        private bool _shownAtRest;

        /// <remarks>Only the car's current driver gets grips.</remarks>
        public bool Grips(SimCharacter rider, out RideGrips grips)
        {
            grips = default;
            // All four targets are needed, since the grips read indices 0 to 3.
            if (_driverGrips.Length < 4 || _car == null || rider == null || _car.Driver != rider)
            {
                return false;
            }

            grips = new RideGrips { LeftHand = _driverGrips[0], RightHand = _driverGrips[1], LeftFoot = _driverGrips[2], RightFoot = _driverGrips[3] };
            return true;
        }

        /// <summary>
        /// The host builds its views in code, so a car is configured there rather than in the
        /// inspector. <paramref name="driverGrips"/> are the driver's hand and foot targets under
        /// the model (left hand, right hand, left foot, right foot): a motorbike's grips and pegs;
        /// none for a car.
        /// </summary>
        public void Configure(Car car, Transform model, Transform[] wheels, Transform[] seats,
            SoundSet engine, SoundSet door, SoundSet crash, Material burnt, Color[] paints,
            string paintMaterial, SoundSet explosion, Material fire, Material smoke,
            Transform[] driverGrips = null)
        {
            bool subscribed = isActiveAndEnabled;
            if (subscribed)
            {
                OnDisable();
            }

            _explosion = explosion;
            _fire = fire;
            _smoke = smoke;
            _paints = paints;
            _paintMaterial = paintMaterial;
            _car = car;
            _model = model;
            _wheels = wheels;
            _seats = seats;
            _engine = engine;
            _door = door;
            _crash = crash;
            _burnt = burnt;
            _driverGrips = driverGrips ?? System.Array.Empty<Transform>();
            if (subscribed)
            {
                OnEnable();
            }
        }

        private void Start()
        {
            // Paints the body through property blocks, so the shared material itself is left alone.
            if (_paints == null || _paints.Length == 0 || _model == null)
            {
                return;
            }

            // Random.Range with int bounds excludes the maximum, so every index into _paints can
            // be picked.
            Color color = _paints[Random.Range(0, _paints.Length)];
            MaterialPropertyBlock block = new MaterialPropertyBlock();
            foreach (Renderer renderer in _model.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    // Matched by the material's name, so a renamed material is never recoloured.
                    if (materials[i] == null || materials[i].name != _paintMaterial)
                    {
                        continue;
                    }

                    // Reads the slot's existing block first so other properties already set on it
                    // are kept.
                    renderer.GetPropertyBlock(block, i);
                    block.SetColor(BaseColor, color);
                    renderer.SetPropertyBlock(block, i);
                }
            }
        }

        private void OnEnable()
        {
            if (_car == null)
            {
                return;
            }

            _car.SeatChanged += OnSeatChanged;
            _car.Crashed += OnCrashed;
            _car.Destroyed += OnDestroyed;
        }

        private void OnDisable()
        {
            if (_car == null)
            {
                return;
            }

            _car.SeatChanged -= OnSeatChanged;
            _car.Crashed -= OnCrashed;
            _car.Destroyed -= OnDestroyed;
            // The engine loop would otherwise outlive the view.
            AudioPlayer.StopLoop(_engineSource);
            _engineSource = null;
        }

        private void OnSeatChanged(SimCharacter rider, int seat)
        {
            CharacterPresenter presenter = rider.GetComponentInChildren<CharacterPresenter>();
            if (presenter != null)
            {
                // A seat outside the seat array, such as a negative one on leaving, clears the
                // anchor so the model stops following any seat.
                presenter.SeatAnchor = seat >= 0 && seat < _seats.Length ? _seats[seat] : null;
            }

            if (_door != null)
            {
                AudioPlayer.Play(_door, rider.Position);
            }
        }

        private void OnCrashed(float impact)
        {
            // The crash grows louder with the impact, up to a heavy hit; the clamp keeps it from going past that.
            if (_crash != null)
            {
                // The impact is scaled by BurnTime (25): an impact of 12.5 gives 0.5 + 0.3 = 0.8,
                // and anything from 25 up gives 1.3.
                AudioPlayer.Play(_crash, _car.transform.position, Mathf.Clamp01(impact / BurnTime) + 0.3f);
            }
        }

        private void OnDestroyed()
        {
            // Update calls this too when the car was wrecked unseen; the flag keeps the wreck from being shown twice.
            if (_wreckShown || _burnt == null || _model == null)
            {
                return;
            }

            _wreckShown = true;
            if (_explosion != null)
            {
                AudioPlayer.Play(_explosion, _car.transform.position);
            }

            // Starts the burn clock that UpdateWreck and the jolt in Update both read.
            _wreckAge = 0f;
            // Forces Update to pose the wreck again, even when the car was already shown at rest.
            _shownAtRest = false;
            foreach (Renderer renderer in _model.GetComponentsInChildren<Renderer>(true))
            {
                // Every slot, so no part of the model keeps its original material, and the paint blocks are cleared.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    materials[i] = _burnt;
                }

                renderer.sharedMaterials = materials;
                // The per-slot clears follow because the whole-renderer clear does not reach
                // blocks set per material index.
                renderer.SetPropertyBlock(null);
                for (int i = 0; i < materials.Length; i++)
                {
                    renderer.SetPropertyBlock(null, i);
                }
            }

            CreateBurning();
        }

        private void CreateBurning()
        {
            if (_fire != null)
            {
                _flames = CreateParticles("WreckFlames", _fire, 60);
                ParticleSystem.MainModule main = _flames.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.3f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.8f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.75f, 0.35f), new Color(1f, 0.45f, 0.15f));
                main.gravityModifier = -0.35f;
                ParticleSystem.ShapeModule shape = _flames.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(1.4f, 0.4f, 3f);
                shape.position = Vector3.up * 1f;
                ParticleSystem.ColorOverLifetimeModule over = _flames.colorOverLifetime;
                over.enabled = true;
                Gradient gradient = new Gradient();
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.5f, 0.2f), 0.4f), new GradientColorKey(new Color(0.3f, 0.2f, 0.15f), 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
                over.color = gradient;
                ParticleSystem.SizeOverLifetimeModule size = _flames.sizeOverLifetime;
                size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.3f));
                _flames.Play();

                GameObject light = new GameObject("WreckGlow");
                _glow = light.AddComponent<Light>();
                _glow.transform.SetParent(_model, false);
                _glow.transform.localPosition = Vector3.up * 1.6f;
                _glow.type = LightType.Point;
                _glow.color = new Color(1f, 0.55f, 0.25f);
                _glow.range = 9f;
                _glow.shadows = LightShadows.None;
            }

            if (_smoke != null)
            {
                _smokeColumn = CreateParticles("WreckSmoke", _smoke, 120);
                ParticleSystem.MainModule main = _smokeColumn.main;
                main.startLifetime = new ParticleSystem.MinMaxCurve(4f, 6.5f);
                main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.12f, 0.11f, 0.1f, 0.8f), new Color(0.3f, 0.28f, 0.26f, 0.65f));
                main.gravityModifier = -0.06f;
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                ParticleSystem.ShapeModule shape = _smokeColumn.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                shape.scale = new Vector3(1f, 0.3f, 2f);
                shape.position = Vector3.up * 1.4f;
                ParticleSystem.ColorOverLifetimeModule over = _smokeColumn.colorOverLifetime;
                over.enabled = true;
                Gradient gradient = new Gradient();
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f), new GradientAlphaKey(0f, 1f) });
                over.color = gradient;
                ParticleSystem.SizeOverLifetimeModule size = _smokeColumn.sizeOverLifetime;
                size.enabled = true;
                size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.2f));
                _smokeColumn.Play();
            }
        }

        /// <summary>A burning effect, parented on the model and simulated in world space so the column stays where the car stopped.</summary>
        private ParticleSystem CreateParticles(string name, Material material, int max)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_model, false);
            ParticleSystem particles = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before being set up, since a running system rejects some
            // main-module changes such as its duration.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return particles;
        }

        private void UpdateWreck(float dt)
        {
            // Once past SmokeTime the age stops growing, so this early return holds from then on.
            if (_wreckAge < 0f || _wreckAge > SmokeTime)
            {
                return;
            }

            _wreckAge += dt;
            // The flames die down to nothing over BurnTime, then the smoke thins for longer.
            // The light flickers as it fades.
            float burn = Mathf.Clamp01(1f - _wreckAge / BurnTime);
            if (_flames != null)
            {
                ParticleSystem.EmissionModule emission = _flames.emission;
                // 45 per second at the start, falling to nothing at BurnTime: 22.5 at 12.5 s.
                emission.rateOverTime = 45f * burn;
                if (burn <= 0f)
                {
                    _flames.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }

            if (_glow != null)
            {
                // JoltTime (0.8) also serves as the flicker depth here: the intensity swings
                // between 2.2 and 3.0 times burn.
                _glow.intensity = burn * (2.2f + JoltTime * Mathf.PerlinNoise(Time.time * 7f, 0.3f));
                _glow.enabled = burn > 0f;
            }

            if (_smokeColumn != null)
            {
                ParticleSystem.EmissionModule emission = _smokeColumn.emission;
                // 12 per second at the start (9 + 3), 9 × (1 - 25/60) ≈ 5.25 once the flames are
                // out, 0 at 60 s.
                emission.rateOverTime = 9f * Mathf.Clamp01(1f - _wreckAge / SmokeTime) + 3f * burn;
                if (_wreckAge > SmokeTime)
                {
                    _smokeColumn.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        private void Update()
        {
            if (_car == null || _model == null)
            {
                return;
            }

            float dt = Time.deltaTime;
            // Runs before the rest check, so a car already at rest still burns down.
            UpdateWreck(dt);
            // During a replay the car follows the recorded pose.
            bool replaying = ReplayPose.HasValue;
            // An at-rest host already shown at rest is left alone, unless its wreck still has to be shown.
            if (!replaying && _car.Resting && _shownAtRest && (_wreckShown || !_car.Wrecked))
            {
                return;
            }

            // Not counted as shown at rest while the jolt is running, so the bump keeps animating
            // on a resting car.
            _shownAtRest = !replaying && _car.Resting && (_wreckAge < 0f || _wreckAge >= JoltTime);
            // Interpolating between the fixed ticks by the render fraction moves the hull at every render instead of every tick.
            Squall.Simulation.MatchSimulation match = _car.Match;
            // With no match or clock, alpha 1 takes the latest tick's pose.
            float alpha = match != null && match.Clock != null ? match.Clock.Alpha : 1f;
            Car.Pose pose = replaying ? ReplayPose.Value : _car.Interpolated(alpha);

            Vector3 position = pose.Position;
            Quaternion rotation = pose.Rotation;
            if (_wreckAge >= 0f && _wreckAge < JoltTime)
            {
                float t = _wreckAge / JoltTime;
                // A parabola: 0 at t = 0 and t = 1, peaking at 1 when t = 0.5, which lifts the car
                // by Jolt (0.7).
                float amount = 4f * t * (1f - t);        // Rises and settles, one bump, in place.
                position.y += Jolt * amount;
                rotation *= Quaternion.Euler(-10f * amount, 0f, 6f * amount);
            }

            // Leaning is presentation only: the hull still tracks the simulation in level, so the lean never feeds back into physics or the replay.
            CarSettings settings = _car.Settings;
            if (settings.LeanAngle > 0f && _car.Grounded && !_car.Wrecked)
            {
                // Floored at 1 so a zero or tiny MaxSteer cannot divide by zero or blow the ratio
                // up.
                float steerRange = Mathf.Max(1f, settings.MaxSteer);
                // Full lean is reached at half the top speed; this is a 0 to 1 fraction, not a
                // speed.
                float leanShare = Mathf.Clamp01(Mathf.Abs(pose.Speed) / (settings.MaxSpeed * 0.5f));
                float target = -settings.LeanAngle * Mathf.Clamp(pose.Steer / steerRange, -1f, 1f) * leanShare;
                // 90 degrees per second either way, so the lean eases in and out and never snaps.
                _lean = Mathf.MoveTowards(_lean, target, 90f * dt);
            }
            else
            {
                _lean = Mathf.MoveTowards(_lean, 0f, 90f * dt);
            }

            if (_lean != 0f)
            {
                rotation *= Quaternion.Euler(0f, 0f, _lean);
            }
            _model.SetPositionAndRotation(position, rotation);

            float wheelRadius = settings.WheelRadius;
            // Angle = distance / radius in radians; e.g. 10 m/s on a 0.5 m wheel is 20 rad/s ≈
            // 1146°/s. Wrapped to 0 to 360 so the float stays precise.
            _spin = Mathf.Repeat(_spin + pose.Speed / wheelRadius * Mathf.Rad2Deg * dt, 360f);
            for (int i = 0; i < _wheels.Length; i++)
            {
                Transform wheel = _wheels[i];
                if (wheel == null)
                {
                    continue;
                }

                // Only indices 0 and 1, the front wheels, steer, following the array order.
                float steer = i < 2 ? pose.Steer : 0f;
                // Wheels on the right side are turned round 180° so a mirrored mesh faces outward
                // and still rolls forward.
                bool right = wheel.localPosition.x > 0f;
                wheel.localRotation = Quaternion.Euler(0f, steer, 0f)
                    * Quaternion.Euler(_spin, 0f, 0f)
                    * (right ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity);
            }

            UpdateEngine(pose, dt);

            // Shows the wreck if the car was destroyed without the view hearing of it.
            if (_car.Wrecked && !_wreckShown)
            {
                // Catches a wreck missed because the view was disabled when Destroyed was raised.
                OnDestroyed();
            }
        }

        /// <summary>The engine's pitch tracks its speed; the note is the asset's business.</summary>
        private void UpdateEngine(Car.Pose pose, float dt)
        {
            // The loop runs only while someone drives a car that has fuel and is neither wrecked
            // nor drowned.
            bool revving = _car.Driver != null && !_car.Wrecked && _car.Fuel > 0f && !_car.Drowned;
            if (revving && _engineSource == null && _engine != null)
            {
                _engineSource = AudioPlayer.PlayLoop(_engine, _model);
            }
            else if (!revving && _engineSource != null)
            {
                AudioPlayer.StopLoop(_engineSource);
                _engineSource = null;
            }

            if (_engineSource == null)
            {
                return;
            }

            float speed = Mathf.Abs(pose.Speed) / _car.Settings.MaxSpeed;
            // The engine's own state moves toward the lever, so the note doesn't snap from one throttle level to the other every time the player presses or releases.
            _engineLoad = MathUtil.Damp(_engineLoad, Mathf.Abs(_car.Throttle), 6f, dt);
            // Speed gets the rev as well as the load, in two ranges that meet at 45% of top speed rather than being one curve over the whole scale.
            float rev = speed < 0.45f ? speed / 0.45f : (speed - 0.45f) / 0.55f;
            // At standstill with no load the pitch is 0.75; at top speed with full load it is 0.75
            // + 0.55 + 0.25 + 0.10 = 1.65.
            _engineSource.pitch = 0.75f + 0.55f * rev + 0.25f * speed + 0.10f * _engineLoad;
            // The volume runs from 55% of the asset's level when idle up to 100% at full load,
            // scaled by the user's category volume.
            _engineSource.volume = _engine.Volume * UserSettings.Volume(_engine.Category) * (0.55f + 0.45f * _engineLoad);
        }
    }
}
