using UnityEngine;
using UnityEngine.Rendering;
using Squall.Audio;

namespace Squall.Items
{
}

namespace Squall.Items.Presentation
{
    /// <summary>
    /// A falling crate tells you it is coming: a balloon holds it, smoke streams out
    /// of its lid and a beacon light pulses. On landing the balloon lets go and
    /// drifts off; opening the crate puts the smoke and the beacon out.
    /// </summary>
    [RequireComponent(typeof(SupplyDrop))]
    public sealed class SupplyDropView : MonoBehaviour
    {
        [SerializeField]
        private Transform _balloon;
        [SerializeField] private Material _smokeMaterial;
        [SerializeField] private Light _beacon;
        [SerializeField] private SoundSet _landSound;
        [SerializeField] private Color _smokeColor = new Color(0.55f, 0.35f, 0.95f, 0.55f);

        private SupplyDrop _drop;
        private LootContainer _container;
        private ParticleSystem _smoke;
        private float _landedAt = -1f;
        private Vector3 _balloonDrift;

        public void Configure(Transform balloon, Material smokeMaterial, Light beacon, SoundSet landSound)
        {
            _balloon = balloon;
            _smokeMaterial = smokeMaterial;
            _beacon = beacon;
            _landSound = landSound;
        }

        private void Awake()
        {
            _drop = GetComponent<SupplyDrop>();
            // Assumes a LootContainer on the same object; OnEnable subscribes to it without a null
            // check.
            _container = GetComponent<LootContainer>();
            _smoke = CreateSmoke();
        }

        private void OnEnable()
        {
            _drop.Touchdown += OnTouchdown;
            _container.Opened += OnOpened;
        }

        private void OnDisable()
        {
            _drop.Touchdown -= OnTouchdown;
            _container.Opened -= OnOpened;
        }

        private void OnTouchdown(SupplyDrop drop)
        {
            _landedAt = Time.time;
            // The balloon drifts up and off in a random direction.
            _balloonDrift = new Vector3(Random.Range(-1f, 1f), 3f, Random.Range(-1f, 1f));
            AudioPlayer.Play(_landSound, transform.position);

            // The balloon lets go of the crate where it landed.
            if (_balloon != null)
                _balloon.SetParent(null, true);
        }

        private void OnOpened(LootContainer container)
        {
            // Only stops emitting: puffs already released finish their 6 to 9 second lifetimes
            // instead of vanishing.
            _smoke.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (_beacon != null) _beacon.enabled = false;
        }

        private void Update()
        {
            if (_beacon != null && _beacon.enabled)
                _beacon.intensity = 2f + 1.5f * Mathf.Sin(Time.time * 6f);

            if (_landedAt < 0f || _balloon == null) return;
            float aloft = Time.time - _landedAt;
            // The speed grows with time since landing: at 4 seconds the drift vector is applied
            // five times over per second.
            _balloon.position += _balloonDrift * Time.deltaTime * (1f + aloft);
            // The balloon is removed about 8 seconds after landing; without landing it is never
            // moved or removed here.
            if (aloft > 8f)
            {
                Destroy(_balloon.gameObject);
                _balloon = null;
            }
        }

        private void OnDestroy()
        {
            // If the crate goes before the balloon is gone, the balloon goes with it;
            // once let go, it no longer follows the crate.
            if (_balloon != null)
                Destroy(_balloon.gameObject);
        }

        private ParticleSystem CreateSmoke()
        {
            var go = new GameObject("Smoke");
            go.transform.SetParent(transform, false);
            // Just over the lid so it reads as steaming out of the top of the crate.
            go.transform.localPosition = Vector3.up * 1.2f;
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);

            var smoke = go.AddComponent<ParticleSystem>();
            // Stopped and cleared before the modules are set, so no particles are emitted with the
            // default settings; Play at the end starts it with the settings below.
            smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = smoke.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(5f, 8f);
            main.startSize = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
            main.startColor = _smokeColor;
            // World space leaves released smoke where it was emitted instead of dragging it along
            // with the falling crate.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 14 per second with lifetimes up to 9 seconds, up to about 126 particles are alive
            // at once, under the cap of 160.
            main.maxParticles = 160;

            var emission = smoke.emission;
            emission.rateOverTime = 14f;

            var shape = smoke.shape;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 6f;
            shape.radius = 0.4f;

            var size = smoke.sizeOverLifetime;
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.5f));

            var color = smoke.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = _smokeMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            smoke.Play();
            return smoke;
        }
    }
}
