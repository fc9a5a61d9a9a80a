using Squall.Audio;
using Squall.Core;
using UnityEngine;

namespace Squall.Items.Presentation
{
    /// <summary>
    /// A container's world-space feedback: the lid swings open over ~0.35s with a slight
    /// overshoot, the loot glow dies away, and chests hum softly while closed. Every machine runs
    /// this off the same open signal.
    /// </summary>
    [RequireComponent(typeof(LootContainer))]
    public sealed class ContainerView : MonoBehaviour
    {
        [SerializeField, Tooltip("Pivot on the hinge line; opening rotates it about its local X axis.")]
        private Transform _lid;

        [SerializeField] private float _openAngle = -105f;

        [SerializeField] private float _openDuration = 0.35f;

        [SerializeField] private Light _glow;

        [SerializeField, Tooltip("Looping sound while closed (chests).")]
        private AudioSource _loop;

        [SerializeField] private SoundSet _openSound;

        private LootContainer _container;
        private float _glowIntensity;
        private Quaternion _closedRotation;
        private float _openTime = -1f;
        private float _loopVolume = -1f;

        public void Configure(Transform lid, Light glow, AudioSource loop, SoundSet openSound, float openAngle)
        {
            _lid = lid;
            _glow = glow;
            _loop = loop;
            _openSound = openSound;
            _openAngle = openAngle;
        }

        private void Awake()
        {
            _container = GetComponent<LootContainer>();
            if (_lid != null)
            {
                // The closed pose is captured in Awake, and every open frame rotates relative to
                // it.
                _closedRotation = _lid.localRotation;
            }

            if (_glow != null)
            {
                _glowIntensity = _glow.intensity;
            }
        }

        private void OnEnable()
        {
            _container.Opened += OnOpened;
        }

        private void OnDisable()
        {
            _container.Opened -= OnOpened;
        }

        private void Start()
        {
            // Chests hum from the start at a random point of the clip; opening stops it
            if (_loop != null && _loop.clip)
            {
                _loopVolume = _loop.volume;
                // The loop starts within the first 90% of the clip, so neighbouring chests don't
                // hum in step.
                _loop.time = Random.Range(0f, _loop.clip.length * 0.9f);
                _loop.Play();
            }
        }

        private void OnOpened(LootContainer container)
        {
            _openTime = Time.time;

            if (_loop != null)
            {
                _loop.Stop();
            }

            AudioPlayer.Play(_openSound, transform.position + Vector3.up * 0.4f);
        }

        private void Update()
        {
            // _openTime stays below zero until the container opens.
            if (_openTime < 0f)
            {
                // A slow flicker while closed
                if (_glow != null)
                {
                    _glow.intensity = _glowIntensity * (0.8f + 0.2f * Mathf.Sin(Time.time * 3f));
                }

                if (_loopVolume >= 0f)
                {
                    // The volume is rescaled every frame, so Effects volume changes apply while the
                    // chest hums.
                    _loop.volume = _loopVolume * UserSettings.Volume(SoundCategory.Effects);
                }

                return;
            }

            var t = Mathf.Clamp01((Time.time - _openTime) / _openDuration);
            // The curve gives 0 at t=0 and 1 at t=1. At t=0.8 it gives about 1.03, so the lid
            // swings past _openAngle and settles back.
            var eased = 1f + 2.2f * Mathf.Pow(t - 1f, 3f) + 1.2f * Mathf.Pow(t - 1f, 2f); // overshoot

            if (_lid != null)
            {
                _lid.localRotation = _closedRotation * Quaternion.Euler(_openAngle * eased, 0f, 0f);
            }

            if (_glow != null)
            {
                _glow.intensity = _glowIntensity * (1f - t);
            }

            if (t >= 1f)
            {
                // The view disables itself when the animation ends, leaving the lid open and the
                // glow at 0.
                enabled = false;
            }
        }
    }
}
