/*
 * Checks an arena match with respawns from start to end. RespawnMatch opens the main menu, sets
 * the static ArenaFlow.Chosen rules and then loads the arena, so the scene's flow runs with those
 * rules. Each test then drives frames through Game and reads the result from the flow and from the
 * visible labels.
 */
using System.Linq;
using Squall.Characters;
using Squall.Net;
using Squall.Online;
using Squall.UI;
using Squall.Weapons;
using Xunit;

namespace Squall.Tests
{
    public class ArenaTests
    {
        [Fact]
        public void ARespawnMatchIsFoughtToTheKillTarget()
        {
            var flow = RespawnMatch();
            int back = 0;
            flow.FighterBack += _ => back++;

            // At most 2400 frames of a sixth of a second each, so the match gets up to 400
            // simulated seconds to reach its kill target.
            Assert.True(Game.RunUntil(() => flow.IsOver, 2400, 1f / 6f));
            // Three a side gives six combatants.
            Assert.Equal(6, flow.Combatants.Count);
            Assert.Equal(1, flow.Round);
            // The winner's score equals killsToWin, which is 5.
            Assert.Equal(5, flow.ScoreOf(flow.MatchWinner));
            Assert.True(back > 0);
            Assert.Contains(flow.Won(flow.Player) ? "VICTORY" : "DEFEAT", Game.Screen());
            Assert.Contains("wins 5 kills", Game.Screen());
            Assert.Contains("SCOREBOARD", Game.Screen());
        }

        [Fact]
        public void EveryFighterStartsTheRoundAndEveryRespawnWithAPistol()
        {
            var flow = RespawnMatch();
            Assert.True(Game.RunUntil(() => flow.Round == 1, 60));
            Game.Run(1);
            // The bot taken is the last combatant in the flow's list.
            SimCharacter player = flow.Player, bot = flow.Combatants.Last();
            Assert.All(new[] { player, bot }, f => Assert.Equal(DefaultAssets.Pistol, f.GetComponent<CharacterWeapons>().HeldItem));

            // World.Hit takes the target first and the one who hits second, so 500 each way kills
            // both fighters.
            World.Hit(player, bot, 500);
            World.Hit(bot, player, 500);
            // Waits up to 600 frames until both have respawned; the frame after that, their held
            // weapon is checked again.
            Assert.True(Game.RunUntil(() => player.IsAlive && bot.IsAlive, 600));
            Game.Run(1);
            Assert.All(new[] { player, bot }, f => Assert.Equal(DefaultAssets.Pistol, f.GetComponent<CharacterWeapons>().HeldItem));
        }

        /// <summary>An arena of respawns to 5 kills, three a side, loaded from the main menu.</summary>
        private static ArenaFlow RespawnMatch()
        {
            Game.Start(GameScenes.MainMenu);
            // Set after the main menu starts and before the arena loads.
            ArenaFlow.Chosen = new MatchRules(GameMode.Arena, 3, respawns: true, killsToWin: 5);
            GameScenes.Load(GameScenes.Arena);
            Game.Run(1);
            return Game.Find<ArenaFlow>();
        }
    }
}
