/*
 * Tunable numbers for the knocked-down state, serialised so they can be edited in the Unity
 * inspector: health while knocked, its bleed rate, how long a revive is held, health after
 * revival, and crawl speed.
 */
using System;
using UnityEngine;

namespace Squall.Simulation
{
    /// <summary>Knock-down on KO [doc/rounds.md, doc/physics.md].</summary>
    [Serializable]
    public sealed class KnockRules
    {
        [Tooltip("Health a knocked combatant has: enemies (and the storm) finish it by taking it to 0.")]
        public int KnockHealth = 100;

        [Tooltip("Knock health lost each second (bleeding out).")]
        public int BleedPerSecond = 3;

        [Tooltip("Seconds a team-mate holds the interact key to revive.")]
        public float ReviveSeconds = 5f;

        [Tooltip("Health on getting up (no shield).")]
        public int RevivedHealth = 30;

        [Tooltip("Crawling speed (m/s); 0 pins the knocked where they fall.")]
        [Min(0)] public float CrawlSpeed = 1.2f;
    }
}
