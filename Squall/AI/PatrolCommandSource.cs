/*
 * Drives a character from a script instead of an input device. On enable it registers itself as
 * the character's command source, and each tick it fills that tick's command. The command steers
 * the character across the flat plane toward one of two points. Within 0.3 units it switches to
 * the other point and holds still for the pause, while the look direction stays fixed throughout.
 */
using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.AI
{
    /// <summary>
    /// A scripted player: shuttles a character between two points forever, pausing at each end,
    /// so the body keeps moving with no input device.
    /// </summary>
    public sealed class PatrolCommandSource : MonoBehaviour, ICommandSource
    {
        [SerializeField] private SimCharacter _character;
        [SerializeField] private Vector3 _pointA;
        [SerializeField] private Vector3 _pointB;

        [SerializeField, Tooltip("Direction the character keeps facing (yaw, degrees).")]
        private float _facingYaw;

        [SerializeField, Range(0f, 1f), Tooltip("Stick deflection: 1 runs, lower walks slower.")]
        private float _moveInput = 1f;

        [SerializeField, Tooltip("Crouch-walk instead of running.")]
        private bool _crouched;

        [SerializeField, Tooltip("Seconds to wait at each end.")]
        private float _pause = 0.6f;

        public void Configure(SimCharacter character, Vector3 a, Vector3 b, float facingYaw,
            float moveInput, float pause, bool crouched)
        {
            _character = character;
            _pointA = a;
            _pointB = b;
            _facingYaw = facingYaw;
            _moveInput = moveInput;
            _pause = pause;
            _crouched = crouched;
        }

        private bool _towardsB = true;
        /// <summary>
        /// Deadline in simulated seconds, derived from the tick number rather than wall-clock time.
        /// </summary>
        private double _waitUntil;

        private void OnEnable()
        {
            if (_character == null) _character = GetComponent<SimCharacter>();
            _character.CommandSource = this;
        }

        private void OnDisable()
        {
            // Clears the slot only if this source still owns it, so a source that has since
            // replaced it keeps control.
            if (_character != null && _character.CommandSource == this)
                _character.CommandSource = null;
        }

        public void FillCommand(long tick, ref CharacterCommand command)
        {
            command.LookYaw = _facingYaw;
            command.LookPitch = 0f;
            command.Held = CommandButtons.None;
            command.Pressed = CommandButtons.None;

            // Crouch is pressed only while grounded and out of step with the wanted stance, so the
            // toggle repeats until the motor matches.
            if (_crouched != _character.Motor.Crouched && _character.Motor.Mode == MoveMode.Grounded)
                command.Pressed |= CommandButtons.Crouch;

            // For example, tick 120 with a 1/60 tick delta gives 2.0 seconds.
            double seconds = tick * (double)_character.Match.Clock.TickDelta;
            Vector3 target = _towardsB ? _pointB : _pointA;
            Vector3 toTarget = MathUtil.Flat(target - _character.Position);

            if (toTarget.magnitude < 0.3f)
            {
                _towardsB = !_towardsB;
                _waitUntil = seconds + _pause;
            }

            if (seconds < _waitUntil)
            {
                command.Move = Vector2.zero;
                return;
            }

            // Stick direction expressed in the character's own frame, so it maps to world
            // travel along the target once the body faces its heading.
            Vector3 worldDir = toTarget.normalized;
            // For example, with a yaw of 90, a world direction of +x rotates to local +z, which is
            // full forward stick.
            Vector3 localDir = Quaternion.Euler(0f, -_facingYaw, 0f) * worldDir;
            command.Move = new Vector2(localDir.x, localDir.z) * _moveInput;
        }
    }
}
