using UnityEngine;

namespace Squall.Core
{
    // The single source of simulation time. Gameplay advances by whole ticks;
    // Alpha gives the fraction of the next tick already accumulated.
    public sealed class SimulationClock
    {
        float _accumulator;

        public SimulationClock(int tickRate = 30, int maxTicksPerFrame = 5)
        {
            TickRate = tickRate;
            TickDelta = 1f / tickRate;
            MaxTicksPerFrame = maxTicksPerFrame;
        }

        public int TickRate { get; }
        public float TickDelta { get; }
        public int MaxTicksPerFrame { get; set; }
        public long Tick { get; private set; }
        public double Time => Tick * (double)TickDelta;
        public float Alpha { get; private set; }
        public int DroppedTicks { get; private set; }

        // Bank real time and hand back how many whole ticks to run.
        public int Accumulate(float deltaTime)
        {
            // A negative delta is treated as zero so time never runs backwards.
            _accumulator += Mathf.Max(0f, deltaTime);
            int ticks = (int)(_accumulator / TickDelta);
            DroppedTicks = 0;
            // Caps catch-up work after a long stall; surplus ticks are counted in DroppedTicks and
            // their time discarded.
            if (ticks > MaxTicksPerFrame)
            {
                DroppedTicks = ticks - MaxTicksPerFrame;
                ticks = MaxTicksPerFrame;
                // Keeps only the sub-tick remainder, so with rate 30 and cap 5 a 1 s stall runs 5
                // ticks and drops 25.
                _accumulator -= DroppedTicks * TickDelta;
            }
            _accumulator -= ticks * TickDelta;
            // Clamped because float rounding can leave the remainder slightly off the [0, 1)
            // range.
            Alpha = Mathf.Clamp01(_accumulator / TickDelta);
            return ticks;
        }

        /// <summary>
        /// Tick only advances when the caller finishes a tick, not in Accumulate.
        /// </summary>
        public void CompleteTick() => Tick++;

        // Sets the tick counter directly, leaving accumulated time untouched.
        public void JumpTo(long tick) => Tick = tick;

        // Interpolation point: one tick behind the current tick, advanced by Alpha.
        public double ViewTick => Tick - 1 + Alpha;

        /// <summary>
        /// DroppedTicks is not cleared here; it resets on the next Accumulate.
        /// </summary>
        public void Reset()
        {
            Tick = 0;
            _accumulator = 0f;
            Alpha = 0f;
        }
    }
}
