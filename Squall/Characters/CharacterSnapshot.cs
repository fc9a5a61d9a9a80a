using UnityEngine;

namespace Squall.Characters
{
    [System.Serializable]
    public struct CharacterSnapshot
    {
        public long Tick;
        public Vector3 Position;
        public Vector3 Velocity;
        public float Yaw;
        public float Pitch;
        public MoveMode Mode;
        public bool Crouched;
        public bool Sprinting;
        public bool Alive;
        public bool Knocked;
        public UpperBodyAction UpperBody;

        public readonly bool Grounded => Mode is MoveMode.Grounded or MoveMode.Sliding;

        /// <summary>Interpolation blend. Discrete state (mode, stance, upper body) snaps at the midpoint, it does not blend.</summary>
        public static CharacterSnapshot Lerp(in CharacterSnapshot a, in CharacterSnapshot b, float t)
        {
            // Fields that do not blend come from whichever snapshot is nearer: a below 0.5, b from
            // 0.5.
            var s = t < .5f ? a : b;
            s.Position = Vector3.Lerp(a.Position, b.Position, t);
            s.Velocity = Vector3.Lerp(a.Velocity, b.Velocity, t);
            // LerpAngle takes the short way round, so 350° to 10° passes through 0° instead of
            // 180°.
            s.Yaw = Mathf.LerpAngle(a.Yaw, b.Yaw, t);
            s.Pitch = Mathf.Lerp(a.Pitch, b.Pitch, t);
            return s;
        }
    }

    /// <summary>
    /// Fixed-size ring buffer; once full, each push overwrites the oldest entry.
    /// </summary>
    public sealed class SnapshotHistory
    {
        readonly CharacterSnapshot[] _buffer;
        int _count;
        int _head;

        public SnapshotHistory(int capacity = 32)
        {
            _buffer = new CharacterSnapshot[capacity];
        }

        public int Count => _count;

        public void Clear()
        {
            _count = 0;
            _head = 0;
        }

        public void Push(in CharacterSnapshot snapshot)
        {
            // The head moves before the write, so _head always points at the newest entry; the
            // first push fills index 1.
            _head = (_head + 1) % _buffer.Length;
            _buffer[_head] = snapshot;
            _count = Mathf.Min(_count + 1, _buffer.Length);
        }

        /// <summary>Overwrites the newest snapshot, or pushes the first one.</summary>
        public void ReplaceLatest(in CharacterSnapshot snapshot)
        {
            if (_count == 0)
                Push(in snapshot);
            else
                _buffer[_head] = snapshot;
        }

        /// <summary>The state at a tick, blended between the stored ticks around it; clamped to the
        /// oldest and newest, empty when nothing is stored.</summary>
        public CharacterSnapshot Sample(double tick)
        {
            if (_count == 0) return default;
            CharacterSnapshot newer = _buffer[_head];
            if (tick >= newer.Tick) return newer;
            for (int i = 1; i < _count; i++)
            {
                CharacterSnapshot older = _buffer[(_head - i + _buffer.Length) % _buffer.Length];
                // Only reached while newer.Tick > tick, so the span is never zero.
                if (older.Tick <= tick)
                    return CharacterSnapshot.Lerp(older, newer, (float)((tick - older.Tick) / (newer.Tick - older.Tick)));
                newer = older;
            }
            return newer;
        }
    }
}
