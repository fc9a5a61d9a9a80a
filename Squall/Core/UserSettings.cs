/*
 * Keeps player preferences in PlayerPrefs under fixed keys, with defaults applied on read and
 * clamping on float writes. Every setter raises Changed. The master volume setter also pushes the
 * stored value into AudioListener.volume, and Apply pushes it again without raising Changed.
 */
using System;
using UnityEngine;

namespace Squall.Core
{
    public enum SoundCategory { Effects, Interface, Ambience, Music }

    public static class UserSettings
    {
        const string SensitivityKey = "squall.sensitivity";
        const string InvertKey = "squall.invertY";
        const string MasterKey = "squall.volume.master";
        const string CategoryKey = "squall.volume.";
        const string AmbientOcclusionKey = "squall.ambientOcclusion";
        const string FullscreenKey = "squall.fullscreen";

        /// <summary>
        /// Gives one key per category in enum value order, such as "squall.volume.Music", so
        /// indexing by (int)category depends on the values running 0 to 3 without gaps.
        /// </summary>
        static readonly string[] s_categoryKeys = Array.ConvertAll(
            (SoundCategory[])Enum.GetValues(typeof(SoundCategory)),
            c => CategoryKey + c);

        public static event Action Changed;

        public static float Sensitivity
        {
            get => PlayerPrefs.GetFloat(SensitivityKey, 1f);
            // Only writes are clamped, to 0.25–3; the getter returns whatever is stored under the
            // key.
            set => Set(SensitivityKey, Mathf.Clamp(value, 0.25f, 3f));
        }

        public static bool InvertY
        {
            get => PlayerPrefs.GetInt(InvertKey, 0) != 0;
            set { PlayerPrefs.SetInt(InvertKey, value ? 1 : 0); Changed?.Invoke(); }
        }

        public static float MasterVolume
        {
            get => PlayerPrefs.GetFloat(MasterKey, 1f);
            // Set raises Changed before AudioListener.volume is updated, and the getter then reads
            // back the clamped value.
            set { Set(MasterKey, Mathf.Clamp01(value)); AudioListener.volume = MasterVolume; }
        }

        public static float Volume(SoundCategory category) =>
            PlayerPrefs.GetFloat(s_categoryKeys[(int)category], 1f);

        public static void SetVolume(SoundCategory category, float value) =>
            Set(s_categoryKeys[(int)category], Mathf.Clamp01(value));

        public static bool AmbientOcclusion
        {
            // A default of 1 means the option is on until a value is saved.
            get => PlayerPrefs.GetInt(AmbientOcclusionKey, 1) != 0;
            set { PlayerPrefs.SetInt(AmbientOcclusionKey, value ? 1 : 0); Changed?.Invoke(); }
        }

        public static bool Fullscreen
        {
            get => PlayerPrefs.GetInt(FullscreenKey, 1) != 0;
            set { PlayerPrefs.SetInt(FullscreenKey, value ? 1 : 0); Changed?.Invoke(); }
        }

        public static void Apply()
        {
            AudioListener.volume = MasterVolume;
        }

        /// <summary>
        /// Shared by all float settings, so every float write raises Changed right after storing.
        /// </summary>
        static void Set(string key, float value)
        {
            PlayerPrefs.SetFloat(key, value);
            Changed?.Invoke();
        }
    }
}
