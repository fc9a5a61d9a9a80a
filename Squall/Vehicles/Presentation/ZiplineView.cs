/*
 * Each LateUpdate draws one pooled trolley per hanging rider, taking riders either from replaying
 * presenters tested against the line's geometry or from the line's live Riders list. Trolleys are
 * filled in order from index 0, so the number shown is also the index from which leftover pooled
 * trolleys are hidden. Each trolley is placed Zipline.HangDepth above its rider's presenter and
 * takes the presenter's rotation. The execution order of 20 runs this after scripts at the default
 * order 0.
 */
using System.Collections.Generic;
using UnityEngine;
using Squall.Characters;
using Squall.Characters.Presentation;

namespace Squall.Vehicles.Presentation
{
    /// Shows a trolley above each character riding the line; trolleys are built on demand and
    /// hidden when unused.
    [DefaultExecutionOrder(20)]
    public sealed class ZiplineView : MonoBehaviour
    {
        [SerializeField] private Zipline _line;
        [SerializeField] private Material _material;
        /// <summary>
        /// Pool of trolleys, which only grows; entries below the current frame's shown count are
        /// active and the rest are inactive.
        /// </summary>
        private readonly List<Transform> _trolleys = new List<Transform>();
        /// <summary>
        /// Cache from simulated character to its presenter; entries are never removed, and a
        /// missing or destroyed presenter is looked up again.
        /// </summary>
        private readonly Dictionary<SimCharacter, CharacterPresenter> _presenters =
            new Dictionary<SimCharacter, CharacterPresenter>();

        /// <summary>
        /// Trolleys that already exist keep the material they were built with, because the material
        /// is applied only when parts are created.
        /// </summary>
        public void Configure(Zipline line, Material material) { _line = line; _material = material; }

        private void LateUpdate()
        {
            // With no line, nothing is shown or hidden, so trolleys keep their previous state.
            if (_line == null) return;
            var shown = Replaying() ? ShowReplayedRiders() : ShowRiders();
            // For example, with three trolleys shown last frame and one rider now, indices 1 and 2
            // are hidden.
            for (var i = shown; i < _trolleys.Count; i++) _trolleys[i].gameObject.SetActive(false);
        }
        /// True while any character presenter is replaying.
        private static bool Replaying()
        {
            // A replaying presenter on any line switches this whole view into replay mode.
            var all = CharacterPresenter.All;
            for (var i = 0; i < all.Count; i++)
                if (all[i] != null && all[i].Replaying) return true;
            return false;
        }

        /// During a replay, shows trolleys from the replayed character state of riders that hang
        /// under this line.
        private int ShowReplayedRiders()
        {
            var count = 0;
            var all = CharacterPresenter.All;
            for (var i = 0; i < all.Count; i++)
            {
                var presenter = all[i];
                // The replay path has no rider list for this line, so membership is inferred from
                // the replayed position through Under.
                if (presenter == null || !presenter.Replaying
                    || presenter.State.Mode != MoveMode.Hanging || !Under(presenter.State.Position)) continue;
                ShowTrolley(count++, presenter.transform);
            }
            return count;
        }

        /// True when the body lies within the line's XZ extent, less than 1 m to the side of it,
        /// and about 2.25 m below the cable (within 2 m).
        private bool Under(Vector3 body)
        {
            var start = new Vector2(_line.Start.x, _line.Start.z);
            var delta = new Vector2(_line.End.x, _line.End.z) - start;
            var length = delta.magnitude;
            // A line that is vertical or zero-length in XZ is rejected, which avoids dividing by
            // zero below.
            if (length < 0.001f) return false;
            var point = new Vector2(body.x, body.z) - start;
            // Projects the body onto the unit direction, giving its distance in metres along the
            // line from Start.
            var along = Vector2.Dot(point, delta / length);
            if (along < 0f || along > length) return false;
            var t = along / length;
            // The cross product divided by the length is the perpendicular distance; with start
            // (0,0), end (10,0) and body (4,0.5), along is 4, t is 0.4 and lateral is 0.5.
            var lateral = Mathf.Abs(point.x * delta.y - point.y * delta.x) / length;
            // Adds HangDepth to the body height and compares the result with the cable height at
            // the same fraction t.
            return lateral < 1f && Mathf.Abs(body.y + Zipline.HangDepth - _line.CablePoint(t).y) < 2f;
        }

        private void ShowTrolley(int index, Transform body)
        {
            var trolley = Trolley(index);
            trolley.SetPositionAndRotation(body.position + Vector3.up * Zipline.HangDepth,
                body.rotation);
            trolley.gameObject.SetActive(true);
        }
        private int ShowRiders()
        {
            var riders = _line.Riders;
            var count = 0;
            for (var i = 0; i < riders.Count; i++)
            {
                var simulationRider = riders[i];
                if (simulationRider == null) continue;
                // A null lookup result is cached as well, so that character is searched again on
                // every frame.
                if (!_presenters.TryGetValue(simulationRider, out var presenter) || presenter == null)
                    // Presenters live on a child of the character.
                    _presenters[simulationRider] = presenter = simulationRider.GetComponentInChildren<CharacterPresenter>();
                // The live path trusts the Riders list and only filters out characters that are
                // not hanging.
                if (presenter == null || presenter.State.Mode != MoveMode.Hanging) continue;
                ShowTrolley(count++, presenter.transform);
            }
            return count;
        }

        private Transform Trolley(int index)
        {
            // Indices arrive consecutively, so this usually adds at most one trolley per call.
            while (_trolleys.Count <= index)
            {
                var root = new GameObject("Trolley").transform;
                // Passing false keeps the part offsets local to this view's transform.
                root.SetParent(transform, false);
                Part(root, PrimitiveType.Cube, new Vector3(0f, 0.02f, 0f), new Vector3(0.12f, 0.2f, 0.34f));      // yoke
                Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0.06f, 0.1f),
                    new Vector3(0.1f, 0.03f, 0.1f), roll: 90f);                                                  // wheel
                Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0.06f, -0.1f),
                    new Vector3(0.1f, 0.03f, 0.1f), roll: 90f);
                Part(root, PrimitiveType.Cylinder, new Vector3(0f, -0.08f, 0f),
                    new Vector3(0.025f, 0.08f, 0.025f));                                                         // hanger
                Part(root, PrimitiveType.Cylinder, new Vector3(0f, -0.16f, 0f),
                    new Vector3(0.035f, 0.3f, 0.035f), roll: 90f);                                               // grip bar
                _trolleys.Add(root);
            }
            return _trolleys[index];
        }
        private void Part(Transform parent, PrimitiveType shape, Vector3 position, Vector3 scale,
            float pitch = 0f, float roll = 0f)
        {
            var part = GameObject.CreatePrimitive(shape);
            // Removing the collider keeps trolley parts out of physics interactions.
            Destroy(part.GetComponent<Collider>());
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            // Pitch is applied first and roll second; a 90° roll turns the cylinder's Y axis onto
            // local X.
            part.transform.localRotation = Quaternion.Euler(0f, 0f, roll) * Quaternion.Euler(pitch, 0f, 0f);
            part.transform.localScale = scale;
            var renderer = part.GetComponent<MeshRenderer>();
            // Without a material, the primitive keeps its default material.
            if (_material != null) renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }
    }
}
