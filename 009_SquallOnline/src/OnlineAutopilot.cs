using System;
using System.Collections.Generic;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Input;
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
    }
}
