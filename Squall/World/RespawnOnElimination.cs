/*
 * Respawns one character at the pose it had on Start, a fixed delay after it is eliminated, and
 * eliminates it if it falls below a height limit. Elimination only schedules a tick. The work runs
 * after each completed match tick: first the fall check, which deals lethal fall damage the
 * character inflicts on itself, then, once the scheduled tick arrives, a teleport and a respawn
 * with full vitals.
 */
using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.World
{
    /// <summary>
    /// Respawns a character at its start position after it is eliminated, and
    /// eliminates it if it falls out of the level.
    /// </summary>
    public sealed class RespawnOnElimination : MonoBehaviour
    {
        [SerializeField] private SimCharacter _character;
        [SerializeField, Tooltip("Seconds between elimination and respawn.")]
        private float _delay = 3f;
        [SerializeField, Tooltip("Falling below this height (out of the level) eliminates the character.")]
        private float _killHeight = -40f;

        private Vector3 _spawnPosition;
        private float _spawnYaw;
        /// <summary>
        /// -1 means no respawn is pending.
        /// </summary>
        private long _respawnTick = -1L;
        private MatchSimulation _match;

        public void Configure(SimCharacter character, float delay)
        {
            _character = character;
            _delay = delay;
        }

        private void Start()
        {
            if (_character == null) _character = GetComponent<SimCharacter>();
            // The spawn pose is the character's pose when Start runs, not a separate spawn point.
            _spawnPosition = _character.transform.position;
            _spawnYaw = _character.transform.eulerAngles.y;
            _match = _character.Match;
            _character.Eliminated += OnEliminated;
            _match.TickCompleted += OnTick;
        }

        private void OnDestroy()
        {
            if (_character != null) _character.Eliminated -= OnEliminated;
            if (_match != null) _match.TickCompleted -= OnTick;
        }

        private void OnEliminated(SimCharacter character, EliminationEvent elimination)
        {
            // Converts seconds to ticks; for example, a 3 s delay at 60 ticks a second respawns
            // 180 ticks after the current tick. Another elimination before then moves the respawn
            // to the later tick.
            _respawnTick = _match.Clock.Tick + Mathf.RoundToInt(_delay * _match.Clock.TickRate);
        }

        private void OnTick(long tick)
        {
            if (_character.IsAlive && _character.Position.y < _killHeight)
            {
                var request = new DamageRequest
                {
                    TargetId = _character.EntityId,
                    InstigatorId = _character.EntityId,
                    Amount = 10000, // nothing survives the fall
                    Type = DamageType.Fall,
                    Zone = HitZone.Body,
                    Point = _character.Position,
                    Direction = Vector3.down,
                };
                _match.ApplyDamage(ref request);
            }

            // This tick is cleared before the teleport, so each elimination leads to a single
            // respawn.
            if (_respawnTick < 0L || tick < _respawnTick) return;
            _respawnTick = -1L;
            _character.Teleport(_spawnPosition, _spawnYaw);
            _match.Respawn(_character.EntityId, _character.SpawnVitals);
        }
    }
}
