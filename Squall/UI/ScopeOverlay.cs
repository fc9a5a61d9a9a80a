using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Squall.UI
{
    /// <summary>
    /// The sniper scope's image: a round lens with a vignette towards its rim, crossed
    /// hairs, black bars beside the circle, drop marks down the vertical and lead marks
    /// along the horizontal.
    ///
    /// The marks are placed by angle: each is the tangent of its angle against the
    /// tangent of half the field of view.
    /// </summary>
    public sealed class ScopeOverlay
    {
        /// <summary>
        /// Builds the hierarchy hidden; nothing is sized until the first Show, which reads the
        /// parent's rect at that time.
        /// </summary>
        public ScopeOverlay(RectTransform parent)
        {
            GameObject root = new GameObject("Scope",
                typeof(RectTransform), typeof(CanvasGroup));
            root.transform.SetParent(parent, false);
            _root = (RectTransform)root.transform;
            _root.anchorMin = Vector2.zero;
            _root.anchorMax = Vector2.one;
            _root.offsetMin = _root.offsetMax = Vector2.zero;

            // The overlay never takes clicks or focus, so input passes through to whatever lies
            // under the scope.
            CanvasGroup group = root.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            GameObject lens = new GameObject("Lens", typeof(RectTransform), typeof(RawImage));
            lens.transform.SetParent(_root, false);
            RawImage image = lens.GetComponent<RawImage>();
            image.texture = Texture;
            image.raycastTarget = false;
            _lens = image.rectTransform;

            _left = HudElements.Image(_root, "Left", Color.black, Vector2.zero).rectTransform;
            _right = HudElements.Image(_root, "Right", Color.black, Vector2.zero).rectTransform;

            _marks = new GameObject("Marks", typeof(RectTransform)).GetComponent<RectTransform>();
            _marks.SetParent(_lens, false);
            _marks.anchorMin = _marks.anchorMax = new Vector2(0.5f, 0.5f);

            // Starts inactive so Show(true) is the one place that lays it out.
            root.SetActive(false);
        }

        /// <summary>
        /// Show the scope, or hide it.
        ///
        /// The marks are rebuilt from the field of view, the bullet speed, the gravity and
        /// the run and sprint speeds whenever one of them changes.
        /// </summary>
        public void Show(bool visible, float fieldOfView = 15.5f, float bulletSpeed = 0f,
            float gravity = 0f, float run = 0f, float sprint = 0f)
        {
            if (_root.gameObject.activeSelf != visible)
            {
                _root.gameObject.SetActive(visible);
            }

            if (!visible)
            {
                return;
            }

            // The lens is a square as tall as the screen, so the drawn circle keeps its shape on
            // any aspect ratio.
            Rect rect = _root.rect;
            float side = rect.height;
            HudElements.Anchor(_lens, new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(side, side));

            // The bars cover what the square lens leaves of each side of the screen.
            float cap = Mathf.Max(0f, (rect.width - side) * 0.5f) + 2f;
            HudElements.Anchor(_left, new Vector2(0f, 0.5f), Vector2.zero,
                new Vector2(cap, rect.height));
            HudElements.Anchor(_right, new Vector2(1f, 0.5f), Vector2.zero,
                new Vector2(cap, rect.height));

            // The marks rebuild only when the rifle in the sight does.
            if (fieldOfView != _shownFov || bulletSpeed != _shownSpeed
                || gravity != _shownGravity || run != _shownRun || sprint != _shownSprint)
            {
                _shownFov = fieldOfView;
                _shownSpeed = bulletSpeed;
                _shownGravity = gravity;
                _shownRun = run;
                _shownSprint = sprint;
                BuildMarks(side, fieldOfView, bulletSpeed, gravity, run, sprint);
            }
        }

        /// <summary>
        /// Starting at -1 differs from every default argument, so the first visible Show always
        /// builds the marks.
        /// </summary>
        private float _shownFov = -1f, _shownSpeed = -1f, _shownGravity = -1f,
            _shownRun = -1f, _shownSprint = -1f;

        /// <summary>
        /// How far the round falls between the muzzle and a distance, as the angle it must
        /// hold above the line to the target.
        /// </summary>
        public static float DropAngle(float bulletSpeed, float gravity, float distance)
        {
            // A zero or negative speed or distance would divide by zero or give a meaningless
            // angle, so no hold is shown.
            if (bulletSpeed <= 0f || distance <= 0f)
            {
                return 0f;
            }

            // Flat-fire estimate: flight time is distance over speed, and the drop is half g t
            // squared. At 800 m/s, 9.81 m/s² and 300 m, t is 0.375 s, drop about 0.69 m, angle
            // about 0.13 degrees.
            float time = distance / bulletSpeed;
            return Mathf.Atan2(0.5f * gravity * time * time, distance) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The angle to lead a target crossing at this speed.
        /// </summary>
        public static float LeadAngle(float targetSpeed, float bulletSpeed)
        {
            // Aims where the target will be after the flight time; the ratio is independent of
            // distance. 5 m/s against 800 m/s gives about 0.36 degrees.
            return bulletSpeed > 0f
                ? Mathf.Atan2(targetSpeed, bulletSpeed) * Mathf.Rad2Deg
                : 0f;
        }

        private void BuildMarks(float side, float fieldOfView, float bulletSpeed,
            float gravity, float run, float sprint)
        {
            // Destroy is deferred to the end of the frame, so the old children are still counted
            // here; walking backwards keeps the indices valid.
            for (int i = _marks.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(_marks.GetChild(i).gameObject);
            }

            // Without a bullet speed the sight is left with only the drawn crosshair.
            if (bulletSpeed <= 0f)
            {
                return;
            }

            // Pixels per unit of tangent, so both coordinates are angles through the
            // same ratio.
            float perTangent = side * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float Offset(float degrees) => Mathf.Tan(degrees * Mathf.Deg2Rad) * perTangent;

            Color steel = new Color(0.02f, 0.03f, 0.04f, 1f);

            // One tick per distance, below the cross by the hold for it, each farther
            // one a little wider.
            for (int i = 0; i < DropDistances.Length; i++)
            {
                // Drop ticks go downward because the shooter raises the muzzle to put the target
                // on the tick.
                float y = -Offset(DropAngle(bulletSpeed, gravity, DropDistances[i]));
                Image tick = HudElements.Image(_marks, $"Drop{DropDistances[i]:0}", steel,
                    new Vector2(14f + i * 8f, 2.5f));
                tick.rectTransform.anchoredPosition = new Vector2(0f, y);

                // The labels alternate sides of the vertical.
                bool leftSide = i % 2 == 0;
                TextMeshProUGUI label = HudElements.Text(_marks, $"DropLabel{i}", 12f,
                    leftSide
                        ? TextAlignmentOptions.Left
                        : TextAlignmentOptions.Right);
                HudElements.Anchor(label.rectTransform, new Vector2(0.5f, 0.5f),
                    new Vector2((leftSide ? 1f : -1f) * (36f + i * 4f), y),
                    new Vector2(40f, 14f));
                // Labels read in hundreds of metres, so 100, 200 and 300 show as 1, 2 and 3.
                label.text = (DropDistances[i] / 100f).ToString("0");
                label.color = steel;
            }

            // The lead for a running and for a sprinting target, to either side of the
            // cross.
            foreach ((float speed, float height) in new[] { (run, 10f), (sprint, 16f) })
            {
                // A speed of zero or less leaves out its pair of marks.
                if (speed <= 0f)
                {
                    continue;
                }

                float x = Offset(LeadAngle(speed, bulletSpeed));
                foreach (float sign in new[] { -1f, 1f })
                {
                    Image arm = HudElements.Image(_marks, "Lead", steel,
                        new Vector2(2.5f, height));
                    arm.rectTransform.anchoredPosition = new Vector2(sign * x, 0f);
                }
            }
        }

        private static Texture2D s_texture;

        private readonly RectTransform _root;
        private RectTransform _lens;
        private RectTransform _left;
        private RectTransform _right;
        private RectTransform _marks;

        private const int TextureSize = 1024;

        /// <summary>The glass, as a fraction of the circle it is cut into.</summary>
        private const float LensRadius = 0.92f;

        /// <summary>
        /// The horizontal distances the drop is marked for, in metres.
        /// </summary>
        private static readonly float[] DropDistances = { 100f, 200f, 300f };

        /// <summary>
        /// The same drawing for every weapon, drawn once and shared.
        /// </summary>
        private static Texture2D Texture
        {
            get
            {
                // Unity's null check is used, so a destroyed texture is redrawn on the next read.
                return s_texture != null ? s_texture : s_texture = Draw();
            }
        }

        private static Texture2D Draw()
        {
            Texture2D texture = new Texture2D(TextureSize, TextureSize, TextureFormat.RGBA32, false)
            {
                name = "ScopeLens",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            Color32[] texels = new Color32[TextureSize * TextureSize];
            // One texel's width in the -1 to 1 range; it sets the anti-aliasing width for every
            // edge.
            float pixel = 2f / TextureSize;
            for (int j = 0; j < TextureSize; j++)
            {
                for (int i = 0; i < TextureSize; i++)
                {
                    // The texel's centre, from -1 to 1 across the image.
                    float u = (i + 0.5f) * pixel - 1f;
                    float v = (j + 0.5f) * pixel - 1f;
                    texels[j * TextureSize + i] = Shade(u, v, pixel);
                }
            }

            texture.SetPixels32(texels);
            // The second argument drops the CPU copy after the upload, so the texels cannot be
            // read back or edited later.
            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// How dark the lens is at a point: opaque outside the circle, a vignette that
        /// thickens towards the rim, and the crosshair above all of it.
        /// </summary>
        private static Color32 Shade(float u, float v, float pixel)
        {
            float distance = Mathf.Sqrt(u * u + v * v);
            // Anti-aliased edge: alpha goes from 0 to 1 over two texels centred on the glass
            // radius.
            float outside = Mathf.Clamp01((distance - LensRadius) / (pixel * 2f) + 0.5f);

            // The vignette starts at 0.7176 and reaches three quarters opacity at the rim; the
            // opaque outside then covers the rest.
            float rim = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.7176f, LensRadius, distance)) * 0.75f;

            float reticle = Reticle(Mathf.Abs(u), Mathf.Abs(v), pixel);

            // Each layer is an alpha, and the darkest one wins, so the layers never add past
            // opaque.
            float shade = Mathf.Max(outside, Mathf.Max(rim, reticle));
            return new Color32(4, 6, 8, (byte)(Mathf.Clamp01(shade) * 255f));
        }

        /// <summary>
        /// The crossed hair lines: thin near the centre and coarse further out, every one
        /// ending where the glass does.
        /// </summary>
        private static float Reticle(float u, float v, float pixel)
        {
            float thin = pixel * 1.1f;
            float coarse = pixel * 5f;

            // Past 0.42 from the centre the hairs thicken from about 1 to 5 texels on each side of
            // the axis.
            float horizontal = Line(v, u < 0.42f ? thin : coarse, pixel) * Inside(u);
            float vertical = Line(u, v < 0.42f ? thin : coarse, pixel) * Inside(v);
            return Mathf.Max(0f, Mathf.Max(horizontal, vertical));
        }

        private static float Inside(float along)
        {
            return along < LensRadius ? 1f : 0f;
        }

        private static float Line(float across, float halfWidth, float pixel)
        {
            // Full coverage within the half width, fading to nothing one texel beyond it.
            return Mathf.Clamp01((halfWidth - across) / pixel + 0.5f);
        }
    }
}
