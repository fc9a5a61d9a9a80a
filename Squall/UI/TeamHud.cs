/*
 * Draws the squad overlay on its own canvas: a panel with one teammate's name, health and shield,
 * a pin over that teammate, a pin over the MapHud ground marker, fading pins on enemies, and a
 * knocked-down banner with bleed and revive bars. Start finds its collaborators, builds the UI and
 * subscribes to knock, revive, enemy-spotted and ping events, and OnDestroy unsubscribes. Each
 * LateUpdate resolves the mate and sets every pin's world point, visibility and text. PlacePins,
 * run from Canvas.willRenderCanvases, then projects those points onto the canvas. Enemy marks from
 * bot reports, the mate's fight target and the player's own ping all pass through MarkEnemy, which
 * throttles each enemy by id.
 */
using System.Collections.Generic;
using Squall.AI;
using Squall.Audio;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Input;
using Squall.Items;
using Squall.Simulation;
using Squall.World;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Squall.UI
{
    /// <summary>
    /// Tells the squad apart: a pin over the teammate, a panel with their
    /// health and shield, a pin on the marked map spot, short-lived pings
    /// on spotted enemies and the knocked-down read-out.
    /// </summary>
    [DefaultExecutionOrder(210)]
    public sealed class TeamHud : MonoBehaviour, IHudTarget
    {
        /// <summary>
        /// Lifetime of an enemy pin in Now seconds; UpdateEnemyPins fades it out over the last 0.6
        /// s of this window.
        /// </summary>
        const float EnemyPingTime = 5f;

        // How long a marked enemy stays marked once the squad has seen
        // them — and the window inside which the same enemy cannot be
        // ticked again however many teammates keep their sights on them.
        const float RespotTime = 10f;

        // How far your own ping reaches.
        const float PingRange = 800f;

        /// <summary>
        /// Configure sets _player and _style. Start and BuildUi read both, so Configure has to run
        /// before Start or the match, the input and the colours are never picked up.
        /// </summary>
        SimCharacter _player;
        HudStyle _style;
        /// <summary>
        /// Resolved once in Start; its camera is used both to aim the ping ray and to project pins,
        /// with Camera.main as the fallback.
        /// </summary>
        PlayerCameraRig _rig;
        PlayerInputSource _input;
        MapHud _map;
        MatchFlow _flow;
        MatchSimulation _match;
        MatchHud _matchHud;

        // The character the HUD is watching.
        SimCharacter _view;

        // The mate the panel and pin follow.
        SimCharacter _mate;
        CharacterPresenter _matePresenter;   // only to know where they DRAW
        CharacterInteraction _mateInteraction; // their hands — for the reviver bar

        BotSenses.Contact _mateTarget;       // the contact they last chased — to mark once

        // The marked map spot's ground height, resolved once per marker.
        float _markHeight;

        /// <summary>
        /// Stays null until BuildUi has run; LateUpdate and PlacePins do nothing while it is null.
        /// </summary>
        RectTransform _root;
        GameObject _panel;
        TextMeshProUGUI _mateName;
        Image _mateHealth;
        Image _mateShield;
        /// <summary>
        /// Both are built in BuildUi and reused for the whole life of the HUD; only enemy pins are
        /// created on demand.
        /// </summary>
        Pin _matePin, _markPin;

        /// <summary>
        /// The knocked-down banner, shown by UpdateKnocked only while the watched character is
        /// knocked.
        /// </summary>
        GameObject _knocked;
        TextMeshProUGUI _knockedText;
        Image _bleedFill;
        Image _reviveFill;

        /// <summary>
        /// Its scaleFactor converts between logical and physical pixels in Place.
        /// </summary>
        Canvas _canvas;
        /// <summary>
        /// A pool of enemy marks: an expired mark is reused and never removed, so the list only
        /// grows to the most marks that were live at once.
        /// </summary>
        readonly List<EnemyMark> _enemies = new List<EnemyMark>();

        // Read-dedup: the panel, name and knocked texts only rebuild when
        // these change.
        SimCharacter _panelOf;
        int _panelState = -1; // 0 out · 1 knocked · 2 ok
        /// <summary>
        /// Reference-keyed cache for MateName, so the upper-cased string is built once per mate
        /// rather than once per frame.
        /// </summary>
        SimCharacter _upperOf;
        string _upperName;
        /// <summary>
        /// NaN compares unequal to any marker, so the first marker seen always resolves its ground
        /// height.
        /// </summary>
        Vector2 _markGround = new Vector2(float.NaN, float.NaN);
        /// <summary>
        /// -1 is never a real state, so the knocked text rebuilds on the next shown frame; FindMate
        /// resets it whenever the mate changes.
        /// </summary>
        int _knockedState = -1;

        // When each enemy was last ticked, so one body reads once per RespotTime.
        readonly Dictionary<int, float> _spottedAt = new Dictionary<int, float>();

        /// <summary>
        /// Kept so OnDestroy can unsubscribe from the same director Start subscribed to.
        /// </summary>
        BotDirector _director;

        public void Configure(SimCharacter player, HudStyle style)
        {
            _player = player;
            _style = style;
        }

        /// <summary>
        /// Points the HUD at another character; null returns it to the player.
        /// </summary>
        public void Watch(SimCharacter character)
        {
            // Clearing the mate fields makes the next FindMate search again for the newly watched
            // character's teammate.
            _view = character != null ? character : _player;
            _mate = null;
            _matePresenter = null;
            _mateInteraction = null;
            _mateTarget = null;
        }

        void Start()
        {
            _view = _player;
            _matchHud = GetComponent<MatchHud>();
            _flow = FindAnyObjectByType<MatchFlow>();
            _map = FindAnyObjectByType<MapHud>();
            // Prefers the player's own match and falls back to MatchSimulation.Current when there
            // is no player or the player has no match.
            _match = _player != null && _player.Match != null ? _player.Match : MatchSimulation.Current;
            Camera camera = Camera.main;
            // Takes the rig off the main camera when there is one, otherwise searches the scene
            // for any rig.
            _rig = camera != null ? camera.GetComponent<PlayerCameraRig>() : FindAnyObjectByType<PlayerCameraRig>();
            _input = _player != null ? _player.GetComponent<PlayerInputSource>() : null;

            // The UI is built before any handler is attached, because OnEnemySpotted reaches
            // MarkEnemy, which parents new pins under _root.
            BuildUi();

            if (_match != null)
            {
                _match.Knocked += OnKnocked;
                _match.Revived += OnRevived;
                _director = BotDirector.For(_match);
                _director.EnemySpotted += OnEnemySpotted;
            }

            if (_input != null)
            {
                _input.PingRequested += Ping;
            }

            // Placement runs once per frame just before canvases render, after LateUpdate has set
            // every pin's world point and Shown flag.
            Canvas.willRenderCanvases += PlacePins;
        }

        void OnDestroy()
        {
            // willRenderCanvases is a static event, so without this the destroyed HUD's PlacePins
            // would stay attached.
            Canvas.willRenderCanvases -= PlacePins;

            if (_input != null)
            {
                _input.PingRequested -= Ping;
            }

            if (_director != null)
            {
                _director.EnemySpotted -= OnEnemySpotted;
            }

            // Knocked and Revived were only subscribed when a match existed.
            if (_match == null)
            {
                return;
            }

            _match.Knocked -= OnKnocked;
            _match.Revived -= OnRevived;
        }

        /// <summary>
        /// A teammate's bots spotted an enemy — ping them under the mate's name.
        /// </summary>
        void OnEnemySpotted(int team, SimCharacter enemy, bool remote)
        {
            // Only remote reports for the player's own team are handled; a report with remote
            // false is dropped, and Ping, which sends its own report with remote false, has
            // already marked that enemy itself.
            if (!remote || _player == null || !_player.IsAlive || team != _player.TeamId
                || enemy == null)
            {
                return;
            }

            SimCharacter mate = FindMate();
            // Dropping the stamp lets a fresh report through MarkEnemy's RespotTime throttle.
            _spottedAt.Remove(enemy.EntityId); // a report is the fresh sighting
            MarkEnemy(enemy, mate != null ? MateName(mate) + ": ENEMY" : "ENEMY");
        }

        void OnKnocked(KnockEvent knock)
        {
            // A view with TeamId 0 has no squad here (FindMate returns null for it too), so no
            // squad sounds play.
            if (ReplayHud.Active || _view == null || _view.TeamId == 0)
            {
                return;
            }

            // The sound plays only when the watched character or their mate goes down, at
            // Vector3.zero rather than at the body.
            if (knock.TargetId == _view.EntityId
                || (_mate != null && knock.TargetId == _mate.EntityId))
            {
                AudioPlayer.Play(_style.KnockedSound, Vector3.zero);
            }
        }

        void OnRevived(ReviveEvent revive)
        {
            if (ReplayHud.Active || _view == null || _view.TeamId == 0)
            {
                return;
            }

            if (revive.TargetId == _view.EntityId
                || (_mate != null && revive.TargetId == _mate.EntityId))
            {
                AudioPlayer.Play(_style.RevivedSound, Vector3.zero);
            }
        }

        SimCharacter FindMate()
        {
            // No view, no team or no MatchFlow in the scene means no mate is looked up at all.
            if (_view == null || _view.TeamId == 0 || _flow == null)
            {
                return null;
            }

            // Cached while it still stands with us.
            if (_mate != null && _mate.TeamId == _view.TeamId)
            {
                return _mate;
            }

            // A new mate invalidates everything cached about the old one: interaction, presenter,
            // knocked text and pin text.
            _mate = _view.FindTeamMate();
            _mateInteraction = _mate != null ? _mate.GetComponent<CharacterInteraction>() : null;
            _matePresenter = null;
            _knockedState = -1;
            if (_matePin != null)
            {
                _matePin.Key = int.MinValue; // force the read to rebuild
            }

            if (_mate != null)
            {
                // Finds the presenter drawing this mate; when several match, the last one wins,
                // and when none does MateDrawn falls back to the simulated position.
                foreach (CharacterPresenter presenter in CharacterPresenter.All)
                {
                    if (presenter != null && presenter.Character == _mate)
                    {
                        _matePresenter = presenter;
                    }
                }
            }

            return _mate;
        }

        // True while the HUD covers a fight it was not in (the replay, or the
        // stats panel laid over it).
        bool Hidden => ReplayHud.Active || (_matchHud != null && _matchHud.ResultsOpen);

        void LateUpdate()
        {
            if (_root == null)
            {
                return;
            }

            // FindMate runs first so every step this frame works on the same mate; WatchMateTarget
            // runs before UpdateEnemyPins so a newly marked enemy shows in the same frame.
            SimCharacter mate = FindMate();
            bool show = mate != null && !Hidden;
            _panel.SetActive(show);

            UpdatePanel(mate, show);
            UpdateMatePin(mate, show);
            UpdateMarkPin();
            WatchMateTarget(mate);
            UpdateEnemyPins();
            UpdateKnocked();
        }

        void UpdatePanel(SimCharacter mate, bool show)
        {
            if (!show)
            {
                return;
            }

            Vitals vitals = mate.Vitals;
            // The state decides both the label and the bar colours; a dead mate counts as out even
            // if it is still flagged knocked.
            int state = !mate.IsAlive ? 0 : mate.Knocked ? 1 : 2; // 0 out · 1 knocked · 2 ok

            // The name text and colours are rebuilt only when the mate or its state changes; the
            // fill amounts below are set every frame.
            if (mate != _panelOf || state != _panelState)
            {
                _panelOf = mate;
                _panelState = state;
                string upper = MateName(mate);
                _mateName.text = state == 1
                    ? upper + "  <size=75%>· KNOCKED</size>"
                    : state == 0 ? upper + "  <size=75%>· OUT</size>" : upper;
                _mateName.color = state == 1 ? _style.KnockedColor
                    : state == 0 ? new Color(1f, 1f, 1f, 0.45f) : _style.TeamColor;
                // An out mate keeps the old health colour, since both bars are emptied below
                // anyway.
                if (state != 0)
                {
                    _mateHealth.color = state == 1 ? _style.KnockedColor : _style.HealthColor;
                }
            }

            if (state == 0)
            {
                _mateHealth.fillAmount = 0f;
                _mateShield.fillAmount = 0f;
                return;
            }

            // Fills are plain ratios: Health 75 of MaxHealth 100 gives 0.75, and a zero maximum
            // gives an empty bar instead of a division by zero.
            _mateHealth.fillAmount = vitals.MaxHealth > 0
                ? (float)vitals.Health / vitals.MaxHealth : 0f;
            _mateShield.fillAmount = vitals.MaxShield > 0
                ? (float)vitals.Shield / vitals.MaxShield : 0f;
        }

        /// <summary>The mate's name upper-cased, cached per mate.</summary>
        string MateName(SimCharacter mate)
        {
            // The cache is a single slot keyed by reference, so alternating between two characters
            // rebuilds the string each time.
            if (mate != _upperOf)
            {
                _upperOf = mate;
                _upperName = mate.DisplayName.ToUpperInvariant();
            }

            return _upperName;
        }

        // The mate where they are drawn, falling back to the simulated position.
        Vector3 MateDrawn(SimCharacter mate)
        {
            // The presenter position is used only while it is active and not in Hidden detail;
            // otherwise the pin follows the simulated position.
            return _matePresenter != null && _matePresenter.isActiveAndEnabled
                   && _matePresenter.Detail != Characters.Presentation.PresentationDetail.Hidden
                ? _matePresenter.transform.position
                : mate.Position;
        }

        void UpdateMatePin(SimCharacter mate, bool show)
        {
            // A dead mate has no pin, though the panel still shows them as out.
            _matePin.Shown = show && mate.IsAlive && _view != null;
            if (!_matePin.Shown)
            {
                return;
            }

            Vector3 drawn = MateDrawn(mate);
            // A knocked mate's pin sits lower, 1.2 m above them against 2.05 m when standing.
            _matePin.World = drawn + Vector3.up * (mate.Knocked ? 1.2f : 2.05f);

            // Distance is measured from ViewPosition, so during a replay it uses the watched
            // character's replayed position.
            float range = Vector3.Distance(ViewPosition, drawn);
            Color pinColor = mate.Knocked ? _style.KnockedColor : _style.TeamColor;
            _matePin.Icon.color = pinColor;
            // The icon is drawn at 45 degrees while standing and square while knocked.
            _matePin.Icon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, mate.Knocked ? 0f : 45f);
            _matePin.Text.color = pinColor;

            int metres = Mathf.RoundToInt(range);
            // The key packs the read-out into one int: a knocked mate at 20 m gives 60, a standing
            // mate at 20.4 m gives 61, and a standing mate within 12 m gives -1. The different
            // remainders keep the three texts from sharing a key.
            int key = mate.Knocked ? metres * 3 : range > 12f ? metres * 3 + 1 : -1;
            if (key == _matePin.Key)
            {
                return;
            }

            _matePin.Key = key;
            string name = MateName(mate);
            _matePin.Text.text = mate.Knocked ? $"{name}  <size=80%>REVIVE · {metres} m</size>"
                : range > 12f ? $"{name}  <size=80%>{metres} m</size>" : name;
        }

        /// <summary>
        /// Resolved through ReplayHud so distances follow what is shown, not always the live
        /// simulation.
        /// </summary>
        Vector3 ViewPosition => _view != null ? ReplayHud.PositionOf(_view) : Vector3.zero;

        void UpdateMarkPin()
        {
            // The marker pin hides while the watched character is dead or the HUD is hidden.
            _markPin.Shown = _map != null && _map.HasMarker && !Hidden && _view != null && _view.IsAlive;
            if (!_markPin.Shown)
            {
                return;
            }

            Vector2 ground = _map.Marker;
            // The ground height is looked up once per new marker, passing the viewer's height, and
            // reused every frame after.
            if (ground != _markGround)
            {
                _markGround = ground;
                _markHeight = MapHud.GroundHeight(ground, ViewPosition.y);
            }

            Vector3 spot = new Vector3(ground.x, _markHeight, ground.y);
            _markPin.World = spot + Vector3.up * 1.5f;

            float range = Vector3.Distance(ViewPosition, spot);
            // Within 8 m the key is -1 and the text is empty; beyond that the key is the rounded
            // distance, so the text changes only on whole metres.
            int key = range > 8f ? Mathf.RoundToInt(range) : -1;
            if (key == _markPin.Key)
            {
                return;
            }

            _markPin.Key = key;
            _markPin.Text.text = key >= 0 ? $"{key} m" : string.Empty;
        }

        void WatchMateTarget(SimCharacter mate)
        {
            // The mate's target is auto-marked only while the HUD watches the live player and the
            // mate is standing and driven by a BotBrain.
            if (mate == null || _player == null || !_player.IsAlive || _view != _player || !mate.IsStanding
                || !(mate.CommandSource is BotBrain brain))
            {
                _mateTarget = null;
                return;
            }

            // Only a contact the mate's bot is fighting and can see is marked.
            BotSenses.Contact mateTarget = brain.Goal == BotGoal.Fight ? brain.Target : null;
            if (mateTarget == null || !mateTarget.Visible || mateTarget.Character == null
                || !mateTarget.Character.IsAlive)
            {
                _mateTarget = null;
                return;
            }

            // A reference check, so the same contact is marked once and not every frame; a
            // different contact for the same enemy is still throttled by MarkEnemy.
            if (mateTarget == _mateTarget)
            {
                return;
            }

            _mateTarget = mateTarget;
            MarkEnemy(mateTarget.Character, MateName(mate) + ": ENEMY");
        }

        /// <summary>
        /// The match clock when there is a match, else <see cref="Time.time"/>.
        /// </summary>
        float Now => _match != null ? (float)(_match.Clock.ViewTick * _match.Clock.TickDelta) : Time.time;

        /// <summary>
        /// Ping or re-spot an enemy. A live enemy already marked keeps its
        /// pin, and the same enemy cannot be ticked again inside
        /// <see cref="RespotTime"/> of the last tick.
        /// </summary>
        void MarkEnemy(SimCharacter enemy, string label)
        {
            float now = Now;

            // The throttle: an enemy ticked at 3 s is ignored again at 9 s but accepted at 13.5 s.
            // Callers that drop the stamp first bypass it.
            if (_spottedAt.TryGetValue(enemy.EntityId, out float spotted) && now - spotted < RespotTime)
            {
                return;
            }

            // The stamp is written before a pin is chosen, so the throttle holds even when an
            // existing live pin is reused.
            _spottedAt[enemy.EntityId] = now;

            EnemyMark mark = null;
            // A live mark on the same enemy is refreshed in place rather than doubled.
            foreach (EnemyMark existing in _enemies)
            {
                if (existing.Until > now && existing.TargetId == enemy.EntityId)
                {
                    mark = existing;
                }
            }

            if (mark == null)
            {
                // Otherwise any expired mark is recycled before a new pin is made.
                foreach (EnemyMark existing in _enemies)
                {
                    if (existing.Until <= now)
                    {
                        mark = existing;
                    }
                }
            }

            if (mark == null)
            {
                mark = new EnemyMark
                {
                    Pin = CreatePin("EnemyPing", HudElements.Triangle, _style.EnemyPingColor, 20f)
                };
                // Turned 180 degrees so the triangle points down at the enemy.
                mark.Pin.Icon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 180f);
                _enemies.Add(mark);
            }

            mark.TargetId = enemy.EntityId;
            mark.Until = now + EnemyPingTime;
            // The pin stays at where the enemy stood when marked; it does not follow them.
            mark.Pin.World = enemy.Position + Vector3.up * 2.1f;
            mark.Label = label;
            // int.MinValue forces UpdateEnemyPins to rewrite the label text.
            mark.Pin.Key = int.MinValue;

            AudioPlayer.Play(_style.EnemyPingSound, Vector3.zero);
        }

        void UpdateEnemyPins()
        {
            float now = Now;

            foreach (EnemyMark mark in _enemies)
            {
                // Expired marks are hidden but stay in the pool for reuse.
                float left = mark.Until - now;
                mark.Pin.Shown = left > 0f && !Hidden;
                if (!mark.Pin.Shown)
                {
                    continue;
                }

                // The key is the rounded distance, so the label is rewritten only when that
                // whole-metre value changes.
                int key = Mathf.RoundToInt(Vector3.Distance(ViewPosition, mark.Pin.World));
                if (key != mark.Pin.Key)
                {
                    mark.Pin.Key = key;
                    mark.Pin.Text.text = $"{mark.Label}  <size=80%>{key} m</size>";
                }

                Color color = _style.EnemyPingColor;
                // Alpha stays 1 until the last 0.6 s, then falls linearly: 0.3 s left gives 0.5.
                color.a = Mathf.Clamp01(left / 0.6f);
                mark.Pin.Icon.color = color;
                mark.Pin.Text.color = color;
            }
        }

        /// <summary>
        /// Ping what the screen centre is on. The hit is traced against ground
        /// and bodies together: a live enemy is marked, ground toggles the map
        /// marker.
        /// </summary>
        void Ping()
        {
            Camera camera = _rig != null ? _rig.Camera : Camera.main;
            // Only the live player can ping, and not while watching someone else or while the HUD
            // is hidden.
            if (camera == null || _player == null || !_player.IsAlive || _view != _player || Hidden)
            {
                return;
            }

            // One ray covers ground and bodies together, so whichever is nearest decides what the
            // ping means.
            const int Layers = GameLayers.EnvironmentMask | (1 << GameLayers.Character);
            RaycastHit[] hits = Physics.RaycastAll(camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0f)),
                PingRange, Layers, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest first before
            // being walked.
            System.Array.Sort(hits, delegate (RaycastHit a, RaycastHit b) { return a.distance.CompareTo(b.distance); });

            foreach (RaycastHit hit in hits)
            {
                // The first hit that is not the player's own body decides: any character ends the
                // ping, whether or not it gets marked.
                SimCharacter body = hit.collider.GetComponentInParent<SimCharacter>();
                if (body == _player)
                {
                    continue; // not your own body
                }

                if (body != null)
                {
                    if (body.IsAlive && !_player.IsTeamMateOf(body))
                    {
                        _spottedAt.Remove(body.EntityId); // your pin is fresher than their last sighting
                        MarkEnemy(body, "ENEMY");
                        // Also tells the squad's bots; if Spot raises EnemySpotted for this
                        // report, OnEnemySpotted ignores it because remote is false.
                        BotDirector.For(_match).Spot(_player.TeamId, body, false);
                    }

                    return;
                }

                if (_map == null)
                {
                    return;
                }

                Vector2 ground = new Vector2(hit.point.x, hit.point.z);
                // Pinging within 6 m of the current marker clears it; anywhere else moves it.
                bool atMyMark = _map.HasMarker && (ground - _map.Marker).magnitude < 6f;
                _map.SetMarker(atMyMark ? default(Vector2?) : ground);
                AudioPlayer.Play(_style.PingSound, Vector3.zero);
                return;
            }
        }

        void PlacePins()
        {
            if (_root == null)
            {
                return;
            }

            // Uses the same camera choice as Ping, so pins line up with where the ping ray was
            // aimed.
            Camera camera = _rig != null ? _rig.Camera : Camera.main;
            Place(_matePin, camera);
            Place(_markPin, camera);
            foreach (EnemyMark mark in _enemies)
            {
                Place(mark.Pin, camera);
            }
        }

        void Place(Pin pin, Camera camera)
        {
            // SetActive is called only when the state changes, not every frame.
            bool shown = pin.Shown && camera != null;
            if (pin.Root.gameObject.activeSelf != shown)
            {
                pin.Root.gameObject.SetActive(shown);
            }

            if (!shown)
            {
                return;
            }

            Vector3 screen = camera.WorldToScreenPoint(pin.World);
            Vector2 position;
            // Passing no camera converts the screen point as for an overlay canvas.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, screen, null, out position);

            // The usable area is the canvas half-size less a 60 by 70 margin, which keeps edge
            // pins fully on screen.
            Vector2 half = _root.rect.size * 0.5f - new Vector2(60f, 70f);
            bool behind = screen.z < 0f;
            // A point behind the camera projects mirrored, so it is negated; one exactly at the
            // centre is sent to the bottom edge.
            if (behind)
            {
                position = -position;
                if (position.sqrMagnitude < 1f)
                {
                    position = new Vector2(0f, -half.y);
                }
            }

            // Off-screen pins are pulled onto the margin edge along their direction: with half
            // (900, 470), a point at (1800, 200) scales by 0.5 to (900, 100). Pins behind are
            // always pushed to the edge, even when that means scaling outward.
            if (behind || Mathf.Abs(position.x) > half.x || Mathf.Abs(position.y) > half.y)
            {
                float scale = Mathf.Min(half.x / Mathf.Max(0.001f, Mathf.Abs(position.x)),
                                        half.y / Mathf.Max(0.001f, Mathf.Abs(position.y)));
                position *= behind ? scale : Mathf.Min(1f, scale);
            }

            // The WHOLE mapping — canvas centre, scale, rounding — in ONE place:
            // the rounded position in physical pixels, then held as logical pixels.
            float factor = _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
            Vector2 canvasCenter = _root.rect.size * (0.5f * factor);
            Vector2 physical = position * factor + canvasCenter;
            pin.Root.anchoredPosition = (new Vector2(Mathf.Round(physical.x), Mathf.Round(physical.y))
                                         - canvasCenter) / factor;
        }

        void UpdateKnocked()
        {
            SimCharacter view = _view;
            bool show = view != null && view.Knocked && !Hidden;
            _knocked.SetActive(show);
            if (!show)
            {
                // Resetting lets the text rebuild the next time the view is knocked.
                _knockedState = -1;
                return;
            }

            Vitals vitals = view.Vitals;
            // The bleed bar is Health over the match's KnockHealth, so 30 of 100 reads 0.3.
            _bleedFill.fillAmount = _match != null && _match.Knock.KnockHealth > 0
                ? (float)vitals.Health / _match.Knock.KnockHealth : 0f;

            SimCharacter mate = FindMate();
            float reviving = ReviveProgress(view, out SimCharacter reviver);

            // The revive bar shows for as long as it is being worked at.
            _reviveFill.fillAmount = reviving;
            // The fill's parent bar is shown only while a revive is in progress.
            _reviveFill.transform.parent.gameObject.SetActive(reviving > 0f);

            // 0 being revived, 1 a standing mate to crawl to, 2 no help; the text is rebuilt only
            // when this changes.
            int state = reviver != null ? 0
                : mate != null && mate.IsStanding ? 1 : 2;
            if (state == _knockedState)
            {
                return;
            }

            _knockedState = state;
            _knockedText.text = state == 0 ? "KNOCKED DOWN\n<size=60%>" + MateName(reviver) + " IS REVIVING YOU</size>"
                : state == 1 ? "KNOCKED DOWN\n<size=60%>CRAWL TO " + MateName(mate) + " OR WAIT FOR A REVIVE</size>"
                : "KNOCKED DOWN";
        }

        /// <summary>
        /// The progress of the mate reviving the given character, 0..1, read
        /// off the mate's own interaction.
        /// </summary>
        float ReviveProgress(SimCharacter knocked, out SimCharacter reviver)
        {
            reviver = null;
            // Progress is read only from the cached mate's interaction, so only that mate counts
            // as a reviver.
            if (_mate == null || _mateInteraction == null || !_mate.IsStanding
                || _mateInteraction.Target != knocked || _mateInteraction.HoldProgress <= 0f)
            {
                return 0f;
            }

            reviver = _mate;
            return _mateInteraction.HoldProgress;
        }

        /// <summary>
        /// A projected HUD element: LateUpdate sets World and Shown, PlacePins positions it, and
        /// Key caches the value the text was last built from.
        /// </summary>
        sealed class Pin
        {
            public RectTransform Root;
            public Image Icon;
            public TextMeshProUGUI Text;
            public Vector3 World;
            public bool Shown;
            /// <summary>
            /// No key calculation ever produces int.MinValue, so setting it forces the next text
            /// rebuild.
            /// </summary>
            public int Key = int.MinValue;
        }

        /// <summary>
        /// One enemy marker; Until is measured on the Now clock and marks the moment the pin
        /// expires.
        /// </summary>
        sealed class EnemyMark
        {
            public Pin Pin;
            public int TargetId;
            public float Until;
            public string Label;
        }

        /// <summary>
        /// Pins start inactive under _root; Place activates them once Shown is set and a camera
        /// exists.
        /// </summary>
        Pin CreatePin(string name, Sprite sprite, Color color, float size)
        {
            RectTransform box = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            box.SetParent(_root, false);
            box.anchorMin = box.anchorMax = new Vector2(0.5f, 0.5f);
            box.sizeDelta = new Vector2(30f, 30f);

            Image icon = HudElements.Image(box, "Icon", color, new Vector2(size, size));
            if (sprite != null)
            {
                icon.sprite = sprite;
            }

            TextMeshProUGUI text = HudElements.Text(box, "Text", 18f, TextAlignmentOptions.Bottom);
            // The label sits 26 px above the icon centre, up to 400 px wide.
            HudElements.Anchor(text.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 26f), new Vector2(400f, 26f));
            text.color = color;
            box.gameObject.SetActive(false);

            return new Pin { Root = box, Icon = icon, Text = text };
        }

        void BuildUi()
        {
            _root = HudElements.Canvas(transform, "TeamHUD", 10);
            _canvas = _root.GetComponent<Canvas>();

            _panel = new GameObject("TeamMate", typeof(RectTransform));
            _panel.transform.SetParent(_root, false);
            // The mate panel is anchored to the lower-left corner of the canvas.
            HudElements.Anchor((RectTransform)_panel.transform, Vector2.zero, new Vector2(60f, 140f), new Vector2(360f, 70f));

            _mateName = HudElements.Text(_panel.transform, "Name", 22f, TextAlignmentOptions.BottomLeft);
            HudElements.Anchor(_mateName.rectTransform, Vector2.zero, new Vector2(0f, 34f), new Vector2(360f, 30f));

            _mateHealth = Bar(_panel.transform, "Health", new Vector2(0f, 18f), _style.HealthColor);
            _mateShield = Bar(_panel.transform, "Shield", new Vector2(0f, 0f), _style.ShieldColor);
            _panel.SetActive(false);

            _markPin = CreatePin("MarkPin", HudElements.Disc, _style.MarkColor, 16f);
            _matePin = CreatePin("TeamMarker", null, _style.TeamColor, 18f);
            // A dark inner square inside the teammate pin's icon.
            HudElements.Image(_matePin.Icon.transform, "Inner", new Color(0f, 0f, 0f, 0.55f), new Vector2(8f, 8f))
                .rectTransform.anchoredPosition = Vector2.zero;

            _knocked = new GameObject("Knocked", typeof(RectTransform));
            _knocked.transform.SetParent(_root, false);
            HudElements.Anchor((RectTransform)_knocked.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, -150f), new Vector2(900f, 160f));

            _knockedText = HudElements.Text(_knocked.transform, "Text", 40f, TextAlignmentOptions.Center);
            HudElements.Anchor(_knockedText.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, 0f), new Vector2(900f, 96f));
            _knockedText.color = _style.KnockedColor;

            Image bleedBack = HudElements.Image(_knocked.transform, "BleedBack", new Color(0f, 0f, 0f, 0.5f), new Vector2(400f, 14f));
            HudElements.Anchor(bleedBack.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(400f, 14f));
            _bleedFill = HudElements.Fill(bleedBack.transform, "Bleed", _style.KnockedColor, new Vector2(396, 10));

            Image reviveBack = HudElements.Image(_knocked.transform, "ReviveBack", new Color(0f, 0f, 0f, 0.5f), new Vector2(400f, 14f));
            HudElements.Anchor(reviveBack.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 16f), new Vector2(400f, 14f));
            _reviveFill = HudElements.Fill(reviveBack.transform, "Revive", _style.TeamColor, new Vector2(396, 10));

            _knocked.SetActive(false);
        }

        /// <summary>
        /// Returns only the fill image; its 236 by 10 fill is inset 2 px into a 240 by 14 dark
        /// back.
        /// </summary>
        static Image Bar(Transform parent, string name, Vector2 position, Color color)
        {
            Image back = HudElements.Image(parent, name + "Back", new Color(0f, 0f, 0f, 0.45f), new Vector2(240f, 14f));
            HudElements.Anchor(back.rectTransform, Vector2.zero, position, new Vector2(240f, 14f));

            Image fill = HudElements.Fill(back.transform, name + "Fill", color, new Vector2(236, 10));
            HudElements.Anchor(fill.rectTransform, Vector2.zero, new Vector2(2f, 2f), new Vector2(236, 10));
            return fill;
        }
    }
}
