/*
 * Immutable payloads for combat and world outcomes: damage, eliminations, knock-downs, revives,
 * heals, explosions and pickups. Each struct is filled once by its constructor and exposes only
 * readonly fields, so a copy handed to listeners cannot be changed afterward. DamageEvent is the
 * only one built from other structs, merging a DamageRequest with its DamageResult.
 */
using UnityEngine;

namespace Squall.Simulation
{
    public readonly struct DamageEvent
    {
        public readonly int TargetId;
        public readonly int InstigatorId;
        public readonly int WeaponId;
        public readonly DamageType Type;
        public readonly HitZone Zone;
        public readonly int ShieldDamage;
        public readonly int HealthDamage;
        public readonly bool Eliminated;
        public readonly Vector3 Point;
        public readonly Vector3 Direction;

        /// <summary>
        /// The target, instigator, weapon, type, zone, point and direction come from the request,
        /// while the shield and health amounts and the Eliminated flag come from the result, so
        /// listeners need neither source struct.
        /// </summary>
        public DamageEvent(in DamageRequest request, in DamageResult result)
        {
            TargetId = request.TargetId;
            InstigatorId = request.InstigatorId;
            WeaponId = request.WeaponId;
            Type = request.Type;
            Zone = request.Zone;
            ShieldDamage = result.ShieldDamage;
            HealthDamage = result.HealthDamage;
            Eliminated = result.Eliminated;
            Point = request.Point;
            Direction = request.Direction;
        }

        /// <summary>
        /// Total damage dealt to this hit, shield and health together.
        /// </summary>
        public int Total => ShieldDamage + HealthDamage;
    }

    public readonly struct EliminationEvent
    {
        public readonly int TargetId;
        public readonly int InstigatorId;
        /// <summary>
        /// Resolved in the constructor: with the default finisherId of -1 and instigator 7 this
        /// holds 7, while any finisherId of 0 or more is kept as given.
        /// </summary>
        public readonly int FinisherId;
        public readonly int WeaponId;
        public readonly DamageType Type;
        public readonly bool Headshot;
        public readonly int DeathVariant;
        /// <summary>A finish, not a fresh hit: no scoreboard row; the finisher scores.</summary>
        public readonly bool WasKnocked;

        /// <summary>
        /// wasKnocked and finisherId are optional, so a plain elimination needs only the first six
        /// arguments and gets WasKnocked false.
        /// </summary>
        public EliminationEvent(int targetId, int instigatorId, int weaponId, DamageType type,
            bool headshot, int deathVariant, bool wasKnocked = false, int finisherId = -1)
        {
            TargetId = targetId;
            InstigatorId = instigatorId;
            WeaponId = weaponId;
            Type = type;
            Headshot = headshot;
            DeathVariant = deathVariant;
            WasKnocked = wasKnocked;
            // Without a separate finisher, the instigator finishes.
            FinisherId = finisherId < 0 ? instigatorId : finisherId;
        }
    }

    /// <summary>A knock-down [doc/audio.md]; the elimination is a separate event.</summary>
    public readonly struct KnockEvent
    {
        public readonly int TargetId;
        public readonly int InstigatorId;
        public readonly int WeaponId;
        public readonly DamageType Type;
        public readonly bool Headshot;

        /// <summary>
        /// Carries no death variant or finisher; those fields exist only on EliminationEvent.
        /// </summary>
        public KnockEvent(int targetId, int instigatorId, int weaponId, DamageType type,
            bool headshot)
        {
            TargetId = targetId;
            InstigatorId = instigatorId;
            WeaponId = weaponId;
            Type = type;
            Headshot = headshot;
        }
    }

    public readonly struct ReviveEvent
    {
        public readonly int TargetId;
        public readonly int ReviverId;

        public ReviveEvent(int targetId, int reviverId)
        {
            TargetId = targetId;
            ReviverId = reviverId;
        }
    }

    public readonly struct HealEvent
    {
        public readonly int TargetId;
        public readonly int HealthGained;
        public readonly int ShieldGained;

        /// <summary>
        /// Health and shield gains are kept apart, mirroring DamageEvent's split of shield and
        /// health damage.
        /// </summary>
        public HealEvent(int targetId, int healthGained, int shieldGained)
        {
            TargetId = targetId;
            HealthGained = healthGained;
            ShieldGained = shieldGained;
        }
    }

    public readonly struct ExplosionEvent
    {
        public readonly int InstigatorId;
        public readonly int WeaponId;
        public readonly Vector3 Position;
        public readonly float Radius;
        /// <summary>The detonation came from a projectile.</summary>
        public readonly bool FromProjectile;

        /// <summary>
        /// Omitting fromProjectile records the detonation as not coming from a projectile.
        /// </summary>
        public ExplosionEvent(int instigatorId, int weaponId, Vector3 position, float radius, bool fromProjectile = false)
        {
            InstigatorId = instigatorId;
            WeaponId = weaponId;
            Position = position;
            Radius = radius;
            FromProjectile = fromProjectile;
        }
    }

    public readonly struct PickupEvent
    {
        public readonly int CharacterId;
        public readonly ItemStack Stack;
        public readonly Vector3 Position;

        /// <summary>
        /// ItemStack is a struct, so this holds its own copy of the count and charge taken at
        /// construction, while Item and Rarity still point to the shared definition assets.
        /// </summary>
        public PickupEvent(int characterId, ItemStack stack, Vector3 position)
        {
            CharacterId = characterId;
            Stack = stack;
            Position = position;
        }
    }
}
