using Squall.Simulation;

namespace Squall.Characters
{
    public sealed partial class CharacterInventory
    {
        /// <summary>Applies the command's slot edges: 1-based slots, 0 none, 6 the pickaxe.</summary>
        private void TickActions(SimCharacter character, in TickContext context)
        {
            CharacterCommand command = character.Command;
            if (command.SwapSlotA > 0 && command.SwapSlotB > 0)
                Inventory.Swap(command.SwapSlotA - 1, command.SwapSlotB - 1);
            if (command.SelectSlot == CharacterCommand.SelectPickaxe)
            {
                // The pickaxe key toggles: pressed again, it goes back to the slot it left.
                if (Inventory.Selected == Inventory.PickaxeSlot)
                    Inventory.Select(_slotBeforePickaxe);
                else
                {
                    _slotBeforePickaxe = Inventory.Selected;
                    Inventory.Select(Inventory.PickaxeSlot);
                }
            }
            else if (command.SelectSlot > 0)
                Inventory.Select(command.SelectSlot - 1);
            Inventory.Cycle(command.CycleSlot);
        }
    }
}
