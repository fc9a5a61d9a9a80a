/*
 * Per-match time of day and weather: a deterministic draw from the match seed, text parsing, the
 * sight and hearing multipliers they imply, and a HUD-style label. Sight factors multiply, so Dusk
 * with Fog gives 0.85 × 0.5 = 0.425. Equality and hashing use only the two fields, and MatchStart
 * bundles a seed with its chosen conditions.
 */
using System;
using Squall.Core;

namespace Squall.Simulation
{
    public readonly struct MatchConditions : IEquatable<MatchConditions>
    {
        public readonly TimeOfDay Time;
        public readonly Weather Weather;

        // Own draw stream, so other draws from the same seed stay independent.
        private const ulong Stream = 24746150599661328UL;

        public MatchConditions(TimeOfDay time, Weather weather)
        {
            Time = time;
            Weather = weather;
        }

        public static MatchConditions Clear => new(TimeOfDay.Day, Weather.Clear);

        public static MatchConditions Draw(int seed)
        {
            // A given seed always yields the same conditions, because the generator is seeded with
            // it on a fixed stream.
            DeterministicRandom random = new((uint)seed, Stream);
            // Time is drawn before weather; swapping the two draws would change the result for
            // every seed.
            float time = random.NextFloat();
            float weather = random.NextFloat();
            // Each split is half, quarter, quarter: below 0.5 gives Day or Clear, 0.5 up to 0.75
            // gives Dusk or Fog, and the rest gives Night or Rain.
            return new MatchConditions(
                time < 0.50f ? TimeOfDay.Day : time < 0.75f ? TimeOfDay.Dusk : TimeOfDay.Night,
                weather < 0.50f ? Weather.Clear : weather < 0.75f ? Weather.Fog : Weather.Rain);
        }

        /// <summary>Multiplies sight rays (detection, healing LOS).</summary>
        public float SightFactor =>
            (Time == TimeOfDay.Day ? 1f : Time == TimeOfDay.Dusk ? 0.85f : 0.6f)
            * (Weather == Weather.Fog ? 0.5f : Weather == Weather.Rain ? 0.8f : 1f);

        /// <summary>Multiplies sound ranges (gun detection, healing radius).</summary>
        public float HearingFactor => Weather == Weather.Rain ? 0.75f : 1f;

        public string DisplayName
        {
            get
            {
                string time = Time == TimeOfDay.Day ? "DAY"
                    : Time == TimeOfDay.Dusk ? "DUSK" : "NIGHT";
                // Clear weather reads CLEAR DAY by day and, for example, NIGHT · CLEAR SKY
                // otherwise; fog or rain reads, for example, DUSK · FOG.
                return Weather == Weather.Clear
                    ? (Time == TimeOfDay.Day ? "CLEAR DAY" : time + " · CLEAR SKY")
                    : time + (Weather == Weather.Fog ? " · FOG" : " · RAIN");
            }
        }

        /// <summary>Parses e.g. "night,fog", "day-rain"; anything else is Clear.</summary>
        public static bool TryParse(string text, out MatchConditions conditions)
        {
            // Blank text fails; text made only of separators has no tokens and succeeds as Day and
            // Clear.
            conditions = Clear;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            TimeOfDay time = TimeOfDay.Day;
            Weather weather = Weather.Clear;
            foreach (string part in text.Split(new[] { ',', '-', ' ', '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Tokens match enum names regardless of case, and a later token overrides an
                // earlier one of the same kind, so day,night gives Night. Enum.TryParse also
                // accepts numeric strings, so a number token always lands in TimeOfDay. An unknown
                // token fails at once and leaves conditions at Clear.
                if (Enum.TryParse(part, true, out TimeOfDay t))
                    time = t;
                else if (Enum.TryParse(part, true, out Weather w))
                    weather = w;
                else
                    return false;
            }
            conditions = new(time, weather);
            return true;
        }

        public bool Equals(MatchConditions other) => Time == other.Time && Weather == other.Weather;

        public override bool Equals(object obj) => obj is MatchConditions other && Equals(other);

        public override int GetHashCode() => (int)Time * 3 + (int)Weather;

        public override string ToString() => DisplayName;
    }

    public readonly struct MatchStart
    {
        public readonly int Seed;
        public readonly MatchConditions Conditions;

        public MatchStart(int seed, MatchConditions conditions)
        {
            Seed = seed;
            Conditions = conditions;
        }
    }
}
