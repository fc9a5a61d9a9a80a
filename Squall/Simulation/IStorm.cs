/*
 * Read-only view of the storm, covering the current and next circle, phase and shrink end times
 * and damage rate, plus events raised when a phase or shrink starts.
 */
namespace Squall.Simulation
{
    using System;
    using UnityEngine;

    public interface IStorm
    {
        bool Active { get; }
        int Phase { get; }
        bool Shrinking { get; }

        Vector3 Center { get; }
        float Radius { get; }

        Vector3 NextCenter { get; }
        float NextRadius { get; }

        double StageEndTime { get; }
        double ShrinkEndTime { get; }

        int DamagePerSecond { get; }
        bool SkippedPhase { get; }

        /// <summary>
        /// Both events pass an int argument.
        /// </summary>
        event Action<int> PhaseStarted;
        event Action<int> ShrinkStarted;
    }
}
