using System;
using System.Collections.Generic;
using Squall.Characters;
using Squall.Items;
using Squall.Simulation;
using Squall.Vehicles;
using UnityEngine;

namespace Squall.AI
{
    // Per-match bot scoreboard.
    public sealed class BotStats
    {
        /// <summary>
        /// Counts only actions by characters whose command source is a bot; see IsBot below.
        /// </summary>
        public int Eliminations, Deaths, Pickups, ContainersOpened;
        public int DamageDealt, Shots, Drives;

        public override string ToString() =>
            $"eliminations {Eliminations}, deaths {Deaths}, pickups {Pickups}, containers {ContainersOpened}, " +
            $"damage {DamageDealt}, shots {Shots}, drives {Drives}";
    }

    /// <summary>
    /// Per-match bot coordinator.
    /// Registers the match's bots and keeps their scoreboard.
    /// Spread: a car claimed by one bot is left to it while it still wants it.
    /// Squads: shares team waypoints and enemy spots.
    /// Level of detail: bots far from every player think less often, but keep running.
    /// </summary>
    public sealed class BotDirector : MonoBehaviour
    {
        [SerializeField, Tooltip("Places worth visiting: towns, camps.")]
        private Vector3[] _pointsOfInterest = Array.Empty<Vector3>();
        [SerializeField, Tooltip("How much each place attracts bots dropping in (default 1).")]
        private float[] _pointWeights = Array.Empty<float>();
        [SerializeField, Tooltip("Full detail below this distance to the player (m).")]
        private float _fullDetailRange = 150f;
        [SerializeField, Tooltip("Reduced detail below this distance; minimal beyond (m).")]
        private float _reducedDetailRange = 400f;
        [SerializeField, Tooltip("Seconds between decisions at reduced detail.")]
        private float _reducedInterval = 0.5f;
        [SerializeField, Tooltip("Seconds between decisions at minimal detail.")]
        private float _minimalInterval = 1f;
        // The player: bots near it think more often.
        [SerializeField, Tooltip("The player: bots near it think more often.")]
        private SimCharacter _focus;

        private readonly List<BotBrain> _bots = new();
        /// <summary>
        /// Car id to the bot that last claimed it. Entries stay after a bot dies or stops wanting
        /// the car, so CarTaken checks the holder is still live and interested.
        /// </summary>
        private readonly Dictionary<int, BotBrain> _cars = new();
        /// <summary>
        /// Extra players besides the main focus; a bot's detail level follows the nearest of all of
        /// them.
        /// </summary>
        private readonly List<SimCharacter> _otherFocus = new();
        private MatchSimulation _match;
        public BotStats Stats { get; } = new();

        public IReadOnlyList<BotBrain> Bots => _bots;

        public IReadOnlyList<Vector3> PointsOfInterest => _pointsOfInterest;
        public SimCharacter Focus => _focus;

        private readonly Dictionary<int, Vector3> _waypoints = new();

        // A squad's waypoint moved
        public event Action<int, Vector3?, bool> WaypointChanged;

        public void SetFocus(SimCharacter focus) => _focus = focus;

        public void AddFocus(SimCharacter focus)
        {
            if (focus != null && !_otherFocus.Contains(focus))
            {
                _otherFocus.Add(focus);
            }
        }

        public void RemoveFocus(SimCharacter focus) => _otherFocus.Remove(focus);

        // The match's director, created on demand.
        public static BotDirector For(MatchSimulation match)
        {
            var director = match.GetComponent<BotDirector>();
            // Reuses a director already on the match object, so calling this twice never adds a
            // second component or a second set of event subscriptions.
            return director != null ? director : match.gameObject.AddComponent<BotDirector>();
        }

        // Sets the player and the map's places worth visiting.
        public void Configure(SimCharacter focus, Vector3[] pointsOfInterest, float[] weights = null)
        {
            _focus = focus;
            // Null arrays become empty ones, so Weight and PointsOfInterest never see null.
            _pointsOfInterest = pointsOfInterest ?? Array.Empty<Vector3>();
            _pointWeights = weights ?? Array.Empty<float>();
        }

        /// <summary>
        /// Points past the end of the weights array weigh 1, so a short or empty weights array
        /// leaves the rest at the default.
        /// </summary>
        public float Weight(int point) =>
            point < _pointWeights.Length ? _pointWeights[point] : 1f;

        private void OnEnable()
        {
            // Assumes the director sits on the same object as a MatchSimulation; without one, the
            // subscriptions below throw.
            _match = GetComponent<MatchSimulation>();
            _match.Eliminated += OnEliminated;
            _match.PickedUp += OnPickedUp;
            _match.Interacted += OnInteracted;
            _match.DamageApplied += OnDamage;
            _match.ShotFired += OnShot;
        }

        private void OnDisable()
        {
            // Guards against OnDisable running with no match found, which leaves nothing to
            // unsubscribe.
            if (_match == null)
            {
                return;
            }

            _match.Eliminated -= OnEliminated;
            _match.PickedUp -= OnPickedUp;
            _match.Interacted -= OnInteracted;
            _match.DamageApplied -= OnDamage;
            _match.ShotFired -= OnShot;
        }

        public void Register(BotBrain bot)
        {
            // A bot registered twice would get Spotted twice per report.
            if (!_bots.Contains(bot))
            {
                _bots.Add(bot);
            }
        }

        public void Unregister(BotBrain bot) => _bots.Remove(bot);

        /// <summary>
        /// Whether another live, active bot has claimed this car and still wants it:
        /// <c>bot</c> should look elsewhere. Lets cars be spread out instead of queued at.
        /// </summary>
        public bool CarTaken(int carId, BotBrain bot)
        {
            // A bot's own claim never blocks it, and an unclaimed car is always free.
            if (!_cars.TryGetValue(carId, out var other) || other == bot)
            {
                return false;
            }

            return other != null && other.isActiveAndEnabled && other.Character.IsAlive &&
                   other.WantsCar(carId);
        }

        /// <summary>
        /// A later claim overwrites an earlier one without checking it; call CarTaken first to
        /// respect a live holder.
        /// </summary>
        public void ClaimCar(int carId, BotBrain bot) => _cars[carId] = bot;

        public void ReleaseCar(int carId, BotBrain bot)
        {
            // Only the holder can release, so a bot that lost the claim to another can't clear the
            // other's entry.
            if (_cars.TryGetValue(carId, out var holder) && holder == bot)
            {
                _cars.Remove(carId);
            }
        }

        /// <summary>
        /// Sets or clears a team's squad waypoint (team 0 is ignored) and raises
        /// <see cref="WaypointChanged"/>. <c>remote</c> marks a remote command.
        /// </summary>
        public void SetWaypoint(int teamId, Vector3? point, bool remote = false)
        {
            // Team 0 never has a squad, so it stores no waypoint and raises no event.
            if (teamId == 0)
            {
                return;
            }

            if (point.HasValue)
            {
                _waypoints[teamId] = point.Value;
            }
            else
            {
                _waypoints.Remove(teamId);
            }

            // Raised even when clearing a waypoint that wasn't set, with a null point.
            WaypointChanged?.Invoke(teamId, point, remote);
        }

        /// <summary>
        /// A squad spotted a live enemy. <c>remote</c> marks it as another client's report.
        /// </summary>
        public event Action<int, SimCharacter, bool> EnemySpotted;

        public bool TryGetWaypoint(int teamId, out Vector3 point) =>
            _waypoints.TryGetValue(teamId, out point);

        public void Spot(int teamId, SimCharacter enemy, bool remote = false)
        {
            // Dead or missing enemies and team 0 are dropped before any listener or bot hears of
            // them.
            if (teamId == 0 || enemy == null || !enemy.IsAlive)
            {
                return;
            }

            // Listeners hear the report before the team's bots react to it.
            EnemySpotted?.Invoke(teamId, enemy, remote);
            foreach (var bot in _bots)
            {
                if (bot != null && bot.Character != null && bot.Character.TeamId == teamId &&
                    bot.Character.IsAlive)
                {
                    bot.Spotted(enemy);
                }
            }
        }

        /// <summary>
        /// How many fixed ticks (the clock's rate) to wait before this bot's next
        /// decision: <see cref="BotProfile.ThinkInterval"/> near any player, longer far
        /// from all of them. <c>detail</c> says what to update this time.
        /// </summary>
        public int ThinkTicks(BotBrain bot, out BotDetail detail)
        {
            detail = BotDetail.Full;
            var seconds = bot.Profile.ThinkInterval;
            if (_focus != null || _otherFocus.Count > 0)
            {
                // With no main focus, the distance starts at MaxValue, so only the other players
                // count.
                var distance = _focus != null
                    ? Vector3.Distance(bot.Character.Position, _focus.Position)
                    : float.MaxValue;
                foreach (var other in _otherFocus)
                {
                    if (other != null)
                    {
                        distance = Mathf.Min(distance,
                            Vector3.Distance(bot.Character.Position, other.Position));
                    }
                }

                // Example with defaults: at 200 m the bot is Reduced and thinks every 0.5 s;
                // beyond 400 m it is Minimal, every 1 s.
                detail = distance < _fullDetailRange ? BotDetail.Full
                    : distance < _reducedDetailRange ? BotDetail.Reduced
                    : BotDetail.Minimal;
                seconds = detail switch
                {
                    BotDetail.Full => bot.Profile.ThinkInterval,
                    BotDetail.Reduced => _reducedInterval,
                    _ => _minimalInterval
                };
            }

            // Seconds become whole ticks, at least 1, so a bot thinks at most once per tick. At 30
            // ticks/s, 0.5 s gives 15 ticks.
            return Mathf.Max(1, Mathf.RoundToInt(seconds * _match.Clock.TickRate));
        }

        // Only bot actions count toward the scoreboard.
        private bool IsBot(int entityId) =>
            _match.TryGet<SimCharacter>(entityId, out var character) &&
            character.CommandSource is BotBrain;

        private void OnEliminated(EliminationEvent elimination)
        {
            if (IsBot(elimination.TargetId))
            {
                Stats.Deaths++;
            }

            // Self-eliminations and teammate kills don't count as eliminations, though the
            // target's death still counts above.
            if (elimination.InstigatorId != elimination.TargetId &&
                IsBot(elimination.InstigatorId) &&
                !_match.AreTeamMates(elimination.InstigatorId, elimination.TargetId))
            {
                Stats.Eliminations++;
            }
        }

        private void OnPickedUp(PickupEvent pickup)
        {
            if (IsBot(pickup.CharacterId))
            {
                Stats.Pickups++;
            }
        }

        private void OnInteracted(int characterId, IInteractable interactable)
        {
            if (interactable is LootContainer && IsBot(characterId))
            {
                Stats.ContainersOpened++;
            }

            // Counts as a drive only when the interaction left this bot in the driver's seat, not
            // when it entered as a passenger.
            if (interactable is Car car && car.Driver != null &&
                car.Driver.EntityId == characterId && IsBot(characterId))
            {
                Stats.Drives++;
            }
        }

        private void OnDamage(DamageEvent damage)
        {
            // Self and friendly damage are left out, matching how eliminations are counted.
            if (damage.InstigatorId != damage.TargetId && IsBot(damage.InstigatorId) &&
                !_match.AreTeamMates(damage.InstigatorId, damage.TargetId))
            {
                Stats.DamageDealt += damage.Total;
            }
        }

        // One shot per trigger pull (first pellet, no impact event).
        private void OnShot(ShotEvent shot)
        {
            if (shot.FirstPellet && !shot.Impact && IsBot(shot.ShooterId))
            {
                Stats.Shots++;
            }
        }
    }
}
