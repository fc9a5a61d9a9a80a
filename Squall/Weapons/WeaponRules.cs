using Squall.Core;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Weapons
{
    /// <summary>
    /// What a pull of the trigger does, independent of any model: damage by hit zone and
    /// distance, blast damage, bloom and recoil, and the aim's random offset.
    /// </summary>
    public static class WeaponRules
    {
        /// <summary>1 up to <c>FalloffStart</c>, <c>FalloffMinMultiplier</c> from <c>FalloffEnd</c>.</summary>
        public static float Falloff(WeaponDefinition weapon, float distance)
        {
            // The second test also covers a misconfigured or zero-width range, which would
            // otherwise divide by zero.
            if (distance <= weapon.FalloffStart || weapon.FalloffEnd <= weapon.FalloffStart)
                return 1f;
            float u = Mathf.Clamp01((distance - weapon.FalloffStart) /
                                    (weapon.FalloffEnd - weapon.FalloffStart));
            return Mathf.Lerp(1f, weapon.FalloffMinMultiplier, u);
        }

        public static int Damage(WeaponDefinition weapon, float rarityMultiplier,
                                 HitZone zone, float distance)
        {
            float damage = weapon.BaseDamage * rarityMultiplier * Falloff(weapon, distance);
            if (zone == HitZone.Head) damage *= weapon.HeadshotMultiplier;
            else if (zone == HitZone.Legs) damage *= weapon.LegsMultiplier;
            // Every hit deals at least 1, even after falloff and a small rarity multiplier. For
            // example, 30 × 1 × 0.85 × 1.5 = 38.25, which rounds to 38.
            return Mathf.Max(1, Mathf.RoundToInt(damage));
        }

        /// <summary>
        /// Blast falloff: full damage at the epicentre, scaled toward
        /// <c>ExplosionEdgeMultiplier</c> at the radius. The caller applies the weapon's
        /// rarity multiplier once, like bullets.
        /// </summary>
        public static int ExplosionDamage(WeaponDefinition weapon, float rarityMultiplier,
                                          float distance)
        {
            // A zero radius gives s = 0, so full damage at any distance. Distances beyond the
            // radius clamp to the edge multiplier. For example, 2 m into a 4 m blast gives 1
            // lerped halfway to 0.3, so 0.65.
            float s = weapon.ExplosionRadius > 0f ? Mathf.Clamp01(distance / weapon.ExplosionRadius) : 0f;
            return Mathf.Max(1, Mathf.RoundToInt(weapon.BaseDamage * rarityMultiplier *
                                                 Mathf.Lerp(1f, weapon.ExplosionEdgeMultiplier, s)));
        }

        /// <summary>
        /// Half-angle (degrees) of the cone the shot is fired into: the aimed or hip spread,
        /// scaled for moving, being airborne and crouching, plus bloom (halved while aiming);
        /// zero for an accurate first shot.
        /// </summary>
        public static float Spread(WeaponDefinition weapon, WeaponState state,
                                   Stance stance, double now)
        {
            // The accurate first shot needs aiming, standing still and grounded, plus a pause
            // since the last shot. LastShotTime starts at negative infinity, so the very first
            // shot qualifies.
            if (weapon.FirstShotAccurate && stance.Aiming && !stance.Moving && !stance.Airborne &&
                now - state.LastShotTime >= weapon.FirstShotDelay)
                return 0f;

            float spread = stance.Aiming ? weapon.AimSpread : weapon.HipSpread;
            // Airborne takes precedence, so the moving multiplier is never applied on top of it.
            // Crouching still multiplies either result.
            if (stance.Airborne) spread *= weapon.AirborneSpreadMultiplier;
            else if (stance.Moving) spread *= weapon.MovingSpreadMultiplier;
            if (stance.Crouched) spread *= weapon.CrouchSpreadMultiplier;
            return spread + state.Bloom * (stance.Aiming ? 0.5f : 1f);
        }

        /// <summary>Rotates a direction by a random offset inside the spread cone.</summary>
        public static Vector3 ApplySpread(Vector3 direction, float halfAngleDegrees,
                                          DeterministicRandom random)
        {
            if (halfAngleDegrees <= 0f)
                return direction;
            // The offset is scaled by the tangent so it lands on a plane one unit ahead. For
            // example, a 2° half-angle gives a disc radius of about 0.035.
            Vector2 offset = random.InsideUnitCircle() * Mathf.Tan(halfAngleDegrees * Mathf.Deg2Rad);
            var frame = Quaternion.LookRotation(direction);
            // The offset lies in the plane perpendicular to the direction. The sum is renormalised
            // so the result stays a unit vector.
            return (direction + frame * new Vector3(offset.x, offset.y, 0f)).normalized;
        }

        /// <summary>Updates bloom and recoil after a shot.</summary>
        public static void OnShot(WeaponDefinition weapon, WeaponState state, bool aiming,
                                  double now, DeterministicRandom random)
        {
            float multiplier = aiming ? weapon.AimRecoilMultiplier : 1f;
            // The kick is jittered ±15% per shot and capped at MaxRecoilPitch.
            state.RecoilPitch = Mathf.Min(state.RecoilPitch +
                                          weapon.RecoilPitchPerShot * multiplier * random.Range(0.85f, 1.15f),
                                          weapon.MaxRecoilPitch);
            state.RecoilYaw += random.Range(-weapon.RecoilYawPerShot, weapon.RecoilYawPerShot) * multiplier;
            state.RecoilYaw = Mathf.Clamp(state.RecoilYaw, -weapon.MaxRecoilPitch, weapon.MaxRecoilPitch);
            // Bloom grows linearly per shot until MaxBloom. Aiming halves it later, in Spread,
            // rather than here.
            state.Bloom = Mathf.Min(state.Bloom + weapon.SpreadPerShot, weapon.MaxBloom);
            // This resets both the first-shot pause and the recovery delay.
            state.LastShotTime = now;
        }

        /// <summary>Lets bloom and recoil recover once firing stops, after the delay.</summary>
        public static void Recover(WeaponDefinition weapon, WeaponState state, double now,
                                   float deltaTime)
        {
            // Nothing recovers until RecoveryDelay has passed since the last shot. Bloom and
            // recoil then fall linearly, at separate rates, to zero.
            if (now - state.LastShotTime < weapon.RecoveryDelay)
                return;
            state.Bloom = Mathf.Max(0f, state.Bloom - weapon.BloomRecovery * deltaTime);
            float step = weapon.RecoilRecovery * deltaTime;
            state.RecoilPitch = Mathf.MoveTowards(state.RecoilPitch, 0f, step);
            state.RecoilYaw = Mathf.MoveTowards(state.RecoilYaw, 0f, step);
        }

        /// <summary>What a shot needs to know about the shooter.</summary>
        public struct Stance
        {
            public bool Aiming;
            public bool Moving;
            public bool Airborne;
            public bool Crouched;
        }
    }
}
