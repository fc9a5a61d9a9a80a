using System;
using Squall.Audio;

using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace Squall.UI
{
    /// <summary>
    /// The drawing toolbox of the HUD: sprites built in code and the little helpers the
    /// panels compose with — images, texts, rings, bars, buttons. Everything is a plain
    /// uGUI object so the HUD is the same on a phone and a target screen.
    /// </summary>
    public static class HudElements
    {
        /// <summary>
        /// Each sprite is built once on first read and kept for the rest of the run; every image
        /// shares it, so tinting goes on the Image, never on the texture.
        /// </summary>
        static Sprite _white, _triangle, _disc, _outlinedArrow, _rounded, _arc, _skull, _person, _footprints;

        /// <summary>Height of the icon badges stacked at the top (enemies / teammates / items).</summary>
        public const float BadgeSize = 60f;

        /// <summary>A plain white sprite, tinted per use (bars, rings...).</summary>
        public static Sprite White
        {
            get
            {
                // The cache check has no lock, so this and the other getters assume they are only
                // read from the main thread, as Unity requires for texture creation anyway.
                if (_white != null) return _white;
                // A 4×4 corner of the built-in white texture.
                _white = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), Vector2.zero);
                return _white;
            }
        }

        /// <summary>A plain triangle pointing up — the extraction direction + arc arrows.</summary>
        public static Sprite Triangle
        {
            get
            {
                if (_triangle != null) return _triangle;
                // 64 px is enough here because the arrow is always drawn small and tinted.
                _triangle = Shape(64, ArrowHead);
                return _triangle;
            }
        }

        /// <summary>The arrow head, aimed up — shared by the direction arrow and its outline.</summary>
        static bool ArrowHead(float x, float y)
        {
            // Half-width of the shaft shrinks linearly from 0.35 at y = 0.05 to 0 at y = 0.95, so
            // the shape narrows to a point at the top.
            float half = 0.35f * (0.95f - y) / 0.9f;
            bool shaft = y >= 0.05f && y <= 0.95f && Mathf.Abs(x - 0.5f) <= half;
            // Cuts a notch out of the base: at y = 0 the notch is 0.18 wide on each side and
            // closes at y = 0.3, which gives the head its swept-back tail.
            bool head = y < 0.3f && Mathf.Abs(x - 0.5f) < (0.3f - y) * 0.6f;
            return shaft && !head;
        }

        /// <summary>
        /// The same head with a black border as another sprite (the grown shape gives the
        /// coverage, the shrunk copy the white fill), tinted like <see cref="Triangle"/>.
        /// </summary>
        public static Sprite OutlinedArrow
        {
            get
            {
                if (_outlinedArrow != null) return _outlinedArrow;
                // The first shape, scaled 0.95 about (0.5, 0.42), sets the alpha; the second,
                // squeezed 1.45× in x and 1.3× in y, is the smaller inner area drawn white.
                // Samples in the first but not the second come out black, which forms the border.
                _outlinedArrow = Shape(96,
                    (x, y) => ArrowHead(0.5f + (x - 0.5f) * 0.95f, 0.42f + (y - 0.42f) * 0.95f),
                    (x, y) => ArrowHead(0.5f + (x - 0.5f) * 1.45f, 0.42f + (y - 0.42f) * 1.3f));
                return _outlinedArrow;
            }
        }

        /// <summary>
        /// A square with rounded corners, white, anti-aliased over 4×4 subsamples.
        /// A 9-sliced image of this stretches to any size keeping the corners round.
        /// </summary>
        public static Sprite Rounded
        {
            get
            {
                if (_rounded != null) return _rounded;
                // The 16 px slice border must stay at least as wide as the 14 px radius, or the
                // stretched middle would cut into the curved corners.
                const int size = 64, radius = 14, border = 16;
                var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                var pixels = new Color32[size * size];
                for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    int covered = 0;
                    for (int sy = 0; sy < 4; sy++)
                    for (int sx = 0; sx < 4; sx++)
                    {
                        // Subsample centres fall at 1/8, 3/8, 5/8 and 7/8 of each pixel, so the 16
                        // samples never sit on a pixel edge.
                        float px = x + (sx + 0.5f) / 4f, py = y + (sy + 0.5f) / 4f;
                        // Distance from the nearest corner centre: inside only beyond both inner lines.
                        float cx = Mathf.Clamp(px, radius, size - radius), cy = Mathf.Clamp(py, radius, size - radius);
                        if ((px - cx) * (px - cx) + (py - cy) * (py - cy) <= radius * radius) covered++;
                    }
                    // Alpha is coverage out of 16 subsamples: 8 covered gives 127, and all 16 give
                    // 255.
                    byte a = (byte)(covered * 255 / 16);
                    pixels[y * size + x] = new Color32(255, 255, 255, a);
                }
                tex.SetPixels32(pixels);
                tex.Apply();
                // Border edges are 16 px wide = 16/64 of the texture: slice there.
                _rounded = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f,
                    0, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
                return _rounded;
            }
        }

        /// <summary>A thin 70° circle sector — the directional danger arc around the crosshair.</summary>
        public static Sprite Arc
        {
            get
            {
                if (_arc != null) return _arc;
                _arc = Shape(128, (x, y) =>
                {
                    float dx = x - 0.5f, dy = y - 0.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Atan2(dx, dy) measures from straight up, so the sector is centred on the top
                    // and ±35° makes up the 70°.
                    float deg = Mathf.Abs(Mathf.Atan2(dx, dy) * Mathf.Rad2Deg);
                    // The band runs from radius 0.40 to 0.48. Beyond 0.44 the half-angle tapers
                    // linearly, down to 35° × 0.7 = 24.5° at 0.48, so the outer edge is shorter
                    // than the inner one.
                    return r > 0.40f && r < 0.48f && deg < 35f * (1f - Mathf.Max(0, (r - 0.44f) / 0.04f) * 0.3f);
                });
                return _arc;
            }
        }

        /// <summary>A filled circle, white, antialiased a little (the pins, the dynamic map).</summary>
        public static Sprite Disc
        {
            get
            {
                if (_disc != null) return _disc;
                // 0.24 is the squared radius, about 0.49, which leaves a thin margin inside the
                // texture so the edge anti-aliases instead of clipping.
                _disc = Shape(64, (x, y) => (x - 0.5f) * (x - 0.5f) + (y - 0.5f) * (y - 0.5f) <= 0.24f);
                return _disc;
            }
        }

        /// <summary>A skull: round head, flat jaw cut, eye sockets, nose and five teeth (the game-over icon).</summary>
        public static Sprite Skull
        {
            get
            {
                if (_skull != null) return _skull;
                _skull = Shape(96, (x, y) =>
                {
                    bool head = Ellipse(x, y, 0.5f, 0.56f, 0.32f, 0.30f);
                    bool jaw = y > 0.16f && y < 0.36f && Mathf.Abs(x - 0.5f) < 0.17f;
                    bool eyes = Ellipse(x, y, 0.38f, 0.54f, 0.085f, 0.09f) || Ellipse(x, y, 0.62f, 0.54f, 0.085f, 0.09f);
                    // The nose is a triangle: zero width at y = 0.45, widening to 0.045 on each
                    // side at y = 0.36.
                    bool nose = y > 0.36f && y < 0.45f && Mathf.Abs(x - 0.5f) < (0.45f - y) * 0.5f;
                    // The teeth are three thin vertical gaps cut into the jaw below y = 0.27, at x
                    // = 0.44, 0.5 and 0.56.
                    bool teeth = y < 0.27f && (Mathf.Abs(x - 0.44f) < 0.012f || Mathf.Abs(x - 0.5f) < 0.012f || Mathf.Abs(x - 0.56f) < 0.012f);
                    return (head || jaw) && !eyes && !nose && !teeth;
                });
                return _skull;
            }
        }

        /// <summary>A person: round head over broad shoulders, the bottom cut off (the incapacitated teammate icon).</summary>
        public static Sprite Person
        {
            get
            {
                if (_person != null) return _person;
                // The y ≥ 0.12 cut flattens the bottom of the shoulder ellipse, which would
                // otherwise poke out under the texture.
                _person = Shape(96, (x, y) =>
                    Ellipse(x, y, 0.5f, 0.68f, 0.16f, 0.16f) ||
                    (y >= 0.12f && Ellipse(x, y, 0.5f, 0.10f, 0.32f, 0.34f)));
                return _person;
            }
        }

        /// <summary>Two footprints, top view, toes up (the map's teammate fallback when their feed is gone).</summary>
        public static Sprite Footprints
        {
            get
            {
                if (_footprints != null) return _footprints;
                // The outer shape is the print grown by 0.035 and the fill is the print itself, so
                // each foot gets a black rim of about 0.035 of the texture.
                _footprints = Shape(96, (x, y) =>
                    Print(x, y, 0.29f, 0.5f, 0.035f) || Print(x, y, 0.71f, 0.6f, 0.035f),
                    (x, y) => Print(x, y, 0.29f, 0.5f, 0f) || Print(x, y, 0.71f, 0.6f, 0f));
                return _footprints;
            }
        }

        /// <summary>A sole with a heel below it, grown by <paramref name="edge"/> for the outline.</summary>
        static bool Print(float x, float y, float cx, float cy, float edge)
        {
            // The sole sits 0.06 above the given centre and the heel 0.23 below it.
            return Ellipse(x, y, cx, cy + 0.06f, 0.14f + edge, 0.17f + edge) ||
                   Ellipse(x, y, cx, cy - 0.23f, 0.105f + edge, 0.11f + edge);
        }

        static bool Ellipse(float x, float y, float cx, float cy, float rx, float ry)
        {
            // Dividing by the radii turns the ellipse test into a unit-circle test, so rx and ry
            // must be non-zero.
            float dx = (x - cx) / rx, dy = (y - cy) / ry;
            return dx * dx + dy * dy <= 1f;
        }

        /// <summary>
        /// The icon badge used in the top stacks (enemies / teammates / items): a black disc
        /// with the icon on it. Returns the counter below it, already sized.
        /// </summary>
        public static TextMeshProUGUI Badge(Transform parent, string name, Sprite icon, Vector2 topRight, float size)
        {
            // The disc is anchored top-right, so topRight is an offset from the parent's top-right
            // corner, usually negative.
            var disc = Image(parent, name, new Color(0, 0, 0, 0.8f), new Vector2(size, size)); disc.sprite = Disc;
            Anchor(disc.rectTransform, new Vector2(1, 1), topRight, new Vector2(size, size));
            Image(disc.transform, "Icon", Color.white, new Vector2(size * 0.66f, size * 0.66f)).sprite = icon;
            var counter = Text(disc.transform, "Count", size * 0.42f, TextAlignmentOptions.Top);
            // The counter hangs from the disc's bottom edge, 4 px lower, pivoted at its top so it
            // grows downward. It is twice the badge's width so longer numbers don't wrap or clip.
            Anchor(counter.rectTransform, new Vector2(0.5f, 0), new Vector2(0, -4f), new Vector2(size * 2, size * 0.5f));
            counter.rectTransform.pivot = new Vector2(0.5f, 1);
            return counter;
        }

        /// <summary>A square texture of one colour whose alpha follows <paramref name="inside"/> (soft 4×4 supersampling).</summary>
        static Sprite Shape(int size, Func<float, float, bool> inside, Func<float, float, bool> fill = null)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int samples = 0, filled = 0;
                for (int sy = 0; sy < 4; sy++)
                for (int sx = 0; sx < 4; sx++)
                {
                    // u and v are normalised to 0..1, so shape tests are independent of texture
                    // size.
                    float u = (x + (sx + 0.5f) / 4f) / size, v = (y + (sy + 0.5f) / 4f) / size;
                    if (!inside(u, v)) continue;
                    samples++;
                    if (fill == null || fill(u, v)) filled++;
                }
                // Coverage measures the border (edges blend); the fill colour picks black
                // inside a transparent group's border (arrow outlines).
                byte c = (byte)(samples > 0 ? filled * 255 / samples : 255);
                // As in Rounded, alpha is coverage out of 16.
                pixels[y * size + x] = new Color32(c, c, c, (byte)(samples * 255 / 16));
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f));
        }

        /// <summary>Positions + sizes a rect given in screen-pixel endpoints (collar pips, feed lines).</summary>
        public static void Line(RectTransform line, Vector2 from, Vector2 to, float width)
        {
            Vector2 d = to - from;
            // The rect is centred on the midpoint and rotated to the segment's angle. The
            // endpoints are taken relative to the parent's centre because the anchor is set to
            // (0.5, 0.5).
            line.anchorMin = line.anchorMax = new Vector2(0.5f, 0.5f);
            line.pivot = new Vector2(0.5f, 0.5f);
            line.anchoredPosition = (from + to) * 0.5f;
            // The length equals the distance between the endpoints; if they coincide, the size is
            // 0 and the angle is 0.
            line.sizeDelta = new Vector2(d.magnitude, width);
            line.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        }

        /// <summary>A screen-space canvas that scales with the display (1920×1080 reference).</summary>
        public static RectTransform Canvas(Transform parent, string name, int sortingOrder)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(parent, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Matching fully on height keeps the 1080-unit vertical layout fixed; wider or
            // narrower screens only gain or lose space at the sides.
            scaler.matchWidthOrHeight = 1f;
            return (RectTransform)go.transform;
        }

        /// <summary>A plain image in its own rect.</summary>
        public static Image Image(Transform parent, string name, Color color, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var image = go.GetComponent<Image>();
            image.color = color;
            // Plain images don't block clicks; only the widgets that need input switch raycasting
            // back on.
            image.raycastTarget = false;
            Anchor(image.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, size);
            return image;
        }

        /// <summary>An image configured as a filled bar (horizontal).</summary>
        public static Image Fill(Transform parent, string name, Color color, Vector2 size)
        {
            var image = Image(parent, name, color, size);
            image.sprite = White;
            // A filled bar only draws once a sprite is set, so the white sprite is assigned before
            // the type.
            image.type = UnityEngine.UI.Image.Type.Filled;
            image.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
            return image;
        }

        /// <summary>A non-interactive label — big, bold, outlined so it reads on any backdrop.</summary>
        public static TextMeshProUGUI Text(Transform parent, string name, float size, TextAlignmentOptions alignment)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var text = go.GetComponent<TextMeshProUGUI>();
            text.fontSize = size;
            text.alignment = alignment;
            text.raycastTarget = false;
            text.fontStyle = FontStyles.Bold;
            text.outlineWidth = 0.18f;
            text.outlineColor = new Color32(0, 0, 0, 200);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // The default 200 × BadgeSize rect is only a fallback; callers usually re-anchor it.
            Anchor(text.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(200, BadgeSize));
            return text;
        }

        /// <summary>A wide, flat button with a centred label.</summary>
        public static Button Button(Transform parent, string label, Vector2 position, Vector2 size, UnityEngine.Events.UnityAction onClick, SoundSet click = null)
        {
            var graphic = Image(parent, label, new Color(1f, 1f, 1f, 0.9f), size);
            graphic.raycastTarget = true;
            Anchor(graphic.rectTransform, new Vector2(0.5f, 0.5f), position, size);
            var button = graphic.gameObject.AddComponent<Button>();
            var colors = button.colors;
            colors.highlightedColor = new Color(1f, 0.85f, 0.35f, 1f);
            colors.pressedColor = new Color(0.9f, 0.7f, 0.25f, 1f);
            colors.selectedColor = Color.white;
            button.colors = colors;
            // The click sound is added before the caller's handler, so it plays even if that
            // handler throws. A null click set is passed straight on to AudioPlayer.Play.
            button.onClick.AddListener(() => AudioPlayer.Play(click, Vector3.zero, 1f));
            button.onClick.AddListener(onClick);
            var text = Text(graphic.transform, "Label", size.y * 0.42f, TextAlignmentOptions.Center);
            Anchor(text.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, size);
            // The label doubles as the GameObject name in its original case; only the displayed
            // text is upper-cased.
            text.text = label.ToUpperInvariant();
            text.color = new Color(0.1f, 0.1f, 0.15f);
            text.outlineWidth = 0f;
            return button;
        }

        /// <summary>A labelled slider bound to a value; <paramref name="onChange"/> gets the new value.</summary>
        public static Slider Slider(Transform parent, string label, Vector2 position, float value, UnityEngine.Events.UnityAction<float> onChange, float min = 0f, float max = 1f)
        {
            var rootObject = new GameObject(label, typeof(RectTransform));
            rootObject.transform.SetParent(parent, false);
            Anchor((RectTransform)rootObject.transform, new Vector2(0.5f, 0.5f), position, new Vector2(760, 44));

            var caption = Text(rootObject.transform, "Label", 24f, TextAlignmentOptions.Left);
            Anchor(caption.rectTransform, new Vector2(0, 0.5f), Vector2.zero, new Vector2(300, 44));
            caption.text = label.ToUpperInvariant();

            var track = Image(rootObject.transform, "Track", new Color(0, 0, 0, 0.5f), new Vector2(400, 12));
            // The track is anchored at the right edge of the 760-wide row, leaving the left 300
            // for the caption.
            Anchor(track.rectTransform, new Vector2(1, 0.5f), Vector2.zero, new Vector2(400, 12));
            track.raycastTarget = true;

            // The fill and the handle live in their own full-width rects the slider drives.
            var fillArea = new GameObject("Fill Area", typeof(RectTransform));
            fillArea.transform.SetParent(track.transform, false);
            var fillRect = (RectTransform)fillArea.transform;
            fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = Vector2.one;
            fillRect.offsetMin = fillRect.offsetMax = Vector2.zero;
            var filled = Image(fillArea.transform, "Fill", new Color(1f, 0.85f, 0.35f, 1f), Vector2.zero);
            filled.rectTransform.anchorMin = Vector2.zero;
            // The fill starts at zero width; the Slider resizes it by moving anchorMax.x to the
            // normalised value.
            filled.rectTransform.anchorMax = new Vector2(0, 1);
            filled.rectTransform.offsetMin = filled.rectTransform.offsetMax = Vector2.zero;

            var handleArea = new GameObject("Handle Area", typeof(RectTransform));
            handleArea.transform.SetParent(track.transform, false);
            var handleRect = (RectTransform)handleArea.transform;
            handleRect.anchorMin = Vector2.zero; handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = handleRect.offsetMax = Vector2.zero;
            var handle = Image(handleArea.transform, "Handle", Color.white, new Vector2(22, 30));
            handle.raycastTarget = true;

            // The Slider goes on the track so clicks anywhere on it move the value. It must be
            // added after fillRect and handleRect exist so it can size them.
            var slider = track.gameObject.AddComponent<Slider>();
            slider.fillRect = filled.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            slider.minValue = min;
            slider.maxValue = max;
            // The value is set before the listener is added and without notifying, so building the
            // widget never fires onChange. A value outside min..max is clamped by the Slider.
            slider.SetValueWithoutNotify(value);
            slider.onValueChanged.AddListener(onChange);
            return slider;
        }

        /// <summary>A labelled checkbox bound to a bool.</summary>
        public static Toggle Toggle(Transform parent, string label, Vector2 position, bool value, UnityEngine.Events.UnityAction<bool> onChange)
        {
            var rootObject = new GameObject(label, typeof(RectTransform));
            rootObject.transform.SetParent(parent, false);
            Anchor((RectTransform)rootObject.transform, new Vector2(0.5f, 0.5f), position, new Vector2(760, 44));

            var caption = Text(rootObject.transform, "Label", 24f, TextAlignmentOptions.Left);
            Anchor(caption.rectTransform, new Vector2(0, 0.5f), Vector2.zero, new Vector2(300, 44));
            caption.text = label.ToUpperInvariant();

            var box = Image(rootObject.transform, "Box", new Color(0, 0, 0, 0.5f), new Vector2(36, 36));
            // Offset -364 from the right edge puts the box where the slider track starts (400
            // track minus the 36 box), lining checkboxes up with sliders.
            Anchor(box.rectTransform, new Vector2(1, 0.5f), new Vector2(-364, 0), new Vector2(36, 36));
            box.raycastTarget = true;

            // The tick inside the box, only visible when on.
            var check = Image(box.transform, "Check", new Color(1f, 0.85f, 0.35f, 1f), new Vector2(24, 24));

            var toggle = box.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = box;
            toggle.graphic = check;
            // The value is set without notifying and before the listener, so onChange never fires
            // for the initial state.
            toggle.SetIsOnWithoutNotify(value);
            toggle.onValueChanged.AddListener(onChange);
            return toggle;
        }

        /// <summary>Fullscreen (stretch-both) version of <see cref="Image"/>.</summary>
        public static Image Fullscreen(Transform parent, string name, Color color)
        {
            var image = Image(parent, name, color, Vector2.zero);
            var rect = image.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return image;
        }

        /// <summary>Anchors a rect at a point with a pivot equal to that anchor.</summary>
        public static void Anchor(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
        {
            // Using the anchor as the pivot means position is measured from the same point of the
            // rect and the parent; (1, 1) grows the rect down-left from the top-right corner.
            rect.anchorMin = rect.anchorMax = anchor;
            rect.pivot = new Vector2(anchor.x, anchor.y);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
    }
}
