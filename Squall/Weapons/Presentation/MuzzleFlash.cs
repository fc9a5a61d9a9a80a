/*
 * Shows a short muzzle flash. Play arms a timer of _duration, gives the transform a random roll
 * and a uniform scale within _scaleRange, and turns the sprites and light on. Update counts the
 * timer down, dims the light linearly toward zero and hides everything once the timer runs out.
 */
using UnityEngine;

namespace Squall.Weapons.Presentation
{
    /// <summary>
    /// A brief muzzle flash: sprites and a fading light, randomly rolled and scaled on
    /// each shot.
    /// </summary>
    public sealed class MuzzleFlash : MonoBehaviour
    {
        [SerializeField] float _duration = 0.05f;
        [SerializeField] Vector2 _scaleRange = new(0.8f, 1.2f);
        [SerializeField] Renderer[] _sprites;
        [SerializeField] Light _light;

        float _timeLeft;
        /// <summary>
        /// Intensity captured in Awake or Configure, so the fade scales from it rather than from an
        /// already faded value. For example, with 4, a 0.05 s duration and 0.025 s left, the light
        /// is at 2.
        /// </summary>
        float _lightIntensity;

        void Awake()
        {
            if (_light != null) _lightIntensity = _light.intensity;
            Show(false);
        }

        public void Configure(Renderer[] sprites, Light light)
        {
            _sprites = sprites;
            _light = light;
            if (_light != null) _lightIntensity = _light.intensity;
            // Keeps a flash that is already running visible with the newly assigned renderers.
            Show(_timeLeft > 0f);
        }

        public void Play()
        {
            _timeLeft = _duration;
            transform.localRotation = Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            transform.localScale = Vector3.one * Random.Range(_scaleRange.x, _scaleRange.y);
            Show(true);
        }

        void Update()
        {
            if (_timeLeft <= 0f) return;
            _timeLeft -= Time.deltaTime;
            if (_light != null)
                _light.intensity = _lightIntensity * Mathf.Clamp01(_timeLeft / _duration);
            if (_timeLeft <= 0f) Show(false);
        }

        void Show(bool visible)
        {
            if (_sprites != null)
                foreach (Renderer sprite in _sprites) sprite.enabled = visible;
            if (_light != null) _light.enabled = visible;
        }
    }
}
