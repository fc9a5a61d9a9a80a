using Squall.AI;
using Squall.Characters;
using Squall.Core;
using Squall.Input;
using Squall.Simulation;
using Squall.UI;
using Squall.World;
using UnityEngine;
using Xunit;

namespace Squall.Tests
{
    public class HudTests
    {
        [Fact]
        public void TheKillFeedTellsThePlayerOfTheirOwnFall()
        {
            Game.Start("Island");
            var player = Game.Find<PlayerInputSource>().Character;
            Game.Run(2);
            player.Match.ApplyDamage(new DamageRequest
            {
                TargetId = player.EntityId, InstigatorId = player.EntityId, Amount = 500, Type = DamageType.Fall,
            });
            Game.Run(1);
            Assert.Contains("You fell to your death", Game.Screen());
        }

        [Fact]
        public void TheMinimapsWayToSafetyStartsWhereTheReplayShowsTheKiller()
        {
            Game.Start("Island");
            var player = Game.Find<PlayerInputSource>().Character;
            var killer = Game.Find<BotBrain>().GetComponent<SimCharacter>();
            Game.Run(15 * 30, 1f / 30f);
            player.Match.ApplyDamage(new DamageRequest
            {
                TargetId = player.EntityId, InstigatorId = killer.EntityId, Amount = 500, Type = DamageType.Bullet,
            });
            Assert.True(Game.RunUntil(() => Game.Screen().Contains("WATCH MY DEATH"), 600), Game.Screen());
            Game.Click("WATCH MY DEATH");
            Game.Run(1);
            // The next circle holds the killer's live body but not where the replay shows it.
            Vector3 shown = ReplayHud.PositionOf(killer), live = killer.Position;
            Game.Find<StormSystem>().ForceCircle(live, Vector3.Distance(shown.Flat(), live.Flat()) * 0.5f);
            Game.Run(1);
            Assert.Contains(Object.FindObjectsByType<RectTransform>(), t => t.name == "WayIn0" && t.gameObject.activeSelf);
        }
    }
}
