using System.Linq;
using Squall.Net;
using Squall.Online;
using Squall.Simulation;
using Squall.UI;
using Squall.AI;
using Xunit;
using Xunit.Abstractions;

namespace Squall.Tests
{
    public class ZzScratchArena2
    {
        private readonly ITestOutputHelper _out;
        public ZzScratchArena2(ITestOutputHelper o) { _out = o; }

        [Fact]
        public void Fall()
        {
            for (int run = 0; run < 40; run++)
            {
                Game.Start(GameScenes.MainMenu);
                ArenaFlow.Chosen = new MatchRules(GameMode.Arena, 1, respawns: true, killsToWin: 5);
                GameScenes.Load(GameScenes.Arena);
                Game.Run(1);
                var flow = Game.Find<ArenaFlow>();
                var match = Game.Find<MatchSimulation>();
                Squall.Characters.SimCharacter bot = null;
                UnityEngine.Vector3 last = default; string lastGoal = "";
                bool fell = Game.RunUntil(() => {
                    if (flow.IsOver) return true;
                    bot ??= flow.Combatants.FirstOrDefault(c => c != flow.Player);
                    if (bot == null) return false;
                    if (bot.Position.y < -3f) return true;
                    last = bot.Position; lastGoal = bot.GetComponent<BotBrain>().Goal + " " + bot.Motor.Mode; return false; }, 2400, 1f / 6f);
                if (bot != null && bot.Position.y < -3f)
                    _out.WriteLine($"run {run} tick {match.Clock.Tick} fell from {last.x:0.00},{last.y:0.00},{last.z:0.00} {lastGoal} now {bot.Position.x:0.00},{bot.Position.y:0.00},{bot.Position.z:0.00} {bot.Motor.Mode}");
            }
        }
    }
}
