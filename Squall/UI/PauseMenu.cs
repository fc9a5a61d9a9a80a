using Squall.Audio;
using Squall.Input;
using Squall.Net;
using Squall.Online;
using Squall.Simulation;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Squall.UI
{
    /// <summary>
    /// The pause toggled by the player's pause input: time stopped,
    /// the player's input released for the menu, and
    /// resume / settings / main menu / quit behind it.
    /// </summary>
    [DefaultExecutionOrder(210)]
    public sealed class PauseMenu : MonoBehaviour
    {
        [SerializeField] PlayerInputSource _input;
        [SerializeField] SoundSet _click;

        RectTransform _root;
        GameObject _menu;
        GameObject _settings;
        Button _lobbyButton;
        OnlineGame _game;

        public bool Open { get; private set; }

        /// <summary>
        /// True while play is held still, either by this pause or by
        /// anything else that stopped Time.timeScale.
        /// </summary>
        static bool _shown;
        /// <summary>
        /// The OR also reports pause while online, where this menu leaves timeScale at 1.
        /// </summary>
        public static bool GamePaused { get { return Time.timeScale == 0f || _shown; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Static state survives play restarts without a domain reload, so a stale true would
            // otherwise report a pause.
            _shown = false;
        }

        public void Configure(PlayerInputSource input, SoundSet click)
        {
            _input = input;
            _click = click;
        }

        void Awake()
        {
            _root = HudElements.Canvas(transform, "PauseMenu", 30);
            _menu = HudElements.Fullscreen(_root, "Menu",
                new Color(0.05f, 0.06f, 0.10f, 0.7f)).gameObject;
            var title = HudElements.Text(_menu.transform, "Title", 72f, TextAlignmentOptions.Center);
            HudElements.Anchor(title.rectTransform, new Vector2(0.5f, 0.5f),
                new Vector2(0f, 220f), new Vector2(900f, 90f));
            title.text = "PAUSED";
            var size = new Vector2(360f, 66f);
            HudElements.Button(_menu.transform, "Resume", new Vector2(0f, 80f), size,
                () => Resume(), _click);
            HudElements.Button(_menu.transform, "Settings", new Vector2(0f, 0f), size,
                () => Show(_settings), _click);
            float y = -80f;
            // A hosted match can wind down and return to its lobby;
            // plain matches and joiners cannot.
            var session = NetSession.Instance;
            // The lobby button and the _game reference exist only for the host; Update checks both
            // against null for everyone else.
            if (session != null && session.Current == NetSession.Role.Host
                && session.TryGetComponent<OnlineGame>(out _game))
            {
                _lobbyButton = HudElements.Button(_menu.transform, "Back to lobby",
                    new Vector2(0f, y), size,
                    _game.ReturnToLobby, _click);
                // Later buttons shift down one slot only when the lobby button took a place.
                y -= 80f;
            }
            HudElements.Button(_menu.transform, "Main menu", new Vector2(0f, y), size,
                () => GameScenes.Load("MainMenu"), _click);
            // Builds that cannot quit get no button rather than an inert one.
            if (GameScenes.CanQuit)
                HudElements.Button(_menu.transform, "Quit game", new Vector2(0f, y - 80f),
                    size, Quit, _click);
            _settings = SettingsPanel.Build(_root, _click, () => Show(_menu));
            // Both screens start hidden, so the menu stays closed until the first pause input.
            Show(null);
        }

        void OnEnable()
        {
            if (_input != null) _input.PauseRequested += Toggle;
        }

        void OnDisable()
        {
            if (_input != null) _input.PauseRequested -= Toggle;
            // Disabling while open would otherwise leave time frozen and input held with no menu
            // to resume from.
            if (Open) Resume();
        }

        void Update()
        {
            // Follow the game's own flag for whether the lobby return is available.
            if (Open && _lobbyButton != null && _game != null)
                _lobbyButton.interactable = _game.CanReturnToLobby;
        }

        void Toggle()
        {
            if (Open) Resume();
            else Pause();
        }

        void Pause()
        {
            Open = true;
            _shown = true;
            // A networked match keeps running for the other players, so only offline play stops
            // time and audio.
            if (!Online)
            {
                Time.timeScale = 0f;
                AudioListener.pause = true;
            }
            if (_input != null) _input.Paused = true;
            Show(_menu);
        }

        void Resume()
        {
            // Persist any settings changed while paused.
            PlayerPrefs.Save();
            // Resume always restores timeScale 1 and unpauses audio, even online where Pause never
            // changed them.
            Open = false;
            _shown = false;
            Time.timeScale = 1f;
            AudioListener.pause = false;
            if (_input != null) _input.Paused = false;
            Show(null);
        }

        static bool Online
        {
            get { return MatchSimulation.Current != null && MatchSimulation.Current.Networked; }
        }

        void Show(GameObject screen)
        {
            // Passing null hides both screens; passing one shows it alone, so the menu and
            // settings are never visible together.
            _menu.SetActive(screen == _menu);
            _settings.SetActive(screen == _settings);
        }

        static void Quit()
        {
            Application.Quit();
        }
    }
}
