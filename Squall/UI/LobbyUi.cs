using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Squall.Audio;

namespace Squall.UI
{
	/// <summary>A label, box and button for the main menu and its lockers.<para/>
	/// Laid out in pixels by hand rather than by layout groups.</summary>
	public static class LobbyUi
	{
		// The menu's palette.
		public static readonly Color Yellow = new Color(1f, 0.86f, 0.18f, 1f);
		public static readonly Color Ink = new Color(0.07f, 0.08f, 0.16f, 1f);
		public static readonly Color Panel = new Color(0.05f, 0.07f, 0.18f, 0.82f);
		public static readonly Color Tile = new Color(0.16f, 0.32f, 0.72f, 0.95f);
		public static readonly Color TileDark = new Color(0.10f, 0.16f, 0.36f, 0.92f);
		public static readonly Color Muted = new Color(1f, 1f, 1f, 0.55f);

		private static Sprite _fade;

		/// <summary>A white strip, opaque at the bottom and fading out in alpha towards the top.
		/// Made once and kept.</summary>
		public static Sprite Fade
		{
			get
			{
				if (_fade != null) return _fade;

				// Pure white, fading only in alpha, so it stretches to any panel as a gradient.
				const int Size = 128;
				const int Width = 4;
				var texture = new Texture2D(Width, Size, TextureFormat.RGBA32, false)
				{
					wrapMode = TextureWrapMode.Clamp,
				};
				for (var y = 0; y < Size; y++)
					for (var x = 0; x < Width; x++)
						texture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.SmoothStep(1f, 0f, y / (Size - 1f))));
				texture.Apply();

				// Cached in a static field, so the texture outlives any one scene.
				return _fade = Sprite.Create(texture,
					new Rect(0f, 0f, Width, Size), new Vector2(.5f, .5f));
			}
		}

		public static Image Box(Transform parent, string name, Color color,
			Vector2 anchor, Vector2 position, Vector2 size)
		{
			// Rounded and sliced, like the HUD's tiles and panels.
			var box = HudElements.Image(parent, name, color, size);
			box.sprite = HudElements.Rounded;
			// Sliced, so the rounded corners keep their size whatever the box size.
			box.type = Image.Type.Sliced;
			HudElements.Anchor(box.rectTransform, anchor, position, size);
			return box;
		}

		public static TextMeshProUGUI Label(Transform parent, string text, float size,
			Color color, TextAlignmentOptions alignment, Vector2 anchor, Vector2 position, Vector2 rect)
		{
			var label = HudElements.Text(parent, text, size, alignment);
			HudElements.Anchor(label.rectTransform, anchor, position, rect);
			label.text = text;
			label.color = color;
			// Turns off the outline the shared text helper may add, for flat menu text.
			label.outlineWidth = 0f;
			return label;
		}

		public static Button Clickable(Image image, UnityAction onClick, SoundSet click)
		{
			image.raycastTarget = true;
			var button = image.gameObject.AddComponent<Button>();
			var colors = button.colors;
			colors.normalColor = Color.white;
			// Above 1, so the tint brightens the box's colour when hovered.
			colors.highlightedColor = new Color(1.3f, 1.3f, 1.3f, 1f);
			colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
			colors.selectedColor = Color.white;
			button.colors = colors;
			// The click sound is added before the caller's handler, so it plays first and plays
			// even when onClick is null.
			button.onClick.AddListener(() => AudioPlayer.Play(click, Vector3.zero, 1f));
			if (onClick != null) button.onClick.AddListener(onClick);
			return button;
		}

		public static Button Button(Transform parent, string label, Color color, Color textColor,
			float textSize, Vector2 anchor, Vector2 position, Vector2 size,
			UnityAction onClick, SoundSet click)
		{
			var box = Box(parent, label, color, anchor, position, size);
			// The label's rect matches the box, so the centred text spans the whole button.
			Label(box.transform, label.ToUpperInvariant(), textSize, textColor,
				TextAlignmentOptions.Center, new Vector2(.5f, .5f), Vector2.zero, size);
			return Clickable(box, onClick, click);
		}

		/// <summary>A "coming soon" tag in the top-right corner of something that is not
		/// built yet.</summary>
		public static void Soon(Transform parent) => Label(
			Box(parent, "Soon", new Color(0.95f, 0.3f, 0.45f, 1f),
				new Vector2(1f, 1f), new Vector2(-10f, -10f), new Vector2(150f, 30f)).transform,
			"COMING SOON", 16f, Color.white, TextAlignmentOptions.Center,
			new Vector2(.5f, .5f), Vector2.zero, new Vector2(150f, 30f));
	}
}
