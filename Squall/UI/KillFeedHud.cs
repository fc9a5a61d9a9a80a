/*
 * Turns the match simulation's elimination and knock events into a short stack of colored text
 * lines in the top-right corner, some with a weapon icon, and keeps a count of living characters
 * beside them. OnEnable picks the match and subscribes, OnDisable unsubscribes, and the two event
 * handlers build each line's text before passing it to AddLine. Each LateUpdate then refreshes the
 * alive count and ages, stacks, fades and removes the lines. Configure can be called while the
 * component is enabled; it re-indexes the items and moves the event subscriptions to the new
 * player's match.
 */
using System;
using System.Collections.Generic;
using Squall.Characters;
using Squall.Simulation;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Squall.UI
{
	/// <summary>Scrolling list of eliminations. Pure client view of simulation events.</summary>
	[DefaultExecutionOrder(200)]
	public sealed class KillFeedHud : MonoBehaviour
	{
		[SerializeField] private Squall.Characters.SimCharacter _player;
		[SerializeField] private HudStyle _style;

		[SerializeField]
		[Tooltip("Items whose names the feed can show, looked up by id (weapons).")]
		private ItemDefinition[] _items = Array.Empty<ItemDefinition>();

		[SerializeField] private int _maxLines = 5;
		[SerializeField] private float _lineDuration = 6f;

		private readonly List<Line> _lines = new List<Line>();
		private readonly Dictionary<int, string> _itemNames = new Dictionary<int, string>();
		private readonly Dictionary<int, Sprite> _itemIcons = new Dictionary<int, Sprite>();
		private RectTransform _root;
		private TextMeshProUGUI _aliveText;
		/// <summary>
		/// Starts at -1 because the alive count is never negative, so the first LateUpdate always
		/// writes the badge.
		/// </summary>
		private int _shownAlive = -1;

		// Top-right, below the alive count.
		private const float LineRight = -122f, FeedTop = -146f;

		/// <summary>Wired by the host, which knows the local body — usable before the match registers.</summary>
		public void Configure(SimCharacter player, HudStyle style,
			ItemDefinition[] items)
		{
			_player = player;
			_style = style;
			_items = items ?? Array.Empty<ItemDefinition>();
			IndexItems();
			if (isActiveAndEnabled)
			{
				// OnDisable still sees the old _match and unsubscribes from it, then OnEnable
				// resolves the match again for the new player and subscribes there.
				OnDisable();
				OnEnable();
			}
		}

		private void IndexItems()
		{
			// Clearing first stops items that are no longer in _items from staying in the lookup
			// tables.
			_itemNames.Clear();
			_itemIcons.Clear();
			foreach (var item in _items)
				if (item != null)
				{
					// If two items share an id, the later one in the array wins.
					_itemNames[item.Id] = item.DisplayName;
					if (item.Icon != null) _itemIcons[item.Id] = item.Icon;
				}
		}

		private void Awake()
		{
			IndexItems();
			_root = HudElements.Canvas(transform, "KillFeedHUD", 12);
			_aliveText = HudElements.Badge(_root, "Alive", HudElements.Person,
				new Vector2(-116f, -24f), HudElements.BadgeSize);
		}

		private MatchSimulation _match;

		private void OnEnable()
		{
			// When neither the player's match nor the current match exists, nothing is subscribed
			// and LateUpdate returns at once.
			_match = _player != null && _player.Match != null ? _player.Match : MatchSimulation.Current;
			if (_match != null)
			{
				_match.Eliminated += OnEliminated;
				_match.Knocked += OnKnocked;
			}
		}

		private void OnDisable()
		{
			if (_match != null)
			{
				_match.Eliminated -= OnEliminated;
				_match.Knocked -= OnKnocked;
			}
		}

		private void OnEliminated(EliminationEvent elimination)
		{
			var target = NameOf(elimination.TargetId);
			var text = elimination.Type switch
			{
				DamageType.Fall => _player != null && elimination.TargetId == _player.EntityId
					? "You fell to your death" : target + " fell to their death",
				DamageType.Storm => target + " was lost in the storm",
				DamageType.BleedOut => target + " bled out",
				DamageType.Vehicle => elimination.InstigatorId == 0 || elimination.InstigatorId == elimination.TargetId
					? target + " was run over"
					: NameOf(elimination.InstigatorId) + " ran over " + target,
				_ => elimination.InstigatorId == elimination.TargetId || elimination.InstigatorId == 0
					? target + " was eliminated"
					: NameOf(elimination.InstigatorId) + " eliminated " + target + WeaponSuffix(elimination),
			};
			// A line is highlighted when either party is the local player or one of their
			// teammates.
			var involves = Involves(elimination.TargetId) || Involves(elimination.InstigatorId);
			// Environmental deaths have no weapon, so they get no icon.
			var weaponIcon = elimination.Type is not (DamageType.Fall or DamageType.Storm
				or DamageType.Vehicle or DamageType.BleedOut);
			AddLine(text, involves ? _style.HeadshotColor : Color.white, elimination.WeaponId, weaponIcon);
		}

		// The local player's team counts as them.
		private bool Involves(int entityId) =>
			_player != null && entityId != 0
			&& (entityId == _player.EntityId || _match.AreTeamMates(entityId, _player.EntityId));

		private void OnKnocked(KnockEvent knock)
		{
			var target = NameOf(knock.TargetId);
			var text = knock.Type switch
			{
				DamageType.Fall => target + " was knocked down by a fall",
				DamageType.Storm => target + " was knocked down by the storm",
				_ => knock.InstigatorId == knock.TargetId || knock.InstigatorId == 0
					? target + " was knocked down"
					: NameOf(knock.InstigatorId) + " knocked " + target + (knock.Headshot ? " (headshot)" : ""),
			};
			var involves = Involves(knock.TargetId) || Involves(knock.InstigatorId);
			var weaponIcon = knock.Type is not (DamageType.Fall or DamageType.Storm or DamageType.Vehicle);
			AddLine(text, involves ? _style.KnockedColor : new Color(1f, 1f, 1f, 0.75f),
				knock.WeaponId, weaponIcon);
		}

		private void AddLine(string text, Color color, int weaponId, bool weaponIcon)
		{
			var line = HudElements.Text(_root, "Kill", 20f, TextAlignmentOptions.TopRight);
			HudElements.Anchor(line.rectTransform, new Vector2(1f, 1f),
				new Vector2(LineRight, FeedTop), new Vector2(700f, 28f));
			line.text = text;
			line.color = color;

			Image icon = null;
			// An icon is added only when the weapon id has a sprite; WeaponSuffix names the weapon
			// in the text only when it has no sprite, so a weapon is never shown both ways.
			if (weaponIcon && _itemIcons.TryGetValue(weaponId, out var sprite))
			{
				icon = HudElements.Image(line.transform, "Weapon", Color.white, new Vector2(64f, 64f));
				icon.sprite = sprite;
				icon.preserveAspect = true;
				// Anchored to the right middle of the text box with a left pivot, so the icon sits
				// 16 px to the right of the text.
				icon.rectTransform.anchorMin = icon.rectTransform.anchorMax = new Vector2(1f, 0.5f);
				icon.rectTransform.pivot = new Vector2(0f, 0.5f);
				icon.rectTransform.anchoredPosition = new Vector2(16f, 0f);
			}

			// Newest lines go in at index 0, so a line's index is also its row. Alpha keeps the
			// color's base alpha, for example 0.75 for a knock that does not involve the player.
			_lines.Insert(0, new Line { Text = line, Icon = icon, Age = 0f, Alpha = color.a });
		}

		private string WeaponSuffix(in EliminationEvent elimination)
		{
			string weapon = null;
			if (!_itemIcons.ContainsKey(elimination.WeaponId))
				_itemNames.TryGetValue(elimination.WeaponId, out weapon);
			var name = weapon != null ? " with the " + weapon : "";
			return elimination.Headshot ? name + " (headshot)" : name;
		}

		private string NameOf(int entityId) =>
			_match.TryGet<SimCharacter>(entityId, out var character) ? character.DisplayName : "Someone";

		private void LateUpdate()
		{
			if (_match == null)
				return;

			// Late, so the dead have already dropped off the list this frame.
			var alive = 0;
			var hittables = _match.Hittables;
			for (var i = 0; i < hittables.Count; i++)
				if (hittables[i] is SimCharacter character && character.IsAlive)
					alive++;
			if (alive != _shownAlive)
			{
				_shownAlive = alive;
				_aliveText.text = alive.ToString();
			}

			var dt = Time.unscaledDeltaTime;
			// Walks backwards so RemoveAt does not skip entries. A line at index _maxLines or
			// beyond is dropped, so with the default of 5 a sixth line (index 5) goes at once.
			for (var i = _lines.Count - 1; i >= 0; i--)
			{
				var line = _lines[i];
				line.Age += dt;
				if (line.Age >= _lineDuration || i >= _maxLines)
				{
					// The icon is a child of the text object, so destroying the text's GameObject
					// removes both.
					Destroy(line.Text.gameObject);
					_lines.RemoveAt(i);
					continue;
				}
				line.Text.rectTransform.anchoredPosition =
					new Vector2(LineRight, FeedTop - i * 28f);
				// Lines fade out over their last 0.6 s. With a duration of 6, a line aged 5.7 gets
				// (6 - 5.7) / 0.6 = 0.5 times its base alpha.
				line.Text.alpha = line.Alpha *
					Mathf.Clamp01((_lineDuration - line.Age) / 0.6f);
				if (line.Icon != null)
					line.Icon.color =
						new Color(1f, 1f, 1f, line.Text.alpha);
				// Line is a struct, so the updated copy must be written back into the list.
				_lines[i] = line;
			}
		}

		private struct Line
		{
			public TextMeshProUGUI Text;
			public Image Icon;
			public float Age;
			public float Alpha;
		}
	}
}
