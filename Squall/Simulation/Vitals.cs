namespace Squall.Simulation
{
    using System;
    using UnityEngine;

    /// <summary>
    /// HP plus shield for anyone that can take a hit.
    /// One mutable struct, no allocations.
    /// </summary>
    [Serializable]
    public struct Vitals
    {
        public int Health;
        public int Shield;
        public int MaxHealth;
        public int MaxShield;

        /// <summary>Down but not out: still alive, no longer standing.</summary>
        public bool Knocked;

        public static Vitals Create(int maxHealth = 100, int maxShield = 100, int shield = 0)
        {
            // Shield is clamped into 0..maxShield but health is not checked, so a maxHealth of
            // zero or less gives a struct that is already not alive.
            return new Vitals { Health = maxHealth, MaxHealth = maxHealth, Shield = Mathf.Clamp(shield, 0, maxShield), MaxShield = maxShield };
        }

        public readonly bool IsAlive => Health > 0;
        public readonly bool IsStanding => Health > 0 && !Knocked;


        /// <summary>Shield soaks first unless the hit ignores shields.</summary>
        public DamageResult Apply(int amount, bool ignoresShield)
        {
            // Dead targets and zero or negative hits return an all-zero result, so Eliminated is
            // reported once, on the killing hit only.
            if (!IsAlive || amount <= 0) return default;

            // With ignoresShield the whole amount goes to health and the shield is left untouched.
            int shieldHit = ignoresShield ? 0 : Mathf.Min(Shield, amount);
            Shield -= shieldHit;

            // Health never goes below zero: shield 30, health 50, hit 100 gives 30 shield and 50
            // health damage, and the last 20 are dropped.
            int healthHit = Mathf.Min(Health, amount - shieldHit);
            Health -= healthHit;

            return new DamageResult(shieldHit, healthHit, Health <= 0);
        }

        /// <summary>Med kit style heal — `cap` is the highest health this heal can reach.</summary>
        public int Heal(int amount, int cap)
        {
            int before = Health;
            // The lower of cap and MaxHealth wins: health 40, amount 50, cap 75 ends at 75 and
            // returns 35. A negative amount counts as zero.
            int after = Mathf.Min(Mathf.Min(cap, MaxHealth), Health + Mathf.Max(0, amount));
            // When health already sits above the cap, this stays zero rather than lowering health.
            int gained = Mathf.Max(0, after - before);
            Health += gained;
            return gained;
        }

        /// <summary>Shield potion. Overflow past MaxShield is simply lost.</summary>
        public int AddShield(int amount, int cap)
        {
            int before = Shield;
            // Same rule as Heal: shield 80, amount 50, cap 100, MaxShield 100 gives back 20.
            int after = Mathf.Min(Mathf.Min(cap, MaxShield), Shield + Mathf.Max(0, amount));
            int gained = Mathf.Max(0, after - before);
            Shield += gained;
            return gained;
        }
    }

    public readonly struct DamageResult
    {
        public readonly int ShieldDamage;
        public readonly int HealthDamage;
        public readonly bool Eliminated;

        public DamageResult(int shieldDamage, int healthDamage, bool eliminated)
        {
            ShieldDamage = shieldDamage;
            HealthDamage = healthDamage;
            Eliminated = eliminated;
        }

        /// <summary>
        /// Damage actually absorbed, so it can be less than the requested amount.
        /// </summary>
        public int Total => ShieldDamage + HealthDamage;
    }
}
