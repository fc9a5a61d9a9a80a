/*
 * Tests bots at two levels. BotNavigator's steering is checked on a path planted through
 * reflection. In the Island scene, the BotDirector's five bots are checked as they land near its
 * points of interest, loot a chest and fight each other to a death.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Squall.AI;
using Squall.Characters;
using Squall.Core;
using Squall.Input;
using Squall.Simulation;
using Squall.UI;
using UnityEngine;
using Xunit;

namespace Squall.Tests
{
    public class BotTests
    {
        [Fact]
        public void ABotReachesTheFootOfAClimbBeforeHeadingUpIt()
        {
            // The stand-in NavMesh plans no climbs, so the path is laid in by hand: a corner, then a climb.
            var nav = new BotNavigator();
            // _corners and _climbs are parallel lists: the first corner is plain ground and the
            // second, at x 1 and 1.5 up, is marked as a climb.
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            ((List<Vector3>)typeof(BotNavigator).GetField("_corners", Private).GetValue(nav)).AddRange(new[] { new Vector3(0f, 0f, 1f), new Vector3(1f, 1.5f, 1f) });
            ((List<bool>)typeof(BotNavigator).GetField("_climbs", Private).GetValue(nav)).AddRange(new[] { false, true });
            typeof(BotNavigator).GetProperty("HasPath").SetValue(nav, true);
            // The bot stands at z 0.7, 0.3 short of the corner at x 0. A way that points almost
            // straight along +z means it heads for the foot of the climb first, not diagonally
            // toward the climb's top at x 1.
            Vector3 way = nav.Steer(new Vector3(0f, 0f, 0.7f), 0, 0.5f, out _);
            Assert.True(way.z > 0.99f, "cut toward the climb: " + way.x + ", " + way.z);
        }

        [Fact]
        public void TheDirectorSendsTheBotsToItsPlacesAndABotLootsMovesFightsAndDies()
        {
            Game.Start(GameScenes.Island);
            var director = Game.Find<BotDirector>();
            var bots = director.Bots.Select(b => b.Character).ToArray();
            Assert.Equal(5, bots.Length);
            Game.Run(2);
            // The player is moved far off so no bot turns aside to fight it.
            Island.Land(Game.Find<PlayerInputSource>().Character, new Vector3(-1000f, 0f, -1000f)); // out of the way
            var landed = new Dictionary<SimCharacter, Vector3>();
            Assert.True(Game.RunUntil(() =>
            {
                // TryAdd keeps each bot's first grounded position, with height dropped, so later
                // movement does not change where it landed.
                foreach (var b in bots) if (!b.InTheAir) landed.TryAdd(b, b.Position.Flat());
                return landed.Count == bots.Length;
            }, 600, Island.Step));
            // Each landing spot must lie within 40 m of one of the director's points of interest.
            Assert.All(bots, b => Assert.Contains(director.PointsOfInterest, p => Vector3.Distance(p, landed[b]) < 40f));

            // One of them, alone by a chest under the director's full attention, loots it.
            var a = bots.First(c => c.IsStanding);
            director.SetFocus(a);
            Island.Land(a, new Vector3(600f, 0f, 600f));
            a.GetComponent<BotBrain>().Forget(); // as after a respawn: nothing from before the move
            // The chest sits 7 m along +z from where the bot was set down at (600, 0, 600).
            var chest = World.Chest(new Vector3(600f, 0f, 607f));
            // Counters are read before the loot so the checks below only count what this bot does.
            int opened = director.Stats.ContainersOpened, pickups = director.Stats.Pickups;
            Assert.True(Game.RunUntil(() => chest.IsOpen && director.Stats.Pickups > pickups, 120, Island.Step));
            Assert.True(director.Stats.ContainersOpened > opened);
            // z above 603 means the bot walked at least 3 m toward the chest.
            Assert.True(a.Position.z > 603f, "stayed at " + a.Position.z);

            // Another comes, and both armed they fight it out.
            var b = bots.First(c => c != a && c.IsStanding);
            // The second bot is set 25 m off along x from the first one.
            Island.Land(b, a.Position + new Vector3(25f, 0f, 0f), -90f);
            b.GetComponent<BotBrain>().Forget();
            foreach (var bot in new[] { a, b })
            {
                bot.Give(DefaultAssets.Rifle);
                bot.Give(DefaultAssets.Ammo[1], 120);
            }
            int deaths = director.Stats.Deaths, kills = director.Stats.Eliminations, shots = director.Stats.Shots;
            var outs = new List<EliminationEvent>();
            // Only the eliminations of these two are kept, since the other bots may die elsewhere
            // in the match.
            a.Match.Eliminated += e => { if (e.TargetId == a.EntityId || e.TargetId == b.EntityId) outs.Add(e); };
            Assert.True(Game.RunUntil(() => !a.IsAlive || !b.IsAlive, 240, Island.Step));
            var fell = Assert.Single(outs);
            // The instigator must be the other bot of the pair: with ids 3 and 8 and target 3, the
            // sum minus the target gives 8.
            Assert.Equal(a.EntityId + b.EntityId - fell.TargetId, fell.InstigatorId);
            Assert.True(director.Stats.Shots > shots && director.Stats.Deaths > deaths && director.Stats.Eliminations > kills);
        }
    }
}
