/*
 * Follows the arena fight and draws its live HUD: a score strip, a fading banner with a detail
 * line, name pins over living teammates, a scoreboard on demand, and a results overlay at the end.
 * Start finds the ArenaFlow, builds the canvas pieces and subscribes to the flow's round, fighter
 * and end events and to ClientMatch.ArrivedLate. The handlers only record state, such as banner
 * text and expiry, a spectate deadline or late-watch flags. LateUpdate turns that state into what
 * shows each frame. Once a late arrival sets _watchingOnly, the spectator keeps running until the
 * fight ends and banners use neutral wording.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Squall.UI
{
    using Squall.Characters;
    using Squall.Characters.Presentation;
    using Squall.Input;
    using Squall.Net;
    using Squall.Online;
    using Squall.Simulation;
    using TMPro;

    /// <summary>
    /// Everything around an arena fight: the live score, the round banner, KO cards, the
    /// spectator camera, and the results screen. Writes no rules: it follows
    /// <see cref="ArenaFlow"/>.
    /// </summary>
    [DefaultExecutionOrder(210)]
    public sealed class ArenaHud : MonoBehaviour
    {
        /// <summary>
        /// Seconds between the local player going down in a round-based fight and the camera moving
        /// to spectate; respawn fights do not use it.
        /// </summary>
        private const float SpectateAfter = 2f;
        /// <summary>
        /// Side 1 is drawn in this blue and side 2 in the red below; Mate colours the teammate
        /// pins.
        /// </summary>
        private static readonly Color Blue = new Color(0.35f, 0.65f, 1f);
        private static readonly Color Red = new Color(1f, 0.4f, 0.35f);
        private static readonly Color Mate = new Color(0.35f, 0.95f, 0.45f);

        private ArenaFlow _flow;
        private InventoryHud _inventory;
        private SpectatorCamera _spectator;

        private RectTransform _root;
        private TextMeshProUGUI _score;
        private TextMeshProUGUI _banner;
        private TextMeshProUGUI _detail;
        /// <summary>
        /// Time.time at which the banner reaches zero alpha; it fades out over the last half second
        /// before this.
        /// </summary>
        private float _bannerUntil;
        /// <summary>
        /// Null until ShowResults runs; once set, it keeps teammate pins and the browsing board
        /// hidden.
        /// </summary>
        private GameObject _results;
        private ArenaScoreboard _board;
        /// <summary>
        /// Time.time at which the death-cam should start; -1 means none is pending, and LateUpdate
        /// treats any value above zero as pending.
        /// </summary>
        private float _spectateAt = -1f;
        private SimCharacter _killer;
        /// <summary>
        /// Set by a late arrival and never cleared here; it makes Fought false and stops
        /// StopSpectating from ending the spectator before the fight is over.
        /// </summary>
        private bool _watchingOnly;
        private SimCharacter _lateFirst;
        /// <summary>
        /// True while a late watch is requested but not yet started, because the game was paused
        /// when it arrived.
        /// </summary>
        private bool _lateWaiting;
        private RectTransform _markers;
        /// <summary>
        /// Pool of pins reused by index each frame; it only grows, and pins beyond the count used
        /// are hidden rather than destroyed.
        /// </summary>
        private readonly List<(RectTransform root, TextMeshProUGUI name)> _pins =
            new List<(RectTransform, TextMeshProUGUI)>();
        /// <summary>
        /// Found lazily by InventoryHeld and cached once found.
        /// </summary>
        private InputAction _inventoryKey;

        private void Start()
        {
            _flow = FindAnyObjectByType<ArenaFlow>();
            // Without a flow there is nothing to follow, so the component turns itself off and
            // subscribes to nothing.
            if (_flow == null) { enabled = false; return; }

            _inventory = FindAnyObjectByType<InventoryHud>();
            _spectator = gameObject.AddComponent<SpectatorCamera>();
            _spectator.Configure(_flow.Player, _flow.Combatants, () => _flow.IsOver, null);

            _root = HudElements.Canvas(transform, "ArenaHud", 13);

            // A layer that stretches over the whole canvas, so screen points converted into its
            // local space place the pins directly.
            _markers = new GameObject("Markers", typeof(RectTransform)).GetComponent<RectTransform>();
            _markers.SetParent(_root, false);
            _markers.anchorMin = Vector2.zero;
            _markers.anchorMax = Vector2.one;
            _markers.offsetMin = _markers.offsetMax = Vector2.zero;

            var backing = HudElements.Image(_root, "Score", new Color(0.03f, 0.05f, 0.15f, 0.70f),
                new Vector2(560f, 76f));
            // The score backing hangs from the top centre, 54 units down, and the score text is
            // its child, so hiding the backing hides both.
            HudElements.Anchor(backing.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -54f),
                new Vector2(560f, 76f));
            _score = HudElements.Text(backing.transform, "Text", 30f, TextAlignmentOptions.Center);
            HudElements.Anchor(_score.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(540f, 70f));
            _score.richText = true;

            _banner = HudElements.Text(_root, "Banner", 64f, TextAlignmentOptions.Center);
            HudElements.Anchor(_banner.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 220f),
                new Vector2(1400f, 90f));
            _detail = HudElements.Text(_root, "Detail", 28f, TextAlignmentOptions.Center);
            HudElements.Anchor(_detail.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 160f),
                new Vector2(1400f, 50f));
            _detail.richText = true;

            // The board needs _root, so it is built only after the canvas exists.
            BuildBoard();

            _flow.RoundStarted += OnRoundStarted;
            _flow.RoundEnded += OnRoundEnded;
            _flow.Ended += OnEnded;
            _flow.FighterDown += OnFighterDown;
            _flow.FighterBack += OnFighterBack;
            // ArrivedLate is a static event, so it outlives this component unless OnDestroy
            // removes the handler.
            ClientMatch.ArrivedLate += OnArrivedLate;
        }

        private void OnDestroy()
        {
            // Removed before the null check because it is static; the flow events exist only if
            // Start found a flow.
            ClientMatch.ArrivedLate -= OnArrivedLate;
            if (_flow == null) return;
            _flow.RoundStarted -= OnRoundStarted;
            _flow.RoundEnded -= OnRoundEnded;
            _flow.Ended -= OnEnded;
            _flow.FighterDown -= OnFighterDown;
            _flow.FighterBack -= OnFighterBack;
        }

        // ---- Names --------------------------------------------------------

        private string Coloured(int side)
        {
            // Any side other than 1 or 2 is drawn white; the name comes from the flow and is
            // wrapped in a TextMeshPro colour tag.
            Color color = side == 1 ? Blue : side == 2 ? Red : Color.white;
            return $"<color=#{ColorUtility.ToHtmlStringRGB(color)}>{_flow.NameOf(side)}</color>";
        }

        /// <summary>
        /// In team fights the coloured name is followed by TEAM; free for all shows the name alone.
        /// </summary>
        private string Who(int side) => _flow.FreeForAll ? Coloured(side) : $"{Coloured(side)} TEAM";
        private bool Mine(int side) => _flow.Player != null && ArenaFlow.SideOf(_flow.Player) == side;

        /// <summary>True once the local player took part; someone who came late only watches.</summary>
        private bool Fought => !_watchingOnly && _flow.Fights(_flow.Player);

        /// <summary>
        /// A duration of zero hides the banner at once, because LateUpdate derives the alpha from
        /// the time left.
        /// </summary>
        private void Banner(string text, string detail, float seconds)
        {
            _banner.text = text;
            _detail.text = detail;
            _bannerUntil = Time.time + seconds;
        }

        // ---- Flow ----------------------------------------------------------

        private void OnRoundStarted(int round)
        {
            // A new round ends any death-cam, though StopSpectating leaves a late watcher's
            // spectator running.
            StopSpectating();

            if (_flow.Respawns)
            {
                // For a 10 minute limit this appends "  ·  10 minutes"; with no limit it adds
                // nothing.
                string limit = _flow.Rules.TimeLimitMinutes > 0
                    ? $"  ·  {_flow.Rules.TimeLimitMinutes} minutes" : "";
                Banner("FIGHT", $"First to {_flow.Target} kills wins{limit}", 3f);
            }
            else
            {
                // It is match point if any side is one win short; with RoundsToWin 3, a side on 2
                // wins triggers it.
                bool matchPoint = false;
                foreach (int side in _flow.Sides())
                    matchPoint |= _flow.WinsOf(side) == _flow.RoundsToWin - 1;

                Banner($"ROUND {round}", matchPoint ? "MATCH POINT" : $"First to {_flow.RoundsToWin} wins", 2.5f);
            }
        }

        private void OnRoundEnded(int winner)
        {
            // The last round is announced by OnEnded and the results screen instead.
            if (_flow.IsOver) return;

            // A winner of 0 is a draw.
            if (winner == 0)
            {
                Banner("DRAW", "Nobody is left standing: the round is played again", 4f);
                return;
            }

            // Someone who only watched gets the neutral wording rather than won or lost.
            Banner(!Fought ? "ROUND OVER" : Mine(winner) ? "ROUND WON" : "ROUND LOST",
                $"{Who(winner)} takes round {_flow.Round}", 4f);
        }

        private void OnFighterDown(SimCharacter fallen, SimCharacter by)
        {
            // Only the local player's own fall matters, and only while the fight goes on.
            if (fallen != _flow.Player || _flow.IsOver) return;
            _killer = by;

            // With rounds the camera moves on after a beat. With respawns the player stays put,
            // and the respawn itself ends the wait rather than a timer.
            if (!_flow.Respawns) _spectateAt = Time.time + SpectateAfter;
        }

        private void OnFighterBack(SimCharacter character)
        {
            if (character == _flow.Player) StopSpectating();
        }

        /// <summary>Switches to watching rather than fighting, whenever that becomes true.</summary>
        private void OnArrivedLate(SimCharacter first)
        {
            // A late arrival after the end changes nothing.
            if (_flow == null || _flow.IsOver) return;
            _watchingOnly = true;
            // Any pending death-cam is dropped so it cannot retarget the late spectator.
            _spectateAt = -1f;
            _lateFirst = first;
            _lateWaiting = true;
            // Tried at once, and again from LateUpdate each frame, so a pause only delays the
            // start.
            BeginLateWatch();
        }

        /// <summary>Starts the spectator once there is nothing on top of the screen to miss.</summary>
        private void BeginLateWatch()
        {
            if (!_lateWaiting || PauseMenu.GamePaused) return;
            _lateWaiting = false;
            if (!_flow.IsOver)
                _spectator.Begin(_lateFirst != null && _lateFirst.IsAlive ? _lateFirst : null);
            _lateFirst = null;
        }

        /// <summary>
        /// Ends only a death-cam. The late spectator runs for the whole fight, and the kill that
        /// precedes that decision must not switch it off half a second later.
        /// </summary>
        private void StopSpectating()
        {
            // Never while this one is still watching rather than fighting.
            if (_watchingOnly && !_flow.IsOver) return;

            _spectateAt = -1f;
            if (_spectator != null && _spectator.Active) _spectator.End();
        }

        private void OnEnded(int winner)
        {
            // The spectator is stopped and the banner cleared before the results overlay is built
            // on top.
            StopSpectating();
            Banner("", "", 0f);
            ShowResults(winner);
        }

        private void LateUpdate()
        {
            if (_flow == null) return;

            // Retries a late watch deferred by pause.
            BeginLateWatch();
            _score.text = Score();

            float flash = _bannerUntil - Time.time;
            // Alpha is the time left divided by 0.5, clamped: with 0.25 s left it is 0.5, and with
            // half a second or more it is fully shown.
            _banner.alpha = _detail.alpha = Mathf.Clamp01(flash / 0.5f);

            SimCharacter player = _flow.Player;

            // The timer does not run while the game is paused.
            if (PauseMenu.GamePaused)
            {
                // While paused, the deadline moves forward by each frame's delta so the paused
                // time does not count towards it.
                if (_spectateAt > 0f) _spectateAt += Time.deltaTime;
            }
            else if (_spectateAt > 0f && Time.time >= _spectateAt)
            {
                // The deadline is cleared whatever happens; the camera starts only if the fight is
                // still on and the player is still down, watching the killer while alive or else
                // null.
                _spectateAt = -1f;
                if (_flow.Stage == ArenaStage.Fighting && player != null && !player.IsAlive)
                    _spectator.Begin(_killer != null && _killer.IsAlive ? _killer : null);
            }

            // While down and not watching anyone: with respawns, how long until the player is
            // back; with rounds, that the player returns next round.
            if (flash <= 0f && player != null && !player.IsAlive && !_flow.IsOver && !_spectator.Active)
            {
                // With respawns, 2.3 seconds to wait shows "Back in 3"; this text replaces the
                // banner once it has faded.
                float wait = _flow.SecondsToRespawn(player);
                _detail.text = _flow.Respawns
                    ? wait > 0f ? $"Back in {Mathf.CeilToInt(wait)}" : ""
                    : _flow.Stage == ArenaStage.Fighting ? "You are out: you are back next round" : "";
                _detail.alpha = 1f;
                _banner.alpha = 0f;
            }

            ShowMarkers();

            // The board shows while the inventory is open, or while the inventory key is held
            // when down, and never once the results are up.
            bool browsing = _results == null && ((_inventory != null && _inventory.Open)
                || (player != null && !player.IsAlive && InventoryHeld()));
            _board.SetActive(browsing);
            if (browsing) _board.Refresh(_flow);
        }

        private string Score()
        {
            // In round fights each team's score is followed by how many of its fighters still
            // stand; with respawns this adds nothing.
            string Count(int team) => _flow.Respawns ? "" : $" <size=60%>({Standing(team)})</size>";

            var text = new StringBuilder();

            string title;
            if (_flow.Respawns)
            {
                float left = _flow.SecondsLeft;
                // A negative SecondsLeft means no limit; 125.7 seconds shows as "2:05".
                string limit = left >= 0f ? $"  ·  {(int)left / 60}:{(int)left % 60:00}" : "";
                title = $"FIRST TO {_flow.Target} KILLS{limit}";
            }
            else title = $"ROUND {_flow.Round}  ·  FIRST TO {_flow.RoundsToWin}";

            text.Append("<size=60%>").Append(title).Append("</size>\n");

            if (_flow.FreeForAll)
            {
                // Free for all shows the local score against the highest score among the other
                // sides.
                int mine = _flow.Player != null ? _flow.ScoreOf(ArenaFlow.SideOf(_flow.Player)) : 0;
                int best = 0;
                foreach (int side in _flow.Sides()) if (!Mine(side)) best = Mathf.Max(best, _flow.ScoreOf(side));

                text.Append($"YOU {mine}  ·  BEST {best}");
                // Standing(0) counts every living combatant.
                if (!_flow.Respawns) text.Append($"  <size=60%>·  {Standing(0)} LEFT</size>");
                return text.ToString();
            }

            text.Append($"{Coloured(1)} {_flow.ScoreOf(1)}{Count(1)}   -   ");
            // Trim removes the leading space of Count so the right half reads "(1) 1 Red" in
            // mirror of the left half.
            text.Append($"{Count(2).Trim()} {_flow.ScoreOf(2)} {Coloured(2)}");
            return text.ToString();
        }

        private int Standing(int team)
        {
            int alive = 0;
            foreach (SimCharacter fighter in _flow.Combatants)
                if (fighter.IsAlive && (team == 0 || fighter.TeamId == team)) alive++;
            return alive;
        }

        /// <summary>Nomes por cima das cabeças de quem é da mesma equipa: sem isto ninguém sabe quem é quem.</summary>
        private void ShowMarkers()
        {
            // Number of pins placed this frame; the loop at the end shows exactly that many.
            int used = 0;
            Camera camera = Camera.main;
            SimCharacter player = _flow.Player;

            // Never in free for all, where nobody shares a side, and not over somebody lying down.
            if (camera != null && player != null && !_flow.FreeForAll && _results == null)
            {
                foreach (CharacterPresenter presenter in CharacterPresenter.All)
                {
                    SimCharacter fighter = presenter != null ? presenter.Character : null;
                    // Only living teammates other than the local player get a pin.
                    if (fighter == null || fighter == player || !fighter.IsAlive || fighter.TeamId != player.TeamId)
                        continue;

                    // Over the watched man this only repeats his name under him: it belongs
                    // beside the life bar, not somebody else's camera.
                    if (_spectator.Active && fighter == _spectator.Target) continue;

                    // The pin sits 2.25 units above the presenter's position.
                    Vector3 screen = camera.WorldToScreenPoint(presenter.transform.position + Vector3.up * 2.25f);
                    // A depth of zero or less means the point is behind the camera.
                    if (screen.z <= 0f) continue;

                    if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_markers, screen, null,
                            out Vector2 local)) continue;

                    var (pin, name) = Pin(used++);
                    pin.anchoredPosition = local;
                    name.text = fighter.DisplayName;

                    // Smaller the further away, within reason.
                    float size = Mathf.Clamp(20f / Mathf.Max(1f, screen.z), 0.8f, 1.2f);
                    pin.localScale = Vector3.one * size;
                }
            }

            // When nothing was placed, for example with no camera or in free for all, every pin is
            // hidden.
            for (int i = 0; i < _pins.Count; i++) _pins[i].root.gameObject.SetActive(i < used);
        }

        private (RectTransform root, TextMeshProUGUI name) Pin(int index)
        {
            // Adds pins until the requested index exists; each is a zero-sized root with a dot and
            // a name 24 units above it.
            while (_pins.Count <= index)
            {
                var root = new GameObject("Mate", typeof(RectTransform)).GetComponent<RectTransform>();
                root.SetParent(_markers, false);
                root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
                root.sizeDelta = Vector2.zero;

                var dot = HudElements.Image(root, "Dot", Mate, new Vector2(18f, 18f));
                dot.sprite = HudElements.Disc;

                var name = HudElements.Text(root, "Name", 20f, TextAlignmentOptions.Center);
                HudElements.Anchor(name.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 24f),
                    new Vector2(300f, 30f));
                name.color = Mate;

                _pins.Add((root, name));
            }

            return _pins[index];
        }

        // ---- Results --------------------------------------------------------

        /// <summary>Whether the inventory key is held down.</summary>
        private bool InventoryHeld()
        {
            // The action is looked up only while it is still null, so a player without an input
            // source is retried on later calls.
            if (_inventoryKey == null && _flow.Player != null &&
                _flow.Player.TryGetComponent(out PlayerInputSource source))
            {
                // With throwIfNotFound false, FindAction returns null instead of throwing when the
                // action is missing.
                _inventoryKey = source.Actions.FindAction("Player/Inventory", false);
            }
            return _inventoryKey != null && _inventoryKey.IsPressed();
        }

        /// <summary>
        /// One board serves both questions: who is doing best, and what each of them has been
        /// doing, which is what the loser came to check.
        /// </summary>
        private void BuildBoard()
        {
            _board = new ArenaScoreboard(_root, new Vector2(0.5f, 1f), new Vector2(0f, -150f));
            // Hidden at first; LateUpdate shows it while browsing.
            _board.SetActive(false);
        }

        private void ShowResults(int winner)
        {
            bool won = _flow.Won(_flow.Player);

            // Hides the score backing, and with it the score text inside it.
            _score.transform.parent.gameObject.SetActive(false);
            _inventory?.Watch(null);
            _board.SetActive(false);
            PlayerInputSource input = _flow.Player != null ? _flow.Player.GetComponent<PlayerInputSource>() : null;
            if (input != null) input.LookBlocked = true;
            // Looking is blocked and the cursor freed so the result buttons can be clicked.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // A full-screen dim curtain that parents every results element.
            _results = new GameObject("Results", typeof(RectTransform), typeof(Image));
            _results.transform.SetParent(_root, false);

            var curtain = _results.GetComponent<Image>();
            curtain.color = new Color(0.02f, 0.03f, 0.10f, 0.75f);
            RectTransform backing = curtain.rectTransform;
            backing.anchorMin = Vector2.zero;
            backing.anchorMax = Vector2.one;
            backing.offsetMin = backing.offsetMax = Vector2.zero;

            var title = HudElements.Text(_results.transform, "Title", 96f, TextAlignmentOptions.Center);
            HudElements.Anchor(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 380f),
                new Vector2(1400f, 120f));
            // Draw wins over every other title; a non-winner who never fought sees MATCH OVER
            // rather than DEFEAT.
            title.text = winner == 0 ? "DRAW" : won ? "VICTORY" : Fought ? "DEFEAT" : "MATCH OVER";
            title.color = won ? new Color(1f, 0.86f, 0.18f) : Color.white;

            var line = HudElements.Text(_results.transform, "Line", 34f, TextAlignmentOptions.Center);
            HudElements.Anchor(line.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 300f),
                new Vector2(1400f, 50f));
            line.richText = true;

            int others = 0;
            // others is the best score among the sides that did not win, and best is the winner's
            // score.
            foreach (int side in _flow.Sides()) if (side != winner) others = Mathf.Max(others, _flow.ScoreOf(side));
            int best = _flow.ScoreOf(winner);
            // Singular only for exactly one: "1 kill", but "3 rounds".
            string unit = (_flow.Respawns ? "kill" : "round") + (best == 1 ? "" : "s");

            if (winner == 0)
            {
                // With respawns, a draw is level at the target when the others reached it;
                // otherwise the clock ran out.
                line.text = !_flow.Respawns ? "Nobody is left"
                    : others >= _flow.Target ? $"Level at {_flow.Target} kills"
                    : "Level when the time ran out";
            }
            else if (_flow.Sides().Count < 2)
            {
                // It ended because nobody else is left, not because anybody reached anything.
                line.text = $"{Who(winner)} wins: {(_flow.FreeForAll ? "everyone else" : "the other team")} left";
            }
            else
                line.text = $"{Who(winner)} wins {best} {unit} to {others}";

            // A full board of what each fighter has been doing.
            var board = new ArenaScoreboard(_results.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, 250f));
            board.Refresh(_flow);
            const float fits = 600f;
            // Scales the board down to fit 600 units of height and never enlarges it; an 800 unit
            // board gets 0.75.
            board.Root.localScale = Vector3.one * Mathf.Min(1f, fits / board.Root.sizeDelta.y);

            // Treated as online only when the player's match is a networked MatchSimulation and a
            // session exists.
            OnlineGame online = _flow.Player != null && _flow.Player.Match is MatchSimulation match
                && match.Networked && NetSession.Instance != null
                    ? NetSession.Instance.GetComponent<OnlineGame>() : null;

            if (online == null)
            {
                HudElements.Button(_results.transform, "Play again", new Vector2(-200f, -420f),
                    new Vector2(360f, 70f), () => GameScenes.Load(SceneManager.GetActiveScene().name));
                HudElements.Button(_results.transform, "Main menu", new Vector2(200f, -420f),
                    new Vector2(360f, 70f), () => GameScenes.Load("MainMenu"));
            }
            else if (online.Session.Current == NetSession.Role.Host)
            {
                // Only the host can take everyone back to the lobby; a joined client can only
                // leave.
                HudElements.Button(_results.transform, "Back to lobby", new Vector2(-200f, -420f),
                    new Vector2(360f, 70f), online.ReturnToLobby);
                HudElements.Button(_results.transform, "Main menu", new Vector2(200f, -420f),
                    new Vector2(360f, 70f), () => GameScenes.Load("MainMenu"));
            }
            else
            {
                HudElements.Button(_results.transform, "Leave room", new Vector2(0f, -420f),
                    new Vector2(360f, 70f), () => GameScenes.Load("MainMenu"));
            }
        }
    }
}
