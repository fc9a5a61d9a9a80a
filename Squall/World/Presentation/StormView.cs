/*
 * Draws a cylindrical cloud wall around the active storm and layers weather onto the main camera's
 * view according to how far past the storm edge the camera stands. Start builds every runtime
 * object once: the shared wall mesh, the bolt lines, the rain particles, a global post-processing
 * volume and two thunder sources. LateUpdate then runs each frame. It places the shells, computes
 * the camera's signed distance to the edge, and passes the result to SetInside (fog, grade, rain,
 * rain sound) and then to UpdateLightning (flash timer, strikes). The damped _inside value speeds
 * up strikes, and the flash value brightens the grade's exposure one frame later.
 */
using Squall.Characters;
using System;
using System.Collections.Generic;
using Squall.Audio;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Squall.World.Presentation
{
    /// <summary>
    /// The edge of the world: a vertical sheet of cloud that traces the storm
    /// perimeter, plus the weather that sells it — lightning, a global flash,
    /// the perimeter rumble at its nearest point, rain, fog and a storm grade
    /// for whoever stands inside it.
    /// </summary>
    /// <remarks>
    /// Everything is built in code: the mesh is a unit cylinder shell shared by
    /// an inner and a darker outer renderer, each scaled to the storm radius.
    /// Fog is borrowed while inside the storm and its colour is given back when
    /// this component is disabled.
    ///
    /// Lightning touches the global shader through two properties:
    /// <c>_StormFlash</c> (0..1 over 0.7 s) and <c>_StormFlashPos</c>, the
    /// position of the strike. A strike is a jittered LineRenderer bolt with
    /// branches; the thunder plays from the strike point, delayed by the distance
    /// to the listener at 343 m/s.
    /// </remarks>
    [DefaultExecutionOrder(100)]
    public sealed class StormView : MonoBehaviour
    {
        /// <summary>
        /// Quads around the ring. BuildMesh makes (128 + 1) * 2 = 258 vertices, repeating the seam
        /// column so u can run from 0 to 1 without wrapping.
        /// </summary>
        private const int Segments = 128;
        private static readonly int FlashId = Shader.PropertyToID("_StormFlash");
        private static readonly int FlashPositionId = Shader.PropertyToID("_StormFlashPos");
        /// <summary>
        /// Set to 1 only on the outer shell's material copy, which marks that copy apart from the
        /// inner shell's material.
        /// </summary>
        private static readonly int LayerId = Shader.PropertyToID("_Layer");

        /// <summary>
        /// Local Y of the wall's lower ring. Together with _height it also fixes the minimum bolt
        /// top in Strike: -60 + 900 * 0.62 = 498 m.
        /// </summary>
        [SerializeField] private float _bottom = -60f;
        [SerializeField] private float _height = 900f;

        /// <summary>
        /// Added to the storm radius for the outer shell's scale, so a 300 m storm gets a 345 m
        /// outer ring.
        /// </summary>
        [SerializeField, Tooltip("Metres beyond the edge of the second, darker shell of cloud.")]
        private float _outerShell = 45f;

        /// <summary>
        /// Index 0 is always the inner shell. Index 1 exists only when a material was set at Start.
        /// PlaceShells and OnDestroy both rely on this order.
        /// </summary>
        private readonly List<Transform> _shells = new();

        [SerializeField] private AudioClip[] _thunder = Array.Empty<AudioClip>();
        /// <summary>
        /// The countdown drains at dt * (1 + 2 * _inside). Fully inside the storm, a drawn 4..11 s
        /// interval therefore passes in about 1.3..3.7 s.
        /// </summary>
        [SerializeField, Tooltip("Seconds between strikes (min, max); a third of that while in the storm.")]
        private Vector2 _strikeInterval = new(4f, 11f);

        /// <summary>
        /// Treated as an arc length. Strike divides it by the radius to get a half-angle, which is
        /// capped at 2 radians.
        /// </summary>
        [SerializeField, Tooltip("How far along the wall from the listener's nearest point strikes fall (m).")]
        private float _strikeSpread = 700f;

        [Header("Inside the storm")]
        [SerializeField] private AudioSource _rain;
        [SerializeField] private Material _rainMaterial;
        [SerializeField] private Color _fogColor = new(0.27f, 0.21f, 0.38f);

        [SerializeField, Tooltip("Fog start and end (m) inside the storm.")]
        private Vector2 _fogRange = new(0f, 150f);

        /// <summary>
        /// These three grade values are copied into the profile once in BuildGrade. Only _exposure
        /// is reapplied every frame in SetInside, so inspector changes to the other two do not show
        /// while running.
        /// </summary>
        [SerializeField, Range(-100f, 0f)] private float _saturation = -45f;
        [SerializeField] private Color _colorFilter = new(0.8f, 0.72f, 1f);
        [SerializeField] private float _exposure = -0.45f;

        private Transform _wallRoot;
        private ParticleSystem _rainParticles;
        private Transform _rainSpace;
        private Volume _volume;
        private ColorAdjustments _grade;
        /// <summary>
        /// Strikes alternate between the two sources, so a second strike while the first thunder is
        /// still delayed or playing does not cut it off.
        /// </summary>
        private AudioSource[] _thunderSources;
        private int _nextThunderSource;

        /// <summary>
        /// Damped 0..1 amount in the storm, read by SetInside and by the strike rate.
        /// </summary>
        private float _inside;
        /// <summary>
        /// Damped 0..1 cover overhead, used only to muffle the rain sound.
        /// </summary>
        private float _roof;
        /// <summary>
        /// Previous frame's raw roof result, so falling rain is cleared only on the frame cover
        /// begins.
        /// </summary>
        private bool _wasRoofed;
        /// <summary>
        /// -1 means the rumble's authored volume has not been captured yet.
        /// </summary>
        private float _rumbleVolume = -1f;

        /// <summary>
        /// Element 0 is the main bolt. The others are branches that start at one of its points.
        /// </summary>
        private readonly LineRenderer[] _bolts = new LineRenderer[3];
        private float _flash;
        /// <summary>
        /// Both ages start far past the 0.7 s flash and 0.2 s bolt windows, so nothing shows before
        /// the first strike.
        /// </summary>
        private float _flashAge = 99f;
        private float _boltAge = 99f;
        private float _nextStrike = 3f;

        private Color _baseFogColor;
        private float _baseFogStart;
        private float _baseFogEnd;
        /// <summary>
        /// NaN means nothing has been written yet, which makes the first SetInside call take the
        /// current fog distances as its base.
        /// </summary>
        private float _appliedFogStart = float.NaN;
        private float _appliedFogEnd = float.NaN;

        /// <summary>0 outside, 1 deep inside the storm.</summary>
        public float Inside => _inside;

        /// <summary>Handed over once the storm exists.</summary>
        public void Configure(StormSystem storm, Material material, AudioSource rumble)
        {
            // Only references are stored here. Start reads the material when it builds the shells,
            // so a material passed after Start never reaches the wall, while the storm is read
            // fresh every frame.
            _storm = storm;
            _material = material;
            _rumble = rumble;
        }

        /// <summary>Lightning, thunder, rain — driven from the storm event and each listener's position.</summary>
        public void ConfigureWeather(Material boltMaterial, AudioClip[] thunder, AudioSource rain, Material rainMaterial)
        {
            _boltMaterial = boltMaterial;
            // A null array becomes empty, so Strike's length check is enough to skip thunder.
            _thunder = thunder ?? Array.Empty<AudioClip>();
            _rain = rain;
            _rainMaterial = rainMaterial;
        }

        [SerializeField] private StormSystem _storm;

        [SerializeField] private Material _material;

        [SerializeField, Tooltip("Rumble played at the nearest point of the edge.")]
        private AudioSource _rumble;

        [Header("Lightning")]
        [SerializeField] private Material _boltMaterial;

        /// <summary>0 at 5 m outside the edge, 1 at 20 m inside, smoothed between.</summary>
        public static float InsideAmount(float signedDistance)
            => Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-5f, 20f, signedDistance));

        private void Start()
        {
            // One root holds both shells, so LateUpdate can hide the whole wall with a single
            // SetActive call.
            _wallRoot = new GameObject("StormWall").transform;
            _wallRoot.SetParent(transform, false);

            var mesh = BuildMesh();
            _shells.Add(Shell("Inner", mesh, _material));
            // Without a material only the inner shell is built. The outer copy made here belongs
            // to this component and is destroyed in OnDestroy.
            if (_material != null)
            {
                var outer = new Material(_material) { name = _material.name + " (outer)" };
                outer.SetFloat(LayerId, 1f);
                // Darkens only the copy's _LitColor, by 20%; the configured material stays
                // untouched.
                outer.SetColor("_LitColor", outer.GetColor("_LitColor") * 0.8f);
                _shells.Add(Shell("Outer", mesh, outer));
            }

            // Three lines: the first is named Bolt, the rest Branch. All stay disabled until
            // Strike fills them with points.
            for (var i = 0; i < _bolts.Length; i++) _bolts[i] = Bolt(i == 0 ? "Bolt" : "Branch");
            BuildRain();
            BuildGrade();

            // Fully 3D sources with logarithmic rolloff between 250 m and 5000 m. Doppler is off
            // so a moving camera does not bend the thunder's pitch.
            _thunderSources = new AudioSource[2];
            for (var i = 0; i < _thunderSources.Length; i++)
            {
                var source = new GameObject("Thunder").AddComponent<AudioSource>();
                source.transform.SetParent(transform, false);
                source.playOnAwake = false;
                source.spatialBlend = 1f;
                source.rolloffMode = AudioRolloffMode.Logarithmic;
                source.minDistance = 250f;
                source.maxDistance = 5000f;
                source.dopplerLevel = 0f;
                _thunderSources[i] = source;
            }

            // The fog colour base is captured once here and restored in OnDisable. Fog distances
            // are tracked separately in SetInside.
            _baseFogColor = RenderSettings.fogColor;
            Shader.SetGlobalFloat(FlashId, 0f);
        }

        private Transform Shell(string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_wallRoot, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return go.transform;
        }

        private LineRenderer Bolt(string name)
        {
            var go = new GameObject(name);
            var line = go.AddComponent<LineRenderer>();
            line.transform.SetParent(transform, false);
            line.sharedMaterial = _boltMaterial;
            line.useWorldSpace = true;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.numCapVertices = 2;
            line.enabled = false;
            return line;
        }

        private void BuildRain()
        {
            // Without a rain material no particles are built. _rainParticles and _rainSpace then
            // stay null, and SetInside checks for that.
            if (_rainMaterial == null) return;

            var go = new GameObject("Rain");
            // SetInside moves RainSpace to the camera each frame. Particles simulated in that
            // custom space follow the camera, so the rain box stays around the listener.
            _rainSpace = new GameObject("RainSpace").transform;
            _rainSpace.SetParent(transform, false);
            go.transform.SetParent(_rainSpace, false);
            _rainParticles = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before its modules are set. It is played at the
            // end with zero emission, and SetInside raises the rate.
            _rainParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = _rainParticles.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Custom;
            main.customSimulationSpace = _rainSpace;
            main.startLifetime = 0.9f;
            main.startSpeed = 0f;
            // Start speed is zero, so all motion comes from velocity over lifetime. Falling at
            // 34..40 m/s for 0.9 s, a drop covers about 31..36 m, enough to pass the camera from
            // the emitter 16 m above it.
            main.startSize = new ParticleSystem.MinMaxCurve(0.025f, 0.045f);
            main.startColor = new Color(0.82f, 0.8f, 0.95f, 0.38f);
            // At full rate 3200 per second over a 0.9 s life, about 2880 drops are alive, under
            // this cap.
            main.maxParticles = 4000;
            main.playOnAwake = false;

            var emission = _rainParticles.emission;
            emission.rateOverTime = 0f;

            var shape = _rainParticles.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(44f, 1f, 44f);

            var velocity = _rainParticles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(5f, 8f);
            velocity.y = new ParticleSystem.MinMaxCurve(-40f, -34f);
            velocity.z = new ParticleSystem.MinMaxCurve(1f, 3f);

            var drawer = go.GetComponent<ParticleSystemRenderer>();
            // Drops are drawn as streaks that lengthen with speed: at about 37 m/s, a scale of
            // 0.035 adds roughly 1.3 m.
            drawer.renderMode = ParticleSystemRenderMode.Stretch;
            drawer.velocityScale = 0.035f;
            drawer.lengthScale = 1f;
            drawer.sharedMaterial = _rainMaterial;
            drawer.shadowCastingMode = ShadowCastingMode.Off;
            drawer.receiveShadows = false;

            _rainParticles.Play();
        }

        private void BuildGrade()
        {
            var go = new GameObject("StormGrade");
            go.transform.SetParent(transform, false);
            _volume = go.AddComponent<Volume>();
            // A global volume at priority 50 whose weight starts at 0. SetInside sets the weight
            // to _inside, so the grade fades in with the storm.
            _volume.isGlobal = true;
            _volume.priority = 50f;
            _volume.weight = 0f;

            // The profile is created at runtime and destroyed in OnDestroy.
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "StormGrade";
            _grade = profile.Add<ColorAdjustments>(true);
            _grade.saturation.Override(_saturation);
            _grade.colorFilter.Override(_colorFilter);
            _grade.postExposure.Override(_exposure);
            var vignette = profile.Add<Vignette>(true);
            vignette.intensity.Override(0.38f);
            vignette.smoothness.Override(0.6f);
            vignette.color.Override(new Color(0.16f, 0.04f, 0.28f));
            _volume.sharedProfile = profile;
        }

        /// <summary>Clear the flash and give the fog colour back if this presenter goes away first.</summary>
        private void OnDisable()
        {
            Shader.SetGlobalFloat(FlashId, 0f);
            // _wallRoot is non-null only once Start has run, which means _baseFogColor holds a
            // captured value. Fog distances are not restored here.
            if (_wallRoot != null) RenderSettings.fogColor = _baseFogColor;
        }

        private void OnDestroy()
        {
            if (_volume != null && _volume.sharedProfile != null) Destroy(_volume.sharedProfile);
            if (_shells.Count > 1) Destroy(_shells[1].GetComponent<MeshRenderer>().sharedMaterial);
        }

        private void LateUpdate()
        {
            var dt = Time.deltaTime;
            var liveStorm = _storm != null && _storm.Active;
            // A radius of 0.5 m or less hides the wall, though weather still runs while the storm
            // is active.
            var wallUp = liveStorm && _storm.Radius > 0.5f;
            // SetActive is called only when the state changes.
            if (_wallRoot.gameObject.activeSelf != wallUp) _wallRoot.gameObject.SetActive(wallUp);

            var listener = Camera.main;
            // Without a storm or a camera, lightning is reset at once. SetInside(0) lets fog,
            // grade and rain fade out through damping instead of snapping off.
            if (!liveStorm || listener == null)
            {
                if (_rumble != null && _rumble.isPlaying) _rumble.Stop();
                _flashAge = 99f;
                _boltAge = 99f;
                _flash = 0f;
                Shader.SetGlobalFloat(FlashId, 0f);
                foreach (var bolt in _bolts) bolt.enabled = false;
                SetInside(0f, dt, listener);
                return;
            }

            // The centre is flattened to y = 0, so the shells stand at ground level whatever the
            // storm's height.
            var center = new Vector3(_storm.Center.x, 0f, _storm.Center.z);
            if (wallUp) PlaceShells(center);

            var position = listener.transform.position;
            var offset = position - center;
            offset.y = 0f;
            // Within 1 m of the centre the direction is undefined, so +Z is used instead of
            // normalizing a near-zero vector.
            var outward = offset.sqrMagnitude > 1f ? offset.normalized : Vector3.forward;

            // Horizontal distance minus radius is positive beyond the edge. With radius 200: at
            // 195 m it is -5 (amount 0), at 207.5 m it is 7.5 (0.5), and at 220 m it is 20 (1).
            SetInside(InsideAmount(offset.magnitude - _storm.Radius), dt, listener);
            UpdateLightning(dt, center, outward, position);

            if (_rumble == null) return;
            // The rumble sits on the circle in the camera's direction and at the camera's height,
            // so only horizontal distance to the edge sets its loudness.
            var nearest = center + outward * _storm.Radius;
            _rumble.transform.position = new Vector3(nearest.x, position.y, nearest.z);
            // The authored volume is captured once and then scaled by the Ambience setting each
            // frame, so the scaling never compounds.
            if (_rumbleVolume < 0f) _rumbleVolume = _rumble.volume;
            _rumble.volume = _rumbleVolume * UserSettings.Volume(SoundCategory.Ambience);
            if (!_rumble.isPlaying && _rumble.clip != null) _rumble.Play();
        }

        /// <summary>Both shells centred on the storm and scaled to its radius.</summary>
        private void PlaceShells(Vector3 center)
        {
            _shells[0].position = center;
            // X and Z scale the unit ring to the radius. Y stays 1, so _bottom and _height remain
            // in metres.
            _shells[0].localScale = new Vector3(_storm.Radius, 1f, _storm.Radius);
            if (_shells.Count > 1)
            {
                _shells[1].position = center;
                _shells[1].localScale = new Vector3(_storm.Radius + _outerShell, 1f, _storm.Radius + _outerShell);
            }
        }

        /// <summary>The fade, fog, grade, rain and rain sound for the listener's place in the storm.</summary>
        private void SetInside(float target, float dt, Camera listener)
        {
            // Rate 2.5 smooths the approach. Below 0.002 with a zero target, the value snaps to
            // exactly 0 so the roof test and the rain stop can trigger.
            _inside = MathUtil.Damp(_inside, target, 2.5f, dt);
            if (_inside < 0.002f && target <= 0f) _inside = 0f;

            // Fog is borrowed: if something else changed it since the last write,
            // its values become the new base to blend from.
            if (float.IsNaN(_appliedFogStart) || !Mathf.Approximately(RenderSettings.fogStartDistance, _appliedFogStart)
                                              || !Mathf.Approximately(RenderSettings.fogEndDistance, _appliedFogEnd))
            {
                _baseFogStart = RenderSettings.fogStartDistance;
                _baseFogEnd = RenderSettings.fogEndDistance;
            }
            // With base fog 20..300 m and _inside 0.5, this gives start 10 m and end 225 m.
            _appliedFogStart = Mathf.Lerp(_baseFogStart, _fogRange.x, _inside);
            _appliedFogEnd = Mathf.Lerp(_baseFogEnd, _fogRange.y, _inside);
            RenderSettings.fogStartDistance = _appliedFogStart;
            RenderSettings.fogEndDistance = _appliedFogEnd;
            // The colour always blends from the colour captured at Start, unlike the distances.
            RenderSettings.fogColor = Color.Lerp(_baseFogColor, _fogColor, _inside);

            if (_volume != null)
            {
                _volume.weight = _inside;
                // _flash still holds last frame's value, because UpdateLightning runs after this
                // call. A full flash gives -0.45 + 1.4 = 0.95, and since the weight is _inside it
                // shows only in the storm.
                _grade.postExposure.value = _exposure + _flash * 1.4f;
            }

            // The roof test only runs while the listener is inside the storm. It looks 30 m
            // straight up on the layers in GameLayers.EnvironmentMask and ignores triggers.
            var roofed = listener != null && _inside > 0f
                && Physics.Raycast(listener.transform.position, Vector3.up, 30f, GameLayers.EnvironmentMask, QueryTriggerInteraction.Ignore);
            // A faster rate than _inside, so the rain sound muffles quickly on entering cover.
            _roof = MathUtil.Damp(_roof, roofed ? 1f : 0f, 6f, dt);

            if (_rainParticles != null)
            {
                // On the frame cover starts, drops already falling are cleared so none show under
                // the roof.
                if (roofed && !_wasRoofed) _rainParticles.Clear();
                _wasRoofed = roofed;
                var emission = _rainParticles.emission;
                // Emission is 0 under cover, otherwise 3200 per second at full storm.
                emission.rateOverTime = roofed ? 0f : 3200f * _inside;
                if (listener != null)
                {
                    _rainSpace.SetPositionAndRotation(listener.transform.position, Quaternion.identity);
                    // The emitter sits 16 m above the camera and 8 m along its forward, which
                    // includes pitch, so looking up or down shifts the box.
                    _rainParticles.transform.localPosition = Vector3.up * 16f + listener.transform.forward * 8f;
                }
            }

            if (_rain != null)
            {
                // Cover cuts the volume to 35%: fully inside and fully roofed at full Ambience
                // gives 0.35.
                _rain.volume = _inside * Mathf.Lerp(1f, 0.35f, _roof) * UserSettings.Volume(SoundCategory.Ambience);
                if (_inside > 0f && !_rain.isPlaying && _rain.clip != null) _rain.Play();
                else if (_inside <= 0f && _rain.isPlaying) _rain.Stop();
            }
        }

        /// <summary>Full flash, a short dip, a second flash, then a fade to nothing at 0.7 s.</summary>
        public static float FlashCurve(float age)
        {
            if (age < 0f || age > 0.7f) return 0f;
            if (age < 0.05f) return 1f;
            if (age < 0.09f) return 0.25f;
            if (age < 0.14f) return 0.85f;
            // The fade runs from 0.14 s to 0.7 s. At 0.42 s it gives 0.85 * (1 - 0.5)^2 = 0.2125.
            return 0.85f * Mathf.Pow(1f - (age - 0.14f) / 0.56f, 2f);
        }

        /// <summary>Advances the flash, shows the bolts in two short pulses and times the next strike.</summary>
        private void UpdateLightning(float dt, Vector3 center, Vector3 outward, Vector3 eye)
        {
            _flashAge += dt;
            _boltAge += dt;
            _flash = FlashCurve(_flashAge);
            Shader.SetGlobalFloat(FlashId, _flash);
            // Bolts show in two pulses, 0..0.06 s and 0.09..0.2 s, matching the flash's dip. The
            // position-count check keeps never-drawn lines hidden.
            var drawn = _boltAge < 0.06f || (_boltAge > 0.09f && _boltAge < 0.2f);
            foreach (var bolt in _bolts) bolt.enabled = drawn && bolt.positionCount > 0;

            _nextStrike -= dt * (1f + 2f * _inside);
            if (_nextStrike > 0f) return;
            // The next interval is drawn before striking. The countdown is reset rather than
            // accumulated, so any overshoot is dropped.
            _nextStrike = UnityEngine.Random.Range(_strikeInterval.x, _strikeInterval.y);
            Strike(center, outward, eye);
        }

        private void Strike(Vector3 center, Vector3 outward, Vector3 eye)
        {
            var radius = _storm.Radius;
            // The strike is centred on the camera's own bearing from the storm centre.
            var angle = Mathf.Atan2(outward.z, outward.x);

            // The half-angle in radians is the spread arc over the radius, with the radius floored
            // at 50 m. At 1000 m that is ±0.7 rad, about ±700 m of wall. At 350 m or less it hits
            // the 2 rad cap.
            var halfSpread = Mathf.Min(_strikeSpread / Mathf.Max(radius, 50f), 2f);
            angle += UnityEngine.Random.Range(-halfSpread, halfSpread);
            var outwardNow = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            // The strike lands 6 m inside the wall, clamped at the centre for small storms.
            var point = center + outwardNow * Mathf.Max(0f, radius - 6f);

            // A downward ray from 1500 m over 3000 m on all layers, ignoring triggers, finds the
            // ground. The floor is clamped at 0, and a miss also gives 0.
            var floor = Physics.Raycast(point + Vector3.up * 1500f, Vector3.down, out var hit,
                                        3000f, -1, QueryTriggerInteraction.Ignore)
                ? Mathf.Max(hit.point.y, 0f)
                : 0f;
            // The top is at least 250 m above the floor and at least 62% up the wall.
            var top = Mathf.Max(floor + 250f, _bottom + _height * 0.62f);

            var across = new Vector3(-outwardNow.z, 0f, outwardNow.x);
            // Distance is measured horizontally, at the camera's height.
            var distance = Vector3.Distance(eye, new Vector3(point.x, eye.y, point.z));
            // Width is 0.6% of the distance, clamped: at 500 m it is 3 m, and at 2000 m it would
            // be 12 m but is held to 8.
            var width = Mathf.Clamp(distance * 0.006f, 1.2f, 8f);
            DrawBolt(_bolts[0], new Vector3(point.x, top, point.z), new Vector3(point.x, floor, point.z),
                     across, outwardNow, width, 18, 40f);
            for (var i = 1; i < _bolts.Length; i++)
            {
                var taken = _bolts[0];
                // The integer range excludes its maximum, so with the main bolt's 18 points a
                // branch starts at point 3..12.
                var from = UnityEngine.Random.Range(3, taken.positionCount - 5);
                var end = taken.GetPosition(from)
                    + Vector3.down * UnityEngine.Random.Range(60f, 160f)
                    + across * UnityEngine.Random.Range(-80f, 80f);
                DrawBolt(_bolts[i], taken.GetPosition(from), end, across, outwardNow, width * 0.5f, 7, 14f);
            }

            _boltAge = 0f;
            _flashAge = 0f;
            // Y is the bolt's vertical midpoint.
            Shader.SetGlobalVector(FlashPositionId, new Vector4(point.x, (floor + top) * 0.5f, point.z, 380f));

            // Without thunder clips a strike is only visual.
            if (_thunder.Length == 0) return;
            var source = _thunderSources[_nextThunderSource];
            _nextThunderSource = (_nextThunderSource + 1) % _thunderSources.Length;
            source.transform.position = new Vector3(point.x, eye.y + 30f, point.z);
            source.clip = _thunder[UnityEngine.Random.Range(0, _thunder.Length)];
            source.volume = UserSettings.Volume(SoundCategory.Ambience);
            source.pitch = UnityEngine.Random.Range(0.9f, 1.05f);
            // Sound travels at 343 m/s, so 1000 m gives about 2.9 s. The delay is capped at 8 s,
            // reached at about 2744 m.
            source.PlayDelayed(Mathf.Min(distance / 343f, 8f));
        }

        private static void DrawBolt(LineRenderer line, Vector3 from, Vector3 to, Vector3 tangent, Vector3 normal,
                                     float width, int count, float jag)
        {
            // Count must be at least 2, because t divides by count - 1. Callers pass 18 and 7.
            line.positionCount = count;
            for (var i = 0; i < count; i++)
            {
                var t = i / (float)(count - 1);
                var p = Vector3.Lerp(from, to, t);
                // The endpoints stay exact. Inner points jitter by ±jag along the tangent and by
                // ±0.3 jag along the normal.
                if (i > 0 && i < count - 1)
                    p += tangent * UnityEngine.Random.Range(-jag, jag)
                       + normal * UnityEngine.Random.Range(-jag, jag) * 0.3f;
                line.SetPosition(i, p);
            }
            // Each line tapers to 45% of its starting width.
            line.widthCurve = new AnimationCurve(new Keyframe(0f, width), new Keyframe(1f, width * 0.45f));
        }

        private Mesh BuildMesh()
        {
            // Each angle step contributes a bottom and a top vertex. The extra step repeats the
            // seam at u = 1.
            var vertexCount = (Segments + 1) * 2;
            var vertices = new Vector3[vertexCount];
            var uv = new Vector2[vertexCount];
            var triangles = new int[Segments * 6];
            for (var i = 0; i <= Segments; i++)
            {
                var angle = i / (float)Segments * Mathf.PI * 2f;
                var p = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                vertices[i * 2] = p + Vector3.up * _bottom;
                vertices[i * 2 + 1] = p + Vector3.up * (_bottom + _height);
                uv[i * 2] = new Vector2(i / (float)Segments, 0f);
                uv[i * 2 + 1] = new Vector2(i / (float)Segments, 1f);
                // The last column only closes the ring's vertices, since the quad before it
                // already uses them.
                if (i == Segments) continue;
                var t = i * 6;
                var v = i * 2;
                // Each quad joins the column at v with the one at v + 2 as two triangles sharing
                // the v + 1 to v + 2 edge.
                triangles[t] = v;      triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
                triangles[t + 3] = v + 1; triangles[t + 4] = v + 3; triangles[t + 5] = v + 2;
            }

            var mesh = new Mesh { name = "StormWall" };
            mesh.vertices = vertices;
            mesh.uv = uv;
            mesh.triangles = triangles;

            // The unit ring is scaled by the storm radius, so the bounds must cover any scale.
            mesh.bounds = new Bounds(Vector3.up * (_bottom + _height * 0.5f), new Vector3(2f, _height, 2f) * 10000f);
            return mesh;
        }
    }
}
