using Squall.Net;
using Squall.Online;
using Squall.UI;
using Xunit;

namespace Squall.Tests
{
    public class ArenaTests
    {
        [Fact]
        public void ARespawnDuelIsFoughtToTheKillTarget()
        {
            Game.Start(GameScenes.MainMenu);
            ArenaFlow.Chosen = new MatchRules(GameMode.Arena, 1, respawns: true, killsToWin: 5);
            GameScenes.Load(GameScenes.Arena);
            Game.Run(1);
            var flow = Game.Find<ArenaFlow>();
            int back = 0;
            flow.FighterBack += _ => back++;

            Assert.True(Game.RunUntil(() => flow.IsOver, 2400, 1f / 6f));
            Assert.Equal(1, flow.Round);
            Assert.Equal(2, flow.MatchWinner);
            Assert.Equal(5, flow.ScoreOf(2));
            Assert.Equal(5, flow.TallyOf(flow.Player.EntityId).Deaths);
            Assert.True(back >= 4);
            Assert.Contains("DEFEAT", Game.Screen());
            Assert.Contains("SCOREBOARD", Game.Screen());
        }
    }
}
