using Squall.Core;
using UnityEngine;

namespace Squall.Audio
{
    /// <summary>Reusable, data-driven 3D sound asset.</summary>
    [CreateAssetMenu(menuName = "Squall/Sound Set", fileName = "SoundSet")]
    public sealed class SoundSet : ScriptableObject
    {
        /// <summary>
        /// Empty or null makes the set silent: Play and PlayLoop return null.
        /// </summary>
        public AudioClip[] Clips;

        [Tooltip("Which volume setting it follows.")]
        public SoundCategory Category;

        [Range(0f, 1f)]
        public float Volume = 1f;

        /// <summary>
        /// 0.08 scales each play's volume by 0.92 to 1.08.
        /// </summary>
        [Tooltip("Random volume change per play, ± this fraction."), Range(0f, 0.5f)]
        public float VolumeVariation = 0.08f;

        [Tooltip("Random pitch change per play, ± this many semitones."), Range(0f, 6f)]
        public float PitchVariationSemitones = 0.6f;

        [Header("3D"), Tooltip("0 = 2D (UI, the listener's own sounds), 1 = fully positional."), Range(0f, 1f)]
        public float SpatialBlend = 1f;

        /// <summary>
        /// Applied to the AudioSource as-is. With a custom curve, x is measured against
        /// MaxDistance.
        /// </summary>
        public float MinDistance = 2f;
        public float MaxDistance = 120f;

        [Tooltip("Priority when Unity runs out of real voices; lower numbers are more important."), Range(0, 256)]
        public int Priority = 128;

        [Tooltip("Distance where high frequencies start to fade (metres).")]
        public float FilterStartAt = 25f;

        [Tooltip("Distance where the lowest cutoff is reached (metres).")]
        public float FilterFullAt = 500f;

        /// <summary>
        /// The default of 22000 matches the open cutoff, so distance filtering is off until this is
        /// lowered.
        /// </summary>
        [Tooltip("Low-pass cutoff at FilterFullAt; 22000 disables distance filtering."), Range(500f, 22000f)]
        public float DistantCutoff = 22000f;

        /// <summary>
        /// Must be greater than DistantStartAt, or the crossfade is skipped and the close takes
        /// always play.
        /// </summary>
        [Tooltip("Distance where the distant takes fully replace the close ones (metres).")]
        public float DistantFullAt = 60f;

        [Tooltip("Distance where the distant takes start to fade in (metres).")]
        public float DistantStartAt = 25f;

        /// <summary>Takes heard from afar (less high end, more tail). Leave empty for none.</summary>
        [Tooltip("Takes heard from afar (less high end, more tail). Leave empty for none.")]
        public AudioClip[] DistantClips;

        /// <summary>Optional volume curve: x is distance / MaxDistance, y is volume.
        /// Empty uses Unity's logarithmic rolloff.</summary>
        [Tooltip("Optional volume curve: x is distance / MaxDistance, y is volume. Empty uses Unity's logarithmic rolloff.")]
        public AnimationCurve VolumeByDistance;

        /// <summary>Plays of this set closer together than this are dropped (seconds), to avoid stacking.</summary>
        [Tooltip("Plays of this set closer together than this are dropped (seconds), to avoid stacking.")]
        public float MinInterval;

        public bool HasDistant => DistantClips != null && DistantClips.Length > 0;

        /// <summary>Low-pass cutoff for a source at this distance - the set's own
        /// curve from open at FilterStartAt down to DistantCutoff at FilterFullAt.</summary>
        public float CutoffAt(float distance)
        {
            // When FilterFullAt is not above FilterStartAt, the blend is 0 and the cutoff stays at
            // 22000. With Start 25, Full 500 and DistantCutoff 2000, a distance of 262.5 gives
            // 12000 Hz.
            var blend = FilterFullAt > FilterStartAt
                ? Mathf.InverseLerp(FilterStartAt, FilterFullAt, distance) : 0f;
            return Mathf.Lerp(22000f, DistantCutoff, blend);
        }
    }
}
