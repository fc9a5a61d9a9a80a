using System;

namespace Squall.Online
{
    /// <summary>
    /// The client's tick clock, which chases its commands.
    /// <para>
    /// The server reports how far ahead each command arrived — a margin — and this clock steers its
    /// rate toward a target margin. It also picks the tick the clock starts at: the server's tick,
    /// with enough in front for the round trip and the target margin.
    /// </para>
    /// <para>
    /// <b>The margin target is the floor plus a jitter allowance</b>, not a fixed number: a jittery
    /// path has to keep more in front for the same certainty, so measured jitter raises the target.
    /// </para>
    /// <para>
    /// <b>Ticks do not interpolate.</b> A clock that has to slow down runs at a reduced scale
    /// instead of running part of a tick.
    /// </para>
    /// </summary>
    public sealed class ClientTickSync
    {
        /// <summary>The floor of the target margin, ticks.</summary>
        public const double BaseMargin = 1.5;

        /// <summary>The farthest the rate drifts from the server's, each way — 8 %.</summary>
        public const double MaxAdjust = 0.08;

        /// <summary>
        /// An error of 2 ticks gives a rate 6 % fast. Errors beyond about 2.67 ticks reach the 8 %
        /// limit.
        /// </summary>
        private const double Gain = 0.03;

        /// <summary>A margin this far off is a jump, not drift — the clock resets.</summary>
        public const double JumpBeyond = 8;

        /// <summary>After a jump, the rate stays nominal for this long, in the units of the time
        /// passed in, while the margin measured from the changed state settles, so one jump raises
        /// no second.</summary>
        private const double JumpCooldown = 1.5;

        /// <summary>The scale the clock runs at while it waits out a jump down.</summary>
        public const double HoldScale = 0.5;

        /// <summary>
        /// The ticks a jump down still owes. While this is positive, a hold is in force and margins
        /// are ignored.
        /// </summary>
        private double _held;
        private double _cooldownUntil = double.NegativeInfinity;

        /// <summary>The server's margin, latest.</summary>
        public double ReportedMargin { get; private set; }

        /// <summary>Jumps, ever — a diagnostic.</summary>
        public int Jumps { get; private set; }

        /// <summary>The ticks still to be waited out after a jump down.</summary>
        public double Holding => _held;

        /// <summary>The clock's target margin, ticks: the base plus the allowance for this
        /// connection's measured jitter.</summary>
        public double TargetMargin { get; private set; } = BaseMargin;

        /// <summary>The rate the clock runs at, as a multiple of the server's.</summary>
        public double Scale { get; private set; } = 1;

        /// <summary>The tick the clock starts at: the snapshot's tick, advanced for the round trip
        /// and the target margin, each rounded up to whole ticks.</summary>
        public long StartTick(long snapshotTick, double rtt, int tickRate)
        {
            // Rounds the round trip up to whole ticks. The 1e-6 stops a product a hair above a
            // whole number from gaining a tick. For rtt 0.1 s at 60 ticks/s, 6.0000001 gives 6,
            // not 7. With a target of 1.5 (rounded to 2), a snapshot at 1000 starts the clock at
            // 1008.
            return snapshotTick + (long)Math.Ceiling(rtt * tickRate - 1e-6) +
                   (long)Math.Ceiling(TargetMargin);
        }

        /// <summary>Adopts a measured jitter, in seconds, as this connection's target margin: the
        /// base plus twice the jitter in ticks, held between the floor and the jump threshold. Only
        /// the target moves; the clock reaches for it through the ordinary rate correction.</summary>
        public void SetJitter(double jitter, int tickRate)
        {
            // At 60 ticks/s, a jitter of 0.02 s gives 1.5 + 2.4 = 3.9 ticks. The cap at JumpBeyond
            // keeps the target itself from ever setting off a jump.
            TargetMargin = Math.Clamp(BaseMargin + 2 * jitter * tickRate, BaseMargin, JumpBeyond);
        }

        /// <summary>Meets a command's margin — the server's measure of how far ahead it arrived.
        /// Returns the ticks to fast-forward at once when the clock has fallen more than
        /// <see cref="JumpBeyond"/> behind its target; zero otherwise, when the rate is adjusted or
        /// a hold is started instead.</summary>
        /// <param name="now">The current time, for the cooldown after a jump.</param>
        public int OnMargin(double margin, double now)
        {
            ReportedMargin = margin;
            var d = TargetMargin - margin;
            // During a hold or the cooldown, incoming margins still describe the clock from before
            // the jump. They are recorded but steer nothing.
            if (_held > 0 || now < _cooldownUntil)
            {
                Scale = _held > 0 ? HoldScale : 1;
                return 0;
            }

            // The clock has fallen behind. A target of 1.5 and a margin of -7 give d = 8.5, so 8
            // ticks are returned: Math.Round rounds half to even.
            if (d > JumpBeyond)
            {
                _cooldownUntil = now + JumpCooldown;
                Scale = 1;
                Jumps++;
                return (int)Math.Round(d);
            }

            // The clock is too far ahead. A margin of 12 against a target of 1.5 gives d = -10.5,
            // and half-to-even rounding holds 10 ticks.
            if (d < -JumpBeyond)
            {
                // Too far ahead: hold the surplus and run slowed until it has been waited out.
                _held = Math.Round(-d);
                Scale = HoldScale;
                Jumps++;
                return 0;
            }

            // The margin's error drives the rate, proportionally, within the allowed band.
            Scale = 1 + Math.Clamp(d * Gain, -MaxAdjust, MaxAdjust);
            return 0;
        }

        /// <summary>The scale for a frame that ran <paramref name="realTicks"/> of real time:
        /// <see cref="Scale"/> normally; while a jump down's surplus is held, half the frame's ticks
        /// are taken off it, so the clock runs at half rate until the held ticks run out, and the
        /// cooldown starts.</summary>
        public double FrameScale(double realTicks, double now)
        {
            // Half of each frame's real ticks is paid off the hold. With 10 held and a frame of 2
            // ticks, the debt is 1 and the scale 0.5. With 0.4 left and a frame of 2, the debt is
            // 0.4 and the scale 0.8.
            if (_held <= 0 || realTicks <= 0) return Scale;
            var debt = Math.Min(_held, realTicks * HoldScale);
            _held -= debt;
            // Absorbs float residue, so a hold cannot linger on a tiny remainder. The cooldown
            // starts only once the hold ends.
            if (_held <= 1e-9)
            {
                _held = 0;
                Scale = 1;
                _cooldownUntil = now + JumpCooldown;
            }
            return 1 - debt / realTicks;
        }
    }
}
