using Squall.Core;
using UnityEngine;

namespace Squall.Simulation
{
    /// <summary>
    /// Stamped once per fixed tick by Review on the authority, read by everyone downstream
    /// (intent, cosmetics, prediction records). Held is the level state; Pressed is edges
    /// since the last tick, so taps are never lost to the tick rate. Abilities are
    /// manipulator actions and ride Pressed.
    /// </summary>
    public struct CharacterCommand
    {
        /// <summary>
        /// Move is read as-is; nothing in this struct clamps or normalizes it.
        /// </summary>
        public Vector2 Move;
        public float LookYaw;
        public float LookPitch;

        /// <summary>
        /// Test a button with a mask; either field may carry several bits at once.
        /// </summary>
        public CommandButtons Held, Pressed;

        /// <summary>
        /// Where the player is looking from, sampled at the Update that produced this tick.
        /// Aiming from the character's tick-rounded position would make the aim origin a
        /// rewound command field while movement is a timeline, and the intent—and its
        /// records and confirmations—would disagree about where the character is looking
        /// from. Absent, the intent falls back to the body position.
        /// </summary>
        public Vector3 AimOrigin;
        /// <summary>
        /// When false, AimOrigin is ignored whatever it holds.
        /// </summary>
        public bool HasAimOrigin;

        public readonly bool IsHeld(CommandButtons button) => (Held & button) != 0;
        public readonly bool WasPressed(CommandButtons button) => (Pressed & button) != 0;

        /// <summary>
        /// Derived on every read from the stored angles, so the yaw and pitch stay the source of
        /// truth.
        /// </summary>
        public readonly Vector3 LookDirection => MathUtil.Direction(LookYaw, LookPitch);

        /// <summary>
        /// Tick time this command was lifted from, for history-rewinding rules (View reads,
        /// ranged aim). 0 when the command backs no tick [doc/connect.md].
        /// </summary>
        public double ViewTick;

        /// <summary>
        /// Inventory edges for the next tick. Slot selection rides the command stream;
        /// applying it in Update would let a release key press skip past a tick boundary
        /// and throw away a just-fired grenade.
        /// </summary>
        public int SelectSlot;
        /// <summary>
        /// Sign only matters: Inventory.Cycle steps one place per nonzero value, whatever its size.
        /// </summary>
        public int CycleSlot;

        /// <summary>The pickaxe's slot in SelectSlot; 1-5 name wielded slots, 0 none.</summary>
        public const int SelectPickaxe = 6;

        /// <summary>0 none, else the entity id; the authority matches it against reach.</summary>
        public int InteractTarget;

        /// <summary>0 none, else the BuildPieceKind to build.</summary>
        public int SelectPiece;

        /// <summary>1-based slots to swap; 0 when none.</summary>
        public int SwapSlotA, SwapSlotB;

        /// <summary>Slot edge: drop this 1-based slot; 0 none.</summary>
        public int DropSlot;
    }
}
