using System;

namespace Squall.Net
{
    /// <summary>
    /// Numbers the connection with Ping/Pong and turns the answers into a round-trip time, jitter,
    /// and loss. Pure, so it can be tested without a connection.
    /// <para>
    /// Loss is counted over the recent past rather than forever.
    /// </para>
    /// </summary>
    public sealed class PingStats
    {
        /// <summary>A ping still unanswered after this long is not counted either way yet.</summary>
        public const double LostAfter = 1.0;

        /// <summary>Only this much recent history is counted against the link.</summary>
        public const double LossWindow = 10.0;

        /// <summary>
        /// Pings are kept in a ring of this many slots, so a sequence older than 512 pings can no
        /// longer be matched.
        /// </summary>
        private const int History = 512;

        private readonly double[] _sentAt = new double[History];
        private readonly bool[] _answered = new bool[History];
        private uint _next;

        public double LastRtt { get; private set; }

        /// <summary>How much the delay varies. Close to zero on a calm line.</summary>
        public double Jitter { get; private set; }

        /// <summary>A smoothed round-trip time (EWMA, alpha = 0.1).</summary>
        public double SmoothedRtt { get; private set; }

        public int Pongs { get; private set; }

        /// <summary>The next ping to send; its slot in the history is recorded as sent at now.</summary>
        public uint NextPing(double now)
        {
            // Sequence numbers run upward from 0; the slot is reused every History pings.
            uint sequence = _next++;
            _sentAt[sequence % History] = now;
            _answered[sequence % History] = false;
            return sequence;
        }

        /// <summary>A pong returned. False for one that does not match anything sent.</summary>
        public bool OnPong(uint sequence, double now)
        {
            // Rejects a sequence never sent or one whose slot has since been reused.
            if (sequence >= _next || _next - sequence > History) return false;
            // A duplicated pong counts only once.
            if (_answered[sequence % History]) return false;
            _answered[sequence % History] = true;
            AddRoundTrip(now - _sentAt[sequence % History]);
            return true;
        }

        /// <summary>A measured round trip, in seconds; exposed for the numbers it feeds.</summary>
        public void AddRoundTrip(double rtt)
        {
            if (rtt < 0 || double.IsNaN(rtt)) return;
            // The first sample seeds the average; jitter starts from the second, which has a
            // previous rtt to differ from.
            if (Pongs == 0) SmoothedRtt = rtt;
            else
            {
                Jitter += (Math.Abs(rtt - LastRtt) - Jitter) * 0.1;
                SmoothedRtt += (rtt - SmoothedRtt) * 0.1;
            }
            LastRtt = rtt;
            Pongs++;
        }

        /// <summary>
        /// The fraction of recent pings that never came back, over the last LossWindow seconds
        /// (those at least LostAfter old, so one still in flight does not count as a loss).
        /// </summary>
        public double Loss(double now)
        {
            int recent = 0, unanswered = 0;
            // Only sequences still in the ring can be checked; older ones have been overwritten.
            uint first = _next > History ? _next - (uint)History : 0;
            for (uint sequence = first; sequence < _next; sequence++)
            {
                double age = now - _sentAt[sequence % History];
                // Skips pings still in flight and those too old for the window. With 10 counted
                // and 2 unanswered, loss is 0.2.
                if (age < LostAfter || age > LostAfter + LossWindow) continue;
                recent++;
                if (!_answered[sequence % History]) unanswered++;
            }
            return recent == 0 ? 0 : (double)unanswered / recent;
        }
    }
}
