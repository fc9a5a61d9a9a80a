/*
 * Builds a vehicle panel under its own HUD canvas when it wakes, then each LateUpdate shows it
 * only while the followed character is alive and in a Car, filling in speed, health and fuel bars
 * and a line of control hints. Configure must run before Awake, because Awake remembers the
 * current player and BuildUi reads the style. Watch switches which character the panel follows,
 * and a null argument goes back to the remembered one.
 */
using Squall.Characters;
using Squall.Input;
using Squall.Vehicles;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Squall.UI;

/// <summary>
/// Vehicle state: speed, the car's health and its fuel.
/// </summary>
[DefaultExecutionOrder(200)]
public sealed class VehicleHud : MonoBehaviour, IHudTarget
{
    [SerializeField] private SimCharacter _player;
    [SerializeField] private HudStyle _style;

    private RectTransform _root;
    private RectTransform _panel;
    private TextMeshProUGUI _speed;
    private Image _health;
    private Image _fuel;
    private TextMeshProUGUI _info;

    private static readonly Color FuelColor = new(1f, 0.7f, 0.25f, 1f);
    private static readonly Color EmptyColor = new(1f, 0.35f, 0.3f, 1f);

    public void Configure(SimCharacter player, HudStyle style)
    {
        _player = player;
        _style = style;
    }

    private void Awake()
    {
        // Remembered so that Watch(null) can return here.
        _own = _player;
        BuildUi();
    }

    private SimCharacter _own;

    public void Watch(SimCharacter character)
    {
        // Covers Watch being called before Awake: the current player becomes the one to return to.
        if (_own == null)
        {
            _own = _player;
        }
        _player = character != null ? character : _own;
    }

    private void LateUpdate()
    {
        // Any vehicle that is not a Car gives null here, so the panel hides.
        Car car = _player.Vehicle as Car;
        bool inVehicle = car != null && _player.IsAlive;
        _panel.gameObject.SetActive(inVehicle);
        if (!inVehicle)
        {
            return;
        }

        // Converts m/s to km/h, with Abs so reversing reads positive: a Speed of -5 shows 18 KM/H.
        _speed.text = $"{Mathf.RoundToInt(Mathf.Abs(car.Speed) * 3.6f)} <size=60%>KM/H</size>";
        // Max guards against a zero maximum. A health of 30 against a maximum of 120 fills a
        // quarter of the bar.
        _health.fillAmount = car.Health / (float)Mathf.Max(1, car.Settings.Health);
        _fuel.fillAmount = car.Fuel / Mathf.Max(1f, car.Settings.Fuel);
        // Reset every frame, so the bar goes back to orange once there is fuel again.
        _fuel.color = car.Fuel <= 0f ? EmptyColor : FuelColor;

        // The driver sees the steering keys and BRAKE; a passenger only the way out.
        string role = car.SeatOf(_player) == 0
            ? $"DRIVING  ·  {Drive()}  ·  {ControlBindings.Display("Jump", "SPACE")} BRAKE"
            : "PASSENGER";
        // When the engine is both flooded and out of fuel, only the flood is shown.
        string stopped = car.Drowned ? "  ·  ENGINE FLOODED" : car.Fuel <= 0f ? "  ·  OUT OF FUEL" : "";
        _info.text = role + stopped + $"  ·  {ControlBindings.Display("Interact", "E")} GET OUT";
    }

    /// <summary>
    /// The wheel's four keys, the classic order, in whatever the player bound
    /// them to.
    /// </summary>
    private static string Drive()
    {
        // Takes the first four entries to be forward, back, left and right, in that order. The
        // letters are used when nothing is bound.
        ControlBindings.Entry[] driving = ControlBindings.Entries;
        return $"{ControlBindings.Display(driving[0], "W")} {ControlBindings.Display(driving[1], "S")} " +
               $"{ControlBindings.Display(driving[2], "A")} {ControlBindings.Display(driving[3], "D")}";
    }

    private void BuildUi()
    {
        _root = HudElements.Canvas(transform, "VehicleHUD", 12);

        GameObject panel = new("VehiclePanel", typeof(RectTransform));
        panel.transform.SetParent(_root, false);
        _panel = (RectTransform)panel.transform;
        // Anchored to the bottom-right corner and raised by the style's slot size plus 100.
        HudElements.Anchor(_panel, new Vector2(1f, 0f), new Vector2(-40f, 40f + _style.SlotSize + 100f), new Vector2(420f, 120f));

        _speed = HudElements.Text(_panel, "Speed", 40f, TextAlignmentOptions.BottomRight);
        HudElements.Anchor(_speed.rectTransform, new Vector2(1f, 0f), new Vector2(0f, 62f), new Vector2(300f, 50f));

        _health = Bar("Health", "CAR", _style.HealthColor, 40f);
        _fuel = Bar("Fuel", "FUEL", FuelColor, 22f);

        _info = HudElements.Text(_panel, "Info", 16f, TextAlignmentOptions.BottomRight);
        HudElements.Anchor(_info.rectTransform, new Vector2(1f, 0f), new Vector2(0f, -4f), new Vector2(560f, 24f));

        // Stays hidden until LateUpdate finds a car.
        _panel.gameObject.SetActive(false);
    }

    /// <summary>
    /// Places a dark back plate with a fill of the same size inside it and a label to its left. It
    /// returns the fill, whose fillAmount LateUpdate sets.
    /// </summary>
    private Image Bar(string name, string label, Color color, float y)
    {
        Vector2 size = new(240f, 12f);
        Image back = HudElements.Image(_panel, name + "Back", new Color(0f, 0f, 0f, 0.5f), size);
        HudElements.Anchor(back.rectTransform, new Vector2(1f, 0f), new Vector2(0f, y), size);
        Image fill = HudElements.Fill(back.transform, name, color, size);
        HudElements.Anchor(fill.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, size);

        TextMeshProUGUI text = HudElements.Text(_panel, name + "Label", 14f, TextAlignmentOptions.MidlineRight);
        HudElements.Anchor(text.rectTransform, new Vector2(1f, 0f), new Vector2(-250f, y - 4f), new Vector2(80f, 20f));
        text.text = label;
        return fill;
    }
}
