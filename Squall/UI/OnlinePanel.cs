/*
 * Drives the online menu as one MonoBehaviour. It has a browse view with name, join-by-code,
 * hosting and network-test controls beside a paged list of public matches, plus a host form, a
 * password prompt and the match lobby. Build adds the component and Layout constructs all four
 * views once; after that, Update picks the active view each frame from the session's role, the
 * _hosting flag and the pending password match, and redraws text at most every RefreshSeconds. The
 * match list comes from MatchBrowser one request at a time: on a timer, after a pause in typing a
 * search, or on demand. In the room, the panel reads the lobby and NetSession to show status,
 * readiness, players in team pairs and the player's team-mate, and sends ready, start, kick, team
 * and partner choices back through OnlineGame.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Squall.Audio;
using Squall.Characters;
using Squall.Net;
using Squall.Online;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Squall.UI
{
    /// <summary>Online play: browse, host or join, then the match lobby.</summary>
    public sealed class OnlinePanel : MonoBehaviour
    {
        /// <summary>
        /// Base of the share link CopyLink builds; CodeFromUrl reads the join parameter back out of
        /// such a link.
        /// </summary>
        const string PlayUrl = "https://squall.example/play/";
        /// <summary>
        /// PlayerPrefs keys under which the player's name and last host settings persist between
        /// runs; HostNow writes every host key and LayoutHostForm reads them back.
        /// </summary>
        const string NameKey = "Net.Name";
        const string MatchNameKey = "Net.MatchName";
        const string MaxPlayersKey = "Net.MaxPlayers";
        const string ListedKey = "Net.Listed";
        const string ModeKey = "Net.Mode";
        const string HostArenaKey = "Net.HostArena";
        /// <summary>
        /// Seconds between redraws of the status texts and the room; setting _nextRefresh to zero
        /// makes the next Update redraw at once.
        /// </summary>
        const float RefreshSeconds = 0.25f;
        /// <summary>
        /// Seconds between automatic list requests while the browse view is up; each request pushes
        /// the next one this far ahead.
        /// </summary>
        const float ListSeconds = 10f;
        /// <summary>
        /// Delay after a keystroke in the search box before Update asks for a new list, so typing a
        /// name costs one request instead of one per letter.
        /// </summary>
        const float SearchPause = 0.4f;
        /// <summary>
        /// Rows are built once and reused for every page; Pages divides the match count by this.
        /// </summary>
        const int RowsPerPage = 6;

        /// <summary>
        /// Extra latency steps in seconds that NextLatency cycles through; the browse view shows
        /// them in milliseconds, so 0.05 reads as 50 ms and 0 as OFF.
        /// </summary>
        static readonly double[] Latencies = { 0, 0.05, 0.1, 0.2 };
        /// <summary>
        /// Max player choices indexed by _maxIndex; 0 is shown as NO LIMIT and is passed to the
        /// session as such.
        /// </summary>
        static readonly int[] MaxPlayerChoices = { 0, 2, 4, 8, 16, 32, 50 };

        /// <summary>
        /// Colour of the full-screen backing while browsing; ShowStage swaps it for
        /// LobbyScreenColor while the room is up.
        /// </summary>
        static readonly Color ScreenColor = new(0.05f, 0.06f, 0.10f, 0.92f);
        /// <summary>The back screen in the lobby: a whisper of dark over the room.</summary>
        static readonly Color LobbyScreenColor = new(0.03f, 0.04f, 0.12f, 0.35f);
        /// <summary>
        /// Anchor points handed to the LobbyUi helpers: centre, top middle, top left and top right
        /// of the parent.
        /// </summary>
        static readonly Vector2 Center = new(0.5f, 0.5f);
        static readonly Vector2 Top = new(0.5f, 1f);
        static readonly Vector2 TopLeft = new(0f, 1f);
        static readonly Vector2 TopRight = new(1f, 1f);
        /// <summary>
        /// Text colour for a listed match still in its lobby and for a READY player.
        /// </summary>
        static readonly Color Green = new(0.55f, 1f, 0.60f);
        /// <summary>
        /// Indexed by a member's team as ShowTeam clamps it: 0 any, 1 blue, 2 red.
        /// </summary>
        static readonly string[] TeamNames =
        {
            "ANY TEAM", "<color=#5AA6FF>BLUE TEAM</color>", "<color=#FF6A5A>RED TEAM</color>",
        };
        /// <summary>
        /// Button colours by the same team index; for team 0 ShowTeam uses LobbyUi.Tile instead.
        /// </summary>
        static readonly Color[] TeamColors =
        {
            new(1f, 1f, 1f, 0.15f), new(0.2f, 0.45f, 0.95f), new(0.9f, 0.25f, 0.22f),
        };

        /// <summary>
        /// The shared OnlineGame and its session, taken in Build; the room is read from them on
        /// every refresh.
        /// </summary>
        OnlineGame _game;
        NetSession _session;
        /// <summary>
        /// Click sound handed to every button and clickable the panel builds, so it must be set
        /// before Layout.
        /// </summary>
        SoundSet _click;

        /// <summary>
        /// _notice is the yellow line under the title that carries errors and why a room ended;
        /// most actions clear it.
        /// </summary>
        TextMeshProUGUI _title, _notice;

        GameObject _browse;
        TMP_InputField _name, _code, _search;
        TextMeshProUGUI _found, _relay, _lag, _page;
        GameObject _previous, _next;
        /// <summary>
        /// The rows are fixed; _matches holds the whole last answer, which _pageIndex slices into
        /// pages of RowsPerPage.
        /// </summary>
        readonly Row[] _rows = new Row[RowsPerPage];
        MatchListing[] _matches = Array.Empty<MatchListing>();
        /// <summary>
        /// _total is the count the browser reported and only feeds the found text; paging comes
        /// from _matches.Length.
        /// </summary>
        int _total, _pageIndex;
        /// <summary>
        /// _listing is true while a request is in flight; _listAgain records that another was asked
        /// for meanwhile, and OnList sends it.
        /// </summary>
        bool _listing, _listAgain;
        /// <summary>
        /// Unscaled time at which Update sends the next automatic list request.
        /// </summary>
        float _nextList;
        /// <summary>
        /// Error text from the last answer, or null; when set it replaces the match count in the
        /// found label.
        /// </summary>
        string _listError;

        GameObject _hostForm;
        TMP_InputField _matchName, _hostPassword;
        /// <summary>
        /// Index into MaxPlayerChoices, not a player count.
        /// </summary>
        int _maxIndex;
        bool _hostArena;
        bool _hostDuos;
        /// <summary>
        /// True hosts a match on the public list; false means it can be joined by code only.
        /// </summary>
        bool _listed = true;
        Image _royaleFrame, _arenaFrame;
        GameObject _royaleOptions, _arenaOptions;
        TextMeshProUGUI _hostNote;
        /// <summary>
        /// Each host-form value label, paired with the function that produces its text;
        /// ShowHostForm runs them all after any change.
        /// </summary>
        readonly List<(TextMeshProUGUI text, Func<string> shown)> _hostRows = new();

        /// <summary>The rules of the match being hosted, from the options on screen.</summary>
        MatchRules HostRules
        {
            get
            {
                // Battle royale gets a team size of 2 for duos and 1 for solo; the arena takes its
                // rules from ArenaPrefs, which the arena rows edit directly.
                if (!_hostArena)
                {
                    return MatchRules.BattleRoyale(_hostDuos ? 2 : 1);
                }
                return ArenaPrefs.Rules;
            }
        }

        GameObject _prompt;
        TextMeshProUGUI _promptTitle;
        TMP_InputField _promptPassword;
        /// <summary>
        /// While non-null, the password prompt is shown over the browse view; Cancel and
        /// JoinPrompted set it back to null.
        /// </summary>
        MatchListing _promptMatch;

        const int MembersPerPage = 8;

        /// <summary>
        /// The team-mate figure drawn beside the room; ShowMate fills and toggles it.
        /// </summary>
        GameObject _mate;
        RawImage _mateView;
        TextMeshProUGUI _mateName;
        /// <summary>
        /// Key of the team-mate look last captured, so ShowMate renders a new picture only when the
        /// look changes; null while no mate is shown.
        /// </summary>
        string _mateShown;

        GameObject _room;
        Image _screen;
        /// <summary>
        /// Optional stage that renders portraits and the team-mate; _showStage is told when the
        /// room appears or goes away.
        /// </summary>
        LobbyStage _stage;
        Action<bool> _showStage;
        /// <summary>
        /// The room state last passed to _showStage; ShowStage acts only when it changes.
        /// </summary>
        bool _stageShown;
        TextMeshProUGUI _status, _roomCode, _roomDetail, _members;
        TextMeshProUGUI _memberPage;
        GameObject _previousMembers, _nextMembers;
        /// <summary>
        /// Page of the player list, clamped by ShowMembers on each refresh in case players have
        /// left.
        /// </summary>
        int _memberPageIndex;
        readonly MemberRow[] _memberRows = new MemberRow[MembersPerPage];
        /// <summary>
        /// Reused buffer that MembersInPairs fills on each refresh.
        /// </summary>
        readonly List<MatchLobby.Member> _shownMembers = new();
        /// <summary>
        /// _start and _ready occupy the same spot; ShowRoom shows the start button to the host and
        /// the ready button to everyone else.
        /// </summary>
        GameObject _copy, _start, _ready;
        TextMeshProUGUI _startLabel, _readyLabel;
        Image _startBox, _readyBox;
        /// <summary>
        /// Practice range button, shown only beside a lit start button.
        /// </summary>
        GameObject _startRange;

        /// <summary>
        /// True while the host form is open; Cancel and HostNow clear it.
        /// </summary>
        bool _hosting;
        /// <summary>
        /// Whether the previous Update saw the player in a room, so the frame on which they leave
        /// it can be detected.
        /// </summary>
        bool _wasInRoom;
        /// <summary>
        /// Set by Leave so the notice stays blank when the room ends because the player left;
        /// cleared once they are out of the room.
        /// </summary>
        bool _leftOnPurpose;
        /// <summary>
        /// Asks Update to focus the password field once the prompt is active.
        /// </summary>
        bool _focusPassword;
        float _nextRefresh;
        /// <summary>
        /// _joinRoom is the code of the last join, kept so a password refusal can ask again for
        /// that room; _joinShown is the name its prompt shows.
        /// </summary>
        string _joinRoom;
        string _joinShown;

        /// <summary>A player's row below the header, 66 px apart.</summary>
        sealed class MemberRow
        {
            public GameObject Root;
            public RawImage Portrait;
            public TextMeshProUGUI Name, State, Ping;
            public GameObject Kick;
            /// <summary>
            /// The member shown on the row at the last refresh; the kick closure reads it at click
            /// time, so a reused row acts on whoever it shows now.
            /// </summary>
            public int Id;

            // The team button, in duos or an arena with teams.
            public GameObject Team;
            public Image TeamBox;
            public TextMeshProUGUI TeamLabel;
            /// <summary>
            /// Player id sent to SetPartner when the team button is clicked; -1 for SPLIT and
            /// ASKED.
            /// </summary>
            public int TeamWants;
        }

        /// <summary>One listed match's line on screen.</summary>
        sealed class Row
        {
            public GameObject Root;
            /// <summary>
            /// Dims the rows of matches from another version.
            /// </summary>
            public CanvasGroup Group;
            public TextMeshProUGUI Name, Mode, Players, State;
            public Button Button;
            public TextMeshProUGUI ButtonLabel;
        }

        /// <summary>
        /// Build the screen. When a stage is given, it draws the players' portraits in the
        /// room, and showStage is told when the room is up.
        /// </summary>
        public static OnlinePanel Build(Transform parent, SoundSet click,
            LobbyStage stage = null, Action<bool> showStage = null)
        {
            // The backing catches raycasts so clicks do not fall through to whatever lies behind
            // the panel.
            Image back = HudElements.Fullscreen(parent, "Online", ScreenColor);
            back.raycastTarget = true;
            var panel = back.gameObject.AddComponent<OnlinePanel>();
            panel._game = OnlineGame.GetOrCreate();
            panel._session = panel._game.Session;
            panel._click = click;
            panel._screen = back;
            panel._stage = stage;
            panel._showStage = showStage;
            // Runs last because the builders hand _click and the other fields to their callbacks.
            panel.Layout(back.transform);
            return panel;
        }

        /// <summary>A letter someone types into a code: upper case, letters and digits only.</summary>
        public static char CodeCharacter(char added)
        {
            // Returning '\0' makes the input field drop the character, so anything outside ASCII
            // letters and digits never enters a code; 'a' becomes 'A'.
            if (added >= 128 || !char.IsLetterOrDigit(added))
            {
                return '\0';
            }
            return char.ToUpperInvariant(added);
        }

        /// <summary>The ?join=CODE a share link carries from the href on the home page, if any.</summary>
        public static string CodeFromUrl()
        {
            // Overload that reads the address the running player reports.
            return CodeFromUrl(Application.absoluteURL);
        }

        /// <summary>
        /// Finds the first join parameter between '?' and any '#', then reads and upper-cases the
        /// letters and digits after it. For "...?map=2&amp;join=ab12#x" the loop checks "map=2",
        /// moves to the '&amp;', matches "join=" and returns "AB12". No query, a '#' before the
        /// '?', no join parameter or an empty value all give null.
        /// </summary>
        public static string CodeFromUrl(string url)
        {
            // A null address is treated as empty, which ends in null below.
            url ??= "";
            int query = url.IndexOf('?');
            int fragment = url.IndexOf('#');
            // A '?' after the '#' belongs to the fragment, not to a query.
            if (query < 0 || fragment >= 0 && fragment < query)
            {
                return null;
            }
            int end = fragment >= 0 ? fragment : url.Length;

            // "join" among the parameters, as a whole name, first one winning.
            int value = -1;
            // i sits on the '?' or an '&', so each name starts at i + 1. IndexOf returns -1 when
            // no '&' is left, which ends the loop, as does an '&' at or past the fragment.
            for (int i = query; i >= 0 && i < end; i = url.IndexOf('&', i + 1))
            {
                // Compares five characters case-insensitively, so JOIN= also matches. A name that
                // only ends in join, such as rejoin=, does not, because the match has to start
                // right after the separator.
                if (string.Compare(url, i + 1, "join=", 0, 5,
                        StringComparison.OrdinalIgnoreCase) == 0)
                {
                    value = i + 1;
                    break;
                }
            }
            if (value < 0)
            {
                return null;
            }

            // Steps past "join="; the value ends at the first character that is not a letter or
            // digit, such as '&' or '#'.
            value += 5;
            int stop = value;
            while (stop < url.Length && char.IsLetterOrDigit(url[stop]))
            {
                stop++;
            }
            // An empty value, as in "join=&", gives null instead of an empty code.
            return stop > value ? url.Substring(value, stop - value).ToUpperInvariant() : null;
        }

        /// <summary>Whether the room screen is up: the stage belongs to it, not the menu.</summary>
        public bool InLobby => _stageShown;

        void Layout(Transform screen)
        {
            // All four views are built here and stay in the hierarchy; Update only switches them
            // on and off.
            _title = LobbyUi.Label(screen, "PLAY ONLINE", 64, Color.white,
                TextAlignmentOptions.Center, Center, new Vector2(0, 410), new Vector2(900, 80));
            _notice = LobbyUi.Label(screen, "", 24, LobbyUi.Yellow,
                TextAlignmentOptions.Center, Center, new Vector2(0, 350), new Vector2(1500, 40));
            _notice.fontStyle = FontStyles.Normal;

            _browse = Container(screen, "Browse");
            LayoutBrowse(_browse.transform);

            _hostForm = Container(screen, "Host");
            LayoutHostForm(_hostForm.transform);

            _room = Container(screen, "Room");
            LayoutRoom(_room.transform);

            // Built last, so as the later sibling the prompt draws over the browse view.
            _prompt = Container(screen, "Password");
            LayoutPrompt(_prompt.transform);
        }

        /// <summary>
        /// A stretched empty rect that fills its parent and serves as the root of one view.
        /// </summary>
        static GameObject Container(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return go;
        }

        // ---------------- Browse ----------------

        void LayoutBrowse(Transform view)
        {
            // Left column, laid out from the top down by lowering y after each control.
            var left = LobbyUi.Box(view, "You", LobbyUi.Panel, Center,
                new Vector2(-660, 10), new Vector2(520, 620)).transform;
            float y = -20;
            Caption(left, "YOUR NAME", 0, y, 460);
            _name = Field(left, "Name", new Vector2(0, y - 30), new Vector2(460, 56), "NAME", 30, NetProtocol.MaxNameLength);
            // The saved name, or a fresh Player### name when none is stored; SaveName cleans and
            // stores it when editing ends.
            _name.text = SavedName();
            _name.onEndEdit.AddListener(SaveName);

            y -= 112;
            Caption(left, "JOIN WITH A CODE", 0, y, 460);
            y -= 30;
            _code = Field(left, "Code", new Vector2(-80, y), new Vector2(300, 64), "CODE", 38, 8, spacing: 8);
            // Replaces the angle-bracket filter that Field installed, so the code field takes only
            // ASCII letters and digits, upper-cased.
            _code.onValidateInput = (_, _, added) => CodeCharacter(added);
            _code.onSubmit.AddListener((code) => Join(code));
            LobbyUi.Button(left, "Join", LobbyUi.Tile, Color.white, 28, Top,
                new Vector2(160, y), new Vector2(140, 64), () => Join(_code.text), _click);

            y -= 100;
            // Only builds that can host get the host button; the others see a line saying why.
            if (NetSession.CanHost)
            {
                LobbyUi.Button(left, "Host a match", LobbyUi.Yellow, LobbyUi.Ink, 30, Top,
                    new Vector2(0, y), new Vector2(460, 70), OpenHostForm, _click);
            }
            else
            {
                var only = LobbyUi.Label(left, "ONLY THE DESKTOP APP CAN HOST", 20, LobbyUi.Muted,
                    TextAlignmentOptions.Center, Top, new Vector2(0, y - 15), new Vector2(460, 40));
                only.fontStyle = FontStyles.Normal;
            }

            y -= 120;
            Caption(left, "NETWORK TEST", 0, y, 460);
            y -= 30;
            Image relayBox = LobbyUi.Box(left, "RelayOnly", LobbyUi.TileDark, Top,
                new Vector2(-117, y), new Vector2(226, 50));
            _relay = LobbyUi.Label(relayBox.transform, "", 18, Color.white,
                TextAlignmentOptions.Center, Center, Vector2.zero, new Vector2(216, 46));
            // The box text is not set here; the next refresh in Update rewrites _relay from the
            // session.
            LobbyUi.Clickable(relayBox, () => _session.RelayOnly = !_session.RelayOnly, _click);
            Image lagBox = LobbyUi.Box(left, "ExtraLatency", LobbyUi.TileDark, Top,
                new Vector2(117, y), new Vector2(226, 50));
            _lag = LobbyUi.Label(lagBox.transform, "", 18, Color.white,
                TextAlignmentOptions.Center, Center, Vector2.zero, new Vector2(216, 46));
            LobbyUi.Clickable(lagBox, NextLatency, _click);

            var right = LobbyUi.Box(view, "Matches", LobbyUi.Panel, Center,
                new Vector2(250, 10), new Vector2(1180, 620)).transform;
            _search = Field(right, "Search", new Vector2(-282, -24), new Vector2(560, 56),
                "SEARCH BY NAME", 26, 24);
            // Typing resets to the first page and redraws the current answer at once, then
            // postpones the automatic request by SearchPause so the server is asked once typing
            // stops.
            _search.onValueChanged.AddListener((_) =>
            {
                _pageIndex = 0;
                ShowList();
                _nextList = Time.unscaledTime + SearchPause;
            });
            // Enter asks for the list at once.
            _search.onSubmit.AddListener((_) => RequestList());
            LobbyUi.Button(right, "Refresh", LobbyUi.Tile, Color.white, 22, Top,
                new Vector2(108, -24), new Vector2(180, 56), () => RequestList(), _click);
            _found = LobbyUi.Label(right, "", 20, LobbyUi.Muted,
                TextAlignmentOptions.Right, TopRight, new Vector2(-28, -36), new Vector2(360, 32));
            _found.fontStyle = FontStyles.Normal;

            Header(right, "MATCH", 48);
            Header(right, "MODE", 528);
            Header(right, "PLAYERS", 638);
            Header(right, "STATE", 768);
            for (int i = 0; i < RowsPerPage; i++)
            {
                _rows[i] = BuildRow(right, i);
            }

            _previous = LobbyUi.Button(right, "<", LobbyUi.TileDark, Color.white, 26, Top,
                new Vector2(-90, -548), new Vector2(64, 50), () => TurnPage(-1), _click).gameObject;
            _page = LobbyUi.Label(right, "", 22, Color.white, TextAlignmentOptions.Center, Top,
                new Vector2(0, -556), new Vector2(100, 34));
            _next = LobbyUi.Button(right, ">", LobbyUi.TileDark, Color.white, 26, Top,
                new Vector2(90, -548), new Vector2(64, 50), () => TurnPage(1), _click).gameObject;
        }

        /// <summary>
        /// Column heading above the match rows, 102 px below the top, at the given x.
        /// </summary>
        static void Header(Transform parent, string text, float x)
        {
            LobbyUi.Label(parent, text, 18, LobbyUi.Muted, TextAlignmentOptions.Left, TopLeft,
                new Vector2(x, -102), new Vector2(200, 26));
        }

        /// <summary>
        /// Rows sit 64 px apart, starting 140 px below the top. Each row's Join button captures its
        /// own index, and JoinListed maps it to a match on the current page.
        /// </summary>
        Row BuildRow(Transform parent, int index)
        {
            Image back = LobbyUi.Box(parent, "Row" + index,
                new Color(1, 1, 1, 0.06f), Top, new Vector2(0, -140 - index * 64), new Vector2(1124, 56));
            var row = new Row { Root = back.gameObject, Group = back.gameObject.AddComponent<CanvasGroup>() };
            var middle = new Vector2(0, 0.5f);
            row.Name = Cell(back.transform, middle, 20, 470);
            row.Name.fontStyle = FontStyles.Normal;
            row.Mode = Cell(back.transform, middle, 500, 100);
            row.Players = Cell(back.transform, middle, 610, 120);
            row.State = Cell(back.transform, middle, 740, 220);
            row.Button = LobbyUi.Button(back.transform, "Join", LobbyUi.Yellow, LobbyUi.Ink, 20, new Vector2(1, 0.5f),
                new Vector2(-8, 0), new Vector2(140, 44), () => JoinListed(index), _click);
            row.ButtonLabel = row.Button.GetComponentInChildren<TextMeshProUGUI>();
            return row;
        }

        /// <summary>A line of a match's row, ellipsized so a long name cannot shove the rest off the page.</summary>
        static TextMeshProUGUI Cell(Transform row, Vector2 anchor, float x, float width)
        {
            var label = LobbyUi.Label(row, "", 22, Color.white, TextAlignmentOptions.Left, anchor,
                new Vector2(x, 0), new Vector2(width, 40));
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            return label;
        }

        // ---------------- Hosting ----------------

        const float FormColumn = 650;
        /// <summary>
        /// Centres of the host form's two columns, each FormColumn wide.
        /// </summary>
        const float FormLeft = -335;
        const float FormRight = 335;

        void LayoutHostForm(Transform view)
        {
            Transform form = LobbyUi.Box(view, "Form", LobbyUi.Panel, Center,
                new Vector2(0, -30), new Vector2(1400, 700)).transform;
            LobbyUi.Label(form, "CREATE A MATCH", 40, Color.white, TextAlignmentOptions.Center, Top,
                new Vector2(0, -22), new Vector2(900, 50));

            // The game comes first, both forms are built, and each line knows how to show
            // which form's value it carries.
            _hostArena = PlayerPrefs.GetInt(HostArenaKey, 0) != 0;
            // Duos were saved as 2 under ModeKey and solo as 1; any value of 2 or more restores
            // duos, and a missing key means solo.
            _hostDuos = PlayerPrefs.GetInt(ModeKey, 1) >= 2;
            // A saved count that is not among MaxPlayerChoices makes IndexOf return -1, which Max
            // turns into index 0, NO LIMIT; a missing key also gives 0.
            _maxIndex = Mathf.Max(0, Array.IndexOf(MaxPlayerChoices, PlayerPrefs.GetInt(MaxPlayersKey, 0)));
            // Listed unless the player last chose code only.
            _listed = PlayerPrefs.GetInt(ListedKey, 1) != 0;

            // A card only flips _hostArena; ModeCard's click handler then redraws the form.
            _royaleFrame = ModeCard(form, "BATTLE ROYALE",
                "The island: up to 100, solo or duos, bots fill the rest",
                FormLeft, () => _hostArena = false);
            _arenaFrame = ModeCard(form, "ARENA",
                "A small field: team against team or everyone for themselves",
                FormRight, () => _hostArena = true);

            Caption(form, "GAME", FormLeft, -236, FormColumn);
            // The royale and arena option columns share one position, and ShowHostForm activates
            // just one of them.
            _royaleOptions = Column(form, "RoyaleOptions", FormLeft);
            // The step is ignored, so either arrow toggles between solo and duos.
            ChoiceRow(_royaleOptions.transform, "TEAMS", 0,
                () => _hostDuos ? "DUOS" : "SOLO",
                (_) => _hostDuos = !_hostDuos);

            _arenaOptions = Column(form, "ArenaOptions", FormLeft);
            // Arena rows write straight into ArenaPrefs and read their text back from
            // ArenaPrefs.Rules, so HostRules sees each change.
            ChoiceRow(_arenaOptions.transform, "FORMAT", 0,
                () => ArenaPrefs.FormatName(ArenaPrefs.Rules),
                (step) => ArenaPrefs.Format += step);
            ChoiceRow(_arenaOptions.transform, "GAME", -66,
                () => ArenaPrefs.GameName(ArenaPrefs.Rules),
                (_) => ArenaPrefs.Respawns = !ArenaPrefs.Respawns);
            // TO WIN edits kills in respawn games and rounds otherwise.
            ChoiceRow(_arenaOptions.transform, "TO WIN", -132,
                () => ArenaPrefs.ToWin(ArenaPrefs.Rules),
                (step) =>
                {
                    if (ArenaPrefs.Respawns)
                    {
                        ArenaPrefs.StepKills(step);
                    }
                    else
                    {
                        ArenaPrefs.Rounds += step;
                    }
                });
            // Without respawns, the time limit cannot be stepped.
            ChoiceRow(_arenaOptions.transform, "TIME LIMIT", -198,
                () => ArenaPrefs.TimeLimit(ArenaPrefs.Rules),
                (step) =>
                {
                    if (ArenaPrefs.Respawns)
                    {
                        ArenaPrefs.StepMinutes(step);
                    }
                });

            // Placed under whichever option column is shown; ShowHostForm moves it.
            _hostNote = LobbyUi.Label(form, "", 19, LobbyUi.Muted, TextAlignmentOptions.TopLeft, Top,
                new Vector2(FormLeft, -540), new Vector2(FormColumn, 60));
            _hostNote.fontStyle = FontStyles.Normal;
            _hostNote.textWrappingMode = TextWrappingModes.Normal;

            Caption(form, "MATCH NAME", FormRight, -236, FormColumn);
            _matchName = Field(form, "MatchName", new Vector2(FormRight, -266),
                new Vector2(FormColumn, 56), "", 28, MatchListing.MaxNameLength);
            // The last match name used. While the field is empty, Update shows DefaultName of the
            // player's name as its placeholder.
            _matchName.text = PlayerPrefs.GetString(MatchNameKey, "");
            Caption(form, "PASSWORD (OPTIONAL)", FormRight, -334, FormColumn);
            // The password is not saved; each new form starts with it empty.
            _hostPassword = Field(form, "HostPassword", new Vector2(FormRight, -364),
                new Vector2(FormColumn, 56), "NONE", 28, NetProtocol.MaxPasswordLength, password: true);

            GameObject room = Column(form, "Room", FormRight);
            ((RectTransform)room.transform).anchoredPosition = new Vector2(FormRight, -440);
            ChoiceRow(room.transform, "WHO CAN JOIN", 0,
                () => _listed ? "ANYONE (LISTED)" : "<color=#FFDB2E>CODE ONLY</color>",
                (_) => _listed = !_listed);
            // Steps wrap around: one step back from NO LIMIT gives (0 - 1 + 7) % 7 = 6, which is
            // 50, and one step forward from 50 returns to NO LIMIT.
            ChoiceRow(room.transform, "MAX PLAYERS", -66,
                () => MaxPlayerChoices[_maxIndex] > 0 ? MaxPlayerChoices[_maxIndex].ToString() : "NO LIMIT",
                (step) => _maxIndex = (_maxIndex + step + MaxPlayerChoices.Length) % MaxPlayerChoices.Length);

            LobbyUi.Button(form, "Cancel", new Color(1, 1, 1, 0.12f), Color.white, 26, Top,
                new Vector2(-190, -612), new Vector2(340, 70), () => _hosting = false, _click);
            LobbyUi.Button(form, "Create", LobbyUi.Yellow, LobbyUi.Ink, 32, Top,
                new Vector2(190, -612), new Vector2(340, 70), HostNow, _click);

            // Fills every value and the note before the form is first shown; the frames, columns
            // and note above must already exist.
            ShowHostForm();
        }

        /// <summary>One of the two cards choosing battle royale or the arena.</summary>
        Image ModeCard(Transform parent, string title, string about, float x, Action pick)
        {
            // The frame is a box 8 px larger than the card and sits behind it; ShowHostForm
            // colours it yellow to mark the chosen mode.
            Image frame = LobbyUi.Box(parent, title, LobbyUi.Yellow, Top,
                new Vector2(x, -86), new Vector2(658, 128));
            Image card = LobbyUi.Box(frame.transform, "Card", LobbyUi.Tile, Center,
                Vector2.zero, new Vector2(FormColumn, 120));
            LobbyUi.Label(card.transform, title, 44, Color.white, TextAlignmentOptions.Left,
                new Vector2(0, 1), new Vector2(26, -16), new Vector2(610, 54));
            LobbyUi.Label(card.transform, about, 19, new Color(1, 1, 1, 0.8f),
                TextAlignmentOptions.Left, new Vector2(0, 0), new Vector2(26, 16),
                new Vector2(610, 30)).fontStyle = FontStyles.Normal;
            LobbyUi.Clickable(card, () => { pick(); ShowHostForm(); }, _click);
            return frame;
        }

        /// <summary>
        /// An empty, top-anchored column at x, starting 266 px down; callers may move it
        /// afterwards.
        /// </summary>
        static GameObject Column(Transform parent, string name, float x)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = Top;
            rt.pivot = new Vector2(0.5f, 1);
            rt.anchoredPosition = new Vector2(x, -266);
            rt.sizeDelta = new Vector2(FormColumn, 300);
            return go;
        }

        /// <summary>A setting with ◀ ▶ arrows; binds the state as it is clicked.</summary>
        void ChoiceRow(Transform column, string name, float y,
            Func<string> shown, Action<int> step)
        {
            // A click anywhere on the row steps forward and the arrows step either way; every path
            // then redraws the whole form through ShowHostForm.
            Image row = LobbyUi.Box(column, name, LobbyUi.TileDark, Top,
                new Vector2(0, y), new Vector2(FormColumn, 56));
            LobbyUi.Label(row.transform, name, 20, Color.white, TextAlignmentOptions.Left,
                new Vector2(0, 0.5f), new Vector2(22, 0), new Vector2(240, 40));
            TextMeshProUGUI value = LobbyUi.Label(row.transform, "", 22, LobbyUi.Yellow,
                TextAlignmentOptions.Center, new Vector2(1, 0.5f),
                new Vector2(-100, 0), new Vector2(230, 40));
            value.richText = true;
            // Registers the value label so ShowHostForm can refresh it after any change.
            _hostRows.Add((value, shown));
            LobbyUi.Clickable(row, () =>
            {
                step(1);
                ShowHostForm();
            }, _click);

            // Arrow offsets are measured from the row's right edge: the left arrow sits to the
            // left of the value label and the right arrow near the edge.
            Arrow(row.transform, "<", -336, () => { step(-1); ShowHostForm(); });
            Arrow(row.transform, ">", -46, () => { step(1); ShowHostForm(); });
        }

        void Arrow(Transform row, string label, float x, UnityEngine.Events.UnityAction onClick)
        {
            Image arrow = LobbyUi.Box(row, label, new Color(1, 1, 1, 0.12f),
                new Vector2(1, 0.5f), new Vector2(x, 0), new Vector2(48, 42));
            LobbyUi.Label(arrow.transform, label, 28, Color.white, TextAlignmentOptions.Center,
                Center, Vector2.zero, new Vector2(48, 42));
            LobbyUi.Clickable(arrow, onClick, _click);
        }

        void ShowHostForm()
        {
            // The chosen mode's frame is lit yellow and the other is faded.
            _royaleFrame.color = _hostArena ? new Color(1, 1, 1, 0.12f) : LobbyUi.Yellow;
            _arenaFrame.color = _hostArena ? LobbyUi.Yellow : new Color(1, 1, 1, 0.12f);
            _royaleOptions.SetActive(!_hostArena);
            _arenaOptions.SetActive(_hostArena);
            foreach ((TextMeshProUGUI text, Func<string> shown) in _hostRows)
            {
                text.text = shown();
            }
            // The note sits 4 px below the last shown row: the single royale row puts it at -336,
            // and the four arena rows put it at -266 - 264 - 4 = -534.
            int shownRows = _hostArena ? 4 : 1;
            _hostNote.rectTransform.anchoredPosition = new Vector2(FormLeft, -266 - shownRows * 66 - 4);
            MatchRules rules = HostRules;
            // The note describes the resolved rules, so the arena text follows ArenaPrefs.
            _hostNote.text = !rules.IsArena
                ? rules.Duos ? "Players pair up in the room; anyone left alone plays with a bot team-mate."
                    : "Everyone for themselves on the island."
                : rules.FreeForAll
                    ? $"{rules.ArenaPlaces} places, everyone for themselves. Bots take the places nobody takes."
                    : $"Two teams of {rules.TeamSize}. Bots take the places nobody takes.";
        }

        /// <summary>The box that asks for the host's password, shown over the list.</summary>
        void LayoutPrompt(Transform view)
        {
            // Dims the whole view behind the prompt box.
            view.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.6f);
            Transform box = LobbyUi.Box(view, "Box", new Color(0.04f, 0.06f, 0.16f, 0.98f),
                Center, new Vector2(0, 10), new Vector2(680, 300)).transform;
            _promptTitle = LobbyUi.Label(box, "", 26, Color.white, TextAlignmentOptions.Center,
                Top, new Vector2(0, -26), new Vector2(620, 40));
            _promptPassword = Field(box, "PromptPassword", new Vector2(0, -86),
                new Vector2(600, 56), "PASSWORD", 28, NetProtocol.MaxPasswordLength, password: true);
            // Enter submits, just as the Join button does.
            _promptPassword.onSubmit.AddListener((_) => JoinPrompted());
            LobbyUi.Button(box, "Join", LobbyUi.Yellow, LobbyUi.Ink, 26, Top,
                new Vector2(-150, -196), new Vector2(280, 64), JoinPrompted, _click);
            LobbyUi.Button(box, "Cancel", new Color(1, 1, 1, 0.12f), Color.white, 24, Top,
                new Vector2(150, -196), new Vector2(280, 64), () => _promptMatch = null, _click);
        }

        // ---------------- The room ----------------

        void LayoutRoom(Transform view)
        {
            // The team-mate, standing in front of the room.
            var mate = new GameObject("Mate", typeof(RectTransform)).GetComponent<RectTransform>();
            mate.SetParent(view, false);
            // Anchored to the bottom centre, 230 px right of the middle.
            HudElements.Anchor(mate, new Vector2(0.5f, 0), new Vector2(230, 0), new Vector2(360, 700));
            _mate = mate.gameObject;
            var glow = HudElements.Image(mate, "Glow", new Color(0.55f, 0.75f, 1f, 0.25f), new Vector2(300, 80));
            glow.sprite = HudElements.Disc;
            glow.rectTransform.anchorMin = glow.rectTransform.anchorMax = new Vector2(0.5f, 0);
            glow.rectTransform.anchoredPosition = new Vector2(0, 148);
            _mateView = new GameObject("View", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
            _mateView.transform.SetParent(mate, false);
            // The picture is for display only and takes no clicks.
            _mateView.raycastTarget = false;
            _mateView.uvRect = new Rect(0.17857143f, 0, 0.64285713f, 1);  // the body, not the space around it
            HudElements.Anchor(_mateView.rectTransform, new Vector2(0.5f, 0), new Vector2(0, 120), new Vector2(360, 560));
            _mateName = LobbyUi.Label(mate, "", 22, Color.white, TextAlignmentOptions.Center,
                new Vector2(0.5f, 0), new Vector2(0, 96), new Vector2(340, 32));
            // Hidden until ShowMate finds a team-mate.
            _mate.SetActive(false);

            var left = LobbyUi.Box(view, "Room", LobbyUi.Panel, Center,
                new Vector2(-640, 10), new Vector2(560, 620)).transform;
            _status = LobbyUi.Label(left, "", 22, Color.white, TextAlignmentOptions.Left, TopLeft,
                new Vector2(28, -22), new Vector2(504, 34));
            _status.textWrappingMode = TextWrappingModes.NoWrap;
            _status.overflowMode = TextOverflowModes.Ellipsis;
            Caption(left, "ROOM CODE", 0, -72, 504);
            _roomCode = LobbyUi.Label(left, "", 54, LobbyUi.Yellow, TextAlignmentOptions.Left, TopLeft,
                new Vector2(28, -96), new Vector2(300, 64));
            _roomCode.characterSpacing = 8;
            // Only a host whose room has a code sees this button; ShowRoom toggles it.
            _copy = LobbyUi.Button(left, "Copy link", LobbyUi.Tile, Color.white, 20, TopRight,
                new Vector2(-28, -104), new Vector2(190, 48), CopyLink, _click).gameObject;
            _roomDetail = LobbyUi.Label(left, "", 19, LobbyUi.Muted, TextAlignmentOptions.TopLeft, TopLeft,
                new Vector2(28, -178), new Vector2(504, 150));
            _roomDetail.fontStyle = FontStyles.Normal;
            _roomDetail.textWrappingMode = TextWrappingModes.Normal;

            // One button, and what it says:
            //   WAITING · 1/3 READY        greyed, until everyone is ready
            //   START MATCH (3/3 READY)    lit
            //   START MATCH                a lone host: nobody to wait for
            Button start = LobbyUi.Button(left, "Start match", LobbyUi.Yellow, LobbyUi.Ink, 28, Top,
                new Vector2(0, -360), new Vector2(504, 76), () => _game.StartMatch(OnlineGame.SceneFor(_game.Lobby.Rules)), _click);
            // The start button asks OnlineGame.SceneFor for the scene matching the lobby's rules;
            // ShowRoom sets its label and colours on each refresh.
            _start = start.gameObject;
            _startLabel = start.GetComponentInChildren<TextMeshProUGUI>();
            _startBox = start.GetComponent<Image>();
            // Starts the match in Greybox instead of the scene the rules map to.
            _startRange = LobbyUi.Button(left, "Practice range instead", LobbyUi.TileDark, Color.white, 20, Top,
                new Vector2(0, -450), new Vector2(504, 48),
                () => _game.StartMatch("Greybox"), _click).gameObject;

            // Toggles readiness from the current _game.Ready; it shares the start button's spot.
            Button ready = LobbyUi.Button(left, "Ready", LobbyUi.Yellow, LobbyUi.Ink, 30, Top,
                new Vector2(0, -360), new Vector2(504, 76),
                () => _game.SetReady(!_game.Ready), _click);
            _ready = ready.gameObject;
            _readyBox = ready.GetComponent<Image>();
            _readyLabel = ready.GetComponentInChildren<TextMeshProUGUI>();
            LobbyUi.Button(left, "Leave", new Color(1, 1, 1, 0.12f), Color.white, 24, Top,
                new Vector2(0, -540), new Vector2(504, 56), Leave, _click);

            var right = LobbyUi.Box(view, "Players", LobbyUi.Panel, Center,
                new Vector2(640, 10), new Vector2(560, 620)).transform;
            _members = LobbyUi.Label(right, "", 24, Color.white, TextAlignmentOptions.Left, TopLeft,
                new Vector2(28, -22), new Vector2(300, 34));
            _previousMembers = LobbyUi.Button(right, "<", LobbyUi.TileDark, Color.white, 22, TopRight,
                new Vector2(-150, -18), new Vector2(50, 40), () => TurnMemberPage(-1), _click).gameObject;
            _memberPage = LobbyUi.Label(right, "", 20, Color.white, TextAlignmentOptions.Center, TopRight,
                new Vector2(-80, -24), new Vector2(70, 30));
            _nextMembers = LobbyUi.Button(right, ">", LobbyUi.TileDark, Color.white, 22, TopRight,
                new Vector2(-28, -18), new Vector2(50, 40), () => TurnMemberPage(1), _click).gameObject;
            // Player rows are built once; ShowMembers fills the visible ones for the current page.
            for (int i = 0; i < MembersPerPage; i++)
            {
                _memberRows[i] = BuildMemberRow(right, i);
            }
        }

        /// <summary>One of their rows, with the team button when the mode has one.</summary>
        MemberRow BuildMemberRow(Transform parent, int index)
        {
            // Rows sit 66 px apart, starting 70 px below the top under the players header.
            Image back = LobbyUi.Box(parent, "Member" + index,
                new Color(1, 1, 1, 0.06f), Top, new Vector2(0, -70 - index * 66), new Vector2(504, 60));
            var row = new MemberRow { Root = back.gameObject };
            var middle = new Vector2(0, 0.5f);

            var portrait = new GameObject("Portrait", typeof(RectTransform), typeof(RawImage));
            portrait.transform.SetParent(back.transform, false);
            row.Portrait = portrait.GetComponent<RawImage>();
            HudElements.Anchor(row.Portrait.rectTransform, middle, new Vector2(6, 0), new Vector2(50, 50));

            row.Name = LobbyUi.Label(back.transform, "", 21, Color.white, TextAlignmentOptions.Left, middle,
                new Vector2(66, 9), new Vector2(196, 30));
            row.Name.textWrappingMode = TextWrappingModes.NoWrap;
            row.Name.overflowMode = TextOverflowModes.Ellipsis;
            // The line under the name holds the ping for the host, or the team or duo status that
            // ShowTeam writes.
            row.Ping = LobbyUi.Label(back.transform, "", 14, LobbyUi.Muted, TextAlignmentOptions.Left, middle,
                new Vector2(66, -14), new Vector2(196, 22));
            row.Ping.fontStyle = FontStyles.Normal;
            row.Ping.textWrappingMode = TextWrappingModes.NoWrap;
            row.Ping.overflowMode = TextOverflowModes.Ellipsis;
            row.State = LobbyUi.Label(back.transform, "", 16, Color.white, TextAlignmentOptions.Left, middle,
                new Vector2(268, 0), new Vector2(92, 36));

            // The closure reads row.TeamWants at click time; ShowTeam sets it on each refresh.
            Button team = LobbyUi.Button(back.transform, "Team up", LobbyUi.Tile, Color.white, 14,
                new Vector2(1, 0.5f), new Vector2(-54, 0), new Vector2(88, 40), () => OnTeamButton(row), _click);
            row.Team = team.gameObject;
            row.TeamBox = team.GetComponent<Image>();
            row.TeamLabel = team.GetComponentInChildren<TextMeshProUGUI>();

            // Kick reads row.Id at click time; ShowMembers shows this button only to the host and
            // not on the host's own row.
            row.Kick = LobbyUi.Button(back.transform, "X", new Color(0.95f, 0.3f, 0.35f), Color.white, 20,
                new Vector2(1, 0.5f), new Vector2(-8, 0), new Vector2(40, 40), () => _game.Kick(row.Id), _click).gameObject;
            return row;
        }

        /// <summary>Turn the page of the player list.</summary>
        void TurnMemberPage(int step)
        {
            // Ceiling division: 9 players make (9 + 7) / 8 = 2 pages, and an empty lobby still has
            // 1.
            int pages = Mathf.Max(1, (_game.Lobby.Members.Count + MembersPerPage - 1) / MembersPerPage);
            _memberPageIndex = Mathf.Clamp(_memberPageIndex + step, 0, pages - 1);
            _nextRefresh = 0;  // show the new page at once
        }

        static void Caption(Transform parent, string text, float x, float y, float width)
        {
            LobbyUi.Label(parent, text, 18, LobbyUi.Muted, TextAlignmentOptions.Left, Top,
                new Vector2(x, y), new Vector2(width, 26));
        }

        /// <summary>
        /// Builds a TMP input field on a dark box: a clipped text area inset 18 by 6 px, a faded
        /// placeholder and the typed text, both centred with the given letter spacing.
        /// </summary>
        static TMP_InputField Field(Transform parent, string name, Vector2 position, Vector2 size,
            string hint, float textSize, int characterLimit, bool password = false, float spacing = 0)
        {
            Image box = LobbyUi.Box(parent, name, LobbyUi.TileDark, Top, position, size);
            box.raycastTarget = true;
            // RectMask2D clips long text to the area.
            var area = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));

            // Shared builder for the placeholder and the typed text; it stretches each across the
            // area.
            TextMeshProUGUI Fill(string fill, Color color)
            {
                TextMeshProUGUI text = HudElements.Text(area.transform, fill, textSize, TextAlignmentOptions.Center);
                RectTransform rt = text.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
                text.color = color;
                text.outlineWidth = 0;
                text.characterSpacing = spacing;
                return text;
            }

            area.transform.SetParent(box.transform, false);
            var viewport = (RectTransform)area.transform;
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(18, 6);
            viewport.offsetMax = new Vector2(-18, -6);

            TextMeshProUGUI placeholder = Fill("Placeholder", new Color(1, 1, 1, 0.3f));
            placeholder.text = hint;
            TextMeshProUGUI typed = Fill("Text", Color.white);

            // The field sits on the box, so a click on the box focuses it.
            var field = box.gameObject.AddComponent<TMP_InputField>();
            field.textViewport = viewport;
            field.textComponent = typed;
            field.placeholder = placeholder;
            field.characterLimit = characterLimit;
            if (password)
            {
                field.contentType = TMP_InputField.ContentType.Password;
                field.asteriskChar = '*';
            }
            else
            {
                // An angle bracket could start a tag where the text is shown again.
                field.onValidateInput = (_, _, added) => added == '<' || added == '>' ? '\0' : added;
            }
            // Rich text is off, so the field shows typed tags as plain characters.
            field.richText = false;
            field.caretColor = LobbyUi.Yellow;
            field.customCaretColor = true;
            return field;
        }

        // ---------------- Logic ----------------

        static string SavedName()
        {
            string name = PlayerPrefs.GetString(NameKey, "");
            // Random.Range with ints excludes the upper bound, so the default runs from Player100
            // to Player999; it is stored only once SaveName runs.
            return name.Length > 0 ? name : $"Player{UnityEngine.Random.Range(100, 1000)}";
        }

        /// <summary>
        /// Cleans the name with NetProtocol.CleanName, writes the result back into the field and
        /// persists it; hosting and joining call this first so the session gets the cleaned name.
        /// </summary>
        void SaveName(string name)
        {
            _name.text = NetProtocol.CleanName(name);
            PlayerPrefs.SetString(NameKey, _name.text);
            PlayerPrefs.Save();
        }

        /// <summary>A host or a join to make, opened by the launcher's command line.</summary>
        public static (bool host, string join) FromCommandLine(string[] args)
        {
            bool host = false;
            string join = null;
            // Unknown arguments are skipped. A later -online-join overrides an earlier one, and
            // one with nothing after it is ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-online-host")
                {
                    host = true;
                }
                else if (args[i] == "-online-join" && i + 1 < args.Length)
                {
                    join = args[i + 1].ToUpperInvariant();
                }
            }
            return (host, join);
        }

        /// <summary>
        /// Set once the launch request has been taken, so later calls return nothing.
        /// </summary>
        static bool _launchTaken;

        // Statics can outlive a play session, so the launch request is reset at each start.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetSession()
        {
            _launchTaken = false;
        }

        /// <summary>
        /// The host or join the game was opened with, taken once: the command line's,
        /// the address bar's code otherwise.
        /// </summary>
        public static (bool host, string join) TakeLaunchRequest()
        {
            if (_launchTaken)
            {
                return (false, null);
            }
            _launchTaken = true;

            (bool host, string join) = FromCommandLine(Environment.GetCommandLineArgs());
            // A join code on the command line wins over one in the address; hosting comes only
            // from the command line.
            return (host, join ?? CodeFromUrl());
        }

        /// <summary>Whether the player has just come back from a match.</summary>
        public static bool ReturnedFromMatch =>
            NetSession.Instance != null &&
            NetSession.Instance.TryGetComponent(out OnlineGame game) && game.TakeReturnedFromMatch();

        /// <summary>
        /// Zeroing both timers makes the first Update after the panel appears request the list and
        /// redraw at once.
        /// </summary>
        void OnEnable()
        {
            _nextList = 0;
            _nextRefresh = 0;
        }

        // ---------------- Actions ----------------

        void OpenHostForm()
        {
            // The name is saved now so the host form's placeholder can show the default match name
            // for it.
            SaveName(_name.text);
            _hosting = true;
            _notice.text = "";
            ShowHostForm();
        }

        /// <summary>Host a match with what the player has filled in.</summary>
        public void HostNow()
        {
            // Saves the form's choices before starting, so the next form opens with them.
            SaveName(_name.text);
            _hosting = false;
            _notice.text = "";
            // Forgets any earlier join, so a password refusal seen later does not ask about that
            // room.
            _joinRoom = null;
            PlayerPrefs.SetString(MatchNameKey, _matchName.text);
            PlayerPrefs.SetInt(MaxPlayersKey, MaxPlayerChoices[_maxIndex]);
            PlayerPrefs.SetInt(ListedKey, _listed ? 1 : 0);
            PlayerPrefs.SetInt(HostArenaKey, _hostArena ? 1 : 0);
            // Solo is stored as 1 and duos as 2, matching the >= 2 test that reads it back.
            PlayerPrefs.SetInt(ModeKey, _hostDuos ? 2 : 1);
            PlayerPrefs.Save();
            // Max players is set on the session before StartHost; 0 means no limit.
            _session.MaxPlayers = MaxPlayerChoices[_maxIndex];
            _session.StartHost(_name.text, _hostPassword.text, _matchName.text, _listed, HostRules);
        }

        /// <summary>
        /// A blank or whitespace code only sets the notice. Otherwise the code is remembered
        /// upper-cased, together with the name to show, for a possible password retry, and
        /// StartJoin gets the trimmed code.
        /// </summary>
        void Join(string code, string password = "", string shown = null)
        {
            code = (code ?? "").Trim();
            if (code.Length == 0)
            {
                _notice.text = "Type the host's code first";
                return;
            }
            SaveName(_name.text);
            _notice.text = "";
            _joinRoom = code.ToUpperInvariant();
            // Listed joins pass the match name; a typed code falls back to the code itself.
            _joinShown = shown ?? _joinRoom;
            _session.StartJoin(code, _name.text, password);
        }

        /// <summary>Join the match a share link named, as if the player had typed the code.</summary>
        public void JoinFromUrl(string code)
        {
            // Fills the code box so the player sees which code was joined.
            _code.text = code;
            Join(code);
        }

        /// <summary>Say why the match the player just left ended, on the list they come back to.</summary>
        public void ShowWhyItEnded()
        {
            // Shown only when the last match left an end reason and the player is fully out of a
            // session; while reconnecting, the notice is left alone.
            if (_game.LastEnd.Length > 0 &&
                _session.Current == NetSession.Role.None && !_session.Reconnecting)
            {
                _notice.text = "Match over: " + _game.LastEnd;
            }
        }

        void JoinListed(int row)
        {
            // Row plus page offset: row 2 with _pageIndex 1 is match 8. A row past the end of
            // _matches is ignored, which happens if the list shrank after it was drawn.
            int index = _pageIndex * RowsPerPage + row;
            if (index >= _matches.Length)
            {
                return;
            }

            MatchListing match = _matches[index];
            // Open matches are joined at once with an empty password; locked ones open the prompt.
            if (!match.locked)
            {
                Join(match.room, "", match.name);
                return;
            }

            AskPassword(match);
        }

        void AskPassword(MatchListing match)
        {
            // Setting _promptMatch is what shows the prompt. Update activates it and only then
            // focuses the field.
            _promptMatch = match;
            // The name has its angle brackets stripped before it is upper-cased for the title.
            _promptTitle.text = "PASSWORD FOR " + Shown(match.name).ToUpperInvariant();
            _promptPassword.text = "";
            _focusPassword = true;
        }

        void JoinPrompted()
        {
            if (_promptMatch == null)
            {
                return;
            }
            // The prompt closes before the join; a wrong password brings it back through the
            // room-end handling in Update.
            MatchListing match = _promptMatch;
            _promptMatch = null;
            Join(match.room, _promptPassword.text, match.name);
        }

        void Leave()
        {
            // Marked before leaving so that Update's room-end handling leaves the notice blank.
            _leftOnPurpose = true;
            _session.Leave();
            _notice.text = "";
            // The list is requested at once instead of waiting for the timer.
            RequestList();
        }

        void NextLatency()
        {
            // IndexOf needs an exact match. A value not in Latencies gives -1 and moves to entry
            // 0, and from 0.2 the step wraps back to 0.
            int at = Array.IndexOf(Latencies, _session.ExtraLatency);
            _session.ExtraLatency = Latencies[(at + 1) % Latencies.Length];
        }

        void CopyLink()
        {
            // Only a host with a room code can copy; the link carries the code as its join
            // parameter.
            if (_session.Current == NetSession.Role.Host && _session.Room.Length > 0)
            {
                // The share link: opening it joins this room.
                GUIUtility.systemCopyBuffer = $"{PlayUrl}?join={_session.Room}";
            }
        }

        // One request at a time: one asked for while another is in flight is made again
        // once that one answers.
        void RequestList()
        {
            // The timer is pushed back even when the request is deferred, so automatic refreshes
            // do not pile up behind it.
            _nextList = Time.unscaledTime + ListSeconds;
            if (_listing)
            {
                _listAgain = true;
                return;
            }

            _listing = true;
            // OnList receives either the answer or an error.
            MatchBrowser.Request(_search.text, OnList, _session.Url);
        }

        /// <summary>Show a list of matches as if the browser had answered with it.</summary>
        public void ShowMatches(MatchBrowser.Result result)
        {
            // Goes through OnList with no error, so paging, the found text and any deferred
            // request behave as they do for a real answer.
            OnList(result, null);
        }

        /// <summary>What a row of the list shows, or null when the row is hidden.</summary>
        public (string, string, string, string, Button)? RowShown(int row)
        {
            // For a visible row, returns the name, players, state and button label texts plus the
            // button; the mode is not included.
            Row shown = _rows[row];
            if (!shown.Root.activeSelf)
            {
                return null;
            }
            return (shown.Name.text, shown.Players.text, shown.State.text, shown.ButtonLabel.text, shown.Button);
        }

        /// <summary>The match the password box is asking for, if it is up.</summary>
        public MatchListing AskingPasswordFor => _promptMatch;

        void OnList(MatchBrowser.Result result, string error)
        {
            // Cleared first, even when the panel is gone, so the flag is not left set.
            _listing = false;
            // Unity's == reports a destroyed component as null, so an answer that arrives after
            // the panel is destroyed stops here.
            if (this == null)
            {
                return;
            }

            _listError = error;
            // A failed request keeps the previous matches and only shows the error.
            if (result != null)
            {
                _matches = result.matches;
                _total = result.total;
                // The page is clamped in case the new list is shorter: on the third page when 7
                // matches come back, Pages is 2 and the view drops to the second.
                _pageIndex = Mathf.Clamp(_pageIndex, 0, Pages - 1);
            }
            // A request asked for during this one is sent now, using the search text as it stands
            // at this moment.
            if (_listAgain)
            {
                _listAgain = false;
                RequestList();
            }
            ShowList();
        }

        /// <summary>
        /// Ceiling division with at least one page: 13 matches give (13 + 5) / 6 = 3.
        /// </summary>
        int Pages => Mathf.Max(1, (_matches.Length + RowsPerPage - 1) / RowsPerPage);

        void TurnPage(int step)
        {
            _pageIndex = Mathf.Clamp(_pageIndex + step, 0, Pages - 1);
            ShowList();
        }

        /// <summary>A name from the network, without angle brackets so it carries no tags.</summary>
        static string Shown(string name)
        {
            // Stops other players' names from adding TMP tags to labels that render rich text.
            return (name ?? "").Replace("<", "").Replace(">", "");
        }

        void ShowList()
        {
            for (int i = 0; i < RowsPerPage; i++)
            {
                int index = _pageIndex * RowsPerPage + i;
                Row row = _rows[i];
                // Rows beyond the matches on this page are hidden, so a short last page shows only
                // its own rows.
                row.Root.SetActive(index < _matches.Length);
                if (index >= _matches.Length)
                {
                    continue;
                }

                MatchListing match = _matches[index];
                // The lock is text, not a picture, so it shows next to the name.
                row.Name.text = match.locked
                    ? Shown(match.name) + "  <color=#FFDB2E><size=16>PASSWORD</size></color>"
                    : Shown(match.name);
                string mode = MatchRules.Label(match.mode);
                // A label that starts with "ARENA " has that word shrunk: the small word ARENA is
                // followed by the rest of the label from its seventh character on.
                row.Mode.text = mode.StartsWith("ARENA ") ? "<size=15>ARENA</size> " + mode.Substring(6) : mode;
                // A max of 0 means no limit, so only the player count is shown.
                row.Players.text = match.max > 0 ? $"{match.players}/{match.max}" : $"{match.players}";

                // A match with no limit counts as full at NetProtocol.MatchPlaces.
                bool full = match.players >= (match.max > 0 ? match.max : NetProtocol.MatchPlaces);
                if (!match.SameVersion)
                {
                    row.State.text = "OTHER VERSION";
                    row.State.color = LobbyUi.Muted;
                }
                else
                {
                    row.State.text = match.InLobby ? "IN LOBBY" : "PLAYING";
                    row.State.color = match.InLobby ? Green : LobbyUi.Yellow;
                }

                // A match from another version is greyed out rather than hidden, so the
                // player knows it exists and why they cannot have it yet.
                row.Group.alpha = match.SameVersion ? 1f : 0.45f;
                row.Button.interactable = match.SameVersion && !full;
                // Full matches say FULL; otherwise the label reads JOIN while the match is in its
                // lobby and WATCH once it is playing.
                row.ButtonLabel.text = full ? "FULL" : (match.InLobby ? "JOIN" : "WATCH");
            }

            // The paging controls appear only when there is more than one page.
            _page.text = $"{_pageIndex + 1}/{Pages}";
            _page.gameObject.SetActive(Pages > 1);
            _previous.SetActive(Pages > 1);
            _next.SetActive(Pages > 1);

            // An error takes priority over the count, and an empty total reads differently when a
            // search is typed.
            if (_listError != null)
            {
                _found.text = _listError;
            }
            else if (_total == 0)
            {
                _found.text = _search.text.Trim().Length > 0 ? "No match by that name" : "No matches yet: host one";
            }
            else
            {
                _found.text = _total == 1 ? "1 match" : $"{_total} matches";
            }
        }

        // ---------------- Room ----------------

        void Update()
        {
            // Reconnecting counts as being in the room, so the room stays up while the session
            // reconnects.
            bool inRoom = _session.Current != NetSession.Role.None || _session.Reconnecting;
            if (_wasInRoom && !inRoom)
            {
                // Say why the room ended, unless the player left it themselves.
                string why = _game.LastEnd.Length > 0 ? "Match over: " + _game.LastEnd : _session.Status;
                // The status "Not connected" and a deliberate leave both leave the notice blank;
                // any other status or end reason is shown.
                _notice.text = why == "Not connected" || _leftOnPurpose ? "" : why;

                // A room refused for a bad password asks for it, as the list's own prompt does.
                if (_session.EndReason == DisconnectReason.Password && _joinRoom != null)
                {
                    AskPassword(new MatchListing { room = _joinRoom, name = _joinShown, locked = true });
                }
                // The browse view comes back with a fresh list.
                RequestList();
            }
            _wasInRoom = inRoom;
            if (!inRoom)
            {
                // Cleared only after the room-end check above has read it.
                _leftOnPurpose = false;
            }
            // The room takes priority. Out of it, the host form shows while _hosting and the
            // browse view otherwise, and the prompt lies over them when a match is pending.
            _room.SetActive(inRoom);
            _hostForm.SetActive(!inRoom && _hosting);
            _browse.SetActive(!inRoom && !_hosting);
            _prompt.SetActive(!inRoom && _promptMatch != null);
            if (_focusPassword && _prompt.activeInHierarchy)
            {
                // Only once the prompt is on screen, or the field cannot take focus.
                _focusPassword = false;
                _promptPassword.ActivateInputField();
            }
            _title.text = inRoom ? "MATCH LOBBY" : "PLAY ONLINE";
            // The stage is told only when this value changes.
            ShowStage(inRoom);

            // Automatic list requests run only while browsing, one at a time, once _nextList has
            // passed; RequestList moves it forward.
            if (_browse.activeSelf && !_listing && Time.unscaledTime >= _nextList)
            {
                RequestList();
            }

            // Everything below runs at most once every RefreshSeconds.
            if (Time.unscaledTime < _nextRefresh)
            {
                return;
            }
            _nextRefresh = Time.unscaledTime + RefreshSeconds;

            if (_browse.activeSelf)
            {
                _relay.text = _session.RelayOnly ? "RELAY ONLY: <color=#FFDB2E>ON</color>" : "RELAY ONLY: OFF";
                // Seconds shown as milliseconds: 0.1 reads as 100 ms.
                _lag.text = _session.ExtraLatency > 0
                    ? $"EXTRA LAG: <color=#FFDB2E>{_session.ExtraLatency * 1000:0} ms</color>"
                    : "EXTRA LAG: OFF";
            }
            if (_hostForm.activeSelf)
            {
                ((TextMeshProUGUI)_matchName.placeholder).text = MatchListing.DefaultName(_name.text);
            }
            if (inRoom)
            {
                ShowRoom();
            }
        }

        void ShowRoom()
        {
            // underway is true for the host and for a client that has finished joining; the ready
            // button and the start guidance depend on it.
            bool hosting = _session.Current == NetSession.Role.Host;
            NetHost host = _session.Host;
            NetClient client = _session.Client;
            bool underway = hosting || (client != null && client.State == NetClient.Phase.Joined);
            double now = Time.realtimeSinceStartupAsDouble;

            _status.text = _session.Status;
            // While there is no current room code, the last one is shown.
            _roomCode.text = _session.Room.Length > 0 ? _session.Room : _session.LastRoom;
            _copy.SetActive(hosting && _session.Room.Length > 0);

            var detail = new StringBuilder();
            if (host != null)
            {
                // The host's text covers listing, password and max players, then either waits for
                // players or says the match can start.
                MatchListing listing = _session.Listing;
                detail.Append(listing != null && listing.listed
                    ? $"On the public list as <b>{Shown(listing.name)}</b>"
                    : "Private: joined by code only");
                if (host.Settings.Password.Length > 0)
                {
                    detail.Append(", with a password");
                }
                detail.Append(listing != null && listing.max > 0 ? $". Up to {listing.max} players.\n" : ".\n");
                detail.Append(host.Players.Count == 0
                    ? "Waiting for players: give them the code, or the link for the browser."
                    : "Start when you like: bots take the places nobody takes.");
            }
            else if (client?.Host != null)
            {
                NetConnection hostConnection = client.Host;
                // Route describes the link to the host and stays empty until it is known.
                detail.Append(hostConnection.Route.Length > 0
                    ? $"Link to the host: {hostConnection.Route}"
                    : "Linking to the host...");
                // Ping and loss appear once a pong has come back; loss is a fraction, shown as a
                // percentage.
                if (hostConnection.Pings.Pongs > 0)
                {
                    detail.Append($"  ·  {Ms(hostConnection.Pings.SmoothedRtt)} ms, " +
                                  $"{hostConnection.Pings.Loss(now) * 100:0} % loss");
                }
                // A dedicated server counts down to the match on its own.
                float wait = _game.StartsIn;
                // A dedicated lobby counts down on its own; the text rounds the remaining time up,
                // so 0.2 s left reads as 1 s.
                if (underway && _game.Lobby.Dedicated)
                {
                    detail.Append(wait > 0
                        ? $"\n<color=#FFDB2E>The match starts in {Mathf.CeilToInt(wait)} s.</color>"
                        : "\nA server's match: it starts 30 s after someone is ready" +
                          " (10 s once everyone is).");
                }
                else if (underway)
                {
                    detail.Append(_game.Ready ? "\nReady: the host starts the match."
                        : "\nSay you are ready, then the host starts the match.");
                }
            }
            if (_game.Lobby.Duos)
            {
                detail.Append("\nDuos: TEAM UP with a player, who accepts; anyone alone plays with a bot.");
            }
            MatchRules rules = _game.Lobby.Rules;
            if (rules.IsArena)
            {
                // Respawn arenas describe a kill target with an optional time limit; the others
                // describe a round target.
                string timeTo = rules.Respawns
                    ? $"respawns, first to {rules.KillsToWin} kills" +
                      (rules.TimeLimitMinutes > 0 ? $" or the most in {rules.TimeLimitMinutes} min" : "")
                    : $"rounds, first to {rules.RoundsToWin}";
                detail.Append($"\nArena {ArenaPrefs.FormatName(rules)}: {timeTo}. " +
                              "Bots take the places nobody takes.");
                if (_game.Lobby.ArenaTeams)
                {
                    detail.Append(" Pick BLUE or RED on your row.");
                }
            }
            _roomDetail.text = detail.ToString();

            (int ready, int total) = _game.Lobby.Readiness();
            // The start button is only for the host of a room with a code, and only when
            // OnlineGame allows a start.
            _start.SetActive(hosting && _game.CanStart && _session.Room.Length > 0);
            bool everyone = _game.EveryoneReady;
            // Three labels: nobody to wait for, everyone ready, or waiting. With 1 of 3 ready it
            // reads WAITING · 1/3 READY on a grey box with muted text.
            _startLabel.text = total == 0 ? "START MATCH"
                : everyone ? $"START MATCH  ({ready}/{total} READY)"
                : $"WAITING  ·  {ready}/{total} READY";
            _startBox.color = everyone ? LobbyUi.Yellow : LobbyUi.TileDark;
            _startLabel.color = everyone ? LobbyUi.Ink : LobbyUi.Muted;
            _startRange.SetActive(_start.activeSelf && everyone);

            // Clients see the ready toggle once they have joined; the host does not.
            _ready.SetActive(!hosting && underway);
            _readyLabel.text = _game.Ready ? "READY  ·  CLICK TO WAIT" : "READY";
            _readyBox.color = _game.Ready ? new Color(0.3f, 0.75f, 0.4f) : LobbyUi.Yellow;

            ShowMembers(hosting, host, client);

            // Your team-mate, beside the room.
            ShowMate(hosting ? 0 : client?.PlayerId ?? -1);
        }

        /// <summary>The room's players, each followed by their team-mate.</summary>
        List<MatchLobby.Member> MembersInPairs(MatchLobby lobby)
        {
            // Each member is added once, followed right away by their partner, and a partner
            // already placed is not added again. With A paired with C, then B, then C, the order
            // becomes A, C, B.
            _shownMembers.Clear();
            foreach (MatchLobby.Member member in lobby.Members)
            {
                if (_shownMembers.Contains(member))
                {
                    continue;
                }
                _shownMembers.Add(member);
                MatchLobby.Member partner = lobby.Find(lobby.PartnerOf(member.Id));
                if (partner != null && !_shownMembers.Contains(partner))
                {
                    _shownMembers.Add(partner);
                }
            }
            return _shownMembers;
        }

        void ShowMembers(bool hosting, NetHost host, NetClient client)
        {
            MatchLobby lobby = _game.Lobby;
            List<MatchLobby.Member> members = MembersInPairs(lobby);
            // Pages for the paired list; the page index is clamped here so a shrinking roster
            // cannot leave it past the end.
            int pages = Mathf.Max(1, (members.Count + MembersPerPage - 1) / MembersPerPage);
            _memberPageIndex = Mathf.Clamp(_memberPageIndex, 0, pages - 1);
            _members.text = (members.Count == 1 ? "1 PLAYER" : $"{members.Count} PLAYERS") +
                            (lobby.Rules.Equals(MatchRules.Default) ? "" : "  ·  " + lobby.Rules.Name);
            // The host's own id is taken as 0 and a missing client as -1; rows compare against it
            // to mark YOU and to drive the team buttons.
            int me = hosting ? 0 : client?.PlayerId ?? -1;
            int myPartner = lobby.PartnerOf(me);
            int iWant = _game.Wants;
            _memberPage.text = $"{_memberPageIndex + 1}/{pages}";
            _memberPage.gameObject.SetActive(pages > 1);
            _previousMembers.SetActive(pages > 1);
            _nextMembers.SetActive(pages > 1);

            for (int i = 0; i < MembersPerPage; i++)
            {
                int index = _memberPageIndex * MembersPerPage + i;
                MemberRow row = _memberRows[i];
                row.Root.SetActive(index < members.Count);
                if (index >= members.Count)
                {
                    continue;
                }

                MatchLobby.Member member = members[index];
                row.Id = member.Id;
                string you = member.Id == me ? "  <size=16><color=#FFDB2E>YOU</color></size>" : "";
                row.Name.text = Shown(member.Name) + you;
                if (member.IsHost)
                {
                    row.State.text = "HOST";
                    row.State.color = LobbyUi.Yellow;
                }
                else
                {
                    row.State.text = member.Ready ? "READY" : "NOT READY";
                    row.State.color = member.Ready ? Green : LobbyUi.Muted;
                }

                Texture portrait = _stage != null && member.HasLook
                    ? _stage.Thumbnail($"Member {i}", member.Look, LobbyStage.Framing.Portrait, 128)
                    : null;
                row.Portrait.texture = portrait;
                // Without a stage or a look, the portrait slot is a faint blank square.
                row.Portrait.color = portrait != null ? Color.white : new Color(1, 1, 1, 0.1f);

                // Cleared first so a reused row does not keep the previous member's text; only the
                // host has each player's ping.
                row.Ping.text = "";
                if (hosting && host != null)
                {
                    // Scans the host's players for the connection of this member.
                    foreach (NetHost.Player player in host.Players)
                    {
                        if (player.Id == member.Id && player.Connection.Pings.Pongs > 0)
                        {
                            row.Ping.text = Ms(player.Connection.Pings.SmoothedRtt) + " ms";
                        }
                    }
                }
                // ShowTeam runs after the ping so that arena teams and duo states can replace that
                // line.
                ShowTeam(row, lobby, member, me, myPartner, iWant);
                row.Kick.SetActive(hosting && !member.IsHost);
            }
        }

        void OnTeamButton(MemberRow row)
        {
            // In arena teams the button cycles the player's own team 0, 1, 2 and back to 0, that
            // is PICK, BLUE, RED. In duos it sends the id ShowTeam stored for that row. In both
            // cases the room redraws on the next frame.
            if (_game.Lobby.ArenaTeams)
            {
                _game.SetTeam((_game.Team + 1) % 3);
            }
            else
            {
                _game.SetPartner(row.TeamWants);
            }
            _nextRefresh = 0;
        }

        /// <summary>The team line and button of a row: arena sides, or duo requests.</summary>
        void ShowTeam(MemberRow row, MatchLobby lobby, MatchLobby.Member member, int me, int myPartner, int iWant)
        {
            // Hidden first, because the early returns below must leave it hidden on reused rows.
            row.Team.SetActive(false);
            if (lobby.ArenaTeams)
            {
                // Out-of-range teams are clamped into the bounds of TeamNames.
                int team = Mathf.Clamp(member.Team, 0, 2);
                row.Ping.text = TeamNames[team];
                // In arena teams, only the player's own row gets the team button.
                if (member.Id != me)
                {
                    return;
                }
                row.Team.SetActive(true);
                row.TeamLabel.text = team == 2 ? "RED" : team == 1 ? "BLUE" : "PICK";
                row.TeamLabel.color = Color.white;
                row.TeamBox.color = team == 0 ? LobbyUi.Tile : TeamColors[team];
                return;
            }
            if (!lobby.Duos)
            {
                return;
            }

            // The status line names the partner, flags a request made to the player, or, on the
            // player's own row, says whether they are waiting for an answer.
            int partner = lobby.PartnerOf(member.Id);
            if (partner != -1)
            {
                MatchLobby.Member mate = lobby.Find(partner);
                row.Ping.text = "<color=#8CFF99>WITH " + Shown(mate?.Name).ToUpperInvariant() + "</color>";
            }
            else if (member.Wants == me && member.Id != me)
            {
                row.Ping.text = "<color=#FFDB2E>ASKS YOU TO TEAM UP</color>";
            }
            else if (member.Id == me)
            {
                row.Ping.text = iWant != -1 ? "WAITING FOR AN ANSWER" : "NO TEAM-MATE YET: A BOT IF NONE";
            }
            // In duos there is no button on the player's own row.
            if (member.Id == me)
            {
                return;
            }

            string label;
            Color box = LobbyUi.Tile;
            // The button follows this member's relation to the player: SPLIT for one's own
            // partner, none if they are paired with someone else, ACCEPT if they asked, ASKED if
            // the player asked them, and otherwise TEAM UP, or SWAP when the player already has a
            // partner.
            if (partner == me)
            {
                label = "SPLIT";
                row.TeamWants = -1;
                box = new Color(1, 1, 1, 0.15f);
            }
            else if (partner != -1)
            {
                return;
            }
            else if (member.Wants == me)
            {
                label = "ACCEPT";
                row.TeamWants = member.Id;
                box = LobbyUi.Yellow;
            }
            else if (iWant == member.Id)
            {
                label = "ASKED";
                row.TeamWants = -1;
                box = new Color(1, 1, 1, 0.15f);
            }
            else
            {
                label = myPartner != -1 ? "SWAP" : "TEAM UP";
                row.TeamWants = member.Id;
            }
            row.Team.SetActive(true);
            row.TeamLabel.text = label;
            // Dark text appears only on the yellow ACCEPT box.
            row.TeamLabel.color = box == LobbyUi.Yellow ? LobbyUi.Ink : Color.white;
            row.TeamBox.color = box;
        }

        // ---------------- Standing in the room ----------------

        void ShowMate(int me)
        {
            MatchLobby lobby = _game.Lobby;
            // Without a partner, or without a stage to render them, the mate is hidden and the
            // cache cleared, so a later mate is captured afresh.
            MatchLobby.Member mate = lobby.Find(lobby.PartnerOf(me));
            // Without a team-mate there is no one to stand in front of.
            bool shown = mate != null && _stage != null;
            _mate.SetActive(shown);
            if (!shown)
            {
                _mateShown = null;
                return;
            }
            _mateName.text = Shown(mate.Name);

            // Re-capture only when the look changes.
            string id = mate.HasLook
                ? mate.Look.Body + "|" + mate.Look.Style + "|" + mate.Look.Hat + "|" +
                  mate.Look.Face + "|" + mate.Look.Back
                : "";
            // The key joins the five look parts with '|'; a mate with no look keys as empty and
            // shows no picture.
            if (id == _mateShown)
            {
                return;
            }
            _mateShown = id;
            _mateView.texture = mate.HasLook
                ? _stage.Thumbnail("Mate", mate.Look, LobbyStage.Framing.FullBody, 560)
                : null;
            // The view is turned off when there is no texture, so it does not draw an empty rect.
            _mateView.enabled = _mateView.texture != null;
        }

        void ShowStage(bool shown)
        {
            // Acts only on a change: it swaps the backing to the lighter lobby tint and tells the
            // caller's callback, if there is one.
            if (shown == _stageShown)
            {
                return;
            }
            _stageShown = shown;
            _screen.color = shown ? LobbyScreenColor : ScreenColor;
            _showStage?.Invoke(shown);
        }

        void OnDisable()
        {
            // Disabling the panel while in the room turns the stage off, so InLobby reads false
            // again.
            ShowStage(false);
        }

        static string Ms(double seconds)
        {
            // Seconds to whole milliseconds: 0.0426 gives "43".
            return (seconds * 1000).ToString("0");
        }

    }
}
