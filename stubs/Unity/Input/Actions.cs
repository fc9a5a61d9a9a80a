// Stand-in for Unity: input actions read from .inputactions JSON, bound to device controls by path, with binding overrides.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string name { get; set; }
        public string overridePath { get; set; }
        public string path { get; set; }
        public string effectivePath => overridePath ?? path;
    }

    public struct ReadOnlyArray<TValue> : IEnumerable<TValue>
    {
        private readonly TValue[] _array;

        internal ReadOnlyArray(TValue[] array) => _array = array;

        public int Count => _array.Length;
        public TValue this[int index] => _array[index];
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)_array).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InputAction
    {
        internal string _name;
        internal InputActionMap _map;
        internal readonly List<InputBinding> _bindings = new List<InputBinding>();

        public InputActionMap actionMap => _map;
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_bindings.ToArray());

        public bool IsPressed() => AnyButton(b => b.isPressed);
        public bool WasPressedThisFrame() => AnyButton(b => b.wasPressedThisFrame);

        // The strongest binding wins; a composite adds its up/down/left/right parts; a button reads (1, 0) in a Vector2.
        public TValue ReadValue<TValue>() where TValue : struct
        {
            var value = Vector2.zero;
            for (int i = 0; _map.enabled && i < _bindings.Count; i++)
            {
                var v = Value(_bindings[i]);
                if (_bindings[i].isComposite)
                    for (; i + 1 < _bindings.Count && _bindings[i + 1].isPartOfComposite; i++)
                        v += Direction(_bindings[i + 1].name) * Value(_bindings[i + 1]).x;
                if (v.sqrMagnitude > value.sqrMagnitude) value = v;
            }
            return typeof(TValue) == typeof(float) ? (TValue)(object)value.x : (TValue)(object)value;
        }

        private bool AnyButton(Func<ButtonControl, bool> test)
        {
            if (!_map.enabled) return false;
            foreach (var binding in _bindings)
                if (InputControl.Resolve(binding.effectivePath) is ButtonControl button && test(button)) return true;
            return false;
        }

        private static Vector2 Value(InputBinding binding) => InputControl.Resolve(binding.effectivePath) switch
        {
            ButtonControl button => new Vector2(button.ReadValue(), 0f),
            Vector2Control vector => vector.ReadValue(),
            _ => Vector2.zero,
        };

        private static Vector2 Direction(string part) => part?.ToLowerInvariant() switch
        {
            "up" => Vector2.up,
            "down" => Vector2.down,
            "left" => Vector2.left,
            "right" => Vector2.right,
            _ => Vector2.zero,
        };

        internal void SetOverride(int index, string path)
        {
            var binding = _bindings[index];
            binding.overridePath = path;
            _bindings[index] = binding;
        }
    }

    public class InputActionMap
    {
        internal string _name;
        internal readonly List<InputAction> _actions = new List<InputAction>();

        public bool enabled { get; private set; }
        public void Enable() => enabled = true;
        public void Disable() => enabled = false;

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Matches names only, ignoring case; an id string, which Unity also accepts, never
            // matches here.
            foreach (var action in _actions)
                if (string.Equals(action._name, actionNameOrId, StringComparison.OrdinalIgnoreCase)) return action;
            if (throwIfNotFound) throw new ArgumentException($"No action named '{actionNameOrId}' in map '{_name}'", nameof(actionNameOrId));
            return null;
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> _maps = new List<InputActionMap>();

        // Reads maps → actions (name) and bindings (path, action, name, isComposite, isPartOfComposite); other keys are ignored.
        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            foreach (var m in JsonNode.Parse(json)["maps"]?.AsArray() ?? new JsonArray())
            {
                var map = new InputActionMap { _name = (string)m["name"] };
                asset._maps.Add(map);
                foreach (var a in m["actions"]?.AsArray() ?? new JsonArray())
                    map._actions.Add(new InputAction { _name = (string)a["name"], _map = map });
                foreach (var b in m["bindings"]?.AsArray() ?? new JsonArray())
                    map.FindAction((string)b["action"])?._bindings.Add(new InputBinding
                    {
                        path = (string)b["path"],
                        name = (string)b["name"],
                        isComposite = (bool?)b["isComposite"] == true,
                        isPartOfComposite = (bool?)b["isPartOfComposite"] == true,
                    });
            }
            return asset;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            // Likewise matches names only; an id never matches.
            foreach (var map in _maps)
                if (string.Equals(map._name, nameOrId, StringComparison.OrdinalIgnoreCase)) return map;
            if (throwIfNotFound) throw new ArgumentException($"No action map named '{nameOrId}'", nameof(nameOrId));
            return null;
        }

        // "Map/Action", or an action name searched in every map.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            int slash = actionNameOrId.IndexOf('/');
            foreach (var map in _maps)
                if (slash < 0 || string.Equals(map._name, actionNameOrId.Substring(0, slash), StringComparison.OrdinalIgnoreCase))
                    if (map.FindAction(actionNameOrId.Substring(slash + 1)) is { } action) return action;
            if (throwIfNotFound) throw new ArgumentException($"No action named '{actionNameOrId}'", nameof(actionNameOrId));
            return null;
        }

        // {"bindings":[{"action":"Player/Jump","index":0,"path":"<Keyboard>/k"}]}; an empty path unbinds.
        public string SaveBindingOverridesAsJson()
        {
            // Overrides are keyed by binding index, not by the binding id that Unity writes, so
            // this JSON does not round-trip with Unity's.
            var list = new JsonArray();
            foreach (var map in _maps)
                foreach (var action in map._actions)
                    for (int i = 0; i < action._bindings.Count; i++)
                        if (action._bindings[i].overridePath != null)
                            list.Add(new JsonObject { ["action"] = map._name + "/" + action._name, ["index"] = i, ["path"] = action._bindings[i].overridePath });
            return new JsonObject { ["bindings"] = list }.ToJsonString();
        }

        public void LoadBindingOverridesFromJson(string json, bool removeExisting = true)
        {
            if (removeExisting) RemoveAllBindingOverrides();
            foreach (var entry in JsonNode.Parse(json)["bindings"].AsArray())
            {
                var action = FindAction((string)entry["action"]);
                int index = (int)entry["index"];
                if (action != null && index < action._bindings.Count) action.SetOverride(index, (string)entry["path"]);
            }
        }

        public void RemoveAllBindingOverrides()
        {
            foreach (var map in _maps)
                foreach (var action in map._actions)
                    for (int i = 0; i < action._bindings.Count; i++) action.SetOverride(i, null);
        }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions { None = 0, OmitDevice = 2, UseShortNames = 4 }

        // "<Keyboard>/leftAlt" reads "Left Alt [Keyboard]"; short mouse buttons read "LMB", "RMB", "MMB".
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            int slash = path.IndexOf('/');
            string name = path.Substring(slash + 1);
            string text;
            if ((options & HumanReadableStringOptions.UseShortNames) != 0 && name is "leftButton" or "rightButton" or "middleButton")
                text = char.ToUpperInvariant(name[0]) + "MB";
            else
            {
                text = char.ToUpperInvariant(name[0]).ToString();
                for (int i = 1; i < name.Length; i++)
                    text += (char.IsUpper(name[i]) ? " " : "") + name[i];
            }
            return slash < 0 || (options & HumanReadableStringOptions.OmitDevice) != 0 ? text : text + " [" + path.Substring(0, slash).Trim('<', '>') + "]";
        }
    }
}
