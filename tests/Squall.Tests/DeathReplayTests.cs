using System.Collections.Generic;
using System.Linq;
using Squall.AI;
using Squall.Input;
using Squall.Simulation;
using Squall.UI;
using Xunit;

namespace Squall.Tests
{
    public class DeathReplayTests
    {
        [Fact]
        public void WatchingYourDeathReplaysTheRecordedShotsWhileTheMatchWaits()
        {
            Game.Start("Island");
            var player = Game.Find<PlayerInputSource>().Character;
            var killer = Game.Find<BotBrain>().Character;
            var match = player.Match;
            Game.Run(60);
            match.PublishShot(new ShotEvent { ShooterId = killer.EntityId, Hit = ShotHit.Character, TargetId = player.EntityId, FirstPellet = true });
            Game.Run(2);
            match.ApplyDamage(new DamageRequest { TargetId = player.EntityId, InstigatorId = killer.EntityId, Amount = 500, Type = DamageType.Bullet });
            Game.Run(300);
            var shown = new List<ShotEvent>();
            int fired = 0;
            match.ShotShown += shown.Add;
            match.ShotFired += _ => fired++;

            Game.Click("Watch my death");
            var replay = Game.Find<DeathReplay>();
            Assert.True(replay.Playing && match.Paused);
            Assert.Contains("REPLAY", Game.Screen());
            Assert.True(Game.RunUntil(() => !replay.Playing, 600));
            var recorder = Game.Find<ReplayRecorder>();
            long end = recorder.Eliminations.Single(e => e.Event.TargetId == player.EntityId).Tick + (long)(DeathReplay.SecondsAfter * match.Clock.TickRate);
            Assert.Equal(recorder.Shots.Where(s => s.Tick <= end).Select(s => s.Event), shown);
            Assert.Contains(shown, s => s.ShooterId == killer.EntityId);
            Assert.Equal((0, false), (fired, match.Paused));
        }
    }
}
