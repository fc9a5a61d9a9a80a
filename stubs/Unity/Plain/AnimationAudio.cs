// Stand-in for Unity: curves, gradients, the animator and audio (plain state; nothing animates or sounds).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Spine, Chest, UpperChest, Neck, Head, LeftUpperArm, LeftLowerArm, LeftHand, RightUpperArm, RightLowerArm, RightHand,
        LeftUpperLeg, LeftLowerLeg, LeftFoot, RightUpperLeg, RightLowerLeg, RightFoot
    }

    public enum AudioRolloffMode { Logarithmic, Custom }
    public enum AudioSourceCurveType { CustomRolloff }

    public struct Keyframe
    {
        /// <summary>
        /// Time and value are dropped here, unlike Unity's Keyframe, which stores them.
        /// </summary>
        public Keyframe(float time, float value) { }
    }

    public class AnimationCurve
    {
        private readonly Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys) { _keys = keys ?? Array.Empty<Keyframe>(); }

        public int length => _keys.Length;
        /// <summary>
        /// Gives the same straight line as Linear, unlike Unity, whose EaseInOut curve has flat
        /// tangents at both ends.
        /// </summary>
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => Linear(timeStart, valueStart, timeEnd, valueEnd);
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time) { }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time) { }
    }

    public class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { }
    }

    public class Avatar : Object { }

    public class Animator : Behaviour
    {
        private readonly Dictionary<int, float> _parameters = new Dictionary<int, float>();

        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }

        public static int StringToHash(string name)
        {
            uint hash = 2166136261;
            foreach (char c in name) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }

        /// <summary>The humanoid bone: here the child of the animator's object named after it (e.g. "RightHand").</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => transform.Find(humanBoneId.ToString());
        public int GetInteger(int id) => _parameters.TryGetValue(id, out float value) ? (int)value : 0;
        public void Rebind() { }
        public void ResetTrigger(int id) => _parameters.Remove(id);
        public void SetBool(int id, bool value) => _parameters[id] = value ? 1f : 0f;
        public void SetFloat(int id, float value) => _parameters[id] = value;
        /// <summary>
        /// Damping is ignored and the value is set at once, unlike Unity, which eases the parameter
        /// toward it over dampTime.
        /// </summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => _parameters[id] = value;
        public void SetInteger(int id, int value) => _parameters[id] = value;
        public void SetLayerWeight(int layerIndex, float weight) { }
        public void SetTrigger(int id) => _parameters[id] = 1f;
        /// <summary>
        /// Does nothing in this stub, unlike Unity, where Animator.Update advances the animator by
        /// deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>A clip of silence: the blank placeholder for missing sound art.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }

    public class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public class AudioSource : Behaviour
    {
        private bool _playing;
        private float _endsAt;

        public AudioClip clip { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float dopplerLevel { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float minDistance { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float time { get; set; }
        public float volume { get; set; } = 1f;
        public int priority { get; set; } = 128;

        // A clip "plays" for its length (none for a blank clip), so pooled sources come free again.
        public bool isPlaying => _playing && (loop || Time.unscaledTime < _endsAt);

        public void Play() => PlayDelayed(0f);

        public void PlayDelayed(float delay)
        {
            _playing = true;
            _endsAt = Time.unscaledTime + delay + (clip != null ? clip.length / Mathf.Max(Mathf.Abs(pitch), 0.01f) : 0f);
        }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }
        public void Stop() => _playing = false;
    }
}
