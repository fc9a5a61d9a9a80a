using UnityEngine;

namespace Squall.World.Presentation
{
    /// <summary>
    /// Fog that lifts with altitude (DESIGN.md 14.4): global fog whose distances open with the
    /// camera's height above the ground height, so the land stays readable from up high.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class FogByAltitude : MonoBehaviour
    {
        [Tooltip("Height above which the fog starts to recede (m).")]
        [SerializeField] float _groundHeight = 40f;
        [Tooltip("Metres of extra fog distance per metre of height.")]
        [SerializeField] float _perMetre = 1.4f;

        /// <summary>
        /// These are the scene's original fog distances, captured once in Start.
        /// </summary>
        float _start, _end;

        /// <summary>Metres of extra fog distance per metre of height above the ground height.</summary>
        public float PerMetre { get => _perMetre; set => _perMetre = value; }

        void Start()
        {
            _start = RenderSettings.fogStartDistance;
            _end = RenderSettings.fogEndDistance;
        }

        void LateUpdate()
        {
            // Below _groundHeight, no distance is added. For example, at 140 m with 1.4 per metre,
            // both distances grow by 140 m.
            float extra = Mathf.Max(0f, transform.position.y - _groundHeight) * _perMetre;
            RenderSettings.fogStartDistance = _start + extra;
            RenderSettings.fogEndDistance = _end + extra;
        }

        void OnDisable()
        {
            // Restoring happens only if Start ran and found a fog end. This avoids writing zero
            // distances when disabled before Start.
            if (_end > 0f)
            {
                RenderSettings.fogStartDistance = _start;
                RenderSettings.fogEndDistance = _end;
            }
        }
    }
}
