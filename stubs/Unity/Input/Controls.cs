// Stand-in for Unity: input controls. Press()/Release() and Vector2Control.Set() are stand-in only, for tests.
namespace UnityEngine.InputSystem.Controls
{
    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class ButtonControl : InputControl<float>
    {
        private bool _pressed;
        private int _pressFrame = -1;

        public bool isPressed => _pressed;
        public bool wasPressedThisFrame => _pressFrame == InputState.Frame;
        public override float ReadValue() => _pressed ? 1f : 0f;

        // Seen as pressed this frame by the next frame; a press that finishes a rebind is taken by it.
        public void Press()
        {
            if (_pressed) return;
            _pressed = true;
            if (!InputActionRebindingExtensions.RebindingOperation.Take(this)) _pressFrame = InputState.Frame + 1;
        }

        public void Release() => _pressed = false;
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        private readonly bool _resets;
        private Vector2 _value;
        private int _frame = -1;

        internal Vector2Control(bool resets) => _resets = resets;

        // A delta or scroll set now is read during the next frame only; a position stays.
        public override Vector2 ReadValue() => _resets && _frame != InputState.Frame ? Vector2.zero : _value;

        public void Set(Vector2 value)
        {
            _value = value;
            _frame = InputState.Frame + 1;
        }
    }
}
