/*
 * Builds the whole main-menu interface in code during Awake on one canvas, then keeps it live from
 * Update. Awake resets time, audio, cursor and input state, loads and corrects the saved character
 * look, builds the pages, overlays and top bar, and then opens a tab: the one stored in a static
 * field by the last Play or PlayArena, or the online tab when a launch request or a finished
 * online match brings the player back. ShowTab is the single switch between pages. It turns the
 * online screen, the lobby pages and the locker on and off, and moves the tab underline and the
 * character. Match choices live in static state on MatchFlow, MatchSimulation and ArenaPrefs, and
 * the rows that show them are repainted together through a shared list of refresh callbacks.
 * Update keeps the status label, music volume, deferred portraits and drifting backdrop in step
 * every frame.
 */
using Squall.Characters.Presentation;
using Squall.Audio;
using Squall.Core;
using Squall.Input;
using Squall.Net;
using Squall.Simulation;
using Squall.Online;
using Squall.World;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Squall.UI
{
    /// <summary>
    /// The main menu: a drifting full-screen backdrop, a tab bar, the battle royale
    /// and arena pages, the locker, and an online page on its own screen.
    /// </summary>
    public sealed class MainMenu : MonoBehaviour
    {
        /// <summary>
        /// Drawn full-screen behind everything else; when it is null, BuildBackdrop falls back to a
        /// flat blue-grey colour.
        /// </summary>
        [SerializeField] private Texture2D _background;
        /// <summary>
        /// Played on a looping 2D AudioSource that Awake adds; with no clip, no source is added and
        /// Update skips the volume sync.
        /// </summary>
        [SerializeField] private AudioClip _music;
        /// <summary>
        /// Passed to every clickable element and panel built here as its click sound; only the
        /// menu's dim backdrop gets null instead.
        /// </summary>
        [SerializeField] private SoundSet _click;
        /// <summary>
        /// Renders the character figure and its thumbnails. The character view, the locker panel,
        /// party-mate creation and the portraits are only built when it is set.
        /// </summary>
        [SerializeField] private LobbyStage _stage;
        /// <summary>
        /// Handed to ControlBindings.Use at the very start of Awake.
        /// </summary>
        [SerializeField, Tooltip("The controls asset, for the settings screen's Controls tab.")]
        private InputActionAsset _controls;

        /// <summary>
        /// The canvas root made in Awake. Every page and overlay is parented here, so sibling order
        /// decides what draws on top.
        /// </summary>
        private RectTransform _root;
        private RawImage _image;
        /// <summary>
        /// Holds the Play and Arena pages and the locker; it is hidden as a whole while the online
        /// screen or settings are shown.
        /// </summary>
        private GameObject _lobby;
        private GameObject _play;
        private GameObject _arena;
        private GameObject _settings;
        private OnlinePanel _online;
        /// <summary>
        /// The full-screen mode picker, opened from the Play page's mode card and closed by its
        /// Done button.
        /// </summary>
        private GameObject _modes;
        /// <summary>
        /// The drop-down menu overlay, toggled by the top bar's menu button.
        /// </summary>
        private GameObject _menu;
        private LockerPanel _locker;
        /// <summary>
        /// Null when there is no stage or the stage has no texture, so every use checks for null
        /// first.
        /// </summary>
        private RectTransform _character;
        /// <summary>
        /// Tab labels in MenuTab order, so ShowTab recolours index i by comparing i with (int)tab.
        /// </summary>
        private TMPro.TextMeshProUGUI[] _tabs;
        /// <summary>
        /// The tab last passed to ShowTab, reopened when settings closes.
        /// </summary>
        private MenuTab _tab;
        private Image _topBar;
        private RectTransform _tabLine;
        private AudioSource _musicSource;
        private CharacterLook _look;
        private TMPro.TextMeshProUGUI _modeName;
        private TMPro.TextMeshProUGUI _modeDetail;
        /// <summary>
        /// The empty '+' party slot, shown in solo and swapped for the mate's figure in duos.
        /// </summary>
        private GameObject _partyEmpty;
        private TMPro.TextMeshProUGUI _arenaName;
        private TMPro.TextMeshProUGUI _arenaDetail;
        /// <summary>
        /// Null unless a stage exists and the party mate was made; it stays disabled until Update
        /// fills it.
        /// </summary>
        private RawImage _partyView;
        /// <summary>
        /// Counts frames while the mate's view waits for its picture. It is never reset, so the
        /// picture is made only once.
        /// </summary>
        private int _partyFrames;
        /// <summary>
        /// Top-bar status line; Update rewrites it only when StatusText returns something
        /// different.
        /// </summary>
        private TMPro.TextMeshProUGUI _status;

        /// <summary>
        /// Each mode card's highlight frame, paired with whether it stands for duos. ShowMode
        /// paints the one matching the current choice yellow. Only the solo and duos cards are
        /// listed.
        /// </summary>
        private readonly System.Collections.Generic.List<(Image frame, bool duos)> _modeFrames =
            new System.Collections.Generic.List<(Image frame, bool duos)>();
        /// <summary>
        /// Closures that re-read each condition row's value. Both pages add to this one list, so a
        /// change made on one page also shows on the other.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Action> _rowRefreshes =
            new System.Collections.Generic.List<System.Action>();

        /// <summary>
        /// Sets the serialized fields from code. Awake reads them while building, so values set
        /// after Awake has run don't reach the backdrop, music, stage or version label it already
        /// built.
        /// </summary>
        public void Configure(Texture2D background, AudioClip music, SoundSet click, string version,
            LobbyStage stage, InputActionAsset controls)
        {
            _background = background;
            _music = music;
            _click = click;
            _version = version;
            _stage = stage;
            _controls = controls;
        }

        private void Awake()
        {
            // Restores global state a previous scene may have left, such as a slowed or paused
            // match: normal time, unpaused audio, saved settings and bindings, and a free, visible
            // cursor.
            Time.timeScale = 1f;
            AudioListener.pause = false;
            UserSettings.Apply();
            ControlBindings.Use(_controls);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            _look = PlayerLook.Load();
            if (_stage != null)
            {
                // Look bundles built before the body options may have a missing body.
                string asked = _look.Body;
                // With no bodies on the stage, the saved name is kept. Otherwise it is replaced by
                // the name of the body at the index the stage's IndexOf returns for it, and the
                // look is saved again only if that changed the name.
                _look.Body = _stage.Bodies.Count > 0 ? _stage.Bodies[_stage.IndexOf(_look.Body)].Name : _look.Body;
                if (_look.Body != asked) PlayerLook.Save(_look);
                _stage.Show(_look);

                // Made before BuildPlay runs, because BuildPartyMate checks PartyMate.Made and
                // reads the mate's name and look.
                PartyMate.Make(_stage);
            }

            // Build order is draw order: backdrop first, then the character, then the pages, the
            // top bar and the overlays on top.
            _root = HudElements.Canvas(transform, "MainMenu", 5);
            BuildBackdrop();
            BuildCharacter();

            _lobby = Stretch(_root, "Lobby");
            _play = Stretch(_lobby.transform, "Play");
            BuildPlay();
            _arena = Stretch(_lobby.transform, "Arena");
            BuildArena();
            // The locker needs a stage; without one, _locker stays null and ShowTab skips it.
            if (_stage != null) _locker = new LockerPanel(_lobby.transform, _stage, _click, _look, OnLookChanged);

            // Built after the pages so it draws above them, and before the online panel, which
            // takes its sibling index from the bar.
            BuildTopBar();

            // Built before the first ShowMode call so the solo and duos frames are already in
            // _modeFrames to be highlighted.
            _modes = BuildModes();
            ShowMode();
            _menu = BuildMenu();
            // Closing settings calls ShowSettings(false), which hands back to ShowTab for the
            // current tab.
            _settings = SettingsPanel.Build(_root, _click, () => ShowSettings(false));
            // The callback keeps the character visible when the panel reports itself shown, or
            // when the panel is not active at all. It reads _online at the time it is called.
            _online = OnlinePanel.Build(_root, _click, _stage, shown =>
            {
                if (_character != null) _character.gameObject.SetActive(shown || !_online.isActiveAndEnabled);
            });

            // Moving the online screen to the top bar's index places it just beneath the bar, so
            // the bar and its tabs stay drawn above it and clickable.
            _online.transform.SetSiblingIndex(_topBar.transform.GetSiblingIndex());
            // Version label pinned to the bottom-left corner at half opacity.
            LobbyUi.Label(_root, _version, 18, new Color(1, 1, 1, 0.5f), TextAlignmentOptions.BottomLeft,
                Vector2.zero, new Vector2(24, 16), new Vector2(800, 30)).fontStyle = FontStyles.Normal;

            // Everything starts hidden except the chosen tab. ShowTab needs _tabs, _tabLine, the
            // pages and the online panel, so it can only run once all of them exist.
            _settings.SetActive(false);
            // _returnTab is static, so it outlives the scene: after a battle royale or arena
            // match, the menu reopens on the page the match was started from.
            ShowTab(_returnTab);
            _modes.SetActive(false);
            _menu.SetActive(false);

            // A pending launch request overrides the returned-to tab. Hosting wins when both
            // values are present: HostNow is called and the look is not used.
            var (hosting, look) = OnlinePanel.TakeLaunchRequest();
            if (hosting || look != null)
            {
                // Arrived straight onto the link: online is where it belongs.
                ShowTab(MenuTab.Online);
                if (hosting) _online.HostNow();
                else _online.JoinFromUrl(look);
            }
            else if (OnlinePanel.ReturnedFromMatch)
            {
                ShowTab(MenuTab.Online);
                _online.ShowWhyItEnded();
            }

            // The music uses a flat 2D source at the saved music volume; Update keeps that volume
            // in step with the settings.
            if (_music != null)
            {
                _musicSource = gameObject.AddComponent<AudioSource>();
                _musicSource.clip = _music;
                _musicSource.loop = true;
                _musicSource.spatialBlend = 0f;
                _musicSource.volume = UserSettings.Volume(SoundCategory.Music);
                _musicSource.Play();
            }
        }

        /// <summary>
        /// Makes an empty child that fills its parent exactly, with anchors at the corners and zero
        /// offsets. The lobby and its pages use it so their own children's anchors work against the
        /// full screen.
        /// </summary>
        private static GameObject Stretch(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            return go;
        }

        // ---------------------------------------------------- backdrop

        private void BuildBackdrop()
        {
            // Fills the canvas and is drawn first, so everything else sits on top of it. Update
            // animates its uvRect.
            GameObject go = new GameObject("Background", typeof(RectTransform), typeof(RawImage));
            go.transform.SetParent(_root, false);
            _image = go.GetComponent<RawImage>();
            _image.texture = _background;
            // Without a texture, the RawImage shows a flat blue-grey instead.
            _image.color = _background != null ? Color.white : new Color(0.15f, 0.25f, 0.35f);
            RectTransform r = _image.rectTransform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;

            // Blue wash over the whole screen, so the backgrounds all share one look.
            HudElements.Fullscreen(_root, "Wash", new Color(0.08f, 0.12f, 0.4f, 0.3f));

            // Darker at the bottom, where the buttons and the name sit.
            Image fade = HudElements.Fullscreen(_root, "Fade", new Color(0.03f, 0.04f, 0.14f, 0.9f));
            fade.sprite = LobbyUi.Fade;
            // Capping the top anchor at 0.6 limits the fade to the lower 60% of the screen.
            fade.rectTransform.anchorMax = new Vector2(1, 0.6f);
        }

        // The player's character, standing behind the page. It belongs to no one
        // panel: online shows it in the lobby, locker at the side.
        // ---------------------------------------------------- character

        private void BuildCharacter()
        {
            // Without a stage or its render texture there is nothing to show, and _character stays
            // null.
            if (_stage == null || _stage.Texture == null) return;

            // Anchored at the bottom centre, 70 units up; ShowTab later moves it sideways only and
            // keeps this height.
            Vector2 size = new Vector2(620, 868);
            _character = new GameObject("Character", typeof(RectTransform)).GetComponent<RectTransform>();
            _character.SetParent(_root, false);
            HudElements.Anchor(_character, new Vector2(0.5f, 0), new Vector2(0, 70), size);

            // A soft disc at the figure's feet.
            Image glow = HudElements.Image(_character, "Glow", new Color(0.55f, 0.75f, 1f, 0.3f), new Vector2(460, 110));
            glow.sprite = HudElements.Disc;
            glow.rectTransform.anchorMin = glow.rectTransform.anchorMax = new Vector2(0.5f, 0);
            glow.rectTransform.anchoredPosition = new Vector2(0, 67);

            // The view fills the panel and is dragged to turn the figure.
            GameObject holder = new GameObject("View", typeof(RectTransform), typeof(RawImage));
            holder.transform.SetParent(_character, false);
            RawImage view = holder.GetComponent<RawImage>();
            view.texture = _stage.Texture;
            view.rectTransform.anchorMin = Vector2.zero;
            view.rectTransform.anchorMax = Vector2.one;
            view.rectTransform.offsetMin = view.rectTransform.offsetMax = Vector2.zero;
            // DragToTurn is given the stage, so drags on this view can act on the figure the stage
            // renders.
            holder.AddComponent<DragToTurn>().Stage = _stage;
        }

        /// <summary>
        /// The locker calls this whenever a look changes. It keeps the field current for later
        /// thumbnails, saves the look, redraws the figure, and passes the look on to an OnlineGame
        /// if one is attached to the session.
        /// </summary>
        private void OnLookChanged(CharacterLook look)
        {
            _look = look;
            PlayerLook.Save(look);
            _stage.Show(look);

            // If this is taking effect in a room, show the room too.
            if (NetSession.Instance != null && NetSession.Instance.TryGetComponent(out OnlineGame online))
                online.LookChanged(look);
        }

        // ---------------------------------------------------- play / solo

        /// <summary>True when this device will play battle royale in duos.</summary>
        private static bool Duos => MatchFlow.ChosenTeamSize is int t && t >= 2;

        // The card reflects what is chosen. Until a mode is picked, that is solo.
        private void Start() { ShowMode(); }

        /// <summary>
        /// Stores 2 or 1 as the team size and repaints the Play page at once. Both the party slot
        /// and the mode cards call it.
        /// </summary>
        private void SetDuos(bool duos)
        {
            MatchFlow.ChosenTeamSize = duos ? 2 : 1;
            ShowMode();
        }

        /// <summary>Shows the chosen mode on the Play page: its name, the invited
        /// mate, and which mode card is highlighted.</summary>
        private void ShowMode()
        {
            // Read once so the name, detail, frames and party slot all agree. A null team size
            // counts as solo.
            bool duos = Duos;
            // _modeName is null until BuildPlay has made it, and ShowMode can run before then.
            if (_modeName != null)
            {
                _modeName.text = duos ? "DUOS" : "SOLO";
                _modeDetail.text = duos ? "Battle royale  ·  50 teams of 2  ·  Offline"
                                        : "Battle royale  ·  100 players  ·  Offline";
            }
            // Example: in duos, the duos frame turns yellow and the solo frame falls back to faint
            // white.
            foreach (var (frame, cardDuos) in _modeFrames)
                frame.color = (cardDuos == duos) ? LobbyUi.Yellow : new Color(1, 1, 1, 0.12f);
            // The slot and the mate swap as a pair; BuildPlay sets _partyMate through
            // BuildPartyMate before any ShowMode call that finds _partyEmpty set.
            if (_partyEmpty != null)
            {
                _partyEmpty.SetActive(!duos);
                _partyMate.SetActive(duos);
            }
        }

        /// <summary>
        /// Starts an offline battle royale from the Play page.
        /// </summary>
        private void Play()
        {
            // Keep the portraits for the match while the stage is still here to make them.
            Texture portrait = _stage != null ? _stage.Thumbnail(_look, LobbyStage.Framing.Portrait, 300) : null;
            // The mate's portrait is made only in duos; in solo, null goes along with the player's
            // portrait.
            Texture mate = Duos && _stage != null ? _stage.Thumbnail(PartyMate.Look, LobbyStage.Framing.Portrait, 300) : null;
            PartyMate.KeepPortraits(portrait, mate);

            // Stored statically so the menu comes back to this page after the match.
            _returnTab = MenuTab.Play;
            LeaveFor("Island");
        }

        /// <summary>Leaves any running online session first, then loads the scene.</summary>
        private static void LeaveFor(string scene)
        {
            // Play, PlayArena and the menu's practice range and sound test entries all leave
            // through here.
            if (NetSession.Instance != null) NetSession.Instance.Leave();
            GameScenes.Load(scene);
        }
        // ---------------------------------------------------- tabs

        private void BuildTopBar()
        {
            // An 84-unit strip across the top: anchors span the full width at the top edge, the
            // pivot sits at the strip's top, and an offsetMin.y of -84 sets its height.
            Image bar = _topBar = HudElements.Image(_root, "TopBar", new Color(0.03f, 0.05f, 0.15f, 0.85f), Vector2.zero);
            RectTransform top = bar.rectTransform;
            top.anchorMin = new Vector2(0, 1);
            top.anchorMax = Vector2.one;
            top.pivot = new Vector2(0.5f, 1);
            top.offsetMin = new Vector2(0, -84);
            top.offsetMax = Vector2.zero;

            TMPro.TextMeshProUGUI logo = LobbyUi.Label(bar.transform, "SQUALL", 46, Color.white,
                TextAlignmentOptions.Left, new Vector2(0, 0.5f), new Vector2(36, 0), new Vector2(260, 70));
            logo.characterSpacing = 6f;
            logo.fontStyle = FontStyles.Bold | FontStyles.Italic;

            // The order must match MenuTab, because ShowTab indexes this array by (int)tab and Tab
            // reads TabX and TabWidth the same way.
            _tabs = new[]
            {
                Tab(bar.transform, "BATTLE ROYALE", MenuTab.Play),
                Tab(bar.transform, "ARENA", MenuTab.Arena),
                Tab(bar.transform, "ONLINE", MenuTab.Online),
                Tab(bar.transform, "LOCKER", MenuTab.Locker),
            };

            // One underline serves all tabs; ShowTab resizes it and moves it under the current
            // one.
            Image line = HudElements.Image(bar.transform, "TabLine", LobbyUi.Yellow, new Vector2(140, 6));
            _tabLine = line.rectTransform;
            HudElements.Anchor(_tabLine, new Vector2(0, 0), Vector2.zero, new Vector2(140, 6));

            // The player's name, and the menu.
            Image player = LobbyUi.Box(bar.transform, "Player", new Color(1, 1, 1, 0.1f),
                new Vector2(1, 0.5f), new Vector2(-120, 0), new Vector2(250, 56));
            LobbyUi.Label(player.transform, "YOU", 24, Color.white, TextAlignmentOptions.Left,
                new Vector2(0, 0.5f), new Vector2(18, 8), new Vector2(200, 30));
            // Filled from StatusText now and kept current by Update.
            _status = LobbyUi.Label(player.transform, StatusText(), 15, new Color(0.55f, 1f, 0.6f, 1f),
                TextAlignmentOptions.Left, new Vector2(0, 0.5f), new Vector2(18, -14), new Vector2(220, 22));
            _status.fontStyle = FontStyles.Bold;

            Image menu = LobbyUi.Box(bar.transform, "MenuButton", new Color(1, 1, 1, 0.1f),
                new Vector2(1, 0.5f), new Vector2(-30, 0), new Vector2(70, 56));
            // Toggles the drop-down; clicking the dim backdrop built in BuildMenu also closes it.
            LobbyUi.Clickable(menu, () => _menu.SetActive(!_menu.activeSelf), _click);
            // Three white stripes at -10, 0 and 10 draw the menu icon.
            for (int i = -1; i <= 1; i++)
            {
                Image stripe = HudElements.Image(menu.transform, "Line", Color.white, new Vector2(30, 4));
                stripe.rectTransform.anchoredPosition = new Vector2(0, i * 10);
            }
        }

        // The tab row. Left to right: what you play, then what you are.
        private static readonly float[] TabX = { 450f, 665f, 835f, 1005f };
        /// <summary>
        /// Both tables are indexed by (int)MenuTab: entry i gives the centre x and the width of tab
        /// i.
        /// </summary>
        private static readonly float[] TabWidth = { 260f, 150f, 170f, 170f };

        /// <summary>
        /// Static, so it survives scene loads; Play and PlayArena set it before leaving, and Awake
        /// opens it.
        /// </summary>
        private static MenuTab _returnTab = MenuTab.Play;

        /// <summary>
        /// Builds one tab: a transparent hit area as wide as the tab and as tall as the 84-unit
        /// bar, placed at TabX less half the width, with a centred label. Returns the label so
        /// ShowTab can recolour it.
        /// </summary>
        private TMPro.TextMeshProUGUI Tab(Transform bar, string label, MenuTab tab)
        {
            float x = TabX[(int)tab];
            float width = TabWidth[(int)tab];
            Image hit = HudElements.Image(bar, label, new Color(1, 1, 1, 0), new Vector2(width, 84));
            HudElements.Anchor(hit.rectTransform, new Vector2(0, 0.5f), new Vector2(x - width * 0.5f, 0), new Vector2(width, 84));
            LobbyUi.Clickable(hit, () => ShowTab(tab), _click);
            return LobbyUi.Label(hit.transform, label, 30, Color.white, TextAlignmentOptions.Center, new Vector2(0.5f, 0.5f),
                Vector2.zero, new Vector2(width, 84));
        }

        /// <summary>
        /// The one switch between pages. Each page is set active exactly when the tab matches it,
        /// and the online screen also hides the whole lobby.
        /// </summary>
        private void ShowTab(MenuTab tab)
        {
            _tab = tab;
            ShowOnline(tab == MenuTab.Online);
            _play.SetActive(tab == MenuTab.Play);
            _arena.SetActive(tab == MenuTab.Arena);
            // The arena card and its rows are read back each time the page is shown.
            if (tab == MenuTab.Arena && _arenaName != null)
            {
                ShowArena();
                foreach (var refresh in _rowRefreshes) refresh();
            }
            // The locker exists only with a stage, hence the null check.
            _locker?.Root.SetActive(tab == MenuTab.Locker);

            for (int i = 0; i < _tabs.Length; i++)
                _tabs[i].color = (i == (int)tab) ? Color.white : LobbyUi.Muted;

            // The underline sits under the chosen tab.
            float tabWidth = TabWidth[(int)tab] - 10;
            _tabLine.sizeDelta = new Vector2(tabWidth, 6);
            _tabLine.anchoredPosition = new Vector2(TabX[(int)tab] - tabWidth * 0.5f, 0);
            // The character steps aside for the Locker page.
            if (_character != null) _character.anchoredPosition = new Vector2(tab == MenuTab.Locker ? 420 : 0, _character.anchoredPosition.y);
        }

        // One condition's setting on a match card. Left to right: what it is, and
        // what it is set to right now. Clicking the row changes it.
        private void ConditionRow(Transform card, string name, float y,
            System.Func<string> shown, System.Action change)
        {
            // Rows are 412 wide, hung from the card's top centre at y below it; callers space them
            // 46 apart.
            Image row = LobbyUi.Box(card, name, LobbyUi.TileDark, new Vector2(0.5f, 1),
                new Vector2(0, y), new Vector2(412, 38));
            LobbyUi.Label(row.transform, name, 18, Color.white, TextAlignmentOptions.Left,
                new Vector2(0, 0.5f), new Vector2(14, 0), new Vector2(220, 30));
            // The value is read once now, and again later by the refresh closure kept in
            // _rowRefreshes.
            TMPro.TextMeshProUGUI value = LobbyUi.Label(row.transform, shown(), 18, LobbyUi.Yellow, TextAlignmentOptions.Right,
                new Vector2(1, 0.5f), new Vector2(-14, 0), new Vector2(200, 30));
            _rowRefreshes.Add(() => value.text = shown());
            // A click runs the row's change, then refreshes every row on both pages, because one
            // change can alter another row: GAME, for example, decides which branch TO WIN and
            // TIME LIMIT take.
            LobbyUi.Clickable(row, () => { change(); foreach (var refresh in _rowRefreshes) refresh(); }, _click);
        }

        // Steps to the next value of an enum. After the last comes null, which
        // leaves the choice to chance.
        private static System.Nullable<T> Next<T>(System.Nullable<T> current) where T : struct, System.Enum
        {
            // Example for an enum with values A and B: null gives A, A gives B, and B gives null,
            // so clicks cycle A, B, RANDOM, A.
            T[] options = (T[])System.Enum.GetValues(typeof(T));
            if (current == null) return options[0];
            int i = System.Array.IndexOf(options, current.Value);
            // Past the last value the result is null, which Shown displays as RANDOM.
            return i + 1 >= options.Length ? (System.Nullable<T>)null : options[i + 1];
        }
        /// <summary>
        /// The enum value's name in capitals, or RANDOM for null.
        /// </summary>
        private static string Shown<T>(System.Nullable<T> value) where T : struct, System.Enum
            => value == null ? "RANDOM" : value.Value.ToString().ToUpperInvariant();

        // ---------------------------------------------------- battle royale

        private void BuildPlay()
        {
            // Anchored bottom-right; from there the cards stack upward at y 60 (Play), 200 (mode)
            // and 350 (match).
            Vector2 right = new Vector2(1, 0);

            // The mode, which decides both what Play starts and the card beneath.
            Image mode = LobbyUi.Box(_play.transform, "Mode", LobbyUi.Panel, right,
                new Vector2(-60, 200), new Vector2(460, 130));
            // Opens the full-screen mode picker; the picker's Done button closes it again.
            LobbyUi.Clickable(mode, () => _modes.SetActive(true), _click);
            LobbyUi.Label(mode.transform, "MODE", 18, LobbyUi.Muted, TextAlignmentOptions.Left,
                new Vector2(0, 1), new Vector2(24, -14), new Vector2(300, 26));
            // The starting text reads solo; ShowMode rewrites it from the chosen team size.
            _modeName = LobbyUi.Label(mode.transform, "SOLO", 46, Color.white, TextAlignmentOptions.Left,
                new Vector2(0, 1), new Vector2(24, -38), new Vector2(300, 54));
            _modeDetail = LobbyUi.Label(mode.transform, "Battle royale  ·  100 players  ·  Offline", 18, LobbyUi.Muted,
                TextAlignmentOptions.Left, new Vector2(0, 0), new Vector2(24, 12), new Vector2(420, 26));
            _modeDetail.fontStyle = FontStyles.Normal;
            LobbyUi.Label(mode.transform, "CHANGE", 18, LobbyUi.Yellow, TextAlignmentOptions.Right,
                new Vector2(1, 1), new Vector2(-22, -16), new Vector2(160, 26));

            // The Play button, below the mode card.
            LobbyUi.Button(_play.transform, "Play", LobbyUi.Yellow, LobbyUi.Ink, 58,
                right, new Vector2(-60, 60), new Vector2(460, 120), Play, _click);

            // The match conditions, above the mode card.
            Image match = LobbyUi.Box(_play.transform, "Match", LobbyUi.Panel, right,
                new Vector2(-60, 350), new Vector2(460, 140));
            LobbyUi.Label(match.transform, "MATCH", 18, LobbyUi.Muted, TextAlignmentOptions.Left,
                new Vector2(0, 1), new Vector2(24, -14), new Vector2(300, 26));
            // These rows write the same static choices as the Arena page's time and weather rows.
            ConditionRow(match.transform, "TIME OF DAY", -46,
                () => Shown<TimeOfDay>(MatchSimulation.ChosenTime),
                () => MatchSimulation.ChosenTime = Next(MatchSimulation.ChosenTime));
            ConditionRow(match.transform, "WEATHER", -92,
                () => Shown<Weather>(MatchSimulation.ChosenWeather),
                () => MatchSimulation.ChosenWeather = Next(MatchSimulation.ChosenWeather));

            // The empty party slot beside the character; clicking it picks duos.
            // When a mate goes with you, their figure stands in its place.
            Image slot = LobbyUi.Box(_play.transform, "PartySlot", new Color(1, 1, 1, 0.08f),
                new Vector2(0.5f, 0), new Vector2(340, 120), new Vector2(200, 300));
            // Kept so ShowMode can hide the slot in duos.
            _partyEmpty = slot.gameObject;
            LobbyUi.Clickable(slot, () => SetDuos(true), _click);
            LobbyUi.Label(slot.transform, "+", 90, new Color(1, 1, 1, 0.5f), TextAlignmentOptions.Center,
                new Vector2(0.5f, 0.5f), new Vector2(0, 30), new Vector2(200, 120));
            LobbyUi.Label(slot.transform, "PLAY DUOS\n<size=75%>WITH A BOT TEAM-MATE</size>", 20, LobbyUi.Muted,
                TextAlignmentOptions.Center, new Vector2(0.5f, 0), new Vector2(0, 30), new Vector2(190, 70)).textWrappingMode =
                TMPro.TextWrappingModes.Normal;
            // Built after the slot; BuildPartyMate moves its box to first sibling so it draws
            // behind the page's other elements.
            BuildPartyMate();
            // ShowMode now has both the slot and the mate to swap.
            ShowMode();

            // The player's name, centred beneath the character.
            TMPro.TextMeshProUGUI you = LobbyUi.Label(_play.transform, "YOU", 30, Color.white,
                TextAlignmentOptions.Center, new Vector2(0.5f, 0), new Vector2(0, 22), new Vector2(300, 40));
            you.outlineWidth = 0.2f;

            // What is new, in the bottom-left corner.
            Image news = LobbyUi.Box(_play.transform, "News", LobbyUi.Panel, new Vector2(0, 0),
                new Vector2(60, 60), new Vector2(460, 190));
            LobbyUi.Label(news.transform, "NEW ON THE ISLAND", 18, LobbyUi.Yellow, TextAlignmentOptions.Left,
                new Vector2(0, 1), new Vector2(24, -16), new Vector2(420, 26));
            LobbyUi.Label(news.transform, "ZIPLINES AND WEATHER", 30, Color.white, TextAlignmentOptions.Left,
                new Vector2(0, 1), new Vector2(24, -44), new Vector2(420, 44));
            TMPro.TextMeshProUGUI story = LobbyUi.Label(news.transform,
                "Six ziplines cross the valleys. Matches now fall at dusk or at night, in fog or rain: pick " +
                "them here or leave them to chance.",
                19, new Color(1, 1, 1, 0.8f), TextAlignmentOptions.TopLeft, new Vector2(0, 1),
                new Vector2(24, -94), new Vector2(420, 80));
            story.textWrappingMode = TMPro.TextWrappingModes.Normal;
            story.fontStyle = FontStyles.Normal;
        }

        // ---------------------------------------------------- arena

        /// <summary>The Arena page: its own format, its own rules, and its own Play.</summary>
        private void BuildArena()
        {
            Vector2 right = new Vector2(1, 0);
            Image mode = LobbyUi.Box(_arena.transform, "Mode", LobbyUi.Panel, right,
                new Vector2(-60, 200), new Vector2(460, 130));
            // Stepping the format changes the rules, so the card text and every row are read
            // again.
            LobbyUi.Clickable(mode, () => { ArenaPrefs.Format++; ShowArena(); foreach (var refresh in _rowRefreshes) refresh(); }, _click);
            LobbyUi.Label(mode.transform, "FORMAT", 18, LobbyUi.Muted, TextAlignmentOptions.Left,
                new Vector2(0, 1), new Vector2(24, -14), new Vector2(300, 26));
            // Left empty here; ShowArena, called at the end of BuildArena, fills it.
            _arenaName = LobbyUi.Label(mode.transform, "", 46, Color.white, TextAlignmentOptions.Left,
                new Vector2(0, 1), new Vector2(24, -38), new Vector2(400, 54));
            _arenaDetail = LobbyUi.Label(mode.transform, "", 18, LobbyUi.Muted,
                TextAlignmentOptions.Left, new Vector2(0, 0), new Vector2(24, 12), new Vector2(420, 26));
            _arenaDetail.fontStyle = FontStyles.Normal;
            LobbyUi.Label(mode.transform, "CHANGE", 18, LobbyUi.Yellow, TextAlignmentOptions.Right,
                new Vector2(1, 1), new Vector2(-22, -16), new Vector2(160, 26));
            LobbyUi.Button(_arena.transform, "Play", LobbyUi.Yellow, LobbyUi.Ink, 58,
                right, new Vector2(-60, 60), new Vector2(460, 120), PlayArena, _click);

            // The rules the match is played by, and its conditions. They hold until
            // they are changed.
            Image match = LobbyUi.Box(_arena.transform, "Match", LobbyUi.Panel, right,
                new Vector2(-60, 350), new Vector2(460, 278));
            LobbyUi.Label(match.transform, "MATCH", 18, LobbyUi.Muted, TextAlignmentOptions.Left,
                new Vector2(0, 1), new Vector2(24, -14), new Vector2(300, 26));
            // GAME flips between respawns and rounds; ShowArena runs as well, because the format
            // card's text comes from the same rules.
            ConditionRow(match.transform, "GAME", -46,
                () => ArenaPrefs.GameName(ArenaPrefs.Rules),
                () => { ArenaPrefs.Respawns = !ArenaPrefs.Respawns; ShowArena(); });
            // What a click raises depends on the game: the kill target with respawns, otherwise
            // the round count.
            ConditionRow(match.transform, "TO WIN", -92,
                () => ArenaPrefs.ToWin(ArenaPrefs.Rules),
                () => { if (ArenaPrefs.Respawns) ArenaPrefs.StepKills(1); else ArenaPrefs.Rounds++; });
            // Only respawn games step the time limit; in a rounds game a click changes nothing but
            // still refreshes the rows.
            ConditionRow(match.transform, "TIME LIMIT", -138,
                () => ArenaPrefs.TimeLimit(ArenaPrefs.Rules),
                () => { if (ArenaPrefs.Respawns) ArenaPrefs.StepMinutes(1); });
            ConditionRow(match.transform, "TIME OF DAY", -184,
                () => Shown<TimeOfDay>(MatchSimulation.ChosenTime),
                () => MatchSimulation.ChosenTime = Next(MatchSimulation.ChosenTime));
            ConditionRow(match.transform, "WEATHER", -230,
                () => Shown<Weather>(MatchSimulation.ChosenWeather),
                () => MatchSimulation.ChosenWeather = Next(MatchSimulation.ChosenWeather));

            // What the arena is about, in the bottom-left corner.
            Image about = LobbyUi.Box(_arena.transform, "About", LobbyUi.Panel, new Vector2(0, 0),
                new Vector2(60, 60), new Vector2(460, 190));
            LobbyUi.Label(about.transform, "THE ARENA", 18, LobbyUi.Yellow, TextAlignmentOptions.Left,
                new Vector2(0, 1), new Vector2(24, -16), new Vector2(420, 26));
            LobbyUi.Label(about.transform, "SHORT AND FAST", 30, Color.white, TextAlignmentOptions.Left,
                new Vector2(0, 1), new Vector2(24, -44), new Vector2(420, 44));
            TMPro.TextMeshProUGUI aboutText = LobbyUi.Label(about.transform,
                "Start with a pistol on a small field and find better weapons. " +
                "Rounds: the last team standing takes each one. " +
                "Respawns: back in seconds, the most kills wins.",
                19, new Color(1, 1, 1, 0.8f), TextAlignmentOptions.TopLeft, new Vector2(0, 1),
                new Vector2(24, -94), new Vector2(420, 80));
            aboutText.textWrappingMode = TMPro.TextWrappingModes.Normal;
            aboutText.fontStyle = FontStyles.Normal;
            // Fills the format card now that its labels exist.
            ShowArena();
        }

        /// <summary>
        /// Rebuilt from ArenaPrefs.Rules every time. For free-for-all the place count is shown, so
        /// 8 places gives "8 players, everyone for themselves".
        /// </summary>
        private void ShowArena()
        {
            MatchRules rules = ArenaPrefs.Rules;
            _arenaName.text = ArenaPrefs.FormatName(rules);
            _arenaDetail.text = rules.FreeForAll
                ? $"Arena  ·  {rules.ArenaPlaces} players, everyone for themselves  ·  Offline"
                : "Arena  ·  your team against another  ·  Offline";
        }

        private void PlayArena()
        {
            // Hands the current rules to ArenaFlow and remembers the Arena tab for the return.
            ArenaFlow.Chosen = ArenaPrefs.Rules;
            _returnTab = MenuTab.Arena;
            // Keep the chosen rules for next time.
            PlayerPrefs.Save();
            LeaveFor("Arena");
        }

        /// <summary>
        /// Holds the mate's figure, glow and name; ShowMode shows it only in duos.
        /// </summary>
        private GameObject _partyMate;

        private void BuildPartyMate()
        {
            RectTransform box = new GameObject("PartyMate", typeof(RectTransform)).GetComponent<RectTransform>();
            box.SetParent(_play.transform, false);
            // Placed 300 units right of centre at the bottom, beside the player's character.
            HudElements.Anchor(box, new Vector2(0.5f, 0), new Vector2(300, 0), new Vector2(360, 700));
            box.SetAsFirstSibling();   // behind the avatar and the slot
            _partyMate = box.gameObject;

            Image glow = HudElements.Image(box, "Glow", new Color(0.55f, 0.75f, 1f, 0.25f), new Vector2(300, 80));
            glow.sprite = HudElements.Disc;
            glow.rectTransform.anchorMin = glow.rectTransform.anchorMax = new Vector2(0.5f, 0);
            glow.rectTransform.anchoredPosition = new Vector2(0, 148);

            // The figure exists only with a stage and a made mate; otherwise the box holds just
            // the glow and the name.
            if (_stage != null && PartyMate.Made)
            {
                // The view stays hidden for the first few frames the page is shown,
                // until Update gives it the mate's full-body picture.
                _partyView = new GameObject("View", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
                _partyView.transform.SetParent(box, false);
                _partyView.raycastTarget = false;
                // Disabled until Update assigns the picture, so an empty image never shows.
                _partyView.enabled = false;
                // Shows only the middle of the picture's width: 0.72 / 1.12 ≈ 0.643 of it,
                // starting at (1 - 0.643) / 2 ≈ 0.179, so equal strips are cut from both sides.
                _partyView.uvRect = new Rect((1f - 0.72f / 1.12f) * 0.5f, 0, 0.72f / 1.12f, 1);
                HudElements.Anchor(_partyView.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 120), new Vector2(360, 560));
            }

            // The mate's name in capitals, tagged BOT at 55% size.
            TMPro.TextMeshProUGUI name = LobbyUi.Label(box, PartyMate.Name.ToUpperInvariant() + "  <size=55%>BOT</size>", 30, Color.white,
                TextAlignmentOptions.Center, new Vector2(0.5f, 0), new Vector2(0, 22), new Vector2(400, 40));
            name.outlineWidth = 0.2f;
        }

        // ---------------------------------------------------- modes

        private GameObject BuildModes()
        {
            // A dim full-screen layer that catches raycasts, so clicks can't reach the pages
            // beneath while the picker is open.
            Image screen = HudElements.Fullscreen(_root, "Modes", new Color(0.02f, 0.03f, 0.1f, 0.9f));
            screen.raycastTarget = true;
            LobbyUi.Label(screen.transform, "SELECT MODE", 60, Color.white, TextAlignmentOptions.Center,
                new Vector2(0.5f, 0.5f), new Vector2(0, 330), new Vector2(900, 80));

            // Solo and duos are the working cards: each sets the team size and is listed in
            // _modeFrames for highlighting.
            Image solo = ModeCard(screen.transform, "SOLO", "Battle royale",
                "Last one standing out of 100. You against 99 bots.",
                new Vector2(-250, 90), true, false);
            LobbyUi.Clickable(solo, () => SetDuos(false), _click);
            _modeFrames.Add((solo, false));

            Image duos = ModeCard(screen.transform, "DUOS", "Battle royale",
                "Teams of two: you and a bot team-mate against 49 bot pairs. Last team standing wins.",
                new Vector2(250, 90), false, false);
            LobbyUi.Clickable(duos, () => SetDuos(true), _click);
            _modeFrames.Add((duos, true));

            // Offline and online have no click handler and are not in _modeFrames, so their frames
            // keep the colour given here; online is drawn with LobbyUi.Soon.
            ModeCard(screen.transform, "OFFLINE", "Against bots",
                "Play now on this computer, against bots.",
                new Vector2(-250, -200), true, false, 150);
            ModeCard(screen.transform, "ONLINE", "With other players",
                "Matches with real people over the internet.",
                new Vector2(250, -200), false, true, 150);

            LobbyUi.Button(screen.transform, "Done", LobbyUi.Yellow, LobbyUi.Ink, 32,
                new Vector2(0.5f, 0.5f), new Vector2(0, -380), new Vector2(320, 74),
                () => screen.gameObject.SetActive(false), _click);
            return screen.gameObject;
        }

        /// <summary>
        /// Builds a bordered card: a frame 8 units larger sits behind the card, so 4 units of the
        /// frame's colour show on each side. Returns the frame, whose colour ShowMode changes to
        /// mark the selection.
        /// </summary>
        private Image ModeCard(Transform parent, string title, string kind, string text,
            Vector2 position, bool selected, bool soon, float height = 250)
        {
            Vector2 size = new Vector2(460, height);
            Image frame = LobbyUi.Box(parent, title, selected ? LobbyUi.Yellow : new Color(1, 1, 1, 0.12f),
                new Vector2(0.5f, 0.5f), position, size + new Vector2(8, 8));
            // Cards marked soon use the darker tile, a muted title and dimmer text.
            Image card = LobbyUi.Box(frame.transform, "Card", soon ? LobbyUi.TileDark : LobbyUi.Tile,
                new Vector2(0.5f, 0.5f), Vector2.zero, size);
            LobbyUi.Label(card.transform, kind.ToUpperInvariant(), 18, LobbyUi.Muted, TextAlignmentOptions.Left,
                new Vector2(0, 1), new Vector2(24, -18), new Vector2(400, 26));
            LobbyUi.Label(card.transform, title, 52, soon ? LobbyUi.Muted : Color.white, TextAlignmentOptions.Left,
                new Vector2(0, 1), new Vector2(24, -44), new Vector2(400, 60));
            // The blurb fills the card below the title: at the default height of 250 it gets 130
            // units, and at 150 only 30.
            TMPro.TextMeshProUGUI blurb = LobbyUi.Label(card.transform, text, 20, new Color(1, 1, 1, soon ? 0.5f : 0.85f),
                TextAlignmentOptions.TopLeft, new Vector2(0, 1), new Vector2(24, -108), new Vector2(410, height - 120));
            blurb.textWrappingMode = TMPro.TextWrappingModes.Normal;
            blurb.fontStyle = FontStyles.Normal;
            if (soon) LobbyUi.Soon(card.transform);
            return frame;
        }

        // ---------------------------------------------------- menu

        private GameObject BuildMenu()
        {
            // A faint dim over the screen; clicking anywhere on it closes the menu, with no click
            // sound and no hover transition.
            Image screen = HudElements.Fullscreen(_root, "Menu", new Color(0, 0, 0, 0.35f));
            LobbyUi.Clickable(screen, () => screen.gameObject.SetActive(false), null).transition = Selectable.Transition.None;

            var entries = new System.Collections.Generic.List<(string label, UnityEngine.Events.UnityAction action)>
            {
                ("Settings", () => ShowSettings(true)),
                ("Practice range", () => LeaveFor("Greybox")),
                ("Sound test", () => LeaveFor("SoundTest")),
            };
            // Quit is listed only where GameScenes allows quitting.
            if (GameScenes.CanQuit)
                entries.Add(("Quit", Quit));

            Vector2 size = new Vector2(320, 64);
            // Anchored top-right, just under the bar. Its height is 72 per entry plus 16, so 4
            // entries give 304 and 3 give 232.
            Image panel = LobbyUi.Box(screen.transform, "Panel", new Color(0.04f, 0.06f, 0.16f, 0.97f),
                new Vector2(1, 1), new Vector2(-30, -96), new Vector2(size.x + 24, entries.Count * (size.y + 8) + 16));
            // Entries run down from 12 below the panel's top, each 72 below the last (64 tall plus
            // an 8 gap).
            float y = -12;
            foreach ((string label, UnityEngine.Events.UnityAction action) in entries)
            {
                Image entry = LobbyUi.Box(panel.transform, label, new Color(1, 1, 1, 0.06f),
                    new Vector2(0.5f, 1), new Vector2(0, y), size);
                // Each entry closes the menu before running its action, so the menu is already
                // hidden when the action opens settings or loads a scene.
                LobbyUi.Clickable(entry, () => { screen.gameObject.SetActive(false); action(); }, _click);
                LobbyUi.Label(entry.transform, label.ToUpperInvariant(), 24, Color.white, TextAlignmentOptions.Left,
                    new Vector2(0, 0.5f), new Vector2(22, 0), new Vector2(280, 40));
                y -= size.y + 8;
            }
            return screen.gameObject;
        }

        // ---------------------------------------------------- the online page

        /// <summary>The online page gets its own screen: the lobby is out of the way,
        /// and a connection, a room and a team to build have the page to themselves.</summary>
        private void ShowOnline(bool shown)
        {
            // Arms the portrait capture when the online page opens and tries it at once; if the
            // stage is not yet lit, Update keeps trying.
            _keepOnlinePortrait = shown;
            KeepOnlinePortrait();
            _online.gameObject.SetActive(shown);
            _lobby.SetActive(!shown);
            // The character stays visible on the other tabs, and on the online page only while the
            // panel reports it is in its lobby.
            if (_character != null) _character.gameObject.SetActive(!shown || _online.InLobby);
        }

        /// <summary>Set when the online page is shown, until the player's portrait
        /// has been kept from a lit stage.</summary>
        private bool _keepOnlinePortrait;

        /// <summary>
        /// Keeps the player's portrait for online play, once per opening of the online page. It
        /// waits while a stage exists but is not lit; without a stage it keeps a null portrait
        /// straight away.
        /// </summary>
        private void KeepOnlinePortrait()
        {
            if (!_keepOnlinePortrait
                || (_stage != null && !_stage.Lit)) return;
            _keepOnlinePortrait = false;
            Texture portrait = _stage != null ? _stage.Thumbnail(_look, LobbyStage.Framing.Portrait, 300) : null;
            // Only the player's portrait is kept; the mate's slot is passed as null.
            PartyMate.KeepPortraits(portrait, null);
        }

        /// <summary>Settings takes the place of the page while shown, and goes back
        /// to the current tab when closed.</summary>
        private void ShowSettings(bool shown)
        {
            // Settings hides the online screen, the lobby and the character. Closing goes through
            // ShowTab, which restores whatever the current tab uses.
            _settings.SetActive(shown);
            if (shown)
            {
                _online.gameObject.SetActive(false);
                _lobby.SetActive(false);
                if (_character != null) _character.gameObject.SetActive(false);
            }
            else ShowTab(_tab);
        }

        /// <summary>
        /// No session, or a role other than host or client, reads as offline.
        /// </summary>
        private static string StatusText()
        {
            NetSession session = NetSession.Instance;
            if (session == null) return "OFFLINE  ·  VS BOTS";
            return session.Current switch
            {
                NetSession.Role.Host   => "ONLINE  ·  HOSTING",
                NetSession.Role.Client => "ONLINE  ·  IN A ROOM",
                _ => "OFFLINE  ·  VS BOTS",
            };
        }

        private void Update()
        {
            // Retried each frame until the stage is lit; once the flag is cleared it does nothing.
            KeepOnlinePortrait();
            if (_status != null)
            {
                string want = StatusText();
                // Compared first so the label is written only when the text actually changes.
                if (_status.text != want) _status.text = want;
            }

            // The mate's figure, swapped in a few frames after the page is shown.
            // See BuildPartyMate.
            if (_partyView != null && !_partyView.enabled && _partyMate.activeInHierarchy && ++_partyFrames > 3)
            {
                // The counter grows only while the view waits and the mate is showing, so the
                // picture is made on the fourth such frame; after the view is enabled, this never
                // runs again.
                _partyView.texture = _stage.Thumbnail(PartyMate.Look, LobbyStage.Framing.FullBody, 560);
                _partyView.enabled = true;
            }

            // Read every frame so the music follows the settings screen while it is open.
            if (_musicSource != null) _musicSource.volume = UserSettings.Volume(SoundCategory.Music);

            // Time in minutes, taken from unscaled time so the drift does not depend on
            // Time.timeScale.
            float t = Time.unscaledTime / 60f;
            // Zoom swings between 1 and 1 - drift once every two minutes. Example with drift 0.06
            // at t = 0.5: sin(π/2) = 1, so zoom is 0.94.
            float zoom = 1f - _drift * (0.5f + 0.5f * Mathf.Sin(t * Mathf.PI * 2f * 0.5f));
            // A sideways pan of up to drift / 2 either way, repeating about every 3.3 minutes; at
            // t = 0.5 it is 0.03 × sin(0.3π) ≈ 0.024.
            float pan = _drift * 0.5f * Mathf.Sin(t * Mathf.PI * 2f * 0.3f);
            // The view is a centred square of the zoom's size, shifted by the pan: at t = 0.5, x =
            // 0.03 + 0.024 ≈ 0.054, y = 0.03, and the size is 0.94.
            _image.uvRect = new Rect((1f - zoom) * 0.5f + pan, (1f - zoom) * 0.5f, zoom, zoom);
        }

        /// <summary>
        /// Reachable only from the menu entry, which exists only when GameScenes.CanQuit is true.
        /// </summary>
        private static void Quit() { Application.Quit(); }

        /// <summary>
        /// A drift of 0 holds the background still at its full extent, with uvRect (0, 0, 1, 1).
        /// </summary>
        [SerializeField, Tooltip("How much the background drifts and zooms over a minute.")]
        private float _drift = 0.06f;
        /// <summary>
        /// Shown at the bottom-left by Awake; Configure can also set it.
        /// </summary>
        [SerializeField] private string _version = "";

        /// <summary>
        /// Values 0 to 3 index TabX, TabWidth and _tabs, so this order must stay in step with the
        /// top bar.
        /// </summary>
        private enum MenuTab { Play, Arena, Online, Locker }
    }
}
