/*
 * Produces reproducible pseudo-random numbers from a seed and a stream. A 64-bit linear
 * congruential state advances on each draw, and its old value is scrambled into a 32-bit output by
 * an xor-shift and a rotation whose count comes from the state's top bits. Floats, ranges,
 * chances, disk points and forks are all built on NextUInt, so the same seed, stream and call
 * order always give the same sequence.
 */
using UnityEngine;

namespace Squall.Core
{
    public sealed class DeterministicRandom
    {
        const ulong Multiplier = 6364136223846793005UL;
        const ulong DefaultStream = 15726070495360670683UL;
        ulong _state;
        ulong _increment;

        public DeterministicRandom(ulong seed, ulong stream = DefaultStream)
        {
            Reset(seed, stream);
        }

        public void Reset(ulong seed, ulong stream = DefaultStream)
        {
            // Forcing the low bit to 1 keeps the increment odd, and the shift drops the stream's
            // top bit.
            _increment = (stream << 1) | 1UL;
            _state = 0;
            // The seed is added between two steps, so it reaches the first output only after a
            // multiply-and-add.
            NextUInt();
            _state += seed;
            NextUInt();
        }

        public static ulong Mix(ulong a, ulong b)
        {
            ulong x = a + 0x9E3779B97F4A7C15UL * (b + 1UL);
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            return x ^ (x >> 31);
        }

        public uint NextUInt()
        {
            ulong oldState = _state;
            _state = oldState * Multiplier + _increment;
            uint xorShifted = (uint)(((oldState >> 18) ^ oldState) >> 27);
            int rotation = (int)(oldState >> 59);
            return (xorShifted >> rotation) | (xorShifted << ((-rotation) & 31));
        }

        /// <summary>
        /// The top 24 bits divided by 2^24 give a float in [0, 1) in which every value is exactly
        /// representable.
        /// </summary>
        public float NextFloat() => (NextUInt() >> 8) / 16777216f;

        public float Range(float min, float max) => min + (max - min) * NextFloat();

        public int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            uint range = (uint)(maxExclusive - minInclusive);
            // limit is 2^32 mod range, and redrawing samples below it makes the final modulo
            // unbiased; e.g. range 3 gives 4294967293 % 3 = 1, so only a sample of 0 is redrawn.
            uint limit = (uint)(-(int)range) % range;
            uint sample;
            do { sample = NextUInt(); } while (sample < limit);
            return minInclusive + (int)(sample % range);
        }

        public bool Chance(float probability) => NextFloat() < probability;

        public Vector2 InsideUnitCircle()
        {
            float angle = NextFloat() * Mathf.PI * 2f;
            // The square root spreads points evenly by area instead of crowding the centre.
            float radius = Mathf.Sqrt(NextFloat());
            return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
        }

        /// <summary>
        /// Seeding the child uses two draws, so forking advances this generator by two outputs.
        /// </summary>
        public DeterministicRandom Fork(ulong stream) =>
            new DeterministicRandom(((ulong)NextUInt() << 32) | NextUInt(), stream);
    }
}
