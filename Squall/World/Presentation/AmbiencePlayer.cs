/*
 * Plays one looping ambience bed per surface kind and crossfades them by what an AmbienceMap
 * reports under the camera. Start gives each loop set that has clips its own silent, non-spatial
 * looping AudioSource. LateUpdate then eases a four-channel weight vector toward Target and turns
 * each weight into that source's volume. Target normalises the map sample and scales it down with
 * camera height. Configure must run before Start for its loops to get sources, while SetMap can
 * change the map at any time.
 */
using Squall.Audio;
using Squall.Core;
using UnityEngine;

namespace Squall.World.Presentation
{
    /// <summary>
    /// The beds under the camera (DESIGN.md 14): one loop per surface kind, mixed by the terrain
    /// under the camera, fading out the higher up it is.
    /// </summary>
    public sealed class AmbiencePlayer : MonoBehaviour
    {
        [SerializeField] AmbienceMap _map;
        [SerializeField] SoundSet[] _loops = new SoundSet[4];
        [SerializeField, Range(0f, 1f)] float _volume = 0.6f;
        [Tooltip("Seconds to ease from one mix to the next.")]
        [SerializeField] float _ease = 2f;
        [Tooltip("Above this height over sea level the ambience is gone (m).")]
        [SerializeField] float _fadeHeight = 350f;

        /// <summary>
        /// Indexed like _loops; a slot stays null when its set is missing or has no clips, and
        /// LateUpdate skips it.
        /// </summary>
        readonly AudioSource[] _sources = new AudioSource[4];
        Vector4 _weights;

        public void Configure(AmbienceMap map, SoundSet forest, SoundSet snow, SoundSet coast, SoundSet swamp)
        {
            _map = map;
            _loops = new[] { forest, snow, coast, swamp };
        }

        /// <summary>Called by the match composer once the generated terrain's map exists.</summary>
        public void SetMap(AmbienceMap map) => _map = map;

        void Start()
        {
            for (int i = 0; i < _sources.Length; i++)
            {
                SoundSet set = i < _loops.Length ? _loops[i] : null;
                if (set == null || set.Clips == null || set.Clips.Length == 0) continue;
                AudioSource src = gameObject.AddComponent<AudioSource>();
                src.clip = set.Clips[0];
                src.loop = true;
                src.spatialBlend = 0f;
                src.volume = 0f;
                src.playOnAwake = false;
                src.priority = 200;
                src.time = Random.Range(0f, src.clip.length * 0.9f); // the loops don't start in step
                src.Play();
                _sources[i] = src;
            }
            _weights = Target();
        }

        Vector4 Target()
        {
            Vector3 ear = Camera.main != null ? Camera.main.transform.position : transform.position;
            // With no map, the whole mix goes to the first loop, the forest one in Configure's
            // order.
            Vector4 mix = _map != null ? _map.Sample(ear) : new Vector4(1f, 0f, 0f, 0f);
            float sum = mix.x + mix.y + mix.z + mix.w;
            // Near-silent samples are left as they are rather than divided by almost zero.
            if (sum > 0.001f) mix /= sum;
            // Full level up to 30% of _fadeHeight and silent at its full value: with 350 the fade
            // runs from 105 m to 350 m, and at 227.5 m it is 1 - 122.5/245 = 0.5.
            float fade = 1f - Mathf.Clamp01((ear.y - _fadeHeight * 0.3f) / (_fadeHeight * 0.7f));
            return mix * fade;
        }

        void LateUpdate()
        {
            // Each weight moves at most unscaledDeltaTime/_ease per frame, so with _ease 2 a bed
            // goes from 0 to 1 in 2 seconds, even while time is paused or scaled.
            _weights = Vector4.MoveTowards(_weights, Target(), Time.unscaledDeltaTime / Mathf.Max(0.01f, _ease));
            float env = _volume * UserSettings.Volume(SoundCategory.Ambience);
            for (int i = 0; i < _sources.Length; i++)
            {
                if (_sources[i] == null) continue;
                float loopVolume = i < _loops.Length && _loops[i] != null ? _loops[i].Volume : 1f;
                // Equal-power crossfade between neighbouring beds
                _sources[i].volume = Mathf.Sqrt(Mathf.Max(0f, _weights[i])) * env * loopVolume;
            }
        }
    }
}
