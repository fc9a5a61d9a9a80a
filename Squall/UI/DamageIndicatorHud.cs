/*
 * Draws direction markers on its own canvas around the tracked character. OnDamage and OnShot, fed
 * by the match's DamageShown and ShotShown events, go through Show, which keeps one pooled arc per
 * shooter in _hits. OnStep, fed by SurfaceEffects.Stepped, keeps one pooled Steps marker per
 * walker in _steps. LateUpdate ages both lists, returns expired markers to their spare stacks,
 * turns the rest toward their source relative to the view yaw, and fades them over the second half
 * of their life. OnEnable reads _player to find the match, so Configure or the serialized field
 * must set it first; Watch swaps the tracked character and clears all markers.
 */
using System.Collections.Generic;
using Squall.Audio;
using Squall.Characters;
using Squall.Input;
using Squall.Simulation;
using Squall.World.Presentation;
using UnityEngine;
using UnityEngine.UI;

namespace Squall.UI
{
    // Where damage comes from. An enemy's shot that lands on the player opens a red ring segment
    // pointing at the shooter; an enemy's shot fired within earshot flashes one in a fainter colour
    // (you heard it, you didn't see it); and an enemy's footstep within earshot opens one with a
    // footprints icon that lingers a moment after the last step. Direction is relative to the
    // camera's yaw, the way the minimap's forward points up the screen.
    [DefaultExecutionOrder(206)]
    public sealed class DamageIndicatorHud : MonoBehaviour, IHudTarget
    {
        /// <summary>
        /// A class, so LateUpdate can age and recolour a marker through the list's reference
        /// without writing it back.
        /// </summary>
        sealed class Steps
        {
            public RectTransform Root;
            public Image Arc;
            public Image Icon;
            public SimCharacter Walker;
            public float Age;
        }

        /// <summary>
        /// A struct, so every change is made on a copy and stored back with _hits[i] = ....
        /// </summary>
        struct Hit
        {
            public Image Arc;
            public Vector3 From;
            public float Age;
            /// <summary>
            /// True while the arc only marks a shot that was heard; once damage from that shooter
            /// lands it turns false and stays false.
            /// </summary>
            public bool Gunfire;
            /// <summary>
            /// Entity id of the shooter; Show matches on it to keep a single arc per shooter.
            /// </summary>
            public int Shooter;
        }

        [SerializeField] Color _color = new Color(1f, .15f, .1f, .85f);
        [SerializeField, Tooltip("Seconds an arc stays.")] float _duration = 1.2f;
        [SerializeField] float _size = 300f;
        [SerializeField, Tooltip("Shots fired this close to the player (m) show where they came from, even when they miss.")]
        float _gunfireRange = 120f;
        [SerializeField] Color _gunfireColor = new Color(1f, .93f, .7f, .7f);
        [SerializeField, Tooltip("Footsteps this close to the player (m) show where they come from; crouched ones at half the distance.")]
        float _footstepRange = 30f;
        [SerializeField] Color _footstepColor = new Color(.75f, .9f, 1f, .75f);
        [SerializeField, Tooltip("Seconds a footstep marker stays after the last step.")] float _footstepDuration = 1f;

        [SerializeField] SimCharacter _player;
        [SerializeField] PlayerInputSource _input;

        // One active marker per walker: retriggering restarts it, Recycle parks it here.
        readonly List<Steps> _steps = new List<Steps>();
        readonly Stack<Steps> _spareSteps = new Stack<Steps>();

        readonly List<Hit> _hits = new List<Hit>();
        /// <summary>
        /// Hidden arc images kept for reuse, so new arcs are only created when this is empty.
        /// </summary>
        readonly Stack<Image> _spare = new Stack<Image>();
        RectTransform _root;
        MatchSimulation _match;
        /// <summary>
        /// The player's own character, remembered by the first Watch call so Watch(null) can return
        /// to it.
        /// </summary>
        SimCharacter _own;

        public void Configure(SimCharacter player, PlayerInputSource input)
        {
            _player = player;
            _input = input;
        }

        void Awake()
        {
            _root = HudElements.Canvas(transform, "DamageIndicator", 9);
        }

        // Spectating points the ring at another character; null returns it to the player's own.
        public void Watch(SimCharacter character)
        {
            // Example: Watch(enemy) stores the player in _own and tracks enemy; a later
            // Watch(null) sets _player back to _own.
            _own = _own == null ? _player : _own;
            _player = character != null ? character : _own;
            // Existing markers are bearings from the previous character, so all of them are hidden
            // and pooled.
            foreach (var hit in _hits)
            {
                hit.Arc.gameObject.SetActive(false);
                _spare.Push(hit.Arc);
            }
            _hits.Clear();
            foreach (var steps in _steps)
            {
                Recycle(steps);
            }
            _steps.Clear();
        }

        void OnEnable()
        {
            // Falls back to MatchSimulation.Current when the player has no match, and keeps the
            // one chosen so OnDisable unsubscribes from the same match.
            _match = _player.Match != null ? _player.Match : MatchSimulation.Current;
            if (_match != null)
            {
                _match.DamageShown += OnDamage;
                _match.ShotShown += OnShot;
            }
            SurfaceEffects.Stepped += OnStep;
        }

        void OnDisable()
        {
            if (_match != null)
            {
                _match.DamageShown -= OnDamage;
                _match.ShotShown -= OnShot;
            }
            SurfaceEffects.Stepped -= OnStep;
        }

        void OnStep(SimCharacter walker, float loudness)
        {
            // The player's own steps, team-mates' steps and any steps while dead show nothing.
            if (walker == _player ||
                _player.IsTeamMateOf(walker) || !ReplayHud.IsAlive(_player))
            {
                return;
            }

            // Loudness of 0.6 or more gives the full range; example: loudness 0.3 with the default
            // 30 m gives 30 * 0.5 = 15 m.
            float range = _footstepRange * Mathf.Clamp01(loudness / 0.6f);
            // Compares squared distances, avoiding a square root.
            if ((walker.transform.position - _player.transform.position).sqrMagnitude > range * range)
            {
                return;
            }

            // Restart this walker's marker rather than stacking a second one.
            foreach (var active in _steps)
            {
                if (active.Walker == walker)
                {
                    active.Age = 0f;
                    return;
                }
            }

            // Reuses a parked marker when one exists, otherwise builds a new one.
            var steps = _spareSteps.Count > 0 ? _spareSteps.Pop() : CreateSteps();
            steps.Walker = walker;
            steps.Age = 0f;
            steps.Root.gameObject.SetActive(true);
            _steps.Add(steps);
        }

        Steps CreateSteps()
        {
            var root = new GameObject("Steps", typeof(RectTransform)).GetComponent<RectTransform>();
            root.SetParent(_root, false);

            // The footstep arc is 70% of the hit arc: 210 for the default size of 300.
            var arc = HudElements.Image(root, "Arc", _footstepColor, new Vector2(_size * 0.7f, _size * 0.7f));
            arc.sprite = HudElements.Arc;

            var icon = HudElements.Image(root, "Footprints", _footstepColor, new Vector2(54f, 54f));
            icon.sprite = HudElements.Footprints;
            // Just outside the segment's outer edge, on its own centreline.
            icon.rectTransform.anchoredPosition = new Vector2(0f, _size * 0.7f * 0.48f + 30f);
            return new Steps { Root = root, Arc = arc, Icon = icon };
        }

        void Recycle(Steps steps)
        {
            steps.Walker = null;
            steps.Root.gameObject.SetActive(false);
            _spareSteps.Push(steps);
        }

        void OnDamage(DamageEvent damage)
        {
            // Ignores damage dealt to anyone else, damage with instigator id 0, and damage the
            // player dealt to themselves.
            if (damage.TargetId != _player.EntityId || damage.InstigatorId == 0 ||
                damage.InstigatorId == _player.EntityId)
            {
                return;
            }

            // An instigator that the match cannot resolve to a character shows no arc.
            if (!_match.TryGet(damage.InstigatorId, out SimCharacter shooter))
            {
                return;
            }
            Show(shooter.EntityId, ReplayHud.PositionOf(shooter), false);
        }

        void OnShot(ShotEvent shot)
        {
            // Only the first pellet of a shot counts, so a multi-pellet shot opens one arc; events
            // flagged Impact, the player's own shots, team-mates' shots and shots while the player
            // is dead are skipped.
            if (!shot.FirstPellet || shot.Impact || shot.ShooterId == _player.EntityId ||
                !ReplayHud.IsAlive(_player) || _match.AreTeamMates(shot.ShooterId, _player.EntityId))
            {
                return;
            }

            if ((shot.Origin - ReplayHud.PositionOf(_player)).sqrMagnitude > _gunfireRange * _gunfireRange)
            {
                return;
            }
            Show(shot.ShooterId, shot.Origin, true);
        }

        // One active arc per shooter: a new shot from the same shooter refreshes it.
        void Show(int shooter, Vector3 from, bool gunfire)
        {
            for (int i = 0; i < _hits.Count; i++)
            {
                if (_hits[i].Shooter == shooter)
                {
                    var refreshed = _hits[i];
                    refreshed.From = from;
                    refreshed.Age = 0f;
                    // Example: a heard-shot arc (true) refreshed by damage (false) becomes false,
                    // and a damage arc refreshed by gunfire stays false.
                    refreshed.Gunfire &= gunfire;
                    _hits[i] = refreshed;
                    return;
                }
            }

            var arc = _spare.Count > 0 ? _spare.Pop() : Create();
            arc.gameObject.SetActive(true);
            _hits.Add(new Hit { Arc = arc, From = from, Age = 0f, Gunfire = gunfire, Shooter = shooter });
        }

        Image Create()
        {
            var image = HudElements.Image(_root, "Arc", _color, new Vector2(_size, _size));
            image.sprite = HudElements.Arc;
            // Pivot at centre so Z-rotation swings the arc around the player rather than its corner.
            image.rectTransform.pivot = new Vector2(.5f, .5f);
            return image;
        }

        void LateUpdate()
        {
            // Camera yaw first, then the input's, then the character's own.
            var camera = Camera.main;
            // Example: with no main camera and no input source, the character's own Y rotation is
            // used.
            float yaw = camera != null ? camera.transform.eulerAngles.y
                      : _input != null ? _input.Yaw
                      : _player.transform.eulerAngles.y;
            Vector3 position = ReplayHud.PositionOf(_player);

            // Walks backwards so RemoveAt does not shift entries still to be visited.
            for (int i = _hits.Count - 1; i >= 0; i--)
            {
                var hit = _hits[i];
                hit.Age += Time.deltaTime;
                if (hit.Age >= _duration)
                {
                    hit.Arc.gameObject.SetActive(false);
                    _spare.Push(hit.Arc);
                    _hits.RemoveAt(i);
                    continue;
                }

                Vector3 delta = hit.From - position;
                // Atan2(x, z) gives a compass bearing with 0 along +Z and 90 along +X; a source
                // one metre to +X gives 90.
                float bearing = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
                // DeltaAngle gives the signed difference in -180..180; it is negated because a
                // positive UI Z rotation turns counter-clockwise. Example: yaw 0, bearing 90 gives
                // -90, turning the arc clockwise toward the right.
                hit.Arc.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -Mathf.DeltaAngle(yaw, bearing));
                var colour = hit.Gunfire ? _gunfireColor : _color;
                // Heard-only arcs draw at 85% size, inside the ring of real hits.
                hit.Arc.rectTransform.localScale = Vector3.one * (hit.Gunfire ? 0.85f : 1f);
                // Example with duration 1.2: alpha stays full until age 0.6, and at age 0.9 it is
                // (0.3 / 0.6) = 0.5, so halved.
                colour.a *= 1f - Mathf.Clamp01((hit.Age - _duration * 0.5f) / (_duration * 0.5f));
                hit.Arc.color = colour;
                _hits[i] = hit;
            }

            for (int i = _steps.Count - 1; i >= 0; i--)
            {
                var steps = _steps[i];
                steps.Age += Time.deltaTime;
                // A walker that is gone or dead drops its marker before the timer ends.
                if (steps.Age >= _footstepDuration || steps.Walker == null || !steps.Walker.IsAlive)
                {
                    Recycle(steps);
                    _steps.RemoveAt(i);
                    continue;
                }

                Vector3 delta = steps.Walker.transform.position - position;
                float bearing = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
                float offset = -Mathf.DeltaAngle(yaw, bearing);
                // Rotating the root swings the arc and icon children together around the centre.
                steps.Root.localRotation = Quaternion.Euler(0f, 0f, offset);
                // Counter-rotate the icon so it stays upright on screen.
                steps.Icon.rectTransform.localRotation = Quaternion.Euler(0f, 0f, -offset);
                var colour = _footstepColor;
                // Same fade as the hit arcs: full alpha for the first half of _footstepDuration,
                // then a linear fall to zero.
                colour.a *= 1f - Mathf.Clamp01((steps.Age - _footstepDuration * 0.5f) / (_footstepDuration * 0.5f));
                steps.Arc.color = colour;
                steps.Icon.color = colour;
            }
        }
    }
}
