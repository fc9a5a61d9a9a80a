/*
 * Runs a practice duel between the player and one bot inside a rectangular pen. Each frame Update
 * checks whether the player has crossed into or out of the pen: entering saves the player's
 * loadout, turns off death drops and starts a duel; leaving parks the bot and restores the
 * loadout. A duel places the bot a set distance in front of the player, facing them, and gives the
 * player only the selected weapon. Match shot, damage and tick events, and elimination and respawn
 * events from both characters, feed per-duel counters that become result lines and the on-screen
 * readout. Skill and aim-fix settings are written into runtime copies of the profiles, and
 * changing weapon or skill restarts the duel.
 */
using System.Collections.Generic;
using System.Text;
using Squall.AI;
using Squall.Characters;
using Squall.Input;
using Squall.Simulation;
using Squall.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Squall.UI
{
    /// <summary>
    /// One end of the bot range: a pen with a dummy bot, running a toggle for fixing
    /// the bot's close-range aim, readouts of how often the bot's shots land, and
    /// buttons outside the pen for the weapon it fights with. Step in and the bot
    /// engages at once; step out and it parks.
    /// </summary>
    public sealed class BotDuelArena : MonoBehaviour
    {
        [SerializeField]
        private SimCharacter _player;
        [SerializeField]
        private BotBrain _bot;
        [SerializeField, Tooltip("Skills to cycle through (key 9), the first one to start.")]
        private BotProfile[] _profiles = new BotProfile[0];
        [SerializeField, Tooltip("Weapons the wall's buttons pick, the first one to start.")]
        private WeaponDefinition[] _weapons = new WeaponDefinition[0];
        [SerializeField]
        private RarityDefinition _rarity;
        [SerializeField, Tooltip("The pen's centre.")]
        private Vector3 _center;
        [SerializeField, Tooltip("The pen's half size along x and z (m).")]
        private Vector2 _halfSize = new Vector2(12f, 15f);
        [SerializeField, Tooltip("Where the bot waits while nobody is in the pen.")]
        private Vector3 _parking;
        [SerializeField, Tooltip("Where the player comes back after losing a duel.")]
        private Vector3 _playerStart;
        [SerializeField]
        private float _playerStartYaw;
        [SerializeField, Tooltip("How far in front of the player each duel starts (m).")]
        private float _distance = 7f;
        [SerializeField, Tooltip("Seconds after the bot falls before the next duel.")]
        private float _nextDuelDelay = 2f;
        private const int ResultsShown = 8;

        private MatchSimulation _match;
        // Copies of the profiles, so the toggle never writes into the assets.
        private BotProfile[] _copies;
        /// <summary>
        /// Index into both _copies and _profiles, which share their order.
        /// </summary>
        private int _skill;
        private int _weapon;
        /// <summary>
        /// Starts on, so the copies take the profiles' values until the first toggle.
        /// </summary>
        private bool _aimFix = true;
        /// <summary>
        /// Result of the last pen test in Update; every event handler ignores events while it is
        /// false.
        /// </summary>
        private bool _inside;
        /// <summary>
        /// Set when the player falls inside the pen and cleared on respawn, so the player still
        /// counts as inside while dead.
        /// </summary>
        private bool _playerLost;
        /// <summary>
        /// The inventory's own drop setting, captured in Start and put back whenever the player
        /// leaves the pen.
        /// </summary>
        private bool _playerDrops;
        private CharacterInventory _playerInventory;
        /// <summary>
        /// Snapshot of the player's slots, ammo, material and selection, taken on entering and
        /// restored on leaving.
        /// </summary>
        private readonly ItemStack[] _keptSlots = new ItemStack[Inventory.SlotCount];
        private readonly int[] _keptAmmo = new int[AmmoRules.TypeCount];
        private int _keptMaterial;
        private int _keptSelected;
        /// <summary>
        /// Tick at which the next duel starts after the bot falls; -1 means no duel is pending.
        /// </summary>
        private long _nextDuelTick = -1L;
        /// <summary>
        /// Newest line at index 0, capped at ResultsShown by Record.
        /// </summary>
        private readonly List<string> _results = new List<string>();
        private long _startTick;
        /// <summary>
        /// Stays -1 until the bot first damages the player; the loss time is measured from it.
        /// </summary>
        private long _firstHitTick;
        private int _shots;
        private int _hits;
        private int _damage;
        private RectTransform _root;
        private TextMeshProUGUI _text;

        /// <summary>Called by the bot range's builder, which owns which characters this is about.</summary>
        public void Configure(SimCharacter player, BotBrain bot, BotProfile[] profiles, WeaponDefinition[] weapons, RarityDefinition rarity, Vector3 center, Vector2 halfSize, Vector3 parking, Vector3 playerStart, float playerStartYaw)
        {
            // Only stores the values; Start reads them, so this has to run before Start.
            _player = player;
            _bot = bot;
            _profiles = profiles;
            _weapons = weapons;
            _rarity = rarity;
            _center = center;
            _halfSize = halfSize;
            _parking = parking;
            _playerStart = playerStart;
            _playerStartYaw = playerStartYaw;
        }

        /// <summary>Whether the player is in the pen right now.</summary>
        public bool Active => _inside;
        /// <summary>Whether the bot's close-range aim is fixed.</summary>
        public bool AimFix => _aimFix;
        /// <summary>The skill the bot is playing.</summary>
        public BotProfile Skill => _copies[_skill];
        /// <summary>The weapon the bot is currently given.</summary>
        public WeaponDefinition Weapon => _weapons[_weapon];
        /// <summary>Which of the weapons, in order, the bot is given.</summary>
        public int WeaponIndex => _weapon;
        /// <summary>All the weapons the buttons offer.</summary>
        public IReadOnlyList<WeaponDefinition> Weapons => _weapons;
        /// <summary>The character standing in the pen.</summary>
        public SimCharacter Player => _player;
        /// <summary>The duels so far, newest first.</summary>
        public IReadOnlyList<string> Results => _results;

        private void Start()
        {
            // Taking the match from the player means both the counters and the respawns use that
            // character's simulation.
            _match = _player.Match;
            _playerInventory = _player.GetComponent<CharacterInventory>();
            // Read before Update can overwrite the flag, so leaving the pen restores what the
            // inventory had at the start.
            _playerDrops = _playerInventory.DropsOnElimination;
            _copies = new BotProfile[_profiles.Length];
            for (int i = 0; i < _profiles.Length; i++)
            {
                // Each copy is a separate instance, so ApplySkill edits only the copies; OnDestroy
                // destroys them.
                _copies[i] = Instantiate(_profiles[i]);
            }

            _match.ShotFired += OnShot;
            _match.DamageApplied += OnDamage;
            _match.TickCompleted += OnTick;
            _player.Eliminated += OnPlayerEliminated;
            _player.Respawned += OnPlayerRespawned;
            _bot.Character.Eliminated += OnBotEliminated;

            _root = HudElements.Canvas(transform, "BotDuelHUD", 11);
            _text = HudElements.Text(_root, "Text", 22f, TextAlignmentOptions.TopLeft);
            HudElements.Anchor(_text.rectTransform, new Vector2(0f, 0.5f), new Vector2(24f, 230f), new Vector2(900f, 420f));
            _text.rectTransform.pivot = new Vector2(0f, 1f);
            _text.fontStyle = FontStyles.Normal;

            // Skill and weapon are applied before Park so the bot is already set up when it is
            // switched on; Park leaves it disabled until the player enters.
            ApplySkill();
            ApplyWeapon();
            Park();
        }

        private void OnDestroy()
        {
            // Each unsubscribe is guarded because the fields can still be null if Start never ran.
            if (_match != null)
            {
                _match.ShotFired -= OnShot;
                _match.DamageApplied -= OnDamage;
                _match.TickCompleted -= OnTick;
            }
            if (_player != null)
            {
                _player.Eliminated -= OnPlayerEliminated;
                _player.Respawned -= OnPlayerRespawned;
            }
            if (_bot != null)
            {
                _bot.Character.Eliminated -= OnBotEliminated;
            }
            if (_copies != null)
            {
                foreach (BotProfile profile in _copies)
                {
                    Destroy(profile);
                }
            }
        }

        private void Update()
        {
            // A player who lost a duel still counts as inside until respawned, so the
            // duel is not finished until the player is back up.
            bool inside = InPen(_player.Position) || _playerLost;
            // Acting only on a change runs the entry and exit steps once per crossing instead of
            // every frame.
            if (inside != _inside)
            {
                _inside = inside;
                if (inside)
                {
                    _bot.enabled = true;
                    // Losing a duel in the pen is practice, not a corpse to come back for.
                    _playerInventory.DropsOnElimination = false;
                    // The loadout is saved before StartDuel, which clears the inventory to hand
                    // over the duel weapon.
                    KeepPlayerLoadout();
                    StartDuel();
                }
                else
                {
                    Park();
                    _playerInventory.DropsOnElimination = _playerDrops;
                    // GivePlayerLoadoutBack clears the duel weapon and ammo before putting the
                    // saved loadout back.
                    GivePlayerLoadoutBack();
                }
            }

            Keyboard keyboard = Keyboard.current;
            // The keys only work while the player is in the pen.
            if (_inside && keyboard != null)
            {
                if (keyboard.digit7Key.wasPressedThisFrame)
                {
                    ToggleAimFix();
                }
                if (keyboard.digit9Key.wasPressedThisFrame)
                {
                    NextSkill();
                }
                if (keyboard.digit0Key.wasPressedThisFrame)
                {
                    Restart();
                }
            }

            _root.gameObject.SetActive(_inside);
            if (_inside)
            {
                _text.text = Describe();
            }
        }

        /// <summary>Toggles the bot's close-range aim fix.</summary>
        public void ToggleAimFix()
        {
            _aimFix = !_aimFix;
            // The toggle is written into every copy, so later skill changes keep the same setting.
            ApplySkill();
        }

        /// <summary>Gives the bot one of the wall's weapons and starts a duel with it.</summary>
        public void SelectWeapon(int index)
        {
            // An out-of-range index leaves the weapon unchanged.
            if (index < 0 || index >= _weapons.Length)
            {
                return;
            }
            _weapon = index;
            ApplyWeapon();
            // Restart only starts a duel when the player is inside and alive; otherwise the bot
            // just keeps the new weapon for the next duel.
            Restart();
        }
        /// <summary>Moves on to the next of the built-in skills.</summary>
        public void NextSkill()
        {
            // Wraps to the first skill; for example, with three profiles, index 2 moves to 0.
            _skill = (_skill + 1) % _copies.Length;
            ApplySkill();
            Restart();
        }

        /// <summary>Throws away the current duel and starts another one.</summary>
        public void Restart()
        {
            // A dead player gets a new duel from OnPlayerRespawned instead.
            if (_inside && _player.IsAlive)
            {
                StartDuel();
            }
        }

        /// <summary>
        /// The test is strict and halfSize.y is the z extent: with centre x 0 and half size 12, x =
        /// 11.9 is inside and x = 12 is outside.
        /// </summary>
        private bool InPen(Vector3 position)
        {
            return
                Mathf.Abs(position.x - _center.x) < _halfSize.x &&
                Mathf.Abs(position.z - _center.z) < _halfSize.y;
        }

        private void ApplySkill()
        {
            if (_copies.Length == 0)
            {
                return;
            }
            // With the fix on, each copy takes its profile's tracking interval, unfocused error
            // and focus time; with it off, interval and focus time are zero and the unfocused
            // error equals the profile's plain aim error.
            for (int i = 0; i < _copies.Length; i++)
            {
                // Off restores the aim from before the fix.
                _copies[i].TrackingInterval = _aimFix ? _profiles[i].TrackingInterval : 0f;
                _copies[i].UnfocusedError = _aimFix ? _profiles[i].UnfocusedError : _profiles[i].AimError;
                _copies[i].FocusTime = _aimFix ? _profiles[i].FocusTime : 0f;
                // No building, whatever the profile says.
                _copies[i].BuildChance = 0f;
            }
            // Only the current skill's copy goes to the bot, and its name labels the bot's
            // character.
            _bot.Configure(_copies[_skill]);
            _bot.Character.DisplayName = "Duel bot (" + _copies[_skill].SkillName + ")";
        }

        private void ApplyWeapon()
        {
            if (_weapons.Length == 0)
            {
                return;
            }
            // The bot's inventory is reconfigured from scratch with one item of the selected
            // weapon and rarity.
            CharacterInventory inventory = _bot.GetComponent<CharacterInventory>();
            int[] ammo = new int[AmmoRules.TypeCount];
            for (int i = 0; i < ammo.Length; i++)
            {
                // Every ammo type gets the same count.
                ammo[i] = 999;
            }
            inventory.Configure(new[] { new CharacterInventory.StartingItem { Item = _weapons[_weapon], Rarity = _rarity, Count = 1 } }, ammo, 0, false);
            inventory.Restock();
        }

        private void StartDuel()
        {
            SimCharacter bot = _bot.Character;
            Vector3 forward = Quaternion.Euler(0f, _player.Current.Yaw, 0f) * Vector3.forward;
            // The forward vector comes from the player's yaw alone; at yaw 90 it is +x, so with
            // distance 7 the bot lands 7 m along x. The result is then clamped 1.5 m inside the
            // pen: with centre 0 and half size 12, x stays in -10.5..10.5, so 14 becomes 10.5.
            Vector3 position = _player.Position + forward * _distance;

            // Keep the bot where it will not be walking into a wall: clamp it inside the
            // shooting floor.
            position.x = Mathf.Clamp(position.x, _center.x - _halfSize.x + 1.5f, _center.x + _halfSize.x - 1.5f);
            position.z = Mathf.Clamp(position.z, _center.z - _halfSize.y + 1.5f, _center.z + _halfSize.y - 1.5f);
            position.y = _center.y;

            Vector3 toPlayer = _player.Position - position;
            // Atan2(x, z) gives the yaw that faces the player; a player 7 m straight down -z gives
            // 180°.
            float yaw = Mathf.Atan2(toPlayer.x, toPlayer.z) * Mathf.Rad2Deg;
            Respawn(bot, position, yaw);
            // Called after the move so the bot begins the duel from its new position.
            _bot.Forget();

            if (_player.IsAlive)
            {
                // A past duel may have drained the shields; every duel starts whole.
                Vitals vitals = _player.Vitals;
                _player.Vitals = Vitals.Create(vitals.MaxHealth, vitals.MaxShield, vitals.MaxShield);
                // Only a living player is reset and armed; a dead one is handled after respawning.
                GivePlayerTheWeapon();
            }

            _startTick = _match.Clock.Tick;
            _firstHitTick = -1L;
            // Clearing the pending tick keeps OnTick from starting a second duel on top of this
            // one.
            _nextDuelTick = -1L;
            _shots = 0;
            _hits = 0;
            _damage = 0;
        }

        // The test is about the weapon itself, so the player only ever has the one.
        private void GivePlayerTheWeapon()
        {
            // Ammo is filled to the cap for the weapon's own ammo type, and slot 0 is selected,
            // which is where the weapon goes after Clear.
            Inventory inventory = _playerInventory.Inventory;
            WeaponDefinition weapon = _weapons[_weapon];
            inventory.Clear();
            inventory.Add(new ItemStack(weapon, _rarity), false, out _);
            inventory.AddAmmo(weapon.Ammo, AmmoRules.Cap(weapon.Ammo));
            inventory.Select(0);
        }

        private void KeepPlayerLoadout()
        {
            Inventory inventory = _playerInventory.Inventory;
            for (int i = 0; i < _keptSlots.Length; i++)
            {
                // Stores each slot's stack as it is, one entry per slot index.
                _keptSlots[i] = inventory[i];
            }
            for (int i = 0; i < _keptAmmo.Length; i++)
            {
                // Ammo is read by casting each index to AmmoType, so the array follows that enum's
                // order.
                _keptAmmo[i] = inventory.Ammo((AmmoType)i);
            }
            _keptMaterial = inventory.Material;
            _keptSelected = inventory.Selected;
        }

        private void GivePlayerLoadoutBack()
        {
            Inventory inventory = _playerInventory.Inventory;
            // Clearing first stops the saved ammo and material being added on top of what the duel
            // left.
            inventory.Clear();
            for (int i = 0; i < _keptSlots.Length; i++)
            {
                inventory.Set(i, _keptSlots[i]);
            }
            for (int i = 0; i < _keptAmmo.Length; i++)
            {
                inventory.AddAmmo((AmmoType)i, _keptAmmo[i]);
            }
            inventory.AddMaterial(_keptMaterial);
            inventory.Select(_keptSelected);
        }

        private void Park()
        {
            // Disabling the brain and cancelling any pending duel keeps the bot idle while it
            // waits.
            _bot.enabled = false;
            _nextDuelTick = -1L;
            Respawn(_bot.Character, _parking, 0f);
        }

        private void Respawn(SimCharacter character, Vector3 position, float yaw)
        {
            // Moved first, so a dead character respawns at the new spot.
            character.Teleport(position, yaw);
            if (character.IsAlive)
            {
                // A living character just has its vitals reset to its spawn values; a dead one
                // goes through the match's respawn.
                character.Vitals = character.SpawnVitals;
                return;
            }
            _match.Respawn(character.EntityId, character.SpawnVitals);
        }

        private void OnShot(ShotEvent shot)
        {
            // Only the bot's shots during a duel count; a shot is a hit only when it struck a
            // character and that character is the player.
            if (!_inside || shot.ShooterId != _bot.Character.EntityId)
            {
                return;
            }
            _shots++;
            if (shot.Hit == ShotHit.Character && shot.TargetId == _player.EntityId)
            {
                _hits++;
            }
        }

        private void OnDamage(DamageEvent damage)
        {
            if (!_inside || damage.InstigatorId != _bot.Character.EntityId || damage.TargetId != _player.EntityId)
            {
                return;
            }
            // Only the first hit sets the tick; later damage only adds to the total.
            if (_firstHitTick < 0L)
            {
                _firstHitTick = _match.Clock.Tick;
            }
            _damage += damage.Total;
        }

        private void OnPlayerEliminated(SimCharacter character, EliminationEvent elimination)
        {
            if (!_inside)
            {
                return;
            }
            // If the bot never dealt damage the time is 0; for example, first hit at tick 100,
            // elimination at tick 160 and a tick delta of 1/30 s gives 2.0 s.
            float time = _firstHitTick < 0L ? 0f : (_match.Clock.Tick - _firstHitTick) * _match.Clock.TickDelta;
            Record("<color=#ff8080>bot won</color>  killed you " + time.ToString("0.0") + " s after its first hit");
            // Keeps Update treating the player as inside, so the duel does not end while the
            // player is down.
            _playerLost = true;
        }

        private void OnPlayerRespawned(SimCharacter character)
        {
            // Respawns unrelated to a duel in the pen are left alone.
            if (!_playerLost)
            {
                return;
            }
            _playerLost = false;
            // The loser goes back to the fixed start point before the next duel places the bot in
            // front of them.
            _player.Teleport(_playerStart, _playerStartYaw);
            if (_inside)
            {
                StartDuel();
            }
        }

        private void OnBotEliminated(SimCharacter bot, EliminationEvent elimination)
        {
            if (!_inside)
            {
                return;
            }
            // Measured from the duel's start tick, not from any hit.
            float time = (_match.Clock.Tick - _startTick) * _match.Clock.TickDelta;
            Record("<color=#80ff80>you won</color>  in " + time.ToString("0.0") + " s");
            // The delay is turned into ticks: 2 s at a tick rate of 30 is 60 ticks after the
            // current one.
            _nextDuelTick = _match.Clock.Tick + Mathf.RoundToInt(_nextDuelDelay * _match.Clock.TickRate);
        }

        private void OnTick(long tick)
        {
            // Fires once, since StartDuel resets _nextDuelTick to -1; a dead or absent player
            // keeps the duel pending.
            if (_nextDuelTick < 0L || tick < _nextDuelTick || !_inside || !_player.IsAlive)
            {
                return;
            }
            StartDuel();
        }

        private void Record(string outcome)
        {
            // Uses the counters before StartDuel resets them, so each line describes the duel that
            // just ended.
            _results.Insert(0, Setup() + ": " + outcome + ", " + HitsText() + ", you took " + _damage);
            if (_results.Count > ResultsShown)
            {
                // Drops the oldest line, which sits at the end.
                _results.RemoveAt(_results.Count - 1);
            }
        }

        private string Setup()
        {
            return _copies[_skill].SkillName + " " + _weapons[_weapon].DisplayName + ", aim fix " + (_aimFix ? "on" : "off");
        }

        private string HitsText()
        {
            // The guard skips the ratio when the bot never fired; otherwise 3 hits of 4 shots
            // prints as 3/4 with the ratio as a whole percentage.
            return _shots > 0
                ? "bot hit " + _hits + "/" + _shots + " (" + ((float)_hits / _shots).ToString("P0") + ")"
                : "bot did not fire";
        }

        private string Describe()
        {
            // Rebuilt every frame while the player is inside, so the counters shown are always
            // current.
            StringBuilder text = new StringBuilder();
            text.AppendLine("<b>BOT DUEL</b>");
            text.AppendLine("[7]  close-range aim fix: <b>" + (_aimFix
                ? "ON (looks every " + _copies[_skill].TrackingInterval.ToString("0.00") + " s, aim " + _copies[_skill].UnfocusedError.ToString("0.#") + "° off after a fast swing, focused to " + _copies[_skill].AimError.ToString("0.#") + "° in " + _copies[_skill].FocusTime.ToString("0.#") + " s)"
                : "OFF (aim before the fix)") + "</b>");
            text.AppendLine("[9]  bot skill: <b>" + _copies[_skill].SkillName + "</b>");
            text.AppendLine("Weapon (buttons on the wall outside): <b>" + _weapons[_weapon].DisplayName + "</b>");
            text.AppendLine("[0]  restart the duel");
            text.AppendLine();
            text.AppendLine("This duel: " + HitsText() + ", you took " + _damage);
            if (_results.Count > 0)
            {
                text.AppendLine();
                text.AppendLine("Last duels:");
                foreach (string line in _results)
                {
                    text.AppendLine(line);
                }
            }
            return text.ToString();
        }
    }
}
