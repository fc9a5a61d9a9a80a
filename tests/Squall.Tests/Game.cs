using System;
using System.Linq;
using Squall.UI;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Squall.Tests
{
    /// <summary>The program's start as the host does it, and a player's hands on its screen.</summary>
    internal static class Game
    {
        public const float Frame = 1f / 60f;

        public static void Start(string scene, bool keepPrefs = false)
        {
            // Matches keep the scene's seed, as under -benchmark: bots fight the same fight every run.
            Squall.Simulation.MatchSimulation.KeepSceneSeed = true;
            PlayerLoop.Reset(keepPrefs);
            PlayerLoop.SceneBuilder = SceneBootstrap.Build;
            PlayerLoop.SceneNames = SceneBootstrap.Scenes;
            PlayerLoop.Start(scene);
            PlayerLoop.Frame(Frame);
        }

        public static void Run(int frames, float deltaTime = Frame)
        {
            for (var i = 0; i < frames; i++) PlayerLoop.Frame(deltaTime);
        }

        /// <summary>Runs frames until <paramref name="done"/> holds; false if it never did.</summary>
        public static bool RunUntil(Func<bool> done, int maxFrames, float deltaTime = Frame)
        {
            for (var i = 0; i < maxFrames; i++)
            {
                if (done()) return true;
                PlayerLoop.Frame(deltaTime);
            }
            return done();
        }

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();

        public static string ActiveScene => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;

        /// <summary>The visible labels, one a line, as the host prints them.</summary>
        public static string Screen() => string.Join("\n", UnityEngine.Object.FindObjectsByType<TMP_Text>()
            .Where(t => t.isActiveAndEnabled && !string.IsNullOrWhiteSpace(t.text)).Select(t => t.text));

        /// <summary>Clicks the visible button whose label (or name) is <paramref name="label"/>.</summary>
        public static void Click(string label)
        {
            var button = UnityEngine.Object.FindObjectsByType<Button>().FirstOrDefault(b => b.isActiveAndEnabled &&
                (b.name == label || b.GetComponentsInChildren<TMP_Text>().Any(t => t.text.Trim() == label)));
            if (button == null) throw new InvalidOperationException("No visible button " + label + " on:\n" + Screen());
            button.onClick.Invoke();
        }
    }
}
