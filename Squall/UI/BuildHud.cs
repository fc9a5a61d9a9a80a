/*
 * Shows the build-mode readout for one watched character. It has three piece cards with their
 * bound keys, with the selected card highlighted. Beside them are a line with material, cost and
 * the rotate and leave keys, a warning when the current target cannot be placed, and a rising
 * "+amount" after a harvest. Configure sets the character and style before Awake, which caches the
 * components and builds the UI once. OnEnable subscribes to the build system's harvest event and
 * to binding changes, LateUpdate refreshes everything every frame, and Watch swaps the character
 * being shown.
 */
using Squall.Building;
using Squall.Characters;
using Squall.Input;
using Squall.Simulation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Squall.UI
{
    /// <summary>
    /// Readout for build mode: the three pieces as a row of cards to the right of the
    /// inventory, with the key for each, the cost, and the material in hand. The piece
    /// itself is drawn at its target by <see cref="PlacementGhost"/>.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class BuildHud : MonoBehaviour, IHudTarget
    {
        [SerializeField]
        private SimCharacter _player;
        [SerializeField]
        private HudStyle _style;
        [SerializeField, Tooltip("Seconds a harvest number stays on screen.")]
        private float _harvestDuration = 0.9f;
        // Only the player's builder, inventory and build system: gunning down a bot
        // must not read as the player harvesting.
        private SimCharacter _own;
        /// <summary>
        /// Read from the watched character and switched by Watch.
        /// </summary>
        private CharacterBuilder _builder;
        private CharacterInventory _inventory;
        private BuildSystem _system;
        private string _rotateKey = "G";
        private string _leaveKey = "Q";
        private RectTransform _root;
        private RectTransform _panel;
        private TextMeshProUGUI _info;
        private TextMeshProUGUI _reason;
        private TextMeshProUGUI _harvest;
        private readonly Image[] _tiles = new Image[3];
        private readonly TextMeshProUGUI[] _names = new TextMeshProUGUI[3];
        private readonly TextMeshProUGUI[] _keys = new TextMeshProUGUI[3];
        /// <summary>
        /// Starts at the maximum, so no harvest number shows until the first harvest.
        /// </summary>
        private float _harvestAge = float.MaxValue;
        private int _harvestTotal;

        /// <summary>
        /// The order here is the order of _tiles, _names and _keys. Action is the binding name, and
        /// Key is the default label shown.
        /// </summary>
        private static readonly (BuildPieceKind Kind, string Action, string Key, string Name)[] s_pieces =
        {
            (BuildPieceKind.Wall, "BuildWall", "Z", "Wall"),
            (BuildPieceKind.Floor, "BuildFloor", "X", "Floor"),
            (BuildPieceKind.Ramp, "BuildRamp", "C", "Ramp"),
        };

        /// <summary>Called by HudBuilder, before Awake, since the HUD cannot sit on the prefab.</summary>
        public void Configure(SimCharacter player, HudStyle style)
        {
            // Awake reads _player, so this has to run before Awake.
            _player = player;
            _style = style;
        }

        private void Awake()
        {
            _own = _player;
            _builder = _player.GetComponent<CharacterBuilder>();
            _inventory = _player.GetComponent<CharacterInventory>();
            BuildUi();
        }

        /// <summary>
        /// A null character returns to the one given to Configure; the build system subscription
        /// made in OnEnable is not changed.
        /// </summary>
        public void Watch(SimCharacter character)
        {
            // Covers a call that comes before Awake has stored the character.
            if (_own == null)
            {
                _own = _player;
            }
            _player = character != null ? character : _own;
            _builder = _player.GetComponent<CharacterBuilder>();
            _inventory = _player.GetComponent<CharacterInventory>();
        }

        private void OnEnable()
        {
            // Falls back to the current match when the character has none; if no build system is
            // found, no harvest number is shown.
            _system = BuildSystem.For(_player.Match != null ? _player.Match : MatchSimulation.Current);
            if (_system != null)
            {
                _system.Harvested += OnHarvested;
            }
            // Show what the player has actually bound, wherever that is.
            ControlBindings.Changed += ShowKeys;
            // Called once straight away so the labels match the bindings before any change event.
            ShowKeys();
        }

        /// <summary>Sets each of the three keys from the player's own bindings.</summary>
        private void ShowKeys()
        {
            // Each label shows the bound key for the piece's action, with the table's letter as
            // the default.
            for (int i = 0; i < s_pieces.Length; i++)
            {
                _keys[i].text = ControlBindings.Display(s_pieces[i].Action, s_pieces[i].Key);
            }
            _rotateKey = ControlBindings.Display("BuildRotate", "G");
            _leaveKey = ControlBindings.Display("BuildMode", "Q");
        }

        private void OnDisable()
        {
            if (_system != null)
            {
                _system.Harvested -= OnHarvested;
            }
            ControlBindings.Changed -= ShowKeys;
        }

        // Consecutive harvests add up instead of flickering between themselves.
        private void OnHarvested(HarvestEvent harvest)
        {
            // Only harvests by the watched character count, so shooting a bot is not shown as the
            // player harvesting.
            if (harvest.CharacterId != _player.EntityId)
            {
                return;
            }
            // A harvest inside the first 60% of the display time adds to the shown total;
            // otherwise it starts a new total. With 0.9 s, +5 and then +5 at 0.3 s shows +10, but
            // +5 at 0.6 s shows +5.
            _harvestTotal = _harvestAge < _harvestDuration * 0.6f ? _harvestTotal + harvest.Amount : harvest.Amount;
            _harvestAge = 0f;
        }

        private void LateUpdate()
        {
            // The panel and warning show only while a builder exists, build mode is on and the
            // character is alive.
            bool active = _builder != null && _builder.Active && _player.IsAlive;
            _panel.gameObject.SetActive(active);
            _reason.gameObject.SetActive(active);

            if (active)
            {
                for (int i = 0; i < s_pieces.Length; i++)
                {
                    bool selected = s_pieces[i].Kind == _builder.Piece;
                    _tiles[i].color = selected ? _style.SelectedSlotColor : _style.SlotColor;
                    _names[i].color = selected ? Color.black : Color.white;
                    _names[i].outlineWidth = selected ? 0f : 0.18f;
                }
                // Missing components read as zero instead of hiding the line.
                int material = _inventory != null ? _inventory.Inventory.Material : 0;
                int cost = _builder.Settings != null ? _builder.Settings.Cost : 0;
                _info.text = $"MATERIAL {material}   ·   {cost} A PIECE   ·   {_rotateKey} ROTATE   ·   {_leaveKey} LEAVE";
                // Empty when there is no target or the result is not one of the listed refusals.
                _reason.text = !_builder.HasTarget ? "" : _builder.TargetResult switch
                {
                    PlacementResult.Blocked => "SOMEONE IS IN THE WAY",
                    PlacementResult.NoMaterial => "NOT ENOUGH MATERIAL",
                    PlacementResult.Unsupported => "NEEDS SUPPORT",
                    PlacementResult.Occupied => "ALREADY BUILT",
                    _ => ""
                };
            }

            // The age grows every frame, even outside build mode, so a harvest number still fades
            // out after leaving.
            _harvestAge += Time.deltaTime;
            bool shown = _harvestAge < _harvestDuration;
            _harvest.gameObject.SetActive(shown);
            if (shown)
            {
                float t = _harvestAge / _harvestDuration;
                _harvest.text = $"+{_harvestTotal}";
                // Over the display time t runs from 0 to 1 and the number rises 40 px. Alpha stays
                // at 1 until t = 0.6 and then fades, for example to 0.5 at t = 0.8 and to 0 at t =
                // 1.
                _harvest.rectTransform.anchoredPosition = new Vector2(70f, 30f + t * 40f);
                _harvest.alpha = Mathf.Clamp01((1f - t) / 0.4f);
            }
        }

        private void BuildUi()
        {
            _root = HudElements.Canvas(transform, "BuildHUD", 12);

            GameObject panel = new GameObject("BuildPanel", typeof(RectTransform));
            panel.transform.SetParent(_root, false);
            _panel = (RectTransform)panel.transform;
            // Bottom right, above the hotbar.
            HudElements.Anchor(_panel, new Vector2(1f, 0f), new Vector2(-40f, 40f + _style.SlotSize + 30f), new Vector2(600f, 140f));

            // Cards are 1.3 slot widths wide and 0.8 high.
            float width = _style.SlotSize;
            for (int i = 0; i < s_pieces.Length; i++)
            {
                Image tile = HudElements.Image(_panel, s_pieces[i].Name, _style.SlotColor, new Vector2(width * 1.3f, width * 0.8f));
                // Laid out right to left from the panel's right edge: Ramp at 0, Floor one card
                // and gap to the left, Wall two. With a slot size of 80 and a gap of 8, Wall sits
                // at -224.
                HudElements.Anchor(tile.rectTransform, new Vector2(1f, 0f), new Vector2(-(s_pieces.Length - 1 - i) * ((width * 1.3f) + _style.SlotGap), 36f), new Vector2(width * 1.3f, width * 0.8f));
                _tiles[i] = tile;

                TextMeshProUGUI name = HudElements.Text(tile.transform, "Name", 20f, TextAlignmentOptions.Center);
                HudElements.Anchor(name.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -4f), new Vector2(width * 1.3f, 30f));
                name.text = s_pieces[i].Name.ToUpperInvariant();
                _names[i] = name;

                TextMeshProUGUI key = HudElements.Text(tile.transform, "Key", 15f, TextAlignmentOptions.TopLeft);
                HudElements.Anchor(key.rectTransform, new Vector2(0f, 1f), new Vector2(8f, -5f), new Vector2(30f, 20f));
                // A placeholder until ShowKeys writes the bound key.
                key.text = s_pieces[i].Key;
                key.color = new Color(1f, 1f, 1f, 0.7f);
                _keys[i] = key;
            }

            _info = HudElements.Text(_panel, "Info", 16f, TextAlignmentOptions.BottomRight);
            HudElements.Anchor(_info.rectTransform, new Vector2(1f, 0f), new Vector2(0f, 0f), new Vector2(600f, 28f));

            _reason = HudElements.Text(_root, "Reason", 24f, TextAlignmentOptions.Center);
            HudElements.Anchor(_reason.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -70f), new Vector2(700f, 36f));
            _reason.color = new Color(1f, 0.45f, 0.4f, 1f);

            _harvest = HudElements.Text(_root, "Harvest", 30f, TextAlignmentOptions.Left);
            HudElements.Anchor(_harvest.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(70f, 30f), new Vector2(160f, 40f));
            _harvest.color = _style.ProgressColor;
            // Hidden until LateUpdate finds a fresh harvest.
            _harvest.gameObject.SetActive(false);
        }
    }
}
