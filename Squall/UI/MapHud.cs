/*
 * Draws the minimap, the full map and the compass strip, and keeps the team's shared marker. Awake
 * builds every UI object once, so Configure has to come before it for the map image and layout to
 * reach the built UI. Each LateUpdate reads the watched character's position and heading, lays the
 * minimap texture, storm rings, ziplines, marker and team-mate around it, slides the compass, and
 * updates the full map only while that panel is open. The full map's zoom and centre feed both
 * OnFull and FromFull, so placing items and reading clicks use the same mapping. Marker changes go
 * out to the team's bots through BotDirector, and marker changes flagged remote come back through
 * OnWaypointChanged.
 */
using System.Collections.Generic;
using Squall.AI;
using Squall.Characters;
using Squall.Input;
using Squall.Simulation;
using Squall.Vehicles;
using Squall.World;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Squall.UI
{
    /// <summary>
    /// The minimap and full map, the compass, and the team markers. Mostly read-only, apart from the match marker.
    /// </summary>
    [DefaultExecutionOrder(205)]
    public sealed class MapHud : MonoBehaviour, IHudTarget
    {
        /// <summary>
        /// Sets both the texture share the minimap shows (span divided by the island width) and the
        /// UI units per metre (minimap size divided by span); with 420 m and 260 units that is
        /// about 0.62 units per metre.
        /// </summary>
        [SerializeField, Tooltip("Width of the ground the minimap shows (m).")]
        private float _minimapSpan = 420;

        /// <summary>
        /// Side of the minimap window in UI units; pips that are too far away are held to a square
        /// of half this size minus 8, which is 122 at the default.
        /// </summary>
        [SerializeField] private float _minimapSize = 260;
        /// <summary>
        /// Side of the full map panel in UI units at zoom 1; OnFull and FromFull multiply it by the
        /// current zoom.
        /// </summary>
        [SerializeField] private float _fullSize = 940;
        [SerializeField] private Color _stormColor = new Color(0.75f, 0.35f, 1, 1);
        [SerializeField] private Color _nextColor = Color.white;
        [SerializeField] private Color _markerColor = new Color(1, 0.85f, 0.25f, 1);
        [SerializeField, Tooltip("The player's arrow on the maps (it has a black outline).")]
        private Color _playerColor = new Color(1, 0.84f, 0.05f, 1);
        [SerializeField, Tooltip("The team-mate's arrow (duos).")]
        private Color _mateColor = new Color(0.35f, 0.95f, 0.85f, 1);
        [SerializeField, Tooltip("The team-mate's arrow while it is knocked down.")]
        private Color _knockedColor = new Color(1, 0.42f, 0.2f, 1);

        [SerializeField] private SimCharacter _player;
        [SerializeField] private PlayerInputSource _input;
        [SerializeField] private MatchFlow _flow;
        [SerializeField] private IslandLayout _layout;
        /// <summary>
        /// Added on both sides of every circle and dash piece, so an outline strip is its line's
        /// width plus 3 units.
        /// </summary>
        private const float Edging = 1.5f; // a dark outline so the white line stands off the ground

        private static readonly Color EdgeColor = new Color(0, 0, 0, 0.85f);

        private static readonly Color ZiplineColor = new Color(0.95f, 0.95f, 0.95f, 1);

        [SerializeField] private Texture2D _mapImage;
        /// <summary>
        /// Upper bound for _zoom; at 8 the full map shows one eighth of the island's width.
        /// </summary>
        private const float MaxZoom = 8;
        private const int GroundMask = GameLayers.StaticMask; // the Default and Building layers

        private RectTransform _root;
        private RawImage _miniImage; // the texture is drawn straight, because the border map isn't spun with the player
        private RectTransform _miniArrow;
        private RectTransform _miniMarker;
        private RectTransform _miniMate;
        private RectTransform _fullMate;
        private RectTransform _compassMate;
        private Image _miniMateImage;
        private Image _fullMateImage;
        private Image _compassMateImage;
        /// <summary>
        /// Team-mate cache for the character named in _mateOf; Mate() looks it up again only when
        /// the watched character changes or the cached mate is null.
        /// </summary>
        private SimCharacter _mate;
        private SimCharacter _mateOf;
        /// <summary>
        /// Place names with their island positions, laid out again every frame while the full map
        /// is open so they follow the zoom and pan.
        /// </summary>
        private readonly List<(RectTransform name, Vector2 site)> _fullLabels = new List<(RectTransform name, Vector2 site)>();
        /// <summary>
        /// Kept between 1 and MaxZoom, and set back to 1 each time the full map opens or closes.
        /// </summary>
        private float _zoom = 1; // full map magnification
        /// <summary>
        /// ClampView keeps each axis between 0.5/zoom and 1-0.5/zoom, so at zoom 1 it stays at the
        /// centre.
        /// </summary>
        private Vector2 _view = new Vector2(0.5f, 0.5f); // the normalised point the full map shows at its middle
        /// <summary>
        /// Per zipline: the first Dashes draws on the minimap, the second on the full map (null
        /// until BuildUi's second loop fills it), then the two ends on the island plane.
        /// </summary>
        private readonly List<(Dashes edge, Dashes line, Vector2 start, Vector2 end)> _ziplines
            = new List<(Dashes edge, Dashes line, Vector2 start, Vector2 end)>();
        /// <summary>
        /// Compass labels with their bearing in degrees, from 0 up to 345 in steps of 15.
        /// </summary>
        private readonly List<(TextMeshProUGUI text, float angle)> _ticks = new List<(TextMeshProUGUI text, float angle)>();
        private Circle _miniStorm, _miniNext;
        private Dashes _miniWay;
        private BotDirector _director;
        private GameObject _full;
        private TextMeshProUGUI _fullHint;
        private RectTransform _fullMap;
        private RawImage _fullImage;
        private RectTransform _fullArrow;
        private RectTransform _fullMarker;
        private RectTransform _busLine;
        private Circle _fullStorm, _fullNext;
        private RectTransform _compass;
        private RectTransform _compassMarker, _compassSafe;
        /// <summary>
        /// The marker is set both by SetMarker and by remote waypoint changes for the owner's team.
        /// </summary>
        private bool _hasMarker;
        private Vector2 _marker;
        /// <summary>
        /// The character held at Awake; Watch falls back to it, and marker ownership goes through
        /// it even while another character is being watched.
        /// </summary>
        private SimCharacter _own;

        /// <summary>
        /// False until BuildUi has created the panel.
        /// </summary>
        public bool FullOpen => _full != null && _full.activeSelf;
        /// <summary>
        /// Only stores references; BuildUi reads _mapImage and _layout in Awake, so values given
        /// after Awake do not reach the built UI.
        /// </summary>
        public void Configure(SimCharacter player, PlayerInputSource input, MatchFlow flow, IslandLayout layout, Texture2D mapImage)
        {
            _player = player;
            _input = input;
            _flow = flow;
            _layout = layout;
            _mapImage = mapImage;
        }

        /// <summary>
        /// _own is captured before any Watch call can replace _player.
        /// </summary>
        private void Awake()
        {
            _own = _player;
            BuildUi();
        }

        /// <summary>
        /// A null character returns the maps to _own; if _own was never set, the current _player
        /// becomes _own first so that there is something to return to.
        /// </summary>
        public void Watch(SimCharacter character) // swaps which character the maps follow
        {
            if (_own == null)
            {
                _own = _player;
            }

            _player = character != null ? character : _own;
        }

        /// <summary>
        /// Unity runs Awake before OnEnable, so _fullHint already exists when ShowHint sets it
        /// here.
        /// </summary>
        private void OnEnable()
        {
            if (_input != null)
            {
                _input.MapRequested += ToggleFull;
            }

            ControlBindings.Changed += ShowHint; // if the player rebinds the map while it is open
            ShowHint();
        }

        private void OnDisable()
        {
            if (_input != null)
            {
                _input.MapRequested -= ToggleFull;
            }

            // Unsubscribed here so that a rebind while the component is disabled doesn't write to
            // its hint.
            ControlBindings.Changed -= ShowHint;
        }

        /// <summary>
        /// Rebuilds the whole hint from the current binding name, so the close key shown follows a
        /// rebind.
        /// </summary>
        private void ShowHint()
            => _fullHint.text = $"WHEEL: ZOOM   ·   LEFT DRAG: MOVE   ·   RIGHT CLICK: PLACE OR REMOVE A MARKER   ·   {ControlBindings.Display("Map", "M")}: CLOSE";

        public void ToggleFull() => SetFull(!FullOpen);

        /// <summary>
        /// Zoom and centre are reset on both opening and closing, so each time the map opens it
        /// shows the whole island.
        /// </summary>
        public void SetFull(bool open)
        {
            if (open)
            {
                var inventory = FindAnyObjectByType<InventoryHud>(); // one panel at a time
                if (inventory != null && inventory.Open)
                {
                    inventory.SetOpen(false);
                }
            }

            _full.SetActive(open);
            _zoom = 1;
            _view = new Vector2(0.5f, 0.5f);
            if (!open)
            {
                // Closing hands mouse control back and stops here, so the look block and the free
                // cursor below are set only when opening.
                MatchHud.ReleaseMouse(_input);
                return;
            }

            if (_input != null)
            {
                _input.LookBlocked = true;
            }

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        // the height of the ground under an island point, or the fallback where nothing is hit
        public static float GroundHeight(Vector2 point, float fallback)
        {
            // The ray starts 2000 m up and runs 4000 m down, so it finds ground between heights
            // 2000 and -2000; it ignores triggers and layers outside GroundMask.
            if (!Physics.Raycast(new Vector3(point.x, 2000, point.y), Vector3.down, out var hit, 4000, GroundMask, QueryTriggerInteraction.Ignore))
            {
                return fallback;
            }

            return hit.point.y;
        }

        // places or clears the marker, and hands it to the team's bots as their waypoint
        public void SetMarker(Vector2? point)
        {
            // The local marker always changes, even when the checks below stop it from reaching
            // the bots.
            _hasMarker = point.HasValue;
            if (point.HasValue)
            {
                _marker = point.Value;
            }

            var owner = _own != null ? _own : _player;
            // A TeamId of 0 counts as no team; a dead or matchless owner also keeps the marker to
            // this HUD alone.
            if (owner == null || owner.TeamId == 0 || owner.Match == null || !owner.IsAlive)
            {
                return;
            }

            Vector3? waypoint = null;
            if (point.HasValue)
            {
                var site = point.Value;
                // The waypoint sits on the ground under the marker, or at the owner's height where
                // the ray hits nothing.
                waypoint = new Vector3(site.x, GroundHeight(site, owner.Position.y), site.y);
            }

            // Sends the change with remote set to false; OnWaypointChanged acts only on events
            // flagged remote.
            BotDirector.For(owner.Match).SetWaypoint(owner.TeamId, waypoint, false);
        }

        private SimCharacter Mate()
        {
            // Returns null without a match flow, without a watched character, or when that
            // character has no team.
            if (_flow == null || _player == null || _player.TeamId == 0)
            {
                return null;
            }

            if (_mateOf != _player || _mate == null)
            {
                _mateOf = _player;
                _mate = _player.FindTeamMate();
            }

            // A dead mate stays cached but is reported as null, so every mate pip hides.
            return _mate != null && _mate.IsAlive ? _mate : null;
        }

        // puts a pip on the minimap, held to its edge when the target is further away
        private void PlaceOnMinimap(RectTransform pip, Vector2 target, Vector2 here, float scale)
        {
            // Clamps by the larger axis so the direction is kept: with limit 122 an offset of
            // (300, 100) scales by 122/300 to about (122, 40.7), on the square's right edge.
            var from = (target - here) * scale;
            float limit = _minimapSize * 0.5f - 8;
            if (Mathf.Abs(from.x) > limit || Mathf.Abs(from.y) > limit)
            {
                from *= limit / Mathf.Max(Mathf.Abs(from.x), Mathf.Abs(from.y));
            }

            pip.anchoredPosition = from;
        }

        // half the island's width in metres
        private float Half => _layout != null ? _layout.Size * 0.5f : 1500;

        // 0..1 across the ground image, from an island position
        private Vector2 Normalised(Vector2 ground) => new Vector2((ground.x + Half) / (2 * Half), (ground.y + Half) / (2 * Half));

        // an image position: where a ground point sits on the map now in its local space, where the map is centred
        private Vector2 OnFull(Vector2 ground) => (Normalised(ground) - _view) * (_fullSize * _zoom);

        // the reverse of `OnFull`
        private Vector2 FromFull(Vector2 local) => (local / (_fullSize * _zoom) + _view) * (2 * Half) - new Vector2(Half, Half);

        // keeps the view over the map and nothing of its black edge
        private void ClampView()
        {
            // At zoom 2 this keep value is 0.25, so the centre stays between 0.25 and 0.75 and the
            // panel never runs past the image.
            float keep = 0.5f / _zoom; // the visible part of the map, as a fraction of it
            _view = new Vector2(Mathf.Clamp(_view.x, keep, 1 - keep), Mathf.Clamp(_view.y, keep, 1 - keep));
        }

        // the island plane position of a world point (y is elevation, so drop it)
        private static Vector2 Flat(Vector3 v) => new Vector2(v.x, v.z);

        public bool HasMarker => _hasMarker;
        public Vector2 Marker => _marker;

        // follows marker changes that come from elsewhere for the player's team
        private void ListenToTeam()
        {
            var owner = _own != null ? _own : _player;
            // Runs every LateUpdate but subscribes only once, on the first frame the owner has a
            // match; after that _director is set and this returns early.
            if (_director != null || owner == null || owner.Match == null)
            {
                return;
            }

            _director = BotDirector.For(owner.Match);
            _director.WaypointChanged += OnWaypointChanged;
        }

        private void OnWaypointChanged(int team, Vector3? point, bool remote)
        {
            var owner = _own != null ? _own : _player;
            // Ignores events that are not flagged remote and events for other teams.
            if (!remote || owner == null || team != owner.TeamId)
            {
                return;
            }

            _hasMarker = point.HasValue;
            if (point.HasValue)
            {
                // The waypoint's height is dropped; the map keeps only x and z.
                _marker = new Vector2(point.Value.x, point.Value.z);
            }
        }

        private void OnDestroy()
        {
            if (_director != null)
            {
                // Unsubscribes from the director so it doesn't keep calling into a destroyed
                // component.
                _director.WaypointChanged -= OnWaypointChanged;
            }
        }

        private void LateUpdate()
        {
            // Runs before the _player check so the team marker keeps following even while nothing
            // is being watched.
            ListenToTeam();
            if (_player == null)
            {
                return;
            }

            // the arrows follow the character's heading, the compass follows the camera
            var here = Flat(ReplayHud.PositionOf(_player));
            // For the own character the input's yaw is used when there is an input source,
            // otherwise the replay's yaw; for any other watched character it is always the
            // replay's yaw.
            float yaw = _own == null || _player == _own ? _input != null ? _input.Yaw : ReplayHud.YawOf(_player) : ReplayHud.YawOf(_player);
            var camera = Camera.main;
            // The compass follows the main camera's yaw, or the character's yaw when there is no
            // main camera.
            float eye = camera != null ? camera.transform.eulerAngles.y : yaw;
            var storm = _player.Match != null ? _player.Match.Storm : null;
            bool stormOn = storm != null && storm.Active;

            // the minimap
            float scale = _minimapSpan / (2 * Half); // the share of the map image the minimap shows
            var cornerUv = Normalised(here);
            // Centres the texture window on the player: at the island centre with share 0.14 the
            // rect is (0.43, 0.43, 0.14, 0.14).
            _miniImage.uvRect = new Rect(cornerUv.x - scale * 0.5f, cornerUv.y - scale * 0.5f, scale, scale);
            _miniArrow.localRotation = Quaternion.Euler(0, 0, -yaw); // a flat tile, so 2D rotation
            // UI units per metre on the minimap, used for every overlay placed around the player,
            // who sits at the window centre.
            float px = _minimapSize / _minimapSpan;

            // Only the minimap Dashes are set here; the full-map ones are set in UpdateFull. The
            // window's RectMask2D clips dashes that run past it.
            foreach (var (edge, line, mark, there) in _ziplines)
            {
                edge.Set((mark - here) * px, (there - here) * px, true);
            }

            if (stormOn)
            {
                _miniStorm.Set((Flat(storm.Center) - here) * px, storm.Radius * px, true);
                _miniNext.Set((Flat(storm.NextCenter) - here) * px, storm.NextRadius * px, true);

                // a dashed line toward the next circle's centre
                var nextAt = (Flat(storm.NextCenter) - here) * px;
                // The way-in line shows only while the player stands outside the next circle and
                // its centre is more than 14 units away on the minimap.
                bool outsideNext = StormExtensions.DistanceOutside(ReplayHud.PositionOf(_player), storm.NextCenter, storm.NextRadius) > 0;
                // The line starts 14 units out from the window centre along the direction to the
                // next centre.
                _miniWay.Set(nextAt.normalized * 14, nextAt, outsideNext && nextAt.magnitude > 14);
            }
            else
            {
                // With no active storm, both rings and the way-in line are hidden.
                _miniStorm.Set(Vector2.zero, 0, false);
                _miniNext.Set(Vector2.zero, 0, false);
                _miniWay.Set(Vector2.zero, Vector2.zero, false);
            }

            // the team marker, held to the minimap's edge when it is further away
            _miniMarker.gameObject.SetActive(_hasMarker);
            if (_hasMarker)
            {
                // Same edge clamp as PlaceOnMinimap, applied to the marker.
                var from = (_marker - here) * px;
                float limit = _minimapSize * 0.5f - 8;
                if (Mathf.Abs(from.x) > limit || Mathf.Abs(from.y) > limit)
                {
                    from *= limit / Mathf.Max(Mathf.Abs(from.x), Mathf.Abs(from.y));
                }

                _miniMarker.anchoredPosition = from;
            }

            var mate = Mate();
            bool show = mate != null;
            // With no mate the position falls back to the player's own, so the compass mate pip
            // has zero distance and stays hidden.
            var at = show ? Flat(ReplayHud.PositionOf(mate)) : here;
            _miniMate.gameObject.SetActive(show);
            _fullMate.gameObject.SetActive(show);
            if (show)
            {
                // Orange-red while knocked down, else the mate colour, on all three mate pips
                // together.
                var colour = mate.Knocked ? _knockedColor : _mateColor;
                _miniMateImage.color = colour;
                _fullMateImage.color = colour;
                _compassMateImage.color = colour;
                PlaceOnMinimap(_miniMate, at, here, px);
                _miniMate.localRotation = Quaternion.Euler(0, 0, -ReplayHud.YawOf(mate));
                // The full-map pip is placed even while that panel is closed, so it is already in
                // place when the map opens.
                _fullMate.anchoredPosition = OnFull(at);
                _fullMate.localRotation = _miniMate.localRotation;
            }

            // the compass, along the top, turns with the camera
            Place(_compassMate, show && (at - here).magnitude > 5, here, at, eye, 80, _compass.sizeDelta.x);
            UpdateCompass(here, eye, storm);

            if (FullOpen)
            {
                // The full map is not updated at all while it is closed.
                UpdateFull(here, yaw, storm, stormOn);
            }
        }

        private void ZoomAndPan() // only while the map is open: the wheel zooms (on where it points), the left button drags
        {
            var mouse = Mouse.current;
            if (mouse == null)
            {
                return;
            }

            var screen = mouse.position.ReadValue();
            // The pointer counts as on the map only inside the panel's square, which is centred on
            // the pivot.
            bool onMap = RectTransformUtility.ScreenPointToLocalPointInRectangle(_fullMap, screen, null, out var point)
                         && Mathf.Abs(point.x) <= _fullSize * 0.5f && Mathf.Abs(point.y) <= _fullSize * 0.5f;

            float wheel = mouse.scroll.ReadValue().y;
            if (onMap && Mathf.Abs(wheel) > 0.01f)
            {
                // The ground point under the pointer is read before the zoom changes.
                var under = FromFull(point);
                // Each frame with wheel input multiplies zoom by 1.25 or 0.8, which cancel each
                // other, and clamps it to 1..MaxZoom.
                _zoom = Mathf.Clamp(_zoom * (wheel > 0 ? 1.25f : 0.8f), 1, MaxZoom);
                // Zooming 1 to 1.25 with the pointer at (235, 0) over 750 m: view x becomes 0.75 −
                // 235/1175 = 0.55, and OnFull(750) is again (0.75 − 0.55) × 1175 = 235.
                _view = Normalised(under) - point / (_fullSize * _zoom); // keep whatever was under the pointer under it
                ClampView();
            }

            // Drags skip the frame the button goes down and work only when zoomed in, since at
            // zoom 1 ClampView would pin the view anyway.
            if (mouse.leftButton.isPressed && !mouse.leftButton.wasPressedThisFrame && _zoom > 1)
            {
                var canvas = _root.GetComponent<Canvas>(); // on a scaled canvas a mouse pixel isn't a pixel on the panel
                float scaleFactor = canvas != null ? canvas.scaleFactor : 1;
                // Mouse pixels are divided by the canvas scale to get panel units, then by the
                // zoomed panel size to get a map fraction; subtracting makes the map move with the
                // pointer.
                _view -= mouse.delta.ReadValue() / scaleFactor / (_fullSize * _zoom);
                ClampView();
            }
        }

        private void UpdateFull(Vector2 here, float yaw, IStorm storm, bool stormOn)
        {
            // While paused the map still redraws but ignores zoom, pan and right clicks.
            bool open = !PauseMenu.GamePaused; // no map input while the game is paused
            if (open)
            {
                ZoomAndPan();
            }

            // the ground image shows a slice of itself around the view (at 1x the whole island)
            _fullImage.uvRect = new Rect(_view.x - 0.5f / _zoom, _view.y - 0.5f / _zoom, 1 / _zoom, 1 / _zoom);
            foreach (var (name, site) in _fullLabels)
            {
                name.anchoredPosition = OnFull(site);
            }

            foreach (var (edge, line, mark, there) in _ziplines)
            {
                line.Set(OnFull(mark), OnFull(there), true);
            }

            _fullArrow.anchoredPosition = OnFull(here);
            _fullArrow.localRotation = Quaternion.Euler(0, 0, -yaw);
            // At zoom 1 with a 940 panel and a 3000 m island this is about 0.31 panel units per
            // metre.
            float scale = _fullSize * _zoom / (2 * Half); // image px per metre on the full map, times the zoom
            _fullStorm.Set(stormOn ? OnFull(Flat(storm.Center)) : Vector2.zero, stormOn ? storm.Radius * scale : 0, stormOn);
            _fullNext.Set(stormOn ? OnFull(Flat(storm.NextCenter)) : Vector2.zero, stormOn ? storm.NextRadius * scale : 0, stormOn);

            // the dropship's route, while it is out
            bool busOut = _flow != null && _flow.Bus != null && _flow.Bus.Launched && _flow.Stage == MatchStage.Bus;
            _busLine.gameObject.SetActive(busOut);
            if (busOut)
            {
                var routeA = OnFull(Flat(_flow.Bus.Start));
                var routeB = OnFull(Flat(_flow.Bus.End));
                HudElements.Line(_busLine, routeA, routeB, 4);
            }

            _fullMarker.gameObject.SetActive(_hasMarker);
            if (_hasMarker)
            {
                _fullMarker.anchoredPosition = OnFull(_marker);
            }

            // a right click on the map drops the marker, and a second one on the marker takes it off
            var mouse = Mouse.current;
            if (open && mouse != null && mouse.rightButton.wasPressedThisFrame
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(_fullMap, mouse.position.ReadValue(), null, out var mapAt)
                && Mathf.Abs(mapAt.x) <= _fullSize * 0.5f && Mathf.Abs(mapAt.y) <= _fullSize * 0.5f)
            {
                var site = FromFull(mapAt);
                // The hit radius is 18 panel units whatever the zoom, so the marker is equally
                // easy to click at every zoom.
                var onIt = _hasMarker && (OnFull(_marker) - mapAt).magnitude < 18;
                // A right click on the marker removes it; anywhere else on the map moves it there.
                SetMarker(onIt ? default(Vector2?) : site);
            }
        }

        private void UpdateCompass(Vector2 here, float yaw, IStorm storm)
        {
            // The yaw given here is the camera's, so the strip turns with the view and not with
            // the character.
            float width = _compass.sizeDelta.x;

            // the ticks within 80 degrees of the heading slide along the strip
            foreach (var (text, angle) in _ticks)
            {
                // DeltaAngle gives -180..180; camera yaw 350 and a tick at 15 give +25, so the
                // tick sits 25/80 × 320 = 100 units right of centre on a 640 strip.
                float off = Mathf.DeltaAngle(yaw, angle);
                bool show = Mathf.Abs(off) <= 80;
                text.gameObject.SetActive(show);
                if (show)
                {
                    text.rectTransform.anchoredPosition = new Vector2(off / 80 * width * 0.5f, text.rectTransform.anchoredPosition.y);
                    // Fully opaque up to 48 degrees, fading to zero at 80; at 64 degrees the alpha
                    // is 0.5.
                    text.alpha = 1 - Mathf.Clamp01((Mathf.Abs(off) - 48) / 32); // fades toward the ends of the strip
                }
            }

            Place(_compassMarker, _hasMarker, here, _marker, yaw, 80, width);
            // The safe pip shows while the player is outside the next circle, measured on the
            // island plane.
            bool needGo = storm != null && storm.Active && (Flat(storm.NextCenter) - here).magnitude > storm.NextRadius;
            Place(_compassSafe, needGo, here, needGo ? Flat(storm.NextCenter) : here, yaw, 80, width);
        }

        private static void Place(RectTransform pip, bool show, Vector2 here, Vector2 target, float yaw, float range, float width)
        {
            var to = target - here;
            // Atan2(x, y) measures clockwise from the island's +z axis; targets within 1 m get
            // bearing 0 so no direction is read from a near-zero offset.
            float bearing = to.sqrMagnitude > 1 ? Mathf.DeltaAngle(yaw, Mathf.Atan2(to.x, to.y) * Mathf.Rad2Deg) : 0;
            pip.gameObject.SetActive(show);
            if (show)
            {
                // Bearings beyond the range stay at the strip's end: with yaw 0 a target due east
                // gives 90, clamped to 80, and sits at +320 on a 640 strip, 26 units below the
                // compass top.
                pip.anchoredPosition = new Vector2(Mathf.Clamp(bearing, -range, range) / range * width * 0.5f, -26);
            }
        }

        /// <summary>
        /// Later children of a parent draw over earlier ones, so the order of creation below sets
        /// which items cover which.
        /// </summary>
        private void BuildUi()
        {
            _root = HudElements.Canvas(transform, "MapHUD", 13);

            // the minimap, top left: a square window onto the map image, with the player's arrow and a north mark
            var minimap = HudElements.Image(_root, "Minimap", new Color(0, 0, 0, 0.55f), new Vector2(_minimapSize + 8, _minimapSize + 8));
            // The backing square is 8 units larger than the window, which leaves a 4-unit dark
            // border.
            HudElements.Anchor(minimap.rectTransform, new Vector2(0, 1), new Vector2(30, -84), new Vector2(_minimapSize + 8, _minimapSize + 8));
            var window = HudElements.Image(minimap.transform, "Window", Color.white, new Vector2(_minimapSize, _minimapSize));
            // Clips the map image, rings, dashes and pips to the window.
            window.gameObject.AddComponent<RectMask2D>();
            window.color = new Color(0.10f, 0.20f, 0.35f, 1);
            var mapObject = new GameObject("Image", typeof(RectTransform), typeof(RawImage));
            mapObject.transform.SetParent(window.transform, false);
            _miniImage = mapObject.GetComponent<RawImage>();
            _miniImage.texture = _mapImage;
            _miniImage.raycastTarget = false;
            HudElements.Anchor(_miniImage.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(_minimapSize, _minimapSize));
            _miniImage.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _miniStorm = new Circle(window.transform, "Storm", _stormColor, 3);
            _miniNext = new Circle(window.transform, "Next", _nextColor, 2);
            _miniWay = new Dashes(window.transform, "WayIn", _nextColor, 2.5f);
            // Only ziplines active at build time get lines; these minimap dashes have 80 pieces,
            // enough for 1200 units.
            foreach (var line in UnityEngine.Object.FindObjectsByType<Zipline>(FindObjectsInactive.Exclude))
            {
                _ziplines.Add((new Dashes(window.transform, "Zipline", ZiplineColor, 2, 80), null, Flat(line.Start), Flat(line.End)));
            }

            // the pips and arrows go on top of the lines
            _miniMarker = Pip(window.transform, "Marker", HudElements.Disc, _markerColor, 12);
            _miniMate = Pip(window.transform, "TeamMate", HudElements.OutlinedArrow, _mateColor, 22);
            _miniMate.gameObject.SetActive(false);
            _miniMateImage = _miniMate.GetComponent<Image>();
            _miniArrow = Pip(window.transform, "Player", HudElements.OutlinedArrow, _playerColor, 28);
            var miniNorth = HudElements.Text(minimap.transform, "North", 18, TextAlignmentOptions.Center);
            HudElements.Anchor(miniNorth.rectTransform, new Vector2(0.5f, 1), new Vector2(0, 4), new Vector2(40, 24));
            miniNorth.rectTransform.pivot = new Vector2(0.5f, 0);
            miniNorth.text = "N";

            // the full map: hidden until it is opened
            _full = HudElements.Fullscreen(_root, "FullMap", new Color(0, 0, 0, 0.6f)).gameObject;
            var frame = HudElements.Image(_full.transform, "Map", new Color(0.10f, 0.20f, 0.35f, 1), new Vector2(_fullSize, _fullSize));
            _fullMap = frame.rectTransform;
            frame.gameObject.AddComponent<RectMask2D>(); // the image is drawn bigger when it is zoomed, so it has to be held inside
            _fullMap.pivot = new Vector2(0.5f, 0.5f);
            var imageObject = new GameObject("Image", typeof(RectTransform), typeof(RawImage));
            imageObject.transform.SetParent(_fullMap, false);
            var image = imageObject.GetComponent<RawImage>();
            _fullImage = image;
            image.texture = _mapImage;
            image.raycastTarget = false;
            HudElements.Anchor(image.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(_fullSize, _fullSize));
            image.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            if (_layout != null)
            {
                foreach (var location in _layout.Locations) // the names are placed by the layout, so they match the layout
                {
                    var name = HudElements.Text(_fullMap, location.Name, 20, TextAlignmentOptions.Center);
                    // Labels start at the zoom-1 layout; UpdateFull moves them again with each
                    // zoom and pan.
                    HudElements.Anchor(name.rectTransform, new Vector2(0.5f, 0.5f), OnFull(location.Center), new Vector2(260, 30));
                    name.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                    name.text = location.Name.ToUpperInvariant();
                    _fullLabels.Add((name.rectTransform, location.Center));
                }
            }

            // each zipline also gets a line on the full map
            for (int i = 0; i < _ziplines.Count; i++)
            {
                var (edge, line, mark, there) = _ziplines[i];
                _ziplines[i] = (edge, new Dashes(_fullMap, "Zipline", ZiplineColor, 2.5f, 160), mark, there);
            }

            _busLine = HudElements.Image(_fullMap, "BusRoute", new Color(0.3f, 0.8f, 1, 0.9f), new Vector2(1, 4)).rectTransform;
            _fullStorm = new Circle(_fullMap, "Storm", _stormColor, 4);
            _fullNext = new Circle(_fullMap, "Next", _nextColor, 3);
            _fullMarker = Pip(_fullMap, "Marker", HudElements.Disc, _markerColor, 18);
            _fullMate = Pip(_fullMap, "TeamMate", HudElements.OutlinedArrow, _mateColor, 26);
            _fullMate.gameObject.SetActive(false);
            _fullMateImage = _fullMate.GetComponent<Image>();
            _fullArrow = Pip(_fullMap, "Player", HudElements.OutlinedArrow, _playerColor, 32);
            _fullHint = HudElements.Text(_full.transform, "Hint", 20, TextAlignmentOptions.Center);
            HudElements.Anchor(_fullHint.rectTransform, new Vector2(0.5f, 0.0f), new Vector2(0, 20), new Vector2(1200, 30));
            // Hidden only after all children are built, so FullOpen is false until the map is
            // opened.
            _full.SetActive(false);

            // the compass: ticks every 15 degrees under a fixed mark in the middle, so the card slides past the mark as the heading turns
            _compass = new GameObject("Compass", typeof(RectTransform)).GetComponent<RectTransform>();
            _compass.SetParent(_root, false);
            HudElements.Anchor(_compass, new Vector2(0.5f, 1), new Vector2(0, -16), new Vector2(640, 30));
            _compass.pivot = new Vector2(0.5f, 1);
            var strip = HudElements.Image(_compass, "Strip", new Color(0, 0, 0, 0.35f), new Vector2(640, 28));
            HudElements.Anchor(strip.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(640, 28));
            strip.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            var points = new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // 24 labels: every third one is a cardinal or intercardinal letter (i / 3 picks from
            // the eight), the others show their bearing in degrees.
            for (int i = 0; i < 24; i++)
            {
                float angle = i * 15;
                bool major = i % 3 == 0;
                var text = HudElements.Text(_compass, $"Tick{i}", major ? 22 : 14, TextAlignmentOptions.Center);
                HudElements.Anchor(text.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(60, 30));
                text.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                text.text = major ? points[i / 3] : angle.ToString("0");
                text.color = i == 0 ? new Color(1, 0.85f, 0.35f, 1) : Color.white; // north stands out
                _ticks.Add((text, angle));
            }

            // The fixed centre line marks the camera's heading; the labels and pips slide beneath
            // it.
            var centre = HudElements.Image(_compass, "Centre", Color.white, new Vector2(2, 34));
            HudElements.Anchor(centre.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(2, 34));
            centre.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            _compassMarker = Pip(_compass, "MarkerPip", HudElements.Disc, _markerColor, 12);
            _compassSafe = Pip(_compass, "SafePip", HudElements.Triangle, _nextColor, 14);
            _compassMate = Pip(_compass, "MatePip", HudElements.Disc, _mateColor, 10);
            // Hidden until LateUpdate finds a mate far enough away.
            _compassMate.gameObject.SetActive(false);
            _compassMateImage = _compassMate.GetComponent<Image>();
        }

        private static RectTransform Pip(Transform parent, string name, Sprite sprite, Color color, float size)
        {
            // Every pip is a centred square of the given size, so anchoredPosition places its
            // middle.
            var pip = HudElements.Image(parent, name, color, new Vector2(size, size));
            pip.sprite = sprite;
            pip.rectTransform.pivot = new Vector2(0.5f, 0.5f);
            return pip.rectTransform;
        }

        // A ring drawn as short outlined segments, redrawn only when its centre or radius moves
        private sealed class Circle
        {
            /// <summary>
            /// 72 chords of 5 degrees each; all outline pieces are created before all coloured
            /// pieces, so every outline draws beneath every coloured piece.
            /// </summary>
            private const int Segments = 72;
            private readonly float _width;
            private readonly RectTransform[] _edge = new RectTransform[Segments];
            private readonly RectTransform[] _parts = new RectTransform[Segments];
            private Vector2 _center;

            /// <summary>
            /// Starts negative so the first visible Set always draws.
            /// </summary>
            private float _radius = -1;

            /// <summary>
            /// Starts true to match the freshly created active images, so a first hidden Set
            /// switches them off.
            /// </summary>
            private bool _visible = true;

            public Circle(Transform parent, string name, Color color, float width)
            {
                _width = width;
                for (int i = 0; i < Segments; i++)
                {
                    _edge[i] = HudElements.Image(parent, $"{name}Edge{i}", EdgeColor, new Vector2(1, width + Edging * 2)).rectTransform;
                }

                for (int i = 0; i < Segments; i++)
                {
                    _parts[i] = HudElements.Image(parent, $"{name}{i}", color, new Vector2(1, width)).rectTransform;
                }
            }

            public void Set(Vector2 center, float radius, bool visible)
            {
                // A radius of 0.5 units or less hides the ring whatever the caller asked.
                visible &= radius > 0.5f;
                if (visible != _visible)
                {
                    _visible = visible;
                    for (int i = 0; i < Segments; i++)
                    {
                        _edge[i].gameObject.SetActive(visible);
                        _parts[i].gameObject.SetActive(visible);
                    }
                }

                // Skips redrawing when the centre has moved less than 0.1 units and the radius
                // less than 0.05.
                if (!visible || (center - _center).sqrMagnitude < 0.01f && Mathf.Abs(radius - _radius) < 0.05f)
                {
                    return;
                }

                _center = center;
                _radius = radius;

                for (int i = 0; i < Segments; i++)
                {
                    // For piece 0 the chord runs from angle 0 to 2π/72, about 0.087 radians.
                    float from = i * Mathf.PI * 2 / Segments, to = (i + 1) * Mathf.PI * 2 / Segments;
                    var a = center + new Vector2(Mathf.Cos(from), Mathf.Sin(from)) * radius;
                    var b = center + new Vector2(Mathf.Cos(to), Mathf.Sin(to)) * radius;
                    HudElements.Line(_edge[i], a, b, _width + 2 * Edging);
                    HudElements.Line(_parts[i], a, b, _width);
                    // Each piece grows along its length by its own thickness, so neighbouring
                    // chords overlap where they meet.
                    _edge[i].sizeDelta += new Vector2(_width + 2 * Edging, 0);
                    _parts[i].sizeDelta += new Vector2(_width, 0);
                }
            }
        }

        // One straight dashed line, laid from one point on the board to another
        private sealed class Dashes
        {
            /// <summary>
            /// Each dash cycle is 15 units, so with the default 40 pieces a line longer than 600
            /// units is drawn only for its first 600.
            /// </summary>
            private const float Dash = 9;
            private const float Gap = 6;
            private readonly int Count;
            private readonly RectTransform[] _edge;
            private readonly RectTransform[] _parts;
            private readonly float _width;

            public Dashes(Transform parent, string name, Color color, float width, int count = 40)
            {
                _width = width;
                Count = count;
                _edge = new RectTransform[count];
                _parts = new RectTransform[count];
                for (int i = 0; i < Count; i++)
                {
                    _edge[i] = HudElements.Image(parent, $"{name}Edge{i}", EdgeColor, new Vector2(1, width + Edging * 2)).rectTransform;
                }

                for (int i = 0; i < Count; i++)
                {
                    _parts[i] = HudElements.Image(parent, $"{name}{i}", color, new Vector2(1, width)).rectTransform;
                }
            }

            /// <summary>
            /// A piece shows when it starts before the end: for a 35-unit line the pieces start at
            /// 0, 15 and 30, and the last one is cut to 30..35.
            /// </summary>
            public void Set(Vector2 from, Vector2 to, bool visible)
            {
                var along = to - from;
                float length = along.magnitude;
                // A zero-length line gets a fixed direction to avoid dividing by zero; no piece
                // shows then, since 0 < 0 is false.
                var direction = length > 0.001f ? along / length : Vector2.right;
                for (int i = 0; i < Count; i++)
                {
                    float at = i * (Dash + Gap);
                    bool show = visible && at < length;
                    _edge[i].gameObject.SetActive(show);
                    _parts[i].gameObject.SetActive(show);
                    if (show)
                    {
                        var a = from + direction * at;
                        var b = from + direction * Mathf.Min(at + Dash, length);
                        // The outline runs Edging past both ends of the dash, so the dark edge
                        // also frames its ends.
                        HudElements.Line(_edge[i], a - direction * Edging, b + direction * Edging, _width + 2 * Edging);
                        HudElements.Line(_parts[i], a, b, _width);
                    }
                }
            }
        }
    }
}
