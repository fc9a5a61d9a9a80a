using System;
using System.Collections.Generic;
using Squall.Characters.Presentation;
using UnityEngine;

namespace Squall.UI
{
	/// <summary>The main menu's stage: a camera filming a drawn body wearing the player's
	/// picked look, and thumbnails of the same for the lockers.<para/>
	/// Thumbnails are rendered by hand into textures that stay with them.</summary>
	public sealed class LobbyStage : MonoBehaviour
	{
		/// <summary>A playable body in the lobby.</summary>
		[Serializable]
		public struct Body
		{
			public string Name;
			[TextArea] public string Description;
			public CharacterAppearance Model;
		}

		[SerializeField] private Body[] _bodies = Array.Empty<Body>();

		[SerializeField]
		[Tooltip("Films the shown body for the lobby.")]
		private Camera _camera;

		[SerializeField]
		[Tooltip("Renders the locker's thumbnails; off, rendered by hand.")]
		private Camera _thumbnails;

		[SerializeField]
		[Tooltip("Size of the lobby's character texture (pixels).")]
		private Vector2Int _size = new(1000, 1400);

		[SerializeField] private CharacterPalettes _palettes;

		[SerializeField]
		[Tooltip("The body shown until the player picks one.")]
		private string _defaultBody;

		private RenderTexture _texture;

		private readonly Dictionary<string, RenderTexture> _thumbnailCache
			= new Dictionary<string, RenderTexture>();

		/// <summary>One reused texture per place (the locker's boxes), with the framing and
		/// look it was last rendered with.</summary>
		private readonly Dictionary<string, (RenderTexture Texture, Framing Framing, string Wearing)>
			_placeThumbnails = new Dictionary<string, (RenderTexture, Framing, string)>();

		/// <summary>Thumbnails rendered before the lobby is lit, rendered again once it is.</summary>
		private readonly List<(RenderTexture Texture, CharacterLook Look, Framing Framing)> _early
			= new List<(RenderTexture, CharacterLook, Framing)>();

		/// <summary>Frames after the first query before the lobby counts as lit; anything
		/// rendered earlier is rendered again after.</summary>
		private const int LitAfterFrames = 4;

		private int _litFrame = -1;
		private int _shown = -1;

		/// <summary>Whether the lobby is lit and every thumbnail rendered before that has been
		/// rendered again.</summary>
		public bool Lit => !Early() && _early.Count == 0;

		private bool Early()
		{
			// Awake calls this so the count starts at load rather than at the first thumbnail
			// request.
			if (_litFrame < 0) _litFrame = Time.frameCount + LitAfterFrames;
			// The first call fixes the lit frame at LitAfterFrames ahead; later calls only compare
			// against it.
			return Time.frameCount < _litFrame;
		}

		private CharacterLook _look;
		private float _yaw;

		public IReadOnlyList<Body> Bodies => _bodies;

		public CharacterPalettes Palettes => _palettes;

		/// <summary>The stage's picture of the scene, for the lobby to show. Made up front, so it
		/// is never "not there yet" for a label saying so.</summary>
		public Texture Texture
		{
			get
			{
				if (_texture == null)
				{
					_texture = new RenderTexture(_size.x, _size.y, 24, RenderTextureFormat.ARGB32)
					{
						name = nameof(LobbyStage),
						antiAliasing = 4,
					};
					_camera.targetTexture = _texture;
				}

				return _texture;
			}
		}

		public void Configure(Body[] bodies, Camera camera, Camera thumbnails,
			CharacterPalettes palettes, string defaultBody)
		{
			_defaultBody = defaultBody;
			_bodies = bodies;
			_camera = camera;
			_thumbnails = thumbnails;
			_palettes = palettes;
		}

		private void Awake()
		{
			// Also points the camera at the texture, so it films into it from the first frame.
			_ = Texture; // make it up front, so it is never not there yet
			Early();
			// The thumbnail camera only renders on demand through Render, never on its own each
			// frame.
			_thumbnails.enabled = false;
		}

		private void OnDestroy()
		{
			if (_texture != null) _texture.Release();
			foreach (var texture in _thumbnailCache.Values) texture.Release();
			foreach (var place in _placeThumbnails.Values) place.Texture.Release();
		}

		public int IndexOf(string body)
		{
			var @default = 0;
			for (var i = 0; i < _bodies.Length; i++)
			{
				if (_bodies[i].Name == body) return i;
				if (_bodies[i].Name == _defaultBody) @default = i;
			}

			// An unknown name falls back to the default body, and to 0 when neither name matches;
			// an empty array still returns 0, so callers check the length.
			return @default;
		}

		public void Show(CharacterLook look)
		{
			_look = look;
			var shown = IndexOf(look.Body);
			// Switching bodies resets the turn; re-showing the same body keeps the angle the
			// player turned it to.
			if (shown != _shown) _yaw = 0f;
			_shown = shown;
			for (var i = 0; i < _bodies.Length; i++)
				if (_bodies[i].Model != null) _bodies[i].Model.gameObject.SetActive(i == shown);
			if (_bodies.Length > 0 && _bodies[shown].Model != null) _bodies[shown].Model.Wear(look);
		}

		public void Turn(float degrees) => _yaw = Mathf.Repeat(_yaw + degrees, 360f);

		private void LateUpdate()
		{
			if (_early.Count > 0 && !Early())
			{
				// Each texture is re-rendered with the look and framing it was queued with, not
				// the current one; destroyed textures are skipped.
				foreach (var (texture, look, framing) in _early)
					if (texture != null) Render(texture, look, framing);
				_early.Clear();
			}

			if (_shown >= 0 && _shown < _bodies.Length && _bodies[_shown].Model != null)
				_bodies[_shown].Model.transform.localRotation =
					Quaternion.Euler(0f, _yaw, 0f);
		}

		/// <summary>The body in a look, right and facing the camera -- the lockers' thumbnails.</summary>
		public Texture Thumbnail(CharacterLook look, Framing framing, int size = 192)
		{
			// Every part of the look goes into the key, so any change makes a new cached texture,
			// and cached textures are only released in OnDestroy.
			var key = $"{framing}|{size}|{look.Body}|{look.Style}|{look.Hat}|{look.Face}|{look.Back}";
			if (_thumbnailCache.TryGetValue(key, out var cached)) return cached;

			var index = IndexOf(look.Body);
			if (_bodies.Length == 0 || _bodies[index].Model == null) return null;

			var texture = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32)
			{
				name = key,
				antiAliasing = 4,
			};
			Render(texture, look, framing);

			// Rendered before the lobby is lit, it is rendered again once it is.
			if (Early()) _early.Add((texture, look, framing));

			_thumbnailCache[key] = texture;
			return texture;
		}

		/// <summary>The body in a look, rendered into a texture the place OWNS -- re-rendered
		/// when its look changes, keeping the texture, and made anew only when the size or
		/// framing changes.</summary>
		public Texture Thumbnail(string place, CharacterLook look, Framing framing, int size)
		{
			var index = IndexOf(look.Body);
			if (_bodies.Length == 0 || _bodies[index].Model == null) return null;

			var wearing = $"{look.Body}|{look.Style}|{look.Hat}|{look.Face}|{look.Back}";
			// A missing slot is all defaults, with a null texture and Wearing, so the first call
			// always makes a texture and renders it.
			if (!_placeThumbnails.TryGetValue(place, out var slot)
			    || slot.Texture.width != size || slot.Framing != framing)
			{
				if (slot.Texture != null) Destroy(slot.Texture);
				var texture = new RenderTexture(size, size, 24, RenderTextureFormat.ARGB32)
				{
					name = place,
					antiAliasing = 4,
				};
				// A null Wearing forces the render below.
				slot = (texture, framing, null);
			}

			// An unchanged look costs no render; only a size or framing change or a new look
			// redraws.
			if (slot.Wearing != wearing)
			{
				Render(slot.Texture, look, framing);
				// Rendered before the lobby is lit, it is rendered again once it is.
				if (Early()) _early.Add((slot.Texture, look, framing));
				slot.Wearing = wearing;
			}

			_placeThumbnails[place] = slot;
			return slot.Texture;
		}

		/// <summary>How a thumbnail frames the body.</summary>
		public enum Framing
		{
			Portrait,
			Head,
			Back,
			FullBody
		}

		private void Render(RenderTexture texture, CharacterLook look, Framing framing)
		{
			// The body's turn and gait are never what a thumbnail is of: a body returned to the
			// screen carries whatever angle the wardrobe turned it to, and mid-stride is mid-stride.
			var index = IndexOf(look.Body);
			var model = _bodies[index].Model;
			// The wardrobe's turn is saved and restored around the render, so the shown body keeps
			// its angle.
			var saved = model.transform.localRotation;
			for (var i = 0; i < _bodies.Length; i++)
				if (_bodies[i].Model != null)
					_bodies[i].Model.gameObject.SetActive(i == index);
			model.transform.localRotation = Quaternion.identity;
			model.Wear(look);
			// A zero-time update poses the animator in the new look before the single render.
			if (model.TryGetComponent<Animator>(out var animator)) animator.Update(0f);

			var parent = model.transform.parent;
			var detail = framing switch
			{
				Framing.Head => (
					new Vector3(.35f, 1.78f, .95f),
					new Vector3(0f, 1.66f, 0f),
					26f),
				Framing.Back => (
					new Vector3(-.6f, 1.55f, -1.35f),
					new Vector3(0f, 1.2f, 0f),
					34f),
				Framing.FullBody => (
					new Vector3(.6f, 1.1f, 3.6f),
					new Vector3(0f, .95f, 0f),
					32f),
				_ => (
					new Vector3(.25f, 1.55f, 1.6f),
					new Vector3(0f, 1.42f, 0f),
					30f),
			};
			// Positions are in the parent's space, so the framing follows wherever the stage is
			// placed.
			_thumbnails.transform.position = parent.TransformPoint(detail.Item1);
			_thumbnails.transform.LookAt(parent.TransformPoint(detail.Item2));
			_thumbnails.fieldOfView = detail.Item3;

			_thumbnails.targetTexture = texture;
			_thumbnails.Render();
			// Cleared so the camera holds no texture between renders.
			_thumbnails.targetTexture = null;

			model.transform.localRotation = saved;
			// Afterwards only the shown body is active again, wearing the shown look; with none
			// shown, every body is left hidden.
			for (var i = 0; i < _bodies.Length; i++)
				if (_bodies[i].Model != null)
					_bodies[i].Model.gameObject.SetActive(i == _shown);
			if (_shown >= 0 && _shown < _bodies.Length && _bodies[_shown].Model != null)
				_bodies[_shown].Model.Wear(_look);
		}
	}
}
