/*
 * Turns the build system's events into sound and short-lived visuals. On enable it finds the
 * current match, asks BuildSystem for that match's system and subscribes four handlers, then
 * unsubscribes them from the same instance on disable. A hit adds a shuddering visual to a
 * dictionary that LateUpdate animates and prunes. A destroy takes the next splinter pool from a
 * ring of six built in Awake. When the match has no build system, the component stays silent.
 */
using System.Collections.Generic;
using Squall.Audio;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Building.Presentation
{
    /// <summary>
    /// Feedback for the build system's events. A placement plays a confirming sound. A struck
    /// piece plays an impact sound and shudders its visual child. A destroyed piece plays a
    /// break sound and throws a splinter burst. A harvest plays its own sound.
    /// Nothing here is authoritative.
    /// </summary>
    [DefaultExecutionOrder(30)]
    public sealed class BuildEffects : MonoBehaviour
    {
        [SerializeField] private SoundSet _place;
        [SerializeField] private SoundSet _hit;
        [SerializeField] private SoundSet _break;
        [SerializeField] private SoundSet _harvest;
        /// <summary>
        /// Applied to the splinter renderers when the pools are built in Awake.
        /// </summary>
        [SerializeField] private Material _splinterMaterial;
        [SerializeField, Tooltip("How far a hit piece shudders (m).")] private float _shudder = 0.06f;
        [SerializeField, Tooltip("How long the shudder lasts (s).")] private float _shudderTime = 0.18f;

        private readonly List<ParticleSystem> _splinters = new List<ParticleSystem>();
        /// <summary>
        /// Visuals currently shuddering, each with the local position to restore and the Time.time
        /// at which its shudder ends.
        /// </summary>
        private readonly Dictionary<Transform, (Vector3 RestPosition, float Until)> _shaking =
            new Dictionary<Transform, (Vector3 RestPosition, float Until)>();
        /// <summary>
        /// Scratch list of finished keys, reused each frame because the dictionary cannot be
        /// changed while LateUpdate enumerates it.
        /// </summary>
        private readonly List<Transform> _done = new List<Transform>();
        /// <summary>
        /// Index of the splinter pool the next destroy will use; it cycles from 0 through 5.
        /// </summary>
        private int _nextSplinters;
        private BuildSystem _system;

        public void Configure(SoundSet place, SoundSet hit, SoundSet breakSound, SoundSet harvest,
            Material splinters)
        {
            _place = place;
            _hit = hit;
            _break = breakSound;
            _harvest = harvest;
            _splinterMaterial = splinters;
        }

        private void Awake()
        {
            // Several splinter pools so rapid destroys do not overwrite each other's burst.
            for (int i = 0; i < 6; i++) _splinters.Add(CreateSplinters());
        }

        private void OnEnable()
        {
            // Uses the registered current match and falls back to a scene search when Current is
            // not set.
            MatchSimulation match = MatchSimulation.Current != null
                ? MatchSimulation.Current
                : FindAnyObjectByType<MatchSimulation>();
            _system = BuildSystem.For(match);
            if (_system == null) return;
            _system.Placed += OnPlaced;
            _system.Damaged += OnDamaged;
            _system.Destroyed += OnDestroyed;
            _system.Harvested += OnHarvested;
        }

        private void OnDisable()
        {
            // Covers the case where OnEnable found no system and subscribed nothing.
            if (_system == null) return;
            _system.Placed -= OnPlaced;
            _system.Damaged -= OnDamaged;
            _system.Destroyed -= OnDestroyed;
            _system.Harvested -= OnHarvested;
        }

        private void OnPlaced(BuildPiece piece) =>
            AudioPlayer.Play(_place, piece.Center, 1f);

        private void OnDamaged(BuildPiece piece, int amount, Vector3 point)
        {
            AudioPlayer.Play(_hit, point, 1f);
            // Only the first child is shaken, so the piece's own transform stays put; a piece with
            // no children still plays the hit sound.
            Transform visual = piece.transform.childCount > 0 ? piece.transform.GetChild(0) : null;
            if (visual != null)
            {
                // A repeated hit only extends the end time and keeps the first rest position;
                // recording the current localPosition instead would capture a jittered offset and
                // leave the visual displaced once the shudder ends.
                if (_shaking.ContainsKey(visual)) _shaking[visual] = (_shaking[visual].RestPosition, Time.time + _shudderTime);
                else _shaking[visual] = (visual.localPosition, Time.time + _shudderTime);
            }
        }

        private void OnDestroyed(BuildPiece piece, bool collapsed)
        {
            // A collapse plays the break sound at 70% volume, and a direct destroy plays it at
            // full volume.
            AudioPlayer.Play(_break, piece.Center, collapsed ? 0.7f : 1f);
            BoxCollider box = piece.Collider;
            ParticleSystem fx = _splinters[_nextSplinters];
            // Round-robin: after pool 5 the index wraps to 0, so a seventh destroy while six
            // bursts are still live restarts the oldest one.
            _nextSplinters = (_nextSplinters + 1) % _splinters.Count;
            // The burst is centred on the collider's world-space centre and turned to match it,
            // and the box emitter takes the collider's size, so splinters fly from the piece's own
            // volume.
            fx.transform.SetPositionAndRotation(box.transform.TransformPoint(box.center), box.transform.rotation);
            ParticleSystem.ShapeModule shape = fx.shape;
            shape.scale = box.size;
            fx.Play();
        }

        /// <summary>
        /// Stone harvests play at 80% volume, and every other kind plays at full volume.
        /// </summary>
        private void OnHarvested(HarvestEvent harvest) =>
            AudioPlayer.Play(_harvest, harvest.Point, harvest.Kind == HarvestKind.Stone ? 0.8f : 1f);

        private void LateUpdate()
        {
            // Shudder: decaying random jitter about the piece's rest pose.
            if (_shaking.Count == 0) return;
            float now = Time.time;
            _done.Clear();
            foreach (var kv in _shaking)
            {
                Transform t = kv.Key;
                (Vector3 rest, float until) = kv.Value;
                // A destroyed visual compares equal to null in Unity, so it is dropped without
                // being touched.
                if (t == null) { _done.Add(t); continue; }
                // Expired entries snap back to the rest pose before removal, so no jitter offset
                // is left behind.
                if (now >= until) { t.localPosition = rest; _done.Add(t); continue; }
                // Strength falls linearly from 1 to 0 over the shudder. With 0.18 s in total and
                // 0.09 s left it is 0.5, which gives jitter of up to 0.03 m at the default 0.06 m
                // range.
                float strength = (until - now) / _shudderTime;
                t.localPosition = rest + Random.insideUnitSphere * (_shudder * strength);
            }
            foreach (Transform t in _done) _shaking.Remove(t);
        }

        /// <summary>
        /// A pooled burst of small flung pieces, authored in code on its own child object.
        /// </summary>
        private ParticleSystem CreateSplinters()
        {
            GameObject go = new GameObject("Splinters");
            go.transform.SetParent(transform, false);
            var fx = go.AddComponent<ParticleSystem>();
            // Stopped and cleared at once, so the new system emits nothing until OnDestroyed calls
            // Play.
            fx.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = fx.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 5f);
            main.startSize3D = true;
            main.startSizeX = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
            main.startSizeY = new ParticleSystem.MinMaxCurve(0.05f, 0.1f);
            // Z is the longest axis, so each splinter is a thin shard rather than a cube.
            main.startSizeZ = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);
            main.startRotation3D = true;
            main.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.gravityModifier = 1.2f;
            main.maxParticles = 64;
            // World space keeps splinters already in flight in place when this pool is moved to a
            // later piece's position.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule emission = fx.emission;
            emission.rateOverTime = 0f;
            // One burst of 36 particles at the start and no continuous emission.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 36) });

            ParticleSystem.ShapeModule shape = fx.shape;
            shape.shapeType = ParticleSystemShapeType.Box;

            ParticleSystem.RotationOverLifetimeModule rot = fx.rotationOverLifetime;
            rot.enabled = true;
            rot.separateAxes = true;
            rot.x = new ParticleSystem.MinMaxCurve(-6f, 6f);
            rot.z = new ParticleSystem.MinMaxCurve(-6f, 6f);

            ParticleSystem.SizeOverLifetimeModule size = fx.sizeOverLifetime;
            size.enabled = true;
            // Each particle keeps full size for the first 70% of its lifetime, then shrinks
            // linearly to zero by the end.
            size.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0.7f, 1f, 1f, 0f));

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Mesh;
            // Each particle is drawn as Unity's built-in cube mesh, stretched by the 3D start
            // size.
            renderer.mesh = Resources.GetBuiltinResource<Mesh>("Cube.fbx");
            renderer.sharedMaterial = _splinterMaterial;
            renderer.alignment = ParticleSystemRenderSpace.World;
            return fx;
        }
    }
}
