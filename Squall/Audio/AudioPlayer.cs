/*
 * Plays SoundSet assets through a pool of child AudioSources, each paired with its own low-pass
 * filter. One-shots pass a per-set minimum-interval gate, then distance from the main camera sets
 * a crossfade between close and distant takes, each emitted on a free pooled source. Loops are
 * tracked in _loops: LateUpdate moves them onto their followed transform, stops them once it is
 * destroyed, and refreshes the cutoff of every playing positional source. Settings changes rescale
 * loop volumes by category. The static entry points return null until Awake has set Instance.
 */
using System.Collections.Generic;
using Squall.Core;
using UnityEngine;

namespace Squall.Audio
{
    /// <summary>One audio manager for all audio: pooled sources for positional
    /// and 2D sounds, plus loops that follow a transform.</summary>
    [DefaultExecutionOrder(-80)]
    public sealed class AudioPlayer : MonoBehaviour
    {
        /// <summary>Low-pass cutoff (Hz) that leaves a source unfiltered.</summary>
        private const float OpenCutoff = 22000f;

        /// <summary>
        /// Awake assigns this unconditionally, so a later player replaces it; OnDestroy clears it
        /// only while it still points at this one.
        /// </summary>
        public static AudioPlayer Instance { get; private set; }

        /// <summary>Sources are created up front; the pool grows only if that's not enough.</summary>
        [SerializeField, Tooltip("Sources created up front; the pool grows when all are busy.")]
        private int _initialSources = 24;

        /// <summary>
        /// Sources are never removed; one counts as free as soon as isPlaying is false.
        /// </summary>
        private readonly List<AudioSource> _sources = new List<AudioSource>();
        /// <summary>
        /// Holds the set each source last played; reuse overwrites it, and LateUpdate and
        /// OnSettingsChanged read it.
        /// </summary>
        private readonly Dictionary<AudioSource, SoundSet> _sourceSets = new Dictionary<AudioSource, SoundSet>();
        /// <summary>
        /// CreateSource fills this for every pooled source, so indexing _filters by a pooled source
        /// always finds an entry.
        /// </summary>
        private readonly Dictionary<AudioSource, AudioLowPassFilter> _filters = new Dictionary<AudioSource, AudioLowPassFilter>();
        /// <summary>
        /// Times are Time.unscaledTime, so the interval gate keeps working while the game is paused
        /// or slowed.
        /// </summary>
        private readonly Dictionary<SoundSet, float> _lastPlayed = new Dictionary<SoundSet, float>();
        /// <summary>
        /// Index into Clips of the previous pick, shared by one-shots and loops of the same set.
        /// </summary>
        private readonly Dictionary<SoundSet, int> _lastTake = new Dictionary<SoundSet, int>();
        // (source, what it follows, base volume). The loop stops once the followed transform is gone.
        private readonly List<(AudioSource source, Transform follow, float volume)> _loops
            = new List<(AudioSource, Transform, float)>();

        private void Awake()
        {
            Instance = this;
            for (var i = 0; i < _initialSources; i++)
                _sources.Add(CreateSource());
            UserSettings.Changed += OnSettingsChanged;
        }

        private void OnDestroy()
        {
            UserSettings.Changed -= OnSettingsChanged;
            if (Instance == this)
                Instance = null;
        }

        /// <summary>Play a <see cref="SoundSet"/> at a world position.</summary>
        public static AudioSource Play(SoundSet set, Vector3 position, float volumeScale = 1f)
            => Instance ? Instance.PlayInternal(set, position, volumeScale) : null;

        /// <summary>Looping sound that follows <paramref name="follow"/>, starting at a
        /// random point in the clip. It stops when the followed transform is destroyed.</summary>
        public static AudioSource PlayLoop(SoundSet set, Transform follow, float volumeScale = 1f)
        {
            if (!Instance || set == null || set.Clips == null || set.Clips.Length == 0 || !follow)
                return null;
            var player = Instance;
            var vol = set.Volume * volumeScale;
            // Loops get pitch 1 and no volume variation; vol is stored before the user category
            // volume so OnSettingsChanged can reapply it.
            var source = player.Emit(set, player.PickTake(set, set.Clips), follow.position, vol, 1f, loop: true);
            // For a 10 s clip the start falls anywhere from 0 to 9 s.
            source.time = Random.Range(0f, source.clip.length * 0.9f);
            player._loops.Add((source, follow, vol));
            return source;
        }

        /// <summary>Stops a loop started by <see cref="PlayLoop"/>.</summary>
        public static void StopLoop(AudioSource source)
        {
            if (!source || !Instance) return;
            var loops = Instance._loops;
            // Walking backwards keeps RemoveAt from skipping entries and drops every entry for
            // this source.
            for (var i = loops.Count - 1; i >= 0; i--)
                if (loops[i].source == source) loops.RemoveAt(i);
            // Once stopped, the source is free for FreeSource again.
            source.Stop();
            source.loop = false;
        }

        private void LateUpdate()
        {
            for (var i = _loops.Count - 1; i >= 0; i--)
            {
                var (source, follow, _) = _loops[i];
                // A destroyed Unity object compares false here.
                if (!follow)
                {
                    source.Stop();
                    source.loop = false;
                    _loops.RemoveAt(i);
                    continue;
                }
                source.transform.position = follow.position;
            }

            foreach (var src in _sources)
            {
                // 2D sets are skipped; Emit already gave them the open cutoff.
                if (!src.isPlaying || !_sourceSets.TryGetValue(src, out var set) || set.SpatialBlend <= 0f)
                    continue;
                _filters[src].cutoffFrequency = Cutoff(set, src.transform.position);
            }
        }

        private void OnSettingsChanged()
        {
            foreach (var (source, _, baseVol) in _loops)
            {
                if (source && _sourceSets.TryGetValue(source, out var set))
                    source.volume = baseVol * UserSettings.Volume(set.Category);
            }
        }

        private AudioSource PlayInternal(SoundSet set, Vector3 position, float volumeScale)
        {
            if (!set || set.Clips == null || set.Clips.Length == 0)
                return null;
            var now = Time.unscaledTime;
            // Interval gate is global (per set, not per position, not per source).
            if (set.MinInterval > 0f && _lastPlayed.TryGetValue(set, out var last) && now - last < set.MinInterval)
                return null;
            // The timestamp is recorded before emitting, so the next play of this set within
            // MinInterval is dropped.
            _lastPlayed[set] = now;

            // One emitter per take, created only when its blend is audible. The
            // distant take crossfades in with distance. pitchMul is shared by both: one
            // event, one pitch roll.
            var dist = 0f;
            // Without a main camera the distance is 0, so only the close take plays.
            var listener = Camera.main != null ? Camera.main.transform.position : position;
            if (set.SpatialBlend > 0f)
                dist = Vector3.Distance(listener, position);
            var blend = 0f;
            if (set.HasDistant && set.DistantFullAt > set.DistantStartAt)
                blend = Mathf.Clamp01((dist - set.DistantStartAt) / (set.DistantFullAt - set.DistantStartAt));
            // Semitones become a frequency ratio: a roll of +0.6 gives 2^(0.05), about 1.035.
            var pitchMul = Mathf.Pow(2f, Random.Range(-set.PitchVariationSemitones, set.PitchVariationSemitones) / 12f);
            // VolumeVariation 0.08 scales the volume by a factor between 0.92 and 1.08.
            var vol = set.Volume * volumeScale * (1f + Random.Range(-set.VolumeVariation, set.VolumeVariation));
            AudioSource first = null;
            if (blend < 1f)
                first = Emit(set, PickTake(set, set.Clips), position, vol * (1f - blend), pitchMul);
            if (blend > 0f)
            {
                // The distant take is a plain random pick, without the repeat avoidance of
                // PickTake.
                var far = Emit(set, set.DistantClips[Random.Range(0, set.DistantClips.Length)], position,
                               vol * blend, pitchMul);
                // When both takes play, the close source is the one returned.
                first ??= far;
            }
            return first;
        }

        private AudioClip PickTake(SoundSet set, AudioClip[] clips)
        {
            var take = Random.Range(0, clips.Length);
            if (clips.Length > 1 && _lastTake.TryGetValue(set, out var prev) && prev == take)
                take = (take + 1 + Random.Range(0, clips.Length - 1)) % clips.Length;
            _lastTake[set] = take;
            return clips[take];
        }

        private AudioSource Emit(SoundSet set, AudioClip clip, Vector3 position, float volume, float pitch, bool loop = false)
        {
            var s = FreeSource();
            s.transform.position = position;
            s.loop = loop;
            s.clip = clip;
            // The user volume is applied only here, so one-shots already playing keep their level
            // when settings change; only loops are updated.
            s.volume = volume * UserSettings.Volume(set.Category);
            s.pitch = pitch;
            // Interface sounds keep playing while the listener is paused.
            s.ignoreListenerPause = set.Category == SoundCategory.Interface;
            s.spatialBlend = set.SpatialBlend;
            s.minDistance = set.MinDistance;
            s.maxDistance = set.MaxDistance;
            s.priority = set.Priority;
            // The set's own curve when it has one, otherwise Unity's logarithmic rolloff.
            var custom = set.VolumeByDistance != null && set.VolumeByDistance.length > 1;
            s.rolloffMode = custom ? AudioRolloffMode.Custom : AudioRolloffMode.Logarithmic;
            if (custom)
                s.SetCustomCurve(AudioSourceCurveType.CustomRolloff, set.VolumeByDistance);

            // Sets the starting cutoff before Play; LateUpdate keeps it current while the source
            // plays.
            _filters[s].cutoffFrequency = Cutoff(set, position);
            _sourceSets[s] = set;
            s.Play();
            return s;
        }

        private AudioSource FreeSource()
        {
            // Returns the first idle source in pool order.
            foreach (var s in _sources)
                if (!s.isPlaying)
                    return s;
            // When every source is busy the pool grows by one, with no upper limit.
            var grown = CreateSource();
            _sources.Add(grown);
            return grown;
        }

        private AudioSource CreateSource()
        {
            var go = new GameObject("AudioSource");
            // Parenting to the player ties the source's lifetime to it.
            go.transform.SetParent(transform, false);
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            // No Doppler shift.
            s.rolloffMode = AudioRolloffMode.Logarithmic;
            s.dopplerLevel = 0f;
            var filter = go.AddComponent<AudioLowPassFilter>();
            // New sources start unfiltered.
            filter.cutoffFrequency = OpenCutoff;
            _filters[s] = filter;
            return s;
        }

        /// <summary>Low-pass cutoff for one emitter - the lower of the rear ducking
        /// and the set's distance curve. 2D sounds stay unfiltered.</summary>
        private static float Cutoff(SoundSet set, Vector3 position)
        {
            if (set.SpatialBlend <= 0f)
                return OpenCutoff;
            var cam = Camera.main;
            var dist = cam != null ? Vector3.Distance(cam.transform.position, position) : 0f;
            // Takes the lower, more muffled, of the rear ducking and the distance curve.
            return Mathf.Min(RearCutoff(position), set.CutoffAt(dist));
        }

        /// <summary>Duck sounds coming from behind the camera.</summary>
        public static float RearCutoff(Vector3 position)
        {
            var cam = Camera.main;
            if (cam == null)
                return OpenCutoff;
            var toSource = position - cam.transform.position;
            var fwd = cam.transform.forward;
            // Flattening both vectors makes only the horizontal angle count.
            toSource.y = 0f;
            fwd.y = 0f;
            // Sources within 2 m (squared 4) and a camera looking straight up or down both stay
            // unfiltered.
            if (toSource.sqrMagnitude < 4f || fwd.sqrMagnitude < 0.0001f)
                return OpenCutoff;
            // 0 = straight ahead, 1 = straight behind.
            var behind = Mathf.Clamp01(-Vector3.Dot(toSource.normalized, fwd.normalized) * 1.4f - 0.4f);
            // Straight behind (dot −1) gives behind 1 and a 2500 Hz cutoff; to the side (dot 0)
            // clamps to 0 and stays at 22000 Hz; ducking begins once the dot falls below about
            // −0.29, roughly 107° from forward.
            return Mathf.Lerp(OpenCutoff, 2500f, Mathf.SmoothStep(0f, 1f, behind));
        }
    }
}
