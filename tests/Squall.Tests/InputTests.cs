/*
 * Drives the player's input source through the keyboard and mouse devices and checks the command
 * its character issues each simulation tick. Every test builds its player with Player, which loads
 * the bootstrap's control bindings and puts a PlayerInputSource on an inactive body before waking
 * it. PlayerLoop.Frame reads device state between ticks. StepTick or Run then turns what was
 * gathered into the tick's command, so presses made before a frame show in the next tick's
 * command.
 */
using System.Linq;
using Squall.Characters;
using Squall.Input;
using Squall.Simulation;
using Squall.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Squall.Tests
{
    public class InputTests
    {
        [Fact]
        public void PressedKeysBecomeTheCommandAndATapBetweenTicksIsKept()
        {
            var match = Player(out var input);
            var keyboard = Keyboard.current;
            keyboard[Key.W].Press();
            keyboard[Key.Digit3].Press();
            keyboard[Key.Space].Press();
            Mouse.current.leftButton.Press();
            PlayerLoop.Frame(0.01f);
            // Space is released after one frame but before any tick. The assertions below show the
            // tap still reaches Pressed, while Held no longer has Jump, so a press that starts and
            // ends between two ticks is not lost.
            keyboard[Key.Space].Release();
            PlayerLoop.Frame(0.01f);
            match.StepTick();
            var command = input.Character.IssuedCommand;
            // W becomes a move of Vector2.up and the Digit3 key selects slot 3.
            Assert.Equal((Vector2.up, 3), (command.Move, command.SelectSlot));
            // Held keeps only Fire because Space is already up, while Pressed has both Jump and
            // Fire because each went down since the last tick.
            Assert.Equal((CommandButtons.Fire, CommandButtons.Jump | CommandButtons.Fire), (command.Held, command.Pressed));

            keyboard[Key.F].Press();
            // The F key, a swap and a drop all go out together in the next tick's command: F shows
            // as SelectPickaxe.
            input.SimulateSwap(1, 2);
            input.SimulateDrop(4);
            match.Run(1);
            command = input.Character.IssuedCommand;
            Assert.Equal((CharacterCommand.SelectPickaxe, 1, 2, 4), (command.SelectSlot, command.SwapSlotA, command.SwapSlotB, command.DropSlot));
            // One tick later the slot, swap and drop fields and Pressed are back to zero, although
            // W and the left button are still down, so these parts are sent once.
            match.Run(1);
            command = input.Character.IssuedCommand;
            Assert.Equal((0, 0, 0, CommandButtons.None), (command.SelectSlot, command.SwapSlotA, command.DropSlot, command.Pressed));
        }

        [Fact]
        public void LookBlockedKeepsTheMouseAndPausedSendsNothingButThePauseKey()
        {
            var match = Player(out var input);
            // The delta is read in a frame, with no tick needed, and turns Yaw.
            Mouse.current.delta.Set(new Vector2(50f, 0f));
            PlayerLoop.Frame(0.01f);
            Assert.NotEqual(0f, input.Yaw);
            float yaw = input.Yaw;
            // With look blocked, the same delta leaves Yaw alone and the pressed left button gives
            // no Fire in Held.
            input.LookBlocked = true;
            Mouse.current.delta.Set(new Vector2(50f, 0f));
            Mouse.current.leftButton.Press();
            match.Run(1);
            Assert.Equal(yaw, input.Yaw);
            Assert.Equal(CommandButtons.None, input.Character.IssuedCommand.Held);

            input.LookBlocked = false;
            Keyboard.current[Key.W].Press();
            match.Run(1);
            // While paused, Escape still raises PauseRequested exactly once, but Move and Held are
            // emptied even though W is still held from above.
            input.Paused = true;
            int pauses = 0;
            input.PauseRequested += () => pauses++;
            Keyboard.current[Key.Escape].Press();
            match.Run(1);
            Assert.Equal(1, pauses);
            Assert.Equal((Vector2.zero, CommandButtons.None), (input.Character.IssuedCommand.Move, input.Character.IssuedCommand.Held));
        }

        [Fact]
        public void ARebindSavedToPlayerPrefsJumpsAfterAReloadUntilReset()
        {
            // This first player only loads the bindings so that Assign has a current set to change
            // and save.
            Player(out _);
            var jump = ControlBindings.Entries.First(e => e.Label == "Jump");
            ControlBindings.Assign(ControlBindings.Current, jump, "<Keyboard>/k");

            // A second world is built with kept prefs. Display reads K after it, so the rebind
            // came back through the reload.
            var match = Player(out var input, keepPrefs: true);
            Assert.Equal("K", ControlBindings.Display(jump));
            Assert.True(Jumps(match, input, Key.K));
            // Space no longer jumps, so the rebind replaced the old key rather than adding one.
            Assert.False(Jumps(match, input, Key.Space));

            // ResetAll brings Space back at once, with no reload needed.
            ControlBindings.ResetAll(ControlBindings.Current);
            Assert.True(Jumps(match, input, Key.Space));
        }

        /// <summary>
        /// Presses the key, runs one tick and releases it before returning, so no key stays down
        /// into the next call. The result is whether that tick's command has Jump in Pressed.
        /// </summary>
        private static bool Jumps(MatchSimulation match, PlayerInputSource input, Key key)
        {
            Keyboard.current[key].Press();
            match.Run(1);
            Keyboard.current[key].Release();
            return input.Character.IssuedCommand.WasPressed(CommandButtons.Jump);
        }

        /// <summary>The player as the bootstrap makes one, its keys loaded as the program starts.</summary>
        private static MatchSimulation Player(out PlayerInputSource input, bool keepPrefs = false)
        {
            var match = World.Match(keepPrefs: keepPrefs);
            // The bindings the bootstrap builds are loaded after the reset, so they read any prefs
            // that keepPrefs left in place.
            ControlBindings.Use(SceneBootstrap.Controls());
            SimCharacter body = World.Body("Player", Vector3.zero, active: false);
            // The input source is added while the body is inactive. Setting it active then wakes
            // the body and the input source together.
            input = body.gameObject.AddComponent<PlayerInputSource>();
            body.gameObject.SetActive(true);
            return match;
        }
    }
}
