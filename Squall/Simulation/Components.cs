using UnityEngine;

namespace Squall.Simulation
{
    /// <summary>
    /// What every tick hook receives: the match, the tick number and its time step.
    /// </summary>
    public readonly struct TickContext
    {
        /// <summary>Null in an offline tick [doc/rollback.md].</summary>
        public readonly MatchSimulation Match;
        /// <summary>
        /// Tick count is a long so a long-running match cannot overflow it.
        /// </summary>
        public readonly long Tick;
        public readonly float DeltaTime;

        public TickContext(MatchSimulation match, long tick, float deltaTime)
        {
            Match = match;
            Tick = tick;
            DeltaTime = deltaTime;
        }
    }

    /// <summary>Everything a reconcile rebuild must bring home in the tick's fixed order,
    /// however the player re-enters it [doc/rollback.md].</summary>
    public interface ISimEntity
    {
        int EntityId { get; }

        /// <summary>
        /// Implementations receive their id here rather than choosing it.
        /// </summary>
        void AssignId(int id);

        /// <summary>Walk, jetpack: the input- and terrain-exact phase (doc/rollback.md "Tick order"). Empty by default.</summary>
        void TickMovement(in TickContext context) { }

        /// <summary>Grapple, grain, missiles, pickaxe: the abilities, with knockback an input to the tick's final resolve [doc/physics.md, doc/rollback.md].</summary>
        void TickActions(in TickContext context) { }

        /// <summary>
        /// Runs after movement and actions within the same tick.
        /// </summary>
        void EndTick(in TickContext context) { }
    }

    public interface IDamageable
    {
        int EntityId { get; }
        /// <summary>
        /// Default puts everyone on team 0; implementations override it to separate sides.
        /// </summary>
        int TeamId => 0;
        Vitals Vitals { get; set; }
        Vector3 Position { get; }

        void OnDamaged(in DamageEvent damage) { }

        void OnEliminated(in EliminationEvent elimination) { }

        /// <summary>
        /// Fresh Vitals are already in place and the body is ready to play from them. Each
        /// client forms its own knock and death age, so this carries no timing [doc/rounds.md].
        /// </summary>
        void OnRespawned() { }

        /// <summary>
        /// Knocked: the character stays in the match and may be finished or revived [doc/rounds.md].
        /// </summary>
        void OnKnocked(in KnockEvent knock) { }

        void OnRevived(in ReviveEvent revive) { }
    }
}
