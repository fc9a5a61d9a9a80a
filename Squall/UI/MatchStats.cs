using System.Collections.Generic;
using Squall.Characters;
using Squall.Items;
using Squall.Simulation;
using Squall.Vehicles;
using Squall.Weapons;
using UnityEngine;

namespace Squall.UI
{
    /// <summary>
    /// Everything <see cref="MatchStats"/> measures, as a plain accumulator: shots and hits for accuracy, damage,
    /// eliminations, healing, containers opened and distance on foot or driven. It holds no reference to the match.
    /// </summary>
    public sealed class MatchStatsRecord
    {
        public int Shots, Hits, Headshots;
        public int DamageDealt, DamageTaken;
        public int Eliminations;
        public float LongestHit;
        public float LongestElimination;
        public int HealthHealed, ShieldGained;
        public int ContainersOpened;
        public float DistanceOnFoot;
        public float DistanceDriven;

        /// <summary>Share of the shots fired that connected, 0..1.</summary>
        public float Accuracy => Shots <= 0 ? 0f : Mathf.Clamp01((float)Hits / Shots);

        /// <summary>
        /// Counts only this character's non-melee shots. A shot event without Impact is a firing
        /// and adds to Shots; its Impact event later is the landing. A launched projectile scores a
        /// hit only on its impact event, a direct shot on its firing event, so neither is counted
        /// twice.
        /// </summary>
        public void Shot(in ShotEvent shot, int self, int meleeWeaponId, bool onTeamMate = false)
        {
            if (shot.ShooterId != self || shot.WeaponId == meleeWeaponId) return;
            if (!shot.Impact) Shots++;                      // an impact belongs to a shot already counted
            if (shot.Hit == ShotHit.Character && shot.TargetId != self && !onTeamMate && (shot.Impact || !shot.Launched))
                Hits++;                                     // a launched projectile counts once, when it lands
        }

        /// <summary>
        /// Damage to self counts as taken except storm damage; damage by self to anyone else but a
        /// team mate counts as dealt. Both add health and shield damage together, e.g. 30 health
        /// plus 45 shield adds 75.
        /// </summary>
        public void Damage(in DamageEvent damage, int self, Vector3 selfPosition, bool onTeamMate = false)
        {
            int total = damage.HealthDamage + damage.ShieldDamage;
            if (damage.TargetId == self)
            {
                if (damage.Type != DamageType.Storm) DamageTaken += total;
                return;
            }
            if (damage.InstigatorId != self || onTeamMate) return;   // never a team mate's damage
            DamageDealt += total;
            // Headshots counts head-zone damage events, not shots, so one shot hitting the head
            // twice would count twice.
            if (damage.Zone == HitZone.Head) Headshots++;
            // Only bullet damage sets LongestHit, measured from where this character stands when
            // the event arrives to the impact point.
            if (damage.Type == DamageType.Bullet)
                LongestHit = Mathf.Max(LongestHit, Vector3.Distance(selfPosition, damage.Point));
        }

        /// <summary>The distance at which each victim went down, so an elimination after a knock counts the knock's
        /// distance.</summary>
        private readonly Dictionary<int, float> _knockDistances = new();

        /// <summary>
        /// The victim was knocked down; remembered for the elimination that may follow. Any other knock forgets the
        /// victim instead, so a later matching elimination has nothing to reclaim.
        /// </summary>
        public void Knocked(in KnockEvent knock, int self, Vector3 selfPosition, Vector3 targetPosition, bool ofTeamMate = false)
        {
            // A self-knock or a team mate's knock also lands here and forgets the victim, so a
            // stale distance from an earlier knock cannot be claimed.
            if (knock.InstigatorId == self && knock.TargetId != self && !ofTeamMate)
                _knockDistances[knock.TargetId] = Vector3.Distance(selfPosition, targetPosition);
            else _knockDistances.Remove(knock.TargetId);
        }

        public void Revived(in ReviveEvent revive) => _knockDistances.Remove(revive.TargetId);

        public void Elimination(in EliminationEvent elimination, int self, Vector3 selfPosition, Vector3 targetPosition,
            bool ofTeamMate = false)
        {
            // The entry is removed before the ownership check, so every elimination clears its
            // victim whoever scored it; otherwise the dictionary would keep entries for players
            // eliminated by others.
            bool knocked = _knockDistances.Remove(elimination.TargetId, out float knockDistance);
            if (elimination.InstigatorId != self || elimination.TargetId == self || ofTeamMate) return;
            // With a recorded knock, the knock's distance counts even if the victim crawled away
            // or this character moved since.
            float distance = knocked ? knockDistance : Vector3.Distance(selfPosition, targetPosition);
            Eliminations++;
            LongestElimination = Mathf.Max(LongestElimination, distance);
        }

        public void Healed(in HealEvent heal, int self)
        {
            if (heal.TargetId != self) return;
            HealthHealed += heal.HealthGained;
            ShieldGained += heal.ShieldGained;
        }

        public void Moved(MoveMode mode, float distance)
        {
            // Every mode on foot, grounded or airborne, counts as foot travel;
            // modes other than these and Seated add nothing.
            if (mode is MoveMode.Grounded or MoveMode.Airborne)
                DistanceOnFoot += distance;
            else if (mode == MoveMode.Seated) DistanceDriven += distance;
        }

    }

    /// <summary>
    /// Tallies one character's match: the feed events that mean something about it (shots it landed, damage it
    /// took, eliminations), plus how far it travelled.
    /// </summary>
    public sealed class MatchStats : MonoBehaviour
    {
        private SimCharacter _player;
        private MatchSimulation _match;
        private int _meleeWeaponId;
        private Vector3 _lastPosition;
        private bool _hasPosition;

        /// <summary>Everything measured so far.</summary>
        public MatchStatsRecord Record { get; } = new();

        public void Configure(SimCharacter player)
        {
            _player = player;
            var weapons = player.GetComponent<CharacterWeapons>();
            // -1 is used when there is no pickaxe, so no weapon id is excluded.
            _meleeWeaponId = weapons != null && weapons.Pickaxe != null ? weapons.Pickaxe.Id : -1;   // ignore hits with the pickaxe
            // When the component is disabled, OnEnable subscribes later instead.
            if (isActiveAndEnabled) Subscribe();
        }

        private void OnEnable() => Subscribe();

        private void Subscribe()
        {
            // _match being set means already subscribed, so Configure followed by OnEnable never
            // attaches the handlers twice.
            if (_player == null || _match != null) return;
            // Falls back to the current match when the character has none of its own.
            _match = _player.Match != null ? _player.Match : MatchSimulation.Current;
            if (_match == null) return;
            _match.ShotFired += OnShot;
            _match.DamageApplied += OnDamage;
            _match.Eliminated += OnEliminated;
            _match.Healed += OnHealed;
            _match.Interacted += OnInteracted;
            _match.Knocked += OnKnocked;
            _match.Revived += OnRevived;
        }

        private void OnDisable()
        {
            if (_match == null) return;
            _match.ShotFired -= OnShot;
            _match.DamageApplied -= OnDamage;
            _match.Eliminated -= OnEliminated;
            _match.Healed -= OnHealed;
            _match.Interacted -= OnInteracted;
            _match.Knocked -= OnKnocked;
            _match.Revived -= OnRevived;
            // Cleared so a later OnEnable can subscribe again.
            _match = null;
        }

        private void OnShot(ShotEvent shot)
            => Record.Shot(shot, _player.EntityId, _meleeWeaponId, _match.AreTeamMates(_player.EntityId, shot.TargetId));

        private void OnDamage(DamageEvent damage)
            => Record.Damage(damage, _player.EntityId, _player.Position,
                _match.AreTeamMates(_player.EntityId, damage.TargetId));

        private void OnEliminated(EliminationEvent elimination)
        {
            // If the victim is no longer found, its position is taken as this player's, giving a
            // distance of 0.
            Vector3 position = _match.TryGet(elimination.TargetId, out SimCharacter target) ? target.Position : _player.Position;
            Record.Elimination(elimination, _player.EntityId, _player.Position, position,
                _match.AreTeamMates(_player.EntityId, elimination.TargetId));
        }

        private void OnKnocked(KnockEvent knock)
        {
            Vector3 position = _match.TryGet(knock.TargetId, out SimCharacter target) ? target.Position : _player.Position;
            Record.Knocked(knock, _player.EntityId, _player.Position, position,
                _match.AreTeamMates(_player.EntityId, knock.TargetId));
        }

        private void OnRevived(ReviveEvent revive) => Record.Revived(revive);

        private void OnHealed(HealEvent heal) => Record.Healed(heal, _player.EntityId);

        private void OnInteracted(int characterId, IInteractable interactable)
        {
            if (characterId == _player.EntityId && interactable is LootContainer) Record.ContainersOpened++;
        }

        // Distance is the body's horizontal travel each frame; jumps of 20 m or more and rides on a chairlift chair
        // don't count.
        private void Update()
        {
            // Skipped while dead; _lastPosition keeps the last live spot, so the first frame after
            // revival compares against it.
            if (_player == null || !_player.IsAlive) return;
            Vector3 position = _player.Position;
            if (_hasPosition)
            {
                Vector3 moved = position - _lastPosition;
                // Vertical movement is dropped so falling or climbing adds no distance.
                moved.y = 0f;
                // A step of 20 m or more is taken as a teleport and skipped, but the position
                // still updates so the next frame measures from the new spot.
                if (moved.magnitude < 20f && _player.Vehicle is not ChairliftChair)
                    Record.Moved(_player.Motor.Mode, moved.magnitude);
            }
            _lastPosition = position;
            _hasPosition = true;
        }
    }
}
