// Stand-in for Unity: binding overrides and interactive rebinding, finished by the next button pressed that passes the filters.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path) => action.SetOverride(bindingIndex, path);
        public static void RemoveBindingOverride(this InputAction action, int bindingIndex) => action.SetOverride(bindingIndex, null);

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) =>
            new RebindingOperation(action, bindingIndex);

        public class RebindingOperation : IDisposable
        {
            internal static RebindingOperation s_listening;

            private readonly InputAction _action;
            private readonly int _index;
            private readonly List<string> _matching = new List<string>();
            private readonly List<string> _excluding = new List<string>();
            private string _cancel;
            private Action<RebindingOperation, string> _onApply;
            private Action<RebindingOperation> _onComplete;
            private Action<RebindingOperation> _onCancel;

            internal RebindingOperation(InputAction action, int index)
            {
                _action = action;
                _index = index;
            }

            // Only buttons are pressed in the stand-in, so every candidate is a button already.
            public RebindingOperation WithExpectedControlType(string layoutName) => this;

            // Several calls: a control matching any of them passes.
            public RebindingOperation WithControlsHavingToMatchPath(string path)
            {
                _matching.Add(path);
                return this;
            }

            public RebindingOperation WithControlsExcluding(string path)
            {
                _excluding.Add(path);
                return this;
            }

            public RebindingOperation WithCancelingThrough(string binding)
            {
                _cancel = binding;
                return this;
            }

            // Replaces applying the override: the callback gets the picked path.
            public RebindingOperation OnApplyBinding(Action<RebindingOperation, string> callback)
            {
                _onApply = callback;
                return this;
            }

            public RebindingOperation OnComplete(Action<RebindingOperation> callback)
            {
                _onComplete = callback;
                return this;
            }

            public RebindingOperation OnCancel(Action<RebindingOperation> callback)
            {
                _onCancel = callback;
                return this;
            }

            public RebindingOperation Start()
            {
                s_listening = this;
                return this;
            }

            public void Cancel()
            {
                if (s_listening != this) return;
                s_listening = null;
                _onCancel?.Invoke(this);
            }

            public void Dispose()
            {
                if (s_listening == this) s_listening = null;
            }

            // Called on each button press; true when the listening operation took (finished or cancelled on) it.
            internal static bool Take(ButtonControl control)
            {
                var operation = s_listening;
                if (operation == null) return false;
                if (operation._cancel != null && control.Matches(operation._cancel))
                {
                    operation.Cancel();
                    return true;
                }
                if (operation._excluding.Exists(control.Matches)
                    || operation._matching.Count > 0 && !operation._matching.Exists(control.Matches)) return false;
                s_listening = null;
                if (operation._onApply != null) operation._onApply(operation, control.Path);
                else operation._action.ApplyBindingOverride(operation._index, control.Path);
                operation._onComplete?.Invoke(operation);
                // Both true returns, here and on cancel, stop Press from stamping
                // wasPressedThisFrame; in Unity, unless WithMatchingEventsBeingSuppressed is used,
                // the press still reaches the control as usual.
                return true;
            }
        }
    }
}
