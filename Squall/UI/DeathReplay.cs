/*
 * Plays a replay in three stages. Play checks a window of recorded ticks around the elimination
 * and captures the live state it will override: death poses, the camera target, enabled piece
 * renderers and canvas states. It then pauses an offline simulation and draws the first frame at
 * once. Update moves a fractional tick cursor forward by frame time. Show blends characters and
 * cars between the two ticks around the cursor and fires each recorded event once as the cursor
 * passes it. Finish undoes what Play captured and then calls the completion callback.
 */
using System;
using System.Collections.Generic;
using Squall.Input;
using Squall.Characters;
using Squall.Characters.Presentation;
using Squall.Simulation;
using Squall.Vehicles;
using Squall.Vehicles.Presentation;
using Squall.Weapons.Presentation;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Squall.UI
{
    /// <summary>
    /// Plays back the last seconds before an elimination from what a <see cref="ReplayRecorder"/>
    /// kept, with the camera following the eliminated character, and shows a caption strip with
    /// a progress bar. Offline it pauses the live match underneath while it plays
    /// (<c>MatchSimulation.Paused</c>); the jump key skips it.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class DeathReplay : MonoBehaviour
    {
        /// <summary>
        /// Window length in seconds, turned into ticks with the match tick rate; at 30 ticks per
        /// second that is 300 ticks before the elimination and 45 after.
        /// </summary>
        public const float SecondsBefore = 10f;
        public const float SecondsAfter = 1.5f;

        /// <summary>
        /// Skip presses in the first 0.4 seconds of playback, measured by _age, are ignored.
        /// </summary>
        const float SkipDelay = 0.4f;

        public bool Playing { get; private set; }

        ReplayRecorder _recorder;
        MatchSimulation _match;
        PlayerInputSource _input;
        Action _done;

        /// <summary>
        /// The integer part picks the earlier recorded frame and the fraction is the blend toward
        /// the next one.
        /// </summary>
        double _view;          // ticks
        long _start, _end;
        /// <summary>
        /// Starts at _start - 1, so events recorded at _start itself fire on the first Show.
        /// </summary>
        long _fired;           // events at ticks <= this have played
        float _age;

        PlayerCameraRig _rig;
        CharacterPresenter _rigTarget;
        PresentationLod _lod;
        ProjectileEffects _projectileEffects;
        readonly List<(ReplayRecorder.PieceRecord, Renderer)> _hiddenRenderers = new List<(ReplayRecorder.PieceRecord, Renderer)>();
        // The presenter of each recorded character, by index into recorder.Characters.
        CharacterPresenter[] _presenters;
        /// <summary>
        /// The death variant read from the animator for characters already shown dead when Play
        /// ran, and null for the rest; Finish hands it back through EndReplay.
        /// </summary>
        int?[] _liveVariants;
        // The view of each recorded car, by index into recorder.Cars.
        CarView[] _carViews;
        static readonly string[] LiveOnly = { "BuildHUD", "VehicleHUD", "KillFeedHUD", "SpectatorHUD" };
        /// <summary>
        /// Each hidden live-only canvas paired with its enabled flag from before the replay, so
        /// RestoreHud puts back exactly that flag.
        /// </summary>
        readonly List<(Canvas, bool)> _canvases = new List<(Canvas, bool)>();

        InputAction _skip;

        // The caption strip.
        RectTransform _root;
        TextMeshProUGUI _title, _hint;
        Image _progress;

        // ---------- Playing it back ----------

        public bool Play(ReplayRecorder recorder, MatchSimulation match, SimCharacter follow,
                         long eliminationTick, string title, PlayerInputSource input, Action done)
        {
            // Rejects the call before any field changes, so a refused Play leaves the live match
            // untouched.
            if (Playing || recorder == null || match == null || follow == null) return false;

            int rate = match.Clock.TickRate;
            // Example at 30 ticks per second with an elimination at tick 1000 and the oldest kept
            // tick 850: _start = max(850, 700) = 850; with the newest tick 1020, _end = min(1020,
            // 1045) = 1020.
            _start = Math.Max(recorder.OldestTick, eliminationTick - (long)(SecondsBefore * rate));
            _end = Math.Min(recorder.NewestTick, eliminationTick + (long)(SecondsAfter * rate));
            // A window shorter than one second of ticks is refused.
            if (_end - _start < rate) return false;

            CharacterPresenter presenter = PresenterOf(follow);
            if (presenter == null) return false;

            // From here on Play always succeeds, so Finish must run to undo what follows.
            Playing = true;
            MapHud map = UnityEngine.Object.FindAnyObjectByType<MapHud>();
            if (map != null && map.FullOpen) map.SetFull(false);
            _recorder = recorder;
            _match = match;
            _input = input;
            _done = done;
            _view = _start;
            _fired = _start - 1;
            _age = 0f;
            // A networked match keeps simulating underneath; only an offline one is paused.
            if (!_match.Networked) _match.Paused = true;

            // Remember the death pose of everyone already shown dead, so it can be put back
            // when the replay ends.
            IReadOnlyList<SimCharacter> characters = recorder.Characters;
            _presenters = new CharacterPresenter[characters.Count];
            _liveVariants = new int?[characters.Count];
            for (int i = 0; i < characters.Count; i++)
            {
                CharacterPresenter p = PresenterOf(characters[i]);
                _presenters[i] = p;
                _liveVariants[i] = p != null && p.ShownDead && p.Animator != null
                    ? p.Animator.GetInteger(CharacterAnimatorParams.DeathVariant)
                    : (int?)null;
            }

            // Cars: find the view of each recorded car.
            IReadOnlyList<Car> cars = recorder.Cars;
            _carViews = new CarView[cars.Count];
            // Matches views to recorded cars by reference; a view whose car was not recorded is
            // ignored, and a recorded car with no view stays null and is skipped by Show.
            foreach (CarView view in UnityEngine.Object.FindObjectsByType<CarView>(FindObjectsInactive.Exclude))
                for (int i = 0; i < cars.Count; i++)
                    if (view.Car == cars[i]) _carViews[i] = view;

            _projectileEffects = UnityEngine.Object.FindAnyObjectByType<ProjectileEffects>();
            // Rounds in flight now belong to the live match; take them down before replaying.
            if (_projectileEffects != null) _projectileEffects.ClearProjectiles();

            // A piece placed after the replay starts is hidden until it goes up.
            _hiddenRenderers.Clear();
            foreach (ReplayRecorder.PieceRecord record in recorder.Pieces)
            {
                // Only pieces placed after the window starts need hiding; a null piece is skipped.
                if (record.Piece == null || record.PlacedTick <= _start) continue;
                // Only renderers enabled now are captured, so Finish does not switch on renderers
                // that were already off.
                foreach (Renderer r in record.Piece.GetComponentsInChildren<Renderer>())
                    if (r.enabled) _hiddenRenderers.Add((record, r));
            }

            // Camera and detail levels follow them.
            Camera cam = Camera.main;
            _rig = cam != null ? cam.GetComponent<PlayerCameraRig>() : null;
            if (_rig != null)
            {
                // The previous target is saved before Follow replaces it, so Finish can hand the
                // camera back.
                _rigTarget = _rig.Target;
                _rig.Follow(presenter);
            }
            _lod = UnityEngine.Object.FindAnyObjectByType<PresentationLod>();
            if (_lod != null) _lod.Configure(presenter);

            ReplayHud.Begin(recorder, match, _start);
            WatchWithHud(follow);
            BuildUi();
            _title.text = "<color=#FF5050>REPLAY</color>   " + title;
            // With no input source the action is null, and only Skip can cut the replay short.
            _skip = input != null && input.Actions != null ? input.Actions.FindAction("Player/Jump") : null;
            _hint.text = "[" + ControlBindings.Display("Jump", "SPACE") + "]  SKIP";
            Show();              // before the first frame, so none of the match shows through
            return true;
        }

        /// <summary>
        /// Does nothing when no replay is playing.
        /// </summary>
        public void Skip()
        {
            if (Playing) Finish();
        }

        void Update()
        {
            if (!Playing) return;

            float dt = Time.deltaTime;
            _age += dt;
            bool skip = _age >= SkipDelay && _skip != null && _skip.WasPressedThisFrame();
            // At 60 frames per second and 30 ticks per second, the cursor moves about 0.5 ticks
            // per frame.
            _view += dt * _match.Clock.TickRate;

            // Once the cursor reaches _end, Finish runs instead of drawing that frame.
            if (skip || _view >= _end)
                Finish();
            else
                Show();
        }

        // ---------- One frame ----------

        void Show()
        {
            // Example: _view 812.3 gives lower 812, upper 813 and alpha 0.3; at the end of the
            // window upper is clamped to _end.
            long lower = (long)Math.Floor(_view);
            long upper = Math.Min(lower + 1, _end);
            float alpha = (float)(_view - lower);

            // The HUD snaps to the nearer whole tick: 812 in that example.
            ReplayHud.Show(alpha < 0.5f ? lower : upper);

            for (int i = 0; i < _presenters.Length; i++)
            {
                CharacterPresenter presenter = _presenters[i];
                if (presenter == null) continue;
                // A character missing a frame at either tick keeps whatever it showed before.
                if (!_recorder.TryGetFrame(i, lower, out var a)) continue;
                if (!_recorder.TryGetFrame(i, upper, out var b)) continue;

                CharacterSnapshot shown = CharacterSnapshot.Lerp(a.State, b.State, alpha);
                // Aiming, held item and rarity come from the later frame b and are not blended.
                presenter.ShowReplay(shown, b.Aiming);
                presenter.ShowDead(!shown.Alive, DeathVariantOf(presenter.Character));
                if (presenter.HeldItem is CharacterWeaponsView weapons)
                    weapons.ShowReplayItem(b.Item, b.Rarity);
            }

            for (int i = 0; i < _carViews.Length; i++)
            {
                CarView view = _carViews[i];
                if (view == null) continue;
                if (!_recorder.TryGetCarPose(i, lower, out var from)) continue;
                if (!_recorder.TryGetCarPose(i, upper, out var to)) continue;
                // ReplayPose overrides the simulated pose until Finish sets it back to null.
                view.ReplayPose = new Car.Pose
                {
                    Position = Vector3.Lerp(from.Position, to.Position, alpha),
                    Rotation = Quaternion.Slerp(from.Rotation, to.Rotation, alpha),
                    Speed = Mathf.Lerp(from.Speed, to.Speed, alpha),
                    Steer = Mathf.Lerp(from.Steer, to.Steer, alpha),
                };
            }

            if (_projectileEffects != null)
            {
                // Projectiles are taken at the later tick, and alpha is passed on for the effects
                // to blend with.
                _projectileEffects.ReplayProjectiles = _recorder.Flying(upper);
                _projectileEffects.ReplayAlpha = alpha;
            }

            // _fired only grows, and each FireEvents range (after, upTo] starts where the last one
            // ended, so each event fires once.
            if (upper > _fired)
            {
                FireEvents(_fired, upper);
                _fired = upper;
            }

            IReadOnlyList<ReplayRecorder.PieceRecord> pieces = _recorder.Pieces;
            for (int i = 0; i < pieces.Count; i++)
            {
                ReplayRecorder.PieceRecord record = pieces[i];
                // A piece counts as standing from its placed tick up to, but not including, its
                // destroyed tick.
                bool shown = record.PlacedTick <= upper && record.DestroyedTick > upper;
                // SetActive is called only when the visibility changes.
                if (record.Copy != null && record.Copy.activeSelf != shown) record.Copy.SetActive(shown);
            }
            foreach ((ReplayRecorder.PieceRecord piece, Renderer renderer) hidden in _hiddenRenderers)
            {
                if (hidden.renderer != null)
                    hidden.renderer.enabled = hidden.piece.PlacedTick <= upper && hidden.piece.DestroyedTick > upper;
            }

            if (_progress != null)
                _progress.fillAmount = Mathf.Clamp01((float)((_view - _start) / Math.Max(1, _end - _start)));
        }

        /// <summary>
        /// Scans every recorded list in full and plays the entries whose tick lies in (after,
        /// upTo]. Shots, explosions, damage, projectile ends and eliminations are played in that
        /// order.
        /// </summary>
        void FireEvents(long after, long upTo)
        {
            var shots = _recorder.Shots;
            for (int i = 0; i < shots.Count; i++)
            {
                (long tick, ShotEvent shot) = shots[i];
                if (tick <= after || tick > upTo) continue;
                _match.ShowReplayedShot(shot);
            }

            var explosions = _recorder.Explosions;
            for (int i = 0; i < explosions.Count; i++)
            {
                (long tick, ExplosionEvent explosion) = explosions[i];
                if (tick <= after || tick > upTo) continue;
                _match.ShowReplayedExplosion(explosion);
            }

            var damage = _recorder.Damage;
            for (int i = 0; i < damage.Count; i++)
            {
                (long tick, DamageEvent dmg) = damage[i];
                if (tick <= after || tick > upTo) continue;
                _match.ShowReplayedDamage(dmg);
            }

            if (_projectileEffects != null)
            {
                IReadOnlyList<ReplayRecorder.ProjectileEnd> ends = _recorder.ProjectileEnds;
                for (int i = 0; i < ends.Count; i++)
                {
                    ReplayRecorder.ProjectileEnd end = ends[i];
                    if (end.Tick <= after || end.Tick > upTo) continue;
                    _projectileEffects.ShowReplayedEnd(end.Projectile, end.Point);
                }
            }

            ReplayHud.ShowEliminations(after, upTo);
        }

        void Finish()
        {
            // Cleared first, so Update stops and Skip turns into a no-op while the rest is undone.
            Playing = false;

            for (int i = 0; i < _presenters.Length; i++)
            {
                CharacterPresenter presenter = _presenters[i];
                if (presenter == null) continue;
                // Gets the death variant captured at Play (null for characters alive then) and the
                // recorded one, falling back to 0.
                presenter.EndReplay(_liveVariants[i], DeathVariantOf(presenter.Character));
                if (presenter.HeldItem is CharacterWeaponsView weapons) weapons.EndReplay();
            }

            // Back to where the simulation has them.
            foreach (CarView view in _carViews)
                if (view != null) view.ReplayPose = null;

            if (_projectileEffects != null)
            {
                _projectileEffects.ReplayProjectiles = null;
                // Replay projectiles are dropped, so no replayed round carries over into live
                // play.
                _projectileEffects.ClearProjectiles();
            }
            // Every captured renderer is switched back on, whatever Show last set it to.
            foreach ((ReplayRecorder.PieceRecord, Renderer) hidden in _hiddenRenderers)
                if (hidden.Item2 != null) hidden.Item2.enabled = true;
            _hiddenRenderers.Clear();
            foreach (ReplayRecorder.PieceRecord record in _recorder.Pieces)
                if (record.Copy != null) record.Copy.SetActive(false);

            if (_rig != null) _rig.Follow(_rigTarget);
            // Detail levels are reconfigured only when there was a camera target to return to.
            if (_lod != null && _rigTarget != null) _lod.Configure(_rigTarget);
            ReplayHud.End();
            // Passing null points the HUD back and skips the canvas hiding in WatchWithHud.
            WatchWithHud(null);
            RestoreHud();

            if (_root != null) _root.gameObject.SetActive(false);
            if (!_match.Networked) _match.Paused = false;

            // _done is cleared before the callback runs. Playing is already false, so the callback
            // may call Play again, and the new callback it stores is not wiped afterwards.
            Action next = _done;
            _done = null;
            next?.Invoke();
        }

        int DeathVariantOf(SimCharacter character)
        {
            int variant = character != null ? _recorder.DeathVariantOf(character.EntityId) : -1;
            // A negative recorded variant, including the -1 used for a null character, becomes 0.
            return variant >= 0 ? variant : 0;
        }

        static CharacterPresenter PresenterOf(SimCharacter character)
        {
            // Linear search of all presenters; returns null when none shows this character.
            foreach (CharacterPresenter p in CharacterPresenter.All)
                if (p != null && p.Character == character) return p;
            return null;
        }

        // Points every HUD element at the followed character (null points them back), and
        // hides the root canvases that only belong to live play while the replay runs.
        void WatchWithHud(SimCharacter character)
        {
            // Every active IHudTarget is pointed at the character, or back when it is null.
            foreach (MonoBehaviour behaviour in
                     UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Exclude))
                if (behaviour is IHudTarget target) target.Watch(character);

            if (character == null) return;
            _canvases.Clear();
            foreach (Canvas canvas in UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude))
            {
                // Only root canvases whose name is in LiveOnly are hidden.
                if (!canvas.isRootCanvas || Array.IndexOf(LiveOnly, canvas.name) < 0) continue;
                _canvases.Add((canvas, canvas.enabled));
                canvas.enabled = false;
            }
        }

        void RestoreHud()
        {
            foreach ((Canvas canvas, bool enabled) in _canvases)
                if (canvas != null) canvas.enabled = enabled;
            _canvases.Clear();
        }

        // ---------- Caption ----------

        void BuildUi()
        {
            // Later replays reuse the strip built the first time, only reactivating it.
            if (_root != null) { _root.gameObject.SetActive(true); return; }

            _root = HudElements.Canvas(transform, "ReplayHUD", 14);
            _title = HudElements.Text(_root, "Title", 30f, TextAlignmentOptions.Center);
            HudElements.Anchor(_title.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 250f), new Vector2(760f, 44f));

            Image track = HudElements.Image(_root, "Track", new Color(1f, 1f, 1f, 0.2f), new Vector2(600f, 6f));
            HudElements.Anchor(track.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 222f), new Vector2(600f, 6f));
            // The fill is stretched over the whole track, and Show drives its fillAmount.
            _progress = HudElements.Fill(track.transform, "Progress", Color.white, new Vector2(600f, 6f));
            _progress.rectTransform.anchorMin = Vector2.zero;
            _progress.rectTransform.anchorMax = Vector2.one;
            _progress.rectTransform.offsetMin = _progress.rectTransform.offsetMax = Vector2.zero;

            _hint = HudElements.Text(_root, "Hint", 20f, TextAlignmentOptions.Center);
            HudElements.Anchor(_hint.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 186f), new Vector2(600f, 30f));
            _hint.color = new Color(1f, 1f, 1f, 0.8f);
        }
    }
}
