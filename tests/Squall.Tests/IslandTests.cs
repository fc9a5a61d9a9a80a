/*
 * Plays whole island and menu scenes through Game, stepping frames and reading the screen text.
 * The first test drives the bus, skydive and glider by space-bar taps, then forces a tight final
 * storm around the player, checks the victory screen and follows Play again and Main menu. The
 * others check that a bot team-mate in duos revives a knocked player, and that the online
 * autopilot flies down unhurt and then moves and shoots. Island supplies the frame length used by
 * most runs and Land, which puts a body on the ground by hand.
 */
using System.Collections.Generic;
using System.Linq;
using Squall.Characters;
using Squall.Core;
using Squall.Input;
using Squall.Online;
using Squall.Simulation;
using Squall.UI;
using Squall.World;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Squall.Tests
{
    public class IslandTests
    {
        [Fact]
        public void EveryoneDropsTheClosingStormLeavesThePlayerLastStandingAndTheResultsPlayAgainOrLeave()
        {
            Game.Start(GameScenes.Island);
            var player = Game.Find<PlayerInputSource>().Character;
            var flow = Game.Find<MatchFlow>();
            // Records every pair of combatant and move mode seen at any step, so each combatant
            // can later be required to have passed through Riding, Skydiving and Gliding.
            var seen = new HashSet<(SimCharacter, MoveMode)>();
            var space = Keyboard.current[Key.Space];
            // The mode in which space was last pressed. Together with the check below, each mode
            // gets at most one press.
            var pressedIn = MoveMode.Grounded;
            // The player jumps by the space bar over the inland and opens the glider low: one press each.
            bool Landed()
            {
                // Releasing at the start of each step makes a press from the step before a single
                // tap.
                space.Release();
                foreach (var c in flow.Combatants) seen.Add((c, c.Motor.Mode));
                var motor = player.Motor;
                // Space goes down to leave the bus once it is within 1000 units of the origin on
                // the flat. It goes down again to open the glider once skydiving below 100 units
                // above the ground.
                if (motor.Mode != pressedIn && (motor.Mode == MoveMode.Riding && player.Position.Flat().magnitude < 1000f
                    || motor.Mode == MoveMode.Skydiving && motor.HeightAboveGround < 100f))
                {
                    space.Press();
                    pressedIn = motor.Mode;
                }
                // Done once six combatants exist and none of them is in the air.
                return flow.Combatants.Count == 6 && flow.Combatants.All(c => !c.InTheAir);
            }
            Assert.True(Game.RunUntil(Landed, 600, Island.Step));
            Assert.All(flow.Combatants, c => Assert.All(new[] { MoveMode.Riding, MoveMode.Skydiving, MoveMode.Gliding }, m => Assert.Contains((c, m), seen)));
            Assert.Equal(MatchStage.Playing, flow.Stage);

            var storm = flow.Storm;
            double now = player.Match.Clock.Time;
            // Forces phase 6 to shrink from the present circle to a radius of 4 around the player
            // over 3 seconds. WaitEnd is now, so the shrinking starts straight away.
            storm.ShowPhase(new StormPhaseInfo { Index = 6, Start = now, FromCenter = storm.Center, FromRadius = storm.Radius,
                ToCenter = player.Position, ToRadius = 4f, ShrinkTime = 3f, WaitEnd = now });
            // Twelve frames of a sixth of a second are two seconds, partway into the three-second
            // shrink.
            Game.Run(12, Island.Step);
            Assert.True(storm.Shrinking && storm.Radius < 1000f);
            Assert.Contains("THE STORM IS CLOSING IN", Game.Screen());
            // The other combatants stand outside the tiny circle and are lost to the storm,
            // leaving the player the winner.
            Assert.True(Game.RunUntil(() => flow.IsOver, 120, Island.Step));
            Assert.Equal(player.EntityId, flow.WinnerId);
            Assert.Contains(" was lost in the storm", Game.Screen());
            Assert.Contains("VICTORY!", Game.Screen());

            Game.Click("Play again");
            Game.Run(1);
            // The old MatchFlow was destroyed, so Unity's equality makes it compare equal to null,
            // while a fresh MatchFlow runs the new match.
            Assert.True(flow == null && Game.Find<MatchFlow>() != null);
            player = Game.Find<PlayerInputSource>().Character;
            Game.Run(2);
            // A self-hit of 500 ends the player's match, and the results screen then offers MAIN
            // MENU.
            World.Hit(player, player, 500);
            Assert.True(Game.RunUntil(() => Game.Screen().Contains("MAIN MENU"), 30, Island.Step));
            Game.Click("Main menu");
            Game.Run(1);
            Assert.Equal(GameScenes.MainMenu, Game.ActiveScene);
        }

        [Fact]
        public void InDuosPlayedFromTheMenuTheBotMateRevivesTheKnockedPlayer()
        {
            Game.Start(GameScenes.MainMenu);
            Game.Click("BATTLE ROYALE"); // the menu reopens on the tab last played from
            // Picks duos, so the player's team gets a bot mate.
            Game.Click("PLAY DUOS\n<size=75%>WITH A BOT TEAM-MATE</size>");
            Game.Click("Play");
            Game.Run(3);
            var player = Game.Find<PlayerInputSource>().Character;
            var mate = player.FindTeamMate();
            Assert.Equal((1, PartyMate.Name), (player.TeamId, mate.DisplayName));
            // Any combatant whose team is above 1 is an enemy of the player's team 1.
            var enemy = Game.Find<MatchFlow>().Combatants.First(c => c.TeamId > 1);
            Island.Land(player, new Vector3(300f, 0f, 300f));
            // The mate is set down about 10.8 units from the player: an offset of 10 one way and 4
            // the other.
            Island.Land(mate, new Vector3(310f, 0f, 296f));
            var revives = new List<ReviveEvent>();
            player.Match.Revived += revives.Add;
            Game.Run(10);
            // The 500 damage knocks rather than eliminates, because the mate is still standing.
            World.Hit(player, enemy, 500);
            Assert.True(player.Knocked);
            Assert.True(Game.RunUntil(() => player.IsStanding, 100, Island.Step));
            // Exactly one revive happened, and it was the mate who did it.
            Assert.Equal(mate.EntityId, Assert.Single(revives).ReviverId);
        }

        [Fact]
        public void TheAutopilotLeavesTheBusGlidesLandsUnhurtThenWandersAndShootsAtWhoeverComesNear()
        {
            Game.Start(GameScenes.Island);
            var input = Game.Find<PlayerInputSource>();
            var player = input.Character;
            input.gameObject.AddComponent<OnlineAutopilot>().Configure(input); // as OnlineGame does
            // Holds the starting mode, then every change of mode in order, so the path taken can
            // be compared as a sequence.
            var modes = new List<MoveMode> { player.Motor.Mode };
            Assert.True(Game.RunUntil(() =>
            {
                if (modes[^1] != player.Motor.Mode) modes.Add(player.Motor.Mode);
                return modes.Contains(MoveMode.Gliding) && !player.InTheAir;
            }, 600, Island.Step));
            // The first four modes must be exactly on the ground, riding the bus, skydiving and
            // gliding.
            Assert.Equal(new[] { MoveMode.Grounded, MoveMode.Riding, MoveMode.Skydiving, MoveMode.Gliding }, modes.Take(4));
            Assert.Equal(100, player.Vitals.Health);

            Vector3 landed = player.Position;
            player.Give(DefaultAssets.Rifle);
            player.Give(DefaultAssets.Ammo[1], 90);
            var bot = Game.Find<MatchFlow>().Combatants.First(c => c != player);
            // The bot is set down about 17 units from where the player landed, an offset of 12 on
            // each flat axis.
            Island.Land(bot, landed + new Vector3(12f, 0f, 12f));
            int shots = 0;
            // Counts only the shots fired by the player.
            player.Match.ShotFired += shot => shots += shot.ShooterId == player.EntityId ? 1 : 0;
            Assert.True(Game.RunUntil(() => shots > 0, 300));
            // The player has moved more than a unit from the landing spot while the shooting went
            // on.
            Assert.True(Vector3.Distance(landed, player.Position) > 1f);
        }
    }

    /// <summary>The island as its tests use it: frames of a sixth of a second (the clock's five ticks), bodies set down by hand.</summary>
    internal static class Island
    {
        public const float Step = 1f / 6f;

        /// <summary>The island with the player set down there once the bus has taken everyone else.</summary>
        public static PlayerInputSource OnFoot(Vector3 at)
        {
            Game.Start(GameScenes.Island);
            var input = Game.Find<PlayerInputSource>();
            Game.Run(2);
            Land(input.Character, at);
            Game.Run(2);
            return input;
        }

        /// <summary>Sets a body down on the ground there, off whatever it rode.</summary>
        public static void Land(SimCharacter character, Vector3 at, float yaw = 0f)
        {
            character.Teleport(at, yaw);
            // The body is moved first and then taken off whatever it rode.
            character.LeaveVehicle();
        }
    }
}
