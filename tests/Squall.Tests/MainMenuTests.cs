/*
 * Clicks through the main menu by button label and checks the screen text, the static match
 * choices and what is saved to prefs. The settings tests find sliders and toggles by the name of
 * their parent object and call onValueChanged directly, so the change is applied with no drag.
 * Restarting with keepPrefs checks that saved settings, keys and looks are read back when the
 * program starts.
 */
using System.IO;
using System.Linq;
using Squall.Characters.Presentation;
using Squall.Core;
using Squall.Input;
using Squall.Online;
using Squall.Simulation;
using Squall.UI;
using Squall.World;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Squall.Tests
{
    public class MainMenuTests
    {
        [Fact]
        public void TabsPickersAndPlayLoadTheChosenScene()
        {
            Game.Start(GameScenes.MainMenu);
            Game.Click("ARENA");
            // The Arena tab shows SHORT AND FAST and the Online tab no longer does, so each tab
            // replaces the last tab's content.
            Assert.Contains("SHORT AND FAST", Game.Screen());
            Game.Click("LOCKER");
            Assert.Contains("CHARACTER", Game.Screen());
            Game.Click("ONLINE");
            Assert.DoesNotContain("SHORT AND FAST", Game.Screen());
            Game.Click("BATTLE ROYALE");
            Game.Click("PLAY DUOS\n<size=75%>WITH A BOT TEAM-MATE</size>");
            Assert.Equal(2, MatchFlow.ChosenTeamSize);
            Assert.Contains("DUOS", Game.Screen());
            // Cleared first, so the single click's effect is seen: TIME OF DAY goes from null to
            // Day.
            MatchSimulation.ChosenTime = null;
            Game.Click("TIME OF DAY");
            Assert.Equal(TimeOfDay.Day, MatchSimulation.ChosenTime);
            Game.Click("WEATHER");
            Assert.NotNull(MatchSimulation.ChosenWeather);

            Game.Click("ARENA");
            // Play on the Arena tab sets ArenaFlow.Chosen at once. The scene itself changes only
            // after a frame.
            Game.Click("Play");
            Assert.NotNull(ArenaFlow.Chosen);
            Game.Run(1);
            Assert.Equal(GameScenes.Arena, Game.ActiveScene);
        }

        [Fact]
        public void SettingsChangeAndBackSavesThem()
        {
            Game.Start(GameScenes.MainMenu);
            Game.Click("MenuButton");
            Game.Click("Settings");
            // The listeners apply the values at once: sensitivity becomes 2 and the audio listener
            // volume becomes 0.5.
            Slider("Mouse sensitivity").onValueChanged.Invoke(2f);
            Slider("Master volume").onValueChanged.Invoke(0.5f);
            Assert.Equal(2f, UserSettings.Sensitivity);
            Assert.Equal(0.5f, AudioListener.volume);
            Game.Click("Back");
            // Back writes the prefs to playerprefs.txt in the base directory, and the sensitivity
            // key is in that file.
            var saved = File.ReadAllText(Path.Combine(System.AppContext.BaseDirectory, "playerprefs.txt"));
            Assert.Contains("squall.sensitivity", saved);
            // No screen line is exactly SETTINGS any more, so the settings panel is closed.
            Assert.DoesNotContain("SETTINGS", Game.Screen().Split('\n'));
        }

        [Fact]
        public void FullScreenAndAmbientOcclusionApplyAndComeBackAfterARestart()
        {
            Game.Start(GameScenes.MainMenu);
            Game.Click("MenuButton");
            Game.Click("Settings");
            Toggle("Full screen").onValueChanged.Invoke(false);
            Toggle("Ambient occlusion").onValueChanged.Invoke(false);
            Assert.False(Screen.fullScreen);
            Assert.False(DefaultAssets.AmbientOcclusion.isActive);
            Game.Click("Back");
            Screen.fullScreen = true; // a new program starts full screen, with the renderer's occlusion on
            DefaultAssets.AmbientOcclusion.SetActive(true);
            // Starting again with kept prefs turns both settings off again over the fresh
            // defaults.
            Game.Start(GameScenes.MainMenu, keepPrefs: true);
            Assert.False(Screen.fullScreen);
            Assert.False(DefaultAssets.AmbientOcclusion.isActive);
        }

        [Fact]
        public void ControlsRebindShowsSavesAndResets()
        {
            Game.Start(GameScenes.MainMenu);
            Game.Click("MenuButton");
            Game.Click("Settings");
            Game.Click("CONTROLS");
            var jump = ControlBindings.Entries.First(e => e.Label == "Jump");
            Assert.Equal("SPACE", ControlBindings.Display(jump));
            // Clicking the button in the Jump row waits for a key. K is pressed and released, and
            // two frames later the binding, the screen and the saved controls string all show it.
            Object.FindObjectsByType<Button>().First(b => b.transform.parent.name == "Jump").onClick.Invoke();
            Keyboard.current[Key.K].Press();
            Keyboard.current[Key.K].Release();
            Game.Run(2);
            Assert.Equal("K", ControlBindings.Display(jump));
            Assert.Contains("K", Game.Screen().Split('\n'));
            // The saved controls string holds a binding path ending in /k.
            Assert.Contains("/k\"", PlayerPrefs.GetString("squall.controls", ""));
            // Reset keys puts Space back at once, with no reload needed.
            Game.Click("Reset keys");
            Assert.Equal("SPACE", ControlBindings.Display(jump));
        }

        [Fact]
        public void LockerSavesTheLookAndShowsItOnTheStage()
        {
            Game.Start(GameScenes.MainMenu);
            Game.Click("LOCKER");
            Game.Click("CHARACTER");
            // Picking SCOUT saves the look at once, and after a frame the stage shows only the
            // Scout body as active.
            Game.Click("SCOUT");
            Game.Run(1);
            Assert.Equal("Scout", PlayerLook.Load().Body);
            var shown = Game.Find<LobbyStage>().Bodies.Single(b => b.Model.gameObject.activeSelf);
            Assert.Equal("Scout", shown.Name);

            // The match dresses the player in the saved look.
            Game.Click("BATTLE ROYALE");
            Game.Click("Play");
            Game.Run(2);
            // A new match dresses the player's appearance from the saved look.
            Assert.Equal("Scout", Game.Find<PlayerInputSource>().GetComponentInChildren<CharacterAppearance>().BodyName);
        }

        [Fact]
        public void AnUnknownSavedBodyFallsBackToAStageBody()
        {
            // Saves a body name that the stage does not have. After a start with the prefs kept,
            // loading the look yields the bootstrap's first body name.
            PlayerLook.Save(new CharacterLook { Body = "Nobody" });
            Game.Start(GameScenes.MainMenu, keepPrefs: true);
            Assert.Equal(SceneBootstrap.BodyNames[0], PlayerLook.Load().Body);
        }

        /// <summary>
        /// Both helpers return the first widget whose parent object is named after the label. First
        /// throws if there is none.
        /// </summary>
        private static Slider Slider(string label) =>
            Object.FindObjectsByType<Slider>().First(s => s.transform.parent.name == label);

        private static Toggle Toggle(string label) =>
            Object.FindObjectsByType<Toggle>().First(t => t.transform.parent.name == label);
    }
}
