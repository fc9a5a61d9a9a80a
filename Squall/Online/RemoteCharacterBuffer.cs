using System.Collections.Generic;
using Squall.Characters;
using UnityEngine;

namespace Squall.Online
{
    /// <summary>
    /// The states of one remote character, by simulation tick, so it can be shown where it was at
    /// the client's clock instead of where it was when the newest state arrived.
    /// </summary>
    public sealed class RemoteCharacterBuffer
    {
        public const int Capacity = 32;

        /// <summary>How many ticks past the newest state the character is continued for: beyond
        /// this it is not moved any further.</summary>
        public const double MaxExtrapolation = 3;

        private readonly List<CharacterSnapshot> _states = new(Capacity);

        // The first tick a state may carry. A state stamped before it is dropped.
        private long _from = long.MinValue;

        public int Count => _states.Count;
        public CharacterSnapshot Newest => _states.Count > 0 ? _states[^1] : default;

        /// <summary>Forgets everything, so the buffer serves only states from this tick on.</summary>
        public void Clear(long from)
        {
            _states.Clear();
            _from = from;
        }

        public void Add(in CharacterSnapshot state)
        {
            // Rejects states stamped before the tick given to Clear. Until the first Clear, every
            // tick is accepted.
            if (state.Tick < _from) return;

            // Insert in tick order; duplicates and repeats are dropped.
            var i = _states.Count;
            while (i > 0 && _states[i - 1].Tick > state.Tick) i--;
            // Of two states at the same tick, the first to arrive is kept.
            if (i > 0 && _states[i - 1].Tick == state.Tick) return;
            // A state older than everything kept is dropped rather than inserted — inserting it
            // would shift the oldest out and make room for one that is only older.
            if (i == 0 && _states.Count >= Capacity) return;

            _states.Insert(i, state);
            // Once the buffer is full, a newer state pushes out the oldest. The buffer never holds
            // more than Capacity states.
            if (_states.Count > Capacity) _states.RemoveAt(0);
        }

        /// <summary>
        /// Samples the character at a simulation tick, interpolating between the bracketing states.
        /// <para>
        /// When the tick is past the newest state, a living character is continued along the newest
        /// state's velocity for at most <see cref="MaxExtrapolation"/> ticks. When it is before the
        /// oldest state, the oldest is held.
        /// </para>
        /// </summary>
        /// <returns>Whether there was any state to sample.</returns>
        public bool TrySample(double tick, float tickDelta, out CharacterSnapshot state)
        {
            state = default;
            if (_states.Count == 0) return false;

            var newest = _states[^1];
            if (tick >= newest.Tick)
            {
                state = newest;

                // Only a living character is continued, and only for a bounded number of ticks.
                var extrapolation = System.Math.Min(tick - newest.Tick, MaxExtrapolation);
                if (newest.Alive && extrapolation > 0)
                {
                    state.Position += newest.Velocity *
                                      (float)(extrapolation * tickDelta);
                }

                return true;
            }

            // This point is reached only when tick is below the newest tick. The first pair,
            // walking back from the newest, whose older state is at or before tick brackets it.
            for (var i = _states.Count - 2; i >= 0; i--)
            {
                var a = _states[i];
                var b = _states[i + 1];
                if (a.Tick > tick) continue;

                // Ticks are unique, so the gap is at least 1, and Max also keeps it from being
                // zero. States at 10 and 14 sampled at 11 give t = 0.25.
                var t = (float)((tick - a.Tick) / System.Math.Max(1L, b.Tick - a.Tick));
                state = CharacterSnapshot.Lerp(in a, in b, Mathf.Clamp01(t));
                return true;
            }

            // The buffer has moved on to states older than this tick. Hold the oldest.
            state = _states[0];
            return true;
        }
    }
}
