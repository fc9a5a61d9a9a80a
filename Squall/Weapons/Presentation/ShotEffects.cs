/*
 * Draws hitscan shots from the match's ShotShown event as a short fading tracer from the shooter's
 * muzzle (or the shot origin) to the shot's end, plus a burst of sparks where it hit. Tracers are
 * pooled: ShowTracer takes a hidden line from the free queue or builds a new one, and Update fades
 * it over _tracerDuration, then hides it and queues it for reuse. Impacts cycle through a fixed
 * ring of 16 particle systems built in Awake, and each hit emits from the next one in turn.
 */
using System.Collections.Generic;
using Squall.Simulation;
using UnityEngine;
using UnityEngine.Rendering;

namespace Squall.Weapons.Presentation
{
    /// <summary>
    /// Tracers and impact sparks, so the recoil that already moves the weapon model has a
    /// visible bullet behind it.
    /// </summary>
    public sealed class ShotEffects : MonoBehaviour
    {
        [SerializeField] private Material _tracerMaterial;
        [SerializeField] private Material _sparkMaterial;
        [SerializeField] private Color _tracerColor = new Color(1f, 0.85f, 0.45f, 1f);
        [SerializeField] private float _tracerWidth = 0.03f;
        [SerializeField] private float _tracerDuration = 0.06f;
        [SerializeField] private Color _worldImpactColor = new Color(1f, 0.7f, 0.3f, 1f);
        [SerializeField] private Color _characterImpactColor = new Color(1f, 1f, 1f, 1f);

        /// <summary>
        /// Tracers on screen with their seconds left; Update counts Remaining down and uses
        /// Remaining / _tracerDuration as the tracer's alpha.
        /// </summary>
        private readonly List<(LineRenderer Line, float Remaining)> _tracers =
            new List<(LineRenderer, float)>();
        /// <summary>
        /// Hidden tracers ready for reuse, so new line objects are created only when more tracers
        /// are showing at once than have ever been built.
        /// </summary>
        private readonly Queue<LineRenderer> _freeTracers = new Queue<LineRenderer>();
        private readonly List<ParticleSystem> _impacts = new List<ParticleSystem>();
        /// <summary>
        /// Ring index into _impacts; with 16 systems the seventeenth impact wraps back to index 0.
        /// </summary>
        private int _nextImpact;
        private MatchSimulation _match;

        public void Configure(Material tracer, Material spark)
        {
            _tracerMaterial = tracer;
            _sparkMaterial = spark;
            // Only the impact systems already built are updated here; _tracerMaterial is read when
            // CreateTracer builds a line.
            foreach (var impact in _impacts) { impact.GetComponent<ParticleSystemRenderer>().sharedMaterial = spark; }
        }

        private void Awake()
        {
            for (var i = 0; i < 16; i++) { _impacts.Add(CreateImpact()); }
        }

        private void OnEnable()
        {
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            // Kept in _match so OnDisable unsubscribes from the same instance it subscribed to.
            if (_match != null) { _match.ShotShown += OnShot; }
        }

        private void OnDisable()
        {
            if (_match != null) { _match.ShotShown -= OnShot; }
        }

        private void OnShot(ShotEvent shot)
        {
            // A launch is drawn by the projectile itself; a projectile's impact gets sparks
            // but no tracer.
            if (shot.Launched) { return; }
            if (!shot.Impact)
            {
                // The tracer leaves the shooter's muzzle when its view is found and has one;
                // otherwise it starts at the simulated origin.
                var from = CharacterWeaponsView.TryGet(shot.ShooterId, out var shooter) && shooter.Muzzle != null
                    ? shooter.Muzzle.position : shot.Origin;
                ShowTracer(from, shot.End);
            }

            // Projectile impacts reach this line too, so they get sparks without a tracer.
            if (shot.Hit != ShotHit.None) { ShowImpact(shot.End, shot.Normal, shot.Hit == ShotHit.Character); }
        }

        private void ShowTracer(Vector3 from, Vector3 to)
        {
            var line = _freeTracers.Count > 0 ? _freeTracers.Dequeue() : CreateTracer();
            var direction = (to - from).normalized;
            // The line begins 0.4 m along the shot; if from equals to, the direction is zero and
            // it begins at from.
            line.SetPosition(0, from + direction * 0.4f);
            line.SetPosition(1, to);
            line.gameObject.SetActive(true);
            _tracers.Add((line, _tracerDuration));
        }

        private void ShowImpact(Vector3 point, Vector3 normal, bool character)
        {
            var spark = _impacts[_nextImpact];
            _nextImpact = (_nextImpact + 1) % _impacts.Count;
            spark.transform.SetPositionAndRotation(point + normal * 0.02f,
                Quaternion.LookRotation(normal));
            var main = spark.main;
            main.startColor = character ? _characterImpactColor : _worldImpactColor;
            // Character hits emit 6 sparks and world hits 10, in the colour just set on the
            // system's main module.
            spark.Emit(character ? 6 : 10);
        }

        private void Update()
        {
            var delta = Time.deltaTime;
            // Walks backwards so RemoveAt does not shift an unvisited entry into the current
            // index.
            for (var i = _tracers.Count - 1; i >= 0; i--)
            {
                var (line, remaining) = _tracers[i];
                remaining -= delta;
                if (remaining <= 0f)
                {
                    line.gameObject.SetActive(false);
                    _freeTracers.Enqueue(line);
                    _tracers.RemoveAt(i);
                    continue;
                }
                var faded = _tracerColor;
                // Alpha scales with time left; with 0.06 s duration and 0.03 s remaining it is
                // halved.
                faded.a *= remaining / _tracerDuration;
                line.startColor = faded;
                line.endColor = faded;
                // The tuple is a copy, so the reduced time must be written back into the list.
                _tracers[i] = (line, remaining);
            }
        }

        private LineRenderer CreateTracer()
        {
            var go = new GameObject("Tracer");
            go.transform.SetParent(transform, false);
            var line = go.AddComponent<LineRenderer>();
            line.positionCount = 2;
            line.useWorldSpace = true;
            line.sharedMaterial = _tracerMaterial;
            line.startWidth = _tracerWidth;
            // Tapers to half width at the far end.
            line.endWidth = _tracerWidth * 0.5f;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.numCapVertices = 2;
            return line;
        }

        private ParticleSystem CreateImpact()
        {
            var go = new GameObject("Impact");
            go.transform.SetParent(transform, false);
            var system = go.AddComponent<ParticleSystem>();
            // Stopped and cleared with emission off, so particles appear only through the Emit
            // calls in ShowImpact.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = false;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 4.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
            // Positive gravity pulls sparks down as they fly out of the cone along the surface
            // normal.
            main.gravityModifier = 0.6f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 64;
            var emission = system.emission;
            emission.enabled = false;
            var shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 35f;
            shape.radius = 0.02f;
            var size = system.sizeOverLifetime;
            size.enabled = true;
            // Each spark shrinks linearly from full size to nothing over its lifetime.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _sparkMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return system;
        }
    }
}
