/*
 * Keeps one detached ghost without colliders for each piece kind. Each LateUpdate, it shows the
 * ghost for the builder's selected piece at the grid pose of its target slot. Ghosts are built in
 * Awake and destroyed in OnDestroy, and Configure rebuilds them when earlier ones exist. Only one
 * ghost is active at a time, and its material switches between valid and invalid only when the
 * builder's CanPlace answer changes.
 */
using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Building.Presentation
{
    /// <summary>
    /// Shows where the local builder is aiming while the build mode is up: the piece selected
    /// to place, at its target's pose, painted with the valid material where it can be placed
    /// and the invalid one where it cannot. Visual only.
    /// </summary>
    [DefaultExecutionOrder(40)]
    public sealed class BuildPreview : MonoBehaviour
    {
        [SerializeField] private CharacterBuilder _builder;
        [SerializeField] private GameObject _wallModel;
        [SerializeField] private GameObject _floorModel;
        [SerializeField] private GameObject _rampModel;
        [SerializeField] private Material _valid;
        [SerializeField] private Material _invalid;

        /// <summary>
        /// _shown is the ghost that is currently active, or null when none is.
        /// </summary>
        private GameObject _wall, _floor, _ramp, _shown;
        /// <summary>
        /// The validity the shown ghost was last painted for.
        /// </summary>
        private bool _shownValid;

        public void Configure(CharacterBuilder builder, GameObject wall, GameObject floor, GameObject ramp,
            Material valid, Material invalid)
        {
            _builder = builder;
            _wallModel = wall;
            _floorModel = floor;
            _rampModel = ramp;
            _valid = valid;
            _invalid = invalid;
            // Ghosts already built from the previous fields are rebuilt from the supplied ones.
            if (_wall != null || _floor != null || _ramp != null)
            {
                // Old ghosts are destroyed and _shown is cleared, so LateUpdate does not try to
                // deactivate a destroyed object after Awake builds the new ones.
                OnDestroy();
                _shown = null;
                Awake();
            }
        }

        private void Awake()
        {
            _wall = Ghost(_wallModel, "Wall");
            _floor = Ghost(_floorModel, "Floor");
            _ramp = Ghost(_rampModel, "Ramp");
        }

        private GameObject Ghost(GameObject model, string name)
        {
            // A missing model falls back to a plain cube primitive, so each kind still has a
            // ghost.
            GameObject g = model != null ? Instantiate(model, transform) : GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = "Preview_" + name;
            g.transform.SetParent(null, true);             // detached: world-space preview
            // Colliders are removed so the ghost takes no part in physics contacts or raycasts.
            foreach (Collider col in g.GetComponentsInChildren<Collider>(true)) Destroy(col);
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Paint(g, _valid);
            g.SetActive(false);
            return g;
        }

        private static void Paint(GameObject ghost, Material material)
        {
            if (material == null) return;
            foreach (Renderer r in ghost.GetComponentsInChildren<Renderer>(true))
            {
                // sharedMaterials returns a copy, so every slot is overwritten in that array and
                // the array is assigned back; using shared materials avoids creating a material
                // instance for each renderer.
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++) mats[i] = material;
                r.sharedMaterials = mats;
            }
        }

        private void OnDestroy()
        {
            foreach (GameObject g in new[] { _wall, _floor, _ramp })
                if (g != null) Destroy(g);
        }

        private void LateUpdate()
        {
            GameObject want = null;
            // Any kind other than wall or floor maps to the ramp ghost.
            if (_builder != null && _builder.Active && _builder.HasTarget)
                want = _builder.Piece switch
                {
                    BuildPieceKind.Wall => _wall,
                    BuildPieceKind.Floor => _floor,
                    _ => _ramp,
                };
            if (_shown != want)
            {
                if (_shown != null) _shown.SetActive(false);
                _shown = want;
                if (_shown != null) _shown.SetActive(true);
                _shownValid = !_builder.CanPlace;          // force a repaint on the frame it appears
            }
            if (_shown == null) return;

            PieceSlot target = _builder.Target;
            // The ghost takes the position and rotation that BuildGrid derives from the target
            // slot.
            BuildGrid.Pose(in target, out var at, out Quaternion rot);
            _shown.transform.SetPositionAndRotation(at, rot);
            // Repainting only when validity changes keeps material assignment out of the per-frame
            // path.
            if (_shownValid != _builder.CanPlace)
            {
                _shownValid = _builder.CanPlace;
                Paint(_shown, _shownValid ? _valid : _invalid);
            }
        }
    }
}
