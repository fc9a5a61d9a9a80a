using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using Squall.Weapons;
using Squall.Weapons.Presentation;
using UnityEngine;

namespace Squall.AI
{
    /// <summary>
    /// A character who fires his gun at a fixed point, on the game's own fixed ticks,
    /// while a listener stands inside a listening area. Fire comes in bursts and
    /// rests; several shooters sharing one area take turns (<see cref="Configure"/>),
    /// and fire is held while the listener is close to the line of fire.
    /// </summary>
    public sealed class GunfireTestShooter : MonoBehaviour, ICommandSource
    {
        [SerializeField] SimCharacter _character;
        [SerializeField] SimCharacter _listener;
        [SerializeField] Vector3 _target;
        [SerializeField] Bounds _listeningArea;
        [SerializeField, Min(0.1f)] float _burstLength = 1.5f;
        [SerializeField, Min(0.1f)] float _restLength = 1.5f;
        [SerializeField, Min(1), Tooltip("How many shooters take turns in the same listening area.")]
        int _turns = 1;
        [SerializeField, Min(0), Tooltip("This shooter's turn, counting from 0.")]
        int _turn;
        [SerializeField, Min(0), Tooltip("Hold fire while the listener is this close to the line of fire (m).")]
        float _clearance = 1.25f;

        CharacterWeapons _weapons;
        CharacterWeaponsView _view;
        CharacterInventory _inventory;
        double _nextShot;
        double _enteredAt = -1d;

        /// <summary>The box the listener has to be in for this shooter to fire.</summary>
        public Bounds ListeningArea => _listeningArea;

        public bool Listening => _listener != null && _listener.IsAlive && _character != null && _character.IsAlive &&
            _listeningArea.Contains(_listener.Position);

        public bool OnTurn { get; private set; }

        /// <summary>
        /// Whether the listener stands within the clearance of the flat line from
        /// the shooter towards the target (fire is then held).
        /// </summary>
        public bool ListenerInLineOfFire
        {
            get
            {
                if (_listener == null || _character == null)
                    return false;

                Vector3 from = _character.Position.Flat();
                Vector3 to = _target.Flat();
                Vector3 toward = (to - from).normalized;
                float along = Mathf.Max(0f, Vector3.Dot(_listener.Position.Flat() - from, toward));
                return Vector3.Distance(_listener.Position.Flat(), from + toward * along) < _clearance;
            }
        }

        public string WeaponName => _weapons != null && _weapons.Weapon != null ? _weapons.Weapon.Definition.DisplayName : name;

        /// <summary>Where shots leave from: the weapon view's muzzle if there is one, the character's weapon origin otherwise.</summary>
        public Vector3 MuzzlePosition => _view != null && _view.Muzzle != null ? _view.Muzzle.position : _character != null ? _character.WeaponOrigin : transform.position;

        public void Configure(SimCharacter character, SimCharacter listener, Vector3 target, Bounds listeningArea, int turn = 0, int turns = 1)
        {
            _character = character;
            _listener = listener;
            _target = target;
            _listeningArea = listeningArea;
            _turn = turn;
            // At least one turn, so the modulo of the turn cycle below never divides by zero.
            _turns = Mathf.Max(1, turns);
        }

        void OnEnable()
        {
            if (_character == null)
                _character = GetComponent<SimCharacter>();
            _weapons = _character.GetComponent<CharacterWeapons>();
            _view = _character.GetComponentInChildren<CharacterWeaponsView>();
            _inventory = _character.GetComponent<CharacterInventory>();
            _character.CommandSource = this;
        }

        void OnDisable()
        {
            if (_character != null && _character.CommandSource == (object)this)
                _character.CommandSource = null;
        }

        public void FillCommand(long tick, ref CharacterCommand command)
        {
            command.Move = Vector2.zero;
            command.Held = CommandButtons.Aim;
            command.Pressed = default;
            // Time comes from ticks so bursts line up with the simulation, not with the frame
            // rate.
            double now = tick * (double)_character.Match.Clock.TickDelta;

            Vector3 from = _character.EyePosition;
            Vector3 to = _target;
            WeaponState weapon = _weapons != null ? _weapons.Weapon : null;

            // A projectile drops on its way: aim above the target by the drop
            // over its flight time.
            if (weapon != null && weapon.Definition.Ballistics == Ballistics.Projectile && weapon.Definition.ProjectileSpeed > 0f)
            {
                float time = Vector3.Distance(from, to) / weapon.Definition.ProjectileSpeed;
                // Drop is half g t squared; at 100 m with 50 m/s and gravity 9.8 the aim rises 0.5
                // × 9.8 × 2 × 2 = 19.6 m.
                to += Vector3.up * (0.5f * weapon.Definition.ProjectileGravity * time * time);
            }

            Vector3 aim = to - from;
            command.LookYaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
            command.LookPitch = Mathf.Atan2(aim.y, aim.Flat().magnitude) * Mathf.Rad2Deg;

            OnTurn = false;
            if (!Listening)
            {
                // Leaving the area resets the cycle, so the next entry starts timing afresh.
                _enteredAt = -1d;
                return;
            }

            if (_enteredAt < 0d)
                _nextShot = _enteredAt = now + 0.5;

            if (weapon == null)
                return;

            // Keep the reserve topped up so the shooter never runs dry.
            if (weapon.Definition.UsesAmmo && _weapons.ReserveAmmo < weapon.Definition.MagazineSize * 2 && _inventory != null)
                _inventory.Inventory.AddAmmo(weapon.Definition.Ammo, AmmoRules.Cap(weapon.Definition.Ammo));

            // An empty magazine is reloaded before the burst timing, so no turn is spent pressing
            // an empty trigger.
            if (weapon.Magazine <= 0 && !weapon.Reloading)
            {
                command.Pressed |= CommandButtons.Reload;
                return;
            }

            double duty = _burstLength + _restLength;
            double elapsed = now - _enteredAt;
            // The cycle lasts a full duty per shooter; each shooter fires in its own slot. With
            // 1.5 s bursts and rests and two turns, turn 1 fires from 3 s to 4.5 s of each 6 s.
            double phase = elapsed % (duty * _turns) - _turn * duty;
            if (elapsed < 0d || phase < 0d || phase >= _burstLength)
                return;

            OnTurn = true;
            // OnTurn stays true while fire is held, so the turn is not handed to another shooter.
            if (ListenerInLineOfFire)
                return;

            if (weapon.Definition.FireMode == FireMode.Automatic)
            {
                command.Held |= CommandButtons.Fire;
                return;
            }

            if (now >= _nextShot)
            {
                command.Held |= CommandButtons.Fire;
                // One shot per fire interval plus 50 ms, so each press counts as a separate tap;
                // fire rate is floored at 0.2 to avoid a huge wait.
                _nextShot = now + 1d / Mathf.Max(0.2f, weapon.Definition.FireRate) + 0.05;
            }
        }
    }
}
