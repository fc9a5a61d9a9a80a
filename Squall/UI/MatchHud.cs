/*
 * Drives the in-match overlay: storm countdown and tint, movement prompts, timed messages, the
 * final words after elimination, and a result panel that is rebuilt in code. OnEnable subscribes
 * to the match, supply-drop and flow events, and OnDisable removes them; the storm is subscribed
 * later from LateUpdate, once the match has one. LateUpdate runs the timers that lead from the
 * death text to spectating or the result panel. It also freezes the replay recorder shortly after
 * a knock or elimination and refreshes cached text only when its key tuple changes.
 * SetResultsShown is the gate for the panel and for the cursor lock, and WatchDeath suspends the
 * spectator camera around a replay.
 */
namespace Squall.UI;

using System;
using System.Collections.Generic;
using Squall.Audio;
using Squall.Characters;
using Squall.Input;
using Squall.Items;
using Squall.Net;
using Squall.Online;
using Squall.Simulation;
using Squall.Vehicles;
using Squall.World;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>Match overlay: storm state, warnings and elimination/result screens. It is built
/// in code.</summary>
[DefaultExecutionOrder(200)]
public sealed class MatchHud : MonoBehaviour, IHudTarget
{
    /// <summary>
    /// Serialized so a scene can wire these directly; Configure overwrites the same fields from
    /// code.
    /// </summary>
    [SerializeField] private SimCharacter _player;
    [SerializeField] private HudStyle _style;
    [SerializeField] private MatchFlow _flow;
    [SerializeField] private SoundSet _stormWarning;
    [SerializeField] private SoundSet _stormDamage;
    [SerializeField] private SoundSet _supplyIncoming;
    [SerializeField] private SoundSet _victory;
    [SerializeField] private SoundSet _defeat;
    /// <summary>
    /// The alpha is the tint's strength while outside the storm; UpdateStorm adds up to 0.3 more
    /// while the damage flash is fresh.
    /// </summary>
    [SerializeField] private Color _stormTint = new(0.45f, 0.15f, 0.7f, 0.12f);

    /// <summary>
    /// Canvas created by BuildUi; the result panel is parented under it and destroyed and recreated
    /// on each rebuild.
    /// </summary>
    private RectTransform _root;
    private TMPro.TextMeshProUGUI _stormText;
    private TMPro.TextMeshProUGUI _promptText;
    private TMPro.TextMeshProUGUI _messageText;
    private TMPro.TextMeshProUGUI _deathText;
    private Image _tint;
    private GameObject _results;

    private MatchSimulation _match;
    private IStorm _storm;
    private SupplyDropSystem _drops;
    /// <summary>
    /// Set to 1 by a storm hit on the watched character, then lowered by 2.5 per second in
    /// UpdateStorm, so one flash fades in 0.4 s.
    /// </summary>
    private float _damageFlash;
    /// <summary>
    /// Starts high so the message fade reads as finished: at 99 the alpha formula gives Clamp01(1 -
    /// 96.5 / 0.5) = 0.
    /// </summary>
    private float _messageAge = 99f;
    private MatchStats _stats;
    private MatchStats _mateStats;
    private SimCharacter _mate;
    private SpectatorCamera _spectator;
    private PlayerInputSource _input;
    /// <summary>
    /// Unscaled-time deadline for the end of the death pause; -1 means none pending, and LateUpdate
    /// only acts on values above 0.
    /// </summary>
    private float _spectateAt = -1f;
    /// <summary>
    /// Unscaled-time deadline for opening the results after a placement arrives while spectating;
    /// -1 means none.
    /// </summary>
    private float _resultsAt = -1f;
    private string _deathCause = string.Empty;
    /// <summary>
    /// Records the match continuously. It is frozen once the player is out, so a death replay still
    /// has the moments around the elimination.
    /// </summary>
    private ReplayRecorder _recorder;
    /// <summary>
    /// Frozen copy of the recorder taken shortly after an enemy knock, so a later bleed-out can
    /// replay the knock itself.
    /// </summary>
    private ReplayRecorder _knockRecording;
    private DeathReplay _replay;
    private bool _won;
    private bool _out;
    /// <summary>
    /// One tick past the elimination; LateUpdate freezes the recorder once the clock reaches this
    /// plus the look-ahead.
    /// </summary>
    private long _outTick;
    private bool _recorderFrozen;
    /// <summary>
    /// Tick just after an enemy knock on the player, or -1 when no knock is being remembered;
    /// paired with _knockedBy.
    /// </summary>
    private long _knockTick = -1L;
    private int _knockedBy;
    private bool _conditionsShown;
    /// <summary>
    /// Set when the player joined a match that was already decided; OnPlaced then ignores
    /// placements for them.
    /// </summary>
    private bool _late;
    private SimCharacter _lateFirst;
    /// <summary>
    /// True from a late join until the pause menu is gone and the spectator camera can start.
    /// </summary>
    private bool _lateWaiting;

    /// <summary>
    /// Awake sets up the stats, spectator, recorder and team HUD only if _player is already set
    /// when it runs, so the player must be assigned before then for those parts to exist.
    /// </summary>
    public void Configure(SimCharacter player, HudStyle style, MatchFlow flow,
                          SoundSet stormWarning, SoundSet stormDamage, SoundSet supplyIncoming,
                          SoundSet victory, SoundSet defeat)
    {
        _player = player;
        _style = style;
        _flow = flow;
        _stormWarning = stormWarning;
        _stormDamage = stormDamage;
        _supplyIncoming = supplyIncoming;
        _victory = victory;
        _defeat = defeat;
    }

    /// <summary>How long the final words stay up on their own.</summary>
    private const float DeathPause = 2.5f;

    /// <summary>Match time after which the match conditions are announced.</summary>
    private const double ConditionsMessageAt = 3d;

    /// <summary>
    /// BuildUi runs before the player check, so the text and tint fields exist even with no player;
    /// LateUpdate and UpdateStorm write to them unconditionally.
    /// </summary>
    private void Awake()
    {
        BuildUi();

        // Without a player there is nothing to follow.
        if (_player == null)
        {
            return;
        }

        _input = _player.GetComponent<PlayerInputSource>();
        // Per-player components live on this same object; MatchStats feeds the numbers on the
        // result cards and details.
        _stats = gameObject.AddComponent<MatchStats>();
        _stats.Configure(_player);
        _spectator = gameObject.AddComponent<SpectatorCamera>();
        _spectator.Configure(_player, _flow, _style);
        // The spectator camera's watch-death request is routed to WatchDeath, which checks on its
        // own whether a replay is possible.
        _spectator.WatchDeathRequested += WatchDeath;
        _recorder = gameObject.AddComponent<ReplayRecorder>();
        _replay = gameObject.AddComponent<DeathReplay>();
        gameObject.AddComponent<TeamHud>().Configure(_player, _style);
    }

    /// <summary>
    /// Each enable picks the match again and subscribes; OnDisable undoes every subscription made
    /// here.
    /// </summary>
    private void OnEnable()
    {
        // A character can be told the match directly; everything else finds the one in the scene.
        _match = _player != null && _player.Match != null ? _player.Match : MatchSimulation.Current;
        if (_match != null)
        {
            _match.DamageApplied += OnDamage;
            _match.Eliminated += OnEliminated;
            _match.Knocked += OnKnocked;
            _match.Revived += OnRevived;
            // The static late-arrival event is only subscribed when a match exists, and OnDisable
            // removes it under the same condition.
            ClientMatch.ArrivedLate += WatchFromTheStart;
            if (_recorder != null)
            {
                _recorder.Configure(_match, ReplayRecorder.DefaultSeconds);
            }

            // The supply-drop system is optional on the match object; without it no supply
            // messages appear.
            _drops = _match.GetComponent<SupplyDropSystem>();
            if (_drops != null)
            {
                _drops.Spawned += OnDropSpawned;
            }
        }

        if (_flow != null)
        {
            _flow.Placed += OnPlaced;
            _flow.Ended += OnEnded;
        }

        ControlBindings.Changed += OnBindingsChanged;
        // Bindings may have changed while disabled, so the next UpdatePrompt rebuilds the prompt
        // even if its key is unchanged.
        _promptStale = true;
    }

    /// <summary>
    /// Clearing _storm lets LateUpdate subscribe to the storm again after the next enable.
    /// </summary>
    private void OnDisable()
    {
        if (_match != null)
        {
            _match.DamageApplied -= OnDamage;
            _match.Eliminated -= OnEliminated;
            _match.Knocked -= OnKnocked;
            _match.Revived -= OnRevived;
            ClientMatch.ArrivedLate -= WatchFromTheStart;
        }

        if (_drops != null)
        {
            _drops.Spawned -= OnDropSpawned;
        }

        if (_flow != null)
        {
            _flow.Placed -= OnPlaced;
            _flow.Ended -= OnEnded;
        }

        if (_storm != null)
        {
            _storm.PhaseStarted -= OnPhaseStarted;
            _storm.ShrinkStarted -= OnShrinkStarted;
            _storm = null;
        }

        if (_input != null)
        {
            // ToggleResults is added only once the player is out, by OnEliminated or
            // WatchFromTheStart.
            _input.InventoryRequested -= ToggleResults;
        }

        ControlBindings.Changed -= OnBindingsChanged;
    }

    /// <summary>
    /// Phase 1 gets no message. Later phases report either a skip or a newly marked circle; for
    /// example, phase 3 reached by skipping shows "...SKIPS TO PHASE 3".
    /// </summary>
    private void OnPhaseStarted(int phase)
    {
        if (phase > 1 && _storm.SkippedPhase)
        {
            ShowMessage($"FEW SURVIVORS LEFT: THE STORM SKIPS TO PHASE {phase}");
        }
        else if (phase > 1)
        {
            ShowMessage($"STORM PHASE {phase}: THE NEXT CIRCLE IS MARKED");
        }
    }

    private void OnShrinkStarted(int phase)
    {
        ShowMessage("THE STORM IS CLOSING IN");
        // Played at the world origin for every local listener, as the other HUD sounds are.
        AudioPlayer.Play(_stormWarning, Vector3.zero);
    }

    private void OnDropSpawned(SupplyDrop drop)
    {
        ShowMessage("SUPPLY DROP INCOMING");
        AudioPlayer.Play(_supplyIncoming, Vector3.zero);
    }

    /// <summary>
    /// Receives every damage event in the match; View is the spectated character when one is set,
    /// so storm hits on a watched mate also flash.
    /// </summary>
    private void OnDamage(DamageEvent damage)
    {
        // Storm damage to the watched character flashes the tint and plays a sound.
        if (damage.TargetId == View.EntityId && damage.Type == DamageType.Storm) { _damageFlash = 1f; AudioPlayer.Play(_stormDamage, Vector3.zero); }
    }

    /// <summary>
    /// Handles only the local player's first elimination; the _out guard makes a second event for
    /// the same player do nothing.
    /// </summary>
    private void OnEliminated(EliminationEvent elimination)
    {
        if (_player == null || elimination.TargetId != _player.EntityId || _out)
        {
            return;
        }

        _out = true;
        // The tick after the event; LateUpdate freezes the recorder a look-ahead later so the
        // recording also holds what followed.
        _outTick = _match.Clock.Tick + 1L;
        _deathCause = CauseOf(elimination.InstigatorId, elimination.Type);
        ShowDeathText();
        _deathText.alpha = 1f;
        // The death text stays up for DeathPause seconds of unscaled time, pushed back while
        // paused or replaying, before LateUpdate moves on.
        _spectateAt = Time.unscaledTime + DeathPause;
        // If the finishing blow came from someone other than the knocker, the knock recording no
        // longer matches the elimination and is dropped.
        if (_knockTick >= 0 && elimination.InstigatorId != _knockedBy)
        {
            ForgetKnock();
        }

        if (_input != null)
        {
            _input.LookBlocked = true;
        }

        if (_input != null)
        {
            // While out, inventory presses no longer open the inventory path here but toggle the
            // result panel or skip a replay.
            _input.InventoryRequested += ToggleResults;
        }
    }

    /// <summary>
    /// Remembers only knocks by a real, different, non-team enemy; a zero instigator, self knocks
    /// and team knocks leave any earlier knock state untouched.
    /// </summary>
    private void OnKnocked(KnockEvent knock)
    {
        if (_player == null || knock.TargetId != _player.EntityId || knock.InstigatorId == 0 ||
            knock.InstigatorId == _player.EntityId || _match.AreTeamMates(knock.InstigatorId, _player.EntityId))
        {
            return;
        }

        // One tick past the knock; LateUpdate takes the frozen copy once the clock is the
        // look-ahead past this.
        _knockTick = _match.Clock.Tick + 1L;
        _knockedBy = knock.InstigatorId;
    }

    /// <summary>Teammates dragged me out of it: the bleed-out never happened, so neither
    /// does the watchable replay.</summary>
    private void OnRevived(ReviveEvent revive)
    {
        if (_player != null && revive.TargetId == _player.EntityId)
        {
            ForgetKnock();
        }
    }

    /// <summary>
    /// Resets the knock state and destroys the frozen copy component, so ReplayTick falls back to
    /// the elimination records.
    /// </summary>
    private void ForgetKnock()
    {
        _knockTick = -1L;
        if (_knockRecording != null)
        {
            Destroy(_knockRecording);
        }

        _knockRecording = null;
    }

    /// <summary>They joined with the match already over: there is nothing left to play, only
    /// to watch it. May be null if nobody is still standing.</summary>
    private void WatchFromTheStart(SimCharacter first)
    {
        if (_out || _player == null)
        {
            return;
        }

        // Setting _late makes OnPlaced ignore this player's placement, so no defeat sound or death
        // text follows.
        _late = _out = true;
        _outTick = _match.Clock.Tick + 1L;
        if (_input != null)
        {
            _input.LookBlocked = true;
            _input.InventoryRequested += ToggleResults;
        }

        _lateFirst = first;
        _lateWaiting = true;
        BeginLateWatch();
    }

    /// <summary>Waits for the loading screen to leave: the cursor has to lock somewhere.</summary>
    private void BeginLateWatch()
    {
        if (!_lateWaiting || PauseMenu.GamePaused)
        {
            return;
        }

        _lateWaiting = false;
        if (_spectator != null)
        {
            // A first character who has died since the event is replaced by null, leaving the
            // spectator to choose.
            _spectator.Begin(_lateFirst != null && _lateFirst.IsAlive ? _lateFirst : null);
        }

        _lateFirst = null;
        // Closing the panel through SetResultsShown also relocks the cursor for the camera.
        SetResultsShown(false);
    }

    /// <summary>
    /// Called for every combatant's placement; only the local player's matters here.
    /// </summary>
    private void OnPlaced(int entityId, int placement)
    {
        if (entityId != _player.EntityId || _late)
        {
            return;
        }

        AudioPlayer.Play(_defeat, Vector3.zero);
        // The death pause is over and the camera is already following the match, so the card is
        // delayed DeathPause seconds instead of interrupting the view.
        if (_spectator != null && _spectator.Active && _spectateAt < 0f)
        {
            // The match is still running around me, so I keep watching it: the card appears
            // once my camera is done.
            _resultsAt = Time.unscaledTime + DeathPause;
            return;
        }

        if (_out)
        {
            // The placement arrived after the final words went up: show it in them.
            ShowDeathText();
        }
    }

    /// <summary>
    /// Example with a killer: placement 4 of 12 in team mode gives "ELIMINATED  &lt;size=60%&gt;BY
    /// NAME&lt;/size&gt;" then "#4 of 12 teams". With no placement yet and a living mate, the
    /// second line names the mate; otherwise it is empty.
    /// </summary>
    private void ShowDeathText()
    {
        int placement = _flow.ResultOf(_player.EntityId).Placement;
        SimCharacter mate = FindMate();
        string standing = placement > 0
            ? $"\n<size=70%>#{placement} of {_flow.TeamCount}{TeamsWord}</size>"
            : mate != null && mate.IsAlive ? $"\n<size=55%>{mate.DisplayName.ToUpperInvariant()} FIGHTS ON</size>" : "";
        _deathText.text = $"ELIMINATED{(_deathCause.Length > 0 ? "  <size=60%>" + _deathCause + "</size>" : "")}{standing}";
    }

    /// <summary>
    /// Team id 0 is solo play, where the count is of players rather than teams.
    /// </summary>
    private string TeamsWord => _player.TeamId != 0 ? " teams" : "";

    /// <summary>
    /// Opens the result panel right away for a win, or for a dead player whose death pause has
    /// ended; while a replay plays, the replay's end callback decides instead.
    /// </summary>
    private void OnEnded(int winnerId)
    {
        _won = _flow.Won(_player);
        if (_spectateButton != null)
        {
            // Once the match has ended there is nothing left to spectate.
            _spectateButton.SetActive(false);
        }

        if (_won && !ReplayPlaying)
        {
            SetResultsShown(true);
        }
        else if (!_player.IsAlive && _spectateAt < 0f && !ReplayPlaying)
        {
            SetResultsShown(true);
        }
    }

    /// <summary>The character every display reads from: whoever is watched, with the player's
    /// HUD underneath. A duos player whose mate is still standing watches the match with it.</summary>
    private SimCharacter View => _watched != null ? _watched : _player;

    /// <summary>
    /// Set through Watch; null makes View fall back to the player.
    /// </summary>
    private SimCharacter _watched;

    /// <summary>Watches as that character instead (for instance, the mate).</summary>
    public void Watch(SimCharacter character) => _watched = character;

    /// <summary>Found once it spawns: the HUD is ready before the character is.</summary>
    private SimCharacter FindMate()
    {
        if (_mate != null || _flow == null || _player == null || _player.TeamId == 0)
        {
            return _mate;
        }

        _mate = _player.FindTeamMate();
        if (_mate != null && _mateStats == null)
        {
            _mateStats = gameObject.AddComponent<MatchStats>();
            _mateStats.Configure(_mate);
        }

        return _mate;
    }

    /// <summary>The whole team is out: no flow, the match is over, or the team has a placement.</summary>
    private bool TeamOut => _flow == null || _flow.IsOver || _flow.ResultOf(_player.EntityId).Placement > 0;

    /// <summary>Menus release the cursor: overlays own it while they are open.</summary>
    /// <param name="input">The local input source, or null if there is none.</param>
    public static void ReleaseMouse(PlayerInputSource input)
    {
        MatchHud hud = FindAnyObjectByType<MatchHud>();
        bool results = hud != null && hud._results != null && hud._results.activeSelf;
        bool spectating = results || (hud != null && (hud._spectateAt > 0f || hud.ReplayPlaying));
        if (input != null)
        {
            input.LookBlocked = spectating;
        }

        Cursor.lockState = results ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = results;
    }

    /// <summary>Inventory presses land here while out: they skip a playing replay, otherwise
    /// open the result panel, or close it while watching.</summary>
    private void ToggleResults()
    {
        // A replay takes priority: the press only skips it, and the replay's end callback then
        // decides about the panel.
        if (ReplayPlaying)
        {
            _replay.Skip();
            return;
        }

        // An open panel with no active spectator stays open, since there would be no view to
        // return to.
        if (_results == null || !_results.activeSelf)
        {
            // Closed: bring the panel up.
            SetResultsShown(true);
        }
        else if (_spectator != null && _spectator.Active)
        {
            // Open while watching: close it and hand the view back to the game.
            SetResultsShown(false);
        }
    }

    /// <summary>
    /// Container of the player and mate cards; hidden while a details view is shown.
    /// </summary>
    private GameObject _cards;
    private GameObject _details;
    /// <summary>
    /// Rebuilds the currently open details view; ShowResults invokes it after a rebuild so the view
    /// survives.
    /// </summary>
    private System.Action _reopenDetails;
    private GameObject _watchButton;
    private GameObject _spectateButton;
    private GameObject _lobbyButton;
    private bool _playedVictory;
    /// <summary>
    /// The ResultsState the panel was last built for; ShowResults and LateUpdate compare against it
    /// to decide on a rebuild.
    /// </summary>
    private (bool, int, bool, bool, bool) _resultsState;
    /// <summary>
    /// Below this height in metres, the skydiving prompt turns red.
    /// </summary>
    private const float LowDropHeight = 100f;

    /// <summary>
    /// Starts the camera only if it is not already running; the panel is closed in either case.
    /// Example: with a dead mate and an eliminator no longer in the match, the target is null and
    /// the spectator picks.
    /// </summary>
    private void Spectate()
    {
        if (_spectator != null && !_spectator.Active)
        {
            // If the mate is still standing, watch the match with it; otherwise watch whoever
            // eliminated me.
            SimCharacter mate = FindMate();
            CombatantResult result = _flow.ResultOf(_player.EntityId);
            SimCharacter target = mate != null && mate.IsAlive ? mate
                : _match.TryGet(result.EliminatedBy, out SimCharacter k) ? k : null;
            _spectator.Begin(target);
        }

        SetResultsShown(false);
    }

    private bool ReplayPlaying => _replay != null && _replay.Playing;

    public bool ResultsOpen => _results != null && _results.activeSelf;
    /// <summary>
    /// True only when ReplayTick finds a tick the recorder can still play.
    /// </summary>
    private bool CanReplay => _replay != null && _recorder != null && ReplayTick(out _, out _, out _) >= 0;

    /// <summary>The world tick to watch and who dealt the hit, or -1 with nothing to show.
    /// For a knock the recording is the bleed-out's own: the elimination event follows it.</summary>
    private long ReplayTick(out SimCharacter killer, out bool knock, out ReplayRecorder recording)
    {
        killer = null;
        knock = false;
        recording = _recorder;
        if (_recorder == null || _player == null || _player.IsAlive)
        {
            return -1L;
        }

        CombatantResult result = _flow.ResultOf(_player.EntityId);
        if (result.EliminatedBy == 0 || result.EliminatedBy == _player.EntityId
            || !_match.TryGet(result.EliminatedBy, out killer))
        {
            return -1L;
        }

        if (_knockTick >= 0 && result.EliminatedBy == _knockedBy)
        {
            knock = true;
            if (_knockRecording != null)
            {
                recording = _knockRecording;
            }

            return _knockTick >= recording.OldestTick ? _knockTick : -1L;
        }

        long tick = -1L;
        // Scans the whole list and keeps the last match, so repeated entries for the player
        // resolve to the latest tick.
        IReadOnlyList<(long Tick, EliminationEvent Event)> records = _recorder.Eliminations;
        for (int i = 0; i < records.Count; i++)
        {
            if (records[i].Event.TargetId == _player.EntityId)
            {
                tick = records[i].Tick;
            }
        }

        return tick;
    }

    /// <summary>
    /// CanReplay and the explicit tick check both guard against starting without something to show.
    /// </summary>
    private void WatchDeath()
    {
        if (ReplayPlaying || !CanReplay)
        {
            return;
        }

        long tick = ReplayTick(out SimCharacter killer, out bool knock, out ReplayRecorder recording);
        if (tick < 0)
        {
            return;
        }

        // The results screen goes up while the replay plays and is what appears afterwards.
        bool resultsOpen = _results != null && _results.activeSelf;
        // Captured before the replay so the end callback can tell whether the team went out while
        // it played.
        bool teamOut = TeamOut;
        if (resultsOpen)
        {
            _results.SetActive(false);
        }

        // The spectator camera is suspended while the replay plays and resumes when it ends.
        string banner = $"{(knock ? "KNOCKED" : "ELIMINATED")} BY {killer.DisplayName.ToUpperInvariant()}";
        if (_spectator != null)
        {
            _spectator.Suspend();
        }

        if (!_replay.Play(recording, _match, killer, tick, banner, _input,
            () => { if (_spectator != null) { _spectator.Resume(); } SetResultsShown(resultsOpen || (TeamOut && !teamOut) || _spectator == null || !_spectator.Active); }))
        {
            if (_spectator != null)
            {
                _spectator.Resume();
            }

            if (resultsOpen)
            {
                _results.SetActive(true);
            }
        }
    }

    /// <summary>The one way to open or close the result panel: closing ends the spectating
    /// effects too, and needs the lock back on the game.</summary>
    private void SetResultsShown(bool shown)
    {
        if (shown)
        {
            ShowResults(_won);
            _resultsAt = -1f;
            _deathText.alpha = 0f;
        }

        if (_results != null)
        {
            _results.SetActive(shown);
        }

        if (_spectator != null)
        {
            _spectator.MouseFree = !shown;
        }

        Cursor.lockState = shown ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = shown;
    }

    /// <summary>
    /// Runs after the default execution order so it reads simulation state already updated this
    /// frame. The lobby button and mate lookup come first, then the deferred late watch.
    /// </summary>
    private void LateUpdate()
    {
        if (_match == null)
        {
            return;
        }

        ShowLobbyButton();

        FindMate();
        BeginLateWatch();
        // Freeze a moment after the event, so the recording also holds what followed it.
        long aheadBy = (long)(1.5f * _match.Clock.TickRate) + 1L;
        // The knock copy is taken at most once, and only while the main recorder is still live,
        // because a frozen recorder no longer gains the knock's aftermath.
        if (_knockTick >= 0 && _knockRecording == null && !_recorderFrozen && _recorder != null
            && _match.Clock.Tick >= _knockTick + aheadBy)
        {
            _knockRecording = _recorder.FreezeCopy();
        }

        if (_out && _recorder != null && !_recorderFrozen && _match.Clock.Tick >= _outTick + aheadBy)
        {
            _recorder.Freeze();
            _recorderFrozen = true;
        }

        // Each deadline is pushed forward by the frame's duration, so paused or replayed time does
        // not count toward it.
        if (ReplayPlaying || PauseMenu.GamePaused)
        {
            // Paused or replaying: the waits are pushed back so they do not run out meanwhile.
            if (_spectateAt > 0f)
            {
                _spectateAt += Time.unscaledDeltaTime;
            }

            if (_resultsAt > 0f)
            {
                _resultsAt += Time.unscaledDeltaTime;
            }
        }
        else if (_spectateAt > 0f && Time.unscaledTime >= _spectateAt)
        {
            // The pause is over; the final words clear.
            _spectateAt = -1f;
            _deathText.alpha = 0f;
            SimCharacter mate = FindMate();
            if (!TeamOut && mate != null && mate.IsAlive && _spectator != null)
            {
                // The mate is still standing: watch the match with it, with the panel back
                // up whenever it was waiting.
                bool panelOpen = ResultsOpen;
                _spectator.Begin(mate);
                SetResultsShown(panelOpen);
            }
            else
            {
                SetResultsShown(true);
            }
        }
        else if (_resultsAt > 0f && Time.unscaledTime >= _resultsAt)
        {
            // The placement came in while spectating: the results show now.
            SetResultsShown(true);
        }

        // The open panel is rebuilt when what it shows has changed.
        if (ResultsOpen)
        {
            (bool, int, bool, bool, bool) now = ResultsState(_won);
            if (_resultsState != now)
            {
                ShowResults(_won);
            }
        }

        if (_results != null && _results.activeSelf && Cursor.lockState != CursorLockMode.None)
        {
            // Something may have relocked it underneath the result panel.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        // The match may create its storm after this HUD is enabled, so subscription is retried
        // each frame until one exists.
        if (_storm == null && _match.Storm != null)
        {
            _storm = _match.Storm;
            _storm.PhaseStarted += OnPhaseStarted;
            _storm.ShrinkStarted += OnShrinkStarted;
        }

        // Announced once, at the first frame at or past 3 s of match time, and skipped for clear
        // conditions.
        if (!_conditionsShown && _match.Clock.Time >= ConditionsMessageAt)
        {
            _conditionsShown = true;
            if (!_match.Conditions.Equals(MatchConditions.Clear))
            {
                ShowMessage(_match.Conditions.DisplayName);
            }
        }

        if (_spectator != null)
        {
            _spectator.CanWatchDeath = CanReplay;
        }

        float deltaTime = Time.unscaledDeltaTime;
        // Match time in seconds from ticks; the storm's stage end time is compared against it.
        UpdateStorm(_match.Clock.Tick * (double)_match.Clock.TickDelta, deltaTime);
        UpdatePrompt();

        _messageAge += deltaTime;
        // Full opacity for 2.5 s, then a linear fade over 0.5 s; at an age of 2.75 s the alpha is
        // 0.5.
        _messageText.alpha = _messageAge < DeathPause ? 1f
            : Mathf.Clamp01(1f - (_messageAge - DeathPause) / 0.5f);
    }

    // Rewriting the strings every frame would build garbage all match.
    private (int Phase, bool Shrinking, int Seconds, int Distance, string Bearing) _stormKey;

    /// <summary>
    /// An inactive storm clears the text, key and tint at once. Otherwise the countdown is clamped
    /// at zero; 125.7 s left reads "2:05".
    /// </summary>
    private void UpdateStorm(double now, float dt)
    {
        if (_storm == null || !_storm.Active)
        {
            _stormText.text = string.Empty;
            _stormKey = default;
            _tint.color = Color.clear;
            return;
        }

        float seconds = Mathf.Max(0f, (float)(_storm.StageEndTime - now));
        SimCharacter view = View;
        bool alive = ReplayHud.IsAlive(view);
        Vector3 position = ReplayHud.PositionOf(view);
        // Where to walk: only for someone on the ground who is outside the next safe zone.
        float toEdge = alive && !view.InTheAir ? position.DistanceOutside(_storm.NextCenter, _storm.NextRadius) : 0f;
        var key = (_storm.Phase, _storm.Shrinking, (int)seconds,
            toEdge > 0 ? Mathf.RoundToInt(toEdge) : -1, toEdge > 0 ? Bearing(_storm.NextCenter - position) : null);
        if (key != _stormKey)
        {
            _stormKey = key;
            string when = $"{(int)(seconds / 60f)}:{(int)(seconds % 60f):00}";
            // Shrinking: from now until it stops at its new radius. Waiting: until it starts.
            string line = _storm.Shrinking
                ? $"PHASE {_storm.Phase}  STORM CLOSING  {when}"
                : $"PHASE {_storm.Phase}  STORM CLOSES IN  {when}";
            if (toEdge > 0f)
            {
                line += $"\n<size=80%>SAFE ZONE  {key.Item4} m  {key.Item5}</size>";
            }

            _stormText.text = line;
        }

        // Dead, airborne or inside characters get a zero target alpha, so the tint fades out.
        bool outside = alive && _storm.IsOutside(position) && !view.InTheAir;
        _damageFlash = Mathf.Max(0f, _damageFlash - dt * 2.5f);
        Color tint = _stormTint;
        tint.a = outside ? _stormTint.a + 0.3f * _damageFlash : 0f;
        // The blend factor 1 - e^(-6·dt) makes fading independent of frame rate; at 60 fps about
        // 9.5% of the gap closes each frame.
        _tint.color = Color.Lerp(_tint.color, tint, 1f - Mathf.Exp(-6f * dt));
    }

    private static readonly string[] BearingNames =
        ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];

    /// <summary>
    /// Atan2(x, z) gives 0° along +z and 90° along +x. Adding 22.5° centres each 45° sector on its
    /// name. For example, (1, 0, 1) gives 67.5°, index 1, "NE", and (-1, 0, 0) gives -67.5°, which
    /// Repeat turns into 292.5°, index 6, "W".
    /// </summary>
    private static string Bearing(Vector3 direction)
    {
        float angle = Mathf.Repeat(Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg + 22.5f, 360f);
        return BearingNames[((int)(angle / 45f)) % 8];
    }

    private void OnBindingsChanged()
    {
        _promptStale = true;
    }

    // Prompt text is pure garbage if rewritten every frame; it is cached against the only
    // things that can change it and rebuilt the moment state or bindings move.
    private (bool, MoveMode, int, bool, bool) _promptKey;
    private bool _promptStale = true;

    /// <summary>
    /// Reads the player's own motor, not View, so a spectator's prompts never show. The skydiving
    /// text changes once per metre of height.
    /// </summary>
    private void UpdatePrompt()
    {
        if (_player == null)
        {
            return;
        }

        CharacterMotor motor = _player.Motor;
        bool dead = !_player.IsAlive;
        double now = _match.Clock.Tick * (double)_match.Clock.TickDelta;
        var key = (dead, motor.Mode, Mathf.RoundToInt(motor.HeightAboveGround),
            _player.Vehicle != null && _player.Vehicle.DoorsOpen(now), _player.Vehicle is ChairliftChair);
        if (!_promptStale && key == _promptKey)
        {
            return;
        }

        _promptKey = key;
        _promptStale = false;

        string prompt = string.Empty;
        if (!dead)
        {
            // The jump binding's display text, with a fallback label, wrapped in brackets; every
            // prompt uses the same action.
            string action = $"[{ControlBindings.Display("Jump", "SPACE")}]";
            prompt = motor.Mode switch
            {
                // In the vehicle the jump prompt waits for the doors.
                MoveMode.Riding => _player.Vehicle != null && _player.Vehicle.DoorsOpen(now)
                    ? action + "  JUMP" : "THE DOORS OPEN OVER THE ISLAND",
                MoveMode.Skydiving => motor.HeightAboveGround < LowDropHeight
                    ? $"<color=#FF4D40>{action}  OPEN GLIDER!     {key.Item3} m</color>"
                    : $"{action}  OPEN GLIDER     {key.Item3} m",
                MoveMode.Gliding => $"{action}  CLOSE GLIDER     {key.Item3} m",
                MoveMode.Seated when _player.Vehicle is ChairliftChair => action + "  JUMP OFF",
                MoveMode.Hanging => action + "  LET GO",
                _ => string.Empty
            };
        }

        _promptText.text = prompt;
    }

    /// <summary>
    /// A new message replaces the current one and restarts its full display time.
    /// </summary>
    private void ShowMessage(string message)
    {
        _messageText.text = message;
        _messageAge = 0f;
    }

    /// <summary>What the result panel's parts depend on; a change means rebuild.</summary>
    private (bool Won, int Placement, bool Mate, bool Over, bool Replay) ResultsState(bool won)
    {
        SimCharacter mate = FindMate();
        return (won, _flow.ResultOf(_player.EntityId).Placement, mate != null && mate.IsAlive,
            _flow.IsOver, CanReplay);
    }

    /// <summary>
    /// Rebuilds only when the panel is missing or its state changed. The old panel and everything
    /// in it are destroyed, and button references are cleared before being reassigned from the new
    /// buttons.
    /// </summary>
    private void ShowResults(bool won)
    {
        (bool, int, bool, bool, bool) state = ResultsState(won);
        if (_results != null && state == _resultsState)
        {
            return;
        }

        if (_results != null)
        {
            Destroy(_results);
        }

        // The reopen action is kept only if a details view existed, and it is invoked at the end
        // to recreate that view on the new panel.
        System.Action back = _details != null ? _reopenDetails : null;
        _details = null;
        _reopenDetails = null;
        _spectateButton = null;
        _watchButton = null;
        _resultsState = state;
        CombatantResult result = _flow.ResultOf(_player.EntityId);
        // The victory sound plays once per HUD, however often the panel is rebuilt.
        if (won && !_playedVictory)
        {
            _playedVictory = true;
            AudioPlayer.Play(_victory, Vector3.zero);
        }

        if (_input != null)
        {
            _input.LookBlocked = true;
        }

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        _results = new GameObject("Results", typeof(RectTransform), typeof(Image));
        _results.transform.SetParent(_root, false);
        _results.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.62f);
        RectTransform panel = (RectTransform)_results.transform;
        panel.anchorMin = Vector2.zero;
        panel.anchorMax = Vector2.one;
        panel.offsetMin = panel.offsetMax = Vector2.zero;

        TMPro.TextMeshProUGUI title = HudElements.Text(_results.transform, "Title", 84f,
            TMPro.TextAlignmentOptions.Center);
        HudElements.Anchor(title.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 380f), new Vector2(1400f, 110f));
        title.text = won ? "VICTORY!" : "ELIMINATED";
        title.color = won ? _style.HeadshotColor : Color.white;

        TMPro.TextMeshProUGUI placement = HudElements.Text(_results.transform, "Placement", 48f,
            TMPro.TextAlignmentOptions.Center);
        HudElements.Anchor(placement.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 300f), new Vector2(1000f, 60f));
        // A win shows at least #1 even if the placement is still 0; a loss with no placement means
        // the team is still playing.
        placement.text = won || result.Placement > 0
            ? $"#{Mathf.Max(1, result.Placement)} <size=60%>of {_flow.TeamCount}{TeamsWord}</size>"
            : "<size=60%>YOUR TEAM IS STILL IN</size>";

        _cards = new GameObject("Cards", typeof(RectTransform));
        _cards.transform.SetParent(_results.transform, false);
        HudElements.Anchor((RectTransform)_cards.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1200f, 520f));

        SimCharacter mate = FindMate();
        if (mate != null)
        {
            Card(_player, _stats, PartyMate.PlayerPortrait, "YOU", new Vector2(-220f, 0f));
            Card(mate, _mateStats, PartyMate.MatePortrait, mate.DisplayName.ToUpperInvariant(), new Vector2(220f, 0f));
        }
        else
        {
            Card(_player, _stats, PartyMate.PlayerPortrait, "YOU", Vector2.zero);
        }

        // The buttons centre themselves over the panel, whatever the order.
        bool alive = !won && !_flow.IsOver;
        var actions = new List<(string, UnityEngine.Events.UnityAction)>();
        if (alive)
        {
            actions.Add(("Spectate", Spectate));
        }
        if (CanReplay)
        {
            actions.Add(("Watch my death", WatchDeath));
        }
        if (!_match.Networked)
        {
            actions.Add(("Play again", () => GameScenes.Load(SceneManager.GetActiveScene().name)));
        }
        // Online, the host can take everyone back to the lobby; the others leave the room.
        var online = _match.Networked && NetSession.Instance != null
            ? NetSession.Instance.GetComponent<OnlineGame>() : null;
        bool host = online != null && online.Session.Current == NetSession.Role.Host;
        if (host)
        {
            actions.Add(("Back to lobby", online.ReturnToLobby));
        }

        actions.Add(((online != null && !host ? "Leave room" : "Main menu"), () => GameScenes.Load("MainMenu")));

        // Buttons are 390 apart and centred on zero; with three, they sit at -390, 0 and 390.
        float first = -(actions.Count - 1) * 195f;
        foreach ((string label, UnityEngine.Events.UnityAction action) in actions)
        {
            GameObject button = Button(_results.transform, label, new Vector2(first, -400f), action);
            if (label == "Spectate")
            {
                _spectateButton = button;
            }

            if (label == "Watch my death")
            {
                _watchButton = button;
            }

            if (label == "Back to lobby")
            {
                _lobbyButton = button;
            }

            first += 390f;
        }

        // An open details view is opened again after the rebuild.
        back?.Invoke();
    }

    /// <summary>
    /// Clicking a card opens its details. A missing portrait becomes a dim box with a generic
    /// person sprite.
    /// </summary>
    private void Card(SimCharacter character, MatchStats stats, Texture portrait, string name, Vector2 position)
    {
        CombatantResult result = _flow.ResultOf(character.EntityId);

        Image box = HudElements.Image(_cards.transform, "Card_" + name, new Color(1f, 1f, 1f, 0.12f), new Vector2(380f, 500f));
        HudElements.Anchor(box.rectTransform, new Vector2(0.5f, 0.5f), position, new Vector2(380f, 500f));
        box.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        box.raycastTarget = true;
        box.gameObject.AddComponent<Button>().onClick.AddListener(() => ShowDetails(character, stats, name));

        RawImage picture = new GameObject("Portrait", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
        picture.transform.SetParent(box.transform, false);
        picture.raycastTarget = false;
        HudElements.Anchor(picture.rectTransform, new Vector2(0.5f, 1f), new Vector2(0f, -14f), new Vector2(300f, 300f));
        picture.rectTransform.pivot = new Vector2(0.5f, 1f);
        if (portrait != null)
        {
            picture.texture = portrait;
        }
        else
        {
            picture.color = new Color(0f, 0f, 0f, 0.3f);
            Image person = HudElements.Image(picture.transform, "Person", new Color(1f, 1f, 1f, 0.6f), new Vector2(180f, 180f));
            person.sprite = HudElements.Person;
        }

        TMPro.TextMeshProUGUI nameText = HudElements.Text(box.transform, "Name", 34f, TMPro.TextAlignmentOptions.Center);
        HudElements.Anchor(nameText.rectTransform, new Vector2(0.5f, 1f),
            new Vector2(0f, -340f), new Vector2(360f, 44f));
        nameText.text = name;
        nameText.color = character == _player ? _style.HeadshotColor : _style.TeamColor;

        // Example for an out character: "OUT AT 3:12  ·  BY NAME". With an empty cause the
        // trailing separator is left behind, and TrimEnd strips the spaces and dot.
        string status = character.IsAlive
            ? (_flow.IsOver ? "STANDING AT THE END" : "STILL IN")
            : "OUT AT " + Clock(result.SurvivedTime) + "  ·  " + CauseOf(result.EliminatedBy, result.Cause);
        TMPro.TextMeshProUGUI statusText = HudElements.Text(box.transform, "Status", 18f, TMPro.TextAlignmentOptions.Center);
        HudElements.Anchor(statusText.rectTransform, new Vector2(0.5f, 1f),
            new Vector2(0f, -380f), new Vector2(360f, 26f));
        statusText.text = status.TrimEnd(' ', '·');
        statusText.color = new Color(1f, 1f, 1f, 0.7f);

        TMPro.TextMeshProUGUI numbers = HudElements.Text(box.transform, "Numbers", 24f, TMPro.TextAlignmentOptions.Center);
        HudElements.Anchor(numbers.rectTransform, new Vector2(0.5f, 1f),
            new Vector2(0f, -420f), new Vector2(360f, 34f));
        // Revives are shown only in team modes (team id not 0).
        numbers.text = character.TeamId != 0
            ? $"{result.Eliminations} <size=65%>ELIMS</size>   {result.DamageDealt} <size=65%>DMG</size>   {result.Revives} <size=65%>REVIVES</size>"
            : $"{result.Eliminations} <size=65%>ELIMS</size>   {result.DamageDealt} <size=65%>DMG</size>";

        TMPro.TextMeshProUGUI more = HudElements.Text(box.transform, "More", 16f, TMPro.TextAlignmentOptions.Center);
        HudElements.Anchor(more.rectTransform, new Vector2(0.5f, 0f),
            new Vector2(0f, 12f), new Vector2(360f, 24f));
        more.text = "CLICK FOR ALL THE NUMBERS";
        more.color = new Color(1f, 1f, 1f, 0.45f);
    }

    /// <summary>
    /// Replaces any open details view and hides the cards. The closure lets ShowResults rebuild
    /// this same view after a panel rebuild.
    /// </summary>
    private void ShowDetails(SimCharacter character, MatchStats stats, string name)
    {
        if (_details != null)
        {
            Destroy(_details);
        }

        _cards.SetActive(false);
        _reopenDetails = () => ShowDetails(character, stats, name);
        _details = new GameObject("Details", typeof(RectTransform));
        _details.transform.SetParent(_results.transform, false);
        HudElements.Anchor((RectTransform)_details.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1400f, 520f));

        TMPro.TextMeshProUGUI named = HudElements.Text(_details.transform, "Name", 36f, TMPro.TextAlignmentOptions.Center);
        HudElements.Anchor(named.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(0f, 200f), new Vector2(1000f, 50f));
        named.text = name;
        named.color = character == _player ? _style.HeadshotColor : _style.TeamColor;

        CombatantResult result = _flow.ResultOf(character.EntityId);
        // Without a stats component, a fresh record supplies the values, so those rows show its
        // defaults.
        MatchStatsRecord record = stats != null ? stats.Record : new MatchStatsRecord();
        float survived = (float)result.SurvivedTime;
        List<(string, string)> left = new();
        left.Add(("ELIMINATIONS", result.Eliminations.ToString()));
        left.Add(("DAMAGE DEALT", result.DamageDealt.ToString()));
        left.Add(("DAMAGE TAKEN", record.DamageTaken.ToString()));
        left.Add(("ACCURACY", record.Shots > 0 ? $"{record.Accuracy * 100f:0} %  <size=70%>({record.Hits}/{record.Shots})</size>" : "-"));
        left.Add(("HEADSHOTS", record.Headshots.ToString()));
        left.Add(("SURVIVED", Clock(survived)));
        List<(string, string)> right = new();
        right.Add(("LONGEST HIT", record.LongestHit > 0f ? $"{record.LongestHit:0} m" : "-"));
        right.Add(("LONGEST ELIMINATION", record.LongestElimination > 0f ? $"{record.LongestElimination:0} m" : "-"));
        right.Add(("HEALED", $"{record.HealthHealed}  <size=70%>+{record.ShieldGained} SHIELD</size>"));
        right.Add(("CHESTS OPENED", record.ContainersOpened.ToString()));
        right.Add(("ON FOOT", Distance(record.DistanceOnFoot)));
        right.Add(("DRIVEN", Distance(record.DistanceDriven)));
        // Team modes add knocks and revives, giving each column seven rows.
        if (character.TeamId != 0)
        {
            left.Add(("KNOCKS", result.Knocks.ToString()));
            right.Add(("REVIVES", result.Revives.ToString()));
        }

        StatColumn(_details.transform, left, -330f);
        StatColumn(_details.transform, right, 330f);
        // Back removes the view and clears the reopen action, so later rebuilds show the cards.
        Button(_details.transform, "Back", new Vector2(0f, -250f), () =>
        {
            Destroy(_details);
            _details = null;
            _reopenDetails = null;
            _cards.SetActive(true);
        });
    }

    /// <summary>
    /// Truncates to whole seconds: 125.9 gives "2:05".
    /// </summary>
    private static string Clock(double seconds) => $"{(int)(seconds / 60)}:{(int)(seconds % 60):00}";

    /// <summary>
    /// 1530 metres reads "1.5 km"; 640 reads "640 m".
    /// </summary>
    private static string Distance(float metres) => metres >= 1000f ? $"{metres / 1000f:0.0} km" : $"{metres:0} m";

    /// <summary>
    /// Rows start at y 130 and step down 46 each, so the seventh row sits at -146. Labels sit 120
    /// left of the column centre, right-aligned values 120 right of it.
    /// </summary>
    private static void StatColumn(Transform parent, List<(string, string)> rows, float x)
    {
        for (int i = 0; i < rows.Count; i++)
        {
            float y = 130f - i * 46f;
            TMPro.TextMeshProUGUI label = HudElements.Text(parent, "Stat_" + rows[i].Item1, 24f, TMPro.TextAlignmentOptions.Left);
            HudElements.Anchor(label.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(x - 120f, y), new Vector2(300f, 40f));
            label.text = rows[i].Item1;
            label.color = new Color(1f, 1f, 1f, 0.7f);
            TMPro.TextMeshProUGUI value = HudElements.Text(parent, "Value_" + rows[i].Item1, 30f, TMPro.TextAlignmentOptions.Right);
            HudElements.Anchor(value.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(x + 120f, y), new Vector2(300f, 40f));
            value.text = rows[i].Item2;
        }
    }

    /// <summary>
    /// Storm, fall and bleed-out take precedence over any instigator. Otherwise the killer's name
    /// is shown, or "BY YOU" for the player. An empty string means the instigator is 0 or cannot be
    /// found.
    /// </summary>
    private string CauseOf(int eliminatedBy, DamageType cause)
    {
        if (cause == DamageType.Storm)
        {
            return "LOST IN THE STORM";
        }

        if (cause == DamageType.Fall)
        {
            return "FELL TO THEIR DEATH";
        }

        if (cause == DamageType.BleedOut)
        {
            return "BLED OUT";
        }

        return eliminatedBy != 0 && _match.TryGet(eliminatedBy, out SimCharacter killer)
            ? (eliminatedBy != _player.EntityId ? "BY " + killer.DisplayName.ToUpperInvariant() : "BY YOU")
            : string.Empty;
    }

    /// <summary>The lobby button is usable only while returning is allowed; otherwise it says
    /// what still stands in the way instead of silently doing nothing.</summary>
    private void ShowLobbyButton()
    {
        if (_lobbyButton == null || NetSession.Instance == null
            || !NetSession.Instance.TryGetComponent<OnlineGame>(out OnlineGame online))
        {
            return;
        }

        bool allowed = online.CanReturnToLobby;
        Button button = _lobbyButton.GetComponent<Button>();
        if (button.interactable == allowed)
        {
            return;
        }

        button.interactable = allowed;
        _lobbyButton.GetComponent<Image>().color = new Color(1f, 1f, 1f, allowed ? 0.9f : 0.35f);
        _lobbyButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text = allowed
            ? "BACK TO LOBBY" : "PLAYERS STILL IN";
    }

    /// <summary>
    /// The label is the object's name, which ShowResults uses to pick out buttons, and its
    /// upper-cased text.
    /// </summary>
    private static GameObject Button(Transform parent, string label, Vector2 position, UnityEngine.Events.UnityAction onClick)
    {
        Image button = HudElements.Image(parent, label, new Color(1f, 1f, 1f, 0.9f), new Vector2(360f, 70f));
        button.raycastTarget = true;
        HudElements.Anchor(button.rectTransform, new Vector2(0.5f, 0.5f), position, new Vector2(360f, 70f));
        button.rectTransform.pivot = new Vector2(0.5f, 0.5f);
        button.gameObject.AddComponent<Button>().onClick.AddListener(onClick);

        TMPro.TextMeshProUGUI text = HudElements.Text(button.transform, "Label", 30f, TMPro.TextAlignmentOptions.Center);
        HudElements.Anchor(text.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(360f, 70f));
        text.text = label.ToUpperInvariant();
        text.color = new Color(0.1f, 0.1f, 0.15f);
        text.outlineWidth = 0f;
        return button.gameObject;
    }

    /// <summary>
    /// The tint is made the first sibling, so it is drawn beneath every other HUD element. The
    /// message and death texts start fully transparent.
    /// </summary>
    private void BuildUi()
    {
        _root = HudElements.Canvas(transform, "MatchHUD", 13);

        _tint = HudElements.Image(_root, "StormTint", Color.clear, Vector2.zero);
        _tint.rectTransform.anchorMin = Vector2.zero;
        _tint.rectTransform.anchorMax = Vector2.one;
        _tint.rectTransform.offsetMin = _tint.rectTransform.offsetMax = Vector2.zero;
        _tint.transform.SetAsFirstSibling();

        _stormText = HudElements.Text(_root, "Storm", 24f, TMPro.TextAlignmentOptions.Top);
        HudElements.Anchor(_stormText.rectTransform, new Vector2(0.5f, 1f),
            new Vector2(0f, -60f), new Vector2(900f, 70f));

        _promptText = HudElements.Text(_root, "DropPrompt", 30f, TMPro.TextAlignmentOptions.Center);
        HudElements.Anchor(_promptText.rectTransform, new Vector2(0.5f, 0f),
            new Vector2(0f, 230f), new Vector2(1000f, 44f));

        _messageText = HudElements.Text(_root, "MatchMessage", 30f, TMPro.TextAlignmentOptions.Center);
        HudElements.Anchor(_messageText.rectTransform, new Vector2(0.5f, 1f),
            new Vector2(0f, -140f), new Vector2(1200f, 44f));
        _messageText.alpha = 0f;

        _deathText = HudElements.Text(_root, "Eliminated", 64f, TMPro.TextAlignmentOptions.Center);
        HudElements.Anchor(_deathText.rectTransform, new Vector2(0.5f, 0.5f),
            new Vector2(0f, 140f), new Vector2(1600f, 220f));
        _deathText.alpha = 0f;
    }
}
