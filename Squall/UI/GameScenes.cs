using Squall.Core;
using Squall.Audio;
using Squall.Input;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Squall.UI
{
    /// <summary>
    /// The scene names and loading between them.
    /// </summary>
    public static class GameScenes
    {
        public const string MainMenu = "MainMenu";
        public const string Island = "Island";
        public const string Arena = "Arena";
        public const string Practice = "Greybox";
        public const string SoundTest = "SoundTest";

        /// <summary>False in a browser build, where the game cannot quit or change full screen itself.</summary>
        public static bool CanQuit => Application.platform != RuntimePlatform.WebGLPlayer;

        /// <summary>At the start and on every settings change: full screen (where the game can change it) and ambient occlusion follow the settings.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ApplySettings()
        {
            UserSettings.Changed -= ApplySettings; // one listener, however often the game starts
            UserSettings.Changed += ApplySettings;
            if (CanQuit) Screen.fullScreen = UserSettings.Fullscreen;
            DefaultAssets.AmbientOcclusion.SetActive(UserSettings.AmbientOcclusion);
        }

        public static void Load(string scene)
        {
            // Time and audio are restarted before the load, since a paused round would otherwise
            // carry the freeze into the next scene.
            Time.timeScale = 1f;       // a round left paused must not stay frozen in the next one
            AudioListener.pause = false;
            SceneManager.LoadScene(scene);
        }
    }

    /// <summary>Settings page: look, display and volume settings, plus a controls tab when bindings are available.</summary>
    public static class SettingsPanel
    {
        /// <summary>Builds the page under <paramref name="parent"/>; Back saves the settings and calls <paramref name="onBack"/>.</summary>
        public static GameObject Build(Transform parent, SoundSet click, System.Action onBack)
        {
            // The page is a full-screen panel over whatever is behind it, tinted dark at 85%
            // opacity.
            var page = HudElements.Fullscreen(parent, "Settings", new Color(0.05f, 0.06f, 0.10f, 0.85f)).gameObject;
            var title = HudElements.Text(page.transform, "Title", 64f, TMPro.TextAlignmentOptions.Center);
            HudElements.Anchor(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 390f), new Vector2(900f, 80f));
            title.text = "SETTINGS";

            // General settings sit in their own stretched container so the tabs can hide them as
            // one group.
            var general = new GameObject("General", typeof(RectTransform));
            general.transform.SetParent(page.transform, false);
            var generalRect = (RectTransform)general.transform;
            generalRect.anchorMin = Vector2.zero;
            generalRect.anchorMax = Vector2.one;
            generalRect.offsetMin = generalRect.offsetMax = Vector2.zero;
            // Rows are laid out downward from y = 200, 64 units apart and 80 before Master volume;
            // without full screen the rows below move up one step.
            float y = 200f;
            HudElements.Slider(general.transform, "Mouse sensitivity", new Vector2(0f, y), UserSettings.Sensitivity,
                value => UserSettings.Sensitivity = value, 0.25f, 3f);
            HudElements.Toggle(general.transform, "Invert look", new Vector2(0f, y -= 64f), UserSettings.InvertY,
                value => UserSettings.InvertY = value);
            HudElements.Toggle(general.transform, "Ambient occlusion", new Vector2(0f, y -= 64f), UserSettings.AmbientOcclusion,
                value => UserSettings.AmbientOcclusion = value);
            // The full-screen toggle is omitted in a browser build, where the game cannot change
            // it itself.
            if (GameScenes.CanQuit)
            {
                HudElements.Toggle(general.transform, "Full screen", new Vector2(0f, y -= 64f), UserSettings.Fullscreen,
                    value => UserSettings.Fullscreen = value);
            }
            HudElements.Slider(general.transform, "Master volume", new Vector2(0f, y -= 80f), UserSettings.MasterVolume,
                value => UserSettings.MasterVolume = value, 0f, 1f);
            var categories = new (SoundCategory category, string label)[]
            {
                (SoundCategory.Effects, "Effects"), (SoundCategory.Ambience, "Ambience"),
                (SoundCategory.Music, "Music"), (SoundCategory.Interface, "Interface"),
            };
            // Each category captures its own loop variable, so each slider sets only its own
            // volume.
            foreach (var (category, label) in categories)
            {
                HudElements.Slider(general.transform, label + " volume", new Vector2(0f, y -= 64f), UserSettings.Volume(category),
                    value => UserSettings.SetVolume(category, value), 0f, 1f);
            }
            var back = HudElements.Button(page.transform, "Back", new Vector2(0f, -470f), new Vector2(320f, 64f), () =>
            {
                // PlayerPrefs are written to disk on Back; the sliders and toggles only change the
                // stored values as they move.
                PlayerPrefs.Save();
                onBack();
            }, click);

            // Controls get their own tab when bindings are available; the GENERAL and CONTROLS tabs switch between them.
            if (ControlBindings.Current == null) return page;
            var controls = ControlsPage.Build(page.transform, click).gameObject;
            var generalTab = Tab(page.transform, "GENERAL", -120f, click);
            var controlsTab = Tab(page.transform, "CONTROLS", 120f, click);
            var line = HudElements.Image(page.transform, "TabLine", LobbyUi.Yellow, new Vector2(180f, 5f)).rectTransform;
            generalTab.button.onClick.AddListener(() => ShowControls(false));
            controlsTab.button.onClick.AddListener(() => ShowControls(true));
            // Built after the general container, so without this it would still draw above; kept
            // last so it covers it.
            controls.transform.SetAsLastSibling();            // on top of everything above while it's up
            ShowControls(false);
            return page;

            void ShowControls(bool showControls)
            {
                general.SetActive(!showControls);
                controls.SetActive(showControls);
                generalTab.label.color = showControls ? LobbyUi.Muted : Color.white;
                controlsTab.label.color = showControls ? Color.white : LobbyUi.Muted;
                // The underline sits beneath the active tab, at the same x as the tab, 120 or
                // -120.
                line.anchoredPosition = new Vector2(showControls ? 120f : -120f, 282f);
                // Back moves aside while the controls are shown.
                ((RectTransform)back.transform).anchoredPosition = new Vector2(showControls ? 180f : 0f, -470f);
            }
        }

        private static (Button button, TMPro.TextMeshProUGUI label) Tab(Transform parent, string label, float x, SoundSet click)
        {
            // The tab's image is fully transparent and only there to receive clicks; the label
            // shows the state.
            var graphic = HudElements.Image(parent, label, new Color(1f, 1f, 1f, 0f), new Vector2(220f, 60f));
            HudElements.Anchor(graphic.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(x, 315f), new Vector2(220f, 60f));
            var button = LobbyUi.Clickable(graphic, null, click);
            var text = LobbyUi.Label(graphic.transform, label, 30f, Color.white, TMPro.TextAlignmentOptions.Center,
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(220f, 60f));
            return (button, text);
        }
    }
}
