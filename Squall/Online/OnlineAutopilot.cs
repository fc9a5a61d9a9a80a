using System;
using System.Collections.Generic;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Input;
using Squall.Simulation;
using Squall.Weapons;
using UnityEngine;

namespace Squall.Online
{
    /// <summary>
    /// Plays the local character on its own: wanders near where it started, turns toward the
    /// nearest live character in range, fires in bursts — all of it through the player's
    /// <see cref="PlayerInputSource"/>, the same way a person moves the character.
    /// </summary>
    public sealed class OnlineAutopilot : MonoBehaviour
    {
        const float Range = 45f;
        const float WanderRadius = 12f;
        const float TurnRate = 8f; // rad/s toward a new goal

        PlayerInputSource _input;
        SimCharacter _self;
        CharacterWeapons _weapons;
        System.Random _random;
        Vector3 _home;
        Vector3 _last;
        Vector3 _goal;
        float _nextGoal;
        float _nextLook;
        float _burstStart;
        float _burstEnd;
        float _nextJump;
        readonly List<SimCharacter> _others = new List<SimCharacter>();

        public void Configure(PlayerInputSource input)
        {
            _input = input;
            _self = input.Character;
            _weapons = input.GetComponent<CharacterWeapons>();
            // The seed is taken from the clock, so two autopilots started apart don't wander
            // identically.
            _random = new System.Random(Environment.TickCount);
            _home = _last = _goal = _self.Position;
        }

        SimCharacter _target;
        PlayerCameraRig _camera;
        CharacterPresenter _targetPresenter;
        SimCharacter _presenterOf;

        /// <summary>The character's position as last drawn (<see cref="CharacterPresenter.State"/>) —
        /// the picture the player sees, not the simulation it lags. Falls back to the simulated
        /// position when the character has no presenter.</summary>
        Vector3 DrawnPosition(SimCharacter character)
        {
            // The cache holds one presenter, for the last character asked about. Asking about a
            // different character, or a destroyed presenter, triggers a new lookup.
            if (_targetPresenter == null || _presenterOf != character) // a respawned character is another presenter
            {
                _presenterOf = character;
                _targetPresenter = character.GetComponentInChildren<CharacterPresenter>();
            }
            return _targetPresenter != null ? _targetPresenter.State.Position : character.Position;
        }

        SimCharacter Nearest()
        {
            _others.Clear();
            // This searches the whole scene on every call, and the list is reused to avoid
            // allocating.
            _others.AddRange(UnityEngine.Object.FindObjectsByType<SimCharacter>());
            SimCharacter best = null;
            // Starting the best distance at Range means anything at or beyond 45 units is never
            // chosen, and the result is null when nobody is closer.
            float bestDistance = Range;
            foreach (var other in _others)
            {
                if (other == _self || !other.IsAlive || !other.isActiveAndEnabled)
                    continue;
                float d = Vector3.Distance(other.Position, _self.Position);
                if (d < bestDistance)
                {
                    best = other;
                    bestDistance = d;
                }
            }
            return best;
        }

        void Update()
        {
            if (_input == null || !_self.IsAlive) return;
            float now = Time.time;
            Vector3 position = _self.Position;

            // A scene search, so only twice a second.
            if (now >= _nextLook)
            {
                _nextLook = now + 0.5f;
                _target = Nearest();
                if (_camera == null && Camera.main != null) _camera = Camera.main.GetComponent<PlayerCameraRig>();
            }
            if (_target != null && !_target.IsAlive) _target = null;

            // A new spot near home every few seconds, or once this one is reached.
            Vector3 toGoal = _goal - position;
            toGoal.y = 0f;
            if (now >= _nextGoal || toGoal.magnitude < 1f)
            {
                float angle = (float)(_random.NextDouble() * Math.PI * 2d);
                _goal = _home + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (WanderRadius * (float)Math.Sqrt(_random.NextDouble()));
                _nextGoal = now + 4f + 4f * (float)_random.NextDouble();
            }

            // Off the bus as soon as it lets go, and the glider open as low as a held body opens it.
            CharacterMotor motor = _self.Motor;
            if (motor.Mode == MoveMode.Riding || motor.Mode == MoveMode.Skydiving && motor.HeightAboveGround <= HeldCommandSource.OpenHeight)
                _input.SimulatePress(CommandButtons.Jump);

            // Less than half a metre in a second: something is in the way, so jump.
            if (now >= _nextJump)
            {
                if ((position - _last).sqrMagnitude < 0.25f) _input.SimulatePress(CommandButtons.Jump);
                _last = position;
                _nextJump = now + 1f;
            }

            // The crosshair goes to the body as drawn, else ahead to the goal, at a hand's pace.
            Vector3 from = _camera != null ? _camera.AimRayOrigin : _self.EyePosition;
            Vector3 look = _target != null ? DrawnPosition(_target) + Vector3.up * 1.3f - from : toGoal;
            float yaw = Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg;
            float pitch = _target != null ? Mathf.Atan2(look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg : 0f;
            float step = TurnRate * Mathf.Rad2Deg * Time.deltaTime;
            _input.SetLook(Mathf.MoveTowardsAngle(_input.Yaw, yaw, step), Mathf.MoveTowards(_input.Pitch, pitch, step));

            // Bursts of 0.4-1.2 s with pauses of 0.3-0.8 s while someone is in range.
            if (now >= _burstEnd)
            {
                _burstStart = now + 0.3f + 0.5f * (float)_random.NextDouble();
                _burstEnd = _burstStart + 0.4f + 0.8f * (float)_random.NextDouble();
            }
            bool fire = _target != null && now >= _burstStart;
            // Empty hands take the pickaxe first, as a person presses F.
            if (fire && _weapons.HeldItem == null) _input.SimulateSelect(CharacterCommand.SelectPickaxe);

            // The stick is the goal's direction seen from the view.
            Vector3 local = Quaternion.Euler(0f, -_input.Yaw, 0f) * toGoal.normalized;
            _input.SimulateHold(new Vector2(local.x, local.z), fire ? CommandButtons.Fire : CommandButtons.None);
        }
    }
}
