using System.Linq;
using Squall.Items;
using Squall.Simulation;
using Squall.UI;
using Squall.Weapons;
using UnityEngine;
using Xunit;

namespace Squall.Tests
{
    public class InventoryTests
    {
        [Fact]
        public void SlotsAreSelectedSwappedAndDroppedAndThePickaxeKeyToggles()
        {
            var match = World.Match();
            var character = World.Body("A", Vector3.zero);
            var pocket = character.Pocket();
            pocket.Add(new ItemStack(DefaultAssets.Rifle, null), false, out _);
            pocket.Add(new ItemStack(DefaultAssets.Shotgun, null), false, out _);
            var weapons = character.GetComponent<CharacterWeapons>();
            var orders = World.Orders(character);

            orders.Next.SelectSlot = 2;
            match.Run(1);
            Assert.Equal(DefaultAssets.Shotgun, weapons.HeldItem);
            orders.Next.SelectSlot = CharacterCommand.SelectPickaxe;
            match.Run(1);
            Assert.Equal(DefaultAssets.Pickaxe, weapons.HeldItem);
            orders.Next.SelectSlot = CharacterCommand.SelectPickaxe;
            match.Run(1);
            Assert.Equal(DefaultAssets.Shotgun, weapons.HeldItem);

            orders.Next.SwapSlotA = 1;
            orders.Next.SwapSlotB = 2;
            match.Run(1);
            Assert.Equal((DefaultAssets.Shotgun, 0), (pocket[0].Item, pocket.Selected));
            orders.Next.DropSlot = 1;
            match.Run(1);
            Assert.True(pocket[0].IsEmpty);
            Assert.Equal(DefaultAssets.Shotgun, match.Entities.OfType<WorldPickup>().Single().Stack.Item);
        }

        [Fact]
        public void InteractPicksAnItemUpAndHoldingItOpensAChest()
        {
            var match = World.Match();
            var character = World.Body("A", Vector3.zero);
            var pickup = LootSystem.For(match).Spawn(new ItemStack(DefaultAssets.Rifle, null), new Vector3(0f, 0f, 1.5f));
            var orders = World.Orders(character);
            orders.Next.Pressed = CommandButtons.Interact;
            match.Run(1);
            Assert.Equal(DefaultAssets.Rifle, character.Pocket()[0].Item);
            Assert.False(pickup.IsAvailable);

            var chest = World.Chest(new Vector3(0f, 0f, -2f));
            orders.Next.Held = CommandButtons.Interact;
            match.Run(10);
            Assert.False(chest.IsOpen);
            match.Run(10);
            Assert.True(chest.IsOpen);
            Assert.Contains(match.Entities, e => e is WorldPickup p && p.Stack.Item is WeaponDefinition);
        }

        [Fact]
        public void AMedkitInHandHealsOnceUsedToTheEndAndNotAtFullHealth()
        {
            var match = World.Match();
            var character = World.Body("A", Vector3.zero);
            character.Pocket().Add(new ItemStack(DefaultAssets.Medkit, null, 2), false, out _);
            var vitals = character.Vitals;
            vitals.Health = 40;
            character.Vitals = vitals;
            var user = character.GetComponent<ConsumableUser>();
            var orders = World.Orders(character);
            orders.Next.Pressed = CommandButtons.Fire;
            match.Run(60);
            Assert.Equal(DefaultAssets.Medkit, user.Using);
            Assert.Equal(40, character.Vitals.Health);
            match.Run(32);
            Assert.Equal((100, 1), (character.Vitals.Health, character.Pocket()[0].Count));

            orders.Next.Pressed = CommandButtons.Fire;
            match.Run(1);
            Assert.Null(user.Using);
        }
    }
}
