namespace Squall.Simulation
{
    using System;
    using UnityEngine;

    public enum HitZone
    {
        None,
        Body,
        Head,
        Legs
    }

    public enum DamageType
    {
        Bullet,
        Explosion,
        Melee,
        Fall,
        Storm,
        Vehicle,
        BleedOut
    }

    /// <summary>
    /// What actually lands on a target: who hit whom, with what, how hard, and where.
    /// </summary>
    public struct DamageRequest
    {
        public int TargetId;
        public int InstigatorId;
        public int WeaponId;

        /// <summary>
        /// Consumed by Vitals.Apply, where zero or negative does nothing.
        /// </summary>
        public int Amount;
        public DamageType Type;
        public HitZone Zone;

        public Vector3 Point;
        public Vector3 Direction;
    }

    public enum ShotHit
    {
        None,
        World,
        Character
    }

    /// <summary>
    /// One thing a gun did: where the shot started, where it ended and what it hit.
    /// </summary>
    public struct ShotEvent
    {
        public int ShooterId;
        public int WeaponId;

        public Vector3 Origin;
        public Vector3 End;
        public Vector3 Normal;

        public ShotHit Hit;
        public int TargetId;
        public HitZone Zone;

        /// <summary>
        /// Lets a multi-pellet shot be told apart from the extra pellets of the same trigger pull.
        /// </summary>
        public bool FirstPellet;

        public bool Launched;
        public bool Impact;
    }

    public interface IDamageableObject
    {
        Vector3 Position { get; }

        /// <summary>
        /// Passed by readonly reference so the struct is not copied for each hit.
        /// </summary>
        void TakeDamage(in DamageRequest request);
    }

    public interface IHittable
    {
        int EntityId { get; }

        bool IsHittable { get; }

        /// <summary>
        /// Takes a tick so hitboxes can be looked up for a moment other than the current one.
        /// </summary>
        HitboxSet GetHitboxes(double tick);
    }

    public enum TimeOfDay
    {
        Day,
        Dusk,
        Night
    }

    public enum Weather
    {
        Clear,
        Fog,
        Rain
    }
}
