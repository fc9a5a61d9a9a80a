// Stand-in for Unity: input devices (one keyboard, one mouse) whose state tests set; "this frame" is what changed since the previous frame began.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.StandIn;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal InputDevice _device;
        internal string _name;

        internal string Path => "<" + _device.GetType().Name + ">/" + _name;

        // "<Keyboard>", "<Pointer>/press", "<Keyboard>/space": layout (or a base layout), then the control name.
        internal bool Matches(string pattern)
        {
            int slash = pattern.IndexOf('/');
            return _device.Is(slash < 0 ? pattern : pattern.Substring(0, slash))
                && (slash < 0 || string.Equals(pattern.Substring(slash + 1), _name, StringComparison.OrdinalIgnoreCase));
        }

        internal static InputControl Resolve(string path)
        {
            int slash = path == null ? -1 : path.IndexOf('/');
            if (slash < 0) return null;
            foreach (var device in InputState.Devices)
                if (device.Is(path.Substring(0, slash)) && device._controls.TryGetValue(path.Substring(slash + 1), out var control))
                    return control;
            return null;
        }
    }

    public abstract class InputDevice : InputControl
    {
        internal readonly Dictionary<string, InputControl> _controls = new Dictionary<string, InputControl>(StringComparer.OrdinalIgnoreCase);

        internal T Add<T>(string name, T control) where T : InputControl
        {
            control._device = this;
            control._name = name;
            _controls[name] = control;
            return control;
        }

        internal bool Is(string layout)
        {
            layout = layout.Trim('<', '>');
            for (var type = GetType(); type != typeof(InputDevice); type = type.BaseType)
                if (string.Equals(type.Name, layout, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    /// <summary>
    /// Space is 0 here and there is no None member, while Unity's Key starts at None = 0, puts
    /// Digit1 before Digit0 and lists many more keys, so numeric Key values do not match Unity's.
    /// </summary>
    public enum Key
    {
        Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard : InputDevice
    {
        private readonly KeyControl[] _keys = new KeyControl[Enum.GetValues<Key>().Length];

        private Keyboard()
        {
            foreach (Key key in Enum.GetValues<Key>())
            {
                string name = key >= Key.Digit0 && key <= Key.Digit9 ? (key - Key.Digit0).ToString()
                    : char.ToLowerInvariant(key.ToString()[0]) + key.ToString().Substring(1);
                _keys[(int)key] = Add(name, new KeyControl());
            }
        }

        /// <summary>
        /// Here current is always this one instance, built at startup; in Unity it can be null when
        /// no keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => _keys[(int)key];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl f1Key => this[Key.F1];
    }

    public class Pointer : InputDevice
    {
        internal Pointer()
        {
            delta = Add("delta", new Vector2Control(true));
            position = Add("position", new Vector2Control(false));
        }

        public Vector2Control delta { get; }
        public Vector2Control position { get; }
    }

    public class Mouse : Pointer
    {
        private Mouse()
        {
            leftButton = Add("leftButton", new ButtonControl());
            rightButton = Add("rightButton", new ButtonControl());
            middleButton = Add("middleButton", new ButtonControl());
            backButton = Add("backButton", new ButtonControl());
            forwardButton = Add("forwardButton", new ButtonControl());
            scroll = Add("scroll", new Vector2Control(true));
        }

        /// <summary>
        /// Here current is always this one instance, built at startup; in Unity it can be null when
        /// no mouse is present.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }
        public ButtonControl backButton { get; }
        public ButtonControl forwardButton { get; }
        public Vector2Control scroll { get; }
    }

    // The frame count input sees: a change stamped Frame + 1 belongs to the next frame.
    internal static class InputState
    {
        internal static int Frame;
        internal static readonly InputDevice[] Devices = { Keyboard.current, Mouse.current };

        static InputState()
        {
            PlayerLoop.FrameStarted += () => Frame++;
        }

        // For PlayerLoop.Reset: every button up, every delta zero, no edge pending, no rebind listening.
        internal static void Reset()
        {
            Frame += 2;
            foreach (var device in Devices)
                foreach (var control in device._controls.Values)
                    if (control is ButtonControl button) button.Release();
                    else ((Vector2Control)control).Set(Vector2.zero);
            InputActionRebindingExtensions.RebindingOperation.s_listening = null;
        }
    }
}
