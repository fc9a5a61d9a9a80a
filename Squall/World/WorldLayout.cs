using Squall.Simulation;
using UnityEngine;

namespace Squall.World
{
    /// <summary>Class of map.</summary>
    public enum Biome { Snow, Forest, Coast }

    /// <summary>How one combatant's match went.</summary>
    public struct CombatantResult
    {
        /// <summary>
        /// Final standing in the match.
        /// </summary>
        public int Placement;
        public int Eliminations;
        public int DamageDealt;
        /// <summary>
        /// Seconds, as a double to match the match clock.
        /// </summary>
        public double SurvivedTime;
        public bool Finished;
        /// <summary>
        /// Identifier of the eliminating combatant; only meaningful when the match did not end with
        /// this combatant finishing.
        /// </summary>
        public int EliminatedBy;
        public DamageType Cause;
        /// <summary>
        /// Weapon identifier behind Cause, when the cause is a weapon.
        /// </summary>
        public int CauseWeaponId;
        public int Knocks;
        public int Revives;
        public int TeamId;
    }

    /// <summary>Kind of named place on a map.</summary>
    public enum LocationKind
    {
        Radar,
        SkiResort,
        LakeVillage,
        Mine,
        Town,
        Sawmill,
        Farm,
        Ruins,
        Harbour,
        Beach,
        Swamp,
        Lighthouse,
    }

    /// <summary>Tier of end-of-match loot at a site.</summary>
    public enum LootLevel { Low, Medium, High }

    /// <summary>Where a match stands.</summary>
    public enum MatchStage { Waiting, Bus, Playing, Ended }

    /// <summary>One phase of the storm: where it starts, where it shrinks to, and when.</summary>
    public struct StormPhaseInfo
    {
        /// <summary>
        /// Position of this phase in the storm's sequence.
        /// </summary>
        public int Index;
        public bool Skipped;
        /// <summary>
        /// Match time at which the phase begins; WaitEnd is when the shrink starts, in the same
        /// clock.
        /// </summary>
        public double Start;
        public Vector3 FromCenter;
        public float FromRadius;
        public Vector3 ToCenter;
        public float ToRadius;
        /// <summary>
        /// How long the shrink from From to To takes.
        /// </summary>
        public float ShrinkTime;
        public double WaitEnd;
    }
}
