/*
 * Builds a full-screen options page with one row per ControlBindings entry, each holding a key
 * cell whose text Refresh fills from ControlBindings.Display. Clicking a cell shows a full-screen
 * waiting overlay and hands the entry to ControlBindings.Rebind, with Refresh as the callback.
 * Update hides the overlay only once Rebinding is false and no mouse button is held. OnEnable
 * subscribes Refresh to ControlBindings.Changed and repaints, while OnDisable unsubscribes,
 * cancels any pending rebind and hides the overlay. Build is what sets _waiting and _waitingText,
 * which Listen and Update rely on.
 */
using System;
using System.Collections.Generic;
using Squall.Input;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Squall.UI
{
    // Control options: every bindable verb with its current keys, listed in two columns. Clicking a
    // row's key cell starts listening through ControlBindings.Rebind: the next key or mouse button
    // that isn't Escape becomes that row's new binding.
    public sealed class ControlsPage : MonoBehaviour
    {
        /// <summary>
        /// Entries 0 to 13 fill the left column at x = -330 and later ones the right column at x =
        /// 330, restarting from the top.
        /// </summary>
        const int RowsPerColumn = 14;
        /// <summary>
        /// Vertical step between rows in canvas units; rows are 44 tall, so neighbours sit one unit
        /// apart.
        /// </summary>
        const float RowSpacing = 45f;

        /// <summary>
        /// Pairs each entry with its key-cell text so Refresh can repaint every cell without
        /// searching the hierarchy.
        /// </summary>
        readonly List<(ControlBindings.Entry Entry, TextMeshProUGUI Label)> _rows
            = new List<(ControlBindings.Entry, TextMeshProUGUI)>();
        /// <summary>
        /// The waiting overlay; while it is active the page is listening for a key or waiting for
        /// the mouse to be released.
        /// </summary>
        GameObject _waiting;
        TextMeshProUGUI _waitingText;

        /// <summary>
        /// Creates the page under parent, adds its rows, the reset button and the hidden overlay,
        /// and returns the component; click is passed on as the sound for every clickable element.
        /// </summary>
        public static ControlsPage Build(Transform parent, Audio.SoundSet click)
        {
            var go = new GameObject("Controls", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Zero offsets with 0..1 anchors stretch the page to fill its parent exactly.
            rt.offsetMin = rt.offsetMax = Vector2.zero;

            var page = go.AddComponent<ControlsPage>();
            LobbyUi.Label(go.transform, "CLICK A CONTROL, THEN PRESS ITS NEW KEY OR MOUSE BUTTON", 20f,
                LobbyUi.Muted, TextAlignmentOptions.Center, new Vector2(.5f, .5f),
                new Vector2(0f, 245f), new Vector2(1200f, 30f)).fontStyle = FontStyles.Normal;

            var entries = ControlBindings.Entries;
            for (int i = 0; i < entries.Length; i++)
            {
                // Example: entry 15 has 15 % 14 = 1, so it lands at (330, 190 - 45) = (330, 145),
                // second row of the right column.
                var position = new Vector2(i < RowsPerColumn ? -330f : 330f,
                    190f - (i % RowsPerColumn) * RowSpacing);
                page.Row(go.transform, entries[i], position, click);
            }

            // Resets through ControlBindings.ResetAll on ControlBindings.Current.
            HudElements.Button(go.transform, "Reset keys", new Vector2(-180f, -470f), new Vector2(320f, 64f),
                () => ControlBindings.ResetAll(ControlBindings.Current), click);

            // "Press a key" overlay; blocks clicks to the page while listening.
            var overlay = HudElements.Fullscreen(go.transform, "Waiting", new Color(.02f, .03f, .08f, .8f));
            overlay.raycastTarget = true;
            page._waiting = overlay.gameObject;
            page._waitingText = LobbyUi.Label(overlay.transform, "", 44f, Color.white, TextAlignmentOptions.Center,
                new Vector2(.5f, .5f), Vector2.zero, new Vector2(1200f, 160f));
            // The overlay starts hidden; Listen shows it and Update hides it.
            page._waiting.SetActive(false);
            return page;
        }

        /// <summary>
        /// Adds one 600-wide row at position: the verb label is anchored to the left edge and the
        /// 240-wide key cell to the right edge.
        /// </summary>
        void Row(Transform parent, ControlBindings.Entry entry, Vector2 position, Audio.SoundSet click)
        {
            var row = new GameObject(entry.Label, typeof(RectTransform));
            row.transform.SetParent(parent, false);
            HudElements.Anchor((RectTransform)row.transform, new Vector2(.5f, .5f), position, new Vector2(600f, 44f));

            var label = HudElements.Text(row.transform, "Label", 24f, TextAlignmentOptions.Left);
            HudElements.Anchor(label.rectTransform, new Vector2(0f, .5f), Vector2.zero, new Vector2(340f, 44f));
            label.text = entry.Label.ToUpperInvariant();

            var key = LobbyUi.Box(row.transform, "Key", new Color(1f, 1f, 1f, .14f),
                new Vector2(1f, .5f), Vector2.zero, new Vector2(240f, 42f));
            var cell = LobbyUi.Label(key.transform, "", 22f, Color.white, TextAlignmentOptions.Center,
                new Vector2(.5f, .5f), Vector2.zero, new Vector2(224f, 42f));
            // Longer bindings shrink to fit the cell.
            cell.enableAutoSizing = true;
            cell.fontSizeMin = 14f;
            cell.fontSizeMax = 22f;
            // The lambda captures this row's entry, so each cell starts a rebind for its own verb.
            LobbyUi.Clickable(key, () => Listen(entry), click);

            _rows.Add((entry, cell));
        }

        void Listen(ControlBindings.Entry entry)
        {
            // A click on another cell while one rebind is already listening is ignored rather than
            // starting a second.
            if (ControlBindings.Rebinding)
            {
                return;
            }

            if (EventSystem.current != null)
            {
                // Clears the UI selection so the clicked key cell is not left selected while the
                // next press is being captured.
                EventSystem.current.SetSelectedGameObject(null);
            }

            // The size tag is TextMeshPro rich text, drawing the hint line at 55% of the 44-point
            // heading.
            _waitingText.text = $"{entry.Label.ToUpperInvariant()}\n" +
                                $"<size=55%>PRESS A KEY OR MOUSE BUTTON  ·  ESC TO CANCEL</size>";
            _waiting.SetActive(true);
            // Refresh runs as the rebind's callback so the cells show the new binding.
            ControlBindings.Rebind(entry, Refresh);
        }

        void Refresh()
        {
            // Each cell shows Display's text for its entry, with "?" given as the second argument.
            foreach (var (entry, label) in _rows)
            {
                label.text = ControlBindings.Display(entry, "?");
            }
        }

        void OnEnable()
        {
            ControlBindings.Changed += Refresh;
            // Repaints straight away, since bindings may have changed while the page was disabled
            // and unsubscribed.
            Refresh();
        }

        void OnDisable()
        {
            ControlBindings.Changed -= Refresh;
            // Leaving the page abandons any listen still pending, so no later key press is taken
            // as a binding.
            ControlBindings.CancelRebind();
            if (_waiting != null)
            {
                _waiting.SetActive(false);
            }
        }

        // Closes the overlay once the rebind has finished and no mouse button is still held.
        void Update()
        {
            // Nothing to do while the overlay is hidden, and it stays up for as long as the rebind
            // is still listening.
            if (!_waiting.activeSelf || ControlBindings.Rebinding)
            {
                return;
            }

            var mouse = Mouse.current;
            // With no mouse present the overlay closes at once; otherwise it stays up until all
            // five buttons are up, so a button held from the rebind is not released over the
            // controls beneath.
            if (mouse == null || (!mouse.leftButton.isPressed && !mouse.rightButton.isPressed &&
                                  !mouse.middleButton.isPressed && !mouse.backButton.isPressed &&
                                  !mouse.forwardButton.isPressed))
            {
                _waiting.SetActive(false);
            }
        }
    }
}
