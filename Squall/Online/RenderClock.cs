using System;

namespace Squall.Online
{
    /// <summary>
    /// Maps this machine's clock onto the server's ticks, so other characters can be shown at a
    /// consistent point in the server's timeline.
    /// <para>
    /// Each snapshot gives one sample of how far the server's tick led this machine's clock. An
    /// exponential moving average of the samples recovers the mapping — server tick = local tick +
    /// offset — smoothing out the jitter of individual arrivals.
    /// </para>
    /// </summary>
    public sealed class RenderClock
    {
        private const double Smoothing = 0.05;

        /// <summary>A sample this many ticks off the estimate is a stall or a resync, not drift.</summary>
        private const double ResetBeyond = 15;

        // Server tick = local time * tick rate + offset.
        private double _offset;

        /// <summary>How far behind other characters are drawn, ticks.</summary>
        public double DelayTicks = 3;

        /// <summary>Whether the clock has been aligned to a server at all yet.</summary>
        public bool Started { get; private set; }

        /// <summary>Feeds a snapshot's server tick against this machine's clock: when it
        /// arrived.</summary>
        public void OnSnapshot(long tick, double now, int tickRate)
        {
            // One sample of the offset. Tick 600, arriving at 9.5 s at 60 ticks/s, gives 600 - 570
            // = 30.
            var sample = tick - now * tickRate;
            // The first sample, or one more than 15 ticks off, is taken as is. Clearing _last lets
            // the render tick move backward once, after a resync.
            if (!Started || Math.Abs(sample - _offset) > ResetBeyond)
            {
                _offset = sample;
                _last = double.NegativeInfinity;
                Started = true;
            }
            else
            {
                // Each sample moves the estimate 5 % of the way. A 1-tick step is about half
                // absorbed after 14 samples (0.95^14 ≈ 0.49).
                _offset += (sample - _offset) * Smoothing;
            }
        }

        private double _last = double.NegativeInfinity;

        /// <summary>The tick to render other characters at: the estimated server tick less a
        /// delay, in ticks.
        /// <para>Monotonic. The smoothed offset wanders with the jitter it is averaging, so the
        /// drawn time must not fall back; it resets only when the offset does.</para></summary>
        public double RenderTick(double now, int tickRate)
        {
            var tick = now * tickRate + _offset - DelayTicks;
            // Keeps the largest tick returned since the last reset, so the drawn time only moves
            // forward.
            _last = Math.Max(_last, tick);
            return _last;
        }
    }
}
