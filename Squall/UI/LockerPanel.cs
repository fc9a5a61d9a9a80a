/*
 * Builds the lobby locker screen: a column of five slot tiles on the left and an options panel on
 * the right, all constructed once in the constructor. The current look lives in _look and the
 * selected slot key in _open. Clicking a tile calls Open, and clicking an option calls Pick, which
 * derives a new look, reports it through the changed callback and redraws. Refresh is the single
 * redraw path: it updates every slot tile, rebuilds the option grid from scratch and rewrites the
 * name and description for the open slot.
 */
namespace Squall.UI;

using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Squall.Audio;
using Squall.Characters.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The lobby's character and accessory chooser. A column of slot
/// tiles — character, style, headwear, face, back — each worn item shown
/// through a small render of the character; the selected slot opens a
/// grid of every item that can be worn there, and the worn one is
/// described below it. Thin composition over <see cref="HudElements"/> and
/// the lobby stage it dresses.</summary>
public sealed class LockerPanel
{
    /// <summary>
    /// Supplies the bodies, palettes, accessory models and thumbnail renders that every list and
    /// icon here is built from.
    /// </summary>
    private readonly LobbyStage _stage;
    private readonly SoundSet _click;
    /// <summary>
    /// Receives the new look after each pick; it may be null, since Pick invokes it with ?. and
    /// skips the call then.
    /// </summary>
    private readonly Action<CharacterLook> _changed;
    /// <summary>
    /// Parent of the option tiles; Refresh destroys and recreates all of its children on every
    /// redraw.
    /// </summary>
    private readonly RectTransform _grid;
    private readonly TextMeshProUGUI _gridTitle;
    private readonly TextMeshProUGUI _name;
    private readonly TextMeshProUGUI _description;

    private readonly List<Slot> _slots = new();
    /// <summary>
    /// Key of the slot whose options are listed; it starts on the character slot and must match one
    /// of the keys in the slot table below.
    /// </summary>
    private string _open = "character";
    /// <summary>
    /// The look currently shown; Pick replaces it and every thumbnail and worn label is derived
    /// from it.
    /// </summary>
    private CharacterLook _look;

    public GameObject Root { get; }

    public LockerPanel(
        Transform parent,
        LobbyStage stage,
        SoundSet click,
        CharacterLook look,
        Action<CharacterLook> changed)
    {
        _stage = stage;
        _click = click;
        _look = look;
        _changed = changed;
        // The root is stretched to the parent's full rect, with anchors at 0 and 1 and zero
        // offsets.
        var root = new GameObject("Locker", typeof(RectTransform));
        root.transform.SetParent(parent, false);
        var rt = (RectTransform)root.transform;
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = rt.offsetMax = Vector2.zero;
        Root = root;

        var topLeft = new Vector2(0f, 1f);
        LobbyUi.Label(
            root.transform,
            "LOCKER",
            54f,
            Color.white,
            alignment: TextAlignmentOptions.Left,
            anchor: topLeft,
            position: new Vector2(60f, -120f),
            rect: new Vector2(500f, 70f));

        // Keys drive the switches in Options, Worn, With, FramingOf and Describe, so a new slot
        // needs a matching case in each; titles are only displayed.
        var slots = new (string Key, string Title)[]
        {
            ("character", "CHARACTER"),
            ("style", "STYLE"),
            ("hat", "HEADWEAR"),
            ("face", "FACE"),
            ("back", "BACK"),
        };
        // Each tile is stepped down by its height plus a 12 gap, 150 units, so the frames sit at y
        // = -196, -346, -496, -646 and -796.
        var top = -200f;
        foreach (var (key, title) in slots)
        {
            var slot = new Slot { Key = key, Title = title };
            const float SlotWidth = 288f;
            const float SlotHeight = 138f;
            slot.Frame = LobbyUi.Box(
                root.transform,
                title,
                LobbyUi.Yellow,
                topLeft,
                new Vector2(56f, top + 4f),
                new Vector2(SlotWidth, SlotHeight));
            var tile = LobbyUi.Box(
                slot.Frame.transform,
                "Tile",
                LobbyUi.TileDark,
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                new Vector2(SlotWidth - 8f, SlotHeight - 8f));
            // Each tile captures its own key, so clicking it opens that slot.
            LobbyUi.Clickable(tile, () => Open(key), click);

            const float Icon = 114f;
            var icon = new GameObject("Icon", typeof(RectTransform), typeof(RawImage))
                .GetComponent<RawImage>();
            icon.transform.SetParent(tile.transform, false);
            icon.raycastTarget = false;
            HudElements.Anchor(icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(Icon, Icon));
            slot.Icon = icon;
            // Text starts right of the icon at 8 + 114 + 12 = 134 and is 288 - 8 - 114 - 26 = 140
            // wide.
            LobbyUi.Label(
                tile.transform,
                title,
                18f,
                LobbyUi.Muted,
                alignment: TextAlignmentOptions.Left,
                anchor: topLeft,
                position: new Vector2(8f + Icon + 12f, -16f),
                rect: new Vector2(SlotWidth - 8f - Icon - 26f, 28f));
            slot.Worn = LobbyUi.Label(
                tile.transform,
                string.Empty,
                24f,
                Color.white,
                alignment: TextAlignmentOptions.TopLeft,
                anchor: topLeft,
                position: new Vector2(8f + Icon + 12f, -46f),
                rect: new Vector2(SlotWidth - 8f - Icon - 26f, 70f));
            slot.Worn.textWrappingMode = TextWrappingModes.Normal;
            _slots.Add(slot);
            top -= SlotHeight + 12f;
        }

        // The options panel starts at x = 370, just past the slot column, which ends at 56 + 288 =
        // 344.
        var panel = LobbyUi.Box(
            root.transform,
            "Options",
            LobbyUi.Panel,
            topLeft,
            new Vector2(370f, -200f),
            new Vector2(640f, 740f));
        const float Pad = 24f;
        _gridTitle = LobbyUi.Label(
            panel.transform,
            string.Empty,
            26f,
            LobbyUi.Yellow,
            alignment: TextAlignmentOptions.Left,
            anchor: topLeft,
            position: new Vector2(Pad, -(Pad - 8f)),
            rect: new Vector2(560f, 40f));
        var g = new GameObject("Grid", typeof(RectTransform));
        g.transform.SetParent(panel.transform, false);
        _grid = (RectTransform)g.transform;
        // The grid is 640 - 48 + 8 = 600 wide, just enough for four 140-wide cells and three 12
        // gaps, which total 596.
        HudElements.Anchor(
            _grid,
            topLeft,
            new Vector2(Pad - 4f, -(Pad + 40f + 2f)),
            new Vector2(640f - 2 * Pad + 8f, 520f));
        _name = LobbyUi.Label(
            panel.transform,
            string.Empty,
            40f,
            Color.white,
            alignment: TextAlignmentOptions.BottomLeft,
            anchor: Vector2.zero,
            position: new Vector2(Pad, Pad + 54f),
            rect: new Vector2(640f - 2 * Pad + 8f, 56f));
        _description = LobbyUi.Label(
            panel.transform,
            string.Empty,
            22f,
            LobbyUi.Muted,
            alignment: TextAlignmentOptions.TopLeft,
            anchor: Vector2.zero,
            position: new Vector2(Pad, Pad - 6f),
            rect: new Vector2(640f - 2 * Pad + 8f, 60f));
        _description.textWrappingMode = TextWrappingModes.Normal;
        _description.fontStyle = FontStyles.Normal;

        // The first draw has to come last, because Refresh writes to the slot list, grid, title,
        // name and description, which are only assigned above.
        Open(_open);
    }

    private void Open(string slot)
    {
        _open = slot;
        Refresh();
    }

    /// <summary>Every item that can be worn in <paramref name="slot"/>: (Value, Label)
    /// pairs, for style and accessories the empty choice first. Empty Value means
    /// "take the slot off" for style and accessories.</summary>
    private List<(string Value, string Label)> Options(string slot)
    {
        // An empty Value always comes first for style and for accessory slots, so the grid's first
        // cell is the take-off choice; the character slot has no such entry.
        var options = new List<(string, string)>();
        switch (slot)
        {
            case "character":
                foreach (var body in _stage.Bodies)
                {
                    options.Add((body.Name, body.Name));
                }

                break;
            case "style":
                options.Add((string.Empty, "Classic"));
                if (_stage.Palettes != null)
                {
                    foreach (var style in _stage.Palettes.Styles)
                    {
                        options.Add((style.Name, style.Name));
                    }
                }

                break;
            default:
                options.Add((string.Empty, "None"));
                // Accessories are read from the body currently worn, so switching character
                // changes what the headwear, face and back grids offer; with no bodies at all only
                // "None" is listed.
                var appearance = _stage.Bodies.Count > 0
                    ? _stage.Bodies[_stage.IndexOf(_look.Body)].Model
                    : null;
                if (appearance != null)
                {
                    foreach (var accessory in appearance.Accessories)
                    {
                        // Accessories with no object are skipped, and the object's name is both
                        // the stored value and, once spaced, the label.
                        if (accessory.Slot == slot && accessory.Object != null)
                        {
                            options.Add((accessory.Object.name, Spaced(accessory.Object.name)));
                        }
                    }
                }

                break;
        }

        return options;
    }

    /// <summary>What the slot currently has worn: a name, "" for nothing,
    /// or the style name / "" for the classic palette.</summary>
    private string Worn(string slot) => slot switch
    {
        "character" => _stage.Bodies.Count > 0 ? _stage.Bodies[_stage.IndexOf(_look.Body)].Name : string.Empty,
        "style" => _look.Style ?? string.Empty,
        _ => _look.Accessory(slot),
    };

    /// <summary>
    /// Returns the look with only the given slot changed. Pick uses it to commit a choice, and
    /// Refresh uses it to render each option's preview.
    /// </summary>
    private CharacterLook With(string slot, string value)
    {
        var look = _look;
        switch (slot)
        {
            case "character":
                look.Body = value;
                break;
            case "style":
                look.Style = value;
                break;
            default:
                look.SetAccessory(slot, value);
                break;
        }

        return look;
    }

    /// <summary>
    /// Chooses the camera framing for a slot's thumbnail: close on the head for hat and face, the
    /// back view for back, and a portrait for character and style.
    /// </summary>
    private static LobbyStage.Framing FramingOf(string slot) => slot switch
    {
        "hat" or "face" => LobbyStage.Framing.Head,
        "back" => LobbyStage.Framing.Back,
        _ => LobbyStage.Framing.Portrait,
    };

    private void Pick(string value)
    {
        // The change always applies to the open slot, because option tiles are only ever built for
        // it.
        _look = With(_open, value);
        _changed?.Invoke(_look);
        Refresh();
    }

    private void Refresh()
    {
        // The worn thumbnails on the slot tiles.
        foreach (var slot in _slots)
        {
            var slotWorn = Worn(slot.Key);
            slot.Worn.text = string.IsNullOrEmpty(slotWorn)
                ? slot.Key == "style" ? "Classic" : "None"
                : Spaced(slotWorn);
            slot.Icon.texture = _stage.Thumbnail(
                _look, FramingOf(slot.Key), size: 160);
            // Only the open slot's frame shows yellow; the others get a fully transparent frame
            // colour.
            slot.Frame.color = slot.Key == _open ? LobbyUi.Yellow : new Color(1f, 1f, 1f, 0f);
        }

        // The previous option tiles are removed before new ones are laid out, so the grid never
        // shows options from two slots.
        for (var i = _grid.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.Destroy(_grid.GetChild(i).gameObject);
        }

        var openSlot = _slots.Find(s => s.Key == _open);
        _gridTitle.text = openSlot != null ? openSlot.Title : string.Empty;

        var options = Options(_open);
        var worn = Worn(_open);
        const int PerRow = 4;
        const float Cell = 140f;
        const float CellHeight = 170f;
        const float Gap = 12f;
        const float Icon = 124f;
        for (var i = 0; i < options.Count; i++)
        {
            var (value, label) = options[i];
            // An empty worn value matches the empty option, so "None" or "Classic" is highlighted
            // when the slot holds nothing.
            var selected = value == worn;
            var border = selected ? LobbyUi.Yellow : new Color(1f, 1f, 1f, 0.15f);
            // Cells fill four per row from the top left: for i = 5 the column is 1 and the row is
            // 1, giving x = 152 and y = -182.
            var tile = LobbyUi.Box(
                _grid,
                label,
                border,
                new Vector2(0f, 1f),
                new Vector2((i % PerRow) * (Cell + Gap), -(i / PerRow) * (CellHeight + Gap)),
                new Vector2(Cell, CellHeight));
            var inner = LobbyUi.Box(
                tile.transform,
                "Tile",
                selected ? LobbyUi.Tile : LobbyUi.TileDark,
                new Vector2(0.5f, 0.5f),
                Vector2.zero,
                new Vector2(Cell - 8f, CellHeight - 8f));
            LobbyUi.Clickable(inner, () => Pick(value), _click);

            var icon = new GameObject("Icon", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
            icon.transform.SetParent(inner.transform, false);
            icon.raycastTarget = false;
            HudElements.Anchor(icon.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -4f), new Vector2(Icon, Icon));
            // Each option's icon previews the current look with only that option applied, framed
            // for the open slot.
            icon.texture = _stage.Thumbnail(With(_open, value), FramingOf(_open), size: 160);
            var text = LobbyUi.Label(
                inner.transform,
                label.ToUpperInvariant(),
                17f,
                Color.white,
                alignment: TextAlignmentOptions.Center,
                anchor: new Vector2(0.5f, 0f),
                position: new Vector2(0f, 6f),
                rect: new Vector2(Cell - 12f, 28f));
            // Long labels shrink from 17 down to 11 points to fit the 128-wide label rect.
            text.enableAutoSizing = true;
            text.fontSizeMin = 11f;
            text.fontSizeMax = 17f;
        }

        _name.text = (string.IsNullOrEmpty(worn)
            ? _open == "style" ? "Classic" : "None"
            : Spaced(worn)).ToUpperInvariant();
        _description.text = Describe(_open, worn);
    }

    /// <summary>
    /// Arm order matters: the empty-value arm precedes the hat and face arms, so an empty accessory
    /// slot reads "Nothing in this slot.", and the last arm covers back and any other key.
    /// </summary>
    private string Describe(string slot, string value) => slot switch
    {
        "character" when _stage.Bodies.Count > 0 => _stage.Bodies[_stage.IndexOf(value)].Description,
        "character" => string.Empty,
        "style" when !string.IsNullOrEmpty(value) => "An outfit style: top, trousers, shoes and trim.",
        "style" => "The character's own colours.",
        _ when string.IsNullOrEmpty(value) => "Nothing in this slot.",
        "hat" => "Headwear. Fits every character.",
        "face" => "Worn on the face. Fits every character.",
        _ => "Worn on the back. Fits every character.",
    };

    /// <summary>
    /// Inserts a space before each capital that follows a lowercase letter, so "WizardHat" becomes
    /// "Wizard Hat", while a capital after a digit or another capital is left alone.
    /// </summary>
    private static string Spaced(string name) =>
        Regex.Replace(name, "(?<=[a-z])([A-Z])", " $1");

    /// <summary>
    /// UI handles for one slot tile, kept so Refresh can update its frame colour, thumbnail and
    /// worn text.
    /// </summary>
    private sealed class Slot
    {
        public string Key;
        public string Title;
        public Image Frame;
        public RawImage Icon;
        public TextMeshProUGUI Worn;
    }
}
