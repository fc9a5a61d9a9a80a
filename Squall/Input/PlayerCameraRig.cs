using System.Collections.Generic;
using UnityEngine;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Core;
using Squall.Simulation;
using Squall.Weapons;

namespace Squall.Input
{
    /// <summary>Third-person orbit camera: mouse-driven frame around the shoulder
    /// pivot, collision-pushed so walls never show the character, with an aim blend
    /// that tightens the FOV by the weapon's zoom, shifts to the shoulder and pulls
    /// the camera close.
    ///
    /// Late-updated after the presenter so the pivot follows the snapshot the frame
    /// rendered.</summary>
    [DefaultExecutionOrder(5)] // after the presenter
    public sealed class PlayerCameraRig : MonoBehaviour
    {
        /// <summary>
        /// Layer bitmask for what blocks the camera and the aim ray; spherecasts against it ignore
        /// triggers.
        /// </summary>
        private const int CameraCollisionMask = GameLayers.StaticMask;
        /// <summary>
        /// Extra layers the aim ray hits on top of the camera collision layers.
        /// </summary>
        private const int AimOrientationMask = (1 << GameLayers.Character) | GameLayers.VehicleMask;
        /// <summary>
        /// Even a wall touching the shoulder keeps the camera at least this far behind the head
        /// target.
        /// </summary>
        private const float CameraCollisionMinimum = 0.3f;
        private const float AimMaxDistance = 500f;
        private const float ModeCameraSharpness = 3f;

        [SerializeField] private PlayerCameraSettings _settings;
        [SerializeField] private PlayerInputSource _input;
        [SerializeField] private CharacterPresenter _presenter;
        [SerializeField] private Camera _camera;

        private CharacterWeapons _weapons;
        private float _aimBlend;
        private float _pivotHeight;
        private float _kick;
        private float _shoulderSide = 1f;
        private float _shoulderTarget = 1f;
        private float _distance;
        private float _modeDistance;
        private float _nearClip;
        private readonly System.Collections.Generic.List<UnityEngine.Renderer> _bodyRenderers =
            new System.Collections.Generic.List<UnityEngine.Renderer>();
        private readonly System.Collections.Generic.List<UnityEngine.Rendering.ShadowCastingMode> _bodyShadows =
            new System.Collections.Generic.List<UnityEngine.Rendering.ShadowCastingMode>();
        private CharacterPresenter _own;

        /// <summary>Where the sights actually point, for the weapon to draw their line
        /// from, and what that line hits.</summary>
        public Vector3 AimRayOrigin { get; private set; }
        public Vector3 AimPoint { get; private set; }

        public float AimBlend => _aimBlend;
        public float BaseFieldOfView => _settings.FieldOfView;

        /// <summary>True once the eye is close enough through a scope, and the
        /// fade is far enough along, that the view has become the lens.</summary>
        public bool Scoped { get; private set; }

        public Camera Camera => _camera;

        /// <summary>True when the camera sits over the character's right shoulder.</summary>
        public bool RightShoulder => _shoulderTarget > 0f;

        /// <summary>Sets the rig's references when they are not wired in the scene.</summary>
        public void Configure(PlayerCameraSettings settings, PlayerInputSource input,
            CharacterPresenter presenter, Camera camera)
        {
            _settings = settings;
            _input = input;
            _presenter = presenter;
            _camera = camera;
        }

        public void SwapShoulder() => _shoulderTarget = -_shoulderTarget;

        /// <summary>Who the camera is on right now: the own character normally, someone
        /// else while a died-player spectate follow is active.</summary>
        public CharacterPresenter Target => _presenter;
        /// <summary>
        /// False until a first Follow or OnEnable records the own character.
        /// </summary>
        public bool Following => _own != null && _presenter != _own;
        public bool FreeLooking => _input != null && _input.FreeLookOffset != Vector2.zero;

        /// <summary>Point the camera at another character without taking control from the own
        /// one: died players watch the rest of the match through this. Target null returns
        /// to the own character.</summary>
        public void Follow(CharacterPresenter presenter)
        {
            if (_own == null)
            {
                // The own character is whoever the rig was on before the first follow.
                _own = _presenter;
            }
            // Null target means return to the own character.
            if (presenter == null) presenter = _own;
            // Re-following the same target keeps the aim, kick and distance state as it is.
            if (presenter == _presenter) return;

            // Puts the previous target's shadow modes back before the renderers it hid change.
            SetBodyHidden(false);
            _presenter = presenter;
            _weapons = presenter.Character.GetComponent<CharacterWeapons>();
            // Aim, kick and mode distance belong to the previous target; carrying them over would
            // make the new view start zoomed or pushed out.
            _aimBlend = 0f;
            _kick = 0f;
            _modeDistance = 0f;
            _distance = _settings.Distance;
        }

        private void Awake()
        {
            if (_camera == null) _camera = GetComponent<Camera>();
            _pivotHeight = _settings.PivotHeight;
            _distance = _settings.Distance;
        }

        private void OnEnable()
        {
            if (_own == null)
            {
                // Records the own character only the first time, so a later enable while following
                // keeps it.
                _own = _presenter;
            }
            _weapons = _presenter.Character.GetComponent<CharacterWeapons>();
            var match = _presenter.Character.Match;
            // Recoil kick comes from shot events; OnDisable must unsubscribe from this same match.
            if (match != null) match.ShotShown += OnShot;
        }

        private void OnDisable()
        {
            SetBodyHidden(false);
            var match = _presenter.Character.Match;
            if (match != null) match.ShotShown -= OnShot;
        }

        /// <summary>What the followed character is shown holding, for recoil: live from its
        /// weapons component, or from its replay clone while a replay presenter is followed.
        /// Null before that character equips anything.</summary>
        private WeaponDefinition ShownWeapon => _presenter.Replaying
            ? (_presenter.HeldItem as Weapons.Presentation.CharacterWeaponsView)?.ShownWeapon
            : _weapons?.Weapon?.Definition;

        private void OnShot(ShotEvent shot)
        {
            var weapon = ShownWeapon;
            // Only the first pellet kicks, so a shotgun volley adds one kick, not one per pellet.
            if (shot.FirstPellet && shot.ShooterId == _presenter.Character.EntityId && weapon != null)
                _kick += weapon.CameraKick * _settings.KickScale;
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            var state = _presenter.State;
            var sim = _presenter.Character;
            var clock = sim.Match != null ? sim.Match.Clock : null;
            // Without a match clock the latest recoil step is used whole.
            float alpha = clock != null ? clock.Alpha : 1f;

            // A replayed pawn aims from its recorded state, a live one from its weapons.
            bool replaying = _presenter.Replaying;
            bool aimingNow = replaying
                ? _presenter.ReplayAiming && state.Alive
                : _weapons != null && _weapons.Aiming && sim.IsAlive;
            _aimBlend = MathUtil.Damp(_aimBlend, aimingNow ? 1f : 0f, _settings.AimBlendSharpness, dt);
            // The side eases between -1 and 1, so a swap sweeps through the centre instead of
            // snapping.
            _shoulderSide = MathUtil.Damp(_shoulderSide, _shoulderTarget, _settings.ShoulderSwapSharpness, dt);

            float pivotTarget = state.Mode == MoveMode.Swimming
                ? _settings.SwimPivotHeight
                : state.Crouched ? _settings.CrouchPivotHeight : _settings.PivotHeight;
            _pivotHeight = MathUtil.Damp(_pivotHeight, pivotTarget, _settings.StanceBlendSharpness, dt);
            _kick = MathUtil.Damp(_kick, 0f, _settings.KickRecovery, dt);

            // Recoil is blended between the last two simulation steps; none while a
            // replay is shown.
            var smoothedRecoil = _weapons != null && !replaying
                ? Vector2.Lerp(_weapons.RecoilPrevious, _weapons.RecoilCurrent, alpha)
                : Vector2.zero;
            // While following another character the camera takes that character's view.
            bool following = Following;
            var yaw = (following ? state.Yaw : _input.Yaw) + smoothedRecoil.y;
            // Clamped short of ±90 so the Euler rotation never flips over the top.
            var pitch = Mathf.Clamp((following ? state.Pitch : _input.Pitch) + smoothedRecoil.x + _kick, -89f, 89f);
            var rotation = Quaternion.Euler(-pitch, yaw, 0f);

            // Free look turns only the view; the aim keeps following `rotation`.
            var look = _input != null ? _input.FreeLookOffset : Vector2.zero;
            bool free = look != Vector2.zero;
            var viewRotation = free
                ? Quaternion.Euler(
                    -Mathf.Clamp(pitch + look.y, -89f, 89f),
                    yaw + look.x, 0f)
                : rotation;

            var pivot = state.Position + Vector3.up * _pivotHeight;
            var shoulderOffset = Vector2.Lerp(_settings.ShoulderOffset, _settings.AimShoulderOffset, _aimBlend);
            // The shoulder offset turns with the view and its side is mirrored by _shoulderSide.
            var headTarget = pivot + viewRotation * new Vector3(shoulderOffset.x * _shoulderSide, shoulderOffset.y, 0f);
            // Pulls the head target back toward the pivot when a wall is at the shoulder, so the
            // orbit never starts inside geometry.
            headTarget = Clear(pivot, headTarget);

            // Activity distance: the bus, a car and a drop need more room than the shoulder
            // cam. In those modes the eased distance is used; on foot it is used only until
            // it has eased back close to the shoulder distance.
            float maxDistance;
            if (state.Mode == MoveMode.Riding) maxDistance = _settings.BusDistance;
            else if (state.Mode == MoveMode.Seated) maxDistance = _settings.CarDistance;
            else if (state.Mode == MoveMode.Skydiving || state.Mode == MoveMode.Gliding) maxDistance = _settings.DropDistance;
            else maxDistance = Mathf.Lerp(_settings.Distance, _settings.AimDistance, _aimBlend);
            // A zero mode distance, as after a Follow, starts at the target instead of easing in
            // from zero.
            _modeDistance = MathUtil.Damp(_modeDistance <= 0f ? maxDistance : _modeDistance,
                maxDistance, ModeCameraSharpness, dt);
            maxDistance = state.Mode == MoveMode.Riding || state.Mode == MoveMode.Skydiving || state.Mode == MoveMode.Gliding
                || state.Mode == MoveMode.Seated
                ? _modeDistance
                : (_modeDistance > _settings.Distance + 0.2f
                    ? _modeDistance
                    : Mathf.Lerp(_settings.Distance, _settings.AimDistance, _aimBlend));

            float wanted = maxDistance;
            var back = viewRotation * Vector3.back;
            if (Physics.SphereCast(headTarget, _settings.CollisionRadius, back,
                out var hit, maxDistance, CameraCollisionMask, QueryTriggerInteraction.Ignore))
                wanted = Mathf.Max(CameraCollisionMinimum, hit.distance - 0.05f);

            // pull in instantly on occlusion, ease back out
            _distance = wanted < _distance ? wanted : MathUtil.Damp(_distance, wanted, 8f, dt);

            // A weapon's zoom tightens the FOV while aiming.
            var weapon = ShownWeapon;
            float zoom = weapon != null ? weapon.AimZoom : 1f;
            // Free look suppresses the scope.
            bool scoped = aimingNow && !free && weapon != null && weapon.Scoped && _aimBlend >= _settings.ScopeInAt;
            var position = headTarget + back * _distance;
            if (scoped)
            {
                // Inside the glass: one centred eye pushed a touch forward of the pivot,
                // with no shoulder offset.
                position = Clear(pivot, pivot + rotation * Vector3.forward * _settings.ScopeEyeForward);
            }
            SetBodyHidden(scoped);
            Scoped = scoped;
            transform.SetPositionAndRotation(position, viewRotation);
            // FOV divides by the zoom the way aim does.
            _camera.fieldOfView = _settings.FieldOfView / Mathf.Lerp(1f, zoom, _aimBlend);

            // Without a reversed-Z depth buffer the near plane is raised on the bus and
            // during a drop, where the camera sits far from the character.
            if (_nearClip <= 0f) _nearClip = _camera.nearClipPlane;
            _camera.nearClipPlane = SystemInfo.usesReversedZBuffer
                ? _nearClip
                : state.Mode == MoveMode.Riding
                    ? _settings.BusNearClip
                    : state.Mode == MoveMode.Skydiving || state.Mode == MoveMode.Gliding
                        ? _settings.DropNearClip
                    : _nearClip;

            // A followed character's aim is its own; the rig leaves the aim point and look
            // override alone.
            if (following)
            {
                return;
            }

            // The aim ray starts at the camera; with free look it starts where the camera
            // would be without the free-look turn.
            AimRayOrigin = free ? AimCameraPosition(pivot, rotation, shoulderOffset, maxDistance) : transform.position;
            var direction = rotation * Vector3.forward;
            // The ray is moved forward along the aim to the pivot's depth, so nothing
            // between the camera and the character can stop it.
            var rayStart = AimRayOrigin + direction * Mathf.Max(0f, Vector3.Dot(pivot - AimRayOrigin, direction));
            AimPoint = Physics.Raycast(rayStart, direction, out var aim, AimMaxDistance,
                AimOrientationMask | CameraCollisionMask, QueryTriggerInteraction.Ignore)
                ? aim.point
                : rayStart + direction * AimMaxDistance;

            _presenter.AimPoint = AimPoint;
            _presenter.LookOverride = new Vector2(_input.Yaw, _input.Pitch);
        }

        /// <summary>
        /// Where the camera would sit without free look, with the same collision rule as
        /// LateUpdate.
        /// </summary>
        private Vector3 AimCameraPosition(Vector3 pivot, Quaternion rotation, Vector2 offset, float wanted)
        {
            var target = Clear(pivot,
                pivot + rotation * new Vector3(offset.x * _shoulderSide, offset.y, 0f));
            var back = rotation * Vector3.back;
            if (Physics.SphereCast(target, _settings.CollisionRadius, back, out var hit, wanted,
                CameraCollisionMask, QueryTriggerInteraction.Ignore))
                wanted = Mathf.Max(CameraCollisionMinimum, hit.distance - 0.05f);
            return target + back * wanted;
        }

        /// <summary>While aiming through the glass the player's body is not drawn, though
        /// it still casts its shadow. Each renderer's shadow mode is remembered and put
        /// back when the scope lets go.</summary>
        private void SetBodyHidden(bool hidden)
        {
            if (hidden)
            {
                // Already hidden; collecting again would record ShadowsOnly as the modes to
                // restore.
                if (_bodyRenderers.Count > 0) return;
                _presenter.GetComponentsInChildren(true, _bodyRenderers);
                foreach (var body in _bodyRenderers)
                {
                    _bodyShadows.Add(body.shadowCastingMode);
                    body.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
                }
            }
            else
            {
                for (int i = 0; i < _bodyRenderers.Count; i++)
                {
                    // A renderer destroyed while hidden is skipped; the two lists stay
                    // index-aligned.
                    if (_bodyRenderers[i] != null)
                        _bodyRenderers[i].shadowCastingMode = _bodyShadows[i];
                }
                _bodyRenderers.Clear();
                _bodyShadows.Clear();
            }
        }

        /// <summary>Turn scale through a scope: the tangent of the half FOV narrowed by
        /// the zoom over the tangent of the half FOV; 1 without zoom.</summary>
        public static float ScopeSensitivity(float fieldOfView, float zoom)
        {
            // Zoom of 1 or below leaves the turn rate as it is.
            if (zoom <= 1f) return 1f;
            var half = fieldOfView * 0.5f * Mathf.Deg2Rad;
            // E.g. 62° FOV and zoom 2: tan(15.5°)/tan(31°) ≈ 0.277/0.601 ≈ 0.46.
            return Mathf.Tan(half / zoom) / Mathf.Tan(half);
        }

        private Vector3 Clear(Vector3 from, Vector3 to)
        {
            var delta = to - from;
            float length = delta.magnitude;
            // A near-zero move has no direction to cast along.
            if (length < 0.0001f) return to;
            if (!Physics.SphereCast(from, _settings.CollisionRadius, delta / length, out var hit, length,
                CameraCollisionMask, QueryTriggerInteraction.Ignore))
                return to;
            // Never less than zero, so the result stays on the from side of the hit.
            return from + delta / length * Mathf.Max(0f, hit.distance - 0.05f);
        }
    }
}
