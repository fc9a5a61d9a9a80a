using Squall.Characters;
using UnityEngine;

namespace Squall.World
{
    /// <summary>
    /// A swimmable area: its top face is the surface. The box is a trigger on the Water layer.
    /// </summary>
    [RequireComponent(typeof(BoxCollider))]
    public sealed class WaterVolume : MonoBehaviour
    {
        /// <summary>World height of the surface: the top face of the box.</summary>
        public float SurfaceHeight => GetComponent<BoxCollider>().bounds.max.y;

        /// <summary>
        /// Setup runs in the editor whenever the component is added or edited, so a box is never
        /// left solid or on the wrong layer.
        /// </summary>
        void Reset() => Setup();
        void OnValidate() => Setup();

        void Setup()
        {
            // Layer 4 is Unity's built-in Water layer.
            gameObject.layer = GameLayers.Water; // Unity's built-in Water layer
            GetComponent<BoxCollider>().isTrigger = true;
        }
    }
}
