/*
 * Draws the player's bottom hotbar of one pickaxe slot and five backpack slots, plus ammo and
 * material counts, an interaction prompt, a consumable-use bar and a fading pickup feed, and turns
 * mouse drags on the bar into simulated swap and drop input. Awake finds the character's
 * components and builds every UI element once. LateUpdate then reads the inventory each frame,
 * using the replay's copy when ReplayHud supplies one. It redraws the slots only when the
 * inventory instance, its version or its selection changes. The ammo, prompt and use readouts each
 * cache what they last showed so that they rebuild strings only on change. Opening the inventory
 * frees the cursor and enables the slot frames that SlotDrag components use to call BeginDrag,
 * Drag, Drop and Release.
 */
using System.Collections.Generic;
using System.Text;
using Squall.Characters;
using Squall.Input;
using Squall.Items;
using Squall.Simulation;
using Squall.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Squall.UI
{
    /// <summary>
    /// The bottom bar of six slots, drag to swap, ammo, key prompt, and pickups.
    /// Slots 2-6 mouse-drag onto each other: it drives a simulated swap.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class InventoryHud : MonoBehaviour, IHudTarget
    {
        /// <summary>
        /// Index 0 is the pickaxe slot and indexes 1 to 5 show backpack entries 0 to 4, so a view's
        /// backpack index is always its bar index minus one.
        /// </summary>
        private readonly SlotView[] _slots = new SlotView[6];
        /// <summary>
        /// Newest line first: OnPickedUp inserts at index 0, and UpdateFeed uses the index as the
        /// line's stacking row.
        /// </summary>
        private readonly List<FeedLine> _feed = new List<FeedLine>();

        // Last values drawn, so the per-frame work is skipped while nothing changed.
        private int _shownVersion = -1;
        /// <summary>
        /// Watch resets this and the version to these starting values, and it happens to clear
        /// nothing else, so the next LateUpdate redraws every slot for the newly watched character.
        /// </summary>
        private int _shownSelected = int.MinValue;

        // The slot a drag began on, or -1.
        private int _dragFrom = -1;
        /// <summary>
        /// True while the inventory is open for dragging; only SetOpen changes it, and
        /// ObserveCursor and Watch close it.
        /// </summary>
        public bool Open { get; private set; }

        /// <summary>
        /// Awake reads components from this character right away, so it has to be set before the
        /// component wakes, either serialized or through Configure.
        /// </summary>
        [SerializeField]
        private SimCharacter _player;

        /// <summary>
        /// Supplies the slot size and gap that BuildUi lays out with, plus the colours and the
        /// pickup feed duration.
        /// </summary>
        [SerializeField]
        private HudStyle _style;

        private RectTransform _root;
        private TextMeshProUGUI _ammoText;
        private TextMeshProUGUI _promptText;
        private Image _promptBack;
        private Image _promptFill;
        private TextMeshProUGUI _useText;
        private Image _useBack;
        private Image _useFill;
        private CharacterInventory _inventory;
        private CharacterWeapons _weapons;
        private CharacterInteraction _interaction;
        private ConsumableUser _consumables;
        private MatchSimulation _match;

        /// <summary>The inventory last drawn: a fresh instance on death or respawn resets the bar.</summary>
        private Squall.Simulation.Inventory _shownInventory;
        private PlayerInputSource _input;
        private TextMeshProUGUI _inventoryHint;
        /// <summary>
        /// Set once the cursor has been seen unlocked while the inventory is open; after that, a
        /// relock closes the inventory.
        /// </summary>
        private bool _mouseFreed;
        /// <summary>
        /// The drag ghost follows the pointer under _root while a drag is in progress and is hidden
        /// by EndDrag.
        /// </summary>
        private RectTransform _ghost;
        private TextMeshProUGUI _ghostText;
        private Image _ghostIcon;
        private Image _promptIcon;
        private Image _useIcon;
        /// <summary>
        /// Covers the whole row of six slots and is used only as a hit area for Release, never as a
        /// raycast target.
        /// </summary>
        private RectTransform _bar;

        /// <summary>
        /// Right-edge x offset shared by new feed lines and by UpdateFeed when it repositions them,
        /// so both place lines in the same column.
        /// </summary>
        private const float FeedRight = -84f;

        /// <summary>The avatar the HUD was built on, once another one has been watched.</summary>
        private SimCharacter _own;

        /// <summary>
        /// Element 0 holds the selected ammo type as an int, element 1 holds material, and elements
        /// 2 and up hold the count of each ammo type. It stays null until the first UpdateAmmo,
        /// which is why that first call always draws.
        /// </summary>
        [System.NonSerialized]
        private int[] _ammoShown;

        /// <summary>
        /// The prompt cache: UpdatePrompt rebuilds the text only when the target reference, the
        /// swap state or the target's wording differs from these values.
        /// </summary>
        private IInteractable _promptTarget;
        private bool _promptFull;
        private string _promptWording;
        /// <summary>
        /// The consumable whose text was last drawn, compared by reference, together with its
        /// remaining time in tenths of a second.
        /// </summary>
        private object _useShown;
        private int _useTenths;

        /// <summary>
        /// Only assigns fields; components are looked up and UI is built in Awake.
        /// </summary>
        public void Configure(SimCharacter player, HudStyle style)
        {
            _player = player;
            _style = style;
        }

        /// <summary>
        /// Caches the character's components first, because BuildUi and everything after it assume
        /// they are set.
        /// </summary>
        private void Awake()
        {
            _inventory = _player.GetComponent<CharacterInventory>();
            _weapons = _player.GetComponent<CharacterWeapons>();
            _interaction = _player.GetComponent<CharacterInteraction>();
            _consumables = _player.GetComponent<ConsumableUser>();
            _input = _player.GetComponent<PlayerInputSource>();
            BuildUi();
        }

        /// <summary>True while the HUD shows this avatar: the one it was built on.</summary>
        private bool Own => _own == null || _player == _own;

        /// <summary>Shows another player's inventory, or restores your own avatar's with null.</summary>
        public void Watch(SimCharacter character)
        {
            // Remembers the original avatar on the first call only, so later calls to Watch can
            // still go back to it.
            if (_own == null)
            {
                _own = _player;
            }

            // Closes the inventory and cancels any drag before the target changes, so a drag can't
            // carry over to another character's slots.
            SetOpen(false);
            // Passing null restores the remembered own avatar.
            _player = character != null ? character : _own;
            _inventory = _player.GetComponent<CharacterInventory>();
            _weapons = _player.GetComponent<CharacterWeapons>();
            _interaction = _player.GetComponent<CharacterInteraction>();
            _consumables = _player.GetComponent<ConsumableUser>();
            // Forces RefreshSlots on the next LateUpdate, even if the new inventory happens to
            // share the old one's version and selection.
            _shownVersion = -1;
            _shownSelected = int.MinValue;
        }

        /// <summary>
        /// Reused by UpdateAmmo so that redrawing the ammo list does not allocate a new builder.
        /// </summary>
        private readonly System.Text.StringBuilder _ammoBuilder = new System.Text.StringBuilder(160);

        /// <summary>
        /// Runs after Awake, so _player, _input and the slot views already exist when handlers are
        /// attached and ShowKeys runs.
        /// </summary>
        private void OnEnable()
        {
            // Prefers the character's own match and falls back to MatchSimulation.Current. The
            // chosen match is kept so OnDisable unsubscribes from the same instance.
            _match = _player.Match != null ? _player.Match : MatchSimulation.Current;
            if (_match != null)
            {
                _match.PickedUp += OnPickedUp;
            }

            if (_input != null)
            {
                _input.InventoryRequested += Toggle;
            }

            // Key labels are drawn once here and then again on every rebind, not every frame.
            ControlBindings.Changed += ShowKeys;
            ShowKeys();
        }

        private void OnDisable()
        {
            if (_match != null)
            {
                _match.PickedUp -= OnPickedUp;
            }

            if (_input != null)
            {
                _input.InventoryRequested -= Toggle;
            }

            ControlBindings.Changed -= ShowKeys;
        }

        /// <summary>
        /// The hotbar keys show their current bindings, and change when you rebind them.
        /// </summary>
        private void ShowKeys()
        {
            // The interaction prompt bakes in the Interact key, so a rebind must force its rebuild
            // too.
            _promptStale = true;
            for (int i = 0; i < _slots.Length; i++)
            {
                // Bar slot 0 shows the Pickaxe binding. Bar slot i shows binding "Slot" + i, so
                // the second slot reads Slot1, matching the hotbar numbers that Drop and Release
                // send.
                _slots[i].Key.text = i == 0 ? ControlBindings.Display("Pickaxe", "F") : ControlBindings.Display("Slot" + i, i.ToString());
            }

            // Rebuilt here so the close key in the hint tracks the current Inventory binding.
            _inventoryHint.text = "DRAG A SLOT ONTO ANOTHER TO SWAP THEM  ·  OFF THE BAR TO DROP IT  ·  " + ControlBindings.Display("Inventory", "TAB") + " CLOSE";
        }

        /// <summary>
        /// Raised by the match for every pickup, so events for other characters are ignored.
        /// </summary>
        private void OnPickedUp(PickupEvent pickup)
        {
            // Ignoring empty stacks keeps gained.Item from being read when there is nothing to
            // show.
            if (pickup.CharacterId != _player.EntityId || pickup.Stack.IsEmpty)
            {
                return;
            }

            ItemStack gained = pickup.Stack;
            // Ammo reads as count and name, for example "+30 " followed by its display name.
            // Materials read as count plus "Material". Anything else uses WorldPickup.Describe.
            string wording = gained.Item.Category == ItemCategory.Ammo ? "+" + gained.Count + " " + gained.Item.DisplayName : gained.Item.Category == ItemCategory.Material ? "+" + gained.Count + " Material" : "+ " + WorldPickup.Describe(gained);
            // Every pickup gets its own text object, which UpdateFeed destroys when the line
            // expires.
            TextMeshProUGUI text = HudElements.Text(_root, "Pickup", 24f, TextAlignmentOptions.BottomRight);
            HudElements.Anchor(text.rectTransform, new Vector2(1f, 0f), new Vector2(FeedRight, 300f), new Vector2(600f, 32f));
            text.text = wording;
            text.color = gained.Rarity != null ? gained.Rarity.Color : Color.white;
            Image icon = null;
            if (gained.Item.Icon != null)
            {
                // The icon is parented to the text, so destroying the text object also removes the
                // icon.
                icon = HudElements.Image(text.transform, "Icon", Color.white, new Vector2(44f, 44f));
                icon.sprite = gained.Item.Icon;
                icon.preserveAspect = true;
                RectTransform iconRect = icon.rectTransform;
                // Anchored at the text box's right middle with a left pivot, so the icon sits 6
                // pixels outside the right edge of the text.
                iconRect.anchorMin = iconRect.anchorMax = new Vector2(1f, 0.5f);
                iconRect.pivot = new Vector2(0f, 0.5f);
                iconRect.anchoredPosition = new Vector2(6f, 0f);
            }

            // Age starts at zero, and UpdateFeed moves the line from here into its row.
            _feed.Insert(0, new FeedLine
            {
                Text = text,
                Icon = icon,
                Age = 0f
            });
        }

        /// <summary>
        /// The execution order of 200 makes this run after default-order scripts' LateUpdate, so it
        /// reads the inventory after they have changed it for the frame.
        /// </summary>
        private void LateUpdate()
        {
            // Unscaled time keeps the pickup feed fading even when the time scale is zero.
            float dt = Time.unscaledDeltaTime;
            // Stays null if the watched character has no CharacterInventory, in which case nothing
            // is updated.
            if (_inventory == null)
            {
                return;
            }

            // Runs before the redraw so that a close caused by the cursor or by the player no
            // longer standing happens within the same frame.
            ObserveCursor(Cursor.lockState);
            // The live inventory is passed as the fallback, so during a replay the bar can show a
            // recorded inventory that is a different instance.
            Squall.Simulation.Inventory inventory = ReplayHud.InventoryOf(_player, _inventory.Inventory);
            // A new instance, as after death or respawn, forces a redraw even when its version and
            // selection match the old one.
            if (!ReferenceEquals(inventory, _shownInventory) || inventory.Version != _shownVersion || inventory.Selected != _shownSelected)
            {
                RefreshSlots(inventory);
            }

            // Ammo, prompt, use and feed each do their own change checks, so they run every frame
            // regardless of the slot redraw.
            UpdateAmmo(inventory);
            UpdatePrompt();
            UpdateUse();
            UpdateFeed(dt);
        }

        /// <summary>
        /// Closes the inventory when the player is no longer standing, or when the
        /// cursor is locked again after having been freed while it was open.
        /// </summary>
        public void ObserveCursor(CursorLockMode state)
        {
            // SetOpen frees the cursor itself, so the first frame after opening already sees it
            // unlocked and arms the relock check.
            if (Open && state != CursorLockMode.Locked)
            {
                _mouseFreed = true;
            }

            // Example: the inventory opens and the cursor goes to None, which sets _mouseFreed. If
            // something later sets it back to Locked, the inventory closes.
            if (Open && ((!_player.IsStanding) || (_mouseFreed && state == CursorLockMode.Locked)))
            {
                SetOpen(false);
            }
        }

        /// <summary>
        /// Ignored while the player is down or while another character is being watched, so
        /// spectating can't open someone else's inventory.
        /// </summary>
        public void Toggle()
        {
            if (_player.IsStanding && Own)
            {
                SetOpen(!Open);
            }
        }

        public void SetOpen(bool open)
        {
            // Returning early keeps a repeated call from cancelling a drag or touching the cursor.
            if (open == Open)
            {
                return;
            }

            // The map is looked up only when opening, and is closed only if its full view is
            // showing.
            if (open)
            {
                // The full map covers this HUD and swallows the clicks aimed at it.
                MapHud map = FindAnyObjectByType<MapHud>();
                if (map != null && map.FullOpen)
                {
                    map.SetFull(false);
                }
            }

            Open = open;
            // Every open or close starts the relock check over again.
            _mouseFreed = false;
            // Both opening and closing cancel any drag, so the ghost never outlives the open
            // state.
            EndDrag();
            // Opening blocks look input and frees the cursor. Closing hands the mouse back through
            // MatchHud.ReleaseMouse.
            if (open)
            {
                if (_input != null)
                {
                    _input.LookBlocked = true;
                }

                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                MatchHud.ReleaseMouse(_input);
            }

            _inventoryHint.gameObject.SetActive(open);
            // Starts at 1 because bar slot 0 has no SlotDrag. Only while the inventory is open do
            // backpack slot frames catch the pointer.
            for (int i = 1; i < _slots.Length; i++)
            {
                _slots[i].Frame.raycastTarget = open;
            }
        }

        /// <summary>
        /// The slot argument is a backpack index from SlotDrag, 0 to 4, not a bar index.
        /// </summary>
        internal void BeginDrag(int slot)
        {
            // A drag can't start during pause, with the inventory closed, or from an empty entry.
            if (Paused || !Open || _inventory.Inventory[slot].IsEmpty)
            {
                return;
            }

            // From here on, Drag, Drop and Release act on this index until EndDrag sets it back to
            // -1.
            _dragFrom = slot;
            ItemDefinition item = _inventory.Inventory[slot].Item;
            SetIcon(_ghostIcon, item.Icon);
            // The ghost gets the same icon-or-short-name fallback as a slot.
            _ghostText.text = item.Icon != null ? string.Empty : item.ShortName;
            _ghost.gameObject.SetActive(true);
        }

        /// <summary>
        /// Called with screen coordinates as the pointer moves, so the ghost can follow it.
        /// </summary>
        internal void Drag(Vector2 screen)
        {
            // Pausing cancels a drag in progress.
            if (_dragFrom >= 0 && Paused)
            {
                EndDrag();
            }

            // Nothing is being dragged, either because no drag started or because pause just
            // cancelled it.
            if (_dragFrom < 0)
            {
                return;
            }

            Vector2 local;
            // Converts the screen point to _root's local space so the ghost can be placed with
            // localPosition.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, screen, null, out local);
            _ghost.localPosition = local;
        }

        /// <summary>
        /// Receives the backpack index of the slot the pointer was released over.
        /// </summary>
        internal void Drop(int slot)
        {
            // Dropping onto the slot the drag began on just ends the drag without sending a swap.
            if (_dragFrom >= 0 && !Paused && slot != _dragFrom && _input != null)
            {
                // Adds one to turn backpack indexes into hotbar numbers: dragging backpack 0 onto
                // backpack 3 simulates a swap of 1 and 4.
                _input.SimulateSwap(_dragFrom + 1, slot + 1);
            }

            EndDrag();
        }

        /// <summary>
        /// Handles the end of the drag gesture. A release inside the bar only ends the drag,
        /// because Drop is what handles slot targets.
        /// </summary>
        internal void Release(Vector2 screen)
        {
            // Only a point outside _bar counts as a drop, so releasing in the gaps between slots
            // does nothing.
            if (_dragFrom >= 0 && !Paused && _input != null && !RectTransformUtility.RectangleContainsScreenPoint(_bar, screen, null))
            {
                _input.SimulateDrop(_dragFrom + 1);
            }

            EndDrag();
        }

        /// <summary>
        /// Every drag entry point checks this, so pausing blocks new drags, swaps and drops.
        /// </summary>
        private bool Paused => PauseMenu.GamePaused;

        /// <summary>
        /// The null check allows a call before BuildUi has created the ghost.
        /// </summary>
        internal void EndDrag()
        {
            _dragFrom = -1;
            if (_ghost != null)
            {
                _ghost.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Stores the instance, version and selection first so that LateUpdate's change test
        /// matches until the inventory changes again.
        /// </summary>
        private void RefreshSlots(Squall.Simulation.Inventory inventory)
        {
            _shownInventory = inventory;
            _shownVersion = inventory.Version;
            _shownSelected = inventory.Selected;
            for (int i = 0; i < _slots.Length; i++)
            {
                SlotView view = _slots[i];
                // Example: bar slot 0 gives backpack -1, so a Selected of -1 highlights the
                // pickaxe slot, while a Selected of 2 highlights bar slot 3.
                int backpack = i - 1;
                bool selected = backpack == inventory.Selected;
                view.Frame.color = selected ? _style.SelectedSlotColor : new Color(0f, 0f, 0f, 0f);
                // The selected slot is scaled to 110%, and the others are set back to 100% on each
                // redraw.
                view.Root.localScale = Vector3.one * (selected ? 1.1f : 1f);

                if (backpack == -1)
                {
                    // Slot one is the pickaxe, not the backpack.
                    WeaponDefinition pickaxe = _weapons != null ? _weapons.Pickaxe : null;
                    // The pickaxe slot always shows the plain slot colour and no count. It uses
                    // the text "PICK" when the weapon or its icon is missing.
                    view.Background.color = _style.SlotColor;
                    ShowItem(view, pickaxe, "PICK");
                    view.Count.text = string.Empty;
                    continue;
                }

                ItemStack stack = inventory[backpack];
                if (stack.IsEmpty)
                {
                    view.Background.color = _style.SlotColor;
                    ShowItem(view, null, string.Empty);
                    view.Count.text = string.Empty;
                    continue;
                }

                // Items with a rarity are tinted in its colour and the rest use PlainItemColor,
                // both at 0.85 alpha.
                Color tint = stack.Rarity != null ? stack.Rarity.Color : _style.PlainItemColor;
                tint.a = 0.85f;
                view.Background.color = tint;
                ShowItem(view, stack.Item, stack.Item.ShortName);
                // Weapons that use ammo show their Charge, other weapons show nothing, and any
                // other item shows its count only when more than one.
                view.Count.text = stack.Item is WeaponDefinition gun ? (gun.UsesAmmo ? stack.Charge.ToString() : string.Empty) : stack.Count > 1 ? stack.Count.ToString() : string.Empty;
            }
        }

        /// <summary>Shows an item's icon, or its short name when it has none.</summary>
        private static void ShowItem(SlotView view, ItemDefinition item, string fallback)
        {
            // A null item and an item without an icon both fall back to the given text.
            Sprite icon = item != null ? item.Icon : null;
            SetIcon(view.Icon, icon);
            view.Name.text = icon != null ? string.Empty : fallback;
        }

        private static void SetIcon(Image image, Sprite icon)
        {
            image.sprite = icon;
            // Hiding the Image when it has no sprite keeps an empty slot from drawing a blank
            // white square.
            image.enabled = icon != null;
        }

        /// <summary>
        /// Puts an icon just left of its text, centred where the text is, so a wider
        /// label can't run through it. This is a nudge, not a layout: nothing measures
        /// or lays either out, it just reads the text's preferred width.
        /// </summary>
        private static void PlaceBeside(Image icon, TextMeshProUGUI text, Sprite sprite)
        {
            // With no sprite, the icon is hidden and left where it was.
            SetIcon(icon, sprite);
            if (sprite == null)
            {
                return;
            }

            // The width is capped at the box width, since text wider than the box can't push the
            // icon any further out.
            float wordWidth = Mathf.Min(text.GetPreferredValues(text.text).x, text.rectTransform.rect.width);
            Vector2 anchored = text.rectTransform.anchoredPosition;
            // Example: text anchored at x 0, 200 wide, with a 64-wide icon, puts the icon at 0 -
            // 100 - 32 - 8 = -140, leaving an 8-pixel gap.
            icon.rectTransform.anchoredPosition = new Vector2(anchored.x - (wordWidth * 0.5f) - (icon.rectTransform.sizeDelta.x * 0.5f) - 8f, anchored.y);
        }

        /// <summary>
        /// Ammo and material always come from the inventory passed in, so a replay inventory drives
        /// these counts as well.
        /// </summary>
        private void UpdateAmmo(Squall.Simulation.Inventory inventory)
        {
            // The ammo kind of the weapon in hand: taken from the replay frame when
            // one is being shown, otherwise from the live weapon.
            AmmoType selected;
            ReplayRecorder.CharacterFrame sim;
            if (ReplayHud.TryFrame(_player, out sim))
            {
                // AmmoType -1 marks "no ammo in hand". No loop index equals it, so no line gets
                // highlighted.
                selected = sim.Item is WeaponDefinition gun ? gun.Ammo : (AmmoType)(-1);
            }
            else
            {
                selected = _weapons != null && _weapons.Weapon != null ? _weapons.Weapon.Definition.Ammo : (AmmoType)(-1);
            }

            // When there is no array yet, this is the first call, so a draw is forced.
            bool changed = _ammoShown == null;
            if (_ammoShown == null)
            {
                // Example: with four ammo types the array holds six ints, the selection, material
                // and then one count per type.
                _ammoShown = new int[2 + AmmoRules.TypeCount];
            }

            // Compares every cached value against the current one before building any string, so a
            // frame with no change does no text work.
            changed |= _ammoShown[0] != (int)selected || _ammoShown[1] != inventory.Material;
            for (int i = 0; i < AmmoRules.TypeCount; i++)
            {
                changed |= _ammoShown[i + 2] != inventory.Ammo((AmmoType)i);
            }

            if (!changed)
            {
                return;
            }

            // The cache is updated before drawing, so the next frame compares against what this
            // frame shows.
            _ammoShown[0] = (int)selected;
            _ammoShown[1] = inventory.Material;
            for (int i = 0; i < AmmoRules.TypeCount; i++)
            {
                _ammoShown[i + 2] = inventory.Ammo((AmmoType)i);
            }

            StringBuilder b = _ammoBuilder.Clear();
            for (int i = 0; i < AmmoRules.TypeCount; i++)
            {
                int count = inventory.Ammo((AmmoType)i);
                bool mine = i == (int)selected;
                // The ammo type of the weapon in hand is drawn in full white and the others in a
                // translucent white.
                b.Append(mine ? "<color=#FFFFFF>" : "<color=#FFFFFFAA>");
                b.Append(AmmoRules.Name((AmmoType)i).ToUpperInvariant()).Append("  ").Append(count).Append("</color>\n");
            }

            // Material always goes on the last line, below one line per ammo type.
            b.Append("<color=#FFD480>MATERIAL  ").Append(inventory.Material).Append("</color>");
            _ammoText.text = b.ToString();
        }

        /// <summary>
        /// Whether the prompt must be rebuilt, so its wording is not rebuilt as a string
        /// every frame. Set when the target goes or the bindings change.
        /// </summary>
        private bool _promptStale = true;

        /// <summary>
        /// Called every frame. The fill bar is updated every frame, but the text and icon only
        /// change when the cache test fails.
        /// </summary>
        private void UpdatePrompt()
        {
            // No prompt while down, while watching someone else, while in a vehicle, or without a
            // CharacterInteraction.
            IInteractable target = _player.IsStanding && Own && _player.Vehicle == null && _interaction != null ? _interaction.Target : null;
            bool visible = target != null;
            _promptText.gameObject.SetActive(visible);
            // The progress bar appears only for targets that must be held.
            _promptBack.gameObject.SetActive(visible && target.HoldTime > 0f);
            if (!visible)
            {
                SetIcon(_promptIcon, null);
                _promptStale = true;
                return;
            }

            // Null for anything that isn't a world pickup, and then the target's own prompt is
            // used.
            WorldPickup pickup = target as WorldPickup;
            // Only weapons turn into a swap offer when there is no room for them. Other
            // pickups keep their own wording.
            bool full = pickup != null && !pickup.Stack.IsEmpty && pickup.Stack.Item.Category == ItemCategory.Weapon && !_inventory.Inventory.HasRoomFor(pickup.Stack.Item);
            // Set before the cache check so the hold bar keeps moving while the text stays the
            // same.
            _promptFill.fillAmount = _interaction.HoldProgress;
            string wording = target.Prompt;
            // Reading Prompt every frame and comparing it lets a target that changes its wording
            // still be redrawn.
            if (!_promptStale && ReferenceEquals(target, _promptTarget) && full == _promptFull && wording == _promptWording)
            {
                return;
            }

            _promptStale = false;
            _promptTarget = target;
            _promptFull = full;
            _promptWording = wording;
            // Read again on every rebuild, which is why ShowKeys marks the prompt stale.
            string key = ControlBindings.Display("Interact", "E");
            string verb = target.HoldTime > 0f ? "Hold [" + key + "]" : "[" + key + "]";
            _promptText.text = full ? verb + "  Swap for " + Describe(target) : verb + "  " + wording;
            // Runs after the text is set, because PlaceBeside measures the new text to place the
            // icon.
            PlaceBeside(_promptIcon, _promptText, pickup != null && !pickup.Stack.IsEmpty ? pickup.Stack.Item.Icon : null);
        }

        /// <summary>
        /// Used only in the swap wording.
        /// </summary>
        private static string Describe(IInteractable target)
        {
            WorldPickup pickup = target as WorldPickup;
            return pickup != null ? WorldPickup.Describe(pickup.Stack) : target.Prompt;
        }

        /// <summary>What the player is using and how far in.</summary>
        private void UpdateUse()
        {
            // _consumables is null when the character has no ConsumableUser, and then the use bar
            // stays hidden.
            ConsumableDefinition consumable = _consumables != null ? _consumables.Using : null;
            bool visible = consumable != null && _player.IsAlive;
            _useText.gameObject.SetActive(visible);
            _useBack.gameObject.SetActive(visible);
            if (!visible)
            {
                SetIcon(_useIcon, null);
                _useShown = null;
                return;
            }

            // Example: a use time of 5 at progress 0.5 leaves 2.5 seconds, which becomes 25 tenths
            // and is shown as "2.5".
            float remaining = consumable.UseTime * (1f - _consumables.Progress);
            _useFill.fillAmount = _consumables.Progress;

            // Rounding to tenths lets the text rebuild at most once per displayed step, rather
            // than every frame.
            int tenths = Mathf.RoundToInt(remaining * 10f);
            if (ReferenceEquals(consumable, _useShown) && tenths == _useTenths)
            {
                return;
            }

            _useShown = consumable;
            _useTenths = tenths;
            // Rebuilt when the item or the shown tenth changes, and then the icon is moved to fit
            // the new width.
            _useText.text = consumable.DisplayName.ToUpperInvariant() + "  " + (tenths / 10f).ToString("0.0");
            PlaceBeside(_useIcon, _useText, consumable.Icon);
        }

        /// <summary>
        /// Ages, places and fades the pickup lines, and removes those that have expired.
        /// </summary>
        private void UpdateFeed(float dt)
        {
            // Walks backwards so that RemoveAt does not shift lines that have not been visited
            // yet.
            for (int i = _feed.Count - 1; i >= 0; i--)
            {
                FeedLine line = _feed[i];
                line.Age += dt;
                // Lines older than the duration expire, and so does any line at index 5 or above,
                // which keeps at most five lines on screen.
                bool expired = line.Age >= _style.PickupFeedDuration || i >= 5;
                if (expired)
                {
                    Destroy(line.Text.gameObject);
                    _feed.RemoveAt(i);
                    continue;
                }

                // Row i sits 38 pixels above row i - 1, so the newest line is lowest at y 300.
                line.Text.rectTransform.anchoredPosition = new Vector2(FeedRight, 300f + (i * 38f));
                // The line fades over its last half second: with a duration of 3 and an age of
                // 2.75, alpha is 0.5.
                line.Text.alpha = Mathf.Clamp01((_style.PickupFeedDuration - line.Age) / 0.5f);
                if (line.Icon != null)
                {
                    line.Icon.color = new Color(1f, 1f, 1f, line.Text.alpha);
                }

                // FeedLine is a struct, so without this write-back the new Age would be lost.
                _feed[i] = line;
            }
        }

        /// <summary>
        /// Starts hidden: the slot draws it only when it has an item, so an empty
        /// slot is plain.
        /// </summary>
        private static Image Icon(Transform parent, string name, float size)
        {
            Image icon = HudElements.Image(parent, name, Color.white, new Vector2(size, size));
            icon.preserveAspect = true;
            icon.enabled = false;
            return icon;
        }

        /// <summary>
        /// Builds everything once, under one canvas. Slots are anchored to the bottom-right corner,
        /// and the prompt and use readouts to the screen centre.
        /// </summary>
        private void BuildUi()
        {
            _root = HudElements.Canvas(transform, "InventoryHUD", 11);
            float size = _style.SlotSize;
            // Pitch is the distance from one slot's left edge to the next slot's left edge.
            float pitch = size + _style.SlotGap;
            for (int i = 0; i < _slots.Length; i++)
            {
                // Counts back from the right edge: with a size of 80 and a gap of 10, bar slot 5
                // gets an x of -40 and bar slot 0 gets -490.
                float x = -40f - ((_slots.Length - 1 - i) * pitch);
                // The frame is 6 pixels larger than the background, and it is the image that the
                // selected colour and SlotDrag use.
                Image slot = HudElements.Image(_root, "Slot" + i, Color.clear, new Vector2(size + 6f, size + 6f));
                RectTransform rt = slot.rectTransform;
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
                // Shifted by half a slot because the anchored position is the centre of the frame.
                rt.anchoredPosition = new Vector2(x - (size * 0.5f), 40f + (size * 0.5f));
                Image background = HudElements.Image(slot.transform, "Background", _style.SlotColor, new Vector2(size, size));
                Image icon = Icon(slot.transform, "Icon", size - 10f);
                TextMeshProUGUI name = HudElements.Text(slot.transform, "Name", 19f, TextAlignmentOptions.Center);
                HudElements.Anchor(name.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 4f), new Vector2(size, 30f));
                TextMeshProUGUI count = HudElements.Text(slot.transform, "Count", 18f, TextAlignmentOptions.BottomRight);
                HudElements.Anchor(count.rectTransform, new Vector2(1f, 0f), new Vector2(-8f, 6f), new Vector2(size, 24f));
                TextMeshProUGUI key = HudElements.Text(slot.transform, "Key", 15f, TextAlignmentOptions.TopLeft);
                HudElements.Anchor(key.rectTransform, new Vector2(0f, 1f), new Vector2(8f, -5f), new Vector2(30f, 20f));
                key.color = new Color(1f, 1f, 1f, 0.7f);
                _slots[i] = new SlotView
                {
                    Root = slot.rectTransform,
                    Frame = slot,
                    Background = background,
                    Icon = icon,
                    Name = name,
                    Count = count,
                    Key = key
                };

                // Drag-to-swap is for the backpack; slot one holds the pickaxe.
                if (i > 0)
                {
                    // Each SlotDrag reports the backpack index, so BeginDrag and Drop receive
                    // indexes 0 to 4.
                    SlotDrag drag = slot.gameObject.AddComponent<SlotDrag>();
                    drag.Hud = this;
                    drag.Slot = i - 1;
                }
            }

            // The bar's outline: a drag released outside it drops the item.
            Image bar = HudElements.Image(_root, "Bar", Color.clear, Vector2.zero);
            bar.raycastTarget = false;
            _bar = bar.rectTransform;
            // Sized as five pitches plus one frame, so it covers all six slot frames.
            HudElements.Anchor(_bar, new Vector2(1f, 0f), new Vector2(-37f, 37f), new Vector2(((_slots.Length - 1) * pitch) + size + 6f, size + 6f));
            _inventoryHint = HudElements.Text(_root, "InventoryHint", 20f, TextAlignmentOptions.Bottom);
            HudElements.Anchor(_inventoryHint.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 230f), new Vector2(1000f, 30f));
            _inventoryHint.color = _style.ProgressColor;
            _inventoryHint.gameObject.SetActive(false);
            // The ghost is a translucent white plate at 60% of slot height, with black text for
            // items that have no icon.
            Image ghost = HudElements.Image(_root, "DragGhost", new Color(1f, 1f, 1f, 0.75f), new Vector2(size, size * 0.6f));
            _ghost = ghost.rectTransform;
            _ghostIcon = Icon(_ghost, "Icon", (size * 0.6f) - 4f);
            _ghostText = HudElements.Text(_ghost, "Name", 19f, TextAlignmentOptions.Center);
            HudElements.Anchor(_ghostText.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(size, 30f));
            _ghostText.color = Color.black;
            _ghost.gameObject.SetActive(false);
            _ammoText = HudElements.Text(_root, "Ammo", 18f, TextAlignmentOptions.BottomRight);
            // Placed six pitches left of the slot edge, which puts the ammo list just left of the
            // bar.
            HudElements.Anchor(_ammoText.rectTransform, new Vector2(1f, 0f), new Vector2(-40f - (6f * pitch), 40f), new Vector2(220f, 150f));
            _ammoText.lineSpacing = -8f;
            _promptText = HudElements.Text(_root, "Prompt", 26f, TextAlignmentOptions.Center);
            HudElements.Anchor(_promptText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -120f), new Vector2(900f, 40f));
            _promptText.color = _style.PromptColor;
            _promptBack = HudElements.Image(_root, "PromptBar", new Color(0f, 0f, 0f, 0.5f), new Vector2(220f, 10f));
            HudElements.Anchor(_promptBack.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -150f), new Vector2(220f, 10f));
            _promptFill = HudElements.Fill(_promptBack.transform, "Fill", _style.ProgressColor, new Vector2(216f, 6f));

            // Created without a position of its own; PlaceBeside moves it next to the prompt text
            // every time it shows.
            _promptIcon = Icon(_root, "PromptIcon", 64f);

            _useText = HudElements.Text(_root, "Using", 24f, TextAlignmentOptions.Center);
            HudElements.Anchor(_useText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -60f), new Vector2(600f, 36f));
            _useBack = HudElements.Image(_root, "UseBar", new Color(0f, 0f, 0f, 0.5f), new Vector2(300f, 12f));
            HudElements.Anchor(_useBack.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -88f), new Vector2(300f, 12f));
            _useFill = HudElements.Fill(_useBack.transform, "Fill", _style.ProgressColor, new Vector2(296f, 8f));
            _useIcon = Icon(_root, "UsingIcon", 56f);
        }
        /// <summary>
        /// One pickup line with its age in seconds, kept in _feed and copied out and written back
        /// by UpdateFeed.
        /// </summary>
        private struct FeedLine
        {
            public TextMeshProUGUI Text;
            public Image Icon;
            /// <summary>
            /// Measured in unscaled seconds and compared against PickupFeedDuration.
            /// </summary>
            public float Age;
        }

        /// <summary>
        /// A slot's elements.
        /// </summary>
        private sealed class SlotView
        {
            /// <summary>
            /// Scaled up when the slot is selected.
            /// </summary>
            public RectTransform Root;
            /// <summary>
            /// Also the raycast target that SetOpen switches, and the parent of the slot's other
            /// elements.
            /// </summary>
            public Image Frame;
            public Image Background;
            public TextMeshProUGUI Name;
            public Image Icon;
            public TextMeshProUGUI Count;
            public TextMeshProUGUI Key;
        }
    }
}
