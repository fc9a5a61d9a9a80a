/*
 * Keeps in-flight projectiles as structs on the match's GameObject and registers with the match so
 * it is ticked alongside it. Weapons add rounds through Spawn or SpawnShown; each tick bends a
 * round's velocity by gravity, sweeps the step against the world and against hitboxes one tick
 * back, and ends the round on contact or expiry through End, which raises Ended. Rounds not marked
 * Shown apply damage on contact, either directly or through Explode, which also pushes characters
 * and damages objects in the radius.
 */
using System;
using System.Collections.Generic;
using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Weapons
{
    /// <summary>
    /// Simulated projectiles, ticked with the match. Shown ones only travel and end;
    /// the rest deal their impact and blast.
    /// </summary>
    public sealed class ProjectileSystem : MonoBehaviour, ISimEntity
    {
        public int EntityId { get; private set; }

        /// <summary>
        /// Returns the component already on the match's GameObject, adding one on first use, so all
        /// callers for a match share one list and one id counter.
        /// </summary>
        public static ProjectileSystem For(MatchSimulation match)
        {
            ProjectileSystem own = match.GetComponent<ProjectileSystem>();
            return own != null ? own : match.gameObject.AddComponent<ProjectileSystem>();
        }

        public void AssignId(int id) => EntityId = id;

        private MatchSimulation _match;

        /// <summary>
        /// A value type: any change to a copy read from _active has to be written back at its
        /// index, as SpawnShown and TickActions do.
        /// </summary>
        public struct Projectile
        {
            public int Id;
            public int ShooterId;
            public WeaponDefinition Weapon;
            public float DamageMultiplier;
            public Vector3 Position;
            public Vector3 PreviousPosition;
            public Vector3 Velocity;
            public Vector3 Origin;
            public double ExpiresAt;
            public bool Shown;
        }

        /// <summary>
        /// The shooter's own blast damage is halved and rounded, with a floor of one point; for
        /// example 40 becomes 20.
        /// </summary>
        public const float SelfDamageMultiplier = 0.5f;
        /// <summary>
        /// Horizontal push speed at the blast centre, scaled down by falloff towards the edge.
        /// </summary>
        private const float BlastPush = 12f;
        private const float BlastLiftCentre = 7f;
        private const float BlastLiftEdge = 2f;

        /// <summary>
        /// Removal is by index, so callers iterate this list backwards while ending rounds.
        /// </summary>
        private readonly List<Projectile> _active = new();
        /// <summary>
        /// Starts at 1 and rises by one per spawn; ids are unique only within this component.
        /// </summary>
        private int _nextId = 1;

        public IReadOnlyList<Projectile> Active => _active;
        public event Action<Projectile, Vector3> Ended;

        private void OnEnable()
        {
            _match = GetComponent<MatchSimulation>();
            _match.Register(this);
        }

        private void OnDisable()
        {
            if (_match != null) _match.Unregister(this);
        }

        public void Spawn(
            int shooterId, WeaponDefinition weapon, float damageMultiplier,
            Vector3 origin, Vector3 direction, double now)
        {
            // The direction is normalized, so its length never scales the speed; PreviousPosition
            // starts at the origin so the first segment has zero length.
            _active.Add(new Projectile
            {
                Id = _nextId++,
                ShooterId = shooterId,
                Weapon = weapon,
                DamageMultiplier = damageMultiplier,
                Position = origin,
                PreviousPosition = origin,
                Origin = origin,
                Velocity = direction.normalized * weapon.ProjectileSpeed,
                ExpiresAt = now + weapon.ProjectileLifetime,
            });
        }

        /// <summary>A shot the authority served with a projectile — spawned shown on arrival.</summary>
        public void SpawnShown(
            int shooterId, WeaponDefinition weapon, Vector3 origin, Vector3 direction, double now)
        {
            // Shown rounds never deal damage, so the multiplier passed here is irrelevant; the
            // struct is read back, flagged and stored again because it is a copy.
            Spawn(shooterId, weapon, 1f, origin, direction, now);
            Projectile shown = _active[^1];
            shown.Shown = true;
            _active[^1] = shown;
        }

        /// <summary>
        /// Each projectile sweeps its step for the tick before moving, so a fast round
        /// cannot pass through a thin target.
        /// </summary>
        public void TickActions(in TickContext context)
        {
            float delta = context.DeltaTime;
            // Time is derived from the tick count, e.g. tick 600 at a 1/60 s step gives 10 s.
            double now = context.Tick * (double)delta;

            // Backwards, so End's RemoveAt cannot shift entries not yet visited.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                Projectile p = _active[i];
                // The step uses the average of the start and end velocity across the tick.
                Vector3 endVelocity = p.Velocity + Vector3.down * (p.Weapon.ProjectileGravity * delta);
                Vector3 step = (p.Velocity + endVelocity) * (0.5f * delta);
                float stepLength = step.magnitude;

                // A near-zero step skips the sweep rather than dividing by its length.
                if (stepLength > 1e-5f)
                {
                    // The sweep covers exactly this tick's step from the current position, ignores
                    // the shooter, and tests hitboxes as they stood on the previous tick.
                    HitscanResult hit = Hitscan.Resolve(
                        context.Match, p.ShooterId, p.Position, step / stepLength,
                        stepLength, context.Tick - 1);
                    // On contact the round ends at the hit point without moving or checking
                    // expiry.
                    if (hit.Kind != ShotHit.None)
                    {
                        if (!p.Shown) Impact(p, hit, context.Match);
                        End(i, p, hit.Point);
                        continue;
                    }
                }

                p.PreviousPosition = p.Position;
                p.Position += step;
                p.Velocity = endVelocity;

                // Expiry is checked after the move, so an explosive round that times out mid-air
                // blasts where it now stands; a plain round just ends.
                if (now >= p.ExpiresAt)
                {
                    if (p.Weapon.ExplosionRadius > 0f && !p.Shown) Explode(p, p.Position, context.Match);
                    End(i, p, p.Position);
                }
                else _active[i] = p;
            }
        }

        /// <summary>True while RemoveAll is ending the active projectiles.</summary>
        public bool Removing { get; private set; }

        /// <summary>Ends every active projectile where it stands.</summary>
        public void RemoveAll()
        {
            // Lets Ended handlers tell a mass removal from a normal end; finally clears it even if
            // a handler throws.
            Removing = true;
            try { for (int i = _active.Count - 1; i >= 0; i--) End(i, _active[i], _active[i].Position); }
            finally { Removing = false; }
        }

        /// <summary>
        /// Removed before Ended fires, with PreviousPosition and Position set so listeners see the
        /// final segment up to the end point.
        /// </summary>
        private void End(int index, Projectile p, Vector3 point)
        {
            _active.RemoveAt(index);
            p.PreviousPosition = p.Position;
            p.Position = point;
            Ended?.Invoke(p, point);
        }

        private void Impact(Projectile p, HitscanResult hit, MatchSimulation match)
        {
            // Explosive rounds deal no direct hit; the blast is their only damage.
            if (p.Weapon.ExplosionRadius > 0f)
            {
                // A hair off the surface, so the blast centre does not sit inside the block.
                Explode(p, hit.Point + hit.Normal * 0.1f, match);
                return;
            }

            if (hit.Kind == ShotHit.Character)
            {
                // Range for damage falloff is measured from where the round spawned, not from the
                // shooter.
                match.ApplyDamage(new DamageRequest
                {
                    TargetId = hit.TargetId,
                    InstigatorId = p.ShooterId,
                    WeaponId = p.Weapon.Id,
                    Amount = WeaponRules.Damage(p.Weapon, p.DamageMultiplier, hit.Zone,
                        Vector3.Distance(p.Origin, hit.Point)),
                    Type = DamageType.Bullet,
                    Zone = hit.Zone,
                    Point = hit.Point,
                    Direction = p.Velocity.normalized,
                });
            }
            else if (hit.Kind == ShotHit.World && hit.Collider != null)
            {
                match.DamageObject(hit.Collider, new DamageRequest
                {
                    InstigatorId = p.ShooterId,
                    WeaponId = p.Weapon.Id,
                    Amount = WeaponRules.Damage(p.Weapon, p.DamageMultiplier, HitZone.Body,
                        Vector3.Distance(p.Origin, hit.Point)),
                    Type = DamageType.Bullet,
                    Zone = HitZone.Body,
                    Point = hit.Point,
                    Direction = p.Velocity.normalized,
                });
            }

            // Origin is the round's position at the start of this tick, so the event spans only
            // the last segment.
            match.PublishShot(new ShotEvent
            {
                ShooterId = p.ShooterId,
                WeaponId = p.Weapon.Id,
                Origin = p.Position,
                End = hit.Point,
                Normal = hit.Normal,
                Hit = hit.Kind,
                TargetId = hit.TargetId,
                Zone = hit.Zone,
                FirstPellet = false,
                Impact = true,
            });
        }

        /// <summary>
        /// Blast damage and knockback to living characters in the radius with a clear line
        /// to the centre, then damage to objects in the radius.
        /// </summary>
        public static void Explode(Projectile p, Vector3 center, MatchSimulation match)
        {
            WeaponDefinition weapon = p.Weapon;
            float radius = weapon.ExplosionRadius;
            IReadOnlyList<IHittable> hittables = match.Hittables;
            for (int i = 0; i < hittables.Count; i++)
            {
                // Only living characters take blast damage and knockback here; other hittables are
                // reached only through DamageObjectsInRadius.
                if (!(hittables[i] is SimCharacter character) || !character.IsAlive) continue;
                Vector3 body = character.BlastPoint;
                float distance = Vector3.Distance(center, body);
                // A body exactly at the radius still counts.
                if (distance > radius) continue;
                // Cover between the centre and the body blocks the blast entirely.
                if (Physics.Linecast(center, body, GameLayers.StaticMask, QueryTriggerInteraction.Ignore))
                    continue;

                int amount = WeaponRules.ExplosionDamage(weapon, p.DamageMultiplier, distance);
                // The shooter is recognised by entity id and takes the reduced self share.
                if (character.EntityId == p.ShooterId) amount = Mathf.Max(1, Mathf.RoundToInt(amount * SelfDamageMultiplier));

                // Knockback outward and upward, stronger near the centre; riders are not pushed.
                float falloff = 1f - Mathf.Clamp01(distance / radius);
                Vector3 away = MathUtil.Flat(body - center);
                // A body almost straight above the centre gets no sideways push instead of a
                // direction from a near-zero vector.
                away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.zero;
                // Knockback needs damage enabled and no vehicle, but the damage request below is
                // sent either way.
                if (character.Vehicle == null && match.DamageEnabled)
                    character.Motor.Knock(MathUtil.Flat(character.Motor.Velocity) + away * BlastPush * falloff
                        + Vector3.up * Mathf.Lerp(BlastLiftEdge, BlastLiftCentre, falloff));

                match.ApplyDamage(new DamageRequest
                {
                    TargetId = character.EntityId,
                    InstigatorId = p.ShooterId,
                    WeaponId = weapon.Id,
                    Amount = amount,
                    Type = DamageType.Explosion,
                    Zone = HitZone.Body,
                    Point = body,
                    Direction = (body - center).normalized,
                });
            }
            float multiplier = p.DamageMultiplier;
            // Objects take damage from the same falloff function, evaluated at each object's own
            // distance.
            match.DamageObjectsInRadius(
                center, radius, d => WeaponRules.ExplosionDamage(weapon, multiplier, d),
                p.ShooterId, weapon.Id);
            // Published after all damage, including when nothing in the radius was hit.
            match.PublishExplosion(new ExplosionEvent(p.ShooterId, weapon.Id, center, radius, true));
        }

        void ISimEntity.TickActions(in TickContext context) => TickActions(in context);
    }
}
