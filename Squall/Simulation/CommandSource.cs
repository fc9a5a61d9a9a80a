/*
 * Defines the button bit flags packed into a character command, and the interface that fills a
 * command for a given tick.
 */
using System;

namespace Squall.Simulation
{
    /// <summary>
    /// Each button owns one bit, so several combine at once; Jump | Sprint is 1 + 4 = 5.
    /// </summary>
    [Flags]
    public enum CommandButtons : uint
    {
        None        = 0,
        Jump        = 1 << 0,
        Crouch      = 1 << 1,
        Sprint      = 1 << 2,
        Fire        = 1 << 3,
        Aim         = 1 << 4,
        Reload      = 1 << 5,
        Interact    = 1 << 6,
        Pickaxe     = 1 << 7,
        BuildMode   = 1 << 8,
        BuildRotate = 1 << 9
    }

    public interface ICommandSource
    {
        void FillCommand(long tick, ref CharacterCommand command);
    }
}
