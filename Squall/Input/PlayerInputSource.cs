using System;
using Squall.Characters;
using Squall.Core;
using Squall.Simulation;
using Squall.Weapons;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Squall.Input
{
    /// <summary>The local player's command source: the "Player" actions, the mouse look and the HUD keys.</summary>
    public sealed class PlayerInputSource : MonoBehaviour, ICommandSource
    {
        // Edges latched for the next tick; the first seven are also sent as held.
        private static readonly CommandButtons[] s_buttons =
        {
            CommandButtons.Jump, CommandButtons.Crouch, CommandButtons.Sprint, CommandButtons.Fire,
            CommandButtons.Aim, CommandButtons.Reload, CommandButtons.Interact,
            CommandButtons.BuildMode, CommandButtons.BuildRotate
        };
        private const int HeldButtons = 7;

        // Index + 1 is the command's SelectSlot; the pickaxe comes last, as 6.
        private static readonly string[] s_slots = { "Slot1", "Slot2", "Slot3", "Slot4", "Slot5", "Pickaxe" };
        // Index + 1 is the command's SelectPiece (BuildPieceKind).
        private static readonly string[] s_pieces = { "BuildWall", "BuildFloor", "BuildRamp" };

        [SerializeField] private InputActionAsset _actions;
        [SerializeField] private PlayerCameraSettings _settings;

        private InputActionMap _map;
        private InputAction _move, _look, _cycle, _freeLook, _swapShoulder, _pause, _mapKey, _inventory, _ping;
        private InputAction[] _buttons, _slots, _pieces;
        private CharacterWeapons _weapons;
        private PlayerCameraRig _rig;
        private bool _paused;

        private Vector2 _moveValue, _holdMove;
        private CommandButtons _held, _pressed, _holdButtons;
        private int _slot, _cycleSteps, _piece, _swapA, _swapB, _drop;
        private Vector3 _aimOrigin;
        private bool _hasAimOrigin;
        private double _viewTick;

        public SimCharacter Character { get; private set; }
        public InputActionAsset Actions => _actions;
        public float Yaw { get; private set; }
        public float Pitch { get; private set; }
        public Vector2 FreeLookOffset { get; private set; }
        /// <summary>While true the UI owns the mouse: no look, no Fire or Aim, no slot wheel.</summary>
        public bool LookBlocked { get; set; }
        /// <summary>While true the spectator owns the view: the own body gets empty commands.</summary>
        public bool Spectating { get; set; }

        /// <summary>While true only the pause key is heard; frees the cursor, relocks it unless LookBlocked.</summary>
        public bool Paused
        {
            get => _paused;
            set
            {
                _paused = value;
                if (value || !LookBlocked)
                {
                    Cursor.lockState = value ? CursorLockMode.None : CursorLockMode.Locked;
                    Cursor.visible = value;
                }
            }
        }

        public event Action PauseRequested;
        public event Action InventoryRequested;
        public event Action MapRequested;
        public event Action PingRequested;

        /// <summary>Adds the buttons to the next command's presses, once.</summary>
        public void SimulatePress(CommandButtons buttons) => _pressed |= buttons;

        /// <summary>The next command swaps these 1-based slots.</summary>
        public void SimulateSwap(int fromSlot, int toSlot)
        {
            _swapA = fromSlot;
            _swapB = toSlot;
        }

        /// <summary>The next command drops this 1-based slot.</summary>
        public void SimulateDrop(int slot) => _drop = slot;

        /// <summary>The next command selects this slot, as its key does (6 the pickaxe).</summary>
        public void SimulateSelect(int slot) => _slot = slot;

        /// <summary>Adds this stick and these held buttons to every command until changed (the autopilot).</summary>
        public void SimulateHold(Vector2 move, CommandButtons held)
        {
            _holdMove = move;
            _holdButtons = held;
        }

        /// <summary>Turns the view at once, as after a spawn or teleport.</summary>
        public void SetLook(float yaw, float pitch)
        {
            Yaw = MathUtil.WrapAngle(yaw);
            Pitch = Mathf.Clamp(pitch, _settings.MinPitch, _settings.MaxPitch);
            FreeLookOffset = Vector2.zero;
        }

        private void Awake()
        {
            Character = GetComponent<SimCharacter>();
            _weapons = GetComponent<CharacterWeapons>();
            if (_settings == null) _settings = ScriptableObject.CreateInstance<PlayerCameraSettings>();
            Yaw = MathUtil.WrapAngle(transform.eulerAngles.y);

            // The asset the bindings already use keeps rebinds shared with the settings screen;
            // without one every read is idle.
            if (ControlBindings.Current != null) _actions = ControlBindings.Current;
            else ControlBindings.Use(_actions);
            _map = _actions != null ? _actions.FindActionMap("Player") : null;
            _move = Find("Move");
            _look = Find("Look");
            _cycle = Find("Cycle");
            _freeLook = Find("FreeLook");
            _swapShoulder = Find("SwapShoulder");
            _pause = Find("Pause");
            _mapKey = Find("Map");
            _inventory = Find("Inventory");
            _ping = Find("Ping");
            _buttons = Array.ConvertAll(s_buttons, button => Find(button.ToString()));
            _slots = Array.ConvertAll(s_slots, Find);
            _pieces = Array.ConvertAll(s_pieces, Find);
        }

        private InputAction Find(string action) => _map != null ? _map.FindAction(action) : null;

        private void OnEnable()
        {
            Character.CommandSource = this;
            _map?.Enable();
        }

        private void OnDisable()
        {
            // Another source that took the character over keeps it.
            if (Character != null && Character.CommandSource == this)
                Character.CommandSource = null;
            _map?.Disable();
        }

        private void Update()
        {
            if (WasPressed(_pause)) PauseRequested?.Invoke();
            if (Paused) return;
            if (WasPressed(_mapKey)) MapRequested?.Invoke();
            if (WasPressed(_inventory)) InventoryRequested?.Invoke();
            if (WasPressed(_ping)) PingRequested?.Invoke();

            if (_rig == null)
            {
                Camera camera = Camera.main;
                _rig = camera != null ? camera.GetComponent<PlayerCameraRig>() : null;
            }
            if (_rig != null && WasPressed(_swapShoulder)) _rig.SwapShoulder();
            Look();

            // The aim origin and view tick the player saw go with the commands this frame feeds.
            _hasAimOrigin = _rig != null;
            if (_hasAimOrigin) _aimOrigin = _rig.AimRayOrigin;
            var match = Character.Match;
            if (match != null && match.Clock != null) _viewTick = match.Clock.ViewTick;

            if (Spectating || !Character.IsAlive)
            {
                Idle();
                return;
            }

            _moveValue = _move != null ? _move.ReadValue<Vector2>() : Vector2.zero;
            _held = CommandButtons.None;
            for (int i = 0; i < _buttons.Length; i++)
            {
                if (WasPressed(_buttons[i])) _pressed |= s_buttons[i];
                if (i < HeldButtons && _buttons[i] != null && _buttons[i].IsPressed()) _held |= s_buttons[i];
            }
            for (int i = 0; i < _slots.Length; i++)
                if (WasPressed(_slots[i])) _slot = i + 1;
            for (int i = 0; i < _pieces.Length; i++)
                if (WasPressed(_pieces[i])) _piece = i + 1;

            // A click meant for a menu must not shoot, and the wheel zooms the map instead.
            if (LookBlocked)
            {
                _held &= ~(CommandButtons.Fire | CommandButtons.Aim);
                _pressed &= ~(CommandButtons.Fire | CommandButtons.Aim);
            }
            else if (_cycle != null)
            {
                // Wheel down steps to the next slot.
                _cycleSteps -= Math.Sign(_cycle.ReadValue<Vector2>().y);
            }
        }

        // Mouse delta in degrees, slower while aiming and through a scope; held free look turns only the view.
        private void Look()
        {
            bool free = _freeLook != null && _freeLook.IsPressed();
            if (!free) FreeLookOffset = Vector2.zero;
            if (LookBlocked || _look == null) return;

            Vector2 delta = _look.ReadValue<Vector2>() * (_settings.Sensitivity * UserSettings.Sensitivity);
            if (UserSettings.InvertY || _settings.InvertY) delta.y = -delta.y;
            if (_weapons != null && _weapons.Aiming) delta *= _settings.AimSensitivityMultiplier;
            if (_rig != null && _rig.Scoped)
            {
                float zoom = _weapons != null && _weapons.Weapon != null ? _weapons.Weapon.Definition.AimZoom : 1f;
                delta *= PlayerCameraRig.ScopeSensitivity(_rig.BaseFieldOfView, zoom) * _settings.ScopeSensitivityMultiplier;
            }

            if (free)
            {
                FreeLookOffset += delta;
                return;
            }
            Yaw = MathUtil.WrapAngle(Yaw + delta.x);
            Pitch = Mathf.Clamp(Pitch + delta.y, _settings.MinPitch, _settings.MaxPitch);
        }

        private static bool WasPressed(InputAction action) => action != null && action.WasPressedThisFrame();

        // Nothing held, nothing latched.
        private void Idle()
        {
            _moveValue = _holdMove = Vector2.zero;
            _held = _pressed = _holdButtons = CommandButtons.None;
            _slot = _cycleSteps = _piece = _swapA = _swapB = _drop = 0;
        }

        public void FillCommand(long tick, ref CharacterCommand command)
        {
            if (Paused || Spectating) Idle();
            command.Move = _moveValue + _holdMove;
            command.Held = _held | _holdButtons;
            command.Pressed = _pressed;
            command.LookYaw = Yaw;
            command.LookPitch = Pitch;
            command.AimOrigin = _aimOrigin;
            command.HasAimOrigin = _hasAimOrigin;
            command.ViewTick = _viewTick;
            command.SelectSlot = _slot;
            command.CycleSlot = _cycleSteps;
            command.SelectPiece = _piece;
            command.SwapSlotA = _swapA;
            command.SwapSlotB = _swapB;
            command.DropSlot = _drop;
            command.InteractTarget = 0;

            // Edges go out once; the held state stays until the next Update.
            _pressed = CommandButtons.None;
            _slot = _cycleSteps = _piece = _swapA = _swapB = _drop = 0;
        }
    }
}
