using System;
using System.Collections.Generic;
using Squall.AI;
using Squall.Building;
using Squall.Characters;
using Squall.Core;
using Squall.Items;
using Squall.Net;
using Squall.Simulation;
using Squall.Weapons;
using UnityEngine;

namespace Squall.Online
{
    /// <summary>
    /// The flow of an arena match: who fights, on which side, where everyone starts, what lies on the ground, and who wins.
    ///
    /// Without respawns the match is rounds: everyone starts on their side, going down ends a fighter's round, the last side
    /// standing takes it, and enough round wins take the match.
    ///
    /// With respawns the match is about kills: every combatant comes back after going down (<see cref="_respawnDelay"/>),
    /// a side reaching the kill target has won, and a time limit is decided by kills (a level score is a draw).
    ///
    /// Teams start on lines mirrored through the middle (<see cref="_southSpawn"/>); in a free-for-all everyone starts on a
    /// ring (<see cref="_ringRadius"/>), at the nearest loot point nobody has taken yet.
    ///
    /// Weapons, supplies and ammo lie on the loot points (<see cref="_lootPoints"/>), dealt anew every round and topped up
    /// in respawn matches (<see cref="_restockSeconds"/>).
    /// </summary>
    public sealed class ArenaFlow : MonoBehaviour, ISimEntity
    {
        [SerializeField, Tooltip("Bots switched off in the scene: as many as the match needs are switched on.")]
        private SimCharacter[] _bots = Array.Empty<SimCharacter>();

        [SerializeField, Tooltip("Where the first team starts; the second starts at its mirror through the middle.")]
        private Vector3 _southSpawn = new Vector3(0f, 0f, -63f);
        [SerializeField, Tooltip("Free-for-all: the start places are on a ring this far from the middle (m).")]
        private float _ringRadius = 52f;
        [SerializeField, Tooltip("Metres between team-mates at a start.")]
        private float _spacing = 3f;
        [SerializeField, Tooltip("Seconds between a round's end and the next.")]
        private float _roundBreak = 5f;
        [SerializeField, Tooltip("Seconds before someone who went down comes back (respawns).")]
        private float _respawnDelay = 4f;
        [SerializeField, Min(1)] private int _defaultTeamSize = 3;

        [Header("Weapons on the ground"), SerializeField,
            Tooltip("Places where weapons and supplies may lie (a different few every round).")]
        private Vector3[] _lootPoints = Array.Empty<Vector3>();

        [SerializeField, Min(0)] private int _weaponsPerRound = 20;
        [SerializeField, Min(0)] private int _suppliesPerRound = 5;
        [SerializeField, Min(0), Tooltip("Piles of loose ammo each round.")]
        private int _ammoPerRound = 16;
        [SerializeField, Min(1), Tooltip("Ammo in a pile, or with a weapon, as so many times a usual pickup.")]
        private int _ammoMultiplier = 3;
        [SerializeField, Tooltip("Respawns: seconds between top-ups of what lies on the ground.")]
        private float _restockSeconds = 40f;
        [SerializeField] private LootTable _weapons;
        [SerializeField] private LootTable _supplies;

        /// <summary>
        /// Set by the host before reading the options: the rules the match is played by.
        /// </summary>
        public static MatchRules? Chosen { get; set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSession()
        {
            Chosen = null;
        }

        /// <summary>This entity's id in the match.</summary>
        public int EntityId { get; private set; }

        public void AssignId(int id)
        {
            EntityId = id;
        }

        private MatchSimulation _match;
        private readonly List<SimCharacter> _combatants = new List<SimCharacter>();
        private readonly Dictionary<int, int> _wins = new Dictionary<int, int>();
        // Keys are sides (team ids for teams, -entity for a free-for-all fighter).
        private readonly Dictionary<int, int> _sideKills = new Dictionary<int, int>();
        private long _nextRoundTick;
        private long _startTick;
        private readonly Dictionary<int, Tally> _tallies = new Dictionary<int, Tally>();
        private readonly Dictionary<int, long> _respawnAt = new Dictionary<int, long>();
        private long _endTick = -1;
        private readonly HashSet<int> _away = new HashSet<int>();
        private long _nextRestockTick;
        private const int MaxDropped = 40;
        private readonly List<WorldPickup> _placed = new List<WorldPickup>();
        private readonly List<WorldPickup> _dropped = new List<WorldPickup>();
        private LootSystem _loot;
        private bool _placing;

        /// <summary>Fired with the combatants just before the teams are formed (host only).</summary>
        public event Action<IReadOnlyList<SimCharacter>> FormingTeams;

        /// <summary>The mode the match is played by: rounds of teams, or kills against the clock (respawns on).</summary>
        public MatchRules Rules { get; private set; }

        /// <summary>The current portion of the match.</summary>
        public ArenaStage Stage { get; private set; }

        /// <summary>True once the match has ended.</summary>
        public bool IsOver
        {
            get { return Stage == ArenaStage.Ended; }
        }

        /// <summary>The round that is being fought now (1 first).</summary>
        public int Round { get; private set; }

        /// <summary>How many rounds take the match with this rules set.</summary>
        public int RoundsToWin
        {
            get { return Rules.RoundsToWin; }
        }

        /// <summary>True when the rules set is every fighter for themselves (and the idea of a team fades).</summary>
        public bool FreeForAll
        {
            get { return Rules.FreeForAll; }
        }

        /// <summary>True when this is kills against the clock (someone who goes down comes back later).</summary>
        public bool Respawns
        {
            get { return Rules.Respawns; }
        }

        /// <summary>Who fights in this match: the player and every active bot, every one with a team.</summary>
        public IReadOnlyList<SimCharacter> Combatants
        {
            get { return _combatants; }
        }

        /// <summary>True when this one is in the match.</summary>
        public bool Fights(SimCharacter character)
        {
            return character != null && _combatants.Contains(character);
        }

        /// <summary>The player's character (always a combatant, always in the first team).</summary>
        public SimCharacter Player
        {
            get { return _player; }
        }
        [SerializeField, Tooltip("The player (always in the first team).")] private SimCharacter _player;

        /// <summary>What a side needs to win the match: kills in respawn matches, rounds otherwise.</summary>
        public int Target
        {
            get { return Respawns ? Rules.KillsToWin : Rules.RoundsToWin; }
        }

        /// <summary>The side that took the last round (0 when nobody did).</summary>
        public int RoundWinner { get; private set; }

        /// <summary>The scoreboard entry for a side: how many rounds it has won so far.</summary>
        public int WinsOf(int side)
        {
            return _wins.TryGetValue(side, out int value) ? value : 0;
        }

        /// <summary>A side's score: kills in respawn matches, rounds otherwise.</summary>
        public int ScoreOf(int side)
        {
            if (!Respawns) return WinsOf(side);
            return _sideKills.TryGetValue(side, out int value) ? value : 0;
        }

        /// <summary>What a character has done in this match (zeros until it has done anything).</summary>
        public Tally TallyOf(int entityId)
        {
            return _tallies.TryGetValue(entityId, out Tally value) ? value : default;
        }

        /// <summary>How many kills a character has in this match (zero until it has any).</summary>
        public int EliminationsOf(int entityId)
        {
            return TallyOf(entityId).Kills;
        }

        /// <summary>Seconds left in the time-limited match, or -1 when there is no limit (counted by the match's own clock).</summary>
        public float SecondsLeft
        {
            get { return _endTick >= 0 && _match != null ? Mathf.Max(0f, (_endTick - _match.Clock.Tick) * _match.Clock.TickDelta) : -1f; }
        }

        /// <summary>Seconds until this character is back in the fight (zero when they are not waiting).</summary>
        public float SecondsToRespawn(SimCharacter character)
        {
            if (character == null || !_respawnAt.TryGetValue(character.EntityId, out long tick) || _match == null) return 0f;
            return Mathf.Max(0f, (tick - _match.Clock.Tick) * _match.Clock.TickDelta);
        }

        /// <summary>
        /// The sides in this match: the player's first, then new ones in the order their fighters were found (-entity for a
        /// free-for-all fighter, the team id otherwise).
        /// </summary>
        public List<int> Sides()
        {
            List<int> sides = new List<int>();
            if (_player != null && _combatants.Contains(_player)) sides.Add(SideOf(_player));
            foreach (SimCharacter combatant in _combatants)
            {
                int side = SideOf(combatant);
                if (!sides.Contains(side)) sides.Add(side);
            }
            return sides;
        }

        /// <summary>Which side a combatant fights for: its team, or in a free-for-all its entity's own (-entity) one.</summary>
        public static int SideOf(SimCharacter character)
        {
            return character.TeamId == 0 ? -character.EntityId : character.TeamId;
        }

        /// <summary>The side's name for the screen: its fighters' team (BLUE, RED) or a fighter's name in a free-for-all.</summary>
        public string NameOf(int side)
        {
            if (side == 1) return "BLUE";
            if (side == 2) return "RED";
            foreach (SimCharacter fighter in _combatants)
            {
                if (SideOf(fighter) == side) return fighter.DisplayName;
            }
            return "";
        }

        private void Awake()
        {
            Rules = Chosen ?? MatchRules.Arena(_defaultTeamSize, MatchRules.DefaultRoundsToWin);
            // Chosen may hold rules for another mode; only arena rules are kept, otherwise the
            // default team size with 3 as the second argument is used.
            if (!Rules.IsArena) Rules = MatchRules.Arena(_defaultTeamSize, MatchRules.DefaultRoundsToWin);
            // Only as many bots are switched on as the match needs.
            int extra = Mathf.Min(_bots.Length, Rules.ArenaPlaces - 1);
            for (int i = 0; i < _bots.Length; i++)
            {
                if (_bots[i] != null) _bots[i].gameObject.SetActive(i < extra);
            }
        }

        private void OnEnable()
        {
            // Register and the event hookups assume a match exists in the scene; without one
            // _match is null and the next line throws.
            _match = MatchSimulation.Current != null ? MatchSimulation.Current : FindAnyObjectByType<MatchSimulation>();
            _match.Register(this);
            _match.Eliminated += OnEliminated;
            _match.Respawned += OnRespawned;
            // With knock-downs on, a fighter would be down but not out and EndTick would never see
            // a side fall.
            _match.KnockDowns = false;    // down is the end of a round here, not a second chance
        }

        private void OnDisable()
        {
            if (_match == null) return;
            _match.Unregister(this);
            _match.Eliminated -= OnEliminated;
            _match.Respawned -= OnRespawned;
            // The loot hookup is made in Begin, not OnEnable, so it is only undone when Begin has
            // run and _loot is set.
            if (_loot != null) _loot.Spawned -= OnPickupSpawned;
            _loot = null;
        }

        /// <summary>The match's own clock drives the rounds: nothing follows a frame's time here.</summary>
        public void TickMovement(in TickContext context)
        {
            // Only the host moves the match on; clients get their stage from Show.
            if (!context.Match.HasAuthority) return;

            if (Stage == ArenaStage.Waiting)
            {
                // Begin and the first round share one tick, so the match never sits in Fighting
                // with no combatants formed.
                Begin(context.Tick);
                StartRound();
                return;
            }
            if (Stage == ArenaStage.RoundOver && context.Tick >= _nextRoundTick)
                StartRound();

            // Respawns and restocks happen only while fighting in a respawn match, never in a
            // round break or after the end.
            if (Stage != ArenaStage.Fighting || !Respawns) return;

            BringBack(context.Tick);
            if (context.Tick >= _nextRestockTick)
            {
                // The next top-up is timed from this one, so restocks stay _restockSeconds apart;
                // e.g. 40 s at 30 ticks per second is 1200 ticks.
                _nextRestockTick = context.Tick + Seconds(_restockSeconds);
                Restock();
            }
        }

        private long Seconds(float seconds)
        {
            // Rounded to whole ticks; e.g. 4 s at 60 ticks per second is 240 ticks, and 0.01 s at
            // 30 rounds to 0.
            return Mathf.RoundToInt(seconds * _match.Clock.TickRate);
        }

        /// <summary>Everyone for the match: the player first, then every other living character the match can hit; teams are formed and every score starts at zero.</summary>
        private void Begin(long tick)
        {
            if (_player != null && _player.isActiveAndEnabled) _combatants.Add(_player);
            IReadOnlyList<IHittable> hittables = _match.Hittables;
            for (int i = 0; i < hittables.Count; i++)
            {
                // Dead characters are left out, so only those alive at the start ever fight; the
                // player check stops them being counted twice.
                if (hittables[i] is SimCharacter fighter && fighter.IsAlive && fighter != _player && !_combatants.Contains(fighter))
                    _combatants.Add(fighter);
            }
            foreach (SimCharacter fighter in _combatants)
            {
                // Every team is wiped before FormingTeams fires, so a handler may set teams afresh
                // and FormTeams keeps those within the size.
                fighter.TeamId = 0;
                _tallies[fighter.EntityId] = default;
            }
            FormingTeams?.Invoke(_combatants);
            FormTeams();
            // Every side starts at zero, so a score can be read for any of them straight away.
            foreach (int side in Sides())
            {
                _wins[side] = 0;
                _sideKills[side] = 0;
            }
            _startTick = tick;
            _loot = LootSystem.For(_match);
            _loot.Spawned += OnPickupSpawned;
            // Only respawn matches have a clock; in round matches _endTick stays -1 and
            // SecondsLeft reports -1.
            if (Respawns && Rules.TimeLimitMinutes > 0) _endTick = tick + Seconds(Rules.TimeLimitMinutes * 60f);
            _nextRestockTick = tick + Seconds(_restockSeconds);
        }

        /// <summary>In a free-for-all everyone fights on their own; in a team match teams already set are kept up to the team size, and everyone else is shared out between the two teams, others before bots.</summary>
        private void FormTeams()
        {
            if (FreeForAll)
            {
                foreach (SimCharacter fighter in _combatants) fighter.TeamId = 0;
                return;
            }
            // Indexed by team id 1 and 2; slot 0 is unused.
            int[] filled = new int[3];
            foreach (SimCharacter fighter in _combatants)
            {
                int team = fighter.TeamId;
                // A preset team past the team size is dropped back to 0, to be shared out again
                // below.
                if (team is >= 1 and <= 2 && filled[team] < Rules.TeamSize) filled[team]++; else fighter.TeamId = 0;
            }
            // The first pass seats those without a BotBrain and the second the bots, so the player
            // and other people are placed before bots fill the gaps.
            foreach (bool botsPass in new[] { false, true })
            {
                foreach (SimCharacter fighter in _combatants)
                {
                    if (fighter.TeamId != 0 || fighter.TryGetComponent(out BotBrain brain) != botsPass) continue;
                    // Ties go to team 1, so with an odd count team 1 has the extra fighter.
                    int team = filled[1] <= filled[2] ? 1 : 2;
                    fighter.TeamId = team;
                    filled[team]++;
                }
            }
        }

        /// <summary>Opens a round: the field is cleared, everyone goes to a start place back on their feet, and loot is placed for the fight.</summary>
        private void StartRound()
        {
            Round++;
            Stage = ArenaStage.Fighting;
            RoundWinner = 0;
            // Pending respawns from the last round are dropped; everyone comes back below anyway.
            _respawnAt.Clear();
            // The field is cleared before loot is dealt, so the new piles land in _placed from an
            // empty start.
            ClearTheField();

            int[] filled = new int[3];
            // Shared across the loop so no two free-for-all fighters get the same loot point.
            HashSet<int> taken = new HashSet<int>();
            for (int i = 0; i < _combatants.Count; i++)
            {
                SimCharacter fighter = _combatants[i];
                (Vector3 place, float turn) = FreeForAll ? RingPlace(i, _combatants.Count, taken) : TeamPlace(fighter.TeamId, filled[fighter.TeamId]++);
                fighter.Teleport(Ground(place), turn);
                // Respawn restores vitals for everyone, dead or alive, so every round starts at
                // full health.
                _match.Respawn(fighter.EntityId, fighter.SpawnVitals);
            }
            SpawnLoot(_weaponsPerRound, _suppliesPerRound, _ammoPerRound);
            // Damage goes off in EndRound and Finish; it only comes back here.
            _match.DamageEnabled = true;
            RoundStarted?.Invoke(Round);
        }

        /// <summary>Buildings, projectiles and loot from the last round are cleared before a fresh one is dealt.</summary>
        private void ClearTheField()
        {
            BuildSystem.For(_match)?.RemoveAll();
            ProjectileSystem.For(_match).RemoveAll();
            // Every pickup in the scene is emptied, not just the tracked ones, so drops the lists
            // lost track of go too.
            foreach (WorldPickup pickup in FindObjectsByType<WorldPickup>())
                pickup.ShowCount(0);
            _placed.Clear();
            _dropped.Clear();
        }

        private void SpawnLoot(int weapons, int supplies, int ammoPiles)
        {
            if (_lootPoints.Length == 0) return;
            // While set, every pickup the loot system spawns counts as placed; anything spawned
            // outside, such as a fighter's drop, counts as dropped.
            _placing = true;
            try
            {
                Place(weapons, supplies, ammoPiles);
            }
            finally
            {
                _placing = false;
            }
        }

        private void Place(int weapons, int supplies, int ammoPiles)
        {
            LootSystem loot = LootSystem.For(_match);
            DeterministicRandom random = _match.HostRandom;
            List<int> order = new List<int>(_lootPoints.Length);
            for (int i = 0; i < _lootPoints.Length; i++) order.Add(i);
            // A Fisher-Yates shuffle from the host's random, so the same seed deals the same spots
            // every time.
            for (int i = order.Count - 1; i > 0; i--)
            {
                int swap = random.Range(0, i + 1);
                (order[i], order[swap]) = (order[swap], order[i]);
            }
            // Each pile goes on its own spot, until the spots run out.
            int next = 0;
            for (int i = 0; i < weapons && next < order.Count && _weapons != null; i++)
            {
                Vector3 place = _lootPoints[order[next++]];
                ItemStack stack = _weapons.Roll(random);
                // An empty roll still used up its spot, which stays bare this time.
                if (stack.IsEmpty) continue;
                // A gun on the ground brings its ammo with it, so it can be fired.
                if (stack.Item is WeaponDefinition arms && arms.UsesAmmo && loot.Catalog != null)
                {
                    AmmoDefinition clip = loot.Catalog.AmmoFor(arms.Ammo);
                    if (clip != null)
                    {
                        // The clip lands beside the gun, so each can be picked up on its own.
                        ItemStack[] with = { stack, Ammo(clip, arms.Ammo) };
                        loot.Scatter(with, place, Vector3.forward, 0.45f, false);
                        continue;
                    }
                }
                loot.Spawn(stack, place);
            }
            for (int i = 0; i < supplies && next < order.Count && _supplies != null; i++)
            {
                ItemStack stack = _supplies.Roll(random);
                // An empty supply roll does not use a spot, unlike a weapon, so the spot stays
                // free for the next roll.
                if (!stack.IsEmpty) loot.Spawn(stack, _lootPoints[order[next++]]);
            }
            for (int i = 0; i < ammoPiles && next < order.Count && loot.Catalog != null; i++)
            {
                // Mostly medium and light, then shells, some heavy, a few rockets.
                float roll = random.NextFloat();
                // Cut-offs give about 30% medium, 30% light, 20% shells, 13% heavy and 7% rockets.
                AmmoType type = roll < 0.3f ? AmmoType.Medium : roll < 0.6f ? AmmoType.Light : roll < 0.8f ? AmmoType.Shells : roll < 0.93f ? AmmoType.Heavy : AmmoType.Rockets;
                AmmoDefinition clip = loot.Catalog.AmmoFor(type);
                // With no definition for the rolled type the pile is skipped and no spot is used.
                if (clip != null) loot.Spawn(Ammo(clip, type), _lootPoints[order[next++]]);
            }
        }

        private ItemStack Ammo(ItemDefinition ammo, AmmoType type)
        {
            // A ground clip is generous: _ammoMultiplier times a usual pickup, up to the type's cap.
            return new ItemStack(ammo, null, Mathf.Min(AmmoRules.Cap(type), AmmoRules.PickupAmount(type) * _ammoMultiplier), -1);
        }

        private void OnPickupSpawned(WorldPickup pickup)
        {
            (_placing ? _placed : _dropped).Add(pickup);
        }

        /// <summary>Forgets what has been picked up, clears the oldest drops when there are too many, and tops up what lies out when piles get low.</summary>
        private void Restock()
        {
            // Pickups taken or destroyed count as gone, leaving holes for the top-up below.
            _placed.RemoveAll((WorldPickup pickup) => pickup == null || !pickup.IsAvailable);
            _dropped.RemoveAll((WorldPickup pickup) => pickup == null || !pickup.IsAvailable);
            // Drops are in spawn order, so the oldest go first; e.g. 46 drops take the first 6
            // out, keeping 40.
            int excess = _dropped.Count - MaxDropped;
            for (int i = 0; i < excess; i++) { _dropped[i].ShowCount(0); }
            if (excess > 0) _dropped.RemoveRange(0, excess);
            // With the defaults 20*2 + 5 + 16 = 81 piles.
            int wanted = _weaponsPerRound * 2 + _suppliesPerRound + _ammoPerRound; // a reserve over one round's lot
            if (_placed.Count >= wanted) return;
            int holes = wanted - _placed.Count;
            // Holes are split so one top-up never passes a round's lot per kind; e.g. 30 holes
            // gives min(20,15)=15 weapons, min(5,7)=5 supplies and min(16,10)=10 ammo piles.
            SpawnLoot(Mathf.Min(_weaponsPerRound, holes / 2), Mathf.Min(_suppliesPerRound, holes / 4), Mathf.Min(_ammoPerRound, holes / 3));
        }

        /// <summary>The (place, heading) of a fighter's start on their team's line, the second team mirrored through the middle.</summary>
        private (Vector3, float) TeamPlace(int team, int index)
        {
            // Centred on the spawn; e.g. 3 fighters 3 m apart sit at -3, 0 and +3 m.
            float offset = (index - (Rules.TeamSize - 1) * 0.5f) * _spacing;
            Vector3 south = new Vector3(_southSpawn.x + offset, 0f, _southSpawn.z);
            // Team 2 is mirrored through the origin and faces the other way, so both lines face
            // the middle.
            return team == 2 ? (new Vector3(-south.x, 0f, -south.z), 180f) : (south, 0f);
        }

        /// <summary>The (place, heading) of a free-for-all start around the ring, turned a little further every round.</summary>
        private (Vector3, float) RingPlace(int index, int count, HashSet<int> taken = null)
        {
            // Even spacing, turned 47 degrees a round; e.g. 4 fighters in round 2 start at 94,
            // 184, 274 and 4 degrees.
            float angle = index * 360f / Mathf.Max(1, count) + Round * 47f;
            Vector3 place = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            // Heading is the angle plus 180 so the fighter faces the middle.
            return (NearestClear(place * _ringRadius, taken), angle + 180f);
        }

        /// <summary>The loot point closest to a place that nobody has taken yet (the place itself when there is none).</summary>
        private Vector3 NearestClear(Vector3 place, HashSet<int> taken = null)
        {
            Vector3 best = place;
            int bestIndex = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < _lootPoints.Length; i++)
            {
                if (taken != null && taken.Contains(i)) continue;
                Vector3 point = _lootPoints[i];
                // Only ground distance counts; height is left out.
                float distance = (new Vector2(point.x, point.z) - new Vector2(place.x, place.z)).sqrMagnitude;
                // Among equal distances the lower index wins.
                if (distance >= bestDistance) continue;
                bestDistance = distance;
                best = point;
                bestIndex = i;
            }
            // A point is marked taken only when one was found; with no loot points the ring place
            // is used and nothing is marked.
            if (bestIndex >= 0) taken?.Add(bestIndex);
            return best;
        }

        /// <summary>Where a fighter comes back from respawning: a loot point on their own half, as far from the enemies as found.</summary>
        private (Vector3, float) RespawnPlace(SimCharacter character)
        {
            DeterministicRandom random = _match.HostRandom;
            // An open field with no loot points: a ring place, or their own start.
            if (_lootPoints.Length == 0)
            {
                if (FreeForAll) return RingPlace(random.Range(0, MatchRules.FreeForAllPlaces), MatchRules.FreeForAllPlaces);
                return TeamPlace(character.TeamId, 0);
            }
            // Signed z of the fighter's own start line: the spawn's z for team 1, its mirror for
            // team 2.
            float ownLineZ = character.TeamId == 2 ? -_southSpawn.z : _southSpawn.z;
            Vector3 best = Vector3.zero;
            float bestDistance = -1f;
            // At most 16 usable candidates out of 200 draws, so a half with few points still gives
            // up in bounded time.
            for (int attempt = 0, tried = 0; attempt < 200 && tried < 16; attempt++)
            {
                Vector3 candidate = _lootPoints[random.Range(0, _lootPoints.Length)];
                // A candidate counts as on its own half only within 60% of the start line's
                // distance; e.g. start z -63 allows z from about -100.8 to -25.2.
                if (!FreeForAll && Mathf.Abs(candidate.z - ownLineZ) > Mathf.Abs(ownLineZ) * 0.6f) continue;
                tried++;
                float nearestEnemy = float.MaxValue;
                foreach (SimCharacter other in _combatants)
                {
                    if (other == character || !other.IsAlive || SideOf(other) == SideOf(character)) continue;
                    nearestEnemy = Mathf.Min(nearestEnemy, (other.Position - candidate).sqrMagnitude);
                }
                // The point farthest from its nearest living enemy wins; with no enemy alive every
                // candidate scores MaxValue and the first one is kept.
                if (nearestEnemy > bestDistance) { bestDistance = nearestEnemy; best = candidate; }
            }
            if (bestDistance < 0f) return TeamPlace(character.TeamId, 0); // nothing on their own half: back at their start
            // Turned to face the middle of the field.
            return (best, Mathf.Atan2(-best.x, -best.z) * Mathf.Rad2Deg);
        }

        /// <summary>Stands a character on the ground under a start point (the point itself when there is no ground under it).</summary>
        private static Vector3 Ground(Vector3 position)
        {
            // Cast from 200 m above, 400 m down, against a fixed layer mask; triggers are not hit.
            if (!Physics.Raycast(new Vector3(position.x, 200f, position.z), Vector3.down, out RaycastHit hit, 400f, GameLayers.EnvironmentMask, QueryTriggerInteraction.Ignore))
                return position;
            // Raised 5 cm so the character does not start in the ground.
            return hit.point + Vector3.up * 0.05f;
        }

        /// <summary>Counts deaths and kills while fighting, starts the respawn timer in a respawn match, and reports who went down.</summary>
        private void OnEliminated(EliminationEvent elimination)
        {
            // Downs outside a round's fighting, as in a break or after the end, count nothing.
            if (Stage != ArenaStage.Fighting) return;
            SimCharacter fallen = null;
            SimCharacter instigator = null;
            foreach (SimCharacter fighter in _combatants)
            {
                if (fighter.EntityId == elimination.TargetId) fallen = fighter;
                if (fighter.EntityId == elimination.InstigatorId) instigator = fighter;
            }
            if (fallen == null) return;
            // Self-kills, team kills and deaths with no known killer cost a death but give no
            // kill.
            bool fairKill = instigator != null && instigator != fallen && SideOf(instigator) != SideOf(fallen);
            // The +1 tick keeps the respawn from firing in the tick of the down; clients set the
            // same timer for their own countdown.
            if (Respawns) _respawnAt[fallen.EntityId] = _match.Clock.Tick + 1 + Seconds(_respawnDelay);
            // Clients only report the down; tallies come from the host through Show.
            if (!_match.HasAuthority)
            {
                FighterDown?.Invoke(fallen, fairKill ? instigator : null);
                return;
            }
            Tally fallenTally = TallyOf(fallen.EntityId);
            fallenTally.Deaths++;
            _tallies[fallen.EntityId] = fallenTally;
            if (fairKill)
            {
                Tally victorTally = TallyOf(instigator.EntityId);
                victorTally.Kills++;
                _tallies[instigator.EntityId] = victorTally;
                // The kill counts for the killer's side too.
                int side = SideOf(instigator);
                _sideKills[side] = (_sideKills.TryGetValue(side, out int kills) ? kills : 0) + 1;
            }
            FighterDown?.Invoke(fallen, fairKill ? instigator : null);
        }

        #region · Leaving the match

        /// <summary>Takes a fighter out of the match; when fewer than two sides are left, the match ends with the side that is left.</summary>
        /// <returns>False when the character was not in the match.</returns>
        public bool Withdraw(SimCharacter character)
        {
            if (character == null || !_combatants.Remove(character)) return false;
            _respawnAt.Remove(character.EntityId);
            _away.Remove(character.EntityId);
            // A withdrawal before the match starts or after it ends changes no result.
            if (Stage is ArenaStage.Fighting or ArenaStage.RoundOver)
            {
                int left = SidesLeft(out int side);
                if (left < 2)
                {
                    // In a round match the round in play is settled before the match ends, so
                    // listeners see a last RoundEnded as on a normal win.
                    if (Stage == ArenaStage.Fighting && !Respawns)
                    {
                        // The round the fighting stopped in: one side left standing took it, no side means no winner.
                        RoundWinner = side;
                        RoundEnded?.Invoke(side);
                    }
                    Finish(side);
                }
            }
            return true;
        }

        private int SidesLeft(out int side)
        {
            // With one side left, side is that one; with none it stays 0.
            side = 0;
            HashSet<int> sides = new HashSet<int>();
            foreach (SimCharacter fighter in _combatants)
            {
                side = SideOf(fighter);
                sides.Add(side);
            }
            return sides.Count;
        }
        #endregion

        #region · Respawn matches (kills against the clock)

        private void OnRespawned(int id)
        {
            // On the host BringBack has already cleared the timer and fired FighterBack.
            if (_match.HasAuthority) return;
            _respawnAt.Remove(id);
            foreach (SimCharacter fighter in _combatants)
            {
                if (fighter.EntityId == id) FighterBack?.Invoke(fighter);
            }
        }
        #endregion

        #region · Sync events (the match's state, beside its own elimination event)

        /// <summary>What a late joiner needs to know about the match's coming and going.</summary>
        public struct State
        {
            public ArenaStage Stage;
            public int Round;
            public int RoundWinner;
            public int MatchWinner;
            public long EndTick;
            public List<FighterState> Fighters;
            public List<SideState> Sides;
        }

        /// <summary>What one combatant's team and score look like to a late joiner.</summary>
        public struct FighterState
        {
            public int NetId;
            public int Team;
            public int Kills;
            public int Deaths;
        }

        /// <summary>One side's score to a late joiner (a negative key is a free-for-all fighter's, as on the host).</summary>
        public struct SideState
        {
            public int Side;
            public int Wins;
            public int Kills;
        }

        /// <summary>What a character has done in the match.</summary>
        public struct Tally
        {
            public int Kills;
            public int Deaths;
        }

        /// <summary>Where the match is, with everyone on their teams and every side's score so far (host calls).</summary>
        public State Capture()
        {
            State state = new State
            {
                Stage = Stage,
                Round = Round,
                RoundWinner = RoundWinner,
                MatchWinner = MatchWinner,
                EndTick = _endTick,
                Fighters = new List<FighterState>(_combatants.Count),
                Sides = new List<SideState>(),
            };
            foreach (SimCharacter combatant in _combatants)
            {
                Tally tally = TallyOf(combatant.EntityId);
                state.Fighters.Add(new FighterState { NetId = combatant.EntityId, Team = combatant.TeamId, Kills = tally.Kills, Deaths = tally.Deaths });
            }
            // Both score maps are merged so a side with only wins or only kills is still sent.
            HashSet<int> sides = new HashSet<int>(_wins.Keys);
            sides.UnionWith(_sideKills.Keys);
            foreach (int side in sides)
            {
                state.Sides.Add(new SideState { Side = side, Wins = WinsOf(side), Kills = _sideKills.TryGetValue(side, out int kills) ? kills : 0 });
            }
            return state;
        }

        /// <summary>Accepts the host's picture and fires whatever begins or ends from it: the round opening, every round ending, the match ending.</summary>
        public void Show(in State state, Func<int, SimCharacter> resolve)
        {
            ArenaStage previous = Stage;
            int previousRound = Round;
            // Everything is rebuilt from the host's picture; fighters that cannot be resolved here
            // are left out.
            _combatants.Clear();
            _tallies.Clear();
            _wins.Clear();
            _sideKills.Clear();
            foreach (FighterState fighter in state.Fighters)
            {
                SimCharacter body = resolve(fighter.NetId);
                if (body == null) continue;
                body.TeamId = fighter.Team;
                _combatants.Add(body);
                _tallies[body.EntityId] = new Tally { Kills = fighter.Kills, Deaths = fighter.Deaths };
            }
            if (state.Sides != null)
            {
                foreach (SideState entry in state.Sides)
                {
                    // Host -entity keys become this client's side for the same fighter; a fighter
                    // not found here gives 0 and the entry is dropped.
                    int side = Translate(entry.Side);
                    if (side == 0) continue;
                    _wins[side] = entry.Wins;
                    _sideKills[side] = entry.Kills;
                }
            }
            Stage = state.Stage;
            Round = state.Round;
            RoundWinner = Translate(state.RoundWinner);
            MatchWinner = Translate(state.MatchWinner);
            _endTick = state.EndTick;
            // A new round: what was in flight is cleared.
            if (Stage == ArenaStage.Fighting && (Round != previousRound || previous != ArenaStage.Fighting) && _match != null) ProjectileSystem.For(_match).RemoveAll();
            if (Stage == ArenaStage.Fighting && (Round != previousRound || previous != ArenaStage.Fighting))
                RoundStarted?.Invoke(Round);
            if (previous == ArenaStage.Fighting && Stage == ArenaStage.RoundOver)
                RoundEnded?.Invoke(RoundWinner);
            if (Stage == ArenaStage.Ended && previous != ArenaStage.Ended)
            {
                // In round matches the host fired RoundEnded before Ended for the deciding round,
                // so the client does too.
                if (!Respawns) RoundEnded?.Invoke(RoundWinner);
                Ended?.Invoke(MatchWinner);
            }

            // A free-for-all side is -entity on the host: turned into the same fighter's side here (0 when unknown).
            int Translate(int hostSide)
            {
                if (hostSide >= 0) return hostSide;
                SimCharacter character = resolve(-hostSide);
                return character is null ? 0 : SideOf(character);
            }
        }

        /// <summary>Clients only: reports a combatant who went down (and starts their respawn timer in a respawn match).</summary>
        public void ShowDown(SimCharacter character)
        {
            // The host counts downs in OnEliminated; this is the clients' report when a body is
            // seen down.
            if (!_match.HasAuthority && Stage == ArenaStage.Fighting && Fights(character) && !character.IsAlive)
            {
                // In a respawn match start the timer as the host's instance would.
                if (Respawns && !_respawnAt.ContainsKey(character.EntityId)) _respawnAt[character.EntityId] = _match.Clock.Tick + 1 + Seconds(_respawnDelay);
                FighterDown?.Invoke(character, null);
            }
        }
        #endregion

        /// <summary>Holds a character off their respawn timer while away, until called again with false.</summary>
        public void SetAway(SimCharacter character, bool away)
        {
            if (character == null) return;
            // Away fighters keep their respawn tick, so they come back at once when no longer away
            // if it has passed.
            if (away) _away.Add(character.EntityId);
            else _away.Remove(character.EntityId);
        }

        private void BringBack(long tick)
        {
            foreach (SimCharacter fighter in _combatants)
            {
                // Away or living fighters are skipped; their timers stay as they are.
                if (fighter.IsAlive || _away.Contains(fighter.EntityId)) continue;
                if (!_respawnAt.TryGetValue(fighter.EntityId, out long due) || tick < due) continue;
                _respawnAt.Remove(fighter.EntityId);
                var (place, turn) = RespawnPlace(fighter);
                fighter.Teleport(Ground(place), turn);
                _match.Respawn(fighter.EntityId, fighter.SpawnVitals);
                FighterBack?.Invoke(fighter);
            }
        }

        /// <summary>The outcomes the scene watches to light the board (the host's own calls, or the client's).</summary>
        public event Action<int> RoundStarted;                        // the round that has begun
        public event Action<int> RoundEnded;                          // the side that took the round, 0 for none
        public event Action<int> Ended;                               // the side that took the match, 0 for none
        public event Action<SimCharacter, SimCharacter> FighterDown;  // who fell; the killer when it was a fair kill
        public event Action<SimCharacter> FighterBack;                // back in the fight

        /// <summary>The side that won the match (0 when nobody did).</summary>
        public int MatchWinner { get; private set; }

        /// <summary>Ends a round once one side or none is left standing; in a respawn match checks the kills and the clock instead.</summary>
        public void EndTick(in TickContext context)
        {
            if (Stage != ArenaStage.Fighting || !context.Match.HasAuthority) return;
            if (Respawns)
            {
                CheckKills(context.Tick);
                return;
            }
            int aliveSides = 0;
            int winner = 0;
            foreach (SimCharacter fighter in _combatants)
            {
                if (!fighter.IsAlive) continue;
                // Living fighters of the side already found are skipped, so the count is of sides.
                if (aliveSides > 0 && SideOf(fighter) == winner) continue;
                // Ends at the second living side, so the fight goes on without scoring.
                if (++aliveSides > 1) return; // two sides or more alive: the fight goes on
                winner = SideOf(fighter);
            }
            // With no one alive the winner stays 0 and the round has no winner.
            EndRound(context.Tick, winner); // one side left standing takes the round, none left is no winner
        }

        /// <summary>Kill target reached, or (with a time limit) the clock: most kills leads, a level score is a draw.</summary>
        private void CheckKills(long tick)
        {
            int leader = 0;
            int best = -1;
            bool tied = false;
            foreach (int side in Sides())
            {
                int score = ScoreOf(side);
                // A later side matching the best marks a tie; a higher score clears it.
                if (score > best) { best = score; leader = side; tied = false; }
                else if (score == best) tied = true;
            }
            // The check runs every tick; ties at the kill target end the match as a draw too.
            if (best >= Rules.KillsToWin || (_endTick >= 0 && tick >= _endTick))
                Finish(tied ? 0 : leader);
        }

        /// <summary>Credits the round, then either winds the match up or waits for the next round's break.</summary>
        private void EndRound(long tick, int winner)
        {
            _match.DamageEnabled = false;
            RoundWinner = winner;
            // A round with no winner adds to no one's wins.
            if (winner != 0) _wins[winner] = WinsOf(winner) + 1;
            if (winner != 0 && WinsOf(winner) >= RoundsToWin)
            {
                // RoundEnded fires before Ended, so listeners see the deciding round first.
                RoundEnded?.Invoke(winner);
                Finish(winner);
                return;
            }
            Stage = ArenaStage.RoundOver;
            // The break starts from the tick the round ended.
            _nextRoundTick = tick + Seconds(_roundBreak);
            RoundEnded?.Invoke(winner);
        }

        /// <summary>Ends the match: no more damage, nobody waits to come back (0 when nobody came out of it on top).</summary>
        private void Finish(int winner)
        {
            _match.DamageEnabled = false;
            // Pending respawns are dropped so nobody comes back after the end.
            _respawnAt.Clear();
            Stage = ArenaStage.Ended;
            MatchWinner = winner;
            Ended?.Invoke(winner);
        }

        /// <summary>True once the team the combatant is on has won the match.</summary>
        public bool Won(SimCharacter combatant)
        {
            // A draw (0) means nobody won.
            return combatant != null && IsOver && MatchWinner != 0 && SideOf(combatant) == MatchWinner;
        }

        /// <summary>Called once the characters exist.</summary>
        public void Configure(SimCharacter player, SimCharacter[] bots, Vector3 southSpawn)
        {
            _player = player;
            _bots = bots;
            _southSpawn = southSpawn;
        }

        /// <summary>Where weapons and supplies may lie, and which tables to take from (the loot system is found once the match is running).</summary>
        public void ConfigureLoot(Vector3[] points, LootTable weapons, LootTable supplies)
        {
            _lootPoints = points;
            _weapons = weapons;
            _supplies = supplies;
        }
    }
}
