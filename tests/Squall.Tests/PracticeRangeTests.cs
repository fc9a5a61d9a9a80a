/*
 * Checks the practice range: holding E for two frames starts a shotgun duel and arms the player's
 * first slot. The duel ends with the bot as winner, and after the player respawns with an empty
 * inventory the shotgun returns only because the next duel has started.
 */
using Squall.Characters;
using Squall.UI;
using UnityEngine.InputSystem;
using Xunit;

namespace Squall.Tests
{
    public class PracticeRangeTests
    {
        [Fact]
        public void AWeaponButtonStartsADuelAndTheNextFollowsItsEnd()
        {
            Game.Start(GameScenes.Practice);
            var arena = Game.Find<BotDuelArena>();
            var inventory = arena.Player.GetComponent<CharacterInventory>().Inventory;
            Game.Run(5);
            Keyboard.current[Key.E].Press();
            Game.Run(2);
            Keyboard.current[Key.E].Release();

            Assert.True(arena.Active);
            Assert.Same(DefaultAssets.Shotgun, arena.Weapon);
            Assert.Same(DefaultAssets.Shotgun, inventory[0].Item);
            // Runs frames of a sixth of a second, waiting up to 300 of them for the first result.
            Assert.True(Game.RunUntil(() => arena.Results.Count > 0, 300, 1f / 6f));
            Assert.Contains("bot won", arena.Results[0]);
            // A respawn empties the inventory: the weapon is back only if the next duel started.
            Assert.True(Game.RunUntil(() => arena.Player.IsAlive && inventory[0].Item == DefaultAssets.Shotgun, 60, 1f / 6f));
        }
    }
}
