// The engine's part of the start, which Unity's player does for a built game: run the start-up
// hooks, load the first scene through the game's bootstrap, run frames until the game quits,
// then print the visible UI labels as a plain text screen.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Squall.UI;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;

int Option(string name, int fallback)
{
    var at = Array.IndexOf(args, name);
    return at >= 0 && at + 1 < args.Length && int.TryParse(args[at + 1], out var value) ? value : fallback;
}

var sceneAt = Array.IndexOf(args, "-scene");
var scene = sceneAt >= 0 && sceneAt + 1 < args.Length ? args[sceneAt + 1] : GameScenes.MainMenu;
var frames = Option("-frames", -1);
// -until-input-ends: also stop once standard input closes, so a test can end a run and read its screen.
var inputEnds = Array.IndexOf(args, "-until-input-ends") >= 0 ? Task.Run(() => { while (Console.In.Read() >= 0) { } }) : null;

PlayerLoop.SceneBuilder = SceneBootstrap.Build;
PlayerLoop.SceneNames = SceneBootstrap.Scenes;
PlayerLoop.Start(scene);

// Frames follow the wall clock: at the game's target frame rate, else 60 a second while vSync is on.
var clock = Stopwatch.StartNew();
var last = 0.0;
for (var frame = 0; !PlayerLoop.QuitRequested && frame != frames && inputEnds?.IsCompleted != true; frame++)
{
    var cap = frames >= 0 ? 0.0 : Application.targetFrameRate > 0 ? 1.0 / Application.targetFrameRate : QualitySettings.vSyncCount > 0 ? 1.0 / 60 : 0.0;
    var wait = last + cap - clock.Elapsed.TotalSeconds;
    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
    var now = clock.Elapsed.TotalSeconds;
    PlayerLoop.Frame(frames >= 0 ? 1f / 60 : (float)Math.Min(now - last, 0.1));
    last = now;
}

PlayerPrefs.Save();
Console.WriteLine("---- screen ----");
foreach (var label in UnityEngine.Object.FindObjectsByType<TMP_Text>().Where(t => t.isActiveAndEnabled && !string.IsNullOrWhiteSpace(t.text)))
    Console.WriteLine(label.text);
