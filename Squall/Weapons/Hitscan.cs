using System.Collections.Generic;
using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Weapons
{
    /// <summary>
    /// Ray resolution against the world and against hitboxes as they were at `viewTick` —
    /// the nearest contact along the ray wins.
    /// </summary>
    public static class Hitscan
    {
        /// <summary>
        /// Broad-phase gate: a character whose sphere of this radius around the chest
        /// misses the ray is not tested against its hitboxes.
        /// </summary>
        private const float BroadPhaseRadius = 3.5f;

        public static HitscanResult Resolve(
            MatchSimulation match, int shooterId,
            Vector3 origin, Vector3 direction, float range, double viewTick)
        {
            HitscanResult best = new HitscanResult
            {
                Kind = ShotHit.None,
                Point = origin + direction * range,
                Normal = -direction,
                Distance = range,
            };

            // The world is tested first; its distance then caps the hitbox test, so a player
            // behind a wall is never hit.
            if (Physics.Raycast(origin, direction, out RaycastHit hit, range, GameLayers.EnvironmentMask, QueryTriggerInteraction.Ignore))
            {
                best.Kind = ShotHit.World;
                best.Point = hit.point;
                best.Normal = hit.normal;
                best.Distance = hit.distance;
                best.Collider = hit.collider;
            }

            IReadOnlyList<IHittable> hittables = match.Hittables;
            for (int i = 0; i < hittables.Count; i++)
            {
                IHittable defender = hittables[i];
                // The shooter never hits itself, which also lets projectiles start inside their
                // owner.
                if (defender.EntityId == shooterId || !defender.IsHittable) continue;

                // Only characters get the sphere gate; other hittables always go to their
                // hitboxes.
                if (defender is SimCharacter character &&
                    !Intersection.RaySphere(origin, direction, character.Position + Vector3.up, BroadPhaseRadius, out _))
                    continue;

                HitboxSet boxes = defender.GetHitboxes(viewTick);
                // Passing best.Distance means each hitbox set must be nearer than everything found
                // so far to win.
                if (boxes.Raycast(origin, direction, best.Distance, out float when, out HitZone zone))
                {
                    best.Kind = ShotHit.Character;
                    best.Distance = when;
                    best.Point = origin + direction * when;
                    best.Normal = -direction;
                    best.TargetId = defender.EntityId;
                    best.Zone = zone;
                    // A character hit has no collider, so object damage is never sent for it.
                    best.Collider = null;
                }
            }

            return best;
        }
    }
}
