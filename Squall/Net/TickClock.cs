using System;

namespace Squall.Net
{
    /// <summary>
    /// Keeps a client's idea of "now" aligned with the host's.
    /// <para>
    /// Each pong is a sample: the remote time read partway through the round trip, so it is worth
    /// remote + rtt / 2 here [now]. The first sample sets the offset; later ones move it only when
    /// their round trip is near the best one seen, which slowly decays so a lasting change in the
    /// route is accepted in the end. The remote time reported never goes backwards.
    /// </para>
    /// </summary>
    public sealed class TickClock
    {
        // Where the estimate sits between the old offset and a new sample. Lower is calmer but
        // drifts further behind a moving clock.
        private const double Smoothing = 0.1;

        // How far above one and a half times the best round trip a sample may be and still count.
        private const double RttSlack = 0.020;

        private double _offset;

        private double _bestRtt = double.MaxValue;
        private double _lastRemote = double.MinValue;

        /// <summary>Set once the first sample has arrived.</summary>
        public bool Synced { get; private set; }

        public int Samples { get; private set; }

        public void AddSample(double remoteClock, double rtt, double now)
        {
            // A negative rtt or a non-finite remote time is ignored outright.
            if (rtt < 0 || double.IsNaN(remoteClock) || double.IsInfinity(remoteClock)) return;

            // The best round trip creeps up by 1 ms per sample, so a route that became slower is
            // eventually accepted.
            _bestRtt = Math.Min(_bestRtt + 0.001, rtt);
            // Example: remote 100.0, rtt 0.2, now 50.0 gives an offset of 50.1.
            double offset = remoteClock + rtt / 2 - now;

            if (!Synced)
            {
                _offset = offset;
                Synced = true;
                Samples = 1;
                return;
            }

            // With a best of 0.1 s, samples above 0.17 s are dropped.
            if (rtt > _bestRtt * 1.5 + RttSlack) return;

            _offset += (offset - _offset) * Smoothing;
            Samples++;
        }

        /// <summary>The host's time now, with <c>now</c> the local clock. Monotonic across calls.</summary>
        public double RemoteTime(double now)
        {
            // Before the first sample the offset is zero, so this is the local time.
            if (!Synced) return now + _offset;

            // Clamped to the last value returned, so a lowered offset holds time still instead of
            // running it back.
            double time = Math.Max(_lastRemote, now + _offset);
            _lastRemote = time;
            return time;
        }
    }
}
