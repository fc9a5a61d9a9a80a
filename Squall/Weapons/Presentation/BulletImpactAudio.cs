/*
 * Plays a bullet impact sound where a replicated shot ends. While enabled, it listens to the
 * match's ShotShown event and looks up the shot's weapon by id among the configured definitions.
 * It plays the character or world sound set at the shot's end point only for ended, hitting,
 * non-melee, non-explosive shots. A per-shooter, per-hit-kind record of the last tick played lets
 * several events in one tick produce a single sound; the record is cleared on disable.
 */
using System;
using System.Collections.Generic;
using Squall.Audio;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Weapons.Presentation
{
    /// <summary>Plays bullet impacts where the replicated shot ends, once per shooter,
    /// hit kind and tick.</summary>
    public sealed class BulletImpactAudio : MonoBehaviour
    {
        [SerializeField] WeaponDefinition[] _weapons = Array.Empty<WeaponDefinition>();
        [SerializeField] SoundSet _world;
        [SerializeField] SoundSet _character;

        /// <summary>
        /// Last tick played per shooter and hit kind. For example, eight shotgun pellets striking
        /// the world at tick 120 play once, while a character hit in that same tick has its own key
        /// and still plays.
        /// </summary>
        readonly Dictionary<(int Shooter, ShotHit Hit), long> _lastImpact = new();
        MatchSimulation _match;

        public void Configure(SoundSet world, SoundSet character, WeaponDefinition[] weapons)
        {
            _world = world;
            _character = character;
            _weapons = weapons ?? Array.Empty<WeaponDefinition>();
        }

        void OnEnable()
        {
            // Prefers the current match and otherwise searches the scene. If neither is found,
            // nothing subscribes and OnShot never runs, so _match is non-null inside it.
            _match = MatchSimulation.Current != null
                ? MatchSimulation.Current
                : FindAnyObjectByType<MatchSimulation>();
            if (_match != null) _match.ShotShown += OnShot;
        }

        void OnDisable()
        {
            if (_match != null) _match.ShotShown -= OnShot;
            _lastImpact.Clear();
        }

        void OnShot(ShotEvent shot)
        {
            if (shot.Launched || shot.Hit == ShotHit.None) return;
            WeaponDefinition weapon = null;
            foreach (WeaponDefinition definition in _weapons)
                if (definition != null && definition.Id == shot.WeaponId)
                {
                    weapon = definition;
                    break;
                }
            // Unknown weapon ids, melee weapons and any weapon with a blast radius are skipped
            // here.
            if (weapon == null || weapon.Ballistics == Ballistics.Melee ||
                weapon.ExplosionRadius > 0f)
                return;

            var key = (shot.ShooterId, shot.Hit);
            long tick = _match.Clock.Tick;
            if (_lastImpact.TryGetValue(key, out long last) && last == tick)
                return;
            _lastImpact[key] = tick;
            AudioPlayer.Play(shot.Hit == ShotHit.Character ? _character : _world,
                             shot.End, 1f);
        }
    }
}
