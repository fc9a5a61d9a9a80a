/*
 * Drives one character as its command source so that it walks back and forth between two points,
 * but only while a living listener stands inside a box. Otherwise the character stands still and
 * faces the box. OnEnable takes the character from the same object when none is set and registers
 * this component as its source. FillCommand then rebuilds the command each tick and reverses the
 * walk whenever the walker comes within the turn distance of the end it is heading for.
 */
using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.AI
{
    /// <summary>
    /// Walks a character back and forth between two fixed points while a listener
    /// stands inside a listening area, for checking footstep sounds.
    /// </summary>
    public sealed class FootstepTestRunner : MonoBehaviour, ICommandSource
    {
        [SerializeField] SimCharacter _character;
        [SerializeField] SimCharacter _listener;
        [SerializeField] Vector3 _from;
        [SerializeField] Vector3 _to;
        [SerializeField] Bounds _listeningArea;
        [SerializeField, Min(0.1f), Tooltip("Turn round this close to an end (m).")]
        float _turnDistance = 1f;
        /// <summary>
        /// True means the walker heads for _to and false means _from. The value is kept while
        /// nobody is listening, so walking resumes towards the same end.
        /// </summary>
        bool _towardsEnd = true;

        /// <summary>
        /// The box test uses the listener's full 3D position, so a listener standing above or below
        /// the box does not count.
        /// </summary>
        public bool Listening => _listener != null && _listener.IsAlive && _character != null && _character.IsAlive &&
            _listeningArea.Contains(_listener.Position);

        public void Configure(SimCharacter character, SimCharacter listener, Vector3 from, Vector3 to, Bounds listeningArea)
        {
            _character = character;
            _listener = listener;
            _from = from;
            _to = to;
            _listeningArea = listeningArea;
        }

        void OnEnable()
        {
            if (_character == null)
                _character = GetComponent<SimCharacter>();
            _character.CommandSource = this;
        }

        void OnDisable()
        {
            // The cast to object makes this a reference comparison, so a source that some other
            // component has set since is left in place.
            if (_character != null && _character.CommandSource == (object)this)
                _character.CommandSource = null;
        }

        public void FillCommand(long tick, ref CharacterCommand command)
        {
            // LookYaw is the only field not reset here. In the idle branch it keeps the value the
            // caller passed in whenever the yaw is not set.
            command.Move = Vector2.zero;
            command.Held = default;
            command.Pressed = default;
            command.LookPitch = 0f;
            Vector3 position = _character.Position.Flat();

            if (!Listening)
            {
                // Stand still, facing the listening area.
                Vector3 towards = _listeningArea.center.Flat() - position;
                // Within 0.1 m of the box's centre on the flat (0.01 squared) no yaw is set,
                // because Atan2 of a near-zero vector gives no useful heading.
                if (towards.sqrMagnitude > 0.01f)
                    command.LookYaw = Mathf.Atan2(towards.x, towards.z) * Mathf.Rad2Deg;
                return;
            }

            Vector3 goal = (_towardsEnd ? _to : _from).Flat();
            // The distance is measured on the flat. The flip takes effect on this same tick: with
            // a 1 m turn distance and the walker 0.8 m from _to, it already turns back towards
            // _from.
            if (Vector3.Distance(position, goal) < _turnDistance)
            {
                _towardsEnd = !_towardsEnd;
                goal = (_towardsEnd ? _to : _from).Flat();
            }

            Vector3 toward = goal - position;
            // Atan2(x, z) gives 0 for +z and 90 for +x. Move is straight ahead, so the walking
            // direction comes from this yaw alone.
            command.LookYaw = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
            command.Move = Vector2.up;
        }
    }
}
