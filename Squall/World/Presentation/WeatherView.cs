using Squall.Characters;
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
    /// The conditions of the match, written onto the world: the time of day is the sun
    /// and the sky, the weather is the fog and the falling rain. Reads
    /// <see cref="MatchSimulation.Conditions"/> and changes nothing the simulation reads.
    /// </summary>
    [DefaultExecutionOrder(-200)]
    public sealed class WeatherView : MonoBehaviour
    {
        /// <summary>Everything the sun, the sky, the water, the clouds and the fog take from
        /// the two settings: the light the scene is lit by, where that light comes from, and
        /// everything that is the sky.</summary>
        private struct Look
        {
            public Vector3 SunAngles;
            public Color SunColor;
            public float SunIntensity;
            public Color AmbientTint;
            public Color Zenith;
            public Color Horizon;
            public Color Below;
            public Color SunDisc;
            public Color CloudLit;
            public Color CloudShade;
            public float SunSize;
            public float SunGlow;
            public float CloudCover;
            public Color FogColor;
            public Vector2 FogRange;
            public Color WaterSky;
            public float MistBrightness;
            public float Exposure;
            public float Saturation;
            public Color Filter;
        }

        [SerializeField] private Material _rainMaterial;

        [SerializeField, Tooltip("The rain's loop (2D), played in rain.")]
        private AudioSource _rain;

        private MatchConditions _conditions;
        private ParticleSystem _rainParticles;
        private Transform _rainSpace;
        private float _roof;
        private bool _wasRoofed;

        /// <summary>Every renderer the weather put a replacement on, to be put back, and
        /// every object it created, to be destroyed. Whatever the weather does, it leaves
        /// the scene as it found it.</summary>
        private readonly List<(Renderer renderer, Material original)> _swapped = new();
        private readonly List<Object> _owned = new();

        // The surroundings as the scene set them, given back when the view goes.
        private bool _applied;
        private Material _sceneSky;
        private Color _sceneAmbientSky;
        private Color _sceneAmbientEquator;
        private Color _sceneAmbientGround;
        private Color _sceneFog;
        private float _sceneFogStart;
        private float _sceneFogEnd;

        /// <summary>How loud the rain's own loop (2D) plays. A roof overhead lowers it to
        /// 35% of this.</summary>
        private const float RainVolume = 0.7f;
        /// <summary>How much of the camera's fog-by-altitude cue stays under a proper fog.</summary>
        private const float FogLiftShare = 0.6f;

        /// <summary>The match's conditions, as the match says them.</summary>
        public MatchConditions Conditions => _conditions;

        /// <summary>Sets what the effects are built from. The conditions are the match's,
        /// read in <c>Start</c>.</summary>
        public void Configure(Material rainMaterial, AudioSource rain)
        {
            _rainMaterial = rainMaterial;
            _rain = rain;
        }

        private void Start()
        {
            // Prefers the simulation's current instance and only searches the scene when there is
            // none; with neither, the match is treated as clear.
            var simulation = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            _conditions = simulation != null ? simulation.Conditions : MatchConditions.Clear;
            // Clear conditions leave the scene untouched: nothing is captured, so OnDestroy
            // restores nothing and the scene's own look stands.
            if (_conditions.Equals(MatchConditions.Clear)) return;

            var look = LookOf(_conditions);
            Apply(in look);
            if (_conditions.Weather == Weather.Rain) BuildRain();

            // Under a proper fog the distance bands are doing the hiding, so the fog-by-altitude
            // cue eases off rather than piling on top of them.
            if (_conditions.Weather == Weather.Fog)
            {
                // Only the main camera's altitude cue is scaled, once at start; 0.6 of its
                // per-metre rate stays, so 0.05 becomes 0.03.
                var camera = Camera.main;
                if (camera != null && camera.TryGetComponent<FogByAltitude>(out var byAltitude))
                    byAltitude.PerMetre *= FogLiftShare;
            }
        }

        private void OnDestroy()
        {
            // Put the scene's own surroundings back.
            if (_applied)
            {
                // Restores only what Apply captured; the ambient colours were multiplied in place,
                // so they must be set back rather than divided.
                RenderSettings.skybox = _sceneSky;
                RenderSettings.ambientSkyColor = _sceneAmbientSky;
                RenderSettings.ambientEquatorColor = _sceneAmbientEquator;
                RenderSettings.ambientGroundColor = _sceneAmbientGround;
                RenderSettings.fogColor = _sceneFog;
                RenderSettings.fogStartDistance = _sceneFogStart;
                RenderSettings.fogEndDistance = _sceneFogEnd;
            }
            // Renderers destroyed since the swap are skipped; each surviving one gets back the
            // exact material it had.
            foreach (var (renderer, original) in _swapped)
                if (renderer != null) renderer.sharedMaterial = original;
            // Copies of the sky, water, mist and the grade profile are destroyed only after the
            // renderers stop pointing at them.
            foreach (var created in _owned) Destroy(created);
        }

        /// <summary>What a time and a weather <i>are</i>, read once.</summary>
        private static Look LookOf(MatchConditions conditions)
        {
            // The baseline is a clear day; the time switch overrides it, then the weather switch
            // adjusts that result, so weather always acts on the time's values.
            var look = new Look
            {
                SunAngles = new Vector3(42f, -35f, 0f),
                SunColor = new Color(1.000f, 0.950f, 0.880f),
                SunIntensity = 1.3f,
                AmbientTint = Color.white,
                Zenith = new Color(0.25f, 0.50f, 0.86f),
                Horizon = new Color(0.74f, 0.86f, 0.95f),
                Below = new Color(0.55f, 0.62f, 0.66f),
                SunDisc = new Color(1.000f, 0.950f, 0.820f),
                CloudLit = Color.white,
                CloudShade = new Color(0.72f, 0.78f, 0.88f),
                SunSize = 0.0025f,
                SunGlow = 0.55f,
                CloudCover = 0.48f,
                FogColor = new Color(0.74f, 0.86f, 0.95f),
                FogRange = new Vector2(300f, 1800f),
                WaterSky = new Color(0.72f, 0.86f, 1f),
                MistBrightness = 1f,
                Exposure = 0f,              // nudges the scene's own grade, in an EV
                Saturation = 0f,            // takes this much off, or puts it on
                Filter = Color.white,
            };

            switch (conditions.Time)
            {
                // The sun is set low and red, and the haze picks the colour up.
                case TimeOfDay.Dusk:
                    look.SunAngles = new Vector3(8f, -80f, 0f);
                    // The green channel reuses FogLiftShare as a plain 0.6, so changing that
                    // constant also shifts the sunset's colour.
                    look.SunColor = new Color(1.000f, FogLiftShare, 0.34f);
                    look.SunIntensity = 1.1f;
                    look.AmbientTint = new Color(0.78f, 0.62f, 0.58f);
                    look.Zenith = new Color(0.20f, 0.27f, 0.52f);
                    look.Horizon = new Color(0.98f, 0.62f, 0.42f);
                    look.Below = new Color(0.42f, 0.36f, 0.38f);
                    look.SunDisc = new Color(1.000f, 0.620f, 0.300f);
                    look.CloudLit = new Color(1.000f, 0.720f, 0.560f);
                    look.CloudShade = new Color(0.48f, 0.40f, 0.48f);
                    look.SunSize = 0.004f;
                    look.SunGlow = 1.2f;
                    look.FogColor = new Color(0.86f, 0.62f, 0.50f);
                    look.FogRange = new Vector2(250f, 1500f);
                    look.WaterSky = new Color(0.95f, 0.65f, 0.50f);
                    look.MistBrightness = 0.75f;
                    look.Filter = new Color(1f, 0.93f, 0.86f);
                    // Saturation here is an offset on the scene's grade, positive adds colour; the
                    // sum is clamped to -100..100 when applied.
                    look.Saturation = 6f;
                    break;

                // A moonlit night: a dark blue sky, a cold and faint light, and colour
                // going out of the scene.
                case TimeOfDay.Night:
                    look.SunAngles = new Vector3(38f, 150f, 0f);
                    look.SunColor = new Color(0.62f, 0.72f, 1.000f);
                    look.SunIntensity = 0.35f;
                    look.AmbientTint = new Color(0.30f, 0.36f, 0.55f);
                    look.Zenith = new Color(0.012f, 0.020f, 0.055f);
                    look.Horizon = new Color(0.060f, 0.090f, 0.170f);
                    look.Below = new Color(0.030f, 0.035f, 0.050f);
                    look.SunDisc = new Color(0.850f, 0.900f, 1.000f);
                    look.CloudLit = new Color(0.20f, 0.23f, 0.32f);
                    look.CloudShade = new Color(0.08f, 0.09f, 0.14f);
                    look.SunSize = 0.004f;
                    look.SunGlow = 0.15f;
                    look.FogColor = new Color(0.05f, 0.07f, 0.13f);
                    look.FogRange = new Vector2(150f, 1100f);
                    look.WaterSky = new Color(0.1f, 0.14f, 0.26f);
                    look.MistBrightness = 0.25f;
                    // Exposure is added in EV to the scene's post exposure, so 0.35 lifts a scene
                    // grade of 0.2 to 0.55.
                    look.Exposure = 0.35f;
                    look.Saturation = -30f;
                    look.Filter = new Color(0.82f, 0.90f, 1.000f);
                    break;
            }

            // How much of the day's light the storm colours keep.
            var overall = conditions.Time == TimeOfDay.Dusk ? 0.75f
                        : conditions.Time == TimeOfDay.Night   ? 0.30f : 1f;

            switch (conditions.Weather)
            {
                // An opaque, close fog that reads like a cloud bank settled on the map.
                case Weather.Fog:
                    look.FogColor = conditions.Time == TimeOfDay.Dusk
                        ? new Color(0.74f, 0.62f, 0.56f) : conditions.Time == TimeOfDay.Night
                            ? new Color(0.08f, 0.09f, 0.12f) : new Color(0.72f, 0.76f, 0.80f);
                    // Fog starts at 8 m and is complete at 230 m, far closer than any time's own
                    // range, so the weather always wins.
                    look.FogRange = new Vector2(8f, 230f);
                    look.Horizon = look.FogColor;
                    look.Below = look.FogColor;
                    // The zenith is 92% fog colour, so the sky reads as one bank with only a hint
                    // of the time's colour left.
                    look.Zenith = Color.Lerp(look.Zenith, look.FogColor, 0.92f);
                    look.CloudCover = 0.85f;
                    // Multipliers compound with the time's value: a night sun of 0.35 under fog is
                    // 0.1925.
                    look.SunIntensity *= 0.55f;
                    look.SunGlow *= 0.4f;
                    look.WaterSky = Color.Lerp(look.WaterSky, look.FogColor, FogLiftShare);
                    look.Saturation -= 10f;
                    break;

                // A dim, blue-grey storm sky under heavy cloud, its fog closing in.
                case Weather.Rain:
                    // The blue channel reuses FogLiftShare as 0.6; alpha is reset to 1 because the
                    // scaling by overall would otherwise dim it too.
                    var storm = new Color(0.50f, 0.55f, FogLiftShare) * overall;
                    storm.a = 1f;
                    look.FogColor = storm;
                    look.FogRange = new Vector2(40f, 700f);
                    look.Horizon = Color.Lerp(look.Horizon, storm, 0.75f);
                    look.Zenith = Color.Lerp(look.Zenith, storm * 0.8f, 0.8f);
                    look.Below = storm;
                    look.CloudCover = 0.97f;
                    look.CloudLit = Color.Lerp(look.CloudLit, new Color(FogLiftShare, 0.62f, 0.66f) * overall, 0.8f);
                    look.CloudShade = Color.Lerp(look.CloudShade, new Color(0.32f, 0.35f, 0.40f) * overall, 0.8f);
                    look.SunIntensity *= 0.45f;
                    look.SunGlow *= 0.2f;
                    look.AmbientTint *= 0.85f;
                    // The water takes the storm's sky.
                    look.WaterSky = Color.Lerp(look.WaterSky, storm, RainVolume);
                    look.Saturation -= 20f;
                    break;
            }

            return look;
        }

        /// <summary>Applies the sun, the sky, the water, the mist's own light, and the
        /// clouds, each from the same look.</summary>
        private void Apply(in Look look)
        {
            // Scene values are captured before anything is written, so OnDestroy can restore them;
            // Apply must run at most once or the capture would record the altered scene.
            _applied = true;
            _sceneSky = RenderSettings.skybox;
            _sceneAmbientSky = RenderSettings.ambientSkyColor;
            _sceneAmbientEquator = RenderSettings.ambientEquatorColor;
            _sceneAmbientGround = RenderSettings.ambientGroundColor;
            _sceneFog = RenderSettings.fogColor;
            _sceneFogStart = RenderSettings.fogStartDistance;
            _sceneFogEnd = RenderSettings.fogEndDistance;

            // The scene's own directional light.
            var sun = RenderSettings.sun;
            if (sun == null)
            {
                // Without a scene sun, the last directional light found is taken; if there is
                // none, the sun is left alone.
                foreach (var light in FindObjectsByType<Light>(FindObjectsInactive.Exclude))
                    if (light.type == LightType.Directional) sun = light;
            }
            if (sun != null)
            {
                sun.transform.rotation = Quaternion.Euler(look.SunAngles);
                sun.color = look.SunColor;
                sun.intensity = look.SunIntensity;
            }

            // Ambient colours are multiplied, not replaced, so the scene's own gradient keeps its
            // shape under the tint.
            RenderSettings.ambientSkyColor *= look.AmbientTint;
            RenderSettings.ambientEquatorColor *= look.AmbientTint;
            RenderSettings.ambientGroundColor *= look.AmbientTint;
            RenderSettings.fogColor = look.FogColor;
            RenderSettings.fogStartDistance = look.FogRange.x;
            RenderSettings.fogEndDistance = look.FogRange.y;

            // The scene's own procedural sky, re-coloured; never a panorama's shader.
            if (RenderSettings.skybox != null && RenderSettings.skybox.shader.name == "Squall/Sky")
            {
                // A copy is coloured, so the scene's sky asset itself is never written to.
                var sky = new Material(RenderSettings.skybox) { name = RenderSettings.skybox.name + " (match)" };
                Own(sky);
                sky.SetColor("_ZenithColor", look.Zenith);
                sky.SetColor("_HorizonColor", look.Horizon);
                sky.SetColor("_GroundColor", look.Below);
                sky.SetColor("_SunColor", look.SunDisc);
                sky.SetColor("_CloudColor", look.CloudLit);
                sky.SetColor("_CloudShade", look.CloudShade);
                sky.SetFloat("_SunSize", look.SunSize);
                sky.SetFloat("_SunGlow", look.SunGlow);
                sky.SetFloat("_CloudCover", look.CloudCover);
                RenderSettings.skybox = sky;
            }

            // The scene's own water and mist, each given a copy of itself to tint.
            var tinted = new Dictionary<Material, Material>();
            // Inactive renderers are included, so water or mist enabled later in the match is
            // tinted too.
            foreach (var renderer in FindObjectsByType<Renderer>(FindObjectsInactive.Include))
            {
                var source = renderer.sharedMaterial;
                if (source == null || source.shader == null) continue;
                var shader = source.shader.name;
                var isWater = shader == "Squall/Environment/Water";
                if (!isWater && shader != "Squall/Effects/Mist") continue;

                if (!tinted.TryGetValue(source, out var tint))
                {
                    tint = new Material(source) { name = source.name + " (match)" };
                    Own(tint);
                    if (isWater)
                    {
                        // The weather's sky, and a foam tinted toward its fog and dimmed with its light.
                        tint.SetColor("_SkyColor", look.WaterSky);
                        // Foam is brightness-limited to 35%, so a night mist of 0.25 still leaves
                        // foam at 0.35 of its blend.
                        tint.SetColor("_FoamColor", Color.Lerp(new Color(0.970f, 0.990f, 1f), look.FogColor, 0.5f) * Mathf.Max(0.35f, look.MistBrightness));
                    }
                    else if (tint.HasProperty("_BaseColor"))
                    {
                        // Only RGB is scaled; alpha is kept at 1 so the mist's transparency is
                        // unchanged.
                        tint.SetColor("_BaseColor", tint.GetColor("_BaseColor") * new Color(look.MistBrightness, look.MistBrightness, look.MistBrightness, 1f));
                    }
                    tinted[source] = tint;
                }
                // The original is recorded per renderer, not per material, so each can be restored
                // individually.
                _swapped.Add((renderer, source));
                renderer.sharedMaterial = tint;
            }

            // Exposure, saturation and a tint on top of the scene's own grade, in a global
            // volume of the view's own.
            if (look.Exposure != 0f || look.Saturation != 0f || look.Filter != Color.white)
            {
                // A volume is made only when the look grades anything; a plain day adds none.
                var grading = new GameObject("WeatherGrade").AddComponent<Volume>();
                grading.transform.SetParent(transform, false);
                grading.isGlobal = true;
                // Priority 10 puts this volume above the scene's grade; SceneGrade reads only
                // volumes below it so the two combine instead of this one replacing it.
                grading.priority = 10f;
                var profile = Own(ScriptableObject.CreateInstance<VolumeProfile>());
                var adjustments = profile.Add<ColorAdjustments>(true);
                SceneGrade(grading.priority, out var exposure, out var saturation, out var scene);
                adjustments.postExposure.Override(exposure + look.Exposure);
                // Scene saturation 90 plus sunset's 6 would be 96; fog's extra -10 leaves 86,
                // clamped to stay within URP's range.
                adjustments.saturation.Override(Mathf.Clamp(saturation + look.Saturation, -100f, 100f));
                // The filter multiplies the scene's own filter, so an existing tint is kept under
                // the weather's.
                adjustments.colorFilter.Override(scene * look.Filter);
                grading.sharedProfile = profile;
            }
        }

        /// <summary>The scene's own colour adjustments: those of the highest-priority global
        /// volume below <paramref name="below"/>, neutral when there is none.</summary>
        private static void SceneGrade(float below, out float exposure, out float saturation, out Color filter)
        {
            exposure = 0f;
            saturation = 0f;
            filter = Color.white;
            Volume winner = null;
            ColorAdjustments winning = null;
            foreach (var global in FindObjectsByType<Volume>())
            {
                // Only the global volumes beneath the view's own.
                if (!global.isGlobal || global.priority >= below) continue;
                // Profiles without an active colour adjustments component are ignored, even at
                // higher priority.
                if (global.sharedProfile == null || !global.sharedProfile.TryGet<ColorAdjustments>(out var found) || !found.active) continue;
                // On equal priority the first volume found wins.
                if (winner == null || global.priority > winner.priority) { winner = global; winning = found; }
            }
            if (winning == null) return;
            // Only overridden settings are read; others keep the neutral values set above.
            if (winning.postExposure.overrideState) exposure = winning.postExposure.value;
            if (winning.saturation.overrideState) saturation = winning.saturation.value;
            if (winning.colorFilter.overrideState) filter = winning.colorFilter.value;
        }

        private T Own<T>(T created) where T : Object
        {
            _owned.Add(created);
            return created;
        }

        /// <summary>
        /// The rain: one particle system in a square drop area that follows the camera.
        /// Simulated in its own space so the falling rain stays put, and slanted slightly
        /// as it falls. Darker at night.
        /// </summary>
        private void BuildRain()
        {
            // Without a material there is no rain at all; the sound loop still plays only if
            // LateUpdate finds particles, so it is silent too.
            if (_rainMaterial == null) return;

            var vessel = new GameObject("WeatherRain");
            _rainSpace = new GameObject("RainSpace").transform;
            _rainSpace.SetParent(transform, false);
            vessel.transform.SetParent(_rainSpace, false);

            _rainParticles = vessel.AddComponent<ParticleSystem>();
            // A new particle system plays on creation; it is stopped and cleared so setup applies
            // before any drop exists.
            _rainParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = _rainParticles.main;
            // Drops live in RainSpace, which moves with the camera, so particles already falling
            // move with it instead of trailing behind.
            main.simulationSpace = ParticleSystemSimulationSpace.Custom;
            main.customSimulationSpace = _rainSpace;
            main.startLifetime = 0.9f;
            // Start speed is zero; all motion comes from the world-space velocity below, keeping
            // the slant fixed regardless of camera turn.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.04f);
            main.startColor = _conditions.Time == TimeOfDay.Night
                ? new Color(0.55f, FogLiftShare, 0.7f, 0.42f)
                : new Color(0.82f, 0.84f, 0.9f, 0.48f);
            main.maxParticles = 3000;
            main.playOnAwake = false;

            var emission = _rainParticles.emission;
            // Emission starts off; LateUpdate sets the rate each frame from the roof test.
            emission.rateOverTime = 0f;

            var shape = _rainParticles.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(44f, 1f, 44f);

            // Falling down, slanted a little.
            var velocity = _rainParticles.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(1.5f, 3f);
            velocity.y = new ParticleSystem.MinMaxCurve(-38f, -32f);
            velocity.z = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);

            var emitterRenderer = vessel.GetComponent<ParticleSystemRenderer>();
            emitterRenderer.renderMode = ParticleSystemRenderMode.Stretch;
            // Streak length follows speed: at about 35 m/s, 0.035 stretches each drop to roughly
            // 1.2 times its size.
            emitterRenderer.velocityScale = 0.035f;
            emitterRenderer.lengthScale = 1f;
            emitterRenderer.sharedMaterial = _rainMaterial;
            emitterRenderer.shadowCastingMode = ShadowCastingMode.Off;
            emitterRenderer.receiveShadows = false;

            _rainParticles.Play();
        }

        private void LateUpdate()
        {
            if (_rainParticles == null) return;
            var camera = Camera.main;
            var cameraDelta = Time.deltaTime;

            // Under a roof the rain doesn't fall: anything overhead within 30 m counts as one.
            var roofed = camera != null && Physics.Raycast(camera.transform.position, Vector3.up, 30f, GameLayers.EnvironmentMask, QueryTriggerInteraction.Ignore);
            // The damped value eases only the sound; the particles switch instantly on the raw
            // test.
            _roof = MathUtil.Damp(_roof, roofed ? 1f : 0f, 6f, cameraDelta);

            // The instant the camera gets under cover the rain goes, and whatever is
            // already airborne with it.
            if (roofed && !_wasRoofed) _rainParticles.Clear();
            _wasRoofed = roofed;
            var emission = _rainParticles.emission;
            emission.rateOverTime = roofed ? 0f : 2200f;

            // The drop area sits above the camera and a little ahead of it.
            if (camera != null)
            {
                _rainSpace.SetPositionAndRotation(camera.transform.position, Quaternion.identity);
                // 16 m up and 8 m along the camera's forward; with 32-38 m/s fall and 0.9 s life,
                // drops reach about 15 m below spawn, near the camera's height.
                _rainParticles.transform.localPosition = Vector3.up * 16f
                    + camera.transform.forward * 8f;
            }

            // The rain's own loop drops to 35% under a roof.
            if (_rain != null)
            {
                // Under full cover this is 0.7 × 0.35 = 0.245 before the player's ambience volume.
                _rain.volume = RainVolume * Mathf.Lerp(1f, 0.35f, _roof) * UserSettings.Volume(SoundCategory.Ambience);
                // The loop is restarted whenever it has stopped, so it plays whenever rain
                // particles exist.
                if (!_rain.isPlaying && _rain.clip != null) _rain.Play();
              }
        }
    }
}
