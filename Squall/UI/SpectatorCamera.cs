/*
 * Moves the camera, the HUD targets and the bots' focus from an eliminated player onto other
 * combatants, and lets the player cycle between them. Begin gathers the rig, input, HUD targets
 * and map, builds a small canvas and subscribes to eliminations and binding changes; End undoes
 * all of it. Watch is the single point that retargets everything, and every other path (clicks,
 * the delayed follow after a kill, the first pick) goes through it. LateUpdate drives the delayed
 * switch and the input, and Suspend and Resume freeze the pending switch without losing its
 * remaining time.
 */
namespace Squall.UI
{
    using TMPro;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.UI;
    using Squall.AI;
    using Squall.Characters;
    using Squall.Characters.Presentation;
    using Squall.Input;
    using Squall.Simulation;
    using Squall.World;

    public sealed class SpectatorCamera : MonoBehaviour
    {
        /// <summary>
        /// Seconds of unscaled time the camera stays on an eliminated target before moving to its
        /// eliminator or the nearest survivor.
        /// </summary>
        private const float FollowAfterDeath = 2f;

        private SimCharacter _player;
        private System.Collections.Generic.IReadOnlyList<SimCharacter> _combatants;
        private System.Func<bool> _over;
        private HudStyle _style;
        private PlayerCameraRig _rig;
        private PlayerInputSource _input;
        private InputAction _reload;
        private MapHud _map;
        private MatchSimulation _match;
        private SimCharacter _target;
        /// <summary>
        /// Entity id of whoever eliminated the watched target, read by LateUpdate once the delayed
        /// switch comes due.
        /// </summary>
        private int _nextTarget;
        private RectTransform _root;
        private TextMeshProUGUI _title;
        private TextMeshProUGUI _hint;
        private bool _canWatchDeath;
        private bool _suspended;
        private float _suspendedAt;
        /// <summary>
        /// The target, life state and survivor count last written into the title; UpdateTitle
        /// compares against it so the text is rebuilt only when one of them changes.
        /// </summary>
        private (SimCharacter target, bool alive, int left) _titleKey;
        private readonly System.Collections.Generic.List<IHudTarget> _huds =
            new System.Collections.Generic.List<IHudTarget>();
        /// <summary>
        /// Unscaled time at which to change target; -1, or any value not above zero, means no
        /// switch is pending.
        /// </summary>
        private float _switchAt = -1f;
        private bool _mouseFree = true;
        /// <summary>
        /// Scratch list reused by Step so a click does not allocate a new list.
        /// </summary>
        private readonly System.Collections.Generic.List<SimCharacter> _alive =
            new System.Collections.Generic.List<SimCharacter>();

        /// <summary>Whether the hint offers watching your own death.</summary>
        public bool CanWatchDeath
        {
            get => _canWatchDeath;
            set
            {
                // An unchanged value leaves the hint alone, and the hint is only rebuilt once
                // BuildUi has created it.
                if (_canWatchDeath == value)
                {
                    return;
                }

                _canWatchDeath = value;
                if (_hint != null)
                {
                    ShowHint();
                }
            }
        }

        /// <summary>The player asked to watch their own death.</summary>
        public event System.Action WatchDeathRequested;

        public void Configure(SimCharacter player, MatchFlow flow, HudStyle style)
        {
            // The closure reads flow when called, so a null flow gives no combatants and an over
            // check that stays false.
            Configure(player,
                flow != null ? flow.Combatants : null,
                () => flow != null && flow.IsOver, style);
        }

        /// <param name="player">The character the spectator is attached to; never a watch target.</param>
        /// <param name="combatants">Everyone the watch cycles through.</param>
        /// <param name="over">True once there is nothing left to watch.</param>
        public void Configure(SimCharacter player, System.Collections.Generic.IReadOnlyList<SimCharacter> combatants,
            System.Func<bool> over, HudStyle style)
        {
            _player = player;
            _combatants = combatants;
            _over = over;
            _style = style;
        }

        public bool Active { get; private set; }

        /// <summary>The combatant currently watched; null between eliminations.</summary>
        public SimCharacter Target => _target;

        public void End()
        {
            if (!Active)
            {
                return;
            }

            // Watching null hands the camera, the HUD targets and the bot focus back to the player
            // before the handlers are removed.
            Watch(null);
            Active = false;
            _switchAt = -1f;
            if (_match != null)
            {
                _match.Eliminated -= OnEliminated;
                _match.WatchedId = 0;
            }
            ControlBindings.Changed -= ShowHint;

            if (_input != null)
            {
                _input.Spectating = false;
                _input.LookBlocked = false;
            }

            // Cleared so the next Begin's fresh scan of IHudTarget behaviours does not add them
            // twice.
            _huds.Clear();

            if (_root != null)
            {
                Destroy(_root.gameObject);
            }
            _root = null;
            _title = null;
            _hint = null;
        }

        /// <summary>
        /// Removes the handlers without ending the watch, so they do not fire on a disabled
        /// component; removing a handler that was never added does nothing.
        /// </summary>
        private void OnDisable()
        {
            if (_match != null)
            {
                _match.Eliminated -= OnEliminated;
            }
            ControlBindings.Changed -= ShowHint;
        }

        public void Begin(SimCharacter first)
        {
            if (Active)
            {
                return;
            }

            Active = true;
            // The player's own match is preferred, with MatchSimulation.Current as the fallback.
            _match = _player.Match != null ? _player.Match : MatchSimulation.Current;
            if (_match != null)
            {
                _match.Eliminated += OnEliminated;
            }

            Camera camera = Camera.main;
            _rig = camera != null ? camera.GetComponent<PlayerCameraRig>() : null;
            _input = _player.GetComponent<PlayerInputSource>();
            // The reload binding doubles as the key for watching your own death; if the action is
            // missing it stays null and that option does nothing.
            _reload = _input != null ? _input.Actions.FindAction("Player/Reload", false) : null;
            if (_input != null)
            {
                _input.Spectating = true;
            }

            // Every scene behaviour implementing IHudTarget is collected once per Begin and told
            // of each target change in Watch.
            foreach (MonoBehaviour behaviour in FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (behaviour is IHudTarget hud)
                {
                    _huds.Add(hud);
                }
            }

            _map = FindAnyObjectByType<MapHud>();
            // LateUpdate ignores clicks while the full map is open, so it is closed here.
            if (_map != null && _map.FullOpen)
            {
                _map.SetFull(false);
            }

            BuildUi();
            // Resetting the key makes the first UpdateTitle write the text even if it matches the
            // last session's.
            _titleKey = default;
            ControlBindings.Changed += ShowHint;
            ShowHint();
            // Set after BuildUi so the new HUD root is shown and look input is unblocked.
            MouseFree = true;
            // A living first is watched directly; otherwise the survivor nearest the player, which
            // may be null.
            Watch(first != null && first.IsAlive ? first : Nearest(_player.Position, null));
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        public void Suspend()
        {
            if (_suspended)
            {
                return;
            }
            _suspended = true;
            // Recorded so Resume can push a pending switch back by the time spent suspended.
            _suspendedAt = Time.unscaledTime;
        }

        public void Resume()
        {
            if (!_suspended)
            {
                return;
            }
            _suspended = false;
            // Watch resets _switchAt to -1, so the shifted deadline is computed first and restored
            // after it; for example a switch due at 10 s, suspended at 9 s and resumed at 12 s
            // comes due at 13 s, keeping its one second.
            float wait = _switchAt > 0f
                ? _switchAt + (Time.unscaledTime - _suspendedAt)
                : _switchAt;
            if (Active)
            {
                Watch(_target);
            }
            _switchAt = wait;
        }

        /// <summary>While free, the spectator HUD shows and clicks cycle the target.</summary>
        public bool MouseFree
        {
            get => _mouseFree;
            set
            {
                _mouseFree = value;
                if (_root != null)
                {
                    _root.gameObject.SetActive(value);
                }

                if (Active && _input != null)
                {
                    // Look input is blocked exactly when the mouse is not free, and only during an
                    // active watch.
                    _input.LookBlocked = !value;
                }
            }
        }

        /// <summary>Points the camera, the HUDs and the bots at a target, or back at the player.</summary>
        private void Watch(SimCharacter target)
        {
            _target = target;
            // Any target change, by click or automatically, cancels a pending delayed switch.
            _switchAt = -1f;

            SimCharacter subject = target != null ? target : _player;

            // The camera follows the presenter that draws the subject.
            CharacterPresenter presenter = null;
            // There is no break, so if several presenters draw the subject, the last one found is
            // followed.
            foreach (CharacterPresenter found in CharacterPresenter.All)
            {
                if (found != null && found.Character == subject)
                {
                    presenter = found;
                }
            }

            if (_rig != null && presenter != null)
            {
                _rig.Follow(presenter);
            }

            PresentationLod lod = FindAnyObjectByType<PresentationLod>();
            if (lod != null && presenter != null)
            {
                // PresentationLod is handed the same presenter the camera follows; nothing changes
                // if either is missing.
                lod.Configure(presenter);
            }

            foreach (IHudTarget hud in _huds)
            {
                hud.Watch(target);
            }

            // The bots focus on whoever is watched.
            BotDirector director = BotDirector.For(_match);
            if (director != null)
            {
                director.SetFocus(subject);
            }

            if (_match != null)
            {
                // Zero marks that nobody but the player is watched.
                _match.WatchedId = target != null ? target.EntityId : 0;
            }

            if (target == null)
            {
                // With no target the title gets a fixed message and UpdateTitle is skipped, since
                // it needs a target.
                _title.text = "NOBODY LEFT TO WATCH";
                return;
            }

            UpdateTitle();
        }

        /// <summary>The title changes only when the target, its life or the number left does.</summary>
        private void UpdateTitle()
        {
            if (_target == null || _title == null)
            {
                return;
            }

            (SimCharacter target, bool alive, int left) key = (_target, _target.IsAlive, AliveCount);
            // Because the survivor count is part of the key, the title refreshes as others die
            // even while the target stays the same.
            if (key == _titleKey)
            {
                return;
            }
            _titleKey = key;

            _title.text = _target.IsAlive
                ? $"SPECTATING  {_target.DisplayName.ToUpperInvariant()}  <size=75%>·  {AliveCount} LEFT</size>"
                : $"{_target.DisplayName.ToUpperInvariant()} WAS ELIMINATED";
        }

        private bool Over => _over != null && _over();

        /// <summary>The combatants still alive.</summary>
        private int AliveCount
        {
            get
            {
                int alive = 0;
                if (_combatants == null)
                {
                    return 0;
                }
                for (int i = 0; i < _combatants.Count; i++)
                {
                    if (_combatants[i] != null && _combatants[i].IsAlive)
                    {
                        alive++;
                    }
                }

                return alive;
            }
        }

        private void OnEliminated(EliminationEvent elimination)
        {
            // Only the watched target's elimination schedules a switch; any other just lowers the
            // survivor count.
            if (_target == null || elimination.TargetId != _target.EntityId)
            {
                return;
            }

            _nextTarget = elimination.InstigatorId;
            // For example, an elimination at 40 s of unscaled time makes the switch come due at 42
            // s.
            _switchAt = Time.unscaledTime + FollowAfterDeath;
        }

        private void LateUpdate()
        {
            if (!Active || _suspended)
            {
                return;
            }

            if (_switchAt > 0f && Time.unscaledTime >= _switchAt)
            {
                // The eliminator is followed only if the match knows it, it is alive, it is not
                // the player, and it shares the player's team while TeamIn holds; otherwise the
                // survivor nearest the eliminated target, excluding it, is watched.
                SimCharacter follow = _match != null
                    && _match.TryGet(_nextTarget, out SimCharacter named)
                    && named.IsAlive
                    && named != _player
                    && (!TeamIn() || named.TeamId == _player.TeamId)
                        ? named
                        : null;
                Watch(follow != null
                    ? follow
                    : Nearest(_target != null ? _target.Position : _player.Position, _target));
            }
            else if (_target == null && _combatants != null && !Over)
            {
                // Nobody is watched yet: pick the nearest survivor.
                SimCharacter free = Nearest(_player.Position, null);
                if (free != null)
                {
                    Watch(free);
                }
            }

            Mouse mouse = Mouse.current;
            // Clicks act only while the mouse is free, the game is not paused and the full map is
            // closed, and only one action runs per frame: left before right before reload.
            if (mouse != null && MouseFree && !PauseMenu.GamePaused
                && (_map == null || !_map.FullOpen))
            {
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    Step(+1);
                }
                else if (mouse.rightButton.wasPressedThisFrame)
                {
                    Step(-1);
                }
                else if (CanWatchDeath && _reload != null && _reload.WasPressedThisFrame())
                {
                    WatchDeathRequested?.Invoke();
                }
            }

            UpdateTitle();
        }

        private void Step(int direction)
        {
            _alive.Clear();
            // While TeamIn holds, only the player's teammates can be cycled to.
            bool team = TeamIn();
            foreach (SimCharacter character in _combatants)
            {
                if (character != null && character.IsAlive && character != _player
                    && (!team || character.TeamId == _player.TeamId))
                {
                    _alive.Add(character);
                }
            }

            if (_alive.Count == 0)
            {
                return;
            }

            // Fixed entity order, so cycling is predictable.
            _alive.Sort((a, b) => a.EntityId.CompareTo(b.EntityId));

            int index = _target != null ? _alive.IndexOf(_target) : -1;
            // A target missing from the list starts at index 0; otherwise the index wraps, so with
            // four survivors +1 from index 3 gives (3+1+4)%4 = 0 and -1 from index 0 gives
            // (0-1+4)%4 = 3.
            index = index < 0 ? 0 : (index + direction + _alive.Count) % _alive.Count;
            Watch(_alive[index]);
        }

        private bool TeamIn()
        {
            // Team zero means no team; filtering by team lasts only while another living teammate
            // remains, so once all are out every survivor can be watched.
            if (_player.TeamId == 0 || _combatants == null)
            {
                return false;
            }

            foreach (SimCharacter other in _combatants)
            {
                if (other != null && other != _player && other.TeamId == _player.TeamId
                    && other.IsAlive)
                {
                    return true;
                }
            }

            return false;
        }

        private SimCharacter Nearest(Vector3 from, SimCharacter except)
        {
            SimCharacter best = null;
            float bestDistance = float.MaxValue;
            bool team = TeamIn();
            if (_combatants == null)
            {
                return best;
            }
            foreach (SimCharacter character in _combatants)
            {
                if (character == null || !character.IsAlive || character == _player
                    || character == except || team && character.TeamId != _player.TeamId)
                {
                    continue;
                }

                // Squared distances order the same as real ones without a square root.
                float distance = (character.Position - from).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = character;
                }
            }

            return best;
        }

        private void BuildUi()
        {
            // The canvas is rebuilt on every Begin and destroyed in End.
            _root = HudElements.Canvas(transform, "SpectatorHUD", 13);

            _title = HudElements.Text(_root, "Spectating",
                size: 30f, alignment: TextAlignmentOptions.Center);
            HudElements.Anchor(_title.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -210f), new Vector2(1400f, 42f));
            _title.color = _style != null ? _style.HeadshotColor : Color.yellow;

            _hint = HudElements.Text(_root, "Hint",
                size: 20f, alignment: TextAlignmentOptions.Center);
            HudElements.Anchor(_hint.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 150f), new Vector2(1400f, 30f));
            _hint.color = new Color(1f, 1f, 1f, 0.8f);
        }

        private void ShowHint()
        {
            // Each key label comes from ControlBindings with a fallback, and ShowHint reruns on
            // binding changes so the text tracks rebinding; the death option shows only while
            // CanWatchDeath is set.
            _hint.text = "[LEFT CLICK]  NEXT      [RIGHT CLICK]  PREVIOUS      ["
                + ControlBindings.Display("FreeLook", "ALT") + "]  LOOK AROUND      ["
                + ControlBindings.Display("Inventory", "TAB") + "]  RESULTS"
                + (CanWatchDeath
                    ? "      [" + ControlBindings.Display("Reload", "R") + "]  WATCH YOUR DEATH"
                    : "");
        }
    }
}
