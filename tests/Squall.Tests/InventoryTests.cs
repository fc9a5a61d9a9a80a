/*
 * Drives a character's inventory with scripted Orders and checks what it holds, what lands in the
 * world, chest opening and medkit use. Each test builds a match and a body with the World helpers,
 * then sets fields on orders.Next and ticks with Run. Orders clears the one-shot fields after one
 * tick, while Held and Move keep going out until changed.
 */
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
            character.Give(DefaultAssets.Rifle);
            character.Give(DefaultAssets.Shotgun);
            var weapons = character.GetComponent<CharacterWeapons>();
            var orders = World.Orders(character);

            // Slot numbers in commands count from 1: slot 2 is the Shotgun given second, while
            // pocket[0] is slot 1.
            orders.Next.SelectSlot = 2;
            match.Run(1);
            Assert.Equal(DefaultAssets.Shotgun, weapons.HeldItem);
            // The pickaxe key toggles. The first press holds the pickaxe and the second goes back
            // to the Shotgun held before it.
            orders.Next.SelectSlot = CharacterCommand.SelectPickaxe;
            match.Run(1);
            Assert.Equal(DefaultAssets.Pickaxe, weapons.HeldItem);
            orders.Next.SelectSlot = CharacterCommand.SelectPickaxe;
            match.Run(1);
            Assert.Equal(DefaultAssets.Shotgun, weapons.HeldItem);

            // After swapping slots 1 and 2 the Shotgun sits at pocket[0], and Selected has
            // followed it to 0.
            orders.Next.SwapSlotA = 1;
            orders.Next.SwapSlotB = 2;
            match.Run(1);
            Assert.Equal((DefaultAssets.Shotgun, 0), (pocket[0].Item, pocket.Selected));
            // Dropping slot 1 empties pocket[0] and leaves exactly one WorldPickup in the match
            // carrying the Shotgun.
            orders.Next.DropSlot = 1;
            match.Run(1);
            Assert.True(pocket[0].IsEmpty);
            Assert.Equal(DefaultAssets.Shotgun, match.Entities.OfType<WorldPickup>().Single().Stack.Item);
        }

        [Fact]
        public void AmmoUnderfootIsTakenInteractPicksAnItemUpAndHoldingItOpensAChest()
        {
            var match = World.Match();
            var character = World.Body("A", Vector3.zero);
            var loot = LootSystem.For(match);
            loot.Spawn(new ItemStack(DefaultAssets.Ammo[1], null, 30), Vector3.zero);
            var pickup = loot.Spawn(new ItemStack(DefaultAssets.Rifle, null), Vector3.forward * 1.5f);
            var orders = World.Orders(character);
            // One tick with no button takes the 30 Medium rounds underfoot, but the rifle 1.5
            // units ahead stays available. Items need an Interact press where ammo does not.
            match.Run(1);
            Assert.Equal((30, true), (character.Pocket().Ammo(AmmoType.Medium), pickup.IsAvailable));
            orders.Next.Pressed = CommandButtons.Interact;
            match.Run(1);
            Assert.Equal(DefaultAssets.Rifle, character.Pocket()[0].Item);

            var chest = World.Chest(Vector3.back * 2f);
            // Held is not cleared by Orders, so Interact stays down for every tick that follows.
            orders.Next.Held = CommandButtons.Interact;
            // The chest is still shut after 10 ticks and open by 20, so opening takes a hold whose
            // length lies between the two.
            match.Run(10);
            Assert.False(chest.IsOpen);
            match.Run(10);
            Assert.True(chest.IsOpen);
            // The opened chest spills at least one weapon pickup, drawn from the tables passed to
            // Configure.
            Assert.Contains(match.Entities, e => e is WorldPickup p && p.Stack.Item is WeaponDefinition);
        }

        [Fact]
        public void AMedkitInHandHealsOnceUsedToTheEndAndNotAtFullHealth()
        {
            var match = World.Match();
            var character = World.Body("A", Vector3.zero);
            character.Give(DefaultAssets.Medkit, 2);
            // The self-hit of 60 leaves health at 40, with no shield in the way.
            World.Hit(character, character, 60);
            var user = character.GetComponent<ConsumableUser>();
            var orders = World.Orders(character);
            // A single Fire press starts the medkit. After 60 ticks it is still in use and health
            // is still 40, so the heal comes only at the end.
            orders.Next.Pressed = CommandButtons.Fire;
            match.Run(60);
            Assert.Equal(DefaultAssets.Medkit, user.Using);
            Assert.Equal(40, character.Vitals.Health);
            // By 32 ticks later the heal has landed at 100 and one of the two medkits is spent.
            match.Run(32);
            Assert.Equal((100, 1), (character.Vitals.Health, character.Pocket()[0].Count));

            // At full health a new Fire press starts no use at all.
            orders.Next.Pressed = CommandButtons.Fire;
            match.Run(1);
            Assert.Null(user.Using);
        }
    }
}
