/*
 * Builds the visible dressing of a WorldPickup once, at Start, and animates it every frame. Build
 * reads the pickup's stack, copies the item's world model under a pivot, strips its colliders,
 * tints it by rarity and sizes and grounds it through FitAndCentre. Glow then adds coloured quads:
 * one on the ground, plus two crossed beams for Legendary and above. Update bobs and spins only
 * the pivot, so the model moves while the glows stay put. An empty stack creates no pivot, so
 * Update then does nothing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Squall.Characters;
using Squall.Simulation;

namespace Squall.Items.Presentation
{
    /// <summary>
    /// Makes a world pickup readable from a distance: the item turns slowly, bobs on
    /// the spot, and stands on a glow in its rarity colour (legendaries get a taller
    /// shaft of light too). A pickup with an empty stack is left as it is.
    /// </summary>
    [RequireComponent(typeof(WorldPickup))]
    public sealed class PickupView : MonoBehaviour
    {
        /// <summary>
        /// Cached id for the shader's base colour, set through a MaterialPropertyBlock so every
        /// glow shares one material but keeps its own colour.
        /// </summary>
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");

        [SerializeField] private Material _glowMaterial;
        [SerializeField, Tooltip("Colour of the glow under items without a rarity.")]
        private Color _plainColor = new Color(0.85f, 0.9f, 1f, 1f);
        [SerializeField] private float _spinSpeed = 40f;
        [SerializeField] private float _bobHeight = 0.06f;
        [SerializeField, Tooltip("Longest side of the model on the ground; bigger models are scaled down.")]
        private float _maxSize = 1.1f;

        private WorldPickup _pickup;
        private Transform _pivot;
        private Transform _model;
        /// <summary>
        /// Random offset of 0 to 10 seconds added to time, so neighbouring pickups don't bob and
        /// spin in step.
        /// </summary>
        private float _phase;

        public void Configure(Material glow) { _glowMaterial = glow; }

        private void Awake()
        {
            _pickup = GetComponent<WorldPickup>();
            _phase = Random.Range(0f, 10f);
        }

        private void Start() { Build(); }

        private void Build()
        {
            var stack = _pickup.Stack;
            if (stack.IsEmpty) return;

            bool weapon = stack.Item.Category == ItemCategory.Weapon;
            var color = stack.Rarity != null ? stack.Rarity.Color : _plainColor;

            _pivot = new GameObject("Pivot").transform;
            _pivot.SetParent(transform, false);

            if (stack.Item.WorldModel != null)
            {
                _model = Instantiate(stack.Item.WorldModel, _pivot).transform;
                _model.name = "Model";
                // Colliders on the copied model are removed, so the display copy adds no physics
                // shapes.
                foreach (var collider in _model.GetComponentsInChildren<Collider>())
                    Destroy(collider);
                foreach (var renderer in _model.GetComponentsInChildren<Renderer>())
                    renderer.shadowCastingMode = ShadowCastingMode.On;
                if (stack.Rarity != null)
                    stack.Rarity.ApplyAccent(_model.GetComponentsInChildren<Renderer>());

                // Weapon models lie on their side.
                if (weapon) _model.localRotation = Quaternion.Euler(0f, 0f, 90f) * _model.localRotation;
                // Called after the weapon rotation, so bounds are measured in the model's final
                // orientation.
                FitAndCentre(_model);
            }

            // A flat glow lying on the ground under the item.
            float size = weapon ? 1.2f : 0.7f;
            // Rotated 90 degrees about X so the quad lies flat, 0.02 above the pickup's origin;
            // its colour is multiplied by 1.4.
            Glow("Glow", new Vector3(0f, 0.02f, 0f), Quaternion.Euler(90f, 0f, 0f), new Vector3(size, size, 1f), color, 1.4f);
            if (stack.Rarity != null && stack.Rarity.Rarity >= Rarity.Legendary)
            {
                // Two upright quads at 45 and 135 degrees form a cross; each is 2.4 tall and
                // centred at 1.2, so it spans from the ground to 2.4.
                for (int i = 0; i < 2; i++)
                    Glow("Beam", new Vector3(0f, 1.2f, 0f), Quaternion.Euler(0f, 45f + 90f * i, 0f),
                        new Vector3(0.35f, 2.4f, 1f), color, 0.6f);
            }
        }

        /// <summary>Scales the model down if it is outsized and centres it just above the floor.</summary>
        private void FitAndCentre(Transform model)
        {
            var renderers = model.GetComponentsInChildren<Renderer>();
            // A model with no renderers keeps its scale and the place Instantiate gave it.
            if (renderers.Length == 0) return;
            // Starting from the first renderer's bounds keeps the world origin out of the union.
            var bounds = renderers[0].bounds;
            foreach (var r in renderers) bounds.Encapsulate(r.bounds);

            float longest = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
            if (longest > _maxSize)
            {
                // For example, a longest side of 2.2 against 1.1 halves the scale; bounds are then
                // gathered again at the new size.
                model.localScale *= _maxSize / longest;
                bounds = renderers[0].bounds;
                foreach (var r in renderers) bounds.Encapsulate(r.bounds);
            }

            // Offset that moves the bottom centre of the bounds onto the pickup's position; 0.25
            // is then added upward.
            var target = transform.position - new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            model.position += target + Vector3.up * 0.25f;
        }

        private void Glow(string name, Vector3 position, Quaternion rotation, Vector3 scale, Color color, float intensity)
        {
            // Without a glow material, no quads are made at all.
            if (_glowMaterial == null) return;
            var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The quad primitive comes with a collider, which is removed.
            Destroy(quad.GetComponent<Collider>());
            quad.name = name;
            quad.transform.SetParent(transform, false);
            quad.transform.SetLocalPositionAndRotation(position, rotation);
            quad.transform.localScale = scale;
            var r = quad.GetComponent<MeshRenderer>();
            r.sharedMaterial = _glowMaterial;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            var block = new MaterialPropertyBlock();
            block.SetColor(BaseColor, color * intensity);
            r.SetPropertyBlock(block);
        }

        private void Update()
        {
            if (_pivot == null) return;
            float t = Time.time + _phase;
            // Sin(2t) gives one bob every pi seconds (about 3.1), moving up and down by
            // _bobHeight.
            _pivot.localPosition = Vector3.up * (Mathf.Sin(t * 2f) * _bobHeight);
            // The angle grows at _spinSpeed degrees per second, so at 40 a full turn takes 9
            // seconds.
            _pivot.localRotation = Quaternion.Euler(0f, t * _spinSpeed, 0f);
        }
    }
}
