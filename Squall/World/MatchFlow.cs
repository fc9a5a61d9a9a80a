using System;
using System.Collections.Generic;
using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.World
{
    /// <summary>
    /// The beat the game is built on: the flying bus comes, everyone drops, gear
    /// up, the storm closes.
    /// </summary>
    /// <remarks>
    /// A round ends by last stand, once one team or none is left. The match
    /// authority draws the bus course with the match's own random; peers apply
    /// it through <see cref="FlyingBus.LaunchAlong"/> once they have it.
    /// </remarks>
    public sealed class MatchFlow : MonoBehaviour, ISimEntity
    {
        [SerializeField] private FlyingBus _bus;
        [SerializeField] private StormSystem _storm;

        private MatchSimulation _match;
        private readonly List<SimCharacter> _combatants = new List<SimCharacter>();
        private readonly Dictionary<int, CombatantResult> _results = new Dictionary<int, CombatantResult>();
        private readonly Dictionary<int, int> _teamAlive = new Dictionary<int, int>();
        private double _startTime;

        public int EntityId { get; private set; }

        /// <summary>Combatants per team for the round about to start: 1 for
        /// solo, 2 for duos. Set before the first Started.</summary>
        [SerializeField, Min(1)]
        [Tooltip("Combatants per team: 1 for solo, 2 for duos.")]
        private int _teamSize = 1;

        public int TeamSize {
            get => _teamSize;
            set => _teamSize = Mathf.Max(1, value);
        }

        /// <summary>The team size the lobby picked, kept across scene loads so
        /// a rerun starts from it instead of the serialized default.</summary>
        public static int? ChosenTeamSize { get; set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSession() => ChosenTeamSize = null;

        public MatchStage Stage { get; private set; }
        public bool IsOver => Stage == MatchStage.Ended;
        public FlyingBus Bus => _bus;
        public StormSystem Storm => _storm;
        public IReadOnlyList<SimCharacter> Combatants => _combatants;
        public int AliveCount { get; private set; }
        public int AliveTeams { get; private set; }
        public int TeamCount { get; private set; }

        public int WinnerId { get; private set; }
        public int WinningTeam { get; private set; }
        public double StartTime => _startTime;

        /// <summary>Fires on every client when the match ends, with the winner's
        /// entity id (0 if nobody is left).</summary>
        public event Action<int> Ended;

        /// <summary>Fires as each team is wiped out: entity id, placement. The winners'
        /// 1st place comes with Ended.</summary>
        public event Action<int, int> Placed;

        public void Configure(FlyingBus bus, StormSystem storm)
        {
            _bus = bus;
            _storm = storm;
        }

        public void AssignId(int id) => EntityId = id;

        private void OnEnable()
        {
            if (ChosenTeamSize.HasValue) TeamSize = ChosenTeamSize.Value;
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            _match.Register(this);
            _match.Eliminated += OnEliminated;
            _match.DamageApplied += OnDamage;
            _match.Knocked += OnKnocked;
            _match.Revived += OnRevived;
        }

        private void OnDisable()
        {
            if (_match == null) return;
            _match.Unregister(this);
            _match.Eliminated -= OnEliminated;
            _match.DamageApplied -= OnDamage;
            _match.Knocked -= OnKnocked;
            _match.Revived -= OnRevived;
        }

        public CombatantResult ResultOf(int entityId) =>
            _results.TryGetValue(entityId, out var result) ? result : default;

        /// <summary>
        /// An unassigned combatant (TeamId 0) is keyed by its negated entity id, so each one forms
        /// its own team and never collides with a real positive team id.
        /// </summary>
        private static int TeamKey(SimCharacter character) =>
            character.TeamId != 0 ? character.TeamId : -character.EntityId;

        /// <summary>The bell: the match authority draws the bus course from the
        /// match's random and starts the round.</summary>
        public void TickMovement(in TickContext context)
        {
            // Only the authority starts the round from its tick; peers start through Follow with
            // the course it drew.
            if (Stage != MatchStage.Waiting || !context.Match.HasAuthority) return;
            var now = (double)context.Tick * context.DeltaTime;
            _bus.Launch(now, context.Match.Random);
            Begin(now);
        }

        /// <summary>Applies a peer's bell, which carries the course it drew
        /// (see <see cref="FlyingBus.LaunchAlong"/> for why it cannot be redrawn).</summary>
        public void Follow(long startTick, float busAngle, float busSide)
        {
            if (Stage != MatchStage.Waiting) return;
            var now = (double)startTick * _match.Clock.TickDelta;
            _bus.LaunchAlong(now, busAngle, busSide);
            Begin(now);
        }

        /// <summary>The round's crews, once the field is on the lobby and
        /// before teammates are seated on the bus.</summary>
        public event Action<IReadOnlyList<SimCharacter>> FormingTeams;

        /// <summary>The round is on: the bell is away. Fires once on every
        /// client, once everyone alive has boarded, so hooks keyed to it see
        /// all combatants.</summary>
        public event Action Started;

        private void Begin(double now)
        {
            _startTime = now;
            // Only characters that are alive at the bell join, and they are boarded in Hittables
            // order, which FormTeams relies on for the same crews on every client.
            foreach (var hittable in _match.Hittables)
            {
                if (hittable is not SimCharacter character || !character.IsAlive) continue;
                _combatants.Add(character);
                _results[character.EntityId] = default;
                character.Board(_bus);
            }
            AliveCount = _combatants.Count;

            // Hooks may assign TeamIds here; FormTeams keeps those and only fills in the rest.
            FormingTeams?.Invoke(_combatants);
            FormTeams();

            // The team counts have to be taken after FormTeams, because TeamKey depends on the
            // TeamIds it sets.
            foreach (var character in _combatants)
            {
                _teamAlive.TryGetValue(TeamKey(character), out var alive);
                _teamAlive[TeamKey(character)] = alive + 1;
                var result = _results[character.EntityId];
                result.TeamId = character.TeamId;
                _results[character.EntityId] = result;
            }
            AliveTeams = TeamCount = _teamAlive.Count;

            if (_storm != null) _storm.Begin(now);
            Stage = MatchStage.Bus;
            Started?.Invoke();
        }

        /// <summary>
        /// Solo FFA leaves every combatant unassigned (each its own team).
        /// Teams of more than one get their crews here, deterministically from
        /// the board order, so every client computes the same matching.
        /// </summary>
        private void FormTeams()
        {
            if (_teamSize <= 1) return;
            var next = 1;
            // New crews are numbered above every preassigned TeamId, so they never merge with a
            // hooked team.
            foreach (var combatant in _combatants) next = Mathf.Max(next, combatant.TeamId + 1);

            var inCrew = 0;
            foreach (var combatant in _combatants)
            {
                if (combatant.TeamId != 0) continue;
                combatant.TeamId = next;
                // With 5 unassigned combatants and a team size of 2, the crews come out as 2, 2
                // and 1; the last one stays short.
                if (++inCrew == _teamSize) { next++; inCrew = 0; }
            }
        }

        public void EndTick(in TickContext context)
        {
            if (Stage == MatchStage.Bus)
            {
                var anyInBus = false;
                foreach (var character in _combatants)
                    anyInBus |= character.IsAlive && character.Motor.Mode == MoveMode.Riding;
                // The match leaves the bus stage once no living combatant is still riding.
                if (!anyInBus) Stage = MatchStage.Playing;
            }

            // Last stand is checked every tick, so a round where everyone is already on one team
            // ends at once.
            if ((Stage == MatchStage.Bus || Stage == MatchStage.Playing) && AliveTeams <= 1)
                Finish((double)context.Tick * context.DeltaTime);
        }

        private void OnEliminated(EliminationEvent elimination)
        {
            // Eliminations of non-combatants or repeats are ignored, so AliveCount and the team
            // counts drop only once per combatant.
            if (!_results.TryGetValue(elimination.TargetId, out var victimCard) || victimCard.Finished) return;
            // The time is stamped at the end of the current tick, to match Finish, which uses the
            // tick it ends on.
            var now = (double)(_match.Clock.Tick + 1L) * _match.Clock.TickDelta;

            victimCard.Finished = true;
            victimCard.SurvivedTime = now - _startTime;
            victimCard.EliminatedBy = elimination.InstigatorId;
            victimCard.Cause = elimination.Type;
            victimCard.CauseWeaponId = elimination.WeaponId;
            _results[elimination.TargetId] = victimCard;
            AliveCount--;

            if (Counts(elimination.InstigatorId, elimination.TargetId) &&
                _results.TryGetValue(elimination.InstigatorId, out var killerCard))
            {
                killerCard.Eliminations++;
                _results[elimination.InstigatorId] = killerCard;
            }

            SimCharacter victim = null;
            foreach (var c in _combatants) if (c.EntityId == elimination.TargetId) { victim = c; break; }
            if (victim == null) return;
            var team = TeamKey(victim);
            var alive = _teamAlive[team] - 1;
            _teamAlive[team] = alive;
            if (alive > 0) return;

            // A team that is wiped out places at the count of teams alive before it falls. For
            // example, with 3 teams left, the first one wiped out places 3rd.
            var placement = AliveTeams;
            AliveTeams--;
            if (AliveTeams <= 1 && (Stage == MatchStage.Bus || Stage == MatchStage.Playing))
                _match.DamageEnabled = false;
            foreach (var character in _combatants)
            {
                if (TeamKey(character) != team) continue;
                var result = _results[character.EntityId];
                result.Placement = placement;
                _results[character.EntityId] = result;
            }
            foreach (var character in _combatants)
                if (TeamKey(character) == team) Placed?.Invoke(character.EntityId, placement);
        }

        /// <summary>
        /// Whether a hit or an elimination scores for its dealer's card: never
        /// self-damage, and never a teammate.
        /// </summary>
        private bool Counts(int instigatorId, int targetId) =>
            instigatorId != targetId && !_match.AreTeamMates(instigatorId, targetId);

        private void OnDamage(DamageEvent damage)
        {
            if (!Counts(damage.InstigatorId, damage.TargetId) ||
                !_results.TryGetValue(damage.InstigatorId, out var card)) return;
            card.DamageDealt += damage.Total;
            _results[damage.InstigatorId] = card;
        }

        private void OnKnocked(KnockEvent knock)
        {
            if (!Counts(knock.InstigatorId, knock.TargetId) ||
                !_results.TryGetValue(knock.InstigatorId, out var card)) return;
            card.Knocks++;
            _results[knock.InstigatorId] = card;
        }

        private void OnRevived(ReviveEvent revive)
        {
            // Revives after the end, or once damage is turned off, do not score.
            if (IsOver || !_match.DamageEnabled) return;
            if (!_results.TryGetValue(revive.ReviverId, out var card)) return;
            card.Revives++;
            _results[revive.ReviverId] = card;
        }

        private void Finish(double now)
        {
            // Over: no more hits, and no more revives counted.
            _match.DamageEnabled = false;
            Stage = MatchStage.Ended;
            WinnerId = 0;
            WinningTeam = 0;
            var winningKey = 0;
            var winnerStanding = false;
            foreach (var character in _combatants)
            {
                if (!character.IsAlive) continue;
                // A standing survivor takes precedence over a knocked one when choosing WinnerId;
                // otherwise the first survivor in board order wins.
                if (WinnerId == 0 || (!winnerStanding && character.IsStanding))
                {
                    WinnerId = character.EntityId;
                    winnerStanding = character.IsStanding;
                }
                // Only one team should survive here, so the last survivor's key names the winning
                // team.
                winningKey = TeamKey(character);
                WinningTeam = character.TeamId;
                var result = _results[character.EntityId];
                result.SurvivedTime = now - _startTime;
                _results[character.EntityId] = result;
            }
            foreach (var character in _combatants)
            {
                // With no survivor, nobody gets 1st place and WinnerId stays 0.
                if (WinnerId == 0 || TeamKey(character) != winningKey) continue;
                var result = _results[character.EntityId];
                result.Placement = 1;
                result.Finished = true;
                _results[character.EntityId] = result;
            }
            if (_storm != null) _storm.Halt();
            Ended?.Invoke(WinnerId);
        }

        /// <summary>Whether this combatant's team won: its own card if it won
        /// alone, any surviving teammate's card in a team match.</summary>
        public bool Won(SimCharacter combatant) =>
            combatant != null && IsOver && WinnerId != 0 &&
            (combatant.EntityId == WinnerId ||
             combatant.TeamId != 0 && combatant.TeamId == WinningTeam);

        void ISimEntity.TickMovement(in TickContext context) => TickMovement(in context);
        void ISimEntity.EndTick(in TickContext context) => EndTick(in context);
    }
}
