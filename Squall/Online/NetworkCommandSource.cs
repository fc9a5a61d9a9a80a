using Squall.Simulation;
using UnityEngine;

namespace Squall.Online
{
    /// <summary>
    /// One simulated character's commands, as they arrived over the network.
    /// <para>
    /// The host keeps what it receives in a ring of its own, and predicts what it <i>doesn't</i>
    /// have: a character whose player went quiet keeps doing what it was doing, aim and all — the
    /// same read a bot's repeated last command gives (<see cref="CommandReplay"/>). Button bits are
    /// the exception: a player who stops pressing stops firing, it doesn't fire every tick of a
    /// silence. A gap longer than <see cref="HoldTicks"/> ticks isn't lag — the player left — so
    /// it falls through to the character quiet it really is.
    /// </para>
    /// <para>
    /// A command landing <see cref="Capacity"/> or more ticks early would write over one still
    /// waiting to be simulated — the cap below refuses that rather than stores over the future.
    /// </para>
    /// </summary>
    public sealed class NetworkCommandSource : ICommandSource
    {
        public const int Capacity = 64; // the ring's length, in ticks

        /// <summary>How long a silent player's last command stands before the character stands
        /// down. Generous, for the reason <see cref="OnlineClient.SpectatorArrow"/> gives the view:
        /// one skipped arrival is a missed line, and character quiet on the host is a branch the
        /// controlling peer never took — one visible snap, then agreed again.</summary>
        public const int HoldTicks = 15;

        const float MarginSmoothing = 0.1f; // the weight a new measure gets against the running one

        CharacterCommand _last;
        int _missingInARow;
        CharacterCommand _carry;
        bool _hasCarry;
        bool _hasMargin; // the smoothed measure exists once, and from then it only moves on data

        /// <summary>
        /// Slot is tick % Capacity, so tick 70 and tick 6 share slot 6. _ticks records which tick a
        /// slot currently holds, and -1 means it holds none.
        /// </summary>
        readonly CharacterCommand[] _commands = new CharacterCommand[Capacity];
        readonly long[] _ticks = new long[Capacity];
        long _lastTick = -1;
        long _applied = -1;
        long _carriedUpTo = -1;

        /// <summary>The newest tick with a command actually received in it — -1 until one comes.
        /// A spectator's interpolation anchors its clock here; the hold below is the host's own
        /// prediction, and a spectator estimating <i>that</i> would fall behind every hold.</summary>
        public long NewestTick { get; private set; } = -1;

        public NetworkCommandSource()
        {
            // Zero is a real tick, so empty slots must start at -1. Otherwise tick 0 would look
            // already stored.
            for (int i = 0; i < Capacity; i++)
                _ticks[i] = -1;
        }

        /// <summary>What the character does when it has heard nothing recently.
        /// <see cref="SquallGame.Advance"/> leaves a bot's slot untouched on purpose (its
        /// controller sits in the character) and zeroes a person's; a simulated character has no
        /// controller of its own for either to write into, so it stands down to its own read of
        /// nobody home — the default is the quiet character's, nothing held, nothing
        /// aimed.</summary>
        public ICommandSource Quiet { get; set; }

        /// <summary>Received-at time (<see cref="OnlineTransport.LocalClock"/>) of
        /// <see cref="NewestTick"/>'s command — what a spectator's tick-progress estimate hangs off.
        /// Zero until <see cref="NewestTick"/> arrives.</summary>
        public double NewestArrivedAt { get; private set; }

        /// <summary>The measured distance, in ticks, of the newest command past the tick the
        /// simulation was about to run. A spectator's decay clock reads this instead of
        /// substituting a constant. Smoothed: one late arrival would otherwise move it on its own;
        /// the first measure is taken as it is.</summary>
        public float Margin { get; private set; }

        /// <summary>Ticks simulated with no command of their own — carried forward from the last
        /// one, or the quiet read. With <see cref="Applied"/>, every tick simulated.</summary>
        public int Missing { get; private set; }

        /// <summary>Ticks simulated through <see cref="FillCommand"/> on a command that actually
        /// arrived for them.</summary>
        public int Applied { get; private set; }

        /// <summary>Record <paramref name="count"/> newest-first ticks ending at
        /// <paramref name="newestTick"/>. An arrival further ahead of <paramref name="nextTick"/>
        /// than the ring holds is refused outright — storing it would write over a tick still to
        /// be simulated — and only its distance is measured. Ticks already simulated carry their
        /// one-shot inputs forward (<see cref="CarryLate"/>).</summary>
        public void Receive(long newestTick, CharacterCommand[] commands, int count, long nextTick, double now)
        {
            // With nextTick 100, the newest tick accepted is 163. Tick 164 would take slot 36, the
            // same as the unsimulated tick 100.
            if (newestTick > nextTick + Capacity - 1)
            {
                Margin = newestTick - nextTick;
                _hasMargin = true;
                return;
            }
            if (newestTick > NewestTick)
            {
                NewestTick = newestTick;
                NewestArrivedAt = now;
                float margin = newestTick - nextTick;
                // The first measure is taken as is. After that, a new measure of 10 against a
                // running 4 moves the running value to 4.6.
                Margin = _hasMargin ? Margin + (margin - Margin) * MarginSmoothing : margin;
                _hasMargin = true;
            }
            for (int i = count - 1; i >= 0; i--) // oldest first, so the slot's last write is the newest
            {
                long t = newestTick - i;
                // Newest-first windows near the start can reach back before tick 0; those entries
                // are skipped.
                if (t < 0)
                    continue;
                // The tick has already been simulated, so only its one-shot inputs can still
                // count.
                if (t <= _applied)
                    CarryLate(t, commands[i]);
                else
                {
                    int slot = (int)(t % Capacity);
                    if (_ticks[slot] != t) // a repeat of a tick already stored — keep the first
                    {
                        _ticks[slot] = t;
                        _commands[slot] = commands[i];
                    }
                }
            }
        }

        /// <summary>Carry a late arrival's one-shot inputs — buttons pressed, slot and piece
        /// picks, swaps and drops — forward to the next simulated tick, never its move or aim.
        /// A re-sent command for a tick already applied would otherwise be lost, and a click
        /// with it.</summary>
        void CarryLate(long tick, in CharacterCommand late)
        {
            if (tick <= _carriedUpTo) // already carried this window; the stale move wins nothing
                return;
            int slot = (int)(tick % Capacity);
            // _ticks holds a tick at least this new, which means it was either received properly
            // or overwritten by a later one.
            if (_ticks[slot] >= tick) // the tick already has its own command — a copy of it, or one
                return; // pressed by more recently: never carried forward, over either
            // Late ticks arrive oldest first, so this window keeps only the first late tick per
            // applied stretch; later ones at or below _carriedUpTo return.
            _carriedUpTo = tick;
            _hasCarry = true;
            _carry.Pressed |= late.Pressed;
            if (late.SelectSlot != 0)
                _carry.SelectSlot = late.SelectSlot;
            // Cycle steps add up, while the other picks take the latest non-zero value.
            _carry.CycleSlot += late.CycleSlot;
            if (late.SelectPiece != 0)
                _carry.SelectPiece = late.SelectPiece;
            if (late.SwapSlotA != 0)
            {
                _carry.SwapSlotA = late.SwapSlotA;
                _carry.SwapSlotB = late.SwapSlotB;
            }
            if (late.DropSlot != 0)
                _carry.DropSlot = late.DropSlot;
        }

        /// <summary>The character's command for <paramref name="tick"/>: what arrived, carried
        /// forward (held sustained, no aim change, buttons released) while its player is quiet.</summary>
        public void FillCommand(long tick, ref CharacterCommand command)
        {
            int slot = (int)(tick % Capacity);
            if (_ticks[slot] == tick)
            {
                command = _commands[slot];
                _last = command;
                _lastTick = tick;
                _missingInARow = 0;
                Applied++;
            }
            else
            {
                command = _last;
                // The view tick ages with the ticks carried — not stuck at the last arrival for
                // the whole hold
                if (command.ViewTick > 0 && _lastTick >= 0)
                    command.ViewTick += tick - _lastTick;
                command.Pressed = 0; // held still fires; a released key does not repeat itself
                command.SelectSlot = command.CycleSlot = command.SelectPiece = 0; // a keypress does not repeat itself
                command.SwapSlotA = command.SwapSlotB = 0; // nor does putting a toy away
                command.DropSlot = 0;
                // _lastTick < 0 means no command has ever been applied, so the quiet read is used
                // from the very first tick.
                if (++_missingInARow > HoldTicks || _lastTick < 0) // gone quiet, or never said a word
                {
                    command.Move = default; // standing still — without this a held direction
                    command.Held = 0; // reads as "no new arrows": the character keeps running
                    Quiet?.FillCommand(tick, ref command); // overrides Held with its own read of nobody home
                }
                Missing++;
            }
            // Carried inputs go into whichever command is used, whether it arrived or was
            // predicted. They fill only fields the command left at zero, except Pressed and
            // CycleSlot, which combine.
            if (_hasCarry)
            {
                command.Pressed |= _carry.Pressed;
                if (command.SelectSlot == 0)
                    command.SelectSlot = _carry.SelectSlot;
                command.CycleSlot += _carry.CycleSlot;
                if (command.SelectPiece == 0)
                    command.SelectPiece = _carry.SelectPiece;
                if (command.SwapSlotA == 0) // a carried drag whose real moment was missed still counts
                {
                    command.SwapSlotA = _carry.SwapSlotA;
                    command.SwapSlotB = _carry.SwapSlotB;
                }
                if (command.DropSlot == 0)
                    command.DropSlot = _carry.DropSlot;
                _carry = default;
                _hasCarry = false;
            }
            // Ticks at or below this value count as simulated in Receive and go to CarryLate.
            _applied = tick;
        }
    }
}
