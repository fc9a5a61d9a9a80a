using System.Collections.Generic;
using Squall.Audio;
using Squall.Simulation;
using UnityEngine;
using UnityEngine.Rendering;

namespace Squall.Weapons.Presentation
{
    /// <summary>Visuals for in-flight projectiles.</summary>
    [DefaultExecutionOrder(30)]
    public sealed class ProjectileEffects : MonoBehaviour
    {
        /// <summary>Streak of a bullet in flight, in metres.</summary>
        [SerializeField, Tooltip("Length (m) of a bullet's bright streak.")]
        private float _bulletStreak = 14f;

        /// <summary>How long a bullet's fading trail lives, in seconds. A shot covers a
        /// body-length or more of ground between frames, so without it the path flown --
        /// and the fall in between -- shows as gaps; this keeps the path lit.</summary>
        [SerializeField, Tooltip("Seconds a bullet's fading trail lasts, so the path it flew (and its drop) shows.")]
        private float _bulletTrail = 0.6f;

        /// <summary>Minimum width in pixels, so far shots stay visible. World width would
        /// shrink them against their own background.</summary>
        [SerializeField, Tooltip("Least width of a bullet's streak and trail on screen (pixels), so far shots stay visible.")]
        private float _bulletPixels = 4f;

        /// <summary>The bullet tracer's colour. Bright and over 1 so it reads against a
        /// sand or sky background; drawn blended, not added, so it does not wash out.</summary>
        [SerializeField, Tooltip("A bullet's tracer colour (HDR). Drawn blended, not added, so it shows against a bright sky too.")]
        private Color _bulletColor = new Color(3f, 1.3f, 0.35f, 1f);

        [SerializeField] private Material _streakMaterial;
        [SerializeField] private Material _fireMaterial;
        [SerializeField] private Material _smokeMaterial;
        [SerializeField] private Color _trailColor = new Color(1f, 0.6f, 0.25f, 1f);

        private readonly Dictionary<int, Visual> _visuals = new Dictionary<int, Visual>();
        private readonly List<(ParticleSystem Fire, Light Light)> _explosions =
            new List<(ParticleSystem, Light)>();
        private readonly List<(Light Light, float Age)> _flashes = new List<(Light, float)>();

        private Material _bulletMaterial;
        private int _nextExplosion;
        private ParticleSystem _smoke;

        private MatchSimulation _match;
        private ProjectileSystem _system;

        /// <summary>Each bullet's bright line, as much of its flight as is covered --
        /// world space so it can get wider to keep its on-screen size as it recedes.</summary>
        private sealed class Visual
        {
            public GameObject Root;
            public LineRenderer Streak;
            public TrailRenderer Trail;
            public AudioSource Loop;
            public Vector3 Start;
        }

        public void Configure(Material streak, Material fire, Material smoke)
        {
            _streakMaterial = streak;
            _fireMaterial = fire;
            _smokeMaterial = smoke;
            foreach (var explosion in _explosions) { explosion.Fire.GetComponent<ParticleSystemRenderer>().sharedMaterial = fire; }
            if (_smoke != null) { _smoke.GetComponent<ParticleSystemRenderer>().sharedMaterial = smoke; }
        }

        private void Awake()
        {
            // Not the asset's own material: a bullet has to stay this colour whatever the
            // streak above it gets. Blended, not additive, so it is not lost on a bright sky.
            var shader = Shader.Find("Squall/Effects/AlphaBlended");
            // Without the shader, bullets fall back to the shared streak material and do not take
            // the tracer colour.
            _bulletMaterial = shader != null ? new Material(shader) { name = "BulletTracer" } : _streakMaterial;
            if (shader != null) { _bulletMaterial.SetColor("_BaseColor", _bulletColor); }

            // Six bursts are made up front so an explosion never creates objects mid-match.
            for (var i = 0; i < 6; i++) { _explosions.Add(CreateExplosion()); }
            _smoke = CreateSmoke();
        }

        private void OnEnable()
        {
            // The current match is preferred; a scene search is only the fallback. With no match,
            // nothing is subscribed and LateUpdate draws nothing.
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            if (_match == null) { return; }
            _system = ProjectileSystem.For(_match);
            _system.Ended += OnEnded;
            _match.ExplosionShown += OnExploded;
        }

        private void OnDestroy()
        {
            // Only the material made in Awake is destroyed; the shared streak material is never
            // destroyed here.
            if (_bulletMaterial != null && _bulletMaterial != _streakMaterial) { Destroy(_bulletMaterial); }
        }

        private void OnDisable()
        {
            // Handlers are removed from the same objects they were added to, so a re-enable does
            // not subscribe twice.
            if (_system != null) { _system.Ended -= OnEnded; }
            if (_match != null) { _match.ExplosionShown -= OnExploded; }
        }

        private void OnExploded(ExplosionEvent explosion)
        {
            ShowExplosion(explosion.Position, explosion.Radius);
        }

        /// <summary>The bullets a replay draws, and how far between its two captured states
        /// to place them -- set by the replay player; live bullets are drawn while it is null.</summary>
        public IReadOnlyList<ProjectileSystem.Projectile> ReplayProjectiles { get; set; }
        public float ReplayAlpha { get; set; }

        /// <summary>Drops every bullet's visuals. Used when a replay moves the stream
        /// backwards, since a live bullet versions differently from a replayed one with
        /// the same id and would otherwise be dealt with twice.</summary>
        public void ClearProjectiles()
        {
            foreach (var visual in _visuals.Values)
            {
                // Each loop is stopped before its object goes, so no sound outlives a cleared
                // bullet.
                AudioPlayer.StopLoop(visual.Loop);
                if (visual.Trail != null) { Destroy(visual.Trail.gameObject); }
                Destroy(visual.Root);
            }
            _visuals.Clear();
        }

        /// <summary>A bullet a replay saw end, at the moment the replay is at.
        /// <see cref="OnEnded"/> needs a live <see cref="ProjectileSystem.Removing"/> to not
        /// play it, which a replay does not have.</summary>
        public void ShowReplayedEnd(in ProjectileSystem.Projectile projectile, Vector3 point)
        {
            OnEnded(projectile, point);
        }

        private void LateUpdate()
        {
            if (_system == null) { return; }
            var replay = ReplayProjectiles != null;
            var alpha = replay ? ReplayAlpha : _match.Clock != null ? _match.Clock.Alpha : 1f;

            // Live or in a replay, draw the bullets that exist now: the same code, but not
            // run as the match's own.
            var source = replay ? ReplayProjectiles : _system.Active;
            for (var i = 0; i < source.Count; i++)
            {
                var projectile = source[i];
                // A visual is made the first time an id is seen and kept by id, so each bullet
                // gets one set of objects across frames.
                if (!_visuals.TryGetValue(projectile.Id, out var visual))
                {
                    visual = Create(projectile);
                    _visuals.Add(projectile.Id, visual);
                }

                // Bullets are placed between the last two simulated positions by the clock's
                // alpha, so they move smoothly between ticks; with no clock, alpha of 1 puts them
                // at the latest position.
                var position = Vector3.Lerp(projectile.PreviousPosition, projectile.Position, alpha);
                // A zero velocity cannot be normalised or looked along, so a stopped bullet faces
                // forward instead.
                var direction = projectile.Velocity.sqrMagnitude > 0.0001f
                    ? projectile.Velocity.normalized : Vector3.forward;
                visual.Root.transform.SetPositionAndRotation(position, Quaternion.LookRotation(direction));
                if (visual.Streak != null)
                {
                    // Near the muzzle the streak is cut to the distance flown, so it never reaches
                    // back behind where the bullet started.
                    var tail = Mathf.Min(_bulletStreak, Vector3.Distance(visual.Start, position));
                    visual.Streak.SetPosition(0, position - direction * tail);
                    visual.Streak.SetPosition(1, position);

                    // A bullet is far smaller on screen at range than up close; widening it
                    // with distance keeps it readable out to the edge of the heightfield.
                    var minimum = MinimumWidth(position);
                    // The streak was built 0.05 m wide at its tail, so dividing the wanted width
                    // by 0.05 scales that tail to it; the floor of 1 keeps near shots at their
                    // built widths.
                    visual.Streak.widthMultiplier = Mathf.Max(1f, minimum / 0.05f);
                    if (visual.Trail != null)
                    {
                        visual.Trail.transform.position = position;
                        // The trail takes the wanted width directly, never less than 0.03 m, since
                        // its width curve runs from 1 down to 0.4 of this.
                        visual.Trail.widthMultiplier = Mathf.Max(0.03f, minimum);
                    }
                }
            }

            var delta = Time.deltaTime;
            // Walking backwards lets finished flashes be removed without skipping the next entry.
            for (var i = _flashes.Count - 1; i >= 0; i--)
            {
                var (light, age) = _flashes[i];
                age += delta;
                // The flash falls from 12 to 0 over 0.3 s; at 0.15 s it is at 6.
                light.intensity = Mathf.Lerp(12f, 0f, age / 0.3f);
                if (age >= 0.3f)
                {
                    light.enabled = false;
                    _flashes.RemoveAt(i);
                }
                else { _flashes[i] = (light, age); }
            }
        }

        private Visual Create(in ProjectileSystem.Projectile p)
        {
            var weapon = p.Weapon;
            var visual = new Visual { Start = p.Origin };
            // A weapon with its own projectile model gets a short trail on that model; without
            // one, a plain streak and a separate trail are built.
            if (weapon.ProjectilePrefab != null)
            {
                visual.Root = Instantiate(weapon.ProjectilePrefab, p.Position,
                    Quaternion.LookRotation(p.Velocity), transform);
                // This trail sits on the model itself, so Visual.Trail stays null and it is
                // destroyed with the model.
                var trail = visual.Root.AddComponent<TrailRenderer>();
                trail.time = 0.35f;
                trail.startWidth = 0.18f;
                trail.endWidth = 0f;
                trail.sharedMaterial = _streakMaterial;
                trail.startColor = _trailColor;
                trail.endColor = new Color(_trailColor.r, _trailColor.g, _trailColor.b, 0f);
                trail.shadowCastingMode = ShadowCastingMode.Off;
                trail.receiveShadows = false;
                trail.minVertexDistance = 0.2f;
            }
            else
            {
                visual.Root = new GameObject("Bullet");
                visual.Root.transform.SetParent(transform, false);
                var streak = visual.Root.AddComponent<LineRenderer>();
                streak.positionCount = 2;
                streak.useWorldSpace = true;
                streak.sharedMaterial = _bulletMaterial;
                // Thinner at the head, a little wider at the tail, so every bullet is the
                // same glowing line whatever the zoom does; LateUpdate widens it with range.
                streak.startWidth = 0.015f;
                streak.endWidth = 0.05f;
                streak.startColor = new Color(1f, 1f, 1f, 0f);
                streak.endColor = Color.white;
                streak.shadowCastingMode = ShadowCastingMode.Off;
                streak.receiveShadows = false;
                // Both ends start at the spawn point, so the first frame draws no line from the
                // origin.
                streak.SetPosition(0, p.Position);
                streak.SetPosition(1, p.Position);
                visual.Streak = streak;

                // A separate trail, in the bullet's own colour, covering the ground already
                // flown and the fall so far. Without it, a bullet's own frame-to-frame step
                // is the distance the streak drew, and the rest of the flight shows as gaps.
                var ground = new GameObject("BulletTrail");
                // The trail is not a child of the bullet, so it can stay and fade after the bullet
                // is destroyed.
                ground.transform.SetParent(transform, false);
                ground.transform.position = p.Position;
                var trail = ground.AddComponent<TrailRenderer>();
                trail.time = _bulletTrail;
                trail.widthCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.4f));
                trail.sharedMaterial = _bulletMaterial;
                trail.startColor = new Color(1f, 1f, 1f, 0.8f);
                trail.endColor = new Color(1f, 1f, 1f, 0f);
                trail.shadowCastingMode = ShadowCastingMode.Off;
                trail.receiveShadows = false;
                trail.minVertexDistance = 1f;
                visual.Trail = trail;
            }

            visual.Loop = AudioPlayer.PlayLoop(weapon.ProjectileSound, visual.Root.transform, 1f);
            return visual;
        }

        /// <summary>How wide a line should be for it to take about the same number of pixels
        /// on the current camera; the inverse of the perspective projection, at a distance.</summary>
        private float MinimumWidth(Vector3 point)
        {
            var camera = Camera.main;
            // Without a main camera the width falls back to 0.05 m, which leaves the streak at its
            // built width.
            if (camera == null) { return 0.05f; }
            var distance = Vector3.Distance(camera.transform.position, point);
            // Half the view height at this distance is distance times tan(fov/2); over the pixel
            // height that gives metres per pixel. At 100 m, a 60° view, 1080 px high and 4 px,
            // that is about 0.43 m.
            return 2f * distance * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad)
                / Mathf.Max(1, camera.pixelHeight) * _bulletPixels;
        }

        private void OnEnded(ProjectileSystem.Projectile p, Vector3 point)
        {
            // Only a bullet that still has a visual is torn down, so a second end for the same id
            // does nothing here, though the impact sound below still plays.
            if (_visuals.Remove(p.Id, out var visual))
            {
                AudioPlayer.StopLoop(visual.Loop);
                if (visual.Trail != null)
                {
                    // The trail stops emitting and is left to fade where the bullet ended,
                    // so the last path is still there after the bullet is gone.
                    visual.Trail.transform.position = point;
                    visual.Trail.emitting = false;
                    // The trail outlives the bullet by its own lifetime plus 0.1 s, long enough
                    // for its last segment to fade fully.
                    Destroy(visual.Trail.gameObject, visual.Trail.time + 0.1f);
                }
                Destroy(visual.Root);
            }

            // A bullet the match removes itself has not hit anything and makes no impact sound.
            if (_system == null || !_system.Removing)
            {
                AudioPlayer.Play(p.Weapon.ImpactSound, point, 1f);
            }
        }

        /// <summary>A warhead's burst where it settled, from the match's own event.</summary>
        private void ShowExplosion(Vector3 position, float radius)
        {
            // Explosions reuse a ring of six bursts and lights; a seventh explosion within a
            // burst's life takes over the oldest.
            var (fire, light) = _explosions[_nextExplosion];
            _nextExplosion = (_nextExplosion + 1) % _explosions.Count;
            fire.transform.position = position;
            var main = fire.main;
            // Speed and size scale with the radius; a radius of 5 throws fire at 3 to 8 m/s with
            // particles 2 to 4.5 m across.
            main.startSpeed = new ParticleSystem.MinMaxCurve(radius * 0.6f, radius * 1.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(radius * 0.4f, radius * 0.9f);
            fire.Emit(60);

            if (_smoke != null)
            {
                for (var i = 0; i < 18; i++)
                {
                    var shade = Color.Lerp(new Color(0.2f, 0.19f, 0.18f, 0.75f),
                        new Color(0.45f, 0.42f, 0.4f, 0.6f), Random.value);
                    var emitParams = new ParticleSystem.EmitParams
                    {
                        position = position + Random.insideUnitSphere * radius * 0.4f,
                        velocity = Random.insideUnitSphere * radius * 0.25f
                            + Vector3.up * Random.Range(0.6f, 1.6f),
                        startSize = Random.Range(radius * 0.6f, radius * 1.1f),
                        startLifetime = Random.Range(2.5f, 4f),
                        startColor = shade,
                        rotation = Random.Range(0f, 360f)
                    };
                    _smoke.Emit(emitParams, 1);
                }
            }

            light.transform.position = position + Vector3.up * 0.5f;
            light.range = radius * 3f;
            light.enabled = true;
            // A reused light may still be fading from its last explosion, so its old entry is
            // dropped and its fade restarts from zero.
            _flashes.RemoveAll(f => f.Light == light);
            _flashes.Add((light, 0f));
        }

        private ParticleSystem CreateSmoke()
        {
            var go = new GameObject("ExplosionSmoke");
            go.transform.SetParent(transform, false);
            var system = go.AddComponent<ParticleSystem>();
            // Stopped and cleared at once so nothing plays before its settings are in place;
            // particles only ever come from Emit.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.playOnAwake = false;
            main.loop = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 400;
            main.gravityModifier = -0.03f;

            // Warm air rises, so the plume drifts slowly up; a limit on its speed keeps the
            // puffs together, and they grow and fade as they go.
            var emission = system.emission;
            emission.enabled = false;
            var limit = system.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.limit = 0.8f;
            limit.dampen = 0.08f;
            var colour = system.colorOverLifetime;
            colour.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            colour.color = gradient;
            var size = system.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.8f));
            var rotation = system.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _smokeMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // The system is played with emission off, so it runs the puffs that Emit adds.
            system.Play();
            return system;
        }

        private (ParticleSystem Fire, Light Light) CreateExplosion()
        {
            var go = new GameObject("Explosion");
            go.transform.SetParent(transform, false);
            var fire = go.AddComponent<ParticleSystem>();
            // Stopped at creation so the burst only ever shows particles from Emit.
            fire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = fire.main;
            main.playOnAwake = false;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.8f, 2.2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.75f, 0.35f), new Color(1f, 0.45f, 0.15f));
            main.gravityModifier = -0.15f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 200;
            var emission = fire.emission;
            emission.enabled = false;
            var shape = fire.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.3f;
            // Fast at first, then slowed, but still able to rise: a burst that only ever
            // faded in place read as a flat flare rather than a rising cloud.
            var limit = fire.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.limit = 1.5f;
            limit.dampen = 0.25f;
            var colour = fire.colorOverLifetime;
            colour.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(new Color(1f, 0.5f, 0.2f), 0.35f),
                    new GradientColorKey(new Color(0.25f, 0.2f, 0.18f), 1f)
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0.8f, 0.4f),
                    new GradientAlphaKey(0f, 1f)
                });
            colour.color = gradient;
            var size = fire.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 0.6f, 1f, 1.6f));
            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _fireMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            var lightGo = new GameObject("Flash");
            lightGo.transform.SetParent(transform, false);
            var flash = lightGo.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = new Color(1f, 0.7f, 0.4f);
            flash.shadows = LightShadows.None;
            flash.enabled = false;
            return (fire, flash);
        }
    }
}
