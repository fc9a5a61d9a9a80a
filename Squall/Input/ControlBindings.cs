using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Squall.Input
{
    /// <summary>The player's bindable controls, saved on this machine as overrides.
    /// Actions are looked up by name, so UI, hints and prompts all read the asset's
    /// current binding.</summary>
    public static class ControlBindings
    {
        /// <summary>One thing the player can rebind. Composite parts are named, since a
        /// part's path is relative to its owning composite ("up", not "<Keyboard>/w").</summary>
        public readonly struct Entry
        {
            /// <summary>Why: settings lists and rows need a human name.</summary>
            public readonly string Label;
            /// <summary>Why: the row rebinds exactly this action.</summary>
            public readonly string Action;
            /// <summary>Why: picks out the composite part to change; null = whole action.</summary>
            public readonly string Part;
            /// <summary>Builds one row.</summary>
            public Entry(string label, string action, string part = null)
            {
                Label = label;
                Action = action;
                Part = part;
            }
        }

        /// <summary>Every rebindable control, in settings-list order.</summary>
        public static readonly Entry[] Entries =
        {
            new Entry("Move forward", "Move", "up"),
            new Entry("Move back", "Move", "down"),
            new Entry("Move left", "Move", "left"),
            new Entry("Move right", "Move", "right"),
            new Entry("Jump", "Jump"),
            new Entry("Crouch", "Crouch"),
            new Entry("Sprint", "Sprint"),
            new Entry("Fire", "Fire"),
            new Entry("Aim", "Aim"),
            new Entry("Reload", "Reload"),
            new Entry("Interact", "Interact"),
            new Entry("Free look", "FreeLook"),
            new Entry("Swap shoulder", "SwapShoulder"),
            new Entry("Pickaxe", "Pickaxe"),
            new Entry("Slot 1", "Slot1"),
            new Entry("Slot 2", "Slot2"),
            new Entry("Slot 3", "Slot3"),
            new Entry("Slot 4", "Slot4"),
            new Entry("Slot 5", "Slot5"),
            new Entry("Build mode", "BuildMode"),
            new Entry("Build wall", "BuildWall"),
            new Entry("Build floor", "BuildFloor"),
            new Entry("Build ramp", "BuildRamp"),
            new Entry("Rotate piece", "BuildRotate"),
            new Entry("Map", "Map"),
            new Entry("Inventory", "Inventory"),
            new Entry("Ping", "Ping"),
        };

        private const string Key = "squall.controls";

        /// <summary>Fires after a rebind finishes, after a save and after a reset.</summary>
        public static event Action Changed;

        public static InputActionAsset Current { get; private set; }

        /// <summary>True while a rebind is listening for the next press.</summary>
        public static bool Rebinding => s_rebinding != null;

        private static InputActionRebindingExtensions.RebindingOperation s_rebinding;

        /// <summary>Called once the project's input actions exist. Overrides saved by an
        /// earlier session apply now, so every control reads the player's own keys.</summary>
        public static void Use(InputActionAsset asset)
        {
            if (asset == null) return;
            Current = asset;
            // Overrides left from an earlier Use or asset would otherwise mix with the loaded
            // file, so the asset starts from shipped keys each time.
            asset.RemoveAllBindingOverrides();
            string json = PlayerPrefs.GetString(Key, string.Empty);
            // An empty or missing saved string means the player never rebound anything; shipped
            // keys stay as they are.
            if (!string.IsNullOrEmpty(json)) asset.LoadBindingOverridesFromJson(json);
            // Runs after loading so the clash check sees the saved overrides, not just shipped
            // paths.
            ResolveClashes(asset);
        }

        /// <summary>A saved file can bind a rebound control to a key that an unchanged
        /// control still holds by default. The unchanged control then takes the rebound
        /// control's shipped key, or no key when that one is in use too.</summary>
        private static void ResolveClashes(InputActionAsset asset)
        {
            foreach (var entry in Entries)
            {
                int index = BindingIndex(asset, entry, out InputAction action);
                if (index < 0) continue;
                var own = action.bindings[index];
                // Only controls still on their shipped key give way; a control the player set is
                // never moved here.
                if (own.overridePath != null) continue;
                string path = own.effectivePath;
                if (string.IsNullOrEmpty(path)) continue;
                foreach (var other in Entries)
                {
                    int otherIndex = BindingIndex(asset, other, out InputAction otherAction);
                    // The entry being checked is skipped so it never matches against itself.
                    if (otherIndex < 0 || (otherAction == action && otherIndex == index)) continue;
                    var binding = otherAction.bindings[otherIndex];
                    if (binding.overridePath == null) continue;
                    if (!string.Equals(binding.effectivePath, path,
                        StringComparison.OrdinalIgnoreCase)) continue;
                    // binding.path is the other control's shipped path, so the unchanged control
                    // takes over the key the rebound one gave up.
                    string revert = binding.path;
                    // An empty override leaves the control with no key rather than creating a
                    // second clash.
                    if (InUse(asset, revert)) revert = string.Empty;
                    action.ApplyBindingOverride(index, revert);
                    // One clash is enough to move this control off its key, so the scan stops.
                    break;
                }
            }
        }

        /// <summary>
        /// True when any listed control currently reads this path, compared without case.
        /// </summary>
        private static bool InUse(InputActionAsset asset, string path)
        {
            foreach (var entry in Entries)
            {
                int index = BindingIndex(asset, entry, out InputAction action);
                if (index < 0) continue;
                if (string.Equals(action.bindings[index].effectivePath, path,
                    StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>Where an entry's binding sits in its action, and the action.
        /// -1 when the project has no such binding.</summary>
        public static int BindingIndex(InputActionAsset asset, Entry entry, out InputAction action)
        {
            action = asset != null
                ? asset.FindActionMap("Player", true).FindAction(entry.Action)
                : null;
            if (action == null) return -1;
            var bindings = action.bindings;
            for (int i = 0; i < bindings.Count; i++)
            {
                var binding = bindings[i];
                // A whole-action entry takes the first plain binding, skipping composite heads and
                // parts; a part entry takes the first composite part with that name, compared
                // without case.
                bool match = entry.Part == null
                    ? !binding.isComposite && !binding.isPartOfComposite
                    : binding.isPartOfComposite && string.Equals(binding.name, entry.Part,
                        StringComparison.OrdinalIgnoreCase);
                if (match) return i;
            }
            return -1;
        }

        /// <summary>The control's current key, as it reads on screen. Falls back to
        /// the given string when nothing is bound, so a blank never reaches the UI.</summary>
        public static string Display(Entry entry, string fallback = "?")
        {
            int index = BindingIndex(Current, entry, out InputAction action);
            if (index < 0) return fallback;
            string text = InputControlPath.ToHumanReadableString(
                action.bindings[index].effectivePath,
                InputControlPath.HumanReadableStringOptions.OmitDevice |
                InputControlPath.HumanReadableStringOptions.UseShortNames);
            // Upper case so that "w" and "W" read alike in hints and rows.
            return string.IsNullOrEmpty(text) ? fallback : text.ToUpperInvariant();
        }

        /// <summary>Key by action name, for hint strings that are not a settings row.</summary>
        public static string Display(string action, string fallback) =>
            Display(new Entry(action, action), fallback);

        /// <summary>Bind one control to a key or button path, saved while the game runs.</summary>
        public static void Assign(InputActionAsset asset, Entry entry, string path)
        {
            int index = BindingIndex(asset, entry, out InputAction action);
            if (index < 0) return;
            string previous = action.bindings[index].effectivePath;
            // Rebinding to the key already held changes nothing and skips the save and event.
            if (string.Equals(previous, path, StringComparison.OrdinalIgnoreCase)) return;

            // Each key drives at most one control, or Space would jump and aim at once.
            foreach (var other in Entries)
            {
                int otherIndex = BindingIndex(asset, other, out InputAction otherAction);
                // The control being rebound is skipped so it is not swapped with itself.
                if (otherIndex < 0 || (otherAction == action && otherIndex == index)) continue;
                if (string.Equals(otherAction.bindings[otherIndex].effectivePath, path,
                    StringComparison.OrdinalIgnoreCase))
                    Override(otherAction, otherIndex, previous);
            }

            // Applied after the swap loop, so the loop compares against the old paths and the new
            // key is never seen as a clash with itself.
            Override(action, index, path);
            Save(asset);
        }

        /// <summary>Back to every control's shipped key.</summary>
        public static void ResetAll(InputActionAsset asset)
        {
            if (asset == null) return;
            asset.RemoveAllBindingOverrides();
            Save(asset);
        }

        /// <summary>Listen for the next key or button and bind the control to it.</summary>
        public static void Rebind(Entry entry, Action done)
        {
            var asset = Current;
            int index = BindingIndex(asset, entry, out InputAction action);
            // A second listen while one is running, or a control the project lacks, ends at once
            // but still calls done so the caller's UI is not left waiting.
            if (index < 0 || Rebinding)
            {
                done?.Invoke();
                return;
            }

            // The action's map is off while listening and comes back on afterwards
            // only if it was on before.
            var map = action.actionMap;
            bool wasEnabled = map.enabled;
            // With the map off, the press being captured does not also fire the game action.
            map.Disable();
            // The two path filters both apply, so keyboard keys and mouse buttons are accepted and
            // other devices are not.
            s_rebinding = action.PerformInteractiveRebinding(index)
                .WithExpectedControlType("Button")
                .WithControlsHavingToMatchPath("<Keyboard>")
                .WithControlsHavingToMatchPath("<Mouse>")
                // anyKey alone almost always wins the capture, because it can complete
                // on any phase while the real key needs its own press impulse to
                // complete. Prefer what was actually pressed.
                .WithControlsExcluding("<Keyboard>/anyKey")
                .WithControlsExcluding("<Mouse>/press")
                .WithControlsExcluding("<Pointer>/press")
                // Escape cancels the listen.
                .WithCancelingThrough("<Keyboard>/escape")
                .OnApplyBinding((_, path) => Assign(asset, entry, path))
                .OnComplete(_ => Finish(map, wasEnabled, done))
                .OnCancel(_ => Finish(map, wasEnabled, done))
                .Start();
        }

        public static void CancelRebind() => s_rebinding?.Cancel();

        private static void Finish(InputActionMap map, bool wasEnabled, Action done)
        {
            // Complete and cancel both land here, so the map is restored and done runs on either
            // path.
            s_rebinding?.Dispose();
            s_rebinding = null;
            if (wasEnabled) map.Enable();
            done?.Invoke();
            Changed?.Invoke();
        }

        private static void Override(InputAction action, int index, string path)
        {
            // Binding a key back to its shipped path is no override at all: the file
            // stays empty and a later default change still reaches the player.
            if (string.Equals(action.bindings[index].path, path, StringComparison.OrdinalIgnoreCase))
                action.RemoveBindingOverride(index);
            else
                action.ApplyBindingOverride(index, path);
        }

        /// <summary>
        /// Writes to disk at once so a rebind outlasts a crash, then tells listeners.
        /// </summary>
        private static void Save(InputActionAsset asset)
        {
            PlayerPrefs.SetString(Key, asset.SaveBindingOverridesAsJson());
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }
}
