/*
 * Tracks character records by snapshot sequence on both ends of a link, so that each side can name
 * a baseline record the other still holds. On the sending side, Begin issues a sequence and Add
 * stores the records sent under it. Acknowledge then takes the peer's newest sequence and 32-bit
 * mask and promotes those records into a per-NetId table, which TryBaseline reads. On the
 * receiving side, Begin admits a sequence and Add stores its records. Complete then folds the
 * sequence into Newest and Mask, using the bit layout that Acknowledge reads.
 */
using System;
using Squall.Characters;

namespace Squall.Online
{
    public struct CharacterWire
    {
        public int NetId;
        public byte Flags;
        public byte Modes;
        public int X, Y, Z;
        public int VelocityX, VelocityY, VelocityZ;
        public ushort Yaw, Pitch;
        public int HeldItem;
        public byte HeldRarity;
    }

    public struct CharacterState
    {
        public int NetId;
        public CharacterSnapshot Snapshot;
        public int HeldItem;
        public Squall.Simulation.Rarity HeldRarity;
    }

    public sealed class SentSnapshots
    {
        public const int Window = 64;
        /// <summary>
        /// These three arrays are rings indexed by sequence % Window, and _sequences tells which
        /// sequence each slot currently holds.
        /// </summary>
        private readonly int[] _sequences = new int[Window];
        private readonly bool[] _acknowledged = new bool[Window];
        private readonly System.Collections.Generic.List<CharacterWire>[] _characters = new System.Collections.Generic.List<CharacterWire>[Window];
        /// <summary>
        /// Holds the newest acknowledged record and its sequence for each NetId; only Take writes
        /// it.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, (int Sequence, CharacterWire Wire)> _known = new System.Collections.Generic.Dictionary<int, (int, CharacterWire)>();
        /// <summary>
        /// Numbering starts at 1, so zero is never issued and zero or below can mean no sequence.
        /// </summary>
        private int _next = 1;

        public int Begin()
        {
            int sequence = _next++;
            int n = sequence % Window;
            _sequences[n] = sequence;
            _acknowledged[n] = false;
            (_characters[n] ?? (_characters[n] = new System.Collections.Generic.List<CharacterWire>())).Clear();
            return sequence;
        }

        public void Add(int sequence, in CharacterWire wire) { _characters[sequence % Window].Add(wire); }

        public bool TryBaseline(int netId, int sequence, out CharacterWire baseline, out int age)
        {
            // An age of 64 or more is refused because the receiver keeps only 64 slots. If a
            // record is known at 100, sending 130 gives age 30, while sending 164 fails.
            if (_known.TryGetValue(netId, out var known) && sequence - known.Sequence < Window)
            {
                baseline = known.Wire; age = sequence - known.Sequence;
                return true;
            }
            baseline = default; age = 0;
            return false;
        }

        public void Acknowledge(int newest, uint mask)
        {
            if (newest <= 0 || newest >= _next) return;
            Take(newest);
            // Bit i stands for newest - 1 - i: newest 50 with mask 0b101 takes 50, 49 and 47.
            for (int i = 0; i < 32; i++)
                if ((mask & (1u << i)) != 0)
                    Take(newest - 1 - i);
        }

        private void Take(int sequence)
        {
            if (sequence <= 0)
                return;
            int n = sequence % Window;
            // Skips a slot that a later sequence has reused, and any repeat acknowledgment.
            if (_sequences[n] != sequence || _acknowledged[n])
                return;
            _acknowledged[n] = true;
            foreach (var wire in _characters[n])
                if (!_known.TryGetValue(wire.NetId, out var old) || old.Sequence < sequence)
                    _known[wire.NetId] = (sequence, wire);
        }
    }

    public sealed class ReceivedSnapshots
    {
        private const int Window = 64;
        private readonly int[] _sequences = new int[Window];
        private readonly bool[] _whole = new bool[Window];
        private readonly System.Collections.Generic.List<CharacterWire>[] _characters = new System.Collections.Generic.List<CharacterWire>[Window];

        public int Newest { get; private set; }
        public uint Mask { get; private set; }

        public bool Begin(int sequence)
        {
            if (sequence <= 0 || sequence <= Newest - Window) return false;
            int n = sequence % Window;
            // Refuses a duplicate, and also a stale sequence whose slot already holds a newer one.
            if (_sequences[n] == sequence || _sequences[n] > sequence) return false;
            _sequences[n] = sequence; _whole[n] = false;
            (_characters[n] ?? (_characters[n] = new System.Collections.Generic.List<CharacterWire>())).Clear();
            return true;
        }

        public bool TryBaseline(int sequence, int age, int netId, out CharacterWire baseline)
        {
            baseline = default;
            int from = sequence - age;
            // Age must be 1 to 63, and the slot must still hold the base sequence and be
            // completed. For example, sequence 130 with age 30 reads slot 36 for sequence 100.
            if (age <= 0 || age >= Window || from <= 0) return false;
            int n = from % Window;
            if (_sequences[n] != from || !_whole[n]) return false;
            foreach (var wire in _characters[n])
                if (wire.NetId == netId) { baseline = wire; return true; }
            return false;
        }

        public void Add(int sequence, in CharacterWire wire) { _characters[sequence % Window].Add(wire); }

        public void Complete(int sequence)
        {
            int n = sequence % Window;
            if (_sequences[n] != sequence) return;
            _whole[n] = true;
            if (sequence > Newest)
            {
                int shift = sequence - Newest;
                // C# masks a uint shift count to five bits, so a gap of 32 or more clears the mask
                // explicitly.
                uint old = shift >= 32 ? 0u : Mask << shift;
                // Records the previous Newest. With Newest 10 and mask 0b1, completing 13 gives
                // shift 3 and mask 0b1000; adding bit 2 makes 0b1100, which marks 10 and 9.
                if (Newest > 0 && shift <= 32) old |= 1u << (shift - 1);
                Mask = old; Newest = sequence;
            }
            else if (sequence < Newest && Newest - sequence <= 32)
                Mask |= 1u << (Newest - sequence - 1);
        }
    }
}
