/*
 * Tests the player's HUD and menus in the Island scene. Labels are read through Game.Screen, and
 * buttons are pressed by their label. Keys are tapped with Tap, and inventory slots are dragged by
 * calling the SlotDrag pointer handlers in the order a drag would. Each test sets up a situation,
 * such as a hit, a death, a vehicle or a pause, and checks what the screen shows.
 */
using System.Linq;
using Squall.AI;
using Squall.Characters;
using Squall.Core;
using Squall.Input;
using Squall.Items;
using Squall.Simulation;
using Squall.UI;
using Squall.Vehicles;
using Squall.World;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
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
            // Damage of type Fall with the player as both target and instigator reads as a fall in
            // the kill feed.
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
            // Fifteen seconds at 30 frames a second pass before the kill, so the replay has a
            // stretch to show.
            Game.Run(15 * 30, 1f / 30f);
            player.Match.ApplyDamage(new DamageRequest
            {
                TargetId = player.EntityId, InstigatorId = killer.EntityId, Amount = 500, Type = DamageType.Bullet,
            });
            // On failure, the screen's labels are printed with the message.
            Assert.True(Game.RunUntil(() => Game.Screen().Contains("WATCH MY DEATH"), 600), Game.Screen());
            Game.Click("WATCH MY DEATH");
            Game.Run(1);
            // The next circle holds the killer's live body but not where the replay shows it.
            Vector3 shown = ReplayHud.PositionOf(killer), live = killer.Position;
            // The circle is centred on the killer's live body, with half the distance to its
            // replayed spot as radius. For example, spots 40 m apart give a 20 m circle that
            // leaves the replayed spot outside, which should bring up the WayIn0 marker.
            Game.Find<StormSystem>().ForceCircle(live, Vector3.Distance(shown.Flat(), live.Flat()) * 0.5f);
            Game.Run(1);
            Assert.Contains(Object.FindObjectsByType<RectTransform>(), t => t.name == "WayIn0" && t.gameObject.activeSelf);
        }

        [Fact]
        public void ThePlayerHudShowsVitalsAmmoAndKillsAndInventorySlotsAreDraggedToSwapAndOffTheBarToDrop()
        {
            var input = Island.OnFoot(new Vector3(0f, 0f, -100f));
            var player = input.Character;
            var bot = Game.Find<BotBrain>().Character;
            player.Give(DefaultAssets.Rifle);
            player.Give(DefaultAssets.Shotgun);
            player.Give(DefaultAssets.Ammo[1], 60);
            // Digit1 selects the first slot, the rifle.
            Tap(Key.Digit1);
            // World.Hit takes the target first: the player takes 30 from the bot, leaving the 70
            // checked below, and then the player kills the bot.
            World.Hit(player, bot, 30);
            World.Hit(bot, player, 500);
            Game.Run(2);
            string screen = Game.Screen();
            // The 70 must stand as a label of its own, not as part of a longer line.
            Assert.Contains("70", screen.Split('\n'));
            // The ammo line is checked as the HUD writes it, rich-text tags included.
            Assert.Contains("30 <size=60%>/ 60</size>", screen);
            Assert.Contains("ELIMINATED BOT 1", screen);
            Assert.Contains("Player eliminated Bot 1", screen);

            // Tab opens the inventory, where slots can be dragged.
            Tap(Key.Tab);
            Assert.Contains("DRAG A SLOT ONTO ANOTHER TO SWAP THEM", Game.Screen());
            var slots = Object.FindObjectsByType<SlotDrag>();
            SlotDrag Slot(int i) => slots.Single(s => s.Slot == i);
            var pointer = new PointerEventData(EventSystem.current);
            // Beginning a drag on slot 0 and dropping it on slot 1 swaps them, so the shotgun
            // moves first.
            Slot(0).OnBeginDrag(pointer);
            Slot(1).OnDrop(pointer);
            Slot(0).OnEndDrag(pointer);
            Game.Run(4);
            Assert.Equal((DefaultAssets.Shotgun, DefaultAssets.Rifle), (player.Pocket()[0].Item, player.Pocket()[1].Item));
            Slot(0).OnBeginDrag(pointer);
            // Dragging far off the bar drops the slot's item, now the shotgun, into the world as a
            // pickup.
            pointer.position = new Vector2(-5000f, 5000f);
            Slot(0).OnDrag(pointer);
            Slot(0).OnEndDrag(pointer);
            Game.Run(4);
            Assert.True(player.Pocket()[0].IsEmpty);
            Assert.Contains(player.Match.Entities, e => e is WorldPickup p && p.Stack.Item == DefaultAssets.Shotgun);
        }

        [Fact]
        public void TheBuildMapPingDamageAndVehicleHudsFollowWhatThePlayerDoes()
        {
            var input = Island.OnFoot(new Vector3(0f, 0f, -100f));
            var player = input.Character;
            var bot = Game.Find<BotBrain>().Character;
            input.SimulatePress(CommandButtons.BuildMode);
            Game.Run(4);
            // Build mode shows the material count, which is 0 because none was given; a second
            // press hides it.
            Assert.Contains("MATERIAL 0", Game.Screen());
            input.SimulatePress(CommandButtons.BuildMode);
            Game.Run(4);
            Assert.DoesNotContain("MATERIAL 0", Game.Screen());

            // M opens and then closes the full map, which names the OAKVALE area.
            Tap(Key.M);
            Assert.True(Game.Find<MapHud>().FullOpen);
            Assert.Contains("OAKVALE", Game.Screen());
            Tap(Key.M);
            Assert.False(Game.Find<MapHud>().FullOpen);

            input.SetLook(0f, -5f);
            Game.Run(2);
            var aim = Camera.main.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f));
            // The bot is set 15 m along the screen-centre ray, flattened to ground level and
            // facing back, so the middle-click ping lands on it.
            Island.Land(bot, (aim.origin + aim.direction * 15f).Flat(), 180f);
            Game.Run(2);
            Mouse.current.middleButton.Press();
            Game.Run(1);
            Mouse.current.middleButton.Release();
            Assert.Contains("ENEMY  <size=80%>", Game.Screen());

            // The bot, which stands straight ahead, hits the player, so the damage arc should
            // point up, within 15 degrees of 0.
            World.Hit(player, bot, 20);
            Game.Run(1);
            var arc = Assert.Single(Object.FindObjectsByType<RectTransform>(), t => t.name == "Arc" && t.parent.name == "DamageIndicator");
            Assert.True(Mathf.Abs(Mathf.DeltaAngle(0f, arc.eulerAngles.z)) < 15f, "arc at " + arc.eulerAngles.z);

            // Interact seats the player without walking to the car; the car is still, so it reads
            // 0 km/h.
            Game.Find<Car>().Interact(player.EntityId, player.Match);
            Game.Run(2);
            Assert.Contains("DRIVING", Game.Screen());
            Assert.Contains("0 <size=60%>KM/H</size>", Game.Screen());
        }

        [Fact]
        public void AnEnemyWalkingWithin30MetresShowsItsFootprints()
        {
            Island.OnFoot(new Vector3(0f, 0f, -100f));
            // The bot is put 20 m away, within the 30 m range, walking toward the player.
            Island.Land(Game.Find<BotBrain>().Character, new Vector3(0f, 0f, -80f), 180f);
            Assert.True(Game.RunUntil(() => Object.FindObjectsByType<RectTransform>().Any(t => t.name == "Footprints"), 60));
        }

        [Fact]
        public void ThePauseMenuStopsTheMatchAndItsMainMenuLeavesIt()
        {
            Game.Start("Island");
            var match = Game.Find<PlayerInputSource>().Character.Match;
            Game.Run(2);
            Tap(Key.Escape);
            Assert.Contains("PAUSED", Game.Screen());
            long tick = match.Clock.Tick;
            Game.Run(30);
            // After 30 frames the tick has not moved and timeScale is 0.
            Assert.Equal((tick, 0f), (match.Clock.Tick, Time.timeScale));
            Game.Click("Main menu");
            Game.Run(1);
            // Leaving for the main menu sets timeScale back to 1.
            Assert.Equal((GameScenes.MainMenu, 1f), (Game.ActiveScene, Time.timeScale));
        }

        [Fact]
        public void OnDeathTheSpectatorWatchesTheKillerAndThenWhoeverKillsThem()
        {
            Game.Start("Island");
            var player = Game.Find<PlayerInputSource>().Character;
            Game.Run(2);
            // The other combatants are taken in the flow's order; the label check below confirms
            // the first one is shown as BOT 1.
            var bots = Game.Find<MatchFlow>().Combatants.Where(c => c != player).ToArray();
            // The player dies to bots[0], and then bots[0] dies to bots[1], so the spectator
            // should follow the new killer.
            World.Hit(player, bots[0], 500);
            Assert.True(Game.RunUntil(() => Game.Screen().Contains("SPECTATE"), 30, Island.Step));
            Game.Click("Spectate");
            var spectator = Game.Find<SpectatorCamera>();
            Assert.Equal(bots[0], spectator.Target);
            Assert.Contains("SPECTATING  BOT 1", Game.Screen());
            World.Hit(bots[0], bots[1], 500);
            Assert.True(Game.RunUntil(() => spectator.Target == bots[1], 30, Island.Step));
            Assert.Contains("SPECTATING  BOT 2", Game.Screen());
        }

        /// <summary>Presses and lets go of a key over a frame.</summary>
        private static void Tap(Key key)
        {
            // The key is down for one frame and up for the next, so the HUD sees a single press.
            Keyboard.current[key].Press();
            Game.Run(1);
            Keyboard.current[key].Release();
            Game.Run(1);
        }
    }
}
