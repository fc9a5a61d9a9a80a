/*
 * Draws the heads-up display for one watched character: crosshair, scope, hit markers, floating
 * damage numbers, health and shield bars, ammo, an elimination counter, messages and a stats line.
 * BuildUi creates every element once in Awake. Match events subscribed in OnEnable only record
 * state: hit-marker timer, a pending hit sound, new damage numbers and a flashed message.
 * LateUpdate then plays, animates and fades that state in a fixed order each frame. Watch switches
 * the watched character, and ReplayHud supplies position, vitals and recorded frames so live and
 * replayed characters are read through the same calls.
 */
using System.Collections.Generic;
using Squall.Audio;
using Squall.Characters;
using Squall.Input;
using Squall.Net;
using Squall.Simulation;
using Squall.Weapons;
using Squall.World;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Squall.UI
{
    /// <summary>
    /// Runtime HUD: crosshair, hit markers, floating damage numbers, health/shield bars, ammo
    /// count and elimination feed. The whole interface is built from code so a prefab is not
    /// required; values are layered on top of <see cref="HudStyle"/>.
    /// </summary>
    [DefaultExecutionOrder(200)]
    public sealed class PlayerHud : MonoBehaviour, IHudTarget
    {
        /// <summary>
        /// The character whose view is shown; Watch replaces it, and _own remembers the first one
        /// so it can be handed back.
        /// </summary>
        [SerializeField] private SimCharacter _player;
        [SerializeField] private PlayerCameraRig _rig;
        /// <summary>
        /// Read by Awake through BuildUi, so it must be assigned before Awake runs.
        /// </summary>
        [SerializeField] private HudStyle _style;
        [SerializeField, Tooltip("Shows FPS, speed, movement mode and tick (toggle with F1).")]
        private bool _showStats = true;

        /// <summary>
        /// Root of the built canvas; its rect height scales the crosshair gap, and damage numbers
        /// are placed in its local space.
        /// </summary>
        private RectTransform _root;
        private ScopeOverlay _scope;
        /// <summary>
        /// Damage numbers on screen. Each label is either in this list while visible or in
        /// _freeNumbers while inactive, never both.
        /// </summary>
        private readonly List<DamageNumber> _numbers = new List<DamageNumber>();
        private readonly Queue<TextMeshProUGUI> _freeNumbers = new Queue<TextMeshProUGUI>();

        private Image[] _crosshair = new Image[4];
        private Image _dot;
        private Image[] _hitMarker = new Image[4];
        private Image _healthFill;
        private Image _shieldFill;
        private TextMeshProUGUI _healthText;
        private TextMeshProUGUI _shieldText;
        private TextMeshProUGUI _ammoText;
        private TextMeshProUGUI _messageText;
        private TextMeshProUGUI _counterText;
        private TextMeshProUGUI _statsText;
        private CharacterWeapons _weapons;
        private Squall.Simulation.MatchSimulation _match;
        /// <summary>
        /// Starts far beyond any marker duration under 99 seconds, so the hit marker is hidden
        /// until the first hit.
        /// </summary>
        private float _hitTime = 99f;
        private float _hitScale;
        /// <summary>
        /// At 99 the fade formula in UpdateStatus clamps the message alpha to zero, so no stale
        /// message shows at start.
        /// </summary>
        private float _messageTime = 99f;
        /// <summary>
        /// Seeded by Watch from the standings and raised by ShowElimination; the counter badge
        /// shows it every frame.
        /// </summary>
        private int _eliminations;
        private float _fps;
        /// <summary>
        /// Null until the first Watch call, then the spawn character that a null argument returns
        /// to.
        /// </summary>
        private SimCharacter _own;
        private Squall.Weapons.ProjectileSystem _projectiles;
        // Ids whose incoming near-miss has already cracked — a shell crosses several frames.
        private readonly HashSet<int> _whizzed = new HashSet<int>();
        /// <summary>
        /// Hit sound queued by OnDamage and played at most once per frame by PlayHitSound, which
        /// also clears it.
        /// </summary>
        private SoundSet _hitSound;
        // The killing blow lands the same frame as the knock notice; one sound, not both.
        private int _knockedFrame = -1;

        /// <summary>Assigns the watched character; call before <see cref="Watch"/> when
        /// constructing the hud in code.</summary>
        public void Configure(SimCharacter player, PlayerCameraRig rig, HudStyle style)
        {
            // Only stores the references; Awake and BuildUi read _player and _style, so this must
            // run before Awake.
            _player = player;
            _rig = rig;
            _style = style;
        }

        private void Awake()
        {
            // Weapons are cached per watched character; Watch refreshes this when the character
            // changes.
            _weapons = _player.GetComponent<CharacterWeapons>();
            BuildUi();
        }

        // Shows another participant's eyes — spectating, or watching a replay.
        public void Watch(SimCharacter character)
        {
            // The spawn character keeps its local weapons and vitals for as long as the
            // match runs, so handing it back must reattach its own components — not clear
            // the panel the way a dead replay fighter does.
            if (_own == null) _own = _player;
            // A null argument returns the view to the spawn character kept in _own.
            _player = character != null ? character : _own;
            _weapons = _player.GetComponent<CharacterWeapons>();
            // Hides any hit marker left over from the previous character.
            _hitTime = 99f;

            // The archivist's package counts from zero; a live watch reads the standings.
            var flow = Object.FindAnyObjectByType<MatchFlow>();
            // The counter restarts from the watched character's own tally; without a MatchFlow the
            // standings value falls back to zero.
            _eliminations = ReplayHud.EliminationsOf(_player,
                flow != null ? flow.ResultOf(_player.EntityId).Eliminations : 0);
            // Shell ids and a queued hit sound belong to the previous character's view, so neither
            // may carry over.
            _whizzed.Clear();
            _hitSound = null;
        }

        // Feedback is reported as simulation facts, never by polling health.
        private void OnEnable()
        {
            // Falls back to the current simulation when the character has no match; with neither,
            // no event, not even the replay bus, is subscribed.
            _match = _player.Match != null ? _player.Match : Squall.Simulation.MatchSimulation.Current;
            if (_match == null) return;
            _match.DamageShown += OnDamage;
            _match.Eliminated += OnEliminated;
            _match.ShotShown += OnShot;
            _match.Knocked += OnKnocked;
            // A recorded elimination is broadcast to every HUD through the replay bus.
            ReplayHud.EliminationShown += OnEliminated;
        }

        private void OnDisable()
        {
            // Removing a handler that was never added has no effect on a C# event, so this runs
            // even when OnEnable returned early.
            ReplayHud.EliminationShown -= OnEliminated;
            if (_match == null) return;
            _match.DamageShown -= OnDamage;
            _match.Eliminated -= OnEliminated;
            _match.ShotShown -= OnShot;
            _match.Knocked -= OnKnocked;
        }

        private void OnDamage(DamageEvent damage)
        {
            // Only hits dealt by the watched player to someone else produce feedback; self-damage
            // and others' hits are dropped.
            if (damage.InstigatorId != _player.EntityId || damage.TargetId == _player.EntityId) return;

            bool headshot = damage.Zone == HitZone.Head;
            // Colour priority is elimination, then headshot, then body hit.
            ShowHitMarker(damage.Eliminated
                ? _style.EliminationColor
                : headshot ? _style.HeadshotColor : _style.BodyHitColor);
            // An eliminating hit queues no hit sound; only non-lethal hits do.
            if (!damage.Eliminated) _hitSound = headshot ? _style.HeadshotSound : _style.HitSound;

            // Shield and health each get their own number. For 30 shield and 20 health damage,
            // "30" spawns at the hit point and "20" 0.25 m above it so they do not overlap.
            if (damage.ShieldDamage > 0)
                SpawnNumber(damage.ShieldDamage, damage.Point, _style.ShieldDamageColor, 1f);
            if (damage.HealthDamage > 0)
            {
                Vector3 offset = damage.ShieldDamage > 0 ? Vector3.up * 0.25f : Vector3.zero;
                SpawnNumber(damage.HealthDamage, damage.Point + offset,
                    headshot ? _style.HeadshotDamageColor : _style.HealthDamageColor, headshot ? 1.25f : 1f);
            }
        }

        // A shot by someone else that passes close to the watched player's head plays a
        // near-miss crack at the closest point of its path.
        private void OnShot(ShotEvent shot)
        {
            if (_style.NearMissSound == null || shot.Launched || shot.Impact
                || shot.ShooterId == _player.EntityId || shot.TargetId == _player.EntityId
                || !ReplayHud.IsAlive(_player)) return;

            // The ear is taken as 1.6 m above the character's position.
            Vector3 head = ReplayHud.PositionOf(_player) + Vector3.up * 1.6f;
            Vector3 path = shot.End - shot.Origin;
            float reach = path.magnitude;
            // Paths under a metre are ignored, which also keeps the division by reach away from
            // zero.
            if (reach < 1f) return;

            // Projects the head onto the shot path, clamped to the segment. Origin (0,0,0), end
            // (100,0,0), head (40,1.6,2): along is 40 and the nearest point is (40,0,0).
            float along = Mathf.Clamp(Vector3.Dot(head - shot.Origin, path / reach), 0f, reach);
            // Ignored close to the muzzle, where the shot is leaving the gun, not passing anyone.
            if (along < 5f) return;
            Vector3 near = shot.Origin + path / reach * along;
            // Compares squared distances to avoid a square root.
            if ((near - head).sqrMagnitude < _style.NearMissDistance * _style.NearMissDistance)
                AudioPlayer.Play(_style.NearMissSound, near);
        }

        // A sniper firing at another player never hands this client a shot event — only the
        // shooter and the victim do — so a spectator's ear has to work the incoming shell out
        // from its path every frame it is live.
        private void CheckProjectileNearMisses()
        {
            if (_match == null || _style.NearMissSound == null || !ReplayHud.IsAlive(_player)) return;
            // Looked up lazily once a match exists; it stays null, and the check is skipped, until
            // one is found.
            if (_projectiles == null) _projectiles = Squall.Weapons.ProjectileSystem.For(_match);
            if (_projectiles == null) return;

            var shells = ReplayHud.Flying(_projectiles.Active);

            // With nothing flying every cracked id is forgotten; while shells are in the air their
            // ids stay so each cracks only once.
            if (shells.Count == 0) { _whizzed.Clear(); return; }

            Vector3 head = ReplayHud.PositionOf(_player) + Vector3.up * 1.6f;
            float threshold = _style.NearMissDistance;
            for (int i = 0; i < shells.Count; i++)
            {
                var shell = shells[i];
                // Skips the watched player's own shells, anything with an explosion radius, and
                // shells that already cracked.
                if (shell.ShooterId == _player.EntityId || shell.Weapon.ExplosionRadius > 0f
                    || _whizzed.Contains(shell.Id)) continue;

                // Capsules and heavies are a few metres from the gun; a shell crossing inside
                // five metres of its origin is leaving it, not passing anyone.
                if ((shell.Position - shell.Origin).sqrMagnitude < 25f) continue;

                // The closest point on the segment it travelled this step, so a round crossing
                // in one frame cannot slip past the check by landing between samples.
                Vector3 travelled = shell.Position - shell.PreviousPosition;
                float length = travelled.magnitude;
                // A step shorter than a millimetre is treated as a point at the current position;
                // otherwise the head is projected onto the step segment.
                Vector3 nearest = length < 0.001f
                    ? shell.Position
                    : shell.PreviousPosition
                      + travelled / length * Mathf.Clamp(Vector3.Dot(head - shell.PreviousPosition, travelled / length), 0f, length);

                if ((nearest - head).sqrMagnitude >= threshold * threshold) continue;

                // Recorded before playing so later frames of the same shell are skipped.
                _whizzed.Add(shell.Id);
                AudioPlayer.Play(_style.NearMissSound, nearest);
            }
        }

        /// <summary>
        /// Kills by other players, teammate kills and the watched player's own death all take the
        /// first branch; only a death of the watched player shows anything there.
        /// </summary>
        private void OnEliminated(EliminationEvent elimination)
        {
            // Own elimination count comes from hits dealt to other players.
            if (elimination.InstigatorId != _player.EntityId || elimination.TargetId == _player.EntityId
                || _match.AreTeamMates(elimination.InstigatorId, elimination.TargetId))
            {
                // The watched player's own elimination is flashed as a message.
                if (elimination.TargetId == _player.EntityId)
                    ShowMessage(_own == null || _player == _own ? "YOU WERE ELIMINATED"
                        : _player.DisplayName.ToUpperInvariant() + " WAS ELIMINATED", _style.EliminationColor);
                return;
            }

            ShowElimination(elimination.TargetId, elimination.Headshot);
        }

        private void OnKnocked(KnockEvent knock)
        {
            // Knocks count only when the watched player downs an opponent.
            if (knock.TargetId == _player.EntityId || knock.InstigatorId != _player.EntityId
                || _match.AreTeamMates(knock.InstigatorId, knock.TargetId)) return;

            // Falls back to "target" when the id is not found in the match.
            string name = _match.TryGet<SimCharacter>(knock.TargetId, out var target) ? target.DisplayName : "target";
            ShowMessage("KNOCKED " + name.ToUpperInvariant(), _style.KnockedColor);
            ShowHitMarker(_style.KnockedColor);
            // Clearing the queued sound and stamping the frame makes PlayHitSound skip any hit
            // sound from this frame, so the knock plays alone.
            _hitSound = null;
            _knockedFrame = Time.frameCount;
            // Without a dedicated knock sound the elimination sound is used.
            AudioPlayer.Play(_style.KnockSound != null ? _style.KnockSound : _style.EliminationSound,
                _rig.transform.position);
        }

        // Hit sounds are played once per frame here rather than in OnDamage, and skipped on
        // the frame a knock sound already played.
        private void PlayHitSound()
        {
            // A hit queued on the same frame as a knock is dropped, not deferred; the field is
            // cleared either way.
            if (_hitSound != null && _knockedFrame != Time.frameCount)
                AudioPlayer.Play(_hitSound, _rig.transform.position);
            _hitSound = null;
        }

        private void ShowElimination(int targetId, bool headshot)
        {
            _eliminations++;
            string name = _match.TryGet<SimCharacter>(targetId, out var target) ? target.DisplayName : "target";
            ShowMessage(headshot ? "ELIMINATED " + name.ToUpperInvariant() + "  (HEADSHOT)"
                : "ELIMINATED " + name.ToUpperInvariant(), headshot ? _style.HeadshotColor : Color.white);
            AudioPlayer.Play(_style.EliminationSound, _rig.transform.position);
        }

        private void LateUpdate()
        {
            float dt = Time.unscaledDeltaTime;
            // Moves 5% of the way toward the instantaneous rate each frame, so the readout settles
            // over many frames; the Max keeps a zero delta from dividing by zero.
            _fps = Mathf.Lerp(_fps, 1f / Mathf.Max(dt, 0.0001f), 0.05f);

            var keys = Keyboard.current;
            // Keyboard.current is null when no keyboard is present, so the toggle is skipped then.
            if (keys != null && keys.f1Key.wasPressedThisFrame) _showStats = !_showStats;

            // Sounds come first, followed by the visuals, then the shell check, which needs the
            // watched player's current position.
            PlayHitSound();
            UpdateCrosshair();
            UpdateHitMarker(dt);
            UpdateNumbers(dt);
            UpdateStatus(dt);
            CheckProjectileNearMisses();
        }

        private void UpdateCrosshair()
        {
            // A spectated or replayed character is seen through its recorded equipment, so the
            // cross and scope describe that person's gun rather than the local soldier's.
            bool recorded = ReplayHud.TryFrame(_player, out var view);
            // A recorded frame supplies the item shown; otherwise the live weapon component is
            // used.
            WeaponDefinition weapon = recorded
                ? view.Item as WeaponDefinition
                : _weapons != null && _weapons.Weapon != null ? _weapons.Weapon.Definition : null;

            // Recorded characters show the crosshair only when alive and not knocked; live ones
            // when standing, and only with a weapon.
            bool visible = (recorded ? view.State.Alive && !view.State.Knocked : _player.IsStanding)
                && weapon != null;

            bool scoped = visible && _rig.Scoped && weapon != null;
            var scopeWeapon = scoped ? weapon : null;
            // Scope field of view is the base divided by the zoom, never below 1: base 70 and
            // AimZoom 4 give 17.5. Projectile speed is passed only for projectile weapons,
            // otherwise 0.
            if (scopeWeapon != null)
                _scope.Show(true, _rig.BaseFieldOfView / Mathf.Max(1f, scopeWeapon.AimZoom),
                    scopeWeapon.Ballistics == Squall.Weapons.Ballistics.Projectile ? scopeWeapon.ProjectileSpeed : 0f,
                    scopeWeapon.ProjectileGravity,
                    _player.Movement != null ? _player.Movement.RunSpeed : 0f,
                    _player.Movement != null ? _player.Movement.SprintSpeed : 0f);
            else _scope.Show(false, 15.5f, 0f, 0f, 0f, 0f);

            // The cross and dot hide while scoped or free-looking.
            visible &= !scoped && !_rig.FreeLooking;
            // Interpolation alpha between simulation ticks, so the spread eases smoothly between
            // them; 1 when the character has no match.
            float alpha = _player.Match != null ? _player.Match.Clock.Alpha : 1f;
            // Recorded characters have no spread, which leaves the gap at its minimum.
            float theta = _weapons != null && !recorded
                ? Mathf.Lerp(_weapons.SpreadPrevious, _weapons.SpreadCurrent, alpha) : 0f;

            // The gap widens with the spread cone.
            float halfFov = _rig.Camera.fieldOfView * 0.5f * Mathf.Deg2Rad;
            // Converts the spread angle to pixels on screen. Spread 2°, field of view 60° and a
            // 1080 px root: tan 2° / tan 30° ≈ 0.0605, times 540 ≈ 33 px.
            float gap = Mathf.Tan(theta * Mathf.Deg2Rad) / Mathf.Tan(halfFov) * (_root.rect.height * 0.5f);
            gap = Mathf.Max(gap, _style.CrosshairMinGap);

            for (int i = 0; i < 4; i++)
            {
                _crosshair[i].enabled = visible;
                // Each line moves along its direction by the gap plus half its length, so its
                // inner end sits at the gap.
                _crosshair[i].rectTransform.anchoredPosition = CrosshairOffsets[i] * (gap + _style.CrosshairLineLength * 0.5f);
            }
            _dot.enabled = visible;
        }

        private void ShowHitMarker(Color color)
        {
            _hitTime = 0f;
            // The marker pops to 1.6 times its size and eases back in UpdateHitMarker.
            _hitScale = 1.6f;
            foreach (Image image in _hitMarker) image.color = color;
        }

        private void UpdateHitMarker(float dt)
        {
            _hitTime += dt;
            bool active = _hitTime < _style.HitMarkerDuration;
            // Exponential ease independent of frame rate; at 60 fps about 34% of the remaining
            // distance closes each frame.
            _hitScale = Mathf.Lerp(_hitScale, 1f, 1f - Mathf.Exp(-25f * dt));
            // Multiplying by 1.5 keeps the alpha at full for the first third of the duration
            // before fading linearly.
            float fade = active ? 1f - _hitTime / _style.HitMarkerDuration : 0f;

            for (int i = 0; i < 4; i++)
            {
                Image image = _hitMarker[i];
                image.enabled = active;
                Color color = image.color;
                color.a = Mathf.Clamp01(fade * 1.5f);
                image.color = color;

                // Ticks sit on the diagonals 45°, 135°, 225° and 315°, matching the -45° + 90°
                // rotations set in BuildUi so each points outward.
                float angle = 45f + 90f * i;
                Vector2 direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
                image.rectTransform.anchoredPosition = direction * (_style.HitMarkerSize * _hitScale);
            }
        }

        private void SpawnNumber(int value, Vector3 world, Color color, float scale)
        {
            // Reuses a pooled label when one is free; otherwise a new one is created and later
            // returned to the pool.
            var text = _freeNumbers.Count > 0
                ? _freeNumbers.Dequeue()
                : CreateText("DamageNumber", _style.DamageNumberSize, TextAlignmentOptions.Center);
            text.text = value.ToString();
            text.color = color;
            // Size is reset on every spawn because pooled labels keep the scale of their last use;
            // headshots are 1.25 times larger.
            text.fontSize = _style.DamageNumberSize * scale;
            text.gameObject.SetActive(true);

            _numbers.Add(new DamageNumber
            {
                Text = text,
                World = world + new Vector3(Random.Range(-0.2f, 0.2f), 0.15f, Random.Range(-0.2f, 0.2f)),
                Age = 0f
            });
        }

        private void UpdateNumbers(float dt)
        {
            Camera camera = _rig.Camera;
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = _numbers.Count - 1; i >= 0; i--)
            {
                DamageNumber number = _numbers[i];
                number.Age += dt;

                float t = number.Age / _style.DamageNumberDuration;
                // The square root makes the rise fast at first and slow near the end.
                Vector3 world = number.World + Vector3.up * (_style.DamageNumberRise * Mathf.Sqrt(Mathf.Clamp01(t)));
                Vector3 screen = camera.WorldToScreenPoint(world);

                // Expired numbers and those behind the camera are hidden and returned to the pool.
                if (t >= 1f || screen.z <= 0f)
                {
                    number.Text.gameObject.SetActive(false);
                    _freeNumbers.Enqueue(number.Text);
                    _numbers.RemoveAt(i);
                    continue;
                }

                // World-to-screen keeps the numbers readable at any resolution.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(_root, screen, null, out Vector2 local);
                number.Text.rectTransform.anchoredPosition = local;

                // Pops to 1.5 times its size at spawn and decays back toward 1 within a fraction
                // of a second.
                float scale = 1f + 0.5f * Mathf.Exp(-number.Age * 18f);
                number.Text.rectTransform.localScale = Vector3.one * scale;

                Color color = number.Text.color;
                // Fully opaque for the first 70% of its life, then linear fade: t = 0.85 gives
                // alpha 0.5.
                color.a = t < 0.7f ? 1f : 1f - (t - 0.7f) / 0.3f;
                number.Text.color = color;
                // DamageNumber is a struct, so the changed copy must be written back or its age
                // would never advance.
                _numbers[i] = number;
            }
        }

        private void UpdateStatus(float dt)
        {
            Squall.Simulation.Vitals vitals = ReplayHud.VitalsOf(_player);
            // A zero maximum yields an empty bar rather than a division by zero.
            _healthFill.fillAmount = vitals.MaxHealth > 0 ? (float)vitals.Health / vitals.MaxHealth : 0f;
            _healthFill.color = vitals.Knocked ? _style.KnockedColor : _style.HealthColor;
            _shieldFill.fillAmount = vitals.MaxShield > 0 ? (float)vitals.Shield / vitals.MaxShield : 0f;
            _healthText.text = vitals.Health.ToString();
            _shieldText.text = vitals.Shield.ToString();

            WeaponState weapon = _weapons != null ? _weapons.Weapon : null;
            // A replayed or spectated player's ammo and reload come from the recorded frame.
            if (ReplayHud.TryFrame(_player, out ReplayRecorder.CharacterFrame view))
            {
                _ammoText.text = view.Item is WeaponDefinition definition && definition.UsesAmmo && view.Magazine >= 0
                    ? view.Reloading ? $"<size=70%>RELOADING</size>\n{view.Magazine} <size=60%>/ {view.Reserve}</size>"
                                  : $"{view.Magazine} <size=60%>/ {view.Reserve}</size>"
                    : string.Empty;
            }
            else if (weapon == null || !weapon.Definition.UsesAmmo) _ammoText.text = string.Empty;
            else
            {
                string reserve = _weapons.ReserveAmmo.ToString();
                _ammoText.text = weapon.Reloading
                    ? $"<size=70%>RELOADING</size>\n{weapon.Magazine} <size=60%>/ {reserve}</size>"
                    : $"{weapon.Magazine} <size=60%>/ {reserve}</size>";
            }

            _counterText.text = _eliminations.ToString();

            _messageTime += dt;
            // Messages stay fully visible for 1.5 s, then fade out over 0.5 s.
            _messageText.alpha = _messageTime < 1.5f ? 1f : Mathf.Clamp01(1f - (_messageTime - 1.5f) / 0.5f);

            // F1 toggles the line; its text is rebuilt only while shown.
            _statsText.gameObject.SetActive(_showStats);
            if (_showStats)
            {
                // Horizontal speed only.
                var snapshot = _player.Current;
                float speed = new Vector2(snapshot.Velocity.x, snapshot.Velocity.z).magnitude;
                _statsText.text = $"{_fps:0} fps   {speed:0.0} m/s   {snapshot.Mode}" +
                    $"{(snapshot.Crouched ? " crouched" : "")}{(snapshot.Sprinting ? " sprinting" : "")}   tick {snapshot.Tick}";
            }
        }

        private void ShowMessage(string message, Color color)
        {
            _messageText.text = message;
            _messageText.color = color;
            _messageTime = 0f;
        }

        // Construction

        private void BuildUi()
        {
            _root = HudElements.Canvas(transform, "HUD", 10);
            _scope = new ScopeOverlay(_root);

            for (int i = 0; i < 4; i++)
            {
                // The first two lines are tall and narrow for up and down in CrosshairOffsets; the
                // last two are wide for left and right.
                Vector2 size = i < 2
                    ? new Vector2(_style.CrosshairLineWidth, _style.CrosshairLineLength)
                    : new Vector2(_style.CrosshairLineLength, _style.CrosshairLineWidth);
                _crosshair[i] = CreateImage($"Crosshair{i}", _style.CrosshairColor, size);

                _hitMarker[i] = CreateImage($"HitMarker{i}", Color.white, new Vector2(3f, 12f));
                // Rotated so the 3×12 tick lies along the diagonal it is pushed out on.
                _hitMarker[i].rectTransform.localRotation = Quaternion.Euler(0f, 0f, -45f + 90f * i);
                _hitMarker[i].enabled = false;
            }

            _dot = CreateImage("CrosshairDot", _style.CrosshairColor, new Vector2(3f, 3f));

            // Both bars anchor at the bottom-left corner, the shield bar 40 px above the health
            // bar.
            _healthFill = CreateBar("Health", new Vector2(60f, 60f), _style.HealthColor, out _healthText);
            _shieldFill = CreateBar("Shield", new Vector2(60f, 100f), _style.ShieldColor, out _shieldText);

            _ammoText = CreateText("Ammo", 44f, TextAlignmentOptions.BottomRight);
            Anchor(_ammoText.rectTransform, new Vector2(1f, 0f), new Vector2(-40f, 170f), new Vector2(400f, 120f));

            _messageText = CreateText("Message", 30f, TextAlignmentOptions.Center);
            Anchor(_messageText.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, -170f), new Vector2(1200f, 60f));
            _messageText.alpha = 0f;

            _counterText = Squall.UI.HudElements.Badge(_root, "Eliminations", Squall.UI.HudElements.Skull, new Vector2(-40f, -24f), Squall.UI.HudElements.BadgeSize);
            _statsText = CreateText("Stats", 20f, TextAlignmentOptions.TopLeft);
            Anchor(_statsText.rectTransform, new Vector2(0f, 1f), new Vector2(30f, -24f), new Vector2(1200f, 30f));
            _statsText.color = new Color(1f, 1f, 1f, 0.75f);
        }

        private Image CreateImage(string name, Color color, Vector2 size)
        {
            return Squall.UI.HudElements.Image(_root, name, color, size);
        }

        /// <summary>
        /// Builds a dark backing, an inset fill 4 px inside it and a label to its right; the fill
        /// is returned for fillAmount updates and the label through the out parameter.
        /// </summary>
        private Image CreateBar(string name, Vector2 position, Color color, out TextMeshProUGUI label)
        {
            Image back = CreateImage(name + "Back", new Color(0f, 0f, 0f, 0.45f), new Vector2(360f, 26f));
            Anchor(back.rectTransform, Vector2.zero, position, new Vector2(360f, 26f));

            Image fill = Squall.UI.HudElements.Fill(back.transform, name + "Fill", color, new Vector2(352f, 18f));
            Anchor(fill.rectTransform, Vector2.zero, new Vector2(4f, 4f), new Vector2(352f, 18f));

            label = Squall.UI.HudElements.Text(back.transform, name + "Label", 22f, TextAlignmentOptions.Left);
            Anchor(label.rectTransform, Vector2.zero, new Vector2(368f, 0f), new Vector2(80f, 26f));
            return fill;
        }

        private TextMeshProUGUI CreateText(string name, float size, TextAlignmentOptions alignment)
        {
            return Squall.UI.HudElements.Text(_root, name, size, alignment);
        }

        private static void Anchor(RectTransform rect, Vector2 anchor, Vector2 position, Vector2 size)
        {
            Squall.UI.HudElements.Anchor(rect, anchor, position, size);
        }

        /// <summary>
        /// Order matches the sizes chosen in BuildUi: up and down first, then left and right.
        /// </summary>
        private static readonly Vector2[] CrosshairOffsets =
        {
            Vector2.up, Vector2.down, Vector2.left, Vector2.right
        };

        /// <summary>
        /// Kept by value in _numbers; UpdateNumbers writes each updated copy back.
        /// </summary>
        private struct DamageNumber
        {
            public TextMeshProUGUI Text;
            public Vector3 World;
            public float Age;
        }
    }
}
