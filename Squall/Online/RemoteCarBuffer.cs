using System;
using System.Collections.Generic;
using UnityEngine;

namespace Squall.Online
{
    /// <summary>
    /// The states of one remote car, by simulation tick, so it can be shown where it was at the
    /// client's clock instead of where it was when the newest state arrived.
    /// <para>
    /// Sampled on the same render clock the characters use (see <see cref="RenderClock"/>), so a
    /// car moves smoothly between whole-tick states.
    /// </para>
    /// </summary>
    public sealed class RemoteCarBuffer
    {
        public const int Capacity = 32;

        // Oldest to newest, at most one state per tick.
        private readonly List<(long Tick, CarState State)> _states = new(Capacity);

        public int Count => _states.Count;
        /// <summary>
        /// -1 when empty.
        /// </summary>
        public long NewestTick => _states.Count > 0 ? _states[^1].Tick : -1;

        public void Add(long tick, in CarState state)
        {
            // Insert in tick order; duplicates and repeats are dropped.
            var i = _states.Count;
            while (i > 0 && _states[i - 1].Tick > tick) i--;
            // Of two states at the same tick, the first to arrive is kept.
            if (i > 0 && _states[i - 1].Tick == tick) return;
            // A state older than everything kept is dropped rather than inserted — inserting it
            // would shift the oldest out and make room for one that is only older.
            if (i == 0 && _states.Count >= Capacity) return;

            _states.Insert(i, (tick, state));
            // Once the buffer is full, a newer state pushes out the oldest.
            if (_states.Count > Capacity) _states.RemoveAt(0);
        }

        /// <summary>
        /// The car at a simulation tick, interpolating between the states either side of it.
        /// Falls back to the nearest state when the buffer does not reach that far, so a stall or a
        /// dropped burst freezes the car rather than inventing motion.
        /// </summary>
        /// <returns>Whether there was any state to sample.</returns>
        public bool TrySample(double tick, out CarState state)
        {
            state = default;
            if (_states.Count == 0) return false;

            // Unlike characters, a car is never extrapolated. It stops at the newest state.
            if (tick >= _states[^1].Tick)
            {
                state = _states[^1].State;
                return true;
            }

            for (var i = _states.Count - 2; i >= 0; i--)
            {
                var (a, from) = _states[i];
                if (a > tick) continue;
                var (b, to) = _states[i + 1];

                // States at 10 and 14 sampled at 11 give t = 0.25. Max guards a zero gap, which
                // unique ticks already rule out.
                var t = Mathf.Clamp01((float)((tick - a) / Math.Max(1L, b - a)));
                // Everything that is not a position, rotation, speed, steer or throttle comes off
                // the newer state unchanged, so the sampled state stays recognisable as a whole one.
                state = to;
                state.Position = Vector3.Lerp(from.Position, to.Position, t);
                state.Rotation = Quaternion.Slerp(from.Rotation, to.Rotation, t);
                state.Speed = Mathf.Lerp(from.Speed, to.Speed, t);
                state.Steer = Mathf.Lerp(from.Steer, to.Steer, t);
                state.Throttle = Mathf.Lerp(from.Throttle, to.Throttle, t);
                return true;
            }

            // The buffer has moved on to states older than this tick. Hold the oldest.
            state = _states[0].State;
            return true;
        }
    }
}
