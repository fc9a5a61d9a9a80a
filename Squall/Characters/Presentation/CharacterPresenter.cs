using System.Collections.Generic;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Characters.Presentation
{
    /// <summary>
    /// Presents a simulated character on its avatar: interpolates the
    /// simulation's state for display, drives the animator, and poses the spine,
    /// head and hands in LateUpdate.
    /// </summary>
    [DefaultExecutionOrder(10)]
    public sealed partial class CharacterPresenter : MonoBehaviour
    {
        /// <summary>
        /// Wired in the inspector or by Configure; Awake fills only what is still unset from the
        /// parent and children.
        /// </summary>
        [SerializeField] private SimCharacter _character;
        [SerializeField] private Animator _animator;
        [SerializeField] private CharacterPresentationSettings _settings;

        private Transform _spine;
        private Transform _chest;
        private Transform _upperChest;
        private Transform _neck;
        private Transform _head;
        private Transform _leftUpperArm;
        private Transform _leftLowerArm;
        private Transform _leftHand;
        private Transform _rightUpperArm;
        private Transform _rightLowerArm;
        private Transform _rightHand;
        private Transform _leftUpperLeg;
        private Transform _leftLowerLeg;
        private Transform _leftFoot;
        private Transform _rightUpperLeg;
        private Transform _rightLowerLeg;
        private Transform _rightFoot;

        private float _gripWeight;
        private float _legOffset;
        private float _upperWeight;
        private bool _wasKnocked;
        private bool _wasCrawling;
        private bool _snapKnock;
        private float _gettingUp;
        private float _aimWeight;
        private float _handWeight;
        private float _swimLift;

        public SimCharacter Character => _character;
        public Animator Animator => _animator;

        /// <summary>
        /// Every enabled presenter, added in OnEnable and removed in OnDisable, so it never holds a
        /// disabled one.
        /// </summary>
        public static readonly List<CharacterPresenter> All = new List<CharacterPresenter>();

        /// <summary>The animator's humanoid bone, or null without an animator.</summary>
        public Transform Bone(HumanBodyBones bone) =>
            _animator != null ? _animator.GetBoneTransform(bone) : null;

        /// <summary>The last presented state (the recorded one while
        /// replaying).</summary>
        public CharacterSnapshot State { get; private set; }

        /// <summary>The view-model whose pose the hands follow, or null.</summary>
        public IHeldItemView HeldItem { get; set; }

        /// <summary>What the avatar holds: the bound view-model's pose, unarmed
        /// without one.</summary>
        public HeldPose Pose => HeldItem != null ? HeldItem.Pose : HeldPose.Unarmed;

        /// <summary>The knocked-out presentation is shown, including the get-up
        /// after it.</summary>
        public bool ShownKnocked { get; private set; }

        /// <summary>The point the local player's aim targets; the spine turns the
        /// muzzle toward it. Null aims along the state's own look.</summary>
        public Vector3? AimPoint { get; set; }

        /// <summary>A yaw/pitch to show instead of the state's, applied outside
        /// replay and hanging; null otherwise.</summary>
        public Vector2? LookOverride { get; set; }

        /// <summary>A presentation-only offset added to the shown position
        /// outside replay.</summary>
        public Vector3 VisualOffset { get; set; }

        /// <summary>The seat a seated body is placed on while near it. Null while
        /// replaying or outside a ride.</summary>
        public Transform SeatAnchor
        {
            // Replay hides the seat so a replayed body is never placed on a live seat.
            get => Replaying ? null : _seatAnchor;
            set => _seatAnchor = value;
        }

        private Transform _seatAnchor;
        // The distance within which a seated body is placed on its seat.
        private const float SeatSlack = 5f;

        /// <summary>True while showing a recorded state instead of the live
        /// one.</summary>
        public bool Replaying { get; private set; }

        /// <summary>The record's aim for the replayed state, used while
        /// replaying.</summary>
        public bool ReplayAiming { get; private set; }

        private CharacterSnapshot _replayState;

        /// <summary>The avatar's body renderers (skinned meshes plus any attached
        /// accessory renderers), cached once at setup; hiding the body disables
        /// them rather than the whole avatar root.</summary>
        private Renderer[] _body;

        /// <summary>True once the dead pose is playing.</summary>
        public bool ShownDead { get; private set; }

        /// <summary>The presentation cost: Full animates every frame, Reduced
        /// steps the animator on a third of the frames with an accumulated delta,
        /// Hidden also hides the body renderers.</summary>
        public PresentationDetail Detail { get; private set; }

        /// <summary>Sets the presentation cost.</summary>
        public void SetDetail(PresentationDetail detail)
        {
            if (detail == Detail) return;
            Detail = detail;
            // Only Full lets the animator run by itself; Reduced steps it by hand and Hidden
            // leaves it stopped.
            _animator.enabled = detail == PresentationDetail.Full;
            // Time accumulated under the old tier is dropped so a switch never lands as one large
            // step.
            _pendingAnimation = 0f;
            ApplyBodyVisibility();
        }

        // The body's wanted visibility, derived each frame from the mode; applied
        // through the detail tier. Starts shown.
        private bool _bodyWanted = true;
        private bool _bodyShown = true;

        // The spine's lean, in degrees, while gripping a ride's seat.
        private const float RiderLean = 18f;

        private void SetBodyVisible(bool visible)
        {
            _bodyWanted = visible;
            ApplyBodyVisibility();
        }

        private void ApplyBodyVisibility()
        {
            bool visible = _bodyWanted && Detail != PresentationDetail.Hidden;
            // Before Awake caches the renderers this records nothing, and an unchanged visibility
            // skips the renderer loop.
            if (visible == _bodyShown || _body == null) return;
            _bodyShown = visible;
            foreach (var renderer in _body) renderer.enabled = visible;
        }

        // Reduced steps the animator on a third of the frames with the elapsed
        // time accumulated.
        private float _pendingAnimation;
        private int _frameCounter;

        private void StepReducedAnimation(float dt)
        {
            if (Detail != PresentationDetail.Reduced) return;
            _pendingAnimation += dt;
            // Steps on every third call; at 60 frames per second that is 20 animator updates, each
            // about 0.05 s long.
            if (++_frameCounter % 3 != 0) return;
            _animator.Update(_pendingAnimation);
            _pendingAnimation = 0f;
        }

        /// <summary>Sets the wiring and tuning.</summary>
        public void Configure(SimCharacter character, Animator animator,
            CharacterPresentationSettings settings)
        {
            _character = character;
            _animator = animator;
            _settings = settings;
        }

        private void Awake()
        {
            if (_character == null) _character = GetComponentInParent<SimCharacter>();
            if (_animator == null) _animator = GetComponentInChildren<Animator>();
            if (_settings == null) _settings = ScriptableObject.CreateInstance<CharacterPresentationSettings>();
            // The simulation owns the position, so the clips must not move the root.
            _animator.applyRootMotion = false;
            // Keeps animator state across disable so Reduced and Hidden do not reset a playing
            // pose.
            _animator.keepAnimatorStateOnDisable = true;

            _spine = Bone(HumanBodyBones.Spine);
            _chest = Bone(HumanBodyBones.Chest);
            _upperChest = Bone(HumanBodyBones.UpperChest);
            _neck = Bone(HumanBodyBones.Neck);
            _head = Bone(HumanBodyBones.Head);
            _leftUpperArm = Bone(HumanBodyBones.LeftUpperArm);
            _leftLowerArm = Bone(HumanBodyBones.LeftLowerArm);
            _leftHand = Bone(HumanBodyBones.LeftHand);
            _rightUpperArm = Bone(HumanBodyBones.RightUpperArm);
            _rightLowerArm = Bone(HumanBodyBones.RightLowerArm);
            _rightHand = Bone(HumanBodyBones.RightHand);
            _leftUpperLeg = Bone(HumanBodyBones.LeftUpperLeg);
            _leftLowerLeg = Bone(HumanBodyBones.LeftLowerLeg);
            _leftFoot = Bone(HumanBodyBones.LeftFoot);
            _rightUpperLeg = Bone(HumanBodyBones.RightUpperLeg);
            _rightLowerLeg = Bone(HumanBodyBones.RightLowerLeg);
            _rightFoot = Bone(HumanBodyBones.RightFoot);

            // Inactive skinned meshes are included so a later show covers them too.
            var renderers = new List<Renderer>(GetComponentsInChildren<SkinnedMeshRenderer>(true));
            if (TryGetComponent(out CharacterAppearance appearance))
            {
                foreach (var accessory in appearance.Accessories)
                    if (accessory.Object != null)
                        renderers.AddRange(accessory.Object.GetComponentsInChildren<Renderer>(true));
            }
            _body = renderers.ToArray();
        }

        private void OnEnable()
        {
            All.Add(this);
            _character.Landed += OnLanded;
            _character.Damaged += OnDamaged;
            _character.Eliminated += OnEliminated;
            _character.Respawned += OnRespawned;
        }

        private void OnDisable()
        {
            All.Remove(this);
            _character.Landed -= OnLanded;
            _character.Damaged -= OnDamaged;
            _character.Eliminated -= OnEliminated;
            _character.Respawned -= OnRespawned;
        }

        // The damped blend weights of the unarmed, rifle and pistol locomotion
        // sets.
        private Vector3 _poseWeights = new Vector3(1f, 0f, 0f);

        private void Update()
        {
            var match = _character.Match;
            // Without a match clock the current state is shown unblended.
            float alpha = match != null && match.Clock != null ? match.Clock.Alpha : 1f;
            CharacterSnapshot shown;
            if (!Replaying)
            {
                var from = _character.Previous;
                var to = _character.Current;
                shown = CharacterSnapshot.Lerp(in from, in to, alpha);
            }
            else shown = _replayState;

            // The override never applies to a dead, hanging or replayed body, which keep the
            // state's own look.
            if (LookOverride is { } look && shown.Alive && !Replaying
                && shown.Mode != MoveMode.Hanging)
            {
                shown.Yaw = look.x;
                shown.Pitch = look.y;
            }
            if (!Replaying) shown.Position += VisualOffset;

            State = shown;

            float dt = Time.deltaTime;
            bool swimming = shown.Mode == MoveMode.Swimming;
            bool hanging = shown.Mode == MoveMode.Hanging;
            // Riding and hanging bodies hold grip poses.
            bool gripping = shown.Mode == MoveMode.Riding || hanging;
            // A rider's body is hidden; the renderers stay off until the mode changes.
            SetBodyVisible(shown.Mode != MoveMode.Riding);
            bool crawling = shown.Knocked && shown.Alive
                && !swimming && !gripping && shown.Mode != MoveMode.Riding
                && shown.Mode != MoveMode.Seated;
            // A snap (replay start or end) restarts the knock tracking from the
            // shown state, so no get-up plays across it.
            if (_snapKnock)
            {
                _snapKnock = false;
                _wasKnocked = shown.Knocked && shown.Alive;
                _wasCrawling = crawling;
                _gettingUp = 0f;
            }
            // Leaving the crawl alive and no longer knocked starts the get-up.
            if (_wasCrawling && !crawling && shown.Alive && !shown.Knocked)
                _gettingUp = SimCharacter.GetUpSeconds;
            else if (shown.Knocked || !shown.Alive || shown.UpperBody != UpperBodyAction.None)
                _gettingUp = 0f;
            else _gettingUp = Mathf.Max(0f, _gettingUp - dt);
            ShownKnocked = shown.Alive && (shown.Knocked || _gettingUp > 0f);
            Vector3 flatVelocity = MathUtil.Flat(shown.Velocity);
            float speed = flatVelocity.magnitude;
            // A dead body keeps its last leg offset instead of turning back.
            float targetLeg = shown.Alive ? 0f : _legOffset;
            float legGait = 1f;
            // The legs turn toward the horizontal velocity; past 100 degrees
            // they walk backward instead of twisting further.
            if (shown.Alive && !gripping && speed > _settings.LegTurnMinSpeed)
            {
                float twist = Vector3.SignedAngle(
                    Quaternion.Euler(0f, shown.Yaw, 0f) * Vector3.forward, flatVelocity, Vector3.up);
                // Swimming and crawling bodies turn fully toward travel, with no clamp and no
                // backward gait.
                if (swimming || crawling) targetLeg = twist;
                else if (Mathf.Abs(twist) <= 100f)
                    targetLeg = Mathf.Clamp(twist, -_settings.MaxLegAngle, _settings.MaxLegAngle);
                else
                {
                    targetLeg = Mathf.Clamp(
                        twist - 180f * Mathf.Sign(twist), -_settings.MaxLegAngle, _settings.MaxLegAngle);
                    legGait = -1f;
                }
            }
            _legOffset = MathUtil.DampAngle(_legOffset, targetLeg, _settings.LegTurnSharpness, dt);
            // Swimming lifts the avatar with its speed.
            float targetLift = swimming ? _settings.SwimLift * Mathf.Clamp01(speed / 3f) : 0f;
            _swimLift = MathUtil.Damp(_swimLift, targetLift, 6f, dt);
            // A seated body near its seat is placed on it.
            bool seated = shown.Mode == MoveMode.Seated && shown.Alive;
            if (seated && SeatAnchor != null
                && (SeatAnchor.position - shown.Position).sqrMagnitude < (SeatSlack * SeatSlack))
            {
                // Clearing the leg offset stops the spine counter-turn from twisting a seated
                // body.
                _legOffset = 0f;
                transform.SetPositionAndRotation(SeatAnchor.position, SeatAnchor.rotation);
            }
            else transform.SetPositionAndRotation(shown.Position + Vector3.up * _swimLift,
                Quaternion.Euler(0f, shown.Yaw + _legOffset, 0f));

            HeldPose pose = ShownKnocked ? HeldPose.Unarmed : Pose;
            bool armed = pose == HeldPose.Rifle || pose == HeldPose.Pistol;
            // Crawling uses a fixed top speed of 0.6.
            float top = crawling ? CharacterAnimationSpeeds.Crawl
                : CharacterAnimationSpeeds.TopSpeed(pose, shown.Crouched, swimming);
            _animator.SetFloat(CharacterAnimatorParams.Speed, speed, 0.05f, dt);
            _animator.SetFloat(CharacterAnimatorParams.LocomotionRate,
                Mathf.Max(1f, speed / top) * legGait);
            // The locomotion sets' weights damp toward the held pose's set.
            HeldPose locomotion = CharacterAnimationSpeeds.LocomotionSet(pose);
            Vector3 targetPoseWeights = new Vector3(
                locomotion == HeldPose.Unarmed ? 1f : 0f,
                locomotion == HeldPose.Rifle ? 1f : 0f,
                locomotion == HeldPose.Pistol ? 1f : 0f);
            _poseWeights = MathUtil.Damp(_poseWeights, targetPoseWeights, 12f, dt);
            _animator.SetFloat(CharacterAnimatorParams.PoseUnarmed, _poseWeights.x);
            _animator.SetFloat(CharacterAnimatorParams.PoseRifle, _poseWeights.y);
            _animator.SetFloat(CharacterAnimatorParams.PosePistol, _poseWeights.z);
            _animator.SetInteger(CharacterAnimatorParams.WeaponSet, (int)pose);
            _animator.SetBool(CharacterAnimatorParams.Crouched, shown.Crouched && !crawling);
            _animator.SetBool(CharacterAnimatorParams.Knocked, crawling);
            // The knock-down plays once per knock, on the ground.
            if (crawling && !_wasKnocked && shown.Grounded && Detail != PresentationDetail.Hidden)
                _animator.SetTrigger(CharacterAnimatorParams.KnockDown);
            else if (!crawling) _animator.ResetTrigger(CharacterAnimatorParams.KnockDown);
            // A crawling body drops any queued hard landing.
            if (crawling) _animator.ResetTrigger(CharacterAnimatorParams.HardLand);
            _wasKnocked = shown.Knocked && shown.Alive;
            _wasCrawling = crawling;
            _animator.SetBool(CharacterAnimatorParams.Airborne, shown.Mode == MoveMode.Airborne);
            _animator.SetBool(CharacterAnimatorParams.Swimming, swimming);
            _animator.SetBool(CharacterAnimatorParams.Sliding, shown.Mode == MoveMode.Sliding);
            _animator.SetBool(CharacterAnimatorParams.Skydiving, shown.Mode == MoveMode.Skydiving);
            _animator.SetBool(CharacterAnimatorParams.Gliding,
                shown.Mode == MoveMode.Gliding || hanging);
            _animator.SetBool(CharacterAnimatorParams.Seated, seated);
            // An armed, idle, non-sprinting body outside a seat holds its weapon.
            bool holding = armed
                && shown.UpperBody == UpperBodyAction.None && !shown.Sprinting
                && shown.Mode != MoveMode.Seated;
            _animator.SetInteger(CharacterAnimatorParams.UpperBody,
                (int)(holding ? UpperBodyAction.Hold : shown.UpperBody));
            _animator.SetFloat(CharacterAnimatorParams.VerticalSpeed, shown.Velocity.y);
            // The reload and swing clips are scaled to the held item's timings.
            float reloadDuration = HeldItem != null ? HeldItem.ReloadDuration : 0f;
            _animator.SetFloat(CharacterAnimatorParams.ReloadRate,
                reloadDuration > 0.05f ? CharacterAnimationSpeeds.RifleReloadLength / reloadDuration : 1f);
            float swingInterval = HeldItem != null ? HeldItem.SwingInterval : 0f;
            _animator.SetFloat(CharacterAnimatorParams.SwingRate,
                swingInterval > 0.05f ? CharacterAnimationSpeeds.PickaxeSwingLength / swingInterval : 1f);

            bool upper = shown.Alive && !swimming && !gripping && !ShownKnocked
                && (shown.UpperBody != UpperBodyAction.None || holding);
            _upperWeight = MathUtil.Damp(_upperWeight, upper ? 1f : 0f,
                _settings.UpperBodyBlendSharpness, dt);
            // Layer 1 is the upper-body layer; PlayDeath zeroes it as well.
            _animator.SetLayerWeight(CharacterAnimatorParams.UpperBodyLayer, _upperWeight);
            // The aim weight follows aiming or firing by a free, upright body.
            bool aiming = shown.Alive && !swimming && !gripping && !ShownKnocked
                && (shown.UpperBody == UpperBodyAction.Aim || shown.UpperBody == UpperBodyAction.Fire);
            _aimWeight = MathUtil.Damp(_aimWeight, aiming ? 1f : 0f,
                _settings.UpperBodyBlendSharpness, dt);

            StepReducedAnimation(dt);
        }

        private void LateUpdate()
        {
            var state = State;
            float dt = Time.deltaTime;
            bool swimming = state.Mode == MoveMode.Swimming;
            // The seated grip runs only at Full detail; any other case drops the grip weight to
            // zero so it fades in again from scratch.
            if (!(state.Alive && state.Mode == MoveMode.Seated && Detail == PresentationDetail.Full
                  && HoldRideGrips(dt)))
                _gripWeight = 0f;

            // Only a free, upright, live body at Full detail is posed below; everything else drops
            // the hand weight at once.
            if (Detail != PresentationDetail.Full || !state.Alive || swimming || ShownKnocked
                || state.Mode == MoveMode.Riding
                || state.Mode == MoveMode.Hanging || state.Mode == MoveMode.Seated)
            {
                _handWeight = 0f;
                return;
            }

            // The body's yaw leads the legs: the spine turns back by the leg
            // offset.
            RotateSpine(Quaternion.AngleAxis(-_legOffset, Vector3.up), 1f);
            Vector3 pitchAxis = Quaternion.Euler(0f, state.Yaw, 0f) * Vector3.right;
            float relaxed = 1f - _aimWeight;
            if (relaxed > 0.001f)
            {
                // Without aim the spine takes a share of the pitch, the head the
                // rest.
                float pitch = state.Pitch * _settings.RelaxedPitchShare * relaxed;
                RotateSpine(Quaternion.AngleAxis(-pitch, pitchAxis), 1f);
                if (_head != null)
                    _head.rotation = Quaternion.AngleAxis(-(state.Pitch * relaxed - pitch),
                        pitchAxis) * _head.rotation;
            }

            // Aiming turns the spine so the muzzle points at the aim point, in
            // two capped corrections per frame.
            Transform muzzle = HeldItem?.Muzzle;
            if (_aimWeight > 0.001f && muzzle != null)
            {
                // A replay ignores the live AimPoint and aims along the recorded look.
                Vector3 target = Replaying
                    ? DefaultAimPoint(in state)
                    : AimPoint ?? DefaultAimPoint(in state);
                for (int i = 0; i < 2; i++)
                {
                    Vector3 toTarget = target - muzzle.position;
                    // A target within 0.5 m of the muzzle gives no stable direction, so correction
                    // stops.
                    if (toTarget.sqrMagnitude < 0.25f) break;
                    Quaternion.FromToRotation(muzzle.forward, toTarget.normalized)
                        .ToAngleAxis(out float angle, out Vector3 axis);
                    // ToAngleAxis returns 0 to 360 degrees; this maps it to a signed angle before
                    // the clamp.
                    if (angle > 180f) angle -= 360f;
                    // Capping each pass and applying two passes lets the aim converge over frames
                    // without sudden snaps.
                    angle = Mathf.Clamp(angle, -_settings.MaxAimCorrection, _settings.MaxAimCorrection);
                    RotateSpine(Quaternion.AngleAxis(angle, axis), _aimWeight);
                }
            }

            // The left hand follows the held item's grip where the pose allows.
            Transform grip = HeldItem?.LeftHandGrip;
            float targetHand = grip != null && LeftHandOnItem(Pose, in state) ? 1f : 0f;
            _handWeight = MathUtil.Damp(_handWeight, targetHand, _settings.HandIKBlendSharpness, dt);
            if (grip != null && _handWeight > 0.001f && _leftUpperArm != null)
                TwoBoneIK.Solve(_leftUpperArm, _leftLowerArm, _leftHand, grip.position,
                    null, _handWeight);
        }

        /// <summary>The seated hold on a ride: the torso leans back along the
        /// body's right axis and the hands and feet reach for the seat's grips.
        /// Returns false without a vehicle offering grips for this character.</summary>
        private bool HoldRideGrips(float dt)
        {
            RideGrips g;
            if (_character == null
                || !(_character.Vehicle is Component vehicle)
                || !vehicle.TryGetComponent(out IRideGrips rideGrips)
                || !rideGrips.Grips(_character, out g)) return false;
            // The grips fade in rather than snapping, and every placement fades
            // with that weight.
            _gripWeight = MathUtil.Damp(_gripWeight, 1f, _settings.HandIKBlendSharpness, dt);
            // The hold reads the body's own frame.
            var frame = transform;
            var up = frame.up;
            var forward = frame.forward;
            var right = frame.right;
            // Leans about the body's right axis, faded in by the grip weight.
            RotateSpine(Quaternion.AngleAxis(RiderLean, right), _gripWeight);
            // The hands reach for their grips as plain two-bone reaches.
            Reach(_leftUpperArm, _leftLowerArm, _leftHand, g.LeftHand,
                -right * 0.35f - up * 0.25f - forward * 0.1f, keepEnd: false);
            Reach(_rightUpperArm, _rightLowerArm, _rightHand, g.RightHand,
                right * 0.35f - up * 0.25f - forward * 0.1f, keepEnd: false);
            // The feet reach for theirs with the knees bent forward.
            Reach(_leftUpperLeg, _leftLowerLeg, _leftFoot, g.LeftFoot,
                forward * 0.6f - right * 0.1f, keepEnd: true);
            Reach(_rightUpperLeg, _rightLowerLeg, _rightFoot, g.RightFoot,
                forward * 0.6f + right * 0.1f, keepEnd: true);
            return true;
        }

        private void Reach(Transform upper, Transform lower, Transform end, Transform target,
            Vector3 bendTowards, bool keepEnd)
        {
            if (upper == null || lower == null || end == null || target == null) return;
            // Saved before the solve so feet can keep their animated rotation.
            var savedEnd = end.rotation;
            TwoBoneIK.Solve(upper, lower, end, target.position,
                upper.position + bendTowards, _gripWeight);
            // The end bone blends back toward its own rotation by the grip
            // weight.
            if (keepEnd) end.rotation = Quaternion.Slerp(
                end.rotation, savedEnd, _gripWeight);
        }

        private static bool LeftHandOnItem(HeldPose pose, in CharacterSnapshot s)
        {
            switch (pose)
            {
                case HeldPose.Rifle:
                    return s.UpperBody != UpperBodyAction.Reload
                           && s.UpperBody != UpperBodyAction.UseHeal;
                case HeldPose.Pistol:
                    return s.UpperBody != UpperBodyAction.Reload
                           && s.UpperBody != UpperBodyAction.UseHeal && !s.Sprinting;
                default:
                    return false;
            }
        }

        /// <summary>A point far along the state's look from the head.</summary>
        private Vector3 DefaultAimPoint(in CharacterSnapshot s) =>
            CharacterHitboxes.HeadCenter(in s) + MathUtil.Direction(s.Yaw, s.Pitch) * 100f;

        /// <summary>Turns the spine bones by their configured shares of the
        /// rotation; the upper chest's share falls to the neck without one.</summary>
        private void RotateSpine(Quaternion rotation, float weight)
        {
            var share = _settings.SpineWeights;
            Apply(_spine, rotation, share.x * weight);
            Apply(_chest, rotation, share.y * weight);
            // Without an upper chest bone the neck takes the third share.
            Apply(_upperChest != null ? _upperChest : _neck, rotation, share.z * weight);
        }

        private static void Apply(Transform bone, Quaternion rotation, float weight)
        {
            if (bone != null && weight > 0f)
                bone.rotation = Quaternion.SlerpUnclamped(Quaternion.identity, rotation, weight)
                                * bone.rotation;
        }
    }
}
