/*
 * Runs a timed use of the selected consumable: Fire, held or just pressed, starts one when not
 * building and the item would help the current vitals; from then on each tick checks that the use
 * is still valid, advances Progress and the upper-body pose, and completes it at full progress.
 */
using Squall.Characters;
using Squall.Simulation;
using UnityEngine;

namespace Squall.Items
{
    public sealed partial class ConsumableUser
    {
        /// <summary>
        /// Fire starts a use of the selected consumable when it would help; the use then runs
        /// on its own and ends on damage, a change of hands or building.
        /// </summary>
        void TickActions(SimCharacter character, in TickContext context)
        {
            double now = context.Tick * (double)context.DeltaTime;
            var inventory = _inventory.Inventory;
            if (Using == null)
            {
                var command = character.Command;
                int selected = inventory.Selected;
                if (selected < 0 || character.Building
                    || !(command.IsHeld(CommandButtons.Fire) || command.WasPressed(CommandButtons.Fire))
                    || inventory[selected].Item is not ConsumableDefinition definition || !definition.WouldHelp(character.Vitals))
                {
                    return;
                }
                // The slot and item are remembered so later ticks can tell when the hands change.
                Using = definition;
                _slot = selected;
                _startTime = now;
                _damaged = false;
                Progress = 0f;
                Started?.Invoke(this);
            }

            // Also runs on the starting tick; damage, building, another selection or another item
            // in the slot cancels the use and clears the pose.
            if (_damaged || character.Building || inventory.Selected != _slot || inventory[_slot].Item != Using)
            {
                Cancel();
                character.UpperBody = UpperBodyAction.None;
                return;
            }
            // With a UseTime of 4 started at 10.0, a tick time of 11.0 gives 0.25; the clamp holds
            // overshoot at 1.
            Progress = Mathf.Clamp01((float)((now - _startTime) / Using.UseTime));
            character.UpperBody = Using.IsDrink ? UpperBodyAction.UseDrink : UpperBodyAction.UseHeal;
            if (Progress >= 1f)
            {
                character.UpperBody = UpperBodyAction.None;
                Complete(character, context.Match, inventory);
            }
        }
    }
}
